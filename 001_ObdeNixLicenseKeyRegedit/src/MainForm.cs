/*
 * Activates a license key passed on the command line. The constructor parses and checks the
 * arguments, sets the UI language, then attaches a Load handler. On load the key is posted to the
 * activation API. If the reply is OK, the key and data are written to the registry under the app
 * name, one process may be killed and a main process relaunched, and the form closes. A parse or
 * check error is shown and then exits the application instead.
 */
using ObdeNix.Common.Base;
using ObdeNix.Common.Helpers;
using ObdeNix.Common.Internationalization;
using ObdeNix.LicenseKey.Core;
using System;
using System.Windows.Forms;
using Api = ObdeNix.Common.Controllers.HttpController;

namespace ObdeNix.LicenseKey.Regedit
{
    public partial class MainForm : Form
    {
        MyArguments myArguments;
        public MainForm(string[] args)
        {
            InitializeComponent();
            InitializeAll(args);
        }

        void InitializeAll(string[] args)
        {
            try
            {
                // Lấy tham số truyền vào chương trình
                myArguments = ParseArguments(args);

                StringResources.SetLanguage(myArguments.Language, "ActivationLang");

                // Activation waits for Load and is wired only after parsing succeeds, so
                // myArguments is never null when it runs.
                Load += MainForm_Load;
            }
            catch (Exception ex)
            {
                // Thông báo
                MessageBox.Show(ex.Message);

                // On error the form still loads, but this handler exits at once, so Activation
                // never runs.
                Load += MainForm_ExitLoad;
            }
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            Activation();
        }

        void Activation()
        {
            // Blocks on .Result until the request finishes; only the key is sent, as a property
            // named Key. Any result other than RS_OK stops here, before the registry is written.
            var result = Api.SendPostRequest(myArguments.ActivationAPIUrl, new { myArguments.Key }, null, 10000).Result;

            if (result != RESULT_ENUM.RS_OK)
            {
                MessageBox.Show(StringResources.Find("NOT_FOUND_KEY"),
                             StringResources.Find("INFOMATION"),
                             MessageBoxButtons.OK,
                             MessageBoxIcon.Information);

                Close();

                return;
            }

            LicenseKeyCore licenseKeyCore = new LicenseKeyCore();
            // The registry write happens only after the API accepted the key; "key" is passed
            // together with the app name and the data argument.
            licenseKeyCore.WriteDataToRegedit(myArguments.Key, myArguments.AppName, "key", myArguments.Data, true);

            MessageBox.Show(StringResources.Find("ACTIVE_KEY_SUCCESS"),
                                 StringResources.Find("INFOMATION"),
                                 MessageBoxButtons.OK,
                                 MessageBoxIcon.Information);

            // These fields default to string.Empty, so an omitted option skips its step.
            if (myArguments.ActivationProcessName != string.Empty)
            {
                ProcessHelper.KillProcess(myArguments.ActivationProcessName);
            }

            if (myArguments.MainProcessName != string.Empty)
            {
                // The language is passed as its integer value: an enum value of 1 gives
                // "--language 1", which the -lang branch of ParseArguments reads back.
                ProcessHelper.StartProcess(myArguments.MainProcessName, AppDomain.CurrentDomain.BaseDirectory, @"--language " + (int)myArguments.Language, false, false, false);
            }

            Close();
        }

        private void MainForm_ExitLoad(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Each recognised flag, matched after trimming and lower-casing, takes the next element as
        /// its value and skips over it. Unknown tokens are ignored, and a repeated flag keeps its
        /// last value. A flag at the very end with no value stops the scan, so a required field it
        /// would have set fails the checks below. Language keeps the enum default when not given.
        /// </summary>
        MyArguments ParseArguments(string[] args)
        {
            // This is only a count check: two elements pass here but hold one flag-value pair, so
            // a required field still fails below.
            if (args == null || args.Length < 2)
            {
                throw new Exception("Vui lòng truyền app name, key vào arguments");
            }

            MyArguments myArguments = new MyArguments();

            for (int i = 0; i < args.Length; i++)
            {
                string argv = args[i].Trim().ToLower();

                if (argv == "--app-name" || argv == "-name")
                {
                    if (i + 1 == args.Length) { break; }

                    myArguments.AppName = args[i + 1].Trim();

                    i++;
                    continue;
                }

                if (argv == "--license-key" || argv == "-key")
                {
                    if (i + 1 == args.Length) { break; }

                    myArguments.Key = args[i + 1].Trim();

                    i++;
                    continue;
                }

                if (argv == "--data" || argv == "-dt")
                {
                    if (i + 1 == args.Length) { break; }

                    myArguments.Data = args[i + 1].Trim();

                    i++;
                    continue;
                }

                if (argv == "--activation-api" || argv == "-api")
                {
                    if (i + 1 == args.Length) { break; }

                    myArguments.ActivationAPIUrl = args[i + 1].Trim();

                    i++;
                    continue;
                }

                if (argv == "--language" || argv == "-lang")
                {
                    if (i + 1 == args.Length) { break; }

                    // A non-numeric value throws here, and that exception reaches the catch in
                    // InitializeAll just like the checks below.
                    myArguments.Language = (LANGUAGE_ENUM)int.Parse(args[i + 1].Trim());

                    i++;
                    continue;
                }

                if (argv == "--main-process-name")
                {
                    if (i + 1 == args.Length) { break; }

                    myArguments.MainProcessName = args[i + 1].Trim();

                    i++;
                    continue;
                }

                if (argv == "--process-name")
                {
                    if (i + 1 == args.Length) { break; }

                    myArguments.ActivationProcessName = args[i + 1].Trim();

                    i++;
                    continue;
                }
            }

            // Những tham số bắt buộc
            if (string.IsNullOrWhiteSpace(myArguments.AppName))
            {
                throw new Exception("Vui lòng truyền app name");
            }

            if (string.IsNullOrWhiteSpace(myArguments.Key))
            {
                throw new Exception("Vui lòng truyền license key");
            }

            if (string.IsNullOrWhiteSpace(myArguments.Data))
            {
                throw new Exception("Vui lòng truyền data");
            }

            if (string.IsNullOrWhiteSpace(myArguments.ActivationAPIUrl))
            {
                throw new Exception("Vui lòng truyền activation api");
            }

            return myArguments;
        }
    }

    public class MyArguments
    {
        public string AppName { get; set; }

        public string Key { get; set; }

        public string Data { get; set; }

        public string ActivationAPIUrl { get; set; }

        public LANGUAGE_ENUM Language { get; set; }

        public string MainProcessName { get; set; } = string.Empty;

        public string ActivationProcessName { get; set; } = string.Empty;
    }
}
