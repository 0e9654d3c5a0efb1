/*
 * Data access over one SQLite file beside the exe. Every call opens its own connection, binds
 * positional @pN parameters and disposes everything before returning, so callers on request
 * threads and the UI thread share no connection objects. Init creates the tables. Grouped methods
 * cover audit, groups, machines, plans, tasks and files, and mapping lambdas turn rows into the
 * shared models. Times are stored as fixed-format local text, and PrepareForFileReplace readies
 * the file to be overwritten by a restore.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using BootTask.Common;
using BootTask.Server.Pages;

namespace BootTask.Server.Core
{
    /// <summary>SQLite 数据库（exe 同目录 boot.db，WAL 模式）。</summary>
    public static class Db
    {
        /// <summary>
        /// Recomputed from the exe directory on every access.
        /// </summary>
        public static string DbPath { get { return Path.Combine(AppContext.BaseDirectory, "boot.db"); } }

        /// <summary>
        /// WAL journal plus a 5000 ms busy timeout, so brief lock conflicts between threads wait
        /// and retry instead of failing at once.
        /// </summary>
        static string ConnStr { get { return "Data Source=" + DbPath + ";Journal Mode=WAL;BusyTimeout=5000"; } }

        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Indexed by the integer plans.state; out-of-range values are shown as the raw number by
        /// GetPlanRowsForTask.
        /// </summary>
        static readonly string[] StateTexts = { "待执行", "执行中", "成功", "失败", "已跳过" };

        /// <summary>
        /// Each helper below calls this and disposes the connection when its statement finishes, so
        /// no connection outlives one call.
        /// </summary>
        static SQLiteConnection Open()
        {
            var c = new SQLiteConnection(ConnStr);
            c.Open();
            return c;
        }

        static SQLiteCommand Cmd(SQLiteConnection c, string sql, params object[] args)
        {
            var cmd = new SQLiteCommand(sql, c);
            // 参数按 @p0、@p1 … 顺序绑定
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>
        /// Returns the affected row count, which ResetFailedPlans and DeleteAuditLogsBefore pass on
        /// to their callers.
        /// </summary>
        static int Exec(string sql, params object[] args)
        {
            using (var c = Open())
            using (var cmd = Cmd(c, sql, args))
                return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The appended select runs on the same connection as the insert, so last_insert_rowid
        /// returns this insert's id; ExecuteScalar reads it.
        /// </summary>
        static int Insert(string sql, params object[] args)
        {
            using (var c = Open())
            using (var cmd = Cmd(c, sql + "; SELECT last_insert_rowid();", args))
                return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// map runs while the reader is open. Reader, command and connection are all disposed
        /// before the list is returned, so map must copy values out.
        /// </summary>
        static List<T> Query<T>(string sql, Func<SQLiteDataReader, T> map, params object[] args)
        {
            var list = new List<T>();
            using (var c = Open())
            using (var cmd = Cmd(c, sql, args))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) list.Add(map(r));
            return list;
        }

        /// <summary>
        /// NULL reads as null for text and 0 for integers, so a missing value and a stored zero
        /// look the same to callers.
        /// </summary>
        static string Str(SQLiteDataReader r, int i) { return r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i)); }
        static int Int(SQLiteDataReader r, int i) { return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i)); }
        static string Now() { return DateTime.Now.ToString(TimeFormat); }

        /// <summary>
        /// Each CREATE TABLE IF NOT EXISTS leaves existing tables and their data alone, so this
        /// runs on every start. Columns are never added to a table that already exists.
        /// </summary>
        public static void Init()
        {
            Exec(@"
CREATE TABLE IF NOT EXISTS groups(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS machines(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE, ip TEXT,
    status TEXT, group_id INTEGER, last_seen TEXT);
CREATE TABLE IF NOT EXISTS tasks(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, type TEXT, file_id INTEGER,
    wallpaper_style TEXT, frequency TEXT, status INTEGER, enabled INTEGER, timeout INTEGER, created_at TEXT,
    target_all INTEGER, target_groups TEXT, targets TEXT);
CREATE TABLE IF NOT EXISTS plans(id INTEGER PRIMARY KEY AUTOINCREMENT, task_id INTEGER NOT NULL, machine_id INTEGER NOT NULL,
    state INTEGER NOT NULL DEFAULT 0, exit_code INTEGER NOT NULL DEFAULT 0, result_msg TEXT,
    duration_ms INTEGER NOT NULL DEFAULT 0, finished_at TEXT);
CREATE TABLE IF NOT EXISTS files(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, category TEXT, path TEXT,
    size INTEGER, created_at TEXT);
CREATE TABLE IF NOT EXISTS audit_logs(id INTEGER PRIMARY KEY AUTOINCREMENT, category TEXT, action TEXT,
    detail TEXT, created_at TEXT);");
        }

        /// <summary>把 WAL 合并进主库文件；数据库忙、未能合并完时抛出 IOException。</summary>
        public static void ForceWalCheckpoint()
        {
            // 结果首列 busy=1 表示仍有连接占用，WAL 未能全部合并
            if (Query("PRAGMA wal_checkpoint(TRUNCATE);", r => r.GetInt32(0))[0] != 0)
                throw new IOException("数据库忙，WAL 未能合并到主库");
        }

        /// <summary>替换主库文件前：checkpoint，关闭连接池，回收未释放的连接。</summary>
        public static void PrepareForFileReplace()
        {
            // Checkpoint first so the main file holds every committed change. If it throws,
            // nothing below runs and the file should not be replaced.
            ForceWalCheckpoint();
            // Clearing pools and running finalizers releases handles held by pooled or undisposed
            // connections, so the file can then be overwritten.
            SQLiteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        // ---------------- 审计 ----------------

        public static void AddAudit(string category, string action, string detail)
        {
            Exec("INSERT INTO audit_logs(category, action, detail, created_at) VALUES(@p0, @p1, @p2, @p3)",
                category, action, detail, Now());
        }

        public static int DeleteAuditLogsBefore(DateTime time)
        {
            // The fixed-width yyyy-MM-dd HH:mm:ss text sorts in time order, so a string < compares
            // times; returns how many rows were removed.
            return Exec("DELETE FROM audit_logs WHERE created_at < @p0", time.ToString(TimeFormat));
        }

        // ---------------- 分组 ----------------

        public static List<Group> GetGroups()
        {
            // The machine count is a correlated subquery, so a group with no machines reports 0.
            return Query("SELECT g.id, g.name, (SELECT COUNT(*) FROM machines m WHERE m.group_id = g.id) FROM groups g ORDER BY g.id",
                r => new Group { id = Int(r, 0), name = Str(r, 1), machineCount = Int(r, 2) });
        }

        public static int AddGroup(string name)
        {
            // Returns the new id; duplicate names are accepted because name has no UNIQUE
            // constraint.
            return Insert("INSERT INTO groups(name) VALUES(@p0)", name);
        }

        public static void UpdateGroup(int id, string name)
        {
            Exec("UPDATE groups SET name = @p0 WHERE id = @p1", name, id);
        }

        /// <summary>删除分组，组内机器回退到未分组。</summary>
        public static void DeleteGroup(int id)
        {
            // Machines are detached and the group deleted in one command, with @p0 reused by both
            // statements.
            Exec("UPDATE machines SET group_id = NULL WHERE group_id = @p0; DELETE FROM groups WHERE id = @p0", id);
        }

        // ---------------- 客户机 ----------------

        /// <summary>客户机签到：按机器名新增或更新 IP、在线状态与最后签到时间。</summary>
        public static void CheckinMachine(string name, string ip)
        {
            // Upsert keyed on the UNIQUE name column. A new name inserts a row, while a known one
            // only refreshes ip, status and last_seen, so its group_id is kept.
            Exec(@"INSERT INTO machines(name, ip, status, last_seen) VALUES(@p0, @p1, @p2, @p3)
ON CONFLICT(name) DO UPDATE SET ip = excluded.ip, status = excluded.status, last_seen = excluded.last_seen",
                name, ip, MachineStatus.Online, Now());
        }

        public static List<Machine> GetMachines()
        {
            // The left join keeps machines with no group, whose group name is null; rows are
            // ordered by machine name.
            return Query("SELECT m.id, m.name, m.ip, g.name, m.status FROM machines m LEFT JOIN groups g ON g.id = m.group_id ORDER BY m.name",
                r => new Machine { id = Int(r, 0), name = Str(r, 1), ip = Str(r, 2), groupName = Str(r, 3), status = Str(r, 4) });
        }

        /// <summary>移动客户机到分组；groupId 为 null 表示未分组。</summary>
        public static void SetMachineGroup(int machineId, int? groupId)
        {
            // A null groupId is bound as DBNull and clears group_id.
            Exec("UPDATE machines SET group_id = @p0 WHERE id = @p1", groupId, machineId);
        }

        // ---------------- 计划 ----------------

        public static List<PlanRow> GetPlanRowsForTask(int taskId)
        {
            // Left joins keep plans whose machine row is gone, with null name, ip and group. State
            // is turned into text here: state 2 yields StateTexts[2], while 7 yields "7".
            return Query(@"SELECT p.id, p.task_id, p.machine_id, m.name, m.ip, g.name, p.state, p.exit_code, p.result_msg,
    p.duration_ms, p.finished_at
FROM plans p LEFT JOIN machines m ON m.id = p.machine_id LEFT JOIN groups g ON g.id = m.group_id
WHERE p.task_id = @p0 ORDER BY p.id", r =>
            {
                int state = Int(r, 6);
                return new PlanRow
                {
                    id = Int(r, 0), taskId = Int(r, 1), machineId = Int(r, 2),
                    machineName = Str(r, 3), ip = Str(r, 4), groupName = Str(r, 5),
                    stateText = state >= 0 && state < StateTexts.Length ? StateTexts[state] : state.ToString(),
                    exitCode = Int(r, 7), resultMsg = Str(r, 8), durationMs = Int(r, 9), finishedAt = Str(r, 10)
                };
            }, taskId);
        }

        /// <summary>把该任务的失败计划重置为待执行并清空结果。</summary>
        public static int ResetFailedPlans(int taskId)
        {
            // Only this task's rows in PlanState.Failed change; returns how many were reset, 0
            // when none had failed.
            return Exec(@"UPDATE plans SET state = @p0, exit_code = 0, result_msg = NULL, duration_ms = 0, finished_at = NULL
WHERE task_id = @p1 AND state = @p2", PlanState.Pending, taskId, PlanState.Failed);
        }

        // ---------------- 任务 ----------------

        public static void CreateTask(TaskDefinition t)
        {
            // The generated id is written back into t. Bools are stored as 1/0 and createdAt as
            // TimeFormat text.
            t.id = Insert(@"INSERT INTO tasks(name, type, file_id, wallpaper_style, frequency, status, enabled, timeout,
    created_at, target_all, target_groups, targets) VALUES(@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)",
                t.name, t.type, t.fileId, t.wallpaperStyle, t.frequency, t.status, t.enabled ? 1 : 0, t.timeout,
                t.createdAt.ToString(TimeFormat), t.targetAll ? 1 : 0, t.targetGroups, t.targets);
        }

        public static List<TaskDefinition> GetTasks()
        {
            // Newest first by id; a nonzero enabled or target_all column reads as true.
            return Query(@"SELECT id, name, type, file_id, wallpaper_style, frequency, status, enabled, timeout, created_at,
    target_all, target_groups, targets FROM tasks ORDER BY id DESC", r => new TaskDefinition
            {
                id = Int(r, 0), name = Str(r, 1), type = Str(r, 2), fileId = Int(r, 3), wallpaperStyle = Str(r, 4),
                frequency = Str(r, 5), status = Int(r, 6), enabled = Int(r, 7) != 0, timeout = Int(r, 8),
                createdAt = DateTime.TryParse(Str(r, 9), out var at) ? at : DateTime.MinValue,
                targetAll = Int(r, 10) != 0, targetGroups = Str(r, 11), targets = Str(r, 12)
            });
        }

        /// <summary>改任务状态；启用标志随状态（仅 Enabled 为启用）。</summary>
        public static void UpdateTaskStatus(int id, int status)
        {
            // enabled is derived rather than passed: any status other than TaskStatus.Enabled
            // stores 0.
            Exec("UPDATE tasks SET status = @p0, enabled = @p1 WHERE id = @p2", status, status == TaskStatus.Enabled ? 1 : 0, id);
        }

        // ---------------- 文件 ----------------

        public static int AddFile(string name, string category, string path, long size)
        {
            // path is stored as given; FileRepo passes it relative to the exe directory.
            return Insert("INSERT INTO files(name, category, path, size, created_at) VALUES(@p0, @p1, @p2, @p3, @p4)",
                name, category, path, size, Now());
        }
    }
}
