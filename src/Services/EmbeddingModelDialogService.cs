/*
 * Opens the embedding model editor as a modal window centred on a given owner and asks for delete
 * confirmation through a localized Yes/No warning box.
 */
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Windows;
using System.Windows;

namespace ObdeNix.AIBridge.Services;

public sealed class EmbeddingModelDialogService : IEmbeddingModelDialogService
{
    private readonly Window _owner;

    public EmbeddingModelDialogService(Window owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// Returns the window's edited model only when the dialog result is true. Cancelling or closing
    /// gives null.
    /// </summary>
    public EmbeddingModelInfo? ShowEmbeddingModelDialog(EmbeddingModelInfo embeddingModel)
    {
        EmbeddingModelInfoWindow window = new EmbeddingModelInfoWindow(embeddingModel)
        {
            Owner = _owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        bool? result = window.ShowDialog();
        return result == true ? window.EmbeddingModel : null;
    }

    /// <summary>
    /// Returns true only for Yes. The name fills {0} in the localized text, or in the English
    /// fallback.
    /// </summary>
    public bool ConfirmDeleteEmbeddingModel(string name)
    {
        return MessageBox.Show(
            _owner,
            LocalizationService.Format("ConfirmDeleteEmbeddingModel", "Are you sure you want to delete embedding model '{0}'?", name),
            LocalizationService.GetString("MessageTitle", "Message"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }
}
