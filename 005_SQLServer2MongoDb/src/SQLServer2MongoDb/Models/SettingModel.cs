using ObdeNix.CrossSync.AI.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// The general settings kept in general.release.conf (GeneralSetting.SettingData): the API
    /// server, the MongoDB bin folder, the named source connections, the global functions and the
    /// AI assistant.
    /// </summary>
    public class SettingModel
    {
        /// <summary>
        /// Made once by GeneralSetting.GetClientId.
        /// </summary>
        public string AppId { get; set; }

        public bool RunApiServer { get; set; }
        public int ApiServerPort { get; set; } = 8080;
        /// <summary>
        /// When both are empty the API server asks no credentials on its query routes.
        /// </summary>
        public string ApiUsername { get; set; } = "";
        public string ApiPassword { get; set; } = "";

        /// <summary>
        /// Folder holding mongo.exe, used to run MongoDB scripts.
        /// </summary>
        public string MongoDbBinPath { get; set; } = "";

        /// <summary>
        /// Address of the configuration server the save/get configuration windows talk to (their
        /// paths are relative to it), e.g. http://127.0.0.1:5301. Empty until set.
        /// </summary>
        public string ConfigServerAddress { get; set; } = "";

        /// <summary>
        /// The older single-server fields. They are used when no connection name is given, and
        /// GeneralSetting builds the "Default" entry of the lists from them. The defaults match
        /// those of the list entries.
        /// </summary>
        public string SQLServerName { get; set; } = "";
        public string SQLDatabaseName { get; set; } = "";
        public int SQLAuthentication { get; set; } = 1;
        public bool EnableAccount { get; set; } = true;
        public string SQLUserName { get; set; } = "sa";
        public string SQLPassWord { get; set; } = "";

        public string MySQLAddress { get; set; } = "";
        public string MySQLDatabaseName { get; set; } = "";
        public string MySQLUserName { get; set; } = "";
        public string MySQLPassWord { get; set; } = "";

        public string OracleServerAddress { get; set; } = "";
        public string OracleDatabaseName { get; set; } = "";
        public string OracleServiceName { get; set; } = "orcl";
        public string OracleUserName { get; set; } = "";
        public string OraclePassWord { get; set; } = "";

        /// <summary>
        /// Named connections; an empty connection name picks the first one.
        /// </summary>
        public List<SQLServerSettingInfoModel> SqlServers { get; set; } = new List<SQLServerSettingInfoModel>();
        public List<MySQLSettingInfoModel> MySQLServers { get; set; } = new List<MySQLSettingInfoModel>();
        public List<OracleServerSettingInfoModel> OracleServers { get; set; } = new List<OracleServerSettingInfoModel>();

        public List<GlobalFunctionModel> GlobalFunctions { get; set; } = new List<GlobalFunctionModel>();

        public bool EnableAiAssistant { get; set; } = true;
        public ObservableCollection<AiProviderProfileModel> AiProviderProfiles { get; set; } = new ObservableCollection<AiProviderProfileModel>();
        /// <summary>
        /// Set by DefaultAiProviderBootstrap once the built-in profiles have been offered.
        /// </summary>
        public bool DefaultAiProvidersInitialized { get; set; }
    }
}
