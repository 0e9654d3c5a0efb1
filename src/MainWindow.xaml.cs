/*
 * Main console window. It shows tasks, machines and other pages as tabs and reloads a tab from the
 * database whenever it becomes selected. Toolbar buttons open the settings, backup, password,
 * group and update dialogs. A password lock overlay covers the content at startup and each time
 * the window is hidden, and closing only hides the window unless TrayService reports the app is
 * exiting.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BootTask.Common;
using BootTask.Server.Core;
using BootTask.Server.Pages;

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
            // With no password the overlay is collapsed, which also clears a lock left visible
            // after the password was removed.
            if (!PasswordManager.HasPassword()) { LockPanel.Visibility = Visibility.Collapsed; return; }
            // Any earlier attempt and error are cleared, so each re-lock starts blank.
            LockBox.Clear();
            LockError.Visibility = Visibility.Collapsed;
            LockPanel.Visibility = Visibility.Visible;
            LockBox.Focus();
        }

        private void Unlock_Click(object sender, RoutedEventArgs e)
        {
            // On a wrong password the box is cleared and the error shown; the overlay stays until
            // a password matches.
            if (PasswordManager.VerifyPassword(LockBox.Password))
                LockPanel.Visibility = Visibility.Collapsed;
            else
            {
                LockBox.Clear();
                LockError.Visibility = Visibility.Visible;
            }
        }

        // ---------------- 工具栏 ----------------

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // Settings_Click and Backup_Click open the same dialog, at tab 0 and tab 1
            // respectively.
            new SettingsDialog { Owner = this, SelectedTab = 0 }.ShowDialog();
        }

        private void Backup_Click(object sender, RoutedEventArgs e)
        {
            new SettingsDialog { Owner = this, SelectedTab = 1 }.ShowDialog();
        }

        private void Password_Click(object sender, RoutedEventArgs e)
        {
            new PasswordDialog { Owner = this }.ShowDialog();
        }

        private void Groups_Click(object sender, RoutedEventArgs e)
        {
            new GroupManageDialog().ShowDialog();
            // The group dialog can rename or delete groups, so the visible grid is reloaded after
            // it closes.
            RefreshCurrentTab();
        }

        private void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            CheckUpdateBtn.IsEnabled = false;
            // The check runs on the thread pool, and the continuation runs on the UI context so it
            // can touch the button and open dialogs. The button is re-enabled before t.Result is
            // read.
            Task.Run(() => UpdateService.CheckManual()).ContinueWith(t =>
            {
                CheckUpdateBtn.IsEnabled = true;
                var result = t.Result;
                if (!result.ok) { MessageBox.Show(result.message, "检查更新"); return; }
                var dlg = new UpdateDialog { Owner = this };
                dlg.LoadManifest(result.manifest, result.hasUpdate);
                dlg.ShowDialog();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // ---------------- 标签页 ----------------

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 表格等子控件的 SelectionChanged 也会冒泡到这里
            if (e.OriginalSource == Tabs) RefreshCurrentTab();
        }

        /// <summary>
        /// Index 0 loads tasks and 1 loads machines directly; any other tab refreshes only if its
        /// content implements IRefreshable. Load errors are shown in a message box instead of
        /// propagating.
        /// </summary>
        private void RefreshCurrentTab()
        {
            try
            {
                if (Tabs.SelectedIndex == 0) TaskGrid.ItemsSource = Db.GetTasks();
                else if (Tabs.SelectedIndex == 1) MachineGrid.ItemsSource = Db.GetMachines();
                else if ((Tabs.SelectedItem as TabItem)?.Content is IRefreshable page) page.Refresh();
            }
            catch (Exception ex) { MessageBox.Show("加载失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void TaskDetail_Click(object sender, RoutedEventArgs e)
        {
            // Without a selected task the user only gets a prompt.
            if (!(TaskGrid.SelectedItem is TaskDefinition t)) { MessageBox.Show("请先选择任务"); return; }
            new TaskDetailDialog(t.id, t.name) { Owner = this }.ShowDialog();
        }

        private void MoveToGroup_Click(object sender, RoutedEventArgs e)
        {
            if (!(MachineGrid.SelectedItem is Machine m)) { MessageBox.Show("请先选择客户机"); return; }
            // -2 取消，-1 未分组
            int gid = PickGroupDialog.Pick("移动到分组", Db.GetGroups());
            if (gid == -2) return;
            try
            {
                Db.SetMachineGroup(m.id, gid == -1 ? (int?)null : gid);
                Db.AddAudit("machine", "move", $"{m.name} -> #{gid}");
                RefreshCurrentTab();
            }
            catch (Exception ex) { MessageBox.Show("移动失败：" + ex.Message); }
        }

        /// <summary>
        /// Unless TrayService.IsExiting is set, the close is cancelled, the window hidden and the
        /// lock shown again, so reopening from the tray needs the password.
        /// </summary>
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
            // Uses the tray exit path rather than Close, because OnClosing cancels a plain close
            // unless TrayService.IsExiting is set.
            TrayService.DoExit();
        }
    }
}
