/*
 * Holds the settings for one MySQL connection as five string properties: a connection name, server
 * address, database name, user name and password. Each property simply reads and writes its
 * backing field, with no validation or change notification.
 */
namespace SQLServer2MongoDb.Models
{
    public class MySQLSettingInfoModel
    {
        /// <summary>
        /// The connection name starts as "Default" and the rest as empty strings, so a fresh
        /// instance returns no nulls until null is assigned.
        /// </summary>
        private string _mySqlConnectionName = "Default";
        private string _mySqlAddress = "";
        private string _mySqlDatabaseName = "";
        private string _mySqlUserName = "";
        private string _mySqlPassWord = "";

        public string MySQLConnectionName
        {
            get { return _mySqlConnectionName; }
            set
            {
                _mySqlConnectionName = value;
            }
        }
        public string MySQLAddress
        {
            get { return _mySqlAddress; }
            set
            {
                _mySqlAddress = value;
            }
        }
        public string MySQLDatabaseName
        {
            get { return _mySqlDatabaseName; }
            set
            {
                _mySqlDatabaseName = value;
            }
        }
        public string MySQLUserName
        {
            get { return _mySqlUserName; }
            set
            {
                _mySqlUserName = value;
            }
        }
        public string MySQLPassWord
        {
            get { return _mySqlPassWord; }
            set
            {
                _mySqlPassWord = value;
            }
        }
    }
}
