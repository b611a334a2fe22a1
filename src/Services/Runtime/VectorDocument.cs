/*
 * Mutable data holder for one stored text record, with its source details, content, row values and
 * embedding details; it has no behavior of its own.
 */
using System.Collections.Generic;

namespace ObdeNix.AIBridge.Services.Runtime
{
    public sealed class VectorDocument
    {
        public long VectorRowId { get; set; }
        /// <summary>
        /// String properties start as empty strings rather than null, so unset values read as empty
        /// text.
        /// </summary>
        public string PromptId { get; set; } = string.Empty;
        public string DatasourceId { get; set; } = string.Empty;
        public string DatasourceType { get; set; } = string.Empty;
        public string DatasourceName { get; set; } = string.Empty;
        public string SourceKey { get; set; } = string.Empty;
        public string RecordKey { get; set; } = string.Empty;
        public string SourceModifiedUtc { get; set; } = string.Empty;
        public long SourceFileSize { get; set; }
        public string Content { get; set; } = string.Empty;
        public string RowJson { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty dictionary; individual values may be null.
        /// </summary>
        public Dictionary<string, object?> Row { get; set; } = new Dictionary<string, object?>();
        public int EmbeddingDimension { get; set; }
        public string EmbeddingModelId { get; set; } = string.Empty;
        /// <summary>
        /// Only set and read by callers; nothing here computes it.
        /// </summary>
        public double Distance { get; set; }
    }
}
