/*
 * Builds a modal selection of prompts for an export or import. The constructor sorts the prompts
 * into group view models, and each prompt becomes an item that starts checked. Every item calls
 * back into SelectionChanged when its check box flips, which refreshes IsAllSelected and
 * re-evaluates whether Confirm is allowed. The dialog closes through CloseRequested, with true on
 * confirm and false on cancel. SelectedPromptIds is rebuilt from the items on each read, so the
 * caller reads it after a true result.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ObdeNix.AIBridge.Configurations;

namespace ObdeNix.AIBridge.ViewModels;

/// <summary>
/// Lists the prompts of an export or import under their groups, each with a check box; every
/// prompt starts checked.
/// </summary>
public sealed class ConfigPromptSelectionViewModel : ViewModelBase
{
    /// <summary>
    /// When true, Confirm is allowed with nothing checked; otherwise at least one prompt must stay
    /// checked.
    /// </summary>
    private readonly bool _allowEmpty;
    private readonly RelayCommand _confirmCommand;

    public ConfigPromptSelectionViewModel(
        string title,
        string description,
        string confirmButtonText,
        IEnumerable<PromptInfo> prompts,
        IEnumerable<PromptGroupInfo> groups,
        bool allowEmpty = false)
    {
        Title = title;
        Description = description;
        ConfirmButtonText = confirmButtonText;
        _allowEmpty = allowEmpty;
        // Kept in its own field so SelectionChanged can call RaiseCanExecuteChanged on it, with
        // CanConfirm as the predicate.
        _confirmCommand = new RelayCommand(_ => Confirm(), _ => CanConfirm);
        CancelCommand = new RelayCommand(() => CloseRequested?.Invoke(this, false));

        // Same grouping as the main window: "Default" first, then the groups by Index; a blank or
        // unknown GroupId falls back to "Default". Groups without prompts are left out.
        var orderedGroups = new List<(string? Id, string Name)> { (null, "Default") };
        orderedGroups.AddRange(groups.OrderBy(group => group.Index).Select(group => ((string?)group.Id, group.Name)));
        var groupIds = orderedGroups.Select(group => group.Id).ToHashSet();
        // Prompts whose GroupId is blank or not among the known ids go under the null key, the
        // Default bucket. For example, GroupId "x" with no group of Id "x" lands under Default.
        // Looking up a key with no prompts gives an empty sequence, not an error.
        var promptsByGroup = prompts.ToLookup(prompt => !string.IsNullOrWhiteSpace(prompt.GroupId) && groupIds.Contains(prompt.GroupId)
            ? prompt.GroupId
            : null);
        Groups = new ObservableCollection<ConfigPromptSelectionGroupViewModel>();
        foreach (var group in orderedGroups)
        {
            var groupPrompts = promptsByGroup[group.Id]
                .Select(prompt => new ConfigPromptSelectionItemViewModel(prompt.Id, prompt.Name, SelectionChanged))
                .ToList();
            if (groupPrompts.Count > 0)
            {
                Groups.Add(new ConfigPromptSelectionGroupViewModel(group.Name, groupPrompts));
            }
        }
    }

    public event EventHandler<bool?>? CloseRequested;

    public string Title { get; }

    public string Description { get; }

    public string ConfirmButtonText { get; }

    public ObservableCollection<ConfigPromptSelectionGroupViewModel> Groups { get; }

    public ICommand ConfirmCommand => _confirmCommand;

    public ICommand CancelCommand { get; }

    public IReadOnlyList<string> SelectedPromptIds => AllPrompts
        .Where(prompt => prompt.IsSelected)
        .Select(prompt => prompt.Id)
        .ToList();

    /// <summary>
    /// The setter writes to every item, and each item that actually changes fires SelectionChanged,
    /// so PropertyChanged for IsAllSelected is raised once per changed item. With no prompts at
    /// all, the getter returns true.
    /// </summary>
    public bool IsAllSelected
    {
        get => AllPrompts.All(prompt => prompt.IsSelected);
        set
        {
            foreach (var prompt in AllPrompts)
            {
                prompt.IsSelected = value;
            }
        }
    }

    /// <summary>
    /// Flattened from Groups on every use; nothing is cached, so it always reflects the current
    /// check boxes.
    /// </summary>
    private IEnumerable<ConfigPromptSelectionItemViewModel> AllPrompts => Groups.SelectMany(group => group.Prompts);

    private bool CanConfirm => _allowEmpty || AllPrompts.Any(prompt => prompt.IsSelected);

    private void Confirm()
    {
        // Checked again here because the command can be executed without its CanExecute being
        // consulted first.
        if (!CanConfirm)
        {
            return;
        }

        CloseRequested?.Invoke(this, true);
    }

    /// <summary>
    /// Items call this only after their value really changed, since SetProperty returned true.
    /// </summary>
    private void SelectionChanged()
    {
        OnPropertyChanged(nameof(IsAllSelected));
        _confirmCommand.RaiseCanExecuteChanged();
    }
}

public sealed class ConfigPromptSelectionGroupViewModel
{
    public ConfigPromptSelectionGroupViewModel(string name, IReadOnlyList<ConfigPromptSelectionItemViewModel> prompts)
    {
        Name = name;
        Prompts = prompts;
    }

    public string Name { get; }

    public IReadOnlyList<ConfigPromptSelectionItemViewModel> Prompts { get; }
}

public sealed class ConfigPromptSelectionItemViewModel : ViewModelBase
{
    private readonly Action _selectionChanged;
    /// <summary>
    /// Starts true, so every prompt starts checked, and this initial value never calls the
    /// callback.
    /// </summary>
    private bool _isSelected = true;

    public ConfigPromptSelectionItemViewModel(string id, string name, Action selectionChanged)
    {
        Id = id;
        Name = name;
        _selectionChanged = selectionChanged;
    }

    public string Id { get; }

    public string Name { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                _selectionChanged();
            }
        }
    }
}
