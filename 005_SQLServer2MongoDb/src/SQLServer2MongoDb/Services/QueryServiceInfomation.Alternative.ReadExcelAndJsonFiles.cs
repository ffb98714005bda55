/*
 * Reads Excel and JSON sources for a sync query, either one configured file or every file found in
 * a folder, and turns their rows into grouped RowInfo lists. When the connection is an FTP source,
 * each file is first downloaded into its own folder under a fixed temp root, and that folder is
 * deleted once the read finishes or fails. The read methods build column mappings, replace the
 * shared ColumnDataManager, write file names into trigger response data, and hand ParseExcelData
 * or ParseJSONData to the helper readers as row parsers before grouping the rows. In folder mode
 * each call returns the rows of one file, or one trigger-chosen batch of JSON files, and instance
 * fields such as _syncingFiles, _syncedFiles and syncFolderInfo let repeated calls move on through
 * the folder. Read failures are logged, flagged in _getSyncDataFailed and passed to the trigger
 * error handlers.
 */
using CsvHelper;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.FileIO;
using MySql.Data.MySqlClient;
using ObdeNix.CrossSync.Models;
using Oracle.DataAccess.Client;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Database.Trigger;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Forms;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Returns the path the readers should open. For a non-FTP source it returns the input
        /// unchanged and sets tempFolder to null. For an FTP source it downloads the file into a
        /// new folder and returns the local copy, and the caller must pass tempFolder to
        /// DeleteFtpSourceTempFolder afterwards. If the download throws, this method deletes the
        /// folder itself and rethrows, so the caller never has to clean up after a failed call.
        /// </summary>
        private string GetSourceFileReadPath(string sourceFilePath, out string tempFolder)
        {
            tempFolder = null;
            if (_query.SQLConnectionInfo.IsFTPSource)
            {
                // This root must match the one rebuilt in DeleteFtpSourceTempFolder, which refuses
                // to delete any folder whose parent is not this exact directory.
                var tempRoot = Path.Combine(Path.GetTempPath(), "ObdeNix.CrossSync", "FtpSource");
                // Format "N" gives 32 hex digits with no hyphens, so each call gets its own folder
                // and downloads of files with the same name never overwrite each other.
                tempFolder = Path.Combine(tempRoot, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempFolder);

                var sourceUri = new Uri(BuildFtpSourceUrl(sourceFilePath));
                // The local name comes from the unescaped URL path, so an escape such as %20
                // becomes a space before it is used as a file name.
                var sourceFileName = GetFtpSourceFileName(Uri.UnescapeDataString(sourceUri.AbsolutePath));
                if (string.IsNullOrWhiteSpace(sourceFileName))
                {
                    // This fallback keeps Path.Combine from producing the folder path itself when
                    // no file name can be taken from the URL.
                    sourceFileName = "source";
                }

                var localSourcePath = Path.Combine(tempFolder, sourceFileName);
                // The flag tells the finally block whether the copy finished. The return inside
                // try still runs finally, but with copied set to true the folder and the file in
                // it are kept for the caller.
                var copied = false;
                try
                {
                    // The response, the network stream and the local file are all disposed before
                    // the method returns, so the local file is closed and ready to read.
                    using (var response = (FtpWebResponse)CreateFtpSourceRequest(sourceFilePath, WebRequestMethods.Ftp.DownloadFile).GetResponse())
                    using (var sourceStream = response.GetResponseStream())
                    using (var fileStream = new FileStream(localSourcePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        sourceStream.CopyTo(fileStream);
                    }
                    copied = true;
                    return localSourcePath;
                }
                finally
                {
                    if (!copied)
                    {
                        DeleteFtpSourceTempFolder(tempFolder);
                    }
                }
            }
            return sourceFilePath;
        }

        /// <summary>
        /// Batch form of GetSourceFileReadPath. The returned list lines up by index with the input.
        /// For a non-FTP source the same list instance comes back and tempFolders is empty. If any
        /// download fails, every folder already created in this call is deleted before the
        /// exception leaves. The failing file's folder is already removed inside
        /// GetSourceFileReadPath and was never added here, because the exception is thrown before
        /// the Add.
        /// </summary>
        private List<String> GetSourceFileReadPaths(List<String> sourceFilePaths, out List<String> tempFolders)
        {
            tempFolders = new List<string>();
            if (!_query.SQLConnectionInfo.IsFTPSource)
            {
                return sourceFilePaths;
            }

            var localPaths = new List<string>();
            var completed = false;
            try
            {
                foreach (var sourceFilePath in sourceFilePaths)
                {
                    string tempFolder;
                    localPaths.Add(GetSourceFileReadPath(sourceFilePath, out tempFolder));
                    tempFolders.Add(tempFolder);
                }
                completed = true;
                return localPaths;
            }
            finally
            {
                if (!completed)
                {
                    DeleteFtpSourceTempFolders(tempFolders);
                }
            }
        }

        /// <summary>
        /// A null list is ignored, so callers can pass an out list that was never filled.
        /// </summary>
        private void DeleteFtpSourceTempFolders(IEnumerable<string> tempFolders)
        {
            if (tempFolders == null)
            {
                return;
            }

            foreach (var tempFolder in tempFolders)
            {
                DeleteFtpSourceTempFolder(tempFolder);
            }
        }

        /// <summary>
        /// Deletes a folder only when its direct parent is the FTP temp root, comparing full paths
        /// without regard to case. For example, &lt;temp&gt;\...\FtpSource\&lt;guid&gt; is deleted,
        /// while a deeper path or a folder elsewhere is left alone. Null, blank or missing folders
        /// are ignored. IO and access errors are logged rather than thrown, so calls from finally
        /// blocks do not replace the exception already being handled.
        /// </summary>
        private void DeleteFtpSourceTempFolder(string tempFolder)
        {
            if (string.IsNullOrWhiteSpace(tempFolder) || !Directory.Exists(tempFolder))
            {
                return;
            }

            var tempRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "ObdeNix.CrossSync", "FtpSource"));
            // GetFullPath normalizes relative segments and separators, so the parent comparison
            // below checks the real location and not the spelling of the path.
            var fullTempFolder = Path.GetFullPath(tempFolder);
            if (!string.Equals(Path.GetDirectoryName(fullTempFolder), tempRoot, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                Directory.Delete(fullTempFolder, true);
            }
            catch (IOException ex)
            {
                _query.AddLog(LogItem.Error(ex.Message));
            }
            catch (UnauthorizedAccessException ex)
            {
                _query.AddLog(LogItem.Error(ex.Message));
            }
        }

        /// <summary>
        /// Reads Excel rows for the query. In folder mode it returns the rows of the next file that
        /// still needs reading, and null once none is left. In single-file mode it reads the
        /// filter's file, or the connection's DatabaseName when the filter gives no file. An empty
        /// list means a read error or no data without a callback.
        /// </summary>
        private List<RowInfo> ReadExcelFileData(QueryServiceInfomation queryService, CustomQueryFilter customFilter, MemoryOptimizationCallback callback, bool isNeedGetAll = false)
        {
            GetSelectColumn();

            // Keyed by DataIndex, so only the first checked, non-custom mapping for each index is
            // kept. Each entry carries three spellings of the column name: the ToUnsignedLowerText
            // form, the exact name and the lower-case name.
            Dictionary<int, ColumnImportInfo> mappingColumns = new Dictionary<int, ColumnImportInfo>();
            foreach (var mappingColumnInfo in _query.MappingInfo.MappingColumnInfos)
            {
                if (mappingColumnInfo.IsChecked && !mappingColumnInfo.IsCustomColumn && !mappingColumns.ContainsKey(mappingColumnInfo.DataIndex))
                {
                    ColumnImportInfo columnImportInf = new ColumnImportInfo(new string[] {
                        Util.Util.ToUnsignedLowerText(mappingColumnInfo.SQLColumnName),
                        mappingColumnInfo.SQLColumnName,
                        mappingColumnInfo.SQLColumnName.ToLower()
                    });
                    mappingColumns.Add(mappingColumnInfo.DataIndex, columnImportInf);
                }
            }
            Dictionary<int, ExcelColumnIndex> keyColumns = new Dictionary<int, ExcelColumnIndex>();
            foreach (var keyCl in _query.InsertAndUpdateInfo.KeyColumnSelecteds)
            {
                // A key column is found by matching the selected key's Text to the display text of
                // a checked mapping. Keys with no match or with a custom mapping are dropped, and
                // only the first key per DataIndex is kept.
                MappingColumnInfo mappingColumnInfo = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == keyCl.Text);
                if (mappingColumnInfo != null && !mappingColumnInfo.IsCustomColumn && !keyColumns.ContainsKey(mappingColumnInfo.DataIndex))
                {
                    keyColumns.Add(mappingColumnInfo.DataIndex, new ExcelColumnIndex
                    {
                        Key = Util.Util.ToUnsignedLowerText(mappingColumnInfo.SQLColumnName),
                        Name = mappingColumnInfo.SQLColumnName
                    });
                }
            }
            // The trigger branches below only check _isNeedGetTriggerData before using
            // _triggerData.ResponseDatas, so they depend on this object being created here first.
            if (_isNeedGetTriggerData && _triggerData == null)
            {
                _triggerData = new ExecTriggerData();
                _triggerData.ResponseDatas = new Dictionary<string, object>();
            }

            // The earlier manager is released before a new one is built from this call's mappings,
            // so each read starts from fresh column data.
            if (_columnDataManager != null)
            {
                ReleaseColumnDataObj();
            }
            _columnDataManager = new ColumnDataManager(_query, mappingColumns);
            if (_query.SQLConnectionInfo.IsFolderSync)
            {
                // The folder is listed once and cached in _syncingFiles, so later calls walk the
                // same list.
                if (_syncingFiles == null)
                {
                    string folder = "";
                    _syncingFiles = GetAllSourceFilesOnFolder(customFilter, 2, out folder);
                    _query.AddLog(LogItem.Info("Found {0} excel files in the folder {1}", _syncingFiles.Length, folder));

                    // Only logs the files already recorded as synced. The loop below is what
                    // actually skips them.
                    if (_query.SQLConnectionInfo.GetFilesSynced(_query.Query.Id) != null)
                    {
                        foreach (var syncingFilePath in _syncingFiles)
                        {
                            if (!isNeedGetAll && _query.SQLConnectionInfo.ContainsFileSynced(syncingFilePath, _query.Query.Id))
                            {
                                _query.AddLog(LogItem.Normal("File {0} is synchronized", syncingFilePath));
                            }
                        }
                    }
                }
                // Publishes the whole file list to the trigger under "syncingFiles", replacing any
                // list left by an earlier call.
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
                // At most one file is read per call: the first that is not skipped and does not
                // throw decides the result. A file that throws is skipped and the loop moves on to
                // the next one.
                foreach (var path in _syncingFiles)
                {
                    bool isImportFileOK = false;
                    string tempFolderToCleanup = null;
                    try
                    {
                        // In normal mode, files already recorded in the connection's synced store
                        // are skipped.
                        if (!isNeedGetAll && _query.SQLConnectionInfo.ContainsFileSynced(path, _query.Query.Id))
                        {
                            continue;
                        }
                        // With isNeedGetAll the synced store is ignored, and _syncedFiles instead
                        // remembers the files handed out by earlier calls. Each file is then read
                        // once per run even though it may be in the store.
                        if (isNeedGetAll && _syncedFiles == null)
                        {
                            _syncedFiles = new HashSet<string>();
                        }
                        if (isNeedGetAll && _syncedFiles.Contains(path))
                        {
                            continue;
                        }
                        if (isNeedGetAll)
                        {
                            _syncedFiles.Add(path);
                        }
                        // _syncingFilePath is what the finally block records as synced and then
                        // clears, while _currentSyncingFilePath keeps naming the file being
                        // processed.
                        _syncingFilePath = path;
                        _currentSyncingFilePath = path;
                        if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                        {
                            _triggerData.ResponseDatas.Add("importFilePath", path);
                        }
                        else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("importFilePath"))
                        {
                            _triggerData.ResponseDatas["importFilePath"] = path;
                        }

                        if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("sheet"))
                        {
                            _triggerData.ResponseDatas.Add("sheet", _query.SQLConnectionInfo.NaturalTableName);
                        }
                        else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("sheet"))
                        {
                            _triggerData.ResponseDatas["sheet"] = _query.SQLConnectionInfo.NaturalTableName;
                        }

                        _query.AddLog(LogItem.Normal("Read file: {0}", path));
                        // Assigned through the out parameter before the read, so the finally block
                        // can delete the FTP copy even if ReadExcel throws.
                        var sourceFilePath = GetSourceFileReadPath(path, out tempFolderToCleanup);
                        // When the file has no header row, TotalColumn is passed as the column
                        // count. Otherwise -1 is passed in that position.
                        var data = ExcelHelper.ReadExcel(queryService, _columnDataManager, sourceFilePath,
                        _query.SQLConnectionInfo.NaturalTableName, _query.SQLConnectionInfo.FileEncoding, keyColumns, mappingColumns, callback, ParseExcelData, _query.SQLConnectionInfo.StartRowIndex,
                        _query.SQLConnectionInfo.EndRowIndex, _query.SQLConnectionInfo.NoFileHeader ? _query.SQLConnectionInfo.TotalColumn : -1, _query.SQLConnectionInfo.AutoFindColumn,
                        _query.SQLConnectionInfo.UseOleDB);
                        // An empty file counts as imported, so the finally block records it as
                        // synced. With a callback, hasDataSync is set to true and null is
                        // returned; without one, an empty list is returned.
                        if (data == null || data.Count == 0)
                        {
                            isImportFileOK = true;
                            if (callback != null)
                            {
                                callback.hasDataSync = true;
                            }
                            return callback != null ? null : new List<RowInfo>();
                        }
                        // Grouping that yields null also counts as imported and returns an empty
                        // list.
                        data = GroupSqlRowData(data, 0, this, false);
                        if (data == null)
                        {
                            isImportFileOK = true;
                            return new List<RowInfo>();
                        }
                        // Here isImportFileOK stays false, so the finally block does not record
                        // this file and _syncingFilePath still holds its path after the return.
                        return data;
                    }
                    catch (Exception ex)
                    {
                        // The file is not recorded as synced. The catch-all trigger handler takes
                        // priority over the data-error handler, and only one of them runs.
                        _getSyncDataFailed = true;
                        _query.AddLog(LogItem.Error(ex));
                        SetErrorKeyToTriggerData("ErrorGetData");
                        if (_hasTriggerCatchAllErr)
                        {
                            HandleTriggerCatchErr(ex, "GET_SYNC_DATA");
                        }
                        else if (_hasTriggerCatchDataErr)
                        {
                            HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA");
                        }
                        continue;
                    }
                    finally
                    {
                        // The local copy is removed before the synced bookkeeping, on every exit
                        // from the iteration, including continue and return.
                        DeleteFtpSourceTempFolder(tempFolderToCleanup);

                        if (isImportFileOK && _syncingFilePath != null)
                        {
                            // Saves the file in the connection's synced store for this query id
                            // and appends it to the trigger's "syncedFiles" list, creating the
                            // list the first time.
                            _query.SQLConnectionInfo.AddFileSynced(_syncingFilePath, _query.Query.Id);
                            if (_triggerData != null && _triggerData.ResponseDatas != null)
                            {
                                if (!_triggerData.ResponseDatas.ContainsKey("syncedFiles"))
                                {
                                    _triggerData.ResponseDatas.Add("syncedFiles", new List<string>());
                                }
                                (_triggerData.ResponseDatas["syncedFiles"] as List<string>).Add(_syncingFilePath);
                            }
                            _syncingFilePath = null;
                        }
                    }
                }
                // Reached when every file was skipped or failed, including an empty folder.
                // Callers see hasDataSync set to false and a null result.
                if (callback != null)
                {
                    callback.hasDataSync = false;
                }
                return null;
            }
            else
            {
                try
                {
                    // In single-file mode, DatabaseName serves as the file path unless the filter
                    // names a file.
                    _currentSyncingFilePath = ((customFilter != null && !string.IsNullOrWhiteSpace(customFilter.File)) ? customFilter.File : _query.SQLConnectionInfo.DatabaseName);
                    
                    if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                    {
                        _triggerData.ResponseDatas.Add("importFilePath", _currentSyncingFilePath);
                    }
                    else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("importFilePath"))
                    {
                        _triggerData.ResponseDatas["importFilePath"] = _currentSyncingFilePath;
                    }

                    if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("sheet"))
                    {
                        _triggerData.ResponseDatas.Add("sheet", _query.SQLConnectionInfo.NaturalTableName);
                    }
                    else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("sheet"))
                    {
                        _triggerData.ResponseDatas["sheet"] = _query.SQLConnectionInfo.NaturalTableName;
                    }

                    _query.AddLog(LogItem.Normal("Read file: {0}", _currentSyncingFilePath));
                    // The inner try and finally delete the FTP copy before the outer catch runs,
                    // so a failed read never leaves a temp folder behind.
                    string tempFolderToCleanup = null;
                    List<RowInfo> dataSelect;
                    try
                    {
                        var sourceFilePath = GetSourceFileReadPath(_currentSyncingFilePath, out tempFolderToCleanup);
                        dataSelect = ExcelHelper.ReadExcel(queryService, _columnDataManager, sourceFilePath,
                        _query.SQLConnectionInfo.NaturalTableName, _query.SQLConnectionInfo.FileEncoding, keyColumns, mappingColumns, callback, ParseExcelData, _query.SQLConnectionInfo.StartRowIndex,
                        _query.SQLConnectionInfo.EndRowIndex, _query.SQLConnectionInfo.NoFileHeader ? _query.SQLConnectionInfo.TotalColumn : -1, _query.SQLConnectionInfo.AutoFindColumn,
                        _query.SQLConnectionInfo.UseOleDB);
                    }
                    finally
                    {
                        DeleteFtpSourceTempFolder(tempFolderToCleanup);
                    }
                    // Unlike folder mode, nothing is recorded as synced here and hasDataSync is
                    // not changed.
                    if (dataSelect == null || dataSelect.Count == 0)
                    {
                        return callback != null ? null : new List<RowInfo>();
                    }
                    dataSelect = GroupSqlRowData(dataSelect, 0, this, false);
                    if (dataSelect == null)
                    {
                        return new List<RowInfo>();
                    }
                    return dataSelect;
                }
                catch (Exception ex)
                {
                    _getSyncDataFailed = true;
                    _query.AddLog(LogItem.Error(ex));
                    SetErrorKeyToTriggerData("ErrorGetData");

                    if (_hasTriggerCatchAllErr)
                    {
                        HandleTriggerCatchErr(ex, "GET_SYNC_DATA");
                    }
                    else if (_hasTriggerCatchDataErr)
                    {
                        HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA");
                    }
                    // Errors in single-file mode return an empty list, never null, even when a
                    // callback is given.
                    return new List<RowInfo>();
                }
            }
        }

        /// <summary>
        /// Reads JSON rows in the same ways as ReadExcelFileData and writes no "sheet" key. It adds
        /// one more path: when isGetNotYetSyncData is set and a sync-folder trigger exists, the
        /// trigger chooses the files, and each call reads the next batch of up to LimitFile of
        /// them.
        /// </summary>
        private List<RowInfo> ReadJSONFileData(QueryServiceInfomation queryService, CustomQueryFilter customFilter, 
            MemoryOptimizationCallback callback, bool isNeedGetAll = false, 
            bool isGetNotYetSyncData = false)
        {
            GetSelectColumn();

            if (_isNeedGetTriggerData && _triggerData == null)
            {
                _triggerData = new ExecTriggerData();
                _triggerData.ResponseDatas = new Dictionary<string, object>();
            }
            if (_columnDataManager != null)
            {
                ReleaseColumnDataObj();
            }
            // The manager is built from selectColumnNames instead of a mapping dictionary, because
            // JSON fields are matched by name.
            _columnDataManager = new ColumnDataManager(_query, selectColumnNames);
            if (_query.SQLConnectionInfo.IsFolderSync)
            {
                if (_syncingFiles == null)
                {
                    string folder = "";
                    _syncingFiles = GetAllSourceFilesOnFolder(customFilter, 7, out folder);
                    _query.AddLog(LogItem.Info("Found {0} json files in the folder {1}", _syncingFiles.Length, folder));

                    if (_query.SQLConnectionInfo.GetFilesSynced(_query.Query.Id) != null)
                    {
                        foreach (var syncingFilePath in _syncingFiles)
                        {
                            // The "is synchronized" log is left out when a sync-folder trigger
                            // will choose the files.
                            if (!isNeedGetAll && _query.SQLConnectionInfo.ContainsFileSynced(syncingFilePath, _query.Query.Id) && !hasTriggerSyncFolder)
                            {
                                _query.AddLog(LogItem.Normal("File {0} is synchronized", syncingFilePath));
                            }
                        }
                    }
                }
                // use trigger sync folder
                if (isGetNotYetSyncData && hasTriggerSyncFolder)
                {
                    _syncingFilePath = null;
                    if (syncFolderInfo == null)
                    {
                        // Candidates are all files when isNeedGetAll is set, otherwise the files
                        // not yet in the synced store.
                        List<string> notSyncedFiles = new List<string>();
                        foreach (var syncingFilePath in _syncingFiles)
                        {
                            if (isNeedGetAll || !_query.SQLConnectionInfo.ContainsFileSynced(syncingFilePath, _query.Query.Id))
                            {
                                notSyncedFiles.Add(syncingFilePath);
                            }
                        }
                        // "files" is reset to an empty list first, so an early return below never
                        // leaves an older list in the trigger data.
                        if (_triggerData.ResponseDatas.ContainsKey("files"))
                        {
                            _triggerData.ResponseDatas["files"] = new List<string>();
                        }
                        else
                        {
                            _triggerData.ResponseDatas.Add("files", new List<string>());
                        }
                        // Do not execute trigger sync folder
                        if (notSyncedFiles.Count == 0)
                        {
                            // Returns before syncFolderInfo is set, so the next call checks the
                            // folder and may run the trigger again.
                            return null;
                        }
                        if (customFilter == null)
                        {
                            // The trigger fills Files, AddFileNameField and LimitFile on this
                            // filter, so it must not be null.
                            customFilter = new CustomQueryFilter();
                        }
                        if (_triggerData.ResponseDatas.ContainsKey("files"))
                        {
                            _triggerData.ResponseDatas["files"] = notSyncedFiles;
                        }
                        else
                        {
                            _triggerData.ResponseDatas.Add("files", notSyncedFiles);
                        }

                        _query.Query.Trigger.ExecuteSyncFolder(_query, this, _triggerData, customFilter);
                        
                        // When the trigger picks no files, syncFolderInfo stays null and the
                        // trigger runs again on the next call.
                        if (customFilter.Files == null || customFilter.Files.Count == 0)
                        {
                            return null;
                        }

                        if (_triggerData.ResponseDatas.ContainsKey("files"))
                        {
                            _triggerData.ResponseDatas["files"] = customFilter.Files;
                        }
                        else
                        {
                            _triggerData.ResponseDatas.Add("files", customFilter.Files);
                        }

                        // Only these three values are copied from the trigger's filter.
                        // SyncToFiles on the new object is the cursor that the code below moves
                        // forward.
                        syncFolderInfo = new CustomQueryFilter();
                        syncFolderInfo.Files = customFilter.Files;
                        syncFolderInfo.AddFileNameField = customFilter.AddFileNameField;
                        syncFolderInfo.LimitFile = customFilter.LimitFile;

                        _query.AddLog(LogItem.Info("Group {0} json files", syncFolderInfo.LimitFile));
                    }
                    string msg = "Sync from file ";
                    // The log shows 1 when the cursor is 0, and otherwise the cursor itself.
                    // Example with 25 files and LimitFile 10: calls log "1 to 10", "10 to 20" and
                    // "20 to 25", reading files 0–9, 10–19 and 20–24.
                    int msgFrom = syncFolderInfo.SyncToFiles == 0 ? syncFolderInfo.SyncToFiles + 1 : syncFolderInfo.SyncToFiles;
                    msg += msgFrom.ToString();
                    List<string> syncingFiles = new List<string>();
                    int end = syncFolderInfo.SyncToFiles;
                    // Takes files from the cursor up to LimitFile of them, stopping at the end of
                    // the list. After the last batch the cursor equals Files.Count, so later calls
                    // get an empty batch. With LimitFile 0 the batch is always empty and the
                    // cursor never moves.
                    for (int i = end; i < end + syncFolderInfo.LimitFile; i++)
                    {
                        if (i >= syncFolderInfo.Files.Count)
                        {
                            break;
                        }
                        syncingFiles.Add(syncFolderInfo.Files[i]);
                    }
                    syncFolderInfo.SyncToFiles += syncFolderInfo.LimitFile;
                    // Clamps the cursor: in the example, 20 + 10 = 30 becomes 25.
                    if (syncFolderInfo.SyncToFiles > syncFolderInfo.Files.Count)
                    {
                        syncFolderInfo.SyncToFiles = syncFolderInfo.Files.Count;
                    }

                    // Get sync data and update log
                    msg += string.Format(" to {0}", syncFolderInfo.SyncToFiles);
                    _query.AddLog(LogItem.Info(msg));
                    List<string> tempFoldersToCleanup;
                    // Downloads the whole batch when the source is FTP. Every temp folder is
                    // removed in the finally block, whether ReadData succeeds or throws.
                    var sourceFilePaths = GetSourceFileReadPaths(syncingFiles, out tempFoldersToCleanup);
                    List<RowInfo> dataSelect;
                    try
                    {
                        // In batch mode the single path and table name are null, and the file list
                        // and AddFileNameField from the trigger are passed instead.
                        dataSelect = JsonHelper.ReadData(queryService, _columnDataManager, null,
                        null, _query.SQLConnectionInfo.FileEncoding, _query.InsertAndUpdateInfo.SyncThread, sourceFilePaths, syncFolderInfo.AddFileNameField, callback,
                        ParseJSONData, _query.SQLConnectionInfo.StartRowIndex,
                        _query.SQLConnectionInfo.EndRowIndex,
                        _query.SQLConnectionInfo.JPath);
                    }
                    finally
                    {
                        DeleteFtpSourceTempFolders(tempFoldersToCleanup);
                    }

                    // Every file in the batch is recorded as synced after a successful read, even
                    // when it gave no rows. This path has no catch, so a read error leaves the
                    // method before any file is recorded.
                    foreach (var syncingFile in syncingFiles)
                    {
                        _query.SQLConnectionInfo.AddFileSynced(syncingFile, _query.Query.Id);
                    }
                    // The batch path returns null rather than an empty list when there are no rows
                    // or grouping gives null.
                    if (dataSelect == null || dataSelect.Count == 0)
                    {
                        return null;
                    }
                    dataSelect = GroupSqlRowData(dataSelect, 0, this, false);
                    if (dataSelect == null)
                    {
                        return null;
                    }
                    return dataSelect;
                }

                // From here on the per-file folder loop matches the Excel version: one file per
                // call, the same skip rules, the same synced bookkeeping and the same error
                // routing.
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
                foreach (var path in _syncingFiles)
                {
                    bool isImportFileOK = false;
                    string tempFolderToCleanup = null;
                    try
                    {
                        if (!isNeedGetAll && _query.SQLConnectionInfo.ContainsFileSynced(path, _query.Query.Id))
                        {
                            continue;
                        }
                        if (isNeedGetAll && _syncedFiles == null)
                        {
                            _syncedFiles = new HashSet<string>();
                        }
                        if (isNeedGetAll && _syncedFiles.Contains(path))
                        {
                            continue;
                        }
                        if (isNeedGetAll)
                        {
                            _syncedFiles.Add(path);
                        }
                        _syncingFilePath = path;
                        _currentSyncingFilePath = path;

                        if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                        {
                            _triggerData.ResponseDatas.Add("importFilePath", path);
                        }
                        else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("importFilePath"))
                        {
                            _triggerData.ResponseDatas["importFilePath"] = path;
                        }
                        _query.AddLog(LogItem.Normal("Read file: {0}", path));
                        var sourceFilePath = GetSourceFileReadPath(path, out tempFolderToCleanup);
                        var data = JsonHelper.ReadData(queryService, _columnDataManager, sourceFilePath,
                        _query.SQLConnectionInfo.NaturalTableName, _query.SQLConnectionInfo.FileEncoding, _query.InsertAndUpdateInfo.SyncThread, null, false, callback,
                        ParseJSONData, _query.SQLConnectionInfo.StartRowIndex,
                        _query.SQLConnectionInfo.EndRowIndex,
                        _query.SQLConnectionInfo.JPath);
                        if (data == null || data.Count == 0)
                        {
                            // An empty JSON file counts as imported and is recorded as synced in
                            // the finally block, as in the Excel loop.
                            isImportFileOK = true;
                            if (callback != null)
                            {
                                callback.hasDataSync = true;
                            }
                            return callback != null ? null : new List<RowInfo>();
                        }
                        data = GroupSqlRowData(data, 0, this, false);
                        if (data == null)
                        {
                            isImportFileOK = true;
                            return new List<RowInfo>();
                        }
                        return data;
                    }
                    catch (Exception ex)
                    {
                        _getSyncDataFailed = true;
                        _query.AddLog(LogItem.Error(ex));
                        SetErrorKeyToTriggerData("ErrorGetData");
                        if (_hasTriggerCatchAllErr)
                        {
                            HandleTriggerCatchErr(ex, "GET_SYNC_DATA");
                        }
                        else if (_hasTriggerCatchDataErr)
                        {
                            HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA");
                        }
                        continue;
                    }
                    finally
                    {
                        DeleteFtpSourceTempFolder(tempFolderToCleanup);

                        if (isImportFileOK && _syncingFilePath != null)
                        {
                            _query.SQLConnectionInfo.AddFileSynced(_syncingFilePath, _query.Query.Id);
                            if (_triggerData != null && _triggerData.ResponseDatas != null)
                            {
                                if (!_triggerData.ResponseDatas.ContainsKey("syncedFiles"))
                                {
                                    _triggerData.ResponseDatas.Add("syncedFiles", new List<string>());
                                }
                                (_triggerData.ResponseDatas["syncedFiles"] as List<string>).Add(_syncingFilePath);
                            }

                            _syncingFilePath = null;
                        }
                    }
                }
                if (callback != null)
                {
                    callback.hasDataSync = false;
                }
                return null;
            }
            else
            {
                try
                {
                    // In single-file mode the filter's File wins over DatabaseName. Nothing is
                    // recorded as synced on this path.
                    _currentSyncingFilePath = ((customFilter != null && !string.IsNullOrWhiteSpace(customFilter.File)) ? customFilter.File : _query.SQLConnectionInfo.DatabaseName);

                    if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                    {
                        _triggerData.ResponseDatas.Add("importFilePath", _currentSyncingFilePath);
                    }
                    else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("importFilePath"))
                    {
                        _triggerData.ResponseDatas["importFilePath"] = _currentSyncingFilePath;
                    }
                    _query.AddLog(LogItem.Normal("Read file: {0}", _currentSyncingFilePath));
                    string tempFolderToCleanup = null;
                    List<RowInfo> dataSelect;
                    try
                    {
                        var sourceFilePath = GetSourceFileReadPath(_currentSyncingFilePath, out tempFolderToCleanup);
                        dataSelect = JsonHelper.ReadData(queryService, _columnDataManager, sourceFilePath,
                        _query.SQLConnectionInfo.NaturalTableName, _query.SQLConnectionInfo.FileEncoding, _query.InsertAndUpdateInfo.SyncThread, null, false, callback,
                        ParseJSONData, _query.SQLConnectionInfo.StartRowIndex,
                        _query.SQLConnectionInfo.EndRowIndex,
                        _query.SQLConnectionInfo.JPath);
                    }
                    finally
                    {
                        DeleteFtpSourceTempFolder(tempFolderToCleanup);
                    }
                    if (dataSelect == null || dataSelect.Count == 0)
                    {
                        return callback != null ? null : new List<RowInfo>();
                    }
                    dataSelect = GroupSqlRowData(dataSelect, 0, this, false);
                    if (dataSelect == null)
                    {
                        return new List<RowInfo>();
                    }
                    return dataSelect;
                }
                catch (Exception ex)
                {
                    _getSyncDataFailed = true;
                    _query.AddLog(LogItem.Error(ex));
                    SetErrorKeyToTriggerData("ErrorGetData");

                    if (_hasTriggerCatchAllErr)
                    {
                        HandleTriggerCatchErr(ex, "GET_SYNC_DATA");
                    }
                    else if (_hasTriggerCatchDataErr)
                    {
                        HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA");
                    }

                    // Errors here return an empty list, the same as the Excel single-file path.
                    return new List<RowInfo>();
                }
            }
        }

        /// <summary>
        /// Builds one RowInfo from an Excel row: one slot per base column plus a final slot for the
        /// line index. Each column copies its template ColumnDataObj. Non-custom columns get their
        /// value from the row, and custom columns are left as copied. A failing field marks the row
        /// as an error and appends its message, but the remaining fields are still processed, and
        /// the column is stored in its slot anyway.
        /// </summary>
        private RowInfo ParseExcelData(ExcelRow row, ReadExcelProcessInfo processInfo, int lineIndex, ColumnDataManager columnDataManager)
        {
            // The +1 reserves the last slot for the row-index column added after the loop.
            RowInfo rowInfo = new RowInfo(columnDataManager.BaseColumnData.Length + 1);
            short index = 0;
            foreach (var colDataObj in columnDataManager.BaseColumnData)
            {
                ColumnDataObj colData = new ColumnDataObj(colDataObj);
                // MappingColumnIdx is a position in MappingColumnInfos, so the template and the
                // mapping list must stay in step.
                MappingColumnInfo mappingColumnInfo = _query.MappingInfo.MappingColumnInfos[colData.D.MappingColumnIdx];
                try
                {
                    if (!mappingColumnInfo.IsCustomColumn)
                    {
                        // When the column's data type is automatic, the raw cell value goes
                        // through JsonHelper.ConvertToNetValue. Otherwise the value is stored as
                        // read.
                        colData.SQLDataValue = colData.D.IsAutoDataType ? JsonHelper.ConvertToNetValue(GetExcelDataValue(row, mappingColumnInfo, processInfo)) : 
                            GetExcelDataValue(row, mappingColumnInfo, processInfo);
                    }
                    if (!mappingColumnInfo.IsCustomColumn && colData.D.IsInsertNotNullChecked)
                    {
                        // A value counts as missing when it is null or its string form is empty.
                        // Throwing here sends the field into the catch below, so the row is marked
                        // as an error.
                        if (colData.SQLDataValue == null || colData.SQLDataValue.ToString() == "")
                        {
                            throw new Exception(string.Format("Column {0} is required", colData.D.SQLColumnName));
                        }
                    }
                    // These flags are set row by row, so the callers can tell whether any column
                    // of the row needs conversion, insertion or update.
                    if (mappingColumnInfo.IsChecked && mappingColumnInfo.EnableConverter)
                    {
                        rowInfo.HasColumnConverter = true;
                    }
                    if (colData.D.IsInsertChecked)
                    {
                        rowInfo.HasInsertField = true;
                    }
                    if (colData.D.IsUpdateChecked)
                    {
                        rowInfo.HasUpdateField = true;
                    }
                }
                catch (Exception ex)
                {
                    rowInfo.IsError = true;
                    if (rowInfo.ErrorMsg == null)
                    {
                        // The inner exception's message is used when there is one. Several failing
                        // fields are joined with newlines into one message, for example "Error at
                        // field A: ...\nError at field B: ...".
                        rowInfo.ErrorMsg = "Error at field " + mappingColumnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    else
                    {
                        rowInfo.ErrorMsg += "\nError at field " + mappingColumnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    _query.AddLog(LogItem.Error(ex, string.Format("Error at field {0}[{1}]", mappingColumnInfo.SelectedFieldItemText, mappingColumnInfo.Index)));
                }

                rowInfo.ColumnDatas[index] = colData;

                index++;
            }
            // Stores lineIndex in the reserved last slot. Here index equals BaseColumnData.Length
            // after the loop.
            rowInfo.ColumnDatas[index] = RowInfoHelper.CreateRowIndexColumn(lineIndex);
            return rowInfo;
        }
    }
}
