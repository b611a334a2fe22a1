/*
 * Hosts the JSON datasource dialog around a given view model and wires by hand what the XAML does
 * not bind: the filter query editor, close requests routed through UnsavedChangesCloseGuard, and
 * the file picker the view model asks for.
 */
using System.Windows;
using Microsoft.Win32;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Windows
{
    /// <summary>
    /// Interaction logic for JsonDatasourceWindow.xaml
    /// </summary>
    public partial class JsonDatasourceWindow : Window
    {
        private readonly JsonDatasourceViewModel _viewModel;
        private readonly UnsavedChangesCloseGuard _closeGuard;

        public JsonDatasourceWindow(JsonDatasourceViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            // The editor's text is not bound: it is seeded once, and each edit is pushed back.
            FilterQueryEditor.Text = viewModel.FilterQuery;
            FilterQueryEditor.TextChanged += (_, _) => _viewModel.FilterQuery = FilterQueryEditor.Text;
            // The guard asks the view model's HasUnsavedChanges at the moment of closing, not at
            // construction.
            _closeGuard = new UnsavedChangesCloseGuard(this, () => _viewModel.HasUnsavedChanges);
            _viewModel.CloseRequested += (_, args) => _closeGuard.Close(args.DialogResult);
            _viewModel.FileBrowseRequested += (_, _) => BrowseFile();
        }

        private void BrowseFile()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "JSON files (*.json;*.jsonl;*.ndjson)|*.json;*.jsonl;*.ndjson|All files (*.*)|*.*",
                CheckFileExists = true
            };

            // ShowDialog returns a nullable bool, and only true, a chosen file, applies the path;
            // cancelling leaves both the view model and the text box as they were.
            if (dialog.ShowDialog(this) == true)
            {
                _viewModel.ApplyFileLocation(dialog.FileName);
                FileLocationTextBox.Text = dialog.FileName;
            }
        }
    }
}
