/*
 * Shows the user editor and a delete confirmation, both modal and centred on the owner window; the
 * editor returns its user only when confirmed.
 */
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Windows;
using System.Windows;

namespace ObdeNix.AIBridge.Services
{
    public sealed class UserDialogService : IUserDialogService
    {
        private readonly Window _owner;

        public UserDialogService(Window owner)
        {
            _owner = owner;
        }

        public UserInfo ShowUserDialog(UserInfo user)
        {
            UserInfoWindow window = new UserInfoWindow(user)
            {
                Owner = _owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // A false or unset dialog result returns null, so callers keep the previous user
            // unchanged.
            if (window.ShowDialog() != true)
                return null;

            return window.User;
        }

        public bool ConfirmDeleteUser(string name)
        {
            // The user name fills {0} in the localized message or its English fallback, and only
            // Yes returns true.
            var result = MessageBox.Show(
                _owner,
                LocalizationService.Format("ConfirmDeleteUser", "Are you sure you want to delete user '{0}'?", name),
                LocalizationService.GetString("MessageTitle", "Message"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            return result == MessageBoxResult.Yes;
        }
    }
}
