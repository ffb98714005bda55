/*
 * Writes one source row into its destination as an update: a MongoDB collection, a SQL Server
 * table or a MySQL table. Each Update method walks the row's ColumnDatas and keeps the columns
 * ticked for update. Under the update-if-null option it keeps only values that fill a null;
 * otherwise it keeps values that differ from the old ones, or every value in multi-update mode.
 * Each kept column must pass a per-column script check (IsValidUpdate), and a row-level check runs
 * before the single write. IsValidInsert and IsValidUpdate share the connection choice:
 * _mongoDbCollection if set, otherwise _destDataServer's source Mongo connection. Both build
 * SQLServerRowData lazily before calling the script engine.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Returns true when the column has no insert check script. Returns false when the column
        /// has no mapping entry, because the script has nothing to run against. Otherwise the
        /// script's result decides, given the new value and null in place of the all-columns
        /// dictionary that IsValidUpdate passes.
        /// </summary>
        private bool IsValidInsert(ColumnDataObj columnData, RowInfo sqlDataRow)
        {
            if (!columnData.D.HasCheckInsertFunc) {
                return true;
            }

            // A MappingColumnIdx of -1 marks a column with no mapping, which the next line turns
            // into a rejection.
            MappingColumnInfo mappingColumnInfo = columnData.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];
            if (mappingColumnInfo == null)
                return false;
            // SQLServerRowData is built only on first need, so rows with no check scripts never
            // pay for it.
            if (sqlDataRow.SQLServerRowData == null) {
                sqlDataRow.InitSQLServerRowData();
            }
            // Picks the Mongo connection for the script: the collection this service writes to,
            // else the destination server's source connection, else null when neither exists.
            return CSharpScriptEngine.ExcuteInValidFun(_mongoDbCollection != null ? _mongoDbCollection : _destDataServer!=null? _destDataServer._srcMongoDbConnection : null, _extParam, _query, mappingColumnInfo, columnData.MongoDataValue, sqlDataRow.SQLServerRowData, null, this);
        }
        /// <summary>
        /// Returns true only when the Mongo update matched at least one document. It returns false
        /// when the row has no update fields, no field survives the filters, the row check fails,
        /// or multi mode finds no ids.
        /// </summary>
        private bool UpdateToMongo(RowInfo sqlDataRow, MongoDbCollection dbCollection)
        {
            if (sqlDataRow.HasUpdateField) {
                BsonDocument updateFields = new BsonDocument();
                foreach (ColumnDataObj columnData in sqlDataRow.ColumnDatas) {
                    // _id is never among the written fields; in single mode the row's MongoId
                    // supplies the match instead.
                    if (columnData.D.IsChecked && columnData.D.IsUpdateChecked && columnData.D.SelectedFieldItemText != "_id") {
                        // A column whose old and new values are both null has nothing to write, so
                        // it is skipped before any script runs.
                        if (columnData.MongoDataValue != null || columnData.OldMongoDataValue != null) {
                            // Update-if-null only fills blanks. For example, old null and new
                            // "abc" is written. Old "x" and new "y" is skipped, and so is a new
                            // value that prints as "".
                            if (columnData.D.IsUpdateIfNullChecked) {
                                if (columnData.OldMongoDataValue == null && columnData.MongoDataValue != null && columnData.MongoDataValue.ToString() != "" && IsValidUpdate(columnData, sqlDataRow)) {
                                    updateFields.Add(columnData.D.SelectedFieldItemText, BsonValue.Create(columnData.MongoDataValue));
                                }
                            } else if (_query.InsertAndUpdateInfo.AllowUpdateMulti) {
                                if (IsValidUpdate(columnData, sqlDataRow)) {
                                    updateFields.Add(columnData.D.SelectedFieldItemText, BsonValue.Create(columnData.MongoDataValue));
                                }
                            } else if ((columnData.MongoDataValue == null && columnData.OldMongoDataValue != null) || (columnData.MongoDataValue != null && columnData.OldMongoDataValue == null) || !Util.Util.IsEqualObject(columnData.MongoDataValue, columnData.OldMongoDataValue)) {
                                if (IsValidUpdate(columnData, sqlDataRow)) {
                                    updateFields.Add(columnData.D.SelectedFieldItemText, BsonValue.Create(columnData.MongoDataValue));
                                }
                            }
                        }
                    }
                }

                //need to update deleted field when update record
                if (sqlDataRow.IsNeedUpdateDelted && !updateFields.Contains(_query.Query.DataIntegrity.DeletedField)) {
                    updateFields.Add(_query.Query.DataIntegrity.DeletedField, false);
                }
                // The deleted flag alone counts as an update, but an empty set of fields means no
                // write.
                if (updateFields.ElementCount == 0) {
                    return false;
                }
                // The row-level content check runs only once there is something to write, and it
                // can veto the whole update.
                if (_query.InsertAndUpdateInfo.HasContentCheckUpdate && !IsValidUpdate(sqlDataRow)) {
                    return false;
                }

                // The timestamp is added after the emptiness check, so it never turns an unchanged
                // row into a write. A mapped "updated_at" column takes precedence.
                if (_query.InsertAndUpdateInfo.EnableTimestamp && !updateFields.Contains("updated_at")) {
                    updateFields.Add("updated_at", DateTime.UtcNow);
                }

                // Multi mode needs MultiRowData to be a List<BsonDocument>. Any other type falls
                // through to the single-document update by MongoId.
                if (_query.InsertAndUpdateInfo.AllowUpdateMulti && sqlDataRow.MultiRowData != null && sqlDataRow.MultiRowData is List<BsonDocument>) {
                    List<ObjectId> uIds = new List<ObjectId>();
                    foreach (var dt in (List<BsonDocument>)sqlDataRow.MultiRowData) {
                        // Documents without _id are skipped. AsObjectId requires the _id to be an
                        // ObjectId.
                        if (dt.Contains("_id")) {
                            uIds.Add(dt["_id"].AsObjectId);
                        }
                    }
                    if (uIds.Count == 0)
                        return false;
                    // Succeeds when any of the listed ids matched.
                    return dbCollection.UpdateMulti(uIds, updateFields).MatchedCount > 0;
                } else {
                    // MongoId must parse as an ObjectId, or ObjectId.Parse throws before the
                    // update is sent.
                    UpdateResult updateResult = dbCollection.UpdateOne(ObjectId.Parse(sqlDataRow.MongoId), updateFields);
                    updateFields.Clear();
                    updateFields = null;
                    return updateResult.MatchedCount > 0;
                }
            }
            return false;
        }

        private bool UpdateToSQLServer(RowInfo sqlDataRow, DestDataServer destDataServer)
        {
            if (sqlDataRow.HasUpdateField) {
                string strFields = "";
                Dictionary<string, object> dataValues = new Dictionary<string, object>();
                foreach (ColumnDataObj columnData in sqlDataRow.ColumnDatas) {
                    // The key column is excluded because it forms the WHERE clause instead.
                    if (columnData.D.IsChecked && columnData.D.IsUpdateChecked && columnData.D.SelectedFieldItemText != destDataServer.KeyColumn) {
                        if (columnData.MongoDataValue != null || columnData.OldMongoDataValue != null) {
                            // Identity columns are left out of the SET list on purpose; the empty
                            // branch is the skip.
                            if (destDataServer.IdentityColumns.Contains(columnData.D.SelectedFieldItemText)) {
                            } else {
                                if (columnData.D.IsUpdateIfNullChecked) {
                                    if (columnData.OldMongoDataValue == null && columnData.MongoDataValue != null && columnData.MongoDataValue.ToString() != "" && IsValidUpdate(columnData, sqlDataRow)) {
                                        // Each kept column adds a "[Name] = @Name," fragment; the
                                        // trailing comma is trimmed once the list is complete.
                                        strFields += $"[{columnData.D.SelectedFieldItemText}] = @{columnData.D.SelectedFieldItemText},";
                                        // Columns listed in DateTimeZoneColumns are sent as UTC,
                                        // so their value must be a DateTime here. This branch
                                        // needs no null guard because update-if-null only admits
                                        // non-null values.
                                        if (destDataServer.DateTimeZoneColumns.Contains(columnData.D.SelectedFieldItemText)) {
                                            dataValues.Add("@"+ columnData.D.SelectedFieldItemText, ((DateTime)columnData.MongoDataValue).ToUniversalTime());
                                        } else {
                                            dataValues.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue);
                                        }
                                    }
                                } else if ((columnData.MongoDataValue == null && columnData.OldMongoDataValue != null) || (columnData.MongoDataValue != null && columnData.OldMongoDataValue == null) || !Util.Util.IsEqualObject(columnData.MongoDataValue, columnData.OldMongoDataValue)) {
                                    if (IsValidUpdate(columnData, sqlDataRow)) {
                                        strFields += $"[{columnData.D.SelectedFieldItemText}] = @{columnData.D.SelectedFieldItemText},";
                                        if (destDataServer.DateTimeZoneColumns.Contains(columnData.D.SelectedFieldItemText)) {
                                            // In the change branch, the new value may be null when
                                            // a column is cleared, so null passes through instead
                                            // of being cast.
                                            dataValues.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue == null ? null : (object)((DateTime)columnData.MongoDataValue).ToUniversalTime());
                                        } else {
                                            dataValues.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                //need to update deleted field when update record
                if (sqlDataRow.IsNeedUpdateDelted && !dataValues.ContainsKey("@" + _query.Query.DataIntegrity.DeletedField)) {
                    strFields += $"[{_query.Query.DataIntegrity.DeletedField}] = @{_query.Query.DataIntegrity.DeletedField},";
                    dataValues.Add("@" + _query.Query.DataIntegrity.DeletedField, 0);
                }


                // An empty SET list means nothing to write, so no statement runs.
                if (strFields.Length == 0) {
                    return false;
                }
                // The row-level content check runs only when a statement would be sent.
                if (_query.InsertAndUpdateInfo.HasContentCheckUpdate && !IsValidUpdate(sqlDataRow)) {
                    return false;
                }
                // Drops the trailing comma. For example, "[A] = @A,[B] = @B," becomes "[A] =
                // @A,[B] = @B".
                strFields = strFields.Substring(0, strFields.Length - 1);
                // The table name is taken from the destination query's CollectionName; the key
                // parameter is filled in below.
                string strSql = $"UPDATE {destDataServer._query.MongoDBConnectionInfo.CollectionName} SET {strFields} WHERE [{destDataServer.KeyColumn}] = @{destDataServer.KeyColumn}";

                // Multi mode runs the same statement once per row of the DataTable, overwriting
                // the key parameter in the shared dictionary each time.
                if (_query.InsertAndUpdateInfo.AllowUpdateMulti && sqlDataRow.MultiRowData != null && sqlDataRow.MultiRowData is DataTable) {
                    bool bIsUpdateSucceeded = false;
                    foreach (DataRow dt in ((DataTable)sqlDataRow.MultiRowData).Rows) {
                        object id = dt[destDataServer.KeyColumn];
                        if (id != null) {
                            if (!dataValues.ContainsKey("@" + destDataServer.KeyColumn)) {
                                dataValues.Add("@" + destDataServer.KeyColumn, id);
                            } else {
                                dataValues["@" + destDataServer.KeyColumn] = id;
                            }
                            if (SQLServerHelper.ExecuteNonQuery(strSql, destDataServer._sqlConnection, dataValues) > 0) {
                                bIsUpdateSucceeded = true;
                            }
                        }
                    }
                    // Reports success if any single row statement affected a row.
                    return bIsUpdateSucceeded;
                } else {
                    // The key comes from the row's own value for the key column, falling back to
                    // the destination's KeyValue when that is null.
                    object keyValue = sqlDataRow.GetMongoFieldValueOrDefault(destDataServer.KeyColumn);
                    if (keyValue == null) {
                        keyValue = destDataServer.KeyValue;
                    }
                    dataValues.Add("@" + destDataServer.KeyColumn, keyValue);
                    return SQLServerHelper.ExecuteNonQuery(strSql, destDataServer._sqlConnection, dataValues) > 0;
                }
            }
            return false;
        }

        /// <summary>
        /// Same steps as UpdateToSQLServer for MySQL. Identifiers are quoted with backticks, and
        /// statements run through MySQLHelper on the destination's MySQL connection.
        /// </summary>
        private bool UpdateToMySQL(RowInfo sqlDataRow, DestDataServer destDataServer)
        {
            if (sqlDataRow.HasUpdateField) {
                string strFields = "";
                Dictionary<string, object> dataValues = new Dictionary<string, object>();
                foreach (ColumnDataObj columnData in sqlDataRow.ColumnDatas) {
                    if (columnData.D.IsChecked && columnData.D.IsUpdateChecked && columnData.D.SelectedFieldItemText != destDataServer.KeyColumn) {
                        if (columnData.MongoDataValue != null || columnData.OldMongoDataValue != null) {
                            if (destDataServer.IdentityColumns.Contains(columnData.D.SelectedFieldItemText)) {
                            } else {
                                if (columnData.D.IsUpdateIfNullChecked) {
                                    if (columnData.OldMongoDataValue == null && columnData.MongoDataValue != null && columnData.MongoDataValue.ToString() != "" && IsValidUpdate(columnData, sqlDataRow)) {
                                        strFields += $"`{columnData.D.SelectedFieldItemText}` = @{columnData.D.SelectedFieldItemText},";
                                        if (destDataServer.DateTimeZoneColumns.Contains(columnData.D.SelectedFieldItemText)) {
                                            dataValues.Add("@" + columnData.D.SelectedFieldItemText, ((DateTime)columnData.MongoDataValue).ToUniversalTime());
                                        } else {
                                            dataValues.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue);
                                        }
                                    }
                                } else if ((columnData.MongoDataValue == null && columnData.OldMongoDataValue != null) || (columnData.MongoDataValue != null && columnData.OldMongoDataValue == null) || !Util.Util.IsEqualObject(columnData.MongoDataValue, columnData.OldMongoDataValue)) {
                                    if (IsValidUpdate(columnData, sqlDataRow)) {
                                        strFields += $"`{columnData.D.SelectedFieldItemText}` = @{columnData.D.SelectedFieldItemText},";
                                        if (destDataServer.DateTimeZoneColumns.Contains(columnData.D.SelectedFieldItemText)) {
                                            dataValues.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue == null ? null : (object)((DateTime)columnData.MongoDataValue).ToUniversalTime());
                                        } else {
                                            dataValues.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                //need to update deleted field when update record
                if (sqlDataRow.IsNeedUpdateDelted && !dataValues.ContainsKey("@" + _query.Query.DataIntegrity.DeletedField)) {
                    strFields += $"`{_query.Query.DataIntegrity.DeletedField}` = @{_query.Query.DataIntegrity.DeletedField},";
                    dataValues.Add("@" + _query.Query.DataIntegrity.DeletedField, 0);
                }

                if (strFields.Length == 0) {
                    return false;
                }
                if (_query.InsertAndUpdateInfo.HasContentCheckUpdate && !IsValidUpdate(sqlDataRow)) {
                    return false;
                }
                strFields = strFields.Substring(0, strFields.Length - 1);
                // The WHERE clause matches the backtick-quoted key column; its parameter is added
                // in whichever branch follows.
                string strSql = $"UPDATE {destDataServer._query.MongoDBConnectionInfo.CollectionName} SET {strFields} WHERE `{destDataServer.KeyColumn}` = @{destDataServer.KeyColumn}";

                // Multi mode runs the same statement once per row of the DataTable, overwriting
                // the key parameter in the shared dictionary each time.
                if (_query.InsertAndUpdateInfo.AllowUpdateMulti && sqlDataRow.MultiRowData != null && sqlDataRow.MultiRowData is DataTable) {
                    bool bIsUpdateSucceeded = false;
                    foreach (DataRow dt in ((DataTable)sqlDataRow.MultiRowData).Rows) {
                        object id = dt[destDataServer.KeyColumn];
                        if (id != null) {
                            if (!dataValues.ContainsKey("@" + destDataServer.KeyColumn)) {
                                dataValues.Add("@" + destDataServer.KeyColumn, id);
                            } else {
                                dataValues["@" + destDataServer.KeyColumn] = id;
                            }
                            if (MySQLHelper.ExecuteNonQuery(strSql, destDataServer._mysqlConnection, dataValues) > 0) {
                                bIsUpdateSucceeded = true;
                            }
                        }
                    }
                    return bIsUpdateSucceeded;
                } else {
                    // The key comes from the row's own value for the key column, falling back to
                    // the destination's KeyValue when that is null.
                    object keyValue = sqlDataRow.GetMongoFieldValueOrDefault(destDataServer.KeyColumn);
                    if (keyValue == null) {
                        keyValue = destDataServer.KeyValue;
                    }
                    dataValues.Add("@" + destDataServer.KeyColumn, keyValue);
                    return MySQLHelper.ExecuteNonQuery(strSql, destDataServer._mysqlConnection, dataValues) > 0;
                }
            }
            return false;
        }

        /// <summary>
        /// Works like IsValidInsert, with one addition. It also hands the script a snapshot of
        /// every checked column, so a check can compare the column against the rest of the row.
        /// </summary>
        private bool IsValidUpdate(ColumnDataObj columnData, RowInfo sqlDataRow)
        {
            if (!columnData.D.HasCheckUpdateFunc) {
                return true;
            }
            var mappingColumnInfo = columnData.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];
            if (mappingColumnInfo == null)
                return false;

            if (sqlDataRow.SQLServerRowData == null) {
                sqlDataRow.InitSQLServerRowData();
            }


            // Keys are SelectedFieldItemText, so two checked columns with the same name would make
            // Add throw.
            Dictionary<string, object> allData = new Dictionary<string, object>();
            foreach (var d in sqlDataRow.ColumnDatas) {
                if (d.D.IsChecked) {
                    // Custom columns, and columns with no new value, contribute their old value.
                    // For example, new null and old 5 gives 5; new 7 and old 5 gives 7 unless the
                    // column is custom.
                    allData.Add(d.D.SelectedFieldItemText, (d.MongoDataValue == null || d.D.IsCustomColumn) ? d.OldMongoDataValue : d.MongoDataValue);
                }
            }

            // Passes the column's new value alongside the snapshot; the script's boolean decides
            // whether this column is written.
            return CSharpScriptEngine.ExcuteInValidFun(_mongoDbCollection != null ? _mongoDbCollection : _destDataServer != null ? _destDataServer._srcMongoDbConnection : null, _extParam, _query, mappingColumnInfo, columnData.MongoDataValue, sqlDataRow.SQLServerRowData, allData, this);
        }
    }
}
