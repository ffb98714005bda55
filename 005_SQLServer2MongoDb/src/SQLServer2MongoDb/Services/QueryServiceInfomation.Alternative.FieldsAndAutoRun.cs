using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using ObdeNix.CrossSync.Common;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Dialog;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Util.CSharpScriptEngine;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SQLServer2MongoDb.Services
{
    /// <summary>
    /// Lưu tất cả thông tin kiểm soát của controller này
    /// </summary>
    public partial class QueryServiceInfomation
    {
        private QueryViewModel _query = null;
        public QueryViewModel QueryV { get { return _query; } }

        private bool _isRunning = false;
        public bool IsRunning { get { return _isRunning; } }

        private bool _isSyncing = false;

        //theo dõi xem dữ liệu cha là bao nhiêu khi query con
        private RowInfo _parentSQLData = null;

        //store running thread
        private Thread _runThread = null;
        private bool _isStartRunThread = false;

        //đang query sql của query con
        private RowInfo _lastRunSubQueryData = null;
        //dữ liệu truyền vào cho câu query con
        private object _lastRunSubQueryDyData = null;

        //các quá trình sẽ xử lí của query
        private SortedSet<string> selectColumnNames = null;

        private string _syncingFilePath = null;
        private string[] _syncingFiles = null;
        private HashSet<string> _syncedFiles = null;
        private string _currentSyncingFilePath = null;

        //thông tin server
        private DestDataServer _destDataServer = null;

        //service connect mongodb
        public MongoDbCollection _mongoDbCollection = null;

        //data được trả về script của mongodb
        private ExecTriggerData _triggerData = null;
        private bool _isNeedGetTriggerData = false;
        private bool _hasTriggerEachItem = false;
        private bool _hasTriggerBeforeEachItem = false;
        private bool _hasTriggerCatchDataErr = false;
        private bool _hasTriggerCatchAllErr = false;
        //kiểm tra đã lấy dữ liệu từ sql chưa
        private bool _getSyncDataFailed = false;
        //kiểm tra lỗi sync data
        private bool _syncDataFailed = false;

        //dành cho SQL insert
        public bool RunTriggerFailed = false;

        //SyncAsJson
        private bool isNeedStorageAllData = false;
        private List<SimpleColumnData[]> storageTriggerAllData = null;

        private bool hasTriggerSyncFolder = false;
        private bool hasTriggerBeforeExport = false;
        private CustomQueryFilter syncFolderInfo = null;

        //thống kê row sẽ xử lí kể cả bị lỗi
        private int totalRowNeedSync = 0;
        //thống kê row thêm thành công
        private int insertSuccessCount = 0;
        //thống kê row update thành công
        private int updateSuccessCount = 0;
        //thống kê thêm thất bại
        private int insertErrorCount = 0;
        //thống kê update thất bại
        private int updateErrorCount = 0;
        //các lỗi không rõ ràng
        private int uknowErrorCount = 0;

        //List lưu các row sẽ dc sử lí
        private List<UpdateOneModel<BsonDocument>> _saveRows = null;
        //danh sách các row sẽ được lưu trước khi xử lí vào bảng khác
        private List<BsonDocument> _saveBatchs = null;

        //log thông tin row insert
        private List<string> _logInsertedFields = new List<string>();
        //log thông tin row update
        private List<string> _logUpdatedFields = new List<string>();

        //sử lí query con
        private Guid _oneToManySubQueryId = Guid.Empty;

        //extparam kiểm tra dữ liệu được sử lí mới hay ko
        private ExtParam _extParam = null;

        /// <summary>
        /// Guards the writes to _isStartRunThread from the UI and worker threads.
        /// </summary>
        private object _lockCS = new object();

        //Dictionary lưu thông tin session query cha
        private Dictionary<string, System.Guid> _columnSessionIdDict = new Dictionary<string, Guid>();
        //Id của session đang sử lí của Query
        private Guid _runSessionId = Guid.Empty;

        //thread sử lí update SyncCount
        private Thread _updateSyncCountThread = null;
        private bool _isStartThreadUpdateSyncCount = false;

        // chạy join table luồng 
        private object _lockMultiThread = new object();

        //quản lí dictionary columnname và dữ liệu row query bên SQL
        private ColumnDataManager _columnDataManager = null;

        private Dictionary<string, List<RowInfo>> _columnSQLDataDict = new Dictionary<string, List<RowInfo>>();

        //các giá trị đang sử lí multiple
        private object _lastOrderMultipleValue = null;

        //bên query sqlsidebar or queryduplicate
        private int syncCount = 1;
        public Dictionary<string, object> QueryVars = new Dictionary<string, object>();

        private string _fastExportFilePath = null;

        public QueryServiceInfomation(QueryViewModel query)
        {
            this._query = query;

            this.Init();
        }

        public void Init()
        { 
            //message lưu thông tin khi insert vào db
            _logInsertedFields.Clear();
            // A mapped field is logged only if it is checked and its placeholder, for example
            // "{Name}", appears in the inserted-log template.
            foreach(var d in _query.MappingInfo.MappingColumnInfos)
            {
                if (d.IsChecked && _query.InsertAndUpdateInfo.InsertedLog.Contains("{" + d.SelectedFieldItemText + "}"))
                {
                    _logInsertedFields.Add(d.SelectedFieldItemText);
                }
            }
            // rowData is not a mapped column, so it is added on its own when "{rowData}" is in the
            // template, and only once.
            if (!_logInsertedFields.Contains("rowData") && _query.InsertAndUpdateInfo.InsertedLog.Contains("{rowData}"))
            {
                _logInsertedFields.Add("rowData");
            }

            //message lưu thông tin khi update vào db
            _logUpdatedFields.Clear();
            // Same rule as for inserts, applied to the updated-log template.
            foreach (var d in _query.MappingInfo.MappingColumnInfos)
            {
                if (d.IsChecked && _query.InsertAndUpdateInfo.UpdatedLog.Contains("{" + d.SelectedFieldItemText + "}"))
                {
                    _logUpdatedFields.Add(d.SelectedFieldItemText);
                }
            }
            if (!_logUpdatedFields.Contains("rowData") && _query.InsertAndUpdateInfo.UpdatedLog.Contains("{rowData}"))
            {
                _logUpdatedFields.Add("rowData");
            }
        }

        /// <summary>
        /// Stop auto syncing
        /// </summary>
        public void StopAutoRun()
        {
            lock (_lockCS)
            {
                // The loop notices this only in Sleep, within about 500 ms. A sync already in
                // progress runs to its end.
                _isStartRunThread = false;
            }
        }

        /// <summary>
        /// Start auto syncing after open app
        /// </summary>
        public void AutoRun(bool update, bool runOnStart = false)
        {
            //set nhat schedule theo nhu the nao
            if (_query.Query.QueryType != QueryType.SyncData || !_query.Query.Schedule.Enable) return;

            // Without update, a job that already has a thread is left alone. With update, the old
            // thread is aborted and a new one is started.
            if (!update && _isStartRunThread) return;
            if (_isStartRunThread)
            {
                if (_runThread != null && _runThread.IsAlive)
                {
                    _runThread.Abort();

                }
            }

            lock (_lockCS)
            {
                _isStartRunThread = true;
                _runThread = new System.Threading.Thread(() =>
                {
                    Proc(runOnStart);
                });
              
            }

            // A background thread does not keep the process alive when the app closes.
            _runThread.IsBackground = true;
            _runThread.Start();
        }

        private void Proc(bool runOnStart)
        {
            var on_start = runOnStart;

            //show status text
            _query.UpdateQueryStatusText(0);

            //loop schedule
            while (true)
            {
                // Captured before the schedule is recalculated, so a failure further on can
                // restore the time the job was due at.
                var old_next = _query.Query.Schedule.GetNextProcessTime(_query.Query.Id);

                if (_query.Query.Schedule.IsMatch(_query.Query.Id))
                {
                    try
                    {
                        _query.Query.Schedule.CalcToDayNextProcessTime(_query.Query.Id);

                        // The first due slot after start is skipped when SkipNextSyncTime is set.
                        // Only the next time is advanced and saved, and continue goes back to the
                        // schedule check without calling Sleep.
                        if (_query.Query.Schedule.SkipNextSyncTime && on_start)
                        {
                            on_start = false;
                            _query.UpdateNextProcessTime();
                            AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                            continue;
                        }

                        if (_query.IsNeedCheckLastChangeScheduleTime)
                        {
                            // A match within 5 seconds of a schedule edit is treated as caused by
                            // the edit, not as a real due time. The next time is advanced and
                            // saved without syncing.
                            if ((DateTime.Now - _query.LastChangeScheduleTime.Value).TotalSeconds < 5)
                            {
                                on_start = false;
                                _query.IsNeedCheckLastChangeScheduleTime = false;
                                _query.UpdateNextProcessTime();
                                AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                                continue;
                            }
                        }

                        if (on_start)
                        {
                            //on_start =true=> run sync right now
                            on_start = false;
                        }

                        // Cleared once the match has passed the 5 second check, so later matches
                        // are not tested against the edit time.
                        if (_query.IsNeedCheckLastChangeScheduleTime)
                        {
                            _query.IsNeedCheckLastChangeScheduleTime = false;
                        }

                        _query.SetIsSyncing(true);

                        _query.UpdateQueryStatusText("Check sync data...", false, false);

                        try
                        {
                            // If Run throws, the catch below still advances the next time, so a
                            // failing sync waits for its next slot instead of repeating at once.
                            // The exception is not logged here.
                            Run(false, false, null);

                            _query.UpdateNextProcessTime();
                        }
                        catch
                        {
                            //neu dotnet Run failed hoac ko ket noi dc toi database server 
                            //nen query sau thoi gian syncing tu dong se failed nen se kiem tra query ko dc okie
                            _query.UpdateNextProcessTime();
                        }
                        finally
                        {
                            // Runs on success and on failure, so the query never stays marked as
                            // syncing.
                            _query.SetIsSyncing(false);
                        }
                    }
                    catch(Exception x)
                    {
                        // Reached when the schedule calculation or the status calls fail. The
                        // error is logged and the previous next time is put back.
                        _query.AddLog(LogItem.Error(x));

                        on_start = false;

                        _query.Query.Schedule.SetNextProcessTime(old_next, _query.Query.Id);
                    }
                }
                else
                {
                    // The job is not due, so only the next process time shown to the user is
                    // refreshed.
                    on_start = false;
                    _query.UpdateNextProcessTime();
                }

                // Sleep returns false when the app is closing or the job was stopped. That ends
                // the loop and lets the thread finish.
                if (!Sleep()) break;
            }

            // Cleared on exit, unless a newer thread has taken over, so a later AutoRun(false) can start a new thread.
            lock (_lockCS)
            {
                if (_runThread == Thread.CurrentThread) _isStartRunThread = false;
            }

            _query.UpdateQueryStatusText(string.Empty, false, false);
        }

        /// <summary>
        /// cho query syncing
        /// </summary>
        /// <returns></returns>
        private bool Sleep()
        {
            var sleep_once = true;
            var sleep_step = 1;
            while (true)
            {
                // While a run is in progress, this only waits in 1 second steps and does not check
                // for app closing.
                if (_isRunning)
                {
                    Thread.Sleep(1000);
                }
                else
                {
                    if (Global.IsAppClosing)
                    {
                        //break while cuz application is closing
                        return false;
                    }

                    // The due time is read on every other 500 ms pass, so about once per second.
                    if (sleep_once)
                    {
                        var current = DateTime.Now;
                        var next_processing_time = _query.Query.Schedule.GetNextProcessTime(_query.Query.Id);

                        // When the job is due, the result is _isStartRunThread, so a stopped job
                        // does not run again.
                        if (current >= next_processing_time)
                        {
                            //break while
                            return _isStartRunThread && _runThread == Thread.CurrentThread;
                        }
                        else
                        {
                            sleep_once = false;
                        }
                    }
                    else
                    {
                        sleep_once = true;
                    }

                    Thread.Sleep(500);

                    if (!_isStartRunThread || _runThread != Thread.CurrentThread)
                    {
                        //query has been deleted or disabled
                        return false;
                    }

                    // Animation frame. It shows 1, 2, 3 first, then cycles 0, 1, 2, 3 because it
                    // wraps to 0 after 3.
                    _query.UpdateQueryStatusText(sleep_step++);
                    if (sleep_step == 4) sleep_step = 0;
                }
            }
        }
    }
}
