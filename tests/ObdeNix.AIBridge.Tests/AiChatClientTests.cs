using Newtonsoft.Json;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services.Runtime;
using ObdeNix.AIBridge.StandIn;

namespace ObdeNix.AIBridge.Tests;

public sealed class AiChatClientTests : IDisposable
{
    private readonly StandInServer _server = StandInServer.Start(httpPort: 0, mongoPort: null);

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task CompleteAsync_StreamsTheMatchingRowAndReadsTheUsage()
    {
        // The chat user message as the runtime builds it: instruction, blank line, JSON payload.
        var payload = new
        {
            mode = "chat",
            question = "Which car is white?",
            datasources = new[]
            {
                new { name = "cars", rows = new[] { new { model = "City", color = "red" }, new { model = "Camry", color = "white" } } }
            }
        };
        var userMessage = ChatPromptDefaults.UserMessage + "\n\n" + JsonConvert.SerializeObject(payload);

        var result = await AiChatClient.Instance.CompleteAsync(Key("sk-test"), string.Empty, userMessage, CancellationToken.None);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal("{\"model\":\"Camry\",\"color\":\"white\"}", result.Answer);
        Assert.NotNull(result.Telemetry!.FirstTokenMilliseconds);
        Assert.Equal(0, result.Usage!.ReasoningTokens);
        // Output must be above zero and below input, so the usage was read from the reply rather
        // than left at defaults.
        Assert.True(result.Usage.InputTokens > result.Usage.OutputTokens && result.Usage.OutputTokens > 0);
    }

    [Fact]
    public async Task CompleteAsync_ReportsAProviderErrorStatusAsAFailure()
    {
        var result = await AiChatClient.Instance.CompleteAsync(Key("refused-key"), string.Empty, "Hello", CancellationToken.None);

        Assert.False(result.IsSuccess);
        Assert.Equal(string.Empty, result.Answer);
        // The message starts with the status and the full request URL; the provider's own error
        // text follows.
        Assert.StartsWith($"AI provider returned 401 from {_server.AiBaseUrl}/chat/completions: ", result.ErrorMessage);
        Assert.Contains("Incorrect API key provided.", result.ErrorMessage);
    }

    private AiKeyInfo Key(string apiKey) => new() { Provider = "Custom", ApiKey = apiKey, BaseUrl = _server.AiBaseUrl, ModelName = "stand-in" };
}
