using System;
using System.Windows;
using ObdeNix.CrossSync.Settings;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;

namespace SQLServer2MongoDb
{
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The licence check comes first: without an activated licence it shuts the program down.
            // Shutdown is queued, so the main window (whose view model starts the scheduler) is queued
            // behind it and opens only when the program is not closing.
            Global.StartWebServer();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Global.IsAppClosing)
                {
                    return;
                }
                // The main window's view model reads the loaded queries; converters, checkers,
                // C# triggers and global functions compile with the engine's references.
                AppSetting.Instance.Load();
                CSharpScriptEngine.Initialize();
                var mainWindow = new MainWindow();
                mainWindow.Show();
                Global.StartAutoUpdate(mainWindow);
                // The assistant's documentation corpus, fetched in the background; it never throws.
                System.Threading.Tasks.Task.Run(new Action(ObdeNix.CrossSync.AI.Rag.KnowledgeAutoUpdater.Run));
            }));
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            Global.StopWebServer();
            // Writes the last tab index and group-tree width, also when the API server (whose Stop
            // writes them too) is off.
            StateSetting.Instance.Close();
            // The query threads stop on it.
            Global.IsAppClosing = true;
        }
    }
}
