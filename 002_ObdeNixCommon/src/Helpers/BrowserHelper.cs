/*
 * Starts a separate browser UI executable from the application folder and swaps one-line requests
 * and replies with it over a named pipe. SendPostRequest holds a lock for each call. It starts and
 * connects the server on first use through Initialize, OpenServer, WaitServerStarted and
 * ConnectServer, then writes "type:body" and reads one reply line. The pipe, reader and writer are
 * shared fields, and every connect attempt rebuilds them. Any failure clears _isInit, so the next
 * request reconnects or relaunches the server.
 */
using System;
using System.IO;
using System.IO.Pipes;
using ObdeNix.Common.Base;

namespace ObdeNix.Common.Helpers
{
    public class BrowserHelper
    {
        /// <summary>
        /// Set before OpenServer runs and cleared on any failure, so the next SendPostRequest
        /// starts over.
        /// </summary>
        private bool _isInit = false;
        /// <summary>
        /// Becomes true after the first start attempt; from then on, a restart first tries to
        /// reconnect to the running server before launching a new one.
        /// </summary>
        private bool _isCheckOpenServer = false;

        /// <summary>
        /// The constructor turns this into an absolute path under the application base directory.
        /// </summary>
        private string EXE_FILE_NAME = "ObdeNix.Browser.UI.exe";
        private object _lock = new object();
        /// <summary>
        /// Given to ProcessHelper.RunApplication when the server is launched. It is replaced by a
        /// new GUID if checking or killing an old instance fails.
        /// </summary>
        private string _namedPipeName = "ObdeNixBrowserUI";

        private StreamReader _reader;
        private StreamWriter _writer;
        private NamedPipeClientStream _pipeClient;
        private static BrowserHelper _instance;

        public static BrowserHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new BrowserHelper();
                }

                return _instance;
            }
        }

        public BrowserHelper()
        {
            EXE_FILE_NAME = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EXE_FILE_NAME);
        }

        /// <summary>
        /// Returns a failure result without starting anything if the executable is missing. A reply
        /// of "OK:abc" gives RS_OK with "abc"; any other reply is returned whole as a failure.
        /// </summary>
        public FQResult SendPostRequest(string type, string body)
        {
            if (!File.Exists(EXE_FILE_NAME))
            {
                return new FQResult("Not found ObdeNix.Browser.UI.exe", RESULT_ENUM.RS_FAIL);
            }

            // One request and its reply stay paired on the shared pipe, so one caller cannot read
            // a reply meant for another.
            lock (_lock)
            {
                try
                {
                    if (!_isInit)
                    {
                        Initialize();
                    }
                    if (!_isInit)
                    {
                        throw new Exception("Start browser failed");
                    }

                    _writer.WriteLine(type + ":" + body);
                    _writer.Flush();
                    var res = _reader.ReadLine();
                    if (res.StartsWith("OK:"))
                    {
                        return new FQResult(RESULT_ENUM.RS_OK, res.Substring("OK:".Length));
                    }

                    return new FQResult(RESULT_ENUM.RS_FAIL, res);
                }
                catch (Exception e)
                {
                    // Forces a fresh start on the next call. The inner exception's message is used
                    // when there is one.
                    _isInit = false;
                    return new FQResult(e.InnerException != null ? e.InnerException.Message : e.Message,
                        RESULT_ENUM.RS_FAIL);
                }
            }
        }

        /// <summary>
        /// Marks the helper as started before opening the server. If that fails, it resets the flag
        /// and rethrows to SendPostRequest.
        /// </summary>
        private void Initialize()
        {
            try
            {
                if (_isInit) return;
                _isInit = true;
                OpenServer();
            }
            catch (Exception e)
            {
                _isInit = false;
                throw e;
            }
        }

        /// <summary>
        /// On a repeat start, it first tries the existing pipe. Otherwise it kills any instance
        /// running from the working folder, launches a new one, waits for it, and connects,
        /// throwing if the connect fails.
        /// </summary>
        private void OpenServer()
        {
            if (_isCheckOpenServer && ConnectServer())
            {
                return;
            }
            _isCheckOpenServer = true;
            var workingPath = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                if (ProcessHelper.IsProcessRunning(EXE_FILE_NAME, workingPath, true))
                {
                    ProcessHelper.KillProcess(EXE_FILE_NAME, workingPath, true);
                    // Gives the killed process time to exit before the new instance is launched.
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                // A fresh pipe name keeps the new server from clashing with an old instance that
                // could not be checked or killed.
                _namedPipeName = Guid.NewGuid().ToString();
            }

            ProcessHelper.RunApplication(EXE_FILE_NAME, workingPath, _namedPipeName, true);

            WaitServerStarted(workingPath, EXE_FILE_NAME);
            ConnectServer(true);
        }

        /// <summary>
        /// Disposes the previous reader, writer and pipe before opening new ones. It waits up to
        /// 3000 ms to connect, then sends "OK" and expects "OK" back. It returns false on failure
        /// unless isThrowEx is set.
        /// </summary>
        private bool ConnectServer(bool isThrowEx = false)
        {
            try
            {
                if (_reader != null)
                {
                    _reader.Dispose();
                    _reader = null;
                }

                if (_writer != null)
                {
                    _writer.Dispose();
                    _writer = null;
                }

                if (_pipeClient != null)
                {
                    _pipeClient.Dispose();
                    _pipeClient = null;
                }

                _pipeClient = new NamedPipeClientStream(".", _namedPipeName,
                    PipeDirection.InOut);
                _pipeClient.Connect(3000);
                _writer = new StreamWriter(_pipeClient);
                _reader = new StreamReader(_pipeClient);
                _writer.WriteLine("OK");
                _writer.Flush();
                return "OK" == _reader.ReadLine();
            }
            catch (Exception ex)
            {
                if (isThrowEx)
                {
                    throw ex;
                }
                return false;
            }
        }

        /// <summary>
        /// Checks once per second. With the default 5000 ms that is five checks, at 1 s through 5
        /// s. It returns at the first check that finds the process running, or quietly after the
        /// last one, and ConnectServer then reports any failure.
        /// </summary>
        private void WaitServerStarted(string workingPath, string appName, int timeOut = 5000)
        {
            for (int i = timeOut; i > 0; i -= 1000)
            {
                System.Threading.Thread.Sleep(1000);
                if (ProcessHelper.IsProcessRunningSafe(appName, workingPath, true))
                {
                    break;
                }
            }
        }
    }
}
