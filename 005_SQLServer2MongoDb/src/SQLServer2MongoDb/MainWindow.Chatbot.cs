using ObdeNix.CrossSync.AI;

namespace SQLServer2MongoDb
{
    public partial class MainWindow
    {
        partial void ShowChatbot()
        {
            ChatbotWindowManager.ShowFromMenu(this);
        }
    }
}
