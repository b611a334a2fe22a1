/*
 * Backs a dialog that creates or edits a prompt group. The constructor copies a given group into
 * editable Name and Index text, or uses an empty name, index "0" and expanded when the group is
 * null. SaveCommand checks the input, builds a new PromptGroupInfo into Group, and raises
 * CloseRequested with true.
 */
using ObdeNix.AIBridge.Configurations;
using System.Windows;
using System.Windows.Input;

namespace ObdeNix.AIBridge.ViewModels;

public sealed class GroupInfoDialogViewModel : ViewModelBase {
    private string _name = string.Empty;
    private string _index = "0";

    public GroupInfoDialogViewModel(PromptGroupInfo? group) {
        GroupId = group?.Id;
        IsExpanded = group?.IsExpanded ?? true;
        Name = group?.Name ?? string.Empty;
        Index = group?.Index.ToString() ?? "0";
        SaveCommand = new RelayCommand(Save);
    }

    public event EventHandler<bool?>? CloseRequested;

    public string Name {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string Index {
        get => _index;
        set => SetProperty(ref _index, value);
    }

    public string? GroupId { get; }

    public bool IsExpanded { get; }

    public PromptGroupInfo? Group { get; private set; }

    public ICommand SaveCommand { get; }

    private void Save() {
        string name = Name.Trim();
        // A blank name ends Save with no message, leaving Group unset and raising no close
        // request.
        if (string.IsNullOrWhiteSpace(name)) {
            return;
        }

        // Index is bound as text, so it is parsed here, and a value such as "2a" shows a message
        // and stops the save.
        if (!int.TryParse(Index.Trim(), out int index)) {
            MessageBox.Show(Services.LocalizationService.GetString("GroupIndexMustBeInteger", "Index must be an integer."));
            return;
        }

        // A new group gets a fresh Guid id, while an edited one keeps its id and expanded state.
        Group = new PromptGroupInfo {
            Id = string.IsNullOrWhiteSpace(GroupId) ? Guid.NewGuid().ToString() : GroupId!,
            Name = name,
            Index = index,
            IsExpanded = IsExpanded
        };
        CloseRequested?.Invoke(this, true);
    }
}
