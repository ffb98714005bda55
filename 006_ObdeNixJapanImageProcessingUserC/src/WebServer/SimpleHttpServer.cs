/*
 * Hosts an HttpListener on one port. A background thread repeatedly waits for the next request,
 * and each request is handled in a callback. The callback adds CORS headers, raises
 * NewClientRequest, asks the overridable ProcessRequest for an FQHttpResponse and writes it out.
 * Start binds the port after stopping any earlier listener. Stop clears isRunning and closes the
 * listener. The waiting loop can start the next accept while a callback is still handling the
 * previous request, so handlers may overlap.
 */
namespace ObdeNix.Japan.ImageProcessing.UserControls.WebServer
{
    using ObdeNix.Common.Base;
    using ObdeNix.Common.Controllers;
    using ObdeNix.Common.WebServer;
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;

    public class SimpleHttpServer
    {
        private Thread _serverThread;
        private HttpListener _listener;
        private int _port;
        /// <summary>
        /// The listen loop checks this on each pass.
        /// </summary>
        public bool isRunning;
        public string LocalIPV4;


        public int Port
        {
            get { return _port; }
        }
        /// <summary>
        /// Static, so a subscriber hears requests from every server instance; it receives the
        /// request path, with the server as sender.
        /// </summary>
        public static event EventHandler<string> NewClientRequest;

        public SimpleHttpServer()
        {
            // The lookup runs here, so constructing a server on a host with no IPv4 address
            // throws.
            LocalIPV4 = GetLocalIPAddress();
        }

        /// <summary>
        /// Returns the first IPv4 address in the DNS entry for the host name; with several
        /// adapters, that is whichever address DNS lists first.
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
            return string.Format("http://{0}:{1}", GetLocalIPAddress(), _port);
        }
        
        /// <summary>
        /// Chạy WebServer sử dụng NetSH request với port được chỉ định
        /// netsh http add urlacl url="http://*:PORT/" user=Everyone
        /// </summary>
        /// <param name="port"></param>
        public void Start(int port)
        {
            // The port is stored first so the address helpers see the new value. Stop then
            // releases any previous listener before a new one binds.
            _port = port;
            this.Stop();
            this.StartWebServer();
        }

        private void StartWebServer()
        {
            try
            {
                _listener = new HttpListener();
                _listener.IgnoreWriteExceptions = true;
                // "+" binds every host name on the port. Without a URL reservation for it, Start
                // throws HttpListenerException, which is reported as PORT_NOT_AUTH.
                _listener.Prefixes.Add("http://+:" + _port + "/");
                _listener.Start();
                isRunning = true;

                /* Tạo thread lắng nghe request */
                _serverThread = new Thread(Listen);
                // As a background thread, it does not keep the process alive at exit.
                _serverThread.IsBackground = true;
                _serverThread.Start();
            }
            catch (HttpListenerException)
            {
                throw new Exception("PORT_NOT_AUTH");
            }
            catch (Exception ex)
            {
                // Kiểm tra xem thằng chạy có phải bị chiếm port không
                if (this.IsPortRunning())
                {
                    if (ex.InnerException != null)
                    {
                        throw new Exception("Application is running: " + ex.InnerException.Message + "!");
                    }
                    else
                    {
                        throw new Exception("Application is running: " + ex.Message + "!");
                    }
                }

            }
        }

        private bool IsPortRunning()
        {
            FQResult result = HttpController.SendGetRequest(this.GetWebServerAddress(), null, null, 3000);
            if(result.Result == RESULT_ENUM.RS_OK)
            {
                return true;
            } else
            {
                throw new Exception("PORT_NOT_AUTH");
            }
        }


        public void Stop()
        {
            isRunning = false;
            if (_serverThread != null && _serverThread.IsAlive)
            {
                try
                {
                    // Errors here are swallowed so that Stop always goes on to close the listener.
                    _serverThread.Abort();
                }
                catch (Exception)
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
                catch (Exception)
                {
                }
            }
        }

        private void Listen()
        {
            while (isRunning)
            {
                try
                {
                    // Starts one asynchronous accept and blocks until it completes, so only one
                    // accept is pending at a time. Exceptions are swallowed and the loop continues
                    // while isRunning is true.
                    _listener.BeginGetContext(ClientConnection, _listener).AsyncWaitHandle.WaitOne();
                }
                catch (Exception)
                {
                }
            }
        }

        private void ClientConnection(IAsyncResult res)
        {
            HttpListenerContext context = null;
            FQHttpResponse response = null;
            try
            {
                context = ((HttpListener)res.AsyncState).EndGetContext(res);

                // Preflight headers are sent only for OPTIONS and POST, and the max age of 1728000
                // seconds is 20 days. Every response, GET included, allows any origin.
                if (context.Request.HttpMethod == "OPTIONS" || context.Request.HttpMethod == "POST")
                {
                    context.Response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept, X-Requested-With");
                    context.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
                    context.Response.AddHeader("Access-Control-Max-Age", "1728000");
                }

                context.Response.AppendHeader("Access-Control-Allow-Origin", "*");

                // Fire client request
                NewClientRequest?.Invoke(this, context.Request.Url.AbsolutePath);

                response = this.ProcessRequest(context);
            }
            catch (Exception ex)
            {
                // Any exception while handling becomes a server error response. If EndGetContext
                // itself fails, context stays null and nothing is sent.
                response = FQHttpResponse.ServerError(ex.Message);
            }
            finally
            {

                // Responding in finally ensures that every accepted context is answered and
                // closed, even after an error.
                if (context != null) this.Response(context, response);
            }
        }

        /// <summary>
        /// The base server answers every request with NotFound until a subclass overrides this.
        /// </summary>
        protected virtual FQHttpResponse ProcessRequest(HttpListenerContext context)
        {
            return FQHttpResponse.NotFound();
        }

        private void Response(HttpListenerContext context, FQHttpResponse response)

        {
            try
            {


                // When the response gives no content type, the request's own content type is
                // echoed back.
                context.Response.ContentType = ((response == null ? null : response.ContentType) ?? context.Request.ContentType);

                if (response != null)
                {
                    context.Response.StatusCode = (int)response.StatusCode;
                    // Without a description, the enum name is used; for example,
                    // HttpStatusCode.NotFound gives "NotFound".
                    context.Response.StatusDescription = response.StatusDesc == null ? response.StatusCode.ToString() : response.StatusDesc;
                    context.Response.ContentEncoding = System.Text.Encoding.UTF8;

                    if (response.LastModifier != null)
                    {
                        context.Response.AddHeader("Date", DateTime.Now.ToString("r"));
                        context.Response.AddHeader("Last-Modified", response.LastModifier);
                    }

                    if (response.AcceptRanges != null)
                        context.Response.AddHeader("Accept-Ranges", response.AcceptRanges);

                    // ContentLength64 is set before the first write. If the write fails, for
                    // example because the client has disconnected, the status is set to 400.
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
                            context.Response.StatusCode = 400;
                        }
                    }

                    if (response.FileName != null)
                    {
                        try
                        {
                            // The file is streamed in 16 KB chunks. FileShare.ReadWrite lets it be
                            // read while another handle still has it open for writing.
                            using (Stream responseBody = new FileStream(response.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                context.Response.ContentLength64 = responseBody.Length;
                                byte[] buf = new byte[16 * 1024];
                                int len;
                                while ((len = responseBody.Read(buf, 0, buf.Length)) > 0)
                                    context.Response.OutputStream.Write(buf, 0, len);

                                responseBody.Close();
                                context.Response.OutputStream.Flush();
                            }
                        }
                        catch (Exception)
                        {
                            context.Response.StatusCode = 400;
                        }
                    }
                }
                else
                {
                    // A null response is sent as an empty 200.
                    context.Response.StatusCode = 200;
                }
                // Closing the stream and the response completes the exchange. Any failure here is
                // swallowed, so the callback never throws.
                context.Response.OutputStream.Close();
                context.Response.Close();
            }
            catch
            {
            }

        }


    }
}
