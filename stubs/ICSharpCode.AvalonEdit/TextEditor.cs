// Stand-in for AvalonEdit, written from FTPit's callers only.
using System;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit
{
    /// <summary>A plain TextBox shows the text; on every change the TextView
    /// runs its line transformers over the document.</summary>
    public class TextEditor : ContentControl
    {
        private readonly TextBox _box = new TextBox
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        private readonly TextDocument _document = new TextDocument();

        public TextEditor()
        {
            TextArea = new TextArea(new TextView(_document));
            Content = _box;
            _box.TextChanged += (s, e) =>
            {
                _document.Text = _box.Text;
                TextArea.TextView.Redraw();
                IsModified = true;
                TextChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        public TextArea TextArea { get; }

        public string Text
        {
            get => _box.Text;
            set => _box.Text = value ?? "";
        }

        /// <summary>Set by every change; the caller clears it once saved.</summary>
        public bool IsModified { get; set; }

        public event EventHandler TextChanged;
    }

    public class TextArea
    {
        internal TextArea(TextView textView) { TextView = textView; }

        public TextView TextView { get; }
    }
}
