namespace ObdeNix.AIBridge.Services.Runtime;

/// <summary>
/// Represents one prior turn sent by the caller for multi-turn chat.
/// </summary>
public sealed class RuntimeChatHistoryMessage
{
    /// <summary>
    /// Gets or sets the normalized OpenAI-compatible role.
    /// </summary>
    public string Role { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the message content.
    /// </summary>
    public string Content { get; set; } = string.Empty;
}
