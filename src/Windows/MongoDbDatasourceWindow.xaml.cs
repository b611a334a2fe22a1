/*
 * Hosts the MongoDB datasource dialog around a given view model. It wires the filter query editor
 * and the password box by hand and routes close requests through UnsavedChangesCloseGuard. When
 * the view model asks to reuse a known connection, it opens a ConnectionStringSelectorWindow.
 */
using System.Windows;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Windows
{
    /// <summary>
    /// Interaction logic for MongoDbDatasourceWindow.xaml
    /// </summary>
    public partial class MongoDbDatasourceWindow : Window
    {
        private readonly MongoDbDatasourceViewModel _viewModel;
        private readonly UnsavedChangesCloseGuard _closeGuard;

        public MongoDbDatasourceWindow(MongoDbDatasourceViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            // The editor's text and the password box are not bound: they are seeded once, and each
            // edit is pushed back.
            FilterQueryEditor.Text = viewModel.FilterQuery;
            FilterQueryEditor.TextChanged += (_, _) => _viewModel.FilterQuery = FilterQueryEditor.Text;
            PasswordInput.Password = viewModel.Password;
            PasswordInput.PasswordChanged += (_, _) => _viewModel.Password = PasswordInput.Password;
            _closeGuard = new UnsavedChangesCloseGuard(this, () => _viewModel.HasUnsavedChanges);
            _viewModel.CloseRequested += (_, args) => _closeGuard.Close(args.DialogResult);
            _viewModel.ConnectionStringSelectionRequested += (_, _) => SelectConnectionString();
        }

        private void SelectConnectionString()
        {
            var window = new ConnectionStringSelectorWindow(new ConnectionStringSelectorViewModel(_viewModel.KnownConnectionStrings))
            {
                Owner = this
            };

            // A cancelled dialog, or one with nothing selected, leaves the current connection
            // settings untouched.
            if (window.ShowDialog() != true || window.SelectedConnectionString == null)
                return;

            _viewModel.ApplyConnectionString(window.SelectedConnectionString);
            // The password box is not bound, so it is refreshed from the view model after the
            // connection is applied.
            PasswordInput.Password = _viewModel.Password;
        }
    }
}
