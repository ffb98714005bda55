/*
 * Edits destination database connection settings in one of two modes. Built from a QueryViewModel,
 * it binds straight to that query's connection object, so edits land there directly and saving
 * only closes the window. Built from a ChangeConnectionModel, it edits a deep copy and lists the
 * affected queries. In that mode the edited copy goes back to the model only after the user
 * confirms. IsSave tells the caller whether a save happened.
 */
using MongoDB.Driver;
using MongoDB.Driver.Core.Configuration;
using ObdeNix.CrossSync.Helpers;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Views.Query;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using Binding = System.Windows.Data.Binding;
using Control = System.Windows.Controls.Control;
using TextBox = System.Windows.Controls.TextBox;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for SettingDestServerWindow.xaml
    /// </summary>
    public partial class SettingDestServerWindow : Window
    {
        /// <summary>
        /// Set only by the ChangeConnectionModel constructor. The confirm path writes the edited
        /// connection back to it.
        /// </summary>
        ObdeNix.CrossSync.Models.ChangeConnectionModel _connectionModel;
        public bool IsSave { get; private set; }
        public SettingDestServerWindow(QueryViewModel query)
        {
            InitializeComponent();
            // The current collection name is copied into ForceCollectionName before the editor
            // binds.
            query.MongoDBConnectionInfo.ForceCollectionName = query.MongoDBConnectionInfo.CollectionName;
            DataContext = query.MongoDBConnectionInfo;
            usr.DataContext = query.MongoDBConnectionInfo;
        }

        public SettingDestServerWindow(ChangeConnectionModel connectionModel)
        {
            InitializeComponent();
            _connectionModel = connectionModel;
            // Working on a clone means that cancelling or declining leaves
            // connectionModel.DestConnection unchanged.
            var clonePanel = Util.Util.DeepClone(connectionModel.DestConnection);
            clonePanel.ForceCollectionName = clonePanel.CollectionName;
            // The copy is marked connected and AllowChangeServerType is turned off before binding.
            clonePanel.IsConnected = true;
            clonePanel.AllowChangeServerType = false;
            DataContext = clonePanel;
            usr.queryListPanel.Visibility = Visibility.Visible;
            usr.queryListItemControls.ItemsSource = connectionModel.QueryList;
            usr.DataContext = clonePanel;
            saveBtn1.Visibility = Visibility.Collapsed;
            saveBtn2.Visibility = Visibility.Visible;
        }
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // saveBtn2 is visible only in the ChangeConnectionModel mode, so its visibility
            // selects the save path.
            if (saveBtn2.Visibility == Visibility.Visible)
            {
                if (System.Windows.Forms.MessageBox.Show("Are you sure you want to update connection?", "Message", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question)
                    == System.Windows.Forms.DialogResult.Yes)
                {
                    // The model's connection is replaced with the edited clone object as a whole.
                    _connectionModel.DestConnection = this.DataContext as MongoDBConnectionModelUI;
                    IsSave = true;
                    this.Close();
                }
            }
            else
            {
                // Edits already sit on the query's own connection object, so this path only flags
                // the save and closes.
                IsSave = true;
                this.Close();
            }
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
