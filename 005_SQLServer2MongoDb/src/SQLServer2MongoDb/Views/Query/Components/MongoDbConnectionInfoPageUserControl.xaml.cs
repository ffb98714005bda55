/*
 * Drives the search box of the MongoDB connection page. Return asks the model for the next node
 * matching the text and selects it in the tree for the current server type, and Escape hides the
 * filter. The control remembers the last text and the last match, so repeated Returns with the
 * same text step through the matches, while changed text restarts from the beginning.
 */
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SQLServer2MongoDb.Views.Query.Components
{
    /// <summary>
    /// Interaction logic for MongoDbConnectionInfoPageUserControl.xaml
    /// </summary>
    public partial class MongoDbConnectionInfoPageUserControl : UserControl
    {
        string _lastSearchKey = "";
        /// <summary>
        /// Last match found; it is passed back to SearchCollection as the point to continue from,
        /// and null means start over.
        /// </summary>
        CustomTreeViewNode _oldSearchKey = null;
        public MongoDbConnectionInfoPageUserControl()
        {
            InitializeComponent();
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TextBox txtSearch = sender as TextBox;
                var mappingModel = DataContext as MongoDBConnectionModelUI;

                // Empty text hides the filter but does not stop the search below from running.
                if (txtSearch.Text.Trim() == "")
                {
                    mappingModel.IsVisibleFilter = false;
                }

                if (_lastSearchKey != txtSearch.Text.Trim())
                {
                    _oldSearchKey = null;
                }

                _lastSearchKey = txtSearch.Text.Trim();

                var keyValue = mappingModel.SearchCollection(txtSearch.Text, _oldSearchKey);

                if (keyValue == null)
                {
                    return;
                }

                // MongoDB uses collectionTreeView, MySQL uses mySQLTableTreeView, and any other
                // server type falls back to tableTreeView.
                TreeView treeView = mappingModel.ServerType == (int)ServerTypeEnum.MongoDB ? collectionTreeView : mappingModel.ServerType == (int)ServerTypeEnum.MySQL ? mySQLTableTreeView : tableTreeView;
                // ContainerFromItem returns null for items with no generated container, such as
                // collapsed or virtualized ones; then nothing is selected, but the position still
                // advances so the next Return moves past that match.
                _oldSearchKey = keyValue;
                if (treeView.ItemContainerGenerator.ContainerFromItem(keyValue) is TreeViewItem treeItem)
                {
                    treeItem.IsSelected = true;
                    treeItem.BringIntoView();
                }

            }
            else if (e.Key == Key.Escape)
            {
                var mappingModel = DataContext as MongoDBConnectionModelUI;
                mappingModel.IsVisibleFilter = false;
                e.Handled = true;
            }
        }

        private void TextBox_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var txtSearch = sender as TextBox;

            if (txtSearch.Visibility == System.Windows.Visibility.Visible)
            {
                // Deferred to Render priority so the focus and select-all run after the box has
                // become visible and its template part textSource can be looked up.
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    TextBox txtSource = (TextBox)txtSearch.Template.FindName("textSource", txtSearch);
                    Keyboard.Focus(txtSource);
                    txtSource.SelectAll();
                }), DispatcherPriority.Render);
            }
        }
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            // Scrolls by the raw wheel delta, so one notch of 120 moves the offset back by 120.
            // The event is marked handled so the viewer's default scrolling does not add to it.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }
}
