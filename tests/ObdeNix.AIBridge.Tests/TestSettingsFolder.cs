using System.Runtime.CompilerServices;

namespace ObdeNix.AIBridge.Tests;

/// <summary>
/// Points the program's settings folder (ApplicationData, which follows XDG_CONFIG_HOME on Linux)
/// at a fresh temporary folder before any settings singleton is read.
/// </summary>
internal static class TestSettingsFolder
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "obdenix-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        // On Windows ApplicationData is the user's own folder and no variable moves it, so the
        // tests would change the real settings there.
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The tests rewrite the settings folder, which on Windows is the user's own: run them on Linux or WSL.");

        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }
}
