using System.Windows.Controls;

namespace SQLServer2MongoDb.Views.Query.Components
{
    /// <summary>
    /// Interaction logic for QuerySchedulePageUserControl.xaml
    /// </summary>
    public partial class QuerySchedulePageUserControl : UserControl
    {
        /// <summary>
        /// Holds only the schedule page layout; it has no code-behind logic.
        /// </summary>
        public QuerySchedulePageUserControl()
        {
            InitializeComponent();
        }
    }
}
