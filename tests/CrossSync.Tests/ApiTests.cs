/*
 * Starts the application's own HTTP API server once for the ApiTests class, as an xUnit class
 * fixture, and sends it real requests over loopback. ApiServer points the appdata variable at a
 * per-run temp folder, fills in the API user and a MySQL connection in GeneralSetting, and only
 * then starts MyHttpServer on a free port, so the server sees those settings from its first
 * request. Send, Post and Token are the tests' way in: Post serializes an object to JSON and goes
 * through Send, and Token logs in through Post. The tests cover the fallback answer, login,
 * /api/exec against a MariaDB table, file upload and listing, and a server that waits for a busy
 * port.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.WebServer;
using Xunit;

namespace CrossSync.Tests
{
    /// <summary>
    /// The API server as Global.StartWebServer starts it (MyHttpServer, every request through Route), on a free
    /// loopback port, with the API user and a MySQL connection "test" (the MariaDB database .ci/run makes) set.
    /// /api/query/run is not here: it reads Global, whose MainWindow field is a WPF window, which Mono can't load.
    /// </summary>
    public class ApiServer : IDisposable
    {
        /// <summary>
        /// The same database as the "test" connection added in the constructor, so rows seeded
        /// through it are what /api/exec reads.
        /// </summary>
        public const string Db = "server=127.0.0.1;port=3306;database=crosssync_test;uid=crosssync;pwd=crosssync";
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each run gets its own folder; it
        /// serves as appdata and as the root for uploads, and Dispose removes it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "crosssync-api-" + Guid.NewGuid().ToString("N"));
        private readonly HttpClient _http;

        public ApiServer()
        {
            // The settings files go under %appdata%\SQL2Mongo.
            Directory.CreateDirectory(Folder);
            // Set for the whole process before GeneralSetting.Instance is read in this
            // constructor, so the settings in use live under the temp folder.
            Environment.SetEnvironmentVariable("appdata", Folder);
            // Changed in memory only; the user "api" with "secret" is what Token and the tests log
            // in with.
            var setting = GeneralSetting.Instance.SettingData;
            setting.ApiUsername = "api";
            setting.ApiPassword = "secret";
            setting.MySQLServers.Add(new MySQLSettingInfoModel { MySQLConnectionName = "test", MySQLAddress = "127.0.0.1:3306", MySQLDatabaseName = "crosssync_test", MySQLUserName = "crosssync", MySQLPassWord = "crosssync" });
            // Binding port 0 lets the OS choose a free port, which is read and released so
            // MyHttpServer can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            MyHttpServer.Instance.Start(port);
            // The 30-second timeout makes a hung request fail the test rather than block the run.
            _http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port), Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Stops the shared server after the last test of the class; any failure to delete the
        /// folder is swallowed so teardown does not throw from it.
        /// </summary>
        public void Dispose()
        {
            MyHttpServer.Instance.Stop();
            _http.Dispose();
            try { Directory.Delete(Folder, true); } catch { }
        }

        /// <summary>
        /// Blocks on the async calls and returns status and body together; HttpClient does not
        /// throw on 4xx answers, so tests can assert on error codes and messages.
        /// </summary>
        public (HttpStatusCode Code, string Text) Send(HttpMethod method, string path, HttpContent body = null, string token = null)
        {
            var request = new HttpRequestMessage(method, path) { Content = body };
            if (token != null)
            {
                // Added without validation so any token text, including one the server never
                // issued, is sent as it is.
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            }
            using (var response = _http.SendAsync(request).Result)
            {
                return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
            }
        }

        public (HttpStatusCode Code, string Text) Post(string path, object data, string token = null)
        {
            // Json.NET keeps the anonymous object's property names, so the server sees lowercase
            // keys such as username and query.
            var body = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8);
            // Replaces StringContent's default text/plain content type.
            body.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return Send(HttpMethod.Post, path, body, token);
        }

        public string Token()
        {
            // Throws if the login answer is not JSON; returns null if it has no accessToken.
            return (string)JObject.Parse(Post("/api/auth", new { username = "api", password = "secret" }).Text)["accessToken"];
        }
    }

    /// <summary>
    /// xUnit makes one ApiServer for all tests in this class, so they share the server, its
    /// settings and its port.
    /// </summary>
    public class ApiTests : IClassFixture<ApiServer>
    {
        private readonly ApiServer _server;

        public ApiTests(ApiServer server)
        {
            _server = server;
        }

        [Fact]
        public void AnyOtherPathAnswersTheWelcomeText()
        {
            // No route is named "/status", so this shows what any unrouted path gets.
            var answer = _server.Send(HttpMethod.Get, "/status");
            Assert.Equal(HttpStatusCode.OK, answer.Code);
            Assert.StartsWith("Welcome to ", answer.Text);
        }

        [Fact]
        public void AuthGivesABearerTokenOnlyForTheConfiguredUser()
        {
            var good = _server.Post("/api/auth", new { username = "api", password = "secret" });
            Assert.Equal(HttpStatusCode.OK, good.Code);
            Assert.Equal("Bearer", (string)JObject.Parse(good.Text)["tokenType"]);
            var bad = _server.Post("/api/auth", new { username = "api", password = "wrong" });
            Assert.Equal(HttpStatusCode.BadRequest, bad.Code);
            Assert.Contains("Username or password incorrect", bad.Text);
            // A body without a password is refused with a message naming the missing field.
            Assert.Contains("password is required", _server.Post("/api/auth", new { username = "api" }).Text);
            // Only POST is taken on /api/auth.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, _server.Send(HttpMethod.Get, "/api/auth").Code);
        }

        [Fact]
        public void ExecReadsMariaDbWithATokenAndRefusesWrites()
        {
            using (var conn = new MySqlConnection(ApiServer.Db))
            {
                conn.Open();
                // REPLACE overwrites row 1 if a previous run left it, so the seed never fails on
                // the primary key and the table holds one such row.
                new MySqlCommand("CREATE TABLE IF NOT EXISTS api_items (id INT PRIMARY KEY, name VARCHAR(20))", conn).ExecuteNonQuery();
                var insert = new MySqlCommand("REPLACE INTO api_items VALUES (@id, @name)", conn);
                insert.Parameters.AddWithValue("@id", 1);
                insert.Parameters.AddWithValue("@name", "first");
                insert.ExecuteNonQuery();
            }
            var read = new { query = "SELECT name FROM api_items WHERE id = 1", type = "mysql", connectionName = "test" };
            // Without an Authorization header the request is refused before any query runs.
            Assert.Contains("Token invalid", _server.Post("/api/exec", read).Text);
            Assert.Contains("Token mismatch", _server.Post("/api/exec", read, "eyJ-a-token-this-server-never-gave").Text);

            string token = _server.Token();
            var answer = _server.Post("/api/exec", read, token);
            Assert.Equal(HttpStatusCode.OK, answer.Code);
            // requestResult is an array of row objects keyed by column name.
            Assert.Equal("first", (string)JObject.Parse(answer.Text)["requestResult"][0]["name"]);

            var delete = _server.Post("/api/exec", new { query = "DELETE FROM api_items", type = "mysql", connectionName = "test" }, token);
            // The DELETE is refused with 400 and a "Query not support" message.
            Assert.Equal(HttpStatusCode.BadRequest, delete.Code);
            Assert.Contains("Query not support", delete.Text);
            // The row is still there after the refused DELETE, so it did not run.
            Assert.Single(JObject.Parse(_server.Post("/api/exec", read, token).Text)["requestResult"]);
            // An unknown server type is refused even without a connectionName.
            Assert.Contains("Server type not support", _server.Post("/api/exec", new { query = "SELECT 1", type = "db2" }, token).Text);
            // Oracle goes through OracleServerHelper; no Oracle server can be had, so the connect error comes back.
            var oracle = _server.Post("/api/exec", new { query = "SELECT 1 FROM dual", type = "oracle" }, token);
            Assert.Equal(HttpStatusCode.BadRequest, oracle.Code);
            Assert.Contains("cannot connect to an Oracle server", oracle.Text);
        }

        [Fact]
        public void UploadWritesTheFileForTheConfiguredUser()
        {
            // As a browser sends it: the boundary unquoted.
            Func<HttpContent> form = () =>
            {
                // A function, so each of the two upload requests gets its own content object; the
                // one part is named "file", and the CRLF line breaks mark the parts.
                var content = new StringContent("--x7d1\r\nContent-Disposition: form-data; name=\"file\"; filename=\"items.csv\"\r\n\r\nid,name\n1,first\n\r\n--x7d1--\r\n");
                content.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=x7d1");
                return content;
            };
            string folder = Path.Combine(_server.Folder, "up");
            // Credentials ride in the query string; fileName gives the base name, and the saved
            // file comes back as items.csv.
            string query = "?action=UPLOAD&username=api&password=secret&fileName=items&outputFolder=" + Uri.EscapeDataString(folder);
            var answer = _server.Send(HttpMethod.Post, "/upload" + query, form());
            Assert.Equal(HttpStatusCode.OK, answer.Code);
            // Json(string) sends the path as it is.
            string path = answer.Text;
            Assert.Equal(Path.Combine(folder, "items.csv"), path);
            // The saved file holds the part body without the CRLF that comes before the closing
            // boundary.
            Assert.Equal("id,name\n1,first\n", File.ReadAllText(path));
            // A file name with parent folders in it is saved in the output folder all the same.
            answer = _server.Send(HttpMethod.Post, "/upload" + query.Replace("fileName=items", "fileName=" + Uri.EscapeDataString("../items2")), form());
            // Only the fileName parameter is swapped, so the same folder and credentials are used.
            Assert.Equal(Path.Combine(folder, "items2.csv"), answer.Text);

            // A wrong password on the query string gets 401 whatever the action.
            Assert.Equal(HttpStatusCode.Unauthorized, _server.Send(HttpMethod.Post, "/upload?action=GET_ROOT&username=api&password=wrong").Code);
            var dirs = _server.Send(HttpMethod.Post, "/upload?action=GET_DIR&username=api&password=secret&path=" + Uri.EscapeDataString(_server.Folder));
            // GET_DIR lists folders under the given path, so the "up" folder made by the first
            // upload shows there.
            Assert.Contains(folder, JsonConvert.DeserializeObject<string[]>(dirs.Text));
        }

        [Fact]
        public void ServerStartsOnceItsBusyPortIsFreed()
        {
            // Holds a port so that the server's first attempt to bind it fails.
            var busy = new TcpListener(IPAddress.Any, 0);
            busy.Start();
            var server = new SimpleHttpServer();
            server.Start(((IPEndPoint)busy.LocalEndpoint).Port);
            // Start does not throw on the busy port; the server just reports it is not running.
            Assert.False(server.isRunning);
            busy.Stop();
            // Polls up to 40 times at 250 ms, about 10 seconds, for the server to bind once the
            // port is released.
            for (int i = 0; i < 40 && !server.isRunning; i++) System.Threading.Thread.Sleep(250);
            Assert.True(server.isRunning);
            server.Stop();
        }
    }
}
