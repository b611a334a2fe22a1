namespace ObdeNix.AIBridge.Services.Runtime;

/// <summary>
/// Controls how runtime datasource files are filtered and reduced before being sent to ChatGPT.
/// </summary>
public sealed class RetrievalRuntimeOptions
{
    /// <summary>
    /// Default hard limit for rows inspected from the combined runtime file.
    /// The runtime should not read an unlimited amount of source data because large Excel files can consume too much memory.
    /// </summary>
    public const int DefaultMaxCandidateRows = 500;

    /// <summary>
    /// Default number of candidate rows sent to ChatGPT after retrieval scoring and relationship expansion.
    /// </summary>
    public const int DefaultTopRows = 50;

    /// <summary>
    /// Upper safety limit for candidate rows requested through temporary overrides.
    /// </summary>
    public const int MaxAllowedCandidateRows = 5000;

    /// <summary>
    /// Upper limit for selected rows sent to ChatGPT.
    /// </summary>
    public const int MaxAllowedTopRows = 100;

    /// <summary>
    /// Builds retrieval options from request parameters or a JSON object body.
    /// Supported flat parameters are: <c>_retrievalEnabled</c>, <c>_maxCandidateRows</c>, and <c>_topRows</c>.
    /// Optional object parameter: <c>_retrieval</c>.
    /// </summary>
    public static RetrievalRuntimeOptions FromRequest(RuntimeRequestData requestData)
    {
        var options = new RetrievalRuntimeOptions();
        // Object override runs first so flat parameters win: "_retrieval={topRows:10}" with
        // "_topRows=20" yields 20.
        options.ApplyObjectOverride(requestData);
        options.ApplyFlatOverride(requestData);
        return options;
    }

    private void ApplyObjectOverride(RuntimeRequestData requestData)
    {
        // An absent or blank "_retrieval" leaves every option at its current value.
        if (!requestData.Parameters.TryGetValue("_retrieval", out var raw) || string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        try
        {
            // A body that is not a JSON object throws here; the catch keeps whatever was already
            // set, including values applied before the failing key.
            var json = Newtonsoft.Json.Linq.JObject.Parse(raw);
            Enabled = this.GetBool(json, "enabled", this.Enabled);
            // Clamped to 1..5000, so 0 or negative becomes 1 and 9000 becomes 5000.
            MaxCandidateRows = this.Clamp(this.GetInt(json, "maxCandidateRows", MaxCandidateRows), 1, MaxAllowedCandidateRows);
            // Clamped to 1..100, so TopRows can exceed MaxCandidateRows; nothing here ties the two
            // together.
            TopRows = this.Clamp(this.GetInt(json, "topRows", TopRows), 1, MaxAllowedTopRows);
        }
        catch
        {
            // Ignore invalid JSON and preserve defaults.
        }
    }

    private void ApplyFlatOverride(RuntimeRequestData requestData)
    {
        // Flat keys are applied even without "_retrieval"; a missing or unparseable value keeps
        // the current setting.
        Enabled = this.GetBool(requestData, "_retrievalEnabled", Enabled);
        MaxCandidateRows = this.Clamp(this.GetInt(requestData, "_maxCandidateRows", MaxCandidateRows), 1, MaxAllowedCandidateRows);
        TopRows = this.Clamp(this.GetInt(requestData, "_topRows", TopRows), 1, MaxAllowedTopRows);
    }

    private bool GetBool(RuntimeRequestData requestData, string key, bool fallback)
    {
        return requestData.Parameters.TryGetValue(key, out var value)
            ? this.ParseBool(value, fallback)
            : fallback;
    }

    private bool GetBool(Newtonsoft.Json.Linq.JObject json, string key, bool fallback)
    {
        var token = json[key];
        return token == null ? fallback : this.ParseBool(token.ToString(), fallback);
    }

    /// <summary>
    /// Accepts bool.TryParse forms plus 1/yes/on and 0/no/off in any case; anything else returns
    /// the fallback instead of false.
    /// </summary>
    private bool ParseBool(string value, bool fallback)
    {
        if (bool.TryParse(value, out var parsed))
        {
            return parsed;
        }

        if (string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(value, "0", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "no", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "off", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return fallback;
    }

    private int GetInt(RuntimeRequestData requestData, string key, int fallback)
    {
        // Non-numeric or out-of-range text such as "abc" or "99999999999" falls back rather than
        // failing.
        return requestData.Parameters.TryGetValue(key, out var value) && int.TryParse(value, out var parsed)
            ? parsed
            : fallback;
    }

    private int GetInt(Newtonsoft.Json.Linq.JObject json, string key, int fallback)
    {
        var token = json[key];
        return token != null && int.TryParse(token.ToString(), out var parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Min applied after Max, so with min 1 and max 100, -5 gives 1 and 250 gives 100.
    /// </summary>
    private int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);

    /// <summary>
    /// Enables datasource retrieval when true. Defaults to true.
    /// Set false only for diagnostics/backward comparison.
    /// </summary>
    public bool Enabled { get; private set; } = true;

    /// <summary>
    /// Maximum number of rows inspected from the combined prompt datasource.
    /// </summary>
    public int MaxCandidateRows { get; private set; } = DefaultMaxCandidateRows;

    /// <summary>
    /// Number of rows sent to ChatGPT as selected datasource context.
    /// </summary>
    public int TopRows { get; private set; } = DefaultTopRows;
}
