/*
 * Dialog contract to open the prompt editor, show a prompt test and confirm deleting a prompt.
 */
using ObdeNix.AIBridge.Configurations;

namespace ObdeNix.AIBridge.Services
{
    public interface IPromptDialogService
    {
        PromptInfo? ShowPromptEditor(PromptInfo? prompt = null);

        void ShowPromptTest(PromptInfo prompt);

        bool ConfirmDeletePrompt(string promptName);
    }
}
