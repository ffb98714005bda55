/*
 * Tests the trigger parts that load without WPF: zipping and unzipping through ZipFileHelper with
 * paths prepared by TriggerZipAndUnzipModel, file trigger cloning and change tracking, and API
 * calls through ApiHelper against a local HttpListener. ConfigServerTests covers the login, save
 * and load calls made to a configuration server through HttpController, and how GeneralSetting
 * fills server lists that are null. Servers run on background threads on free ports, and files are
 * kept in fresh temp folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ObdeNix.Common.Base;
using ObdeNix.Common.Controllers;
using ObdeNix.CrossSync.Helpers;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Windows;
using Newtonsoft.Json.Linq;
using Xunit;
using static ObdeNix.CrossSync.Models.TriggerModel;

namespace CrossSync.Tests
{
    /// <summary>
    /// The trigger pieces that load under Mono. The trigger runs themselves (TriggerModel.ExecuteTrigger*,
    /// SendMailService.SendMail, CSharpScriptEngine.ExecuteTrigger and the converters) work on TriggerInfoModel,
    /// QueryViewModel or LogItem, whose fields are WPF types, so Mono can't load them.
    /// </summary>
    public class TriggerTests
    {
        /// <summary>
        /// Binding port 0 makes the OS choose a free port. The listener is stopped at once so the
        /// caller can bind that port.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void ZipThenUnzip()
        {
            string dir = Path.Combine(Path.GetTempPath(), "crosssync-zip-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "beta");
            // Files has an empty entry between the two commas, which the later split with
            // RemoveEmptyEntries drops. FileName carries a [YYYY] token.
            var zip = new TriggerZipAndUnzipModel(null) { Files = Path.Combine(dir, "a.txt") + ",," + Path.Combine(dir, "b.txt"), FileName = Path.Combine(dir, "out_[YYYY].zip") };
            // Preprocessing replaces [YYYY] with the current year, so out_[YYYY].zip becomes out_
            // followed by the four-digit year.
            zip.PrepoprocessZip(null, null, out string files, out string fileName);
            Assert.Equal(Path.Combine(dir, "out_" + DateTime.Now.Year + ".zip"), fileName);
            ZipFileHelper.Instance.ZipFile(files.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), fileName);

            var unzip = new TriggerZipAndUnzipModel(null) { Unzip = true, FilePath = fileName, OutputFolder = Path.Combine(dir, "x") };
            unzip.PrepoprocessUnZip(null, null, out string filePath, out string outputFolder);
            // The output folder is created before unzipping. UnzipFile returns the extracted
            // files, two here.
            Directory.CreateDirectory(outputFolder);
            var unzipped = ZipFileHelper.Instance.UnzipFile(filePath, outputFolder);

            Assert.Equal(2, unzipped.Count);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(outputFolder, "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(outputFolder, "b.txt")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ZipLeavesOutOnlyTheExcludedFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "crosssync-zip-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "src", "cache"));
            File.WriteAllText(Path.Combine(dir, "src", "cache", "a.tmp"), "old");
            File.WriteAllText(Path.Combine(dir, "src", "cache.json"), "kept");
            string zipFile = Path.Combine(dir, "out.zip");
            // A path starting with - excludes that folder from the zip. Only the cache folder is
            // left out, not cache.json, which shares its name prefix.
            ZipFileHelper.Instance.ZipFile(new[] { Path.Combine(dir, "src"), "-" + Path.Combine(dir, "src", "cache") }, zipFile);
            var unzipped = ZipFileHelper.Instance.UnzipFile(zipFile, Path.Combine(dir, "x"));
            // Entries are stored relative to the zipped folder, so cache.json lands directly under
            // x.
            Assert.Equal(new[] { Path.Combine(dir, "x", "cache.json") }, unzipped);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void FileTriggerCloneKeepsDomain_DomainEditIsAChange()
        {
            var file = new TriggerFileModel(null) { FilePath = "run.bat", UserName = "ops", PassWord = "pw", Domain = "CORP" };
            // Clone must copy Domain and IsChanged must compare it. The copy then reads as
            // unchanged until its Domain is edited.
            var copy = file.Clone(null);
            Assert.Equal("CORP", copy.Domain);
            Assert.False(copy.IsChanged(file));
            copy.Domain = "LAB";
            Assert.True(copy.IsChanged(file));
        }

        [Fact]
        public void ApiTriggerPostsItsBody_UnreachableApiThrows()
        {
            int port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string received = null;
            // The server thread serves exactly one request. It records the method, the path with
            // its query and the body so the test can compare them.
            var server = new Thread(() =>
            {
                var ctx = listener.GetContext();
                using (var reader = new StreamReader(ctx.Request.InputStream)) received = ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " " + reader.ReadToEnd();
                var ok = Encoding.UTF8.GetBytes("done");
                ctx.Response.OutputStream.Write(ok, 0, ok.Length);
                ctx.Response.Close();
            }) { IsBackground = true };
            server.Start();
            var logs = new List<string>();
            // [orderValue] appears in both the URL and the body, and is filled from the value
            // passed to Prepoprocess.
            var api = new TriggerAPIModel(null) { APIUrl = "http://127.0.0.1:" + port + "/hook?o=[orderValue]", Body = "{\"order\":[orderValue]}", CustomApiHeaderList = new System.Collections.ObjectModel.ObservableCollection<CustomApiHeaderModel>() };
            // The value 42 fills [orderValue], giving /hook?o=42 and {"order":42}.
            api.Prepoprocess(null, 42, null, out string url, out string body, out var headers, out string user, out string password);

            // The log callback receives the message and its type. The test joins them as type then
            // message so it can look for the success line.
            ApiHelper.Execute(Guid.NewGuid(), null, url, null, headers, body, user, password, null, null, 0, 0, (byte)HttpMethodEnum.POST, (m, t) => logs.Add(t + " " + m), null, null);
            // Join waits for the server to record the request before the listener is stopped.
            server.Join(5000);
            listener.Stop();
            Assert.Equal("POST /hook?o=42 {\"order\":42}", received);
            Assert.Contains("Success Execute API " + url + ": done", logs);

            // A fresh free port has no listener, so the call fails. ApiHelper logs an error line
            // and throws an Exception whose message starts with Execute API.
            var error = Assert.Throws<Exception>(() => ApiHelper.Execute(Guid.NewGuid(), null, "http://127.0.0.1:" + FreePort() + "/", null, headers, body, user, password, null, null, 0, 0, (byte)HttpMethodEnum.POST, (m, t) => logs.Add(t + " " + m), null, null));
            Assert.StartsWith("Execute API", error.Message);
            Assert.StartsWith("Error Execute API", logs.Last());
        }
    }

    /// <summary>
    /// The configuration server stand-in, called the way LoginApiWindow, SaveConfigWindow and GetConfigWindow call it:
    /// 002's HttpController in 005's form, relative paths resolved against the ConfigServerAddress setting.
    /// The windows themselves are WPF and don't load here.
    /// </summary>
    public class ConfigServerTests
    {
        [Fact]
        public void LoginSaveAndGetById_WrongPasswordRefused()
        {
            int port = TriggerTests.FreePort();
            // The configuration server starts on a background thread, taking its port, user name
            // and password as arguments.
            new Thread(() => ConfigServerStub.Program.Main(new[] { port.ToString(), "alice", "s3cret" })) { IsBackground = true }.Start();
            // The settings file goes under %appdata%\SQL2Mongo (as in ApiServer), not the working folder.
            if (Environment.GetEnvironmentVariable("appdata") == null)
                Environment.SetEnvironmentVariable("appdata", Path.Combine(Path.GetTempPath(), "crosssync-cfg-" + Guid.NewGuid().ToString("N")));
            // Relative paths such as /getToken are resolved against this address, so it is saved
            // before any request is made.
            GeneralSetting.Instance.SettingData.ConfigServerAddress = "http://127.0.0.1:" + port;
            GeneralSetting.Instance.Save();

            FQResult login = null;
            // The server may not be listening yet, so login is retried up to 50 times, 100 ms
            // apart, until it returns RS_OK.
            for (int i = 0; i < 50 && (login == null || login.Result != RESULT_ENUM.RS_OK); i++, Thread.Sleep(100))
                login = HttpController.SendPostRequest(null, "/getToken", new { UserName = "alice", Password = "s3cret" }, null, 5000);
            // The token comes back as a field of the JSON response data and is passed on every
            // later call.
            string token = (string)JObject.Parse(login.Data.ToString())["token"];
            Assert.NotNull(token);
            Assert.NotEqual(RESULT_ENUM.RS_OK, HttpController.SendPostRequest(null, "/getToken", new { UserName = "alice", Password = "wrong" }, null, 5000).Result);

            // configData holds a < character, which the server returns HTML-encoded.
            var config = new { type = 1, name = "nightly", configData = "{\"ConfigName\":\"a<b\"}", totalMainQuery = 2 };
            Assert.Equal(200, ApiResponse.Parse(HttpController.SendPostRequest(null, "/app/sync/config", config, token, 5000).Data).statusCode);
            var list = ApiResponse.Parse(HttpController.SendGetRequest((object)null, "/app/sync/sconfig", null, token, 5000).Data);
            // The saved entry's id is found by name among the listed configs and then used to
            // fetch the full record.
            string id = (string)((JArray)JToken.Parse(list.data.ToString())).Single(c => (string)c["name"] == "nightly")["id"];
            var full = ApiResponse.Parse(HttpController.SendGetRequest((object)null, "/app/sync/getConfigById?id=" + id, null, token, 5000).Data);
            // The stored config comes back HTML-encoded, so it is decoded before it is compared
            // with what was sent.
            Assert.Equal(config.configData, WebUtility.HtmlDecode((string)JObject.Parse(full.data.ToString())["config"]));
            // A bad token gives 401 in the statusCode of the response body.
            Assert.Equal(401, ApiResponse.Parse(HttpController.SendGetRequest((object)null, "/app/sync/sconfig", null, "nope", 5000).Data).statusCode);
        }

        [Fact]
        public void SettingsFileWithNullServerListsGetsTheDefaultEntries()
        {
            if (Environment.GetEnvironmentVariable("appdata") == null)
                Environment.SetEnvironmentVariable("appdata", Path.Combine(Path.GetTempPath(), "crosssync-cfg-" + Guid.NewGuid().ToString("N")));
            string file = Path.Combine(Environment.GetEnvironmentVariable("appdata"), "SQL2Mongo", "general.release.conf");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Any existing settings file is kept and put back in the finally block, so the test
            // leaves the settings as it found them.
            string kept = File.Exists(file) ? File.ReadAllText(file) : null;
            // The server lists are written as JSON null. The top-level SQLServerName must then
            // become the single SqlServers entry, and OracleServers must get one entry named
            // Default.
            var nullLists = new JObject { ["SQLServerName"] = "db1", ["SqlServers"] = null, ["OracleServers"] = null, ["ConfigServerAddress"] = GeneralSetting.Instance.SettingData.ConfigServerAddress };
            File.WriteAllText(file, nullLists.ToString());
            try
            {
                // A new GeneralSetting is built so that it reads the file just written.
                var setting = new GeneralSetting();
                Assert.Equal("db1", setting.SettingData.SqlServers.Single().SQLServerName);
                Assert.Equal("Default", setting.SettingData.OracleServers.Single().OracleServerConnectionName);
            }
            finally { if (kept == null) File.Delete(file); else File.WriteAllText(file, kept); }
        }
    }
}
