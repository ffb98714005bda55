/*
 * Manages a separate supervisor process, named by PROCESS_NAME and started from this application's
 * base directory. Start runs in the background: it first stops any running supervisor and then
 * launches a new one, passing this process's name, a display name, the pipe id and the base
 * folder. Stopping first asks the supervisor to exit over a named pipe; only if that gets no "ok"
 * reply is the process killed through ProcessHelper. A shared instance is available through
 * Instance.
 */
using ObdeNix.Common.Helpers;
using System;
using System.Threading.Tasks;

namespace ObdeNix.Japan.ImageProcessing.MultiServerManager.Base
{
    public class SupervisionManager
    {
        private static SupervisionManager _instance = null;
        /// <summary>
        /// The pipe id is used in two places: as the --pipe argument given to the supervisor and as
        /// the server name when sending it EXIT.
        /// </summary>
        private string _supervisorNamedPipeServerId = "nextitjplprpipe";

        public SupervisionManager()
        {
        }

        private const string PROCESS_NAME = "ObdeNix.Supervisor";

        public void Start()
        {
            Task.Run(() =>
            {
                // Stopping first keeps a supervisor from an earlier run from staying alive next to
                // the new one.
                KillProcess(); Work();
            });
        }

        public void Stop()
        {
            Task.Run(() => KillProcess());
        }

        public Task StopAsync()
        {
            return Task.Run(() => KillProcess());
        }

        void Work()
        {
            string processName = AppDomain.CurrentDomain.FriendlyName;
            string workingPath = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends with a separator, and this removes it, so "C:\app\" becomes
            // "C:\app" in the --dir argument. The unchanged BaseDirectory is still used as the
            // launch folder.
            workingPath = workingPath.Substring(0, workingPath.Length - 1);

            string arguments = $@"--pname ""{processName}"" --name ""OBDENIX JP Image Processing"" --pipe ""{_supervisorNamedPipeServerId}"" --dir ""{workingPath}""";
            ProcessHelper.RunApplication(PROCESS_NAME, AppDomain.CurrentDomain.BaseDirectory, arguments, false, true);
        }

        void KillProcess()
        {
            try
            {
                using (var helper = new NamedPipeClientHelper(_supervisorNamedPipeServerId, 500))
                {
                    // An "ok" reply means the supervisor agreed to exit, so the forced kill is
                    // skipped. Any other reply, or an exception such as no pipe server, falls
                    // through to it.
                    if (helper.SendRequest("EXIT") == "ok")
                    {
                        return;
                    }
                }
            }
            catch { }

            try
            {
                if (ProcessHelper.IsProcessRunning(PROCESS_NAME, AppDomain.CurrentDomain.BaseDirectory, false))
                {
                    ProcessHelper.KillProcess(PROCESS_NAME, AppDomain.CurrentDomain.BaseDirectory, true);
                }
            }
            catch { }
        }

        public static SupervisionManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SupervisionManager();
                }

                return _instance;
            }
        }
    }
}
