/*
 * One stream line's new text and end flag; Empty marks skipped lines.
 */
using Newtonsoft.Json.Linq;

namespace ObdeNix.AIBridge.Services.Runtime;

internal sealed record AiChatStreamDelta(string Content, bool IsDone)
{
    public static AiChatStreamDelta Empty { get; } = new(string.Empty, false);
}
