// Stands in for AvalonEdit's line colouring types. A transformer run on a line's elements lets
// ColorizeLine set their foreground; the stand-in TextEditor never runs it, so nothing is drawn.
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public interface IVisualLineTransformer
{
    void Transform(ITextRunConstructionContext context, IList<VisualLineElement> elements);
}

public interface ITextRunConstructionContext
{
    TextDocument Document { get; }

    DocumentLine Line { get; }
}

/// <summary>
/// A run of one line's text; Offset and Length are document offsets.
/// </summary>
public sealed class VisualLineElement
{
    public VisualLineElement(int offset, int length)
    {
        Offset = offset;
        Length = length;
    }

    public int Offset { get; }

    public int Length { get; }

    public VisualLineElementTextRunProperties TextRunProperties { get; } = new();
}

public sealed class VisualLineElementTextRunProperties
{
    public Brush? ForegroundBrush { get; private set; }

    public void SetForegroundBrush(Brush brush) => ForegroundBrush = brush;
}

public abstract class DocumentColorizingTransformer : IVisualLineTransformer
{
    private IList<VisualLineElement> _elements = [];

    protected ITextRunConstructionContext CurrentContext { get; private set; } = null!;

    public void Transform(ITextRunConstructionContext context, IList<VisualLineElement> elements)
    {
        CurrentContext = context;
        _elements = elements;
        ColorizeLine(context.Line);
    }

    protected abstract void ColorizeLine(DocumentLine line);

    /// <summary>
    /// Applies the action to each element that overlaps [startOffset, endOffset); elements are not
    /// split.
    /// </summary>
    protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
    {
        foreach (var element in _elements.Where(e => e.Offset < endOffset && e.Offset + e.Length > startOffset))
            action(element);
    }
}
