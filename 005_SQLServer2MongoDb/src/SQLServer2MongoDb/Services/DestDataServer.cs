using MySql.Data.MySqlClient;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace SQLServer2MongoDb.Services
{
    /// <summary>
    /// The destination of one run, opened once: the MongoDB collection, or the SQL Server / MySQL
    /// connection (one for each saving thread) with the target table's not-null, identity and
    /// date-time-zone columns, or the export file; plus the key field the rows are matched on. A
    /// MongoDB source's collection is opened too (scripts read it).
    /// </summary>
    public class DestDataServer
    {
        public QueryViewModel _query;
        public MongoDbCollection _mongoDbCollection;
        public MongoDbCollection _srcMongoDbConnection;
        /// <summary>
        /// The SQL Server / MySQL connection of the calling thread: with IsMultiThread each thread
        /// saving rows opens its own, as one connection runs one command at a time.
        /// </summary>
        public SqlConnection _sqlConnection => _sqlConnections?.Value;
        public MySqlConnection _mysqlConnection => _mysqlConnections?.Value;
        ThreadLocal<SqlConnection> _sqlConnections;
        ThreadLocal<MySqlConnection> _mysqlConnections;

        /// <summary>
        /// The destination field rows are found by: the first key field chosen on the Insert &
        /// Update page.
        /// </summary>
        public string KeyColumn;
        /// <summary>
        /// The key value of the row being saved, when it is not among the row's mapped fields.
        /// </summary>
        public object KeyValue;
        /// <summary>
        /// Set by a run that saves rows on several threads.
        /// </summary>
        public bool IsMultiThread;
        public HashSet<string> NotNullColumns = new HashSet<string>();
        public HashSet<string> IdentityColumns = new HashSet<string>();
        public HashSet<string> DateTimeZoneColumns = new HashSet<string>();
        /// <summary>
        /// Rows waiting to be written to the export file (CSV, Excel, JSON destinations).
        /// </summary>
        public List<Dictionary<string, object>> ExportDataValues = new List<Dictionary<string, object>>();
        public string ExportFilePath;

        public DestDataServer(QueryViewModel query)
        {
            _query = query;
            var dest = query.MongoDBConnectionInfo;
            if (query.InsertAndUpdateInfo.KeyColumnSelecteds != null && query.InsertAndUpdateInfo.KeyColumnSelecteds.Count > 0)
            {
                KeyColumn = query.InsertAndUpdateInfo.KeyColumnSelecteds[0].Text;
            }
            if (query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB)
            {
                _srcMongoDbConnection = MongoDbHelper.ConnectMongoDb(query.SQLConnectionInfo, query).GetCollection(query.SQLConnectionInfo.TableName);
            }
            switch (dest.ServerType)
            {
                case (int)ServerTypeEnum.MongoDB:
                    _mongoDbCollection = MongoDbHelper.ConnectMongoDb(dest, query).GetCollection(dest.CollectionName);
                    break;
                case (int)ServerTypeEnum.SQLServer:
                    _sqlConnections = new ThreadLocal<SqlConnection>(() => SQLServerHelper.ConnectToDb(dest), true);
                    ReadColumns(SQLServerHelper.GetDataTable(null, _sqlConnection,
                        @"SELECT COLUMN_NAME, IS_NULLABLE, DATA_TYPE, COLUMNPROPERTY(OBJECT_ID(TABLE_SCHEMA + '.' + TABLE_NAME), COLUMN_NAME, 'IsIdentity') AS IS_IDENTITY
                        FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @table AND TABLE_CATALOG = @catalog",
                        new Dictionary<string, object> { { "@table", dest.GetSQLTableName() }, { "@catalog", dest.DatabaseName } }),
                        x => x["IS_IDENTITY"].ToString() == "1", "datetimeoffset");
                    break;
                case (int)ServerTypeEnum.MySQL:
                    _mysqlConnections = new ThreadLocal<MySqlConnection>(() => MySQLHelper.ConnectToDb(dest), true);
                    ReadColumns(MySQLHelper.GetDataTable(null, _mysqlConnection,
                        @"SELECT COLUMN_NAME, IS_NULLABLE, DATA_TYPE, EXTRA FROM information_schema.columns WHERE TABLE_NAME = @table AND TABLE_SCHEMA = @schema",
                        new Dictionary<string, object> { { "@table", dest.CollectionName }, { "@schema", dest.DatabaseName } }),
                        x => x["EXTRA"].ToString().IndexOf("auto_increment", StringComparison.OrdinalIgnoreCase) >= 0, "timestamp");
                    break;
                case (int)ServerTypeEnum.CSV:
                case (int)ServerTypeEnum.Excel:
                case (int)ServerTypeEnum.JSON:
                    string format = string.IsNullOrEmpty(dest.CollectionName) ? "*.csv" : dest.CollectionName;
                    ExportFilePath = CSVHelper.GetExportFilePath(dest.CreateExportPath(), dest.GetExportFileName(), format);
                    break;
            }
        }

        /// <summary>
        /// Closes the connections every thread opened.
        /// </summary>
        public void Close()
        {
            if (_sqlConnections != null) foreach (var conn in _sqlConnections.Values) conn.Close();
            if (_mysqlConnections != null) foreach (var conn in _mysqlConnections.Values) conn.Close();
        }

        void ReadColumns(DataTable columns, Func<DataRow, bool> isIdentity, string dateTimeZoneType)
        {
            foreach (DataRow row in columns.Rows)
            {
                string name = row["COLUMN_NAME"].ToString();
                if (row["IS_NULLABLE"].ToString().Equals("NO", StringComparison.OrdinalIgnoreCase)) NotNullColumns.Add(name);
                if (isIdentity(row)) IdentityColumns.Add(name);
                if (row["DATA_TYPE"].ToString().Equals(dateTimeZoneType, StringComparison.OrdinalIgnoreCase)) DateTimeZoneColumns.Add(name);
            }
        }

        /// <summary>
        /// Sends a written export file where the destination says: to its FTP folder, or to another
        /// CrossSync's HTTP API (/upload), into the output folder (ConnectionString) chosen in the
        /// folder dialog (CustomNetFolderBrowserDialog) with the FTP/API account. Returns where the
        /// file went, or null when it stays on this computer.
        /// </summary>
        public static string SendFileToNet(QueryViewModel query, string filePath)
        {
            var dest = query.MongoDBConnectionInfo;
            string fileName = Path.GetFileName(filePath);
            string folder = dest.ConnectionString ?? "";
            if (dest.ExportLocation == (int)ExportLocationTypeEnum.SaveToFTP)
            {
                // A bare host, as the dialog takes it.
                string address = dest.APIAddress.StartsWith("ftp://") ? dest.APIAddress : "ftp://" + dest.APIAddress;
                folder = folder.Replace("\\", "/").Trim('/');
                string url = address.TrimEnd('/') + "/" + (folder.Length > 0 ? folder + "/" : "") + fileName;
                var request = (FtpWebRequest)WebRequest.Create(url);
                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.Credentials = new NetworkCredential(dest.FTPUserName, dest.FTPPassWord);
                using (var stream = request.GetRequestStream())
                {
                    byte[] data = File.ReadAllBytes(filePath);
                    stream.Write(data, 0, data.Length);
                }
                using (request.GetResponse()) { }
                return url;
            }
            if (dest.ExportLocation == (int)ExportLocationTypeEnum.UploadToAPI)
            {
                // /upload (Route.ParseFiles) reads an unquoted boundary and quoted part names, and
                // answers the path it saved to, or {"success":false,...}.
                string boundary = Guid.NewGuid().ToString("N");
                using (var client = new HttpClient())
                using (var form = new MultipartFormDataContent(boundary))
                {
                    form.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + boundary);
                    Action<HttpContent, string> add = (content, name) =>
                    {
                        content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"" + name + "\"" };
                        form.Add(content);
                    };
                    add(new StringContent("UPLOAD"), "action");
                    add(new StringContent(dest.FTPUserName ?? ""), "username");
                    add(new StringContent(dest.FTPPassWord ?? ""), "password");
                    add(new StringContent(folder.Replace("\\", "--~-~--~").Replace("/", "--~-~--~")), "outputFolder");
                    add(new StringContent(Path.GetFileNameWithoutExtension(fileName)), "fileName");
                    add(new StringContent(Path.GetExtension(fileName).TrimStart('.')), "fileExt");
                    add(new ByteArrayContent(File.ReadAllBytes(filePath)), "file");
                    var response = client.PostAsync(dest.APIAddress, form).Result;
                    response.EnsureSuccessStatusCode();
                    string savedPath = response.Content.ReadAsStringAsync().Result;
                    if (savedPath.StartsWith("{")) throw new Exception(savedPath);
                    return savedPath;
                }
            }
            return null;
        }
    }
}
