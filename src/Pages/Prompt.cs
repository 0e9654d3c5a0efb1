/*
 * Builds and shows a modal text-input dialog owned by the application's main window, with colours
 * and button styles taken from application resources. The OK handler copies the box text into a
 * captured local before setting DialogResult, and the Cancel handler only sets DialogResult to
 * false.
 */
using System.Windows;
using System.Windows.Controls;

namespace BootTask.Server.Pages
{
    internal static class Prompt
    {
        /// <summary>WPF 版输入对话框；取消返回 null。</summary>
        public static string Show(string title, string label, string initial = "")
        {
            var win = new Window
            {
                Title = title, Width = 420, Height = 180, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow,
                ResizeMode = ResizeMode.NoResize,
                Background = (System.Windows.Media.Brush)Application.Current.Resources["BrContent"],
            };
            var sp = new StackPanel { Margin = new System.Windows.Thickness(18) };
            sp.Children.Add(new TextBlock { Text = label, FontSize = 13,
                Foreground = (System.Windows.Media.Brush)Application.Current.Resources["BrBody"] });
            var box = new TextBox { Text = initial, Margin = new System.Windows.Thickness(0, 10, 0, 0) };
            sp.Children.Add(box);
            var panel = new StackPanel { Orientation = Orientation.Horizontal,
                                          HorizontalAlignment = HorizontalAlignment.Right,
                                          Margin = new System.Windows.Thickness(0, 16, 0, 0) };
            // Stays null unless OK is clicked, so Cancel or closing via the title bar both yield
            // null.
            string result = null;
            var ok = new Button { Content = "确定", Style = (Style)Application.Current.Resources["PrimaryButton"], Width = 90, Margin = new System.Windows.Thickness(0, 0, 8, 0) };
            // Setting DialogResult on a modal window closes it, which ends ShowDialog.
            ok.Click += (s, e) => { result = box.Text; win.DialogResult = true; };
            var cancel = new Button { Content = "取消", Style = (Style)Application.Current.Resources["SecondaryButton"], Width = 90 };
            cancel.Click += (s, e) => { win.DialogResult = false; };
            panel.Children.Add(ok); panel.Children.Add(cancel);
            sp.Children.Add(panel);
            win.Content = sp;
            box.Focus();
            // ShowDialog blocks until the window closes; only a true result returns the text,
            // which may be empty.
            return win.ShowDialog() == true ? result : null;
        }
    }
}
