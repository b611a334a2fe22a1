namespace ObdeNix.AIBridge.Tests;

/// <summary>
/// Tests that read or write the shared settings singletons run one after another.
/// </summary>
[CollectionDefinition("Settings")]
public sealed class SettingsCollection
{
}
