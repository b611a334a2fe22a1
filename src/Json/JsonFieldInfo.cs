namespace ObdeNix.AIBridge.Json;

/// <summary>
/// One field of a JSON data source as it is saved, like CsvFieldInfo.
/// </summary>
public sealed class JsonFieldInfo
{
    public bool IsSelected { get; set; }

    public string FieldName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string DefaultValue { get; set; } = string.Empty;

    public string DataType { get; set; } = string.Empty;
}
