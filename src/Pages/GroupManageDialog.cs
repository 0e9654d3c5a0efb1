/*
 * Dialog that lists groups from Db and lets the user add, rename or delete one. Each button
 * handler prompts or confirms, then calls the matching Db method. After a successful call it
 * writes an audit entry and rebuilds the list through RefreshList, so the list mirrors the
 * database after each successful change. The selected list item is a Group object, and rename and
 * delete read its id and name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BootTask.Common;
using BootTask.Server.Core;

namespace BootTask.Server.Pages
{
    /// <summary>分组管理：新增/重命名/删除。删除后组内机器回退到未分组。</summary>
    internal class GroupManageDialog : Window
    {
        /// <summary>
        /// Holds Group objects; RefreshList replaces its source, so the selection is lost after
        /// every change.
        /// </summary>
        private readonly ListBox _list = new ListBox { Height = 260, Margin = new Thickness(0, 10, 0, 0) };

        public GroupManageDialog()
        {
            Title = "分组管理"; Width = 420; Height = 460;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;
            Background = (Brush)Application.Current.Resources["BrContent"];

            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new TextBlock { Text = "分组列表（删除后组内机器回退到未分组）：", FontSize = 13, Foreground = (Brush)Application.Current.Resources["BrBody"] });
            // Filled before being added to the panel, so the list shows database contents from
            // construction time.
            RefreshList();
            panel.Children.Add(_list);

            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var add = new Button { Content = "新增分组", Style = (Style)Application.Current.Resources["PrimaryButton"], Width = 100, Margin = new Thickness(0, 0, 8, 0) };
            var rename = new Button { Content = "重命名", Style = (Style)Application.Current.Resources["SecondaryButton"], Width = 90, Margin = new Thickness(0, 0, 8, 0) };
            var del = new Button { Content = "删除", Style = (Style)Application.Current.Resources["SecondaryButton"], Width = 90, Foreground = (Brush)Application.Current.Resources["BrDanger"] };

            add.Click += (s, e) =>
            {
                var name = Prompt.Show("新增分组", "分组名称：", "");
                // An empty or whitespace answer aborts without touching the database.
                if (string.IsNullOrWhiteSpace(name)) return;
                // The audit entry and refresh run only if AddGroup does not throw. The stored name
                // is trimmed, so "  A " becomes "A".
                try { Db.AddGroup(name.Trim()); Db.AddAudit("group", "create", name.Trim()); RefreshList(); }
                catch (Exception ex) { MessageBox.Show("新增失败：" + ex.Message); }
            };
            rename.Click += (s, e) =>
            {
                if (!(_list.SelectedItem is Group g)) { MessageBox.Show("请先选择分组"); return; }
                var name = Prompt.Show("重命名分组", "新分组名称：", g.name);
                if (string.IsNullOrWhiteSpace(name)) return;
                // The audit detail records the id and the new name; group 3 renamed to B gives "#3
                // -> B".
                try { Db.UpdateGroup(g.id, name.Trim()); Db.AddAudit("group", "edit", $"#{g.id} -> {name.Trim()}"); RefreshList(); }
                catch (Exception ex) { MessageBox.Show("重命名失败：" + ex.Message); }
            };
            del.Click += (s, e) =>
            {
                if (!(_list.SelectedItem is Group g)) { MessageBox.Show("请先选择分组"); return; }
                // Anything but Yes, including closing the box, cancels the delete.
                if (MessageBox.Show($"删除分组 \"{g.name}\"？组内机器将回退到未分组。", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                try { Db.DeleteGroup(g.id); Db.AddAudit("group", "delete", $"#{g.id}"); RefreshList(); }
                catch (Exception ex) { MessageBox.Show("删除失败：" + ex.Message); }
            };
            row.Children.Add(add); row.Children.Add(rename); row.Children.Add(del);
            panel.Children.Add(row);

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            var close = new Button { Content = "关闭", Style = (Style)Application.Current.Resources["SecondaryButton"], Width = 90 };
            // Setting DialogResult on a window shown with ShowDialog closes it and returns true to
            // the caller.
            close.Click += (s, e) => { DialogResult = true; };
            btnRow.Children.Add(close);
            panel.Children.Add(btnRow);
            Content = panel;
        }

        private void RefreshList()
        {
            // Each call re-queries all groups, so changes made elsewhere also show up.
            _list.ItemsSource = Db.GetGroups();
            _list.DisplayMemberPath = "name";
        }
    }
}
