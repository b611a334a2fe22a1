// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.TextEditor: the text is shown and edited in a
// plain TextBox; line transformers are held but not drawn.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit;

public class TextEditor : Control
{
    private readonly TextBox _textBox = new()
    {
        AcceptsReturn = true,
        AcceptsTab = true,
        TextWrapping = TextWrapping.NoWrap,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        // A search match stays marked while the log search window has the focus.
        IsInactiveSelectionHighlightEnabled = true
    };

    public TextEditor()
    {
        // No template: the text box is the only visual child, measured and arranged by Control.
        OverridesDefaultStyle = true;
        Template = null;
        // Focus() reaches the text box through OnGotKeyboardFocus; Tab goes to the text box itself.
        IsTabStop = false;
        Document = new TextDocument();
        TextArea = new TextArea(_textBox);
        _textBox.SetBinding(BackgroundProperty, new Binding(nameof(Background)) { Source = this });
        _textBox.SetBinding(BorderBrushProperty, new Binding(nameof(BorderBrush)) { Source = this });
        _textBox.SetBinding(BorderThicknessProperty, new Binding(nameof(BorderThickness)) { Source = this });
        _textBox.SetBinding(PaddingProperty, new Binding(nameof(Padding)) { Source = this });
        _textBox.TextChanged += (_, _) => Document.Text = _textBox.Text;
        Document.TextChanged += (_, _) =>
        {
            if (!string.Equals(_textBox.Text, Document.Text, StringComparison.Ordinal))
                _textBox.Text = Document.Text;

            TextChanged?.Invoke(this, EventArgs.Empty);
        };
        AddVisualChild(_textBox);
    }

    public event EventHandler? TextChanged;

    public TextDocument Document { get; }

    public TextArea TextArea { get; }

    public string Text
    {
        get => Document.Text;
        set => Document.Text = value;
    }

    public bool IsReadOnly
    {
        get => _textBox.IsReadOnly;
        set => _textBox.IsReadOnly = value;
    }

    /// <summary>
    /// Held only: the text box draws no line numbers.
    /// </summary>
    public bool ShowLineNumbers { get; set; }

    public bool WordWrap
    {
        get => _textBox.TextWrapping != TextWrapping.NoWrap;
        set => _textBox.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
    }

    public ScrollBarVisibility HorizontalScrollBarVisibility
    {
        get => _textBox.HorizontalScrollBarVisibility;
        set => _textBox.HorizontalScrollBarVisibility = value;
    }

    public ScrollBarVisibility VerticalScrollBarVisibility
    {
        get => _textBox.VerticalScrollBarVisibility;
        set => _textBox.VerticalScrollBarVisibility = value;
    }

    public int SelectionStart => _textBox.SelectionStart;

    public int SelectionLength => _textBox.SelectionLength;

    public int CaretOffset => _textBox.CaretIndex;

    public void Select(int start, int length) => _textBox.Select(start, length);

    /// <summary>
    /// Scrolls the 1-based document line into view; the text box counts wrapped lines, so the
    /// line's first character is looked up after layout.
    /// </summary>
    public void ScrollToLine(int line)
    {
        var offset = Document.GetLineByNumber(Math.Clamp(line, 1, Document.LineCount)).Offset;
        _textBox.UpdateLayout();
        var index = _textBox.GetLineIndexFromCharacterIndex(offset);
        if (index >= 0)
            _textBox.ScrollToLine(index);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _textBox;

    protected override void OnGotKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this))
            _textBox.Focus();
    }
}
