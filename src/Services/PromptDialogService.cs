/*
 * Shows the prompt windows modally on top of the owner window: the wizard that creates or edits a
 * prompt, the test window, and a localized yes/no delete confirmation.
 */
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Windows;
using System.Windows;

namespace ObdeNix.AIBridge.Services
{
    public sealed class PromptDialogService : IPromptDialogService
    {
        private readonly Window _owner;

        public PromptDialogService(Window owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Returns the wizard's SavedPrompt only when the dialog result is true; any other close
        /// returns null, which callers treat as a cancel.
        /// </summary>
        public PromptInfo ShowPromptEditor(PromptInfo prompt = null)
        {
            var window = new PromptWizardWindow(prompt)
            {
                Owner = _owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (window.ShowDialog() != true)
                return null;

            return window.SavedPrompt;
        }

        public void ShowPromptTest(PromptInfo prompt)
        {
            var window = new PromptTestWindow(prompt)
            {
                Owner = _owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // The test window's result is ignored; the call only blocks until it closes.
            window.ShowDialog();
        }

        public bool ConfirmDeletePrompt(string promptName)
        {
            // The localized text, or the English fallback, gets the prompt name inserted at {0}.
            var result = MessageBox.Show(
                _owner,
                LocalizationService.Format("ConfirmDeletePrompt", "Are you sure you want to delete prompt '{0}'?", promptName),
                LocalizationService.GetString("MessageTitle", "Message"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Only Yes confirms; No or closing the box returns false.
            return result == MessageBoxResult.Yes;
        }
    }
}
