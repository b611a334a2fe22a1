/*
 * Backs the settings window. It loads general options, AI keys, embedding models, users, active
 * JWT tokens and web server options from their singleton setting stores into bindable fields and
 * collections, and exposes commands that edit them. Each add, edit or delete goes through a dialog
 * service, updates its collection and calls SaveCurrent, which writes every section back to the
 * stores at once. The web server section builds a URL preview, checks host, port and certificate
 * path to enable the start/stop command, and copies the host service's log lines into a capped
 * list. Save writes everything and restarts a running server only if its stored options differ
 * from the ones it runs with, then raises CloseRequested with true. Dispose detaches the log
 * handler.
 */
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ObdeNix.AIBridge.ViewModels;

/// <summary>
/// Implements IDisposable only to unhook from the shared WebServerHostService. The singleton's
/// event holds a delegate to this instance until Dispose runs, so the owner of the window has to
/// call it.
/// </summary>
public sealed class SettingViewModel : ViewModelBase, IDisposable
{
    private readonly IAiKeyDialogService _aiKeyDialogService;
    private readonly IEmbeddingModelDialogService _embeddingModelDialogService;
    private readonly IUserDialogService _userDialogService;
    /// <summary>
    /// A shared singleton rather than an injected service. Its IsRunning and CurrentSetting are the
    /// source for every running state and status shown here.
    /// </summary>
    private readonly WebServerHostService _webServerHostService;
    private AiKeyEditorViewModel? _selectedAiKey;
    private EmbeddingModelEditorViewModel? _selectedEmbeddingModel;
    private UserEditorViewModel? _selectedUser;
    private JwtTokenEditorViewModel? _selectedJwtToken;
    private string _settingPath;
    private bool _startWithWindows;
    private bool _minimizeToTrayOnClose;
    /// <summary>
    /// Numeric settings are kept as strings so the text boxes can hold any input. They are parsed
    /// with fallback defaults only when validating or writing to the stores.
    /// </summary>
    private string _autoLogoutMinutes;
    private string _jwtTokenLifetimeHours;
    private string _webServerProtocol;
    private string _webServerHost;
    private string _webServerPort;
    private string _webServerCertificateMode;
    private string _webServerCertificatePath;
    private string _webServerCertificatePassword;
    private bool _isWebServerRunning;
    private string _webServerStatus;
    private string _webServerUrlPreview;

    public SettingViewModel(
        IAiKeyDialogService aiKeyDialogService,
        IEmbeddingModelDialogService embeddingModelDialogService,
        IUserDialogService userDialogService)
    {
        _aiKeyDialogService = aiKeyDialogService;
        _embeddingModelDialogService = embeddingModelDialogService;
        _userDialogService = userDialogService;
        _webServerHostService = WebServerHostService.Instance;
        // Removed again in Dispose. The handler marshals each line to the UI dispatcher, so the
        // event may be raised from any thread.
        _webServerHostService.LogReceived += WebServerHostService_LogReceived;
        var generalSetting = AppGeneralSetting.Instance.Setting;
        _settingPath = AppPathSetting.Instance.SettingPath;
        _startWithWindows = generalSetting.StartWithWindows;
        _minimizeToTrayOnClose = generalSetting.MinimizeToTrayOnClose;
        // Backing fields are assigned directly, so construction raises no PropertyChanged and
        // touches no command. The commands are only created further down.
        _autoLogoutMinutes = generalSetting.AutoLogoutMinutes.ToString();
        AiKeys = new ObservableCollection<AiKeyEditorViewModel>(
            AiKeySetting.Instance.Setting.AiKeys.Select(key => new AiKeyEditorViewModel(key)));
        EmbeddingModels = new ObservableCollection<EmbeddingModelEditorViewModel>(
            EmbeddingModelSetting.Instance.Setting.EmbeddingModels.Select(model => new EmbeddingModelEditorViewModel(model)));
        Users = new ObservableCollection<UserEditorViewModel>(
            UserSetting.Instance.Setting.Users.Select(user => new UserEditorViewModel(user)));
        // Expired tokens are purged from the store before the list is filled. RefreshJwtTokens
        // later reloads the active list without purging.
        JwtTokenSetting.Instance.RemoveExpiredTokens();
        JwtTokens = new ObservableCollection<JwtTokenEditorViewModel>(
            JwtTokenSetting.Instance.GetActiveTokens().Select(token => new JwtTokenEditorViewModel(token)));
        _jwtTokenLifetimeHours = JwtTokenSetting.Instance.Setting.TokenLifetimeHours.ToString();
        WebServerLogs = new ObservableCollection<string>();
        WebServerProtocols = new ObservableCollection<string>
        {
            "HTTP",
            "HTTPS"
        };
        WebServerHosts = new ObservableCollection<string>
        {
            "localhost",
            "127.0.0.1",
            "0.0.0.0"
        };
        WebServerCertificateModes = new ObservableCollection<string>
        {
            "Dev certificate",
            "PFX file"
        };
        var webServerInfo = WebServerSetting.Instance.Setting.WebServer;
        _webServerProtocol = EnsureOption(WebServerProtocols, webServerInfo.Protocol);
        _webServerHost = EnsureOption(WebServerHosts, webServerInfo.Host);
        _webServerPort = webServerInfo.Port.ToString();
        _webServerCertificateMode = EnsureOption(WebServerCertificateModes, webServerInfo.CertificateMode);
        _webServerCertificatePath = webServerInfo.CertificatePath;
        _webServerCertificatePassword = webServerInfo.CertificatePassword;
        _isWebServerRunning = _webServerHostService.IsRunning;
        // The status is a fixed English word, while the toggle button text is looked up as a
        // resource.
        _webServerStatus = _isWebServerRunning ? "Running" : "Stopped";
        // Built after protocol, host and port are set, because BuildWebServerUrlPreview reads them
        // through their properties.
        _webServerUrlPreview = BuildWebServerUrlPreview();

        AddAiKeyCommand = new RelayCommand(AddAiKey);
        EditAiKeyCommand = new RelayCommand(EditAiKey, CanEditOrDeleteAiKey);
        DeleteAiKeyCommand = new RelayCommand(DeleteAiKey, CanEditOrDeleteAiKey);
        AddEmbeddingModelCommand = new RelayCommand(AddEmbeddingModel);
        EditEmbeddingModelCommand = new RelayCommand(EditEmbeddingModel, CanEditOrDeleteEmbeddingModel);
        DeleteEmbeddingModelCommand = new RelayCommand(DeleteEmbeddingModel, CanEditOrDeleteEmbeddingModel);
        AddUserCommand = new RelayCommand(AddUser);
        EditUserCommand = new RelayCommand(EditUser, CanEditOrDeleteUser);
        DeleteUserCommand = new RelayCommand(DeleteUser, CanEditOrDeleteUser);
        RevokeJwtTokenCommand = new RelayCommand(RevokeJwtToken, CanRevokeJwtToken);
        // Wrapped in a lambda because ToggleWebServer takes no parameter. Since it is async void,
        // the command returns before the start or stop finishes.
        ToggleWebServerCommand = new RelayCommand(parameter => ToggleWebServer(), CanToggleWebServer);
        // Clears only the displayed lines. The host service is not involved.
        ClearWebServerLogCommand = new RelayCommand(WebServerLogs.Clear);
        BrowseSettingPathCommand = new RelayCommand(BrowseSettingPath);
        SaveCommand = new RelayCommand(Save);
        CloseCommand = new RelayCommand(Close);
    }

    /// <summary>
    /// The argument is true after a successful Save and false from Close.
    /// </summary>
    public event EventHandler<bool?>? CloseRequested;

    public ObservableCollection<AiKeyEditorViewModel> AiKeys { get; }

    public ObservableCollection<EmbeddingModelEditorViewModel> EmbeddingModels { get; }

    public ObservableCollection<UserEditorViewModel> Users { get; }

    public ObservableCollection<JwtTokenEditorViewModel> JwtTokens { get; }

    public ObservableCollection<string> WebServerLogs { get; }

    public ObservableCollection<string> WebServerProtocols { get; }

    public ObservableCollection<string> WebServerHosts { get; }

    public ObservableCollection<string> WebServerCertificateModes { get; }

    public AiKeyEditorViewModel? SelectedAiKey
    {
        get => _selectedAiKey;
        set
        {
            // When SetProperty reports no change, the command state is left alone. Otherwise Edit
            // and Delete re-query CanEditOrDeleteAiKey, so their buttons follow the selection.
            if (!SetProperty(ref _selectedAiKey, value))
            {
                return;
            }

            (EditAiKeyCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (DeleteAiKeyCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public EmbeddingModelEditorViewModel? SelectedEmbeddingModel
    {
        get => _selectedEmbeddingModel;
        set
        {
            // Same pattern as SelectedAiKey, for the embedding model commands.
            if (!SetProperty(ref _selectedEmbeddingModel, value))
            {
                return;
            }

            (EditEmbeddingModelCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (DeleteEmbeddingModelCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public UserEditorViewModel? SelectedUser
    {
        get => _selectedUser;
        set
        {
            // Same pattern as SelectedAiKey, for the user commands.
            if (!SetProperty(ref _selectedUser, value))
            {
                return;
            }

            (EditUserCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (DeleteUserCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public JwtTokenEditorViewModel? SelectedJwtToken
    {
        get => _selectedJwtToken;
        set
        {
            // Only the revoke command depends on the token selection.
            if (!SetProperty(ref _selectedJwtToken, value))
            {
                return;
            }

            (RevokeJwtTokenCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public ICommand AddAiKeyCommand { get; }

    public ICommand EditAiKeyCommand { get; }

    public ICommand DeleteAiKeyCommand { get; }

    public ICommand AddEmbeddingModelCommand { get; }

    public ICommand EditEmbeddingModelCommand { get; }

    public ICommand DeleteEmbeddingModelCommand { get; }

    public ICommand AddUserCommand { get; }

    public ICommand EditUserCommand { get; }

    public ICommand DeleteUserCommand { get; }

    public ICommand RevokeJwtTokenCommand { get; }

    public ICommand ToggleWebServerCommand { get; }

    public ICommand ClearWebServerLogCommand { get; }

    public ICommand BrowseSettingPathCommand { get; }

    public ICommand SaveCommand { get; }

    public ICommand CloseCommand { get; }

    public string SettingPath
    {
        get => _settingPath;
        // Only stored when SaveCurrent runs; BrowseSettingPath fills it with a normalized folder.
        set => SetProperty(ref _settingPath, value);
    }

    public bool StartWithWindows
    {
        get => _startWithWindows;
        set => SetProperty(ref _startWithWindows, value);
    }

    public bool MinimizeToTrayOnClose
    {
        get => _minimizeToTrayOnClose;
        set => SetProperty(ref _minimizeToTrayOnClose, value);
    }

    public string AutoLogoutMinutes
    {
        get => _autoLogoutMinutes;
        set => SetProperty(ref _autoLogoutMinutes, value);
    }

    public string JwtTokenLifetimeHours
    {
        get => _jwtTokenLifetimeHours;
        set => SetProperty(ref _jwtTokenLifetimeHours, value);
    }

    public string WebServerProtocol
    {
        get => _webServerProtocol;
        set
        {
            // The protocol drives the preview scheme, the validity check and both certificate
            // panels, so all of them are refreshed.
            if (!SetProperty(ref _webServerProtocol, value))
            {
                return;
            }

            RefreshWebServerUrlPreview();
            OnPropertyChanged(nameof(WebServerCertificateVisibility));
            OnPropertyChanged(nameof(WebServerPfxVisibility));
        }
    }

    public string WebServerHost
    {
        get => _webServerHost;
        set
        {
            // A blank host makes IsValidWebServerSetting fail, so the preview refresh also
            // re-queries the toggle command.
            if (!SetProperty(ref _webServerHost, value))
            {
                return;
            }

            RefreshWebServerUrlPreview();
        }
    }

    public string WebServerPort
    {
        get => _webServerPort;
        set
        {
            if (!SetProperty(ref _webServerPort, value))
            {
                return;
            }

            RefreshWebServerUrlPreview();
        }
    }

    public string WebServerCertificateMode
    {
        get => _webServerCertificateMode;
        set
        {
            // The certificate mode does not affect the URL. It only affects panel visibility and
            // whether a PFX path is required to start.
            if (!SetProperty(ref _webServerCertificateMode, value))
            {
                return;
            }

            OnPropertyChanged(nameof(WebServerCertificateVisibility));
            OnPropertyChanged(nameof(WebServerPfxVisibility));
            RaiseWebServerCommandState();
        }
    }

    public string WebServerCertificatePath
    {
        get => _webServerCertificatePath;
        set
        {
            // An empty path blocks starting only in HTTPS with PFX mode, which is why the toggle
            // command re-queries.
            if (!SetProperty(ref _webServerCertificatePath, value))
            {
                return;
            }

            RaiseWebServerCommandState();
        }
    }

    public string WebServerCertificatePassword
    {
        get => _webServerCertificatePassword;
        // The password affects neither the preview nor validity. It only counts when stored and
        // when compared for a restart.
        set => SetProperty(ref _webServerCertificatePassword, value);
    }

    public string WebServerUrlPreview
    {
        get => _webServerUrlPreview;
        private set => SetProperty(ref _webServerUrlPreview, value);
    }

    public System.Windows.Visibility WebServerCertificateVisibility =>
        string.Equals(WebServerProtocol, "HTTPS", StringComparison.OrdinalIgnoreCase)
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Requires both HTTPS and PFX mode, case-insensitively. With HTTP selected, the PFX fields
    /// stay hidden even if PFX mode is chosen.
    /// </summary>
    public System.Windows.Visibility WebServerPfxVisibility =>
        string.Equals(WebServerProtocol, "HTTPS", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(WebServerCertificateMode, "PFX file", StringComparison.OrdinalIgnoreCase)
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

    public string ToggleWebServerButtonText
    {
        get
        {
            var text = IsWebServerRunning ? "Stop" : "Start";
            // "Start" or "Stop" doubles as the resource key. If the application resources have no
            // such key, the key itself is shown.
            return System.Windows.Application.Current.TryFindResource(text)?.ToString() ?? text;
        }
    }

    public bool IsWebServerRunning
    {
        get => _isWebServerRunning;
        private set
        {
            if (!SetProperty(ref _isWebServerRunning, value))
            {
                return;
            }

            // The running state changes the toggle's CanExecute, because a running server can
            // always be stopped even when the current fields are invalid.
            RaiseWebServerCommandState();
            OnPropertyChanged(nameof(ToggleWebServerButtonText));
        }
    }

    public string WebServerStatus
    {
        get => _webServerStatus;
        private set => SetProperty(ref _webServerStatus, value);
    }

    private void AddAiKey()
    {
        // A null argument asks the dialog for a new key. A null result leaves the list and the
        // stores unchanged.
        var newKey = _aiKeyDialogService.ShowAiKeyDialog(null);
        if (newKey == null)
        {
            return;
        }

        var editor = new AiKeyEditorViewModel(newKey);
        AiKeys.Add(editor);
        SelectedAiKey = editor;
        // Every list change is persisted at once through SaveCurrent. That also writes all other
        // pending fields in the window, not just the key list.
        SaveCurrent();
    }

    private void EditAiKey(object? parameter)
    {
        // The command parameter wins over the selection, so a row button edits its own row even
        // when another row is selected.
        var editor = parameter as AiKeyEditorViewModel ?? SelectedAiKey;
        if (editor == null)
        {
            return;
        }

        // An editor that is no longer in the collection, such as a stale parameter, is ignored
        // before any dialog opens.
        var index = AiKeys.IndexOf(editor);
        if (index < 0)
        {
            return;
        }

        var updatedKey = _aiKeyDialogService.ShowAiKeyDialog(editor.ToInfo());
        if (updatedKey == null)
        {
            return;
        }

        // The edited key replaces the old editor at the same index, keeping the list order,
        // instead of changing the old editor in place.
        var updatedEditor = new AiKeyEditorViewModel(updatedKey);
        AiKeys[index] = updatedEditor;
        SelectedAiKey = updatedEditor;
        SaveCurrent();
    }

    private void DeleteAiKey(object? parameter)
    {
        var editor = parameter as AiKeyEditorViewModel ?? SelectedAiKey;
        if (editor == null)
        {
            return;
        }

        // Deletion needs the dialog's confirmation. If it is refused, nothing is removed or saved.
        if (!_aiKeyDialogService.ConfirmDeleteAiKey(editor.Name))
        {
            return;
        }

        AiKeys.Remove(editor);
        SaveCurrent();
    }

    private bool CanEditOrDeleteAiKey(object? parameter)
    {
        // True for any row parameter even with no selection. For a null parameter, true only when
        // something is selected.
        return parameter is AiKeyEditorViewModel || SelectedAiKey != null;
    }

    private void AddEmbeddingModel()
    {
        // Same flow as AddAiKey, for embedding models.
        var newModel = _embeddingModelDialogService.ShowEmbeddingModelDialog(null);
        if (newModel == null)
        {
            return;
        }

        var editor = new EmbeddingModelEditorViewModel(newModel);
        EmbeddingModels.Add(editor);
        SelectedEmbeddingModel = editor;
        SaveCurrent();
    }

    private void EditEmbeddingModel(object? parameter)
    {
        var editor = parameter as EmbeddingModelEditorViewModel ?? SelectedEmbeddingModel;
        if (editor == null)
        {
            return;
        }

        // Same index check and replacement as EditAiKey, keeping the model's position in the list.
        var index = EmbeddingModels.IndexOf(editor);
        if (index < 0)
        {
            return;
        }

        var updatedModel = _embeddingModelDialogService.ShowEmbeddingModelDialog(editor.ToInfo());
        if (updatedModel == null)
        {
            return;
        }

        var updatedEditor = new EmbeddingModelEditorViewModel(updatedModel);
        EmbeddingModels[index] = updatedEditor;
        SelectedEmbeddingModel = updatedEditor;
        SaveCurrent();
    }

    private void DeleteEmbeddingModel(object? parameter)
    {
        var editor = parameter as EmbeddingModelEditorViewModel ?? SelectedEmbeddingModel;
        if (editor == null)
        {
            return;
        }

        // Confirmation shows the model name; on refusal nothing changes.
        if (!_embeddingModelDialogService.ConfirmDeleteEmbeddingModel(editor.Name))
        {
            return;
        }

        EmbeddingModels.Remove(editor);
        SaveCurrent();
    }

    private bool CanEditOrDeleteEmbeddingModel(object? parameter)
    {
        return parameter is EmbeddingModelEditorViewModel || SelectedEmbeddingModel != null;
    }

    private void AddUser()
    {
        // Same flow as AddAiKey, for users.
        var newUser = _userDialogService.ShowUserDialog(null);
        if (newUser == null)
        {
            return;
        }

        var editor = new UserEditorViewModel(newUser);
        Users.Add(editor);
        SelectedUser = editor;
        SaveCurrent();
    }

    private void EditUser(object? parameter)
    {
        var editor = parameter as UserEditorViewModel ?? SelectedUser;
        if (editor == null)
        {
            return;
        }

        // Same index check and replacement as EditAiKey.
        var index = Users.IndexOf(editor);
        if (index < 0)
        {
            return;
        }

        var updatedUser = _userDialogService.ShowUserDialog(editor.ToInfo());
        if (updatedUser == null)
        {
            return;
        }

        var updatedEditor = new UserEditorViewModel(updatedUser);
        Users[index] = updatedEditor;
        SelectedUser = updatedEditor;
        SaveCurrent();
    }

    private void DeleteUser(object? parameter)
    {
        var editor = parameter as UserEditorViewModel ?? SelectedUser;
        if (editor == null)
        {
            return;
        }

        // Confirmation shows the user name; on refusal nothing changes.
        if (!_userDialogService.ConfirmDeleteUser(editor.Name))
        {
            return;
        }

        Users.Remove(editor);
        SaveCurrent();
    }

    private bool CanEditOrDeleteUser(object? parameter)
    {
        return parameter is UserEditorViewModel || SelectedUser != null;
    }

    private void RevokeJwtToken(object? parameter)
    {
        var editor = parameter as JwtTokenEditorViewModel ?? SelectedJwtToken;
        if (editor == null)
        {
            return;
        }

        // Revocation writes to the token store directly and does not go through SaveCurrent. If
        // RemoveToken reports nothing removed, the list is not reloaded.
        if (!JwtTokenSetting.Instance.RemoveToken(editor.Id))
        {
            return;
        }

        RefreshJwtTokens();
    }

    private bool CanRevokeJwtToken(object? parameter)
    {
        return parameter is JwtTokenEditorViewModel || SelectedJwtToken != null;
    }

    private void RefreshJwtTokens()
    {
        // The list is rebuilt from the store instead of dropping one row, so it shows whatever
        // GetActiveTokens now returns.
        JwtTokens.Clear();
        foreach (var token in JwtTokenSetting.Instance.GetActiveTokens())
        {
            JwtTokens.Add(new JwtTokenEditorViewModel(token));
        }

        // The old editor objects are gone, so the selection is cleared. Through the setter, this
        // also disables revoke until a new row is chosen.
        SelectedJwtToken = null;
    }

    private async void ToggleWebServer()
    {
        // Decides by the view model's last synced state, not by asking the service again.
        if (IsWebServerRunning)
        {
            await StopWebServerAsync();
        }
        else
        {
            await StartWebServerAsync();
        }
    }

    private async Task StartWebServerAsync()
    {
        // The edited options are stored first with the running flag false, because StartAsync
        // reads them from WebServerSetting. The flag becomes true only after the start succeeds.
        SaveWebServerSetting(isRunning: false);
        await RunWebServerActionAsync(async () =>
        {
            await _webServerHostService.StartAsync(WebServerSetting.Instance.Setting.WebServer);
            RefreshWebServerState();
            SaveWebServerSetting(isRunning: true);
        });
    }

    private async Task StopWebServerAsync()
    {
        await RunWebServerActionAsync(async () =>
        {
            // The state is resynced from the service before the flag is stored as false.
            await _webServerHostService.StopAsync();
            RefreshWebServerState();
            SaveWebServerSetting(isRunning: false);
        });
    }

    private bool CanToggleWebServer(object? parameter)
    {
        // A running server can always be stopped. Starting needs valid options.
        return IsWebServerRunning || IsValidWebServerSetting();
    }

    /// <summary>
    /// Exceptions from the action are swallowed here, and the visible state is only resynced from
    /// the host service. A failed start or stop therefore shows only the host's log line in the
    /// window, and any SaveWebServerSetting call after the failing await never runs.
    /// </summary>
    private async Task RunWebServerActionAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch
        {
            RefreshWebServerState();
        }
    }

    private void RefreshWebServerState()
    {
        // The host service is the source of truth. For example, after a failed start IsRunning
        // stays false and the status reads Stopped.
        IsWebServerRunning = _webServerHostService.IsRunning;
        WebServerStatus = IsWebServerRunning ? "Running" : "Stopped";
    }

    private void RaiseWebServerCommandState()
    {
        (ToggleWebServerCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private void RefreshWebServerUrlPreview()
    {
        // Every host, port or protocol change also re-queries the toggle, since validity depends
        // on the same fields.
        WebServerUrlPreview = BuildWebServerUrlPreview();
        RaiseWebServerCommandState();
    }

    private string BuildWebServerUrlPreview()
    {
        var scheme = string.Equals(WebServerProtocol, "HTTPS", StringComparison.OrdinalIgnoreCase)
            ? "https"
            : "http";
        var host = string.IsNullOrWhiteSpace(WebServerHost) ? "localhost" : WebServerHost.Trim();
        var port = string.IsNullOrWhiteSpace(WebServerPort) ? "2222" : WebServerPort.Trim();
        return $"{scheme}://{host}:{port}";
    }

    private bool IsValidWebServerSetting()
    {
        // The port must parse as an int from 1 to 65535, so "0", "70000" or "80a" disable
        // starting. The host only needs to be non-blank, not one of the listed options.
        if (string.IsNullOrWhiteSpace(WebServerHost) ||
            !int.TryParse(WebServerPort, out var port) ||
            port <= 0 ||
            port > 65535)
        {
            return false;
        }

        // A certificate path is required only for HTTPS in PFX mode; HTTP or the dev certificate
        // pass without one. Whether the file exists is not checked.
        return !string.Equals(WebServerProtocol, "HTTPS", StringComparison.OrdinalIgnoreCase) ||
               !string.Equals(WebServerCertificateMode, "PFX file", StringComparison.OrdinalIgnoreCase) ||
               !string.IsNullOrWhiteSpace(WebServerCertificatePath);
    }

    private void WebServerHostService_LogReceived(object? sender, string log)
    {
        // Invoke blocks the raising thread until the UI thread has added the line and trimmed the
        // list.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            WebServerLogs.Add(log);
            // Keeps at most 500 lines by dropping the oldest. For example, adding the 501st line
            // removes the first.
            while (WebServerLogs.Count > 500)
            {
                WebServerLogs.RemoveAt(0);
            }
        });
    }

    /// <summary>
    /// An async void is required by the command. If SaveCurrent or the server restart throws, the
    /// error is shown and the window stays open.
    /// </summary>
    private async void Save()
    {
        try
        {
            // Every section is written before the restart check. That check compares the host's
            // running options with the just-saved WebServerSetting.
            SaveCurrent();
            await RestartWebServerIfSettingChangedAsync();
            CloseRequested?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                LocalizationService.Format("SaveSettingsFailed", "Save settings failed:\n{0}", ex.Message),
                LocalizationService.GetString("Setting", "Setting"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    private void Close()
    {
        // Closes without saving here. Anything already written by add, edit, delete or revoke
        // stays written.
        CloseRequested?.Invoke(this, false);
    }

    private void SaveCurrent()
    {
        // This also runs on every list edit, so a changed folder or general option takes effect as
        // soon as any key, model or user is added, edited or deleted.
        AppPathSetting.Instance.ChangeSettingPath(SettingPath);
        // Unparsable text falls back to 30 minutes; for example, "abc" stores 30. Zero or negative
        // numbers parse and are passed on unchanged.
        AppGeneralSetting.Instance.Update(new AppGeneralSettingData
        {
            StartWithWindows = StartWithWindows,
            MinimizeToTrayOnClose = MinimizeToTrayOnClose,
            AutoLogoutMinutes = int.TryParse(AutoLogoutMinutes, out var autoLogoutMinutes) ? autoLogoutMinutes : 30
        });
        // ReplaceAll receives the whole list as shown, so the collection's order and deletions
        // become the stored state.
        AiKeySetting.Instance.ReplaceAll(AiKeys.Select(key => key.ToInfo()));
        EmbeddingModelSetting.Instance.ReplaceAll(EmbeddingModels.Select(model => model.ToInfo()));
        UserSetting.Instance.ReplaceAll(Users.Select(user => user.ToInfo()));
        // Lifetime text that does not parse, such as "abc", stores 24 hours.
        JwtTokenSetting.Instance.UpdateLifetimeHours(int.TryParse(JwtTokenLifetimeHours, out var jwtTokenLifetimeHours) ? jwtTokenLifetimeHours : 24);
        // Stores the view's last known running flag alongside the current field values.
        SaveWebServerSetting(isRunning: IsWebServerRunning);
    }

    private void BrowseSettingPath()
    {
        // Opens at the typed path, or at the store's current path when the field is blank. The
        // using declaration disposes the dialog after the modal call returns.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = LocalizationService.GetString("SelectSettingFolder", "Select setting folder"),
            SelectedPath = string.IsNullOrWhiteSpace(SettingPath)
                ? AppPathSetting.Instance.SettingPath
                : SettingPath,
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            // Only the field changes here; nothing is written until SaveCurrent runs.
            SettingPath = AppPathSetting.NormalizeSettingPath(dialog.SelectedPath);
        }
    }

    private void SaveWebServerSetting(bool? isRunning = null)
    {
        // A null isRunning keeps whatever flag WebServerSetting already holds, through
        // BuildWebServerInfo.
        WebServerSetting.Instance.Update(BuildWebServerInfo(isRunning));
    }

    private async Task RestartWebServerIfSettingChangedAsync()
    {
        // Save never starts a stopped server; it only resyncs the view.
        if (!_webServerHostService.IsRunning)
        {
            RefreshWebServerState();
            return;
        }

        var desiredSetting = WebServerSetting.Instance.Setting.WebServer;
        var currentSetting = _webServerHostService.CurrentSetting;
        // A null CurrentSetting while the server is running counts as a change and forces a
        // restart.
        if (currentSetting != null && IsSameWebServerSetting(currentSetting, desiredSetting))
        {
            RefreshWebServerState();
            return;
        }

        // The old listener must be stopped before the new one starts, since both may bind the
        // same port. If StartAsync throws, the server stays stopped: RefreshWebServerState shows
        // that, the stored flag is reset, and the error goes on to Save, which shows it and keeps
        // the window open.
        try
        {
            await _webServerHostService.StopAsync();
            await _webServerHostService.StartAsync(desiredSetting);
            RefreshWebServerState();
            SaveWebServerSetting(isRunning: true);
        }
        catch
        {
            RefreshWebServerState();
            SaveWebServerSetting(isRunning: IsWebServerRunning);
            throw;
        }
    }

    private WebServerInfo BuildWebServerInfo(bool? isRunning = null)
    {
        // Host and certificate path are trimmed here, while the preview and validity check use the
        // raw text. A port such as "abc" is stored as 2222.
        return new WebServerInfo
        {
            Protocol = WebServerProtocol,
            Host = WebServerHost.Trim(),
            Port = int.TryParse(WebServerPort, out var port) ? port : 2222,
            CertificateMode = WebServerCertificateMode,
            CertificatePath = WebServerCertificatePath.Trim(),
            CertificatePassword = WebServerCertificatePassword,
            IsRunning = isRunning ?? WebServerSetting.Instance.Setting.WebServer.IsRunning
        };
    }

    private static bool IsSameWebServerSetting(WebServerInfo left, WebServerInfo right)
    {
        // Protocol, host and mode compare case-insensitively; path and password compare exactly;
        // IsRunning is ignored. So LOCALHOST versus localhost causes no restart, but a path
        // differing only in case does.
        return string.Equals(left.Protocol, right.Protocol, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase) &&
               left.Port == right.Port &&
               string.Equals(left.CertificateMode, right.CertificateMode, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(left.CertificatePath, right.CertificatePath, StringComparison.Ordinal) &&
               string.Equals(left.CertificatePassword, right.CertificatePassword, StringComparison.Ordinal);
    }

    public void Dispose()
    {
        // Only the event is detached. The shared host service, and any server it runs, keep going.
        _webServerHostService.LogReceived -= WebServerHostService_LogReceived;
    }

    private static string EnsureOption(ObservableCollection<string> options, string? value)
    {
        // A blank stored value picks the first option, for example HTTP for the protocol. An empty
        // list gives an empty string.
        if (string.IsNullOrWhiteSpace(value))
        {
            return options.FirstOrDefault() ?? string.Empty;
        }

        // Matches ignoring case and returns the list's own spelling, so a stored "https" is shown
        // as HTTPS.
        var existingOption = options.FirstOrDefault(option =>
            string.Equals(option, value, StringComparison.OrdinalIgnoreCase));

        if (existingOption != null)
        {
            return existingOption;
        }

        // An unknown value is appended and kept, so the combo box can select it rather than
        // falling back to the first option.
        options.Add(value);
        return value;
    }
}
