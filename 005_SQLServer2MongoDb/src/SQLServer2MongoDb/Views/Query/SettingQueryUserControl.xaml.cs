/*
 * Shows a query's settings as tabs bound to a deep clone of the given view model, marked as update
 * mode. All edits therefore go to the clone. Switching to the Mapping tab clears mapping undo and
 * reloads the column infos, and switching to the Mongo tab calls OnTabEnter.
 */
using System.Windows;
using System.Windows.Controls;
using SQLServer2MongoDb.Database;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for SettingQueryUserControl.xaml
    /// </summary>
    public partial class SettingQueryUserControl : UserControl
    {
        private ViewModels.QueryViewModel _query;
        public SettingQueryUserControl(ViewModels.QueryViewModel query)
        {
            _query = query;
            InitializeComponent();
            Loaded += SettingQueryUserControl_Loaded;
        }

        private void SettingQueryUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Each Loaded makes a fresh clone from the original, so if the control is loaded again
            // the previous clone and its edits are replaced.
            var copy = Util.Util.DeepClone(_query);
            copy.IsUpdateMode = true;
            DataContext = copy;
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tabControl = sender as TabControl;
            // Returns when nothing is selected or the selected item is not a TabItem.
            if (tabControl.SelectedItem == null || !(tabControl.SelectedItem is TabItem))
            {
                return;
            }

            if ((tabControl.SelectedItem as TabItem) == Mapping)
            {
                mappingUserControl.ClearMappingUndo();
                (DataContext as ViewModels.QueryViewModel).MappingInfo.LoadMappingColumnInfos();
            }

            else if ((tabControl.SelectedItem as TabItem) == Mongo)
            {
                (DataContext as ViewModels.QueryViewModel).MongoDBConnectionInfo.OnTabEnter();
                
            }


        }
    }
}
