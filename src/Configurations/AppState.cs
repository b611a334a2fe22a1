/*
 * Holds UI state (the selected prompt tab, layout orientation, group tab width and language code)
 * and saves it as indented JSON in state.json inside the current setting folder. Instance loads
 * the file once, on first access. Save writes the whole object and swallows every failure.
 */
using System.IO;
using Newtonsoft.Json;

namespace ObdeNix.AIBridge.Configurations;

public sealed class AppState
{
    private static AppState? _instance;
    public int SelectedPromptTabIndex { get; set; } = 0;
    /// <summary>
    /// Read on every access, so after the setting folder changes, Save writes to the new folder.
    /// </summary>
    private static string AppDataDirectory => AppPathSetting.Instance.SettingPath;

    private static string StateFilePath =>
        Path.Combine(AppDataDirectory, "state.json");

    public static AppState Instance
    {
        get
        {
            _instance ??= Load();
            return _instance;
        }
    }

    private static AppState Load()
    {
        try
        {
            if (!File.Exists(StateFilePath))
            {
                return new AppState();
            }

            var json = File.ReadAllText(StateFilePath);

            // Properties missing from the file keep their initializer values.
            return JsonConvert.DeserializeObject<AppState>(json)
                   ?? new AppState();
        }
        catch
        {
            // A read or parse failure hands the path to UnreadableSettingFiles and falls back to
            // defaults.
            UnreadableSettingFiles.Add(StateFilePath);
            return new AppState();
        }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(
                AppDataDirectory
            );

            var json = JsonConvert.SerializeObject(
                this,
                Formatting.Indented
            );

            UnreadableSettingFiles.KeepBeforeWrite(StateFilePath);
            File.WriteAllText(
                StateFilePath, json);
        }
        catch
        {
            // ignore
        }
    }

    public bool IsVerticalLayout { get; set; } = true;
    public int GroupTabWidth { get; set; } = 300;
    public string LanguageCode { get; set; } = "en";
}
