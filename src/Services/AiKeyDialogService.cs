/*
 * Shows the AI key editor and the delete confirmation as modal dialogs owned by the window given
 * at construction. ShowAiKeyDialog passes the given key, possibly null, to AiKeyInfoWindow and
 * returns its AiKey only when the dialog ends with true.
 */
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Windows;
using System.Windows;

namespace ObdeNix.AIBridge.Services;

/// <summary>
/// Opens AI key dialogs centred on the owner window.
/// </summary>
public sealed class AiKeyDialogService : IAiKeyDialogService
{
    private readonly Window _owner;

    public AiKeyDialogService(Window owner)
    {
        _owner = owner;
    }

    public AiKeyInfo? ShowAiKeyDialog(AiKeyInfo? aiKey)
    {
        AiKeyInfoWindow window = new AiKeyInfoWindow(aiKey)
        {
            Owner = _owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // Null on cancel or close.
        return window.ShowDialog() == true ? window.AiKey : null;
    }

    public bool ConfirmDeleteAiKey(string name)
    {
        // Passing _owner makes the question modal to the owner window; only Yes counts as consent.
        return MessageBox.Show(
            _owner,
            LocalizationService.Format("AiKeyInfoConfirmDelete", "Are you sure you want to delete AI key '{0}'?", name),
            LocalizationService.GetString("MessageTitle", "Message"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }
}
