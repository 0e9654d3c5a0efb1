/*
 * Keeps the console password as a random salt plus a PBKDF2 hash inside SettingsManager and
 * persists each change with Save. An empty stored hash means no password is set, and
 * VerifyPassword then returns false for any input.
 */
using System;
using System.Security.Cryptography;

namespace BootTask.Server.Core
{
    /// <summary>管理密码：设置中只保存盐和 PBKDF2 哈希。</summary>
    public static class PasswordManager
    {
        public static bool HasPassword()
        {
            return !string.IsNullOrEmpty(SettingsManager.PasswordHash);
        }

        public static bool VerifyPassword(string password)
        {
            if (!HasPassword()) return false;
            // A null input is hashed as the empty string; the result must equal the stored Base64
            // text exactly.
            return Hash(password ?? "", SettingsManager.PasswordSalt) == SettingsManager.PasswordHash;
        }

        public static void SetPassword(string password)
        {
            // A fresh salt each time, so setting the same password twice stores different hashes.
            var salt = SettingsManager.RandomHex(16);
            SettingsManager.PasswordSalt = salt;
            SettingsManager.PasswordHash = Hash(password, salt);
            SettingsManager.Save();
        }

        public static void ClearPassword()
        {
            SettingsManager.PasswordSalt = null;
            SettingsManager.PasswordHash = null;
            SettingsManager.Save();
        }

        static string Hash(string password, string salt)
        {
            // 10000 iterations over the UTF-8 bytes of the hex salt; the 32 derived bytes become a
            // 44-character Base64 string.
            using (var kdf = new Rfc2898DeriveBytes(password, System.Text.Encoding.UTF8.GetBytes(salt), 10000))
                return Convert.ToBase64String(kdf.GetBytes(32));
        }
    }
}
