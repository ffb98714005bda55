// Stand-in for AvalonEdit's document model (ICSharpCode.AvalonEdit.Document), which no NuGet
// source here serves. The text is held in one buffer with a cached table of line starts; the
// editor's text box shows it and writes typing back into it.
using System;
using System.Collections.Generic;
using System.Text;

namespace ICSharpCode.AvalonEdit.Document
{
    public interface ISegment
    {
        int Offset { get; }
        int Length { get; }
        int EndOffset { get; }
    }

    public struct SimpleSegment : ISegment
    {
        public SimpleSegment(int offset, int length)
        {
            Offset = offset;
            Length = length;
        }

        public int Offset { get; }
        public int Length { get; }
        public int EndOffset => Offset + Length;
    }

    /// <summary>
    /// One line as it stood when it was asked for; its delimiter is not part of it.
    /// </summary>
    public sealed class DocumentLine : ISegment
    {
        internal DocumentLine(int lineNumber, int offset, int length)
        {
            LineNumber = lineNumber;
            Offset = offset;
            Length = length;
        }

        public int LineNumber { get; }
        public int Offset { get; }
        public int Length { get; }
        public int EndOffset => Offset + Length;
    }

    internal sealed class DocumentChange : EventArgs
    {
        public DocumentChange(int offset, int removalLength, string insertedText)
        {
            Offset = offset;
            RemovalLength = removalLength;
            InsertedText = insertedText;
        }

        public int Offset { get; }
        public int RemovalLength { get; }
        public string InsertedText { get; }
    }

    public sealed class TextDocument
    {
        private readonly StringBuilder _text = new StringBuilder();
        // Offsets where lines start; lines past the last entry have not been scanned since the
        // last change, so appending text only scans what was appended.
        private readonly List<int> _lineStarts = new List<int> { 0 };
        private bool _scanned = true;

        public TextDocument() { }

        public TextDocument(string text)
        {
            Insert(0, text);
        }

        public event EventHandler TextChanged;

        internal event EventHandler<DocumentChange> Changed;

        public string Text
        {
            get => _text.ToString();
            set => Replace(0, _text.Length, value ?? string.Empty);
        }

        public int TextLength => _text.Length;

        public int LineCount
        {
            get
            {
                ScanLines();
                return _lineStarts.Count;
            }
        }

        /// <summary>
        /// Lines are numbered from 1.
        /// </summary>
        public DocumentLine GetLineByNumber(int number)
        {
            ScanLines();
            if (number < 1 || number > _lineStarts.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(number), number, "Value must be between 1 and " + _lineStarts.Count);
            }
            int offset = _lineStarts[number - 1];
            int end = _text.Length;
            if (number < _lineStarts.Count)
            {
                end = _lineStarts[number] - 1;
                if (_text[end] == '\n' && end > offset && _text[end - 1] == '\r')
                {
                    end--;
                }
            }
            return new DocumentLine(number, offset, end - offset);
        }

        public string GetText(int offset, int length)
        {
            return _text.ToString(offset, length);
        }

        public string GetText(ISegment segment)
        {
            return GetText(segment.Offset, segment.Length);
        }

        public void Insert(int offset, string text)
        {
            Replace(offset, 0, text);
        }

        public void Remove(int offset, int length)
        {
            Replace(offset, length, string.Empty);
        }

        public void Replace(int offset, int length, string text)
        {
            if (offset < 0 || offset > _text.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset), offset, "Value must be between 0 and " + _text.Length);
            }
            if (length < 0 || offset + length > _text.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length), length, "Value must be between 0 and " + (_text.Length - offset));
            }
            text = text ?? string.Empty;
            _text.Remove(offset, length).Insert(offset, text);

            // Line starts before the change stay; a start at the change itself may move (a "\n"
            // typed after "\r"), so it is scanned again with everything after it.
            int keep = _lineStarts.BinarySearch(offset);
            keep = keep < 0 ? ~keep : keep;
            _lineStarts.RemoveRange(Math.Max(1, keep), _lineStarts.Count - Math.Max(1, keep));
            _scanned = false;

            Changed?.Invoke(this, new DocumentChange(offset, length, text));
            TextChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ScanLines()
        {
            if (_scanned)
            {
                return;
            }
            for (int i = _lineStarts[_lineStarts.Count - 1]; i < _text.Length; i++)
            {
                char c = _text[i];
                if (c == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n')
                {
                    i++;
                }
                if (c == '\r' || c == '\n')
                {
                    _lineStarts.Add(i + 1);
                }
            }
            _scanned = true;
        }
    }
}
