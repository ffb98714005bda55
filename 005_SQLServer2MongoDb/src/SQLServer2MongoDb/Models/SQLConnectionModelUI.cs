using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Input;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// The source of a query (step 2 of the wizard). ServerType (ServerTypeEnum) says what the other
    /// fields hold: for SQL Server, MySQL and Oracle, ServerName/DatabaseName/TableName are the
    /// server, database and "[schema].[table]" (NaturalTableName the bare name); for MongoDB,
    /// ServerName is the connection string template; for Excel, CSV and JSON, DatabaseName is the
    /// file (or, with IsFTPSource, its path on FTPAddress) and TableName/NaturalTableName the sheet
    /// or file name; for the API, ServerName is the URL and ServiceName the request body / column
    /// list. Members marked JsonIgnore are runtime state.
    /// </summary>
    public partial class SQLConnectionModelUI : ValidateBindableBase
    {
        private Action<bool> _onErrorValueChanged;

        /// <summary>
        /// The callback hears every change that may change IsValidInfomation; it may be null.
        /// </summary>
        public SQLConnectionModelUI(Action<bool> onErrorValueChanged)
        {
            _onErrorValueChanged = onErrorValueChanged;
            OnTestConnectionClick = new MyICommand(ShowUpdateTable);
            OnBrowseFileClick = new MyICommand(HandleBrowseFile);
            OnChooseFtpFileClick = new MyICommand(HandleChooseFtpFile);
            OnAddApiHeaderClick = new MyICommand(HandleAddApiHeader);
        }

        /// <summary>
        /// The source page's buttons: test the connection and list its tables, pick a local file,
        /// pick a file on an FTP server, add a custom API header row.
        /// </summary>
        [JsonIgnore] public ICommand OnTestConnectionClick { get; }
        [JsonIgnore] public ICommand OnBrowseFileClick { get; }
        [JsonIgnore] public ICommand OnChooseFtpFileClick { get; }
        [JsonIgnore] public ICommand OnAddApiHeaderClick { get; }

        public override void ErrorValueChanged(bool isError)
        {
            _onErrorValueChanged?.Invoke(isError);
        }

        private void ValidateChanged()
        {
            ErrorValueChanged(!IsValidInfomation);
        }

        #region Server

        private int _serverType;
        public int ServerType
        {
            get { return _serverType; }
            set { SetProperty(ref _serverType, value); ValidateChanged(); }
        }

        private string _serverName;
        public string ServerName
        {
            get { return _serverName; }
            set { SetProperty(ref _serverName, value); ValidateChanged(); }
        }

        /// <summary>
        /// Copy of ServerName taken on every save; Load puts it back when ServerName comes back empty.
        /// </summary>
        public string BkServerName { get; set; }

        private string _databaseName;
        public string DatabaseName
        {
            get { return _databaseName; }
            set { SetProperty(ref _databaseName, value); ValidateChanged(); }
        }

        private string _tableName;
        public string TableName
        {
            get { return _tableName ?? ""; }
            set { SetProperty(ref _tableName, value); ValidateChanged(); }
        }

        private string _naturalTableName;
        public string NaturalTableName
        {
            get { return _naturalTableName; }
            set { SetProperty(ref _naturalTableName, value); }
        }

        /// <summary>
        /// The table to keep selected when the server details are replaced and the tables are
        /// listed again.
        /// </summary>
        [JsonIgnore]
        public string ForceTableName { get; set; }

        private bool _isTable;
        /// <summary>
        /// False when the source is a view.
        /// </summary>
        public bool IsTable
        {
            get { return _isTable; }
            set { SetProperty(ref _isTable, value); }
        }

        private string _serviceName;
        /// <summary>
        /// The Oracle service name; for an API source the request body / custom column list.
        /// </summary>
        public string ServiceName
        {
            get { return _serviceName; }
            set { SetProperty(ref _serviceName, value); }
        }

        private bool _enableAccount;
        /// <summary>
        /// SQL Server: log in with UserName/PassWord instead of integrated security.
        /// </summary>
        public bool EnableAccount
        {
            get { return _enableAccount; }
            set { SetProperty(ref _enableAccount, value); }
        }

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

        private bool _isConnected;
        /// <summary>
        /// Set by a successful connection test (and by the config import once the server is
        /// checked); saved with the query.
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            set { SetProperty(ref _isConnected, value); ValidateChanged(); }
        }

        private bool _isForceConnected;
        /// <summary>
        /// The source was written without a connection test (assistant, change of a shared
        /// connection) and counts as connected.
        /// </summary>
        public bool IsForceConnected
        {
            get { return _isForceConnected; }
            set { SetProperty(ref _isForceConnected, value); ValidateChanged(); }
        }

        private bool _allowChangeServerType = true;
        [JsonIgnore]
        public bool AllowChangeServerType
        {
            get { return _allowChangeServerType; }
            set { SetProperty(ref _allowChangeServerType, value); }
        }

        /// <summary>
        /// The source server's time zone, found by the connection test; ConvertToUnitTime needs it.
        /// </summary>
        [JsonIgnore]
        public TimeZoneInfo SQLServerTimeZone { get; set; }

        private int? _limitedData;
        /// <summary>
        /// Rows read per run from SQL Server, MySQL or Oracle; null or 0 or less: no limit.
        /// </summary>
        public int? LimitedData
        {
            get { return _limitedData; }
            set { SetProperty(ref _limitedData, value); }
        }

        #endregion

        #region Files

        private bool _isFolderSync;
        /// <summary>
        /// Read every matching file in the folder of DatabaseName (up to SyncFolderLevel levels),
        /// each once; the files read are kept as synced files.
        /// </summary>
        public bool IsFolderSync
        {
            get { return _isFolderSync; }
            set { SetProperty(ref _isFolderSync, value); }
        }

        private int _sortFileBy;
        /// <summary>
        /// ProcessLogTypeEnum: the order the folder's files are read in.
        /// </summary>
        public int SortFileBy
        {
            get { return _sortFileBy; }
            set { SetProperty(ref _sortFileBy, value); }
        }

        private int _syncFolderLevel = 1;
        public int SyncFolderLevel
        {
            get { return _syncFolderLevel; }
            set { SetProperty(ref _syncFolderLevel, value); }
        }

        private bool _equalsFileName;
        public bool EqualsFileName
        {
            get { return _equalsFileName; }
            set { SetProperty(ref _equalsFileName, value); }
        }

        private bool _enableFilterFileName;
        public bool EnableFilterFileName
        {
            get { return _enableFilterFileName; }
            set { SetProperty(ref _enableFilterFileName, value); }
        }

        private string _filterName;
        public string FilterName
        {
            get { return _filterName; }
            set { SetProperty(ref _filterName, value); }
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

        private int _startRowIndex = -1;
        public int StartRowIndex
        {
            get { return _startRowIndex; }
            set { SetProperty(ref _startRowIndex, value); }
        }

        private int _endRowIndex = -1;
        public int EndRowIndex
        {
            get { return _endRowIndex; }
            set { SetProperty(ref _endRowIndex, value); }
        }

        private int _totalColumn = -1;
        /// <summary>
        /// The number of columns of a file without a header row.
        /// </summary>
        public int TotalColumn
        {
            get { return _totalColumn; }
            set { SetProperty(ref _totalColumn, value); }
        }

        private bool _noFileHeader;
        public bool NoFileHeader
        {
            get { return _noFileHeader; }
            set { SetProperty(ref _noFileHeader, value); }
        }

        private bool _allowQuote;
        public bool AllowQuote
        {
            get { return _allowQuote; }
            set { SetProperty(ref _allowQuote, value); }
        }

        private bool _autoFindColumn;
        public bool AutoFindColumn
        {
            get { return _autoFindColumn; }
            set { SetProperty(ref _autoFindColumn, value); }
        }

        private bool _useOleDB;
        public bool UseOleDB
        {
            get { return _useOleDB; }
            set { SetProperty(ref _useOleDB, value); }
        }

        private bool _fastRead;
        public bool FastRead
        {
            get { return _fastRead; }
            set { SetProperty(ref _fastRead, value); }
        }

        private int _totalByteInLine;
        /// <summary>
        /// CSV: when positive, each record is read as that many bytes.
        /// </summary>
        public int TotalByteInLine
        {
            get { return _totalByteInLine; }
            set { SetProperty(ref _totalByteInLine, value); }
        }

        private string _jPath;
        /// <summary>
        /// JSON: the path of the array of records in the file.
        /// </summary>
        public string JPath
        {
            get { return _jPath; }
            set { SetProperty(ref _jPath, value); }
        }

        private bool _isFTPSource;
        public bool IsFTPSource
        {
            get { return _isFTPSource; }
            set { SetProperty(ref _isFTPSource, value); }
        }

        private string _ftpAddress;
        public string FTPAddress
        {
            get { return _ftpAddress; }
            set { SetProperty(ref _ftpAddress, value); }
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

        #endregion

        #region API

        private string _apiGetTokenAddress = "";
        public string ApiGetTokenAddress
        {
            get { return _apiGetTokenAddress; }
            set { SetProperty(ref _apiGetTokenAddress, value); }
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

        private bool _hasFormatAPIResponseConverter;
        /// <summary>
        /// The API response is passed through FormatApiResponseDataFunction (C# code) before it is
        /// read.
        /// </summary>
        public bool HasFormatAPIResponseConverter
        {
            get { return _hasFormatAPIResponseConverter; }
            set { SetProperty(ref _hasFormatAPIResponseConverter, value); }
        }

        private string _formatApiResponseDataFunction;
        public string FormatApiResponseDataFunction
        {
            get { return _formatApiResponseDataFunction; }
            set { SetProperty(ref _formatApiResponseDataFunction, value); }
        }

        #endregion

        #region Page state

        /// <summary>
        /// Set to make the mapping page read the source columns again; the mapping clears it.
        /// </summary>
        [JsonIgnore]
        public bool IsForceReloadMapping { get; set; }

        private bool _isVisibleFilter;
        [JsonIgnore]
        public bool IsVisibleFilter
        {
            get { return _isVisibleFilter; }
            set { SetProperty(ref _isVisibleFilter, value); }
        }

        private List<SQLTableAndViewModel> _tableAndViewList = new List<SQLTableAndViewModel>();
        /// <summary>
        /// The roots ("Table", "View", "File" ...) found by the connection test, each holding its
        /// tables.
        /// </summary>
        [JsonIgnore]
        public List<SQLTableAndViewModel> TableAndViewList
        {
            get { return _tableAndViewList; }
            set { SetProperty(ref _tableAndViewList, value ?? new List<SQLTableAndViewModel>()); }
        }

        /// <summary>
        /// Files and databases need a connection (or a forced one) and a chosen table, sheet or
        /// file; an API source needs its URL.
        /// </summary>
        [JsonIgnore]
        public bool IsValidInfomation
        {
            get
            {
                if (ServerType == (int)ServerTypeEnum.API)
                {
                    return !string.IsNullOrWhiteSpace(ServerName);
                }
                return (IsConnected || IsForceConnected) && !string.IsNullOrWhiteSpace(TableName);
            }
        }

        /// <summary>
        /// Called when the wizard enters the source page: tells the wizard again whether it may go on.
        /// </summary>
        public void UpdateWhenEnterPage()
        {
            ValidateChanged();
        }

        /// <summary>
        /// Finds the next table or view whose name holds the text (any case), after the one found
        /// last; from the top again when none follows. Key is the root (Table/View) and Value the
        /// table; a null Key means nothing matched.
        /// </summary>
        public KeyValuePair<SQLTableAndViewModel, SQLTableAndViewModel> SearchTableOrView(string text, SQLTableAndViewModel lastFound)
        {
            string key = (text ?? "").Trim();
            if (key.Length == 0) return default(KeyValuePair<SQLTableAndViewModel, SQLTableAndViewModel>);

            var items = TableAndViewList.SelectMany(root => root.Children.Select(child => new KeyValuePair<SQLTableAndViewModel, SQLTableAndViewModel>(root, child))).ToList();
            int start = lastFound == null ? 0 : items.FindIndex(x => x.Value == lastFound) + 1;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[(start + i) % items.Count];
                if ((item.Value.Name ?? "").IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return item;
                }
            }
            return default(KeyValuePair<SQLTableAndViewModel, SQLTableAndViewModel>);
        }

        #endregion

        #region Copy and compare

        /// <summary>
        /// Copies every saved setting (and the time zone); the header list is copied item by item.
        /// </summary>
        public void CopyFrom(SQLConnectionModelUI src)
        {
            ServerType = src.ServerType;
            ServerName = src.ServerName;
            BkServerName = src.BkServerName;
            DatabaseName = src.DatabaseName;
            TableName = src.TableName;
            NaturalTableName = src.NaturalTableName;
            ForceTableName = src.ForceTableName;
            IsTable = src.IsTable;
            ServiceName = src.ServiceName;
            EnableAccount = src.EnableAccount;
            UserName = src.UserName;
            PassWord = src.PassWord;
            IsConnected = src.IsConnected;
            IsForceConnected = src.IsForceConnected;
            SQLServerTimeZone = src.SQLServerTimeZone;
            LimitedData = src.LimitedData;
            IsFolderSync = src.IsFolderSync;
            SortFileBy = src.SortFileBy;
            SyncFolderLevel = src.SyncFolderLevel;
            EqualsFileName = src.EqualsFileName;
            EnableFilterFileName = src.EnableFilterFileName;
            FilterName = src.FilterName;
            FileEncoding = src.FileEncoding;
            Delimiter = src.Delimiter;
            StartRowIndex = src.StartRowIndex;
            EndRowIndex = src.EndRowIndex;
            TotalColumn = src.TotalColumn;
            NoFileHeader = src.NoFileHeader;
            AllowQuote = src.AllowQuote;
            AutoFindColumn = src.AutoFindColumn;
            UseOleDB = src.UseOleDB;
            FastRead = src.FastRead;
            TotalByteInLine = src.TotalByteInLine;
            JPath = src.JPath;
            IsFTPSource = src.IsFTPSource;
            FTPAddress = src.FTPAddress;
            FTPUserName = src.FTPUserName;
            FTPPassWord = src.FTPPassWord;
            ApiGetTokenAddress = src.ApiGetTokenAddress;
            ApiUserNameField = src.ApiUserNameField;
            ApiPasswordField = src.ApiPasswordField;
            CustomApiHeaderList = src.CustomApiHeaderList == null ? null : new ObservableCollection<CustomApiHeaderModel>(src.CustomApiHeaderList.Select(x => x.Clone()));
            HasFormatAPIResponseConverter = src.HasFormatAPIResponseConverter;
            FormatApiResponseDataFunction = src.FormatApiResponseDataFunction;
        }

        /// <summary>
        /// A detached copy (no callback) of the saved settings, kept to see later what changed.
        /// </summary>
        public SQLConnectionModelUI Clone()
        {
            var clone = new SQLConnectionModelUI(null);
            clone.CopyFrom(this);
            return clone;
        }

        /// <summary>
        /// The server details another query's corrected connection brings along; the table stays.
        /// </summary>
        public void CopyServerInfo(SQLConnectionModelUI src)
        {
            CopyConnection(src);
            IsConnected = true;
        }

        /// <summary>
        /// Changing a connection shared by several queries: only where the data is read from
        /// changes, each query keeps its own table, request body and read settings.
        /// </summary>
        public void CopyFromForChangeMultiConnection(SQLConnectionModelUI src)
        {
            CopyConnection(src);
        }

        private void CopyConnection(SQLConnectionModelUI src)
        {
            ServerName = src.ServerName;
            DatabaseName = src.DatabaseName;
            if (ServerType != (int)ServerTypeEnum.API) ServiceName = src.ServiceName;
            EnableAccount = src.EnableAccount;
            UserName = src.UserName;
            PassWord = src.PassWord;
            IsFTPSource = src.IsFTPSource;
            FTPAddress = src.FTPAddress;
            FTPUserName = src.FTPUserName;
            FTPPassWord = src.FTPPassWord;
            ApiGetTokenAddress = src.ApiGetTokenAddress;
            ApiUserNameField = src.ApiUserNameField;
            ApiPasswordField = src.ApiPasswordField;
            SQLServerTimeZone = src.SQLServerTimeZone ?? SQLServerTimeZone;
        }

        /// <summary>
        /// True when src reads different data: another server, table or file, or other settings
        /// the columns are read with.
        /// </summary>
        public bool IsChange(SQLConnectionModelUI src)
        {
            bool sameHeaders = (CustomApiHeaderList == null || CustomApiHeaderList.Count == 0)
                ? (src.CustomApiHeaderList == null || src.CustomApiHeaderList.Count == 0)
                : src.CustomApiHeaderList != null && src.CustomApiHeaderList.Count == CustomApiHeaderList.Count
                    && !CustomApiHeaderList.Where((x, i) => x.IsChanged(src.CustomApiHeaderList[i])).Any();
            return !(ServerType == src.ServerType
                && ServerName == src.ServerName
                && DatabaseName == src.DatabaseName
                && TableName == src.TableName
                && NaturalTableName == src.NaturalTableName
                && ServiceName == src.ServiceName
                && EnableAccount == src.EnableAccount
                && UserName == src.UserName
                && PassWord == src.PassWord
                && FileEncoding == src.FileEncoding
                && Delimiter == src.Delimiter
                && StartRowIndex == src.StartRowIndex
                && TotalColumn == src.TotalColumn
                && NoFileHeader == src.NoFileHeader
                && UseOleDB == src.UseOleDB
                && JPath == src.JPath
                && SortFileBy == src.SortFileBy
                && IsFTPSource == src.IsFTPSource
                && FTPAddress == src.FTPAddress
                && ApiGetTokenAddress == src.ApiGetTokenAddress
                && ApiUserNameField == src.ApiUserNameField
                && ApiPasswordField == src.ApiPasswordField
                && HasFormatAPIResponseConverter == src.HasFormatAPIResponseConverter
                && FormatApiResponseDataFunction == src.FormatApiResponseDataFunction
                && sameHeaders);
        }

        /// <summary>
        /// The same table on the same server and database.
        /// </summary>
        public bool IsEqual(SQLConnectionModelUI src)
        {
            return src != null
                && ServerType == src.ServerType
                && ServerName == src.ServerName
                && DatabaseName == src.DatabaseName
                && TableName == src.TableName;
        }

        /// <summary>
        /// A sub query whose rows come with the main query's own SELECT: the same table of the same
        /// SQL Server, MySQL or Oracle database.
        /// </summary>
        public bool IsEqualMainSubQuery(SQLConnectionModelUI sub)
        {
            return (ServerType == (int)ServerTypeEnum.SQLServer || ServerType == (int)ServerTypeEnum.MySQL || ServerType == (int)ServerTypeEnum.Oracle)
                && IsEqual(sub);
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

        #region SQL

        /// <summary>
        /// The column quoted for this source: `name` on MySQL, [name] on SQL Server, as it is on
        /// Oracle.
        /// </summary>
        public string GetSyntaxColumnName(string columnName)
        {
            return GetSyntaxColumnName(columnName, ServerType != (int)ServerTypeEnum.Oracle);
        }

        /// <summary>
        /// isQuote false (Oracle) leaves the name as it is.
        /// </summary>
        public string GetSyntaxColumnName(string columnName, bool isQuote)
        {
            if (!isQuote) return columnName;
            return ServerType == (int)ServerTypeEnum.MySQL ? "`" + columnName + "`" : "[" + columnName + "]";
        }

        /// <summary>
        /// The column prefixed with its table, e.g. [dbo].[Orders].[Id].
        /// </summary>
        public string GetSyntaxColumnName(string columnName, string tableName, bool isQuote)
        {
            return tableName + "." + GetSyntaxColumnName(columnName, isQuote);
        }

        /// <summary>
        /// The expression of a column written as "expression AS name" (a joined column), for use in
        /// WHERE and ORDER BY; a name without AS is returned as it is.
        /// </summary>
        public string GetASColumnName(string columnName)
        {
            int index = columnName.LastIndexOf(" AS ", StringComparison.OrdinalIgnoreCase);
            return index < 0 ? columnName : columnName.Substring(0, index).Trim();
        }

        #endregion

        #region FTP

        /// <summary>
        /// The local file to read the columns from: DatabaseName, or for an FTP source a fresh
        /// download of it into a folder of its own under the temp folder.
        /// </summary>
        public string GetFileReadPath()
        {
            if (!IsFTPSource) return DatabaseName;

            string url;
            if (Uri.TryCreate(DatabaseName, UriKind.Absolute, out var absoluteUri) && absoluteUri.Scheme.Equals(Uri.UriSchemeFtp, StringComparison.OrdinalIgnoreCase))
            {
                url = absoluteUri.AbsoluteUri;
            }
            else
            {
                string root = (FTPAddress ?? "").Trim();
                if (!root.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase)) root = "ftp://" + root;
                var parts = (DatabaseName ?? "").Replace('\\', '/').Trim('/').Split('/');
                url = root.TrimEnd('/') + "/" + string.Join("/", parts.Select(x => Uri.EscapeDataString(Uri.UnescapeDataString(x))));
            }

            string folder = Path.Combine(Path.GetTempPath(), "ObdeNix.CrossSync", "FtpSource", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string fileName = Path.GetFileName(Uri.UnescapeDataString(new Uri(url).AbsolutePath));
            string localPath = Path.Combine(folder, string.IsNullOrWhiteSpace(fileName) ? "source" : fileName);

            var request = (FtpWebRequest)WebRequest.Create(url);
            if (!string.IsNullOrWhiteSpace(FTPUserName) || !string.IsNullOrWhiteSpace(FTPPassWord))
                request.Credentials = new NetworkCredential(FTPUserName ?? "", FTPPassWord ?? "");
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            request.UseBinary = true;
            request.UsePassive = true;
            request.KeepAlive = false;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            using (var response = (FtpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var file = new FileStream(localPath, FileMode.Create, FileAccess.Write))
            {
                stream.CopyTo(file);
            }
            return localPath;
        }

        #endregion
    }
}
