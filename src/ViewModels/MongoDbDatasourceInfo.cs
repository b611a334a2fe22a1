namespace ObdeNix.AIBridge.ViewModels;

/// <summary>
/// Settings for one MongoDB data source. ConnectionString may hold [username] and [password]
/// placeholders that Username and Password fill; FilterQuery is a find filter or an aggregation
/// pipeline; ModifierKey names the dotted field that tells which documents changed.
/// </summary>
public sealed class MongoDbDatasourceInfo
{
    public string Name { get; set; } = string.Empty;

    public string ConnectionString { get; set; } = string.Empty;

    public string DatabaseName { get; set; } = string.Empty;

    public string CollectionName { get; set; } = string.Empty;

    public string? Username { get; set; }

    public string? Password { get; set; }

    public string Description { get; set; } = string.Empty;

    public string FilterQuery { get; set; } = string.Empty;

    public bool OmitEmptyFieldsWithoutDescription { get; set; } = true;

    public bool EnableAutoSync { get; set; }

    public string SyncIntervalMinutes { get; set; } = string.Empty;

    public string ModifierKey { get; set; } = string.Empty;

    public DatasourceAggregationInfo Aggregation { get; set; } = new DatasourceAggregationInfo();

    public List<MongoDbFieldInfo> Fields { get; set; } = new List<MongoDbFieldInfo>();
}

/// <summary>
/// One field of a MongoDB data source as it is saved, like CsvFieldInfo.
/// </summary>
public sealed class MongoDbFieldInfo
{
    public bool IsSelected { get; set; }

    public string FieldName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string DefaultValue { get; set; } = string.Empty;

    public string DataType { get; set; } = string.Empty;
}
