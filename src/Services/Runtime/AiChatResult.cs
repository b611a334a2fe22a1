/*
 * Chat request outcome: answer or error text, optional token usage, telemetry.
 */
using Newtonsoft.Json.Linq;

namespace ObdeNix.AIBridge.Services.Runtime;

public sealed record AiChatResult(
    bool IsSuccess,
    string Answer,
    string ErrorMessage,
    AiTokenUsage? Usage = null,
    AiChatTelemetry? Telemetry = null);
