/*
 * Reads JSON, JSON Lines and NDJSON files into records, flattens each record into dotted field
 * names with a type label and a text sample, and builds rows from a chosen field list. ReadRecords
 * parses each file, narrows it with an optional root path through ExpandRecords and SelectByPath,
 * and yields records whose index falls in the requested range. DiscoverFields samples those
 * records to build a merged schema, and CreateRow flattens one record again to look up selected
 * fields. Records are produced lazily, so files are opened and parsed only as the caller
 * enumerates.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObdeNix.AIBridge.Services.Runtime;

public static class JsonDatasourceReader
{
    /// <summary>
    /// Caps how many records DiscoverFields samples across all files combined.
    /// </summary>
    private const int FieldDiscoveryRecordLimit = 50;

    public static List<JsonFieldDefinition> DiscoverFields(
        IEnumerable<string> files,
        string? rootPath,
        Encoding encoding,
        int startIndex,
        int endIndex)
    {
        // Field names merge case-insensitively; the first record showing a field supplies its
        // sample, and a later record with a different type label turns it to "Mixed", e.g. "id"
        // seen as Integer then String.
        Dictionary<string, JsonFieldDefinition> fields = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonRecord record in ReadRecords(files, rootPath, encoding, startIndex, endIndex, FieldDiscoveryRecordLimit))
        {
            foreach (JsonFieldDefinition field in FlattenFields(record.Token).Values)
            {
                if (!fields.TryGetValue(field.Name, out JsonFieldDefinition? existing))
                {
                    fields[field.Name] = field;
                    continue;
                }

                if (!string.Equals(existing.DataType, field.DataType, StringComparison.OrdinalIgnoreCase))
                    existing.DataType = "Mixed";
            }

            // Checked only after a whole record is merged, so the schema can end with more than
            // 300 fields when one record adds many.
            if (fields.Count >= 300)
                break;
        }

        return fields.Values.ToList();
    }

    /// <summary>
    /// Missing paths are skipped without error. Indexes restart at zero in each file and the range
    /// applies per file, while maxRecords counts yields across all files, so reading can stop
    /// mid-file.
    /// </summary>
    public static IEnumerable<JsonRecord> ReadRecords(
        IEnumerable<string> files,
        string? rootPath,
        Encoding encoding,
        int startIndex,
        int endIndex,
        int? maxRecords = null)
    {
        int yieldedCount = 0;
        foreach (string file in files.Where(File.Exists))
        {
            foreach (JsonRecord record in ReadRecords(file, rootPath, encoding, startIndex, endIndex))
            {
                yield return record;
                yieldedCount++;
                if (maxRecords.HasValue && yieldedCount >= maxRecords.Value)
                    yield break;
            }
        }
    }

    public static IEnumerable<JsonRecord> ReadRecords(
        string file,
        string? rootPath,
        Encoding encoding,
        int startIndex,
        int endIndex)
    {
        // Each non-blank line is parsed on its own. The index counts blank lines and every
        // expanded record, e.g. lines "{...}", "", "[1,2]" give indexes 0, then 2 and 3.
        if (IsJsonLinesFile(file))
        {
            int lineIndex = 0;
            foreach (string line in File.ReadLines(file, encoding))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    lineIndex++;
                    continue;
                }

                // Date parsing is off so date-like strings keep their original text.
                JToken lineToken = JToken.ReadFrom(new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None });
                foreach (JToken record in ExpandRecords(lineToken, rootPath))
                {
                    if (IsRowInRange(lineIndex, startIndex, endIndex))
                        yield return new JsonRecord(lineIndex, record);

                    lineIndex++;
                }
            }

            yield break;
        }

        using StreamReader reader = new(file, encoding, true);
        using JsonTextReader jsonReader = new(reader) { DateParseHandling = DateParseHandling.None };
        // The whole document is loaded into memory; a byte order mark in the file overrides the
        // given encoding.
        JToken root = JToken.ReadFrom(jsonReader);
        int index = 0;
        foreach (JToken record in ExpandRecords(root, rootPath))
        {
            if (IsRowInRange(index, startIndex, endIndex))
                yield return new JsonRecord(index, record);

            index++;
        }
    }

    /// <summary>
    /// Each selected name gets that field's flattened text sample, or the selection's default when
    /// the record lacks it, so every value is a string or null.
    /// </summary>
    public static Dictionary<string, object?> CreateRow(JToken record, IEnumerable<JsonFieldSelection> fields)
    {
        Dictionary<string, JsonFieldDefinition> available = FlattenFields(record);
        Dictionary<string, object?> row = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonFieldSelection field in fields)
            row[field.Name] = available.TryGetValue(field.Name, out JsonFieldDefinition? value) ? value.SampleValue : field.DefaultValue;

        return row;
    }

    public static bool IsJsonFile(string file)
    {
        string ext = Path.GetExtension(file);
        return string.Equals(ext, ".json", StringComparison.OrdinalIgnoreCase)
               || string.Equals(ext, ".jsonl", StringComparison.OrdinalIgnoreCase)
               || string.Equals(ext, ".ndjson", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Registering the code-pages provider makes shift_jis available on .NET Core; any other name,
    /// including null, falls back to UTF-8.
    /// </summary>
    public static Encoding GetEncoding(string? encoding)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return encoding switch
        {
            "Shift-JIS" => Encoding.GetEncoding("shift_jis"),
            "UTF-16" => Encoding.Unicode,
            "ASCII" => Encoding.ASCII,
            _ => Encoding.UTF8
        };
    }

    private static IEnumerable<JToken> ExpandRecords(JToken root, string? rootPath)
    {
        // A path that resolves to nothing falls back to the whole root. A selected array yields
        // one record per element; anything else is one record.
        JToken selected = SelectByPath(root, rootPath) ?? root;
        if (selected is JArray array)
        {
            foreach (JToken item in array)
                yield return item;
        }
        else
        {
            yield return selected;
        }
    }

    private static JToken? SelectByPath(JToken root, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return root;

        string normalized = path.Trim();
        // Paths starting with "$" are JSONPath; a JsonException while evaluating yields null,
        // which ExpandRecords turns into the whole root.
        if (normalized.StartsWith("$", StringComparison.Ordinal))
        {
            try
            {
                return root.SelectToken(normalized);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        JToken? current = root;
        // Otherwise segments are dot-separated with empty ones dropped; object keys match
        // case-insensitively and numeric segments index arrays, e.g. "data.items.0" picks the
        // first element. Any miss returns null.
        foreach (string part in normalized.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (current is JObject obj)
                current = obj.TryGetValue(part, StringComparison.OrdinalIgnoreCase, out JToken? value) ? value : null;
            else if (current is JArray arr && int.TryParse(part, out int index) && index >= 0 && index < arr.Count)
                current = arr[index];
            else
                return null;
        }

        return current;
    }

    private static Dictionary<string, JsonFieldDefinition> FlattenFields(JToken token)
    {
        Dictionary<string, JsonFieldDefinition> fields = new(StringComparer.OrdinalIgnoreCase);
        Flatten(token, string.Empty, fields);
        // A record that flattens to nothing, such as an empty object, still gets one "value"
        // field, typed Object with text "{}".
        if (fields.Count == 0)
            fields["value"] = new JsonFieldDefinition("value", GetDataType(token), ValueToText(token));

        return fields;
    }

    /// <summary>
    /// Objects recurse with dot-joined names, e.g. {"a":{"b":1}} gives "a.b" as Integer "1". Arrays
    /// are kept whole as one Array field of compact JSON. A nameless top-level value is called
    /// "value", and a later name matching case-insensitively overwrites an earlier one.
    /// </summary>
    private static void Flatten(JToken token, string prefix, IDictionary<string, JsonFieldDefinition> fields)
    {
        if (token is JObject obj)
        {
            foreach (JProperty child in obj.Properties())
            {
                string childName = string.IsNullOrWhiteSpace(prefix) ? child.Name : $"{prefix}.{child.Name}";
                Flatten(child.Value, childName, fields);
            }

            return;
        }

        if (token is JArray array)
        {
            string arrayName = string.IsNullOrWhiteSpace(prefix) ? "value" : prefix;
            fields[arrayName] = new JsonFieldDefinition(arrayName, "Array", ValueToText(array));
            return;
        }

        string name = string.IsNullOrWhiteSpace(prefix) ? "value" : prefix;
        fields[name] = new JsonFieldDefinition(name, GetDataType(token), ValueToText(token));
    }

    private static string ValueToText(JToken token)
    {
        if (token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
            return string.Empty;

        // Scalars give raw text without JSON quotes, containers compact JSON; the result is
        // trimmed of whitespace and byte order marks and cut to 300 characters.
        string text = token is JValue ? token.ToString() : token.ToString(Formatting.None);
        text = text.Trim().Trim('\uFEFF');
        return text.Length <= 300 ? text : text[..300];
    }

    /// <summary>
    /// Unlisted types, including strings, map to "String"; a field null in one record and numeric
    /// in another becomes "Mixed" in DiscoverFields.
    /// </summary>
    private static string GetDataType(JToken token) => token.Type switch
    {
        JTokenType.Integer => "Integer",
        JTokenType.Float => "Float",
        JTokenType.Boolean => "Boolean",
        JTokenType.Date => "Date",
        JTokenType.Array => "Array",
        JTokenType.Object => "Object",
        JTokenType.Null => "Null",
        _ => "String"
    };

    private static bool IsJsonLinesFile(string file)
    {
        string extension = Path.GetExtension(file);
        return string.Equals(extension, ".jsonl", StringComparison.OrdinalIgnoreCase)
               || string.Equals(extension, ".ndjson", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Bounds are inclusive and a negative bound means unbounded, e.g. from 2 to -1 keeps every
    /// index from 2 on.
    /// </summary>
    private static bool IsRowInRange(int rowIndex, int from, int to)
    {
        bool fromOk = from < 0 || rowIndex >= from;
        bool toOk = to < 0 || rowIndex <= to;
        return fromOk && toOk;
    }
}

/// <summary>
/// DataType is settable so DiscoverFields can relabel conflicting types as Mixed.
/// </summary>
public sealed class JsonFieldDefinition
{
    public JsonFieldDefinition(string name, string dataType, string? sampleValue)
    {
        Name = name;
        DataType = dataType;
        SampleValue = sampleValue;
    }

    public string Name { get; }
    public string DataType { get; set; }
    public string? SampleValue { get; }
}

public sealed class JsonFieldSelection
{
    public JsonFieldSelection(string name, string? defaultValue)
    {
        Name = name;
        DefaultValue = defaultValue;
    }

    public string Name { get; }
    public string? DefaultValue { get; }
}

public sealed class JsonRecord
{
    public JsonRecord(int index, JToken token)
    {
        Index = index;
        Token = token;
    }

    public int Index { get; }
    public JToken Token { get; }
}
