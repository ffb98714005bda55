/*
 * Hosts an HttpListener on every host name at a given port. A background thread keeps one accept
 * pending, and a callback answers each accepted request. Start stops any earlier listener first,
 * and if starting fails it retries every five seconds on a background thread until Stop is called.
 * Each request gets CORS headers, raises NewClientRequest with its path, is turned into an
 * FQHttpResponse by the virtual ProcessRequest, and is written back by Response, which always
 * closes the response.
 */
using ObdeNix.Common.WebServer;
using ObdeNix.CrossSync.Settings;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace SQLServer2MongoDb.WebServer
{
    public class SimpleHttpServer
    {
        private Thread _serverThread;
        private HttpListener _listener;
        private int _port;

        public int Port
        {
            get { return _port; }
        }

        /// <summary>
        /// First IPv4 address of this host, read once in the constructor. It is used only to build
        /// GetWebServerAddress, not for binding.
        /// </summary>
        public readonly string LocalIPV4;

        /// <summary>
        /// isRunning keeps the Listen loop going, while isStop tells a pending restart attempt to
        /// give up.
        /// </summary>
        public bool isRunning = false;

        /// <summary>
        /// Static, so subscribers get requests from every server instance. It is raised with the
        /// request path before the request is processed.
        /// </summary>
        public static event EventHandler<string> NewClientRequest;
        private bool isStop = true;

        public SimpleHttpServer()
        {
            LocalIPV4 = GetLocalIPAddress();
        }

        /// <summary>
        /// Throws when the host's DNS entry has no IPv4 address, which makes the constructor throw
        /// too.
        /// </summary>
        protected string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("Cannot get local ip address, please connect to another network");
        }

        public string GetWebServerAddress()
        {
            return string.Format("http://{0}:{1}", LocalIPV4, _port);
        }

        /// <summary>
        /// Stop runs first, so a second Start replaces the old listener and thread instead of
        /// adding another. isStop is cleared afterward so that a failed start will retry.
        /// </summary>
        public void Start(int port)
        {
            _port = port;
            Stop();
            isStop = false;
            StartWebServer();
        }

        /// <summary>
        /// Returns true once the listener is running. On failure, and only while the server is not
        /// stopped, it schedules another attempt after 5 seconds, repeating until one succeeds or
        /// Stop is called. Start does not see the result of a retry.
        /// </summary>
        private bool StartWebServer()
        {
            try
            {
                _listener = new HttpListener();
                _listener.IgnoreWriteExceptions = true;
                // The + host matches requests for any host name at this port.
                _listener.Prefixes.Add("http://+:" + _port + "/");
                _listener.Start();
                isRunning = true;
                isStop = false;

                _serverThread = new Thread(Listen);
                _serverThread.IsBackground = true;
                _serverThread.Start();
                return true;
            }
            catch (Exception)
            {
                if (!isStop)
                {
                    new Thread(() =>
                    {
                        Thread.Sleep(5000);
                        if (!isStop)
                        {
                            StartWebServer();
                        }
                    })
                    {
                        IsBackground = true,
                    }.Start();
                }
            }
            return false;
        }

        /// <summary>
        /// Also closes StateSetting.Instance, and since Start calls Stop first, every Start does
        /// this as well. Errors from aborting the thread or closing the listener are swallowed.
        /// </summary>
        public void Stop()
        {
            StateSetting.Instance.Close();
            isRunning = false;
            isStop = true;
            if (_serverThread != null && _serverThread.IsAlive)
            {
                try
                {
                    _serverThread.Abort();
                }
                catch
                {

                }
            }
            if (_listener != null && _listener.IsListening)
            {
                try
                {
                    _listener.Stop();
                    _listener.Close();
                    _listener = null;
                }
                catch
                {

                }
            }
        }


        /// <summary>
        /// Issues one BeginGetContext and waits until that request is accepted before issuing the
        /// next, so accepts happen one at a time while handling runs in ClientConnection.
        /// Exceptions are swallowed so the loop goes back to checking isRunning.
        /// </summary>
        private void Listen()
        {
            while (isRunning)
            {
                try
                {
                    _listener.BeginGetContext(ClientConnection, _listener).AsyncWaitHandle.WaitOne();
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Runs once per accepted request. The finally block writes a response whenever a context
        /// was obtained, using ServerError with the exception message when processing threw. If
        /// EndGetContext itself fails there is no context, and nothing is written.
        /// </summary>
        private void ClientConnection(IAsyncResult res)
        {
            HttpListenerContext context = null;
            FQHttpResponse response = null;
            try
            {
                context = ((HttpListener)res.AsyncState).EndGetContext(res);
                // CORS preflight headers are added only to OPTIONS and POST requests. An OPTIONS
                // request still goes through ProcessRequest like any other.
                if (context.Request.HttpMethod == "OPTIONS" || context.Request.HttpMethod == "POST")
                {
                    context.Response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept, X-Requested-With");
                    context.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
                    context.Response.AddHeader("Access-Control-Max-Age", "1728000");
                }
                //Any path can be requested from a browser
                context.Response.AppendHeader("Access-Control-Allow-Origin", "*");

                //http://localhost:[PORT]/{PATH}
                NewClientRequest?.Invoke(this, context.Request.Url.AbsolutePath);
                response = ProcessRequest(context);
            }
            catch (Exception ex)
            {
                response = FQHttpResponse.ServerError(ex.Message);
            }
            finally
            {
                if (context != null)
                {
                    Response(context, response);
                }
            }
        }

        /// <summary>
        /// Override point: the base class answers NotFound for every path.
        /// </summary>
        protected virtual FQHttpResponse ProcessRequest(HttpListenerContext context)
        {
            return FQHttpResponse.NotFound();
        }

        /// <summary>
        /// The content type falls back to the request's own when the response is null or has none,
        /// and a null response gives an empty 200. Body bytes are written and then a file's
        /// contents, each when set. Any failure is swallowed so it does not escape the callback.
        /// </summary>
        private void Response(HttpListenerContext context, FQHttpResponse response)
        {
            try
            {
                context.Response.ContentType = (response?.ContentType ?? context.Request.ContentType);
                if (response != null)
                {
                    context.Response.StatusCode = (int)response.StatusCode;
                    // Without StatusDesc the enum name is used, for example NotFound.
                    context.Response.StatusDescription = response.StatusDesc == null ? response.StatusCode.ToString() : response.StatusDesc;
                    context.Response.ContentEncoding = Encoding.UTF8;
                    if (response.LastModifier != null)
                    {
                        // The "r" format writes the Date header in RFC 1123 form.
                        context.Response.AddHeader("Date", DateTime.Now.ToString("r"));
                        context.Response.AddHeader("Last-Modified", response.LastModifier);
                    }
                    if (response.AcceptRanges != null)
                    {
                        context.Response.AddHeader("Accept-Ranges", response.AcceptRanges);
                    }
                    if (response.Data != null && response.Data.Length > 0)
                    {
                        try
                        {
                            context.Response.ContentLength64 = response.Data.Length;
                            context.Response.OutputStream.Write(response.Data, 0, response.Data.Length);
                            context.Response.OutputStream.Flush();
                        }
                        catch (Exception)
                        {
                            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        }
                    }
                    if (response.FileName != null)
                    {
                        try
                        {
                            // FileShare.ReadWrite lets the file be served while another process
                            // has it open for writing. It is copied to the output in 16 KB chunks.
                            using (Stream input = new FileStream(response.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                context.Response.ContentLength64 = input.Length;
                                byte[] buffer = new byte[1024 * 16];
                                int nbytes;
                                while ((nbytes = input.Read(buffer, 0, buffer.Length)) > 0)
                                    context.Response.OutputStream.Write(buffer, 0, nbytes);
                                input.Close();
                                context.Response.OutputStream.Flush();
                            }
                        }
                        catch (Exception)
                        {
                            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        }
                    }
                }
                else
                {
                    context.Response.StatusCode = (int)HttpStatusCode.OK;
                }
                context.Response.OutputStream.Close();
                context.Response.Close();
            }
            catch { }
        }
    }
}
