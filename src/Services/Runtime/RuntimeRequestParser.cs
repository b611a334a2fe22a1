/*
 * Turns an HTTP request into one case-insensitive parameter dictionary, plus chat history and a
 * chat message. Query values go in first, then form fields or body values, so a later source
 * overwrites an earlier key. JSON object bodies are flattened one level, and other bodies are kept
 * whole under "body". The chat message is then taken from the first non-blank of several known
 * keys.
 */
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObdeNix.AIBridge.Services.Runtime;

/// <summary>
/// Parses caller input from supported request formats into a common runtime structure.
/// </summary>
public sealed class RuntimeRequestParser
{
    private static RuntimeRequestParser? _instance;

    private RuntimeRequestParser()
    {
    }

    /// <summary>
    /// Gets the singleton instance used by <see cref="ObdeNixAiBridgeEndpoints"/>.
    /// </summary>
    public static RuntimeRequestParser Instance => _instance ??= new RuntimeRequestParser();

    /// <summary>
    /// Extracts query string values, form values, and JSON body values for easier downstream processing.
    /// </summary>
    public async Task<RuntimeRequestData> ParseAsync(HttpContext context, bool isChat, CancellationToken cancellationToken)
    {
        // IsChat is only recorded here; the chat message is extracted either way.
        var data = new RuntimeRequestData { IsChat = isChat };

        foreach (var item in context.Request.Query)
        {
            data.Parameters[item.Key] = item.Value.ToString();
        }

        // Form requests leave RawBody empty and never yield chat history.
        if (context.Request.HasFormContentType)
        {
            var form = await context.Request.ReadFormAsync(cancellationToken);
            foreach (var item in form)
            {
                data.Parameters[item.Key] = item.Value.ToString();
            }
        }
        else
        {
            using var reader = new StreamReader(context.Request.Body);
            data.RawBody = await reader.ReadToEndAsync(cancellationToken);
            AddBodyParameters(data);
        }

        data.ChatMessage = GetFirstParameter(data, "message", "chatMessage", "question", "input");

        return data;
    }

    private static void AddBodyParameters(RuntimeRequestData data)
    {
        if (string.IsNullOrWhiteSpace(data.RawBody))
        {
            return;
        }

        var trimmedBody = data.RawBody.Trim();
        if (!trimmedBody.StartsWith("{", StringComparison.Ordinal))
        {
            data.Parameters["body"] = data.RawBody;
            return;
        }

        try
        {
            // DateParseHandling.None keeps date-like strings exactly as sent instead of converting
            // them to dates.
            var json = JsonConvert.DeserializeObject<JObject>(trimmedBody, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })!;
            foreach (var property in json.Properties())
            {
                // Strings are stored without quotes; numbers, booleans, objects and arrays become
                // compact JSON text, so {"topRows":10} stays parseable by later JSON reads.
                data.Parameters[property.Name] = property.Value.Type == JTokenType.String
                    ? property.Value.Value<string>() ?? string.Empty
                    : property.Value.ToString(Newtonsoft.Json.Formatting.None);
            }

            // The first of these keys present in the body is used, even if its value is not an
            // array.
            AddChatHistory(data, json["history"] ?? json["messages"] ?? json["chatHistory"]);
        }
        catch
        {
            // Malformed JSON falls back to storing the raw body under "body".
            data.Parameters["body"] = data.RawBody;
        }
    }

    private static void AddChatHistory(RuntimeRequestData data, JToken? historyToken)
    {
        if (historyToken is not JArray history)
        {
            return;
        }

        foreach (var item in history)
        {
            if (item is not JObject message)
            {
                continue;
            }

            // Entries with a blank role or content after these fallbacks are skipped, as are
            // non-object items.
            var role = message["role"]?.ToString() ?? message["sender"]?.ToString() ?? string.Empty;
            var content = message["content"]?.ToString() ?? message["message"]?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(role) || string.IsNullOrWhiteSpace(content))
            {
                continue;
            }

            data.ChatHistory.Add(new RuntimeChatHistoryMessage
            {
                Role = NormalizeRole(role),
                Content = content
            });
        }
    }

    /// <summary>
    /// Maps "AI" or "assistant" to assistant and "system" to system, case-insensitively; any other
    /// role, such as "bot", becomes user.
    /// </summary>
    private static string NormalizeRole(string role)
    {
        if (string.Equals(role, "AI", StringComparison.OrdinalIgnoreCase)
            || string.Equals(role, "assistant", StringComparison.OrdinalIgnoreCase))
        {
            return "assistant";
        }

        if (string.Equals(role, "system", StringComparison.OrdinalIgnoreCase))
        {
            return "system";
        }

        return "user";
    }

    /// <summary>
    /// Keys are tried in order and blank values are skipped, so {"message":"","question":"hi"}
    /// gives "hi"; with no match the result is empty.
    /// </summary>
    private static string GetFirstParameter(RuntimeRequestData data, params string[] keys)
    {
        return keys
            .Select(key => data.Parameters.TryGetValue(key, out var value) ? value : null)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
            ?? string.Empty;
    }
}
