/*
 * Stores application records in SQL Server, with one database per application and one table per
 * named memory. Each table row holds an identity address, an id, a unique index string, a
 * reference number, timestamps, a soft-delete flag and a JSON document. Every public operation
 * builds a T-SQL string and hands it to WriteSQL, WriteSQLReturningAddress or ReadSQL, which run
 * it on the one shared connection. Those helpers open the connection on demand and retry once
 * after a short pause, and ReadSQL falls back to the configured replicas when both primary
 * attempts fail. Methods that catch exceptions return false, zero, null or empty results and
 * append a message to the shared error list that GetErrors exposes.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

#pragma warning disable

namespace evleDor.Engines
{
    public class MsSQLEngine : ISQLEngine
    {
        /// <summary>
        /// Holds the primary server, the credentials and the optional replica list. The constructor
        /// replaces this default instance, and only ReadSQL reads the replicas.
        /// </summary>
        private Config config = new Config();
        /// <summary>
        /// Every command runs on this field. OpenConnection and the replica path in ReadSQL assign
        /// new SqlConnection objects to it, so each command reads whatever connection the field
        /// holds at that moment. The connection string does not enable MultipleActiveResultSets, so
        /// an open reader would block the next command. That is why every method that takes a
        /// reader closes it before returning.
        /// </summary>
        private SqlConnection conn = new SqlConnection();

        /// <summary>
        /// Only appended to and copied in this class, never cleared. It therefore collects every
        /// message since construction.
        /// </summary>
        private List<string> errors = new List<string>();

        /// <summary>
        /// No connection is opened here. The first query opens it through CheckConn.
        /// </summary>
        public MsSQLEngine(Config conf)
        {
            config = conf;
        }

        // Configuration
        private string GetConnectionString()
        {
            // The connection string names a server but no initial catalog. Every table is
            // therefore addressed by a three-part name from GetAppMemNames, and database-level
            // queries name master or use USE. ConnectTimeout is in seconds.
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder()
                {
                    DataSource = config.server,
                    UserID = config.username,
                    Password = config.password,
                    ConnectTimeout = 10,
                };

                return builder.ConnectionString;
            }
            catch (Exception ex)
            {
                errors.Add("Get Connection String Exception: " + ex.Message);
            }

            // On a builder failure the empty string is returned. The SqlConnection built from it
            // then fails in OpenAsync, and OpenConnection records that failure.
            return "";
        }

        // Conn
        private async Task<bool> OpenConnection()
        {
            // Two attempts are made, each with a fresh SqlConnection assigned to conn. The first
            // attempt's exception is swallowed, and only the second attempt's message reaches the
            // error list.
            try
            {
                conn = new SqlConnection(GetConnectionString());
                await conn.OpenAsync();

                return true;
            }
            catch
            {
                try
                {
                    // Pauses 66 milliseconds before the second and last attempt.
                    await Task.Delay(66);

                    conn = new SqlConnection(GetConnectionString());
                    await conn.OpenAsync();

                    return true;
                }
                catch (Exception ex)
                {
                    errors.Add("Open SQL Connection Exception: " + ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// After closing, conn is in the Closed state. The next CheckConn call then routes through
        /// OpenConnection, which builds a new connection to the primary. ReadSQL also calls this
        /// method after every replica has failed.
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

        // Connection Check
        private async Task<bool> CheckConn()
        {
            // Only the Open and Closed states are handled. Any other state, such as Connecting or
            // Broken, makes this method return false without reopening, so the caller's current
            // attempt is skipped.
            try
            {
                if (conn.State == System.Data.ConnectionState.Open)
                {
                    return true;
                }
                else if (conn.State == System.Data.ConnectionState.Closed)
                {
                    return await OpenConnection();
                }
            }
            catch (Exception ex)
            {
                errors.Add("Check Connection Exception: " + ex.Message);
            }

            return false;
        }

        // Query Check
        private bool CheckQuery(string command)
        {
            // Each entry is matched as a case-insensitive substring anywhere in the command, not
            // as a whole word. For example, "exec" also matches inside "execute". The entry "table
            // " rejects "CREATE TABLE x", and ";" rejects any batch containing a semicolon. This
            // check runs only when a caller passes check = true.
            string[] blackList = {"--", ";--", ";", "/*", "*/", "@@",
                                  "char ", "nchar ", "varchar ", "nvarchar ",
                                  "alter ", "begin ", "cast ", "create ",
                                  "cursor ", "declare ", "delete ", "drop ",
                                  "exec", "execute", "fetch", "kill ",
                                  "open ", "sys ", "sysobjects ",
                                  "syscolumns ", "table "};

            // Returns true only when no entry is found. An empty command therefore passes.
            return !blackList.Any(b => command.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // Write
        private async Task<bool> WriteSQL(string query, bool check = false)
        {
            // With check false, which is the default used by every caller here, the query always
            // proceeds. A query rejected by CheckQuery returns false without touching the
            // connection or the error list.
            if (check ? CheckQuery(query) : true)
            {
                // When the connection cannot be opened, the first attempt is skipped, but the
                // pause and second attempt below still run.
                if (await CheckConn())
                {
                    try
                    {
                        using (SqlCommand command = new SqlCommand(query, conn))
                        {
                            await command.ExecuteNonQueryAsync();

                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error message containing "database exists" or "already exists" counts
                        // as success, so repeated CREATE statements report true. Any other error
                        // is logged with the first-attempt prefix and falls through to the retry.
                        if (ex.Message.ToLower().Contains("database exists") || ex.Message.ToLower().Contains("already exists"))
                        {
                            return true;
                        }
                        else
                        {
                            errors.Add("WriteSQL at First Attempt Exception: " + ex.Message);
                        }
                    }
                }

                // Blocks the calling thread for 33 milliseconds. This is reached both after a
                // failed first attempt and when CheckConn returned false.
                System.Threading.Thread.Sleep(33);

                // The second and final attempt. CheckConn reopens a connection that was closed in
                // between, so a dropped connection can be recovered here.
                if (await CheckConn())
                {
                    try
                    {
                        using (SqlCommand command = new SqlCommand(query, conn))
                        {
                            await command.ExecuteNonQueryAsync();

                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.ToLower().Contains("database exists") || ex.Message.ToLower().Contains("already exists"))
                        {
                            return true;
                        }
                        else
                        {
                            errors.Add("WriteSQL at Second Attempt Exception: " + ex.Message);
                        }
                    }
                }
            }

            // Reached when CheckQuery rejects the query or both attempts fail. The affected-row
            // count is never read above, so a statement that matches no rows still returns true.
            return false;
        }

        // Write with return
        private async Task<(bool, long)> WriteSQLReturningAddress(string query, bool check = false)
        {
            // Follows the same check, two-attempt and pause flow as WriteSQL. The difference is
            // that it returns the first column of the first result row, which is meant for INSERT
            // ... OUTPUT INSERTED.address.
            if (check ? CheckQuery(query) : true)
            {
                if (await CheckConn())
                {
                    try
                    {
                        using (SqlCommand command = new SqlCommand(query, conn))
                        {
                            // The unboxing cast needs a bigint result. A null or differently typed
                            // scalar throws here and is handled like any other failed attempt.
                            long address = (long)await command.ExecuteScalarAsync();

                            return (true, address);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.ToLower().Contains("database exists") || ex.Message.ToLower().Contains("already exists"))
                        {
                            // An "already exists" error is reported as success with address 0.
                            // InsertData treats 0 as a signal to look the address up through
                            // GetLastInsertID.
                            return (true, 0);
                        }
                        else
                        {
                            errors.Add("WriteSQL at First Attempt Exception: " + ex.Message);
                        }
                    }
                }

                System.Threading.Thread.Sleep(33);

                if (await CheckConn())
                {
                    try
                    {
                        using (SqlCommand command = new SqlCommand(query, conn))
                        {
                            long address = (long)await command.ExecuteScalarAsync();

                            return (true, address);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.ToLower().Contains("database exists") || ex.Message.ToLower().Contains("already exists"))
                        {
                            return (true, 0);
                        }
                        else
                        {
                            errors.Add("WriteSQL at Second Attempt Exception: " + ex.Message);
                        }
                    }
                }
            }

            return (false, 0);
        }

        // Read
        private async Task<SqlDataReader> ReadSQL(string query, bool check = false)
        {
            // Returns an open reader that the caller must close, or null when the query is
            // rejected or every attempt fails. Callers treat null the same as no data.
            if (check ? CheckQuery(query) : true)
            {
                if (await CheckConn())
                {
                    try
                    {
                        using (SqlCommand command = new SqlCommand(query, conn))
                        {
                            // The reader stays open on conn. Until the caller closes it, no other
                            // command can run on this connection.
                            return await command.ExecuteReaderAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        errors.Add("ReadSQL at First Attempt Exception: " + ex.Message);
                    }
                }

                // Blocks the thread for 33 milliseconds before the second primary attempt.
                System.Threading.Thread.Sleep(33);

                if (await CheckConn())
                {
                    try
                    {
                        using (SqlCommand command = new SqlCommand(query, conn))
                        {
                            return await command.ExecuteReaderAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        errors.Add("ReadSQL at Second Attempt Exception: " + ex.Message);
                    }
                }

                // Replica read
                if (config.replica != null && config.replica.Length > 0)
                {
                    // Replicas are tried in configured order, and the first one that opens and
                    // runs the query supplies the reader. Each failure is logged and the next
                    // replica is tried.
                    foreach (Replica repl in config.replica)
                    {
                        try
                        {
                            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder()
                            {
                                DataSource = repl.server,
                                UserID = repl.username,
                                Password = repl.password,
                                ConnectTimeout = 10,
                            };

                            // The open primary, or an earlier replica, is closed before the field
                            // is overwritten by the replica connection below.
                            if (conn?.State == System.Data.ConnectionState.Open)
                            {
                                await conn.CloseAsync();
                            }

                            conn = new SqlConnection(builder.ConnectionString);
                            await conn.OpenAsync();

                            // Closing the reader closes the replica, so later calls open the primary again.
                            using (SqlCommand command = new SqlCommand(query, conn))
                            {
                                return await command.ExecuteReaderAsync(System.Data.CommandBehavior.CloseConnection);
                            }
                        }
                        catch (Exception ex)
                        {
                            errors.Add("ReadSQL Replica Exception: " + ex.Message);
                        }
                    }
                    // When every replica has failed, this leaves conn Closed. The next CheckConn
                    // call then rebuilds a connection to the primary rather than reusing a
                    // replica.
                    await CloseConnection();
                }
            }

            // Null means the query was rejected, or the primary and every replica failed.
            return null;
        }

        // Fields Get
        private bool GetBool(SqlDataReader reader, string field)
        {
            // All field getters follow one pattern. A DBNull value leaves the default in res, and
            // any lookup or cast error, such as a missing column, is logged and also yields the
            // default. The casts unbox, so the column's CLR type must match exactly; here that
            // means an SQL bit column.
            bool res = false;

            try
            {
                if (reader[field] != System.DBNull.Value)
                {
                    res = (bool)reader[field];
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return res;
        }

        private int GetInt(SqlDataReader reader, string field)
        {
            // The unboxing cast matches only an SQL int column. A bigint value throws
            // InvalidCastException, is logged, and 0 is returned.
            int res = 0;

            try
            {
                if (reader[field] != System.DBNull.Value)
                {
                    res = (int)reader[field];
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return res;
        }

        private long GetLong(SqlDataReader reader, string field)
        {
            // Matches bigint columns, such as address, reference and the COUNT_BIG or total_size
            // results used below.
            long res = 0;

            try
            {
                if (reader[field] != System.DBNull.Value)
                {
                    res = (long)reader[field];
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return res;
        }

        private double GetDouble(SqlDataReader reader, string field)
        {
            // The unboxing cast requires an SQL float column. A real or decimal column throws, is
            // logged, and 0 is returned.
            double res = 0;

            try
            {
                if (reader[field] != System.DBNull.Value)
                {
                    res = (double)reader[field];
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return res;
        }

        private decimal GetDecimal(SqlDataReader reader, string field)
        {
            // The unboxing cast requires an SQL decimal or numeric column. Any other numeric type
            // is logged and 0 is returned.
            decimal res = 0;

            try
            {
                if (reader[field] != System.DBNull.Value)
                {
                    res = (decimal)reader[field];
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return res;
        }

        private char GetChar(SqlDataReader reader, string field)
        {
            // Takes the first character of a string column. An empty string throws on the index
            // access, is logged, and '\0' is returned.
            char res = '\0';

            try
            {
                if (reader[field] != System.DBNull.Value)
                {
                    res = ((string)reader[field]).ToCharArray()[0];
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return res;
        }

        private string GetString(SqlDataReader reader, string field)
        {
            // Returns null, not an empty string, both for a NULL column and for a failed read.
            string res = null;

            try
            {
                if (reader[field] != System.DBNull.Value)
                {
                    res = (string)reader[field];
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return res;
        }

        private DateTime GetDateTime(SqlDataReader reader, string field)
        {
            // The 1970-01-01 default survives only for NULL columns. For any other value TryParse
            // overwrites res, and text that fails to parse leaves DateTime.MinValue instead. The
            // value is turned into text and parsed back under the current culture in both
            // directions.
            DateTime res = new DateTime(1970, 01, 01);

            try
            {
                if (reader[field] != System.DBNull.Value)
                {
                    DateTime.TryParse(reader[field].ToString(), out res);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return res;
        }

        // Object
        private MemoryArea ReadValues(SqlDataReader dR)
        {
            // Fills one MemoryArea from the reader's current row, mapping the "edit" column to
            // modify. Each getter catches its own errors, so a table without the index or
            // reference column leaves just those fields at their defaults while the rest are
            // filled.
            MemoryArea memStruct = new MemoryArea();

            try
            {
                memStruct.address = GetLong(dR, "address");
                memStruct.id = GetString(dR, "id");
                memStruct.index = GetString(dR, "index");
                memStruct.reference = GetLong(dR, "reference");
                memStruct.date = GetDateTime(dR, "date");
                memStruct.data = GetString(dR, "data");
                memStruct.create = GetDateTime(dR, "create");
                memStruct.modify = GetDateTime(dR, "edit");
                memStruct.deleted = GetBool(dR, "deleted");
                memStruct.delete = GetDateTime(dR, "delete");
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return memStruct;
        }

        // Database
        public async Task<bool> CheckDBExist(string appName)
        {
            // The name is normalized the same way as in the other methods, so " My App " becomes
            // "my_app". It is then compared as a string literal against master.sys.sysdatabases,
            // which is why quotes are doubled and brackets are not escaped here.
            bool exist = false;

            // Sanitize
            appName = appName.Trim().Replace(@"'", @"''").Replace(" ", "_").ToLower();

            try
            {
                using (SqlDataReader dR = await ReadSQL("SELECT TOP 1 * FROM master.sys.sysdatabases WHERE name='" + appName + "'"))
                {
                    // When there is no row, or ReadSQL returned null, exist stays false.
                    if (dR != null && dR.Read())
                    {
                        // Check if it doesn't exists
                        try
                        {
                            // A row whose name column is present and non-empty counts as an
                            // existing database.
                            exist = !string.IsNullOrEmpty(GetString(dR, "name"));
                        }
                        catch (Exception ex)
                        {
                            errors.Add(ex.Message);
                        }

                        // Check if the dR is still open and close it if so
                        if (!dR.IsClosed)
                        {
                            dR.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return exist;
        }

        // Check Memory
        public async Task<bool> CheckMemExist(string appName, string memName)
        {
            // Existence is inferred from whether the SELECT could run. A missing table makes
            // ReadSQL fail on the primary and on every replica and return null, which also leaves
            // messages in the error list.
            bool exist = false;

            try
            {
                using (SqlDataReader dR = await ReadSQL("SELECT TOP 1 [address] FROM " + GetAppMemNames(appName, memName)))
                {
                    // If it doesn't exist the dR returns a null value
                    if (dR != null)
                    {
                        // Check if it doesn't exists
                        try
                        {
                            // The result of Read is ignored, so an empty table still counts as
                            // existing.
                            dR.Read();
                            exist = true;
                        }
                        catch (Exception ex)
                        {
                            errors.Add(ex.Message);
                        }

                        // Check if the dR is still open and close it if so
                        if (!dR.IsClosed)
                        {
                            dR.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return exist;
        }

        // Create App Database
        public async Task<bool> CreateApplication(string name)
        {
            // The name is normalized, so "Sales Data" becomes "sales_data". The database is
            // created with a case-, accent-, kana- and width-sensitive collation, so string
            // comparisons on id and index in its tables are case-sensitive.
            bool res = false;

            try
            {
                // Sanitize
                string dbName = EscapeIdentifier(name.Trim().Replace(@"'", @"''").Replace(" ", "_").ToLower());

                // https://docs.microsoft.com/pt-br/sql/t-sql/queries/set-compatibility-level-transact-sql?view=sql-server-ver15
                res = await WriteSQL(@"CREATE DATABASE [" + dbName + "] COLLATE Latin1_General_100_CS_AS_KS_WS");
                // Only a failed CREATE stops the sequence. Because WriteSQL turns "already exists"
                // into success, calling this for an existing database reapplies all the settings
                // below.
                if (!res) { return false; }
                // Each later statement overwrites res, so the return value reflects only the final
                // statement. Failures of earlier settings are visible only in the error list.
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET COMPATIBILITY_LEVEL = 100");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET ANSI_NULL_DEFAULT OFF ");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET ANSI_NULLS OFF");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET ANSI_PADDING OFF");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET ANSI_WARNINGS OFF");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET ARITHABORT OFF");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET AUTO_CLOSE OFF");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET AUTO_CREATE_STATISTICS ON");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET AUTO_SHRINK OFF");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET AUTO_UPDATE_STATISTICS ON");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET CURSOR_CLOSE_ON_COMMIT OFF");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET CURSOR_DEFAULT GLOBAL");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET CONCAT_NULL_YIELDS_NULL OFF");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET NUMERIC_ROUNDABORT OFF");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET QUOTED_IDENTIFIER OFF");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET RECURSIVE_TRIGGERS OFF");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET DISABLE_BROKER");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET AUTO_UPDATE_STATISTICS_ASYNC OFF");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET DATE_CORRELATION_OPTIMIZATION OFF");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET PARAMETERIZATION SIMPLE");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET READ_WRITE");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET RECOVERY SIMPLE");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET MULTI_USER");
                res = await WriteSQL(@"ALTER DATABASE [" + dbName + "] SET PAGE_VERIFY CHECKSUM");
                // USE switches the shared connection's current database. It must come before the
                // next statement, because ALTER DATABASE SCOPED CONFIGURATION names no database.
                // The connection then stays on this database.
                res = await WriteSQL(@"USE [" + dbName + "]");
                // Turning off the identity cache keeps the server from reserving blocks of
                // identity values, so address values do not jump after a server restart.
                res = await WriteSQL(@"ALTER DATABASE SCOPED CONFIGURATION SET IDENTITY_CACHE=OFF");
                res = await WriteSQL(@"IF NOT EXISTS (SELECT name FROM sys.filegroups WHERE is_default=1 AND name = N'PRIMARY') ALTER DATABASE [" + dbName + "] MODIFY FILEGROUP [PRIMARY] DEFAULT");
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return res;
        }

        // Create Memory
        public async Task<bool> CreateMemory(string appName, string memName)
        {
            // Both names are normalized and bracket-escaped exactly as GetAppMemNames does. That
            // way later reads and writes resolve to the table created here.
            bool create = false;

            try
            {
                appName = EscapeIdentifier(appName.Trim().Replace(@"'", @"''").Replace(" ", "_").ToLower());
                memName = EscapeIdentifier(memName.Trim().Replace(@"'", @"''").Replace(" ", "_").ToLower());

                // Runs as one batch: USE, then CREATE TABLE. The address column is an
                // IDENTITY(1,1) clustered primary key starting at 1. The CHECK constraint rejects
                // data that is not valid JSON, while NULL data passes. A repeated call fails with
                // "already exists", which WriteSQL reports as true.
                create = await WriteSQL(@"USE [" + appName + "] SET ANSI_NULLS ON SET QUOTED_IDENTIFIER ON SET ANSI_PADDING ON CREATE TABLE [dbo].[" + memName + "] ([address] [bigint] IDENTITY(1,1) NOT NULL,[id] [nvarchar](255) NOT NULL,[index] [nvarchar](255) NOT NULL,[reference] [bigint] NULL,[date] [datetime] NOT NULL,[create] [datetime] NOT NULL,[data] [nvarchar](max) NULL CONSTRAINT [CHK_data_" + memName + "] CHECK(ISJSON(data) > 0), [edit] [datetime] NOT NULL,[deleted] [bit] NULL,[delete] [datetime] NULL,CONSTRAINT [PK_" + memName + "] PRIMARY KEY CLUSTERED ([address] ASC) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY] SET ANSI_PADDING OFF");

                // The three indexes are created in order, and the chain stops at the first
                // failure. The unique index on [index] means an InsertData with a repeated index
                // value fails.
                if (create)
                {
                    create = await WriteSQL($"CREATE INDEX [idx_{memName}_id] ON [{appName}].[dbo].[{memName}] ([id])");
                }

                if (create)
                {
                    create = await WriteSQL($"CREATE INDEX [idx_{memName}_date] ON [{appName}].[dbo].[{memName}] ([date] ASC)");
                }

                if (create)
                {
                    create = await WriteSQL($"CREATE UNIQUE INDEX [idx_{memName}_index] ON [{appName}].[dbo].[{memName}] ([index] ASC)");
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return create;
        }

        // Insert
        public async Task<(bool, long)> InsertData(string app, string mem, string id, string index, long reference, DateTime date, string data)
        {
            // Captured once in UTC and used for both create and edit, so a new row starts with
            // equal create and edit times. Later updates stamp edit with the server's
            // SYSDATETIME() instead.
            string now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");

            try
            {
                // Null data skips the insert and returns (false, 0). A null id or index becomes an
                // empty string, because the null from ?. interpolates as nothing.
                if (data != null)
                {
                    (bool, long) res = await WriteSQLReturningAddress($"INSERT INTO {GetAppMemNames(app, mem)} ([id],[index],[reference],[date],[create],[data],[edit],[deleted]) OUTPUT INSERTED.address VALUES (N'{id?.Replace(@"'", @"''")}',N'{index?.Replace(@"'", @"''")}',{reference},'{date.ToString("yyyy-MM-dd HH:mm:ss.fff")}','{now}',N'{data.Replace(@"'", @"''")}','{now}', 0)");

                    // Item2 is 0 when the write counted an "already exists" error as success and
                    // returned no scalar. In that case the address is looked up through
                    // @@IDENTITY.
                    if (res.Item1)
                    {
                        if (res.Item2 == 0)
                        {
                            res.Item2 = await GetLastInsertID(app, mem);
                        }

                        return (true, res.Item2);
                    }
                    else if (await CreateIndexCol(app, mem))
                    {
                        // Reached only after the first insert failed and the [index] column was
                        // added, or already existed. The [reference] column is added next, then
                        // the identical insert is retried once.
                        if (await CreateReferenceCol(app, mem))
                        {
                            res = await WriteSQLReturningAddress($"INSERT INTO {GetAppMemNames(app, mem)} ([id],[index],[reference],[date],[create],[data],[edit],[deleted]) OUTPUT INSERTED.address VALUES (N'{id?.Replace(@"'", @"''")}',N'{index?.Replace(@"'", @"''")}',{reference},'{date.ToString("yyyy-MM-dd HH:mm:ss.fff")}','{now}',N'{data.Replace(@"'", @"''")}','{now}', 0)");

                            if (res.Item1)
                            {
                                if (res.Item2 == 0)
                                {
                                    res.Item2 = await GetLastInsertID(app, mem);
                                }

                                return (true, res.Item2);
                            }
                        }
                    }
                    else
                    {
                        // Returned when adding the [index] column failed with an error other than
                        // "already exists".
                        return (false, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            // Also reached when data is null, when adding the reference column fails, or when the
            // retried insert fails.
            return (false, 0);
        }

        // Read
        // Read: Single
        public async Task<MemoryArea> ReadMem(string app, string mem, Order order, bool deleted)
        {
            // Returns the first row ordered by address. Because address is an increasing identity,
            // ASC gives the oldest matching row and DESC the newest. The deleted flag interpolates
            // as 'True' or 'False', which SQL Server converts to bit 1 or 0. No match, or a failed
            // query, returns the freshly constructed MemoryArea.
            MemoryArea memArea = new MemoryArea();

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT TOP (1) * FROM {GetAppMemNames(app, mem)} WHERE [deleted] = '{deleted}' ORDER BY [address] {(order == Order.DESC ? "DESC" : "ASC")}"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return memArea;
        }

        public async Task<MemoryArea> ReadMem(string app, string mem, long add)
        {
            // No TOP is needed, because address is the primary key and at most one row can match.
            // Soft-deleted rows are not filtered out here.
            MemoryArea memArea = new MemoryArea();

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE [address] = {add}"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return memArea;
        }

        public async Task<MemoryArea> ReadMem(string app, string mem, string index)
        {
            // At most one row can match, because [index] carries a unique index. Deleted rows are
            // included. Under the case-sensitive collation, "Abc" does not match "abc".
            MemoryArea memArea = new MemoryArea();

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT TOP(1) * FROM {GetAppMemNames(app, mem)} WHERE [index] = N'{index.Replace(@"'", @"''")}'"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return memArea;
        }

        public async Task<MemoryArea> ReadMem(string app, string mem, long reference, Order order, bool deleted)
        {
            // Filters on reference and the deleted flag. Among several matches, the order picks
            // the oldest or the newest.
            MemoryArea memArea = new MemoryArea();

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT TOP(1) * FROM {GetAppMemNames(app, mem)} WHERE [reference] = {reference} AND [deleted] = '{deleted}' ORDER BY [address] {(order == Order.DESC ? "DESC" : "ASC")}"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return memArea;
        }

        public async Task<MemoryArea> ReadMem(string app, string mem, string id, Order order, bool deleted)
        {
            // The id column is not unique, so the order decides which of several matching rows
            // comes back.
            MemoryArea memArea = new MemoryArea();

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT TOP(1) * FROM {GetAppMemNames(app, mem)} WHERE [id] = N'{id.Replace(@"'", @"''")}' AND [deleted] = '{deleted}' ORDER BY [address] {(order == Order.DESC ? "DESC" : "ASC")}"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return memArea;
        }

        public async Task<MemoryArea> ReadMem(string app, string mem, string index, long reference)
        {
            // Matches on index and reference without a deleted filter. A row whose index matches
            // but whose reference differs yields an empty MemoryArea.
            MemoryArea memArea = new MemoryArea();

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT TOP(1) * FROM {GetAppMemNames(app, mem)} WHERE [index] = N'{index.Replace(@"'", @"''")}' AND [reference] = {reference}"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return memArea;
        }

        public async Task<MemoryArea> ReadMem(string app, string mem, string index, string id)
        {
            // Matches on both index and id. Soft-deleted rows are included.
            MemoryArea memArea = new MemoryArea();

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT TOP(1) * FROM {GetAppMemNames(app, mem)} WHERE [index] = N'{index.Replace(@"'", @"''")}' AND [id] = N'{id.Replace(@"'", @"''")}'"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return memArea;
        }

        public async Task<MemoryArea> ReadMem(string app, string mem, string index, string id, long reference)
        {
            // All three of index, id and reference must match. Soft-deleted rows are included.
            MemoryArea memArea = new MemoryArea();

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT TOP(1) * FROM {GetAppMemNames(app, mem)} WHERE [index] = N'{index.Replace(@"'", @"''")}' AND [id] = N'{id.Replace(@"'", @"''")}' AND [reference] = {reference}"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return memArea;
        }

        public async Task<MemoryArea> ReadMem(string app, string mem, long reference, string id, Order order, bool deleted)
        {
            // Combines the reference, id and deleted filters, and order chooses among the matches.
            MemoryArea memArea = new MemoryArea();

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT TOP(1) * FROM {GetAppMemNames(app, mem)} WHERE [reference] = {reference} AND [id] = N'{id.Replace(@"'", @"''")}' AND [deleted] = '{deleted}' ORDER BY [address] {(order == Order.DESC ? "DESC" : "ASC")}"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return memArea;
        }

        public async Task<MemoryArea> ReadMem(string app, string mem, string field, string value, Order order, bool deleted)
        {
            // The field becomes the JSON path $.field, and JSON_VALUE returns text, so the
            // comparison is textual. For example, data {"age":30} with field "age" and value "30"
            // matches. A dotted field such as "address.city" walks into nested objects. A missing
            // key gives NULL and never matches.
            MemoryArea memArea = new MemoryArea();

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT TOP(1) * FROM {GetAppMemNames(app, mem)} WHERE (JSON_VALUE(data,'$.{field.Replace(@"'", @"''")}') = N'{value.Replace(@"'", @"''")}') AND [deleted] = '{deleted}' ORDER BY [address] {(order == Order.DESC ? "DESC" : "ASC")}"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return memArea;
        }

        public async Task<MemoryArea> ReadMem(string app, string mem, long reference, string field, string value, Order order, bool deleted)
        {
            // Adds a reference filter to the JSON match.
            MemoryArea memArea = new MemoryArea();

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT TOP(1) * FROM {GetAppMemNames(app, mem)} WHERE [reference] = {reference} AND (JSON_VALUE(data,'$.{field.Replace(@"'", @"''")}') = N'{value.Replace(@"'", @"''")}') AND [deleted] = '{deleted}' ORDER BY [address] {(order == Order.DESC ? "DESC" : "ASC")}"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return memArea;
        }

        public async Task<MemoryArea> ReadMem(string app, string mem, string id, string field, string value, Order order, bool deleted)
        {
            // Adds an id filter to the JSON match.
            MemoryArea memArea = new MemoryArea();

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT TOP(1) * FROM {GetAppMemNames(app, mem)} WHERE [id] = N'{id.Replace(@"'", @"''")}' AND (JSON_VALUE(data,'$.{field.Replace(@"'", @"''")}') = N'{value.Replace(@"'", @"''")}') AND [deleted] = '{deleted}' ORDER BY [address] {(order == Order.DESC ? "DESC" : "ASC")}"))
                {
                    memArea = await GetMemoryArea(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return memArea;
        }

        // Read: Multiple
        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, Order order, bool deleted, int page, int entries)
        {
            // Returns every matching row in address order. An empty list means either no match or
            // a failure, which can be told apart only through the error list.
            List<MemoryArea> lMemArea = new List<MemoryArea>();

            // Pages are zero-based. Page 2 with entries 10 gives OFFSET 20 ROWS FETCH NEXT 10 ROWS
            // ONLY, which is rows 21 to 30 of the ordering. When entries is 0 or less, no clause
            // is added and page is ignored. OFFSET is valid here because the query always ends
            // with ORDER BY.
            string limit = entries > 0 ? $" OFFSET {page * entries} ROWS FETCH NEXT {entries} ROWS ONLY" : "";

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE [deleted] = '{deleted}' ORDER BY [address] {(order == Order.DESC ? "DESC" : "ASC")}{limit}"))
                {
                    lMemArea = await GetMemoryAreas(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return lMemArea;
        }

        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, long reference, Order order, bool deleted, int page, int entries)
        {
            // Same paging rules, limited to one reference value.
            List<MemoryArea> lMemArea = new List<MemoryArea>();

            string limit = entries > 0 ? $" OFFSET {page * entries} ROWS FETCH NEXT {entries} ROWS ONLY" : "";

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE [reference] = {reference} AND [deleted] = '{deleted}' ORDER BY [address] {(order == Order.DESC ? "DESC" : "ASC")}{limit}"))
                {
                    lMemArea = await GetMemoryAreas(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return lMemArea;
        }

        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, Order order, bool deleted, int page, int entries)
        {
            // Same paging rules, limited to one id.
            List<MemoryArea> lMemArea = new List<MemoryArea>();

            string limit = entries > 0 ? $" OFFSET {page * entries} ROWS FETCH NEXT {entries} ROWS ONLY" : "";

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE [id] = N'{id.Replace(@"'", @"''")}' AND [deleted] = '{deleted}' ORDER BY [address] {(order == Order.DESC ? "DESC" : "ASC")}{limit}"))
                {
                    lMemArea = await GetMemoryAreas(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return lMemArea;
        }

        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, long reference, Order order, bool deleted, int page, int entries)
        {
            // Same paging rules, requiring both reference and id to match.
            List<MemoryArea> lMemArea = new List<MemoryArea>();

            string limit = entries > 0 ? $" OFFSET {page * entries} ROWS FETCH NEXT {entries} ROWS ONLY" : "";

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE [reference] = {reference} AND [id] = N'{id.Replace(@"'", @"''")}' AND [deleted] = '{deleted}' ORDER BY [address] {(order == Order.DESC ? "DESC" : "ASC")}{limit}"))
                {
                    lMemArea = await GetMemoryAreas(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return lMemArea;
        }

        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string field, string value, Order order, bool deleted, int page, int entries)
        {
            // Same paging rules, selecting rows whose JSON field equals value as text.
            List<MemoryArea> lMemArea = new List<MemoryArea>();

            string limit = entries > 0 ? $" OFFSET {page * entries} ROWS FETCH NEXT {entries} ROWS ONLY" : "";

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE JSON_VALUE(data,'$.{field.Replace(@"'", @"''")}') = N'{value.Replace(@"'", @"''")}' AND [deleted] = '{deleted}' ORDER BY [address] {(order == Order.DESC ? "DESC" : "ASC")}{limit}"))
                {
                    lMemArea = await GetMemoryAreas(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return lMemArea;
        }

        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, string field, string value, Order order, bool deleted, int page, int entries)
        {
            // Same paging rules, combining the id match with the textual JSON field match.
            List<MemoryArea> lMemArea = new List<MemoryArea>();

            string limit = entries > 0 ? $" OFFSET {page * entries} ROWS FETCH NEXT {entries} ROWS ONLY" : "";

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE [id] = N'{id.Replace(@"'", @"''")}' AND JSON_VALUE(data,'$.{field.Replace(@"'", @"''")}') = N'{value.Replace(@"'", @"''")}' AND [deleted] = '{deleted}' ORDER BY [address] {(order == Order.DESC ? "DESC" : "ASC")}{limit}"))
                {
                    lMemArea = await GetMemoryAreas(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return lMemArea;
        }

        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem,
              DateTime d1, DateTime d2, Order order, bool deleted, int page, int entries)
        {
            // BETWEEN includes both ends, to the millisecond given by the fff format, so a row
            // dated exactly d2 is returned.
            List<MemoryArea> lMemArea = new List<MemoryArea>();

            string limit = entries > 0 ? $" OFFSET {page * entries} ROWS FETCH NEXT {entries} ROWS ONLY" : "";

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE ([date] BETWEEN '{d1.ToString("yyyy-MM-dd HH:mm:ss.fff")}' AND '{d2.ToString("yyyy-MM-dd HH:mm:ss.fff")}') AND [deleted] = '{deleted}' ORDER BY [address] {(order == Order.DESC ? "DESC" : "ASC")}{limit}"))
                {
                    lMemArea = await GetMemoryAreas(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return lMemArea;
        }

        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem,
               long reference, DateTime d1, DateTime d2, Order order, bool deleted, int page, int entries)
        {
            // Same inclusive date range, also limited to one reference value.
            List<MemoryArea> lMemArea = new List<MemoryArea>();

            string limit = entries > 0 ? $" OFFSET {page * entries} ROWS FETCH NEXT {entries} ROWS ONLY" : "";

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE ([date] BETWEEN '{d1.ToString("yyyy-MM-dd HH:mm:ss.fff")}' AND '{d2.ToString("yyyy-MM-dd HH:mm:ss.fff")}') AND [reference] = {reference} AND [deleted] = '{deleted}' ORDER BY [address] {(order == Order.DESC ? "DESC" : "ASC")}{limit}"))
                {
                    lMemArea = await GetMemoryAreas(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return lMemArea;
        }

        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem,
                string id, DateTime d1, DateTime d2, Order order, bool deleted, int page, int entries)
        {
            // Same inclusive date range, also limited to one id.
            List<MemoryArea> lMemArea = new List<MemoryArea>();

            string limit = entries > 0 ? $" OFFSET {page * entries} ROWS FETCH NEXT {entries} ROWS ONLY" : "";

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE ([date] BETWEEN '{d1.ToString("yyyy-MM-dd HH:mm:ss.fff")}' AND '{d2.ToString("yyyy-MM-dd HH:mm:ss.fff")}') AND [id] = N'{id.Replace(@"'", @"''")}' AND [deleted] = '{deleted}' ORDER BY [address] {(order == Order.DESC ? "DESC" : "ASC")}{limit}"))
                {
                    lMemArea = await GetMemoryAreas(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return lMemArea;
        }

        public async Task<List<MemoryArea>> ReadAllMem(string app, string mem,
             string field, string value, DateTime d1, DateTime d2, Order order, bool deleted, int page, int entries)
        {
            // Same inclusive date range, also requiring the JSON field to equal value as text.
            List<MemoryArea> lMemArea = new List<MemoryArea>();

            string limit = entries > 0 ? $" OFFSET {page * entries} ROWS FETCH NEXT {entries} ROWS ONLY" : "";

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT * FROM {GetAppMemNames(app, mem)} WHERE ([date] BETWEEN '{d1.ToString("yyyy-MM-dd HH:mm:ss.fff")}' AND '{d2.ToString("yyyy-MM-dd HH:mm:ss.fff")}') AND JSON_VALUE(data,'$.{field.Replace(@"'", @"''")}') = N'{value.Replace(@"'", @"''")}' AND [deleted] = '{deleted}' ORDER BY [address] {(order == Order.DESC ? "DESC" : "ASC")}{limit}"))
                {
                    lMemArea = await GetMemoryAreas(dR);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return lMemArea;
        }

        // Update
        public async Task<bool> UpdateData(string app, string mem, long add, string data)
        {
            // Replaces the whole JSON document and stamps edit with server time. Text that is not
            // JSON violates the table's CHECK constraint, so WriteSQL logs it, retries once and
            // returns false. A missing address still returns true.
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET [data] = N'{data.Replace(@"'", @"''")}', [edit] = SYSDATETIME() WHERE [address] = {add}");
        }

        public async Task<bool> UpdateData(string app, string mem, long add, string field, bool value)
        {
            // Passing CAST(... AS BIT) makes JSON_MODIFY store a JSON true or false rather than a
            // number or a string. For example, {"active":false} with value true becomes
            // {"active":true}, and a missing key is added.
            if (value)
            {
                return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET data = JSON_MODIFY(data,'$.{field.Replace(@"'", @"''")}', CAST(1 as BIT)), [edit] = SYSDATETIME() WHERE [address] = {add}");
            }
            else
            {
                return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET data = JSON_MODIFY(data,'$.{field.Replace(@"'", @"''")}', CAST(0 as BIT)), [edit] = SYSDATETIME() WHERE [address] = {add}");
            }
        }

        public async Task<bool> UpdateData(string app, string mem, long add, string field, string value)
        {
            // The value is stored as a JSON string. For example, the text 12 is written as "12" in
            // quotes, not as a number.
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET data = JSON_MODIFY(data,'$.{field.Replace(@"'", @"''")}', N'{value.Replace(@"'", @"''")}'), [edit] = SYSDATETIME() WHERE [address] = {add}");
        }

        /// <summary>
        /// InvariantCulture keeps '.' as the decimal separator, so 1234.5m is written as the JSON
        /// number 1234.5 even under a culture that uses commas.
        /// </summary>
        public async Task<bool> UpdateData(string app, string mem, long add, string field, decimal value)
        {
            // https://database.guide/mariadb-json_value-extracts-a-scalar-from-a-json-document/
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET data = JSON_MODIFY(data,'$.{field.Replace(@"'", @"''")}', {value.ToString(System.Globalization.CultureInfo.InvariantCulture)}), [edit] = SYSDATETIME() WHERE [address] = {add}");
        }

        /// <summary>
        /// Reads and writes in one UPDATE, so {"count":5} with value 3 becomes {"count":8}, and a
        /// negative value decreases the count. The current value must convert to BIGINT. A missing
        /// key gives NULL, NULL plus 3 is NULL, and JSON_MODIFY with NULL removes the key.
        /// </summary>
        public async Task<bool> IncreaseDataValue(string app, string mem, long add, string field, int value)
        {
            // https://database.guide/mariadb-json_value-extracts-a-scalar-from-a-json-document/
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET data = JSON_MODIFY(data,'$.{field.Replace(@"'", @"''")}', (CAST(JSON_VALUE(data,'$.{field.Replace(@"'", @"''")}') AS BIGINT) + {value.ToString(System.Globalization.CultureInfo.InvariantCulture)})), [edit] = SYSDATETIME() WHERE [address] = {add}");
        }

        /// <summary>
        /// Adds in DECIMAL(38,10), so {"total":2.5} plus 1.25 is stored with up to ten decimal
        /// places, and trailing zeros may appear.
        /// </summary>
        public async Task<bool> IncreaseDataValue(string app, string mem, long add, string field, decimal value)
        {
            // https://database.guide/mariadb-json_value-extracts-a-scalar-from-a-json-document/
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET data = JSON_MODIFY(data,'$.{field.Replace(@"'", @"''")}', (CAST(JSON_VALUE(data,'$.{field.Replace(@"'", @"''")}') AS DECIMAL(38,10)) + {value.ToString(System.Globalization.CultureInfo.InvariantCulture)})), [edit] = SYSDATETIME() WHERE [address] = {add}");
        }

        /// <summary>
        /// Any id is accepted, because the id column has an index but no uniqueness rule.
        /// </summary>
        public async Task<bool> UpdateID(string app, string mem, long add, string id)
        {
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET [id] = N'{id.Replace(@"'", @"''")}', [edit] = SYSDATETIME() WHERE [address] = {add}");
        }

        /// <summary>
        /// A value already used by another row violates the unique index. WriteSQL then logs the
        /// error, retries once, fails again and returns false.
        /// </summary>
        public async Task<bool> UpdateIndex(string app, string mem, long add, string index)
        {
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET [index] = N'{index.Replace(@"'", @"''")}', [edit] = SYSDATETIME() WHERE [address] = {add}");
        }

        /// <summary>
        /// Replaces the data in full for every row whose JSON field equals value, including
        /// soft-deleted rows. No address limits the update.
        /// </summary>
        public async Task<bool> UpdateAllData(string app, string mem, string data, string field, string value)
        {
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET [data] = N'{data.Replace(@"'", @"''")}', [edit] = SYSDATETIME() WHERE JSON_VALUE(data,'$.{field.Replace(@"'", @"''")}') = N'{value.Replace(@"'", @"''")}'");
        }

        // Delete
        public async Task<bool> DeleteData(string app, string mem)
        {
            // Soft-deletes every row: rows remain but are flagged deleted = 1 with the server
            // time. Read methods given deleted = false then skip them. Any earlier [delete] time
            // is overwritten.
            return await WriteSQL("UPDATE " + GetAppMemNames(app, mem) + " SET [deleted] = 1, [delete] = SYSDATETIME()");
        }

        public async Task<bool> DeleteData(string app, string mem, long add)
        {
            // Soft-deletes the single row with this address. It still returns true when no row has
            // that address.
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET [deleted] = 1, [delete] = SYSDATETIME() WHERE [address] = {add}");
        }

        public async Task<bool> DeleteData(string app, string mem, string field, string value)
        {
            // Soft-deletes every row whose JSON field equals value as text.
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET [deleted] = 1, [delete] = SYSDATETIME() WHERE JSON_VALUE(data,'$.{field.Replace(@"'", @"''")}') = N'{value.Replace(@"'", @"''")}'");
        }

        // Restore
        public async Task<bool> RestoreData(string app, string mem)
        {
            // Clears the flag on every row but leaves the [delete] timestamp in place, so a
            // restored row still shows when it was last deleted.
            return await WriteSQL("UPDATE " + GetAppMemNames(app, mem) + " SET [deleted] = 0");
        }

        public async Task<bool> RestoreData(string app, string mem, long add)
        {
            // Restores one row. Its [delete] time is kept as in the bulk restore.
            return await WriteSQL($"UPDATE {GetAppMemNames(app, mem)} SET [deleted] = 0 WHERE [address] = {add}");
        }

        // Erase
        public async Task<bool> EraseData(string app, string mem)
        {
            // Physically removes every row, so unlike DeleteData nothing can be restored. DELETE
            // does not reseed the identity, so new rows continue after the previous highest
            // address.
            return await WriteSQL("DELETE FROM " + GetAppMemNames(app, mem));
        }

        public async Task<bool> EraseData(string app, string mem, long add)
        {
            // Physically removes the row with this address.
            return await WriteSQL($"DELETE FROM {GetAppMemNames(app, mem)} WHERE [address] = {add}");
        }

        public async Task<bool> EraseData(string app, string mem, string field, string value)
        {
            // Physically removes every row whose JSON field equals value, whether or not it was
            // soft-deleted.
            return await WriteSQL($"DELETE FROM {GetAppMemNames(app, mem)} WHERE JSON_VALUE(data,'$.{field.Replace(@"'", @"''")}') = N'{value.Replace(@"'", @"''")}'");
        }

        // Database Specific
        // Address Count
        public async Task<long> GetMemCount(string app, string mem)
        {
            // COUNT_BIG yields bigint, which matches the GetLong cast. Soft-deleted rows are
            // counted too, because there is no deleted filter. Any failure leaves 0.
            long count = 0;

            try
            {
                using (SqlDataReader dR = await ReadSQL("SELECT COUNT_BIG(address) AS [rows] FROM " + GetAppMemNames(app, mem)))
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
                        catch (Exception ex)
                        {
                            errors.Add(ex.Message);
                        }

                        // Check if the dR is still open and close it if so
                        if (!dR.IsClosed)
                        {
                            dR.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return count;
        }

        public async Task<long> GetMemCount(string app, string mem, string id)
        {
            // Counts rows with this id, including soft-deleted ones. The id comparison follows the
            // case-sensitive collation.
            long count = 0;

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT COUNT_BIG(address) AS [rows] FROM {GetAppMemNames(app, mem)} WHERE [id] = N'{id.Replace(@"'", @"''")}'"))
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
                        catch (Exception ex)
                        {
                            errors.Add(ex.Message);
                        }

                        // Check if the dR is still open and close it if so
                        if (!dR.IsClosed)
                        {
                            dR.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return count;
        }

        // Table Size
        public async Task<long> GetMemSize(string app, string mem)
        {
            long size = 0;

            // Sanitize
            string appName = app.Trim().Replace(@"'", @"''").Replace(" ", "_").ToLower();
            string memName = mem.Trim().Replace(@"'", @"''").Replace(" ", "_").ToLower();

            try
            {
                // The USE must succeed first, because the query below reads unqualified sys.tables
                // of the connection's current database. The connection stays on that database
                // afterwards.
                if (await WriteSQL(@"USE [" + EscapeIdentifier(appName) + "]"))
                {
                    // The size is the allocated page count times 8 * 1024 bytes, summed over the
                    // table's indexes and partitions. For example, 3 pages give 24576 bytes.
                    // memName is compared as a string literal here, so it is not bracket-escaped.
                    using (SqlDataReader dR = await ReadSQL("SELECT t.name AS TableName, s.name AS SchemaName, p.rows AS RowCounts, SUM(a.total_pages) * 8 * 1024 AS total_size FROM sys.tables t INNER JOIN sys.indexes i ON t.object_id = i.object_id INNER JOIN sys.partitions p ON i.object_id = p.object_id AND i.index_id = p.index_id INNER JOIN sys.allocation_units a ON p.partition_id = a.container_id LEFT OUTER JOIN sys.schemas s ON t.schema_id = s.schema_id WHERE t.name = '" + memName + "' GROUP BY t.name, s.name, p.rows ORDER BY total_size DESC"))
                    {
                        if (dR != null)
                        {
                            try
                            {
                                if (dR.Read())
                                {
                                    // Only the first row is read. Since rows are ordered by
                                    // total_size descending, this is the largest group. An unknown
                                    // table leaves 0.
                                    size = GetLong(dR, "total_size");
                                }
                            }
                            catch (Exception ex)
                            {
                                errors.Add(ex.Message);
                            }

                            // Check if the dR is still open and close it if so
                            if (!dR.IsClosed)
                            {
                                dR.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return size;
        }

        // Memory List
        public async Task<string[]> MemoryList(string app)
        {
            // Lists every table name in the application's database in name order, including tables
            // not made by CreateMemory. A missing database or a failed read gives an empty array.
            List<string> result = new List<string>();

            // Sanitize
            string appName = app.Trim().Replace(@"'", @"''").Replace(" ", "_").ToLower();

            try
            {
                using (SqlDataReader dR = await ReadSQL($"SELECT [name] FROM [{EscapeIdentifier(appName)}].sys.tables ORDER BY [name]"))
                {
                    if (dR != null)
                    {
                        try
                        {
                            while (dR.Read())
                            {
                                result.Add(GetString(dR, "name"));
                            }
                        }
                        catch (Exception ex)
                        {
                            errors.Add(ex.Message);
                        }

                        if (!dR.IsClosed)
                        {
                            dR.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return result.ToArray();
        }

        // Utilities
        private string GetAppMemNames(string app, string mem)
        {
            // Sanitize
            string appName = app.Trim().Replace(@"'", @"''").Replace(" ", "_").ToLower();
            // Every table access goes through this, so callers may pass names with any case and
            // with spaces. For example, app " My Shop " and mem "Orders" become
            // [my_shop].[dbo].[orders].
            string memName = mem.Trim().Replace(@"'", @"''").Replace(" ", "_").ToLower();

            // Each name is bracket-escaped once, so the result is a ready-to-embed three-part
            // name.
            return $"[{EscapeIdentifier(appName)}].[dbo].[{EscapeIdentifier(memName)}]";
        }

        /// <summary>
        /// Doubling ] is how T-SQL writes a literal ] inside a bracketed identifier, so "a]b"
        /// becomes "a]]b". The result is only valid between [ and ].
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name.Replace("]", "]]");
        }

        // Read all data at once to prevent connection errors
        private async Task<MemoryArea> GetMemoryArea(SqlDataReader dR)
        {
            // Reads at most one row. A null reader, or one with no rows, yields a freshly
            // constructed MemoryArea.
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
                    catch (Exception ex)
                    {
                        errors.Add("ReadMem DataReader Exception: " + ex.Message);
                    }

                    // Check if the dR is still open and close it if so
                    if (!dR.IsClosed)
                    {
                        // Closing frees the shared connection for the next command. For a replica
                        // reader opened with CommandBehavior.CloseConnection, closing also closes
                        // the replica connection.
                        await dR.CloseAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add("ReadMem Exception: " + ex.Message);
            }

            return memArea;
        }

        /// <summary>
        /// Reads every remaining row in order. If a read throws midway, the rows collected so far
        /// are kept and the error is logged.
        /// </summary>
        private async Task<List<MemoryArea>> GetMemoryAreas(SqlDataReader dR)
        {
            List<MemoryArea> lMemArea = new List<MemoryArea>();

            try
            {
                if (dR != null)
                {
                    try
                    {
                        while (dR.Read())
                        {
                            MemoryArea memArea = ReadValues(dR);

                            lMemArea.Add(memArea);
                        }
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ex.Message);
                    }

                    if (!dR.IsClosed)
                    {
                        dR.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return lMemArea;
        }

        // Errors
        public string[] GetErrors()
        {
            // Returns a new array, so later errors do not appear in an array already returned.
            return errors.ToArray();
        }

        // Get address of last entry
        public async Task<long> GetLastInsertID(string app, string mem)
        {
            // @@IDENTITY is the last identity value generated in this session on any table,
            // including by triggers. Since conn is shared, it refers to the latest insert run
            // through this instance. If conn was replaced since that insert, the new session has
            // NULL, no row matches and 0 is returned.
            long id = 0;

            try
            {
                using (SqlDataReader dR = await ReadSQL("SELECT address AS [LastID] FROM " + GetAppMemNames(app, mem) + " WHERE address = @@Identity"))
                {
                    if (dR != null)
                    {
                        try
                        {
                            if (dR.Read())
                            {
                                id = GetLong(dR, "LastID");
                            }
                        }
                        catch (Exception ex)
                        {
                            errors.Add(ex.Message);
                        }

                        // Check if the dR is still open and close it if so
                        if (!dR.IsClosed)
                        {
                            dR.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return id;
        }

        // Create Index
        public async Task<bool> CreateIndex(string app, string mem, string index)
        {
            // Sanitize
            string memName = mem.Trim().Replace(@"'", @"''").Replace(" ", "_").ToLower();

            try
            {
                // A null or empty index returns false without touching the database. For index
                // "city", this adds the computed column [v_city] = JSON_VALUE(data,'$.city') and
                // then builds [v_city_index_<mem>] on it. The index is attempted only after the
                // column is added.
                if (!string.IsNullOrEmpty(index))
                {
                    if (await WriteSQL($"ALTER TABLE {GetAppMemNames(app, mem)} ADD [v_{EscapeIdentifier(index.Replace(@"'", @"''"))}] AS JSON_VALUE(data, '$.{index.Replace(@"'", @"''")}')"))
                    {
                        return await WriteSQL($"CREATE INDEX [v_{EscapeIdentifier(index.Replace(@"'", @"''"))}_index_{EscapeIdentifier(memName)}] ON {GetAppMemNames(app, mem)}([v_{EscapeIdentifier(index.Replace(@"'", @"''"))}])");
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            return false;
        }

        private async Task<bool> CreateIndexCol(string app, string mem)
        {
            // Sanitize
            app.Trim().Replace(@"'", @"''").Replace(" ", "_").ToLower();
            string memName = mem.Trim().Replace(@"'", @"''").Replace(" ", "_").ToLower();

            // Unlike the WriteSQL path, this makes one attempt with no pause or retry. It runs
            // synchronously through ExecuteNonQuery.
            if (await CheckConn())
            {
                try
                {
                    // Adding the column as NOT NULL with DEFAULT NEWID() gives every existing row
                    // its own GUID text. That lets the unique index created next be built on a
                    // populated table.
                    using (SqlCommand command = new SqlCommand("ALTER TABLE " + GetAppMemNames(app, mem) + " ADD [index] [nvarchar](255) NOT NULL DEFAULT NEWID()", conn))
                    {
                        command.ExecuteNonQuery();
                    }

                    // Runs only when the column was added. If the add failed, control jumps to the
                    // catch and the index is not attempted.
                    using (SqlCommand command = new SqlCommand($"CREATE UNIQUE INDEX [idx_{EscapeIdentifier(memName)}_index] ON {GetAppMemNames(app, mem)} ([index] ASC)", conn))
                    {
                        command.ExecuteNonQuery();
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    // An "already exists" message, such as for an index created earlier, counts as
                    // success. This lets InsertData continue to its retry.
                    if (ex.Message.ToLower().Contains("database exists") || ex.Message.ToLower().Contains("already exists"))
                    {
                        return true;
                    }
                    else
                    {
                        errors.Add("Create Index Column Exception: " + ex.Message);
                    }
                }
            }

            return false;
        }

        private async Task<bool> CreateReferenceCol(string app, string mem)
        {
            // Sanitize
            app.Trim().Replace(@"'", @"''").Replace(" ", "_").ToLower();
            mem.Trim().Replace(@"'", @"''").Replace(" ", "_").ToLower();

            // Like CreateIndexCol, this makes a single attempt with no retry.
            if (await CheckConn())
            {
                try
                {
                    // Adds [reference] as a nullable bigint whose default of 0 applies to rows
                    // inserted without a reference value.
                    using (SqlCommand command = new SqlCommand("ALTER TABLE " + GetAppMemNames(app, mem) + " ADD [reference] [bigint] DEFAULT 0", conn))
                    {
                        await command.ExecuteNonQueryAsync();

                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // An "already exists" message counts as success, so InsertData still retries
                    // its insert.
                    if (ex.Message.ToLower().Contains("database exists") || ex.Message.ToLower().Contains("already exists"))
                    {
                        return true;
                    }
                    else
                    {
                        errors.Add("Create Reference Column Exception: " + ex.Message);
                    }
                }
            }

            return false;
        }
    }
}
