using Newtonsoft.Json.Linq;

namespace ObdeNix.AIBridge.Services.Runtime;

/// <summary>
/// Токены, которые сообщает текущий AI-маршрут. В JSON-ответ
/// OpenRouter/OpenAI поле `reasoning_tokens` помещается внутрь
/// `completion_tokens_details`, если модель выполняет рассуждение. Если
/// маршрут их не вернул, UI показывает «—», а не выдумывает значение.
/// </summary>
public sealed record AiTokenUsage(int? InputTokens, int? OutputTokens, int? ReasoningTokens);
