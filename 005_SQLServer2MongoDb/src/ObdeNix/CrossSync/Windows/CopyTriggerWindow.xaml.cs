/*
 * Shows the Main-type queries from the displayed tabs with a search box and a grid of one query's
 * triggers, and returns the trigger the user picks through SelectedTrigger. The query open in the
 * selected tab is preselected, and its triggers come from the collection passed to the
 * constructor, while other queries' triggers are read through LayoutViewModel.FindQueryById.
 * Search text keeps queries whose own name or any trigger name contains it, and the same text
 * narrows the trigger grid. ShowCustom opens the window modelessly while disabling its owner, and
 * OnClosed restores the owner's previous enabled state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.ViewModels;
using static ObdeNix.CrossSync.Models.TriggerModel;
namespace ObdeNix.CrossSync.Windows
{
    /// <summary>
    /// Interaction logic for CopyTriggerWindow.xaml
    /// </summary>
    public partial class CopyTriggerWindow : Window
    {
        /// <summary>
        /// Null unless a trigger row was selected when the copy button was clicked; the value is
        /// the Clone of the source trigger built for the grid.
        /// </summary>
        public TriggerInfoModel SelectedTrigger { get; private set; }
        private ObservableCollection<TriggerInfoModel> _currentQueryTriggers = null;
        private Guid _currentQueryId = Guid.Empty;
        private List<QueryInfo> _queryList = new List<QueryInfo>();
        private Window _customOwner = null;
        /// <summary>
        /// Owner's IsEnabled value captured by ShowCustom and written back in OnClosed, so an owner
        /// that was already disabled stays disabled.
        /// </summary>
        private bool _customOwnerIsEnabled = true;

        /// <summary>
        /// _currentQueryTriggers is set before InitializeAll because preselecting the current query
        /// raises SelectionChanged, which reads it through GetTriggers.
        /// </summary>
        public CopyTriggerWindow(ObservableCollection<TriggerInfoModel> currentQueryTriggers)
        {
            _currentQueryTriggers = currentQueryTriggers;
            InitializeComponent();
            InitializeAll();
        }

        public CopyTriggerWindow(ObservableCollection<TriggerInfoModel> currentQueryTriggers, Window owner)
            : this(currentQueryTriggers)
        {
            this.Owner = owner;
        }

        /// <summary>
        /// Non-modal alternative to ShowDialog: the owner is disabled by hand and re-enabled in
        /// OnClosed. Owner must be set before this call, as the two-argument constructor does; with
        /// no owner it just shows the window.
        /// </summary>
        public void ShowCustom()
        {
            _customOwner = this.Owner;
            if (_customOwner != null)
            {
                _customOwnerIsEnabled = _customOwner.IsEnabled;
                _customOwner.IsEnabled = false;
            }
            this.Show();
        }

        /// <summary>
        /// Focus goes back to the owner only if it is still visible; clearing _customOwner keeps
        /// the restore from running twice.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (_customOwner != null)
            {
                _customOwner.IsEnabled = _customOwnerIsEnabled;
                if (_customOwner.IsVisible)
                    _customOwner.Focus();
                _customOwner = null;
            }
            base.OnClosed(e);
        }

        private void InitializeAll()
        {
            this.InitializeQueryListView();
        }

        /// <summary>
        /// Only queries whose QueryType is Main are listed, by Name. If the selected tab index is
        /// below the tab count, that tab's query Id becomes _currentQueryId and its entry is
        /// selected; when that tab is not a Main query, Find returns null and nothing is selected.
        /// </summary>
        private void InitializeQueryListView()
        {
            var displayQueryList = SQLServer2MongoDb.Base.Global.LayoutViewModel.DisplayQueryTabs;
            foreach (var name in displayQueryList)
            {
                if (name.Query.QueryType == QueryTypeEnum.Main)
                {
                    _queryList.Add(new QueryInfo(name.Query.Id, name.Query.Name));
                }
            }
            queryListView.ItemsSource = _queryList;
            queryListView.SelectionChanged += QueryListView_SelectionChanged;
            if (SQLServer2MongoDb.Base.Global.LayoutViewModel.SelectedQueryTabIndex < displayQueryList.Count)
            {
                _currentQueryId = displayQueryList[SQLServer2MongoDb.Base.Global.LayoutViewModel.SelectedQueryTabIndex].Query.Id;
                queryListView.SelectedItem = _queryList.Find(x => x.Id == _currentQueryId);
            }
        }

        /// <summary>
        /// Reassigning ItemsSource drops the selection, so the previously selected query is looked
        /// up again by Id in the filtered list. If it was filtered out, the selection becomes null
        /// and the trigger grid is cleared. The null check covers the event firing before both
        /// named controls exist.
        /// </summary>
        private void QuerySearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (queryListView == null || querySearchTextBox == null)
            {
                return;
            }
            var selectedQuery = queryListView.SelectedItem as QueryInfo;
            var searchText = querySearchTextBox.Text.Trim();

            List<QueryInfo> displayQueries = null;
            if (string.IsNullOrEmpty(searchText))
            {
                displayQueries = new List<QueryInfo>(_queryList);
            }
            else
            {
                displayQueries = _queryList.FindAll(delegate (QueryInfo x) {
                    return IsSearchMatch(x, searchText);
                });
            }

            queryListView.ItemsSource = displayQueries;
            if (selectedQuery != null)
            {
                queryListView.SelectedItem = displayQueries.Find(delegate (QueryInfo x) {
                    return x.Id == selectedQuery.Id;
                });
            }
        }

        /// <summary>
        /// Case-insensitive substring match against the query name first, then against each trigger
        /// name. Example: "sync" matches a query named "NightlySync", or any query with a trigger
        /// named "SyncOrders".
        /// </summary>
        private bool IsSearchMatch(QueryInfo queryInfo, string searchText)
        {
            if (!string.IsNullOrEmpty(queryInfo.Name) && queryInfo.Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            var triggers = GetTriggers(queryInfo.Id);
            if (triggers == null)
            {
                return false;
            }
            foreach (var trigger in triggers)
            {
                if (!string.IsNullOrEmpty(trigger.Name) && trigger.Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For the current query this returns the caller's collection, so triggers held there but
        /// not in the stored query are searched and shown. For any other query it returns the
        /// stored Trigger.Triggers, or null when the query or its Trigger is missing.
        /// </summary>
        private IEnumerable<TriggerInfoModel> GetTriggers(Guid queryId)
        {
            if (queryId == _currentQueryId)
            {
                return _currentQueryTriggers;
            }

            var queryViewModel = SQLServer2MongoDb.Base.Global.LayoutViewModel.FindQueryById(queryId);
            if (queryViewModel == null || queryViewModel.Query.Trigger == null)
            {
                return null;
            }

            return queryViewModel.Query.Trigger.Triggers;

        }

        /// <summary>
        /// Returns the first displayed tab whose query Name equals name exactly (case-sensitive),
        /// or null.
        /// </summary>
        private QueryViewModel FindQueryByName(string name)
        {
            var displayQueryList = SQLServer2MongoDb.Base.Global.LayoutViewModel.DisplayQueryTabs;
            foreach (var queryViewModel in displayQueryList)
            {
                if (queryViewModel.Query.Name == name)
                {
                    return queryViewModel;
                }
            }
            return null;
        }

        /// <summary>
        /// Fills the grid with clones of the selected query's triggers. When the search box is
        /// empty or the query's own name matches, all its triggers are shown; otherwise only those
        /// whose names contain the search text. Example: search "orders" on a query named "Main"
        /// with triggers "SyncOrders" and "Cleanup" shows only "SyncOrders".
        /// </summary>
        private void QueryListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            triggerDataGridView.ItemsSource = null;
            var selectedItem = queryListView.SelectedItem;
            if (selectedItem == null || !(selectedItem is QueryInfo))
            {
                return;
            }

            var triggerInfoList = new List<TriggerInfoModel>();
            var queryInfo = selectedItem as QueryInfo;
            var triggers = GetTriggers(queryInfo.Id);
            if (triggers == null)
            {
                return;
            }
            var searchText = querySearchTextBox.Text.Trim();
            var showAll = (string.IsNullOrEmpty(searchText) || 
                !string.IsNullOrEmpty(queryInfo.Name) && queryInfo.Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);
            foreach (var trigger in triggers)
            {
                if (showAll || (!string.IsNullOrEmpty(trigger.Name) && trigger.Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    triggerInfoList.Add(trigger.Clone());
                }
            }

            triggerDataGridView.ItemsSource = triggerInfoList;
        }

        /// <summary>
        /// Without a selected trigger row the window stays open after a message, so this button
        /// closes the window only once SelectedTrigger is set.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = triggerDataGridView.SelectedItem;
            if (selectedItem == null || !(selectedItem is TriggerInfoModel))
            {
                MessageBox.Show("Please select the trigger you want to copy");
                return;
            }
            SelectedTrigger = selectedItem as TriggerInfoModel;
            this.Close();
        }

        class QueryInfo
        {
            public Guid Id { get; set; }
            public string Name { get; set; }

            public QueryInfo(Guid id, string name)
            {
                this.Id = id;
                this.Name = name;
            }
            public override string ToString()
            {
                return this.Name;
            }
        }
    }
}
