using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace ObdeNix.CrossSync.Windows
{
    /// <summary>
    /// Lets the user pick one entry of a list of texts (mail servers, GCP keys, buckets, files,
    /// FTP connections). SelectedItem stays null when the window is closed without a choice.
    /// </summary>
    public partial class ChooseListWindow : Window
    {
        public string SelectedItem { get; private set; }

        public ChooseListWindow(List<string> items, string title)
        {
            InitializeComponent();
            Title = title;
            itemListBox.ItemsSource = items;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedItem = itemListBox.SelectedItem as string;
            Close();
        }

        private void ItemListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (itemListBox.SelectedItem != null)
            {
                OkButton_Click(sender, e);
            }
        }
    }
}
