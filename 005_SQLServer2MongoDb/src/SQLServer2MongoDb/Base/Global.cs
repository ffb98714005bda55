/*
 * Holds app-wide static state and startup helpers. Starting the HTTP API server is gated on a
 * license check, which shuts the application down and launches a separate activation program when
 * no license is found. Start and stop both read RunApiServer from the general settings, so
 * changing that setting between the two calls decides whether Stop runs at all. Other helpers
 * start the auto-updater and show a modal group editor at a screen point.
 */
using ObdeNix.LicenseKey.Core;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.WebServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using ObdeNix.Common.Helpers;
using ObdeNix.Common.Base;
using ObdeNix.CrossSync.Windows;
using ObdeNix.CrossSync.Models;

namespace SQLServer2MongoDb.Base
{
    public static class Global
    {
        public static LayoutViewModel LayoutViewModel = null;
        public static MainWindow MainWindow = null;
        public static bool IsAppClosing = false;
        public static AutoUpdaterApplication AutoUpdaterApp = null;
        /// <summary>
        /// Overwritten on each license check and left null when the lookup finds no license.
        /// </summary>
        private static RegeditLicenseKeyInfo _licenseKeyInfo = null;
        public static Dictionary<string, object> GlobalVars = new Dictionary<string, object>();

        public static void StartWebServer()
        {
            // Shutdown is requested and the method returns at once, so the server is never started
            // without a license.
            if (!IsValidLicenseKey())
            {
                System.Windows.Application.Current.Shutdown();
                return;
            }
            if (GeneralSetting.Instance.SettingData.RunApiServer)
            {
                try
                {
                    MyHttpServer.Instance.Start(GeneralSetting.Instance.SettingData.ApiServerPort);
                }
                catch (Exception ex)
                { }
            }
        }

        public static void StopWebServer()
        {
            if (GeneralSetting.Instance.SettingData.RunApiServer)
            {
                try
                {
                    MyHttpServer.Instance.Stop();
                }
                catch (Exception ex)
                { }
            }
        }

        public static void StartAutoUpdate(MainWindow mainWindow)
        {
            AutoUpdaterApp = new AutoUpdaterApplication(mainWindow);
            AutoUpdaterApp.Start();
        }
             
        public static GroupInfo ShowGroupInfoWindow(GroupInfo groupInfo, Point p)
        {
            // The window's top-left corner is placed at the given point; ShowDialog blocks until
            // the window closes, and then whatever Group the window holds is returned.
            GroupInfoWindow win = new GroupInfoWindow(groupInfo)
            {
                Top = p.Y,
                Left = p.X
            };
            win.ShowDialog();
            return win.Group;
        }

        #region License
        private static bool IsValidLicenseKey()
        {
            try
            {
                _licenseKeyInfo = (new LicenseKeyCore()).GetLicenseKeyInfo(APP_TYPE_ENUM.OBDENIX_CROSS_SYNC);
                // A null result means no license is registered: the activation program is launched
                // and false is returned. Exceptions, including the one thrown when the activation
                // executable is missing, are shown in a message box and also yield false.
                if (_licenseKeyInfo == null)
                {
                    OpenLicenseKeyActivationApp();
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return false;
        }

        private static void OpenLicenseKeyActivationApp()
        {
            OpenLicenseKeyActivationApp(APP_TYPE_ENUM.OBDENIX_CROSS_SYNC, "ObdeNix Cross Sync", LANGUAGE_ENUM.VIETNAMESE);
        }

        public static bool OpenLicenseKeyActivationApp(APP_TYPE_ENUM appType, string appName, LANGUAGE_ENUM language)
        {
            string licenseApp_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license");
            string licenseApp_fullname = Path.Combine(licenseApp_path, "ObdeNix LicenseKey Activation.exe");

            if (!File.Exists(licenseApp_fullname))
            {
                throw new Exception("ObdeNix LicenseKey Activation.exe file not found!");
            }

            string processName = ProcessHelper.GetCurrentProcessName();
            // The enums are passed as their integer values, and the app and process names are
            // quoted so names with spaces stay single arguments.
            string arugments = string.Format("--app-type {0} --app-name \"{1}\" -lang {2} --process-name \"{3}\"", (int)appType, appName, (int)language, processName);
            ProcessHelper.StartProcess("ObdeNix LicenseKey Activation.exe", licenseApp_path, arugments, false, false, true);
            return true;
        }

        #endregion
    }
}
