/*
 * JSON shapes for update metadata, with lowercase property names mapped onto the app info and its
 * nested mandatory block. String properties start empty, so fields absent from the JSON read as
 * empty rather than null.
 */
using Newtonsoft.Json;

namespace ObdeNix.AIBridge.Services;

public sealed class UpdateAppInfo
{
    [JsonProperty("version")]
    public string Version { get; set; } = string.Empty;

    [JsonProperty("url")]
    public string Url { get; set; } = string.Empty;

    [JsonProperty("changelog")]
    public string Changelog { get; set; } = string.Empty;

    [JsonProperty("command")]
    public string Command { get; set; } = string.Empty;

    /// <summary>
    /// Null when the JSON has no "mandatory" object.
    /// </summary>
    [JsonProperty("mandatory")]
    public UpdateMandatoryInfo? Mandatory { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; } = string.Empty;
}

public sealed class UpdateMandatoryInfo
{
    [JsonProperty("value")]
    public bool Value { get; set; }

    [JsonProperty("mode")]
    public int Mode { get; set; }
}
