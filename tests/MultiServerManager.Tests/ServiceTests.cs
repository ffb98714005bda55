/*
 * Tests parts of the multi-server manager service. Debug-image cleanup is run by calling its
 * private static method through reflection. A pipe client helper is checked against a pipe server
 * inside the test. The supervision singleton is started and stopped while its named pipe is
 * watched. An HTTP helper is checked against a local HttpListener that echoes each request back.
 * The only things the tests share are SupervisionManager.Instance and its fixed pipe name.
 */
using ObdeNix.Common.Base;
using ObdeNix.Japan.ImageProcessing.MultiServerManager.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MultiServerManager.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void DebugImageCleanupDeletesDateFoldersOlderThan14Days()
        {
            // The folder sits under the test's base directory and is removed at the end.
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug_img");
            // Folder names use the dd_MM_yyyy format: one folder is exactly 14 days old and one is
            // 15 days old.
            string day14 = DateTime.Now.Date.AddDays(-14).ToString("dd_MM_yyyy");
            string day15 = DateTime.Now.Date.AddDays(-15).ToString("dd_MM_yyyy");
            // Dated folders appear both at the root and under a "8081" subfolder. "odd" and
            // "01-01-2000" don't match the underscore format.
            var dirs = new[] { Path.Combine(root, day15), Path.Combine(root, "8081", day15), Path.Combine(root, "8081", day14),
                Path.Combine(root, "8081", "odd"), Path.Combine(root, "8081", "01-01-2000") };
            // Each folder gets a child folder, so deleting it has to remove its contents too.
            foreach (var d in dirs) Directory.CreateDirectory(Path.Combine(d, "sub"));
            File.WriteAllText(Path.Combine(dirs[1], "a.jpg"), "x");

            typeof(WokerService).GetMethod("DeleteDebugImage", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            // Only the two 15-day folders are gone. The 14-day folder and the two names that don't
            // parse remain.
            Assert.Equal(new[] { false, false, true, true, true }, Array.ConvertAll(dirs, Directory.Exists));
            Directory.Delete(root, true);
        }

        [Fact]
        public void NamedPipeClientHelperSendsALineAndReadsTheAnswer()
        {
            // A fresh pipe name keeps this test's server from clashing with any other.
            string name = Guid.NewGuid().ToString("N");
            var server = Task.Run(() =>
            {
                // The server answers exactly two lines and then closes, so both requests must
                // travel over the helper's one connection.
                using (var pipe = new NamedPipeServerStream(name, PipeDirection.InOut))
                {
                    pipe.WaitForConnection();
                    var reader = new StreamReader(pipe);
                    var writer = new StreamWriter(pipe) { AutoFlush = true };
                    writer.WriteLine("got " + reader.ReadLine());
                    writer.WriteLine("got " + reader.ReadLine());
                }
            });
            using (var helper = new NamedPipeClientHelper(name, 3000))
            {
                Assert.Equal("got EXIT", helper.SendRequest("EXIT"));
                Assert.Equal("got 2", helper.SendRequest("2"));
            }
            // Once both answers have been read, the server task must finish.
            Assert.True(server.Wait(3000));
            // Connecting to a pipe that no server serves must throw.
            Assert.ThrowsAny<Exception>(() => new NamedPipeClientHelper(Guid.NewGuid().ToString("N"), 200));
        }

        [Fact]
        public void SupervisionStartsTheSupervisorAndStopsItOverThePipe()
        {
            SupervisionManager.Instance.Start();
            string answer = null;
            // The loop polls up to 40 times and sleeps 250 ms after each failed connect, so it
            // waits about 10 s for the pipe to appear.
            for (int i = 0; i < 40 && answer == null; i++)
            {
                try { using (var h = new NamedPipeClientHelper("nextitjplprpipe", 250)) answer = h.SendRequest("PING"); }
                catch { Thread.Sleep(250); }
            }
            // The supervisor's pipe answers a PING with "unknown".
            Assert.Equal("unknown", answer);
            // The stand-in serves one caller at a time; let it listen again, as it would long before
            // a real stop.
            Thread.Sleep(1000);

            // StopAsync must complete within 15 s.
            Assert.True(SupervisionManager.Instance.StopAsync().Wait(15000));
            bool gone = false;
            // Each connect that succeeds means the pipe is still being served. The loop ends when
            // a connect throws, or after 60 tries.
            for (int i = 0; i < 60 && !gone; i++)
            {
                try { new NamedPipeClientHelper("nextitjplprpipe", 200).Dispose(); Thread.Sleep(250); }
                catch { gone = true; }
            }
            Assert.True(gone);
        }

        [Fact]
        public void HttpControllerSendsQueryAndFormBodyAndReportsErrors()
        {
            // Binding to port 0 lets the OS choose a free port. The listener is then stopped so
            // HttpListener can take that port.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var ctx = listener.GetContext();
                    // /slow is never answered, so the client's timeout has to fire.
                    if (ctx.Request.Url.AbsolutePath == "/slow") continue;
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/err" ? 500 : 200;
                    // The reply echoes the method, path with query, content type and body,
                    // separated by spaces.
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes($"{ctx.Request.HttpMethod} {ctx.Request.Url.PathAndQuery} {ctx.Request.ContentType} {body}");
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            });
            string url = $"http://127.0.0.1:{port}";
            try
            {
                // The dictionary pairs are added after the existing query with "&", in insertion
                // order: "x=0" becomes "x=0&a=1&b=2".
                var get = HTTPController.SendGetRequest(url + "/q?x=0", new Dictionary<string, string> { { "a", "1" }, { "b", "2" } });
                Assert.Equal(RESULT_ENUM.RS_OK, get.Result);
                // A GET has no content type and no body, which leaves two trailing spaces.
                Assert.Equal("GET /q?x=0&a=1&b=2  ", get.Data);

                var post = HTTPController.SendPostRequestWithContentType(url + "/f", HTTP_CONTENT_TYPE.FORM_URLENCODED,
                    HTTP_CONTENT_ENCODING.UTF8, new { a = 1, b = "x" });
                // The anonymous object's properties become "a=1&b=x".
                Assert.Equal("POST /f application/x-www-form-urlencoded a=1&b=x", post.Data);

                var multipart = (string)HTTPController.SendPostRequestWithContentType(url + "/m", HTTP_CONTENT_TYPE.FORM_DATA,
                    HTTP_CONTENT_ENCODING.UTF8, new { a = 1, b = "x" }).Data;
                Assert.StartsWith("POST /m multipart/form-data; boundary=", multipart);
                Assert.Contains("Content-Disposition: form-data; name=\"a\"\r\n\r\n1\r\n", multipart);
                Assert.Contains("Content-Disposition: form-data; name=\"b\"\r\n\r\nx\r\n", multipart);

                // The plain POST sends JSON. A 500 status gives RS_EXCEPTION, yet Data still holds
                // the response body.
                var err = HTTPController.SendPostRequest(url + "/err", new { a = 1 });
                Assert.Equal(RESULT_ENUM.RS_EXCEPTION, err.Result);
                Assert.StartsWith("POST /err application/json {\"a\":1} ", (string)err.Data);

                // A 500 ms requestTimeout against /slow reports WebExceptionStatus.Timeout in
                // Status.
                var slow = HTTPController.SendGetRequest(url + "/slow", requestTimeout: 500);
                Assert.Equal(RESULT_ENUM.RS_EXCEPTION, slow.Result);
                Assert.Equal(WebExceptionStatus.Timeout, slow.Status);
            }
            finally { listener.Close(); }
        }
    }
}
