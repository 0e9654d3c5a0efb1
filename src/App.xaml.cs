/*
 * Brings the server up at launch. Settings load first because the API listener reads its bind
 * address and port from them, and the database is created before the listener can accept
 * check-ins. The tray icon and main window follow.
 */
using System.Windows;
using BootTask.Server.Core;

namespace BootTask.Server
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            SettingsManager.Load();
            Db.Init();
            ClientVersionManager.Init();
            ApiServer.Start();
            Scheduler.Init();
            UpdateService.Init();
            TrayService.Initialize();
            UpdateService.OnUpdateAvailable += () =>
                TrayService.ShowBalloon("发现新版本", "BootTask v" + UpdateService.Latest?.version + " 已发布，可在主窗口「检查更新」中安装。");

            // 关闭主窗口只是隐藏到托盘，程序继续运行
            var win = new MainWindow();
            MainWindow = win;
            win.Show();
            // Called after Show so that, when a password is set, the console is covered from its
            // first display.
            win.TryShowLoginLock();
        }
    }
}
