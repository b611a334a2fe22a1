using System;
using System.Windows;
using ObdeNix.AIBridge.Services;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Windows
{
    /// <summary>
    /// Interaction logic for SettingWindow.xaml
    /// </summary>
    public partial class SettingWindow : Window
    {
        private readonly SettingViewModel _viewModel;

        public SettingWindow()
        {
            InitializeComponent();
            _viewModel = new SettingViewModel(
                new AiKeyDialogService(this),
                new EmbeddingModelDialogService(this),
                new UserDialogService(this));
            _viewModel.CloseRequested += ViewModel_CloseRequested;
            DataContext = _viewModel;
            // A PasswordBox cannot be bound, so its text is seeded here and copied back on change.
            CertificatePasswordBox.Password = _viewModel.WebServerCertificatePassword;
            CertificatePasswordBox.PasswordChanged += (_, _) => _viewModel.WebServerCertificatePassword = CertificatePasswordBox.Password;
            // The view model stops listening to the web server log once the window is gone.
            Closed += (_, _) => _viewModel.Dispose();
        }

        /// <summary>
        /// Setting DialogResult is only allowed on a window opened with ShowDialog.
        /// </summary>
        private void ViewModel_CloseRequested(object? sender, bool? dialogResult)
        {
            DialogResult = dialogResult;
            Close();
        }
    }
}
