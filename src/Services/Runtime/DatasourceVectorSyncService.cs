/*
 * Keeps a vector index in step with the enabled datasources of every started prompt. Start
 * launches a background loop that runs a pass at once and then every ten seconds, and
 * SyncPromptAsync resolves the embedding model and sends each datasource to a CSV, Excel, JSON,
 * text or MongoDB path by its type. File and text paths read rows into VectorDocument objects, may
 * group them into journey documents, embed them in batches of 128, and store per-source metadata
 * that later passes compare in order to skip unchanged sources. MongoDB either rebuilds everything
 * or, when a modifier key is set, re-embeds only changed records and deletes missing ones. Between
 * steps the live settings are checked again, so a removed, disabled or edited datasource aborts
 * through DatasourceSyncNoLongerCurrentException, and progress goes out through the
 * ProgressChanged event.
 */
using nietras.SeparatedValues;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.ViewModels;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeNix.AIBridge.Services.Runtime
{
    /// <summary>
    /// One shared instance reached through Instance. All sync state lives in the fields below, so
    /// every caller drives the same loop and shares the same overlap guard.
    /// </summary>
    public sealed class DatasourceVectorSyncService
    {
        /// <summary>
        /// Number of documents sent to the embedding client in one call. Each path flushes its
        /// pending list when it reaches this count and flushes the rest at the end, so 300 rows go
        /// out as 128, 128 and 44.
        /// </summary>
        private const int EmbeddingBatchSize = 128;
        /// <summary>
        /// ShouldReportProgress fires on every multiple of this count, for example at row 1000 and
        /// row 2000, in addition to the first row and the two-second timer.
        /// </summary>
        private const int ProgressReportRowInterval = 1000;
        private static DatasourceVectorSyncService? _instance;
        /// <summary>
        /// Collaborators are taken from their own Instance properties when this object is
        /// constructed, and they are never replaced afterwards.
        /// </summary>
        private readonly VectorDatabaseService _vectorDatabase = VectorDatabaseService.Instance;
        private readonly EmbeddingClient _embeddingClient = EmbeddingClient.Instance;
        private readonly RuntimeTemplateService _templateService = RuntimeTemplateService.Instance;
        private readonly MongoDbRuntimeQueryService _mongoQueryService = MongoDbRuntimeQueryService.Instance;
        private readonly RuntimeRowFilterService _rowFilterService = RuntimeRowFilterService.Instance;
        private readonly PromptRuntimeLogService _logService = PromptRuntimeLogService.Instance;
        /// <summary>
        /// Created by Start and canceled by Stop. Its token flows through RunAsync into every sync
        /// method and every embedding call.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        private Task? _syncTask;
        /// <summary>
        /// Set to 1 while a pass runs and back to 0 when it ends, always through
        /// Interlocked.Exchange. A pass that finds 1 already set returns at once instead of running
        /// in parallel.
        /// </summary>
        private int _isSyncing;

        private DatasourceVectorSyncService()
        {
        }

        /// <summary>
        /// Creates the instance on the first read and returns that same object on every later read.
        /// </summary>
        public static DatasourceVectorSyncService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new DatasourceVectorSyncService();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Raised from ReportProgress on the thread that runs the sync. Handlers run inside the
        /// indexing loop, so a slow handler slows indexing down.
        /// </summary>
        public event EventHandler<DatasourceVectorSyncProgressEventArgs>? ProgressChanged;

        /// <summary>
        /// Starts the background loop only when no loop task is recorded, so repeated calls after
        /// the first do nothing until Stop clears _syncTask. Task.Run keeps the caller's thread
        /// free.
        /// </summary>
        public void Start()
        {
            if (_syncTask != null)
            {
                return;
            }

            // A new source is made on each Start because a source that Stop has canceled stays
            // canceled.
            _cancellationTokenSource = new CancellationTokenSource();
            _syncTask = Task.Run(() => RunAsync(_cancellationTokenSource.Token));
        }

        /// <summary>
        /// Returns at once. The running loop ends when it next observes the canceled token, and
        /// clearing _syncTask lets a later Start create a new loop. If the old pass is still
        /// unwinding when that happens, the _isSyncing flag makes the new loop's first pass return
        /// early.
        /// </summary>
        public void Stop()
        {
            _cancellationTokenSource?.Cancel();
            _syncTask = null;
        }

        /// <summary>
        /// Called for each started prompt by SyncAllAsync. The model is matched by id, ignoring
        /// case. With no matching model, or with the vector database unavailable, nothing is read
        /// or deleted. Each enabled datasource runs inside its own try, so one failing datasource
        /// does not stop the others; only cancellation leaves the loop.
        /// </summary>
        public async Task SyncPromptAsync(PromptInfo prompt, CancellationToken cancellationToken)
        {
            EmbeddingModelInfo? embeddingModel = EmbeddingModelSetting.Instance.Setting.EmbeddingModels
                .FirstOrDefault(model => string.Equals(model.Id, prompt.EmbeddingModel, StringComparison.OrdinalIgnoreCase));

            if (embeddingModel == null || !_vectorDatabase.IsAvailable)
            {
                return;
            }

            foreach (PromptDataSourceInfo datasource in prompt.DataSources.Where(item => item.IsEnabled))
            {
                // Checked once per datasource so that Stop takes effect between datasources, in
                // addition to the checks inside each path.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // Checked before dispatch so that a datasource edited after the prompt object
                    // was read goes straight to the cleanup branch and is not indexed with stale
                    // settings.
                    ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);

                    // Types are compared ignoring case, and Settings is converted to the typed
                    // info for that type. A type that matches no branch, or a MongoDB datasource
                    // with EnableAutoSync off, is skipped without any progress event or log entry.
                    if (string.Equals(datasource.Type, "CSV", StringComparison.OrdinalIgnoreCase) &&
                        datasource.Settings.ToObject<CsvDatasourceInfo>() is CsvDatasourceInfo csvInfo)
                    {
                        await SyncCsvAsync(prompt, datasource, csvInfo, embeddingModel, cancellationToken);
                    }
                    else if (string.Equals(datasource.Type, "Excel", StringComparison.OrdinalIgnoreCase) &&
                             datasource.Settings.ToObject<ExcelDatasourceInfo>() is ExcelDatasourceInfo excelInfo)
                    {
                        await SyncExcelAsync(prompt, datasource, excelInfo, embeddingModel, cancellationToken);
                    }
                    else if (string.Equals(datasource.Type, "JSON", StringComparison.OrdinalIgnoreCase) &&
                             datasource.Settings.ToObject<JsonDatasourceInfo>() is JsonDatasourceInfo jsonInfo)
                    {
                        await SyncJsonAsync(prompt, datasource, jsonInfo, embeddingModel, cancellationToken);
                    }
                    else if (string.Equals(datasource.Type, "Text", StringComparison.OrdinalIgnoreCase) &&
                             datasource.Settings.ToObject<TextDatasourceInfo>() is TextDatasourceInfo textInfo)
                    {
                        await SyncTextAsync(prompt, datasource, textInfo, embeddingModel, cancellationToken);
                    }
                    else if (string.Equals(datasource.Type, "MongoDB", StringComparison.OrdinalIgnoreCase) &&
                             datasource.Settings.ToObject<MongoDbDatasourceInfo>() is MongoDbDatasourceInfo mongoInfo &&
                             mongoInfo.EnableAutoSync)
                    {
                        await SyncMongoDbAsync(prompt, datasource, mongoInfo, embeddingModel, cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so that cancellation ends the whole pass instead of being reported
                    // as a datasource failure.
                    throw;
                }
                catch (DatasourceSyncNoLongerCurrentException)
                {
                    // Vectors are deleted only when the datasource id is gone from the live
                    // prompt. A datasource that was only disabled or edited keeps its vectors, and
                    // a completed "Stopped" event is raised either way.
                    CleanupDeletedDatasourceIndex(prompt, datasource);
                    ReportProgress(
                        prompt,
                        datasource,
                        string.Empty,
                        "Stopped",
                        0,
                        null,
                        0,
                        0,
                        0,
                        0,
                        true);
                    _logService.Log(prompt, $"Datasource sync stopped. Type={datasource.Type}; name={datasource.Name}; reason=datasource was removed, disabled, or changed.");
                }
                catch (Exception error)
                {
                    // Any other error is reported as a completed "Failed" event carrying the
                    // message, then logged, and the loop moves on to the next datasource. Source
                    // metadata is written only after all of a source's batches, so this pass never
                    // marks a failed source as current.
                    ReportProgress(
                        prompt,
                        datasource,
                        string.Empty,
                        "Failed",
                        0,
                        null,
                        0,
                        0,
                        0,
                        0,
                        true,
                        error.Message);
                    _logService.Log(prompt, $"Datasource sync failed. Type={datasource.Type}; name={datasource.Name}; error={error.Message}");
                }
            }
        }

        /// <summary>
        /// Background loop. The first pass runs immediately and later passes follow a 10-second
        /// PeriodicTimer. Passes are awaited one after another, so this loop never overlaps itself.
        /// When the token is canceled, WaitForNextTickAsync throws, and the empty catch lets the
        /// task end normally.
        /// </summary>
        private async Task RunAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The initial pass runs before the timer is created, so the first sync does not
                // wait ten seconds.
                await SyncAllAsync(cancellationToken);

                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
                while (await timer.WaitForNextTickAsync(cancellationToken))
                {
                    await SyncAllAsync(cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Runs one pass over all started prompts. Exchange returns the previous flag value, so a
        /// result of 1 means another pass is still running and this call returns without doing
        /// anything.
        /// </summary>
        private async Task SyncAllAsync(CancellationToken cancellationToken)
        {
            if (Interlocked.Exchange(ref _isSyncing, 1) == 1)
            {
                return;
            }

            try
            {
                // The prompt list is read from the live settings on each pass, so prompts started
                // or stopped since the last pass are picked up here.
                foreach (PromptInfo prompt in PromptSetting.Instance.Setting.Prompts.Where(prompt => prompt.IsStarted))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await SyncPromptAsync(prompt, cancellationToken);
                }
            }
            catch
            {
            }
            finally
            {
                // Reset in finally so that the next pass can run even after an error or a
                // cancellation.
                Interlocked.Exchange(ref _isSyncing, 0);
            }
        }

        /// <summary>
        /// Resolves templates in the filter with an empty parameter dictionary. If placeholders
        /// remain, the filter needs per-request values, so every vector of this datasource is
        /// deleted and nothing is indexed. Otherwise each target file is read, aggregated if
        /// configured, and indexed under its full path.
        /// </summary>
        private async Task SyncCsvAsync(PromptInfo prompt, PromptDataSourceInfo datasource, CsvDatasourceInfo info, EmbeddingModelInfo embeddingModel, CancellationToken cancellationToken)
        {
            string filterQuery = _templateService.Replace(info.FilterQuery, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            if (_rowFilterService.ContainsRuntimePlaceholders(filterQuery))
            {
                _vectorDatabase.DeleteDatasource(prompt.Id, datasource.Id);
                _logService.Log(prompt, $"CSV datasource vector sync skipped. Name={datasource.Name}; reason=filter query contains runtime parameters.");
                return;
            }

            string[] files = GetCsvTargetFiles(info);
            // The lambda runs only for files that SyncFileDatasourceAsync finds changed. The lazy
            // row reader is materialized inside ApplyAggregation.
            await SyncFileDatasourceAsync(prompt, datasource, embeddingModel, files, file => ApplyAggregation(prompt, datasource, file, ReadCsvDocuments(prompt, datasource, info, file, filterQuery), info.Aggregation), cancellationToken);
        }

        /// <summary>
        /// Same flow as SyncCsvAsync, using the Excel file list and the Excel row reader.
        /// </summary>
        private async Task SyncExcelAsync(PromptInfo prompt, PromptDataSourceInfo datasource, ExcelDatasourceInfo info, EmbeddingModelInfo embeddingModel, CancellationToken cancellationToken)
        {
            string filterQuery = _templateService.Replace(info.FilterQuery, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            if (_rowFilterService.ContainsRuntimePlaceholders(filterQuery))
            {
                _vectorDatabase.DeleteDatasource(prompt.Id, datasource.Id);
                _logService.Log(prompt, $"Excel datasource vector sync skipped. Name={datasource.Name}; reason=filter query contains runtime parameters.");
                return;
            }

            string[] files = GetExcelTargetFiles(info);
            await SyncFileDatasourceAsync(prompt, datasource, embeddingModel, files, file => ApplyAggregation(prompt, datasource, file, ReadExcelDocuments(prompt, datasource, info, file, filterQuery), info.Aggregation), cancellationToken);
        }

        /// <summary>
        /// Same flow as SyncCsvAsync, using the JSON file list and the JSON record reader.
        /// </summary>
        private async Task SyncJsonAsync(PromptInfo prompt, PromptDataSourceInfo datasource, JsonDatasourceInfo info, EmbeddingModelInfo embeddingModel, CancellationToken cancellationToken)
        {
            string filterQuery = _templateService.Replace(info.FilterQuery, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            if (_rowFilterService.ContainsRuntimePlaceholders(filterQuery))
            {
                _vectorDatabase.DeleteDatasource(prompt.Id, datasource.Id);
                _logService.Log(prompt, $"JSON datasource vector sync skipped. Name={datasource.Name}; reason=filter query contains runtime parameters.");
                return;
            }

            string[] files = GetJsonTargetFiles(info);
            await SyncFileDatasourceAsync(prompt, datasource, embeddingModel, files, file => ApplyAggregation(prompt, datasource, file, ReadJsonDocuments(prompt, datasource, info, file, filterQuery), info.Aggregation), cancellationToken);
        }

        /// <summary>
        /// Indexes inline text as one source. When the content is blank, the datasource's vectors
        /// are deleted and nothing else happens. When the hash signature and the byte size match
        /// the stored metadata, the pass returns early. Otherwise the datasource is cleared and
        /// every chunk is embedded again.
        /// </summary>
        private async Task SyncTextAsync(PromptInfo prompt, PromptDataSourceInfo datasource, TextDatasourceInfo info, EmbeddingModelInfo embeddingModel, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(info.Content))
            {
                _vectorDatabase.DeleteDatasource(prompt.Id, datasource.Id);
                _logService.Log(prompt, $"Text datasource vector sync skipped. Name={datasource.Name}; reason=text content is empty.");
                return;
            }

            // Fixed key, because inline text has exactly one source per datasource.
            string sourceKey = "inline-text";
            string signature = ComputeTextSignature(datasource, info);
            // The UTF-8 byte count takes the place of a file size in the stored metadata and in
            // the currency check.
            long textSize = Encoding.UTF8.GetByteCount(info.Content);
            if (_vectorDatabase.HasCurrentSource(prompt.Id, datasource.Id, sourceKey, embeddingModel.Id, signature, textSize))
            {
                return;
            }

            // ReadRecords is called here only to count chunks for the log. The loop below reads
            // the records again.
            _logService.Log(prompt, $"Text datasource changed. Name={datasource.Name}; chunks={TextDatasourceReader.ReadRecords(info).Count}; size={textSize} bytes.");
            _vectorDatabase.DeleteDatasource(prompt.Id, datasource.Id);

            int totalRowCount = 0;
            int indexedRowCount = 0;
            int failedRowCount = 0;
            var pendingDocuments = new List<VectorDocument>(EmbeddingBatchSize);
            // A blank FieldName falls back to "content". Otherwise the name is trimmed, and that
            // name becomes the single field of every row.
            string fieldName = string.IsNullOrWhiteSpace(info.FieldName) ? "content" : info.FieldName.Trim();
            var fields = new List<FieldRuntimeContext>
            {
                new()
                {
                    Name = fieldName,
                    Description = "Text content",
                    DataType = "Text",
                    DefaultValue = string.Empty
                }
            };

            foreach (TextRecord record in TextDatasourceReader.ReadRecords(info))
            {
                cancellationToken.ThrowIfCancellationRequested();
                ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
                totalRowCount++;
                // The chunk index serves as the record key. CreateRow builds the row that
                // CreateDocument turns into text.
                VectorDocument document = CreateDocument(prompt, datasource, sourceKey, record.Index.ToString(), TextDatasourceReader.CreateRow(record), fields);
                // The hash signature is stored where file sources keep their version string,
                // matching the value passed to HasCurrentSource and UpsertSourceMetadata.
                document.SourceModifiedUtc = signature;
                document.SourceFileSize = textSize;
                pendingDocuments.Add(document);

                if (pendingDocuments.Count >= EmbeddingBatchSize)
                {
                    (int indexed, int failed) = await IndexDocumentsBatchAsync(prompt, datasource, pendingDocuments, embeddingModel, cancellationToken);
                    indexedRowCount += indexed;
                    failedRowCount += failed;
                    pendingDocuments.Clear();
                }
            }

            // Flushes the last partial batch, for example the 44 chunks left over from 300.
            if (pendingDocuments.Count > 0)
            {
                (int indexed, int failed) = await IndexDocumentsBatchAsync(prompt, datasource, pendingDocuments, embeddingModel, cancellationToken);
                indexedRowCount += indexed;
                failedRowCount += failed;
            }

            // Checked again before metadata is written, so a datasource changed during the last
            // batch is not recorded as current.
            ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
            _vectorDatabase.UpsertSourceMetadata(prompt.Id, datasource.Id, sourceKey, embeddingModel.Id, signature, textSize, totalRowCount, indexedRowCount);
            _logService.Log(prompt, $"Text datasource sync completed. Name={datasource.Name}; total={totalRowCount}; success={indexedRowCount}; failed={failedRowCount}.");
        }

        /// <summary>
        /// Shared by CSV, Excel and JSON. For each existing file, the version combines the last
        /// write time with a hash of the settings. A file whose version and size match the stored
        /// metadata is skipped. A changed file is deleted from the index, read in full, embedded in
        /// batches and recorded with fresh metadata. Afterwards, indexed sources that are no longer
        /// in the file list are removed.
        /// </summary>
        private async Task SyncFileDatasourceAsync(PromptInfo prompt, PromptDataSourceInfo datasource, EmbeddingModelInfo embeddingModel, IEnumerable<string> files, Func<string, IEnumerable<VectorDocument>> readDocuments, CancellationToken cancellationToken)
        {
            var currentSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A file listed but missing by now is dropped here. Because it never enters
            // currentSources, its vectors are removed by the cleanup loop below.
            foreach (string file in files.Where(File.Exists))
            {
                cancellationToken.ThrowIfCancellationRequested();
                ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
                var fileInfo = new FileInfo(file);
                // The full path is the source key. The set compares paths ignoring case, as the
                // cleanup loop relies on.
                string sourceKey = fileInfo.FullName;
                string sourceModifiedUtc = fileInfo.LastWriteTimeUtc.ToString("O");
                // The result is the round-trip write time, a '|', and 64 hex digits. Touching the
                // file or editing any hashed datasource setting therefore changes it.
                string sourceVersion = ComputeDatasourceSourceSignature(datasource, sourceModifiedUtc);
                long fileSize = fileInfo.Length;
                // Added before the currency check, so unchanged files still count as present and
                // survive the cleanup loop.
                currentSources.Add(sourceKey);

                if (_vectorDatabase.HasCurrentSource(prompt.Id, datasource.Id, sourceKey, embeddingModel.Id, sourceVersion, fileSize))
                {
                    continue;
                }

                _logService.Log(prompt, $"Datasource changed. Type={datasource.Type}; name={datasource.Name}; source={sourceKey}; modified={sourceModifiedUtc}; size={fileSize} bytes.");
                // Old vectors for this file are dropped before re-reading, so rows removed from
                // the file do not stay in the index.
                _vectorDatabase.DeleteSource(prompt.Id, datasource.Id, sourceKey);
                int totalRowCount = 0;
                int indexedRowCount = 0;
                int failedRowCount = 0;
                var pendingDocuments = new List<VectorDocument>(EmbeddingBatchSize);
                // ToList runs the entire read, filter and aggregation before the first embedding
                // call. The check that follows covers edits made during a long read.
                List<VectorDocument> documents = readDocuments(file).ToList();
                ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);

                foreach (VectorDocument document in documents)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
                    totalRowCount++;
                    // Every document of the file carries the same version and size.
                    document.SourceModifiedUtc = sourceVersion;
                    document.SourceFileSize = fileSize;
                    pendingDocuments.Add(document);

                    if (pendingDocuments.Count >= EmbeddingBatchSize)
                    {
                        (int indexed, int failed) = await IndexDocumentsBatchAsync(prompt, datasource, pendingDocuments, embeddingModel, cancellationToken);
                        indexedRowCount += indexed;
                        failedRowCount += failed;
                        pendingDocuments.Clear();
                    }
                }

                if (pendingDocuments.Count > 0)
                {
                    (int indexed, int failed) = await IndexDocumentsBatchAsync(prompt, datasource, pendingDocuments, embeddingModel, cancellationToken);
                    indexedRowCount += indexed;
                    failedRowCount += failed;
                }

                ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
                // totalRowCount counts documents after filtering and aggregation, not raw rows in
                // the file.
                _vectorDatabase.UpsertSourceMetadata(prompt.Id, datasource.Id, sourceKey, embeddingModel.Id, sourceVersion, fileSize, totalRowCount, indexedRowCount);
                _logService.Log(prompt, $"Datasource sync completed. Type={datasource.Type}; name={datasource.Name}; source={sourceKey}; total={totalRowCount}; success={indexedRowCount}; failed=" + failedRowCount + ".");
            }

            // Removes sources for deleted files or files no longer selected, for example after a
            // change to the filename filter. Reached only when every file above completed without
            // throwing.
            foreach (string source in _vectorDatabase.GetSourceKeys(prompt.Id, datasource.Id).Where(source => !currentSources.Contains(source)))
            {
                _vectorDatabase.DeleteSource(prompt.Id, datasource.Id, source);
                _logService.Log(prompt, $"Datasource source removed from vector index. Type={datasource.Type}; name={datasource.Name}; source={source}.");
            }
        }

        /// <summary>
        /// Returns silently when the connection string, database or collection is blank. Without a
        /// ModifierKey, each pass deletes the datasource's vectors and embeds every matching
        /// document again. With a key, each record's stored version is compared, only changed
        /// records are re-embedded, and records no longer returned are deleted.
        /// </summary>
        private async Task SyncMongoDbAsync(PromptInfo prompt, PromptDataSourceInfo datasource, MongoDbDatasourceInfo info, EmbeddingModelInfo embeddingModel, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(info.ConnectionString) || string.IsNullOrWhiteSpace(info.DatabaseName) || string.IsNullOrWhiteSpace(info.CollectionName))
            {
                return;
            }

            // One source per collection, keyed "database.collection".
            string sourceKey = info.DatabaseName + "." + info.CollectionName;
            bool hasModifierKey = !string.IsNullOrWhiteSpace(info.ModifierKey);
            if (!hasModifierKey)
            {
                _logService.Log(prompt, $"MongoDB datasource sync started with full rebuild. Name={datasource.Name}; source={sourceKey}.");
                // This deletion comes before the placeholder check below, so a full-rebuild
                // datasource whose filter needs runtime values ends the pass with no vectors.
                _vectorDatabase.DeleteDatasource(prompt.Id, datasource.Id);
            }

            var currentRecordKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long totalCount = 0;
            long indexedCount = 0;
            long skippedCount = 0;
            long failedCount = 0;
            // A new client is built on each pass from the connection string after credential
            // substitution.
            var client = new MongoClient(ResolveMongoConnectionString(info));
            IMongoCollection<BsonDocument> collection = client.GetDatabase(info.DatabaseName).GetCollection<BsonDocument>(info.CollectionName);
            // The settings hash is appended to every record's version, so editing the datasource
            // settings makes every record look changed.
            string datasourceSignature = ComputeDatasourceSettingsSignature(datasource);
            string filterQuery = _templateService.Replace(info.FilterQuery, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            // Placeholders are detected with the MongoDB query service rather than the row filter
            // service used by the file paths.
            if (_mongoQueryService.ContainsRuntimePlaceholders(filterQuery))
            {
                _logService.Log(prompt, $"MongoDB datasource vector sync skipped. Name={datasource.Name}; source={sourceKey}; reason=filter query contains runtime parameters.");
                return;
            }

            ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
            ReportProgress(prompt, datasource, sourceKey, "Counting records", 0, null, 0, 0, 0);
            // The count is only for progress. It is null when counting fails, and events then
            // carry no total.
            long? expectedCount = await TryCountMongoDocumentsAsync(collection, filterQuery, cancellationToken);
            ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);

            // Aggregation needs all rows at once, so that path reads the whole collection and
            // rebuilds the datasource itself.
            if (ShouldAggregate(info.Aggregation))
            {
                await SyncMongoDbAggregatedAsync(prompt, datasource, info, embeddingModel, collection, sourceKey, filterQuery, expectedCount, cancellationToken);
                return;
            }

            ReportProgress(prompt, datasource, sourceKey, "Indexing records", 0, expectedCount, 0, 0, 0);
            // MinValue makes the first time-based check pass at once. The first row also reports
            // because of its count.
            DateTime lastProgressUtc = DateTime.MinValue;
            var pendingDocuments = new List<VectorDocument>(EmbeddingBatchSize);
            await _mongoQueryService.ForEachDocumentAsync(
                collection,
                filterQuery,
                null,
                async (document, token) =>
                {
                    token.ThrowIfCancellationRequested();
                    ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
                    // A document without _id is skipped entirely and does not add to the total.
                    if (!document.TryGetValue("_id", out BsonValue idValue))
                    {
                        return;
                    }

                    totalCount++;
                    // The string form of _id is the record key. With a modifier key, a re-embedded
                    // record is matched against its old entry by this key.
                    string recordKey = idValue.ToString() ?? string.Empty;
                    // Keys are collected only in incremental mode. A full rebuild already emptied
                    // the index, so it needs no delete pass.
                    if (hasModifierKey)
                    {
                        currentRecordKeys.Add(recordKey);
                    }

                    // Without a modifier key this returns the current time, which differs on every
                    // pass. That is harmless because the currency check below runs only when a key
                    // is set.
                    string recordModifiedValue = GetMongoModifierValue(document, info.ModifierKey);
                    // For example, a modifier value "17" and settings hash H give the version
                    // "17|H".
                    string sourceModifiedUtc = CreateMongoSourceModifiedValue(recordModifiedValue, datasourceSignature);
                    // An unchanged record keeps its existing vector and counts as skipped.
                    if (hasModifierKey &&
                        _vectorDatabase.HasCurrentRecordDocument(prompt.Id, datasource.Id, sourceKey, recordKey, embeddingModel.Id, sourceModifiedUtc))
                    {
                        skippedCount++;
                        return;
                    }

                    if (hasModifierKey)
                    {
                        ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
                        // The stored entry for this record is removed before its new version is
                        // queued for embedding.
                        _vectorDatabase.DeleteRecord(prompt.Id, datasource.Id, sourceKey, recordKey);
                    }

                    VectorDocument vectorDocument = CreateMongoDocument(prompt, datasource, info, document, sourceKey, recordKey, sourceModifiedUtc);
                    pendingDocuments.Add(vectorDocument);
                    if (pendingDocuments.Count >= EmbeddingBatchSize)
                    {
                        (int indexed, int failed) = await IndexDocumentsBatchAsync(prompt, datasource, pendingDocuments, embeddingModel, token);
                        indexedCount += indexed;
                        failedCount += failed;
                        pendingDocuments.Clear();
                    }

                    if (ShouldReportProgress(totalCount, lastProgressUtc))
                    {
                        lastProgressUtc = DateTime.UtcNow;
                        ReportProgress(prompt, datasource, sourceKey, "Indexing records", totalCount, expectedCount, indexedCount, skippedCount, failedCount);
                    }
                },
                cancellationToken);

            // Flushes the documents left after the cursor ends.
            if (pendingDocuments.Count > 0)
            {
                (int indexed, int failed) = await IndexDocumentsBatchAsync(prompt, datasource, pendingDocuments, embeddingModel, cancellationToken);
                indexedCount += indexed;
                failedCount += failed;
            }

            long deletedCount = 0;
            // Deletes indexed records whose _id was not seen in this pass. Only documents that
            // match the filter reach currentRecordKeys, so a record that now fails the filter is
            // deleted too.
            if (hasModifierKey)
            {
                ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
                ReportProgress(prompt, datasource, sourceKey, "Deleting removed records", totalCount, expectedCount, indexedCount, skippedCount, failedCount);
                // GetRecordKeys and the HashSet are both read before any delete here, and keys are
                // compared ignoring case.
                foreach (string key in _vectorDatabase.GetRecordKeys(prompt.Id, datasource.Id, sourceKey).Where(key => !currentRecordKeys.Contains(key)))
                {
                    ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
                    _vectorDatabase.DeleteRecord(prompt.Id, datasource.Id, sourceKey, key);
                    deletedCount++;
                }
            }

            ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
            // When no documents were seen, the expected count, which may be null, is shown as the
            // total.
            long? finalTotal = totalCount > 0 ? totalCount : expectedCount;
            ReportProgress(prompt, datasource, sourceKey, "Completed", totalCount, finalTotal, indexedCount, skippedCount, failedCount, deletedCount, true);
            _logService.Log(prompt, $"MongoDB datasource sync completed. Name={datasource.Name}; source={sourceKey}; total={totalCount}; indexed={indexedCount}; skipped={skippedCount}; deleted={deletedCount}; failed={failedCount}.");
        }

        /// <summary>
        /// Rebuilds on every pass, because journeys span many records and there is no per-record
        /// version. It deletes the datasource, loads every matching document into memory, groups
        /// them with ApplyAggregation, and embeds one document per group under a single sync
        /// timestamp.
        /// </summary>
        private async Task SyncMongoDbAggregatedAsync(PromptInfo prompt, PromptDataSourceInfo datasource, MongoDbDatasourceInfo info, EmbeddingModelInfo embeddingModel, IMongoCollection<BsonDocument> collection, string sourceKey, string filterQuery, long? expectedRawCount, CancellationToken cancellationToken)
        {
            ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
            _logService.Log(prompt, $"MongoDB datasource aggregation sync started. Name={datasource.Name}; source={sourceKey}; groupBy={info.Aggregation.GroupByField}.");
            _vectorDatabase.DeleteDatasource(prompt.Id, datasource.Id);

            var rawDocuments = new List<VectorDocument>();
            long rawCount = 0;
            ReportProgress(prompt, datasource, sourceKey, "Reading records", 0, expectedRawCount, 0, 0, 0);
            DateTime lastReadProgressUtc = DateTime.MinValue;
            await _mongoQueryService.ForEachDocumentAsync(
                collection,
                filterQuery,
                null,
                (document, token) =>
                {
                    token.ThrowIfCancellationRequested();
                    ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
                    // A document without _id gets a random 32-digit hex key, so it still joins its
                    // group. Each pass gives it a different key.
                    string recordKey = document.TryGetValue("_id", out BsonValue idValue)
                        ? idValue.ToString() ?? Guid.NewGuid().ToString("N")
                        : Guid.NewGuid().ToString("N");
                    string modifiedValue = GetMongoModifierValue(document, info.ModifierKey);
                    // These raw documents are never embedded. Only their rows feed the journey
                    // documents that ApplyAggregation builds.
                    rawDocuments.Add(CreateMongoDocument(prompt, datasource, info, document, sourceKey, recordKey, modifiedValue));
                    rawCount++;
                    if (ShouldReportProgress(rawCount, lastReadProgressUtc))
                    {
                        lastReadProgressUtc = DateTime.UtcNow;
                        ReportProgress(prompt, datasource, sourceKey, "Reading records", rawCount, expectedRawCount, 0, 0, 0);
                    }

                    // The callback does no asynchronous work, so it returns a completed task.
                    return Task.CompletedTask;
                },
                cancellationToken);

            ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
            List<VectorDocument> documents = ApplyAggregation(prompt, datasource, sourceKey, rawDocuments, info.Aggregation).ToList();
            // One timestamp is used for every journey of this pass. It is stored as the version
            // and in the metadata.
            string syncTime = DateTimeOffset.UtcNow.ToString("O");
            long indexedCount = 0;
            long failedCount = 0;
            long processedCount = 0;
            DateTime lastIndexProgressUtc = DateTime.MinValue;
            var pendingDocuments = new List<VectorDocument>(EmbeddingBatchSize);
            ReportProgress(prompt, datasource, sourceKey, "Indexing aggregated records", 0, documents.Count, 0, 0, 0);

            foreach (VectorDocument document in documents)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
                processedCount++;
                document.SourceModifiedUtc = syncTime;
                // No file is involved, so the size is 0 both here and in the metadata.
                document.SourceFileSize = 0;
                pendingDocuments.Add(document);

                if (pendingDocuments.Count >= EmbeddingBatchSize)
                {
                    (int indexed, int failed) = await IndexDocumentsBatchAsync(prompt, datasource, pendingDocuments, embeddingModel, cancellationToken);
                    indexedCount += indexed;
                    failedCount += failed;
                    pendingDocuments.Clear();
                }

                if (ShouldReportProgress(processedCount, lastIndexProgressUtc))
                {
                    lastIndexProgressUtc = DateTime.UtcNow;
                    ReportProgress(prompt, datasource, sourceKey, "Indexing aggregated records", processedCount, documents.Count, indexedCount, 0, failedCount);
                }
            }

            if (pendingDocuments.Count > 0)
            {
                (int indexed, int failed) = await IndexDocumentsBatchAsync(prompt, datasource, pendingDocuments, embeddingModel, cancellationToken);
                indexedCount += indexed;
                failedCount += failed;
            }

            ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
            // The indexed count is capped at int.MaxValue because the metadata takes an int. The
            // journey count is stored as the total.
            _vectorDatabase.UpsertSourceMetadata(prompt.Id, datasource.Id, sourceKey, embeddingModel.Id, syncTime, 0, documents.Count, (int)Math.Min(indexedCount, int.MaxValue));
            ReportProgress(prompt, datasource, sourceKey, "Completed", documents.Count, documents.Count, indexedCount, 0, failedCount, 0, true);
            _logService.Log(prompt, $"MongoDB datasource aggregation sync completed. Name={datasource.Name}; source={sourceKey}; raw={rawDocuments.Count}; journeys={documents.Count}; success={indexedCount}; failed={failedCount}.");
        }

        /// <summary>
        /// Sends the contents of all documents to the embedding client in one call and pairs the
        /// returned vectors with the documents by position. A null or empty vector counts as a
        /// failure, and so does each document past the end of the returned list. For example, 128
        /// documents with 120 vectors, 2 of them empty, give 118 indexed and 10 failed.
        /// </summary>
        private async Task<(int indexed, int failed)> IndexDocumentsBatchAsync(PromptInfo prompt, PromptDataSourceInfo datasource, IReadOnlyList<VectorDocument> documents, EmbeddingModelInfo embeddingModel, CancellationToken cancellationToken)
        {
            if (documents.Count == 0)
            {
                return (0, 0);
            }

            try
            {
                // Checked before and after the slow embedding call, so results computed for
                // changed settings are thrown away.
                ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
                EmbeddingBatchResult result = await _embeddingClient.CreateEmbeddingsWithErrorAsync(embeddingModel, documents.Select(document => document.Content).ToArray(), cancellationToken);
                ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
                // An error message is logged as a warning under the first document's names, but
                // whatever usable vectors came back are still indexed.
                if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                {
                    VectorDocument first = documents[0];
                    _logService.Log(prompt, $"Embedding batch warning. Datasource={first.DatasourceName}; source={first.SourceKey}; batch={documents.Count}; error={result.ErrorMessage}");
                }

                int failed = 0;
                var indexable = new List<(VectorDocument document, float[] embedding)>();
                int count = Math.Min(documents.Count, result.Embeddings.Count);
                for (int i = 0; i < count; i++)
                {
                    VectorDocument document = documents[i];
                    float[] embedding = result.Embeddings[i];
                    if (embedding == null || embedding.Length == 0)
                    {
                        failed++;
                        continue;
                    }

                    // Model id and vector length are stamped on each document just before it is
                    // stored.
                    document.EmbeddingModelId = embeddingModel.Id;
                    document.EmbeddingDimension = embedding.Length;
                    indexable.Add((document, embedding));
                }

                // Documents beyond the returned vector count are added to the failures.
                failed += documents.Count - count;

                ThrowIfDatasourceSyncNoLongerCurrent(prompt, datasource);
                // Called even when indexable is empty, for example when every vector came back
                // empty.
                _vectorDatabase.UpsertDocuments(indexable);
                return (indexable.Count, failed);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A cancellation that is not this sync's own is swallowed and the whole batch
                // counts as failed. A Stop is passed up, so a source whose last batch was cut
                // short gets no metadata and is rebuilt on the next pass.
                return (0, documents.Count);
            }
        }

        /// <summary>
        /// The exception is caught per datasource in SyncPromptAsync, which reports "Stopped" and
        /// may delete the index.
        /// </summary>
        private void ThrowIfDatasourceSyncNoLongerCurrent(PromptInfo prompt, PromptDataSourceInfo datasource)
        {
            if (!IsDatasourceSyncCurrent(prompt, datasource))
            {
                throw new DatasourceSyncNoLongerCurrentException();
            }
        }

        /// <summary>
        /// Reads the live settings on every call. The sync is still current only when the prompt
        /// exists and is started, the datasource exists and is enabled, and Type, Source,
        /// EnableAutoSync, SyncIntervalMinutes and Settings are all unchanged; Settings is compared
        /// with a deep JSON comparison. Name and Description are not compared here, so a rename
        /// does not stop a running sync. It changes the settings signature instead, which forces a
        /// reindex on the next pass.
        /// </summary>
        private static bool IsDatasourceSyncCurrent(PromptInfo prompt, PromptDataSourceInfo datasource)
        {
            PromptInfo? currentPrompt = PromptSetting.Instance.FindPromptById(prompt.Id);
            if (currentPrompt == null || !currentPrompt.IsStarted)
            {
                return false;
            }

            PromptDataSourceInfo? currentDatasource = currentPrompt.DataSources.FirstOrDefault(item => string.Equals(item.Id, datasource.Id, StringComparison.OrdinalIgnoreCase));
            if (currentDatasource == null || !currentDatasource.IsEnabled)
            {
                return false;
            }

            return string.Equals(currentDatasource.Type, datasource.Type, StringComparison.OrdinalIgnoreCase)
                && string.Equals(currentDatasource.Source, datasource.Source, StringComparison.OrdinalIgnoreCase)
                && currentDatasource.EnableAutoSync == datasource.EnableAutoSync
                && string.Equals(currentDatasource.SyncIntervalMinutes, datasource.SyncIntervalMinutes, StringComparison.OrdinalIgnoreCase)
                && JToken.DeepEquals(currentDatasource.Settings, datasource.Settings);
        }

        /// <summary>
        /// Deletes the datasource's vectors only when its id is gone from the live prompt. That
        /// also covers a deleted prompt, because the null-conditional result then does not equal
        /// true.
        /// </summary>
        private void CleanupDeletedDatasourceIndex(PromptInfo prompt, PromptDataSourceInfo datasource)
        {
            PromptInfo? currentPrompt = PromptSetting.Instance.FindPromptById(prompt.Id);
            bool datasourceStillExists = currentPrompt?.DataSources.Any(item => string.Equals(item.Id, datasource.Id, StringComparison.OrdinalIgnoreCase)) == true;
            if (datasourceStillExists)
            {
                return;
            }

            _vectorDatabase.DeleteDatasource(prompt.Id, datasource.Id);
        }

        /// <summary>
        /// Turns any counting error into null so progress can go on without a total. Cancellation
        /// is still passed up.
        /// </summary>
        private async Task<long?> TryCountMongoDocumentsAsync(IMongoCollection<BsonDocument> collection, string filterQuery, CancellationToken cancellationToken)
        {
            try
            {
                return await _mongoQueryService.CountDocumentsAsync(collection, filterQuery, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reports on the first row, on every 1000th row, and whenever two seconds have passed
        /// since the last report. For example, row 1 and row 1000 always report, while row 1500
        /// reports only after two seconds. A count of 0 also reports.
        /// </summary>
        private static bool ShouldReportProgress(long processedCount, DateTime lastProgressUtc)
        {
            if (processedCount <= 1 || processedCount % ProgressReportRowInterval == 0)
            {
                return true;
            }

            return DateTime.UtcNow - lastProgressUtc >= TimeSpan.FromSeconds(2);
        }

        /// <summary>
        /// Trailing parameters default to no deletions, not completed and no error. Only the
        /// end-of-sync and error calls set isCompleted.
        /// </summary>
        private void ReportProgress(PromptInfo prompt, PromptDataSourceInfo datasource, string sourceKey, string stage, long processedCount, long? totalCount, long indexedCount, long skippedCount, long failedCount, long deletedCount = 0, bool isCompleted = false, string errorMessage = "")
        {
            ProgressChanged?.Invoke(
                this,
                new DatasourceVectorSyncProgressEventArgs(
                    prompt.Id,
                    datasource.Id,
                    datasource.Type,
                    datasource.Name,
                    sourceKey,
                    stage,
                    processedCount,
                    totalCount,
                    indexedCount,
                    skippedCount,
                    failedCount,
                    deletedCount,
                    isCompleted,
                    errorMessage));
        }

        /// <summary>
        /// Materializes the documents and returns them unchanged when aggregation is off. Otherwise
        /// it groups rows by the group field ignoring case, drops groups with a blank key, sorts
        /// each group by sort key and keeps the first N rows, and builds one journey document per
        /// group. For example, group values A, A, B, blank, B with a maximum of 1 give two
        /// journeys, each holding its earliest row.
        /// </summary>
        private static IEnumerable<VectorDocument> ApplyAggregation(PromptInfo prompt, PromptDataSourceInfo datasource, string sourceKey, IEnumerable<VectorDocument> documents, DatasourceAggregationInfo aggregation)
        {
            List<VectorDocument> rawDocuments = documents.ToList();
            if (!ShouldAggregate(aggregation))
            {
                return rawDocuments;
            }

            // A maximum of zero or below is treated as 1, so every journey keeps at least one
            // interaction.
            int maxInteractions = Math.Max(1, aggregation.MaxInteractionsPerGroup);
            return rawDocuments
                .GroupBy(document => GetRowText(document.Row, aggregation.GroupByField), StringComparer.OrdinalIgnoreCase)
                .Where(group => !string.IsNullOrWhiteSpace(group.Key))
                .Select(group =>
                {
                    List<VectorDocument> interactions = group
                        .OrderBy(document => GetSortKey(document, aggregation.SortByField), StringComparer.OrdinalIgnoreCase)
                        .Take(maxInteractions)
                        .ToList();
                    string outcome = GetOutcomeValue(interactions, aggregation.OutcomeField, aggregation.OutcomeValue);
                    var aggregateRow = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["journey_group_key"] = group.Key,
                        ["interaction_count"] = interactions.Count,
                        ["outcome_field"] = aggregation.OutcomeField,
                        ["outcome_value"] = aggregation.OutcomeValue,
                        ["outcome"] = outcome,
                        ["interactions"] = interactions.Select(document => document.Row).ToList()
                    };

                    return new VectorDocument
                    {
                        PromptId = prompt.Id,
                        DatasourceId = datasource.Id,
                        DatasourceType = datasource.Type,
                        DatasourceName = datasource.Name,
                        SourceKey = sourceKey,
                        RecordKey = "journey:" + TrimRecordKey(group.Key),
                        Content = BuildJourneyDocumentText(datasource, aggregation, group.Key, outcome, interactions),
                        RowJson = JsonConvert.SerializeObject(aggregateRow),
                        Row = aggregateRow
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Aggregation needs the enable flag and a non-blank group field. A null setting means no
        /// aggregation.
        /// </summary>
        private static bool ShouldAggregate(DatasourceAggregationInfo? aggregation)
        {
            return aggregation != null &&
                   aggregation.EnableAggregation &&
                   !string.IsNullOrWhiteSpace(aggregation.GroupByField);
        }

        /// <summary>
        /// Builds the embedded text of a journey as "name: value" header lines, writing optional
        /// lines only when non-blank, followed by a timeline numbered from 1. Each timeline line
        /// shows the interaction's sort value, if any, and then its compact row text.
        /// </summary>
        private static string BuildJourneyDocumentText(PromptDataSourceInfo datasource, DatasourceAggregationInfo aggregation, string groupKey, string outcome, IReadOnlyList<VectorDocument> interactions)
        {
            var builder = new StringBuilder();
            builder.Append("datasource: ").AppendLine(datasource.Name);
            if (!string.IsNullOrWhiteSpace(datasource.Description))
            {
                builder.Append("description: ").AppendLine(datasource.Description);
            }

            builder.Append("customer_journey_key: ").AppendLine(groupKey);
            builder.Append("group_by_field: ").AppendLine(aggregation.GroupByField);
            if (!string.IsNullOrWhiteSpace(aggregation.SortByField))
            {
                builder.Append("sort_by_field: ").AppendLine(aggregation.SortByField);
            }

            if (!string.IsNullOrWhiteSpace(aggregation.OutcomeField))
            {
                builder.Append("outcome_field: ").AppendLine(aggregation.OutcomeField);
            }

            if (!string.IsNullOrWhiteSpace(aggregation.OutcomeValue))
            {
                builder.Append("outcome_value: ").AppendLine(aggregation.OutcomeValue);
            }

            if (!string.IsNullOrWhiteSpace(outcome))
            {
                builder.Append("outcome: ").AppendLine(outcome);
            }

            builder.Append("interaction_count: ").AppendLine(interactions.Count.ToString());
            builder.AppendLine("timeline:");
            for (int index = 0; index < interactions.Count; index++)
            {
                VectorDocument interaction = interactions[index];
                // With no sort field configured, the record key is shown instead, for example the
                // row index for file sources.
                string sortValue = string.IsNullOrWhiteSpace(aggregation.SortByField)
                    ? interaction.RecordKey
                    : GetRowText(interaction.Row, aggregation.SortByField);
                builder.Append(index + 1).Append(". ");
                if (!string.IsNullOrWhiteSpace(sortValue))
                {
                    builder.Append(sortValue).Append(" | ");
                }

                builder.AppendLine(BuildCompactRowText(interaction.Row));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Joins non-blank values as "key=value" with "; ", each value cut to 300 characters. For
        /// example, a=x, b="", c=y becomes "a=x; c=y".
        /// </summary>
        private static string BuildCompactRowText(Dictionary<string, object?> row)
        {
            return string.Join("; ", row
                .Where(item => item.Value != null && !string.IsNullOrWhiteSpace(item.Value.ToString()))
                .Select(item => item.Key + "=" + TrimValue(item.Value?.ToString() ?? string.Empty)));
        }

        /// <summary>
        /// Without a sort field, the record key is used. A value that parses as a date under the
        /// current culture becomes UTC "yyyyMMddHHmmssfffffff". A value that parses as a number is
        /// padded to 20 integer digits, so 9 gives "…0009", which sorts before "…0010". Anything
        /// else sorts as the plain text.
        /// </summary>
        private static string GetSortKey(VectorDocument document, string fieldName)
        {
            string value = string.IsNullOrWhiteSpace(fieldName) ? document.RecordKey : GetRowText(document.Row, fieldName);
            if (DateTimeOffset.TryParse(value, out DateTimeOffset dateTime))
            {
                return dateTime.UtcDateTime.ToString("yyyyMMddHHmmssfffffff");
            }

            if (decimal.TryParse(value, out decimal number))
            {
                return number.ToString("00000000000000000000.####################");
            }

            return value;
        }

        /// <summary>
        /// With no outcome field, the configured value is returned. Otherwise the interactions are
        /// scanned from last to first, so the latest non-blank value in sort order wins. When every
        /// value is blank, the configured value is returned.
        /// </summary>
        private static string GetOutcomeValue(IReadOnlyList<VectorDocument> documents, string fieldName, string configuredValue)
        {
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return configuredValue;
            }

            for (int index = documents.Count - 1; index >= 0; index--)
            {
                string value = GetRowText(documents[index].Row, fieldName);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return configuredValue;
        }

        /// <summary>
        /// A blank field name or a missing key gives an empty string. Whether the key match ignores
        /// case depends on the row dictionary's own comparer.
        /// </summary>
        private static string GetRowText(Dictionary<string, object?> row, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName) || !row.TryGetValue(fieldName, out object? value))
            {
                return string.Empty;
            }

            return value?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Trims the key and keeps at most its first 180 characters.
        /// </summary>
        private static string TrimRecordKey(string value)
        {
            string result = value.Trim();
            return result.Length > 180 ? result[..180] : result;
        }

        /// <summary>
        /// Hashes datasource name and description plus the text settings, serialized as JSON, into
        /// 64 uppercase hex digits. Any edit to the content, split mode or field name changes the
        /// result.
        /// </summary>
        private static string ComputeTextSignature(PromptDataSourceInfo datasource, TextDatasourceInfo info)
        {
            string payload = JsonConvert.SerializeObject(new
            {
                DatasourceName = datasource.Name,
                DatasourceDescription = datasource.Description,
                info.Description,
                info.Content,
                info.SplitMode,
                info.FieldName
            });
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
        }

        /// <summary>
        /// Joins the file's write time and the settings hash with '|', as stored in
        /// SourceModifiedUtc.
        /// </summary>
        private static string ComputeDatasourceSourceSignature(PromptDataSourceInfo datasource, string sourceModifiedUtc)
        {
            return sourceModifiedUtc + "|" + ComputeDatasourceSettingsSignature(datasource);
        }

        /// <summary>
        /// Builds a MongoDB record version in the same value|hash shape as the file version.
        /// </summary>
        private static string CreateMongoSourceModifiedValue(string recordModifiedValue, string datasourceSignature)
        {
            return recordModifiedValue + "|" + datasourceSignature;
        }

        /// <summary>
        /// Hashes Type, Name, Description and the full Settings JSON. Any change, such as a field
        /// description or the filter, changes this hash and makes every source or record of the
        /// datasource look changed.
        /// </summary>
        private static string ComputeDatasourceSettingsSignature(PromptDataSourceInfo datasource)
        {
            string payload = JsonConvert.SerializeObject(new
            {
                datasource.Type,
                datasource.Name,
                datasource.Description,
                datasource.Settings
            }, Formatting.None);
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
        }

        /// <summary>
        /// Lazy reader with two modes. With the "Full" or "Byte size" delimiter, each raw line
        /// becomes a row with a single content value and no header or range handling. Otherwise Sep
        /// parses the file, and the i-th selected field takes column i of each row. Filtered rows
        /// still advance the row index, so record keys stay tied to row positions.
        /// </summary>
        private IEnumerable<VectorDocument> ReadCsvDocuments(PromptInfo prompt, PromptDataSourceInfo datasource, CsvDatasourceInfo info, string file, string filterQuery)
        {
            List<FieldRuntimeContext> fields = CreateCsvFields(info);
            Sep sep = GetSep(info.Delimiter);

            if (string.Equals(info.Delimiter, "Full", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(info.Delimiter, "Byte size", StringComparison.OrdinalIgnoreCase))
            {
                // The rows hold only "content", so the text is built from that field alone; a
                // selected "content" field keeps its description.
                List<FieldRuntimeContext> contentFields = new() { fields.FirstOrDefault(field => string.Equals(field.Name, "content", StringComparison.OrdinalIgnoreCase)) ?? new FieldRuntimeContext { Name = "content" } };
                int fullRowIndex = 0;
                // The index counts every line, including lines that fail the filter.
                foreach (string line in File.ReadLines(file, GetCsvEncoding(info)))
                {
                    var row = new Dictionary<string, object?>
                    {
                        ["content"] = TrimValue(line)
                    };

                    if (!_rowFilterService.Matches(row, filterQuery))
                    {
                        fullRowIndex++;
                        continue;
                    }

                    yield return CreateDocument(prompt, datasource, file, fullRowIndex.ToString(), row, contentFields);
                    fullRowIndex++;
                }

                yield break;
            }

            // A byte-order mark in the file overrides the configured encoding.
            using var reader = new StreamReader(file, GetCsvEncoding(info), detectEncodingFromByteOrderMarks: true);
            using SepReader csvReader = sep.Reader(options => options with
            {
                HasHeader = !info.NoHeader,
                Unescape = true,
                Trim = SepTrim.All,
                DisableColCountCheck = true
            }).From(reader);

            int rowIndex = 0;
            foreach (SepReader.Row row in csvReader)
            {
                // The index is zero-based over data rows after the header, and both bounds are
                // inclusive. For example, from 2 to 4 keeps rows 2, 3 and 4.
                if (!IsRowInRange(rowIndex, info.StartRowIndexFrom, info.StartRowIndexTo))
                {
                    rowIndex++;
                    continue;
                }

                var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < fields.Count; i++)
                {
                    FieldRuntimeContext field = fields[i];
                    // Missing columns in a short row read as empty and then fall back to the
                    // field's default.
                    string value = i < row.ColCount ? row[i].ToString() : string.Empty;
                    // Blank values take DefaultValue. Other values are trimmed and capped at 300
                    // characters.
                    values[field.Name] = string.IsNullOrWhiteSpace(value) ? field.DefaultValue : TrimValue(value);
                }

                if (!_rowFilterService.Matches(values, filterQuery))
                {
                    rowIndex++;
                    continue;
                }

                yield return CreateDocument(prompt, datasource, file, rowIndex.ToString(), values, fields);
                rowIndex++;
            }
        }

        /// <summary>
        /// Reads every sheet, or only the sheet whose name matches SheetName ignoring case. The
        /// file is opened with ReadWrite sharing, so a workbook held open elsewhere can still be
        /// read. The i-th selected field takes the cell in column i.
        /// </summary>
        private IEnumerable<VectorDocument> ReadExcelDocuments(PromptInfo prompt, PromptDataSourceInfo datasource, ExcelDatasourceInfo info, string file, string filterQuery)
        {
            // ExcelDataReader relies on code-page encodings, which on .NET Core become available
            // only after the provider is registered.
            EnsureEncodingProvider();
            List<FieldRuntimeContext> fields = CreateExcelFields(info);
            using var stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream, new ExcelDataReader.ExcelReaderConfiguration
            {
                FallbackEncoding = GetExcelEncoding(info)
            });

            do
            {
                if (!string.IsNullOrWhiteSpace(info.SheetName) &&
                    !string.Equals(reader.Name, info.SheetName, StringComparison.OrdinalIgnoreCase))
                {
                    // In a do-while loop, continue jumps to the NextResult condition, so the
                    // reader moves on to the next sheet.
                    continue;
                }

                int rowIndex = 0;
                // The header row is consumed and rowIndex becomes 1, so record keys are row
                // positions in the sheet. The range check subtracts 1, making the first data row
                // index 0 with key "1".
                if (!info.NoHeader && reader.Read())
                {
                    rowIndex++;
                }

                while (reader.Read())
                {
                    if (!IsRowInRange(rowIndex - (info.NoHeader ? 0 : 1), info.StartRowIndexFrom, info.StartRowIndexTo))
                    {
                        rowIndex++;
                        continue;
                    }

                    var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < fields.Count; i++)
                    {
                        FieldRuntimeContext field = fields[i];
                        // GetValue returns typed cells, and ToString formats numbers and dates
                        // with the current culture.
                        string value = i < reader.FieldCount ? reader.GetValue(i)?.ToString() ?? string.Empty : string.Empty;
                        values[field.Name] = string.IsNullOrWhiteSpace(value) ? field.DefaultValue : TrimValue(value);
                    }

                    if (!_rowFilterService.Matches(values, filterQuery))
                    {
                        rowIndex++;
                        continue;
                    }

                    yield return CreateDocument(prompt, datasource, file, rowIndex.ToString(), values, fields);
                    rowIndex++;
                }
            }
            while (reader.NextResult());
        }

        /// <summary>
        /// JsonDatasourceReader handles the root path, the encoding and the record range. Each
        /// selected field is read with its default, and the record index becomes the key.
        /// </summary>
        private IEnumerable<VectorDocument> ReadJsonDocuments(PromptInfo prompt, PromptDataSourceInfo datasource, JsonDatasourceInfo info, string file, string filterQuery)
        {
            List<FieldRuntimeContext> fields = CreateJsonFields(info);
            List<JsonFieldSelection> fieldSelections = fields
                .Select(field => new JsonFieldSelection(field.Name, field.DefaultValue))
                .ToList();

            foreach (JsonRecord record in JsonDatasourceReader.ReadRecords(
                file,
                info.RootPath,
                JsonDatasourceReader.GetEncoding(info.Encoding),
                info.StartRecordIndexFrom,
                info.StartRecordIndexTo))
            {
                // Rows that fail the filter are skipped without affecting other keys, because the
                // key comes from the record index.
                Dictionary<string, object?> values = JsonDatasourceReader.CreateRow(record.Token, fieldSelections);

                if (!_rowFilterService.Matches(values, filterQuery))
                {
                    continue;
                }

                yield return CreateDocument(prompt, datasource, file, record.Index.ToString(), values, fields);
            }
        }

        /// <summary>
        /// Builds a row from the selected fields, reading dotted paths from the BSON document. A
        /// missing value or a BSON null takes the field's default. Other values use their BSON
        /// string form, trimmed and capped at 300 characters. The field list is rebuilt for each
        /// document.
        /// </summary>
        private VectorDocument CreateMongoDocument(PromptInfo prompt, PromptDataSourceInfo datasource, MongoDbDatasourceInfo info, BsonDocument document, string sourceKey, string recordKey, string sourceModifiedUtc)
        {
            List<FieldRuntimeContext> fields = info.Fields
                .Where(field => field.IsSelected)
                .Select(field => new FieldRuntimeContext
                {
                    Name = field.FieldName,
                    Description = field.Description,
                    DataType = field.DataType,
                    DefaultValue = field.DefaultValue
                })
                .ToList();

            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (FieldRuntimeContext field in fields)
            {
                BsonValue? value = GetBsonValue(document, field.Name);
                row[field.Name] = value == null || value.IsBsonNull ? field.DefaultValue : TrimValue(value.ToString() ?? string.Empty);
            }

            VectorDocument vectorDocument = CreateDocument(prompt, datasource, sourceKey, recordKey, row, fields);
            vectorDocument.SourceModifiedUtc = sourceModifiedUtc;
            // Size is 0 because a collection has no file size.
            vectorDocument.SourceFileSize = 0;
            return vectorDocument;
        }

        /// <summary>
        /// Serializes the row to JSON and builds the embedded text. The omit flag is read by
        /// parsing Settings again for each document.
        /// </summary>
        private static VectorDocument CreateDocument(PromptInfo prompt, PromptDataSourceInfo datasource, string sourceKey, string recordKey, Dictionary<string, object?> row, IReadOnlyList<FieldRuntimeContext> fields)
        {
            return new VectorDocument
            {
                PromptId = prompt.Id,
                DatasourceId = datasource.Id,
                DatasourceType = datasource.Type,
                DatasourceName = datasource.Name,
                SourceKey = sourceKey,
                RecordKey = recordKey,
                Content = BuildDocumentText(datasource, row, fields, GetOmitEmptyFieldsWithoutDescription(datasource)),
                RowJson = JsonConvert.SerializeObject(row),
                Row = row
            };
        }

        /// <summary>
        /// Writes "datasource:" and the optional "description:" line, then one "name (description):
        /// value" line for each field in order. For example, field city with description "Customer
        /// city" and value Paris gives "city (Customer city): Paris". When the flag is set, a field
        /// with no description and an empty value is left out.
        /// </summary>
        private static string BuildDocumentText(PromptDataSourceInfo datasource, Dictionary<string, object?> row, IReadOnlyList<FieldRuntimeContext> fields, bool omitEmptyFieldsWithoutDescription)
        {
            var builder = new StringBuilder();
            builder.Append("datasource: ").AppendLine(datasource.Name);
            if (!string.IsNullOrWhiteSpace(datasource.Description))
            {
                builder.Append("description: ").AppendLine(datasource.Description);
            }

            foreach (FieldRuntimeContext field in fields)
            {
                bool hasDescription = !string.IsNullOrWhiteSpace(field.Description);
                row.TryGetValue(field.Name, out object? value);
                if (omitEmptyFieldsWithoutDescription && !hasDescription && IsEmptyValue(value))
                {
                    continue;
                }

                builder.Append(field.Name);
                if (hasDescription)
                {
                    builder.Append(" (").Append(field.Description).Append(')');
                }

                builder.Append(": ");
                builder.AppendLine(value?.ToString() ?? string.Empty);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Defaults to true for unknown types or when Settings converts to null.
        /// </summary>
        private static bool GetOmitEmptyFieldsWithoutDescription(PromptDataSourceInfo datasource)
        {
            if (string.Equals(datasource.Type, "MongoDB", StringComparison.OrdinalIgnoreCase))
            {
                return datasource.Settings.ToObject<MongoDbDatasourceInfo>()?.OmitEmptyFieldsWithoutDescription ?? true;
            }

            if (string.Equals(datasource.Type, "CSV", StringComparison.OrdinalIgnoreCase))
            {
                return datasource.Settings.ToObject<CsvDatasourceInfo>()?.OmitEmptyFieldsWithoutDescription ?? true;
            }

            if (string.Equals(datasource.Type, "Excel", StringComparison.OrdinalIgnoreCase))
            {
                return datasource.Settings.ToObject<ExcelDatasourceInfo>()?.OmitEmptyFieldsWithoutDescription ?? true;
            }

            if (string.Equals(datasource.Type, "JSON", StringComparison.OrdinalIgnoreCase))
            {
                return datasource.Settings.ToObject<JsonDatasourceInfo>()?.OmitEmptyFieldsWithoutDescription ?? true;
            }

            return true;
        }

        /// <summary>
        /// Only null and blank strings count as empty. Non-string values never do.
        /// </summary>
        private static bool IsEmptyValue(object? value)
        {
            return value == null || value is string text && string.IsNullOrWhiteSpace(text);
        }

        /// <summary>
        /// Only selected fields are used, in their listed order, and that order decides which
        /// column each field reads.
        /// </summary>
        private static List<FieldRuntimeContext> CreateCsvFields(CsvDatasourceInfo info)
        {
            return info.Fields
                .Where(field => field.IsSelected)
                .Select(field => new FieldRuntimeContext
                {
                    Name = field.FieldName,
                    Description = field.Description,
                    DataType = field.DataType,
                    DefaultValue = field.DefaultValue
                })
                .ToList();
        }

        private static List<FieldRuntimeContext> CreateExcelFields(ExcelDatasourceInfo info)
        {
            return info.Fields
                .Where(field => field.IsSelected)
                .Select(field => new FieldRuntimeContext
                {
                    Name = field.FieldName,
                    Description = field.Description,
                    DataType = field.DataType,
                    DefaultValue = field.DefaultValue
                })
                .ToList();
        }

        private static List<FieldRuntimeContext> CreateJsonFields(JsonDatasourceInfo info)
        {
            return info.Fields
                .Where(field => field.IsSelected)
                .Select(field => new FieldRuntimeContext
                {
                    Name = field.FieldName,
                    Description = field.Description,
                    DataType = field.DataType,
                    DefaultValue = field.DefaultValue
                })
                .ToList();
        }

        /// <summary>
        /// In single-file mode, the configured file is returned only if it exists. Folder mode
        /// accepts .csv and .txt files.
        /// </summary>
        private static string[] GetCsvTargetFiles(CsvDatasourceInfo info)
        {
            if (!info.FolderSync)
            {
                return File.Exists(info.FileLocation) ? [info.FileLocation] : Array.Empty<string>();
            }

            return GetFolderFiles(info.FolderPath, info.FolderLevel, info.FileLocation, info.MustHaveSameFilename, info.EnableFilterFilename ? info.FilterFilename : string.Empty,
                file =>
                {
                    string extension = Path.GetExtension(file);
                    return string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase);
                });
        }

        /// <summary>
        /// Like the CSV list, but accepts .xlsx, .xls and .xlsm files.
        /// </summary>
        private static string[] GetExcelTargetFiles(ExcelDatasourceInfo info)
        {
            if (!info.FolderSync)
            {
                return File.Exists(info.FileLocation) ? [info.FileLocation] : Array.Empty<string>();
            }

            return GetFolderFiles(info.FolderPath, info.FolderLevel, info.FileLocation, info.MustHaveSameFilename, info.EnableFilterFilename ? info.FilterFilename : string.Empty, IsExcelFile);
        }

        /// <summary>
        /// Like the CSV list, but uses the JSON reader's own file check.
        /// </summary>
        private static string[] GetJsonTargetFiles(JsonDatasourceInfo info)
        {
            if (!info.FolderSync)
            {
                return File.Exists(info.FileLocation) ? [info.FileLocation] : Array.Empty<string>();
            }

            return GetFolderFiles(info.FolderPath, info.FolderLevel, info.FileLocation, info.MustHaveSameFilename, info.EnableFilterFilename ? info.FilterFilename : string.Empty, JsonDatasourceReader.IsJsonFile);
        }

        /// <summary>
        /// The root is FolderPath or, when that is blank, an ancestor of the file location. Every
        /// pattern is searched recursively, and duplicates found by several patterns are dropped
        /// ignoring case. The extension filter applies, and the exact filename is enforced when
        /// required. The sorted result gives a stable processing order.
        /// </summary>
        private static string[] GetFolderFiles(string folderPath, int folderLevel, string fileLocation, bool mustHaveSameFilename, string filterPattern, Func<string, bool> extensionFilter)
        {
            string root = string.IsNullOrWhiteSpace(folderPath) ? GetFolderPath(fileLocation, folderLevel) : folderPath;
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                return Array.Empty<string>();
            }

            // The filter holds Directory.GetFiles wildcard patterns separated by ';', as in the
            // dialogs, and is applied before the extension check.
            string searchPattern = string.IsNullOrWhiteSpace(filterPattern) ? "*.*" : filterPattern;
            IEnumerable<string> files = searchPattern.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .SelectMany(pattern => Directory.GetFiles(root, pattern, SearchOption.AllDirectories))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(extensionFilter);

            if (mustHaveSameFilename)
            {
                string expectedFileName = Path.GetFileName(fileLocation);
                files = files.Where(file => string.Equals(Path.GetFileName(file), expectedFileName, StringComparison.OrdinalIgnoreCase));
            }

            return files.OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Level 1 is the file's own directory, and each further level climbs one parent. For
        /// example, C:\a\b\c.csv at level 3 gives C:\. The climb stops early at the drive root.
        /// </summary>
        private static string GetFolderPath(string fileLocation, int folderLevel)
        {
            string current = Path.GetDirectoryName(fileLocation) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(current))
            {
                return string.Empty;
            }

            // Levels of zero or below are treated as 1.
            int level = Math.Max(1, folderLevel);
            for (int i = 2; i <= level; i++)
            {
                DirectoryInfo? parent = Directory.GetParent(current);
                if (parent == null)
                {
                    break;
                }

                current = parent.FullName;
            }

            return current;
        }

        private static bool IsExcelFile(string file)
        {
            string extension = Path.GetExtension(file);
            return string.Equals(extension, ".xlsx", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".xls", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".xlsm", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both bounds are inclusive, and a negative bound means no limit on that side.
        /// </summary>
        private static bool IsRowInRange(int rowIndex, int from, int to)
        {
            return (from < 0 || rowIndex >= from) && (to < 0 || rowIndex <= to);
        }

        /// <summary>
        /// Any value not listed here, including the line-based modes, falls back to a comma.
        /// </summary>
        private static Sep GetSep(string delimiter)
        {
            return delimiter switch
            {
                "Tab" => Sep.New('\t'),
                ";" => Sep.New(';'),
                "|" => Sep.New('|'),
                _ => Sep.New(',')
            };
        }

        /// <summary>
        /// Maps the encoding setting to an Encoding, defaulting to UTF-8. The provider is
        /// registered first because "shift_jis" is a code-page encoding.
        /// </summary>
        private static Encoding GetCsvEncoding(CsvDatasourceInfo info)
        {
            EnsureEncodingProvider();

            return info.Encoding switch
            {
                "Shift-JIS" => Encoding.GetEncoding("shift_jis"),
                "UTF-16" => Encoding.Unicode,
                "ASCII" => Encoding.ASCII,
                _ => Encoding.UTF8
            };
        }

        private static Encoding GetExcelEncoding(ExcelDatasourceInfo info)
        {
            EnsureEncodingProvider();

            return info.Encoding switch
            {
                "Shift-JIS" => Encoding.GetEncoding("shift_jis"),
                "UTF-16" => Encoding.Unicode,
                "ASCII" => Encoding.ASCII,
                _ => Encoding.UTF8
            };
        }

        /// <summary>
        /// Registers code-page encodings so that Encoding.GetEncoding can return them.
        /// </summary>
        private static void EnsureEncodingProvider()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Trims whitespace and then the U+FEFF byte-order-mark character, which can remain at the
        /// start of a first value. The result is capped at 300 characters.
        /// </summary>
        private static string TrimValue(string value)
        {
            string result = value.Trim().Trim('\uFEFF');
            return result.Length > 300 ? result[..300] : result;
        }

        /// <summary>
        /// Replaces the [username] and [password] placeholders, ignoring case, with URI-escaped
        /// credentials so that characters such as '@' do not break the connection URI. For example,
        /// "p@ss" becomes "p%40ss".
        /// </summary>
        private static string ResolveMongoConnectionString(MongoDbDatasourceInfo info)
        {
            return info.ConnectionString
                .Replace("[username]", Uri.EscapeDataString(info.Username ?? string.Empty), StringComparison.OrdinalIgnoreCase)
                .Replace("[password]", Uri.EscapeDataString(info.Password ?? string.Empty), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A blank key gives the current UTC time, and a missing field gives an empty string.
        /// </summary>
        private static string GetMongoModifierValue(BsonDocument document, string modifierKey)
        {
            if (string.IsNullOrWhiteSpace(modifierKey))
            {
                return DateTimeOffset.UtcNow.ToString("O");
            }

            return GetBsonValue(document, modifierKey)?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Follows a dotted path through nested documents, so "address.city" reads
        /// document["address"]["city"]. Any step that is not a document returns null, which means
        /// arrays are not traversed. Empty segments are dropped, so "a..b" reads the same as "a.b".
        /// </summary>
        private static BsonValue? GetBsonValue(BsonDocument document, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return null;
            }

            BsonValue current = document;
            foreach (string part in fieldName.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!current.IsBsonDocument || !current.AsBsonDocument.TryGetValue(part, out current))
                {
                    return null;
                }
            }

            return current;
        }
    }
}
