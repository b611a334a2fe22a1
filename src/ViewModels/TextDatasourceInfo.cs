namespace ObdeNix.AIBridge.ViewModels;

/// <summary>
/// Settings for one plain text data source: Content is split into records by SplitMode
/// (Paragraph, Line or Full) and each record is one field named FieldName ("content" when blank).
/// </summary>
public sealed class TextDatasourceInfo
{
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    public string SplitMode { get; set; } = "Paragraph";

    public string FieldName { get; set; } = string.Empty;
}
