using System;
using ObdeNix.CrossSync.AI;
using ObdeNix.CrossSync.AI.Context;

namespace SQLServer2MongoDb
{
    public partial class MainWindow
    {
        partial void ShowChatbot()
        {
            ChatbotWindowManager.ShowFromMenu(this);
        }

        /// <summary>
        /// Back in the main window, the assistant's context is the selected query tab again.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            AssistantContextRegistry.Activate(this);
        }
    }
}
