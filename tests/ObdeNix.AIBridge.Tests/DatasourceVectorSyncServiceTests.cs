using MongoDB.Bson;
using Newtonsoft.Json.Linq;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Json;
using ObdeNix.AIBridge.Services.Runtime;
using ObdeNix.AIBridge.StandIn;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Tests;

/// <summary>
/// A started prompt and its embedding model are written through the settings stores, pointing at
/// the stand-in's embeddings and MongoDB; both lists are put back afterwards.
/// </summary>
[Collection("Settings")]
public sealed class DatasourceVectorSyncServiceTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick free ports, so several servers can run at once.
    /// </summary>
    private readonly StandInServer _server = StandInServer.Start(httpPort: 0, mongoPort: 0);
    private readonly string _folder = Directory.CreateTempSubdirectory("obdenix-sync-").FullName;
    /// <summary>
    /// The settings stores are shared singletons, so their lists are copied here and restored in
    /// Dispose; the "Settings" collection keeps other classes that touch them from running in
    /// parallel.
    /// </summary>
    private readonly List<PromptInfo> _originalPrompts = PromptSetting.Instance.Setting.Prompts.ToList();
    private readonly List<EmbeddingModelInfo> _originalModels = EmbeddingModelSetting.Instance.Setting.EmbeddingModels.ToList();
    private readonly EmbeddingModelInfo _model;
    private readonly PromptInfo _prompt;

    public DatasourceVectorSyncServiceTests()
    {
        _model = EmbeddingClientTests.Model("sk-test", _server.AiBaseUrl);
        _prompt = new PromptInfo { Id = Guid.NewGuid().ToString("N"), Name = "sync", EmbeddingModel = _model.Id, IsStarted = true };
        // Only the model is stored here; each test stores the prompt after setting its
        // DataSources, so a sync never reads a prompt without them.
        EmbeddingModelSetting.Instance.ReplaceAll(new[] { _model });
    }

    public void Dispose()
    {
        PromptSetting.Instance.ReplaceAll(_originalPrompts);
        EmbeddingModelSetting.Instance.ReplaceAll(_originalModels);
        _server.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task Start_IndexesCsvFolderJsonAndTextDatasources_ThenAPassFollowsChangedAndDeletedFiles()
    {
        var carsFile = Path.Combine(_folder, "cars.csv");
        // A file one folder down, so folder sync is shown to walk below FolderPath.
        var vansFile = Path.Combine(_folder, "more", "vans.txt");
        // bikes.json also lies in the CSV folder; the "*.csv;*.txt" filter keeps it out of the CSV
        // datasource.
        var bikesFile = Path.Combine(_folder, "bikes.json");
        Directory.CreateDirectory(Path.GetDirectoryName(vansFile)!);
        File.WriteAllText(carsFile, "model,color\nCity,red\nCamry,white\n");
        File.WriteAllText(vansFile, "model,color\nHiace,silver\n");
        File.WriteAllText(bikesFile, "[{\"model\":\"Wave\",\"color\":\"blue\"}]");
        _prompt.DataSources = new List<PromptDataSourceInfo>
        {
            Datasource("CSV", "csv", new CsvDatasourceInfo
            {
                FolderSync = true,
                FolderPath = _folder,
                EnableFilterFilename = true,
                FilterFilename = "*.csv;*.txt",
                Fields = { new CsvFieldInfo { IsSelected = true, FieldName = "model" }, new CsvFieldInfo { IsSelected = true, FieldName = "color" } }
            }),
            Datasource("JSON", "json", new JsonDatasourceInfo
            {
                FileLocation = bikesFile,
                Fields = { new JsonFieldInfo { IsSelected = true, FieldName = "model" }, new JsonFieldInfo { IsSelected = true, FieldName = "color" } }
            }),
            Datasource("Text", "text", new TextDatasourceInfo { Content = "Honda City is red.\n\nToyota Camry is white." })
        };
        PromptSetting.Instance.ReplaceAll(new[] { _prompt });

        // The program starts the background loop; its first pass runs at once, and the text
        // datasource, the last one, logs when it is done.
        var textDone = new TaskCompletionSource();
        EventHandler<PromptRuntimeLogEventArgs> onLog = (_, e) =>
        {
            if (e.PromptId == _prompt.Id && (e.Message.Contains("Text datasource sync completed") || e.Message.Contains("Type=Text;")))
                textDone.TrySetResult();
        };
        PromptRuntimeLogService.Instance.LogWritten += onLog;
        try
        {
            DatasourceVectorSyncService.Instance.Start();
            // WaitAsync throws TimeoutException if the log line has not come within 60 seconds.
            await textDone.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally
        {
            // Stopped and unsubscribed in finally, so the loop does not go on writing while later
            // tests run.
            DatasourceVectorSyncService.Instance.Stop();
            PromptRuntimeLogService.Instance.LogWritten -= onLog;
        }

        Assert.Equal(new[] { "cars.csv:Camry,white", "cars.csv:City,red", "vans.txt:Hiace,silver" }, Indexed("csv"));
        Assert.Equal(new[] { "bikes.json:Wave,blue" }, Indexed("json"));
        // The text content is split at the blank line into two documents, both under the source
        // key "inline-text".
        Assert.Equal(new[] { "inline-text:Honda City is red.", "inline-text:Toyota Camry is white." }, Indexed("text"));

        File.WriteAllText(carsFile, "model,color\nCity,blue\n");
        // The write time is moved a minute ahead, so it differs from the first pass's even if both
        // writes fall within one timestamp step.
        File.SetLastWriteTimeUtc(carsFile, DateTime.UtcNow.AddMinutes(1));
        File.Delete(vansFile);
        // Called directly after Stop, so this pass is the only one running.
        await DatasourceVectorSyncService.Instance.SyncPromptAsync(_prompt, CancellationToken.None);

        // Both old cars.csv rows are gone, not kept beside the new one, and vans.txt's row left
        // with its file.
        Assert.Equal(new[] { "cars.csv:City,blue" }, Indexed("csv"));
        // Source keys are full paths; the deleted file's key is removed too.
        Assert.Equal(new[] { carsFile }, VectorDatabaseService.Instance.GetSourceKeys(_prompt.Id, "csv"));
        Assert.Equal(new[] { "bikes.json:Wave,blue" }, Indexed("json"));
    }

    [Fact]
    public async Task SyncPromptAsync_IndexesAnExcelDatasource()
    {
        _prompt.DataSources = new List<PromptDataSourceInfo>
        {
            Datasource("Excel", "excel", new ExcelDatasourceInfo
            {
                FileLocation = Path.Combine(AppContext.BaseDirectory, "Data", "cars.xlsx"),
                Fields = { new ExcelFieldInfo { IsSelected = true, FieldName = "model" }, new ExcelFieldInfo { IsSelected = true, FieldName = "color" } }
            })
        };
        PromptSetting.Instance.ReplaceAll(new[] { _prompt });

        await DatasourceVectorSyncService.Instance.SyncPromptAsync(_prompt, CancellationToken.None);

        Assert.Equal(new[] { "cars.xlsx:Camry,white", "cars.xlsx:City,red" }, Indexed("excel"));
    }

    [Fact]
    public async Task SyncPromptAsync_EmbedsTheLineTextOfAByteSizeCsv()
    {
        var notesFile = Path.Combine(_folder, "notes.csv");
        File.WriteAllText(notesFile, "Honda City is red\n");
        _prompt.DataSources = new List<PromptDataSourceInfo>
        {
            Datasource("CSV", "csv", new CsvDatasourceInfo
            {
                FileLocation = notesFile,
                Delimiter = "Byte size",
                Fields = { new CsvFieldInfo { IsSelected = true, FieldName = "1" } }
            })
        };
        PromptSetting.Instance.ReplaceAll(new[] { _prompt });

        await DatasourceVectorSyncService.Instance.SyncPromptAsync(_prompt, CancellationToken.None);

        // Single also proves the line became exactly one document.
        VectorDocument document = Assert.Single(VectorDatabaseService.Instance.Search(_prompt.Id, _model.Id, OpenAiStandIn.Embed("car"), 100));
        Assert.Contains("content: Honda City is red", document.Content);
    }

    [Fact]
    public async Task SyncPromptAsync_StoppedDuringTheLastEmbeddingBatch_WritesNoSourceMetadata()
    {
        // This embeddings address takes the connection and never answers, so the one batch is
        // still in flight when the sync is stopped.
        using var silentServer = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silentServer.Start();
        EmbeddingModelSetting.Instance.ReplaceAll(new[] { EmbeddingClientTests.Model("sk-test", $"http://{silentServer.LocalEndpoint}/v1") });
        _prompt.DataSources = new List<PromptDataSourceInfo> { Datasource("Text", "text", new TextDatasourceInfo { Content = "Honda City is red." }) };
        PromptSetting.Instance.ReplaceAll(new[] { _prompt });
        // Cancels after one second, while the request to the silent listener is still waiting.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(1));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => DatasourceVectorSyncService.Instance.SyncPromptAsync(_prompt, stop.Token));

        // No source key means nothing was recorded for a pass that did not finish.
        Assert.Empty(VectorDatabaseService.Instance.GetSourceKeys(_prompt.Id, "text"));
    }

    [Fact]
    public async Task SyncPromptAsync_IndexesAMongoDbDatasourceAndReembedsOnlyTheChangedDocument()
    {
        // updatedAt is the ModifierKey; only a changed value makes a document count as changed.
        _server.Mongo.Insert("shop", "cars", new[]
        {
            new BsonDocument { { "_id", 1 }, { "model", "City" }, { "color", "red" }, { "updatedAt", 1 } },
            new BsonDocument { { "_id", 2 }, { "model", "Civic" }, { "color", "black" }, { "updatedAt", 1 } },
            new BsonDocument { { "_id", 3 }, { "model", "Vios" }, { "color", "white" }, { "updatedAt", 1 } }
        });
        _prompt.DataSources = new List<PromptDataSourceInfo>
        {
            Datasource("MongoDB", "mongo", new MongoDbDatasourceInfo
            {
                ConnectionString = _server.MongoConnectionString,
                DatabaseName = "shop",
                CollectionName = "cars",
                EnableAutoSync = true,
                ModifierKey = "updatedAt",
                Fields = { new MongoDbFieldInfo { IsSelected = true, FieldName = "model" }, new MongoDbFieldInfo { IsSelected = true, FieldName = "color" } }
            })
        };
        PromptSetting.Instance.ReplaceAll(new[] { _prompt });
        var completed = new List<string>();
        EventHandler<DatasourceVectorSyncProgressEventArgs> onProgress = (_, e) =>
        {
            if (e.PromptId == _prompt.Id && e.IsCompleted)
                completed.Add($"{e.Stage}{e.ErrorMessage}: indexed={e.IndexedCount}; skipped={e.SkippedCount}");
        };
        DatasourceVectorSyncService.Instance.ProgressChanged += onProgress;
        try
        {
            await DatasourceVectorSyncService.Instance.SyncPromptAsync(_prompt, CancellationToken.None);
            // Only _id 2 gets a new updatedAt (1 to 2) and colour.
            _server.Mongo.Replace("shop", "cars", new BsonDocument { { "_id", 2 }, { "model", "Civic" }, { "color", "blue" }, { "updatedAt", 2 } });
            await DatasourceVectorSyncService.Instance.SyncPromptAsync(_prompt, CancellationToken.None);
        }
        finally
        {
            DatasourceVectorSyncService.Instance.ProgressChanged -= onProgress;
        }

        // First pass indexes all 3; the second re-embeds 1 and skips the other 2.
        Assert.Equal(new[] { "Completed: indexed=3; skipped=0", "Completed: indexed=1; skipped=2" }, completed);
        Assert.Equal(new[] { "shop.cars:City,red", "shop.cars:Civic,blue", "shop.cars:Vios,white" }, Indexed("mongo"));
    }

    private static PromptDataSourceInfo Datasource(string type, string id, object info)
    {
        // Settings holds the datasource info as a JObject, as the settings store keeps it.
        return new PromptDataSourceInfo { Id = id, Type = type, Name = id, Settings = JObject.FromObject(info) };
    }

    /// <summary>
    /// The datasource's stored documents as "source file:row values", sorted.
    /// </summary>
    private List<string> Indexed(string datasourceId)
    {
        // A top count of 100 is far above any test's document count, so every stored document
        // comes back; ordinal sort gives a fixed order.
        return VectorDatabaseService.Instance.Search(_prompt.Id, _model.Id, OpenAiStandIn.Embed("car"), 100)
            .Where(document => document.DatasourceId == datasourceId)
            .Select(document => Path.GetFileName(document.SourceKey) + ":" + string.Join(",", document.Row.Values))
            .Order(StringComparer.Ordinal)
            .ToList();
    }
}
