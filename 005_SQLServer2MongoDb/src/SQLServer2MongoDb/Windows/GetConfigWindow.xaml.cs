/*
 * Drives the wizard for importing a sync configuration from a web API. The constructor asks for a
 * sign-in; a refusal is recorded and the window closes once Loaded fires. The config list is then
 * fetched on a worker task and bound through GetConfigViewModel. Next downloads the full config
 * when needed and moves to step 2. The Update*ServerConfig methods repoint matching connections
 * and recompute whether Finish is allowed. Finish asks whether to overwrite or append, then
 * CopyConfig writes the checked queries and the sub-queries they reference into the app settings,
 * merges global functions and shuts the app down.
 */
using ObdeNix.Common.Controllers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// GetConfigWindow.xaml 的交互逻辑
    /// </summary>
    public partial class GetConfigWindow : Window
    {
        private GetConfigViewModel _viewModel;
        /// <summary>
        /// Set to the newest instance in the constructor, so other code can reach this window's
        /// public methods.
        /// </summary>
        public static GetConfigWindow GConfigWindow;
        /// <summary>
        /// _isNeedClose marks a refused sign-in. _isForceClose is set by CopyConfig. Either flag
        /// lets the window close without the confirmation prompt.
        /// </summary>
        private bool _isNeedClose = false;
        private bool _isForceClose = false;

        public GetConfigWindow()
        {
            InitializeComponent();
            GConfigWindow = this;

            // The refusal is only recorded here and is acted on in the Loaded handler.
            if (!LoginApiWindow.ShowLogin(this, false))
            {
                _isNeedClose = true;
            }

            Loaded += GetConfigWindow_Loaded;
            Closing += GetConfigWindow_Closing;
        }

        void GetConfigWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isNeedClose || _isForceClose) return;

            // The prompt appears only once a config has been chosen. Only Yes lets the window
            // close; No and Cancel keep it open.
            if (_viewModel.ConfigChoose != null)
            {
                if (MessageBox.Show("Are you sure you want to close?", "Message", MessageBoxButton.YesNoCancel, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    // Cancel close window.
                    e.Cancel = true;
                }
            }
        }

        void GetConfigWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Close here does not return on its own, so the handler returns right after it and
            // no view model or load is started after a refused sign-in.
            if (_isNeedClose)
            {
                Close();
                return;
            }

            // The view model is created only after a successful sign-in and is the DataContext for
            // all bindings.
            _viewModel = new GetConfigViewModel();
            DataContext = _viewModel;

            LoadConfig();
        }

        /// <summary>
        /// async void: the HTTP call runs on a worker task and the rest resumes on the UI thread,
        /// where it can touch the view model. A null response skips parsing and only clears the
        /// loading state.
        /// </summary>
        private async void LoadConfig()
        {
            var outputResponse = await LoadConfigAsync();
            if (outputResponse != null)
            {
                ApiResponse apiResponse = ApiResponse.Parse(outputResponse);
                if (apiResponse.statusCode == 200)
                {
                    // Configs is replaced as a whole, so UpdateDisplayConfigs below is what makes
                    // the new list visible.
                    _viewModel.Configs = JsonConvert.DeserializeObject<List<Config>>(apiResponse.data.ToString());

                    foreach (Config cfg in _viewModel.Configs)
                    {
                        // Configs the API already sent in full have their HTML-encoded config text
                        // decoded into QuerySetting. The raw string is then dropped so only the
                        // parsed form stays.
                        if (cfg.is_get_full_config)
                        {
                            cfg.QuerySetting = JsonConvert.DeserializeObject<QuerySettingInfo>(WebUtility.HtmlDecode(cfg.config));
                            // clear qSetting;
                            cfg.config = null;
                        }
                    }
                    _viewModel.UpdateDisplayConfigs();
                }
                else if (apiResponse.message == "Unauthorized" || apiResponse.message.ToLower() == "vui lòng đăng nhập")
                {
                    // The API message is matched in two forms: the English one exactly and the
                    // Vietnamese login prompt in lower case. Either counts as an expired session.
                    // If the user refuses to sign in again the window closes; otherwise the load
                    // is retried.
                    if (!LoginApiWindow.ShowLogin(this, true))
                    {
                        Close();
                    }
                    else
                    {
                        // The retry is a new LoadConfig call that clears IsLoading itself when it
                        // finishes. This call also falls through and clears it.
                        LoadConfig();
                    }
                }
                else
                {
                    MessageBox.Show(apiResponse.message);
                }
            }

            // Runs on every path, including a null response and a failed response.
            _viewModel.IsLoading = false;
        }

        private Task<object> LoadConfigAsync()
        {
            // The blocking GET runs on the thread pool to keep the UI responsive. The token is
            // read when the task runs, so a retry after signing in again sends the new token.
            return Task.Factory.StartNew<object>(() =>
            {
                return HttpController.SendGetRequest((QueryServiceInfomation)null, "/app/sync/sconfig", (Dictionary<string, string>)null, LoginApiWindow.GetToken(), 5000).Data;
            });
        }

        private void NextStepButton_Click(object sender, RoutedEventArgs e)
        {
            // Acts only on step 1 with a config selected.
            if (_viewModel.IsStep1 && _viewModel.ConfigChoose != null)
            {
                // The step-2 layout is applied only when the full config is available. A false
                // result leaves the wizard on step 1.
                LoadFullConfig(_viewModel.ConfigChoose, (success) =>
                {
                    if (!success) return;

                    _viewModel.IsStep1 = false;
                    _viewModel.IsEnablePrevStep = true;
                    _viewModel.IsEnableFinish = true;
                    _viewModel.VisibleNextButton = Visibility.Collapsed;
                    _viewModel.VisibleFinishButton = Visibility.Visible;
                    step2TitleTxt.Text = "(" + _viewModel.ConfigChoose.name + ")";
                    _viewModel.UpdateConfigQueryList();
                    // Finish is allowed only if at least one row is checked and no checked row has
                    // a source or destination error. For example, A checked and fine plus B
                    // checked with IsErrorDest disables Finish; unchecking B enables it again.
                    _viewModel.IsEnableFinish = _viewModel.ConfigQueryList.Where(x => x.IsChecked == true && (x.IsErrorSource || x.IsErrorDest)).Count() == 0
                        && _viewModel.ConfigQueryList.Where(x => x.IsChecked == true).Count() > 0;
                });
            }
        }

        private void PrevStepButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_viewModel.IsStep1)
            {
                _viewModel.IsStep1 = true;
                // Next is re-enabled only if a config is still chosen. IsEnableFinish keeps its
                // value, but the Finish button is hidden.
                _viewModel.IsEnableNextStep = _viewModel.ConfigChoose != null;
                _viewModel.IsEnablePrevStep = false;
                _viewModel.VisibleNextButton = Visibility.Visible;
                _viewModel.VisibleFinishButton = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Enforces single selection: checking one config unchecks every other row and looks the
        /// config up by id. Unchecking clears the choice. Next follows whether a config is chosen.
        /// </summary>
        public void UpdateWhenDisplayConfigCheckChange(string id, bool isCheck)
        {
            if (isCheck)
            {
                foreach (DisplayConfig dCfg in _viewModel.DisplayConfigs)
                {
                    if (dCfg.id != id)
                    {
                        dCfg.IsChecked = false;
                    }
                }

                _viewModel.ConfigChoose = _viewModel.Configs.Find(x => x.id == id);
            } 
            else
            {
                _viewModel.ConfigChoose = null;
            }
            _viewModel.IsEnableNextStep = _viewModel.ConfigChoose != null;
        }

        public Config FindConfigById(string id)
        {
           return _viewModel.Configs.Find(x => x.id == id);
        }

        /// <summary>
        /// Every step-2 row whose source has the same server type, server name and database is
        /// repointed to the given query's server. Its current TableName is first kept in
        /// ForceTableName, and its source error is cleared.
        /// </summary>
        public void UpdateSourceServerConfig(QueryViewModel query, int serverType, string serverName, string dbName)
        {
            foreach (ConfigQuery cfgQuery in _viewModel.ConfigQueryList)
            {
                if (cfgQuery.Query.SQLConnectionInfo.ServerType == serverType &&
                    cfgQuery.Query.SQLConnectionInfo.ServerName == serverName &&
                    cfgQuery.Query.SQLConnectionInfo.DatabaseName == dbName)
                {
                    cfgQuery.Query.SQLConnectionInfo.ForceTableName = cfgQuery.Query.SQLConnectionInfo.TableName;
                    cfgQuery.Query.SQLConnectionInfo.CopyServerInfo(query.SQLConnectionInfo);
                    cfgQuery.IsErrorSource = false;
                }
            }

            // The same change is applied to the chosen config's full QueryList. That list also
            // holds non-main queries that have no row, and it is what CopyConfig saves.
            foreach (QueryViewModel qVM in _viewModel.ConfigChoose.QuerySetting.QueryList)
            {
                if (qVM.SQLConnectionInfo.ServerType == serverType &&
                    qVM.SQLConnectionInfo.ServerName == serverName &&
                    qVM.SQLConnectionInfo.DatabaseName == dbName)
                {
                    qVM.SQLConnectionInfo.ForceTableName = qVM.SQLConnectionInfo.TableName;
                    qVM.SQLConnectionInfo.CopyServerInfo(query.SQLConnectionInfo);
                }
            }

            _viewModel.IsEnableFinish = _viewModel.ConfigQueryList.Where(x => x.IsChecked == true && (x.IsErrorSource || x.IsErrorDest)).Count() == 0
                     && _viewModel.ConfigQueryList.Where(x => x.IsChecked == true).Count() > 0;
        }

        /// <summary>
        /// A destination matches only when the connection string, database, user name and password
        /// all equal the given values. Each match takes the new connection details, keeps its
        /// CollectionName in ForceCollectionName and is marked connected.
        /// </summary>
        public void UpdateDestServerConfig(QueryViewModel query, string connectionString, string dbName, string username, string password)
        {
            foreach (ConfigQuery cfgQuery in _viewModel.ConfigQueryList)
            {
                if (cfgQuery.Query.MongoDBConnectionInfo.ConnectionString == connectionString &&
                    cfgQuery.Query.MongoDBConnectionInfo.DatabaseName == dbName &&
                    cfgQuery.Query.MongoDBConnectionInfo.UserName == username &&
                    cfgQuery.Query.MongoDBConnectionInfo.PassWord == password)
                {
                    cfgQuery.Query.MongoDBConnectionInfo.ForceCollectionName = cfgQuery.Query.MongoDBConnectionInfo.CollectionName;
                    cfgQuery.Query.MongoDBConnectionInfo.ConnectionString = query.MongoDBConnectionInfo.ConnectionString;
                    cfgQuery.Query.MongoDBConnectionInfo.DatabaseName = query.MongoDBConnectionInfo.DatabaseName;
                    cfgQuery.Query.MongoDBConnectionInfo.UserName = query.MongoDBConnectionInfo.UserName;
                    cfgQuery.Query.MongoDBConnectionInfo.PassWord = query.MongoDBConnectionInfo.PassWord;
                    cfgQuery.Query.MongoDBConnectionInfo.IsConnected = true;
                    cfgQuery.IsErrorDest = false;
                }
            }

            // Mirrors the row updates into the full QueryList, which includes sub-queries, so the
            // saved config carries the same destinations.
            foreach (QueryViewModel qVM in _viewModel.ConfigChoose.QuerySetting.QueryList)
            {
                if (qVM.MongoDBConnectionInfo.ConnectionString == connectionString &&
                    qVM.MongoDBConnectionInfo.DatabaseName == dbName &&
                    qVM.MongoDBConnectionInfo.UserName == username &&
                    qVM.MongoDBConnectionInfo.PassWord == password)
                {
                    qVM.MongoDBConnectionInfo.ForceCollectionName = qVM.MongoDBConnectionInfo.CollectionName;
                    qVM.MongoDBConnectionInfo.ConnectionString = query.MongoDBConnectionInfo.ConnectionString;
                    qVM.MongoDBConnectionInfo.DatabaseName = query.MongoDBConnectionInfo.DatabaseName;
                    qVM.MongoDBConnectionInfo.UserName = query.MongoDBConnectionInfo.UserName;
                    qVM.MongoDBConnectionInfo.PassWord = query.MongoDBConnectionInfo.PassWord;
                    qVM.MongoDBConnectionInfo.IsConnected = true;
                }
            }

            _viewModel.IsEnableFinish = _viewModel.ConfigQueryList.Where(x => x.IsChecked == true && (x.IsErrorSource || x.IsErrorDest)).Count() == 0
                     && _viewModel.ConfigQueryList.Where(x => x.IsChecked == true).Count() > 0;
        }

        /// <summary>
        /// Recomputes Finish with the same rule used after Next and after server changes, for
        /// callers that change row checks or errors.
        /// </summary>
        public void UpdateFinishButton()
        {
            _viewModel.IsEnableFinish = _viewModel.ConfigQueryList.Where(x => x.IsChecked == true && (x.IsErrorSource || x.IsErrorDest)).Count() == 0
                   && _viewModel.ConfigQueryList.Where(x => x.IsChecked == true).Count() > 0;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// A query counts as present if it is already in the given list. In append mode it also
        /// counts if the layout already has a query with that id, so open queries are not added
        /// twice.
        /// </summary>
        private bool IsExistSubQueryTabs(Guid id, List<QueryViewModel> allQuery, bool isOveride)
        {
            foreach (QueryViewModel q in allQuery)
            {
                if (q.Query.Id == id) return true;
            }

            if (!isOveride)
            {
                QueryViewModel qVM = Global.LayoutViewModel.FindQueryById(id);
                if (qVM != null) return true;
            }

            return false;
         }

        private void GetAllSubQuery(QueryViewModel mainQuery, List<QueryViewModel> _queryTabs, List<QueryViewModel> allQuery,  bool isOveride )
        {
            foreach (MappingColumnInfo col in mainQuery.MappingInfo.MappingColumnInfos)
            {
                GetAllSubQuery(col, _queryTabs, allQuery, isOveride);
            }
        }

        /// <summary>
        /// Walks the mapping columns. Only checked, non-custom columns whose converter is a
        /// SubQuery with a non-empty id lead anywhere. The referenced query is looked up in the
        /// config's full list; a missing id ends that branch. A found sub-query is added unless it
        /// is already present, and its own columns are walked recursively.
        /// </summary>
        private void GetAllSubQuery(MappingColumnInfo column, List<QueryViewModel> _queryTabs, List<QueryViewModel> allQuery, bool isOveride)
        {
            if (!column.IsChecked || column.IsCustomColumn) return;

            if (column.EnableConverter && column.ConverterFunction.Type == Base.Enum.ConvertFieldValueTypeEnum.SubQuery)
            {
                if (column.ConverterFunction.SubQueryId != Guid.Empty)
                {
                    QueryViewModel qVM = allQuery.Find(x => x.Query.Id == column.ConverterFunction.SubQueryId);
                    if (qVM == null) return;

                    if (!IsExistSubQueryTabs(qVM.Query.Id, _queryTabs, isOveride))
                    {
                        _queryTabs.Add(qVM);
                    }

                    foreach (MappingColumnInfo col in qVM.MappingInfo.MappingColumnInfos)
                    {
                        GetAllSubQuery(col, _queryTabs, allQuery, isOveride);
                    }
                }
            }
        }

        /// <summary>
        /// Repoints RunAfterQueryId and the sub-query converter references from oldId to newId.
        /// This applies only to the queries in the given list.
        /// </summary>
        private void UpdateOldIdByNewId(Guid oldId, Guid newId, List<QueryViewModel> queryList)
        {
            foreach (QueryViewModel query in queryList)
            {
                if (query.Query.RunAfterQueryId == oldId)
                {
                    query.Query.RunAfterQueryId = newId;
                }

                if (query.MappingInfo != null && query.MappingInfo.MappingColumnInfos != null)
                {
                    foreach (MappingColumnInfo col in query.MappingInfo.MappingColumnInfos)
                    {
                        if (col.IsChecked && !col.IsCustomColumn && col.EnableConverter 
                            && col.ConverterFunction != null && col.ConverterFunction.SubQueryId == oldId)
                        {
                            col.ConverterFunction.SubQueryId = newId;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the final query list from the checked step-2 rows and the sub-queries they
        /// reference. In append mode it also keeps the queries already open. It saves that list,
        /// then merges global functions. On success it closes the window and shuts the app down.
        /// </summary>
        private void CopyConfig(bool isOveride)
        {
            try
            {
                // The config's name is stored into its QuerySetting before that setting is saved.
                _viewModel.ConfigChoose.QuerySetting.ConfigName = _viewModel.ConfigChoose.name;

                List<QueryViewModel> queryTabs = new List<QueryViewModel>();
                List<QueryViewModel> copySubQueryTabs = new List<QueryViewModel>();

                foreach (ConfigQuery cfgQuery in _viewModel.ConfigQueryList)
                {
                    if (cfgQuery.IsChecked)
                    {
                        // Index is the 1-based position in the full QueryList, hence the - 1.
                        QueryViewModel query = _viewModel.ConfigChoose.QuerySetting.QueryList[cfgQuery.Index - 1];
                        query.Query.Name = cfgQuery.QueryName;

                        // In append mode each picked query gets a fresh Guid. Queries collected
                        // earlier that point at the old id are repointed to the new one.
                        if (!isOveride)
                        {
                            var oldId = query.Query.Id;
                            query.Query.Id = Guid.NewGuid();

                            UpdateOldIdByNewId(oldId, query.Query.Id, queryTabs);
                            UpdateOldIdByNewId(oldId, query.Query.Id, copySubQueryTabs);
                        }

                        if (isOveride || Global.LayoutViewModel.FindQueryById(query.Query.Id) == null)
                        {
                            // check and add group
                            if (!string.IsNullOrWhiteSpace(query.Query.GroupId) 
                                && !string.IsNullOrWhiteSpace(query.Query.GroupName) && query.Query.GroupId != Guid.Empty.ToString())
                            {
                                ObdeNix.CrossSync.Models.GroupInfo gInfo = ObdeNix.CrossSync.Settings.GroupSetting.Instance.FindGroupByName(query.Query.GroupName);
                                if (gInfo == null || gInfo.Id != query.Query.GroupId)
                                {
                                    ObdeNix.CrossSync.Settings.GroupSetting.Instance.AddGroup(new ObdeNix.CrossSync.Models.GroupInfo
                                    {
                                        Id = query.Query.GroupId,
                                        Name = query.Query.GroupName,
                                        IsExpaned = false,
                                        Index = 0
                                    });
                                }
                            }

                            // set is save file sync
                            if (query.Query.IsSaveSyncedFile != 10)
                            {
                                QueryDetailModel qDetail = AppSetting.Instance.GetQueryDetailSetting(query.Query.Id);
                                qDetail.SaveFilesSynced = query.Query.IsSaveSyncedFile == 1;
                                qDetail.SaveFileSyncedToMemory = query.Query.IsMemorySyncedFile == 1;
                                AppSetting.Instance.SaveDetailQuery(query.Query.Id);
                            }

                            // queryTabs becomes the saved list. copySubQueryTabs holds only the
                            // directly picked queries whose sub-queries are collected next, so the
                            // loop below can add to queryTabs while it iterates the other list.
                            queryTabs.Add(query);
                            copySubQueryTabs.Add(query);
                        }
                    }
                }

                foreach (QueryViewModel query in copySubQueryTabs)
                {
                    GetAllSubQuery(query, queryTabs, _viewModel.ConfigChoose.QuerySetting.QueryList, isOveride);
                }

                // In append mode the queries already open in the layout are kept after the
                // imported ones. In overwrite mode they are dropped.
                if (!isOveride)
                {
                    foreach (QueryViewModel query in Global.LayoutViewModel.QueryTabs)
                    {
                        if (queryTabs.Find(x => x.Query.Id == query.Query.Id) == null)
                        {
                            queryTabs.Add(query);
                        }
                    }
                }

                _viewModel.ConfigChoose.QuerySetting.QueryList = queryTabs;
                AppSetting.Instance.Save(_viewModel.ConfigChoose.QuerySetting);

                // Overwrite clears all existing global functions first. Each imported function is
                // then added if its id is new; otherwise its code and name are copied into the
                // existing one, and any error from UpdateFunctions is ignored.
                if (isOveride)
                {
                    GeneralSetting.Instance.SettingData.GlobalFunctions.Clear();
                }
                foreach (GlobalFunctionModel globalFun in _viewModel.ConfigChoose.QuerySetting.GlobalFunctions)
                {
                    GlobalFunctionModel gFunc = GeneralSetting.Instance.SettingData.GlobalFunctions.Find(x => x.Id == globalFun.Id);
                    if (gFunc == null)
                    {
                        GeneralSetting.Instance.SettingData.GlobalFunctions.Add(globalFun);
                    }
                    else
                    {
                        try
                        {
                            gFunc.Code = globalFun.Code;
                            gFunc.Name = globalFun.Name;
                            gFunc.UpdateFunctions();
                        }
                        catch { }
                    }
                }
                GeneralSetting.Instance.Save();

                // Set before Close so the Closing handler lets the window go without asking.
                _isForceClose = true;
                MessageBox.Show("Apply configuration successful. Restart the app to apply the new configuration!");
                Close();
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            // Yes means overwrite, No means append and Cancel stops. Overwrite needs a second
            // confirmation.
            var res = MessageBox.Show("Do you want to overwrite the old configuration or append configuration?\n(Yes: Overwrite, No: Append, Cancel: Cancel)", "Message",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

            if (res == MessageBoxResult.Cancel) return;

            bool isOveride = res == MessageBoxResult.Yes;

            if (isOveride)
            {
                if (MessageBox.Show("All old configurations will be deleted, are you sure?", "Warning", 
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return;
                }
            }

            // A worker thread switches the cursor to Wait through the dispatcher and pauses. It
            // then queues CopyConfig onto the UI thread, because CopyConfig touches the window,
            // the view model and message boxes. The pause leaves the UI thread free to show the
            // wait cursor before CopyConfig keeps it busy.
            new Thread(() =>
            {
                System.Windows.Input.Cursor curCursor = null;
                Dispatcher.Invoke(() =>
                {
                    curCursor =  Cursor;
                });

                Dispatcher.BeginInvoke((Action)(() =>
                {
                    Cursor = System.Windows.Input.Cursors.Wait;
                }), new object[0]);

                Thread.Sleep(1200);
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    Cursor = System.Windows.Input.Cursors.Wait;
                }), new object[0]);

                Dispatcher.BeginInvoke((Action)(() =>
                {
                    CopyConfig(isOveride);
                }), new object[0]);
            }).Start();
        }

        /// <summary>
        /// Only configs not yet fetched in full are downloaded. The response's HTML-encoded config
        /// becomes QuerySetting, num_config is copied, the config is marked full and its row is
        /// refreshed. Auth failures ask for a new sign-in and retry, and the retry reports to the
        /// callback; if the user refuses, the window closes and the callback never runs. Other
        /// failures and a null response report false.
        /// </summary>
        public async void LoadFullConfig(Config config, Action<bool> callback)
        {
            if (!config.is_get_full_config)
            {
                _viewModel.IsLoading = true;
                var outputResponse = await LoadFullConfigAsync(config.id);
                // Cleared straight after the download, before parsing, so an error message box
                // appears with the loading state already gone.
                _viewModel.IsLoading = false;

                if (outputResponse != null)
                {
                    ApiResponse apiResponse = ApiResponse.Parse(outputResponse);
                    if (apiResponse.statusCode == 200)
                    {
                        Config fullCfg = JsonConvert.DeserializeObject<Config>(apiResponse.data.ToString());
                        config.QuerySetting = JsonConvert.DeserializeObject<QuerySettingInfo>(WebUtility.HtmlDecode(fullCfg.config));
                        config.num_config = fullCfg.num_config;
                        config.is_get_full_config = true;

                        _viewModel.UpdateDisplayConfig(config);
                        callback(true);
                        return;
                    }
                    else if (apiResponse.message == "Unauthorized" || apiResponse.message.ToLower() == "vui lòng đăng nhập")
                    {
                        if (!LoginApiWindow.ShowLogin(this, true))
                        {
                            Close();
                        }
                        else
                        {
                            LoadFullConfig(config, callback);
                        }
                        return;
                    }
                    else
                    {
                        MessageBox.Show(apiResponse.message);
                    }
                }

                callback(false);
            }
            else
            {
                // A config already fetched in full goes straight on without a request.
                callback(true);
            }
        }

        private Task<object> LoadFullConfigAsync(string configId)
        {
            return Task.Factory.StartNew<object>(() =>
            {
                // Same request shape as the list download, with the config id appended to the
                // query string.
                return HttpController.SendGetRequest((QueryServiceInfomation)null, "/app/sync/getConfigById?id=" + configId, (Dictionary<string, string>)null, LoginApiWindow.GetToken(), 5000).Data;
            });
        }

        private void SelectAllCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Ignored before the view model exists, while on step 1, or when no config is chosen.
            // Only rows whose state differs are changed.
            if (_viewModel == null || _viewModel.IsStep1 || _viewModel.ConfigChoose == null) return;

            foreach (ConfigQuery cfgQuery in _viewModel.ConfigQueryList)
            {
                if (!cfgQuery.IsChecked) cfgQuery.IsChecked = true;
            }
        }

        private void UnCheckAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null || _viewModel.IsStep1 || _viewModel.ConfigChoose == null) return;

            foreach (ConfigQuery cfgQuery in _viewModel.ConfigQueryList)
            {
                if (cfgQuery.IsChecked) cfgQuery.IsChecked = false;
            }
        }
    }
}
