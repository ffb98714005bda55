// Stand-in for AvalonEdit's rendering hooks (ICSharpCode.AvalonEdit.Rendering), which no NuGet
// source here serves. The editor here is a plain text box drawn in one colour, so line
// transformers are kept and can be called, but nothing applies them when the text is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering
{
    public interface IVisualLineTransformer
    {
    }

    public interface ITextRunConstructionContext
    {
        TextDocument Document { get; }
    }

    public class TextView
    {
        public IList<IVisualLineTransformer> LineTransformers { get; } = new ObservableCollection<IVisualLineTransformer>();
    }

    public class VisualLineElementTextRunProperties
    {
        public Brush ForegroundBrush { get; private set; }

        public void SetForegroundBrush(Brush foregroundBrush)
        {
            ForegroundBrush = foregroundBrush;
        }
    }

    public class VisualLineElement
    {
        public VisualLineElementTextRunProperties TextRunProperties { get; } = new VisualLineElementTextRunProperties();
    }

    public abstract class DocumentColorizingTransformer : IVisualLineTransformer
    {
        protected ITextRunConstructionContext CurrentContext { get; private set; }

        protected abstract void ColorizeLine(DocumentLine line);

        /// <summary>
        /// Hands the run from startOffset to endOffset to action, which sets its properties.
        /// </summary>
        protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
        {
            action(new VisualLineElement());
        }
    }
}
