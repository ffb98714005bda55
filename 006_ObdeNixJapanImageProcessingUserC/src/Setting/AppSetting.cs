/*
 * Keeps the application's settings in one shared AppSetting whose Setting holds an AppSettingModel
 * read from and written to a JSON file. Load must run before Save, because Load sets the file path
 * that Save writes to. That path lies in a Configurations folder beside the executable, and the
 * file name carries the web server port. The model directory helpers build folders under the
 * user's application data folder and the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using System.Windows.Forms;

namespace ObdeNix.Japan.ImageProcessing.UserControls.Setting
{
    public class AppSettingModel
    {
        public bool AllowSaveDebugImage { get; set; } = true;
        public bool AllowBadPlateVerify { get; set; } = true;
        // Download addresses of the model files (Global.DownloadModels); the model server's
        // address is set here.
        public List<string> ModelDownloadUrls { get; set; } = new List<string>();

    }

    public class AppSetting
    {
        /// <summary>
        /// Created on the first read of Instance and returned on every later read.
        /// </summary>
        private static AppSetting _instance = null;

        /// <summary>
        /// Stays empty until Load sets it; with an empty path, Save's File.Create call throws and
        /// Save returns false.
        /// </summary>
        private string _appDataPath = "";

        public AppSettingModel Setting { get; set; }

        public static AppSetting Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AppSetting();
                }
                return _instance;
            }
        }

        public AppSetting()
        {
        }

        /// <summary>
        /// Get folder contains ai models
        /// </summary>
        /// <returns></returns>
        public string GetModelDirPath()
        {
            var appdatapath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var modelDir = Path.Combine(appdatapath, "G2346234-H8023-481C-8F59-2342343456SDD");

            // Both the fixed-name folder and its models subfolder are created if absent, so
            // callers get a directory that exists.
            if (!Directory.Exists(modelDir))
            {
                Directory.CreateDirectory(modelDir);
            }

            modelDir = Path.Combine(modelDir, "models");
            if (!Directory.Exists(modelDir))
            {
                Directory.CreateDirectory(modelDir);
            }
            return modelDir;
        }

        /// <summary>
        /// Get folder contains ai models
        /// </summary>
        /// <returns></returns>
        public string GetTempModelDirPath()
        {
            // Unlike GetModelDirPath, this only builds the path and creates no folder.
            return Path.Combine(Path.GetTempPath(), "G2346234-H8023-481C-8F59-2342343456SDD", "models");
        }

        /// <summary>
        /// Load from app setting file
        /// </summary>
        public void Load()
        {
            try
            {
                _appDataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configurations");
                if (!Directory.Exists(_appDataPath))
                {
                    Directory.CreateDirectory(_appDataPath);
                }
                int webport = Global.GetWebServerPort();
                // With port 8080 the file is Configurations/app_8080.conf.
                _appDataPath = Path.Combine(_appDataPath, $"app_{webport}.conf");
                var confStr = LoadSetting();
                // LoadSetting returns default JSON when the file is missing, so this branch is
                // reached only for an empty file.
                if (!string.IsNullOrEmpty(confStr))
                {
                    Setting = JsonConvert.DeserializeObject<AppSettingModel>(confStr);
                }
                else
                {
                    throw new Exception("App setting file not found at " + _appDataPath);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool Save()
        {
            if (!File.Exists(_appDataPath))
            {
                try
                {
                    // An empty file is created first so the write below targets an existing path;
                    // a failure here returns false without a message.
                    File.Create(_appDataPath).Close();
                }
                catch
                {
                    return false;
                }
            }
            try
            {
                var confStr = JsonConvert.SerializeObject(Setting);
                if(confStr == null)
                {
                    return false;
                }
                File.WriteAllText(_appDataPath, confStr);
                return true;
            }
            catch (Exception ex)
            {
                // Serialization or write errors are shown to the user and reported as false
                // instead of thrown.
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Load setting from file
        /// </summary>
        /// <returns></returns>
        private string LoadSetting()
        {
            if (!File.Exists(_appDataPath))
            {
                // A missing file yields the defaults (both flags true, empty URL list) without
                // writing anything to disk.
                return JsonConvert.SerializeObject(new AppSettingModel());
            }
            return File.ReadAllText(_appDataPath);
        }
    }
}
