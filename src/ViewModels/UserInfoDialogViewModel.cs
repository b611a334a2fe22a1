/*
 * Backs the add or edit user dialog. Its fields are seeded from the given user or from defaults.
 * Save validates them, builds a new UserInfo into User and raises CloseRequested with true. A
 * failed check shows a message box, leaves User unchanged and keeps the dialog open. There is no
 * cancel command here, and User stays null unless Save succeeds.
 */
using ObdeNix.AIBridge.Configurations;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace ObdeNix.AIBridge.ViewModels;

public sealed class UserInfoDialogViewModel : ViewModelBase {
    private string _username = string.Empty;
    private string _password = string.Empty;
    private string _name = string.Empty;
    private string _role = "User";
    private bool _isEnabled = true;

    /// <summary>
    /// A null user means a new one: role User, enabled.
    /// </summary>
    public UserInfoDialogViewModel(UserInfo? user) {
        // Kept so an edited user keeps its Id; it is null for a new user, and Save then generates
        // a fresh GUID, as it also does for a blank Id.
        UserId = user?.Id;
        Roles = new ObservableCollection<string> { "Admin", "User" };
        Username = user?.Username ?? string.Empty;
        Password = user?.Password ?? string.Empty;
        Name = user?.Name ?? string.Empty;
        Role = user?.Role ?? "User";
        IsEnabled = user?.IsEnabled ?? true;
        SaveCommand = new RelayCommand(Save);
    }

    public event EventHandler<bool?>? CloseRequested;

    public ObservableCollection<string> Roles { get; }

    public string Username {
        get => _username;
        set => SetProperty(ref _username, value);
    }

    public string Password {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    public string Name {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string Role {
        get => _role;
        set => SetProperty(ref _role, value);
    }

    public bool IsEnabled {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }

    public string? UserId { get; }

    public UserInfo? User { get; private set; }

    public ICommand SaveCommand { get; }

    private void Save() {
        // Only the username is trimmed; the password is checked and stored exactly as typed.
        string username = Username.Trim();
        // Sign-in compares username and password exactly, and a blank one is refused there.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(Password)) {
            MessageBox.Show(Services.LocalizationService.GetString("UserInfoRequiredFields", "Username and password are required."));
            return;
        }

        // A blank name takes the username, as UserSetting does when it loads.
        User = new UserInfo {
            Id = string.IsNullOrWhiteSpace(UserId) ? Guid.NewGuid().ToString() : UserId!,
            Username = username,
            Password = Password,
            Name = string.IsNullOrWhiteSpace(Name) ? username : Name.Trim(),
            Role = Role,
            IsEnabled = IsEnabled
        };
        // User is assigned before this event, so a handler that closes the window can read it at
        // once.
        CloseRequested?.Invoke(this, true);
    }
}
