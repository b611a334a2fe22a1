/*
 * Keeps the prompt groups in memory and persists them as groups.json in the application's setting
 * folder. The instance loads the file on first use. The add, update, delete and replace methods
 * take the instance lock, change Setting.Groups and then call Save, which rewrites the whole file.
 * A missing or null file gives an empty list. A file that fails to load is passed to
 * UnreadableSettingFiles and also gives an empty list. A group that arrives without an Id gets a
 * new GUID.
 */
using Newtonsoft.Json;

namespace ObdeNix.AIBridge.Configurations
{
    public sealed class GroupSetting
    {
        private static GroupSetting? _instance;

        private readonly object _lock = new object();

        private GroupSetting()
        {
            Setting = Load();
        }

        public static GroupSetting Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new GroupSetting();
                }

                return _instance;
            }
        }

        public GroupSettingData Setting { get; private set; }

        private static string AppDataDirectory => AppPathSetting.Instance.SettingPath;

        private static string GroupFilePath => Path.Combine(AppDataDirectory, "groups.json");

        /// <summary>
        /// Keeps the given group objects themselves, giving any with a blank Id a new GUID. ToList
        /// runs that step inside the lock, before Save writes the result.
        /// </summary>
        public void ReplaceAll(IEnumerable<PromptGroupInfo> groups)
        {
            lock (_lock)
            {
                Setting.Groups = groups.Select(group =>
                {
                    group.Id = string.IsNullOrWhiteSpace(group.Id) ? Guid.NewGuid().ToString() : group.Id;
                    return group;
                }).ToList();
                Save();
            }
        }

        /// <summary>
        /// Builds a group with a fresh GUID and the next Index, and uses the name as given with no
        /// uniqueness check. GetNextGroupIndex locks again, which is allowed because C# locks are
        /// re-entrant on the same thread.
        /// </summary>
        public PromptGroupInfo AddGroup(string name)
        {
            lock (_lock)
            {
                PromptGroupInfo group = new PromptGroupInfo
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = name,
                    Index = GetNextGroupIndex()
                };
                Setting.Groups.Add(group);
                Save();

                return group;
            }
        }

        public void AddGroup(PromptGroupInfo group)
        {
            lock (_lock)
            {
                group.Id = string.IsNullOrWhiteSpace(group.Id) ? Guid.NewGuid().ToString() : group.Id;
                Setting.Groups.Add(group);
                Save();
            }
        }

        public void UpdateGroup(PromptGroupInfo group)
        {
            lock (_lock)
            {
                // A blank Id gets a new GUID here, which in practice matches no stored group. Such
                // a call ends at the not-found return without saving.
                group.Id = string.IsNullOrWhiteSpace(group.Id) ? Guid.NewGuid().ToString() : group.Id;
                PromptGroupInfo? existing = Setting.Groups.FirstOrDefault(item => item.Id == group.Id);
                if (existing == null)
                {
                    return;
                }

                // Only Name, Index and IsExpanded are copied onto the stored object, so references
                // already held to it see the change.
                existing.Name = group.Name;
                existing.Index = group.Index;
                existing.IsExpanded = group.IsExpanded;
                Save();
            }
        }

        public bool DeleteGroup(string id)
        {
            lock (_lock)
            {
                // Removes only the first group with this Id. Prompts that point to it through
                // GroupId are not touched by this method.
                PromptGroupInfo? group = Setting.Groups.FirstOrDefault(item => item.Id == id);
                if (group == null)
                {
                    return false;
                }

                Setting.Groups.Remove(group);
                Save();
                return true;
            }
        }

        public PromptGroupInfo? FindGroupById(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            lock (_lock)
            {
                return Setting.Groups.FirstOrDefault(group => group.Id == id);
            }
        }

        public string GetNextGroupName()
        {
            lock (_lock)
            {
                // Starts at Count + 1 and steps up while any group has that name, ignoring case.
                // With two groups named 'Group 2' and 'group 3', 'Group 3' is taken, so 'Group 4'
                // is returned.
                int nextIndex = Setting.Groups.Count + 1;
                string groupName;
                do
                {
                    groupName = $"Group {nextIndex}";
                    nextIndex++;
                } while (Setting.Groups.Any(group => string.Equals(group.Name, groupName, StringComparison.OrdinalIgnoreCase)));

                return groupName;
            }
        }

        public int GetNextGroupIndex()
        {
            lock (_lock)
            {
                // Uses the highest Index plus one, not the count, so indexes 1 and 5 give 6. An
                // empty list gives 1.
                return Setting.Groups.Count == 0 ? 1 : Setting.Groups.Max(group => group.Index) + 1;
            }
        }

        /// <summary>
        /// Any failure while creating the folder, serializing or writing is caught and dropped, so
        /// Setting can hold changes the file lacks.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(AppDataDirectory);
                string json = JsonConvert.SerializeObject(Setting, Formatting.Indented);
                UnreadableSettingFiles.KeepBeforeWrite(GroupFilePath);
                File.WriteAllText(GroupFilePath, json);
            }
            catch
            {
            }
        }

        private static GroupSettingData Load()
        {
            try
            {
                if (!File.Exists(GroupFilePath))
                {
                    return new GroupSettingData();
                }

                string json = File.ReadAllText(GroupFilePath);
                return JsonConvert.DeserializeObject<GroupSettingData>(json) ?? new GroupSettingData();
            }
            catch
            {
                UnreadableSettingFiles.Add(GroupFilePath);
                return new GroupSettingData();
            }
        }
    }

    public sealed class GroupSettingData
    {
        public List<PromptGroupInfo> Groups { get; set; } = new List<PromptGroupInfo>();
    }

    public sealed class PromptGroupInfo
    {
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public int Index { get; set; }

        public bool IsExpanded { get; set; } = true;
    }
}
