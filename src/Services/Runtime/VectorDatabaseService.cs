/*
 * Stores text records and their embedding vectors in a SQLite file under the app settings folder
 * and answers nearest-neighbour searches through the vec0 extension. Public methods run their
 * database work under one shared lock, check IsAvailable (which creates the schema on first use)
 * and open their own short-lived connection. Document rows live in vector_documents, while their
 * vectors live in one vec0 virtual table per embedding dimension, linked by vector_rowid equal to
 * that table's rowid. Per-source sync state (modified stamp, file size and row counts) is kept in
 * vector_sources so callers can tell whether a source is fully indexed. If extension loading or
 * schema setup fails, the service becomes unavailable: reads return false, zero or empty results
 * and writes do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using ObdeNix.AIBridge.Configurations;

namespace ObdeNix.AIBridge.Services.Runtime;

public sealed class VectorDatabaseService
{
    /// <summary>
    /// Created lazily on first access to Instance; the constructor is private, so Instance is the
    /// only way to get one.
    /// </summary>
    private static VectorDatabaseService? _instance;

    public static VectorDatabaseService Instance => _instance ??= new VectorDatabaseService();

    /// <summary>
    /// Guards every database call and the two flags below; Monitor locks are reentrant, so locked
    /// methods can read IsAvailable, which takes the same lock again inside EnsureDatabase.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Set once EnsureDatabase has run, whether setup succeeded or threw, and never cleared, so
    /// setup is attempted a single time.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Starts true so EnsureDatabase can tell whether its first OpenConnection failed to load the
    /// extension; once this becomes false, nothing in this class sets it back to true.
    /// </summary>
    private bool _isAvailable = true;

    private VectorDatabaseService()
    {
    }

    /// <summary>
    /// Reading this runs the one-time schema setup, so the first caller pays for creating the
    /// directory, tables and indexes.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            EnsureDatabase();
            return _isAvailable;
        }
    }

    /// <summary>
    /// The database file sits at &lt;settings path&gt;/vector-index/aibridge-vectors.db;
    /// EnsureDatabase creates the directory before the first connection opens.
    /// </summary>
    private static string AppDataDirectory => AppPathSetting.Instance.SettingPath;
    private static string VectorDirectory => Path.Combine(AppDataDirectory, "vector-index");
    private static string DatabasePath => Path.Combine(VectorDirectory, "aibridge-vectors.db");

    /// <summary>
    /// True only when a metadata row matches every given field and its indexed_row_count equals
    /// total_row_count; a row with total 10 and indexed 7 counts as stale, as does any change to
    /// the modified stamp or file size.
    /// </summary>
    public bool HasCurrentSource(string promptId, string datasourceId, string sourceKey, string embeddingModelId, string sourceModifiedUtc, long sourceFileSize)
    {
        lock (_lock)
        {
            if (!IsAvailable)
            {
                return false;
            }

            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT COUNT(1)
FROM vector_sources
WHERE prompt_id = $prompt_id
  AND datasource_id = $datasource_id
  AND source_key = $source_key
  AND embedding_model_id = $embedding_model_id
  AND source_modified_utc = $source_modified_utc
  AND source_file_size = $source_file_size
  AND indexed_row_count = total_row_count;";
            AddParameter(command, "$prompt_id", promptId);
            AddParameter(command, "$datasource_id", datasourceId);
            AddParameter(command, "$source_key", sourceKey);
            AddParameter(command, "$embedding_model_id", embeddingModelId);
            AddParameter(command, "$source_modified_utc", sourceModifiedUtc);
            AddParameter(command, "$source_file_size", sourceFileSize);
            return Convert.ToInt64(command.ExecuteScalar()) > 0;
        }
    }

    /// <summary>
    /// Keyed on prompt, datasource, source and embedding model: the first call inserts, and later
    /// calls with the same key overwrite the stamp, size, counts and sync time. Passing
    /// indexedRowCount below totalRowCount leaves the source stale for HasCurrentSource.
    /// </summary>
    public void UpsertSourceMetadata(
        string promptId,
        string datasourceId,
        string sourceKey,
        string embeddingModelId,
        string sourceModifiedUtc,
        long sourceFileSize,
        int totalRowCount,
        int indexedRowCount)
    {
        lock (_lock)
        {
            if (!IsAvailable)
            {
                return;
            }

            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"INSERT INTO vector_sources(
    prompt_id,
    datasource_id,
    source_key,
    embedding_model_id,
    source_modified_utc,
    source_file_size,
    total_row_count,
    indexed_row_count,
    synced_at_utc)
VALUES(
    $prompt_id,
    $datasource_id,
    $source_key,
    $embedding_model_id,
    $source_modified_utc,
    $source_file_size,
    $total_row_count,
    $indexed_row_count,
    $synced_at_utc)
ON CONFLICT(prompt_id, datasource_id, source_key, embedding_model_id)
DO UPDATE SET
    source_modified_utc = excluded.source_modified_utc,
    source_file_size = excluded.source_file_size,
    total_row_count = excluded.total_row_count,
    indexed_row_count = excluded.indexed_row_count,
    synced_at_utc = excluded.synced_at_utc;";
            AddParameter(command, "$prompt_id", promptId);
            AddParameter(command, "$datasource_id", datasourceId);
            AddParameter(command, "$source_key", sourceKey);
            AddParameter(command, "$embedding_model_id", embeddingModelId);
            AddParameter(command, "$source_modified_utc", sourceModifiedUtc);
            AddParameter(command, "$source_file_size", sourceFileSize);
            AddParameter(command, "$total_row_count", totalRowCount);
            AddParameter(command, "$indexed_row_count", indexedRowCount);
            // Stored as round-trip ("O") UTC text, the same format InsertDocument uses for
            // indexed_at_utc.
            AddParameter(command, "$synced_at_utc", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Checks one record: true when a document row exists for it under the same source modified
    /// stamp; unlike HasCurrentSource, the file size is not compared.
    /// </summary>
    public bool HasCurrentRecordDocument(
        string promptId,
        string datasourceId,
        string sourceKey,
        string recordKey,
        string embeddingModelId,
        string sourceModifiedUtc)
    {
        lock (_lock)
        {
            if (!IsAvailable)
            {
                return false;
            }

            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT COUNT(1)
FROM vector_documents
WHERE prompt_id = $prompt_id
  AND datasource_id = $datasource_id
  AND source_key = $source_key
  AND record_key = $record_key
  AND embedding_model_id = $embedding_model_id
  AND source_modified_utc = $source_modified_utc;";
            AddParameter(command, "$prompt_id", promptId);
            AddParameter(command, "$datasource_id", datasourceId);
            AddParameter(command, "$source_key", sourceKey);
            AddParameter(command, "$record_key", recordKey);
            AddParameter(command, "$embedding_model_id", embeddingModelId);
            AddParameter(command, "$source_modified_utc", sourceModifiedUtc);
            return Convert.ToInt64(command.ExecuteScalar()) > 0;
        }
    }

    /// <summary>
    /// Reads keys from both tables, so a source with only metadata or only document rows still
    /// appears; the case-insensitive set also merges keys that differ only in letter case, which
    /// SQL UNION keeps apart.
    /// </summary>
    public HashSet<string> GetSourceKeys(string promptId, string datasourceId)
    {
        lock (_lock)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!IsAvailable)
            {
                return result;
            }

            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT DISTINCT source_key
FROM vector_sources
WHERE prompt_id = $prompt_id
  AND datasource_id = $datasource_id
UNION
SELECT DISTINCT source_key
FROM vector_documents
WHERE prompt_id = $prompt_id
  AND datasource_id = $datasource_id;";
            AddParameter(command, "$prompt_id", promptId);
            AddParameter(command, "$datasource_id", datasourceId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                result.Add(reader.GetString(0));
            }
            return result;
        }
    }

    /// <summary>
    /// Counts stored document rows across all sources of the datasource for one embedding model.
    /// </summary>
    public int CountDocuments(string promptId, string datasourceId, string embeddingModelId)
    {
        lock (_lock)
        {
            if (!IsAvailable)
            {
                return 0;
            }

            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT COUNT(1)
FROM vector_documents
WHERE prompt_id = $prompt_id
  AND datasource_id = $datasource_id
  AND embedding_model_id = $embedding_model_id;";
            AddParameter(command, "$prompt_id", promptId);
            AddParameter(command, "$datasource_id", datasourceId);
            AddParameter(command, "$embedding_model_id", embeddingModelId);
            return Convert.ToInt32(command.ExecuteScalar());
        }
    }

    /// <summary>
    /// Adds up the row totals recorded per source, where CountDocuments counts stored rows;
    /// COALESCE turns the NULL that SUM gives over no rows into 0.
    /// </summary>
    public int GetTotalRowCount(string promptId, string datasourceId, string embeddingModelId)
    {
        lock (_lock)
        {
            if (!IsAvailable)
            {
                return 0;
            }

            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT COALESCE(SUM(total_row_count), 0)
FROM vector_sources
WHERE prompt_id = $prompt_id
  AND datasource_id = $datasource_id
  AND embedding_model_id = $embedding_model_id;";
            AddParameter(command, "$prompt_id", promptId);
            AddParameter(command, "$datasource_id", datasourceId);
            AddParameter(command, "$embedding_model_id", embeddingModelId);
            return Convert.ToInt32(command.ExecuteScalar());
        }
    }

    /// <summary>
    /// Counts documents whose content contains every non-blank term across the listed datasources.
    /// With no usable terms it counts all documents of those datasources for the prompt and model,
    /// and with no datasources it returns 0 without running a query.
    /// </summary>
    public int CountDocumentsByTextTerms(
        string promptId,
        string embeddingModelId,
        IReadOnlyCollection<string> datasourceIds,
        IReadOnlyList<string> terms)
    {
        lock (_lock)
        {
            if (!IsAvailable || datasourceIds.Count == 0)
            {
                return 0;
            }

            using var connection = OpenConnection();
            // SQLite's own LOWER folds only ASCII letters; the terms are lowered by .NET, so the
            // content is lowered the same way.
            connection.CreateFunction("lower", (string? value) => value?.ToLowerInvariant(), isDeterministic: true);
            using var command = connection.CreateCommand();
            // Each datasource id gets its own numbered parameter, so the IN list stays
            // parameterised; two ids give IN ($datasource_id_0, $datasource_id_1).
            var datasourceParameterNames = new List<string>();
            var datasourceIndex = 0;

            foreach (var datasourceId in datasourceIds)
            {
                var parameterName = $"$datasource_id_{datasourceIndex}";
                datasourceParameterNames.Add(parameterName);
                AddParameter(command, parameterName, datasourceId);
                datasourceIndex++;
            }

            var termClauses = new List<string>();
            var termIndex = 0;

            // Blank terms are skipped and the rest are joined with AND; for terms ["Foo", " ",
            // "bar"] the parameters are $term_0 = "%foo%" and $term_1 = "%bar%", so both words
            // must occur in the content.
            foreach (var term in terms.Where(term => !string.IsNullOrWhiteSpace(term)))
            {
                var parameterName = $"$term_{termIndex}";
                termClauses.Add($"LOWER(content) LIKE {parameterName}");
                AddParameter(command, parameterName, $"%{term.ToLowerInvariant()}%");
                termIndex++;
            }

            var termWhereClause = termClauses.Count == 0
                ? string.Empty
                : Environment.NewLine + "                      AND " + string.Join(Environment.NewLine + "                      AND ", termClauses);

            command.CommandText = $@"SELECT COUNT(1)
FROM vector_documents
WHERE prompt_id = $prompt_id
  AND embedding_model_id = $embedding_model_id
  AND datasource_id IN ({string.Join(", ", datasourceParameterNames)})
  {termWhereClause};";
            AddParameter(command, "$prompt_id", promptId);
            AddParameter(command, "$embedding_model_id", embeddingModelId);
            return Convert.ToInt32(command.ExecuteScalar());
        }
    }

    /// <summary>
    /// Returns every record key stored for one source under any embedding model, merged
    /// case-insensitively.
    /// </summary>
    public HashSet<string> GetRecordKeys(string promptId, string datasourceId, string sourceKey)
    {
        lock (_lock)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!IsAvailable)
            {
                return result;
            }

            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT DISTINCT record_key
FROM vector_documents
WHERE prompt_id = $prompt_id
  AND datasource_id = $datasource_id
  AND source_key = $source_key;";
            AddParameter(command, "$prompt_id", promptId);
            AddParameter(command, "$datasource_id", datasourceId);
            AddParameter(command, "$source_key", sourceKey);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                result.Add(reader.GetString(0));
            }
            return result;
        }
    }

    /// <summary>
    /// Removes the source's documents, their vectors and its metadata rows for all embedding models
    /// in one transaction; if a step throws, the uncommitted transaction is rolled back on dispose.
    /// </summary>
    public void DeleteSource(string promptId, string datasourceId, string sourceKey)
    {
        lock (_lock)
        {
            if (!IsAvailable)
            {
                return;
            }

            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            DeleteDocuments(connection, transaction, "prompt_id = $prompt_id AND datasource_id = $datasource_id AND source_key = $source_key", command =>
            {
                AddParameter(command, "$prompt_id", promptId);
                AddParameter(command, "$datasource_id", datasourceId);
                AddParameter(command, "$source_key", sourceKey);
            });
            DeleteSourceMetadata(connection, transaction, "prompt_id = $prompt_id AND datasource_id = $datasource_id AND source_key = $source_key", command =>
            {
                AddParameter(command, "$prompt_id", promptId);
                AddParameter(command, "$datasource_id", datasourceId);
                AddParameter(command, "$source_key", sourceKey);
            });
            transaction.Commit();
        }
    }

    /// <summary>
    /// Removes one record's documents and vectors but leaves the source's metadata row, so its
    /// recorded row counts are not changed here.
    /// </summary>
    public void DeleteRecord(string promptId, string datasourceId, string sourceKey, string recordKey)
    {
        lock (_lock)
        {
            if (!IsAvailable)
            {
                return;
            }

            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            DeleteDocuments(connection, transaction, "prompt_id = $prompt_id AND datasource_id = $datasource_id AND source_key = $source_key AND record_key = $record_key", command =>
            {
                AddParameter(command, "$prompt_id", promptId);
                AddParameter(command, "$datasource_id", datasourceId);
                AddParameter(command, "$source_key", sourceKey);
                AddParameter(command, "$record_key", recordKey);
            });
            transaction.Commit();
        }
    }

    /// <summary>
    /// Removes every document, vector and metadata row of the datasource under the prompt, across
    /// all its sources and models.
    /// </summary>
    public void DeleteDatasource(string promptId, string datasourceId)
    {
        lock (_lock)
        {
            if (!IsAvailable)
            {
                return;
            }

            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            DeleteDocuments(connection, transaction, "prompt_id = $prompt_id AND datasource_id = $datasource_id", command =>
            {
                AddParameter(command, "$prompt_id", promptId);
                AddParameter(command, "$datasource_id", datasourceId);
            });
            DeleteSourceMetadata(connection, transaction, "prompt_id = $prompt_id AND datasource_id = $datasource_id", command =>
            {
                AddParameter(command, "$prompt_id", promptId);
                AddParameter(command, "$datasource_id", datasourceId);
            });
            transaction.Commit();
        }
    }

    /// <summary>
    /// Wraps the single item for UpsertDocuments, so the same empty-embedding filter applies.
    /// </summary>
    public void UpsertDocument(VectorDocument document, float[] embedding)
    {
        UpsertDocuments(new[] { (document, embedding) });
    }

    /// <summary>
    /// Each item becomes a new document row plus a vector row; this method neither looks up nor
    /// replaces existing rows. Items with an empty embedding are dropped before the lock, and an
    /// empty batch returns without touching the database.
    /// </summary>
    public void UpsertDocuments(IEnumerable<(VectorDocument document, float[] embedding)> documents)
    {
        var safeDocuments = documents.Where(item => item.embedding.Length > 0).ToList();
        if (safeDocuments.Count == 0)
        {
            return;
        }

        lock (_lock)
        {
            if (!IsAvailable)
            {
                return;
            }

            using var connection = OpenConnection();
            // Vector tables are created before the transaction opens, one per distinct embedding
            // length in the batch, so each insert below finds its dimension's table.
            foreach (var dimension in safeDocuments.Select(item => item.embedding.Length).Distinct())
            {
                EnsureVectorTable(connection, dimension);
            }

            // All inserts share one transaction, so a failure rolls back the whole batch.
            using var transaction = connection.BeginTransaction();
            foreach (var (document, embedding) in safeDocuments)
            {
                InsertDocument(connection, transaction, document, embedding);
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Returns up to topRows documents nearest to the query vector for the prompt and model, by
    /// ascending distance; an empty query vector or an unavailable store gives an empty list.
    /// </summary>
    public List<VectorDocument> Search(string promptId, string embeddingModelId, float[] queryEmbedding, int topRows)
    {
        lock (_lock)
        {
            var result = new List<VectorDocument>();
            if (!IsAvailable || queryEmbedding.Length == 0)
            {
                return result;
            }

            using var connection = OpenConnection();
            // The table is chosen by the query's length, so only documents stored with the same
            // embedding dimension can match; creating it first keeps a search at an unseen
            // dimension from failing on a missing table.
            var vectorTableName = GetVectorTableName(queryEmbedding.Length);
            EnsureVectorTable(connection, queryEmbedding.Length);
            using var command = connection.CreateCommand();
            // vec0 takes the k nearest rows from the whole vector table, which holds every prompt
            // and model of that dimension, and the join filters afterwards, so fewer than topRows
            // rows can come back.
            command.CommandText = $@"SELECT
    d.vector_rowid,
    d.prompt_id,
    d.datasource_id,
    d.datasource_type,
    d.datasource_name,
    d.source_key,
    d.record_key,
    d.source_modified_utc,
    d.source_file_size,
    d.content,
    d.row_json,
    d.embedding_model_id,
    d.embedding_dimension,
    v.distance
FROM {vectorTableName} v
JOIN vector_documents d ON d.vector_rowid = v.rowid
WHERE v.embedding MATCH $embedding
  AND k = $top_rows
  AND d.prompt_id = $prompt_id
  AND d.embedding_model_id = $embedding_model_id
ORDER BY v.distance;";
            // The vector is passed as JSON array text, the same form InsertDocument stores.
            AddParameter(command, "$embedding", JsonConvert.SerializeObject(queryEmbedding));
            // A topRows of 0 or less becomes 1.
            AddParameter(command, "$top_rows", Math.Max(1, topRows));
            AddParameter(command, "$prompt_id", promptId);
            AddParameter(command, "$embedding_model_id", embeddingModelId);

            // Any error while running the query or reading rows yields an empty list instead of an
            // exception.
            try
            {
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    result.Add(ReadDocument(reader));
                }
            }
            catch
            {
                return new List<VectorDocument>();
            }
            return result;
        }
    }

    /// <summary>
    /// Creates the directory, opens a connection to learn whether the extension loads, then creates
    /// both tables and their indexes. Every path, including an exception, sets _isInitialized, so a
    /// failed setup is not retried and the service stays unavailable.
    /// </summary>
    private void EnsureDatabase()
    {
        lock (_lock)
        {
            if (_isInitialized)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(VectorDirectory);
                using (var connection = OpenConnection())
                {
                    // OpenConnection clears _isAvailable when vec0 cannot be loaded; the schema is
                    // then left uncreated.
                    if (!_isAvailable)
                    {
                        _isInitialized = true;
                        return;
                    }

                    using var command = connection.CreateCommand();
                    // AUTOINCREMENT keeps SQLite from reissuing a deleted vector_rowid, which the
                    // vector tables use as their rowid. The two indexes cover the prompt/model
                    // filter used by searches and counts and the prompt/datasource/source filter
                    // used by deletes and key lookups.
                    command.CommandText = @"CREATE TABLE IF NOT EXISTS vector_documents(
    vector_rowid INTEGER PRIMARY KEY AUTOINCREMENT,
    prompt_id TEXT NOT NULL,
    datasource_id TEXT NOT NULL,
    datasource_type TEXT NOT NULL,
    datasource_name TEXT NOT NULL,
    source_key TEXT NOT NULL,
    record_key TEXT NOT NULL,
    source_modified_utc TEXT NOT NULL,
    source_file_size INTEGER NOT NULL,
    content TEXT NOT NULL,
    row_json TEXT NOT NULL,
    embedding_model_id TEXT NOT NULL,
    embedding_dimension INTEGER NOT NULL,
    indexed_at_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS vector_sources(
    prompt_id TEXT NOT NULL,
    datasource_id TEXT NOT NULL,
    source_key TEXT NOT NULL,
    embedding_model_id TEXT NOT NULL,
    source_modified_utc TEXT NOT NULL,
    source_file_size INTEGER NOT NULL,
    total_row_count INTEGER NOT NULL,
    indexed_row_count INTEGER NOT NULL,
    synced_at_utc TEXT NOT NULL,
    PRIMARY KEY(prompt_id, datasource_id, source_key, embedding_model_id)
);

CREATE INDEX IF NOT EXISTS ix_vector_documents_prompt_model
    ON vector_documents(prompt_id, embedding_model_id);

CREATE INDEX IF NOT EXISTS ix_vector_documents_source
    ON vector_documents(prompt_id, datasource_id, source_key);";
                    command.ExecuteNonQuery();
                    _isInitialized = true;
                    _isAvailable = true;
                }
            }
            catch
            {
                _isInitialized = true;
                _isAvailable = false;
            }
        }
    }

    /// <summary>
    /// Opens a new connection on every call; the caller owns and disposes it. If vec0 fails to
    /// load, _isAvailable becomes false, but the open connection is still returned.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection($"Data Source={DatabasePath}");
        connection.Open();
        try
        {
            // Extension loading has to be enabled on the connection before LoadExtension will run.
            connection.EnableExtensions(true);
            connection.LoadExtension("vec0", null);
        }
        catch
        {
            _isAvailable = false;
        }
        return connection;
    }

    /// <summary>
    /// vec0 columns have a fixed length, so each embedding dimension gets its own virtual table;
    /// dimension 768 gives vec_embeddings_768 with embedding float[768]. The name is built from an
    /// int, so only digits enter the SQL text.
    /// </summary>
    private static void EnsureVectorTable(SqliteConnection connection, int dimension)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"CREATE VIRTUAL TABLE IF NOT EXISTS {GetVectorTableName(dimension)} USING vec0(embedding float[{dimension}]);";
        command.ExecuteNonQuery();
    }

    private static string GetVectorTableName(int dimension)
    {
        return $"vec_embeddings_{dimension}";
    }

    /// <summary>
    /// Reads the matching vector_rowid and dimension pairs first, because each vector sits in its
    /// own dimension's table under the same rowid; it then deletes those vectors and finally the
    /// document rows. addParameters runs once per command because each command needs its own
    /// parameter set.
    /// </summary>
    private static void DeleteDocuments(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string whereClause,
        Action<SqliteCommand> addParameters)
    {
        var existing = new List<(long rowId, int dimension)>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = $"SELECT vector_rowid, embedding_dimension FROM vector_documents WHERE {whereClause};";
            addParameters(command);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                existing.Add((reader.GetInt64(0), reader.GetInt32(1)));
            }
        }

        foreach (var group in existing.GroupBy(item => item.dimension))
        {
            var tableName = GetVectorTableName(group.Key);
            foreach (var item in group)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = $"DELETE FROM {tableName} WHERE rowid = $rowid;";
                AddParameter(command, "$rowid", item.rowId);
                // A failed vector delete, for example when that dimension's table does not exist,
                // is ignored so the document rows below are still removed.
                try
                {
                    command.ExecuteNonQuery();
                }
                catch
                {
                }
            }
        }

        using var deleteCommand = connection.CreateCommand();
        deleteCommand.Transaction = transaction;
        deleteCommand.CommandText = $"DELETE FROM vector_documents WHERE {whereClause};";
        addParameters(deleteCommand);
        deleteCommand.ExecuteNonQuery();
    }

    private static void DeleteSourceMetadata(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string whereClause,
        Action<SqliteCommand> addParameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"DELETE FROM vector_sources WHERE {whereClause};";
        addParameters(command);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts the document and reads back its new vector_rowid in the same batch, then stores the
    /// vector under that rowid; Search joins on this shared id. The dimension's vector table must
    /// already exist, as UpsertDocuments ensures.
    /// </summary>
    private static void InsertDocument(SqliteConnection connection, SqliteTransaction transaction, VectorDocument document, float[] embedding)
    {
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = @"INSERT INTO vector_documents(
    prompt_id,
    datasource_id,
    datasource_type,
    datasource_name,
    source_key,
    record_key,
    source_modified_utc,
    source_file_size,
    content,
    row_json,
    embedding_model_id,
    embedding_dimension,
    indexed_at_utc)
VALUES(
    $prompt_id,
    $datasource_id,
    $datasource_type,
    $datasource_name,
    $source_key,
    $record_key,
    $source_modified_utc,
    $source_file_size,
    $content,
    $row_json,
    $embedding_model_id,
    $embedding_dimension,
    $indexed_at_utc);
SELECT last_insert_rowid();";
            AddDocumentParameters(command, document, embedding.Length);
            var rowId = Convert.ToInt64(command.ExecuteScalar());

            using var embeddingCommand = connection.CreateCommand();
            embeddingCommand.Transaction = transaction;
            embeddingCommand.CommandText = $"INSERT INTO {GetVectorTableName(embedding.Length)}(rowid, embedding) VALUES($rowid, $embedding);";
            AddParameter(embeddingCommand, "$rowid", rowId);
            AddParameter(embeddingCommand, "$embedding", JsonConvert.SerializeObject(embedding));
            embeddingCommand.ExecuteNonQuery();
        }
    }

    private static void AddDocumentParameters(SqliteCommand command, VectorDocument document, int embeddingDimension)
    {
        AddParameter(command, "$prompt_id", document.PromptId);
        AddParameter(command, "$datasource_id", document.DatasourceId);
        AddParameter(command, "$datasource_type", document.DatasourceType);
        AddParameter(command, "$datasource_name", document.DatasourceName);
        AddParameter(command, "$source_key", document.SourceKey);
        AddParameter(command, "$record_key", document.RecordKey);
        AddParameter(command, "$source_modified_utc", document.SourceModifiedUtc);
        AddParameter(command, "$source_file_size", document.SourceFileSize);
        AddParameter(command, "$content", document.Content);
        AddParameter(command, "$row_json", document.RowJson);
        AddParameter(command, "$embedding_model_id", document.EmbeddingModelId);
        // The stored vector's length, which DeleteDocuments later uses to find the vector's table.
        AddParameter(command, "$embedding_dimension", embeddingDimension);
        AddParameter(command, "$indexed_at_utc", DateTimeOffset.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Column ordinals follow the SELECT list in Search, with ordinal 13 being v.distance. Row is
    /// parsed from row_json, and JSON that deserializes to null, such as the text null, gives an
    /// empty dictionary.
    /// </summary>
    private static VectorDocument ReadDocument(SqliteDataReader reader)
    {
        var rowJson = reader.GetString(10);
        return new VectorDocument
        {
            VectorRowId = reader.GetInt64(0),
            PromptId = reader.GetString(1),
            DatasourceId = reader.GetString(2),
            DatasourceType = reader.GetString(3),
            DatasourceName = reader.GetString(4),
            SourceKey = reader.GetString(5),
            RecordKey = reader.GetString(6),
            SourceModifiedUtc = reader.GetString(7),
            SourceFileSize = reader.GetInt64(8),
            Content = reader.GetString(9),
            RowJson = rowJson,
            EmbeddingModelId = reader.GetString(11),
            EmbeddingDimension = reader.GetInt32(12),
            Distance = reader.GetDouble(13),
            Row = JsonConvert.DeserializeObject<Dictionary<string, object?>>(rowJson) ?? new Dictionary<string, object?>()
        };
    }

    /// <summary>
    /// Maps null to DBNull so a null argument is bound as SQL NULL.
    /// </summary>
    private static void AddParameter(SqliteCommand command, string name, object? value)
    {
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }
}
