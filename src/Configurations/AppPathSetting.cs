/*
 * Keeps the folder where the app's setting files live, recorded in a small bootstrap JSON file at
 * a fixed place in the default roaming application-data folder, independent of the chosen folder.
 * The singleton reads that file once, on first access. Other settings classes read SettingPath to
 * build their own file paths. ChangeSettingPath normalizes the requested folder and refuses
 * nesting. It then moves the existing files across, swaps the in-memory Setting and rewrites the
 * bootstrap file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Newtonsoft.Json;

namespace ObdeNix.AIBridge.Configurations;

public sealed class AppPathSetting
{
    
    private const string AppDataFolderName = "ObdeNix.AIBridge";
    private const string SettingFileName = "setting_path.json";

    private static AppPathSetting? _instance;
    /// <summary>
    /// Guards only the Setting swap and the bootstrap write; the path checks and file moves run
    /// before the lock is taken.
    /// </summary>
    private readonly object _lock = new();

    private AppPathSetting()
    {
        Setting = Load();
    }

    public static AppPathSetting Instance
    {
        get
        {
            _instance ??= new AppPathSetting();
            return _instance;
        }
    }

    public AppPathSettingData Setting { get; private set; }

    public string SettingPath => Setting.SettingPath;

    public static string DefaultSettingPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppDataFolderName);

    /// <summary>
    /// Lives under DefaultSettingPath, so it is never moved with the data folder;
    /// MoveDirectoryContent skips it and keeps the default folder.
    /// </summary>
    private static string BootstrapFilePath =>
        Path.Combine(DefaultSettingPath, SettingFileName);

    public void ChangeSettingPath(string newSettingPath)
    {
        // Both sides are normalized, so "D:\Data" and "d:\data\ObdeNix.AIBridge\" count as the
        // same folder and nothing is moved.
        var normalizedPath = NormalizePath(newSettingPath);
        var oldPath = NormalizePath(SettingPath);

        if (
            string.Equals(
                oldPath,
                normalizedPath,
                StringComparison.OrdinalIgnoreCase
            )
        )
        {
            return;
        }

        // Validation throws before any file is touched, and if copying throws, Setting and the
        // bootstrap file still point at the old folder.
        ValidateMigrationPath(oldPath, normalizedPath);
        MoveDirectoryContent(oldPath, normalizedPath);

        lock (_lock)
        {
            Setting = new AppPathSettingData
            {
                SettingPath = normalizedPath
            };

            // Runs right after the swap, and its exceptions reach the caller because Save has no
            // try block.
            Save();
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(DefaultSettingPath);

        var json = JsonConvert.SerializeObject(
            Setting,
            Formatting.Indented
        );

        File.WriteAllText(BootstrapFilePath, json);
    }

    private static AppPathSettingData Load()
    {
        try
        {
            if (!File.Exists(BootstrapFilePath))
            {
                return new AppPathSettingData
                {
                    SettingPath = DefaultSettingPath
                };
            }

            var json = File.ReadAllText(BootstrapFilePath);
            // A literal null in the file yields a fresh object whose SettingPath defaults to
            // DefaultSettingPath.
            var data = JsonConvert.DeserializeObject<AppPathSettingData>(json)
                       ?? new AppPathSettingData();

            // A missing or blank SettingPath in the JSON also becomes the default folder here.
            data.SettingPath = NormalizePath(data.SettingPath);

            return data;
        }
        catch
        {
            // Any read or parse failure falls back to the default folder, and the file is not
            // passed to UnreadableSettingFiles.
            return new AppPathSettingData
            {
                SettingPath = DefaultSettingPath
            };
        }
    }

    /// <summary>
    /// Applies the same normalization that ChangeSettingPath uses, so callers get the exact path
    /// that would be stored.
    /// </summary>
    public static string NormalizeSettingPath(string path)
    {
        return NormalizePath(path);
    }

    /// <summary>
    /// A blank path means the default folder. The result is absolute, has no trailing separator and
    /// always ends in the app folder name. Example: "%TEMP%\x\" becomes
    /// "&lt;temp&gt;\x\ObdeNix.AIBridge".
    /// </summary>
    private static string NormalizePath(string path)
    {
        var expandedPath = string.IsNullOrWhiteSpace(path)
            ? DefaultSettingPath
            : Environment.ExpandEnvironmentVariables(path.Trim());

        // A drive root keeps its separator, so "D:\" becomes "D:\ObdeNix.AIBridge".
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(expandedPath));

        if (!string.Equals(
                Path.GetFileName(fullPath),
                AppDataFolderName,
                StringComparison.OrdinalIgnoreCase
            ))
        {
            fullPath = Path.Combine(fullPath, AppDataFolderName);
        }

        return fullPath;
    }

    private static void ValidateMigrationPath(string oldPath, string newPath)
    {
        // Checked in both directions, so neither folder may lie inside the other, and equal paths
        // are rejected too.
        if (IsSameOrChildPath(newPath, oldPath) ||
            IsSameOrChildPath(oldPath, newPath))
        {
            throw new InvalidOperationException(
                "SettingPath mới không được nằm trong SettingPath cũ hoặc ngược lại."
            );
        }
    }

    private static bool IsSameOrChildPath(string path, string possibleParent)
    {
        // The added separator stops a sibling prefix from matching:
        // "C:\a\ObdeNix.AIBridgeX\ObdeNix.AIBridge\" does not start with "C:\a\ObdeNix.AIBridge\",
        // though it would without the trailing separators.
        var normalizedPath = EnsureTrailingSeparator(path);
        var normalizedParent = EnsureTrailingSeparator(possibleParent);

        return normalizedPath.StartsWith(
            normalizedParent,
            StringComparison.OrdinalIgnoreCase
        );
    }

    private static string EnsureTrailingSeparator(string path)
    {
        var normalized =
            path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        return normalized + Path.DirectorySeparatorChar;
    }

    private static void MoveDirectoryContent(string oldPath, string newPath)
    {
        // The target is created even when the old folder is missing, so the new folder exists
        // after every change that passes validation.
        Directory.CreateDirectory(newPath);

        if (!Directory.Exists(oldPath))
        {
            return;
        }

        // Copies every file first, overwriting same-named files in the target, and only then
        // deletes, so a failed copy leaves all the originals in place.
        var files = Directory.GetFiles(
            oldPath,
            "*",
            SearchOption.AllDirectories
        );

        foreach (var filePath in files)
        {
            if (IsBootstrapFile(filePath))
            {
                continue;
            }

            var relativePath = Path.GetRelativePath(oldPath, filePath);
            var targetFilePath = Path.Combine(newPath, relativePath);
            var targetDirectory = Path.GetDirectoryName(targetFilePath)!;

            Directory.CreateDirectory(targetDirectory);

            File.Copy(filePath, targetFilePath, overwrite: true);
        }

        // The files are listed again here rather than reusing the earlier array; delete failures
        // from locks or permissions are ignored, and those files stay behind.
        foreach (var filePath in Directory.GetFiles(
                     oldPath,
                     "*",
                     SearchOption.AllDirectories
                 ))
        {
            if (IsBootstrapFile(filePath))
            {
                continue;
            }

            TryDeleteFile(filePath);
        }

        var directories = Directory.GetDirectories(
            oldPath,
            "*",
            SearchOption.AllDirectories
        );

        // Longest paths first puts children before parents, for example old\a\b before old\a, so
        // each parent can become empty before its turn.
        foreach (var directoryPath in directories.OrderByDescending(path => path.Length))
        {
            TryDeleteDirectoryIfEmpty(directoryPath);
        }

        // The default folder is never removed, because it holds the bootstrap file.
        if (!IsDefaultSettingPath(oldPath) &&
            !Directory.EnumerateFileSystemEntries(oldPath).Any())
        {
            TryDeleteDirectoryIfEmpty(oldPath);
        }
    }

    private static void TryDeleteFile(string filePath)
    {
        try
        {
            File.Delete(filePath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static void TryDeleteDirectoryIfEmpty(string directoryPath)
    {
        try
        {
            if (Directory.Exists(directoryPath) &&
                !Directory.EnumerateFileSystemEntries(directoryPath).Any())
            {
                Directory.Delete(directoryPath);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Compares full paths case-insensitively, so the bootstrap file is skipped when the old folder
    /// is the default one and contains it.
    /// </summary>
    private static bool IsBootstrapFile(string path)
    {
        return string.Equals(
            Path.GetFullPath(path),
            Path.GetFullPath(BootstrapFilePath),
            StringComparison.OrdinalIgnoreCase
        );
    }

    private static bool IsDefaultSettingPath(string path)
    {
        return string.Equals(
            NormalizePath(path),
            NormalizePath(DefaultSettingPath),
            StringComparison.OrdinalIgnoreCase
        );
    }
}

public sealed class AppPathSettingData
{
    /// <summary>
    /// The default comes from the static DefaultSettingPath rather than Instance, so creating this
    /// object inside Load does not re-enter the singleton.
    /// </summary>
    public string SettingPath { get; set; } = AppPathSetting.DefaultSettingPath;
}
