using System.Linq;
using System.Windows;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Lists the main queries of a fully loaded saved configuration (the ones DisplayConfig
    /// counts), opened from the query count of a configuration in GetConfigWindow.
    /// </summary>
    public partial class ConfigQueryListWindow : Window
    {
        public ConfigQueryListWindow(Config config)
        {
            Owner = GetConfigWindow.GConfigWindow;
            InitializeComponent();
            Title = config.name;
            queryDataGrid.ItemsSource = config.QuerySetting.QueryList.Where(x => x.Query.IsMainQuery).ToList();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
