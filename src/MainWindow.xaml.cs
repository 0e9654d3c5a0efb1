using System;
using System.ComponentModel;
using System.Windows;
using BootTask.Server.Core;

namespace BootTask.Server
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>设置了管理密码时用锁定层盖住控制台，输入正确密码后解除。</summary>
        public void TryShowLoginLock()
        {
            if (!PasswordManager.HasPassword()) { LockPanel.Visibility = Visibility.Collapsed; return; }
            LockBox.Clear();
            LockError.Visibility = Visibility.Collapsed;
            LockPanel.Visibility = Visibility.Visible;
            LockBox.Focus();
        }

        private void Unlock_Click(object sender, RoutedEventArgs e)
        {
            if (PasswordManager.VerifyPassword(LockBox.Password))
                LockPanel.Visibility = Visibility.Collapsed;
            else
            {
                LockBox.Clear();
                LockError.Visibility = Visibility.Visible;
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // 关闭即隐藏到托盘，并重新上锁
            if (!TrayService.IsExiting)
            {
                e.Cancel = true;
                Hide();
                TryShowLoginLock();
            }
            base.OnClosing(e);
        }

        /// <summary>外置升级器启动后：按托盘退出的方式关闭服务并退出进程。</summary>
        public void BeginUpdateRestart()
        {
            try { ApiServer.BeginAppShutdown(); } catch { }
            TrayService.IsExiting = true;
            try { SettingsManager.Save(); } catch { }
            try { ApiServer.Stop(); } catch { }
            try { Scheduler.StopTimer(); } catch { }
            try { UpdateService.Stop(); } catch { }
            try { TrayService.Cleanup(); } catch { }
            Environment.Exit(0);
        }
    }
}
