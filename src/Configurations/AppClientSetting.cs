using Newtonsoft.Json;

namespace ObdeNix.AIBridge.Configurations
{
    /// <summary>
    /// Holds the per-install client id and the update feed address kept in client.json.
    /// </summary>
    public sealed class AppClientSetting
    {
        private static AppClientSetting? _instance;

        private AppClientSetting()
        {
            Setting = Load();
        }

        public static AppClientSetting Instance => _instance ??= new AppClientSetting();

        public AppClientSettingData Setting { get; private set; }

        private static string AppDataDirectory => AppPathSetting.Instance.SettingPath;

        private static string ClientFilePath => Path.Combine(AppDataDirectory, "client.json");

        /// <summary>
        /// Returns a stable id, creating and saving one only when Setting.ClientId is blank.
        /// </summary>
        public string GetClientId()
        {
            if (string.IsNullOrWhiteSpace(Setting.ClientId))
            {
                Setting.ClientId = Guid.NewGuid().ToString();
                // Save swallows write errors, so an id that could not be written is replaced by a
                // new one on the next launch.
                Save();
            }

            return Setting.ClientId;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(AppDataDirectory);
                var json = JsonConvert.SerializeObject(Setting, Formatting.Indented);
                File.WriteAllText(ClientFilePath, json);
            }
            catch
            {
                // Client settings should not block startup when the local file is unavailable.
            }
        }

        private static AppClientSettingData Load()
        {
            try
            {
                // A missing file or a blank id leaves ClientId blank, so GetClientId creates the id
                // and saves it.
                if (!File.Exists(ClientFilePath))
                {
                    return new AppClientSettingData();
                }

                return JsonConvert.DeserializeObject<AppClientSettingData>(File.ReadAllText(ClientFilePath))
                    ?? new AppClientSettingData();
            }
            catch
            {
                // Any read or parse error yields a fresh id rather than an exception.
                return CreateDefaultSetting();
            }
        }

        private static AppClientSettingData CreateDefaultSetting()
        {
            return new AppClientSettingData
            {
                ClientId = Guid.NewGuid().ToString()
            };
        }
    }

    public sealed class AppClientSettingData
    {
        public string ClientId { get; set; } = string.Empty;

        /// <summary>
        /// Address of the update feed (UpdateAppInfo JSON). While blank, update checks fail without
        /// a request.
        /// </summary>
        public string UpdateUrl { get; set; } = string.Empty;
    }
}
