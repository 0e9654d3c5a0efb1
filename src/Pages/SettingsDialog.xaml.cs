/*
 * Settings window with two modes chosen by SelectedTab: network and update-URL settings, or backup
 * management. The settings page fills an adapter list and keeps a preview of the client address in
 * sync. On save it writes BindIP, Port and UpdateUrl through SettingsManager, then asks ApiServer
 * to restart. The backup page lists .db files from BackupManager.BackupDir and lets the user
 * create, restore or delete one, with restore handed to ApiServer.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using BootTask.Server.Core;

namespace BootTask.Server.Pages
{
    public partial class SettingsDialog : Window
    {
        /// <summary>
        /// Must be set before the window loads, because Setup reads it from the Loaded handler.
        /// </summary>
        public int SelectedTab { get; set; }   // 0 系统设置（默认），1 备份与恢复

        public SettingsDialog()
        {
            InitializeComponent();
            // Deferring to Loaded lets callers assign SelectedTab after construction.
            Loaded += (s, e) => Setup();
        }

        private void Setup()
        {
            // Any value other than 1 shows the system settings page.
            if (SelectedTab == 1)
            {
                DlgTitle.Text = "备份与恢复";
                PanelSettings.Visibility = Visibility.Collapsed;
                PanelBackup.Visibility = Visibility.Visible;
                FooterSettings.Visibility = Visibility.Collapsed;
                LoadBackupList();
            }
            else
            {
                DlgTitle.Text = "系统设置";
                PanelSettings.Visibility = Visibility.Visible;
                PanelBackup.Visibility = Visibility.Collapsed;
                FooterSettings.Visibility = Visibility.Visible;
                InitSettings();
            }
        }

        // ---------------- 系统设置 ----------------

        private void InitSettings()
        {
            IpBox.Items.Add("0.0.0.0 — 所有网卡（推荐）");
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only adapters that are up and have IPv4 addresses are listed, skipping loopback
                // 127.x and link-local 169.254.x. Entries read "adapter — address".
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (addr.Address.ToString().StartsWith("127.") || addr.Address.ToString().StartsWith("169.254.")) continue;
                    IpBox.Items.Add($"{nic.Name} — {addr.Address}");
                }
            }
            // An entry matches when one of its parts around the em dash equals BindIP; if none
            // matches, index 0 is used.
            for (int i = 0; i < IpBox.Items.Count; i++)
                if (IpBox.Items[i].ToString().Split('—').Select(x => x.Trim()).Contains(SettingsManager.BindIP)) { IpBox.SelectedIndex = i; break; }
            if (IpBox.SelectedIndex < 0) IpBox.SelectedIndex = 0;

            PortBox.Text = SettingsManager.Port.ToString();
            // An empty stored URL shows the default, which matches Save storing the default back
            // as empty.
            UpdateUrlBox.Text = string.IsNullOrWhiteSpace(SettingsManager.UpdateUrl)
                ? SettingsManager.DefaultUpdateUrl
                : SettingsManager.UpdateUrl;

            // Handlers are attached after the initial values are set, and the explicit call below
            // draws the first preview.
            IpBox.SelectionChanged += (s, e) => UpdatePreview();
            PortBox.TextChanged += (s, e) => UpdatePreview();
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            string ip = IpBox.SelectedIndex == 0 ? "0.0.0.0"
                : (IpBox.SelectedItem?.ToString()?.Split('—')[1]?.Trim() ?? "0.0.0.0");
            // Non-numeric port text falls back to 8787 for the preview, as it does in Save.
            int port = int.TryParse(PortBox.Text, out int p) ? p : 8787;
            // A wildcard bind is not a reachable address, so the preview shows the first LAN IPv4
            // address instead.
            string ipHint = ip == "0.0.0.0" ? FirstLanIp() : ip;
            PreviewText.Text = $"客户端配置地址：http://{ipHint}:{port}";
        }

        /// <summary>
        /// Returns the first IPv4 address on an up adapter that is neither loopback nor link-local.
        /// Any exception, or no match, yields 127.0.0.1.
        /// </summary>
        private static string FirstLanIp()
        {
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (addr.Address.ToString().StartsWith("127.") || addr.Address.ToString().StartsWith("169.254.")) continue;
                        return addr.Address.ToString();
                    }
                }
            }
            catch { }
            return "127.0.0.1";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string ip = IpBox.SelectedIndex == 0 ? "0.0.0.0"
                    : (IpBox.SelectedItem?.ToString()?.Split('—')[1]?.Trim() ?? "0.0.0.0");
                SettingsManager.BindIP = ip;
                SettingsManager.Port = int.TryParse(PortBox.Text, out int p) ? p : 8787;

                string url = (UpdateUrlBox.Text ?? "").Trim();
                // A URL equal to the default is saved as empty, so the stored value only holds a
                // custom URL.
                SettingsManager.UpdateUrl = url == SettingsManager.DefaultUpdateUrl ? "" : url;
                SettingsManager.Save();
                // A failure to schedule the restart is ignored, so the save is still reported as
                // done.
                try { ApiServer.RestartDeferred(600); } catch { }
                MessageBox.Show("已保存", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            catch (Exception ex) { MessageBox.Show("保存失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        // ---------------- 备份与恢复 ----------------

        private void LoadBackupList()
        {
            BackupList.Items.Clear();
            try
            {
                // No backup folder means an empty list, not an error.
                if (!Directory.Exists(BackupManager.BackupDir)) return;
                foreach (var file in Directory.EnumerateFiles(BackupManager.BackupDir, "*.db"))
                {
                    var fi = new FileInfo(file);
                    // Bytes are divided by 1048576, so 3,145,728 bytes shows as 3.00 MB.
                    var sizeMb = fi.Length / 1048576.0;
                    string display = $"{Path.GetFileName(file)}    {sizeMb:0.00} MB    {fi.LastWriteTime:yyyy-MM-dd HH:mm:ss}";
                    // Tag keeps the bare file name, which restore and delete use; delete joins it
                    // back with BackupDir.
                    BackupList.Items.Add(new ListBoxItem { Content = display, Tag = Path.GetFileName(file) });
                }
            }
            catch (Exception ex) { MessageBox.Show("读取备份列表失败: " + ex.Message, "错误"); }
        }

        private string SelectedBackupFile() => (BackupList.SelectedItem as ListBoxItem)?.Tag?.ToString();

        private void BackupNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var file = BackupManager.Backup();
                MessageBox.Show($"备份完成：{Path.GetFileName(file)}", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                LoadBackupList();
            }
            catch (Exception ex) { MessageBox.Show("备份失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void RestoreBackup_Click(object sender, RoutedEventArgs e)
        {
            var fileName = SelectedBackupFile();
            if (string.IsNullOrEmpty(fileName)) { MessageBox.Show("请先选择一个备份文件", "提示"); return; }
            if (MessageBox.Show($"确定用备份 {fileName} 恢复吗？当前数据将被覆盖，服务会自动重启。",
                "确认恢复", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            // The window closes right after scheduling the restore. Only an exception thrown by
            // the scheduling call is reported.
            try { ApiServer.RestoreDeferred(fileName, 500); Close(); }
            catch (Exception ex) { MessageBox.Show("恢复失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void DeleteBackup_Click(object sender, RoutedEventArgs e)
        {
            var fileName = SelectedBackupFile();
            if (string.IsNullOrEmpty(fileName)) { MessageBox.Show("请先选择一个备份文件", "提示"); return; }
            try { File.Delete(Path.Combine(BackupManager.BackupDir, fileName)); LoadBackupList(); }
            catch (Exception ex) { MessageBox.Show("删除失败: " + ex.Message, "错误"); }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
