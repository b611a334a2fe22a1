// Stands in for AvalonEdit's TextArea, Caret and TextView: the caret is the text box's caret, and
// the view holds its line transformers without drawing them.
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
            set => _textBox.CaretIndex = value;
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
