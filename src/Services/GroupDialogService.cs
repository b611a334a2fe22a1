/*
 * Opens the group editor as a modal window centred on a given owner and asks for delete
 * confirmation through a localized Yes/No warning box.
 */
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Windows;
using System.Windows;

namespace ObdeNix.AIBridge.Services;

public sealed class GroupDialogService : IGroupDialogService
{
    private readonly Window _owner;

    public GroupDialogService(Window owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// Returns the window's edited group only when the dialog result is true. Cancelling or closing
    /// gives null.
    /// </summary>
    public PromptGroupInfo? ShowGroupDialog(PromptGroupInfo group)
    {
        GroupInfoWindow window = new GroupInfoWindow(group)
        {
            Owner = _owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        bool? result = window.ShowDialog();
        return result == true ? window.Group : null;
    }

    /// <summary>
    /// Returns true only for Yes. The group name fills {0} in the message text.
    /// </summary>
    public bool ConfirmDeleteGroup(string groupName)
    {
        return MessageBox.Show(
            _owner,
            LocalizationService.Format("ConfirmDeleteGroup", "Are you sure you want to delete group '{0}'?", groupName),
            LocalizationService.GetString("MessageTitle", "Message"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }
}
