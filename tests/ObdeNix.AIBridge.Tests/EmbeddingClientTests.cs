/*
 * Checks EmbeddingClient against a StandInServer that serves only HTTP. One test expects one
 * vector per input, in input order. The other expects a refused key to come back as an error
 * message rather than a vector. xUnit builds a new class instance for each test, so each test gets
 * its own server, and Dispose stops it.
 */
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services.Runtime;
using ObdeNix.AIBridge.StandIn;

namespace ObdeNix.AIBridge.Tests;

public sealed class EmbeddingClientTests : IDisposable
{
    private readonly StandInServer _server = StandInServer.Start(httpPort: 0, mongoPort: null);

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task CreateEmbeddingsWithErrorAsync_ReturnsOneVectorPerInputInOrder()
    {
        string[] inputs = { "Honda City red", "Toyota Vios white", "Honda Civic black" };

        var result = await EmbeddingClient.Instance.CreateEmbeddingsWithErrorAsync(Model("sk-test"), inputs, CancellationToken.None);

        Assert.Null(result.ErrorMessage);
        // The expected vectors come from OpenAiStandIn.Embed applied to each input. Assert.Equal
        // compares the two sequences element by element, so a batch returned in another order
        // fails.
        Assert.Equal(inputs.Select(OpenAiStandIn.Embed), result.Embeddings);
    }

    [Fact]
    public async Task CreateEmbeddingWithErrorAsync_GivesAnErrorForARefusedKey()
    {
        var result = await EmbeddingClient.Instance.CreateEmbeddingWithErrorAsync(Model("refused-key"), "Honda City", CancellationToken.None);

        Assert.Null(result.Embedding);
        // Only the start of the message is checked: the status code and the embeddings URL built
        // from the server's base URL.
        Assert.StartsWith($"Embedding provider returned 401 from {_server.AiBaseUrl}/embeddings: ", result.ErrorMessage);
    }

    internal static EmbeddingModelInfo Model(string apiKey, string baseUrl) => new() { Id = "stand-in", Name = "stand-in", Provider = "Custom", ApiKey = apiKey, BaseUrl = baseUrl, ModelName = "text-embedding-stand-in" };

    private EmbeddingModelInfo Model(string apiKey) => Model(apiKey, _server.AiBaseUrl);
}
