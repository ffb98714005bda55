/*
 * Runs a sub query for one parent row and caches its result, and removes or flags destination
 * records whose source rows no longer exist. It also holds helpers that release row and column
 * objects, delete queued files, force garbage collection and report sync progress from a
 * background thread. RunSubQuery borrows the parent's collection, builds a RowInfo from the
 * parent's SQL data, runs per-row pre-processing, then either reuses the previous result or saves
 * each row and attaches the dynamic data to the column. RunDataIntegrity matches destination
 * records against source values and hands each unmatched one to UpdateDataIntegrity. The shared
 * _isRunning flag is cleared under _lockCS by RunSubQuery and checked repeatedly by
 * RunDataIntegrity, so clearing it stops integrity loops early.
 */
using Google.Apis.Auth.OAuth2;
using Microsoft.CSharp.RuntimeBinder;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Core.Events;
using MongoDB.Driver.Linq;
using Newtonsoft.Json;
using ObdeNix.CrossSync.Models;
using OfficeOpenXml;
using OfficeOpenXml.DataValidation;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Configures;
using SQLServer2MongoDb.CustomException;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Models.DadataModels;
using SQLServer2MongoDb.Models.DestDataServerData;
using SQLServer2MongoDb.Services.TriggerClass;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;


namespace SQLServer2MongoDb.Services
{
  public partial class QueryServiceInfomation
  {
    /// <summary>
    /// The result is written to columnInfo.SubQueryMongoData rather than returned. Any exception is
    /// logged, and also forwarded to the parent's trigger handler when the parent has a catch-all
    /// trigger, but it is never rethrown to the caller.
    /// </summary>
    public void RunSubQuery(QueryServiceInfomation parentQuery, MappingColumnInfo columnInfo, Guid sessionId, SortedSet<string> _selectColumnNames)
    {
      try
      {
        this._query.AddLog(LogItem.Info("Start run sub query...", Array.Empty<object>()));
        // The borrowed collection is set back to null in the finally block, so this instance does
        // not keep the parent's collection after the run.
        this._mongoDbCollection = parentQuery._mongoDbCollection;
        this.selectColumnNames  = _selectColumnNames;
        if (parentQuery._parentSQLData == null){
          throw new Exception("RunSubQuery parent source data is null");
        }
        // A column manager left from an earlier run is released before a new one is built for the
        // current set of selected columns.
        if (_columnDataManager != null){
          ReleaseColumnDataObj();
        }
        _columnDataManager = new ColumnDataManager(_query, _selectColumnNames);
        RowInfo rowInfo = null;
        // With a converter whose condition filter is visible, rows come from
        // GetSQLDataByConditionFilter; otherwise RowInfoHelper builds them from the parent's SQL
        // row and its one-to-many sub query id.
        if (columnInfo.EnableConverter && columnInfo.ConverterFunction.IsVisibileConditionFilter)
          rowInfo = this.GetSQLDataByConditionFilter(parentQuery, columnInfo, sessionId, _columnDataManager);
        else
          rowInfo = RowInfoHelper.Create(parentQuery._parentSQLData, this._query, parentQuery._oneToManySubQueryId, _columnDataManager);
        this.UpdateExtParam((ColumnDataObj) null);
        // ExecuteRowBefore runs once per sub row when the one-to-many step produced any, otherwise
        // once for the single row.
        if (rowInfo.SubRowInfos != null && rowInfo.SubRowInfos.Count > 0)
        {
          foreach (RowInfo subRowInfo in rowInfo.SubRowInfos)
            this.ExecuteRowBefore(subRowInfo);
        }
        else
          this.ExecuteRowBefore(rowInfo);
        // For one-to-many results, a single sub row is used as the cache key. Results with several
        // sub rows are not cached.
        RowInfo rowSubQueryData = rowInfo.SubRowInfos != null && rowInfo.SubRowInfos.Count > 0 ? (rowInfo.SubRowInfos.Count == 1 ? rowInfo.SubRowInfos[0] : null) : rowInfo;
        // The cache is only used for Sub queries, and only after an earlier successful run stored
        // both its row and its result. For example, two parent rows with equal key values let the
        // second run reuse the first result without saving again.
        if (this._query.Query.QueryType == QueryTypeEnum.Sub && this._lastRunSubQueryData != null && rowSubQueryData != null && this._lastRunSubQueryDyData != null)
        {
          if (rowSubQueryData.EqualValues(this._lastRunSubQueryData))
          {
            IDictionary<string, object> idict =this._lastRunSubQueryDyData as IDictionary<string, object>;
            // The reused object is shared with the earlier result, so its __saveStatus key, when
            // present, is set to Update in place.
            if (idict != null && idict.ContainsKey("__saveStatus"))
              idict["__saveStatus"] = SaveStatusEnum.Update;
            columnInfo.SubQueryMongoData = this._lastRunSubQueryDyData;
            return;
          }
        }
        // Non-Data queries save each row through a new DestDataServer whose collection replaces
        // the borrowed one. Data queries skip saving and attach the raw SQL row dictionary.
        if (this._query.Query.QueryType != QueryTypeEnum.Data)
        {
          DestDataServer db = new DestDataServer(this._query);
          this._mongoDbCollection = db._mongoDbCollection;
          bool isSaveError = false;
          if (rowInfo.SubRowInfos != null && rowInfo.SubRowInfos.Count > 0)
          {
            // For one-to-many results the column receives a list with one dynamic entry per sub
            // row, in sub-row order.
            columnInfo.SubQueryMongoData = (object) new List<object>();
            foreach (RowInfo subRowInfo in rowInfo.SubRowInfos)
            {
              SaveStatusEnum saveStatus = this.SaveToDestDataServer(subRowInfo, db);
              // Only None and Update count as success; any other status marks the run as failed,
              // although that row's data is still added to the list.
              if (saveStatus != SaveStatusEnum.None && saveStatus != SaveStatusEnum.Update)
                isSaveError = true;
              columnInfo.SubQueryMongoData.Add(subRowInfo.GetDynamicMongoData(saveStatus));
            }
          }
          else
          {
            SaveStatusEnum saveStatus = this.SaveToDestDataServer(rowInfo, db);
            if (saveStatus != SaveStatusEnum.None && saveStatus != SaveStatusEnum.Update)
              isSaveError = true;
            columnInfo.SubQueryMongoData = rowInfo.GetDynamicMongoData(saveStatus);
          }
          // The cache is refreshed only when every save succeeded, so a failed run is repeated the
          // next time even for equal values. With several sub rows rowSubQueryData is null, which
          // disables the cache check on the next call.
          if (!isSaveError)
          {
            this._lastRunSubQueryData = rowSubQueryData;
            this._lastRunSubQueryDyData = columnInfo.SubQueryMongoData;
          }
        }
        else
        {
          columnInfo.SubQueryMongoData = rowInfo.SQLServerRowData;
        }
      }
      catch (Exception ex)
      {
        if (parentQuery._hasTriggerCatchAllErr)
          parentQuery.HandleTriggerCatchErr(new Exception("Run sub query " + this._query.Query.Name + " fail: " + ex.Message), "SUB_QUERY", null);
        this._query.AddLog(LogItem.Error(ex));
      }
      finally
      {
        // This runs on every path, including the early cached return and the error path.
        lock (this._lockCS)
          this._isRunning = false;
        this._mongoDbCollection = (MongoDbCollection) null;
        this._query.AddLog(LogItem.Info("End run sub query...", Array.Empty<object>()));
      }
    }

    /// <summary>
    /// Starts a background thread that runs three full collections, each followed by a wait for
    /// finalizers, after delays of 100, 200 and 500 ms. The caller does not wait, and the
    /// background flag keeps the thread from holding the process open.
    /// </summary>
    private void CollectMemory()
    {
      new Thread((ThreadStart) (() =>
      {
        Thread.Sleep(100);
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Thread.Sleep(200);
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Thread.Sleep(500);
        GC.Collect();
        GC.WaitForPendingFinalizers();
      }))
      {
        IsBackground = true
      }.Start();
    }

    /// <summary>
    /// Copies each column's SQL column name, selected field text, SQL value and Mongo value, plus
    /// the row's error flag, in ColumnDatas order. ColumnDatas must not be null.
    /// </summary>
    private SimpleColumnData[] GetTriggerRowData(RowInfo rowInfo)
    {
      SimpleColumnData[] simpleColumnDataArray = new SimpleColumnData[rowInfo.ColumnDatas.Length];
      short num1 = 0;
      foreach (ColumnDataObj columnData in rowInfo.ColumnDatas)
      {
        SimpleColumnData[] simpleColumnDataArray1 = simpleColumnDataArray;
        short index = num1++;
        simpleColumnDataArray1[(int) index] = new SimpleColumnData(columnData.D.SQLColumnName, columnData.D.SelectedFieldItemText, columnData.SQLDataValue, columnData.MongoDataValue, rowInfo.IsError);
      }
      return simpleColumnDataArray;
    }

    /// <summary>
    /// Nulls every entry of BaseColumnData, then the array, then the manager itself. It needs a
    /// manager with a non-null BaseColumnData.
    /// </summary>
    private void ReleaseColumnDataObj()
    {
      for (short index = 0; (int) index < this._columnDataManager.BaseColumnData.Length; ++index)
        this._columnDataManager.BaseColumnData[(int) index] = (MappingColumnInfo) null;
      this._columnDataManager.BaseColumnData = (MappingColumnInfo[]) null;
      this._columnDataManager = (ColumnDataManager) null;
    }

    /// <summary>
    /// Deletes each queued path that exists and ignores any delete error. The list is then cleared,
    /// so a path that failed to delete is not tried again.
    /// </summary>
    private void DeleteGPCFiles()
    {
      List<string> delGcpFiles = this._query.DelGCPFiles;
      if (delGcpFiles == null || delGcpFiles.Count == 0)
        return;
      foreach (string path in this._query.DelGCPFiles)
      {
        if (System.IO.File.Exists(path))
        {
          try
          {
            global::System.IO.File.Delete(path);
          }
          catch
          {
          }
        }
      }
      this._query.DelGCPFiles.Clear();
    }

    /// <summary>
    /// The snapshot for storageTriggerAllData must come first, because the later steps null
    /// ColumnDatas, which GetTriggerRowData reads. Sub rows are only dropped from the list, not
    /// released one by one.
    /// </summary>
    private void ReleaseRowInfo(RowInfo rowInfo, bool isStore = true)
    {
      if (isStore && this.isNeedStorageAllData)
        this.storageTriggerAllData.Add(this.GetTriggerRowData(rowInfo));
      if (rowInfo.SubRowInfos != null)
      {
        rowInfo.SubRowInfos.Clear();
        rowInfo.SubRowInfos = (List<RowInfo>) null;
      }
      if (rowInfo.ColumnDatas != null)
      {
        for (short index = 0; index < rowInfo.ColumnDatas.Length; ++index)
        {
          rowInfo.ColumnDatas[(int) index].D = (MappingColumnInfo)null;
          rowInfo.ColumnDatas[(int) index].SQLDataValue = (object)null;
          rowInfo.ColumnDatas[(int) index].MongoDataValue = (object)null;
          rowInfo.ColumnDatas[(int) index].OldMongoDataValue = (object)null;
          rowInfo.ColumnDatas[(int) index] = (ColumnDataObj)null;
        }
        rowInfo.ColumnDatas = (ColumnDataObj[])null;
      }
      rowInfo.MultiRowData = (IDictionary<string, object>)null;
      rowInfo.SQLServerRowData = (IDictionary<string, object>)null;
      rowInfo.LastSubQueryMongoData = (object)null;
      rowInfo._RowId = 0U;
      rowInfo.MongoId = (object)null;
      rowInfo = (RowInfo)null;
    }

    /// <summary>
    /// The flag makes repeated calls start only one thread. It polls every 200 ms and rewrites the
    /// status text only when syncCount has changed since the last poll. For example, with
    /// totalRowNeedSync 500 and syncCount 42 the text is "Syncing 42/500 items". Because num starts
    /// at 1, a count of 1 is not shown until it changes.
    /// </summary>
    private void StartThreadUpdateSyncCount()
    {
      if (this._isStartThreadUpdateSyncCount)
        return;
      this._isStartThreadUpdateSyncCount = true;
      this._updateSyncCountThread = new Thread((ThreadStart) (() =>
      {
        int num = 1;
        while (this._isStartThreadUpdateSyncCount)
        {
          Thread.Sleep(200);
          if (this.syncCount != num)
          {
            num = this.syncCount;
            if (this.totalRowNeedSync > 0)
              this._query.UpdateQueryStatusText(string.Format("Syncing {0}/{1} items", (object) num, (object) this.totalRowNeedSync), false, false);
            else
              this._query.UpdateQueryStatusText(string.Format("Syncing {0} items", (object) num), false, false);
          }
        }
      }));
      this._updateSyncCountThread.IsBackground = true;
      this._updateSyncCountThread.Start();
    }

    /// <summary>
    /// The polling loop sees the cleared flag within about 200 ms and ends. A later Start call can
    /// then launch a new thread.
    /// </summary>
    private void StopThreadUpdateSyncCount()
    {
      this._isStartThreadUpdateSyncCount = false;
    }

    /// <summary>
    /// Does nothing unless the query is running and data integrity is enabled. mongoDb is passed by
    /// ref, so a server created here is handed back to the caller. Once the enabled branch is
    /// entered, the finally block sets the status to "Sync done", even after an early return or an
    /// error.
    /// </summary>
    private void RunDataIntegrity(
      ref DestDataServer mongoDb,
      List<Dictionary<string, object>> sqlDataValues,
      CustomQueryFilter customFilter)
    {
      if (!this._isRunning)
        return;
      if (this._query.Query.DataIntegrity.Enable)
      {
        try
        {
          this._query.AddLog(LogItem.Normal("Get data integrity...", Array.Empty<object>()));
          if (mongoDb == null)
            mongoDb = new DestDataServer(this._query);
          
          List<MongoDataValueCls> dataIntegrity = null;
          // In folder sync the caller's source list is replaced. Destination records are read
          // first, because the first record's values are passed to GetDeleteSQLDataValue, which is
          // called repeatedly until it returns null or the run stops.
          if (_query.SQLConnectionInfo.IsFolderSync)
          {
            dataIntegrity = GetDataIntegrity((DestDataServer) mongoDb);
            if (dataIntegrity == null)
            {
              _query.AddLog(LogItem.Info("No data for integrity"));
              return;
            }
            sqlDataValues = new List<Dictionary<string, object>>();
            while (true)
            {
              var dataValues = GetDeleteSQLDataValue(dataIntegrity[0].MongoValues, customFilter);
              if (dataValues == null || !_isRunning)
                break;
              foreach (var value in dataValues)
              {
                sqlDataValues.Add(value);
              }                
            }
            _syncedFiles = null;
          }
           
          if(!this._isRunning) return;
          // Without this check an empty source would leave every destination record unmatched, and
          // every one of them would be flagged or deleted.
          if (sqlDataValues == null || sqlDataValues.Count == 0){
            _query.AddLog(LogItem.Info("No data for integrity"));
            return;
          }

          // Outside folder sync, destination records are read only after the source list is known
          // to be non-empty.
          if (!_query.SQLConnectionInfo.IsFolderSync)
          {
            dataIntegrity = GetDataIntegrity((DestDataServer) mongoDb);
            if (dataIntegrity == null || !_isRunning)
            {
              _query.AddLog(LogItem.Info("No data for integrity"));
              return;
            }
          }
          
          _query.AddLog(LogItem.Info(string.Format("Checking deleted {0} records - {1} documents", (object) sqlDataValues.Count, (object) dataIntegrity.Count)));
          this._query.AddLog(LogItem.Info("Start checking deleted {0} doucments", (object) dataIntegrity.Count));
          int itemDeleted = 0;
          int index1 = 0;
          int count = dataIntegrity.Count;
          // Records are visited from last to first while index1 counts up for the status text.
          // With three records the first message is "Checking deleted 1/3 documents" for
          // dataIntegrity[2].
          for (int index2 = dataIntegrity.Count - 1; index2 >= 0; --index2)
          {
            if (!this._isRunning)
              break;
            ++index1;
            this._query.UpdateQueryStatusText(string.Format("Checking deleted {0}/{1} documents", (object) index1, (object) count), false, false);
            try
            {
              MongoDataValueCls data = dataIntegrity[index2];
              // Records without a FirstValueKey are skipped and are never compared or removed.
              if (data.FirstValueKey != null)
              {
                bool hasItem = false;
                // A record matches a source row when every key in its MongoValues equals that
                // key's value in the row, so the cost is records times rows times keys. A key
                // missing from a row throws; the catch below logs it, and that record is not
                // removed.
                for (int index3 = sqlDataValues.Count - 1; index3 >= 0; --index3)
                {
                  var dataValue = sqlDataValues[index3];
                  bool isEqual = true;
                  foreach (var item in data.MongoValues)
                  {
                    // Server types 3, 2 and 7 compare with IsEqualString, and all others with
                    // IsEqualObject. In debug mode the first key pair is logged and the loop stops
                    // with isEqual still true, so every compared record counts as matched and none
                    // is removed.
                    if (_query.SQLConnectionInfo.ServerType == 3 || _query.SQLConnectionInfo.ServerType == 2 || _query.SQLConnectionInfo.ServerType == 7)
                    {
                      if (_query.Query.DataIntegrity.EnableDebug)
                      {
                        _query.AddLog(LogItem.Info(dataValue[item.Key].ToString() + " = " + item.Value.ToString()));
                        break;
                      }
                      if (Util.Util.IsEqualString(dataValue[item.Key], item.Value))
                        continue;
                      isEqual = false;
                      break;
                    }
                    if (!Util.Util.IsEqualObject(dataValue[item.Key], item.Value))
                    {
                      isEqual = false;
                      break;
                    }
                  }
                  if (isEqual)
                  {
                    hasItem = true;
                    break;
                  }
                }
                // itemDeleted counts calls to UpdateDataIntegrity, including ones it logs as
                // failed.
                if (!hasItem)
                {
                  this.UpdateDataIntegrity(data, mongoDb);
                  ++itemDeleted;
                }
              }
            }
            catch (Exception ex)
            {
              this._query.AddLog(LogItem.Error(ex));
            }
          }
          this._query.AddLog(LogItem.Normal("Check delete done:"));
          this._query.AddLog(LogItem.NorTimeNormal("Delete success: \t{0} items", (object) itemDeleted));
        }
        catch (Exception ex)
        {
          throw ex;
        }
        finally
        {
          this._query.UpdateQueryStatusText("Sync done", true, true);
        }
      }
    }

    /// <summary>
    /// Branches on the destination ServerType. Only 5, 0 and 6 are handled, and any other value
    /// does nothing. With AddFieldToCollection the record is flagged through DeletedField instead
    /// of being removed. Every success log joins the configured Log text with the first key and its
    /// value.
    /// </summary>
    private void UpdateDataIntegrity(MongoDataValueCls data, DestDataServer mongoDb)
    {
      switch (this._query.MongoDBConnectionInfo.ServerType)
      {
        case 5:
          if (this._query.Query.DataIntegrity.AddFieldToCollection)
          {
            BsonDocument update = new BsonDocument();
            update.Add(this._query.Query.DataIntegrity.DeletedField, BsonValue.Create((object) true));
            update.Add("deleted_at", BsonValue.Create((object) DateTime.Now));
            // MongoId is cast to ObjectId, so a non-ObjectId id throws into the caller's
            // per-record catch. Success requires ModifiedCount above zero, and deleted_at uses
            // local time.
            UpdateResult result = mongoDb._mongoDbCollection.UpdateOne((ObjectId) data.MongoId, update);
            if (result.ModifiedCount > 0L)
              this._query.AddLog(LogItem.Success(this._query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
            else
              this._query.AddLog(LogItem.Error("Delete fail: " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString() + ", " + JsonConvert.SerializeObject((object) result)));
            update = (BsonDocument) null;
            break;
          }
          DeleteResult result1 = mongoDb._mongoDbCollection.DeleteOne((ObjectId) data.MongoId);
          if (result1.DeletedCount > 0L)
          {
            this._query.AddLog(LogItem.Success(this._query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
            break;
          }
          this._query.AddLog(LogItem.Error("Delete fail: " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString() + ", " + JsonConvert.SerializeObject((object) result1)));
          break;
        case 0:
          if (this._query.Query.DataIntegrity.AddFieldToCollection)
          {
            // Identifiers are bracketed, and the values are bound as parameters named after their
            // columns. For example, table Orders, DeletedField IsDeleted and KeyColumn Id give
            // "UPDATE Orders set [IsDeleted] = @IsDeleted WHERE [Id] = @Id".
            string format = string.Format("UPDATE {0} set [{1}] = @{1} WHERE [{2}] = @{2}", (object) this._query.MongoDBConnectionInfo.CollectionName, (object) this._query.Query.DataIntegrity.DeletedField, (object) mongoDb.KeyColumn);
            Dictionary<string, object> parameters1 = new Dictionary<string, object>();
            parameters1.Add("@" + this._query.Query.DataIntegrity.DeletedField, (object) 1);
            parameters1.Add("@" + mongoDb.KeyColumn, data.MongoId);
            int num1 = SQLServerHelper.UpdateOne(format, mongoDb._sqlConnection, parameters1);
            // Any non-negative result counts as success, including zero affected rows.
            if (num1 >= 0)
              this._query.AddLog(LogItem.Success(this._query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
            else
              this._query.AddLog(LogItem.Error("Delete fail: " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString() + ", " + num1.ToString()));
            break;
          }
          string format1 = string.Format("DELETE {0} WHERE [{1}] = @{1}", (object) this._query.MongoDBConnectionInfo.CollectionName, (object) mongoDb.KeyColumn);
          Dictionary<string, object> parameters2 = new Dictionary<string, object>();
          parameters2.Add("@" + mongoDb.KeyColumn, data.MongoId);
          int num2 = SQLServerHelper.ExecuteNonQuery(format1, mongoDb._sqlConnection, parameters2);
          if (num2 >= 0)
          {
            this._query.AddLog(LogItem.Success(this._query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
            break;
          }
          this._query.AddLog(LogItem.Error("Delete fail: " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString() + ", " + JsonConvert.SerializeObject((object) num2)));
          break;
        case 6:
          if (this._query.Query.DataIntegrity.AddFieldToCollection)
          {
            // Same as the bracketed SQL form, but identifiers are quoted with backticks for
            // MySQLHelper.
            string format = string.Format("UPDATE `{0}` set `{1}` = @{1} WHERE `{2}` = @{2}", (object) this._query.MongoDBConnectionInfo.CollectionName, (object) this._query.Query.DataIntegrity.DeletedField, (object) mongoDb.KeyColumn);
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@" + this._query.Query.DataIntegrity.DeletedField, (object) 1);
            parameters.Add("@" + mongoDb.KeyColumn, data.MongoId);
            int num3 = MySQLHelper.UpdateOne(format, mongoDb._mysqlConnection, parameters);
            if (num3 >= 0)
              this._query.AddLog(LogItem.Success(this._query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
            else
              this._query.AddLog(LogItem.Error("Delete fail: " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString() + ", " + num3.ToString()));
            break;
          }
          // As with the other SQL deletes, a non-negative result from ExecuteNonQuery is logged as
          // success.
          string format2 = string.Format("DELETE FROM `{0}` WHERE `{1}` = @{1}", (object) this._query.MongoDBConnectionInfo.CollectionName, (object) mongoDb.KeyColumn);
          Dictionary<string, object> parameters3 = new Dictionary<string, object>();
          parameters3.Add("@" + mongoDb.KeyColumn, data.MongoId);
          int num4 = MySQLHelper.ExecuteNonQuery(format2, mongoDb._mysqlConnection, parameters3);
          if (num4 >= 0)
          {
            this._query.AddLog(LogItem.Success(this._query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
            break;
          }
          this._query.AddLog(LogItem.Error("Delete fail: " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString() + ", " + JsonConvert.SerializeObject((object) num4)));
          break;
      }
    }
  }
}
