namespace ObdeNix.AIBridge.Services.Runtime;

/// <summary>
/// Stores normalized values extracted from the incoming runtime request.
/// </summary>
public sealed class RuntimeRequestData
{
    /// <summary>
    /// Gets or sets the trace identifier associated with the runtime request.
    /// </summary>
    public string RequestId { get; set; } = string.Empty;

    /// <summary>
    /// Captures the timestamp when the runtime request started processing.
    /// </summary>
    public long? RequestStartedTimestamp { get; set; }

    /// <summary>
    /// Stores whether the request-start trace log has already been emitted.
    /// </summary>
    public bool IsRequestReceivedLogged { get; set; }

    /// <summary>
    /// Gets a value indicating whether the request is using the chat protocol alias.
    /// </summary>
    public bool IsChat { get; set; }

    /// <summary>
    /// Gets the flattened request parameters collected from query strings and bodies.
    /// </summary>
    public Dictionary<string, string> Parameters { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets prior chat turns sent by the caller, ordered from oldest to newest.
    /// </summary>
    public List<RuntimeChatHistoryMessage> ChatHistory { get; } = [];

    /// <summary>
    /// Gets or sets the preserved raw request body.
    /// </summary>
    public string RawBody { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the extracted chat message used for natural-language style responses.
    /// </summary>
    public string ChatMessage { get; set; } = string.Empty;
}
