/*
 * Bundles a detected intent, its direct answer, and the reported datasource contexts.
 */
namespace ObdeNix.AIBridge.Services.Runtime;

public sealed record RuntimeIntentAnswer(
    RuntimeIntentType Intent,
    string Answer,
    IReadOnlyList<DatasourceRuntimeContext> DatasourceContexts);
