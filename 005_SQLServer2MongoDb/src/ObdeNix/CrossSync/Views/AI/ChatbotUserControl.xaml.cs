using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace ObdeNix.CrossSync.Views.AI
{
    /// <summary>
    /// Interaction logic for ChatbotUserControl.xaml: the chat panel of ChatbotViewModel, opened
    /// by ChatbotWindowManager.
    /// </summary>
    public partial class ChatbotUserControl : UserControl
    {
        public ChatbotUserControl()
        {
            InitializeComponent();
            Loaded += ChatbotUserControl_Loaded;
        }

        private void ChatbotUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= ChatbotUserControl_Loaded;
            // The newest message is kept in view while answers stream in.
            var messages = messagesListBox.ItemsSource as INotifyCollectionChanged;
            if (messages != null)
                messages.CollectionChanged += (s, args) =>
                {
                    if (messagesListBox.Items.Count > 0)
                        messagesListBox.ScrollIntoView(messagesListBox.Items[messagesListBox.Items.Count - 1]);
                };
            inputTextBox.Focus();
        }
    }
}
