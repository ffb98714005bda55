/*
 * Appends timestamped lines to logs/yyyy_MM_dd/log.txt under the application base directory. The
 * day folder is resolved once and cached in two static fields until the day of the month changes.
 * Any exception, whether from creating folders or writing the file, is caught and dropped, so
 * callers never see a logging failure.
 */
using SQLServer2MongoDb.Base.Enum;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Windows;

namespace ObdeNix.CrossSync.Helpers
{
    public static class LogWriter
    {
        /// <summary>
        /// -1 can never equal a real day of the month, so the first call always builds the folders.
        /// </summary>
        private static int _lastLogDay = -1;
        private static string _lastLogDir = null;
        static public void WriteLogToFile(LogTypeEnum type, string msg)
        {
            try
            {
                DateTime now = DateTime.Now;

                if (_lastLogDir == null || _lastLogDay != now.Day)
                {
                    string LogDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                    if (!Directory.Exists(LogDir))
                        Directory.CreateDirectory(LogDir);

                    LogDir = Path.Combine(LogDir, now.ToString("yyyy_MM_dd"));
                    if (!Directory.Exists(LogDir))
                        Directory.CreateDirectory(LogDir);

                    _lastLogDir = LogDir;
                    _lastLogDay = now.Day;
                }

                // Error and Success get their own labels; every other enum value is written as
                // Info.
                string typeName = (type == LogTypeEnum.Error ? "Error" : (type == LogTypeEnum.Success ? "Success" : "Info"));

                using (StreamWriter writer = File.AppendText(Path.Combine(_lastLogDir, "log.txt")))
                {
                    // For example, an Info call at 09:15:02 with "done" writes "09:15:02 - Info -
                    // done".
                    writer.WriteLine(now.ToString("HH:mm:ss") + " - " + typeName + " - " + msg);
                }

                return;
            }
            catch
            {
            }
        }
    }
}
