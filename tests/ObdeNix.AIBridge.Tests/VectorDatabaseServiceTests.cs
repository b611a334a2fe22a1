/*
 * Checks that the shared vector store keeps only documents with the same prompt id and embedding
 * model as the query, and returns them nearest first. A helper builds CSV-style documents whose
 * row JSON holds just the record key.
 */
using ObdeNix.AIBridge.Services.Runtime;

namespace ObdeNix.AIBridge.Tests;

[Collection("Settings")]
public sealed class VectorDatabaseServiceTests
{
    [Fact]
    public void Search_ReturnsThePromptAndModelsDocumentsNearestFirst()
    {
        var store = VectorDatabaseService.Instance;
        // A fresh id keeps this test's documents apart from anything else written to the shared
        // singleton store.
        var promptId = Guid.NewGuid().ToString("N");
        // vec0 loaded into the test host.
        Assert.True(store.IsAvailable);

        store.UpsertDocuments(new[]
        {
            (Document(promptId, "model", "far"), new[] { 1f, 0f, 0f }),
            (Document(promptId, "model", "near"), new[] { 0.6f, 0.8f, 0f }),
            (Document(promptId, "model", "farthest"), new[] { 0f, -1f, 0f }),
            (Document(promptId, "other-model", "other model"), new[] { 0f, 1f, 0f }),
            (Document("other-prompt", "model", "other prompt"), new[] { 0f, 1f, 0f })
        });
        // Near (0.6,0.8,0) is closest to the query (0,1,0), far (1,0,0) is at right angles to it,
        // and farthest (0,-1,0) points the opposite way. The two documents equal to the query must
        // be dropped by the prompt and model filter. The limit of 10 is above the three matches.
        var results = store.Search(promptId, "model", new[] { 0f, 1f, 0f }, 10);

        Assert.Equal(new[] { "near", "far", "farthest" }, results.Select(document => document.RecordKey));
        // Row is read back from the key that Document writes into RowJson, so this checks that the
        // row JSON survives the round trip.
        Assert.Equal("near", results[0].Row["key"]);
    }

    /// <summary>
    /// Content falls back to the record key. The datasource id also fills the name, and with a .csv
    /// suffix it becomes the source key.
    /// </summary>
    internal static VectorDocument Document(string promptId, string embeddingModelId, string recordKey, string datasourceId = "cars", string? content = null)
    {
        return new VectorDocument
        {
            PromptId = promptId,
            DatasourceId = datasourceId,
            DatasourceType = "Csv",
            DatasourceName = datasourceId,
            SourceKey = datasourceId + ".csv",
            RecordKey = recordKey,
            SourceModifiedUtc = "2026-01-01T00:00:00.0000000Z",
            SourceFileSize = 1,
            Content = content ?? recordKey,
            RowJson = "{\"key\":\"" + recordKey + "\"}",
            EmbeddingModelId = embeddingModelId
        };
    }
}
