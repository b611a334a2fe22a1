using System.Globalization;

namespace ObdeNix.AIBridge.Services.Runtime;

/// <summary>
/// Fills request parameters into prompt texts, filters and default values. Tokens are written
/// "[key]" as in MongoDB filters; "[now]" gives the current local time, and keys with no value
/// stay as written so callers can tell that a parameter was missing.
/// </summary>
public sealed class RuntimeTemplateService
{
    private static RuntimeTemplateService? _instance;

    private RuntimeTemplateService()
    {
    }

    public static RuntimeTemplateService Instance => _instance ??= new RuntimeTemplateService();

    public string Replace(string? template, IReadOnlyDictionary<string, string> parameters)
    {
        if (string.IsNullOrEmpty(template))
            return string.Empty;

        return MongoDbRuntimeQueryService.PlaceholderRegex.Replace(template, match =>
        {
            string key = match.Groups["key"].Value;
            if (string.Equals(key, "now", StringComparison.OrdinalIgnoreCase))
                return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

            // Keys match case-insensitively whatever comparer the caller's dictionary uses.
            foreach (KeyValuePair<string, string> parameter in parameters)
            {
                if (string.Equals(parameter.Key, key, StringComparison.OrdinalIgnoreCase))
                    return parameter.Value ?? string.Empty;
            }

            return match.Value;
        });
    }
}
