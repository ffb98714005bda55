/*
 * Reads and writes JSON files for a data-transfer tool. Export turns a list of row dictionaries
 * into an indented JSON array, optionally placed inside a text template with [total], [now] and
 * [data] placeholders, and a single dictionary into one compact object. Reading is streamed.
 * ReadJsonItems finds the array or object at an optional dot path and yields objects within an
 * index range. GetData projects each object onto the configured columns and passes it to a
 * row-building delegate, then to a memory-optimization callback or a result list. ReadData runs
 * GetData over many files in parallel and joins the results in file order, ReadFields infers
 * columns from one sample item through DetectType, and the converters turn JTokens, Mongo extended
 * JSON wrappers and Bson values into plain .NET values.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using System.Data;
using System.IO;
using System.Windows;
using System.Threading.Tasks;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace SQLServer2MongoDb.Database
{
    // JSON Data Helper
    public static class JsonHelper
    {
        #region Export as File

        /// <summary>
        /// Writes rows as a JSON array to the path built by CSVHelper.GetExportFilePath and returns
        /// that path, or an empty string when nothing is written. When isExportEmpty is true the
        /// caller's list is cleared and a zero-length file is written instead, so the logged count
        /// is 0 and the caller finds its list emptied afterwards.
        /// </summary>
        public static string ExportFile(string root, string fileName, string extFile, int fileEnconding, string exportFormat, bool isExportEmpty, List<Dictionary<string, object>> data, Action<LogTypeEnum, string> log)
        {
            // A null list always stops here. An empty list stops only when isExportEmpty is false,
            // so with isExportEmpty true even an empty list produces a file.
            if (data == null)
            {
                log(LogTypeEnum.Info, "No data to export");
                return string.Empty;
            }
            if (!isExportEmpty && data.Count == 0)
            {
                log(LogTypeEnum.Info, "No data to export");
                return string.Empty;
            }

            // A missing extension falls back to the "*.json" pattern, which is passed to
            // GetExportFilePath as it stands.
            if (string.IsNullOrEmpty(extFile))
                extFile = "*.json";

            var fileToSave = CSVHelper.GetExportFilePath(root, fileName, extFile);

            if (isExportEmpty)
            {
                data.Clear();
            }

            log(LogTypeEnum.Info, string.Format("Start export {0} items to file {1}", data.Count, fileToSave));

            //Write File
            if (isExportEmpty)
            {
                // The empty export bypasses the encoding and JSON writers entirely, so the file
                // has no preamble and not even "[]".
                File.WriteAllText(fileToSave, string.Empty);
                log(LogTypeEnum.Success, string.Format("Export successful file: {0}", fileToSave));
                return fileToSave;
            }

            // FileMode.Create truncates an existing file of the same name before anything is
            // written.
            using (FileStream stream = new FileStream(fileToSave, FileMode.Create, FileAccess.Write))
            {
                var encoding = Encoding.GetEncoding(CSVHelper.GetEncodingCodePage(fileEnconding));
                // An encoding with a preamble writes it at the start of the stream. For code page
                // 65001 the encoding is swapped for a UTF-8 encoder without a BOM, so a UTF-8
                // choice yields a file that starts directly with "[" or the template prefix, while
                // other encodings keep their preamble.
                if (encoding.GetPreamble().Length > 0 && encoding.CodePage == 65001) //utf8 no BOM
                    encoding = new UTF8Encoding(false);

                using (StreamWriter writer = new StreamWriter(stream, encoding))
                using (JsonTextWriter jsonWriter = new JsonTextWriter(writer))
                {
                    jsonWriter.Formatting = Formatting.Indented;

                    // A default serializer writes each cell by its runtime type. Rows are written
                    // by hand as objects, so each dictionary key becomes a property in the
                    // dictionary's enumeration order.
                    JsonSerializer serializer = new JsonSerializer();

                    int total = data.Count;
                    // The timestamp uses UTC with a literal Z and the invariant culture, so [now]
                    // has the same yyyy-MM-ddTHH:mm:ssZ shape on every machine.
                    string now = DateTime.UtcNow.ToString(@"yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

                    // A null or empty template writes a bare array. Any other value is treated as
                    // a text template.
                    if (string.IsNullOrEmpty(exportFormat))
                    {
                        // mode JSON array cổ điển
                        jsonWriter.WriteStartArray();
                        foreach (var row in data)
                        {
                            jsonWriter.WriteStartObject();
                            foreach (var kv in row)
                            {
                                jsonWriter.WritePropertyName(kv.Key);
                                serializer.Serialize(jsonWriter, kv.Value);
                            }
                            jsonWriter.WriteEndObject();
                        }
                        jsonWriter.WriteEndArray();
                    }
                    else
                    {
                        // mode custom format
                        exportFormat = exportFormat
                            .Replace("[total]", total.ToString())
                            .Replace("[now]", now);

                        // [total] and [now] are replaced first, then the text is split at the
                        // first [data]. For example, {"count":[total],"items":[data]} with 3 rows
                        // gives the prefix {"count":3,"items": and the suffix }, and the array is
                        // written between them.
                        int idx = exportFormat.IndexOf("[data]");
                        if (idx < 0)
                            throw new Exception("ExportFormat must contain [data] placeholder");

                        // Prefix and suffix go out verbatim through the same StreamWriter that the
                        // JsonTextWriter wraps, so prefix, array and suffix land in that order. A
                        // second [data], if present, stays as literal text in the suffix.
                        string prefix = exportFormat.Substring(0, idx);
                        string suffix = exportFormat.Substring(idx + "[data]".Length);

                        // ghi prefix
                        writer.Write(prefix);

                        // ghi mảng dữ liệu
                        jsonWriter.WriteStartArray();
                        foreach (var row in data)
                        {
                            jsonWriter.WriteStartObject();
                            foreach (var kv in row)
                            {
                                jsonWriter.WritePropertyName(kv.Key);
                                serializer.Serialize(jsonWriter, kv.Value);
                            }
                            jsonWriter.WriteEndObject();
                        }
                        jsonWriter.WriteEndArray();

                        // ghi suffix
                        writer.Write(suffix);
                    }
                }
            }

            log(LogTypeEnum.Success, string.Format("Export successful file: {0}", fileToSave));
            return fileToSave;
        }

        /// <summary>
        /// Overload for a single dictionary. It keeps the same null, empty-file and encoding rules
        /// as the list version, and isExportEmpty also clears this dictionary. exportFormat and
        /// indentation are not applied: JsonConvert serializes the whole dictionary as one compact
        /// object.
        /// </summary>
        public static string ExportFile(string root, string fileName, string extFile, int fileEnconding, string exportFormat, bool isExportEmpty, IDictionary<string, object> data, Action<LogTypeEnum, string> log)
        {
            if (data == null)
            {
                log(LogTypeEnum.Info, "No data to export");
                return string.Empty;
            }
            if (!isExportEmpty && data.Count == 0)
            {
                log(LogTypeEnum.Info, "No data to export");
                return string.Empty;
            }

            if (string.IsNullOrEmpty(extFile))
                extFile = "*.json";

            var fileToSave = CSVHelper.GetExportFilePath(root, fileName, extFile);

            if (isExportEmpty)
            {
                data.Clear();
            }

            log(LogTypeEnum.Info, string.Format("Start export {0} items to file {1}", data.Count, fileToSave));

            //Write File
            if (isExportEmpty)
            {
                File.WriteAllText(fileToSave, string.Empty);
                log(LogTypeEnum.Success, string.Format("Export successful file: {0}", fileToSave));
                return fileToSave;
            }

            using (FileStream stream = new FileStream(fileToSave, FileMode.Create, FileAccess.Write))
            {
                var encoding = Encoding.GetEncoding(CSVHelper.GetEncodingCodePage(fileEnconding));
                if (encoding.GetPreamble().Length > 0 && encoding.CodePage == 65001) //utf8 no BOM
                    encoding = new UTF8Encoding(false);

                using (StreamWriter writer = new StreamWriter(stream, encoding))
                {
                    writer.Write(JsonConvert.SerializeObject(data));
                }
            }

            log(LogTypeEnum.Success, string.Format("Export successful file: {0}", fileToSave));
            return fileToSave;
        }
        #endregion

        #region Read Data

        /// <summary>
        /// Builds one row from a projected JSON item. GetData passes the item, the per-file process
        /// info, a line number taken from its running counter and the column setup. A null result
        /// makes GetData skip the item.
        /// </summary>
        public delegate T Func_DataRowToItem<T>(MyDataJson tbl, ReadExcelProcessInfo processInfo, int line, ColumnDataManager columnDataManager);
        public delegate void Func_DataToObjectArray<T>(T item, object[] output);

        /// <summary>
        /// One JSON item reduced to the configured columns and keyed by column name. Values are the
        /// raw JTokens, and a column missing from the item holds null.
        /// </summary>
        public class MyDataJson
        {
            public Dictionary<string, JToken> ItemArray;
            public MyDataJson()
            {
                ItemArray = new Dictionary<string, JToken>();
            }

            /// <summary>
            /// Adding a name that is already present replaces its value instead of throwing, so a
            /// repeated column name keeps the last value.
            /// </summary>
            public void Add(string fieldName, JToken value)
            {
                if (ItemArray.ContainsKey(fieldName))
                {
                    ItemArray[fieldName] = value;
                }
                else
                {
                    ItemArray.Add(fieldName, value);
                }
            }
        }

        /// <summary>
        /// Result slot for one input file. Each parallel reader fills only its own slot, which lets
        /// ReadData join results in the order of the files list even though files finish in any
        /// order.
        /// </summary>
        private class GroupFileItem
        {
            public string FilePath;
            public List<QueryServiceInfomation.RowInfo> Items;
        }

        /// <summary>
        /// With files null, reads the single file at filePath on the calling thread; otherwise
        /// reads every listed file in parallel and uses filePath only in error messages. Rows are
        /// collected into the returned list only when callback is null. With a callback, each row
        /// is handed to syncItem and releaseItem and the list stays empty.
        /// </summary>
        public static List<QueryServiceInfomation.RowInfo> ReadData(QueryServiceInfomation queryService, ColumnDataManager columnDataManager, string filePath, string sheetName, int fileEncoding, int nThread, List<string> files, bool addFileNameField,
                                            MemoryOptimizationCallback callback,
                                            Func_DataRowToItem<QueryServiceInfomation.RowInfo> func,
                                            int startRowIndex, int endRowIndex,
                                            string jpath,
                                            Action<string> onBeforeReadRow = null,
                                            bool isShowMsgBox = true)
        {
            var rs = new List<QueryServiceInfomation.RowInfo>();
            try
            {
                if (files == null)
                {
                    // CSVHelper.GetConnection supplies the stream for the single file, while
                    // multi-file mode opens its own read-only streams below.
                    FileInfo file = new FileInfo(filePath);
                    ReadExcelProcessInfo processInfo = new ReadExcelProcessInfo();
                    processInfo.FileName = file.Name;
                    processInfo.SheetName = sheetName;
                    using (FileStream stream = CSVHelper.GetConnection(file))
                    {
                        processInfo.IsFoundFirstRow = true;
                        // In single-file mode GetData itself raises beforeSync on the first item
                        // and afterSync with its final counter.
                        rs = GetData(queryService, callback, true, true, stream, fileEncoding, startRowIndex, endRowIndex, func, processInfo, columnDataManager, jpath);
                        stream.Close();
                    }
                }
                else
                {
                    // In multi-file mode beforeSync is raised once here, before any file is
                    // opened, and GetData is told to raise neither sync event. The callback
                    // therefore sees one start for the whole batch. HasCallBeforeSync set to true
                    // skips both beforeSync calls.
                    if (callback != null && !callback.HasCallBeforeSync)
                    {
                        callback.beforeSync.Invoke(true, true);
                    }

                    List<GroupFileItem> fileReadInfos = new List<GroupFileItem>();
                    foreach (var file in files)
                    {
                        fileReadInfos.Add(new GroupFileItem { FilePath = file });
                    }

                    // At most twice the processor count of files are read at once. Each task
                    // writes only to its own GroupFileItem, so the results need no locking. With a
                    // callback, syncItem is invoked from several threads at the same time.
                    Parallel.ForEach(fileReadInfos, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount * 2 }, (file) =>
                    {
                        // A stop request skips files not yet started. Files already being read
                        // stop at their next item inside GetData.
                        if (!queryService.IsRunning) return;
                        try
                        {
                            ReadExcelProcessInfo processInfo = new ReadExcelProcessInfo();
                            processInfo.FileName = new FileInfo(file.FilePath).Name;
                            processInfo.SheetName = sheetName;
                            processInfo.AddFileNameField = addFileNameField;

                            using (FileStream stream = new FileStream(file.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
                            {
                                processInfo.IsFoundFirstRow = true;
                                List<QueryServiceInfomation.RowInfo> rsTmp = GetData(queryService, callback, false, false, stream, fileEncoding, startRowIndex, endRowIndex, func, processInfo, columnDataManager, jpath);
                                if (rsTmp != null)
                                {
                                    file.Items = rsTmp;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing file is reported on the console only. Its slot keeps Items
                            // null, and the other files still contribute.
                            Console.WriteLine(string.Format("Error read {0}: {1}", file.FilePath, ex.Message));
                        }
                    });

                    // After a stop, the still-empty result list is returned without
                    // beforeSync(false, false) or afterSync being raised.
                    if (!queryService.IsRunning) return rs;

                    if (callback != null && !callback.HasCallBeforeSync)
                    {
                        callback.beforeSync.Invoke(false, false);
                    }

                    // Slots are drained in input order and cleared as they are copied, so each
                    // file's list is dropped once it is merged.
                    foreach (var x in fileReadInfos)
                    {
                        if (x.Items != null)
                        {
                            rs.AddRange(x.Items);
                            x.Items = null;
                        }
                    }

                    if (callback != null)
                    {
                        // afterSync receives the merged row count plus one.
                        callback.afterSync.Invoke(rs.Count + 1);
                    }
                }
            }
            catch (Exception ex)
            {
                // ShowErrorMessage either shows a box, after which the partly filled list is
                // returned, or throws a new exception that carries the file name.
                ShowErrorMessage(isShowMsgBox, filePath, ex.Message);
            }

            return rs;
        }

        /// <summary>
        /// Streams the items of one file, projects each onto the base columns, builds a row through
        /// func, and then forwards the row to the callback or collects it. isCallBeforeSync and
        /// isCallAfterSync decide whether this call raises the callback's start and end events;
        /// ReadData turns both off in multi-file mode.
        /// </summary>
        private static List<QueryServiceInfomation.RowInfo> GetData(QueryServiceInfomation queryService, MemoryOptimizationCallback callback, bool isCallBeforeSync, bool isCallAfterSync, FileStream fileStream, int fileCoding, int startRowIndex, int endRowIndex, Func_DataRowToItem<QueryServiceInfomation.RowInfo> func, ReadExcelProcessInfo processInfo, ColumnDataManager columnDataManager, string jpath)
        {
            List<QueryServiceInfomation.RowInfo> rs = new List<QueryServiceInfomation.RowInfo>();

            Encoding enc = Encoding.GetEncoding(CSVHelper.GetEncodingCodePage(fileCoding));

            // The status text is set when this call owns the start event or when there is no
            // callback, so parallel reads with a callback leave the status alone.
            if (isCallBeforeSync || callback == null)
            {
                queryService.QueryV.UpdateQueryStatusText("Read json data...", false, false);
            }

            bool isCallbackBeforeSyncDone = false;
            int i = startRowIndex == -1 ? 0 : startRowIndex - 1;

            // ReadJsonItems is lazy, so the file is parsed only as this loop pulls items and a
            // single item is held at a time rather than the whole document.
            var jsonItems = ReadJsonItems(fileStream, enc, jpath, startRowIndex, endRowIndex);
            foreach (JObject item in jsonItems)
            {
                i++;

                if (!queryService.IsRunning)
                    break;

                var data = new MyDataJson();

                // Only the configured base columns are copied, in their configured order. Extra
                // properties of the item are dropped, and missing ones are stored as null.
                foreach (var baseColumn in columnDataManager.BaseColumnData)
                {
                    if (item.ContainsKey(baseColumn.SQLColumnName))
                    {
                        data.Add(baseColumn.SQLColumnName, item[baseColumn.SQLColumnName]);
                    }
                    else
                    {
                        data.Add(baseColumn.SQLColumnName, null);
                    }
                }

                // beforeSync is raised just before the first row is built, so an empty file never
                // triggers it here. A false return stops the read before any row is produced.
                if (!isCallbackBeforeSyncDone)
                {
                    isCallbackBeforeSyncDone = true;
                    if (isCallBeforeSync && callback != null && !callback.beforeSync.Invoke(true, true))
                    {
                        break;
                    }
                }

                // A null row is skipped, but i has already counted it, so later line numbers still
                // follow item positions.
                var row = func(data, processInfo, i - 1, columnDataManager);
                if (row != null)
                {
                    if (callback != null)
                    {
                        callback.syncItem.Invoke(row);
                        // With a callback, each row is synced and then released at once and is not
                        // kept, so memory holds one row at a time.
                        callback.releaseItem.Invoke(row);
                    }
                    else
                    {
                        rs.Add(row);
                    }
                }

                data.ItemArray = null;
                data = null;

                // Without a callback, progress is reported every 100 items (at 100, 200, 300, …)
                // and once more with the final count after the loop.
                if (callback == null && i % 100 == 0)
                {
                    queryService.QueryV.UpdateQueryStatusText(string.Format("Parse json data {0}...", i), false, false);
                }
            }

            // When no item reached the projection step, because the file was empty or a stop came
            // before the first item, the callback still receives beforeSync(false, false).
            if (isCallBeforeSync && !isCallbackBeforeSyncDone && callback != null)
            {
                callback.beforeSync.Invoke(false, false);
            }

            if (callback != null)
            {
                if (isCallAfterSync)
                {
                    // afterSync receives the final counter. When reading starts at the beginning
                    // it equals the number of items seen; for example, 3 items give 3.
                    callback.afterSync.Invoke(i);
                }
            }
            else
            {
                queryService.QueryV.UpdateQueryStatusText(string.Format("Parse json data {0}...", i), false, false);
            }


            return rs;
        }
        #endregion

        #region Get Extereme All File On Folder

        /// <summary>
        /// Lists candidate JSON files near rootFilePath and returns them in the requested order.
        /// folderPath is set to the folder CSVHelper derives from rootFilePath and folderLevel, and
        /// any folderLevel above 0 searches all subfolders.
        /// </summary>
        public static string[] GetAllFileOnFolder(string rootFilePath, int sortFileBy, int folderLevel, bool equalsFileName, bool enableFilterName, string filterName, out string folderPath)
        {
            folderPath = CSVHelper.GetRootFolderPathByLevel(rootFilePath, folderLevel);

            string[] files = null;

            // equalsFileName collects files in the search that share the root file's name,
            // compared case-insensitively, and that end in .json or .txt.
            if (equalsFileName)
            {
                string seedName = Path.GetFileName(rootFilePath);

                files = Directory.GetFiles(folderPath, "*.*", folderLevel > 0 ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                                                         .Where(s => Path.GetFileName(s).Equals(seedName, StringComparison.OrdinalIgnoreCase)
                                                                  && (s.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
                                                                      (s.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)))).OrderBy(x => x).ToArray();
            }
            else
            {
                if (enableFilterName)
                {
                    // Each pattern from the formatted filter, split on ';', is searched and sorted
                    // separately, and the results are appended in pattern order. A file matching
                    // two patterns therefore appears twice, and the .json/.txt restriction is not
                    // applied.
                    string[] filters = CSVHelper.GetFormattedFilterFileName(filterName.Trim()).Split(';');

                    List<string> l = new List<string>();
                    foreach (string f in filters)
                    {
                        var arr = Directory.GetFiles(folderPath, f, folderLevel > 0 ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                                                         .OrderBy(x => x).ToArray();
                        if (arr != null && arr.Length > 0)
                        {
                            l.AddRange(arr);
                        }
                    }

                    files = l.ToArray();
                }
                else
                {
                    // Without a filter, every .json or .txt file is taken, with the extension
                    // matched case-insensitively.
                    files = Directory.GetFiles(folderPath, "*.*", folderLevel > 0 ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                                              .Where(s => s.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                                              .OrderBy(x => x).ToArray();
                }
            }

            if (files == null)
                return new string[] { };

            // sortFileBy 0 sorts with MyComparer, 1 by creation time and 2 by last write time. Any
            // other value keeps the order built above.
            if (sortFileBy == 0)
            {
                Array.Sort(files, new MyComparer());
                return files;
            }
            else if (sortFileBy == 1)
            {
                List<FileInfo> arr = new List<FileInfo>();
                foreach (var f in files)
                {
                    var info = new FileInfo(f);
                    if (info != null)
                        arr.Add(info);
                }

                return arr.OrderBy(x => x.CreationTime).Select(x => x.FullName).ToArray();
            }
            else if (sortFileBy == 2)
            {
                List<FileInfo> arr = new List<FileInfo>();
                foreach (var f in files)
                {
                    var info = new FileInfo(f);
                    if (info != null)
                        arr.Add(info);
                }

                return arr.OrderBy(x => x.LastWriteTime).Select(x => x.FullName).ToArray();
            }

            return files;
        }
        #endregion

        #region Get File
        /// <summary>
        /// Waits one second on a pool thread, then returns a tree with a single root named File
        /// whose children are the names from GetFiles. Any exception, including one thrown by
        /// ShowErrorMessage when isShowMsgBox is false, comes back as ErrorMsg instead of faulting
        /// the task.
        /// </summary>
        public static Task<TestConnectDbResult> GetFileAsync(string filePath, int fileEncoding, bool isShowMsgBox)
        {
            return Task.Factory.StartNew(() =>
            {
                System.Threading.Thread.Sleep(1000);
                try
                {
                    var files = GetFiles(filePath, fileEncoding, isShowMsgBox);
                    List<SQLTableAndViewModel> tables = new List<SQLTableAndViewModel>();
                    SQLTableAndViewModel m = SQLTableAndViewModel.MakeRoot("File");
                    foreach (string file in files)
                    {
                        m.Children.Add(SQLTableAndViewModel.MakeTable("", file));
                    }
                    tables.Add(m);
                    // The machine's local time zone fills SQLServerTimeZone for file sources.
                    return new TestConnectDbResult { TableAndViewList = tables, SQLServerTimeZone = TimeZoneInfo.Local };
                }
                catch (Exception ex)
                {
                    return new TestConnectDbResult { ErrorMsg = ex.Message };
                }
            });
        }

        /// <summary>
        /// Returns a single entry: the file name without its folder. FileInfo does not require the
        /// file to exist, so failures come only from a null or malformed path. The empty array is
        /// reached only when the message box is shown, because ShowErrorMessage throws otherwise.
        /// </summary>
        public static string[] GetFiles(string filePath, int fileEncoding, bool isShowMsgBox)
        {
            List<string> files = null;

            try
            {
                FileInfo file = new FileInfo(filePath);

                files = new List<string>();
                files.Add(file.Name);


                return files != null ? files.ToArray() : null;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(isShowMsgBox, filePath, string.Format("Read sheet fail: {0}", ex.Message));
                return new string[] { };
            }
        }

        /// <summary>
        /// Either shows a message box or throws, so a caller running with isShowMsgBox false gets
        /// an exception. msg is used as a format string only when list holds arguments.
        /// </summary>
        private static void ShowErrorMessage(bool isShowMsgBox, string fileName, string msg, params object[] list)
        {
            string text = FormatFileName(fileName) + ": " + (list == null || list.Length == 0 ? msg : string.Format(msg, list));
            if (isShowMsgBox)
            {
                MessageBox.Show(text, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                throw new Exception(text);
            }
        }

        /// <summary>
        /// Reduces a path, or a connection-string-like text, to a bare file name for messages. 13
        /// is the length of ";Data Source=", so the value between that key and a following
        /// ";Extended" is taken; without ";Extended" the whole text is kept.
        /// </summary>
        private static string FormatFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return string.Empty;

            if (fileName.Contains(";Data Source="))
            {
                int index1 = fileName.IndexOf(";Data Source=") + 13;
                int index2 = fileName.IndexOf(";Extended", index1 + 1);
                if (index2 != -1)
                    fileName = fileName.Substring(index1, index2 - index1);
            }


            // The last backslash is used when there is one, otherwise the last slash. For example,
            // C:\data\orders.json gives orders.json.
            if (fileName.Contains("\\") || fileName.Contains("/"))
            {
                int index = fileName.LastIndexOf("\\");
                if (index == -1)
                    index = fileName.LastIndexOf("/");

                fileName = fileName.Substring(index + 1);
            }

            return fileName;
        }
        #endregion

        #region Read Fields in Sheet

        /// <summary>
        /// With totalColumns -1, the column list comes from the item at startRowIndex under jpath.
        /// Any other value builds totalColumns placeholder columns named "1", "2", … that are typed
        /// string and renamable. Both cases fill the same five columns, although the read branch
        /// leaves ALLOW_CHANGE_NAME empty.
        /// </summary>
        public static DataTable ReadFields(string filePath, string sheetName, int fileEncoding, int startRowIndex, int totalColumns, string jpath, bool isShowMsgBox)
        {
            DataTable table = new DataTable();

            table.Columns.Add("INDEX", typeof(string));
            table.Columns.Add("COLUMN_NAME", typeof(string));
            table.Columns.Add("DATA_TYPE", typeof(string));
            table.Columns.Add("IS_NULLABLE", typeof(string));
            table.Columns.Add("ALLOW_CHANGE_NAME", typeof(string));

            if (totalColumns == -1)
            {
                try
                {
                    FileInfo file = new FileInfo(filePath);

                    ReadExcelProcessInfo processInfo = new ReadExcelProcessInfo();
                    processInfo.FileName = file.Name;
                    processInfo.SheetName = sheetName;

                    using (FileStream stream = CSVHelper.GetConnection(file))
                    {
                        var dt = GetFields(stream, fileEncoding, startRowIndex, jpath);
                        stream.Close();

                        // get fields
                        SortedList<int, int> sortedList = new SortedList<int, int>();
                        // Rows are reordered by ORDINAL_POSITION through a SortedList keyed on the
                        // position. A row whose position is not a number, or repeats an earlier
                        // one, is left out.
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            if (int.TryParse(dt.Rows[i]["ORDINAL_POSITION"].ToString(), out var position))
                            {
                                if (!sortedList.ContainsKey(position))
                                {
                                    sortedList.Add(position, i);
                                }
                            }
                        }

                        // INDEX is renumbered from 1 regardless of the stored positions, so
                        // positions 0, 1, 2 become 1, 2, 3.
                        int index = 1;
                        foreach (var x in sortedList)
                        {
                            DataRow sourceRow = dt.Rows[x.Value];
                            DataRow row = table.NewRow();
                            row["INDEX"] = index.ToString();
                            row["COLUMN_NAME"] = sourceRow["COLUMN_NAME"].ToString().Trim().Replace("\u00EF\u00BB\u00BF", "");  // Xóa BOM nếu có
                            row["DATA_TYPE"] = sourceRow["DATA_TYPE"].ToString();
                            row["IS_NULLABLE"] = sourceRow["IS_NULLABLE"].ToString();
                            table.Rows.Add(row);
                            index++;
                        }

                        return table;
                    }
                }
                catch (Exception ex)
                {
                    // When the box is shown, control falls through and the table is returned with
                    // its columns but no rows.
                    ShowErrorMessage(isShowMsgBox, filePath, ex.Message);
                }
            }
            else
            {
                int index = 1;
                // For example, totalColumns 3 gives INDEX 1 to 3 with names "1", "2" and "3",
                // while 0 gives a table with no rows.
                for (int i = 0; i < totalColumns; i++)
                {
                    DataRow row = table.NewRow();
                    row["INDEX"] = index.ToString();
                    row["COLUMN_NAME"] = (i + 1).ToString();
                    row["DATA_TYPE"] = "string";
                    row["IS_NULLABLE"] = true.ToString();
                    row["ALLOW_CHANGE_NAME"] = 1.ToString();
                    table.Rows.Add(row);
                    index++;
                }
            }

            return table;
        }

        /// <summary>
        /// Describes the properties of one item in document order. ORDINAL_POSITION counts from 0,
        /// an empty property name is replaced by its position plus one, every field is marked
        /// nullable, and each type comes from DetectType on that single value. A file with no
        /// readable object throws, and ReadFields routes that to ShowErrorMessage.
        /// </summary>
        private static DataTable GetFields(FileStream fileStream, int fileCoding, int startRowIndex, string jpath)
        {
            DataTable table = new DataTable();
            table.Columns.Add("ORDINAL_POSITION", typeof(string));
            table.Columns.Add("COLUMN_NAME", typeof(string));
            table.Columns.Add("IS_NULLABLE", typeof(string));
            table.Columns.Add("DATA_TYPE", typeof(string));

            var firstItem = ReadFirstItem(fileStream, fileCoding, startRowIndex, jpath);
            if (firstItem == null)
            {
                throw new Exception("Read Json file failed!");
            }

            int index = 0;
            foreach (var item in firstItem.Properties())
            {
                string columnName = item.Name;

                DataRow row = table.NewRow();
                row["ORDINAL_POSITION"] = index.ToString();
                if (string.IsNullOrEmpty(columnName))
                {
                    row["COLUMN_NAME"] = (index + 1).ToString();
                }
                else
                {
                    row["COLUMN_NAME"] = columnName;
                }
                row["IS_NULLABLE"] = true.ToString();
                row["DATA_TYPE"] = DetectType(item.Value);
                table.Rows.Add(row);
                index++;
            }

            return table;
        }

        /// <summary>
        /// Maps a JSON value to a type label by looking at that single value only. Null or a
        /// missing token gives string.
        /// </summary>
        internal static string DetectType(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return "string";

            switch (token.Type)
            {
                case JTokenType.Boolean:
                    return "boolean";

                // Integers are split by range: 2147483647 gives int32 and 2147483648 gives int64.
                case JTokenType.Integer:
                    {
                        long val = token.Value<long>();
                        if (val >= int.MinValue && val <= int.MaxValue)
                            return "int32";
                        else
                            return "int64";
                    }

                case JTokenType.Float:
                    return "decimal";

                // Dates are split on time of day: a value at exactly midnight is labelled date,
                // anything else datetime.
                case JTokenType.Date:
                case JTokenType.TimeSpan:
                    {
                        DateTime dt = token.Value<DateTime>();
                        return dt.TimeOfDay == TimeSpan.Zero ? "date" : "datetime";
                    }

                case JTokenType.Array:
                    return "object";

                // Objects carrying Mongo extended JSON keys are labelled by the first key found in
                // the order $oid, $numberLong, $numberDecimal, $date. Other objects, like arrays,
                // are labelled object.
                case JTokenType.Object:
                    // Mongo object
                    JObject obj = token as JObject;

                    // ObjectId
                    if (obj["$oid"] != null)
                        return "string";

                    // NumberLong
                    if (obj["$numberLong"] != null)
                        return "int64";

                    // NumberDecimal
                    if (obj["$numberDecimal"] != null)
                        return "decimal";

                    // Date (Mongo Extended JSON date)
                    if (obj["$date"] != null)
                        return "datetime";

                    // generic object
                    return "object";

                // Strings are tried as bool, int, long, decimal and date in that order, and the
                // first success wins. "true" gives boolean, "42" int32, "9999999999" int64 and
                // "1.5" decimal.
                case JTokenType.String:
                    {
                        string raw = token.Value<string>();

                        // Try bool
                        if (bool.TryParse(raw, out var b))
                            return "boolean";

                        // Try int
                        if (int.TryParse(raw, out var i))
                            return "int32";

                        // Try long
                        if (long.TryParse(raw, out var l))
                            return "int64";

                        // Try decimal
                        if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
                            return "decimal";

                        // Try date
                        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                        {
                            // A parsed date at midnight counts as date, otherwise as datetime,
                            // matching the rule for Date tokens.
                            if(dt.TimeOfDay == TimeSpan.Zero)
                                return "date";
                            else
                                return "datetime";
                        }

                        return "string";
                    }
                // Remaining token kinds, such as bytes, GUIDs, URIs or raw values, fall back to
                // object.
                default:
                    return "object";
            }
        }

        /// <summary>
        /// Walks the tokens the same way ReadJsonItems does but stops at the single object at
        /// zero-based position startItemIndex (-1 means 0), returning null when nothing matches.
        /// Disposing the StreamReader also closes the FileStream that was passed in.
        /// </summary>
        private static JObject ReadFirstItem(FileStream fileStream, int fileCoding, int startItemIndex, string path)
        {
            if (startItemIndex == -1) startItemIndex = 0;

            Encoding enc = Encoding.GetEncoding(CSVHelper.GetEncodingCodePage(fileCoding));
            using (var sr = new StreamReader(fileStream, enc))
            using (var reader = new JsonTextReader(sr))
            {
                // path is a dot-separated list of property names, such as "result.items", matched
                // one name at a time as property tokens appear. An empty path takes the first
                // array or object at the root.
                string[] pathTokens = string.IsNullOrEmpty(path)
                    ? Array.Empty<string>()
                    : path.Split('.');

                int tokenIndex = 0;

                while (reader.Read())
                {
                    // dữ liệu nằm ở root
                    if (reader.TokenType == JsonToken.StartArray && pathTokens.Length == 0)
                    {
                        return ReadArrayItem(reader, startItemIndex);
                    }
                    else if (reader.TokenType == JsonToken.StartObject && pathTokens.Length == 0)
                    {
                        // A root object counts as the only item and is returned whatever
                        // startItemIndex is.
                        return JObject.Load(reader);
                    }
                    else if (reader.TokenType == JsonToken.PropertyName)
                    {
                        string propName = reader.Value.ToString();

                        // Nếu propName khớp với path đang match, tiếp tục vào
                        if (tokenIndex < pathTokens.Length && propName == pathTokens[tokenIndex])
                        {
                            // The match compares names only and does not check depth. After the
                            // last name, a scalar value is passed over with tokenIndex already at
                            // the end, so nothing later can match and the method returns null.
                            tokenIndex++;
                            reader.Read(); // Move to next token

                            // Nếu đã match hết path
                            if (tokenIndex == pathTokens.Length)
                            {
                                if (reader.TokenType == JsonToken.StartArray)
                                {
                                    return ReadArrayItem(reader, startItemIndex);
                                }
                                else if (reader.TokenType == JsonToken.StartObject)
                                {
                                    return JObject.Load(reader);
                                }
                            }
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Counts object elements from 0 once the reader is inside an array. Each earlier object is
        /// loaded whole just to move past it, non-object elements are not counted, and reaching the
        /// closing bracket first gives null. For example, targetIndex 2 over [{a},5,{b},{c}]
        /// returns {c}.
        /// </summary>
        private static JObject ReadArrayItem(JsonTextReader reader, int targetIndex)
        {
            int count = -1;

            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.StartObject)
                {
                    count++;

                    if (count == targetIndex)
                    {
                        return JObject.Load(reader);
                    }
                    else
                    {
                        JObject.Load(reader);
                    }
                }
                else if (reader.TokenType == JsonToken.EndArray)
                {
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Lazy version of ReadFirstItem that yields objects from startItemIndex through
        /// endItemIndex inclusive. A negative start means 0, and an end of -1 means no limit. The
        /// readers, and with them the FileStream, are disposed when enumeration finishes or the
        /// consumer stops early.
        /// </summary>
        private static IEnumerable<JObject> ReadJsonItems(FileStream fs, Encoding encoding, string path = null, int startItemIndex = -1, int endItemIndex = -1)
        {
            if (startItemIndex < 0) startItemIndex = 0;

            using (var sr = new StreamReader(fs, encoding))
            using (var reader = new JsonTextReader(sr))
            {
                string[] pathTokens = string.IsNullOrEmpty(path)
                    ? Array.Empty<string>()
                    : path.Split('.');

                int tokenIndex = 0;

                while (reader.Read())
                {
                    // dữ liệu nằm ở root
                    if (reader.TokenType == JsonToken.StartArray && pathTokens.Length == 0)
                    {
                        foreach (var item in ReadArray(reader, startItemIndex, endItemIndex))
                            yield return item;

                        yield break;
                    }
                    else if (reader.TokenType == JsonToken.StartObject && pathTokens.Length == 0)
                    {
                        // A root object is a single item at position 0 and is yielded only when
                        // reading starts at 0.
                        if (startItemIndex <= 0 && (endItemIndex == -1 || endItemIndex >= 0))
                        {
                            yield return JObject.Load(reader);
                        }
                        yield break;
                    }
                    else if (reader.TokenType == JsonToken.PropertyName)
                    {
                        string propName = reader.Value.ToString();

                        // Nếu propName khớp với path đang match, tiếp tục vào
                        if (tokenIndex < pathTokens.Length && propName == pathTokens[tokenIndex])
                        {
                            tokenIndex++;
                            reader.Read(); // Move to next token

                            // Nếu đã match hết path
                            if (tokenIndex == pathTokens.Length)
                            {
                                if (reader.TokenType == JsonToken.StartArray)
                                {
                                    // Đọc từng phần tử từ array
                                    foreach (var item in ReadArray(reader, startItemIndex, endItemIndex))
                                        yield return item;

                                    yield break;
                                }
                                else if (reader.TokenType == JsonToken.StartObject)
                                {
                                    // A lone object found at the path is likewise yielded only
                                    // when reading starts at 0.
                                    if (startItemIndex <= 0)
                                    {
                                        yield return JObject.Load(reader);
                                        yield break;
                                    }
                                    else
                                    {
                                        yield break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Positions count object elements only. Earlier objects are loaded and discarded to
        /// advance the reader, and the loop ends at the closing bracket or at the first object past
        /// endItemIndex. For example, start 2 and end 4 yield positions 2, 3 and 4, and end -1
        /// reads to the end.
        /// </summary>
        private static IEnumerable<JObject> ReadArray(JsonTextReader reader, int startItemIndex, int endItemIndex)
        {
            int index = -1;

            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.StartObject)
                {
                    index++;

                    if (index < startItemIndex)
                    {
                        JObject.Load(reader); // bỏ qua đọc tốn thời gian
                        continue;
                    }

                    if (endItemIndex >= 0 && index > endItemIndex)
                        yield break;
                    else
                        yield return JObject.Load(reader);
                }
                else if (reader.TokenType == JsonToken.EndArray)
                {
                    yield break;
                }
            }
        }

        /// <summary>
        /// Hàm convert JToken từ Newtonsoft.Json về kiểu .NET mặc định.
        /// </summary>
        public static object ConvertJTokenToDotNet(JToken token)
        {
            if (token == null)
                return null;

            // Mongo extended JSON wrappers may come back as a string, DateTime, long, decimal or
            // byte array. Other objects become Dictionary<string, object> and arrays become
            // List<object>, both built recursively.
            switch (token.Type)
            {
                case JTokenType.Object:
                    return ConvertJObject((JObject)token);

                case JTokenType.Array:
                    var list = new List<object>();
                    foreach (var t in (JArray)token)
                    {
                        list.Add(ConvertJTokenToDotNet(t));
                    }
                    return list;

                // For example, 5 comes back as an int and 5000000000 as a long.
                case JTokenType.Integer:
                    long l = token.Value<long>();
                    if (l >= int.MinValue && l <= int.MaxValue)
                        return (int)l; // chỉ chuyển về int khi nằm trong khoảng int
                    else
                        return l;      // giữ long nếu quá lớn

                // Floats come back as decimal rather than double.
                case JTokenType.Float:
                    return token.Value<decimal>();

                case JTokenType.String:
                    return token.Value<string>();

                case JTokenType.Boolean:
                    return token.Value<bool>();

                case JTokenType.Date:
                    return token.Value<DateTime>();

                case JTokenType.Bytes:
                    return token.Value<byte[]>();

                case JTokenType.Guid:
                    return token.Value<Guid>();

                case JTokenType.TimeSpan:
                    return token.Value<TimeSpan>();

                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;

                // Other token kinds, such as Uri or Raw, come back as the text from ToString.
                default:
                    return token.ToString();
            }
        }


        /// <summary>
        /// Checks the wrapper keys in the fixed order $oid, $date, $numberLong, $numberDecimal,
        /// $binary and converts by the first one present, ignoring any other properties. For
        /// example, {"$numberLong":"42"} becomes the long 42.
        /// </summary>
        private static object ConvertJObject(JObject obj)
        {
            if (obj["$oid"] != null)
                return obj["$oid"].ToString();

            if (obj["$date"] != null)
            {
                var dateToken = obj["$date"];
                // An integer $date is read as milliseconds since the Unix epoch and returned as a
                // UTC DateTime, so 0 gives the epoch itself. Other forms go through Newtonsoft's
                // DateTime conversion.
                if (dateToken.Type == JTokenType.Integer)
                {
                    long millis = dateToken.Value<long>();
                    return DateTimeOffset.FromUnixTimeMilliseconds(millis).UtcDateTime;
                }
                else
                {
                    return dateToken.Value<DateTime>();
                }
            }

            if (obj["$numberLong"] != null)
                return long.Parse(obj["$numberLong"].ToString());

            if (obj["$numberDecimal"] != null)
                return decimal.Parse(obj["$numberDecimal"].ToString(), CultureInfo.InvariantCulture);

            // $binary must hold an object with a base64 property, whose text is decoded to bytes.
            if (obj["$binary"] != null)
                return Convert.FromBase64String(obj["$binary"]["base64"].ToString());

            // A plain object becomes a dictionary whose values are converted recursively.
            Dictionary<string, object> dict = new Dictionary<string, object>();
            foreach (var prop in obj.Properties())
            {
                dict[prop.Name] = ConvertJTokenToDotNet(prop.Value);
            }

            return dict;
        }


        /// <summary>
        /// Turns a Bson value, a list or array of Bson values, or a JToken into plain .NET objects.
        /// Anything else is returned unchanged, and null stays null.
        /// </summary>
        public static object ConvertToNetValue(object value)
        {
            if (value == null)
                return null;

            if (value is MongoDB.Bson.BsonValue)
            {
                // A single Bson value goes through the driver's BsonTypeMapper.
                return MongoDB.Bson.BsonTypeMapper.MapToDotNetValue((MongoDB.Bson.BsonValue)value);
            }
            else if (value is List<MongoDB.Bson.BsonValue>)
            {
                // Each element of a Bson list or array is mapped on its own and collected into a
                // new List<object>, leaving the input untouched.
                List<MongoDB.Bson.BsonValue> arrBson = value as List<MongoDB.Bson.BsonValue>;
                List<object> arrInteger = new List<object>();
                foreach (var x in arrBson)
                {
                    arrInteger.Add(MongoDB.Bson.BsonTypeMapper.MapToDotNetValue(x));
                }
                return arrInteger;
            }
            else if (value is MongoDB.Bson.BsonValue[])
            {
                MongoDB.Bson.BsonValue[] arrBson = value as MongoDB.Bson.BsonValue[];

                List<object> arrInteger = new List<object>();
                foreach (var x in arrBson)
                {
                    arrInteger.Add(MongoDB.Bson.BsonTypeMapper.MapToDotNetValue(x));
                }
                return arrInteger;
            }
            if (value is Newtonsoft.Json.Linq.JToken)
            {
                // JTokens reuse ConvertJTokenToDotNet, so extended JSON wrappers are unwrapped
                // here too.
                return JsonHelper.ConvertJTokenToDotNet((Newtonsoft.Json.Linq.JToken)value);
            }
            else if (value is MongoDB.Bson.BsonArray)
            {
                List<object> arrInteger = new List<object>();
                foreach (var x in (MongoDB.Bson.BsonArray)value)
                {
                    arrInteger.Add(ConvertToNetValue(x));
                }
                return arrInteger;
            }
            else if (value is MongoDB.Bson.BsonDocument)
            {
                MongoDB.Bson.BsonDocument arrBson = value as MongoDB.Bson.BsonDocument;
                Dictionary<string, object> arrInteger = new Dictionary<string, object>();
                foreach (var x in arrBson.Elements)
                {
                    arrInteger[x.Name] = ConvertToNetValue(x.Value);
                }
                return arrInteger;
            }
            else
            {
                return value;
            }
        }
        #endregion
    }
}
