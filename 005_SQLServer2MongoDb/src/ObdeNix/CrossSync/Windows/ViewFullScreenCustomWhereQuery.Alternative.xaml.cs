/*
 * Provides a full-screen editor for a where-query, using the JSON editor when the server type is
 * MongoDB or JSON and the SQL editor otherwise. The constructor stores the server type, fills the
 * chosen editor (pretty-printing JSON input), and collects the distinct SQL column names of the
 * mapping fields. Once the window has loaded, typing handlers are attached to the same editor:
 * typing "[" opens a completion popup of bracketed field names, and a following non-alphanumeric
 * character commits or closes it. TextContent reads the text back from whichever editor the
 * server-type test picks.
 */
using Newtonsoft.Json;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Views.Query;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace ObdeNix.CrossSync.Windows
{
    /// <summary>
    /// Interaction logic for ViewFullScreenCustomWhereQuery.xaml
    /// </summary>
    public partial class ViewFullScreenCustomWhereQuery : Window
    {
        /// <summary>
        /// The default is overwritten in the constructor; every editor choice in this class repeats
        /// the same MongoDB-or-JSON test on this value.
        /// </summary>
        private ServerTypeEnum _serverType = ServerTypeEnum.MongoDB;
        /// <summary>
        /// Distinct SQL column names in first-seen order, used as the completion items.
        /// </summary>
        private List<string> _fieldNameList = new List<string>();
        /// <summary>
        /// The open completion popup, or null when none is showing; both typing handlers check this
        /// before using it.
        /// </summary>
        ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow completionWindow = null;

        public string TextContent
        {
            get
            {
                if (_serverType == ServerTypeEnum.MongoDB || _serverType == ServerTypeEnum.JSON)
                {
                    return jsonTextBox.Text;
                }
                else
                {
                    return sqlTextBox.Text;
                }
            }
        }

        public ViewFullScreenCustomWhereQuery(ObservableCollection<MappingColumnInfo> fieldList, string whereQuery, ServerTypeEnum serverType, string title = null)
        {
            // This is assigned before anything else so that TextContent and the Loaded handler
            // choose the same editor as the branch below.
            _serverType = serverType;
            InitializeComponent();
            if (title != null)
            {
                Title = title;
            }

            if (serverType == ServerTypeEnum.MongoDB || serverType == ServerTypeEnum.JSON)
            {
                // Valid JSON is re-indented here, while text that fails to parse is shown
                // unchanged.
                jsonTextBox.Text = FormatJson(whereQuery);
            }
            else
            {
                sqlTextBox.Text = whereQuery;
                // Only the SQL branch changes visibility, so in the JSON case the editors keep the
                // visibility set in markup.
                sqlTextBox.Visibility = Visibility.Visible;
                jsonTextBox.Visibility = Visibility.Collapsed;
            }

            GroupFieldDict(fieldList);
            // The typing handlers are attached on Loaded, after the editors set up in
            // InitializeComponent exist.
            Loaded += ViewFullScreenCustomWhereQuery_Loaded;
        }

        /// <summary>
        /// A null list leaves the name list empty, and duplicates are skipped by a linear Contains
        /// check, so columns A, B, A give the list A, B.
        /// </summary>
        private void GroupFieldDict(ObservableCollection<MappingColumnInfo> fieldList)
        {
            if (fieldList == null)
                return;

            foreach (var item in fieldList)
            {
                if (!_fieldNameList.Contains(item.SQLColumnName))
                {
                    _fieldNameList.Add(item.SQLColumnName);
                }
            }
        }

        private void ViewFullScreenCustomWhereQuery_Loaded(object sender, RoutedEventArgs e)
        {
            if (_serverType == ServerTypeEnum.MongoDB || _serverType == ServerTypeEnum.JSON)
            {
                jsonTextBox.TextArea.TextEntering += TextArea_TextEntering;
                jsonTextBox.TextArea.TextEntered += TextArea_TextEntered;
            }
            else
            {
                sqlTextBox.TextArea.TextEntering += TextArea_TextEntering;
                sqlTextBox.TextArea.TextEntered += TextArea_TextEntered;
            }
        }

        /// <summary>
        /// Parses the text into an object and re-serializes it indented, so {"a":1} becomes a
        /// multi-line block with "a": 1 on its own indented line. Blank or null input gives an
        /// empty string, and any parse error returns the input unchanged.
        /// </summary>
        private string FormatJson(string json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json))
                    return string.Empty;

                var parsedJson = JsonConvert.DeserializeObject(json);
                return JsonConvert.SerializeObject(parsedJson, Formatting.Indented);
            }
            catch
            {
                // If there's an error, return the original string
                return json;
            }
        }

        /// <summary>
        /// Subtracts the wheel delta straight from the offset, so one notch away from the user
        /// (delta 120) scrolls up by 120 units; marking the event handled stops an enclosing
        /// control from scrolling as well.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// While a popup is open, a non-alphanumeric character such as a space or "." asks the
        /// completion list to insert the selected item before that character is added.
        /// </summary>
        void TextArea_TextEntering(object sender, TextCompositionEventArgs e)
        {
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
            if (e.Text == "[")
            {
                // The popup is attached to the text area of the editor in use, chosen by the same
                // server-type test as elsewhere.
                completionWindow = new ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow(_serverType == ServerTypeEnum.MongoDB || _serverType == ServerTypeEnum.JSON ? jsonTextBox.TextArea : sqlTextBox.TextArea);

                IList<ICSharpCode.AvalonEdit.CodeCompletion.ICompletionData> data = completionWindow.CompletionList.CompletionData;
                foreach (var field in _fieldNameList)
                {
                    // Each item's text is the field name wrapped in square brackets.
                    data.Add(new MyCompletionData($"[{field}]"));
                }

                completionWindow.Show();
                // Clearing the field on close stops TextEntering from forwarding keystrokes to a
                // popup that has already been closed.
                completionWindow.Closed += delegate {
                    completionWindow = null;
                };
            }
            else if (completionWindow != null && completionWindow.IsVisible && e.Text.Length > 0 && !char.IsLetterOrDigit(e.Text[0]))
            {
                // Typing a non-alphanumeric character while the popup is visible dismisses it.
                completionWindow.Close();
            }
        }
    }
}
