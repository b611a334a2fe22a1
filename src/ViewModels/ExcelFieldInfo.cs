/*
 * Plain data for one field of an Excel data source: its name, description, default value, data
 * type and selection flag.
 */
namespace ObdeNix.AIBridge.ViewModels;

public sealed class ExcelFieldInfo {
    public bool IsSelected { get; set; }

    public string FieldName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string DefaultValue { get; set; } = string.Empty;

    public string DataType { get; set; } = string.Empty;
}
