/*
 * Grid that shows the open query tabs as a grouped tree inside a GroupTabUserControl when the
 * vertical-tab setting is on. Render rebuilds the whole tree from Items and GroupSetting. It runs
 * when Items is replaced, when visibility changes and when the group settings change. Selecting a
 * tree node sets Global.LayoutViewModel's selected tab index to that query's position.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using ObdeNix.CrossSync.Settings;
using System.Collections.ObjectModel;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;

namespace SQLServer2MongoDb.CustomControls
{
    public class TabTreeView : Grid
    {
        protected static PropertyChangedCallback ItemsPropertyChangedCallback = new PropertyChangedCallback(ItemsPropertyChanged);
        /// <summary>
        /// Replacing the collection calls Render through ItemsPropertyChanged.
        /// </summary>
        public static DependencyProperty ItemsProperty = DependencyProperty.RegisterAttached("Items", typeof(INotifyCollectionChanged), typeof(TabTreeView), new PropertyMetadata(null, ItemsPropertyChangedCallback));

        static TabTreeView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TabTreeView), new FrameworkPropertyMetadata(typeof(TabTreeView)));
        }

        #region 被obsever类属性改变调用方法
        private static void ItemsPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = sender as TabTreeView;
            if (ctrl == null)
            {
                return;
            }
            ctrl.Render();
        }
        #endregion

        public INotifyCollectionChanged Items
        {
            get { return (INotifyCollectionChanged)GetValue(ItemsProperty); }
            set { SetValue(ItemsProperty, value); }
        }

        #region  注销和登记事件
        protected void UnregisterItems(INotifyCollectionChanged items)
        {
            if (items == null)
            {
                return;
            }
            items.CollectionChanged -= ItemsChanged;
        }

        protected void RegisterItems(INotifyCollectionChanged items)
        {
            if (items == null)
            {
                return;
            }
            items.CollectionChanged += ItemsChanged;
        }

        /// <summary>
        /// Empty by default; a subclass can override it to react once RegisterItems has subscribed
        /// a collection.
        /// </summary>
        protected virtual void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }
        #endregion

        private GroupTabUserControl _treeView;
        public TabTreeView()
        {
            _treeView = new GroupTabUserControl();
            _treeView.ItemSelected += _treeView_ItemSelected;
            this.Children.Add(_treeView);
            IsVisibleChanged += TabTreeView_IsVisibleChanged;
            // Each instance subscribes to the shared GroupSetting singleton, so one setting change
            // re-renders every TabTreeView.
            GroupSetting.Instance.SettingChanged += Instance_SettingChanged;
        }

        private void Instance_SettingChanged(object sender, EventArgs e)
        {
            Render();
        }

        private void _treeView_ItemSelected(object sender, GroupTabUserControl.TreeItem e)
        {
            // A node with no query, or whose query is not among the displayed tabs (index -1),
            // leaves the selected tab unchanged.
            if (e.Query == null)
            {
                return;
            }
            int index = Global.LayoutViewModel.FindDisplayQueryIndex(e.Query);
            if (index == -1)
            {
                return;
            }
            Global.LayoutViewModel.SelectedQueryTabIndex = index;
        }

        private void TabTreeView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Render();
        }

        public void Render()
        {
            // With vertical tabs off, or before LayoutViewModel exists, the tree is left as it is
            // rather than cleared.
            if (!GroupSetting.Instance.Setting.IsVerticalTabItem)
            {
                return;
            }
            if (Global.LayoutViewModel == null)
            {
                return;
            }
            // The cast yields null if Items is any type other than
            // ObservableCollection<QueryViewModel>.
            var queryList = (this.Items as ObservableCollection<QueryViewModel>);
            // The selected query is read before clearing so it can be reselected at the end. An
            // index outside 0..Count-1, such as -1, gives null.
            var selectedQuery = Global.LayoutViewModel.SelectedQueryTabIndex >= 0 && Global.LayoutViewModel.SelectedQueryTabIndex < queryList.Count ? queryList[Global.LayoutViewModel.SelectedQueryTabIndex] : null;
            _treeView.Clear();
            // The Default node is added first on every render, even when it ends up empty.
            var parentItem = _treeView.AddItem("Default", null, true);
            // Groups are sorted by Index, so the tree follows that order rather than the stored
            // list order.
            var customGroupsInfo = GroupSetting.Instance.Setting.Groups.OrderBy(x => x.Index).ToList();
            foreach (QueryViewModel query in queryList)
            {
                // A query goes under Default when it has no GroupId or when its GroupId matches no
                // configured group.
                if (query.Query.GroupId == null || customGroupsInfo.Find(x => x.Id == query.Query.GroupId) == null)
                {
                    string serverType = GetIconText(query);
                    _treeView.AddItem(query.Query.Name, query, parentItem.Id, serverType, "default", isVisible: true);
                }
            }
            foreach (var groupItem in customGroupsInfo)
            {
                // Every configured group gets a node, even one with no queries, and its IsExpaned
                // value is passed in.
                var newItem = _treeView.AddItem(groupItem.Name, groupItem.Id, groupItem.IsExpaned);
                foreach (QueryViewModel query in queryList)
                {
                    if (query.Query.GroupId == groupItem.Id)
                    {
                        string serverType = GetIconText(query);
                        _treeView.AddItem(query.Query.Name, query, newItem.Id, serverType, groupItem.Id, isVisible: true);
                    }
                }
            }
            if (selectedQuery != null)
            {
                _treeView.SetSelectedItem(selectedQuery);
            }
            _treeView.FilterItems();
        }

        private string GetIconText(QueryViewModel query)
        {
            // Maps the connection's server type to a one-letter icon text; any other type falls
            // back to "Q".
            switch (query.SQLConnectionInfo.ServerType)
            {
                case (int)ServerTypeEnum.SQLServer:
                    return "C";
                case (int)ServerTypeEnum.MySQL:
                    return "J";
                case (int)ServerTypeEnum.Oracle:
                    return "O";
                case (int)ServerTypeEnum.MongoDB:
                    return "S";
                default:
                    return "Q";
            }
        }
    }
}
