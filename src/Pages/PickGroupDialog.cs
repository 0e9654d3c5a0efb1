/*
 * Builds a modal group picker in code and returns the chosen group's id. It returns -1 for the
 * ungrouped entry, or -2 when the user cancels or closes the window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BootTask.Common;
using BootTask.Server.Core;

namespace BootTask.Server.Pages
{
    /// <summary>分组选择对话框。</summary>
    internal static class PickGroupDialog
    {
        public static int Pick(string title, List<Group> groups)
        {
            var win = new Window
            {
                Title = title, Width = 420, Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow,
                ResizeMode = ResizeMode.NoResize,
                Background = (Brush)Application.Current.Resources["BrContent"],
            };
            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new TextBlock { Text = "选择分组：", FontSize = 13, Foreground = (Brush)Application.Current.Resources["BrBody"] });
            var combo = new ComboBox { Margin = new Thickness(0, 10, 0, 0) };
            // Each item's Tag stores the id as text; this fixed first entry uses "-1" to mean
            // ungrouped.
            combo.Items.Add(new ComboBoxItem { Content = "未分组", Tag = "-1" });
            foreach (var g in groups)
                combo.Items.Add(new ComboBoxItem { Content = $"{g.name}（{g.machineCount}）", Tag = g.id.ToString() });
            combo.SelectedIndex = 0;
            panel.Children.Add(combo);

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            // Captured by the OK handler; it stays -2 unless OK is clicked.
            int result = -2; // -2 = 取消
            var ok = new Button { Content = "确定", Style = (Style)Application.Current.Resources["PrimaryButton"], Width = 90, Margin = new Thickness(0, 0, 8, 0) };
            // With no selected item the tag falls back to "-1", so OK yields ungrouped.
            ok.Click += (s, e) => { result = int.Parse((combo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "-1"); win.DialogResult = true; };
            var cancel = new Button { Content = "取消", Style = (Style)Application.Current.Resources["SecondaryButton"], Width = 90 };
            cancel.Click += (s, e) => { win.DialogResult = false; };
            btnRow.Children.Add(ok);
            btnRow.Children.Add(cancel);
            panel.Children.Add(btnRow);
            win.Content = panel;
            // Any result other than a true dialog result, such as Cancel or the close box, returns
            // -2 regardless of the captured value.
            return win.ShowDialog() == true ? result : -2;
        }
    }
}
