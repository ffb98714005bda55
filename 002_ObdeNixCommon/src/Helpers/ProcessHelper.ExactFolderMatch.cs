/*
 * Manages instances of an executable that run from a given folder: it checks whether one is
 * already running there, stops it if asked, and then starts the executable again. Processes are
 * found by name with the ".exe" suffix stripped. A process counts as a match only if the directory
 * of its main module equals the working path exactly as a string. RunApplication uses
 * IsProcessRunning or IsProcessRunningSafe to decide whether to call KillProcess, and after a kill
 * it waits two seconds before starting the new process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ObdeNix.Common.Helpers
{
    public partial class ProcessHelper
    {
        /// <summary>
        /// If a matching instance exists, it is killed when killIfAppExist is set, and otherwise
        /// the method returns without starting anything.
        /// </summary>
        public static void RunApplication(string appNamePath, string workingPath, string args, bool killIfAppExist = false, bool checkAppRunning = true)
        {
            // Processes whose module cannot be read are skipped, whether checkAppRunning is true
            // or false.
            if (checkAppRunning && IsProcessRunning(appNamePath, workingPath))
            {
                if (killIfAppExist)
                {
                    KillProcess(appNamePath, workingPath);
                    // The two-second pause gives killed processes time to exit before the new
                    // instance starts.
                    Thread.Sleep(2000);
                }
                else
                    return;
            }
            else if (!checkAppRunning && IsProcessRunningSafe(appNamePath, workingPath))
            {
                if (killIfAppExist)
                {
                    KillProcess(appNamePath, workingPath);
                    Thread.Sleep(2000);
                }
                else
                    return;
            }
            // A name such as "tool" becomes "tool.exe", which is then joined onto workingPath to
            // form the file to start.
            if (!appNamePath.EndsWith(".exe") && !appNamePath.EndsWith(".EXE"))
                appNamePath = appNamePath + ".exe";
            ProcessStartInfo procStartInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(workingPath, appNamePath),
                Arguments = args,
                UseShellExecute = true
            };
            // The process is started through the shell, and the returned Process is not kept, so
            // this call does not wait for it.
            Process.Start(procStartInfo);
        }

        /// <summary>
        /// Every process with this name whose module directory equals workingPath is killed. With
        /// isForce, a process whose directory equals workingPath plus a trailing separator is
        /// killed as well.
        /// </summary>
        public static void KillProcess(string processName, string workingPath, bool isForce = false)
        {
            // GetProcessesByName expects a name without its extension, so "tool.exe" is reduced to
            // "tool".
            processName = processName.Replace(".exe", "").Replace(".EXE", "");
            Process[] processes = Process.GetProcessesByName(processName);
            foreach (Process process in processes)
            {
                // Reading MainModule can throw, for example when access is denied or the process
                // has exited; such processes are passed over silently.
                try
                {
                    if (process.MainModule != null && process.MainModule.FileName != null && Path.GetDirectoryName(process.MainModule.FileName) == workingPath)
                    {
                        process.Kill();
                    }
                    if (isForce && process.MainModule != null && process.MainModule.FileName != null && Path.GetDirectoryName(process.MainModule.FileName) == workingPath + Path.DirectorySeparatorChar)
                    {
                        process.Kill();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Matching works as in KillProcess, but nothing here is caught, so an exception from
        /// MainModule reaches the caller.
        /// </summary>
        public static bool IsProcessRunning(string processName, string workingPath, bool isForce = false)
        {
            processName = processName.Replace(".exe", "").Replace(".EXE", "");
            Process[] ps = Process.GetProcessesByName(processName);
            if (ps == null || ps.Length == 0)
                return false;

            foreach (Process p in ps)
            {
                if (p.MainModule != null && p.MainModule.FileName != null && Path.GetDirectoryName(p.MainModule.FileName) == workingPath)
                    return true;
                if (isForce && p.MainModule != null && p.MainModule.FileName != null && Path.GetDirectoryName(p.MainModule.FileName) == workingPath + Path.DirectorySeparatorChar)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Same matching as IsProcessRunning, except that a process whose module cannot be read is
        /// skipped and the search goes on to the next one.
        /// </summary>
        public static bool IsProcessRunningSafe(string processName, string workingPath, bool isForce = false)
        {
            processName = processName.Replace(".exe", "").Replace(".EXE", "");
            Process[] ps = Process.GetProcessesByName(processName);
            if (ps == null || ps.Length == 0)
                return false;

            foreach (Process p in ps)
            {
                try
                {
                    if (p.MainModule != null && p.MainModule.FileName != null && Path.GetDirectoryName(p.MainModule.FileName) == workingPath)
                        return true;
                    if (isForce && p.MainModule != null && p.MainModule.FileName != null && Path.GetDirectoryName(p.MainModule.FileName) == workingPath + Path.DirectorySeparatorChar)
                        return true;
                }
                catch { }
            }
            // Reached when no process matched or every candidate threw.
            return false;
        }
    }
}
