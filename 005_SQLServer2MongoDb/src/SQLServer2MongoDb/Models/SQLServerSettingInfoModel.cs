/*
 * Holds the settings for one SQL Server connection: a connection name, server name, database name,
 * an integer authentication mode, whether the account fields are enabled, and the user name and
 * password. Only SQLAuthentication does more than store its value: it also sets EnableAccount.
 */
namespace SQLServer2MongoDb.Models
{
    public class SQLServerSettingInfoModel
    {
        private string _sqlServerConnectionName = "Default";
        private string _sqlServerName = "";
        private string _sqlDatabaseName = "";
        /// <summary>
        /// The defaults, mode 1 and EnableAccount true, already match the rule the
        /// SQLAuthentication setter applies.
        /// </summary>
        private int _sqlAuthentication = 1;
        private bool _enableAccount = true;
        private string _sqlUserName = "sa";
        private string _sqlPassWord = "";

        public string SqlServerConnectionName
        {
            get { return _sqlServerConnectionName; }
            set
            {
                _sqlServerConnectionName = value;
            }
        }
        public string SQLServerName
        {
            get { return _sqlServerName; }
            set
            {
                _sqlServerName = value;
            }
        }
        public string SQLDatabaseName
        {
            get { return _sqlDatabaseName; }
            set
            {
                _sqlDatabaseName = value;
            }
        }
        public int SQLAuthentication
        {
            get { return _sqlAuthentication; }
            set
            {
                _sqlAuthentication = value;

                // Only mode 1 enables the account and any other value disables it; assigning
                // EnableAccount afterwards can make the two disagree, while assigning
                // SQLAuthentication later overwrites it.
                EnableAccount = (_sqlAuthentication == 1);
            }
        }
        public bool EnableAccount
        {
            get { return _enableAccount; }
            set
            {
                _enableAccount = value;
            }
        }
        public string SQLUserName
        {
            get { return _sqlUserName; }
            set
            {
                _sqlUserName = value;
            }
        }
        public string SQLPassWord
        {
            get { return _sqlPassWord; }
            set
            {
                _sqlPassWord = value;
            }
        }
    }
}
