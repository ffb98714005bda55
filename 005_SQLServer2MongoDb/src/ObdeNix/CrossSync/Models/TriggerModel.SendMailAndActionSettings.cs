/*
 * Builds the settings for sending trigger mail and holds editable action settings.
 * TriggerSendMailModel.ToSetting combines the caller's subject, body, recipients and parameters
 * with the model's server and account fields into a SendMailSetting and gathers its attachments.
 * SendMailSetting turns its comma- or newline-separated address strings into lists. ActionSetting
 * raises property-change notifications and can be copied and compared.
 */
using Newtonsoft.Json;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace ObdeNix.CrossSync.Models
{
    public partial class TriggerModel : BaseModel
    {
        public partial class TriggerSendMailModel : BaseModel
        {
            public SendMailSetting ToSetting(Guid triggerId, string subject, string body, string toMails, string cc, string exportFile, 
                object[] par, string sendStatus, string attactmentFileScript)
            {
                SendMailSetting setting = new SendMailSetting
                {
                    Id = triggerId,
                    subject = subject,
                    body = body,
                    to = toMails,
                    from = FromMail,
                    cc = cc,
                    smpt = SMTPServer,
                    port = MailPort.Value,
                    security = Security,
                    user = Username,
                    pass = Password,
                    sendStatus = sendStatus,
                    par = par
                };
                // Attachments are added in this order: configured files, files from configured
                // folders, the export file, and then script-supplied paths.
                setting.attachments = new List<AttachmentFile>();
                if (AttachmentFiles != null)
                {
                    foreach (var item in AttachmentFiles)
                    {
                        if (item.IsFile)
                        {
                            setting.attachments.Add(item);
                        }
                        else
                        {
                            // Lists only the files directly inside the folder, not those in its
                            // subfolders, and each one is added as its own file attachment.
                            var files = Directory.GetFiles(item.FilePath);
                            foreach (var file in files)
                            {
                                setting.attachments.Add(new AttachmentFile(file, isFile: true));
                            }
                        }
                    }
                }
                // The export file is attached only when AttachmentExportFile is set and a path was
                // given.
                if (AttachmentExportFile && exportFile != null)
                {
                    setting.attachments.Add(new AttachmentFile(exportFile, isFile: true));
                }
                if (!string.IsNullOrWhiteSpace(attactmentFileScript))
                {
                    // The pieces are not trimmed here, but the AttachmentFile constructor trims
                    // each one, so "a.txt, b.txt" yields two clean paths.
                    var exportFilePaths = attactmentFileScript.Split(',');
                    foreach (var item in exportFilePaths)
                    {
                        setting.attachments.Add(new AttachmentFile(item, isFile: true));
                    }
                }
                return setting;
            }
        }

        /// <summary>
        /// Plain public fields are filled by ToSetting; to and cc hold raw address strings that
        /// GetToMails and GetCC split.
        /// </summary>
        public class SendMailSetting
        {
            public string subject;
            public string body;
            public string to;
            public string from;
            public string cc;
            public string smpt;
            public int port;
            public int security;
            public string user;
            public string pass;
            public string sendStatus;
            public object[] par;
            public List<AttachmentFile> attachments;
            public Guid Id;

            public List<string> GetToMails()
            {
                List<string> lst = new List<string>();
                var arr = to.Split(new char[] { ',', '\n' });
                foreach(var item in arr)
                {
                    if (!string.IsNullOrWhiteSpace(item) && Util.IsEmail(item.Trim()))
                    {
                        lst.Add(item.Trim());
                    }
                }
                return lst;
            }

            public List<string> GetCC()
            {
                // A null or blank cc returns an empty list instead of splitting.
                if (string.IsNullOrWhiteSpace(cc)) return new List<string>();

                List<string> lst = new List<string>();
                var arr = cc.Split(new char[] { ',', '\n' });
                foreach (var item in arr)
                {
                    if (!string.IsNullOrWhiteSpace(item) && Util.IsEmail(item.Trim()))
                    {
                        lst.Add(item.Trim());
                    }
                }
                return lst;
            }
        }

        public class ActionSetting : BaseModel
        {
            public short Id { get; set; }

            /// <summary>
            /// Defaults are Mode 0, Type 1, empty Content and enabled, so a new setting starts
            /// enabled.
            /// </summary>
            private int _mode = 0;
            public int Mode
            {
                get => _mode;
                set
                {
                    _mode = value;
                    // Each setter raises a notification on every assignment, even when the value
                    // is unchanged; Id does not notify.
                    OnPropertyChanged("Mode");
                }
            }

            private int _type = 1;
            public int Type
            {
                get => _type;
                set
                {
                    _type = value;
                    OnPropertyChanged("Type");
                }
            }

            private string _content = "";
            public string Content
            {
                get => _content;
                set
                {
                    _content = value;
                    OnPropertyChanged("Content");
                }
            }

            private bool _isEnabled = true;
            public bool IsEnabled
            {
                get => _isEnabled;
                set
                {
                    _isEnabled = value;
                    OnPropertyChanged("IsEnabled");
                }
            }

            public ActionSetting()
            {
            }

            /// <summary>
            /// Copies through the setters, so building a copy raises a change notification for each
            /// notifying property.
            /// </summary>
            public ActionSetting(ActionSetting src)
            {
                Id = src.Id;
                Mode = src.Mode;
                Type = src.Type;
                Content = src.Content;
                IsEnabled = src.IsEnabled;
            }

            public bool IsChanged(ActionSetting src)
            {
                // Compares all five members, with Content compared by string value, and returns
                // true as soon as any of them differs.
                return Id != src.Id || Mode != src.Mode ||  Type != src.Type || Content != src.Content || IsEnabled != src.IsEnabled;
            }
        }
    }
}
