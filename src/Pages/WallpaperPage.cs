/*
 * Lets an operator pick a local image, preview it, choose a stretch style and a target (all
 * clients or one group), then stores the file through FileRepo and creates an every-boot wallpaper
 * task in Db. Deploying to all clients also pauses every other enabled all-client wallpaper task.
 * LoadList reads wallpaper tasks and groups on a background thread, then on the UI thread rebuilds
 * the target combo box and fills the grid with WallpaperRow items. _localPath carries the choice
 * from picking to deploying, and ResetSelection clears it after a successful deploy.
 */
using BootTask.Common;
using BootTask.Server.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TaskStatus = BootTask.Common.TaskStatus;

namespace BootTask.Server.Pages
{
    /// <summary>🖼️ 静态壁纸部署 — 选本地图片 → 预览 → 选拉伸方式 → 下发 + 列表管理</summary>
    public partial class WallpaperPage : UserControl, IRefreshable
    {
        /// <summary>
        /// Stays null until a file is picked; DeployBtn_Click refuses to deploy while it is null or
        /// empty.
        /// </summary>
        private string _localPath;
        /// <summary>
        /// Replaced on each successful LoadList and used both to fill TargetBox and to turn group
        /// ids into names in the rows.
        /// </summary>
        private List<Group> _groups = new List<Group>();

        public WallpaperPage()
        {
            InitializeComponent();
            // Gives the style box a selection from the start; DeployBtn_Click still falls back to
            // "fill" if none is selected.
            StyleBox.SelectedIndex = 0;
        }

        public void Refresh() => LoadList();

        private void LocalPick_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "图片|*.jpg;*.jpeg;*.png;*.bmp",
                Title = "选择壁纸图片"
            };
            // Cancelling keeps the previous file, name and preview as they were.
            if (dlg.ShowDialog() != true) return;
            _localPath = dlg.FileName;
            FileNameText.Text = Path.GetFileName(_localPath);
            ShowPreview(_localPath);
        }

        private void ShowPreview(string physicalPath)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole image during EndInit, so load errors are thrown inside
                // the try and the file is not kept open afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bmp.UriSource = new Uri(physicalPath, UriKind.Absolute);
                bmp.EndInit();
                PreviewImg.Source = bmp;
                HintText.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // Any load failure clears the preview and shows the hint again instead of
                // reporting an error.
                PreviewImg.Source = null;
                HintText.Visibility = Visibility.Visible;
            }
        }

        private void DeployBtn_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_localPath))
            {
                MessageBox.Show("请先选择本地壁纸图片。");
                return;
            }
            // Tag "-1" means all clients; with no selection the deploy also targets all clients.
            var targetTag = (TargetBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "-1";
            var style = (StyleBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "fill";

            try
            {
                FileEntry fe;
                // The file is stored first because the task needs its id in fileId.
                using (var vs = File.OpenRead(_localPath))
                    fe = FileRepo.SaveFile(vs, Path.GetFileName(_localPath), "墙纸");
                var task = new TaskDefinition
                {
                    name = "壁纸 - " + Path.GetFileNameWithoutExtension(_localPath),
                    type = TaskType.Wallpaper,
                    fileId = fe.id,
                    wallpaperStyle = style,
                    frequency = Frequency.EveryBoot,
                    status = TaskStatus.Enabled,
                    enabled = true,
                    timeout = 60,
                    createdAt = DateTime.Now
                };
                // Example: group tag "7" sets targetGroups to "[7]" and targets to {"groups":[7]}.
                // A tag that is neither "-1" nor a positive integer matches neither branch, so no
                // target fields are set.
                if (targetTag == "-1")
                {
                    task.targetAll = true;
                    task.targets = "{\"all\":true}";
                }
                else if (int.TryParse(targetTag, out var gid) && gid > 0)
                {
                    task.targetAll = false;
                    task.targetGroups = "[" + gid + "]";
                    task.targets = "{\"groups\":[" + gid + "]}";
                }
                Db.CreateTask(task);
                // 自动停用旧的全局壁纸任务，避免多条「全部客户机」冲突
                if (targetTag == "-1")
                {
                    // Skips the new task by comparing ids and picks every other wallpaper task
                    // that targets all clients and is still enabled; a null task list counts as
                    // empty.
                    var oldTasks = (Db.GetTasks() ?? new List<TaskDefinition>())
                        .Where(t => t.type == TaskType.Wallpaper && t.id != task.id && t.targetAll && t.enabled)
                        .ToList();
                    foreach (var old in oldTasks)
                        Db.UpdateTaskStatus(old.id, TaskStatus.Paused); // 暂停，保留记录不再执行
                }
                Db.AddAudit("ui", "deploy-wallpaper", task.name);
                MessageBox.Show("壁纸任务已下发。");
                // The list is reloaded after the reset so the grid shows the new task and the
                // status of the paused ones.
                ResetSelection();
                LoadList();
            }
            catch (Exception ex)
            {
                MessageBox.Show("下发失败：" + ex.Message);
            }
        }

        private void ResetSelection()
        {
            _localPath = null;
            PreviewImg.Source = null;
            HintText.Visibility = Visibility.Visible;
            FileNameText.Text = "未选择图片";
            StyleBox.SelectedIndex = 0;
            TargetBox.SelectedIndex = 0;
        }

        /// <summary>后台取壁纸任务(type==wallpaper) + 分组，加载完切回 UI 线程</summary>
        private void LoadList()
        {
            // Both database reads run off the UI thread; exceptions are caught into the err field,
            // so reading t.Result in the continuation does not rethrow them.
            Task.Run(() =>
            {
                try
                {
                    var tasks = (Db.GetTasks()?.Where(t => t.type == TaskType.Wallpaper)
                                 .ToList() ?? new List<TaskDefinition>());
                    return (tasks, groups: Db.GetGroups() ?? new List<Group>(), err: (Exception)null);
                }
                catch (Exception ex)
                {
                    return (tasks: (System.Collections.Generic.List<TaskDefinition>)null,
                            groups: new System.Collections.Generic.List<Group>(),
                            err: ex);
                }
            }).ContinueWith(t =>
            {
                try
                {
                    // On error the grid and _groups keep their previous contents.
                    if (t.Result.err != null)
                    {
                        MessageBox.Show("加载壁纸任务失败：" + t.Result.err.Message);
                        return;
                    }
                    _groups = t.Result.groups;
                    // Runs before the rows are built, and both use the same fresh _groups.
                    FillTargetBox();
                    var rows = (t.Result.tasks ?? new List<TaskDefinition>()).Select(x => new WallpaperRow(x, _groups)).ToList();
                    WallpaperGrid.ItemsSource = rows;
                }
                catch { }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void FillTargetBox()
        {
            // Remembers the current target so a reload keeps the user's choice. If that group no
            // longer exists, the selection falls back to "all clients" at index 0.
            var keepTag = (TargetBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            TargetBox.Items.Clear();
            TargetBox.Items.Add(new ComboBoxItem { Content = "全部客户机", Tag = "-1" });
            foreach (var g in _groups)
                TargetBox.Items.Add(new ComboBoxItem { Content = g.name, Tag = g.id.ToString() });
            var restored = false;
            if (keepTag != null)
            {
                foreach (var it in TargetBox.Items.OfType<ComboBoxItem>())
                {
                    if (it.Tag?.ToString() == keepTag)
                    {
                        TargetBox.SelectedItem = it;
                        restored = true;
                        break;
                    }
                }
            }
            if (!restored || TargetBox.SelectedIndex < 0) TargetBox.SelectedIndex = 0;
        }

        /// <summary>列表行视图模型 — 把目标集合(json)翻译成单行文案；启用勾选框联动改状态</summary>
        public class WallpaperRow
        {
            private readonly TaskDefinition _t;
            /// <summary>
            /// TargetText is computed once here, so group renames after construction show only
            /// after the list is reloaded.
            /// </summary>
            public WallpaperRow(TaskDefinition t, List<Group> groups)
            {
                _t = t;
                if (t.targetAll) TargetText = "全部客户机";
                else if (!string.IsNullOrEmpty(t.targetGroups))
                {
                    var names = new List<string>();
                    foreach (var g in groups)
                        if (IdList(t.targetGroups).Contains(g.id)) names.Add(g.name);
                    // Example: targetGroups "[3,9]" where only group 3 is known shows "分组：" plus
                    // that group's name. If no id matches a group, the raw targetGroups string is
                    // shown.
                    TargetText = names.Count > 0 ? "分组：" + string.Join("、", names) : "分组：" + t.targetGroups;
                }
                else TargetText = "未设置";
            }
            private static List<int> IdList(string json)
            {
                var r = new List<int>();
                // Splitting on brackets, commas and spaces turns "[3, 9]" into 3 and 9; parts that
                // are not integers are skipped, and null yields an empty list.
                foreach (var p in (json ?? "").Split(new[] { '[', ']', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    if (int.TryParse(p, out var v)) r.Add(v);
                return r;
            }
            public string name => _t.name;
            public string wallpaperStyle => _t.wallpaperStyle;
            public bool enabled
            {
                get { return _t.enabled; }
                set
                {
                    // The in-memory task changes at once and the database write runs in the
                    // background; a failed write is reported, since the checkbox then disagrees
                    // with the stored status until the list reloads.
                    _t.enabled = value;
                    // Disabling uses Paused, the same status used to retire old global
                    // wallpapers, so it keeps the record but the task no longer runs.
                    var st = value ? TaskStatus.Enabled : TaskStatus.Paused;
                    _t.status = st;
                    // The id is copied to a local so the background closure does not read _t.
                    var tid = _t.id;
                    // Runs the status update in the background. A failure is shown through the
                    // application dispatcher, because the catch block runs on a pool thread.
                    Task.Run(() => { try { Db.UpdateTaskStatus(tid, st); } catch (Exception ex) { Application.Current.Dispatcher.BeginInvoke(new Action(() => MessageBox.Show("保存状态失败：" + ex.Message))); } });
                }
            }
            public string TargetText { get; }
            /// <summary>
            /// Shows the creation time to the minute, for example "2024-05-01 08:30".
            /// </summary>
            public string CreatedAtText => _t.createdAt.ToString("yyyy-MM-dd HH:mm");
        }
    }
}
