/*
 * Shows a query's accumulated error log in a line-colorized editor titled with the query name. The
 * button clears the log through the query and closes the window.
 */
using SQLServer2MongoDb.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for QueryErrorLogWindow.xaml
    /// </summary>
    public partial class QueryErrorLogWindow : Window
    {
        private QueryViewModel _query;
        public QueryErrorLogWindow(QueryViewModel query)
        {
            InitializeComponent();
            _query = query;
            this.Title = "Error log " + query.Query.Name;
            LogEditor.TextArea.TextView.LineTransformers.Add(new ObdeNix.CrossSync.Helpers.MultiLineLogColorizer());
            // The text is a snapshot taken when the window opens. Later log entries do not appear
            // until the window is reopened.
            LogEditor.Text = query._errLog.ToString();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            _query.HandleClearErrorLog();
            Close();
        }
    }
}
