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
using System.Threading;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        private QueryViewModel _query;

        public Dictionary<string, object> QueryVars = new Dictionary<string, object>();

        private bool _isRunning = false;
        private bool _isSyncing = false;
        private Object _lockCS = new object();
        private Object _lockMultiThread = new Object();

        private RowInfo _parentSQLData;
        private Thread _runThread;
        private bool _isStartRunThread;
        private List<string> _logInsertedFields = new List<string>();
        private List<string> _logUpdatedFields = new List<string>();
        private Guid _oneToManySubQueryId = Guid.Empty;
        private Guid _runSessionId = Guid.Empty;
        private Dictionary<string, Guid> _columnSessionIdDict = new Dictionary<string, Guid>();
        private Dictionary<string, List<RowInfo>> _columnSQLDataDict = new Dictionary<string, List<RowInfo>>();
        private RowInfo _lastRunSubQueryData = null;
        private object _lastRunSubQueryDyData = null;

        private SortedSet<string> selectColumnNames;

        // Sync from file
        private string _syncingFilePath;
        private string[] _syncingFiles;
        private HashSet<string> _syncedFiles = new HashSet<string>();
        private string _currentSyncingFilePath;
        private DestDataServer _destDataServer;

        public MongoDbCollection _mongoDbCollection;

        private ExecTriggerData _triggerData;
        private bool _isNeedGetTriggerData = true;
        private bool _hasTriggerEachItem;
        private bool _hasTriggerBeforeEachItem;
        private bool _hasTriggerCatchDataErr;
        private bool _hasTriggerCatchAllErr;

        private bool _getSyncDataFailed;
        private bool _syncDataFailed;
        public bool RunTriggerFailed;

        private bool isNeedStorageAllData;
        private List<SimpleColumnData[]> storageTriggerAllData;
        private bool hasTriggerSyncFolder;
        private bool hasTriggerBeforeExport;
        private CustomQueryFilter syncFolderInfo;

        private int totalRowNeedSync;
        private int insertSuccessCount;
        private int updateSuccessCount;
        private int insertErrorCount;
        private int updateErrorCount;
        private int uknowErrorCount;
        private int syncCount = 1;

        private List<UpdateOneModel<BsonDocument>> _saveRows = new List<UpdateOneModel<BsonDocument>>(100);
        private List<BsonDocument> _saveBatchs = new List<BsonDocument>(100);
        private ExtParam _extParam;

        private Thread _updateSyncCountThread;
        private bool _isStartThreadUpdateSyncCount;

        private ColumnDataManager _columnDataManager;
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

        public QueryServiceInfomation(QueryViewModel query)
        {
            _query = query;

            Init();
        }

        /// <summary>
        /// Collects the checked mapped fields whose "{field}" placeholder appears in each log
        /// template. For "Inserted {Name} {rowData}" with Name checked, the list becomes Name,
        /// rowData.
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
            // rowData is added even when no mapped column has that name, and never twice.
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

        public void AutoRun(bool update, bool runOnStart = false)
        {
            // Only query type 0 with an enabled schedule is run on a schedule.
            if (_query.Query.QueryType != 0 || !_query.Query.Schedule.Enable) return;

            // Without update an existing run thread is left as is; with update it is aborted and
            // replaced.
            if (!update && _isStartRunThread)
            {
                return;
            }

            if (_isStartRunThread && _runThread != null && _runThread.IsAlive)
            {
                _runThread.Abort();
            }
            lock (_lockCS)
            {
                _isStartRunThread = true;
            }
            _runThread = new Thread(() =>
            {
                Proc(runOnStart);
            });
            _runThread.IsBackground = true;
            _runThread.Start();
        }

        /// <summary>
        /// Runs on the background thread until Sleep reports a stop or app closing, then clears
        /// _isStartRunThread so a later AutoRun(false) can start a new thread.
        /// </summary>
        private void Proc(bool runOnStart)
        {
            var isRunOnStart = runOnStart;
            _query.UpdateQueryStatusText(0);
            while (true)
            {
                // Read before the match check so the outer catch can put the schedule back to this
                // time if anything before the sync fails.
                var currentProcessTime = _query.Query.Schedule.GetNextProcessTime(_query.Query.Id);
                if (_query.Query.Schedule.IsMatch(_query.Query.Id))
                {
                    try
                    {
                        // Taken before CalcToDayNextProcessTime so the log shows the time that
                        // matched, not the recalculated one.
                        var nextProcessTime = _query.Query.Schedule.GetNextProcessTime(_query.Query.Id);
                        _query.Query.Schedule.CalcToDayNextProcessTime(_query.Query.Id);
                        // On a start-up run with SkipNextSyncTime set, the first matched time is
                        // passed over and saved; continue bypasses Sleep so the loop re-checks at
                        // once.
                        if (_query.Query.Schedule.SkipNextSyncTime && isRunOnStart)
                        {
                            isRunOnStart = false;
                            _query.UpdateNextProcessTime();
                            AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                            continue;
                        }
                        // A match within 5 seconds of a schedule edit is treated as caused by the
                        // edit and skipped, e.g. edited at 10:00:00 and matched at 10:00:03 gives
                        // 3 < 5.
                        if (_query.IsNeedCheckLastChangeScheduleTime == true)
                        {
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
                        if (isRunOnStart) isRunOnStart = false;

                        if (_query.IsNeedCheckLastChangeScheduleTime == true)
                            _query.IsNeedCheckLastChangeScheduleTime = false;

                        _query.SetIsSyncing(true);
                        _query.UpdateQueryStatusText("Check sync data...", false, false);
                        // Errors from Run are swallowed here so the next process time still
                        // advances and the run is not retried; the outer catch only sees failures
                        // before the sync starts.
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
                        _query.AddLog(LogItem.Error(ex));
                        if (isRunOnStart) isRunOnStart = false;
                        _query.Query.Schedule.SetNextProcessTime(currentProcessTime, _query.Query.Id);
                    }
                }
                else
                {
                    if (isRunOnStart) isRunOnStart = false;
                    _query.UpdateNextProcessTime();
                }
                if (!Sleep())
                {
                    break;
                }
            }
            lock (_lockCS)
            {
                _isStartRunThread = false;
            }
            _query.UpdateQueryStatusText(string.Empty, false, false);
        }

        /// <summary>
        /// Returns true when the next process time has passed, false on app closing or when
        /// StopAutoRun has cleared _isStartRunThread.
        /// </summary>
        private bool Sleep()
        {
            var isFirst = true;
            var val = 1;
            while (true)
            {
                // While a run is in progress the wait goes on in 1 second steps, without checking
                // for closing or stop.
                if (_isRunning)
                {
                    Thread.Sleep(1000);
                    continue;
                }
                if (SQLServer2MongoDb.Base.Global.IsAppClosing)
                {
                    return false;
                }
                // The due-time check runs only on every other 500 ms pass, so about once a second.
                if (isFirst)
                {
                    var now = DateTime.Now;
                    var processTime = _query.Query.Schedule.GetNextProcessTime(_query.Query.Id);
                    if (processTime != null && now >= processTime)// Process time is A past time
                    {
                        // A stop requested while waiting wins over a due run.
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
                // The value passed cycles 1, 2, 3, 0, 1, ...
                _query.UpdateQueryStatusText(val++);
                if (val == 4) val = 0;
            }
        }
    }
}
