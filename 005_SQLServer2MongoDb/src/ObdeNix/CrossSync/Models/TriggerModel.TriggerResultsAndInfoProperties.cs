/*
 * Reshapes dynamic query results into the row and export structures the sync uses, launches
 * trigger executables, and defines the bindable settings model for one trigger. UpdateRowInfo
 * copies prefixed result values into a single row. UpdateAllData merges a whole result list into
 * the existing row list: it appends rows that lack the "__id__1s" key, refreshes rows that carry
 * it, then drops rows whose id was not returned. ParseExportData and GetAllDataBeforeExport strip
 * or remap bookkeeping columns before export. ExecuteTriggerFile runs a TriggerInfoModel's file
 * and reports failure through the query service and the view model, and TriggerInfoModel raises
 * change notifications so that dependent display properties refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SQLServer2MongoDb.ViewModels;
using System.Security;
using System.ComponentModel.DataAnnotations;
using SQLServer2MongoDb.Services;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using System.IO.Compression;
using System.IO;
using Google;

using SQLServer2MongoDb;

namespace ObdeNix.CrossSync.Models
{
    public partial class TriggerModel
    {
        /// <summary>
        /// Matches each result key against the row's columns. A key equal to "src_" + SQLColumnName
        /// sets that column's SQLDataValue, and a key equal to "dst_" + SelectedFieldItemText sets
        /// its MongoDataValue; keys with neither prefix are ignored. For example, key "src_Name"
        /// updates the column whose SQL name is "Name". A prefixed key with no matching column is
        /// skipped without error, and columns not named in the result keep their previous values.
        /// </summary>
        private void UpdateRowInfo(QueryServiceInfomation.RowInfo rowInfo, object ret)
        {
            IDictionary<string, object> tmp = ret as IDictionary<string, object>;
            foreach (string key in tmp.Keys)
            {
                if (key.StartsWith("src_") || key.StartsWith("dst_"))
                {
                    var value = tmp[key];

                    if (key.StartsWith("src_"))
                    {
                        // Array.Find returns the first match only, so if two columns share a name,
                        // only the earlier one is updated.
                        var columnData = Array.Find(rowInfo.ColumnDatas, x => "src_" + x.D.SQLColumnName == key);
                        if (columnData != null) columnData.SQLDataValue = value;
                    }
                    else
                    {
                        // Destination keys are matched on the selected Mongo field's text, not on
                        // the SQL column name.
                        var columnData = Array.Find(rowInfo.ColumnDatas, x => "dst_" + x.D.SelectedFieldItemText == key);
                        if (columnData != null) columnData.MongoDataValue = value;
                    }
                }
            }

        }
        /// <summary>
        /// Reconciles, in place, the row list passed as allData with the fresh result list in ret,
        /// in three passes. A sequential pass appends a new RowInfo for each result without
        /// "__id__1s". A parallel pass overwrites the SQL values of existing rows by id. A final
        /// pass removes every row with a nonzero _RowId that the parallel pass did not see. If
        /// queryService stops during either of the first two passes, the method returns before the
        /// removal pass.
        /// </summary>
        private void UpdateAllData(QueryServiceInfomation queryService, object allData, object ret)
        {
            List<QueryServiceInfomation.RowInfo> origin = allData as List<QueryServiceInfomation.RowInfo>;
            // The id index is built before any rows are appended, so the rows added below are not
            // in it. Dictionary.Add throws if two existing rows share a _RowId.
            Dictionary<uint, QueryServiceInfomation.RowInfo> oldItemDict = new Dictionary<uint, QueryServiceInfomation.RowInfo>();
            foreach (var i in origin)
            {
                oldItemDict.Add(i._RowId, i);
            }
            List<Object> response = ret as List<object>;
            // Holds the ids found in the result; the removal pass reads it to decide which rows
            // survive.
            SortedSet<uint> listId = new SortedSet<uint>();
            foreach (Object item in response)
            {
                // Checked per item so a stopped query returns promptly; rows already appended stay
                // in origin.
                if (!queryService.IsRunning) return;

                IDictionary<string, Object> obj = item as IDictionary<string, Object>;
                // A result without the id key counts as a new row. It is built from the first
                // existing row's flags and column definitions, so nothing is appended when origin
                // is empty.
                if (!obj.ContainsKey("__id__1s") && origin.Count > 0)
                {
                    var firstItem = origin[0];
                    var newRowInfo = new QueryServiceInfomation.RowInfo(firstItem.ColumnDatas.Length);
                    newRowInfo.HasColumnConverter = firstItem.HasColumnConverter;
                    newRowInfo.HasInsertField = firstItem.HasInsertField;
                    newRowInfo.HasUpdateField = firstItem.HasUpdateField;
                    newRowInfo.GroupValue = firstItem.GroupValue;
                    newRowInfo.GroupValue2 = firstItem.GroupValue2;
                    newRowInfo.IsNeedUpdateDelted = firstItem.IsNeedUpdateDelted;

                    // Columns are filled in the template row's order, so index i lines up with
                    // firstItem.ColumnDatas.
                    short i = 0;
                    foreach (var columnData in firstItem.ColumnDatas)
                    {
                        // The new column shares the template's definition D but holds its own
                        // value.
                        var newColumn = new ColumnDataObj(columnData.D);
                        if (obj.ContainsKey(newColumn.D.SQLColumnName))
                        {
                            newColumn.SQLDataValue = obj[newColumn.D.SQLColumnName];
                        }
                        else
                        {
                            // A column missing from the result is set to null rather than left
                            // unset.
                            newColumn.SQLDataValue = null;
                        }
                        newRowInfo.ColumnDatas[i] = newColumn;
                        i++;
                    }

                    origin.Add(newRowInfo);
                }
            }
            // lockCS serializes Add calls on listId, because SortedSet is not thread-safe and the
            // parallel workers add to it concurrently.
            Object lockCS = new Object();
            // Parallelism is capped at twice the processor count. Column values are written
            // without a lock, which relies on each result id naming a different row.
            Parallel.ForEach(response, new ParallelOptions { MaxDegreeOfParallelism = (Environment.ProcessorCount * 2) }, (item) =>
            {
                if (!queryService.IsRunning) return;

                IDictionary<string, Object> obj = item as IDictionary<string, Object>;
                if (obj.ContainsKey("__id__1s"))
                {
                    // The dynamic read needs the stored value to convert to uint at run time.
                    // oldItemDict[rowId] throws KeyNotFoundException for an id that was not in the
                    // original list.
                    uint rowId = ((dynamic)item).__id__1s;
                    // update key value
                    foreach (var columnData in oldItemDict[rowId].ColumnDatas)
                    {
                        if (obj.ContainsKey(columnData.D.SQLColumnName))
                        {
                            columnData.SQLDataValue = obj[columnData.D.SQLColumnName];
                        }
                        else
                        {
                            // As in the append pass, a column absent from the result is cleared to
                            // null.
                            columnData.SQLDataValue = null;
                        }
                    }
                    lock (lockCS)
                    {
                        listId.Add(rowId);
                    }
                }
            });


            // remove remain items
            List<QueryServiceInfomation.RowInfo> removeItems = null;
            // Example: with original ids {1, 2, 3} and a result holding ids 1 and 3 plus one row
            // without an id, rows 1 and 3 are updated, a new row is appended, and row 2 is
            // removed.
            foreach (var i in origin)
            {
                if (i._RowId != 0 && !listId.Contains(i._RowId))
                {
                    // Removals are gathered first because removing from a List while a foreach
                    // enumerates it throws InvalidOperationException.
                    if (removeItems == null)
                        removeItems = new List<QueryServiceInfomation.RowInfo>();
                    // remove item
                    removeItems.Add(i);
                }
            }

            if (removeItems != null)
            {
                foreach (var i in removeItems)
                {
                    origin.Remove(i);
                }
            }

            oldItemDict.Clear();
        }
        /// <summary>
        /// Copies the top-level fields of ret into a new dictionary. List-valued fields are rebuilt
        /// as lists of dictionaries without the "_ROW_INDEX" and "__id__1s" keys; all other values
        /// pass through unchanged. For example, {"Orders": [{"_ROW_INDEX": 0, "Id": 5}], "Count":
        /// 1} becomes {"Orders": [{"Id": 5}], "Count": 1}.
        /// </summary>
        private IDictionary<string, object> ParseExportData(object ret)
        {
            IDictionary<string, object> rs = ret as IDictionary<string, object>;
            Dictionary<string, object> retRs = new Dictionary<string, object>();
            foreach (var field in rs)
            {
                object fieldValue = null;
                // Only values that are List<object> are treated as row lists; other collection
                // types are copied as they are.
                if (field.Value is List<object>)
                {
                    List<Dictionary<string, object>> rsArray = new List<Dictionary<string, object>>();
                    foreach (var item in (field.Value as List<object>))
                    {
                        IDictionary<string, object> objItem = item as IDictionary<string, object>;
                        Dictionary<string, object> retItem = new Dictionary<string, object>();
                        foreach (var field2 in objItem)
                        {
                            if (field2.Key != "_ROW_INDEX" && field2.Key != "__id__1s")
                            {
                                // Within one item, a repeated key keeps its first value.
                                if (!retItem.ContainsKey(field2.Key)) retItem.Add(field2.Key, field2.Value);
                            }
                        }
                        rsArray.Add(retItem);
                    }
                    fieldValue = rsArray;
                }
                else
                {
                    fieldValue = field.Value;
                }
                // At the top level, a repeated key is overwritten, so the later value wins, unlike
                // the inner loop.
                if (!retRs.ContainsKey(field.Key))
                {
                    retRs.Add(field.Key, fieldValue);
                }
                else
                {
                    retRs[field.Key] = fieldValue;
                }
            }
            return retRs;
        }
        /// <summary>
        /// Rebuilds each named list in ret as a list of dictionaries keyed by Mongo field names,
        /// using the first SimpleColumnData[] in allData as the column map; later entries of
        /// allData are not read. Returns an empty dictionary when allData is null or empty. It also
        /// returns an empty dictionary when the query stops partway, which discards the lists built
        /// so far.
        /// </summary>
        private Dictionary<string, List<Dictionary<string, Object>>> GetAllDataBeforeExport(QueryServiceInfomation queryService, object allData, object ret)
        {
            List<SimpleColumnData[]> origin = allData as List<SimpleColumnData[]>;
            if (origin == null || origin.Count == 0) return new Dictionary<string, List<Dictionary<string, Object>>>();
            SimpleColumnData[] firstData = origin[0];

            // The as-cast succeeds only when ret is a Dictionary<string, List<object>>.
            Dictionary<string, List<Object>> response = ret as Dictionary<string, List<Object>>;

            Dictionary<string, List<Dictionary<string, Object>>> rs = new Dictionary<string, List<Dictionary<string, Object>>>();


            foreach (var key in response)
            {
                if (!queryService.IsRunning) return new Dictionary<string, List<Dictionary<string, object>>>();

                if (!rs.ContainsKey(key.Key))
                {
                    rs.Add(key.Key, new List<Dictionary<string, object>>());
                }

                foreach (var item in key.Value)
                {
                    // Copies the item into a new dictionary through dynamic dispatch to the
                    // Dictionary constructor, so at run time the item must be accepted as an
                    // IDictionary<string, object>.
                    Dictionary<string, Object> obj = new Dictionary<string, object>((dynamic)item);
                    // For CSV and JSON destinations, raw values are stored. For all other types, each
                    // value is wrapped as an ExportDataValueInfo tagged "String".
                    if (queryService.QueryV.MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.CSV ||
                           queryService.QueryV.MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.JSON)
                    {
                        Dictionary<string, Object> itemDict = new Dictionary<string, object>();
                        // Example: with a column mapping SQL "CustName" to Mongo "customer", the
                        // row {"CustName": "A", "Extra": 1} yields {"customer": "A"}. Unmapped
                        // keys and "_ROW_INDEX" are dropped, and a mapped column missing from the
                        // row is left out rather than set to null.
                        foreach (var i in firstData)
                        {
                            if (i.SQLColumnName != "_ROW_INDEX" && obj.ContainsKey(i.SQLColumnName))
                            {
                                // Add throws if two columns map to the same Mongo field name.
                                itemDict.Add(i.MongoFieldName, obj[i.SQLColumnName]);
                            }
                        }
                        rs[key.Key].Add(itemDict);
                    }
                    else
                    {
                        Dictionary<string, Object> itemDict = new Dictionary<string, object>();
                        foreach (var i in firstData)
                        {
                            if (i.SQLColumnName != "_ROW_INDEX" && obj.ContainsKey(i.SQLColumnName))
                            {
                                // Every value is tagged "String", whatever its runtime type.
                                itemDict.Add(i.MongoFieldName, new ExportDataValueInfo { Value = obj[i.SQLColumnName], DataType = "String" });
                            }
                        }
                        rs[key.Key].Add(itemDict);
                    }
                }

            }

            return rs;
        }
        /// <summary>
        /// Builds a ProcessStartInfo for the trigger's file, starts it, and waits for exit unless
        /// the trigger is asynchronous. Arguments come from TriggerFile.Prepoprocess, which
        /// receives the data cast to ExecTriggerData (null if it is another type), the query's
        /// LastOrderValue and the optional row. On any exception it sets
        /// queryService.RunTriggerFailed, sets query.ForceStop for per-item stop-on-error triggers,
        /// and rethrows.
        /// </summary>
        private void ExecuteTriggerFile(TriggerInfoModel trigger, QueryViewModel query, Object data, QueryServiceInfomation queryService, QueryServiceInfomation.RowInfo rowInfo = null)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo();

                // The working directory is the file's own folder, so relative paths used by the
                // launched program resolve there.
                info.WorkingDirectory = new System.IO.FileInfo(trigger.TriggerFile.FilePath).Directory.FullName;

                string finalPara = trigger.TriggerFile.Prepoprocess(data as ExecTriggerData, query.LastOrderValue, rowInfo);
                // A .bat file is started through cmd.exe /c with its path quoted, so paths
                // containing spaces work. The processed arguments follow the path.
                if (trigger.TriggerFile.FilePath.ToLower().EndsWith(".bat"))
                {
                    info.FileName = "cmd.exe";
                    info.Arguments = "/c \"" + trigger.TriggerFile.FilePath + "\"";
                    if (!string.IsNullOrWhiteSpace(finalPara)) info.Arguments = info.Arguments + " " + finalPara;
                }
                else
                {
                    info.FileName = trigger.TriggerFile.FilePath;
                    if (!string.IsNullOrWhiteSpace(finalPara)) info.Arguments = finalPara;
                }

                // Shell execute is off by default; ProcessStartInfo needs it off for
                // UserName/Password and CreateNoWindow to take effect.
                info.UseShellExecute = false;
                info.CreateNoWindow = trigger.TriggerFile.RunWithoutWindows;
                if (trigger.TriggerFile.RunWithoutWindows)
                {
                    info.WindowStyle = ProcessWindowStyle.Hidden;
                }
                if (trigger.TriggerFile.RunAsAdministrator)
                {
                    info.Verb = "runas";
                    // The "runas" verb is used only with shell execute, while credentials need it
                    // off. So shell execute is turned on only when the user name or password is
                    // blank; when both are given, the process runs under those credentials and the
                    // verb has no effect.
                    info.UseShellExecute = string.IsNullOrWhiteSpace(trigger.TriggerFile.UserName) || string.IsNullOrWhiteSpace(trigger.TriggerFile.PassWord);
                }
                if (!string.IsNullOrWhiteSpace(trigger.TriggerFile.UserName) && !string.IsNullOrWhiteSpace(trigger.TriggerFile.PassWord))
                {
                    // ProcessStartInfo.Password takes a SecureString, so the stored plain password
                    // is appended to it one character at a time.
                    SecureString password = new SecureString();
                    if (!string.IsNullOrWhiteSpace(trigger.TriggerFile.Domain))
                    {
                        info.Domain = trigger.TriggerFile.Domain;
                    }
                    info.UserName = trigger.TriggerFile.UserName;
                    string unSecurePwd = trigger.TriggerFile.PassWord;
                    for (int i = 0; i < unSecurePwd.Length; i++) password.AppendChar(unSecurePwd[i]);
                    unSecurePwd = "";
                    info.Password = password;
                }
                Process p = new Process();
                p.StartInfo = info;
                p.Start();
                // A synchronous trigger blocks the calling thread until the process exits. The
                // exit code is not read here, so only failures to set up or start the process
                // reach the catch.
                if (!trigger.TriggerFile.Asynchronous)
                {
                    p.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                queryService.RunTriggerFailed = true;
                if (trigger.StopIfError)
                {
                    // Times 5 and 9 are the per-item times ("Run each item sync" and "Run before
                    // each item sync" in TriggerTimeName). For any other time, StopIfError leaves
                    // ForceStop untouched and only RunTriggerFailed is set.
                    if (trigger.TriggerTime == 5 || trigger.TriggerTime == 9)
                    {
                        query.ForceStop = true;
                    }
                }
                // Rethrows so the caller also sees the failure after the flags are set.
                throw ex;
            }
        }
        public partial class TriggerInfoModel : BaseModel
        {
            #region Field region
            private bool _stopIfError;
            private TriggerTypeEnum _triggerType;
            private int _order = 0;
            /// <summary>
            /// Holds one settings object per trigger kind. TriggerType picks which one Detail,
            /// FullDetail and IsEnableSaveButton read, and that object must be non-null when they
            /// are read.
            /// </summary>
            private TriggerFileModel _triggerFile;
            private TriggerAPIModel _triggerApi;
            private TriggerCSharpScriptModel _triggerCSharpScript;

            private TriggerSendMailModel _triggerSendMail;
            private TriggerDownloadGCPFileModel _triggerDownloadGCP;
            private TriggerUploadGCPFileModel _triggerUploadGCP;
            private TriggerZipAndUnzipModel _triggerZipUnZip;
            /// <summary>
            /// Caches the Detail text; null means it has not been computed yet.
            /// </summary>
            private string _detail = null;

            /// <summary>
            /// Marked JsonIgnore, so the delegate is not written to or read from JSON with the
            /// trigger settings.
            /// </summary>
            [JsonIgnore]
            public Action<string, int> OnEmailBodyChanged;
            #endregion
            #region Property
            private bool _isUI;

            public bool IsEnable
            {
                get
                {
                    return _isEnable;
                }
                set
                {
                    _isEnable = value;
                    OnPropertyChanged("IsEnable");
                }
            }
            public string Name
            {
                get { return _name; }
                set
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
            public bool StopIfError
            {
                get { return _stopIfError; }
                set
                {
                    _stopIfError = value;
                    OnPropertyChanged("StopIfError");
                }
            }
            /// <summary>
            /// Also notifies TypeName and TriggerTypeSelectedIndex, which are computed from this
            /// value, and then calls UpdateWhenTriggerTypeChanged.
            /// </summary>
            public TriggerTypeEnum TriggerType
            {
                get { return _triggerType; }
                set
                {
                    _triggerType = value;
                    OnPropertyChanged("TriggerType");
                    OnPropertyChanged("TypeName");
                    OnPropertyChanged("TriggerTypeSelectedIndex");
                    UpdateWhenTriggerTypeChanged();
                }
            }
            /// <summary>
            /// Returns the enum member's name. The setter is empty, so writes from a binding are
            /// discarded.
            /// </summary>
            public string TypeName
            {
                get { return TriggerType.ToString(); }
                set { }
            }
            public int Order
            {
                get { return _order; }
                set
                {
                    _order = value;
                    OnPropertyChanged("Order");
                }
            }
            /// <summary>
            /// Converts between selection index and enum by integer value: index n selects the
            /// TriggerTypeEnum member whose value is n, and setting it goes through the TriggerType
            /// setter with all of its notifications.
            /// </summary>
            [JsonIgnore]
            public int TriggerTypeSelectedIndex
            {
                get { return (int)TriggerType; }
                set { TriggerType = (TriggerTypeEnum)value; }
            }

            /// <summary>
            /// Also notifies TriggerTimeName, which is derived from this value.
            /// </summary>
            public byte TriggerTime
            {
                get
                {
                    return _triggerTime;
                }
                set
                {
                    _triggerTime = value;
                    OnPropertyChanged("TriggerTime");
                    OnPropertyChanged("TriggerTimeName");
                }
            }

            /// <summary>
            /// Maps the stored byte to display text. 0, 1 and any value not listed fall through to
            /// "Run when query start".
            /// </summary>
            public string TriggerTimeName
            {
                get
                {
                    switch (TriggerTime)
                    {
                        case 2:
                            return "Run when query finished";
                        case 3:
                            return "Run before syncing";
                        case 4:
                            return "Run after syncing";
                        case 5:
                            return "Run each item sync";
                        case 9:
                            return "Run before each item sync";
                        case 6:
                            return "Get sync data error";
                        case 7:
                            return "When there is an error";
                        case 8:
                            return "Sync Folder";
                        case 10:
                            return "Before Export";
                        default:
                            return "Run when query start";
                    }
                }
                set
                {
                }
            }

            public TriggerFileModel TriggerFile
            {
                get { return _triggerFile; }
                set
                {
                    _triggerFile = value;
                    OnPropertyChanged("TriggerFile");
                }
            }
            public TriggerAPIModel TriggerApi
            {
                get { return _triggerApi; }
                set
                {
                    _triggerApi = value;
                    OnPropertyChanged("TriggerApi");
                }
            }
            public TriggerCSharpScriptModel TriggerCSharpScript
            {
                get { return _triggerCSharpScript; }
                set
                {
                    _triggerCSharpScript = value;
                    OnPropertyChanged("TriggerCSharpScript");
                }
            }

            public TriggerSendMailModel TriggerSendMail
            {
                get { return _triggerSendMail; }
                set { _triggerSendMail = value; OnPropertyChanged("TriggerSendMail"); }
            }
            public TriggerDownloadGCPFileModel TriggerDownloadGCP
            {
                get { return _triggerDownloadGCP; }
                set { _triggerDownloadGCP = value; OnPropertyChanged("TriggerDownloadGCP"); }
            }
            public TriggerUploadGCPFileModel TriggerUploadGCP
            {
                get { return _triggerUploadGCP; }
                set { _triggerUploadGCP = value; OnPropertyChanged("TriggerUploadGCP"); }
            }
            public TriggerZipAndUnzipModel TriggerZipUnZip
            {
                get { return _triggerZipUnZip; }
                set { _triggerZipUnZip = value; OnPropertyChanged("TriggerZipUnZip"); }
            }
            /// <summary>
            /// Computed on first read and kept in _detail, so later reads return the cached text
            /// even if TriggerType or the settings change. For a type with no case, _detail stays
            /// null and is recomputed on the next read. The API, File, SendMail and GCP texts pass
            /// through GetShortDetail; the zip text does not.
            /// </summary>
            [JsonIgnore]
            public string Detail
            {
                get
                {
                    if (_detail == null)
                    {
                        switch (TriggerType)
                        {
                            case TriggerTypeEnum.API:
                                _detail = "Send to API: " + GetShortDetail(TriggerApi.APIUrl); break;
                            case TriggerTypeEnum.CSharpScript:
                                _detail = "Execute csharp script"; break;
                            case TriggerTypeEnum.File:
                                _detail = "Execute file: " + GetShortDetail(TriggerFile.FilePath); break;
                            case TriggerTypeEnum.SendMail:
                                _detail = "Send mail: " + GetShortDetail(TriggerSendMail.Subject); break;
                            case TriggerTypeEnum.DownloadGCP:
                                _detail = "Download file: " + GetShortDetail(string.IsNullOrWhiteSpace(TriggerDownloadGCP.DownloadFileName) ? TriggerDownloadGCP.BucketName : TriggerDownloadGCP.DownloadFileName); break;
                            case TriggerTypeEnum.UploadGCP:
                                _detail = "Upload file: " + GetShortDetail(string.IsNullOrWhiteSpace(TriggerUploadGCP.UploadFile) ? TriggerUploadGCP.BucketName : TriggerUploadGCP.UploadFile); break;
                            case TriggerTypeEnum.ZipAndUnzip: _detail = (TriggerZipUnZip.Unzip ? "UnZip" : "Zip") + " file " + (TriggerZipUnZip.Unzip ? TriggerZipUnZip.FilePath : TriggerZipUnZip.FileName); break;
                        }
                    }

                    return _detail;
                }
                set
                {
                }
            }
            /// <summary>
            /// Same wording as Detail, but with the values not shortened, recomputed on every read,
            /// and an empty string for an unmatched type.
            /// </summary>
            [JsonIgnore]
            public string FullDetail
            {
                get
                {
                    switch (TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            return "Send to API: " + TriggerApi.APIUrl;
                        case TriggerTypeEnum.CSharpScript:
                            return "Execute csharp script";
                        case TriggerTypeEnum.File:
                            return "Execute file: " + TriggerFile.FilePath;
                        case TriggerTypeEnum.SendMail:
                            return "Send mail: " + TriggerSendMail.Subject;
                        case TriggerTypeEnum.DownloadGCP:
                            return "Download file: " + (string.IsNullOrWhiteSpace(TriggerDownloadGCP.DownloadFileName) ? TriggerDownloadGCP.BucketName : TriggerDownloadGCP.DownloadFileName);
                        case TriggerTypeEnum.UploadGCP:
                            return "Upload file: " + (string.IsNullOrWhiteSpace(TriggerUploadGCP.UploadFile) ? TriggerUploadGCP.BucketName : TriggerUploadGCP.UploadFile);
                        case TriggerTypeEnum.ZipAndUnzip:
                            return (TriggerZipUnZip.Unzip ? "UnZip" : "Zip") + " file " + (
               TriggerZipUnZip.Unzip ? TriggerZipUnZip.FilePath :
               TriggerZipUnZip.FileName);
                        default:
                            return string.Empty;
                    }
                }
                set
                {
                }
            }
            /// <summary>
            /// Falls back to FullDetail when Name is null, empty or whitespace.
            /// </summary>
            [JsonIgnore]
            public string TriggerName
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(Name)) return FullDetail;
                    return Name;
                }
                set
                {
                }
            }            

            /// <summary>
            /// Delegates to IsValid on the settings object for the current type; any other type
            /// returns false.
            /// </summary>
            [JsonIgnore]
            public bool IsEnableSaveButton
            {
                get
                {
                    switch (TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            return TriggerApi.IsValid();
                        case TriggerTypeEnum.CSharpScript:
                            return TriggerCSharpScript.IsValid();
                        case TriggerTypeEnum.File:
                            return TriggerFile.IsValid();
                        case TriggerTypeEnum.SendMail:
                            return TriggerSendMail.IsValid();
                        case TriggerTypeEnum.DownloadGCP:
                            return TriggerDownloadGCP.IsValid();
                        case TriggerTypeEnum.UploadGCP:
                            return TriggerUploadGCP.IsValid();
                        case TriggerTypeEnum.ZipAndUnzip:
                            return TriggerZipUnZip.IsValid();
                    }

                    return false;
                }

                set { }
            }
            #endregion
            #region Command
            /// <summary>
            /// This and the other commands below are JsonIgnore, so only the trigger settings are
            /// serialized.
            /// </summary>
            [JsonIgnore]
            public ICommand OnChooseFile { get; set; }
            [JsonIgnore]
            public ICommand OnShowExpandEmailBodyClick { set; get; }
            [JsonIgnore]
            public ICommand OnShowExpandEmailStatusClick { set; get; }
            [JsonIgnore]
            public ICommand OnShowExpandAPIStatusClick { set; get; }
            [JsonIgnore]
            public ICommand OnShowExpandToMailsClick { set; get; }
            [JsonIgnore]
            public ICommand OnShowExpandCCClick { set; get; }
            [JsonIgnore]
            public ICommand OnShowExpandAPIBodyClick { set; get; }
            [JsonIgnore]
            public ICommand OnAddAttachmentClick { set; get; }
            [JsonIgnore]
            public ICommand OnCustomAttachmentScript { set; get; }

            [JsonIgnore]
            public ICommand OnShowListEmailSetting { set; get; }
            #endregion
            #region Google cloud storage
            [JsonIgnore]
            public ICommand OnLoadBucketList { set; get; }
            [JsonIgnore]
            public ICommand OnLoadDownloadFileList { set; get; }
            [JsonIgnore]
            public ICommand OnChooseGCPOutputFolder { set; get; }    

            [JsonIgnore]
            public ICommand OnChooseGCPUploadFile { set; get; }
            [JsonIgnore]
            public ICommand OnShowListGCPKey { set; get; }
            [JsonIgnore]
            public ICommand OnAddNewGCPAction { set; get; }
            [JsonIgnore]
            public ICommand OnDeleteGCPAction { set; get; }
            [JsonIgnore]
            public ICommand OnShowCustomCode { set; get; }
            #endregion
            [JsonIgnore]
            public ICommand OnZipAndUnZipTyleSelectionChanged { set; get; }

            [JsonIgnore]
            public ICommand OnOpenFileBrowser { get; set; }
            /// <summary>
            /// Window reference, also excluded from JSON.
            /// </summary>
            [JsonIgnore]
            public Window ParentWindow { get; set; }
        }

    }
}
