/*
 * Shows one query's view model in a window owned by the main window and sized almost to the
 * primary screen. While the window is open, the view model's ParentWindow points to it. Closing
 * clears that link, so the query no longer refers to a window being closed.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for SubQueryInfoWindow.xaml
    /// </summary>
    public partial class SubQueryInfoWindow : Window
    {
        public SubQueryInfoWindow(QueryViewModel query)
        {
            InitializeComponent();
            Owner = Global.MainWindow;
            // Leaves 50 units short of the primary screen each way, e.g. a 1920x1080 screen gives
            // 1870x1030.
            Width = SystemParameters.PrimaryScreenWidth - 50;
            Height = SystemParameters.PrimaryScreenHeight - 50;
            Title = query.Query.DisplayName;

            query.ParentWindow = this;
            queryUserControl.DataContext = query;

            Closing += new System.ComponentModel.CancelEventHandler(SubQueryInfoWindow_Closing);
        }

        private void SubQueryInfoWindow_Closing(object sender, CancelEventArgs e)
        {
            QueryViewModel query = queryUserControl.DataContext as QueryViewModel;
            if (query != null)
            {
                query.ParentWindow = null;
            }
        }
    }
}
