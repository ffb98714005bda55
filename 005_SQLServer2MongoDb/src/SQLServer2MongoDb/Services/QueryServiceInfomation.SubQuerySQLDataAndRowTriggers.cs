/*
 * Loads the rows of a sub query from SQL Server, MySQL or Oracle for one converter column of a
 * parent query, and prepares each row's MongoDB values before and after it is written.
 * LoadAllSubQuerySQLData builds an incremental SELECT from the last order value and splices in the
 * custom where clause, with parent-row values bound through BindCustomWhereColumn. It runs the SQL
 * through the helper for the server type and folds the rows into groups with GroupSqlRowData,
 * which finds its key columns through GetReferencesOneToManyConvert. Results are cached per column
 * and run session in _columnSQLDataDict and _columnSessionIdDict. GetMongoDataValueBefore closes
 * the loop: it stores the current row in _parentSQLData and starts the sub query, which reads that
 * row back to fill its where clause.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using static SQLServer2MongoDb.Base.Global;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using MongoDB.Bson;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Globalization;
using MongoDB.Driver;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Interfaces;
using MySql.Data.MySqlClient;
using Oracle.DataAccess.Client;
using static MongoDB.Driver.WriteConcern;
using static SQLServer2MongoDb.Util.CSharpScriptEngine;
using System.Collections.Concurrent;
using SQLServer2MongoDb.Database;
using static SQLServer2MongoDb.Services.QueryServiceInfomation;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        #region process query data select from SQLServer
        /// <summary>
        /// Returns the sub query rows for columnInfo. It reuses the cached list when this column
        /// was last loaded in the same run session, and otherwise queries the source database. A
        /// null or empty result throws. Rows are cached only when no parent column value was bound
        /// into the custom where clause, because such rows depend on the current parent row.
        /// </summary>
        private List<RowInfo> LoadAllSubQuerySQLData(MappingColumnInfo columnInfo, Guid runSubQuerySessionId, QueryServiceInfomation parentQuery)
        {
            bool reloadSampleSqlData = false;
            // Seeding Guid.Empty lets the session comparison below run on the first call, where
            // any non-empty session id differs and forces a load.
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, Guid.Empty);
            }

            // Reload when the session changed or nothing is cached. The session can match with no
            // cached rows when the previous load bound parent values and skipped the cache.
            if (_columnSessionIdDict[columnInfo.SelectedFieldItemText] != runSubQuerySessionId || !_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
                reloadSampleSqlData = true;

            if (!reloadSampleSqlData)
            {
                return _columnSQLDataDict[columnInfo.SelectedFieldItemText];
            }

            string selectColumn = GetSelectColumn();
            // A null orderByColumn means there is no custom order column, which selects the
            // mapped-column SQL forms below.
            string orderByColumn = GetCustomOrderColumn();

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // limit stays -1 throughout this method, so every ORDER BY is emitted and
            // GroupSqlRowData drops no group.
            int limit = -1;
            string sql = null;
            // With no order column, or for a Data query, every row of the table is selected with
            // no @maxKeyId filter.
            if (_query.InsertAndUpdateInfo.IsNoneOrderColumn || _query.Query.QueryType == QueryTypeEnum.Data)
            {
                sql = string.Format(@"SELECT {1} FROM {0}", _query.SQLConnectionInfo.TableName, selectColumn);
            }
            else if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn)
            {
                // For a string column holding integers, a string last value is passed as is; any
                // other value is parsed to int, with 0 as the fallback.
                if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsMongoIntegerField)
                {
                    object lastOrderValue1;
                    object lastOrderValue2;

                    if (orderByColumn == null)
                    {
                        if (_query.LastOrderValue.GetType() == typeof(string))
                        {
                            lastOrderValue1 = _query.LastOrderValue;
                        }
                        else
                        {
                            lastOrderValue1 = Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0);
                        }
                        parameters.Add("@maxKeyId", lastOrderValue1);
                        // Without a custom order column, the mapped column is quoted for the
                        // server by GetSyntaxColumnName and compared with >=, so the row at the
                        // last value is read again. No ORDER BY is added.
                        sql = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} >= @maxKeyId ", _query.SQLConnectionInfo.TableName,
                            _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), limit == -1 ? "" : "", selectColumn);
                    }
                    else
                    {
                        if (_query.LastOrderValue.GetType() == typeof(string))
                        {
                            lastOrderValue2 = _query.LastOrderValue;
                        }
                        else
                        {
                            lastOrderValue2 = Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0);
                        }
                        parameters.Add("@maxKeyId", lastOrderValue2);
                        // With a custom order column, both the filter and the sort use it, with a
                        // strict > against the last value.
                        sql = string.Format(@"SELECT {2} {4} FROM {0} 
                        WHERE {1} > @maxKeyId 
                        {5}", _query.SQLConnectionInfo.TableName, orderByColumn,
                            limit == -1 ? "" : "", "", selectColumn,
                            limit != -1 ? "" : "ORDER BY " + orderByColumn);
                    }
                }
                else
                {
                    // For a string column holding dates, the converter's format decides how the
                    // last value is turned into text or into a DateTime.
                    string dateTimeFormat;
                    if (orderByColumn == null)
                    {
                        dateTimeFormat = FindDateTimeFormatFromConverter();
                        object lastOrderValue;
                        // A DateTime last value is sent as text in the converter format, replaced
                        // by today's date when IsCurrentDate is set. Any other value is sent
                        // unchanged.
                        if (_query.LastOrderValue.GetType() == typeof(DateTime))
                            lastOrderValue = (_query.InsertAndUpdateInfo.IsCurrentDate ? DateTime.Now.Date : (DateTime)_query.LastOrderValue).ToString(dateTimeFormat);
                        else lastOrderValue = _query.LastOrderValue;
                        parameters.Add("@maxKeyId", lastOrderValue);
                        sql = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} >= @maxKeyId ", _query.SQLConnectionInfo.TableName,
                             _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), limit == -1 ? "" : "", selectColumn);
                    }
                    else
                    {
                        object lastOrderValue;
                        dateTimeFormat = FindDateTimeFormatFromConverter();
                        // A string last value is parsed with the exact converter format and the
                        // invariant culture, so text that does not match the format throws
                        // FormatException. IsCurrentDate skips the parse and uses today at
                        // midnight.
                        if (_query.LastOrderValue.GetType() == typeof(string))
                        {
                            if (_query.InsertAndUpdateInfo.IsCurrentDate)
                            {
                                lastOrderValue = DateTime.Now.Date;
                            }
                            else
                            {
                                lastOrderValue = DateTime.ParseExact(_query.LastOrderValue.ToString(), dateTimeFormat, CultureInfo.InvariantCulture);
                            }
                        }
                        else
                        {
                            lastOrderValue = _query.LastOrderValue;
                        }
                        parameters.Add("@maxKeyId", lastOrderValue);
                        // The operator is > when the format contains seconds (ss) and >=
                        // otherwise. With yyyy-MM-dd HH:mm:ss only rows after the last second are
                        // read; with yyyy-MM-dd the whole last day is read again.
                        sql = string.Format(@"SELECT {2} {4} FROM {0} 
                        WHERE {1} >{3} @maxKeyId 
                        {5}", _query.SQLConnectionInfo.TableName, orderByColumn,
                             limit == -1 ? "" : "", dateTimeFormat.Contains("ss") ? "" : "=", selectColumn,
                                        limit != -1 ? "" : "ORDER BY " + orderByColumn);
                    }
                }
            }
            else
            {
                // For a non-string order column, a DateTime last value becomes today at midnight
                // with IsCurrentDate, the start of its own day with IsOrderByStartDay, or stays as
                // is. The operator comes from GetOrderOperatorString, and rows are sorted by the
                // column.
                if (_query.LastOrderValue.GetType() == typeof(DateTime))
                {
                    parameters.Add("@maxKeyId", _query.InsertAndUpdateInfo.IsCurrentDate ? DateTime.Now.Date :
                        _query.InsertAndUpdateInfo.IsOrderByStartDay ? ((DateTime)_query.LastOrderValue).Date : (DateTime)_query.LastOrderValue);
                }
                else
                    parameters.Add("@maxKeyId", _query.LastOrderValue);
                sql = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} {4} @maxKeyId 
                        ORDER BY {1}", _query.SQLConnectionInfo.TableName,
    _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), limit == -1 ? "" : "", selectColumn,
    _query.InsertAndUpdateInfo.GetOrderOperatorString());
            }

            #region add custom where condition
            // Stays true only while no parent column value is bound into the where clause; it
            // gates caching below.
            bool isSampleSQLDataIdMatch = true;
            if (_query.InsertAndUpdateInfo.CustomWhereQuery != null && _query.InsertAndUpdateInfo.CustomWhereQuery.Trim().Length > 0)
            {
                string customWhereQuery = string.Copy(_query.InsertAndUpdateInfo.CustomWhereQuery);
                bool foundFirstColumnRelated = false;
                // A parent row column is bound when it has a non-null value and its bracketed
                // name, such as [CustomerId], appears in the clause. Columns with a null value are
                // left in the text as written.
                foreach (var rowColumn in parentQuery._parentSQLData.ColumnDatas)
                {
                    if (rowColumn.SQLDataValue != null)
                    {
                        string columnName = string.Format("[{0}]", rowColumn.D.SQLColumnName);
                        //where condition change depending column data
                        if (customWhereQuery.Contains(columnName))
                        {
                            customWhereQuery = BindCustomWhereColumn(customWhereQuery, columnName, rowColumn.SQLDataValue, parameters);
                            isSampleSQLDataIdMatch = false;
                            foundFirstColumnRelated = true;
                        }
                    }
                }
                // The clause is applied only when it referenced a parent column or the reference
                // is OneToMany; otherwise the base query runs without it.
                if (foundFirstColumnRelated || columnInfo.ConverterFunction.ReferencesType == ReferencesTypeEnum.OneToMany)
                {
                    customWhereQuery = customWhereQuery.TrimStart();
                    // A clause containing JOIN is appended after the whole statement, behind any
                    // WHERE or ORDER BY already there.
                    if (customWhereQuery.ToUpper().Contains("JOIN "))
                    {
                        sql = sql + " " + customWhereQuery;
                    }
                    else if (sql.Contains(" WHERE "))
                    {
                        // whereIndex points just past " WHERE " (7 characters), so a condition
                        // inserted there comes before the order condition.
                        int whereIndex = sql.LastIndexOf(" WHERE ") + 7;
                        if (whereIndex < sql.Length)
                        {
                            // A clause with its own WHERE loses that keyword and is ANDed in
                            // front. An OR clause is handled separately. Any other clause, minus a
                            // leading AND, is also ANDed in front.
                            if (customWhereQuery.ToUpper().Contains("WHERE "))
                            {
                                // Example: base "... WHERE [Seq] > @maxKeyId ORDER BY [Seq]" with
                                // "WHERE ParentId = @whereValue1" gives "... WHERE  ParentId =
                                // @whereValue1 AND [Seq] > @maxKeyId ORDER BY [Seq]".
                                sql = sql.Insert(whereIndex, System.Text.RegularExpressions.Regex.Replace(customWhereQuery, "WHERE ", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase) + " AND ");
                            }
                            else if (customWhereQuery.ToUpper().StartsWith("OR "))
                            {
                                // An OR condition goes before ORDER BY, or at the end when there
                                // is none, so it is ORed with the existing filter instead of being
                                // ANDed.
                                int orderByIndex = sql.IndexOf("ORDER BY", whereIndex);
                                if (orderByIndex == -1)
                                    sql = sql + " " + customWhereQuery;
                                else
                                    sql = sql.Insert(orderByIndex - 1, " " + customWhereQuery);
                            }
                            else sql = sql.Insert(whereIndex, (customWhereQuery.ToUpper().StartsWith("AND ") ? customWhereQuery.Substring(4) : customWhereQuery) + " AND ");
                        }
                    }
                    else
                    {
                        // With no WHERE in the base query (the plain SELECT form), a leading OR or
                        // AND is dropped, and WHERE is added unless the clause already contains
                        // one.
                        if (customWhereQuery.ToUpper().StartsWith("OR "))
                            customWhereQuery = customWhereQuery.Substring(3);
                        if (customWhereQuery.ToUpper().StartsWith("AND "))
                            customWhereQuery = customWhereQuery.Substring(4);
                        if (customWhereQuery.ToUpper().Contains("WHERE "))
                            sql = sql + " " + customWhereQuery;
                        else sql = sql + " WHERE " + customWhereQuery;
                    }
                }
            }
            #endregion
            _query.AddLog(LogItem.Info("Execute command " + sql));

            // The previous manager is released and a new one is built for this query's columns, so
            // each load starts fresh with one manager shared by every row the reader creates.
            if (_columnDataManager != null) 
                ReleaseColumnDataObj();//response for clear memory when change query
            _columnDataManager = new ColumnDataManager(_query, selectColumnNames);

            List<RowInfo> sqlRowDatas = null;
            // The helper is chosen by SQLConnectionInfo.ServerType. Each helper reads through a
            // callback that builds one RowInfo per row with the shared column manager.
            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer) {
                sqlRowDatas = Database.SQLServerHelper.GetData(parentQuery, _query.SQLConnectionInfo, sql, null,
                    (SqlDataReader reader, int rowIndex) =>
                    {
                        return RowInfoHelper.Create(reader, _query, rowIndex, _columnDataManager);
                    }, limit, parameters);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL)
            {
                sqlRowDatas = Database.MySQLHelper.GetData(parentQuery, _query.SQLConnectionInfo, sql, null,
                    (MySqlDataReader reader, int rowIndex) =>
                    {
                        return RowInfoHelper.Create(reader, _query, rowIndex, _columnDataManager);
                    }, limit, parameters);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle)
            {
                sqlRowDatas = Database.OracleServerHelper.GetData(parentQuery, _query.SQLConnectionInfo, sql, null,
                    (OracleDataReader reader, int rowIndex) =>
                    {
                        return RowInfoHelper.Create(reader, _query, rowIndex, _columnDataManager);
                    }, limit, parameters); 
            }
            // An unmatched server type also leaves sqlRowDatas null and ends up here. An empty
            // result is treated as an error, with the SQL in the message.
            if (sqlRowDatas == null || sqlRowDatas.Count == 0)
            {
                throw new Exception("Query " + sql + " return empty");
            }
            _query.AddLog(LogItem.Info(string.Format("Get successful {0} items", sqlRowDatas.Count)));


            // As a child query, rows that share foreign key values are folded into one RowInfo
            // each; see GroupSqlRowData.
            sqlRowDatas = GroupSqlRowData(sqlRowDatas, limit, parentQuery, true, columnInfo);

            // Rows bound to one parent row's values are not cached, since the next parent row
            // needs its own query.
            if (isSampleSQLDataIdMatch)
            {
                if (!_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
                    _columnSQLDataDict.Add(columnInfo.SelectedFieldItemText, sqlRowDatas);
                else
                    _columnSQLDataDict[columnInfo.SelectedFieldItemText] = sqlRowDatas;
            }

            // The session id is recorded even when the rows were not cached, which is why the
            // cache check also tests _columnSQLDataDict.
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, runSubQuerySessionId);
            else
                _columnSessionIdDict[columnInfo.SelectedFieldItemText] = runSubQuerySessionId;

            return sqlRowDatas;
        }
        private static string BindCustomWhereColumn(string whereQuery, string columnName, object value, Dictionary<string, object> parameters)
        {
            string valueParam = "@whereValue" + parameters.Count;
            string textParam = valueParam + "Text";
            var builder = new System.Text.StringBuilder();
            bool inQuote = false;
            int i = 0;
            while (i < whereQuery.Length)
            {
                if (string.CompareOrdinal(whereQuery, i, columnName, 0, columnName.Length) != 0)
                {
                    // Quote state flips on each single quote copied, so a doubled quote inside a
                    // literal flips twice and leaves the state as it was.
                    if (whereQuery[i] == '\'') inQuote = !inQuote;
                    builder.Append(whereQuery[i++]);
                    continue;
                }
                int end = i + columnName.Length;
                if (!inQuote)
                {
                    parameters[valueParam] = value;
                    builder.Append(valueParam);
                }
                else if (builder.Length > 0 && builder[builder.Length - 1] == '\'' && end < whereQuery.Length && whereQuery[end] == '\'')
                {
                    // The opening quote is removed from the output and end++ skips the closing
                    // one, so the literal becomes a parameter and scanning resumes outside quotes.
                    parameters[textParam] = Convert.ToString(value);
                    builder.Length--;
                    builder.Append(textParam);
                    inQuote = false;
                    end++;
                }
                else
                {
                    // Inside a longer literal only inlining is possible; doubling the quotes stops
                    // the value from ending the literal early.
                    builder.Append(Convert.ToString(value).Replace("'", "''"));
                }
                i = end;
            }
            return builder.ToString();
        }
        /// <summary>
        /// When the parent query links to this one through a qualifying sub query reference, rows
        /// sharing key values become one head RowInfo whose SubRowInfos hold them all; otherwise
        /// the list is returned unchanged. Rows whose first key is null are dropped. Example: keys
        /// A, A, B at indices 0 to 2 are scanned from the end. Row 2 heads B, row 1 heads A, and
        /// row 0 joins A as [row1, row0]. The reversed result is [row1 (A), row2 (B)].
        /// </summary>
        private List<RowInfo> GroupSqlRowData(List<RowInfo> rowInfos, int limit, QueryServiceInfomation pquery, bool isChild = false, MappingColumnInfo pColumnInfo = null)
        {
            GetReferencesOneToManyConvert(pquery._query, isChild, out var foreignColName1, out var foreignColName2);
            if (foreignColName1 != null)
            {
                // With a second key column, a row whose second value is non-null must match both
                // GroupValue and GroupValue2. A null second value matches on the first key only.
                bool isMainForeign = foreignColName2 != null;
                List<RowInfo> groupedSqlRowDatas = new List<RowInfo>();
                for (int i = rowInfos.Count - 1; i >= 0; i--)
                {
                    var rowInfo = rowInfos[i];
                    var foreignValue1 = rowInfo.GetSQLColumnValue(foreignColName1);
                    if (foreignValue1 != null)
                    {
                        var foreignValue2 = isMainForeign ? rowInfo.GetSQLColumnValue(foreignColName2) : null;
                        RowInfo lastRowInfoMatch = null;
                        if (isMainForeign && foreignValue2 != null)
                        {
                            lastRowInfoMatch = groupedSqlRowDatas.Find(x => x.GroupValue.Equals(foreignValue1) && object.Equals(x.GroupValue2, foreignValue2));
                        }
                        else
                        {
                            lastRowInfoMatch = groupedSqlRowDatas.Find(x => x.GroupValue.Equals(foreignValue1));
                        }

                        if (lastRowInfoMatch == null)
                        {
                            groupedSqlRowDatas.Add(rowInfo);
                            rowInfo.GroupValue = foreignValue1;
                            rowInfo.GroupValue2 = foreignValue2;
                            rowInfo.SubRowInfos = new List<RowInfo>();
                            // The head row is also the first entry of its own SubRowInfos, so
                            // every member of the group is listed there.
                            rowInfo.SubRowInfos.Add(rowInfo);
                        }
                        else lastRowInfoMatch.SubRowInfos.Add(rowInfo);
                    }
                }
                // When a limit is set and more than one group exists, the group holding the last
                // fetched row, which sits at index 0 before the reverse, is removed.
                if (limit != -1 && groupedSqlRowDatas.Count > 1) groupedSqlRowDatas.RemoveAt(0);
                groupedSqlRowDatas.Reverse();
                return groupedSqlRowDatas;
            }
            return rowInfos;
        }
        /// <summary>
        /// Finds the first column of pquery that is a checked, converter-enabled, non-OneToOne
        /// SubQuery reference with a set SubQueryId and that fits the call: ManyToOne is skipped
        /// for a child and OneToMany for a non-child. It records that sub query id in
        /// _oneToManySubQueryId. The key columns are resolved by ReferencesColumnIndex and
        /// ReferencesColumnIndex2 in this instance's _query mapping, not in pquery's.
        /// </summary>
        private void GetReferencesOneToManyConvert(QueryViewModel pquery, bool isChild, out string foreignColName1, out string foreignColName2)
        {
            foreignColName1 = null;
            foreignColName2 = null;
            // Reset on every call, so it stays empty when no column qualifies.
            _oneToManySubQueryId = Guid.Empty;
            foreach (var column in pquery.MappingInfo.MappingColumnInfos)
            {
                if (column.IsChecked
                    && column.EnableConverter
                    && column.ConverterFunction.ReferencesType != ReferencesTypeEnum.OneToOne
                    && column.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery
                    && column.ConverterFunction.SubQueryId != Guid.Empty)
                {
                    if ((isChild || column.ConverterFunction.ReferencesType != ReferencesTypeEnum.OneToMany)
                       && (!isChild || column.ConverterFunction.ReferencesType != ReferencesTypeEnum.ManyToOne))
                    {
                        _oneToManySubQueryId = column.ConverterFunction.SubQueryId;

                        MappingColumnInfo col = _query.MappingInfo.MappingColumnInfos.Find(x => x.Index == column.ConverterFunction.ReferencesColumnIndex);
                        // A missing first key column leaves both names null, so the caller skips
                        // grouping even though _oneToManySubQueryId is already set.
                        if (col == null) return;
                        foreignColName1 = col.SQLColumnName;
                        // A ReferencesColumnIndex2 of -1 means there is no second key. A second
                        // index that matches no column also leaves foreignColName2 null.
                        MappingColumnInfo col2 = column.ConverterFunction.ReferencesColumnIndex2 == -1 ?
                            null : _query.MappingInfo.MappingColumnInfos.Find(x => x.Index == column.ConverterFunction.ReferencesColumnIndex2);
                        if (col2 != null)
                            foreignColName2 = col2.SQLColumnName;
                        return;
                    }
                }
            }
        }
        #endregion

        #region process query convert SQLServer row data to SQLServerRowData object and MongoDB data  
        /// <summary>
        /// Prepares a fetched row for writing. Error rows go to the catch-all trigger handler,
        /// tagged MAPPING, when one exists, and are then skipped. The SQLServerRowData view is
        /// built when a converter needs it or for Data queries. For other queries, each checked,
        /// mapped column gets its pre-write MongoDataValue.
        /// </summary>
        private void ExecuteRowBefore(RowInfo rowInfo)
        {            
            if (rowInfo.IsError)
            {
                if (_hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(new Exception(rowInfo.ErrorMsg), "MAPPING", rowInfo);
                }
                return;
            }
            if (rowInfo.HasColumnConverter || _query.Query.QueryType == QueryTypeEnum.Data) rowInfo.InitSQLServerRowData();

            if (_query.Query.QueryType != QueryTypeEnum.Data)
            {
                foreach (var columnData in rowInfo.ColumnDatas)
                {
                    // A MappingColumnIdx of -1 marks a column with no mapping entry; such columns
                    // are not converted here.
                    var columnInfo = columnData.D.MappingColumnIdx == -1 ? null :
                     _query.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];
                    if (columnInfo != null && columnInfo.IsChecked)//sql to mongodb
                    {
                        columnData.MongoDataValue = GetMongoDataValueBefore(columnInfo, rowInfo, columnData);
                    }
                }
            }
        }
        /// <summary>
        /// Runs the same steps as ExecuteRowBefore for rows processed in parallel. Each column
        /// conversion runs under _lockMultiThread, because GetMongoDataValueBefore writes
        /// _parentSQLData and columnInfo.SubQueryMongoData, which all rows share.
        /// </summary>
        private void ExecuteRowBeforeAsync(RowInfo rowInfo)
        {
            if (rowInfo.IsError)
            {
                if (_hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(new Exception(rowInfo.ErrorMsg), "MAPPING", rowInfo);
                }
                return;
            }
            if (rowInfo.HasColumnConverter || _query.Query.QueryType == QueryTypeEnum.Data) 
                rowInfo.InitSQLServerRowData();

            if (_query.Query.QueryType != QueryTypeEnum.Data)
            {
                foreach (var columnData in rowInfo.ColumnDatas)
                {
                    var columnInfo = columnData.D.MappingColumnIdx == -1 ? null :
                     _query.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];
                    if (columnInfo != null && columnInfo.IsChecked)//sql to mongodb
                    {
                        lock (_lockMultiThread)
                        {
                            columnData.MongoDataValue = GetMongoDataValueBefore(columnInfo, rowInfo, columnData);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the value a column gets before writing. A converter not flagged UseMongoValue
        /// runs the C# script converter. For a SubQuery converter on a non-custom column, the sub
        /// query runs first and its Mongo data is passed to the script. Without a converter, the
        /// SQL value passes through unchanged. The script receives _mongoDbCollection, or else the
        /// destination server's source connection, or else null.
        /// </summary>
        private object GetMongoDataValueBefore(MappingColumnInfo columnInfo, RowInfo rowInfo, ColumnDataObj columnData)
        {
            if (columnInfo.EnableConverter && !columnInfo.ConverterFunction.UseMongoValue)
            {
                if (columnInfo.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery && !columnInfo.IsCustomColumn)
                {
                    // An unknown sub query id throws, naming the column.
                    QueryViewModel subQuery = Global.LayoutViewModel.FindQueryById(columnInfo.ConverterFunction.SubQueryId);
                    if (subQuery == null)
                        throw new Exception("Not found sub/data query for converter column " + columnInfo.SelectedFieldItemText);

                    // The sub query reads this row back as parentQuery._parentSQLData to bind its
                    // custom where clause, so it must be set before RunSubQuery.
                    _parentSQLData = rowInfo;
                    // Cleared first so that a null after the run marks a sub query that produced
                    // nothing; that case is logged and the column gets null.
                    columnInfo.SubQueryMongoData = null;
                    QueryService.Instance.RunSubQuery(subQuery, this, columnInfo, _runSessionId, selectColumnNames);
                    
                    if (columnInfo.SubQueryMongoData == null)
                    {
                        _query.AddLog(LogItem.Error("Run sub query " + subQuery.Query.Name + " fail"));
                        return null;
                    }
                    else rowInfo.LastSubQueryMongoData = columnInfo.SubQueryMongoData;
                    return CSharpScriptEngine.ExcuteQueryConverter(
                        _mongoDbCollection != null ? _mongoDbCollection: _destDataServer != null ? _destDataServer._srcMongoDbConnection : null, 
                        _extParam, _query, columnInfo, columnData, null, rowInfo.SQLServerRowData, columnInfo.SubQueryMongoData, this);
                }
                return CSharpScriptEngine.ExcuteQueryConverter(
                    _mongoDbCollection != null ? _mongoDbCollection : _destDataServer != null ? _destDataServer._srcMongoDbConnection : null, 
                    _extParam, _query, columnInfo, columnData, null, rowInfo.SQLServerRowData, this);
            }
            return columnData.SQLDataValue;
        }        
        /// <summary>
        /// For a non-error row in a non-Data query, runs GetMongoDataValueAfter on each checked,
        /// mapped column, passing isInsert through. Only non-null results replace MongoDataValue,
        /// so a null keeps the value set before writing.
        /// </summary>
        private void ExecuteRowAfter(RowInfo rowInfo, bool isInsert)
        {
            if (rowInfo.IsError) return;
            if (_query.Query.QueryType != QueryTypeEnum.Data)
            {
                foreach (var columnData in rowInfo.ColumnDatas)
                {
                    var columnInfo = columnData.D.MappingColumnIdx == -1 ? null :
                    _query.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];
                    if (columnInfo != null && columnInfo.IsChecked) //sql to mongodb
                    {
                        object valueAfterConverter = GetMongoDataValueAfter(columnInfo, columnData, rowInfo, isInsert);
                        if (valueAfterConverter != null)
                            columnData.MongoDataValue = valueAfterConverter;
                    }
                }
            }                
        }
        /// <summary>
        /// Parallel variant of ExecuteRowAfter. Each column is converted and assigned under
        /// _lockMultiThread, so conversions of different rows do not interleave.
        /// </summary>
        private void ExecuteRowAfterAsync(RowInfo rowInfo, bool isInsert)
        {
            if (rowInfo.IsError) return;
            if (_query.Query.QueryType != QueryTypeEnum.Data)
            {
                foreach (var columnData in rowInfo.ColumnDatas)
                {
                    var columnInfo = columnData.D.MappingColumnIdx == -1 ? null :
                    _query.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];
                    if (columnInfo != null && columnInfo.IsChecked) //sql to mongodb
                    {
                        lock (_lockMultiThread)
                        {
                            object valueAfterConverter = GetMongoDataValueAfter(columnInfo, columnData, rowInfo, isInsert);
                            if (valueAfterConverter != null)
                                columnData.MongoDataValue = valueAfterConverter;
                        }                        
                    }
                }
            }
        }
        #endregion
    }
}
