/*
 * Reads rows back from the destination for the data-integrity check, reads selected source columns
 * for delete handling, starts dependent queries after a run, and writes rows to CSV and JSON
 * export buffers. GetDataIntegrity queries a MongoDB, SQL Server or MySQL destination with the
 * integrity filter, and ParseMongoDataList or ParseSQLDataList turns the results into
 * MongoDataValueCls items keyed by SQL column name, each with an id. GetDeleteSQLDataValue sends
 * file sources through the row readers and database sources through per-row reader callbacks.
 * RunQueryAfter and RunGroupQueryAfter start queries that wait on this one or its group; the group
 * case uses a background waiter guarded by a lock on QueryService. The save methods pick a writer
 * by destination type, share _triggerData with the trigger helpers and advance
 * _query.LastOrderValue.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using ObdeNix.CrossSync.Models;
using ObdeNix.CrossSync.Services;
using Oracle.DataAccess.Client;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Exceptions;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using static SQLServer2MongoDb.Base.Global;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Returns null, not an empty list, when the destination gives no rows or when none of them
        /// maps to a checked column, so callers must check for null. Any destination type other
        /// than MongoDB, SQL Server or MySQL also returns null.
        /// </summary>
        private List<MongoDataValueCls> GetDataIntegrity(DestDataServer mongoDb)
        {
            switch (_query.MongoDBConnectionInfo.ServerType)
            {
                case (int)ServerTypeEnum.MongoDB:
                    {
                        MongoDbCollection mongoDbCollection = mongoDb._mongoDbCollection;
                        // The MongoDB branch asks GetQueryFilter for its Mongo form (argument
                        // true). The SQL branches ask for the prefixed-key form (argument 1) and
                        // turn that into a WHERE clause themselves.
                        Dictionary<string, object> queryFilter = _query.Query.DataIntegrity.GetQueryFilter(true);
                        List<string> mappingCheckedField = _query.Query.DataIntegrity.GetSelectFields(_query);
                        // The _id is added so that each document can carry its ObjectId.
                        // ParseMongoDataList removes it again from the same list before mapping
                        // the value fields.
                        if (!mappingCheckedField.Contains("_id")) mappingCheckedField.Add("_id");
                        // The fetch goes through the collection wrapper and passes this service
                        // along. The returned list holds only the projected fields plus _id.
                        List<BsonDocument> bsonDocuments = mongoDbCollection.Find(this, queryFilter, mappingCheckedField);
                        if (bsonDocuments.Count == 0) return null;
                        _query.AddLog(LogItem.Success("Get success {0} documents on mongodb...", bsonDocuments.Count));
                        List<MongoDataValueCls> mongoDataSet = ParseMongoDataList(bsonDocuments, mappingCheckedField);
                        if (mongoDataSet.Count == 0) return null;
                        return mongoDataSet;
                    }
                case (int)ServerTypeEnum.SQLServer:
                    {
                        // Keys in this form look like "_gte__3Updated": a prefix that names the
                        // operator, followed by the column name.
                        Dictionary<string, object> queryFilter = _query.Query.DataIntegrity.GetQueryFilter(1);
                        List<string> mappingCheckedField = _query.Query.DataIntegrity.GetSelectFields(_query);
                        // The key column has to be in the SELECT list because ParseSQLDataList
                        // reads row[KeyColumn] to fill MongoId for every row it keeps.
                        if (!mappingCheckedField.Contains(mongoDb.KeyColumn))
                            mappingCheckedField.Add(mongoDb.KeyColumn);

                        // Maps parameter names to their values. Because each name is built from
                        // the current Count before Add, the names run @p0, @p1, @p2 in filter
                        // order and never collide.
                        Dictionary<string, object> _paramApis = new Dictionary<string, object>();
                        string whereFilters = "";
                        // A key that matches none of the five prefixes adds no condition and no
                        // parameter.
                        foreach (KeyValuePair<string, object> keyValuePair in queryFilter)
                        {
                            // The filter key's prefix picks the comparison operator and the rest
                            // of the key is the column name. Each value gets its own numbered
                            // parameter.
                            if (keyValuePair.Key.StartsWith("_gt__3"))
                            {
                                string field = keyValuePair.Key.Substring("_gt__3".Length);
                                whereFilters += string.Format(" [{0}] > @p{1} AND", field, _paramApis.Count);
                                _paramApis.Add("@p" + _paramApis.Count, keyValuePair.Value);
                            }
                            else if (keyValuePair.Key.StartsWith("_lt__3"))
                            {
                                string field = keyValuePair.Key.Substring("_lt__3".Length);
                                whereFilters += string.Format(" [{0}] < @p{1} AND", field, _paramApis.Count);
                                _paramApis.Add("@p" + _paramApis.Count, keyValuePair.Value);
                            }
                            else if (keyValuePair.Key.StartsWith("_gte__3"))
                            {
                                string field = keyValuePair.Key.Substring("_gte__3".Length);
                                whereFilters += string.Format(" [{0}] >= @p{1} AND", field, _paramApis.Count);
                                _paramApis.Add("@p" + _paramApis.Count, keyValuePair.Value);
                            }
                            else if (keyValuePair.Key.StartsWith("_lte__3"))
                            {
                                string field = keyValuePair.Key.Substring("_lte__3".Length);
                                whereFilters += string.Format(" [{0}] <= @p{1} AND", field, _paramApis.Count);
                                _paramApis.Add("@p" + _paramApis.Count, keyValuePair.Value);
                            }
                            else if (keyValuePair.Key.StartsWith("_ne__3"))
                            {
                                string field = keyValuePair.Key.Substring("_ne__3".Length);
                                // When the deleted-marker field is added to the collection and is
                                // not declared NOT NULL, rows where that column is NULL would fail
                                // a plain <> test. The OR IS NULL form keeps them. Example:
                                // {"_ne__3Deleted": true} becomes " ([Deleted] <> @p0 OR [Deleted]
                                // is NULL) AND".
                                if (_query.Query.DataIntegrity.AddFieldToCollection && !mongoDb.NotNullColumns.Contains(_query.Query.DataIntegrity.DeletedField))
                                {
                                    whereFilters += string.Format(" ([{0}] <> @p{1} OR [{0}] is NULL) AND", field, _paramApis.Count);
                                }
                                else
                                {
                                    whereFilters += string.Format(" [{0}] <> @p{1} AND", field, _paramApis.Count);
                                }
                                _paramApis.Add("@p" + _paramApis.Count, keyValuePair.Value);
                            }
                        }

                        // Field names are wrapped in SQL Server brackets and joined with commas.
                        // For example, [Name],[Price],[Id] once the last comma is cut.
                        string _fields = "";
                        foreach (string f in mappingCheckedField)
                        {
                            _fields += "[" + f + "],";
                        }
                        if (_fields.Length > 0) _fields = _fields.Substring(0, _fields.Length - 1);
                        else _fields = "*";

                        // Drops the trailing AND left by the loop above.
                        if (whereFilters.Length > 0) whereFilters = whereFilters.Substring(0, whereFilters.Length - 4);
                        // The table queried is the destination's CollectionName. For example,
                        // filters "_gt__3Price" and "_ne__3Deleted" give "SELECT [Name],[Id] from
                        // Products WHERE  [Price] > @p0 AND [Deleted] <> @p1".
                        string queryData = string.Format("SELECT {0} from {1} {2}", _fields, _query.MongoDBConnectionInfo.CollectionName,
                            whereFilters.Length > 0 ? "WHERE " + whereFilters : "");
                        // With no filters, the parameter dictionary goes in as null instead of
                        // empty.
                        DataTable dataTable = SQLServerHelper.GetDataTable(this, mongoDb._sqlConnection, queryData, _paramApis.Count > 0 ? _paramApis : null);
                        if (dataTable.Rows.Count == 0) return null;
                        _query.AddLog(LogItem.Success("Get success {0} records on sql server...", dataTable.Rows.Count));
                        // The MySQL branch reuses this same parser, since both branches return a
                        // DataTable.
                        List<MongoDataValueCls> mongoDataSet = ParseSQLDataList(dataTable, mappingCheckedField, mongoDb);
                        if (mongoDataSet.Count == 0) return null;
                        return mongoDataSet;
                    }
                case (int)ServerTypeEnum.MySQL:
                    {
                        // Same shape as the SQL Server branch, except that names are quoted with
                        // backticks (the table name too) and the query runs on the MySQL
                        // connection.
                        Dictionary<string, object> queryFilter = _query.Query.DataIntegrity.GetQueryFilter(1);
                        List<string> mappingCheckedField = _query.Query.DataIntegrity.GetSelectFields(_query);
                        if (!mappingCheckedField.Contains(mongoDb.KeyColumn))
                            mappingCheckedField.Add(mongoDb.KeyColumn);

                        Dictionary<string, object> _paramApis = new Dictionary<string, object>();
                        string whereFilters = "";
                        // The prefix order matters only between distinct prefixes. "_gte__3" does
                        // not start with "_gt__3", because the fourth character differs, so every
                        // key reaches exactly one branch.
                        foreach (KeyValuePair<string, object> keyValuePair in queryFilter)
                        {
                            if (keyValuePair.Key.StartsWith("_gt__3"))
                            {
                                string field = keyValuePair.Key.Substring("_gt__3".Length);
                                whereFilters += string.Format(" `{0}` > @p{1} AND", field, _paramApis.Count);
                                _paramApis.Add("@p" + _paramApis.Count, keyValuePair.Value);
                            }
                            else if (keyValuePair.Key.StartsWith("_lt__3"))
                            {
                                string field = keyValuePair.Key.Substring("_lt__3".Length);
                                whereFilters += string.Format(" `{0}` < @p{1} AND", field, _paramApis.Count);
                                _paramApis.Add("@p" + _paramApis.Count, keyValuePair.Value);
                            }
                            else if (keyValuePair.Key.StartsWith("_gte__3"))
                            {
                                string field = keyValuePair.Key.Substring("_gte__3".Length);
                                whereFilters += string.Format(" `{0}` >= @p{1} AND", field, _paramApis.Count);
                                _paramApis.Add("@p" + _paramApis.Count, keyValuePair.Value);
                            }
                            else if (keyValuePair.Key.StartsWith("_lte__3"))
                            {
                                string field = keyValuePair.Key.Substring("_lte__3".Length);
                                whereFilters += string.Format(" `{0}` <= @p{1} AND", field, _paramApis.Count);
                                _paramApis.Add("@p" + _paramApis.Count, keyValuePair.Value);
                            }
                            else if (keyValuePair.Key.StartsWith("_ne__3"))
                            {
                                string field = keyValuePair.Key.Substring("_ne__3".Length);
                                if (_query.Query.DataIntegrity.AddFieldToCollection && !mongoDb.NotNullColumns.Contains(_query.Query.DataIntegrity.DeletedField))
                                {
                                    whereFilters += string.Format(" (`{0}` <> @p{1} OR `{0}` is NULL) AND", field, _paramApis.Count);
                                }
                                else
                                {
                                    whereFilters += string.Format(" `{0}` <> @p{1} AND", field, _paramApis.Count);
                                }
                                _paramApis.Add("@p" + _paramApis.Count, keyValuePair.Value);
                            }
                        }

                        string _fields = "";
                        foreach (string f in mappingCheckedField)
                        {
                            _fields += "`" + f + "`,";
                        }
                        if (_fields.Length > 0) _fields = _fields.Substring(0, _fields.Length - 1);
                        else _fields = "*";

                        // Four characters are cut because each condition ends in " AND". For
                        // example, " `Price` > @p0 AND" becomes " `Price` > @p0".
                        if (whereFilters.Length > 0) whereFilters = whereFilters.Substring(0, whereFilters.Length - 4);
                        string queryData = string.Format("SELECT {0} from `{1}` {2}", _fields, _query.MongoDBConnectionInfo.CollectionName,
                            whereFilters.Length > 0 ? "WHERE " + whereFilters : "");
                        DataTable dataTable = MySQLHelper.GetDataTable(this, mongoDb._mysqlConnection, queryData, _paramApis.Count > 0 ? _paramApis : null);
                        if (dataTable.Rows.Count == 0) return null;
                        _query.AddLog(LogItem.Success("Get success {0} records on mysql...", dataTable.Rows.Count));
                        List<MongoDataValueCls> mongoDataSet = ParseSQLDataList(dataTable, mappingCheckedField, mongoDb);
                        if (mongoDataSet.Count == 0) return null;
                        return mongoDataSet;
                    }
                default:
                    {
                        return null;
                    }
            }
        }



        /// <summary>
        /// Creates _triggerData and its ResponseDatas dictionary on first use, then stores or
        /// overwrites the "totalItems" entry. Repeated calls keep only the latest count, stored as
        /// uint.
        /// </summary>
        private void AddTotalItemToTriggerData(uint totalItems)
        {
            if (_triggerData == null) _triggerData = new ExecTriggerData();
            if (_triggerData.ResponseDatas == null) _triggerData.ResponseDatas = new Dictionary<string, object>();
            if (!_triggerData.ResponseDatas.ContainsKey("totalItems"))
            {
                _triggerData.ResponseDatas.Add("totalItems", totalItems);
            }
            else
            {
                _triggerData.ResponseDatas["totalItems"] = totalItems;
            }
        }


        /// <summary>
        /// Turns MongoDB documents into MongoDataValueCls items. Each selected field is matched to
        /// a checked mapping column through SelectedFieldItemText, and its raw BSON value is stored
        /// under that column's SQLColumnName.
        /// </summary>
        private List<MongoDataValueCls> ParseMongoDataList(List<BsonDocument> items, List<string> selectFields)
        {
            // This edits the caller's list in place, so _id is no longer in mappingCheckedField
            // after the call.
            selectFields.Remove("_id");
            List<MongoDataValueCls> data = new List<MongoDataValueCls>();
            foreach (BsonDocument item in items)
            {
                // A document without an _id is skipped, because the item has nowhere to keep its
                // identity.
                if (!item.TryGetValue("_id", out BsonValue _id)) continue;

                MongoDataValueCls sqlDataItem = new MongoDataValueCls();
                foreach (string f in selectFields)
                {
                    if (sqlDataItem.MongoValues.ContainsKey(f)) continue;
                    // Fields missing from the document are skipped, not stored as null, so an item
                    // can hold fewer keys than selectFields.
                    if (!item.TryGetValue(f, out BsonValue value)) continue;
                    MappingColumnInfo mappingCheckedColumn = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == f);
                    if (mappingCheckedColumn == null) continue;
                    // RawValue unwraps the BsonValue into its .NET form. FirstValueKey records the
                    // SQL column name of the first value stored.
                    sqlDataItem.MongoValues.Add(mappingCheckedColumn.SQLColumnName, value.RawValue);
                    if (sqlDataItem.FirstValueKey == null)
                        sqlDataItem.FirstValueKey = mappingCheckedColumn.SQLColumnName;
                }
                if (sqlDataItem.MongoValues.Count > 0)
                {
                    // AsObjectId assumes the _id is an ObjectId and throws for any other BSON
                    // type. Documents that gave no mapped values are dropped before this point.
                    sqlDataItem.MongoId = _id.AsObjectId;
                    data.Add(sqlDataItem);
                }
            }
            return data;
        }

        /// <summary>
        /// Turns destination SQL rows into MongoDataValueCls items. Values go through
        /// GetSQLDataValueRow using the matching checked mapping column, and each item gets its id
        /// from the key column.
        /// </summary>
        private List<MongoDataValueCls> ParseSQLDataList(DataTable dataTable, List<string> selectFields, DestDataServer destDataServer)
        {
            // The key column is removed from the value fields only when other fields remain. If it
            // is the only selected field, it stays and its value is also stored as a data value.
            // This edits the caller's list in place.
            if (selectFields.Count > 1)
            {
                selectFields.Remove(destDataServer.KeyColumn);
            }
            List<MongoDataValueCls> data = new List<MongoDataValueCls>();
            foreach (DataRow row in dataTable.Rows)
            {
                MongoDataValueCls sqlDataItem = new MongoDataValueCls();
                foreach (string f in selectFields)
                {
                    if (sqlDataItem.MongoValues.ContainsKey(f)) continue;
                    MappingColumnInfo mappingCheckedColumn = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == f);
                    if (mappingCheckedColumn == null) continue;
                    // NULL cells are skipped, so an item only holds keys for non-NULL columns. A
                    // row that is NULL in every mapped column is dropped.
                    if (row[f] == DBNull.Value) continue;
                    sqlDataItem.MongoValues.Add(mappingCheckedColumn.SQLColumnName, GetSQLDataValueRow(row[f], mappingCheckedColumn, destDataServer));
                    if (sqlDataItem.FirstValueKey == null)
                        sqlDataItem.FirstValueKey = mappingCheckedColumn.SQLColumnName;
                }
                if (sqlDataItem.MongoValues.Count > 0)
                {
                    // If the key column has its own checked mapping, the id goes through the same
                    // conversion as the values. Otherwise the raw cell value is used as is.
                    MappingColumnInfo mappingCheckedColumn = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == destDataServer.KeyColumn);
                    if (mappingCheckedColumn == null)
                    {
                        sqlDataItem.MongoId = row[destDataServer.KeyColumn];
                    }
                    else
                    {
                        sqlDataItem.MongoId = GetSQLDataValueRow(row[destDataServer.KeyColumn], mappingCheckedColumn, destDataServer);
                    }
                    data.Add(sqlDataItem);
                }

            }
            return data;
        }


        /// <summary>
        /// Returns one dictionary per source row, holding only the column names that are keys of
        /// selectColumns; the dictionary's values are not used. Excel, CSV and JSON sources use the
        /// file readers. SQL Server and MySQL use their helpers, and every other type goes to the
        /// Oracle helper.
        /// </summary>
        private List<Dictionary<string, object>> GetDeleteSQLDataValue(Dictionary<string, object> selectColumns, CustomQueryFilter customFilter = null)
        {
            if (this._query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel)
            {
                // customFilter goes straight to the file reader. The trailing true is the same
                // flag all three file readers get on this delete path.
                List<RowInfo> rows = ReadExcelFileData(this, customFilter, null, true);
                return ParseCSVExcelDeleteData(rows, selectColumns);
            }
            else if (this._query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV)
            {
                List<RowInfo> rows = ReadCSVFileData(this, customFilter, null, true, false);
                return ParseCSVExcelDeleteData(rows, selectColumns);
            }
            else if (this._query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.JSON)
            {
                List<RowInfo> rows = ReadJSONFileData(this, customFilter, null, true, false);
                return ParseJSONExcelDeleteData(rows, selectColumns);
            }

            // Builds an unfiltered SELECT over the whole source table, with each column quoted
            // through GetSyntaxColumnName. It needs at least one entry in selectColumns, because
            // the Substring below removes a single trailing comma.
            string query = "SELECT ";
            foreach (KeyValuePair<string, object> item in selectColumns)
            {
                query += this._query.SQLConnectionInfo.GetSyntaxColumnName(item.Key) + ",";
            }
            query = query.Substring(0, query.Length - 1);
            query += " FROM " + this._query.SQLConnectionInfo.TableName;
            List<Dictionary<string, object>> rowSelectColumns = null;
            if (this._query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer)
            {
                // The callback runs per data row and maps that row into a dictionary. The helper
                // collects these dictionaries into the returned list.
                rowSelectColumns = SQLServerHelper.GetData(this, this._query.SQLConnectionInfo, query, null, (da, r) => ParseDeleteSQLDataValue(da, selectColumns));
            }
            else if (this._query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL)
            {
                rowSelectColumns = MySQLHelper.GetData(this, this._query.SQLConnectionInfo, query, null, (da, r) => ParseDeleteMySQLDataValue(da, selectColumns));
            }
            else
            {
                rowSelectColumns = OracleServerHelper.GetData(this, this._query.SQLConnectionInfo, query, null, (da, r) => ParseDeleteOracleDataValue(da, selectColumns));
            }
            return rowSelectColumns;
        }

        /// <summary>
        /// Reads each requested column by name from the current SqlDataReader row and turns DBNull
        /// into null, so callers only ever see null for missing data. The two methods that follow
        /// do the same for MySQL and Oracle readers.
        /// </summary>
        private Dictionary<string, object> ParseDeleteSQLDataValue(SqlDataReader da, Dictionary<string, object> selectColumns)
        {
            Dictionary<string, object> rowSelectColumns = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> item in selectColumns)
            {
                rowSelectColumns.Add(item.Key, da[item.Key] != DBNull.Value ? da[item.Key] : null);
            }
            return rowSelectColumns;
        }

        private Dictionary<string, object> ParseDeleteMySQLDataValue(MySql.Data.MySqlClient.MySqlDataReader da, Dictionary<string, object> selectColumns)
        {
            Dictionary<string, object> rowSelectColumns = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> item in selectColumns)
            {
                rowSelectColumns.Add(item.Key, da[item.Key] != DBNull.Value ? da[item.Key] : null);
            }
            return rowSelectColumns;
        }

        private Dictionary<string, object> ParseDeleteOracleDataValue(OracleDataReader da, Dictionary<string, object> selectColumns)
        {
            Dictionary<string, object> rowSelectColumns = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> item in selectColumns)
            {
                rowSelectColumns.Add(item.Key, da[item.Key] != DBNull.Value ? da[item.Key] : null);
            }
            return rowSelectColumns;
        }


        /// <summary>
        /// Returns null when the reader returned null, and an empty list when no row has any
        /// requested column. Rows matching no requested column are dropped, not kept as empty
        /// dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> ParseCSVExcelDeleteData(List<RowInfo> rows, Dictionary<string, object> selectColumns)
        {
            if (rows == null) return null;
            List<Dictionary<string, object>> cSVExcelDeleteData = new List<Dictionary<string, object>>();
            foreach (RowInfo rowInfo in rows)
            {
                Dictionary<string, object> rowSelectColumns = new Dictionary<string, object>();
                foreach (ColumnDataObj columnData in rowInfo.ColumnDatas)
                {
                    // Matching goes by the column's SQLColumnName. The stored value is
                    // SQLDataValue, the source-side value, not the converted destination value.
                    if (selectColumns.ContainsKey(columnData.D.SQLColumnName))
                        rowSelectColumns.Add(columnData.D.SQLColumnName, columnData.SQLDataValue);
                }
                if (rowSelectColumns.Count > 0) cSVExcelDeleteData.Add(rowSelectColumns);
            }
            return cSVExcelDeleteData;
        }

        /// <summary>
        /// Works exactly like ParseCSVExcelDeleteData and is used for JSON sources.
        /// </summary>
        private List<Dictionary<string, object>> ParseJSONExcelDeleteData(List<RowInfo> rows, Dictionary<string, object> selectColumns)
        {
            if (rows == null) return null;
            List<Dictionary<string, object>> cSVExcelDeleteData = new List<Dictionary<string, object>>();
            foreach (RowInfo rowInfo in rows)
            {
                Dictionary<string, object> rowSelectColumns = new Dictionary<string, object>();
                foreach (ColumnDataObj columnData in rowInfo.ColumnDatas)
                {
                    if (selectColumns.ContainsKey(columnData.D.SQLColumnName))
                        rowSelectColumns.Add(columnData.D.SQLColumnName, columnData.SQLDataValue);
                }
                if (rowSelectColumns.Count > 0) cSVExcelDeleteData.Add(rowSelectColumns);
            }
            return cSVExcelDeleteData;
        }




        /// <summary>
        /// Starts each open query tab that is idle, has no schedule, and names this query in
        /// RunAfterQueryId. RunAfterQueryCase 1 skips the start if reading the data failed, 2 skips
        /// it if syncing failed, 3 skips it if reading, syncing or the trigger failed, and any
        /// other case always starts it.
        /// </summary>
        private void RunQueryAfter()
        {
            foreach (QueryViewModel queryItem in Global.LayoutViewModel.QueryTabs)
            {
                if (!queryItem.IsSyncing)
                {
                    if (!queryItem.Query.IsEnableSchedule && !queryItem.Query.Schedule.Enable && queryItem.Query.RunAfterQueryId == _query.Query.Id)
                    {
                        if (!_getSyncDataFailed || queryItem.Query.RunAfterQueryCase != 1)
                        {
                            if (!_syncDataFailed || queryItem.Query.RunAfterQueryCase != 2)
                            {
                                // Example: with _syncDataFailed true, a case-3 query is held back,
                                // a case-2 query is held back, and a case-1 query still runs if
                                // reading the data succeeded.
                                if ((!_getSyncDataFailed && !_syncDataFailed && !this.RunTriggerFailed) || queryItem.Query.RunAfterQueryCase != 3)
                                {
                                    queryItem.RunQueryAsync();
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Same start rules as RunQueryAfter, but the dependents name this query's GroupId, not its
        /// Id. They are not started right away: they are gathered and handed to a waiter thread
        /// that starts them once no query in the group is syncing.
        /// </summary>
        private void RunGroupQueryAfter()
        {
            if (_query.Query.GroupId == null) return;
            List<Guid> runQueryAfterIds = null;
            // The lock makes the "is a waiter already registered" check and the registration into
            // one step, so parallel group members that finish together start at most one waiter
            // per group.
            lock (QueryService.Instance.LockWaitGroupQuerysFinished)
            {
                if (QueryService.Instance.WaitGroupQuerysFinished.Contains(_query.Query.GroupId))
                    return;// da ton tai 1 thread dang choj sync xong roi
                foreach (QueryViewModel queryItem in Global.LayoutViewModel.QueryTabs)
                {
                    // The finishing query itself is excluded, even if its own RunAfterQueryId
                    // points at its group.
                    if (queryItem.Query.Id == _query.Query.Id) continue;
                    if (!queryItem.IsSyncing)
                    {
                        if (!queryItem.Query.IsEnableSchedule && !queryItem.Query.Schedule.Enable && queryItem.Query.RunAfterQueryId.ToString() == _query.Query.GroupId)
                        {
                            if (!_getSyncDataFailed || queryItem.Query.RunAfterQueryCase != 1)
                            {
                                if (!_syncDataFailed || queryItem.Query.RunAfterQueryCase != 2)
                                {
                                    if ((!_getSyncDataFailed && !_syncDataFailed && !this.RunTriggerFailed) || queryItem.Query.RunAfterQueryCase != 3)
                                    {
                                        if (runQueryAfterIds == null)
                                            runQueryAfterIds = new List<Guid>();
                                        runQueryAfterIds.Add(queryItem.Query.Id);
                                    }

                                }
                            }
                        }
                    }
                }

                // The group is only registered when there is something to run. An early return
                // leaves WaitGroupQuerysFinished untouched.
                if (runQueryAfterIds == null) return;
                QueryService.Instance.WaitGroupQuerysFinished.Add(_query.Query.GroupId);
            }

            // The waiter is started after the lock is released. The waiter itself removes the
            // group from the set when it ends.
            WaitGroupQuerysFinishedThread(_query.Query.GroupId, runQueryAfterIds);
        }

        /// <summary>
        /// Runs on a background thread, so it does not keep the process alive at exit. It polls
        /// every 500 ms for up to 12 hours, which is 86,400,000 / 500 = 172,800 checks.
        /// </summary>
        private void WaitGroupQuerysFinishedThread(string groupId, List<Guid> runQueryListAfterGroupFinished)
        {
            Thread waitForGroupQuerysFinishedThread = new Thread(() =>
            {
                int limitTime = 12 * 60 * 60 * 1000; //12 hours
                while (limitTime > 0)
                {
                    Thread.Sleep(500);
                    limitTime -= 500;
                    // Once no member of the group is syncing, each collected id is looked up again
                    // and run only if the query still exists and still points at this group, since
                    // either may have changed while waiting.
                    if (!HasQueryOnGroupRunning(groupId))
                    {
                        foreach (Guid rQueryId in runQueryListAfterGroupFinished)
                        {
                            QueryViewModel rQuery = Global.LayoutViewModel.FindQueryById(rQueryId);
                            if (rQuery == null) continue;
                            if (rQuery.Query.RunAfterQueryId.ToString() != groupId) continue;
                            // RunQueryForce is marshalled to the UI dispatcher, because the query
                            // view models belong to the UI thread.
                            Util.Util.DispatcherBeginInvoke(() =>
                            {
                                rQuery.RunQueryForce();
                            });
                        }
                        break;
                    }

                }
                // This runs after a successful start and also after the 12-hour limit runs out, so
                // the group can be registered again either way. It uses the same lock as the
                // registration in RunGroupQueryAfter.
                lock (QueryService.Instance.LockWaitGroupQuerysFinished)
                {
                    QueryService.Instance.WaitGroupQuerysFinished.Remove(groupId);
                }

            })
            { IsBackground = true };
            waitForGroupQuerysFinishedThread.Start();
        }

        /// <summary>
        /// Returns true if any open tab in the given group is syncing. Tabs with a null GroupId
        /// only match when groupId is null too.
        /// </summary>
        private bool HasQueryOnGroupRunning(string groupId)
        {
            foreach (QueryViewModel queryItem in Global.LayoutViewModel.QueryTabs)
            {
                if (queryItem.IsSyncing && queryItem.Query.GroupId == groupId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clears the cached parent data, the selected column names, the last sub-query results and
        /// both column dictionaries, then calls Init.
        /// </summary>
        public void Reset()
        {
            _parentSQLData = null;
            selectColumnNames = null;
            _lastRunSubQueryData = null;
            _lastRunSubQueryDyData = null;
            _columnSessionIdDict.Clear();
            _columnSQLDataDict.Clear();
            Init();
        }

        /// <summary>
        /// Resets every sub-query reached through this query's mapping columns, at any depth, and
        /// then resets this service.
        /// </summary>
        private void ResetAllSubQueryData()
        {
            foreach (MappingColumnInfo mappingColumn in this._query.MappingInfo.MappingColumnInfos)
            {
                ResetAllSubQueryData(mappingColumn);
            }
            Reset();
        }

        /// <summary>
        /// The returned Task finishes only after the sync loop reports it is no longer syncing.
        /// Clearing _isRunning under _lockCS asks the loop to stop, and the task then checks
        /// _isSyncing every 10 ms.
        /// </summary>
        public Task Stop()
        {
            return Task.Factory.StartNew(() =>
            {
                //mean stop sync data

                lock (_lockCS)
                {
                    _isRunning = false;
                }

                while (_isSyncing)
                {
                    Thread.Sleep(10);
                }
            });
        }

        /// <summary>
        /// Only checked, non-custom columns whose converter is a SubQuery with a non-empty id are
        /// followed. Each sub-query found is reset through QueryService, then its own columns are
        /// walked the same way.
        /// </summary>
        private void ResetAllSubQueryData(MappingColumnInfo column)
        {
            if (!column.IsChecked || column.IsCustomColumn) return;
            if (column.EnableConverter && column.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery)
            {
                Guid runSubQueryId = column.ConverterFunction.SubQueryId;
                if (column.ConverterFunction.SubQueryId != Guid.Empty)
                {
                    QueryViewModel queryViewModel = Global.LayoutViewModel.FindQueryById(column.ConverterFunction.SubQueryId);
                    if (queryViewModel == null) return;
                    QueryService.Instance.Reset(queryViewModel);

                    foreach (MappingColumnInfo item in queryViewModel.MappingInfo.MappingColumnInfos)
                    {
                        ResetAllSubQueryData(item);
                    }
                }
            }
        }

        /// <summary>
        /// Sets IsSyncing on every sub-query reached through the mapping columns, so those tabs
        /// show as busy while this query runs.
        /// </summary>
        private void SetSyncingAllSubQuery(bool isSyncing)
        {
            foreach (MappingColumnInfo mappingColumn in this._query.MappingInfo.MappingColumnInfos)
            {
                RunningAllSubQuery(mappingColumn, isSyncing);
            }
        }

        /// <summary>
        /// Follows the same column rules as ResetAllSubQueryData. A sub-query of type Main is
        /// neither flagged nor descended into, so other main queries keep their own syncing state.
        /// </summary>
        private void RunningAllSubQuery(MappingColumnInfo column, bool isSyncing)
        {
            if (!column.IsChecked || column.IsCustomColumn) return;
            if (column.EnableConverter && column.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery)
            {
                Guid runSubQueryId = column.ConverterFunction.SubQueryId;
                if (column.ConverterFunction.SubQueryId != Guid.Empty)
                {
                    QueryViewModel queryViewModel = Global.LayoutViewModel.FindQueryById(column.ConverterFunction.SubQueryId);
                    if (queryViewModel == null) return;
                    if (queryViewModel.Query.QueryType != QueryTypeEnum.Main)
                    {
                        queryViewModel.IsSyncing = isSyncing;
                        foreach (MappingColumnInfo item in queryViewModel.MappingInfo.MappingColumnInfos)
                        {
                            RunningAllSubQuery(item, isSyncing);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// When a file is being imported, its path is stored in _triggerData under "importFilePath"
        /// before the trigger runs. The row's _RowId is set to 1 for an insert and 0 otherwise, and
        /// the row is passed to the each-item trigger.
        /// </summary>
        private void ExecuteTriggerEachItem(RowInfo row, bool isInsert)
        {
            if (_currentSyncingFilePath != null)
            {
                if (_triggerData == null) _triggerData = new ExecTriggerData();
                if (_triggerData.ResponseDatas == null) _triggerData.ResponseDatas = new Dictionary<string, object>();
                if (!_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                {
                    _triggerData.ResponseDatas.Add("importFilePath", _currentSyncingFilePath);
                }
                else
                {
                    _triggerData.ResponseDatas["importFilePath"] = _currentSyncingFilePath;
                }
            }

            row._RowId = isInsert ? 1u : 0u;
            _query.Query.Trigger.ExecuteEachItem(_query, this, row, _triggerData);
        }
        /// <summary>
        /// Does the same file-path setup as ExecuteTriggerEachItem, but always sets _RowId to 1 and
        /// calls the before-each-item trigger.
        /// </summary>
        private void ExecuteTriggerBeforeEachItem(RowInfo row)
        {
            if (_currentSyncingFilePath != null)
            {
                if (_triggerData == null) _triggerData = new ExecTriggerData();
                if (_triggerData.ResponseDatas == null) _triggerData.ResponseDatas = new Dictionary<string, object>();
                if (!_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                {
                    _triggerData.ResponseDatas.Add("importFilePath", _currentSyncingFilePath);
                }
                else
                {
                    _triggerData.ResponseDatas["importFilePath"] = _currentSyncingFilePath;
                }
            }
            row._RowId = 1u;
            _query.Query.Trigger.ExecuteBeforeEachItem(_query, this, row, _triggerData);
        }

        /// <summary>
        /// Picks the writer from the destination server type. An unsupported type is logged and
        /// reported as SaveStatusEnum.Error, with nothing written.
        /// </summary>
        private SaveStatusEnum SaveToDestDataServer(RowInfo row, DestDataServer destDataServer)
        {
            switch (_query.MongoDBConnectionInfo.ServerType)
            {
                case (int)ServerTypeEnum.MongoDB:
                    return SaveToMongo(row, destDataServer);
                case (int)ServerTypeEnum.SQLServer:
                    return SaveToSQLServer(row, destDataServer);
                case (int)ServerTypeEnum.MySQL:
                    return SaveToMySqLServer(row, destDataServer);
                case (int)ServerTypeEnum.CSV:
                    return SaveToExportCSVData(row, destDataServer);
                case (int)ServerTypeEnum.Excel:
                    return SaveToExportExcelData(row, destDataServer);
                case (int)ServerTypeEnum.JSON:
                    return SaveToExportJSONData(row, destDataServer);
                case (int)ServerTypeEnum.API:
                    return SaveToApi(row, destDataServer);
                default:
                    _query.AddLog(LogItem.Error("Destination Data Server is not support!"));
                    return SaveStatusEnum.Error;
            }
        }
        /// <summary>
        /// Adds the row to the destination's in-memory export list and always reports Insert. The
        /// steps run in order: before-item trigger, ExecuteRowAfter, each-item trigger, building
        /// the export record, saving the old values, and advancing the order value.
        /// </summary>
        private SaveStatusEnum SaveToExportJSONData(RowInfo sqlDataRow,DestDataServer destDataServer)
        {
            //run trigger before each item
            if (_hasTriggerBeforeEachItem) ExecuteTriggerBeforeEachItem(sqlDataRow);

            ExecuteRowAfter(sqlDataRow, true);

            //run trigger
            if (_hasTriggerEachItem) ExecuteTriggerEachItem(sqlDataRow, true);

            //check and run action insert
            if (sqlDataRow.HasInsertField)
            {
                Dictionary<string, object> _dataInsert = new Dictionary<string, object>();
                foreach (ColumnDataObj columnData in sqlDataRow.ColumnDatas)
                {
                    // Only checked columns that are also marked for insert go into the record,
                    // keyed by SelectedFieldItemText. Two such columns with the same name would
                    // make Add throw.
                    if (!columnData.D.IsChecked) continue;
                    if (columnData.D.IsInsertChecked)
                    {
                        // A required field whose value is null aborts the whole save with an
                        // exception.
                        if (columnData.D.IsInsertNotNullChecked && columnData.MongoDataValue == null)
                        {
                            throw new Exception("Field " + columnData.D.SelectedFieldItemText + " is required");
                        }
                        if (IsValidInsert(columnData, sqlDataRow))
                        {
                            _dataInsert.Add(columnData.D.SelectedFieldItemText, columnData.MongoDataValue);
                        }
                        else
                        {
                            // A column that fails IsValidInsert keeps its key with a null value,
                            // so every exported record has the same set of columns.
                            _dataInsert.Add(columnData.D.SelectedFieldItemText, null);
                        }
                    }
                }

                if (_dataInsert.Count > 0)
                {
                    destDataServer.ExportDataValues.Add(_dataInsert);
                }
            }

            // Copies the current values into OldMongoDataValue for every checked column, including
            // those not marked for insert.
            foreach (ColumnDataObj columnData in sqlDataRow.ColumnDatas)
            {
                if (!columnData.D.IsChecked) continue;
                columnData.OldMongoDataValue = columnData.MongoDataValue;
            }
            // Only a Main query with an order column moves the resume point. LastOrderValue
            // becomes this row's value in the order column, and FixLastOrderDateValue receives the
            // previous value.
            if (this._query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn)
            {
                object oldLastOrderValue = _query.LastOrderValue;
                _query.LastOrderValue = sqlDataRow.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                FixLastOrderDateValue(oldLastOrderValue);
            }
            return SaveStatusEnum.Insert;
        }
        /// <summary>
        /// Works the same way as SaveToExportJSONData and writes into the same ExportDataValues
        /// list. The destination type decides which of the two the row goes through.
        /// </summary>
        private SaveStatusEnum SaveToExportCSVData(RowInfo sqlDataRow, DestDataServer destDataServer)
        {
            //run trigger before each item
            if (_hasTriggerBeforeEachItem) ExecuteTriggerBeforeEachItem(sqlDataRow);

            ExecuteRowAfter(sqlDataRow, true);

            //run trigger
            if (_hasTriggerEachItem) ExecuteTriggerEachItem(sqlDataRow, true);

            //check and run action insert
            if (sqlDataRow.HasInsertField)
            {
                Dictionary<string, object> _dataInsert = new Dictionary<string, object>();
                foreach (ColumnDataObj columnData in sqlDataRow.ColumnDatas)
                {
                    if (!columnData.D.IsChecked) continue;
                    if (columnData.D.IsInsertChecked)
                    {
                        // As in the JSON writer, a null in a required insert field throws, and
                        // rows already added to ExportDataValues stay there.
                        if (columnData.D.IsInsertNotNullChecked && columnData.MongoDataValue == null)
                        {
                            throw new Exception("Field " + columnData.D.SelectedFieldItemText + " is required");
                        }
                        if (IsValidInsert(columnData, sqlDataRow))
                        {
                            _dataInsert.Add(columnData.D.SelectedFieldItemText, columnData.MongoDataValue);
                        }
                        else
                        {
                            _dataInsert.Add(columnData.D.SelectedFieldItemText, null);
                        }
                    }
                }

                if (_dataInsert.Count > 0)
                {
                    destDataServer.ExportDataValues.Add(_dataInsert);
                }
            }

            foreach (ColumnDataObj columnData in sqlDataRow.ColumnDatas)
            {
                if (!columnData.D.IsChecked) continue;
                columnData.OldMongoDataValue = columnData.MongoDataValue;
            }
            // The order value moves forward once per exported row, so after a batch it holds the
            // last row's value.
            if (this._query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn)
            {
                object oldLastOrderValue = _query.LastOrderValue;
                _query.LastOrderValue = sqlDataRow.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                FixLastOrderDateValue(oldLastOrderValue);
            }
            return SaveStatusEnum.Insert;
        }
    }
}
