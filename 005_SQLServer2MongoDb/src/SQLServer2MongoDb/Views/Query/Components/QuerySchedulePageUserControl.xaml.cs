using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using SQLServer2MongoDb.Models;

namespace SQLServer2MongoDb.Views.Query.Components
{
    /// <summary>
    /// Interaction logic for QuerySchedulePageUserControl.xaml
    /// </summary>
    public partial class QuerySchedulePageUserControl : UserControl
    {
        /// <summary>
        /// Holds the schedule page layout; its only code adds and removes the monthly days and
        /// years.
        /// </summary>
        public QuerySchedulePageUserControl()
        {
            InitializeComponent();
        }

        private QueryScheduleModelUI Schedule
        {
            get { return DataContext as QueryScheduleModelUI; }
        }

        private void AddDay_Click(object sender, RoutedEventArgs e)
        {
            AddValue(Schedule?.FrequencyMonthlySelectedDays, dayUpDown.Value, 1, 31);
        }

        private void AddYear_Click(object sender, RoutedEventArgs e)
        {
            AddValue(Schedule?.FrequencyMonthlySelectedYears, yearUpDown.Value, 1, 9999);
        }

        private void RemoveDay_Click(object sender, RoutedEventArgs e)
        {
            RemoveValue(Schedule?.FrequencyMonthlySelectedDays, dayListBox.SelectedItem);
        }

        private void RemoveYear_Click(object sender, RoutedEventArgs e)
        {
            RemoveValue(Schedule?.FrequencyMonthlySelectedYears, yearListBox.SelectedItem);
        }

        /// <summary>
        /// A value outside min..max, or one already in the list, is not added.
        /// </summary>
        private static void AddValue(ObservableCollection<int> list, int? value, int min, int max)
        {
            if (list != null && value >= min && value <= max && !list.Contains(value.Value))
            {
                list.Add(value.Value);
            }
        }

        private static void RemoveValue(ObservableCollection<int> list, object selected)
        {
            if (list != null && selected is int value)
            {
                list.Remove(value);
            }
        }
    }
}
