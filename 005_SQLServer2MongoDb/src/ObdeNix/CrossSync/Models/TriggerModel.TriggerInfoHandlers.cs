/*
 * Drives the editing side of one trigger entry and its copy and compare logic. The constructor
 * binds each command to a private handler only when the instance is built for the UI. Those
 * handlers open file, folder and save dialogs, pick lists and a script editor window, then write
 * the chosen value back into the nested settings object the command belongs to (file, API, mail,
 * GCP download or upload, zip). Several handlers scan the triggers of every open query tab through
 * Global.LayoutViewModel to offer GCP keys or mail servers already used elsewhere. Clone and
 * CopyFrom rebuild the nested settings objects, handing them HandleWhenValidChanged in UI mode,
 * and IsChanged compares scalar fields and then each nested part to detect edits.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using ObdeNix.CrossSync.AI.Context;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Windows;
using System.Linq;
using System.Windows.Input;
using ObdeNix.CrossSync.Services;
using System.ComponentModel.DataAnnotations;
using SQLServer2MongoDb.ViewModels;
using ObdeNix.CrossSync.Windows;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace ObdeNix.CrossSync.Models
{
    public partial class TriggerModel : BaseModel
    {
        public partial class TriggerInfoModel : BaseModel
        {
            /// <summary>
            /// Each new instance, including one made by Clone, gets a fresh Guid. Clone and
            /// CopyFrom never copy it and IsChanged ignores it, while HandlerShowListGCPKey uses it
            /// to leave this trigger out of the key list.
            /// </summary>
            public Guid Id { get; set; } = Guid.NewGuid();
            /// <summary>
            /// Defaults for a fresh trigger: enabled, an empty name and a trigger time of 2.
            /// </summary>
            private bool _isEnable = true;
            private string _name = string.Empty;
            private byte _triggerTime = 2;

            /// <summary>
            /// When isUI is false, none of the commands below are assigned, so such an instance
            /// only carries data. The flag is also read later by Clone and CopyFrom to decide
            /// whether nested parts get a change callback.
            /// </summary>
            public TriggerInfoModel(bool isUI)
            {
                // The flag must be stored before the checks below, since every command assignment
                // tests _isUI rather than the parameter.
                _isUI = isUI;
                if (_isUI) { OnChooseFile = new MyICommand(HandleChooseFile); }
                if (_isUI) { OnShowExpandEmailBodyClick = new MyICommand(HandlerShowExpandEmailBodyClick); }
                if (_isUI) { OnAddAttachmentClick = new MyICommand(HandlerAddAttachmentClick); }
                if (_isUI) { OnCustomAttachmentScript = new MyICommand(HandlerCustomAttachmentScriptClick); }
                if (_isUI) { OnShowExpandToMailsClick = new MyICommand(HandlerShowExpandToMailsClick); }
                if (_isUI) { OnShowExpandCCClick = new MyICommand(HandlerShowExpandCCClick); }
                if (_isUI) { OnShowExpandAPIBodyClick = new MyICommand(HandlerShowExpandAPIBodyClick); }
                if (_isUI) { OnShowListEmailSetting = new MyICommand(HandlerShowListEmailSetting); }
                if (_isUI) { OnShowExpandEmailStatusClick = new MyICommand(HandlerShowExpandEmailStatusClick); }
                if (_isUI) { OnShowExpandAPIStatusClick = new MyICommand(HandlerShowExpandAPIStatusClick); }
                if (_isUI) { OnLoadBucketList = new MyICommand(HandlerLoadBucketList); }
                if (_isUI) { OnLoadDownloadFileList = new MyICommand(HandlerLoadDownloadFileList); }
                if (_isUI) { OnChooseGCPOutputFolder = new MyICommand(HandlerChooseGCPOutputFolder); }
                if (_isUI) { OnChooseGCPUploadFile = new MyICommand(HandlerChooseGCPUploadFile); }
                if (_isUI) { OnShowListGCPKey = new MyICommand(HandlerShowListGCPKey); }
                if (_isUI) { OnAddNewGCPAction = new MyICommand(HandlerAddNewGCPAction); }
                // The typed commands receive the view's command parameter: an Int16 action id for
                // delete, an object parsed as Int16 for the script window, and strings for the zip
                // mode and the dialog selector.
                if (_isUI) { OnDeleteGCPAction = new MyICommand<Int16>(HandlerDeleteGCPAction); }
                if (_isUI) { OnShowCustomCode = new MyICommand<object>(HandlerShowCustomCode); }
                if (_isUI) { OnZipAndUnZipTyleSelectionChanged = new MyICommand<string>(HandlerZipAndUnZipTyleSelectionChanged); }
                if (_isUI) { OnOpenFileBrowser = new MyICommand<string>(HandlerOpenFileBrowser); }

                // Runs for UI and non-UI instances alike, after the commands exist. For an
                // instance built by Clone it runs before the object initializer assigns the copied
                // TriggerType.
                UpdateWhenTriggerTypeChanged();
            }

            /// <summary>
            /// Selector strings "0" to "3" choose which zip setting to fill: 0 picks one .zip as
            /// FilePath, 1 picks several files into Files, 2 picks OutputFolder, and 3 picks a save
            /// target for FileName. Any other string does nothing, and cancelling a dialog leaves
            /// the setting as it was.
            /// </summary>
            private void HandlerOpenFileBrowser(string type)
            {
                if (type == "0")
                {
                    OpenFileDialog openFileDialog = new OpenFileDialog();
                    openFileDialog.Filter = "Zip files (*.zip)|*.zip";
                    if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        TriggerZipUnZip.FilePath = openFileDialog.FileName;
                    }
                }
                else if (type == "1")
                {
                    OpenFileDialog openFileDialog = new OpenFileDialog();
                    openFileDialog.Multiselect = true;
                    if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // Example: picking C:\in\a.txt and C:\in\b.txt stores
                        // "C:\in\a.txt,C:\in\b.txt", full paths joined by commas in the order the
                        // dialog returns them.
                        TriggerZipUnZip.Files = string.Join(",", openFileDialog.FileNames);
                    }
                }
                else if (type == "2")
                {
                    FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
                    if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        TriggerZipUnZip.OutputFolder = folderBrowserDialog.SelectedPath;
                    }
                }
                else if (type == "3")
                {
                    SaveFileDialog saveFileDialog = new SaveFileDialog();
                    if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        TriggerZipUnZip.FileName = saveFileDialog.FileName;
                    }
                }
            }

            /// <summary>
            /// Matching is exact and case-sensitive: only "UnZip" sets Unzip to true, while "Zip",
            /// "unzip" or any other value sets it to false.
            /// </summary>
            private void HandlerZipAndUnZipTyleSelectionChanged(string type)
            {
                // Returns without change when there are no zip settings, so the handler does not
                // throw for a trigger that has none.
                if (TriggerZipUnZip == null) return;
                TriggerZipUnZip.Unzip = type == "UnZip";
            }

            /// <summary>
            /// fieldKind and actionId tell the assistant which script field the window shows.
            /// </summary>
            private void ShowCustomCodeWindow(string title, string content, Action<string> onClosed, bool showPanel1 = true, bool showPanel3 = false, TriggerScriptFieldKind fieldKind = TriggerScriptFieldKind.Unknown, short? actionId = null)
            {
                // The field kind and action id are set through the initializer, before the window
                // is shown.
                ExpandEmailBodyWindow ExpandEmailBodyWindow = new ExpandEmailBodyWindow(title, content, showPanel1, showPanel3) { FieldKind = fieldKind, ActionId = actionId };
                // Subscribing before ShowCustom ensures the callback sees the close. Whatever the
                // window holds in Content at that moment is passed back, and a null onClosed
                // simply discards it.
                ExpandEmailBodyWindow.Closed += (sender, e) =>
                {
                    if (onClosed != null) onClosed(ExpandEmailBodyWindow.Content);
                };
                ExpandEmailBodyWindow.ShowCustom(ParentWindow);
            }
            /// <summary>
            /// The parameter is parsed as Int16, so it must be a number string, since Int16.Parse
            /// throws otherwise. Negative ids name fixed fields: -1 is the GCP download file name
            /// and -10 to -15 are the zip settings, where -12 and -15 both edit Completed under
            /// different titles. Positive ids name a GCP action of the active trigger type. Zero,
            /// other negative ids, a positive id with a non-GCP type, or an id with no matching
            /// action open nothing.
            /// </summary>
            private void HandlerShowCustomCode(object type)
            {
                var customCodeId = Int16.Parse(type.ToString());
                // No field kind is passed for -1, so the window gets
                // TriggerScriptFieldKind.Unknown from the default.
                if (customCodeId == -1)// Download File name -1
                {
                    ShowCustomCodeWindow("Download File", this.TriggerDownloadGCP.DownloadFileName, (content) =>
                    {
                        this.TriggerDownloadGCP.DownloadFileName = content;
                    }, showPanel1: false, showPanel3: true);
                }
                else if (customCodeId == -10)
                {
                    ShowCustomCodeWindow("File Path", this.TriggerZipUnZip.FilePath, (content) =>
                    {
                        this.TriggerZipUnZip.FilePath = content;
                    }, showPanel1: false, showPanel3: true, fieldKind: TriggerScriptFieldKind.ZipFilePath);
                }
                else if (customCodeId == -11)
                {
                    ShowCustomCodeWindow("Output Folder", this.TriggerZipUnZip.OutputFolder, (content) =>
                    {
                        this.TriggerZipUnZip.OutputFolder = content;
                    }, showPanel1: false, showPanel3: true, fieldKind: TriggerScriptFieldKind.ZipOutputFolder);
                }
                else if (customCodeId == -12)
                {
                    ShowCustomCodeWindow("UnZip Completed", this.TriggerZipUnZip.Completed, (content) =>
                    {
                        this.TriggerZipUnZip.Completed = content;
                    }, showPanel1: false, showPanel3: true, fieldKind: TriggerScriptFieldKind.ZipCompleted);
                }
                else if (customCodeId == -13)
                {
                    ShowCustomCodeWindow("Zip Files", this.TriggerZipUnZip.Files, (content) =>
                    {
                        this.TriggerZipUnZip.Files = content;
                    }, showPanel1: false, showPanel3: true, fieldKind: TriggerScriptFieldKind.ZipFiles);
                }
                else if (customCodeId == -14)
                {
                    ShowCustomCodeWindow("File Name", this.TriggerZipUnZip.FileName, (content) =>
                    {
                        this.TriggerZipUnZip.FileName = content;
                    }, showPanel1: false, showPanel3: true, fieldKind: TriggerScriptFieldKind.ZipSaveAs);
                }
                else if (customCodeId == -15)
                {
                    ShowCustomCodeWindow("Zip Completed", this.TriggerZipUnZip.Completed, (content) =>
                    {
                        this.TriggerZipUnZip.Completed = content;
                    }, showPanel1: false, showPanel3: true, fieldKind: TriggerScriptFieldKind.ZipCompleted);
                }
                else if (customCodeId > 0)
                {
                    // Example: with DownloadGCP and parameter "3", the loop finds the action whose
                    // Id is 3 and opens "Custom Code for Action: 3". The closure keeps that
                    // ActionSetting instance, so the edited text lands on it.
                    if (this.TriggerType == TriggerTypeEnum.DownloadGCP)
                    {
                        ActionSetting mActionSetting = null;
                        // A linear search that stops at the first action with the id, so if two
                        // actions shared an id, only the first could be edited.
                        foreach (var action in this.TriggerDownloadGCP.ActionList)
                        {
                            if (action.Id == customCodeId)
                            {
                                mActionSetting = action;
                                break;
                            }
                        }

                        if (mActionSetting != null)
                        {
                            ShowCustomCodeWindow("Custom Code for Action: " + mActionSetting.Id, mActionSetting.Content, (content) =>
                            {
                                mActionSetting.Content = content;
                            }, showPanel1: false, showPanel3: true, fieldKind: TriggerScriptFieldKind.DownloadGcpAction, actionId: mActionSetting.Id);
                        }
                    }
                    else if (this.TriggerType == TriggerTypeEnum.UploadGCP)
                    {
                        ActionSetting mActionSetting = null;
                        // The same lookup as above, but over the upload list, with the upload
                        // field kind passed to the window.
                        foreach (var action in this.TriggerUploadGCP.ActionList)
                        {
                            if (action.Id == customCodeId)
                            {
                                mActionSetting = action;
                                break;
                            }
                        }

                        if (mActionSetting != null)
                        {
                            ShowCustomCodeWindow("Custom Code for Action: " + mActionSetting.Id, mActionSetting.Content, (content) =>
                            {
                                mActionSetting.Content = content;
                            }, showPanel1: false, showPanel3: true, fieldKind: TriggerScriptFieldKind.UploadGcpAction, actionId: mActionSetting.Id);
                        }
                    }
                }
            }

            /// <summary>
            /// Asks with Yes/No/Cancel and deletes only on Yes; No and Cancel both leave the list
            /// alone. The id is looked up in the list of the active GCP type and the first match is
            /// removed. Other trigger types or an unknown id change nothing.
            /// </summary>
            private void HandlerDeleteGCPAction(Int16 id)
            {
                var messageResult = MessageBox.Show("Are you sure you want to delete it?", "Confirm", System.Windows.MessageBoxButton.YesNoCancel);

                if (messageResult == MessageBoxResult.Yes)
                {
                    if (this.TriggerType == TriggerTypeEnum.DownloadGCP)
                    {
                        ActionSetting mActionSetting = null;
                        foreach (var action in this.TriggerDownloadGCP.ActionList)
                        {
                            if (action.Id == id)
                            {
                                mActionSetting = action;
                                break;
                            }
                        }

                        if (mActionSetting != null)
                        {
                            this.TriggerDownloadGCP.ActionList.Remove(mActionSetting);
                        }
                    }
                    else if (this.TriggerType == TriggerTypeEnum.UploadGCP)
                    {
                        ActionSetting mActionSetting = null;
                        foreach (var action in this.TriggerUploadGCP.ActionList)
                        {
                            if (action.Id == id)
                            {
                                mActionSetting = action;
                                break;
                            }
                        }

                        if (mActionSetting != null)
                        {
                            this.TriggerUploadGCP.ActionList.Remove(mActionSetting);
                        }
                    }
                }

            }
            /// <summary>
            /// Appends an action whose Id comes from that settings object's GenActionId. Only the
            /// two GCP types react, and the new action can then be opened through
            /// HandlerShowCustomCode with that id.
            /// </summary>
            private void HandlerAddNewGCPAction()
            {
                if (this.TriggerType == TriggerTypeEnum.DownloadGCP)
                {
                    this.TriggerDownloadGCP.ActionList.Add(new ActionSetting() { Id = this.TriggerDownloadGCP.GenActionId() });
                }
                else if (this.TriggerType == TriggerTypeEnum.UploadGCP)
                {
                    this.TriggerUploadGCP.ActionList.Add(new ActionSetting() { Id = this.TriggerUploadGCP.GenActionId() });
                }
            }

            /// <summary>
            /// Offers the GCP keys already set on other triggers across every open query tab, so
            /// one key can be reused.
            /// </summary>
            private void HandlerShowListGCPKey()
            {
                var gcpKeys = new List<string>();

                // Tabs whose query has no trigger or no trigger list are skipped.
                foreach (var queryTab in Global.LayoutViewModel.QueryTabs)
                {
                    if (queryTab.Query.Trigger != null && queryTab.Query.Trigger.Triggers != null)
                    {
                        foreach (var trigger in queryTab.Query.Trigger.Triggers)
                        {
                            // This trigger is left out by Id. A clone carries a different Id, so
                            // the trigger it was cloned from still counts as another trigger.
                            if (trigger.Id != this.Id)
                            {
                                if (trigger.TriggerType == TriggerTypeEnum.UploadGCP)
                                {
                                    // Contains keeps the list free of duplicates: three triggers
                                    // sharing one key add it once, in first-seen order.
                                    if (!gcpKeys.Contains(trigger.TriggerUploadGCP.GCPKey))
                                        gcpKeys.Add(trigger.TriggerUploadGCP.GCPKey);
                                }
                                else if (trigger.TriggerType == TriggerTypeEnum.DownloadGCP)
                                {
                                    if (!gcpKeys.Contains(trigger.TriggerDownloadGCP.GCPKey))
                                        gcpKeys.Add(trigger.TriggerDownloadGCP.GCPKey);
                                }
                            }
                        }
                    }
                }

                var mChooseListWindow = new ChooseListWindow(gcpKeys, "GCP Key");
                mChooseListWindow.ShowDialog();
                // A cancelled or blank selection is ignored, and the chosen key is written only to
                // the settings of the active GCP type.
                if (!string.IsNullOrWhiteSpace(mChooseListWindow.SelectedItem))
                {
                    if (this.TriggerType == TriggerTypeEnum.UploadGCP)
                    {
                        this.TriggerUploadGCP.GCPKey = mChooseListWindow.SelectedItem;
                    }
                    else if (this.TriggerType == TriggerTypeEnum.DownloadGCP)
                    {
                        this.TriggerDownloadGCP.GCPKey = mChooseListWindow.SelectedItem;
                    }
                }
            }

            /// <summary>
            /// Stores the single file picked for upload; cancelling keeps the previous value.
            /// </summary>
            private void HandlerChooseGCPUploadFile()
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.TriggerUploadGCP.UploadFile = openFileDialog.FileName;
                }
            }

            /// <summary>
            /// Stores the folder that downloads go to; cancelling keeps the previous value.
            /// </summary>
            private void HandlerChooseGCPOutputFolder()
            {
                FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
                if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.TriggerDownloadGCP.OutputFolder = folderBrowserDialog.SelectedPath;
                }
            }

            /// <summary>
            /// This is async void, so the try/catch is the only place its failures are handled: a
            /// failed listing shows the inner exception's message when one exists, else the outer
            /// one. The key of the active GCP type is used to list buckets, and the picked name
            /// goes to that type's BucketName. Other trigger types do nothing.
            /// </summary>
            private async void HandlerLoadBucketList()
            {
                try
                {
                    if (this.TriggerType == TriggerTypeEnum.DownloadGCP)
                    {
                        var gcpRestApiService = new GCPRestApiService("", this.TriggerDownloadGCP.GCPKey);
                        // The list is awaited before the window is built, so the picker opens only
                        // after the bucket names have arrived.
                        var chooseListWindow = new ChooseListWindow((await gcpRestApiService.ListBucketsAsync()), "Bucket List");
                        chooseListWindow.ShowDialog();
                        if (!string.IsNullOrWhiteSpace(chooseListWindow.SelectedItem))
                        {
                            this.TriggerDownloadGCP.BucketName = chooseListWindow.SelectedItem;
                        }
                    }
                    else if (this.TriggerType == TriggerTypeEnum.UploadGCP)
                    {
                        var gcpRestApiService = new GCPRestApiService("", this.TriggerUploadGCP.GCPKey);
                        var chooseListWindow = new ChooseListWindow((await gcpRestApiService.ListBucketsAsync()), "Bucket List");
                        chooseListWindow.ShowDialog();
                        if (!string.IsNullOrWhiteSpace(chooseListWindow.SelectedItem))
                        {
                            this.TriggerUploadGCP.BucketName = chooseListWindow.SelectedItem;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (ex.InnerException != null)
                    {
                        MessageBox.Show(ex.InnerException.Message);
                    }
                    else
                        MessageBox.Show(ex.Message);
                }

            }

            /// <summary>
            /// Lists the files of the download trigger's bucket and puts the picked one into
            /// DownloadFileName, reading TriggerDownloadGCP without checking the trigger type.
            /// Errors are shown the same way as in HandlerLoadBucketList.
            /// </summary>
            private async void HandlerLoadDownloadFileList()
            {
                try
                {
                    // The bucket comes from GetBucketName, while HandlerLoadBucketList writes the
                    // picked bucket to BucketName.
                    var gcpRestApiService = new GCPRestApiService(this.TriggerDownloadGCP.GetBucketName(), this.TriggerDownloadGCP.GCPKey);
                    var fileList = await gcpRestApiService.ListFilesAsync();
                    var chooseListWindow = new ChooseListWindow(fileList, "Bucket Files");
                    chooseListWindow.ShowDialog();
                    if (!string.IsNullOrWhiteSpace(chooseListWindow.SelectedItem))
                    {
                        this.TriggerDownloadGCP.DownloadFileName = chooseListWindow.SelectedItem;
                    }
                }
                catch (Exception ex)
                {
                    if (ex.InnerException != null)
                    {
                        MessageBox.Show(ex.InnerException.Message);
                    }
                    else
                        MessageBox.Show(ex.Message);
                }
            }

            /// <summary>
            /// The filter limits the picker to .exe and .bat files for the file trigger's FilePath.
            /// </summary>
            private void HandleChooseFile()
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "Execute file|*.exe;*.bat";
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.TriggerFile.FilePath = openFileDialog.FileName;
                }
            }
            /// <summary>
            /// Edits the mail body in the full editor. After the callback writes it back,
            /// OnEmailBodyChanged is raised with the new text and code 0. The status, To and CC
            /// handlers below follow the same pattern with codes 2, 5, 1 and 6, so a listener can
            /// tell the fields apart by the second argument.
            /// </summary>
            private void HandlerShowExpandEmailBodyClick()
            {
                ShowCustomCodeWindow("Email Body", this.TriggerSendMail.Body, (content) =>
                {
                    this.TriggerSendMail.Body = content;
                    if (OnEmailBodyChanged != null) OnEmailBodyChanged(this.TriggerSendMail.Body, 0);
                }, fieldKind: TriggerScriptFieldKind.MailBody);
            }
            /// <summary>
            /// showPanel1 is false here, unlike the body, To and CC editors, which keep the default
            /// of true.
            /// </summary>
            private void HandlerShowExpandEmailStatusClick()
            {
                ShowCustomCodeWindow("Send Status", this.TriggerSendMail.SendStatus, (content) =>
                {
                    this.TriggerSendMail.SendStatus = content;
                    if (OnEmailBodyChanged != null) OnEmailBodyChanged(this.TriggerSendMail.SendStatus, 2);
                }, showPanel1: false, fieldKind: TriggerScriptFieldKind.MailSendStatus);
            }
            /// <summary>
            /// Writes to the API settings but still raises OnEmailBodyChanged, with its own code 5.
            /// </summary>
            private void HandlerShowExpandAPIStatusClick()
            {
                ShowCustomCodeWindow("Send Status", this.TriggerApi.SendStatus, (content) =>
                {
                    this.TriggerApi.SendStatus = content;
                    if (OnEmailBodyChanged != null) OnEmailBodyChanged(this.TriggerApi.SendStatus, 5);
                }, showPanel1: false, fieldKind: TriggerScriptFieldKind.ApiSendStatus);
            }
            private void HandlerShowExpandToMailsClick()
            {
                ShowCustomCodeWindow("To Mail List", this.TriggerSendMail.ToMails, (content) =>
                {
                    this.TriggerSendMail.ToMails = content;
                    if (OnEmailBodyChanged != null) OnEmailBodyChanged(this.TriggerSendMail.ToMails, 1);
                }, fieldKind: TriggerScriptFieldKind.MailTo);
            }
            private void HandlerShowExpandCCClick()
            {
                ShowCustomCodeWindow("CC", this.TriggerSendMail.CC, (content) =>
                {
                    this.TriggerSendMail.CC = content;
                    if (OnEmailBodyChanged != null) OnEmailBodyChanged(this.TriggerSendMail.CC, 6);
                }, fieldKind: TriggerScriptFieldKind.MailCc);
            }
            /// <summary>
            /// Unlike the mail editors, the API body write-back raises no change event.
            /// </summary>
            private void HandlerShowExpandAPIBodyClick()
            {
                ShowCustomCodeWindow("API Body", this.TriggerApi.Body, (content) =>
                {
                    this.TriggerApi.Body = content;
                }, fieldKind: TriggerScriptFieldKind.ApiBody);
            }

            /// <summary>
            /// Builds a pick list of mail servers used by send-mail triggers in every open query
            /// tab, each shown once as server:port - username. For example, server mailhost, port
            /// 587 and user ops give "mailhost:587 - ops". This trigger itself is not excluded.
            /// </summary>
            private void HandlerShowListEmailSetting()
            {
                var emails = new List<string>();
                foreach (var queryTab in Global.LayoutViewModel.QueryTabs)
                {
                    if (queryTab.Query.Trigger != null && queryTab.Query.Trigger.Triggers != null)
                    {
                        foreach (var trigger in queryTab.Query.Trigger.Triggers)
                        {
                            if (trigger.TriggerType == TriggerTypeEnum.SendMail && trigger.TriggerSendMail != null)
                            {
                                var emailServerUserName = string.Format("{0}:{1} - {2}", trigger.TriggerSendMail.SMTPServer, trigger.TriggerSendMail.MailPort, trigger.TriggerSendMail.Username);
                                if (!emails.Contains(emailServerUserName))
                                    emails.Add(emailServerUserName);
                            }
                        }
                    }
                }
                var mChooseListWindow = new ChooseListWindow(emails, "Mail Servers");
                mChooseListWindow.ShowDialog();
                // Any non-null selection starts a second scan that rebuilds the same label for
                // each trigger. It copies sender, server, port, security, user name and password
                // from the first trigger whose label matches. The return stops at that first
                // match, and no match leaves the settings unchanged.
                if (mChooseListWindow.SelectedItem != null)
                {
                    foreach (var queryTab in Global.LayoutViewModel.QueryTabs)
                    {
                        if (queryTab.Query.Trigger != null && queryTab.Query.Trigger.Triggers != null)
                        {
                            foreach (var trigger in queryTab.Query.Trigger.Triggers)
                            {
                                if (trigger.TriggerType == TriggerTypeEnum.SendMail && trigger.TriggerSendMail != null)
                                {
                                    // The label must be built exactly as in the first scan, or a
                                    // selection can never match.
                                    var emailServerUserName = string.Format("{0}:{1} - {2}", trigger.TriggerSendMail.SMTPServer, trigger.TriggerSendMail.MailPort, trigger.TriggerSendMail.Username);
                                    if (mChooseListWindow.SelectedItem == emailServerUserName)
                                    {
                                        this.TriggerSendMail.FromMail = trigger.TriggerSendMail.FromMail;
                                        this.TriggerSendMail.SMTPServer = trigger.TriggerSendMail.SMTPServer;
                                        this.TriggerSendMail.MailPort = trigger.TriggerSendMail.MailPort;
                                        this.TriggerSendMail.Security = trigger.TriggerSendMail.Security;
                                        this.TriggerSendMail.Username = trigger.TriggerSendMail.Username;
                                        this.TriggerSendMail.Password = trigger.TriggerSendMail.Password;
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// The custom dialog returns a pair. An attachment is added, built from both items,
            /// only when the first item is non-null.
            /// </summary>
            private void HandlerAddAttachmentClick()
            {
                var customFileAndFolderBrowserDialogWindow = new CustomFileAndFolderBrowserDialog(null);
                var result = customFileAndFolderBrowserDialogWindow.ShowCustomDialog();
                if (result.Item1 != null)
                    this.TriggerSendMail.AttachmentFiles.Add(new AttachmentFile(result.Item1, result.Item2));
            }

            /// <summary>
            /// Edits the attachment script with the default panels and no field kind, and raises no
            /// change event.
            /// </summary>
            private void HandlerCustomAttachmentScriptClick()
            {
                ShowCustomCodeWindow("Attactment Files", this.TriggerSendMail.AttactmentFileScript, (content) =>
                {
                    this.TriggerSendMail.AttactmentFileScript = content;
                });
            }

            /// <summary>
            /// Returns a new instance with the same UI mode, copying the scalar fields and cloning
            /// each nested part that exists. In UI mode each cloned part is given
            /// newObj.HandleWhenValidChanged, so it reports to the copy and not to this instance;
            /// otherwise it gets null. The Id is not copied.
            /// </summary>
            public TriggerInfoModel Clone()
            {
                var newObj = new TriggerInfoModel(this._isUI)
                {
                    IsEnable = this.IsEnable,
                    Name = this.Name,
                    TriggerTime = this.TriggerTime,
                    TriggerType = this.TriggerType,
                    StopIfError = this.StopIfError,
                    Order = this.Order,
                };
                newObj.TriggerFile = _isUI ? (TriggerFile == null ? null : TriggerFile.Clone(newObj.HandleWhenValidChanged)) : (TriggerFile == null ? null : TriggerFile.Clone(null));
                newObj.TriggerApi = _isUI ? (TriggerApi == null ? null : TriggerApi.Clone(newObj.HandleWhenValidChanged)) : (TriggerApi == null ? null : TriggerApi.Clone(null));
                newObj.TriggerCSharpScript = _isUI ? (TriggerCSharpScript == null ? null : TriggerCSharpScript.Clone(newObj.HandleWhenValidChanged)) : (TriggerCSharpScript == null ? null : TriggerCSharpScript.Clone(null));
                // The null is cast to Action, so the Clone overload taking an Action is the one
                // bound for the mail settings.
                newObj.TriggerSendMail = _isUI ? (TriggerSendMail == null ? null : TriggerSendMail.Clone(newObj.HandleWhenValidChanged)) : (TriggerSendMail == null ? null : TriggerSendMail.Clone((Action)null));
                newObj.TriggerDownloadGCP = _isUI ? (TriggerDownloadGCP == null ? null : TriggerDownloadGCP.Clone(newObj.HandleWhenValidChanged)) : (TriggerDownloadGCP == null ? null : TriggerDownloadGCP.Clone(null));
                newObj.TriggerUploadGCP = _isUI ? (TriggerUploadGCP == null ? null : TriggerUploadGCP.Clone(newObj.HandleWhenValidChanged)) : (TriggerUploadGCP == null ? null : TriggerUploadGCP.Clone(null));
                newObj.TriggerZipUnZip = _isUI ? (TriggerZipUnZip == null ? null : TriggerZipUnZip.Clone(newObj.HandleWhenValidChanged)) : (TriggerZipUnZip == null ? null : TriggerZipUnZip.Clone(null));
                return newObj;
            }

            /// <summary>
            /// Overwrites this instance's scalar fields from src and replaces every nested part
            /// with a fresh clone of src's part, or with null where src has none. The callback
            /// choice follows this instance's _isUI, not src's, and Id stays unchanged. src must
            /// not be null.
            /// </summary>
            public void CopyFrom(TriggerInfoModel src)
            {
                this.IsEnable = src.IsEnable;
                this.Name = src.Name;
                this.TriggerTime = src.TriggerTime;
                this.TriggerType = src.TriggerType;
                this.StopIfError = src.StopIfError;
                this.Order = src.Order;
                this.TriggerFile = _isUI ? (src.TriggerFile == null ? null : src.TriggerFile.Clone(this.HandleWhenValidChanged)) : (src.TriggerFile == null ? null : src.TriggerFile.Clone(null));
                this.TriggerApi = _isUI ? (src.TriggerApi == null ? null : src.TriggerApi.Clone(this.HandleWhenValidChanged)) : (src.TriggerApi == null ? null : src.TriggerApi.Clone(null));
                this.TriggerCSharpScript = _isUI ? (src.TriggerCSharpScript == null ? null : src.TriggerCSharpScript.Clone(this.HandleWhenValidChanged)) : (src.TriggerCSharpScript == null ? null : src.TriggerCSharpScript.Clone(null));
                // The same Action cast as in Clone picks the mail settings' Clone overload.
                this.TriggerSendMail = _isUI ? (src.TriggerSendMail == null ? null : src.TriggerSendMail.Clone(this.HandleWhenValidChanged)) : (src.TriggerSendMail == null ? null : src.TriggerSendMail.Clone((Action)null));
                this.TriggerDownloadGCP = _isUI ? (src.TriggerDownloadGCP == null ? null : src.TriggerDownloadGCP.Clone(this.HandleWhenValidChanged)) : (src.TriggerDownloadGCP == null ? null : src.TriggerDownloadGCP.Clone(null));
                this.TriggerUploadGCP = _isUI ? (src.TriggerUploadGCP == null ? null : src.TriggerUploadGCP.Clone(this.HandleWhenValidChanged)) : (src.TriggerUploadGCP == null ? null : src.TriggerUploadGCP.Clone(null));
                this.TriggerZipUnZip = _isUI ? (src.TriggerZipUnZip == null ? null : src.TriggerZipUnZip.Clone(this.HandleWhenValidChanged)) : (src.TriggerZipUnZip == null ? null : src.TriggerZipUnZip.Clone(null));
            }

            /// <summary>
            /// Returns true at the first difference, checking scalar fields first and then each
            /// nested part in turn. For a part, one side null and the other not counts as changed,
            /// both null counts as equal, and both present defers to that part's IsChanged. Id is
            /// never compared.
            /// </summary>
            public bool IsChanged(TriggerInfoModel src)
            {
                if (this.IsEnable != src.IsEnable
                    || this.Name != src.Name
                    || this.TriggerTime != src.TriggerTime
                    || this.TriggerType != src.TriggerType
                    || this.StopIfError != src.StopIfError
                    || this.Order != src.Order)
                    return true;

                // Example: a non-null this.TriggerApi with a null src.TriggerApi returns true at
                // the first clause, without calling IsChanged. The third clause runs only when
                // both are present, so src.TriggerApi is never null there.
                if ((this.TriggerApi != null && src.TriggerApi == null)
                    || (this.TriggerApi == null && src.TriggerApi != null)
                    || (this.TriggerApi != null && this.TriggerApi.IsChanged(src.TriggerApi)))
                    return true;
                if ((this.TriggerCSharpScript != null && src.TriggerCSharpScript == null)
                    || (this.TriggerCSharpScript == null && src.TriggerCSharpScript != null)
                    || (this.TriggerCSharpScript != null && this.TriggerCSharpScript.IsChanged(src.TriggerCSharpScript)))
                    return true;
                if ((this.TriggerFile != null && src.TriggerFile == null)
                    || (this.TriggerFile == null && src.TriggerFile != null)
                    || (this.TriggerFile != null && this.TriggerFile.IsChanged(src.TriggerFile)))
                    return true;
                if ((this.TriggerSendMail != null && src.TriggerSendMail == null)
                    || (this.TriggerSendMail == null && src.TriggerSendMail != null)
                    || (this.TriggerSendMail != null && this.TriggerSendMail.IsChanged(src.TriggerSendMail)))
                    return true;
                if ((this.TriggerDownloadGCP != null && src.TriggerDownloadGCP == null)
                    || (this.TriggerDownloadGCP == null && src.TriggerDownloadGCP != null)
                    || (this.TriggerDownloadGCP != null && this.TriggerDownloadGCP.IsChanged(src.TriggerDownloadGCP)))
                    return true;
                if ((this.TriggerUploadGCP != null && src.TriggerUploadGCP == null)
                    || (this.TriggerUploadGCP == null && src.TriggerUploadGCP != null)
                    || (this.TriggerUploadGCP != null && this.TriggerUploadGCP.IsChanged(src.TriggerUploadGCP)))
                    return true;
                if ((this.TriggerZipUnZip != null && src.TriggerZipUnZip == null)
                    || (this.TriggerZipUnZip == null && src.TriggerZipUnZip != null)
                    || (this.TriggerZipUnZip != null && this.TriggerZipUnZip.IsChanged(src.TriggerZipUnZip)))
                    return true;
                // Reached only when every scalar field and every nested part matches.
                return false;
            }
        }
    }
}
