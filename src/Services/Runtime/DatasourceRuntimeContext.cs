namespace ObdeNix.AIBridge.Services.Runtime;

/// <summary>
/// What one datasource gives a prompt run: its fields, the rows chosen for the AI and their
/// counts. Error is null or blank on success. Strings and lists are never null.
/// </summary>
public sealed class DatasourceRuntimeContext
{
    public string Type { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Source { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string FilterQuery { get; set; } = string.Empty;

    public string RetrievalQuery { get; set; } = string.Empty;

    public bool OmitEmptyFieldsWithoutDescription { get; set; }

    public List<FieldRuntimeContext> Fields { get; set; } = new List<FieldRuntimeContext>();

    public List<Dictionary<string, object?>> SampleRows { get; set; } = new List<Dictionary<string, object?>>();

    public int CandidateRowCount { get; set; }

    public int TotalRowCount { get; set; }

    public int SelectedRowCount { get; set; }

    public string? Error { get; set; }
}

/// <summary>
/// One selected field of a datasource, with its request parameters already filled in.
/// </summary>
public sealed class FieldRuntimeContext
{
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string DataType { get; set; } = string.Empty;

    public string DefaultValue { get; set; } = string.Empty;
}
