using System.Windows;
using System.Windows.Controls;
using ObdeNix.CrossSync.ViewModels;

namespace ObdeNix.CrossSync.Views.AI
{
    /// <summary>
    /// Interaction logic for AiProviderProfileUserControl.xaml: the editor of one AI provider
    /// profile (AiProviderProfileViewModel), shown in a DialogWindow.
    /// </summary>
    public partial class AiProviderProfileUserControl : UserControl
    {
        public AiProviderProfileUserControl()
        {
            InitializeComponent();
        }

        private void ProviderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The first selection made by the binding has nothing removed and keeps the saved URL.
            var viewModel = DataContext as AiProviderProfileViewModel;
            if (viewModel != null && e.RemovedItems.Count > 0)
                viewModel.SetProviderDefaults(e.RemovedItems[0] as string);
        }

        private void ApiKeyPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // A PasswordBox cannot be bound, so the typed key is handed over here.
            var viewModel = DataContext as AiProviderProfileViewModel;
            if (viewModel != null)
                viewModel.ApiKey = apiKeyPasswordBox.Password;
        }
    }
}
