using System.Net;
using System.Net.Sockets;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services;

namespace ObdeNix.AIBridge.Tests;

[Collection("Settings")]
public sealed class AutoUpdateServiceTests : IDisposable
{
    private readonly string _previousUpdateUrl = AppClientSetting.Instance.Setting.UpdateUrl;

    public void Dispose()
    {
        AppClientSetting.Instance.Setting.UpdateUrl = _previousUpdateUrl;
    }

    [Fact]
    public async Task CheckForUpdate_FailsWithAMessage_WhenNoAddressIsSet()
    {
        AppClientSetting.Instance.Setting.UpdateUrl = " ";

        var result = await AutoUpdateService.Instance.CheckForUpdateAsync(showUpToDateMessage: true);

        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
        Assert.False(string.IsNullOrWhiteSpace(result.Message));
    }

    [Fact]
    public async Task CheckForUpdate_Fails_WhenTheFeedCannotBeRead()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        AppClientSetting.Instance.Setting.UpdateUrl = $"http://127.0.0.1:{port}/update.json";

        var result = await AutoUpdateService.Instance.CheckForUpdateAsync(showUpToDateMessage: true);

        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
    }
}
