using System.Windows;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Windows
{
    /// <summary>
    /// Interaction logic for UserInfoWindow.xaml
    /// </summary>
    public partial class UserInfoWindow : Window
    {
        private readonly UserInfoDialogViewModel _viewModel;

        public UserInfoWindow(UserInfo? user)
        {
            InitializeComponent();
            _viewModel = new UserInfoDialogViewModel(user);
            _viewModel.CloseRequested += ViewModel_CloseRequested;
            DataContext = _viewModel;
            // A PasswordBox cannot be bound, so its text is seeded here and copied back on change.
            UserPasswordBox.Password = _viewModel.Password;
            UserPasswordBox.PasswordChanged += (_, _) => _viewModel.Password = UserPasswordBox.Password;
            Loaded += (_, _) => UsernameTextBox.Focus();
        }

        public UserInfo? User => _viewModel.User;

        private void ViewModel_CloseRequested(object? sender, bool? dialogResult)
        {
            DialogResult = dialogResult;
            Close();
        }
    }
}
