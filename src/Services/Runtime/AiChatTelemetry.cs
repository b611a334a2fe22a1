using Newtonsoft.Json.Linq;

namespace ObdeNix.AIBridge.Services.Runtime;

/// <summary>
/// Телеметрия нагрузки конкретного запроса чата. Значения предназначены
/// только для диагностики производительности и не сохраняются в настройки.
/// </summary>
public sealed record AiChatProgress(
    AiChatProgressStage Stage,
    long ElapsedMilliseconds,
    int Attempt,
    int RequestCharacters,
    int RequestBytes,
    int EstimatedTokens);

/// <summary>
/// Телеметрия нагрузки конкретного запроса чата. Значения предназначены
/// только для диагностики производительности и не сохраняются в настройки.
/// </summary>
public sealed record AiChatTelemetry(
    int RequestCharacters,
    int RequestBytes,
    int EstimatedTokens,
    long ResponseHeadersMilliseconds,
    long? FirstTokenMilliseconds,
    long TotalMilliseconds,
    int Attempt);
