/*
 * Keeps the general options in general.json and mirrors the start-with-Windows flag into the
 * current user's Run registry key. Update is the write path: it normalizes the data, saves the
 * file, applies the registry entry and then raises SettingChanged so listeners read the new
 * Setting. Load runs once, when Instance is first read. A missing or unparsable file gives the
 * defaults, and a parse failure also passes the path to UnreadableSettingFiles.
 */
using Microsoft.Win32;
using Newtonsoft.Json;

namespace ObdeNix.AIBridge.Configurations
{
    public sealed class AppGeneralSetting
    {
        private const string StartupRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Name of the Run value that holds the quoted path of the executable.
        /// </summary>
        private const string StartupValueName = "ObdeNix.AIBridge";
        private static AppGeneralSetting? _instance;

        private AppGeneralSetting()
        {
            Setting = Load();
        }

        public static AppGeneralSetting Instance => _instance ??= new AppGeneralSetting();

        /// <summary>
        /// Raised only by Update, after the file and registry steps. It fires even if those steps
        /// failed, because both swallow their errors.
        /// </summary>
        public event EventHandler? SettingChanged;

        public AppGeneralSettingData Setting { get; private set; }

        private static string AppDataDirectory => AppPathSetting.Instance.SettingPath;

        private static string SettingFilePath => Path.Combine(AppDataDirectory, "general.json");

        public void Update(AppGeneralSettingData setting)
        {
            // Normalize changes and returns the same object, so the caller's instance becomes
            // Setting.
            Setting = Normalize(setting);
            Save();
            // Must follow the assignment, because the registration reads Setting.StartWithWindows.
            ApplyStartupRegistration();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(AppDataDirectory);
                var json = JsonConvert.SerializeObject(Setting, Formatting.Indented);
                UnreadableSettingFiles.KeepBeforeWrite(SettingFilePath);
                File.WriteAllText(SettingFilePath, json);
            }
            catch
            {
                // Settings should not block UI save; registry registration may still apply.
            }
        }

        public void ApplyStartupRegistration()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(StartupRegistryKey, true);
                // If the Run key cannot be opened, OpenSubKey returns null and nothing changes.
                if (key is null)
                {
                    return;
                }

                if (!Setting.StartWithWindows)
                {
                    // Passing false means turning the option off when no value was ever registered
                    // does nothing instead of throwing.
                    key.DeleteValue(StartupValueName, false);
                    return;
                }

                // Environment.ProcessPath can be null, so the main module's file name is tried
                // next.
                var executablePath = Environment.ProcessPath ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(executablePath))
                {
                    return;
                }

                // The quotes keep a path that contains spaces read as one command.
                key.SetValue(StartupValueName, $"\"{executablePath}\"");
            }
            catch
            {
                // Registry access can fail in restricted environments.
            }
        }

        private static AppGeneralSettingData Load()
        {
            try
            {
                if (!File.Exists(SettingFilePath))
                {
                    return CreateDefaultSetting();
                }

                var setting = JsonConvert.DeserializeObject<AppGeneralSettingData>(File.ReadAllText(SettingFilePath))
                    ?? CreateDefaultSetting();
                // Normalization also runs on loaded data, so a stored AutoLogoutMinutes of 0 is
                // read as 1.
                return Normalize(setting);
            }
            catch
            {
                UnreadableSettingFiles.Add(SettingFilePath);
                return CreateDefaultSetting();
            }
        }

        private static AppGeneralSettingData Normalize(AppGeneralSettingData setting)
        {
            // Clamps the value to at least 1: 0 or -5 becomes 1, while 30 stays 30.
            setting.AutoLogoutMinutes = Math.Max(1, setting.AutoLogoutMinutes);
            return setting;
        }

        private static AppGeneralSettingData CreateDefaultSetting()
        {
            return new AppGeneralSettingData();
        }
    }

    public sealed class AppGeneralSettingData
    {
        public bool StartWithWindows { get; set; }
        public bool MinimizeToTrayOnClose { get; set; } = true;
        public int AutoLogoutMinutes { get; set; } = 30;
    }
}
