/*
 * Edits SQL source connection settings in one of two modes chosen by the constructor. Given a
 * QueryViewModel, the window binds directly to that query's SQLConnectionInfo, and Save just sets
 * IsSave and closes. Given a ChangeConnectionModel, it binds to a deep clone of SrcConnection,
 * shows its query list and the second save button. Save then asks for confirmation and assigns the
 * clone back to SrcConnection. The caller reads IsSave after the window closes to learn whether a
 * save happened.
 */
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Models;
using System.Windows;
using System.Windows.Controls;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Settings;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for SettingSourceServerWindow.xaml
    /// </summary>
    public partial class SettingSourceServerWindow : Window
    {
        /// <summary>
        /// Set only by the clone-editing constructor; SaveButton_Click reads it only on the
        /// saveBtn2 path.
        /// </summary>
        private ChangeConnectionModel _connectionModel;

        /// <summary>
        /// True only when one of the save paths closed the window; Cancel or any other close leaves
        /// it false.
        /// </summary>
        public bool IsSave { get; private set; }

        public SettingSourceServerWindow(QueryViewModel query)
        {
            InitializeComponent();
            // Seeds ForceTableName with the current table name before the live object is bound.
            query.SQLConnectionInfo.ForceTableName = query.SQLConnectionInfo.TableName;
            this.DataContext = query.SQLConnectionInfo;
            usr.DataContext = query.SQLConnectionInfo;
        }

        public SettingSourceServerWindow(ChangeConnectionModel connectionModel)
        {
            InitializeComponent();
            _connectionModel = connectionModel;

            // Working on a clone means edits reach SrcConnection only when the confirmed save
            // assigns it back; cancelling leaves the original untouched.
            SQLConnectionModelUI connection = Util.Util.DeepClone(connectionModel.SrcConnection);
            connection.ForceTableName = connection.TableName;
            // Presents the copy as already connected and locks the server type so only the
            // remaining settings can be changed.
            connection.IsConnected = true;
            connection.IsForceConnected = true;
            connection.AllowChangeServerType = false;
            
            usr.queryListPanel.Visibility = Visibility.Visible;
            usr.queryListItemControls.ItemsSource = connectionModel.QueryList;
            
            this.DataContext = connection;
            usr.DataContext = connection;


            // SaveButton_Click uses saveBtn2's visibility to tell which constructor built the
            // window.
            saveBtn1.Visibility = Visibility.Collapsed;
            saveBtn2.Visibility = Visibility.Visible;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (saveBtn2.Visibility == Visibility.Visible)
            {
                if (System.Windows.Forms.MessageBox.Show("Are you sure you want to update connection?", "Message", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                {
                    _connectionModel.SrcConnection = this.DataContext as SQLConnectionModelUI;
                    IsSave = true;
                    this.Close();
                }
            }
            else
            {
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
