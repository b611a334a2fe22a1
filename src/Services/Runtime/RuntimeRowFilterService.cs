/*
 * Matches removes "//" comments from the filter text and parses what is left into a BsonDocument
 * on every call. MatchesDocument then walks its keys, recursing for "$and" and "$or" and passing
 * each field condition to MatchesField. MatchesField either runs MatchesOperator for each operator
 * or tests plain equality or a regex. All of these compare the row's value as text through
 * AreEqual, Compare and MatchesRegex. Placeholder detection and comment removal come from
 * MongoDbRuntimeQueryService, so both kinds of datasource read a filter the same way.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace ObdeNix.AIBridge.Services.Runtime;

/// <summary>
/// Applies a datasource's FilterQuery to one CSV, Excel, JSON or text row. The filter is the JSON
/// filter document a MongoDB datasource takes ("//" comments allowed), evaluated on the row's text
/// values: field names ignore case, numbers compare as numbers when the row text parses as one.
/// A blank filter keeps every row; a malformed one throws.
/// </summary>
public sealed class RuntimeRowFilterService
{
    private static RuntimeRowFilterService? _instance;

    private RuntimeRowFilterService()
    {
    }

    public static RuntimeRowFilterService Instance => _instance ??= new RuntimeRowFilterService();

    public bool ContainsRuntimePlaceholders(string filterQuery)
    {
        return MongoDbRuntimeQueryService.Instance.ContainsRuntimePlaceholders(filterQuery);
    }

    public bool Matches(Dictionary<string, object?> row, string filterQuery)
    {
        // Comments are removed before the blank check, so a filter that holds only comments keeps
        // every row.
        var text = MongoDbRuntimeQueryService.RemoveLineComments(filterQuery).Trim();
        if (string.IsNullOrWhiteSpace(text))
            return true;

        return MatchesDocument(row, BsonDocument.Parse(text));
    }

    private static bool MatchesDocument(Dictionary<string, object?> row, BsonDocument filter)
    {
        // Top-level keys act as an implicit AND, and the first one that fails stops the loop; an
        // empty document "{}" therefore matches every row.
        foreach (BsonElement element in filter)
        {
            // An empty "$and" array matches, because All over nothing is true, while an empty
            // "$or" array never matches.
            bool matched = element.Name switch
            {
                "$and" => GetFilters(element).All(item => MatchesDocument(row, item)),
                "$or" => GetFilters(element).Any(item => MatchesDocument(row, item)),
                _ when element.Name.StartsWith('$') => throw new FormatException($"Unsupported filter operator '{element.Name}'."),
                _ => MatchesField(GetValue(row, element.Name, out bool exists), exists, element.Value)
            };
            if (!matched)
                return false;
        }

        return true;
    }

    private static IEnumerable<BsonDocument> GetFilters(BsonElement element)
    {
        // The shape of the array is checked only when this key is reached, so a malformed "$or"
        // can pass unnoticed on rows that an earlier key already rejected.
        if (!element.Value.IsBsonArray || element.Value.AsBsonArray.Any(item => !item.IsBsonDocument))
            throw new FormatException($"'{element.Name}' takes an array of filter documents.");

        return element.Value.AsBsonArray.Select(item => item.AsBsonDocument);
    }

    private static bool MatchesField(string? value, bool exists, BsonValue condition)
    {
        // A document whose keys all start with '$' holds operators; anything else is matched for
        // equality (a regular expression as a pattern).
        if (condition is BsonDocument operators && operators.ElementCount > 0 && operators.Names.All(name => name.StartsWith('$')))
        {
            foreach (BsonElement element in operators)
            {
                // "$options" is read by the "$regex" case from the same document, so it is not
                // treated as an operator of its own.
                if (element.Name == "$options")
                    continue;

                if (!MatchesOperator(value, exists, element, operators))
                    return false;
            }

            return true;
        }

        return condition is BsonRegularExpression regex ? MatchesRegex(value, regex.Pattern, regex.Options) : AreEqual(value, condition);
    }

    private static bool MatchesOperator(string? value, bool exists, BsonElement element, BsonDocument operators)
    {
        BsonValue operand = element.Value;
        switch (element.Name)
        {
            case "$eq": return AreEqual(value, operand);
            case "$ne": return !AreEqual(value, operand);
            // A missing field makes Compare return null, which fails every range test. With a row
            // value of "10", both {$gt: 9} and {$gt: "9"} match, because both sides parse as
            // numbers.
            case "$gt": return Compare(value, operand) is > 0;
            case "$gte": return Compare(value, operand) is >= 0;
            case "$lt": return Compare(value, operand) is < 0;
            case "$lte": return Compare(value, operand) is <= 0;
            // Each item is matched as a whole condition, so a regular expression inside "$in"
            // works as a pattern.
            case "$in": return GetArray(element).Any(item => MatchesField(value, exists, item));
            // A missing field passes "$nin" unless the list holds null.
            case "$nin": return !GetArray(element).Any(item => MatchesField(value, exists, item));
            // Rows carry every selected field, so a field counts as present when it has a value.
            case "$exists": return operand.ToBoolean() == (exists && !string.IsNullOrEmpty(value));
            case "$not": return !MatchesField(value, exists, operand);
            case "$regex":
                // The letters of a sibling "$options" are added to the regex's own flags, and a
                // non-string "$options" throws here.
                string options = operators.TryGetValue("$options", out BsonValue? given) ? given.AsString : string.Empty;
                return operand is BsonRegularExpression regex
                    ? MatchesRegex(value, regex.Pattern, regex.Options + options)
                    : MatchesRegex(value, operand.AsString, options);
            default: throw new FormatException($"Unsupported filter operator '{element.Name}'.");
        }
    }

    private static BsonArray GetArray(BsonElement element)
    {
        return element.Value.IsBsonArray ? element.Value.AsBsonArray : throw new FormatException($"'{element.Name}' takes an array.");
    }

    private static bool AreEqual(string? value, BsonValue operand)
    {
        // A null operand matches a missing or empty value, so {f: null} picks rows where f is
        // blank.
        if (operand.IsBsonNull)
            return string.IsNullOrEmpty(value);
        if (value == null)
            return false;
        // "1.50" equals 1.5, and text that does not parse as a number never equals a numeric
        // operand.
        if (operand.IsNumeric)
            return TryParseNumber(value, out double number) && number == operand.ToDouble();
        // "TRUE" matches true, but "1" does not.
        if (operand.IsBoolean)
            return string.Equals(value, operand.AsBoolean ? "true" : "false", StringComparison.OrdinalIgnoreCase);
        // A string operand goes through Compare, so "01" equals "1" when both sides parse as
        // numbers.
        return Compare(value, operand) == 0;
    }

    /// <summary>
    /// Null when the field is missing; otherwise numbers and dates compare by value when both
    /// sides parse, and all else by ordinal text.
    /// </summary>
    private static int? Compare(string? value, BsonValue operand)
    {
        if (value == null)
            return null;

        string operandText = operand.IsString ? operand.AsString : operand.ToString() ?? string.Empty;
        if ((operand.IsNumeric || operand.IsString) && TryParseNumber(value, out double number) && TryParseNumber(operandText, out double operandNumber))
            return number.CompareTo(operandNumber);
        // The row text is read as UTC when it names no zone, so it lines up with the operand's UTC
        // time.
        if (operand.IsValidDateTime && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime date))
            return date.CompareTo(operand.ToUniversalTime());
        // Ordinal order puts uppercase before lowercase, so "B" sorts before "a".
        return string.CompareOrdinal(value, operandText);
    }

    private static bool MatchesRegex(string? value, string pattern, string options)
    {
        if (value == null)
            return false;

        var regexOptions = RegexOptions.None;
        // Only the letters i, m, s and x have an effect, and any other option letter is ignored.
        if (options.Contains('i')) regexOptions |= RegexOptions.IgnoreCase;
        if (options.Contains('m')) regexOptions |= RegexOptions.Multiline;
        if (options.Contains('s')) regexOptions |= RegexOptions.Singleline;
        if (options.Contains('x')) regexOptions |= RegexOptions.IgnorePatternWhitespace;
        // The pattern is not anchored, so it matches anywhere in the value.
        return Regex.IsMatch(value, pattern, regexOptions);
    }

    private static bool TryParseNumber(string text, out double number)
    {
        // Under the invariant culture "1e3" reads as 1000, but "1,000" and "1,5" do not parse and
        // fall back to text comparison.
        return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    }

    private static string? GetValue(Dictionary<string, object?> row, string name, out bool exists)
    {
        // Some rows are built with the default comparer, so the name is looked up ignoring case.
        foreach (KeyValuePair<string, object?> item in row)
        {
            if (string.Equals(item.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                exists = true;
                // A key whose value is null still counts as existing, but it returns null, so it
                // fails range tests and matches {f: null}.
                return item.Value?.ToString();
            }
        }

        exists = false;
        return null;
    }
}
