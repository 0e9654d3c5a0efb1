/*
 * Checks the Db data layer against the fresh database that TestBase creates, seeding rows with raw
 * SQL where the program does not write them itself. It covers adding, renaming and deleting groups
 * with their machine counts, and moving a machine into a group and out again. It also checks plan
 * rows with their state texts, resetting failed plans for one task only, and storing an uploaded
 * file then creating and pausing a task that uses it.
 */
using System.IO;
using System.Linq;
using BootTask.Common;
using BootTask.Server.Core;
using Xunit;

namespace BootServer.Tests
{
    public class DbTests : TestBase
    {
        [Fact]
        public void Groups_AddRenameDelete_MachinesBecomeUngrouped()
        {
            var a = Db.AddGroup("机房A");
            var b = Db.AddGroup("机房B");
            // The group ids are concatenated into the SQL: pc1 and pc2 go to A and pc3 to B, so A
            // counts 2.
            Sql("INSERT INTO machines(name, group_id) VALUES('pc1', " + a + "), ('pc2', " + a + "), ('pc3', " + b + ")");
            Assert.Equal(2, Db.GetGroups().Single(g => g.id == a).machineCount);

            Db.UpdateGroup(a, "机房A2");
            Assert.Equal("机房A2", Db.GetGroups().Single(g => g.id == a).name);

            // Deleting A leaves only B with its one machine; pc1 and pc2 stay in the table with
            // group_id NULL, giving 2.
            Db.DeleteGroup(a);
            Assert.Equal(new[] { b }, Db.GetGroups().Select(g => g.id));
            Assert.Equal(1, Db.GetGroups().Single().machineCount);
            Assert.Equal(2L, Sql("SELECT COUNT(*) FROM machines WHERE group_id IS NULL"));
        }

        [Fact]
        public void MoveMachine_ToGroupAndBack_CountFollows()
        {
            var g = Db.AddGroup("三楼");
            // The check-in creates the only machine, so Single() finds it.
            Db.CheckinMachine("pc9", "10.0.0.9");
            var m = Db.GetMachines().Single();

            Db.SetMachineGroup(m.id, g);
            Assert.Equal(1, Db.GetGroups().Single().machineCount);
            Assert.Equal("三楼", Db.GetMachines().Single().groupName);

            // Passing null ungroups the machine: the group count drops to 0 and groupName reads
            // back as null.
            Db.SetMachineGroup(m.id, null);
            Assert.Equal(0, Db.GetGroups().Single().machineCount);
            Assert.Null(Db.GetMachines().Single().groupName);
        }

        [Fact]
        public void PlanRows_StateTexts_ResetFailedOnlyForThatTask()
        {
            var g = Db.AddGroup("一楼");
            Sql("INSERT INTO machines(id, name, ip, group_id) VALUES(1, 'pc1', '10.0.0.1', " + g + ")");
            // Task 1 gets one plan in each state 0 to 3, and task 2 gets its own failed plan, so
            // the reset can be shown to leave other tasks alone.
            Sql(@"INSERT INTO plans(task_id, machine_id, state, exit_code, result_msg, duration_ms, finished_at) VALUES
                (1, 1, 0, 0, NULL, 0, NULL), (1, 1, 1, 0, NULL, 0, NULL), (1, 1, 2, 0, 'ok', 10, '2026-01-01 08:00:00'),
                (1, 1, 3, 5, 'boom', 20, '2026-01-01 08:00:00'), (2, 1, 3, 7, 'boom', 30, '2026-01-01 08:00:00')");

            var rows = Db.GetPlanRowsForTask(1);
            // States 0, 1, 2 and 3 read back as pending, running, success and failure, in
            // insertion order.
            Assert.Equal(new[] { "待执行", "执行中", "成功", "失败" }, rows.Select(r => r.stateText));
            Assert.All(rows, r => { Assert.Equal("pc1", r.machineName); Assert.Equal("10.0.0.1", r.ip); Assert.Equal("一楼", r.groupName); });

            // Only index 3, the failed row, changes: it returns to pending with exit code 0, and
            // its message and finish time are cleared. The successful row and task 2's failed row
            // keep their states.
            Db.ResetFailedPlans(1);
            var reset = Db.GetPlanRowsForTask(1)[3];
            Assert.Equal("待执行", reset.stateText);
            Assert.Equal(0, reset.exitCode);
            Assert.Null(reset.resultMsg);
            Assert.Null(reset.finishedAt);
            Assert.Equal("成功", Db.GetPlanRowsForTask(1)[2].stateText);
            Assert.Equal("失败", Db.GetPlanRowsForTask(2).Single().stateText);
        }

        [Fact]
        public void WallpaperDeploy_FileKept_TaskReadBack_StatusDisables()
        {
            var bytes = new byte[] { 1, 2, 3, 250 };
            FileEntry fe;
            // The byte 250 checks that values above 127 survive storage; the path column is
            // combined with BaseDir to read the stored copy.
            using (var ms = new MemoryStream(bytes)) fe = FileRepo.SaveFile(ms, "sea.jpg", "墙纸");
            var stored = (string)Sql("SELECT path FROM files WHERE id = " + fe.id);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(BaseDir, stored)));

            var task = new TaskDefinition
            {
                name = "壁纸 - sea", type = TaskType.Wallpaper, fileId = fe.id, wallpaperStyle = "fill",
                frequency = Frequency.EveryBoot, status = TaskStatus.Enabled, enabled = true, timeout = 60,
                createdAt = new System.DateTime(2026, 1, 2, 3, 4, 5), targetAll = true, targets = "{\"all\":true}"
            };
            // CreateTask writes the new id back into the same object.
            Db.CreateTask(task);
            Assert.True(task.id > 0);
            var back = Db.GetTasks().Single(t => t.id == task.id);
            Assert.Equal(fe.id, back.fileId);
            Assert.True(back.enabled && back.targetAll);
            // The created time must round-trip exactly to the second.
            Assert.Equal(task.createdAt, back.createdAt);

            // Pausing reads back as status 2 and also turns enabled off.
            Db.UpdateTaskStatus(task.id, TaskStatus.Paused);
            back = Db.GetTasks().Single(t => t.id == task.id);
            Assert.Equal(2, back.status);
            Assert.False(back.enabled);
        }
    }
}
