using Newtonsoft.Json;
using ObdeNix.AIBridge.Configurations;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeNix.AIBridge.Services;

/// <summary>
/// Checks the update feed named by UpdateUrl in client.json. A newer mandatory version is started
/// with its command as arguments and the program shuts down; a newer optional one is only reported.
/// </summary>
public sealed class AutoUpdateService
{
    private static AutoUpdateService? _instance;
    private readonly HttpClient _httpClient = new HttpClient();
    private CancellationTokenSource _stopTokenSource = new CancellationTokenSource();

    private AutoUpdateService()
    {
        Version? version = typeof(AutoUpdateService).Assembly.GetName().Version;
        CurrentVersion = version == null ? "0.0.0" : version.ToString(3);
    }

    public static AutoUpdateService Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new AutoUpdateService();
            }
            return _instance;
        }
    }

    public string CurrentVersion { get; }

    /// <summary>
    /// Runs one check in the background. Its result is not shown; only a mandatory update acts.
    /// </summary>
    public void Start()
    {
        _stopTokenSource = new CancellationTokenSource();
        _ = Task.Run(() => CheckForUpdateAsync(showUpToDateMessage: false));
    }

    /// <summary>
    /// Cancels a check that is still waiting for the feed.
    /// </summary>
    public void Stop()
    {
        _stopTokenSource.Cancel();
    }

    /// <summary>
    /// Never throws: any failure comes back as a Failed result. The caller shows the message;
    /// showUpToDateMessage tells a user's check (true) from the background one.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync(bool showUpToDateMessage)
    {
        try
        {
            AppClientSetting clientSetting = AppClientSetting.Instance;
            string updateUrl = clientSetting.Setting.UpdateUrl?.Trim() ?? string.Empty;
            if (updateUrl.Length == 0)
            {
                return UpdateCheckResult.Failed("Chưa cấu hình địa chỉ cập nhật (UpdateUrl trong client.json).");
            }

            // The install's client id goes with the request, so the feed can tell installs apart.
            string requestUrl = updateUrl + (updateUrl.Contains('?') ? "&" : "?") +
                                "clientId=" + Uri.EscapeDataString(clientSetting.GetClientId());
            string json = await _httpClient.GetStringAsync(requestUrl, _stopTokenSource.Token);
            UpdateAppInfo? info = JsonConvert.DeserializeObject<UpdateAppInfo>(json);
            if (info == null || !TryParseVersion(info.Version, out Version latestVersion))
            {
                return UpdateCheckResult.Failed($"Thông tin cập nhật không có phiên bản hợp lệ: {info?.Version}");
            }

            TryParseVersion(CurrentVersion, out Version currentVersion);
            if (latestVersion <= currentVersion)
            {
                return UpdateCheckResult.Latest(CurrentVersion);
            }

            if (info.Mandatory?.Value != true)
            {
                return UpdateCheckResult.Skipped(info.Version);
            }

            Process.Start(new ProcessStartInfo(info.Url, info.Command) { UseShellExecute = true });
            ShutdownApplication();
            return UpdateCheckResult.Updating(info.Version);
        }
        catch (Exception ex)
        {
            return UpdateCheckResult.Failed($"Kiểm tra cập nhật thất bại: {ex.Message}");
        }
    }

    /// <summary>
    /// Missing parts count as 0 and a leading "v" is ignored, so "v1.2" equals "1.2.0.0".
    /// </summary>
    private static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        if (!Version.TryParse(text?.Trim().TrimStart('v', 'V'), out Version? parsed))
        {
            return false;
        }

        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }

    /// <summary>
    /// Kept apart and not inlined so that WPF is loaded only when an update is really installed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShutdownApplication()
    {
        System.Windows.Application? application = System.Windows.Application.Current;
        application?.Dispatcher.BeginInvoke(() => application.Shutdown());
    }
}
