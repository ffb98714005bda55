/*
 * Builds the column list for SELECT statements and loads and matches sub-query rows for
 * one-to-many conversions, with small helpers that read cell values from ExcelRow, MyDataRow and
 * JSON rows. GetSelectColumn fills the selectColumnNames field, recursing into sub-queries on the
 * same connection. The loaders later hand that set to a new ColumnDataManager, so GetSelectColumn
 * must run first. GetSQLDataByConditionFilter either reuses the parent's own row or loads the
 * whole sub-query source through LoadAllSubQueryData, which dispatches by server type, then walks
 * the condition filters in GetCFromAllSQLData to pick one row. Loaded rows are cached per column
 * name in _columnSQLDataDict and tagged in _columnSessionIdDict with the session id of the run
 * that loaded them.
 */
using MongoDB.Bson;
using Newtonsoft.Json.Linq;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Maps a column key to a cell through processInfo.SupportColumnsIndex and returns
        /// defaultValue when the key is not mapped, the row is too short or the cell is null. For
        /// example, with SupportColumnsIndex {3: 5} and a row of 4 cells, key 3 yields defaultValue
        /// because cell index 5 is past the end.
        /// </summary>
        private Object GetObjectColumnValue(int columnKey, ExcelRow row, ReadExcelProcessInfo processInfo, Object defaultValue = null)
        {

            if (!processInfo.SupportColumnsIndex.ContainsKey(columnKey))
            {
                return defaultValue;
            }
            int cellIndex = processInfo.SupportColumnsIndex[columnKey];
            if (cellIndex >= row.CellValues.Length)
            {
                return defaultValue;
            }
            if (row.CellValues[cellIndex] == null)
            {
                return defaultValue;
            }

            return row.CellValues[cellIndex];
        }
        /// <summary>
        /// Looks the field up by name in the row's ItemArray dictionary; a missing field gives
        /// defaultValue, which the implicit string-to-JToken conversion turns into a string token.
        /// </summary>
        private JToken GetJTokenFieldValue(string fieldName, JsonHelper.MyDataJson row, ReadExcelProcessInfo processInfo, string defaultValue = "")
        {
            if (!row.ItemArray.ContainsKey(fieldName))
            {
                return defaultValue;
            }

            return row.ItemArray[fieldName];
        }

        /// <summary>
        /// Same lookup as GetObjectColumnValue but on a MyDataRow, returning the cell's trimmed
        /// ToString. A cell that is only whitespace trims to empty and also gives defaultValue.
        /// </summary>
        private string GetStringColumnValue(int columnKey, MyDataRow row, ReadExcelProcessInfo processInfo, string defaultValue = "")
        {

            if (!processInfo.SupportColumnsIndex.ContainsKey(columnKey))
            {
                return defaultValue;
            }
            int cellIndex = processInfo.SupportColumnsIndex[columnKey];
            if (cellIndex >= row.ItemArray.Length)
            {
                return defaultValue;
            }
            if (row.ItemArray[cellIndex] == null)
            {
                return defaultValue;
            }
            // Trimming happens before the emptiness test, so "  " counts as empty.
            var result = row.ItemArray[cellIndex].ToString().Trim();
            if (String.IsNullOrEmpty(result))
            {
                return defaultValue;
            }
            return result;
        }

        private Object GetObjectColumnValue(int columnKey, MyDataRow row, ReadExcelProcessInfo processInfo, Object defaultValue = null)
        {
            if (!processInfo.SupportColumnsIndex.ContainsKey(columnKey))
            {
                return defaultValue;
            }
            int cellIndex = processInfo.SupportColumnsIndex[columnKey];
            if (cellIndex >= row.ItemArray.Length)
            {
                return defaultValue;
            }
            if (row.ItemArray[cellIndex] == null)
            {
                return defaultValue;
            }
            return row.ItemArray[cellIndex];
        }

        /// <summary>
        /// Builds the comma-separated column list for the SELECT and leaves the chosen names in the
        /// selectColumnNames field for the ColumnDataManager the loaders create. Because the set is
        /// a SortedSet, duplicates collapse and the list comes out sorted, not in mapping order.
        /// For example, mapped columns Name and ID give "ID,Name" before each name is wrapped by
        /// GetSyntaxColumnName.
        /// </summary>
        private string GetSelectColumn()
        {
            selectColumnNames = new SortedSet<string>();
            HashSet<string> joinColumnNames = new HashSet<string>();

            // Any occurrence of JOIN in the custom WHERE, in any case, switches the column syntax
            // below to the table-qualified form.
            var isExistsWhereJoin = (!String.IsNullOrEmpty(_query.InsertAndUpdateInfo.CustomWhereQuery) && _query.InsertAndUpdateInfo.CustomWhereQuery.ToUpper().Contains("JOIN")); //check if exists join: Ex: where t.ID = u.City

            // For queries other than Data, only checked, non-custom columns are taken, along with
            // the order column and the columns of sub-queries on the same connection. Data queries
            // take every mapped column as is.
            if (_query.Query.QueryType != QueryTypeEnum.Data)
            {

                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn)
                {
                    selectColumnNames.Add(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);

                    if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsJoinColumn)
                    {
                        joinColumnNames.Add(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                    }
                }

                foreach (MappingColumnInfo columnInfo in _query.MappingInfo.MappingColumnInfos)
                {
                    GetSelectColumn(columnInfo, joinColumnNames);
                }
            }
            else
            {
                selectColumnNames = new SortedSet<string>();

                foreach (MappingColumnInfo columnInfo in _query.MappingInfo.MappingColumnInfos)
                {
                    selectColumnNames.Add(columnInfo.SQLColumnName);

                    if (columnInfo.IsJoinColumn)
                    {
                        joinColumnNames.Add(columnInfo.SQLColumnName);
                    }
                }
            }

            // An empty set would leave the Substring at the end with a length of -1, so this
            // throws first.
            if (selectColumnNames.Count == 0)
            {
                throw new Exception("Get select column fail");
            }
            String selectColumNamesArray = "";
            // Despite the name, this flag is true for both SQL Server and MySQL connections, and
            // it also goes into GetSyntaxColumnName.
            var isMysql = _query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer || _query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL;

            foreach (string columName in selectColumnNames)
            {
                // On these servers, join columns are emitted as they stand, without
                // GetSyntaxColumnName.
                if (isMysql && joinColumnNames.Contains(columName))
                {
                    selectColumNamesArray += $@"{columName},";
                }
                else
                {
                    if (isExistsWhereJoin)
                    {
                        selectColumNamesArray += _query.SQLConnectionInfo.GetSyntaxColumnName(columName, _query.SQLConnectionInfo.TableName, isMysql) + ",";
                    }
                    else
                    {
                        selectColumNamesArray += _query.SQLConnectionInfo.GetSyntaxColumnName(columName, isMysql) + ",";
                    }
                    
                }

            }
            // Drops the trailing comma that every loop pass appends.
            return selectColumNamesArray.Substring(0, selectColumNamesArray.Length - 1);
        }


        /// <summary>
        /// Adds one column to selectColumnNames, and to joinColumnNames when it is a join column.
        /// Unchecked and custom columns are skipped.
        /// </summary>
        private void GetSelectColumn(MappingColumnInfo column, HashSet<string> joinColumnNames)
        {
            if (!column.IsChecked || column.IsCustomColumn) return;

            selectColumnNames.Add(column.SQLColumnName);

            if (column.IsJoinColumn)
            {
                joinColumnNames.Add(column.SQLColumnName);
            }

            // A column whose converter is a sub-query pulls in that sub-query's order column and
            // columns. This happens only when the sub-query is of type Sub and IsEqual reports the
            // same connection, so its values can be fetched in the same SELECT as the parent's.
            if (column.EnableConverter && column.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery)
            {
                var subQueryId = column.ConverterFunction.SubQueryId;
                if (column.ConverterFunction.SubQueryId != Guid.Empty)
                {
                    var subQuery = Base.Global.LayoutViewModel.FindQueryById(column.ConverterFunction.SubQueryId);
                    if (subQuery.Query.QueryType == QueryTypeEnum.Sub && subQuery.SQLConnectionInfo.IsEqual(_query.SQLConnectionInfo))
                    {
                        if (!subQuery.InsertAndUpdateInfo.IsNoneOrderColumn)
                        {
                            selectColumnNames.Add(subQuery.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                            if (subQuery.InsertAndUpdateInfo.OrderColumnSelected.IsJoinColumn)
                            {
                                joinColumnNames.Add(subQuery.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                            }
                        }

                        foreach (MappingColumnInfo sub_columnInfo in subQuery.MappingInfo.MappingColumnInfos)
                        {
                            // Recursion lets sub-queries of sub-queries contribute columns too.
                            GetSelectColumn(sub_columnInfo, joinColumnNames);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pulls the date format out of the order column's converter script by taking the text
        /// between the first pair of quotes after "DateTime.ParseExact(". For example, a script of
        /// DateTime.ParseExact(v, "dd/MM/yyyy", null) gives dd/MM/yyyy. Any step that finds nothing
        /// falls back to "yyyy-MM-dd HH:mm:ss".
        /// </summary>
        private String FindDateTimeFormatFromConverter()
        {
            if (!_query.InsertAndUpdateInfo.OrderColumnSelected.EnableConverter)
            {
                return "yyyy-MM-dd HH:mm:ss";
            }
            int index = _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.IndexOf("DateTime.ParseExact(");
            if (index == -1) return "yyyy-MM-dd HH:mm:ss";

            index = _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.IndexOf("\"", index);
            if (index == -1) return "yyyy-MM-dd HH:mm:ss";

            // The search for the closing quote starts two characters after the opening quote, so a
            // format of at least one character is assumed.
            int index2 = _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.IndexOf("\"", index + 2);
            if (index2 == -1) return "yyyy-MM-dd HH:mm:ss";

            return _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.Substring(index + 1, index2 - (index + 1));
        }

        /// <summary>
        /// Returns the custom ORDER text only when it is marked visible and is not blank; otherwise
        /// it returns null.
        /// </summary>
        private String GetCustomOrderColumn()
        {
            if (!_query.InsertAndUpdateInfo.IsVisibleCustomOrderQuery || String.IsNullOrWhiteSpace(_query.InsertAndUpdateInfo.CustomOrderQuery)) return null;

            return _query.InsertAndUpdateInfo.CustomOrderQuery;
        }

        /// <summary>
        /// Finds the one sub-query row matching the parent row for a column's converter. When
        /// IsEqualMainSubQuery holds for the two connections, the parent's fetched row already
        /// contains the sub-query's columns, which GetSelectColumn merged in, so a RowInfo is built
        /// from it directly. Otherwise the whole source is loaded and filtered by the condition
        /// filters. A main query returns null, and so does an unlisted server type.
        /// </summary>
        private RowInfo GetSQLDataByConditionFilter(QueryServiceInfomation parentQuery, MappingColumnInfo columnInfo, System.Guid runSubQuerySessionId, ColumnDataManager columnDataManager)
        {
            if (parentQuery._query.SQLConnectionInfo.IsEqualMainSubQuery(_query.SQLConnectionInfo))
            {
                return RowInfoHelper.Create(parentQuery._parentSQLData, _query, parentQuery._oneToManySubQueryId, columnDataManager);
            }

            if(_query.Query.QueryType == QueryTypeEnum.Main)
            {
                return null;
            }

            // This returns the cached list when this session already loaded it, and otherwise
            // queries the source again.
            List<RowInfo> allSqlData = LoadAllSubQueryData(columnInfo, runSubQuerySessionId, parentQuery);

            var serverType = _query.SQLConnectionInfo.ServerType;

            if(serverType == (int)ServerTypeEnum.SQLServer 
                || serverType == (int)ServerTypeEnum.Oracle 
                || serverType == (int)ServerTypeEnum.MySQL
                )
            {
                var queryText = "";
                // The match starts at filter 0 and the search appends "column = value, " per
                // filter to queryText, which only feeds the error message. For example, "ID = 5,
                // Type = A, " is cut to "ID = 5, Type = A".
                var data = GetCFromAllSQLData(0, parentQuery, columnInfo, allSqlData, ref queryText);
                if(queryText.Length > 0)
                {
                    queryText = queryText.Substring(0, queryText.Length - 2);
                }
                if(data == null)
                {
                    throw new Exception($"Not found sub query data WHERE {queryText}");
                }
                return data;
            }
            else if(serverType == (int)ServerTypeEnum.API)
            {
                var queryText = "";
                var data = GetCFromAllSQLData(0, parentQuery, columnInfo, allSqlData, ref queryText);
                if (queryText.Length > 0)
                {
                    queryText = queryText.Substring(0, queryText.Length - 2);
                }
                if (data == null)
                {
                    throw new Exception($"Not found sub query data WHERE {queryText}");
                }
                return data;
            }
            else if(serverType == (int)ServerTypeEnum.MongoDB
                || serverType == (int)ServerTypeEnum.CSV
                || serverType == (int)ServerTypeEnum.JSON)
            {
                var queryText = "";
                var data = GetCFromAllSQLData(0, parentQuery, columnInfo, allSqlData, ref queryText);
                if (queryText.Length > 0)
                {
                    queryText = queryText.Substring(0, queryText.Length - 2);
                }
                if (data == null)
                {
                    throw new Exception($"Not found sub query data WHERE {queryText}");
                }
                return data;
            }

            return null;
        }

        /// <summary>
        /// Matches rows against the filter at conditionFilterIndex. The left column comes from the
        /// parent's mapping and its value from the parent's current row. The right column comes
        /// from this query's mapping, and the two values are compared with object.Equals, so an int
        /// 5 and a long 5 do not match. The first matching row is returned when this is the last
        /// filter or when the next filter's ConditionOperatorSelectedIndex is 1. Otherwise the
        /// method recurses on the next filter with only the rows matching this one. It returns null
        /// when no row matches.
        /// </summary>
        private RowInfo GetCFromAllSQLData(int conditionFilterIndex, QueryServiceInfomation parentQuery, MappingColumnInfo columnInfo, List<RowInfo> allSqlData, ref string queryText)
        {
            var conditionFilter = columnInfo.ConverterFunction.ConditionFilters[conditionFilterIndex];

            // Condition filters hold column Index values, not names, so the left column is
            // resolved through the parent's mapping first.
            var leftClName = parentQuery._query.MappingInfo.MappingColumnInfos.Find(x => x.Index == conditionFilter.ConditionLeftSelectedValue);
            if (leftClName == null)
            {
                throw new Exception($"Condition Filter field {columnInfo.SelectedFieldItemText} fail, left column null or empty");
            }

            // The parent's row value is found by SelectedFieldItemText among its checked columns.
            var leftDataCl = Array.Find(parentQuery._parentSQLData.ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == leftClName.SelectedFieldItemText);
            // UseMongoValue selects which parent value is compared: OldMongoDataValue or
            // SQLDataValue. A null or empty chosen value stops the match with an exception.
            if (!columnInfo.ConverterFunction.UseMongoValue)
            {
                if (leftDataCl == null || leftDataCl.SQLDataValue == null || leftDataCl.SQLDataValue.ToString() == "")
                {
                    throw new Exception($"Condition Filter field {columnInfo.SelectedFieldItemText} fail, left column null or empty");
                }
            }
            if (columnInfo.ConverterFunction.UseMongoValue)
            {
                if (leftDataCl == null || leftDataCl.OldMongoDataValue == null || leftDataCl.OldMongoDataValue.ToString() == "")
                {
                    throw new Exception($"Condition Filter field {columnInfo.SelectedFieldItemText} fail, left column null or empty");
                }
            }

            // The right column is looked up by Index in this sub-query's own mapping.
            var rightClName= _query.MappingInfo.MappingColumnInfos.Find(x => x.Index == conditionFilter.ConditionRightSelectedValue);
            if (rightClName == null)
            {
                throw new Exception($"Condition Filter field {columnInfo.SelectedFieldItemText} fail, right column null");
            }

            // Trace with filters F0 (parent ID to ParentID) and F1 (a next operator index other
            // than 1), rows r1 {ParentID 5, Kind x} and r2 {ParentID 5, Kind y}, and a parent row
            // with ID 5 and Kind y. F0 first hits r1, so the method recurses with [r1, r2] on F1,
            // and F1 returns r2.
            if (columnInfo.ConverterFunction.UseMongoValue)
            {
                queryText += $"{rightClName.SelectedFieldItemText} = {leftDataCl.OldMongoDataValue}, ";
                foreach (RowInfo sqlData in allSqlData)
                {
                    
                    var rightVal = sqlData.GetSQLColumnValue(rightClName.SQLColumnName);
                    if (rightVal != null && rightVal.Equals(leftDataCl.OldMongoDataValue))
                    {
                        if (columnInfo.ConverterFunction.ConditionFilters.Count == conditionFilterIndex + 1)
                        {
                            return sqlData;
                        }
                        else if (columnInfo.ConverterFunction.ConditionFilters[conditionFilterIndex + 1].ConditionOperatorSelectedIndex == 1)
                        {
                            return sqlData;
                        }

                        // Otherwise the next filter is checked against the rows matching this one.
                        // Its result, including null, is returned as is.
                        return GetCFromAllSQLData(conditionFilterIndex + 1, parentQuery, columnInfo, allSqlData.FindAll(x => { var v = x.GetSQLColumnValue(rightClName.SQLColumnName); return v != null && v.Equals(leftDataCl.OldMongoDataValue); }), ref queryText);
                    }
                }
            }
            else
            {
                // The non-Mongo branch writes SQLColumnName into queryText, where the Mongo branch
                // writes SelectedFieldItemText.
                queryText += $"{rightClName.SQLColumnName} = {leftDataCl.SQLDataValue}, ";
                foreach (RowInfo sqlData in allSqlData)
                {
                    var rightVal = sqlData.GetSQLColumnValue(rightClName.SQLColumnName);
                    if (rightVal != null && rightVal.Equals(leftDataCl.SQLDataValue))
                    {
                        if (columnInfo.ConverterFunction.ConditionFilters.Count == conditionFilterIndex + 1)
                        {
                            return sqlData;
                        }
                        else if (columnInfo.ConverterFunction.ConditionFilters[conditionFilterIndex + 1].ConditionOperatorSelectedIndex == 1)
                        {
                            return sqlData;
                        }

                        // As in the Mongo branch, the recursive result is returned as is, so a row
                        // set that fails a later filter gives null even if other rows pass.
                        return GetCFromAllSQLData(conditionFilterIndex + 1, parentQuery, columnInfo, allSqlData.FindAll(x => { var v = x.GetSQLColumnValue(rightClName.SQLColumnName); return v != null && v.Equals(leftDataCl.SQLDataValue); }), ref queryText);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the loader by the sub-query's server type. CSV and JSON use the "2" readers, and
        /// any other type throws.
        /// </summary>
        private List<RowInfo> LoadAllSubQueryData(MappingColumnInfo columnInfo, Guid runSubQuerySessionId, QueryServiceInfomation parentQuery)
        {
            
            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer 
                || _query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle 
                || _query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL)
            {
                return LoadAllSubQuerySQLData(columnInfo, runSubQuerySessionId, parentQuery);
            }

            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.API)
            {
                return LoadAllSubQueryApiData(columnInfo, runSubQuerySessionId, parentQuery);
            }

            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB)
            {
                return LoadAllSubQueryMongoData(columnInfo, runSubQuerySessionId, parentQuery);
            }

            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV)
            {
                return LoadAllSubQueryCSVData2(columnInfo, runSubQuerySessionId, parentQuery);
            }
            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.JSON)
            {
                return LoadAllSubQueryJSONData2(columnInfo, runSubQuerySessionId, parentQuery);
            }
            throw new Exception($"source server type not support one to many data");
        }

        
        /// <summary>
        /// Reads the JSON source for a sub-query. Cached rows are returned only when
        /// _columnSessionIdDict holds this run's session id and _columnSQLDataDict has rows for the
        /// column name. Folder-sync sources are refused. An empty or null read returns null without
        /// recording the session.
        /// </summary>
        private List<RowInfo> LoadAllSubQueryJSONData2(MappingColumnInfo columnInfo, Guid runSubQuerySessionId, QueryServiceInfomation parentQuery)
        {

            var isReload = false;
            // A placeholder entry makes sure the session comparison below has a key to read.
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, Guid.Empty);
            }
            if (_columnSessionIdDict[columnInfo.SelectedFieldItemText] != runSubQuerySessionId
                || !_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                isReload = true;
            }
            if (!isReload)
            {
                return _columnSQLDataDict[columnInfo.SelectedFieldItemText];
            }

            if(_query.SQLConnectionInfo.IsFolderSync)
            {
                throw new Exception($"Sub query JSON not support sync from folder");
            }
            var data = ReadJSONFileData(parentQuery, null, null, true, false);
               
            if(data == null || data.Count == 0)
            {
                return null;
            }

            // Only the session id is recorded here; the rows go straight to the caller and are not
            // put into _columnSQLDataDict.
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, runSubQuerySessionId);
            }
            else
            {
                _columnSessionIdDict[columnInfo.SelectedFieldItemText] = runSubQuerySessionId;
            }
            
            return data;
        }
        /// <summary>
        /// Works the same way as the JSON loader but reads through ReadCSVFileData: the same cache
        /// check, the same folder-sync refusal and null on empty data.
        /// </summary>
        private List<RowInfo> LoadAllSubQueryCSVData2(MappingColumnInfo columnInfo, Guid runSubQuerySessionId, QueryServiceInfomation parentQuery)
        {

            var isReload = false;
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, Guid.Empty);
            }
            if (_columnSessionIdDict[columnInfo.SelectedFieldItemText] != runSubQuerySessionId
                || !_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                isReload = true;
            }
            if (!isReload)
            {
                return _columnSQLDataDict[columnInfo.SelectedFieldItemText];
            }

            if(_query.SQLConnectionInfo.IsFolderSync)
            {
                throw new Exception($"Sub query CSV not support sync from folder");
            }
            var data = ReadCSVFileData(parentQuery, null, null, true, false);
          
            if (data == null || data.Count == 0)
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
            
            return data;
        }

        /// <summary>
        /// Loads every sub-query document from MongoDB for one converter column, applying the
        /// custom WHERE filter with the parent row's values filled in. The result goes through
        /// GroupSqlRowData, is cached when it does not depend on the parent row, and is tagged with
        /// this session id. The connection is closed in the finally block even when the query
        /// throws.
        /// </summary>
        private List<RowInfo> LoadAllSubQueryMongoData(MappingColumnInfo columnInfo, Guid runSubQuerySessionId, QueryServiceInfomation parentQuery)
        {
            bool isReload = false;
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, Guid.Empty);
            }
            if (_columnSessionIdDict[columnInfo.SelectedFieldItemText] != runSubQuerySessionId
                || !_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                isReload = true;
            }

            if (!isReload)
            {
                return _columnSQLDataDict[columnInfo.SelectedFieldItemText];
            }

            var customOrderColumn = GetCustomOrderColumn();
            // Called so that selectColumnNames is filled before the ColumnDataManager below is
            // created from it.
            var selectColumn = GetSelectColumn();

            var customWhereQuery = "";
            if (!String.IsNullOrEmpty(_query.InsertAndUpdateInfo.CustomWhereQuery))
            {
                customWhereQuery = _query.InsertAndUpdateInfo.CustomWhereQuery.Trim();
            }


            customWhereQuery = FormatCustomQueryFilter(customWhereQuery);


            // A "[SQLColumnName]" placeholder in the filter is replaced by the parent row's value.
            // For example, "[CityId]" with a parent value of 7 becomes 7. Any such replacement
            // makes the result specific to this parent row, so it is not cached.
            bool isSaveCache = true;
            foreach (ColumnDataObj columnData in parentQuery._parentSQLData.ColumnDatas)
            {
                if (columnData.SQLDataValue != null)
                {//key
                    var key = $"[{columnData.D.SQLColumnName}]";
                    if (customWhereQuery.Contains(key))
                    {
                        customWhereQuery = customWhereQuery.Replace(key, columnData.SQLDataValue.ToString());
                        isSaveCache = false;
                    }
                }
            }

            if (customWhereQuery.Length > 0)
            {
                _query.AddLog(LogItem.Info("Execute command: " + customWhereQuery));
            }

            var mongoDb = MongoDbHelper.ConnectMongoDb(_query.SQLConnectionInfo, _query);
            try
            {
                // An empty filter is passed as null, so the whole collection is read.
                var rows = mongoDb.GetCollection(_query.SQLConnectionInfo.TableName).FindAll(parentQuery, customWhereQuery.Length > 0 ? customWhereQuery : null);

                // The previous ColumnDataManager is released before a new one is built for this
                // load.
                if (_columnDataManager != null)
                {
                    ReleaseColumnDataObj();
                }
                _columnDataManager = new ColumnDataManager(_query, selectColumnNames);

                // Row numbers passed to RowInfoHelper.Create start at 1.
                int rowIndex = 1;
                List<RowInfo> allSqlData = new List<RowInfo>();
                foreach (BsonDocument row in rows)
                {
                    allSqlData.Add(RowInfoHelper.Create(row, _query, rowIndex, _columnDataManager));
                    rowIndex++;
                }

                // Returning null here skips both the cache and the session update, so the next
                // call queries again.
                if (allSqlData == null || allSqlData.Count == 0)
                {
                    return null;
                }
                // The cache holds the grouped rows, so cached and fresh results have the same
                // shape.
                allSqlData = GroupSqlRowData(allSqlData, 0, parentQuery, true, columnInfo);

                // With isSaveCache false nothing is stored, and the next call for this column
                // loads again because _columnSQLDataDict has no entry.
                if (isSaveCache)
                {
                    if (!_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
                    {
                        _columnSQLDataDict.Add(columnInfo.SelectedFieldItemText, allSqlData);
                    }
                    else
                    {
                        _columnSQLDataDict[columnInfo.SelectedFieldItemText] = allSqlData;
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

                return allSqlData;
            }
            finally
            {
                if (mongoDb != null)
                    mongoDb.Close();
            }
           
        }

        /// <summary>
        /// Loads sub-query rows from an API after filling "[SQLColumnName]" placeholders from the
        /// parent row. An empty response throws here, where the Mongo loader returns null. The
        /// cache and session rules are the same as in the Mongo loader.
        /// </summary>
        private List<RowInfo> LoadAllSubQueryApiData(MappingColumnInfo columnInfo, Guid runSubQuerySessionId, QueryServiceInfomation parentQuery)
        {
            bool isReload = false;
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, Guid.Empty);
            }
            if (_columnSessionIdDict[columnInfo.SelectedFieldItemText] != runSubQuerySessionId
                || !_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                isReload = true;
            }

            if (!isReload)
            {
                return _columnSQLDataDict[columnInfo.SelectedFieldItemText];
            }
            var selectColumn = GetSelectColumn();

            // ServiceName on the connection serves as the custom column list for the API call. A
            // null user name, password or list becomes empty so that Replace below can run.
            var apiUrl = _query.SQLConnectionInfo.GetFormatSubApiUrl(_query);
            var customColummList = _query.SQLConnectionInfo.ServiceName != null ? _query.SQLConnectionInfo.ServiceName : string.Empty;
            var apiUserName = _query.SQLConnectionInfo.UserName != null ? _query.SQLConnectionInfo.UserName : string.Empty;
            var apiPassword = _query.SQLConnectionInfo.PassWord != null ? _query.SQLConnectionInfo.PassWord : string.Empty;

            bool isSaveCache = true;
            foreach (ColumnDataObj columnData in parentQuery._parentSQLData.ColumnDatas)
            {
                if (columnData.SQLDataValue != null)
                {
                    //key
                    var key = $"[{columnData.D.SQLColumnName}]";
                    // Only a key found in the URL triggers replacement, and then it is applied to
                    // all four values. The URL copy is escaped with Uri.EscapeDataString, so "A B"
                    // becomes "A%20B", while the column list and credentials get the raw value.
                    if (apiUrl.Contains(key))
                    {
                        apiUrl = apiUrl.Replace(key, System.Uri.EscapeDataString(columnData.SQLDataValue.ToString()));
                        customColummList = customColummList.Replace(key, columnData.SQLDataValue.ToString());
                        apiUserName = apiUserName.Replace(key, columnData.SQLDataValue.ToString());
                        apiPassword = apiPassword.Replace(key, columnData.SQLDataValue.ToString());
                        isSaveCache = false;
                    }
                }
            }

            // An empty column list is passed to ApiHelper as null.
            if (customColummList.Length == 0)
            {
                customColummList = null;
            }

            if (_columnDataManager != null)
            {
                ReleaseColumnDataObj();
            }
            _columnDataManager = new ColumnDataManager(_query, selectColumnNames);

            // ParseAPIData is handed in as the response parser, and log messages from the helper
            // are appended to this query's log.
            var allSqlData = ApiHelper.GetData(parentQuery, _columnDataManager, null, apiUrl
                                                    , _query.SQLConnectionInfo.ApiGetTokenAddress, _query.SQLConnectionInfo.CustomApiHeaderList
                                                    , customColummList, apiUserName, apiPassword
                                                    , _query.SQLConnectionInfo.ApiUserNameField, _query.SQLConnectionInfo.ApiPasswordField
                                                    , _query.SQLConnectionInfo.SortFileBy, _query.SQLConnectionInfo.FileEncoding, _query.SQLConnectionInfo.Delimiter, _query.SQLConnectionInfo.DatabaseName
                                                    , _query.SQLConnectionInfo.HasFormatAPIResponseConverter ? _query.SQLConnectionInfo.FormatApiResponseDataFunction : null
                                                    , ParseAPIData
                                                    , (msg, logType) =>
                                                    {
                                                        this._query.AddLog(LogItem.Log(msg, logType));
                                                    });

            if (allSqlData == null || allSqlData.Count == 0)
            {
                throw new Exception("API return empty");
            }

            // As in the Mongo loader, rows are grouped before they are cached and returned.
            allSqlData = GroupSqlRowData(allSqlData, 0, parentQuery, true, columnInfo);

            if (isSaveCache)
            {
                if (!_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
                {
                    _columnSQLDataDict.Add(columnInfo.SelectedFieldItemText, allSqlData);
                }
                else
                {
                    _columnSQLDataDict[columnInfo.SelectedFieldItemText] = allSqlData;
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

            return allSqlData;
        }
    }
}
