/*
 * Reads rows for a sync query from JSON or CSV source files, either one configured file or a whole
 * folder, and turns each record into a RowInfo whose column slots follow the query's mapping.
 * ReadJSONFileData and ReadCSVFileData take the same path: rebuild the ColumnDataManager, then in
 * folder mode list the folder once and either return one unsynced file per call or, when a
 * sync-folder trigger is configured, a batch of files chosen by that trigger. The fields
 * _syncingFiles, _syncedFiles and syncFolderInfo carry progress between calls, so callers keep
 * calling until null comes back. ParseJSONData is handed to JsonHelper as the per-record parser,
 * and ParseCSVData is handed to CSVHelper in the same way. Read failures are logged, flagged in
 * _getSyncDataFailed and sent to the trigger's catch handlers instead of being thrown, except in
 * batch mode, which has no catch here.
 */
using CsvHelper;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Views;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Returns the next grouped rows from JSON input. In folder mode each call uses up one file
        /// or one trigger-chosen batch, and null means nothing is left. An empty file gives an
        /// empty list, or null with callback.hasDataSync set to true when a callback is given.
        /// isNeedGetAll ignores the persisted synced list. isGetNotYetSyncData only has an effect
        /// when hasTriggerSyncFolder is set.
        /// </summary>
        private List<RowInfo> ReadJSONFileData(QueryServiceInfomation queryService, CustomQueryFilter customFilter, MemoryOptimizationCallback callback, bool isNeedGetAll = false, bool isGetNotYetSyncData = false)
        {
            GetSelectColumn();
            // Trigger data is created only when the trigger needs it. It is then kept across
            // calls, so keys such as importFilePath and syncedFiles build up over a whole folder
            // run.
            if (_isNeedGetTriggerData && _triggerData == null)
            {
                _triggerData = new ExecTriggerData();
                _triggerData.ResponseDatas = new Dictionary<string, object>();
            }
            // Each call builds a fresh ColumnDataManager, and the one left from an earlier call is
            // released first.
            if (_columnDataManager != null)
            {
                ReleaseColumnDataObj();
            }
            // The JSON manager is built from selectColumnNames, not from a DataIndex table as in
            // the CSV path.
            _columnDataManager = new ColumnDataManager(_query, selectColumnNames);

            if (_query.SQLConnectionInfo.IsFolderSync)
            {
                // The folder is scanned only on the first call. Later calls reuse the cached
                // _syncingFiles array until it is set to null again, so the listing, the count log
                // and the synchronized-file log happen once per run.
                if (_syncingFiles == null)
                {
                    string rootPath = "";
                    _syncingFiles = GetAllSourceFilesOnFolder(customFilter, 7, out rootPath);
                    _query.AddLog(LogItem.Info("Found {0} json files in the folder {1}", _syncingFiles.Length, rootPath));

                    //显示已同步的文件列表
                    if (_query.SQLConnectionInfo.GetFilesSynced(_query.Query.Id) != null)
                    {                        
                        foreach (var file in _syncingFiles)
                        {
                            // This only logs and skips nothing. Files already recorded as synced
                            // are listed when neither isNeedGetAll nor a sync-folder trigger
                            // applies.
                            if (!isNeedGetAll && _query.SQLConnectionInfo.ContainsFileSynced(file, _query.Query.Id) && !this.hasTriggerSyncFolder)
                            {
                                _query.AddLog(LogItem.Normal("File {0} is synchronized", file));                                
                            }
                        }
                        
                    }
                }

                // The batch plan in syncFolderInfo is built once, and each call then moves
                // SyncToFiles forward by LimitFile. _syncingFilePath is cleared because batch
                // files are marked synced directly in this branch.
                if (isGetNotYetSyncData && this.hasTriggerSyncFolder)//如果配置过Trigger Sync Folder信息，每次取一批数据
                {
                    _syncingFilePath = null;

                    // syncFolderInfo is null only before the first batch. Building it runs the
                    // trigger once and fixes its file list for the rest of the run.
                    if (this.syncFolderInfo == null)
                    {
                        //未处理、未同步文件的列表
                        var unprocess_notYetSynced_files = new List<string>();

                        //处理还没有同步的文件
                        foreach (var file in _syncingFiles)
                        {                            
                            if (isNeedGetAll || !_query.SQLConnectionInfo.ContainsFileSynced(file, _query.Query.Id))
                            {
                                unprocess_notYetSynced_files.Add(file);
                            }
                        }

                        // The files entry is reset to an empty list before the emptiness check. If
                        // no unsynced file remains and the method returns, the trigger data then
                        // holds an empty list rather than an older one.
                        if (this._triggerData.ResponseDatas.ContainsKey("files"))
                        {
                            this._triggerData.ResponseDatas["files"] = new List<string>();
                        }
                        else
                        {
                            this._triggerData.ResponseDatas.Add("files", new List<string>());
                        }

                        if (unprocess_notYetSynced_files.Count == 0)
                        {
                            //检索完毕，退出
                            return null;
                        }
                                                
                        // customFilter is passed to the trigger, and its Files, AddFileNameField
                        // and LimitFile are read back afterwards, so an instance must exist even
                        // when the caller passed none.
                        if (customFilter == null)
                        {
                            customFilter = new CustomQueryFilter();
                        }

                        // The candidate list reaches the trigger through the files key before
                        // ExecuteSyncFolder runs.
                        if (this._triggerData.ResponseDatas.ContainsKey("files"))
                        {
                            this._triggerData.ResponseDatas["files"] = unprocess_notYetSynced_files;
                        }
                        else
                        {
                            this._triggerData.ResponseDatas.Add("files", unprocess_notYetSynced_files);
                        }

                        _query.Query.Trigger.ExecuteSyncFolder(_query, this, _triggerData, customFilter);
                        // If the trigger chose no files, the run ends with null. syncFolderInfo
                        // stays null, so the next call runs the trigger again.
                        if (customFilter.Files == null || customFilter.Files.Count == 0)
                        {
                            return null;
                        }

                        // After the trigger runs, the files entry holds the final chosen list
                        // instead of the candidates.
                        if (this._triggerData.ResponseDatas.ContainsKey("files"))
                        {
                            this._triggerData.ResponseDatas["files"] = customFilter.Files;
                        }
                        else
                        {
                            this._triggerData.ResponseDatas.Add("files", customFilter.Files);
                        }

                        syncFolderInfo = new CustomQueryFilter();                        
                        syncFolderInfo.Files = customFilter.Files;
                        syncFolderInfo.AddFileNameField = customFilter.AddFileNameField;
                        // A LimitFile of zero or less means one batch holding every chosen file.
                        // For example, 10 chosen files with LimitFile 0 give LimitFile 10.
                        syncFolderInfo.LimitFile = customFilter.LimitFile > 0 ? customFilter.LimitFile : customFilter.Files.Count;
                        _query.AddLog(LogItem.Info("Group {0} json files", syncFolderInfo.LimitFile));
                    }

                    string logText = "Sync from file ";
                    // This value is used only for the log. A start of 0 is shown as 1 and any
                    // other start as is, so with LimitFile 4 the first batch logs 1 to 4 and the
                    // second logs 4 to 8.
                    int curSyncToFilesNum = this.syncFolderInfo.SyncToFiles == 0 ? this.syncFolderInfo.SyncToFiles + 1 :  this.syncFolderInfo.SyncToFiles;
                    logText += curSyncToFilesNum.ToString();

                    List<string> syncingFiles = new List<string>();
                    int from = this.syncFolderInfo.SyncToFiles;
                    // Takes the files from index SyncToFiles up to, but not including, SyncToFiles
                    // plus LimitFile, stopping at the end of the list. For example, 10 files with
                    // LimitFile 4 give batches 0-3, 4-7 and 8-9.
                    for (int i = from;i < from + this.syncFolderInfo.LimitFile; i++)
                    {
                        if (i >= this.syncFolderInfo.Files.Count)
                        {
                            break;
                        }
                        syncingFiles.Add(this.syncFolderInfo.Files[i]);
                    }

                    // SyncToFiles is clamped to the file count. In the example, the third batch
                    // moves it from 8 to 12 and then back to 10. A later call then finds no index
                    // left and collects no files.
                    this.syncFolderInfo.SyncToFiles += this.syncFolderInfo.LimitFile;
                    if (this.syncFolderInfo.SyncToFiles > this.syncFolderInfo.Files.Count)
                    {
                        this.syncFolderInfo.SyncToFiles = this.syncFolderInfo.Files.Count;
                    }
                    logText += string.Format(" to {0}", this.syncFolderInfo.SyncToFiles);
                    _query.AddLog(LogItem.Info(logText));

                    List<string> ftpTempFolders;
                    // Paths are resolved for reading. The FTP temp folders this creates are
                    // deleted in the finally even if the read throws, and such an exception is not
                    // caught in this method.
                    var sourceFiles = GetSourceFileReadPaths(syncingFiles, out ftpTempFolders);

                    List<RowInfo> rowInfos;
                    try
                    {
                        // All files of the batch are read in one call, with no single path or
                        // table name. The file-name flag comes from the trigger's choice rather
                        // than from the connection settings.
                        rowInfos = JsonHelper.ReadData(queryService, _columnDataManager, null, null,
                        _query.SQLConnectionInfo.FileEncoding, _query.InsertAndUpdateInfo.SyncThread,
                        sourceFiles, this.syncFolderInfo.AddFileNameField, callback, ParseJSONData,
                        _query.SQLConnectionInfo.StartRowIndex, _query.SQLConnectionInfo.EndRowIndex, _query.SQLConnectionInfo.JPath, null, false);
                    }
                    finally
                    {
                        DeleteFtpSourceTempFolders(ftpTempFolders);
                    }

                    // Every file in the batch is marked synced once reading returns, including
                    // files that gave no rows. If reading threw, this step is never reached and no
                    // file is marked.
                    foreach (var syncedFile in syncingFiles)
                    {
                        _query.SQLConnectionInfo.AddFileSynced(syncedFile, _query.Query.Id);
                    }

                    // In batch mode, null means either no rows or no files left, and
                    // callback.hasDataSync is not touched.
                    if (rowInfos == null || rowInfos.Count == 0)
                    {
                        return null;
                    }

                    //主要是文本类型的合并一块
                    var groupRowInfos = GroupSqlRowData(rowInfos, 0, this, false);
                    if (groupRowInfos == null)
                    {
                        return null;
                    }
                    return groupRowInfos;
                }

                // The full folder listing is exposed to the trigger before per-file reading
                // starts.
                if (_triggerData != null && _triggerData.ResponseDatas != null)
                {
                    if (_triggerData.ResponseDatas.ContainsKey("syncingFiles"))
                    {
                        _triggerData.ResponseDatas["syncingFiles"] = _syncingFiles;
                    }
                    else
                    {
                        _triggerData.ResponseDatas.Add("syncingFiles", _syncingFiles);
                    }
                }

                // Each call handles at most one file. It returns after the first file that is
                // neither persisted as synced nor already in _syncedFiles. The loop runs to its
                // end only when no such file is left.
                foreach (var file in _syncingFiles)
                {
                    bool blnSkipThis = false;
                    string ftpTempFolder = null;
                    try
                    {
                        // isNeedGetAll ignores the persisted synced list. The in-memory
                        // _syncedFiles set then makes sure each file is returned only once per
                        // run; it also holds the files that failed, not read again in this run.
                        if (!isNeedGetAll && _query.SQLConnectionInfo.ContainsFileSynced(file, _query.Query.Id))
                        {
                            continue;
                        }

                        //Record isNeedGetAll file synced
                        if (_syncedFiles == null)
                        {
                            _syncedFiles = new HashSet<string>();
                        }

                        if (_syncedFiles.Contains(file))
                        {
                            continue;
                        }

                        if (isNeedGetAll)
                        {
                            _syncedFiles.Add(file);
                        }
                                                                        
                        // _syncingFilePath names the file whose synced status is still open, and
                        // the finally block clears it once it marks the file.
                        // _currentSyncingFilePath is set here but not cleared.
                        _syncingFilePath = file;
                        _currentSyncingFilePath = file;                        

                        // importFilePath is overwritten for each file, so the trigger sees the
                        // file currently being read.
                        if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                        {
                            _triggerData.ResponseDatas.Add("importFilePath", file);
                        }
                        else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("importFilePath"))
                        {
                            _triggerData.ResponseDatas["importFilePath"] = file;
                        }

                        _query.AddLog(LogItem.Normal("Read file: {0}", file));
                        string sourceFilePath = GetSourceFileReadPath(file, out ftpTempFolder);
                        // The file is read on its own, with the connection's table name and
                        // without a file-name column.
                        List<RowInfo> rowInfos = JsonHelper.ReadData(queryService, _columnDataManager, sourceFilePath, _query.SQLConnectionInfo.NaturalTableName,
                            _query.SQLConnectionInfo.FileEncoding, _query.InsertAndUpdateInfo.SyncThread, null, false, callback, ParseJSONData,
                            _query.SQLConnectionInfo.StartRowIndex, _query.SQLConnectionInfo.EndRowIndex, 
                            _query.SQLConnectionInfo.JPath, null, false);
                        // A file with no rows counts as finished, and blnSkipThis makes the
                        // finally block mark it synced. With a callback, null together with
                        // hasDataSync = true separates an empty file from the end of the folder,
                        // which returns null with hasDataSync = false.
                        if (rowInfos == null || rowInfos.Count == 0)
                        {
                            blnSkipThis = true;
                            if (callback != null)
                            {
                                callback.hasDataSync = true;
                            }
                            return callback != null ? null : new List<RowInfo>();
                        }

                        //主要是文本类型的合并一块
                        rowInfos = GroupSqlRowData(rowInfos, 0, this, false);
                        // If grouping returns null, the file is also treated as finished and
                        // marked synced, and an empty list is returned.
                        if (rowInfos == null)
                        {
                            blnSkipThis = true;
                            return new List<RowInfo>();
                        }

                        // A file that yields rows is returned without being marked synced here,
                        // and _syncingFilePath still names it. With isNeedGetAll false it is not
                        // in _syncedFiles, so the next call picks it again unless
                        // ContainsFileSynced reports it as synced by then.
                        return rowInfos;
                    }
                    catch (Exception ex)
                    {
                        // A failing file is logged and flagged, added to _syncedFiles so this run
                        // does not try it again, and the loop moves on to the next file. It is not
                        // marked synced persistently because blnSkipThis is still false.
                        _getSyncDataFailed = true;
                        _query.AddLog(LogItem.Error(ex));
                        SetErrorKeyToTriggerData("ErrorGetData");
                        // Only one handler runs, and the catch-all trigger takes precedence over
                        // the data-error trigger.
                        if (this._hasTriggerCatchAllErr)
                        {
                            this.HandleTriggerCatchErr(ex, "GET_SYNC_DATA");
                        }
                        else if (this._hasTriggerCatchDataErr)
                        {
                            this.HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA");
                        }
                        _syncedFiles.Add(file);
                        continue;
                    }
                    finally
                    {
                        // This runs on return as well as on continue, so the temp folder is
                        // removed for every file tried. Marking happens only for files flagged as
                        // finished without rows.
                        DeleteFtpSourceTempFolder(ftpTempFolder);
                        if (blnSkipThis && _syncingFilePath != null)
                        {
                            _query.SQLConnectionInfo.AddFileSynced(_syncingFilePath, _query.Query.Id);
                            if (_triggerData != null && _triggerData.ResponseDatas != null)
                            {
                                // The syncedFiles list is created on first use and then appended
                                // to, so it collects every file marked in this block during the
                                // run.
                                if (!_triggerData.ResponseDatas.ContainsKey("syncedFiles"))
                                {
                                    _triggerData.ResponseDatas.Add("syncedFiles", new List<string>());
                                }
                                ((List<string>)_triggerData.ResponseDatas["syncedFiles"]).Add(_syncingFilePath);
                            }
                            _syncingFilePath = null;
                        }
                    }
                }

                // This is reached only when every file was already synced, already handled in this
                // run, or failed. hasDataSync = false together with null signals that the folder
                // is used up.
                if (callback != null)
                {
                    callback.hasDataSync = false;
                }
                return null;
            }
            else
            {
                //Single file, sync from the beginning
                try
                {
                    // Single-file mode reads the filter's file when that value is not blank.
                    // Otherwise the connection's DatabaseName is used as the path.
                    _currentSyncingFilePath = customFilter != null && !string.IsNullOrWhiteSpace(customFilter.File) ?
                        customFilter.File : _query.SQLConnectionInfo.DatabaseName;

                    if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                    {
                        _triggerData.ResponseDatas.Add("importFilePath", _currentSyncingFilePath);
                    }
                    else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("importFilePath"))
                    {
                        _triggerData.ResponseDatas["importFilePath"] = _currentSyncingFilePath;
                    }

                    _query.AddLog(LogItem.Normal("Read file: {0}", _currentSyncingFilePath));
                    string ftpTempFolder = null;
                    List<RowInfo> rowInfos;
                    try
                    {
                        string sourceFile = GetSourceFileReadPath(_currentSyncingFilePath, out ftpTempFolder);
                        rowInfos = JsonHelper.ReadData(queryService, _columnDataManager, sourceFile,
                            _query.SQLConnectionInfo.NaturalTableName,
                            _query.SQLConnectionInfo.FileEncoding, _query.InsertAndUpdateInfo.SyncThread,
                            null, false, callback, ParseJSONData,
                            _query.SQLConnectionInfo.StartRowIndex, _query.SQLConnectionInfo.EndRowIndex, 
                            _query.SQLConnectionInfo.JPath, null, false);
                    }
                    finally
                    {
                        DeleteFtpSourceTempFolder(ftpTempFolder);
                    }

                    // No rows gives null with a callback and an empty list without one. Unlike
                    // folder mode, hasDataSync is left unchanged.
                    if (rowInfos == null || rowInfos.Count == 0)
                    {
                        return callback != null ? null : new List<RowInfo>();
                    }

                    //主要是文本类型的合并一块
                    var groupRowInfos = GroupSqlRowData(rowInfos, 0, this, false);
                    if (groupRowInfos == null)
                    {
                        return new List<RowInfo>();
                    }
                    return groupRowInfos;
                }
                catch (Exception ex)
                {
                    // Errors are handled the same way as per-file errors in folder mode, but an
                    // empty list is returned instead of moving on.
                    _getSyncDataFailed = true;
                    _query.AddLog(LogItem.Error(ex));
                    SetErrorKeyToTriggerData("ErrorGetData");
                    if (this._hasTriggerCatchAllErr)
                    {
                        this.HandleTriggerCatchErr(ex, "GET_SYNC_DATA");
                    }
                    else if (this._hasTriggerCatchDataErr)
                    {
                        this.HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA");
                    }
                    return new List<RowInfo>();
                }
            }
        }

        /// <summary>
        /// Per-record parser for JsonHelper. It fills one ColumnDataObj per base column in order,
        /// then appends the extra slots. The row has room for columnLength, plus a row-index slot
        /// unless lineIndex is -2, plus a file-name slot when AddFileNameField is set. For example,
        /// 5 base columns, lineIndex 3 and a file name give 7 slots: 0-4 for data, 5 for the row
        /// index and 6 for the file name.
        /// </summary>
        private RowInfo ParseJSONData(JsonHelper.MyDataJson item, ReadExcelProcessInfo processInfo, int lineIndex, ColumnDataManager columnDataManager)
        {
            int columnLength = columnDataManager.BaseColumnData.Length;
            RowInfo rowInfo = new RowInfo(columnLength + ((lineIndex != -2) ? (!processInfo.AddFileNameField ? 1 : 2) : (!processInfo.AddFileNameField ? 0 : 1)));

            short p = 0;
            foreach (var baseCol in columnDataManager.BaseColumnData)
            {
                var c = new ColumnDataObj(baseCol);
                // c.D.MappingColumnIdx links the base column to its mapping entry, and that
                // entry's flags decide how the value is taken and which row flags are raised.
                var crtMappingColumn = _query.MappingInfo.MappingColumnInfos[c.D.MappingColumnIdx];
                try
                {
                    // Custom columns take no value from the record here. For auto-typed columns
                    // the raw JSON value is converted with JsonHelper.ConvertToNetValue, and
                    // otherwise it is stored as read.
                    if (!crtMappingColumn.IsCustomColumn)
                    {
                        c.SQLDataValue = c.D.IsAutoDataType ?
                            JsonHelper.ConvertToNetValue(GetJSONDataValue(item, crtMappingColumn, processInfo)) :
                            GetJSONDataValue(item, crtMappingColumn, processInfo);
                    }

                    if (!crtMappingColumn.IsCustomColumn && c.D.IsInsertNotNullChecked)
                    {
                        // A required column fails on null and on any value whose ToString() is
                        // empty. The throw is caught below, so the row is marked as failed rather
                        // than parsing being stopped.
                        if (c.SQLDataValue == null || c.SQLDataValue.ToString() == "")
                        {
                            throw new Exception(string.Format("Column {0} is required", c.D.SQLColumnName));
                        }
                    }

                    // The row-level flags are raised if at least one column needs a converter, an
                    // insert or an update. The converter flag also requires the mapping to be
                    // checked.
                    if (crtMappingColumn.IsChecked && crtMappingColumn.EnableConverter)
                    {
                        rowInfo.HasColumnConverter = true;
                    }

                    if (c.D.IsInsertChecked)
                    {
                        rowInfo.HasInsertField = true;
                    }

                    if (c.D.IsUpdateChecked)
                    {
                        rowInfo.HasUpdateField = true;
                    }
                }
                catch (Exception ex)
                {
                    // A field error marks the whole row as failed, but parsing goes on so every
                    // bad field is reported. Messages are joined by newlines and use the inner
                    // exception's message when there is one.
                    rowInfo.IsError = true;
                    if (rowInfo.ErrorMsg == null)
                    {
                        rowInfo.ErrorMsg = "Error at field " + crtMappingColumn.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    else
                    {
                        rowInfo.ErrorMsg += "\nError at field " + crtMappingColumn.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    _query.AddLog(LogItem.Error(ex, string.Format("Error at field {0}[{1}]", crtMappingColumn.SelectedFieldItemText, crtMappingColumn.Index)));
                }
                // The column object is stored even when its field failed, so slot positions always
                // line up with BaseColumnData.
                rowInfo.ColumnDatas[p] = c;

                p++;
            }


            // lineIndex -2 means no row-index column, and the slot count computed above leaves no
            // room for one in that case.
            if (lineIndex != -2)
            {
                rowInfo.ColumnDatas[p] = RowInfoHelper.CreateRowIndexColumn(lineIndex);

                p++;
            }

            // The file-name column goes last, after the row index when both are present.
            if (processInfo.AddFileNameField)
            {
                rowInfo.ColumnDatas[p] = RowInfoHelper.CreateFileNameColumn(processInfo.FileName);
            }

            return rowInfo;
        }

        /// <summary>
        /// CSV counterpart of ReadJSONFileData, with the same folder, batch and single-file flow
        /// and the same return rules. Before reading, it builds the column lookup tables that
        /// CSVHelper receives.
        /// </summary>
        private List<RowInfo> ReadCSVFileData(QueryServiceInfomation queryService, CustomQueryFilter customFilter, MemoryOptimizationCallback callback, bool isNeedGetAll = false, bool isGetNotYetSyncData = false)
        {            
            GetSelectColumn();
            Dictionary<int, int> dicMaxLengthCols = null;
            // When Delimiter is 4, a map from DataIndex to the mapping's ByteSize is built and
            // passed to CSVHelper. Otherwise null is passed.
            if (this._query.SQLConnectionInfo.Delimiter == 4)
            {
                dicMaxLengthCols = new Dictionary<int, int>();
            }            
            
            // Each checked, non-custom mapping gets an entry keyed by DataIndex. The entry holds
            // three spellings of its SQL column name: ToUnsignedLowerText, as written, and lower
            // case. The first mapping for a DataIndex wins.
            Dictionary<int, ColumnImportInfo> dicColumnImportInfo = new Dictionary<int, ColumnImportInfo>();            
            foreach (var c in _query.MappingInfo.MappingColumnInfos)
            {
                if (c.IsChecked && !c.IsCustomColumn)
                {
                    // This continue also skips the byte-size step below. That loses nothing,
                    // because the first mapping with this DataIndex already got past that step, so
                    // the key is already in the map.
                    if (dicColumnImportInfo.ContainsKey(c.DataIndex))
                    {
                        continue;
                    }

                    ColumnImportInfo columnInfo = new ColumnImportInfo(
                        new string[]{
                            c.SQLColumnName.ToUnsignedLowerText(),
                            c.SQLColumnName,
                            c.SQLColumnName.ToLower()
                        }
                    );                    
                    dicColumnImportInfo.Add(c.DataIndex, columnInfo);
                }

                // Byte sizes are taken for every non-custom mapping, checked or not, and the first
                // ByteSize seen for a DataIndex is kept.
                if (!c.IsCustomColumn && dicMaxLengthCols != null)
                {
                    if (dicMaxLengthCols.ContainsKey(c.DataIndex))
                    {
                        continue;
                    }
                    dicMaxLengthCols.Add(c.DataIndex, c.ByteSize);
                }
            }

            //保证发送给Server的列名与表一致
            var expectedColMapNames = new Dictionary<string, string>();

            // Keys are the ToUnsignedLowerText form of each required mapping's SQL column name,
            // and values are the name as written. When two names give the same key, the first one
            // is kept.
            var mappingColumns = GetRequiredSourceMappingColumns();
            foreach (var mc in mappingColumns)
            {
                if (!expectedColMapNames.ContainsKey(mc.SQLColumnName.ToUnsignedLowerText()))
                    expectedColMapNames.Add(mc.SQLColumnName.ToUnsignedLowerText(), mc.SQLColumnName);
            }

            if (_isNeedGetTriggerData && _triggerData == null)
            {
                _triggerData = new ExecTriggerData();
                _triggerData.ResponseDatas = new Dictionary<string, object>();
            }

            // create read data helper object            
            if (_columnDataManager != null)
            {
                ReleaseColumnDataObj();
            }           
            // The CSV manager is built from the DataIndex table instead of from selectColumnNames.
            _columnDataManager = new ColumnDataManager(_query, dicColumnImportInfo);

            if (_query.SQLConnectionInfo.IsFolderSync)
            {                
                if (_syncingFiles == null)
                {
                    string rootPath = "";
                    // This is the same one-time folder scan as in the JSON path, called with a
                    // different numeric argument.
                    _syncingFiles = GetAllSourceFilesOnFolder(customFilter, 3, out rootPath);
                    _query.AddLog(LogItem.Info("Found {0} csv files in the folder {1}", _syncingFiles.Length, rootPath));

                    //显示已同步的文件列表
                    if (_query.SQLConnectionInfo.GetFilesSynced(_query.Query.Id) != null)
                    {                        
                        foreach (var file in _syncingFiles)
                        {
                            if (!isNeedGetAll && _query.SQLConnectionInfo.ContainsFileSynced(file, _query.Query.Id) && !this.hasTriggerSyncFolder)
                            {
                                _query.AddLog(LogItem.Normal("File {0} is synchronized", file));                                
                            }
                        }
                        
                    }
                }

                // Batch mode works as in ReadJSONFileData: one trigger run builds syncFolderInfo,
                // then each call reads the next LimitFile files.
                if (isGetNotYetSyncData && this.hasTriggerSyncFolder)//如果配置过Trigger Sync Folder信息，每次取一批数据
                {
                    _syncingFilePath = null;

                    if (this.syncFolderInfo == null)
                    {
                        //未处理、未同步文件的列表
                        var unprocess_notYetSynced_files = new List<string>();

                        //处理还没有同步的文件
                        foreach (var file in _syncingFiles)
                        {
                            if (isNeedGetAll || !_query.SQLConnectionInfo.ContainsFileSynced(file, _query.Query.Id))
                            {
                                unprocess_notYetSynced_files.Add(file);
                            }
                        }

                        // The entry is reset before the emptiness check, so a used-up run leaves
                        // an empty files list for the trigger.
                        if (this._triggerData.ResponseDatas.ContainsKey("files"))
                        {
                            this._triggerData.ResponseDatas["files"] = new List<string>();
                        }
                        else
                        {
                            this._triggerData.ResponseDatas.Add("files", new List<string>());
                        }

                        if (unprocess_notYetSynced_files.Count == 0)
                        {
                            //检索完毕，退出
                            return null;
                        }

                        if (customFilter == null)
                        {
                            customFilter = new CustomQueryFilter();
                        }

                        if (this._triggerData.ResponseDatas.ContainsKey("files"))
                        {
                            this._triggerData.ResponseDatas["files"] = unprocess_notYetSynced_files;
                        }
                        else
                        {
                            this._triggerData.ResponseDatas.Add("files", unprocess_notYetSynced_files);
                        }

                        _query.Query.Trigger.ExecuteSyncFolder(_query, this, _triggerData, customFilter);
                        // No chosen files ends the run with null and leaves syncFolderInfo null.
                        if (customFilter.Files == null || customFilter.Files.Count == 0)
                        {
                            return null;
                        }
                        if (this._triggerData.ResponseDatas.ContainsKey("files"))
                        {
                            this._triggerData.ResponseDatas["files"] = customFilter.Files;
                        }
                        else
                        {
                            this._triggerData.ResponseDatas.Add("files", customFilter.Files);
                        }
                        syncFolderInfo = new CustomQueryFilter();
                        syncFolderInfo.Files = customFilter.Files;
                        syncFolderInfo.AddFileNameField = customFilter.AddFileNameField;
                        // LimitFile defaults to the whole chosen list when it is zero or less.
                        syncFolderInfo.LimitFile = customFilter.LimitFile > 0 ? customFilter.LimitFile : customFilter.Files.Count;
                        _query.AddLog(LogItem.Info("Group {0} csv files", syncFolderInfo.LimitFile));
                    }

                    string logText = "Sync from file ";
                    int curSyncToFilesNum = this.syncFolderInfo.SyncToFiles == 0 ? this.syncFolderInfo.SyncToFiles + 1 : this.syncFolderInfo.SyncToFiles;
                    logText += curSyncToFilesNum.ToString();

                    List<string> syncingFiles = new List<string>();
                    int from = this.syncFolderInfo.SyncToFiles;
                    for (int i = from; i < from + syncFolderInfo.LimitFile; i++)
                    {
                        if (i >= this.syncFolderInfo.Files.Count)
                        {
                            break;
                        }
                        syncingFiles.Add(this.syncFolderInfo.Files[i]);
                    }

                    this.syncFolderInfo.SyncToFiles += this.syncFolderInfo.LimitFile;
                    if (this.syncFolderInfo.SyncToFiles > this.syncFolderInfo.Files.Count)
                    {
                        this.syncFolderInfo.SyncToFiles = this.syncFolderInfo.Files.Count;
                    }                    
                    // This log adds 1 to the end position, so with LimitFile 4 the first batch
                    // logs 1 to 5.
                    logText += string.Format(" to {0}", this.syncFolderInfo.SyncToFiles + 1);
                    _query.AddLog(LogItem.Info(logText));

                    List<string> ftpTempFolders;
                    var sourceFiles = GetSourceFileReadPaths(syncingFiles, out ftpTempFolders);

                    List<RowInfo> rowInfos;
                    try
                    {
                        // All batch files go to CSVHelper in one call. When NoFileHeader is set,
                        // TotalColumn gives the column count, and otherwise -1 is passed.
                        rowInfos = CSVHelper.ReadData(queryService, _columnDataManager, null, null,
                        _query.SQLConnectionInfo.FileEncoding, _query.SQLConnectionInfo.Delimiter,
                        _query.InsertAndUpdateInfo.SyncThread, expectedColMapNames, dicColumnImportInfo, dicMaxLengthCols,
                        sourceFiles, syncFolderInfo.AddFileNameField, callback,
                        ParseCSVData, _query.SQLConnectionInfo.StartRowIndex,
                        _query.SQLConnectionInfo.NoFileHeader ? _query.SQLConnectionInfo.TotalColumn : -1,
                        _query.SQLConnectionInfo.AllowQuote, _query.SQLConnectionInfo.FastRead,
                        _query.SQLConnectionInfo.TotalByteInLine);
                    }
                    finally
                    {
                        DeleteFtpSourceTempFolders(ftpTempFolders);
                    }

                    // Batch files are marked synced after the read, whatever the row count. A read
                    // exception propagates before this point.
                    foreach (var syncedFile in syncingFiles)
                    {
                        _query.SQLConnectionInfo.AddFileSynced(syncedFile, _query.Query.Id);
                    }

                    if (rowInfos == null || rowInfos.Count == 0)
                    {
                        return null;
                    }

                    //主要是文本类型的合并一块
                    var groupRowInfos = GroupSqlRowData(rowInfos, 0, this, false);
                    if (groupRowInfos == null)
                    {
                        return null;
                    }
                    return groupRowInfos;
                }

                if (_triggerData != null && _triggerData.ResponseDatas != null)
                {
                    if (_triggerData.ResponseDatas.ContainsKey("syncingFiles"))
                    {
                        _triggerData.ResponseDatas["syncingFiles"] = _syncingFiles;
                    }
                    else
                    {
                        _triggerData.ResponseDatas.Add("syncingFiles", _syncingFiles);
                    }
                }

                // The per-file loop follows the JSON rules. It skips files that are persisted as
                // synced or already handled in this run, and it returns after the first file it
                // reads.
                foreach (var file in _syncingFiles)
                {
                    bool blnSkipThis = false;
                    string ftpTempFolder = null;
                    try
                    {
                        if (!isNeedGetAll && _query.SQLConnectionInfo.ContainsFileSynced(file, _query.Query.Id))
                        {
                            continue;
                        }

                        //Record isNeedGetAll file synced
                        if (_syncedFiles == null)
                        {
                            _syncedFiles = new HashSet<string>();
                        }

                        if (_syncedFiles.Contains(file))
                        {
                            continue;
                        }

                        if (isNeedGetAll)
                        {
                            _syncedFiles.Add(file);
                        }

                        _syncingFilePath = file;
                        _currentSyncingFilePath = file;                        

                        if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                        {
                            _triggerData.ResponseDatas.Add("importFilePath", file);
                        }
                        else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("importFilePath"))
                        {
                            _triggerData.ResponseDatas["importFilePath"] = file;
                        }

                        _query.AddLog(LogItem.Normal("Read file: {0}", file));
                        string sourceFilePath = GetSourceFileReadPath(file, out ftpTempFolder);
                        // Uses the same CSV settings as the batch read, but for one file, with the
                        // table name and no file-name column.
                        List<RowInfo> rowInfos = CSVHelper.ReadData(queryService, _columnDataManager, sourceFilePath,
                            _query.SQLConnectionInfo.NaturalTableName,
                            _query.SQLConnectionInfo.FileEncoding, _query.SQLConnectionInfo.Delimiter,
                            _query.InsertAndUpdateInfo.SyncThread, expectedColMapNames, dicColumnImportInfo, dicMaxLengthCols,
                            null, false, callback,
                            ParseCSVData, _query.SQLConnectionInfo.StartRowIndex, _query.SQLConnectionInfo.NoFileHeader ? _query.SQLConnectionInfo.TotalColumn : -1,
                            _query.SQLConnectionInfo.AllowQuote, _query.SQLConnectionInfo.FastRead, _query.SQLConnectionInfo.TotalByteInLine);
                        // An empty file is marked synced in the finally block. With a callback,
                        // null plus hasDataSync = true separates it from the end of the folder.
                        if (rowInfos == null || rowInfos.Count == 0)
                        {
                            blnSkipThis = true;
                            if (callback != null)
                            {
                                callback.hasDataSync = true;
                            }
                            return callback != null ? null : new List<RowInfo>();
                        }

                        //主要是文本类型的合并一块
                        rowInfos = GroupSqlRowData(rowInfos, 0, this, false);
                        if (rowInfos == null)
                        {
                            blnSkipThis = true;
                            return new List<RowInfo>();
                        }

                        return rowInfos;
                    }
                    catch (Exception ex)
                    {
                        // A failed file is remembered only in _syncedFiles, so it is skipped for
                        // the rest of the run but not recorded as synced.
                        _getSyncDataFailed = true;
                        _query.AddLog(LogItem.Error(ex));
                        SetErrorKeyToTriggerData("ErrorGetData");
                        if (this._hasTriggerCatchAllErr)
                        {
                            this.HandleTriggerCatchErr(ex, "GET_SYNC_DATA");
                        }
                        else if (this._hasTriggerCatchDataErr)
                        {
                            this.HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA");
                        }
                        _syncedFiles.Add(file);
                        continue;
                    }
                    finally
                    {
                        DeleteFtpSourceTempFolder(ftpTempFolder);
                        // Only files finished without rows are marked here. A file returned with
                        // rows keeps _syncingFilePath set.
                        if (blnSkipThis && _syncingFilePath != null)
                        {
                            _query.SQLConnectionInfo.AddFileSynced(_syncingFilePath, _query.Query.Id);
                            if (_triggerData != null && _triggerData.ResponseDatas != null)
                            {
                                if (!_triggerData.ResponseDatas.ContainsKey("syncedFiles"))
                                {
                                    _triggerData.ResponseDatas.Add("syncedFiles", new List<string>());
                                }
                                ((List<string>)_triggerData.ResponseDatas["syncedFiles"]).Add(_syncingFilePath);
                            }
                            _syncingFilePath = null;
                        }
                    }
                }

                // The folder is used up: null is returned with hasDataSync = false.
                if (callback != null)
                {
                    callback.hasDataSync = false;
                }
                return null;
            }
            else
            {
                //Single file, sync from the beginning
                try
                {
                    _currentSyncingFilePath = customFilter != null && !string.IsNullOrWhiteSpace(customFilter.File) ?
                        customFilter.File : _query.SQLConnectionInfo.DatabaseName;

                    // ResponseDatas is recreated if it is missing, before importFilePath is
                    // written.
                    if (_isNeedGetTriggerData && this._triggerData.ResponseDatas == null)
                    {
                        this._triggerData.ResponseDatas = new Dictionary<string, object>();
                    }

                    if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                    {
                        _triggerData.ResponseDatas.Add("importFilePath", _currentSyncingFilePath);
                    }
                    else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("importFilePath"))
                    {
                        _triggerData.ResponseDatas["importFilePath"] = _currentSyncingFilePath;
                    }

                    _query.AddLog(LogItem.Normal("Read file: {0}", _currentSyncingFilePath));
                    string ftpTempFolder = null;
                    List<RowInfo> rowInfos;
                    try
                    {
                        string sourceFile = GetSourceFileReadPath(_currentSyncingFilePath, out ftpTempFolder);

                        rowInfos = CSVHelper.ReadData(queryService, _columnDataManager, 
                            sourceFile, _query.SQLConnectionInfo.NaturalTableName,
                        _query.SQLConnectionInfo.FileEncoding, _query.SQLConnectionInfo.Delimiter,
                        _query.InsertAndUpdateInfo.SyncThread, expectedColMapNames, dicColumnImportInfo, dicMaxLengthCols,
                        null, false, callback,
                        ParseCSVData, _query.SQLConnectionInfo.StartRowIndex,
                        _query.SQLConnectionInfo.NoFileHeader ? _query.SQLConnectionInfo.TotalColumn : -1,
                        _query.SQLConnectionInfo.AllowQuote, _query.SQLConnectionInfo.FastRead, _query.SQLConnectionInfo.TotalByteInLine);
                    }
                    finally
                    {
                        DeleteFtpSourceTempFolder(ftpTempFolder);
                    }

                    // An empty single file gives null with a callback and an empty list without
                    // one, and hasDataSync is not changed.
                    if (rowInfos == null || rowInfos.Count == 0)
                    {
                        return callback != null ? null : new List<RowInfo>();
                    }

                    //主要是文本类型的合并一块
                    var groupRowInfos = GroupSqlRowData(rowInfos, 0, this, false);
                    if (groupRowInfos == null)
                    {
                        return new List<RowInfo>();
                    }
                    return groupRowInfos;
                }
                catch (Exception ex)
                {
                    // Read and parse errors are logged, flagged and passed to the trigger handler,
                    // and an empty list is returned.
                    _getSyncDataFailed = true;
                    _query.AddLog(LogItem.Error(ex));
                    SetErrorKeyToTriggerData("ErrorGetData");
                    if (this._hasTriggerCatchAllErr)
                    {
                        this.HandleTriggerCatchErr(ex, "GET_SYNC_DATA");
                    }
                    else if (this._hasTriggerCatchDataErr)
                    {
                        this.HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA");
                    }
                    return new List<RowInfo>();
                }
            }
        }
    }
}
