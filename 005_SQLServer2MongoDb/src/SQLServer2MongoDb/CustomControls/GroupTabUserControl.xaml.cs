using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.CustomControls
{
    /// <summary>
    /// The group tree of TabTreeView: group nodes holding query nodes, a name filter above it.
    /// </summary>
    public partial class GroupTabUserControl : UserControl
    {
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
                var item = group.Children.FirstOrDefault(x => x.Query == query);
                if (item != null)
                {
                    group.IsExpanded = true;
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
            string key = filterTxt.Text.Trim().ToLower();
            foreach (var group in _groups)
            {
                foreach (var item in group.Children)
                {
                    item.Visibility = item.IsVisible && (key.Length == 0 || item.Name.ToLower().Contains(key)) ? Visibility.Visible : Visibility.Collapsed;
                }
                group.Visibility = key.Length == 0 || group.Children.Any(x => x.Visibility == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void FilterTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilterItems();
        }

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var item = e.NewValue as TreeItem;
            if (item != null)
            {
                ItemSelected?.Invoke(this, item);
            }
        }
    }
}
