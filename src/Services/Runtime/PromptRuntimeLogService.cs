/*
 * Writes and reads per-prompt text logs under a "logs" folder in the application's settings path,
 * with one file per prompt per local day. Log appends a timestamped line under a shared lock and
 * then raises LogWritten for listeners, whether or not the file write worked. Start deletes log
 * files older than a year right away and schedules the same cleanup at each following local
 * midnight until Stop disposes the timer. Reads and cleanup swallow file errors, returning empty
 * text or skipping the item.
 */
using ObdeNix.AIBridge.Configurations;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ObdeNix.AIBridge.Services.Runtime
{
    public sealed class PromptRuntimeLogService
    {
        private static PromptRuntimeLogService _instance;
        /// <summary>
        /// Serialises appends from threads that use this instance; it does not coordinate with
        /// other processes.
        /// </summary>
        private readonly object _fileLock = new object();
        /// <summary>
        /// Non-null while daily cleanup is scheduled; Start checks it so repeated calls do not
        /// create a second timer.
        /// </summary>
        private Timer _cleanupTimer;

        private PromptRuntimeLogService()
        {
        }

        public static PromptRuntimeLogService Instance
        {
            get
            {
                _instance ??= new PromptRuntimeLogService();
                return _instance;
            }
        }

        public event EventHandler<PromptRuntimeLogEventArgs> LogWritten;

        private static string AppDataDirectory => AppPathSetting.Instance.SettingPath;
        private static string LogRootDirectory => Path.Combine(AppDataDirectory, "logs");

        public void Start()
        {
            // Cleanup runs on every Start call, even when the timer already exists.
            CleanupOldLogs();

            if (_cleanupTimer != null)
            {
                return;
            }

            // The first run comes at the next local midnight, then every 24 hours.
            _cleanupTimer = new Timer(
                _ => CleanupOldLogs(),
                null,
                GetDelayUntilNextMidnight(),
                TimeSpan.FromDays(1));
        }

        public void Stop()
        {
            _cleanupTimer?.Dispose();
            _cleanupTimer = null;
        }

        public string ReadTodayLog(PromptInfo prompt)
        {
            return ReadLog(prompt, DateTime.Now);
        }

        public string ReadLog(PromptInfo prompt, DateTime date)
        {
            return ReadLog(prompt.Id, prompt.Name, date);
        }

        public string ReadLog(string promptId, string promptName, DateTime date)
        {
            var path = GetLogFilePath(promptId, promptName, date);
            try
            {
                // A missing file and any read error both give an empty string.
                return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        public void Log(PromptInfo prompt, string message)
        {
            Log(prompt.Id, prompt.Name, message);
        }

        public void LogLocalized(PromptInfo prompt, string resourceKey, string fallback, params object[] args)
        {
            Log(prompt, LocalizationService.Format(resourceKey, fallback, args));
        }

        public void Log(string promptId, string promptName, string message)
        {
            // Without an id nothing is written and no event is raised.
            if (string.IsNullOrWhiteSpace(promptId))
            {
                return;
            }

            // One timestamp serves the line text, the file date and the event, so a line stamped
            // 23:59:59 lands in that day's file.
            var timestamp = DateTime.Now;
            var line = $"[{timestamp:yyyy-MM-dd HH:mm:ss}] {message}";
            try
            {
                var path = GetLogFilePath(promptId, promptName, timestamp);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                lock (_fileLock)
                {
                    File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
            }

            // Raised after the write attempt even when the write failed, and it carries the full
            // timestamped line.
            LogWritten?.Invoke(this, new PromptRuntimeLogEventArgs(promptId, line, timestamp));
        }

        private static string GetLogFilePath(string promptId, string promptName, DateTime date)
        {
            // The folder is "<id>_<name>", so after a prompt is renamed new lines go to a new
            // folder and earlier logs are no longer read under the new name.
            var promptDirectory = SanitizePathPart(promptId) + "_" + SanitizePathPart(promptName);
            var fileName = $"{date:yyyy-MM-dd}.txt";
            return Path.Combine(LogRootDirectory, promptDirectory, fileName);
        }

        private static string SanitizePathPart(string value)
        {
            // Blank parts become "prompt", invalid file-name characters become '_', and the result
            // is cut to 80 characters; id "a/b" with a blank name gives the folder "a_b_prompt".
            var safe = string.IsNullOrWhiteSpace(value) ? "prompt" : value.Trim();
            foreach (var ch in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(ch, '_');
            }

            return safe.Length <= 80 ? safe : safe.Substring(0, 80);
        }

        private static TimeSpan GetDelayUntilNextMidnight()
        {
            var now = DateTime.Now;
            var nextMidnight = now.Date.AddDays(1);
            var delay = nextMidnight - now;
            // Falls back to a full day if the delay is not positive; at 22:30 the delay is 1 h 30
            // min.
            return delay <= TimeSpan.Zero ? TimeSpan.FromDays(1) : delay;
        }

        private static void CleanupOldLogs()
        {
            try
            {
                if (!Directory.Exists(LogRootDirectory))
                {
                    return;
                }

                // Age is judged by last write time, so a file appended to recently survives
                // whatever date its name holds.
                var cutoff = DateTime.UtcNow.AddYears(-1);
                foreach (var file in Directory.GetFiles(LogRootDirectory, "*.txt", SearchOption.AllDirectories))
                {
                    var info = new FileInfo(file);
                    if (info.LastWriteTimeUtc < cutoff)
                    {
                        // A locked file is skipped, so the rest of the pass still runs.
                        try
                        {
                            info.Delete();
                        }
                        catch
                        {
                        }
                    }
                }

                // Longest paths come first, which puts children before parents, so a parent
                // emptied by deleting its child is removed in the same pass.
                foreach (var directory in Directory.GetDirectories(LogRootDirectory, "*", SearchOption.AllDirectories).OrderByDescending(path => path.Length))
                {
                    if (!Directory.EnumerateFileSystemEntries(directory).Any())
                    {
                        // Any failure here or while listing ends the pass through the outer catch;
                        // the next scheduled run tries again.
                        Directory.Delete(directory);
                    }
                }
            }
            catch
            {
            }
        }
    }

    public sealed class PromptRuntimeLogEventArgs : EventArgs
    {
        public PromptRuntimeLogEventArgs(string promptId, string message, DateTime timestamp)
        {
            PromptId = promptId;
            Message = message;
            Timestamp = timestamp;
        }

        public string PromptId { get; }
        public string Message { get; }
        public DateTime Timestamp { get; }
    }
}
