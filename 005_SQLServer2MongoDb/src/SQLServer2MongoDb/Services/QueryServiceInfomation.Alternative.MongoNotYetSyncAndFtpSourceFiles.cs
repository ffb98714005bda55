using Google.Apis.Auth.OAuth2;
using Microsoft.Win32;
using MongoDB.Bson;
using MongoDB.Driver;
using MySql.Data.MySqlClient;
using ObdeNix.CrossSync.Models;
using Oracle.DataAccess.Client;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        #region Sync MongoDB

        private List<RowInfo> GetMongoDbDataNotYetSync(CustomQueryFilter customFilter, MemoryOptimizationCallback callBack)
        {
            object lockCs = new object();

            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.LastOrderValue == null)
            {
                _query.LastOrderValue = _query.InsertAndUpdateInfo.GetStartOrderValue();
            }
            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.InsertAndUpdateInfo.OrderColumnSelected == null)
            {
                _getSyncDataFailed = true;
                _query.AddLog(LogItem.Error("Order column is null"));
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr)
                {
                    this.HandleTriggerCatchErr(new Exception("Order column is null"), "GET_SYNC_DATA", null);
                }
                else if (_hasTriggerCatchDataErr)
                {
                    this.HandleTriggerCatchDataErr(new Exception("Order column is null"), "GET_SYNC_DATA", null);
                }
                return null;
            }
            MongoDb mongoDB = null;
            try
            {
                GetCustomOrderColumn();
                GetSelectColumn();

                string filterColumn = null;
                string filterValue = "";
                string orderValue = null;

                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn)
                {
                    if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn)
                    {
                        if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsMongoIntegerField)
                        {
                            int nVal = Util.Util.ParseInt(_query.LastOrderValue.ToString());
                            if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                            {
                                if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
                                {
                                    filterValue = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gte: {nVal}}}";
                                }
                                else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
                                {
                                    filterValue = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gt: {nVal}}}";
                                }
                                else
                                {
                                    filterValue = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$eq: {nVal}}}";
                                }
                            }
                            filterColumn = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                            orderValue = nVal.ToString();
                        }
                        else
                        {
                            if (_query.LastOrderValue.GetType() == typeof(DateTime))
                            {
                                DateTime dtValue;
                                if (!_query.InsertAndUpdateInfo.IsCurrentDate)
                                {
                                    dtValue = ((DateTime)_query.LastOrderValue).ToUniversalTime();
                                }
                                else
                                {
                                    dtValue = DateTime.Now.Date.ToUniversalTime();
                                }

                                if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                                {
                                    if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
                                    {
                                        filterValue = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gte: new Date('{dtValue.ToString("o")}')}}";
                                    }
                                    else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
                                    {
                                        filterValue = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gt: new Date('{dtValue.ToString("o")}')}}";
                                    }
                                    else
                                    {
                                        filterValue = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$eq: new Date('{dtValue.ToString("o")}')}}";
                                    }
                                }
                                orderValue = dtValue.ToString("o");
                            }
                            else
                            {
                                string s_Val = _query.LastOrderValue.ToString();
                                if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                                {
                                    string escapedVal = s_Val.Replace("\\", "\\\\").Replace("'", "\\'");
                                    filterValue = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$eq: '{escapedVal}'}}";
                                }
                                orderValue = s_Val;
                            }
                            filterColumn = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                        }
                    }
                    else
                    {
                        if (_query.LastOrderValue.GetType() == typeof(DateTime))
                        {
                            DateTime dtValue;
                            if (!_query.InsertAndUpdateInfo.IsCurrentDate)
                            {
                                if (!_query.InsertAndUpdateInfo.IsOrderByStartDay)
                                {
                                    dtValue = (DateTime)_query.LastOrderValue;
                                }
                                else
                                {
                                    dtValue = ((DateTime)_query.LastOrderValue).Date.ToUniversalTime();
                                }
                                dtValue = dtValue.ToUniversalTime();
                            }
                            else
                            {
                                dtValue = DateTime.Now.Date.ToUniversalTime();
                            }

                            if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                            {
                                if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
                                {
                                    filterValue = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gte: new Date('{dtValue.ToString("o")}')}}";
                                }
                                else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
                                {
                                    filterValue = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gt: new Date('{dtValue.ToString("o")}')}}";
                                }
                                else
                                {
                                    filterValue = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$eq: new Date('{dtValue.ToString("o")}')}}";
                                }
                            }
                            filterColumn = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                            orderValue = dtValue.ToString("o");
                        }
                        else
                        {
                            if (decimal.TryParse(Convert.ToString(_query.LastOrderValue, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal n_Num))
                            {
                                string n_Val = n_Num.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                                {
                                    if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
                                    {
                                        filterValue = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gte: {n_Val}}}";
                                    }
                                    else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
                                    {
                                        filterValue = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gt: {n_Val}}}";
                                    }
                                    else
                                    {
                                        filterValue = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$eq: {n_Val}}}";
                                    }
                                }
                                filterColumn = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                                orderValue = n_Val.ToString();
                            }
                        }
                    }
                }
                if (filterColumn != null && !_query.InsertAndUpdateInfo.AutoAddToQuery)
                {
                    filterColumn = null;
                }
                if (!_query.InsertAndUpdateInfo.AutoAddToQuery && orderValue != null)
                {
                    filterValue = "[orderValue]";
                }

                //Custom query
                string customWhereQuery = _query.InsertAndUpdateInfo.CustomWhereQuery;
                if (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomQuery))
                {
                    customWhereQuery = customFilter.CustomQuery;
                }
                if (!string.IsNullOrEmpty(customWhereQuery))
                {
                    string newQuery = customWhereQuery.Trim();
                    if (filterValue.Length > 0)
                    {
                        if (newQuery.Contains("[orderValue]"))
                        {
                            if (orderValue != null)
                            {
                                newQuery = newQuery.Replace("[orderValue]", orderValue);
                                filterValue = newQuery;
                            }
                        }
                        else if (_query.InsertAndUpdateInfo.AutoAddToQuery && newQuery.Contains("$match"))
                        {
                            int retVal = newQuery.IndexOf("$match") + "$match".Length;
                            int brackets = 0;
                            for (int i = retVal; i < newQuery.Length; i++)
                            {
                                if (newQuery[i] == '{')
                                {
                                    brackets++;
                                }
                                else if (newQuery[i] == '}')
                                {
                                    brackets--;
                                    if (brackets == 0)
                                    {
                                        newQuery = newQuery.Insert(i, ", " + filterValue);
                                        filterValue = newQuery;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (_query.InsertAndUpdateInfo.AutoAddToQuery && newQuery.EndsWith("}"))
                        {
                            newQuery = newQuery.Substring(0, newQuery.Length - 1);
                            newQuery = newQuery + ", " + filterValue;
                            filterValue = newQuery + "}";
                        }
                        else if (_query.InsertAndUpdateInfo.AutoAddToQuery && newQuery.EndsWith("]"))
                        {
                            newQuery = newQuery.Substring(0, newQuery.Length - 1);
                            newQuery = newQuery + ", {" + filterValue + "}";
                            filterValue = newQuery + "]";
                        }
                        else if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                        {
                            throw new Exception("Error custom query: " + newQuery);
                        }
                        else
                        {
                            filterValue = newQuery;
                        }
                    }
                    else
                    {
                        filterValue = newQuery;
                    }
                }
                else if (_query.InsertAndUpdateInfo.AutoAddToQuery && filterValue.Length > 0)
                {
                    filterValue = "{" + filterValue + "}";
                }
                else
                {
                    filterValue = "";
                }
                filterValue = FormatCustomQueryFilter(filterValue);

                if (_isNeedGetTriggerData && _triggerData == null)
                {
                    _triggerData = new ExecTriggerData();
                }

                if (filterValue.Length > 0)
                {
                    _query.AddLog(LogItem.Info("Execute command: " + filterValue));
                }
                mongoDB = MongoDbHelper.ConnectMongoDb(_query.SQLConnectionInfo, _query);
                MongoDbCollection collectionMongo = mongoDB.GetCollection(_query.SQLConnectionInfo.TableName);
                List<BsonDocument> recordList = collectionMongo.FindAll(this, filterValue.Length > 0 ? filterValue : null, filterColumn);
                if (!_isRunning)
                {
                    return new List<RowInfo>();
                }
                int rowIndex = 1, totalRows = recordList.Count;
                List<RowInfo> rowInfos = new List<RowInfo>();
                List<Task> tasks = new List<Task>();

                if (_columnDataManager != null)
                {
                    ReleaseColumnDataObj();
                }
                _columnDataManager = new ColumnDataManager(_query, selectColumnNames);

                if (callBack != null)
                {
                    if (!callBack.beforeSync(true, totalRows > 0))
                    {
                        return null;
                    }
                    foreach (BsonDocument record in recordList)
                    {
                        RowInfo rowInfo = RowInfoHelper.Create(record, _query, rowIndex, _columnDataManager);
                        if (rowInfo != null)
                        {
                            rowInfo._RowId = (uint)(rowIndex - 1);
                            _query.UpdateQueryStatusText($"Syncing item {rowIndex}...");

                            callBack.syncItem(rowInfo);
                            rowIndex++;
                            ReleaseRowInfo(rowInfo);
                            rowInfo = null;
                        }
                        if (!_isRunning)
                        {
                            break;
                        }
                    }
                    callBack.afterSync(rowIndex - 1);
                    return null;
                }
                else
                {
                    int numThread = 10;
                    int rowsPerThread = totalRows / numThread;
                    for (int i = 0; i < numThread; i++)
                    {
                        int startIndex = i * rowsPerThread;
                        int endIndex = i == (numThread - 1) ? totalRows : startIndex + rowsPerThread;
                        tasks.Add(Task.Run(() =>
                        {
                            bool show = startIndex == 0;
                            for (int j = startIndex; j < endIndex; j++)
                            {
                                if (!_isRunning)
                                {
                                    break;
                                }
                                BsonDocument record = null;
                                lock (lockCs)
                                {
                                    record = recordList[j];
                                }
                                RowInfo rowInfo = RowInfoHelper.Create(record, _query, rowIndex, _columnDataManager);

                                if (rowInfo != null)
                                {
                                    rowInfo._RowId = (uint)j;
                                    lock (lockCs)
                                    {
                                        rowInfos.Add(rowInfo);
                                        rowIndex++;
                                    }
                                }
                                if (show)
                                {
                                    _query.UpdateQueryStatusText($"Parse data {rowIndex}/{totalRows}...");
                                }
                            }
                        }));
                    }
                    Task.WhenAll(tasks).Wait();

                    if (rowInfos == null || rowInfos.Count == 0)
                    {
                        return null;
                    }

                    rowInfos = rowInfos.OrderBy(x => x._RowId).ToList();
                    Parallel.ForEach(rowInfos, x =>
                    {
                        x._RowId = 0;
                        return;
                    });
                    rowInfos = GroupSqlRowData(rowInfos, -1, this, false, null);
                    if (rowInfos == null)
                    {
                        return null;
                    }
                    return rowInfos;
                }
            }
            catch (Exception ex)
            {
                _getSyncDataFailed = true;
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr)
                {
                    this.HandleTriggerCatchErr(ex, "GET_SYNC_DATA", null);
                }
                else if (_hasTriggerCatchDataErr)
                {
                    this.HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA", null);
                }
                throw ex;
            }
            finally
            {
                if (mongoDB != null)
                {
                    mongoDB.CloseForce();
                }
            }
        }
        #endregion
        #region "file helper - csv"
        private string AppendCustomWhereQuery(string query, string customWhereQuery, bool hasJoin = false)
        {
            int lastIndexWhere = query.LastIndexOf(" WHERE ");
            if (lastIndexWhere == -1)
            {
                query = query + " " + customWhereQuery;
            }
            else
            {
                lastIndexWhere = lastIndexWhere + 7;
                if (lastIndexWhere < query.Length)
                {
                    if (hasJoin)
                    {
                        int indexGroupBy = customWhereQuery.ToUpper().LastIndexOf("WHERE ");
                        if (indexGroupBy == -1)
                        {
                            query = query.Insert(lastIndexWhere - 7, customWhereQuery);
                        }
                        else
                        {
                            string joinStr = customWhereQuery.Substring(0, indexGroupBy);
                            string whereStr = customWhereQuery.Substring(indexGroupBy + 6)
                                .Trim();

                            query = query.Insert(lastIndexWhere - 7, joinStr);

                            lastIndexWhere = query.LastIndexOf(" WHERE ") + 7;
                            if (whereStr.ToUpper().StartsWith("OR "))
                            {
                                int indexOrder = query.IndexOf("ORDER BY", lastIndexWhere);
                                if (indexOrder == -1)
                                {
                                    query = query + " " + whereStr;
                                }
                                else
                                {
                                    query = query.Insert(indexOrder - 1, " " + whereStr);
                                }
                            }
                            else
                            {
                                query = query.Insert(lastIndexWhere, whereStr + " AND ");
                            }
                        }
                    }
                    else
                    {
                        if (customWhereQuery.ToUpper().Contains("WHERE "))
                        {
                            query = query.Insert(lastIndexWhere, System.Text.RegularExpressions.Regex.Replace(customWhereQuery, "WHERE ", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase) + " AND ");
                        }
                        else if (customWhereQuery.ToUpper().StartsWith("OR "))
                        {
                            int indexOrder = query.IndexOf("ORDER BY", lastIndexWhere);
                            if (indexOrder == -1)
                            {
                                query = query + " " + customWhereQuery;
                            }
                            else
                            {
                                query = query.Insert(indexOrder - 1, " " + customWhereQuery);
                            }
                        }
                        else
                        {
                            if (customWhereQuery.ToUpper().StartsWith("AND "))
                            {
                                customWhereQuery = customWhereQuery.Substring(4);
                            }
                            query = query.Insert(lastIndexWhere, customWhereQuery + " AND ");
                        }
                    }
                }
            }
            return query;
        }

        private string FormatCustomQueryFilter(string query)
        {
            query = query.Replace("[now]", DateTime.Now.ToUniversalTime().ToString("o"));
            query = query.Replace("[fromDate]", DateTime.Now.Date.ToUniversalTime().ToString("o"));
            query = query.Replace("[toDate]", DateTime.Now.Date.AddDays(1).AddSeconds(-1).ToUniversalTime().ToString("o"));
            return query;
        }

        private string[] GetAllSourceFilesOnFolder(CustomQueryFilter customFilter, int serverType, out string folderPath)
        {
            if (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.File))
            {
                folderPath = customFilter.Dir;
                return customFilter.File.Split(',');
            }
            string path = customFilter != null && customFilter.Dir != null ? customFilter.Dir : _query.SQLConnectionInfo.DatabaseName;
            if (_query.SQLConnectionInfo.IsFTPSource)
            {
                return GetAllFtpSourceFiles(path, serverType, out folderPath);
            }
            if (serverType == (int)ServerType.ExcelFile)
            {
                return ExcelHelper.GetAllFileOnFolder(path, _query.SQLConnectionInfo.SortFileBy, _query.SQLConnectionInfo.SyncFolderLevel, _query.SQLConnectionInfo.EqualsFileName, _query.SQLConnectionInfo.EnableFilterFileName, _query.SQLConnectionInfo.FilterName, out folderPath);
            }
            if (serverType == (int)ServerType.JsonFile)
            {
                return JsonHelper.GetAllFileOnFolder(path, _query.SQLConnectionInfo.SortFileBy, _query.SQLConnectionInfo.SyncFolderLevel, _query.SQLConnectionInfo.EqualsFileName, _query.SQLConnectionInfo.EnableFilterFileName, _query.SQLConnectionInfo.FilterName, out folderPath);
            }
            return CSVHelper.GetAllFileOnFolder(path, _query.SQLConnectionInfo.SortFileBy, _query.SQLConnectionInfo.SyncFolderLevel, _query.SQLConnectionInfo.EqualsFileName, _query.SQLConnectionInfo.EnableFilterFileName, _query.SQLConnectionInfo.FilterName, out folderPath);
        }

        private string[] GetAllFtpSourceFiles(string rootFilePath, int serverType, out string folderPath)
        {
            string folderRemotePath = GetFtpSourceRemotePath(rootFilePath);
            string remoteFolder = GetFtpSourceParentPath(folderRemotePath);
            int folderLevel = _query.SQLConnectionInfo.SyncFolderLevel;
            if (folderLevel == 0)
            {
                folderLevel = 1;
            }
            for (int i = 2; i <= folderLevel; i++)
            {
                remoteFolder = GetFtpSourceParentPath(remoteFolder);
            }
            folderPath = BuildFtpSourceUrl(remoteFolder);

            List<FtpSourceFileInfo> files = new List<FtpSourceFileInfo>();
            GetFtpSourceFiles(remoteFolder, _query.SQLConnectionInfo.SyncFolderLevel > 0, files, new HashSet<string>(StringComparer.OrdinalIgnoreCase));

            string selectedFileName = GetFtpSourceFileName(folderRemotePath);
            IEnumerable<FtpSourceFileInfo> filtered = files;
            if (_query.SQLConnectionInfo.EqualsFileName)
            {
                filtered = filtered.Where(x => x.Name.Equals(selectedFileName, StringComparison.OrdinalIgnoreCase) && IsSupportedFtpSourceFile(x.Name, serverType));
            }
            else if (_query.SQLConnectionInfo.EnableFilterFileName)
            {
                string filterSource = (_query.SQLConnectionInfo.FilterName ?? string.Empty).Trim();
                string fileFilter = CSVHelper.GetFormattedFilterFileName(filterSource);
                string[] filters = fileFilter.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                filtered = filtered.Where(x => MatchesFtpSourceFilter(x.Name, filters));
            }
            else
            {
                filtered = filtered.Where(x => IsSupportedFtpSourceFile(x.Name, serverType));
            }

            List<FtpSourceFileInfo> result = filtered.ToList();
            if (_query.SQLConnectionInfo.SortFileBy == (int)FolderCondition.Name)
            {
                string[] arr = result.Select(x => x.Url).ToArray();
                Array.Sort(arr, new MyComparer());
                return arr;
            }

            foreach (FtpSourceFileInfo file in result)
            {
                file.ModifiedTime = GetFtpSourceModifiedTime(file.Url);
            }
            return result.OrderBy(x => x.ModifiedTime).ThenBy(x => x.Url).Select(x => x.Url).ToArray();
        }

        private void GetFtpSourceFiles(string remoteFolder, bool recursive, List<FtpSourceFileInfo> files, HashSet<string> visitedFolders)
        {
            string normalizedFolder = (remoteFolder ?? string.Empty).Trim('/');
            if (!visitedFolders.Add(normalizedFolder))
            {
                return;
            }

            List<string> childFolders = new List<string>();
            FtpWebRequest request = CreateFtpSourceRequest(BuildFtpSourceUrl(normalizedFolder), WebRequestMethods.Ftp.ListDirectoryDetails);
            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (!TryParseFtpSourceListItem(line, out bool isDirectory, out string name) || name == "." || name == "..")
                    {
                        continue;
                    }

                    string childPath = CombineFtpSourcePath(normalizedFolder, name);
                    if (isDirectory)
                    {
                        if (recursive)
                        {
                            childFolders.Add(childPath);
                        }
                        continue;
                    }

                    files.Add(new FtpSourceFileInfo()
                    {
                        Name = name,
                        Url = BuildFtpSourceUrl(childPath)
                    });
                }
            }

            foreach (string childFolder in childFolders)
            {
                GetFtpSourceFiles(childFolder, true, files, visitedFolders);
            }
        }

        private static bool TryParseFtpSourceListItem(string line, out bool isDirectory, out string name)
        {
            isDirectory = false;
            name = null;

            // Unix-style listing: drwxr-xr-x 2 user group 4096 Jan 01 12:00 folder
            System.Text.RegularExpressions.Match unixMatch = System.Text.RegularExpressions.Regex.Match(
                line,
                @"^(?<type>[d-])[rwxstST-]{9}\s+\d+\s+\S+\s+\S+\s+\d+\s+\S+\s+\d+\s+(?:\d{1,2}:\d{2}|\d{4})\s+(?<name>.+)$");
            if (unixMatch.Success)
            {
                isDirectory = unixMatch.Groups["type"].Value == "d";
                name = unixMatch.Groups["name"].Value;
                return true;
            }

            // Windows DOS-style listing: 01-01-24  10:00AM <DIR> folder
            System.Text.RegularExpressions.Match windowsMatch = System.Text.RegularExpressions.Regex.Match(
                line,
                @"^\s*\d{2}-\d{2}-\d{2,4}\s+\d{1,2}:\d{2}(?:AM|PM)\s+(?<type><DIR>|\d+)\s+(?<name>.+)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!windowsMatch.Success)
            {
                return false;
            }
            isDirectory = windowsMatch.Groups["type"].Value.Equals("<DIR>", StringComparison.OrdinalIgnoreCase);
            name = windowsMatch.Groups["name"].Value;
            return true;
        }

        private static bool MatchesFtpSourceFilter(string fileName, string[] filters)
        {
            foreach (string filter in filters)
            {
                string pattern = "^" + System.Text.RegularExpressions.Regex.Escape(filter.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (System.Text.RegularExpressions.Regex.IsMatch(fileName, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsSupportedFtpSourceFile(string fileName, int serverType)
        {
            string extension = Path.GetExtension(fileName);
            if (serverType == (int)ServerType.ExcelFile)
            {
                return extension.Equals(".xls", StringComparison.OrdinalIgnoreCase) || extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase);
            }
            if (serverType == (int)ServerType.CsvFile)
            {
                return string.IsNullOrEmpty(extension) || extension.Equals(".csv", StringComparison.OrdinalIgnoreCase) || extension.Equals(".txt", StringComparison.OrdinalIgnoreCase);
            }
            return serverType == (int)ServerType.JsonFile && (string.IsNullOrEmpty(extension) || extension.Equals(".json", StringComparison.OrdinalIgnoreCase) || extension.Equals(".txt", StringComparison.OrdinalIgnoreCase));
        }

        private DateTime GetFtpSourceModifiedTime(string filePath)
        {
            FtpWebRequest request = CreateFtpSourceRequest(filePath, WebRequestMethods.Ftp.GetDateTimestamp);
            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            {
                return response.LastModified;
            }
        }

        private FtpWebRequest CreateFtpSourceRequest(string filePath, string method)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(BuildFtpSourceUrl(filePath));
            if (!string.IsNullOrWhiteSpace(_query.SQLConnectionInfo.FTPUserName) || !string.IsNullOrWhiteSpace(_query.SQLConnectionInfo.FTPPassWord))
            {
                request.Credentials = new NetworkCredential(_query.SQLConnectionInfo.FTPUserName ?? string.Empty, _query.SQLConnectionInfo.FTPPassWord ?? string.Empty);
            }
            request.Method = method;
            request.UseBinary = true;
            request.UsePassive = true;
            request.KeepAlive = false;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            return request;
        }

        private string BuildFtpSourceUrl(string remotePath)
        {
            if (Uri.TryCreate(remotePath, UriKind.Absolute, out Uri currentUri) && currentUri.Scheme.Equals(Uri.UriSchemeFtp, StringComparison.OrdinalIgnoreCase))
            {
                return currentUri.AbsoluteUri;
            }

            string baseUrl = (_query.SQLConnectionInfo.FTPAddress ?? string.Empty).Trim();
            if (!baseUrl.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = "ftp://" + baseUrl;
            }
            baseUrl = baseUrl.TrimEnd('/');
            if (string.IsNullOrWhiteSpace(remotePath))
            {
                return baseUrl + "/";
            }
            string[] parts = remotePath.Replace('\\', '/').Trim('/').Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = Uri.EscapeDataString(Uri.UnescapeDataString(parts[i]));
            }
            return baseUrl + "/" + string.Join("/", parts);
        }

        private string GetFtpSourceRemotePath(string filePath)
        {
            if (!Uri.TryCreate(filePath, UriKind.Absolute, out Uri currentUri) || !currentUri.Scheme.Equals(Uri.UriSchemeFtp, StringComparison.OrdinalIgnoreCase))
            {
                return (filePath ?? string.Empty).Replace('\\', '/').Trim('/');
            }

            string baseUrl = (_query.SQLConnectionInfo.FTPAddress ?? string.Empty).Trim();
            if (!baseUrl.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = "ftp://" + baseUrl;
            }
            Uri baseUri = new Uri(baseUrl.TrimEnd('/') + "/");
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(currentUri).ToString()).Trim('/');
        }

        private static string GetFtpSourceParentPath(string remotePath)
        {
            string normalized = (remotePath ?? string.Empty).Replace('\\', '/').Trim('/');
            int index = normalized.LastIndexOf('/');
            if (index >= 0)
            {
                return normalized.Substring(0, index);
            }
            return string.Empty;
        }

        private static string GetFtpSourceFileName(string remotePath)
        {
            string normalized = (remotePath ?? string.Empty).Replace('\\', '/').Trim('/');
            int index = normalized.LastIndexOf('/');
            if (index >= 0)
            {
                return normalized.Substring(index + 1);
            }
            return normalized;
        }

        private static string CombineFtpSourcePath(string parent, string name)
        {
            if (string.IsNullOrWhiteSpace(parent))
            {
                return name.Trim('/');
            }
            return parent.Trim('/') + "/" + name.Trim('/');
        }

        #endregion "file helper - csv"
    }
}
