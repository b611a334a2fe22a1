/*
 * Acts as the main window's view model: it keeps a collection of prompt tab view models in step
 * with the persisted prompt and group settings, and regroups those tabs for display. The
 * constructor repairs blank group ids and loads the tabs. It then restores the saved tab selection
 * and layout while _isInitializing suppresses SaveState, so restoring state does not write it
 * back. Each command handler changes the settings through a dialog service or a settings object,
 * then updates PromptTabs and calls RebuildPromptGroups so the grouped view matches. Layout,
 * selected tab index and group panel width are stored in the shared AppState through SaveState.
 * Events from the session, log and sync services update user-dependent properties and individual
 * tabs.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services;
using ObdeNix.AIBridge.Services.Runtime;
using Newtonsoft.Json.Linq;
using ObdeNix.AIBridge.Windows;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;

namespace ObdeNix.AIBridge.ViewModels;

public sealed class MainWindowViewModel : ViewModelBase
{
    private readonly AppState _state;
    private readonly GroupSetting _groupSetting;
    private readonly PromptSetting _promptSetting;
    private readonly IGroupDialogService _groupDialogService;
    private readonly IPromptDialogService _promptDialogService;
    private readonly ISettingDialogService _settingDialogService;
    private readonly ConfigurationPackageService _configurationPackageService = ConfigurationPackageService.Instance;
    /// <summary>
    /// These starting values match what ApplyLayout sets for the vertical layout: a 300 wide group
    /// panel, a 5 wide splitter and a 180 minimum width.
    /// </summary>
    private GridLength _groupTabWidth = new(300);
    private GridLength _splitterWidth = new(5);
    private double _groupTabMinWidth = 180;
    private bool _isVerticalLayout;
    private Visibility _groupTabVisibility;
    private Visibility _splitterVisibility;
    private bool _isCheckingUpdate;
    /// <summary>
    /// Stays true until the end of the constructor, so property setters that call SaveState do
    /// nothing while saved state is being restored.
    /// </summary>
    private bool _isInitializing = true;
    private PromptTabViewModel? _selectedPromptTab;

    public MainWindowViewModel(
        IGroupDialogService groupDialogService,
        IPromptDialogService promptDialogService,
        ISettingDialogService settingDialogService)
    {
        _groupDialogService = groupDialogService;
        _promptDialogService = promptDialogService;
        _settingDialogService = settingDialogService;
        _state = AppState.Instance;
        _groupSetting = GroupSetting.Instance;
        _promptSetting = PromptSetting.Instance;
        // This runs before LoadPromptTabs so that tabs are built from prompts whose blank group
        // ids have already been given a real group id.
        NormalizeEmptyGroupIds();
        PromptTabs = LoadPromptTabs();
        PromptGroups = new ObservableCollection<PromptGroupViewModel>();

        SwitchToVerticalLayoutCommand = new RelayCommand(() => ApplyLayout(true));
        SwitchToHorizontalLayoutCommand = new RelayCommand(() => ApplyLayout(false));
        SelectPromptTabCommand = new RelayCommand(SelectPromptTab);
        AddGroupCommand = new RelayCommand(AddGroup);
        EditGroupCommand = new RelayCommand(EditGroup);
        DeleteGroupCommand = new RelayCommand(DeleteGroup);
        ToggleGroupCommand = new RelayCommand(ToggleGroup);
        CreatePromptCommand = new RelayCommand(CreatePrompt);
        TestPromptCommand = new RelayCommand(TestPrompt);
        TogglePromptStartCommand = new RelayCommand(TogglePromptStart);
        ClonePromptCommand = new RelayCommand(ClonePrompt);
        EditPromptCommand = new RelayCommand(EditPrompt);
        DeletePromptCommand = new RelayCommand(DeletePrompt, _ => CanDeletePrompt);
        OpenSettingCommand = new RelayCommand(_ => OpenSetting(), _ => CanOpenSetting);
        ExportConfigCommand = new RelayCommand(_ => ExportConfig(), _ => CanOpenSetting);
        ImportConfigCommand = new RelayCommand(_ => ImportConfig(), _ => CanOpenSetting);
        CheckUpdateCommand = new RelayCommand(_ => CheckUpdate(), _ => !IsCheckingUpdate);
        ChangeLanguageCommand = new RelayCommand(ChangeLanguage);
        LogoutCommand = new RelayCommand(Logout);
        AuthSessionService.Instance.SessionChanged += AuthSessionService_SessionChanged;
        PromptRuntimeLogService.Instance.LogWritten += PromptRuntimeLogService_LogWritten;
        DatasourceVectorSyncService.Instance.ProgressChanged += DatasourceVectorSyncService_ProgressChanged;

        // The saved index is clamped into the current range because the prompt count may have
        // changed since it was stored. For example, a saved index of 7 with 3 tabs selects index
        // 2, and -1 selects index 0.
        if (PromptTabs.Count > 0)
        {
            var selectedIndex = Math.Clamp(_state.SelectedPromptTabIndex, 0, PromptTabs.Count - 1);
            SelectedPromptTab = PromptTabs.ElementAtOrDefault(selectedIndex) ?? PromptTabs.FirstOrDefault();
        }

        // Grouping runs after the tabs and selection exist. ApplyLayout passes saveState false
        // because the layout it applies was just read from state.
        RebuildPromptGroups();
        ApplyLayout(_state.IsVerticalLayout, saveState: false);
        _isInitializing = false;
    }

    public ObservableCollection<PromptTabViewModel> PromptTabs { get; }

    public ObservableCollection<PromptGroupViewModel> PromptGroups { get; }

    /// <summary>
    /// The version is read on every get and is not cached.
    /// </summary>
    public string AppTitle => "OBDENIX AI Bridge - v" + AutoUpdateService.Instance.CurrentVersion;

    public ICommand SwitchToVerticalLayoutCommand { get; }

    public ICommand SwitchToHorizontalLayoutCommand { get; }

    public ICommand SelectPromptTabCommand { get; }

    public ICommand AddGroupCommand { get; }

    public ICommand EditGroupCommand { get; }

    public ICommand DeleteGroupCommand { get; }

    public ICommand ToggleGroupCommand { get; }

    public ICommand CreatePromptCommand { get; }

    public ICommand TestPromptCommand { get; }

    public ICommand TogglePromptStartCommand { get; }

    public ICommand ClonePromptCommand { get; }

    public ICommand EditPromptCommand { get; }

    public ICommand DeletePromptCommand { get; }

    public ICommand OpenSettingCommand { get; }

    public ICommand ExportConfigCommand { get; }

    public ICommand ImportConfigCommand { get; }

    public ICommand CheckUpdateCommand { get; }

    public ICommand ChangeLanguageCommand { get; }

    public ICommand LogoutCommand { get; }

    public string CurrentUserName => AuthSessionService.Instance.CurrentUser?.Name ?? string.Empty;

    /// <summary>
    /// Settings, export and import are admin-only. The same check is repeated inside each handler
    /// in case the command is run while disabled.
    /// </summary>
    public bool CanOpenSetting => IsAdmin;

    public bool CanDeletePrompt => IsAdmin;

    /// <summary>
    /// Setting the selected tab also sets IsSelected on each tab, true only for the reference-equal
    /// tab, and saves the new index unless the value is unchanged.
    /// </summary>
    public PromptTabViewModel? SelectedPromptTab
    {
        get => _selectedPromptTab;
        set
        {
            if (!SetProperty(ref _selectedPromptTab, value))
            {
                return;
            }

            foreach (var tab in PromptTabs)
            {
                tab.IsSelected = ReferenceEquals(tab, value);
            }

            SaveState();
        }
    }

    /// <summary>
    /// Width changes are saved only in the vertical layout and only when above zero. This lets
    /// splitter drags persist while the 0 width used by the horizontal layout is never written to
    /// state.
    /// </summary>
    public GridLength GroupTabWidth
    {
        get => _groupTabWidth;
        set
        {
            if (!SetProperty(ref _groupTabWidth, value))
            {
                return;
            }

            if (IsVerticalLayout && value.Value > 0)
            {
                SaveState();
            }
        }
    }

    public GridLength SplitterWidth
    {
        get => _splitterWidth;
        private set => SetProperty(ref _splitterWidth, value);
    }

    public double GroupTabMinWidth
    {
        get => _groupTabMinWidth;
        private set => SetProperty(ref _groupTabMinWidth, value);
    }

    public Visibility GroupTabVisibility
    {
        get => _groupTabVisibility;
        private set => SetProperty(ref _groupTabVisibility, value);
    }

    public Visibility SplitterVisibility
    {
        get => _splitterVisibility;
        private set => SetProperty(ref _splitterVisibility, value);
    }

    /// <summary>
    /// The two layout brush properties depend on this flag, so change notifications are raised for
    /// them whenever it flips.
    /// </summary>
    public bool IsVerticalLayout
    {
        get => _isVerticalLayout;
        private set
        {
            if (!SetProperty(ref _isVerticalLayout, value))
            {
                return;
            }

            OnPropertyChanged(nameof(VerticalLayoutBrush));
            OnPropertyChanged(nameof(HorizontalLayoutBrush));
        }
    }

    /// <summary>
    /// Each get in the inactive state creates a new grey SolidColorBrush, while the active state
    /// uses the shared DarkBlue brush.
    /// </summary>
    public Brush VerticalLayoutBrush => IsVerticalLayout
        ? Brushes.DarkBlue
        : new SolidColorBrush(Color.FromRgb(80, 80, 80));

    public Brush HorizontalLayoutBrush => IsVerticalLayout
        ? new SolidColorBrush(Color.FromRgb(80, 80, 80))
        : Brushes.DarkBlue;

    /// <summary>
    /// Toggling this flag re-queries CheckUpdateCommand, whose CanExecute is !IsCheckingUpdate, so
    /// the command is disabled while a check runs.
    /// </summary>
    public bool IsCheckingUpdate
    {
        get => _isCheckingUpdate;
        private set
        {
            if (!SetProperty(ref _isCheckingUpdate, value))
            {
                return;
            }

            if (CheckUpdateCommand is RelayCommand command)
            {
                command.RaiseCanExecuteChanged();
            }
        }
    }

    private void SelectPromptTab(object? parameter)
    {
        if (parameter is PromptTabViewModel promptTab)
        {
            SelectedPromptTab = promptTab;
        }
    }

    /// <summary>
    /// A null result from the editor means the dialog was cancelled. Otherwise the returned prompt
    /// gets a new tab, which is selected, placed into its group and logged.
    /// </summary>
    private void CreatePrompt()
    {
        var prompt = _promptDialogService.ShowPromptEditor();
        if (prompt is null)
        {
            return;
        }

        var promptTab = CreatePromptTab(prompt);
        // Header visibility is set before the tab is added so a new tab matches the current layout
        // immediately.
        ApplyCurrentTabHeaderVisibility(promptTab);
        PromptTabs.Add(promptTab);
        SelectedPromptTab = promptTab;
        RebuildPromptGroups();
        PromptRuntimeLogService.Instance.Log(prompt, prompt.IsStarted ? "Prompt created and started." : "Prompt created.");
    }

    /// <summary>
    /// The editor receives the persisted PromptInfo found by the tab's Id, not the tab itself.
    /// </summary>
    private void EditPrompt(object? parameter)
    {
        if (parameter is not PromptTabViewModel promptTab)
        {
            return;
        }

        var existingPrompt = _promptSetting.FindPromptById(promptTab.Id);
        if (existingPrompt is null)
        {
            return;
        }

        var updatedPrompt = _promptDialogService.ShowPromptEditor(existingPrompt);
        if (updatedPrompt is null)
        {
            return;
        }

        // The tab is replaced in place at the same index, so tab order is kept. The new view model
        // rereads today's log through CreatePromptTab.
        var index = PromptTabs.IndexOf(promptTab);
        if (index < 0)
        {
            return;
        }

        var updatedTab = CreatePromptTab(updatedPrompt);
        ApplyCurrentTabHeaderVisibility(updatedTab);
        PromptTabs[index] = updatedTab;
        SelectedPromptTab = updatedTab;
        RebuildPromptGroups();
        PromptRuntimeLogService.Instance.Log(updatedPrompt, updatedPrompt.IsStarted
            ? "Prompt settings updated. Running prompt will use the new configuration."
            : "Prompt settings updated.");
    }

    private void TestPrompt(object? parameter)
    {
        if (parameter is not PromptTabViewModel promptTab)
        {
            return;
        }

        var prompt = _promptSetting.FindPromptById(promptTab.Id);
        if (prompt is null)
        {
            return;
        }

        _promptDialogService.ShowPromptTest(prompt);
    }

    /// <summary>
    /// Flips IsStarted on the persisted prompt and saves it through UpdatePrompt before mirroring
    /// the value onto the tab, so the tab shows only a saved state.
    /// </summary>
    private void TogglePromptStart(object? parameter)
    {
        if (parameter is not PromptTabViewModel promptTab)
        {
            return;
        }

        var prompt = _promptSetting.FindPromptById(promptTab.Id);
        if (prompt is null)
        {
            return;
        }

        prompt.IsStarted = !prompt.IsStarted;
        _promptSetting.UpdatePrompt(prompt);
        promptTab.IsStarted = prompt.IsStarted;
        PromptRuntimeLogService.Instance.Log(prompt, prompt.IsStarted ? "Prompt started." : "Prompt stopped.");
    }

    private void ClonePrompt(object? parameter)
    {
        if (parameter is not PromptTabViewModel promptTab)
        {
            return;
        }

        var prompt = _promptSetting.FindPromptById(promptTab.Id);
        if (prompt is null)
        {
            return;
        }

        // The copy gets a unique name before it is added. The tab is built from the prompt that
        // AddPrompt returns rather than from clonedPrompt.
        var clonedPrompt = ClonePromptInfo(prompt);
        clonedPrompt.Name = GetClonePromptName(prompt.Name);
        var savedPrompt = _promptSetting.AddPrompt(clonedPrompt);
        var clonedTab = CreatePromptTab(savedPrompt);
        ApplyCurrentTabHeaderVisibility(clonedTab);
        PromptTabs.Add(clonedTab);
        SelectedPromptTab = clonedTab;
        RebuildPromptGroups();
    }

    /// <summary>
    /// The selection fallback uses the index captured before removal. For example, deleting index 2
    /// of 3 tabs gives Min(2, 1) = 1, the new last tab. Deleting the only tab gives Min(0, -1) =
    /// -1, and ElementAtOrDefault then yields null.
    /// </summary>
    private void DeletePrompt(object? parameter)
    {
        if (!CanDeletePrompt)
        {
            return;
        }

        if (parameter is not PromptTabViewModel promptTab)
        {
            return;
        }

        if (!_promptDialogService.ConfirmDeletePrompt(promptTab.Name))
        {
            return;
        }

        if (!_promptSetting.DeletePrompt(promptTab.Id))
        {
            return;
        }

        var index = PromptTabs.IndexOf(promptTab);
        PromptTabs.Remove(promptTab);
        if (ReferenceEquals(SelectedPromptTab, promptTab))
        {
            SelectedPromptTab = PromptTabs.ElementAtOrDefault(Math.Min(index, PromptTabs.Count - 1));
        }

        RebuildPromptGroups();
        // SaveState is called even when the deleted tab was not selected, because removal may have
        // shifted the selected tab's index.
        SaveState();
    }

    private void ChangeLanguage(object? parameter)
    {
        if (parameter is not string languageCode)
        {
            return;
        }

        // The language is applied first, then stored in AppState and saved so it can be restored
        // later.
        LocalizationService.ApplyLanguage(languageCode);
        _state.LanguageCode = languageCode;
        _state.Save();
    }

    private void OpenSetting()
    {
        if (!CanOpenSetting)
        {
            return;
        }

        // After the settings dialog closes, every tab refreshes its API URL because the settings
        // may have changed what that URL is built from.
        _settingDialogService.ShowSettingDialog();
        foreach (var prompt in PromptTabs)
        {
            prompt.RefreshApiUrl();
        }
    }

    /// <summary>
    /// The early return and the flag stop a second check from starting while one is awaited. The
    /// finally block clears the flag even if the check or the message box throws.
    /// </summary>
    private async void CheckUpdate()
    {
        if (IsCheckingUpdate)
        {
            return;
        }

        IsCheckingUpdate = true;
        try
        {
            var result = await AutoUpdateService.Instance.CheckForUpdateAsync(showUpToDateMessage: true);
            MessageBox.Show(
                result.Message,
                L("CheckUpdate", "Check update"),
                MessageBoxButton.OK,
                result.Status == UpdateCheckStatus.Failed
                    ? MessageBoxImage.Warning
                    : MessageBoxImage.Information);
        }
        finally
        {
            IsCheckingUpdate = false;
        }
    }

    private void ExportConfig()
    {
        if (!CanOpenSetting)
        {
            return;
        }

        // Prompts are chosen first from the full current prompt and group lists. The file is
        // chosen only after that selection is confirmed.
        var title = L("MenuExportConfig", "Export Config");
        var viewModel = new ConfigPromptSelectionViewModel(
            title,
            L("ExportConfigSelectDescription", "Select prompts to export"),
            L("Export", "Export"),
            _promptSetting.Setting.Prompts,
            _groupSetting.Setting.Groups);

        var window = new Windows.ConfigPromptSelectionWindow(viewModel)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (window.ShowDialog() != true)
        {
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = L("JsonFileFilter", "Json File (*.json)|*.json"),
            FileName = $"aibridge_config_{System.DateTime.Now:yyyyMMdd_HHmmss}.json",
            DefaultExt = ".json"
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        try
        {
            // Only the prompt ids ticked in the selection window are exported. Any exception from
            // writing the file is caught and shown in a message box.
            _configurationPackageService.Export(dialog.FileName, viewModel.SelectedPromptIds);
            MessageBox.Show(
                LF("ExportConfigSuccess", "Export config succeeded:\n{0}", dialog.FileName),
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            OpenFileInExplorer(dialog.FileName);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(
                LF("ExportConfigFailed", "Export config failed:\n{0}", ex.Message),
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The package is read before the selection window is shown, so the list the user picks from
    /// comes from the file and not from the current settings.
    /// </summary>
    private void ImportConfig()
    {
        if (!CanOpenSetting)
        {
            return;
        }

        var title = L("MenuImportConfig", "Import Config");
        using var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = L("JsonFileFilter", "Json File (*.json)|*.json"),
            DefaultExt = ".json"
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        ConfigurationPackage package;
        try
        {
            package = _configurationPackageService.LoadPackage(dialog.FileName);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(
                LF("ImportConfigReadFailed", "Read config file failed:\n{0}", ex.Message),
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        var viewModel = new ConfigPromptSelectionViewModel(
            title,
            L("ImportConfigSelectDescription", "Select prompts to import"),
            L("Import", "Import"),
            package.Prompts?.Prompts ?? System.Linq.Enumerable.Empty<PromptInfo>(),
            package.Groups?.Groups ?? System.Linq.Enumerable.Empty<PromptGroupInfo>(),
            allowEmpty: true);

        var window = new Windows.ConfigPromptSelectionWindow(viewModel)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (window.ShowDialog() != true)
        {
            return;
        }

        try
        {
            _configurationPackageService.Import(package, viewModel.SelectedPromptIds);
            // The tabs are rebuilt from settings because the import may have added or changed any
            // prompts, and old tab objects could be stale.
            ReloadPromptsFromSetting();
            MessageBox.Show(
                L("ImportConfigSuccess", "Import config succeeded."),
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(
                LF("ImportConfigFailed", "Import config failed:\n{0}", ex.Message),
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Replaces every tab, selects the first one or null when empty, regroups, and saves the
    /// selection and layout.
    /// </summary>
    private void ReloadPromptsFromSetting()
    {
        PromptTabs.Clear();
        foreach (var promptTab in _promptSetting.Setting.Prompts.Select(CreatePromptTab))
        {
            ApplyCurrentTabHeaderVisibility(promptTab);
            PromptTabs.Add(promptTab);
        }

        SelectedPromptTab = PromptTabs.FirstOrDefault();
        RebuildPromptGroups();
        SaveState();
    }

    private static void OpenFileInExplorer(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            // explorer.exe with /select opens the folder containing the file and highlights it.
            // The path is quoted so spaces in it are kept intact.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{filePath}\"",
                UseShellExecute = true
            });
        }
        catch
        {
            // Ignore shell errors. Export is already successful.
        }
    }

    /// <summary>
    /// L returns the localized string for the key, with fallback as the default text. LF does the
    /// same and formats the result with args.
    /// </summary>
    private static string L(string key, string fallback)
    {
        return LocalizationService.GetString(key, fallback);
    }

    private static string LF(string key, string fallback, params object[] args)
    {
        return LocalizationService.Format(key, fallback, args);
    }

    private void PromptRuntimeLogService_LogWritten(object? sender, PromptRuntimeLogEventArgs e)
    {
        // The services may raise these events off the UI thread, so the tab lookup and update are
        // marshalled to the dispatcher, where PromptTabs is changed.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            PromptTabs.FirstOrDefault(item => item.Id == e.PromptId)?.AppendRuntimeLog(e.Message, e.Timestamp));
    }

    /// <summary>
    /// Progress for an id that matches no tab is dropped by the null-conditional call.
    /// </summary>
    private void DatasourceVectorSyncService_ProgressChanged(object? sender, DatasourceVectorSyncProgressEventArgs e)
    {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            PromptTabs.FirstOrDefault(item => item.Id == e.PromptId)?.UpdateSyncProgress(e));
    }

    private void Logout()
    {
        AuthSessionService.Instance.Logout();
    }

    /// <summary>
    /// CurrentUserName, CanOpenSetting and CanDeletePrompt are computed from the current session
    /// and not stored, so they and the commands gated by them must be re-notified whenever the
    /// session changes.
    /// </summary>
    private void AuthSessionService_SessionChanged(object? sender, System.EventArgs e)
    {
        OnPropertyChanged(nameof(CurrentUserName));
        OnPropertyChanged(nameof(CanOpenSetting));
        OnPropertyChanged(nameof(CanDeletePrompt));
        if (OpenSettingCommand is RelayCommand settingCommand)
        {
            settingCommand.RaiseCanExecuteChanged();
        }

        if (ExportConfigCommand is RelayCommand exportConfigCommand)
        {
            exportConfigCommand.RaiseCanExecuteChanged();
        }

        if (ImportConfigCommand is RelayCommand importConfigCommand)
        {
            importConfigCommand.RaiseCanExecuteChanged();
        }

        if (DeletePromptCommand is RelayCommand deletePromptCommand)
        {
            deletePromptCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// True only when a user is signed in and the role equals Admin, ignoring case. A null user or
    /// a null role gives false.
    /// </summary>
    private static bool IsAdmin => string.Equals(
        AuthSessionService.Instance.CurrentUser?.Role,
        "Admin",
        System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The dialog is pre-filled with the next name and index from the group settings. A null result
    /// means the user cancelled, and nothing is saved.
    /// </summary>
    private void AddGroup()
    {
        var newGroup = new PromptGroupInfo
        {
            Name = _groupSetting.GetNextGroupName(),
            Index = _groupSetting.GetNextGroupIndex()
        };

        var group = _groupDialogService.ShowGroupDialog(newGroup);
        if (group is null)
        {
            return;
        }

        _groupSetting.AddGroup(group);
        RebuildPromptGroups();
    }

    /// <summary>
    /// Only groups with a non-blank Id can be edited. The Default group built in
    /// RebuildPromptGroups has a null Id and is skipped.
    /// </summary>
    private void EditGroup(object? parameter)
    {
        if (parameter is not PromptGroupViewModel promptGroup || string.IsNullOrWhiteSpace(promptGroup.Id))
        {
            return;
        }

        var existingGroup = _groupSetting.FindGroupById(promptGroup.Id);
        if (existingGroup is null)
        {
            return;
        }

        var updatedGroup = _groupDialogService.ShowGroupDialog(existingGroup);
        if (updatedGroup is null)
        {
            return;
        }

        _groupSetting.UpdateGroup(updatedGroup);
        RebuildPromptGroups();
    }

    private void DeleteGroup(object? parameter)
    {
        if (parameter is not PromptGroupViewModel promptGroup || string.IsNullOrWhiteSpace(promptGroup.Id))
        {
            return;
        }

        if (!_groupDialogService.ConfirmDeleteGroup(promptGroup.Name))
        {
            return;
        }

        if (!_groupSetting.DeleteGroup(promptGroup.Id))
        {
            return;
        }

        // GroupId is cleared on the tab view models so the following rebuild places these prompts
        // under Default.
        foreach (var prompt in PromptTabs.Where(item => item.GroupId == promptGroup.Id))
        {
            prompt.GroupId = null;
        }

        RebuildPromptGroups();
    }

    /// <summary>
    /// The expanded state always flips on the view model. It is persisted only for real groups; the
    /// Default group's state is in memory only and resets to expanded on the next rebuild.
    /// </summary>
    private void ToggleGroup(object? parameter)
    {
        if (parameter is not PromptGroupViewModel promptGroup)
        {
            return;
        }

        promptGroup.IsExpanded = !promptGroup.IsExpanded;
        if (string.IsNullOrWhiteSpace(promptGroup.Id))
        {
            return;
        }

        var groupInfo = _groupSetting.FindGroupById(promptGroup.Id);
        if (groupInfo is null)
        {
            return;
        }

        groupInfo.IsExpanded = promptGroup.IsExpanded;
        _groupSetting.UpdateGroup(groupInfo);
    }

    /// <summary>
    /// Rebuilds every group view model from scratch, so group state not saved to settings is lost.
    /// The tab objects themselves are reused and only reassigned to groups.
    /// </summary>
    private void RebuildPromptGroups()
    {
        PromptGroups.Clear();

        // Default always comes first, with a null Id and Index 0. The saved groups follow in
        // ascending Index order.
        var defaultGroup = new PromptGroupViewModel(null, "Default", 0, isExpanded: true);
        PromptGroups.Add(defaultGroup);

        foreach (var group in _groupSetting.Setting.Groups.OrderBy(group => group.Index))
        {
            PromptGroups.Add(new PromptGroupViewModel(group.Id, group.Name, group.Index, group.IsExpanded));
        }

        foreach (var prompt in PromptTabs)
        {
            // A prompt whose GroupId is blank, or names a group that no longer exists, falls back
            // to Default, so every tab appears in exactly one group.
            var promptGroup = string.IsNullOrWhiteSpace(prompt.GroupId)
                ? null
                : PromptGroups.FirstOrDefault(item => item.Id == prompt.GroupId);
            (promptGroup ?? defaultGroup).Prompts.Add(prompt);
        }
    }

    private ObservableCollection<PromptTabViewModel> LoadPromptTabs()
    {
        return new ObservableCollection<PromptTabViewModel>(_promptSetting.Setting.Prompts.Select(CreatePromptTab));
    }

    /// <summary>
    /// Builds a tab from a stored prompt. The summary reads No datasource for zero data sources,
    /// and for example 3 datasource for three. The tab is seeded with today's runtime log.
    /// </summary>
    private static PromptTabViewModel CreatePromptTab(PromptInfo prompt)
    {
        var datasourceSummary = prompt.DataSources.Count == 0
            ? "No datasource"
            : $"{prompt.DataSources.Count} datasource";

        return new PromptTabViewModel(
            prompt.Id,
            prompt.Name,
            "Prompt",
            datasourceSummary,
            prompt.AiProvider,
            prompt.Endpoint,
            PromptRuntimeLogService.Instance.ReadTodayLog(prompt),
            prompt.IsStarted,
            prompt.GroupId);
    }

    /// <summary>
    /// Copies the configuration fields but not Id. The clone's Name is replaced by the caller, and
    /// IsStarted carries over from the source.
    /// </summary>
    private PromptInfo ClonePromptInfo(PromptInfo prompt)
    {
        return new PromptInfo
        {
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
            DataSources = prompt.DataSources.Select(CloneDatasourceInfo).ToList()
        };
    }

    /// <summary>
    /// Each copied data source gets a new GUID Id. Its Settings JObject is deep-cloned, so editing
    /// the copy's settings does not change the original's.
    /// </summary>
    private static PromptDataSourceInfo CloneDatasourceInfo(PromptDataSourceInfo datasource)
    {
        return new PromptDataSourceInfo
        {
            Id = System.Guid.NewGuid().ToString(),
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

    /// <summary>
    /// Tries baseName Copy, then Copy 2, Copy 3 and so on until no prompt has that name, ignoring
    /// case. For example, Sales with Sales Copy taken becomes Sales Copy 2. A blank name uses
    /// Prompt as the base.
    /// </summary>
    private string GetClonePromptName(string promptName)
    {
        var baseName = string.IsNullOrWhiteSpace(promptName) ? "Prompt" : promptName.Trim();
        var clonedName = $"{baseName} Copy";
        var suffixIndex = 2;

        while (_promptSetting.Setting.Prompts.Any(prompt => string.Equals(prompt.Name, clonedName, System.StringComparison.OrdinalIgnoreCase)))
        {
            clonedName = $"{baseName} Copy {suffixIndex}";
            suffixIndex++;
        }

        return clonedName;
    }

    /// <summary>
    /// In the vertical layout the per-tab headers are collapsed and the group panel is shown; in
    /// the horizontal layout the reverse.
    /// </summary>
    private void ApplyCurrentTabHeaderVisibility(PromptTabViewModel tab)
    {
        tab.TabHeaderVisibility = IsVerticalLayout ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ApplyLayout(bool isVerticalLayout, bool saveState = true)
    {
        // When leaving the vertical layout, the current panel width is stored before GroupTabWidth
        // is set to 0 below, so the width can be restored on return.
        if (!isVerticalLayout && IsVerticalLayout)
        {
            UpdateSavedGroupTabWidth();
        }

        IsVerticalLayout = isVerticalLayout;

        if (isVerticalLayout)
        {
            GroupTabMinWidth = 180;
            // The saved width is read here only after IsVerticalLayout is already true, so the
            // GroupTabWidth setter also saves it when the layout is not initializing.
            GroupTabWidth = new GridLength(GetGroupTabWidth());
            SplitterWidth = new GridLength(5);
            GroupTabVisibility = Visibility.Visible;
            SplitterVisibility = Visibility.Visible;
        }
        else
        {
            GroupTabMinWidth = 0;
            GroupTabWidth = new GridLength(0);
            SplitterWidth = new GridLength(0);
            GroupTabVisibility = Visibility.Collapsed;
            SplitterVisibility = Visibility.Collapsed;
        }

        foreach (var promptTab in PromptTabs)
        {
            promptTab.TabHeaderVisibility = isVerticalLayout ? Visibility.Collapsed : Visibility.Visible;
        }

        if (saveState)
        {
            SaveState();
        }
    }

    /// <summary>
    /// Only saved widths from 180 to 600 inclusive are used; anything else falls back to 300. For
    /// example, a saved 150 or 900 gives 300, and 450 gives 450.
    /// </summary>
    private double GetGroupTabWidth()
    {
        if (_state.GroupTabWidth >= 180 && _state.GroupTabWidth <= 600)
        {
            return _state.GroupTabWidth;
        }

        return 300;
    }

    /// <summary>
    /// Rounds the current width to an int, so 312.6 becomes 313. A zero width from the horizontal
    /// layout is never stored.
    /// </summary>
    private void UpdateSavedGroupTabWidth()
    {
        if (GroupTabWidth.Value > 0)
        {
            _state.GroupTabWidth = (int)System.Math.Round(GroupTabWidth.Value);
        }
    }

    /// <summary>
    /// Does nothing during construction. Otherwise it writes layout, selected index and width to
    /// AppState and saves, storing index 0 when no tab is selected.
    /// </summary>
    public void SaveState()
    {
        if (_isInitializing)
        {
            return;
        }

        _state.IsVerticalLayout = IsVerticalLayout;
        _state.SelectedPromptTabIndex = SelectedPromptTab is null ? 0 : PromptTabs.IndexOf(SelectedPromptTab);
        UpdateSavedGroupTabWidth();
        _state.Save();
    }

    /// <summary>
    /// Gives a new GUID to each group whose Id is blank. Both settings are saved only when at least
    /// one group needed an id.
    /// </summary>
    private void NormalizeEmptyGroupIds()
    {
        var groupsWithoutId = _groupSetting.Setting.Groups
            .Where(group => string.IsNullOrWhiteSpace(group.Id))
            .ToList();
        if (groupsWithoutId.Count == 0)
        {
            return;
        }

        var defaultGroupId = string.Empty;
        foreach (var group in groupsWithoutId)
        {
            group.Id = System.Guid.NewGuid().ToString();
            // The first newly assigned id is remembered as the target for prompts that point at a
            // blank group id.
            if (string.IsNullOrWhiteSpace(defaultGroupId))
            {
                defaultGroupId = group.Id;
            }
        }

        if (!string.IsNullOrWhiteSpace(defaultGroupId))
        {
            // Only prompts whose GroupId is an empty or whitespace string are moved into that
            // group. A null GroupId is left as is and stays under Default.
            foreach (var prompt in _promptSetting.Setting.Prompts.Where(prompt => prompt.GroupId is not null && string.IsNullOrWhiteSpace(prompt.GroupId)))
            {
                prompt.GroupId = defaultGroupId;
            }
        }

        _groupSetting.Save();
        _promptSetting.Save();
    }
}
