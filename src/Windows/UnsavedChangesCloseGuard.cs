using System;
using System.ComponentModel;
using System.Windows;
using ObdeNix.AIBridge.Services;

namespace ObdeNix.AIBridge.Windows
{
    /// <summary>
    /// Asks before a dialog with unsaved changes closes: Close(true) closes without asking; any
    /// other close, the window's X button included, asks whether to discard the changes.
    /// </summary>
    public sealed class UnsavedChangesCloseGuard
    {
        private readonly Window _window;
        private readonly Func<bool> _hasUnsavedChanges;
        private bool _saving;

        public UnsavedChangesCloseGuard(Window window, Func<bool> hasUnsavedChanges)
        {
            _window = window;
            _hasUnsavedChanges = hasUnsavedChanges;
            _window.Closing += Window_Closing;
        }

        public void Close(bool? dialogResult)
        {
            if (dialogResult == true)
            {
                _saving = true;
                // Setting DialogResult closes the modal window.
                _window.DialogResult = true;
                return;
            }

            _window.Close();
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (_saving || !_hasUnsavedChanges())
                return;

            var result = MessageBox.Show(
                _window,
                LocalizationService.GetString("UnsavedChangesDiscardMessage", "Discard the unsaved changes?"),
                LocalizationService.GetString("MessageTitle", "Message"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            e.Cancel = result != MessageBoxResult.Yes;
        }
    }
}
