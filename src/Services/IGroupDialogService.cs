/*
 * Dialog contract for editing a prompt group and confirming its deletion.
 */
using ObdeNix.AIBridge.Configurations;

namespace ObdeNix.AIBridge.Services
{
    public interface IGroupDialogService
    {
        PromptGroupInfo? ShowGroupDialog(PromptGroupInfo group);

        bool ConfirmDeleteGroup(string groupName);
    }
}
