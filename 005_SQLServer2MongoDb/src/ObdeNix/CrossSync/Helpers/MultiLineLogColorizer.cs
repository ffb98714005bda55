/*
 * Colors log lines in an AvalonEdit view according to a three-character tag at the start of each
 * line. [E] is red, [W] gold, [I] blue, [S] green and [N] black. Untagged lines have no color of
 * their own and reuse whatever brush the previous tagged line set.
 */
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using ObdeNix.Common.Base;
using System;
using System.Windows;
using System.Windows.Media;

namespace ObdeNix.CrossSync.Helpers
{
    public class MultiLineLogColorizer : DocumentColorizingTransformer
    {
        /// <summary>
        /// Kept between ColorizeLine calls, so a line without a tag takes the brush of the last
        /// tagged line colorized before it, which lets one multi-line entry keep one color.
        /// </summary>
        private Brush currentBrush = Brushes.Black;
        protected override void ColorizeLine(DocumentLine line)
        {
            string text = CurrentContext.Document.GetText(line);
            // Decides only where coloring starts: the whole line when untagged, or after the
            // prefix when tagged.
            bool exists = false;
            if (text.StartsWith("[E]"))
            {
                currentBrush = Brushes.Red;
                exists = true;
            }
            else if (text.StartsWith("[W]"))
            {
                currentBrush = Brushes.Gold;
                exists = true;
            }
            else if (text.StartsWith("[I]"))
            {
                currentBrush = Brushes.Blue;
                exists = true;
            }
            else if (text.StartsWith("[S]"))
            {
                currentBrush = Brushes.Green;
                exists = true;
            }
            else if (text.StartsWith("[N]"))
            {
                currentBrush = Brushes.Black;
                exists = true;
            }

            // Tagged lines skip their first 24 characters, which stay uncolored. A tagged line
            // shorter than 24 characters has its start held at EndOffset.
            ChangeLinePart(
                exists ? Math.Min(line.Offset + 24, line.EndOffset) : line.Offset,
                line.EndOffset,
                element =>
                {
                    element.TextRunProperties.SetForegroundBrush(currentBrush);
                });
        }

    }
}
