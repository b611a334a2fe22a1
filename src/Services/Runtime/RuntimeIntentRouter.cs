/*
 * Answers counting questions in chat directly from the vector database. The message is lowercased
 * and stripped of diacritics, matched against counting phrases, and reduced to at most eight
 * search terms. Those terms are then counted across the prompt's enabled datasources. The count is
 * phrased as one sentence that reuses the caller's wording for what is counted. Any unmet
 * precondition returns null instead of an answer.
 */
using System.Text;
using System.Text.RegularExpressions;
using ObdeNix.AIBridge.Configurations;

namespace ObdeNix.AIBridge.Services.Runtime;

/// <summary>
/// Resolves deterministic counting-style requests against the indexed/vector datasource.
/// </summary>
public sealed class RuntimeIntentRouter
{
    private static RuntimeIntentRouter? _instance;
    /// <summary>
    /// Runs on NormalizeForSearch output, so its phrases carry no diacritics;
    /// ExtractConditionDisplay uses an accented copy on the raw text.
    /// </summary>
    private static readonly Regex CountPattern = new(
        @"\b(co\s+bao\s+nhieu|bao\s+nhieu|so\s+luong|tong\s+so|dem|count|how\s+many)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Words that phrase the question or name the data generically, removed from search terms.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "co", "bao", "nhieu", "so", "luong", "tong", "dem", "count", "how", "many",
        "la", "gi", "nao", "nhung", "cac", "cua", "trong", "cho", "toi", "biet",
        "file", "data", "datasource", "lieu", "ban", "ghi", "dong", "record", "records",
        "row", "rows", "history", "histories"
    };

    /// <summary>
    /// Normalized conditions too generic to echo back; they become the default noun.
    /// </summary>
    private static readonly HashSet<string> GenericCountObjects = new(StringComparer.OrdinalIgnoreCase)
    {
        "lich su",
        "lich su mua xe",
        "ban ghi",
        "dong",
        "record",
        "records",
        "row",
        "rows",
        "history",
        "histories"
    };

    private readonly VectorDatabaseService _vectorDatabase = VectorDatabaseService.Instance;

    private RuntimeIntentRouter()
    {
    }

    /// <summary>
    /// Gets the singleton instance used by <see cref="PromptRuntimeService"/>.
    /// </summary>
    public static RuntimeIntentRouter Instance => _instance ??= new RuntimeIntentRouter();

    /// <summary>
    /// Tries to answer a request directly from indexed metadata without sending datasource rows to ChatGPT.
    /// </summary>
    public RuntimeIntentAnswer? TryAnswer(PromptInfo prompt, RuntimeRequestData requestData)
    {
        // Every early return gives null, meaning no direct answer is produced.
        if (!requestData.IsChat || string.IsNullOrWhiteSpace(requestData.ChatMessage))
        {
            return null;
        }

        var normalizedQuestion = NormalizeForSearch(requestData.ChatMessage);
        if (!CountPattern.IsMatch(normalizedQuestion))
        {
            return null;
        }

        // The count is scoped by prompt id and embedding model, so the database must be available
        // and a model configured.
        if (!_vectorDatabase.IsAvailable || string.IsNullOrWhiteSpace(prompt.EmbeddingModel))
        {
            return null;
        }

        // Enabled datasources with non-blank, case-insensitively distinct ids; with none left
        // there is nothing to count.
        var datasourceIds = prompt.DataSources
            .Where(datasource => datasource.IsEnabled)
            .Select(datasource => datasource.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (datasourceIds.Count == 0)
        {
            return null;
        }

        var searchTerms = this.ExtractSearchTerms(normalizedQuestion);

        var count = _vectorDatabase.CountDocumentsByTextTerms(prompt.Id, prompt.EmbeddingModel, datasourceIds, searchTerms);
        var conditionDisplay = ExtractConditionDisplay(requestData.ChatMessage);
        var answer = this.BuildCountAnswer(prompt, count, conditionDisplay);
        return new RuntimeIntentAnswer(
            RuntimeIntentType.Count,
            answer,
            [
                new DatasourceRuntimeContext
                {
                    // No datasource rows are sent, so the selected count stays 0 while the count
                    // fills the total and candidate figures.
                    Type = "VectorIndex",
                    Name = "Indexed datasource",
                    TotalRowCount = count,
                    CandidateRowCount = count,
                    SelectedRowCount = 0
                }
            ]);
    }

    private List<string> ExtractSearchTerms(string normalizedQuestion)
    {
        // Example: "co bao nhieu lich su mua xe do" loses "co bao nhieu", and the filters below
        // leave "mua", "xe", "do".
        var withoutIntent = CountPattern.Replace(normalizedQuestion, " ");
        withoutIntent = Regex.Replace(withoutIntent, @"[^\p{L}\p{N}\s]+", " ");

        var containsTravelPhrase = withoutIntent.Contains("du lich", StringComparison.OrdinalIgnoreCase);

        // Drops tokens under two characters and stop words, drops "lich" and "su" unless "du lich"
        // appears, removes duplicates, and keeps the first eight in question order.
        return withoutIntent.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(token => token.Length >= 2)
            .Where(token => !StopWords.Contains(token) || (containsTravelPhrase && IsTravelToken(token)))
            .Where(token => containsTravelPhrase || !string.Equals(token, "lich", StringComparison.OrdinalIgnoreCase))
            .Where(token => containsTravelPhrase || !string.Equals(token, "su", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();
    }

    private static bool IsTravelToken(string token)
        => string.Equals(token, "du", StringComparison.OrdinalIgnoreCase)
           || string.Equals(token, "lich", StringComparison.OrdinalIgnoreCase);

    private static string ExtractConditionDisplay(string question)
    {
        // Uses the raw text so the answer keeps the caller's accents; trims ASCII and full-width
        // question marks, periods and exclamation marks from both ends, then one leading counting
        // phrase.
        var cleaned = Regex.Replace(
            question.Trim().Trim('?', '？', '.', '。', '!', '！'),
            @"^\s*(có\s+bao\s+nhiêu|bao\s+nhiêu|số\s+lượng|tổng\s+số|đếm|count|how\s+many)\s*",
            string.Empty,
            RegexOptions.IgnoreCase).Trim();

        // Example: "Có bao nhiêu lịch sử mua xe?" leaves "lịch sử mua xe", whose normalized form
        // is generic, so "bản ghi" is used; an empty remainder also falls back to it.
        var normalizedCondition = NormalizeForSearch(cleaned);
        return string.IsNullOrWhiteSpace(cleaned) || GenericCountObjects.Contains(normalizedCondition)
            ? "bản ghi"
            : cleaned;
    }

    private string BuildCountAnswer(PromptInfo prompt, int count, string condition)
    {
        // Only a case-insensitive "English" output language switches templates; any other value
        // gets the Vietnamese sentence, and the condition text is never translated.
        if (string.Equals(prompt.OutputLanguage, "English", StringComparison.OrdinalIgnoreCase))
        {
            return $"There are {count} {condition}.";
        }

        return $"Có {count} {condition}.";
    }

    private static string NormalizeForSearch(string value)
    {
        // remove Vietnamese diacritics for loose lexical fallback
        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);

        foreach (var c in normalized)
        {
            // Accents split off by FormD are non-spacing marks and are skipped here; lowercasing
            // turns Đ into đ, so the later replace covers both cases.
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                builder.Append(char.ToLowerInvariant(c));
            }
        }

        // "đ" has no decomposition, so it is mapped to "d" by hand.
        return builder.ToString().Normalize(NormalizationForm.FormC).Replace('đ', 'd');
    }
}
