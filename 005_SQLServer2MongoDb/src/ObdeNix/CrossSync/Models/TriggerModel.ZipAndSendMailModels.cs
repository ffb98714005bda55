/*
 * Turns the settings of zip, unzip and send-mail triggers into the values one run needs. Path,
 * file-list and mail templates get their placeholders filled from the clock, the run result
 * (ExecTriggerData), the last order value and the current row's source and target column values.
 * The same inputs are also packed into ExpandoObject argument bags, which the caller can read as
 * dynamic objects or as string-keyed dictionaries. Each settable property stores its value, calls
 * the owner's validity callback and raises a change notice, so a bound view and its owner's
 * validity check see each edit at once. The mail model can also clone itself, compare itself with
 * another copy and validate its own addresses.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using static SQLServer2MongoDb.Services.QueryServiceInfomation;
using SQLServer2MongoDb.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Dynamic;
using System.Linq;
using System.Windows;

namespace ObdeNix.CrossSync.Models
{
    public partial class TriggerModel : BaseModel
    {
        public partial class TriggerZipAndUnzipModel : BaseModel
        {
            /// <summary>
            /// Fills the time placeholders in str from the single moment now. Every part except the
            /// year is zero-padded, so month 3 becomes "03" and millisecond 45 becomes "045".
            /// Matching is case-sensitive, which keeps [MM] (month) apart from [mm] (minute).
            /// Callers pass one captured DateTime, so that every token in both strings shows the
            /// same instant.
            /// </summary>
            private string ReplaceTimeFormat(DateTime now, string str)
            {
                return str.Replace("[YYYY]", now.Year.ToString()).
                           Replace("[MM]", now.Month.ToString().PadLeft(2, '0')).
                           Replace("[DD]", now.Day.ToString().PadLeft(2, '0')).
                           Replace("[HH]", now.Hour.ToString().PadLeft(2, '0')).
                           Replace("[mm]", now.Minute.ToString().PadLeft(2, '0')).
                           Replace("[ss]", now.Second.ToString().PadLeft(2, '0')).
                           Replace("[fff]", now.Millisecond.ToString().PadLeft(3, '0'));
            }

            /// <summary>
            /// 附件檔備添存檔路徑
            /// </summary>
            /// <param name="execTriggerData">執行結果</param>
            /// <param name="lastOrderValue">最大排序欄位值</param>
            /// <param name="filePath">來源檔路徑</param>
            /// <param name="outputFolder">輸出檔路徑</param>
            /// <returns>替換參數資訊</returns>
            public object PrepoprocessUnZip(ExecTriggerData execTriggerData, object lastOrderValue, out string filePath, out string outputFolder)
            {
                // The outputs start as copies of the stored templates. Only the locals are
                // rewritten below, so the stored settings keep their placeholders for the next
                // run.
                filePath = string.Copy(this.FilePath);             
                outputFolder = string.Copy(this.OutputFolder);               

                // One captured time is shared by both strings, so a path and its folder cannot
                // show different seconds.
                DateTime now = DateTime.Now;
                if (!string.IsNullOrWhiteSpace(filePath))
                {

                    filePath = this.ReplaceTimeFormat(now, filePath);
                }

                if (!string.IsNullOrWhiteSpace(outputFolder))
                {

                    outputFolder = this.ReplaceTimeFormat(now, outputFolder);
                }

                // Substitution runs in a fixed order: time tokens, then [token], then one [key]
                // for each response entry, then [orderValue]. A value put in at one step is still
                // searched by the steps after it.
                if (execTriggerData != null)
                {
                    if (execTriggerData.Token != null)
                    {
                        filePath = filePath.Replace("[token]", execTriggerData.Token);
                        outputFolder = outputFolder.Replace("[token]", execTriggerData.Token);
                    }
                    if (execTriggerData.ResponseDatas != null)
                    {
                        foreach (KeyValuePair<string, object> data in execTriggerData.ResponseDatas)
                        {
                            // Entries whose value is null are skipped, so their [key] placeholders
                            // stay in the text unchanged.
                            if (data.Value != null)
                            {
                                filePath = filePath.Replace("[" + data.Key + "]", data.Value.ToString());
                                outputFolder = outputFolder.Replace("[" + data.Key + "]", data.Value.ToString());
                                
                            }
                        }
                    }
                }

                // lastOrderValue is the highest value of the ordering column. It is put in with
                // its own ToString form.
                if (lastOrderValue != null)
                {
                    filePath = filePath.Replace("[orderValue]", lastOrderValue.ToString());
                    outputFolder = outputFolder.Replace("[orderValue]", lastOrderValue.ToString());
                }

                // prepare
                dynamic arguments = new ExpandoObject();
                // The ExpandoObject is used through its IDictionary view so that keys can be added
                // by name at run time. The same object is returned and can be read dynamically,
                // for example as arguments.filePath.
                IDictionary<string, object> argumentDict = arguments as IDictionary<string, object>;

                // The resolved paths go in first. A response entry with the same key as one of
                // these fixed keys is skipped by the ContainsKey check further down, so the fixed
                // value always wins.
                argumentDict.Add("filePath", filePath);
                argumentDict.Add("outputFolder", outputFolder);

                if (execTriggerData != null)
                {
                    if (execTriggerData.Token != null)
                    {
                        argumentDict.Add("apiToken", execTriggerData.Token);
                    }
                    if (execTriggerData.Url != null)
                    {
                        argumentDict.Add("requestUrl", execTriggerData.Url);
                    }
                    if (execTriggerData.ExportFilePath != null)
                    {
                        argumentDict.Add("exportFilePath", execTriggerData.ExportFilePath);
                    }
                    if (execTriggerData.ResponseDatas != null)
                    {
                        foreach (KeyValuePair<string, object> data in execTriggerData.ResponseDatas)
                        {
                            if (data.Value != null)
                            {
                                // The first value stored under a key wins. Response entries never
                                // replace the fixed keys added above, and entries with null values
                                // are left out.
                                if (!argumentDict.ContainsKey(data.Key))
                                {
                                    argumentDict.Add(data.Key, data.Value);
                                }
                            }
                        }
                    }
                }



                return arguments;
            }
            /// <summary>
            /// Zip counterpart of PrepoprocessUnZip. It resolves the comma-separated source list in
            /// files and the target fileName with the same placeholders, and also replaces
            /// [exportFilePath]. It then returns the argument bag under the keys "zipFiles" and
            /// "fileName".
            /// </summary>
            public object PrepoprocessZip(ExecTriggerData execTriggerData, object lastOrderValue, out string files, out string fileName)
            {
                // Works on copies so that the stored Files and FileName templates stay untouched.
                files = string.Copy(this.Files);
                fileName = string.Copy(this.FileName);

                DateTime now = DateTime.Now;
                if (!string.IsNullOrWhiteSpace(files))
                {                    
                    files = this.ReplaceTimeFormat(now, files);
                }

                if (!string.IsNullOrWhiteSpace(fileName))
                {                    
                    fileName = this.ReplaceTimeFormat(now, fileName);
                }

                if (execTriggerData != null)
                {
                    if (execTriggerData.Token != null)
                    {
                        files = files.Replace("[token]", execTriggerData.Token);
                        fileName = fileName.Replace("[token]", execTriggerData.Token);
                    }
                    // Unlike the unzip path, the export file path of the run can be inserted here,
                    // for example to zip the file that an earlier step just exported.
                    if (execTriggerData.ExportFilePath != null)
                    {
                        files = files.Replace("[exportFilePath]", execTriggerData.ExportFilePath);
                        fileName = fileName.Replace("[exportFilePath]", execTriggerData.ExportFilePath);
                    }
                    if (execTriggerData.ResponseDatas != null)
                    {
                        foreach (KeyValuePair<string, object> data in execTriggerData.ResponseDatas)
                        {
                            if (data.Value != null)
                            {
                                files = files.Replace("[" + data.Key + "]", data.Value.ToString());
                                fileName = fileName.Replace("[" + data.Key + "]", data.Value.ToString());

                            }
                        }
                    }
                }

                if (lastOrderValue != null)
                {
                    files = files.Replace("[orderValue]", lastOrderValue.ToString());
                    fileName = fileName.Replace("[orderValue]", lastOrderValue.ToString());
                }

                // A fileName that does not end in ".zip", in any letter case, is treated as a
                // folder, and an archive name is built inside it. Example: files "a.csv, b.txt"
                // and fileName "out" give file0 "b", so fileName becomes "out" joined with
                // "b.zip".
                if(!fileName.ToLower().EndsWith(".zip"))
                {
                    string[] tfiles = files.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    string file0 = "";
                    // Each entry overwrites file0, so the archive is named after the last entry in
                    // the list. If the name of an entry cannot be read, the exception is swallowed
                    // and the earlier value is kept. With an empty list file0 stays "" and the
                    // result is ".zip" inside the folder.
                    foreach(var fl in tfiles)
                    {
                        try
                        {
                            file0 = System.IO.Path.GetFileNameWithoutExtension(fl.Trim());
                        }
                        catch
                        { }
                    }
                    // If Path.Combine throws, the exception is swallowed and fileName keeps the
                    // value resolved above.
                    try
                    {
                        fileName = System.IO.Path.Combine(fileName, file0 + ".zip");
                    }
                    catch
                    { }
                }

                // prepare
                dynamic arguments = new ExpandoObject();
                IDictionary<string, object> argumentDict = arguments as IDictionary<string, object>;

                // The zip tool receives the resolved list under "zipFiles" and the target under
                // "fileName". Response entries cannot replace these keys because of the
                // ContainsKey check below.
                argumentDict.Add("zipFiles", files);
                argumentDict.Add("fileName", fileName);

                if (execTriggerData != null)
                {
                    if (execTriggerData.Token != null)
                    {
                        argumentDict.Add("apiToken", execTriggerData.Token);
                    }
                    if (execTriggerData.Url != null)
                    {
                        argumentDict.Add("requestUrl", execTriggerData.Url);
                    }
                    if (execTriggerData.ExportFilePath != null)
                    {
                        argumentDict.Add("exportFilePath", execTriggerData.ExportFilePath);
                    }
                    if (execTriggerData.ResponseDatas != null)
                    {
                        foreach (KeyValuePair<string, object> data in execTriggerData.ResponseDatas)
                        {
                            if (data.Value != null)
                            {
                                if (!argumentDict.ContainsKey(data.Key))
                                {
                                    argumentDict.Add(data.Key, data.Value);
                                }
                            }
                        }
                    }
                }



                return arguments;
            }

            /// <summary>
            /// True selects unzip and false selects zip. The setter also announces UnzipChecked and
            /// ZipChecked, because both are computed from _unzip and a view bound to them would
            /// otherwise stay out of date.
            /// </summary>
            public bool Unzip
            {
                get
                {
                    return _unzip;
                }
                set
                {
                    _unzip = value;
                    _onValidChanged?.Invoke();

                    OnPropertyChanged(nameof(this.Unzip));
                    OnPropertyChanged(nameof(this.UnzipChecked));
                    OnPropertyChanged(nameof(this.ZipChecked));
                }
            }

            /// <summary>
            /// Read-only mirror of Unzip for binding, and it is not written to JSON. The empty
            /// setter drops assigned values, so this state can only change through Unzip.
            /// </summary>
            [JsonIgnore]
            public bool UnzipChecked
            {
                get
                {
                    return _unzip;
                }
                set
                {                    
                }
            }

            /// <summary>
            /// Inverse mirror of Unzip for the zip choice, and it is not written to JSON either.
            /// Writes are ignored here as well.
            /// </summary>
            [JsonIgnore]
            public bool ZipChecked
            {
                get
                {
                    return !_unzip;
                }
                set
                {                    
                }
            }

            /// <summary>
            /// Marked [Required] for data-annotation validation. It is the unzip source template
            /// that PrepoprocessUnZip reads, and it may contain placeholders.
            /// </summary>
            [Required]
            public string FilePath
            {
                get
                {
                    return _filePath;
                }
                set
                {
                    _filePath = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.FilePath));
                }
            }

            /// <summary>
            /// Comma-separated list of files to zip, in template form. PrepoprocessZip splits it on
            /// commas and trims each entry.
            /// </summary>
            [Required]
            public string Files
            {
                get
                {
                    return _files;
                }
                set
                {
                    _files = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.Files));
                }
            }

            /// <summary>
            /// Template for the folder the archive is unpacked into, resolved by PrepoprocessUnZip.
            /// </summary>
            [Required]
            public string OutputFolder
            {
                get
                {
                    return _outputFolder;
                }
                set
                {
                    _outputFolder = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.OutputFolder));
                }
            }


            /// <summary>
            /// Template for the archive to write. If it does not end in ".zip", PrepoprocessZip
            /// treats it as a folder and builds a name inside it.
            /// </summary>
            [Required]
            public string FileName
            {
                get
                {
                    return _fileName;
                }
                set
                {
                    _fileName = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.FileName));
                }
            }
            /// <summary>
            /// Unlike the other setters, this one only raises a change notice and does not call the
            /// validity callback.
            /// </summary>
            public string Completed
            {
                get
                {
                    return _completed;
                }
                set
                {
                    _completed = value;
                    OnPropertyChanged(nameof(this.Completed));
                }
            }
        }

        /// <summary>
        /// SendMail Trigger
        /// </summary>
        public partial class TriggerSendMailModel : BaseModel
        {            
            /// <summary>
            /// _onValidChanged belongs to the owner and is set through the constructor. Each setter
            /// calls it after storing its value, so the owner can run IsValid again. A null
            /// callback is allowed because of the ?. call.
            /// </summary>
            private int _security;
            private bool _attachmentExportFile;
            private Action _onValidChanged;

            /// <summary>
            /// To
            /// </summary>
            public string ToMails
            {
                get
                {
                    return _toMails;
                }
                set
                {
                    _toMails = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.ToMails));
                }
            }            

            /// <summary>
            /// From
            /// </summary>
            public string FromMail
            {
                get
                {
                    return _fromMail;
                }
                set
                {
                    _fromMail = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.FromMail));
                }
            }

            /// <summary>
            /// SMTP Server
            /// </summary>
            public string SMTPServer
            {
                get
                {
                    return _smtpServer;
                }
                set
                {
                    _smtpServer = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.SMTPServer));
                }
            }

            /// <summary>
            /// Mail Port
            /// </summary>
            public int? MailPort
            {
                get
                {
                    return _mailPort;
                }
                set
                {
                    _mailPort = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.MailPort));
                }
            }

            /// <summary>
            /// Security
            /// </summary>
            public int Security
            {
                get
                {
                    return _security;
                }
                set
                {
                    _security = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.Security));
                }
            }

            /// <summary>
            /// User Name
            /// </summary>
            public string Username
            {
                get
                {
                    return _username;
                }
                set
                {
                    _username = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.Username));
                }
            }

            /// <summary>
            /// Pass Word
            /// </summary>
            public string Password
            {
                get
                {
                    return _password;
                }
                set
                {
                    _password = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.Password));
                }
            }

            /// <summary>
            /// Subject
            /// </summary>
            public string Subject
            {
                get
                {
                    return _subject;
                }
                set
                {
                    _subject = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.Subject));
                }
            }

            /// <summary>
            /// Body
            /// </summary>
            public string Body
            {
                get
                {
                    return _body;
                }
                set
                {
                    _body = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.Body));
                }
            }

            /// <summary>
            /// CC
            /// </summary>
            public string CC
            {
                get
                {
                    return _cc;
                }
                set
                {
                    _cc = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.CC));
                }
            }

            /// <summary>
            /// Send Status
            /// </summary>
            public string SendStatus
            {
                get
                {
                    return _sendStatus;
                }
                set
                {
                    _sendStatus = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.SendStatus));
                }
            }
            /// <summary>
            /// Flag stored beside AttachmentFiles. The file changes only how IsChanged compares it
            /// and how it is copied by Clone.
            /// </summary>
            public bool AttachmentExportFile
            {
                get
                {
                    return _attachmentExportFile;
                }
                set
                {
                    _attachmentExportFile = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.AttachmentExportFile));
                }
            }
            /// <summary>
            /// AttachmentFile
            /// </summary>
            public ObservableCollection<AttachmentFile> AttachmentFiles
            {
                // Replacing the whole collection calls the validity callback. Adding to or
                // removing from it does not, since those calls never reach this setter.
                get
                {
                    return _attachmentFiles;
                }
                set
                {
                    _attachmentFiles = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.AttachmentFiles));
                }
            }
            
            /// <summary>
            /// Attactment File Script
            /// </summary>
            public string AttactmentFileScript
            {
                get
                {
                    return _attactmentFileScript;
                }
                set
                {
                    _attactmentFileScript = value;
                    _onValidChanged?.Invoke();
                    OnPropertyChanged(nameof(this.AttactmentFileScript));
                }
            }

            /// <summary>
            /// Defaults: empty strings for the text fields, a preset SMTP host and port 587, and an
            /// empty attachment list. With these, a new model starts out non-null for the Contains
            /// and Replace calls in Prepoprocess and Prepoprocess2.
            /// </summary>
            private string _toMails = "";
            private string _fromMail = "";
            private string _smtpServer = "smtp.gmail.com";
            private int? _mailPort = 587;
            private string _username = "";
            private string _password = "";
            private string _subject = "";
            private string _body = "";
            private string _cc = "";
            private string _sendStatus = "";
            private ObservableCollection<AttachmentFile> _attachmentFiles = new ObservableCollection<AttachmentFile>();
            private string _attactmentFileScript = "";           

            /// <summary>
            /// constructor
            /// </summary>
            /// <param name="onValidChanged"></param>
            public TriggerSendMailModel(Action onValidChanged)
            {
                // The callback is stored before any property is set. Every later setter call,
                // including those in the Clone initializer, reaches it.
                this._onValidChanged = onValidChanged;
            }

            /// <summary>
            /// copy client
            /// </summary>
            /// <returns></returns>
            public TriggerSendMailModel Clone(Action onValidChanged)
            {
                // The copy is built through the property setters, so the new callback runs once
                // per assigned property while the copy is being filled. Only the attachment list
                // gets a new collection, and that collection holds the same AttachmentFile objects
                // as the source.
                TriggerSendMailModel ret = new TriggerSendMailModel(onValidChanged)
                {
                    ToMails = this.ToMails,
                    FromMail = this.FromMail,
                    SMTPServer = this.SMTPServer,                    
                    CC = this.CC,
                    MailPort = this.MailPort,
                    Security = this.Security,
                    Username = this.Username,
                    Password = this.Password,
                    Subject = this.Subject,
                    Body = this.Body,
                    SendStatus = this.SendStatus,
                    AttactmentFileScript = this.AttactmentFileScript,
                    AttachmentFiles = this.Clone(this.AttachmentFiles),
                    AttachmentExportFile = this.AttachmentExportFile
                };
                return ret;
            }

            /// <summary>
            /// check is changed
            /// </summary>
            /// <param name="src"></param>
            /// <returns></returns>
            public bool IsChanged(TriggerSendMailModel src)
            {
                // Reports true as soon as one setting differs. Strings are compared by value, and
                // MailPort as a nullable int, so null and 587 count as different. Attachments are
                // compared separately by path and order.
                if (
                       this.ToMails != src.ToMails ||
                       this.FromMail != src.FromMail ||
                       this.SMTPServer != src.SMTPServer ||
                       this.CC != src.CC ||
                       this.MailPort != src.MailPort ||
                       this.Security != src.Security ||
                       this.Username != src.Username ||
                       this.Password != src.Password ||
                       this.Subject != src.Subject ||
                       this.Body != src.Body ||
                       this.SendStatus != src.SendStatus ||
                       this.AttactmentFileScript != src.AttactmentFileScript ||
                       this.AttachmentExportFile != src.AttachmentExportFile ||
                       this.IsChangeAttachmentExportFile(src) 
                   )
                {
                    return true;
                }



                return false;
            }            

            /// <summary>
            /// check is change attachment file
            /// </summary>
            /// <param name="src"></param>
            /// <returns></returns>
            private bool IsChangeAttachmentExportFile(TriggerSendMailModel src)
            {
                // A null list on only one side counts as a change. After these checks, lists are
                // compared by Count and then by FilePath at each index, so the same files in a
                // different order also count as a change.
                if (this.AttachmentFiles == null && src.AttachmentFiles != null)
                {
                    return true;
                }

                if (this.AttachmentFiles != null && src.AttachmentFiles == null)
                {
                    return true;
                }

                if (this.AttachmentFiles.Count != src.AttachmentFiles.Count)
                {
                    return true;
                }

                for (int i = 0; i < this.AttachmentFiles.Count; i++)
                {                    
                    if (this.AttachmentFiles[i].FilePath != src.AttachmentFiles[i].FilePath)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// clone ObservableCollection<AttachmentFile>
            /// </summary>
            /// <param name="src"></param>
            /// <returns></returns>
            private ObservableCollection<AttachmentFile> Clone(ObservableCollection<AttachmentFile> src)
            {
                // Shallow copy: a new collection holding the same item references. Adding or
                // removing items in the copy leaves the source list alone, but editing an item is
                // seen by both.
                ObservableCollection<AttachmentFile> ret = new ObservableCollection<AttachmentFile>();
                
                foreach(AttachmentFile item in src)
                {
                    ret.Add(item);
                }                

                return ret;
            }

            /// <summary>
            /// valid email
            /// </summary>
            /// <param name="email"></param>
            /// <returns></returns>
            private bool ValidEmail(string email)
            {
                string[] emails = email.Split(new char[] { ',', '\n' });
                foreach (string el in emails)
                {
                    if (el.Trim().Length > 0 && !Util.IsEmail(el.Trim()))
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// valid
            /// </summary>
            public bool IsValid()
            {
                // Needs To, From, SMTP server, a port value and a subject to be present. Only From
                // goes through ValidEmail; To is checked only for being non-blank. Username,
                // password, body and CC are optional here.
                if( !string.IsNullOrWhiteSpace(this.ToMails) && 
                    !string.IsNullOrWhiteSpace(this.FromMail) &&
                    this.ValidEmail(this.FromMail) &&
                    !string.IsNullOrWhiteSpace(this.SMTPServer) &&
                    this.MailPort.HasValue &&
                    !string.IsNullOrWhiteSpace(this.Subject))
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Remove Attachment
            /// </summary>
            /// <param name="attachmentFile"></param>
            public void RemoveAttachment(AttachmentFile attachmentFile)
            {
                // Uses ObservableCollection.Remove, which removes the first matching item and
                // raises a collection-change notice. If the item is not in the list, nothing
                // changes. The validity callback is not called.
                this.AttachmentFiles.Remove(attachmentFile);
            }


            /// <summary>
            /// prepare subject an body by data
            /// </summary>
            /// <param name="data">object can by ExecTriggerData Or RowInfo.ColumnDatas</param>
            /// <param name="subject">prepared subject</param>
            /// <param name="body">prepared body</param>
            public void Prepoprocess(ExecTriggerData data, object orderValue, 
                                    RowInfo rowInfo, out string subject, out string body, 
                                    out string toMails, out string sendStatus, out string cc)
            {
                // prepare
                subject = string.Copy(this.Subject);
                // Body, To, status and CC fall back to "" when empty or null, so the Replace calls
                // below can run on them. sendStatus is only copied and gets none of the
                // substitutions below.
                body = string.IsNullOrEmpty(this.Body) ? string.Empty : string.Copy(this.Body);
                toMails = string.IsNullOrEmpty(this.ToMails) ? string.Empty : string.Copy(this.ToMails);
                sendStatus = string.IsNullOrEmpty(this.SendStatus) ? string.Empty : string.Copy(this.SendStatus);
                cc = string.IsNullOrEmpty(this.CC) ? string.Empty : string.Copy(this.CC);


                // [now] is filled only in subject and body, in the form yyyy-MM-dd HH:mm:ss.
                // DateTime.Now is read once for each field, so the two values can differ if a
                // second boundary falls between the two reads.
                if (subject.Contains("[now]"))
                {                    
                    subject = subject.Replace("[now]", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }

                if (body.Contains("[now]"))
                {
                    body = body.Replace("[now]", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }

                // [orderValue] is replaced only in subject and body. To and CC keep that token.
                if (orderValue != null)
                {
                    subject = subject.Replace("[orderValue]", orderValue.ToString());

                    body = body.Replace("[orderValue]", orderValue.ToString());
                }

                if (data != null )
                {                     
                    if(data.Token!=null)
                    {
                        subject = subject.Replace("[apiToken]", data.Token);

                        body = body.Replace("[apiToken]", data.Token);
                    }
                    // Values put into the subject are escaped with Uri.EscapeDataString, while the
                    // body gets them raw. For example, a URL with a space gets %20 in the subject
                    // but keeps the space in the body. The same split applies to [exportFilePath]
                    // and to response values.
                    if(data.Url != null)
                    {
                        subject = subject.Replace("[requestUrl]", Uri.EscapeDataString(data.Url));

                        body = body.Replace("[requestUrl]", data.Url);
                    }
                    if (data.ExportFilePath != null)
                    {
                        subject = subject.Replace("[exportFilePath]", Uri.EscapeDataString(data.ExportFilePath));

                        body = body.Replace("[exportFilePath]", data.ExportFilePath);
                    }
                    if (data.ResponseDatas != null)
                    {
                        // Response entries are also put into To and CC, so recipients can come
                        // from the run result. A null value blanks out its placeholder here,
                        // unlike in the zip and unzip paths.
                        foreach(KeyValuePair<string, object> kvp in data.ResponseDatas)
                        {                            
                            string old = "[" + kvp.Key + "]";
                            subject = subject.Replace(old, kvp.Value == null ? "" : Uri.EscapeDataString(kvp.Value.ToString()));
                            body = body.Replace(old, kvp.Value == null ? "" : kvp.Value.ToString());
                            toMails = toMails.Replace(old, kvp.Value == null ? "" : kvp.Value.ToString());
                            cc = cc.Replace(old, kvp.Value == null ? "" : kvp.Value.ToString());
                        }
                    }
                }

                if (rowInfo != null)
                {      
                    // Cheap pre-check: a field can only hold [src_...] or [dst_...] if it has both
                    // brackets. When no field has them, the column loop is skipped.
                    var updSubject = subject.Contains("[") && subject.Contains("]");
                    var updBody = body.Contains("[") && body.Contains("]");
                    var updToMails = toMails.Contains("[") && toMails.Contains("]");
                    var updCC = cc.Contains("[") && cc.Contains("]");

                    if (updSubject || updBody || updToMails || updCC)
                    {
                        string oldFormat;

                        foreach (ColumnDataObj coldata in rowInfo.ColumnDatas)
                        {                         
                            // [src_Column] takes the SQL value of that column, and [dst_Field]
                            // takes the value mapped to that target field. For example, body "Id
                            // [src_Id]" with SQL value 5 becomes "Id 5", and a null value becomes
                            // "".
                            oldFormat = "[src_" + coldata.D.SQLColumnName + "]";

                            if (updSubject && subject.Contains(oldFormat))
                            {                                
                                subject = subject.Replace(oldFormat, coldata.SQLDataValue == null ? "" : coldata.SQLDataValue.ToString());
                            }
                            if (updBody && body.Contains(oldFormat))
                            {
                                body = body.Replace(oldFormat, coldata.SQLDataValue == null ? "" : coldata.SQLDataValue.ToString());
                            }
                            if (updToMails && toMails.Contains(oldFormat))
                            {
                                toMails = toMails.Replace(oldFormat, coldata.SQLDataValue == null ? "" : coldata.SQLDataValue.ToString());
                            }
                            if (updCC && cc.Contains(oldFormat))
                            {
                                cc = cc.Replace(oldFormat, coldata.SQLDataValue == null ? "" : coldata.SQLDataValue.ToString());
                            }


                            oldFormat = "[dst_" + coldata.D.SelectedFieldItemText + "]";
                            if (updSubject && subject.Contains(oldFormat))
                            {
                                subject = subject.Replace(oldFormat, coldata.MongoDataValue == null ? "" : coldata.MongoDataValue.ToString());
                            }
                            if (updBody && body.Contains(oldFormat))
                            {
                                body = body.Replace(oldFormat, coldata.MongoDataValue == null ? "" : coldata.MongoDataValue.ToString());
                            }
                            if (updToMails && toMails.Contains(oldFormat))
                            {
                                toMails = toMails.Replace(oldFormat, coldata.MongoDataValue == null ? "" : coldata.MongoDataValue.ToString());
                            }
                            if (updCC && cc.Contains(oldFormat))
                            {
                                cc = cc.Replace(oldFormat, coldata.MongoDataValue == null ? "" : coldata.MongoDataValue.ToString());
                            }
                        }
                    }
                }

                // An empty body is returned as null rather than "", so the caller sees that no
                // body was set.
                if (body.Length == 0)
                {
                    body = null;
                }
            }

            /// <summary>
            /// prepare argument by data
            /// </summary>
            /// <param name="data">object can by ExecTriggerData Or RowInfo.ColumnDatas</param>
            /// <returns>arguments</returns>
            public object Prepoprocess(RowInfo rowInfo, object data)
            {
                // prepare
                dynamic arguments = new ExpandoObject();
                // Builds the argument bag for a single row. Column values are grouped under "item"
                // as src_<SQL column> and dst_<target field>. rowInfo must not be null because its
                // columns are read directly.
                IDictionary<string, object> argumentDict = arguments as IDictionary<string, object>;

                argumentDict.Add("item", new ExpandoObject());

                foreach (ColumnDataObj coldata in rowInfo.ColumnDatas)
                {
                    IDictionary<string, object> item = argumentDict["item"] as IDictionary<string, object>;
                    // If two columns give the same key, the first one keeps its value.
                    if (!item.ContainsKey("src_" + coldata.D.SQLColumnName))
                    {
                        item.Add("src_" + coldata.D.SQLColumnName, coldata.SQLDataValue);
                    }
                    if (!item.ContainsKey("dst_" + coldata.D.SelectedFieldItemText))
                    {
                        item.Add("dst_" + coldata.D.SelectedFieldItemText, coldata.MongoDataValue);
                    }
                }


                // Only an ExecTriggerData adds more values, and any other type of data is ignored.
                // Its response entries are added at the top level next to "item", null values
                // included, without replacing a key that is already present.
                if (data != null && data is ExecTriggerData)
                {
                    ExecTriggerData execTriggerData = data as ExecTriggerData;
                    if (execTriggerData.ResponseDatas != null)
                    {
                        foreach (KeyValuePair<string, object> rsdata in execTriggerData.ResponseDatas)
                        {
                            if (!argumentDict.ContainsKey(rsdata.Key))
                            {
                                argumentDict.Add(rsdata.Key, rsdata.Value);
                            }
                        }
                    }
                }

                return arguments;
            }

            /// <summary>
            /// 準備替換參數
            /// </summary>
            /// <param name="trigger">Trigger Setting</param>
            /// <param name="data">程式執行結果</param>
            /// <param name="allData">更新數量</param>            
            /// <param name="orderValue">最大排序值</param>
            /// <param name="customQueryFilter">自定義查詢條件與內容</param>
            /// <returns></returns>
            public object Prepoprocess2(TriggerInfoModel trigger, ExecTriggerData data, object allData, object orderValue, CustomQueryFilter customQueryFilter)
            {
                // Builds the argument bag for a whole run: order value, token, URL, export path,
                // response data and, if asked for, the row list and custom query parts. Each value
                // is added only when it is not null.
                dynamic arguments = new ExpandoObject();
                IDictionary<string, object> args = arguments as IDictionary<string, object>;

                if (orderValue != null)
                {
                    args.Add("orderValue", orderValue);
                }


                if (data != null)
                {                    
                    if (data.Token != null)
                    {
                        args.Add("apiToken", data.Token);
                    }
                    if (data.Url != null)
                    {
                        args.Add("requestUrl", data.Url);
                    }
                    if (data.ExportFilePath != null)
                    {
                        args.Add("exportFilePath", data.ExportFilePath);
                    }
                    if (data.ResponseDatas != null)
                    {
                        // Response entries with null values are skipped, and the first value
                        // stored under a key wins, so apiToken, requestUrl, exportFilePath and
                        // orderValue keep the values added above.
                        foreach (KeyValuePair<string, object> kvp in data.ResponseDatas)
                        {
                            if (kvp.Value != null)
                            {
                                if (!args.ContainsKey(kvp.Key))
                                {
                                    args.Add(kvp.Key, kvp.Value);
                                }
                            }
                        }
                    }
                }

                // The "is" test also excludes null. Rows are built only for send-mail triggers
                // whose To, CC, body or status template contains the text "data.items"; the
                // subject is not searched. Otherwise no "items" key is added.
                if (allData != null && allData is List<RowInfo>)
                {
                    if(trigger.TriggerType == TriggerTypeEnum.SendMail)
                    { 
                         if(
                             trigger.TriggerSendMail.ToMails.Contains("data.items") ||
                             trigger.TriggerSendMail.CC.Contains("data.items") ||
                             trigger.TriggerSendMail.Body.Contains("data.items") ||
                             trigger.TriggerSendMail.SendStatus.Contains("data.items"))
                        {
                            // Unlike other keys, "items" replaces any response entry of the same
                            // name.
                            if (!args.ContainsKey("items"))
                            {
                                // TriggerTime == 4 picks the keyed src_/dst_ form with no row
                                // numbers. Any other value picks plain SQL column names plus the
                                // "__id__1s" counter.
                                args.Add("items", GetRows(allData as List<RowInfo>, trigger.TriggerTime == 4));
                            }
                            else
                            {
                                args["items"] = GetRows(allData as List<RowInfo>, trigger.TriggerTime == 4);
                            }
                        }
                    }
                }

                // Same as the block above, for row data held as SimpleColumnData arrays.
                if (allData != null && allData is List<SimpleColumnData[]>)
                {
                    if (trigger.TriggerType == TriggerTypeEnum.SendMail)
                    {
                        if (
                            trigger.TriggerSendMail.ToMails.Contains("data.items") ||
                            trigger.TriggerSendMail.CC.Contains("data.items") ||
                            trigger.TriggerSendMail.Body.Contains("data.items") ||
                            trigger.TriggerSendMail.SendStatus.Contains("data.items"))
                        {
                            if (!args.ContainsKey("items"))
                            {
                                args.Add("items", GetRows(allData as List<SimpleColumnData[]>, trigger.TriggerTime == 4));
                            }
                            else
                            {
                                args["items"] = GetRows(allData as List<SimpleColumnData[]>, trigger.TriggerTime == 4);
                            }
                        }
                    }
                }
                

                // CustomBody and CustomQuery from the filter replace any earlier value under the
                // same keys.
                if (customQueryFilter != null && customQueryFilter.CustomBody != null)
                {
                    if (!args.ContainsKey("CustomBody"))
                    {
                        args.Add("CustomBody", customQueryFilter.CustomBody);
                    }
                    else
                    {
                        args["CustomBody"] = customQueryFilter.CustomBody;
                    }
                }
                if (customQueryFilter != null && customQueryFilter.CustomQuery != null)
                {
                    if (!args.ContainsKey("CustomQuery"))
                    {
                        args.Add("CustomQuery", customQueryFilter.CustomQuery);
                    }
                    else
                    {
                        args["CustomQuery"] = customQueryFilter.CustomQuery;
                    }
                }

                return arguments;
            }

            /// <summary>
            /// Turns the rows into dynamic objects for templates and skips rows marked IsError.
            /// With setDest, each row gets src_&lt;column&gt; and dst_&lt;field&gt; keys. Without
            /// it, each row gets plain SQL column names and a running number, starting at 1, under
            /// "__id__1s".
            /// </summary>
            private List<dynamic> GetRows(List<RowInfo> rowInfoList, bool setDest)
            {
                List<dynamic> ret = new List<dynamic>();

                // Counts only the rows that are kept. For rows A, error, C, the kept rows get 1
                // and 2.
                uint rowNum = 1;

                foreach (RowInfo rowInfo in rowInfoList)
                {
                    if (rowInfo.IsError)
                    { 
                        continue;
                    }

                    // prepare
                    dynamic row = new ExpandoObject();
                    IDictionary<string, object> item = row as IDictionary<string, object>;


                    // context for this data row
                    foreach (ColumnDataObj coldata in rowInfo.ColumnDatas)
                    {
                        // 2023/10/12 增加 提供checkpoint自動遞增序號
                        if (setDest == true)
                        {
                            string src_key = "src_" + coldata.D.SQLColumnName;
                            if (!item.ContainsKey(src_key))
                            {
                                item.Add(src_key, coldata.SQLDataValue);
                            }

                            string dst_key = "dst_" + coldata.D.SelectedFieldItemText;
                            if (!item.ContainsKey(dst_key))
                            {
                                item.Add(dst_key, coldata.MongoDataValue);
                            }
                        }
                        else
                        {
                            // In this form, if two columns share a name, the first value wins.
                            if (!item.ContainsKey(coldata.D.SQLColumnName))
                            {
                                item.Add(coldata.D.SQLColumnName, coldata.SQLDataValue);
                            }
                        }
                    }

                    // 2023/10/12 增加 提供checkpoint自動遞增序號
                    if (setDest == false)
                    {
                        // The number is also written back into the input RowInfo, so the caller's
                        // rows keep their position after this call.
                        rowInfo._RowId = rowNum;
                        item.Add("__id__1s", rowInfo._RowId);
                        rowNum++;
                    }

                    ret.Add(row);
                }

                return ret;
            }

            /// <summary>
            /// Same as the RowInfo version, for rows held as SimpleColumnData arrays. Here the
            /// error flag is read on each column, and the number is not written back into the
            /// input.
            /// </summary>
            private List<dynamic> GetRows(List<SimpleColumnData[]> rowInfoList, bool setDest)
            {
                List<dynamic> ret = new List<dynamic>();

                uint rowNum = 1;

                foreach (SimpleColumnData[] data0 in rowInfoList)
                {
                    bool isError = false;

                    // prepare
                    dynamic row = new ExpandoObject();
                    IDictionary<string, object> item = row as IDictionary<string, object>;


                    // context for this data row
                    foreach (SimpleColumnData col in data0)
                    {
                        // The loop stops at the first column that has an error, and that whole row
                        // is dropped. A row with no columns never sets the flag, so it is kept as
                        // an empty item and still gets a number.
                        isError = col.IsError;
                        if (isError == true)
                        { 
                            break;
                        }

                        // 2023/10/12 增加 提供checkpoint自動遞增序號
                        if (setDest == true)
                        {
                            string src_key = "src_" + col.SQLColumnName;
                            if (!item.ContainsKey(src_key))
                            {
                                item.Add(src_key, col.SQLValue);
                            }

                            string dst_key = "dst_" + col.MongoFieldName;
                            if (!item.ContainsKey(dst_key))
                            {
                                item.Add(dst_key, col.MongoValue);
                            }
                        }
                        else
                        {
                            if (!item.ContainsKey(col.SQLColumnName))
                            {
                                item.Add(col.SQLColumnName, col.SQLValue);
                            }
                        }
                    }

                    // The counter moves on only for rows that are kept, so the numbers stay 1, 2,
                    // 3 with no gaps.
                    if (!isError)
                    {
                        // 2023/10/12 增加 提供checkpoint自動遞增序號
                        if (setDest == false)
                        {
                            item.Add("__id__1s", rowNum);
                            rowNum++;
                        }

                        ret.Add(row);
                    }
                }

                return ret;
            }
        }

                
    }
}
