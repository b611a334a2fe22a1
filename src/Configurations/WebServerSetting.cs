/*
 * Holds the web server's protocol, host, port, certificate options and running flag, persisted as
 * web_server.json in the setting folder. The instance loads the file on first access and falls
 * back to defaults when the file is missing, null or unreadable. Update swaps in a whole
 * WebServerInfo under the lock and saves it.
 */
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace ObdeNix.AIBridge.Configurations
{
    public sealed class WebServerSetting
    {
        private static WebServerSetting? _instance;

        private readonly object _lock = new object();

        private WebServerSetting()
        {
            Setting = Load();
        }

        public static WebServerSetting Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new WebServerSetting();
                }

                return _instance;
            }
        }

        public WebServerSettingData Setting { get; private set; }

        private static string AppDataDirectory => AppPathSetting.Instance.SettingPath;

        private static string WebServerFilePath => Path.Combine(AppDataDirectory, "web_server.json");

        public void Update(WebServerInfo webServer)
        {
            lock (_lock)
            {
                Setting.WebServer = webServer;
                Save();
            }
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(AppDataDirectory);
                string json = JsonConvert.SerializeObject(Setting, Formatting.Indented);
                UnreadableSettingFiles.KeepBeforeWrite(WebServerFilePath);
                File.WriteAllText(WebServerFilePath, json);
            }
            catch
            {
            }
        }

        private static WebServerSettingData Load()
        {
            try
            {
                if (!File.Exists(WebServerFilePath))
                {
                    return new WebServerSettingData();
                }

                string json = File.ReadAllText(WebServerFilePath);
                return JsonConvert.DeserializeObject<WebServerSettingData>(json) ?? new WebServerSettingData();
            }
            catch
            {
                UnreadableSettingFiles.Add(WebServerFilePath);
                return new WebServerSettingData();
            }
        }
    }

    public sealed class WebServerSettingData
    {
        public WebServerInfo WebServer { get; set; } = new WebServerInfo();
    }

    public sealed class WebServerInfo
    {
        public string Protocol { get; set; } = "HTTP";

        public string Host { get; set; } = "localhost";

        public int Port { get; set; } = 2222;

        /// <summary>
        /// As a public read-write property, Url is also written by Json.NET and passed back through
        /// this setter when the file is loaded.
        /// </summary>
        public string Url
        {
            get => $"{Protocol.ToLowerInvariant()}://{Host}:{Port}";
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }

                // Accepts only http or https, a host without ':' or '/', and a numeric port with
                // nothing after it. A value with a path, no port or another scheme is ignored, and
                // the parts stay as they were.
                Match match = Regex.Match(value.Trim(), @"^(https?)://([^:/]+):(\d+)$", RegexOptions.IgnoreCase);
                if (!match.Success)
                {
                    return;
                }

                Protocol = string.Equals(match.Groups[1].Value, "https", StringComparison.OrdinalIgnoreCase) ? "HTTPS" : "HTTP";
                Host = match.Groups[2].Value;
                // Digits too large for an int fail TryParse, so the previous Port is kept while
                // Protocol and Host are still updated.
                Port = int.TryParse(match.Groups[3].Value, out int port) ? port : Port;
            }
        }

        public string CertificateMode { get; set; } = "Dev certificate";

        public string CertificatePath { get; set; } = string.Empty;

        public string CertificatePassword { get; set; } = string.Empty;

        public bool IsRunning { get; set; }
    }
}
