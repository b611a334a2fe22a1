using System.Net;
using System.Net.Sockets;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services;
using ObdeNix.AIBridge.StandIn;

namespace ObdeNix.AIBridge.Tests;

[Collection("Settings")]
public sealed class AutoUpdateServiceTests : IDisposable
{
    /// <summary>
    /// Restored in Dispose, since the update URL is a shared setting.
    /// </summary>
    private readonly string _previousUpdateUrl = AppClientSetting.Instance.Setting.UpdateUrl;

    public void Dispose()
    {
        AppClientSetting.Instance.Setting.UpdateUrl = _previousUpdateUrl;
    }

    [Fact]
    public async Task CheckForUpdate_FailsWithAMessage_WhenNoAddressIsSet()
    {
        // A whitespace-only address counts as no address.
        AppClientSetting.Instance.Setting.UpdateUrl = " ";

        var result = await AutoUpdateService.Instance.CheckForUpdateAsync(showUpToDateMessage: true);

        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
        Assert.False(string.IsNullOrWhiteSpace(result.Message));
    }

    [Fact]
    public async Task CheckForUpdate_Fails_WhenTheFeedCannotBeRead()
    {
        // Binding port 0 yields a free port; stopping the listener leaves nothing there, so the
        // request is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        AppClientSetting.Instance.Setting.UpdateUrl = $"http://127.0.0.1:{port}/update.json";

        var result = await AutoUpdateService.Instance.CheckForUpdateAsync(showUpToDateMessage: true);

        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
    }

    [Theory]
    [InlineData("same", UpdateCheckStatus.Latest)]
    [InlineData("newer", UpdateCheckStatus.Skipped)]
    public async Task CheckForUpdate_ComparesTheFeedVersionWithTheCurrentOne(string feed, UpdateCheckStatus expected)
    {
        Version current = Version.Parse(AutoUpdateService.Instance.CurrentVersion);
        // "newer" raises the minor part and zeroes the build, e.g. 1.4.2 becomes 1.5.0.
        string version = feed == "same" ? current.ToString() : new Version(current.Major, current.Minor + 1, 0).ToString();
        // A unique name keeps runs from reading each other's feed.
        string file = Path.Combine(TestSettingsFolder.Root, "update-" + Guid.NewGuid().ToString("N") + ".json");
        // Feed shape: version, url, and mandatory as an object with a value.
        File.WriteAllText(file, "{\"version\":\"" + version + "\",\"url\":\"setup.exe\",\"mandatory\":{\"value\":false}}");
        using var server = StandInServer.Start(httpPort: 0, mongoPort: null, updateFile: file);
        AppClientSetting.Instance.Setting.UpdateUrl = server.UpdateUrl;

        var result = await AutoUpdateService.Instance.CheckForUpdateAsync(showUpToDateMessage: true);

        Assert.Equal(expected, result.Status);
    }
}
