using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// The destination of a query (step 3 of the wizard). ServerType (ServerTypeEnum) says what the
    /// other fields hold: for MongoDB, ConnectionString is the template ([username], [password],
    /// [dbname]) and CollectionName the collection; for SQL Server and MySQL, ConnectionString is
    /// the server and CollectionName the table ("[schema].[table]" on SQL Server); for CSV, Excel and
    /// JSON files, ConnectionString is the output folder, UserName the file name, CollectionName the
    /// extension ("*.csv") and DatabaseName the Excel sheet; for the API, ConnectionString is the
    /// URL. An export file can then go to APIAddress by API or FTP (ExportLocation). Members marked
    /// JsonIgnore are runtime state.
    /// </summary>
    public partial class MongoDBConnectionModelUI : ValidateBindableBase
    {
        private Action<bool> _onErrorValueChanged;

        /// <summary>
        /// Tells whether fast export may be offered (it needs a MongoDB or Oracle source).
        /// </summary>
        [JsonIgnore]
        public Func<bool> _checkVisibleFastExport;

        /// <summary>
        /// Both callbacks may be null.
        /// </summary>
        public MongoDBConnectionModelUI(Action<bool> onErrorValueChanged, Func<bool> checkVisibleFastExport)
        {
            _onErrorValueChanged = onErrorValueChanged;
            _checkVisibleFastExport = checkVisibleFastExport;
            OnTestConnection = new MyICommand(ShowUpdateTable);
            OnBrowseOutputFolder = new MyICommand(HandleBrowseOutputFolder);
            OnBrowseExcelTemplate = new MyICommand(HandleBrowseExcelTemplate);
        }

        [JsonIgnore]
        public ICommand OnTestConnection { get; set; }

        [JsonIgnore]
        public ICommand OnBrowseOutputFolder { get; set; }

        [JsonIgnore]
        public ICommand OnBrowseExcelTemplate { get; set; }

        public override void ErrorValueChanged(bool isError)
        {
            _onErrorValueChanged?.Invoke(isError);
        }

        private void ValidateChanged()
        {
            ErrorValueChanged(!IsValidInfomation);
        }

        #region Connection

        private int _serverType = (int)ServerTypeEnum.MongoDB;
        public int ServerType
        {
            get { return _serverType; }
            set { SetProperty(ref _serverType, value); ValidateChanged(); }
        }

        private string _connectionString;
        public string ConnectionString
        {
            get { return _connectionString; }
            set { SetProperty(ref _connectionString, value); ValidateChanged(); }
        }

        /// <summary>
        /// Copy of ConnectionString taken on every save; Load puts it back when ConnectionString
        /// comes back empty.
        /// </summary>
        public string BkConnectionString { get; set; }

        private string _databaseName;
        public string DatabaseName
        {
            get { return _databaseName; }
            set { SetProperty(ref _databaseName, value); }
        }

        private string _collectionName;
        public string CollectionName
        {
            get { return _collectionName; }
            set { SetProperty(ref _collectionName, value); ValidateChanged(); }
        }

        /// <summary>
        /// The collection or table to keep selected when the connection is replaced and the list is
        /// read again.
        /// </summary>
        [JsonIgnore]
        public string ForceCollectionName { get; set; }

        private string _userName;
        public string UserName
        {
            get { return _userName; }
            set { SetProperty(ref _userName, value); }
        }

        private string _passWord;
        public string PassWord
        {
            get { return _passWord; }
            set { SetProperty(ref _passWord, value); }
        }

        private int _authentication;
        /// <summary>
        /// SQL Server: 1 logs in with UserName/PassWord, 0 with integrated security; API: the way
        /// the token is asked for.
        /// </summary>
        public int Authentication
        {
            get { return _authentication; }
            set { SetProperty(ref _authentication, value); OnPropertyChanged("EnableSQLAccount"); }
        }

        [JsonIgnore]
        public bool EnableSQLAccount
        {
            get { return Authentication == 1; }
        }

        private bool _isConnected;
        public bool IsConnected
        {
            get { return _isConnected; }
            set { SetProperty(ref _isConnected, value); }
        }

        private bool _allowChangeServerType = true;
        [JsonIgnore]
        public bool AllowChangeServerType
        {
            get { return _allowChangeServerType; }
            set { SetProperty(ref _allowChangeServerType, value); }
        }

        private string _tokenAddress;
        public string TokenAddress
        {
            get { return _tokenAddress; }
            set { SetProperty(ref _tokenAddress, value); }
        }

        private string _apiUserNameField = "username";
        public string ApiUserNameField
        {
            get { return _apiUserNameField; }
            set { SetProperty(ref _apiUserNameField, value); }
        }

        private string _apiPasswordField = "password";
        public string ApiPasswordField
        {
            get { return _apiPasswordField; }
            set { SetProperty(ref _apiPasswordField, value); }
        }

        private ObservableCollection<CustomApiHeaderModel> _customApiHeaderList;
        public ObservableCollection<CustomApiHeaderModel> CustomApiHeaderList
        {
            get { return _customApiHeaderList; }
            set { SetProperty(ref _customApiHeaderList, value); }
        }

        #endregion

        #region Export file

        private int _exportLocation;
        /// <summary>
        /// ExportLocationTypeEnum: where the export file goes after it is written to ConnectionString.
        /// </summary>
        public int ExportLocation
        {
            get { return _exportLocation; }
            set { SetProperty(ref _exportLocation, value); }
        }

        private string _apiAddress;
        /// <summary>
        /// The API or FTP address the export file is sent to.
        /// </summary>
        public string APIAddress
        {
            get { return _apiAddress; }
            set { SetProperty(ref _apiAddress, value); }
        }

        private string _ftpUserName;
        public string FTPUserName
        {
            get { return _ftpUserName; }
            set { SetProperty(ref _ftpUserName, value); }
        }

        private string _ftpPassWord;
        public string FTPPassWord
        {
            get { return _ftpPassWord; }
            set { SetProperty(ref _ftpPassWord, value); }
        }

        private int _fileEncoding;
        /// <summary>
        /// FileEncodingTypeEnum.
        /// </summary>
        public int FileEncoding
        {
            get { return _fileEncoding; }
            set { SetProperty(ref _fileEncoding, value); }
        }

        private int _delimiter;
        /// <summary>
        /// DelimiterTypeEnum.
        /// </summary>
        public int Delimiter
        {
            get { return _delimiter; }
            set { SetProperty(ref _delimiter, value); }
        }

        private int _exportNewLine;
        /// <summary>
        /// NewLineTypeEnum.
        /// </summary>
        public int ExportNewLine
        {
            get { return _exportNewLine; }
            set { SetProperty(ref _exportNewLine, value); }
        }

        private bool _quotes;
        public bool Quotes
        {
            get { return _quotes; }
            set { SetProperty(ref _quotes, value); }
        }

        private bool _exportHeader = true;
        public bool ExportHeader
        {
            get { return _exportHeader; }
            set { SetProperty(ref _exportHeader, value); }
        }

        private bool _fastExport;
        /// <summary>
        /// Export straight from a MongoDB or Oracle source with its own export tool.
        /// </summary>
        public bool FastExport
        {
            get { return _fastExport; }
            set { SetProperty(ref _fastExport, value); }
        }

        [JsonIgnore]
        public bool IsVisibleFastExport
        {
            get { return _checkVisibleFastExport != null && _checkVisibleFastExport(); }
        }

        private string _excelTemplate;
        /// <summary>
        /// The workbook chosen as the Excel template.
        /// </summary>
        public string ExcelTemplate
        {
            get { return _excelTemplate; }
            // Another template drops the copy of the one before, so the mapping page copies it again.
            set { if (_excelTemplate != null && _excelTemplate != value) ExcelTemplatePath = null; SetProperty(ref _excelTemplate, value); }
        }

        /// <summary>
        /// The query's own copy of ExcelTemplate (CopyExcelTemplate), so the export does not depend
        /// on the chosen file staying where it was.
        /// </summary>
        public string ExcelTemplatePath { get; set; }

        private int _startRowIndex = 1;
        /// <summary>
        /// Excel: the first row written (1-based).
        /// </summary>
        public int StartRowIndex
        {
            get { return _startRowIndex; }
            set { SetProperty(ref _startRowIndex, value); }
        }

        private string _exportFormat;
        /// <summary>
        /// JSON: the layout each record is written with.
        /// </summary>
        public string ExportFormat
        {
            get { return _exportFormat; }
            set { SetProperty(ref _exportFormat, value); }
        }

        /// <summary>
        /// The output folder (ConnectionString), made when it is missing. A file sent on to FTP or
        /// another program's API (SendFileToNet, into ConnectionString there) is written to a
        /// local temp folder first.
        /// </summary>
        public string CreateExportPath()
        {
            string folder = ExportLocation == (int)ExportLocationTypeEnum.LocalComputer ? ConnectionString
                : Path.Combine(Path.GetTempPath(), "ObdeNix.CrossSync", "Export");
            if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return folder;
        }

        /// <summary>
        /// The export file's name; empty lets CSVHelper.GetExportFilePath name it by the time.
        /// </summary>
        public string GetExportFileName()
        {
            return UserName;
        }

        /// <summary>
        /// Copies ExcelTemplate to the query's template folder (%APPDATA%\SQL2Mongo\ExcelTemplates)
        /// and keeps the copy in ExcelTemplatePath; isOverwrite writes over the copy made before.
        /// Without a template file ExcelTemplatePath is cleared.
        /// </summary>
        public void CopyExcelTemplate(bool isOverwrite)
        {
            if (string.IsNullOrWhiteSpace(ExcelTemplate) || !File.Exists(ExcelTemplate))
            {
                ExcelTemplatePath = null;
                return;
            }
            if (!isOverwrite && !string.IsNullOrWhiteSpace(ExcelTemplatePath) && File.Exists(ExcelTemplatePath))
            {
                return;
            }
            string folder = Path.Combine(Environment.ExpandEnvironmentVariables("%appdata%"), "SQL2Mongo", "ExcelTemplates");
            Directory.CreateDirectory(folder);
            string target = !string.IsNullOrWhiteSpace(ExcelTemplatePath) && Path.GetDirectoryName(ExcelTemplatePath) == folder
                ? ExcelTemplatePath
                : Path.Combine(folder, Guid.NewGuid().ToString("N") + Path.GetExtension(ExcelTemplate));
            File.Copy(ExcelTemplate, target, true);
            ExcelTemplatePath = target;
        }

        /// <summary>
        /// The output folder: on this computer, else on the API's or FTP server's side
        /// (CustomNetFolderBrowserDialog at APIAddress with the FTP account).
        /// </summary>
        private void HandleBrowseOutputFolder()
        {
            if (ExportLocation == (int)ExportLocationTypeEnum.LocalComputer)
            {
                var dialog = new System.Windows.Forms.FolderBrowserDialog();
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) ConnectionString = dialog.SelectedPath;
                return;
            }
            string folder = new ObdeNix.CrossSync.Windows.CustomNetFolderBrowserDialog((ExportLocationTypeEnum)ExportLocation, APIAddress, FTPUserName, FTPPassWord).ShowCustomDialog();
            if (folder != null) ConnectionString = folder;
        }

        private void HandleBrowseExcelTemplate()
        {
            var dialog = new System.Windows.Forms.OpenFileDialog { Filter = "Excel files (*.xlsx)|*.xlsx" };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) ExcelTemplate = dialog.FileName;
        }

        #endregion

        #region Page state

        private bool _isVisibleFilter;
        [JsonIgnore]
        public bool IsVisibleFilter
        {
            get { return _isVisibleFilter; }
            set { SetProperty(ref _isVisibleFilter, value); }
        }

        private List<CustomTreeViewNode> _collectionList = new List<CustomTreeViewNode>();
        /// <summary>
        /// The collections (MongoDB) or tables (SQL Server, MySQL) found by the connection test.
        /// </summary>
        [JsonIgnore]
        public List<CustomTreeViewNode> CollectionList
        {
            get { return _collectionList; }
            set { SetProperty(ref _collectionList, value ?? new List<CustomTreeViewNode>()); }
        }

        /// <summary>
        /// A database destination needs a server and a collection or table; a file destination its
        /// output folder; the API its URL.
        /// </summary>
        [JsonIgnore]
        public bool IsValidInfomation
        {
            get
            {
                if (string.IsNullOrWhiteSpace(ConnectionString)) return false;
                return ServerType == (int)ServerTypeEnum.API || !string.IsNullOrWhiteSpace(CollectionName);
            }
        }

        /// <summary>
        /// Called when the wizard enters the destination page: tells the wizard again whether it may
        /// go on. The API header grid gets a list to add its rows to.
        /// </summary>
        public void UpdateWhenEnterPage()
        {
            if (CustomApiHeaderList == null) CustomApiHeaderList = new ObservableCollection<CustomApiHeaderModel>();
            ValidateChanged();
        }

        /// <summary>
        /// Called when the destination tab is shown: fast export may be offered or not since the
        /// source can have changed.
        /// </summary>
        public void OnTabEnter()
        {
            OnPropertyChanged("IsVisibleFastExport");
        }

        /// <summary>
        /// The next collection or table whose name holds the text (any case), after the one found
        /// last; from the top again when none follows. Null when nothing matches.
        /// </summary>
        public CustomTreeViewNode SearchCollection(string text, CustomTreeViewNode lastFound)
        {
            string key = (text ?? "").Trim();
            if (key.Length == 0 || CollectionList.Count == 0) return null;
            int start = lastFound == null ? 0 : CollectionList.IndexOf(lastFound) + 1;
            for (int i = 0; i < CollectionList.Count; i++)
            {
                var node = CollectionList[(start + i) % CollectionList.Count];
                if ((node.Name ?? "").IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// The table part of a SQL Server CollectionName: "[dbo].[Orders]" gives "Orders".
        /// </summary>
        public string GetSQLTableName()
        {
            string name = CollectionName ?? "";
            int index = name.LastIndexOf("].[", StringComparison.Ordinal);
            if (index >= 0) name = name.Substring(index + 2);
            return name.Trim('[', ']');
        }

        #endregion

        #region Copy and compare

        /// <summary>
        /// Copies every saved setting; the header list is copied item by item.
        /// </summary>
        public void CopyFrom(MongoDBConnectionModelUI src)
        {
            ServerType = src.ServerType;
            ConnectionString = src.ConnectionString;
            BkConnectionString = src.BkConnectionString;
            DatabaseName = src.DatabaseName;
            CollectionName = src.CollectionName;
            ForceCollectionName = src.ForceCollectionName;
            UserName = src.UserName;
            PassWord = src.PassWord;
            Authentication = src.Authentication;
            IsConnected = src.IsConnected;
            TokenAddress = src.TokenAddress;
            ApiUserNameField = src.ApiUserNameField;
            ApiPasswordField = src.ApiPasswordField;
            CustomApiHeaderList = src.CustomApiHeaderList == null ? null : new ObservableCollection<CustomApiHeaderModel>(src.CustomApiHeaderList.Select(x => x.Clone()));
            ExportLocation = src.ExportLocation;
            APIAddress = src.APIAddress;
            FTPUserName = src.FTPUserName;
            FTPPassWord = src.FTPPassWord;
            FileEncoding = src.FileEncoding;
            Delimiter = src.Delimiter;
            ExportNewLine = src.ExportNewLine;
            Quotes = src.Quotes;
            ExportHeader = src.ExportHeader;
            FastExport = src.FastExport;
            ExcelTemplate = src.ExcelTemplate;
            ExcelTemplatePath = src.ExcelTemplatePath;
            StartRowIndex = src.StartRowIndex;
            ExportFormat = src.ExportFormat;
        }

        /// <summary>
        /// A detached copy (no callbacks) of the saved settings, kept to see later what changed.
        /// </summary>
        public MongoDBConnectionModelUI Clone()
        {
            var clone = new MongoDBConnectionModelUI(null, null);
            clone.CopyFrom(this);
            return clone;
        }

        /// <summary>
        /// Changing a connection shared by several queries: only the server, database and account
        /// change (an export's output folder and where it goes; the API's token login), each query
        /// keeps its own collection or table, file name and export settings.
        /// </summary>
        public void CopyFromForChangeMultiConnection(MongoDBConnectionModelUI src)
        {
            ConnectionString = src.ConnectionString;
            DatabaseName = src.DatabaseName;
            if (ServerType != (int)ServerTypeEnum.CSV && ServerType != (int)ServerTypeEnum.Excel && ServerType != (int)ServerTypeEnum.JSON)
            {
                UserName = src.UserName;
                PassWord = src.PassWord;
            }
            Authentication = src.Authentication;
            ExportLocation = src.ExportLocation;
            APIAddress = src.APIAddress;
            FTPUserName = src.FTPUserName;
            FTPPassWord = src.FTPPassWord;
            TokenAddress = src.TokenAddress;
            ApiUserNameField = src.ApiUserNameField;
            ApiPasswordField = src.ApiPasswordField;
        }

        /// <summary>
        /// True when src writes somewhere else or with other fields: another server, database,
        /// collection or table, account, Excel template or fast-export choice.
        /// </summary>
        public bool IsChange(MongoDBConnectionModelUI src)
        {
            return !(ServerType == src.ServerType
                && ConnectionString == src.ConnectionString
                && DatabaseName == src.DatabaseName
                && CollectionName == src.CollectionName
                && UserName == src.UserName
                && PassWord == src.PassWord
                && Authentication == src.Authentication
                && ExcelTemplate == src.ExcelTemplate
                && StartRowIndex == src.StartRowIndex
                && FileEncoding == src.FileEncoding
                && FastExport == src.FastExport);
        }

        /// <summary>
        /// Drops the header rows left with neither key nor value.
        /// </summary>
        public void ClearEmptyCustomApiHeader()
        {
            if (CustomApiHeaderList == null) return;
            foreach (var header in CustomApiHeaderList.Where(x => string.IsNullOrWhiteSpace(x.Key) && string.IsNullOrWhiteSpace(x.Value)).ToList())
            {
                CustomApiHeaderList.Remove(header);
            }
        }

        #endregion
    }
}
