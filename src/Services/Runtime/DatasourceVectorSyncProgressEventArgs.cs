/*
 * Immutable event payload for one datasource vector sync progress report: identifiers, a stage
 * string, running counters, a completion flag and an error message. Every value is set once
 * through the constructor and read through get-only properties. Percent derives a clamped
 * completion share from the processed and total counts.
 */
using System;

namespace ObdeNix.AIBridge.Services.Runtime;

public sealed class DatasourceVectorSyncProgressEventArgs : EventArgs
{
    public DatasourceVectorSyncProgressEventArgs(
        string promptId,
        string datasourceId,
        string datasourceType,
        string datasourceName,
        string sourceKey,
        string stage,
        long processedCount,
        long? totalCount,
        long indexedCount,
        long skippedCount,
        long failedCount,
        long deletedCount,
        bool isCompleted,
        string errorMessage)
    {
        PromptId = promptId;
        DatasourceId = datasourceId;
        DatasourceType = datasourceType;
        DatasourceName = datasourceName;
        SourceKey = sourceKey;
        Stage = stage;
        ProcessedCount = processedCount;
        TotalCount = totalCount;
        IndexedCount = indexedCount;
        SkippedCount = skippedCount;
        FailedCount = failedCount;
        DeletedCount = deletedCount;
        IsCompleted = isCompleted;
        ErrorMessage = errorMessage;
    }

    public string PromptId { get; }
    public string DatasourceId { get; }
    public string DatasourceType { get; }
    public string DatasourceName { get; }
    public string SourceKey { get; }
    public string Stage { get; }
    public long ProcessedCount { get; }
    /// <summary>
    /// Null when the total is unknown, in which case Percent is also null.
    /// </summary>
    public long? TotalCount { get; }
    public long IndexedCount { get; }
    public long SkippedCount { get; }
    public long FailedCount { get; }
    public long DeletedCount { get; }
    public bool IsCompleted { get; }
    public string ErrorMessage { get; }

    public double? Percent
    {
        get
        {
            // A missing, zero or negative total gives no percentage, which also avoids dividing by
            // zero.
            if (!TotalCount.HasValue || TotalCount.Value <= 0)
                return null;

            // Example: 30 of 120 processed gives 25.0, while 150 of 120 would give 125 and is
            // clamped to 100.
            return Math.Clamp(ProcessedCount * 100.0 / TotalCount.Value, 0.0, 100.0);
        }
    }
}
