/*
 * Fetches the rows that have not yet been synced, from a SQL source (SQL Server, MySQL or Oracle)
 * or from MongoDB, starting at the stored last order value. The SQL path builds a SELECT with an
 * @maxKeyId parameter and merges custom WHERE or JOIN text through AppendCustomWhereQuery. It logs
 * the query, records it in trigger data, runs it through the helper for the server type and groups
 * the rows. The MongoDB path builds a filter fragment from the last order value and the operator
 * index, and merges it into the custom filter. It replaces date placeholders with
 * FormatCustomQueryFilter, then converts documents either by streaming them to a callback or in
 * ten parallel tasks. Both paths seed _query.LastOrderValue when it is null and replace
 * _columnDataManager on each fetch. On failure they set _getSyncDataFailed, record an error key,
 * call one trigger error handler and rethrow.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Database;
using MongoDB.Bson;
using SQLServer2MongoDb.Util;
using System.Net.Http;
using System.Net.Http.Headers;
using ObdeNix.CrossSync.Models;
using System.Windows;
using System.Data;
using System.Text.RegularExpressions;

namespace SQLServer2MongoDb.Services {
    public partial class QueryServiceInfomation {
        #region private functions

        /// <summary>
        /// Returns null when the order column is missing or no rows come back, and rethrows any
        /// other failure after reporting it. A non-blank CustomQuery on the filter argument
        /// replaces the configured CustomWhereQuery for this call only.
        /// </summary>
        private List<RowInfo> GetSQLDataNotYetSync(CustomQueryFilter customFilter, MemoryOptimizationCallback callback) {
            string customQueryFilter = _query.InsertAndUpdateInfo.CustomWhereQuery;
            if (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomQuery)) {
                customQueryFilter = customFilter.CustomQuery;
            }

            // Only on SQL Server, a filter starting with SELECT (leading whitespace and case
            // ignored) is treated as the whole query rather than a condition. For example, "
            // select * from T where x=1" counts as a full query on SQL Server, but on MySQL it
            // would be merged as WHERE text.
            bool hasSqlQueryCustom = _query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer
                && !string.IsNullOrEmpty(customQueryFilter)
                && customQueryFilter.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase);

            // The start value is used only when nothing is stored yet, so later calls continue
            // from the last value that was saved.
            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.LastOrderValue == null) {
                _query.LastOrderValue = _query.InsertAndUpdateInfo.GetStartOrderValue();
            }

            // An ordered sync cannot build its bound without a column. This case reports the error
            // like an exception does, but returns null instead of throwing. When both trigger
            // handler flags are set, the catch-all handler wins.
            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.InsertAndUpdateInfo.OrderColumnSelected == null) {
                _getSyncDataFailed = true;
                _query.AddLog(LogItem.Error("Order column is null"));
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr) {
                    HandleTriggerCatchErr(new Exception("Order column is null"), "GET_SYNC_DATA");
                } else if (_hasTriggerCatchDataErr) {
                    HandleTriggerCatchDataErr(new Exception("Order column is null"), "GET_SYNC_DATA");
                }
                return null;
            }

            try {
                Dictionary<string, object> dicQueryParams = new Dictionary<string, object>();
                string whereQUery = null;
                string orderColumn = GetCustomOrderColumn();
                string customSelectColumn = GetSelectColumn();

                // -1 stands for no limit. A null, zero or negative LimitedData gives -1. The value
                // goes both to the data helper and to GroupSqlRowData.
                int limit = _query.SQLConnectionInfo.LimitedData.HasValue && _query.SQLConnectionInfo.LimitedData.Value > 0 ? _query.SQLConnectionInfo.LimitedData.Value : -1;

                // The branches are tried in order: a custom SELECT, then an ordered query when an
                // order column exists and AutoAddToQuery is set, then a plain select of the whole
                // table.
                if (hasSqlQueryCustom) {
                    whereQUery = customQueryFilter;
                } else if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.InsertAndUpdateInfo.AutoAddToQuery) {
                    // For columns flagged IsMongoIntegerField, a string last value is bound as it
                    // is. Any other value is parsed with Util.ParseInt, which falls back to 0, so
                    // a value that cannot be parsed restarts from 0.
                    if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn) {
                        if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsMongoIntegerField) {
                            // With no custom order column, the selected column is compared with >=
                            // and no ORDER BY is added. The {2} slot receives an empty string for
                            // either limit.
                            if (orderColumn == null) {
                                dynamic intLastValue;
                                Type lastOrderType = _query.LastOrderValue.GetType();
                                if (lastOrderType == typeof(string)) {
                                    intLastValue = _query.LastOrderValue;
                                } else {
                                    intLastValue = Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0);
                                }
                                dicQueryParams.Add("@maxKeyId", intLastValue);
                                whereQUery = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} >= @maxKeyId ", _query.SQLConnectionInfo.TableName, _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), (limit == -1 ? "" : ""), customSelectColumn);
                            } else {
                                dynamic intLastValue;
                                Type lastOrderType = _query.LastOrderValue.GetType();
                                if (lastOrderType == typeof(string)) {
                                    intLastValue = _query.LastOrderValue;
                                } else {
                                    intLastValue = Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0);
                                }
                                dicQueryParams.Add("@maxKeyId", intLastValue);
                                whereQUery = string.Format(@"SELECT {2} {4} FROM {0} 
                        WHERE {1} > @maxKeyId 
                        {5}", _query.SQLConnectionInfo.TableName, orderColumn, (limit == -1 ? "" : ""), "", customSelectColumn, limit != -1 ? "" : "ORDER BY " + orderColumn);
                            }

                        } else {
                            dynamic lastValue;
                            // Date values held in a string column are compared as text in this
                            // format, so the bound and the column must share it.
                            string dateTimeFormat = FindDateTimeFormatFromConverter();
                            if (orderColumn == null) {
                                // A DateTime last value is written out in the converter format, or
                                // today's local date when IsCurrentDate is set, so it compares
                                // against the column as a string.
                                if (_query.LastOrderValue.GetType() == typeof(DateTime)) {
                                    lastValue = (!_query.InsertAndUpdateInfo.IsCurrentDate ?
                                        ((DateTime) _query.LastOrderValue).ToString(dateTimeFormat) : DateTime.Now.Date.ToString(dateTimeFormat));
                                } else {
                                    lastValue = _query.LastOrderValue;
                                }
                                dicQueryParams.Add("@maxKeyId", lastValue);
                                whereQUery = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} >= @maxKeyId ", _query.SQLConnectionInfo.TableName, _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), (limit == -1 ? "" : ""), customSelectColumn);
                            } else {
                                // Here a string last value is parsed back to DateTime with the
                                // exact format. A mismatch throws FormatException, which the catch
                                // below reports and rethrows.
                                if (_query.LastOrderValue.GetType() == typeof(string)) {
                                    lastValue = !_query.InsertAndUpdateInfo.IsCurrentDate ?
                                        DateTime.ParseExact(_query.LastOrderValue.ToString(), dateTimeFormat, CultureInfo.InvariantCulture) : DateTime.Now.Date;
                                } else {
                                    lastValue = _query.LastOrderValue;
                                }
                                dicQueryParams.Add("@maxKeyId", lastValue);
                                // The operator is ">" when the format has seconds ("ss"),
                                // otherwise ">=". For example, "yyyy-MM-dd" gives ">=", so rows
                                // from the last day are read again, while "yyyy-MM-dd HH:mm:ss"
                                // gives ">".
                                whereQUery = string.Format(@"SELECT {2} {4} FROM {0} 
                        WHERE {1} >{3} @maxKeyId 
                        {5}", _query.SQLConnectionInfo.TableName, orderColumn, (limit == -1 ? "" : ""), (dateTimeFormat.Contains("ss") ? "" : "="), customSelectColumn, limit != -1 ? "" : "ORDER BY " + orderColumn);
                            }

                        }
                    } else {
                        // For non-string columns, a DateTime bound becomes today's date when
                        // IsCurrentDate is set. Otherwise it is truncated to midnight when
                        // IsOrderByStartDay is set, or kept as stored. Other types are bound
                        // unchanged.
                        if (_query.LastOrderValue.GetType() == typeof(DateTime)) {
                            dicQueryParams.Add("@maxKeyId", !_query.InsertAndUpdateInfo.IsCurrentDate ?
                                (!_query.InsertAndUpdateInfo.IsOrderByStartDay ? _query.LastOrderValue : ((DateTime) _query.LastOrderValue).Date) : DateTime.Now.Date);
                        } else {
                            dicQueryParams.Add("@maxKeyId", _query.LastOrderValue);
                        }
                        // A column name that already contains a dot goes through GetASColumnName
                        // without a table prefix. Other names are written as table.column in both
                        // the WHERE and the ORDER BY.
                        if (_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName.Contains(".")) {
                            whereQUery = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} {4} @maxKeyId 
                        ORDER BY {1}", _query.SQLConnectionInfo.TableName, _query.SQLConnectionInfo.GetASColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), (limit == -1 ? "" : ""), customSelectColumn, _query.InsertAndUpdateInfo.GetOrderOperatorString());
                        } else
                            whereQUery = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {0}.{1} {4} @maxKeyId 
                        ORDER BY {0}.{1}", _query.SQLConnectionInfo.TableName, _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), (limit == -1 ? "" : ""), customSelectColumn, _query.InsertAndUpdateInfo.GetOrderOperatorString());
                    }
                } else {
                    // Without an order bound there is no WHERE, so every row is read, subject only
                    // to the limit and any custom condition merged below.
                    whereQUery = string.Format("SELECT {1} FROM {0}", _query.SQLConnectionInfo.TableName, customSelectColumn);
                }

                if (!string.IsNullOrEmpty(customQueryFilter)) {
                    // Placeholders become quoted ISO 8601 ("o") strings converted to UTC. [date]
                    // and [fromDate] both give local midnight, and [toDate] gives 23:59:59 of the
                    // local day.
                    string customWhereQuery = customQueryFilter.TrimStart()
                        .Replace("[now]", "'" + DateTime.Now.ToUniversalTime().ToString("o") + "'")
                        .Replace("[date]", "'" + DateTime.Now.Date.ToUniversalTime().ToString("o") + "'")
                        .Replace("[fromDate]", "'" + DateTime.Now.Date.ToUniversalTime().ToString("o") + "'")
                        .Replace("[toDate]", "'" + DateTime.Now.Date.AddDays(1).AddSeconds(-1).ToUniversalTime().ToString("o") + "'");

                    // A custom SELECT is replaced again here so that its placeholders are filled.
                    // Text containing "JOIN " goes through the join-aware merge. A built query
                    // that already has " WHERE " takes the condition inside that WHERE.
                    if (hasSqlQueryCustom) {
                        whereQUery = customWhereQuery;
                    } else if (customWhereQuery.ToUpper().Contains("JOIN ")) {
                        whereQUery = AppendCustomWhereQuery(whereQUery, customWhereQuery, true);
                    } else if (whereQUery.Contains(" WHERE ")) {
                        whereQUery = AppendCustomWhereQuery(whereQUery, customWhereQuery);
                    } else {
                        // With no WHERE in the built query, a leading "OR " and then a leading
                        // "AND " are stripped. For example, "AND x=1" becomes "x=1" and the query
                        // ends in " WHERE x=1". Text that already contains its own WHERE is
                        // appended after a space.
                        if (customWhereQuery.ToUpper().StartsWith("OR ")) {
                            customWhereQuery = customWhereQuery.Substring(3);
                        }
                        if (customWhereQuery.ToUpper().StartsWith("AND ")) {
                            customWhereQuery = customWhereQuery.Substring(4);
                        }
                        if (customWhereQuery.ToUpper().Contains("WHERE ")) {
                            whereQUery = whereQUery + " " + customWhereQuery;
                        } else {
                            whereQUery = whereQUery + " WHERE " + customWhereQuery;
                        }
                    }
                }

                // The finished text goes through GetFormatOrderValue before it is logged or run.
                whereQUery = _query.SQLConnectionInfo.GetFormatOrderValue(_query, whereQUery);

                // Only the logged copy has each parameter name replaced by its value's text. The
                // executed query keeps @maxKeyId as a real parameter.
                string clearLogQuery = string.Copy(whereQUery);
                if (dicQueryParams != null) {
                    foreach (KeyValuePair<string, object> item in dicQueryParams) {
                        clearLogQuery = clearLogQuery.Replace(item.Key, item.Value.ToString());
                    }
                }
                _query.AddLog(LogItem.Info("Execute command: " + clearLogQuery));
                // Each key is added only if absent, so an existing "sqlQuery" or parameter entry
                // in the trigger data is not overwritten.
                if (_isNeedGetTriggerData) {
                    if (_triggerData == null) {
                        _triggerData = new ExecTriggerData();
                        _triggerData.ResponseDatas = new Dictionary<string, object>();
                    }

                    if (!_triggerData.ResponseDatas.ContainsKey("sqlQuery")) {
                        _triggerData.ResponseDatas.Add("sqlQuery", whereQUery);
                    }
                    if (dicQueryParams != null) {
                        foreach (KeyValuePair<string, object> item in dicQueryParams) {
                            if (!_triggerData.ResponseDatas.ContainsKey(item.Key)) {
                                _triggerData.ResponseDatas.Add(item.Key, item.Value);
                            }

                        }
                    }
                }
                List<RowInfo> dataRows = null;
                // The column manager is released and rebuilt for every fetch. The row factories
                // below use the new instance, so it must exist before the helper is called.
                if (_columnDataManager != null) {
                    ReleaseColumnDataObj();
                }
                _columnDataManager = new ColumnDataManager(_query, selectColumnNames);

                // The server type selects the helper. Each helper gets a factory that turns the
                // current reader row into a RowInfo. Any other server type leaves dataRows null,
                // so the method returns null.
                if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer) {
                    dataRows = SQLServerHelper.GetData<RowInfo>(this, _query.SQLConnectionInfo, whereQUery, callback,
                        (System.Data.SqlClient.SqlDataReader reader, int rowIndex) => RowInfoHelper.Create(reader, _query, rowIndex, _columnDataManager),
                        limit, dicQueryParams);
                } else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL) {
                    dataRows = MySQLHelper.GetData<RowInfo>(this, _query.SQLConnectionInfo, whereQUery, callback,
                        (MySql.Data.MySqlClient.MySqlDataReader reader, int rowIndex) => RowInfoHelper.Create(reader, _query, rowIndex, _columnDataManager),
                        limit, dicQueryParams);
                } else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle) {

                    dataRows = OracleServerHelper.GetData<RowInfo>(this, _query.SQLConnectionInfo, whereQUery, callback,
                        (Oracle.DataAccess.Client.OracleDataReader reader, int rowIndex) => RowInfoHelper.Create(reader, _query, rowIndex, _columnDataManager),
                        limit, dicQueryParams);
                }

                // An empty result is reported as null, not as an empty list, so callers must check
                // for null.
                if (dataRows == null || dataRows.Count == 0) {
                    return null;
                }
                dataRows = GroupSqlRowData(dataRows, limit, this);
                return dataRows;
            } catch (Exception exe) {
                _getSyncDataFailed = true;
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr) {
                    HandleTriggerCatchErr(exe, "GET_SYNC_DATA");
                } else if (_hasTriggerCatchDataErr) {
                    HandleTriggerCatchDataErr(exe, "GET_SYNC_DATA");
                }
                throw exe;
            }
        }

        /// <summary>
        /// Same guards and error reporting as the SQL path, but the filter is built as text for
        /// MongoDB and the documents are converted here rather than by a helper.
        /// </summary>
        private List<RowInfo> GetMongoDbDataNotYetSync(CustomQueryFilter customFilter, MemoryOptimizationCallback callBack) {
            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.LastOrderValue == null) {
                _query.LastOrderValue = _query.InsertAndUpdateInfo.GetStartOrderValue();
            }

            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.InsertAndUpdateInfo.OrderColumnSelected == null) {
                _getSyncDataFailed = true;
                _query.AddLog(LogItem.Error("Order column is null"));
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr) {
                    HandleTriggerCatchErr(new Exception("Order column is null"), "GET_SYNC_DATA");
                } else if (_hasTriggerCatchDataErr) {
                    HandleTriggerCatchDataErr(new Exception("Order column is null"), "GET_SYNC_DATA");
                }
                return null;
            }

            // Declared outside the try so that the finally block can close the connection on every
            // exit.
            MongoDb mongoDb = null;
            try {
                string orderColumn = GetCustomOrderColumn();
                string customSelectColumn = GetSelectColumn();

                // orderColumnValue is the sort field passed to FindAll. queryCustom is the filter
                // fragment. lastOrderValue is the text substituted for [orderValue].
                string orderColumnValue = null;
                string queryCustom = "";
                string lastOrderValue = null;

                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn) {
                    dynamic boundLimitOrderValue;
                    // Operator index 1 maps to $gte, 0 to $gt, and any other value to $eq. For
                    // example, column "seq" with last value "42" and index 0 gives "seq: {$gt:
                    // 42}". A value that cannot be parsed becomes 0.
                    if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn) {
                        if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsMongoIntegerField) {
                            boundLimitOrderValue = Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0);
                            if (_query.InsertAndUpdateInfo.AutoAddToQuery) {
                                if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1) {
                                    queryCustom = string.Format("{0}: {{$gte: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, boundLimitOrderValue);
                                } else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0) {
                                    queryCustom = string.Format("{0}: {{$gt: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, boundLimitOrderValue);
                                } else {
                                    queryCustom = string.Format("{0}: {{$eq: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, boundLimitOrderValue);
                                }
                            }
                            orderColumnValue = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                            lastOrderValue = boundLimitOrderValue.ToString();
                        } else {
                            Type lastOrderType = _query.LastOrderValue.GetType();
                            // A DateTime bound is converted to UTC, or is today's local midnight
                            // in UTC when IsCurrentDate is set. It is embedded as new Date('...')
                            // in round-trip format.
                            if (lastOrderType == typeof(DateTime)) {
                                DateTime boundLimitDate = (!_query.InsertAndUpdateInfo.IsCurrentDate ?
                                        ((DateTime) _query.LastOrderValue).ToUniversalTime() : DateTime.Now.Date.ToUniversalTime());
                                if (_query.InsertAndUpdateInfo.AutoAddToQuery) {
                                    if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1) {
                                        queryCustom = string.Format("{0}: {{$gte: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, boundLimitDate.ToString("o"));
                                    } else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0) {
                                        queryCustom = string.Format("{0}: {{$gt: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, boundLimitDate.ToString("o"));
                                    } else {
                                        queryCustom = string.Format("{0}: {{$eq: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, boundLimitDate.ToString("o"));
                                    }
                                }
                                lastOrderValue = boundLimitDate.ToString("o");
                            } else {
                                // Any other string value is matched with $eq in single quotes,
                                // whatever operator index is selected.
                                dynamic boundLimitString = _query.LastOrderValue;
                                if (_query.InsertAndUpdateInfo.AutoAddToQuery) {
                                    queryCustom = string.Format("{0}: {{$eq: '{1}'}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, boundLimitString);
                                }
                                lastOrderValue = boundLimitString.ToString();
                            }
                            orderColumnValue = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                        }
                    } else {
                        // Same DateTime handling as the string-column branch, with the added
                        // IsOrderByStartDay truncation to midnight before the UTC conversion.
                        if (_query.LastOrderValue.GetType() == typeof(DateTime)) {
                            DateTime boundLimitDate = (!_query.InsertAndUpdateInfo.IsCurrentDate ?
                                (!_query.InsertAndUpdateInfo.IsOrderByStartDay ? ((DateTime) _query.LastOrderValue).ToUniversalTime() : ((DateTime) _query.LastOrderValue).Date.ToUniversalTime())
                                :
                                DateTime.Now.Date.ToUniversalTime());
                            if (_query.InsertAndUpdateInfo.AutoAddToQuery) {
                                if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1) {
                                    queryCustom = string.Format("{0}: {{$gte: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, boundLimitDate.ToString("o"));
                                } else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0) {
                                    queryCustom = string.Format("{0}: {{$gt: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, boundLimitDate.ToString("o"));
                                } else {
                                    queryCustom = string.Format("{0}: {{$eq: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, boundLimitDate.ToString("o"));
                                }
                            }
                            orderColumnValue = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                            lastOrderValue = boundLimitDate.ToString("o");
                        } else {
                            // A value that is not a number leaves the order condition, sort
                            // column and last value unset, so no order condition is applied.
                            if (TryGetNumericLastOrderValue(out var intLastValue)) {
                                if (_query.InsertAndUpdateInfo.AutoAddToQuery) {
                                    if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1) {
                                        queryCustom = string.Format("{0}: {{$gte: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, intLastValue);
                                    } else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0) {
                                        queryCustom = string.Format("{0}: {{$gt: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, intLastValue);
                                    } else {
                                        queryCustom = string.Format("{0}: {{$eq: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, intLastValue);
                                    }
                                }

                                orderColumnValue = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                                lastOrderValue = intLastValue.ToString();
                            }
                        }
                    }
                }

                // Without AutoAddToQuery, no sort field is sent. The filter becomes the
                // "[orderValue]" marker whenever a last value was computed, so the custom query
                // decides where that value goes.
                if (orderColumnValue != null && !_query.InsertAndUpdateInfo.AutoAddToQuery) {
                    orderColumnValue = null;
                }
                if (!_query.InsertAndUpdateInfo.AutoAddToQuery && lastOrderValue != null) {
                    queryCustom = "[orderValue]";
                }

                // The same override rule as the SQL path: a non-blank CustomQuery on the argument
                // replaces the configured text.
                string customWhereQuery = _query.InsertAndUpdateInfo.CustomWhereQuery;
                if (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomQuery)) {
                    customWhereQuery = customFilter.CustomQuery;
                }

                if (!string.IsNullOrEmpty(customWhereQuery)) {
                    string trimCustomQuery = customWhereQuery.Trim();
                    if (queryCustom.Length > 0) {
                        // For example, the custom text "{seq: {$gt: [orderValue]}}" with last
                        // value 42 becomes "{seq: {$gt: 42}}", and that becomes the whole filter.
                        if (trimCustomQuery.Contains("[orderValue]")) {
                            if (lastOrderValue != null) {
                                trimCustomQuery = trimCustomQuery.Replace("[orderValue]", lastOrderValue);
                                queryCustom = trimCustomQuery;
                            }

                        } else if (_query.InsertAndUpdateInfo.AutoAddToQuery && trimCustomQuery.Contains("$match")) {
                            // Braces are counted from the first "$match". The condition goes in
                            // when the brace that closes that object is reached. It is inserted
                            // directly before that brace, so "{$match: {a: 1}}" becomes
                            // "{$match: {a: 1, <order condition>}}".
                            int indexMatchBegin = trimCustomQuery.IndexOf("$match") + "$match".Length;
                            // countTag is the brace depth from the first "$match". Depth 0 after a
                            // closing brace means the object that $match opened is closed.
                            int countTag = 0;
                            for (int i = indexMatchBegin; i < trimCustomQuery.Length; i++) {
                                if (trimCustomQuery[i] == '{') {
                                    countTag++;
                                } else if (trimCustomQuery[i] == '}') {
                                    countTag--;
                                    if (countTag == 0) {
                                        trimCustomQuery = trimCustomQuery.Insert(i, ", " + queryCustom);
                                        queryCustom = trimCustomQuery;
                                        break;
                                    }
                                }
                            }
                        } else if (_query.InsertAndUpdateInfo.AutoAddToQuery && trimCustomQuery.EndsWith("}")) {
                            trimCustomQuery = trimCustomQuery.Substring(0, trimCustomQuery.Length - 1);
                            trimCustomQuery = trimCustomQuery + ", " + queryCustom;
                            queryCustom = trimCustomQuery + "}";
                        } else if (_query.InsertAndUpdateInfo.AutoAddToQuery && trimCustomQuery.EndsWith("]")) {
                            trimCustomQuery = trimCustomQuery.Substring(0, trimCustomQuery.Length - 1);
                            trimCustomQuery = trimCustomQuery + ", {" + queryCustom + "}";
                            queryCustom = trimCustomQuery + "]";
                        } else if (_query.InsertAndUpdateInfo.AutoAddToQuery) {
                            // With AutoAddToQuery on, custom text of any other shape cannot take
                            // the condition. The error is caught, reported and rethrown below.
                            throw new Exception("Error custom query: " + trimCustomQuery);
                        } else {
                            // Without AutoAddToQuery, custom text lacking [orderValue] is used
                            // unchanged, so no order bound is applied.
                            queryCustom = trimCustomQuery;
                        }
                    } else {
                        queryCustom = trimCustomQuery;
                    }
                } else if (_query.InsertAndUpdateInfo.AutoAddToQuery && queryCustom.Length > 0) {
                    // With no custom text, the fragment alone is wrapped in braces, for example
                    // "{seq: {$gt: 42}}". Without AutoAddToQuery the "[orderValue]" marker is
                    // dropped here and the filter is empty.
                    queryCustom = "{" + queryCustom + "}";
                } else {
                    queryCustom = "";
                }

                // Unlike the SQL path, the dates here are not quoted and [date] is left as it is.
                queryCustom = FormatCustomQueryFilter(queryCustom);
                // The trigger data object is created here, but the MongoDB path records no query
                // or parameters in it.
                if (_isNeedGetTriggerData && _triggerData == null) {
                    _triggerData = new ExecTriggerData();
                }

                if (queryCustom.Length > 0) {
                    _query.AddLog(LogItem.Info("Execute command: " + queryCustom));
                }

                mongoDb = MongoDbHelper.ConnectMongoDb(_query.SQLConnectionInfo, _query);
                MongoDbCollection collection = mongoDb.GetCollection(_query.SQLConnectionInfo.TableName);
                // An empty filter is passed as null. The sort field is null unless AutoAddToQuery
                // set one.
                List<BsonDocument> docs = collection.FindAll(this, (queryCustom.Length > 0 ? queryCustom : null), orderColumnValue);
                // A stop during the fetch gives an empty list, not null, which is different from
                // the no-documents case.
                if (!_isRunning) {
                    return new List<RowInfo>();
                }
                int rowIndex = 1;
                int totalRows = docs.Count;
                List<RowInfo> dataRows = new List<RowInfo>();
                object lockCs = new object();
                List<Task> tasks = new List<Task>();
                if (_columnDataManager != null) {
                    ReleaseColumnDataObj();
                }
                _columnDataManager = new ColumnDataManager(_query, selectColumnNames);
                // In callback mode rows are streamed instead of collected. When beforeSync returns
                // false, nothing is converted. Each converted row is passed to syncItem and then
                // released. afterSync gets the number of rows passed on. This mode always returns
                // null.
                if (callBack != null) {
                    if (!callBack.beforeSync(true, docs.Count > 0)) {
                        return null;
                    }
                    foreach (BsonDocument doc in docs) {
                        RowInfo rowInfo = RowInfoHelper.Create(doc, _query, rowIndex, _columnDataManager);
                        if (rowInfo != null) {
                            // _RowId counts only the rows that were created, so documents skipped
                            // as null leave no gaps in the numbering.
                            rowInfo._RowId = (uint) (rowIndex - 1);
                            _query.UpdateQueryStatusText(string.Format("Syncing item {0}...", rowIndex));
                            callBack.syncItem(rowInfo);
                            rowIndex++;
                            ReleaseRowInfo(rowInfo);
                            rowInfo = null;
                        }
                        if (!_isRunning) {
                            break;
                        }
                    }
                    callBack.afterSync(rowIndex - 1);
                    return null;
                }

                // The documents are split over ten tasks, and the last task takes the remainder.
                // For example, 25 documents give 2 per task: tasks 0 to 8 cover 0 to 17 and task 9
                // covers 18 to 24. With fewer than 10 documents, every task but the last has an
                // empty range.
                int numOfTask = 10;
                int oneTaskNumberOfItems = totalRows / numOfTask;
                for (int j = 0; j < numOfTask; j++) {
                    // These are declared inside the loop, so each task's lambda captures its own
                    // range.
                    int startIndex = j * oneTaskNumberOfItems;
                    int endIndex = (j == numOfTask - 1 ? totalRows : startIndex + (oneTaskNumberOfItems));
                    tasks.Add(Task.Run(() => {
                        // Only tasks whose range starts at 0 write the progress text.
                        bool isFirstTask = (startIndex == 0);
                        for (int d = startIndex; d < endIndex; d++) {
                            if (!_isRunning) {
                                break;
                            }
                            BsonDocument doc = null;
                            lock (lockCs) {
                                doc = docs[d];
                            }
                            RowInfo rowInfo = RowInfoHelper.Create(doc, _query, rowIndex, _columnDataManager);
                            if (rowInfo != null) {
                                // _RowId keeps the document position d, so the original order can
                                // be restored after the tasks finish in any order.
                                rowInfo._RowId = (uint) d;
                                lock (lockCs) {
                                    dataRows.Add(rowInfo);
                                    rowIndex++;
                                }

                            }
                            if (isFirstTask) {
                                _query.UpdateQueryStatusText(string.Format("Parse data {0}/{1}...",
                                    rowIndex, totalRows));
                            }
                        }
                    }));
                }

                // Blocks until every task ends. An exception thrown in a task arrives as an
                // AggregateException and is handled by the catch below.
                Task.WhenAll(tasks).Wait();
                if (dataRows == null || dataRows.Count == 0) {
                    return null;
                }
                // Sorting by _RowId restores document order. _RowId is then reset to 0 on every
                // row before grouping with no limit (-1).
                dataRows = dataRows.OrderBy(x => x._RowId).ToList();
                Parallel.ForEach(dataRows, x => { x._RowId = 0; });

                dataRows = GroupSqlRowData(dataRows, -1, this);
                return dataRows;
            } catch (Exception exe) {
                _getSyncDataFailed = true;
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr) {
                    HandleTriggerCatchErr(exe, "GET_SYNC_DATA");
                } else if (_hasTriggerCatchDataErr) {
                    HandleTriggerCatchDataErr(exe, "GET_SYNC_DATA");
                }
                throw exe;
            } finally {
                // Runs on every exit, including early returns and rethrown errors, so the
                // connection is force-closed each time.
                if (mongoDb != null) {
                    mongoDb.CloseForce();
                }
            }
        }

        /// <summary>
        /// The last order value as invariant number text (any size, with decimals); false when
        /// it is not a number.
        /// </summary>
        private bool TryGetNumericLastOrderValue(out string value) {
            // The invariant culture keeps a value such as 1.5 from turning into "1,5" before
            // parsing. NumberStyles.Float accepts exponents, so "1E3" becomes "1000".
            bool isNumber = decimal.TryParse(Convert.ToString(_query.LastOrderValue, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var number);
            value = isNumber ? number.ToString(CultureInfo.InvariantCulture) : null;
            return isNumber;
        }

        /// <summary>
        /// Places custom SQL into the last uppercase " WHERE " of the query. AND conditions are put
        /// first after WHERE, OR conditions go just before ORDER BY or at the end, and JOIN text
        /// goes before WHERE. A query with no " WHERE " gets the text appended after a space.
        /// </summary>
        private string AppendCustomWhereQuery(string query, string customWhereQuery, bool hasJoin = false) {
            int indexWhere = query.LastIndexOf(" WHERE ");
            if (indexWhere == -1) {
                query = query + " " + customWhereQuery;
            } else {
                // 7 is the length of " WHERE ", so indexWhere now points just after it. If WHERE
                // ends the query, nothing is inserted.
                indexWhere = indexWhere + 7;
                if (indexWhere < query.Length) {
                    // For example, query "SELECT * FROM T WHERE T.id >= @maxKeyId ORDER BY T.id"
                    // with custom "JOIN U ON U.k=T.k WHERE U.x=1" becomes "SELECT * FROM T JOIN U
                    // ON U.k=T.k  WHERE U.x=1 AND T.id >= @maxKeyId ORDER BY T.id".
                    if (hasJoin) {
                        int indexWhereCustom = customWhereQuery.ToUpper().LastIndexOf("WHERE ");
                        if (indexWhereCustom == -1) {
                            query = query.Insert(indexWhere - 7, customWhereQuery);
                        } else {
                            string strJoinCustomPart = customWhereQuery.Substring(0, indexWhereCustom);
                            // Every "WHERE " in the condition part is replaced by a space, in any
                            // case, before it is trimmed.
                            string strWhereQuery = Regex.Replace(customWhereQuery.Substring(indexWhereCustom), "WHERE ", " ", RegexOptions.IgnoreCase).Trim();
                            query = query.Insert(indexWhere - 7, strJoinCustomPart);
                            // Inserting the join text shifted the positions, so the WHERE position
                            // is found again before the condition is placed.
                            indexWhere = query.LastIndexOf(" WHERE ") + 7;
                            // An OR condition cannot go first with AND, so it goes just before
                            // ORDER BY, or at the end when the query has no ORDER BY.
                            if (strWhereQuery.ToUpper().StartsWith("OR ")) {
                                int indexOrderBy = query.IndexOf("ORDER BY", indexWhere);
                                if (indexOrderBy == -1) {
                                    query = query + " " + strWhereQuery;
                                } else {
                                    query = query.Insert(indexOrderBy - 1, " " + strWhereQuery);
                                }
                            } else {
                                query = query.Insert(indexWhere, strWhereQuery + " AND ");
                            }
                        }
                    } else if (customWhereQuery.ToUpper().Contains("WHERE ")) {
                        // Without a join, every "WHERE " in the custom text is replaced by a
                        // space, and the condition goes first, joined with AND.
                        query = query.Insert(indexWhere, Regex.Replace(customWhereQuery, "WHERE ", " ", RegexOptions.IgnoreCase) + " AND ");
                    } else if (customWhereQuery.ToUpper().StartsWith("OR ")) {
                        int indexOrderBy = query.IndexOf("ORDER BY", indexWhere);
                        if (indexOrderBy == -1) {
                            query = query + " " + customWhereQuery;
                        } else {
                            query = query.Insert(indexOrderBy - 1, " " + customWhereQuery);
                        }
                    } else {
                        // For example, "AND x=1" with "... WHERE T.id >= @maxKeyId ORDER BY T.id"
                        // gives "... WHERE x=1 AND T.id >= @maxKeyId ORDER BY T.id".
                        if (customWhereQuery.ToUpper().StartsWith("AND ")) {
                            customWhereQuery = customWhereQuery.Substring(4);
                        }
                        query = query.Insert(indexWhere, customWhereQuery + " AND ");
                    }
                }
            }
            return query;
        }

        /// <summary>
        /// Fills [now], [fromDate] and [toDate] with unquoted UTC round-trip strings, because
        /// MongoDB filters carry their own quotes, for example inside new Date('...'). Any other
        /// placeholder is left unchanged.
        /// </summary>
        private string FormatCustomQueryFilter(string query) {
            query = query.Replace("[now]", DateTime.Now.ToUniversalTime().ToString("o"))
                        .Replace("[fromDate]", DateTime.Now.Date.ToUniversalTime().ToString("o"))
                        .Replace("[toDate]", DateTime.Now.Date.AddDays(1).AddSeconds(-1).ToUniversalTime().ToString("o"));
            return query;
        }
        #endregion
    }
}
