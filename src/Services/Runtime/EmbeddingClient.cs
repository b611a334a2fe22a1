using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObdeNix.AIBridge.Configurations;

namespace ObdeNix.AIBridge.Services.Runtime;

/// <summary>
/// Posts texts to an embeddings endpoint ("{base}/embeddings") and returns one vector per text, in
/// input order. Base URL, authentication and the Azure deployment fallback follow AiChatClient.
/// </summary>
public sealed class EmbeddingClient
{
    private static EmbeddingClient? _instance;

    private readonly HttpClient _httpClient = new();

    private EmbeddingClient()
    {
    }

    public static EmbeddingClient Instance => _instance ??= new EmbeddingClient();

    /// <summary>
    /// Null when the provider gives no vector; cancellation is passed up to the caller.
    /// </summary>
    public async Task<float[]?> CreateEmbeddingAsync(EmbeddingModelInfo model, string input, CancellationToken cancellationToken)
    {
        return (await CreateEmbeddingWithErrorAsync(model, input, cancellationToken)).Embedding;
    }

    public async Task<EmbeddingResult> CreateEmbeddingWithErrorAsync(EmbeddingModelInfo model, string input, CancellationToken cancellationToken)
    {
        EmbeddingBatchResult result = await CreateEmbeddingsWithErrorAsync(model, [input], cancellationToken);
        float[]? embedding = result.Embeddings.Count > 0 ? result.Embeddings[0] : null;
        return new EmbeddingResult(embedding, embedding == null ? result.ErrorMessage ?? string.Empty : string.Empty);
    }

    /// <summary>
    /// Embeddings holds one entry per input, null where none came back; ErrorMessage is set
    /// whenever an entry is missing, and the vectors that did arrive are still returned.
    /// </summary>
    public async Task<EmbeddingBatchResult> CreateEmbeddingsWithErrorAsync(EmbeddingModelInfo model, string[] inputs, CancellationToken cancellationToken)
    {
        if (inputs.Length == 0)
            return new EmbeddingBatchResult(Array.Empty<float[]?>(), null);

        // An AI key carries the same endpoint fields, so AiChatClient's rules apply unchanged.
        var endpoint = new AiKeyInfo { Provider = model.Provider, ApiKey = model.ApiKey, BaseUrl = model.BaseUrl, ModelName = model.ModelName };
        var baseUrl = AiChatClient.GetBaseUrl(endpoint);
        try
        {
            var result = await SendAsync(endpoint, baseUrl.TrimEnd('/') + "/embeddings", inputs, true, cancellationToken);
            if (string.IsNullOrEmpty(result.ErrorMessage) || !AiChatClient.ShouldTryAzureDeploymentFallback(endpoint, result.ErrorMessage))
                return result;

            var azureUrl = AiProviderEndpoint.BuildAzureDeploymentUrl(baseUrl, model.ModelName, "embeddings", AiChatClient.AzureOpenAiApiVersion);
            var azureResult = await SendAsync(endpoint, azureUrl, inputs, false, cancellationToken);
            if (string.IsNullOrEmpty(azureResult.ErrorMessage))
                return azureResult;

            return azureResult with { ErrorMessage = result.ErrorMessage + Environment.NewLine + "Azure deployment route also failed: " + azureResult.ErrorMessage };
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return new EmbeddingBatchResult(new float[]?[inputs.Length], ex.Message);
        }
    }

    private async Task<EmbeddingBatchResult> SendAsync(AiKeyInfo endpoint, string url, string[] inputs, bool includeModel, CancellationToken cancellationToken)
    {
        var body = new Dictionary<string, object> { ["input"] = inputs };
        // The Azure deployment route carries the model in the URL, so the body leaves it out.
        if (includeModel)
            body["model"] = endpoint.ModelName;

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        AiRequestAuthentication.Apply(request, endpoint.Provider, endpoint.ApiKey);
        request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        var embeddings = new float[]?[inputs.Length];
        if (!response.IsSuccessStatusCode)
            return new EmbeddingBatchResult(embeddings, $"Embedding provider returned {(int) response.StatusCode} from {url}: {AiChatClient.TrimError(responseBody)}");

        // Each item names the input it belongs to by "index"; without one, the position is used.
        var data = JObject.Parse(responseBody)["data"] as JArray ?? new JArray();
        for (var i = 0; i < data.Count; i++)
        {
            var index = data[i]["index"]?.Value<int?>() ?? i;
            if (index >= 0 && index < embeddings.Length && data[i]["embedding"] is JArray vector && vector.Count > 0)
                embeddings[index] = vector.ToObject<float[]>();
        }

        var missing = embeddings.Count(embedding => embedding == null);
        return new EmbeddingBatchResult(embeddings, missing == 0 ? null : $"Embedding provider returned no embedding for {missing} of {inputs.Length} input(s).");
    }
}
