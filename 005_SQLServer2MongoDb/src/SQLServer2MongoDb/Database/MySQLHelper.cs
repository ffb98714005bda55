/*
 * Gives the program its MySQL access: it builds MySQL connection strings from three settings
 * models, tests connectivity on background tasks while listing tables from information_schema,
 * runs parameterized commands and queries, and works out the server's UTC offset so timestamps can
 * be converted to UTC. Methods that take a settings model open their own connection and close it
 * in a finally block. Methods that take a MySqlConnection leave that connection to the caller.
 * GetData and the connection-taking GetDataTable also start a watcher thread that closes the
 * connection once the query service stops running, which ends a long read from outside the reading
 * thread.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using ObdeNix.CrossSync.Helpers;
using MongoDB.Bson;
using MongoDB.Driver;
using ObdeNix.LicenseKey.Core;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using static SQLServer2MongoDb.Database.MongoDbHelper;

namespace SQLServer2MongoDb.Database
{
    public class MySQLHelper
    {
        #region Test connection
        /// <summary>
        /// Runs the test on a thread-pool task after a one-second pause, so the caller awaits the
        /// result instead of blocking. The other two TestConnection overloads follow the same
        /// pattern.
        /// </summary>
        public static Task<TestConnectDbResult> TestConnection(SQLConnectionModelUI sqlServerConnectionInfo)
            => Task.Factory.StartNew(() => {
                Thread.Sleep(1000);
                return TestConnectionProc(sqlServerConnectionInfo);
            });
        public static Task<MongoDbHelper.TestConnectResult> TestConnection(MongoDBConnectionModelUI mongoConnectionInfo)
           => Task.Factory.StartNew(() => {
               Thread.Sleep(1000);
               return TestConnectionProc(mongoConnectionInfo);
           });

        /// <summary>
        /// Opens a connection and reads every information_schema.tables row for the database, which
        /// in MySQL also covers views. All of them go under a single "Table" root, and the server
        /// time zone is detected as well. Any failure, including finding no tables, comes back as
        /// ErrorMsg and is not thrown.
        /// </summary>
        private static TestConnectDbResult TestConnectionProc(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            // Rejects an empty server name before any connection attempt; the result carries only
            // ErrorMsg.
            if (string.IsNullOrWhiteSpace(sqlServerConnectionInfo.ServerName))
            {
                return new TestConnectDbResult { ErrorMsg = "Server name is empty" };
            }
            MySqlConnection conn = null;
            try
            {
                conn = new MySqlConnection(GetSqlConnectionString(sqlServerConnectionInfo));
                conn.Open();

                var list = new List<SQLTableAndViewModel>();

                // A null query service means no watcher thread is started. A null DatabaseName is
                // bound as an empty string, which matches no schema and so leads to the exception
                // below.
                var tableList = GetDataTable(null, conn, "SELECT * FROM information_schema.tables WHERE TABLE_SCHEMA  = @schemaName", new Dictionary<string, object> { { "@schemaName", sqlServerConnectionInfo.DatabaseName ?? "" } });
                if (tableList.Rows.Count == 0)
                {
                    // Thrown only so the catch below turns this text into ErrorMsg.
                    throw new Exception($"Not found any table in database {sqlServerConnectionInfo.DatabaseName}");
                }
                var groupTablePartRoot = SQLTableAndViewModel.MakeRoot("Table");
                foreach (DataRow row in tableList.Rows)
                {
                    // Rows whose schema or table name is DBNull or empty are skipped rather than
                    // added as nameless entries.
                    if (row["TABLE_NAME"] != DBNull.Value && row["TABLE_SCHEMA"] != DBNull.Value)
                    {
                        var schemaName = row["TABLE_SCHEMA"].ToString();
                        var tableName = row["TABLE_NAME"].ToString();
                        if (!string.IsNullOrEmpty(tableName) && !string.IsNullOrEmpty(schemaName))
                        {
                            groupTablePartRoot.Children.Add(SQLTableAndViewModel.MakeTable(schemaName, tableName, true));
                        }
                    }
                }
                list.Add(groupTablePartRoot);

                // Time zone detection opens its own second connection from the model instead of
                // reusing conn, and falls back to the local zone on any failure.
                var timeZoneInfo = GetSQLServerTimeZone(sqlServerConnectionInfo);

                return new TestConnectDbResult
                {
                    TableAndViewList = list,
                    SQLServerTimeZone = timeZoneInfo
                };
            }
            catch (Exception ex)
            {
                return new TestConnectDbResult { ErrorMsg = ex.Message };
            }
            finally
            {
                // conn is null here only if building or constructing the connection threw, so the
                // cleanup runs on both the success and the error path.
                if (conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }
        /// <summary>
        /// Same flow for the Mongo-typed model: its ConnectionString is read as a MySQL host[:port]
        /// address. No time zone is detected here, and each table becomes a combobox item.
        /// </summary>
        private static MongoDbHelper.TestConnectResult TestConnectionProc(MongoDBConnectionModelUI mongoConnectionInfo)
        {
            if (string.IsNullOrWhiteSpace(mongoConnectionInfo.ConnectionString))
            {
                return new MongoDbHelper.TestConnectResult { ErrorMsg = "Server name is empty" };
            }
            MySqlConnection conn = null;
            try
            {
                conn = new MySqlConnection(GetSqlConnectionString(mongoConnectionInfo));
                conn.Open();

                List<ComboboxItem<string>> choices = new List<ComboboxItem<string>>();

                var tableList = GetDataTable(null, conn, "SELECT * FROM information_schema.tables WHERE TABLE_SCHEMA  = @schemaName", new Dictionary<string, object> { { "@schemaName", mongoConnectionInfo.DatabaseName ?? "" } });
                if (tableList.Rows.Count == 0)
                {
                    throw new Exception($"Not found any table in database {mongoConnectionInfo.DatabaseName}");
                }
                foreach (DataRow row in tableList.Rows)
                {
                    if (row["TABLE_NAME"] != DBNull.Value && row["TABLE_SCHEMA"] != DBNull.Value)
                    {
                        var schemaName = row["TABLE_SCHEMA"].ToString();
                        var tableName = row["TABLE_NAME"].ToString();
                        if (!string.IsNullOrEmpty(tableName) && !string.IsNullOrEmpty(schemaName))
                        {
                            // Value holds the schema and Text the table name, so every item from
                            // one database shares the same Value.
                            choices.Add(new ComboboxItem<string> { Value = schemaName, Text = tableName });
                        }
                    }
                }

                return new MongoDbHelper.TestConnectResult
                {
                    TableList = choices
                };
            }
            catch (Exception ex)
            {
                return new MongoDbHelper.TestConnectResult { ErrorMsg = ex.Message };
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

        public static Task<string> TestConnection(SettingModel setting)
            => Task.Factory.StartNew(() => {
                Thread.Sleep(1000);
                return TestConnectionProc(setting);
            });
        /// <summary>
        /// Only checks that a connection opens: null means success, and any other return is the
        /// error text, so callers test for null.
        /// </summary>
        private static string TestConnectionProc(SettingModel setting)
        {
            if (string.IsNullOrWhiteSpace(setting.MySQLAddress))
            {
                return "Server name is empty";
            }
            MySqlConnection conn = null;
            try
            {
                // A null connection name selects the top-level MySQL fields of the setting, not an
                // entry in MySQLServers.
                conn = new MySqlConnection(GetSqlConnectionString(setting, null));
                conn.Open();
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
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
        #endregion

        #region Execute query
        /// <summary>
        /// Returns an already open connection that the caller owns and must close; open errors are
        /// rethrown.
        /// </summary>
        public static MySqlConnection ConnectToDb(MongoDBConnectionModelUI sqlServerConnectionInfo)
        {
            try
            {
                var conn = new MySqlConnection(GetSqlConnectionString(sqlServerConnectionInfo));
                conn.Open();
                return conn;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Binds every dictionary entry as a parameter, mapping null to DBNull so it is sent as SQL
        /// NULL. Keys must match the placeholder names in the query text.
        /// </summary>
        public static int ExecuteNonQuery(string query, MySqlConnection conn, Dictionary<string, object> insertValues)
        {
            using (MySqlCommand sqlComm = new MySqlCommand(query, conn))
            {
                using (MySqlDataAdapter da = new MySqlDataAdapter(sqlComm))
                {
                    foreach (var value in insertValues)
                    {
                        if (value.Value == null)
                        {
                            sqlComm.Parameters.AddWithValue(value.Key, DBNull.Value);
                        }
                        else
                        {
                            sqlComm.Parameters.AddWithValue(value.Key, value.Value);
                        }
                    }

                    int result = sqlComm.ExecuteNonQuery();
                    // A negative affected-row count is treated as failure and reported with the
                    // query text.
                    if (result < 0)
                        throw new Exception($"Run query {query} fail");
                    return result;
                }
            }
        }

        /// <summary>
        /// Binds parameters as ExecuteNonQuery does, runs the query with ExecuteScalar and parses
        /// the text of the first column of the first row as a long. A query that yields no row, or
        /// a non-numeric value, throws instead of returning.
        /// </summary>
        public static long InsertWidthIdentity(string query, MySqlConnection conn, Dictionary<string, object> insertValues)
        {
            using (MySqlCommand sqlComm = new MySqlCommand(query, conn))
            {
                using (MySqlDataAdapter da = new MySqlDataAdapter(sqlComm))
                {
                    foreach (var value in insertValues)
                    {
                        if (value.Value == null)
                        {
                            sqlComm.Parameters.AddWithValue(value.Key, DBNull.Value);
                        }
                        else
                        {
                            sqlComm.Parameters.AddWithValue(value.Key, value.Value);
                        }
                    }

                    long result = long.Parse(sqlComm.ExecuteScalar().ToString());
                    if (result < 0)
                        throw new Exception($"Run query {query} fail");
                    return result;
                }
            }
        }

        /// <summary>
        /// Binds parameters as ExecuteNonQuery does but returns the affected count with no negative
        /// check, so zero matched rows comes back as 0 rather than an error.
        /// </summary>
        public static int UpdateOne(string query, MySqlConnection conn, Dictionary<string, object> updateValues)
        {
            using (MySqlCommand sqlComm = new MySqlCommand(query, conn))
            {
                using (MySqlDataAdapter da = new MySqlDataAdapter(sqlComm))
                {
                    foreach (var value in updateValues)
                    {
                        if (value.Value == null)
                        {
                            sqlComm.Parameters.AddWithValue(value.Key, DBNull.Value);
                        }
                        else
                        {
                            sqlComm.Parameters.AddWithValue(value.Key, value.Value);
                        }
                    }

                    return sqlComm.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Opens a dedicated connection, fills a DataTable and closes it again. Unlike
        /// ExecuteNonQuery, null parameter values are passed through as they are and not mapped to
        /// DBNull.
        /// </summary>
        public static DataTable GetDataTable(SQLConnectionModelUI sqlServerConnectionInfo, string query, Dictionary<string, object> data = null)
        {
            MySqlConnection conn = null;
            try
            {
                conn = new MySqlConnection(GetSqlConnectionString(sqlServerConnectionInfo));
                conn.Open();
                using (MySqlCommand sqlComm = new MySqlCommand(query, conn))
                {
                    // 18000 seconds is five hours, which lets very large reads finish before the
                    // command times out.
                    sqlComm.CommandTimeout = 18000;
                    using (MySqlDataAdapter da = new MySqlDataAdapter(sqlComm))
                    {
                        if (data != null)
                        {
                            if (data.Count > 0)
                            {
                                foreach (var d in data)
                                {
                                    sqlComm.Parameters.AddWithValue(d.Key, d.Value);
                                }
                            }
                        }
                        DataTable result = new DataTable();
                        da.Fill(result);
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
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
        /// Runs the query against the server chosen by connectionName and turns each row into a
        /// dictionary keyed by column name. Database nulls stay as DBNull.Value, and the default
        /// command timeout applies.
        /// </summary>
        public static List<Dictionary<string, object>> GetDataTableString(SettingModel setting, string query, string connectionName)
        {
            MySqlConnection conn = null;
            try
            {
                DataTable dataTable = new DataTable();
                conn = new MySqlConnection(GetSqlConnectionString(setting, connectionName));
                conn.Open();
                using (MySqlCommand sqlComm = new MySqlCommand(query, conn))
                {
                    MySqlDataAdapter da = new MySqlDataAdapter(sqlComm);
                    da.Fill(dataTable);
                    var result = new List<Dictionary<string, object>>();
                    foreach (DataRow row in dataTable.Rows)
                    {
                        var rowInfo = new Dictionary<string, object>();
                        foreach (DataColumn dataColumn in dataTable.Columns)
                        {
                            rowInfo.Add(dataColumn.ColumnName, row[dataColumn]);
                        }
                        result.Add(rowInfo);
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                throw ex;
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
        /// Streams rows from a reader. With a callback, each formatted row goes to syncItem and
        /// then releaseItem, and the returned list stays empty. Without a callback, rows are
        /// collected and returned. queryService is read inside the loop, so it must not be null
        /// here.
        /// </summary>
        public static List<T> GetData<T>(QueryServiceInfomation queryService, SQLConnectionModelUI sqlServerConnectionInfo, string query, MemoryOptimizationCallback callback, Func<MySqlDataReader, int, T> format, int limit = 0, Dictionary<string, object> data = null)
        {
            Thread handlerRunningComponent = null;
            MySqlConnection conn = null;
            try
            {
                conn = new MySqlConnection(GetSqlConnectionString(sqlServerConnectionInfo));
                // The watcher starts before Open, so a stop request during the connect or the read
                // closes the connection from the other thread; the pending call then throws and
                // the query ends.
                handlerRunningComponent = HandleQueryServiceRunning(queryService, conn);

                conn.Open();

                var result = new List<T>();
                using (MySqlCommand sqlComm = new MySqlCommand(query, conn))
                {
                    sqlComm.CommandTimeout = 18000;
                    if (data != null)
                    {
                        if (data.Count > 0)
                        {
                            foreach (var d in data)
                            {
                                sqlComm.Parameters.AddWithValue(d.Key, d.Value);
                            }
                        }
                    }
                    using (MySqlDataReader dr = sqlComm.ExecuteReader())
                    {
                        int rowCount = 0;
                        // A limit of zero or less disables the row cap.
                        bool hasLimit = limit > 0;
                        bool isStartCallback = false;
                        while (dr.Read())
                        {
                            if (hasLimit)
                            {
                                if (rowCount > limit)
                                    break;
                            }
                            // Stopping the service also ends the loop cooperatively between rows,
                            // alongside the watcher closing the connection.
                            if (!queryService.IsRunning)
                                break;

                            // beforeSync(true, true) runs once, just before the first row;
                            // returning false aborts before any row is synced.
                            if (!isStartCallback)
                            {
                                isStartCallback = true;
                                if (callback != null && !callback.beforeSync(true, true)) break;
                            }

                            if (callback != null)
                            {
                                // Only values that format returns as a RowInfo reach the callback;
                                // anything else is dropped and not added to the result.
                                if (format(dr, rowCount + 1) is QueryServiceInfomation.RowInfo rowInfo)
                                {
                                    callback.syncItem(rowInfo);
                                    callback.releaseItem(rowInfo);
                                }
                            }
                            else
                            {
                                // The status text shows the zero-based count, while format
                                // receives a one-based row number, so the first row is shown as 0
                                // but formatted as 1.
                                queryService.QueryV.UpdateQueryStatusText($"Parse data {rowCount}...");
                                result.Add(format(dr, rowCount + 1));
                            }

                            rowCount++;
                        }
                        // When no row was read at all, the callback still gets beforeSync(false,
                        // false) so it sees a start. afterSync then always follows, with the
                        // number of rows processed, which is 0 if beforeSync refused.
                        if (!isStartCallback)
                        {
                            if (callback != null)
                                callback.beforeSync(false, false);
                        }
                        if (callback != null)
                        {
                            callback.afterSync(rowCount);
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Closing sits in its own try because the watcher thread may already have closed
                // and disposed this connection.
                if (conn != null)
                {
                    try
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                    catch { }
                }
                // Ends the watcher's polling loop now that the query is over; any error from doing
                // so is ignored.
                try
                {
                    if (handlerRunningComponent != null)
                        handlerRunningComponent.Abort();
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Returns null when there is no query service, in which case nothing can cancel the query.
        /// Otherwise it polls IsRunning every 100 ms on a background thread, so it cannot keep the
        /// process alive. Once IsRunning turns false it closes the shared connection and exits.
        /// </summary>
        private static Thread HandleQueryServiceRunning(QueryServiceInfomation queryService, MySqlConnection conn)
        {
            if (queryService == null)
                return null;
            var childThread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Thread.Sleep(100);
                        if (!queryService.IsRunning)
                        {
                            try
                            {
                                conn.Close();
                                conn.Dispose();
                            }
                            catch
                            {

                            }
                            break;
                        }
                    }
                }
                catch { }
            })
            { IsBackground = true };
            childThread.Start();
            return childThread;
        }

        /// <summary>
        /// Uses the caller's connection and leaves it open afterwards; only the watcher is ended.
        /// If the service stops mid-query, the watcher closes the caller's connection as well.
        /// </summary>
        public static DataTable GetDataTable(QueryServiceInfomation queryService, MySqlConnection conn, string query, Dictionary<string, object> data = null)
        {
            var handlerRunningComponent = HandleQueryServiceRunning(queryService, conn);
            try
            {
                using (MySqlCommand sqlComm = new MySqlCommand(query, conn))
                {
                    sqlComm.CommandTimeout = 18000;
                    using (MySqlDataAdapter da = new MySqlDataAdapter(sqlComm))
                    {
                        if (data != null)
                        {
                            if (data.Count > 0)
                            {
                                foreach (var d in data)
                                {
                                    sqlComm.Parameters.AddWithValue(d.Key, d.Value);
                                }
                            }
                        }
                        DataTable result = new DataTable();
                        da.Fill(result);
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (handlerRunningComponent != null)
                {
                    try
                    {
                        handlerRunningComponent.Abort();
                    }
                    catch { }
                }
            }
        }

        #endregion

        #region Helper
        /// <summary>
        /// Picks the first system time zone whose base UTC offset matches the detected offset in
        /// hours, minutes and seconds. It returns the local zone when detection fails or nothing
        /// matches. Base offsets exclude daylight saving, so a server currently on summer time
        /// matches the zone whose standard offset equals the current one.
        /// </summary>
        private static TimeZoneInfo GetSQLServerTimeZone(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            TimeSpan? utcDiff = GetSQLServerTimeZoneString(sqlServerConnectionInfo);
            if (utcDiff == null)
                return TimeZoneInfo.Local;

            foreach (TimeZoneInfo timeZoneInfo in TimeZoneInfo.GetSystemTimeZones())
            {
                if (timeZoneInfo.BaseUtcOffset.Hours == utcDiff.Value.Hours)
                {
                    if (timeZoneInfo.BaseUtcOffset.Minutes == utcDiff.Value.Minutes)
                    {
                        if (timeZoneInfo.BaseUtcOffset.Seconds == utcDiff.Value.Seconds)
                        {
                            return timeZoneInfo;
                        }
                    }
                }
            }
            return TimeZoneInfo.Local;
        }
        private static TimeSpan? GetSQLServerTimeZoneString(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            try
            {

                // timediff between the session's local now and that same moment converted to UTC
                // gives the session offset as text such as "07:00:00" for UTC+7 or "-05:00:00" for
                // UTC-5.
                var dins = GetDataTable(sqlServerConnectionInfo, $" select timediff(now(),convert_tz(now(),@@session.time_zone,'+00:00'))");
                if (dins.Rows.Count > 0)
                {
                    var xx = dins.Rows[0][0].ToString();
                    var dateTimelist = xx.Split(':').ToList();
                    // Splits on ':' into hours, minutes and seconds: "05:30:00" becomes 5 h 30
                    // min. Any format or parse error is caught below and yields null.
                    return new TimeSpan(0, int.Parse(dateTimelist[0]), int.Parse(dateTimelist[1]), int.Parse(dateTimelist[2]));
                }
                else
                    return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Treats the value as wall-clock time in the server's zone and converts it to UTC. The
        /// zone must already have been set on the model, otherwise this throws.
        /// </summary>
        public static DateTime? ConvertToUnitTimeNull(DateTime time, SQLConnectionModelUI sqlServerConnectionInfo)
        {
            if (sqlServerConnectionInfo.SQLServerTimeZone == null)
                throw new Exception("SQL server time zone is null");
            if (time.Year < 1000)///mongo can not save unix time very old
                return null;
            // The kind is forced to Unspecified because ConvertTimeToUtc rejects a Local or Utc
            // kind that disagrees with the source zone. With a server at UTC+7, 10:00 becomes
            // 03:00 UTC.
            var converted = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), sqlServerConnectionInfo.SQLServerTimeZone);
            return converted;
        }
        /// <summary>
        /// Same conversion without the year cutoff, so very old values are converted instead of
        /// dropped. A time that falls in a daylight-saving gap of the server zone makes
        /// ConvertTimeToUtc throw.
        /// </summary>
        public static DateTime ConvertToUnitTime(DateTime time, SQLConnectionModelUI sqlServerConnectionInfo)
        {
            if (sqlServerConnectionInfo.SQLServerTimeZone == null)
                throw new Exception("SQL server time zone is null");
            var converted = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), sqlServerConnectionInfo.SQLServerTimeZone);
            return converted;
        }


        /// <summary>
        /// Null user name and password become empty, while a null database name is written as an
        /// empty Database value.
        /// </summary>
        public static string GetSqlConnectionString(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            ExtractHostAndPort(sqlServerConnectionInfo.ServerName, out string host, out int port);
            var result = $"Server={host};Database={sqlServerConnectionInfo.DatabaseName};port={port};User Id={sqlServerConnectionInfo.UserName ?? ""};password={sqlServerConnectionInfo.PassWord ?? ""}";
            return result;
        }

        // Splits an optional ":port" suffix off the configured address; without one the
        // default MySQL port (3306) is used.
        private static void ExtractHostAndPort(string address, out string host, out int port)
        {
            // "db.local:3307" gives host "db.local" and port 3307, and "db.local" keeps 3306.
            // "db.local:abc" or "db.local:70000" keep the whole text as the host with port 3306.
            // Only the part after the first colon is read as the port.
            host = address;
            port = 3306;
            if (!address.Contains(":"))
                return;
            var parts = address.Split(':');
            if (int.TryParse(parts[1], out int parsedPort) && parsedPort > 0 && parsedPort <= 65535)
            {
                host = parts[0];
                port = parsedPort;
            }
        }

        /// <summary>
        /// Reads the Mongo-typed model's ConnectionString as a MySQL host[:port] address, in the
        /// same way as the SQL model's ServerName.
        /// </summary>
        public static string GetSqlConnectionString(MongoDBConnectionModelUI sqlServerConnectionInfo)
        {
            ExtractHostAndPort(sqlServerConnectionInfo.ConnectionString, out string host, out int port);
            var result = $"Server={host};Database={sqlServerConnectionInfo.DatabaseName};port={port};User Id={sqlServerConnectionInfo.UserName ?? ""};password={sqlServerConnectionInfo.PassWord ?? ""}";
            return result;
        }

        /// <summary>
        /// A null name uses the setting's top-level MySQL fields. An empty string uses the first
        /// MySQLServers entry, and any other name is matched case-insensitively after trimming. An
        /// empty server list is checked only for non-null names, and an unknown name throws.
        /// </summary>
        private static string GetSqlConnectionString(SettingModel setting, string connectionName)
        {
            if (connectionName == null)
            {
                ExtractHostAndPort(setting.MySQLAddress, out string host, out int port);
                var result2 = $"Server={host};Database={setting.MySQLDatabaseName};port={port};User Id={setting.MySQLUserName ?? ""};password={setting.MySQLPassWord ?? ""}";
                return result2;
            }
            if (setting.MySQLServers == null || setting.MySQLServers.Count == 0)
            {
                throw new Exception("Empty mysql connection");
            }
            // Find returns the first match, so duplicate connection names always resolve to the
            // earliest entry in the list.
            var mysqlSetting = connectionName == string.Empty ? setting.MySQLServers[0] : setting.MySQLServers.Find(x => x.MySQLConnectionName != null && x.MySQLConnectionName.ToLower().Trim() == connectionName.ToLower().Trim());
            if (mysqlSetting == null)
            {
                throw new Exception($"Connection name {connectionName} does not exist");
            }
            ExtractHostAndPort(mysqlSetting.MySQLAddress, out string host2, out int port2);
            var result = $"Server={host2};Database={mysqlSetting.MySQLDatabaseName};port={port2};User Id={mysqlSetting.MySQLUserName ?? ""};password={mysqlSetting.MySQLPassWord ?? ""}";
            return result;
        }
        #endregion
    }
}
