/*
 * Dialog that asks for a name for a copied query and whether its sub-queries are copied too. The
 * caller reads NewQueryName and CopyAllSubQuery after it closes; NewQueryName stays null if the
 * button was never clicked.
 */
using System.Windows;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for DuplicateQueryWindow.xaml
    /// </summary>
    public partial class DuplicateQueryWindow : Window
    {
        public string NewQueryName { get; private set; }
        public bool CopyAllSubQuery { get; private set; } = true;
        public DuplicateQueryWindow(string queryName, bool isMainQuery)
        {
            InitializeComponent();

            Title = "Duplicate query \"" + queryName + "\"";
            queryNameTxt.Text = queryName + " (Copy)";
            // For a query that is not a main query both options are disabled, but Loaded still
            // checks copyAllSubQuery, so CopyAllSubQuery reads true.
            copyAllSubQuery.IsEnabled = isMainQuery;
            doNotCopySubQuery.IsEnabled = isMainQuery;

            this.Loaded += DuplicateQueryWindow_Loaded;
        }

        private void DuplicateQueryWindow_Loaded(object sender, RoutedEventArgs e)
        {
            queryNameTxt.Focus();
            queryNameTxt.SelectAll();
            copyAllSubQuery.IsChecked = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The name is trimmed, so an all-space entry gives an empty string rather than null.
            NewQueryName = queryNameTxt.Text.Trim();
            CopyAllSubQuery = copyAllSubQuery.IsChecked.Value;
            Close();
        }
    }
}
