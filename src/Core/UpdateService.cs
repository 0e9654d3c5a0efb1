using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using BootTask.Common;
using Newtonsoft.Json;

namespace BootTask.Server.Core
{
    // 更新清单中的单个更新包描述（服务端zip / 客户端压缩包）
    public class UpdatePackage
    {
        // 下载地址
        public string url { get; set; }
        // 期望的sha256（十六进制，可为空表示不校验）
        public string sha256 { get; set; }
        // 文件大小（字节，可选）
        public long size { get; set; }
    }

    // 单个版本条目（releases数组元素）
    public class ReleaseInfo
    {
        public string version { get; set; }
        public string notes { get; set; }
        public string publishedAt { get; set; }
        // 该版本对应的服务端更新包
        public UpdatePackage server { get; set; }
    }

    // 更新清单（兼容旧扁平格式 + 新的 releases 数组格式）
    public class UpdateManifest
    {
        public string version { get; set; }
        public string notes { get; set; }
        public bool force { get; set; }
        public string publishedAt { get; set; }
        public string clientVersion { get; set; }
        // 旧格式：单个服务端更新包
        public UpdatePackage server { get; set; }
        // 旧格式：单个客户端更新包
        public UpdatePackage client { get; set; }
        // 新格式：多版本清单
        public List<ReleaseInfo> releases { get; set; }
        // 外置升级器更新包
        public UpdatePackage updater { get; set; }
    }

    // 一次检查的结果
    public class UpdateCheckResult
    {
        public bool ok;
        public string message;
        public bool hasUpdate;
        public string currentVersion;
        public string latestVersion;
        public UpdateManifest manifest;
    }

    public static class UpdateService
    {
        public static event Action OnUpdateAvailable;
        /// <summary>更新检查完成（无论成功或失败，供 UI 复位按钮）。</summary>
        public static event Action OnChecked;

        // 检查更新的周期（小时）
        private const int CheckIntervalHours = 6;

        // 获取清单的超时（秒）
        private const int ManifestTimeoutSec = 10;

        private static System.Timers.Timer _timer;
        private static UpdateManifest _latest;
        private static DateTime _lastCheck = DateTime.MinValue;
        private static readonly object _lock = new object();

        public static UpdateManifest Latest { get { lock (_lock) return _latest; } }
        public static DateTime LastCheckTime { get { return _lastCheck; } }
        public static bool HasUpdate
        {
            get
            {
                lock (_lock)
                    return _latest != null
                        && CompareVersion(_latest.version, AppInfo.AppVersion) > 0;
            }
        }

        public static void Init()
        {
            // 启动后延迟 20 秒异步检查（避免拖慢启动），之后每 6 小时检查一次
            Task.Run(() =>
            {
                try { Thread.Sleep(20000); } catch { return; }
                CheckAuto();
            });

            _timer = new System.Timers.Timer(CheckIntervalHours * 3600 * 1000) { AutoReset = true };
            _timer.Elapsed += (s, e) => CheckAuto();
            _timer.Start();

            // 启动（延迟）时清理上次升级下载的暂存文件
            Task.Run(() => { try { Thread.Sleep(15000); } catch { return; } TryCleanStaging(); });
        }

        private static void TryCleanStaging()
        {
            try
            {
                var dir = Path.Combine(AppContext.BaseDirectory, "update-staging");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch { }
        }

        public static void Stop()
        {
            try { _timer?.Stop(); _timer?.Dispose(); }
            catch { }
            _timer = null;
        }

        // 自动（后台）检查：失败静默
        private static void CheckAuto()
        {
            try
            {
                var m = FetchManifest(SettingsManager.EffectiveUpdateUrl);
                ApplyManifest(m);
            }
            catch (Exception e)
            {
                // 自动检查失败保持安静，不影响用户
                try { ApiServer.Log("update", "自动检查更新失败（已忽略）：" + e.Message); } catch { }
            }
            try { if (OnChecked != null) RaiseOnUi(OnChecked); } catch { }
        }

        // 手动检查：返回明确结果
        public static UpdateCheckResult CheckManual()
        {
            var result = new UpdateCheckResult { currentVersion = AppInfo.AppVersion };
            try
            {
                string url = SettingsManager.EffectiveUpdateUrl;
                var m = FetchManifest(url);
                ApplyManifest(m);
                result.manifest = m;
                result.latestVersion = m.version;
                result.hasUpdate = CompareVersion(m.version, AppInfo.AppVersion) > 0;
                result.ok = true;
                result.message = result.hasUpdate
                    ? "发现新版本 v" + m.version : "已是最新版本 v" + AppInfo.AppVersion;
            }
            catch (Exception e)
            {
                result.ok = false;
                result.message = "检查更新失败：" + e.Message;
            }
            try { if (OnChecked != null) RaiseOnUi(OnChecked); } catch { }
            return result;
        }

        private static void ApplyManifest(UpdateManifest m)
        {
            if (m == null) throw new InvalidDataException("更新清单内容为空");
            bool wasUpdate = CompareVersion(m.version, AppInfo.AppVersion) > 0;
            lock (_lock)
            {
                _latest = m;
                _lastCheck = DateTime.Now;
            }
            if (wasUpdate)
            {
                try { ApiServer.Log("update", "发现新版本 v" + m.version); } catch { }
                if (OnUpdateAvailable != null) RaiseOnUi(OnUpdateAvailable);
            }
        }

        private static void RaiseOnUi(Action ev)
        {
            try
            {
                // 优先通过 WPF 主线程投递；无应用/无 Dispatcher 时回退同线程执行。
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher != null) dispatcher.BeginInvoke(ev);
                else ev();
            }
            catch
            {
                try { ev(); } catch { }
            }
        }

        private static UpdateManifest FetchManifest(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = ManifestTimeoutSec * 1000;
            req.ReadWriteTimeout = ManifestTimeoutSec * 1000;

            using (var res = (HttpWebResponse)req.GetResponse())
            using (var stream = res.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                var text = reader.ReadToEnd();
                var m = JsonConvert.DeserializeObject<UpdateManifest>(text);
                if (m == null || string.IsNullOrWhiteSpace(m.version))
                    throw new InvalidDataException("清单缺少版本号");
                return m;
            }
        }

        /// <summary>
        /// 下载文件到指定路径。progress(0..100) 可为空。
        /// 返回实际下载的字节数；如提供期望sha256则校验，失败抛异常并删掉临时文件。
        /// 支持超时与取消。
        /// </summary>
        public static long DownloadPackage(string url, string destPath, string expectedSha256, Action<int> progress)
        {
            return DownloadPackage(url, destPath, expectedSha256, progress, CancellationToken.None);
        }

        public static long DownloadPackage(string url, string destPath, string expectedSha256, Action<int> progress, CancellationToken ct)
        {
            var dir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = 15 * 1000;
                req.ReadWriteTimeout = 20 * 1000;
                req.AllowWriteStreamBuffering = false;
                // 取消令牌绑定到请求，取消时中止连接（避免挂起工作线程）
                ct.Register(() => { try { req.Abort(); } catch { } });

                long total = 0;
                using (var res = (HttpWebResponse)req.GetResponse())
                using (var stream = res.GetResponseStream())
                using (var fs = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    total = res.ContentLength;
                    var buf = new byte[81920];
                    long done = 0;
                    int lastPct = -1;
                    while (true)
                    {
                        ct.ThrowIfCancellationRequested(); // 支持中途取消
                        int n = stream.Read(buf, 0, buf.Length);
                        if (n <= 0) break;
                        fs.Write(buf, 0, n);
                        done += n;
                        if (progress != null && total > 0)
                        {
                            int pct = (int)Math.Min(100, done * 100 / total);
                            if (pct != lastPct)
                            {
                                lastPct = pct;
                                try { progress(pct); } catch { }
                            }
                        }
                    }
                    fs.Flush();
                }

                var info = new FileInfo(destPath);

                if (!string.IsNullOrWhiteSpace(expectedSha256))
                {
                    string actual;
                    using (var fs = File.OpenRead(destPath))
                    using (var sha = SHA256.Create())
                    {
                        ct.ThrowIfCancellationRequested(); // 哈希计算可取消
                        actual = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                    }
                    if (!string.Equals(actual, expectedSha256.Trim().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("文件校验失败（SHA256 不一致），已中止更新");
                    }
                }

                return info.Length;
            }
            catch (Exception)
            {
                try { if (File.Exists(destPath)) File.Delete(destPath); } catch { }
                if (ct.IsCancellationRequested) throw new OperationCanceledException("下载已取消", ct);
                throw;
            }
        }

        /// <summary>比较两个版本号（只处理数字和点），a比b新返回1，相等0，旧返回-1。</summary>
        public static int CompareVersion(string a, string b)
        {
            int[] pa = ParseVersion(a);
            int[] pb = ParseVersion(b);
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int va = i < pa.Length ? pa[i] : 0;
                int vb = i < pb.Length ? pb[i] : 0;
                if (va > vb) return 1;
                if (va < vb) return -1;
            }
            return 0;
        }

        private static int[] ParseVersion(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return new[] { 0 };
            v = v.Trim();
            if (v[0] == 'v' || v[0] == 'V') v = v.Substring(1);
            // 去掉预发布/构建元数据后缀（如 1.1.0-beta、1.1.0+meta）
            int dash = v.IndexOfAny(new[] { '-', '+' });
            if (dash >= 0) v = v.Substring(0, dash);
            var list = new List<int>();
            foreach (var seg in v.Split('.'))
            {
                var digits = "";
                foreach (char ch in seg)
                {
                    if (char.IsDigit(ch)) digits += ch;
                    else break;
                }
                int.TryParse(digits, out int n);
                list.Add(n);
            }
            if (list.Count == 0) list.Add(0);
            return list.ToArray();
        }
    }
}
