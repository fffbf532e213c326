// Stand-in for AvalonEdit, written from FTPit's callers only.
using System.Collections.Generic;

namespace ICSharpCode.AvalonEdit.Document
{
    public class TextDocument
    {
        private string _text = "";

        public string Text
        {
            get => _text;
            // A null value becomes an empty text in this stub, unlike AvalonEdit, which throws
            // ArgumentNullException.
            set { _text = value ?? ""; Lines = SplitLines(_text); }
        }

        public IReadOnlyList<DocumentLine> Lines { get; private set; } = SplitLines("");

        public string GetText(DocumentLine line) => _text.Substring(line.Offset, line.Length);

        // Lines end at \r\n, \n or \r; the delimiter is not part of the line.
        private static List<DocumentLine> SplitLines(string text)
        {
            var lines = new List<DocumentLine>();
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\r' && text[i] != '\n') continue;
                lines.Add(new DocumentLine(start, i - start));
                if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                start = i + 1;
            }
            lines.Add(new DocumentLine(start, text.Length - start));
            return lines;
        }
    }

    public class DocumentLine
    {
        internal DocumentLine(int offset, int length)
        {
            Offset = offset;
            Length = length;
        }

        public int Offset { get; }
        public int Length { get; }
    }
}
