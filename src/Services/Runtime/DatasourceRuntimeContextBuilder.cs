/*
 * Turns each enabled datasource of a prompt into a DatasourceRuntimeContext that holds field
 * definitions, counts and the rows finally chosen for the prompt. BuildAsync walks the datasources
 * in order, times and logs each one, and dispatches on the type string to a MongoDB, CSV, Excel,
 * JSON or Text builder. The MongoDB, CSV, Excel and JSON builders create a base context with
 * template-substituted filter and default values, gather rows that pass the filter up to the
 * request's candidate limit, and then call ApplyKeywordRetrieval. ApplyKeywordRetrieval records
 * the counts and replaces SampleRows with the selected rows. File-based types read either one file
 * or a sorted folder search, and cell text passes through TrimValue.
 */
using System.Text;
using ExcelDataReader;
using MongoDB.Bson;
using MongoDB.Driver;
using nietras.SeparatedValues;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Services.Runtime;

public sealed class DatasourceRuntimeContextBuilder
{
    /// <summary>
    /// Upper bound on the characters kept from any single cell value, enforced in TrimValue.
    /// </summary>
    private const int MaxCellLength = 300;
    /// <summary>
    /// Created on the first read of Instance and then reused for every later request.
    /// </summary>
    private static DatasourceRuntimeContextBuilder? _instance;
    /// <summary>
    /// The collaborating services are taken from their own Instance properties once, when this
    /// builder is constructed.
    /// </summary>
    private readonly RuntimeTemplateService _templateService = RuntimeTemplateService.Instance;
    private readonly KeywordRetrievalService _keywordRetrievalService = KeywordRetrievalService.Instance;
    private readonly MongoDbRuntimeQueryService _mongoQueryService = MongoDbRuntimeQueryService.Instance;
    private readonly PromptRuntimeLogService _logService = PromptRuntimeLogService.Instance;

    private DatasourceRuntimeContextBuilder()
    {
    }

    public static DatasourceRuntimeContextBuilder Instance
    {
        get { return _instance ??= new DatasourceRuntimeContextBuilder(); }
    }

    /// <summary>
    /// Returns one context per enabled datasource. Failures are reported through each context's
    /// Error text, and the method does not throw for them.
    /// </summary>
    public async Task<IReadOnlyList<DatasourceRuntimeContext>> BuildAsync(PromptInfo prompt, RuntimeRequestData requestData, CancellationToken cancellationToken)
    {
        var contexts = new List<DatasourceRuntimeContext>();
        // Parsed once per request, so the candidate limit, top-row count and retrieval switch are
        // the same for every datasource in this call.
        RetrievalRuntimeOptions retrievalOptions = RetrievalRuntimeOptions.FromRequest(requestData);
        foreach (PromptDataSourceInfo datasource in prompt.DataSources.Where((item) => item.IsEnabled))
        {
            // The completion message factory below closes over this variable, so the Candidates
            // and Selected figures it logs come from whatever context is assigned here by the time
            // the timer finishes; before that they read 0.
            DatasourceRuntimeContext? completedContext = null;
            var timer = new RuntimeStepTimer(
                (message) => _logService.Log(prompt, message),
                LocalizationService.Format("RuntimeDatasourceLoadingStarted", "Loading datasource. RequestId={0}; Name={1}; Type={2}.", requestData.RequestId, datasource.Name, datasource.Type),
                (elapsedMilliseconds) => LocalizationService.Format("RuntimeDatasourceLoadingCompleted", "Datasource loaded. RequestId={0}; Name={1}; Type={2}; Duration={3} ms; Candidates={4}; Selected={5}.", requestData.RequestId, datasource.Name, datasource.Type, elapsedMilliseconds, completedContext?.CandidateRowCount ?? 0, completedContext?.SelectedRowCount ?? 0));
            // BuildDatasourceAsync catches its own exceptions, except a cancelled request, and
            // returns a context carrying Error. One failing datasource therefore never stops the
            // loop, and every enabled datasource yields exactly one context, in configuration order.
            DatasourceRuntimeContext context = await BuildDatasourceAsync(datasource, requestData, retrievalOptions, cancellationToken);
            // Assigned before Complete or Fail runs, so the logged counts reflect this datasource
            // and not the 0 fallback.
            completedContext = context;
            contexts.Add(context);
            // Any non-blank Error counts as a failure, including one set inside a builder such as
            // the MongoDB missing-settings check, and the context is still added to the result.
            if (string.IsNullOrWhiteSpace(context.Error))
            {
                timer.Complete();
            }
            else
            {
                timer.Fail((elapsedMilliseconds) => LocalizationService.Format("RuntimeDatasourceLoadingFailed", "Datasource loading failed. RequestId={0}; Name={1}; Type={2}; Duration={3} ms; Error={4}.", requestData.RequestId, datasource.Name, datasource.Type, elapsedMilliseconds, context.Error));
            }
        }
        return contexts;
    }

    /// <summary>
    /// Type names are compared case-insensitively, so "csv" and "CSV" both reach the CSV builder.
    /// Settings that convert to null produce an error context without any I/O.
    /// </summary>
    private async Task<DatasourceRuntimeContext> BuildDatasourceAsync(PromptDataSourceInfo datasource, RuntimeRequestData requestData, RetrievalRuntimeOptions retrievalOptions, CancellationToken cancellationToken)
    {
        try
        {
            if (string.Equals(datasource.Type, "MongoDB", StringComparison.OrdinalIgnoreCase))
            {
                var info = datasource.Settings.ToObject<MongoDbDatasourceInfo>();
                return info == null ? CreateInvalidContext(datasource, "MongoDB datasource settings are invalid.") : await BuildMongoDbContextAsync(datasource, info, requestData, retrievalOptions, cancellationToken);
            }
            if (string.Equals(datasource.Type, "CSV", StringComparison.OrdinalIgnoreCase))
            {
                var info = datasource.Settings.ToObject<CsvDatasourceInfo>();
                return info == null ? CreateInvalidContext(datasource, "CSV datasource settings are invalid.") : BuildCsvContext(datasource, info, requestData, retrievalOptions);
            }
            if (string.Equals(datasource.Type, "Excel", StringComparison.OrdinalIgnoreCase))
            {
                var info = datasource.Settings.ToObject<ExcelDatasourceInfo>();
                return info == null ? CreateInvalidContext(datasource, "Excel datasource settings are invalid.") : BuildExcelContext(datasource, info, requestData, retrievalOptions);
            }
            if (string.Equals(datasource.Type, "JSON", StringComparison.OrdinalIgnoreCase))
            {
                var info = datasource.Settings.ToObject<JsonDatasourceInfo>();
                return info == null ? CreateInvalidContext(datasource, "JSON datasource settings are invalid.") : BuildJsonContext(datasource, info, requestData, retrievalOptions);
            }
            if (string.Equals(datasource.Type, "Text", StringComparison.OrdinalIgnoreCase))
            {
                var info = datasource.Settings.ToObject<TextDatasourceInfo>();
                return info == null ? CreateInvalidContext(datasource, "Text datasource settings are invalid.") : BuildTextContext(datasource, info, requestData, retrievalOptions);
            }
            // An unknown type is not an exception; it yields an error context with the type name
            // in the message.
            return CreateInvalidContext(datasource, $"Datasource type '{datasource.Type}' is not supported yet.");
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Every exception from settings conversion, file access or the query becomes the
            // context's Error text rather than propagating to the caller; a cancelled request is
            // passed up.
            return CreateInvalidContext(datasource, ex.Message);
        }
    }

    /// <summary>
    /// The context is built before the settings check, so an error context from here still carries
    /// the selected fields and the substituted filter query.
    /// </summary>
    private async Task<DatasourceRuntimeContext> BuildMongoDbContextAsync(PromptDataSourceInfo datasource, MongoDbDatasourceInfo info, RuntimeRequestData requestData, RetrievalRuntimeOptions retrievalOptions, CancellationToken cancellationToken)
    {
        // FilterQuery and each field's DefaultValue go through the template service with the
        // request parameters, so both can depend on values supplied per request.
        DatasourceRuntimeContext context = CreateBaseContext(datasource, info.Description, _templateService.Replace(info.FilterQuery, requestData.Parameters), info.OmitEmptyFieldsWithoutDescription,
            info.Fields.Where((field) => field.IsSelected).Select((field) => new FieldRuntimeContext { Name = field.FieldName, Description = field.Description, DataType = field.DataType, DefaultValue = _templateService.Replace(field.DefaultValue, requestData.Parameters) }));
        if (string.IsNullOrWhiteSpace(info.ConnectionString) || string.IsNullOrWhiteSpace(info.DatabaseName) || string.IsNullOrWhiteSpace(info.CollectionName))
        {
            context.Error = "MongoDB connection string, database name and collection name are required.";
            return context;
        }
        // The [username] and [password] placeholders are replaced case-insensitively with
        // URI-escaped values. For example, a username of a@b becomes a%40b, which keeps the
        // connection string parseable. A null credential becomes an empty string.
        string connectionString = info.ConnectionString.Replace("[username]", Uri.EscapeDataString(info.Username ?? string.Empty), StringComparison.OrdinalIgnoreCase).Replace("[password]", Uri.EscapeDataString(info.Password ?? string.Empty), StringComparison.OrdinalIgnoreCase);
        IMongoCollection<BsonDocument> collection = new MongoClient(connectionString).GetDatabase(info.DatabaseName).GetCollection<BsonDocument>(info.CollectionName);
        // The query service receives the substituted filter and the candidate limit, and each
        // returned document is reduced to the selected fields only.
        List<Dictionary<string, object?>> rows = (await _mongoQueryService.ReadDocumentsAsync(collection, context.FilterQuery, retrievalOptions.MaxCandidateRows, cancellationToken)).Select((document) => CreateMongoRow(document, context.Fields)).ToList();
        ApplyKeywordRetrieval(context, rows, requestData, retrievalOptions);
        return context;
    }

    /// <summary>
    /// Keys are the configured field names, compared case-insensitively. A missing path or a BSON
    /// null takes the field's default value, and any other value is converted to text and trimmed.
    /// </summary>
    private static Dictionary<string, object?> CreateMongoRow(BsonDocument document, IReadOnlyList<FieldRuntimeContext> fields)
    {
        var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (FieldRuntimeContext field in fields)
        {
            BsonValue? value = GetBsonValue(document, field.Name);
            row[field.Name] = value == null || value.IsBsonNull ? field.DefaultValue : TrimValue(value.ToString() ?? string.Empty);
        }
        return row;
    }

    /// <summary>
    /// Walks a dotted path through nested documents. For example, "address.city" reads the city
    /// member of the address sub-document. If any step is not a document, such as an array or a
    /// scalar, the result is null, which the caller treats as missing. Empty segments are dropped,
    /// so "a..b" behaves like "a.b".
    /// </summary>
    private static BsonValue? GetBsonValue(BsonDocument document, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName)) return null;
        BsonValue current = document;
        foreach (string segment in fieldName.Split('.', StringSplitOptions.RemoveEmptyEntries))
            if (!current.IsBsonDocument || !current.AsBsonDocument.TryGetValue(segment, out current!)) return null;
        return current;
    }

    /// <summary>
    /// context.SampleRows collects candidate rows across files here. Reading stops at the first
    /// file that brings the count to the candidate limit, and ApplyKeywordRetrieval then swaps
    /// SampleRows for the selected subset.
    /// </summary>
    private DatasourceRuntimeContext BuildCsvContext(PromptDataSourceInfo datasource, CsvDatasourceInfo info, RuntimeRequestData requestData, RetrievalRuntimeOptions retrievalOptions)
    {
        DatasourceRuntimeContext context = CreateBaseContext(datasource, info.Description, _templateService.Replace(info.FilterQuery, requestData.Parameters), info.OmitEmptyFieldsWithoutDescription,
            info.Fields.Where((field)=>field.IsSelected).Select((field)=>new FieldRuntimeContext { Name = field.FieldName, Description = field.Description, DataType = field.DataType, DefaultValue = _templateService.Replace(field.DefaultValue, requestData.Parameters) }));
        foreach (string file in GetCsvTargetFiles(info))
        {
            ReadCsvRows(file, info, context, retrievalOptions.MaxCandidateRows);
            if (context.SampleRows.Count >= retrievalOptions.MaxCandidateRows) break;
        }
        ApplyKeywordRetrieval(context, context.SampleRows, requestData, retrievalOptions);
        return context;
    }

    /// <summary>
    /// Appends matching rows from one file to context.SampleRows until the shared count reaches
    /// maxCandidateRows, so the limit spans all files of the datasource.
    /// </summary>
    private static void ReadCsvRows(string file, CsvDatasourceInfo info, DatasourceRuntimeContext context, int maxCandidateRows)
    {
        // In these two modes each raw line becomes a row with a single "content" key. Configured
        // fields, the header setting and the row range are not used in this mode, and the key
        // lookup here is case-sensitive.
        if (string.Equals(info.Delimiter, "Full", StringComparison.OrdinalIgnoreCase) || string.Equals(info.Delimiter, "Byte size", StringComparison.OrdinalIgnoreCase))
        {
            foreach (string line in File.ReadLines(file, GetCsvEncoding(info)))
            {
                var row = new Dictionary<string, object?> { ["content"] = TrimValue(line) };
                if (RuntimeRowFilterService.Instance.Matches(row, context.FilterQuery))
                {
                    context.SampleRows.Add(row);
                    if (context.SampleRows.Count >= maxCandidateRows) break;
                }
            }
            return;
        }
        // The final argument lets a byte order mark in the file override the configured encoding.
        using var stream = new StreamReader(file, GetCsvEncoding(info), true);
        // Unescape removes CSV quoting, Trim strips whitespace around values, and
        // DisableColCountCheck accepts rows whose column count differs from the first row. When
        // HasHeader is true the header line is not enumerated, so rowIndex 0 is the first data
        // row.
        SepReaderOptions options = GetSep(info.Delimiter).Reader((o) => o with { HasHeader = !info.NoHeader, Unescape = true, Trim = SepTrim.All, DisableColCountCheck = true });
        using SepReader reader = options.From(stream);
        int rowIndex = 0;
        foreach (SepReader.Row row in reader)
        {
            if (!IsRowInRange(rowIndex, info.StartRowIndexFrom, info.StartRowIndexTo)) { rowIndex++; continue; }
            var dictionary = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            // Columns map to fields by position and not by header name. With fields Id, Name,
            // Price and a row of two columns, Price gets the empty string and therefore its
            // default value.
            for (int index = 0; index < context.Fields.Count; index++)
            {
                FieldRuntimeContext field = context.Fields[index];
                string value = index < row.ColCount ? row[index].ToString() : string.Empty;
                dictionary[field.Name] = string.IsNullOrWhiteSpace(value) ? field.DefaultValue : TrimValue(value);
            }
            if (RuntimeRowFilterService.Instance.Matches(dictionary, context.FilterQuery))
            {
                context.SampleRows.Add(dictionary);
            }
            // Rows rejected by the filter still advance rowIndex, so the configured range refers
            // to positions in the file and not to matching rows.
            rowIndex++;
            if (context.SampleRows.Count >= maxCandidateRows) return;
        }
    }

    /// <summary>
    /// Follows the same multi-file accumulate-then-select flow as the CSV builder.
    /// </summary>
    private DatasourceRuntimeContext BuildExcelContext(PromptDataSourceInfo datasource, ExcelDatasourceInfo info, RuntimeRequestData requestData, RetrievalRuntimeOptions retrievalOptions)
    {
        DatasourceRuntimeContext context = CreateBaseContext(datasource, info.Description, _templateService.Replace(info.FilterQuery, requestData.Parameters), info.OmitEmptyFieldsWithoutDescription,
            info.Fields.Where((field)=>field.IsSelected).Select((field)=>new FieldRuntimeContext { Name = field.FieldName, Description = field.Description, DataType = field.DataType, DefaultValue = _templateService.Replace(field.DefaultValue, requestData.Parameters) }));
        foreach (string file in GetExcelTargetFiles(info))
        {
            ReadExcelRows(file, info, context, retrievalOptions.MaxCandidateRows);
            if (context.SampleRows.Count >= retrievalOptions.MaxCandidateRows) break;
        }
        ApplyKeywordRetrieval(context, context.SampleRows, requestData, retrievalOptions);
        return context;
    }

    /// <summary>
    /// Registers the code-pages provider before the reader is created, since legacy workbooks can
    /// need code pages that are unavailable by default. ReadWrite sharing lets the file be opened
    /// while another process has it open for writing.
    /// </summary>
    private static void ReadExcelRows(string file, ExcelDatasourceInfo info, DatasourceRuntimeContext context, int maxCandidateRows)
    {
        EnsureEncodingProvider();
        using FileStream stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream, new ExcelReaderConfiguration { FallbackEncoding = GetExcelEncoding(info) });
        // Iterates over worksheets. Without a SheetName every sheet is read and rows append across
        // sheets, and continue jumps to NextResult so a non-matching sheet is skipped.
        do
        {
            if (!string.IsNullOrWhiteSpace(info.SheetName) && !string.Equals(reader.Name, info.SheetName, StringComparison.OrdinalIgnoreCase)) continue;
            int rowIndex = 0;
            // With a header, the first physical row is consumed here and rowIndex starts at 1.
            if (!info.NoHeader && reader.Read()) rowIndex++;
            while (reader.Read())
            {
                // Converts the physical row to a data-row index that ignores the header. For
                // example, with a header, physical row 1 becomes data row 0, which matches the
                // numbering used for CSV.
                int dataRowIndex = rowIndex - (info.NoHeader ? 0 : 1);
                if (!IsRowInRange(dataRowIndex, info.StartRowIndexFrom, info.StartRowIndexTo)) { rowIndex++; continue; }
                // Null cells become empty strings, which CreateIndexedRow then replaces with the
                // field's default value.
                var dictionary = CreateIndexedRow(reader.FieldCount, (index) => reader.GetValue(index)?.ToString() ?? string.Empty, context.Fields);
                if (RuntimeRowFilterService.Instance.Matches(dictionary, context.FilterQuery))
                {
                    context.SampleRows.Add(dictionary);
                }
                rowIndex++;
                if (context.SampleRows.Count >= maxCandidateRows) return;
            }
        } while (reader.NextResult());
    }

    private DatasourceRuntimeContext BuildJsonContext(PromptDataSourceInfo datasource, JsonDatasourceInfo info, RuntimeRequestData requestData, RetrievalRuntimeOptions retrievalOptions)
    {
        DatasourceRuntimeContext context = CreateBaseContext(datasource, info.Description, _templateService.Replace(info.FilterQuery, requestData.Parameters), info.OmitEmptyFieldsWithoutDescription,
            info.Fields.Where((field)=>field.IsSelected).Select((field)=>new FieldRuntimeContext { Name = field.FieldName, Description = field.Description, DataType = field.DataType, DefaultValue = _templateService.Replace(field.DefaultValue, requestData.Parameters) }));
        foreach (string file in GetJsonTargetFiles(info))
        {
            ReadJsonRows(file, info, context, retrievalOptions.MaxCandidateRows);
            if (context.SampleRows.Count >= retrievalOptions.MaxCandidateRows) break;
        }
        ApplyKeywordRetrieval(context, context.SampleRows, requestData, retrievalOptions);
        return context;
    }

    /// <summary>
    /// The record index range and root path are handed to JsonDatasourceReader instead of being
    /// checked here, and only the candidate limit and the filter are applied in this loop.
    /// </summary>
    private static void ReadJsonRows(string file, JsonDatasourceInfo info, DatasourceRuntimeContext context, int maxCandidateRows)
    {
        var fields = context.Fields.Select((field)=>new JsonFieldSelection(field.Name, field.DefaultValue)).ToList();
        foreach (JsonRecord record in JsonDatasourceReader.ReadRecords(file, info.RootPath, JsonDatasourceReader.GetEncoding(info.Encoding), info.StartRecordIndexFrom, info.StartRecordIndexTo))
        {
            Dictionary<string, object?> dictionary = JsonDatasourceReader.CreateRow(record.Token, fields);
            if (RuntimeRowFilterService.Instance.Matches(dictionary, context.FilterQuery))
            {
                context.SampleRows.Add(dictionary);
            }
            if (context.SampleRows.Count >= maxCandidateRows) return;
        }
    }

    /// <summary>
    /// Builds rows from every record TextDatasourceReader returns. No filter query and no
    /// MaxCandidateRows cap are applied in this method before retrieval.
    /// </summary>
    private void BuildTextRows(TextDatasourceInfo info, DatasourceRuntimeContext context, RuntimeRequestData requestData, RetrievalRuntimeOptions retrievalOptions)
    {
        List<Dictionary<string, object?>> rows = TextDatasourceReader.ReadRecords(info).Select(TextDatasourceReader.CreateRow).ToList();
        ApplyKeywordRetrieval(context, rows, requestData, retrievalOptions);
    }

    private DatasourceRuntimeContext BuildTextContext(PromptDataSourceInfo datasource, TextDatasourceInfo info, RuntimeRequestData requestData, RetrievalRuntimeOptions retrievalOptions)
    {
        // A blank configured field name falls back to "content". A non-blank name is trimmed.
        string fieldName = string.IsNullOrWhiteSpace(info.FieldName) ? "content" : info.FieldName.Trim();
        var fields = new[] { new FieldRuntimeContext { Name = fieldName, Description = "Text content", DataType = "Text", DefaultValue = string.Empty } };
        // The filter is empty and empty-field omission is forced on for text sources.
        DatasourceRuntimeContext context = CreateBaseContext(datasource, info.Description, string.Empty, true, fields);
        BuildTextRows(info, context, requestData, retrievalOptions);
        return context;
    }

    /// <summary>
    /// Maps columns to fields by position through getValue, which is called only for indexes below
    /// columnCount. Blank or whitespace-only text takes the field's default value, and every other
    /// value is trimmed and capped.
    /// </summary>
    private static Dictionary<string, object?> CreateIndexedRow(int columnCount, Func<int, string> getValue, IReadOnlyList<FieldRuntimeContext> fields)
    {
        var dictionary = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < fields.Count; index++)
        {
            FieldRuntimeContext field = fields[index];
            string value = index < columnCount ? getValue(index) : string.Empty;
            dictionary[field.Name] = string.IsNullOrWhiteSpace(value) ? field.DefaultValue : TrimValue(value);
        }
        return dictionary;
    }

    /// <summary>
    /// With folder sync off, a missing file yields no files and so a context with zero rows and no
    /// Error. With it on, both .csv and .txt files qualify.
    /// </summary>
    private static string[] GetCsvTargetFiles(CsvDatasourceInfo info)
    {
        if (!info.FolderSync) return File.Exists(info.FileLocation) ? new[] { info.FileLocation } : Array.Empty<string>();
        return GetFolderFiles(info.FolderPath, info.FolderLevel, info.FileLocation, info.MustHaveSameFilename, info.EnableFilterFilename ? info.FilterFilename : string.Empty,
            (file) => string.Equals(Path.GetExtension(file), ".csv", StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetExtension(file), ".txt", StringComparison.OrdinalIgnoreCase));
    }

    private static string[] GetExcelTargetFiles(ExcelDatasourceInfo info)
    {
        if (!info.FolderSync) return File.Exists(info.FileLocation) ? new[] { info.FileLocation } : Array.Empty<string>();
        return GetFolderFiles(info.FolderPath, info.FolderLevel, info.FileLocation, info.MustHaveSameFilename, info.EnableFilterFilename ? info.FilterFilename : string.Empty, IsExcelFile);
    }

    private static string[] GetJsonTargetFiles(JsonDatasourceInfo info)
    {
        if (!info.FolderSync) return File.Exists(info.FileLocation) ? new[] { info.FileLocation } : Array.Empty<string>();
        return GetFolderFiles(info.FolderPath, info.FolderLevel, info.FileLocation, info.MustHaveSameFilename, info.EnableFilterFilename ? info.FilterFilename : string.Empty, JsonDatasourceReader.IsJsonFile);
    }

    /// <summary>
    /// Returns paths ordered case-insensitively, so rows are read in the same order on every run.
    /// </summary>
    private static string[] GetFolderFiles(string folderPath, int folderLevel, string fileLocation, bool mustHaveSameFilename, string filterPattern, Func<string, bool> extensionFilter)
    {
        // An explicit folder wins. Otherwise the folder is derived from the configured file's
        // location and the folder level.
        string baseFolder = string.IsNullOrWhiteSpace(folderPath) ? GetFolderPath(fileLocation, folderLevel) : folderPath;
        if (string.IsNullOrWhiteSpace(baseFolder) || !Directory.Exists(baseFolder)) return Array.Empty<string>();
        string pattern = string.IsNullOrWhiteSpace(filterPattern) ? "*.*" : filterPattern;
        // Subfolders are always searched at every depth. The name patterns, separated by ';' as in
        // the dialogs, narrow the search, and the extension check still applies to whatever they match.
        IEnumerable<string> files = pattern.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).SelectMany((item) => Directory.GetFiles(baseFolder, item, SearchOption.AllDirectories)).Distinct(StringComparer.OrdinalIgnoreCase).Where(extensionFilter);
        // Keeps only files in any subfolder that share the configured file's name. For example,
        // with a configured file of sales.csv, every sales.csv under the base folder is kept.
        if (mustHaveSameFilename)
        {
            string fileName = Path.GetFileName(fileLocation);
            files = files.Where((file) => string.Equals(Path.GetFileName(file), fileName, StringComparison.OrdinalIgnoreCase));
        }
        return files.OrderBy((file) => file, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Level 1, or any lower value, is the file's own directory, and each further level moves one
    /// parent up. For example, for /data/region/east/sales.csv, level 1 gives /data/region/east and
    /// level 3 gives /data. Reaching the root stops the climb early, and a bare file name yields an
    /// empty path.
    /// </summary>
    private static string GetFolderPath(string fileLocation, int folderLevel)
    {
        string current = Path.GetDirectoryName(fileLocation) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(current)) return string.Empty;
        int levels = Math.Max(1, folderLevel);
        for (int level = 2; level <= levels; level++)
        {
            DirectoryInfo? parent = Directory.GetParent(current);
            if (parent == null) break;
            current = parent.FullName;
        }
        return current;
    }

    private static bool IsExcelFile(string file)
    {
        string extension = Path.GetExtension(file);
        return string.Equals(extension, ".xlsx", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".xls", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".xlsm", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both bounds are inclusive, and a negative bound disables that side. For example, from 2 and
    /// to 4 accepts indexes 2, 3 and 4, while -1 and -1 accepts every row.
    /// </summary>
    private static bool IsRowInRange(int rowIndex, int from, int to)
    {
        if (from >= 0 && rowIndex < from) return false;
        if (to >= 0 && rowIndex > to) return false;
        return true;
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Any value other than "Tab", ";" or "|" falls back to a
    /// comma.
    /// </summary>
    private static Sep GetSep(string delimiter)
    {
        switch (delimiter)
        {
            case "Tab": return Sep.New('\t');
            case ";": return Sep.New(';');
            case "|": return Sep.New('|');
            default: return Sep.New(',');
        }
    }

    /// <summary>
    /// Shift-JIS needs the registered code-pages provider. "UTF-16" maps to little-endian UTF-16,
    /// and any other or empty value maps to UTF-8.
    /// </summary>
    private static Encoding GetCsvEncoding(CsvDatasourceInfo info)
    {
        EnsureEncodingProvider();
        switch (info.Encoding)
        {
            case "Shift-JIS": return Encoding.GetEncoding("shift_jis");
            case "UTF-16": return Encoding.Unicode;
            case "ASCII": return Encoding.ASCII;
            default: return Encoding.UTF8;
        }
    }

    private static Encoding GetExcelEncoding(ExcelDatasourceInfo info)
    {
        EnsureEncodingProvider();
        switch (info.Encoding)
        {
            case "Shift-JIS": return Encoding.GetEncoding("shift_jis");
            case "UTF-16": return Encoding.Unicode;
            case "ASCII": return Encoding.ASCII;
            default: return Encoding.UTF8;
        }
    }

    /// <summary>
    /// A blank datasource-specific description falls back to the general datasource description.
    /// </summary>
    private static DatasourceRuntimeContext CreateBaseContext(PromptDataSourceInfo datasource, string description, string filterQuery, bool omitEmptyFieldsWithoutDescription, IEnumerable<FieldRuntimeContext> fields)
    {
        return new DatasourceRuntimeContext
        {
            Type = datasource.Type,
            Name = datasource.Name,
            Source = datasource.Source,
            Description = string.IsNullOrWhiteSpace(description) ? datasource.Description : description,
            FilterQuery = filterQuery,
            OmitEmptyFieldsWithoutDescription = omitEmptyFieldsWithoutDescription,
            Fields = fields.ToList()
        };
    }

    /// <summary>
    /// Error contexts carry no fields, rows or filter, only the identity, description and the
    /// message.
    /// </summary>
    private static DatasourceRuntimeContext CreateInvalidContext(PromptDataSourceInfo datasource, string error)
    {
        return new DatasourceRuntimeContext { Type = datasource.Type, Name = datasource.Name, Source = datasource.Source, Description = datasource.Description, Error = error };
    }

    /// <summary>
    /// The candidates are copied to a list first, because the caller may pass context.SampleRows,
    /// which is reassigned below. CandidateRowCount and TotalRowCount both hold the number of
    /// capped candidates and not the size of the underlying source. With retrieval enabled, rows
    /// are ranked against the query built from the request. Otherwise the first TopRows rows are
    /// kept in read order.
    /// </summary>
    private void ApplyKeywordRetrieval(DatasourceRuntimeContext context, IEnumerable<Dictionary<string, object?>> candidateRows, RuntimeRequestData requestData, RetrievalRuntimeOptions retrievalOptions)
    {
        List<Dictionary<string, object?>> rows = candidateRows.ToList();
        string retrievalQuery = _keywordRetrievalService.BuildQuery(requestData);
        context.RetrievalQuery = retrievalQuery;
        context.CandidateRowCount = rows.Count;
        context.TotalRowCount = rows.Count;
        context.SampleRows = retrievalOptions.Enabled ? _keywordRetrievalService.SelectTopRows(rows, retrievalQuery, retrievalOptions.TopRows) : rows.Take(retrievalOptions.TopRows).ToList();
        context.SelectedRowCount = context.SampleRows.Count;
    }

    /// <summary>
    /// Strips surrounding whitespace and then any U+FEFF byte-order-mark characters left at either
    /// end, then truncates to MaxCellLength. For example, a 450-character cell keeps its first 300
    /// characters.
    /// </summary>
    private static string TrimValue(string value)
    {
        string trimmed = value.Trim().Trim('\uFEFF');
        return trimmed.Length <= MaxCellLength ? trimmed : trimmed.Substring(0, MaxCellLength);
    }

    /// <summary>
    /// Called before every code-page lookup and before every Excel read, so Encoding.GetEncoding
    /// can resolve names such as shift_jis.
    /// </summary>
    private static void EnsureEncodingProvider()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
}
