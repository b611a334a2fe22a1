/*
 * Provides a test view model for one prompt, with two modes: a one-shot predict call from a JSON
 * input box, and a multi-turn chat that resends earlier turns. Both modes turn their text input
 * into a RuntimeRequestData and run it through PromptRuntimeService.Instance.ExecuteAsync with the
 * prompt's endpoint. The result is then formatted as indented JSON, plus either a readable answer
 * or a chat message. Each mode has a busy flag. Its setter raises the status text change and
 * re-queries CanExecute, so a command is disabled while its own request is in flight. Chat
 * messages are immutable and built only through factories that fix the sender label the history
 * builder filters on.
 */
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services;
using ObdeNix.AIBridge.Services.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;

namespace ObdeNix.AIBridge.ViewModels
{
    public sealed class PromptTestViewModel : ViewModelBase
    {
        /// <summary>
        /// Caps the sample rows per datasource in the chat API output; the predict output leaves
        /// rows out entirely.
        /// </summary>
        private const int MaxDatasourceRowsInTestResponse = 10;

        private readonly PromptInfo _prompt;

        private bool _isPredictBusy;
        private bool _isChatBusy;
        /// <summary>
        /// Starts as an empty JSON object, so the box parses and CanRunPredict is true before the
        /// user types anything.
        /// </summary>
        private string _predictInput = "{\r\n}";
        private string _predictMainOutput = string.Empty;
        private string _predictOutput = string.Empty;
        private string _chatInput = string.Empty;
        /// <summary>
        /// An empty object adds no parameters, so only "message" is set when the chat request is
        /// built.
        /// </summary>
        private string _chatParametersJson = "{\r\n}";
        private string _chatApiOutput = string.Empty;

        public PromptTestViewModel(PromptInfo prompt)
        {
            _prompt = prompt;
            Title = prompt.Name + " - Test";
            // Used for display only; requests pass the untrimmed _prompt.Endpoint. For example, "
            // /orders/ " shows as "/api/orders", and the chat preview adds "/chat".
            EndpointPreview = "/api/" + prompt.Endpoint.Trim().Trim('/');
            ChatEndpointPreview = "/api/" + prompt.Endpoint.Trim().Trim('/') + "/chat";
            ChatMessages = new ObservableCollection<PromptTestChatMessageViewModel>();
            // The canExecute lambdas read the current state on each query, so every change to
            // input or busy state must call RaisePredictCommandState or RaiseChatCommandState for
            // the UI to refresh.
            RunPredictCommand = new RelayCommand(_ => RunPredictAsync(), _ => CanRunPredict);
            SendChatCommand = new RelayCommand(_ => SendChatAsync(), _ => CanSendChat);
            ClearChatCommand = new RelayCommand(ClearChat);
        }

        public string Title { get; }

        public string EndpointPreview { get; }

        public string ChatEndpointPreview { get; }

        public ICommand RunPredictCommand { get; }

        public ICommand SendChatCommand { get; }

        public ICommand ClearChatCommand { get; }

        public ObservableCollection<PromptTestChatMessageViewModel> ChatMessages { get; }

        public string PredictInput
        {
            get => _predictInput;
            set
            {
                // Skips re-querying the command when SetProperty reports no change.
                if (!SetProperty(ref _predictInput, value))
                {
                    return;
                }
                RaisePredictCommandState();
            }
        }

        public string PredictOutput
        {
            get => _predictOutput;
            private set => SetProperty(ref _predictOutput, value);
        }

        public string PredictMainOutput
        {
            get => _predictMainOutput;
            private set => SetProperty(ref _predictMainOutput, value);
        }

        public string ChatInput
        {
            get => _chatInput;
            set
            {
                if (!SetProperty(ref _chatInput, value))
                {
                    return;
                }
                RaiseChatCommandState();
            }
        }

        public string ChatParametersJson
        {
            get => _chatParametersJson;
            set => SetProperty(ref _chatParametersJson, value);
        }

        public string ChatApiOutput
        {
            get => _chatApiOutput;
            private set => SetProperty(ref _chatApiOutput, value);
        }

        public bool IsPredictBusy
        {
            get => _isPredictBusy;
            private set
            {
                if (!SetProperty(ref _isPredictBusy, value))
                {
                    return;
                }
                // PredictStatusText is computed from the flag, so its change has to be raised here
                // by hand.
                OnPropertyChanged(nameof(PredictStatusText));
                RaisePredictCommandState();
            }
        }

        public bool IsChatBusy
        {
            get => _isChatBusy;
            private set
            {
                if (!SetProperty(ref _isChatBusy, value))
                {
                    return;
                }
                OnPropertyChanged(nameof(ChatStatusText));
                RaiseChatCommandState();
            }
        }

        public string PredictStatusText => IsPredictBusy ? "Running..." : string.Empty;

        public string ChatStatusText => IsChatBusy ? "Thinking..." : string.Empty;

        /// <summary>
        /// Whitespace-only input counts as empty and keeps the button disabled.
        /// </summary>
        private bool CanRunPredict => !IsPredictBusy && !string.IsNullOrWhiteSpace(PredictInput);

        private bool CanSendChat => !IsChatBusy && !string.IsNullOrWhiteSpace(ChatInput);

        private async void RunPredictAsync()
        {
            // Guards against a second run when Execute is invoked without checking CanExecute
            // first.
            if (IsPredictBusy)
            {
                return;
            }

            IsPredictBusy = true;
            try
            {
                // Invalid JSON makes ParsePredictInput throw; the catch below shows that message
                // in both output boxes.
                var request = ParsePredictInput(PredictInput);
                // Predict uses the prompt's configured method, whereas chat always sends POST.
                var result = await PromptRuntimeService.Instance.ExecuteAsync(_prompt.Endpoint, _prompt.Method, request, CancellationToken.None);
                PredictMainOutput = FormatMainAnswer(result);
                PredictOutput = FormatResult(result);
            }
            catch (Exception ex)
            {
                PredictMainOutput = ex.Message;
                PredictOutput = ex.Message;
            }
            finally
            {
                // Resetting in finally re-enables the command even after an exception.
                IsPredictBusy = false;
            }
        }

        private async void SendChatAsync()
        {
            // The trimmed text is both what is sent and what appears in the chat.
            var userMessage = ChatInput.Trim();
            if (string.IsNullOrWhiteSpace(userMessage) || IsChatBusy)
            {
                return;
            }

            // Only User and AI messages become history, so System messages (errors and validation
            // notes) are never resent. AI maps to "assistant". The new message is not in
            // ChatMessages yet, so appending it below puts it last exactly once.
            var history = ChatMessages
                .Where(item => item.Sender == "User" || item.Sender == "AI")
                .Select(item => new RuntimeChatHistoryMessage
                {
                    Role = item.Sender == "AI" ? "assistant" : "user",
                    Content = item.Message
                })
                .ToList();
            history.Add(new RuntimeChatHistoryMessage { Role = "user", Content = userMessage });
            RuntimeRequestData request;
            try
            {
                // Only JSON errors from the parameters box are caught here. The chat input is left
                // untouched so the user can fix the parameters and resend.
                request = BuildChatRequestData(userMessage, ChatParametersJson, history);
            }
            catch (System.Text.Json.JsonException)
            {
                var validationMessage = LocalizationService.GetString("InvalidChatParametersJson", "Chat parameters must be a valid JSON object.");
                ChatApiOutput = validationMessage;
                ChatMessages.Add(PromptTestChatMessageViewModel.System(validationMessage, string.Empty));
                return;
            }

            // The input is cleared and the user message shown only after the request was built
            // successfully.
            ChatInput = string.Empty;
            ChatMessages.Add(PromptTestChatMessageViewModel.User(userMessage));

            IsChatBusy = true;
            try
            {
                var result = await PromptRuntimeService.Instance.ExecuteAsync(_prompt.Endpoint, "POST", request, CancellationToken.None);
                ChatApiOutput = FormatChatResult(result);
                // A failed result is added as a System message, which the history filter drops on
                // the next turn.
                ChatMessages.Add(result.IsSuccess
                    ? PromptTestChatMessageViewModel.Assistant(result.Answer, BuildDatasourceUsage(result))
                    : PromptTestChatMessageViewModel.System(result.ErrorMessage, BuildDatasourceUsage(result)));
            }
            catch (Exception ex)
            {
                ChatApiOutput = ex.Message;
                ChatMessages.Add(PromptTestChatMessageViewModel.System(ex.Message, string.Empty));
            }
            finally
            {
                IsChatBusy = false;
            }
        }

        private void ClearChat()
        {
            // History is rebuilt from ChatMessages on each send, so clearing also resets the
            // context sent with later turns.
            ChatMessages.Clear();
            ChatApiOutput = string.Empty;
        }

        /// <summary>
        /// Keeps the exact text in RawBody and flattens a top-level object into Parameters. String
        /// values lose their quotes, and other values become compact JSON. For example,
        /// {"id":5,"name":"a","tags":[1,2]} gives id="5", name="a", tags="[1,2]". A non-object root
        /// such as [1,2] is stored under "body". Blank input returns with no parameters, and null
        /// input gives an empty RawBody.
        /// </summary>
        private static RuntimeRequestData ParsePredictInput(string input)
        {
            var request = new RuntimeRequestData { RawBody = input ?? string.Empty };
            if (string.IsNullOrWhiteSpace(input))
            {
                return request;
            }

            var token = JToken.Parse(input);
            if (token is JObject obj)
            {
                foreach (var property in obj.Properties())
                {
                    request.Parameters[property.Name] = property.Value.Type == JTokenType.String
                        ? property.Value.Value<string>() ?? string.Empty
                        : property.Value.ToString(Formatting.None);
                }
            }
            else
            {
                request.Parameters["body"] = token.ToString(Formatting.None);
            }

            return request;
        }

        /// <summary>
        /// Flattens the parameters object the same way, but with System.Text.Json. Malformed JSON
        /// or a non-object root throws JsonException, which SendChatAsync catches. The message is
        /// stored both as ChatMessage and as the "message" parameter.
        /// </summary>
        internal static RuntimeRequestData BuildChatRequestData(string message, string parametersJson, IEnumerable<RuntimeChatHistoryMessage> history)
        {
            var request = new RuntimeRequestData
            {
                IsChat = true,
                ChatMessage = message,
                RawBody = parametersJson ?? string.Empty
            };

            if (!string.IsNullOrWhiteSpace(parametersJson))
            {
                // The document is disposed at the end of this block; GetString and GetRawText
                // return strings, so the parameter values do not depend on it afterwards.
                using var document = System.Text.Json.JsonDocument.Parse(parametersJson);
                if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    throw new System.Text.Json.JsonException("Chat parameters must be a JSON object.");
                }

                foreach (var property in document.RootElement.EnumerateObject())
                {
                    request.Parameters[property.Name] = property.Value.ValueKind == System.Text.Json.JsonValueKind.String
                        ? property.Value.GetString() ?? string.Empty
                        : property.Value.GetRawText();
                }
            }

            // Assigned after the parameters loop, so it overrides any "message" key in the
            // parameters JSON.
            request.Parameters["message"] = message;
            // Keeps the newest 20 entries, including the current message as the last one. For
            // example, 30 entries send entries 11 to 30.
            foreach (var item in history.TakeLast(20))
            {
                request.ChatHistory.Add(item);
            }

            return request;
        }

        private static string FormatResult(PromptRuntimeResult result)
        {
            return FormatResult(result, includeDatasourceData: false);
        }

        internal static string FormatChatResult(PromptRuntimeResult result)
        {
            return FormatResult(result, includeDatasourceData: true);
        }

        /// <summary>
        /// Both overloads share this serializer; only the chat overload adds datasourceData with up
        /// to MaxDatasourceRowsInTestResponse sample rows each.
        /// </summary>
        private static string FormatResult(PromptRuntimeResult result, bool includeDatasourceData)
        {
            // NullValueHandling.Ignore drops datasourceData when it is null (the predict case),
            // along with any null answer or error.
            return JsonConvert.SerializeObject(new
            {
                endpoint = result.Endpoint,
                prompt = result.PromptName,
                answer = result.Answer,
                error = result.ErrorMessage,
                datasources = result.DatasourceContexts
                    .Select(datasource => new
                    {
                        type = datasource.Type,
                        name = datasource.Name,
                        candidateRows = datasource.CandidateRowCount,
                        totalRows = datasource.TotalRowCount,
                        selectedRows = datasource.SelectedRowCount,
                        error = datasource.Error
                    })
                    .ToList(),
                datasourceData = includeDatasourceData
                    ? result.DatasourceContexts.Select(datasource => new
                    {
                        type = datasource.Type,
                        name = datasource.Name,
                        source = datasource.Source,
                        filter = datasource.FilterQuery,
                        candidateRows = datasource.CandidateRowCount,
                        totalRows = datasource.TotalRowCount,
                        selectedRows = datasource.SelectedRowCount,
                        rows = datasource.SampleRows.Take(MaxDatasourceRowsInTestResponse).ToList(),
                        error = datasource.Error
                    }).ToList()
                    : null,
                timestamp = result.Timestamp
            }, Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        private static string FormatMainAnswer(PromptRuntimeResult result)
        {
            // A failed result shows its error message in place of an answer.
            if (!result.IsSuccess)
            {
                return result.ErrorMessage;
            }

            // Strips a code fence and then pretty-prints the text if it parses as JSON. For
            // example, "```json\n{\"a\":1}\n```" becomes an indented {"a": 1}.
            var answer = CleanAnswer(result.Answer);
            if (string.IsNullOrWhiteSpace(answer))
            {
                return string.Empty;
            }

            try
            {
                // Text that is not JSON throws here and falls back to the cleaned text unchanged.
                return JToken.Parse(answer).ToString(Formatting.Indented);
            }
            catch
            {
                return answer;
            }
        }

        /// <summary>
        /// Only text that starts with a fence is altered. The first line, which holds the opening
        /// fence and any language tag, is dropped, then a trailing fence is removed and the rest
        /// trimmed. With no newline, only the closing fence is removed, so "```abc```" becomes
        /// "```abc".
        /// </summary>
        private static string CleanAnswer(string answer)
        {
            var text = answer.Trim();
            if (!text.StartsWith("```", StringComparison.Ordinal))
            {
                return text;
            }

            var firstLineEnd = text.IndexOf('\n');
            if (firstLineEnd >= 0)
            {
                text = text[(firstLineEnd + 1)..];
            }

            if (text.EndsWith("```", StringComparison.Ordinal))
            {
                text = text[..^3];
            }

            return text.Trim();
        }

        /// <summary>
        /// Produces one line per datasource, such as "{Type} Orders: 120 total, 5 selected"; with
        /// no datasources the chat message gets an empty usage string.
        /// </summary>
        private static string BuildDatasourceUsage(PromptRuntimeResult result)
        {
            if (result.DatasourceContexts.Count == 0)
            {
                return string.Empty;
            }

            return string.Join(Environment.NewLine, result.DatasourceContexts.Select(datasource =>
                $"{datasource.Type} {datasource.Name}: {datasource.TotalRowCount} total, {datasource.SelectedRowCount} selected"));
        }

        /// <summary>
        /// The cast always succeeds because the constructor creates a RelayCommand.
        /// </summary>
        private void RaisePredictCommandState()
        {
            (RunPredictCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        private void RaiseChatCommandState()
        {
            (SendChatCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// An immutable chat entry whose Sender is one of "User", "AI" or "System". SendChatAsync
    /// matches the first two exactly when it rebuilds history.
    /// </summary>
    public sealed class PromptTestChatMessageViewModel
    {
        private PromptTestChatMessageViewModel(string sender, string message, string datasourceUsage)
        {
            Sender = sender;
            Message = message;
            DatasourceUsage = datasourceUsage;
            // Records local time at creation; TimestampText shows it in 24-hour form.
            Timestamp = DateTime.Now;
        }

        public string Sender { get; }

        public string Message { get; }

        public string DatasourceUsage { get; }

        public DateTime Timestamp { get; }

        public string TimestampText => Timestamp.ToString("HH:mm:ss");

        public static PromptTestChatMessageViewModel User(string message) => new("User", message, string.Empty);

        public static PromptTestChatMessageViewModel Assistant(string message, string datasourceUsage) => new("AI", message, datasourceUsage);

        public static PromptTestChatMessageViewModel System(string message, string datasourceUsage) => new("System", message, datasourceUsage);
    }
}
