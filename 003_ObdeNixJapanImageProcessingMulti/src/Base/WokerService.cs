/*
 * Runs a background cleanup that deletes dated debug-image folders kept under "debug_img" in the
 * application base directory. Folder names in the form dd_MM_yyyy are collected from the first
 * level of that directory, or from one level below a child whose own name is not a date. A folder
 * is removed once its date falls before the cutoff of today minus 14 days. The loop runs once
 * after a 20-second start delay and then again after a long count of 10-second sleeps.
 */
using System;
using System.Collections.Generic;
using ObdeNix.Japan.ImageProcessing.MultiServerManager.Base;
using System.IO;
using System.Threading;

namespace ObdeNix.Japan.ImageProcessing.MultiServerManager.Base
{
    public static class WokerService
    {
        /// <summary>
        /// The thread is marked as background so it does not keep the process alive, and each call
        /// starts another independent loop.
        /// </summary>
        public static void Start()
        {
            new Thread(new ThreadStart(Run)) { IsBackground = true }.Start();
        }

        private static void DeleteDebugImage()
        {
            try
            {
                List<string> dirDayNumbers = GetAllDebugImageDateDir();

                if (dirDayNumbers == null || dirDayNumbers.Count == 0) return;

                // The comparison below is strict, so a folder dated 15 days back is deleted while
                // one dated exactly 14 days back is kept.
                DateTime deleteDate = DateTime.Now.Date.AddDays(-14);

                foreach (string dirDayNumber in dirDayNumbers)
                {
                    DateTime deleteFolder;
                    if (DateTime.TryParseExact(Path.GetFileName(dirDayNumber), "dd_MM_yyyy", System.Globalization.CultureInfo.CurrentCulture,
                        System.Globalization.DateTimeStyles.None, out deleteFolder))
                    {
                        if (deleteFolder < deleteDate)
                            DeleteDir(dirDayNumber);
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Files are deleted first, then subfolders recursively, then the folder itself. The first
        /// failure ends the remaining steps silently.
        /// </summary>
        private static void DeleteDir(string dirPath)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(dirPath);

                foreach (System.IO.FileInfo file in di.GetFiles())
                    file.Delete();
                foreach (System.IO.DirectoryInfo subDirectory in di.GetDirectories())
                    subDirectory.Delete(true);
                di.Delete();
            }
            catch
            {

            }
        }

        private static List<string> GetAllDebugImageDateDir()
        {
            string mainFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug_img");

            // Returns null when "debug_img" does not exist, and the caller treats that the same as
            // an empty list.
            if (!Directory.Exists(mainFolder)) return null;

            List<string> result = new List<string>();

            string[] dirDayNumbers = Directory.GetDirectories(mainFolder);


            foreach (string dirDayNumber in dirDayNumbers)
            {
                DateTime deleteFolder;
                if (DateTime.TryParseExact(Path.GetFileName(dirDayNumber), "dd_MM_yyyy", System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.None, out deleteFolder))
                {
                    result.Add(dirDayNumber);
                }
                else
                {
                    // Only one extra level is searched, so date folders nested deeper are never
                    // found.
                    string[] allDebugImageFolder = Directory.GetDirectories(dirDayNumber);
                    foreach (string debugimageFolder in allDebugImageFolder)
                    {
                        if (DateTime.TryParseExact(Path.GetFileName(debugimageFolder), "dd_MM_yyyy", System.Globalization.CultureInfo.CurrentCulture,
                            System.Globalization.DateTimeStyles.None, out deleteFolder))
                        {
                            result.Add(debugimageFolder);
                        }
                    }
                }
            }
            return result;
        }

        private static void Run()
        {
            Thread.Sleep(20000);

            int waitCount = 0;
            DeleteDebugImage();
            while (true)
            {
                Thread.Sleep(10000);
                // Because the increment happens after the comparison, cleanup fires on the
                // 10,002nd sleep, which is 100,020 seconds or about 27.8 hours, and then the count
                // restarts.
                if (waitCount++ > 10000)
                {
                    DeleteDebugImage(); 
                    waitCount = 0;
                }
            }
        }
    }
}
