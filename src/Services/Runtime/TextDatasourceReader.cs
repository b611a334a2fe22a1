using System.Text.RegularExpressions;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Services.Runtime;

/// <summary>
/// Splits a text datasource's content into records: by blank lines ("Paragraph", the default), by
/// line ("Line") or as one record ("Full"). Blank records are dropped and the rest are trimmed and
/// numbered from 0.
/// </summary>
public static class TextDatasourceReader
{
    private static readonly Regex ParagraphBreakRegex = new(@"\n[ \t]*\n", RegexOptions.Compiled);

    public static List<TextRecord> ReadRecords(TextDatasourceInfo info)
    {
        string fieldName = string.IsNullOrWhiteSpace(info.FieldName) ? "content" : info.FieldName.Trim();
        string content = (info.Content ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        string[] parts;
        if (string.Equals(info.SplitMode, "Line", StringComparison.OrdinalIgnoreCase))
            parts = content.Split('\n');
        else if (string.Equals(info.SplitMode, "Full", StringComparison.OrdinalIgnoreCase))
            parts = [content];
        else
            parts = ParagraphBreakRegex.Split(content);

        return parts
            .Select(part => part.Trim())
            .Where(part => part.Length > 0)
            .Select((text, index) => new TextRecord(index, fieldName, text))
            .ToList();
    }

    public static Dictionary<string, object?> CreateRow(TextRecord record)
    {
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { [record.FieldName] = record.Text };
    }
}

public sealed class TextRecord
{
    public TextRecord(int index, string fieldName, string text)
    {
        Index = index;
        FieldName = fieldName;
        Text = text;
    }

    public int Index { get; }
    public string FieldName { get; }
    public string Text { get; }
}
