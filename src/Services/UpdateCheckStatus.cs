/*
 * Outcome states that an application update check can report.
 */
namespace ObdeNix.AIBridge.Services;

public enum UpdateCheckStatus
{
    Latest,
    Skipped,
    Updating,
    Failed,
}
