namespace ObdeNix.AIBridge.Tests;

/// <summary>
/// Tests that touch the settings singletons, or files under the settings folder such as the vector
/// index, run one at a time.
/// </summary>
[CollectionDefinition("Settings")]
public sealed class SettingsCollection
{
}
