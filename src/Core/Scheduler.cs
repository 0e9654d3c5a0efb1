/*
 * Runs periodic cleanup of old backups and logs through BackupManager on a thread-pool timer, one
 * minute after Init and then every 24 hours. It logs the outcome, then raises OnDataChanged so
 * listeners can refresh.
 */
using System;
using System.Threading;

namespace BootTask.Server.Core
{
    /// <summary>定时维护：启动后不久及之后每天清理过期备份、日志与审计记录。</summary>
    public static class Scheduler
    {
        public static event Action OnDataChanged;

        // 备份、日志保留天数
        private const int KeepDays = 30;

        private static Timer _timer;
        private static readonly object _lock = new object();

        public static void Init()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                // Init can be called again: the old timer is disposed first, which restarts the
                // one-minute delay.
                _timer = new Timer(_ => RunMaintenance(), null, TimeSpan.FromMinutes(1), TimeSpan.FromDays(1));
            }
        }

        public static void StopTimer()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private static void RunMaintenance()
        {
            try
            {
                BackupManager.CleanOldBackups(KeepDays);
                BackupManager.CleanOldLogs(KeepDays);
                ApiServer.Log("scheduler", "已清理 " + KeepDays + " 天前的备份与日志");
            }
            catch (Exception e) { ApiServer.Log("scheduler", "清理失败: " + e.Message); }
            // Raised even when cleanup failed, so listeners refresh either way; handler exceptions
            // are swallowed on the timer thread.
            try { OnDataChanged?.Invoke(); } catch { }
        }
    }
}
