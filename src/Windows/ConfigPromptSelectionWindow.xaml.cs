/*
 * Shows a caller-supplied prompt selection view model and closes with whatever result it requests.
 * The caller reads the outcome through ViewModel after ShowDialog returns.
 */
using System.Windows;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Windows
{
    /// <summary>
    /// Interaction logic for ConfigPromptSelectionWindow.xaml
    /// </summary>
    public partial class ConfigPromptSelectionWindow : Window
    {
        private readonly ConfigPromptSelectionViewModel _viewModel;

        public ConfigPromptSelectionWindow(ConfigPromptSelectionViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;

            _viewModel.CloseRequested += (_, dialogResult) =>
            {
                DialogResult = dialogResult;
                Close();
            };
        }

        public ConfigPromptSelectionViewModel ViewModel => _viewModel;
    }
}
