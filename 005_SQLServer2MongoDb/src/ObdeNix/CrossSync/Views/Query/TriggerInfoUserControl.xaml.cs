/*
 * Edits one trigger inside a dialog, with a TriggerInfoModel as DataContext: either a new one, or
 * a new model filled by CopyFrom from the trigger it was opened on, which is kept aside as the
 * baseline for change checks. Texts that are not bound from the model are filled by
 * ShowScriptTexts on load and after ApplyTrigger. They flow back through TextChanged and the
 * model's OnEmailBodyChanged callback. Dialog must be set before Loaded fires, because the load
 * handler hooks the dialog's Closing and SizeChanged events and registers the control with the
 * assistant registry. Save leaves its result in TriggerInfo for the caller. The script can also be
 * edited in VS Code: a generated file is watched and its body copied back into the editor, and
 * RemoveOpenInVSCodeFile deletes that file and disposes the watcher.
 */
using ICSharpCode.AvalonEdit.CodeCompletion;
using Newtonsoft.Json;
using ObdeNix.CrossSync.AI.Context;
using ObdeNix.CrossSync.Helpers;
using ObdeNix.CrossSync.Models;
using static ObdeNix.CrossSync.Models.TriggerModel;
using ObdeNix.CrossSync.ViewModels;
using ObdeNix.CrossSync.Windows;
using SQLServer2MongoDb.Base.Enum;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObdeNix.CrossSync.Views.Query
{
    /// <summary>
    /// Interaction logic for TriggerInfoUserControl.xaml. The editor is the assistant's trigger
    /// editor while its dialog is open.
    /// </summary>
    public partial class TriggerInfoUserControl : UserControl, IAssistantTriggerEditorTarget, IAssistantContextProvider
    {
        /// <summary>
        /// The trigger the editor was opened on, or null for a brand-new trigger; Dialog_Closing
        /// and SaveButton_Click compare the edited copy against it with IsChanged, and
        /// CurrentTriggerId takes its Id for an existing trigger.
        /// </summary>
        private TriggerInfoModel _oldTriggerInfoModel;

        /// <summary>
        /// When true, the original only supplies the starting values: Save always builds
        /// TriggerInfo, and closing never asks about discarding changes.
        /// </summary>
        private bool _isCopyTrigger;

        private DialogWindow2 _dialog;

        /// <summary>
        /// Result handed to the caller after the dialog closes; it stays null after Cancel, and
        /// also when an existing trigger is saved without changes.
        /// </summary>
        public TriggerInfoModel TriggerInfo { get; private set; }

        /// <summary>
        /// Set by the Save and Cancel buttons before they close the dialog; Dialog_Closing skips
        /// the discard prompt only when it is true.
        /// </summary>
        public bool IsSave = false;

        public DialogWindow2 Dialog
        {
            get { return _dialog; }
            // Besides storing the dialog, the setter hands it to the bound model as ParentWindow;
            // if the DataContext is not a TriggerInfoModel, only the field is set.
            set
            {
                _dialog = value;
                TriggerInfoModel model = this.DataContext as TriggerInfoModel;
                if (model != null)
                {
                    model.ParentWindow = value;
                }
            }
        }

        public TriggerInfoUserControl()
        {
            InitializeComponent();

            // With no original trigger, IsNewTrigger is true and Save always produces a
            // TriggerInfo.
            this.DataContext = new TriggerInfoModel(true);
        }

        private void TriggerInfoUserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Hooked to the dialog's SizeChanged in UserControl_Loaded, so the height is the
            // dialog's: an 800-pixel dialog lets the script area grow to 450, and anything under
            // 350 clamps it to 0.
            scriptScrollViewer.MaxHeight = Math.Max(0, e.NewSize.Height - 350);
        }

        public TriggerInfoUserControl(TriggerInfoModel triggerInfoModel, bool isCopyTrigger = false)
        {
            InitializeComponent();

            _oldTriggerInfoModel = triggerInfoModel;
            // Edits go to this separate model, so the passed-in trigger remains the baseline that
            // IsChanged compares against until Save.
            TriggerInfoModel cloneModel = new TriggerInfoModel(true);
            cloneModel.CopyFrom(triggerInfoModel);
            this.DataContext = cloneModel;

            _isCopyTrigger = isCopyTrigger;
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            // Moves the offset by the raw wheel delta, e.g. one notch of 120 scrolls 120 units up.
            // Marking the event handled stops the default wheel handling, so the offset changes
            // only once.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);

            e.Handled = true;
        }

        private void TextEditor_TextChanged(object sender, EventArgs e)
        {
            TriggerInfoModel model = this.DataContext as TriggerInfoModel;
            // The editor text reaches the model only when the trigger has a C# script part;
            // otherwise typing changes nothing in the model.
            if (model.TriggerCSharpScript != null)
            {
                model.TriggerCSharpScript.Content = functionContentTxt.Text;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            TriggerInfoModel model = this.DataContext as TriggerInfoModel;
            // Texts are filled before the callback is attached, so the model's later updates
            // overwrite them.
            ShowScriptTexts(model);

            // The model reports unbound text changes by code: 0 body, 1 To recipients, 2 mail send
            // status, 5 API send status, 6 CC. Any other code is ignored.
            model.OnEmailBodyChanged = (content, type) =>
            {
                if (type == 0)
                {
                    bodyTxt.Text = content;
                }
                else if (type == 1)
                {
                    toMailsTxt.Text = content;
                }
                else if (type == 2)
                {
                    sendStatusTxt.Text = content;
                }
                else if (type == 5)
                {
                    sendAPIStatusTxt.Text = content;
                }
                else if (type == 6)
                {
                    ccTxt.Text = content;
                }
            };

            // TextEntering commits the selected completion before a non-letter is inserted;
            // TextEntered opens the completion lists.
            functionContentTxt.TextArea.TextEntering += TextArea_TextEntering;
            functionContentTxt.TextArea.TextEntered += TextArea_TextEntered;

            // Dialog is dereferenced here, so it must be assigned before the control loads.
            // Closing drives the discard prompt, and SizeChanged keeps the script area bounded.
            Dialog.Closing += Dialog_Closing;
            Dialog.SizeChanged += TriggerInfoUserControl_SizeChanged;
            AssistantContextRegistry.RegisterWhileOpen(Dialog, this);
        }

        /// <summary>
        /// Fills the script and mail texts that are not bound from the model.
        /// </summary>
        private void ShowScriptTexts(TriggerInfoModel model)
        {
            // Each part is optional. A missing part leaves its text boxes as they were, so after
            // ApplyTrigger with a trigger lacking, say, a mail part, the old mail texts stay on
            // screen.
            if (model.TriggerCSharpScript != null)
            {
                functionContentTxt.Text = model.TriggerCSharpScript.Content;
            }
            if (model.TriggerApi != null)
            {
                sendAPIStatusTxt.Text = model.TriggerApi.SendStatus;
            }
            if (model.TriggerSendMail != null)
            {
                sendStatusTxt.Text = model.TriggerSendMail.SendStatus;
                toMailsTxt.Text = model.TriggerSendMail.ToMails;
                ccTxt.Text = model.TriggerSendMail.CC;
            }
        }

        /// <summary>
        /// The trigger list this editor was opened from: the content of its dialog's owner.
        /// </summary>
        private TriggerUserControl TriggerList
        {
            get
            {
                // A null dialog, an owner that is not a DialogWindow, or content that is not a
                // trigger list all yield null, and GetAssistantContext then reports no query.
                var owner = Dialog == null ? null : Dialog.Owner as SQLServer2MongoDb.Windows.DialogWindow;
                return owner == null ? null : owner.DialogContent as TriggerUserControl;
            }
        }

        public AssistantContextInfo GetAssistantContext()
        {
            var list = TriggerList;
            // TriggerTime is cast to TriggerTimeEnum only to get its name; a value with no enum
            // member prints as its number.
            return new AssistantContextInfo
            {
                Query = list == null ? null : list.Query,
                Module = "Trigger editor",
                Target = CurrentTrigger.Name,
                TriggerType = CurrentTrigger.TriggerType.ToString(),
                TriggerTime = ((TriggerTimeEnum)CurrentTrigger.TriggerTime).ToString(),
                TriggerEditorTarget = this,
                TriggerCollectionTarget = list
            };
        }

        public bool IsAvailable { get { return IsVisible; } }

        /// <summary>
        /// New and copied triggers; Setting edits an existing one.
        /// </summary>
        public bool IsNewTrigger { get { return _oldTriggerInfoModel == null || _isCopyTrigger; } }

        /// <summary>
        /// The edited model is a copy with an id of its own, so an existing trigger is named by the
        /// id of the one it was opened on.
        /// </summary>
        public Guid CurrentTriggerId { get { return IsNewTrigger ? CurrentTrigger.Id : _oldTriggerInfoModel.Id; } }

        public TriggerInfoModel CurrentTrigger { get { return this.DataContext as TriggerInfoModel; } }

        /// <summary>
        /// The whole bound model is serialized to JSON, so any change to a serialized property
        /// gives a different string that callers can compare.
        /// </summary>
        public string CurrentFingerprint { get { return JsonConvert.SerializeObject(CurrentTrigger); } }

        /// <summary>
        /// Shows the trigger in the editor, unsaved, as if typed in.
        /// </summary>
        public void ApplyTrigger(TriggerInfoModel trigger)
        {
            // The trigger is copied into the bound model in place, so DataContext and the
            // ParentWindow set by Dialog stay valid. The unbound texts are then refreshed. IsSave
            // is untouched, so closing still treats the result as unsaved.
            CurrentTrigger.CopyFrom(trigger);
            ShowScriptTexts(CurrentTrigger);
        }

        private void Dialog_Closing(object sender, CancelEventArgs e)
        {
            // Only an existing trigger closed without Save is checked; new and copied triggers
            // close silently even when edited. Answering anything but Yes cancels the close and
            // keeps the editor open.
            if (IsSave == false && _oldTriggerInfoModel != null && _isCopyTrigger == false)
            {
                TriggerInfoModel model = this.DataContext as TriggerInfoModel;
                if (_oldTriggerInfoModel.IsChanged(model))
                {
                    if (System.Windows.Forms.MessageBox.Show("Are you sure you want to discard the changed data?", "Message", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                    {
                        e.Cancel = true;
                        return;
                    }
                }
            }
        }

        void TextArea_TextEntering(object sender, TextCompositionEventArgs e)
        {
            if (e.Text.Length > 0 && completionWindow != null)
            {
                if (!char.IsLetterOrDigit(e.Text[0]))
                {
                    // Whenever a non-letter is typed while the completion window is open,
                    // insert the currently selected element.
                    completionWindow.CompletionList.RequestInsertion(e);
                }
            }
            // Do not set e.Handled=true.
            // We still want to insert the character that was typed.
        }

        /// <summary>
        /// At most one completion list is tracked; the Closed handler of each list clears this
        /// field.
        /// </summary>
        CompletionWindow completionWindow;

        void TextArea_TextEntered(object sender, TextCompositionEventArgs e)
        {
            // Each typed text first closes any open list. Then only d, e, E, J, t, I, G or Q opens
            // a new list, each with fixed entries, and G also lists the configured global
            // functions.
            if (completionWindow != null)
            {
                completionWindow.Close();
            }
            if (e.Text == "d")
            {
                completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                completionWindow.Width = 200;
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;

                data.Add(new SQLServer2MongoDb.Views.Query.MyCompletionData("data"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
            else if (e.Text == "e")
            {
                completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                completionWindow.Width = 200;
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;

                data.Add(new SQLServer2MongoDb.Views.Query.MyCompletionData("exportFilePath"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
            else if (e.Text == "E")
            {
                completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                completionWindow.Width = 200;
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;

                data.Add(new SQLServer2MongoDb.Views.Query.MyCompletionData("ExpandoObject"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
            else if (e.Text == "J")
            {
                completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                completionWindow.Width = 200;
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;

                data.Add(new SQLServer2MongoDb.Views.Query.MyCompletionData("JsonConvert.SerializeObject"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
            else if (e.Text == "t")
            {
                completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;

                data.Add(new SQLServer2MongoDb.Views.Query.MyCompletionData("throw new Exception"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
            else if (e.Text == "I")
            {
                completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;

                data.Add(new SQLServer2MongoDb.Views.Query.MyCompletionData("IDictionary"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
            else if (e.Text == "G")
            {
                completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;

                data.Add(new SQLServer2MongoDb.Views.Query.MyCompletionData("GlobalVars.Get<"));
                data.Add(new SQLServer2MongoDb.Views.Query.MyCompletionData("GlobalVars.Set"));

                // Adds one entry per function across all groups: a group with functions A and B
                // adds GlobalFunction.A and GlobalFunction.B.
                foreach (var item in SQLServer2MongoDb.Settings.GeneralSetting.Instance.SettingData.GlobalFunctions)
                {
                    foreach (var fun in item.Functions)
                    {
                        data.Add(new SQLServer2MongoDb.Views.Query.MyCompletionData("GlobalFunction." + fun));
                    }
                }

                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
            else if (e.Text == "Q")
            {
                completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;

                data.Add(new SQLServer2MongoDb.Views.Query.MyCompletionData("QueryVars.Get<"));
                data.Add(new SQLServer2MongoDb.Views.Query.MyCompletionData("QueryVars.Set"));

                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
            else
            {
                if (completionWindow != null && completionWindow.IsVisible)
                {
                    completionWindow.Close();
                }
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Set before Dialog.Close so that the Closing handler it raises skips the discard
            // prompt.
            IsSave = true;
            TriggerInfoModel model = this.DataContext as TriggerInfoModel;
            // For an existing trigger, TriggerInfo is built only if IsChanged reports a
            // difference, so an unchanged save leaves it as it was. New and copied triggers always
            // get one.
            if (_oldTriggerInfoModel != null && _isCopyTrigger == false)
            {
                if (_oldTriggerInfoModel.IsChanged(model))
                {
                    TriggerInfo = new TriggerInfoModel(false);
                    TriggerInfo.CopyFrom(model);
                }
            }
            else
            {
                TriggerInfo = new TriggerInfoModel(false);
                TriggerInfo.CopyFrom(model);
            }

            Dialog.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the flag makes Dialog_Closing ask before edits to an existing trigger are
            // dropped.
            IsSave = false;
            Dialog.Close();
        }

        private void RemoveAttachmentFile_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the attachment of its row. A missing attachment, or a
            // trigger without a mail part, makes the click do nothing.
            AttachmentFile attachmentFile = (sender as Button).Tag as AttachmentFile;
            if (attachmentFile == null)
            {
                return;
            }
            TriggerInfoModel model = this.DataContext as TriggerInfoModel;
            if (model.TriggerSendMail == null)
            {
                return;
            }
            model.TriggerSendMail.RemoveAttachment(attachmentFile);
        }

        /// <summary>
        /// Path of the generated VS Code file, shared by the watcher and RemoveOpenInVSCodeFile;
        /// the deletion task resets it to null.
        /// </summary>
        private string openVSCodeFileName = null;
        private async void OpenInVSCodeButton_Click(object sender, RoutedEventArgs e)
        {
            TriggerInfoModel model = this.DataContext as TriggerInfoModel;

            // CreateTriggerFile receives the Handle signature, the current editor text and the
            // trigger id, and returns the path that the watcher then matches exactly.
            openVSCodeFileName = VSCodeHelper.Instance.CreateTriggerFile("public object Handle(dynamic data)", functionContentTxt.Text, model.Id);

            // The watcher starts before VS Code opens, so writes made right after opening are
            // already caught; the key is passed to GetFileContent on each change.
            ListenFileChanged(openVSCodeFileName, "Handle(");

            VSCodeHelper.Instance.OpenVSCode();
            // A one-second pause follows the launch before OpenFile is asked for the file by name;
            // any exception it throws is shown in a message box.
            await Task.Delay(1000);

            try
            {
                VSCodeHelper.Instance.OpenFile(System.IO.Path.GetFileName(openVSCodeFileName));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        FileSystemWatcher watcher;

        /// <summary>
        /// The watcher covers the whole directory for *.cs last-write changes, and the handler
        /// keeps only events whose full path equals the generated file. Events arrive on a
        /// thread-pool thread, so the editor is updated through Dispatcher.BeginInvoke.
        /// </summary>
        private void ListenFileChanged(string fileName, string key)
        {
            // Create a new FileSystemWatcher
            watcher = new FileSystemWatcher();
            watcher.Path = System.IO.Path.GetDirectoryName(fileName);  // Set your folder path

            // Set the filter for the file you want to watch
            watcher.NotifyFilter = NotifyFilters.LastWrite;  // Detects changes to the file

            watcher.Filter = "*.cs";

            // Handle the Changed event
            watcher.Changed += (object source, FileSystemEventArgs e) =>
            {
                if (e.FullPath == fileName)
                {
                    Console.WriteLine($"File {e.FullPath} changed at {DateTime.Now}");

                    // The read is tried up to five times, 500 ms apart, while it throws
                    // IOException, each failure being logged; after five failures that change is
                    // dropped. A null content ends the loop without touching the editor.
                    int attempts = 0;
                    const int maxRetries = 5;

                    while (attempts < maxRetries)
                    {
                        try
                        {
                            string content = VSCodeHelper.Instance.GetFileContent(e.FullPath, key);

                            if (content != null)
                            {
                                // Lines are re-indented: exactly eight leading spaces are cut,
                                // blank lines are kept, and other lines lose trailing CR. For
                                // example "        return data;\r" becomes "return data;\r\n", and
                                // "    x\r" becomes "    x\n".
                                string[] lines = content.Split('\n');
                                content = "";
                                foreach (string line in lines)
                                {
                                    // Trim each line and check if it is empty
                                    string trimmedLine = line.Trim('\r');
                                    if (trimmedLine.Length == 0)
                                    {
                                        content += line + Environment.NewLine; // Keep empty lines as they are
                                    }
                                    else if (line.StartsWith("        "))
                                    {
                                        content += line.Substring("        ".Length) + "\n";
                                    }
                                    else
                                    {
                                        content += trimmedLine + "\n";
                                    }
                                }
                                // Newline characters are trimmed from both ends, then the final
                                // Trim also strips the first line's leading spaces and any
                                // trailing whitespace.
                                content = content.TrimStart(Environment.NewLine.ToCharArray()).TrimEnd(Environment.NewLine.ToCharArray()).Trim();

                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    // The editor's current text is stored in the model before the
                                    // file's content replaces it in the editor.
                                    TriggerInfoModel model = this.DataContext as TriggerInfoModel;
                                    if (model.TriggerCSharpScript != null)
                                    {
                                        model.TriggerCSharpScript.Content = functionContentTxt.Text;
                                    }
                                    functionContentTxt.Text = content;
                                }));
                            }

                            break;
                        }
                        catch (IOException ex)
                        {
                            LogWriter.WriteLogToFile(LogTypeEnum.Error, ex.Message);
                            attempts++;
                            Console.WriteLine($"File is in use, retrying {attempts}/{maxRetries}...");
                            System.Threading.Thread.Sleep(500);  // Wait before retrying
                        }
                    }
                }
            };

            // Enable the watcher
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// The file is deleted on a background task, with up to five attempts 100 ms apart and
        /// errors ignored; the field is cleared afterwards whether or not deletion succeeded. The
        /// watcher is disposed at once on the calling thread, so no later write to the file reaches
        /// the editor.
        /// </summary>
        public void RemoveOpenInVSCodeFile()
        {
            if (openVSCodeFileName != null)
            {
                Task.Run(() =>
                {
                    int counter = 5;
                    while (counter-- > 0)
                    {
                        try
                        {
                            File.Delete(openVSCodeFileName);
                            break;
                        }
                        catch
                        {
                        }
                        Thread.Sleep(100);
                    }
                    openVSCodeFileName = null;
                });
            }
            if (watcher != null)
            {
                watcher.Dispose();
                watcher = null;
            }
        }

        private void ExampleCodeButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the example window modeless, so the editor stays usable beside it.
            var win = new ExampleCodeWindow(false);
            win.Show();
        }
    }
}
