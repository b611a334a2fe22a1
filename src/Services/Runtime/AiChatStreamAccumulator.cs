using System.Text;
using Newtonsoft.Json.Linq;

namespace ObdeNix.AIBridge.Services.Runtime;

internal sealed class AiChatStreamAccumulator
{
    private readonly StringBuilder _answer = new();
    public string Answer => _answer.ToString();
    public AiTokenUsage? Usage { get; private set; }
    public string ErrorMessage { get; private set; } = string.Empty;

    /// <summary>
    ///   Простой потоковый SSE-парсер. Группы событий разделены пустой
    /// строкой, но ждать пустой строки нет необходимости: разбор можно
    /// выполнять по мере поступления отдельных `data:` строк. Это снижает
    /// задержку без изменения итогового протокола OpenAI/OpenRouter.
    /// </summary>
    public AiChatStreamDelta AppendSseLine(string line)
    {
        // Blank lines, comments and other SSE fields such as "event:" add nothing to the answer.
        if (string.IsNullOrWhiteSpace(line) ||
            !line.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return AiChatStreamDelta.Empty;

        // Strips the five-character "data:" prefix; one optional space after it is dropped too.
        var payload = line[5..].TrimStart();
        if (string.Equals(payload, "[DONE]", StringComparison.Ordinal))
            return new AiChatStreamDelta(string.Empty, true);

        try
        {
            var json = JObject.Parse(payload);
            // Only the first choice is read; chunks without delta content yield an empty string.
            var content = json["choices"]?.First?["delta"]?["content"]?.ToString() ?? string.Empty;
            if (!string.IsNullOrEmpty(content))
                _answer.Append(content);

            // A later usage object replaces an earlier one rather than adding to it.
            if (json["usage"] is JObject usage)
            {
                Usage = new AiTokenUsage(
                    usage["prompt_tokens"]?.ToObject<int>(),
                    usage["completion_tokens"]?.ToObject<int>(),
                    usage["completion_tokens_details"]?["reasoning_tokens"]?.ToObject<int>());
            }

            // Keeps the last error seen; chunks without an error leave it unchanged.
            ErrorMessage = json["error"]?["message"]?.ToString() ?? ErrorMessage;
            return new AiChatStreamDelta(content, false);
        }
        catch
        {
            // Неполные/не-JSON строки пропускаются без рушения транспорта UI.
            return AiChatStreamDelta.Empty;
        }
    }
}
