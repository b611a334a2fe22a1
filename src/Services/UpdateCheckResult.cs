/*
 * Immutable outcome of an update check. It can only be built through four factory methods: three
 * pair a status with fixed message text that includes the version, and Failed passes its message
 * through unchanged.
 */
namespace ObdeNix.AIBridge.Services;

public sealed class UpdateCheckResult
{
    private UpdateCheckResult(UpdateCheckStatus status, string message)
    {
        Status = status;
        Message = message;
    }

    public UpdateCheckStatus Status { get; }
    public string Message { get; }

    public static UpdateCheckResult Latest(string version)
    {
        return new UpdateCheckResult(UpdateCheckStatus.Latest, $"Phiên bản hiện tại là mới nhất ({version}).");
    }

    public static UpdateCheckResult Skipped(string version)
    {
        return new UpdateCheckResult(UpdateCheckStatus.Skipped, $"Có phiên bản mới {version}, nhưng bản cập nhật không bắt buộc.");
    }

    public static UpdateCheckResult Updating(string version)
    {
        return new UpdateCheckResult(UpdateCheckStatus.Updating, $"Đang cập nhật lên phiên bản {version}. Ứng dụng sẽ khởi động lại.");
    }

    public static UpdateCheckResult Failed(string message)
    {
        return new UpdateCheckResult(UpdateCheckStatus.Failed, message);
    }
}
