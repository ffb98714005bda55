/*
 * Finds, starts and kills local processes by executable name, optionally narrowed to the folder
 * the executable was loaded from. Names may come with or without .exe: lookups strip it because
 * process names lack it, and start calls add it to build the path. StartProcess and RunApplication
 * first look for a copy running from the same folder. If one exists they return, unless told to
 * kill it, in which case they wait two seconds after the kill before launching. Errors are
 * swallowed throughout, except that RunApplication lets Process.Start throw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace ObdeNix.Common.Helpers
{
    public partial class ProcessHelper
    {
        public static void KillCurrentProcess()
        {
            // Asks the main window to close, then kills the process without waiting for the close
            // to finish.
            Process.GetCurrentProcess().CloseMainWindow();
            Process.GetCurrentProcess().Kill();
        }

        public static bool IsProcessRunning(string processName)
        {
            // Replace removes ".exe" anywhere in the name, not only at the end.
            Process[] processAll = Process.GetProcessesByName(processName
                .Replace(".exe","")
                .Replace(".EXE",""));

            if (processAll != null && processAll.Length > 0)
                return true;

            return false;
        }
        /// <summary>
        /// workingPath must equal GetDirPath's output exactly, including case and the trailing
        /// separator, such as "C:\apps\cam\". A path without that separator never matches.
        /// Processes whose MainModule cannot be read are skipped.
        /// </summary>
        public static bool IsProcessRunning(string processName, string workingPath)
        {
            Process[] processAll = Process.GetProcessesByName(processName
                .Replace(".exe", "")
                .Replace(".EXE", ""));

            if (processAll != null && processAll.Length > 0)
            {
                foreach (Process proc in processAll)
                {
                    try
                    {
                        if (proc.MainModule != null && proc.MainModule.FileName != null 
                            && ProcessHelper.GetDirPath(proc.MainModule.FileName) == workingPath)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Drops the last path segment and keeps a trailing separator: "C:\apps\cam\cam.exe" gives
        /// "C:\apps\cam\". If the platform separator is absent it tries '/' and then '\\'. With no
        /// separator at all it returns the input unchanged. The result is always rebuilt with the
        /// platform separator.
        /// </summary>
        private static string GetDirPath(string filePath)
        {
            char separatorChar = Path.DirectorySeparatorChar;
            string[] parts = filePath.Split(separatorChar);
            if(parts.Length == 1)
            {
                parts = filePath.Split('/');
            }
            if (parts.Length == 1)
            {
                parts = filePath.Split('\\');
            }
            if (parts.Length == 1)
            {
                return filePath;
            }
            string dirpath = string.Empty;
            for (int i = 0; i < parts.Length - 1; ++i)
            {
                dirpath += parts[i] + separatorChar;
            }
            return dirpath;
        }

         public static string GetCurrentProcessName()
        {
            // Based on the entry assembly's file name, not on the running process's name.
            return Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        }

        public static void StartProcess(string processName, string workingPath, string argStr, bool killIfAppExist = false, bool runAsAdmin = false, bool useShellExecute = false)
        {
            if (IsProcessRunning(processName, workingPath))
            {
                if (!killIfAppExist)
                {
                    return;
                }

                // Only copies running from workingPath are killed, and the sleep gives them time
                // to exit before a new copy starts.
                KillProcess(processName, workingPath);
                System.Threading.Thread.Sleep(2000);
            }

            try
            {
                if (!processName.EndsWith(".exe") && !processName.EndsWith(".EXE"))
                {
                    processName = processName + ".exe";
                }

                Process proc = new Process();
                proc.StartInfo.FileName = Path.Combine(workingPath, processName);
                proc.StartInfo.Arguments = argStr;
                proc.StartInfo.RedirectStandardOutput = false;

                if (useShellExecute)
                {
                    proc.StartInfo.UseShellExecute = true;
                }

                proc.StartInfo.CreateNoWindow = !runAsAdmin;
                if (runAsAdmin)
                {
                    // The runas verb asks Windows to start the program elevated.
                    proc.StartInfo.Verb = "runas";
                }

                // Start failures, such as a missing file or a declined elevation prompt, are
                // swallowed.
                proc.Start();
            }
            catch
            {
            }
        }

        public static void RunApplication(string appNamePath, string workingPath, string args, bool killIfAppExist = false)
        {
            if (IsProcessRunning(appNamePath, workingPath))
            {
                if (!killIfAppExist)
                {
                    return;
                }

                KillProcess(appNamePath, workingPath);
                System.Threading.Thread.Sleep(2000);
            }

            if (!appNamePath.EndsWith(".exe") && !appNamePath.EndsWith(".EXE"))
            {
                appNamePath = appNamePath + ".exe";
            }

            // Unlike StartProcess, this always goes through the shell and lets launch errors reach
            // the caller.
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(workingPath, appNamePath),
                Arguments = args,
                UseShellExecute = true,
            });
        }
        /// <summary>
        /// Kills every process with this name wherever it runs from; a failure on one process does
        /// not stop the rest.
        /// </summary>
        public static void KillProcess(string processName)
        {
            processName = processName
                .Replace(".exe", "")
                .Replace(".EXE", "");

            Process[] processAll = Process.GetProcessesByName(processName);
            foreach (Process proc in processAll)
            {
                try
                {
                    proc.Kill();
                }
                catch
                {
                }
            }
        }

        public static void KillProcess(string processName, string workingPath)
        {
            processName = processName
                .Replace(".exe", "")
                .Replace(".EXE", "");

            Process[] processAll = Process.GetProcessesByName(processName);
            foreach (Process proc in processAll)
            {
                try
                {
                    if (proc.MainModule != null && proc.MainModule.FileName != null 
                        && ProcessHelper.GetDirPath(proc.MainModule.FileName) == workingPath)
                    {
                        proc.Kill();
                    }
                }
                catch
                {
                }
            }
        }
    }
}
