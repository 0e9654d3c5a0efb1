/*
 * Plain data shapes shared by the database layer, the console grids and the check-in reply.
 * Property names are written unchanged into JSON when the API serializes a reply, so renaming one
 * changes what clients receive.
 */
using System;

namespace BootTask.Common
{
    /// <summary>客户机分组</summary>
    public class Group
    {
        public int id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// This is not a stored column. Db.GetGroups counts the machines whose group_id equals this
        /// id at query time.
        /// </summary>
        public int machineCount { get; set; }
    }

    /// <summary>客户机</summary>
    public class Machine
    {
        public int id { get; set; }
        public string name { get; set; }
        public string ip { get; set; }
        /// <summary>
        /// Filled from a left join on groups, so it is null for a machine with no group.
        /// </summary>
        public string groupName { get; set; }
        public string status { get; set; }
    }

    /// <summary>任务定义</summary>
    public class TaskDefinition
    {
        public int id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public int fileId { get; set; }
        public string wallpaperStyle { get; set; }
        public string frequency { get; set; }
        /// <summary>
        /// Db.UpdateTaskStatus keeps enabled in step with this field: enabled becomes 1 only when
        /// status equals TaskStatus.Enabled.
        /// </summary>
        public int status { get; set; }
        public bool enabled { get; set; }
        public int timeout { get; set; }
        /// <summary>
        /// Stored as yyyy-MM-dd HH:mm:ss text. Db.GetTasks falls back to DateTime.MinValue when the
        /// text does not parse.
        /// </summary>
        public DateTime createdAt { get; set; }
        public bool targetAll { get; set; }
        // 目标分组 id 列表（json 数组）
        public string targetGroups { get; set; }
        // 目标集合（json）
        public string targets { get; set; }
    }

    /// <summary>已上传文件</summary>
    public class FileEntry
    {
        public int id { get; set; }
    }

    /// <summary>客户端更新信息（签到应答）</summary>
    public class ClientUpdateInfo
    {
        public string version { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }
}
