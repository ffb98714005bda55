/*
 * Finds, for the current parent row, the matching row of a sub query that has its own data source,
 * for one-to-many references. GetSQLDataByConditionFilter runs on the sub query instance and
 * receives the parent query, whose _parentSQLData must already hold the current parent row.
 * LoadAllSubQueryData sends the load to a reader for SQL Server, Oracle, MySQL, an API, MongoDB,
 * CSV or JSON. Loaded rows are grouped by GroupSqlRowData and kept per mapped column in
 * _columnSQLDataDict and _columnSessionIdDict, so repeat calls with the same session id reuse
 * them. GetCFromAllSQLData then walks the column's condition filters over those rows. Each fresh
 * load replaces the shared _columnDataManager.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using MySql.Data.MySqlClient;
using ObdeNix.CSharp.Lib;
using Oracle.DataAccess.Client;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.DataItems;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.DataProviders;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Dialogs;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        #region One to Many ref

        /// <summary>
        /// Returns the sub query row for the parent's current row, or throws when no loaded row
        /// passes the condition filters. When both queries read the same connection, no load or
        /// filtering happens here.
        /// </summary>
        private RowInfo GetSQLDataByConditionFilter(QueryServiceInfomation parentQuery, MappingColumnInfo columnInfo, Guid runSubQuerySessionId, ColumnDataManager columnDataManager)
        {
            // A shared connection means the parent's row already carries the sub query's columns,
            // so a row is built from it directly.
            if (parentQuery._query.SQLConnectionInfo.IsEqualMainSubQuery(_query.SQLConnectionInfo))
            {
                // The parent's _oneToManySubQueryId is passed through as the row identifier for
                // RowInfoHelper.Create.
                return RowInfoHelper.Create(parentQuery._parentSQLData, _query, parentQuery._oneToManySubQueryId, columnDataManager);
            }
            else
            {
                // Sub queries of the Data type get no row in the separate-connection case.
                if (_query.Query.QueryType == QueryTypeEnum.Data)
                {
                    return null;
                }

                // The rows may come from the per-column cache when runSubQuerySessionId matches
                // the session that loaded them.
                List<RowInfo> allSQLData = LoadAllSubQueryData(columnInfo, runSubQuerySessionId, parentQuery);
                switch (_query.SQLConnectionInfo.ServerType)
                {
                    case (int)ServerTypeEnum.SQLServer:
                    case (int)ServerTypeEnum.Oracle:
                    case (int)ServerTypeEnum.MySQL:
                        {
                            string queryText = "";
                            // Starts the filter chain at index 0. queryText collects one "column =
                            // value, " entry per filter reached, for use in the error message.
                            RowInfo sqlData = GetCFromAllSQLData(0, parentQuery, columnInfo, allSQLData, ref queryText);
                            if (queryText.Length > 0)
                            {
                                // Drops the trailing ", " left by the last appended entry. For
                                // example, "Id = 7, " becomes "Id = 7".
                                queryText = queryText.Substring(0, queryText.Length - 2);
                            }

                            if(sqlData == null)
                            {
                                if (queryText.Length > 0)
                                {
                                    queryText = queryText.Substring(0, queryText.Length - 2);
                                }
                                // The message lists the conditions that were tried, so the log
                                // shows which parent values had no match.
                                throw new Exception("Not found sub query data WHERE " + queryText);
                            }
                            return sqlData;
                        }

                        
                    // API sources use the same filter walk as the relational sources.
                    case (int)ServerTypeEnum.Api:
                        {
                            string queryText = "";
                            RowInfo sqlData = GetCFromAllSQLData(0, parentQuery, columnInfo, allSQLData, ref queryText);
                            if (queryText.Length > 0)
                            {
                                queryText = queryText.Substring(0, queryText.Length - 2);
                            }
                            if (sqlData == null)
                            {
                                if (queryText.Length > 0)
                                {
                                    queryText = queryText.Substring(0, queryText.Length - 2);
                                }
                                throw new Exception("Not found sub query data WHERE " + queryText);
                            }
                            return sqlData;
                        }


                    // CSV, MongoDB and JSON sources also use the same filter walk over rows held
                    // in memory.
                    case (int)ServerTypeEnum.CSVHCEHR:
                    case (int)ServerTypeEnum.MongoDB:
                    case (int)ServerTypeEnum.JSONHCEHR:
                        {
                            string queryText = "";
                            RowInfo sqlData = GetCFromAllSQLData(0, parentQuery, columnInfo, allSQLData, ref queryText);
                            if (queryText.Length > 0)
                            {
                                queryText = queryText.Substring(0, queryText.Length - 2);
                            }
                            if (sqlData == null)
                            {
                                if (queryText.Length > 0)
                                {
                                    queryText = queryText.Substring(0, queryText.Length - 2);
                                }
                                throw new Exception("Not found sub query data WHERE " + queryText);
                            }
                            return sqlData;
                        }

                }
                return null;
            }
        }

        /// <summary>
        /// Evaluates the condition filter at conditionFilterIndex against allSqlData and recurses
        /// for the next filter. Each filter compares a parent column value with a sub query column
        /// value using object.Equals, so the boxed types must also match (an int 5 does not equal a
        /// long 5). Returns null when no row matches at the current level.
        /// </summary>
        private RowInfo GetCFromAllSQLData(int conditionFilterIndex, QueryServiceInfomation parentQuery, MappingColumnInfo columnInfo, List<RowInfo> allSqlData, ref string queryText)
        {
            // Throws ArgumentOutOfRangeException if the column has no condition filters, since
            // index 0 is read without a check.
            ConditionFilterInfo cf = columnInfo.ConverterFunction.ConditionFilters[conditionFilterIndex];
            //find left condition filter column
            MappingColumnInfo leftClName = parentQuery._query.MappingInfo.MappingColumnInfos.Find(x => x.Index == cf.ConditionLeftSelectedValue);
            if (leftClName == null)
            {
                throw new Exception(string.Format("Condition Filter field {0} fail, left column null or empty", columnInfo.SelectedFieldItemText));
            }
            //get parent data
            ColumnDataObj leftColData = Array.Find(parentQuery._parentSQLData.ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == leftClName.SelectedFieldItemText);
            // In SQL mode the parent's SQLDataValue must be present and must not render as an
            // empty string.
            if (!columnInfo.ConverterFunction.UseMongoValue)
            {
                if (leftColData == null || leftColData.SQLDataValue == null || leftColData.SQLDataValue.ToString() == "")
                {
                    throw new Exception(string.Format("Condition Filter field {0} fail, left column null or empty", columnInfo.SelectedFieldItemText));
                }
            }
            // In Mongo mode the parent's OldMongoDataValue is compared instead, with the same
            // non-empty rule.
            if (columnInfo.ConverterFunction.UseMongoValue)
            {
                if (leftColData == null || leftColData.OldMongoDataValue == null || leftColData.OldMongoDataValue.ToString() == "")
                {
                    throw new Exception(string.Format("Condition Filter field {0} fail, left column null or empty", columnInfo.SelectedFieldItemText));
                }
            }
            //find right condition filter column
            MappingColumnInfo leftClName2 = _query.MappingInfo.MappingColumnInfos.Find(x => x.Index == cf.ConditionRightSelectedValue);
            if (leftClName2 == null)
            {
                throw new Exception(string.Format("Condition Filter field {0} fail, right column null", columnInfo.SelectedFieldItemText));
            }
            // Mongo mode logs the field by SelectedFieldItemText, while SQL mode logs it by
            // SQLColumnName. Matching reads the row value by SQLColumnName in both modes.
            if (columnInfo.ConverterFunction.UseMongoValue)
            {
                // Appended before any row is tested, so the text also records conditions that end
                // up matching nothing.
                queryText += leftClName2.SelectedFieldItemText + " = " + leftColData.OldMongoDataValue.ToString() + ", ";
                foreach (RowInfo prow2 in allSqlData)
                {
                    object rightVal = prow2.GetSQLColumnValue(leftClName2.SQLColumnName);
                    // The first row in list order that matches wins. Rows with a null right value
                    // never match.
                    if (rightVal != null && rightVal.Equals(leftColData.OldMongoDataValue))
                    {
                        // Returns at once when this is the last filter, or when the next filter is
                        // joined with Or. In the Or case the later filters are not checked after
                        // this one has matched.
                        if (columnInfo.ConverterFunction.ConditionFilters.Count == (conditionFilterIndex + 1))
                        {
                            return prow2;
                        }
                        else if (columnInfo.ConverterFunction.ConditionFilters[conditionFilterIndex + 1].ConditionOperatorSelectedIndex == (int)FilterOperatorEnum.Or)
                        {
                            return prow2;
                        }
                        else
                        {
                            // For an And chain, recurses with the next filter on only the rows
                            // that matched this one. For example, with filters [A, And B], the
                            // result is the first row matching both A and B, or null.
                            return GetCFromAllSQLData(conditionFilterIndex + 1, parentQuery, columnInfo, allSqlData.FindAll(x => { object v = x.GetSQLColumnValue(leftClName2.SQLColumnName); return v != null && v.Equals(leftColData.OldMongoDataValue); }), ref queryText);
                        }


                    }
                }
            }
            else
            {
                // Same walk as the Mongo branch, but it uses the parent's SQLDataValue and logs
                // the SQL column name.
                queryText += leftClName2.SQLColumnName + " = " + leftColData.SQLDataValue.ToString() + ", ";
                foreach (RowInfo prow2 in allSqlData)
                {
                    object rightVal = prow2.GetSQLColumnValue(leftClName2.SQLColumnName);
                    if (rightVal != null && rightVal.Equals(leftColData.SQLDataValue))
                    {
                        if (columnInfo.ConverterFunction.ConditionFilters.Count == (conditionFilterIndex + 1))
                        {
                            return prow2;
                        }
                        else if (columnInfo.ConverterFunction.ConditionFilters[conditionFilterIndex + 1].ConditionOperatorSelectedIndex == (int)FilterOperatorEnum.Or)
                        {
                            return prow2;
                        }
                        else
                        {
                            return GetCFromAllSQLData(conditionFilterIndex + 1, parentQuery, columnInfo, allSqlData.FindAll(x => { object v = x.GetSQLColumnValue(leftClName2.SQLColumnName); return v != null && v.Equals(leftColData.SQLDataValue); }), ref queryText);
                        }


                    }
                }
            }
            // Reached when no row in allSqlData matches the current condition.
            return null;
        }

        /// <summary>
        /// Picks the loader for the sub query's server type. Any other type throws.
        /// </summary>
        private List<RowInfo> LoadAllSubQueryData(MappingColumnInfo columnInfo, Guid runSubQuerySessionId, QueryServiceInfomation parentQuery)
        {
            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer || _query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle
                || _query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL)
            {
                return LoadAllSubQuerySQLData(columnInfo, runSubQuerySessionId, parentQuery);
            }
            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Api)
            {
                return LoadAllSubQueryApiData(columnInfo, runSubQuerySessionId, parentQuery);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB)
            {
                return LoadAllSubQueryMongoData(columnInfo, runSubQuerySessionId, parentQuery);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSVHCEHR)
            {
                return LoadAllSubQueryCSVData2(columnInfo, runSubQuerySessionId, parentQuery);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.JSONHCEHR)
            {
                return LoadAllSubQueryJSONData2(columnInfo, runSubQuerySessionId, parentQuery);
            }
            else
            {
                throw new Exception("source server type not support one to many data");
            }
        }

        /// <summary>
        /// Loads every record of the sub query's JSON source for one mapped column. Returns null
        /// when the file holds no rows.
        /// </summary>
        private List<RowInfo> LoadAllSubQueryJSONData2(MappingColumnInfo columnInfo, Guid runSubQuerySessionId, QueryServiceInfomation parentQuery)
        {
            bool isCacheData = false;
            // The key is seeded with Guid.Empty so the indexer read below cannot throw
            // KeyNotFoundException.
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, Guid.Empty);
            }
            // Set to true when the rows must be (re)loaded: the stored session differs from this
            // run, or nothing is cached for this column yet.
            if (_columnSessionIdDict[columnInfo.SelectedFieldItemText] != runSubQuerySessionId || !_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                isCacheData = true;
            }
            // Cache hit: the same session already loaded rows for this column.
            if (!isCacheData)
            {
                return _columnSQLDataDict[columnInfo.SelectedFieldItemText];
            }

            // Folder sync sources are rejected for JSON sub queries.
            if (_query.SQLConnectionInfo.IsFolderSync)
            {
                throw new Exception("Sub query JSON not support sync from folder");
            }

            // Reads the whole source with no filter arguments and no pagination, flagged as a sub
            // query load.
            List<RowInfo> sqlData = ReadJSONFileData(parentQuery, null, null, isLoadSubQuery: true, isLoadPagination: false);
            if (sqlData == null || sqlData.Count == 0)
            {
                return null;
            }

            // Only the session id is recorded here. The rows are returned without being added to
            // _columnSQLDataDict.
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, runSubQuerySessionId);
            }
            else
            {
                _columnSessionIdDict[columnInfo.SelectedFieldItemText] = runSubQuerySessionId;
            }

            return sqlData;
        }


        /// <summary>
        /// Same load and session handling as the JSON loader, but it reads the CSV source through
        /// ReadCSVFileData and rejects folder sync with a CSV-specific message.
        /// </summary>
        private List<RowInfo> LoadAllSubQueryCSVData2(MappingColumnInfo columnInfo, Guid runSubQuerySessionId, QueryServiceInfomation parentQuery)
        {
            bool isCacheData = false;
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, Guid.Empty);
            }
            if (_columnSessionIdDict[columnInfo.SelectedFieldItemText] != runSubQuerySessionId || !_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                isCacheData = true;
            }
            if (!isCacheData)
            {
                return _columnSQLDataDict[columnInfo.SelectedFieldItemText];
            }

            if (_query.SQLConnectionInfo.IsFolderSync)
            {
                throw new Exception("Sub query CSV not support sync from folder");
            }

            List<RowInfo> sqlData = ReadCSVFileData(parentQuery, null, null, isLoadSubQuery: true, isLoadPagination: false);
            if (sqlData == null || sqlData.Count == 0)
            {
                return null;
            }

            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, runSubQuerySessionId);
            }
            else
            {
                _columnSessionIdDict[columnInfo.SelectedFieldItemText] = runSubQuerySessionId;
            }

            return sqlData;
        }

        /// <summary>
        /// Loads the sub query's MongoDB collection with the custom filter, after putting the
        /// parent row's values into it. Caches the grouped result only when the filter did not
        /// depend on the parent row. The connection is closed in the finally block on both success
        /// and failure.
        /// </summary>
        private List<RowInfo> LoadAllSubQueryMongoData(MappingColumnInfo columnInfo, Guid runSubQuerySessionId, QueryServiceInfomation parentQuery)
        {
            bool isCacheData = false;
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, Guid.Empty);
            }
            if (_columnSessionIdDict[columnInfo.SelectedFieldItemText] != runSubQuerySessionId || !_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                isCacheData = true;
            }
            if (!isCacheData)
            {
                return _columnSQLDataDict[columnInfo.SelectedFieldItemText];
            }

            string orderColumn = GetCustomOrderColumn();
            string selectColumns = GetSelectColumn();

            // An empty or whitespace-only CustomWhereQuery ends up as an empty filter, which is
            // passed to FindAll as null.
            string filterQuery = "";
            if (!string.IsNullOrEmpty(_query.InsertAndUpdateInfo.CustomWhereQuery))
            {
                filterQuery = _query.InsertAndUpdateInfo.CustomWhereQuery.Trim();
            }
            filterQuery = FormatCustomQueryFilter(filterQuery);

            bool isCacheData2 = true;
            // Each "[SQLColumnName]" placeholder is replaced with the parent's value as text. For
            // example, "[ID]" becomes "42" when the parent's ID is 42. Parent columns with a null
            // value are left as placeholders.
            foreach (ColumnDataObj columnDataObj in parentQuery._parentSQLData.ColumnDatas)
            {
                if (columnDataObj.SQLDataValue != null)
                {
                    string checkVarName = string.Format("[{0}]", columnDataObj.D.SQLColumnName);
                    if (filterQuery.Contains(checkVarName))
                    {
                        filterQuery = filterQuery.Replace(checkVarName, columnDataObj.SQLDataValue.ToString());
                        // A filter that used parent values yields rows specific to this parent
                        // row, so they must not be served from the column cache for other parents.
                        isCacheData2 = false;
                    }
                }
            }

            if (filterQuery.Length > 0)
            {
                _query.AddLog(LogItem.Info("Execute command: " + filterQuery));
            }

            MongoDb mongoDb = MongoDbHelper.ConnectMongoDb(_query.SQLConnectionInfo, _query);
            try
            {
                // Loads the whole collection with the resulting filter string, or with a null
                // filter when it is empty.
                List<BsonDocument> rows = mongoDb.GetCollection(_query.SQLConnectionInfo.TableName).FindAll(parentQuery, filterQuery.Length > 0 ? filterQuery : null);

                // The previous ColumnDataManager is released before a new one replaces it, because
                // rows built below refer to the new manager.
                if (_columnDataManager != null)
                {
                    ReleaseColumnDataObj();
                }
                _columnDataManager = new ColumnDataManager(_query, selectColumnNames);

                // Row indexes start at 1 and follow the order of the documents returned by
                // FindAll.
                int index = 1;
                List<RowInfo> sqlData = new List<RowInfo>();
                foreach (BsonDocument row in rows)
                {
                    sqlData.Add(RowInfoHelper.Create(row, _query, index, _columnDataManager));
                    index++;
                }
                if (sqlData == null || sqlData.Count == 0)
                {
                    return null;
                }

                // A limit of 0 makes GroupSqlRowData drop one group when more than one group is
                // found. See the example there.
                sqlData = GroupSqlRowData(sqlData, 0, parentQuery, isChild: true, columnInfo);

                // Rows are stored for reuse only when no parent placeholder was put into the
                // filter.
                if (isCacheData2)
                {
                    if (!_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
                    {
                        _columnSQLDataDict.Add(columnInfo.SelectedFieldItemText, sqlData);
                    }
                    else
                    {
                        _columnSQLDataDict[columnInfo.SelectedFieldItemText] = sqlData;
                    }
                }

                // The session id is recorded even when the rows were not cached. The next call
                // then sees a matching session but no cached rows, and loads again.
                if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
                {
                    _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, runSubQuerySessionId);
                }
                else
                {
                    _columnSessionIdDict[columnInfo.SelectedFieldItemText] = runSubQuerySessionId;
                }

                return sqlData;
            }
            finally
            {
                // Closes the connection on every exit, including the early return of null and any
                // exception.
                if (mongoDb != null)
                {
                    mongoDb.Close();
                }
            }
        }

        /// <summary>
        /// Loads sub query rows from an API after putting the parent row's values into the URL,
        /// query text and credentials. Throws when the API returns nothing, and otherwise caches
        /// like the MongoDB loader.
        /// </summary>
        private List<RowInfo> LoadAllSubQueryApiData(MappingColumnInfo columnInfo, Guid runSubQuerySessionId, QueryServiceInfomation parentQuery)
        {
            //get data from cache
            bool isCacheData = false;
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, Guid.Empty);
            }
            if (_columnSessionIdDict[columnInfo.SelectedFieldItemText] != runSubQuerySessionId || !_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                isCacheData = true;
            }
            if (!isCacheData)
            {
                return _columnSQLDataDict[columnInfo.SelectedFieldItemText];
            }

            string selectColumns = GetSelectColumn();

            bool isCacheData2 = true;


            // The URL template comes from GetFormatSubApiUrl. ServiceName is used as the query
            // text, and null settings become empty strings so Replace can run on them.
            string url = _query.SQLConnectionInfo.GetFormatSubApiUrl(_query);
            string query = _query.SQLConnectionInfo.ServiceName != null ? _query.SQLConnectionInfo.ServiceName : string.Empty;
            string userName = (_query.SQLConnectionInfo.UserName != null ? _query.SQLConnectionInfo.UserName : string.Empty);
            string password = (_query.SQLConnectionInfo.PassWord != null ? _query.SQLConnectionInfo.PassWord : string.Empty);
            // Placeholders are replaced in all four strings only when the URL itself contains that
            // placeholder. One that appears only in the query or the credentials is left
            // unchanged.
            foreach (ColumnDataObj columnDataObj in parentQuery._parentSQLData.ColumnDatas)
            {
                if (columnDataObj.SQLDataValue != null)
                {
                    string checkVarName = string.Format("[{0}]", columnDataObj.D.SQLColumnName);
                    if (url.Contains(checkVarName))
                    {
                        // The value is URL-escaped for the address, but inserted raw into the
                        // query text, user name and password.
                        url = url.Replace(checkVarName, Uri.EscapeDataString(columnDataObj.SQLDataValue.ToString()));
                        query = query.Replace(checkVarName, columnDataObj.SQLDataValue.ToString());
                        userName = userName.Replace(checkVarName, columnDataObj.SQLDataValue.ToString());
                        password = password.Replace(checkVarName, columnDataObj.SQLDataValue.ToString());
                        isCacheData2 = false;
                    }
                }
            }

            // An empty query text is passed to ApiHelper.GetData as null.
            if (query.Length == 0)
            {
                query = null;
            }

            if (_columnDataManager != null)
            {
                ReleaseColumnDataObj();
            }
            _columnDataManager = new ColumnDataManager(_query, selectColumnNames);
            // Rows are built through the fresh _columnDataManager. ParseAPIData handles the
            // response data, and helper messages are forwarded to the query log.
            List<RowInfo> sqlData = ApiHelper.GetData<RowInfo>(parentQuery, _columnDataManager, null,
                url, _query.SQLConnectionInfo.ApiGetTokenAddress, _query.SQLConnectionInfo.CustomApiHeaderList, query, userName, password, _query.SQLConnectionInfo.ApiUserNameField,
                _query.SQLConnectionInfo.ApiPasswordField,
                _query.SQLConnectionInfo.SortFileBy,
                _query.SQLConnectionInfo.FileEncoding,
                _query.SQLConnectionInfo.Delimiter,
                _query.SQLConnectionInfo.DatabaseName,
                _query.SQLConnectionInfo.FormatApiResponseDataFunction,
                ParseAPIData, (msg, logType) => { _query.AddLog(LogItem.Log(msg, logType)); }
                , false, null);
            // Unlike the file and MongoDB loaders, an empty API result is treated as an error
            // rather than returning null.
            if (sqlData == null || sqlData.Count == 0)
            {
                throw new Exception("API return empty");
            }

            // Grouped with limit 0, the same as the MongoDB loader.
            sqlData = GroupSqlRowData(sqlData, 0, parentQuery, isChild: true, columnInfo);

            // Rows are cached only when the URL had no parent placeholders.
            if (isCacheData2)
            {
                if (!_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
                {
                    _columnSQLDataDict.Add(columnInfo.SelectedFieldItemText, sqlData);
                }
                else
                {
                    _columnSQLDataDict[columnInfo.SelectedFieldItemText] = sqlData;
                }
            }

            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, runSubQuerySessionId);
            }
            else
            {
                _columnSessionIdDict[columnInfo.SelectedFieldItemText] = runSubQuerySessionId;
            }

            return sqlData;
        }

        /// <summary>
        /// Builds and runs a SELECT on SQL Server, MySQL or Oracle for the sub query's table. It
        /// adds the incremental key condition on the order column, splices in the custom WHERE
        /// text, groups the rows with no group removed, and caches them when the query did not
        /// depend on the parent row.
        /// </summary>
        private List<RowInfo> LoadAllSubQuerySQLData(MappingColumnInfo columnInfo, Guid runSubQuerySessionId, QueryServiceInfomation parentQuery)
        {
            //get data from cache
            bool isCacheData = false;
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, Guid.Empty);
            }
            if (_columnSessionIdDict[columnInfo.SelectedFieldItemText] != runSubQuerySessionId || !_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                isCacheData = true;
            }
            if (!isCacheData)
            {
                return _columnSQLDataDict[columnInfo.SelectedFieldItemText];
            }

            string selectColumns = GetSelectColumn();
            string orderColumn = GetCustomOrderColumn();
            
            Dictionary<string, object> sqlParameter = new Dictionary<string, object>();
            // top stays -1 in this method, so every "top" slot in the format strings below renders
            // as an empty string.
            int top = -1;

            bool isCacheData2 = true;
            string sqlQuery = null;
            // Without an order column, or for Data queries, the whole table is selected with no
            // key condition.
            if (_query.InsertAndUpdateInfo.IsNoneOrderColumn || _query.Query.QueryType == QueryTypeEnum.Data)
            {
                sqlQuery = string.Format("SELECT {1} FROM {0}", _query.SQLConnectionInfo.TableName, selectColumns);
            }
            else
            {
                //find last row
                if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn)
                {
                    // String order column that holds integers. A string LastOrderValue is passed
                    // as is, and any other value is parsed to int with 0 as the fallback.
                    if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsMongoIntegerField)
                    {
                        if (orderColumn == null)
                        {
                            // With no custom order column, the mapped order column is quoted with
                            // GetSyntaxColumnName and compared with >=, with no ORDER BY.
                            object maxKeyId = (_query.LastOrderValue.GetType() == typeof(string) ? _query.LastOrderValue : Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0));
                            sqlParameter.Add("@maxKeyId", maxKeyId);
                            sqlQuery = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} >= @maxKeyId ", _query.SQLConnectionInfo.TableName, _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), top == -1 ? "" : "", selectColumns);
                        }
                        else
                        {
                            object maxKeyId = _query.LastOrderValue.GetType() == typeof(string) ? _query.LastOrderValue : Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0);
                            sqlParameter.Add("@maxKeyId", maxKeyId);
                            // With a custom order column, the comparison is a strict > and the
                            // query is ordered by that column. The ORDER BY is added because top
                            // is -1.
                            sqlQuery = string.Format(@"SELECT {2} {4} FROM {0} 
                        WHERE {1} > @maxKeyId 
                        {5}", _query.SQLConnectionInfo.TableName, orderColumn, top == -1 ? "" : "", "", selectColumns, top != -1 ? "" : "ORDER BY " + orderColumn);
                        }
                    }
                    else
                    {
                        if (orderColumn == null)
                        {
                            string dateFormat = FindDateTimeFormatFromConverter();
                            // A DateTime LastOrderValue is sent as a string in the converter's
                            // date format, or today's date when IsCurrentDate is set. Other values
                            // are sent unchanged.
                            object maxKeyId = _query.LastOrderValue.GetType() == typeof(DateTime) ? (_query.InsertAndUpdateInfo.IsCurrentDate == false ? ((DateTime)_query.LastOrderValue).ToString(dateFormat) : DateTime.Now.Date.ToString(dateFormat)) : _query.LastOrderValue;
                            sqlParameter.Add("@maxKeyId", maxKeyId);
                            sqlQuery = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} >= @maxKeyId ", _query.SQLConnectionInfo.TableName, _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), top == -1 ? "" : "", selectColumns);
                        }
                        else
                        {
                            string dateFormat = FindDateTimeFormatFromConverter();
                            // Here a string LastOrderValue is parsed into a DateTime with the
                            // converter's format, using the invariant culture. A value that does
                            // not fit the format throws FormatException.
                            object maxKeyId = _query.LastOrderValue.GetType() == typeof(string) ? (_query.InsertAndUpdateInfo.IsCurrentDate == false ? DateTime.ParseExact(_query.LastOrderValue.ToString(), dateFormat, CultureInfo.InvariantCulture) : DateTime.Now.Date) : _query.LastOrderValue;
                            sqlParameter.Add("@maxKeyId", maxKeyId);
                            // The comparison is > when the date format contains "ss", and >=
                            // otherwise. For example, "yyyy-MM-dd" gives >= and "yyyy-MM-dd
                            // HH:mm:ss" gives >.
                            sqlQuery = string.Format(@"SELECT {2} {4} FROM {0} 
                        WHERE {1} >{3} @maxKeyId 
                        {5}", _query.SQLConnectionInfo.TableName, orderColumn, top == -1 ? "" : "", dateFormat.Contains("ss") ? "" : "=", selectColumns, top != -1 ? "" : "ORDER BY " + orderColumn);
                        }
                    }
                }
                else
                {
                    // Non-string order column. A DateTime LastOrderValue is sent as is, cut to
                    // midnight when IsOrderByStartDay is set, or replaced by today when
                    // IsCurrentDate is set. Other values pass through unchanged.
                    sqlParameter.Add("@maxKeyId", _query.LastOrderValue.GetType() == typeof(DateTime) ? (
                        _query.InsertAndUpdateInfo.IsCurrentDate == false ? (_query.InsertAndUpdateInfo.IsOrderByStartDay == false ? ((DateTime)_query.LastOrderValue) : ((DateTime)_query.LastOrderValue).Date) : DateTime.Now.Date)
                        : _query.LastOrderValue);
                    // The comparison operator comes from GetOrderOperatorString, and the rows are
                    // ordered by the quoted order column.
                    sqlQuery = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} {4} @maxKeyId 
                        ORDER BY {1}", _query.SQLConnectionInfo.TableName, _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), top == -1 ? "" : "", selectColumns, _query.InsertAndUpdateInfo.GetOrderOperatorString());
                }
            }

            //add custom query where
            if (_query.InsertAndUpdateInfo.CustomWhereQuery != null && _query.InsertAndUpdateInfo.CustomWhereQuery.Trim().Length > 0)
            {
                // Works on a copy, so the configured CustomWhereQuery keeps its placeholders for
                // the next parent row.
                string customWhereQuery = string.Copy(_query.InsertAndUpdateInfo.CustomWhereQuery);
                bool foundColumnName = false;
                foreach (ColumnDataObj columnDataObj in parentQuery._parentSQLData.ColumnDatas)
                {
                    if (columnDataObj.SQLDataValue != null)
                    {
                        string checkVarName = string.Format("[{0}]", columnDataObj.D.SQLColumnName);
                        if (customWhereQuery.Contains(checkVarName))
                        {
                            // Single quotes are doubled so the value can sit inside a SQL string
                            // literal. For example, O'Brien becomes O''Brien.
                            string replaceText = columnDataObj.SQLDataValue.ToString().Replace("'", "''") + "";
                            customWhereQuery = customWhereQuery.Replace(checkVarName, replaceText);
                            isCacheData2 = false;
                            foundColumnName = true;
                        }
                    }
                }

                // The custom text is added only when it used a parent value, or when the column is
                // a one-to-many reference. Otherwise the query stays unchanged.
                if (foundColumnName || columnInfo.ConverterFunction.ReferencesType == ReferencesTypeEnum.OneToMany)
                {
                    customWhereQuery = customWhereQuery.TrimStart();
                    // Text containing "JOIN " (in any case) is appended after the whole generated
                    // query without being changed.
                    if (customWhereQuery.ToUpper().Contains("JOIN "))
                    {
                        sqlQuery += " " + customWhereQuery;
                    }
                    else if (sqlQuery.Contains(" WHERE "))
                    {
                        // posIndex points just after the last " WHERE ", which is where the custom
                        // conditions are put in front of the key condition.
                        int posIndex = sqlQuery.LastIndexOf(" WHERE ") + " WHERE ".Length;
                        if (posIndex < sqlQuery.Length)
                        {
                            // A custom clause with its own WHERE has every "WHERE " replaced with
                            // a space and is then ANDed before the key condition. For example,
                            // "WHERE x = 1" gives "... WHERE  x = 1 AND k >= @maxKeyId".
                            if (customWhereQuery.ToUpper().Contains("WHERE "))
                            {
                                sqlQuery = sqlQuery.Insert(posIndex, Regex.Replace(customWhereQuery, "WHERE ", " ", RegexOptions.IgnoreCase) + " AND ");
                            }
                            else if (customWhereQuery.ToUpper().StartsWith("OR "))
                            {
                                // An OR clause is placed just before ORDER BY, or appended at the
                                // end when the query has none, so it joins the existing condition.
                                int posIndex2 = sqlQuery.IndexOf("ORDER BY", posIndex);
                                if (posIndex2 == -1)
                                {
                                    sqlQuery += " " + customWhereQuery;
                                }
                                else
                                {
                                    // Inserting at posIndex2 - 1 puts the clause before the space
                                    // that comes before ORDER BY.
                                    sqlQuery = sqlQuery.Insert(posIndex2 - 1, " " + customWhereQuery);
                                }
                            }
                            else
                            {
                                // A leading "AND " is removed, because " AND " is added after the
                                // inserted text instead.
                                if (customWhereQuery.ToUpper().StartsWith("AND "))
                                {
                                    customWhereQuery = customWhereQuery.Substring(4);
                                }
                                sqlQuery = sqlQuery.Insert(posIndex, customWhereQuery + " AND ");
                            }
                        }
                    }
                    else
                    {
                        // When the generated query has no WHERE, a leading OR or AND would have
                        // nothing to join, so it is removed and the text becomes the WHERE clause.
                        if (customWhereQuery.ToUpper().StartsWith("OR "))
                        {
                            customWhereQuery = customWhereQuery.Substring(3);
                        }
                        if (customWhereQuery.ToUpper().StartsWith("AND "))
                        {
                            customWhereQuery = customWhereQuery.Substring(4);
                        }
                        // Text that already holds "WHERE " is appended as is, and anything else is
                        // prefixed with " WHERE ".
                        if (customWhereQuery.ToUpper().Contains("WHERE "))
                        {
                            sqlQuery += " " + customWhereQuery;
                        }
                        else
                        {
                            sqlQuery += " WHERE " + customWhereQuery;
                        }
                    }
                }
            }
            // The full SQL is logged before it runs. Parameter values are not included.
            _query.AddLog(LogItem.Info("Execute command " + sqlQuery));

            // The old column data manager is released before a new one is created, so the rows
            // built by the reader callbacks use the new manager.
            if (_columnDataManager != null)
            {
                ReleaseColumnDataObj();
            }
            _columnDataManager = new ColumnDataManager(_query, selectColumnNames);
            List<RowInfo> sqlData = null;
            // Each provider helper runs the text with the @maxKeyId parameter and builds one
            // RowInfo per reader row through RowInfoHelper.Create.
            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer)
            {
                sqlData = SQLServerHelper.GetData(parentQuery, _query.SQLConnectionInfo, sqlQuery, null, (SqlDataReader reader, int rowIndex) =>
                {
                    return RowInfoHelper.Create(reader, _query, rowIndex, _columnDataManager);
                }, top, sqlParameter);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL)
            {
                sqlData = MySQLHelper.GetData(parentQuery, _query.SQLConnectionInfo, sqlQuery, null, (MySqlDataReader reader, int rowIndex) =>
                {
                    return RowInfoHelper.Create(reader, _query, rowIndex, _columnDataManager);
                }, top, sqlParameter);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle)
            {
                sqlData = OracleServerHelper.GetData(parentQuery, _query.SQLConnectionInfo, sqlQuery, null, (OracleDataReader reader, int rowIndex) =>
                {
                    return RowInfoHelper.Create(reader, _query, rowIndex, _columnDataManager);
                }, top, sqlParameter);
            }
            // An empty result throws, with the SQL text included in the message.
            if (sqlData == null || sqlData.Count == 0)
            {
                throw new Exception("Query " + sqlQuery + " return empty");
            }
            _query.AddLog(LogItem.Info(string.Format("Get successful {0} items", sqlData.Count)));

            // Limit -1 keeps every group. The file's other group calls pass 0, which drops one
            // group.
            sqlData = GroupSqlRowData(sqlData, -1, parentQuery, isChild: true, columnInfo);

            // Cached only when the custom WHERE did not take any parent value.
            if (isCacheData2)
            {
                if (!_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
                {
                    _columnSQLDataDict.Add(columnInfo.SelectedFieldItemText, sqlData);
                }
                else
                {
                    _columnSQLDataDict[columnInfo.SelectedFieldItemText] = sqlData;
                }
            }

            // The session id is recorded whether or not the rows were cached.
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, runSubQuerySessionId);
            }
            else
            {
                _columnSessionIdDict[columnInfo.SelectedFieldItemText] = runSubQuerySessionId;
            }

            return sqlData;
        }

        /// <summary>
        /// Groups rows that share the one-to-many reference column values. The first row met in
        /// each group becomes the group's head, and the method returns the head rows. Changes the
        /// input rows: it sets GroupValue, GroupValue2 and SubRowInfos. The input list is returned
        /// unchanged when no group column is configured.
        /// </summary>
        private List<RowInfo> GroupSqlRowData(List<RowInfo> rowInfos, int limit, QueryServiceInfomation pquery, bool isChild, MappingColumnInfo pColumnInfo)
        {
            string groupColumn, groupColumn2;
            // GetReferencesOneToManyConvert reads the parent query's settings and gives the first
            // group column, plus an optional second one.
            GetReferencesOneToManyConvert(pquery._query, isChild, out groupColumn, out groupColumn2);
            if (groupColumn == null)
            {
                return rowInfos;
            }

            bool hasGroupColumn2 = groupColumn2 != null;
            List<RowInfo> groupRows = new List<RowInfo>();
            // Rows are scanned from last to first. Each group's head is therefore its last row in
            // input order, and SubRowInfos lists its rows from last to first.
            for (int rowIndex = rowInfos.Count - 1; rowIndex >= 0; rowIndex--)
            {
                RowInfo row = rowInfos[rowIndex];
                object val = row.GetSQLColumnValue(groupColumn);
                // Rows with a null first group value belong to no group and are left out of the
                // result.
                if (val == null)
                {
                    continue;
                }

                object val2 = hasGroupColumn2 ? row.GetSQLColumnValue(groupColumn2) : null;
                RowInfo groupRow = null;
                // Both values must match only when a second group column exists and this row has a
                // value for it. Otherwise only the first value is compared.
                if (hasGroupColumn2 && val2 != null)
                {
                    groupRow = groupRows.Find(x => x.GroupValue.Equals(val) && Equals(x.GroupValue2, val2));
                }
                else
                {
                    groupRow = groupRows.Find(x => x.GroupValue.Equals(val));
                }

                // The head lists itself first in its own SubRowInfos, so the rows of a group are
                // always read from that list.
                if (groupRow == null)
                {
                    groupRows.Add(row);
                    row.GroupValue = val;
                    row.GroupValue2 = val2;
                    row.SubRowInfos = new List<RowInfo>();
                    row.SubRowInfos.Add(row);
                }
                else
                {
                    // Comparison uses object.Equals, so values of different boxed types, such as
                    // int and long, form separate groups.
                    groupRow.SubRowInfos.Add(row);
                }
            }

            // With limit not -1 and more than one group, the group holding the last input row is
            // removed. For example, keys [A, B, A, C] give [C, A, B] in scan order; with limit 0 C
            // is dropped, leaving [A, B].
            if (limit != -1 && groupRows.Count > 1)
            {
                groupRows.RemoveAt(0);
            }
            // Reversing puts the groups in input order of their last rows. In the example this
            // gives [B, A], or [B, A, C] when limit is -1.
            groupRows.Reverse();
            return groupRows;
        }
        #endregion
    }
}
