/*
 * Integration tests drive the running program over HTTP through App. ServerTests shares one App
 * through a class fixture, so its tests share one process, its detection history and its settings
 * file. SudoTests starts its own App because its test makes the program exit. Together they cover
 * startup, the recognition JSON, plate crops, history, refusal of bad requests and outside paths,
 * multipart upload, and the sudo control actions.
 */
using Newtonsoft.Json.Linq;
using ObdeNix.Japan.ImageProcessing.UserControls.WebServer;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PlateRecognition.Tests
{
    /// <summary>
    /// xUnit builds one App before the first test of this class and disposes it after the last.
    /// </summary>
    public class ServerTests : IClassFixture<App>
    {
        private readonly App _app;

        public ServerTests(App app)
        {
            _app = app;
        }

        [Fact]
        public void StartsDownloadsModelsAndSavesSettings()
        {
            Assert.Equal("Welcome to http://lpr-vendor.example", _app.Send("GET", "/").Text);
            // The model that the stub served has to be written under Home, which is where the
            // program keeps its per-user data.
            Assert.Equal(_app.Model, File.ReadAllBytes(Path.Combine(_app.Home, "G2346234-H8023-481C-8F59-2342343456SDD", "models", "plate.model")));
            // The page's title attribute holds the model file name followed by a newline.
            Assert.Contains("<h1 title='plate.model\n'>", _app.Send("GET", "/jp-lpr").Text);
            // The main panel's checkboxes take the loaded values and save them.
            for (int i = 0; i < 40 && !File.ReadAllText(_app.ConfPath).Contains("\"AllowBadPlateVerify\":true"); i++)
            {
                Thread.Sleep(250);
            }
            Assert.Contains("\"AllowSaveDebugImage\":true", File.ReadAllText(_app.ConfPath));
        }

        [Fact]
        public void RecognitionReturnsPlateCropAndHistory()
        {
            // Plate(255) puts a white rectangle at (20,20,40,20), which is what Rect, PlateColor
            // and the 40×20 crop are checked against.
            var rsp = _app.Post("/api/recognition", new { base64Data = Convert.ToBase64String(App.Plate(255)), save = "1", attr = "1", plateColor = "1", detectionId = "det-1" });
            JObject json = JObject.Parse(rsp.Text);
            JToken plate = json["message"];
            Assert.True((bool)json["success"]);
            // LicensePlate must equal the AreaPlates parts joined by single spaces.
            Assert.Equal(string.Join(" ", plate["AreaPlates"].Select(x => (string)x)), (string)plate["LicensePlate"]);
            // The expected shape is four space-separated parts: the second is three digits and the
            // last is two digits, a dash, and two digits.
            Assert.Matches("^.+ \\d{3} .+ \\d\\d-\\d\\d$", (string)plate["LicensePlate"]);
            Assert.Equal("20, 20, 40, 20", (string)plate["Rect"]);
            Assert.Equal("White", (string)plate["PlateColor"]);
            Assert.NotEmpty((string)plate["Model"]);
            Assert.False((bool)plate["IsBadPlate"]);

            var crop = _app.Send("GET", "/plate-img?f=" + json["plateImgId"]);
            using (Bitmap b = new Bitmap(new MemoryStream(crop.Data)))
            {
                Assert.Equal(new Size(40, 20), b.Size);
            }

            string history = _app.Send("GET", "/history").Text;
            Assert.Contains("<td>det-1</td>", history);
            // Pulls from the history page the debug-image URL whose query starts with d=1 and
            // contains this app's port.
            string debugImg = Regex.Match(history, "src='(/plate-img\\?d=1[^']*" + _app.Port + "[^']*)'").Groups[1].Value;
            Assert.Equal(200, _app.Send("GET", debugImg).Code);
            // A date filter far in the past must leave out the detection just made.
            Assert.DoesNotContain("det-1", _app.Send("GET", "/history?date=2000-01-01").Text);

            // With multi set, message is an array and not a single object.
            Assert.Equal(JTokenType.Array, JObject.Parse(_app.Post("/api/recognition", new { base64Data = Convert.ToBase64String(App.Plate(255)), multi = "1" }).Text)["message"].Type);
        }

        [Fact]
        public void RecognitionFlagsDimPlatesAndRejectsBadRequests()
        {
            // At gray 110 a plate is still found but flagged bad, and no model is reported for it.
            JObject dim = JObject.Parse(_app.Post("/api/recognition", new { base64Data = Convert.ToBase64String(App.Plate(110)) }).Text);
            Assert.True((bool)dim["message"]["IsBadPlate"]);
            Assert.Null((string)dim["message"]["Model"]);

            // Gray 0 leaves the image all black, so no plate is found.
            JObject none = JObject.Parse(_app.Post("/api/recognition", new { base64Data = Convert.ToBase64String(App.Plate(0)) }).Text);
            Assert.False((bool)none["success"]);
            Assert.Equal("Not found number plate", (string)none["message"]);

            Assert.Equal(405, _app.Send("GET", "/api/recognition").Code);
            // A body without base64Data gets 400.
            Assert.Equal(400, _app.Post("/api/recognition", new { save = "1" }).Code);
            Assert.Equal(400, _app.Send("GET", "/plate-img").Code);

            // A jpg that exists outside the served folders is refused.
            string outside = Path.Combine(_app.Home, "secret");
            File.WriteAllBytes(outside + ".jpg", App.Plate(255));
            Assert.Equal(404, _app.Send("GET", "/plate-img?f=" + Uri.EscapeDataString(outside)).Code);
            Assert.Equal(404, _app.Send("GET", "/plate-img?d=1&f=" + Uri.EscapeDataString(outside)).Code);
            // The same file, reached through a relative form built from "..", the temp folder name
            // and "secret" joined with "----", must also be refused.
            string rel = "..----..----" + Path.GetFileName(_app.Home) + "----secret";
            Assert.Equal(404, _app.Send("GET", "/plate-img?d=1&f=" + Uri.EscapeDataString(rel)).Code);
        }

        [Fact]
        public void PlateImageCarriesLastModified()
        {
            JObject json = JObject.Parse(_app.Post("/api/recognition", new { base64Data = Convert.ToBase64String(App.Plate(255)), save = "1" }).Text);
            // This uses a raw request because Send returns no response headers.
            var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:" + _app.Port + "/plate-img?f=" + json["plateImgId"]);
            req.Proxy = null;
            using (var rsp = req.GetResponse())
            {
                Assert.NotNull(rsp.Headers["Last-Modified"]);
            }
        }

        [Fact]
        public void JpLprRecognizesUploadedFile()
        {
            Assert.Contains("enctype=\"multipart/form-data\"", _app.Send("GET", "/jp-lpr").Text);

            // A hand-built multipart body with boundary XyZ, where the header and closing boundary
            // wrap the raw PNG bytes.
            byte[] head = Encoding.UTF8.GetBytes("--XyZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"p.png\"\r\nContent-Type: image/png\r\n\r\n");
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--XyZ--\r\n");
            string html = _app.Send("POST", "/jp-lpr", head.Concat(App.Plate(255)).Concat(tail).ToArray(), "multipart/form-data; boundary=XyZ").Text;
            Assert.Contains("Rect: \"20, 20, 40, 20\"", html);
            // The page must contain an id of 36 hex digits and dashes, in GUID form.
            Assert.Matches("plateImgId: \"[0-9a-f-]{36}\"", html);
        }
    }

    public class SudoTests
    {
        [Fact]
        public void SudoNeedsPostAndKeyThenHidesShowsAndExits()
        {
            // The key is read by reflection from the controller's private static field, so the
            // test needs no copy of it.
            string key = (string)typeof(SudoController).GetField("SKey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // This test uses its own App because /sudo/exit ends the process. Dispose copes with a
            // process that has already exited.
            using (App app = new App())
            {
                Assert.Equal(405, app.Send("GET", "/sudo/hide").Code);
                foreach (string action in new[] { "exit", "hide", "show" })
                {
                    // For every action, a wrong key and a missing key both give 400. These run
                    // before the valid calls so the program is still up.
                    Assert.Equal(400, app.Post("/sudo/" + action, new { skey = key + "x" }).Code);
                    Assert.Equal(400, app.Post("/sudo/" + action, new { }).Code);
                }
                Assert.Equal(200, app.Post("/sudo/hide", new { skey = key }).Code);
                Assert.Equal(200, app.Post("/sudo/show", new { skey = key }).Code);
                // The key is also accepted in the query string with an empty body.
                Assert.Equal(200, app.Send("POST", "/sudo/exit?skey=" + key).Code);
                // A wait of up to 20 s confirms that the program really exits.
                Assert.True(app.Process.WaitForExit(20000));
            }
        }
    }
}
