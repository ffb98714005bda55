/*
 * Keeps the manager's settings in Configurations/server.conf under the application folder as JSON,
 * with a shared instance available through Instance. Load must run first: it sets the file path
 * and fills Setting, and Save and GetClientId depend on both. GetClientId creates and stores an id
 * the first time it is asked for. CreateAppSetting converts an older app.conf, which keeps each
 * flag in its own dictionary, into one app_<key>.conf file per key.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace ObdeNix.Japan.ImageProcessing.MultiServerManager.Setting
{
    public class ServerSettingModel
    {
        public bool RunOnWindowsStartup { set; get; } = false;
        public bool UseSupervision { set; get; } = false;
        public string AppId { set; get; } = "";
        public List<ServerInfo> ServerInfos { set; get; } = new List<ServerInfo>();

        /// <summary>
        /// Unlike the other flags, this defaults to true.
        /// </summary>
        public bool IsSendInfoToServer { get; set; } = true;
    }

    public class ServerSetting
    {
        private static ServerSetting _instance = null;
        private readonly object _lockCS = new object();
        string _appDataPath = "";

        public ServerSettingModel Setting { set; get; }

        public ServerSetting()
        {
        }

        /// <summary>
        /// The first call with an empty AppId stores a new GUID and saves it, so later calls and
        /// later runs return the same id. If the save fails, an exception is thrown rather than
        /// handing out an id that was not stored.
        /// </summary>
        public string GetClientId()
        {
            lock (_lockCS)
            {
                if (string.IsNullOrEmpty(Setting.AppId))
                {
                    Setting.AppId = Guid.NewGuid().ToString();
                    if (!Save())
                    {
                        throw new Exception("GetAppId fail");
                    }
                }

                return Setting.AppId;
            }
        }

        public void Load()
        {
            try
            {
                _appDataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configurations");
                if (!Directory.Exists(_appDataPath))
                {
                    Directory.CreateDirectory(_appDataPath);
                }

                // _appDataPath now points at the file, and Save and LoadSetting use this value.
                // Until Load has run it is "", and Save then returns false.
                _appDataPath = Path.Combine(_appDataPath, "server.conf");
                string content = LoadSetting();
                // A missing file is not empty, because LoadSetting returns a serialized default
                // model for it. Only an empty file reaches the exception below.
                if (!string.IsNullOrEmpty(content))
                {
                    Setting = JsonConvert.DeserializeObject<ServerSettingModel>(content);
                }
                else
                {
                    throw new Exception("App setting file not found at " + _appDataPath);
                }

                // JSON that sets ServerInfos to null overrides the default list, so this check
                // rejects it.
                if (Setting.ServerInfos == null)
                {
                    throw new Exception("Parse server setting fail!");
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public bool Save()
        {
            // The file is created first so that a failure to create it is reported as false
            // without a message box.
            if (!File.Exists(_appDataPath))
            {
                try
                {
                    File.Create(_appDataPath).Close();
                }
                catch { return false; }
            }

            try
            {
                var settingString = JsonConvert.SerializeObject(Setting);
                if (settingString == null)
                {
                    return false;
                }

                File.WriteAllText(_appDataPath, settingString);
                return true;
            }
            catch (Exception e)
            {
                // Write failures are shown to the user before returning false.
                MessageBox.Show(e.Message);
                return false;
            }
        }

        private string LoadSetting()
        {
            if (!File.Exists(_appDataPath))
            {
                return JsonConvert.SerializeObject(new ServerSettingModel());
            }

            return File.ReadAllText(_appDataPath);
        }

        public ServerInfo FindServerByPort(int port)
        {
            // Returns the first server whose Port matches, or null if none does.
            return Setting.ServerInfos.Find(x => x.Port == port);
        }

        public string GetModelDirPath()
        {
            // Models are kept in a fixed folder under the user's roaming application data. The
            // folder and its models subfolder are created if missing, so callers can write there
            // straight away.
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "G2346234-H8023-481C-8F59-2342343456SDD");
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }

            appDataPath = Path.Combine(appDataPath, "models");
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }

            return appDataPath;
        }

        /// <summary>
        /// The format of the older app.conf, which has one dictionary per flag keyed by the same
        /// strings.
        /// </summary>
        private class AppSettingModel
        {
            public Dictionary<string, bool> AllowSaveDebugImageDict { set; get; } = new Dictionary<string, bool>();
            public Dictionary<string, bool> AllowBadPlateVerifyDict { set; get; } = new Dictionary<string, bool>();
        }

        /// <summary>
        /// The format of one per-key file. A flag not present in the old dictionaries stays at its
        /// default of true.
        /// </summary>
        private class AppSettingModel2
        {
            public bool AllowSaveDebugImage { set; get; } = true;
            public bool AllowBadPlateVerify { set; get; } = true;
        }

        /// <summary>
        /// Merges the two dictionaries by key. For example, BadPlate {A:false} and SaveDebug
        /// {A:true, B:false} give app_A.conf {SaveDebug true, BadPlate false} and app_B.conf
        /// {SaveDebug false, BadPlate true}. Any error stops the work silently and leaves app.conf
        /// in place, so the next call runs it again.
        /// </summary>
        public void CreateAppSetting()
        {
            try
            {
                var appDataDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configurations");
                if (!Directory.Exists(appDataDirectory))
                {
                    return;
                }

                var appSettingPath = Path.Combine(appDataDirectory, "app.conf");
                if (!File.Exists(appSettingPath))
                {
                    return;
                }
                var appSetting = JsonConvert.DeserializeObject<AppSettingModel>(File.ReadAllText(appSettingPath));
                if (appSetting == null)
                {
                    return;
                }

                var newAppSettings = new Dictionary<string, AppSettingModel2>();
                if (appSetting.AllowBadPlateVerifyDict != null && appSetting.AllowBadPlateVerifyDict.Count > 0)
                {
                    foreach (var e in appSetting.AllowBadPlateVerifyDict)
                    {
                        if (!newAppSettings.ContainsKey(e.Key))
                        {
                            newAppSettings.Add(e.Key, new AppSettingModel2 { AllowBadPlateVerify = e.Value });
                        }
                        else
                        {
                            newAppSettings[e.Key].AllowBadPlateVerify = e.Value;
                        }
                    }
                }
                if (appSetting.AllowSaveDebugImageDict != null && appSetting.AllowSaveDebugImageDict.Count > 0)
                {
                    foreach (var e in appSetting.AllowSaveDebugImageDict)
                    {
                        if (!newAppSettings.ContainsKey(e.Key))
                        {
                            newAppSettings.Add(e.Key, new AppSettingModel2 { AllowSaveDebugImage = e.Value });
                        }
                        else
                        {
                            newAppSettings[e.Key].AllowSaveDebugImage = e.Value;
                        }
                    }
                }

                foreach (var item in newAppSettings)
                {
                    var newAppSettingPath = Path.Combine(appDataDirectory, $"app_{item.Key}.conf");
                    // Per-key files that already exist are kept and never overwritten.
                    if (!File.Exists(newAppSettingPath))
                    {
                        File.WriteAllText(newAppSettingPath, JsonConvert.SerializeObject(item.Value));
                    }
                }

                // app.conf is deleted only after every file has been written, so it is removed
                // only after a complete conversion.
                File.Delete(appSettingPath);
            }
            catch { }
        }

        /// <summary>
        /// Creates the instance on first access. Load still has to be called on it before Setting
        /// can be used.
        /// </summary>
        public static ServerSetting Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ServerSetting();
                }

                return _instance;
            }
        }
    }
}
