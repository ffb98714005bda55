/*
 * Presents one query of a configuration as a checkable row, with source and destination labels
 * built once in the constructor. The source and destination buttons open modal settings dialogs
 * that edit the shared QueryViewModel in place. After each dialog closes, the row records whether
 * the edited connection is valid. If it is, the row passes the previous connection values to the
 * global config window so that window can apply the change. Toggling IsChecked also asks that
 * window to refresh its finish button.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Views.Query;
using System;
using System.Windows;
using System.Windows.Input;

namespace SQLServer2MongoDb.Windows
{
    public class ConfigQuery : Models.BaseModel
    {
        public int Index { get; set; }
        public Config PgConfig { get; set; }
        public QueryViewModel Query { get; set; }
        public string QueryName { get; set; }
        public string SourceServerTypeName { get; set; }
        public string SourceName { get; set; }
        public string DestServerTypeName { get; set; }
        public string DestName { get; set; }
        /// <summary>
        /// Rows start checked, and every change also refreshes the global config window's finish
        /// button.
        /// </summary>
        bool _isChecked = true;
        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
                OnPropertyChanged("IsChecked");
                GetConfigWindow.GConfigWindow.UpdateFinishButton();
            }
        }

        /// <summary>
        /// Both error flags start true, so a row counts as failing until its dialog has run and
        /// reported valid connection info.
        /// </summary>
        bool _isErrorSource = true;
        public bool IsErrorSource
        {
            get
            {
                return _isErrorSource;
            }
            set
            {
                _isErrorSource = value;
                OnPropertyChanged("IsErrorSource");
            }
        }
        bool _isErrorDest = true;
        public bool IsErrorDest
        {
            get
            {
                return _isErrorDest;
            }
            set
            {
                _isErrorDest = value;
                OnPropertyChanged("IsErrorDest");
            }
        }

        public ICommand OnConfigSourceClick { get; set; }
        public ICommand OnConfigDestClick { get; set; }

        public ConfigQuery(QueryViewModel query, int index = 0, Config pgConfig = null)
        {
            Index = index;
            PgConfig = pgConfig;
            Query = query;
            // Each new row resets the connection flag on the shared query's source info to false.
            Query.SQLConnectionInfo.IsConnected = false;
            QueryName = query.Query.Name;
            // Example: a SQL source whose database is Sales gives "(<type name>) Sales.". A CSV,
            // Excel or JSON source gives just "(<type name>) ".
            SourceServerTypeName = "(" + QueryViewModel.GetServerTypeName(query.SQLConnectionInfo.ServerType) + ") " + GetSourceName(query);
            // Example: a table "[dbo].Orders" is labelled "Orders".
            SourceName = query.SQLConnectionInfo.TableName.Replace("[dbo].", "");
            DestServerTypeName = "(" + QueryViewModel.GetServerTypeName(query.MongoDBConnectionInfo.ServerType) + ") " + query.MongoDBConnectionInfo.DatabaseName + ".";
            DestName = query.MongoDBConnectionInfo.CollectionName;
            OnConfigSourceClick = new MyICommand(HandleConfigSourceClick);
            OnConfigDestClick = new MyICommand(HandleConfigDestClick);
        }

        private void HandleConfigSourceClick()
        {
            // The old values are captured first because the dialog edits Query in place.
            // UpdateSourceServerConfig below receives the previous server type, server and
            // database.
            string oldDB = Query.SQLConnectionInfo.DatabaseName;
            string oldServer = Query.SQLConnectionInfo.ServerName;
            int oldType = Query.SQLConnectionInfo.ServerType;
            string oldTable = Query.SQLConnectionInfo.TableName;
            SettingSourceServerWindow win = new SettingSourceServerWindow(Query);
            win.ShowDialog();
            IsErrorSource = !Query.SQLConnectionInfo.IsValidInfomation;
            // A blank table name is replaced by the previous one. Validity was already read before
            // this restore.
            if(String.IsNullOrEmpty(Query.SQLConnectionInfo.TableName))
            {
                Query.SQLConnectionInfo.TableName = oldTable;
            }
            // The config window is told about the change only when the connection info is valid.
            if (!IsErrorSource)
            {
                GetConfigWindow.GConfigWindow.UpdateSourceServerConfig(Query, oldType, oldServer, oldDB);
            }
        }

        private void HandleConfigDestClick()
        {
            // The destination uses the same pattern. The previous connection string, database and
            // credentials go to UpdateDestServerConfig, and a blank collection name is restored.
            string oldConnString = Query.MongoDBConnectionInfo.ConnectionString;
            string oldDB = Query.MongoDBConnectionInfo.DatabaseName;
            string oldUsername = Query.MongoDBConnectionInfo.UserName;
            string oldPassword = Query.MongoDBConnectionInfo.PassWord;
            string oldTable = Query.MongoDBConnectionInfo.CollectionName;
            SettingDestServerWindow win = new SettingDestServerWindow(Query);
            win.ShowDialog();
            IsErrorDest = !Query.MongoDBConnectionInfo.IsValidInfomation;
            if(String.IsNullOrEmpty(Query.MongoDBConnectionInfo.CollectionName))
            {
                Query.MongoDBConnectionInfo.CollectionName = oldTable;
            }
            if (!IsErrorDest)
            {
                GetConfigWindow.GConfigWindow.UpdateDestServerConfig(Query, oldConnString, oldDB, oldUsername, oldPassword);
            }
        }

        /// <summary>
        /// File-based sources (CSV, Excel, JSON) get no database prefix. Others return e.g.
        /// "Sales." with a trailing dot so the table name can follow.
        /// </summary>
        private string GetSourceName(QueryViewModel query)
        {
            if (query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV || query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel || query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.JSON)
                return "";
            return query.SQLConnectionInfo.DatabaseName + ".";
        }
    }
}
