using System.Windows;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb
{
    /// <summary>
    /// The main window: the query tabs of LayoutViewModel, the group tree and the menu of its commands.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Set first: LayoutViewModel reads the window's width for the group tree.
            Global.MainWindow = this;
            InitializeComponent();
            // Creating the view model loads the queries and starts the scheduler.
            Global.LayoutViewModel = new LayoutViewModel();
            DataContext = Global.LayoutViewModel;
        }

        private void ChatbotMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowChatbot();
        }

        // ChatbotWindowManager.ShowFromMenu(this), in MainWindow.Chatbot.cs, built with the AI layer.
        partial void ShowChatbot();
    }
}
