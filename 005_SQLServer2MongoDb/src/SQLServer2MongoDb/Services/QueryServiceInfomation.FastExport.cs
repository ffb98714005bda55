/*
 * Exports not-yet-synced source data straight to a file for MongoDB and Oracle sources, using the
 * external mongoexport and sqlplus tools instead of reading rows into memory, and reports data
 * errors to the query's trigger. Both exporters follow the same order. They seed the last order
 * value, stop with a failure flag if an order column is required but missing, and build a filter
 * from the order column and last value merged with any custom where text. They then run the tool
 * into a file named by the export settings and pass that file to SendFileToNet, keeping the
 * resulting path in _fastExportFilePath. Any failure sets _getSyncDataFailed, marks "ErrorGetData"
 * in the shared trigger data, notifies the catch-all or data-error trigger, and rethrows.
 */
namespace SQLServer2MongoDb.Services
{
    using global::MongoDB.Bson;
    using global::MongoDB.Driver;
    using Newtonsoft.Json;
    using ObdeNix.CrossSync.Models;
    using SQLServer2MongoDb.Base.Enum;
    using SQLServer2MongoDb.ViewModels;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Does nothing unless the data-error trigger is enabled. It creates the trigger data and
        /// its response dictionary on first use. It then writes errorMsg and errorLocation before
        /// calling ExecuteWhenDataError with the optional row. The message comes from the inner
        /// exception when one exists, and only one level deep, so a wrapped driver error reports
        /// the wrapped text.
        /// </summary>
        public void HandleTriggerCatchDataErr(Exception ex, string location, RowInfo rowInfo = null)
        {
            if (_hasTriggerCatchDataErr == false)
            {
                return;
            }

            if (_triggerData == null)
            {
                _triggerData = new ExecTriggerData();
            }

            if (_triggerData.ResponseDatas == null)
            {
                _triggerData.ResponseDatas = new Dictionary<string, object>();
            }

            // Checking the key before writing lets repeated errors overwrite the previous message.
            // Calling Dictionary.Add on an existing key would throw inside the error handler, so
            // only the latest error's message and location are reported.
            if (_triggerData.ResponseDatas.ContainsKey("errorMsg"))
            {
                _triggerData.ResponseDatas["errorMsg"] = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
            }
            else
            {
                _triggerData.ResponseDatas.Add("errorMsg", ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }

            if (_triggerData.ResponseDatas.ContainsKey("errorLocation"))
            {
                _triggerData.ResponseDatas["errorLocation"] = location;
            }
            else
            {
                _triggerData.ResponseDatas.Add("errorLocation", location);
            }

            _query.Query.Trigger.ExecuteWhenDataError(_query, this, _triggerData, rowInfo);
        }

        private static string FormatOracleScriptLiteral(object value)
        {
            if (value == null)
            {
                return "NULL";
            }

            if (value is DateTime dt)
            {
                return "TO_DATE('" + dt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "', 'YYYY-MM-DD HH24:MI:SS')";
            }

            if (value is string s)
            {
                return "'" + s.Replace("'", "''") + "'";
            }

            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Flags an error key as true only when the trigger data and its dictionary already exist;
        /// it never creates them. If the key is already present, the first flag stays and repeat
        /// calls change nothing.
        /// </summary>
        private void SetErrorKeyToTriggerData(string key)
        {
            if (_triggerData == null || _triggerData.ResponseDatas == null)
            {
                return;
            }

            if (_triggerData.ResponseDatas.ContainsKey(key) == false)
            {
                _triggerData.ResponseDatas.Add(key, true);
            }
        }
        
        /// <summary>
        /// Picks the exporter by source server type, and any other type exports nothing. It always
        /// returns null because the result of a fast export is the file path left in
        /// _fastExportFilePath, not rows.
        /// </summary>
        private List<RowInfo> FastExport(CustomQueryFilter customQueryFilter)
        {
            if(_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB)
            {
                FastExportMongoDB(customQueryFilter);
            }
            else if(_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle)
            {
                FastExportOracle(customQueryFilter);
            }

            return null;
        }

        /// <summary>
        /// Builds a mongoexport filter from the order column and the last synced value, merges it
        /// into any custom query, then exports the checked mapping fields to a file and hands the
        /// file to SendFileToNet.
        /// </summary>
        private void FastExportMongoDB(CustomQueryFilter customFilter)
        {
            // Seeds LastOrderValue only when an order column is in use. The branches below call
            // GetType and ToString on it, which need a non-null value.
            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.LastOrderValue == null)
            {
                _query.LastOrderValue = _query.InsertAndUpdateInfo.GetStartOrderValue();
            }

            // This guard returns without throwing, unlike the catch block below, so callers learn
            // of the failure only through _getSyncDataFailed and the trigger. The catch-all
            // trigger takes precedence; the data-error trigger runs only when the catch-all one is
            // off.
            if (_query.InsertAndUpdateInfo.IsNoneOrderColumn == false && _query.InsertAndUpdateInfo.OrderColumnSelected == null)
            {
                _getSyncDataFailed = true;
                _query.AddLog(Util.LogItem.Error("Order column is null"));
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(new Exception("Order column is null"), "GET_SYNC_DATA", null);
                }
                else if (_hasTriggerCatchDataErr)
                {
                    HandleTriggerCatchDataErr(new Exception("Order column is null"), "GET_SYNC_DATA", null);
                }
                return;
            }

            try
            {
                // Both calls run here for their effect on shared state; their return values are
                // not used in this export path.
                GetCustomOrderColumn();

                GetSelectColumn();

                string orderColumn = null;
                string query = "";
                string orderValue = null;

                // Builds a single filter fragment of the form "column: {$op: value}" without outer
                // braces. OrderOperatorSelectedIndex 1 gives $gte, 0 gives $gt, and any other
                // value gives $eq. A fragment is produced only when AutoAddToQuery is on, while
                // orderValue is set in every branch that recognises the value.
                if (_query.InsertAndUpdateInfo.IsNoneOrderColumn == false)
                {
                    if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn)
                    {
                        if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsMongoIntegerField)
                        {
                            // Integer values stored in a string column are parsed with a default
                            // of 0, so a non-numeric last value filters from 0. For example, "42"
                            // with index 0 gives "Col: {$gt: 42}" and orderValue "42".
                            int odV = Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0);
                            if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                            {
                                if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
                                {
                                    query = string.Format("{0}: {{$gte: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, odV); ;
                                }
                                else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
                                {
                                    query = string.Format("{0}: {{$gt: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, odV);
                                }
                                else
                                {
                                    query = string.Format("{0}: {{$eq: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, odV);
                                }
                            }
                            orderColumn = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                            orderValue = odV.ToString();
                        }
                        else
                        {
                            // A DateTime last value is converted to UTC and written in round-trip
                            // "o" format inside new Date(...). With IsCurrentDate, local midnight
                            // of today, converted to UTC, is used instead of the stored value.
                            if (_query.LastOrderValue.GetType() == typeof(DateTime))
                            {
                                DateTime odV = !_query.InsertAndUpdateInfo.IsCurrentDate ? ((DateTime)_query.LastOrderValue).ToUniversalTime() : DateTime.Now.Date.ToUniversalTime();

                                if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                                {
                                    if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
                                    {
                                        query = string.Format("{0}: {{$gte: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, odV.ToString("o")); ;
                                    }
                                    else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
                                    {
                                        query = string.Format("{0}: {{$gt: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, odV.ToString("o"));
                                    }
                                    else
                                    {
                                        query = string.Format("{0}: {{$eq: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, odV.ToString("o"));
                                    }
                                }

                                orderValue = odV.ToString("o");
                            }
                            else
                            {
                                // Any other string value can only be matched for equality, wrapped
                                // in single quotes exactly as stored.
                                string odV = _query.LastOrderValue.ToString();
                                if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                                {
                                    query = string.Format("{0}: {{$eq: '{1}'}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, odV);
                                }

                                orderValue = odV;
                            }

                            orderColumn = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                        }
                    }
                    else
                    {
                        // For a native date column, IsOrderByStartDay truncates the last value to
                        // midnight before the UTC conversion. This re-reads the whole day on each
                        // run. IsCurrentDate overrides both and uses today.
                        if (_query.LastOrderValue.GetType() == typeof(DateTime))
                        {
                            DateTime odV = !_query.InsertAndUpdateInfo.IsCurrentDate ? (!_query.InsertAndUpdateInfo.IsOrderByStartDay ? (DateTime)_query.LastOrderValue : ((DateTime)_query.LastOrderValue).Date).ToUniversalTime() : DateTime.Now.Date.ToUniversalTime();

                            if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                            {
                                if(_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
                                {
                                    query = string.Format("{0}: {{$gte: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, odV.ToString("o")); ;
                                }
                                else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
                                {
                                    query = string.Format("{0}: {{$gt: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, odV.ToString("o"));
                                }
                                else
                                {
                                    query = string.Format("{0}: {{$eq: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, odV.ToString("o"));
                                }
                            }

                            orderColumn = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                            orderValue = odV.ToString("o");
                        }
                        else
                        {
                            // If the last value cannot be read as a number, no fragment is built
                            // and orderValue stays null. The export then runs without any order
                            // filter.
                            if (TryGetNumericLastOrderValue(out var odV))
                            {
                                if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                                {
                                    if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
                                    {
                                        query = string.Format("{0}: {{$gte: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, odV); ;
                                    }
                                    else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
                                    {
                                        query = string.Format("{0}: {{$gt: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, odV);
                                    }
                                    else
                                    {
                                        query = string.Format("{0}: {{$eq: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, odV);
                                    }
                                }

                                orderColumn = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                                orderValue = odV.ToString();
                            }
                        }
                    }
                }

                // When AutoAddToQuery is off, no fragment was built above. If a value exists,
                // query becomes the "[orderValue]" token instead, so that only a custom query
                // containing that token applies the order value.
                if (orderColumn != null && _query.InsertAndUpdateInfo.AutoAddToQuery == false)
                {
                    orderColumn = null;
                }

                if (_query.InsertAndUpdateInfo.AutoAddToQuery == false && orderValue != null)
                {
                    query = "[orderValue]";
                }

                // A non-blank CustomQuery on the call's filter replaces the configured
                // CustomWhereQuery for this run only.
                string strQuery = _query.InsertAndUpdateInfo.CustomWhereQuery;
                if (customFilter != null && string.IsNullOrWhiteSpace(customFilter.CustomQuery) == false)
                {
                    strQuery = customFilter.CustomQuery;
                }

                if (string.IsNullOrEmpty(strQuery) == false)
                {
                    string strCustomQueryWhere = strQuery.Trim();
                    // Merge rules when there is an order filter or token. If the custom text
                    // contains [orderValue], the raw value replaces it, so "{Id: {$gt:
                    // [orderValue]}}" with 42 becomes "{Id: {$gt: 42}}". Otherwise, with
                    // AutoAddToQuery on, the fragment is spliced into a $match stage, an object,
                    // or an array, in that priority.
                    if (query.Length > 0)
                    {
                        if (strCustomQueryWhere.Contains("[orderValue]"))
                        {
                            if (orderValue != null)
                            {
                                strCustomQueryWhere = strCustomQueryWhere.Replace("[orderValue]", orderValue);
                                query = strCustomQueryWhere;
                            }
                        }
                        else if (_query.InsertAndUpdateInfo.AutoAddToQuery && strCustomQueryWhere.Contains("$match"))
                        {
                            // Counts braces from just after "$match" and inserts the fragment
                            // before the brace that closes the $match object. For example,
                            // "[{$match: {a: 1}}]" becomes "[{$match: {a: 1, Id: {$gt: 42}}}]". If
                            // the braces never balance, nothing is inserted and query stays the
                            // bare fragment.
                            int pos = strCustomQueryWhere.IndexOf("$match") + "$match".Length;
                            int countCurly = 0;
                            for (int i = pos; i < strCustomQueryWhere.Length; i++)
                            {
                                if (strCustomQueryWhere[i] == '{')
                                {
                                    countCurly++;
                                }
                                else if (strCustomQueryWhere[i] == '}')
                                {
                                    countCurly--;

                                    if (countCurly == 0)
                                    {
                                        strCustomQueryWhere = strCustomQueryWhere.Insert(i, ", " + query);
                                        query = strCustomQueryWhere;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (_query.InsertAndUpdateInfo.AutoAddToQuery && strCustomQueryWhere.EndsWith("}"))
                        {
                            // For a plain object, the closing brace is removed and the fragment
                            // appended. For example, "{a: 1}" becomes "{a: 1, Id: {$gt: 42}}".
                            strCustomQueryWhere = strCustomQueryWhere.Substring(0, strCustomQueryWhere.Length - 1);
                            strCustomQueryWhere = strCustomQueryWhere + ", " + query;
                            query = strCustomQueryWhere + "}";
                        }
                        else if (_query.InsertAndUpdateInfo.AutoAddToQuery && strCustomQueryWhere.EndsWith("]"))
                        {
                            // For an array, the fragment is appended as a new braced element. For
                            // example, "[{a: 1}]" becomes "[{a: 1}, {Id: {$gt: 42}}]".
                            strCustomQueryWhere = strCustomQueryWhere.Substring(0, strCustomQueryWhere.Length - 1);
                            strCustomQueryWhere = strCustomQueryWhere + ", {" + query + "}";
                            query = strCustomQueryWhere + "]";
                        }
                        else if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                        {
                            // Any other shape cannot take the fragment, so the export fails
                            // through the catch block below instead of silently dropping the order
                            // filter.
                            throw new Exception("Error custom query: " + strCustomQueryWhere);
                        }
                        else
                        {
                            // With AutoAddToQuery off and no [orderValue] token, the custom text
                            // is used verbatim and the last order value is not applied.
                            query = strCustomQueryWhere;
                        }
                    }
                    else
                    {
                        query = strCustomQueryWhere;
                    }
                }
                else if (_query.InsertAndUpdateInfo.AutoAddToQuery && query.Length > 0)
                {
                    // Without custom text, the bare fragment is wrapped in braces to make a
                    // complete filter document, for example "{Id: {$gt: 42}}".
                    query = "{" + query + "}";
                }
                else
                {
                    query = "";
                }

                query = FormatCustomQueryFilter(query);

                // The trigger data created here has no response dictionary.
                // SetErrorKeyToTriggerData skips it until HandleTriggerCatchDataErr creates one.
                if (_isNeedGetTriggerData && _triggerData == null)
                {
                    _triggerData = new ExecTriggerData();
                }

                // The export tool is expected next to the application. It is fetched once when
                // absent, and a failed download ends up in the catch block like any other error.
                string mongoExportPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mongoexport.exe");
                if (System.IO.File.Exists(mongoExportPath) == false)
                {
                    _query.AddLog(Util.LogItem.Info("Download mongoexport tool..."));

                    string url = "https://downloads.example/Sync/mongoexport.exe";
                    using (var client = new System.Net.WebClient())
                    {
                        client.DownloadFile(url, mongoExportPath);
                    }
                }

                string mongoDBConnectionString = Database.MongoDbHelper.GetMongoConnectionString(_query.SQLConnectionInfo);

                // Only checked mapping columns are exported, each double-quoted and comma-joined.
                // For example, Name and Age give "\"Name\",\"Age\"".
                List<string> fileds = new List<string>();
                foreach (Models.MappingColumnInfo ci in _query.MappingInfo.MappingColumnInfos)
                {
                    if (ci.IsChecked)
                    {
                        fileds.Add(ci.SQLColumnName);
                    }
                }

                string strFields = string.Join(",", fileds.Select(f => "\"" + f + "\""));

                string ExportPath = _query.MongoDBConnectionInfo.CreateExportPath();
                string fileName = _query.MongoDBConnectionInfo.GetExportFileName();
                // The export settings' CollectionName is used as the file format pattern,
                // defaulting to "*.csv" when empty.
                string format = _query.MongoDBConnectionInfo.CollectionName;
                if (string.IsNullOrEmpty(format))
                {
                    format = "*.csv";
                }
                string exportFilePath = Database.CSVHelper.GetExportFilePath(ExportPath, fileName, format);

                // Cleared before exporting so that a failed export leaves null rather than the
                // path from an earlier run.
                _fastExportFilePath = null;

                // The local path is kept only when the export reports success. A non-null result
                // from SendFileToNet then replaces it as the path callers will use.
                if (Database.MongoDbHelper.ExportData(this, mongoExportPath, mongoDBConnectionString, _query.SQLConnectionInfo.DatabaseName, _query.SQLConnectionInfo.TableName, query, strFields, exportFilePath))
                {
                    _fastExportFilePath = exportFilePath;

                    var fP = DestDataServer.SendFileToNet(this.QueryV, _fastExportFilePath);
                    if (fP != null)
                    {
                        _fastExportFilePath = fP;
                    }
                }
            }
            catch (Exception ex)
            {
                // Records the failure for callers and the trigger, notifies at most one trigger
                // with the catch-all taking precedence, then rethrows so the sync run sees the
                // error.
                _getSyncDataFailed = true;
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(ex, "GET_SYNC_DATA", null);
                }
                else if (_hasTriggerCatchDataErr)
                {
                    HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA", null);
                }
                throw ex;
            }
        }

        private void FastExportOracle(CustomQueryFilter customFilter)
        {
            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.LastOrderValue == null)
            {
                _query.LastOrderValue = _query.InsertAndUpdateInfo.GetStartOrderValue();
            }

            if (_query.InsertAndUpdateInfo.IsNoneOrderColumn == false && _query.InsertAndUpdateInfo.OrderColumnSelected == null)
            {
                _getSyncDataFailed = true;
                _query.AddLog(Util.LogItem.Error("Order column is null"));
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(new Exception("Order column is null"), "GET_SYNC_DATA", null);
                }
                else if (_hasTriggerCatchDataErr)
                {
                    HandleTriggerCatchDataErr(new Exception("Order column is null"), "GET_SYNC_DATA", null);
                }
                return;
            }

            try
            {
                System.Collections.Generic.Dictionary<string, object> parameters = new System.Collections.Generic.Dictionary<string, object>();
                string strSql = null;

                // Unlike the MongoDB path, both results are used here. A non-null orderColumn
                // selects the custom-order-expression branches, and customColumn is the select
                // list.
                string orderColumn = GetCustomOrderColumn();

                string customColumn = GetSelectColumn();

                // A missing or non-positive LimitedData becomes -1. In the custom-order branches,
                // a positive limit leaves out the ORDER BY clause.
                int limitData = _query.SQLConnectionInfo.LimitedData != null && _query.SQLConnectionInfo.LimitedData.Value > 0 ? _query.SQLConnectionInfo.LimitedData.Value : -1;

                // A filter is built only when an order column is in use and AutoAddToQuery is on.
                // Otherwise the query is a plain SELECT of the column list from the table.
                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.InsertAndUpdateInfo.AutoAddToQuery)
                {
                    if(_query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn)
                    {
                        if(_query.InsertAndUpdateInfo.OrderColumnSelected.IsMongoIntegerField)
                        {
                            if (orderColumn == null)
                            {
                                // String last values are bound unchanged; anything else is parsed
                                // as an int with a default of 0. The plain column compares with
                                // >=, while the custom order expression uses a strict > and is
                                // ordered by that expression.
                                object value = _query.LastOrderValue.GetType() == typeof(string) ? _query.LastOrderValue : (object)Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0);

                                parameters.Add("@maxKeyId", value);
                                strSql = string.Format("SELECT {2} {3} FROM {0} \r\n                        WHERE {1} >= @maxKeyId ", _query.SQLConnectionInfo.TableName,
                                    _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, false), limitData == -1 ? "" : "", customColumn);
                            }
                            else
                            {
                                object value = _query.LastOrderValue.GetType() == typeof(string) ? _query.LastOrderValue : (object)Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0);

                                parameters.Add("@maxKeyId", value);
                                strSql = string.Format("SELECT {2} {4} FROM {0} \r\n                        WHERE {1} > @maxKeyId \r\n                        {5}", _query.SQLConnectionInfo.TableName,
                                    orderColumn, limitData == -1 ? "" : "", "", customColumn, limitData != -1 ? "" : "ORDER BY " + orderColumn);
                            }
                        }
                        else
                        {
                            if(orderColumn == null)
                            {
                                // For a date stored as text, the format comes from the column
                                // converter, and a DateTime last value is rendered in that format
                                // so it compares against the stored text.
                                string format = FindDateTimeFormatFromConverter();
                                object value = _query.LastOrderValue.GetType() == typeof(DateTime) ? (!_query.InsertAndUpdateInfo.IsCurrentDate ? (DateTime)_query.LastOrderValue : DateTime.Now.Date).ToString(format) : _query.LastOrderValue;

                                parameters.Add("@maxKeyId", value);
                                strSql = string.Format("SELECT {2} {3} FROM {0} \r\n                        WHERE {1} >= @maxKeyId ", _query.SQLConnectionInfo.TableName,
                                    _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, false), limitData == -1 ? "" : "", customColumn);
                            }
                            else
                            {
                                string format = FindDateTimeFormatFromConverter();
                                // Here a string last value is parsed back to a DateTime with the
                                // converter format, and a mismatched string throws into the catch
                                // block. The operator is strict > only when the format has
                                // seconds. For example, "yyyy-MM-dd" gives >=, so rows from the
                                // same day are read again.
                                object value = _query.LastOrderValue.GetType() == typeof(string) ? (!_query.InsertAndUpdateInfo.IsCurrentDate ? DateTime.ParseExact(_query.LastOrderValue.ToString(), format, System.Globalization.CultureInfo.InvariantCulture) : DateTime.Now.Date) : _query.LastOrderValue;

                                parameters.Add("@maxKeyId", value);
                                strSql = string.Format("SELECT {2} {4} FROM {0} \r\n                        WHERE {1} >{3} @maxKeyId \r\n                        {5}", _query.SQLConnectionInfo.TableName, orderColumn, 
                                    limitData == -1 ? "" : "", format.Contains("ss") ? "" : "=", customColumn, limitData != -1 ? "" : "ORDER BY " + orderColumn);
                            }
                        }
                    }
                    else
                    {
                        // Same date handling as the MongoDB path, but the value stays in local
                        // time with no UTC conversion. The comparison operator comes from
                        // GetOrderOperatorString.
                        if (_query.LastOrderValue.GetType() == typeof(DateTime))
                        {
                            parameters.Add("@maxKeyId", !_query.InsertAndUpdateInfo.IsCurrentDate ? (!_query.InsertAndUpdateInfo.IsOrderByStartDay ? (DateTime)_query.LastOrderValue : ((DateTime)_query.LastOrderValue).Date) : DateTime.Now.Date);
                        }
                        else
                        {
                            parameters.Add("@maxKeyId", _query.LastOrderValue);
                        }

                        // A dotted column name is treated as already qualified and rendered
                        // through GetASColumnName. A bare name is prefixed with the table name in
                        // both WHERE and ORDER BY, for example TableName.Col.
                        if (_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName.Contains("."))
                        {
                            strSql = string.Format("SELECT {2} {3} FROM {0} \r\n                        WHERE {1} {4} @maxKeyId \r\n                        ORDER BY {1}", _query.SQLConnectionInfo.TableName,
                                _query.SQLConnectionInfo.GetASColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)
                                , limitData == -1 ? "" : "", customColumn, _query.InsertAndUpdateInfo.GetOrderOperatorString());
                        }
                        else
                        {
                            strSql = string.Format("SELECT {2} {3} FROM {0} \r\n                        WHERE {0}.{1} {4} @maxKeyId \r\n                        ORDER BY {0}.{1}", _query.SQLConnectionInfo.TableName, 
                                _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, false), 
                                limitData == -1 ? "" : "", customColumn, _query.InsertAndUpdateInfo.GetOrderOperatorString());
                        }
                    }
                }
                else
                {
                    strSql = string.Format("SELECT {1} FROM {0}", _query.SQLConnectionInfo.TableName, customColumn);
                }

                // A non-blank CustomQuery on the call's filter replaces the configured
                // CustomWhereQuery for this run.
                string strQuery = _query.InsertAndUpdateInfo.CustomWhereQuery;
                if (customFilter != null && string.IsNullOrWhiteSpace(customFilter.CustomQuery) == false)
                {
                    strQuery = customFilter.CustomQuery;
                }

                if (string.IsNullOrEmpty(strQuery) == false)
                {
                    string strCustomQueryWhere = strQuery.TrimStart();
                    // Date tokens become quoted round-trip UTC strings. [now] is the current time.
                    // [date] and [fromDate] are local midnight today. [toDate] is 23:59:59 today,
                    // so [fromDate]..[toDate] spans the local day.
                    strCustomQueryWhere = strCustomQueryWhere.Replace("[now]", "'" + DateTime.Now.ToUniversalTime().ToString("o") + "'");
                    strCustomQueryWhere = strCustomQueryWhere.Replace("[date]", "'" + DateTime.Now.Date.ToUniversalTime().ToString("o") + "'");
                    strCustomQueryWhere = strCustomQueryWhere.Replace("[fromDate]", "'" + DateTime.Now.Date.ToUniversalTime().ToString("o") + "'");
                    strCustomQueryWhere = strCustomQueryWhere.Replace("[toDate]", "'" + DateTime.Now.Date.AddDays(1).AddSeconds(-1).ToUniversalTime().ToString("o") + "'");

                    // Text containing JOIN is merged with the join flag set, and text added to a
                    // query that already has a WHERE is merged without it. Otherwise one leading
                    // connector is stripped: "OR " is checked first, then "AND ", so "OR AND x"
                    // becomes "x". WHERE is added only if the text lacks one.
                    if (strCustomQueryWhere.ToUpper().Contains("JOIN "))
                    {
                        strSql = AppendCustomWhereQuery(strSql, strCustomQueryWhere, true);
                    }
                    else if (strSql.Contains(" WHERE "))
                    {
                        strSql = AppendCustomWhereQuery(strSql, strCustomQueryWhere, false);
                    }
                    else
                    {
                        if(strCustomQueryWhere.ToUpper().StartsWith("OR "))
                        {
                            strCustomQueryWhere = strCustomQueryWhere.Substring(3);
                        }
                        if (strCustomQueryWhere.ToUpper().StartsWith("AND "))
                        {
                            strCustomQueryWhere = strCustomQueryWhere.Substring(4);
                        }
                        if (strCustomQueryWhere.ToUpper().Contains("WHERE "))
                        {
                            strSql = strSql + " "+ strCustomQueryWhere;
                        }
                        else
                        {
                            strSql = strSql + " WHERE " + strCustomQueryWhere;
                        }
                    }
                }

                strSql = _query.SQLConnectionInfo.GetFormatOrderValue(_query, strSql, false);

                // strSql keeps the @maxKeyId placeholder for the trigger data, while the copy gets
                // each parameter name replaced textually by its Oracle literal. That copy is the
                // text written into the sqlplus script.
                string strSqlForLog = string.Copy(strSql);
                if (parameters != null)
                {
                    foreach (var p in parameters)
                    {
                        strSqlForLog = strSqlForLog.Replace(p.Key, FormatOracleScriptLiteral(p.Value));
                    }
                }

                // Records the bound query and parameter values for the trigger. Existing keys are
                // left alone, so values from an earlier step win over these.
                if (_isNeedGetTriggerData)
                {
                    if(_triggerData == null)
                    {
                        _triggerData = new ExecTriggerData();
                        _triggerData.ResponseDatas = new Dictionary<string, object>();
                    }

                    if (_triggerData.ResponseDatas.ContainsKey("sqlQuery") == false)
                    {
                        _triggerData.ResponseDatas.Add("sqlQuery", strSql);
                    }

                    if (parameters != null)
                    {
                        foreach (var p in parameters)
                        {
                            if (_triggerData.ResponseDatas.ContainsKey(p.Key) == false)
                            {
                                _triggerData.ResponseDatas.Add(p.Key, p.Value);
                            }
                        }
                    }
                }

                // The file path is derived the same way as in the MongoDB export, defaulting to
                // "*.csv" when no format is set.
                string ExportPath = _query.MongoDBConnectionInfo.CreateExportPath();
                string fileName = _query.MongoDBConnectionInfo.GetExportFileName();
                string exportFormat = _query.MongoDBConnectionInfo.CollectionName;
                if (string.IsNullOrEmpty(exportFormat))
                {
                    exportFormat = "*.csv";
                }
                string exportFilePath = Database.CSVHelper.GetExportFilePath(ExportPath, fileName, exportFormat);
                // The script file embeds the inlined SQL and the output path, and sqlplus is run
                // from the application's base directory. The export file path is kept only if
                // sqlplus reports success.
                string sqlfilePath = Database.OracleServerHelper.CreateSqlPlusScript(strSqlForLog, exportFilePath, null);
                string strSqlPlusConnection = Database.OracleServerHelper.GetConnectionString(_query.SQLConnectionInfo);

                _fastExportFilePath = null;
                if (Database.OracleServerHelper.ExportWithSqlPlus(this, System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sqlplus"), strSqlPlusConnection, sqlfilePath))
                {
                    _fastExportFilePath = exportFilePath;
                    var fP = DestDataServer.SendFileToNet(this.QueryV, _fastExportFilePath);
                    if (fP != null)
                    {
                        _fastExportFilePath = fP;
                    }
                }

                // The script file is removed in a best-effort way, so a failed delete cannot turn
                // a finished export into an error.
                try
                {
                    System.IO.File.Delete(sqlfilePath);
                }
                catch
                {

                }
            }
            catch (Exception ex)
            {
                // Same failure handling as the MongoDB export: flag the failure, notify at most
                // one trigger, then rethrow.
                _getSyncDataFailed = true;
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(ex, "GET_SYNC_DATA", null);
                }
                else if (_hasTriggerCatchDataErr)
                {
                    HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA", null);
                }
                throw ex;
            }
        }

        /// <summary>
        /// Returns unsynced rows in memory, choosing the reader by server type. Any type not
        /// listed, including Oracle, goes to the SQL reader. When there is no insert/update column
        /// and neither integrity checking nor full storage is needed, it returns an empty list at
        /// once, telling the callback beforeSync(false, false) first.
        /// </summary>
        private List<RowInfo> GetDataNotYetSync(CustomQueryFilter customFilter, bool hasGetDataIntegrity, bool isNeedStorageAllData, MemoryOptimizationCallback callback)
        {
            if (this.IsHasInsertAndUpdateColumn() == false && hasGetDataIntegrity == false && isNeedStorageAllData == false)
            {
                if (callback != null)
                {
                    callback.beforeSync(false, false);
                }
                return new List<RowInfo>();
            }

            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel)
            {
                return ReadExcelFileData(this, customFilter, callback, false);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV)
            {
                return ReadCSVFileData(this, customFilter, callback, false, true);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.JSON)
            {
                return ReadJSONFileData(this, customFilter, callback, false, true);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.API)
            {
                return GetAPIData(customFilter, callback);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB)
            {
                return GetMongoDbDataNotYetSync(customFilter, callback);
            }

            return GetSQLDataNotYetSync(customFilter, callback);
        }
    }
}
