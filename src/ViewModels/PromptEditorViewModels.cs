/*
 * View-model types for a prompt editor screen. The first three are immutable option and group
 * records for pickers. The data-source row writes its Name and IsEnabled edits straight into a
 * shared PromptDataSourceInfo. A group node holds prompt tabs and toggles whether they are shown.
 * Each prompt tab animates its running status with a DispatcherTimer and shows one day's runtime
 * log, refreshed from PromptRuntimeLogService when the date changes. It also formats vector-sync
 * progress and sends chat turns with their history to PromptRuntimeService. Sending is allowed
 * only while the tab is started, not busy, and has non-blank input.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services;
using ObdeNix.AIBridge.Services.Runtime;

namespace ObdeNix.AIBridge.ViewModels;

/// <summary>
/// Immutable choice for an AI provider picker; DisplayName builds the visible label from the three
/// text parts.
/// </summary>
public sealed class AiProviderOptionViewModel
{
    public AiProviderOptionViewModel(string id, string name, string provider, string modelName)
    {
        Id = id;
        Name = name;
        Provider = provider;
        ModelName = modelName;
    }

    public string Id { get; }

    public string Name { get; }

    public string Provider { get; }

    public string ModelName { get; }

    public string DisplayName
    {
        get
        {
            // Blank parts are dropped with their separators: Name "A", Provider "P", ModelName "M"
            // gives "A - P (M)", while a blank provider and model give just "A".
            var providerPart = string.IsNullOrWhiteSpace(Provider) ? string.Empty : $" - {Provider}";
            var modelPart = string.IsNullOrWhiteSpace(ModelName) ? string.Empty : $" ({ModelName})";
            return $"{Name}{providerPart}{modelPart}";
        }
    }
}

/// <summary>
/// Same data as the provider option, but with no composed label; the view has to bind to the
/// individual fields.
/// </summary>
public sealed class EmbeddingModelOptionViewModel
{
    public EmbeddingModelOptionViewModel(string id, string name, string provider, string modelName)
    {
        Id = id;
        Name = name;
        Provider = provider;
        ModelName = modelName;
    }

    public string Id { get; }

    public string Name { get; }

    public string Provider { get; }

    public string ModelName { get; }
}

public sealed class PromptGroupEditorViewModel
{
    public PromptGroupEditorViewModel(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }

    public string Name { get; }
}

/// <summary>
/// Row for one data source. Name and IsEnabled read from and write to Config, so edits change that
/// shared object. Type, Source, SyncInterval and Status stay as they were passed in.
/// </summary>
public sealed class PromptDataSourceEditorViewModel : ViewModelBase
{
    public PromptDataSourceEditorViewModel(string type, string name, string source, string syncInterval, string status, PromptDataSourceInfo config)
    {
        // Config is assigned first because the Name setter reads and writes Config.Name; a null
        // config would make that setter throw.
        Config = config;
        Type = type;
        Name = name;
        Source = source;
        SyncInterval = syncInterval;
        Status = status;
    }

    public string Type { get; }

    public string Name
    {
        get => Config.Name;
        set
        {
            // A null name is stored as empty, and an unchanged value returns early so no change
            // notifications are raised.
            var newValue = value ?? string.Empty;
            if (Config.Name == newValue)
            {
                return;
            }

            Config.Name = newValue;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DisplayDescription));
        }
    }

    /// <summary>
    /// The config's description wins when it is non-blank; otherwise the Source text given at
    /// construction is shown.
    /// </summary>
    public string DisplayDescription => !string.IsNullOrWhiteSpace(Config.Description)
        ? Config.Description
        : Source;

    public string Source { get; }

    public string SyncInterval { get; }

    public string Status { get; }

    public bool IsEnabled
    {
        get => Config.IsEnabled;
        set
        {
            if (Config.IsEnabled == value)
            {
                return;
            }

            Config.IsEnabled = value;
            OnPropertyChanged();
        }
    }

    public PromptDataSourceInfo Config { get; }
}

/// <summary>
/// Collapsible group node. Its label and the visibility of its prompt list both depend on Prompts
/// and IsExpanded.
/// </summary>
public sealed class PromptGroupViewModel : ViewModelBase
{
    private bool _isExpanded = true;

    public PromptGroupViewModel(string id, string name, int index = 0, bool isExpanded = true)
    {
        Id = id;
        Name = name;
        Index = index;
        _isExpanded = isExpanded;
        Prompts = new ObservableCollection<PromptTabViewModel>();
        // Any add, remove or clear of Prompts refreshes the count in the label, e.g. name "Sales"
        // with three prompts shows "Sales(3)".
        Prompts.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(PromptsVisibility));
        };
    }

    public string Id { get; }

    public string Name { get; }

    public int Index { get; }

    /// <summary>
    /// A group with a blank Id is treated as not editable.
    /// </summary>
    public bool IsEditable => !string.IsNullOrWhiteSpace(Id);

    public ObservableCollection<PromptTabViewModel> Prompts { get; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Dependent properties are raised only when SetProperty reports an actual change.
            if (!SetProperty(ref _isExpanded, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ArrowAngle));
            OnPropertyChanged(nameof(PromptsVisibility));
        }
    }

    public string DisplayName => $"{Name}({Prompts.Count})";

    public double ArrowAngle => IsExpanded ? 90 : 0;

    public Visibility PromptsVisibility => IsExpanded ? Visibility.Visible : Visibility.Collapsed;

    public Brush GroupBackground => Brushes.Transparent;
}

public sealed class PromptTabViewModel : ViewModelBase
{
    private bool _isSelected;
    private bool _isStarted;
    private Visibility _tabHeaderVisibility;
    private string _logOutput;
    private DateTime? _selectedLogDate;
    private bool _isChatBusy;
    private readonly DispatcherTimer _runningStatusTimer;
    private int _runningStatusFrame;
    private string _syncProgressText = string.Empty;
    private string _chatInput = string.Empty;
    public string NextSyncTime { get; } = "--";

    /// <summary>
    /// Frames shown in turn by the status timer while the tab is started.
    /// </summary>
    private static readonly string[] RunningStatusFrames =
    [
        "Running",
        "Running.",
        "Running..",
        "Running..."
    ];

    public PromptTabViewModel(
        string id,
        string name,
        string sourceName,
        string sourceEntity,
        string destinationName,
        string destinationEntity,
        string logOutput,
        bool isStarted,
        string? groupId = null)
    {
        Id = id;
        Name = name;
        SourceName = sourceName;
        SourceEntity = sourceEntity;
        DestinationName = destinationName;
        DestinationEntity = destinationEntity;
        _logOutput = logOutput;
        _selectedLogDate = DateTime.Today;
        _isStarted = isStarted;
        GroupId = groupId;
        ChatMessages = new ObservableCollection<ChatMessageViewModel>();
        // CanSendChat reads IsStarted, IsChatBusy and ChatInput, so each of their setters calls
        // RaiseSendChatCanExecuteChanged to re-evaluate the button.
        SendChatCommand = new RelayCommand(_ => SendChatAsync(), _ => CanSendChat);
        ClearChatCommand = new RelayCommand(_ => ClearChat());
        _runningStatusTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(600)
        };
        // Every 600 ms the frame index advances modulo 4: 0, 1, 2, 3, 0, … and StatusText is
        // re-raised so the dots animate.
        _runningStatusTimer.Tick += (_, _) =>
        {
            _runningStatusFrame = (_runningStatusFrame + 1) % RunningStatusFrames.Length;
            OnPropertyChanged(nameof(StatusText));
        };
        // A tab created already started begins animating immediately.
        UpdateRunningStatusTimer();
    }

    public string Id { get; }

    public string Name { get; }

    public string? GroupId { get; set; }

    public string SourceName { get; }

    public string SourceEntity { get; }

    public string DestinationName { get; }

    public string DestinationEntity { get; }

    /// <summary>
    /// Recomputed on every read from the global web-server setting, which raises no change here;
    /// RefreshApiUrl must be called after that setting changes.
    /// </summary>
    public string ApiUrl
    {
        get
        {
            // With base "B/" and entity " /chat/ " the result is "B/api/chat"; a blank entity
            // gives "B/api/endpoint".
            var entity = string.IsNullOrWhiteSpace(DestinationEntity)
                ? "endpoint"
                : DestinationEntity.Trim().Trim('/');

            var baseUrl = WebServerSetting.Instance.Setting.WebServer.Url.TrimEnd('/');
            return $"{baseUrl}/api/{entity}";
        }
    }

    public string StatusText => IsStarted
        ? RunningStatusFrames[_runningStatusFrame]
        : "Stopped";

    public string SyncProgressText
    {
        get => _syncProgressText;
        private set => SetProperty(ref _syncProgressText, value);
    }

    public DateTime? SelectedLogDate
    {
        get => _selectedLogDate;
        set
        {
            // Only the date part is kept. Picking the same day again changes nothing, a new day
            // reloads that day's log, and clearing the date empties the log.
            var newValue = value?.Date;
            if (!SetProperty(ref _selectedLogDate, newValue))
            {
                return;
            }

            if (newValue is { } selectedDate)
            {
                ReplaceRuntimeLog(PromptRuntimeLogService.Instance.ReadLog(Id, Name, selectedDate));
                return;
            }

            ReplaceRuntimeLog(string.Empty);
        }
    }

    public string LogOutput
    {
        get => _logOutput;
        private set => SetProperty(ref _logOutput, value);
    }

    public ObservableCollection<ChatMessageViewModel> ChatMessages { get; }

    public ICommand SendChatCommand { get; }

    public ICommand ClearChatCommand { get; }

    public string ChatInput
    {
        get => _chatInput;
        set
        {
            if (!SetProperty(ref _chatInput, value))
            {
                return;
            }

            RaiseSendChatCanExecuteChanged();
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
            RaiseSendChatCanExecuteChanged();
        }
    }

    public string ChatStatusText => IsChatBusy ? "Thinking..." : string.Empty;

    /// <summary>
    /// Sending needs a started tab, no request in flight, and non-whitespace input.
    /// </summary>
    private bool CanSendChat => IsStarted && !IsChatBusy && !string.IsNullOrWhiteSpace(ChatInput);

    public bool IsStarted
    {
        get => _isStarted;
        set
        {
            if (!SetProperty(ref _isStarted, value))
            {
                return;
            }

            OnPropertyChanged(nameof(StartStopText));
            OnPropertyChanged(nameof(StartStopIcon));
            OnPropertyChanged(nameof(StatusText));
            UpdateRunningStatusTimer();
            RaiseSendChatCanExecuteChanged();
        }
    }

    public string StartStopText => IsStarted ? "Stop" : "Start";

    public string StartStopIcon => IsStarted
        ? "/Resources/Icons/pause_icon.png"
        : "/Resources/Icons/run_query_icon.png";

    /// <summary>
    /// Stopping also resets the frame to 0, so the next start shows "Running" first.
    /// </summary>
    private void UpdateRunningStatusTimer()
    {
        if (IsStarted)
        {
            _runningStatusTimer.Start();
            return;
        }

        _runningStatusTimer.Stop();
        _runningStatusFrame = 0;
    }

    public void RefreshApiUrl()
    {
        OnPropertyChanged(nameof(ApiUrl));
    }

    /// <summary>
    /// Lines are added only while today is the selected date; when another day is shown the message
    /// is not displayed. A blank log is replaced, otherwise the message is joined with a newline.
    /// </summary>
    public void AppendRuntimeLog(string message)
    {
        var selectedDate = SelectedLogDate?.Date;
        if (selectedDate != DateTime.Today)
        {
            return;
        }

        LogOutput = string.IsNullOrWhiteSpace(LogOutput)
            ? message
            : $"{LogOutput}{Environment.NewLine}{message}";
    }

    /// <summary>
    /// Same as above, but the message's own timestamp date must match the selected date instead of
    /// today.
    /// </summary>
    public void AppendRuntimeLog(string message, DateTime timestamp)
    {
        var selectedDate = SelectedLogDate?.Date;
        var logDate = timestamp.Date;
        if (selectedDate != logDate)
        {
            return;
        }

        LogOutput = string.IsNullOrWhiteSpace(LogOutput)
            ? message
            : $"{LogOutput}{Environment.NewLine}{message}";
    }

    public void ReplaceRuntimeLog(string logOutput)
    {
        LogOutput = logOutput ?? string.Empty;
    }

    /// <summary>
    /// The datasource label falls back to its type when the name is blank. An error message
    /// replaces all other detail and ends the method.
    /// </summary>
    public void UpdateSyncProgress(DatasourceVectorSyncProgressEventArgs progress)
    {
        var datasourceLabel = string.IsNullOrWhiteSpace(progress.DatasourceName)
            ? progress.DatasourceType
            : progress.DatasourceName;

        if (!string.IsNullOrWhiteSpace(progress.ErrorMessage))
        {
            SyncProgressText = $"{datasourceLabel}: sync failed - {progress.ErrorMessage}";
            return;
        }

        // With Percent 42.5, ProcessedCount 425 and TotalCount 1000 the detail reads "42.5%
        // (425/1,000)", using the current culture's grouping. Without a positive total or a
        // percent it reads "425 records".
        var progressDetail = progress.TotalCount is > 0 && progress.Percent is not null
            ? $"{progress.Percent.Value:0.0}% ({progress.ProcessedCount:N0}/{progress.TotalCount.Value:N0})"
            : $"{progress.ProcessedCount:N0} records";
        var indexedLabel = $"indexed {progress.IndexedCount:N0}";
        // Skipped, deleted and failed counts are appended only when positive, e.g. "indexed 400,
        // skipped 25".
        if (progress.SkippedCount > 0)
        {
            indexedLabel += $", skipped {progress.SkippedCount:N0}";
        }
        if (progress.DeletedCount > 0)
        {
            indexedLabel += $", deleted {progress.DeletedCount:N0}";
        }
        if (progress.FailedCount > 0)
        {
            indexedLabel += $", failed {progress.FailedCount:N0}";
        }

        SyncProgressText = progress.IsCompleted
            ? $"{datasourceLabel}: sync completed {progressDetail}, {indexedLabel}"
            : $"{datasourceLabel}: {progress.Stage} {progressDetail}, {indexedLabel}";
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (!SetProperty(ref _isSelected, value))
            {
                return;
            }

            OnPropertyChanged(nameof(TreeItemBackground));
            OnPropertyChanged(nameof(TreeItemForeground));
        }
    }

    public Visibility TabHeaderVisibility
    {
        get => _tabHeaderVisibility;
        set => SetProperty(ref _tabHeaderVisibility, value);
    }

    /// <summary>
    /// A new brush is created on each read while selected; unselected items share the transparent
    /// brush.
    /// </summary>
    public Brush TreeItemBackground => IsSelected
        ? new SolidColorBrush(Color.FromRgb(42, 63, 84))
        : Brushes.Transparent;

    public Brush TreeItemForeground => IsSelected
        ? Brushes.White
        : Brushes.Black;

    /// <summary>
    /// The message is trimmed, and the method returns without sending when it is blank or a request
    /// is already running. The input is cleared and the user message added before the call. The
    /// busy flag disables the command until the finally block. Exceptions are caught here, because
    /// an async void method cannot report them to a caller.
    /// </summary>
    private async void SendChatAsync()
    {
        var message = ChatInput.Trim();
        if (string.IsNullOrWhiteSpace(message) || IsChatBusy)
        {
            return;
        }

        ChatInput = string.Empty;
        ChatMessages.Add(ChatMessageViewModel.User(message));
        AppendLog($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Chat request started.");

        IsChatBusy = true;
        try
        {
            // History is built after the new user message was added, so the current message
            // appears both in the history and as ChatMessage. System notices are left out, and
            // Sender "AI" maps to role "assistant".
            var history = ChatMessages
                .Where(item => item.Sender is "User" or "AI")
                .Select(item => new RuntimeChatHistoryMessage
                {
                    Role = item.Sender == "AI" ? "assistant" : "user",
                    Content = item.Message
                })
                .ToList();

            var requestData = new RuntimeRequestData
            {
                IsChat = true,
                ChatMessage = message
            };
            requestData.Parameters["message"] = message;

            // Only the 20 most recent history entries are forwarded.
            foreach (var item in history.TakeLast(20))
            {
                requestData.ChatHistory.Add(item);
            }

            // The request runs with no cancellation token, so it cannot be cancelled from this
            // view model.
            var result = await PromptRuntimeService.Instance.ExecuteAsync(DestinationEntity, "POST", requestData, CancellationToken.None);
            if (result.IsSuccess)
            {
                ChatMessages.Add(ChatMessageViewModel.Assistant(result.Answer));
                AppendLog(BuildDatasourceLog(result));
            }
            else
            {
                ChatMessages.Add(ChatMessageViewModel.System(result.ErrorMessage));
                AppendLog($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Chat failed: {result.ErrorMessage}");
            }
        }
        catch (Exception ex)
        {
            ChatMessages.Add(ChatMessageViewModel.System(ex.Message));
            AppendLog($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Chat error: {ex.Message}");
        }
        finally
        {
            // Clearing the busy flag here re-enables sending after success, failure and exceptions
            // alike.
            IsChatBusy = false;
        }
    }

    private void ClearChat()
    {
        ChatMessages.Clear();
    }

    /// <summary>
    /// Chat logging goes through the today-only rule, so it is hidden while an earlier day is
    /// shown.
    /// </summary>
    private void AppendLog(string message)
    {
        AppendRuntimeLog(message);
    }

    /// <summary>
    /// Builds a header line plus one line per datasource context with field and row counts and any
    /// error. TrimEnd removes the newline left by the last AppendLine.
    /// </summary>
    private static string BuildDatasourceLog(PromptRuntimeResult result)
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Chat completed for prompt '{result.PromptName}'.");

        foreach (var context in result.DatasourceContexts)
        {
            var error = string.IsNullOrWhiteSpace(context.Error) ? string.Empty : $" Error: {context.Error}";
            builder.AppendLine($"- {context.Type} {context.Name}: {context.Fields.Count} fields, {context.CandidateRowCount} candidate rows, {context.SelectedRowCount} selected rows.{error}");
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// The command is exposed as ICommand, so it is cast back to RelayCommand to raise the change
    /// event.
    /// </summary>
    private void RaiseSendChatCanExecuteChanged()
    {
        if (SendChatCommand is RelayCommand command)
        {
            command.RaiseCanExecuteChanged();
        }
    }
}

/// <summary>
/// Chat entry created only through the factories. Their sender strings "User", "AI" and "System"
/// are matched literally by the history filter in SendChatAsync.
/// </summary>
public sealed class ChatMessageViewModel
{
    private ChatMessageViewModel(string sender, string message)
    {
        Sender = sender;
        Message = message;
        // Local time at creation, shown as HH:mm:ss by TimestampText.
        Timestamp = DateTime.Now;
    }

    public string Sender { get; }

    public string Message { get; }

    public DateTime Timestamp { get; }

    public string TimestampText => Timestamp.ToString("HH:mm:ss");

    public static ChatMessageViewModel User(string message) => new("User", message);

    public static ChatMessageViewModel Assistant(string message) => new("AI", message);

    public static ChatMessageViewModel System(string message) => new("System", message);

}
