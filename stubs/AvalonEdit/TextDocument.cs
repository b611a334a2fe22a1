// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Document types: the text as one string, with
// lines found from its line breaks (\r\n, \n or \r).
namespace ICSharpCode.AvalonEdit.Document;

public interface ISegment
{
    int Offset { get; }

    int Length { get; }

    int EndOffset { get; }
}

public sealed class TextDocument
{
    private string _text = string.Empty;
    private List<int>? _lineStarts;

    public event EventHandler? TextChanged;

    /// <summary>
    /// No thread check is made here, unlike AvalonEdit, whose document throws when it is used from
    /// a thread other than the one that owns it.
    /// </summary>
    public string Text
    {
        get => _text;
        set
        {
            // Null becomes empty text in this stub, whereas AvalonEdit's TextDocument throws
            // ArgumentNullException for a null Text.
            value ??= string.Empty;
            if (string.Equals(_text, value, StringComparison.Ordinal))
                return;

            _text = value;
            _lineStarts = null;
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public int TextLength => _text.Length;

    public int LineCount => LineStarts.Count;

    public DocumentLine GetLineByNumber(int number)
    {
        if (number < 1 || number > LineCount)
            throw new ArgumentOutOfRangeException(nameof(number));

        return CreateLine(number - 1);
    }

    public DocumentLine GetLineByOffset(int offset)
    {
        if (offset < 0 || offset > _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset));

        var index = LineStarts.BinarySearch(offset);
        return CreateLine(index >= 0 ? index : ~index - 1);
    }

    public string GetText(ISegment segment) => _text.Substring(segment.Offset, segment.Length);

    private List<int> LineStarts => _lineStarts ??= FindLineStarts(_text);

    private DocumentLine CreateLine(int index)
    {
        var start = LineStarts[index];
        var end = _text.Length;
        if (index + 1 < LineStarts.Count)
        {
            // The line ends before its break, which is one or two characters long.
            end = LineStarts[index + 1] - 1;
            if (_text[end] == '\n' && end > start && _text[end - 1] == '\r')
                end--;
        }

        return new DocumentLine(index + 1, start, end - start);
    }

    private static List<int> FindLineStarts(string text)
    {
        var starts = new List<int> { 0 };
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                i++;

            if (text[i] == '\n' || text[i] == '\r')
                starts.Add(i + 1);
        }

        return starts;
    }
}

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
