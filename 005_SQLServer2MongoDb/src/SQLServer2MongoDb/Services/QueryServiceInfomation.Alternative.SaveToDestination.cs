/*
 * Pushes one source row at a time to the configured destination: an in-memory export list, an HTTP
 * API, MongoDB (one row at a time or in batches), SQL Server or MySQL. Most single-row savers
 * follow the same order. They reject a row already flagged in error, run the before-each-item
 * trigger, and look up an existing record by key to choose insert or replace. They then run the
 * row-after step and each-item trigger, write the row, and move _query.LastOrderValue to the row's
 * order-column value so the next select resumes after it. Caught failures mark the row through
 * IsError and ErrorMsg, fire the catch-all trigger once, are logged, and are rethrown only when
 * _query.ForceStop is set. The batched Mongo path queues work in _saveBatchs or _saveRows, holds
 * the pending resume value in _lastOrderMultipleValue, and writes everything when a list reaches
 * NumDataSave.
 */
using CsvHelper;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;
using ObdeNix.Common;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Common;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.FtpUploadHelper;
using SQLServer2MongoDb.Localization;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.PowerShellScripts;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Themes;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Util.Converter;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Windows;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Resources;


namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        //get data by sql read row 
        private SaveStatusEnum SaveToExportExcelData(RowInfo sqlDataRow, DestDataServer destDataServer)
        {
            //trigger before_each_item

            if (_hasTriggerBeforeEachItem)
            {
                this.ExecuteTriggerBeforeEachItem(sqlDataRow);
            }

            //set value to field in row
            this.ExecuteRowAfter(sqlDataRow, true);

            //trigger each_item
            if (_hasTriggerEachItem)
            {
                this.ExecuteTriggerEachItem(sqlDataRow, true);
            }

            //sql insert
            if (sqlDataRow.HasInsertField)
            {

                // Maps each destination field name to its export value. If two checked columns
                // share a SelectedFieldItemText, Add throws ArgumentException, and nothing here
                // catches it.
                Dictionary<string, object> parmDic = new Dictionary<string, object>();

                //insert
                foreach (ColumnDataObj columnDataObj in sqlDataRow.ColumnDatas)
                {
                    //if checked field import, insert sql
                    if (columnDataObj.D.IsChecked && columnDataObj.D.IsInsertChecked)
                    {
                        //insert not null
                        if (columnDataObj.D.IsInsertNotNullChecked && columnDataObj.MongoDataValue == null)
                        {
                            // A required field that is null aborts the whole row with an exception
                            // that reaches the caller, because this method has no try/catch. The
                            // row has not yet been added to ExportDataValues at that point.
                            throw new Exception(string.Format("Field {0} is required", columnDataObj.D.SelectedFieldItemText));
                        }

                        // A column that fails IsValidInsert still keeps its key, holding an empty
                        // ExportDataValueInfo. As a result, rows with the same checked/insert
                        // flags all produce the same set of keys.
                        if (IsValidInsert(columnDataObj, sqlDataRow))
                        {
                            // MappingColumnIdx selects this column's entry in MappingColumnInfos,
                            // and that entry is paired with the column data in the export value.
                            var mapCol = _query.MappingInfo.MappingColumnInfos[columnDataObj.D.MappingColumnIdx];

                            parmDic.Add(columnDataObj.D.SelectedFieldItemText, new ExportDataValueInfo(columnDataObj, mapCol));
                        }
                        else
                        {
                            parmDic.Add(columnDataObj.D.SelectedFieldItemText, new ExportDataValueInfo());
                        }
                    }
                }

                //末尾添加到存储List
                if (parmDic.Count > 0) destDataServer.ExportDataValues.Add(parmDic);


            }

            // Copies each checked column's current value into OldMongoDataValue. This runs even
            // when HasInsertField is false and nothing was exported.
            foreach (ColumnDataObj columnDataObj in sqlDataRow.ColumnDatas)
            {
                //if checked field import
                if (columnDataObj.D.IsChecked)
                {
                    columnDataObj.OldMongoDataValue = columnDataObj.MongoDataValue;
                }
            }

            //set Last Order Value

            if (_query.Query.QueryType == (int)QueryTypeEnum.SelectQuery && !_query.InsertAndUpdateInfo.IsNoneOrderColumn)
            {
                // The previous resume value is kept so that FixLastOrderDateValue can compare it
                // with the new one.
                var beforeOrderValue = _query.LastOrderValue;

                // Unlike the other savers, there is no IsMultiThread check here, so every exported
                // row moves the resume point.
                _query.LastOrderValue = sqlDataRow.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);

                //fix再獲取
                FixLastOrderDateValue(beforeOrderValue);
            }

            // Always reports Insert; a failure reaches the caller only as an exception.
            return SaveStatusEnum.Insert;
        }
        /// <summary>
        /// Sends one row to an API destination. The connection settings (ConnectionString, token
        /// address, custom headers, credentials and their field names, authentication, encoding,
        /// delimiter) all come from _query.MongoDBConnectionInfo and are handed to ApiHelper.Send.
        /// There is no key lookup, so every row is treated as an insert.
        /// </summary>
        private SaveStatusEnum SaveToApi(RowInfo row, DestDataServer destDataServer)
        {
            // saveStatus is never reassigned, so every caught failure ends as InsertError.
            var saveStatus = SaveStatusEnum.Insert;

            try
            {
                // A row already marked in error goes straight to the catch block. The order-column
                // value, when one is configured, identifies the row in the message.
                if (row.IsError)
                {
                    var errIdColumnName = _query.InsertAndUpdateInfo.IsNoneOrderColumn ? "" : row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                    throw new Exception($"SaveToApi: row id = {errIdColumnName}, error = {row.ErrorMsg}");
                }

                // A row with no insert fields skips the triggers and the send, but still moves the
                // resume point below.
                if (row.HasInsertField)
                {
                    //trigger before_each_item
                    if (_hasTriggerBeforeEachItem)
                    {
                        this.ExecuteTriggerBeforeEachItem(row);
                    }

                    //trigger each_item
                    if (_hasTriggerEachItem)
                    {
                        this.ExecuteTriggerEachItem(row, true);
                    }

                    // The key column name and value returned here are used only in the success log
                    // and the failure message.
                    object body = GetAPIBody(row, out string keyColumnName, out object keyColumnValue);
                    // The final lambda forwards each message and log type from the send into the
                    // query log.
                    var sentSuccess = ApiHelper.Send(_query.MongoDBConnectionInfo.ConnectionString, 
                                                _query.MongoDBConnectionInfo.TokenAddress,
                                                _query.MongoDBConnectionInfo.CustomApiHeaderList,
                                                body, _query.MongoDBConnectionInfo.UserName,
                                                           _query.MongoDBConnectionInfo.PassWord, 
                                                           _query.MongoDBConnectionInfo.ApiUserNameField, 
                                                           _query.MongoDBConnectionInfo.ApiPasswordField, 
                                                           _query.MongoDBConnectionInfo.Authentication, 
                                                           _query.MongoDBConnectionInfo.FileEncoding, 
                                                           _query.MongoDBConnectionInfo.Delimiter,
                                                           (msg, logType) => _query.AddLog(LogItem.Log(msg, logType)));
                    // A failed send is thrown so the row is counted as an error. The send itself
                    // reports failure details through the log callback.
                    if (sentSuccess)
                    {
                        _query.AddLog(LogItem.Success($"Save successfully, {keyColumnName} = {keyColumnValue}", Array.Empty<object>()));
                    }
                    else
                    {
                        throw new Exception($"SaveToApi: send failed, {keyColumnName} = {keyColumnValue}");
                    }
                }

                // The resume point advances only when the send did not fail.
                if (_query.Query.QueryType == (int)QueryTypeEnum.SelectQuery && !_query.InsertAndUpdateInfo.IsNoneOrderColumn 
                    && !destDataServer.IsMultiThread)
                {
                    var beforeOrderValue = _query.LastOrderValue;

                    _query.LastOrderValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);

                    //fix再獲取
                    FixLastOrderDateValue(beforeOrderValue);
                }

                return saveStatus;
            }
            catch (Exception e)
            {
                try
                {
                    // The catch-all trigger is skipped for rows that arrived already in error, so
                    // a given failure fires it at most once.
                    if(!row.IsError && _hasTriggerCatchAllErr) HandleTriggerCatchErr(e, "SAVE_TO_DEST_SVR", row);
                }
                finally 
                { 
                    // Because this runs in a finally, the row is marked failed even when the
                    // catch-all trigger throws. In that case the trigger's exception escapes this
                    // method.
                    row.IsError = true;
                    row.ErrorMsg = e.Message;
                }                

                _query.AddLog(LogItem.Error(e));

                // With ForceStop set the failure stops the caller. Otherwise it is only reported
                // through the returned status.
                if (_query.ForceStop) throw e;

                if (saveStatus == SaveStatusEnum.Error) return saveStatus;
                // Since saveStatus is always Insert in this method, this line returns InsertError.
                return saveStatus == SaveStatusEnum.Insert ? SaveStatusEnum.InsertError : SaveStatusEnum.ReplaceError;
            }
        }
        /// <summary>
        /// Inserts or updates one row in the Mongo collection. It looks up an existing document by
        /// key, then either inserts the row or merges the found document into the row and updates
        /// it. The returned status is Insert, Replace, or an error status telling at which stage
        /// the failure happened.
        /// </summary>
        private SaveStatusEnum SaveToMongo(RowInfo row, DestDataServer destDataServer)
        {
            // The status stays Error until the lookup finishes. A failure before or during the
            // lookup therefore returns Error, and a failure after it returns InsertError or
            // ReplaceError.
            var saveStatus = SaveStatusEnum.Error;

            try
            {
                if (row.IsError)
                {
                    var errIdColumnName = _query.InsertAndUpdateInfo.IsNoneOrderColumn ? "" : row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                    throw new Exception($"SaveToMongo: row id = {errIdColumnName}, error = { row.ErrorMsg}");
                }
                    
                // Triggers run only when the destination is not multi-threaded.
                if (_hasTriggerBeforeEachItem && !destDataServer.IsMultiThread) this.ExecuteTriggerBeforeEachItem(row);

                //find data by key colum
                var findResult = FindMongoDataByKey(row, destDataServer._mongoDbCollection, out bool isAPICall);
                // When the lookup reports isAPICall, the row is neither written nor marked in
                // error, and the resume point does not move.
                if (isAPICall) return SaveStatusEnum.InsertError;

                // A null result or a document with no elements both count as not found, and lead
                // to an insert.
                saveStatus = findResult == null || findResult.ElementCount == 0 ? SaveStatusEnum.Insert : SaveStatusEnum.Replace;

                if (saveStatus == SaveStatusEnum.Insert)
                {                   
                    // The multi-threaded path uses the async variant. The flag is true on the
                    // insert path and false on the replace path.
                    if (destDataServer.IsMultiThread) this.ExecuteRowAfterAsync(row, true);
                    else this.ExecuteRowAfter(row, true);

                    if (_hasTriggerEachItem && !destDataServer.IsMultiThread) this.ExecuteTriggerEachItem(row, true);

                    //insert
                    var isDoInsert = InsertToMongo(row, destDataServer._mongoDbCollection);
                    // Called after the write whether or not InsertToMongo reported that it
                    // inserted anything.
                    row.MappingOldValueToValue();

                    // The insert is logged only when it actually ran and the row has insert
                    // fields, using the configured InsertedLog template and _logInsertedFields.
                    if (isDoInsert && row.HasInsertField) _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.InsertedLog, _logInsertedFields));

                }
                else
                {
                    //set find data to field in row
                    row.SetMongoData(findResult, _query);
                   

                    // The found document has just been loaded into the row by SetMongoData, so the
                    // row-after step and the each-item trigger see the existing values.
                    if (destDataServer.IsMultiThread) this.ExecuteRowAfterAsync(row, false);
                    else this.ExecuteRowAfter(row, false);

                    //trigger each_item
                    if (_hasTriggerEachItem && !destDataServer.IsMultiThread) this.ExecuteTriggerEachItem(row, false);

                    //update
                    var isDoUpdate = UpdateToMongo(row, destDataServer._mongoDbCollection);
                    row.MappingOldValueToValue();

                    // As on the insert path, the UpdatedLog template is used only when an update
                    // ran and the row has update fields.
                    if (isDoUpdate && row.HasUpdateField) _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.UpdatedLog, _logUpdatedFields));
                }

                //set Last Order Value
                if (_query.Query.QueryType == (int)QueryTypeEnum.SelectQuery && !_query.InsertAndUpdateInfo.IsNoneOrderColumn 
                    && !destDataServer.IsMultiThread)
                {
                    // Only the single-threaded path moves the resume point, after a successful
                    // insert or update.
                    var beforeOrderValue = _query.LastOrderValue;

                    _query.LastOrderValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);

                    //fix再獲取
                    FixLastOrderDateValue(beforeOrderValue);
                }
                return saveStatus;
            }
            catch (Exception e)
            {
                try
                {
                    if(!row.IsError && _hasTriggerCatchAllErr) HandleTriggerCatchErr(e, "SAVE_TO_DEST_SVR", row);
                }
                finally
                {
                    row.IsError = true;
                    row.ErrorMsg = e.Message;
                }

                // The inner exception's message is appended, so errors wrapped by the driver still
                // show their cause in ErrorMsg.
                if (e.InnerException != null) row.ErrorMsg += "\nInnerException: " + e.InnerException.Message;


                _query.AddLog(LogItem.Error(e));

                // On a timeout, whether thrown directly or wrapped, a snapshot from
                // MongoPoolMonitor is logged as a warning next to the error.
                if (e is System.TimeoutException || e.InnerException is System.TimeoutException)
                {
                    _query.AddLog(LogItem.Warning(MongoPoolMonitor.GetSnapshot()));
                }

                if (_query.ForceStop) throw e;

                if (saveStatus == SaveStatusEnum.Error) return saveStatus;
                return saveStatus == SaveStatusEnum.Insert ? SaveStatusEnum.InsertError : SaveStatusEnum.ReplaceError;
            }
        }
        /// <summary>
        /// Queues one row for batched Mongo writes instead of writing it now. Select-query rows
        /// without update fields become BSON documents in _saveBatchs. Every other row becomes an
        /// UpdateOneModel in _saveRows. Each list is written once its count reaches NumDataSave.
        /// Nothing is returned, and the catch block does not rethrow even with ForceStop; only an
        /// exception from the catch-all trigger can escape.
        /// </summary>
        private void SaveToMongoMultiple(RowInfo row, DestDataServer destDataServer)
        {
            try
            {
                if (row.IsError)
                {
                    var errIdColumnName = _query.InsertAndUpdateInfo.IsNoneOrderColumn ? "" : row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                    throw new Exception($"SaveToMongo: row id = {errIdColumnName}, error = { row.ErrorMsg}");
                }
                    

                //insert all success data at last
                if (_query.Query.QueryType == (int)QueryTypeEnum.SelectQuery && !row.HasUpdateField)
                {
                    // Insert branch. These rows are never looked up by key; they are only appended
                    // to the insert batch.
                    if (destDataServer.IsMultiThread) this.ExecuteRowAfterAsync(row, true);
                    else this.ExecuteRowAfter(row, true);

                    // The batch list is created on first use and is reused after each flush is
                    // cleared.
                    if (_saveBatchs == null) _saveBatchs = new List<BsonDocument>();
                    // Builds one document per row from every checked insert column. Field names
                    // come from SelectedFieldItemText, and BsonValue.Create converts each value.
                    var builder = new BsonDocument();
                    //insert
                    foreach (ColumnDataObj columnDataObj in row.ColumnDatas)
                    {
                        //if checked field import, insert sql
                        if (columnDataObj.D.IsChecked && columnDataObj.D.IsInsertChecked)
                        {
                            if (columnDataObj.D.IsInsertNotNullChecked && columnDataObj.MongoDataValue == null)
                            {
                                // A required null throws before the document is queued, so the
                                // partly built document is discarded.
                                throw new Exception(string.Format("Field {0} is required", columnDataObj.D.SelectedFieldItemText));
                            }

                            builder.Add(columnDataObj.D.SelectedFieldItemText, BsonValue.Create(columnDataObj.MongoDataValue));
                        }
                    }

                    // A row with no insert columns adds nothing to the batch, but it still updates
                    // _lastOrderMultipleValue and can still trigger a flush.
                    if (builder.ElementCount > 0)
                    {
                        // The timestamp fields are added only when they are absent, so mapped
                        // created_at and updated_at values are kept. Each added value is read from
                        // DateTime.UtcNow.
                        if (_query.InsertAndUpdateInfo.EnableTimestamp)
                        {
                            if (!builder.Contains("created_at"))
                                builder.Add("created_at", DateTime.UtcNow);
                            if (!builder.Contains("updated_at"))
                                builder.Add("updated_at", DateTime.UtcNow);
                        }
                        _saveBatchs.Add(builder);
                    }

                    //set Last Order Value
                    if (_query.Query.QueryType == (int)QueryTypeEnum.SelectQuery && !_query.InsertAndUpdateInfo.IsNoneOrderColumn 
                        && !destDataServer.IsMultiThread)
                    {
                        // The resume value is held back until the batch is flushed, so
                        // LastOrderValue does not move past rows that are still only queued in
                        // memory.
                        _lastOrderMultipleValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                    }
                                      
                    //insert batch
                    if (_saveBatchs.Count >= _query.InsertAndUpdateInfo.NumDataSave)
                    {
                        SaveToMultiDataToMongo(destDataServer);
                        // After each insert flush, the query's details are saved through
                        // AppSetting.
                        AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                    }
                }
                else 
                {
                    // Update branch. GetFindQueryParms builds the key filter. A null result drops
                    // the row quietly: it is not marked in error, not counted, and the row-after
                    // step is not run.
                    var findKeyColumnValueInfo = GetFindQueryParms(row);
                    if (findKeyColumnValueInfo == null) return;

                    // The row-after step is always told the row is new here, even though the row
                    // is being updated.
                    if (destDataServer.IsMultiThread) this.ExecuteRowAfterAsync(row, true);
                    else this.ExecuteRowAfter(row, true);

                    if (_saveRows == null) _saveRows = new List<UpdateOneModel<BsonDocument>>();
                    // Turns the row and its key filter into an UpdateOneModel that SaveMultiple
                    // later sends along with the rest of the batch.
                    _saveRows.Add(destDataServer._mongoDbCollection.CreateUpdateOnModel(row, findKeyColumnValueInfo, QueryV));

                    //set Last Order Value
                    if (_query.Query.QueryType == (int)QueryTypeEnum.SelectQuery && !_query.InsertAndUpdateInfo.IsNoneOrderColumn 
                        && !destDataServer.IsMultiThread)
                    {
                        _lastOrderMultipleValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                    }

                    //insert batch
                    if (_saveRows.Count >= _query.InsertAndUpdateInfo.NumDataSave)
                    {
                        //fix updated order
                        if (_lastOrderMultipleValue != null && _query.Query.QueryType == (int)QueryTypeEnum.SelectQuery && !_query.InsertAndUpdateInfo.IsNoneOrderColumn 
                            && !destDataServer.IsMultiThread)
                        {
                            // As in SaveToMultiDataToMongo, the resume point moves and the
                            // settings are saved before the batch is written.
                            var beforeOrderValue = _query.LastOrderValue;
                            _query.LastOrderValue = _lastOrderMultipleValue;
                            //fix再獲取
                            FixLastOrderDateValue(beforeOrderValue);
                            _lastOrderMultipleValue = null;
                            AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                        }

                        // insertSuccessCount also counts these updates, and the batch is logged as
                        // saved.
                        destDataServer._mongoDbCollection.SaveMultiple(_saveRows, _query);
                        insertSuccessCount += _saveRows.Count;
                        _query.AddLog(LogItem.Success("Save success " + _saveRows.Count.ToString() + " items", Array.Empty<object>()));
                        // Cleared only after a successful SaveMultiple. If that call throws, the
                        // models stay queued and the failure is charged to the current row.
                        _saveRows.Clear();
                    }
                }
            }
            catch (Exception e)
            {
                try
                {
                    if(!row.IsError && _hasTriggerCatchAllErr) HandleTriggerCatchErr(e, "SAVE_TO_DEST_SVR", row);
                }
                finally
                {
                    row.IsError = true;
                    row.ErrorMsg = e.Message;
                }

                // The inner exception's message is added to ErrorMsg so a wrapped cause is still
                // visible.
                if (e.InnerException != null) row.ErrorMsg = row.ErrorMsg + "\nInnerException: " + e.InnerException.Message;

                _query.AddLog(LogItem.Error(e));
                // Because this method returns no status, every caught failure is tallied in
                // uknowErrorCount instead.
                uknowErrorCount++;
            }
        }
        /// <summary>
        /// Writes the queued insert documents. First the resume point moves to the last queued
        /// row's order value, then InsertMultipleSync runs, then insertSuccessCount and the log
        /// grow by the batch size and the list is emptied. _saveBatchs must already exist. If the
        /// insert throws, the list is not cleared and nothing is counted.
        /// </summary>
        private void SaveToMultiDataToMongo(DestDataServer destDataServer)
        {
            //fix updated order
            if (_lastOrderMultipleValue != null && _query.Query.QueryType == (int)QueryTypeEnum.SelectQuery && !_query.InsertAndUpdateInfo.IsNoneOrderColumn 
                && !destDataServer.IsMultiThread)
            {
                var beforeOrderValue = _query.LastOrderValue;
                _query.LastOrderValue = _lastOrderMultipleValue;
                //fix再獲取
                FixLastOrderDateValue(beforeOrderValue);
                // Cleared so that a later flush with no new rows does not move the resume point
                // again.
                _lastOrderMultipleValue = null;
            }
            destDataServer._mongoDbCollection.InsertMultipleSync(this._saveBatchs, _query);
            insertSuccessCount += _saveBatchs.Count;
            _query.AddLog(LogItem.Success("Save success " + _saveBatchs.Count.ToString() + " items", Array.Empty<object>()));
            _saveBatchs.Clear();
        }
        /// <summary>
        /// Performs the same steps as SaveToMultiDataToMongo, and also writes through
        /// InsertMultipleSync.
        /// </summary>
        private void SaveToMultiDataToMongoSync(DestDataServer destDataServer)
        {
            //fix updated order
            if (_lastOrderMultipleValue != null && _query.Query.QueryType == (int)QueryTypeEnum.SelectQuery && !_query.InsertAndUpdateInfo.IsNoneOrderColumn 
                && !destDataServer.IsMultiThread)
            {
                var beforeOrderValue = _query.LastOrderValue;
                _query.LastOrderValue = _lastOrderMultipleValue;
                //fix再獲取
                FixLastOrderDateValue(beforeOrderValue);
                // Cleared so the resume value is applied only once per flush.
                _lastOrderMultipleValue = null;
            }
            destDataServer._mongoDbCollection.InsertMultipleSync(this._saveBatchs, _query);
            insertSuccessCount += _saveBatchs.Count;
            _query.AddLog(LogItem.Success("Save success " + _saveBatchs.Count.ToString() + " items", Array.Empty<object>()));
            _saveBatchs.Clear();
        }
        /// <summary>
        /// Inserts or updates one row in a SQL Server table, in the same order as SaveToMongo, but
        /// uses the SQL Server lookup and the insert and update helpers. The status rules match
        /// SaveToMongo: Error before the lookup completes, InsertError or ReplaceError after it.
        /// </summary>
        private SaveStatusEnum SaveToSQLServer(RowInfo row, DestDataServer destDataServer)
        {
            var saveStatus = SaveStatusEnum.Error;

            try
            {
                if (row.IsError)
                {
                    var errIdColumnName = _query.InsertAndUpdateInfo.IsNoneOrderColumn ? "" : row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                    throw new Exception($"SaveToSQLServer: row id = {errIdColumnName}, error = {row.ErrorMsg}");
                }
                    

                if (_hasTriggerBeforeEachItem && !destDataServer.IsMultiThread) this.ExecuteTriggerBeforeEachItem(row);

                //find data by key colum
                var findResult = FindSQLDataByKey(row, destDataServer, out bool isAPICall);
                // As in SaveToMongo, isAPICall leaves the row unwritten and unmarked.
                if (isAPICall) return SaveStatusEnum.InsertError;

                // Only a null lookup result counts as not found here; the Mongo path also treats
                // an empty document as not found.
                saveStatus = findResult == null ? SaveStatusEnum.Insert : SaveStatusEnum.Replace;

                if (saveStatus == SaveStatusEnum.Insert)
                {
                    if (destDataServer.IsMultiThread) this.ExecuteRowAfterAsync(row, true);
                    else this.ExecuteRowAfter(row, true);

                    //trigger each_item
                    if (_hasTriggerEachItem && !destDataServer.IsMultiThread) this.ExecuteTriggerEachItem(row, true);

                    //insert
                    var isDoInsert = InsertToSQLServer(row, destDataServer);
                    row.MappingOldValueToValue();

                    if (isDoInsert && row.HasInsertField) _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.InsertedLog, _logInsertedFields));
                }
                else
                {
                    //set find data to field in row
                    row.SetMongoData(findResult, _query, destDataServer);

                    // The existing SQL row has already been loaded into the row's fields through
                    // SetMongoData, which is also given this destination.
                    if (destDataServer.IsMultiThread) this.ExecuteRowAfterAsync(row, false);
                    else this.ExecuteRowAfter(row, false);

                    //trigger each_item
                    if (_hasTriggerEachItem && !destDataServer.IsMultiThread) this.ExecuteTriggerEachItem(row, false);

                    //update
                    var isDoUpdate = UpdateToSQLServer(row, destDataServer);
                    row.MappingOldValueToValue();

                    if (isDoUpdate && row.HasUpdateField) _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.UpdatedLog, _logUpdatedFields));
                }

                //set Last Order Value
                if (_query.Query.QueryType == (int)QueryTypeEnum.SelectQuery && !_query.InsertAndUpdateInfo.IsNoneOrderColumn 
                    && !destDataServer.IsMultiThread)
                {
                    var beforeOrderValue = _query.LastOrderValue;

                    _query.LastOrderValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);

                    //fix再獲取
                    FixLastOrderDateValue(beforeOrderValue);
                }

                // Reached only after a successful write; the resume point has moved on the
                // single-threaded path.
                return saveStatus;
            }
            catch (Exception e)
            {
                try
                {
                    if(!row.IsError && _hasTriggerCatchAllErr) HandleTriggerCatchErr(e, "SAVE_TO_DEST_SVR", row);
                }
                finally
                {
                    row.IsError = true;
                    row.ErrorMsg = e.Message;
                }

                // The inner exception's message is added so a provider error wrapped by the helper
                // still shows its cause.
                if (e.InnerException != null) row.ErrorMsg = row.ErrorMsg + "\nInnerException: " + e.InnerException.Message;

                _query.AddLog(LogItem.Error(e));
                if (_query.ForceStop) throw e;

                if (saveStatus == SaveStatusEnum.Error) return saveStatus;
                return saveStatus == SaveStatusEnum.Insert ? SaveStatusEnum.InsertError : SaveStatusEnum.ReplaceError;
            }
        }
        /// <summary>
        /// Follows the same insert-or-update flow as SaveToSQLServer, using the MySQL lookup,
        /// insert and update helpers.
        /// </summary>
        private SaveStatusEnum SaveToMySqLServer(RowInfo row, DestDataServer destDataServer)
        {
            var saveStatus = SaveStatusEnum.Error;

            try
            {
                if (row.IsError)
                {
                    var errIdColumnName = _query.InsertAndUpdateInfo.IsNoneOrderColumn ? "" : row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                    throw new Exception($"SaveToMySqLServer: row id = {errIdColumnName}, error = {row.ErrorMsg}");
                }
                    

                if (_hasTriggerBeforeEachItem && !destDataServer.IsMultiThread) this.ExecuteTriggerBeforeEachItem(row);

                //find data by key colum
                var findResult = FindMySQLDataByKey(row, destDataServer, out bool isAPICall);
                // isAPICall again ends the row without writing it or marking it in error.
                if (isAPICall) return SaveStatusEnum.InsertError;

                // As for SQL Server, only a null lookup result leads to an insert.
                saveStatus = findResult == null ? SaveStatusEnum.Insert : SaveStatusEnum.Replace;

                if (saveStatus == SaveStatusEnum.Insert)
                {
                    if (destDataServer.IsMultiThread) this.ExecuteRowAfterAsync(row, true);
                    else this.ExecuteRowAfter(row, true);

                    //trigger each_item
                    if (_hasTriggerEachItem && !destDataServer.IsMultiThread) this.ExecuteTriggerEachItem(row, true);

                    //insert
                    var isDoInsert = InsertToMySQL(row, destDataServer);
                    row.MappingOldValueToValue();

                    if (isDoInsert && row.HasInsertField) _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.InsertedLog, _logInsertedFields));
                }
                else
                {
                    //set find data to field in row
                    row.SetMongoData(findResult, _query, destDataServer);

                    if (destDataServer.IsMultiThread) this.ExecuteRowAfterAsync(row, false);
                    else this.ExecuteRowAfter(row, false);

                    //trigger each_item
                    if (_hasTriggerEachItem && !destDataServer.IsMultiThread) this.ExecuteTriggerEachItem(row, false);

                    //update
                    var isDoUpdate = UpdateToMySQL(row, destDataServer);
                    row.MappingOldValueToValue();

                    if (isDoUpdate && row.HasUpdateField) _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.UpdatedLog, _logUpdatedFields));
                }

                //set Last Order Value
                if (_query.Query.QueryType == (int)QueryTypeEnum.SelectQuery && !_query.InsertAndUpdateInfo.IsNoneOrderColumn 
                    && !destDataServer.IsMultiThread)
                {
                    var beforeOrderValue = _query.LastOrderValue;

                    _query.LastOrderValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);

                    //fix再獲取
                    FixLastOrderDateValue(beforeOrderValue);
                }

                return saveStatus;
            }
            catch (Exception e)
            {
                try
                {
                    if(!row.IsError && _hasTriggerCatchAllErr) HandleTriggerCatchErr(e, "SAVE_TO_DEST_SVR", row);
                }
                finally
                {
                    row.IsError = true;
                    row.ErrorMsg = e.Message;
                }

                // The inner exception's message is appended to ErrorMsg, as in the other savers.
                if (e.InnerException != null) row.ErrorMsg = row.ErrorMsg + "\nInnerException: " + e.InnerException.Message;

                _query.AddLog(LogItem.Error(e));
                if (_query.ForceStop) throw e;

                if (saveStatus == SaveStatusEnum.Error) return saveStatus;
                return saveStatus == SaveStatusEnum.Insert ? SaveStatusEnum.InsertError : SaveStatusEnum.ReplaceError;
            }
        }

        /// <summary>
        /// Builds and runs one parameterized INSERT for the row. When the table's key column is an
        /// identity, it reads the generated key back into the row. It always returns true, so the
        /// caller's log check depends only on HasInsertField.
        /// </summary>
        private bool InsertToSQLServer(RowInfo sqlDataRow, DestDataServer destDataServer)
        {
            //sql insert
            if (sqlDataRow.HasInsertField)
            {
                // Both lists are built comma-terminated, and the trailing comma is trimmed before
                // the statement is formed.
                var columnNames = "";
                var columnValues = "";
                Dictionary<string, object> parmDic = new Dictionary<string, object>();

                //insert
                foreach (ColumnDataObj columnDataObj in sqlDataRow.ColumnDatas)
                {
                    //if checked field import, insert sql
                    if (columnDataObj.D.IsChecked && columnDataObj.D.IsInsertChecked && IsValidInsert(columnDataObj, sqlDataRow))
                    {
                        //insert not null
                        if (columnDataObj.D.IsInsertNotNullChecked && columnDataObj.MongoDataValue == null)
                        {
                            // The mapping's own not-null flag is checked first.
                            throw new Exception(String.Format("Column {0} is required", columnDataObj.D.SelectedFieldItemText));
                        }

                        //not null
                        if (columnDataObj.MongoDataValue == null && destDataServer.NotNullColumns.Contains(columnDataObj.D.SelectedFieldItemText))
                        {
                            // The destination table's NOT NULL columns are enforced as well, even
                            // when the mapping flag is off.
                            throw new Exception(string.Format("Column {0} is required", columnDataObj.D.SelectedFieldItemText));
                        }

                        // Identity columns are left out of the column list so SQL Server can
                        // generate their values.
                        if (!destDataServer.IdentityColumns.Contains(columnDataObj.D.SelectedFieldItemText))
                        {
                            // For example, fields Name and Age give "[Name],[Age]" and
                            // "@Name,@Age". Each parameter name is the raw field name prefixed
                            // with @.
                            columnNames += $"[{columnDataObj.D.SelectedFieldItemText}],";
                            columnValues += "@" + columnDataObj.D.SelectedFieldItemText + ",";

                            if (destDataServer.DateTimeZoneColumns.Contains(columnDataObj.D.SelectedFieldItemText))
                            {
                                // For time-zone columns, a null value becomes the current UTC
                                // time. A non-null value must be a DateTime, or the cast throws.
                                // ToUniversalTime treats an Unspecified kind as local time.
                                parmDic.Add("@" + columnDataObj.D.SelectedFieldItemText, columnDataObj.MongoDataValue==null? DateTime.Now.ToUniversalTime() : ((DateTime)columnDataObj.MongoDataValue).ToUniversalTime());
                            }
                            else
                            {
                                parmDic.Add("@" + columnDataObj.D.SelectedFieldItemText, columnDataObj.MongoDataValue);
                            }
                        }
                    }
                }

                // When every checked column was skipped or is an identity column, no statement
                // runs at all.
                if (columnNames.Length > 0)
                {
                    columnNames = columnNames.Substring(0, columnNames.Length - 1);
                    columnValues = columnValues.Substring(0, columnValues.Length - 1);

                    var sqlStr = String.Format("INSERT INTO {0}({1}) VALUES({2})", this._query.MongoDBConnectionInfo.CollectionName, columnNames, columnValues);

                    // The SCOPE_IDENTITY() select added after the INSERT returns the key SQL
                    // Server generated in the same scope.
                    if (destDataServer.IdentityColumns.Count > 0 && destDataServer.IdentityColumns.Contains(destDataServer.KeyColumn))
                    {
                        sqlStr += ";SELECT SCOPE_IDENTITY();";
                        var newKeyVal = SQLServerHelper.InsertWidthIdentity(sqlStr, destDataServer._sqlConnection, parmDic);

                        foreach (ColumnDataObj columnDataObj in sqlDataRow.ColumnDatas)
                        {
                            if (destDataServer.IdentityColumns.Contains(columnDataObj.D.SelectedFieldItemText)
                                && columnDataObj.D.SelectedFieldItemText == destDataServer.KeyColumn)
                            {
                                //取mvalue轉
                                var mapItem = columnDataObj.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[columnDataObj.D.MappingColumnIdx];
                                // A MappingColumnIdx of -1 means there is no mapping entry, so the
                                // new key is not copied back for that column.
                                if (mapItem != null)
                                {
                                    // The generated key is converted from its string form to the
                                    // mapped Mongo field type. It is stored as both the current
                                    // and the old value, so the row now carries the real key.
                                    columnDataObj.MongoDataValue = this.GetSQLValueByType(mapItem.MongoFieldDataType, newKeyVal.ToString());
                                    columnDataObj.OldMongoDataValue = columnDataObj.MongoDataValue;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        SQLServerHelper.ExecuteNonQuery(sqlStr, destDataServer._sqlConnection, parmDic);
                    }
                }
            }

            // Checked columns have their old values synced to their current ones, even when
            // nothing was inserted.
            foreach (ColumnDataObj columnDataObj in sqlDataRow.ColumnDatas)
            {
                //if checked field import
                if (columnDataObj.D.IsChecked)
                {
                    columnDataObj.OldMongoDataValue = columnDataObj.MongoDataValue;
                }
            }

            return true;
        }

        /// <summary>
        /// Adjusts a DateTime resume value for MSSQL sources whose ServerName contains a marker
        /// token. It returns unchanged when the previous value is null, the source is not MSSQL, or
        /// either value is not exactly a DateTime. With [toOrderDate], a new value on the same
        /// calendar date as the previous one becomes midnight of the next day: previous 10:00 and
        /// new 15:30 on the same day give 00:00 the following day. With [toNowDate], the value
        /// becomes midnight after today's local date.
        /// </summary>
        private void FixLastOrderDateValue(object beforeOrderValue)
        {
            if (beforeOrderValue == null
                || _query.SQLConnectionInfo.ServerType != (int)ServerTypeEnum.MSSQL
                || _query.LastOrderValue.GetType() != typeof(DateTime) || beforeOrderValue.GetType() != typeof(DateTime))
                return;

            // [toOrderDate] is checked first, so when both tokens are present it wins whenever the
            // dates match. When the dates differ, the [toNowDate] branch can still apply.
            if (_query.SQLConnectionInfo.ServerName.Contains("[toOrderDate]") && ((DateTime)beforeOrderValue).Date == ((DateTime)_query.LastOrderValue).Date)
            {
                _query.LastOrderValue = ((DateTime)beforeOrderValue).Date.AddDays(1);
            }
            else if (_query.SQLConnectionInfo.ServerName.Contains("[toNowDate]"))
            {
                // This ignores both order values and uses the local clock.
                _query.LastOrderValue = DateTime.Now.Date.AddDays(1);
            }
        }
    }
}
