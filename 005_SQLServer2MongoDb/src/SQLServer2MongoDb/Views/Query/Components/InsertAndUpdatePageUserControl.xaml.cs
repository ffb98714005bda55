/*
 * Copies clicked label text to the clipboard, and runs an Enter-triggered search that selects and
 * scrolls to the matching row of fieldListDataGrid. When the search box becomes visible, it also
 * focuses it and selects its text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SQLServer2MongoDb.Models;
using Keyboard = System.Windows.Input.Keyboard;

namespace SQLServer2MongoDb.Views.Query.Components
{
    /// <summary>
    /// InsertAndUpdatePageUserControl.xaml の相互作用ロジック
    /// </summary>
    public partial class InsertAndUpdatePageUserControl : UserControl
    {
        public InsertAndUpdatePageUserControl()
        {
            InitializeComponent();
        }

        private void TextBlock_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Any clipboard failure is swallowed, so a click never raises an error from this
                // handler.
                System.Windows.Forms.Clipboard.SetText((sender as TextBlock).Text);
            }
            catch (Exception)
            {
            }
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TextBox t = sender as TextBox;
                // The DataContext is expected to be an InsertAndUpdateInfomationModelUI, and
                // pressing Enter hides the filter before searching.
                InsertAndUpdateInfomationModelUI model = DataContext as InsertAndUpdateInfomationModelUI;
                model.IsVisibleFilter = false;
                var searchItemIndex = model.SearchItemIndex(t.Text);
                // An index of -1 means no match; an index past the grid's item count is also
                // ignored.
                if (searchItemIndex == -1)
                    return;
                if (searchItemIndex >= fieldListDataGrid.Items.Count)
                    return;
                fieldListDataGrid.SelectedItem = fieldListDataGrid.Items[searchItemIndex];
                // Forces a layout pass so the new selection is measured before it is scrolled into
                // view.
                fieldListDataGrid.UpdateLayout();
                fieldListDataGrid.ScrollIntoView(fieldListDataGrid.SelectedItem);
            }

        }

        private void TextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox.Visibility == Visibility.Visible)
            {
                // The work is deferred to Render priority so that the text box's template is
                // available when the inner "textSource" element is looked up.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    TextBox tb = (TextBox)textBox.Template.FindName("textSource", textBox);
                    Keyboard.Focus(tb);
                    tb.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
        }
    }
}
