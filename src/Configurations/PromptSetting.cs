/*
 * Holds the prompt definitions in memory and persists them to prompts.json in the setting folder.
 * The instance loads the file on first access. Each mutator takes the instance lock, fills in a
 * missing Id or timestamps, changes Setting.Prompts and rewrites the whole file through Save. An
 * absent, null or unreadable file gives an empty prompt list; an unreadable one is also passed to
 * UnreadableSettingFiles. PromptInfo and PromptDataSourceInfo carry the per-prompt request,
 * response and datasource options that are saved.
 */
using Newtonsoft.Json;

namespace ObdeNix.AIBridge.Configurations
{
    public sealed class PromptSetting
    {
        private static PromptSetting? _instance;

        private static readonly object _instanceLock = new object();

        private readonly object _lock = new object();

        private PromptSetting()
        {
            Setting = Load();
        }

        public static PromptSetting Instance
        {
            get
            {
                // Locked so that two threads touching Instance first at the same moment share one
                // instance.
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new PromptSetting();
                    }

                    return _instance;
                }
            }
        }

        public PromptSettingData Setting { get; private set; }

        private static string AppDataDirectory => AppPathSetting.Instance.SettingPath;

        private static string PromptFilePath => Path.Combine(AppDataDirectory, "prompts.json");

        public void ReplaceAll(IEnumerable<PromptInfo> prompts)
        {
            lock (_lock)
            {
                // Uses the given objects themselves. A blank Id gets a GUID, and a default
                // CreatedAt or UpdatedAt gets the current local time, while values already set are
                // kept. ToList runs this inside the lock, before Save.
                Setting.Prompts = prompts.Select(prompt =>
                {
                    prompt.Id = string.IsNullOrWhiteSpace(prompt.Id) ? Guid.NewGuid().ToString() : prompt.Id;
                    prompt.CreatedAt = prompt.CreatedAt == default ? DateTime.Now : prompt.CreatedAt;
                    prompt.UpdatedAt = prompt.UpdatedAt == default ? DateTime.Now : prompt.UpdatedAt;
                    return prompt;
                }).ToList();
                Save();
            }
        }

        public PromptInfo AddPrompt(PromptInfo prompt)
        {
            lock (_lock)
            {
                prompt.Id = string.IsNullOrWhiteSpace(prompt.Id) ? Guid.NewGuid().ToString() : prompt.Id;
                prompt.CreatedAt = prompt.CreatedAt == default ? DateTime.Now : prompt.CreatedAt;
                // CreatedAt is kept when already set, but UpdatedAt is reset to the current time
                // on every add.
                prompt.UpdatedAt = DateTime.Now;
                Setting.Prompts.Add(prompt);
                Save();
                return prompt;
            }
        }

        public void UpdatePrompt(PromptInfo prompt)
        {
            lock (_lock)
            {
                // An Id with no stored match falls through to AddPrompt. That call is allowed
                // while the lock is held because C# locks are re-entrant.
                PromptInfo? existing = Setting.Prompts.FirstOrDefault(item => item.Id == prompt.Id);
                if (existing == null)
                {
                    AddPrompt(prompt);
                    return;
                }

                // The incoming object replaces the stored one at the same position, so list order
                // is kept. Its CreatedAt is taken from the stored entry, whatever the caller sent.
                int index = Setting.Prompts.IndexOf(existing);
                prompt.CreatedAt = existing.CreatedAt;
                prompt.UpdatedAt = DateTime.Now;
                Setting.Prompts[index] = prompt;
                Save();
            }
        }

        public bool DeletePrompt(string id)
        {
            lock (_lock)
            {
                // Removes only the first prompt with this Id, and returns false without saving
                // when none matches.
                PromptInfo? prompt = Setting.Prompts.FirstOrDefault(item => item.Id == id);
                if (prompt == null)
                {
                    return false;
                }

                Setting.Prompts.Remove(prompt);
                Save();
                return true;
            }
        }

        public PromptInfo? FindPromptById(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            lock (_lock)
            {
                return Setting.Prompts.FirstOrDefault(prompt => prompt.Id == id);
            }
        }

        /// <summary>
        /// Errors from creating the folder, serializing or writing are swallowed, leaving the
        /// in-memory list ahead of the file.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(AppDataDirectory);
                string json = JsonConvert.SerializeObject(Setting, Formatting.Indented);
                UnreadableSettingFiles.KeepBeforeWrite(PromptFilePath);
                File.WriteAllText(PromptFilePath, json);
            }
            catch
            {
            }
        }

        private static PromptSettingData Load()
        {
            try
            {
                if (!File.Exists(PromptFilePath))
                {
                    return new PromptSettingData();
                }

                string json = File.ReadAllText(PromptFilePath);
                return JsonConvert.DeserializeObject<PromptSettingData>(json) ?? new PromptSettingData();
            }
            catch
            {
                UnreadableSettingFiles.Add(PromptFilePath);
                return new PromptSettingData();
            }
        }
    }

    public sealed class PromptSettingData
    {
        public List<PromptInfo> Prompts { get; set; } = new List<PromptInfo>();
    }

    public sealed class PromptInfo
    {
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string? GroupId { get; set; }

        public string AiProvider { get; set; } = string.Empty;

        public string EmbeddingModel { get; set; } = string.Empty;

        public string OutputLanguage { get; set; } = "Auto";

        public bool EnableStreaming { get; set; }

        public string SystemMessage { get; set; } = string.Empty;

        public string PromptText { get; set; } = string.Empty;

        /// <summary>
        /// New prompts, and saved ones whose JSON lacks this field, start with the shared default
        /// text, because Json.NET only sets properties present in the file.
        /// </summary>
        public string ChatUserMessage { get; set; } = ChatPromptDefaults.UserMessage;

        public string ChatPayloadJson { get; set; } = ChatPromptDefaults.PayloadJson;

        public string Endpoint { get; set; } = string.Empty;

        public string Method { get; set; } = "POST";

        public bool RequireAuth { get; set; } = true;

        public string ContentType { get; set; } = "application/json";

        public string Encoding { get; set; } = "utf-8";

        public string ResponseFormat { get; set; } = "Json";

        public string CorsPolicy { get; set; } = string.Empty;

        public int? MaxResponseLength { get; set; }

        public bool IsStarted { get; set; } = true;

        public List<PromptDataSourceInfo> DataSources { get; set; } = new List<PromptDataSourceInfo>();

        /// <summary>
        /// AddPrompt and ReplaceAll treat default(DateTime) here as not set and replace it with the
        /// current time.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }
    }

    public sealed class PromptDataSourceInfo
    {
        public string Id { get; set; } = string.Empty;

        public string Type { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Source { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public bool IsEnabled { get; set; } = true;

        public bool EnableAutoSync { get; set; }

        public string SyncIntervalMinutes { get; set; } = string.Empty;

        /// <summary>
        /// Per-datasource options kept as a raw JSON object and serialized as-is into prompts.json.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject Settings { get; set; } = new Newtonsoft.Json.Linq.JObject();
    }
}
