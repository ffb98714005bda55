/*
 * Hosts an AvalonEdit code editor for a function body that either converts a column value or
 * serves as an insert or update check function, and keeps it in step with
 * ConvertFieldValueViewModel in both directions. On Loaded it copies the view model's text into
 * the editor and gives the view model a callback that writes new text back through the dispatcher.
 * It also hooks the typing events and registers itself as the window's assistant context. Typing
 * certain letters opens a completion list of known identifiers, and the editor text is pushed back
 * to FunctionContent when it changes. MyCompletionData supplies each list entry and, on
 * completion, replaces the letter that opened the list with the chosen word.
 */
using ICSharpCode.AvalonEdit.CodeCompletion;
using ObdeNix.CrossSync.AI.Context;
using ObdeNix.CrossSync.Windows;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for ConvertFieldValueUserControl.xaml. While its window is open, a
    /// converter is the assistant's code editor; a check function is shown to it as text.
    /// </summary>
    public partial class ConvertFieldValueUserControl : UserControl, IAssistantCodeEditorTarget, IAssistantContextProvider
    {
        /// <summary>
        /// The completion list currently shown, or null; the Closed handler each list gets sets it
        /// back to null.
        /// </summary>
        private CompletionWindow completionWindow;
        public ConvertFieldValueUserControl(ConvertFieldValueViewModel viewModel)

        {
            this.InitializeComponent();
            this.DataContext = viewModel;
            this.Loaded += ConvertFieldValueUserControl_Loaded;
        }

        private void ConvertFieldValueUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // DataContext is assigned in the constructor, before Loaded can fire, so the view
            // model is available here.
            var VM = this.DataContext as ConvertFieldValueViewModel;
            functionContentTxt.Text = VM.FunctionContent;
            // BeginInvoke queues the write on the UI thread, so the view model may raise this from
            // any thread; the editor updates later, not before the callback returns.
            VM.OnContentChanged = (newContent) =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    functionContentTxt.Text = newContent;
                }));
            };
            // TextEntering runs before a character is inserted and TextEntered after it, so a
            // separator can accept a list entry and a letter can open a list.
            functionContentTxt.TextArea.TextEntering += TextArea_TextEntering;
            functionContentTxt.TextArea.TextEntered += TextArea_TextEntered;
            // Tied to the host window, so the assistant sees this control only while that window
            // is open.
            AssistantContextRegistry.RegisterWhileOpen(Window.GetWindow(this), this);
        }

        public AssistantContextInfo GetAssistantContext()
        {
            var viewModel = this.DataContext as ConvertFieldValueViewModel;
            var column = viewModel.ColumnInfo;
            // Column details stay null when ColumnInfo is null; the nullable cast lets
            // IsCustomColumn be null as well.
            var context = new AssistantContextInfo
            {
                Query = viewModel.Query,
                Target = column == null ? null : column.SelectedFieldItemText,
                DestinationDataType = column == null ? null : column.SelectedFieldDataTypeName,
                IsCustomColumn = column == null ? (bool?)null : column.IsCustomColumn
            };
            // Only the converter mode exposes the control as a target the assistant can write to
            // through ApplyContent.
            if (!viewModel.IsChecker)
            {
                context.Module = "Converter function";
                context.CodeEditorTarget = this;
            }
            else
            {
                context.Module = viewModel.IsInsertChecker ? "Check insert function" : "Check update function";
                // Reads the live editor text, so unsaved edits show; e.g. header H and body
                // "return true;" give the label line, then H, "{", "return true;" and "}" on
                // separate lines.
                context.EditorContext = "ACTIVE CHECK FUNCTION EDITOR (unsaved UI snapshot):" + Environment.NewLine
                    + RequiredHeader + Environment.NewLine + "{" + Environment.NewLine + CurrentContent + Environment.NewLine + "}";
            }
            return context;
        }

        /// <summary>
        /// The header comes from the view model and is never edited in this control; CurrentContent
        /// below is the live editor text.
        /// </summary>
        public string RequiredHeader { get { return (this.DataContext as ConvertFieldValueViewModel).FunctionHeader; } }

        public string CurrentContent { get { return functionContentTxt.Text; } }

        /// <summary>
        /// Replaces the code as if typed in; it is kept only when the editor is saved.
        /// </summary>
        public void ApplyContent(string content)
        {
            functionContentTxt.Text = content;
        }

        /// <summary>
        /// While a list is open, typing a character that is not a letter or digit first inserts the
        /// selected entry, and the character then follows it; e.g. "C", picking Collection, then
        /// "." gives "Collection.".
        /// </summary>
        private void TextArea_TextEntering(object sender, TextCompositionEventArgs e)
        {
            // The length check guards e.Text[0] against empty input.
            if (e.Text.Length > 0 && completionWindow != null)
            {
                if (!char.IsLetterOrDigit(e.Text[0]))
                {
                    completionWindow.CompletionList.RequestInsertion(e);
                }
            }
        }

        void TextArea_TextEntered(object sender, TextCompositionEventArgs e)
        {
            var viewModel = this.DataContext as ConvertFieldValueViewModel;
            // An open list is closed before any new list opens, so only one list exists at a time.
            if (completionWindow != null && completionWindow.IsVisible)
                completionWindow.Close();
            // Format-string mode offers only responseData on "r", and any other key leaves no list
            // open. The converter branch below matches case-sensitively, so "c" opens nothing
            // while "M" and "m" open the same list.
            if (viewModel.IsFormatStringData)
            {
                if (e.Text == "r")
                {
                    // The list starts at the caret, which sits just after the typed letter;
                    // MyCompletionData.Complete depends on that position.
                    completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                    completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("responseData"));
                    completionWindow.Show();
                    completionWindow.Closed += (object c, EventArgs d) =>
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
            else
            {
                if (e.Text == "C")
                {
                    completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                    completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("Collection"));
                    completionWindow.Show();
                    completionWindow.Closed += (object c, EventArgs d) =>
                    {
                        completionWindow = null;
                    };
                }
                else if (e.Text == "M" || e.Text == "m")
                {
                    completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                    completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("MongoDb"));
                    completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("mongoData"));
                    completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("mongoValue"));
                    completionWindow.Show();
                    completionWindow.Closed += (object c, EventArgs d) =>
                    {
                        completionWindow = null;
                    };
                }
                else if (e.Text == "r")
                {
                    completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                    completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("rowData"));
                    completionWindow.Show();
                    completionWindow.Closed += (object c, EventArgs d) =>
                    {
                        completionWindow = null;
                    };
                }
                else if (e.Text == "s" || e.Text == "S")
                {
                    completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                    completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("subQuery"));
                    completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("subQueries"));
                    completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("SrcConnection"));
                    completionWindow.Show();
                    completionWindow.Closed += (object c, EventArgs d) =>
                    {
                        completionWindow = null;
                    };
                }
                else if (e.Text == "d" || e.Text == "D")
                {
                    completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                    completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("DstConnection"));
                    completionWindow.Show();
                    completionWindow.Closed += (object c, EventArgs d) =>
                    {
                        completionWindow = null;
                    };

                }
                else if (e.Text == "J")
                {
                    completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                    completionWindow.Width = 200;
                    completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("JsonConvert.SerializeObject"));
                    completionWindow.Show();
                    completionWindow.Closed += (object c, EventArgs d) =>
                    {
                        completionWindow = null;
                    };
                }
                else if (e.Text == "t")
                {
                    completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                    completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("throw new Exception"));
                    completionWindow.Show();
                    completionWindow.Closed += (object c, EventArgs d) =>
                    {
                        completionWindow = null;
                    };
                }
                else if (e.Text == "I")
                {
                    completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                    completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("IDictionary"));
                    completionWindow.Show();
                    completionWindow.Closed += (object c, EventArgs d) =>
                    {
                        completionWindow = null;
                    };
                }
                else if (e.Text == "G")
                {
                    completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                    completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("GlobalVars.Get<"));
                    completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("GlobalVars.Set"));
                    // Adds one entry per function of every configured global function group, read
                    // from settings each time "G" is typed; e.g. a group with functions Trim and
                    // Pad adds GlobalFunction.Trim and GlobalFunction.Pad.
                    foreach(var item in GeneralSetting.Instance.SettingData.GlobalFunctions)
                    {
                        foreach (var func in item.Functions)
                        {
                            completionWindow.CompletionList.CompletionData.Add(new MyCompletionData($"GlobalFunction.{func}"));

                        }
                    }
                    completionWindow.Show();
                    completionWindow.Closed += (object c, EventArgs d) =>
                    {
                        completionWindow = null;
                    };
                }
                else if (e.Text == "Q")
                {
                    completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                    completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("QueryVars.Get<"));
                    completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("QueryVars.Set"));
                    completionWindow.Show();
                    completionWindow.Closed += (object c, EventArgs d) =>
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
        }

        /// <summary>
        /// Copies the whole editor text into FunctionContent each time this handler runs.
        /// </summary>
        private void TextEditor_TextChanged(object sender, EventArgs e)
        {
            (this.DataContext as ConvertFieldValueViewModel).FunctionContent = functionContentTxt.Text;
        }

        /// <summary>
        /// A click on the surrounding border moves keyboard focus into the editor.
        /// </summary>
        private void Border_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            functionContentTxt.Focus();
        }

        /// <summary>
        /// Scrolls the outer viewer by the raw wheel delta; e.g. one notch up (+120) lowers
        /// VerticalOffset by 120. Marking the event handled stops it from scrolling anything else.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scv = (ScrollViewer)sender;
            scv.ScrollToVerticalOffset(scv.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void FormatBackslashButton_Click(object sender, RoutedEventArgs e)
        {
            // Overwrites the whole function body with a preset that rewrites escaped quotes in
            // responseData and strips one pair of surrounding double quotes; the existing text is
            // lost.
            functionContentTxt.Text = "responseData = responseData.Replace(\"\\\\\\\"\", \"\\\"\");\nresponseData = responseData.Replace(\"\\\\\\\\\\\"\", \"\\\\\\\"\");\n\nif (responseData.StartsWith(\"\\\"\") && responseData.EndsWith(\"\\\"\"))\n    responseData = responseData.Substring(1, responseData.Length - 2);\n\nreturn responseData;";
        }

        private void FormatSpecialButton_Click(object sender, RoutedEventArgs e)
        {
            // Overwrites the body with a preset that keeps only the ASCII letters and digits of
            // responseData; e.g. "a-1 b" returns "a1b".
            functionContentTxt.Text = "var sb = new StringBuilder();\r\nforeach (char c in responseData) {\r\n  if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) {\r\n     sb.Append(c);\r\n  }\r\n}\r\nreturn sb.ToString();";
        }

        private void ExampleCodeButton_Click(object sender, RoutedEventArgs e)
        {
            ExampleCodeWindow window = new ExampleCodeWindow(true);
            window.Show();
        }
    }

    /// <summary>
    /// One completion entry whose list text, tooltip and inserted text all come from a single
    /// string.
    /// </summary>
    public class MyCompletionData : ICompletionData
    {
        public MyCompletionData(string text)
        {
            this.Text = text;
        }

        public System.Windows.Media.ImageSource Image
        {
            // No icon is shown beside entries.
            get { return null; }
        }

        public string Text { get; private set; }

        // Use this property if you want to show a fancy UIElement in the list.
        public object Content
        {
            get { return this.Text; }
        }

        public object Description
        {
            get { return "Description for " + this.Text; }
        }

        /// <summary>
        /// Every entry has the same priority, so ranking never favours one entry over another.
        /// </summary>
        public double Priority => 1;

        public void Complete(TextArea textArea, ISegment completionSegment,
            EventArgs insertionRequestEventArgs)
        {
            // The segment starts after the letter that opened the list, so the start moves back
            // one and the length grows by one to overwrite that letter too; e.g. "C" typed at
            // offset 10, then "o", gives segment (11, 1), which is replaced as (10, 2) with
            // Collection.
            textArea.Document.Replace(completionSegment.Offset - 1, completionSegment.Length + 1, this.Text);
        }
    }
}
