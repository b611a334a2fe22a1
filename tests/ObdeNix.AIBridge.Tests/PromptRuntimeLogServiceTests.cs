/*
 * Tests PromptRuntimeLogService. Log appends a timestamped line to today's file in a folder named
 * from the prompt's Id and Name under logs, and Start removes files in that folder older than a
 * year.
 */
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services.Runtime;

namespace ObdeNix.AIBridge.Tests;

[Collection("Settings")]
public sealed class PromptRuntimeLogServiceTests
{
    [Fact]
    public void LoggedLineIsReadBackForToday_AndStartDeletesOnlyFilesPastAYear()
    {
        var prompt = new PromptInfo { Id = Guid.NewGuid().ToString("N"), Name = "orders" };
        PromptRuntimeLogService.Instance.Log(prompt, "request received");
        string oldFile = Path.Combine(AppPathSetting.Instance.SettingPath, "logs", prompt.Id + "_orders", "2020-01-01.txt");
        // The folder exists because Log created it. The old file's write time is set one year and
        // one day back, just past the limit.
        File.WriteAllText(oldFile, "old");
        File.SetLastWriteTimeUtc(oldFile, DateTime.UtcNow.AddYears(-1).AddDays(-1));

        PromptRuntimeLogService.Instance.Start();
        PromptRuntimeLogService.Instance.Stop();

        Assert.False(File.Exists(oldFile));
        // Today's file survives Start and holds exactly one line: the bracketed time followed by
        // the message.
        Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] request received\r?\n$", PromptRuntimeLogService.Instance.ReadLog(prompt, DateTime.Now));
    }
}
