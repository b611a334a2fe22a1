/*
 * Edits one AI key in a dialog. When the view model asks to close, the window sets DialogResult
 * from the requested value and closes, so a ShowDialog caller gets that result and reads the key
 * back through AiKey.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Windows
{
    /// <summary>
    /// Interaction logic for AiKeyInfoWindow.xaml
    /// </summary>
    public partial class AiKeyInfoWindow : Window
    {
        private readonly AiKeyInfoDialogViewModel _viewModel;

        public AiKeyInfoWindow(AiKeyInfo aiKey)
        {
            InitializeComponent();
            _viewModel = new AiKeyInfoDialogViewModel(aiKey);
            _viewModel.CloseRequested += ViewModel_CloseRequested;
            DataContext = _viewModel;
            Activated += AiKeyInfoWindow_Activated;
        }

        public AiKeyInfo AiKey => _viewModel.AiKey;

        /// <summary>
        /// Runs on every activation, so returning to the dialog reselects the whole name.
        /// </summary>
        private void AiKeyInfoWindow_Activated(object? sender, EventArgs e)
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
