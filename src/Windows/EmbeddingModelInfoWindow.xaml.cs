/*
 * Edits one embedding model in a dialog. When the view model asks to close, the window sets
 * DialogResult from the requested value and closes, so a ShowDialog caller gets that result and
 * reads the model back through EmbeddingModel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Windows
{
    /// <summary>
    /// Interaction logic for EmbeddingModelInfoWindow.xaml
    /// </summary>
    public partial class EmbeddingModelInfoWindow : Window
    {
        private readonly EmbeddingModelInfoDialogViewModel _viewModel;

        public EmbeddingModelInfoWindow(EmbeddingModelInfo embeddingModel)
        {
            InitializeComponent();
            _viewModel = new EmbeddingModelInfoDialogViewModel(embeddingModel);
            _viewModel.CloseRequested += ViewModel_CloseRequested;
            DataContext = _viewModel;
            Activated += EmbeddingModelInfoWindow_Activated;
        }

        public EmbeddingModelInfo EmbeddingModel => _viewModel.EmbeddingModel;

        /// <summary>
        /// Runs on every activation, so coming back to the dialog selects the whole name again,
        /// ready to be overwritten.
        /// </summary>
        private void EmbeddingModelInfoWindow_Activated(object? sender, EventArgs e)
        {
            NameTextBox.Focus();
            NameTextBox.SelectAll();
        }

        private void ViewModel_CloseRequested(object? sender, bool? dialogResult)
        {
            DialogResult = dialogResult;
            Close();
        }
    }
}
