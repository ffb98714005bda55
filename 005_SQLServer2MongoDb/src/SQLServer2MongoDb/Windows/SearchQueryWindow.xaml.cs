/*
 * A modeless search box that forwards the trimmed key to the owner's callback when the search
 * button is pressed. ShowCustom sets IsShowing and closing clears it, so the owner can tell
 * whether the box is open. Closing also sends an empty key so the owner can drop its filter.
 */
using SQLServer2MongoDb.Base;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for SearchQueryWindow.xaml
    /// </summary>
    public partial class SearchQueryWindow : Window
    {
        private Action<string> _onSearchKeyChanged;
        public bool IsShowing { get; private set; }
        public SearchQueryWindow(Action<string> onSearchKeyChanged)
        {
            _onSearchKeyChanged = onSearchKeyChanged;
            InitializeComponent();
            Loaded += SearchQueryWindow_Loaded;
            Closing += SearchQueryWindow_Closing;
        }

        private void SearchQueryWindow_Loaded(object sender, RoutedEventArgs e)
        {
            searchKeyTxt.Focus();
        }

        private void SearchQueryWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            IsShowing = false;
            _onSearchKeyChanged("");
        }

        public void ShowCustom()
        {
            IsShowing = true;
            Show();
        }

        /// <summary>
        /// Lets the owner return focus to the box while the window is already open.
        /// </summary>
        public void FocusTextBox()
        {
            searchKeyTxt.Focus();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            _onSearchKeyChanged(searchKeyTxt.Text.Trim());
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
