/*
 * Keeps the user accounts used for sign-in and persists them to users.json in the setting folder.
 * The instance loads on first access. A missing or unreadable file, or one with no usable
 * username, gives a single default enabled Admin user, which reaches disk only when Save runs.
 * ReplaceAll swaps the list under the lock and saves. FindEnabledUser checks credentials against
 * the current list.
 */
using Newtonsoft.Json;

namespace ObdeNix.AIBridge.Configurations
{
    public sealed class UserSetting
    {
        private static UserSetting? _instance;

        private static readonly object _instanceLock = new object();

        private readonly object _lock = new object();

        private UserSetting()
        {
            Setting = Load();
        }

        public static UserSetting Instance
        {
            get
            {
                // Locked so that two threads touching Instance first at the same moment share one
                // instance.
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new UserSetting();
                    }

                    return _instance;
                }
            }
        }

        public UserSettingData Setting { get; private set; }

        private static string AppDataDirectory => AppPathSetting.Instance.SettingPath;

        private static string UserFilePath => Path.Combine(AppDataDirectory, "users.json");

        public void ReplaceAll(IEnumerable<UserInfo> users)
        {
            lock (_lock)
            {
                // Keeps the given user objects and gives any blank Id a new GUID. ToList evaluates
                // this inside the lock, before Save.
                Setting.Users = users.Select(user =>
                {
                    user.Id = string.IsNullOrWhiteSpace(user.Id) ? Guid.NewGuid().ToString() : user.Id;
                    return user;
                }).ToList();
                Save();
            }
        }

        /// <summary>
        /// The sign-in rule of the program and of POST /user/auth: an enabled user whose username
        /// and password both match exactly.
        /// </summary>
        public UserInfo? FindEnabledUser(string? username, string? password)
        {
            // Both comparisons are ordinal and case-sensitive, so 'Admin' and 'admin' are
            // different usernames. A null username or password matches only a stored null.
            return Setting.Users.FirstOrDefault(item => item.IsEnabled &&
                                                        string.Equals(item.Username, username, StringComparison.Ordinal) &&
                                                        string.Equals(item.Password, password, StringComparison.Ordinal));
        }

        /// <summary>
        /// Write errors are caught and dropped, so the in-memory list can differ from the file.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(AppDataDirectory);
                string json = JsonConvert.SerializeObject(Setting, Formatting.Indented);
                UnreadableSettingFiles.KeepBeforeWrite(UserFilePath);
                File.WriteAllText(UserFilePath, json);
            }
            catch
            {
            }
        }

        private static UserSettingData Load()
        {
            try
            {
                if (!File.Exists(UserFilePath))
                {
                    return CreateDefaultSetting();
                }

                string json = File.ReadAllText(UserFilePath);
                UserSettingData? setting = JsonConvert.DeserializeObject<UserSettingData>(json);
                // A file holding JSON null becomes an empty setting, which normalization then
                // turns into the default user.
                return NormalizeSetting(setting ?? new UserSettingData());
            }
            catch
            {
                UnreadableSettingFiles.Add(UserFilePath);
                return CreateDefaultSetting();
            }
        }

        private static UserSettingData NormalizeSetting(UserSettingData setting)
        {
            // Falls back to defaults when the list is empty or every username is blank, which
            // drops all other entries. Otherwise each user is repaired in place.
            if (setting.Users.Count == 0 || setting.Users.All(user => string.IsNullOrWhiteSpace(user.Username)))
            {
                return CreateDefaultSetting();
            }

            foreach (UserInfo user in setting.Users)
            {
                user.Id = string.IsNullOrWhiteSpace(user.Id) ? Guid.NewGuid().ToString() : user.Id;
                // Username and Name fill each other: a user with a blank Username and Name 'ops'
                // gets Username 'ops'. If both are blank, both stay blank. A blank Role becomes
                // User.
                user.Username = string.IsNullOrWhiteSpace(user.Username) ? user.Name : user.Username;
                user.Name = string.IsNullOrWhiteSpace(user.Name) ? user.Username : user.Name;
                user.Role = string.IsNullOrWhiteSpace(user.Role) ? "User" : user.Role;
            }

            return setting;
        }

        private static UserSettingData CreateDefaultSetting()
        {
            return new UserSettingData
            {
                Users = new List<UserInfo>
                {
                    new UserInfo
                    {
                        // A fresh GUID each time, so every fallback gives the default account a
                        // different Id.
                        Id = Guid.NewGuid().ToString(),
                        Username = "admin",
                        Password = "admin",
                        Name = "admin",
                        Role = "Admin",
                        IsEnabled = true
                    }
                }
            };
        }
    }

    public sealed class UserSettingData
    {
        public List<UserInfo> Users { get; set; } = new List<UserInfo>();
    }

    public sealed class UserInfo
    {
        public string Id { get; set; } = string.Empty;

        public string Username { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Role { get; set; } = "User";

        public bool IsEnabled { get; set; } = true;
    }
}
