/*
 * Shows a text datasource editor bound to the given view model and routes its close requests
 * through a guard that asks before unsaved changes are lost, unless the dialog result is true.
 */
using System.Windows;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Windows
{
    /// <summary>
    /// Interaction logic for TextDatasourceWindow.xaml
    /// </summary>
    public partial class TextDatasourceWindow : Window
    {
        private readonly UnsavedChangesCloseGuard _closeGuard;

        public TextDatasourceWindow(TextDatasourceViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            _closeGuard = new UnsavedChangesCloseGuard(this, () => viewModel.HasUnsavedChanges);
            viewModel.CloseRequested += (_, args) => _closeGuard.Close(args.DialogResult);
        }
    }
}
