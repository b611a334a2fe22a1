// Stands in for AvalonEdit's TextArea, Caret and TextView: the caret is the text box's caret (a
// selection stays when the caret is put at one of its ends), and the view holds its line
// transformers without drawing them.
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing
{
    public sealed class TextArea
    {
        internal TextArea(TextBox textBox)
        {
            Caret = new Caret(textBox);
        }

        public Caret Caret { get; }

        public TextView TextView { get; } = new();
    }

    public sealed class Caret
    {
        private readonly TextBox _textBox;

        internal Caret(TextBox textBox)
        {
            _textBox = textBox;
        }

        public int Offset
        {
            get => _textBox.CaretIndex;
            // As in AvalonEdit, the caret put at either end of the selection keeps the selection;
            // TextBox.CaretIndex would collapse it.
            set
            {
                if (value != _textBox.SelectionStart && value != _textBox.SelectionStart + _textBox.SelectionLength)
                    _textBox.CaretIndex = value;
            }
        }
    }
}

namespace ICSharpCode.AvalonEdit.Rendering
{
    public sealed class TextView
    {
        public IList<IVisualLineTransformer> LineTransformers { get; } = new List<IVisualLineTransformer>();
    }
}
