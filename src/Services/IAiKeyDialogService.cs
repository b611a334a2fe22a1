/*
 * Dialog contract for editing an AI key and confirming its deletion.
 */
using ObdeNix.AIBridge.Configurations;

namespace ObdeNix.AIBridge.Services
{
    public interface IAiKeyDialogService
    {
        AiKeyInfo? ShowAiKeyDialog(AiKeyInfo? aiKey);

        bool ConfirmDeleteAiKey(string name);
    }
}
