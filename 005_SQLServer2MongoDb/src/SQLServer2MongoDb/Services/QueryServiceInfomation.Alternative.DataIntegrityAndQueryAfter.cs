/*
 * Reads the rows or documents to check for data integrity from the destination, builds
 * delete-filter rows from the source, starts follow-up queries after a run, and writes rows to the
 * chosen destination. GetDataIntegrity queries MongoDB, SQL Server or MySQL with a filter built
 * from the DataIntegrity settings and turns the result into MongoDataValueCls rows through
 * ParseMongoDataList or ParseSQLDataList, which keep only checked, mapped columns and set each
 * row's id. RunQueryAfter starts tabs that follow this query directly. RunGroupQueryAfter
 * registers the group in QueryService's wait set under its lock and hands follower ids to a
 * background thread that starts them once no query of the group is syncing, then removes the
 * group. SaveToDestDataServer dispatches each row by destination type; the CSV and JSON exporters
 * run the before-item trigger, ExecuteRowAfter and the each-item trigger in that order, then
 * buffer the row and advance the last order value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using SQLServer2MongoDb.Base;
using MongoDB.Bson;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Database;
using System.Data.SqlClient;
using MongoDB.Driver;
using SQLServer2MongoDb.Util;
using System.Linq;
using SQLServer2MongoDb.Base.Enum;
using System.Windows;
using CsvHelper;
using ObdeNix.CrossSync.Models;
using System.Dynamic;
using SQLServer2MongoDb.Services;
using MongoDB.Bson.Serialization;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Returns null, not an empty list, when the destination type is none of the three handled,
        /// when the query finds nothing, or when no found item has a mapped value, so callers must
        /// test for null. The select field list from GetSelectFields is changed here and again by
        /// the parse methods.
        /// </summary>
        private List<MongoDataValueCls> GetDataIntegrity(DestDataServer mongoDb)
        {
            switch (_query.MongoDBConnectionInfo.ServerType)
            {
                case (int)DataServerType.MongoDB:
                    var mongoDbCollection = mongoDb._mongoDbCollection;

                    var queryFilter = _query.Query.DataIntegrity.GetQueryFilter(true);
                    var selectFields = _query.Query.DataIntegrity.GetSelectFields(_query);
                    // The _id field is forced into the projection because ParseMongoDataList skips
                    // any document without it and uses it as the row id.
                    if (!selectFields.Contains("_id"))
                    {
                        selectFields.Add("_id");
                    }
                    var items = mongoDbCollection.Find(this, queryFilter, selectFields);
                    if (items.Count == 0)
                    {
                        return null;
                    }

                    _query.AddLog(LogItem.Success("Get success {0} documents on mongodb...", items.Count));
                    // ParseMongoDataList removes _id from selectFields again before mapping, so it
                    // serves only as the id, not as a value.
                    var dataValues = ParseMongoDataList(items, selectFields);
                    if (dataValues.Count == 0)
                    {
                        return null;
                    }

                    return dataValues;
                // For SQL destinations the key column plays the role of _id: it is added to the
                // select list so each row's MongoId can be read from it.
                case (int)DataServerType.SQLServer:
                    var filterCtx = _query.Query.DataIntegrity.GetQueryFilter(1);
                    var selectFieldsSQL = _query.Query.DataIntegrity.GetSelectFields(_query);

                    if (!selectFieldsSQL.Contains(mongoDb.KeyColumn))
                    {
                        selectFieldsSQL.Add(mongoDb.KeyColumn);
                    }

                    // Parameter names come from the running count, so the first condition binds
                    // @p0, the next @p1, and the name written into the SQL always matches the key
                    // added right after it.
                    var sqlParams = new Dictionary<string, dynamic>();
                    var whereFilter = "";
                    // Keys with none of the five prefixes add no condition and bind no parameter.
                    foreach (var fct in filterCtx)
                    {
                        // Each filter key is an operator prefix followed by the column name. The
                        // prefix is stripped, and the value is bound as a numbered parameter @pN.
                        if (fct.Key.StartsWith("_gt__3"))
                        {
                            var fname = fct.Key.Substring("_gt__3".Length);
                            whereFilter += " [" + fname + "] > @p" + sqlParams.Count + ",";
                            sqlParams.Add("@p" + sqlParams.Count, fct.Value);
                        }
                        else if (fct.Key.StartsWith("_lt__3"))
                        {
                            var fname = fct.Key.Substring("_lt__3".Length);
                            whereFilter += " [" + fname + "] < @p" + sqlParams.Count + ",";
                            sqlParams.Add("@p" + sqlParams.Count, fct.Value);
                        }
                        else if (fct.Key.StartsWith("_gte__3"))
                        {
                            var fname = fct.Key.Substring("_gte__3".Length);
                            whereFilter += " [" + fname + "] >= @p" + sqlParams.Count + ",";
                            sqlParams.Add("@p" + sqlParams.Count, fct.Value);
                        }
                        else if (fct.Key.StartsWith("_lte__3"))
                        {
                            var fname = fct.Key.Substring("_lte__3".Length);
                            whereFilter += " [" + fname + "] <= @p" + sqlParams.Count + ",";
                            sqlParams.Add("@p" + sqlParams.Count, fct.Value);
                        }
                        else if (fct.Key.StartsWith("_ne__3"))
                        {
                            var fname = fct.Key.Substring("_ne__3".Length);

                            // For not-equal, when AddFieldToCollection is set and the configured
                            // DeletedField is not among the destination's NOT NULL columns, NULL
                            // values also pass; in SQL, NULL <> value is not true, so those rows
                            // would otherwise be dropped.
                            if (_query.Query.DataIntegrity.AddFieldToCollection && !mongoDb.NotNullColumns.Contains(_query.Query.DataIntegrity.DeletedField))
                            {
                                whereFilter += " ([" + fname + "] <> @p" + sqlParams.Count + " OR [" + fname + "] is NULL),";
                            }
                            else
                            {
                                whereFilter += " [" + fname + "] <> @p" + sqlParams.Count + ",";
                            }

                            sqlParams.Add("@p" + sqlParams.Count, fct.Value);
                        }
                    }

                    // Bracketed column list with the trailing comma cut; an empty list falls back
                    // to *, though the key column added above normally keeps it from being empty.
                    var fields = "";
                    foreach (var f in selectFieldsSQL)
                    {
                        fields += "[" + f + "],";
                    }

                    if (fields.Length > 0)
                    {
                        fields = fields.Substring(0, fields.Length - 1);
                    }
                    else
                    {
                        fields = "*";
                    }

                    if (whereFilter.Length > 0)
                    {
                        // Example: keys _gt__3Age = 5 and _ne__3Deleted = true give " [Age] > @p0,
                        // [Deleted] <> @p1,"; cutting the last comma and turning the rest into AND
                        // gives " [Age] > @p0 AND [Deleted] <> @p1".
                        whereFilter = whereFilter.Substring(0, whereFilter.Length - 1).Replace(",", " AND");
                    }

                    // The table name is the destination's CollectionName; with no conditions the
                    // WHERE clause is left out entirely, and the parameter dictionary is passed as
                    // null when empty.
                    var sqlQuery = string.Format("SELECT {0} from {1} {2}", fields, _query.MongoDBConnectionInfo.CollectionName, whereFilter.Length > 0 ? ("WHERE " + whereFilter) : "");
                    var dt = SQLServerHelper.GetDataTable(this, mongoDb._sqlConnection, sqlQuery, sqlParams.Count > 0 ? sqlParams : null);
                    if (dt.Rows.Count == 0)
                    {
                        return null;
                    }
                    _query.AddLog(LogItem.Success("Get success {0} records on sql server...", dt.Rows.Count));
                    // ParseSQLDataList drops the key column from the value list only when other
                    // fields remain.
                    var sqlDatas = ParseSQLDataList(dt, selectFieldsSQL, mongoDb);
                    if (sqlDatas.Count == 0)
                    {
                        return null;
                    }
                    return sqlDatas;
                // Same construction as the SQL Server branch, but identifiers, including the table
                // name, are quoted with backticks, and the query runs through MySQLHelper on the
                // MySQL connection.
                case (int)DataServerType.MySQLServer:
                    var filterCtxMySql = _query.Query.DataIntegrity.GetQueryFilter(1);
                    var selectFieldsMySQLSQL = _query.Query.DataIntegrity.GetSelectFields(_query);

                    if (!selectFieldsMySQLSQL.Contains(mongoDb.KeyColumn))
                    {
                        selectFieldsMySQLSQL.Add(mongoDb.KeyColumn);
                    }
                    var mySqlParams = new Dictionary<string, dynamic>();
                    string whereFilterMySql = "";
                    foreach (var fct in filterCtxMySql)
                    {
                        if (fct.Key.StartsWith("_gt__3"))
                        {
                            var fname = fct.Key.Substring("_gt__3".Length);
                            whereFilterMySql += " `" + fname + "` > @p" + mySqlParams.Count + ",";
                            mySqlParams.Add("@p" + mySqlParams.Count, fct.Value);
                        }
                        else if (fct.Key.StartsWith("_lt__3"))
                        {
                            var fname = fct.Key.Substring("_lt__3".Length);
                            whereFilterMySql += " `" + fname + "` < @p" + mySqlParams.Count + ",";
                            mySqlParams.Add("@p" + mySqlParams.Count, fct.Value);
                        }
                        else if (fct.Key.StartsWith("_gte__3"))
                        {
                            var fname = fct.Key.Substring("_gte__3".Length);
                            whereFilterMySql += " `" + fname + "` >= @p" + mySqlParams.Count + ",";
                            mySqlParams.Add("@p" + mySqlParams.Count, fct.Value);
                        }
                        else if (fct.Key.StartsWith("_lte__3"))
                        {
                            var fname = fct.Key.Substring("_lte__3".Length);
                            whereFilterMySql += " `" + fname + "` <= @p" + mySqlParams.Count + ",";
                            mySqlParams.Add("@p" + mySqlParams.Count, fct.Value);
                        }
                        else if (fct.Key.StartsWith("_ne__3"))
                        {
                            var fname = fct.Key.Substring("_ne__3".Length);
                            if (_query.Query.DataIntegrity.AddFieldToCollection && !mongoDb.NotNullColumns.Contains(_query.Query.DataIntegrity.DeletedField))
                            {
                                whereFilterMySql += " (`" + fname + "` <> @p" + mySqlParams.Count + " OR `" + fname + "` is NULL),";
                            }
                            else
                            {
                                whereFilterMySql += " `" + fname + "` <> @p" + mySqlParams.Count + ",";
                            }

                            mySqlParams.Add("@p" + mySqlParams.Count, fct.Value);
                        }
                    }
                    var fieldsMySql = "";
                    foreach (var f in selectFieldsMySQLSQL)
                    {
                        fieldsMySql += "`" + f + "`,";
                    }

                    if (fieldsMySql.Length > 0)
                    {
                        fieldsMySql = fieldsMySql.Substring(0, fieldsMySql.Length - 1);
                    }
                    else
                    {
                        fieldsMySql = "*";
                    }

                    if (whereFilterMySql.Length > 0)
                    {
                        whereFilterMySql = whereFilterMySql.Substring(0, whereFilterMySql.Length - 1).Replace(",", " AND");
                    }

                    var sqlMySqlQuery = string.Format("SELECT {0} from `{1}` {2}", fieldsMySql, _query.MongoDBConnectionInfo.CollectionName, whereFilterMySql.Length > 0 ? ("WHERE " + whereFilterMySql) : "");
                    var dtMySql = MySQLHelper.GetDataTable(this, mongoDb._mysqlConnection, sqlMySqlQuery, mySqlParams.Count > 0 ? mySqlParams : null);
                    if (dtMySql.Rows.Count == 0)
                    {
                        return null;
                    }
                    _query.AddLog(LogItem.Success("Get success {0} records on mysql...", dtMySql.Rows.Count));
                    var sqlDatasMySql = ParseSQLDataList(dtMySql, selectFieldsMySQLSQL, mongoDb);
                    if (sqlDatasMySql.Count == 0)
                    {
                        return null;
                    }
                    return sqlDatasMySql;
            }

            // Other destination types have no integrity read and yield null.
            return null;
        }

        /// <summary>
        /// Stores the item count under totalItems in the trigger response data, creating the
        /// trigger data and its dictionary on first use and overwriting any earlier count.
        /// </summary>
        private void AddTotalItemToTriggerData(uint totalItems)
        {
            if (_triggerData == null)
            {
                _triggerData = new ExecTriggerData();
            }

            if(_triggerData.ResponseDatas == null)
            {
                _triggerData.ResponseDatas = new Dictionary<string, dynamic>();
            }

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
        /// Turns Mongo documents into rows keyed by SQL column name. Each selected field is looked
        /// up among the checked mappings by its selected field text; unmapped fields are dropped,
        /// the first mapped column becomes FirstValueKey, and documents with no _id or no mapped
        /// value produce no row.
        /// </summary>
        private List<MongoDataValueCls> ParseMongoDataList(List<BsonDocument> items, List<string> selectFields)
        {
            // Removes _id from the caller's list so it is kept only as the row id; this changes
            // the list GetDataIntegrity built.
            selectFields.Remove("_id");
            List<MongoDataValueCls> dataValues = new List<MongoDataValueCls>();
            foreach (var item in items)
            {
                if (!item.TryGetValue("_id", out BsonValue itemId))
                {
                    continue;
                }
                var dataValueRow = new MongoDataValueCls();
                foreach (var s in selectFields)
                {
                    if (!dataValueRow.MongoValues.ContainsKey(s) && item.TryGetValue(s, out BsonValue value))
                    {
                        var maping = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == s);
                        if (maping == null)
                        {
                            continue;
                        }
                        dataValueRow.MongoValues.Add(maping.SQLColumnName, value.RawValue);
                        if (dataValueRow.FirstValueKey == null)
                        {
                            dataValueRow.FirstValueKey = maping.SQLColumnName;
                        }
                    }
                }
                if (dataValueRow.MongoValues.Count > 0)
                {
                    // AsObjectId throws if _id is not an ObjectId, so this path expects ObjectId
                    // ids.
                    dataValueRow.MongoId = itemId.AsObjectId;
                    dataValues.Add(dataValueRow);
                }
            }

            return dataValues;
        }

        /// <summary>
        /// Same mapping as ParseMongoDataList for DataTable rows: cells holding DBNull are skipped,
        /// each value goes through GetSQLDataValueRow with its mapping, and the row's id comes from
        /// the key column.
        /// </summary>
        private List<MongoDataValueCls> ParseSQLDataList(DataTable dataTable, List<string> selectFields, DestDataServer destDataServer)
        {
            // With a single selected field the key column stays in the list, so when it is the
            // only field it is also kept as a value; with more fields the key is used only as the
            // id.
            if (selectFields.Count > 1)
            {
                selectFields.Remove(destDataServer.KeyColumn);
            }
            List<MongoDataValueCls> dataValues = new List<MongoDataValueCls>();
            foreach (DataRow row in dataTable.Rows)
            {
                var dataValueRow = new MongoDataValueCls();
                foreach (var s in selectFields)
                {
                    if (!dataValueRow.MongoValues.ContainsKey(s))
                    {
                        var maping = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == s);
                        if (maping == null || row[s] == DBNull.Value)
                        {
                            continue;
                        }
                        dataValueRow.MongoValues.Add(maping.SQLColumnName, GetSQLDataValueRow(row[s], maping, destDataServer));

                        if (dataValueRow.FirstValueKey == null)
                        {
                            dataValueRow.FirstValueKey = maping.SQLColumnName;
                        }
                    }
                }

                if (dataValueRow.MongoValues.Count > 0)
                {
                    // The key is converted with its own mapping when the key column is checked and
                    // mapped; otherwise the raw cell value becomes the id, which is DBNull.Value
                    // when the cell is null.
                    var primaryKeyMapping = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == destDataServer.KeyColumn);
                    if (primaryKeyMapping == null)
                    {
                        dataValueRow.MongoId = row[destDataServer.KeyColumn];
                    }
                    else
                    {
                        dataValueRow.MongoId = GetSQLDataValueRow(row[destDataServer.KeyColumn], primaryKeyMapping, destDataServer);
                    }
                    dataValues.Add(dataValueRow);
                }
            }

            return dataValues;
        }
        /// <summary>
        /// Collects the source rows used as delete filters, one dictionary per row holding only the
        /// columns named in selectColumns. File sources are read through the file readers with
        /// customFilter; database sources run a SELECT of those columns over the whole table, where
        /// customFilter is not applied.
        /// </summary>
        private List<Dictionary<string, dynamic>> GetDeleteSQLDataValue(Dictionary<string, dynamic> selectColumns, CustomQueryFilter customFilter)
        {
            if (_query.SQLConnectionInfo.ServerType == (int)DataServerType.Excel)
            {
                var rowInfos = ReadExcelFileData(this, customFilter, null, true);
                return ParseCSVExcelDeleteData(rowInfos, selectColumns);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)DataServerType.CSV)
            {
                var rowInfos = ReadCSVFileData(this, customFilter, null, true, false);
                return ParseCSVExcelDeleteData(rowInfos, selectColumns);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)DataServerType.JSON)
            {
                var rowInfos = ReadJSONFileData(this, customFilter, null, true, false);
                return ParseJSONExcelDeleteData(rowInfos, selectColumns);
            }

            // Column names are quoted by GetSyntaxColumnName for the source dialect. The last
            // character is cut to drop the trailing comma, so selectColumns needs at least one
            // entry.
            var sql = "SELECT ";
            foreach (var col in selectColumns)
            {
                sql += _query.SQLConnectionInfo.GetSyntaxColumnName(col.Key) + ",";
            }
            sql = sql.Substring(0, sql.Length - 1);
            sql += " FROM " + _query.SQLConnectionInfo.TableName;

            List<Dictionary<string, dynamic>> deleteFilterItems = null;
            // Each branch passes a callback that maps the current reader row to a dictionary with
            // the parser for that driver.
            if (_query.SQLConnectionInfo.ServerType == (int)DataServerType.SQLServer)
            {
                deleteFilterItems = SQLServerHelper.GetData(this, _query.SQLConnectionInfo, sql, null, (da, r) =>
                {
                    return ParseDeleteSQLDataValue(da, selectColumns);
                });
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)DataServerType.MySQLServer)
            {
                deleteFilterItems = MySQLHelper.GetData(this, _query.SQLConnectionInfo, sql, null, (da, r) =>
                {
                    return ParseDeleteMySQLDataValue(da, selectColumns);
                });
            }
            else
            {
                // Any source type other than SQL Server and MySQL is read as Oracle.
                deleteFilterItems = OracleServerHelper.GetData(this, _query.SQLConnectionInfo, sql, null, (da, r) =>
                {
                    return ParseDeleteOracleDataValue(da, selectColumns);
                });
            }

            return deleteFilterItems;
        }

        /// <summary>
        /// Reads each selected column by name from the current reader row and turns DBNull into
        /// null so callers can test with null; a column the reader lacks makes the indexer throw.
        /// </summary>
        private Dictionary<string, dynamic> ParseDeleteSQLDataValue(SqlDataReader da, Dictionary<string, dynamic> selectColumns)
        {
            var filterItems = new Dictionary<string, dynamic>();
            foreach (var col in selectColumns)
            {
                filterItems.Add(col.Key, da[col.Key] != DBNull.Value ? da[col.Key] : null);
            }
            return filterItems;
        }
        /// <summary>
        /// MySQL counterpart of ParseDeleteSQLDataValue with the same DBNull-to-null rule.
        /// </summary>
        private Dictionary<string, dynamic> ParseDeleteMySQLDataValue(MySql.Data.MySqlClient.MySqlDataReader da, Dictionary<string, dynamic> selectColumns)
        {
            var filterItems = new Dictionary<string, dynamic>();
            foreach (var col in selectColumns)
            {
                filterItems.Add(col.Key, da[col.Key] != DBNull.Value ? da[col.Key] : null);
            }
            return filterItems;
        }
        /// <summary>
        /// Oracle counterpart of ParseDeleteSQLDataValue with the same DBNull-to-null rule.
        /// </summary>
        private Dictionary<string, dynamic> ParseDeleteOracleDataValue(Oracle.DataAccess.Client.OracleDataReader da, Dictionary<string, dynamic> selectColumns)
        {
            var filterItems = new Dictionary<string, dynamic>();
            foreach (var col in selectColumns)
            {
                filterItems.Add(col.Key, da[col.Key] != DBNull.Value ? da[col.Key] : null);
            }
            return filterItems;
        }

        /// <summary>
        /// Keeps, for each file row, the cells whose SQL column name is in selectColumns, using
        /// their SQL-side value; rows with no such cell are left out, and null input gives null
        /// rather than an empty list. Two cells with the same SQL column name in one row make Add
        /// throw.
        /// </summary>
        private List<Dictionary<string, dynamic>> ParseCSVExcelDeleteData(List<RowInfo> rows, Dictionary<string, dynamic> selectColumns)
        {
            if (rows == null)
            {
                return null;
            }

            List<Dictionary<string, dynamic>> deleteFilterItems = new List<Dictionary<string, dynamic>>();

            foreach (var r in rows)
            {
                var filterItems = new Dictionary<string, dynamic>();
                foreach (var c in r.ColumnDatas)
                {
                    if (selectColumns.ContainsKey(c.D.SQLColumnName))
                    {
                        filterItems.Add(c.D.SQLColumnName, c.SQLDataValue);
                    }
                }

                if (filterItems.Count > 0)
                {
                    deleteFilterItems.Add(filterItems);
                }
            }

            return deleteFilterItems;
        }

        /// <summary>
        /// Same filtering as ParseCSVExcelDeleteData, used for JSON sources.
        /// </summary>
        private List<Dictionary<string, dynamic>> ParseJSONExcelDeleteData(List<RowInfo> rows, Dictionary<string, dynamic> selectColumns)
        {
            if (rows == null)
            {
                return null;
            }

            List<Dictionary<string, dynamic>> deleteFilterItems = new List<Dictionary<string, dynamic>>();

            foreach (var r in rows)
            {
                var filterItems = new Dictionary<string, dynamic>();
                foreach (var c in r.ColumnDatas)
                {
                    if (selectColumns.ContainsKey(c.D.SQLColumnName))
                    {
                        filterItems.Add(c.D.SQLColumnName, c.SQLDataValue);
                    }
                }

                if (filterItems.Count > 0)
                {
                    deleteFilterItems.Add(filterItems);
                }
            }

            return deleteFilterItems;
        }

        /// <summary>
        /// Starts each open tab whose RunAfterQueryId is this query's Id, provided it is idle and
        /// neither scheduled nor on an enabled schedule. A follower is skipped when its
        /// RunAfterQueryCase matches the outcome tested for it: GetSyncedDataFailed when reading
        /// failed, SyncedDataFailed when syncing failed, TriggerSuccess when reading, syncing and
        /// trigger all succeeded; any other combination starts it.
        /// </summary>
        private void RunQueryAfter()
        {
            foreach (var q in Base.Global.LayoutViewModel.QueryTabs)
            {
                if ((q.IsSyncing == false) && (q.Query.IsEnableSchedule == false) && (q.Query.Schedule.Enable == false) && (q.Query.RunAfterQueryId == _query.Query.Id))
                {
                    if (_getSyncDataFailed && q.Query.RunAfterQueryCase == RunAfterCaseEnum.GetSyncedDataFailed)
                    {
                        continue;
                    }
                    else if (_syncDataFailed && q.Query.RunAfterQueryCase == RunAfterCaseEnum.SyncedDataFailed)
                    {
                        continue;
                    }
                    else if ((!_getSyncDataFailed && !_syncDataFailed && !RunTriggerFailed) && q.Query.RunAfterQueryCase == RunAfterCaseEnum.TriggerSuccess)
                    {
                        continue;
                    }

                    q.RunQueryAsync();
                }
            }
        }

        /// <summary>
        /// Group counterpart of RunQueryAfter: followers point at the group id rather than a query
        /// id, and are started only after every query in the group has stopped syncing.
        /// </summary>
        private void RunGroupQueryAfter()
        {
            if (_query.Query.GroupId == null)
            {
                return;
            }
            List<Guid> runQueryListAfterGroupFinished = null;
            // The lock makes the check and the later Add on WaitGroupQuerysFinished one step, so
            // when several group members finish together only one registers a waiter; the others
            // return at the Contains check.
            lock (QueryService.Instance.LockWaitGroupQuerysFinished)
            {
                if (QueryService.Instance.WaitGroupQuerysFinished.Contains(_query.Query.GroupId))
                {
                    return;
                }

                foreach (var q in Base.Global.LayoutViewModel.QueryTabs)
                {
                    // This query itself is excluded, and the same idle, unscheduled and
                    // outcome-case rules as RunQueryAfter apply; the ids are collected rather than
                    // run so the waiter can start them later.
                    if (q.Query.Id != _query.Query.Id && q.IsSyncing == false && (q.Query.IsEnableSchedule == false) && (q.Query.Schedule.Enable == false))
                    {
                        if (q.Query.RunAfterQueryId.ToString() != _query.Query.GroupId)
                        {
                            continue;
                        }
                        if (_getSyncDataFailed && q.Query.RunAfterQueryCase == RunAfterCaseEnum.GetSyncedDataFailed)
                        {
                            continue;
                        }
                        else if (_syncDataFailed && q.Query.RunAfterQueryCase == RunAfterCaseEnum.SyncedDataFailed)
                        {
                            continue;
                        }
                        else if ((!_getSyncDataFailed && !_syncDataFailed && !RunTriggerFailed) && q.Query.RunAfterQueryCase == RunAfterCaseEnum.TriggerSuccess)
                        {
                            continue;
                        }
                        if (runQueryListAfterGroupFinished == null)
                        {
                            runQueryListAfterGroupFinished = new List<Guid>();
                        }
                        runQueryListAfterGroupFinished.Add(q.Query.Id);
                    }
                }

                // With no followers nothing is registered, so a later member of the group can
                // still try.
                if (runQueryListAfterGroupFinished == null)
                {
                    return;
                }

                QueryService.Instance.WaitGroupQuerysFinished.Add(_query.Query.GroupId);
            }

            // The waiter is started outside the lock; it removes the group from the wait set when
            // it ends.
            WaitGroupQuerysFinishedThread(_query.Query.GroupId, runQueryListAfterGroupFinished);
        }

        /// <summary>
        /// Polls on a background thread every 500 ms for up to 12 hours: 12 * 3600 * 1000 =
        /// 43,200,000 ms, about 86,400 checks, the first one after the first sleep. As a background
        /// thread it does not keep the process alive.
        /// </summary>
        private void WaitGroupQuerysFinishedThread(string groupId, List<Guid> runQueryListAfterGroupFinished)
        {
            new System.Threading.Thread(() =>
            {
                int maxTime = 12 * 3600 * 1000;
                while (maxTime > 0)
                {
                    System.Threading.Thread.Sleep(500);
                    maxTime -= 500;

                    // HasQueryOnGroupRunning also counts the query that launched this waiter while
                    // it is still marked as syncing, so nothing starts until it too has stopped.
                    if (!HasQueryOnGroupRunning(groupId))
                    {
                        foreach (var qId in runQueryListAfterGroupFinished)
                        {
                            var rQuery = Base.Global.LayoutViewModel.FindQueryById(qId);
                            if (rQuery == null)
                            {
                                continue;
                            }
                            // Each follower is looked up again and its RunAfterQueryId rechecked,
                            // since the tab may be gone or retargeted after the wait; the forced
                            // run is posted through Util.DispatcherBeginInvoke.
                            if (rQuery.Query.RunAfterQueryId.ToString() != groupId)
                            {
                                continue;
                            }
                            Util.Util.DispatcherBeginInvoke(() =>
                            {
                                rQuery.RunQueryForce();
                            });
                        }
                        // Followers are started at most once per waiter; after the loop, whether
                        // it ended here or timed out, the group leaves the wait set so a later run
                        // can register again.
                        break;
                    }
                }

                lock (QueryService.Instance.LockWaitGroupQuerysFinished)
                {
                    QueryService.Instance.WaitGroupQuerysFinished.Remove(groupId);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// True when any open tab with this group id is syncing.
        /// </summary>
        private bool HasQueryOnGroupRunning(string groupId)
        {
            foreach (var q in Base.Global.LayoutViewModel.QueryTabs)
            {
                if (q.Query.GroupId == groupId && q.IsSyncing)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Drops cached parent data, selected column names and last sub-query results, clears both
        /// column dictionaries, then reinitialises through Init.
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
        /// Resets every sub-query reachable through this query's converter columns before resetting
        /// this instance.
        /// </summary>
        private void ResetAllSubQueryData()
        {
            foreach (var m in _query.MappingInfo.MappingColumnInfos)
            {
                ResetAllSubQueryData(m);
            }

            Reset();
        }

        /// <summary>
        /// Clears _isRunning under _lockCS, then spins on a pool thread in 10 ms steps until
        /// _isSyncing is false, so the returned task completes only once the sync in progress has
        /// stopped; there is no timeout.
        /// </summary>
        public Task Stop()
        {
            return Task.Factory.StartNew(() =>
            {
                lock (_lockCS)
                {
                    _isRunning = false;
                }
                while (_isSyncing)
                {
                    System.Threading.Thread.Sleep(10);
                }
            });
        }

        /// <summary>
        /// Only checked, non-custom columns whose converter is a sub-query with a non-empty id lead
        /// anywhere; the sub-query is reset through QueryService and its own columns are walked in
        /// turn, so nested sub-queries are reset at any depth. A sub-query that cannot be found
        /// ends that branch.
        /// </summary>
        private void ResetAllSubQueryData(MappingColumnInfo column)
        {
            if (!column.IsChecked || column.IsCustomColumn)
            {
                return;
            }
            if (column.EnableConverter && column.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery)
            {
                if (column.ConverterFunction.SubQueryId != Guid.Empty)
                {
                    var subQuery = Base.Global.LayoutViewModel.FindQueryById(column.ConverterFunction.SubQueryId);
                    if (subQuery == null)
                    {
                        return;
                    }
                    QueryService.Instance.Reset(subQuery);
                    foreach (var m in subQuery.MappingInfo.MappingColumnInfos)
                    {
                        ResetAllSubQueryData(m);
                    };
                }
            }
        }

        /// <summary>
        /// Marks each sub-query reachable through converter columns as syncing or not, using the
        /// same walk as ResetAllSubQueryData.
        /// </summary>
        private void SetSyncingAllSubQuery(bool isSyncing)
        {
            foreach (var m in _query.MappingInfo.MappingColumnInfos)
            {
                RunningAllSubQuery(m, isSyncing);
            }
        }

        private void RunningAllSubQuery(MappingColumnInfo column, bool isSyncing)
        {
            if (!column.IsChecked || column.IsCustomColumn)
            {
                return;
            }
            if (column.EnableConverter && column.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery)
            {
                if (column.ConverterFunction.SubQueryId != Guid.Empty)
                {
                    var subQuery = Base.Global.LayoutViewModel.FindQueryById(column.ConverterFunction.SubQueryId);
                    if (subQuery == null)
                    {
                        return;
                    }
                    // SQLOnly sub-queries keep their IsSyncing value, and the walk does not go
                    // through them to their own sub-queries.
                    if (subQuery.Query.QueryType != Base.Enum.QueryTypeEnum.SQLOnly)
                    {
                        subQuery.IsSyncing = isSyncing;
                        foreach (var m in subQuery.MappingInfo.MappingColumnInfos)
                        {
                            RunningAllSubQuery(m, isSyncing);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// While a file is being imported, its path is stored under importFilePath in the shared
        /// trigger data before the trigger runs, creating the data on first use. _RowId carries the
        /// insert flag to the trigger: 1 for an insert, 0 otherwise.
        /// </summary>
        private void ExecuteTriggerEachItem(RowInfo row, bool isInsert)
        {
            if (_currentSyncingFilePath != null)
            {
                if (_triggerData == null)
                {
                    _triggerData = new ExecTriggerData();
                }

                if (_triggerData.ResponseDatas == null)
                {
                    _triggerData.ResponseDatas = new Dictionary<string, dynamic>();
                }

                if (!_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                {
                    _triggerData.ResponseDatas.Add("importFilePath", _currentSyncingFilePath);
                }
                else
                {
                    _triggerData.ResponseDatas["importFilePath"] = _currentSyncingFilePath;
                }
            }

            row._RowId = isInsert ? (uint)1 : (uint)0;
            _query.Query.Trigger.ExecuteEachItem(_query, this, row, _triggerData);
        }

        /// <summary>
        /// Same file-path step as ExecuteTriggerEachItem, but _RowId is always 1 before the
        /// before-item trigger.
        /// </summary>
        private void ExecuteTriggerBeforeEachItem(RowInfo row)
        {
            if (_currentSyncingFilePath != null)
            {
                if (_triggerData == null)
                {
                    _triggerData = new ExecTriggerData();
                }

                if (_triggerData.ResponseDatas == null)
                {
                    _triggerData.ResponseDatas = new Dictionary<string, dynamic>();
                }

                if (!_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                {
                    _triggerData.ResponseDatas.Add("importFilePath", _currentSyncingFilePath);
                }
                else
                {
                    _triggerData.ResponseDatas["importFilePath"] = _currentSyncingFilePath;
                }
            }

            row._RowId = 1;
            _query.Query.Trigger.ExecuteBeforeEachItem(_query, this, row, _triggerData);
        }

        /// <summary>
        /// Routes a row to the writer for the destination type; an unhandled type logs an error and
        /// returns Error without writing.
        /// </summary>
        private SaveStatusEnum SaveToDestDataServer(RowInfo row, DestDataServer destDataServer)
        {
            switch (_query.MongoDBConnectionInfo.ServerType)
            {
                case (int)DataServerType.MongoDB:
                    return SaveToMongo(row, destDataServer);
                case (int)DataServerType.SQLServer:
                    return SaveToSQLServer(row, destDataServer);
                case (int)DataServerType.MySQLServer:
                    return SaveToMySqLServer(row, destDataServer);
                case (int)DataServerType.CSV:
                    return SaveToExportCSVData(row, destDataServer);
                case (int)DataServerType.Excel:
                    return SaveToExportExcelData(row, destDataServer);
                case (int)DataServerType.JSON:
                    return SaveToExportJSONData(row, destDataServer);
                case (int)DataServerType.Api:
                    return SaveToApi(row, destDataServer);
            }
            _query.AddLog(LogItem.Error("Destination Data Server is not support!"));
            return SaveStatusEnum.Error;
        }

        /// <summary>
        /// Buffers one row for JSON export and always reports Insert. Steps run in order:
        /// before-item trigger, ExecuteRowAfter, each-item trigger, then the export dictionary is
        /// built from the row's values as they stand after those steps.
        /// </summary>
        private SaveStatusEnum SaveToExportJSONData(RowInfo sqlDataRow, DestDataServer destDataServer)
        {
            if (_hasTriggerBeforeEachItem)
            {
                ExecuteTriggerBeforeEachItem(sqlDataRow);
            }


            ExecuteRowAfter(sqlDataRow, true);
            if (_hasTriggerEachItem)
            {
                ExecuteTriggerEachItem(sqlDataRow, true);
            }

            if (sqlDataRow.HasInsertField)
            {
                // Only checked, insert-checked columns are exported, keyed by their selected field
                // text. A required column with a null value throws, so this row is not buffered
                // and the old-value and order updates below do not run. A value that fails
                // IsValidInsert is written as null, keeping the key present.
                Dictionary<string, dynamic> d = new Dictionary<string, dynamic>();
                foreach (var c in sqlDataRow.ColumnDatas)
                {
                    if (c.D.IsChecked && c.D.IsInsertChecked)
                    {
                        if (c.D.IsInsertNotNullChecked && c.MongoDataValue == null)
                        {
                            throw new Exception("Field " + c.D.SelectedFieldItemText + " is required");
                        }

                        if (IsValidInsert(c, sqlDataRow))
                        {
                            d.Add(c.D.SelectedFieldItemText, c.MongoDataValue);
                        }
                        else
                        {
                            d.Add(c.D.SelectedFieldItemText, null);
                        }
                    }
                }
                if (d.Count > 0)
                {
                    // A row with no exported column is not added to ExportDataValues.
                    destDataServer.ExportDataValues.Add(d);
                }
            }

            // Records the value just handled as the old value for each checked column, whether or
            // not it was exported.
            foreach (var c in sqlDataRow.ColumnDatas)
            {
                if (c.D.IsChecked)
                {
                    c.OldMongoDataValue = c.MongoDataValue;
                }
            }

            // For SQLOnly queries with an order column, LastOrderValue advances to this row's
            // order column value, and FixLastOrderDateValue receives the previous value.
            if(_query.Query.QueryType == Base.Enum.QueryTypeEnum.SQLOnly)
            {
                if(_query.InsertAndUpdateInfo.IsNoneOrderColumn == false)
                {
                    var oldValue = _query.LastOrderValue;
                    _query.LastOrderValue = sqlDataRow.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                    FixLastOrderDateValue(oldValue);
                }
            }

            return SaveStatusEnum.Insert;
        }

        /// <summary>
        /// CSV version of SaveToExportJSONData with the same steps in the same order: triggers,
        /// ExecuteRowAfter, buffered export dictionary, old-value copy and order-value update; it
        /// also always returns Insert.
        /// </summary>
        private SaveStatusEnum SaveToExportCSVData(RowInfo sqlDataRow, DestDataServer destDataServer)
        {
            if (_hasTriggerBeforeEachItem)
            {
                ExecuteTriggerBeforeEachItem(sqlDataRow);
            }


            ExecuteRowAfter(sqlDataRow, true);
            if (_hasTriggerEachItem)
            {
                ExecuteTriggerEachItem(sqlDataRow, true);
            }

            // Same export rules as the JSON writer: required nulls throw, values failing
            // IsValidInsert become null, and keys are the selected field text.
            if (sqlDataRow.HasInsertField)
            {
                Dictionary<string, dynamic> d = new Dictionary<string, dynamic>();
                foreach (var c in sqlDataRow.ColumnDatas)
                {
                    if (c.D.IsChecked && c.D.IsInsertChecked)
                    {
                        if (c.D.IsInsertNotNullChecked && c.MongoDataValue == null)
                        {
                            throw new Exception("Field " + c.D.SelectedFieldItemText + " is required");
                        }

                        if (IsValidInsert(c, sqlDataRow))
                        {
                            d.Add(c.D.SelectedFieldItemText, c.MongoDataValue);
                        }
                        else
                        {
                            d.Add(c.D.SelectedFieldItemText, null);
                        }
                    }
                }
                if (d.Count > 0)
                {
                    destDataServer.ExportDataValues.Add(d);
                }
            }

            foreach (var c in sqlDataRow.ColumnDatas)
            {
                if (c.D.IsChecked)
                {
                    c.OldMongoDataValue = c.MongoDataValue;
                }
            }

            if (_query.Query.QueryType == Base.Enum.QueryTypeEnum.SQLOnly)
            {
                if (_query.InsertAndUpdateInfo.IsNoneOrderColumn == false)
                {
                    var oldValue = _query.LastOrderValue;
                    _query.LastOrderValue = sqlDataRow.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                    FixLastOrderDateValue(oldValue);
                }
            }
            return SaveStatusEnum.Insert;
        }
    }
}
