/*
 * Puts keyboard focus on the name box each time the control raises Loaded, so the user can type a
 * name at once.
 */
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Views.Query.Components
{
    /// <summary>
    /// Interaction logic for QueryInfomationPageUserControl.xaml
    /// </summary>
    public partial class QueryInfomationPageUserControl : UserControl
    {
        public QueryInfomationPageUserControl()
        {
            InitializeComponent();

            Loaded += QueryInfomationPageUserControl_Loaded;
        }

        private void QueryInfomationPageUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            txtName.Focus();
        }
    }
}
