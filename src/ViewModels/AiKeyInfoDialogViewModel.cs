/*
 * Backs the AI key dialog. The constructor loads a stored key, or blanks for a new one, into
 * bindable properties; Save checks them and builds AiKey before raising CloseRequested; TestModel
 * sends one chat completion with the current values and saves nothing. The stored API key is never
 * shown: ApiKey holds a mask, and ResolveApiKey swaps the real key back in while the text still
 * equals it. Each editable setter calls ResetTestStatus, which clears a stale result and
 * re-queries the test command, and IsTestingModel blocks a second test while one runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services;
using ObdeNix.AIBridge.Services.Runtime;

namespace ObdeNix.AIBridge.ViewModels
{
    /// <summary>
    /// The AI key counterpart of EmbeddingModelInfoDialogViewModel: the same fields and rules, with
    /// chat model names and a connection test through AiChatClient.
    /// </summary>
    public sealed class AiKeyInfoDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Last entry of every model list; while it is selected the model name comes from
        /// CustomModelName.
        /// </summary>
        private const string OtherModelOption = "Other";
        private readonly RelayCommand _testModelCommand;
        private string _name = string.Empty;
        private string _selectedProvider = string.Empty;
        private string _selectedModelName = string.Empty;
        private string _apiKey = string.Empty;
        private string _baseUrl = string.Empty;
        private string _customModelName = string.Empty;
        private bool _isTestingModel;
        private string _testStatusText = string.Empty;

        /// <summary>
        /// Both are set once in the constructor; comparing the bound text with the mask is how
        /// ResolveApiKey tells an untouched key from an edited one.
        /// </summary>
        private readonly string _originalApiKey = string.Empty;
        private readonly string _maskedOriginalApiKey = string.Empty;

        /// <summary>
        /// The test command must exist before the properties below are set, because their setters
        /// call ResetTestStatus. A null key means a new one.
        /// </summary>
        public AiKeyInfoDialogViewModel(AiKeyInfo? aiKey)
        {
            AiKeyId = aiKey?.Id;
            Providers = new ObservableCollection<string>
            {
                "OpenAI",
                "OpenRouter",
                "Azure OpenAI",
                "Custom"
            };
            ModelNames = new ObservableCollection<string>();
            SaveCommand = new RelayCommand(Save);
            // CanExecute reads CanTestModel, which is re-queried through RaiseCanExecuteChanged
            // from ResetTestStatus and the IsTestingModel setter.
            _testModelCommand = new RelayCommand(_ => TestModel(), _ => CanTestModel);
            TestModelCommand = _testModelCommand;

            Name = aiKey?.Name ?? string.Empty;
            // The provider is set before the model list is built, since ApplyModelOptions picks
            // defaults from SelectedProvider; this setter already builds the list once with an
            // empty model, and the last line reapplies the stored model.
            SelectedProvider = EnsureProvider(aiKey?.Provider);
            // The real key stays in the readonly field; the bound ApiKey holds the masked form.
            _originalApiKey = aiKey?.ApiKey ?? string.Empty;
            _maskedOriginalApiKey = EmbeddingModelInfoDialogViewModel.MaskApiKey(_originalApiKey);
            // A blank stored key shows an empty box rather than a mask, and ResolveApiKey then
            // uses typed text as it is.
            ApiKey = string.IsNullOrWhiteSpace(_originalApiKey) ? string.Empty : _maskedOriginalApiKey;
            BaseUrl = aiKey?.BaseUrl ?? string.Empty;
            ApplyModelOptions(aiKey?.ModelName);
        }

        /// <summary>
        /// Raised only by Save, with true, after AiKey holds the checked values.
        /// </summary>
        public event EventHandler<bool?>? CloseRequested;

        public string? AiKeyId { get; }

        /// <summary>
        /// Starts as an empty AiKeyInfo and is replaced only by a successful Save.
        /// </summary>
        public AiKeyInfo AiKey { get; private set; } = new AiKeyInfo();

        public ObservableCollection<string> Providers { get; }

        public ObservableCollection<string> ModelNames { get; }

        public ICommand SaveCommand { get; }

        public ICommand TestModelCommand { get; }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string SelectedProvider
        {
            get => _selectedProvider;
            set
            {
                if (!SetProperty(ref _selectedProvider, value))
                {
                    return;
                }
                // The current choice, or the custom text when "Other" is selected, is carried into
                // the new provider's list: "gpt-4o" under OpenAI finds no match among OpenRouter's
                // "openai/..." ids, so "Other" is selected with CustomModelName "gpt-4o".
                ApplyModelOptions(SelectedModelName == OtherModelOption ? CustomModelName : SelectedModelName);
                ResetTestStatus();
            }
        }

        public string ApiKey
        {
            get => _apiKey;
            set
            {
                if (SetProperty(ref _apiKey, value))
                {
                    ResetTestStatus();
                }
            }
        }

        public string BaseUrl
        {
            get => _baseUrl;
            set
            {
                if (SetProperty(ref _baseUrl, value))
                {
                    ResetTestStatus();
                }
            }
        }

        public string SelectedModelName
        {
            get => _selectedModelName;
            set
            {
                if (!SetProperty(ref _selectedModelName, value))
                {
                    return;
                }
                // CustomModelVisibility is derived from this value, so its change is announced
                // here.
                OnPropertyChanged(nameof(CustomModelVisibility));
                ResetTestStatus();
            }
        }

        public string CustomModelName
        {
            get => _customModelName;
            set
            {
                if (SetProperty(ref _customModelName, value))
                {
                    ResetTestStatus();
                }
            }
        }

        public bool IsTestingModel
        {
            get => _isTestingModel;
            private set
            {
                if (!SetProperty(ref _isTestingModel, value))
                {
                    return;
                }
                // The test command's enabled state depends on this flag, so it is re-queried on
                // every change.
                _testModelCommand.RaiseCanExecuteChanged();
            }
        }

        public string TestStatusText
        {
            get => _testStatusText;
            private set => SetProperty(ref _testStatusText, value);
        }

        public Visibility CustomModelVisibility => SelectedModelName == OtherModelOption
            ? Visibility.Visible
            : Visibility.Collapsed;

        /// <summary>
        /// The key is resolved before the emptiness check, so a masked stored key counts as
        /// present.
        /// </summary>
        private bool CanTestModel => !IsTestingModel &&
                                     !string.IsNullOrWhiteSpace(SelectedProvider) &&
                                     !string.IsNullOrWhiteSpace(ResolveApiKey(ApiKey.Trim())) &&
                                     !string.IsNullOrWhiteSpace(ResolveModelName());

        /// <summary>
        /// An existing Id is kept, and a new GUID is made only for a new key.
        /// </summary>
        private void Save()
        {
            var name = Name.Trim();
            var provider = SelectedProvider.Trim();
            var apiKey = ResolveApiKey(ApiKey.Trim());
            var baseUrl = BaseUrl.Trim();
            var modelName = ResolveModelName();

            // All four are checked after trimming, so whitespace-only input fails; BaseUrl may
            // stay empty.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(provider) ||
                string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(modelName))
            {
                MessageBox.Show(LocalizationService.GetString("RequiredAiModelFields", "Name, provider, API key, and model name are required."));
                return;
            }

            AiKey = new AiKeyInfo
            {
                Id = AiKeyId ?? Guid.NewGuid().ToString(),
                Name = name,
                Provider = provider,
                ApiKey = apiKey,
                BaseUrl = baseUrl,
                ModelName = modelName
            };

            CloseRequested?.Invoke(this, true);
        }

        /// <summary>
        /// async void, so the catches and the finally must stay; the finally re-enables the
        /// command on every path.
        /// </summary>
        private async void TestModel()
        {
            // Values are read once, so edits made while the request runs do not change what is
            // tested.
            var provider = SelectedProvider.Trim();
            var apiKey = ResolveApiKey(ApiKey.Trim());
            var baseUrl = BaseUrl.Trim();
            var modelName = ResolveModelName();

            if (string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(apiKey) ||
                string.IsNullOrWhiteSpace(modelName))
            {
                MessageBox.Show(LocalizationService.GetString("RequiredTestModelFields", "Provider, API key, and model name are required."));
                return;
            }

            var testTitle = LocalizationService.GetString("AiKeyInfoTestTitle", "Test AI model");
            // A throwaway key for the request only; nothing is saved.
            var aiKey = new AiKeyInfo
            {
                Id = AiKeyId ?? Guid.NewGuid().ToString(),
                Name = string.IsNullOrWhiteSpace(Name) ? testTitle : Name.Trim(),
                Provider = provider,
                ApiKey = apiKey,
                BaseUrl = baseUrl,
                ModelName = modelName
            };

            // Set before the request so the command stays disabled for the whole test and
            // ResetTestStatus leaves the status text alone.
            IsTestingModel = true;
            TestStatusText = LocalizationService.GetString("AiKeyInfoTesting", "Testing AI model...");
            try
            {
                // Capped at 60 seconds; the token firing is reported as a timeout.
                using var cancellationTokenSource = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60));
                // ConfigureAwait(true) resumes on the captured context, which the status updates
                // and message boxes below rely on.
                var result = await AiChatClient.Instance
                    .CompleteAsync(
                        aiKey,
                        string.Empty,
                        "ObdeNix AI Bridge AI model connection test.",
                        cancellationTokenSource.Token)
                    .ConfigureAwait(true);

                if (result.IsSuccess)
                {
                    TestStatusText = LocalizationService.GetString("AiKeyInfoTestSucceeded", "AI model test succeeded.");
                    MessageBox.Show(TestStatusText, testTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                TestStatusText = LocalizationService.Format("AiKeyInfoTestFailed", "AI model test failed. {0}", EmbeddingModelInfoDialogViewModel.TrimTestMessage(result.ErrorMessage));
                MessageBox.Show(TestStatusText, testTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException, including a TaskCanceledException, is reported
                // as a timeout.
                TestStatusText = LocalizationService.GetString("AiKeyInfoTestTimedOut", "AI model test timed out.");
                MessageBox.Show(TestStatusText, testTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                TestStatusText = LocalizationService.Format("AiKeyInfoTestFailed", "AI model test failed. {0}", EmbeddingModelInfoDialogViewModel.TrimTestMessage(ex.Message));
                MessageBox.Show(TestStatusText, testTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsTestingModel = false;
            }
        }

        /// <summary>
        /// Case-insensitive match returning the list's spelling; an unknown stored provider is
        /// appended, and an empty one falls back to the first entry.
        /// </summary>
        private string EnsureProvider(string? provider)
        {
            if (string.IsNullOrWhiteSpace(provider))
            {
                return Providers[0];
            }
            foreach (var option in Providers)
            {
                if (string.Equals(option, provider, StringComparison.OrdinalIgnoreCase))
                {
                    return option;
                }
            }
            // Adding it keeps an unfamiliar stored provider selectable, so opening and saving such
            // a key keeps its provider.
            Providers.Add(provider);
            return provider;
        }

        /// <summary>
        /// Rebuilds the list for the current provider, ending with "Other". An unknown name goes to
        /// "Other" with the text carried into CustomModelName; an empty name selects the first
        /// default.
        /// </summary>
        private void ApplyModelOptions(string? preferredModel)
        {
            var model = preferredModel ?? string.Empty;
            // Captured first; when the preferred model matches a list entry or is empty,
            // CustomModelName keeps this text.
            var customModelName = CustomModelName;

            ModelNames.Clear();
            foreach (var option in GetDefaultModels(SelectedProvider))
            {
                ModelNames.Add(option);
            }
            ModelNames.Add(OtherModelOption);

            // Case-insensitive, returning the list's spelling: "GPT-4O" selects "gpt-4o". A
            // preferred model named "Other" is not taken as a match and ends in the custom branch
            // with that text.
            var matchedModel = ModelNames.FirstOrDefault(option =>
                string.Equals(option, model, StringComparison.OrdinalIgnoreCase));
            if (matchedModel != null && matchedModel != OtherModelOption)
            {
                SelectedModelName = matchedModel;
                CustomModelName = customModelName;
                return;
            }

            // For "my-model" under OpenAI nothing matches, so "Other" is selected and
            // CustomModelName becomes "my-model".
            SelectedModelName = string.IsNullOrWhiteSpace(model)
                ? (ModelNames.FirstOrDefault() ?? OtherModelOption)
                : OtherModelOption;
            CustomModelName = string.IsNullOrWhiteSpace(model) ? customModelName : model;
        }

        private string ResolveModelName()
        {
            return SelectedModelName == OtherModelOption
                ? CustomModelName.Trim()
                : SelectedModelName.Trim();
        }

        /// <summary>
        /// Text still equal to the mask means the stored key; any edit is taken as a new key.
        /// </summary>
        private string ResolveApiKey(string apiKey)
        {
            if (string.IsNullOrWhiteSpace(_originalApiKey))
            {
                return apiKey;
            }

            // Ordinal: changing only the case of the masked text counts as an edit, and that text
            // becomes the new key.
            return string.Equals(apiKey, _maskedOriginalApiKey, StringComparison.Ordinal)
                ? _originalApiKey
                : apiKey;
        }

        private void ResetTestStatus()
        {
            // While a test runs, its text stays, because every path of the finished test writes
            // its own status.
            if (!IsTestingModel)
            {
                TestStatusText = string.Empty;
            }
            _testModelCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Only OpenRouter gets the prefixed ids; AiChatClient falls back to gpt-4o when no model
        /// is set.
        /// </summary>
        private static string[] GetDefaultModels(string provider)
        {
            // Case-sensitive, but EnsureProvider has already returned the list's spelling, so a
            // key stored as "openrouter" still gets these ids.
            if (provider == "OpenRouter")
            {
                return new[]
                {
                    "openai/gpt-4o",
                    "openai/gpt-4o-mini",
                    "openai/gpt-4.1"
                };
            }

            return new[]
            {
                "gpt-4o",
                "gpt-4o-mini",
                "gpt-4.1"
            };
        }
    }
}
