using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Brickwork.Tests
{
    // The pavilion played through typed input: the mouse on the parts (screen points of the yard
    // and joint views at 1280 x 720), its keys and its system menu.
    public class PavilionJobTests
    {
        // The text of each `screen`, in order.

        static JsonElement Save(PlayerRun run, string name) => JsonDocument.Parse(File.ReadAllText(run.DataFile(name))).RootElement;

        [Fact]
        public void PartsArePickedDroppedTurnedAndInstalledAndTheSystemMenuSavesRestartsAndReturns()
        {
            var run = new PlayerRun().Run(
                // Yard view; beam 01 fits nothing yet, so a click on free ground drops it there.
                "frames 3\nkey Home\nkey Y\nmouse 685 142\ndown 0\nup 0\nmouse 640 602\ndown 0\nup 0\nscreen\n" +
                // The first post: pick it, aim at its green seat and hold.
                "mouse 805 143\ndown 0\nup 0\nmouse 640 443\ndown 0\nseconds 2.2\nup 0\nframes 2\nscreen\n" +
                // Beam 01 from where it lies: help (H), aim at its joint, turn it with E, then Esc.
                "key Home\nkey Y\nmouse 640 602\ndown 0\nup 0\nkey H\nmouse 712.8 336.5\nframes 2\nscreen\nkey E\nscreen\n" +
                "key Escape\nkey L\nscreen\nclick 系统 / Esc\nclick 保存进度\nscreen\nclick 保存并返回主菜单\nframes 3\nscreen\n", "--pavilion");
            Assert.True(run.ExitCode == 0, run.Output);
            string[] screens = run.Screens;
            Assert.Equal(7, screens.Length);
            Assert.Contains("构件已放到材料场。", screens[0]);
            Assert.Contains("装配步骤  1 / 65 步", screens[1]);
            Assert.Contains("已安装到位。", screens[1]);
            Assert.Contains("手持：额枋 01", screens[2]);
            Assert.Contains("方向还没对齐", screens[2]);
            Assert.Contains("接口对齐。按住左键安装到位", screens[3]);
            Assert.Contains("构件已放回原位置。", screens[4]);
            Assert.Contains("L · 结构线：关", screens[4]);
            Assert.Contains("六角亭进度已保存。", screens[5]);
            Assert.Contains("开始游戏", screens[6]);
            JsonElement save = Save(run, "pavilion-assembly-v10.json");
            Assert.Equal(new[] { 0 }, save.GetProperty("installed").EnumerateArray().Select(id => id.GetInt32()));
            foreach (JsonElement pose in save.GetProperty("yard").EnumerateArray())
                if (pose.GetProperty("id").GetInt32() == 1) Assert.InRange(pose.GetProperty("position").GetProperty("z").GetSingle(), -7.2f, -6.8f);

            // A new start from Home loads the save; the system menu's restart asks first and keeps a backup.
            run.Run("frames 3\nclick 六角亭 · 装配试玩\nframes 3\nscreen\nclick 系统 / Esc\nclick 重新开始\nscreen\nclick 确认重新开始\nframes 2\nscreen\n");
            Assert.True(run.ExitCode == 0, run.Output);
            screens = run.Screens;
            Assert.Contains("已恢复六角亭装配进度。", screens[0]);
            Assert.Contains("装配步骤  1 / 65 步", screens[0]);
            Assert.Contains("确认重新开始", screens[1]);
            Assert.Contains("装配步骤  0 / 65 步", screens[2]);
            Assert.NotNull(run.DataFile("pavilion-assembly-v10.json.restart-*.bak"));
            Assert.Equal(0, Save(run, "pavilion-assembly-v10.json").GetProperty("installed").GetArrayLength());
        }

        [Fact]
        public void VersionTwoProgressIsCarriedForwardWithoutItsLaterParts()
        {
            PavilionData data = PavilionPlan.Load(); data.previousSha256 = "version-2 data";
            var old = new PavilionSave { version = 2, sourceSha256 = "version-2 data", installed = { 0, 62 } };
            PavilionSave carried = PavilionPlan.CarryFront(data, old);
            Assert.NotNull(carried);
            Assert.Equal(new[] { 0 }, carried.installed);
            Assert.True(PavilionPlan.ValidSave(data, carried));
        }

        [Fact]
        public void RoofTrialStartsWithTheLowerHalfBuiltAndQaSavesToItsOwnFile()
        {
            var run = new PlayerRun().Run("frames 3\nscreen\n", "--pavilion", "--pavilion-roof");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("屋面试玩 · 前半段预搭  52 / 65 步", run.Output);
            Assert.Contains("工序 9 / 16", run.Output);
            Assert.Equal(55, Save(run, "pavilion-roof-v10.json").GetProperty("installed").GetArrayLength());

            run.Run("frames 3\nclick 系统 / Esc\nclick 保存进度\nscreen\n", "--pavilion", "--pavilion-qa");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("六角亭进度已保存。", run.Output);
            Assert.True(File.Exists(Path.Combine(run.Folder, "PavilionTestData", "interactive-v10.json")));
            Assert.Null(run.DataFile("pavilion-assembly-v10.json"));
        }
    }
}
