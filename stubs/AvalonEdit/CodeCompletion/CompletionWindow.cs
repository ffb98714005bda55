// Stand-in for AvalonEdit's code completion (ICSharpCode.AvalonEdit.CodeCompletion), which no
// NuGet source here serves: a small window under the caret listing the completion items. Up and
// Down choose, Enter, Tab or a double click insert the chosen item through its Complete method,
// Escape closes it; it also closes when the caret moves before where it opened or the editor
// loses focus to another window.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    public interface ICompletionData
    {
        ImageSource Image { get; }
        string Text { get; }
        object Content { get; }
        object Description { get; }
        double Priority { get; }
        void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
    }

    /// <summary>
    /// AvalonEdit's CompletionList is a Control that hosts its own list box and filters items
    /// against the typed text; this one is a plain ListBox that never filters, so every item stays
    /// shown.
    /// </summary>
    public class CompletionList : ListBox
    {
        private readonly ObservableCollection<ICompletionData> _data = new ObservableCollection<ICompletionData>();

        public CompletionList()
        {
            ItemsSource = _data;
            // Only Content is shown, whereas AvalonEdit also shows each item's Image and its
            // Description in a tooltip.
            DisplayMemberPath = nameof(ICompletionData.Content);
        }

        public IList<ICompletionData> CompletionData => _data;

        public event EventHandler InsertionRequested;

        public void RequestInsertion(EventArgs e)
        {
            InsertionRequested?.Invoke(this, e);
        }

        internal void MoveSelection(int by)
        {
            if (Items.Count > 0)
            {
                SelectedIndex = Math.Max(0, Math.Min(Items.Count - 1, SelectedIndex + by));
                ScrollIntoView(SelectedItem);
            }
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (SelectedItem != null)
            {
                RequestInsertion(e);
            }
        }
    }

    public class CompletionWindow : Window
    {
        private bool _closing;

        public CompletionWindow(TextArea textArea)
        {
            TextArea = textArea ?? throw new ArgumentNullException(nameof(textArea));
            StartOffset = textArea.CaretIndex;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            SizeToContent = SizeToContent.Height;
            MaxHeight = 300;
            Width = 175;
            Owner = Window.GetWindow(textArea);
            Content = CompletionList;
            CompletionList.InsertionRequested += CompletionList_InsertionRequested;
        }

        public TextArea TextArea { get; }

        public CompletionList CompletionList { get; } = new CompletionList();

        /// <summary>
        /// Where the caret stood when the window was made; the text typed from here on is the part
        /// the chosen item completes.
        /// </summary>
        public int StartOffset { get; set; }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            PresentationSource source = PresentationSource.FromVisual(TextArea);
            if (source != null)
            {
                TextArea.UpdateLayout();
                Rect caret = TextArea.GetRectFromCharacterIndex(TextArea.CaretIndex);
                if (!caret.IsEmpty)
                {
                    Point below = source.CompositionTarget.TransformFromDevice.Transform(TextArea.PointToScreen(caret.BottomLeft));
                    Left = below.X;
                    Top = below.Y;
                }
            }
            if (CompletionList.Items.Count > 0)
            {
                CompletionList.SelectedIndex = 0;
            }
            TextArea.PreviewKeyDown += TextArea_PreviewKeyDown;
            TextArea.SelectionChanged += TextArea_SelectionChanged;
            TextArea.LostKeyboardFocus += TextArea_LostKeyboardFocus;
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            if (!TextArea.IsKeyboardFocusWithin)
            {
                CloseOnce();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            _closing = !e.Cancel;
        }

        protected override void OnClosed(EventArgs e)
        {
            TextArea.PreviewKeyDown -= TextArea_PreviewKeyDown;
            TextArea.SelectionChanged -= TextArea_SelectionChanged;
            TextArea.LostKeyboardFocus -= TextArea_LostKeyboardFocus;
            base.OnClosed(e);
        }

        private void CloseOnce()
        {
            if (!_closing)
            {
                Close();
            }
        }

        private void CompletionList_InsertionRequested(object sender, EventArgs e)
        {
            int end = Math.Max(StartOffset, TextArea.CaretIndex);
            CloseOnce();
            if (CompletionList.SelectedItem is ICompletionData item)
            {
                item.Complete(TextArea, new SimpleSegment(StartOffset, end - StartOffset), e);
            }
        }

        private void TextArea_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down:
                    CompletionList.MoveSelection(1);
                    break;
                case Key.Up:
                    CompletionList.MoveSelection(-1);
                    break;
                case Key.Enter:
                case Key.Tab:
                    CompletionList.RequestInsertion(e);
                    break;
                case Key.Escape:
                    CloseOnce();
                    break;
                default:
                    return;
            }
            e.Handled = true;
        }

        /// <summary>
        /// AvalonEdit's window also keeps an EndOffset that follows the typed text and closes when
        /// the caret moves past it; this one has no EndOffset, ends the segment at the caret, and
        /// closes only when the caret moves before StartOffset.
        /// </summary>
        private void TextArea_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (TextArea.CaretIndex < StartOffset)
            {
                CloseOnce();
            }
        }

        private void TextArea_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!(e.NewFocus is DependencyObject focus && Window.GetWindow(focus) == this))
            {
                CloseOnce();
            }
        }
    }
}
