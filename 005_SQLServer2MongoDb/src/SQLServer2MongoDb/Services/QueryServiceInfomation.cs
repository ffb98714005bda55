/*
 * Runs one configured sync job: it reads the rows a source has not yet synced, converts each and
 * saves it into the destination (a database, an API, or a CSV, JSON or Excel export file), then
 * logs counts and sets the status. A background scheduler thread (AutoRun, then Proc, then Sleep)
 * calls Run whenever the schedule matches, and callers can also call Run directly. Run resets the
 * per-run fields, opens the destination and hands off to FastExport or SyncRows. SyncRows loops
 * over pages or files and passes each row to SyncRow. The run flags are written under _lockCS, and
 * clearing _isRunning is what ends every reading loop.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using static SQLServer2MongoDb.Util.CSharpScriptEngine;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SQLServer2MongoDb.Base.Enum;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// The job's view model; every method reads settings from it and writes the log, the status
        /// text and the order value through it.
        /// </summary>
        private QueryViewModel _query;

        public Dictionary<string, object> QueryVars = new Dictionary<string, object>();

        /// <summary>
        /// Cleared to stop a run; Run, SyncRows, SyncRow and Sleep poll it, and it is written under
        /// _lockCS.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// True only while a Run call is inside; a second Run call sees it and returns after one
        /// log line.
        /// </summary>
        private bool _isSyncing = false;
        /// <summary>
        /// Guards _isRunning, _isSyncing and _isStartRunThread so that checking and setting them
        /// happens as one step.
        /// </summary>
        private Object _lockCS = new object();
        private Object _lockMultiThread = new Object();

        private RowInfo _parentSQLData;
        /// <summary>
        /// The scheduler thread running Proc; AutoRun replaces it when asked to update.
        /// </summary>
        private Thread _runThread;
        /// <summary>
        /// True while the scheduler should keep looping; StopAutoRun clears it, and Sleep returns
        /// false at its next half-second check after a run ends.
        /// </summary>
        private bool _isStartRunThread;
        /// <summary>
        /// Init fills this with the mapped field names, and "rowData", whose {placeholders} appear
        /// in the insert log template; _logUpdatedFields does the same for the update template.
        /// </summary>
        private List<string> _logInsertedFields = new List<string>();
        private List<string> _logUpdatedFields = new List<string>();
        private Guid _oneToManySubQueryId = Guid.Empty;
        /// <summary>
        /// A new Guid for each Run.
        /// </summary>
        private Guid _runSessionId = Guid.Empty;
        private Dictionary<string, Guid> _columnSessionIdDict = new Dictionary<string, Guid>();
        private Dictionary<string, List<RowInfo>> _columnSQLDataDict = new Dictionary<string, List<RowInfo>>();
        private RowInfo _lastRunSubQueryData = null;
        private object _lastRunSubQueryDyData = null;

        private SortedSet<string> selectColumnNames;

        // Sync from file
        private string _syncingFilePath;
        /// <summary>
        /// _syncedFiles is set to null at the start of each run, so SyncRows' `?.Add` records
        /// nothing unless a reader has created the set.
        /// </summary>
        private string[] _syncingFiles;
        private HashSet<string> _syncedFiles = new HashSet<string>();
        /// <summary>
        /// The folder file the last read came from; _syncingFilePath is the file whose rows
        /// SyncRows still has to record as synced, and it is cleared once recorded.
        /// </summary>
        private string _currentSyncingFilePath;
        /// <summary>
        /// Opened once per Run and closed and nulled in Run's finally.
        /// </summary>
        private DestDataServer _destDataServer;

        public MongoDbCollection _mongoDbCollection;

        private ExecTriggerData _triggerData;
        /// <summary>
        /// These trigger flags are refreshed at the start of each run from IsNeedGetTriggerData.
        /// </summary>
        private bool _isNeedGetTriggerData = true;
        private bool _hasTriggerEachItem;
        private bool _hasTriggerBeforeEachItem;
        private bool _hasTriggerCatchDataErr;
        private bool _hasTriggerCatchAllErr;

        /// <summary>
        /// A read failure; Run's catch treats any other exception as a save failure. Either one, or
        /// _syncDataFailed, makes the final status "Sync failed".
        /// </summary>
        private bool _getSyncDataFailed;
        private bool _syncDataFailed;
        public bool RunTriggerFailed;

        private bool isNeedStorageAllData;
        /// <summary>
        /// Allocated only when the triggers need every row; otherwise it stays null and is passed
        /// to the triggers as null.
        /// </summary>
        private List<SimpleColumnData[]> storageTriggerAllData;
        private bool hasTriggerSyncFolder;
        private bool hasTriggerBeforeExport;
        /// <summary>
        /// The files a "sync folder" trigger chose; SyncRows keeps reading while SyncToFiles is
        /// below Files.Count.
        /// </summary>
        private CustomQueryFilter syncFolderInfo;

        /// <summary>
        /// Per-run totals, reset to 0 by Run (the initial 1 of syncCount holds only before the
        /// first run). SyncRow increments them with Interlocked because rows can be saved on
        /// several threads.
        /// </summary>
        private int totalRowNeedSync;
        private int insertSuccessCount;
        private int updateSuccessCount;
        private int insertErrorCount;
        private int updateErrorCount;
        private int uknowErrorCount;
        private int syncCount = 1;

        /// <summary>
        /// The MongoDB blocks: rows queued by SaveToMongoMultiple, saved together by SyncRows after
        /// each read and then cleared.
        /// </summary>
        private List<UpdateOneModel<BsonDocument>> _saveRows = new List<UpdateOneModel<BsonDocument>>(100);
        private List<BsonDocument> _saveBatchs = new List<BsonDocument>(100);
        private ExtParam _extParam;

        private Thread _updateSyncCountThread;
        private bool _isStartThreadUpdateSyncCount;

        private ColumnDataManager _columnDataManager;
        /// <summary>
        /// The order value of the last row queued in _saveRows; it reaches LastOrderValue only when
        /// that block is saved.
        /// </summary>
        private object _lastOrderMultipleValue;
        private string _fastExportFilePath;

        public QueryViewModel QueryV
        {
            get { return _query; }
        }

        public bool IsRunning
        {
            get { return _isRunning; }
        }

        /// <summary>
        /// Init runs here, so the log field lists exist before any run.
        /// </summary>
        public QueryServiceInfomation(QueryViewModel query)
        {
            _query = query;

            Init();
        }

        /// <summary>
        /// Rebuilds both log field lists from the current templates; each list is cleared first, so
        /// calling Init again does not append duplicates. For example, an InsertedLog of "Added
        /// {Name} {rowData}" with a checked column whose field is Name gives ["Name", "rowData"].
        /// </summary>
        public void Init()
        {
            _logInsertedFields.Clear();
            foreach (var c in _query.MappingInfo.MappingColumnInfos)
            {
                if (c.IsChecked && _query.InsertAndUpdateInfo.InsertedLog.Contains("{" + c.SelectedFieldItemText + "}"))
                {
                    _logInsertedFields.Add(c.SelectedFieldItemText);
                }
            }
            // "rowData" is added once, unless a checked field with that name already put it in the
            // list.
            if (!_logInsertedFields.Contains("rowData") && _query.InsertAndUpdateInfo.InsertedLog.Contains("{rowData}"))
            {
                _logInsertedFields.Add("rowData");
            }

            _logUpdatedFields.Clear();
            foreach (var c in _query.MappingInfo.MappingColumnInfos)
            {
                if (c.IsChecked && _query.InsertAndUpdateInfo.UpdatedLog.Contains("{" + c.SelectedFieldItemText + "}"))
                {
                    _logUpdatedFields.Add(c.SelectedFieldItemText);
                }
            }
            if (!_logUpdatedFields.Contains("rowData") && _query.InsertAndUpdateInfo.UpdatedLog.Contains("{rowData}"))
            {
                _logUpdatedFields.Add("rowData");
            }
        }

        /// <summary>
        /// Stop run thread
        /// </summary>
        public void StopAutoRun()
        {
            lock (_lockCS)
            {
                _isStartRunThread = false;
            }
        }

        /// <summary>
        /// Only a main query with an enabled schedule gets a scheduler. With update false, a
        /// scheduler that is already running is left in place; with update true, it is replaced.
        /// runOnStart is passed on to Proc.
        /// </summary>
        public void AutoRun(bool update, bool runOnStart = false)
        {
            if (_query.Query.QueryType != QueryTypeEnum.Main || !_query.Query.Schedule.Enable) return;

            if (!update && _isStartRunThread)
            {
                return;
            }

            // The old scheduler thread is aborted before the new one starts.
            if (_runThread != null && _runThread.IsAlive)
            {
                _runThread.Abort();
            }
            lock (_lockCS)
            {
                // Set before the thread starts, so the new thread's Sleep sees true.
                _isStartRunThread = true;
            }
            _runThread = new Thread(() =>
            {
                Proc(runOnStart);
            });
            // A background thread does not keep the process alive after the app's other threads
            // end.
            _runThread.IsBackground = true;
            _runThread.Start();
        }

        /// <summary>
        /// The scheduler loop. Each pass checks the schedule: on a match it runs the job and moves
        /// the next process time, and otherwise it only moves the time. Then Sleep decides whether
        /// to loop again. The thread ends when Sleep returns false.
        /// </summary>
        private void Proc(bool runOnStart)
        {
            var isRunOnStart = runOnStart;
            _query.UpdateQueryStatusText(0);
            while (true)
            {
                // Captured before the match test, so that a failure in this pass can restore it at
                // the end of the catch block.
                var currentProcessTime = _query.Query.Schedule.GetNextProcessTime(_query.Query.Id);
                if (_query.Query.Schedule.IsMatch(_query.Query.Id))
                {
                    try
                    {
                        var nextProcessTime = _query.Query.Schedule.GetNextProcessTime(_query.Query.Id);
                        _query.Query.Schedule.CalcToDayNextProcessTime(_query.Query.Id);
                        // With SkipNextSyncTime, the first match after a run-on-start is not run:
                        // only the next time is moved and saved. `continue` goes straight back to
                        // the match test without Sleep.
                        if (_query.Query.Schedule.SkipNextSyncTime && isRunOnStart)
                        {
                            isRunOnStart = false;
                            _query.UpdateNextProcessTime();
                            AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                            continue;
                        }
                        if (_query.IsNeedCheckLastChangeScheduleTime == true)
                        {
                            // A match within 5 seconds of a schedule change is skipped the same
                            // way. For example, a change at 10:00:00 and a match at 10:00:03 give
                            // 3 < 5, so nothing runs.
                            var theTime = (DateTime.Now - _query.LastChangeScheduleTime.Value).TotalSeconds;
                            if (theTime < 5)
                            {
                                isRunOnStart = false;
                                _query.IsNeedCheckLastChangeScheduleTime = false;
                                _query.UpdateNextProcessTime();
                                AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                                continue;
                            }
                        }
                        // After the first match, whether it ran or not, runOnStart no longer
                        // applies.
                        if (isRunOnStart) isRunOnStart = false;

                        if (_query.IsNeedCheckLastChangeScheduleTime == true)
                            _query.IsNeedCheckLastChangeScheduleTime = false;

                        _query.SetIsSyncing(true);
                        _query.UpdateQueryStatusText("Check sync data...", false, false);
                        // Run logs its own errors; this catch only makes sure the next process
                        // time is moved even if Run throws, and the finally clears the syncing
                        // flag in every case.
                        try
                        {
                            _query.AddLog(LogItem.Info("Run with schedule at {0:yyyy-MM-dd HH:mm:ss}", nextProcessTime));
                            Run(false, false, null);

                            _query.UpdateNextProcessTime();
                        }
                        catch
                        {
                            _query.UpdateNextProcessTime();
                        }
                        finally
                        {
                            _query.SetIsSyncing(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error in the schedule handling itself is logged, and the next time is
                        // put back to the value captured at the start of the pass.
                        _query.AddLog(LogItem.Error(ex));
                        if (isRunOnStart) isRunOnStart = false;
                        _query.Query.Schedule.SetNextProcessTime(currentProcessTime, _query.Query.Id);
                    }
                }
                else
                {
                    // No match: the next time shown is refreshed and nothing runs.
                    if (isRunOnStart) isRunOnStart = false;
                    _query.UpdateNextProcessTime();
                }
                // Sleep returns false when the app is closing or the scheduler was stopped.
                if (!Sleep())
                {
                    break;
                }
            }
            // Cleared on exit, so a later AutoRun(false) starts a new thread instead of returning
            // early.
            lock (_lockCS)
            {
                _isStartRunThread = false;
            }
            _query.UpdateQueryStatusText(string.Empty, false, false);
        }

        /// <summary>
        /// One run of the job, from run now, the HTTP API, trigger scripts and the schedule (Proc).
        /// A second call while a run is on only logs. The run: the before hooks (the MongoDB script,
        /// start triggers), the destination opened once (DestDataServer), then the rows not yet
        /// synced read (GetDataNotYetSync) and each converted (ExecuteRowBefore) and saved, insert
        /// or update by key as SaveToDestDataServer decides (or queued in blocks of NumDataSave for
        /// a MongoDB destination), the order value moving with each saved row. With memory
        /// optimization the readers hand the rows to a callback one by one; otherwise each read is
        /// a list, saved on SyncThread threads when that is more than one. Reading goes on while
        /// there is more: the next file of a folder, or, with a row limit, the rows past the order
        /// value. Then the export file of a CSV/JSON/Excel destination, data integrity, the after
        /// hooks, the counts, the status and the queries set to run after this one. Stop, ForceStop
        /// and app closing end the reading. Errors go to the query's log, never out of here.
        /// </summary>
        public void Run(bool isRunByUser, bool isRunByApi, CustomQueryFilter customFilter)
        {
            // The check and the set happen under one lock, so two callers cannot both start a run.
            lock (_lockCS)
            {
                if (_isSyncing)
                {
                    _query.AddLog(LogItem.Info("Query is running!"));
                    return;
                }
                _isSyncing = true;
                _isRunning = true;
            }
            bool hasTriggerBeforeSyncing = false, hasTriggerAfterSyncing = false, hasTriggerStartQuery = false, hasTriggerFinish = false, hasGetConnectionString = false;
            bool isFailed = false;
            try
            {
                // The same instance serves every run, so each per-run field is reset here before
                // anything reads it.
                _query.ForceStop = false;
                ResetAllSubQueryData();
                _runSessionId = Guid.NewGuid();
                _getSyncDataFailed = _syncDataFailed = RunTriggerFailed = false;
                totalRowNeedSync = insertSuccessCount = updateSuccessCount = insertErrorCount = updateErrorCount = uknowErrorCount = syncCount = 0;
                _syncingFiles = null;
                _syncedFiles = null;
                syncFolderInfo = null;
                _syncingFilePath = _currentSyncingFilePath = _fastExportFilePath = null;
                _saveRows.Clear();
                _saveBatchs.Clear();
                _lastOrderMultipleValue = null;
                _extParam = null;
                // A caller's filter goes into the trigger data; otherwise ResponseDatas is still
                // created so SyncRows can add "syncedFiles" to it.
                _triggerData = customFilter != null ? new ExecTriggerData(customFilter) : new ExecTriggerData { ResponseDatas = new Dictionary<string, object>() };
                // One call reports which triggers the job has; the last two outputs are discarded.
                _isNeedGetTriggerData = _query.Query.Trigger.IsNeedGetTriggerData(out isNeedStorageAllData, out _hasTriggerEachItem, out _hasTriggerBeforeEachItem,
                    out hasTriggerBeforeSyncing, out hasTriggerAfterSyncing, out hasTriggerStartQuery, out _hasTriggerCatchDataErr, out _hasTriggerCatchAllErr,
                    out hasTriggerFinish, out hasGetConnectionString, out hasTriggerSyncFolder, out hasTriggerBeforeExport, out _, out _);
                storageTriggerAllData = isNeedStorageAllData ? new List<SimpleColumnData[]>() : null;

                _query.AddLog(LogItem.SeparatorColor());
                _query.AddLog(LogItem.Info(isRunByApi ? "Start sync by API" : isRunByUser ? "Start sync by user" : "Start sync"));
                SetSyncingAllSubQuery(true);
                _query.Query.ExecuteScript.ExecuteBefore(_query);
                if (hasTriggerStartQuery)
                {
                    _query.Query.Trigger.ExecuteBefore(_query, this, _triggerData, ref customFilter);
                }
                // The start trigger can stop the run by clearing _isRunning; the return still
                // passes through finally, which logs "Sync stopped".
                if (!_isRunning) return;

                _query.UpdateQueryStatusText("Connect destination...");
                _destDataServer = new DestDataServer(_query);
                _mongoDbCollection = _destDataServer._mongoDbCollection;
                // Called again after each read in SyncRows, so the parameters follow the progress
                // of the run.
                UpdateExtParam(customFilter);
                if (hasGetConnectionString)
                {
                    GetSrcConnectionString();
                    GetDestConnectionString();
                }
                // Stopped in finally, even when the run throws.
                StartThreadUpdateSyncCount();

                var dest = _query.MongoDBConnectionInfo;
                // For example, a MongoDB source to a CSV destination with FastExport set takes
                // FastExport, while SQL Server to CSV goes through SyncRows and then
                // ExportDestinationFile.
                bool isFastExport = dest.ServerType == (int)ServerTypeEnum.CSV && dest.FastExport && (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB || _query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle);
                if (isFastExport)
                {
                    FastExport(customFilter);
                    _triggerData.ExportFilePath = _fastExportFilePath;
                }
                else
                {
                    SyncRows(customFilter, hasTriggerBeforeSyncing);
                }

                // Skipped when the run was stopped during syncing.
                if (hasTriggerAfterSyncing && _isRunning)
                {
                    _query.Query.Trigger.ExecuteAfterSyncing(_query, this, _triggerData, storageTriggerAllData, customFilter);
                }

                // Rows queued for an export file are written even after a stop: the order value
                // already moved past them.
                if (!isFastExport && (dest.ServerType == (int)ServerTypeEnum.CSV || dest.ServerType == (int)ServerTypeEnum.JSON || dest.ServerType == (int)ServerTypeEnum.Excel))
                {
                    ExportDestinationFile(customFilter);
                }

                // GetDeleteSQLDataValue reads the source's keys from files and SQL Server, MySQL and
                // Oracle tables, not from MongoDB or an API.
                int sourceType = _query.SQLConnectionInfo.ServerType;
                // Data integrity runs only if the run was not stopped, reading did not fail, and
                // the job's keys are not custom.
                if (_isRunning && !_getSyncDataFailed && _query.Query.DataIntegrity.Enable && !_query.InsertAndUpdateInfo.UseCustomKey
                    && sourceType != (int)ServerTypeEnum.MongoDB && sourceType != (int)ServerTypeEnum.API)
                {
                    List<Dictionary<string, object>> sqlDataValues = null;
                    if (!_query.SQLConnectionInfo.IsFolderSync)
                    {
                        // The source's key values, keyed as GetDataIntegrity keys the destination's.
                        var keyColumns = new Dictionary<string, object>();
                        foreach (var key in _query.InsertAndUpdateInfo.KeyColumnSelecteds)
                        {
                            var column = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == key.Text);
                            if (column != null && !keyColumns.ContainsKey(column.SQLColumnName)) keyColumns.Add(column.SQLColumnName, null);
                        }
                        // With no checked mapped key column, or with a folder source, null goes to
                        // RunDataIntegrity.
                        if (keyColumns.Count > 0) sqlDataValues = GetDeleteSQLDataValue(keyColumns, customFilter);
                    }
                    RunDataIntegrity(ref _destDataServer, sqlDataValues, customFilter);
                }
            }
            catch (Exception ex)
            {
                // A read failure has already set _getSyncDataFailed. Any other exception is
                // treated as a save failure and passed to the catch-error triggers under
                // "SAVE_TO_DEST_SVR"; an error inside those triggers is only logged.
                isFailed = true;
                _query.AddLog(LogItem.Error(ex));
                if (!_getSyncDataFailed)
                {
                    _syncDataFailed = true;
                    try
                    {
                        HandleTriggerCatchErr(ex, "SAVE_TO_DEST_SVR");
                    }
                    catch (Exception triggerEx)
                    {
                        _query.AddLog(LogItem.Error(triggerEx));
                    }
                }
            }
            finally
            {
                StopThreadUpdateSyncCount();
                // The status prefers stopped over failed: an unstopped run with one insert error
                // ends as "Sync failed".
                isFailed = isFailed || _getSyncDataFailed || _syncDataFailed;
                bool isStopped = !_isRunning || _query.ForceStop || SQLServer2MongoDb.Base.Global.IsAppClosing;
                _query.AddLog(LogItem.Normal(isStopped ? "Sync stopped:" : "Sync done:"));
                _query.AddLog(LogItem.NorTimeNormal("Insert success: \t{0} items", insertSuccessCount));
                _query.AddLog(LogItem.NorTimeNormal("Update success: \t{0} items", updateSuccessCount));
                // The three error lines are logged only when at least one error was counted.
                if (insertErrorCount + updateErrorCount + uknowErrorCount > 0)
                {
                    _query.AddLog(LogItem.NorTimeError("Insert error: \t{0} items", insertErrorCount));
                    _query.AddLog(LogItem.NorTimeError("Update error: \t{0} items", updateErrorCount));
                    _query.AddLog(LogItem.NorTimeError("Other error: \t{0} items", uknowErrorCount));
                }
                try
                {
                    // The finish triggers and the after script run for a failed run too, but not
                    // for a stopped one.
                    if (!isStopped)
                    {
                        if (hasTriggerFinish)
                        {
                            _query.Query.Trigger.ExecuteAfter(_query, this, _triggerData, storageTriggerAllData, customFilter);
                        }
                        _query.Query.ExecuteScript.ExecuteAfter(_query);
                    }
                }
                catch (Exception ex)
                {
                    isFailed = true;
                    _query.AddLog(LogItem.Error(ex));
                }
                // Close errors are swallowed so that the rest of the cleanup still runs.
                if (_destDataServer != null)
                {
                    try
                    {
                        _destDataServer.Close();
                    }
                    catch { }
                }
                _destDataServer = null;
                _mongoDbCollection = null;
                try
                {
                    SetSyncingAllSubQuery(false);
                    AppSetting.Instance.SaveDetailQuery(_query.Query.Id);
                    DeleteGPCFiles();
                    // The queries set to follow run only after an unstopped run, and only when the
                    // layout view model exists.
                    if (!isStopped && SQLServer2MongoDb.Base.Global.LayoutViewModel != null)
                    {
                        RunQueryAfter();
                        RunGroupQueryAfter();
                    }
                }
                catch (Exception ex)
                {
                    _query.AddLog(LogItem.Error(ex));
                }
                storageTriggerAllData = null;
                CollectMemory();
                // The flags are cleared last, so a new Run can start only after cleanup and saving
                // have finished.
                lock (_lockCS)
                {
                    _isRunning = false;
                    _isSyncing = false;
                }
                _query.UpdateQueryStatusText(isStopped ? "Sync stopped" : isFailed ? "Sync failed" : "Sync done", true, true);
            }
        }

        /// <summary>
        /// Reads and saves until the source has nothing more for this run (see Run). A folder
        /// file whose rows were all handled is recorded as synced here; the readers record the
        /// empty ones.
        /// </summary>
        private void SyncRows(CustomQueryFilter customFilter, bool hasTriggerBeforeSyncing)
        {
            var source = _query.SQLConnectionInfo;
            var dest = _query.MongoDBConnectionInfo;
            bool hasDataIntegrity = _query.Query.DataIntegrity.Enable;
            // With memory optimization, "before syncing" runs once, at the first callback that has
            // data; without it, it runs for each page.
            bool isBeforeSyncingDone = !hasTriggerBeforeSyncing;
            // Queuing into MongoDB blocks replaces saving row by row, and it also rules out
            // parallel saves.
            bool useMongoMultiple = dest.ServerType == (int)ServerTypeEnum.MongoDB && _query.InsertAndUpdateInfo.NumDataSave > 1;
            MemoryOptimizationCallback callback = null;
            if (_query.InsertAndUpdateInfo.EnableMemoryOptimization)
            {
                callback = new MemoryOptimizationCallback();
                // The return value tells the reader whether to go on, so a stop ends the reading.
                callback.beforeSync = (isStart, hasData) =>
                {
                    if (hasData && !isBeforeSyncingDone)
                    {
                        isBeforeSyncingDone = true;
                        _query.Query.Trigger.ExecuteBeforeSyncing(_query, this, _triggerData, null, customFilter);
                    }
                    callback.HasCallBeforeSync = true;
                    return _isRunning;
                };
                // The folder readers may call these from several threads at once.
                callback.syncItem = row => { lock (callback) SyncRow(row, useMongoMultiple); };
                callback.releaseItem = row => { lock (callback) ReleaseRowInfo(row); };
                // In streaming mode the rows are counted here, from what the reader reports,
                // rather than from a returned list.
                callback.afterSync = count =>
                {
                    totalRowNeedSync += count;
                    AddTotalItemToTriggerData((uint)totalRowNeedSync);
                };
            }
            else
            {
                // Parallel saves happen only for these destination types and only with more than
                // one thread; file destinations are always saved on one thread.
                _destDataServer.IsMultiThread = _query.InsertAndUpdateInfo.SyncThread > 1 && !useMongoMultiple
                    && (dest.ServerType == (int)ServerTypeEnum.SQLServer || dest.ServerType == (int)ServerTypeEnum.MySQL || dest.ServerType == (int)ServerTypeEnum.MongoDB || dest.ServerType == (int)ServerTypeEnum.API);
            }
            bool isFileSource = source.ServerType == (int)ServerTypeEnum.CSV || source.ServerType == (int)ServerTypeEnum.JSON || source.ServerType == (int)ServerTypeEnum.Excel;
            // Paging by order value: only for a non-file source with a positive row limit and an
            // order column. For example, LimitedData 1000 reads up to 1000 rows past
            // LastOrderValue on each pass.
            bool hasLimit = !isFileSource && source.LimitedData.HasValue && source.LimitedData.Value > 0 && !_query.InsertAndUpdateInfo.IsNoneOrderColumn;
            while (_isRunning)
            {
                // Both values are captured to tell later whether this pass made progress.
                object lastOrderValue = _query.LastOrderValue;
                int lastSyncCount = syncCount;
                // The reader sets hasDataSync when it has more to hand over.
                if (callback != null) callback.hasDataSync = false;
                _query.UpdateQueryStatusText("Check sync data...");
                var rows = GetDataNotYetSync(customFilter, hasDataIntegrity, isNeedStorageAllData, callback);
                // The file just read is not read again in this run, even when synced files are not saved.
                if (source.IsFolderSync && _currentSyncingFilePath != null) _syncedFiles?.Add(_currentSyncingFilePath);
                UpdateExtParam(customFilter);
                if (rows != null && rows.Count > 0)
                {
                    totalRowNeedSync += rows.Count;
                    AddTotalItemToTriggerData((uint)totalRowNeedSync);
                    _query.AddLog(LogItem.Info("Syncing {0} items...", rows.Count));
                    // "Before syncing" (after each page) gets each page's rows, and may change them.
                    if (hasTriggerBeforeSyncing)
                    {
                        _query.Query.Trigger.ExecuteBeforeSyncing(_query, this, _triggerData, rows, customFilter);
                    }
                    if (_destDataServer.IsMultiThread)
                    {
                        // state.Stop ends the loop early once the run has been stopped.
                        Parallel.ForEach(rows, new ParallelOptions { MaxDegreeOfParallelism = _query.InsertAndUpdateInfo.SyncThread }, (row, state) =>
                        {
                            if (!_isRunning) state.Stop();
                            else SyncRow(row, false);
                        });
                        // The saves on several threads leave the order value to this point: the
                        // last row read (a page "before syncing" emptied moves nothing).
                        if (_isRunning && rows.Count > 0 && _query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn)
                        {
                            var beforeOrderValue = _query.LastOrderValue;
                            _query.LastOrderValue = rows[rows.Count - 1].GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                            FixLastOrderDateValue(beforeOrderValue);
                        }
                    }
                    else
                    {
                        foreach (var row in rows)
                        {
                            if (!_isRunning) break;
                            SyncRow(row, useMongoMultiple);
                        }
                    }
                    // Column data is released only after every row of the page has been handled.
                    foreach (var row in rows)
                    {
                        if (row.ColumnDatas != null) ReleaseRowInfo(row);
                    }
                }
                // What a MongoDB destination still holds in its blocks is saved before the next
                // page is read from the order value that this moves.
                if (_saveBatchs.Count > 0)
                {
                    SaveToMultiDataToMongoSync(_destDataServer);
                }
                if (_saveRows.Count > 0)
                {
                    // The block's last order value becomes LastOrderValue just before the block is
                    // saved.
                    if (_lastOrderMultipleValue != null)
                    {
                        var beforeOrderValue = _query.LastOrderValue;
                        _query.LastOrderValue = _lastOrderMultipleValue;
                        FixLastOrderDateValue(beforeOrderValue);
                        _lastOrderMultipleValue = null;
                    }
                    _destDataServer._mongoDbCollection.SaveMultiple(_saveRows, _query);
                    // Every row in a block is counted as an insert.
                    insertSuccessCount += _saveRows.Count;
                    _query.AddLog(LogItem.Success("Save success " + _saveRows.Count + " items"));
                    _saveRows.Clear();
                }
                // Without rows the file named here failed to read (the readers record the empty
                // ones): it is left to a later run.
                if (_isRunning && rows != null && _syncingFilePath != null && source.IsFolderSync)
                {
                    source.AddFileSynced(_syncingFilePath, _query.Query.Id);
                    // The list is created on first use and collects every file recorded in this
                    // run.
                    if (!_triggerData.ResponseDatas.ContainsKey("syncedFiles")) _triggerData.ResponseDatas.Add("syncedFiles", new List<string>());
                    ((List<string>)_triggerData.ResponseDatas["syncedFiles"]).Add(_syncingFilePath);
                    _syncingFilePath = null;
                }
                // Progress, including the order value, is saved after each pass.
                AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                // The files a "sync folder" trigger chose (syncFolderInfo) are read in groups until
                // none is left.
                bool hasMore = syncFolderInfo != null ? syncFolderInfo.SyncToFiles < syncFolderInfo.Files.Count
                    : callback != null ? callback.hasDataSync : (source.IsFolderSync && isFileSource && rows != null);
                if (!hasMore && hasLimit)
                {
                    // A limited read continues only if this pass handed rows to SyncRow and the
                    // order value moved. For example, from 500 to 1500 it reads again; if the
                    // value stays at 1500, the loop ends rather than rereading the same page.
                    hasMore = syncCount > lastSyncCount && !Equals(_query.LastOrderValue, lastOrderValue);
                }
                if (!hasMore) break;
            }
        }

        /// <summary>
        /// Converts and saves one row and counts the outcome. A failure is logged and counted and
        /// the run goes on, unless ForceStop is set. Stop, ForceStop and app closing stop the run
        /// (the readers then end at the next row).
        /// </summary>
        private void SyncRow(RowInfo row, bool useMongoMultiple)
        {
            // The stop flags are checked for every row, so a stop takes effect within one row.
            if (_query.ForceStop || SQLServer2MongoDb.Base.Global.IsAppClosing)
            {
                lock (_lockCS) _isRunning = false;
            }
            if (!_isRunning) return;
            // The row is counted before it is converted, so SyncRows sees progress even when the
            // save fails.
            Interlocked.Increment(ref syncCount);
            try
            {
                if (_destDataServer.IsMultiThread) ExecuteRowBeforeAsync(row);
                else ExecuteRowBefore(row);
                if (useMongoMultiple)
                {
                    // A queued row is counted later, when its block is saved, so it skips the
                    // switch below.
                    SaveToMongoMultiple(row, _destDataServer);
                    return;
                }
                switch (SaveToDestDataServer(row, _destDataServer))
                {
                    case SaveStatusEnum.Insert: Interlocked.Increment(ref insertSuccessCount); break;
                    case SaveStatusEnum.Update: Interlocked.Increment(ref updateSuccessCount); break;
                    case SaveStatusEnum.InsertError: Interlocked.Increment(ref insertErrorCount); _syncDataFailed = true; break;
                    case SaveStatusEnum.UpdateError: Interlocked.Increment(ref updateErrorCount); _syncDataFailed = true; break;
                    case SaveStatusEnum.Error: Interlocked.Increment(ref uknowErrorCount); _syncDataFailed = true; break;
                }
            }
            catch (Exception ex)
            {
                _syncDataFailed = true;
                Interlocked.Increment(ref uknowErrorCount);
                _query.AddLog(LogItem.Error(ex));
                // Only ForceStop ends the run on an exception; any other error is logged and
                // counted, and the next row follows.
                if (_query.ForceStop)
                {
                    lock (_lockCS) _isRunning = false;
                }
            }
        }

        /// <summary>
        /// Writes the rows queued for a CSV, JSON or Excel destination to its file (after the
        /// before-export triggers), sends it on where the destination says, and puts its path in
        /// the trigger data ([exportFilePath]). The triggers leave their choice in the filter: the
        /// rows grouped (ExportData, or by the Key field with NameFormat naming each group's file,
        /// or BySheet one Excel sheet each), or for JSON the object or the export format to write.
        /// </summary>
        private void ExportDestinationFile(CustomQueryFilter customFilter)
        {
            var dest = _query.MongoDBConnectionInfo;
            // An empty filter is used when none was given, so the triggers have one to fill in.
            var filter = customFilter ?? new CustomQueryFilter();
            if (hasTriggerBeforeExport)
            {
                _query.Query.Trigger.ExecuteBeforeExport(_query, this, _triggerData, storageTriggerAllData, filter);
            }
            Action<LogTypeEnum, string> log = (type, msg) => _query.AddLog(LogItem.Log(msg, type));
            string root = dest.CreateExportPath();
            string fileName = dest.GetExportFileName();
            // A template path, when set, is used instead of ExcelTemplate.
            string template = string.IsNullOrEmpty(dest.ExcelTemplatePath) ? dest.ExcelTemplate : dest.ExcelTemplatePath;
            var groups = filter.ExportData as Dictionary<string, List<Dictionary<string, object>>>;
            if (groups == null && !string.IsNullOrEmpty(filter.Key))
            {
                // Key names a source column, as in data.items, or an exported field.
                string field = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SQLColumnName == filter.Key)?.SelectedFieldItemText ?? filter.Key;
                // For example, Key "City" with rows A, B, A gives group "A" with 2 rows and group
                // "B" with 1. A row without the field has a null value, which Convert.ToString
                // turns into "", so it falls into group "".
                groups = _destDataServer.ExportDataValues.GroupBy(x => { x.TryGetValue(field, out object v); return Convert.ToString(v is ExportDataValueInfo info ? info.Value : v); })
                    .ToDictionary(x => x.Key, x => x.ToList());
            }
            var paths = new List<string>();
            if (groups == null)
            {
                // Without groups, one file holds every row, and ExportData is passed as the JSON
                // object or format.
                paths.Add(WriteExportFile(root, fileName, dest.DatabaseName, template, _destDataServer.ExportDataValues, filter.ExportData, log));
            }
            else if (filter.BySheet && dest.ServerType == (int)ServerTypeEnum.Excel)
            {
                // After the first group the file written is the template the next sheet is added to.
                string path = null;
                foreach (var group in groups)
                {
                    // The first group gets the root, the file name and the template. Each later
                    // group gets a null root and the written file as both its name and its
                    // template. For example, groups A and B: A writes file P, then B adds sheet
                    // "B" to P. An empty return keeps the previous path.
                    string written = WriteExportFile(path == null ? root : null, path ?? fileName, group.Key, path ?? template, group.Value, null, log);
                    if (!string.IsNullOrEmpty(written)) path = written;
                }
                // This stays null if no group wrote anything; empty paths are filtered out below.
                paths.Add(path);
            }
            else
            {
                // For example, file name "orders" gives "orders_{key}", so group "A" is written as
                // "orders_A"; with an empty file name, the file is just "A".
                string nameFormat = filter.NameFormat ?? (string.IsNullOrEmpty(fileName) ? "{key}" : fileName + "_{key}");
                foreach (var group in groups)
                {
                    paths.Add(WriteExportFile(root, nameFormat.Replace("{key}", group.Key), dest.DatabaseName, template, group.Value, null, log));
                }
            }
            // Cleared after writing, so the buffered rows are not exported again.
            _destDataServer.ExportDataValues.Clear();
            foreach (var path in paths.Where(x => !string.IsNullOrEmpty(x)))
            {
                // When SendFileToNet returns null, the local path is kept; with several files, the
                // trigger data ends up holding the last one.
                _triggerData.ExportFilePath = DestDataServer.SendFileToNet(_query, path) ?? path;
                // The synchronous /api/query/run answers the last of these lines: where the file went.
                if (_triggerData.ExportFilePath != path) _query.AddLog(LogItem.Success("Export successful file: {0}", _triggerData.ExportFilePath));
            }
        }

        /// <summary>
        /// Writes one export file of the destination's type; exportData is a before-export
        /// trigger's JSON object (IDictionary) or export format (string). Returns its path, or ""
        /// when there was nothing to write.
        /// </summary>
        private string WriteExportFile(string root, string fileName, string sheet, string template, List<Dictionary<string, object>> rows, object exportData, Action<LogTypeEnum, string> log)
        {
            var dest = _query.MongoDBConnectionInfo;
            switch (dest.ServerType)
            {
                case (int)ServerTypeEnum.JSON:
                    // A JSON object from a trigger is written in place of the rows.
                    if (exportData is IDictionary<string, object> obj)
                        return JsonHelper.ExportFile(root, fileName, dest.CollectionName, dest.FileEncoding, dest.ExportFormat, false, obj, log);
                    // A format string from a trigger overrides the destination's export format.
                    return JsonHelper.ExportFile(root, fileName, dest.CollectionName, dest.FileEncoding, exportData as string ?? dest.ExportFormat, false, rows, log);
                case (int)ServerTypeEnum.Excel:
                    return ExcelHelper.ExportFile(root, fileName, dest.CollectionName, template, sheet, dest.StartRowIndex, dest.ExportHeader, rows, log);
                default:
                    // Any other destination type is written as CSV.
                    return CSVHelper.ExportFile(root, fileName, dest.CollectionName, dest.FileEncoding, dest.Delimiter, dest.ExportNewLine, dest.ExportHeader, dest.Quotes, false, rows, log);
            }
        }

        /// <summary>
        /// Waits between scheduler passes; it returns true to test the schedule again and false to
        /// end the scheduler. While a run is on, it only sleeps in 1-second steps. After that,
        /// every other 500 ms step checks whether the next process time has already passed, so that
        /// check happens about once a second. Each step also checks the stop flag and advances a
        /// status counter.
        /// </summary>
        private bool Sleep()
        {
            var isFirst = true;
            var val = 1;
            while (true)
            {
                if (_isRunning)
                {
                    Thread.Sleep(1000);
                    continue;
                }
                if (SQLServer2MongoDb.Base.Global.IsAppClosing)
                {
                    return false;
                }
                if (isFirst)
                {
                    var now = DateTime.Now;
                    var processTime = _query.Query.Schedule.GetNextProcessTime(_query.Query.Id);
                    if (processTime != null && now >= processTime)// Process time is A past time
                    {
                        // Returns the scheduler flag, so a stopped scheduler does not start
                        // another pass.
                        return _isStartRunThread;
                    }
                    isFirst = false;
                }
                else
                {
                    isFirst = true;
                }
                Thread.Sleep(500);
                if (!_isStartRunThread)
                {
                    return false;
                }
                // The status counter cycles 1, 2, 3, 0: once val reaches 4 it is set back to 0.
                _query.UpdateQueryStatusText(val++);
                if (val == 4) val = 0;
            }
        }
    }
}
