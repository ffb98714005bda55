/*
 * Writes each source row to the configured destination: an export buffer, an HTTP API, MongoDB
 * (one row at a time or in batches), SQL Server or MySQL. The per-row savers share one order: run
 * the before-item trigger, look up the key to choose insert or update, run the row-after step and
 * per-item trigger, write, then log. After a save for a Main query with an order column, the row's
 * order value becomes LastOrderValue, which FixLastOrderDateValue may move to a day boundary.
 * Errors are caught per row and recorded on it, except in the export saver, which has no catch.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SQLServer2MongoDb.Services
{
  public partial class QueryServiceInfomation
  {
    /// <summary>
    /// Collects one row into destDataServer.ExportDataValues instead of writing it. It always
    /// returns Insert. With no catch, a required-field failure or any other exception reaches the
    /// caller. It runs the row-after step and the per-item trigger without any multithread check.
    /// </summary>
    private SaveStatusEnum SaveToExportExcelData(RowInfo sqlDataRow, DestDataServer destDataServer)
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
        Dictionary<string, object> row = new Dictionary<string, object>();
        foreach (ColumnDataObj item in sqlDataRow.ColumnDatas)
        {
          // Only columns that are both selected and marked for insert are exported. Every other
          // column is skipped before the required check.
          if (!item.D.IsChecked || !item.D.IsInsertChecked)
          {
            continue;
          }
          if (item.D.IsInsertNotNullChecked && item.MongoDataValue == null)
          {
            throw new Exception("Field " + item.D.SelectedFieldItemText + " is required");
          }
          // A column that IsValidInsert rejects still gets a key in the row, holding an empty
          // ExportDataValueInfo. The field is present with no value rather than missing.
          if (IsValidInsert(item, sqlDataRow))
          {
            // The mapping entry is found by the column's MappingColumnIdx, so the export value
            // carries the mapped column's information along with the value.
            MappingColumnInfo mappingColumnInfo = _query.MappingInfo.MappingColumnInfos[item.D.MappingColumnIdx];
            // Dictionary.Add throws if two selected columns share the same SelectedFieldItemText.
            row.Add(item.D.SelectedFieldItemText, new ExportDataValueInfo(item, mappingColumnInfo));
            continue;
          }
          else
          {
            row.Add(item.D.SelectedFieldItemText, new ExportDataValueInfo());
          }
        }
        // A row with no exported columns is not added, so ExportDataValues only receives non-empty
        // rows.
        if (row.Count > 0)
        {
          destDataServer.ExportDataValues.Add(row);
        }
      }
      // Every selected column's current value is copied into OldMongoDataValue, whether or not the
      // row had insert fields.
      foreach (ColumnDataObj item in sqlDataRow.ColumnDatas)
      {
        if (item.D.IsChecked)
        {
          item.OldMongoDataValue = item.MongoDataValue;
        }
      }
      //Luu thong tin last order column:
      if (_query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn)
      {
        // The previous value is kept so FixLastOrderDateValue can compare the two.
        var beforeOrderValue = _query.LastOrderValue;
        _query.LastOrderValue = sqlDataRow.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
        FixLastOrderDateValue(beforeOrderValue);
      }
      return SaveStatusEnum.Insert;
    }

    /// <summary>
    /// Sends one row through ApiHelper.Send, using a body built by GetAPIBody. returnStatus starts
    /// as Insert and is never changed. A success therefore returns Insert, and a caught error
    /// returns InsertError.
    /// </summary>
    private SaveStatusEnum SaveToApi(RowInfo row, DestDataServer destDataServer)
    {
      SaveStatusEnum returnStatus = SaveStatusEnum.Insert;
      try
      {
        // A row already flagged earlier is turned into an exception so it goes through the same
        // catch. The message holds the order column value, or an empty id when there is no order
        // column, plus the earlier ErrorMsg. Because IsError is already true, the catch-all
        // trigger is not run again for it.
        if (row.IsError)
          throw new Exception($"SaveToApi: row id = {(_query.InsertAndUpdateInfo.IsNoneOrderColumn ? "" : row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName))}, error = {row.ErrorMsg}");
        // With a custom key the row is sent even without insert fields. Otherwise a row with no
        // insert field skips the request but still advances the order value below.
        if (row.HasInsertField || _query.InsertAndUpdateInfo.UseCustomKey)
        {
          if (_hasTriggerBeforeEachItem)
          {
            ExecuteTriggerBeforeEachItem(row);
          }
          if (_hasTriggerEachItem)
          {
            ExecuteTriggerEachItem(row, true);
          }
          string key;
          object value;
          // key and value only appear in the log and error texts, and only when UseCustomKey is
          // off.
          object apiBody = GetAPIBody(row, out key, out value);

          // A custom key forces the authentication argument to 0. A false return from Send is
          // treated as an error, so the order value below does not advance.
          if (ApiHelper.Send(
            _query.MongoDBConnectionInfo.ConnectionString,
            _query.MongoDBConnectionInfo.TokenAddress,
            _query.MongoDBConnectionInfo.CustomApiHeaderList,
            apiBody,
            _query.MongoDBConnectionInfo.UserName,
            _query.MongoDBConnectionInfo.PassWord,
            _query.MongoDBConnectionInfo.ApiUserNameField,
            _query.MongoDBConnectionInfo.ApiPasswordField,
            _query.InsertAndUpdateInfo.UseCustomKey ? 0 : _query.MongoDBConnectionInfo.Authentication,
            _query.MongoDBConnectionInfo.FileEncoding,
            _query.MongoDBConnectionInfo.Delimiter,
            (msg, logType) =>
            {
              _query.AddLog(SQLServer2MongoDb.Util.LogItem.Log(msg, logType));
            })
          )
          {
            _query.AddLog(SQLServer2MongoDb.Util.LogItem.Success(_query.InsertAndUpdateInfo.UseCustomKey ? "Save successfully" : $"Save successfully, {key} = {value}"));
          }
          else
          {
            throw new Exception(_query.InsertAndUpdateInfo.UseCustomKey ? "SaveToApi: save failed" : $"SaveToApi: save failed, {key} = {value}");
          }
        }
        //Luu thong tin last order column:
        if (_query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
        {
          // The order value advances only on a single-threaded destination, and only after the
          // request succeeded or was skipped. A thrown error jumps past this, so LastOrderValue
          // stays at the last row that got through.
          var beforeOrderValue = _query.LastOrderValue;
          _query.LastOrderValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
          FixLastOrderDateValue(beforeOrderValue);
        }
        return returnStatus;
      }
      catch (Exception ex)
      {
        try
        {
          // The catch-all trigger runs only for errors raised in this call, not for rows that
          // arrived already flagged. The finally marks the row failed and stores the message even
          // if the trigger itself throws.
          if (!row.IsError && _hasTriggerCatchAllErr)
          {
            HandleTriggerCatchErr(ex, "SAVE_TO_DEST_SVR", row);
          }
        }
        finally
        {
          row.IsError = true;
          row.ErrorMsg = ex.Message;
        }

        _query.AddLog(SQLServer2MongoDb.Util.LogItem.Error(ex));
        // With ForceStop set, the error is rethrown to the caller instead of becoming a status.
        if (_query.ForceStop)
        {
          throw ex;
        }
        if (returnStatus == SaveStatusEnum.Error)
        {
          return returnStatus;
        }
        return returnStatus == SaveStatusEnum.Insert ? SaveStatusEnum.InsertError : SaveStatusEnum.UpdateError;
      }
    }

    /// <summary>
    /// Upserts one row into the Mongo collection after looking it up by key. No document found
    /// means insert; otherwise it updates. returnStatus starts as Error and is set just after the
    /// lookup. A failure before that point (a flagged row or a throwing lookup) returns Error; a
    /// failure during the write returns InsertError or UpdateError. Triggers run only when the
    /// destination is single-threaded. The row-after step uses its async form when IsMultiThread is
    /// set.
    /// </summary>
    private SaveStatusEnum SaveToMongo(RowInfo row, DestDataServer destDataServer)
    {
      //See if this will only find a data block corresponding to its key
      SaveStatusEnum returnStatus = SaveStatusEnum.Error;
      try
      {
        if (row.IsError)
          throw new Exception($"SaveToMongo: row id = {(_query.InsertAndUpdateInfo.IsNoneOrderColumn ? "" : row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName))}, error = {row.ErrorMsg}");
        if (_hasTriggerBeforeEachItem && !destDataServer.IsMultiThread)
        {
          ExecuteTriggerBeforeEachItem(row);
        }
        bool isExistsButError = false;
        BsonDocument findMongoRow = FindMongoDataByKey(row, destDataServer._mongoDbCollection, out isExistsButError);
        // When the record exists but could not be read, the row is reported as InsertError.
        // Nothing is written and the order value stays put.
        if (isExistsButError)
        {
          return SaveStatusEnum.InsertError;
        }
        // An empty BsonDocument counts as not found, the same as null.
        returnStatus = findMongoRow == null || findMongoRow.ElementCount == 0 ? SaveStatusEnum.Insert : SaveStatusEnum.Update;
        if (returnStatus == SaveStatusEnum.Insert)
        {
          //Null tuc insert
          if (destDataServer.IsMultiThread)
          {
            ExecuteRowAfterAsync(row, true);
          }
          else
          {
            ExecuteRowAfter(row, true);
          }
          if (_hasTriggerEachItem && !destDataServer.IsMultiThread)
          {
            ExecuteTriggerEachItem(row, true);
          }
          bool insertResult = InsertToMongo(row, destDataServer._mongoDbCollection);
          // MappingOldValueToValue runs whether or not InsertToMongo succeeded. The inserted-log
          // line is written only on success, and only when the row had insert fields.
          row.MappingOldValueToValue();
          if (insertResult && row.HasInsertField)
          {
            _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.InsertedLog, _logInsertedFields));
          }
        }
        else
        {
          //Khong null la update
          row.SetMongoData(findMongoRow, _query);
          // SetMongoData has already loaded the found document into the row, so the row-after step
          // and trigger work with the existing destination values.
          if (destDataServer.IsMultiThread)
          {
            ExecuteRowAfterAsync(row, false);
          }
          else
          {
            ExecuteRowAfter(row, false);
          }
          if (_hasTriggerEachItem && !destDataServer.IsMultiThread)
          {
            ExecuteTriggerEachItem(row, false);
          }
          bool updateResult = UpdateToMongo(row, destDataServer._mongoDbCollection);
          row.MappingOldValueToValue();
          if (updateResult && row.HasUpdateField)
          {
            _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.UpdatedLog, _logUpdatedFields));
          }
        }


        //Luu thong tin last order column:
        if (_query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
        {
          // The order value is committed only on a single-threaded destination and only after a
          // completed write. Any exception skips it.
          var beforeOrderValue = _query.LastOrderValue;
          _query.LastOrderValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
          FixLastOrderDateValue(beforeOrderValue);
        }
        return returnStatus;
      }
      catch (Exception ex)
      {
        try
        {
          // Same rule as the other savers: the trigger runs only for errors raised in this call,
          // and the finally marks the row failed even if the trigger throws.
          if (!row.IsError && _hasTriggerCatchAllErr)
          {
            HandleTriggerCatchErr(ex, "SAVE_TO_DEST_SVR", row);
          }
        }
        finally
        {
          row.IsError = true;
          row.ErrorMsg = ex.Message;
        }

        //Neu co Inner exception thi error text la Inner
        if (ex.InnerException != null)
        {
          // The inner message is appended after the finally, so ErrorMsg ends up holding both the
          // outer and the inner text.
          row.ErrorMsg += "\nInnerException: " + ex.InnerException.Message;
        }

        _query.AddLog(SQLServer2MongoDb.Util.LogItem.Error(ex));
        //Neu hien ra cac thong tin lien quan den pool mongo qua phan tich thi hien canh bao
        if (ex is TimeoutException || ex.InnerException is TimeoutException)
        {
          // A timeout, direct or wrapped, adds a warning with MongoPoolMonitor's snapshot of the
          // connection pool.
          _query.AddLog(SQLServer2MongoDb.Util.LogItem.Warning(MongoPoolMonitor.GetSnapshot()));
        }
        if (_query.ForceStop)
        {
          throw ex;
        }
        // Still Error means the failure came before the lookup set the status.
        if (returnStatus == SaveStatusEnum.Error)
        {
          return returnStatus;
        }
        return returnStatus == SaveStatusEnum.Insert ? SaveStatusEnum.InsertError : SaveStatusEnum.UpdateError;
      }
    }

    /// <summary>
    /// Buffers rows for block writes instead of writing each one. For a Main query, insert-only
    /// rows become BsonDocuments in _saveBatchs. Every other row becomes an UpdateOneModel in
    /// _saveRows, keyed by GetFindQueryParms. Each list is written once its count reaches
    /// NumDataSave; rows below that stay buffered in the field. Errors are only logged and counted
    /// in uknowErrorCount; there is no ForceStop rethrow.
    /// </summary>
    private void SaveToMongoMultiple(RowInfo row, DestDataServer destDataServer)
    {
      try
      {
        if (row.IsError)
          throw new Exception($"SaveToMongo: row id = {(_query.InsertAndUpdateInfo.IsNoneOrderColumn ? "" : row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName))}, error = {row.ErrorMsg}");
        //Neu chi insert thi lam luon
        if (_query.Query.QueryType == QueryTypeEnum.Main && !row.HasUpdateField)
        {
          // The row-after step runs before the document is built, so any changes it makes to
          // MongoDataValue are included.
          if (destDataServer.IsMultiThread)
          {
            ExecuteRowAfterAsync(row, true);
          }
          else
          {
            ExecuteRowAfter(row, true);
          }
          if (_saveBatchs == null)
          {
            _saveBatchs = new List<BsonDocument>();
          }
          // No IsValidInsert check is applied here. Every selected insert column is written unless
          // it is not-null and empty. A null value becomes BsonNull.
          BsonDocument saveObj = new BsonDocument();
          foreach (var item in row.ColumnDatas)
          {
            if (!item.D.IsChecked || !item.D.IsInsertChecked)
            {
              continue;
            }
            if (item.D.IsInsertNotNullChecked && item.MongoDataValue == null)
            {
              throw new Exception("Field " + item.D.SelectedFieldItemText + " is required");
            }
            saveObj.Add(item.D.SelectedFieldItemText, BsonValue.Create(item.MongoDataValue));
          }
          if (saveObj.ElementCount > 0)
          {
            // With timestamps enabled, created_at and updated_at get the current UTC time, but
            // only when no mapped column already supplied them.
            if (_query.InsertAndUpdateInfo.EnableTimestamp)
            {
              if (!saveObj.Contains("created_at"))
              {
                saveObj.Add("created_at", DateTime.UtcNow);
              }
              if (!saveObj.Contains("updated_at"))
              {
                saveObj.Add("updated_at", DateTime.UtcNow);
              }
            }
            // A row with no selected insert columns adds nothing to the batch but still moves the
            // pending order value.
            _saveBatchs.Add(saveObj);
          }

          //Luu thong tin last order column:
          if (_query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
          {
            // The order value is only held as pending here. It becomes LastOrderValue when the
            // block is written, so LastOrderValue does not point at rows still held in memory.
            _lastOrderMultipleValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
          }
          // Example: with NumDataSave = 500, the 500th buffered document writes all 500 and clears
          // the list. A value of 0 or less makes every call write whatever is buffered. The query
          // detail is saved after the write.
          if (_saveBatchs.Count >= _query.InsertAndUpdateInfo.NumDataSave)
          {
            SaveToMultiDataToMongo(destDataServer);
            AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
          }
        }
        else
        {
          //Neu co update thi xem co key hay khong?
          //Neu khong co key thi phai xay dung bo key
          Dictionary<string, object> keys = GetFindQueryParms(row);
          // Such a row is left unflagged and is not counted in uknowErrorCount.
          if (keys == null)
          {
            return;//Loi da xuat log ben trong mong tra ve null
          }
          if (destDataServer.IsMultiThread)
          {
            ExecuteRowAfterAsync(row, true);
          }
          else
          {
            ExecuteRowAfter(row, true);
          }
          if (_saveRows == null)
          {
            _saveRows = new List<UpdateOneModel<BsonDocument>>();
          }
          // A row the model can't be built for is an error of its own, not a null in the block.
          var updateModel = destDataServer._mongoDbCollection.CreateUpdateOnModel(row, keys, QueryV);
          if (updateModel == null) throw new Exception(row.ErrorMsg);
          // The pending order value is recorded the same way as in the insert-only path.
          _saveRows.Add(updateModel);
          //Luu thong tin last order column:
          if (_query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
          {
            _lastOrderMultipleValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
          }
          if (_saveRows.Count >= _query.InsertAndUpdateInfo.NumDataSave) //Ghi du lieu mongo theo block
          {
            //Luu thong tin last order column:
            if (_lastOrderMultipleValue != null && _query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
            {
              // Unlike the insert batch, the pending order value is committed and the query detail
              // saved before SaveMultiple writes the block. The condition also requires a pending
              // value, so a block with none leaves LastOrderValue as is.
              var beforeOrderValue = _query.LastOrderValue;
              _query.LastOrderValue = _lastOrderMultipleValue;
              FixLastOrderDateValue(beforeOrderValue);
              _lastOrderMultipleValue = null;
              AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
            }
            destDataServer._mongoDbCollection.SaveMultiple(_saveRows, _query);
            // insertSuccessCount also counts update models, growing by the whole block size.
            insertSuccessCount += _saveRows.Count;
            _query.AddLog(SQLServer2MongoDb.Util.LogItem.Success("Save success " + _saveRows.Count + " items"));
            _saveRows.Clear();
          }
        }
      }
      catch (Exception ex)
      {
        try
        {
          if (!row.IsError && _hasTriggerCatchAllErr)
          {
            HandleTriggerCatchErr(ex, "SAVE_TO_DEST_SVR", row);
          }
        }
        finally
        {
          row.IsError = true;
          row.ErrorMsg = ex.Message;
        }

        //Neu co Inner exception thi error text la Inner
        if (ex.InnerException != null)
        {
          row.ErrorMsg += "\nInnerException: " + ex.InnerException.Message;
        }

        _query.AddLog(SQLServer2MongoDb.Util.LogItem.Error(ex));
        // Apart from IsError and ErrorMsg on the row, this counter is the only record of a
        // failure, since the method returns nothing.
        uknowErrorCount++;
      }
    }

    /// <summary>
    /// Writes the buffered insert documents in one InsertMultipleSync call. It then adds their
    /// count to insertSuccessCount, logs it and empties _saveBatchs for the next block. The pending
    /// order value is moved into LastOrderValue first and cleared, so a second call with no new
    /// rows leaves LastOrderValue alone. _saveBatchs must exist, as it does once
    /// SaveToMongoMultiple has buffered a row.
    /// </summary>
    private void SaveToMultiDataToMongo(DestDataServer destDataServer)
    {
      //Luu thong tin last order column:
      if (_lastOrderMultipleValue != null && _query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
      {
        var beforeOrderValue = _query.LastOrderValue;
        _query.LastOrderValue = _lastOrderMultipleValue;
        FixLastOrderDateValue(beforeOrderValue);
        _lastOrderMultipleValue = null;
      }
      destDataServer._mongoDbCollection.InsertMultipleSync(_saveBatchs, _query);
      insertSuccessCount += _saveBatchs.Count;
      _query.AddLog(SQLServer2MongoDb.Util.LogItem.Success("Save success " + _saveBatchs.Count + " items"));
      _saveBatchs.Clear();
    }

    /// <summary>
    /// Same steps as SaveToMultiDataToMongo, also writing through InsertMultipleSync.
    /// </summary>
    private void SaveToMultiDataToMongoSync(DestDataServer destDataServer)
    {
      //Luu thong tin last order column:
      if (_lastOrderMultipleValue != null && _query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
      {
        var beforeOrderValue = _query.LastOrderValue;
        _query.LastOrderValue = _lastOrderMultipleValue;
        FixLastOrderDateValue(beforeOrderValue);
        _lastOrderMultipleValue = null;
      }
      destDataServer._mongoDbCollection.InsertMultipleSync(_saveBatchs, _query);
      insertSuccessCount += _saveBatchs.Count;
      _query.AddLog(SQLServer2MongoDb.Util.LogItem.Success("Save success " + _saveBatchs.Count + " items"));
      _saveBatchs.Clear();
    }

    /// <summary>
    /// Same flow as SaveToMongo, but against a SQL Server table. FindSQLDataByKey returns a
    /// DataRow; null means insert, and a found row is loaded with SetMongoData before the update.
    /// The catch works the same way: Error before the lookup, otherwise InsertError or UpdateError.
    /// </summary>
    private SaveStatusEnum SaveToSQLServer(RowInfo row, DestDataServer destDataServer)
    {
      //See if this will only find a data block corresponding to its key
      SaveStatusEnum returnStatus = SaveStatusEnum.Error;
      try
      {
        if (row.IsError)
          throw new Exception($"SaveToSQLServer: row id = {(_query.InsertAndUpdateInfo.IsNoneOrderColumn ? "" : row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName))}, error = {row.ErrorMsg}");
        if (_hasTriggerBeforeEachItem && !destDataServer.IsMultiThread)
        {
          ExecuteTriggerBeforeEachItem(row);
        }
        bool isExistsButError = false;
        DataRow findSQLRow = FindSQLDataByKey(row, destDataServer, out isExistsButError);
        if (isExistsButError)
        {
          return SaveStatusEnum.InsertError;
        }
        // Only null means not found here; there is no empty-record case as there is for Mongo.
        returnStatus = findSQLRow == null ? SaveStatusEnum.Insert : SaveStatusEnum.Update;
        if (returnStatus == SaveStatusEnum.Insert)
        {
          //Null tuc insert
          if (destDataServer.IsMultiThread)
          {
            ExecuteRowAfterAsync(row, true);
          }
          else
          {
            ExecuteRowAfter(row, true);
          }
          if (_hasTriggerEachItem && !destDataServer.IsMultiThread)
          {
            ExecuteTriggerEachItem(row, true);
          }
          // InsertToSQLServer may write a generated identity back into the key column, so the
          // steps after it see the new key value on the row.
          bool insertResult = InsertToSQLServer(row, destDataServer);
          row.MappingOldValueToValue();
          if (insertResult && row.HasInsertField)
          {
            _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.InsertedLog, _logInsertedFields));
          }
        }
        else
        {
          //Khong null la update
          row.SetMongoData(findSQLRow, _query, destDataServer);
          if (destDataServer.IsMultiThread)
          {
            ExecuteRowAfterAsync(row, false);
          }
          else
          {
            ExecuteRowAfter(row, false);
          }
          if (_hasTriggerEachItem && !destDataServer.IsMultiThread)
          {
            ExecuteTriggerEachItem(row, false);
          }
          bool updateResult = UpdateToSQLServer(row, destDataServer);
          row.MappingOldValueToValue();
          if (updateResult && row.HasUpdateField)
          {
            _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.UpdatedLog, _logUpdatedFields));
          }
        }
        //Luu thong tin last order column:
        if (_query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
        {
          var beforeOrderValue = _query.LastOrderValue;
          _query.LastOrderValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
          FixLastOrderDateValue(beforeOrderValue);
        }
        return returnStatus;
      }
      catch (Exception ex)
      {
        try
        {
          if (!row.IsError && _hasTriggerCatchAllErr)
          {
            HandleTriggerCatchErr(ex, "SAVE_TO_DEST_SVR", row);
          }
        }
        finally
        {
          row.IsError = true;
          row.ErrorMsg = ex.Message;
        }

        //Neu co Inner exception thi error text la Inner
        if (ex.InnerException != null)
        {
          row.ErrorMsg += "\nInnerException: " + ex.InnerException.Message;
        }
        _query.AddLog(SQLServer2MongoDb.Util.LogItem.Error(ex));
        if (_query.ForceStop)
        {
          throw ex;
        }
        if (returnStatus == SaveStatusEnum.Error)
        {
          return returnStatus;
        }
        return returnStatus == SaveStatusEnum.Insert ? SaveStatusEnum.InsertError : SaveStatusEnum.UpdateError;
      }
    }

    /// <summary>
    /// MySQL counterpart of SaveToSQLServer, using FindMySQLDataByKey, InsertToMySQL and
    /// UpdateToMySQL. Its status and error handling match step for step.
    /// </summary>
    private SaveStatusEnum SaveToMySqLServer(RowInfo row, DestDataServer destDataServer)
    {
      //See if this will only find a data block corresponding to its key
      SaveStatusEnum returnStatus = SaveStatusEnum.Error;
      try
      {
        if (row.IsError)
          throw new Exception($"SaveToMySqLServer: row id = {(_query.InsertAndUpdateInfo.IsNoneOrderColumn ? "" : row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName))}, error = {row.ErrorMsg}");
        if (_hasTriggerBeforeEachItem && !destDataServer.IsMultiThread)
        {
          ExecuteTriggerBeforeEachItem(row);
        }
        bool isExistsButError = false;
        DataRow findSQLRow = FindMySQLDataByKey(row, destDataServer, out isExistsButError);
        if (isExistsButError)
        {
          return SaveStatusEnum.InsertError;
        }
        returnStatus = findSQLRow == null ? SaveStatusEnum.Insert : SaveStatusEnum.Update;
        if (returnStatus == SaveStatusEnum.Insert)
        {
          //Null tuc insert
          if (destDataServer.IsMultiThread)
          {
            ExecuteRowAfterAsync(row, true);
          }
          else
          {
            ExecuteRowAfter(row, true);
          }
          if (_hasTriggerEachItem && !destDataServer.IsMultiThread)
          {
            ExecuteTriggerEachItem(row, true);
          }
          bool insertResult = InsertToMySQL(row, destDataServer);
          row.MappingOldValueToValue();
          if (insertResult && row.HasInsertField)
          {
            _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.InsertedLog, _logInsertedFields));
          }
        }
        else
        {
          //Khong null la update
          row.SetMongoData(findSQLRow, _query, destDataServer);
          if (destDataServer.IsMultiThread)
          {
            ExecuteRowAfterAsync(row, false);
          }
          else
          {
            ExecuteRowAfter(row, false);
          }
          if (_hasTriggerEachItem && !destDataServer.IsMultiThread)
          {
            ExecuteTriggerEachItem(row, false);
          }
          bool updateResult = UpdateToMySQL(row, destDataServer);
          row.MappingOldValueToValue();
          if (updateResult && row.HasUpdateField)
          {
            _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.UpdatedLog, _logUpdatedFields));
          }
        }
        //Luu thong tin last order column:
        if (_query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
        {
          var beforeOrderValue = _query.LastOrderValue;
          _query.LastOrderValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
          FixLastOrderDateValue(beforeOrderValue);
        }
        return returnStatus;
      }
      catch (Exception ex)
      {
        try
        {
          if (!row.IsError && _hasTriggerCatchAllErr)
          {
            HandleTriggerCatchErr(ex, "SAVE_TO_DEST_SVR", row);
          }
        }
        finally
        {
          row.IsError = true;
          row.ErrorMsg = ex.Message;
        }     
        //Neu co Inner exception thi error text la Inner
        if (ex.InnerException != null)
        {
          row.ErrorMsg += "\nInnerException: " + ex.InnerException.Message;
        }
        _query.AddLog(SQLServer2MongoDb.Util.LogItem.Error(ex));
        if (_query.ForceStop)
        {
          throw ex;
        }
        if (returnStatus == SaveStatusEnum.Error)
        {
          return returnStatus;
        }
        return returnStatus == SaveStatusEnum.Insert ? SaveStatusEnum.InsertError : SaveStatusEnum.UpdateError;
      }
    }





    /// <summary>
    /// Builds and runs a parameterised INSERT for the row's selected insert columns. It returns
    /// true in every path that does not throw, even when no column qualifies and nothing is
    /// executed. Failures surface as exceptions for the caller's catch. Afterwards every selected
    /// column's value is copied into OldMongoDataValue.
    /// </summary>
    private bool InsertToSQLServer(RowInfo sqlDataRow, DestDataServer destDataServer)
    {
      if (sqlDataRow.HasInsertField)
      {
        string fields = "";
        string values = "";
        Dictionary<string, object> parms = new Dictionary<string, object>();
        foreach (ColumnDataObj columnData in sqlDataRow.ColumnDatas)
        {
          // IsValidInsert is checked before the required checks, so a column it rejects is skipped
          // even when marked not-null.
          if (!columnData.D.IsChecked || !columnData.D.IsInsertChecked || !IsValidInsert(columnData, sqlDataRow))
          {
            continue;
          }
          if (columnData.D.IsInsertNotNullChecked && columnData.MongoDataValue == null)
          {
            throw new Exception("Column " + columnData.D.SelectedFieldItemText + " is required");
          }
          // Besides the mapping's not-null flag, a null going into a column the destination
          // reports as NOT NULL is rejected before anything is sent.
          if (columnData.MongoDataValue == null && destDataServer.NotNullColumns.Contains(columnData.D.SelectedFieldItemText))
          {
            throw new Exception("Column " + columnData.D.SelectedFieldItemText + " is required");
          }
          // Identity columns are left out so the server generates them. This comes after the null
          // checks, so a null identity column listed in NotNullColumns still throws.
          if (destDataServer.IdentityColumns.Contains(columnData.D.SelectedFieldItemText))
          {
            continue;
          }
          // The column name is bracket-quoted with any ] doubled. The parameter name uses the raw
          // name with an @ prefix.
          fields += $"[{columnData.D.SelectedFieldItemText.Replace("]", "]]")}],";
          values += "@" + columnData.D.SelectedFieldItemText + ",";//parms not need []
          // For time-zone columns a null becomes the current UTC time. Any other value is cast to
          // DateTime, and a value of another type throws InvalidCastException. ToUniversalTime
          // treats a value of Unspecified kind as local time.
          if (destDataServer.DateTimeZoneColumns.Contains(columnData.D.SelectedFieldItemText))
          {
            parms.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue == null ?
            DateTime.Now.ToUniversalTime() :
            ((DateTime)columnData.MongoDataValue).ToUniversalTime());//parms not need []
          }
          else
          {
            parms.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue);//parms not need []
          }
        }
        if (fields.Length > 0)
        {
          // Both lists end with a comma, which is removed here. Example: columns A and B give
          // INSERT INTO table([A],[B]) VALUES(@A,@B), with the table name taken from
          // CollectionName as it stands.
          fields = fields.Substring(0, fields.Length - 1);
          values = values.Substring(0, values.Length - 1);
          string query = $"INSERT INTO {_query.MongoDBConnectionInfo.CollectionName}({fields}) VALUES({values})";
          // When the key column is an identity, SCOPE_IDENTITY() in the same batch returns the
          // value the server generated.
          if (destDataServer.IdentityColumns.Count > 0 && destDataServer.IdentityColumns.Contains(destDataServer.KeyColumn))
          {
            query += ";SELECT SCOPE_IDENTITY();";
            long newIdentity = SQLServerHelper.InsertWidthIdentity(query, destDataServer._sqlConnection, parms);
            // The new identity is written into the key column, converted to the mapped Mongo field
            // type, in both the current and old values. A key column without a mapping (index -1)
            // is left unchanged.
            foreach (var item in sqlDataRow.ColumnDatas)
            {
              if (destDataServer.IdentityColumns.Contains(item.D.SelectedFieldItemText) && item.D.SelectedFieldItemText == destDataServer.KeyColumn)
              {
                MappingColumnInfo mappingColumnInfo = item.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[item.D.MappingColumnIdx];
                if (mappingColumnInfo != null)
                {
                  item.MongoDataValue = GetSQLValueByType(mappingColumnInfo.MongoFieldDataType, newIdentity.ToString());
                  item.OldMongoDataValue = item.MongoDataValue;
                  break;
                }
              }
            }
          }
          else
          {
            // Without an identity key there is nothing to read back, so the statement only
            // executes.
            SQLServerHelper.ExecuteNonQuery(query, destDataServer._sqlConnection, parms);
          }
        }
      }
      //Luu thong tin cac gia tri chinh da xu ly lan cuoi
      foreach (ColumnDataObj columnData in sqlDataRow.ColumnDatas)
      {
        // This copy runs even when HasInsertField is false and nothing was inserted.
        if (columnData.D.IsChecked)
        {
          columnData.OldMongoDataValue = columnData.MongoDataValue;
        }
      }
      return true;
    }

    /// <summary>
    /// Adjusts the LastOrderValue just taken from a row, for API sources whose ServerName holds a
    /// date placeholder. It acts only when the previous value is not null and both values are
    /// DateTime. With [toOrderDate], a new value on the same calendar day as the previous one
    /// becomes the next midnight: two values on day D give the start of D+1, and the method
    /// returns. Otherwise [toNowDate] sets tomorrow's local midnight. With neither placeholder, or
    /// [toOrderDate] across different days, the row's value stands.
    /// </summary>
    private void FixLastOrderDateValue(object beforeOrderValue)
    {
      //Chuc nang lap lai dua theo ngay: them [toOrderDate]; them [toNowDate]; Ap dung cho query thoi gian (datetime)
      //Truong hop [toOrderDate]
      if (beforeOrderValue != null && _query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.API && _query.LastOrderValue.GetType() == typeof(DateTime) && beforeOrderValue.GetType() == typeof(DateTime))
      {
        if (_query.SQLConnectionInfo.ServerName.Contains("[toOrderDate]") && ((DateTime)beforeOrderValue).Date == ((DateTime)_query.LastOrderValue).Date)
        {
          _query.LastOrderValue = ((DateTime)beforeOrderValue).Date.AddDays(1);
          return;
        }
        //Truong hop [toNowDate]
        if (_query.SQLConnectionInfo.ServerName.Contains("[toNowDate]"))
        {
          // DateTime.Now.Date is local midnight today, so adding a day gives the next local
          // midnight whatever the row held.
          _query.LastOrderValue = DateTime.Now.Date.AddDays(1);
        }
      }
    }
  }
}
