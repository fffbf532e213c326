// Stand-in for AvalonEdit, written from FTPit's callers only.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering
{
    /// <summary>Draws nothing: it only runs the line transformers.</summary>
    public class TextView
    {
        private readonly TextDocument _document;

        internal TextView(TextDocument document) { _document = document; }

        public IList<DocumentColorizingTransformer> LineTransformers { get; } =
            new List<DocumentColorizingTransformer>();

        internal void Redraw()
        {
            foreach (var transformer in LineTransformers)
                foreach (var line in _document.Lines)
                    transformer.Colorize(_document, line);
        }
    }

    public class ColorizingContext
    {
        internal ColorizingContext(TextDocument document) { Document = document; }

        public TextDocument Document { get; }
    }

    public abstract class DocumentColorizingTransformer
    {
        protected ColorizingContext CurrentContext { get; private set; }

        protected abstract void ColorizeLine(DocumentLine line);

        /// <summary>Hands <paramref name="action"/> an element for the document
        /// range [startOffset, endOffset).</summary>
        protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
        {
            // This stub hands the action one element for the whole range and never checks the
            // offsets. AvalonEdit throws ArgumentOutOfRangeException when the offsets fall outside
            // the line being colorized, and may pass the action several elements.
            action(new VisualLineElement(startOffset, endOffset - startOffset));
        }

        internal void Colorize(TextDocument document, DocumentLine line)
        {
            CurrentContext = new ColorizingContext(document);
            try { ColorizeLine(line); }
            finally { CurrentContext = null; }
        }
    }

    public class VisualLineElement
    {
        internal VisualLineElement(int offset, int length)
        {
            Offset = offset;
            Length = length;
        }

        public int Offset { get; }
        public int Length { get; }
        public VisualLineElementTextRunProperties TextRunProperties { get; } =
            new VisualLineElementTextRunProperties();
    }

    /// <summary>Only records the brushes it is given.</summary>
    public class VisualLineElementTextRunProperties
    {
        public Brush ForegroundBrush { get; private set; }
        public Brush BackgroundBrush { get; private set; }

        public void SetForegroundBrush(Brush brush) => ForegroundBrush = brush;
        public void SetBackgroundBrush(Brush brush) => BackgroundBrush = brush;
    }
}
