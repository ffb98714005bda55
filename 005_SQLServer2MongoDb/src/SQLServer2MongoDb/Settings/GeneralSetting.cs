/*
 * Holds the application-wide settings in a SettingModel read from general.release.conf in
 * %appdata%\SQL2Mongo when the single instance is first built. Missing SQL Server and Oracle
 * connection lists are filled with a "Default" entry before HttpController.BaseAddress is set from
 * the configuration server address. Save writes the model back as JSON and reapplies that address.
 * Errors while loading or writing are ignored, leaving the model with default or in-memory values.
 */
using Newtonsoft.Json;
using ObdeNix.Common.Controllers;
using SQLServer2MongoDb.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace SQLServer2MongoDb.Settings
{
    public class GeneralSetting
    {
        /// <summary>
        /// Holds the full path of general.release.conf once the constructor has run.
        /// </summary>
        private string _appDataPath;
        public SettingModel SettingData { get; set; }

        public GeneralSetting()
        {
            try
            {
                SettingData = new SettingModel();
                _appDataPath = Environment.ExpandEnvironmentVariables("%appdata%");
                _appDataPath = Path.Combine(_appDataPath, "SQL2Mongo");
                if (!Directory.Exists(_appDataPath))
                {
                    Directory.CreateDirectory(_appDataPath);
                }

                _appDataPath = Path.Combine(_appDataPath, "general.release.conf");

                var setting = LoadSetting();
                if (!string.IsNullOrEmpty(setting))
                {
                    // A null deserialization result is replaced with a new SettingModel in the
                    // finally block.
                    SettingData = JsonConvert.DeserializeObject<SettingModel>(setting);
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // When a file has no server lists, a "Default" entry is built from the older
                // single-server fields so older settings keep their connection. A missing list is
                // created before Add is called on it.
                if (SettingData == null)
                {
                    SettingData = new SettingModel();
                }

                if (SettingData.SqlServers == null || SettingData.SqlServers.Count == 0)
                {
                    if (SettingData.SqlServers == null)
                    {
                        SettingData.SqlServers = new List<SQLServerSettingInfoModel>();
                    }
                    SettingData.SqlServers.Add(new SQLServerSettingInfoModel()
                    {
                        SqlServerConnectionName = "Default",
                        EnableAccount = SettingData.EnableAccount,
                        SQLAuthentication = SettingData.SQLAuthentication,
                        SQLDatabaseName = SettingData.SQLDatabaseName,
                        SQLPassWord = SettingData.SQLPassWord,
                        SQLServerName = SettingData.SQLServerName,
                        SQLUserName = SettingData.SQLUserName
                    });
                }

                if (SettingData.OracleServers == null || SettingData.OracleServers.Count == 0)
                {
                    if (SettingData.OracleServers == null)
                    {
                        SettingData.OracleServers = new List<OracleServerSettingInfoModel>();
                    }
                    SettingData.OracleServers.Add(new OracleServerSettingInfoModel()
                    {
                        OracleServerConnectionName = "Default",
                        OracleDatabaseName = SettingData.OracleDatabaseName,
                        OraclePassWord = SettingData.OraclePassWord,
                        OracleServerAddress = SettingData.OracleServerAddress,
                        OracleServiceName = SettingData.OracleServiceName,
                        OracleUserName = SettingData.OracleUserName
                    });
                }
                // Set on every construction, including when loading failed, in which case it comes
                // from the default model.
                HttpController.BaseAddress = SettingData.ConfigServerAddress;
            }
        }

        private string LoadSetting()
        {
            if (!File.Exists(_appDataPath))
            {
                return null;
            }
            return File.ReadAllText(_appDataPath);
        }

        public void Save()
        {
            // The configuration-server paths of the windows are resolved against the saved address.
            HttpController.BaseAddress = SettingData.ConfigServerAddress;

            if (!File.Exists(_appDataPath))
            {
                try
                {
                    File.Create(_appDataPath).Close();
                }
                catch
                {
                    return;
                }
            }
            try
            {
                // Serialization or write errors are caught below, and the in-memory settings are
                // kept.
                var info = JsonConvert.SerializeObject(SettingData);
                if (info == null)
                {
                    return;
                }

                // FileMode.Create truncates the existing file, so a shorter JSON leaves no
                // trailing bytes.
                using (FileStream fileStream = new FileStream(_appDataPath, FileMode.Create))

                using (StreamWriter writer = new StreamWriter(fileStream))
                {        
                    writer.Write(info);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The first call generates a GUID, stores it as AppId and saves it, and later calls return
        /// the stored value. If the save fails, the id exists only in memory, and a new one is
        /// generated after the next start.
        /// </summary>
        public string GetClientId()
        {
            if (string.IsNullOrEmpty(SettingData.AppId))
            {
                SettingData.AppId = Guid.NewGuid().ToString();
                Save();
            }
            return SettingData.AppId;
        }

        #region Singleton Implement

        private static GeneralSetting _instance;

        /// <summary>
        /// Lazily builds the instance, which loads the file, on first access. The check and
        /// assignment are not under a lock.
        /// </summary>
        public static GeneralSetting Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new GeneralSetting();
                }
                return _instance;
            }
        }

        #endregion
    }
}
