/*
 * Stores applications and memories in MySQL: each application is a database (schema), and each
 * memory is a table whose rows hold an auto-increment address, an id, a unique index, a reference,
 * a date, a JSON data document, timestamps and a soft-delete flag. Public methods build SQL text,
 * pass most string inputs as parameters and splice numbers, dates and booleans in directly, then
 * send it through WriteSQL or ReadSQL. Those two share one connection field, open it on demand
 * through CheckConn, retry once after a short pause, and for reads fall back to configured
 * replicas. Readers become MemoryArea objects through GetMemoryArea or GetMemoryAreas, which rely
 * on the typed Get helpers. Failures are added to a shared error list read by GetErrors, and
 * callers get false, 0, null, an empty list or a fresh MemoryArea instead of an exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using System.Text.Json;
using System.Globalization;

namespace evleDor.Engines
{
    /// <summary>
    /// All methods share the conn and errors fields, so overlapping calls on one instance use the
    /// same connection and the same error list.
    /// </summary>
    public class MySQLEngine : ISQLEngine
    {
        /// <summary>
        /// Replaced by the constructor; the default instance is only there until then.
        /// </summary>
        Config config = new Config();
        /// <summary>
        /// Starts as a connection without a connection string, in the Closed state, so the first
        /// CheckConn builds and opens a real one through OpenConnection.
        /// </summary>
        MySqlConnection conn = new MySqlConnection();
        /// <summary>
        /// Grows with every recorded failure; nothing in this class clears it, and GetErrors
        /// returns a copy.
        /// </summary>
        List<string> errors = new List<string>();

        /// <summary>
        /// Only stores the settings; no connection is opened until the first command runs.
        /// </summary>
        public MySQLEngine(Config conf)
        {
            config = conf;
        }

        /// <summary>
        /// Splits config.server on ':' so that "db.local:3307" gives Server "db.local" and Port
        /// 3307, while "db.local" leaves the library's default port; any text after a second colon
        /// is ignored. A port that is not a number makes Convert.ToUInt32 throw, the message is
        /// recorded and "" is returned, so OpenConnection then works with an empty connection
        /// string.
        /// </summary>
        private string GetConnectionString()
        {
            try
            {
                MySqlConnectionStringBuilder MyConnectionBuilder = new MySqlConnectionStringBuilder();
                if(config.server.Split(':').Length > 1)
                {
                    MyConnectionBuilder.Server = config.server.Split(':')[0];
                    MyConnectionBuilder.Port = Convert.ToUInt32(config.server.Split(':')[1]);
                }
                else
                {
                    MyConnectionBuilder.Server = config.server;
                }
                MyConnectionBuilder.UserID = config.username;
                MyConnectionBuilder.Password = config.password;
                // Ten seconds allowed to establish the connection before OpenAsync fails.
                MyConnectionBuilder.ConnectionTimeout = 10;
                return MyConnectionBuilder.ConnectionString;
            }
            catch (Exception ex)
            {
                errors.Add("Get Connection String Exception: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Replaces conn with a new connection built from the primary settings and opens it, trying
        /// twice 66 ms apart. Only the second failure is recorded, so one transient failure leaves
        /// no trace in the error list. Returns true when either attempt opens.
        /// </summary>
        private async Task<bool> OpenConnection()
        {
            try
            {
                conn = new MySqlConnection(GetConnectionString());
                await conn.OpenAsync();
                return true;
            }
            catch (Exception)
            {
                await Task.Delay(66);
                try
                {
                    conn = new MySqlConnection(GetConnectionString());
                    await conn.OpenAsync();
                    return true;
                }
                catch(Exception ex)
                {
                    errors.Add("Open SQL Connection Exception: " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Closes the shared connection but keeps the object, so the next CheckConn sees Closed and
        /// builds a fresh one from the primary settings.
        /// </summary>
        public async Task<bool> CloseConnection()
        {
            try
            {
                await conn.CloseAsync();
                return true;
            }
            catch (Exception ex)
            {
                errors.Add("Close SQL Connection Exception: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Open returns true at once and Closed triggers OpenConnection; every other state
        /// (Connecting, Executing, Fetching, Broken) returns false without an attempt, and the
        /// caller's current try is skipped.
        /// </summary>
        private async Task<bool> CheckConn()
        {
            try
            {
                if (conn.State == System.Data.ConnectionState.Open)
                    return true;
                else
                {
                    if(conn.State == System.Data.ConnectionState.Closed)
                    {
                        return await OpenConnection();
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add("Check Connection Exception: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns false when the text contains any listed token, compared without regard to case
        /// and as a plain substring. For example "SELECT a FROM t;" fails on ";", "DROP TABLE t"
        /// fails on "drop ", while "dropdown" passes because that token needs a trailing space;
        /// "exec" has none, so it also matches inside "execute". Consulted only when the check
        /// argument of WriteSQL or ReadSQL is true.
        /// </summary>
        private bool CheckQuery(string command)
        {
            return !new[]
            {
                "--", ";--", ";", "/*", "*/", "@@", "char ", "nchar ", "varchar ", "nvarchar ", "alter ", "begin ", "cast ", "create ", "cursor ", "declare ", "delete ", "drop ", "exec", "execute", "fetch", "kill ", "open ", "sys ", "sysobjects ", "syscolumns ", "table "
            }.Any(b => command.Contains(b, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Doubles backslashes first and then single quotes, so O'Brien becomes O''Brien and C:\x
        /// becomes C:\\x; the result is meant to sit inside a single-quoted SQL literal, as in
        /// CreateIndex.
        /// </summary>
        private string EscapeValue(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Wraps a name in backticks and doubles any backtick inside it, so my`tbl becomes
        /// `my``tbl`.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "`" + name.Replace("`", "``") + "`";
        }

        /// <summary>
        /// AddWithValue infers each parameter's MySQL type from the .NET value; an empty array adds
        /// nothing.
        /// </summary>
        private static void AddParameters(MySqlCommand cmd, (string name, object value)[] parameters)
        {
            foreach (var (name, value) in parameters)
                cmd.Parameters.AddWithValue(name, value);
        }

        /// <summary>
        /// Shortcut for statements whose values are all spliced into the text.
        /// </summary>
        private async Task<bool> WriteSQL(string query, bool check = false)
        {
            return await WriteSQL(query, check, Array.Empty<(string name, object value)>());
        }

        /// <summary>
        /// Runs a statement that returns no rows, in at most two attempts 33 ms apart. Returns true
        /// on the first success, or when the error text contains "database exists" or "already
        /// exists", which makes repeated CREATE statements report success. The affected row count
        /// is not read, so an UPDATE or DELETE that matches no row still returns true. A statement
        /// rejected for its content, such as a duplicate unique key, is run twice and recorded
        /// twice before false is returned.
        /// </summary>
        private async Task<bool> WriteSQL(string query, bool check, params (string name, object value)[] parameters)
        {
            if (check && !CheckQuery(query))
                return false;

            if (await CheckConn())
            {
                try
                {
                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        AddParameters(cmd, parameters);
                        await cmd.ExecuteNonQueryAsync();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // Matched on the lowercased message, so the case of the server's wording does
                    // not matter.
                    if (ex.Message.ToLower().Contains("database exists") || ex.Message.ToLower().Contains("already exists"))
                        return true;
                    else
                        errors.Add("WriteSQL at First Attempt Exception: " + ex.Message);
                }
            }

            await Task.Delay(33); // Wait a bit to execute the second attempt

            if (await CheckConn())
            {
                try
                {
                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        AddParameters(cmd, parameters);
                        await cmd.ExecuteNonQueryAsync();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message.ToLower().Contains("database exists") || ex.Message.ToLower().Contains("already exists"))
                        return true;
                    else
                        errors.Add("WriteSQL at Second Attempt Exception: " + ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Shortcut for queries whose values are all spliced into the text.
        /// </summary>
        private async Task<MySqlDataReader> ReadSQL(string query, bool check = false)
        {
            return await ReadSQL(query, check, Array.Empty<(string name, object value)>());
        }

        /// <summary>
        /// Returns an open reader that the caller owns and must close or dispose before the next
        /// command on the shared connection; disposing the command in the using block leaves the
        /// reader open. Two attempts go to the primary, then each replica in order is tried until
        /// one opens and executes. Returns null when the check fails, when every attempt fails, or
        /// when there are no replicas.
        /// </summary>
        private async Task<MySqlDataReader> ReadSQL(string query, bool check, params (string name, object value)[] parameters)
        {
            if (check && !CheckQuery(query))
                return null;

            if (await CheckConn())
            {
                try
                {
                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        AddParameters(cmd, parameters);
                        return await cmd.ExecuteReaderAsync();
                    }
                }
                catch (Exception ex)
                {
                    errors.Add("ReadSQL at First Attempt Exception: " + ex.Message);
                }
            }

            await Task.Delay(33); // Wait a bit to execute the second attempt

            if (await CheckConn())
            {
                try
                {
                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        AddParameters(cmd, parameters);
                        return await cmd.ExecuteReaderAsync();
                    }
                }
                catch (Exception ex)
                {
                    errors.Add("ReadSQL at Second Attempt Exception: " + ex.Message);
                }
            }

            // With no replicas configured the method gives up after the two primary attempts and
            // leaves conn as it is.
            if (config.replica == null || config.replica.Length == 0)
                return null;

            foreach (Replica rep in config.replica)
            {
                try
                {
                    MySqlConnectionStringBuilder MyConnectionBuilder = new MySqlConnectionStringBuilder();
                    // Same host:port parsing as GetConnectionString; a port that is not a number
                    // throws here, is recorded as a replica exception, and the loop moves on to
                    // the next replica.
                    if(rep.server.Split(':').Length > 1)
                    {
                        MyConnectionBuilder.Server = rep.server.Split(':')[0];
                        MyConnectionBuilder.Port = Convert.ToUInt32(rep.server.Split(':')[1]);
                    }
                    else
                    {
                        MyConnectionBuilder.Server = rep.server;
                    }
                    
                    MyConnectionBuilder.UserID = rep.username;
                    MyConnectionBuilder.Password = rep.password;
                    MyConnectionBuilder.ConnectionTimeout = 10;
                    
                    // The current connection is closed before it is replaced. Closing the reader
                    // closes the replica, so later calls open the primary again.
                    if(conn?.State == System.Data.ConnectionState.Open)
                    {
                        await conn.CloseAsync();
                    }

                    conn = new MySqlConnection(MyConnectionBuilder.ConnectionString);
                    await conn.OpenAsync();

                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        AddParameters(cmd, parameters);
                        return await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.CloseConnection);
                    }
                }
                catch (Exception ex)
                {
                    errors.Add("ReadSQL Replica Exception: " + ex.Message);
                }
            }

            // Every replica failed, and conn may now hold a failed replica connection; closing it
            // leaves the state Closed, so the next CheckConn rebuilds a connection from the
            // primary settings.
            await CloseConnection();
            return null;
        }

        /// <summary>
        /// The tinyint(4) `deleted` column arrives as sbyte, hence the cast; 1 gives true and any
        /// other number, such as 2, gives false. A column of another type throws
        /// InvalidCastException, a missing column throws as well, and either way the message is
        /// recorded and false is returned.
        /// </summary>
        private bool GetBool(MySqlDataReader reader, string field)
        {
            bool value = false;
            try
            {
                if (reader[field] != System.DBNull.Value)
                    value = (sbyte)reader[field] == 1;
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return value;
        }

        /// <summary>
        /// Direct unboxing, so the stored value must already be an int; a BIGINT column would
        /// throw, be recorded and yield 0.
        /// </summary>
        private int GetInt(MySqlDataReader reader, string field)
        {
            int value = 0;
            try
            {
                if (reader[field] != System.DBNull.Value)
                    value = (int)reader[field];
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return value;
        }

        /// <summary>
        /// Unsigned BIGINT columns such as `address` and `reference` arrive as ulong and are
        /// converted here; a value above long.MaxValue makes Convert.ToInt64 throw. The catch then
        /// tries a signed long unbox, which covers signed BIGINT results; if that also fails the
        /// message is recorded and 0 is returned. NULL gives 0 without reaching the catch.
        /// </summary>
        private long GetLong(MySqlDataReader reader, string field)
        {
            long value = 0;
            try
            {
                if (reader[field] != System.DBNull.Value)
                    value = Convert.ToInt64((ulong)reader[field]);
            }
            catch
            {
                try { value = (long)reader[field]; }
                catch (Exception ex) { errors.Add(ex.Message); }
            }
            return value;
        }

        /// <summary>
        /// Exact unboxing; a FLOAT or DECIMAL column would throw, be recorded and yield 0.
        /// </summary>
        private double GetDouble(MySqlDataReader reader, string field)
        {
            double value = 0;
            try
            {
                if (reader[field] != System.DBNull.Value)
                    value = (double)reader[field];
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return value;
        }

        /// <summary>
        /// Exact unboxing; a DOUBLE column would throw, be recorded and yield 0.
        /// </summary>
        private decimal GetDecimal(MySqlDataReader reader, string field)
        {
            decimal value = 0;
            try
            {
                if (reader[field] != System.DBNull.Value)
                    value = (decimal)reader[field];
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return value;
        }

        /// <summary>
        /// Takes the first character of a text value; an empty string throws
        /// IndexOutOfRangeException, which is recorded, and '\0' is returned.
        /// </summary>
        private char GetChar(MySqlDataReader reader, string field)
        {
            char value = '\0';
            try
            {
                if (reader[field] != System.DBNull.Value)
                    value = ((string)reader[field]).ToCharArray()[0];
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return value;
        }

        /// <summary>
        /// NULL gives null; a value that is not a string throws on the cast, is recorded, and null
        /// is returned.
        /// </summary>
        private string GetString(MySqlDataReader reader, string field)
        {
            string value = null;
            try
            {
                if (reader[field] != System.DBNull.Value)
                    value = (string)reader[field];
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return value;
        }

        /// <summary>
        /// Returns 1970-01-01 for NULL, and for a value that is not a date, which is recorded. The
        /// value is taken as it is read, so its milliseconds stay.
        /// </summary>
        private DateTime GetDateTime(MySqlDataReader reader, string field)
        {
            DateTime value = new DateTime(1970, 1, 1);
            try
            {
                if (reader[field] != System.DBNull.Value)
                    value = Convert.ToDateTime(reader[field], CultureInfo.InvariantCulture);
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return value;
        }

        /// <summary>
        /// Maps one row to a MemoryArea; the `edit` column fills modify. Each Get helper catches
        /// its own failures, so a missing column only leaves that field at its default and adds one
        /// error: a table without `reference` yields reference 0 and one recorded message.
        /// </summary>
        private MemoryArea ReadValues(MySqlDataReader dR)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                memArea.address = GetLong(dR, "address");
                memArea.id = GetString(dR, "id");
                memArea.index = GetString(dR, "index");
                memArea.reference = GetLong(dR, "reference");
                memArea.date = GetDateTime(dR, "date");
                memArea.data = GetString(dR, "data");
                memArea.create = GetDateTime(dR, "create");
                memArea.modify = GetDateTime(dR, "edit");
                memArea.deleted = GetBool(dR, "deleted");
                memArea.delete = GetDateTime(dR, "delete");
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }
            return memArea;
        }

        /// <summary>
        /// Normalizes the name as GetAppMemNames does, so " My App " becomes "my_app", and compares
        /// it through a parameter. A quote is doubled here and also in CreateApplication, so "o'x"
        /// is looked up as the schema literally named o''x, the one CreateApplication made. The
        /// normalization runs before the try, so a null name throws to the caller.
        /// </summary>
        public async Task<bool> CheckDBExist(string appName)
        {
            bool exist = false;
            appName = appName.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
            try
            {
                using (MySqlDataReader dR = await ReadSQL("SELECT SCHEMA_NAME FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = @appName", false, ("@appName", appName)))
                {
                    if (dR is not null)
                    {
                        // True only when a row came back and its SCHEMA_NAME is not empty.
                        try { if (await dR.ReadAsync() && !string.IsNullOrEmpty(GetString(dR, "SCHEMA_NAME"))) { exist = true; } }
                        catch (Exception ex) { errors.Add(ex.Message); }
                        if (!dR.IsClosed) { await dR.CloseAsync(); }
                    }
                }
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return exist;
        }

        /// <summary>
        /// True whenever the SELECT succeeds, even on an empty table, because the result of
        /// ReadAsync is not checked. A missing table makes ReadSQL fail on both primary attempts
        /// and on every replica, records each failure and returns null, so exist stays false.
        /// </summary>
        public async Task<bool> CheckMemExist(string appName, string memName)
        {
            bool exist = false;
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT address FROM {GetAppMemNames(appName, memName)} LIMIT 1"))
                {
                    if (dR is not null)
                    {
                        try { await dR.ReadAsync(); exist = true; }
                        catch (Exception ex) { errors.Add(ex.Message); }
                        if (!dR.IsClosed) { await dR.CloseAsync(); }
                    }
                }
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return exist;
        }

        /// <summary>
        /// utf8mb4_bin makes comparisons in the new database byte-wise, so case and accents count.
        /// An existing database produces a "database exists" error, which WriteSQL reports as
        /// success.
        /// </summary>
        public async Task<bool> CreateApplication(string name)
        {
            string appName = name.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
            return await WriteSQL($"CREATE DATABASE {QuoteIdentifier(appName)} DEFAULT CHARACTER SET utf8mb4 COLLATE utf8mb4_bin;");
        }

        public async Task<bool> CreateMemory(string appName, string memName)
        {
            // The table takes its name from GetAppMemNames, as in every other statement; the
            // key names use the normalized name.
            string table = GetAppMemNames(appName, memName);
            memName = memName.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
            // `index` is unique, so two rows of one memory can never share an index value;
            // `reference` and `delete` may be NULL, and `deleted` starts at 0. An existing table
            // yields "already exists", which WriteSQL treats as success.
            string query = $"CREATE TABLE {table} " +
                "(`address` bigint(20) unsigned NOT NULL AUTO_INCREMENT, " +
                "`id` varchar(255) CHARACTER SET utf8mb4 COLLATE utf8mb4_bin NOT NULL, " +
                "`index` varchar(255) CHARACTER SET utf8mb4 COLLATE utf8mb4_bin NOT NULL, " +
                "`reference` bigint(20) unsigned DEFAULT NULL, " +
                "`date` datetime(3) NOT NULL, " +
                "`create` datetime(3) NOT NULL, " +
                "`data` json NOT NULL, " +
                "`edit` datetime(3) NOT NULL," +
                "`deleted` tinyint(4) NOT NULL DEFAULT '0', " +
                "`delete` datetime(3) DEFAULT NULL, " +
                $"PRIMARY KEY (`address`), UNIQUE KEY {QuoteIdentifier("idx_" + memName + "_index")} (`index`), KEY {QuoteIdentifier("idx_" + memName + "_id")} (`id`), KEY {QuoteIdentifier("idx_" + memName + "_date")} (`date`)) " +
                "ENGINE = InnoDB DEFAULT CHARSET = utf8mb4 COLLATE = utf8mb4_bin;";
            return await WriteSQL(query);
        }

        /// <summary>
        /// Returns whether the row was stored and its new address. Null data returns (false, 0)
        /// without touching the database. When the first INSERT fails, the table is taken to lack
        /// the `index` and `reference` columns: both are added and the INSERT runs once more, and
        /// its status is returned with whatever GetLastInsertID then reports. If the `index` column
        /// succeeds but the `reference` column fails, control falls through to the final (false,
        /// 0).
        /// </summary>
        public async Task<(bool, long)> InsertData(string app, string mem, string id, string index, long reference, DateTime date, string data)
        {
            // `create` and `edit` get the UTC clock of this process with millisecond precision,
            // while the update methods stamp `edit` with the server's now(3).
            string now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
            try
            {
                if (data is not null)
                {
                    // id, index and data are parameters; reference and date are written into the
                    // text, the date as "2024-05-01 13:45:07.250" style with milliseconds kept for
                    // the datetime(3) column.
                    if (await WriteSQL($"INSERT INTO {GetAppMemNames(app, mem)} (`id`,`index`,`reference`,`date`,`create`,`data`,`edit`,`deleted`) VALUES (@id,@index,{reference},'{date:yyyy-MM-dd HH:mm:ss.fff}','{now}',@data,'{now}', 0)", false, ("@id", id), ("@index", index), ("@data", data)))
                    {
                        // LAST_INSERT_ID is kept per connection, so this relies on the SELECT
                        // running on the same shared connection directly after the INSERT.
                        var add = await GetLastInsertID(app, mem);
                        return (true, add);
                    }
                    else
                    {
                        if(await CreateIndexCol(app, mem))
                        {
                            if(await CreateReferenceCol(app, mem))
                            {
                                bool status = await WriteSQL($"INSERT INTO {GetAppMemNames(app, mem)} (`id`,`index`,`reference`,`date`,`create`,`data`,`edit`,`deleted`) VALUES (@id,@index,{reference},'{date:yyyy-MM-dd HH:mm:ss.fff}','{now}',@data,'{now}', 0)", false, ("@id", id), ("@index", index), ("@data", data));
                                var add = await GetLastInsertID(app, mem);
                                return (status, add);
                            }
                        }
                        else
                        {
                            return (false, 0);
                        }
                    }
                }
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return (false, 0);
        }

        /// <summary>
        /// Returns the first (ASC) or last (DESC) row by address with the given deleted flag, or a
        /// new MemoryArea when none matches.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, Order order, bool deleted = false)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                // The bool is spliced as True or False, which MySQL reads as the literals TRUE and
                // FALSE, that is 1 and 0 in `deleted`.
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE `deleted` = {deleted} ORDER BY `address` {(order == Order.DESC ? "DESC" : "ASC")} LIMIT 1"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch(Exception ex) { errors.Add(ex.Message); }
            return memArea;
        }

        /// <summary>
        /// Looks up a single address and has no `deleted` filter, so soft-deleted rows are returned
        /// as well.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, long add)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE `address` = {add}"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch(Exception ex) { errors.Add("ReadMem Exception: " + ex.Message); }
            return memArea;
        }

        /// <summary>
        /// `index` is unique, so at most one row matches; there is no `deleted` filter.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, string index)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE `index` = @index", false, ("@index", index)))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch(Exception ex) { errors.Add(ex.Message); }
            return memArea;
        }

        /// <summary>
        /// Among rows with this reference and deleted flag, picks the lowest or highest address
        /// depending on order.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, long reference, Order order, bool deleted)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE `reference` = {reference} AND `deleted` = {deleted} ORDER BY `address` {(order == Order.DESC ? "DESC" : "ASC")} LIMIT 1"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch(Exception ex) { errors.Add(ex.Message); }
            return memArea;
        }

        /// <summary>
        /// Among rows with this id and deleted flag, picks the lowest or highest address depending
        /// on order.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, string id, Order order, bool deleted)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE `id` = @id AND `deleted` = {deleted} ORDER BY `address` {(order == Order.DESC ? "DESC" : "ASC")} LIMIT 1", false, ("@id", id)))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return memArea;
        }

        /// <summary>
        /// Both conditions must hold; since `index` is unique this returns that row only when its
        /// reference also matches, regardless of its deleted flag.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, string index, long reference)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE `index` = @index AND `reference` = {reference}", false, ("@index", index)))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch(Exception ex) { errors.Add(ex.Message); }
            return memArea;
        }

        /// <summary>
        /// Returns the row with this index only when its id also matches; there is no `deleted`
        /// filter.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, string index, string id)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE `index` = @index AND `id` = @id", false, ("@index", index), ("@id", id)))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch(Exception ex) { errors.Add(ex.Message); }
            return memArea;
        }

        /// <summary>
        /// Returns the row with this index only when both its id and reference match; there is no
        /// `deleted` filter.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, string index, string id, long reference)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE `index` = @index AND `id` = @id AND `reference` = {reference}", false, ("@index", index), ("@id", id)))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch(Exception ex) { errors.Add(ex.Message); }
            return memArea;
        }

        /// <summary>
        /// Among rows matching both reference and id with this deleted flag, picks the lowest or
        /// highest address.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, long reference, string id, Order order, bool deleted)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE `reference` = {reference} AND `id` = @id AND `deleted` = {deleted} ORDER BY `address` {(order == Order.DESC ? "DESC" : "ASC")} LIMIT 1", false, ("@id", id)))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch(Exception ex) { errors.Add(ex.Message); }
            return memArea;
        }

        /// <summary>
        /// Matches a JSON member of `data`: field "user.name" becomes the path "$.user.name", and
        /// JSON_UNQUOTE turns a stored "abc" into abc, so the comparison is on text and a stored
        /// number 5 matches the value "5". ASC sorts and takes one row; DESC picks MAX(address) in
        /// a subquery, which gives the last match. With no match MAX is NULL, `address` = NULL
        /// matches nothing, and a new MemoryArea comes back.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, string field, string value, Order order, bool deleted)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                string qry = "";
                if (order == Order.ASC)
                    qry = $"SELECT * FROM {GetAppMemNames(app, mem)} WHERE (JSON_UNQUOTE(JSON_EXTRACT(`data`, @path)) = @value) AND `deleted` = {deleted} ORDER BY address ASC LIMIT 1";
                else
                    qry = $"SELECT * FROM {GetAppMemNames(app, mem)} WHERE `address` = (SELECT MAX(`address`) FROM {GetAppMemNames(app, mem)} WHERE (JSON_UNQUOTE(JSON_EXTRACT(`data`, @path)) = @value) AND `deleted` = {deleted})";
                using (MySqlDataReader dR = await ReadSQL(qry, false, ("@path", "$." + field), ("@value", value)))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch(Exception ex) { errors.Add(ex.Message); }
            return memArea;
        }

        /// <summary>
        /// Same as the field lookup above, limited to one reference; the reference number is
        /// spliced into both the outer query and the subquery text.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, long reference, string field, string value, Order order, bool deleted)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                string qry = "";
                if(order == Order.ASC)
                    qry = $"SELECT * FROM {GetAppMemNames(app, mem)} WHERE (`reference` = {reference}) AND (JSON_UNQUOTE(JSON_EXTRACT(`data`, @path)) = @value) AND `deleted` = {deleted} ORDER BY `address` ASC LIMIT 1";
                else
                    qry = $"SELECT * FROM {GetAppMemNames(app, mem)} WHERE `address` = (SELECT MAX(`address`) FROM {GetAppMemNames(app, mem)} WHERE (`reference` = {reference}) AND (JSON_UNQUOTE(JSON_EXTRACT(`data`, @path)) = @value) AND `deleted` = {deleted})";
                using (MySqlDataReader dR = await ReadSQL(qry, false, ("@path", "$." + field), ("@value", value)))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch(Exception ex) { errors.Add(ex.Message); }
            return memArea;
        }

        public async Task<MemoryArea> ReadMem(string app, string mem, string id, string field, string value, Order order, bool deleted)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                string qry = "";
                if (order == Order.ASC)
                    qry = $"SELECT * FROM {GetAppMemNames(app, mem)} WHERE (`id` = @id) AND (JSON_UNQUOTE(JSON_EXTRACT(`data`, @path)) = @value) AND `deleted` = {deleted} ORDER BY `address` ASC LIMIT 1";
                else
                    qry = $"SELECT * FROM {GetAppMemNames(app, mem)} WHERE `address` = (SELECT MAX(`address`) FROM {GetAppMemNames(app, mem)} WHERE (`id` = @id) AND (JSON_UNQUOTE(JSON_EXTRACT(`data`, @path)) = @value) AND `deleted` = {deleted})";
                using (MySqlDataReader dR = await ReadSQL(qry, false, ("@id", id), ("@path", "$." + field), ("@value", value)))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return memArea;
        }

        /// <summary>
        /// page is zero-based: entries 10 and page 2 give LIMIT 10 OFFSET 20, rows 21 to 30 in the
        /// chosen order. entries of 0 or less returns every matching row and ignores page. No rows
        /// gives an empty list.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limit = entries > 0 ? $" LIMIT {entries} OFFSET {page * entries}" : "";
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE `deleted` = {deleted} ORDER BY `address` {(order == Order.DESC ? "DESC" : "ASC")}{limit}"))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch(Exception ex) { errors.Add(ex.Message); }
            return memAreas;
        }

        /// <summary>
        /// Paged list of rows with one reference and the given deleted flag, ordered by address.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, long reference, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limit = entries > 0 ? $" LIMIT {entries} OFFSET {page * entries}" : "";
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE `reference` = {reference} AND `deleted` = {deleted} ORDER BY `address` {(order == Order.DESC ? "DESC" : "ASC")}{limit}"))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch(Exception ex) { errors.Add(ex.Message); }
            return memAreas;
        }

        /// <summary>
        /// Paged list of rows with one id and the given deleted flag, ordered by address.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limit = entries > 0 ? $" LIMIT {entries} OFFSET {page * entries}" : "";
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE `id` = @id AND `deleted` = {deleted} ORDER BY `address` {(order == Order.DESC ? "DESC" : "ASC")}{limit}", false, ("@id", id)))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return memAreas;
        }

        /// <summary>
        /// Paged list of rows matching both reference and id with the given deleted flag.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, long reference, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limit = entries > 0 ? $" LIMIT {entries} OFFSET {page * entries}" : "";
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE `reference` = {reference} AND `id` = @id AND `deleted` = {deleted} ORDER BY `address` {(order == Order.DESC ? "DESC" : "ASC")}{limit}", false, ("@id", id)))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return memAreas;
        }

        /// <summary>
        /// Paged list of rows whose JSON member, reached through "$." + field, equals value as text
        /// after unquoting.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string field, string value, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limit = entries > 0 ? $" LIMIT {entries} OFFSET {page * entries}" : "";
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE JSON_UNQUOTE(JSON_EXTRACT(data, @path)) = @value AND `deleted` = {deleted} ORDER BY address {(order == Order.DESC ? "DESC" : "ASC")}{limit}", false, ("@path", "$." + field), ("@value", value)))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch(Exception ex) { errors.Add(ex.Message); }
            return memAreas;
        }

        /// <summary>
        /// Paged list combining an id with a JSON member match.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, string field, string value, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limit = entries > 0 ? $" LIMIT {entries} OFFSET {page * entries}" : "";
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE `id` = @id AND JSON_UNQUOTE(JSON_EXTRACT(data, @path)) = @value AND `deleted` = {deleted} ORDER BY address {(order == Order.DESC ? "DESC" : "ASC")}{limit}", false, ("@id", id), ("@path", "$." + field), ("@value", value)))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch(Exception ex) { errors.Add(ex.Message); }
            return memAreas;
        }

        /// <summary>
        /// BETWEEN includes both ends, so a row dated exactly at s or at e is returned; s later
        /// than e returns nothing. Both bounds are written with milliseconds and the DateTime kind
        /// plays no part.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, DateTime s, DateTime e, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limit = entries > 0 ? $" LIMIT {entries} OFFSET {page * entries}" : "";
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE (`date` BETWEEN '{s:yyyy-MM-dd HH:mm:ss.fff}' AND '{e:yyyy-MM-dd HH:mm:ss.fff}') AND `deleted` = {deleted} ORDER BY address {(order == Order.DESC ? "DESC" : "ASC")}{limit}"))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch(Exception ex) { errors.Add(ex.Message); }
            return memAreas;
        }

        /// <summary>
        /// Date range as above, limited to one reference.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, long reference, DateTime s, DateTime e, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limit = entries > 0 ? $" LIMIT {entries} OFFSET {page * entries}" : "";
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE (`date` BETWEEN '{s:yyyy-MM-dd HH:mm:ss.fff}' AND '{e:yyyy-MM-dd HH:mm:ss.fff}') AND `reference` = {reference} AND `deleted` = {deleted} ORDER BY address {(order == Order.DESC ? "DESC" : "ASC")}{limit}"))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch(Exception ex) { errors.Add(ex.Message); }
            return memAreas;
        }

        /// <summary>
        /// Date range as above, limited to one id.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, DateTime s, DateTime e, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limit = entries > 0 ? $" LIMIT {entries} OFFSET {page * entries}" : "";
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE (`date` BETWEEN '{s:yyyy-MM-dd HH:mm:ss.fff}' AND '{e:yyyy-MM-dd HH:mm:ss.fff}') AND `id` = @id AND `deleted` = {deleted} ORDER BY address {(order == Order.DESC ? "DESC" : "ASC")}{limit}", false, ("@id", id)))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return memAreas;
        }

        /// <summary>
        /// Date range as above, combined with a JSON member match.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string field, string value, DateTime s, DateTime e, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limit = entries > 0 ? $" LIMIT {entries} OFFSET {page * entries}" : "";
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE (`date` BETWEEN '{s:yyyy-MM-dd HH:mm:ss.fff}' AND '{e:yyyy-MM-dd HH:mm:ss.fff}') AND JSON_UNQUOTE(JSON_EXTRACT(`data`, @path)) = @value AND `deleted` = {deleted} ORDER BY `address` {(order == Order.DESC ? "DESC" : "ASC")}{limit}", false, ("@path", "$." + field), ("@value", value)))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch(Exception ex) { errors.Add(ex.Message); }
            return memAreas;
        }

        /// <summary>
        /// Replaces the whole JSON document of one address and stamps `edit` with the server's
        /// now(3). An address that matches no row still returns true.
        /// </summary>
        public async Task<bool> UpdateData(string app, string mem, long add, string data)
        {
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET `data` = @data, `edit` = now(3) WHERE `address` = {add}", false, ("@data", data));
        }

        /// <summary>
        /// The bool is spliced into the text as True or False, while the path is a parameter built
        /// as "$." + field.
        /// </summary>
        public async Task<bool> UpdateData(string app, string mem, long add, string field, bool value)
        {
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET `data` = JSON_SET(`data`,@path, {value}), `edit` = now(3) WHERE `address` = {add}", false, ("@path", "$." + field));
        }

        /// <summary>
        /// The value is passed as a string parameter, so JSON_SET stores a JSON string: "5" stays
        /// the string "5", not the number 5.
        /// </summary>
        public async Task<bool> UpdateData(string app, string mem, long add, string field, string value)
        {
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET `data` = JSON_SET(`data`,@path, @value), `edit` = now(3) WHERE `address` = {add}", false, ("@path", "$." + field), ("@value", value));
        }

        /// <summary>
        /// InvariantCulture writes 1.5 as "1.5" whatever the current culture, so the SQL number
        /// literal stays valid and is stored as a number.
        /// </summary>
        public async Task<bool> UpdateData(string app, string mem, long add, string field, decimal value)
        {
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET `data` = JSON_SET(`data`,@path, {value.ToString(CultureInfo.InvariantCulture)}), `edit` = now(3) WHERE `address` = {add}", false, ("@path", "$." + field));
        }

        /// <summary>
        /// Adds `value` to a numeric JSON field. For example, stored 5 plus 3 gives 8, and 1 plus -5
        /// gives -4. The cast to SIGNED and the trailing + 0 make JSON_SET store a number rather
        /// than a string.
        /// </summary>
        public async Task<bool> IncreaseDataValue(string app, string mem, long add, string field, int value)
        {
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET `data` = JSON_SET(`data`,@path, TRIM(CAST((JSON_UNQUOTE(JSON_EXTRACT(`data`, @path)) + {value.ToString(CultureInfo.InvariantCulture)}) AS SIGNED)) + 0), `edit` = now(3) WHERE `address` = {add}", false, ("@path", "$." + field));
        }

        /// <summary>
        /// Same as the int version, with the sum cast to DECIMAL(38,10), so it is rounded to ten
        /// fractional digits before being stored.
        /// </summary>
        public async Task<bool> IncreaseDataValue(string app, string mem, long add, string field, decimal value)
        {
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET `data` = JSON_SET(`data`,@path, TRIM(CAST((JSON_UNQUOTE(JSON_EXTRACT(`data`, @path)) + {value.ToString(CultureInfo.InvariantCulture)}) AS DECIMAL(38,10))) + 0), `edit` = now(3) WHERE `address` = {add}", false, ("@path", "$." + field));
        }

        /// <summary>
        /// Replaces the id of one address and stamps `edit`; ids need not be unique.
        /// </summary>
        public async Task<bool> UpdateID(string app, string mem, long add, string id)
        {
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET `id` = @id, `edit` = now(3) WHERE `address` = {add}", false, ("@id", id));
        }

        /// <summary>
        /// `index` is unique, so a value already used by another row makes both attempts fail, each
        /// recorded, and false is returned.
        /// </summary>
        public async Task<bool> UpdateIndex(string app, string mem, long add, string index)
        {
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET `index` = @index, `edit` = now(3) WHERE `address` = {add}", false, ("@index", index));
        }

        /// <summary>
        /// Replaces the whole document in every row whose JSON member matches, soft-deleted rows
        /// included, and stamps `edit` on each.
        /// </summary>
        public async Task<bool> UpdateAllData(string app, string mem, string data, string field, string value)
        {
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET data = @data, edit = now(3) WHERE JSON_UNQUOTE(JSON_EXTRACT(data, @path)) = @value", false, ("@data", data), ("@path", "$." + field), ("@value", value));
        }

        /// <summary>
        /// Soft-deletes every row of the memory; rows already deleted get a new `delete` time.
        /// </summary>
        public async Task<bool> DeleteData(string app, string mem)
        {
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET `deleted` = 1, `delete` = now(3)");
        }

        /// <summary>
        /// Soft-deletes one address; RestoreData reverses it.
        /// </summary>
        public async Task<bool> DeleteData(string app, string mem, long add)
        {
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET `deleted` = 1, `delete` = now(3) WHERE address = {add}");
        }

        /// <summary>
        /// Soft-deletes every row whose JSON member, reached through "$." + field, equals value
        /// after unquoting.
        /// </summary>
        public async Task<bool> DeleteData(string app, string mem, string field, string value)
        {
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET `deleted` = 1, `delete` = now(3) WHERE JSON_UNQUOTE(JSON_EXTRACT(data, @path)) = @value", false, ("@path", "$." + field), ("@value", value));
        }

        /// <summary>
        /// Clears the flag on every row but leaves the `delete` time in place.
        /// </summary>
        public async Task<bool> RestoreData(string app, string mem)
        {
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET `deleted` = 0");
        }

        /// <summary>
        /// Clears the flag on one address but leaves its `delete` time in place.
        /// </summary>
        public async Task<bool> RestoreData(string app, string mem, long add)
        {
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET `deleted` = 0 WHERE address = {add}");
        }

        /// <summary>
        /// Physically removes every row, unlike DeleteData; the table and its auto-increment
        /// counter stay.
        /// </summary>
        public async Task<bool> EraseData(string app, string mem)
        {
            return await WriteSQL($"DELETE FROM {GetAppMemNames(app, mem)}");
        }

        /// <summary>
        /// Physically removes one address.
        /// </summary>
        public async Task<bool> EraseData(string app, string mem, long add)
        {
            return await WriteSQL($"DELETE FROM {GetAppMemNames(app, mem)} WHERE address = {add}");
        }

        /// <summary>
        /// Physically removes every row whose JSON member matches value after unquoting.
        /// </summary>
        public async Task<bool> EraseData(string app, string mem, string field, string value)
        {
            return await WriteSQL($"DELETE FROM {GetAppMemNames(app, mem)} WHERE JSON_UNQUOTE(JSON_EXTRACT(data, @path)) = @value", false, ("@path", "$." + field), ("@value", value));
        }

        /// <summary>
        /// Counts every row, soft-deleted ones included; any failure gives 0.
        /// </summary>
        public async Task<long> GetMemCount(string app, string mem)
        {
            long count = 0;
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT COUNT(address) AS `rows` FROM {GetAppMemNames(app, mem)}"))
                {
                    if (dR is not null)
                    {
                        try { if (await dR.ReadAsync()) { count = GetLong(dR, "rows"); } }
                        catch (Exception ex) { errors.Add(ex.Message); }
                        if (!dR.IsClosed) { await dR.CloseAsync(); }
                    }
                }
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return count;
        }

        /// <summary>
        /// Counts rows with this id, soft-deleted ones included; any failure gives 0.
        /// </summary>
        public async Task<long> GetMemCount(string app, string mem, string id)
        {
            long count = 0;
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT COUNT(address) AS `rows` FROM {GetAppMemNames(app, mem)} WHERE `id` = @id", false, ("@id", id)))
                {
                    if (dR is not null)
                    {
                        try { if (await dR.ReadAsync()) { count = GetLong(dR, "rows"); } }
                        catch (Exception ex) { errors.Add(ex.Message); }
                        if (!dR.IsClosed) { await dR.CloseAsync(); }
                    }
                }
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return count;
        }

        /// <summary>
        /// Reads data plus index size in bytes as reported by information_schema. Both names are
        /// normalized like GetAppMemNames and passed as parameters, so they match the stored
        /// lowercase, underscore names; a memory that does not exist gives 0.
        /// </summary>
        public async Task<long> GetMemSize(string app, string mem)
        {
            long size = 0;
            string appName = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
            string memName = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
            try
            {
                using (MySqlDataReader dR = await ReadSQL("SELECT table_name AS `Table`, (data_length + index_length) AS `total_size` FROM information_schema.TABLES WHERE table_schema = @appName AND table_name = @memName;", false, ("@appName", appName), ("@memName", memName)))
                {
                    if (dR is not null)
                    {
                        try { if (await dR.ReadAsync()) { size = GetLong(dR, "total_size"); } }
                        catch (Exception ex) { errors.Add(ex.Message); }
                        if (!dR.IsClosed) { await dR.CloseAsync(); }
                    }
                }
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return size;
        }

        /// <summary>
        /// Lists the table names of one application in alphabetical order, as stored, that is
        /// lowercased with spaces turned into underscores. A missing application gives an empty
        /// array.
        /// </summary>
        public async Task<string[]> MemoryList(string app)
        {
            List<string> memNames = new List<string>();
            string appName = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
            try
            {
                using (MySqlDataReader dR = await ReadSQL("SELECT table_name AS `name` FROM information_schema.TABLES WHERE table_schema = @appName ORDER BY table_name", false, ("@appName", appName)))
                {
                    if (dR is not null)
                    {
                        try { while (await dR.ReadAsync()) { memNames.Add(GetString(dR, "name")); } }
                        catch (Exception ex) { errors.Add(ex.Message); }
                        if (!dR.IsClosed) { await dR.CloseAsync(); }
                    }
                }
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return memNames.ToArray();
        }

        /// <summary>
        /// Normalizes and quotes both names, so " Sales Data " and "Orders" give
        /// `sales_data`.`orders`. Names that differ only in case, or in space versus underscore,
        /// map to the same table.
        /// </summary>
        private string GetAppMemNames(string app, string mem)
        {
            string appName = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
            string memName = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
            return QuoteIdentifier(appName) + "." + QuoteIdentifier(memName);
        }

        /// <summary>
        /// Reads only the first row and then closes the reader, which frees the shared connection
        /// for the next command and, for a replica reader, closes the replica connection. A null
        /// reader or an empty result gives a new MemoryArea.
        /// </summary>
        private async Task<MemoryArea> GetMemoryArea(MySqlDataReader dR)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                if (dR is not null)
                {
                    try { if (await dR.ReadAsync()) { memArea = ReadValues(dR); } }
                    catch (Exception ex) { errors.Add("ReadMem DataReader Exception: " + ex.Message); }
                    if (!dR.IsClosed) { await dR.CloseAsync(); }
                }
            }
            catch(Exception ex) { errors.Add("ReadMem Exception: " + ex.Message); }
            return memArea;
        }

        /// <summary>
        /// Reads every row in order; if a row throws, the rows already read are kept, the error is
        /// recorded and the list is returned. The reader is closed at the end so the shared
        /// connection can be used again.
        /// </summary>
        private async Task<List<MemoryArea>> GetMemoryAreas(MySqlDataReader dR)
        {
            List<MemoryArea> memArea = new List<MemoryArea>();
            try
            {
                if (dR is not null)
                {
                    try { while (dR.Read()) { MemoryArea m = ReadValues(dR); memArea.Add(m); } }
                    catch (Exception ex) { errors.Add(ex.Message); }
                    if (!dR.IsClosed) { dR.Close(); }
                }
            }
            catch(Exception ex) { errors.Add(ex.Message); }
            return memArea;
        }

        /// <summary>
        /// Returns a copy, so later errors do not change an array already handed out.
        /// </summary>
        public string[] GetErrors()
        {
            return errors.ToArray();
        }

        /// <summary>
        /// Reads LAST_INSERT_ID of the shared connection, which is 0 before any insert on it; any
        /// failure also gives 0.
        /// </summary>
        public async Task<long> GetLastInsertID(string app, string mem)
        {
            long id = 0;
            try
            {
                using (MySqlDataReader dR = await ReadSQL($"SELECT LAST_INSERT_ID()"))
                {
                    if (dR is not null)
                    {
                        try { if (await dR.ReadAsync()) { id = GetLong(dR, "LAST_INSERT_ID()"); } }
                        catch (Exception ex) { errors.Add(ex.Message); }
                        if (!dR.IsClosed) { await dR.CloseAsync(); }
                    }
                }
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return id;
        }

        /// <summary>
        /// Adds a generated column `v_{index}` holding the JSON field, and an index on it.
        /// </summary>
        public async Task<bool> CreateIndex(string app, string mem, string index)
        {
            // For index "price" in memory "Orders" this adds column `v_price` computed from
            // '$.price' and an index named `v_price_index_orders`.
            string memName = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
            try
            {
                // A null or empty index name returns false without running any SQL.
                if (!string.IsNullOrEmpty(index))
                {
                    // The index is created only after the column was added; if the column step
                    // succeeds and the index step fails, the column stays and false is returned.
                    if (await WriteSQL($"ALTER TABLE {GetAppMemNames(app, mem)} ADD COLUMN {QuoteIdentifier("v_" + index)} VARCHAR(255) AS (JSON_UNQUOTE(JSON_EXTRACT(`data`, '$.{EscapeValue(index)}'))) VIRTUAL"))
                    {
                        return await WriteSQL($"CREATE INDEX {QuoteIdentifier("v_" + index + "_index_" + memName)} ON {GetAppMemNames(app, mem)} ({QuoteIdentifier("v_" + index)})");
                    }
                }
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            return false;
        }

        /// <summary>
        /// Adds a nullable, unique `index` column after `id` to a table that lacks it, in a single
        /// attempt without the retry of WriteSQL. Only an error whose text has "database exists" or
        /// "already exists" counts as success; other failures are not recorded and return false.
        /// </summary>
        private async Task<bool> CreateIndexCol(string app, string mem)
        {
            string appName = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
            string memName = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
            if (await CheckConn())
            {
                try
                {
                    using (var cmd = new MySqlCommand($"ALTER TABLE {QuoteIdentifier(appName)}.{QuoteIdentifier(memName)} ADD COLUMN `index` VARCHAR(255) NULL DEFAULT NULL AFTER `id`, ADD UNIQUE INDEX {QuoteIdentifier("idx_" + memName + "_index")} (`index` ASC) VISIBLE;", conn))
                    {
                        await cmd.ExecuteNonQueryAsync();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message.ToLower().Contains("database exists") || ex.Message.ToLower().Contains("already exists"))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds a `reference` column after `index` with default 0, whereas CreateMemory gives that
        /// column default NULL. Single attempt; only messages with "database exists" or "already
        /// exists" count as success, and other failures are not recorded.
        /// </summary>
        private async Task<bool> CreateReferenceCol(string app, string mem)
        {
            string appName = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
            string memName = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
            if (await CheckConn())
            {
                try
                {
                    using (var cmd = new MySqlCommand($"ALTER TABLE {QuoteIdentifier(appName)}.{QuoteIdentifier(memName)} ADD COLUMN `reference` bigint(20) unsigned DEFAULT 0 AFTER `index`;", conn))
                    {
                        await cmd.ExecuteNonQueryAsync();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message.ToLower().Contains("database exists") || ex.Message.ToLower().Contains("already exists"))
                        return true;
                }
            }

            return false;
        }
    }
}
