/*
 * Loads the server settings, gets the client id and creates the application setting, starts the
 * worker service, then runs the main window. When supervision is enabled, the supervision manager
 * runs alongside the window and is stopped, with a blocking wait, after the window closes.
 */
using ObdeNix.Japan.ImageProcessing.MultiServerManager.Base;
using ObdeNix.Japan.ImageProcessing.MultiServerManager.Setting;
using System;
using System.Windows.Forms;

namespace ObdeNix.Japan.ImageProcessing.MultiServerManager
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            ServerSetting.Instance.Load();
            ServerSetting.Instance.GetClientId();
            ServerSetting.Instance.CreateAppSetting();
            WokerService.Start();
            // The flag is read once, so the stop after the window closes pairs with the start even
            // if the setting changes while the form runs.
            bool useSupervision = ServerSetting.Instance.Setting.UseSupervision;
            if (useSupervision)
            {
                SupervisionManager.Instance.Start();
            }

            Application.Run(new MainForm());
            if (useSupervision)
            {
                SupervisionManager.Instance.StopAsync().Wait();
            }
        }
    }
}
