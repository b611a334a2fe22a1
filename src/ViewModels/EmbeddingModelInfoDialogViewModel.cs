/*
 * Backs a dialog that creates or edits one embedding model definition. The constructor fills the
 * inputs from an existing EmbeddingModelInfo, or from defaults when given null. Save validates and
 * builds a new EmbeddingModelInfo, then raises CloseRequested with true. TestModel sends one
 * embedding request through EmbeddingClient.Instance with a 60-second timeout. A stored API key is
 * shown only in masked form, and ResolveApiKey maps an untouched mask back to the real key. The
 * model list depends on the provider and ends with an "Other" entry that switches to
 * CustomModelName; every input change calls ResetTestStatus so the test command re-evaluates
 * CanTestModel.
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
    public sealed class EmbeddingModelInfoDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Sentinel appended last to every model list; when selected, ResolveModelName reads
        /// CustomModelName instead of the list value.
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
        /// The real stored key is kept here while the ApiKey box only shows _maskedOriginalApiKey,
        /// so the key is not displayed in full.
        /// </summary>
        private readonly string _originalApiKey = string.Empty;
        private readonly string _maskedOriginalApiKey = string.Empty;

        public EmbeddingModelInfoDialogViewModel(EmbeddingModelInfo embeddingModel)
        {
            EmbeddingModelId = embeddingModel?.Id;
            // Providers must exist before EnsureProvider runs, and _testModelCommand must exist
            // before any property setter runs, because those setters call ResetTestStatus, which
            // raises CanExecuteChanged on it.
            Providers = new ObservableCollection<string>
            {
                "OpenAI",
                "OpenRouter",
                "Azure OpenAI",
                "Custom"
            };
            ModelNames = new ObservableCollection<string>();
            SaveCommand = new RelayCommand(Save);
            _testModelCommand = new RelayCommand(_ => TestModel(), _ => CanTestModel);
            TestModelCommand = _testModelCommand;

            Name = embeddingModel?.Name ?? string.Empty;
            // This setter already runs ApplyModelOptions with an empty model, selecting the
            // provider's first default model; the call at the end of the constructor then applies
            // the stored model name.
            SelectedProvider = EnsureProvider(embeddingModel?.Provider);
            _originalApiKey = embeddingModel?.ApiKey ?? string.Empty;
            _maskedOriginalApiKey = MaskApiKey(_originalApiKey);
            ApiKey = string.IsNullOrWhiteSpace(_originalApiKey) ? string.Empty : _maskedOriginalApiKey;
            BaseUrl = embeddingModel?.BaseUrl ?? string.Empty;
            ApplyModelOptions(embeddingModel?.ModelName);
        }

        public event EventHandler<bool?> CloseRequested;

        public string EmbeddingModelId { get; }

        public EmbeddingModelInfo EmbeddingModel { get; private set; }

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
                // Carries the current effective model across a provider switch: it stays selected
                // if the new list has it (case-insensitively), otherwise it becomes "Other" with
                // the name moved into CustomModelName.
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
                // CustomModelVisibility is computed from SelectedModelName, so it needs its own
                // notification here.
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
                // CanTestModel reads IsTestingModel, so the command is told to requery whenever a
                // test starts or ends.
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
        /// Mirrors TestModel's required-field checks, so the button stays disabled until provider,
        /// an effective API key and a model name are present and no test is running.
        /// </summary>
        private bool CanTestModel => !IsTestingModel &&
                                     !string.IsNullOrWhiteSpace(SelectedProvider) &&
                                     !string.IsNullOrWhiteSpace(ResolveApiKey(ApiKey.Trim())) &&
                                     !string.IsNullOrWhiteSpace(ResolveModelName());

        /// <summary>
        /// If validation fails, a message is shown, EmbeddingModel stays unset and the dialog stays
        /// open. An edited model keeps its Id, and a new one gets a fresh GUID.
        /// </summary>
        private void Save()
        {
            var name = Name.Trim();
            var provider = SelectedProvider.Trim();
            var apiKey = ResolveApiKey(ApiKey.Trim());
            var baseUrl = BaseUrl.Trim();
            var modelName = ResolveModelName();

            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(provider) ||
                string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(modelName))
            {
                MessageBox.Show(LocalizationService.GetString("RequiredAiModelFields","Name, provider, API key, and model name are required."));
                return;
            }

            EmbeddingModel = new EmbeddingModelInfo
            {
                Id = EmbeddingModelId ?? Guid.NewGuid().ToString(),
                Name = name,
                Provider = provider,
                ApiKey = apiKey,
                BaseUrl = baseUrl,
                ModelName = modelName
            };

            CloseRequested?.Invoke(this, true);
        }

        /// <summary>
        /// The test model is built only for the request and is never stored in EmbeddingModel. A
        /// blank Name falls back to the localized test title.
        /// </summary>
        private async void TestModel()
        {
            var provider = SelectedProvider.Trim();
            var apiKey = ResolveApiKey(ApiKey.Trim());
            var baseUrl = BaseUrl.Trim();
            var modelName = ResolveModelName();

            if (string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(apiKey) ||
                string.IsNullOrWhiteSpace(modelName))
            {
                MessageBox.Show(LocalizationService.GetString("RequiredTestModelFields","Provider, API key, and model name are required."));
                return;
            }

            var testTitle = LocalizationService.GetString("TestEmbeddingModelName", "Test embedding model");
                        var embeddingModel = new EmbeddingModelInfo
                        {
                            Id = EmbeddingModelId ?? Guid.NewGuid().ToString(),
                            Name = string.IsNullOrWhiteSpace(Name) ? testTitle : Name.Trim(),
                            Provider = provider,
                            ApiKey = apiKey,
                            BaseUrl = baseUrl,
                            ModelName = modelName
                        };

            // Setting this before the await disables the test command through CanTestModel, so a
            // second test cannot start while one is in flight.
            IsTestingModel = true;
            TestStatusText = LocalizationService.GetString("TestingEmbeddingModel","Testing embedding model...");
            try
            {
                using var cancellationTokenSource = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60));
                // ConfigureAwait(true) resumes on the calling context, which the following
                // property updates and MessageBox calls depend on.
                var result = await EmbeddingClient.Instance
                    .CreateEmbeddingWithErrorAsync(
                        embeddingModel,
                        "ObdeNix AI Bridge embedding model connection test.",
                        cancellationTokenSource.Token)
                    .ConfigureAwait(true);

                // A null Embedding is treated as failure and reported with ErrorMessage; on
                // success the reported dimension is the vector length.
                if (result.Embedding != null)
                {
                    TestStatusText = LocalizationService.Format("EmbeddingModelTestSucceeded", "Embedding model test succeeded. Dimension: {0}.",result.Embedding.Length);
                    MessageBox.Show(TestStatusText,testTitle,MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                TestStatusText = LocalizationService.Format("EmbeddingModelTestFailed", "Embedding model test failed. {0}",TrimTestMessage(result.ErrorMessage));
                MessageBox.Show(TestStatusText,testTitle,MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (OperationCanceledException)
            {
                TestStatusText = LocalizationService.GetString("EmbeddingModelTestTimedOut","Embedding model test timed out.");
                MessageBox.Show(TestStatusText,testTitle,MessageBoxButton.OK,MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                TestStatusText = LocalizationService.Format("EmbeddingModelTestFailed", "Embedding model test failed. {0}",TrimTestMessage(ex.Message));
                MessageBox.Show(TestStatusText,testTitle,MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path, so the test command is re-enabled even after an error.
                IsTestingModel = false;
            }
        }

        /// <summary>
        /// An empty value yields the first entry, "OpenAI". A case-insensitive match returns the
        /// list's own spelling, so "openrouter" becomes "OpenRouter". An unknown provider is
        /// appended so it can still be selected.
        /// </summary>
        private string EnsureProvider(string provider)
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
            Providers.Add(provider);
            return provider;
        }

        /// <summary>
        /// Worked case: provider OpenRouter with preferred "text-embedding-3-small" finds no match,
        /// because that list is "openai/"-prefixed. It therefore selects "Other" and sets
        /// CustomModelName to "text-embedding-3-small". A preferred value of "Other" itself also
        /// lands in that branch and becomes the custom name.
        /// </summary>
        private void ApplyModelOptions(string preferredModel)
        {
            var model = preferredModel ?? string.Empty;
            // Captured before the list is rebuilt, so the earlier custom name survives when a
            // listed model is matched or when no model is preferred.
            var customModelName = CustomModelName;

            ModelNames.Clear();
            foreach (var option in GetDefaultModels(SelectedProvider))
            {
                ModelNames.Add(option);
            }
            ModelNames.Add(OtherModelOption);

            var matchedModel = ModelNames.FirstOrDefault(option =>
                string.Equals(option, model, StringComparison.OrdinalIgnoreCase));
            if (matchedModel != null && matchedModel != OtherModelOption)
            {
                SelectedModelName = matchedModel;
                CustomModelName = customModelName;
                return;
            }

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
        /// Only an unchanged mask maps back to the original key; any edited text, compared
        /// ordinally after trimming, is used as typed. With no stored key, the input always passes
        /// through.
        /// </summary>
        private string ResolveApiKey(string apiKey)
        {
            if (string.IsNullOrWhiteSpace(_originalApiKey))
            {
                return apiKey;
            }

            return string.Equals(apiKey, _maskedOriginalApiKey, StringComparison.Ordinal)
                ? _originalApiKey
                : apiKey;
        }

        private void ResetTestStatus()
        {
            // While a test runs, the "Testing..." status is left in place; the command requery
            // always happens.
            if (!IsTestingModel)
            {
                TestStatusText = string.Empty;
            }
            _testModelCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Caps error text at 500 characters, so an 800-character message keeps its first 500; null
        /// or whitespace yields an empty string.
        /// </summary>
        internal static string TrimTestMessage(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value.Length <= 500 ? value : value.Substring(0, 500);
        }

        /// <summary>
        /// Keeps the first and last three characters around four asterisks, so a 13-character key
        /// "sk-abcdef1234" shows as "sk-****234". Keys of six characters or fewer become six
        /// asterisks, revealing nothing.
        /// </summary>
        internal static string MaskApiKey(string apiKey)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return string.Empty;
            }

            return apiKey.Length > 6
                ? apiKey.Substring(0, 3) + "****" + apiKey.Substring(apiKey.Length - 3, 3)
                : "******";
        }

        /// <summary>
        /// Exact, case-sensitive match on "OpenRouter" picks the prefixed names; every other
        /// provider, including custom ones added by EnsureProvider, gets the unprefixed list.
        /// </summary>
        private static string[] GetDefaultModels(string provider)
        {
            if (provider == "OpenRouter")
            {
                return new[]
                {
                    "openai/text-embedding-3-small",
                    "openai/text-embedding-3-large",
                    "openai/text-embedding-ada-002"
                };
            }

            return new[]
            {
                "text-embedding-3-small",
                "text-embedding-3-large",
                "text-embedding-ada-002"
            };
        }
    }
}
