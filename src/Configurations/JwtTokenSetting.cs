/*
 * Stores issued JWT records, the token lifetime and the signing key in jwt_tokens.json, and keeps
 * the list free of expired entries. The instance loads and normalizes the file on first access,
 * then prunes expired tokens and saves. A signing key generated for a missing file is therefore
 * written out at once. Each mutator runs under the instance lock, prunes where needed and rewrites
 * the whole file through Save.
 */
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace ObdeNix.AIBridge.Configurations
{
    public sealed class JwtTokenSetting
    {
        private static JwtTokenSetting? _instance;

        private static readonly object _instanceLock = new object();

        private readonly object _lock = new object();

        private JwtTokenSetting()
        {
            Setting = Load();
            RemoveExpiredTokens();
        }

        public static JwtTokenSetting Instance
        {
            get
            {
                // Locked so that two threads touching Instance first at the same moment share one
                // instance.
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new JwtTokenSetting();
                    }

                    return _instance;
                }
            }
        }

        public JwtTokenSettingData Setting { get; private set; }

        private static string AppDataDirectory => AppPathSetting.Instance.SettingPath;

        private static string JwtTokenFilePath => Path.Combine(AppDataDirectory, "jwt_tokens.json");

        public void Replace(JwtTokenSettingData setting)
        {
            lock (_lock)
            {
                // Normalizes the passed object in place and keeps that same instance as the new
                // Setting.
                Setting = NormalizeSetting(setting);
                RemoveExpiredTokensCore();
                Save();
            }
        }

        public void UpdateLifetimeHours(int tokenLifetimeHours)
        {
            lock (_lock)
            {
                // Values below 1 are raised to 1, so 0 or -5 gives a one-hour lifetime.
                Setting.TokenLifetimeHours = Math.Max(1, tokenLifetimeHours);
                Save();
            }
        }

        public void AddToken(JwtTokenInfo token)
        {
            lock (_lock)
            {
                // Expired tokens are dropped before the new one is added, so each add also clears
                // stale entries from the file.
                RemoveExpiredTokensCore();
                Setting.Tokens.Add(token);
                Save();
            }
        }

        public bool RemoveToken(string tokenId)
        {
            lock (_lock)
            {
                JwtTokenInfo? token = Setting.Tokens.FirstOrDefault(item => item.Id == tokenId);
                if (token == null)
                {
                    return false;
                }

                Setting.Tokens.Remove(token);
                Save();
                return true;
            }
        }

        public void RemoveExpiredTokens()
        {
            lock (_lock)
            {
                RemoveExpiredTokensCore();
                Save();
            }
        }

        /// <summary>
        /// Returns copies ordered newest first, so callers can alter them without changing the
        /// stored list.
        /// </summary>
        public IReadOnlyList<JwtTokenInfo> GetActiveTokens()
        {
            lock (_lock)
            {
                RemoveExpiredTokensCore();
                return Setting.Tokens
                    .OrderByDescending(token => token.CreatedAt)
                    .Select(CloneToken)
                    .ToList();
            }
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(AppDataDirectory);
                string json = JsonConvert.SerializeObject(Setting, Formatting.Indented);
                UnreadableSettingFiles.KeepBeforeWrite(JwtTokenFilePath);
                File.WriteAllText(JwtTokenFilePath, json);
            }
            catch
            {
            }
        }

        private void RemoveExpiredTokensCore()
        {
            DateTimeOffset now = DateTimeOffset.Now;
            // Keeps a token only if ExpiresAt is strictly later than now and its Jwt text is not
            // blank. A token expiring exactly now is dropped.
            Setting.Tokens = Setting.Tokens
                .Where(token => token.ExpiresAt > now && !string.IsNullOrWhiteSpace(token.Jwt))
                .ToList();
        }

        private static JwtTokenSettingData Load()
        {
            try
            {
                if (!File.Exists(JwtTokenFilePath))
                {
                    return CreateDefaultSetting();
                }

                string json = File.ReadAllText(JwtTokenFilePath);
                JwtTokenSettingData? setting = JsonConvert.DeserializeObject<JwtTokenSettingData>(json);
                // A file holding JSON null deserializes to null, which falls back to defaults with
                // a newly generated key.
                return NormalizeSetting(setting ?? CreateDefaultSetting());
            }
            catch
            {
                // Any read or parse error also yields defaults with a new signing key, after the
                // path is passed to UnreadableSettingFiles.
                UnreadableSettingFiles.Add(JwtTokenFilePath);
                return CreateDefaultSetting();
            }
        }

        private static JwtTokenSettingData NormalizeSetting(JwtTokenSettingData setting)
        {
            // Repairs fields a file may lack or hold badly. A lifetime of 0 or below becomes 24
            // hours, a blank key gets a new one, a null token list becomes empty, and each token
            // without an Id gets a GUID.
            setting.TokenLifetimeHours = setting.TokenLifetimeHours <= 0 ? 24 : setting.TokenLifetimeHours;
            setting.SigningKey = string.IsNullOrWhiteSpace(setting.SigningKey) ? GenerateSigningKey() : setting.SigningKey;
            setting.Tokens ??= new List<JwtTokenInfo>();

            foreach (JwtTokenInfo token in setting.Tokens)
            {
                token.Id = string.IsNullOrWhiteSpace(token.Id) ? Guid.NewGuid().ToString() : token.Id;
            }

            return setting;
        }

        private static JwtTokenSettingData CreateDefaultSetting()
        {
            return new JwtTokenSettingData
            {
                TokenLifetimeHours = 24,
                SigningKey = GenerateSigningKey()
            };
        }

        private static string GenerateSigningKey()
        {
            // Takes 32 random bytes from the cryptographic generator and Base64-encodes them into
            // a 44-character string.
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        }

        private static JwtTokenInfo CloneToken(JwtTokenInfo token)
        {
            return new JwtTokenInfo
            {
                Id = token.Id,
                Username = token.Username,
                Jwt = token.Jwt,
                CreatedAt = token.CreatedAt,
                ExpiresAt = token.ExpiresAt
            };
        }
    }

    public sealed class JwtTokenSettingData
    {
        public int TokenLifetimeHours { get; set; } = 24;

        public string SigningKey { get; set; } = string.Empty;

        public List<JwtTokenInfo> Tokens { get; set; } = new List<JwtTokenInfo>();
    }

    public sealed class JwtTokenInfo
    {
        public string Id { get; set; } = string.Empty;

        public string Username { get; set; } = string.Empty;

        public string Jwt { get; set; } = string.Empty;

        public DateTimeOffset CreatedAt { get; set; }

        public DateTimeOffset ExpiresAt { get; set; }
    }
}
