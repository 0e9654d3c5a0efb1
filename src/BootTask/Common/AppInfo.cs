namespace BootTask.Common
{
    /// <summary>
    /// 集中管理服务端版本号与产品显示名。
    /// </summary>
    public static class AppInfo
    {
        // 产品版本（发布时修改）
        public const string AppVersion = "2.1.8";

        // 产品显示名
        public const string ProductName = "BootTask 开机任务管理";
    }

    /// <summary>频率枚举（文本持久化，兼容字符串存储）</summary>
    public static class Frequency
    {
        public const string Once = "once";
        public const string EveryBoot = "every-boot";
        public const string Daily = "daily";
    }

    /// <summary>客户机状态枚举</summary>
    public static class MachineStatus
    {
        public const string Online = "online";
        public const string Offline = "offline";
        public const string Running = "running";
    }

    /// <summary>计划状态枚举</summary>
    public static class PlanState
    {
        public const int Pending = 0;
        public const int Running = 1;
        public const int Success = 2;
        public const int Failed = 3;
        public const int Skipped = 4;
    }

    /// <summary>服务监听状态</summary>
    public static class ServiceState
    {
        public const string Running = "running";
        public const string Error = "error";
        public const string Stopped = "stopped";
        public const string Paused = "paused";
    }

    /// <summary>任务状态枚举</summary>
    public static class TaskStatus
    {
        public const int Draft = 0;
        public const int Enabled = 1;
        public const int Paused = 2;
        public const int Stopped = 3;
        public const int Expired = 4;
    }

    /// <summary>任务类型枚举</summary>
    public static class TaskType
    {
        public const string RunExisting = "run-existing";
        public const string DownloadRun = "download-run";
        public const string Cmd = "cmd";
        public const string PowerShell = "powershell";
        public const string Registry = "registry";
        public const string FileOp = "file-op";
        public const string Wallpaper = "wallpaper";
    }
}
