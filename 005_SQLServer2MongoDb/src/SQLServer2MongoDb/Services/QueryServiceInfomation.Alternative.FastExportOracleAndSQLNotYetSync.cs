/*
 * Reads the rows that have not yet been synced from the source, or exports them straight to a
 * file. GetDataNotYetSync picks a reader by source type. For SQL Server, MySQL and Oracle,
 * GetSQLDataNotYetSync builds a SELECT filtered by the saved last order value, bound as @maxKeyId,
 * and adds any custom WHERE or JOIN text. It then turns each reader row into a RowInfo through a
 * new ColumnDataManager and groups the result. FastExportOracle builds the same query, inlines the
 * parameter as Oracle literal text, writes a SQL*Plus script and exports to a CSV file whose path
 * is left in _fastExportFilePath. Failures set _getSyncDataFailed, are reported to one error
 * trigger and are rethrown.
 */
using MongoDB.Driver;
using ObdeNix.CrossSync;
using ObdeNix.CrossSync.JsCallback;
using ObdeNix.CrossSync.Models;
using ObdeNix.CrossSync.Script;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Parsers;
using SQLServer2MongoDb.Services.MemoryOptimization;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using MongoDB.Bson;
using MongoDB.Driver.Linq;
using ObdeNix.CrossSync.ContantValues;
using ObdeNix.CrossSync.Models.Results;
using ObdeNix.LicenseKey.Constants;
using Oracle.DataAccess.Client;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Turns a parameter value into Oracle literal text for the script. Null becomes NULL, and
        /// a date becomes TO_DATE with a 24-hour pattern. A string is single-quoted with inner
        /// quotes doubled, so it's becomes 'it''s'. Anything else goes through the invariant
        /// culture, so 1.5 stays 1.5 and never becomes 1,5.
        /// </summary>
        private static string FormatOracleScriptLiteral(object value)
        {
            if (value == null)
                return "NULL";
            if (value is DateTime dt)
                return "TO_DATE('" + dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "', 'YYYY-MM-DD HH24:MI:SS')";
            if (value is string s)
                return "'" + s.Replace("'", "''") + "'";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private void FastExportOracle(ObdeNix.CrossSync.Models.CustomQueryFilter customFilter)
        {
            // As in the other readers, the start value seeds a missing last order value, and a
            // missing order column stops the export before any query is built.
            if (_query.InsertAndUpdateInfo.IsNoneOrderColumn == false && _query.LastOrderValue == null)
            {
                _query.LastOrderValue = _query.InsertAndUpdateInfo.GetStartOrderValue();
            }
            if (_query.InsertAndUpdateInfo.IsNoneOrderColumn == false && _query.InsertAndUpdateInfo.OrderColumnSelected == null)
            {
                _getSyncDataFailed = true;
                _query.AddLog(LogItem.Error("Order column is null"));
                SetErrorKeyToTriggerData(ReturnErrorKey.ErrorGetData);
                if (_hasTriggerCatchAllErr)
                    HandleTriggerCatchErr(new Exception("Order column is null"), Constants.TriggerType.GetSyncData);
                else if (_hasTriggerCatchDataErr)
                    HandleTriggerCatchDataErr(new Exception("Order column is null"), Constants.TriggerType.GetSyncData);
                return;
            }
            try 
            {
                Dictionary<string,object> parameters = new Dictionary<string, object>();
                string syntaxQueryScript = null;
                string customOrderColumn = GetCustomOrderColumn();
                string columnName = GetSelectColumn();
                // A positive LimitedData caps the rows; anything else becomes -1, meaning no cap.
                // In this query text it only decides whether the custom-order-column branches get
                // an ORDER BY.
                int limitedData = _query.SQLConnectionInfo.LimitedData > 0 ? _query.SQLConnectionInfo.LimitedData.Value : -1;

                // The order filter is added only when an order column is in use and auto-add is
                // on. Otherwise all selected columns of the table are read, and only a custom
                // where can narrow them.
                if (_query.InsertAndUpdateInfo.IsNoneOrderColumn == false && _query.InsertAndUpdateInfo.AutoAddToQuery)
                {
                    if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn)
                    {
                        if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsMongoIntegerField)
                        {
                            if (customOrderColumn == null)
                            {
                                // A string last value is passed through as it is; any other value
                                // is parsed as an int.
                                object val = _query.LastOrderValue.GetType() == typeof(string)
                                    ? val = (_query.LastOrderValue)
                                    : (Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0));
                                parameters.Add("@maxKeyId", val);
                                // Without a custom order column the comparison is always >=, so
                                // the row at the last value is read again, and no ORDER BY is
                                // added.
                                syntaxQueryScript = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} >= @maxKeyId ", _query.SQLConnectionInfo.TableName, _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), limitedData == -1 ? "" : "", columnName);
                            }
                            else
                            {
                                object val = _query.LastOrderValue.GetType() == typeof(string)
                                    ? val = (_query.LastOrderValue)
                                    : (Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0));
                                parameters.Add("@maxKeyId", val);
                                // With a custom order column the comparison is a strict >, and
                                // ORDER BY on that column is added only when there is no row cap.
                                syntaxQueryScript = string.Format(@"SELECT {2} {4} FROM {0} 
                        WHERE {1} > @maxKeyId 
                        {5}", _query.SQLConnectionInfo.TableName, customOrderColumn, limitedData == -1 ? "" : "", "", columnName, limitedData != -1 ? "" : "ORDER BY " + customOrderColumn);
                            }
                        }
                        else
                        {
                            if (customOrderColumn == null)
                            {
                                // The date is sent as text in the format found on the column
                                // converter. IsCurrentDate replaces the stored value with today's
                                // date.
                                string dateFormat = FindDateTimeFormatFromConverter();
                                object val = _query.LastOrderValue.GetType() == typeof(DateTime)
                                    ? val = (_query.LastOrderValue is DateTime && _query.InsertAndUpdateInfo.IsCurrentDate ? (DateTime.Now.Date.ToString(dateFormat)) : ((DateTime)_query.LastOrderValue).ToString(dateFormat))
                                    : (_query.LastOrderValue);
                                parameters.Add("@maxKeyId", val);
                                syntaxQueryScript = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} >= @maxKeyId ", _query.SQLConnectionInfo.TableName, _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), limitedData == -1 ? "" : "", columnName);
                            }
                            else
                            {
                                string dateFormat = FindDateTimeFormatFromConverter();
                                // Here a string last value is parsed back into a DateTime with the
                                // converter format, or replaced by today when IsCurrentDate is
                                // set, so the parameter is a date rather than text.
                                object val = _query.LastOrderValue.GetType() == typeof(string)
                                    ? val = (_query.InsertAndUpdateInfo.IsCurrentDate ? DateTime.Now.Date : DateTime.ParseExact(_query.LastOrderValue.ToString(), dateFormat, CultureInfo.InvariantCulture))
                                    : (_query.LastOrderValue);
                                parameters.Add("@maxKeyId", val);
                                // The operator is > when the format includes seconds and >=
                                // otherwise, so a value cut to the minute or day still matches
                                // rows equal to it. For example, yyyy-MM-dd gives >= and
                                // yyyy-MM-dd HH:mm:ss gives >.
                                syntaxQueryScript = string.Format(@"SELECT {2} {4} FROM {0} 
                        WHERE {1} >{3} @maxKeyId 
                        {5}", _query.SQLConnectionInfo.TableName, customOrderColumn, limitedData == -1 ? "" : "", dateFormat.Contains("ss") ? "" : "=", columnName, limitedData != -1 ? "" : "ORDER BY " + customOrderColumn);
                            }
                        }
                    }
                    else
                    {
                        // For non-string columns a date can be replaced by today or truncated to
                        // midnight; other values pass through unchanged.
                        parameters.Add("@maxKeyId", _query.LastOrderValue.GetType() == typeof(DateTime)
                                 ? (_query.LastOrderValue is DateTime && _query.InsertAndUpdateInfo.IsCurrentDate ? DateTime.Now.Date : (_query.InsertAndUpdateInfo.IsOrderByStartDay ? ((DateTime)_query.LastOrderValue).Date : (DateTime)_query.LastOrderValue))
                                 : (_query.LastOrderValue));
                        // A dotted column name is already qualified, so it goes through
                        // GetASColumnName without a table prefix. A plain name is prefixed with
                        // the table, as in ORDERS.ID > @maxKeyId ORDER BY ORDERS.ID.
                        if (_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName.Contains("."))
                            syntaxQueryScript = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} {4} @maxKeyId 
                        ORDER BY {1}", _query.SQLConnectionInfo.TableName, _query.SQLConnectionInfo.GetASColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), limitedData == -1 ? "" : "", columnName, _query.InsertAndUpdateInfo.GetOrderOperatorString());
                        else
                            syntaxQueryScript = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {0}.{1} {4} @maxKeyId 
                        ORDER BY {0}.{1}", _query.SQLConnectionInfo.TableName, _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), limitedData == -1 ? "" : "", columnName, _query.InsertAndUpdateInfo.GetOrderOperatorString());
                    }
                }
                else
                {
                    syntaxQueryScript = string.Format("SELECT {1} FROM {0}", _query.SQLConnectionInfo.TableName, columnName);
                }

                // A non-blank custom query on the filter takes the place of the saved custom
                // where. Its tokens [now], [date], [fromDate] and [toDate] become quoted UTC
                // round-trip strings. [toDate] is one second before the next midnight, which is
                // the end of today.
                string customWhereQuery = _query.InsertAndUpdateInfo.CustomWhereQuery;
                if (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomQuery))
                {
                    customWhereQuery = customFilter.CustomQuery;
                }
                if (!String.IsNullOrEmpty(customWhereQuery))
                {

                    string customWhere = customWhereQuery.TrimStart().Replace("[now]", "'" + DateTime.Now.ToUniversalTime().ToString("o") + "'")
                        .Replace("[date]", "'" + DateTime.Now.Date.ToUniversalTime().ToString("o") + "'").Replace("[fromDate]", "'" + DateTime.Now.Date.ToUniversalTime().ToString("o") + "'")
                        .Replace("[toDate]", "'" + DateTime.Now.Date.AddDays(1).AddSeconds(-1).ToUniversalTime().ToString("o") + "'");
                    // Text containing JOIN, or a query that already has a WHERE, is merged by
                    // AppendCustomWhereQuery. Otherwise a leading OR or AND is removed so the text
                    // can be the first condition, and WHERE is added unless the text already has
                    // one. For example, "AND status = 1" after SELECT ... FROM T gives SELECT ...
                    // FROM T WHERE status = 1.
                    if (customWhere.ToUpper().Contains("JOIN "))
                        syntaxQueryScript = AppendCustomWhereQuery(syntaxQueryScript, customWhere, isJoinWhere: true);
                    else if (syntaxQueryScript.Contains(" WHERE "))
                        syntaxQueryScript = AppendCustomWhereQuery(syntaxQueryScript, customWhere, isJoinWhere: false);
                    else
                    {
                        if (customWhere.ToUpper().StartsWith("OR "))
                            customWhere = customWhere.Substring(3);
                        if (customWhere.ToUpper().StartsWith("AND "))
                            customWhere = customWhere.Substring(4);
                        if (customWhere.ToUpper().Contains("WHERE "))
                            syntaxQueryScript = syntaxQueryScript + " " + customWhere;
                        else
                            syntaxQueryScript = syntaxQueryScript + " WHERE " + customWhere;
                    }
                }
                syntaxQueryScript = _query.SQLConnectionInfo.GetFormatOrderValue(_query, syntaxQueryScript);
                // Every parameter name is replaced by its literal in this copy. The SQL*Plus
                // script is built from this inlined copy, not from the parameterized text, so each
                // literal must be valid Oracle syntax.
                string sqlQueryLog = String.Copy(syntaxQueryScript);
                if (parameters != null)
                {
                    foreach (var p in parameters)
                    {
                        sqlQueryLog = sqlQueryLog.Replace(p.Key, FormatOracleScriptLiteral(p.Value));
                    }
                }
                // sqlQuery records the parameterized text, and each parameter is added under its
                // own name. Keys already present are kept, so only the first query of a run is
                // recorded.
                if (_isNeedGetTriggerData == true)
                {
                    if (_triggerData == null)
                    {
                        _triggerData = new ExecTriggerData();
                        _triggerData.ResponseDatas = new Dictionary<string, object>();
                    }
                    if (!_triggerData.ResponseDatas.ContainsKey("sqlQuery"))
                        _triggerData.ResponseDatas.Add("sqlQuery", syntaxQueryScript);
                    if (parameters != null)
                    {
                        foreach (var p in parameters)
                        {
                            if (!_triggerData.ResponseDatas.ContainsKey(p.Key))
                                _triggerData.ResponseDatas.Add(p.Key, p.Value);
                        }
                    }
                }
                string exportPath = _query.MongoDBConnectionInfo.CreateExportPath();
                string fileName = _query.MongoDBConnectionInfo.GetExportFileName();
                string tableName = _query.MongoDBConnectionInfo.CollectionName;
                // As in the MongoDB export, a missing collection name falls back to the *.csv
                // pattern for the CSV path.
                if (string.IsNullOrEmpty(tableName))
                    tableName = "*.csv";
                string fileExportPath = CSVHelper.GetExportFilePath(exportPath, fileName, tableName);
                string scriptPath = OracleServerHelper.CreateSqlPlusScript(sqlQueryLog, fileExportPath, null);
                string connectionString = OracleServerHelper.GetConnectionString(_query.SQLConnectionInfo);
                // Cleared first, so only a successful export in this call sets the path.
                _fastExportFilePath = null;
                // sqlplus is run from the application folder. Only a true result sets
                // _fastExportFilePath, possibly moved by SendFileToNet. The script file is then
                // deleted whether the export returned true or false, and a delete error is
                // ignored.
                if (OracleServerHelper.ExportWithSqlPlus(this, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sqlplus"), connectionString, scriptPath))
                {
                    _fastExportFilePath = fileExportPath;
                    string updatedNetworkFilePath = DestDataServer.SendFileToNet(QueryV, _fastExportFilePath);
                    if (updatedNetworkFilePath != null)
                        _fastExportFilePath = updatedNetworkFilePath;
                }
                try
                {
                    System.IO.File.Delete(scriptPath);
                }
                catch
                {

                }
            }
            catch(Exception ex)
            {
                // Marks the run failed, flags ErrorGetData, reports to at most one trigger and
                // rethrows.
                _getSyncDataFailed = true;
                SetErrorKeyToTriggerData(ReturnErrorKey.ErrorGetData);
                if (_hasTriggerCatchAllErr)
                    HandleTriggerCatchErr(ex, Constants.TriggerType.GetSyncData);
                else if (_hasTriggerCatchDataErr)
                    HandleTriggerCatchDataErr(ex, Constants.TriggerType.GetSyncData);
                throw ex;
            }
        }

        /// <summary>
        /// When nothing needs inserting or updating, no integrity check is wanted and not all data
        /// must be kept, the source is not read. The callback gets beforeSync(false, false) and an
        /// empty list is returned. Otherwise file, API and MongoDB sources use their own readers,
        /// and every other type goes to the SQL reader, which returns null rather than an empty
        /// list when it finds no rows.
        /// </summary>
        private List<RowInfo> GetDataNotYetSync(ObdeNix.CrossSync.Models.CustomQueryFilter customFilter, bool hasGetDataIntegrity, bool isNeedStorageAllData, MemoryOptimizationCallback callback)
        {
            if (IsHasInsertAndUpdateColumn() == false && hasGetDataIntegrity == false && isNeedStorageAllData == false)
            {
                if (callback != null)
                {
                    callback.beforeSync.Invoke(false, false);
                }
                return new List<RowInfo>();
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)Constants.ServerType.EXCEL)
            {
                return ReadExcelFileData(this, customFilter, callback, false);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)Constants.ServerType.CSV)
            {
                return ReadCSVFileData(this, customFilter, callback, false, true);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)Constants.ServerType.JSON)
            {
                return ReadJSONFileData(this, customFilter, callback, false, true);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)Constants.ServerType.API)
            {
                return GetAPIData(customFilter, callback);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)Constants.ServerType.MongoDB)
            {
                return GetMongoDbDataNotYetSync(customFilter, callback);
            }
            return GetSQLDataNotYetSync(customFilter, callback);
        }

        private List<RowInfo> GetSQLDataNotYetSync(ObdeNix.CrossSync.Models.CustomQueryFilter customFilter, MemoryOptimizationCallback callback)
        {
            // Seeds the start value like the exporters. A missing order column returns null here,
            // after the failure is logged and reported, instead of throwing.
            if (_query.InsertAndUpdateInfo.IsNoneOrderColumn == false && _query.LastOrderValue == null)
            {
                _query.LastOrderValue = _query.InsertAndUpdateInfo.GetStartOrderValue();
            }
            if (_query.InsertAndUpdateInfo.IsNoneOrderColumn == false && _query.InsertAndUpdateInfo.OrderColumnSelected == null)
            {
                _getSyncDataFailed = true;
                _query.AddLog(LogItem.Error("Order column is null"));
                SetErrorKeyToTriggerData(ReturnErrorKey.ErrorGetData);
                if (_hasTriggerCatchAllErr)
                    HandleTriggerCatchErr(new Exception("Order column is null"), Constants.TriggerType.GetSyncData);
                else if (_hasTriggerCatchDataErr)
                    HandleTriggerCatchDataErr(new Exception("Order column is null"), Constants.TriggerType.GetSyncData);
                return null;
            }
            try 
            {
                Dictionary<string,object> parameters = new Dictionary<string, object>();
                string syntaxQueryScript = null;
                string customOrderColumn = GetCustomOrderColumn();
                string columnName = GetSelectColumn();
                // The cap is passed on to the data helpers and to GroupSqlRowData, while the query
                // text stays the same.
                int limitedData = _query.SQLConnectionInfo.LimitedData > 0 ? _query.SQLConnectionInfo.LimitedData.Value : -1;

                // Builds the query in the same branches as FastExportOracle, except that @maxKeyId
                // stays a bound parameter when the query is executed.
                if (_query.InsertAndUpdateInfo.IsNoneOrderColumn == false && _query.InsertAndUpdateInfo.AutoAddToQuery)
                {
                    if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn)
                    {
                        if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsMongoIntegerField)
                        {
                            if (customOrderColumn == null)
                            {
                                object val = _query.LastOrderValue.GetType() == typeof(string)
                                    ? val = (_query.LastOrderValue)
                                    : (Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0));
                                parameters.Add("@maxKeyId", val);
                                syntaxQueryScript = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} >= @maxKeyId ", _query.SQLConnectionInfo.TableName, _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), limitedData == -1 ? "" : "", columnName);
                            }
                            else
                            {
                                object val = _query.LastOrderValue.GetType() == typeof(string)
                                    ? val = (_query.LastOrderValue)
                                    : (Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0));
                                parameters.Add("@maxKeyId", val);
                                syntaxQueryScript = string.Format(@"SELECT {2} {4} FROM {0} 
                        WHERE {1} > @maxKeyId 
                        {5}", _query.SQLConnectionInfo.TableName, customOrderColumn, limitedData == -1 ? "" : "", "", columnName, limitedData != -1 ? "" : "ORDER BY " + customOrderColumn);
                            }
                        }
                        else
                        {
                            if (customOrderColumn == null)
                            {
                                string dateFormat = FindDateTimeFormatFromConverter();
                                object val = _query.LastOrderValue.GetType() == typeof(DateTime)
                                    ? val = (_query.LastOrderValue is DateTime && _query.InsertAndUpdateInfo.IsCurrentDate ? (DateTime.Now.Date.ToString(dateFormat)) : ((DateTime)_query.LastOrderValue).ToString(dateFormat))
                                    : (_query.LastOrderValue);
                                parameters.Add("@maxKeyId", val);
                                syntaxQueryScript = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} >= @maxKeyId ", _query.SQLConnectionInfo.TableName, _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), limitedData == -1 ? "" : "", columnName);
                            }
                            else
                            {
                                string dateFormat = FindDateTimeFormatFromConverter();
                                object val = _query.LastOrderValue.GetType() == typeof(string)
                                    ? val = (_query.InsertAndUpdateInfo.IsCurrentDate ? DateTime.Now.Date : DateTime.ParseExact(_query.LastOrderValue.ToString(), dateFormat, CultureInfo.InvariantCulture))
                                    : (_query.LastOrderValue);
                                parameters.Add("@maxKeyId", val);
                                syntaxQueryScript = string.Format(@"SELECT {2} {4} FROM {0} 
                        WHERE {1} >{3} @maxKeyId 
                        {5}", _query.SQLConnectionInfo.TableName, customOrderColumn, limitedData == -1 ? "" : "", dateFormat.Contains("ss") ? "" : "=", columnName, limitedData != -1 ? "" : "ORDER BY " + customOrderColumn);
                            }
                        }
                    }
                    else
                    {
                        parameters.Add("@maxKeyId", _query.LastOrderValue.GetType() == typeof(DateTime)
                                 ? (_query.LastOrderValue is DateTime && _query.InsertAndUpdateInfo.IsCurrentDate ? DateTime.Now.Date : (_query.InsertAndUpdateInfo.IsOrderByStartDay ? ((DateTime)_query.LastOrderValue).Date : (DateTime)_query.LastOrderValue))
                                 : (_query.LastOrderValue));
                        if (_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName.Contains("."))
                            syntaxQueryScript = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} {4} @maxKeyId 
                        ORDER BY {1}", _query.SQLConnectionInfo.TableName, _query.SQLConnectionInfo.GetASColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), limitedData == -1 ? "" : "", columnName, _query.InsertAndUpdateInfo.GetOrderOperatorString());
                        else
                            syntaxQueryScript = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {0}.{1} {4} @maxKeyId 
                        ORDER BY {0}.{1}", _query.SQLConnectionInfo.TableName, _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), limitedData == -1 ? "" : "", columnName, _query.InsertAndUpdateInfo.GetOrderOperatorString());
                    }
                }
                else
                {
                    syntaxQueryScript = string.Format("SELECT {1} FROM {0}", _query.SQLConnectionInfo.TableName, columnName);
                }

                string customWhereQuery = _query.InsertAndUpdateInfo.CustomWhereQuery;
                if (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomQuery))
                {
                    customWhereQuery = customFilter.CustomQuery;
                }
                if (!String.IsNullOrEmpty(customWhereQuery))
                {
                        
                    string customWhere = customWhereQuery.TrimStart().Replace("[now]", "'" + DateTime.Now.ToUniversalTime().ToString("o") + "'")
                        .Replace("[date]", "'" + DateTime.Now.Date.ToUniversalTime().ToString("o") + "'").Replace("[fromDate]", "'" + DateTime.Now.Date.ToUniversalTime().ToString("o") + "'")
                        .Replace("[toDate]", "'" + DateTime.Now.Date.AddDays(1).AddSeconds(-1).ToUniversalTime().ToString("o") + "'");
                    if (customWhere.ToUpper().Contains("JOIN "))
                        syntaxQueryScript = AppendCustomWhereQuery(syntaxQueryScript, customWhere, isJoinWhere: true);
                    else if (syntaxQueryScript.Contains(" WHERE "))
                        syntaxQueryScript = AppendCustomWhereQuery(syntaxQueryScript, customWhere, isJoinWhere: false);
                    else
                    {
                        if (customWhere.ToUpper().StartsWith("OR "))
                            customWhere = customWhere.Substring(3);
                        if (customWhere.ToUpper().StartsWith("AND "))
                            customWhere = customWhere.Substring(4);
                        if (customWhere.ToUpper().Contains("WHERE "))
                            syntaxQueryScript = syntaxQueryScript + " " + customWhere;
                        else
                            syntaxQueryScript = syntaxQueryScript + " WHERE " + customWhere;
                    }
                }
               
                syntaxQueryScript = _query.SQLConnectionInfo.GetFormatOrderValue(_query, syntaxQueryScript);
                // A copy used only for the log, with parameter values inlined through ToString.
                // The query that runs keeps @maxKeyId bound from the parameters.
                string sqlQueryLog = String.Copy(syntaxQueryScript);
                if(parameters!=null)
                {
                    foreach(var p in parameters)
                    {
                        sqlQueryLog = sqlQueryLog.Replace(p.Key, p.Value.ToString());
                    }
                }
                _query.AddLog(LogItem.Info("Execute command: " + sqlQueryLog));
               
                // Records the parameterized query and its parameters for triggers, keeping any key
                // already present.
                if(_isNeedGetTriggerData == true)
                {
                    if(_triggerData == null)
                    {
                        _triggerData = new ExecTriggerData();
                        _triggerData.ResponseDatas = new Dictionary<string, object>();
                    }
                    if (!_triggerData.ResponseDatas.ContainsKey("sqlQuery"))
                        _triggerData.ResponseDatas.Add("sqlQuery", syntaxQueryScript);
                    if (parameters != null)
                    {
                        foreach (var p in parameters)
                        {
                            if (!_triggerData.ResponseDatas.ContainsKey(p.Key))
                                _triggerData.ResponseDatas.Add(p.Key, p.Value);
                        }
                    }
                }

                List<RowInfo> rowInfoes = null;

                // Any earlier ColumnDataManager is released before a new one is built for this
                // read, so every RowInfo created below shares the new manager.
                if (_columnDataManager != null)
                    ReleaseColumnDataObj();
                _columnDataManager = new ColumnDataManager(_query, selectColumnNames);
                // Each server type uses its own helper and reader type, but all use the same row
                // factory, which gets the row index. Other server types leave the list null.
                if (_query.SQLConnectionInfo.ServerType == (int)Constants.ServerType.MSSQL)
                {
                    rowInfoes = SQLServerHelper.GetData<RowInfo>(this, _query.SQLConnectionInfo, syntaxQueryScript, callback, (SqlDataReader reader, int rowIndex) => {
                        return RowInfoHelper.Create(reader, _query, rowIndex, _columnDataManager);
                    }, limitedData, parameters);
                }
                else if (_query.SQLConnectionInfo.ServerType == (int)Constants.ServerType.MYSQL)
                {
                    rowInfoes = MySQLHelper.GetData<RowInfo>(this, _query.SQLConnectionInfo, syntaxQueryScript, callback, (MySql.Data.MySqlClient.MySqlDataReader reader, int rowIndex) => {
                        return RowInfoHelper.Create(reader, _query, rowIndex, _columnDataManager);
                    }, limitedData, parameters);
                }
                else if (_query.SQLConnectionInfo.ServerType == (int)Constants.ServerType.ORACLE)
                {
                    rowInfoes = OracleServerHelper.GetData<RowInfo>(this, _query.SQLConnectionInfo, syntaxQueryScript, callback, (OracleDataReader reader, int rowIndex) => {
                        return RowInfoHelper.Create(reader, _query, rowIndex, _columnDataManager);
                    }, limitedData, parameters);
                }
                // No rows, or an unhandled server type, returns null rather than an empty list.
                if (rowInfoes == null || rowInfoes.Count == 0)
                    return null;
                // The rows are grouped with the same row cap, and GroupSqlRowData can itself
                // return null, which is passed on.
                rowInfoes = GroupSqlRowData(rowInfoes, limitedData, this, false);
                if (rowInfoes == null)
                    return null;
                return rowInfoes;
            }
            catch(Exception ex)
            {
                // Marks the run failed, flags ErrorGetData, reports to at most one trigger and
                // rethrows to the caller.
                _getSyncDataFailed = true;
                SetErrorKeyToTriggerData(ReturnErrorKey.ErrorGetData);
                if (_hasTriggerCatchAllErr)
                    HandleTriggerCatchErr(ex, Constants.TriggerType.GetSyncData);
                else if (_hasTriggerCatchDataErr)
                    HandleTriggerCatchDataErr(ex, Constants.TriggerType.GetSyncData);
                throw ex;
            }
           
        }
    }
}
