namespace ObdeNix.AIBridge.Configurations;

/// <summary>
/// Folders fixed by where the program is installed.
/// </summary>
public static class StaticConfigurations
{
    public static string BaseDirectory => AppContext.BaseDirectory;

    public static string DefaultPluginFilesDirectory => Path.Combine(BaseDirectory, "plugins");
}
