/*
 * Edits one script text in a popup and offers it to an assistant as the current trigger script
 * field. The constructor loads the text and picks a panel layout. ShowCustom opens the window
 * without blocking but disables the owner, and OnClosed gives the owner back its earlier state.
 * Loaded wires the completion handlers and registers the window with AssistantContextRegistry. The
 * edited text is copied into Content only on Closing, so a caller reads Content after the window
 * has closed. Typing certain letters opens a small completion popup, and its list for G includes
 * names from the global function settings.
 */
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using ObdeNix.CrossSync.AI.Context;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Views.Query;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ObdeNix.CrossSync.Windows
{
    /// <summary>
    /// Interaction logic for ExpandEmailBodyWindow.xaml. Opened on a script field of the trigger
    /// editor, it is the assistant's trigger script field while open.
    /// </summary>
    public partial class ExpandEmailBodyWindow : Window, IAssistantTriggerScriptEditorTarget, IAssistantContextProvider
    {
        /// <summary>
        /// Holds the text passed in until Closing replaces it with the editor's text; edits made
        /// through ApplyContent or typing are not visible here before that.
        /// </summary>
        public string Content { get; private set; }

        public ExpandEmailBodyWindow(string title, string content, bool showPanel1 = true, bool showPanel3 = false)
        {
            Content = content;
            InitializeComponent();
            Title = title;
            contentTxt.Text = content;

            // showPanel1 takes precedence; panel3 shows only when showPanel1 is false, and panel2
            // is the fallback when both flags are false.
            if (showPanel1)
            {
                panel1.Visibility = Visibility.Visible;
            }
            else if(showPanel3)
            {
                panel3.Visibility = Visibility.Visible;
            }
            else
            {
                panel2.Visibility = Visibility.Visible;
            }

            // Handlers are attached here, but the editor hooks wait for Loaded.
            this.Closing += ExpandEmailBodyWindow_Closing;
            this.Loaded += ExpandEmailBodyWindow_Loaded;

            // Runs independently of the panel choice above, so showPanel1 and showPanel3 both true
            // shows panel1 together with the footer3 row.
            if (showPanel3)
            {
                contentTxt.Margin = new Thickness(33, 5, 10, 10);
                footer3.Height = new GridLength(50);
                footer3StackPanel.Visibility = Visibility.Visible;
            }

        }

        /// <summary>
        /// Set only through ShowCustom; a plain Show leaves it null, so OnClosed then changes
        /// nothing on the owner.
        /// </summary>
        private Window _customOwner;
        /// <summary>
        /// The owner's IsEnabled before ShowCustom disabled it, so an owner that was already
        /// disabled stays disabled after this window closes.
        /// </summary>
        private bool _customOwnerIsEnabled = true;

        /// <summary>
        /// Behaves like a modal dialog without Show blocking the caller: the owner cannot be used
        /// while this window is open.
        /// </summary>
        public void ShowCustom(Window owner)
        {
            Owner = owner;
            _customOwner = owner;
            if (_customOwner != null)
            {
                _customOwnerIsEnabled = _customOwner.IsEnabled;
                _customOwner.IsEnabled = false;
            }
            // Show returns at once, so the caller must read Content later, after the window has
            // closed.
            Show();
        }

        /// <summary>
        /// Restores the owner before the base class raises Closed, so Closed handlers already see
        /// it enabled again.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (_customOwner != null)
            {
                _customOwner.IsEnabled = _customOwnerIsEnabled;
                // Focus is given back only when the owner is still shown.
                if (_customOwner.IsVisible)
                {
                    _customOwner.Focus();
                }
                // Clearing the reference makes the restore run at most once for each ShowCustom.
                _customOwner = null;
            }
            base.OnClosed(e);
        }

        private void ExpandEmailBodyWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Wired on Loaded because the text area's editing events are needed only once the
            // editor is shown.
            contentTxt.TextArea.TextEntering += TextArea_TextEntering;

            contentTxt.TextArea.TextEntered += TextArea_TextEntered;
            // Passes this window both as the window whose open state counts and as the context
            // provider.
            AssistantContextRegistry.RegisterWhileOpen(this, this);
        }

        /// <summary>
        /// The trigger editor's context (its owner's content) with this field on top.
        /// </summary>
        public AssistantContextInfo GetAssistantContext()
        {
            // Borrows the trigger editor's context when the owner is a DialogWindow2 whose
            // DialogContent provides one; otherwise it starts from an empty AssistantContextInfo.
            // In both cases Module and TriggerScriptEditorTarget are then overwritten to point at
            // this field.
            var owner = Owner as DialogWindow2;
            var editor = owner == null ? null : owner.DialogContent as IAssistantContextProvider;
            var context = editor == null ? new AssistantContextInfo() : editor.GetAssistantContext();
            context.Module = "Trigger script field";
            context.TriggerScriptEditorTarget = this;
            return context;
        }

        /// <summary>
        /// Tied to visibility, so a hidden or closed window reports itself unavailable.
        /// </summary>
        public bool IsAvailable { get { return IsVisible; } }

        /// <summary>
        /// Set by the trigger model that opens the window, with ActionId for a GCP action.
        /// </summary>
        public TriggerScriptFieldKind FieldKind { get; set; }

        public short? ActionId { get; set; }

        public string DisplayName { get { return Title; } }

        /// <summary>
        /// The send status scripts run as Handle(data, status, errorMessage); every other field
        /// runs as Handle(data).
        /// </summary>
        public string RequiredHeader
        {
            get
            {
                // For example, FieldKind MailSendStatus yields the three-parameter bool header,
                // and any other kind yields the single-parameter object header.
                return FieldKind == TriggerScriptFieldKind.ApiSendStatus || FieldKind == TriggerScriptFieldKind.MailSendStatus
                    ? "public bool Handle(dynamic data, bool status, string errorMessage)"
                    : "public object Handle(dynamic data)";
            }
        }

        public string CurrentContent { get { return contentTxt.Text; } }

        /// <summary>
        /// Equal to the full text, so any edit changes the fingerprint and equal text always gives
        /// an equal fingerprint.
        /// </summary>
        public string CurrentFingerprint { get { return contentTxt.Text; } }

        /// <summary>
        /// Replaces the text; it reaches the trigger when the window closes, as typed text does.
        /// </summary>
        public void ApplyContent(string content)
        {
            // Content is not changed here; Closing copies the editor text into it.
            contentTxt.Text = content;
        }

        private void ExpandEmailBodyWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Content = contentTxt.Text;
        }

        void TextArea_TextEntering(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Acts only while a completion popup is open; completionWindow is null otherwise,
            // because each popup's Closed handler clears it.
            if (e.Text.Length > 0 && completionWindow != null)
            {
                // For example, with foreach selected, typing "(" inserts foreach and then the "("
                // itself.
                if (!char.IsLetterOrDigit(e.Text[0]))
                {
                    // Whenever a non-letter is typed while the completion window is open,
                    // insert the currently selected element.
                    completionWindow.CompletionList.RequestInsertion(e);
                }
            }
            // do not set e.Handled=true - we still want to insert the character that was typed
        }



        /// <summary>
        /// The completion popup currently shown, or null; it is shared by both text handlers.
        /// </summary>
        ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow completionWindow;

        void TextArea_TextEntered(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // The old window is closed before it is replaced, so its Closed handler runs now
            // and cannot later clear the field while a newer popup is showing.
            if (completionWindow != null)
            {
                completionWindow.Close();
            }
            if (e.Text == ("D") || e.Text == ("d"))
            {
                completionWindow = new ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow(contentTxt.TextArea);
                IList<ICSharpCode.AvalonEdit.CodeCompletion.ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("data"));
                data.Add(new MyCompletionData("IDictionary<string, object>;"));
                completionWindow.Show();
                // Clearing the field when the popup closes stops TextEntering from forwarding keys
                // to a popup that is gone.
                completionWindow.Closed += delegate {
                    completionWindow = null;
                };
            }
            else if (e.Text == ("i") || e.Text == ("I"))
            {
                completionWindow = new ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow(contentTxt.TextArea);
                IList<ICSharpCode.AvalonEdit.CodeCompletion.ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("data.item"));
                data.Add(new MyCompletionData("IDictionary<string, object>;"));
                completionWindow.Show();
                completionWindow.Closed += delegate {
                    completionWindow = null;
                };
            }
            else if (e.Text == ("f"))
            {
                completionWindow = new ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow(contentTxt.TextArea);
                IList<ICSharpCode.AvalonEdit.CodeCompletion.ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("foreach"));
                data.Add(new MyCompletionData("for"));
                completionWindow.Show();
                completionWindow.Closed += delegate {
                    completionWindow = null;
                };
            }
            else if (e.Text == ("E"))
            {
                completionWindow = new ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow(contentTxt.TextArea);
                IList<ICSharpCode.AvalonEdit.CodeCompletion.ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("ExpandoObject"));
                completionWindow.Show();
                completionWindow.Closed += delegate {
                    completionWindow = null;
                };
            }
            else if (e.Text == ("r"))
            {
                completionWindow = new ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow(contentTxt.TextArea);
                IList<ICSharpCode.AvalonEdit.CodeCompletion.ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("return"));
                completionWindow.Show();
                completionWindow.Closed += delegate {
                    completionWindow = null;
                };
            }
            else if (e.Text == ("J"))
            {
                completionWindow = new ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow(contentTxt.TextArea);
                // Wider than the default so the long JsonConvert entry fits.
                completionWindow.Width = 200;
                IList<ICSharpCode.AvalonEdit.CodeCompletion.ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("JsonConvert.SerializeObject"));
                completionWindow.Show();
                completionWindow.Closed += delegate {
                    completionWindow = null;
                };
            }
            else if (e.Text == ("t"))
            {
                completionWindow = new ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow(contentTxt.TextArea);
                IList<ICSharpCode.AvalonEdit.CodeCompletion.ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("throw new Exception"));
                completionWindow.Show();
                completionWindow.Closed += delegate {
                    completionWindow = null;
                };
            }
            else if (e.Text == ("G"))
            {
                completionWindow = new ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow(contentTxt.TextArea);
                IList<ICSharpCode.AvalonEdit.CodeCompletion.ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("GlobalVars.Get<"));
                data.Add(new MyCompletionData("GlobalVars.Set"));

                // Adds one entry for every function of every configured group, prefixed with
                // "GlobalFunction."; a function named Sum becomes "GlobalFunction.Sum". With no
                // groups, only the two GlobalVars entries are shown.
                foreach (GlobalFunctionModel globalFunction in GeneralSetting.Instance.SettingData.GlobalFunctions)
                {
                    foreach (string function in globalFunction.Functions)
                    {
                        data.Add(new MyCompletionData("GlobalFunction."+function));
                    }
                }
                completionWindow.Show();
                completionWindow.Closed += delegate {
                    completionWindow = null;
                };
            }
            else if (e.Text == ("Q"))
            {
                completionWindow = new ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow(contentTxt.TextArea);
                IList<ICSharpCode.AvalonEdit.CodeCompletion.ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("QueryVars.Get<"));
                data.Add(new MyCompletionData("QueryVars.Set"));
                completionWindow.Show();
                completionWindow.Closed += delegate {
                    completionWindow = null;
                };
            }
            else
            {
                if(completionWindow != null)
                {
                    if (completionWindow.IsVisible)
                    {
                        completionWindow.Close();
                    }
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Opens with the default flag, so the window lists all samples except convert-function
            // and preselects BeforeSync; it has no owner and does not block this window.
            ExampleCodeWindow window = new ExampleCodeWindow();
            window.Show();
        }
    }
}
