// Stand-in for AvalonEdit's editing surface (ICSharpCode.AvalonEdit.Editing.TextArea), which no
// NuGet source here serves. It is WPF's own TextBox kept in step with a TextDocument: edits made
// through the document show in the box, and typing goes back into the document.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing
{
    public class TextArea : TextBox
    {
        private TextDocument _document;
        private bool _updatingView;
        private bool _updatingDocument;

        public TextArea()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            TextWrapping = TextWrapping.NoWrap;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            BorderThickness = new Thickness(0);
            Padding = new Thickness(0);
        }

        /// <summary>
        /// Raised before typed text goes in; setting Handled keeps it out.
        /// </summary>
        public event TextCompositionEventHandler TextEntering;

        /// <summary>
        /// Raised after typed text went in.
        /// </summary>
        public event TextCompositionEventHandler TextEntered;

        public event EventHandler DocumentChanged;

        /// <summary>
        /// In AvalonEdit the TextView lays out and draws the document; here the TextBox base draws
        /// the text, and this class gives its TextView neither the document nor any part in showing
        /// it.
        /// </summary>
        public TextView TextView { get; } = new TextView();

        public TextDocument Document
        {
            get => _document;
            set
            {
                if (_document == value)
                {
                    return;
                }
                if (_document != null)
                {
                    _document.Changed -= Document_Changed;
                }
                _document = value;
                _updatingView = true;
                Text = value?.Text ?? string.Empty;
                _updatingView = false;
                if (value != null)
                {
                    value.Changed += Document_Changed;
                }
                DocumentChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            TextEntering?.Invoke(this, e);
            if (e.Handled)
            {
                return;
            }
            base.OnTextInput(e);
            TextEntered?.Invoke(this, e);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (_updatingView || _document == null)
            {
                return;
            }
            _updatingDocument = true;
            try
            {
                string text = Text;
                // AvalonEdit's TextArea writes each edit straight into the document; here the box
                // edits its own Text first and the change is copied over afterwards. It goes in as
                // one Replace when the box reports a single change whose lengths agree, and
                // otherwise by setting the whole document text.
                TextChange change = e.Changes.Count == 1 ? e.Changes.First() : null;
                if (change != null && change.Offset + change.AddedLength <= text.Length
                    && change.Offset + change.RemovedLength <= _document.TextLength
                    && _document.TextLength - change.RemovedLength + change.AddedLength == text.Length)
                {
                    _document.Replace(change.Offset, change.RemovedLength, text.Substring(change.Offset, change.AddedLength));
                }
                else
                {
                    _document.Text = text;
                }
            }
            finally
            {
                _updatingDocument = false;
            }
        }

        private void Document_Changed(object sender, DocumentChange e)
        {
            if (_updatingDocument)
            {
                return;
            }
            int oldLength = _document.TextLength - e.InsertedText.Length + e.RemovalLength;
            _updatingView = true;
            try
            {
                if (e.Offset == 0 && e.RemovalLength == oldLength)
                {
                    Text = e.InsertedText;
                }
                else if (e.RemovalLength == 0 && e.Offset == oldLength)
                {
                    AppendText(e.InsertedText);
                }
                else
                {
                    // The caret keeps its place in the text: after the edit it moves with it, inside
                    // the replaced part it goes to the end of the new text.
                    int caret = CaretIndex;
                    Select(e.Offset, e.RemovalLength);
                    SelectedText = e.InsertedText;
                    if (caret >= e.Offset + e.RemovalLength)
                    {
                        caret += e.InsertedText.Length - e.RemovalLength;
                    }
                    else if (caret > e.Offset)
                    {
                        caret = e.Offset + e.InsertedText.Length;
                    }
                    CaretIndex = caret;
                }
            }
            finally
            {
                _updatingView = false;
            }
        }
    }
}
