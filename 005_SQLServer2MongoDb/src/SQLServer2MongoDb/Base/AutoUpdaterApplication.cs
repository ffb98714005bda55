using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// Asks the update server now and then whether a newer version of the program is published and,
    /// when there is one, offers the user its download. Timeout errors that the queries log are kept
    /// and sent with the next check, so the published timeout settings can be adjusted.
    /// </summary>
    public class AutoUpdaterApplication
    {
        // Answers "version" on its first line and the download address on its second.
        private const string UpdateUrl = "https://downloads.example/Sync/update.txt";
        private const int CheckIntervalHours = 12;
        private const int MaxTimeoutErrors = 20;
        private static readonly List<string> _timeoutErrors = new List<string>();
        private readonly Window _mainWindow;
        private Thread _thread;

        public AutoUpdaterApplication(Window mainWindow)
        {
            _mainWindow = mainWindow;
        }

        public void Start()
        {
            _thread = new Thread(() =>
            {
                while (true)
                {
                    Check();
                    Thread.Sleep(TimeSpan.FromHours(CheckIntervalHours));
                }
            })
            {
                // Ends with the program.
                IsBackground = true
            };
            _thread.Start();
        }

        /// <summary>
        /// Only the latest few are kept until the next check sends them.
        /// </summary>
        public static void ReportTimeoutError(string message)
        {
            lock (_timeoutErrors)
            {
                if (_timeoutErrors.Count >= MaxTimeoutErrors)
                {
                    _timeoutErrors.RemoveAt(0);
                }
                _timeoutErrors.Add(message);
            }
        }

        private void Check()
        {
            string errors;
            lock (_timeoutErrors)
            {
                errors = string.Join("\n", _timeoutErrors);
                _timeoutErrors.Clear();
            }
            try
            {
                var current = Assembly.GetExecutingAssembly().GetName().Version;
                string answer;
                using (var client = new WebClient())
                {
                    client.QueryString.Add("version", current.ToString());
                    answer = string.IsNullOrEmpty(errors) ? client.DownloadString(UpdateUrl) : client.UploadString(UpdateUrl, "timeoutErrors=" + Uri.EscapeDataString(errors));
                }
                var lines = new StringReader(answer ?? "");
                Version published;
                if (!Version.TryParse(lines.ReadLine()?.Trim(), out published) || published <= current)
                {
                    return;
                }
                string downloadUrl = lines.ReadLine()?.Trim();
                _mainWindow.Dispatcher.Invoke(() =>
                {
                    if (MessageBox.Show(_mainWindow, "Version " + published + " is available. Download it now?", "Update", MessageBoxButton.YesNo) == MessageBoxResult.Yes && !string.IsNullOrEmpty(downloadUrl))
                    {
                        Process.Start(downloadUrl);
                    }
                });
            }
            catch (Exception)
            {
                // The update server may be out of reach; the program goes on and asks again later.
            }
        }
    }
}
