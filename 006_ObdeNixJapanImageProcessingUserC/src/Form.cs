/*
 * A WinForms user control that runs a staged startup on a background thread behind a loading
 * panel, then swaps in the main panel where plate recognition results are shown. Run reports each
 * startup step through UpdateProgressBar, and any failure except an exit signal ends the
 * application. A local image goes Detect → DetectProc → CSharpWrapper recognition →
 * ShowDetectResult, which fills resultLabel. Results produced by the web server arrive through
 * ShowApiDetectResultBeginInvoke, which marshals them to the UI thread. The _isServerStart and
 * _isHideApp flags are shared by the start/stop and hide/show paths.
 */
using Newtonsoft.Json;
using ObdeNix.Japan.ImageProcessing.UserControls.Setting;
using ObdeNix.Japan.ImageProcessing.UserControls.WebServer;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ObdeNix.Japan.ImageProcessing.UserControls
{
    public partial class Form : UserControl
    {
        /// <summary>
        /// Called by HideShowApp with the new hidden state; when null, only the flag changes.
        /// </summary>
        public Action<bool> HideShowWindowFun;
        private MyWebServer _myWebServer;
        /// <summary>
        /// Set to true only after MyWebServer.Start returns without throwing; StartWebServerInvoke
        /// reads it to decide whether startup failed.
        /// </summary>
        private bool _isServerStart;
        /// <summary>
        /// While true, results pushed by the web server are dropped instead of painted.
        /// </summary>
        private bool _isHideApp;
        public bool AllowShowNotifyIcon { get; private set; }
        public Form()
        {
            InitializeComponent();
            Global.MainForm = this;
            serverPortTextBox.Text = $"http://localhost:{Global.GetWebServerPort()}/api/recognition";
            // The box is read-only but still receives keys, which gives the hidden Ctrl+Alt
            // shortcuts below.
            serverPortTextBox.KeyDown += ServerPortTextBox_KeyDown;
        }

        /// <summary>
        /// Each result must carry at least four entries in areaPlates and areaConfidences, because
        /// indexes 0 to 3 are read directly. The collected plate numbers go into resultLabel.Tag
        /// alongside the text.
        /// </summary>
        private void ShowDetectResult(JPPlateRecognitionResultList plateResult)
        {
            var txtResult = "Time: " + DateTime.Now.ToString();
            txtResult += "\nProcessing time: " + plateResult.processingTime + "ms";
            txtResult += "\n--------------------------------";
            List<string> plateNumbers = new List<string>();
            foreach (var rs in plateResult.results)
            {
                txtResult += "\n - Car Model: " + Global.GetCarModelName(rs.carModelLabelId);
                txtResult += "\n - Car Color: " + Global.GetCarColorName(rs.carColorLabelId);
                txtResult += "\n - Plate Color: " + Global.GetPlateColorName(rs.plateColorLabelId);
                txtResult += "\n - Plate Number: " + rs.PlateNumber;
                txtResult += "\n - Conf: " + rs.conf.ToString("N4");

                txtResult += "\n | - Province:  " + rs.areaPlates[0] + "    |  conf:" + rs.areaConfidences[0].ToString("N2");
                txtResult += "\n | - Small num:  " + rs.areaPlates[1] + "   |  conf:" + rs.areaConfidences[1].ToString("N2");
                txtResult += "\n | - Hiragana:  " + rs.areaPlates[2] + "    |  conf:" + rs.areaConfidences[2].ToString("N2");
                txtResult += "\n | - Number:    " + rs.areaPlates[3] + "    |  conf:" + rs.areaConfidences[3].ToString("N2");
                txtResult += "\n----------------------------";
                plateNumbers.Add(rs.PlateNumber);
            }

            // An empty result list still produces the time and processing-time header, followed by
            // this notice.
            if (plateResult.results.Count == 0)
            {
                txtResult += "\n No license plate found";
            }

            resultLabel.Text = txtResult;
            resultLabel.Tag = plateNumbers;
        }

        /// <summary>
        /// Safe to call from a non-UI thread because all work is posted with BeginInvoke and the
        /// caller does not wait. Exceptions from posting, decoding or display are swallowed, so a
        /// bad image leaves the previous display in place.
        /// </summary>
        public void ShowApiDetectResultBeginInvoke(JPPlateRecognitionResultList plateResult, Byte[] byteArray)
        {
            try
            {
                this.BeginInvoke(new Action(() =>
                {
                    if (_isHideApp)
                    {
                        return;
                    }
                    try
                    {
                        // The decoded bitmap is copied so the shown image no longer depends on the
                        // stream, which GDI+ otherwise needs to stay open for the bitmap's
                        // lifetime.
                        Bitmap tmpByteImage;
                        using (var ms = new MemoryStream(byteArray))
                        using (var streamImage = new Bitmap(ms))
                        {
                            tmpByteImage = new Bitmap(streamImage);
                        }
                        prevImagePic.Image = tmpByteImage;
                        ShowDetectResult(plateResult);
                    }
                    catch
                    {
                    }
                }));
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns at once. The exit runs about one second later: a helper thread sleeps, then
        /// posts Application.Exit back to the UI thread.
        /// </summary>
        public void ExitApplication()
        {
            this.BeginInvoke(new Action(() =>
            {
                new Thread(() =>
                {
                    Thread.Sleep(1000);
                    this.BeginInvoke(new Action(() =>
                    {
                        Application.Exit();
                    }));
                }).Start();
            }));
        }

        /// <summary>
        /// Does nothing when the state is unchanged, so the callback fires only on real
        /// transitions. The flag is updated after the callback runs.
        /// </summary>
        public void HideShowApp(bool isHide)
        {
            if (_isHideApp == isHide)
            {
                return;
            }
            if (HideShowWindowFun != null)
            {
                HideShowWindowFun(isHide);
            }

            _isHideApp = isHide;
        }

        private void DetectProc(string filePath, string plateImagePath, bool isDebug)
        {
            // A GUID file name gives each recognition its own crop output path inside the given
            // folder.
            plateImagePath = Path.Combine(plateImagePath, Guid.NewGuid().ToString() + ".jpg");
            // The bytes are read once and used for both the preview and the recognition call.
            var fileByteArray = File.ReadAllBytes(filePath);
            using (var ms = new MemoryStream(fileByteArray))
            using (Bitmap tmpByteImage = new Bitmap(ms))
            {
                prevImagePic.Image = new Bitmap(tmpByteImage);
            }

            JPPlateRecognitionResultList plateResult = null;
            // Debug mode uses the debug entry point; otherwise cropping, tracking updates and
            // saving tracking data to Redis are enabled.
            if (isDebug)
            {
                plateResult = CSharpWrapper.DebugJPPlateRecognition(fileByteArray, plateImagePath, true, true);
            }
            else
            {
                plateResult = CSharpWrapper.JPPlateRecognitionWithTime(fileByteArray,
                                                                    plateImagePath,
                                                                    isDebug: false,
                                                                    isAllowCropImage: true,
                                                                    isAllowTrackingDataUpdate: true,
                                                                    isSaveTrackingToRedis: true,
                                                                    isSplitBine: false);
            }

            // Slots 0 and 2 hold numeric codes that are mapped to text through Global's tables;
            // int.Parse throws on a non-numeric code. rs.gen() runs only after this mapping, so it
            // sees the converted values.
            foreach (var rs in plateResult.results)
            {
                if (!string.IsNullOrEmpty(rs.areaPlates[0]))
                {
                    rs.areaPlates[0] = Global.ProvinceText[int.Parse(rs.areaPlates[0])];
                }

                if (!string.IsNullOrEmpty(rs.areaPlates[2]))
                {
                    rs.areaPlates[2] = Global.HiraganaText[int.Parse(rs.areaPlates[2])];
                }

                rs.gen();
            }

            ShowDetectResult(plateResult);
            // The crop is shown only if recognition wrote a file at this path; otherwise the box
            // is cleared so an older crop is not left showing. Image.FromFile keeps the file
            // locked while the image is in use.
            if (File.Exists(plateImagePath))
            {
                plateImgPic.Image = Image.FromFile(plateImagePath);
            }
            else
            {
                plateImgPic.Image = null;
            }
        }

        /// <summary>
        /// Runs synchronously on the calling (UI) thread. Output goes under new_plate_img in the
        /// application folder, and folder mode adds a per-run GUID subfolder.
        /// </summary>
        private void Detect(string filePath, bool isDebug, bool isFolder = false)
        {
            string plateImagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "new_plate_img");
            if (!Directory.Exists(plateImagePath))
            {
                Directory.CreateDirectory(plateImagePath);
            }
            if (isFolder)
            {
                plateImagePath = Path.Combine(plateImagePath, Guid.NewGuid().ToString());
                if (!Directory.Exists(plateImagePath))
                {
                    Directory.CreateDirectory(plateImagePath);
                }
                var list = Directory.GetFiles(filePath);
                foreach (var item in list)
                {
                    // Only top-level files are scanned. The suffix test is case-sensitive, so
                    // ".JPG" and ".jpeg" files are skipped.
                    if (item.EndsWith(".jpg") || item.EndsWith(".png"))
                    {
                        DetectProc(item, plateImagePath, isDebug);
                    }
                }
            }
            else
            {
                DetectProc(filePath, plateImagePath, isDebug);
            }
        }

        private void UpdateButton()
        {

        }

        /// <summary>
        /// Called from the background startup thread. Invoke blocks until StartWebServer finishes
        /// on the UI thread, so the flag is read only after the attempt completes. The throw sends
        /// Run to its error path.
        /// </summary>
        private void StartWebServerInvoke()
        {
            this.Invoke(new Action(StartWebServer));

            if (!_isServerStart)
            {
                throw new Exception($"Start WebServer at port {Global.GetWebServerPort()} fail!");
            }
        }

        /// <summary>
        /// Returns false if the user declines. Otherwise it runs netsh through cmd with the runas
        /// verb (an elevation prompt) to reserve the URL for everyone, waits for it, and returns
        /// true whatever netsh did.
        /// </summary>
        private bool AcceptPortPermissions()
        {
            var port = Global.GetWebServerPort();
            var dialogResult = MessageBox.Show(string.Format("Port {0} not open to use. Do you want to open port {0}?", port), "Message", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (dialogResult != DialogResult.Yes)
            {
                return false;
            }

            var cmd = $"netsh http add urlacl url=\"http://+:{port}/\" user=everyone";
            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "cmd.exe";
            startInfo.Arguments = "/C " + cmd;
            startInfo.Verb = "runas";
            process.StartInfo = startInfo;
            process.Start();
            process.WaitForExit();
            return true;
        }

        /// <summary>
        /// Does nothing if the server is already running. A "PORT_NOT_AUTH" failure offers to
        /// reserve the port, and if accepted, asks for a restart and exits. In that case the flag
        /// stays false, so StartWebServerInvoke still throws.
        /// </summary>
        private void StartWebServer()
        {
            if (_isServerStart)
            {
                return;
            }

            try
            {
                _myWebServer = new MyWebServer();
                _myWebServer.Start(Global.GetWebServerPort());
                _isServerStart = true;
            }
            catch (Exception ex)
            {
                if (ex.Message == "PORT_NOT_AUTH")
                {
                    if (!AcceptPortPermissions())
                    {
                        MessageBox.Show(ex.Message);
                        _isServerStart = false;
                    }
                    else
                    {
                        MessageBox.Show($"Open port successfuly. Please run the app again!");
                        Application.Exit();
                    }
                }
                else
                {
                    MessageBox.Show(ex.Message);
                    _isServerStart = false;
                }
            }
            finally
            {
                UpdateButton();
            }
        }

        /// <summary>
        /// The flag is cleared only when Stop does not throw; on an error the server is still
        /// treated as running.
        /// </summary>
        private void StopWebServer()
        {
            if (!_isServerStart)
            {
                return;
            }
            try
            {
                if (_myWebServer != null)
                {
                    _myWebServer.Stop();
                }

                _isServerStart = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                UpdateButton();
            }
        }

        /// <summary>
        /// Throws "APP_EXITED" once Global.IsExited is set, which unwinds Run silently. The maximum
        /// is total + 1, so with total 6 the final value 7 fills the bar.
        /// </summary>
        private void UpdateProgressBar(int total, int current, string msg = "Initialing......")
        {
            if (Global.IsExited)
            {
                throw new Exception("APP_EXITED");
            }
            this.BeginInvoke(new Action(() =>
            {
                progressBar.Maximum = total + 1;
                progressBar.Value = current;
                loadingMsgLabel.Text = msg;
            }));
        }

        /// <summary>
        /// Entry point of the background startup thread. Steps run in a fixed order because each
        /// later one relies on the earlier ones. The progress counter goes from 1 to 7.
        /// </summary>
        private void Run()
        {
            Thread.Sleep(500);
            int current = 1;
            try
            {
                UpdateProgressBar(6, current, "Load app setting...");
                AppSetting.Instance.Load();
                current++;
                UpdateProgressBar(6, current, "Initialize library...");
                Global.InitializeBefore();
                current++;
                UpdateProgressBar(6, current, "Dowload data...");
                Global.DownloadModels();
                current++;
                UpdateProgressBar(6, current, "Load library...");
                Global.InitializeAfter();
                current++;
                UpdateProgressBar(6, current, "Start WebServer...");
                StartWebServerInvoke();
                current++;
                UpdateProgressBar(6, current, "Opening app...");
                current++;

                UpdateProgressBar(6, current, "Opening app...");
                Thread.Sleep(500);
                // Setting Checked raises CheckedChanged when the value changes, which saves the
                // settings again. Bringing mainPanel to the front covers the loading panel.
                this.BeginInvoke(new Action(() =>
                {
                    allowSaveDebugImageCheckbox.Checked = AppSetting.Instance.Setting.AllowSaveDebugImage;
                    allowBadPlateVerifyCheckbox.Checked = AppSetting.Instance.Setting.AllowBadPlateVerify;
                    mainPanel.BringToFront();
                }));
            }
            catch (Exception ex)
            {
                // An exit that happened during startup ends the thread without showing anything.
                if (ex.Message == "APP_EXITED")
                {
                    return;
                }
                // Invoke is synchronous, so the error text is on screen before the 3-second pause
                // and the exit.
                this.Invoke(new Action(() =>
                {
                    loadingMsgLabel.Text = ex.Message;
                }));
                Thread.Sleep(3000);
                this.Invoke(new MethodInvoker(() =>
                {
                    Application.Exit();
                }));
            }
        }

        /// <summary>
        /// Shows the loading panel and starts Run on a background thread, which does not keep the
        /// process alive on exit.
        /// </summary>
        public void MainForm_Load(object sender, EventArgs e)
        {
            loadingPanel.BringToFront();
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Runs a non-debug recognition on one chosen image.
        /// </summary>
        private void detect_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Filter = "Image Files|*.jpg;*.jpeg;*.png";
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                Detect(openFileDialog1.FileName, false);
            }
        }

        /// <summary>
        /// Toggles the server according to _isServerStart.
        /// </summary>
        private void startServerButton_Click(object sender, EventArgs e)
        {
            if (_isServerStart)
            {
                StopWebServer();
            }
            else
            {
                StartWebServer();
            }
        }

        /// <summary>
        /// Notifies Global that the app is exiting; UpdateProgressBar checks Global.IsExited to
        /// abort startup.
        /// </summary>
        public void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            Global.AppExited();
        }

        private void ServerPortTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Alt+D runs a debug recognition on one file. Ctrl+Alt+F uses the chosen file
            // only to pick a folder and processes that whole folder in non-debug mode.
            if (e.KeyCode == Keys.D
                && ModifierKeys.HasFlag(Keys.Control)
                && ModifierKeys.HasFlag(Keys.Alt))
            {
                OpenFileDialog openFileDialog1 = new OpenFileDialog();
                openFileDialog1.Filter = "Image Files|*.jpg;*.jpeg;*.png";

                if (openFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    Detect(openFileDialog1.FileName, true, false);
                }
            }
            else if (e.KeyCode == Keys.F
                && ModifierKeys.HasFlag(Keys.Control)
                && ModifierKeys.HasFlag(Keys.Alt))
            {
                OpenFileDialog openFileDialog1 = new OpenFileDialog();
                openFileDialog1.Filter = "Image Files|*.jpg;*.jpeg;*.png";

                if (openFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    Detect(Path.GetDirectoryName(openFileDialog1.FileName), false, true);
                }
            }
        }

        /// <summary>
        /// Each toggle is saved to the settings at once.
        /// </summary>
        private void allowSaveDebugImageCheckbox_CheckedChanged(object sender, EventArgs e)
        {
            AppSetting.Instance.Setting.AllowSaveDebugImage = allowSaveDebugImageCheckbox.Checked;
            AppSetting.Instance.Save();
        }

        /// <summary>
        /// Same immediate save as above, for the bad-plate verify option.
        /// </summary>
        private void allowBadPlateVerifyCheckbox_CheckedChanged(object sender, EventArgs e)
        {
            AppSetting.Instance.Setting.AllowBadPlateVerify = allowBadPlateVerifyCheckbox.Checked;
            AppSetting.Instance.Save();
        }
    }
}
