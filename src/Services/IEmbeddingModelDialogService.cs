/*
 * Dialog contract for editing an embedding model entry and confirming its deletion by name.
 */
using ObdeNix.AIBridge.Configurations;

namespace ObdeNix.AIBridge.Services
{
    public interface IEmbeddingModelDialogService
    {
        EmbeddingModelInfo? ShowEmbeddingModelDialog(EmbeddingModelInfo embeddingModel);

        bool ConfirmDeleteEmbeddingModel(string name);
    }
}
