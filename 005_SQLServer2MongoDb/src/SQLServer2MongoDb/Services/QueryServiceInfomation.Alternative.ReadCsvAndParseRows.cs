  /*
   * Reads CSV source data for a query, either one file or the files of a folder, and turns each
   * parsed line into a RowInfo shaped by a ColumnDataManager, with an optional row-index column
   * and file-name column at the end. ReadCSVFileData builds lookup tables from the mapping
   * settings, creates a new ColumnDataManager and passes ParseCSVData to CSVHelper.ReadData as the
   * per-line parser; the rows it gets back are merged by GroupSqlRowData. ParseCSVData converts
   * each cell through GetExcelDataValue, and ParseJSONData builds rows the same way from JSON
   * items. Per-cell failures are recorded on the row rather than thrown. In folder mode, state
   * kept between calls (_syncingFiles, syncFolderInfo, _syncedFiles and the synced-file records on
   * the connection info) makes each later call move on through the folder.
   */
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using SQLServer2MongoDb.ViewModels;
  using SQLServer2MongoDb.Util;
  using static SQLServer2MongoDb.Database.MySqlHelper;
  using System.Linq.Expressions;
  using System.Net.Http.Headers;
  using System.IO;
  using System.Text.RegularExpressions;
  using MongoDB.Driver;
  using MongoDB.Bson;
  using SQLServer2MongoDb.Models;
  using SQLServer2MongoDb.Database;
  using Newtonsoft.Json;
  using static SQLServer2MongoDb.Database.JsonHelper;
  using SQLServer2MongoDb.Actions;
  using System.Windows.Documents;
  using System.Collections.Concurrent;
  using System.Runtime.CompilerServices;
  using MongoDB.Bson.Serialization;
  using ObdeNix.CrossSync.Models;

  namespace SQLServer2MongoDb.Services
  {
      public partial class QueryServiceInfomation
      {
          /// <summary>
          /// Builds one RowInfo from a JSON item, using the same slot layout and error handling as
          /// ParseCSVData but reading values through GetJSONDataValue; the mapped columns come
          /// first, in BaseColumnData order.
          /// </summary>
          private RowInfo ParseJSONData(MyDataJson item, ReadExcelProcessInfo processInfo, int lineIndex, 
              ColumnDataManager columnDataManager)
          {
              // Slot count is the mapped columns, plus one for the row index unless lineIndex is
              // -2, plus one for the file name when requested. With 5 mapped columns, lineIndex 10
              // and a file name this gives 7 slots (0–4 data, 5 index, 6 file name); with
              // lineIndex -2 and a file name it gives 6, and the file name takes slot 5.
              int columnCount = columnDataManager.BaseColumnData.Length;
              if (lineIndex != -2)
              {
                  if(processInfo.AddFileNameField) columnCount += 2;
                  else columnCount++;
              }
              else if (processInfo.AddFileNameField)
                  columnCount ++;
              RowInfo row = new RowInfo(columnCount);

              // Slot cursor shared by the mapped columns and the extra columns added after the
              // loop, so the extras land right after the last mapped column.
              short columnIndex = 0;

              foreach (BaseColumnDataObj b in columnDataManager.BaseColumnData)
              {
                  ColumnDataObj column = new ColumnDataObj(b);

                  // MappingColumnIdx links each column descriptor back to its entry in the query's
                  // mapping list, which holds the custom-column, converter and display settings
                  // used below.
                  MappingColumnInfo columnInfo = _query.MappingInfo.MappingColumnInfos[column.D.MappingColumnIdx];

                  try
                  {
                      if (!columnInfo.IsCustomColumn)
                      {
                          // Custom columns get no value from the source item. When the column is
                          // set to auto data type, the raw value is first passed through
                          // JsonHelper.ConvertToNetValue.
                          column.SQLDataValue = column.D.IsAutoDataType 
                              ? JsonHelper.ConvertToNetValue(GetJSONDataValue(item, columnInfo, processInfo)) 
                              : GetJSONDataValue(item, columnInfo, processInfo);
                      }

                      // A required insert column whose value is null or renders as an empty string
                      // throws here, so the catch below records it on the row like any other field
                      // error.
                      if (!columnInfo.IsCustomColumn && column.D.IsInsertNotNullChecked)
                      {
                          if (column.SQLDataValue == null || column.SQLDataValue.ToString() == "")
                          {
                              throw new Exception(string.Format("Column {0} is required", column.D.SQLColumnName));
                          }
                      }

                      // These flags summarise the whole row for later steps. Once a column sets
                      // one to true it stays true. A column whose value lookup threw does not
                      // reach this point and sets none of them.
                      if (columnInfo.IsChecked && columnInfo.EnableConverter)
                      {
                          row.HasColumnConverter = true;
                      }

                      if (column.D.IsInsertChecked)
                      {
                          row.HasInsertField = true;
                      }

                      if (column.D.IsUpdateChecked)
                      {
                          row.HasUpdateField = true;
                      }
                  }
                  catch (Exception ex)
                  {
                      // The row is only marked as failed, not dropped. Messages from several
                      // fields are joined with newlines, and an inner exception's message is
                      // preferred when there is one.
                      row.IsError = true;
                      if (row.ErrorMsg == null) row.ErrorMsg = "Error at field " + 
                              columnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                      else row.ErrorMsg += "\nError at field " + columnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                      _query.AddLog(LogItem.Error(ex, string.Format("Error at field {0}[{1}]", columnInfo.SelectedFieldItemText, columnInfo.Index)));
                  }

                  // The column is stored even when its value failed, so slot positions stay the
                  // same for every row.
                  row.ColumnDatas[columnIndex] = column;
                  columnIndex++;
              }

              // Adds the source line number as an extra column unless lineIndex is -2, which
              // matches the slot count reserved above.
              if (lineIndex != -2)
              {
                  row.ColumnDatas[columnIndex] = RowInfoHelper.CreateRowIndexColumn(lineIndex);
                  columnIndex++;
              }

              // The file name goes in the last slot, right after the row-index slot, or right
              // after the mapped columns when there is no index slot.
              if (processInfo.AddFileNameField)
              {
                  row.ColumnDatas[columnIndex] = RowInfoHelper.CreateFileNameColumn(processInfo.FileName);
              }

              return row;
          }

          /// <summary>
          /// Returns the next block of rows for the query. In folder sync with a trigger it returns
          /// one batch of trigger-selected files per call; in plain folder sync it returns one
          /// not-yet-synced file per call; otherwise it returns the single configured file. A null
          /// result means there is nothing more to read. With a callback, a null can also follow a
          /// file that was read, and callback.hasDataSync then tells the two cases apart.
          /// </summary>
          private List<RowInfo> ReadCSVFileData(QueryServiceInfomation queryService, CustomQueryFilter customFilter,
              MemoryOptimizationCallback callback, bool isNeedGetAll = false, bool isGetNotYetSyncData = false)
          {
              GetSelectColumn();
              // Byte sizes are only collected when the delimiter type is CSVFile. For any other
              // delimiter the dictionary stays null when it is passed to CSVHelper.ReadData.
              Dictionary<int, int> columnByteSizes = null;
              if (_query.SQLConnectionInfo.Delimiter == DatabaseQueryDelimiterType.CSVFile)
                  columnByteSizes = new Dictionary<int, int>();
              // Maps each source data index to the names a header may use for it, built only from
              // checked, non-custom mappings.
              Dictionary<int, ColumnImportInfo> sourceColumnIndexes = new Dictionary<int, ColumnImportInfo>();
              foreach (MappingColumnInfo info in _query.MappingInfo.MappingColumnInfos)
              {
                  if (info.IsChecked && !info.IsCustomColumn)
                  {
                      // When several mappings read the same source index, the first one in the
                      // list supplies the header names.
                      if (sourceColumnIndexes.ContainsKey(info.DataIndex))
                      {
                          continue;
                      }

                      // Three spellings of the column name are offered for header matching: the
                      // ToUnsignedLowerText form, the name as written, and its plain lower-case
                      // form.
                      ColumnImportInfo columnIndex = new ColumnImportInfo(new string[] { 
                              Util.Util.ToUnsignedLowerText(info.SQLColumnName), info.SQLColumnName, info.SQLColumnName.ToLower() });
                      sourceColumnIndexes.Add(info.DataIndex, columnIndex);
                  }

                  // Unlike the header names, byte sizes are recorded for every non-custom mapping,
                  // checked or not, again keeping the first entry for each data index.
                  if(!info.IsCustomColumn)
                  {
                      if(columnByteSizes != null && !columnByteSizes.ContainsKey(info.DataIndex))
                          columnByteSizes.Add(info.DataIndex, info.ByteSize);
                  }
              }

              // Maps the ToUnsignedLowerText form of each selected key column's name to its
              // original name. A key column is matched to a checked mapping by its display text,
              // and custom or unmatched keys are left out.
              Dictionary<string, string> sourceKeywordColumns = new Dictionary<string, string>();
              foreach (ComboboxItem<Guid> keyCl in _query.InsertAndUpdateInfo.KeyColumnSelecteds)
              {
                  MappingColumnInfo columnInfo = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked &&
                  x.SelectedFieldItemText == keyCl.Text);

                  if (columnInfo != null && !columnInfo.IsCustomColumn &&
                      !sourceKeywordColumns.ContainsKey(Util.Util.ToUnsignedLowerText(columnInfo.SQLColumnName)))
                  {
                      sourceKeywordColumns.Add(Util.Util.ToUnsignedLowerText(columnInfo.SQLColumnName), columnInfo.SQLColumnName);
                  }
              }

              // Trigger data is created at most once and then reused across calls, so values such
              // as the file lists below build up in the same dictionary.
              if (_isNeedGetTriggerData && _triggerData == null)
              {
                  _triggerData = new ExecTriggerData();
                  _triggerData.ResponseDatas = new Dictionary<string, object>();
              }

              // Any earlier ColumnDataManager is released before a new one is built from the
              // current mapping and header lookups.
              if (_columnDataManager != null) ReleaseColumnDataObj();

              _columnDataManager = new ColumnDataManager(_query, sourceColumnIndexes);

              // Folder mode: every call in this branch returns from inside it, so the single-file
              // code further down only runs when folder sync is off.
              if (_query.SQLConnectionInfo.IsFolderSync)
              {
                  // The folder listing is built once and cached in _syncingFiles, so later calls
                  // walk the same list even if the folder changes in between.
                  if (_syncingFiles == null)
                  {
                      string sourceFolder = "";
                      _syncingFiles = GetAllSourceFilesOnFolder(customFilter, 3, out sourceFolder);
                      _query.AddLog(LogItem.Info("Found {0} csv files in the folder {1}", _syncingFiles.Length, sourceFolder));
                      // Only logs the files already recorded as synced for this query. The loop
                      // that skips them comes later.
                      if(_query.SQLConnectionInfo.GetFilesSynced(_query.Query.Id) != null)
                      {
                          foreach (string file in _syncingFiles)
                          {
                              if(!isNeedGetAll && _query.SQLConnectionInfo.ContainsFileSynced(file, _query.Query.Id) && !hasTriggerSyncFolder)
                              {
                                  _query.AddLog(LogItem.Normal("File {0} is synchronized", file));
                              }
                          }
                      }
                  }

                  // Trigger-driven batch mode: the trigger chooses which files to import and how
                  // many to read per call, and syncFolderInfo keeps the progress between calls.
                  if (isGetNotYetSyncData && hasTriggerSyncFolder)
                  {
                      _syncingFilePath = null;
                      // The first call in batch mode builds the candidate list: every file when
                      // isNeedGetAll is set, otherwise only files not yet recorded as synced. It
                      // expects _triggerData to exist already.
                      if (syncFolderInfo == null)
                      {
                          List<string> filesNotYetSync = new List<string>();
                          foreach (string file in _syncingFiles)
                          {
                              if (isNeedGetAll || !_query.SQLConnectionInfo.ContainsFileSynced(file, _query.Query.Id))
                              {
                                  filesNotYetSync.Add(file);
                              }
                          }

                          // The "files" entry is reset to an empty list before the early return,
                          // so a trigger never sees a stale list when nothing is left to sync.
                          if(_triggerData.ResponseDatas.ContainsKey("files"))
                              _triggerData.ResponseDatas["files"] = new List<string>();
                          else _triggerData.ResponseDatas.Add("files", new List<string>());
                          if (filesNotYetSync.Count == 0) return null;

                          if (customFilter == null) customFilter = new CustomQueryFilter();
                          if (_triggerData.ResponseDatas.ContainsKey("files"))
                              _triggerData.ResponseDatas["files"] = filesNotYetSync;
                          else _triggerData.ResponseDatas.Add("files", filesNotYetSync);
                          // The trigger gets the candidate list and reports its choice back
                          // through customFilter.Files. If it selects nothing, the method returns
                          // null and syncFolderInfo stays unset.
                          _query.Query.Trigger.ExecuteSyncFolder(_query, this, _triggerData, customFilter);
                          if(customFilter.Files == null || customFilter.Files.Count == 0)
                          {
                              return null;
                          }
                          if (_triggerData.ResponseDatas.ContainsKey("files"))
                              _triggerData.ResponseDatas["files"] = customFilter.Files;
                          else _triggerData.ResponseDatas.Add("files", customFilter.Files);
                          // Stores the trigger's choice so that later calls page through the same
                          // file list without running the trigger again.
                          syncFolderInfo = new CustomQueryFilter();
                          syncFolderInfo.Files = customFilter.Files;
                          syncFolderInfo.AddFileNameField = customFilter.AddFileNameField;
                          syncFolderInfo.LimitFile = customFilter.LimitFile;
                          _query.AddLog(LogItem.Info("Group {0} csv files", syncFolderInfo.LimitFile));
                      }
                      
                      string syncMsg = "Sync from file ";
                      // Worked example with 10 files and LimitFile 4: the first call logs "from 1"
                      // and reads indices 0–3, the second logs "from 4" and reads 4–7, and the
                      // third logs "from 8" and reads 8–9.
                      int fromIdx = syncFolderInfo.SyncToFiles == 0 ? syncFolderInfo.SyncToFiles + 1 : syncFolderInfo.SyncToFiles;
                      syncMsg += fromIdx.ToString();

                      List<string> tmpFiles = new List<string>();
                      int toIdx = syncFolderInfo.SyncToFiles;
                      // Reads at most LimitFile paths starting at the SyncToFiles cursor and stops
                      // at the end of the list, so the last batch may be shorter.
                      for (int i = toIdx; i < toIdx + syncFolderInfo.LimitFile; i++)
                      {
                          if (i >= syncFolderInfo.Files.Count) break;
                          tmpFiles.Add(syncFolderInfo.Files[i]);
                      }
                      // The cursor is clamped to the file count. In the example the third call
                      // moves it to 12, which becomes 10, and the log then shows "to 11"; a later
                      // call finds no indices left to take.
                      syncFolderInfo.SyncToFiles += syncFolderInfo.LimitFile;
                      if (syncFolderInfo.SyncToFiles > syncFolderInfo.Files.Count)
                          syncFolderInfo.SyncToFiles = syncFolderInfo.Files.Count;
                      syncMsg += string.Format(" to {0}", syncFolderInfo.SyncToFiles + 1);
                      _query.AddLog(LogItem.Info(syncMsg));
                      List<string> tmpFtpTempFolders = null;

                      // Remote sources are staged into temporary folders to get local read paths.
                      // The finally block removes those folders whether or not the read succeeds.
                      List<string> filePaths = GetSourceFileReadPaths(tmpFiles, out tmpFtpTempFolders);
                      List<RowInfo> rs = null;
                      try
                      {
                          // In batch mode all the files are passed as one path list, with no
                          // single file path or table name, and the file-name column follows the
                          // trigger's AddFileNameField choice.
                          rs = CSVHelper.ReadData(queryService, _columnDataManager,
                          null, null,
                          _query.SQLConnectionInfo.FileEncoding, _query.SQLConnectionInfo.Delimiter,
                          _query.InsertAndUpdateInfo.SyncThread, sourceKeywordColumns, sourceColumnIndexes, columnByteSizes,
                          filePaths, syncFolderInfo.AddFileNameField,
                          callback,
                          ParseCSVData, _query.SQLConnectionInfo.StartRowIndex,
                          _query.SQLConnectionInfo.NoFileHeader ? _query.SQLConnectionInfo.TotalColumn : -1,
                          _query.SQLConnectionInfo.AllowQuote, _query.SQLConnectionInfo.FastRead,
                          _query.SQLConnectionInfo.TotalByteInLine, null);
                      }
                      finally
                      {
                          DeleteFtpSourceTempFolders(tmpFtpTempFolders);
                      }
                      // Files are recorded as synced only after the read returns. An exception
                      // from the read is not caught in this branch and passes straight to the
                      // caller.
                      foreach (string file in tmpFiles)
                      {
                          _query.SQLConnectionInfo.AddFileSynced(file, _query.Query.Id);
                      }
                      if (rs == null || rs.Count == 0) return null;

                      // Rows from the whole batch are merged by GroupSqlRowData before they are
                      // returned. An empty read or a null grouping result gives null.
                      List<RowInfo> groupedData = GroupSqlRowData(rs, 0, this, false);
                      if (groupedData == null) return null;
                      return groupedData;
                  }

                  // Exposes the cached folder listing to triggers under "syncingFiles".
                  if (_triggerData != null && _triggerData.ResponseDatas != null)
                  {
                      if (_triggerData.ResponseDatas.ContainsKey("syncingFiles"))
                          _triggerData.ResponseDatas["syncingFiles"] = _syncingFiles;
                      else _triggerData.ResponseDatas.Add("syncingFiles", _syncingFiles);
                  }

                  // Scans the folder list in order and returns the rows of the first file it can
                  // use, so each call handles at most one file.
                  foreach (string file in _syncingFiles)
                  {
                      bool foundNewSyncFile = false;
                      string ftpFolderPath = null;
                      try
                      {
                          // Files already recorded as synced are skipped unless isNeedGetAll is
                          // set.
                          if (!isNeedGetAll &&
                              _query.SQLConnectionInfo.ContainsFileSynced(file, _query.Query.Id))
                          {
                              continue;
                          }

                          // With isNeedGetAll the synced-file record is ignored, so this set
                          // remembers which files this service has already handed out, and
                          // repeated calls still move forward instead of returning the first file
                          // again.
                          if (isNeedGetAll && _syncedFiles == null)
                              _syncedFiles = new HashSet<string>();
                          if (isNeedGetAll && _syncedFiles.Contains(file))
                          {
                              continue;
                          }
                          if (isNeedGetAll)
                              _syncedFiles.Add(file);

                          // _syncingFilePath marks the file that the finally block may record as
                          // synced. _currentSyncingFilePath keeps the file being read.
                          _syncingFilePath = file;

                          _currentSyncingFilePath = file;
                          // Publishes the file being read to trigger data under "importFilePath",
                          // adding or replacing the entry.
                          if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                          {
                              _triggerData.ResponseDatas.Add("importFilePath", file);
                          }
                          else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("importFilePath"))
                          {
                              _triggerData.ResponseDatas["importFilePath"] = file;
                          }
                          _query.AddLog(LogItem.Normal("Read file: {0}", file));

                          string filePath = GetSourceFileReadPath(file, out ftpFolderPath);
                          // Single-file read using the connection's table name. A -1 column count
                          // is passed unless NoFileHeader is set, in which case TotalColumn is
                          // used.
                          List<RowInfo> rs = CSVHelper.ReadData(queryService, _columnDataManager,
                              filePath, _query.SQLConnectionInfo.NaturalTableName,
                              _query.SQLConnectionInfo.FileEncoding, _query.SQLConnectionInfo.Delimiter,
                              _query.InsertAndUpdateInfo.SyncThread, sourceKeywordColumns, sourceColumnIndexes, columnByteSizes, 
                              null, false,
                              callback,
                              ParseCSVData, _query.SQLConnectionInfo.StartRowIndex,
                              _query.SQLConnectionInfo.NoFileHeader ? _query.SQLConnectionInfo.TotalColumn : -1,
                              _query.SQLConnectionInfo.AllowQuote, _query.SQLConnectionInfo.FastRead,
                              _query.SQLConnectionInfo.TotalByteInLine, null);

                          // An empty result still counts as a finished file. With a callback the
                          // caller gets null and hasDataSync is set to true, which separates this
                          // case from the end of the folder below, where hasDataSync is set to
                          // false.
                          if (rs == null || rs.Count == 0)
                          {
                              foundNewSyncFile = true;
                              if (callback != null)
                                  callback.hasDataSync = true;
                              return callback != null ? null : new List<RowInfo>();
                          }

                          // A null grouping result is returned as an empty list, and the file is
                          // still marked as finished.
                          List<RowInfo> groupedData = GroupSqlRowData(rs, 0, this, false);
                          if (groupedData == null)
                          {
                              foundNewSyncFile = true;
                              return new List<RowInfo>();
                          }

                          // When rows are returned, foundNewSyncFile stays false, so this file is
                          // not recorded as synced here and stays in _syncingFilePath.
                          return groupedData;
                      }
                      catch (Exception ex)
                      {
                          // A failing file is logged and passed to any error triggers. The loop
                          // then moves on to the next file instead of ending the call.
                          _getSyncDataFailed = true;
                          _query.AddLog(LogItem.Error(ex));

                          SetErrorKeyToTriggerData("ErrorGetData");
                          if (_hasTriggerCatchAllErr)
                          {
                              HandleTriggerCatchErr(ex, "GET_SYNC_DATA", null);
                          }
                          else if(_hasTriggerCatchDataErr)
                          {
                              HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA", null);
                          }
                      }
                      finally
                      {
                          // Runs on every exit path, including the continue and return statements
                          // above: it removes the staging folder and, for finished files only,
                          // records the file as synced and appends it to the trigger's
                          // "syncedFiles" list.
                          DeleteFtpSourceTempFolder(ftpFolderPath);
                          if (foundNewSyncFile && _syncingFilePath != null)
                          {
                              _query.SQLConnectionInfo.AddFileSynced(_syncingFilePath, _query.Query.Id);

                              if(_triggerData != null && _triggerData.ResponseDatas != null)
                              {
                                  if(!_triggerData.ResponseDatas.ContainsKey("syncedFiles"))
                                  {
                                      _triggerData.ResponseDatas.Add("syncedFiles", new List<string>());
                                  }

                                  (_triggerData.ResponseDatas["syncedFiles"] as List<string>).Add(_syncingFilePath);
                              }
                              _syncingFilePath = null;
                          }
                      }
                  }
                  // Reached only when no file produced a result, so null here means the folder has
                  // nothing left for this query.
                  if (callback != null)
                      callback.hasDataSync = false;
                  return null;
              }

              // Non-folder mode reads exactly one file.
              try
              {
                  // The filter's file takes priority when it is not blank. Otherwise the path
                  // stored in DatabaseName is used.
                  _currentSyncingFilePath = customFilter != null && !string.IsNullOrWhiteSpace(customFilter.File) 
                      ? customFilter.File : _query.SQLConnectionInfo.DatabaseName;
                  if (_isNeedGetTriggerData && _triggerData.ResponseDatas == null)
                  {
                      _triggerData.ResponseDatas = new Dictionary<string, object>();
                  }
                  if(_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                  {
                      _triggerData.ResponseDatas.Add("importFilePath", _currentSyncingFilePath);
                  }
                  else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("importFilePath"))
                  {
                      _triggerData.ResponseDatas["importFilePath"] = _currentSyncingFilePath;
                  }
                  _query.AddLog(LogItem.Normal("Read file: {0}", _currentSyncingFilePath));

                  string ftpFolderPath = null;
                  List<RowInfo> rs = null;
                  try
                  {
                      string filePath = GetSourceFileReadPath(_currentSyncingFilePath, out ftpFolderPath);
                      rs = CSVHelper.ReadData(queryService, _columnDataManager,
                          filePath, _query.SQLConnectionInfo.NaturalTableName,
                          _query.SQLConnectionInfo.FileEncoding, _query.SQLConnectionInfo.Delimiter,
                          _query.InsertAndUpdateInfo.SyncThread, sourceKeywordColumns, sourceColumnIndexes, columnByteSizes, 
                          null, false,
                          callback,
                          ParseCSVData, _query.SQLConnectionInfo.StartRowIndex,
                          _query.SQLConnectionInfo.NoFileHeader ? _query.SQLConnectionInfo.TotalColumn : -1,
                          _query.SQLConnectionInfo.AllowQuote, _query.SQLConnectionInfo.FastRead,
                          _query.SQLConnectionInfo.TotalByteInLine, null);
                  }
                  finally
                  {
                      DeleteFtpSourceTempFolder(ftpFolderPath);
                  }

                  // As in folder mode, with a callback an empty read gives null; without one it
                  // gives an empty list.
                  if (rs == null || rs.Count == 0) return callback != null ? null : new List<RowInfo>();

                  List<RowInfo> groupedData = GroupSqlRowData(rs, 0, this, false);
                  if (groupedData == null) return new List<RowInfo>();

                  return groupedData;
              }
              catch (Exception ex)
              {
                  // Failures here are logged and passed to the error triggers like those in the
                  // folder loop, but the caller receives an empty list rather than an exception.
                  _getSyncDataFailed = true;
                  _query.AddLog(LogItem.Error(ex));

                  SetErrorKeyToTriggerData("ErrorGetData");
                  if (_hasTriggerCatchAllErr)
                  {
                      HandleTriggerCatchErr(ex, "GET_SYNC_DATA", null);
                  }
                  else if (_hasTriggerCatchDataErr)
                  {
                      HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA", null);
                  }

                  return new List<RowInfo>();
              }
          }

          /// <summary>
          /// Per-line parser passed to CSVHelper.ReadData. It fills the mapped columns through
          /// GetExcelDataValue, then adds the optional row-index and file-name columns. A bad field
          /// marks the row as failed instead of stopping the read.
          /// </summary>
          private RowInfo ParseCSVData(MyDataRow row, ReadExcelProcessInfo processInfo, int lineIndex,
              ColumnDataManager columnDataManager)
          {
              // Same slot count as ParseJSONData: the mapped columns, plus an index slot unless
              // lineIndex is -2, plus a file-name slot when requested.
              int columnCount = columnDataManager.BaseColumnData.Length;
              if (lineIndex != -2)
              {
                  if (processInfo.AddFileNameField) columnCount += 2;
                  else columnCount++;
              }
              else if (processInfo.AddFileNameField)
                  columnCount++;
              RowInfo info = new RowInfo(columnCount);

              short columnIndex = 0;

              foreach (BaseColumnDataObj b in columnDataManager.BaseColumnData)
              {
                  ColumnDataObj column = new ColumnDataObj(b);

                  // Settings such as custom column, converter and display text come from the
                  // query's mapping entry, found by the descriptor's MappingColumnIdx.
                  MappingColumnInfo columnInfo = _query.MappingInfo.MappingColumnInfos[column.D.MappingColumnIdx];

                  try
                  {
                      if (!columnInfo.IsCustomColumn)
                      {
                          // Wrapped conversion errors from GetExcelDataValue end up in the catch
                          // below. With auto data type the typed value is also passed through
                          // JsonHelper.ConvertToNetValue.
                          column.SQLDataValue = column.D.IsAutoDataType
                              ? JsonHelper.ConvertToNetValue(GetExcelDataValue(row, columnInfo, processInfo))
                              : GetExcelDataValue(row, columnInfo, processInfo);
                      }

                      // An empty string passes the nullable parsers as null, so a required column
                      // with a blank cell is rejected here.
                      if (!columnInfo.IsCustomColumn && column.D.IsInsertNotNullChecked)
                      {
                          if (column.SQLDataValue == null || column.SQLDataValue.ToString() == "")
                          {
                              throw new Exception(string.Format("Column {0} is required", column.D.SQLColumnName));
                          }
                      }

                      if (columnInfo.IsChecked && columnInfo.EnableConverter)
                      {
                          info.HasColumnConverter = true;
                      }

                      if (column.D.IsInsertChecked)
                      {
                          info.HasInsertField = true;
                      }

                      if (column.D.IsUpdateChecked)
                      {
                          info.HasUpdateField = true;
                      }
                  }
                  catch (Exception ex)
                  {
                      // For example, the value "abc" in a non-nullable int32 column adds "Error at
                      // field <name>: Parse value failed: abc, data type: int32, exception: …" and
                      // marks the row as failed.
                      info.IsError = true;
                      if(info.ErrorMsg == null) info.ErrorMsg = "Error at field " + 
                              columnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                      else info.ErrorMsg += "\nError at field " + columnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                      _query.AddLog(LogItem.Error(ex, string.Format("Error at field {0}[{1}]", columnInfo.SelectedFieldItemText, columnInfo.Index)));
                  }

                  info.ColumnDatas[columnIndex] = column;
                  columnIndex ++;
              }

              // The row index is taken from the reader's lineIndex, and -2 means no index column
              // is added.
              if (lineIndex != -2)
              {
                  info.ColumnDatas[columnIndex] = RowInfoHelper.CreateRowIndexColumn(lineIndex);
                  columnIndex ++;
              }

              if(processInfo.AddFileNameField)
              {
                  info.ColumnDatas[columnIndex] = RowInfoHelper.CreateFileNameColumn(processInfo.FileName);
              }

              return info;
          }

          /// <summary>
          /// Converts one cell to the mapping's declared data type. Nullable types turn blank or
          /// unparsable text into null and log a warning. Non-nullable types parse strictly, and
          /// any failure is rethrown as a single "Parse value failed" exception that names the
          /// value and the type.
          /// </summary>
          private object GetExcelDataValue(ExcelRow row, MappingColumnInfo columnInfo,
              ReadExcelProcessInfo processInfo)
          {
              // A missing value becomes an empty string, so v is never null in the code below,
              // including the catch block.
              string v = GetStringColumnValue(columnInfo.DataIndex, row, processInfo, "");
              if (string.IsNullOrEmpty(v)) v = string.Empty;
              try
              {
                  switch (columnInfo.SQLColumnDataType)
                  {
                      // "object" skips the text form and returns the raw cell value, with null
                      // when it is missing.
                      case "object":
                          return GetObjectColumnValue(columnInfo.DataIndex, row, processInfo, null);
                      case "string":
                          return v;
                      case "int32":
                          // For nullable numbers, blank gives null, and text that does not parse
                          // logs a warning and also gives null, so the row is not marked as
                          // failed.
                          if (columnInfo.SQLDataTypeIsNullable)
                          {
                              if (string.IsNullOrEmpty(v))
                              {
                                  return null;
                              }
                              int r;
                              if (int.TryParse(v, out r)) return r;
                              _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                      columnInfo.SelectedFieldItemText, columnInfo.Index,
                      v, columnInfo.SQLColumnDataType)));
                              return null;
                          }
                          // Non-nullable numbers use Parse, so a blank cell or bad text throws.
                          // The catch below wraps that error, and the caller records it on the
                          // row.
                          return int.Parse(v);
                      case "int64":
                          if (columnInfo.SQLDataTypeIsNullable)
                          {
                              if (string.IsNullOrEmpty(v))
                              {
                                  return null;
                              }

                              long r;
                              if (long.TryParse(v, out r)) return r;
                              _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                      columnInfo.SelectedFieldItemText, columnInfo.Index,
                      v, columnInfo.SQLColumnDataType)));
                              return null;
                          }

                          return long.Parse(v);
                      case "double":
                          if (columnInfo.SQLDataTypeIsNullable)
                          {
                              if (string.IsNullOrEmpty(v))
                              {
                                  return null;
                              }

                              double r;
                              if (double.TryParse(v, out r)) return r;
                              _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                      columnInfo.SelectedFieldItemText, columnInfo.Index,
                      v, columnInfo.SQLColumnDataType)));
                              return null;
                          }

                          return double.Parse(v);
                      case "decimal":
                          if (columnInfo.SQLDataTypeIsNullable)
                          {
                              if (string.IsNullOrEmpty(v))
                              {
                                  return null;
                              }

                              decimal r;
                              if (decimal.TryParse(v, out r)) return r;
                              _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                      columnInfo.SelectedFieldItemText, columnInfo.Index,
                      v, columnInfo.SQLColumnDataType)));
                              return null;
                          }

                          return decimal.Parse(v);
                      case "boolean":
                          if (columnInfo.SQLDataTypeIsNullable)
                          {
                              if (string.IsNullOrEmpty(v))
                              {
                                  return null;
                              }

                              // The text "true" and "false" is matched after trimming and ignoring
                              // case, but "1" and "0" must match exactly. For example, " 1"
                              // matches neither, fails bool.TryParse and gives null with a
                              // warning.
                              if (v.ToLower().Trim() == "true" || v == "1") return true;
                              if (v.ToLower().Trim() == "false" || v == "0") return false;
                              bool r;
                              if (bool.TryParse(v, out r)) return r;
                              _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                      columnInfo.SelectedFieldItemText, columnInfo.Index,
                      v, columnInfo.SQLColumnDataType)));
                              return null;
                          }

                          // A non-nullable boolean treats a blank or whitespace-only cell as false
                          // instead of failing.
                          if (string.IsNullOrWhiteSpace(v))
                          {
                              return false;
                          }

                          if (v.ToLower().Trim() == "true" || v == "1") return true;
                          if (v.ToLower().Trim() == "false" || v == "0") return false;
                          return bool.Parse(v);
                      // "datetime" and "date" are handled the same way and both give a full
                      // DateTime, parsed with the current culture's formats.
                      case "datetime":
                      case "date":
                          if (columnInfo.SQLDataTypeIsNullable)
                          {
                              if (string.IsNullOrEmpty(v))
                              {
                                  return null;
                              }

                              DateTime r;
                              if (DateTime.TryParse(v, out r)) return r;
                              _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                      columnInfo.SelectedFieldItemText, columnInfo.Index,
                      v, columnInfo.SQLColumnDataType)));
                              return null;
                          }

                          return DateTime.Parse(v);
                      // Any other declared type keeps the text as read.
                      default:
                          return v;
                  }
              }
              catch (Exception ex)
              {
                  // The original exception becomes only part of the message. No inner exception is
                  // attached, so ParseCSVData shows this combined message.
                  throw new Exception("Parse value failed: " + v.ToString() + ", data type: " +
                      columnInfo.SQLColumnDataType + ", exception: " + ex.Message);
              }
          }
      }
  }
