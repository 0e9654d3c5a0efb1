/*
 * Keeps track of the newest client executable, kept in a fixed folder under the base directory,
 * and tells callers whether it is newer than theirs. Init builds the paths, seeds the folder from
 * a copy beside the server if it is empty, and loads the cache. Version, SHA-256 and size are
 * cached under a lock and read again only when the file's write time changes. BuildUpdateInfo
 * compares the cached version with the caller's version segment by segment and returns download
 * details only when the cached one is greater.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BootTask.Common;

namespace BootTask.Server.Core
{
    /// <summary>服务端客户端版本管理（客户端最新版本\BootClient.exe）。</summary>
    public static class ClientVersionManager
    {
        /// <summary>
        /// These paths are set only by Init; before it runs _exePath is null, File.Exists returns
        /// false, and every member reports that no client is present.
        /// </summary>
        static string _dir;
        static string _exePath;
        static string _rootExe;
        static string _version = "";
        static string _sha = "";
        static DateTime _lastWrite;
        static long _size;
        static readonly object _lock = new object();

        public static void Init()
        {
            var baseDir = AppContext.BaseDirectory;
            _dir = Path.Combine(baseDir, "客户端最新版本");
            _exePath = Path.Combine(_dir, "BootClient.exe");
            _rootExe = Path.Combine(baseDir, "BootClient.exe");
            try
            {
                Directory.CreateDirectory(_dir);
                // A client beside the server is copied in only when the folder has none, so an
                // executable already in the folder is never overwritten here.
                if (!File.Exists(_exePath) && File.Exists(_rootExe))
                    File.Copy(_rootExe, _exePath, true);
                RefreshIfChanged();
                ApiServer.Log("[clientver] 最新客户端版本=" + (_version.Length > 0 ? _version : "(无)"));
            }
            catch (Exception e) { ApiServer.Log("[clientver] init: " + e.Message); }
        }

        public static void RefreshIfChanged()
        {
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(_exePath))
                    {
                        _version = "";
                        _sha = "";
                        _size = 0;
                        return;
                    }
                    var fi = new FileInfo(_exePath);
                    // The cache is kept only when a version is already known; an executable whose
                    // version cannot be read leaves _version empty and is read again on every
                    // call.
                    if (fi.LastWriteTimeUtc == _lastWrite && _version.Length > 0)
                        return;
                    var version = ReadVersion(_exePath);
                    // Hashing comes before the cache is touched, so a file that cannot be read
                    // yet keeps the old entry and is read again on the next call.
                    var sha = ComputeSha(_exePath);
                    _size = fi.Length;
                    _lastWrite = fi.LastWriteTimeUtc;
                    _version = version;
                    _sha = sha;
                }
                catch (Exception e) { ApiServer.Log("[clientver] refresh: " + e.Message); }
            }
        }

        /// <summary>
        /// Each getter refreshes first, then reads the field outside the lock.
        /// </summary>
        public static bool HasClient { get { RefreshIfChanged(); return _version.Length > 0; } }
        public static string LatestVersion { get { RefreshIfChanged(); return _version; } }
        public static long LatestSize { get { RefreshIfChanged(); return _size; } }
        public static string LatestExePath { get { return _exePath; } }

        /// <summary>若最新客户端版本比调用方版本新，返回更新信息；否则 null。</summary>
        public static ClientUpdateInfo BuildUpdateInfo(string clientVersion, string authority)
        {
            RefreshIfChanged();
            if (_version.Length == 0) return null;
            // A null or empty client version parses as 0, so any non-zero latest version counts as
            // newer.
            if (CompareVersion(_version, clientVersion) <= 0) return null;
            return new ClientUpdateInfo
            {
                version = _version,
                url = authority.TrimEnd('/') + "/api/client-update?token=" + Uri.EscapeDataString(SettingsManager.Token),
                sha256 = _sha,
                size = _size
            };
        }

        static string ReadVersion(string path)
        {
            try
            {
                var v = AssemblyName.GetAssemblyName(path).Version;
                // Only major, minor and build are kept; the revision number is dropped.
                return v.Major + "." + v.Minor + "." + v.Build;
            }
            catch { return ""; }
        }

        static string ComputeSha(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        static int CompareVersion(string a, string b)
        {
            var pa = Parse(a);
            var pb = Parse(b);
            // Missing segments count as 0, so "1.2" equals "1.2.0", and "1.10.0" against "1.9"
            // returns 1 because 10 > 9 at the second segment.
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int va = i < pa.Length ? pa[i] : 0;
                int vb = i < pb.Length ? pb[i] : 0;
                if (va != vb) return va < vb ? -1 : 1;
            }
            return 0;
        }

        static int[] Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return new[] { 0 };
            // A leading "v" and any suffix from the first dash are removed, so "v1.2.3-beta"
            // becomes [1, 2, 3].
            s = s.Trim().TrimStart('v', 'V');
            int dash = s.IndexOf('-');
            if (dash >= 0) s = s.Substring(0, dash);
            var parts = s.Split('.');
            var list = new System.Collections.Generic.List<int>();
            foreach (var p in parts)
            {
                var digits = "";
                // Only the leading digits of each segment count: "10a" gives 10 and a segment with
                // no leading digit gives 0.
                foreach (var ch in p) { if (!char.IsDigit(ch)) break; digits += ch; }
                list.Add(digits.Length == 0 ? 0 : int.Parse(digits));
            }
            return list.ToArray();
        }
    }
}
