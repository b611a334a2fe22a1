/*
 * Settings that describe one Excel data source: the file or folder to read, the sheet and row
 * range, how files are filtered, sorted and decoded, an aggregation setting and the list of fields
 * to take. It holds no logic; every property is a settable value with a default.
 */
namespace ObdeNix.AIBridge.ViewModels;

public sealed class ExcelDatasourceInfo {
    public string Name { get; set; } = string.Empty;

    public string FileLocation { get; set; } = string.Empty;

    public string SheetName { get; set; } = string.Empty;

    /// <summary>
    /// The row bounds and column count start at -1 until they are set.
    /// </summary>
    public int StartRowIndexFrom { get; set; } = -1;
    public int StartRowIndexTo { get; set; } = -1;
    public int TotalColumns { get; set; } = -1;

    public bool FolderSync { get; set; }

    public int FolderLevel { get; set; } = 1;

    public string FolderPath { get; set; } = string.Empty;

    public string FilterFilename { get; set; } = string.Empty;

    public bool MustHaveSameFilename { get; set; }

    public bool EnableFilterFilename { get; set; }

    public string FilterQuery { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public bool OmitEmptyFieldsWithoutDescription { get; set; } = true;

    public string Encoding { get; set; } = string.Empty;

    public string SortFileBy { get; set; } = string.Empty;

    public bool NoHeader { get; set; }

    public DatasourceAggregationInfo Aggregation { get; set; } = new DatasourceAggregationInfo();

    public List<ExcelFieldInfo> Fields { get; set; } = [];
}
