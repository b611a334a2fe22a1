/*
 * Finds and strips references of the form %name% to a named secret in the app's JSON settings
 * files. FindUsages checks a fixed list of labelled files, then scans several settings folders and
 * the plugin folder, and merges the hits by relative path so a labelled entry wins over a bare
 * scanned one. RemoveSecretReferences walks the same folders plus the URL button file, rewrites
 * only files whose text changes, and reports counts and failures as a message. Matching is exact
 * and case-sensitive on the trimmed name wrapped in percent signs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ObdeNix.AIBridge.Configurations;

namespace ObdeNix.AIBridge.Services.Secrets;

public sealed class SecretUsageScanner
{
    /// <summary>
    /// Paths use forward slashes and are relative to the settings folder; scanned hits are
    /// normalised to the same form so they merge with these entries.
    /// </summary>
    private static readonly SecretUsageLocation[] KnownLocations = new[]
    {
        new SecretUsageLocation { DisplayName = "Prompt content", RelativePath = "prompt-settings/Prompt1/PromptContent.json" },
        new SecretUsageLocation { DisplayName = "Quick actions", RelativePath = "prompt-settings/Prompt1/PromptQuick.json" },
        new SecretUsageLocation { DisplayName = "Send settings", RelativePath = "prompt-settings/Prompt1/PromptSend.json" },
        new SecretUsageLocation { DisplayName = "Shared URL button", RelativePath = "url-button-settings.json" },
        new SecretUsageLocation { DisplayName = "MCP settings", RelativePath = "tool-settings/Prompt1/MCP.json" },
        new SecretUsageLocation { DisplayName = "Datasource settings", RelativePath = "datasource-settings/Prompt1/Mongodb_Local.json" },
        new SecretUsageLocation { DisplayName = "Vector datasource settings", RelativePath = "datasource-settings/Prompt1/Vector_Local.json" },
        new SecretUsageLocation { DisplayName = "Scaffold prompt button", RelativePath = "scaffold-settings/Prompt1/ButtonSettings.json" },
    };

    public IReadOnlyList<SecretUsageLocation> FindUsages(string secretName)
    {
        if (string.IsNullOrWhiteSpace(secretName))
        {
            return Array.Empty<SecretUsageLocation>();
        }

        // Surrounding spaces are trimmed, so " API_KEY " searches for %API_KEY%.
        var token = "%" + secretName.Trim() + "%";
        var settingsPath = AppPathSetting.Instance.SettingPath;
        var usages = new List<SecretUsageLocation>();

        foreach (var location in KnownLocations)
        {
            var fullPath = Path.Combine(settingsPath, location.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(fullPath) && ReadText(fullPath).IndexOf(token, StringComparison.Ordinal) >= 0)
            {
                usages.Add(new SecretUsageLocation { DisplayName = location.DisplayName, RelativePath = location.RelativePath });
            }
        }

        usages.AddRange(FindJsonUsagesUnder(Path.Combine(settingsPath, "prompt-settings"), settingsPath, token));
        usages.AddRange(FindJsonUsagesUnder(Path.Combine(settingsPath, "tool-settings"), settingsPath, token));
        usages.AddRange(FindJsonUsagesUnder(Path.Combine(settingsPath, "datasource-settings"), settingsPath, token));
        usages.AddRange(FindJsonUsagesUnder(Path.Combine(settingsPath, "scaffold-settings"), settingsPath, token));
        usages.AddRange(FindJsonUsagesUnder(Path.Combine(settingsPath, "lib", "database"), settingsPath, token));
        usages.AddRange(FindJsonUsagesUnder(Path.Combine(settingsPath, "lib", "templates"), settingsPath, token));
        // Plugin files are made relative to the application base directory rather than the
        // settings folder.
        usages.AddRange(FindJsonUsagesUnder(StaticConfigurations.DefaultPluginFilesDirectory, StaticConfigurations.BaseDirectory, token));

        // Known locations were added first, so First keeps their DisplayName when a scan finds the
        // same file; entries found only by scanning have an empty DisplayName.
        return usages
            .GroupBy(location => location.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(location => location.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Unlike FindUsages, this visits every JSON file in the folders with no per-folder cap. A file
    /// that cannot be read or written is noted and the rest continue; the message counts all
    /// failures but names at most five.
    /// </summary>
    public string RemoveSecretReferences(string secretName)
    {
        if (string.IsNullOrWhiteSpace(secretName))
        {
            return "No secret name was provided.";
        }

        var token = "%" + secretName.Trim() + "%";
        var settingsPath = AppPathSetting.Instance.SettingPath;
        var changed = 0;
        var failed = new List<string>();

        foreach (var file in EnumerateSecretReferenceJsonFiles(settingsPath))
        {
            try
            {
                // The text is compared after removal and written only when it changed, so the
                // count reports files actually edited.
                var text = ReadText(file);
                var updated = RemoveReferencesFromJson(text, token);
                if (!string.Equals(text, updated, StringComparison.Ordinal))
                {
                    WriteText(file, updated);
                    changed++;
                }
            }
            catch (Exception ex)
            {
                failed.Add(Path.GetRelativePath(settingsPath, file) + ": " + ex.Message);
            }
        }

        return failed.Count == 0
            ? $"Removed '{token}' from {changed} JSON file(s)."
            : $"Removed '{token}' from {changed} JSON file(s), but {failed.Count} file(s) could not be updated:{Environment.NewLine}{string.Join(Environment.NewLine, failed.Take(5))}";
    }

    /// <summary>
    /// Lazy and capped at 1000 files per root; the enumerator is driven by hand so the cap can stop
    /// it, and finally disposes it even when the caller stops early.
    /// </summary>
    private IEnumerable<SecretUsageLocation> FindJsonUsagesUnder(string rootPath, string basePath, string token)
    {
        if (!Directory.Exists(rootPath))
        {
            yield break;
        }

        const int maxFilesPerRoot = 1000;
        var iterator = Directory.EnumerateFiles(rootPath, "*.json", SearchOption.AllDirectories).GetEnumerator();

        try
        {
            for (var scannedFiles = 0; scannedFiles < maxFilesPerRoot && iterator.MoveNext(); scannedFiles++)
            {
                var file = iterator.Current;
                if (ReadText(file).IndexOf(token, StringComparison.Ordinal) >= 0)
                {
                    yield return new SecretUsageLocation
                    {
                        RelativePath = Path.GetRelativePath(basePath, file).Replace(Path.DirectorySeparatorChar, '/')
                    };
                }
            }
        }
        finally
        {
            iterator.Dispose();
        }
    }

    /// <summary>
    /// Covers the same folders FindUsages scans, plus the URL button file; folders that do not
    /// exist are skipped.
    /// </summary>
    private IEnumerable<string> EnumerateSecretReferenceJsonFiles(string settingsPath)
    {
        var directories = new[]
        {
            Path.Combine(settingsPath, "prompt-settings"),
            Path.Combine(settingsPath, "tool-settings"),
            Path.Combine(settingsPath, "datasource-settings"),
            Path.Combine(settingsPath, "scaffold-settings"),
            Path.Combine(settingsPath, "lib", "database"),
            Path.Combine(settingsPath, "lib", "templates"),
            StaticConfigurations.DefaultPluginFilesDirectory
        };

        foreach (var directory in directories.Where(Directory.Exists))
        {
            foreach (var file in Directory.EnumerateFiles(directory, "*.json", SearchOption.AllDirectories))
            {
                yield return file;
            }
        }

        var urlButtonFile = Path.Combine(settingsPath, "url-button-settings.json");
        if (File.Exists(urlButtonFile))
        {
            yield return urlButtonFile;
        }
    }

    private static string ReadText(string file)
    {
        return File.ReadAllText(file, Encoding.UTF8);
    }

    private static void WriteText(string file, string content)
    {
        File.WriteAllText(file, content, Encoding.UTF8);
    }

    /// <summary>
    /// A property value becomes an empty string first, so the key keeps a value; example:
    /// {"key":"%X%","b":1} becomes {"key":"","b":1}. The comma forms go next so an array element
    /// and its separator vanish together; example: ["a","%X%","b"] becomes ["a","b"]. The bare form
    /// then removes any remaining quoted token.
    /// </summary>
    private static string RemoveReferencesFromJson(string text, string token)
    {
        // Only the first step is a regex, so only it escapes the token; $1 puts back the colon and
        // any whitespace after it.
        return Regex.Replace(text, "(:\\s*)\"" + Regex.Escape(token) + "\"", "$1\"\"")
            .Replace("\"" + token + "\",", string.Empty, StringComparison.Ordinal)
            .Replace(",\"" + token + "\"", string.Empty, StringComparison.Ordinal)
            .Replace("\"" + token + "\"", string.Empty, StringComparison.Ordinal);
    }
}

/// <summary>
/// Plain result row; DisplayName stays empty for files found only by scanning.
/// </summary>
public sealed class SecretUsageLocation
{
    public string DisplayName { get; set; } = "";
    public string RelativePath { get; set; } = "";
}
