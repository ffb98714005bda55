/*
 * Backs the main window's query tabs, the layout switch and the dialogs it opens. LoadQueryTabs
 * deep-clones the stored queries into _queryTabs. UpdateDisplayQueryTabs then builds
 * DisplayQueryTabs from that list: main queries, plus sub-queries that no other query's mapping
 * refers to. The static QueryViewModel Added, Deleted and Updated events change _queryTabs and
 * rebuild the displayed list. The selected tab index and the group panel width are saved to
 * StateSetting, and the vertical or horizontal choice is read from and saved to GroupSetting. The
 * constructor must build both collections and load them before QueryService.Start receives
 * _queryTabs.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Newtonsoft.Json;
using SQLServer2MongoDb.Util;
using Newtonsoft.Json.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Windows;
using SQLServer2MongoDb.Views.Setting;
using SQLServer2MongoDb.Views.Query;
using ObdeNix.CrossSync.Windows;
using System.IO.Compression;
using ObdeNix.CrossSync.Settings;
using ObdeNix.CrossSync.Models;

namespace SQLServer2MongoDb.ViewModels
{
    public class LayoutViewModel : BaseViewModel
    {
        /// <summary>
        /// Every query, sub-queries included; DisplayQueryTabs is the filtered subset that the tab
        /// control binds to.
        /// </summary>
        private List<QueryViewModel> _queryTabs;
        private ObservableCollection<QueryViewModel> _displayQueryTabs;
        /// <summary>
        /// -1 means no tab is selected. The value indexes DisplayQueryTabs, not _queryTabs.
        /// </summary>
        private int _selectedQueryTabIndex = -1;
        private Visibility _visibleQueryTabControl = Visibility.Collapsed;
        private int _windowWidth = 100;
        private int _windowHeight = 100;
        private GridLength _groupTabWidth = new GridLength(0);
        private GridLength _splitterWidth = new GridLength(0);
        private string _tabTitle = "";
        /// <summary>
        /// Each of these references is non-null only while its window is open, so a second request
        /// focuses the existing window instead of opening another.
        /// </summary>
        private SearchQueryWindow _searchQueryWindow;
        private DialogWindow _settingDialog;
        private Window _configWindow;

        public List<QueryViewModel> QueryTabs
        {
            get { return _queryTabs; }

        }
        public ObservableCollection<QueryViewModel> DisplayQueryTabs
        {
            get { return _displayQueryTabs; }
            set
            {
                _displayQueryTabs = value;
                OnPropertyChanged("DisplayQueryTabs");
            }
        }

        /// <summary>
        /// Static, so it holds the id of the last tab selected by any instance. It is updated only
        /// when the new index falls inside DisplayQueryTabs.
        /// </summary>
        public static Guid SelectedQueryId = Guid.Empty;

        public int SelectedQueryTabIndex
        {
            get { return _selectedQueryTabIndex; }
            // There is no equality check, so assigning the same index again still notifies, saves
            // to StateSetting and appends a load-log entry to the tab.
            set
            {
                _selectedQueryTabIndex = value;
                OnPropertyChanged("SelectedQueryTabIndex");
                StateSetting.Instance.UpdateSelectedQueryTabIndex(value);
                UpdateWhenSelectedTabIndexChanged(value);
            }
        }

        public Visibility VisibleQueryTabControl
        {
            get { return _visibleQueryTabControl; }
            set
            {
                _visibleQueryTabControl = value;
                OnPropertyChanged("VisibleQueryTabControl");
            }
        }

        public int WindowWidth
        {
            get { return _windowWidth; }
            set
            {
                _windowWidth = value;
                OnPropertyChanged("WindowWidth");
            }
        }

        public int WindowHeight
        {
            get { return _windowHeight; }
            set
            {
                _windowHeight = value;
                OnPropertyChanged("WindowHeight");
            }
        }

        [JsonIgnore]
        public GridLength GroupTabWidth
        {
            get { return _groupTabWidth; }
            set
            {
                _groupTabWidth = value;
                OnPropertyChanged("GroupTabWidth");

                // The width is saved only in vertical mode. Horizontal mode sets it to 0, and
                // saving that would overwrite the user's panel width.
                if(ObdeNix.CrossSync.Settings.GroupSetting.Instance.Setting.IsVerticalTabItem)
                {
                    StateSetting.Instance.UpdateGroupTabWidth((int)value.Value);
                }
            }
        }

        [JsonIgnore]
        public GridLength SplitterWidth
        {
            get { return _splitterWidth; }
            set
            {
                _splitterWidth = value;
                OnPropertyChanged("SplitterWidth");
            }
        }
        /// <summary>
        /// Assignments are ignored. Both layout flags are always read from GroupSetting, and
        /// UpdateLayoutType raises their change notifications.
        /// </summary>
        [JsonIgnore]
        public bool IsHorizontalLayout
        {
            get { return !ObdeNix.CrossSync.Settings.GroupSetting.Instance.Setting.IsVerticalTabItem; }
            set
            {

            }
        }

        [JsonIgnore]
        public bool IsVerticalLayout
        {
            get { return ObdeNix.CrossSync.Settings.GroupSetting.Instance.Setting.IsVerticalTabItem; }
            set
            {

            }
        }

        [JsonIgnore]
        public string TabTitle
        {
            get { return _tabTitle; }
            set
            {
                _tabTitle = value;
                OnPropertyChanged("TabTitle");
            }
        }

        /// <summary>
        /// Set by HandleCreateQueryWizard before the wizard opens. It is null when the wizard
        /// starts without a group and is not cleared afterward.
        /// </summary>
        [JsonIgnore]
        public string CreateQueryInGroupId { get; set; }
        #region Command Function
        public ICommand OnCreateQueryWizard { get; set; }
        public ICommand OnExitApplication { get; set; }
        public ICommand OnSearchQuery { get; set; }
        public ICommand OnGetConfig { get; set; }
        public ICommand OnSaveConfig { get; set; }
        public ICommand OnExportConfig { get; set; }
        public ICommand OnImportConfig { get; set; }
        public ICommand OnSetting { get; set; }
        public ICommand OnVerticalLayoutType { get; set; }
        public ICommand OnHorizontalLayoutType { get; set; }
        public ICommand OnAddGroupClick { get; set; }
        #endregion
        /// <summary>
        /// Linear search over every query, hidden sub-queries included. Returns null when no id
        /// matches.
        /// </summary>
        public QueryViewModel FindQueryById(Guid id)
        {
            foreach (QueryViewModel item in _queryTabs)
            {
                if (item.Query.Id == id)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Compares case-insensitively through ToLower, and the first match in list order wins. A
        /// null name throws NullReferenceException.
        /// </summary>
        public QueryViewModel FindQueryByName(string name)
        {
            foreach (QueryViewModel item in _queryTabs)
            {
                if (item.Query.Name.ToLower() == name.ToLower())
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Returns -1 when the query is not currently displayed.
        /// </summary>
        public int FindDisplayQueryIndex(QueryViewModel query)
        {
            return DisplayQueryTabs.IndexOf(query);
        }
        public LayoutViewModel()
        {
            OnCreateQueryWizard = new MyICommand(HandleCreateQueryWizard);
            OnExitApplication = new MyICommand(HandleExitApplication);
            OnSearchQuery = new MyICommand(HandleSearchQuery);
            OnGetConfig = new MyICommand(HandleGetConfig);
            OnSaveConfig = new MyICommand(HandleSaveConfig);
            OnExportConfig = new MyICommand(HandleExportConfig);
            OnImportConfig = new MyICommand(HandleImportConfig);
            OnSetting = new MyICommand(HandleSetting);
            OnVerticalLayoutType = new MyICommand(HandleVerticalLayoutType);
            OnHorizontalLayoutType = new MyICommand(HandleHorizontalLayoutType);
            OnAddGroupClick = new MyICommand(HandleAddGroupClick);

            // Commands are created first. Then the collections are created, the panel width is
            // computed from saved state, the stored queries are loaded, and the event handlers are
            // attached.
            _queryTabs = new List<QueryViewModel>();
            DisplayQueryTabs = new ObservableCollection<QueryViewModel>();
            UpdateGroupTabWidth();
            LoadQueryTabs();
            AssignEventHandle();
            QueryService.Instance.Start(_queryTabs);
        }

        /// <summary>
        /// In vertical mode a saved width of -1 is replaced by 13% of the main window's width. For
        /// a window 1000 wide this gives 129, not 130, because 0.13f widened to double is slightly
        /// under 0.13. If no window exists yet, the width stays -1 and 250 is used. In horizontal
        /// mode both widths drop to 0, and only when the splitter is currently showing.
        /// </summary>
        private void UpdateGroupTabWidth()
        {
            if(ObdeNix.CrossSync.Settings.GroupSetting.Instance.Setting.IsVerticalTabItem)
            {
                if (StateSetting.Instance.GroupTabWidth == -1 && Global.MainWindow != null && Global.MainWindow.Width > 0)
                {
                    StateSetting.Instance.GroupTabWidth = (int)(Global.MainWindow.Width * 0.13f);
                }

                GroupTabWidth = new GridLength(StateSetting.Instance.GroupTabWidth < 0 ? 250 : StateSetting.Instance.GroupTabWidth);
                SplitterWidth = new GridLength(5);
            }
            else
            {
                if (SplitterWidth.Value > 0)
                {
                    GroupTabWidth = new GridLength(0);
                    SplitterWidth = new GridLength(0);
                }
            }
        }

        private void HandleVerticalLayoutType()
        {
            UpdateLayoutType(true);
        }

        private void HandleHorizontalLayoutType()
        {
            UpdateLayoutType(false);
        }

        /// <summary>
        /// Saves the new flag first, because UpdateGroupTabWidth and both layout getters read it.
        /// The loop uses the same filter as UpdateDisplayQueryTabs, so only displayed tabs change.
        /// Their tab headers are hidden in vertical mode, where queries are reached through the
        /// group tree, and shown in horizontal mode.
        /// </summary>
        private void UpdateLayoutType(bool isVertical)
        {
            ObdeNix.CrossSync.Settings.GroupSetting.Instance.Setting.IsVerticalTabItem = isVertical;

            UpdateGroupTabWidth();
            OnPropertyChanged("IsVerticalLayout");
            OnPropertyChanged("IsHorizontalLayout");

            if (QueryTabs != null)
            {
                foreach (var query in QueryTabs)
                {
                    if (query.Query.QueryType == QueryTypeEnum.Main || !SubQueryHasUse(query.Query.Id))
                    {
                        if (ObdeNix.CrossSync.Settings.GroupSetting.Instance.Setting.IsVerticalTabItem)
                            query.VisibleTabItem = Visibility.Collapsed;
                        else query.VisibleTabItem = Visibility.Visible;
                    }
                }
            }

            // Saves the new layout choice after tabs have been shown or hidden, and redraws the
            // group tree.
            GroupSetting.Instance.Save();
            GroupSetting.Instance.OnSettingChanged();
        }

        private void HandleAddGroupClick()
        {
            // A group is added only when the dialog returns a model with a non-empty name. Each
            // new group gets a fresh Guid string as its id.
            GroupInfo model = Global.ShowGroupInfoWindow(null, new Point(50, 100));
            if(model != null && !string.IsNullOrEmpty(model.Name) )
            {
                model.Id = Guid.NewGuid().ToString();
                ObdeNix.CrossSync.Settings.GroupSetting.Instance.AddGroup(model);
            }
        }

        private void AssignEventHandle()
        {
            // These events are static on QueryViewModel, so any instance raising them reaches this
            // handler.
            QueryViewModel.Added += QueryViewModel_Added;
            QueryViewModel.Deleted += QueryViewModel_Deleted;
            QueryViewModel.Updated += QueryViewModel_Updated;
        }

        /// <summary>
        /// Updates from an unknown id are ignored. The stored query is stopped in QueryService
        /// before anything changes, and it is restarted through Update at the end.
        /// </summary>
        private async void QueryViewModel_Updated(object sender, QueryViewModel e)
        {
            var temp = FindQueryById(e.Query.Id);
            if (temp == null)
                return;

            await QueryService.Instance.StopAsync(e);

            // The cloned edit is copied into the existing instance section by section. This keeps
            // the stored tab, already in DisplayQueryTabs, as the same object, so it shares no
            // references with the editor's copy.
            QueryViewModel updatingQuery = Util.Util.DeepClone<QueryViewModel>(e);

            bool isScheduleChanged = temp.Query.Schedule.IsChange2(e.Query.Schedule);

            // The next process time is reset only when the schedule actually changed, so editing
            // other fields keeps the current timing.
            if (isScheduleChanged)
            {
                updatingQuery.Query.Schedule.SetNextProcessTime(null, e.Query.Id);
            }

            temp.MappingInfo.CopyFrom(updatingQuery.MappingInfo);
            temp.MongoDBConnectionInfo.CopyFrom(updatingQuery.MongoDBConnectionInfo);
            temp.SQLConnectionInfo.CopyFrom(updatingQuery.SQLConnectionInfo);
            temp.InsertAndUpdateInfo.CopyFrom(updatingQuery.InsertAndUpdateInfo);
            temp.Query.CopyFrom(updatingQuery.Query);
            temp.LastOrderValue = updatingQuery.LastOrderValue; // This variable must be copied after Query copied, because the original Query.LastOrderValue will be replaced. 

            temp.UpdateNextProcessTime();
            // The single & gives the same result as && here. The flag is true only when the
            // schedule is enabled, SkipNextSyncTime is set and the schedule changed.
            temp.IsNeedCheckLastChangeScheduleTime = temp.Query.Schedule.Enable && temp.Query.Schedule.SkipNextSyncTime & isScheduleChanged;
            temp.LastChangeScheduleTime = DateTime.Now;

            // Saved and displayed before QueryService.Update, so the service restarts with the
            // query as stored.
            AppSetting.Instance.SaveDetailQuery(temp.Query.Id);
            UpdateDisplayQueryTabs();
            QueryService.Instance.Update(temp, isScheduleChanged);

            ObdeNix.CrossSync.Settings.GroupSetting.Instance.OnSettingChanged();
        }

        /// <summary>
        /// The index is set from the count of _queryTabs. For example, with 2 queries left the
        /// index becomes 1. UpdateDisplayQueryTabs then applies it again only if it is below the
        /// new display count. With no queries left the index becomes -1.
        /// </summary>
        private void QueryViewModel_Deleted(object sender, QueryViewModel e)
        {
            var temp = FindQueryById(e.Query.Id);
            if (temp != null)
            {
                _queryTabs.Remove(temp);
            }
            if (_queryTabs.Count > 0)
            {
                this.SelectedQueryTabIndex = this._queryTabs.Count - 1;
            }
            else
            {
                this.SelectedQueryTabIndex = -1;
            }
            UpdateDisplayQueryTabs();

            ObdeNix.CrossSync.Settings.GroupSetting.Instance.OnSettingChanged();
        }

        private void QueryViewModel_Added(object sender, QueryViewModel e)
        {
            // The sender's object is cloned so the stored tab is separate from the one the wizard
            // still holds.
            QueryViewModel addingQuery = Util.Util.DeepClone<QueryViewModel>(e);

            _queryTabs.Add(addingQuery);
            addingQuery.UpdateNextProcessTime();
            // Set before the rebuild, so it points at the slot the new tab will take. With 3 tabs
            // shown the index becomes 3, which is still out of range, so no tab is marked selected
            // yet. After the rebuild there are 4 tabs, 3 < 4, and the index is applied again. A
            // new sub-query that is already referenced is not displayed, and no tab gets selected.
            this.SelectedQueryTabIndex = this.DisplayQueryTabs.Count;

            UpdateDisplayQueryTabs();

            ObdeNix.CrossSync.Settings.GroupSetting.Instance.OnSettingChanged();
        }


        /// <summary>
        /// The saved index is checked against _queryTabs, but DisplayQueryTabs is still empty at
        /// that point. The selection therefore takes effect only when UpdateDisplayQueryTabs
        /// applies it again, and only if it fits the displayed count.
        /// </summary>
        public void LoadQueryTabs()
        {
            _queryTabs.Clear();
            //Deep clone is more safe
            foreach (QueryViewModel item in AppSetting.Instance.QuerySetting.QueryList)
            {
                _queryTabs.Add(Util.Util.DeepClone<QueryViewModel>(item));
            }

            if (_queryTabs.Count > 0)
            {
                if (StateSetting.Instance.SelectedQueryTabIndex != -1 && StateSetting.Instance.SelectedQueryTabIndex < _queryTabs.Count)
                    this.SelectedQueryTabIndex = StateSetting.Instance.SelectedQueryTabIndex;
                else this.SelectedQueryTabIndex = 0;                
            }

            foreach(QueryViewModel query in _queryTabs)
            {
                // The whole list is passed to each query so its next process time can be computed
                // in relation to the other queries.
                query.UpdateNextProcessTime(_queryTabs);
            }

            UpdateDisplayQueryTabs();
        }

        #region Implement Event Handle
        public void HandleCreateQueryWizard()
        {
            HandleCreateQueryWizard(null);
        }

        public void HandleCreateQueryWizard(string groupId)
        {
            CreateQueryInGroupId = groupId;
            
            var wizard = new CreateQueryWizardUserControl(null);
            DialogWindow dialogWindow = new DialogWindow(wizard, "Create Query Wizard...");
            dialogWindow.ShowCustomDialog(1f, 1.05f);
        }

        public void HandleExitApplication()
        {
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Search works only in horizontal layout. A new window is created only when none is open,
        /// and it filters through the string overload below.
        /// </summary>
        private void HandleSearchQuery()
        {
            if (ObdeNix.CrossSync.Settings.GroupSetting.Instance.Setting.IsVerticalTabItem)
                return;

            if (_searchQueryWindow == null || !_searchQueryWindow.IsShowing)
            {
                _searchQueryWindow = new SearchQueryWindow(HandleSearchQuery);
            }
            if(_searchQueryWindow.IsShowing)
            {
                _searchQueryWindow.Activate();
                _searchQueryWindow.FocusTextBox();
            }
            else _searchQueryWindow.ShowCustom();
        }

        /// <summary>
        /// A blank key shows every displayed tab again. Otherwise the key is trimmed and matched
        /// case-insensitively as a substring. For example, " Orders " matches "DailyORDERS". Only
        /// tab header visibility changes; neither collection is modified.
        /// </summary>
        private void HandleSearchQuery(string searchKey)
        {
            if (ObdeNix.CrossSync.Settings.GroupSetting.Instance.Setting.IsVerticalTabItem)
                return;

            if (string.IsNullOrWhiteSpace(searchKey))
            {
                foreach(var disTab in _displayQueryTabs)
                {
                    if(disTab.VisibleTabItem == Visibility.Collapsed)
                    {
                        disTab.VisibleTabItem = Visibility.Visible;
                    }
                }
            }
            else
            {
                string key = searchKey.Trim().ToLower();
                
                foreach (var disTab in _displayQueryTabs)
                {
                    if(disTab.Query.Name.ToLower().Contains(key))
                    {
                        disTab.VisibleTabItem = Visibility.Visible;
                    }
                    else disTab.VisibleTabItem = Visibility.Collapsed;
                }
            }
        }

        public void HandleSetting()
        {
            if (_settingDialog != null)
            {
                _settingDialog.Activate();
                _settingDialog.Focus();
                return;
            }

            var settingUserControl = new SettingUserControl();
            _settingDialog = new DialogWindow(settingUserControl, "Setting", Global.MainWindow);
            settingUserControl.DialogWindow = _settingDialog;
            // The Closed handler clears _settingDialog, so the next call creates a fresh dialog.
            _settingDialog.Closed += SettingDialog_Closed;
            _settingDialog.ShowCustom();
        }

        private void SettingDialog_Closed(object sender, EventArgs e)
        {
            // Detaches the dialog from the control before the reference is dropped.
            var settingUserControl = (sender as DialogWindow)?.DialogContent as SettingUserControl;
            if (settingUserControl != null)
                settingUserControl.DialogWindow = null;

            _settingDialog = null;

            if (Global.MainWindow != null)
                Global.MainWindow.Focus();
        }

        /// <summary>
        /// Opens a separate dialog on the given tab. It is not tracked in _settingDialog, so it can
        /// exist next to the one HandleSetting opens.
        /// </summary>
        public void ShowSetting(string tab)
        {
            var settingUserControl = new SettingUserControl(tab);
            DialogWindow dialogWindow = new DialogWindow(settingUserControl, "Setting");
            dialogWindow.ShowCustomDialog();
        }

        public void RunQueryById(Guid queryId, CustomQueryFilter customFilter)
        {
            var query = FindQueryById(queryId);

            if (query == null)
                return;
            query.RunQuery(customFilter);
        }

        /// <summary>
        /// Returns an error message when the name is unknown and null once the run has been
        /// started. The sync variant throws instead and returns the query's own result.
        /// </summary>
        public string RunQueryByApi(string queryName, CustomQueryFilter customFilter)
        {
            var query = FindQueryByName(queryName);
            if (query == null)
                return "Not found query " + queryName;

            query.RunQueryByApi(customFilter);

            return null;
        }
        public string RunQueryByApiSync(string queryName, CustomQueryFilter customFilter)
        {
            var query = FindQueryByName(queryName);
            if (query == null)
                throw new Exception("Not found query " + queryName);

            return query.RunQueryByApiSync(customFilter);
        }
        #endregion

        /// <summary>
        /// Any exception is swallowed. An index outside DisplayQueryTabs, such as -1 or one set
        /// before the rebuild, changes nothing.
        /// </summary>
        private void UpdateWhenSelectedTabIndexChanged(int selIndx)
        {
            try
            {
                if (selIndx >= 0 && selIndx < DisplayQueryTabs.Count)
                {
                    SelectedQueryId = DisplayQueryTabs[selIndx].Query.Id;
                    DisplayQueryTabs[selIndx].AddLog(Util.LogItem.TriggerLoadLog());
                }
            }
            catch { }
        }
        /// <summary>
        /// Rebuilds the list from scratch. A main query also reloads its sub-query tabs from the
        /// full list. A sub-query that another query refers to is left out, because it runs inside
        /// that query; an unreferenced sub-query appears as its own tab. The index saved at the
        /// start is applied again, which repeats the setter's save and log steps. With 4 tabs
        /// shown, the title reads "Query List(4)".
        /// </summary>
        private void UpdateDisplayQueryTabs()
        {
            int selIndx = SelectedQueryTabIndex;
            _displayQueryTabs.Clear();
            foreach (QueryViewModel queryTab in _queryTabs)
            {
                if (queryTab.Query.QueryType == QueryTypeEnum.Main || !SubQueryHasUse(queryTab.Query.Id))
                {
                    if (queryTab.Query.QueryType == QueryTypeEnum.Main)
                    {
                        queryTab.LoadAllSubQueryTabs(_queryTabs);
                    }

                    if (ObdeNix.CrossSync.Settings.GroupSetting.Instance.Setting.IsVerticalTabItem)
                    {
                        queryTab.VisibleTabItem = Visibility.Collapsed;
                    }

                    _displayQueryTabs.Add(queryTab);
                }
            }
            if (selIndx < _displayQueryTabs.Count)
            {
                this.SelectedQueryTabIndex = selIndx;
            }
            VisibleQueryTabControl = _displayQueryTabs.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            TabTitle = string.Format("Query List({0})" , _displayQueryTabs.Count);
        }

        /// <summary>
        /// Returns true when any other query has a checked, non-custom, converter-enabled column
        /// whose SubQuery converter points at this id. A query's own columns are skipped, and
        /// Guid.Empty never counts as a match.
        /// </summary>
        public bool SubQueryHasUse(Guid subQueryId)
        {
            foreach (QueryViewModel queryTab in _queryTabs)
            {
                if (queryTab.Query.Id != subQueryId)
                {
                    foreach (var col in queryTab.MappingInfo.MappingColumnInfos)
                    {
                        if (col.IsChecked && !col.IsCustomColumn &&
                            col.EnableConverter &&
                            col.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery)
                        {
                            if (col.ConverterFunction.SubQueryId != Guid.Empty &&
                                col.ConverterFunction.SubQueryId == subQueryId) return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Pairs each main query's id with its DisplayName, in list order, for a combo box.
        /// </summary>
        public List<ComboboxItem<Guid>> GetAllMainQuery()
        {
            List<ComboboxItem<Guid>> result = new List<ComboboxItem<Guid>>();

            foreach(QueryViewModel queryTab in _queryTabs)
            {
                if(queryTab.Query.QueryType == QueryTypeEnum.Main)
                {
                    result.Add(ComboboxItem<Guid>.Make(queryTab.Query.Id, queryTab.Query.DisplayName));
                }
            }

            return result;
        }

        /// <summary>
        /// Changes only the displayed queries, so hidden sub-queries keep their group id. Nothing
        /// is saved here, unlike UpdateQueryGroupId.
        /// </summary>
        public void RemoveQueryGroup(string groupId)
        {
            if(DisplayQueryTabs == null)
            {
                return;
            }
            foreach(var query in DisplayQueryTabs)
            {
                if(query.Query.GroupId == groupId)
                {
                    query.Query.GroupId = null;
                }
            }
        }

        public void UpdateQueryGroupId(Guid id, string groupId)
        {
            var queryModel = FindQueryById(id);

            if (queryModel == null)
                return;

            queryModel.Query.GroupId = groupId;

            // Saved at once, so the new group assignment persists.
            AppSetting.Instance.SaveSetting(queryModel);
        }

        #region Refactor
        /// <summary>
        /// The get, save, export and import windows share the single _configWindow slot. While any
        /// of them is open, each of these commands only focuses it.
        /// </summary>
        private void HandleGetConfig()
        {
            if (FocusConfigWindow())
                return;

            ShowConfigWindow(new GetConfigWindow());
        }

        private void HandleSaveConfig()
        {
            if (FocusConfigWindow())
                return;

            // Saving needs at least one query; otherwise the command does nothing.
            if (_queryTabs.Count == 0)
                return;

            ShowConfigWindow(new SaveConfigWindow());
        }

        private void HandleExportConfig()
        {
            if (FocusConfigWindow())
                return;

            ShowConfigWindow(new ExportConfigWindow());
        }

        private void HandleImportConfig()
        {
            if (FocusConfigWindow())
                return;

            // Import reuses ExportConfigWindow and passes it the chosen file path. Cancelling the
            // file dialog opens nothing.
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Json File (*.json)|*.json",
            };
            if (openFileDialog.ShowDialog() == DialogResult.OK)
                ShowConfigWindow(new ExportConfigWindow(openFileDialog.FileName));
        }

        private bool FocusConfigWindow()
        {
            if (_configWindow != null)
            {
                _configWindow.Activate();
                _configWindow.Focus();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Opens the window non-modally, owned by the main window. Closing it clears the slot and
        /// returns focus to the main window.
        /// </summary>
        private void ShowConfigWindow(Window window)
        {
            _configWindow = window;
            _configWindow.Owner = Global.MainWindow;
            _configWindow.Closed += ConfigWindow_Closed;
            _configWindow.Show();
        }

        private void ConfigWindow_Closed(object sender, EventArgs e)
        {
            _configWindow = null;

            if (Global.MainWindow != null)
                Global.MainWindow.Focus();
        }
        #endregion
    }
}
