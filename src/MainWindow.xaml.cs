/*
 * Hosts the main view model, handing it group, prompt and setting dialog services that are each
 * given this window.
 */
using System.Windows;
using ObdeNix.AIBridge.ViewModels;
using ObdeNix.AIBridge.Services;

namespace ObdeNix.AIBridge
{
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel _viewModel;

        public MainWindow()
        {
            InitializeComponent();
            _viewModel = new MainWindowViewModel(
                new GroupDialogService(this),
                new PromptDialogService(this),
                new SettingDialogService(this));
            DataContext = _viewModel;
        }
    }
}
