using System.Net.Http;
using System.Net.Http.Headers;

namespace ObdeNix.AIBridge.Services.Runtime;

/// <summary>
/// Azure OpenAI takes the key in an "api-key" header; every other provider takes a bearer token.
/// </summary>
internal static class AiRequestAuthentication
{
    public static void Apply(HttpRequestMessage request, string provider, string apiKey)
    {
        if (AiProviderEndpoint.IsAzureOpenAI(provider))
            request.Headers.Add("api-key", apiKey);
        else
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
    }
}
