/*
 * Backs a prompt editor form. The constructor loads the option lists from the group, AI key and
 * embedding model settings, fills defaults, and then copies an existing prompt over them when one
 * is passed in. Data source commands open type-specific dialogs through an optional dialog service
 * and keep one editor row per data source, each holding a PromptDataSourceInfo whose Settings
 * JObject stores the dialog result. Setters raise change notifications for the derived wizard
 * flags and preview strings that read them. SavePrompt validates, builds a new PromptInfo with
 * deep-cloned data sources, and either adds or updates it in PromptSetting.
 */
using ObdeNix.AIBridge.Configurations;
using Newtonsoft.Json.Linq;
using ObdeNix.AIBridge.Services;
using ObdeNix.AIBridge.Services.Runtime;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace ObdeNix.AIBridge.ViewModels;

public sealed class PromptEditorViewModel : ViewModelBase
{
    /// <summary>
    /// Optional. When it is null, every add and edit command returns without doing anything,
    /// because the dialog calls are null-conditional.
    /// </summary>
    private readonly IPromptDatasourceDialogService? _datasourceDialogService;
    /// <summary>
    /// Null for a new prompt. SavePrompt uses it to choose between add and update, and ToPromptInfo
    /// writes it back as the Id so that an update targets the same stored prompt.
    /// </summary>
    private readonly string? _editingPromptId;
    private AiProviderOptionViewModel _selectedAiProvider;
    private EmbeddingModelOptionViewModel _selectedEmbeddingModel;
    private PromptGroupEditorViewModel _selectedPromptGroup;
    private bool _requireAuth;
    private bool _enableStreaming;
    private string _name = string.Empty;
    private string _endpoint = string.Empty;
    private string _maxResponseLength = string.Empty;
    private string _promptText = string.Empty;
    private string _chatUserMessage = string.Empty;
    private string _chatPayloadJson = string.Empty;
    private string _apiContentType = string.Empty;
    private string _apiMethod = string.Empty;
    private string _apiEncoding = string.Empty;

    public PromptEditorViewModel(IPromptDatasourceDialogService? datasourceDialogService = null, PromptInfo? prompt = null)
    {
        _datasourceDialogService = datasourceDialogService;
        _editingPromptId = prompt?.Id;
        // These lists belong to this instance. EnsureOption may append unknown stored values to
        // them while a prompt loads, and that affects only this editor.
        ApiMethods = new ObservableCollection<string> { "POST", "GET", "PUT" };
        ContentTypes = new ObservableCollection<string> { "application/json", "application/x-www-form-urlencoded", "text/plain" };
        Encodings = new ObservableCollection<string> { "utf-8", "shift_jis", "windows-1252" };
        ResponseFormats = new ObservableCollection<string> { "Text", "Json" };
        // The provider, embedding model and group lists are read from their settings once, here.
        // Changes to those settings made later are not seen by this instance.
        AiProviders = LoadAiProviders();
        EmbeddingModels = LoadEmbeddingModels();
        PromptGroups = LoadPromptGroups();
        // "Auto" comes first, so it becomes the default selection when the constructor sets
        // SelectedOutputLanguage below.
        OutputLanguages = new ObservableCollection<string>
        {
            "Auto",
            "English",
            "Vietnamese",
            "Japanese",
            "Korean",
            "Chinese (Simplified)",
            "Chinese (Traditional)",
            "Thai",
            "Indonesian",
            "Malay",
            "Filipino",
            "Hindi",
            "Bengali",
            "Urdu",
            "Tamil",
            "Telugu",
            "Nepali",
            "Burmese",
            "Khmer",
            "Lao",
            "Sinhala",
            "Mongolian"
        };
        // Created before any selection is made, because CreateNextDatasourceName and LoadPrompt
        // both read or fill this collection.
        DataSources = new ObservableCollection<PromptDataSourceEditorViewModel>();
        Name = string.Empty;
        Endpoint = string.Empty;
        // LoadPromptGroups always inserts the Default group first, so this picks Default. The
        // null! branches for providers and models leave the selection null when no keys or models
        // are configured, and CanGoToApiSettings checks for that.
        SelectedPromptGroup = PromptGroups.Count > 0 ? PromptGroups[0] : null!;
        SelectedAiProvider = AiProviders.Count > 0 ? AiProviders[0] : null!;
        SelectedEmbeddingModel = EmbeddingModels.Count > 0 ? EmbeddingModels[0] : null!;
        SelectedOutputLanguage = OutputLanguages.Count > 0 ? OutputLanguages[0] : string.Empty;
        RequireAuth = true;
        EnableStreaming = false;
        // Defaults set through the properties so that the preview and wizard flags are notified.
        // LoadPrompt overwrites them when a prompt is given.
        ApiMethod = "POST";
        ApiContentType = "application/json";
        ApiEncoding = "utf-8";
        ApiResponseFormat = "Json";
        CorsPolicy = string.Empty;
        MaxResponseLength = "2000";
        SystemMessage = string.Empty;
        PromptText = string.Empty;
        // The chat fields start from the shared defaults rather than empty text. Empty text would
        // block CanGoToApiSettings and fail ValidateChatSettings.
        ChatUserMessage = ChatPromptDefaults.UserMessage;
        ChatPayloadJson = ChatPromptDefaults.PayloadJson;
        AddMongoDbDatasourceCommand = new RelayCommand(AddMongoDbDatasource);
        AddCsvDatasourceCommand = new RelayCommand(AddCsvDatasource);
        AddExcelDatasourceCommand = new RelayCommand(AddExcelDatasource);
        AddJsonDatasourceCommand = new RelayCommand(AddJsonDatasource);
        AddTextDatasourceCommand = new RelayCommand(AddTextDatasource);
        // Edit and delete take the row as the command parameter. The add commands take none and
        // name the new row themselves.
        EditDatasourceCommand = new RelayCommand(EditDatasource);
        DeleteDatasourceCommand = new RelayCommand(DeleteDatasource);

        // Loading runs last, so stored values replace the defaults above and every setter raises
        // its notifications with the final values.
        if (prompt != null)
        {
            LoadPrompt(prompt);
        }
    }

    [Required(ErrorMessage = "Required")]
    public string Name
    {
        get => _name;
        set
        {
            // When SetProperty reports no change, the dependent notification is skipped as well.
            if (!SetProperty(ref _name, value))
            {
                return;
            }

            // CanGoToApiSettings is computed, so every input it reads has to raise this
            // notification explicitly, or the wizard button would keep a stale state.
            OnPropertyChanged(nameof(CanGoToApiSettings));
        }
    }

    [Required(ErrorMessage = "Required")]
    public string Endpoint
    {
        get => _endpoint;
        set
        {
            if (!SetProperty(ref _endpoint, value))
            {
                return;
            }

            // Both the datasource step and the request line preview depend on Endpoint.
            OnPropertyChanged(nameof(CanGoToDatasource));
            OnPropertyChanged(nameof(ApiPreviewRequestLine));
        }
    }

    public PromptGroupEditorViewModel SelectedPromptGroup
    {
        get => _selectedPromptGroup;
        set => SetProperty(ref _selectedPromptGroup, value);
    }

    public AiProviderOptionViewModel SelectedAiProvider
    {
        get => _selectedAiProvider;
        set
        {
            // Setting a null provider also passes through here. CanGoToApiSettings then turns
            // false because of its null check.
            if (!SetProperty(ref _selectedAiProvider, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanGoToApiSettings));
        }
    }

    public EmbeddingModelOptionViewModel SelectedEmbeddingModel
    {
        get => _selectedEmbeddingModel;
        set
        {
            if (!SetProperty(ref _selectedEmbeddingModel, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanGoToApiSettings));
        }
    }

    public string SelectedOutputLanguage { get; set; }

    public bool RequireAuth
    {
        get => _requireAuth;
        set => SetProperty(ref _requireAuth, value);
    }

    public bool EnableStreaming
    {
        get => _enableStreaming;
        set => SetProperty(ref _enableStreaming, value);
    }

    public string ApiMethod
    {
        get => _apiMethod;
        set
        {
            if (!SetProperty(ref _apiMethod, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ApiPreviewRequestLine));
        }
    }

    public string ApiContentType
    {
        get => _apiContentType;
        set
        {
            if (!SetProperty(ref _apiContentType, value))
            {
                return;
            }

            // The content type preview combines ApiContentType and ApiEncoding, so both setters
            // notify it.
            OnPropertyChanged(nameof(ApiPreviewContentType));
        }
    }

    public string ApiEncoding
    {
        get => _apiEncoding;
        set
        {
            if (!SetProperty(ref _apiEncoding, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ApiPreviewContentType));
        }
    }

    public string ApiResponseFormat { get; set; }

    public string CorsPolicy { get; set; }

    public string MaxResponseLength
    {
        get => _maxResponseLength;
        set => SetProperty(ref _maxResponseLength, value);
    }

    public string SystemMessage { get; set; }

    [Required(ErrorMessage = "Required")]
    public string PromptText
    {
        get => _promptText;
        set
        {
            if (!SetProperty(ref _promptText, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanGoToApiSettings));
        }
    }

    [Required(ErrorMessage = "Required")]
    public string ChatUserMessage
    {
        get => _chatUserMessage;
        set
        {
            if (!SetProperty(ref _chatUserMessage, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanGoToApiSettings));
        }
    }

    [Required(ErrorMessage = "Required")]
    public string ChatPayloadJson
    {
        get => _chatPayloadJson;
        set
        {
            if (!SetProperty(ref _chatPayloadJson, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanGoToApiSettings));
        }
    }

    /// <summary>
    /// Gates the move from the prompt step to the API settings step. It needs non-blank name,
    /// prompt text and both chat fields, and a selected provider and embedding model whose Ids are
    /// non-blank. The empty placeholder options built by the Ensure helpers have blank Ids and
    /// therefore keep this false.
    /// </summary>
    public bool CanGoToApiSettings
        => !string.IsNullOrWhiteSpace(Name)
           && !string.IsNullOrWhiteSpace(PromptText)
           && !string.IsNullOrWhiteSpace(ChatUserMessage)
           && !string.IsNullOrWhiteSpace(ChatPayloadJson)
           && SelectedAiProvider != null
           && !string.IsNullOrWhiteSpace(SelectedAiProvider.Id)
           && SelectedEmbeddingModel != null
           && !string.IsNullOrWhiteSpace(SelectedEmbeddingModel.Id);

    /// <summary>
    /// Only the endpoint is checked here. Method, content type and encoding always fall back to
    /// defaults in the previews.
    /// </summary>
    public bool CanGoToDatasource
        => !string.IsNullOrWhiteSpace(Endpoint);

    public string ApiPreviewRequestLine
    {
        get
        {
            // The base URL comes from the global web server setting on every read, not from state
            // stored in this editor.
            var webServer = WebServerSetting.Instance.Setting.WebServer;
            // Surrounding whitespace and slashes are stripped so the path joins cleanly. An
            // endpoint of " /orders/ " becomes "orders". A blank endpoint shows the word
            // "endpoint" as a placeholder.
            var normalizedEndpoint = string.IsNullOrWhiteSpace(Endpoint) ? "endpoint" : Endpoint.Trim().Trim('/');
            var method = string.IsNullOrWhiteSpace(ApiMethod) ? "POST" : ApiMethod.Trim().ToUpperInvariant();
            // A method of "post" and a base URL ending in "/" produce "POST <base>/api/orders".
            // The trailing slash is removed so the path never gets a double slash.
            return $"{method} {webServer.Url.TrimEnd('/')}/api/{normalizedEndpoint}";
        }
    }

    public string ApiPreviewContentType
    {
        get
        {
            // Blank values fall back to the same defaults the constructor sets. An empty content
            // type with encoding "shift_jis" gives "Content-Type: application/json;
            // charset=shift_jis".
            var contentType = string.IsNullOrWhiteSpace(ApiContentType) ? "application/json" : ApiContentType.Trim();
            var charset = string.IsNullOrWhiteSpace(ApiEncoding) ? "utf-8" : ApiEncoding.Trim();
            return $"Content-Type: {contentType}; charset={charset}";
        }
    }

    public ObservableCollection<PromptGroupEditorViewModel> PromptGroups { get; }

    public ObservableCollection<string> ApiMethods { get; }

    public ObservableCollection<string> ContentTypes { get; }

    public ObservableCollection<string> Encodings { get; }

    public ObservableCollection<string> ResponseFormats { get; }

    public ObservableCollection<AiProviderOptionViewModel> AiProviders { get; }

    public ObservableCollection<EmbeddingModelOptionViewModel> EmbeddingModels { get; }

    public ObservableCollection<string> OutputLanguages { get; }

    public ObservableCollection<PromptDataSourceEditorViewModel> DataSources { get; }

    public ICommand AddMongoDbDatasourceCommand { get; }

    public ICommand AddCsvDatasourceCommand { get; }

    public ICommand AddExcelDatasourceCommand { get; }

    public ICommand AddJsonDatasourceCommand { get; }

    public ICommand AddTextDatasourceCommand { get; }

    public ICommand EditDatasourceCommand { get; }

    public ICommand DeleteDatasourceCommand { get; }

    /// <summary>
    /// ToPromptInfo runs validation first. Its InvalidOperationException reaches the caller before
    /// anything is stored.
    /// </summary>
    public PromptInfo SavePrompt()
    {
        var prompt = ToPromptInfo();
        // No editing id means a new prompt. The result is whatever AddPrompt returns, which lets
        // the store supply the stored instance.
        if (string.IsNullOrWhiteSpace(_editingPromptId))
        {
            return PromptSetting.Instance.AddPrompt(prompt);
        }

        PromptSetting.Instance.UpdatePrompt(prompt);
        // After an update, the stored prompt is read back by Id. If that lookup finds nothing, the
        // locally built object is returned instead.
        return PromptSetting.Instance.FindPromptById(prompt.Id) ?? prompt;
    }

    private void AddMongoDbDatasource()
    {
        // Passing null opens the dialog for a new source, prefilled with the next free
        // "Datasource_N" name. A null result, from a missing service or a cancelled dialog, adds
        // nothing. The other four add methods follow the same pattern.
        var datasource = _datasourceDialogService?.ShowMongoDbDatasourceDialog(null, CreateNextDatasourceName());
        if (datasource == null)
        {
            return;
        }

        // No id is passed, so the config gets a new GUID and is enabled.
        AddDatasourceEditor(CreateMongoDbDatasourceConfig(datasource), "Ready");
    }

    private void AddCsvDatasource()
    {
        var datasource = _datasourceDialogService?.ShowCsvDatasourceDialog(null, CreateNextDatasourceName());
        if (datasource == null)
        {
            return;
        }

        AddDatasourceEditor(CreateCsvDatasourceConfig(datasource), "Ready");
    }

    private void AddExcelDatasource()
    {
        var datasource = _datasourceDialogService?.ShowExcelDatasourceDialog(null, CreateNextDatasourceName());
        if (datasource == null)
        {
            return;
        }

        AddDatasourceEditor(CreateExcelDatasourceConfig(datasource), "Ready");
    }

    private void AddJsonDatasource()
    {
        var datasource = _datasourceDialogService?.ShowJsonDatasourceDialog(null, CreateNextDatasourceName());
        if (datasource == null)
        {
            return;
        }

        AddDatasourceEditor(CreateJsonDatasourceConfig(datasource), "Ready");
    }

    private void AddTextDatasource()
    {
        var datasource = _datasourceDialogService?.ShowTextDatasourceDialog(null, CreateNextDatasourceName());
        if (datasource == null)
        {
            return;
        }

        AddDatasourceEditor(CreateTextDatasourceConfig(datasource), "Ready");
    }

    private void EditDatasource(object? parameter)
    {
        // Ignores parameters that are not editor rows, and does nothing when there is no dialog
        // service.
        if (parameter is not PromptDataSourceEditorViewModel datasource || _datasourceDialogService == null)
        {
            return;
        }

        // The row must still be in the list. Its index is kept so the replacement lands in the
        // same position.
        var index = DataSources.IndexOf(datasource);
        if (index < 0)
        {
            return;
        }

        var datasourceConfig = ShowDatasourceEditor(datasource.Config);
        if (datasourceConfig == null)
        {
            return;
        }

        // The row is replaced with a new editor object instead of being changed in place. The
        // collection raises a replace event, and the list refreshes its type, name, source and
        // refresh mode text.
        DataSources[index] = CreateDatasourceEditor(datasourceConfig, "Ready");
    }

    private void DeleteDatasource(object? parameter)
    {
        if (parameter is PromptDataSourceEditorViewModel datasource)
        {
            DataSources.Remove(datasource);
        }
    }

    /// <summary>
    /// Picks the dialog by data source type, compared case-insensitively. It rebuilds the typed
    /// settings from the stored Settings JObject and reopens the dialog with them. Id and IsEnabled
    /// are passed through, so an edited source keeps its identity and enabled state. An unknown
    /// type, or a cancelled dialog, returns null, and EditDatasource then leaves the row unchanged.
    /// </summary>
    private PromptDataSourceInfo? ShowDatasourceEditor(PromptDataSourceInfo datasourceConfig)
    {
        if (string.Equals(datasourceConfig.Type, "MongoDB", StringComparison.OrdinalIgnoreCase))
        {
            var existingSettings = datasourceConfig.Settings.ToObject<MongoDbDatasourceInfo>();
            if (existingSettings != null)
            {
                // The outer config Name replaces the name stored inside Settings, so the dialog
                // shows the row's current name. The same override appears in every branch below.
                existingSettings.Name = datasourceConfig.Name;
            }

            var datasource = _datasourceDialogService?.ShowMongoDbDatasourceDialog(existingSettings, datasourceConfig.Name);
            return datasource == null ? null : CreateMongoDbDatasourceConfig(datasource, datasourceConfig.Id, datasourceConfig.IsEnabled);
        }

        if (string.Equals(datasourceConfig.Type, "CSV", StringComparison.OrdinalIgnoreCase))
        {
            var existingSettings = datasourceConfig.Settings.ToObject<CsvDatasourceInfo>();
            if (existingSettings != null)
            {
                existingSettings.Name = datasourceConfig.Name;
            }

            var datasource = _datasourceDialogService?.ShowCsvDatasourceDialog(existingSettings, datasourceConfig.Name);
            return datasource == null ? null : CreateCsvDatasourceConfig(datasource, datasourceConfig.Id, datasourceConfig.IsEnabled);
        }

        if (string.Equals(datasourceConfig.Type, "Excel", StringComparison.OrdinalIgnoreCase))
        {
            var existingSettings = datasourceConfig.Settings.ToObject<ExcelDatasourceInfo>();
            if (existingSettings != null)
            {
                existingSettings.Name = datasourceConfig.Name;
            }

            var datasource = _datasourceDialogService?.ShowExcelDatasourceDialog(existingSettings, datasourceConfig.Name);
            return datasource == null ? null : CreateExcelDatasourceConfig(datasource, datasourceConfig.Id, datasourceConfig.IsEnabled);
        }

        if (string.Equals(datasourceConfig.Type, "JSON", StringComparison.OrdinalIgnoreCase))
        {
            var existingSettings = datasourceConfig.Settings.ToObject<JsonDatasourceInfo>();
            if (existingSettings != null)
            {
                existingSettings.Name = datasourceConfig.Name;
            }

            var datasource = _datasourceDialogService?.ShowJsonDatasourceDialog(existingSettings, datasourceConfig.Name);
            return datasource == null ? null : CreateJsonDatasourceConfig(datasource, datasourceConfig.Id, datasourceConfig.IsEnabled);
        }

        if (string.Equals(datasourceConfig.Type, "Text", StringComparison.OrdinalIgnoreCase))
        {
            var existingSettings = datasourceConfig.Settings.ToObject<TextDatasourceInfo>();
            if (existingSettings != null)
            {
                existingSettings.Name = datasourceConfig.Name;
            }

            var datasource = _datasourceDialogService?.ShowTextDatasourceDialog(existingSettings, datasourceConfig.Name);
            return datasource == null ? null : CreateTextDatasourceConfig(datasource, datasourceConfig.Id, datasourceConfig.IsEnabled);
        }

        return null;
    }

    /// <summary>
    /// Builds a new detached PromptInfo from the form. Validation runs first, so an invalid name or
    /// chat setting stops the save before any object is built.
    /// </summary>
    private PromptInfo ToPromptInfo()
    {
        ValidateDatasourceNames();
        ValidateChatSettings();
        // A new prompt gets an empty Id here, and SavePrompt sends it to AddPrompt. A blank name
        // is saved as "New Prompt". The Default group has a null Id, so choosing it stores GroupId
        // as null.
        return new PromptInfo
        {
            Id = _editingPromptId ?? string.Empty,
            Name = string.IsNullOrWhiteSpace(Name) ? "New Prompt" : Name.Trim(),
            GroupId = string.IsNullOrWhiteSpace(SelectedPromptGroup?.Id) ? null : SelectedPromptGroup!.Id,
            AiProvider = SelectedAiProvider?.Id ?? string.Empty,
            EmbeddingModel = SelectedEmbeddingModel?.Id ?? string.Empty,
            OutputLanguage = SelectedOutputLanguage,
            SystemMessage = SystemMessage,
            PromptText = PromptText,
            ChatUserMessage = ChatUserMessage,
            ChatPayloadJson = ChatPayloadJson,
            Endpoint = Endpoint,
            Method = ApiMethod,
            RequireAuth = RequireAuth,
            EnableStreaming = EnableStreaming,
            ContentType = ApiContentType,
            Encoding = ApiEncoding,
            ResponseFormat = ApiResponseFormat,
            CorsPolicy = CorsPolicy,
            MaxResponseLength = ParseMaxResponseLength(MaxResponseLength),
            IsStarted = true,
            DataSources = DataSources.Select(datasource => CloneDatasourceConfig(datasource.Config)).ToList()
        };
    }

    private void LoadPrompt(PromptInfo prompt)
    {
        Name = prompt.Name;
        Endpoint = prompt.Endpoint;
        // Exact Id match. A prompt whose group no longer exists, or that has a null GroupId, falls
        // back to the first entry, which is Default.
        SelectedPromptGroup = PromptGroups.FirstOrDefault(group => group.Id == prompt.GroupId) ?? PromptGroups.FirstOrDefault()!;
        // Providers and models are matched by Id. An unknown Id silently selects the first option,
        // unlike the string options, which add the unknown value.
        SelectedAiProvider = EnsureAiProviderOption(AiProviders, prompt.AiProvider);
        SelectedEmbeddingModel = EnsureEmbeddingModelOption(EmbeddingModels, prompt.EmbeddingModel);
        SelectedOutputLanguage = EnsureOption(OutputLanguages, prompt.OutputLanguage);
        RequireAuth = prompt.RequireAuth;
        EnableStreaming = prompt.EnableStreaming;
        // These lists accept stored values they do not contain yet. EnsureOption appends such a
        // value, so a prompt saved with "PATCH" still shows "PATCH" and keeps it on the next save.
        ApiMethod = EnsureOption(ApiMethods, prompt.Method);
        ApiContentType = EnsureOption(ContentTypes, prompt.ContentType);
        ApiEncoding = EnsureOption(Encodings, prompt.Encoding);
        ApiResponseFormat = EnsureOption(ResponseFormats, prompt.ResponseFormat);
        CorsPolicy = prompt.CorsPolicy;
        // A null stored limit is shown as "2000", the same default a new prompt gets.
        MaxResponseLength = prompt.MaxResponseLength?.ToString() ?? "2000";
        SystemMessage = prompt.SystemMessage;
        PromptText = prompt.PromptText;
        // Blank chat fields in older stored prompts are replaced with the defaults, so loading
        // does not leave the form failing ValidateChatSettings.
        ChatUserMessage = string.IsNullOrWhiteSpace(prompt.ChatUserMessage)
            ? ChatPromptDefaults.UserMessage
            : prompt.ChatUserMessage;
        ChatPayloadJson = string.IsNullOrWhiteSpace(prompt.ChatPayloadJson)
            ? ChatPromptDefaults.PayloadJson
            : prompt.ChatPayloadJson;

        // The list is cleared first so that loading replaces the rows. The configs are cloned so
        // edits in the form never change the PromptInfo that was passed in.
        DataSources.Clear();
        foreach (var datasource in prompt.DataSources)
        {
            AddDatasourceEditor(CloneDatasourceConfig(datasource), "Ready");
        }
    }

    /// <summary>
    /// A blank value returns the first option, or an empty string for an empty list. A
    /// case-insensitive match returns the list's own spelling, so "post" becomes "POST". Any other
    /// value is appended to the list and returned as given.
    /// </summary>
    private static string EnsureOption(ObservableCollection<string> options, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return options.FirstOrDefault() ?? string.Empty;
        }

        var existing = options.FirstOrDefault(option => string.Equals(option, value, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            return existing;
        }

        options.Add(value);
        return value;
    }

    /// <summary>
    /// Never adds to the list. A blank or unknown Id falls back to the first option. With an empty
    /// list it returns a placeholder with an empty Id, which keeps CanGoToApiSettings false.
    /// EnsureEmbeddingModelOption below follows the same rules.
    /// </summary>
    private static AiProviderOptionViewModel EnsureAiProviderOption(ObservableCollection<AiProviderOptionViewModel> options, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return options.FirstOrDefault() ?? new AiProviderOptionViewModel(string.Empty, string.Empty, string.Empty, string.Empty);
        }

        return options.FirstOrDefault(option => string.Equals(option.Id, value, StringComparison.OrdinalIgnoreCase))
               ?? options.FirstOrDefault()
               ?? new AiProviderOptionViewModel(string.Empty, string.Empty, string.Empty, string.Empty);
    }

    private static EmbeddingModelOptionViewModel EnsureEmbeddingModelOption(ObservableCollection<EmbeddingModelOptionViewModel> options, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return options.FirstOrDefault() ?? new EmbeddingModelOptionViewModel(string.Empty, string.Empty, string.Empty, string.Empty);
        }

        return options.FirstOrDefault(option => string.Equals(option.Id, value, StringComparison.OrdinalIgnoreCase))
               ?? options.FirstOrDefault()
               ?? new EmbeddingModelOptionViewModel(string.Empty, string.Empty, string.Empty, string.Empty);
    }

    private void AddDatasourceEditor(PromptDataSourceInfo datasourceConfig, string status)
    {
        DataSources.Add(CreateDatasourceEditor(datasourceConfig, status));
    }

    /// <summary>
    /// The refresh mode column text is derived here. Auto sync off gives "On API call". Auto sync
    /// on with a blank interval gives "Folder sync". Otherwise the interval text is shown, such as
    /// "10 sec", which the file and text creators always set.
    /// </summary>
    private static PromptDataSourceEditorViewModel CreateDatasourceEditor(PromptDataSourceInfo datasourceConfig, string status)
    {
        var refreshMode = datasourceConfig.EnableAutoSync
            ? string.IsNullOrWhiteSpace(datasourceConfig.SyncIntervalMinutes) ? "Folder sync" : datasourceConfig.SyncIntervalMinutes
            : "On API call";
        return new PromptDataSourceEditorViewModel(
            datasourceConfig.Type,
            datasourceConfig.Name,
            datasourceConfig.Source,
            refreshMode,
            status,
            datasourceConfig);
    }

    /// <summary>
    /// A new GUID is created only when no id is given, which is the add path. The name falls back
    /// to the collection name, and Source reads "database.collection". Sync settings come from the
    /// dialog. The whole dialog result is also stored as Settings, and ShowDatasourceEditor reads
    /// it back when the source is edited.
    /// </summary>
    private static PromptDataSourceInfo CreateMongoDbDatasourceConfig(MongoDbDatasourceInfo datasource, string? id = null, bool isEnabled = true)
    {
        return new PromptDataSourceInfo
        {
            Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString() : id,
            Type = "MongoDB",
            Name = string.IsNullOrWhiteSpace(datasource.Name) ? datasource.CollectionName : datasource.Name.Trim(),
            Source = $"{datasource.DatabaseName}.{datasource.CollectionName}",
            Description = datasource.Description,
            IsEnabled = isEnabled,
            EnableAutoSync = datasource.EnableAutoSync,
            SyncIntervalMinutes = datasource.SyncIntervalMinutes,
            Settings = JObject.FromObject(datasource)
        };
    }

    private static PromptDataSourceInfo CreateCsvDatasourceConfig(CsvDatasourceInfo datasource, string? id = null, bool isEnabled = true)
    {
        return new PromptDataSourceInfo
        {
            Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString() : id,
            Type = "CSV",
            Name = string.IsNullOrWhiteSpace(datasource.Name) ? Path.GetFileName(datasource.FileLocation) : datasource.Name.Trim(),
            Source = datasource.FolderSync ? datasource.FolderPath : datasource.FileLocation,
            Description = datasource.Description,
            IsEnabled = isEnabled,
            EnableAutoSync = true,
            SyncIntervalMinutes = "10 sec",
            Settings = JObject.FromObject(datasource)
        };
    }

    private static PromptDataSourceInfo CreateExcelDatasourceConfig(ExcelDatasourceInfo datasource, string? id = null, bool isEnabled = true)
    {
        var fileName = Path.GetFileName(datasource.FileLocation);
        return new PromptDataSourceInfo
        {
            Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString() : id,
            Type = "Excel",
            Name = !string.IsNullOrWhiteSpace(datasource.Name)
                ? datasource.Name.Trim()
                : string.IsNullOrWhiteSpace(datasource.SheetName) ? fileName : $"{fileName} - {datasource.SheetName}",
            Source = datasource.FolderSync ? datasource.FolderPath : datasource.FileLocation,
            Description = datasource.Description,
            IsEnabled = isEnabled,
            EnableAutoSync = true,
            SyncIntervalMinutes = "10 sec",
            Settings = JObject.FromObject(datasource)
        };
    }

    private static PromptDataSourceInfo CreateJsonDatasourceConfig(JsonDatasourceInfo datasource, string? id = null, bool isEnabled = true)
    {
        var fileName = Path.GetFileName(datasource.FileLocation);
        return new PromptDataSourceInfo
        {
            Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString() : id,
            Type = "JSON",
            Name = string.IsNullOrWhiteSpace(datasource.Name) ? fileName : datasource.Name.Trim(),
            Source = datasource.FolderSync ? datasource.FolderPath : datasource.FileLocation,
            Description = datasource.Description,
            IsEnabled = isEnabled,
            EnableAutoSync = true,
            SyncIntervalMinutes = "10 sec",
            Settings = JObject.FromObject(datasource)
        };
    }

    private static PromptDataSourceInfo CreateTextDatasourceConfig(TextDatasourceInfo datasource, string? id = null, bool isEnabled = true)
    {
        // Inline text has no file, so both the default name and the Source column use the fixed
        // label.
        var name = string.IsNullOrWhiteSpace(datasource.Name) ? "Inline text" : datasource.Name.Trim();
        return new PromptDataSourceInfo
        {
            Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString() : id,
            Type = "Text",
            Name = name,
            Source = "Inline text",
            Description = datasource.Description,
            IsEnabled = isEnabled,
            EnableAutoSync = true,
            SyncIntervalMinutes = "10 sec",
            Settings = JObject.FromObject(datasource)
        };
    }

    /// <summary>
    /// The scalar fields are copied and Settings is deep-cloned. This keeps the nested JSON of a
    /// saved or loaded prompt separate from the editor rows.
    /// </summary>
    private static PromptDataSourceInfo CloneDatasourceConfig(PromptDataSourceInfo datasource)
    {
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
            Settings = (JObject)datasource.Settings.DeepClone()
        };
    }

    private static int? ParseMaxResponseLength(string value)
    {
        // Uses int.TryParse with its default integer style. "2000" and " 2000 " parse, while
        // "2,000", "abc" or an empty string become null, which means no limit is saved.
        return int.TryParse(value, out var parsed) ? parsed : null;
    }

    private static ObservableCollection<PromptGroupEditorViewModel> LoadPromptGroups()
    {
        // The Default entry with a null Id is always first, so PromptGroups is never empty.
        // Configured groups follow, sorted by their Index.
        var groups = new ObservableCollection<PromptGroupEditorViewModel>
        {
            new PromptGroupEditorViewModel(null, "Default")
        };
        foreach (var group in GroupSetting.Instance.Setting.Groups.OrderBy(group => group.Index))
        {
            groups.Add(new PromptGroupEditorViewModel(group.Id, group.Name));
        }

        return groups;
    }

    private static ObservableCollection<AiProviderOptionViewModel> LoadAiProviders()
    {
        return new ObservableCollection<AiProviderOptionViewModel>(
            AiKeySetting.Instance.Setting.AiKeys.Select(key => new AiProviderOptionViewModel(
                key.Id,
                key.Name,
                key.Provider,
                key.ModelName)));
    }

    private static ObservableCollection<EmbeddingModelOptionViewModel> LoadEmbeddingModels()
    {
        return new ObservableCollection<EmbeddingModelOptionViewModel>(
            EmbeddingModelSetting.Instance.Setting.EmbeddingModels.Select(model => new EmbeddingModelOptionViewModel(
                model.Id,
                model.Name,
                model.Provider,
                model.ModelName)));
    }

    /// <summary>
    /// Returns the lowest free "Datasource_N", compared case-insensitively. With rows named
    /// Datasource_1 and Datasource_3, it returns Datasource_2.
    /// </summary>
    private string CreateNextDatasourceName()
    {
        var index = 1;
        while (DataSources.Any(datasource => string.Equals(datasource.Name, $"Datasource_{index}", StringComparison.OrdinalIgnoreCase)))
        {
            index++;
        }

        return $"Datasource_{index}";
    }

    /// <summary>
    /// Checks every row in list order and throws at the first problem: a blank name, a name
    /// containing '&lt;' or '&gt;', or a duplicate. Duplicates are found after trimming and
    /// ignoring case, so "Orders" and " orders" collide.
    /// </summary>
    private void ValidateDatasourceNames()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < DataSources.Count; index++)
        {
            var datasource = DataSources[index];
            var name = datasource.Name.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new InvalidOperationException("Datasource name is required.");
            }

            if (name.Contains('<') || name.Contains('>'))
            {
                throw new InvalidOperationException("Datasource name cannot contain '<' or '>'.");
            }

            if (!names.Add(name))
            {
                throw new InvalidOperationException($"Datasource name '{name}' is duplicated in this prompt.");
            }

            // The trimmed name is written back only after the row passes every check. Rows checked
            // before a failing row keep their trimmed names.
            datasource.Name = name;
        }
    }

    /// <summary>
    /// Runs during save as well as through the wizard gate, because CanGoToApiSettings checks only
    /// for blank text and not for a valid payload. The messages are looked up for the current
    /// language, with the English text as the fallback.
    /// </summary>
    private void ValidateChatSettings()
    {
        if (string.IsNullOrWhiteSpace(ChatUserMessage))
        {
            throw new InvalidOperationException(LocalizationService.GetString("ChatUserMessageRequired", "Chat user message is required."));
        }

        // The blank check comes first, so the renderer's IsValid is never called with an empty
        // payload.
        if (string.IsNullOrWhiteSpace(ChatPayloadJson) || !ChatPayloadTemplateRenderer.IsValid(ChatPayloadJson))
        {
            throw new InvalidOperationException(LocalizationService.GetString("InvalidChatPayloadJson", "Chat payload must be a valid JSON object."));
        }
    }
}
