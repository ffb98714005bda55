/*
 * Holds the settings models for file-launch and HTTP API triggers, plus the trigger-info logic
 * that creates the settings model for the selected trigger type on demand and refreshes the
 * save-button state. Each model raises property-change notifications from its setters. For the one
 * field that decides validity, the setter also calls an optional callback that the parent passes
 * only in UI mode, and that callback raises IsEnableSaveButton. Clone and IsChanged let an editor
 * copy a model, edit the copy and compare it with the saved one. At run time the Prepoprocess
 * methods replace bracketed placeholders with the order value, token, request URL, export path,
 * response data and the current row's column values. Prepoprocess2 and GetRows build ExpandoObject
 * payloads whose keys mirror those same placeholders.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Collections.ObjectModel;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Models;
using System.Collections.Generic;
using Microsoft.CSharp.RuntimeBinder;
using System.Runtime.CompilerServices;
using System.Linq;
using System.IO;
using SQLServer2MongoDb.Services;

namespace ObdeNix.CrossSync.Models
{
    public partial class TriggerModel : BaseModel
    {
        public partial class TriggerInfoModel : BaseModel
        {
            /// <summary>
            /// Runs after the trigger type changes and creates the settings model for the new type
            /// only when it is still null. Switching away and back keeps the values entered
            /// earlier. Models for the other types are left as they are.
            /// </summary>
            private void UpdateWhenTriggerTypeChanged()
            {
                // A type with no case here creates nothing, but the save-button notification below
                // is still raised.
                switch (_triggerType)
                {
                    case TriggerTypeEnum.API:
                        {
                            if (TriggerApi == null)
                            {
                                // In UI mode the new model gets HandleWhenValidChanged, so edits
                                // to its key field refresh the save button. Outside the UI it gets
                                // null, and its setters skip the callback through the
                                // null-conditional invoke.
                                if (_isUI)
                                {
                                    TriggerApi = new TriggerAPIModel(HandleWhenValidChanged);
                                }
                                else
                                {
                                    TriggerApi = new TriggerAPIModel(null);
                                }
                            }
                            break;
                        }
                    case TriggerTypeEnum.CSharpScript:
                        {
                            if (TriggerCSharpScript == null)
                            {
                                if (_isUI)
                                {
                                    TriggerCSharpScript = new TriggerCSharpScriptModel(HandleWhenValidChanged);
                                }
                                else
                                {
                                    TriggerCSharpScript = new TriggerCSharpScriptModel(null);
                                }
                            }
                            break;
                        }
                    case TriggerTypeEnum.File:
                        {
                            if (TriggerFile == null)
                            {
                                if (_isUI)
                                {
                                    TriggerFile = new TriggerFileModel(HandleWhenValidChanged);
                                }
                                else
                                {
                                    TriggerFile = new TriggerFileModel(null);
                                }
                            }
                            break;
                        }
                    case TriggerTypeEnum.SendMail:
                        {
                            if (TriggerSendMail == null)
                            {
                                if (_isUI)
                                {
                                    TriggerSendMail = new TriggerSendMailModel(HandleWhenValidChanged);
                                }
                                else
                                {
                                    TriggerSendMail = new TriggerSendMailModel(null);
                                }
                            }
                            break;
                        }
                    case TriggerTypeEnum.DownloadGCP:
                        {
                            if (TriggerDownloadGCP == null)
                            {
                                if (_isUI)
                                {
                                    TriggerDownloadGCP = new TriggerDownloadGCPFileModel(HandleWhenValidChanged);
                                }
                                else
                                {
                                    TriggerDownloadGCP = new TriggerDownloadGCPFileModel(null);
                                }
                            }
                            break;
                        }
                    case TriggerTypeEnum.UploadGCP:
                        {
                            if (TriggerUploadGCP == null)
                            {
                                if (_isUI)
                                {
                                    TriggerUploadGCP = new TriggerUploadGCPFileModel(HandleWhenValidChanged);
                                }
                                else
                                {
                                    TriggerUploadGCP = new TriggerUploadGCPFileModel(null);
                                }
                            }
                            break;
                        }
                    case TriggerTypeEnum.ZipAndUnzip:
                        {
                            if (TriggerZipUnZip == null)
                            {
                                if (_isUI)
                                {
                                    TriggerZipUnZip = new TriggerZipAndUnzipModel(HandleWhenValidChanged);
                                }
                                else
                                {
                                    TriggerZipUnZip = new TriggerZipAndUnzipModel(null);
                                }
                            }
                            break;
                        }
                }
                // Raised even when an existing model was reused, because the newly selected type
                // may differ in validity from the previous one.
                HandleWhenValidChanged();
            }

            /// <summary>
            /// Used as the validity callback for every sub-model. It only raises a change for
            /// IsEnableSaveButton, so bound views read that property again and get the current
            /// state.
            /// </summary>
            private void HandleWhenValidChanged()
            {
                OnPropertyChanged("IsEnableSaveButton");
            }

            /// <summary>
            /// 會回傳不超過50個字的摘要
            /// </summary>
            private string GetShortDetail(string content)
            {
                // Null and empty content both give an empty summary, never null.
                if (string.IsNullOrEmpty(content))
                    return string.Empty;

                // Only the first line is kept, and a trailing carriage return from CRLF text is
                // removed. For example, "abc\r\ndef" becomes "abc".
                content = content.Split('\n')[0].Trim('\r');

                // Lines under 50 characters come back whole. A line of exactly 50 or more is cut
                // to its first 46 characters plus "...", which is 49 characters in total. A
                // 60-character line therefore becomes 46 characters followed by "...".
                if (content.Length < 50)
                    return content;

                return content.Substring(0, 46) + "...";
            }

            /// <summary>
            /// Clears the cached _detail and raises a Detail change, so bound views read Detail
            /// again instead of keeping the old text.
            /// </summary>
            public void UpdateDetail()
            {
                _detail = null;
                OnPropertyChanged("Detail");
            }



        }










        /// <summary>
        /// Settings for a trigger that runs a file. These are the path, an argument template,
        /// window and elevation flags, whether to wait, and optional credentials. Only FilePath
        /// decides validity.
        /// </summary>
        public class TriggerFileModel : BaseModel
        {
            /// <summary>
            /// FilePath is the only property whose setter invokes the validity callback, because
            /// IsValid depends on nothing else.
            /// </summary>
            [Required]
            public string FilePath
            {
                get => _filePath;
                set
                {
                    _filePath = value;
                    OnPropertyChanged("FilePath");
                    // The callback is null outside the UI, so the null-conditional call does
                    // nothing there.
                    _onValidChanged?.Invoke();
                }
            }

            /// <summary>
            /// Args is a template. Prepoprocess replaces its bracketed placeholders before the file
            /// is run.
            /// </summary>
            public string Args
            {
                get => _args;
                set
                {
                    _args = value;
                    OnPropertyChanged("Args");
                }
            }
            public bool RunWithoutWindows
            {
                get => _runWithoutWindows;
                set
                {
                    _runWithoutWindows = value;
                    OnPropertyChanged("RunWithoutWindows");
                }
            }

            public bool RunAsAdministrator
            {
                get => _runAsAdministrator;
                set
                {
                    _runAsAdministrator = value;
                    OnPropertyChanged("RunAsAdministrator");
                }
            }

            public bool Asynchronous
            {
                get => _asynchronous;
                set
                {
                    _asynchronous = value;
                    OnPropertyChanged("Asynchronous");
                }
            }

            public string UserName
            {
                get => _userName;
                set
                {
                    _userName = value;
                    OnPropertyChanged("UserName");
                }
            }

            public string PassWord
            {
                get => _passWord;
                set
                {
                    _passWord = value;
                    OnPropertyChanged("PassWord");
                }
            }

            public string Domain
            {
                get => _domain;
                set
                {
                    _domain = value;
                    OnPropertyChanged("Domain");
                }
            }

            /// <summary>
            /// Defaults give an empty path and empty arguments, run without a window, not elevated,
            /// and asynchronous. The credential fields start as null.
            /// </summary>
            private string _filePath = string.Empty, _args = string.Empty;
            private bool _runWithoutWindows = true, _runAsAdministrator, _asynchronous = true;
            private string
                _userName,
                _passWord,
                _domain;
            /// <summary>
            /// Set only by the constructor. Clone passes a fresh callback instead of sharing this
            /// one.
            /// </summary>
            private Action _onValidChanged;

            public TriggerFileModel(Action onValidChanged)
            {
                _onValidChanged = onValidChanged;
            }

            /// <summary>
            /// Copies every field through the public setters. The constructor stores the callback
            /// first, so assigning FilePath in the initializer already invokes the new callback
            /// once.
            /// </summary>
            public TriggerFileModel Clone(Action onValidChanged)
            {
                return new TriggerFileModel(onValidChanged)
                {
                    FilePath = FilePath,
                    Args = Args,
                    RunWithoutWindows = RunWithoutWindows,
                    RunAsAdministrator = RunAsAdministrator,
                    Asynchronous = Asynchronous,
                    UserName = UserName,
                    PassWord = PassWord,
                    Domain = Domain
                };
            }

            /// <summary>
            /// Compares field by field with ordinal string equality. A null value and an empty
            /// string therefore count as a change.
            /// </summary>
            public bool IsChanged(TriggerFileModel src)
            {
                return
                    src.FilePath != this.FilePath ||
                    src.Args != this.Args ||
                    src.RunWithoutWindows != this.RunWithoutWindows ||
                    src.RunAsAdministrator != this.RunAsAdministrator ||
                    src.Asynchronous != this.Asynchronous ||
                    src.UserName != this.UserName ||
                    src.PassWord != this.PassWord ||
                    src.Domain != this.Domain;
            }

            public bool IsValid()
            {
                // Whitespace-only paths are invalid, the same as null or empty ones.
                return !string.IsNullOrWhiteSpace(this.FilePath);
            }

            /// <summary>
            /// Builds the concrete argument string for one run by replacing placeholders in Args.
            /// Blank Args gives null, not an empty string. Replacements run in a fixed order:
            /// orderValue, apiToken, requestUrl, exportFilePath, each response key, and then the
            /// row's src_ and dst_ columns. Text inserted by an earlier step is scanned by the
            /// later steps.
            /// </summary>
            public string Prepoprocess(ExecTriggerData data, object orderValue, QueryServiceInfomation.RowInfo rowInfo)
            {
                if (string.IsNullOrWhiteSpace(this.Args))
                    return null;

                // Works on a copy, so the configured Args template on the model is never changed.
                string args = string.Copy(this.Args);

                if (orderValue != null)
                {
                    args = args.Replace("[orderValue]", orderValue.ToString());
                }

                if (data != null)
                {
                    if (data.Token != null)
                    {
                        args = args.Replace("[apiToken]", data.Token);
                    }
                    if (data.Url != null)
                    {
                        args = args.Replace("[requestUrl]", data.Url);
                    }

                    if (data.ExportFilePath != null)
                    {
                        args = args.Replace("[exportFilePath]", data.ExportFilePath);
                    }

                    // Each response key is wrapped in brackets, and a null value replaces its
                    // placeholder with an empty string. For example, a pair ("id", 5) turns "[id]"
                    // into "5".
                    if (data.ResponseDatas != null)
                    {
                        foreach (var pair in data.ResponseDatas)
                        {
                            var key = "[" + pair.Key + "]";
                            args = args.Replace(key, (pair.Value == null) ? "" : pair.Value.ToString());
                        }
                    }
                }

                // Column placeholders are only tried when at least one "[" and one "]" are still
                // present, which skips the per-column loop for argument strings with nothing left
                // to fill.
                if (rowInfo != null && args.Contains("[") && args.Contains("]"))
                {
                    foreach (var colData in rowInfo.ColumnDatas)
                    {
                        // src_ keys use the SQL column name and take the SQL value. For example,
                        // with Args "-n [src_Name]" and a Name value of "Bob", the result is "-n
                        // Bob".
                        var key = "[src_" + colData.D.SQLColumnName + "]";
                        if (args.Contains(key))
                        {
                            args = args.Replace(key, (colData.SQLDataValue == null)
                                ? ""
                                : colData.SQLDataValue.ToString());
                        }

                        // dst_ keys use the selected destination field text and take the Mongo
                        // value, which may differ from the SQL value for the same column.
                        key = "[dst_" + colData.D.SelectedFieldItemText + "]";
                        if (args.Contains(key))
                        {
                            args = args.Replace(key, (colData.MongoDataValue == null)
                                ? ""
                                : colData.MongoDataValue.ToString());
                        }
                    }
                }

                return args;
            }
        }


        public partial class TriggerAPIModel : BaseModel
        {
            /// <summary>
            /// APIUrl is the only API property whose setter invokes the validity callback, matching
            /// IsValid.
            /// </summary>
            [Required]
            public string APIUrl
            {
                get => _apiUrl;
                set
                {
                    _apiUrl = value;
                    OnPropertyChanged("APIUrl");
                    _onValidChanged?.Invoke();
                }
            }
            public byte Method
            {
                get => _method;
                set
                {
                    _method = value;
                    OnPropertyChanged("Method");
                }
            }

            public byte HttpContentType
            {
                get => _httpContentType;
                set
                {
                    _httpContentType = value;
                    OnPropertyChanged("HttpContentType");
                }
            }

            public byte HttpContentEncoding
            {
                get => _httpContentEncoding;
                set
                {
                    _httpContentEncoding = value;
                    OnPropertyChanged("HttpContentEncoding");
                }
            }

            public string Body
            {
                get => _body;
                set
                {
                    _body = value;
                    OnPropertyChanged("Body");
                }
            }

            public string ApiGetTokenAddress
            {
                get => _apiGetTokenAddress;
                set
                {
                    _apiGetTokenAddress = value;
                    OnPropertyChanged("ApiGetTokenAddress");
                }
            }

            public string ApiUserNameField
            {
                get => _apiUserNameField;
                set
                {
                    _apiUserNameField = value;
                    OnPropertyChanged("ApiUserNameField");
                }
            }

            public string UserName
            {
                get => _userName;
                set
                {
                    _userName = value;
                    OnPropertyChanged("UserName");
                }
            }

            public string ApiPasswordField
            {
                get => _apiPasswordField;
                set
                {
                    _apiPasswordField = value;
                    OnPropertyChanged("ApiPasswordField");
                }
            }

            public string PassWord
            {
                get => _passWord;
                set
                {
                    _passWord = value;
                    OnPropertyChanged("PassWord");
                }
            }

            public string SendStatus
            {
                get => _sendStatus;
                set
                {
                    _sendStatus = value;
                    OnPropertyChanged("SendStatus");
                }
            }

            public ObservableCollection<CustomApiHeaderModel> CustomApiHeaderList
            {
                get => _customApiHeaderList;
                set
                {
                    _customApiHeaderList = value;
                    OnPropertyChanged("CustomApiHeaderList");
                }
            }


            /// <summary>
            /// Defaults: the method is POST, the credential field names are "username" and
            /// "password", and the other strings are empty. APIUrl and the header list start as
            /// null.
            /// </summary>
            private byte _method = (byte)HttpMethodEnum.POST;
            private string
                _body = "",
                _apiGetTokenAddress = "",
                _apiUserNameField = "username",
                _userName = "",
                _apiPasswordField = "password",
                _passWord = "",
                _sendStatus = "";
            private ObservableCollection<CustomApiHeaderModel> _customApiHeaderList;
            private Action _onValidChanged;
            private string _apiUrl;
            private byte _httpContentType, _httpContentEncoding;

            /// <summary>
            /// Only a UI instance, one with a non-null callback, is seeded with the trailing blank
            /// header row. Non-UI instances keep a null header list until one is assigned.
            /// </summary>
            public TriggerAPIModel(Action onValidChanged)
            {
                _onValidChanged = onValidChanged;
                if (onValidChanged != null)
                {
                    UpdateCustomApiHeader();
                }
            }




            /// <summary>
            /// Keeps exactly one blank header row at the end of the list, so the editor always
            /// offers an empty row for a new header. The method is passed to every header as its
            /// change callback, so filling in the last row appends a new blank one. For example,
            /// [("A","1")] gains a blank row, while [("A","1"),("","")] stays as it is.
            /// </summary>
            public void UpdateCustomApiHeader()
            {
                if (CustomApiHeaderList == null)
                    CustomApiHeaderList = new ObservableCollection<CustomApiHeaderModel>();

                if (CustomApiHeaderList.Count == 0)
                {
                    CustomApiHeaderList.Add(
                        CustomApiHeaderModel.Make("",
                            "",
                            UpdateCustomApiHeader)
                        );
                    return;
                }

                // Only the last row is checked. Blank rows earlier in the list stay where they
                // are.
                var last = CustomApiHeaderList[CustomApiHeaderList.Count - 1];
                if (!string.IsNullOrEmpty(last.Key) || !string.IsNullOrEmpty(last.Value))
                {
                    CustomApiHeaderList.Add(
                        CustomApiHeaderModel.Make("",
                            "",
                            UpdateCustomApiHeader)
                        );
                }
            }

            /// <summary>
            /// Builds an independent copy whose header list is a new collection of newly made
            /// headers, so editing the copy leaves this model untouched. When the source list is
            /// null, a UI clone keeps the blank row that its constructor seeded.
            /// </summary>
            public TriggerAPIModel Clone(Action onValidChanged)
            {
                var m = new TriggerAPIModel(onValidChanged);

                m.APIUrl = this.APIUrl;
                m.Method = this.Method;
                m.HttpContentType = this.HttpContentType;
                m.HttpContentEncoding = this.HttpContentEncoding;
                m.Body = this.Body;
                m.ApiGetTokenAddress = this.ApiGetTokenAddress;
                m.ApiUserNameField = this.ApiUserNameField;
                m.UserName = this.UserName;
                m.ApiPasswordField = this.ApiPasswordField;
                m.PassWord = this.PassWord;
                m.SendStatus = this.SendStatus;
                if (this.CustomApiHeaderList != null)
                {
                    m.CustomApiHeaderList = new ObservableCollection<CustomApiHeaderModel>();
                    foreach (var h in this.CustomApiHeaderList)
                    {
                        // UI clones bind each copied header to the clone's own
                        // UpdateCustomApiHeader, not the source's, so editing the clone grows only
                        // the clone's list.
                        if (onValidChanged != null)
                            m.CustomApiHeaderList.Add(
                                CustomApiHeaderModel.Make(h.Value, h.Key,
                                m.UpdateCustomApiHeader));
                        else
                            m.CustomApiHeaderList.Add(
                                CustomApiHeaderModel.Make(h.Value, h.Key, null));
                    }
                }

                return m;
            }

            /// <summary>
            /// The scalar fields are compared first. Then the header lists are compared by
            /// null-ness, then by count, then pairwise by index. Headers that are merely reordered
            /// therefore count as a change.
            /// </summary>
            public bool IsChanged(TriggerAPIModel src)
            {
                if (src.APIUrl != APIUrl || src.Method != Method ||
                    src.HttpContentType != HttpContentType || src.HttpContentEncoding != HttpContentEncoding ||
                    src.Body != Body ||
                    src.ApiGetTokenAddress != ApiGetTokenAddress ||
                    src.ApiUserNameField != ApiUserNameField || src.UserName != UserName ||
                    src.ApiPasswordField != ApiPasswordField || src.PassWord != PassWord ||
                    src.SendStatus != SendStatus)
                    return true;

                if (CustomApiHeaderList == null && src.CustomApiHeaderList != null)
                    return true;

                if (CustomApiHeaderList != null && src.CustomApiHeaderList == null)
                    return true;


                if (CustomApiHeaderList != null && CustomApiHeaderList.Count != src.CustomApiHeaderList.Count)
                    return true;


                if (CustomApiHeaderList != null)
                {
                    for (int n = 0; n < src.CustomApiHeaderList.Count; n++)
                    {
                        if (src.CustomApiHeaderList[n].IsChanged(CustomApiHeaderList[n]))
                            return true;
                    }
                }

                return false;
            }

            public bool IsValid()
            {
                // The URL must be non-blank and must also pass Util.IsUrl.
                return !string.IsNullOrWhiteSpace(this.APIUrl)
                            && Util.IsUrl(this.APIUrl);
            }

            /// <summary>
            /// Builds a dynamic object with an "item" child that holds src_ and dst_ entries for
            /// each column of the row. When data is ExecTriggerData, its response pairs are added
            /// at the top level. rowInfo is read without a null check. For duplicate keys, the
            /// first value added is kept and later ones are skipped.
            /// </summary>
            public object Prepoprocess(QueryServiceInfomation.RowInfo rowInfo, object data)
            {
                dynamic item = new System.Dynamic.ExpandoObject();
                var rowDic = item as IDictionary<string, object>;
                rowDic.Add("item", new System.Dynamic.ExpandoObject());

                foreach (var colData in rowInfo.ColumnDatas)
                {
                    var itemDic = rowDic["item"] as IDictionary<string, object>;
                    if (!itemDic.ContainsKey("src_" + colData.D.SQLColumnName))
                        itemDic.Add("src_" + colData.D.SQLColumnName, colData.SQLDataValue);

                    if (!itemDic.ContainsKey("dst_" + colData.D.SelectedFieldItemText))
                        itemDic.Add("dst_" + colData.D.SelectedFieldItemText, colData.MongoDataValue);
                }

                if (data != null && data is ExecTriggerData)
                {
                    var execData = data as ExecTriggerData;
                    if (execData.ResponseDatas != null)
                    {
                        foreach (var pair in execData.ResponseDatas)
                        {
                            if (!rowDic.ContainsKey(pair.Key))
                                rowDic.Add(pair.Key, pair.Value);
                        }
                    }
                }


                return item;
            }

            /// <summary>
            /// Builds a top-level dynamic object with orderValue, apiToken, requestUrl,
            /// exportFilePath and response data, plus items, CustomBody and CustomQuery when they
            /// apply. The fixed keys are added first, so a response pair with the same name is
            /// skipped rather than overriding them. Response pairs with null values are also
            /// skipped.
            /// </summary>
            public object Prepoprocess2(QueryServiceInfomation queryService, TriggerInfoModel trigger, ExecTriggerData data, object allData, object orderValue, CustomQueryFilter customQueryFilter)
            {
                dynamic item = new System.Dynamic.ExpandoObject();
                var rowDic = item as IDictionary<string, object>;

                if (orderValue != null)
                {
                    rowDic.Add("orderValue", orderValue);
                }
                if (data != null)
                {
                    if (data.Token != null)
                    {
                        rowDic.Add("apiToken", data.Token);
                    }
                    if (data.Url != null)
                    {
                        rowDic.Add("requestUrl", data.Url);
                    }

                    if (data.ExportFilePath != null)
                    {
                        rowDic.Add("exportFilePath", data.ExportFilePath);
                    }

                    if (data.ResponseDatas != null)
                    {
                        foreach (var pair in data.ResponseDatas)
                        {
                            if (pair.Value != null && !rowDic.ContainsKey(pair.Key))
                            {
                                rowDic.Add(pair.Key, pair.Value);
                            }
                        }
                    }
                }

                // The items list is built only for SendMail triggers whose recipients, body or
                // status text mention data.items, which avoids walking every row when no template
                // uses it. Rows get src_ and dst_ keys when the trigger runs after syncing.
                // Otherwise they get raw SQL column names.
                if (allData != null && allData is List<QueryServiceInfomation.RowInfo> && trigger.TriggerType == TriggerTypeEnum.SendMail)
                {
                    if (trigger.TriggerSendMail.ToMails.Contains("data.items") || trigger.TriggerSendMail.Body.Contains("data.items") || trigger.TriggerSendMail.SendStatus.Contains("data.items"))
                    {
                        if (!rowDic.ContainsKey("items"))
                        {
                            rowDic.Add("items", GetRows(queryService, allData as List<QueryServiceInfomation.RowInfo>, trigger.TriggerTime == (byte)TriggerTimeEnum.AfterSyncing));
                        }
                        else
                        {
                            rowDic["items"] = GetRows(queryService, allData as List<QueryServiceInfomation.RowInfo>, trigger.TriggerTime == (byte)TriggerTimeEnum.AfterSyncing);
                        }
                    }
                }
                // Same as above for rows given as SimpleColumnData arrays. If both list types ever
                // matched, the later assignment would replace items.
                if (allData != null && allData is List<SimpleColumnData[]> && trigger.TriggerType == TriggerTypeEnum.SendMail)
                {
                    if (trigger.TriggerSendMail.ToMails.Contains("data.items") || trigger.TriggerSendMail.Body.Contains("data.items") || trigger.TriggerSendMail.SendStatus.Contains("data.items"))
                    {
                        if (!rowDic.ContainsKey("items"))
                        {
                            rowDic.Add("items", GetRows(queryService, allData as List<SimpleColumnData[]>, trigger.TriggerTime == (byte)TriggerTimeEnum.AfterSyncing));
                        }
                        else
                        {
                            rowDic["items"] = GetRows(queryService, allData as List<SimpleColumnData[]>, trigger.TriggerTime == (byte)TriggerTimeEnum.AfterSyncing);
                        }
                    }
                }
                // CustomBody and CustomQuery are written even if the key already exists, so the
                // filter's values always win over response data with the same name.
                if (customQueryFilter != null && customQueryFilter.CustomBody != null)
                {
                    if (!rowDic.ContainsKey("CustomBody"))
                    {
                        rowDic.Add("CustomBody", customQueryFilter.CustomBody);
                    }
                    else
                    {
                        rowDic["CustomBody"] = customQueryFilter.CustomBody;
                    }
                }
                if (customQueryFilter != null && customQueryFilter.CustomQuery != null)
                {
                    if (!rowDic.ContainsKey("CustomQuery"))
                    {
                        rowDic.Add("CustomQuery", customQueryFilter.CustomQuery);
                    }
                    else
                    {
                        rowDic["CustomQuery"] = customQueryFilter.CustomQuery;
                    }
                }
                return item;
            }

            /// <summary>
            /// Turns sync rows into dynamic objects and skips rows marked IsError. The loop stops
            /// early and returns the rows collected so far once queryService reports it is no
            /// longer running. Ids count only the rows that are kept: for rows [ok, error, ok], the
            /// ids are 1 and 2.
            /// </summary>
            private List<object> GetRows(QueryServiceInfomation queryService, List<QueryServiceInfomation.RowInfo> rowInfoList, bool setDest)
            {
                List<object> items = new List<object>();
                uint rowId = 1;
                foreach (var rowInfo in rowInfoList)
                {
                    if (!rowInfo.IsError)
                    {
                        // The running check happens before each non-error row, so a stopped query
                        // gives a partial list rather than an exception.
                        if (!queryService.IsRunning)
                            return items;

                        dynamic item = new System.Dynamic.ExpandoObject();
                        var itemDic = item as IDictionary<string, object>;

                        foreach (var colData in rowInfo.ColumnDatas)
                        {
                            // With setDest, both source and destination values are exposed under
                            // prefixed keys. Without it, only SQL values are exposed, under bare
                            // column names.
                            if (setDest)
                            {

                                var key = "src_" + colData.D.SQLColumnName;
                                if (!itemDic.ContainsKey(key))
                                    itemDic.Add(key, colData.SQLDataValue);

                                key = "dst_" + colData.D.SelectedFieldItemText;
                                if (!itemDic.ContainsKey(key))
                                    itemDic.Add(key, colData.MongoDataValue);
                            }
                            else
                            {
                                if (!itemDic.ContainsKey(colData.D.SQLColumnName))
                                    itemDic.Add(colData.D.SQLColumnName, colData.SQLDataValue);
                            }
                        }

                        if (!setDest)
                        {
                            // The sequential id is written back onto the row as well as into the
                            // payload, so the caller can match items to rows. This happens only in
                            // the non-destination mode.
                            rowInfo._RowId = rowId;
                            itemDic.Add("__id__1s", rowInfo._RowId);
                            rowId += 1;
                        }

                        items.Add(item);
                    }
                }
                return items;
            }

            /// <summary>
            /// Same as the RowInfo overload for SimpleColumnData arrays. The running check here
            /// runs before every row, error rows included, and the id is not written back.
            /// </summary>
            private List<object> GetRows(QueryServiceInfomation queryService, List<SimpleColumnData[]> rowInfoList, bool setDest)
            {
                List<object> items = new List<object>();
                uint rowId = 1;
                foreach (var rowInfo in rowInfoList)
                {
                    if (!queryService.IsRunning)
                        return items;

                    var isError = false;

                    dynamic item = new System.Dynamic.ExpandoObject();
                    var itemDic = item as IDictionary<string, object>;

                    foreach (var colData in rowInfo)
                    {
                        // The first column marked IsError ends the scan, and the whole row is
                        // dropped. An empty array leaves isError false, so it yields an item with
                        // no column keys.
                        isError = colData.IsError;
                        if (isError)
                        {
                            break;
                        }
                        else
                        {
                            if (setDest)
                            {

                                var key = "src_" + colData.SQLColumnName;
                                if (!itemDic.ContainsKey(key))
                                    itemDic.Add(key, colData.SQLValue);

                                key = "dst_" + colData.MongoFieldName;
                                if (!itemDic.ContainsKey(key))
                                    itemDic.Add(key, colData.MongoValue);
                            }
                            else
                            {
                                if (!itemDic.ContainsKey(colData.SQLColumnName))
                                    itemDic.Add(colData.SQLColumnName, colData.SQLValue);
                            }
                        }
                    }
                    if (!isError)
                    {
                        if (!setDest)
                        {
                            itemDic.Add("__id__1s", rowId);
                            rowId += 1;
                        }

                        items.Add(item);
                    }
                }
                return items;
            }




            /// <summary>
            /// Produces the concrete URL, body, headers and credentials for one API call by filling
            /// placeholders. The configured properties are never changed: the headers are cloned
            /// and the strings are copied. The order is orderValue, apiToken, requestUrl,
            /// exportFilePath, response pairs, then row columns. An empty body comes back as null.
            /// </summary>
            public void Prepoprocess(ExecTriggerData data, object orderValue, QueryServiceInfomation.RowInfo rowInfo,
                out string apiUrl, out string body, out ObservableCollection<CustomApiHeaderModel> customApiHeaderList,
                out string username, out string password)
            {
                apiUrl = string.Copy(this.APIUrl);
                // Util.ReplaceTimeFormat runs on the URL before any placeholder replacement.
                apiUrl = Util.ReplaceTimeFormat(apiUrl);
                body = string.IsNullOrEmpty(this.Body) ? string.Empty : string.Copy(this.Body);
                username = this.UserName;
                password = this.PassWord;

                // Headers are cloned so that replacing values does not alter the header models
                // shown in the editor.
                customApiHeaderList = new ObservableCollection<CustomApiHeaderModel>();
                foreach (var h in this.CustomApiHeaderList)
                {
                    customApiHeaderList.Add(h.Clone());
                }

                // orderValue is put into the URL, body and headers without escaping. It is not
                // applied to the credentials.
                if (orderValue != null)
                {
                    apiUrl = apiUrl.Replace("[orderValue]", orderValue.ToString());
                    body = body.Replace("[orderValue]", orderValue.ToString());
                    foreach (var h in customApiHeaderList)
                    {
                        h.Value = h.Value.Replace("[orderValue]", orderValue.ToString());
                    }
                }

                if (data != null)
                {
                    if (data.Token != null)
                    {
                        apiUrl = apiUrl.Replace("[apiToken]", data.Token);
                        body = body.Replace("[apiToken]", data.Token);
                        foreach (var h in customApiHeaderList)
                        {
                            h.Value = h.Value.Replace("[apiToken]", data.Token);
                        }
                    }
                    if (data.Url != null)
                    {
                        // Inside the URL the request URL is escaped with Uri.EscapeDataString,
                        // while the body gets the raw value. Headers do not receive requestUrl.
                        apiUrl = apiUrl.Replace("[requestUrl]", Uri.EscapeDataString(data.Url));
                        body = body.Replace("[requestUrl]", data.Url);
                    }

                    if (data.ExportFilePath != null)
                    {
                        apiUrl = apiUrl.Replace("[exportFilePath]", Uri.EscapeDataString(data.ExportFilePath));
                        body = body.Replace("[exportFilePath]", data.ExportFilePath);
                        foreach (var h in customApiHeaderList)
                        {
                            h.Value = h.Value.Replace("[exportFilePath]", data.ExportFilePath);
                        }
                    }

                    if (data.ResponseDatas != null)
                    {
                        foreach (var pair in data.ResponseDatas)
                        {
                            var key = "[" + pair.Key + "]";
                            // Response values are escaped only when placed in the URL. The body,
                            // username, password and headers get the plain ToString text, and null
                            // becomes an empty string.
                            apiUrl = apiUrl.Replace(key, (pair.Value == null) ? "" : Uri.EscapeDataString(pair.Value.ToString()));
                            body = body.Replace(key, (pair.Value == null) ? "" : pair.Value.ToString());
                            username = username.Replace(key, (pair.Value == null) ? "" : pair.Value.ToString());
                            password = password.Replace(key, (pair.Value == null) ? "" : pair.Value.ToString());

                            foreach (var h in customApiHeaderList)
                            {
                                h.Value = h.Value.Replace(key, (pair.Value == null) ? "" : pair.Value.ToString());
                            }
                        }
                    }
                }

                // Row-column replacement runs last, after the other placeholders have been filled.
                if(rowInfo != null)
                {

                    foreach (var h in customApiHeaderList)
                    {
                        // A header value is scanned when it contains either bracket, while the
                        // checks below for the URL, body and credentials require both brackets.
                        if (h.Value.Contains("[") || h.Value.Contains("]"))
                        {
                            foreach (var colData in rowInfo.ColumnDatas)
                            {
                                var key = "[src_" + colData.D.SQLColumnName + "]";
                                if (h.Value.Contains(key))
                                {
                                    h.Value = h.Value.Replace(key, (colData.SQLDataValue == null)
                                        ? ""
                                        : colData.SQLDataValue.ToString());
                                }

                                key = "[dst_" + colData.D.SelectedFieldItemText + "]";
                                if (h.Value.Contains(key))
                                {
                                    h.Value = h.Value.Replace(key, (colData.MongoDataValue == null)
                                        ? ""
                                        : colData.MongoDataValue.ToString());
                                }
                            }
                        }
                    }

                    // Each target string is flagged once here, before the per-column loop, so
                    // strings that had no bracket pair at this point are not searched for every
                    // column.
                    bool apiUrlExist = apiUrl.Contains("[") && apiUrl.Contains("]");
                    bool bodyExist = body.Contains("[") && body.Contains("]");
                    bool usernameExist = username == null ? false : username.Contains("[") && username.Contains("]");
                    bool passwordExist = password == null ? false : password.Contains("[") && password.Contains("]");
                    if (apiUrlExist || bodyExist || usernameExist || passwordExist)
                    {
                        foreach (var colData in rowInfo.ColumnDatas)
                        {
                            // src_ placeholders take the SQL value. For example, a URL
                            // "/orders/[src_Id]" with an Id value of 42 becomes "/orders/42". Row
                            // values are not escaped in the URL.
                            var key = "[src_" + colData.D.SQLColumnName + "]";
                            if (apiUrlExist && apiUrl.Contains(key))
                            {
                                apiUrl = apiUrl.Replace(key, (colData.SQLDataValue == null)
                                    ? ""
                                    : colData.SQLDataValue.ToString());
                            }
                            if (bodyExist && body.Contains(key))
                            {
                                body = body.Replace(key, (colData.SQLDataValue == null)
                                    ? ""
                                    : colData.SQLDataValue.ToString());
                            }
                            if (usernameExist && username.Contains(key))
                            {
                                username = username.Replace(key, (colData.SQLDataValue == null)
                                    ? ""
                                    : colData.SQLDataValue.ToString());
                            }
                            if (passwordExist && password.Contains(key))
                            {
                                password = password.Replace(key, (colData.SQLDataValue == null)
                                    ? ""
                                    : colData.SQLDataValue.ToString());
                            }

                            // dst_ placeholders take the Mongo value of the same column, found by
                            // its selected destination field text.
                            key = "[dst_" + colData.D.SelectedFieldItemText + "]";
                            if (apiUrlExist && apiUrl.Contains(key))
                            {
                                apiUrl = apiUrl.Replace(key, (colData.MongoDataValue == null)
                                    ? ""
                                    : colData.MongoDataValue.ToString());
                            }
                            if (bodyExist && body.Contains(key))
                            {
                                body = body.Replace(key, (colData.MongoDataValue == null)
                                    ? ""
                                    : colData.MongoDataValue.ToString());
                            }
                            if (usernameExist && username.Contains(key))
                            {
                                username = username.Replace(key, (colData.MongoDataValue == null)
                                    ? ""
                                    : colData.MongoDataValue.ToString());
                            }
                            if (passwordExist && password.Contains(key))
                            {
                                password = password.Replace(key, (colData.MongoDataValue == null)
                                    ? ""
                                    : colData.MongoDataValue.ToString());
                            }
                        }
                    }
                }

                // An empty body is returned as null.
                if (body.Length == 0)
                {
                    body = null;
                }
            }
        }
    }
}
