/*
 * Holds one sync job's settings in five models (job info, source, destination, column mapping,
 * insert/update rules) and drives the setup wizard through the CanNext and CanFinish flags. It
 * starts and stops runs through QueryService for the GUI, the background service and the API. The
 * constructor wires each model to a step handler that recomputes its wizard flag. Finish validates
 * the settings, clears those the chosen source type does not use, then saves or adds the job and
 * raises the static Updated or Added event. Log entries enter through AddLog into StringBuilders
 * guarded by _lockThread; with an editor, a background thread flushes pending text every 100 ms
 * into the full log and the editor. Values kept in AppSetting under Query.Id, such as
 * LastOrderValue and the synced-file list, are shared by any clone that has the same Id.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Interfaces;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Windows;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using System.Windows.Controls;
using System.Text;
using SQLServer2MongoDb.Views.Query;
using System.Threading;
using ICSharpCode.AvalonEdit;
using SQLServer2MongoDb.Views;
using Newtonsoft.Json;
using SQLServer2MongoDb.Services;
using ICSharpCode.AvalonEdit.Document;
using ObdeNix.CrossSync.Settings;
using ObdeNix.CrossSync.Models;
using ObdeNix.CrossSync.Views.Query;
using System.Linq;
using SQLServer2MongoDb.Styles;

namespace SQLServer2MongoDb.ViewModels
{
    /// <summary>
    /// Instances come from the wizard for a new job, and from the deep clones made by
    /// HandleSettingQuery and HandleDuplicateQuery; other code finds them by Query.Id through
    /// Global.LayoutViewModel.FindQueryById.
    /// </summary>
    public class QueryViewModel : BaseViewModel, IDialogContent, ICaptureWindowEvent
    {
        /// <summary>
        /// Sub jobs reached through the SubQuery converters of checked mapping columns, filled by
        /// LoadAllSubQueryTabs; IsExistSubQueryTabs keeps each job in it once.
        /// </summary>
        private ObservableCollection<QueryViewModel> _subQueryTabs = new ObservableCollection<QueryViewModel>();

        [JsonIgnore]
        public Window ParentWindow;
        /// <summary>
        /// Name of the wizard page on screen. OnKeyDown picks the filter to show from it
        /// ("SQLServer", "MongoDb", "InsertAndUpdate"), and ConfirmWhenClose treats any page other
        /// than "InfoPage" as progress.
        /// </summary>
        [JsonIgnore]
        public string CurrentPage { get; set; } = "InfoPage";

        private QueryModelUI _query;
        private SQLConnectionModelUI _sqlConnectionInfo;
        private MongoDBConnectionModelUI _mongodbConnectionInfo;
        private MappingModelUI _mappingInfo;
        private InsertAndUpdateInfomationModelUI _insertAndUpdateInfo;
        private Visibility _visibleTabItem;

        /// <summary>
        /// Wizard flags; each is recomputed by one ErrorValueChangedStepN handler from the matching
        /// model's IsValidInfomation.
        /// </summary>
        private bool _canNextStep1, _canNextStep2, _canFinishStep2, _canNextStep3, _canNextStep4, _canFinish;

        /// <summary>
        /// Shown until UpdateNextProcessTime writes either a run-after label or a scheduled time.
        /// </summary>
        private string _nextProcessTime = "[NONE]";

        /// <summary>
        /// Dialog callbacks: Close invokes the first, and Finish invokes the second only after
        /// saving.
        /// </summary>
        private Action _onCloseClick, _onYesClick;
        private string _queryStatusText = "";

        [JsonIgnore]
        public List<string> DelGCPFiles = new List<string>();
        private bool _isEnableSettingButtons = true;
        /// <summary>
        /// Backing field of IsSyncing; the setter writes it only inside its dispatched delegate.
        /// </summary>
        private bool _isSyncing; //dành cho dialog
        /// <summary>
        /// Called with this instance each time the IsSyncing setter's delegate runs, after the
        /// change notification, even when the value did not change.
        /// </summary>
        [JsonIgnore]
        public Action<QueryViewModel> OnSyncingChanged;
        /// <summary>
        /// Set for the length of a StopAsync call made by HandleRunQuery or StopQueryForce;
        /// StopQueryForce returns early while it is set.
        /// </summary>
        private bool _isStoping;  //dành cho dialog

        #region auto stop/resume query
        [JsonIgnore]
        public bool ForceStop { get; set; }
        /// <summary>
        /// RunQuery reads and resets this in one step, so setting it makes exactly one RunQuery
        /// call log a message and return without running.
        /// </summary>
        [JsonIgnore]
        public bool IsNeedStopAutoResumeQuery; //cho mục đích dừng query cũ ra khỏi tab là query tự dừng prj, tránh xung đột với query auto resume
        [JsonIgnore]
        public bool IsNeedCheckLastChangeScheduleTime; //dành cho auto schedule query
        [JsonIgnore]
        public DateTime? LastChangeScheduleTime; //dành cho auto schedule query
        #endregion


        #region for svc
        /// <summary>
        /// _startUpdateLogThread is true while AddLog's flush thread runs. Both AddLog and the
        /// thread change it under _lockThread, so a new flush thread is started only after the
        /// previous one has given up the flag.
        /// </summary>
        private Thread _updateLogThread;
        private bool _startUpdateLogThread;
        private object _lockCS = new object();
        /// <summary>
        /// When true, the flush thread scrolls the editor to the end after each append.
        /// </summary>
        [JsonIgnore]
        public bool AutoScrollLog = true;
        #endregion

        #region for wpf
        /// <summary>
        /// Editor shared by the tabs. When it is null, AddLog takes the service path and no flush
        /// thread is started.
        /// </summary>
        [JsonIgnore]
        public TextEditor LogEditor;

        private string _allLogText = "Log";
        [JsonIgnore]
        public string AllLogText
        {
            get { return _allLogText; }
            set
            {
                _allLogText = value;
                OnPropertyChanged("AllLogText");
            }
        }

        /// <summary>
        /// Rebuilt by the flush thread from _numErrorLog after each append, and reset by
        /// HandleClearErrorLog.
        /// </summary>
        private string _errorLogText = "Error(0)";
        [JsonIgnore]
        public string ErrorLogText
        {
            get { return _errorLogText; }
            set
            {
                _errorLogText = value;
                OnPropertyChanged("ErrorLogText");
            }
        }



        #endregion


        /// <summary>
        /// Guards _logText, _backupLogText, _errLog and _startUpdateLogThread between the GUI path
        /// of AddLog, the flush thread, the two clear methods and the log readers.
        /// </summary>
        private object _lockThread = new object();

        /// <summary>
        /// Lines added since the last flush. The flush thread moves them into _backupLogText every
        /// 100 ms; the service path of AddLog moves them at once.
        /// </summary>
        private StringBuilder _logText = new StringBuilder();

        /// <summary>
        /// The whole log kept in memory. When it passes 10,000,000 characters, the oldest 200,000
        /// are dropped. The editor is refilled from it, and RunQueryByApiSync searches it.
        /// </summary>
        private StringBuilder _backupLogText = new StringBuilder();

        /// <summary>
        /// Error lines only, under the same cap as the full log; GetRecentErrorLogSnapshot reads
        /// it.
        /// </summary>
        [JsonIgnore]
        public StringBuilder _errLog = new StringBuilder();
        /// <summary>
        /// Count shown as "Error (n)". It does not drop when _errLog loses text; only
        /// HandleClearErrorLog and the cap in AddLog lower it.
        /// </summary>
        private long _numErrorLog;

        /// <summary>
        /// Lives in AppSetting's detail setting for Query.Id, not in this object. A deep clone with
        /// the same Id, such as the copy the settings dialog edits, reads and writes the same
        /// value.
        /// </summary>
        [JsonIgnore]
        public object LastOrderValue
        {
            get
            {
                var detail = AppSetting.Instance.GetQueryDetailSetting(Query.Id);
                return detail.LastOrderValue;
            }
            // Takes _lockQueryDetailSetting itself and uses the WithoutLock lookup inside it, then
            // stores what Util.Util.CloneObject returns for the value.
            set
            {
                lock (AppSetting.Instance._lockQueryDetailSetting)
                {
                    var detail = AppSetting.Instance.GetQueryDetailSettingWithoutLock(Query.Id);
                    detail.LastOrderValue = Util.Util.CloneObject(value);
                }
            }
        }

        /// <summary>
        /// MappingInfo is built from the two connection models and InsertAndUpdateInfo from
        /// MappingInfo, so these lines must keep this order. MongoDBConnectionInfo also gets
        /// CheckVisibleFastExport, which reads the source model when it is called.
        /// </summary>
        public QueryViewModel()
        {
            Query = new QueryModelUI(ErrorValueChangedStep1);
            SQLConnectionInfo = new SQLConnectionModelUI(ErrorValueChangedStep2);
            MongoDBConnectionInfo = new MongoDBConnectionModelUI(ErrorValueChangedStep3, CheckVisibleFastExport);
            MappingInfo = new MappingModelUI(this, SQLConnectionInfo, MongoDBConnectionInfo, ErrorValueChangedStep4);
            InsertAndUpdateInfo = new InsertAndUpdateInfomationModelUI(MappingInfo, ErrorValueChangedStep5);

            // Each command wraps one handler below; OnShowSubQuery takes the sub job as its
            // parameter.
            OnDeleteQuery = new MyICommand(HandleDeleteQuery);
            OnRunQuery = new MyICommand(HandleRunQuery);
            OnResetQuery = new MyICommand(HandleResetQuery);
            OnSettingQuery = new MyICommand(HandleSettingQuery);
            OnShowErrorLog = new MyICommand(HandleShowErrorLog);
            OnClearLog = new MyICommand(HandleClearLog);
            OnShowSubQuery = new MyICommand<QueryViewModel>(HandleShowSubQuery);
            OnExecuteScript = new MyICommand(HandleExecuteScript);
            OnExecuteTrigger = new MyICommand(HandleExecuteTrigger);
            OnDataIntegrity = new MyICommand(HandleDataIntegrity);
            OnShowSyncedFiles = new MyICommand(HandleShowOnShowSyncedFiles);
            OnDuplicateQuery = new MyICommand(HandleDuplicateQuery);
        }

        /// <summary>
        /// Of the public members, only the five model properties lack [JsonIgnore], so they are all
        /// that Json.NET writes for this view model.
        /// </summary>
        public QueryModelUI Query
        {
            get { return _query; }
            set
            {
                _query = value;
                OnPropertyChanged("Query");
            }
        }

        public SQLConnectionModelUI SQLConnectionInfo
        {
            get { return _sqlConnectionInfo; }
            set
            {
                _sqlConnectionInfo = value;
                OnPropertyChanged("SQLConnectionInfo");
            }
        }

        public MongoDBConnectionModelUI MongoDBConnectionInfo
        {
            get { return _mongodbConnectionInfo; }
            set
            {
                _mongodbConnectionInfo = value;
                OnPropertyChanged("MongoDBConnectionInfo");
            }
        }

        public MappingModelUI MappingInfo
        {
            get { return _mappingInfo; }
            set
            {
                _mappingInfo = value;
                OnPropertyChanged("MappingInfo");
            }
        }

        public InsertAndUpdateInfomationModelUI InsertAndUpdateInfo
        {
            get { return _insertAndUpdateInfo; }
            set
            {
                _insertAndUpdateInfo = value;
                OnPropertyChanged("InsertAndUpdateInfo");
            }
        }

        [JsonIgnore]
        public ObservableCollection<QueryViewModel> SubQueryTabs
        {
            get { return _subQueryTabs; }
            set { _subQueryTabs = value; OnPropertyChanged("SubQueryTabs"); }
        }

        [JsonIgnore]
        public Visibility VisibleTabItem
        {
            get { return _visibleTabItem; }
            set
            {
                _visibleTabItem = value;
                OnPropertyChanged("VisibleTabItem");
            }
        }

        [JsonIgnore]
        public bool CanNextStep1
        {
            get { return _canNextStep1; }
            set
            {
                _canNextStep1 = value;
                OnPropertyChanged("CanNextStep1");
            }
        }

        [JsonIgnore]
        public bool CanNextStep2
        {
            get { return _canNextStep2; }
            set
            {
                _canNextStep2 = value;
                OnPropertyChanged("CanNextStep2");
            }
        }

        [JsonIgnore]
        public bool CanFinishStep2
        {
            get { return _canFinishStep2; }
            set
            {
                _canFinishStep2 = value;
                OnPropertyChanged("CanFinishStep2");
            }
        }

        [JsonIgnore]
        public bool CanNextStep3
        {
            get { return _canNextStep3; }
            set
            {
                _canNextStep3 = value;
                OnPropertyChanged("CanNextStep3");
            }
        }

        [JsonIgnore]
        public bool CanNextStep4
        {
            get { return _canNextStep4; }
            set
            {
                _canNextStep4 = value;
                OnPropertyChanged("CanNextStep4");
            }
        }

        [JsonIgnore]
        public bool CanFinish
        {
            get { return _canFinish; }
            set
            {
                _canFinish = value;
                OnPropertyChanged("CanFinish");
            }
        }

        [JsonIgnore]
        public string NextProcessTime
        {
            get { return _nextProcessTime; }
            set
            {
                _nextProcessTime = value;
                OnPropertyChanged("NextProcessTime");
            }
        }

        [JsonIgnore]
        public string QueryStatusText
        {
            get { return _queryStatusText; }
            set
            {
                _queryStatusText = value;
                OnPropertyChanged("QueryStatusText");
            }
        }

        [JsonIgnore]
        public Action OnCloseClick
        {
            get { return _onCloseClick; }
            set { _onCloseClick = value; }
        }

        [JsonIgnore]
        public Action OnYesClick
        {
            get { return _onYesClick; }
            set { _onYesClick = value; }
        }

        /// <summary>
        /// False only while a wizard is still on "InfoPage" and its name is blank or whitespace.
        /// </summary>
        [JsonIgnore]
        public bool ConfirmWhenClose
        {
            get { return CurrentPage != "InfoPage" || !string.IsNullOrWhiteSpace(Query.Name); }
        }

        /// <summary>
        /// Set on the clone that HandleSettingQuery opens. It makes Finish save over the existing
        /// job and raise Updated instead of adding a new one.
        /// </summary>
        [JsonIgnore]
        public bool IsUpdateMode { get; set; }


        [JsonIgnore]
        public bool IsEnableSettingButtons
        {
            get { return _isEnableSettingButtons; }
            set { _isEnableSettingButtons = value; OnPropertyChanged("IsEnableSettingButtons"); }
        }



        /// <summary>
        /// The field, the change notification and OnSyncingChanged all run in the delegate given to
        /// Util.Util.DispatcherBeginInvoke, so when a new value becomes visible depends on when
        /// that delegate runs.
        /// </summary>
        [JsonIgnore]
        public bool IsSyncing
        {
            get { return _isSyncing; }
            set
            {
                Util.Util.DispatcherBeginInvoke(() =>
                {
                    _isSyncing = value;
                    OnPropertyChanged("IsSyncing");
                    if (this.OnSyncingChanged != null)
                    {
                        OnSyncingChanged(this);
                    }
                });

            }
        }

        [JsonIgnore]
        public bool IsStoping
        {
            get { return _isStoping; }
            set { _isStoping = value; OnPropertyChanged("IsStoping"); }
        }

        /// <summary>
        /// True for main jobs that have an order column. Assignments are ignored.
        /// </summary>
        [JsonIgnore]
        public bool IsVisibleResetButton
        {
            get { return Query.IsMainQuery && !InsertAndUpdateInfo.IsNoneOrderColumn; }
            set { }
        }

        /// <summary>
        /// Depends on the destination: true only for a main job writing to MongoDB, SQL Server or
        /// MySQL. ErrorValueChangedStep3 raises its notification when the destination changes, and
        /// Finish turns DataIntegrity off when this is false.
        /// </summary>
        [JsonIgnore]
        public bool IsVisibleDataIntegrity
        {
            get
            {
                int type = MongoDBConnectionInfo.ServerType;
                if (Query.IsMainQuery && (type == (int)ServerTypeEnum.MongoDB || type == (int)ServerTypeEnum.SQLServer || type == (int)ServerTypeEnum.MySQL))
                {
                    return true;
                }
                return false;
            }
            set
            {

            }
        }

        [JsonIgnore]
        public ICommand OnDeleteQuery { get; set; }

        [JsonIgnore]
        public ICommand OnRunQuery { get; set; }

        [JsonIgnore]
        public ICommand OnResetQuery { get; set; }

        [JsonIgnore]
        public ICommand OnSettingQuery { get; set; }

        [JsonIgnore]
        public ICommand OnShowErrorLog { get; set; }

        [JsonIgnore]
        public ICommand OnClearLog { get; set; }

        [JsonIgnore]
        public ICommand OnShowSubQuery { get; set; }

        [JsonIgnore]
        public ICommand OnExecuteScript { get; set; }

        [JsonIgnore]
        public ICommand OnExecuteTrigger { get; set; }

        [JsonIgnore]
        public ICommand OnDataIntegrity { get; set; }

        [JsonIgnore]
        public ICommand OnShowSyncedFiles { get; set; }

        [JsonIgnore]
        public ICommand OnDuplicateQuery { get; set; }



        /// <summary>
        /// Does nothing when no close callback is set.
        /// </summary>
        public void Close()
        {
            if (OnCloseClick != null)
            {
                OnCloseClick();
            }
        }

       
        /// <summary>
        /// Wizard completion. It validates the source (server name for databases, file location for
        /// file sources, nothing for API), checks that the destination connection string is set
        /// (a Data job has none), clears settings that do not apply to the chosen source type,
        /// then saves the job or adds it as new.
        /// </summary>
        public async void Finish()
        {
            // For example, a CSV source falls to the last branch and needs DatabaseName, which the
            // message calls the file location. An API source is not checked here.
            if (SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer || SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL || SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle)
            {
                if (string.IsNullOrEmpty(SQLConnectionInfo.ServerName))
                {
                    System.Windows.Forms.MessageBox.Show("Please select database server name!");
                    return;
                }
            }
            else if(SQLConnectionInfo.ServerType == (int)ServerTypeEnum.API)
            {

            }
            else
            {
                if (string.IsNullOrEmpty(SQLConnectionInfo.DatabaseName))
                {
                    System.Windows.Forms.MessageBox.Show("Please select file location!");
                    return;
                }
            }

            // A database source gets the file-sync and API settings put back to fixed values: row
            // and column limits -1, folder level 1, default field names. A job moved from a file
            // or API source therefore keeps none of them.
            if (SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer || SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL || SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle)
            {
                //reset data sync file
                SQLConnectionInfo.IsFolderSync = false;
                SQLConnectionInfo.SortFileBy = 0;
                SQLConnectionInfo.FileEncoding = 0;
                SQLConnectionInfo.Delimiter = 0;
                SQLConnectionInfo.StartRowIndex = -1;
                SQLConnectionInfo.EndRowIndex = -1;
                SQLConnectionInfo.TotalColumn = -1;
                SQLConnectionInfo.NoFileHeader = false;
                SQLConnectionInfo.SyncFolderLevel = 1;
                SQLConnectionInfo.EqualsFileName = false;
                SQLConnectionInfo.EnableFilterFileName = false;

                //reset api
                SQLConnectionInfo.ApiGetTokenAddress = "";
                SQLConnectionInfo.ApiUserNameField = "username";
                SQLConnectionInfo.ApiPasswordField = "password";

                SQLConnectionInfo.CustomApiHeaderList = null;

                // The synced-file list is cleared and the detail setting saved only when a list
                // exists, so a job that never synced files causes no extra save.
                if(SQLConnectionInfo.GetFilesSynced(Query.Id) != null)
                {
                    SQLConnectionInfo.SetFilesSynced(null, null, Query.Id);
                    AppSetting.Instance.SaveDetailQuery(Query.Id);
                }
            }
            else if(SQLConnectionInfo.ServerType != (int)ServerTypeEnum.API)
            {
                // A file source keeps its file settings but loses the token address and the custom
                // headers; an API source keeps both.
                SQLConnectionInfo.ApiGetTokenAddress = "";
                SQLConnectionInfo.CustomApiHeaderList = null;
            }

            //remove empty api custom header on last edime time
            SQLConnectionInfo.ClearEmptyCustomApiHeader();
            MongoDBConnectionInfo.ClearEmptyCustomApiHeader();

            // A Data job ends at the source page (step 2): it has no destination.
            if (Query.QueryType != QueryTypeEnum.Data && string.IsNullOrEmpty(MongoDBConnectionInfo.ConnectionString))
            {
                System.Windows.Forms.MessageBox.Show("Please select destination connection string!");
                return;
            }

            // Column information is loaded before SetDefault, which reads the mapping and the
            // order column. The saved job's source (none for a new job) tells whether it changed.
            if (Query.QueryType == QueryTypeEnum.Data)
            {
                // Finish is async void, so its caller continues once this await yields; the save
                // below runs only after the columns have loaded.
                await MappingInfo.LoadSQLTableColumnInfos((Global.LayoutViewModel.FindQueryById(Query.Id)?.SQLConnectionInfo ?? SQLConnectionInfo).Clone());
            }

            // A job run after another job or a group has no schedule of its own.
            if (Query.RunAfterQueryId != Guid.Empty)
            {
                Query.Schedule.Enable = false;
            }

            //reset integrity query
            if (!IsVisibleDataIntegrity && Query.DataIntegrity.Enable)
            {
                Query.DataIntegrity.Enable = false;
            }

            //reset integrity for all sub query
            var oldQuery = Global.LayoutViewModel.FindQueryById(Query.Id);
            // In update mode Finish works on a clone, so the registered instance with this Id is
            // given the edited DataIntegrity.Enable directly. When no job with this Id is
            // registered, nothing is copied.
            if (oldQuery != null)
            {
                if(oldQuery?.Query?.DataIntegrity != null)
                    oldQuery.Query.DataIntegrity.Enable = Query.DataIntegrity.Enable;
            }

            // oldQuery holds the order column as saved, which SetDefault compares with the edited
            // one.
            SetDefault(oldQuery);

            // Update mode saves over the job with this Id. Otherwise the job is put in the group
            // given by CreateQueryInGroupId and added as new.
            if (IsUpdateMode)
            {
                AppSetting.Instance.SaveSetting(this);
                if (Updated != null)
                { Updated(this, this); }
            }
            else
            {
                Query.GroupId = Global.LayoutViewModel.CreateQueryInGroupId;
                AppSetting.Instance.AddNewQuery(this);
                if (Added != null)
                { Added(this, this); }
            }
			
			// Reached only after a save; every validation failure above returns before this point.
			if (OnYesClick != null)
            {
                OnYesClick();
            }
        }

        /// <summary>
        /// Raises the static Updated event for this job without saving anything.
        /// </summary>
        public void TriggerUpdate()
        {
            if (Updated != null)
            {
                Updated(this, this);
            }
        }

        /// <summary>
        /// Order value rule, traced: old order column "Id" and new "UpdatedAt" resets
        /// LastOrderValue to GetStartOrderValue(); the same column keeps it; if either side has no
        /// column, nothing is compared. In every case a value still null is filled in. Unchecked
        /// mapping columns lose their selected destination field.
        /// </summary>
        void SetDefault(QueryViewModel oldQuery)
        {
            if (oldQuery != null)
            {
                //change order value & reset lasted value
                if (oldQuery.InsertAndUpdateInfo.OrderColumnSelected != null && InsertAndUpdateInfo.OrderColumnSelected != null)
                {
                    if (oldQuery.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName !=
                        InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)
                    {
                        LastOrderValue = InsertAndUpdateInfo.GetStartOrderValue();
                    }
                }
            }

            if (LastOrderValue == null)
            {
                LastOrderValue = InsertAndUpdateInfo.GetStartOrderValue();
            }

            //reset value for unused column
            foreach (MappingColumnInfo mapItem in MappingInfo.MappingColumnInfos)
            {
                if (!mapItem.IsChecked)
                {
                    mapItem.SelectedFieldItemText = null;
                }
            }
        }


        /// <summary>
        /// Rebuilds SubQueryTabs from scratch by walking every mapping column of this job.
        /// </summary>
        public void LoadAllSubQueryTabs(List<QueryViewModel> _queryTabs)
        {
            SubQueryTabs.Clear();
            foreach (var column in MappingInfo.MappingColumnInfos)
            {
                LoadAllSubQueryTabs(column, _queryTabs);
            }
        }

        /// <summary>
        /// Only checked, non-custom columns with a SubQuery converter and a non-empty id count, and
        /// ids not found in _queryTabs are skipped. Example: a main column points to A and a column
        /// of A points to B, giving [A, B]. A job referenced twice is added once, but its columns
        /// are walked each time.
        /// </summary>
        private void LoadAllSubQueryTabs(MappingColumnInfo column, List<QueryViewModel> _queryTabs)
        {
            if (column.IsChecked == false)
            {
                return;
            }
            if (column.IsCustomColumn == true)
            {
                return;
            }

            
            if (column.EnableConverter)
            {
                if (column.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery)
                {
                    if(column.ConverterFunction.SubQueryId != Guid.Empty)
                    {
                        var subQuery = _queryTabs.Find(x => x.Query.Id == column.ConverterFunction.SubQueryId);
                        if (subQuery == null)
                        {
                            return;
                        }
                        if (IsExistSubQueryTabs(subQuery.Query.Id) == false)
                        {
                            SubQueryTabs.Add(subQuery);
                        }

                        foreach (var subColumn in subQuery.MappingInfo.MappingColumnInfos)
                        {
                            LoadAllSubQueryTabs(subColumn, _queryTabs);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linear search of the tabs by Query.Id.
        /// </summary>
        public bool IsExistSubQueryTabs(Guid id)
        {
            foreach (var item in SubQueryTabs)
            {
                if (item.Query.Id == id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only after writing a run-after label. It returns false when the list is
        /// null, when the job has no dependency, or when the id matches neither a job in the list
        /// nor a group; the caller then falls back to the schedule.
        /// </summary>
        public bool UpdateNextProcessTime(List<QueryViewModel> queryTabs)
        {
            if (queryTabs == null)
            {
                return false;
            }
            if(Query.RunAfterQueryId != Guid.Empty)
            {
                var runAfterQuery = queryTabs.Find(x => x.Query.Id == Query.RunAfterQueryId);
                if(runAfterQuery != null)
                {
                    NextProcessTime = "run after query - " + runAfterQuery.Query.Name;
                    return true;
                }
                else
                {
                    // The same id field may hold a group id; groups are looked up by its string
                    // form.
                    var group = GroupSetting.Instance.FindGroupById(Query.RunAfterQueryId.ToString());
                    if(group != null)
                    {                         
                        NextProcessTime = "run after group - " + group.Name;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Example: a next run at 14:05:09 gives "&lt;short date&gt; 14:05:09", and no next run
        /// gives an empty string. GetNextProcessTime is called up to three times for one update.
        /// </summary>
        public void UpdateNextProcessTime()
        {
            // A run-after label takes priority; the schedule is used only when no job list exists
            // or the dependency is not found.
            if (Global.LayoutViewModel != null)
            {
                if(UpdateNextProcessTime(Global.LayoutViewModel.QueryTabs))
                {
                    return;
                }
            }
            if (Query.Schedule == null)
            {
                return;
            }
            NextProcessTime = Query.Schedule.GetNextProcessTime(Query.Id) != null ? Query.Schedule.GetNextProcessTime(Query.Id).Value.ToShortDateString() + " " + Query.Schedule.GetNextProcessTime(Query.Id).Value.ToString("HH:mm:ss") : "";
        }

        /// <summary>
        /// Count 0 to 3 gives 0 to 3 trailing dots, for example 2 gives "Query is running..". Any
        /// other count leaves the text as it was.
        /// </summary>
        public void UpdateQueryStatusText(int count)
        {
            if (count == 0)
            {
                QueryStatusText = "Query is running";
            }
            else if (count == 1)
            {
                QueryStatusText = "Query is running.";
            }
            else if (count == 2)
            {
                QueryStatusText = "Query is running..";
            }
            else if (count == 3)
            {
                QueryStatusText = "Query is running...";
            }
        }

        /// <summary>
        /// With isSleep, the status shows for one second and is then cleared; the wait blocks
        /// whichever thread calls this.
        /// </summary>
        public void UpdateQueryStatusText(string status, bool isSleep = false, bool forceUpdate = false)
        {
            QueryStatusText = status;

            if (isSleep)
            {
                Thread.Sleep(1000); //đợi 1s cho label có thể update vì update async
                QueryStatusText = "";
            }
        }

        /// <summary>
        /// Deleted is raised only when the user answers Yes and DeleteQuery reports success. The
        /// event is static, so every subscriber hears of any job's deletion.
        /// </summary>
        private void HandleDeleteQuery()
        {
            var message = string.Format("Are you sure you want to delete query \"{0}\"?", Query.Name);
            if ( System.Windows.Forms.MessageBox.Show(message, "Message",
                                                      System.Windows.Forms.MessageBoxButtons.YesNo,
                                                      System.Windows.Forms.MessageBoxIcon.Question) ==
                                                      System.Windows.Forms.DialogResult.Yes)
            {
                if (AppSetting.Instance.DeleteQuery(Query.Id))
                {
                    if (Deleted != null)
                    {
                        Deleted(this, this);
                    }
                }
            }
        }

        #region auto stop execute query

        //bắt trạng thái running khi run query(null) vì chưa đủ thời gian setting trước & set lại state khi stop query
        private async void HandleRunQuery()
        {
            // The run button toggles. When idle it runs RunAsync(this, true, false, null). When
            // running it calls StopAsync with IsStoping set for the call. IsSyncing is cleared
            // after either await.
            if (IsSyncing == false)
            {
                IsSyncing = true;
                await QueryService.Instance.RunAsync(this, true, false, null);
                IsSyncing = false;
            }
            else
            {
                IsStoping = true;
                await QueryService.Instance.StopAsync(this);
                IsSyncing = false;
                IsStoping = false;
            }
        }

        //start query from gui only
        public async void RunQueryForce()
        {
            // Start-only counterpart of the toggle; it does nothing while a sync is running.
            if (IsSyncing == false)
            {
                IsSyncing = true;
                await QueryService.Instance.RunAsync(this, true, false, null);
                IsSyncing = false;
            }
        }

        //stop query only
        public async void StopQueryForce()
        {
            // Stop-only counterpart; a second call during a stop returns at once because IsStoping
            // is still set.
            if (IsSyncing)
            {
                if (IsStoping)
                {
                    return;
                }
                IsStoping = true;
                await QueryService.Instance.StopAsync(this);
                IsSyncing = false;
                IsStoping = false;
            }
        }

        //run query
        public void RunQueryAsync()
        {
            // The background thread only posts RunQueryForce through
            // Util.Util.DispatcherBeginInvoke and then ends; the run happens wherever that
            // delegate runs.
            Thread thread = new Thread(() =>
            {
                Util.Util.DispatcherBeginInvoke(() =>
                {
                    RunQueryForce();
                });
            })
            {
                IsBackground = true
            };
            thread.Start();
        }

        //update status when query is auto running
        public void UpdateWhenQueryRunning()
        {
            // Marks the job as syncing for a run started elsewhere; any exception from dispatching
            // is ignored.
            try
            {
                Util.Util.DispatcherBeginInvoke(() =>
                {
                    IsSyncing = true;
                });
            }
            catch { }
        }

        //gọi để run query từ background service (không được chỉnh sửa method này để tránh lỗi cho chức năng background service call)
        public void RunQuery(CustomQueryFilter customFilter)
        {
            // The flag is copied and reset before the test, so it cancels only this one call.
            var isNeedStopAutoResumeQuery = IsNeedStopAutoResumeQuery;
            IsNeedStopAutoResumeQuery = false;
            if (isNeedStopAutoResumeQuery)
            {
                AddLog(LogItem.Success("Stop auto resume query!"));
                return;
            }

            // This thread is not marked background, unlike those of RunQueryAsync and AddLog. The
            // dispatched delegate checks IsSyncing again and logs instead of starting a second
            // run. RunAsync gets false as its second argument, where the GUI and API paths pass
            // true.
            Thread thread = new Thread(() =>
            {
                Util.Util.DispatcherInvoke(async () =>
                {
                    if(IsSyncing)
                    {
                        AddLog(LogItem.Success("Query is running!"));
                        return;
                    }
                    IsSyncing = true;
                    await QueryService.Instance.RunAsync(this, false, false, customFilter);
                    IsSyncing = false;
                });
            });
            thread.Start();
        }

        

        //call from api
        public void RunQueryByApi(CustomQueryFilter customFilter)
        {
            // Like RunQuery, but silent when busy, with no auto-resume check, and with true, true
            // as RunAsync's flags.
            Thread thread = new Thread(() =>
            {
                Util.Util.DispatcherInvoke(async () =>
                {
                    if (IsSyncing)
                    {
                        return;
                    }
                    IsSyncing = true;
                    await QueryService.Instance.RunAsync(this, true, true, customFilter);
                    IsSyncing = false;
                });
            });
            thread.Start();
        }

        //call from api
        public string RunQueryByApiSync(CustomQueryFilter customFilter)
        {
            // Blocks its caller: it waits up to 30 minutes for a running sync to end (else returns
            // "query is busy"), starts the run, polls for its end, then returns a line from the
            // log. The waiting sleeps on the calling thread while the run goes through the
            // dispatcher.
            if(WaitQuerySyncing() == false)
            {
                return "query is busy";
            }
            // Only the dispatched delegate writes this, after RunAsync completes. If the busy
            // check inside that delegate returns early, done stays false and the loop below runs
            // until it times out.
            bool done = false;

            Util.Util.DispatcherInvoke(async () =>
            {
                if (IsSyncing)
                {
                    return;
                }
                IsSyncing = true;
                await QueryService.Instance.RunAsync(this, true, true, customFilter);
                IsSyncing = false;
                done = true;
            });

            //waiting query done
            int timeout = 30 * 60 * 1000; // 30phut

            // 1,800,000 ms counted down in 100 ms steps gives about 18,000 sleeps, roughly 30
            // minutes, before the log is read regardless.
            while (timeout >= 0)
            {
                Thread.Sleep(100);
                timeout -= 100;
                if (done == true)
                {
                    break;
                }
            }
           
            // The result is the last "Export successful file" line of this job's own log, or else
            // its last line; the editor may show another job's, or none.
            string lastLog = string.Empty;

            Util.Util.DispatcherInvoke(() =>
            {
                TextDocument doc;
                // The backup plus the not yet flushed _logText, copied under _lockThread, so the
                // result does not depend on whether the flush thread has run.
                lock (_lockThread) doc = new TextDocument(_backupLogText.ToString() + _logText);
                if (doc.LineCount > 0)
                {
                    for (int i = doc.LineCount; i >= 1; i--)
                    {
                        var line = doc.GetLineByNumber(i);
                        var lineContent = doc.GetText(line);
                        // Every line starts "[S] <time>", so the text is found within it.
                        int exportIndex = lineContent.IndexOf("Export successful file");
                        if(exportIndex >= 0)
                        {
                            // Substring drops the "[S] <time>" prefix, so the result starts at
                            // "Export successful file".
                            lastLog = lineContent.Substring(exportIndex);
                            break;
                        }
                    }
                    if(lastLog.Length == 0)
                    {
                        // Each entry ends with AppendLine, so the document's last line is empty
                        // and LineCount - 1 is the last written entry.
                        lastLog = doc.GetText(doc.GetLineByNumber(doc.LineCount - 1));
                    }
                }
            });
            return lastLog;
        }

        //set state isSyncing
        public void SetIsSyncing(bool value)
        {
            // Lets other code set the flag through Util.Util.DispatcherInvoke; the setter then
            // dispatches its own update as well.
            Util.Util.DispatcherInvoke(() =>
            {
                IsSyncing = value;
            });
        }

        #endregion

        /// <summary>
        /// Returns true at once when idle. Otherwise it checks every second and returns false after
        /// 1,800 checks (30 minutes) with the job still syncing. It reads IsSyncing, so it sees a
        /// change only after the setter's dispatched delegate has run.
        /// </summary>
        private bool WaitQuerySyncing()
        {
            if (IsSyncing == false)
            {
                return true;
            }
            else
            {
                //timeout = 30phut
                int timeout = 30*60*1000;
                while (IsSyncing)
                {
                    Thread.Sleep(1000);
                    timeout -= 1000;
                    if (timeout <= 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Makes sure a last order value exists before the reset window opens. A null value is
        /// filled from GetStartOrderValue; if that is null too, an error box is shown and the
        /// window does not open.
        /// </summary>
        private void HandleResetQuery()
        {
            if (LastOrderValue == null)
            {
                LastOrderValue = this.InsertAndUpdateInfo.GetStartOrderValue();
                if (LastOrderValue == null)
                {
                    System.Windows.Forms.MessageBox.Show("Set default order value error");
                    return;
                }
            }
            var win = new ResetQueryWindow(this);

            win.ShowDialog();
        }

        /// <summary>
        /// The setting buttons stay disabled until Dialog_Closed runs.
        /// </summary>
        private void HandleSettingQuery()
        {
            IsEnableSettingButtons = false;

            // The wizard edits a deep clone with IsUpdateMode set, so its Finish saves over this
            // job's Id. ServerName and ConnectionString are then copied from this instance onto
            // the clone.
            var newQvm = Util.Util.DeepClone<QueryViewModel>(this);
            newQvm.IsUpdateMode = true;
            newQvm.SQLConnectionInfo.ServerName = this.SQLConnectionInfo.ServerName;
            newQvm.MongoDBConnectionInfo.ConnectionString = this.MongoDBConnectionInfo.ConnectionString;

            //remove empty api custom header on last edime time
            newQvm.SQLConnectionInfo.ClearEmptyCustomApiHeader();
            newQvm.MongoDBConnectionInfo.ClearEmptyCustomApiHeader();

            var win = new DialogWindow(new CreateQueryWizardUserControl(newQvm),
                                        "Setting query " + Query.DisplayName,
                                        ParentWindow != null ? ParentWindow : Global.MainWindow);
            win.ShowCustom((int)SizeManager.Instance.Dialog.Width, (int)(SizeManager.Instance.Dialog.Height * 1.05));
            win.Closed += Dialog_Closed;
        }

        /// <summary>
        /// Returns focus to the owner window, lets the wizard control clean up through Destroy, and
        /// re-enables the setting buttons whatever the dialog's outcome.
        /// </summary>
        private void Dialog_Closed(object sender, EventArgs e)
        {
            var sourceWindow = (sender as DialogWindow)?.Owner;
            if (sourceWindow != null)
            {
                sourceWindow.Focus();
            }
            var uc = (sender as DialogWindow)?.DialogContent as CreateQueryWizardUserControl;
            if (uc != null)
            {
                uc.Destroy();
            }
            IsEnableSettingButtons = true;
        }

        /// <summary>
        /// Modal window over this instance's error log.
        /// </summary>
        private void HandleShowErrorLog()
        {
            var win = new QueryErrorLogWindow(this);
            win.ShowDialog();
        }

        /// <summary>
        /// Clearing and then setting Capacity to 16 asks each StringBuilder to shrink its buffer
        /// instead of keeping the memory of a long log. The shared editor gets an empty document.
        /// _errLog and the error count are left to HandleClearErrorLog.
        /// </summary>
        private void HandleClearLog()
        {
            lock (_lockThread)
            {
                _backupLogText.Clear();
                _backupLogText.Capacity = 16;

                _logText.Clear();
                _logText.Capacity = 16;
            }
            if (LogEditor != null)
            {
                LogEditor.Document = new TextDocument();
            }
        }

        /// <summary>
        /// The full log keeps its [E] lines; only the error-only log and its count are reset.
        /// </summary>
        public void HandleClearErrorLog()
        {
            lock (_lockThread)
            {
                _errLog.Clear();
                _errLog.Capacity = 16;
            }

            // The count and label are reset after the lock is released.
            _numErrorLog = 0;
            ErrorLogText = "Error (0)";
        }

        /// <summary>
        /// The newest part of the error log (what the error log window shows), at most maxLength
        /// characters, for the assistant's "read latest log".
        /// </summary>
        public string GetRecentErrorLogSnapshot(int maxLength)
        {
            lock (_lockThread)
            {
                // Example: 5,000 characters with maxLength 1,000 returns characters 4,000 to
                // 4,999. A log no longer than maxLength is returned whole, and the cut may start
                // inside a line.
                return _errLog.Length <= maxLength ? _errLog.ToString() : _errLog.ToString(_errLog.Length - maxLength, maxLength);
            }
        }

        /// <summary>
        /// Opens a non-modal info window for the sub job passed as the command parameter.
        /// </summary>
        private void HandleShowSubQuery(QueryViewModel subQuery)
        {
            var win = new SubQueryInfoWindow(subQuery);
            win.Show();
        }

        /// <summary>
        /// The editor works on a clone of Query.ExecuteScript. Only a non-null result from the
        /// dialog is copied back and saved; a null result leaves the stored script as it was.
        /// </summary>
        private void HandleExecuteScript()
        {
            var win = new ExecuteMongoScriptUserControl(Query.ExecuteScript.Clone(), this);
            win.ShowCustomDialog();
            if (win.ExecuteScript != null)
            {
                Query.ExecuteScript.CopyFrom(win.ExecuteScript);
                AppSetting.Instance.SaveSetting(this);
            }
        }

        /// <summary>
        /// The buttons are re-enabled in TriggerDialog_Closed. The trigger view model gets the
        /// dialog as its ParentWindow when the control's DataContext is a TriggerModel.
        /// </summary>
        private void HandleExecuteTrigger()
        {
            IsEnableSettingButtons = false;
            var uc = new TriggerUserControl(this);
            var win = new DialogWindow(uc,
                "Trigger Setting " + Query.DisplayName,
                ParentWindow != null ? ParentWindow : Global.MainWindow);
            var vm = uc.DataContext as TriggerModel;
            if (vm != null)
            {
                vm.ParentWindow = win;
            }
            win.Closed += TriggerDialog_Closed;
            win.ShowCustom(1000, 550);
        }

        /// <summary>
        /// UpdateTrigger is called before uc.Trigger is read. A non-null trigger replaces
        /// Query.Trigger, is saved and is logged; the finally re-enables the buttons even if saving
        /// throws.
        /// </summary>
        private void TriggerDialog_Closed(object sender, EventArgs e)
        {
            try
            {
                var sourceWindow = (sender as DialogWindow)?.Owner;
                if (sourceWindow != null)
                {
                    sourceWindow.Focus();
                }
                var uc = (sender as DialogWindow)?.DialogContent as TriggerUserControl;
                if (uc != null)
                {
                    uc.UpdateTrigger();
                    if (uc.Trigger != null)
                    {
                        Query.Trigger = uc.Trigger;
                        AppSetting.Instance.SaveSetting(this);
                        AddLog(LogItem.Success("Update trigger successfully!"));
                    }
                }
                
            }
            finally
            {
                IsEnableSettingButtons = true;
            }


        }

        /// <summary>
        /// Opens the dialog at 80% of the standard dialog size; the control gets the window through
        /// its Dialog property.
        /// </summary>
        private void HandleDataIntegrity()
        {
            IsEnableSettingButtons = false;
            var uc = new DataIntegrityUserControl(this);
            var win = new DialogWindow(uc,
                "Data Integrity " + Query.DisplayName,
                ParentWindow != null ? ParentWindow : Global.MainWindow);
            uc.Dialog = win;
            win.Closed += DataIntegrityDialog_Closed;
            win.ShowCustom((int)(SizeManager.Instance.Dialog.Width * 0.8), (int)(SizeManager.Instance.Dialog.Height * 0.8));
        }

        /// <summary>
        /// Saves only when IsChanged finds the edited settings differ from Query.DataIntegrity. It
        /// copies them into the existing object rather than replacing it.
        /// </summary>
        private void DataIntegrityDialog_Closed(object sender, EventArgs e)
        {
            try
            {
                var sourceWindow = (sender as DialogWindow)?.Owner;
                if (sourceWindow != null)
                {
                    sourceWindow.Focus();
                }
                var uc = (sender as DialogWindow)?.DialogContent as DataIntegrityUserControl;
                if (uc != null && uc.DataIntegrity != null)
                {
                    if(uc.DataIntegrity.IsChanged(Query.DataIntegrity))
					{
                        Query.DataIntegrity.CopyFrom(uc.DataIntegrity);
                        AppSetting.Instance.SaveSetting(this);
                    }
                }
            }
            finally
            {
                IsEnableSettingButtons = true;
            }
        }
        
        /// <summary>
        /// Opens a non-modal list of the job's synced files and their times. On closing, each save
        /// option is copied into the detail setting when it differs. The detail is saved once if
        /// anything changed.
        /// </summary>
        private void HandleShowOnShowSyncedFiles()
        {
            var window = new SyncedFilesWindow(SQLConnectionInfo.GetFilesSyncedInFile(Query.Id), SQLConnectionInfo.GetFilesTimeSyncedInFile(Query.Id), Query.Id);
            window.Show();
            window.Closing += (object e, System.ComponentModel.CancelEventArgs s) =>
            {
                var setting = AppSetting.Instance.GetQueryDetailSettingWithoutLock(Query.Id);
                bool isChanged = false;
                if (setting != null && window.ViewModel.SaveFileSynced != setting.SaveFilesSynced)
                {
                    setting.SaveFilesSynced = window.ViewModel.SaveFileSynced;
                    isChanged = true;
                }
                if (setting != null && window.ViewModel.SaveFileSyncedToMemory != setting.SaveFileSyncedToMemory)
                {
                    setting.SaveFileSyncedToMemory = window.ViewModel.SaveFileSyncedToMemory;
                    isChanged = true;
                }
                // Only counts are compared, and only when a stored list exists. A list edited to
                // the same length is not written back. An entry whose time reads "NONE" is stored
                // with a null time.
                if (SQLConnectionInfo.GetFilesSynced(Query.Id) != null && window.ViewModel.SyncedFiles.Count != SQLConnectionInfo.GetFilesSynced(Query.Id).Count)
                {
                    SQLConnectionInfo.SetFilesSynced(new List<string>(), new Dictionary<string, string>(), Query.Id);
                    foreach (var item in window.ViewModel.SyncedFiles)
                    {
                        SQLConnectionInfo.AddFileSynced(item.FilePath, item.Time == "NONE" ? null : item.Time, Query.Id);
                    }
                    isChanged = true;
                }
                if(isChanged)
                {
                    AppSetting.Instance.SaveDetailQuery(Query.Id);
                }
            };
        }

        /// <summary>
        /// Depth first, this deep-clones every sub job that query's mapping references.
        /// subQueryExists maps old id to new id. Repointing writes into query's own columns, which
        /// belong to the clone being built, so the source jobs keep their ids.
        /// </summary>
        void GetAllSubQuery(QueryViewModel query, List<QueryViewModel> subQueries, Dictionary<Guid, Guid> subQueryExists)
        {
            foreach (var mapInfo in query.MappingInfo.MappingColumnInfos)
            {
                if (mapInfo.IsChecked && !mapInfo.IsCustomColumn && mapInfo.EnableConverter && mapInfo.ConverterFunction != null &&
                    mapInfo.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery)
                {
                    // Example: columns c1 and c2 both point to A, and A points to B. The result is
                    // [A', B'], with c1 and c2 on A' and A' on B'.
                    if (subQueryExists.ContainsKey(mapInfo.ConverterFunction.SubQueryId))
                    {
                        mapInfo.ConverterFunction.SubQueryId = subQueryExists[mapInfo.ConverterFunction.SubQueryId];
                        continue;
                    }
                    var subQuery = Global.LayoutViewModel.FindQueryById(mapInfo.ConverterFunction.SubQueryId);
                    if (subQuery != null)
                    {
                        subQuery = Util.Util.DeepClone<QueryViewModel>(subQuery);
                        var oldId = subQuery.Query.Id;
                        subQuery.Query.Id = Guid.NewGuid();
                        // Each sub-job clone gets a new Guid and " (Copy)" appended to its name.
                        // Its Bk fields are set from its current server name and connection
                        // string, as HandleDuplicateQuery does for the main copy.
                        subQuery.SQLConnectionInfo.BkServerName = subQuery.SQLConnectionInfo.ServerName;
                        subQuery.MongoDBConnectionInfo.BkConnectionString = subQuery.MongoDBConnectionInfo.ConnectionString;

                        subQuery.Query.Name = subQuery.Query.Name + " (Copy)";
                        mapInfo.ConverterFunction.SubQueryId = subQuery.Query.Id;
                        subQueryExists.Add(oldId, subQuery.Query.Id);
                        subQueries.Add(subQuery);
                        GetAllSubQuery(subQuery, subQueries, subQueryExists);
                    }
                }
            }
        }

        /// <summary>
        /// A blank or whitespace name from the window means nothing is created. The copy gets a new
        /// Id, the trimmed name and a new id for each trigger.
        /// </summary>
        private void HandleDuplicateQuery()
        {
            bool isMainQuery = Query.QueryType == QueryTypeEnum.Main;
            var win = new DuplicateQueryWindow(Query.Name, isMainQuery);
            win.ShowDialog();
            if (!string.IsNullOrWhiteSpace(win.NewQueryName))
            {
                var newQvm = Util.Util.DeepClone<QueryViewModel>(this);
                newQvm.Query.Id = Guid.NewGuid();
                newQvm.SQLConnectionInfo.BkServerName = newQvm.SQLConnectionInfo.ServerName;
                newQvm.MongoDBConnectionInfo.BkConnectionString = newQvm.MongoDBConnectionInfo.ConnectionString;
                newQvm.Query.Name = win.NewQueryName.Trim();
                if (newQvm.Query.Trigger != null && newQvm.Query.Trigger.Triggers.Count > 0)
                {
                    foreach (var item in newQvm.Query.Trigger.Triggers)
                    {
                        item.Id = Guid.NewGuid();
                    }
                }

                // For a main job with CopyAllSubQuery, the sub-job clones also get new trigger
                // ids. The main copy is appended last, all are added in one AddNewQueries call,
                // and Added is raised for each in list order.
                if (isMainQuery && win.CopyAllSubQuery)
                {
                    var subQueries = new List<QueryViewModel>();
                    Dictionary<Guid, Guid> subQueryExists = new Dictionary<Guid, Guid>();
                    GetAllSubQuery(newQvm, subQueries, subQueryExists);

                    //new Guid for sub query
                    foreach (var subQuery in subQueries)
                    {
                        if (subQuery.Query.Trigger != null && subQuery.Query.Trigger.Triggers.Count > 0)
                        {
                            foreach (var item in subQuery.Query.Trigger.Triggers)
                            {
                                item.Id = Guid.NewGuid();
                            }
                        }
                    }
                    subQueries.Add(newQvm);
                    AppSetting.Instance.AddNewQueries(subQueries);
                    foreach (var subQuery in subQueries)
                    {
                        if (Added != null)
                        { Added(subQuery, subQuery); }
                    }
                }
                else
                {
                    AppSetting.Instance.AddNewQuery(newQvm);
                    if (Added != null)
                    { Added(newQvm, newQvm); }
                }
                
            }
        }

        /// <summary>
        /// Cache of today's log folder; WriteLogToFile rebuilds it when the day of the month
        /// changes.
        /// </summary>
        private string _lastLogDir;
        private int _lastLogDay = -1;

        /// <summary>
        /// Formats each entry as a tag ([E], [S], [I], [W], [N]) followed by log.Time and
        /// log.Content with no separator added. It appends the entry to _logText, and error entries
        /// also to _errLog. An entry whose LogColor is Empty carries no text: with an editor it
        /// resets or refills the editor, and on the service path it is ignored.
        /// </summary>
        public void AddLog(LogItem log)
        {
            if (LogEditor != null)
            {
                lock (_lockThread)
                {
                    //clear log
                    if(log.LogColor == LogColorEnum.Empty && _backupLogText.Length == 0)
                    {
                        // An empty-color entry when the backup is empty gives the editor a new
                        // empty document. No flush thread starts, and Release is not called on
                        // this path.
                        try
                        {
                            // BeginInvoke, not Invoke: waiting on the UI thread while holding the
                            // lock would deadlock with a UI-thread AddLog waiting for the lock.
                            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                LogEditor.Document = new TextDocument();
                            }));
                        }
                        catch { }
                        return;
                    }

                    if (log.LogColor != LogColorEnum.Empty)
                    {
                        //find timeout to call for setting timeout
                        if (!string.IsNullOrEmpty(log.Content))
                        {
                            // An entry mentioning "timeout" or "timed out" in any case, or
                            // containing the Japanese text in the third check, is passed to
                            // AutoUpdaterApplication.ReportTimeoutError.
                            if (log.Content.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0 || log.Content.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0 || log.Content.IndexOf("タイムアウト", StringComparison.Ordinal) >= 0)
                            {
                                AutoUpdaterApplication.ReportTimeoutError(log.Content);
                            }
                        }

                        if (log.LogType == LogTypeEnum.Error)
                        {
                            _logText.AppendLine("[E] " + log.Time + log.Content);
                            _errLog.AppendLine("[E] " + log.Time + log.Content);

                            _numErrorLog++;
                            // Example: at 10,000,001 errors the count drops to 9,900,001, which
                            // keeps the counter bounded.
                            if (_numErrorLog > 10000000)
                            {
                                _numErrorLog -=  100000;
                            }

                            // Above 10,000,000 characters, the oldest 200,000 are dropped each
                            // time an error is added. The cut is by character count, so the first
                            // kept line may start mid-entry.
                            if (_errLog.Length > 10000000)
                            {
                                _errLog.Remove(0, 200000);
                            }
                        }
                        else if (log.LogType == LogTypeEnum.Success)
                        {
                            _logText.AppendLine("[S] " + log.Time + log.Content);
                        }
                        else if (log.LogType == LogTypeEnum.Info)
                        {
                            _logText.AppendLine("[I] " + log.Time + log.Content);
                        }
                        else if (log.LogType == LogTypeEnum.Warning)
                        {
                            _logText.AppendLine("[W] " + log.Time + log.Content);
                        }
                        else if (log.LogType == LogTypeEnum.Normal)
                        {
                            _logText.AppendLine("[N] " + log.Time + log.Content);
                        }

                        // WriteLogIdx 0 turns file logging off; other values choose which entry
                        // types go to the file.
                        if(Query.WriteLogIdx > 0)
                        {
                            WriteLogToFile(log);
                        }
                    }
                    else //clear log
                    {
                        // An empty-color entry with a non-empty backup refills the editor from a
                        // snapshot of the backup. The snapshot is taken under the lock, so the
                        // dispatched delegate does not read a builder that is being changed.
                        try
                        {
                            var backupText = _backupLogText.ToString();
                            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                LogEditor.Text = backupText;
                            }));
                        }
                        catch { }
                    }
                    log.Release();
                    log = null;

                    //start thread for update log (text report)
                    if (!_startUpdateLogThread)
                    {
                        // Only the first caller after the flush thread exits starts a new one. The
                        // others return here, leaving their text in _logText for the running
                        // thread.
                        _startUpdateLogThread = true;
                    }
                    else
                    {
                        return;
                    }
                }

                // Every 100 ms, this moves pending text into the backup, capped like _errLog, and
                // posts it to the editor. After a little over 100 idle passes in a row, about 10
                // seconds, it clears the flag under the lock and exits, so a later AddLog starts a
                // new thread.
                _updateLogThread = new Thread(() =>
                {
                    int countLoop = 0, countTrimLog = 0;
                    while (true)
                    {
                        Thread.Sleep(100);
                        string logTxt = null;
                        lock (_lockThread)
                        {
                            if (_logText.Length > 0)
                            {
                                logTxt = _logText.ToString();
                                _logText.Clear();

                                _backupLogText.Append(logTxt);
                                if (_backupLogText.Length > 10000000)
                                {
                                    _backupLogText.Remove(0, 200000);
                                }
                            }
                            //biến countLoop được thêm vào để tránh đóng thread ngay sau khi log
                            else if (countLoop++ > 100)
                            {
                                // Clearing the flag and leaving the loop happen under the same
                                // lock that AddLog checks, so text added after this point starts a
                                // new thread.
                                _startUpdateLogThread = false;
                                break;
                            }
                        }

                        if (logTxt != null)
                        {
                            countLoop = 0;
                            // For a Data job that is not the selected tab, the text goes to the
                            // backup only; it reaches the editor only if the editor is later
                            // refilled from the backup.
                            if (LayoutViewModel.SelectedQueryId != Query.Id && Query.QueryType == QueryTypeEnum.Data)//chi cap nhat doi voi tab data va group
                            {
                                continue;
                            }

                            try
                            {
                                if (Application.Current != null)
                                {
                                    // countTrimLog is shared by the posted delegates, so every
                                    // 101st post checks the editor's line count.
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        //check log editor.document limit need trim
                                        if (countTrimLog++ > 100)
                                        {
                                            countTrimLog = 0;
                                            //clear em much log
                                            TrimLogIfNeeded();
                                        }

                                        // The editor is shared by the tabs: only the job it shows writes into it.
                                        if (LogEditor.DataContext == this)
                                        {
                                            LogEditor.AppendText(logTxt);
                                            if (AutoScrollLog)
                                            {
                                                LogEditor.ScrollToEnd();
                                            }
                                        }
                                        // ErrorLogText is updated for this job even when the
                                        // editor shows another job.
                                        ErrorLogText = string.Format("Error ({0})", _numErrorLog);
                                    }));
                                }
                            }
                            catch { }
                        }
                    }
                });
                _updateLogThread.IsBackground = true;
                _updateLogThread.Start();
            }
            else
            {
                //call from svc
                if (log.LogColor != LogColorEnum.Empty)
                {
                    // Without an editor, entries are formatted the same way and moved straight
                    // from _logText into _backupLogText, under the same 10,000,000-character cap,
                    // without taking _lockThread.
                    if (log.LogType == LogTypeEnum.Error)
                    {
                        _logText.AppendLine("[E] " + log.Time + log.Content);
                        _errLog.AppendLine("[E] " + log.Time + log.Content);

                        _numErrorLog++;
                        if (_numErrorLog > 10000000)
                        {
                            _numErrorLog -= 100000;
                        }

                        if (_errLog.Length > 10000000)
                        {
                            _errLog.Remove(0, 200000);
                        }
                    }
                    else if (log.LogType == LogTypeEnum.Success)
                    {
                        _logText.AppendLine("[S] " + log.Time + log.Content);
                    }
                    else if (log.LogType == LogTypeEnum.Info)
                    {
                        _logText.AppendLine("[I] " + log.Time + log.Content);
                    }
                    else if (log.LogType == LogTypeEnum.Warning)
                    {
                        _logText.AppendLine("[W] " + log.Time + log.Content);
                    }
                    else if (log.LogType == LogTypeEnum.Normal)
                    {
                        _logText.AppendLine("[N] " + log.Time + log.Content);
                    }
                    _backupLogText.Append(_logText.ToString());
                    _logText.Clear();
                    if (_backupLogText.Length > 10000000)
                    {
                        _backupLogText.Remove(0, 200000);
                    }

                    if (Query.WriteLogIdx > 0)
                    {
                        WriteLogToFile(log);
                    }

                    log.Release();
                    log = null;
                }
            }

            
        }

        /// <summary>
        /// Called on the dispatcher from the flush thread.
        /// </summary>
        private void TrimLogIfNeeded()
        {
            var document = LogEditor.Document;
            if (document == null)
            {
                return;
            }
            int numberLinesNeedTrim = 1000000;
            int numberLinesTrimed = 5000; //number lines remove each time trim
            if (document.LineCount > numberLinesNeedTrim)
            {
                var line = document.GetLineByNumber(numberLinesTrimed);
                document.Remove(0, line.EndOffset);
            }
        }

        /// <summary>
        /// WriteLogIdx selects which types are written: 1 all types, 2 errors, 3 info and errors, 4
        /// success and errors, 5 info, success and errors. Any other value writes nothing.
        /// </summary>
        private void WriteLogToFile(LogItem log)
        {
            switch (Query.WriteLogIdx)
            {
                case 1:
                    WriteLogToFile(log.LogType, log.Content);
                    break;
                case 2:
                    if (log.LogType == LogTypeEnum.Error)
                        WriteLogToFile(log.LogType, log.Content);
                    break;
                case 3:
                    if (log.LogType == LogTypeEnum.Info || log.LogType == LogTypeEnum.Error)
                        WriteLogToFile(log.LogType, log.Content);
                    break;
                case 4:
                    if (log.LogType == LogTypeEnum.Success || log.LogType == LogTypeEnum.Error)
                        WriteLogToFile(log.LogType, log.Content);
                    break;
                case 5:
                    if (log.LogType == LogTypeEnum.Info || log.LogType == LogTypeEnum.Success || log.LogType == LogTypeEnum.Error)
                        WriteLogToFile(log.LogType, log.Content);
                    break;
            }
        }

        /// <summary>
        /// Each entry is appended as "HH:mm:ss - &lt;type&gt; - &lt;message&gt;", where Warning and
        /// Normal entries are labelled Info. The file is opened and closed for each entry, and any
        /// I/O error is swallowed, so a failed write only loses that entry.
        /// </summary>
        private void WriteLogToFile(LogTypeEnum type, string msg)
        {
            try
            {
                var now = DateTime.Now;
                // Only the day of the month is compared. When it changes, the path
                // logs/<yyyy_MM_dd> under the application base directory is rebuilt, and each
                // folder is created if missing.
                if (_lastLogDir == null || _lastLogDay != now.Day)
                {
                    _lastLogDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                    if (!System.IO.Directory.Exists(_lastLogDir))
                    {
                        System.IO.Directory.CreateDirectory(_lastLogDir);
                    }

                    _lastLogDir = System.IO.Path.Combine(_lastLogDir, now.ToString("yyyy_MM_dd"));
                    if (!System.IO.Directory.Exists(_lastLogDir))
                    {
                        System.IO.Directory.CreateDirectory(_lastLogDir);
                    }
                    _lastLogDay = now.Day;
                }
                var typeName = type == LogTypeEnum.Error ? "Error" : type == LogTypeEnum.Success ? "Success" : "Info";
                // One file per job and day: the name passed through RemoveSpecialCharacters, an
                // underscore, the Id and ".txt". Including the Id keeps jobs with equal names in
                // separate files.
                var logFile = System.IO.Path.Combine(_lastLogDir, ObdeNix.Common.Helpers.StringHelper.RemoveSpecialCharacters(Query.Name, true) + "_" + Query.Id + ".txt"); 
                using (System.IO.StreamWriter file = System.IO.File.AppendText(logFile))
                {
                    file.WriteLine(now.ToString("HH:mm:ss") + " - " + typeName + " - " + msg);
                }
            }
            catch { }
        }

        /// <summary>
        /// Static: subscribers hear about every job's changes, and the sender and the argument are
        /// the same instance.
        /// </summary>
        public static event EventHandler<QueryViewModel> Deleted;
        public static event EventHandler<QueryViewModel> Updated;
        public static event EventHandler<QueryViewModel> Added;
        /// <summary>
        /// Let other code raise Added or Updated for a given instance, as the instance methods do
        /// for themselves.
        /// </summary>
        public static void OnQueryAdded(QueryViewModel queryViewModel)
        {
            if (Added != null)
            {
                Added(queryViewModel, queryViewModel);
            }
        }
        public static void OnQueryUpdated(QueryViewModel queryViewModel)
        {
            if (Updated != null)
            {
                Updated(queryViewModel, queryViewModel);
            }
        }




        /// <summary>
        /// isError is ignored; the flag is recomputed from the model each time.
        /// </summary>
        private void ErrorValueChangedStep1(bool isError)
        {
            CanNextStep1 = Query.IsValidInfomation;
        }

        /// <summary>
        /// A Data job's source page is its last: it can finish there but not go next. Other jobs
        /// can go next but not finish there. A model not yet assigned leaves both flags false.
        /// </summary>
        private void ErrorValueChangedStep2(bool isError)
        {
            if (Query.QueryType == QueryTypeEnum.Data)
            {
                CanFinishStep2 = ((SQLConnectionInfo != null) && SQLConnectionInfo.IsValidInfomation);
                CanNextStep2 = false;
            }
            else
            {
                CanNextStep2 = ((SQLConnectionInfo != null) && SQLConnectionInfo.IsValidInfomation);
                CanFinishStep2 = false;
            }
        }

        private void ErrorValueChangedStep3(bool isError)
        {
            // The data-integrity notification is also raised here, because its visibility depends
            // on the destination type chosen on this page.
            CanNextStep3 = ((MongoDBConnectionInfo != null) && MongoDBConnectionInfo.IsValidInfomation);
            if(MongoDBConnectionInfo != null)
            {
                OnPropertyChanged("IsVisibleDataIntegrity");
            }
        }

        /// <summary>
        /// Recomputed from the mapping model each time it reports a change.
        /// </summary>
        private void ErrorValueChangedStep4(bool isError)
        {
            CanNextStep4 = MappingInfo.IsValidInfomation;
        }


        /// <summary>
        /// Finish becomes available only when the insert/update model exists and is valid.
        /// </summary>
        private void ErrorValueChangedStep5(bool isError)
        {
            CanFinish = ((InsertAndUpdateInfo != null) && InsertAndUpdateInfo.IsValidInfomation);
        }

        /// <summary>
        /// Given to the destination model in the constructor; true when the source is MongoDB or
        /// Oracle. It reads SQLConnectionInfo when called, so it follows later source changes.
        /// </summary>
        private bool CheckVisibleFastExport()
        {
            return (SQLConnectionInfo != null && (SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB || SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle));
        }

        /// <summary>
        /// Short label per type: SQL Server is labelled "SQL", and any other value gives "None".
        /// </summary>
        public static string GetServerTypeName(int type)
        {
            switch (type)
            {
                case (int)ServerTypeEnum.SQLServer:
                    return "SQL";
                case (int)ServerTypeEnum.MySQL:
                    return "MySQL";
                case (int)ServerTypeEnum.Oracle:
                    return "Oracle";
                case (int)ServerTypeEnum.Excel:
                    return "Excel";
                case (int)ServerTypeEnum.CSV:
                    return "CSV";
                case (int)ServerTypeEnum.JSON:
                    return "JSON";
                case (int)ServerTypeEnum.API:
                    return "API";
                case (int)ServerTypeEnum.MongoDB:
                    return "MongoDB";
                default:
                    return "None";
            }
        }

        /// <summary>
        /// Ctrl+F shows the filter of the model for the current page. Other keys, and pages without
        /// a filter such as "InfoPage", do nothing.
        /// </summary>
        public void OnKeyDown(Key key, bool isPressCtrl)
        {
            if(isPressCtrl && key == Key.F)
            {
                if (CurrentPage == "SQLServer")
                {
                    SQLConnectionInfo.IsVisibleFilter = true;
                }
                else if (CurrentPage == "MongoDb")
                {
                    MongoDBConnectionInfo.IsVisibleFilter = true;
                }
                else if (CurrentPage == "InsertAndUpdate")
                {
                    InsertAndUpdateInfo.IsVisibleFilter = true;
                }
            }
        }
    }
}
