/*
 * Opens a query or filter text in an enlarged editor window and lets the caller read the edited
 * text back through TextContent. The constructor picks either the JSON editor or the SQL editor
 * from the server type, fills it with the starting text (JSON is re-indented first), and builds a
 * list of field names from the mapping columns. Once the window has loaded, typing handlers are
 * attached to the active editor. Typing "[" then opens an AvalonEdit completion list of those
 * names in brackets, and typing a non-alphanumeric character commits the selected entry or closes
 * the list.
 */
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.CodeCompletion;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Views.Query;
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
    public partial class ViewFullScreenCustomWhereQuery : System.Windows.Window
    {
        /// <summary>
        /// Decides which editor is active; the constructor stores API as JSON when destination
        /// fields are used, so later checks only need to test MongoDB and JSON.
        /// </summary>
        private ServerTypeEnum _serverType = ServerTypeEnum.MongoDB;
        /// <summary>
        /// Completion entries, without duplicates or blank names, in the order they were first
        /// seen.
        /// </summary>
        private List<string> _fieldNameList = new List<string>();
        private bool _useDestinationFields;

        /// <summary>
        /// Reads from whichever editor the constructor made active, so the caller gets the edited
        /// text whatever the server type.
        /// </summary>
        public string TextContent => _serverType == ServerTypeEnum.MongoDB || _serverType == ServerTypeEnum.JSON ? jsonTextBox.Text : sqlTextBox.Text;

        public ViewFullScreenCustomWhereQuery(ObservableCollection<MappingColumnInfo> fieldList, string whereQuery, ServerTypeEnum serverType, string title = null, bool useDestinationFields = false)
        {
            // For example, API with useDestinationFields true becomes JSON and uses the JSON
            // editor, while API with it false stays API and uses the SQL editor.
            this._serverType = (useDestinationFields && serverType == ServerTypeEnum.API) ? ServerTypeEnum.JSON : serverType;
            this._useDestinationFields = useDestinationFields;

            this.InitializeComponent();

            if (title != null)
            {
                this.Title = title;
            }

            // In the else branch the SQL editor is shown and the JSON editor is hidden, so only
            // the editor that matches _serverType is visible.
            if (_serverType == ServerTypeEnum.MongoDB || _serverType == ServerTypeEnum.JSON)
            {
                this.jsonTextBox.Text = this.FormatJson(whereQuery);
            }
            else
            {
                this.sqlTextBox.Text = whereQuery;
                sqlTextBox.Visibility = Visibility.Visible;
                jsonTextBox.Visibility = Visibility.Collapsed;
            }

            this.GroupFieldDict(fieldList);
            // Handlers are attached on Loaded rather than here, and only to the editor that is in
            // use.
            this.Loaded += this.ViewFullScreenCustomWhereQuery_Loaded;
        }

        private void GroupFieldDict(ObservableCollection<MappingColumnInfo> fieldList)
        {
            if (fieldList == null)
                return;

            foreach (var item in fieldList)
            {
                // In destination mode only checked columns count; in source mode every column is
                // used.
                if (_useDestinationFields && !item.IsChecked)
                    continue;

                // Destination mode takes the mapped target field text and source mode takes the
                // SQL column name, so a row with SQLColumnName "Id" and target "_id" gives "[_id]"
                // or "[Id]" in the list.
                var fieldValue = _useDestinationFields ? item.SelectedFieldItemText : item.SQLColumnName;

                if (!string.IsNullOrWhiteSpace(fieldValue) && !_fieldNameList.Contains(fieldValue))
                {
                    _fieldNameList.Add(fieldValue);
                }
            }

            if (_useDestinationFields)
            {
                // In destination mode these function tokens follow the field names and are skipped
                // if a field already has that name.
                string[] specialFunctionsArr = new string[] { "now", "date", "fromDate", "toDate", "time:now", "time:date", "time:fromDate", "time:toDate" };

                foreach (var item in specialFunctionsArr)
                {
                    if (!_fieldNameList.Contains(item))
                    {
                        _fieldNameList.Add(item);
                    }
                }
            }
        }

        private void ViewFullScreenCustomWhereQuery_Loaded(object sender, RoutedEventArgs e)
        {
            if (_serverType == ServerTypeEnum.MongoDB || _serverType == ServerTypeEnum.JSON)
            {
                this.jsonTextBox.TextArea.TextEntering += this.TextArea_TextEntering;
                this.jsonTextBox.TextArea.TextEntered += this.TextArea_TextEntered;
            }
            else
            {
                this.sqlTextBox.TextArea.TextEntering += this.TextArea_TextEntering;
                this.sqlTextBox.TextArea.TextEntered += this.TextArea_TextEntered;
            }
        }

        private string FormatJson(string json)
        {
            try
            {
                // Null, empty or whitespace input gives an empty editor rather than a parse error.
                if (string.IsNullOrWhiteSpace(json))
                    return string.Empty;

                // Parse and reformat JSON
                var parsedJson = JsonConvert.DeserializeObject(json, new JsonSerializerSettings
                {
                    DateParseHandling = _useDestinationFields ? DateParseHandling.None : DateParseHandling.DateTime
                });
                // Destination mode parses with DateParseHandling.None, so date-like strings are
                // written back unchanged instead of being turned into DateTime values and
                // reformatted.
                return JsonConvert.SerializeObject(parsedJson, Formatting.Indented);
            }
            catch
            {
                // If parsing fails, return original text
                return json;
            }
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            // Moves by the raw wheel delta, so one notch of 120 scrolls 120 units, and marks the
            // event handled so outer scroll viewers do not scroll as well.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// Null whenever no completion list is open; the Closed handler resets it.
        /// </summary>
        private CompletionWindow completionWindow;

        private void TextArea_TextEntering(object sender, TextCompositionEventArgs e)
        {
            if (e.Text.Length > 0 && completionWindow != null)
            {
                // For example, typing "]" or a space while the list is open inserts the
                // highlighted field before that character.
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

        private void TextArea_TextEntered(object sender, TextCompositionEventArgs e)
        {
            if (e.Text == "[")
            {
                // Attaches the list to the same editor whose handlers were wired in the Loaded
                // handler.
                TextArea textArea = (_serverType == ServerTypeEnum.MongoDB || _serverType == ServerTypeEnum.JSON) ? this.jsonTextBox.TextArea : this.sqlTextBox.TextArea;

                completionWindow = new CompletionWindow(textArea);

                var data = completionWindow.CompletionList.CompletionData;

                foreach (var item in _fieldNameList)
                {
                    // Each name is wrapped in brackets, so field Name is offered as "[Name]".
                    data.Add(new MyCompletionData($"[{item}]"));
                }

                completionWindow.Show();
                // Clearing the field lets TextArea_TextEntering stop committing entries once the
                // list is gone.
                completionWindow.Closed += (c, d) => { completionWindow = null; };
            }
            else if (completionWindow != null && completionWindow.IsVisible && e.Text.Length > 0 && !char.IsLetterOrDigit(e.Text[0]))
            {
                // Closes the list on a non-alphanumeric character that did not commit an entry.
                completionWindow.Close();
            }
        }
    }
}
