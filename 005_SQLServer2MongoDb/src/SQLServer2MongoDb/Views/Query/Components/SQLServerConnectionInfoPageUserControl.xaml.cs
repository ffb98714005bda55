/*
 * Handles the SQL connection page's search box, clipboard copy, wheel scrolling and two visibility
 * hooks. Return looks up the next table or view matching the text through SearchTableOrView, finds
 * its group and item containers in tableAndViewTreeView and selects the item; Escape hides the
 * filter. If the text is unchanged the search continues after the last match, and new text starts
 * over. Two IsVisibleChanged handlers briefly change TotalColumn or FilterName and then restore
 * them through queued dispatcher operations.
 */
using SQLServer2MongoDb.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SQLServer2MongoDb.Views.Query.Components
{
    /// <summary>
    /// Interaction logic for SQLServerConnectionInfoPageUserControl.xaml
    /// </summary>
    public partial class SQLServerConnectionInfoPageUserControl : UserControl
    {
        string _lastSearchKey = "";
        /// <summary>
        /// Last matched item, the child half of the result pair; null makes the next search start
        /// from the beginning.
        /// </summary>
        SQLTableAndViewModel _oldSearchKey = null;
        public SQLServerConnectionInfoPageUserControl()
        {
            InitializeComponent();
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TextBox txtSearch = sender as TextBox;
                var mappingModel = DataContext as SQLConnectionModelUI;

                if (txtSearch.Text.Trim() == "")
                {
                    mappingModel.IsVisibleFilter = false;
                }

                if (_lastSearchKey != txtSearch.Text.Trim())
                {
                    _oldSearchKey = null;
                }

                _lastSearchKey = txtSearch.Text.Trim();

                var keyValue = mappingModel.SearchTableOrView(txtSearch.Text, _oldSearchKey);

                // The result pairs a group node (Key) with a table or view inside it (Value); a
                // null Key means no match.
                if (keyValue.Key == null)
                {
                    return;
                }

                if (tableAndViewTreeView.ItemContainerGenerator.ContainerFromItem(keyValue.Key) is TreeViewItem treeItem)
                {
                    // Containers must exist at both levels. If the item's container is missing,
                    // the cursor is left unchanged, so the next Return with the same text finds
                    // the same match again.
                    if (!(treeItem.ItemContainerGenerator.ContainerFromItem(keyValue.Value) is TreeViewItem item))
                    {
                        return;
                    }

                    _oldSearchKey = keyValue.Value;
                    item.IsSelected = true;
                    item.BringIntoView();
                }

            }
            else if (e.Key == Key.Escape)
            {
                var currentViewModel = DataContext as SQLConnectionModelUI;
                currentViewModel.IsVisibleFilter = false;
                e.Handled = true;
            }
        }

        private void TextBox_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var txtSearch = sender as TextBox;

            if (txtSearch.Visibility == System.Windows.Visibility.Visible)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TextBox txtSource = (TextBox)txtSearch.Template.FindName("textSource", txtSearch);
                    Keyboard.Focus(txtSource);
                    txtSource.SelectAll();
                }), DispatcherPriority.Render);
            }
        }

        private void TextBlock_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Right-click copies the block's text. Any exception from the clipboard, such as
                // it being held by another process, is swallowed and nothing is copied.
                System.Windows.Forms.Clipboard.SetText((sender as TextBlock).Text);
            }
            catch (Exception)
            { }
        }

        private void TextBox_IsVisibleChanged_1(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var text = sender as TextBox;
            if (text != null && text.Visibility == System.Windows.Visibility.Visible)
            {
                var mappingModel = DataContext as SQLConnectionModelUI;
                int oldValue = mappingModel.TotalColumn;
                if (oldValue > 0)
                {
                    return;
                }

                // Three operations at the same priority run in the order queued: they set
                // TotalColumn to 1, then -456, then back to the original, each as a separate
                // change. This only happens when TotalColumn is zero or negative.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    mappingModel.TotalColumn = 1;
                }), DispatcherPriority.Render);

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    mappingModel.TotalColumn = -456;
                }), DispatcherPriority.Render);

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    mappingModel.TotalColumn = oldValue;
                }), DispatcherPriority.Render);
            }
        }

        private void TextBox_IsVisibleChanged_2(object sender, DependencyPropertyChangedEventArgs e)
        {
            var text = sender as TextBox;
            if (text != null && text.Visibility == System.Windows.Visibility.Visible)
            {
                var mappingModel = DataContext as SQLConnectionModelUI;
                string oldValue = mappingModel.FilterName;
                if (!string.IsNullOrWhiteSpace(oldValue))
                {
                    return;
                }

                // Same pattern for a blank FilterName: two fresh GUID strings, then the original
                // blank value, each set in its own dispatcher operation so each is a distinct
                // change.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    mappingModel.FilterName = System.Guid.NewGuid().ToString();
                }), DispatcherPriority.Render);

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    mappingModel.FilterName = System.Guid.NewGuid().ToString();
                }), DispatcherPriority.Render);

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    mappingModel.FilterName = oldValue;
                }), DispatcherPriority.Render);
            }
        }

        private void ListBox_Scroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
        {
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Leaves the wheel to combo boxes. If the event comes from a border templated for a
            // ComboBoxItem, a ComboBox itself, the text blocks cbbTextBlock1 or cbbTextBlock2, or
            // the grid cbbGrid, the handler ends without scrolling or marking the event handled.
            if (e.OriginalSource != null)
            {
                if (e.OriginalSource is Border)
                {
                    var border = (Border)e.OriginalSource;
                    if (border.TemplatedParent != null && border.TemplatedParent is ComboBoxItem)
                    {
                        return;
                    }
                }
                else if (e.OriginalSource is ComboBox)
                {
                    return;
                }
                else if (e.OriginalSource is TextBlock)
                {
                    var textBlock = (TextBlock)e.OriginalSource;
                    if (textBlock.Name == "cbbTextBlock2" || textBlock.Name == "cbbTextBlock1")
                    {
                        return;
                    }
                }
                else if (e.OriginalSource is Grid)
                {
                    var grid = (Grid)e.OriginalSource;
                    if (grid.Name == "cbbGrid")
                    {
                        return;
                    }
                }
            }
            else
            {
                // With no original source, a ComboBox that holds mouse capture, such as one with
                // its list open, also keeps the wheel.
                if (e.MouseDevice != null
                 && e.MouseDevice.Captured != null)
                {
                    if (e.MouseDevice.Captured is ComboBox)
                    {
                        return;
                    }
                  
                }
            }
            // Otherwise scrolls by the raw delta, so a notch of 120 moves the offset back by 120.
            // The event is marked handled to stop the viewer's own scrolling.
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }
}
