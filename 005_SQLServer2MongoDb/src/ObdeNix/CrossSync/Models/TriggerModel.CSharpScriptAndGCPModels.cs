/*
 * These nested models hold the settings of four trigger kinds: a C# script, a GCP bucket download,
 * a GCP bucket upload, and zip/unzip. Each kind has a Clone that copies its settings into a fresh
 * instance bound to a new callback, an IsChanged that compares it field by field with another
 * instance, and an IsValid that checks its required fields. The script and GCP models call the
 * onValidChanged callback when a field that IsValid depends on is set. They also build
 * ExpandoObject parameter bags from row data, ExecTriggerData and templates. The GCP models
 * resolve placeholders such as [YYYY], [token] and [orderValue] in Prepoprocess before those
 * values go into GetBeforeDownloadActionParam.
 */
using Google.Apis.Auth.OAuth2;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using ObdeNix.CrossSync.Services;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ObdeNix.CrossSync.Models
{
    public partial class TriggerModel : BaseModel
    {
        public partial class TriggerAPIModel : BaseModel
        {          
        }
        /// <summary>
        /// Holds the script text of a C# script trigger. It turns row data and trigger results into
        /// dynamic objects whose keys the script reads as members, for example data.items.
        /// </summary>
        public class TriggerCSharpScriptModel
        {
            /// <summary>
            /// May be null. It is called after every Content assignment so the owner can re-run
            /// IsValid.
            /// </summary>
            private Action _onValidChanged;
            /// <summary>
            /// Default script text. It contains a load directive and an empty class, and it is not
            /// blank, so IsValid is already true on a fresh instance.
            /// </summary>
            private string _content = @"#load ""ICSharpCode.AvalonEdit.dll""
namespace ObdeNix.CrossSync.Trigger_CSharpScript {
    public class Tigger { 
    }
}";
            public string Content
            {
                get
                {
                    return _content;
                }
                set
                {
                    // The field is stored before the callback runs, so the callback sees the new
                    // text. The null check is needed because the constructor accepts a null
                    // callback.
                    _content = value;
                    if (_onValidChanged != null)
                    {
                        _onValidChanged();
                    }
                }
            }

            /// <summary>
            /// Assigns the callback directly, so constructing an instance never calls it. Content
            /// keeps the default template.
            /// </summary>
            public TriggerCSharpScriptModel(Action onValidChanged)
            {
                _onValidChanged = onValidChanged;
            }
            /// <summary>
            /// The object initializer goes through the Content setter after the constructor has
            /// stored the new callback. As a result, the new callback (not the source's) is called
            /// once during cloning if it is non-null.
            /// </summary>
            public TriggerCSharpScriptModel Clone(Action onValidChanged)
            {
                return new TriggerCSharpScriptModel(onValidChanged)
                {
                    Content = Content
                };
            }
            /// <summary>
            /// Ordinal string comparison of Content only. src must not be null, or reading
            /// src.Content throws NullReferenceException.
            /// </summary>
            public bool IsChanged(TriggerCSharpScriptModel src)
            {
                if (Content != src.Content)
                {
                    return true;
                }
                return false;
            }
            /// <summary>
            /// A null, empty or whitespace-only script is invalid. Any other text is accepted
            /// without parsing.
            /// </summary>
            public bool IsValid()
            {
                if (string.IsNullOrWhiteSpace(Content))
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// try get value from row information
            /// </summary>
            public dynamic Prepoprocess(QueryServiceInfomation.RowInfo rowInfo, dynamic data)
            {
                // Viewing the ExpandoObject as IDictionary lets keys built at runtime be added.
                // The script then reads them as dynamic members.
                dynamic param = new ExpandoObject();
                var paramDic = param as IDictionary<string, Object>;
                // Each column adds two keys: "src_" plus the SQL column name maps to the SQL
                // value, and "dst_" plus the selected field text maps to the Mongo value. For
                // example, column Id mapped to _id gives src_Id and dst__id. The ContainsKey
                // guards keep the first column when names repeat; without them, Add would throw
                // ArgumentException.
                foreach (var column in rowInfo.ColumnDatas)
                {
                    if (!paramDic.ContainsKey("src_" + column.D.SQLColumnName))
                    {
                        paramDic.Add("src_" + column.D.SQLColumnName, column.SQLDataValue);
                    }
                    if (!paramDic.ContainsKey("dst_" + column.D.SelectedFieldItemText))
                    {
                        paramDic.Add("dst_" + column.D.SelectedFieldItemText, column.MongoDataValue);
                    }
                }
                // data is dynamic, so the type test guards the cast. Response entries are added
                // only under keys no column has already taken, so column values win on a clash.
                // Unlike the other overload, null response values are added here.
                if (data != null && data is ExecTriggerData)
                {
                    ExecTriggerData execTriggerData = data as ExecTriggerData;
                    if (execTriggerData.ResponseDatas != null)
                    {
                        foreach (var item in execTriggerData.ResponseDatas)
                        {
                            if (!paramDic.ContainsKey(item.Key))
                            {
                                paramDic.Add(item.Key, item.Value);
                            }
                        }
                    }
                }
                return param;
            }

            /// <summary>
            /// Builds the parameter bag for one trigger run in a fixed order. First come
            /// orderValue, apiToken, requestUrl and exportFilePath, then non-null response entries,
            /// then items, CustomBody and CustomQuery. The last three use the indexer when the key
            /// already exists, so they replace a response entry of the same name; the earlier keys
            /// are never overwritten.
            /// </summary>
            public dynamic Prepoprocess(QueryServiceInfomation queryService, TriggerInfoModel trigger, ExecTriggerData data, dynamic allData, dynamic orderValue, CustomQueryFilter customQueryFilter)
            {
                dynamic param = new ExpandoObject();
                var paramDic = param as IDictionary<string, Object>;

                // The dictionary is still empty here. The four literal keys below are all
                // distinct, so these Add calls cannot collide.
                if (orderValue != null)
                {
                    paramDic.Add("orderValue", orderValue);
                }
                if (data != null)
                {
                    if (data.Token != null)
                    {
                        paramDic.Add("apiToken", data.Token);
                    }
                    if (data.Url != null)
                    {
                        paramDic.Add("requestUrl", data.Url);
                    }
                    if (data.ExportFilePath != null)
                    {
                        paramDic.Add("exportFilePath", data.ExportFilePath);
                    }
                    if (data.ResponseDatas != null)
                    {
                        // Null values are skipped. A response key equal to one of the four keys
                        // above is dropped, so those keys keep their values.
                        foreach (var item in data.ResponseDatas)
                        {
                            if (item.Value != null)
                            {
                                if (!paramDic.ContainsKey(item.Key))
                                {
                                    paramDic.Add(item.Key, item.Value);
                                }
                            }
                        }
                    }
                }
                // items is built only when allData is a list of RowInfo, the trigger is a C#
                // script, and the script text contains "data.items". The substring test avoids
                // building a row for every record when the script never reads them. Short-circuit
                // evaluation reads TriggerCSharpScript only after the type check. setDest is true
                // when TriggerTime equals AfterSyncing.
                if (allData != null && allData is List<QueryServiceInfomation.RowInfo> && trigger.TriggerType == TriggerTypeEnum.CSharpScript && trigger.TriggerCSharpScript.Content.Contains("data.items"))
                {
                    if (!paramDic.ContainsKey("items"))
                    {
                        // Add for a new key, or the indexer below when a response entry named
                        // items already exists, so the row list always wins.
                        paramDic.Add("items", GetRows(queryService, allData as List<QueryServiceInfomation.RowInfo>, trigger.TriggerTime == (byte)TriggerTimeEnum.AfterSyncing));
                    }
                    else
                    {
                        paramDic["items"] = GetRows(queryService, allData as List<QueryServiceInfomation.RowInfo>, trigger.TriggerTime == (byte)TriggerTimeEnum.AfterSyncing);
                    }
                }
                // Same as the block above for a list of SimpleColumnData arrays. allData has only
                // one runtime type, so at most one of the two blocks runs.
                if (allData != null && allData is List<SimpleColumnData[]> && trigger.TriggerType == TriggerTypeEnum.CSharpScript && trigger.TriggerCSharpScript.Content.Contains("data.items"))
                {
                    if (!paramDic.ContainsKey("items"))
                    {
                        paramDic.Add("items", GetRows(queryService, allData as List<SimpleColumnData[]>, trigger.TriggerTime == (byte)TriggerTimeEnum.AfterSyncing));
                    }
                    else
                    {
                        paramDic["items"] = GetRows(queryService, allData as List<SimpleColumnData[]>, trigger.TriggerTime == (byte)TriggerTimeEnum.AfterSyncing);
                    }
                }
                // CustomBody and CustomQuery are applied last, so they replace any response entry
                // with the same name.
                if (customQueryFilter != null && customQueryFilter.CustomBody != null)
                {
                    if (!paramDic.ContainsKey("CustomBody"))
                    {
                        paramDic.Add("CustomBody", customQueryFilter.CustomBody);
                    }
                    else
                    {
                        paramDic["CustomBody"] = customQueryFilter.CustomBody;
                    }
                }
                if (customQueryFilter != null && customQueryFilter.CustomQuery != null)
                {
                    if (!paramDic.ContainsKey("CustomQuery"))
                    {
                        paramDic.Add("CustomQuery", customQueryFilter.CustomQuery);
                    }
                    else
                    {
                        paramDic["CustomQuery"] = customQueryFilter.CustomQuery;
                    }
                }
                return param;
            }
            /// <summary>
            /// Converts each RowInfo into an ExpandoObject. With setDest true, every column gives a
            /// src_/dst_ pair. With setDest false, every column gives a plain SQL column name key,
            /// and the item also gets a running number under "__id__1s". The same number is written
            /// back into the RowInfo, so the caller's rows can be matched to the script's items.
            /// </summary>
            List<object> GetRows(QueryServiceInfomation queryService, List<QueryServiceInfomation.RowInfo> rowInfoList, bool setDest)
            {
                List<object> list = new List<object>();
                // The numbering starts at 1 for every call. For example, three rows with setDest
                // false get the ids 1, 2 and 3.
                uint _RowId = 1;
                foreach (var rowInfo in rowInfoList)
                {
                    // Checked before each row. If the query service stops, the rows built so far
                    // are returned, so the list can be shorter than rowInfoList.
                    if (!queryService.IsRunning)
                    {
                        return list;
                    }
                    dynamic item = new ExpandoObject();
                    var itemDic = item as IDictionary<string, Object>;
                    foreach (var column in rowInfo.ColumnDatas)
                    {
                        if (setDest)
                        {
                            //before save
                            var srcKey = "src_" + column.D.SQLColumnName;
                            // A repeated column name keeps its first value. Without the guard, Add
                            // would throw ArgumentException.
                            if (!itemDic.ContainsKey(srcKey))
                            {
                                itemDic.Add(srcKey, column.SQLDataValue);
                            }
                            var key = "dst_" + column.D.SelectedFieldItemText;
                            if (!itemDic.ContainsKey(key))
                            {
                                itemDic.Add(key, column.MongoDataValue);
                            }                            
                        }
                        else
                        {
                            //after save
                            var key = column.D.SQLColumnName;
                            // Only SQL values appear in this mode, keyed by the bare column name,
                            // so a script reads item.Name rather than item.src_Name.
                            if (!itemDic.ContainsKey(key))
                            {
                                itemDic.Add(key, column.SQLDataValue);
                            }
                        }
                        
                    }
                    if (!setDest)
                    {
                        // RowInfo is a reference type (a struct could not be assigned through the
                        // foreach variable), so this assignment changes the caller's row object.
                        rowInfo._RowId = _RowId;
                        itemDic.Add("__id__1s", rowInfo._RowId);
                        _RowId++;
                    }
                    list.Add(item);
                   
                }
                return list;
            }

            /// <summary>
            /// Same conversion for rows held as SimpleColumnData arrays. The names come from
            /// SQLColumnName and MongoFieldName and the values from SQLValue and MongoValue. The
            /// running id appears only in the item dictionary, because these rows have no field
            /// that receives it.
            /// </summary>
            List<object> GetRows(QueryServiceInfomation queryService, List<SimpleColumnData[]> rowInfoList, bool setDest)
            {
                List<object> list = new List<object>();
                uint _RowId = 1;   
                foreach (var rowInfo in rowInfoList)
                {
                    // Stops early in the same way as the RowInfo overload and returns the partial
                    // list.
                    if (!queryService.IsRunning)
                    {
                        return list;
                    }
                    dynamic item = new ExpandoObject();
                    var itemDic = item as IDictionary<string, Object>;
                    
                    foreach (var column in rowInfo)
                    {
                        if (setDest)
                        {
                            var srcKey = "src_" + column.SQLColumnName;
                            if (!itemDic.ContainsKey(srcKey))
                            {
                                itemDic.Add(srcKey, column.SQLValue);
                            }
                            var key = "dst_" + column.MongoFieldName;
                            if (!itemDic.ContainsKey(key))
                            {
                                itemDic.Add(key, column.MongoValue);
                            }                            
                        }
                        else
                        {
                            var key = column.SQLColumnName;
                            if (!itemDic.ContainsKey(key))
                            {
                                itemDic.Add(key, column.SQLValue);
                            }                            
                        }
                        
                    }
                    if (!setDest)
                    {
                        // With setDest false, for example, two rows give items numbered 1 and 2.
                        itemDic.Add("__id__1s", _RowId);
                        _RowId++;
                    }
                    list.Add(item);
                }
                return list;
            }
           

        }

        /// <summary>
        /// Settings for downloading a file from a GCP bucket. It holds the key, a bucket name
        /// template, download and output file templates, flags, and a list of actions. Property
        /// setters raise OnPropertyChanged so bound views stay in sync.
        /// </summary>
        public class TriggerDownloadGCPFileModel : BaseModel
        {
            /// <summary>
            /// Called only from the GCPKey and BucketName setters, the two fields IsValid depends
            /// on.
            /// </summary>
            private Action _onValidChanged;         
            private string _gcpKey = "";
            private string _bucketName = "";
            private bool _ignore = false;
            private bool _delete = false;
            private string _downloadFileName = "";
            private string _outputFolder = "";
            private string _fileName = "";
            /// <summary>
            /// Set up in the constructor. The list may be replaced through ActionList, including by
            /// null, which GenActionId, Clone and IsChanged each handle.
            /// </summary>
            private ObservableCollection<ActionSetting> _actionList;

            public string GCPKey
            {
                get
                {
                    return _gcpKey;
                }
                set
                {
                    // Besides GCPKey, change notices go out for the two derived flags, because
                    // they are computed from this value and a bound view would not otherwise
                    // refresh them.
                    _gcpKey = value;
                    if (_onValidChanged != null)
                    {
                        _onValidChanged();
                    }
                    OnPropertyChanged("GCPKey");
                    OnPropertyChanged("IsEnableBucket");
                    OnPropertyChanged("IsEnableDownloadFileName");
                }
            }
            public string BucketName
            {
                get
                {
                    return _bucketName;
                }
                set
                {
                    // Same notices as GCPKey, because IsEnableDownloadFileName also depends on the
                    // bucket name.
                    _bucketName = value;
                    if (_onValidChanged != null)
                    {
                        _onValidChanged();
                    }
                    OnPropertyChanged("BucketName");
                    OnPropertyChanged("IsEnableBucket");
                    OnPropertyChanged("IsEnableDownloadFileName");
                }
            }
            public string DownloadFileName { get { return _downloadFileName; } set { _downloadFileName = value; OnPropertyChanged("DownloadFileName"); } }
            public string OutputFolder { get { return _outputFolder; } set { _outputFolder = value; OnPropertyChanged("OutputFolder"); } }
            public string FileName { get { return _fileName; } set { _fileName = value; OnPropertyChanged("FileName"); } }
            public bool Ignore { get { return _ignore; } set { _ignore = value; OnPropertyChanged("Ignore"); } }
            public bool Delete { get { return _delete; } set { _delete = value; OnPropertyChanged("Delete"); } }

            public ObservableCollection<ActionSetting> ActionList { get { return _actionList; } set { _actionList = value; OnPropertyChanged("ActionList"); } }

            /// <summary>
            /// Derived from GCPKey. JsonIgnore keeps the flag out of serialized settings, and
            /// assignments through the empty setter have no effect.
            /// </summary>
            [JsonIgnore]
            public bool IsEnableBucket { get { return !string.IsNullOrWhiteSpace(GCPKey); } set { } }
            /// <summary>
            /// True only when both the key and the bucket are non-blank. For example, key "k" with
            /// bucket "  " gives IsEnableBucket true and this flag false.
            /// </summary>
            [JsonIgnore]
            public bool IsEnableDownloadFileName { get { return IsEnableBucket && !string.IsNullOrWhiteSpace(BucketName); } set { } }

            /// <summary>
            /// The OutputFolder default is a CrossSyncGCP folder under the user's temp path.
            /// ActionList starts empty and non-null, so Clone can add to it without a check.
            /// </summary>
            public TriggerDownloadGCPFileModel(Action onValidChanged)
            {
                _onValidChanged = onValidChanged;
                OutputFolder = Path.Combine(Path.GetTempPath(), "CrossSyncGCP");
                ActionList = new ObservableCollection<ActionSetting>();
            }

            /// <summary>
            /// Returns the highest action Id plus one, so gaps are never reused. Ids 1, 4 and 2
            /// give 5, and an empty or null list gives 1. For a maximum of 32767, the cast of 32768
            /// back to Int16 wraps to -32768 in the default unchecked context.
            /// </summary>
            public Int16 GenActionId()
            {
                Int16 maxId = 0;
                if (ActionList != null)
                {
                    foreach (var action in ActionList)
                    {
                        if (action.Id > maxId)
                        {
                            maxId = action.Id;
                        }
                    }
                }
                return (Int16)(maxId + 1);
            }

            /// <summary>
            /// Only the key and the bucket are required. A blank download file name still passes.
            /// </summary>
            public bool IsValid()
            {
                if (string.IsNullOrWhiteSpace(GCPKey)
                    || string.IsNullOrWhiteSpace(BucketName))
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Copying through the setters calls the new callback once for GCPKey and once for
            /// BucketName, and raises every property change. OutputFolder replaces the temp default
            /// set by the constructor.
            /// </summary>
            public TriggerDownloadGCPFileModel Clone(Action onValidChanged)
            {
                var trigger = new TriggerDownloadGCPFileModel(onValidChanged);
                trigger.GCPKey = GCPKey;
                trigger.BucketName = BucketName;
                trigger.DownloadFileName = DownloadFileName;
                trigger.OutputFolder = OutputFolder;
                trigger.FileName = FileName;
                trigger.Ignore = Ignore;
                trigger.Delete = Delete;
                if (ActionList != null)
                {
                    // Each action is copied with the ActionSetting copy constructor, so edits to
                    // the clone's actions leave the source's untouched. A null source list leaves
                    // the clone with an empty list.
                    foreach (var action in ActionList)
                    {
                        trigger.ActionList.Add(new ActionSetting(action));
                    }
                }
                return trigger;

            }
            /// <summary>
            /// Compares the scalar settings first and then the action lists. A list that is null on
            /// only one side, or a difference in count, means changed. Otherwise the lists are
            /// compared pairwise by position, so the same actions in a different order count as a
            /// change.
            /// </summary>
            public bool IsChanged(TriggerDownloadGCPFileModel src)
            {
                if (
                    GCPKey != src.GCPKey ||
                    BucketName != src.BucketName ||
                    DownloadFileName != src.DownloadFileName ||
                    OutputFolder != src.OutputFolder ||
                    FileName != src.FileName ||
                    Ignore != src.Ignore ||
                    Delete != src.Delete
                    )
                {
                    return true;
                }

                if (ActionList != null && src.ActionList == null)
                {
                    return true;
                }
                else if (ActionList == null && src.ActionList != null)
                {
                    return true;
                }
                else
                {
                    if (ActionList.Count != src.ActionList.Count)
                    {
                        return true;
                    }
                    else
                    {
                        for (var i = 0; i < ActionList.Count; i++)
                        {
                            if (ActionList[i].IsChanged(src.ActionList[i]))
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Resolves the time placeholders in the bucket name with the current local time.
            /// Nothing else is substituted.
            /// </summary>
            public string GetBucketName()
            {
                var now = DateTime.Now;
                return ReplaceTimeFormat(now, BucketName);
            }

            /// <summary>
            /// Tokens are case sensitive: [MM] is the month and [mm] is the minute. Month, day,
            /// hour, minute and second are zero-padded to two digits, milliseconds to three, and
            /// the year is not padded. For example, hour 9, minute 5 and millisecond 7 turn
            /// "[HH][mm]_[fff]" into "0905_007". A null str throws NullReferenceException.
            /// </summary>
            string ReplaceTimeFormat(DateTime now, string str)
            {
                return str.Replace("[YYYY]", now.Year.ToString()).Replace("[MM]", now.Month.ToString().PadLeft(2, '0')).Replace("[DD]", now.Day.ToString().PadLeft(2, '0')).Replace("[HH]", now.Hour.ToString().PadLeft(2, '0')).Replace("[mm]", now.Minute.ToString().PadLeft(2, '0')).Replace("[ss]", now.Second.ToString().PadLeft(2, '0')).Replace("[fff]", now.Millisecond.ToString().PadLeft(3, '0'));
            }

            /// <summary>
            /// Builds the parameters for a script that runs before the download. The keys are the
            /// resolved names from Prepoprocess and a list of the files in the bucket (name,
            /// updated and created times), followed by the ExecTriggerData fields. Result blocks
            /// until the listing finishes, and a failed listing surfaces as an AggregateException.
            /// </summary>
            public dynamic GetBeforeDownloadActionParam(GCPRestApiService gcpService, string scriptContent, ExecTriggerData data, string bucketName, string downloadFile, string outputFolder, string outputFileName)
            {
                dynamic param = new ExpandoObject();
                var paramDic = param as IDictionary<string, Object>;

                // These four keys are added to an empty dictionary before any response data. A
                // response entry with the same name is therefore skipped rather than overriding
                // them.
                paramDic.Add("bucketName", bucketName);
                paramDic.Add("downloadFile", downloadFile);
                paramDic.Add("outputFolder", outputFolder);
                paramDic.Add("fileName", outputFileName);
                var fileInfos = gcpService.ListFileInfosAsync(null).Result;
                List<dynamic> files = new List<dynamic>();
                // Each file becomes its own ExpandoObject, so a script can read file.name,
                // file.updated and file.created.
                foreach (var info in fileInfos)
                {
                    dynamic fileInfo = new ExpandoObject();
                    (fileInfo as IDictionary<string, Object>).Add("name", info.Name);
                    (fileInfo as IDictionary<string, Object>).Add("updated", info.Updated);
                    (fileInfo as IDictionary<string, Object>).Add("created", info.TimeCreated);
                    files.Add(fileInfo);
                }
                paramDic.Add("files", files);
                // apiToken, requestUrl and exportFilePath differ from all keys added above, so
                // these unguarded Add calls cannot collide. Response entries with null values, or
                // with keys already present, are skipped.
                if (data != null)
                {
                    if (data.Token != null)
                    {
                        paramDic.Add("apiToken", data.Token);
                    }
                    if (data.Url != null)
                    {
                        paramDic.Add("requestUrl", data.Url);
                    }
                    if (data.ExportFilePath != null)
                    {
                        paramDic.Add("exportFilePath", data.ExportFilePath);
                    }
                    if (data.ResponseDatas != null)
                    {
                        foreach (var item in data.ResponseDatas)
                        {
                            if (item.Value != null)
                            {
                                if (!paramDic.ContainsKey(item.Key))
                                {
                                    paramDic.Add(item.Key, item.Value);
                                }
                            }
                        }
                    }
                }
                return param;
            }

            /// <summary>
            /// Resolves the templates into concrete values in three passes. Time tokens are
            /// replaced first, then [token] from the trigger data, then [orderValue] from the last
            /// order value. The bucket name receives only the time tokens. A single now is used, so
            /// all four values carry the same timestamp.
            /// </summary>
            public void Prepoprocess(ExecTriggerData execTriggerData, dynamic lastOrderValue, out string bucketName, out string downloadFile, out string outputFolder, out string outputFileName)
            {
                // BucketName must not be null, or string.Copy throws ArgumentNullException.
                // IsValid guarantees it is non-blank.
                bucketName = string.Copy(BucketName);
                downloadFile = DownloadFileName == null ? "" : string.Copy(DownloadFileName);
                // A blank OutputFolder falls back to the application's base directory, and that
                // path is then passed through the time replacement as well.
                outputFolder = string.IsNullOrWhiteSpace(OutputFolder) ? AppDomain.CurrentDomain.BaseDirectory : string.Copy(OutputFolder);
                outputFileName = string.IsNullOrWhiteSpace(FileName) ? "" : string.Copy(FileName);
                var now = DateTime.Now;

                if (!string.IsNullOrWhiteSpace(bucketName))
                {
                    bucketName = ReplaceTimeFormat(now, bucketName);
                }
                if (!string.IsNullOrWhiteSpace(downloadFile))
                {
                    downloadFile = ReplaceTimeFormat(now, downloadFile);
                }
                if (!string.IsNullOrWhiteSpace(outputFolder))
                {
                    outputFolder = ReplaceTimeFormat(now, outputFolder);
                }
                if (!string.IsNullOrWhiteSpace(outputFileName))
                {
                    outputFileName = ReplaceTimeFormat(now, outputFileName);
                }

                // Runs after the time replacement. For example, "[YYYY]_[token].csv" with token
                // "abc" becomes the year followed by "_abc.csv".
                if (execTriggerData != null && execTriggerData.Token != null)
                {
                    downloadFile = downloadFile.Replace("[token]", execTriggerData.Token);
                    outputFolder = outputFolder.Replace("[token]", execTriggerData.Token);
                    outputFileName = outputFileName.Replace("[token]", execTriggerData.Token);
                }

                // lastOrderValue is dynamic, so ToString and the Replace calls are bound at
                // runtime. For example, "export_[orderValue].csv" with an order value of 42 gives
                // "export_42.csv".
                if (lastOrderValue != null)
                {
                    downloadFile = downloadFile.Replace("[orderValue]", lastOrderValue.ToString());
                    outputFolder = outputFolder.Replace("[orderValue]", lastOrderValue.ToString());
                    outputFileName = outputFileName.Replace("[orderValue]", lastOrderValue.ToString());
                }
            }
        }

        /// <summary>
        /// Settings for uploading a file to a GCP bucket. The key, bucket, upload path and file
        /// name templates, and the action list follow the same patterns as the download model.
        /// </summary>
        public class TriggerUploadGCPFileModel : BaseModel
        {
            private Action _onValidChanged;
            private string _gcpKey = "";
            private string _bucketName = "";
            /// <summary>
            /// By default the upload path is the placeholder that Prepoprocess replaces with the
            /// file the run exported.
            /// </summary>
            private string _uploadFile = "[exportFilePath]";
            private string _fileName = "";
            private ObservableCollection<ActionSetting> _actionList;

            public string GCPKey
            {
                get
                {
                    return _gcpKey;
                }
                set
                {
                    // The callback fires on key and bucket changes, the two fields IsValid depends
                    // on.
                    _gcpKey = value;
                    if (_onValidChanged != null)
                    {
                        _onValidChanged();
                    }
                    OnPropertyChanged("GCPKey");
                    OnPropertyChanged("IsEnableBucket");
                    OnPropertyChanged("IsEnableDownloadFileName");
                }
            }             
            public string BucketName
            {
                get
                {
                    return _bucketName;
                }
                set
                {
                    _bucketName = value;
                    if (_onValidChanged != null)
                    {
                        _onValidChanged();
                    }
                    OnPropertyChanged("BucketName");
                    OnPropertyChanged("IsEnableBucket");
                    OnPropertyChanged("IsEnableDownloadFileName");
                }
            }
            public string UploadFile { get { return _uploadFile; } set { _uploadFile = value; OnPropertyChanged("UploadFile"); } }
            public string FileName { get { return _fileName; } set { _fileName = value; OnPropertyChanged("FileName"); } }
            
            public ObservableCollection<ActionSetting> ActionList { get { return _actionList; } set { _actionList = value; OnPropertyChanged("ActionList"); } }

            /// <summary>
            /// Derived from GCPKey, excluded from serialization, and assignments through the empty
            /// setter are ignored.
            /// </summary>
            [JsonIgnore]
            public bool IsEnableBucket { get { return !string.IsNullOrWhiteSpace(GCPKey); } set { } }
          
            /// <summary>
            /// Unlike the download model, no folder default is set. ActionList starts empty so
            /// Clone can add to it.
            /// </summary>
            public TriggerUploadGCPFileModel(Action onValidChanged)
            {
                _onValidChanged = onValidChanged;                
                ActionList = new ObservableCollection<ActionSetting>();
            }

            /// <summary>
            /// Returns the highest action Id plus one, and 1 for an empty or null list. For
            /// example, Ids 2 and 7 give 8.
            /// </summary>
            public Int16 GenActionId()
            {
                Int16 maxId = 0;
                if (ActionList != null)
                {
                    foreach (var action in ActionList)
                    {
                        if (action.Id > maxId)
                        {
                            maxId = action.Id;
                        }
                    }
                }
                return (Int16)(maxId + 1);
            }
            public bool IsValid()
            {
                if (string.IsNullOrWhiteSpace(GCPKey)
                    || string.IsNullOrWhiteSpace(BucketName))
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Copying through the setters calls the new callback for GCPKey and BucketName.
            /// Actions are copied individually, so the two lists share no ActionSetting objects.
            /// </summary>
            public TriggerUploadGCPFileModel Clone(Action onValidChanged)
            {
                var trigger = new TriggerUploadGCPFileModel(onValidChanged);
                trigger.GCPKey = GCPKey;
                trigger.BucketName = BucketName;
                trigger.UploadFile = UploadFile;
                trigger.FileName = FileName;
               
                if (ActionList != null)
                {
                    foreach (var action in ActionList)
                    {
                        trigger.ActionList.Add(new ActionSetting(action));
                    }
                }
                return trigger;

            }
            /// <summary>
            /// The scalar fields are compared first. The action lists are then compared by null
            /// state, by count, and pairwise by position.
            /// </summary>
            public bool IsChanged(TriggerUploadGCPFileModel src)
            {
                if (
                    GCPKey != src.GCPKey ||
                    BucketName != src.BucketName ||
                    UploadFile != src.UploadFile ||
                    FileName != src.FileName)
                {
                    return true;
                }

                if (ActionList != null && src.ActionList == null)
                {
                    return true;
                }
                else if (ActionList == null && src.ActionList != null)
                {
                    return true;
                }
                else
                {
                    if (ActionList.Count != src.ActionList.Count)
                    {
                        return true;
                    }
                    else
                    {
                        for (var i = 0; i < ActionList.Count; i++)
                        {
                            if (ActionList[i].IsChanged(src.ActionList[i]))
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }

            public string GetBucketName()
            {
                var now = DateTime.Now;
                return ReplaceTimeFormat(now, BucketName);
            }

            string ReplaceTimeFormat(DateTime now, string str)
            {
                return str.Replace("[YYYY]", now.Year.ToString()).Replace("[MM]", now.Month.ToString().PadLeft(2, '0')).Replace("[DD]", now.Day.ToString().PadLeft(2, '0')).Replace("[HH]", now.Hour.ToString().PadLeft(2, '0')).Replace("[mm]", now.Minute.ToString().PadLeft(2, '0')).Replace("[ss]", now.Second.ToString().PadLeft(2, '0')).Replace("[fff]", now.Millisecond.ToString().PadLeft(3, '0'));
            }

            /// <summary>
            /// Resolves the upload templates. Time tokens are replaced first. Then [exportFilePath]
            /// is filled from the trigger data if it has an export path; only when it has none is
            /// [importFilePath] filled from the importFilePath response entry. Both placeholders
            /// are never replaced in the same call.
            /// </summary>
            public void Prepoprocess(ExecTriggerData execTriggerData, out string bucketName, out string uploadFile, out string fileName)
            {
                bucketName = string.Copy(BucketName);
                uploadFile = UploadFile == null ? "" : string.Copy(UploadFile);
                // A null UploadFile or FileName becomes an empty string, so the Replace calls and
                // GetFileName below never see null.
                fileName = FileName == null ? "" : string.Copy(FileName);
                var now = DateTime.Now;

                if (!string.IsNullOrWhiteSpace(bucketName))
                {
                    bucketName = ReplaceTimeFormat(now, bucketName);
                }
                if (!string.IsNullOrWhiteSpace(uploadFile))
                {
                    uploadFile = ReplaceTimeFormat(now, uploadFile);
                }
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    fileName = ReplaceTimeFormat(now, fileName);
                }

                if (execTriggerData != null && execTriggerData.ExportFilePath != null)
                {
                    uploadFile = uploadFile.Replace("[exportFilePath]", execTriggerData.ExportFilePath);
                }
                else if (execTriggerData != null && execTriggerData.ResponseDatas != null && execTriggerData.ResponseDatas.ContainsKey("importFilePath"))
                {
                    // The response value may be of any type; ToString turns it into path text
                    // before the substitution.
                    uploadFile = uploadFile.Replace("[importFilePath]", execTriggerData.ResponseDatas["importFilePath"].ToString());
                }

                // A blank file name falls back to the last segment of the resolved upload path.
                // For example, upload path C:\out\a.csv with FileName "" gives fileName "a.csv".
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    fileName = Path.GetFileName(uploadFile);
                }
            }

            /// <summary>
            /// Builds the parameters for a script that runs before the upload. The keys are the
            /// resolved bucket, upload path and file name, followed by token, URL, export path and
            /// non-null response entries. Response keys that match an existing key are skipped.
            /// </summary>
            public dynamic GetBeforeDownloadActionParam(ExecTriggerData data, string bucketName, string uploadFile, string outputFileName)
            {
                dynamic param = new ExpandoObject();
                var paramDic = param as IDictionary<string, Object>;

                paramDic.Add("bucketName", bucketName);
                paramDic.Add("uploadFile", uploadFile);
                paramDic.Add("fileName", outputFileName);
                if (data != null)
                {
                    if (data.Token != null)
                    {
                        paramDic.Add("apiToken", data.Token);
                    }
                    if (data.Url != null)
                    {
                        paramDic.Add("requestUrl", data.Url);
                    }
                    if (data.ExportFilePath != null)
                    {
                        paramDic.Add("exportFilePath", data.ExportFilePath);
                    }
                    if (data.ResponseDatas != null)
                    {
                        foreach (var item in data.ResponseDatas)
                        {
                            if (item.Value != null)
                            {
                                if (!paramDic.ContainsKey(item.Key))
                                {
                                    paramDic.Add(item.Key, item.Value);
                                }
                            }
                        }
                    }
                }
                return param;
            }
        }

        public partial class TriggerZipAndUnzipModel : BaseModel
        {
            /// <summary>
            /// The callback passed to the constructor.
            /// </summary>
            Action _onValidChanged;

           
            /// <summary>
            /// Selects the mode. true means unzip FilePath into OutputFolder, and false means zip
            /// Files into FileName. Each default placeholder refers to the file produced or
            /// received by the run.
            /// </summary>
            bool _unzip = true;
            string _filePath = @"[importFilePath]";
            string _files = @"[exportFilePath]";
            string _outputFolder = "";           
            /// <summary>
            /// Initial value only. The constructor replaces it with the same name pattern under a
            /// CrossSyncZip folder in the temp path.
            /// </summary>
            string _fileName = @"[DD][MM][YYYY][HH][mm][ss].zip";
            string _completed = "";

            /// <summary>
            /// The defaults are written straight to the fields, so constructing an instance raises
            /// no notifications and does not call the callback.
            /// </summary>
            public TriggerZipAndUnzipModel(Action onValidChanged)
            {
                _onValidChanged = onValidChanged;
                _outputFolder = System.IO.Path.Combine(Path.GetTempPath(), "CrossSyncUnZip");
                _fileName = System.IO.Path.Combine(Path.GetTempPath(), "CrossSyncZip", @"[DD][MM][YYYY][HH][mm][ss].zip");
            }

            /// <summary>
            /// Checks only the fields of the selected mode. For example, in unzip mode a blank
            /// FileName is still valid.
            /// </summary>
            public bool IsValid()
            {
                if (Unzip)
                {
                    return !string.IsNullOrWhiteSpace(FilePath) && !string.IsNullOrWhiteSpace(OutputFolder);
                }
                else
                {
                    return !string.IsNullOrWhiteSpace(Files) && !string.IsNullOrWhiteSpace(FileName);
                }
            }

            /// <summary>
            /// Copies every setting through the object initializer into a new instance bound to the
            /// given callback.
            /// </summary>
            public TriggerZipAndUnzipModel Clone(Action onValidChanged)
            {
                return new TriggerZipAndUnzipModel(onValidChanged)
                {
                    Unzip = this.Unzip,
                    FilePath = this.FilePath,
                    Files = this.Files,
                    OutputFolder = this.OutputFolder,
                    FileName = this.FileName,
                    Completed = this.Completed
                };
            }

            /// <summary>
            /// Any difference in mode, paths, output name or the Completed text counts as a change.
            /// </summary>
            public bool IsChanged(TriggerZipAndUnzipModel src)
            {
                if (this.Unzip != src.Unzip ||
                    this.FilePath != src.FilePath ||
                    this.Files != src.Files ||
                    this.OutputFolder != src.OutputFolder ||
                    this.Files != src.Files ||
                    this.FileName != src.FileName ||
                    this.Completed != src.Completed)
                {
                    return true;
                }
                return false;
            }
        }
        
    }
}
