/*
 * Stores JSON records in PostgreSQL, one database per application and one table per memory area in
 * that database's public schema; each row holds an identity address, an id, a unique index, a
 * reference, a date, jsonb data, create and edit times and a soft-delete flag with its time.
 * Public methods build SQL text, passing names through memory and GetAppName and literals through
 * JsonB or quote doubling, then hand it to WriteSQL, WriteSQLReturningAddress or ReadSQL. Those go
 * through CheckConn, which keeps the single conn field open on the database the call names and
 * reopens it when the database changes; each tries twice, and ReadSQL then tries every configured
 * replica. A reader comes back open on conn and must be closed by GetMemoryArea, GetMemoryAreas or
 * the counting methods before the next command can use that connection. Most failures are caught
 * rather than thrown: the message goes into errors, read through GetErrors, and the method returns
 * false, zero, null or an empty result.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Globalization;
using System.Collections.Generic;
using Npgsql;

namespace evleDor.Engines
{
    public class PostgreSQLEngine : ISQLEngine
    {
        /// <summary>
        /// Holds the primary server as "host" or "host:port", its credentials and an optional
        /// replica array; the default instance is replaced by the constructor.
        /// </summary>
        Config config = new Config();
        /// <summary>
        /// The one connection every call shares. It starts with no connection string and State
        /// Closed, so the first CheckConn opens it; OpenConnection and the replica loop in ReadSQL
        /// replace it with a new object.
        /// </summary>
        NpgsqlConnection conn = new NpgsqlConnection();
        /// <summary>
        /// Collects the message of each caught exception. Nothing in this class removes entries, so
        /// the list grows for the life of the instance.
        /// </summary>
        List<string> errors = new List<string>();
        /// <summary>
        /// Only stores the configuration; no connection is opened until the first query passes
        /// through CheckConn.
        /// </summary>
        public PostgreSQLEngine(Config conf) 
        {
            config = conf;
        }
        /// <summary>
        /// Builds the primary's connection string. The server text is split on ':', so
        /// "db.local:5433" gives Host "db.local" and Port 5433, and "db.local" sets only Host and
        /// leaves Npgsql's default port. A port that is not a number makes Convert throw; the
        /// message is logged and the empty string returned.
        /// </summary>
        string GetConnectionString(string app)
        {
            try
            {
                NpgsqlConnectionStringBuilder sb = new NpgsqlConnectionStringBuilder();
                if (config.server.Split(':').Length > 1)
                {
                    sb.Host = config.server.Split(':')[0];
                    sb.Port =Convert.ToInt32( config.server.Split(':')[1]);
                }
                else
                {
                    sb.Host = config.server;
                }
                sb.Username = config.username;
                sb.Password = config.password;
                // Allows up to 1000 pooled connections and waits at most 10 seconds to establish
                // one.
                sb.MaxPoolSize = 1000;
                sb.Timeout = 10;
                // An empty application name selects the "postgres" maintenance database, which
                // CheckDBExist and CreateApplication reach by passing "".
                if (String.IsNullOrEmpty(app))
                {
                    sb.Database = "postgres";
                }
                else
                {
                    sb.Database = app;
                }
                return sb.ConnectionString;
            }
            catch (Exception exp)
            {
                errors.Add("Get Connection String Exception: " + exp.Message);
            }
            // The empty connection string then makes OpenConnection fail and log its own message
            // as well.
            return "";
        }
        /// <summary>
        /// Replaces conn with a new connection on the given database and opens it, trying twice
        /// with a 66 ms pause between attempts. Only the second failure is logged; the result is
        /// false rather than an exception.
        /// </summary>
        async Task<bool> OpenConnection(string app)
        {
            try
            {
                conn = new NpgsqlConnection(GetConnectionString(app));
                await conn.OpenAsync();
                return true;
            }
            catch
            {
                // The first failure is dropped silently; the retry builds a fresh connection
                // object instead of reusing the failed one.
                await Task.Delay(66);
                try
                {
                    conn = new NpgsqlConnection(GetConnectionString(app));
                    await conn.OpenAsync();
                    return true;
                }
                catch (Exception exp)
                {
                    errors.Add("Open SQL Connection Exception: " + exp.Message);
                }
            }            
            return false;
        }
        /// <summary>
        /// Closes whatever conn currently holds. CreateApplication, CreateMemory and the end of a
        /// failed ReadSQL use it so that the next CheckConn finds State Closed and opens the
        /// database it needs.
        /// </summary>
        public async Task<bool> CloseConnection()
        {
            try
            {
                await conn.CloseAsync();
                return true;
            }
            catch (Exception exp)
            {
                errors.Add("Close SQL Connection Exception: " + exp.Message);
            }            
            return false;
        }
        /// <summary>
        /// Makes conn usable for the given database and reports whether it is. Example: conn open
        /// on "postgres" and app "shop" closes it first, so the state is Closed and
        /// OpenConnection("shop") runs. States other than Open or Closed return false without
        /// reopening.
        /// </summary>
        async Task<bool> CheckConn(string app)
        {
            try
            {
                // An open connection to another application's database is closed and opened anew.
                if (conn.State == System.Data.ConnectionState.Open && conn.Database != (String.IsNullOrEmpty(app) ? "postgres" : app)) { await conn.CloseAsync(); }
                // Re-reads the state after the possible close, so a switch of database falls
                // through to the Closed branch.
                if(conn.State == System.Data.ConnectionState.Open)
                {
                    return true;
                }else if(conn.State == System.Data.ConnectionState.Closed)
                {
                    return await OpenConnection(app);
                }
                
            }
            catch (Exception exp)
            {
                errors.Add("Check Connection Exception: " + exp.Message);
            }
            return false;
        }
        /// <summary>
        /// Returns true only when none of the fragments occurs anywhere in the command, compared
        /// without regard to case. "SELECT * FROM t;" is rejected by ";". Fragments with a trailing
        /// space need that space, so "table_name" passes while "drop table x" fails on "drop ". A
        /// null command throws inside Contains, which is logged, and the result is false.
        /// </summary>
        bool CheckQuery(string command)
        {
            try
            {
                string[] filter = { "--", ";--", ";", "/*", "*/", "@@", "char ", "nchar ", "varchar ", "nvarchar ", "alter ", "begin ", "cast ", "create ", "cursor ", "declare ", "delete ", "drop ", "exec", "execute", "fetch", "kill ", "open ", "sys ", "sysobjects ", "syscolumns ", "table " };
                return !filter.Any(b => command.Contains(b, StringComparison.OrdinalIgnoreCase));
                
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return false;
        }
        /// <summary>
        /// Runs a command that returns no rows and reports success. With check true, a command
        /// rejected by CheckQuery returns false at once and logs nothing. Otherwise there are two
        /// attempts 33 ms apart, each preceded by CheckConn. An error whose message contains
        /// "database exists" or "already exists", in any case, counts as success, so creating an
        /// existing database or table reports true.
        /// </summary>
        async Task<bool> WriteSQL(string app, string query, bool check = false)
        {
            if ((check == false) || CheckQuery(query))
            {
                if (await CheckConn(app))
                {
                    try
                    {
                        using (NpgsqlCommand cmd = new NpgsqlCommand(query, conn))
                        {
                            await cmd.ExecuteNonQueryAsync();
                            return true;
                        }
                    }
                    catch (Exception exp)
                    {
                        if (exp.Message.ToLower().Contains("database exists") || exp.Message.ToLower().Contains("already exists"))
                        {
                            return true;
                        }
                        else
                        {
                            errors.Add("writeSQL at First Attempt  Exception: " + exp.Message);
                        }
                    }
                }
                // Reached when the first CheckConn failed or the command threw any other error;
                // the second CheckConn may open a fresh connection before the retry.
                await Task.Delay(33);
                if (await CheckConn(app))
                {
                    try
                    {
                        using (NpgsqlCommand cmd = new NpgsqlCommand(query, conn))
                        {
                            await cmd.ExecuteNonQueryAsync();
                            return true;
                        }
                    }
                    catch (Exception exp)
                    {
                        if (exp.Message.ToLower().Contains("database exists") || exp.Message.ToLower().Contains("already exists"))
                        {
                            return true;
                        }
                        else
                        {
                            errors.Add("writeSQL at Second Attempt  Exception: " + exp.Message);
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Same two-attempt flow as WriteSQL, but it reads the first column of the first row, as
        /// INSERT … RETURNING address produces. An "already exists" error returns (true, 0), and
        /// InsertData then asks GetLastInsertID for the address. A null scalar cannot be unboxed to
        /// long, so that case throws and counts as a failed attempt.
        /// </summary>
        async Task<(bool, long)> WriteSQLReturningAddress(string app, string query, bool check = false)
        {
            if ((check == false) || CheckQuery(query))
            {
                if (await CheckConn(app))
                {
                    try
                    {
                        using (NpgsqlCommand cmd = new NpgsqlCommand(query, conn))
                        {
                            long address = (long)(await cmd.ExecuteScalarAsync());
                            return (true, address);
                        }
                    }
                    catch (Exception exp)
                    {
                        if (exp.Message.ToLower().Contains("database exists") || exp.Message.ToLower().Contains("already exists"))
                        {
                            return (true, 0);
                        }
                        else
                        {
                            errors.Add("writeSQL at First Attempt  Exception: " + exp.Message);
                        }
                    }
                }
                await Task.Delay(33);
                if (await CheckConn(app))
                {
                    try
                    {
                        using (NpgsqlCommand cmd = new NpgsqlCommand(query, conn))
                        {
                            long address = (long)(await cmd.ExecuteScalarAsync());
                            return (true, address);
                        }
                    }
                    catch (Exception exp)
                    {
                        if (exp.Message.ToLower().Contains("database exists") || exp.Message.ToLower().Contains("already exists"))
                        {
                            return (true, 0);
                        }
                        else
                        {
                            errors.Add("writeSQL at Second Attempt  Exception: " + exp.Message);
                        }
                    }
                }
            }

            return (false, 0);
        }
        /// <summary>
        /// Returns an open reader on conn; the caller must close it before conn can run another
        /// command. The order is the primary twice, 33 ms apart, then each replica in configuration
        /// order, and the first one that executes wins. When every attempt fails, or CheckQuery
        /// rejects the text, the result is null, and all callers here test for that.
        /// </summary>
        async Task<NpgsqlDataReader> ReadSQL(string app, string query, bool check = false)
        {
            if((check == false) || CheckQuery(query))
            {
                if (await CheckConn(app))
                {
                    try
                    {
                        using (NpgsqlCommand cmd = new NpgsqlCommand(query, conn))
                        {
                            return await cmd.ExecuteReaderAsync();
                        }
                    }
                    catch (Exception exp)
                    {
                        errors.Add("readSQL at First Attempt Exception: " + exp.Message);
                    }
                }
                await Task.Delay(33);
                if (await CheckConn(app))
                {
                    try
                    {
                        using (NpgsqlCommand cmd = new NpgsqlCommand(query, conn))
                        {
                            return await cmd.ExecuteReaderAsync();
                        }
                    }
                    catch (Exception exp)
                    {
                        errors.Add("readSQL at Second Attempt Exception: " + exp.Message);
                    }
                }
                
                // With no replicas configured, two failures on the primary end the call with null.
                // The primary connection is left as it was.
                if (config.replica == null) { return null; }
                if (config.replica.Length == 0) { return null; }
                foreach (Replica replica in config.replica)
                {
                    try
                    {
                        // Builds the replica's connection string the same way GetConnectionString
                        // builds the primary's, using the replica's own credentials. A bad port
                        // throws here, is logged, and moves on to the next replica.
                        NpgsqlConnectionStringBuilder sb = new NpgsqlConnectionStringBuilder();
                        if (replica.server.Split(':').Length > 1)
                        {
                            sb.Host = replica.server.Split(':')[0];
                            sb.Port = Convert.ToInt32(replica.server.Split(':')[1]);
                        }
                        else
                        {
                            sb.Host = replica.server;
                        }
                        sb.Username = replica.username;
                        sb.Password = replica.password;
                        sb.MaxPoolSize = 1000;
                        sb.Timeout = 10;
                        if (string.IsNullOrEmpty(app))
                        {
                            sb.Database = "postgres";
                        }
                        else
                        {
                            sb.Database = app;
                        }
                        // Closes the open primary before conn is replaced so its pooled connection
                        // is released; the null-conditional check also covers a conn that was
                        // never set.
                        if (conn?.State == System.Data.ConnectionState.Open) { await conn.CloseAsync(); }
                        conn = new NpgsqlConnection(sb.ConnectionString);
                        await conn.OpenAsync();
                        // Closing the reader closes the replica, so later calls open the primary again.
                        using (NpgsqlCommand cmd = new NpgsqlCommand(query, conn))
                        {
                            return await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.CloseConnection);
                        }

                    }
                    catch (Exception exp)
                    {
                        errors.Add("ReadSQL Replica Exception: " + exp.Message);
                    }
                }
                // Every replica failed, so whichever connection conn now holds is closed and the
                // next CheckConn starts from Closed on the primary.
                await CloseConnection();

            }
            return null;
        }
        /// <summary>
        /// Returns false for SQL NULL. A value that is not a boxed bool makes the cast throw; the
        /// fallback treats an sbyte equal to 1 as true. If that cast fails as well, the message is
        /// logged and false is returned.
        /// </summary>
        bool GetBool(NpgsqlDataReader reader, string field)
        {
            bool data = false;
            try
            {
                if (reader[field] != System.DBNull.Value)
                {
                    data = (bool)reader[field];
                }
            }
            catch
            {
                try
                {
                    data = ((sbyte)reader[field] == 1);
                }
                catch(Exception exp)
                {
                    errors.Add(exp.Message);
                }
            }
            return data;
        }
        /// <summary>
        /// Unboxing needs an exact int, so a 32-bit integer column works but a bigint column throws
        /// InvalidCastException; that is logged and 0 is returned. SQL NULL also gives 0.
        /// </summary>
        int GetInt(NpgsqlDataReader reader, string field)
        {
            int data = 0;
            try
            {
                if (reader[field] != System.DBNull.Value)
                {
                    data = (int)reader[field];
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return data;
        }
        /// <summary>
        /// Needs a boxed long, which bigint columns give. This covers address, reference, COUNT
        /// results, pg_total_relation_size and currval. NULL, a missing column or another type
        /// yields 0.
        /// </summary>
        long GetLong(NpgsqlDataReader reader, string field)
        {
            long data = 0;
            try
            {
                if (reader[field] != System.DBNull.Value)
                {
                    data = (long)reader[field];
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return data;
        }
        /// <summary>
        /// Unboxes a ulong and converts it to long. Convert.ToInt64 throws OverflowException above
        /// long.MaxValue, so such values are logged and 0 is returned.
        /// </summary>
        long GetULong(NpgsqlDataReader reader, string field)
        {
            long data = 0;
            try
            {
                if (reader[field] != System.DBNull.Value)
                {
                    data = Convert.ToInt64((ulong)reader[field]);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return data;
        }
        /// <summary>
        /// Needs a boxed double, so a numeric column, which arrives as decimal, throws and returns
        /// 0.0 after logging.
        /// </summary>
        double GetDouble(NpgsqlDataReader reader, string field)
        {
            double data = 0.0;
            try
            {
                if (reader[field] != System.DBNull.Value)
                {
                    data = (double)reader[field];
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return data;
        }
        /// <summary>
        /// Needs a boxed decimal, which PostgreSQL numeric columns give; other types and NULL
        /// return 0.
        /// </summary>
        decimal GetDecimal(NpgsqlDataReader reader, string field)
        {
            decimal data = 0M;
            try
            {
                if (reader[field] != System.DBNull.Value)
                {
                    data = (decimal)reader[field];
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return data;
        }
        /// <summary>
        /// Takes the first character of a text value. An empty string throws
        /// IndexOutOfRangeException, which is logged, and '\0' is returned.
        /// </summary>
        char GetChar(NpgsqlDataReader reader, string field)
        {
            char data = '\0';
            try
            {
                if (reader[field] != System.DBNull.Value)
                {
                    data = ((string)reader[field]).ToCharArray()[0];
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return data;
        }
        /// <summary>
        /// Returns null for SQL NULL, for a missing column and for a non-string value, logging the
        /// last two. ReadValues reads the jsonb data column through it as text.
        /// </summary>
        string GetString(NpgsqlDataReader reader, string field)
        {
            string data = null;
            try
            {
                if (reader[field] != System.DBNull.Value)
                {
                    data = (string)reader[field];
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return data;
        }
        /// <summary>
        /// Defaults to 1970-01-01 only for SQL NULL. Otherwise the value is turned into text and
        /// parsed with the current culture; when TryParse fails it sets data to DateTime.MinValue,
        /// so an unparsable value comes back as MinValue rather than as the default.
        /// </summary>
        DateTime GetDateTime(NpgsqlDataReader reader, string field)
        {
            DateTime data = new DateTime(1970, 1, 1);
            try
            {
                if (reader[field] != System.DBNull.Value)
                {
                    _ = DateTime.TryParse(reader[field].ToString(), out data);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return data;
        }
        /// <summary>
        /// Maps one row to a MemoryArea by column name; the table's "edit" column fills modify. A
        /// table that lacks a column makes that getter log and return its default instead of
        /// stopping the rest of the mapping.
        /// </summary>
        MemoryArea ReadValues(NpgsqlDataReader dR)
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
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memArea;
        }
        /// <summary>
        /// Looks up the database on the "postgres" connection after normalizing the name the way
        /// CreateApplication does: " My App " becomes "my_app", and single quotes are doubled for
        /// the literal. The comparison lowers both sides, so case never matters.
        /// </summary>
        public async Task<bool> CheckDBExist(string appName)
        {
            bool exist = false;
            appName = appName.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL("", "SELECT datname FROM pg_catalog.pg_database WHERE lower(datname) = lower('" + appName + "');"))
                {
                    if (dR != null)
                    {
                        try
                        {
                            // True only when a row exists and its datname is not empty; with no
                            // row, Read returns false and exist stays false.
                            if (dR.Read() && !String.IsNullOrEmpty(GetString(dR, "datname")))
                            {
                                exist = true;
                            }
                        }
                        catch (Exception exp)
                        {
                            errors.Add(exp.Message);
                        }
                        // The reader holds conn, so it is closed here before the using block ends
                        // and before any later command.
                        if (!dR.IsClosed) { dR.Close(); }
                    }
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return exist;
        }
        /// <summary>
        /// True whenever the SELECT ran, even on an empty table, because exist is set after Read
        /// whatever Read returns. A missing table makes ReadSQL fail on the primary and on every
        /// replica and return null, so the result is false.
        /// </summary>
        public async Task<bool> CheckMemExist(string appName, string memName)
        {
            bool exist = false;
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(appName, "SELECT address FROM " + memory(memName) + " LIMIT 1"))
                {
                    if (dR != null)
                    {
                        try
                        {
                            dR.Read();
                            exist = true;
                        }
                        catch (Exception exp)
                        {
                            errors.Add(exp.Message);
                        }
                        if (!dR.IsClosed) { dR.Close(); }
                    }
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return exist;
        }
        /// <summary>
        /// Runs CREATE DATABASE on the "postgres" connection. The name is trimmed, given
        /// underscores for spaces and lowercased, and its double quotes are doubled inside the
        /// quoted identifier; the owner is the configured user. An existing database counts as
        /// success through WriteSQL's "already exists" rule.
        /// </summary>
        public async Task<bool> CreateApplication(string name)
        {
            string appName = name.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
            bool ok = await WriteSQL("", $"CREATE DATABASE \"{appName.Replace("\"", "\"\"")}\" WITH OWNER = \"{config.username}\"  ENCODING = 'UTF8'  TABLESPACE = pg_default  CONNECTION LIMIT = -1;");
            // Closes the maintenance-database connection so the next call opens the database it
            // names.
            await CloseConnection();
            return ok;
        }
        /// <summary>
        /// Creates the memory table and its indexes in one multi-statement command. The table name
        /// comes from memory(memName) before memName is rewritten for the constraint and index
        /// names: "Orders List" gives public."orders_list", "orders_list_pkey" and
        /// "idx_orders_list_data". IF NOT EXISTS on every statement lets a second call succeed
        /// without changes.
        /// </summary>
        public async Task<bool> CreateMemory(string appName, string memName)
        {
            appName = appName.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
            string table = memory(memName);
            memName = memName.Trim().Replace("'", "''").Replace(" ", "_").Replace("\"", "").ToLower();
            // Closes whatever connection is open so WriteSQL's CheckConn opens a fresh one on
            // appName.
            await CloseConnection();
            return await WriteSQL(appName, 
                "CREATE TABLE IF NOT EXISTS " + table + " (address bigint NOT NULL GENERATED ALWAYS AS IDENTITY ( INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1 )," +
                "id character varying(256) COLLATE pg_catalog.\"default\" NOT NULL," +
                "index character varying(256) COLLATE pg_catalog.\"default\" NOT NULL," +
                "reference bigint," +
                "date timestamp without time zone NOT NULL," +
                "\"create\" timestamp without time zone NOT NULL," +
                "data jsonb NOT NULL," +
                "edit timestamp without time zone NOT NULL," +
                "deleted boolean NOT NULL DEFAULT false," +
                "delete timestamp without time zone," +
                "CONSTRAINT \"" + memName + "_pkey\" PRIMARY KEY(address))TABLESPACE pg_default;" +

                $"ALTER TABLE IF EXISTS {table} OWNER to \"{config.username}\";" +
                
                $"CREATE INDEX IF NOT EXISTS \"idx_{memName}_data\" ON {table} USING gin (data) TABLESPACE pg_default;" +
                $"CREATE INDEX IF NOT EXISTS \"idx_{memName}_date\" ON {table} USING btree (date ASC NULLS LAST) TABLESPACE pg_default;" +
                $"CREATE INDEX IF NOT EXISTS \"idx_{memName}_id\" ON {table} USING btree (id COLLATE pg_catalog.\"default\" ASC NULLS LAST) TABLESPACE pg_default;" +
                $"CREATE UNIQUE INDEX IF NOT EXISTS \"idx_{memName}_index\" ON {table} USING btree (index COLLATE pg_catalog.\"default\" ASC NULLS LAST) TABLESPACE pg_default;"
                );
        }
        /// <summary>
        /// Inserts one row and returns its address. Null data returns (false, 0) without logging.
        /// Address 0 never names a row, because the identity column starts at 1 with MINVALUE 1, so
        /// 0 serves as "none" here. The create and edit columns get the client's UtcNow, while date
        /// is the caller's value as given.
        /// </summary>
        public async Task<(bool, long)> InsertData(string app, string mem, string id, string index, long reference, DateTime date, string data)
        {
            try
            {
                bool ok = false;
                long address = 0;
                if (data != null)
                {
                    (ok,address) = await WriteSQLReturningAddress(GetAppName(app), $"INSERT INTO {memory(mem)} (id,index,reference,date,\"create\",data,edit,deleted) VALUES ('{JsonB(id)}','{JsonB(index)}',{reference},'{date.ToString("yyyy-MM-dd HH:mm:ss.fff")}','{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff")}','{JsonB(data)}','{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff")}', false) RETURNING address;");
                    // An address of 0 after success means WriteSQLReturningAddress matched an
                    // "already exists" message instead of reading a returned row, so the address
                    // is asked for through currval.
                    if (ok)
                    {
                        if (address == 0) { address = await GetLastInsertID(app, mem); }
                        return (true, address);
                    }
                    // Any failure of the first insert is handled by adding the index and reference
                    // columns, as for a table created without them, and then retrying the same
                    // insert once. A failure to add the index column returns (false, 0) at once; a
                    // failure to add the reference column falls through to the final (false, 0).
                    if (await CreateIndexCol(app, mem))
                    {
                        if (await CreateReferenceCol(app, mem))
                        {
                            (ok, address) = await WriteSQLReturningAddress(GetAppName(app), $"INSERT INTO {memory(mem)} (id,index,reference,date,\"create\",data,edit,deleted) VALUES ('{JsonB(id)}','{JsonB(index)}',{reference},'{date.ToString("yyyy-MM-dd HH:mm:ss.fff")}','{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff")}','{JsonB(data)}','{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff")}', false) RETURNING address;");
                            if (ok)
                            {
                                if (address == 0) { address = await GetLastInsertID(app, mem); }
                                return (true, address);
                            }
                        }
                    }
                    else
                    {
                        return (false, 0);
                    }
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return (false, 0);
        }
        /// <summary>
        /// Returns the lowest or highest address among rows whose deleted flag matches. The C# bool
        /// is interpolated as "True" or "False", which PostgreSQL accepts as boolean literals. With
        /// no match, or when ReadSQL returns null, the result is a new, empty MemoryArea.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, Order order, bool deleted = false)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE \"deleted\" = {deleted} ORDER BY \"address\" " + (order == Order.DESC ? "DESC" : "ASC") + " LIMIT 1"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memArea;
        }
        /// <summary>
        /// Looks up one row by address; no deleted filter is applied, so soft-deleted rows are
        /// returned too.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, long add)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE \"address\" = {add}"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memArea;
        }
        /// <summary>
        /// The index column has a unique index in tables built by CreateMemory and CreateIndexCol,
        /// so at most one row matches there; quotes in the value are doubled for the literal.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, string index)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE \"index\" = '{index.Replace("'", "''")}'"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memArea;
        }
        /// <summary>
        /// First or last row, by address, with the given reference and deleted flag.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, long reference, Order order, bool deleted)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE \"reference\" = {reference} AND \"deleted\" = {deleted} ORDER BY \"address\" " + (order == Order.DESC ? "DESC" : "ASC") + " LIMIT 1"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memArea;
        }
        /// <summary>
        /// First or last row, by address, with the given id and deleted flag; several rows may
        /// share an id, so the order decides which is returned.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, string id, Order order, bool deleted)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE \"id\" = '{id.Replace("'", "''")}' AND \"deleted\" = {deleted} ORDER BY \"address\" " + (order == Order.DESC ? "DESC" : "ASC") + " LIMIT 1"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memArea;
        }
        /// <summary>
        /// Matches on both index and reference with no deleted filter; GetMemoryArea keeps only the
        /// first row the server returns.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, string index, long reference)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE \"index\" = '{index.Replace("'", "''")}' AND \"reference\" = {reference}"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memArea;
        }
        /// <summary>
        /// Matches on both index and id with no deleted filter.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, string index, string id)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE \"index\" = '{index.Replace("'", "''")}' AND \"id\" = '{id.Replace("'", "''")}'"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memArea;
        }
        /// <summary>
        /// Matches index, id and reference together with no deleted filter.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, string index, string id, long reference)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE \"index\" = '{index.Replace("'", "''")}' AND \"id\" = '{id.Replace("'", "''")}' AND \"reference\" = {reference}"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memArea;
        }
        /// <summary>
        /// First or last row, by address, with the given reference, id and deleted flag.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, long reference, string id, Order order, bool deleted)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE \"reference\" = {reference} AND \"id\" = '{id.Replace("'", "''")}' AND \"deleted\" = {deleted} ORDER BY \"address\" " + ((order == Order.DESC) ? "DESC" : "ASC") + " LIMIT 1"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memArea;
        }
        /// <summary>
        /// Matches a text value inside the JSON data. With field "item.color" and value "red", the
        /// condition is data-&gt;'item'-&gt;&gt;'color' = 'red'; rows without that key give NULL
        /// and never match.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, string field, string value, Order order, bool deleted)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE ({jsonQuery(field, value)}) AND \"deleted\" = {deleted} ORDER BY \"address\" " + (order == Order.DESC ? "DESC" : "ASC") + " LIMIT 1"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memArea;
        }
        /// <summary>
        /// Combines the reference filter with the JSON field match from jsonQuery, keeping the
        /// first or last row by address.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, long reference, string field, string value, Order order, bool deleted)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE (\"reference\" = {reference}) AND ({jsonQuery(field, value)}) AND \"deleted\" = {deleted} ORDER BY \"address\" " + (order == Order.DESC ? "DESC" : "ASC") + " LIMIT 1"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memArea;
        }
        /// <summary>
        /// Combines the id filter with the JSON field match, keeping the first or last row by
        /// address.
        /// </summary>
        public async Task<MemoryArea> ReadMem(string app, string mem, string id, string field, string value, Order order, bool deleted)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE (\"id\" = '{id.Replace("'", "''")}') AND ({jsonQuery(field, value)}) AND \"deleted\" = {deleted} ORDER BY \"address\" " + (order == Order.DESC ? "DESC" : "ASC") + " LIMIT 1"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memArea;
        }
        /// <summary>
        /// Pages are numbered from zero: page 2 with entries 50 adds LIMIT 50 OFFSET 100. Entries
        /// of 0 or less drop the limit and return every matching row. Rows read before a mid-stream
        /// error are still returned by GetMemoryAreas.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limits = "";
            if (entries > 0) { limits = $" LIMIT {entries} OFFSET {page * entries}"; }
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE \"deleted\" = {deleted} ORDER BY address " + ((order == Order.DESC) ? "DESC" : "ASC") + limits))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memAreas;
        }
        /// <summary>
        /// Same paging rule, restricted to one reference value and the deleted flag.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, long reference, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limits = "";
            if (entries > 0) { limits = $" LIMIT {entries} OFFSET {page * entries}"; }
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE \"reference\" = {reference} AND \"deleted\" = {deleted} ORDER BY address " + ((order == Order.DESC) ? "DESC" : "ASC") + limits))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memAreas;
        }
        /// <summary>
        /// Same paging rule, restricted to one id and the deleted flag.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limits = "";
            if (entries > 0) { limits = $" LIMIT {entries} OFFSET {page * entries}"; }
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE \"id\" = '{id.Replace("'", "''")}' AND \"deleted\" = {deleted} ORDER BY address " + ((order == Order.DESC) ? "DESC" : "ASC") + limits))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memAreas;
        }
        /// <summary>
        /// Same paging rule, restricted to both reference and id.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, long reference, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limits = "";
            if (entries > 0) { limits = $" LIMIT {entries} OFFSET {page * entries}"; }
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE \"reference\" = {reference} AND \"id\" = '{id.Replace("'", "''")}' AND \"deleted\" = {deleted} ORDER BY address " + ((order == Order.DESC) ? "DESC" : "ASC") + limits))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memAreas;
        }
        /// <summary>
        /// Same paging rule, filtered by a JSON field's text value, as jsonQuery(field, value)
        /// builds it.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string field, string value, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limits = "";
            if (entries > 0) { limits = $" LIMIT {entries} OFFSET {page * entries}"; }
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE {jsonQuery(field, value)} AND \"deleted\" = {deleted} ORDER BY address " + ((order == Order.DESC) ? "DESC" : "ASC") + limits))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memAreas;
        }
        /// <summary>
        /// Same paging rule, filtered by id and by a JSON field's text value.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, string field, string value, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limits = "";
            if (entries > 0) { limits = $" LIMIT {entries} OFFSET {page * entries}"; }
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE \"id\" = '{id.Replace("'", "''")}' AND {jsonQuery(field, value)} AND \"deleted\" = {deleted} ORDER BY address " + ((order == Order.DESC) ? "DESC" : "ASC") + limits))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memAreas;
        }
        /// <summary>
        /// BETWEEN includes both ends, so rows dated exactly s or exactly e are returned. The range
        /// applies to the caller-supplied date column, not to the create or edit times.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, DateTime s, DateTime e, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limits = "";
            if (entries > 0) { limits = $" LIMIT {entries} OFFSET {page * entries}"; }
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE (date BETWEEN '{s.ToString("yyyy-MM-dd HH:mm:ss.fff")}' AND '{e.ToString("yyyy-MM-dd HH:mm:ss.fff")}') AND \"deleted\" = {deleted} ORDER BY address " + ((order == Order.DESC) ? "DESC" : "ASC") + limits))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memAreas;
        }
        /// <summary>
        /// Same inclusive date range and paging, narrowed to one reference.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, long reference, DateTime s, DateTime e, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limits = "";
            if (entries > 0) { limits = $" LIMIT {entries} OFFSET {page * entries}"; }
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE (date BETWEEN '{s.ToString("yyyy-MM-dd HH:mm:ss.fff")}' AND '{e.ToString("yyyy-MM-dd HH:mm:ss.fff")}') AND \"reference\" = {reference} AND \"deleted\" = {deleted} ORDER BY address " + ((order == Order.DESC) ? "DESC" : "ASC") + limits))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memAreas;
        }
        /// <summary>
        /// Same inclusive date range and paging, narrowed to one id.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, DateTime s, DateTime e, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limits = "";
            if (entries > 0) { limits = $" LIMIT {entries} OFFSET {page * entries}"; }
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE (date BETWEEN '{s.ToString("yyyy-MM-dd HH:mm:ss.fff")}' AND '{e.ToString("yyyy-MM-dd HH:mm:ss.fff")}') AND \"id\" = '{id.Replace("'", "''")}' AND \"deleted\" = {deleted} ORDER BY address " + ((order == Order.DESC) ? "DESC" : "ASC") + limits))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memAreas;
        }
        /// <summary>
        /// Same inclusive date range and paging, narrowed by a JSON field's text value.
        /// </summary>
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string field, string value, DateTime s, DateTime e, Order order, bool deleted, int page, int entries)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            string limits = "";
            if (entries > 0) { limits = $" LIMIT {entries} OFFSET {page * entries}"; }
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT * FROM {memory(mem)} WHERE (date BETWEEN '{s.ToString("yyyy-MM-dd HH:mm:ss.fff")}' AND '{e.ToString("yyyy-MM-dd HH:mm:ss.fff")}') AND {jsonQuery(field, value)} AND \"deleted\" = {deleted} ORDER BY address " + ((order == Order.DESC) ? "DESC" : "ASC") + limits))
                {
                    memAreas = await GetMemoryAreas(dR);
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memAreas;
        }
        /// <summary>
        /// Replaces the whole JSON document of one row and stamps edit with the server's now(),
        /// whereas InsertData stamps edit with the client's UtcNow.
        /// </summary>
        public async Task<bool> UpdateData(string app, string mem, long add, string data)
        {
            return await WriteSQL(GetAppName(app), $"UPDATE {memory(mem)} SET data = '{JsonB(data)}', edit = now() WHERE address = {add}");
        }
        /// <summary>
        /// Sets one JSON key to a string: the value is wrapped in double quotes to form a JSON
        /// string. jsonb_set creates the last key when it is missing, so field "a.b" on {"a":{}}
        /// gives {"a":{"b":"value"}}.
        /// </summary>
        public async Task<bool> UpdateData(string app, string mem, long add, string field, string value)
        {
            return await WriteSQL(GetAppName(app), $"UPDATE {memory(mem)} SET data = jsonb_set(data, {jsonField(field)}, '\"{JsonB(value)}\"'), edit = now() WHERE address = {add}");
        }
        /// <summary>
        /// Writes the bool as the JSON literal true or false; ToString gives "True" or "False", so
        /// it is lowercased first.
        /// </summary>
        public async Task<bool> UpdateData(string app, string mem, long add, string field, bool value)
        {
            return await WriteSQL(GetAppName(app), $"UPDATE {memory(mem)} SET data = jsonb_set(data, {jsonField(field)}, '{value.ToString().ToLower()}'), edit = now() WHERE address = {add}");
        }
        /// <summary>
        /// Formats with the invariant culture so the decimal point is always "."; 12.5 becomes
        /// '12.5'::jsonb whatever the process culture.
        /// </summary>
        public async Task<bool> UpdateData(string app, string mem, long add, string field, decimal value)
        {
            return await WriteSQL(GetAppName(app), $"UPDATE {memory(mem)} SET data = jsonb_set(data, {jsonField(field)}, '{value.ToString(CultureInfo.InvariantCulture)}'::jsonb), edit = now() WHERE \"address\" = {add}");
        }
        /// <summary>
        /// Adds to an integer JSON value inside the UPDATE itself: a missing key counts as '0', so
        /// stored 7 plus 3 writes 10 and a missing key plus 3 writes 3. A stored value such as 7.5
        /// cannot be cast to int, so the statement fails on both attempts and false is returned.
        /// </summary>
        public async Task<bool> IncreaseDataValue(string app, string mem, long add, string field, int value)
        {
            return await WriteSQL(GetAppName(app), $"UPDATE {memory(mem)} SET data = jsonb_set(data, {jsonField(field)}, (COALESCE({jsonQuery(field)},'0')::int + {value.ToString(CultureInfo.InvariantCulture)})::text::jsonb), edit = now() WHERE \"address\" = {add};");
        }
        /// <summary>
        /// Same as the int version but through numeric, so stored 7.5 plus 0.25 writes 7.75.
        /// </summary>
        public async Task<bool> IncreaseDataValue(string app, string mem, long add, string field, decimal value)
        {
            return await WriteSQL(GetAppName(app), $"UPDATE {memory(mem)} SET data = jsonb_set(data, {jsonField(field)}, (COALESCE({jsonQuery(field)},'0')::numeric + {value.ToString(CultureInfo.InvariantCulture)})::text::jsonb), edit = now() WHERE \"address\" = {add};");
        }
        /// <summary>
        /// Changes the id of one row; the value goes through JsonB, which doubles single quotes for
        /// the literal.
        /// </summary>
        public async Task<bool> UpdateID(string app, string mem, long add, string id)
        {
            return await WriteSQL(GetAppName(app), $"UPDATE {memory(mem)} SET id = '{JsonB(id)}', edit = now() WHERE \"address\" = {add}");
        }
        /// <summary>
        /// Changes the index of one row. Where the unique index exists, a value that another row
        /// already holds makes the UPDATE fail.
        /// </summary>
        public async Task<bool> UpdateIndex(string app, string mem, long add, string index)
        {
            return await WriteSQL(GetAppName(app), $"UPDATE {memory(mem)} SET \"index\" = '{JsonB(index)}', edit = now() WHERE \"address\" = {add}");
        }
        /// <summary>
        /// Replaces the JSON document of every row whose field equals value, not of one address;
        /// passing false for check matches the default.
        /// </summary>
        public async Task<bool> UpdateAllData(string app, string mem, string data, string field, string value)
        {
            return await WriteSQL(GetAppName(app), $"UPDATE {memory(mem)} SET data = '{JsonB(data)}', edit = now() WHERE {jsonQuery(field,value)}", false);
        }
        /// <summary>
        /// Soft-deletes every row: the flag and time are set but rows stay in the table, so
        /// RestoreData can bring them back.
        /// </summary>
        public async Task<bool> DeleteData(string app, string mem)
        {
            return await WriteSQL(GetAppName(app), $"UPDATE {memory(mem)} SET \"deleted\" = true, \"delete\" = now()");
        }
        public async Task<bool> DeleteData(string app, string mem, long add)
        {
            return await WriteSQL(GetAppName(app), $"UPDATE {memory(mem)} SET \"deleted\" = true, \"delete\" = now() WHERE \"address\" = {add}");
        }
        /// <summary>
        /// Soft-deletes every row whose JSON field equals the value.
        /// </summary>
        public async Task<bool> DeleteData(string app, string mem, string field, string value)
        {
            return await WriteSQL(GetAppName(app), $"UPDATE {memory(mem)} SET \"deleted\" = true, \"delete\" = now() WHERE {jsonQuery(field,value)}");
        }
        /// <summary>
        /// Clears the deleted flag on every row but leaves the "delete" time as it was.
        /// </summary>
        public async Task<bool> RestoreData(string app, string mem)
        {
            return await WriteSQL(GetAppName(app), $"UPDATE {memory(mem)} SET \"deleted\" = false");
        }
        /// <summary>
        /// Clears the deleted flag of one row; its "delete" time is kept.
        /// </summary>
        public async Task<bool> RestoreData(string app, string mem, long add)
        {
            return await WriteSQL(GetAppName(app), $"UPDATE {memory(mem)} SET \"deleted\" = false WHERE \"address\" = {add}");
        }
        /// <summary>
        /// Removes every row for good; the table and its indexes remain, and identity numbering
        /// does not restart.
        /// </summary>
        public async Task<bool> EraseData(string app, string mem)
        {
            return await WriteSQL(GetAppName(app), $"DELETE FROM {memory(mem)}");
        }
        /// <summary>
        /// Removes one row for good, whatever its deleted flag.
        /// </summary>
        public async Task<bool> EraseData(string app, string mem, long add)
        {
            return await WriteSQL(GetAppName(app), $"DELETE FROM {memory(mem)} WHERE \"address\" = {add}");
        }
        /// <summary>
        /// Removes for good every row whose JSON field equals the value.
        /// </summary>
        public async Task<bool> EraseData(string app, string mem, string field, string value)
        {
            return await WriteSQL(GetAppName(app), $"DELETE FROM {memory(mem)} WHERE {jsonQuery(field,value)}");
        }
        /// <summary>
        /// Counts every row, soft-deleted ones included. COUNT returns bigint, which GetLong reads;
        /// a failed query leaves 0.
        /// </summary>
        public async Task<long> GetMemCount(string app, string mem)
        {
            long count = 0;
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT COUNT(address) AS \"rows\" FROM {memory(mem)}"))
                {
                    if (dR != null)
                    {
                        try
                        {
                            if (dR.Read())
                            {
                                count = GetLong(dR, "rows");
                            }
                        }
                        catch (Exception exp)
                        {
                            errors.Add(exp.Message);
                        }
                        if (!dR.IsClosed) { dR.Close(); }
                    }
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return count;
        }
        /// <summary>
        /// Counts rows with the given id, soft-deleted ones included.
        /// </summary>
        public async Task<long> GetMemCount(string app, string mem, string id)
        {
            long count = 0;
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT COUNT(address) AS \"rows\" FROM {memory(mem)} WHERE \"id\" = '{JsonB(id)}'"))
                {
                    if (dR != null)
                    {
                        try
                        {
                            if (dR.Read())
                            {
                                count = GetLong(dR, "rows");
                            }
                        }
                        catch (Exception exp)
                        {
                            errors.Add(exp.Message);
                        }
                        if (!dR.IsClosed) { dR.Close(); }
                    }
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return count;
        }
        /// <summary>
        /// pg_total_relation_size reports bytes for the table together with its indexes and TOAST
        /// data. The quoted name from memory() sits inside a string literal that PostgreSQL casts
        /// to regclass, so the lowercase quoted name must match the table exactly.
        /// </summary>
        public async Task<long> GetMemSize(string app, string mem)
        {
            long size = 0;
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT pg_total_relation_size('{memory(mem)}') AS total_size"))
                {
                    if (dR != null)
                    {
                        try
                        {
                            if (dR.Read())
                            {
                                size = GetLong(dR, "total_size");
                            }
                        }
                        catch (Exception exp)
                        {
                            errors.Add(exp.Message);
                        }
                        if (!dR.IsClosed) { dR.Close(); }
                    }
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return size;
        }
        /// <summary>
        /// Lists every table in the public schema of the application's database in alphabetical
        /// order, including tables that CreateMemory did not make.
        /// </summary>
        public async Task<string[]> MemoryList(string app)
        {
            List<string> tables = new List<string>();
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app), $"SELECT table_schema, table_name FROM information_schema.tables WHERE table_schema = 'public' ORDER BY table_name;"))
                {
                    if (dR != null)
                    {
                        try
                        {
                            while (dR.Read())
                            {
                                tables.Add(GetString(dR, "table_name"));
                            }
                        }
                        catch (Exception exp)
                        {
                            errors.Add(exp.Message);
                        }
                        if (!dR.IsClosed) { dR.Close(); }
                    }
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return tables.ToArray();
        }
        /// <summary>
        /// Turns a memory name into the quoted table name: " Sales Data " becomes
        /// public."sales_data". Single quotes are doubled by JsonB, and double quotes are removed
        /// so the name stays inside the quoted identifier.
        /// </summary>
        string memory(string memName)
        {
            return "public.\"" + JsonB(memName).Trim().Replace(" ", "_").Replace("\"", "").ToLower() + "\"";
        }
        /// <summary>
        /// Normalizes an application name to the database name: "My App" becomes "my_app", the same
        /// result CreateApplication gives for names without quotes.
        /// </summary>
        string GetAppName(string app)
        {
            return JsonB(app).Trim().Replace(" ", "_").ToLower();
        }
        /// <summary>
        /// Maps at most the first row of the reader and then closes it, releasing conn for the next
        /// command; for a replica reader, closing also closes that connection. A null reader gives
        /// an empty MemoryArea.
        /// </summary>
        async Task<MemoryArea> GetMemoryArea(NpgsqlDataReader dR)
        {
            MemoryArea memArea = new MemoryArea();
            try
            {
                if (dR != null)
                {
                    try
                    {
                        if (await dR.ReadAsync())
                        {
                            memArea = ReadValues(dR);
                        }
                    }
                    catch (Exception exp)
                    {
                        errors.Add("ReadMem DataReader Exception: " + exp.Message);
                    }
                    // Closing here, not only through the caller's using block, lets the connection
                    // serve another command as soon as this returns.
                    if (!dR.IsClosed) { await dR.CloseAsync(); }
                }
            }
            catch (Exception exp)
            {
                errors.Add("ReadMem Exception: " + exp.Message);
            }
            return memArea;
        }
        /// <summary>
        /// Maps every row until Read returns false; an exception stops the loop but keeps the rows
        /// already added.
        /// </summary>
        async Task<List<MemoryArea>> GetMemoryAreas(NpgsqlDataReader dR)
        {
            List<MemoryArea> memAreas = new List<MemoryArea>();
            try
            {
                if (dR != null)
                {
                    try
                    {
                        while (dR.Read())
                        {
                            MemoryArea memArea = ReadValues(dR);
                            memAreas.Add(memArea);
                        }
                    }
                    catch (Exception exp)
                    {
                        errors.Add(exp.Message);
                    }
                    if (!dR.IsClosed) { dR.Close(); }
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return memAreas;
        }
        /// <summary>
        /// Builds the text[] path literal that jsonb_set needs: "a.b.c" gives '{a,b,c}' and "a"
        /// gives '{a}'. Single quotes are doubled first so the literal stays intact.
        /// </summary>
        string jsonField(string field)
        {
            field = field.Replace("'", "''");
            string data = "'{" + field + "}'";
            if (field.Contains('.') == true)
            {
                data = "'{" + field.Split('.')[0];
                for (int i = 1; i < field.Split('.').Length - 1; i++)
                {
                    data += "," + field.Split('.')[i];
                }
                data += "," + field.Split('.')[field.Split('.').Length - 1] + "}'";
            }
            return data;
        }
        /// <summary>
        /// Builds a path expression that returns text: "a" gives data-&gt;&gt;'a', and "a.b.c"
        /// gives data-&gt;'a'-&gt;'b'-&gt;&gt;'c', with only the last step as -&gt;&gt;. A missing
        /// key yields NULL.
        /// </summary>
        string jsonQuery(string field)
        {
            field = field.Replace("'", "''");
            string data = "data->>'" + field + @"'";
            if (field.Contains('.') == true)
            {
                data = "data->'" + field.Split('.')[0] + @"'";
                for (int i = 1; i < field.Split('.').Length - 1; i++)
                {
                    data += "->'" + field.Split('.')[i] + @"'";
                }
                data += "->>'" + field.Split('.')[field.Split('.').Length - 1] + @"'";
            }
            return data;
        }
        /// <summary>
        /// Same path as jsonQuery(field), followed by an equality with a text literal. The
        /// comparison is textual, so the JSON number 5 matches value "5" but not "5.0".
        /// </summary>
        string jsonQuery(string field, string value)
        {
            field = field.Replace("'", "''");
            string data = "data->>'" + field + "'";
            if (field.Contains('.') == true)
            {
                data = "data->'" + field.Split('.')[0] + @"'";
                for (int i = 1; i < field.Split('.').Length - 1; i++)
                {
                    data += "->'" + field.Split('.')[i] + @"'";
                }
                data += "->>'" + field.Split('.')[field.Split('.').Length - 1] + @"'";
            }
            return data + " = '" + value.Replace("'", "''") + @"'";
        }
        /// <summary>
        /// Returns a copy, so later errors do not change an array the caller already holds.
        /// </summary>
        public string[] GetErrors()
        {
            return errors.ToArray();
        }
        /// <summary>
        /// Reads currval of the sequence behind the address column. currval is bound to the
        /// database session and raises an error when nextval has not run in that session; the error
        /// is logged and 0 returned.
        /// </summary>
        public async Task<long> GetLastInsertID(string app, string mem)
        {
            long id = 0;
            try
            {
                using (NpgsqlDataReader dR = await ReadSQL(GetAppName(app),$"SELECT currval(pg_get_serial_sequence('{memory(mem)}','address'));"))
                {
                    if (dR != null)
                    {
                        try
                        {
                            if (dR.Read())
                            {
                                id = GetLong(dR, "currval");
                            }
                        }
                        catch (Exception exp)
                        {
                            errors.Add(exp.Message);
                        }
                        if (!dR.IsClosed) { dR.Close(); }
                    }
                }
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return id;
        }
        /// <summary>
        /// Creates an expression index on a JSON key, named v_{key}_index_{table}. Key "item.color"
        /// on memory "orders" indexes (data-&gt;'item'-&gt;&gt;'color'). An empty or null key
        /// returns false without touching the database.
        /// </summary>
        public async Task<bool> CreateIndex(string app, string mem, string index)
        {
            string memName = mem.Trim().Replace("'", "''").Replace(" ", "_").Replace("\"", "").ToLower();
            if (String.IsNullOrEmpty(index)) { return false; }
            return await WriteSQL(GetAppName(app), $"CREATE INDEX IF NOT EXISTS \"v_{index.Replace("\"", "")}_index_{memName}\" ON {memory(mem)} (({jsonQuery(index)}));");
        }
        /// <summary>
        /// Adds the index column and its unique index to an existing table, using conn directly
        /// with one attempt instead of WriteSQL. The added column allows NULL, unlike the NOT NULL
        /// column CreateMemory defines. An "already exists" message counts as success; any other
        /// error returns false without being logged.
        /// </summary>
        async Task<bool> CreateIndexCol(string app, string mem)
        {
            
            string memName = mem.Trim().Replace("'", "''").Replace(" ", "_").Replace("\"", "").ToLower();
            
            
            if ((await CheckConn(GetAppName(app))) == true)
            {
                try
                {
                    using (NpgsqlCommand cmd = new NpgsqlCommand(
                        $"ALTER TABLE IF EXISTS {memory(mem)} ADD COLUMN index character varying(256) COLLATE pg_catalog.\"default\"; " +
                        $"CREATE UNIQUE INDEX IF NOT EXISTS \"idx_{memName}_index\" ON {memory(memName)} USING btree (index COLLATE pg_catalog.\"default\" ASC NULLS LAST) TABLESPACE pg_default;"
                        , conn))
                        {
                        await cmd.ExecuteNonQueryAsync();
                        return true;
                    }
                }
                catch (Exception exp)
                {

                    if (exp.Message.ToLower().Contains("database exists") || exp.Message.ToLower().Contains("already exists"))
                    {
                        return true;
                    }
                }
            }
            
            return false;
        }
        /// <summary>
        /// Adds the reference column with DEFAULT 0, so existing rows get reference 0. A column
        /// that already exists counts as success, and other errors return false without being
        /// logged.
        /// </summary>
        async Task<bool> CreateReferenceCol(string app, string mem)
        {
            if ((await CheckConn(GetAppName(app))) == true)
            {
                try
                {
                    using (NpgsqlCommand cmd = new NpgsqlCommand(
                        $"ALTER TABLE IF EXISTS {memory(mem)} ADD COLUMN reference bigint DEFAULT 0;"
                        , conn))
                    {
                        await cmd.ExecuteNonQueryAsync();
                        return true;
                    }
                }
                catch (Exception exp)
                {

                    if (exp.Message.ToLower().Contains("database exists") || exp.Message.ToLower().Contains("already exists"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        string JsonB(string json) 
        {
            try
            {
                return json.Replace("'", "''").Replace("\\u0000", "");
            }
            catch (Exception exp)
            {
                errors.Add(exp.Message);
            }
            return json;
        }
    }
}
