/*
 * Dialog contract for editing a user and confirming its deletion.
 */
using ObdeNix.AIBridge.Configurations;

namespace ObdeNix.AIBridge.Services
{
    public interface IUserDialogService
    {
        UserInfo? ShowUserDialog(UserInfo? user);

        bool ConfirmDeleteUser(string name);
    }
}
