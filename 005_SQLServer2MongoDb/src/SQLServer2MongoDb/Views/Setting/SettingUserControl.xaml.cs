/*
 * Backs the settings screen. On each Loaded it creates a new SettingViewModel, can jump to the
 * MongoDB tab, and offers the global function list as the assistant's context. List buttons carry
 * their model in Tag. A connection button opens a source or destination dialog, and once that is
 * saved it copies the new connection into each selected query and saves it. Global function
 * buttons pass edit, delete and usage view to the view model. Because Loaded replaces the view
 * model, every handler reads it from DataContext when its event fires.
 */
using ObdeNix.CrossSync.AI.Context;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Windows;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SQLServer2MongoDb.Views.Setting
{
    /// <summary>
    /// Interaction logic for SettingUserControl.xaml
    /// </summary>
    public partial class SettingUserControl : UserControl, IAssistantContextProvider
    {

        /// <summary>
        /// Passed to the view model on load; it must be set before Loaded fires, or the view model
        /// receives null.
        /// </summary>
        public DialogWindow DialogWindow;

        private string _defaultTab;

        /// <summary>
        /// The tab item last seen by the selection handler, used to skip notifications that repeat
        /// the same selection.
        /// </summary>
        private object _currentTab;
        public SettingUserControl()
        {
            this.InitializeComponent();
            this.Loaded += SettingUserControl_Loaded;
        }

        public SettingUserControl(string tab)
        {
            this._defaultTab = tab;
            this.InitializeComponent();
            this.Loaded += SettingUserControl_Loaded;
        }

        private void SettingUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var viewModelSetting = new SettingViewModel();
            viewModelSetting.Dialog = DialogWindow;
            this.DataContext = viewModelSetting;
            // The outer database tab is selected before the inner MongoDB tab, so the inner tab is
            // in view.
            if(_defaultTab != null && _defaultTab == "MongoDb")
            {
                this.databaseSettingTab.IsSelected = true;
                this.mongoDbTab.IsSelected = true;
            }
            AssistantContextRegistry.RegisterWhileOpen(Window.GetWindow(this), this);
        }

        /// <summary>
        /// The global function list is the assistant's collection while the settings are open.
        /// </summary>
        public AssistantContextInfo GetAssistantContext()
        {
            return new AssistantContextInfo { Module = "Global functions", GlobalFunctionCollectionTarget = this.DataContext as SettingViewModel };
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tabControl = sender as TabControl;
            // SelectionChanged can reach this handler without the tab changing, for example when
            // it bubbles up from a nested selector; such events are skipped.
            if (tabControl.SelectedItem == this._currentTab)
                return;

            this._currentTab = tabControl.SelectedItem;
            // The connection list is rebuilt each time that tab is entered.
            if (tabControl.SelectedItem != null && (tabControl.SelectedItem as TabItem).Name == "changeConnectionTab")
            {
                (this.DataContext as SettingViewModel).LoadConnectionList();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var model = (sender as Button).Tag as ChangeConnectionModel;
            if (model == null)
                return;
            // A destination connection takes precedence: when a row has both, only the destination
            // dialog opens.
            if (model.DestConnection != null)
            {
                var window = new SettingDestServerWindow(model);
                window.ShowDialog();
                // Nothing is applied when the dialog closes without saving.
                if (window.IsSave)
                {
                    ChangeConnection(model);
                }

            }
            else if (model.SrcConnection != null)
            {
                var window = new SettingSourceServerWindow(model);
                window.ShowDialog();
                if (window.IsSave)
                {
                    ChangeConnection(model);
                }
            }
        }

        private void ChangeConnection(ChangeConnectionModel model)
        {
            foreach (var query in model.QueryList)
            {
                // Queries with EnableOperationSelect false are skipped, as are ids with no
                // matching query view model.
                if (!query.EnableOperationSelect)
                    continue;
                var queryVm = Global.LayoutViewModel.FindQueryById(query.Value);
                if (queryVm == null)
                    continue;

                if (model.SrcConnection != null)
                {
                    queryVm.SQLConnectionInfo.CopyFromForChangeMultiConnection(model.SrcConnection);
                    // Both branches then set the Bk fields to the current values, so they match
                    // the new connection before TriggerUpdate and the save.
                    queryVm.SQLConnectionInfo.BkServerName = queryVm.SQLConnectionInfo.ServerName;
                    queryVm.MongoDBConnectionInfo.BkConnectionString = queryVm.MongoDBConnectionInfo.ConnectionString;
                    queryVm.TriggerUpdate();
                    AppSetting.Instance.SaveSetting(queryVm);

                }
                else if (model.DestConnection != null)
                {
                    queryVm.MongoDBConnectionInfo.CopyFromForChangeMultiConnection(model.DestConnection);
                    queryVm.SQLConnectionInfo.BkServerName = queryVm.SQLConnectionInfo.ServerName;
                    queryVm.MongoDBConnectionInfo.BkConnectionString = queryVm.MongoDBConnectionInfo.ConnectionString;
                    queryVm.TriggerUpdate();
                    AppSetting.Instance.SaveSetting(queryVm);
                }
            }
            // Shown after the loop whatever the count, even when no query was changed.
            MessageBox.Show("Update connection successful!");
        }

        private void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown runs before the key edits the box, so Enter searches the trimmed
            // lowercase text, and the empty check below sees the text as it was before this key.
            if (e.Key == Key.Enter)
            {
                var searchText = searchGlobalFunTxt.Text.Trim().ToLower();
                (this.DataContext as SettingViewModel).SearchGlobalFunction(searchText);
            }
            else
            {
                if (searchGlobalFunTxt.Text.Trim().Length == 0)
                {
                    (this.DataContext as SettingViewModel).SearchGlobalFunction("");
                }
            }
        }

        private void ButtonEdit_Click(object sender, RoutedEventArgs e)
        {
            var model = (sender as Button).Tag as GlobalFunctionModel;
            if (model == null) return;
            (this.DataContext as SettingViewModel).HandleEditGlobalFunction(model);
        }

        private void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            var model = (sender as Button).Tag as GlobalFunctionModel;
            if (model == null) return;
            // The view model deletes only after the user confirms with Yes.
            if (MessageBox.Show($"Are you sure you want to delete global function \"{model.Name}\"?", "Message", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                (this.DataContext as SettingViewModel).HandleDeleteGlobalFunction(model);
            }
        }

        private void ButtonViewQueryUsing_Click(object sender, RoutedEventArgs e)
        {
            var model = (sender as Button).Tag as GlobalFunctionModel;
            if (model == null) return;
            (this.DataContext as SettingViewModel).HandleViewGlobalFunction(model);
        }
    }
}
