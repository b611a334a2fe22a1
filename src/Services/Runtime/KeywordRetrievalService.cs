/*
 * Ranks data rows by keyword overlap with a request so only the most relevant are kept. BuildQuery
 * joins the chat message and parameter values into query text; SelectTopRows tokenizes it, scores
 * each row by which tokens appear in its keys and values, and keeps the highest scorers. Query and
 * row text go through the same Normalize, so accented and plain spellings match.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ObdeNix.AIBridge.Services.Runtime;

public sealed class KeywordRetrievalService
{
    /// <summary>
    /// Runs of letters, digits, underscores and hyphens, so "order-id_2" stays one token.
    /// </summary>
    private static readonly Regex TokenRegex = new(@"[\p{L}\p{N}_-]+", RegexOptions.Compiled);
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "or", "for", "with", "from", "this", "that", "what", "when", "where", "how",
        "toi", "tôi", "la", "là", "va", "và", "cua", "của", "cho", "voi", "với", "nhung", "những", "です", "ます", "これ", "それ"
    };

    private static KeywordRetrievalService? _instance;

    private KeywordRetrievalService()
    {
    }

    public static KeywordRetrievalService Instance => _instance ??= new KeywordRetrievalService();

    public string BuildQuery(RuntimeRequestData requestData)
    {
        List<string> parts = new();
        if (!string.IsNullOrWhiteSpace(requestData.ChatMessage))
            parts.Add(requestData.ChatMessage);

        foreach (KeyValuePair<string, string> parameter in requestData.Parameters)
        {
            // A body over 1000 characters is left out, e.g. a 1500-character body is skipped while
            // a 900-character one is kept.
            if (string.Equals(parameter.Key, "body", StringComparison.OrdinalIgnoreCase) && parameter.Value.Length > 1000)
                continue;

            parts.Add(parameter.Value);
        }

        return string.Join(" ", parts.Where(value => !string.IsNullOrWhiteSpace(value))).Trim();
    }

    public List<Dictionary<string, object?>> SelectTopRows(
        IEnumerable<Dictionary<string, object?>> rows,
        string query,
        int maxRows)
    {
        var candidates = rows.ToList();
        // Rows that already fit are returned unscored in original order; with no usable tokens the
        // first maxRows rows are kept.
        if (candidates.Count <= maxRows)
            return candidates;

        string[] tokens = Tokenize(query);
        if (tokens.Length == 0)
            return candidates.Take(maxRows).ToList();

        // Ties keep original order through the index, so equal-score rows, including all
        // zero-score ones, come out as they came in.
        return candidates
            .Select((row, index) => new { Row = row, Index = index, Score = ScoreRow(row, tokens) })
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Index)
            .Take(maxRows)
            .Select(item => item.Row)
            .ToList();
    }

    /// <summary>
    /// Each distinct token counts once if it appears anywhere as a substring, weighted by its
    /// length; e.g. tokens "invoice" and "tax" give 10 for a row containing "invoice" and "taxes",
    /// 3 for one with only "taxes".
    /// </summary>
    private static int ScoreRow(Dictionary<string, object?> row, IReadOnlyList<string> tokens)
    {
        string text = Normalize(BuildRowText(row));
        int score = 0;
        foreach (string token in tokens)
        {
            if (text.Contains(token, StringComparison.OrdinalIgnoreCase))
                score += Math.Max(2, token.Length);
        }

        return score;
    }

    private static string[] Tokenize(string query)
    {
        // Single-character tokens are dropped, and duplicates are removed ignoring case so
        // repeating a word does not raise scores.
        return TokenRegex.Matches(Normalize(query))
            .Select(match => match.Value.Trim())
            .Where(token => token.Length >= 2 && !StopWords.Contains(token))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string BuildRowText(Dictionary<string, object?> row)
    {
        StringBuilder builder = new();
        foreach (var item in row)
        {
            builder.Append(item.Key);
            builder.Append(' ');
            builder.Append(item.Value?.ToString());
            builder.Append(' ');
        }

        return builder.ToString();
    }

    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // Decomposing then dropping non-spacing marks removes diacritics, e.g. "của" becomes
        // "cua"; "đ" has no decomposition, so it is mapped to "d" by hand.
        string normalized = value.Normalize(NormalizationForm.FormD);
        StringBuilder builder = new(normalized.Length);
        foreach (char ch in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                builder.Append(char.ToLowerInvariant(ch));
        }

        return builder.ToString().Normalize(NormalizationForm.FormC).Replace('đ', 'd');
    }
}
