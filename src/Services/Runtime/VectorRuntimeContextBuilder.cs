/*
 * Builds the per-datasource retrieval contexts for a prompt request by embedding a query taken
 * from the request and matching it against datasource rows. MongoDB datasources whose filter query
 * holds runtime placeholders are queried live: each document is embedded and scored by cosine
 * similarity, and the best rows are kept. The other datasources take their rows from the stored
 * vector index, grouped by datasource. Live contexts come first in the returned list, followed by
 * indexed ones. Whenever the vector store, the prompt's embedding model or the query embedding is
 * missing, the result is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.ViewModels;
using Newtonsoft.Json.Linq;

namespace ObdeNix.AIBridge.Services.Runtime
{
    /// <summary>
    /// Singleton that reads its collaborator services once, when the single instance is
    /// constructed.
    /// </summary>
    public sealed class VectorRuntimeContextBuilder
    {
        /// <summary>
        /// Created on the first read of Instance and reused for every later call.
        /// </summary>
        private static VectorRuntimeContextBuilder? _instance;
        /// <summary>
        /// Each collaborator is the shared instance of its service, so this builder keeps no
        /// per-request state in fields.
        /// </summary>
        private readonly EmbeddingClient _embeddingClient = EmbeddingClient.Instance;
        private readonly KeywordRetrievalService _keywordRetrievalService = KeywordRetrievalService.Instance;
        private readonly VectorDatabaseService _vectorDatabase = VectorDatabaseService.Instance;
        private readonly MongoDbRuntimeQueryService _mongoQueryService = MongoDbRuntimeQueryService.Instance;
        private readonly RuntimeTemplateService _templateService = RuntimeTemplateService.Instance;
        private readonly RuntimeRowFilterService _rowFilterService = RuntimeRowFilterService.Instance;
        private readonly PromptRuntimeLogService _logService = PromptRuntimeLogService.Instance;

        /// <summary>
        /// Private so that Instance is the only way to obtain the builder.
        /// </summary>
        private VectorRuntimeContextBuilder()
        {
        }

        public static VectorRuntimeContextBuilder Instance
        {
            get
            {
                _instance ??= new VectorRuntimeContextBuilder();
                return _instance;
            }
        }

        /// <summary>
        /// Validates the embedding setup and derives the retrieval query, then embeds it once. That
        /// one embedding drives both the live MongoDB scoring and the indexed vector search, and
        /// the two result sets are merged into one list.
        /// </summary>
        public async Task<IReadOnlyList<DatasourceRuntimeContext>> BuildAsync(PromptInfo prompt, RuntimeRequestData requestData, RetrievalRuntimeOptions retrievalOptions, CancellationToken cancellationToken)
        {
            // Without a usable vector store or a configured model name, no retrieval is attempted
            // at all, including live MongoDB queries.
            if (!_vectorDatabase.IsAvailable || string.IsNullOrWhiteSpace(prompt.EmbeddingModel))
            {
                return Array.Empty<DatasourceRuntimeContext>();
            }

            // Model ids are compared case-insensitively, so a prompt naming "Text-Emb" matches a
            // configured model with id "text-emb".
            var embeddingModel = EmbeddingModelSetting.Instance.Setting.EmbeddingModels.FirstOrDefault(model =>
                string.Equals(model.Id, prompt.EmbeddingModel, StringComparison.OrdinalIgnoreCase));
            if (embeddingModel is null)
            {
                return Array.Empty<DatasourceRuntimeContext>();
            }

            // A blank keyword query falls back to the full raw request body, so something is
            // always embedded.
            var query = _keywordRetrievalService.BuildQuery(requestData);
            if (string.IsNullOrWhiteSpace(query))
            {
                query = requestData.RawBody;
            }

            // The completion message is formatted from the elapsed milliseconds that the timer
            // passes to this callback.
            var embeddingTimer = new RuntimeStepTimer(
                message => _logService.Log(prompt, message),
                LocalizationService.Format("RuntimeQueryEmbeddingStarted", "Generating query embedding. RequestId={0}.", requestData.RequestId),
                elapsedMilliseconds => LocalizationService.Format(
                    "RuntimeQueryEmbeddingCompleted",
                    "Query embedding generated. RequestId={0}; Duration={1} ms.",
                    requestData.RequestId,
                    elapsedMilliseconds));
            // A null result stops the whole build, so live MongoDB contexts are not produced
            // either.
            var embedding = await _embeddingClient.CreateEmbeddingAsync(embeddingModel, query, cancellationToken);
            embeddingTimer.Complete();

            if (embedding is null)
            {
                return Array.Empty<DatasourceRuntimeContext>();
            }

            // Runs before the index search and reuses the already computed query embedding, so the
            // query is embedded only once per request.
            var contexts = await BuildRuntimeMongoContextsAsync(prompt, requestData, retrievalOptions, embeddingModel, query, embedding, cancellationToken);

            // The completion lambda captures this variable, not its value, so assigning the match
            // count before Complete lets the log report the real number of matches.
            var vectorMatchCount = 0;
            var searchTimer = new RuntimeStepTimer(
                message => _logService.Log(prompt, message),
                LocalizationService.Format("RuntimeVectorSearchStarted", "Searching the vector index. RequestId={0}.", requestData.RequestId),
                elapsedMilliseconds => LocalizationService.Format(
                    "RuntimeVectorSearchCompleted",
                    "Vector search completed. RequestId={0}; Duration={1} ms; Matches={2}.",
                    requestData.RequestId,
                    elapsedMilliseconds,
                    vectorMatchCount));
            // TopRows limits the matches across all of the prompt's datasources together, so one
            // datasource can receive fewer rows than TopRows.
            var matches = _vectorDatabase.Search(prompt.Id, embeddingModel.Id, embedding, retrievalOptions.TopRows);
            vectorMatchCount = matches.Count;
            searchTimer.Complete();
            // An empty result here means neither live MongoDB sources nor the index produced
            // anything for this request.
            if (matches.Count == 0 && contexts.Count == 0)
            {
                return Array.Empty<DatasourceRuntimeContext>();
            }

            // Live MongoDB contexts are copied in first, so they precede the indexed contexts in
            // the result.
            var allContexts = new List<DatasourceRuntimeContext>(contexts);
            // Each group of matches sharing a DatasourceId becomes exactly one context.
            foreach (var group in matches.GroupBy(document => document.DatasourceId))
            {
                // Matches whose datasource is no longer on the prompt, or is disabled, are
                // dropped.
                var datasource = prompt.DataSources.FirstOrDefault(item => item.Id == group.Key);
                if (datasource is null || !datasource.IsEnabled)
                {
                    continue;
                }

                // Indexed MongoDB rows are used only when auto sync is enabled and the filter has
                // no placeholders. Placeholder filters are handled by the live path, so a source
                // never yields both a live and an indexed context.
                if (string.Equals(datasource.Type, "MongoDB", StringComparison.OrdinalIgnoreCase))
                {
                    var info = datasource.Settings.ToObject<MongoDbDatasourceInfo>();
                    if (info is null || !info.EnableAutoSync || _mongoQueryService.ContainsRuntimePlaceholders(info.FilterQuery))
                    {
                        continue;
                    }
                }

                // Unlike MongoDB, settings that fail to deserialize do not exclude a CSV, Excel or
                // JSON source; only a filter containing runtime placeholders does.
                if (string.Equals(datasource.Type, "CSV", StringComparison.OrdinalIgnoreCase))
                {
                    var info = datasource.Settings.ToObject<CsvDatasourceInfo>();
                    if (info is not null && _rowFilterService.ContainsRuntimePlaceholders(info.FilterQuery))
                    {
                        continue;
                    }
                }

                if (string.Equals(datasource.Type, "Excel", StringComparison.OrdinalIgnoreCase))
                {
                    var info = datasource.Settings.ToObject<ExcelDatasourceInfo>();
                    if (info is not null && _rowFilterService.ContainsRuntimePlaceholders(info.FilterQuery))
                    {
                        continue;
                    }
                }

                if (string.Equals(datasource.Type, "JSON", StringComparison.OrdinalIgnoreCase))
                {
                    var info = datasource.Settings.ToObject<JsonDatasourceInfo>();
                    if (info is not null && _rowFilterService.ContainsRuntimePlaceholders(info.FilterQuery))
                    {
                        continue;
                    }
                }

                var documents = group.ToList();
                // A stored total of zero falls back to the indexed document count. For example,
                // total 0 with 120 indexed documents reports TotalRowCount 120.
                var candidateRows = _vectorDatabase.CountDocuments(prompt.Id, datasource.Id, embeddingModel.Id);
                var totalRows = _vectorDatabase.GetTotalRowCount(prompt.Id, datasource.Id, embeddingModel.Id);
                if (totalRows == 0)
                {
                    totalRows = candidateRows;
                }
                // SelectedRowCount and SampleRows come from this group's matches, which keep the
                // order in which the search returned them.
                var context = new DatasourceRuntimeContext
                {
                    Type = datasource.Type,
                    Name = datasource.Name,
                    Source = datasource.Source,
                    Description = datasource.Description,
                    RetrievalQuery = query,
                    CandidateRowCount = candidateRows,
                    TotalRowCount = totalRows,
                    SelectedRowCount = documents.Count,
                    OmitEmptyFieldsWithoutDescription = GetOmitEmptyFieldsWithoutDescription(datasource),
                    Fields = CreateFields(datasource),
                    SampleRows = documents.Select(document => document.Row).ToList(),
                };

                allContexts.Add(context);
            }

            return allContexts;
        }

        /// <summary>
        /// Handles only enabled MongoDB datasources whose filter contains runtime placeholders, one
        /// after another. Every processed source adds a context, even one that failed, so errors
        /// reach the caller on the context itself rather than as exceptions.
        /// </summary>
        private async Task<List<DatasourceRuntimeContext>> BuildRuntimeMongoContextsAsync(
            PromptInfo prompt,
            RuntimeRequestData requestData,
            RetrievalRuntimeOptions retrievalOptions,
            EmbeddingModelInfo embeddingModel,
            string retrievalQuery,
            float[] queryEmbedding,
            CancellationToken cancellationToken)
        {
            var contexts = new List<DatasourceRuntimeContext>();
            foreach (var datasource in prompt.DataSources.Where(item => item.IsEnabled && string.Equals(item.Type, "MongoDB", StringComparison.OrdinalIgnoreCase)))
            {
                var info = datasource.Settings.ToObject<MongoDbDatasourceInfo>();
                if (info is null || !_mongoQueryService.ContainsRuntimePlaceholders(info.FilterQuery))
                {
                    continue;
                }

                // Captured by the completion message, so the counts it reports are read after the
                // assignment below, not when the timer is created.
                DatasourceRuntimeContext? completedContext = null;
                var timer = new RuntimeStepTimer(
                    message => _logService.Log(prompt, message),
                    LocalizationService.Format("RuntimeDatasourceLoadingStarted", "Loading datasource. RequestId={0}; Name={1}; Type={2}.", requestData.RequestId, datasource.Name, datasource.Type),
                    elapsedMilliseconds => LocalizationService.Format(
                        "RuntimeDatasourceLoadingCompleted",
                        "Datasource loaded. RequestId={0}; Name={1}; Type={2}; Duration={3} ms; Candidates={4}; Selected={5}.",
                        requestData.RequestId,
                        datasource.Name,
                        datasource.Type,
                        elapsedMilliseconds,
                        completedContext?.CandidateRowCount ?? 0,
                        completedContext?.SelectedRowCount ?? 0));
                var context = await BuildRuntimeMongoContextAsync(prompt, datasource, info, requestData, retrievalOptions, embeddingModel, retrievalQuery, queryEmbedding, cancellationToken);
                completedContext = context;
                contexts.Add(context);
                // Any Error text, including a partial embedding failure that still left rows, is
                // logged through Fail rather than Complete.
                if (string.IsNullOrWhiteSpace(context.Error))
                {
                    timer.Complete();
                }
                else
                {
                    timer.Fail(elapsedMilliseconds => LocalizationService.Format(
                        "RuntimeDatasourceLoadingFailed",
                        "Datasource loading failed. RequestId={0}; Name={1}; Type={2}; Duration={3} ms; Error={4}.",
                        requestData.RequestId,
                        datasource.Name,
                        datasource.Type,
                        elapsedMilliseconds,
                        context.Error));
                }
            }

            return contexts;
        }

        /// <summary>
        /// Substitutes request parameters into the filter and checks the connection settings. It
        /// then streams the matching documents, embeds each one and keeps the TopRows highest
        /// cosine scores. Problems are reported in context.Error instead of being thrown.
        /// </summary>
        private async Task<DatasourceRuntimeContext> BuildRuntimeMongoContextAsync(
            PromptInfo prompt,
            PromptDataSourceInfo datasource,
            MongoDbDatasourceInfo info,
            RuntimeRequestData requestData,
            RetrievalRuntimeOptions retrievalOptions,
            EmbeddingModelInfo embeddingModel,
            string retrievalQuery,
            float[] queryEmbedding,
            CancellationToken cancellationToken)
        {
            // The MongoDB settings' own description wins when not blank, otherwise the datasource
            // description is used. The filter is stored after parameter substitution.
            var context = new DatasourceRuntimeContext
            {
                Type = datasource.Type,
                Name = datasource.Name,
                Source = datasource.Source,
                Description = string.IsNullOrWhiteSpace(info.Description) ? datasource.Description : info.Description,
                FilterQuery = _templateService.Replace(info.FilterQuery, requestData.Parameters),
                RetrievalQuery = retrievalQuery,
                OmitEmptyFieldsWithoutDescription = info.OmitEmptyFieldsWithoutDescription,
                Fields = CreateMongoFields(info),
            };

            // Placeholders still present after substitution mean the request lacked some
            // parameters, so no query is sent.
            if (_mongoQueryService.ContainsRuntimePlaceholders(context.FilterQuery))
            {
                context.Error = "MongoDB filter query contains API parameters that were not provided.";
                return context;
            }

            if (string.IsNullOrWhiteSpace(info.ConnectionString) || string.IsNullOrWhiteSpace(info.DatabaseName) || string.IsNullOrWhiteSpace(info.CollectionName))
            {
                context.Error = "MongoDB connection string, database name and collection name are required.";
                return context;
            }

            try
            {
                // A new client is created on every call, using the connection string with
                // credentials filled in.
                var client = new MongoClient(ResolveMongoConnectionString(info));
                var database = client.GetDatabase(info.DatabaseName);
                var collection = database.GetCollection<BsonDocument>(info.CollectionName);
                var topDocuments = new List<RankedRuntimeDocument>();
                var totalCount = 0;
                var failedEmbeddingCount = 0;
                // Aggregate results may not carry the configured field names, which enables the
                // fallback in TryCreateMongoCandidate.
                var isAggregateQuery = _mongoQueryService.IsAggregateQuery(context.FilterQuery);
                // The callback makes one embedding call per streamed document, so cost and latency
                // grow with the number of documents the filter returns.
                await _mongoQueryService.ForEachDocumentAsync(collection, context.FilterQuery, null, async (document, token) =>
                {
                    token.ThrowIfCancellationRequested();
                    // Counted before conversion, so it is 1-based and also serves as the sequence
                    // for keys of documents without an _id.
                    totalCount++;
                    if (!TryCreateMongoCandidate(document, context.Fields, totalCount, isAggregateQuery, out var recordKey, out var row, out var contentFields))
                    {
                        return;
                    }

                    // The embedded text is built from the same row and content fields that are
                    // later returned as sample rows.
                    var documentText = BuildDocumentText(datasource, context.Description, row, contentFields, info.OmitEmptyFieldsWithoutDescription);
                    var documentEmbedding = await _embeddingClient.CreateEmbeddingAsync(embeddingModel, documentText, token);
                    // A document that cannot be embedded is only counted and skipped; the
                    // remaining documents are still scored.
                    if (documentEmbedding is null)
                    {
                        failedEmbeddingCount++;
                        return;
                    }

                    var score = CosineSimilarity(queryEmbedding, documentEmbedding);
                    // Keeps topDocuments at most TopRows long, so memory stays bounded however
                    // many documents stream past.
                    AddTopDocument(topDocuments, new RankedRuntimeDocument(recordKey, row, score), retrievalOptions.TopRows);
                }, cancellationToken);

                // Both counts equal every document visited, including those whose embedding
                // failed.
                context.TotalRowCount = totalCount;
                context.CandidateRowCount = totalCount;
                // Ordered by descending score, so the closest document is the first sample row.
                context.SampleRows = topDocuments.OrderByDescending(item => item.Score).Select(item => item.Row).ToList();
                context.SelectedRowCount = context.SampleRows.Count;
                // Rows that were scored stay on the context; the error only records how many
                // documents were skipped.
                if (failedEmbeddingCount > 0)
                {
                    context.Error = $"Failed to create embedding for {failedEmbeddingCount} MongoDB document(s).";
                }

                return context;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                context.Error = ex.Message;
                return context;
            }
        }

        /// <summary>
        /// Produces the field list for an indexed context from the selected fields of CSV, Excel,
        /// JSON or MongoDB settings. Text sources always get one field, and unknown types get none.
        /// </summary>
        private static List<FieldRuntimeContext> CreateFields(PromptDataSourceInfo datasource)
        {
            if (string.Equals(datasource.Type, "MongoDB", StringComparison.OrdinalIgnoreCase))
            {
                var info = datasource.Settings.ToObject<MongoDbDatasourceInfo>();
                return info is null ? [] : CreateMongoFields(info);
            }

            if (string.Equals(datasource.Type, "CSV", StringComparison.OrdinalIgnoreCase))
            {
                var info = datasource.Settings.ToObject<CsvDatasourceInfo>();
                // Settings that fail to deserialize yield an empty list instead of null.
                return info?.Fields
                    .Where(field => field.IsSelected)
                    .Select(field => new FieldRuntimeContext
                    {
                        Name = field.FieldName,
                        Description = field.Description,
                        DataType = field.DataType,
                        DefaultValue = field.DefaultValue,
                    })
                    .ToList() ?? [];
            }

            if (string.Equals(datasource.Type, "Excel", StringComparison.OrdinalIgnoreCase))
            {
                var info = datasource.Settings.ToObject<ExcelDatasourceInfo>();
                return info?.Fields
                    .Where(field => field.IsSelected)
                    .Select(field => new FieldRuntimeContext
                    {
                        Name = field.FieldName,
                        Description = field.Description,
                        DataType = field.DataType,
                        DefaultValue = field.DefaultValue,
                    })
                    .ToList() ?? [];
            }

            if (string.Equals(datasource.Type, "JSON", StringComparison.OrdinalIgnoreCase))
            {
                var info = datasource.Settings.ToObject<JsonDatasourceInfo>();
                return info?.Fields
                    .Where(field => field.IsSelected)
                    .Select(field => new FieldRuntimeContext
                    {
                        Name = field.FieldName,
                        Description = field.Description,
                        DataType = field.DataType,
                        DefaultValue = field.DefaultValue,
                    })
                    .ToList() ?? [];
            }

            if (string.Equals(datasource.Type, "Text", StringComparison.OrdinalIgnoreCase))
            {
                var info = datasource.Settings.ToObject<TextDatasourceInfo>();
                // A missing or blank FieldName falls back to "content"; otherwise the trimmed name
                // is used.
                var fieldName = string.IsNullOrWhiteSpace(info?.FieldName) ? "content" : info.FieldName.Trim();

                return
                [
                    new FieldRuntimeContext
                    {
                        Name = fieldName,
                        Description = "Text content",
                        DataType = "Text",
                        DefaultValue = string.Empty,
                    },
                ];
            }

            return [];
        }

        /// <summary>
        /// Reads the flag for the datasource's type, defaulting to true when settings are missing
        /// or the type is not listed.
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
        /// Only fields marked IsSelected become runtime fields, keeping their name, description,
        /// data type and default.
        /// </summary>
        private static List<FieldRuntimeContext> CreateMongoFields(MongoDbDatasourceInfo info)
        {
            return info.Fields
                .Where(field => field.IsSelected)
                .Select(field => new FieldRuntimeContext
                {
                    Name = field.FieldName,
                    Description = field.Description,
                    DataType = field.DataType,
                    DefaultValue = field.DefaultValue,
                })
                .ToList();
        }

        /// <summary>
        /// Builds a case-insensitive row holding one entry per configured field. Missing or
        /// BSON-null values take the field's DefaultValue, and other values are stringified and
        /// trimmed. matchedFieldCount counts only fields that actually held a value.
        /// </summary>
        private static Dictionary<string, object?> CreateMongoRow(BsonDocument document, IReadOnlyList<FieldRuntimeContext> fields, out int matchedFieldCount)
        {
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            matchedFieldCount = 0;

            foreach (var field in fields)
            {
                var value = GetBsonValue(document, field.Name);
                if (value is not null && !value.IsBsonNull)
                {
                    matchedFieldCount++;
                }

                row[field.Name] = value is null || value.IsBsonNull
                    ? field.DefaultValue
                    : TrimValue(value.ToString() ?? string.Empty);
            }

            return row;
        }

        /// <summary>
        /// The record key is the _id text, or "row-{sequence}" when _id is absent or null, for
        /// example "row-7". Configured fields are used unless this is an aggregate result in which
        /// none of them matched; then every top-level element except _id becomes a field without a
        /// description.
        /// </summary>
        internal static bool TryCreateMongoCandidate(
            BsonDocument document,
            IReadOnlyList<FieldRuntimeContext> fields,
            int sequence,
            bool isAggregateResult,
            out string recordKey,
            out Dictionary<string, object?> row,
            out IReadOnlyList<FieldRuntimeContext> contentFields)
        {
            recordKey = document.TryGetValue("_id", out var id) && !id.IsBsonNull
                ? id.ToString() ?? string.Empty
                : $"row-{sequence}";
            row = CreateMongoRow(document, fields, out var matchedFieldCount);
            contentFields = fields;

            if (!isAggregateResult || matchedFieldCount > 0)
            {
                return true;
            }

            row = document.Elements
                .Where(element => !string.Equals(element.Name, "_id", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(
                    element => element.Name,
                    element => (object?)TrimValue(element.Value.ToString() ?? string.Empty),
                    StringComparer.OrdinalIgnoreCase);
            contentFields = row.Keys.Select(name => new FieldRuntimeContext { Name = name }).ToList();
            return true;
        }

        /// <summary>
        /// Formats one line per item, joined with newlines. For example, datasource "Orders" and
        /// field "status" described as "Order state" with value "Open" give the lines "datasource:
        /// Orders" and "status (Order state): Open".
        /// </summary>
        private static string BuildDocumentText(PromptDataSourceInfo datasource, string description, Dictionary<string, object?> row, IReadOnlyList<FieldRuntimeContext> fields, bool omitEmptyFieldsWithoutDescription)
        {
            var lines = new List<string>
            {
                "datasource: " + datasource.Name,
            };

            if (!string.IsNullOrWhiteSpace(description))
            {
                lines.Add("description: " + description);
            }

            foreach (var field in fields)
            {
                row.TryGetValue(field.Name, out var value);
                var hasDescription = !string.IsNullOrWhiteSpace(field.Description);
                // A field is left out only when omission is on, the field has no description and
                // its value is empty; described fields always appear, even when empty.
                if (omitEmptyFieldsWithoutDescription && !hasDescription && IsEmptyValue(value))
                {
                    continue;
                }

                var label = string.IsNullOrWhiteSpace(field.Description) ? field.Name : $"{field.Name} ({field.Description})";
                lines.Add($"{label}: {value}");
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Only null and blank strings count as empty; any other object, such as a number, is kept.
        /// </summary>
        private static bool IsEmptyValue(object? value)
        {
            return value is null || (value is string text && string.IsNullOrWhiteSpace(text));
        }

        /// <summary>
        /// Inserts the document, sorts by descending score and cuts the list back to the limit.
        /// topRows of zero or less still keeps one document, since the limit is at least 1.
        /// </summary>
        private static void AddTopDocument(List<RankedRuntimeDocument> documents, RankedRuntimeDocument document, int topRows)
        {
            var limit = Math.Max(1, topRows);
            documents.Add(document);
            documents.Sort((left, right) => right.Score.CompareTo(left.Score));
            if (documents.Count > limit)
            {
                documents.RemoveRange(limit, documents.Count - limit);
            }
        }

        /// <summary>
        /// Computes cosine similarity over the shorter vector's length. For example, [1,0] and
        /// [1,1] give dot 1 and norms 1 and 2, so 1 / (1 × 1.414) ≈ 0.707. An empty or all-zero
        /// vector scores 0.
        /// </summary>
        private static double CosineSimilarity(float[] left, float[] right)
        {
            var length = Math.Min(left.Length, right.Length);
            if (length == 0)
            {
                return 0;
            }

            double dot = 0;
            double leftNorm = 0;
            double rightNorm = 0;
            for (var index = 0; index < length; index++)
            {
                dot += left[index] * right[index];
                leftNorm += left[index] * left[index];
                rightNorm += right[index] * right[index];
            }

            return leftNorm <= 0 || rightNorm <= 0 ? 0 : dot / (Math.Sqrt(leftNorm) * Math.Sqrt(rightNorm));
        }

        /// <summary>
        /// Follows a dotted path through nested documents, for example "address.city". Any segment
        /// that is missing or reached through a non-document value returns null.
        /// </summary>
        private static BsonValue? GetBsonValue(BsonDocument document, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return null;
            }

            BsonValue current = document;
            // Empty segments are removed, so "a..b" resolves the same as "a.b".
            foreach (var part in fieldName.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!current.IsBsonDocument || !current.AsBsonDocument.TryGetValue(part, out current!))
                {
                    return null;
                }
            }

            return current;
        }

        /// <summary>
        /// Removes surrounding whitespace and byte-order marks, then caps the text at 300
        /// characters.
        /// </summary>
        private static string TrimValue(string value)
        {
            var text = value.Trim().Trim('\uFEFF');
            return text.Length > 300 ? text[..300] : text;
        }

        /// <summary>
        /// Replaces the [username] and [password] markers case-insensitively with URL-escaped
        /// values. For example, "a@b" is inserted as "a%40b", and a null credential becomes an
        /// empty string.
        /// </summary>
        internal static string ResolveMongoConnectionString(MongoDbDatasourceInfo info)
        {
            return info.ConnectionString
                .Replace("[username]", Uri.EscapeDataString(info.Username ?? string.Empty), StringComparison.OrdinalIgnoreCase)
                .Replace("[password]", Uri.EscapeDataString(info.Password ?? string.Empty), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds one scored candidate, pairing its record key and row with the similarity score
        /// used for ranking.
        /// </summary>
        private sealed record RankedRuntimeDocument(string RecordKey, Dictionary<string, object?> Row, double Score);
    }
}
