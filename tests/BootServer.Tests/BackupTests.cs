/*
 * Checks BackupManager against the database and the filesystem. A restore brings back the data
 * present at backup time and leaves the API listener running. Cleanup deletes only backups, logs
 * and audit rows older than the 30-day cutoff.
 */
using System;
using System.IO;
using System.Linq;
using BootTask.Common;
using BootTask.Server.Core;
using Xunit;

namespace BootServer.Tests
{
    public class BackupTests : TestBase
    {
        [Fact]
        public void BackupThenRestore_BringsBackEarlierData_ApiRunsAgain()
        {
            Db.AddGroup("备份前");
            // Only the file name is kept, the form Restore takes here and in
            // ApiServer.RestoreDeferred.
            var file = Path.GetFileName(BackupManager.Backup());
            // A group added after the backup must be gone once the restore completes.
            Db.AddGroup("备份后");
            ApiServer.Start();

            BackupManager.Restore(file);

            Assert.Equal(new[] { "备份前" }, Db.GetGroups().Select(g => g.name));
            // The listener started before the restore must still be Running afterwards.
            Assert.Equal(ServiceState.Running, ApiServer.State);
            Assert.Throws<FileNotFoundException>(() => BackupManager.Restore("boot_missing.db"));
        }

        [Fact]
        public void Clean_RemovesOnlyOldBackupsLogsAndAudit()
        {
            Directory.CreateDirectory(BackupManager.BackupDir);
            var oldFile = Path.Combine(BackupManager.BackupDir, "boot_old.db");
            var newFile = Path.Combine(BackupManager.BackupDir, "boot_new.db");
            File.WriteAllText(oldFile, "x");
            File.WriteAllText(newFile, "x");
            // At 31 days this file is past the 30-day cutoff, while the fresh file and the
            // boot.log written by Log must survive.
            File.SetLastWriteTime(oldFile, DateTime.Now.AddDays(-31));
            ApiServer.Log("test", "line");
            var oldLog = Path.Combine(BaseDir, "logs", "old.log");
            File.WriteAllText(oldLog, "x");
            File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-31));
            // The raw insert backdates one audit row. Cleanup must remove it and keep the new one,
            // leaving "new" as the only action.
            Sql("INSERT INTO audit_logs(category, action, created_at) VALUES('t', 'old', '2000-01-01 00:00:00')");
            Db.AddAudit("t", "new", "");

            BackupManager.CleanOldBackups(30);
            BackupManager.CleanOldLogs(30);

            Assert.False(File.Exists(oldFile));
            Assert.True(File.Exists(newFile));
            Assert.False(File.Exists(oldLog));
            Assert.True(File.Exists(Path.Combine(BaseDir, "logs", "boot.log")));
            Assert.Equal("new", Sql("SELECT group_concat(action) FROM audit_logs"));
        }
    }
}
