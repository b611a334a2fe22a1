namespace ObdeNix.AIBridge.Services;

/// <summary>
/// Answer of a prompt endpoint under /api; ErrorMessage is empty on success.
/// </summary>
public sealed record PromptRuntimeApiResponse(string Endpoint, string PromptName, string Answer, string ErrorMessage, DateTimeOffset Timestamp);
