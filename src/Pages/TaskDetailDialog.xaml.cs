/*
 * Shows per-machine plan rows for one task. Load fetches all rows into _all, and ApplyFilter
 * rebuilds the grid from that cached list whenever the status filter or search text changes. Both
 * filters therefore combine without re-querying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BootTask.Server.Core;

namespace BootTask.Server.Pages
{
    /// <summary>任务执行详情对话框：按计划（每台机器）展示执行状态。</summary>
    public partial class TaskDetailDialog : Window
    {
        private readonly int _taskId;
        /// <summary>
        /// Starts empty, so a filter event before Load only shows an empty grid.
        /// </summary>
        private List<PlanRow> _all = new List<PlanRow>();

        public TaskDetailDialog(int taskId, string taskName)
        {
            InitializeComponent();
            _taskId = taskId;
            TitleText.Text = "执行详情 - " + taskName;
            Loaded += (s, e) => Load();
            FilterBox.SelectionChanged += (s, e) => ApplyFilter();
            SearchBox.TextChanged += (s, e) => ApplyFilter();
        }

        private void Load()
        {
            try
            {
                _all = Db.GetPlanRowsForTask(_taskId);
                ApplyFilter();
            }
            catch (Exception ex) { MessageBox.Show("加载失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void ApplyFilter()
        {
            // 状态过滤
            var q = _all.AsEnumerable();
            var state = (FilterBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "全部";
            // The combo item's text must equal stateText exactly; "全部" or no selection shows every
            // row.
            if (state != "全部")
                q = q.Where(r => r.stateText == state);
            string kw = SearchBox.Text?.Trim();
            if (!string.IsNullOrEmpty(kw))
                q = q.Where(r => r.machineName?.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0);
            PlanGrid.ItemsSource = q.ToList();
        }

        private void RerunAll_Click(object sender, RoutedEventArgs e)
        {
            // Reloads after the reset so the grid shows the new plan states.
            try { Db.ResetFailedPlans(_taskId); Load(); MessageBox.Show("已重置全部失败计划", "提示", MessageBoxButton.OK, MessageBoxImage.Information); }
            catch (Exception ex) { MessageBox.Show("重跑失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
