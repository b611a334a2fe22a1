/*
 * Loads the list of AI key entries from ai_keys.json in the settings folder when Instance is first
 * read, and writes the whole list back after every replacement. If the file is missing or cannot
 * be parsed, the list starts empty. A parse failure also passes the path to
 * UnreadableSettingFiles, while a failed write is ignored.
 */
using Newtonsoft.Json;

namespace ObdeNix.AIBridge.Configurations
{
    public sealed class AiKeySetting
    {
        private static AiKeySetting? _instance;
        private readonly object _lock = new();

        private AiKeySetting()
        {
            Setting = Load();
        }

        public static AiKeySetting Instance => _instance ??= new AiKeySetting();

        public AiKeySettingData Setting { get; private set; }

        private static string AppDataDirectory => AppPathSetting.Instance.SettingPath;

        private static string AiKeyFilePath => Path.Combine(AppDataDirectory, "ai_keys.json");

        public void ReplaceAll(IEnumerable<AiKeyInfo> aiKeys)
        {
            // The lock covers both the list swap and the save, so two ReplaceAll calls through
            // this instance cannot interleave their writes.
            lock (_lock)
            {
                Setting.AiKeys = aiKeys
                    .Select(key =>
                    {
                        // A blank or whitespace Id gets a new GUID string, and a non-blank Id is
                        // kept as given. The AiKeyInfo objects passed in are changed in place, not
                        // copied.
                        key.Id = string.IsNullOrWhiteSpace(key.Id) ? Guid.NewGuid().ToString() : key.Id;
                        return key;
                    })
                    .ToList();
                Save();
            }
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(AppDataDirectory);
                var json = JsonConvert.SerializeObject(Setting, Formatting.Indented);
                // Called with the target path while the old file contents are still on disk,
                // before they are overwritten.
                UnreadableSettingFiles.KeepBeforeWrite(AiKeyFilePath);
                File.WriteAllText(AiKeyFilePath, json);
            }
            catch
            {
                // Settings persistence should not block the relay flow.
            }
        }

        private static AiKeySettingData Load()
        {
            try
            {
                if (!File.Exists(AiKeyFilePath))
                {
                    return new AiKeySettingData();
                }

                // Text that deserializes to null, such as the literal null, falls back to an empty
                // list.
                return JsonConvert.DeserializeObject<AiKeySettingData>(File.ReadAllText(AiKeyFilePath))
                    ?? new AiKeySettingData();
            }
            catch
            {
                // The empty default is not written here, so the unreadable file stays until the
                // next Save.
                UnreadableSettingFiles.Add(AiKeyFilePath);
                return new AiKeySettingData();
            }
        }
    }

    public sealed class AiKeySettingData
    {
        public List<AiKeyInfo> AiKeys { get; set; } = [];
    }

    public sealed class AiKeyInfo
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Provider { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
        public string BaseUrl { get; set; } = string.Empty;
        public string ModelName { get; set; } = string.Empty;
    }
}
