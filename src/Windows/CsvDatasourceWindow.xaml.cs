/*
 * Edits a CSV datasource. Filter-query editor text is pushed into the view model on every change.
 * Close requests go through UnsavedChangesCloseGuard, which is given the view model's
 * HasUnsavedChanges check. The view model's browse request opens a file picker whose choice goes
 * back into it.
 */
using System.Windows;
using Microsoft.Win32;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Windows
{
    /// <summary>
    /// Interaction logic for CsvDatasourceWindow.xaml
    /// </summary>
    public partial class CsvDatasourceWindow : Window
    {
        private readonly CsvDatasourceViewModel _viewModel;
        private readonly UnsavedChangesCloseGuard _closeGuard;

        public CsvDatasourceWindow(CsvDatasourceViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            // Seeded once from the view model; after that, sync runs one way only, from the editor
            // to the view model.
            FilterQueryEditor.Text = viewModel.FilterQuery;
            FilterQueryEditor.TextChanged += (_, _) => _viewModel.FilterQuery = FilterQueryEditor.Text;
            _closeGuard = new UnsavedChangesCloseGuard(this, () => _viewModel.HasUnsavedChanges);
            _viewModel.CloseRequested += (_, args) => _closeGuard.Close(args.DialogResult);
            _viewModel.FileBrowseRequested += (_, _) => BrowseFile();
        }

        private void BrowseFile()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "CSV/Text files (*.csv;*.txt)|*.csv;*.txt|All files (*.*)|*.*",
                CheckFileExists = true
            };

            // Cancelling changes nothing. A chosen path goes to the view model first and is then
            // written to the text box directly.
            if (dialog.ShowDialog(this) == true)
            {
                _viewModel.ApplyFileLocation(dialog.FileName);
                FileLocationTextBox.Text = dialog.FileName;
            }
        }
    }
}
