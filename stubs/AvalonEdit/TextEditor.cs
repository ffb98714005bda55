// Stand-in for AvalonEdit's TextEditor (ICSharpCode.AvalonEdit), which no NuGet source here
// serves: a TextArea (WPF's own TextBox) showing a TextDocument, with an optional line-number
// gutter. Highlighting names are accepted and kept; the text box draws plain text.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]
[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit.Editing")]
[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit.Rendering")]
[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit.Highlighting")]

namespace ICSharpCode.AvalonEdit
{
    [TemplatePart(Name = "PART_LineNumbers", Type = typeof(ScrollViewer))]
    public class TextEditor : Control
    {
        public static readonly DependencyProperty ShowLineNumbersProperty = DependencyProperty.Register(
            nameof(ShowLineNumbers), typeof(bool), typeof(TextEditor),
            new FrameworkPropertyMetadata(false, (d, e) => ((TextEditor)d).ShowLineNumbersIfOn()));

        private TextDocument _document;
        private ScrollViewer _lineNumbers;
        private TextBlock _numbers;
        private int _linesShown = -1;

        static TextEditor()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TextEditor), new FrameworkPropertyMetadata(typeof(TextEditor)));
            IsTabStopProperty.OverrideMetadata(typeof(TextEditor), new FrameworkPropertyMetadata(false));
        }

        public TextEditor()
        {
            TextArea = new TextArea();
            TextArea.DocumentChanged += (s, e) => Watch(TextArea.Document);
            TextArea.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(
                (s, e) => _lineNumbers?.ScrollToVerticalOffset(e.VerticalOffset)));
            TextArea.Document = new TextDocument();
        }

        /// <summary>
        /// Raised whenever the document's text changes, or another document is set.
        /// </summary>
        public event EventHandler TextChanged;

        public TextArea TextArea { get; }

        /// <summary>
        /// This is a plain property that forwards to TextArea, unlike AvalonEdit, where Document is
        /// a dependency property, so a binding cannot target it here.
        /// </summary>
        public TextDocument Document
        {
            get => TextArea.Document;
            set => TextArea.Document = value;
        }

        public string Text
        {
            get => Document?.Text ?? string.Empty;
            set
            {
                Document.Text = value;
                TextArea.CaretIndex = 0;
            }
        }

        public bool ShowLineNumbers
        {
            get => (bool)GetValue(ShowLineNumbersProperty);
            set => SetValue(ShowLineNumbersProperty, value);
        }

        /// <summary>
        /// This is also a plain property here, where AvalonEdit has a dependency property that
        /// applies the highlighting when set; in this stub the value is only stored and cannot be
        /// bound.
        /// </summary>
        public IHighlightingDefinition SyntaxHighlighting { get; set; }

        [TypeConverter(typeof(EncodingTypeConverter))]
        public Encoding Encoding { get; set; }

        public void AppendText(string textData)
        {
            Document.Insert(Document.TextLength, textData);
        }

        public void ScrollToEnd()
        {
            TextArea.ScrollToEnd();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _lineNumbers = GetTemplateChild("PART_LineNumbers") as ScrollViewer;
            _numbers = null;
            _linesShown = -1;
            if (_lineNumbers != null)
            {
                // The room of a horizontal scroll bar below the numbers lets the gutter scroll as
                // far as the text box when that bar shows.
                _lineNumbers.Content = _numbers = new TextBlock
                {
                    TextAlignment = TextAlignment.Right,
                    Padding = new Thickness(0, 0, 0, SystemParameters.HorizontalScrollBarHeight),
                };
            }
            ShowLineNumbersIfOn();
        }

        /// <summary>
        /// Focus given to the editor goes on to the text box.
        /// </summary>
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (e.NewFocus == this)
            {
                TextArea.Focus();
                e.Handled = true;
            }
        }

        private void Watch(TextDocument document)
        {
            if (_document != null)
            {
                _document.TextChanged -= Document_TextChanged;
            }
            _document = document;
            if (document != null)
            {
                document.TextChanged += Document_TextChanged;
            }
            Document_TextChanged(document, EventArgs.Empty);
        }

        private void Document_TextChanged(object sender, EventArgs e)
        {
            ShowLineNumbersIfOn();
            TextChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ShowLineNumbersIfOn()
        {
            if (!ShowLineNumbers || _numbers == null)
            {
                return;
            }
            int lines = _document?.LineCount ?? 1;
            if (lines == _linesShown)
            {
                return;
            }
            var numbers = new StringBuilder("1");
            for (int i = 2; i <= lines; i++)
            {
                numbers.Append('\n').Append(i);
            }
            _numbers.Text = numbers.ToString();
            _linesShown = lines;
        }
    }

    /// <summary>
    /// Lets XAML write Encoding="UTF-8".
    /// </summary>
    public sealed class EncodingTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return value is string name ? Encoding.GetEncoding(name) : base.ConvertFrom(context, culture, value);
        }
    }
}
