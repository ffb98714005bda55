/*
 * Holds the settings for one Oracle connection: a connection name, server address, database name,
 * service name, user name and password. All six properties simply read and write their backing
 * fields, with no validation, trimming or change notification, so any string, including null, is
 * stored as given.
 */
namespace SQLServer2MongoDb.Models
{
    public class OracleServerSettingInfoModel
    {
        private string _oracleServerConnectionName = "Default";
        private string _oracleServerAddress = "";
        private string _oracleDatabaseName = "";
        /// <summary>
        /// Only the connection name and the service name start non-empty; the address, database,
        /// user and password fields begin as empty strings and must be filled in by the caller.
        /// </summary>
        private string _oracleServiceName = "orcl";
        private string _oracleUserName = "";
        private string _oraclePassWord = "";

        public string OracleServerConnectionName
        {
            get { return _oracleServerConnectionName; }
            set
            {
                _oracleServerConnectionName = value;
            }
        }
        public string OracleServerAddress
        {
            get { return _oracleServerAddress; }
            set
            {
                _oracleServerAddress = value;
            }
        }
        public string OracleDatabaseName
        {
            get { return _oracleDatabaseName; }
            set
            {
                _oracleDatabaseName = value;
            }
        }
        public string OracleServiceName
        {
            get { return _oracleServiceName; }
            set
            {
                _oracleServiceName = value;
            }
        }
        public string OracleUserName
        {
            get { return _oracleUserName; }
            set
            {
                _oracleUserName = value;
            }
        }
        public string OraclePassWord
        {
            get { return _oraclePassWord; }
            set
            {
                _oraclePassWord = value;
            }
        }
    }
}
