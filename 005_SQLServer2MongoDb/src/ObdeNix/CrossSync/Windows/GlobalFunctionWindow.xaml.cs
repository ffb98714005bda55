/*
 * Provides a window for writing or editing one named global function in an AvalonEdit code box.
 * One constructor starts empty and the other loads a model's name and code. Save passes the
 * trimmed text to whatever handler the caller put in OnSave. Once loaded, the window hooks the
 * editor's typing events, where single typed characters open completion popups that share one
 * completionWindow field. It also registers itself with the assistant, which reads the current
 * name, code and fingerprint through the properties below and can replace the text through
 * ApplyFunction.
 */
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.Win32;
using ObdeNix.CrossSync.AI.Apply;
using ObdeNix.CrossSync.AI.Context;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Views.Query;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObdeNix.CrossSync.Windows
{
    /// <summary>
    /// Interaction logic for GlobalFunctionWindow.xaml. The assistant's global function editor
    /// while open.
    /// </summary>
    public partial class GlobalFunctionWindow : Window, IAssistantGlobalFunctionEditorTarget, IAssistantContextProvider
    {
        /// <summary>
        /// Gets the trimmed name, the trimmed code and a callback that closes this window, so the
        /// window stays open until the handler calls it. Button_Click calls this without a null
        /// check, so the owner must assign it before the user can press Save.
        /// </summary>
        public Action<string, string, Action> OnSave;

        /// <summary>
        /// Stays null when the owner-only constructor is used, which makes IsNewFunction true and
        /// CurrentFunctionId null. When it is set, its Id keeps this function's own methods out of
        /// the "G" completion list.
        /// </summary>
        private GlobalFunctionModel _globalFunction;

        /// <summary>
        /// The popup now open, or null. TextEntering commits into it and TextEntered replaces it.
        /// Each popup's Closed handler sets this back to null.
        /// </summary>
        private CompletionWindow completionWindow;

        /// <summary>
        /// Creates an empty editor for a function that does not exist yet.
        /// </summary>
        public GlobalFunctionWindow(Window owner)
        {
            this.Owner = owner;
            InitializeComponent();
        }

        /// <summary>
        /// The model must not be null because its Name and Code are read at once. This has to
        /// happen after InitializeComponent, because nameTxt and functionContentTxt are created
        /// there.
        /// </summary>
        public GlobalFunctionWindow(Window owner, GlobalFunctionModel globalFunction)
        {
            this._globalFunction = globalFunction;
            this.Owner = owner;
            InitializeComponent();
            this.nameTxt.Text = globalFunction.Name;
            this.functionContentTxt.Text = globalFunction.Code;
        }

        /// <summary>
        /// Scrolls by the raw wheel delta. Scrolling up gives a positive Delta such as 120, which
        /// lowers the offset by 120. Marking the event handled keeps the ScrollViewer from also
        /// scrolling by its own amount.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollControl;
            scrollControl = (ScrollViewer)sender;
            scrollControl.ScrollToVerticalOffset(scrollControl.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// Only the code is required. An empty or whitespace name still reaches OnSave as an empty
        /// string.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var nameTxtStr = this.nameTxt.Text.Trim();
            var functionContentTxtStr = this.functionContentTxt.Text.Trim();
            if (string.IsNullOrWhiteSpace(functionContentTxtStr))
            {
                MessageBox.Show("Code is requied!");
                return;
            }
            // The close step is passed as a callback so the handler can keep the window open, for
            // example when its own checks fail.
            this.OnSave(nameTxtStr, functionContentTxtStr, () =>
            {
                this.Close();
            });
        }

        /// <summary>
        /// Runs before the typed character is inserted. If a popup is open and a character such as
        /// "(" or a space is typed, the selected entry is inserted first and the character is added
        /// after it.
        /// </summary>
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
        void TextArea_TextEntered(object sender, TextCompositionEventArgs e)
        {
            // Triggers are single, case-sensitive characters. "c" and "C" both open the connection
            // list, while "s" opens nothing.
            // A list that is still open is closed before another one can take its place.
            if (completionWindow != null)
            {
                // Only one popup can exist at a time. Without this step the old popup would stay
                // on screen and lose its reference.
                completionWindow.Close();
                completionWindow = null;
            }
            // Each branch follows the same steps: it anchors a new popup to the editor's text
            // area, fills in fixed entries, shows it, and then clears the field when the popup
            // closes.
            if (e.Text == "S")
            {
                completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
                // provide AvalonEdit with the data:
                completionWindow.Width = 200;
                // AvalonEdit filters these entries against what the user keeps typing after the
                // trigger character.
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("SQLServerRowData"));
                completionWindow.Show();
                // Setting the field back to null on close stops TextEntering from sending
                // insertions to a popup that is already gone.
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
            else if (e.Text == "D")
            {
                completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
                completionWindow.Width = 200;
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("Dictionary<string, object>"));
                data.Add(new MyCompletionData("as IDictionary<string, object>()"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
            else if (e.Text == "E")
            {
                completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
                completionWindow.Width = 200;
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("ExpandoObject"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
            else if (e.Text == "J")
            {
                completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
                completionWindow.Width = 200;
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("JsonConvert.SerializeObject"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
            else if (e.Text == "t")
            {
                // This branch and the ones after it do not set Width, so their popups keep the
                // CompletionWindow default size.
                completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("throw new Exception"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
            else if (e.Text == "I")
            {
                completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("IDictionary"));
                data.Add(new MyCompletionData("IMongoCollection<BsonDocument>"));
                data.Add(new MyCompletionData("IMongoDatabase"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
            else if (e.Text == "c" || e.Text == "C")
            {
                completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("SrcConnection"));
                data.Add(new MyCompletionData("DstConnection"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
            else if (e.Text == "G")
            {
                completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("GlobalVars.Get<"));
                data.Add(new MyCompletionData("GlobalVars.Set"));
                // Collects method names from every saved global function, skipping the one being
                // edited by its Id. For example, if other functions have methods A and B and this
                // one has C, the list is GlobalVars.Get<, GlobalVars.Set, GlobalFunction.A and
                // GlobalFunction.B. A new function skips nothing.
                foreach (var fn in GeneralSetting.Instance.SettingData.GlobalFunctions)
                {
                    if (this._globalFunction != null && this._globalFunction.Id == fn.Id)
                        continue;
                    foreach (var m in fn.Functions)
                    {
                        data.Add(new MyCompletionData("GlobalFunction." + m));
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
                completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("QueryVars.Get<"));
                data.Add(new MyCompletionData("QueryVars.Set"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
            else
            {
                if (completionWindow != null && completionWindow.IsVisible)
                    completionWindow.Close();
            }
        }

        /// <summary>
        /// The handlers are attached here and not in the constructors, so both ways of opening the
        /// window get them. The editor's TextArea is used only after the window has loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            functionContentTxt.TextArea.TextEntering += TextArea_TextEntering;
            functionContentTxt.TextArea.TextEntered += TextArea_TextEntered;
            AssistantContextRegistry.RegisterWhileOpen(this, this);
        }

        /// <summary>
        /// With the settings' list it was opened from (the owner's content).
        /// </summary>
        public AssistantContextInfo GetAssistantContext()
        {
            // The collection target is null when the owner is not a DialogWindow, or when its
            // content's DataContext does not implement the collection interface.
            var owner = Owner as SQLServer2MongoDb.Windows.DialogWindow;
            return new AssistantContextInfo
            {
                Module = "Global function editor",
                Target = CurrentName,
                GlobalFunctionEditorTarget = this,
                GlobalFunctionCollectionTarget = owner == null ? null : owner.DialogContent.DataContext as IAssistantGlobalFunctionCollectionTarget
            };
        }

        /// <summary>
        /// Turns false as soon as the window is hidden or closed, even if the object is still
        /// referenced.
        /// </summary>
        public bool IsAvailable { get { return IsVisible; } }

        public bool IsNewFunction { get { return _globalFunction == null; } }

        public string CurrentFunctionId { get { return _globalFunction == null ? null : _globalFunction.Id; } }

        /// <summary>
        /// Returns the text exactly as typed, without the trimming that Save applies.
        /// </summary>
        public string CurrentName { get { return nameTxt.Text; } }

        public string CurrentCode { get { return functionContentTxt.Text; } }

        /// <summary>
        /// Computed again on every read from the id, name and code, so any edit in either box
        /// changes what the coordinator receives.
        /// </summary>
        public string CurrentFingerprint { get { return GlobalFunctionApplyCoordinator.EditorFingerprint(CurrentFunctionId, CurrentName, CurrentCode); } }

        /// <summary>
        /// Shows the name and code as if typed in; Save keeps them.
        /// </summary>
        public void ApplyFunction(string name, string code)
        {
            // Replaces both boxes completely, without trimming. Setting Text this way does not
            // raise TextEntered, so no completion popup opens.
            nameTxt.Text = name;
            functionContentTxt.Text = code;
        }
    }
}
