/*
 * Holds server settings in one in-memory object that is read from and written to settings.json
 * beside the exe as indented JSON. Load replaces the object, falling back to defaults when the
 * file is missing or unreadable, and generates an access token on first run. Other services read
 * and change values through static properties and call Save to persist. Password fields are
 * internal and are managed only through PasswordManager.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace BootTask.Server.Core
{
    /// <summary>服务端设置（exe 同目录 settings.json）。</summary>
    public static class SettingsManager
    {
        // 更新地址留空时使用的默认清单地址（与设置对话框显示的一致）
        public const string DefaultUpdateUrl = "https://updates.example/BootTask%E6%9B%B4%E6%96%B0/latest.json";

        /// <summary>
        /// Field names are the JSON keys. The initializers supply defaults for keys missing from
        /// the file, because Newtonsoft fills a newly constructed instance.
        /// </summary>
        private class SettingsData
        {
            public string bindIP = "0.0.0.0";
            public int port = 8787;
            public string updateUrl = "";
            public string token;
            public bool autoStart;
            // 管理密码：仅保存加盐哈希
            public string passwordSalt;
            public string passwordHash;
        }

        /// <summary>
        /// Properties read and write this instance without the lock; only Load and Save take _lock,
        /// and Load swaps in a whole new object.
        /// </summary>
        private static SettingsData _d = new SettingsData();
        private static readonly object _lock = new object();

        static string FilePath { get { return Path.Combine(AppContext.BaseDirectory, "settings.json"); } }

        public static string BindIP { get { return _d.bindIP; } set { _d.bindIP = value; } }
        public static int Port { get { return _d.port; } set { _d.port = value; } }
        public static string UpdateUrl { get { return _d.updateUrl; } set { _d.updateUrl = value; } }
        public static string EffectiveUpdateUrl
        {
            // A blank or whitespace-only value falls back to the default; otherwise surrounding
            // spaces are trimmed.
            get { return string.IsNullOrWhiteSpace(UpdateUrl) ? DefaultUpdateUrl : UpdateUrl.Trim(); }
        }
        /// <summary>
        /// There is no setter: the token is created only by Load.
        /// </summary>
        public static string Token { get { return _d.token; } }
        public static bool AutoStart { get { return _d.autoStart; } set { _d.autoStart = value; } }
        internal static string PasswordSalt { get { return _d.passwordSalt; } set { _d.passwordSalt = value; } }
        internal static string PasswordHash { get { return _d.passwordHash; } set { _d.passwordHash = value; } }

        public static void Load()
        {
            lock (_lock)
            {
                _d = new SettingsData();
                try
                {
                    if (File.Exists(FilePath))
                        _d = JsonConvert.DeserializeObject<SettingsData>(File.ReadAllText(FilePath)) ?? new SettingsData();
                }
                catch (Exception e) { ApiServer.Log("settings", "读取失败，使用默认设置: " + e.Message); }
                // 首次启动生成访问令牌，之后一直沿用
                if (string.IsNullOrEmpty(_d.token))
                {
                    _d.token = RandomHex(16);
                    // Save takes _lock again, which Monitor allows on the thread that already
                    // holds it.
                    Save();
                }
            }
        }

        public static void Save()
        {
            lock (_lock)
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(_d, Formatting.Indented));
        }

        internal static string RandomHex(int bytes)
        {
            // Two lowercase hex characters per random byte, so 16 bytes give a 32-character
            // string.
            var buf = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(buf);
            return BitConverter.ToString(buf).Replace("-", "").ToLowerInvariant();
        }
    }
}
