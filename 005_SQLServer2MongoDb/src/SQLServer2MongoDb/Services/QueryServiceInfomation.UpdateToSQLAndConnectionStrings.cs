/*
 * Writes changed column values from a synced row into a SQL Server or MySQL destination table as
 * one parameterized UPDATE keyed on the destination's key column. Per-column and whole-row script
 * checks, run through CSharpScriptEngine.ExcuteInValidFun, can veto an update. The same partial
 * class also stores source and destination connection strings in the shared _triggerData and
 * _extParam objects, which are created on first use. HandleTriggerCatchErr records a caught
 * exception in _triggerData and fires the error trigger, so that trigger sees any connection
 * strings stored earlier.
 */
using MongoDB.Bson;
using Newtonsoft.Json;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Returns true only if some UPDATE touched at least one row. It returns false when the row
        /// has no update fields, when no column qualifies, when a script check rejects the update,
        /// or when no row is affected.
        /// </summary>
        private bool UpdateToSQLServer(RowInfo sqlDataRow, DestDataServer destDataServer)
        {
            if (sqlDataRow.HasUpdateField)
            {
                // Built as "[Col] = @Col," fragments. The trailing comma is trimmed once all
                // columns are known.
                string updateColumns = "";
                // Each parameter is named "@" plus the column name, the same text used in the SET
                // clause. A column name repeated among the qualifying columns would make Add
                // throw.
                Dictionary<string, object> dicSqlParams = new Dictionary<string, object>();

                foreach (var columnData in sqlDataRow.ColumnDatas)
                {
                    // Only columns selected for both sync and update take part. The key column is
                    // excluded because its value goes into the WHERE clause instead.
                    if (columnData.D.IsChecked && columnData.D.IsUpdateChecked && columnData.D.SelectedFieldItemText != destDataServer.KeyColumn)
                    {
                        // Nothing to write when both the new and the previous value are null.
                        if (columnData.MongoDataValue == null && columnData.OldMongoDataValue == null)
                        {
                            continue;
                        }
                        // Identity columns are never placed in the SET list.
                        if (destDataServer.IdentityColumns.Contains(columnData.D.SelectedFieldItemText))
                        {
                            continue;
                        }
                        // In update-if-null mode a value is written only to fill a gap. For
                        // example, old null and new "abc" is written, while old "x" and new "abc"
                        // is left alone. A new value whose string form is empty is also skipped.
                        if (columnData.D.IsUpdateIfNullChecked)
                        {
                            if (columnData.OldMongoDataValue == null && columnData.MongoDataValue != null && columnData.MongoDataValue.ToString() != "" && IsValidUpdate(columnData, sqlDataRow))
                            {
                                updateColumns += string.Format("[{0}] = @{1},", columnData.D.SelectedFieldItemText, columnData.D.SelectedFieldItemText);
                                // Columns listed as time-zone columns are sent as UTC. The cast
                                // needs the new value to be a boxed DateTime.
                                if (destDataServer.DateTimeZoneColumns.Contains(columnData.D.SelectedFieldItemText))
                                {
                                    dicSqlParams.Add("@" + columnData.D.SelectedFieldItemText, ((DateTime)columnData.MongoDataValue).ToUniversalTime());
                                }
                                else
                                {
                                    dicSqlParams.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue);
                                }
                            }
                        }
                        else if (columnData.MongoDataValue == null && columnData.OldMongoDataValue != null || columnData.MongoDataValue != null && columnData.OldMongoDataValue == null || !SQLServer2MongoDb.Util.Util.IsEqualObject(columnData.MongoDataValue, columnData.OldMongoDataValue))
                        {
                            // Reached only when the value changed: exactly one side is null, or
                            // IsEqualObject reports the two values as unequal. The per-column
                            // script check still gets the final say.
                            if (IsValidUpdate(columnData, sqlDataRow))
                            {
                                updateColumns += string.Format("[{0}] = @{1},", columnData.D.SelectedFieldItemText, columnData.D.SelectedFieldItemText);
                                // The null test matters here because this branch also covers a
                                // value cleared to null, which is bound as a null parameter
                                // instead of being cast.
                                if (destDataServer.DateTimeZoneColumns.Contains(columnData.D.SelectedFieldItemText) && columnData.MongoDataValue != null)
                                {
                                    dicSqlParams.Add("@" + columnData.D.SelectedFieldItemText, ((DateTime)columnData.MongoDataValue).ToUniversalTime());
                                }
                                else
                                {
                                    dicSqlParams.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue);
                                }
                            }
                        }
                    }
                }
                // When the row is marked as needing its deleted flag reset, the DeletedField is
                // set to 0. This is skipped if that field already qualified as a mapped column, so
                // the mapped value wins and Add does not hit a duplicate key.
                if (sqlDataRow.IsNeedUpdateDelted && (!dicSqlParams.ContainsKey("@" + _query.Query.DataIntegrity.DeletedField)))
                {
                    updateColumns += string.Format("[{0}] = @{1},", _query.Query.DataIntegrity.DeletedField, _query.Query.DataIntegrity.DeletedField);
                    dicSqlParams.Add("@" + _query.Query.DataIntegrity.DeletedField, 0);
                }
                // An empty SET list means there is nothing to send, so no script check or database
                // call happens.
                if (updateColumns.Length == 0) return false;
                // The whole-row check runs only after the column list is complete, and it can
                // reject the entire statement.
                if (this._query.InsertAndUpdateInfo.HasContentCheckUpdate)
                {
                    if (!IsValidUpdate(sqlDataRow))
                    {
                        return false;
                    }
                }
                // Drops the final comma, e.g. "[A] = @A,[B] = @B," becomes "[A] = @A,[B] = @B".
                updateColumns = updateColumns.Substring(0, updateColumns.Length - 1);
                // Uses the destination's CollectionName as the table name. For example, table T,
                // SET "[A] = @A" and key Id give "UPDATE T SET [A] = @A WHERE [Id] = @Id". The @Id
                // parameter is added below in either branch.
                string sql = string.Format("UPDATE {0} SET {1} WHERE [{2}] = @{2}", destDataServer._query.MongoDBConnectionInfo.CollectionName, updateColumns, destDataServer.KeyColumn);
                // Multi-row mode runs the same statement once per row of MultiRowData. It reuses
                // one parameter dictionary and changes only the key parameter between runs.
                if (_query.InsertAndUpdateInfo.AllowUpdateMulti && sqlDataRow.MultiRowData != null && (sqlDataRow.MultiRowData is DataTable))
                {
                    bool hasRowEffect = false;
                    foreach (DataRow multiRow in ((DataTable)sqlDataRow.MultiRowData).Rows)
                    {
                        var multiUpdateKeyData = multiRow[destDataServer.KeyColumn];
                        if (multiUpdateKeyData == null) continue;
                        // The first iteration adds the key parameter and later iterations
                        // overwrite it, so every other parameter keeps its value for each
                        // execution.
                        if (!dicSqlParams.ContainsKey("@" + destDataServer.KeyColumn))
                        {
                            dicSqlParams.Add("@" + destDataServer.KeyColumn, multiUpdateKeyData);
                        }
                        else
                        {
                            dicSqlParams["@" + destDataServer.KeyColumn] = multiUpdateKeyData;
                        }

                        if (SQLServerHelper.ExecuteNonQuery(sql, destDataServer._sqlConnection, dicSqlParams) > 0)
                        {
                            hasRowEffect = true;
                        }
                    }
                    // True if at least one of the per-row executions affected a row.
                    return hasRowEffect;
                }
                else
                {
                    // The key comes from the row's own field for the key column and falls back to
                    // the destination's KeyValue when that field is null.
                    var keyValue = sqlDataRow.GetMongoFieldValueOrDefault(destDataServer.KeyColumn);
                    if (keyValue == null) keyValue = destDataServer.KeyValue;
                    dicSqlParams.Add("@" + destDataServer.KeyColumn, keyValue);
                    return SQLServerHelper.ExecuteNonQuery(sql, destDataServer._sqlConnection, dicSqlParams) > 0;
                }
            }
            return false;
        }
        /// <summary>
        /// Same rules and result as UpdateToSQLServer, but identifiers are quoted with backticks
        /// and the statement runs through MySQLHelper on the MySQL connection.
        /// </summary>
        private bool UpdateToMySQL(RowInfo sqlDataRow, DestDataServer destDataServer)
        {
            if (sqlDataRow.HasUpdateField)
            {
                string updateColumns = "";
                Dictionary<string, object> dicSqlParams = new Dictionary<string, object>();

                foreach (var columnData in sqlDataRow.ColumnDatas)
                {
                    if (columnData.D.IsChecked && columnData.D.IsUpdateChecked && columnData.D.SelectedFieldItemText != destDataServer.KeyColumn)
                    {
                        if (columnData.MongoDataValue == null && columnData.OldMongoDataValue == null)
                        {
                            continue;
                        }
                        if (destDataServer.IdentityColumns.Contains(columnData.D.SelectedFieldItemText))
                        {
                            continue;
                        }
                        if (columnData.D.IsUpdateIfNullChecked)
                        {
                            if (columnData.OldMongoDataValue == null && columnData.MongoDataValue != null && columnData.MongoDataValue.ToString() != "" && IsValidUpdate(columnData, sqlDataRow))
                            {
                                // Backtick quoting, with the same "@Col" parameter naming as the
                                // SQL Server form.
                                updateColumns += string.Format("`{0}` = @{1},", columnData.D.SelectedFieldItemText, columnData.D.SelectedFieldItemText);
                                if (destDataServer.DateTimeZoneColumns.Contains(columnData.D.SelectedFieldItemText))
                                {
                                    dicSqlParams.Add("@" + columnData.D.SelectedFieldItemText, ((DateTime)columnData.MongoDataValue).ToUniversalTime());
                                }
                                else
                                {
                                    dicSqlParams.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue);
                                }
                            }
                        }
                        else if (columnData.MongoDataValue == null && columnData.OldMongoDataValue != null || columnData.MongoDataValue != null && columnData.OldMongoDataValue == null || !SQLServer2MongoDb.Util.Util.IsEqualObject(columnData.MongoDataValue, columnData.OldMongoDataValue))
                        {
                            if (IsValidUpdate(columnData, sqlDataRow))
                            {
                                updateColumns += string.Format("`{0}` = @{1},", columnData.D.SelectedFieldItemText, columnData.D.SelectedFieldItemText);
                                if (destDataServer.DateTimeZoneColumns.Contains(columnData.D.SelectedFieldItemText) && columnData.MongoDataValue != null)
                                {
                                    dicSqlParams.Add("@" + columnData.D.SelectedFieldItemText, ((DateTime)columnData.MongoDataValue).ToUniversalTime());
                                }
                                else
                                {
                                    dicSqlParams.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue);
                                }
                            }
                        }
                    }
                }
                // Resets the deleted flag to 0 unless that field is already among the parameters.
                if (sqlDataRow.IsNeedUpdateDelted && (!dicSqlParams.ContainsKey("@" + _query.Query.DataIntegrity.DeletedField)))
                {
                    updateColumns += string.Format("`{0}` = @{1},", _query.Query.DataIntegrity.DeletedField, _query.Query.DataIntegrity.DeletedField);
                    dicSqlParams.Add("@" + _query.Query.DataIntegrity.DeletedField, 0);
                }
                if (updateColumns.Length == 0) return false;
                if (this._query.InsertAndUpdateInfo.HasContentCheckUpdate)
                {
                    if (!IsValidUpdate(sqlDataRow))
                    {
                        return false;
                    }
                }
                updateColumns = updateColumns.Substring(0, updateColumns.Length - 1);
                // Same statement shape as the SQL Server form, with the key column in backticks in
                // the WHERE clause.
                string sql = string.Format("UPDATE {0} SET {1} WHERE `{2}` = @{2}", destDataServer._query.MongoDBConnectionInfo.CollectionName, updateColumns, destDataServer.KeyColumn);
                if (_query.InsertAndUpdateInfo.AllowUpdateMulti && sqlDataRow.MultiRowData != null && (sqlDataRow.MultiRowData is DataTable))
                {
                    bool hasRowEffect = false;
                    foreach (DataRow multiRow in ((DataTable)sqlDataRow.MultiRowData).Rows)
                    {
                        var multiUpdateKeyData = multiRow[destDataServer.KeyColumn];
                        if (multiUpdateKeyData == null) continue;
                        if (!dicSqlParams.ContainsKey("@" + destDataServer.KeyColumn))
                        {
                            dicSqlParams.Add("@" + destDataServer.KeyColumn, multiUpdateKeyData);
                        }
                        else
                        {
                            dicSqlParams["@" + destDataServer.KeyColumn] = multiUpdateKeyData;
                        }
                        // One execution per multi-row key. The result is true if any execution
                        // affected a row.
                        if (MySQLHelper.ExecuteNonQuery(sql, destDataServer._mysqlConnection, dicSqlParams) > 0)
                        {
                            hasRowEffect = true;
                        }
                    }
                    return hasRowEffect;
                }
                else
                {
                    // Single-row key lookup with the same fallback to the destination's KeyValue.
                    var keyValue = sqlDataRow.GetMongoFieldValueOrDefault(destDataServer.KeyColumn);
                    if (keyValue == null) keyValue = destDataServer.KeyValue;
                    dicSqlParams.Add("@" + destDataServer.KeyColumn, keyValue);
                    return MySQLHelper.ExecuteNonQuery(sql, destDataServer._mysqlConnection, dicSqlParams) > 0;
                }
            }

            return false;
        }
        /// <summary>
        /// Per-column veto. It returns true when the column has no check function and false when
        /// the column has no mapping entry. Otherwise the mapping's script decides, given the
        /// column's new value, the source row data and the current values of all checked columns.
        /// </summary>
        private bool IsValidUpdate(ColumnDataObj columnData, RowInfo sqlDataRow)
        {
            if (!columnData.D.HasCheckUpdateFunc)
            {
                return true;
            }

            // A MappingColumnIdx of -1 means the column has no mapping entry. Any other value
            // indexes MappingColumnInfos directly.
            MappingColumnInfo mappingInfo = columnData.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];
            if (mappingInfo != null)
            {
                // Source row data is filled on demand, so the script always receives it populated.
                if (sqlDataRow.SQLServerRowData == null)
                {
                    sqlDataRow.InitSQLServerRowData();
                }
                Dictionary<string, object> dicSqlData = new Dictionary<string, object>();
                foreach (var d in sqlDataRow.ColumnDatas)
                {
                    if (d.D.IsChecked)
                    {
                        // Uses the previous value when the new one is null or the column is
                        // custom. For example, new null with old 5 gives 5, and new 7 on a
                        // non-custom column gives 7.
                        dicSqlData.Add(d.D.SelectedFieldItemText, (d.MongoDataValue == null || d.D.IsCustomColumn) ? d.OldMongoDataValue : d.MongoDataValue);
                    }
                }
                // The first argument is _mongoDbCollection when set. Otherwise it is the
                // destination's source MongoDB connection, or null when there is no destination
                // server.
                return CSharpScriptEngine.ExcuteInValidFun(this._mongoDbCollection == null ? this._destDataServer != null ? this._destDataServer._srcMongoDbConnection : null : this._mongoDbCollection, _extParam, this._query, mappingInfo, columnData.MongoDataValue, sqlDataRow.SQLServerRowData, dicSqlData, this);
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Whole-row veto, used when HasContentCheckUpdate is set. It runs the query's
        /// CheckUpdateFunction with the same value snapshot as the per-column check, but without a
        /// single column value.
        /// </summary>
        private bool IsValidUpdate(RowInfo sqlDataRow)
        {
            if (sqlDataRow.SQLServerRowData == null)
            {
                sqlDataRow.InitSQLServerRowData();
            }
            Dictionary<string, object> dicSqlData = new Dictionary<string, object>();
            foreach (var d in sqlDataRow.ColumnDatas)
            {
                if (d.D.IsChecked)
                {
                    // Same rule as the per-column check: the previous value replaces a null new
                    // value, and custom columns always use the previous value.
                    dicSqlData.Add(d.D.SelectedFieldItemText, (d.MongoDataValue == null || d.D.IsCustomColumn) ? d.OldMongoDataValue : d.MongoDataValue);
                }
            }
            return CSharpScriptEngine.ExcuteInValidFun(this._mongoDbCollection == null ? this._destDataServer != null ? this._destDataServer._srcMongoDbConnection : null : this._mongoDbCollection, _extParam, this._query, this._query.InsertAndUpdateInfo.CheckUpdateFunction, sqlDataRow.SQLServerRowData, dicSqlData, this);

        }
        /// <summary>
        /// Returns true when there is something to insert or update. An API destination using a
        /// custom key always counts. Otherwise at least one checked mapping column must have its
        /// insert or update flag set, and unchecked columns are ignored.
        /// </summary>
        bool IsHasInsertAndUpdateColumn()
        {
            if (_query.InsertAndUpdateInfo.UseCustomKey && _query.MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.API)
            {
                return true;
            }
            foreach (var mappingColumn in _query.MappingInfo.MappingColumnInfos)
            {
                if (!mappingColumn.IsChecked)
                {
                    continue;
                }
                if (mappingColumn.IsInsertChecked || mappingColumn.IsUpdateChecked)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stores the destination connection string in the trigger data under "dstConnectionString"
        /// for MongoDB, SQL Server and MySQL destinations. For any other server type the trigger
        /// data is left untouched.
        /// </summary>
        void GetDestConnectionString()
        {
            string connection = null;
            switch (_query.MongoDBConnectionInfo.ServerType)
            {
                case (int)ServerTypeEnum.MongoDB:
                    connection = MongoDbHelper.GetMongoConnectionString(_query.MongoDBConnectionInfo);
                    break;
                case (int)ServerTypeEnum.SQLServer:
                    connection = SQLServerHelper.GetSqlConnectionString(_query.MongoDBConnectionInfo);
                    break;
                case (int)ServerTypeEnum.MySQL:
                    connection = MySQLHelper.GetSqlConnectionString(_query.MongoDBConnectionInfo);
                    break;
            }
            // Returning here leaves _triggerData null if nothing else has created it.
            if (connection == null) return;
            if (_triggerData == null)
            {
                _triggerData = new ExecTriggerData();
            }
            if (_triggerData.ResponseDatas == null)
            {
                _triggerData.ResponseDatas = new Dictionary<string, object>();
            }
            // The first stored value wins, and later calls never replace it.
            if (!_triggerData.ResponseDatas.ContainsKey("dstConnectionString"))
            {
                _triggerData.ResponseDatas.Add("dstConnectionString", connection);
            }
        }

        /// <summary>
        /// Source counterpart that stores "srcConnectionString". For an API source it instead sets
        /// the trigger Url from ServerName, and no connection string is stored.
        /// </summary>
        void GetSrcConnectionString()
        {
            string connection = null;
            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer)
            {
                connection = SQLServerHelper.GetSqlConnectionString(_query.SQLConnectionInfo);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL)
            {
                connection = MySQLHelper.GetSqlConnectionString(_query.SQLConnectionInfo);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle)
            {
                connection = OracleServerHelper.GetConnectionString(_query.SQLConnectionInfo);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB)
            {
                connection = MongoDbHelper.GetMongoConnectionString(_query.SQLConnectionInfo);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.API)
            {
                if (_triggerData == null)
                {
                    _triggerData = new ExecTriggerData();
                }
                // A failure while formatting the URL is swallowed, leaving Url unchanged. Because
                // connection stays null, the method then returns without storing anything.
                try
                {
                    _triggerData.Url = _query.SQLConnectionInfo.GetFormatOrderValue(_query, _query.SQLConnectionInfo.ServerName, true);
                }
                catch
                {
                }
            }
            // Sources other than SQL Server, MySQL, Oracle and MongoDB end here.
            if (connection == null) return;
            if (_triggerData == null)
            {
                _triggerData = new ExecTriggerData();
            }
            if (_triggerData.ResponseDatas == null)
            {
                _triggerData.ResponseDatas = new Dictionary<string, object>();
            }
            // As with the destination string, an existing entry is kept.
            if (!_triggerData.ResponseDatas.ContainsKey("srcConnectionString"))
            {
                _triggerData.ResponseDatas.Add("srcConnectionString", connection);
            }
        }

        /// <summary>
        /// Fills the connection values that scripts receive through _extParam. For most server
        /// types a value is set only while it is still null, so the first value stays for later
        /// calls. File sources are the exception and are overwritten with _syncingFilePath on every
        /// call.
        /// </summary>
        void UpdateExtParam(CustomQueryFilter customFilter)
        {
            if (_extParam == null)
            {
                _extParam = new CSharpScriptEngine.ExtParam();
            }
            switch (_query.SQLConnectionInfo.ServerType)
            {
                case (int)ServerTypeEnum.JSON:
                case (int)ServerTypeEnum.CSV:
                case (int)ServerTypeEnum.Excel:
                    // Not guarded by a null check, so the current syncing file path always
                    // replaces the previous one.
                    _extParam.SrcConnection = _syncingFilePath;
                    break;
                case (int)ServerTypeEnum.SQLServer:
                    if (_extParam.SrcConnection == null)
                    {
                        _extParam.SrcConnection = SQLServerHelper.GetSqlConnectionString(_query.SQLConnectionInfo);
                    }
                    break;
                case (int)ServerTypeEnum.MySQL:
                    if (_extParam.SrcConnection == null)
                    {
                        _extParam.SrcConnection = MySQLHelper.GetSqlConnectionString(_query.SQLConnectionInfo);
                    }
                    break;
                case (int)ServerTypeEnum.Oracle:
                    if (_extParam.SrcConnection == null)
                    {
                        _extParam.SrcConnection = OracleServerHelper.GetConnectionString(_query.SQLConnectionInfo);
                    }
                    break;
                case (int)ServerTypeEnum.MongoDB:
                    if (_extParam.SrcConnection == null)
                    {
                        _extParam.SrcConnection = MongoDbHelper.GetMongoConnectionString(_query.SQLConnectionInfo);
                    }
                    break;
                case (int)ServerTypeEnum.API:
                    if (_extParam.SrcConnection == null)
                    {
                        // Order of preference is the filter's CustomQuery, then its ApiUrl, then
                        // the URL formatted from ServerName. A null filter goes straight to the
                        // formatted ServerName.
                        _extParam.SrcConnection = customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomQuery) ? customFilter.CustomQuery : customFilter != null && !string.IsNullOrWhiteSpace(customFilter.ApiUrl) ? customFilter.ApiUrl : _query.SQLConnectionInfo.GetFormatOrderValue(_query, _query.SQLConnectionInfo.ServerName, true);
                    }
                    break;
            }
            switch (_query.MongoDBConnectionInfo.ServerType)
            {
                case (int)ServerTypeEnum.SQLServer:
                    if (_extParam.DestConnection == null)
                    {
                        _extParam.DestConnection = SQLServerHelper.GetSqlConnectionString(_query.MongoDBConnectionInfo);
                    }
                    break;
                case (int)ServerTypeEnum.MySQL:
                    if (_extParam.DestConnection == null)
                    {
                        _extParam.DestConnection = MySQLHelper.GetSqlConnectionString(_query.MongoDBConnectionInfo);
                    }
                    break;
                case (int)ServerTypeEnum.MongoDB:
                    if (_extParam.DestConnection == null)
                    {
                        _extParam.DestConnection = MongoDbHelper.GetMongoConnectionString(_query.MongoDBConnectionInfo);
                    }
                    break;
                case (int)ServerTypeEnum.API:
                    if (_extParam.DestConnection == null)
                    {
                        _extParam.DestConnection = _query.MongoDBConnectionInfo.ConnectionString;
                        // A "[now]" placeholder in an API connection string is replaced with the
                        // current UTC time in round-trip "o" format, such as
                        // yyyy-MM-ddTHH:mm:ss.fffffffZ. This happens only when the value is first
                        // set.
                        if (_extParam.DestConnection != null && _extParam.DestConnection.Contains("[now]"))
                        {
                            _extParam.DestConnection = _extParam.DestConnection.Replace("[now]", DateTime.Now.ToUniversalTime().ToString("o"));
                        }
                    }
                    break;
                case (int)ServerTypeEnum.CSV:
                case (int)ServerTypeEnum.Excel:
                case (int)ServerTypeEnum.JSON:
                    // File destinations take their path from the destination server's
                    // ExportFilePath. The value stays null when there is no destination server.
                    if (_extParam.DestConnection == null && _destDataServer != null)
                    {
                        _extParam.DestConnection = _destDataServer.ExportFilePath;
                    }
                    break;
            }
        }

        /// <summary>
        /// Does nothing unless _hasTriggerCatchAllErr is set. It records the error message and
        /// location in the shared trigger data, replacing any earlier values, and then runs the
        /// error trigger with the optional row.
        /// </summary>
        public void HandleTriggerCatchErr(Exception ex, string location, RowInfo rowInfo = null)
        {
            if (!_hasTriggerCatchAllErr) return;
            if (_triggerData == null)
            {
                _triggerData = new ExecTriggerData();
            }
            if (_triggerData.ResponseDatas == null)
            {
                _triggerData.ResponseDatas = new Dictionary<string, object>();
            }
            if (_triggerData.ResponseDatas.ContainsKey("errorMsg"))
            {
                // Prefers the inner exception's message, one level deep, when there is one.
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
            // Receives the shared _triggerData, so any "srcConnectionString" and
            // "dstConnectionString" entries stored earlier go to the trigger as well.
            _query.Query.Trigger.ExecuteWhenError(_query, this, _triggerData, rowInfo);
        }
    }
}
