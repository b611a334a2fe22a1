/*
 * Opens the settings window modally over the owner window given at construction and returns once
 * it closes, without reporting its result.
 */
using System.Windows;
using ObdeNix.AIBridge.Windows;

namespace ObdeNix.AIBridge.Services
{
    public sealed class SettingDialogService : ISettingDialogService
    {
        private readonly Window _owner;

        public SettingDialogService(Window owner)
        {
            _owner = owner;
        }

        public void ShowSettingDialog()
        {
            SettingWindow window = new SettingWindow();
            window.Owner = _owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.ShowDialog();
        }
    }
}
