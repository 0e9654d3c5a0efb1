using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using BootTask.Common;
using Application = System.Windows.Application;

namespace BootTask.Server.Core
{
    public static class TrayService
    {
        // 静态托盘图标
        private static System.Windows.Forms.NotifyIcon _ni;
        private static System.Windows.Forms.ToolStripMenuItem _autoStartItem;
        private static System.Windows.Forms.ToolStripMenuItem _statusItem;

        // 三态托盘图标：运行中(绿) / 异常(红) / 已停止(灰)
        private static Icon _icRun, _icError, _icStop;

        // 退出标志
        public static bool IsExiting = false;

        private static void TrayLog(string m)
        {
            try { File.AppendAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "logs", "boot.log"), "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] [Tray] " + m + "\n", new UTF8Encoding(false)); } catch { }
        }

        private static Icon LoadIcon(string file)
        {
            try
            {
                var uri = new Uri("pack://application:,,,/Assets/" + file, UriKind.Absolute);
                var info = Application.GetResourceStream(uri);
                using (var s = info.Stream)
                    return new Icon(s, SystemInformation.SmallIconSize);
            }
            catch (Exception ex) { TrayLog("LoadIcon 失败 " + file + " " + ex.Message); return null; }
        }

        public static void Initialize()
        {
            if (_ni != null) return;

            _icStop = LoadIcon("tray-stop.ico");
            _icRun = LoadIcon("tray.ico");
            _icError = LoadIcon("tray-error.ico");
            TrayLog("图标加载 run=" + (_icRun != null) + " err=" + (_icError != null) + " stop=" + (_icStop != null));
            // 初始：已停止（灰）
            _ni = new NotifyIcon
            {
                Text = "BootTask 控制台",
                Icon = _icStop,
                Visible = true
            };

            // 右键菜单
            var menu = new ContextMenuStrip();

            var showItem = new ToolStripMenuItem("打开控制台");
            showItem.Click += (s, e) => ShowMainWindow();
            menu.Items.Add(showItem);

            _autoStartItem = new ToolStripMenuItem("开机自启");
            _autoStartItem.CheckOnClick = true;
            _autoStartItem.Checked = IsAutoStartInRegistry();
            _autoStartItem.CheckedChanged += (s, e) => ToggleAutoStart(_autoStartItem.Checked);
            menu.Items.Add(_autoStartItem);

            // 服务状态提示项
            _statusItem = new ToolStripMenuItem("服务状态：—");
            _statusItem.Enabled = false;
            menu.Items.Add(_statusItem);

            menu.Items.Add(new ToolStripSeparator());

            var exitItem = new ToolStripMenuItem("退出 BootTask");
            exitItem.Click += (s, e) =>
            {
                if (System.Windows.MessageBox.Show(
                    "确定要退出 BootTask 服务端吗？退出后客户机将无法接收任务。",
                    "确认退出",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                {
                    DoExit();
                }
            };
            menu.Items.Add(exitItem);

            _ni.ContextMenuStrip = menu;
            _ni.DoubleClick += (s, e) => ShowMainWindow();

            // 状态变化 → 刷新托盘图标/提示（实时）
            ApiServer.OnLog += _ => { var now = DateTime.UtcNow.Ticks; var last = System.Threading.Interlocked.Read(ref _trayRefreshTicks); if (now - last < 5000000) return; System.Threading.Interlocked.Exchange(ref _trayRefreshTicks, now); System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(RefreshStatus)); };
            Scheduler.OnDataChanged += () => System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(RefreshStatus));

            // 监听错误状态变化（托盘弹出系统通知）
            ApiServer.StateChanged += () =>
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(OnServerStateChanged));

            TrayLog("NotifyIcon 已创建 Visible=" + _ni.Visible);
            RefreshStatus();
        }

        // 服务状态变化时的处理：进入错误态时弹系统气泡
        private static void OnServerStateChanged()
        {
            RefreshStatus();
            try
            {
                if (ApiServer.State == ServiceState.Error)
                {
                    var key = ApiServer.LastError ?? "未知错误";
                    if (_lastErrorBalloon != key)
                    {
                        _lastErrorBalloon = key;
                        ShowBalloon("BootTask 服务异常", key);
                    }
                }
                else if (ApiServer.State == ServiceState.Running)
                {
                    _lastErrorBalloon = null;
                }
            }
            catch { }
        }

        public static void Cleanup()
        {
            try { if (_ni != null) { _ni.Visible = false; _ni.Dispose(); } } catch { }
            _ni = null;
        }

        public static void ShowBalloon(string title, string message)
        {
            // 托盘图标不可用时写入审计日志
            try
            {
                if (_ni != null)
                {
                    _ni.BalloonTipTitle = title;
                    _ni.BalloonTipText = message;
                    _ni.ShowBalloonTip(3000);
                }
                else
                {
                    try { Db.AddAudit("tray", "balloon", title + " | " + message); } catch { }
                }
            }
            catch { }
        }

        public static void ShowMainWindow()
        {
            if (ApiServer.IsAppShuttingDown) return;
            var win = Application.Current.MainWindow;
            if (win == null) return;
            win.Show();
            if (win.WindowState == WindowState.Minimized)
                win.WindowState = WindowState.Normal;
            win.Activate();
            win.Topmost = true;
            win.Topmost = false;

            var main = win as MainWindow;
            if (main != null) main.TryShowLoginLock();
        }

        // 刷新托盘状态显示
        private static string _lastErrorBalloon;
        private static long _trayRefreshTicks;
        private static void RefreshStatus()
        {
            if (_ni == null) return;
            switch (ApiServer.State)
            {
                case ServiceState.Running:
                    if (_icRun != null) _ni.Icon = _icRun;
                    _ni.Text = Trim63("BootTask 运行中 — http://" + (SettingsManager.BindIP + ":" + SettingsManager.Port));
                    _statusItem.Text = "服务状态：运行中";
                    break;
                case ServiceState.Error:
                    if (_icError != null) _ni.Icon = _icError;
                    _ni.Text = Trim63("BootTask 监听错误 — " + ApiServer.LastError);
                    _statusItem.Text = "服务状态：监听错误（见主窗口）";
                    break;
                default:
                    if (_icStop != null) _ni.Icon = _icStop;
                    _ni.Text = "BootTask 已停止";
                    _statusItem.Text = "服务状态：已停止";
                    break;
            }
        }

        private static string Trim63(string t)
        {
            if (t.Length <= 63) return t;
            return t.Substring(0, 63);
        }

        internal static void DoExit()
        {
            try { ApiServer.BeginAppShutdown(); } catch { }
            IsExiting = true;
            try { SettingsManager.Save(); } catch { }
            try { ApiServer.Stop(); } catch { }
            try { if (_ni != null) _ni.Visible = false; } catch { }
            try { Cleanup(); } catch { }
            // 最后退出应用
            Environment.Exit(0);
        }

        private static bool IsAutoStartInRegistry()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", writable: false))
                {
                    return key?.GetValue("BootServer") != null;
                }
            }
            catch { return false; }
        }

        public static void ToggleAutoStart(bool enable)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true))
                {
                    if (key == null) return;
                    var exePath = Process.GetCurrentProcess().MainModule.FileName;
                    if (enable)
                        key.SetValue("BootServer", "\"" + exePath + "\"");
                    else
                        key.DeleteValue("BootServer", throwOnMissingValue: false);
                    SettingsManager.AutoStart = enable;
                }
            }
            catch (Exception ex)
            {
                ShowBalloon("设置自启失败", ex.Message);
            }
        }
    }
}
