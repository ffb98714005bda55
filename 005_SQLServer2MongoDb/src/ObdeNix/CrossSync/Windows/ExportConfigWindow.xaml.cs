/*
 * Runs one window in two modes, export and import, chosen by whether _importFile is null. In
 * export mode the list shows the open query tabs. On OK it deep-clones the checked queries and
 * gathers their query details, the groups they belong to and every global function whose name
 * appears in their script texts, then writes all of it as one JSON file. In import mode the list
 * is loaded from a JSON file with every row checked. On OK each checked query, its detail, its
 * group and the global functions it uses are written into the application settings. The file's
 * parsed contents are kept in exportQueryContainer and _importQueries at load time and read again
 * when the button is clicked.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using static SQLServer2MongoDb.Base.Global;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using ObdeNix.CrossSync.Models;
using ObdeNix.CrossSync.Settings;

namespace ObdeNix.CrossSync.Windows
{
    /// <summary>
    /// Interaction logic for ExportConfigWindow.xaml
    /// </summary>
    public partial class ExportConfigWindow : Window
    {
        /// <summary>
        /// Null means export mode. Only the path-taking constructor sets it, and InitializeAll and
        /// Button_Click both branch on it.
        /// </summary>
        string _importFile;
        List<QueryViewModel> _importQueries = new List<QueryViewModel>();
        /// <summary>
        /// Set only when an import file is read; the import branch of Button_Click reads its query
        /// details, groups and global functions from it.
        /// </summary>
        ExportQueryContainer exportQueryContainer;
        public ExportConfigWindow()
        {
            InitializeComponent();
            InitializeAll();
            // The initial state is assigned before the handlers are attached, so setting it runs
            // neither select-all handler.
            selectAllCheckBox.IsChecked = false;
            selectAllCheckBox.Checked += SelectAllCheckBox_Checked;
            selectAllCheckBox.Unchecked += SelectAllCheckBox_Unchecked;
        }

        private void SelectAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // The `as` cast with an empty fallback means nothing is iterated when ItemsSource is
            // unset, as after a failed import load. Each setter raises a change notification, so
            // every row's checkbox updates.
            foreach (var item in (queryListView.ItemsSource as ObservableCollection<QueryInfo>) ?? Enumerable.Empty<QueryInfo>())
            {
                item.IsChecked = false;
            }
        }

        private void SelectAllCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            foreach (var item in (queryListView.ItemsSource as ObservableCollection<QueryInfo>) ?? Enumerable.Empty<QueryInfo>())
            {
                item.IsChecked = true;
            }
        }

        public ExportConfigWindow(string importFile)
        {
            // Must be assigned before InitializeAll, which picks the import or export loader by
            // testing this field.
            _importFile = importFile;
            InitializeComponent();
            InitializeAll();
            // Rows for an imported file are created already checked, so the select-all box starts
            // checked to match; it is assigned before the handlers are attached, so no handler
            // runs.
            selectAllCheckBox.IsChecked = true;
            selectAllCheckBox.Checked += SelectAllCheckBox_Checked;
            selectAllCheckBox.Unchecked += SelectAllCheckBox_Unchecked;
            this.Title = "Import Config";
            descTxt.Text = "Select query must be import";
            okButton.Content = "Import";
        }
        /// <summary>
        /// Picks the list loader from the mode; both constructors call it right after
        /// InitializeComponent.
        /// </summary>
        private void InitializeAll()
        {
            if (_importFile == null)
            {
                InitializeExportQueryListView();
            }
            else
            {
                InitializeImportQueryListView();
            }
        }
        private void InitializeExportQueryListView()
        {
            //export
            var tabs = SQLServer2MongoDb.Base.Global.LayoutViewModel.QueryTabs;
            var queryInfos = new ObservableCollection<QueryInfo>();
            foreach (var query in tabs)
            {
                // A query whose GroupId matches no saved group passes a null name, which QueryInfo
                // displays as "Default".
                var group = ObdeNix.CrossSync.Settings.GroupSetting.Instance.Setting.Groups.Find(x => x.Id == query.Query.GroupId);
                queryInfos.Add(new QueryInfo(query.Query.Id, query.Query.DisplayName, group?.Name));
            }
            queryListView.ItemsSource = queryInfos;
        }
        private void InitializeImportQueryListView()
        {
            try
            {
                string jsonText = File.ReadAllText(_importFile);
                // Returns null when the text parses neither as a full container nor as a bare
                // query list; the throw below turns that into a message box and leaves the list
                // empty.
                exportQueryContainer = ParseExportQueryContainer(jsonText);
                if (exportQueryContainer == null)
                {
                    throw new Exception("Data incorect!");
                }
                _importQueries = exportQueryContainer.exportQueries;
                var queryInfos = new ObservableCollection<QueryInfo>();
                foreach (var query in _importQueries)
                {
                    // For a bare-list file the group container is empty, so every lookup misses
                    // and the row shows "Default".
                    var group = exportQueryContainer.groupQuery.groupInfos.Find(x => x.Id == query.Query.GroupId);
                    queryInfos.Add(new QueryInfo(query.Query.Id, query.Query.Name, (group == null ? null : group.Name), true));
                }
                queryListView.ItemsSource = queryInfos;

            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Tries two JSON shapes in turn. A full container object comes first; then a plain array
        /// of queries, wrapped in empty function and group containers with queryDetails left null.
        /// For example, text starting with "[" fails the first deserialization, because an array
        /// cannot fill an object, and succeeds as a list. If both attempts throw, null is returned.
        /// </summary>
        private ExportQueryContainer ParseExportQueryContainer(string text)
        {
            try
            {
                return JsonConvert.DeserializeObject<ExportQueryContainer>(text);
            }
            catch { }
            try
            {
                var queries = JsonConvert.DeserializeObject<List<QueryViewModel>>(text);
                return new ExportQueryContainer()
                {
                    exportQueries = queries,
                    globalFunc = new GlobalFuncContainer(),
                    groupQuery = new GroupQueryContainer()
                };
            }
            catch { }
            return null;
        }
        private void QueryListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (_importFile == null)
            {
                var listQueries = new List<QueryViewModel>();
                var globalList = new GlobalFuncContainer();
                var groupList = new GroupQueryContainer();
                var listQueryDetail = new List<QueryDetailModel>();

                // Only checked rows are exported; the row Id links back to the open tab with the
                // same query Id.
                foreach (QueryInfo item in queryListView.ItemsSource as ObservableCollection<QueryInfo>)
                {
                    if (item.IsChecked)
                    {
                        var tempQuery = SQLServer2MongoDb.Base.Global.LayoutViewModel.QueryTabs.FirstOrDefault(x => x.Query.Id == item.Id);
                        // A checked row whose tab is no longer open ends the whole click handler,
                        // so no file is written.
                        if (tempQuery == null) { return; }
                        // The clone is what gets edited and serialized, so the backup fields set
                        // below do not touch the live tab.
                        var exportQuery = SQLServer2MongoDb.Util.Util.DeepClone(tempQuery);
                        exportQuery.SQLConnectionInfo.BkServerName = exportQuery.SQLConnectionInfo.ServerName;
                        exportQuery.MongoDBConnectionInfo.BkConnectionString = exportQuery.MongoDBConnectionInfo.ConnectionString;
                        listQueries.Add(exportQuery);
                        //add query detail
                        var detail = AppSetting.Instance.GetQueryDetailSettingWithoutLock(exportQuery.Query.Id);
                        if (detail != null)
                        {
                            detail.QueryId = exportQuery.Query.Id;
                            listQueryDetail.Add(detail);
                        }

                    }
                }

                // For each global function, each name it exposes and each selected query, the
                // query's script texts are searched for "GlobalFunction." plus the name. The texts
                // searched are column converters, per-field insert and update checks, the
                // query-level update check, the API response formatter and C# script triggers. Add
                // removes duplicates. For example, if function Foo appears in two converters of
                // query Q, the file gets Foo once, with QueryUses[Foo.Id] = [Q].
                foreach (var globalFunc in GeneralSetting.Instance.SettingData.GlobalFunctions)
                {
                    foreach (var functionName in globalFunc.Functions)
                    {
                        foreach (var query in listQueries)
                        {
                            foreach (MappingColumnInfo mappingInfo in query.MappingInfo.MappingColumnInfos)
                            {
                                if (mappingInfo.HasContentConverter && mappingInfo.ConverterFunction.Content.Contains("GlobalFunction." + functionName))
                                {
                                    globalList.Add(globalFunc, query.Query.Id);
                                }
                            }

                            foreach (MappingColumnInfo insertInfo in query.InsertAndUpdateInfo.FieldList)
                            {
                                if (insertInfo.HasContentCheckInsert && insertInfo.CheckInsertFunction.Content.Contains("GlobalFunction." + functionName))
                                {
                                    globalList.Add(globalFunc, query.Query.Id);
                                }

                                if (insertInfo.HasContentCheckUpdate && insertInfo.CheckUpdateFunction.Content.Contains("GlobalFunction." + functionName))
                                {
                                    globalList.Add(globalFunc, query.Query.Id);
                                }
                            }
                            if (query.InsertAndUpdateInfo.HasContentCheckUpdate && query.InsertAndUpdateInfo.CheckUpdateFunction.Content.Contains("GlobalFunction." + functionName))
                            {
                                globalList.Add(globalFunc, query.Query.Id);
                            }
                            if (query.SQLConnectionInfo.HasFormatAPIResponseConverter && !string.IsNullOrEmpty(query.SQLConnectionInfo.FormatApiResponseDataFunction) &&
                                      query.SQLConnectionInfo.FormatApiResponseDataFunction.Contains("GlobalFunction." + functionName))
                            {
                                globalList.Add(globalFunc, query.Query.Id);
                            }
                            //add trigger
                            if (query.Query.Trigger != null && query.Query.Trigger.Triggers != null && query.Query.Trigger.Triggers.Count > 0)
                            {
                                foreach (var trigger in query.Query.Trigger.Triggers)
                                {
                                    if (trigger.TriggerType == TriggerTypeEnum.CSharpScript && trigger.TriggerCSharpScript.Content.Contains("GlobalFunction." + functionName))
                                    {
                                        globalList.Add(globalFunc, query.Query.Id);
                                    }
                                }
                            }
                        }
                    }
                }

                //group ref Info
                foreach (var query in listQueries)
                {
                    var group = ObdeNix.CrossSync.Settings.GroupSetting.Instance.Setting.Groups.Find(x => x.Id == query.Query.GroupId);

                    // Add ignores a null group, so queries whose GroupId matches nothing
                    // contribute no group entry.
                    groupList.Add(group, query.Query.Id);
                }
                // With nothing selected no dialog opens and the window stays open.
                if (listQueries.Count > 0)
                {
                    SaveFileDialog saveFileDialog = new SaveFileDialog();
                    saveFileDialog.Title = "Saved file";
                    saveFileDialog.Filter = "Json File (*.json)|*.json";
                    saveFileDialog.FileName = "cross_sync_config.json";
                    saveFileDialog.DefaultExt = ".json";
                    var result = saveFileDialog.ShowDialog();
                    if (result == System.Windows.Forms.DialogResult.OK)
                    {
                        // The property names of the nested container classes become the JSON keys
                        // that ParseExportQueryContainer reads back.
                        File.WriteAllText(saveFileDialog.FileName, JsonConvert.SerializeObject(new ExportQueryContainer()
                        {
                            exportQueries = listQueries,
                            globalFunc = globalList,
                            groupQuery = groupList,
                            queryDetails = listQueryDetail
                        }));
                        System.Windows.Forms.MessageBox.Show("Export successful: " + saveFileDialog.FileName);
                        // The /select switch makes Explorer open the folder with the saved file
                        // highlighted.
                        string argument = "/select,\"" + saveFileDialog.FileName + "\"";
                        System.Diagnostics.Process.Start("explorer.exe", argument);

                        // The window closes only after a successful save; cancelling the dialog
                        // leaves it open.
                        this.Close();
                    }
                }
            }
            else
            {
                //import   
                try
                {
                    foreach (QueryInfo item in queryListView.ItemsSource as ObservableCollection<QueryInfo>)
                    {
                        if (item.IsChecked)
                        {
                            //import queryDetail
                            if (exportQueryContainer.queryDetails != null && exportQueryContainer.queryDetails.Count > 0)
                            {
                                var exportQueryDetail = exportQueryContainer.queryDetails.Find(x => x.QueryId == item.Id);
                                var localQueryDetail = AppSetting.Instance.GetQueryDetailSettingWithoutLock(item.Id);
                                if (localQueryDetail != null)
                                {
                                    localQueryDetail.CopyFrom(exportQueryDetail);
                                    AppSetting.Instance.SaveDetailQuery(item.Id);
                                }
                            }
                            //import query
                            var query = _importQueries.Find(x => x.Query.Id == item.Id);
                            var exsistQuery = SQLServer2MongoDb.Base.Global.LayoutViewModel.QueryTabs.FirstOrDefault(x => x.Query.Id == query.Query.Id);
                            // A query Id not among the open tabs is added as new; otherwise the
                            // imported copy is saved over the existing settings and an update is
                            // raised.
                            if (exsistQuery == null)
                            {
                                AppSetting.Instance.AddNewQuery(query);
                                QueryViewModel.OnQueryAdded(query);
                            }
                            else
                            {
                                AppSetting.Instance.SaveSetting(query);
                                QueryViewModel.OnQueryUpdated(query);
                            }
                            //import group
                            if (exportQueryContainer.groupQuery.QueryUses.Contains(query.Query.Id))
                            {
                                var ginfo = exportQueryContainer.groupQuery.groupInfos.Find(x => x.Id == query.Query.GroupId);
                                if (ginfo != null)
                                {
                                    var exsistGroup = ObdeNix.CrossSync.Settings.GroupSetting.Instance.Setting.Groups.Find(x => x.Id == ginfo.Id);
                                    if (exsistGroup == null)
                                    {
                                        // A newly added group starts collapsed; an existing group
                                        // with the same Id is overwritten by the imported one.
                                        ginfo.IsExpaned = false;
                                        ObdeNix.CrossSync.Settings.GroupSetting.Instance.AddGroup(ginfo);
                                    }
                                    else
                                    {
                                        ObdeNix.CrossSync.Settings.GroupSetting.Instance.UpdateGroup(ginfo);
                                    }
                                }

                            }
                            //import global
                            foreach (var gf in exportQueryContainer.globalFunc.globalFunctions)
                            {
                                if (exportQueryContainer.globalFunc.QueryUses[gf.Id].Contains(query.Query.Id))
                                {
                                    var exsistGf = GeneralSetting.Instance.SettingData.GlobalFunctions.Find(x => x.Id == gf.Id);
                                    if (exsistGf != null)
                                    {
                                        // An existing function keeps its identity but takes the
                                        // imported code and name; UpdateFunctions is called after
                                        // the code changes. Settings are saved after each
                                        // function.
                                        exsistGf.Code = gf.Code;
                                        exsistGf.Name = gf.Name;
                                        exsistGf.UpdateFunctions();
                                        GeneralSetting.Instance.Save();
                                    }
                                    else
                                    {
                                        GeneralSetting.Instance.SettingData.GlobalFunctions.Add(gf);
                                        GeneralSetting.Instance.Save();
                                    }
                                }
                            }


                        }
                    }
                    // Reached only when every checked row was processed. If an exception occurs
                    // partway, earlier rows are already saved, a message is shown and the window
                    // stays open.
                    this.Close();
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }

            }
        }

        /// <summary>
        /// Holds the global functions used by the exported queries, plus a map from each function's
        /// Id to the Ids of the queries that reference it; import uses the map to decide per query
        /// which functions to bring in.
        /// </summary>
        class GlobalFuncContainer
        {
            public List<GlobalFunctionModel> globalFunctions { get; set; } = new List<GlobalFunctionModel>();
            public Dictionary<string, List<Guid>> QueryUses { get; set; } = new Dictionary<string, List<Guid>>();

            /// <summary>
            /// Repeated calls for the same function and query leave a single entry in both
            /// collections; a null model is ignored.
            /// </summary>
            public void Add(GlobalFunctionModel model, Guid queryId)
            {
                if (model == null) { return; }
                if (!globalFunctions.Contains(model))
                {
                    globalFunctions.Add(model);
                }
                if (!QueryUses.ContainsKey(model.Id))
                {
                    QueryUses.Add(model.Id, new List<Guid>());
                }
                if (!QueryUses[model.Id].Contains(queryId))
                {
                    QueryUses[model.Id].Add(queryId);
                }
            }
        }
        /// <summary>
        /// Holds the groups of the exported queries, plus a single list of the query Ids that had a
        /// group, not kept per group.
        /// </summary>
        class GroupQueryContainer
        {
            public List<GroupInfo> groupInfos { get; set; } = new List<GroupInfo>();
            public List<Guid> QueryUses { get; set; } = new List<Guid>();
            public void Add(GroupInfo model, Guid queryId)
            {
                if (model == null) { return; }
                if (!groupInfos.Contains(model))
                {
                    groupInfos.Add(model);
                }
                if (!QueryUses.Contains(queryId))
                {
                    QueryUses.Add(queryId);
                }
            }
        }
        /// <summary>
        /// Root object of the JSON file. queryDetails stays null for files read as a bare query
        /// list, which the import branch checks before using it.
        /// </summary>
        class ExportQueryContainer
        {
            public List<QueryViewModel> exportQueries { get; set; }
            public GlobalFuncContainer globalFunc { get; set; }
            public GroupQueryContainer groupQuery { get; set; }

            public List<QueryDetailModel> queryDetails { get; set; }
        }
        /// <summary>
        /// One row of the query list; the IsChecked setter raises a change notification so the
        /// row's checkbox follows the select-all handlers.
        /// </summary>
        class QueryInfo : BaseModel
        {
            bool _isChecked = false;
            public bool IsChecked
            {
                get { return _isChecked; }
                set { _isChecked = value; OnPropertyChanged("IsChecked"); }
            }
            public Guid Id { get; set; }
            public string Name { get; set; }
            public string Group { get; set; }



            public QueryInfo(Guid id, string name, string group, bool ichecked = false)
            {
                this.Id = id;
                this.Name = name;
                // A null, empty or whitespace group name is shown as "Default".
                this.Group = string.IsNullOrWhiteSpace(group) ? "Default" : group;
                this.IsChecked = ichecked;

            }
            /// <summary>
            /// Gives the list a readable fallback text when no template binds the row.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }
    }
}
