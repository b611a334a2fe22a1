/*
 * Builds pieces of AI provider requests: it counts datasources and rows in a JSON payload, adjusts
 * Azure OpenAI base URLs and builds deployment URLs, and fills a JSON chat payload template with
 * request data. The renderer swaps whole string values that exactly match a placeholder for cloned
 * tokens, so the template must itself be valid JSON with an object root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObdeNix.AIBridge.Services.Runtime
{
    internal sealed record AiDatasourcePayloadMetrics(int DatasourceCount, int RowCount)
    {
        /// <summary>
        /// Entries that are not objects still count as datasources but add no rows. For example,
        /// [{"rows":[1,2]}, 5, {}] gives 3 datasources and 2 rows.
        /// </summary>
        public static AiDatasourcePayloadMetrics FromPayload(JToken payload)
        {
            // A missing or non-array "datasources" value yields zero counts rather than an error.
            var datasources = payload["datasources"] as JArray;
            if (datasources == null)
            {
                return new AiDatasourcePayloadMetrics(0, 0);
            }

            var rowCount = datasources
                .OfType<JObject>()
                .Sum(datasource => (datasource["rows"] as JArray)?.Count ?? 0);

            return new AiDatasourcePayloadMetrics(datasources.Count, rowCount);
        }
    }

    internal sealed record AiMessageBuildResult(string Message, AiDatasourcePayloadMetrics DatasourceMetrics);

    internal static class AiProviderEndpoint
    {
        public static bool IsAzureOpenAI(string provider)
        {
            return string.Equals(provider, "Azure OpenAI", StringComparison.OrdinalIgnoreCase);
        }

        public static string NormalizeBaseUrl(string provider, string baseUrl)
        {
            var trimmed = baseUrl.Trim();
            if (!IsAzureOpenAI(provider) ||
                !Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) ||
                !IsAzureHost(uri.Host))
            {
                return trimmed;
            }

            var path = uri.AbsolutePath.Trim('/');
            if (string.IsNullOrWhiteSpace(path))
            {
                return trimmed.TrimEnd('/') + "/openai/v1";
            }

            if (string.Equals(path, "openai", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed.TrimEnd('/') + "/v1";
            }

            return trimmed;
        }

        /// <summary>
        /// When baseUrl parses as absolute, only the scheme, host and port are kept, so a path such
        /// as /openai/v1 is dropped before the deployments path. The deployment name is escaped,
        /// but operation and apiVersion are inserted as given.
        /// </summary>
        public static string BuildAzureDeploymentUrl(string baseUrl, string deploymentName, string operation, string apiVersion)
        {
            var resourceBaseUrl = baseUrl.TrimEnd('/');
            if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            {
                resourceBaseUrl = uri.GetLeftPart(UriPartial.Authority);
            }

            return $"{resourceBaseUrl}/openai/deployments/{Uri.EscapeDataString(deploymentName)}/{operation}?api-version={apiVersion}";
        }

        private static bool IsAzureHost(string host)
        {
            return host.EndsWith(".openai.azure.com", StringComparison.OrdinalIgnoreCase) ||
                   host.EndsWith(".services.ai.azure.com", StringComparison.OrdinalIgnoreCase);
        }
    }

    internal sealed record ChatPayloadTemplateData(
        string PromptName,
        string OutputLanguage,
        JArray ChatHistory,
        JObject RequestParams,
        string Question,
        JArray Datasources);

    internal static class ChatPayloadTemplateRenderer
    {
        public static JObject Render(string template, ChatPayloadTemplateData data)
        {
            var parsed = JToken.Parse(template) as JObject;
            if (parsed == null)
            {
                throw new JsonException("Chat payload JSON must have an object at its root.");
            }

            var replacements = new Dictionary<string, JToken>(StringComparer.Ordinal)
            {
                ["{{promptName}}"] = new JValue(data.PromptName),
                ["{{outputLanguage}}"] = new JValue(data.OutputLanguage),
                ["{{chatHistory}}"] = data.ChatHistory,
                ["{{requestParams}}"] = data.RequestParams,
                ["{{question}}"] = new JValue(data.Question),
                ["{{datasources}}"] = data.Datasources
            };

            // The values are copied to a list first because Replace changes the tree that is being
            // enumerated.
            var values = parsed.DescendantsAndSelf().OfType<JValue>().ToList();
            foreach (var value in values)
            {
                // A placeholder embedded in a longer string, or used as a property name, is left
                // as literal text.
                if (value.Type != JTokenType.String ||
                    !replacements.TryGetValue(value.Value<string>() ?? string.Empty, out var replacement))
                {
                    continue;
                }

                // Cloning gives each placeholder its own copy, so one data token can fill several
                // slots.
                value.Replace(replacement.DeepClone());
            }

            return parsed;
        }

        public static bool IsValid(string template)
        {
            try
            {
                return JToken.Parse(template) is JObject;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
