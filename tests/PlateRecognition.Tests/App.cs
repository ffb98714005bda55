/*
 * Runs the program under test as a child process, with a fresh temp home and a settings file of
 * its own, while a model-server stub on a background thread serves the model file it downloads.
 * The constructor must keep its order: it writes the model and starts the stub, then writes
 * settings that hold the stub's URL, then starts an Xvfb display, then the program, and finally
 * polls it until it answers. Send is the one HTTP path the tests use. Post wraps it with a JSON
 * body. Dispose stops both processes and deletes the temp home.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PlateRecognition.Tests
{
    /// <summary>
    /// The real program on a free loopback port, on its own Xvfb display, with its settings and
    /// model folder in a temp folder and its model list pointing at the model-server stand-in.
    /// </summary>
    public sealed class App : IDisposable
    {
        public readonly int Port = FreePort();
        public readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new GUID folder for each instance keeps the models and user data of separate App
        /// instances apart.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Random bytes, so the test can compare the program's downloaded copy byte for byte with
        /// what the stub served.
        /// </summary>
        public readonly byte[] Model = Guid.NewGuid().ToByteArray();
        public readonly Process Process;
        private readonly Process _xvfb;

        public App()
        {
            Directory.CreateDirectory(Path.Combine(Home, "models"));
            File.WriteAllBytes(Path.Combine(Home, "models", "plate.model"), Model);
            int modelPort = FreePort();
            // The thread is a background thread, so the endless stub does not keep the test host
            // alive.
            new Thread(() => ModelServerStub.Program.Main(new[] { modelPort.ToString(), Path.Combine(Home, "models") })) { IsBackground = true }.Start();
            Directory.CreateDirectory(Path.Combine(Dir, "Configurations"));
            // The settings file is named after Port, so each instance gets its own file. It is
            // written before the program starts so that the program reads the stub's URL.
            File.WriteAllText(ConfPath, "{\"ModelDownloadUrls\":[\"http://127.0.0.1:" + modelPort + "/plate.model\"]}");

            // With -displayfd 1, Xvfb picks an unused display and prints its number on stdout.
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true });
            ProcessStartInfo psi = new ProcessStartInfo("mono", "ObdeNix.Japan.ImageProcessing.exe " + Port) { WorkingDirectory = Dir, UseShellExecute = false };
            // ReadLine blocks until Xvfb has printed the display number, so the program never
            // starts without a display.
            psi.EnvironmentVariables["DISPLAY"] = ":" + _xvfb.StandardOutput.ReadLine();
            // The program keeps its per-user data under Home; the startup test looks there for the
            // downloaded model.
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Home;
            Process = Process.Start(psi);
            // Send returns code 0 while nothing listens, so this waits up to 120 × 500 ms = 60 s.
            // It does not throw if the program never answers.
            for (int i = 0; i < 120 && Send("GET", "/").Code != 200; i++)
            {
                Thread.Sleep(500);
            }
        }

        public string ConfPath => Path.Combine(Dir, "Configurations", "app_" + Port + ".conf");

        public static int FreePort()
        {
            // Port 0 asks the OS for any free loopback port, which is read back before the
            // listener closes.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Draws an 80×60 black image with a 40×20 rectangle of the given gray at (20,20). The
        /// tests use 255 for a clear plate, 110 for a dim one and 0 for no visible plate, and they
        /// expect Rect "20, 20, 40, 20".
        /// </summary>
        public static byte[] Plate(int gray)
        {
            using (Bitmap b = new Bitmap(80, 60))
            using (Graphics g = Graphics.FromImage(b))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(Color.Black);
                g.FillRectangle(new SolidBrush(Color.FromArgb(gray, gray, gray)), 20, 20, 40, 20);
                b.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        public (int Code, string Text, byte[] Data) Post(string path, object body)
        {
            return Send("POST", path, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)));
        }

        /// <summary>
        /// Error statuses arrive as a WebException that carries a response and are read like any
        /// other. Only when no response exists at all does the result become (0, null, null). A
        /// body is written only for POST and defaults to empty.
        /// </summary>
        public (int Code, string Text, byte[] Data) Send(string method, string path, byte[] body = null, string type = "application/json")
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
            req.Method = method;
            // Without a proxy, loopback calls never pass through a system proxy.
            req.Proxy = null;
            req.Timeout = 20000;
            if (method == "POST")
            {
                req.ContentType = type;
                body = body ?? new byte[0];
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(body, 0, body.Length);
                }
            }
            HttpWebResponse rsp;
            try
            {
                rsp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex)
            {
                rsp = (HttpWebResponse)ex.Response;
                if (rsp == null)
                {
                    return (0, null, null);
                }
            }
            using (rsp)
            using (MemoryStream ms = new MemoryStream())
            {
                rsp.GetResponseStream().CopyTo(ms);
                // Text and Data come from the same buffer, so callers can parse JSON or load image
                // bytes.
                return ((int)rsp.StatusCode, Encoding.UTF8.GetString(ms.ToArray()), ms.ToArray());
            }
        }

        /// <summary>
        /// SudoTests may already have ended the program through /sudo/exit, and Kill on an exited
        /// process throws. That is why HasExited is checked.
        /// </summary>
        public void Dispose()
        {
            if (!Process.HasExited)
            {
                Process.Kill();
            }
            _xvfb.Kill();
            Directory.Delete(Home, true);
        }
    }
}
