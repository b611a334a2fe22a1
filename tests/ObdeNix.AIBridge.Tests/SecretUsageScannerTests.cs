/*
 * Tests SecretUsageScanner on a JSON file placed in a uniquely named folder under prompt-settings
 * in the settings folder; the finally block deletes that folder.
 */
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services.Secrets;

namespace ObdeNix.AIBridge.Tests;

[Collection("Settings")]
public class SecretUsageScannerTests
{
    [Fact]
    public void FindsAndRemovesAPercentReference()
    {
        string folder = Path.Combine(AppPathSetting.Instance.SettingPath, "prompt-settings", "Scan" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "keys.json");
        File.WriteAllText(file, "{\"password\":\"%API_KEY%\",\"keys\":[\"a\",\"%API_KEY%\",\"b\"],\"other\":\"%API_KEYS%\",\"token\": \"%API_KEY%\"}");
        var scanner = new SecretUsageScanner();
        try
        {
            // Three references in one file give a single usage, whose path is relative to the
            // settings folder.
            SecretUsageLocation usage = Assert.Single(scanner.FindUsages("API_KEY"));
            Assert.Equal(Path.GetRelativePath(AppPathSetting.Instance.SettingPath, file), usage.RelativePath);

            scanner.RemoveSecretReferences("API_KEY");

            // Removal clears matching string values to "" and drops matching array items. It
            // leaves "%API_KEYS%" alone because the name must match exactly, and keeps the rest of
            // the text as written, such as the space after "token":.
            Assert.Equal("{\"password\":\"\",\"keys\":[\"a\",\"b\"],\"other\":\"%API_KEYS%\",\"token\": \"\"}", File.ReadAllText(file));
            Assert.Empty(scanner.FindUsages("API_KEY"));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
