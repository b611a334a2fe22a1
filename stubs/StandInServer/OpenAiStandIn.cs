// Stands in for an OpenAI-compatible AI provider as AiChatClient and EmbeddingClient call it:
// POST /v1/chat/completions (server-sent events when "stream" is true, JSON otherwise) and
// POST /v1/embeddings. A key (Bearer or api-key header) starting with "refused" gets 401.
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ObdeNix.AIBridge.StandIn;

public static class OpenAiStandIn
{
    public const int EmbeddingDimension = 256;

    private static readonly Regex WordRegex = new(@"[\p{L}\p{N}]+", RegexOptions.Compiled);
    private static readonly JsonSerializerOptions RowJsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    internal static void Map(WebApplication app)
    {
        app.MapPost("/v1/chat/completions", ChatAsync);
        app.MapPost("/v1/embeddings", EmbeddingsAsync);
    }

    /// <summary>
    /// The user message is an instruction, a blank line and a JSON payload whose "question" (chat)
    /// or "instruction" (prediction) is matched against the rows of its "datasources": the rows
    /// sharing the most words with it are the answer, one JSON row a line; with no shared word,
    /// or no payload, the answer is the question itself.
    /// </summary>
    public static string Answer(string userMessage)
    {
        var payload = FindPayload(userMessage);
        var question = payload?["question"]?.ToString() ?? payload?["instruction"]?.ToString() ?? userMessage;
        var questionWords = Words(question);
        var scored = (payload?["datasources"] as JsonArray ?? new JsonArray())
            .OfType<JsonObject>()
            .SelectMany(Rows)
            .Select(row => (Row: row, Score: Words(RowText(row)).Count(questionWords.Contains)))
            .ToList();
        var best = scored.Select(item => item.Score).DefaultIfEmpty(0).Max();
        return (best == 0)
            ? question
            : string.Join("\n", scored.Where(item => item.Score == best).Select(item => item.Row.ToJsonString(RowJsonOptions)));
    }

    /// <summary>
    /// Hashed bag of words: each lower-case word adds 1 at FNV-1a(word) mod the dimension, and the
    /// vector is scaled to length 1, so texts sharing words lie near each other.
    /// </summary>
    public static float[] Embed(string text)
    {
        var vector = new float[EmbeddingDimension];
        foreach (Match word in WordRegex.Matches(text.ToLowerInvariant()))
        {
            var hash = 2166136261u;
            foreach (var b in Encoding.UTF8.GetBytes(word.Value))
                hash = (hash ^ b) * 16777619u;
            vector[hash % EmbeddingDimension] += 1;
        }

        var length = MathF.Sqrt(vector.Sum(value => value * value));
        return (length == 0) ? vector : vector.Select(value => value / length).ToArray();
    }

    private static async Task ChatAsync(HttpContext context)
    {
        var body = await ReadBodyAsync(context);
        if (body == null)
            return;

        var messages = body["messages"] as JsonArray ?? new JsonArray();
        var userMessage = messages.LastOrDefault(message => (string?) message?["role"] == "user")?["content"]?.ToString() ?? string.Empty;
        var answer = Answer(userMessage);
        var promptTokens = messages.Sum(message => CountWords(message?["content"]?.ToString()));
        var completionTokens = CountWords(answer);
        var usage = new
        {
            prompt_tokens = promptTokens,
            completion_tokens = completionTokens,
            total_tokens = promptTokens + completionTokens,
            completion_tokens_details = new { reasoning_tokens = 0 }
        };
        var id = "chatcmpl-" + Guid.NewGuid().ToString("N");
        var model = body["model"]?.ToString() ?? "stand-in";

        if (body["stream"]?.GetValue<bool>() != true)
        {
            await Results.Json(new
            {
                id,
                @object = "chat.completion",
                model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
                usage
            }).ExecuteAsync(context);
            return;
        }

        context.Response.ContentType = "text/event-stream";
        // One chunk per word with the white space after it, then the finish reason.
        foreach (Match piece in Regex.Matches(answer, @"\S*\s*"))
        {
            if (piece.Length > 0)
                await WriteEventAsync(context, new { id, @object = "chat.completion.chunk", model, choices = new[] { new { index = 0, delta = new { content = piece.Value } } } });
        }
        await WriteEventAsync(context, new { id, @object = "chat.completion.chunk", model, choices = new[] { new { index = 0, delta = new { }, finish_reason = "stop" } } });
        if (body["stream_options"]?["include_usage"]?.GetValue<bool>() == true)
            await WriteEventAsync(context, new { id, @object = "chat.completion.chunk", model, choices = Array.Empty<object>(), usage });
        await context.Response.WriteAsync("data: [DONE]\n\n");
    }

    private static async Task EmbeddingsAsync(HttpContext context)
    {
        var body = await ReadBodyAsync(context);
        if (body == null)
            return;

        var input = body["input"];
        if (input == null)
        {
            await ErrorAsync(context, 400, "'input' is a required property.", "invalid_request_error");
            return;
        }

        var texts = (input is JsonArray array) ? array.Select(item => item?.ToString() ?? string.Empty).ToList() : new List<string> { input.ToString() };
        var tokens = texts.Sum(CountWords);
        await Results.Json(new
        {
            @object = "list",
            data = texts.Select((text, index) => new { @object = "embedding", index, embedding = Embed(text) }),
            model = body["model"]?.ToString() ?? "stand-in",
            usage = new { prompt_tokens = tokens, total_tokens = tokens }
        }).ExecuteAsync(context);
    }

    /// <summary>
    /// Answers a refused key or an unreadable body with the provider's error shape, and then
    /// returns null.
    /// </summary>
    private static async Task<JsonObject?> ReadBodyAsync(HttpContext context)
    {
        var authorization = context.Request.Headers.Authorization.ToString();
        var key = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? authorization[7..]
            : context.Request.Headers["api-key"].ToString();
        if (key.StartsWith("refused", StringComparison.Ordinal))
        {
            await ErrorAsync(context, 401, "Incorrect API key provided.", "invalid_api_key");
            return null;
        }

        try
        {
            if (await JsonNode.ParseAsync(context.Request.Body) is JsonObject body)
                return body;
        }
        catch (JsonException)
        {
        }
        await ErrorAsync(context, 400, "The request body is not a JSON object.", "invalid_request_error");
        return null;
    }

    private static Task ErrorAsync(HttpContext context, int status, string message, string code)
    {
        return Results.Json(new { error = new { message, type = "invalid_request_error", code } }, statusCode: status).ExecuteAsync(context);
    }

    private static async Task WriteEventAsync(HttpContext context, object chunk)
    {
        await context.Response.WriteAsync("data: " + JsonSerializer.Serialize(chunk) + "\n\n");
        await context.Response.Body.FlushAsync();
    }

    private static JsonObject? FindPayload(string message)
    {
        // The payload is the first JSON object that starts a line and runs to the end.
        for (var index = message.IndexOf('{'); index >= 0; index = message.IndexOf('{', index + 1))
        {
            if (index > 0 && message[index - 1] != '\n')
                continue;
            try
            {
                if (JsonNode.Parse(message[index..]) is JsonObject payload)
                    return payload;
            }
            catch (JsonException)
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Rows are objects, or arrays in the order of the datasource's "columns" (rowFormat
    /// columns_rows), turned back into objects.
    /// </summary>
    private static IEnumerable<JsonNode> Rows(JsonObject datasource)
    {
        var columns = datasource["columns"] as JsonArray;
        foreach (var row in datasource["rows"] as JsonArray ?? new JsonArray())
        {
            if (row is JsonArray cells && columns != null)
            {
                var item = new JsonObject();
                for (var i = 0; i < cells.Count && i < columns.Count; i++)
                    item[columns[i]!.ToString()] = cells[i]?.DeepClone();
                yield return item;
            }
            else if (row != null)
            {
                yield return row;
            }
        }
    }

    private static string RowText(JsonNode row)
    {
        // Values only, so a field name never counts as a shared word.
        return (row is JsonObject item) ? string.Join(" ", item.Select(cell => cell.Value?.ToString())) : row.ToString();
    }

    private static HashSet<string> Words(string text) => WordRegex.Matches(text.ToLowerInvariant()).Select(match => match.Value).ToHashSet();

    private static int CountWords(string? text) => string.IsNullOrEmpty(text) ? 0 : WordRegex.Matches(text).Count;
}
