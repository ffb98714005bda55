/*
 * Wraps ADO.NET access to SQL Server for a converter UI: it tests connections, runs commands and
 * queries, and converts server-local times to UTC. The connection tests run on background tasks
 * and return a result object with ErrorMsg set instead of throwing. The SQL Server test also lists
 * tables and views and detects the server's time zone. That zone is what ConvertToUnitTime and
 * ConvertToUnitTimeNull later need. Long reads in GetData and the connection-sharing GetDataTable
 * start a watcher thread that closes the connection once the query service stops running, which
 * breaks a blocked read.
 */
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace SQLServer2MongoDb.Database
{
    public class SQLServerHelper
    {
        #region " Test connect "

        /// <summary>
        /// Runs the SQL Server test on a task after a fixed one-second pause; failures come back in
        /// ErrorMsg, so the task itself completes normally.
        /// </summary>
        public static Task<TestConnectDbResult> TestConnection(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            return Task.Factory.StartNew(() =>
            {
                Thread.Sleep(1000);
                return TestConnectionProc(sqlServerConnectionInfo);
            });
        }

        /// <summary>
        /// Same pattern for a MongoDBConnectionModelUI, whose ConnectionString and DatabaseName are
        /// placed into a SQL Server connection string by GetSqlConnectionString.
        /// </summary>
        public static Task<MongoDbHelper.TestConnectResult> TestConnection(MongoDBConnectionModelUI mongoConnectionInfo)
        {
            return Task.Factory.StartNew(() =>
            {
                Thread.Sleep(1000);
                return TestConnectionProc(mongoConnectionInfo);
            });
        }

        /// <summary>
        /// Opens the connection, lists base tables and views of the chosen catalog, and builds a
        /// two-root tree ("Table" and "View") for the UI. It then reads the server's time zone over
        /// a second connection. Every exception, including the "not found" one thrown here, becomes
        /// ErrorMsg; the finally block closes the connection on both paths.
        /// </summary>
        private static TestConnectDbResult TestConnectionProc(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            if (string.IsNullOrWhiteSpace(sqlServerConnectionInfo.ServerName))
            {
                return new TestConnectDbResult() { ErrorMsg = "Server name is empty" };
            }
            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(GetSqlConnectionString(sqlServerConnectionInfo));
                conn.Open();

                List<SQLTableAndViewModel> TableAndViewList = new List<SQLTableAndViewModel>();
                // A null DatabaseName is sent as an empty string so the parameter always has a
                // value; such a catalog filter then matches no rows. The null queryService means
                // no watcher thread is started.
                DataTable tableTables = GetDataTable(null, conn, @"SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_CATALOG = @catalog AND TABLE_TYPE='BASE TABLE'", new Dictionary<string, object> { { "@catalog", (object)sqlServerConnectionInfo.DatabaseName ?? string.Empty } });
                DataTable tableViews = GetDataTable(null, conn, @"SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_CATALOG = @catalog AND TABLE_TYPE='VIEW'", new Dictionary<string, object> { { "@catalog", (object)sqlServerConnectionInfo.DatabaseName ?? string.Empty } });
                // Only when both lists are empty does the test fail; a database with views but no
                // tables still passes.
                if (tableTables.Rows.Count == 0 && tableViews.Rows.Count == 0)
                {
                    throw new Exception("Not found any table and view in database " + sqlServerConnectionInfo.DatabaseName);
                }

                SQLTableAndViewModel root = SQLTableAndViewModel.MakeRoot("Table");
                foreach (DataRow dr in tableTables.Rows)
                {
                    // Rows whose schema or name is NULL or empty are skipped rather than added as
                    // blank nodes.
                    if (dr["TABLE_NAME"] != DBNull.Value && dr["TABLE_SCHEMA"] != DBNull.Value)
                    {
                        string SchemaName = dr["TABLE_SCHEMA"].ToString();
                        string tableName = dr["TABLE_NAME"].ToString();
                        if (!string.IsNullOrEmpty(tableName) && !string.IsNullOrEmpty(SchemaName))
                        {
                            root.Children.Add(SQLTableAndViewModel.MakeTable(SchemaName, tableName, false));
                        }
                    }

                }
                TableAndViewList.Add(root);

                SQLTableAndViewModel rootView = SQLTableAndViewModel.MakeRoot("View");
                foreach (DataRow dr in tableViews.Rows)
                {
                    if (dr["TABLE_NAME"] != DBNull.Value && dr["TABLE_SCHEMA"] != DBNull.Value)
                    {
                        string SchemaName = dr["TABLE_SCHEMA"].ToString();
                        string tableName = dr["TABLE_NAME"].ToString();
                        if (!string.IsNullOrEmpty(tableName) && !string.IsNullOrEmpty(SchemaName))
                        {
                            rootView.Children.Add(SQLTableAndViewModel.MakeView(SchemaName, tableName));
                        }
                    }

                }
                TableAndViewList.Add(rootView);

                // Runs only after the listing succeeded, so a failed test leaves SQLServerTimeZone
                // null.
                var timeZone = GetSQLServerTimeZone(sqlServerConnectionInfo);

                return new TestConnectDbResult()
                {
                    TableAndViewList = TableAndViewList,
                    SQLServerTimeZone = timeZone,
                };
            }
            catch (Exception exp)
            {
                return new TestConnectDbResult() { ErrorMsg = exp.Message };
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Lists only base tables for the MongoDB-side model, as combobox items whose Value is the
        /// schema and Text the table name. Errors are returned in ErrorMsg the same way as in the
        /// SQL Server test.
        /// </summary>
        private static MongoDbHelper.TestConnectResult TestConnectionProc(MongoDBConnectionModelUI mongoConnectionInfo)
        {
            if (string.IsNullOrWhiteSpace(mongoConnectionInfo.ConnectionString))
            {
                return new MongoDbHelper.TestConnectResult() { ErrorMsg = "Server name is empty" };
            }
            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(GetSqlConnectionString(mongoConnectionInfo));
                conn.Open();

                List<ComboboxItem<string>> TableAndViewList = new List<ComboboxItem<string>>();
                DataTable tableTables = GetDataTable(null, conn, @"SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_CATALOG = @catalog AND TABLE_TYPE='BASE TABLE'", new Dictionary<string, object> { { "@catalog", (object)mongoConnectionInfo.DatabaseName ?? string.Empty } });
                // An empty table list is thrown here and turned into ErrorMsg by the catch below.
                if (tableTables.Rows.Count == 0 && tableTables.Rows.Count == 0)
                {
                    throw new Exception("Not found any table in database " + mongoConnectionInfo.DatabaseName);
                }

                foreach (DataRow dr in tableTables.Rows)
                {
                    if (dr["TABLE_NAME"] != DBNull.Value && dr["TABLE_SCHEMA"] != DBNull.Value)
                    {
                        string SchemaName = dr["TABLE_SCHEMA"].ToString();
                        string tableName = dr["TABLE_NAME"].ToString();
                        if (!string.IsNullOrEmpty(tableName) && !string.IsNullOrEmpty(SchemaName))
                        {
                            TableAndViewList.Add(new ComboboxItem<string>() { Value = SchemaName, Text = tableName });
                        }
                    }

                }

                return new MongoDbHelper.TestConnectResult()
                {
                    TableList = TableAndViewList
                };
            }
            catch (Exception exp)
            {
                return new MongoDbHelper.TestConnectResult() { ErrorMsg = exp.Message };
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Task wrapper for the settings test; the task result is null on success or the error
        /// text.
        /// </summary>
        public static Task<string> TestConnection(SettingModel setting)
        {
            return Task.Factory.StartNew(() =>
            {
                Thread.Sleep(1000);
                return TestConnectionProc(setting);
            });
        }

        /// <summary>
        /// Tests only the top-level server fields of the setting, because connectionName null
        /// selects them in GetSqlConnectionString; nothing is queried after the open.
        /// </summary>
        private static string TestConnectionProc(SettingModel setting)
        {
            if (string.IsNullOrWhiteSpace(setting.SQLServerName))
            {
                return "Server name is empty";
            }
            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(GetSqlConnectionString(setting, connectionName: null));
                conn.Open();
                return null;
            }
            catch (Exception exp)
            {
                return exp.Message;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        #endregion " Test connect "

        #region " Public methods "

        /// <summary>
        /// Returns an already opened connection that the caller owns and must close. The command
        /// helpers below take such a connection and never open or close it themselves.
        /// </summary>
        public static SqlConnection ConnectToDb(MongoDBConnectionModelUI sqlServerConnectionInfo)
        {
            try
            {
                SqlConnection conn = new SqlConnection(GetSqlConnectionString(sqlServerConnectionInfo));
                conn.Open();
                return conn;
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        /// <summary>
        /// Binds each dictionary entry as a named parameter and runs the command. A negative count
        /// is treated as failure, since ExecuteNonQuery returns -1 for statements that do not
        /// report affected rows.
        /// </summary>
        public static int ExecuteNonQuery(string query, SqlConnection conn, Dictionary<string, object> insertValues)
        {
            using (SqlCommand cmt = new SqlCommand(query, conn))
            using (SqlDataAdapter adapter = new SqlDataAdapter(cmt))
            {
                foreach (var item in insertValues)
                {
                    // A parameter whose value is null counts as not supplied; DBNull.Value sends
                    // an SQL NULL instead.
                    if (item.Value == null)
                    {
                        cmt.Parameters.AddWithValue(item.Key, DBNull.Value);
                    }
                    else
                    {
                        cmt.Parameters.AddWithValue(item.Key, item.Value);
                    }
                }

                int numInserted = cmt.ExecuteNonQuery();
                if (numInserted < 0)
                {
                    throw new Exception("Run query " + query + " fail");
                }

                return numInserted;
            }
        }

        /// <summary>
        /// Runs the command with ExecuteScalar and parses the first column of the first row as a
        /// long. The query must therefore end by selecting the new id; a value that is not an
        /// integer makes long.Parse throw.
        /// </summary>
        public static long InsertWidthIdentity(string query, SqlConnection conn, Dictionary<string, object> insertValues)
        {
            using (SqlCommand cmt = new SqlCommand(query, conn))
            using (SqlDataAdapter adapter = new SqlDataAdapter(cmt))
            {
                foreach (var item in insertValues)
                {
                    if (item.Value == null)
                    {
                        cmt.Parameters.AddWithValue(item.Key, DBNull.Value);
                    }
                    else
                    {
                        cmt.Parameters.AddWithValue(item.Key, item.Value);
                    }
                }

                long insertedId = long.Parse(cmt.ExecuteScalar().ToString());
                if (insertedId < 0)
                {
                    throw new Exception("Run query " + query + " fail");
                }

                return insertedId;
            }
        }

        /// <summary>
        /// Same binding as ExecuteNonQuery, but the affected count is returned unchecked, so 0 or
        /// -1 reach the caller.
        /// </summary>
        public static int UpdateOne(string query, SqlConnection conn, Dictionary<string, object> updateValues)
        {
            using (SqlCommand cmt = new SqlCommand(query, conn))
            using (SqlDataAdapter adapter = new SqlDataAdapter(cmt))
            {
                foreach (var item in updateValues)
                {
                    if (item.Value == null)
                    {
                        cmt.Parameters.AddWithValue(item.Key, DBNull.Value);
                    }
                    else
                    {
                        cmt.Parameters.AddWithValue(item.Key, item.Value);
                    }
                }

                return cmt.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Opens a private connection, fills a DataTable and closes the connection in finally.
        /// Parameter values are passed as given, without the null-to-DBNull mapping used by the
        /// command helpers.
        /// </summary>
        public static DataTable GetDataTable(SQLConnectionModelUI sqlServerConnectionInfo, string query, Dictionary<string, object> data = null)
        {
            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(GetSqlConnectionString(sqlServerConnectionInfo));
                conn.Open();
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    // CommandTimeout is in seconds, so 18000 allows a query to run up to five
                    // hours.
                    cmd.CommandTimeout = 18000;
                    using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                    {
                        if (data != null && data.Count > 0)
                        {
                            foreach (KeyValuePair<string, object> keyValue in data)
                            {
                                cmd.Parameters.AddWithValue(keyValue.Key, keyValue.Value);
                            }
                        }

                        DataTable dt = new DataTable();
                        adapter.Fill(dt);
                        return dt;
                    }
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs an unparameterized query on the connection picked by connectionName and turns each
        /// row into a dictionary keyed by column name. Database NULLs stay DBNull.Value in the
        /// dictionaries.
        /// </summary>
        public static List<Dictionary<string, object>> GetDataTableString(SettingModel setting, string query, string connectionName)
        {
            SqlConnection conn = null;
            try
            {
                DataTable validateTable = new DataTable();
                conn = new SqlConnection(GetSqlConnectionString(setting, connectionName));
                conn.Open();
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    var adapter = new SqlDataAdapter(cmd);
                    adapter.Fill(validateTable);

                    List<Dictionary<string, object>> validateTableData = new List<Dictionary<string, object>>();
                    foreach (DataRow dr in validateTable.Rows)
                    {
                        Dictionary<string, object> values = new Dictionary<string, object>();

                        foreach (DataColumn dc in validateTable.Columns)
                        {
                            values.Add(dc.ColumnName, dr[dc]);
                        }

                        validateTableData.Add(values);
                    }
                    return validateTableData;
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Get data
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="queryService"></param>
        /// <param name="sqlServerConnectionInfo"></param>
        /// <param name="query"></param>
        /// <param name="callback">Handle result</param>
        /// <param name="format"></param>
        /// <param name="limit">Limit records, 0 if not limit</param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static List<T> GetData<T>(
            QueryServiceInfomation queryService,
            SQLConnectionModelUI sqlServerConnectionInfo,
            string query,

            MemoryOptimizationCallback callback,
            Func<SqlDataReader, int, T> format,
            int limit = 0,
            Dictionary<string, object> data = null)
        {
            // Started before Open, so a stop request also ends a slow connect.
            Thread threadAbortWhileQueryRunning = null; // Workaround solution: When fetch from DBMS, the SqlConnection does not close if user click 'Stop'  
            SqlConnection conn = null;

            try
            {
                conn = new SqlConnection(GetSqlConnectionString(sqlServerConnectionInfo));
                // With a null queryService no watcher starts. The read loop still reads
                // queryService.IsRunning for every row, so a query that returns rows needs a
                // non-null service.
                threadAbortWhileQueryRunning = HandleQueryServiceRunning(queryService, conn);
                conn.Open();

                var list = new List<T>();
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.CommandTimeout = 18000;
                    if (data != null && data.Count > 0)
                    {
                        foreach (KeyValuePair<string, object> keyValue in data)
                        {
                            cmd.Parameters.AddWithValue(keyValue.Key, keyValue.Value);
                        }
                    }
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        int count = 0;
                        // A limit of 0 or less turns limiting off.
                        bool isLimited = limit > 0;
                        bool isBegin = false;
                        while (reader.Read())
                        {
                            // Because && binds tighter than ||, a stop request ends the loop
                            // whether or not a limit is set; count is the number of rows already
                            // handled.
                            if (isLimited && count > limit || !queryService.IsRunning)
                                break;

                            // beforeSync is called once, on the first row, and a false answer
                            // cancels the whole read before any row is formatted.
                            if (!isBegin)
                            {
                                isBegin = true;
                                if (callback != null)
                                {
                                    var readyToSync = callback.beforeSync(true, true);
                                    if (!readyToSync)
                                        break; // Canceled sync
                                }
                            }

                            if (callback != null)
                            {
                                // format receives the 1-based row number. Only results that are
                                // RowInfo instances are synced and released; others are dropped.
                                // In callback mode the returned list stays empty.
                                var itemProcess = format(reader, count + 1) as QueryServiceInfomation.RowInfo;
                                if (itemProcess != null)
                                {
                                    callback.syncItem(itemProcess);
                                    callback.releaseItem(itemProcess);
                                }  
                            }
                            else
                            {
                                // Without a callback every formatted row is kept in memory, and
                                // the status text shows the 0-based count of rows parsed so far.
                                queryService.QueryV.UpdateQueryStatusText(string.Format("Parse data {0}...", count));
                                list.Add(format(reader, count + 1));
                            }

                            count++;
                        }

                        // When the query returned no rows, or stopped before the first one,
                        // beforeSync still gets one call with false arguments. afterSync always
                        // receives the final count, e.g. 0 after a cancel on the first row.
                        if (!isBegin && callback != null)
                            callback.beforeSync(false, false);
                        if (callback != null)
                        {
                            callback.afterSync(count);
                        }
                    }

                }

                return list;
            }
            catch (Exception exp)
            {
                throw exp;
            }
            finally
            {
                // Close and Dispose are wrapped because the watcher thread may already have closed
                // and disposed the same connection.
                if (conn != null)
                {
                    try
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                    catch
                    {
                    }
                }

                // The watcher loops until IsRunning turns false, so it is aborted here; any
                // exception from Abort is swallowed.
                try
                {
                    if (threadAbortWhileQueryRunning != null)
                    {
                        threadAbortWhileQueryRunning.Abort();
                    }
                }
                catch
                {
                }
            }
        }

        #endregion " Public methods "

        #region " Private methods "

        /// <summary>
        /// Starts a background thread that polls queryService.IsRunning every 100 ms. Once it turns
        /// false the thread closes and disposes the given connection, so a blocked read or fill
        /// fails and returns control. IsBackground keeps the thread from holding the process open.
        /// </summary>
        private static Thread HandleQueryServiceRunning(QueryServiceInfomation queryService, SqlConnection conn)
        {
            if (queryService == null)
            {
                return null;
            }

            Thread threadAbortWhileQueryRunning = new Thread(delegate ()
            {
                try
                {
                    do
                    {
                        Thread.Sleep(100);
                    }
                    while (queryService.IsRunning);

                    try
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
            })
            {
                IsBackground = true
            };

            threadAbortWhileQueryRunning.Start();

            return threadAbortWhileQueryRunning;
        }

        /// <summary>
        /// Fills a DataTable over a connection the caller already opened and still owns: it is
        /// never closed here on success. The watcher may still close it when the query service
        /// stops mid-query. The watcher is aborted in finally so it cannot close the connection
        /// after this method returns.
        /// </summary>
        public static DataTable GetDataTable(QueryServiceInfomation queryService, SqlConnection conn, string query, Dictionary<string, object> data = null)
        {
            // Workaround solution: When fetch from DBMS, the SqlConnection does not close if user click 'Stop'
            Thread threadAbortWhileQueryRunning = HandleQueryServiceRunning(queryService, conn);

            try
            {
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.CommandTimeout = 18000;
                    using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                    {
                        if (data != null && data.Count > 0)
                        {
                            foreach (KeyValuePair<string, object> keyValue in data)
                            {
                                cmd.Parameters.AddWithValue(keyValue.Key, keyValue.Value);
                            }
                        }

                        DataTable dt = new DataTable();
                        adapter.Fill(dt);
                        return dt;
                    }
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
            finally
            {
                if (threadAbortWhileQueryRunning != null)
                {
                    try
                    {
                        threadAbortWhileQueryRunning.Abort();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Picks the first system time zone whose base UTC offset, formatted as sign, two-digit
        /// hours, colon and minutes, equals the server's offset string. For example, a
        /// BaseUtcOffset of 5:30 gives "+05:30". If no zone matches, the machine's local zone is
        /// used.
        /// </summary>
        private static TimeZoneInfo GetSQLServerTimeZone(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            string timeZoneString = GetSQLServerTimeZoneString(sqlServerConnectionInfo);

            foreach (TimeZoneInfo t in TimeZoneInfo.GetSystemTimeZones())
            {
                string currutenTimeSpan = string.Format("{0}{1}:{2}",
                    t.BaseUtcOffset.Hours < 0 ? "-" : "+",
                    Math.Abs(t.BaseUtcOffset.Hours).ToString().PadLeft(2, '0'),
                    t.BaseUtcOffset.Minutes.ToString().PadLeft(2, '0'));
                if (currutenTimeSpan == timeZoneString)
                {
                    return t;
                }
            }

            return TimeZoneInfo.Local;
        }

        /// <summary>
        /// Reads SYSDATETIMEOFFSET() over a new connection and formats its offset. Any query or
        /// parse failure is swallowed, and the offset of this machine's local time is returned
        /// instead.
        /// </summary>
        private static string GetSQLServerTimeZoneString(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            try
            {
                DataTable tableDate = GetDataTable(sqlServerConnectionInfo, " SELECT SYSDATETIMEOFFSET()");
                if (tableDate.Rows.Count > 0)
                {
                    DateTimeOffset tiemeDate;
                    if (DateTimeOffset.TryParse(tableDate.Rows[0][0].ToString(), out tiemeDate))
                    {
                        // For a DateTimeOffset, "%K" writes the server's offset as sign, two-digit
                        // hours, a colon and minutes, e.g. "+07:00".
                        return tiemeDate.ToString("%K");
                    }
                }
            }
            catch
            {
            }
            var time = DateTime.Now;
            var localTimeDefault = time.ToLocalTime();
            return localTimeDefault.ToString("%K");
        }

        /// <summary>
        /// Null if year < 1000
        /// </summary>
        /// <param name="time"></param>
        /// <param name="sqlServerConnectionInfo"></param>
        /// <returns></returns>
        public static DateTime? ConvertToUnitTimeNull(DateTime time, SQLConnectionModelUI sqlServerConnectionInfo)
        {
            if (sqlServerConnectionInfo.SQLServerTimeZone == null)
            {
                throw new Exception("SQL server time zone is null");
            }
            if (time.Year < 1000)
            {
                return null;
            }

            // Marking the value Unspecified makes ConvertTimeToUtc read it as wall-clock time in
            // the server's zone. For example, 10:00 with a +07:00 zone becomes 03:00 UTC. The
            // result already has Utc kind, so ToUniversalTime leaves it as is.
            DateTime newTime = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), sqlServerConnectionInfo.SQLServerTimeZone);
            return newTime.ToUniversalTime();
        }

        /// <summary>
        /// Same conversion without the year check, so very old values such as year 1 are converted
        /// too.
        /// </summary>
        public static DateTime ConvertToUnitTime(DateTime time, SQLConnectionModelUI sqlServerConnectionInfo)
        {
            if (sqlServerConnectionInfo.SQLServerTimeZone == null)
            {
                throw new Exception("SQL server time zone is null");
            }

            DateTime newTime = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), sqlServerConnectionInfo.SQLServerTimeZone);
            return newTime.ToUniversalTime();
        }

        /// <summary>
        /// EnableAccount picks SQL login with user name and password; otherwise Windows integrated
        /// security is used. Field values are inserted into the string as they are.
        /// </summary>
        public static string GetSqlConnectionString(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            if (sqlServerConnectionInfo.EnableAccount)
            {
                return $@"Data Source={sqlServerConnectionInfo.ServerName};Initial Catalog={sqlServerConnectionInfo.DatabaseName};User ID={sqlServerConnectionInfo.UserName};Password={sqlServerConnectionInfo.PassWord}";
            }
            else
            {
                return $@"Data Source={sqlServerConnectionInfo.ServerName};Initial Catalog={sqlServerConnectionInfo.DatabaseName};Integrated Security=True";
            }
        }

        /// <summary>
        /// The model's ConnectionString field fills only the Data Source part; EnableSQLAccount
        /// chooses between SQL login and integrated security.
        /// </summary>
        public static string GetSqlConnectionString(MongoDBConnectionModelUI sqlServerConnectionInfo)
        {
            if (sqlServerConnectionInfo.EnableSQLAccount)
            {
                return $@"Data Source={sqlServerConnectionInfo.ConnectionString};Initial Catalog={sqlServerConnectionInfo.DatabaseName};User ID={sqlServerConnectionInfo.UserName};Password={sqlServerConnectionInfo.PassWord}";
            }
            else
            {
                return $@"Data Source={sqlServerConnectionInfo.ConnectionString};Initial Catalog={sqlServerConnectionInfo.DatabaseName};Integrated Security=True";
            }
        }

        /// <summary>
        /// Get sql connection string
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="connectionName">
        /// use default connection if null, use first connection if empty, use specific connection if not-empty
        /// </param>
        /// <returns></returns>
        private static string GetSqlConnectionString(
            SettingModel setting,
            string connectionName)
        {
            // Null selects the top-level server fields of the setting; in that case the SqlServers
            // list is never read.
            if (connectionName == null)
            {
                if (setting.EnableAccount)
                {
                    return $@"Data Source={setting.SQLServerName};Initial Catalog={setting.SQLDatabaseName};User ID={setting.SQLUserName};Password={setting.SQLPassWord}";
                }
                else
                {
                    return $@"Data Source={setting.SQLServerName};Initial Catalog={setting.SQLDatabaseName};Integrated Security=True";
                }
            }
            else
            {
                // Any non-null name, including an empty one, needs at least one entry in
                // SqlServers.
                if (setting.SqlServers == null || setting.SqlServers.Count == 0)
                {
                    throw new Exception("Empty sql server connection");
                }

                // An empty name takes the first entry. Otherwise the name is matched
                // case-insensitively after trimming, and the first match wins, so " Main " finds
                // an entry named "main".
                var sqlSetting = connectionName == string.Empty ? setting.SqlServers[0] : setting.SqlServers.Find(x => x.SqlServerConnectionName != null && x.SqlServerConnectionName.ToLower().Trim() == connectionName.ToLower().Trim());
                if (sqlSetting == null)
                {
                    throw new Exception($"Connection name {connectionName} does not exist");
                }

                if (sqlSetting.EnableAccount)
                {
                    return $@"Data Source={sqlSetting.SQLServerName};Initial Catalog={sqlSetting.SQLDatabaseName};User ID={sqlSetting.SQLUserName};Password={sqlSetting.SQLPassWord}";
                }
                else
                {
                    return $@"Data Source={sqlSetting.SQLServerName};Initial Catalog={sqlSetting.SQLDatabaseName};Integrated Security=True";
                }
            }
        }

        #endregion " Private methods "
    }

    /// <summary>
    /// Carries the outcome of a SQL Server connection test. A non-null ErrorMsg marks failure; on
    /// success it holds the two-root table and view tree and the detected server time zone. The
    /// list starts empty, so failed results never hold a null list, while SQLServerTimeZone stays
    /// null on failure.
    /// </summary>
    public class TestConnectDbResult
    {
        public string ErrorMsg { get; set; }

        public List<SQLTableAndViewModel> TableAndViewList { get; set; } = new List<SQLTableAndViewModel>();

        public TimeZoneInfo SQLServerTimeZone { get; set; }
    }
}
