/*
 * Starts, finds and kills Windows processes by executable name, and can limit the match to one
 * install folder. Names may be given with or without ".exe": lookups strip the extension and
 * launches add it back. The folder-aware methods compare GetDirPath of each process's main module
 * path with the given workingPath. StartProcess and RunApplication check for an existing copy
 * first and, when asked, kill it and wait two seconds before launching. Failures to read, kill or
 * start a process are swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace ObdeNix.Japan.ImageProcessing.MultiServerManager.Base
{
    public class ProcessHelper
    {
        /// <summary>
        /// CloseMainWindow only sends a close request, and Kill then ends the process at once
        /// without waiting for that request to take effect.
        /// </summary>
        public static void KillCurrentProcess()
        {
            Process cp = Process.GetCurrentProcess();
            cp.CloseMainWindow();
            cp.Kill();
        }

        public static bool IsProcessRunning(string processName)
        {
            // GetProcessesByName expects the name without extension, so "App.exe" and "App" both
            // look up "App". Mixed case such as ".Exe" is not stripped.
            var processes = Process.GetProcessesByName(processName.Replace(".exe", "").Replace(".EXE", ""));
            return processes != null && processes.Length > 0;
        }

        /// <summary>
        /// Can't get workingpath with a none adminstrator application
        /// </summary>
        public static bool IsProcessRunning(string processName, string workingPath)
        {
            // Reading MainModule of another process can throw. Such a process is skipped.
            var processes = Process.GetProcessesByName(processName.Replace(".exe", "").Replace(".EXE", ""));
            if (processes != null && processes.Length > 0)
            {
                foreach (var p in processes)
                {
                    try
                    {
                        // GetDirPath keeps a trailing separator, so workingPath must end with one
                        // to match. For example, "C:\app\x.exe" gives "C:\app\", which equals
                        // AppDomain.BaseDirectory but not "C:\app".
                        if (p.MainModule != null && p.MainModule.FileName != null && GetDirPath(p.MainModule.FileName) == workingPath)
                        {
                            return true;
                        }
                    }
                    catch { }
                }
            }

            return false;
        }

        /// <summary>
        /// Drops the last path segment and keeps the trailing separator. It splits on the platform
        /// separator first, then on '/' and then on '\\', and rebuilds with the platform separator,
        /// so on Windows "C:/app/x.exe" becomes "C:\app\". A path with no separator is returned
        /// unchanged.
        /// </summary>
        static string GetDirPath(string filePath)
        {
            char separator = Path.DirectorySeparatorChar;
            var fileEles = filePath.Split(separator);
            if (fileEles.Length == 1)
            {
                fileEles = filePath.Split('/');
            }
            if (fileEles.Length == 1)
            {
                fileEles = filePath.Split('\\');
            }
            if (fileEles.Length == 1)
            {
                return filePath;
            }

            var path = string.Empty;
            for (var i = 0; i < fileEles.Length - 1; i++)
            {
                path += fileEles[i] + separator.ToString();
            }

            return path;
        }

        public static string GetCurrentProcessName()
        {
            return Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        }

        public static void StartProcess(string processName, string workingPath, string argStr, bool killIfAppExist = false, bool runAsAdmin = false, bool useShellExecute = false)
        {
            // A copy already running from the same folder is left alone unless killIfAppExist is
            // set. In that case it is killed and given 2000 ms to exit before the new start.
            if (IsProcessRunning(processName, workingPath))
            {
                if (!killIfAppExist)
                {
                    return;
                }
                KillProcess(processName, workingPath);
                Thread.Sleep(2000);
            }

            try
            {
                if (!processName.EndsWith(".exe") && !processName.EndsWith(".EXE"))
                {
                    processName += ".exe";
                }
                var process = new Process();
                process.StartInfo.FileName = Path.Combine(workingPath, processName);
                process.StartInfo.Arguments = argStr;
                process.StartInfo.RedirectStandardOutput = false;
                if (useShellExecute)
                {
                    process.StartInfo.UseShellExecute = true;
                }
                // A window is hidden only for a normal launch. The "runas" verb, which requests
                // elevation, takes effect only when UseShellExecute is true, so runAsAdmin needs
                // useShellExecute as well.
                process.StartInfo.CreateNoWindow = !runAsAdmin;

                if (runAsAdmin)
                {
                    process.StartInfo.Verb = "runas";
                }

                process.Start();
            }
            catch { }
        }

        /// <summary>
        /// Works like StartProcess but always launches through the shell, with no window or
        /// elevation options. A failed start, such as a missing file, is silently ignored.
        /// </summary>
        public static void RunApplication(string appNamePath, string workingPath, string args, bool killIfAppExist = false)
        {
            if (IsProcessRunning(appNamePath, workingPath))
            {
                if (!killIfAppExist)
                {
                    return;
                }
                KillProcess(appNamePath, workingPath);
                Thread.Sleep(2000);
            }

            if ((!appNamePath.EndsWith(".exe") && !appNamePath.EndsWith(".EXE")))
            {
                appNamePath += ".exe";
            }

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = Path.Combine(workingPath, appNamePath),
                Arguments = args,
                UseShellExecute = true
            };

            try
            {
                Process.Start(psi);
            }
            catch { }
        }

        /// <summary>
        /// Kills every process with that name regardless of where it was started from. Processes
        /// that cannot be killed are skipped.
        /// </summary>
        public static void KillProcess(string processName)
        {
            processName = processName.Replace(".exe", "").Replace(".EXE", "");
            var procs = Process.GetProcessesByName(processName);
            foreach (var process in procs)
            {
                try
                {
                    process.Kill();
                }
                catch { }
            }
        }

        /// <summary>
        /// Kills only copies whose executable lives in workingPath. The folder is compared in the
        /// same way as in IsProcessRunning, so it needs the trailing separator.
        /// </summary>
        public static void KillProcess(string processName, string workingPath)
        {
            processName = processName.Replace(".exe", "").Replace(".EXE", "");
            var procs = Process.GetProcessesByName(processName);
            foreach (var process in procs)
            {
                try
                {
                    if (process.MainModule != null && process.MainModule.FileName != null && GetDirPath(process.MainModule.FileName) == workingPath)
                    {
                        process.Kill();
                    }
                }
                catch { }
            }
        }
    }
}
