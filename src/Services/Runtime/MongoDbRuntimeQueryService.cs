/*
 * Runs a user-written MongoDB query text against a BsonDocument collection, either counting its
 * results or passing each result document to a callback. The text has its // line comments removed
 * and is parsed into either a find filter or an aggregation pipeline, held in the nested query
 * type. Reads go through ForEachDocumentAsync. It decodes documents normally, and when the failure
 * text points to a Unicode or UTF-8 decoding problem, it reruns the same query against raw
 * documents and converts each one on its own. Row caps are applied on the server, through Limit or
 * an appended $limit stage, and also by counting delivered documents on the client.
 */
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeNix.AIBridge.Services.Runtime
{
    /// <summary>
    /// One shared instance is reached through Instance. The methods work only from their arguments
    /// and the static read-only tables.
    /// </summary>
    public sealed class MongoDbRuntimeQueryService
    {
        private static MongoDbRuntimeQueryService _instance;
        /// <summary>
        /// Matches a bracketed key made of letters, digits, '_', '.' or '-', and allows spaces or
        /// tabs inside the brackets; for example "[ tenant.id ]" yields the key "tenant.id".
        /// </summary>
        internal static readonly Regex PlaceholderRegex = new Regex(@"\[[ \t]*(?<key>[A-Za-z0-9_.-]+)[ \t]*\]", RegexOptions.Compiled);
        /// <summary>
        /// Top-level names that mark a one-element document as an aggregation stage. Matching is
        /// ordinal, so "$Match" is not recognised. Query operators such as $or or $expr are not in
        /// the set, so a document like { $or: [...] } stays a find filter.
        /// </summary>
        private static readonly HashSet<string> AggregateStageNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "$addFields", "$bucket", "$bucketAuto", "$count", "$densify", "$documents", "$facet", "$fill", "$geoNear",
            "$graphLookup", "$group", "$limit", "$lookup", "$match", "$merge", "$out", "$project", "$redact",
            "$replaceRoot", "$replaceWith", "$sample", "$search", "$set", "$setWindowFields", "$skip", "$sort",
            "$sortByCount", "$unionWith", "$unset", "$unwind", "$indexStats"
        };

        private MongoDbRuntimeQueryService() { }

        public static MongoDbRuntimeQueryService Instance
        {
            get
            {
                // Created on first access; the private constructor keeps other code from making a
                // second instance.
                _instance ??= new MongoDbRuntimeQueryService();
                return _instance;
            }
        }

        public bool ContainsRuntimePlaceholders(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return false;
            }

            // Any placeholder counts except "[now]" in any letter case, so "{ at: '[now]' }" gives
            // false while "{ id: '[userId]' }" gives true.
            return PlaceholderRegex.Matches(query).Any(match => !string.Equals(match.Groups["key"].Value, "now", StringComparison.OrdinalIgnoreCase));
        }

        internal bool IsAggregateQuery(string filterQuery)
        {
            // Parses the whole text, so malformed JSON throws here rather than returning false.
            return Parse(filterQuery).IsAggregate;
        }

        public async Task<List<BsonDocument>> ReadDocumentsAsync(
            IMongoCollection<BsonDocument> collection,
            string filterQuery,
            int maxRows,
            CancellationToken cancellationToken)
        {
            // Holds every delivered document in memory. A maxRows of zero or less is passed on as
            // null, which means no row cap.
            var result = new List<BsonDocument>();
            await ForEachDocumentAsync(
                collection,
                filterQuery,
                maxRows <= 0 ? null : maxRows,
                (document, _) =>
                {
                    result.Add(document);
                    return Task.CompletedTask;
                },
                cancellationToken);
            return result;
        }

        public async Task<long?> CountDocumentsAsync(IMongoCollection<BsonDocument> collection, string filterQuery, CancellationToken cancellationToken)
        {
            var query = Parse(filterQuery);
            if (query.IsAggregate)
            {
                // A pipeline with an $out or $merge stage is not run for counting, since running
                // it would write. Null tells the caller the count is unknown.
                if (query.Pipeline.Any(stage => stage.ElementCount == 1 && (string.Equals(stage.GetElement(0).Name, "$out", StringComparison.Ordinal) || string.Equals(stage.GetElement(0).Name, "$merge", StringComparison.Ordinal))))
                {
                    return null;
                }

                // Stages are copied so the appended $count leaves the parsed pipeline unchanged.
                var pipeline = query.Pipeline
                    .Select(stage => new BsonDocument(stage))
                    .ToList();
                pipeline.Add(new BsonDocument("$count", "total"));

                var options = new AggregateOptions { AllowDiskUse = true };
                using var cursor = await collection.AggregateAsync<BsonDocument>(pipeline, options, cancellationToken);
                // $count yields at most one document. An empty first batch or a missing total
                // means there were no input rows, reported as 0.
                while (await cursor.MoveNextAsync(cancellationToken))
                {
                    var first = cursor.Current.FirstOrDefault();
                    if (first == null || !first.TryGetValue("total", out var total))
                    {
                        return 0;
                    }

                    return total.IsNumeric ? total.ToInt64() : 0;
                }

                return 0;
            }

            // An empty filter uses the collection's estimated count from metadata instead of a
            // scan; any other filter gets an exact count.
            if (query.Filter.ElementCount == 0)
            {
                return await collection.EstimatedDocumentCountAsync(cancellationToken: cancellationToken);
            }

            return await collection.CountDocumentsAsync(query.Filter, cancellationToken: cancellationToken);
        }

        public async Task ForEachDocumentAsync(
            IMongoCollection<BsonDocument> collection,
            string filterQuery,
            int? maxRows,
            Func<BsonDocument, CancellationToken, Task> handleDocument,
            CancellationToken cancellationToken)
        {
            // The first pass decodes straight into BsonDocument. If it throws an exception whose
            // text mentions Unicode, UTF8 or UTF-8, the whole query runs again from the start in
            // raw mode, so the handler can be called again for documents it already received.
            // Other exceptions propagate unchanged.
            try
            {
                await ForEachDocumentCoreAsync(collection, filterQuery, maxRows, handleDocument, useRawDocuments: false, cancellationToken);
            }
            catch (Exception ex) when (IsBsonDecodeIssue(ex))
            {
                await ForEachDocumentCoreAsync(collection, filterQuery, maxRows, handleDocument, useRawDocuments: true, cancellationToken);
            }
        }

        private static async Task ForEachDocumentCoreAsync(
            IMongoCollection<BsonDocument> collection,
            string filterQuery,
            int? maxRows,
            Func<BsonDocument, CancellationToken, Task> handleDocument,
            bool useRawDocuments,
            CancellationToken cancellationToken)
        {
            // The text is parsed again on each pass, so the raw retry runs the same query.
            var query = Parse(filterQuery);
            if (useRawDocuments)
            {
                await ForEachRawDocumentAsync(collection, query, maxRows, handleDocument, cancellationToken);
                return;
            }

            if (query.IsAggregate)
            {
                // A server-side $limit is added where it is allowed. The client-side count below
                // still stops at maxRows when the pipeline ends in a write stage or already holds
                // a larger $limit.
                var pipeline = CreateLimitedPipeline(query.Pipeline, maxRows);
                var options = new AggregateOptions { AllowDiskUse = true };
                using var cursor = collection.Aggregate<BsonDocument>(pipeline, options, cancellationToken);
                var count = 0;
                while (await cursor.MoveNextAsync(cancellationToken))
                {
                    foreach (var document in cursor.Current)
                    {
                        // Checked per document because one cursor batch may hold many documents.
                        cancellationToken.ThrowIfCancellationRequested();
                        await handleDocument(document, cancellationToken);
                        count++;
                        // Stops as soon as maxRows documents have been handed over, without
                        // reading the rest of the batch. A null or non-positive maxRows never
                        // stops early.
                        if (maxRows.HasValue && maxRows.Value > 0 && count >= maxRows.Value)
                        {
                            return;
                        }
                    }
                }
                return;
            }

            // On the find path the filter document goes to the server as is, with Limit set only
            // for a positive maxRows.
            var find = collection.Find(query.Filter);
            if (maxRows.HasValue && maxRows.Value > 0)
            {
                find = find.Limit(maxRows.Value);
            }

            using var findCursor = await find.ToCursorAsync(cancellationToken);
            var findCount = 0;
            while (await findCursor.MoveNextAsync(cancellationToken))
            {
                foreach (var document in findCursor.Current)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await handleDocument(document, cancellationToken);
                    findCount++;
                    if (maxRows.HasValue && maxRows.Value > 0 && findCount >= maxRows.Value)
                    {
                        return;
                    }
                }
            }
        }

        private static async Task ForEachRawDocumentAsync(
            IMongoCollection<BsonDocument> collection,
            MongoRuntimeQuery query,
            int? maxRows,
            Func<BsonDocument, CancellationToken, Task> handleDocument,
            CancellationToken cancellationToken)
        {
            // Opens the same collection typed as RawBsonDocument, which keeps each document as its
            // BSON bytes until it is read.
            var rawCollection = collection.Database.GetCollection<RawBsonDocument>(collection.CollectionNamespace.CollectionName);
            if (query.IsAggregate)
            {
                var pipeline = CreateLimitedPipeline(query.Pipeline, maxRows)
                    .Select(stage => new BsonDocument(stage))
                    .ToList();
                // The pipeline is rebuilt for raw input and output types; its stages match those
                // of the decoded pass.
                var rawPipeline = PipelineDefinition<RawBsonDocument, RawBsonDocument>.Create(pipeline);
                var options = new AggregateOptions { AllowDiskUse = true };
                using var cursor = rawCollection.Aggregate(rawPipeline, options, cancellationToken);
                var count = 0;
                while (await cursor.MoveNextAsync(cancellationToken))
                {
                    foreach (var rawDocument in cursor.Current)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // A document that cannot be converted is skipped and does not count toward
                        // maxRows. With a server-side limit of 10 and 2 unconvertible documents
                        // among the results, the handler gets 8.
                        if (!TryConvertRawDocument(rawDocument, out var document))
                        {
                            continue;
                        }
                        await handleDocument(document, cancellationToken);
                        count++;
                        if (maxRows.HasValue && maxRows.Value > 0 && count >= maxRows.Value)
                        {
                            return;
                        }
                    }
                }
                return;
            }

            var find = rawCollection.Find(query.Filter);
            if (maxRows.HasValue && maxRows.Value > 0)
            {
                find = find.Limit(maxRows.Value);
            }

            using var findCursor = await find.ToCursorAsync(cancellationToken);
            var findCount = 0;
            while (await findCursor.MoveNextAsync(cancellationToken))
            {
                foreach (var rawDocument in findCursor.Current)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!TryConvertRawDocument(rawDocument, out var document))
                    {
                        continue;
                    }
                    await handleDocument(document, cancellationToken);
                    findCount++;
                    if (maxRows.HasValue && maxRows.Value > 0 && findCount >= maxRows.Value)
                    {
                        return;
                    }
                }
            }
        }

        private static bool TryConvertRawDocument(RawBsonDocument rawDocument, out BsonDocument document)
        {
            try
            {
                // Converts by writing the raw document to JSON text and parsing that back into a
                // BsonDocument. Any exception along the way yields false and a null document.
                document = BsonDocument.Parse(rawDocument.ToJson());
                return true;
            }
            catch
            {
                document = null;
                return false;
            }
        }

        private static MongoRuntimeQuery Parse(string filterQuery)
        {
            var text = RemoveLineComments(filterQuery).Trim();
            // Text that is empty once comments are removed becomes an empty filter, which matches
            // every document.
            if (string.IsNullOrWhiteSpace(text))
            {
                return MongoRuntimeQuery.FromFilter(new BsonDocument());
            }

            // A leading '[' means an array. Items that are not documents are dropped, and the rest
            // is read either as a pipeline or as a list of filter fragments.
            if (text.StartsWith("[", StringComparison.Ordinal))
            {
                var array = BsonSerializer.Deserialize<BsonArray>(text);
                var stages = array
                    .Where(item => item.IsBsonDocument)
                    .Select(item => item.AsBsonDocument)
                    .ToList();
                if (stages.Count == 0)
                {
                    return MongoRuntimeQuery.FromFilter(new BsonDocument());
                }
                // The array is treated as a pipeline only when every item is a stage, for example
                // [{ $match: { a: 1 } }, { $limit: 5 }].
                if (stages.All(IsAggregateStage))
                {
                    return MongoRuntimeQuery.FromPipeline(stages);
                }

                // Mixed or plain items are merged into one filter, with later items replacing
                // equal keys: [{ a: 1 }, { b: 2 }, { a: 3 }] becomes { a: 3, b: 2 }.
                var filter = new BsonDocument();
                foreach (var stage in stages)
                {
                    filter.Merge(stage, overwriteExistingElements: true);
                }
                return MongoRuntimeQuery.FromFilter(filter);
            }

            // A single object is a one-stage pipeline when it is a recognised stage, such as {
            // $match: {...} }, and a find filter otherwise.
            var document = BsonDocument.Parse(text);
            return IsAggregateStage(document)
                ? MongoRuntimeQuery.FromPipeline(new List<BsonDocument> { document })
                : MongoRuntimeQuery.FromFilter(document);
        }

        private static List<BsonDocument> CreateLimitedPipeline(IReadOnlyList<BsonDocument> pipeline, int? maxRows)
        {
            // Stages are copied so the caller's parsed pipeline is never changed. Example: maxRows
            // 50 with [{ $match }, { $sort }] gives [{ $match }, { $sort }, { $limit: 50 }].
            var result = pipeline.Select(stage => new BsonDocument(stage)).ToList();
            if (maxRows.HasValue && maxRows.Value > 0)
            {
                // $limit is appended only when no stage is already a $limit, so an existing $limit
                // placed earlier in the pipeline is left as it is. Nothing may follow a final $out
                // or $merge, so such a pipeline gets none.
                var hasLimit = result.Any(stage => stage.ElementCount == 1 && stage.Names.Contains("$limit"));
                var endsWithWrite = result.Count > 0 && (result[^1].Contains("$out") || result[^1].Contains("$merge"));
                if (!hasLimit && !endsWithWrite)
                {
                    result.Add(new BsonDocument("$limit", maxRows.Value));
                }
            }

            return result;
        }

        private static bool IsAggregateStage(BsonDocument document)
        {
            // Requires exactly one element, so { $match: {...}, x: 1 } is not a stage.
            return document.ElementCount == 1 && AggregateStageNames.Contains(document.GetElement(0).Name);
        }

        private static bool IsBsonDecodeIssue(Exception ex)
        {
            // Searches the full exception text, which includes inner exceptions, so a match
            // anywhere in the chain counts.
            var text = ex.ToString();
            return text.Contains("Unicode", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("UTF8", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("UTF-8", StringComparison.OrdinalIgnoreCase);
        }

        internal static string RemoveLineComments(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Works line by line and adds a newline after each line, so non-blank input always
            // comes back ending in one; Parse trims it.
            var builder = new StringBuilder();
            using var reader = new StringReader(value);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                builder.AppendLine(RemoveLineComment(line));
            }

            return builder.ToString();
        }

        private static string RemoveLineComment(string line)
        {
            var inString = false;
            var escaped = false;
            var quote = '\0';
            // The loop stops one character short of the end so line[i + 1] stays in range; a lone
            // final '/' cannot start a comment.
            for (var i = 0; i < line.Length - 1; i++)
            {
                var ch = line[i];
                // Inside a quoted string, a backslash escapes the next character and only the same
                // kind of quote closes the string, so the apostrophe in "it's" does not end it.
                if (inString)
                {
                    if (escaped)
                    {
                        escaped = false;
                    }
                    else if (ch == '\\')
                    {
                        escaped = true;
                    }
                    else if (ch == quote)
                    {
                        inString = false;
                    }
                    continue;
                }

                if (ch == '"' || ch == '\'')
                {
                    inString = true;
                    quote = ch;
                    continue;
                }

                // Cuts at the first // outside quotes: { "p": "a//b" } // note becomes { "p":
                // "a//b" } followed by the space before the comment.
                if (ch == '/' && line[i + 1] == '/')
                {
                    return line.Substring(0, i);
                }
            }

            return line;
        }

        /// <summary>
        /// Holds one parsed query: a pipeline when IsAggregate is true, otherwise a filter. The
        /// unused side is an empty document or list, never null.
        /// </summary>
        private sealed class MongoRuntimeQuery
        {
            private MongoRuntimeQuery(bool isAggregate, BsonDocument filter, List<BsonDocument> pipeline)
            {
                IsAggregate = isAggregate;
                Filter = filter;
                Pipeline = pipeline;
            }

            public bool IsAggregate { get; }
            public BsonDocument Filter { get; }
            public List<BsonDocument> Pipeline { get; }

            public static MongoRuntimeQuery FromFilter(BsonDocument filter)
            {
                return new MongoRuntimeQuery(false, filter, new List<BsonDocument>());
            }

            public static MongoRuntimeQuery FromPipeline(List<BsonDocument> pipeline)
            {
                return new MongoRuntimeQuery(true, new BsonDocument(), pipeline);
            }
        }
    }
}
