/*
 * Runs the server's update dialog. It shows the manifest's installed and new versions, the release
 * notes and a version history, and lets the user download the latest release or any listed one. A
 * background task downloads the updater and then the package, writing only a locked progress
 * value. A 30 ms UI timer eases the visible bar toward that value and opens the install panel once
 * the download is done and the minimum display time has passed. Installing starts the updater with
 * this process's id, the app folder, the package, health-check URLs and the target version, then
 * shuts the app down.
 */
using BootTask.Common;
using BootTask.Server.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BootTask.Server.Pages
{
    public partial class UpdateDialog : Window
    {
        /// <summary>
        /// Set by LoadManifest and read by every download and history handler, so LoadManifest must
        /// be called before the dialog is used.
        /// </summary>
        private UpdateManifest _manifest;
        private bool _working, _downloaded;
        private System.Threading.CancellationTokenSource _cts;
        private bool _cancelled;
        /// <summary>
        /// Release chosen for download. It is set to the latest version in LoadManifest or to a
        /// history entry in InstallVersion_Click, and read by BeginDownload and LaunchUpdater.
        /// </summary>
        private string _targetVersion;
        private UpdatePackage _targetServer;
        private string _updaterPath, _packagePath;
        private readonly DispatcherTimer _anim = new DispatcherTimer(DispatcherPriority.Render);

        // 进度模型：后台线程仅写实际进度（带锁），UI 线程以固定节奏平滑追赶
        private double _actual, _display;
        /// <summary>
        /// Guards _actual, _display and _dlFinished, which the download task and the timer ticks
        /// both touch.
        /// </summary>
        private readonly object _plock = new object();
        private DateTime _dlStart;
        private bool _dlFinished;
        // 下载面板的最短显示时长（毫秒），达到后才进入安装面板
        private const double MinShowMs = 1600;

        /// <summary>
        /// The timer is only wired up here; BeginDownload starts it.
        /// </summary>
        public UpdateDialog()
        {
            InitializeComponent();
            _anim.Interval = TimeSpan.FromMilliseconds(30);
            _anim.Tick += Anim_Tick;
        }

        // hasUpdate=true → 有新版本且可下载；false → 当前已是最新版本
        public void LoadManifest(UpdateManifest m, bool hasUpdate = true)
        {
            _manifest = m;
            CurVerText.Text = "v" + AppInfo.AppVersion;
            NewVerText.Text = "v" + m.version;
            NotesText.Text = string.IsNullOrWhiteSpace(m.notes) ? "（本次更新未提供说明）" : m.notes;

            // 先恢复按钮的默认状态；未检测到更新时隐藏下载按钮
            DownloadBtn.Visibility = Visibility.Visible;
            // Button text and weight are reset before branching, so a dialog that earlier showed
            // "up to date" regains its defaults when an update is found.
            LaterBtn.Content = "稍后提醒";
            HistoryLink.FontWeight = FontWeights.Normal;

            // 版本历史（新→旧）
            var items = m.releases ?? new List<ReleaseInfo>();
            // VerCmp compares numerically, so 1.10 sorts above 1.9, which a plain string sort
            // would reverse.
            HistoryList.ItemsSource = items.OrderByDescending(r => r.version, new VerCmp()).ToList();

            if (hasUpdate)
            {
                _targetVersion = m.version;
                _targetServer = m.server;
                ShowPanel(ReadyPanel, "软件更新");
            }
            else
            {
                // _targetVersion is not set in this branch, but history entries can still be
                // installed through InstallVersion_Click.
                DownloadBtn.Visibility = Visibility.Collapsed;
                LaterBtn.Content = "关闭";
                HistoryLink.FontWeight = FontWeights.SemiBold;
                ShowPanel(ReadyPanel, "已是最新版本");
            }
        }

        private void ShowPanel(UIElement panel, string title)
        {
            // Exactly one of the four panels is visible after each call.
            ReadyPanel.Visibility = panel == ReadyPanel ? Visibility.Visible : Visibility.Collapsed;
            DownloadPanel.Visibility = panel == DownloadPanel ? Visibility.Visible : Visibility.Collapsed;
            DonePanel.Visibility = panel == DonePanel ? Visibility.Visible : Visibility.Collapsed;
            HistoryPanel.Visibility = panel == HistoryPanel ? Visibility.Visible : Visibility.Collapsed;
            DlgTitle.Text = title;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (_working) { CancelDownload(); return; }   // 下载进行中：关闭即为取消下载
            DialogResult = false;
            Close();
        }
        private void CancelDl_Click(object sender, RoutedEventArgs e) { CancelDownload(); }
        private void CancelDownload()
        {
            _cancelled = true;
            // Each step is wrapped so that a failure in cancelling or stopping the timer still
            // lets the window close.
            try { _cts?.Cancel(); } catch { }
            try { _anim.Stop(); } catch { }
            // 取消后直接关闭窗口，避免在下载线程 ContinueWith 上继续操作已销毁的窗口
            _working = false;
            try { DialogResult = false; } catch { }
            Close();
        }
        private void History_Click(object sender, RoutedEventArgs e) { ShowPanel(HistoryPanel, "版本历史"); }
        private void HistoryBack_Click(object sender, RoutedEventArgs e) { ShowPanel(ReadyPanel, "软件更新"); }

        // 安装指定历史版本（回退保险）
        private void InstallVersion_Click(object sender, RoutedEventArgs e)
        {
            if (_working) return;
            string ver = (sender as Button)?.Tag?.ToString();
            // The button Tag must equal the release version string exactly, so "v1.2" and "1.2" do
            // not match.
            var rel = (_manifest.releases ?? new List<ReleaseInfo>()).FirstOrDefault(x => x.version == ver);
            if (rel == null || rel.server == null) { MessageBox.Show("该版本信息缺失。", "更新"); return; }
            // Rollback is judged against the installed version, the same one shown in
            // CurVerText. Only a lower version asks for confirmation, and a higher one downloads
            // straight away.
            if (CompareVersion(rel.version, AppInfo.AppVersion) == 0)
            { MessageBox.Show("当前安装的就是 v" + rel.version, "更新"); return; }
            if (CompareVersion(rel.version, AppInfo.AppVersion) < 0)
            {
                if (MessageBox.Show("即将回退到 v" + rel.version + "。\n旧版本可能无法识别新版数据库结构，确定继续吗？", "回退确认", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes) return;
            }
            // This overwrites the target set by LoadManifest, so the download and install that
            // follow use this release.
            _targetVersion = rel.version;
            _targetServer = rel.server;
            BeginDownload();
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            if (_working) return;
            if (_downloaded) { ShowPanel(DonePanel, "软件更新"); return; }   // 已下载完成，直接进入安装面板（不再重下）
            BeginDownload();
        }

        private void BeginDownload()
        {
            // Both URLs are checked before any state changes, so returning here leaves _working
            // false and the Ready panel showing.
            if (_targetServer == null || string.IsNullOrWhiteSpace(_targetServer.url))
            { MessageBox.Show("清单中缺少该版本更新包。", "更新"); return; }
            if (_manifest.updater == null || string.IsNullOrWhiteSpace(_manifest.updater.url))
            { MessageBox.Show("清单中缺少更新器组件。", "更新"); return; }

            // Each download gets a fresh token source, and the flags are cleared so that a
            // finished earlier download cannot be reused.
            _working = true; _downloaded = false; _cancelled = false; _cts = new System.Threading.CancellationTokenSource();
            ShowPanel(DownloadPanel, "正在下载");
            DlTitle.Text = "正在下载 v" + _targetVersion;
            string staging = Path.Combine(AppContext.BaseDirectory, "update-staging");
            try { Directory.CreateDirectory(staging); } catch { }
            _updaterPath = Path.Combine(staging, "BootUpdater.exe");
            // The package name includes the version, while the updater path is fixed and is
            // overwritten on every download.
            _packagePath = Path.Combine(staging, "server-" + _targetVersion + ".zip");

            lock (_plock) { _actual = 0; _display = 0; _dlFinished = false; }
            _dlStart = DateTime.Now;
            ProgressBar.Value = 0;
            ProgressPct.Text = "0%";
            ProgressStatus.Text = "准备中…";
            _anim.Start();

            // BeginDownload runs from UI click handlers, so FromCurrentSynchronizationContext
            // sends the continuation back to the UI thread, where it can touch controls directly.
            Task.Run(() =>
            {
                // Progress is split: 0–12 covers the updater and 12–100 the package.
                SetActual(4, "正在下载更新器…");
                UpdateService.DownloadPackage(_manifest.updater.url, _updaterPath, _manifest.updater.sha256, null, _cts.Token);

                SetActual(12, "正在下载更新包…");
                // The callback value maps linearly: 50 becomes 12 + 44 = 56, and 100 becomes 100.
                UpdateService.DownloadPackage(_targetServer.url, _packagePath, _targetServer.sha256,
                    p => SetActual(12 + p * 0.88, "正在下载更新包…"), _cts.Token);

                SetActual(100, "下载完成…");
                return true;
            }).ContinueWith(t =>
            {
                try
                {
                    if (t.IsFaulted)
                    {
                        var ex = t.Exception?.GetBaseException();
                        // After a cancel the window is already closed, so the continuation leaves
                        // the UI alone.
                        if (_cancelled || ex is System.OperationCanceledException) return;   // 用户取消，线程自然终止
                        // Stopping the timer and clearing _working lets the Download button start
                        // a new attempt.
                        _anim.Stop(); _working = false;
                        MessageBox.Show("下载失败：" + (ex?.Message ?? "未知错误") + "\n网络停滞或中断，可重新点击下载。", "更新");
                        ShowPanel(ReadyPanel, "软件更新");
                    }
                    else
                    {
                        // The switch to the install panel happens in Anim_Tick, not here, so the
                        // minimum display time is kept.
                        lock (_plock) { _actual = 100; _dlFinished = true; }
                        // _anim 仍在运行，动画会把显示值平滑追到 100 后进入驻留
                    }
                }
                catch (Exception ex)
                {
                    _anim.Stop(); _working = false;
                    MessageBox.Show("下载异常：" + ex.Message, "更新");
                    ShowPanel(ReadyPanel, "软件更新");
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // 后台线程仅写实际进度（带锁），并通过 Dispatcher.BeginInvoke 切回 UI 线程更新状态文本
        private void SetActual(double pct, string status)
        {
            lock (_plock) { _actual = pct; }
            // The status text is queued on the UI thread and can trail the numeric progress by a
            // tick.
            this.Dispatcher.BeginInvoke(new Action(() => { ProgressStatus.Text = status; }));
        }

        // UI 线程按固定节奏平滑追赶实际进度
        private void Anim_Tick(object sender, EventArgs e)
        {
            lock (_plock)
            {
                double target = _dlFinished ? 100 : _actual;
                if (_display < target)
                {
                    double rem = target - _display;
                    // Example: from 0 toward 50 the steps are 8, then 6.72, and so on. Once the
                    // remainder drops below 4.375 the 0.7 floor applies, and Min keeps the bar
                    // from passing the target.
                    double step = System.Math.Max(0.7, rem * 0.16);   // 指数追赶 + 最小步长
                    _display = System.Math.Min(target, _display + step);
                }
                ProgressBar.Value = _display;
                ProgressPct.Text = ((int)_display) + "%";

                // 下载已完成且显示已追至 100%：达到最短显示时长后进入安装面板
                if (_dlFinished && _display >= 99.95)
                {
                    // If the download finished in under 1600 ms, the bar stays at 100% until that
                    // much time has passed since BeginDownload.
                    if ((DateTime.Now - _dlStart).TotalMilliseconds >= MinShowMs)
                    {
                        _display = 100;
                        ProgressBar.Value = 100;
                        ProgressPct.Text = "100%";
                        _anim.Stop();
                        _working = false;
                        _downloaded = true;   // 标记完成：之后再点击不重下、直接进入安装面板
                        ShowPanel(DonePanel, "软件更新");
                    }
                }
            }
        }

        private void Install_Click(object sender, RoutedEventArgs e)
        {
            if (_working) return;
            // Both staged files must still exist, because they live on disk and can vanish after
            // the download.
            if (!File.Exists(_updaterPath) || !File.Exists(_packagePath))
            { MessageBox.Show("更新文件缺失，请重新下载。", "更新"); return; }
            LaunchUpdater();
        }

        private void LaunchUpdater()
        {
            int selfPid = Process.GetCurrentProcess().Id;
            // Trimming the trailing backslash keeps the quoted argument from ending in \", which
            // Windows argument parsing would read as an escaped quote.
            string appDir = AppContext.BaseDirectory.TrimEnd('\\');

            var health = new System.Collections.Generic.List<string>();
            string bind = SettingsManager.BindIP ?? "";
            // URL order: the configured bind address unless it is the wildcard, then loopback,
            // then each IPv4 address of the host that is not already listed.
            if (bind.Length > 0 && bind != "0.0.0.0") health.Add("http://" + bind + ":" + SettingsManager.Port + "/api/health");
            health.Add("http://127.0.0.1:" + SettingsManager.Port + "/api/health");
            try
            {
                // If DNS lookup throws, the list keeps only the bind and loopback entries.
                foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        string u = "http://" + ip + ":" + SettingsManager.Port + "/api/health";
                        if (!health.Contains(u)) health.Add(u);
                    }
            }
            catch { }
            // The health URLs are passed to the updater as one semicolon-separated argument.
            string healthArg = string.Join(";", health);

            var psi = new ProcessStartInfo
            {
                FileName = _updaterPath,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(_updaterPath),
                Arguments = "/pid:" + selfPid + " /appdir:" + Q(appDir) +
                    " /package:" + Q(_packagePath) + " /exe:BootServer.exe /health:" + Q(healthArg) +
                    " /ver:" + Q(_targetVersion ?? "")
            };
            Process.Start(psi);

            // Under the main window the shutdown goes through its restart path; otherwise the API
            // server is told to shut down and the process exits at once.
            if (Application.Current.MainWindow is MainWindow mw) { mw.BeginUpdateRestart(); }
            else { try { ApiServer.BeginAppShutdown(); } catch { } Environment.Exit(0); }
        }

        /// <summary>
        /// Only adds surrounding quotes; embedded quote characters are not escaped.
        /// </summary>
        private static string Q(string s) { return "\"" + s + "\""; }
        private class VerCmp : System.Collections.Generic.IComparer<string>
        {
            public int Compare(string x, string y) { return UpdateDialog.CompareVersion(x, y); }
        }
        private static int CompareVersion(string a, string b)
        {
            // Missing components count as zero, so "1.2" equals "1.2.0" and "1.10" is greater than
            // "1.9".
            int[] pa = ParseV(a), pb = ParseV(b);
            int n = System.Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < pa.Length ? pa[i] : 0, y = i < pb.Length ? pb[i] : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }
        private static int[] ParseV(string s)
        {
            // A null or blank version parses as {0}, so it compares equal to "0" and below any
            // nonzero version.
            if (string.IsNullOrWhiteSpace(s)) return new[] { 0 };
            s = s.TrimStart('v', 'V');
            int dash = s.IndexOf('-');
            // Anything after a dash is dropped, so "v2.3.1-beta" becomes "2.3.1" and compares
            // equal to 2.3.1.
            if (dash >= 0) s = s.Substring(0, dash);
            var parts = new System.Collections.Generic.List<int>();
            foreach (var p in s.Split('.'))
            {
                // Only leading digits count: "4rc" gives 4. A component with no leading digit
                // fails TryParse and adds 0.
                int d; int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out d);
                parts.Add(d);
            }
            return parts.ToArray();
        }
    }
}
