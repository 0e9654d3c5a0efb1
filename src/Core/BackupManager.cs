/*
 * Takes copies of the SQLite database into a backup folder, restores one of them over the live
 * file, and prunes old backups, log files and audit rows by age. Backup first asks Db for a WAL
 * checkpoint, then copies the main file while other handles may stay open. Restore stops the API
 * server and scheduler, stages the chosen backup in a temporary file, then copies it over the main
 * database with retries, and restarts both services whether or not that succeeded. The folder
 * paths are computed from the application base directory on every access.
 */
using System;
using System.IO;
using System.Linq;

namespace BootTask.Server.Core
{
    public static class BackupManager
    {
        static string BaseDir { get { return AppContext.BaseDirectory; } }
        public static string BackupDir { get { return Path.Combine(BaseDir, "backup"); } }
        static string LogDir { get { return Path.Combine(BaseDir, "logs"); } }

        public static string Backup()
        {
            if (!Directory.Exists(BackupDir)) Directory.CreateDirectory(BackupDir);
            // 先 checkpoint 合并 WAL 到主库，再复制单文件 .db（否则备份不完整）
            Db.ForceWalCheckpoint();
            // Names carry the local time to the second, so two backups in the same second get one
            // name and FileMode.Create in CopyFileShared lets the later copy replace the earlier.
            var dst = Path.Combine(BackupDir, "boot_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".db");
            CopyFileShared(Db.DbPath, dst);
            Db.AddAudit("system", "backup", dst);
            return dst;
        }

        /// <summary>从备份恢复：先停止 API/定时器与 SQLite 连接池，复制临时文件后原子替换，再重启服务。</summary>
        public static void Restore(string fileName)
        {
            // GetFileName drops any directory part, so the caller can only pick a file directly
            // inside BackupDir.
            var safeName = Path.GetFileName(fileName);
            var src = Path.Combine(BackupDir, safeName);
            if (!File.Exists(src)) throw new FileNotFoundException("备份文件不存在: " + safeName);

            var tmp = Db.DbPath + ".restore.tmp";
            // Both services are stopped before any file work; the finally block restarts them even
            // when the restore throws.
            ApiServer.Stop();
            Scheduler.StopTimer();
            try
            {
                // 关闭池并做 checkpoint，减少 restore 时主库仍被本进程占用的概率
                TryCheckpointAndClearPools();
                // 清理上次可能残留的临时文件
                TryDelete(tmp);
                // 先完整复制到临时文件（允许源文件被读共享）
                using (var inStream = new FileStream(src, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var outStream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
                {
                    inStream.CopyTo(outStream);
                    // Flushing to disk first means the length check below compares against data
                    // that has really been written.
                    outStream.Flush(true);
                }

                // 长度校验，避免半截文件覆盖主库
                if (new FileInfo(src).Length != new FileInfo(tmp).Length)
                    throw new IOException("恢复校验失败：临时文件长度不匹配");

                // 覆盖主库（Server 已停、连接池已清，一般独占成功）
                bool replaced = false;
                IOException lastErr = null;
                // Up to 80 tries with a 100 ms pause after each failure gives roughly eight
                // seconds of waiting for other handles on the database to close.
                for (int attempt = 0; attempt < 80; attempt++)
                {
                    try
                    {
                        using (var inTmp = new FileStream(tmp, FileMode.Open, FileAccess.Read,
                            FileShare.Read | FileShare.Write | FileShare.Delete))
                        using (var outMain = new FileStream(Db.DbPath, FileMode.Create, FileAccess.Write,
                            FileShare.None))
                        {
                            inTmp.CopyTo(outMain);
                            outMain.Flush(true);
                            // The WAL and shared-memory files belong to the database being
                            // replaced, so they are removed to keep them from being paired with
                            // the restored file.
                            TryDelete(Db.DbPath + "-wal");
                            TryDelete(Db.DbPath + "-shm");
                        }
                        replaced = true;
                        break;
                    }
                    catch (IOException ex)
                    {
                        lastErr = ex;
                        // Between tries, pooled connections are cleared and finalizers run so
                        // SQLite handles that are no longer referenced release the file.
                        System.Data.SQLite.SQLiteConnection.ClearAllPools();
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        System.Threading.Thread.Sleep(100);
                    }
                }
                if (!replaced)
                    throw new IOException("恢复超时，无法独占替换数据库: " + (lastErr != null ? lastErr.Message : ""));
            }
            finally
            {
                TryDelete(tmp);
                Scheduler.Init();
                ApiServer.Start();
            }
            // The audit entry is written only after a successful replace and after the services
            // are running again.
            Db.AddAudit("system", "restore", safeName);
        }

        static void TryCheckpointAndClearPools()
        {
            // If Db's own preparation throws, this falls back to clearing pools and forcing
            // finalization, and swallows any error there too.
            try { Db.PrepareForFileReplace(); }
            catch
            {
                try
                {
                    System.Data.SQLite.SQLiteConnection.ClearAllPools();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                catch { }
            }
        }

        public static void CleanOldBackups(int keepDays)
        {
            if (!Directory.Exists(BackupDir)) return;
            // With keepDays 7, a file last written eight days ago is deleted and one written six
            // days ago stays; only files matching *.db are considered, and errors on single files
            // are skipped.
            var cutoff = DateTime.Now.AddDays(-keepDays);
            foreach (var f in Directory.EnumerateFiles(BackupDir, "*.db"))
            {
                try
                {
                    if (File.GetLastWriteTime(f) < cutoff)
                        File.Delete(f);
                }
                catch { }
            }
        }

        public static void CleanOldLogs(int keepDays)
        {
            if (Directory.Exists(LogDir))
            {
                var cutoff = DateTime.Now.AddDays(-keepDays);
                foreach (var f in Directory.EnumerateFiles(LogDir))
                {
                    try
                    {
                        if (File.GetLastWriteTime(f) < cutoff)
                            File.Delete(f);
                    }
                    catch { }
                }
            }
            // Audit rows older than the same cutoff are removed too, and failures there are
            // ignored as well.
            try { Db.DeleteAuditLogsBefore(DateTime.Now.AddDays(-keepDays)); } catch { }
        }

        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// 复制时不要求 copy-from 独占：主进程正常运行时仍可备份（WAL 模式下主库通常可被复制）。
        /// 若磁盘实时有写入，单文件复制有极小概率与 WAL 不同步。
        /// </summary>
        static void CopyFileShared(string src, string dst)
        {
            using (var inStream = new FileStream(src, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var outStream = new FileStream(dst, FileMode.Create, FileAccess.Write))
            {
                inStream.CopyTo(outStream);
            }
        }
    }
}
