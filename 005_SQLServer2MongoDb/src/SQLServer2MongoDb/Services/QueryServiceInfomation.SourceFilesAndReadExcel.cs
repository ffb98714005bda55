/*
 * Builds the list of source files to read and reads Excel rows for a sync query, from a local
 * folder or from an FTP server. GetAllSourceFilesOnFolder picks the file list from the custom
 * filter, from an FTP listing, or from the Excel, JSON or CSV folder helpers. For FTP sources,
 * GetSourceFileReadPath downloads each file into its own temp folder, and
 * DeleteFtpSourceTempFolder removes it once the read ends. ReadExcelFileData returns one file's
 * rows per call in folder sync, using the cached _syncingFiles and _syncedFiles to move through
 * the list across calls. ParseExcelData turns each sheet row into a RowInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Exceptions;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using ObdeNix.CrossSync.Models;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        private string[] GetAllSourceFilesOnFolder(CustomQueryFilter customFilter, int serverType, out string folderPath)
        {
            // An explicit file list in the filter takes priority over any folder scan. For
            // example, File "a.xlsx,b.xlsx" yields two names, and folderPath is the filter's Dir,
            // which may be null.
            if (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.File))
            {
                folderPath = customFilter.Dir;
                return customFilter.File.Split(',');
            }

            // The folder comes from the filter's Dir when a filter is given, otherwise from
            // DatabaseName. A filter with a null Dir therefore gives a null root here.
            var rootFilePath = customFilter?.Dir ?? _query.SQLConnectionInfo.DatabaseName;
            if (_query.SQLConnectionInfo.IsFTPSource)
                return GetAllFtpSourceFiles(rootFilePath, serverType, out folderPath);

            if (serverType == (int)ServerTypeEnum.Excel)
                return Database.ExcelHelper.GetAllFileOnFolder(rootFilePath, _query.SQLConnectionInfo.SortFileBy, _query.SQLConnectionInfo.SyncFolderLevel, _query.SQLConnectionInfo.EqualsFileName, _query.SQLConnectionInfo.EnableFilterFileName, _query.SQLConnectionInfo.FilterName, out folderPath);

            if (serverType == (int)ServerTypeEnum.JSON)
                return Database.JsonHelper.GetAllFileOnFolder(rootFilePath, _query.SQLConnectionInfo.SortFileBy, _query.SQLConnectionInfo.SyncFolderLevel, _query.SQLConnectionInfo.EqualsFileName, _query.SQLConnectionInfo.EnableFilterFileName, _query.SQLConnectionInfo.FilterName, out folderPath);

            return Database.CSVHelper.GetAllFileOnFolder(rootFilePath, _query.SQLConnectionInfo.SortFileBy, _query.SQLConnectionInfo.SyncFolderLevel, _query.SQLConnectionInfo.EqualsFileName, _query.SQLConnectionInfo.EnableFilterFileName, _query.SQLConnectionInfo.FilterName, out folderPath);
        }

        /// <summary>
        /// Lists files on the FTP server near the configured source path, filters them by name or
        /// extension, and orders them either by URL or by modification time.
        /// </summary>
        private string[] GetAllFtpSourceFiles(string rootFilePath, int serverType, out string folderPath)
        {
            var rootRemotePath = GetFtpSourceRemotePath(rootFilePath);
            var parentPath = GetFtpSourceParentPath(rootRemotePath);
            var syncFolderLevel = _query.SQLConnectionInfo.SyncFolderLevel;
            // A level of 0 is treated as 1, and each extra level moves one folder up. For example,
            // with path "a/b/c/f.xlsx", level 1 lists "a/b/c" and level 2 lists "a/b". Recursion
            // into subfolders follows the original setting, so level 0 lists only that one folder.
            if (syncFolderLevel == 0) syncFolderLevel = 1;
            for (var i = 2; i <= syncFolderLevel; i++)
                parentPath = GetFtpSourceParentPath(parentPath);

            folderPath = BuildFtpSourceUrl(parentPath);
            var files = new List<FtpSourceFileInfo>();
            GetFtpSourceFiles(parentPath, _query.SQLConnectionInfo.SyncFolderLevel > 0, files, new HashSet<string>(StringComparer.OrdinalIgnoreCase));

            // The name used for EqualsFileName matching is the last segment of the configured
            // path, for example "f.xlsx".
            var selectedFileName = GetFtpSourceFileName(rootRemotePath);
            IEnumerable<FtpSourceFileInfo> matchedFiles = files;
            if (_query.SQLConnectionInfo.EqualsFileName)
            {
                matchedFiles = matchedFiles.Where(x => x.Name.Equals(selectedFileName, StringComparison.OrdinalIgnoreCase) && IsSupportedFtpSourceFile(x.Name, serverType));
            }
            else if (_query.SQLConnectionInfo.EnableFilterFileName)
            {
                // Filter patterns are first formatted by the CSV helper and then split on ';'.
                // Unlike the other two branches, files matched by a filter are not checked for a
                // supported extension.
                var filterName = (_query.SQLConnectionInfo.FilterName ?? string.Empty).Trim();
                var formattedFilter = Database.CSVHelper.GetFormattedFilterFileName(filterName);
                var filters = formattedFilter.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                matchedFiles = matchedFiles.Where(x => MatchesFtpSourceFilter(x.Name, filters));
            }
            else
            {
                matchedFiles = matchedFiles.Where(x => IsSupportedFtpSourceFile(x.Name, serverType));
            }

            var filteredFiles = matchedFiles.ToList();
            // SortFileBy 0 sorts the URLs with MyComparer and never queries timestamps. Any other
            // value costs one extra FTP request per file, then orders oldest first, with ties
            // broken by URL.
            if (_query.SQLConnectionInfo.SortFileBy == 0)
            {
                var fileItemUrl = filteredFiles.Select(x => x.Url).ToArray();
                Array.Sort(fileItemUrl, new Database.MyComparer());
                return fileItemUrl;
            }

            foreach (var fileInfo in filteredFiles)
            {
                fileInfo.ModifiedTime = GetFtpSourceModifiedTime(fileInfo.Url);
            }

            return filteredFiles.OrderBy(x => x.ModifiedTime).ThenBy(x => x.Url).Select(x => x.Url).ToArray();
        }

        /// <summary>
        /// Adds every file in remoteFolder to files, and optionally files in its subfolders, depth
        /// first.
        /// </summary>
        private void GetFtpSourceFiles(string remoteFolder, bool recursive, List<FtpSourceFileInfo> files, HashSet<string> visitedFolders)
        {
            // visitedFolders keys on the trimmed path and ignores case, so "/a/b/" and "A/B" count
            // as the same folder and are listed once. This also stops loops when a listing returns
            // the same folder again.
            var normalizedFolder = (remoteFolder ?? string.Empty).Trim('/');
            if (!visitedFolders.Add(normalizedFolder)) return;

            var childFolders = new List<string>();
            var request = CreateFtpSourceRequest(BuildFtpSourceUrl(normalizedFolder), WebRequestMethods.Ftp.ListDirectoryDetails);
            using (var response = (FtpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Lines in neither listing format, such as totals lines or symbolic links, are
                    // skipped.
                    if (!TryParseFtpSourceListItem(line, out var isDirectory, out var name)) continue;
                    if (name == "." || name == "..") continue;

                    var childPath = CombineFtpSourcePath(normalizedFolder, name);
                    if (isDirectory)
                    {
                        if (recursive) childFolders.Add(childPath);
                        continue;
                    }

                    files.Add(new FtpSourceFileInfo
                    {
                        Name = name,
                        Url = BuildFtpSourceUrl(childPath)
                    });
                }
            }

            // Subfolders are listed only after this response is closed, so a single FTP connection
            // is open at any time during the recursion.
            foreach (var childFolder in childFolders)
                GetFtpSourceFiles(childFolder, true, files, visitedFolders);
        }

        /// <summary>
        /// Reads one line of a LIST response in either Unix ls style or Windows/IIS style. It
        /// reports false when neither format matches.
        /// </summary>
        private static bool TryParseFtpSourceListItem(string line, out bool isDirectory, out string name)
        {
            isDirectory = false;
            name = null;

            // Matches lines like "drwxr-xr-x 2 user group 4096 Jan 1 12:00 name" or ones that end
            // in a year instead of a time. Only type 'd' or '-' matches, and the name keeps any
            // spaces inside it.
            var unixMatch = Regex.Match(line, @"^(?<type>[d-])[rwxstST-]{9}\s+\d+\s+\S+\s+\S+\s+\d+\s+\S+\s+\d+\s+(?:\d{1,2}:\d{2}|\d{4})\s+(?<name>.+)$");
            if (unixMatch.Success)
            {
                isDirectory = unixMatch.Groups["type"].Value == "d";
                name = unixMatch.Groups["name"].Value;
                return true;
            }

            // Matches lines like "01-02-23 10:15AM <DIR> name" or ones with a byte size in place
            // of <DIR>.
            var windowsMatch = Regex.Match(line, @"^\s*\d{2}-\d{2}-\d{2,4}\s+\d{1,2}:\d{2}(?:AM|PM)\s+(?<type><DIR>|\d+)\s+(?<name>.+)$", RegexOptions.IgnoreCase);
            if (!windowsMatch.Success) return false;

            isDirectory = windowsMatch.Groups["type"].Value.Equals("<DIR>", StringComparison.OrdinalIgnoreCase);
            name = windowsMatch.Groups["name"].Value;
            return true;
        }

        /// <summary>
        /// Applies shell-style wildcards and returns true on the first matching filter, ignoring
        /// case. An empty filter array matches nothing.
        /// </summary>
        private static bool MatchesFtpSourceFilter(string fileName, string[] filters)
        {
            foreach (var filter in filters)
            {
                // Regex.Escape turns * and ? into \* and \?, and these are then replaced. For
                // example, "*.xlsx" becomes "^.*\.xlsx$" and "data?.csv" becomes "^data.\.csv$".
                var pattern = "^" + Regex.Escape(filter.Trim())
                    .Replace(@"\*", ".*")
                    .Replace(@"\?", ".") + "$";
                if (Regex.IsMatch(fileName, pattern, RegexOptions.IgnoreCase)) return true;
            }

            return false;
        }

        /// <summary>
        /// CSV and JSON also accept files with no extension or with .txt. Any server type other
        /// than Excel, CSV or JSON accepts no file.
        /// </summary>
        private static bool IsSupportedFtpSourceFile(string fileName, int serverType)
        {
            var ext = Path.GetExtension(fileName);
            if (serverType == (int)ServerTypeEnum.Excel)
                return ext.Equals(".xls", StringComparison.OrdinalIgnoreCase) || ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase);

            if (serverType == (int)ServerTypeEnum.CSV)
                return string.IsNullOrEmpty(ext) || ext.Equals(".csv", StringComparison.OrdinalIgnoreCase) || ext.Equals(".txt", StringComparison.OrdinalIgnoreCase);

            return serverType == (int)ServerTypeEnum.JSON && (string.IsNullOrEmpty(ext) || ext.Equals(".json", StringComparison.OrdinalIgnoreCase) || ext.Equals(".txt", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Asks the server for the file's timestamp, which costs one round trip per call.
        /// </summary>
        private DateTime GetFtpSourceModifiedTime(string filePath)
        {
            var request = CreateFtpSourceRequest(filePath, WebRequestMethods.Ftp.GetDateTimestamp);
            using (var response = (FtpWebResponse)request.GetResponse())
            {
                return response.LastModified;
            }
        }

        /// <summary>
        /// Credentials are attached only when a user name or password is non-blank, with a missing
        /// part sent as empty. Requests use binary, passive mode with no keep-alive, and time out
        /// after 30 seconds both to connect and to read or write.
        /// </summary>
        private FtpWebRequest CreateFtpSourceRequest(string filePath, string method)
        {
            var request = (FtpWebRequest)WebRequest.Create(BuildFtpSourceUrl(filePath));
            if (!string.IsNullOrWhiteSpace(_query.SQLConnectionInfo.FTPUserName) || !string.IsNullOrWhiteSpace(_query.SQLConnectionInfo.FTPPassWord))
                request.Credentials = new NetworkCredential(_query.SQLConnectionInfo.FTPUserName ?? string.Empty, _query.SQLConnectionInfo.FTPPassWord ?? string.Empty);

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
            if (Uri.TryCreate(remotePath, UriKind.Absolute, out var absoluteUri) && absoluteUri.Scheme.Equals(Uri.UriSchemeFtp, StringComparison.OrdinalIgnoreCase))
                return absoluteUri.AbsoluteUri;

            var folderPath = (_query.SQLConnectionInfo.FTPAddress ?? string.Empty).Trim();
            if (!folderPath.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
                folderPath = "ftp://" + folderPath;

            folderPath = folderPath.TrimEnd('/');
            if (string.IsNullOrWhiteSpace(remotePath)) return folderPath + "/";

            // Backslashes become '/', and each segment is unescaped and then escaped again. This
            // keeps already-escaped input from being escaped twice: "my%20file.csv" and "my
            // file.csv" both give "my%20file.csv".
            var parts = remotePath.Replace('\\', '/').Trim('/').Split('/');
            for (var i = 0; i < parts.Length; i++)
                parts[i] = Uri.EscapeDataString(Uri.UnescapeDataString(parts[i]));

            return folderPath + "/" + string.Join("/", parts);
        }

        private string GetFtpSourceRemotePath(string filePath)
        {
            if (!Uri.TryCreate(filePath, UriKind.Absolute, out var uri) || !uri.Scheme.Equals(Uri.UriSchemeFtp, StringComparison.OrdinalIgnoreCase))
                return (filePath ?? string.Empty).Replace('\\', '/').Trim('/');

            var rootPath = (_query.SQLConnectionInfo.FTPAddress ?? string.Empty).Trim();
            if (!rootPath.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
                rootPath = "ftp://" + rootPath;

            var rootUri = new Uri(rootPath.TrimEnd('/') + "/");
            return Uri.UnescapeDataString(rootUri.MakeRelativeUri(uri).ToString()).Trim('/');
        }

        /// <summary>
        /// "a/b/c.csv" gives "a/b", and a path without '/' gives an empty string, meaning the FTP
        /// root.
        /// </summary>
        private static string GetFtpSourceParentPath(string remotePath)
        {
            var normalizedPath = (remotePath ?? string.Empty).Replace('\\', '/').Trim('/');
            var slashIndex = normalizedPath.LastIndexOf('/');
            return slashIndex >= 0 ? normalizedPath.Substring(0, slashIndex) : string.Empty;
        }

        /// <summary>
        /// "a/b/c.csv" gives "c.csv", and a path without '/' is returned whole.
        /// </summary>
        private static string GetFtpSourceFileName(string remotePath)
        {
            var normalizedPath = (remotePath ?? string.Empty).Replace('\\', '/').Trim('/');
            var slashIndex = normalizedPath.LastIndexOf('/');
            return slashIndex >= 0 ? normalizedPath.Substring(slashIndex + 1) : normalizedPath;
        }

        private static string CombineFtpSourcePath(string parent, string name)
        {
            if (string.IsNullOrWhiteSpace(parent)) return name.Trim('/');
            return parent.Trim('/') + "/" + name.Trim('/');
        }

        /// <summary>
        /// Returns a local path that can be opened for reading. A local source is returned as is,
        /// with tempFolder set to null. An FTP source is downloaded into a new folder, and the
        /// caller owns tempFolder and must pass it to DeleteFtpSourceTempFolder after reading.
        /// </summary>
        private string GetSourceFileReadPath(string sourceFilePath, out string tempFolder)
        {
            tempFolder = null;
            if (!_query.SQLConnectionInfo.IsFTPSource) return sourceFilePath;

            var ftpTempRoot = Path.Combine(Path.GetTempPath(), "ObdeNix.CrossSync", "FtpSource");
            // A new GUID folder per download keeps two files with the same name, or two concurrent
            // reads, from overwriting each other.
            tempFolder = Path.Combine(ftpTempRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempFolder);

            var sourceUri = new Uri(BuildFtpSourceUrl(sourceFilePath));
            var fileName = GetFtpSourceFileName(Uri.UnescapeDataString(sourceUri.AbsolutePath));
            // A URL ending in '/' has no file name, so the fixed name "source" is used instead.
            if (string.IsNullOrWhiteSpace(fileName)) fileName = "source";

            var localFilePath = Path.Combine(tempFolder, fileName);
            var completed = false;
            try
            {
                var request = CreateFtpSourceRequest(sourceFilePath, WebRequestMethods.Ftp.DownloadFile);
                using (var response = (FtpWebResponse)request.GetResponse())
                using (var responseStream = response.GetResponseStream())
                using (var fileStream = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    responseStream.CopyTo(fileStream);
                }

                completed = true;
                return localFilePath;
            }
            finally
            {
                // If the download throws, its folder is removed before the exception moves up, so
                // the caller never receives a temp folder for a failed download.
                if (!completed)
                    DeleteFtpSourceTempFolder(tempFolder);
            }
        }

        /// <summary>
        /// Does the same as GetSourceFileReadPath for a list. When the download succeeds,
        /// tempFolders holds one entry per returned path, in the same order.
        /// </summary>
        private List<string> GetSourceFileReadPaths(List<string> sourceFilePaths, out List<string> tempFolders)
        {
            tempFolders = new List<string>();
            if (!_query.SQLConnectionInfo.IsFTPSource) return sourceFilePaths;

            var filePaths = new List<string>();
            var completed = false;
            try
            {
                foreach (var sourceFilePath in sourceFilePaths)
                {
                    filePaths.Add(GetSourceFileReadPath(sourceFilePath, out var tempFolder));
                    tempFolders.Add(tempFolder);
                }

                completed = true;
                return filePaths;
            }
            finally
            {
                // A later download failing removes the folders of the files already downloaded.
                // The failed file's own folder was already removed inside GetSourceFileReadPath.
                if (!completed)
                    DeleteFtpSourceTempFolders(tempFolders);
            }
        }

        private void DeleteFtpSourceTempFolders(IEnumerable<string> tempFolders)
        {
            if (tempFolders == null) return;
            foreach (var tempFolder in tempFolders)
            {
                DeleteFtpSourceTempFolder(tempFolder);
            }
        }

        /// <summary>
        /// Deletes a download folder only when its direct parent is the FtpSource temp root. A null
        /// value, a local source path or any other folder is left untouched, so callers may pass it
        /// without checking.
        /// </summary>
        private void DeleteFtpSourceTempFolder(string tempFolder)
        {
            if (string.IsNullOrWhiteSpace(tempFolder) || !Directory.Exists(tempFolder)) return;

            var ftpTempRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "ObdeNix.CrossSync", "FtpSource"));
            var fullTempFolder = Path.GetFullPath(tempFolder);
            if (!string.Equals(Path.GetDirectoryName(fullTempFolder), ftpTempRoot, StringComparison.OrdinalIgnoreCase)) return;

            // Delete errors are logged rather than thrown, so cleanup in a finally block does not
            // replace the exception already in flight.
            try
            {
                Directory.Delete(fullTempFolder, true);
            }
            catch (IOException ex)
            {
                _query.AddLog(LogItem.Error(ex.Message));
            }
            catch (UnauthorizedAccessException ex)
            {
                _query.AddLog(LogItem.Error(ex.Message));
            }
        }

        /// <summary>
        /// Read and process data of Excel file
        /// </summary>
        private List<RowInfo> ReadExcelFileData(QueryServiceInfomation queryService, CustomQueryFilter customFilter, MemoryOptimizationCallback callback, bool isNeedGetAll = false)
        {
            GetSelectColumn();

            // Maps each checked, non-custom mapping column to its DataIndex. When two columns
            // share an index, the first one kept wins.
            var destinationIndexColumns = new Dictionary<int, ColumnImportInfo>();
            foreach (var mappingColumn in _query.MappingInfo.MappingColumnInfos)
            {
                if (mappingColumn.IsChecked && !mappingColumn.IsCustomColumn)
                {
                    if (destinationIndexColumns.ContainsKey(mappingColumn.DataIndex)) continue;

                    var columnImportInfo = new ColumnImportInfo
                    (
                        new[] { Util.Util.ToUnsignedLowerText(mappingColumn.SQLColumnName) },
                        new[] { mappingColumn.SQLColumnName },
                        new[] { mappingColumn.SQLColumnName.ToLower() }
                    );

                    destinationIndexColumns.Add(mappingColumn.DataIndex, columnImportInfo);
                }
            }

            var sourceIndexColumns = new Dictionary<int, ExcelColumnIndex>();

            // The source lookup is keyed the same way, and its Key is the unsigned lower-case form
            // of the column name.
            var sourceMappingColumns = GetRequiredSourceMappingColumns();
            foreach (var indexColumn in sourceMappingColumns)
            {
                if (sourceIndexColumns.ContainsKey(indexColumn.DataIndex)) continue;
                sourceIndexColumns.Add(indexColumn.DataIndex, new ExcelColumnIndex { Key = Util.Util.ToUnsignedLowerText(indexColumn.SQLColumnName), Name = indexColumn.SQLColumnName });
            }

            // Trigger data is created once and reused on later calls, so keys written here replace
            // values from earlier files.
            if (_isNeedGetTriggerData && _triggerData == null)
            {
                _triggerData = new ExecTriggerData();
                _triggerData.ResponseDatas = new Dictionary<string, object>();
            }

            // Any previous column manager is released before a new one is built over this call's
            // destination columns.
            if (_columnDataManager != null) ReleaseColumnDataObj();
            _columnDataManager = new ColumnDataManager(_query, destinationIndexColumns);

            if (_query.SQLConnectionInfo.IsFolderSync)
            {
                // The file list is built on the first call only and cached in _syncingFiles, so
                // later calls keep working through the same list even if the folder changes.
                if (_syncingFiles == null)
                {
                    var folderPath = "";
                    _syncingFiles = GetAllSourceFilesOnFolder(customFilter, 2, out folderPath);
                    _query.AddLog(LogItem.Info("Found {0} excel files in the folder {1}", _syncingFiles.Length, folderPath));

                    // This loop only logs files already recorded as synced. They are skipped by
                    // the read loop below.
                    if (_query.SQLConnectionInfo.GetFilesSynced(_query.Query.Id) != null)
                    {
                        foreach (var syncedFile in _syncingFiles)
                        {
                            if (!isNeedGetAll && _query.SQLConnectionInfo.ContainsFileSynced(syncedFile, _query.Query.Id))
                            {
                                _query.AddLog(LogItem.Normal("File {0} is synchronized", syncedFile));
                            }
                        }
                    }
                }

                if (_triggerData != null && _triggerData.ResponseDatas != null)
                {
                    if (_triggerData.ResponseDatas.ContainsKey("syncingFiles"))
                    {
                        _triggerData.ResponseDatas["syncingFiles"] = _syncingFiles;
                    }
                    else
                    {
                        _triggerData.ResponseDatas.Add("syncingFiles", _syncingFiles);
                    }
                }

                // Each call reads at most one file and returns its rows. A file without rows is
                // marked as synced in the finally block, one with rows by Run once they are saved,
                // and one that fails to read is read again by a later run. Once every file is
                // skipped, the method returns null and clears hasDataSync.
                foreach (var syncingFile in _syncingFiles)
                {
                    var isSuccessed = false;
                    string tempFolder = null;
                    try
                    {
                        if (!isNeedGetAll && _query.SQLConnectionInfo.ContainsFileSynced(syncingFile, _query.Query.Id))
                            continue;

                        // When everything is requested, the persisted synced list is ignored. The
                        // in-memory _syncedFiles set then stops a file from being returned on two
                        // calls; it also holds the files that failed, not read again in this run.
                        if (_syncedFiles == null) _syncedFiles = new HashSet<string>();

                        if (_syncedFiles.Contains(syncingFile)) continue;

                        if (isNeedGetAll)
                        {
                            _syncedFiles.Add(syncingFile);
                        }

                        // _syncingFilePath tells the finally block which file to mark as synced,
                        // and the block then clears it. _currentSyncingFilePath keeps the name of
                        // the file now being read.
                        _syncingFilePath = syncingFile;
                        _currentSyncingFilePath = syncingFile;
                        if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                            _triggerData.ResponseDatas.Add("importFilePath", syncingFile);
                        else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("importFilePath"))
                            _triggerData.ResponseDatas["importFilePath"] = syncingFile;

                        if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("sheet"))
                            _triggerData.ResponseDatas.Add("sheet", _query.SQLConnectionInfo.NaturalTableName);
                        else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("sheet"))
                            _triggerData.ResponseDatas["sheet"] = _query.SQLConnectionInfo.NaturalTableName;

                        _query.AddLog(LogItem.Normal("Read file: {0}", syncingFile));

                        // tempFolder must be set before ReadExcel runs so the finally block can
                        // delete the download even when reading throws.
                        var readExcelFilePath = GetSourceFileReadPath(syncingFile, out tempFolder);

                        var rows = ExcelHelper.ReadExcel(queryService, _columnDataManager, readExcelFilePath, _query.SQLConnectionInfo.NaturalTableName, _query.SQLConnectionInfo.FileEncoding,
                                            sourceIndexColumns, destinationIndexColumns, callback, this.ParseExcelData,
                                            _query.SQLConnectionInfo.StartRowIndex, _query.SQLConnectionInfo.EndRowIndex,
                                            _query.SQLConnectionInfo.NoFileHeader ? _query.SQLConnectionInfo.TotalColumn : -1,
                                            _query.SQLConnectionInfo.AutoFindColumn,
                                            _query.SQLConnectionInfo.UseOleDB);

                        // An empty file counts as handled and is marked synced. With a callback,
                        // the method returns null but sets hasDataSync to true, unlike the null
                        // returned once the list is done, so the caller can tell the two apart.
                        if (rows == null || rows.Count == 0)
                        {
                            isSuccessed = true;
                            if (callback != null)
                                callback.hasDataSync = true;
                            return callback != null ? null : new List<RowInfo>();
                        }

                        rows = GroupSqlRowData(rows, 0, this);

                        // A null result from grouping is also marked synced and returns an empty
                        // list.
                        if (rows == null)
                        {
                            isSuccessed = true;
                            return new List<RowInfo>();
                        }

                        // isSuccessed stays false here, so the finally block leaves
                        // _syncingFilePath set, and marking the file is left to the caller once
                        // the rows are saved.
                        return rows;
                    }
                    catch (Exception e)
                    {
                        // A failed file is logged and reported to the trigger handlers. It is then
                        // added to _syncedFiles so the loop moves on to the next file without
                        // marking it as synced.
                        _getSyncDataFailed = true;
                        _query.AddLog(LogItem.Error(e));
                        this.SetErrorKeyToTriggerData("ErrorGetData");
                        if (_hasTriggerCatchAllErr)
                            this.HandleTriggerCatchErr(e, "GET_SYNC_DATA", null);
                        else if (_hasTriggerCatchDataErr)
                            this.HandleTriggerCatchDataErr(e, "GET_SYNC_DATA", null);

                        _syncedFiles.Add(syncingFile);
                        continue;
                    }
                    finally
                    {
                        // This runs on every exit, including the returns and continues above, so
                        // each file's download is removed before the next file or the return.
                        DeleteFtpSourceTempFolder(tempFolder);
                        if (isSuccessed)
                        {
                            if (_syncingFilePath != null)
                            {
                                // The file is saved to the persisted synced list and added to the
                                // trigger's "syncedFiles" list, which is created on first use.
                                _query.SQLConnectionInfo.AddFileSynced(_syncingFilePath, _query.Query.Id);

                                if (_triggerData != null && _triggerData.ResponseDatas != null)
                                {
                                    if (!_triggerData.ResponseDatas.ContainsKey("syncedFiles"))
                                        _triggerData.ResponseDatas.Add("syncedFiles", new List<string>());

                                    (_triggerData.ResponseDatas["syncedFiles"] as List<string>).Add(_syncingFilePath);
                                }

                                _syncingFilePath = null;
                            }
                        }
                    }
                }

                // Reached only when every listed file was skipped or failed in this run.
                if (callback != null)
                    callback.hasDataSync = false;

                return null;
            }

            try
            {
                // Without folder sync, the filter's File value is read as a single path, or
                // DatabaseName when there is no filter.
                _currentSyncingFilePath = customFilter != null && !string.IsNullOrWhiteSpace(customFilter.File) ? customFilter.File : _query.SQLConnectionInfo.DatabaseName;
                if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                    _triggerData.ResponseDatas.Add("importFilePath", _currentSyncingFilePath);
                else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("importFilePath"))
                    _triggerData.ResponseDatas["importFilePath"] = _currentSyncingFilePath;

                if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("sheet"))
                    _triggerData.ResponseDatas.Add("sheet", _query.SQLConnectionInfo.NaturalTableName);
                else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("sheet"))
                    _triggerData.ResponseDatas["sheet"] = _query.SQLConnectionInfo.NaturalTableName;

                _query.AddLog(LogItem.Normal("Read file: {0}", _currentSyncingFilePath));

                string readExcelFilePath = null;
                List<RowInfo> rows;
                try
                {
                    // readExcelFilePath receives the temp folder rather than the file path, and it
                    // is what the finally block deletes. For a local source it stays null.
                    var excelReadPath = GetSourceFileReadPath(_currentSyncingFilePath, out readExcelFilePath);
                    rows = ExcelHelper.ReadExcel(queryService, _columnDataManager, excelReadPath, _query.SQLConnectionInfo.NaturalTableName, _query.SQLConnectionInfo.FileEncoding,
                                        sourceIndexColumns, destinationIndexColumns, callback, this.ParseExcelData,
                                        _query.SQLConnectionInfo.StartRowIndex, _query.SQLConnectionInfo.EndRowIndex,
                                        _query.SQLConnectionInfo.NoFileHeader ? _query.SQLConnectionInfo.TotalColumn : -1,
                                        _query.SQLConnectionInfo.AutoFindColumn,
                                        _query.SQLConnectionInfo.UseOleDB);
                }
                finally
                {
                    DeleteFtpSourceTempFolder(readExcelFilePath);
                }

                // This matches the folder branch's empty-file result, but no synced-file record is
                // kept.
                if (rows == null || rows.Count == 0)
                {
                    return callback != null ? null : new List<RowInfo>();
                }

                rows = GroupSqlRowData(rows, 0, this);

                if (rows == null)
                {
                    return new List<RowInfo>();
                }

                return rows;
            }
            catch (Exception e)
            {
                // On failure this branch returns an empty list instead of null, after the same
                // logging and trigger handling as the folder branch.
                _getSyncDataFailed = true;
                _query.AddLog(LogItem.Error(e));
                this.SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr)
                    this.HandleTriggerCatchErr(e, "GET_SYNC_DATA", null);
                else if (_hasTriggerCatchDataErr)
                    this.HandleTriggerCatchDataErr(e, "GET_SYNC_DATA", null);

                return new List<RowInfo>();
            }
        }

        /// <summary>
        /// Builds one RowInfo from a sheet row, with one slot per base column and a last slot
        /// holding the row index. An error in one field marks the row but does not stop the other
        /// fields.
        /// </summary>
        private RowInfo ParseExcelData(Database.ExcelRow row, Database.ReadExcelProcessInfo processInfo, int lineIndex, ColumnDataManager columnDataManager)
        {
            // The extra slot is filled after the loop by CreateRowIndexColumn(lineIndex).
            var rowInfo = new RowInfo(columnDataManager.BaseColumnData.Length + 1);
            short columnIndex = 0;
            foreach (var _columnBase in columnDataManager.BaseColumnData)
            {
                var columnData = new ColumnDataObj(_columnBase);
                var mappingColumn = _query.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];
                try
                {
                    if (!mappingColumn.IsCustomColumn)
                    {
                        // With IsAutoDataType, the raw cell value goes through
                        // JsonHelper.ConvertToNetValue. Custom columns get no value here.
                        columnData.SQLDataValue = columnData.D.IsAutoDataType ? Database.JsonHelper.ConvertToNetValue(GetExcelDataValue(row, mappingColumn, processInfo)) : GetExcelDataValue(row, mappingColumn, processInfo);
                    }

                    if (!mappingColumn.IsCustomColumn && columnData.D.IsInsertNotNullChecked)
                    {
                        // A required column that is null or whose text is empty throws. The throw
                        // is caught below, so it only adds a message to the row.
                        if (columnData.SQLDataValue == null || columnData.SQLDataValue.ToString() == "")
                        {
                            throw new Exception(string.Format("Column {0} is required", columnData.D.SQLColumnName));
                        }
                    }

                    // These flags stay true once any column sets them, so the row records whether
                    // at least one column needs a converter, an insert or an update.
                    if (mappingColumn.IsChecked && mappingColumn.EnableConverter)
                    {
                        rowInfo.HasColumnConverter = true;
                    }

                    if (columnData.D.IsInsertChecked)
                    {
                        rowInfo.HasInsertField = true;
                    }

                    if (columnData.D.IsUpdateChecked)
                    {
                        rowInfo.HasUpdateField = true;
                    }
                }
                catch (Exception ex)
                {
                    // Messages build up, one line per failing field, using the inner exception's
                    // message when there is one. For example, two failures give "Error at field A:
                    // ...\nError at field B: ...".
                    rowInfo.IsError = true;
                    if (rowInfo.ErrorMsg == null)
                    {
                        rowInfo.ErrorMsg = "Error at field " + mappingColumn.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    else
                    {
                        rowInfo.ErrorMsg += "\nError at field " + mappingColumn.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    _query.AddLog(LogItem.Error(ex, string.Format("Error at field {0}[{1}]", mappingColumn.SelectedFieldItemText, mappingColumn.Index)));
                }
                // The column data is stored even after an error, so every slot in ColumnDatas is
                // filled.
                rowInfo.ColumnDatas[columnIndex] = columnData;
                columnIndex++;
            }
            rowInfo.ColumnDatas[columnIndex] = RowInfoHelper.CreateRowIndexColumn(lineIndex);
            return rowInfo;
        }
    }
}
