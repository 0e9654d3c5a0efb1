/*
 * Dialog for setting, changing or clearing the admin password through PasswordManager. When a
 * password already exists it switches to change mode and shows the old-password row. Both Save and
 * Clear then require that old password to verify first.
 */
using System;
using System.Windows;
using BootTask.Server.Core;

namespace BootTask.Server.Pages
{
    public partial class PasswordDialog : Window
    {
        public PasswordDialog()
        {
            InitializeComponent();
            if (PasswordManager.HasPassword())
            {
                TitleText.Text = "修改管理密码";
                OldRow.Visibility = Visibility.Visible;
            }
        }

        private void ShowError(string msg)
        {
            ErrorText.Text = msg;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checks run in order: old password, then length, then confirmation. The first
                // failure is shown inline and stops the save.
                if (PasswordManager.HasPassword() && !PasswordManager.VerifyPassword(OldBox.Password))
                { ShowError("原密码错误"); return; }
                // Length counts characters, so "abc" fails and "abcd" passes.
                if (NewBox.Password.Length < 4) { ShowError("新密码至少 4 位"); return; }
                if (NewBox.Password != ConfirmBox.Password) { ShowError("两次输入不一致"); return; }
                PasswordManager.SetPassword(NewBox.Password);
                MessageBox.Show("密码已保存。", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true; Close();
            }
            catch (Exception ex) { ShowError("保存失败：" + ex.Message); }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // With no existing password this check is skipped, and only the confirmation box
            // guards the clear.
            if (PasswordManager.HasPassword() && !PasswordManager.VerifyPassword(OldBox.Password))
            { ShowError("原密码错误"); return; }
            if (MessageBox.Show("确定清除管理密码？清除后启动不再需要登录。", "清除密码", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            { PasswordManager.ClearPassword(); MessageBox.Show("密码已清除。", "完成", MessageBoxButton.OK, MessageBoxImage.Information); DialogResult = true; Close(); }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
