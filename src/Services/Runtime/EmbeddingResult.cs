namespace ObdeNix.AIBridge.Services.Runtime;

/// <summary>
/// One text's vector, or null with ErrorMessage saying why.
/// </summary>
public sealed record EmbeddingResult(float[]? Embedding, string ErrorMessage);

/// <summary>
/// One entry per input text, in input order, null where no vector came back; ErrorMessage is null
/// when every text has its vector.
/// </summary>
public sealed record EmbeddingBatchResult(IReadOnlyList<float[]?> Embeddings, string? ErrorMessage);
