/*
 * Sends one system and one user message to an OpenAI-style chat completions endpoint and returns
 * an AiChatResult with the answer, token usage and timing telemetry. CompleteAsync builds a
 * streaming request body and posts it through SendAsync. If the key is for Azure OpenAI and the
 * first error mentions a missing deployment or a 404, it retries once against a
 * deployment-specific URL whose body has no model field. SendAsync serializes the body and reports
 * progress at three points: once the request is prepared, when headers arrive, and at the first
 * token. It then parses either a plain JSON body or a server-sent event stream. Bad HTTP status
 * codes and unusable content come back as unsuccessful results, while exceptions from the HTTP
 * call or stream reading are not caught here.
 */
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObdeNix.AIBridge.Services.Runtime;

public sealed class AiChatClient
{
    /// <summary>
    /// Divisor for the rough token estimate made from the serialized body length.
    /// </summary>
    private const int ApproxCharactersPerToken = 2;
    /// <summary>
    /// Version value passed only when building the Azure deployment URL for the fallback attempt.
    /// </summary>
    internal const string AzureOpenAiApiVersion = "2025-04-01-preview";

    /// <summary>
    /// Holds the shared instance that Instance creates with a new HttpClient and the system clock.
    /// </summary>
    private static AiChatClient _instance;

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Supplies the timestamps behind every elapsed-time value in progress events and telemetry.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    private AiChatClient()
        : this(new HttpClient(), TimeProvider.System)
    {
    }

    /// <summary>
    /// Lets a caller inject the HttpClient and clock that SendAsync and GetElapsedMilliseconds use.
    /// </summary>
    internal AiChatClient(HttpClient httpClient, TimeProvider timeProvider)
    {
        _httpClient = httpClient;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// The first read creates the instance, and later reads return that same object.
    /// </summary>
    public static AiChatClient Instance => _instance ?? (_instance = new AiChatClient());

    public async Task<AiChatResult> CompleteAsync(
        Configurations.AiKeyInfo aiKey,
        string systemMessage,
        string userMessage,
        CancellationToken cancellationToken,
        Action<AiChatProgress> progress = null)
    {
        var baseUrl = GetBaseUrl(aiKey);
        // Any trailing slash is removed first, so appending the path never produces a double
        // slash.
        var requestUrl = baseUrl.TrimEnd('/') + "/chat/completions";
        // The first attempt carries the model name in the body and is numbered 1 in progress and
        // telemetry.
        var requestBody = CreateRequestBody(aiKey, systemMessage, userMessage, true);
        var result = await SendAsync(aiKey, requestUrl, requestBody, 1, cancellationToken, progress);
        // A success, or a failure that does not qualify for the Azure route, returns the first
        // result unchanged.
        if (result.IsSuccess || !ShouldTryAzureDeploymentFallback(aiKey, result.ErrorMessage))
            return result;

        // The deployment URL names the model in its path, so the second body leaves out the model
        // field.
        var azureRequestUrl = AiProviderEndpoint.BuildAzureDeploymentUrl(baseUrl, aiKey.ModelName, "chat/completions", AzureOpenAiApiVersion);
        var azureRequestBody = CreateRequestBody(aiKey, systemMessage, userMessage, false);
        var azureResult = await SendAsync(aiKey, azureRequestUrl, azureRequestBody, 2, cancellationToken, progress);
        if (azureResult.IsSuccess)
            return azureResult;

        // When both attempts fail, the two errors are joined on separate lines, and usage and
        // telemetry come from the second attempt.
        return new AiChatResult(
            false,
            string.Empty,
            result.ErrorMessage + Environment.NewLine + "Azure deployment route also failed: " + azureResult.ErrorMessage,
            azureResult.Usage,
            azureResult.Telemetry);
    }

    private async Task<AiChatResult> SendAsync(
        Configurations.AiKeyInfo aiKey,
        string url,
        object requestBody,
        int attempt,
        CancellationToken cancellationToken,
        Action<AiChatProgress> progress)
    {
        // The timestamp is taken before serialization, so every elapsed time includes
        // serialization as well as the network round trip.
        var startedTimestamp = _timeProvider.GetTimestamp();
        var body = JsonConvert.SerializeObject(requestBody);
        var requestCharacters = body.Length;
        var requestBytes = Encoding.UTF8.GetByteCount(body);
        // Ceiling division, e.g. a 5-character body gives (5 + 1) / 2 = 3 estimated tokens.
        var estimatedTokens = (requestCharacters + ApproxCharactersPerToken - 1) / ApproxCharactersPerToken;
        progress?.Invoke(new AiChatProgress(AiChatProgressStage.RequestPrepared, 0, attempt, requestCharacters, requestBytes, estimatedTokens));

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        AiRequestAuthentication.Apply(request, aiKey.Provider, aiKey.ApiKey);
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        // ResponseHeadersRead returns once headers arrive, so header time is measured apart from
        // the body, and a stream can be read as it comes.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        var responseHeadersMilliseconds = GetElapsedMilliseconds(startedTimestamp);
        progress?.Invoke(new AiChatProgress(AiChatProgressStage.ResponseHeadersReceived, responseHeadersMilliseconds, attempt, requestCharacters, requestBytes, estimatedTokens));

        if (!response.IsSuccessStatusCode)
        {
            // The status code and URL are embedded in the message, which
            // ShouldTryAzureDeploymentFallback later searches for "404".
            var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
            return new AiChatResult(
                false,
                string.Empty,
                $"AI provider returned {(int) response.StatusCode} from {url}: {TrimError(errorBody)}",
                null,
                new AiChatTelemetry(requestCharacters, requestBytes, estimatedTokens, responseHeadersMilliseconds, null, GetElapsedMilliseconds(startedTimestamp), attempt));
        }

        // Any content type other than text/event-stream, including a missing one, is parsed as a
        // single JSON document.
        var isEventStream = string.Equals(response.Content.Headers.ContentType?.MediaType, "text/event-stream", StringComparison.OrdinalIgnoreCase);
        if (!isEventStream)
        {
            var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
            // ExtractAnswer and ExtractUsage each parse the text separately, and they return empty
            // or null instead of throwing on malformed JSON.
            var answer = ExtractAnswer(responseJson);
            var nonStreamUsage = ExtractUsage(responseJson);
            // A non-streamed response has no first-token moment, so that slot is null.
            var nonStreamTelemetry = new AiChatTelemetry(requestCharacters, requestBytes, estimatedTokens, responseHeadersMilliseconds, null, GetElapsedMilliseconds(startedTimestamp), attempt);
            if (string.IsNullOrWhiteSpace(answer))
                return new AiChatResult(false, string.Empty, "AI provider response did not contain a message.", nonStreamUsage, nonStreamTelemetry);
            return new AiChatResult(true, answer, string.Empty, nonStreamUsage, nonStreamTelemetry);
        }

        // Read the streamed deltas line by line and record the time to the first token.
        var accumulator = new AiChatStreamAccumulator();
        // This stays null unless a delta with non-empty content arrives, so telemetry can report
        // that no token was seen.
        long? firstTokenMilliseconds = null;
        await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(responseStream);
        while (true)
        {
            var line = await reader.ReadLineAsync(cancellationToken);
            // A null line means the stream ended; a stream without a done marker still reaches the
            // checks below.
            if (line == null) break;
            var delta = accumulator.AppendSseLine(line);
            // Only the first non-empty content delta records the time and fires
            // FirstTokenReceived.
            if (!firstTokenMilliseconds.HasValue && !string.IsNullOrEmpty(delta.Content))
            {
                firstTokenMilliseconds = GetElapsedMilliseconds(startedTimestamp);
                progress?.Invoke(new AiChatProgress(AiChatProgressStage.FirstTokenReceived, firstTokenMilliseconds.Value, attempt, requestCharacters, requestBytes, estimatedTokens));
            }
            // Reading stops at the accumulator's done signal, even if more lines would follow.
            if (delta.IsDone) break;
        }

        var telemetry = new AiChatTelemetry(requestCharacters, requestBytes, estimatedTokens, responseHeadersMilliseconds, firstTokenMilliseconds, GetElapsedMilliseconds(startedTimestamp), attempt);
        // An error reported inside the stream takes precedence over any answer text collected so
        // far.
        if (!string.IsNullOrWhiteSpace(accumulator.ErrorMessage))
            return new AiChatResult(false, string.Empty, accumulator.ErrorMessage, accumulator.Usage, telemetry);
        // An answer that is empty or only whitespace counts as a failure.
        if (string.IsNullOrWhiteSpace(accumulator.Answer))
            return new AiChatResult(false, string.Empty, "AI provider response did not contain a message.", accumulator.Usage, telemetry);
        return new AiChatResult(true, accumulator.Answer, string.Empty, accumulator.Usage, telemetry);
    }

    internal static string GetBaseUrl(Configurations.AiKeyInfo aiKey)
    {
        // A configured base URL is normalized for its provider. Without one, OpenRouter gets its
        // own default and every other provider gets the OpenAI default.
        if (!string.IsNullOrWhiteSpace(aiKey.BaseUrl))
            return AiProviderEndpoint.NormalizeBaseUrl(aiKey.Provider, aiKey.BaseUrl);

        return (aiKey.Provider == "OpenRouter") ? "https://openrouter.ai/api/v1" : "https://api.openai.com/v1";
    }

    private static object CreateRequestBody(Configurations.AiKeyInfo aiKey, string systemMessage, string userMessage, bool includeModel)
    {
        // Falls back to gpt-4o when no model is configured; this name also drives the
        // reasoning-model check below.
        var modelName = string.IsNullOrWhiteSpace(aiKey.ModelName) ? "gpt-4o" : aiKey.ModelName;
        var body = new Dictionary<string, object>
        {
            ["stream"] = true,                                      // deltas as tokens are produced (fast first answer)
            ["stream_options"] = new { include_usage = true },      // final chunk still carries token usage
            ["messages"] = new[]
            {
                new { role = "system", content = string.IsNullOrWhiteSpace(systemMessage) ? "You are a helpful AI assistant that analyzes datasource context and answers accurately." : systemMessage },
                new { role = "user", content = userMessage }
            }
        };

        if (includeModel)
            body["model"] = modelName;

        // Temperature 0 is sent only to models that IsReasoningModel rejects, e.g. "gpt-4o" gets 0
        // and "o3-mini" gets no temperature.
        if (!IsReasoningModel(modelName))
            body["temperature"] = 0;
        return body;
    }

    internal static bool ShouldTryAzureDeploymentFallback(Configurations.AiKeyInfo aiKey, string errorMessage)
    {
        // Requires all three conditions: an Azure OpenAI provider, a model name to build the
        // deployment path, and DeploymentNotFound or 404 anywhere in the error text, in any case.
        return AiProviderEndpoint.IsAzureOpenAI(aiKey.Provider)
               && !string.IsNullOrWhiteSpace(aiKey.ModelName)
               && (errorMessage.Contains("DeploymentNotFound", StringComparison.OrdinalIgnoreCase)
                   || errorMessage.Contains("404", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsReasoningModel(string modelName)
    {
        // Case-insensitive prefix test, e.g. "O1-preview" and "gpt-5-mini" match, "gpt-4o" does
        // not.
        return modelName.StartsWith("gpt-5", StringComparison.OrdinalIgnoreCase)
               || modelName.StartsWith("o1", StringComparison.OrdinalIgnoreCase)
               || modelName.StartsWith("o3", StringComparison.OrdinalIgnoreCase)
               || modelName.StartsWith("o4", StringComparison.OrdinalIgnoreCase);
    }

    private static string ExtractAnswer(string responseBody)
    {
        try
        {
            var json = JObject.Parse(responseBody);
            // Takes the first choice's message content; a missing node gives an empty string, and
            // any parse or index exception is caught with the same result.
            return json["choices"]?[0]?["message"]?["content"]?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static AiTokenUsage ExtractUsage(string responseBody)
    {
        try
        {
            var json = JObject.Parse(responseBody);
            // Returns null when usage is absent or not an object; each count stays null when its
            // own field is missing.
            if (json["usage"] is not JObject usage)
                return null;

            return new AiTokenUsage(
                usage["prompt_tokens"]?.ToObject<int>(),
                usage["completion_tokens"]?.ToObject<int>(),
                usage["completion_tokens_details"]?["reasoning_tokens"]?.ToObject<int>());
        }
        catch
        {
            return null;
        }
    }

    private long GetElapsedMilliseconds(long startedTimestamp)
    {
        // Rounds half away from zero, e.g. 12.5 ms becomes 13.
        return (long) Math.Round(_timeProvider.GetElapsedTime(startedTimestamp).TotalMilliseconds, MidpointRounding.AwayFromZero);
    }

    internal static string TrimError(string value)
    {
        // A placeholder replaces empty or whitespace bodies, so the error message never ends in
        // blank text.
        if (string.IsNullOrWhiteSpace(value))
            return "Empty response body.";
        // Long bodies are cut, e.g. a 1,000-character body keeps its first 800 characters.
        return (value.Length > 800) ? value.Substring(0, 800) : value;
    }
}
