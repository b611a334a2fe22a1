/*
 * Runs one prompt endpoint request from start to finish. It finds the started prompt for the
 * endpoint, checks the HTTP method for non-chat calls and tries an intent shortcut. It then
 * gathers datasource context (vector results first, live datasources for the rest), builds a
 * system message and a JSON user message, and sends both to the configured AI key. Prediction
 * requests render the prompt's own system message and prompt text, with <Name> placeholders
 * replaced by serialized datasource payloads; chat requests use a fixed system message and a chat
 * payload template. The user message is kept within MaxContextCharacters by switching to a
 * column/row table encoding and then dropping rows. The caller's RuntimeRequestData carries the
 * request id, start timestamp and logged-receipt flag between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObdeNix.AIBridge.Configurations;

namespace ObdeNix.AIBridge.Services.Runtime
{
    /// <summary>
    /// Has a single shared instance. It holds no per-request state, so everything a request needs
    /// travels in the RuntimeRequestData and PromptInfo passed to each method.
    /// </summary>
    public sealed class PromptRuntimeService
    {
        private const int MaxContextTokens = 128000;
        /// <summary>
        /// The size budget is a character count, not a real token count: 128000 tokens times 2
        /// characters gives 256,000 characters. Both BuildAiMessage and placeholder serialization
        /// compare against this value.
        /// </summary>
        private const int ApproxCharactersPerToken = 2;
        private const int MaxContextCharacters = MaxContextTokens * ApproxCharactersPerToken;
        /// <summary>
        /// These two limits only shape the datasource content log. They have no effect on what is
        /// sent to the AI.
        /// </summary>
        private const int MaxDatasourceLogRows = 5;
        private const int MaxDatasourceLogCharacters = 12000;

        /// <summary>
        /// Created on the first read of Instance and reused after that.
        /// </summary>
        private static PromptRuntimeService? _instance;
        /// <summary>
        /// Matches any run of characters between "&lt;" and "&gt;" that contains no other angle
        /// bracket. For example, "Use &lt;Orders&gt; here" yields the name "Orders", and
        /// "&lt;&lt;x&gt;&gt;" yields only "x".
        /// </summary>
        private static readonly Regex DatasourcePlaceholderRegex = new Regex("<(?<name>[^<>]+)>", RegexOptions.Compiled);
        private readonly RuntimeTemplateService _templateService = RuntimeTemplateService.Instance;
        private readonly DatasourceRuntimeContextBuilder _datasourceContextBuilder = DatasourceRuntimeContextBuilder.Instance;
        private readonly VectorRuntimeContextBuilder _vectorContextBuilder = VectorRuntimeContextBuilder.Instance;
        private readonly AiChatClient _aiChatClient = AiChatClient.Instance;
        private readonly PromptRuntimeLogService _logService = PromptRuntimeLogService.Instance;
        private readonly RuntimeIntentRouter _intentRouter = RuntimeIntentRouter.Instance;

        private PromptRuntimeService()
        {
        }

        /// <summary>
        /// The constructor is private, so this property is the only way to get the service.
        /// </summary>
        public static PromptRuntimeService Instance => _instance ?? (_instance = new PromptRuntimeService());

        public async Task<PromptRuntimeResult> ExecuteAsync(
            string endpoint,
            string method,
            RuntimeRequestData requestData,
            CancellationToken cancellationToken)
        {
            // ??= keeps a timestamp the caller may already have set. That way the total duration
            // logged in the finally block can include time spent before this method.
            requestData.RequestStartedTimestamp ??= Stopwatch.GetTimestamp();
            // A missing id becomes the first 12 hex digits of a dash-free GUID, which keeps log
            // lines short but still tells requests apart.
            if (string.IsNullOrWhiteSpace(requestData.RequestId))
                requestData.RequestId = Guid.NewGuid().ToString("N")[..12];
            // Picks the first started prompt whose endpoint matches after trimming whitespace and
            // slashes, ignoring case. For example, a request for "/Orders/" finds a prompt stored
            // as "orders".
            var prompt = PromptSetting.Instance.Setting.Prompts
                .FirstOrDefault(item => item.IsStarted && string.Equals(TrimEndpoint(item.Endpoint), TrimEndpoint(endpoint), StringComparison.OrdinalIgnoreCase));

            // This return happens before the try block, so an unknown or stopped endpoint gets no
            // execution-time log entry.
            if (prompt == null)
                return PromptRuntimeResult.NotFound(endpoint, "Prompt endpoint was not found or is stopped.");

            // The flag lives on the request data, so if the same request object comes through here
            // again, the receipt line is not written a second time.
            if (!requestData.IsRequestReceivedLogged)
            {
                // The displayed path adds "/chat" for chat requests so the log shows which route
                // the caller used.
                var displayEndpoint = requestData.IsChat ? $"/api/{TrimEndpoint(endpoint)}/chat" : $"/api/{TrimEndpoint(endpoint)}";
                _logService.LogLocalized(
                    prompt,
                    "RuntimeRequestReceived",
                    "Request received. RequestId={0}; Method={1}; Endpoint={2}.",
                    requestData.RequestId,
                    method,
                    displayEndpoint);
                requestData.IsRequestReceivedLogged = true;
            }

            // The finally block logs the total duration on every exit past this point: method
            // rejection, intent shortcut, missing key, AI failure, success and thrown exceptions.
            try
            {
                // Chat requests skip the method check; only prediction calls must use the prompt's
                // configured HTTP method.
                if (!requestData.IsChat && !string.Equals(prompt.Method, method, StringComparison.OrdinalIgnoreCase))
                {
                    _logService.Log(prompt, $"Runtime rejected. RequestId={requestData.RequestId}; required method={prompt.Method}; request method={method}.");
                    return PromptRuntimeResult.BadRequest(prompt, $"Prompt requires {prompt.Method} method.", null);
                }

                _logService.Log(
                    prompt,
                    $"{(requestData.IsChat ? "Chat" : "Predict")} request started. RequestId={requestData.RequestId}; method={method}; endpoint=/api/{TrimEndpoint(endpoint)}; params={FormatRequestData(requestData)}");

                // A non-null answer from the intent router ends the request here. No AI key is
                // looked up, no datasource is loaded beyond what the router returns, and no AI
                // call is made.
                var intentAnswer = _intentRouter.TryAnswer(prompt, requestData);
                if (intentAnswer != null)
                {
                    _logService.Log(prompt, $"Runtime shortcut completed. RequestId={requestData.RequestId}; Intent={intentAnswer.Intent}; Response={intentAnswer.Answer}");
                    return PromptRuntimeResult.Ok(prompt, intentAnswer.Answer, intentAnswer.DatasourceContexts);
                }

                // The prompt names its AI key by id, matched without regard to case. A key with a
                // blank ApiKey is treated the same as a missing key.
                var aiKey = AiKeySetting.Instance.Setting.AiKeys
                    .FirstOrDefault(key => string.Equals(key.Id, prompt.AiProvider, StringComparison.OrdinalIgnoreCase));
                if (aiKey == null || string.IsNullOrWhiteSpace(aiKey.ApiKey))
                {
                    _logService.Log(prompt, "Runtime failed. RequestId=" + requestData.RequestId + "; AI model is not configured or API key is empty.");
                    return PromptRuntimeResult.BadRequest(prompt, "AI model is not configured or API key is empty.", null);
                }

                // Vector retrieval is tried first. If it yields no contexts, every datasource is
                // loaded through the normal builder instead.
                var retrievalOptions = RetrievalRuntimeOptions.FromRequest(requestData);
                var datasourceContexts = await _vectorContextBuilder.BuildAsync(prompt, requestData, retrievalOptions, cancellationToken);
                if (datasourceContexts.Count == 0)
                {
                    datasourceContexts = await _datasourceContextBuilder.BuildAsync(prompt, requestData, cancellationToken);
                }
                else
                {
                    // When vector results exist, only enabled datasources that did not already
                    // produce a vector context are loaded live. This keeps one source from
                    // appearing twice.
                    var liveDatasourcePrompt = CreateLivePrompt(prompt, datasourceContexts);
                    // An empty live prompt skips the builder call entirely and contributes
                    // nothing.
                    var liveDatasourceContexts = liveDatasourcePrompt.DataSources.Count == 0
                        ? Array.Empty<DatasourceRuntimeContext>()
                        : await _datasourceContextBuilder.BuildAsync(liveDatasourcePrompt, requestData, cancellationToken);
                    // Vector contexts come first in the combined list, followed by the live ones.
                    var combinedContexts = datasourceContexts.ToList();
                    combinedContexts.AddRange(liveDatasourceContexts);
                    datasourceContexts = combinedContexts;
                }
                // Two log entries are written: a per-datasource count summary, then a sample of
                // the loaded rows.
                _logService.Log(prompt, BuildDatasourceUsageLog(datasourceContexts, requestData.RequestId));
                _logService.Log(prompt, BuildDatasourceContentLog(datasourceContexts, requestData.RequestId));
                // This timer spans building both messages, including any placeholder loading, and
                // is completed once they are ready.
                var contextTimer = new RuntimeStepTimer(
                    message => _logService.Log(prompt, message),
                    LocalizationService.Format("RuntimeAiContextBuildingStarted", "Preparing AI context. RequestId={0}.", requestData.RequestId),
                    elapsedMilliseconds => LocalizationService.Format("RuntimeAiContextBuildingCompleted", "AI context prepared. RequestId={0}; Duration={1} ms.", requestData.RequestId, elapsedMilliseconds));

                string systemMessage;
                AiMessageBuildResult userMessage;

                // Chat and prediction build their messages differently. Chat never uses the
                // prompt's SystemMessage or PromptText; prediction renders both with the request
                // parameters.
                if (requestData.IsChat)
                {
                    systemMessage = BuildChatSystemMessage(prompt);
                    userMessage = BuildChatUserMessage(prompt, requestData, datasourceContexts);
                }
                else
                {
                    systemMessage = _templateService.Replace(prompt.SystemMessage, requestData.Parameters);
                    var promptText = _templateService.Replace(prompt.PromptText, requestData.Parameters);
                    // Placeholders are expanded after parameter replacement. A parameter value
                    // that contains "<Name>" can therefore pull in an enabled datasource, but not a
                    // disabled one.
                    systemMessage = await ReplaceDatasourcePlaceholdersAsync(prompt, systemMessage, requestData, cancellationToken);
                    promptText = await ReplaceDatasourcePlaceholdersAsync(prompt, promptText, requestData, cancellationToken);
                    userMessage = BuildPredictUserMessage(prompt, promptText, requestData, datasourceContexts);
                }

                // The payload summary reports the metrics of the message that will actually be
                // sent, which may be the table form or a row-reduced one.
                contextTimer.Complete();
                _logService.LogLocalized(
                    prompt,
                    "RuntimeAiDatasourcePayloadSummary",
                    "Datasource payload prepared for AI. RequestId={0}; Datasources={1}; Rows={2}.",
                    requestData.RequestId,
                    userMessage.DatasourceMetrics.DatasourceCount,
                    userMessage.DatasourceMetrics.RowCount);

                // A separate timer measures only the AI call, so its duration can be compared with
                // the context-building time.
                var aiTimer = new RuntimeStepTimer(
                    message => _logService.Log(prompt, message),
                    LocalizationService.Format("RuntimeAiRequestStarted", "Sending request to AI. RequestId={0}; Provider={1}; Model={2}.", requestData.RequestId, aiKey.Provider, aiKey.ModelName),
                    elapsedMilliseconds => LocalizationService.Format("RuntimeAiRequestCompleted", "AI response received. RequestId={0}; Duration={1} ms.", requestData.RequestId, elapsedMilliseconds));

                AiChatResult aiResult;
                // An exception from the client is logged as a failure with its duration and then
                // rethrown unchanged. The finally block still records the total time.
                try
                {
                    aiResult = await _aiChatClient.CompleteAsync(
                        aiKey,
                        systemMessage,
                        userMessage.Message,
                        cancellationToken,
                        progress => LogAiProgress(prompt, requestData.RequestId, progress));
                }
                catch (Exception ex)
                {
                    aiTimer.Fail(elapsedMilliseconds => LocalizationService.Format(
                        "RuntimeAiRequestFailed",
                        "AI request failed. RequestId={0}; Duration={1} ms; Error={2}.",
                        requestData.RequestId,
                        elapsedMilliseconds,
                        ex.Message));
                    throw;
                }

                // Token usage is logged before the success check, so a failed response that still
                // reports usage is recorded; a null usage prints N/A for each count.
                LogAiUsage(prompt, requestData.RequestId, aiResult.Usage);
                // Matches only when telemetry is present and has no first-token time; a null
                // Telemetry skips this log entry.
                if (aiResult.Telemetry is { FirstTokenMilliseconds: null })
                {
                    _logService.LogLocalized(
                        prompt,
                        "RuntimeAiFirstTokenUnavailable",
                        "First-token timing is unavailable for the non-streaming AI response. RequestId={0}; Attempt={1}.",
                        requestData.RequestId,
                        aiResult.Telemetry.Attempt);
                }

                // A failed AI result is returned as a bad request that still carries the
                // datasource contexts that were built.
                if (!aiResult.IsSuccess)
                {
                    aiTimer.Fail(elapsedMilliseconds => LocalizationService.Format("RuntimeAiRequestFailed", "AI request failed. RequestId={0}; Duration={1} ms; Error={2}.", requestData.RequestId, elapsedMilliseconds, aiResult.ErrorMessage));
                    return PromptRuntimeResult.BadRequest(prompt, aiResult.ErrorMessage, datasourceContexts);
                }

                aiTimer.Complete();
                // The logged answer is cut to 4000 characters plus "..."; the full answer is
                // returned.
                _logService.Log(prompt, "Runtime completed. RequestId=" + requestData.RequestId + "; Response=" + Truncate(aiResult.Answer, 4000));
                return PromptRuntimeResult.Ok(prompt, aiResult.Answer, datasourceContexts);
            }
            finally
            {
                LogExecutionTime(prompt, requestData);
            }
        }

        /// <summary>
        /// Maps each progress stage to a localized log line. Any stage other than these three
        /// writes nothing.
        /// </summary>
        private void LogAiProgress(PromptInfo prompt, string requestId, AiChatProgress progress)
        {
            switch (progress.Stage)
            {
                case AiChatProgressStage.RequestPrepared:
                    _logService.LogLocalized(
                        prompt,
                        "RuntimeAiHttpRequestPrepared",
                        "AI HTTP request prepared. RequestId={0}; Attempt={1}; Characters={2}; UTF-8 bytes={3}; Estimated tokens={4}.",
                        requestId,
                        progress.Attempt,
                        progress.RequestCharacters,
                        progress.RequestBytes,
                        progress.EstimatedTokens);
                    break;
                case AiChatProgressStage.ResponseHeadersReceived:
                    _logService.LogLocalized(
                        prompt,
                        "RuntimeAiResponseHeadersReceived",
                        "AI response headers received. RequestId={0}; Attempt={1}; Elapsed={2} ms.",
                        requestId,
                        progress.Attempt,
                        progress.ElapsedMilliseconds);
                    break;
                case AiChatProgressStage.FirstTokenReceived:
                    _logService.LogLocalized(
                        prompt,
                        "RuntimeAiFirstTokenReceived",
                        "First AI content token received. RequestId={0}; Attempt={1}; Elapsed={2} ms.",
                        requestId,
                        progress.Attempt,
                        progress.ElapsedMilliseconds);
                    break;
            }
        }

        /// <summary>
        /// Each count is formatted separately, so a provider that reports input and output but not
        /// reasoning logs "N/A" only for reasoning.
        /// </summary>
        private void LogAiUsage(PromptInfo prompt, string requestId, AiTokenUsage? usage)
        {
            _logService.LogLocalized(
                prompt,
                "RuntimeAiTokenUsage",
                "AI token usage. RequestId={0}; Input={1}; Output={2}; Reasoning={3}.",
                requestId,
                FormatTokenCount(usage?.InputTokens),
                FormatTokenCount(usage?.OutputTokens),
                FormatTokenCount(usage?.ReasoningTokens));
        }

        private static string FormatTokenCount(int? tokenCount)
        {
            // Invariant culture keeps counts free of thousands separators or local digits in the
            // log.
            return tokenCount?.ToString(CultureInfo.InvariantCulture) ?? "N/A";
        }

        /// <summary>
        /// Without a start timestamp, elapsed time is measured from now and comes out near zero.
        /// </summary>
        private void LogExecutionTime(PromptInfo prompt, RuntimeRequestData requestData)
        {
            // Rounding is away from zero, so 12.5 ms is logged as 13 ms.
            var elapsedMilliseconds = (long)Math.Round(
                Stopwatch.GetElapsedTime(requestData.RequestStartedTimestamp ?? Stopwatch.GetTimestamp()).TotalMilliseconds,
                MidpointRounding.AwayFromZero);
            var message = LocalizationService.Format(
                "RuntimeRequestCompleted",
                "Request processing completed. RequestId={0}; Total duration={1} ms.",
                requestData.RequestId,
                elapsedMilliseconds);
            _logService.Log(prompt, message);
        }

        /// <summary>
        /// Only four fields are logged. Chat history appears as a count, not its content, and the
        /// whole JSON is cut to 4000 characters.
        /// </summary>
        private static string FormatRequestData(RuntimeRequestData requestData)
        {
            return Truncate(JsonConvert.SerializeObject(new
            {
                isChat = requestData.IsChat,
                chatMessage = requestData.ChatMessage,
                chatHistoryCount = requestData.ChatHistory.Count,
                parameters = requestData.Parameters
            }, Formatting.None), 4000);
        }

        /// <summary>
        /// Writes one line per context with its total, candidate and selected row counts. An error
        /// is appended only when it is not blank.
        /// </summary>
        private static string BuildDatasourceUsageLog(IReadOnlyList<DatasourceRuntimeContext> datasourceContexts, string requestId)
        {
            if (datasourceContexts.Count == 0)
                return "Datasource context built. RequestId=" + requestId + "; no datasource was selected.";

            var lines = new List<string> { "Datasource context built. RequestId=" + requestId + ":" };
            foreach (var context in datasourceContexts)
            {
                var error = string.IsNullOrWhiteSpace(context.Error) ? string.Empty : "; error=" + context.Error;
                lines.Add($"- {context.Type} {context.Name}: total={context.TotalRowCount}; candidates={context.CandidateRowCount}; selected={context.SelectedRowCount}{error}");
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Shows at most five sample rows per datasource as indented JSON and reports how many were
        /// left out. The whole text is then cut to 12000 characters.
        /// </summary>
        private static string BuildDatasourceContentLog(IReadOnlyList<DatasourceRuntimeContext> datasourceContexts, string requestId)
        {
            if (datasourceContexts.Count == 0)
                return "Datasource content loaded. RequestId=" + requestId + "; no datasource content.";

            var builder = new StringBuilder();
            builder.Append("Datasource content loaded. RequestId=").Append(requestId).AppendLine(":");

            foreach (var context in datasourceContexts)
            {
                builder.Append("- ").Append(context.Type).Append(' ').Append(context.Name).Append(": source=").Append(context.Source);
                // Filter and retrieval queries are each limited to 500 characters so one long
                // query cannot crowd out the rows.
                if (!string.IsNullOrWhiteSpace(context.FilterQuery))
                    builder.Append("; filter=").Append(Truncate(context.FilterQuery, 500));
                if (!string.IsNullOrWhiteSpace(context.RetrievalQuery))
                    builder.Append("; retrieval=").Append(Truncate(context.RetrievalQuery, 500));
                builder.Append("; selected=").Append(context.SelectedRowCount).AppendLine();

                if (context.SampleRows.Count == 0)
                {
                    builder.AppendLine("  rows=[]");
                    continue;
                }

                // For example, a context with 8 sample rows prints 5 rows followed by "... 3 more
                // row(s)".
                var sampleRows = context.SampleRows.Take(MaxDatasourceLogRows).ToList();
                builder.AppendLine(IndentLog(JsonConvert.SerializeObject(sampleRows, Formatting.Indented), "  "));

                if (context.SampleRows.Count > MaxDatasourceLogRows)
                    builder.Append("  ... ").Append(context.SampleRows.Count - MaxDatasourceLogRows).AppendLine(" more row(s)");
            }

            return Truncate(builder.ToString().TrimEnd(), MaxDatasourceLogCharacters);
        }

        /// <summary>
        /// Prefixes the first line and every line after an Environment.NewLine break with the
        /// indent. Blank input returns just the indent.
        /// </summary>
        private static string IndentLog(string value, string indent)
        {
            if (string.IsNullOrWhiteSpace(value))
                return indent;

            return indent + value.Replace(Environment.NewLine, Environment.NewLine + indent, StringComparison.Ordinal);
        }

        /// <summary>
        /// Null or empty input is returned as is. A cut result is maxLength characters plus "...",
        /// so it is three characters longer than the limit.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
                return value;

            return value[..maxLength] + "...";
        }

        /// <summary>
        /// Builds two versions of the same prediction payload, one with row objects and one with
        /// column/row arrays, and lets BuildAiMessage pick the one that fits.
        /// </summary>
        private static AiMessageBuildResult BuildPredictUserMessage(
            PromptInfo prompt,
            string promptText,
            RuntimeRequestData requestData,
            IReadOnlyList<DatasourceRuntimeContext> datasourceContexts)
        {
            var payload = new
            {
                requestType = "prediction",
                outputLanguage = prompt.OutputLanguage,
                responseFormat = prompt.ResponseFormat,
                parameters = requestData.Parameters,
                instruction = promptText,
                datasources = CreateAiDatasourcePayloads(datasourceContexts)
            };
            var tablePayload = new
            {
                requestType = "prediction",
                outputLanguage = prompt.OutputLanguage,
                responseFormat = prompt.ResponseFormat,
                parameters = requestData.Parameters,
                instruction = promptText,
                datasourceRowFormat = "columns_rows",
                datasources = CreateAiDatasourcePayloads(datasourceContexts, useTableRows: true)
            };

            // This text goes before the JSON in the user message and tells the model how to read
            // the row counts.
            var instructionText =
                "Use the prompt and datasource context below. Do not invent values that are not supported by the context. " +
                "Each datasource may include totalRowCount and selectedRowCount. totalRowCount is the total indexed/available records; selectedRowCount is only the retrieved sample rows included in this request. " +
                "For count/summary questions, use totalRowCount when available instead of selectedRowCount.";
            // "Auto" or a blank language adds no language instruction.
            if (!string.IsNullOrWhiteSpace(prompt.OutputLanguage) && !string.Equals(prompt.OutputLanguage, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                instructionText += " Answer in " + prompt.OutputLanguage + ".";
            }
            if (string.Equals(prompt.ResponseFormat, "Json", StringComparison.OrdinalIgnoreCase))
            {
                instructionText += " Return valid JSON when possible.";
            }
            // The pattern skips a null or non-positive length, so 0 means no length hint.
            if (prompt.MaxResponseLength is > 0)
            {
                instructionText += $" Keep the response under {prompt.MaxResponseLength} characters when possible, but do not return malformed JSON.";
            }

            return BuildAiMessage(instructionText, payload, tablePayload);
        }

        /// <summary>
        /// Replaces each &lt;Name&gt; in the text whose name matches one of the prompt's
        /// datasources with that datasource's serialized payload. Unknown names, such as HTML-like
        /// tags, are left untouched.
        /// </summary>
        private async Task<string> ReplaceDatasourcePlaceholdersAsync(
            PromptInfo prompt,
            string text,
            RuntimeRequestData requestData,
            CancellationToken cancellationToken)
        {
            // Blank text and text without placeholders are returned unchanged with no datasource
            // loading.
            if (string.IsNullOrWhiteSpace(text))
                return text;

            var matches = DatasourcePlaceholderRegex.Matches(text);
            if (matches.Count == 0)
                return text;

            // Keys ignore case, so "<Orders>" and "<orders>" share one load and one replacement
            // value.
            var replacements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A disabled datasource is loaded only for a placeholder written in the prompt's own
            // system message or prompt text, never for one that a request parameter brought in.
            var writtenNames = DatasourcePlaceholderRegex.Matches(prompt.SystemMessage + "\n" + prompt.PromptText).Select(match => match.Groups["name"].Value.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Names are trimmed and deduplicated before loading, so a datasource repeated in the
            // text is loaded only once.
            foreach (var datasourceName in matches.Select(match => match.Groups["name"].Value.Trim()).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var datasource = prompt.DataSources.FirstOrDefault(item =>
                    string.Equals(item.Name, datasourceName, StringComparison.OrdinalIgnoreCase));
                // && binds tighter than ||, so a source is skipped when it is unknown, or when it
                // is disabled and its name was not written in the prompt itself.
                if (datasource == null || !datasource.IsEnabled && !writtenNames.Contains(datasourceName))
                    continue;

                // Each placeholder loads only its own datasource, regardless of what the vector or
                // live steps already loaded.
                var contexts = await BuildSingleDatasourceContextAsync(prompt, datasource, requestData, cancellationToken);
                replacements[datasourceName] = SerializeDatasourcePlaceholderValue(contexts);
                _logService.Log(prompt, $"Datasource placeholder <{datasourceName}> loaded. RequestId={requestData.RequestId}; contextCount={contexts.Count}; selectedRows={contexts.Sum(context => context.SelectedRowCount)}.");
            }

            // Nothing matched a datasource, so the original string is returned without running
            // Replace.
            if (replacements.Count == 0)
                return text;

            // Matches are looked up by their trimmed name, so "< Orders >" is replaced as well. A
            // match with no entry keeps its original text.
            return DatasourcePlaceholderRegex.Replace(text, match =>
            {
                var name = match.Groups["name"].Value.Trim();
                return replacements.TryGetValue(name, out var value) ? value : match.Value;
            });
        }

        /// <summary>
        /// Loads one datasource through the normal builder by wrapping a copy of it in a one-source
        /// copy of the prompt. The copy is forced to enabled, so a disabled source can still be
        /// pulled in by a placeholder written in the prompt.
        /// </summary>
        private async Task<IReadOnlyList<DatasourceRuntimeContext>> BuildSingleDatasourceContextAsync(
            PromptInfo prompt,
            PromptDataSourceInfo datasource,
            RuntimeRequestData requestData,
            CancellationToken cancellationToken)
        {
            // The clone is a new object, so forcing IsEnabled here leaves the stored datasource as
            // it was.
            var clone = CloneDatasourceInfo(datasource);
            clone.IsEnabled = true;
            // The temporary prompt copies the listed settings of the original but carries only the
            // cloned datasource, so the builder loads just that one.
            var tempPrompt = new PromptInfo
            {
                Id = prompt.Id,
                Name = prompt.Name,
                GroupId = prompt.GroupId,
                AiProvider = prompt.AiProvider,
                EmbeddingModel = prompt.EmbeddingModel,
                OutputLanguage = prompt.OutputLanguage,
                SystemMessage = prompt.SystemMessage,
                PromptText = prompt.PromptText,
                ChatUserMessage = prompt.ChatUserMessage,
                ChatPayloadJson = prompt.ChatPayloadJson,
                Endpoint = prompt.Endpoint,
                Method = prompt.Method,
                RequireAuth = prompt.RequireAuth,
                EnableStreaming = prompt.EnableStreaming,
                ContentType = prompt.ContentType,
                Encoding = prompt.Encoding,
                ResponseFormat = prompt.ResponseFormat,
                CorsPolicy = prompt.CorsPolicy,
                MaxResponseLength = prompt.MaxResponseLength,
                IsStarted = prompt.IsStarted,
                DataSources = new List<PromptDataSourceInfo> { clone }
            };

            // The builder may return more than one context for the single datasource; the caller
            // serializes them all.
            return await _datasourceContextBuilder.BuildAsync(tempPrompt, requestData, cancellationToken);
        }

        private static PromptDataSourceInfo CloneDatasourceInfo(PromptDataSourceInfo datasource)
        {
            // Scalar settings are copied as is. Settings gets a deep copy, so the clone shares no
            // JSON nodes with the original, and it falls back to an empty JObject if the copy is
            // not a JObject.
            return new PromptDataSourceInfo
            {
                Id = datasource.Id,
                Type = datasource.Type,
                Name = datasource.Name,
                Source = datasource.Source,
                Description = datasource.Description,
                IsEnabled = datasource.IsEnabled,
                EnableAutoSync = datasource.EnableAutoSync,
                SyncIntervalMinutes = datasource.SyncIntervalMinutes,
                Settings = datasource.Settings.DeepClone() as JObject ?? new JObject()
            };
        }

        /// <summary>
        /// A single context is written as one JSON object and several as an array; no contexts
        /// gives "[]".
        /// </summary>
        private static string SerializeDatasourcePlaceholderValue(IReadOnlyList<DatasourceRuntimeContext> contexts)
        {
            var payloads = CreateAiDatasourcePayloads(contexts);
            var payloadValue = payloads.Count == 1 ? (object)payloads[0] : payloads;
            var objectJson = JsonConvert.SerializeObject(payloadValue, Formatting.None);
            // If the object form exceeds 256,000 characters, the table form is returned whatever
            // its length; no rows are dropped here.
            if (objectJson.Length <= MaxContextCharacters)
                return objectJson;

            var tablePayloads = CreateAiDatasourcePayloads(contexts, useTableRows: true);
            var tablePayloadValue = tablePayloads.Count == 1 ? (object)tablePayloads[0] : tablePayloads;
            return JsonConvert.SerializeObject(tablePayloadValue, Formatting.None);
        }

        /// <summary>
        /// Selects the object-row or column/row shape for every context in one pass, keeping their
        /// order.
        /// </summary>
        private static List<object> CreateAiDatasourcePayloads(IReadOnlyList<DatasourceRuntimeContext> contexts, bool useTableRows = false)
        {
            return contexts.Select<DatasourceRuntimeContext, object>(context => useTableRows ? CreateAiDatasourceTablePayload(context) : CreateAiDatasourcePayload(context)).ToList();
        }

        /// <summary>
        /// Two anonymous shapes are used so the "fields" key appears only when at least one field
        /// has a description or default value.
        /// </summary>
        private static object CreateAiDatasourcePayload(DatasourceRuntimeContext context)
        {
            var fields = CreateFieldDetails(context);
            var rows = CreateAiRows(context);

            if (fields.Count == 0)
            {
                return new
                {
                    type = context.Type,
                    name = context.Name,
                    source = context.Source,
                    description = context.Description,
                    filterQuery = context.FilterQuery,
                    retrievalQuery = context.RetrievalQuery,
                    totalRowCount = context.TotalRowCount,
                    candidateRowCount = context.CandidateRowCount,
                    selectedRowCount = context.SelectedRowCount,
                    error = context.Error,
                    rows
                };
            }

            return new
            {
                type = context.Type,
                name = context.Name,
                source = context.Source,
                description = context.Description,
                filterQuery = context.FilterQuery,
                retrievalQuery = context.RetrievalQuery,
                totalRowCount = context.TotalRowCount,
                candidateRowCount = context.CandidateRowCount,
                selectedRowCount = context.SelectedRowCount,
                error = context.Error,
                rows,
                fields
            };
        }

        /// <summary>
        /// Each row becomes an array aligned to the columns list, with null for a missing cell. For
        /// example, columns [id, name] and row {name: "A"} give [null, "A"].
        /// </summary>
        private static object CreateAiDatasourceTablePayload(DatasourceRuntimeContext context)
        {
            var fields = CreateFieldDetails(context);
            var columns = CreateTableColumns(context);
            var rows = CreateAiRows(context)
                .Select(row => columns.Select(column => row.TryGetValue(column, out var value) ? value : null).ToList())
                .ToList();

            if (fields.Count == 0)
            {
                return new
                {
                    type = context.Type,
                    name = context.Name,
                    source = context.Source,
                    description = context.Description,
                    filterQuery = context.FilterQuery,
                    retrievalQuery = context.RetrievalQuery,
                    totalRowCount = context.TotalRowCount,
                    candidateRowCount = context.CandidateRowCount,
                    selectedRowCount = context.SelectedRowCount,
                    error = context.Error,
                    rowFormat = "columns_rows",
                    columns,
                    rows
                };
            }

            return new
            {
                type = context.Type,
                name = context.Name,
                source = context.Source,
                description = context.Description,
                filterQuery = context.FilterQuery,
                retrievalQuery = context.RetrievalQuery,
                totalRowCount = context.TotalRowCount,
                candidateRowCount = context.CandidateRowCount,
                selectedRowCount = context.SelectedRowCount,
                error = context.Error,
                rowFormat = "columns_rows",
                columns,
                rows,
                fields
            };
        }

        /// <summary>
        /// Every sample row passes through FilterAiRow, so both payload shapes see the same cells.
        /// </summary>
        private static List<Dictionary<string, object?>> CreateAiRows(DatasourceRuntimeContext context)
        {
            return context.SampleRows
                .Select(row => FilterAiRow(context, row))
                .ToList();
        }

        /// <summary>
        /// When omission is off, the original row instance is returned. When it is on, a cell is
        /// kept if its field has a description or its value is not empty. For example, {a: "", b:
        /// "x"} with no descriptions becomes {b: "x"}.
        /// </summary>
        private static Dictionary<string, object?> FilterAiRow(DatasourceRuntimeContext context, Dictionary<string, object?> row)
        {
            if (!context.OmitEmptyFieldsWithoutDescription)
                return row;

            // Fields are grouped by name without regard to case, and the first field of each group
            // supplies the description.
            var describedFields = context.Fields
                .Where(field => !string.IsNullOrWhiteSpace(field.Name))
                .GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // The new row uses the source row's key comparer, so later lookups behave as they did
            // on the original.
            var filteredRow = new Dictionary<string, object?>(row.Comparer);

            foreach (var cell in row)
            {
                if ((describedFields.TryGetValue(cell.Key, out var field) && !string.IsNullOrWhiteSpace(field.Description)) || !IsEmptyAiValue(cell.Value))
                    filteredRow[cell.Key] = cell.Value;
            }

            return filteredRow;
        }

        /// <summary>
        /// Only fields with a description or a default value are sent as metadata; the rest add
        /// nothing for the model.
        /// </summary>
        private static List<Dictionary<string, string>> CreateFieldDetails(DatasourceRuntimeContext context)
        {
            return context.Fields
                .Where(HasUsefulFieldMetadata)
                .Select(field => new Dictionary<string, string>
                {
                    ["name"] = field.Name,
                    ["description"] = field.Description,
                    ["dataType"] = field.DataType,
                    ["defaultValue"] = field.DefaultValue
                })
                .ToList();
        }

        /// <summary>
        /// Columns come first in field order, then any extra row keys in the order they appear. The
        /// set is ordinal, so "Id" and "id" become two columns.
        /// </summary>
        private static List<string> CreateTableColumns(DatasourceRuntimeContext context)
        {
            var columns = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var rows = CreateAiRows(context);

            foreach (var field in context.Fields)
            {
                if (string.IsNullOrWhiteSpace(field.Name))
                    continue;

                // With omission on, a field without a description becomes a column only if some
                // filtered row has a non-empty value for it.
                var hasContent = !context.OmitEmptyFieldsWithoutDescription
                    || !string.IsNullOrWhiteSpace(field.Description)
                    || rows.Any(row => row.TryGetValue(field.Name, out var value) && !IsEmptyAiValue(value));
                if (hasContent && seen.Add(field.Name))
                    columns.Add(field.Name);
            }

            // Row keys not declared as fields still get columns, so no cell kept by FilterAiRow is
            // lost in the table form.
            foreach (var row in rows)
            {
                foreach (var key in row.Keys)
                {
                    if (!string.IsNullOrWhiteSpace(key) && seen.Add(key))
                        columns.Add(key);
                }
            }

            return columns;
        }

        /// <summary>
        /// Null, blank strings, JSON null or undefined, blank JSON strings, and empty arrays or
        /// objects count as empty. Zero and false do not.
        /// </summary>
        private static bool IsEmptyAiValue(object? value)
        {
            if (value == null)
                return true;

            if (value is string text)
                return string.IsNullOrWhiteSpace(text);

            if (value is JValue jsonValue)
                return jsonValue.Type == JTokenType.Null ||
                       jsonValue.Type == JTokenType.Undefined ||
                       (jsonValue.Type == JTokenType.String && string.IsNullOrWhiteSpace(jsonValue.Value<string>()));

            if (value is JArray array)
                return array.Count == 0;

            return value is JObject obj && obj.Count == 0;
        }

        private static bool HasUsefulFieldMetadata(FieldRuntimeContext field)
        {
            return !string.IsNullOrWhiteSpace(field.Description) ||
                   !string.IsNullOrWhiteSpace(field.DefaultValue);
        }

        /// <summary>
        /// The chat system message is fixed text plus the prompt name and, unless the language is
        /// blank or "Auto", a language instruction.
        /// </summary>
        private static string BuildChatSystemMessage(PromptInfo prompt)
        {
            var promptName = string.IsNullOrWhiteSpace(prompt.Name) ? "this prompt" : prompt.Name;
            var instruction = "You are an AI assistant for " + promptName + ". Answer the user's question by using the provided datasource context. " +
                              "Do not use the prediction prompt or prediction system message. " +
                              "Answer directly and concisely. Put the final answer first. Do not provide evidence, long explanations, examples, or datasource mechanics unless the user explicitly asks for them. " +
                              "Do not mention retrieved rows, selected rows, top rows, vector search, sample rows, or internal context size. " +
                              "If the datasource context is insufficient to answer exactly, say so in one short sentence and ask for the missing condition only if needed.";
            if (!string.IsNullOrWhiteSpace(prompt.OutputLanguage) && !string.Equals(prompt.OutputLanguage, "Auto", StringComparison.OrdinalIgnoreCase))
                instruction += " Answer in " + prompt.OutputLanguage + ".";

            return instruction;
        }

        /// <summary>
        /// Copies the prompt but keeps only enabled datasources that have no vector context, so
        /// they can be loaded live.
        /// </summary>
        private static PromptInfo CreateLivePrompt(PromptInfo prompt, IReadOnlyList<DatasourceRuntimeContext> vectorContexts)
        {
            return new PromptInfo
            {
                Id = prompt.Id,
                Name = prompt.Name,
                GroupId = prompt.GroupId,
                AiProvider = prompt.AiProvider,
                EmbeddingModel = prompt.EmbeddingModel,
                OutputLanguage = prompt.OutputLanguage,
                SystemMessage = prompt.SystemMessage,
                PromptText = prompt.PromptText,
                ChatUserMessage = prompt.ChatUserMessage,
                ChatPayloadJson = prompt.ChatPayloadJson,
                Endpoint = prompt.Endpoint,
                Method = prompt.Method,
                RequireAuth = prompt.RequireAuth,
                EnableStreaming = prompt.EnableStreaming,
                ContentType = prompt.ContentType,
                Encoding = prompt.Encoding,
                ResponseFormat = prompt.ResponseFormat,
                CorsPolicy = prompt.CorsPolicy,
                MaxResponseLength = prompt.MaxResponseLength,
                IsStarted = prompt.IsStarted,
                DataSources = prompt.DataSources
                    .Where(datasource => datasource.IsEnabled && !HasVectorContext(datasource, vectorContexts))
                    .ToList()
            };
        }

        /// <summary>
        /// A datasource counts as covered only when type, name and source all match a vector
        /// context, ignoring case.
        /// </summary>
        private static bool HasVectorContext(PromptDataSourceInfo datasource, IReadOnlyList<DatasourceRuntimeContext> vectorContexts)
        {
            return vectorContexts.Any(context =>
                string.Equals(context.Type, datasource.Type, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(context.Name, datasource.Name, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(context.Source, datasource.Source, StringComparison.OrdinalIgnoreCase));
        }

        private AiMessageBuildResult BuildChatUserMessage(
            PromptInfo prompt,
            RuntimeRequestData requestData,
            IReadOnlyList<DatasourceRuntimeContext> datasourceContexts)
        {
            // Blank history entries are dropped before the last 20 are taken, so up to 20
            // non-blank messages are kept.
            var historyArray = JArray.FromObject(requestData.ChatHistory
                .Where(item => !string.IsNullOrWhiteSpace(item.Content))
                .TakeLast(20)
                .Select(item => new { role = item.Role, content = item.Content })
                .ToArray());

            var requestParams = JObject.FromObject(requestData.Parameters);
            // A blank ChatPayloadJson falls back to the default template.
            var template = string.IsNullOrWhiteSpace(prompt.ChatPayloadJson)
                ? ChatPromptDefaults.PayloadJson
                : prompt.ChatPayloadJson;

            // The same template is rendered twice, once with object rows and once with column/row
            // rows, so BuildAiMessage can switch forms.
            var renderData = new ChatPayloadTemplateData(
                prompt.Name,
                prompt.OutputLanguage,
                historyArray,
                requestParams,
                requestData.ChatMessage,
                JArray.FromObject(CreateAiDatasourcePayloads(datasourceContexts)));
            var tableRenderData = new ChatPayloadTemplateData(
                prompt.Name,
                prompt.OutputLanguage,
                historyArray,
                requestParams,
                requestData.ChatMessage,
                JArray.FromObject(CreateAiDatasourcePayloads(datasourceContexts, useTableRows: true)));

            var payload = ChatPayloadTemplateRenderer.Render(template, renderData);
            var tablePayload = ChatPayloadTemplateRenderer.Render(template, tableRenderData);
            // The row-format marker is added only when the rendered template does not already set
            // it.
            tablePayload["datasourceRowFormat"] ??= "columns_rows";

            var instructionText = string.IsNullOrWhiteSpace(prompt.ChatUserMessage)
                ? ChatPromptDefaults.UserMessage
                : prompt.ChatUserMessage;
            // Request parameters are substituted into the chat instruction just as they are for
            // prediction text.
            instructionText = _templateService.Replace(instructionText, requestData.Parameters);
            if (prompt.MaxResponseLength is > 0)
            {
                instructionText += $" Keep the response under {prompt.MaxResponseLength} characters when possible.";
            }

            return BuildAiMessage(instructionText, payload, tablePayload);
        }

        /// <summary>
        /// Tries three forms in turn. It uses the object form if it fits 256,000 characters, then
        /// the table form with an extra note on the encoding, then a table form with rows removed.
        /// For example, a 300,000-character object message moves on to the table form.
        /// </summary>
        private static AiMessageBuildResult BuildAiMessage(string instruction, object payload, object tablePayload)
        {
            var payloadToken = JToken.FromObject(payload);
            var json = payloadToken.ToString(Formatting.None);
            var fullMessage = instruction + Environment.NewLine + Environment.NewLine + json;

            if (fullMessage.Length <= MaxContextCharacters)
                return new AiMessageBuildResult(fullMessage, AiDatasourcePayloadMetrics.FromPayload(payloadToken));

            var tableInstruction = instruction + " Datasource rows may be encoded as rowFormat=columns_rows, where each row array follows the columns order.";
            var tablePayloadToken = JToken.FromObject(tablePayload);
            var tableJson = tablePayloadToken.ToString(Formatting.None);
            var tableMessage = tableInstruction + Environment.NewLine + Environment.NewLine + tableJson;
            if (tableMessage.Length > MaxContextCharacters)
            {
                return ReduceTableMessageToBudget(tableInstruction, tablePayloadToken);
            }

            return new AiMessageBuildResult(tableMessage, AiDatasourcePayloadMetrics.FromPayload(tablePayloadToken));
        }

        /// <summary>
        /// Without a datasources array there is nothing to trim, so the message is cut to its first
        /// 256,000 characters.
        /// </summary>
        private static AiMessageBuildResult ReduceTableMessageToBudget(string instruction, JToken payloadToken)
        {
            if (payloadToken["datasources"] is not JArray datasources)
            {
                var fallback = instruction + Environment.NewLine + Environment.NewLine + payloadToken.ToString(Formatting.None);
                return new AiMessageBuildResult(fallback.Length <= MaxContextCharacters ? fallback : fallback[..MaxContextCharacters], AiDatasourcePayloadMetrics.FromPayload(payloadToken));
            }

            // Each pass serializes the payload again and checks the length, removing one row per
            // pass until the message fits.
            while (true)
            {
                var json = payloadToken.ToString(Formatting.None);
                var message = instruction + Environment.NewLine + Environment.NewLine + json;
                if (message.Length <= MaxContextCharacters)
                    return new AiMessageBuildResult(message, AiDatasourcePayloadMetrics.FromPayload(payloadToken));

                JObject? largestContext = null;
                JArray? largestRows = null;
                var largestRowCount = 0;

                // Strict > means that among datasources tied for the most rows, the first one
                // loses a row. With A and B at 10 rows each, A drops to 9, then B, and so on.
                foreach (var context in datasources.OfType<JObject>())
                {
                    if (context["rows"] is JArray rows && rows.Count > largestRowCount)
                    {
                        largestContext = context;
                        largestRows = rows;
                        largestRowCount = rows.Count;
                    }
                }

                // When no rows remain to remove, the oversized message is cut to its first 256,000
                // characters.
                if (largestContext == null || largestRows == null || largestRows.Count == 0)
                    return new AiMessageBuildResult(message[..MaxContextCharacters], AiDatasourcePayloadMetrics.FromPayload(payloadToken));

                // The last row is removed. truncatedRowCount counts the rows taken so far, and
                // selectedRowCountInContext records how many are left.
                largestRows.RemoveAt(largestRows.Count - 1);
                var truncatedRowCount = largestContext.Value<int?>("truncatedRowCount") ?? 0;
                largestContext["truncatedRowCount"] = truncatedRowCount + 1;
                largestContext["selectedRowCountInContext"] = largestRows.Count;
            }
        }

        /// <summary>
        /// Removes surrounding whitespace and then every leading and trailing slash, so " //orders/
        /// " becomes "orders".
        /// </summary>
        private static string TrimEndpoint(string endpoint)
        {
            return endpoint.Trim().Trim('/');
        }
    }

}
