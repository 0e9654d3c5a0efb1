/*
 * Display model for one plan row, one per machine of a task. Db.GetPlanRowsForTask fills it, and
 * TaskDetailDialog filters on stateText and machineName.
 */
namespace BootTask.Server.Pages
{
    /// <summary>计划行展示模型。</summary>
    public class PlanRow
    {
        public int id { get; set; }
        public int taskId { get; set; }
        public int machineId { get; set; }
        public string machineName { get; set; }
        public string ip { get; set; }
        public string groupName { get; set; }
        public string stateText { get; set; }
        public int exitCode { get; set; }
        public string resultMsg { get; set; }
        public int durationMs { get; set; }
        public string finishedAt { get; set; }
    }
}
