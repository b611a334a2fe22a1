using System.Windows;
using ObdeNix.AIBridge.Services;

namespace ObdeNix.AIBridge.Windows
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A blank or wrong entry keeps the window open with an error; a sign-in closes it with
        /// DialogResult true.
        /// </summary>
        private void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(UsernameTextBox.Text) || string.IsNullOrWhiteSpace(PasswordBox.Password))
            {
                ShowError("LoginRequired", "Enter a username and a password.");
                return;
            }

            if (!AuthSessionService.Instance.Login(UsernameTextBox.Text, PasswordBox.Password))
            {
                ShowError("LoginFailed", "Wrong username or password, or the user is disabled.");
                PasswordBox.Clear();
                PasswordBox.Focus();
                return;
            }

            DialogResult = true;
        }

        private void ShowError(string key, string fallback)
        {
            ErrorTextBlock.Text = LocalizationService.GetString(key, fallback);
            ErrorTextBlock.Visibility = Visibility.Visible;
        }
    }
}
