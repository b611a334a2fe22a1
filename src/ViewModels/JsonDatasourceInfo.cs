using ObdeNix.AIBridge.Json;

namespace ObdeNix.AIBridge.ViewModels;

/// <summary>
/// Settings for one JSON or JSON Lines data source, kept like CsvDatasourceInfo: strings default to
/// empty, the record range to -1 (open), and Aggregation and Fields start as empty instances.
/// </summary>
public sealed class JsonDatasourceInfo
{
    public string Name { get; set; } = string.Empty;

    public string FileLocation { get; set; } = string.Empty;

    /// <summary>
    /// Dotted path to the array of records inside each file; empty means the root.
    /// </summary>
    public string RootPath { get; set; } = string.Empty;

    public bool FolderSync { get; set; }

    public int FolderLevel { get; set; } = 1;

    public string FolderPath { get; set; } = string.Empty;

    public bool MustHaveSameFilename { get; set; }

    public bool EnableFilterFilename { get; set; }

    public string FilterFilename { get; set; } = string.Empty;

    public string FilterQuery { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public bool OmitEmptyFieldsWithoutDescription { get; set; } = true;

    public DatasourceAggregationInfo Aggregation { get; set; } = new DatasourceAggregationInfo();

    public string Encoding { get; set; } = string.Empty;

    public string SortFileBy { get; set; } = string.Empty;

    public int StartRecordIndexFrom { get; set; } = -1;

    public int StartRecordIndexTo { get; set; } = -1;

    public List<JsonFieldInfo> Fields { get; set; } = new List<JsonFieldInfo>();
}
