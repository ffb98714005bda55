using Oracle.DataAccess.Client;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// Oracle access in the shape of MySQLHelper/SQLServerHelper. The server address is
    /// "host[:port]" (ServerName / OracleServerAddress) and the service name is ServiceName /
    /// OracleServiceName. The callers write their parameters as @name, as for the other servers;
    /// Oracle binds :name, so the query and the names are turned over here.
    /// </summary>
    public class OracleServerHelper
    {
        /// <summary>
        /// The source page's connection test, as SQLServerHelper.TestConnection: the tables and
        /// views of the owner DatabaseName (upper-cased, as the mapping reads its columns), named
        /// OWNER.NAME. Errors come back in ErrorMsg.
        /// </summary>
        public static Task<TestConnectDbResult> TestConnection(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    string owner = (sqlServerConnectionInfo.DatabaseName ?? "").ToUpper();
                    DataTable objects = GetDataTable(sqlServerConnectionInfo, "SELECT OBJECT_NAME, OBJECT_TYPE FROM ALL_OBJECTS WHERE OWNER = @owner AND OBJECT_TYPE IN ('TABLE', 'VIEW') ORDER BY OBJECT_NAME",
                        new Dictionary<string, object> { { "@owner", owner } });
                    if (objects.Rows.Count == 0)
                    {
                        throw new Exception("Not found any table and view in database " + sqlServerConnectionInfo.DatabaseName);
                    }
                    SQLTableAndViewModel tables = SQLTableAndViewModel.MakeRoot("Table");
                    SQLTableAndViewModel views = SQLTableAndViewModel.MakeRoot("View");
                    foreach (DataRow row in objects.Rows)
                    {
                        bool isTable = row["OBJECT_TYPE"].ToString() == "TABLE";
                        string name = row["OBJECT_NAME"].ToString();
                        (isTable ? tables : views).Children.Add(new SQLTableAndViewModel { Name = owner + "." + name, NaturalName = name, VisibleCheckBox = true, IsTable = isTable });
                    }
                    return new TestConnectDbResult { TableAndViewList = new List<SQLTableAndViewModel> { tables, views } };
                }
                catch (Exception ex)
                {
                    return new TestConnectDbResult { ErrorMsg = ex.Message };
                }
            });
        }

        /// <summary>
        /// Opens and closes its own connection. The command timeout is 18000 s, as for MySQL.
        /// </summary>
        public static DataTable GetDataTable(SQLConnectionModelUI sqlServerConnectionInfo, string query, Dictionary<string, object> data = null)
        {
            using (OracleConnection conn = new OracleConnection(GetOracleConnectionString(sqlServerConnectionInfo.UserName, sqlServerConnectionInfo.PassWord, sqlServerConnectionInfo.ServerName, sqlServerConnectionInfo.ServiceName)))
            {
                conn.Open();
                using (OracleCommand cmd = CreateCommand(conn, query, data))
                using (OracleDataAdapter da = new OracleDataAdapter(cmd))
                {
                    DataTable result = new DataTable();
                    da.Fill(result);
                    return result;
                }
            }
        }

        /// <summary>
        /// Same connection-name rules as MySQLHelper.GetDataTableString: null uses the single
        /// Oracle settings block, an empty name the first entry of OracleServers, any other name
        /// is matched case-insensitively after trimming. DBNull values are kept.
        /// </summary>
        public static List<Dictionary<string, object>> GetDataTableString(SettingModel setting, string query, string connectionName)
        {
            string connectionString;
            if (connectionName == null)
            {
                connectionString = GetOracleConnectionString(setting.OracleUserName, setting.OraclePassWord, setting.OracleServerAddress, setting.OracleServiceName);
            }
            else
            {
                if (setting.OracleServers == null || setting.OracleServers.Count == 0)
                {
                    throw new Exception("Empty oracle connection");
                }
                var oracleSetting = connectionName == string.Empty ? setting.OracleServers[0] : setting.OracleServers.Find(x => x.OracleServerConnectionName != null && x.OracleServerConnectionName.ToLower().Trim() == connectionName.ToLower().Trim());
                if (oracleSetting == null)
                {
                    throw new Exception($"Connection name {connectionName} does not exist");
                }
                connectionString = GetOracleConnectionString(oracleSetting.OracleUserName, oracleSetting.OraclePassWord, oracleSetting.OracleServerAddress, oracleSetting.OracleServiceName);
            }
            using (OracleConnection conn = new OracleConnection(connectionString))
            {
                conn.Open();
                using (OracleCommand cmd = new OracleCommand(query, conn))
                using (OracleDataAdapter da = new OracleDataAdapter(cmd))
                {
                    DataTable dataTable = new DataTable();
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
        }

        /// <summary>
        /// As MySQLHelper.GetData: with a callback the rows are streamed to it (beforeSync once
        /// before the first row, or (false, false) when there is none; afterSync with the count)
        /// and the list stays empty; without one the formatted rows are returned. A limit of zero
        /// or less reads everything. A stop (IsRunning false) ends the read and closes the
        /// connection.
        /// </summary>
        public static List<T> GetData<T>(QueryServiceInfomation queryService, SQLConnectionModelUI sqlServerConnectionInfo, string query, MemoryOptimizationCallback callback, Func<OracleDataReader, int, T> format, int limit = 0, Dictionary<string, object> data = null)
        {
            Thread handlerRunningComponent = null;
            OracleConnection conn = null;
            try
            {
                conn = new OracleConnection(GetOracleConnectionString(sqlServerConnectionInfo.UserName, sqlServerConnectionInfo.PassWord, sqlServerConnectionInfo.ServerName, sqlServerConnectionInfo.ServiceName));
                handlerRunningComponent = HandleQueryServiceRunning(queryService, conn);
                conn.Open();

                var result = new List<T>();
                using (OracleCommand cmd = CreateCommand(conn, query, data))
                using (OracleDataReader dr = cmd.ExecuteReader())
                {
                    int rowCount = 0;
                    bool isStartCallback = false;
                    while (dr.Read())
                    {
                        if (limit > 0 && rowCount > limit)
                            break;
                        if (!queryService.IsRunning)
                            break;
                        if (!isStartCallback)
                        {
                            isStartCallback = true;
                            if (callback != null && !callback.beforeSync(true, true)) break;
                        }
                        if (callback != null)
                        {
                            if (format(dr, rowCount + 1) is QueryServiceInfomation.RowInfo rowInfo)
                            {
                                callback.syncItem(rowInfo);
                                callback.releaseItem(rowInfo);
                            }
                        }
                        else
                        {
                            queryService.QueryV.UpdateQueryStatusText($"Parse data {rowCount}...");
                            result.Add(format(dr, rowCount + 1));
                        }
                        rowCount++;
                    }
                    if (!isStartCallback && callback != null)
                        callback.beforeSync(false, false);
                    if (callback != null)
                        callback.afterSync(rowCount);
                }
                return result;
            }
            finally
            {
                if (conn != null)
                {
                    try
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                    catch { }
                }
                try
                {
                    if (handlerRunningComponent != null)
                        handlerRunningComponent.Abort();
                }
                catch { }
            }
        }

        /// <summary>
        /// The source in sqlplus form, user/password@host[:port]/service; also what scripts get as
        /// the source connection (ExtParam.SrcConnection).
        /// </summary>
        public static string GetConnectionString(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            return $"{sqlServerConnectionInfo.UserName ?? ""}/{sqlServerConnectionInfo.PassWord ?? ""}@{sqlServerConnectionInfo.ServerName}/{sqlServerConnectionInfo.ServiceName}";
        }

        /// <summary>
        /// Writes a sqlplus script that spools the query's rows as CSV (header first) to
        /// exportFilePath and exits; returns the script's path (a temp file the caller deletes).
        /// A null delimiter is a comma.
        /// </summary>
        public static string CreateSqlPlusScript(string query, string exportFilePath, string delimiter)
        {
            var script = new StringBuilder();
            script.AppendLine("SET MARKUP CSV ON DELIMITER " + (string.IsNullOrEmpty(delimiter) ? "," : delimiter) + " QUOTE ON");
            script.AppendLine("SET FEEDBACK OFF");
            script.AppendLine("SET TERMOUT OFF");
            script.AppendLine("SET TRIMSPOOL ON");
            script.AppendLine("SPOOL \"" + exportFilePath + "\"");
            script.AppendLine(query.TrimEnd().TrimEnd(';') + ";");
            script.AppendLine("SPOOL OFF");
            script.AppendLine("EXIT");
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sql");
            File.WriteAllText(path, script.ToString());
            return path;
        }

        /// <summary>
        /// Runs sqlplus (sqlplus.exe in sqlPlusFolder) on the script and logs what it prints, the
        /// connection hidden. True when it exits with 0 and printed no ORA-/SP2- error. A stop
        /// kills it, as MongoDbHelper does mongoexport.
        /// </summary>
        public static bool ExportWithSqlPlus(QueryServiceInfomation queryService, string sqlPlusFolder, string connection, string sqlFilePath)
        {
            queryService.QueryV.AddLog(LogItem.Info($"Execute sqlplus script: sqlplus -S [Connection string] @\"{sqlFilePath}\""));
            queryService.QueryV.UpdateQueryStatusText("Export data...");
            bool hasError = false;
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(sqlPlusFolder, "sqlplus.exe"),
                    Arguments = $"-S \"{connection}\" @\"{sqlFilePath}\"",
                    WorkingDirectory = sqlPlusFolder,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };
            DataReceivedEventHandler onData = (sender, e) =>
            {
                if (string.IsNullOrEmpty(e.Data)) return;
                if (e.Data.StartsWith("ORA-") || e.Data.StartsWith("SP2-"))
                {
                    hasError = true;
                    queryService.QueryV.AddLog(LogItem.Error(e.Data));
                }
                else
                {
                    queryService.QueryV.AddLog(LogItem.Normal(e.Data));
                }
            };
            process.OutputDataReceived += onData;
            process.ErrorDataReceived += onData;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            System.Threading.Tasks.Task.Run(() =>
            {
                while (!process.HasExited)
                {
                    Thread.Sleep(10);
                    if (!queryService.IsRunning)
                    {
                        try { process.Kill(); } catch { }
                        break;
                    }
                }
            });
            process.WaitForExit();
            return process.ExitCode == 0 && !hasError;
        }

        private static string GetOracleConnectionString(string userName, string password, string address, string serviceName)
        {
            return $"User Id={userName ?? ""};Password={password ?? ""};Data Source={address}/{serviceName}";
        }

        /// <summary>
        /// @name in the query and in the keys becomes Oracle's :name, bound by name; null values
        /// are sent as DBNull.
        /// </summary>
        private static OracleCommand CreateCommand(OracleConnection conn, string query, Dictionary<string, object> data)
        {
            var cmd = new OracleCommand(query, conn) { CommandTimeout = 18000, BindByName = true };
            if (data != null)
            {
                foreach (var d in data)
                {
                    string name = d.Key.TrimStart('@', ':');
                    cmd.CommandText = cmd.CommandText.Replace("@" + name, ":" + name);
                    cmd.Parameters.Add(name, d.Value ?? DBNull.Value);
                }
            }
            return cmd;
        }

        /// <summary>
        /// Closes the connection once the query stops running, which ends a blocked read (as
        /// MySQLHelper does).
        /// </summary>
        private static Thread HandleQueryServiceRunning(QueryServiceInfomation queryService, OracleConnection conn)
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
                            catch { }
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
    }
}
