/*
 * Keeps a two-level tree of group nodes with query nodes under them, bound to the tree view, and
 * filters it by the text box above it. The owner adds groups with the first AddItem overload
 * before adding their queries with the second, which finds the parent by Id. Context menu handlers
 * find their node through the menu's placement target and pass create, rename, delete and move
 * actions to the global layout view model and the group and app settings. Selecting a node raises
 * ItemSelected, and expanding or collapsing a group saves its state.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObdeNix.CrossSync.Settings;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.CustomControls
{
    /// <summary>
    /// The group tree of TabTreeView: group nodes holding query nodes, a name filter above it.
    /// </summary>
    public partial class GroupTabUserControl : UserControl
    {
        /// <summary>
        /// Serves both kinds of node: a group node has a null Query and holds Children, while a
        /// query node has Query set and no children. Only IsExpanded, IsSelected and Visibility
        /// raise change notifications.
        /// </summary>
        public class TreeItem : BindableBase
        {
            private bool _isExpanded;
            private bool _isSelected;
            private Visibility _visibility = Visibility.Visible;

            public int Id { get; set; }
            public string Name { get; set; }
            public string GroupId { get; set; }
            public string IconText { get; set; }
            public QueryViewModel Query { get; set; }
            /// <summary>
            /// IsVisible is set by the caller, and FilterItems derives Visibility from it, so a
            /// node with IsVisible false stays collapsed even with an empty filter.
            /// </summary>
            public bool IsVisible { get; set; } = true;
            public ObservableCollection<TreeItem> Children { get; } = new ObservableCollection<TreeItem>();

            public bool IsExpanded
            {
                get { return _isExpanded; }
                set { SetProperty(ref _isExpanded, value); }
            }

            public bool IsSelected
            {
                get { return _isSelected; }
                set { SetProperty(ref _isSelected, value); }
            }

            public Visibility Visibility
            {
                get { return _visibility; }
                set { SetProperty(ref _visibility, value); }
            }
        }

        private readonly ObservableCollection<TreeItem> _groups = new ObservableCollection<TreeItem>();
        /// <summary>
        /// One counter serves both kinds of node and is never reset, not even by Clear, so Ids stay
        /// unique for the control's lifetime.
        /// </summary>
        private int _lastId;

        public event EventHandler<TreeItem> ItemSelected;

        public GroupTabUserControl()
        {
            InitializeComponent();
            treeView.ItemsSource = _groups;
        }

        /// <summary>
        /// A group node.
        /// </summary>
        public TreeItem AddItem(string name, string groupId, bool isExpanded)
        {
            var item = new TreeItem { Id = ++_lastId, Name = name, GroupId = groupId, IsExpanded = isExpanded };
            _groups.Add(item);
            return item;
        }

        /// <summary>
        /// A query node under the group node parentId.
        /// </summary>
        public TreeItem AddItem(string name, QueryViewModel query, int parentId, string iconText, string groupId, bool isVisible)
        {
            var item = new TreeItem { Id = ++_lastId, Name = name, Query = query, IconText = iconText, GroupId = groupId, IsVisible = isVisible };
            // First throws if no group has parentId, so a group must be added before its queries.
            // The new node stays Visible until FilterItems runs.
            _groups.First(x => x.Id == parentId).Children.Add(item);
            return item;
        }

        public void Clear()
        {
            _groups.Clear();
        }

        public void SetSelectedItem(QueryViewModel query)
        {
            foreach (var group in _groups)
            {
                // Only query nodes directly under a group are searched. A query that is not in the
                // tree leaves the selection as it was.
                var item = group.Children.FirstOrDefault(x => x.Query == query);
                if (item != null)
                {
                    item.IsSelected = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Shows the query nodes whose name holds the filter text (any case) and the groups that
        /// keep one; with no filter text every visible node and group shows.
        /// </summary>
        public void FilterItems()
        {
            // For example, a filter of "  Orders " becomes "orders", which matches a query named
            // "OpenOrders".
            string key = filterTxt.Text.Trim().ToLower();
            foreach (var group in _groups)
            {
                foreach (var item in group.Children)
                {
                    item.Visibility = item.IsVisible && (key.Length == 0 || item.Name.ToLower().Contains(key)) ? Visibility.Visible : Visibility.Collapsed;
                }
                // With an empty filter every group shows, even one whose children are all
                // collapsed.
                group.Visibility = key.Length == 0 || group.Children.Any(x => x.Visibility == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void FilterTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilterItems();
        }

        /// <summary>
        /// The node whose context menu holds the clicked item.
        /// </summary>
        private static TreeItem MenuTreeItem(object sender)
        {
            // Any missing link in this chain gives null, and each handler then does nothing.
            var target = ((sender as MenuItem)?.Parent as ContextMenu)?.PlacementTarget as FrameworkElement;
            return target?.DataContext as TreeItem;
        }

        private void CreateQuery_Click(object sender, RoutedEventArgs e)
        {
            var item = MenuTreeItem(sender);
            if (item != null)
            {
                Global.LayoutViewModel.HandleCreateQueryWizard(item.GroupId);
            }
        }

        private void RenameGroup_Click(object sender, RoutedEventArgs e)
        {
            var group = GroupSetting.Instance.FindGroupById(MenuTreeItem(sender)?.GroupId);
            if (group == null)
            {
                return;
            }
            // OK gives a new GroupInfo without an Id; a cancel gives back the group passed in.
            var model = Global.ShowGroupInfoWindow(group, PointToScreen(Mouse.GetPosition(this)));
            if (model != group)
            {
                // Copying the Id makes UpdateGroup apply the edited values to the existing group.
                model.Id = group.Id;
                GroupSetting.Instance.UpdateGroup(model);
            }
        }

        /// <summary>
        /// The group's queries stay, without a group.
        /// </summary>
        private void DeleteGroup_Click(object sender, RoutedEventArgs e)
        {
            var item = MenuTreeItem(sender);
            if (item == null || MessageBox.Show($"Are you sure you want to delete group \"{item.Name}\"?", "Message", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // The layout and app settings are changed only when the settings layer reports that
            // the group was deleted.
            if (GroupSetting.Instance.DeleteGroup(item.GroupId))
            {
                Global.LayoutViewModel.RemoveQueryGroup(item.GroupId);
                AppSetting.Instance.RemoveQueryGroup(item.GroupId);
                GroupSetting.Instance.OnSettingChanged();
            }
        }

        /// <summary>
        /// A group of the submenu was clicked: the query moves into it (the default group: no group).
        /// </summary>
        private void MoveToGroup_Click(object sender, RoutedEventArgs e)
        {
            var item = MenuTreeItem(sender);
            var group = (e.OriginalSource as MenuItem)?.DataContext as TreeItem;
            // The click bubbles from the chosen submenu item up to this parent MenuItem. When
            // OriginalSource is the sender, the parent itself was clicked, so nothing moves. Group
            // nodes have no Query, so only query nodes can be moved.
            if (item?.Query == null || e.OriginalSource == sender || group == null)
            {
                return;
            }
            Global.LayoutViewModel.UpdateQueryGroupId(item.Query.Query.Id, group.GroupId);
            GroupSetting.Instance.OnSettingChanged();
        }

        /// <summary>
        /// A group node's expanded state is saved when it differs from the stored one.
        /// </summary>
        private void TreeViewItem_ExpandedChanged(object sender, RoutedEventArgs e)
        {
            var node = e.OriginalSource as TreeViewItem;
            var item = node?.DataContext as TreeItem;
            // Expanded and Collapsed events bubble up from nested TreeViewItems, so OriginalSource
            // gives the node that changed. Query nodes are skipped. The comparison avoids a save
            // when the new state already matches the stored one.
            if (item != null && item.Query == null && GroupSetting.Instance.FindGroupById(item.GroupId)?.IsExpaned != node.IsExpanded)
            {
                GroupSetting.Instance.SaveExpaned(item.GroupId, node.IsExpanded);
            }
        }

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // NewValue is null when the selection is cleared, for example by Clear, and no event
            // is raised then.
            var item = e.NewValue as TreeItem;
            if (item != null)
            {
                ItemSelected?.Invoke(this, item);
            }
        }
    }
}
