using System.IO;
using Xunit;

namespace Brickwork.Tests
{
    // The menu played through typed input: its buttons by their text, the level cards by their
    // titles (each card is one invisible button) and Esc. The cottage's toolbar buttons carry
    // only icons; their centres at 1280 x 720 are 42,45 (施工), 42,96 (进度), 42,147 (请工人),
    // 42,198 (制作过梁), 42,249 (材料铺) and 42,300 (系统).
    public class MenuJobTests
    {
        // The text of each `screen`, in order.

        static string DataFolder(PlayerRun run) => Path.Combine(run.Folder, ".config", "unity3d", "Brickwork", "Brickwork");

        [Fact]
        public void HomeOpensTheLevelListThePavilionAndQuits()
        {
            var run = new PlayerRun().Run("frames 3\nclick 开始游戏\nscreen\nclick ← 返回主菜单\nclick 离开\nframes 3\nscreen\n");
            Assert.True(run.ExitCode == 0, run.Output);
            string[] screens = run.Screens;
            // "离开" ends the run before the last `screen`.
            Assert.Single(screens);
            Assert.Contains("选择你的下一座房子", screens[0]);
            Assert.Contains("01 / 简屋", screens[0]);

            run.Run("frames 3\nclick 六角亭 · 装配试玩\nframes 3\nscreen\n");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("PAVILION_READY", run.Output);
            Assert.Contains("中国古建筑 / 六角亭", run.Screens[0]);
        }

        [Fact]
        public void LevelListRefusesTheLockedVillaAndStartsContinuesAndRestartsTheCottage()
        {
            var run = new PlayerRun().Run(
                // The villa's card: locked, with its reason on the disabled start button.
                "frames 3\nclick 开始游戏\nclick 02 / 两层宅邸\nclick 后解锁\nscreen\n" +
                // Esc goes Home; the cottage starts fresh and returns through its system panel.
                "key Escape\nscreen\nclick 开始游戏\nclick 01 / 简屋\nclick 开始建造\nframes 3\nscreen\n" +
                "mouse 42 300\ndown 0\nup 0\nclick 返回主菜单\nframes 3\nclick 继续已有工程\nscreen\nclick 继续建造\nframes 3\nscreen\n" +
                // Restart asks first: Esc and "取消" keep the save, "确认重新开始" starts over.
                "mouse 42 300\ndown 0\nup 0\nclick 返回主菜单\nframes 3\nclick 开始游戏\nclick 重新开始\nscreen\nkey Escape\nscreen\n" +
                "click 重新开始\nclick 取消\nclick 重新开始\nclick 确认重新开始\nframes 3\nscreen\n");
            Assert.True(run.ExitCode == 0, run.Output);
            string[] screens = run.Screens;
            Assert.Equal(8, screens.Length);
            Assert.Contains("\"未解锁\"", screens[0]);
            Assert.Contains("解锁条件  /  完成一次「简屋」", screens[0]);
            Assert.Contains("Button \"完成一次「简屋」后解锁\" 550 554 390 50 disabled", screens[0]);
            Assert.Contains("开始游戏", screens[1]);
            Assert.Contains("第 1 天", screens[2]);
            Assert.Contains("\"施工中\"", screens[3]);
            Assert.Contains("继续建造", screens[3]);
            Assert.Contains("已恢复 0 块砖、0 件木构件。", screens[4]);
            Assert.Contains("重新建造「简屋」？", screens[5]);
            Assert.DoesNotContain("确认重新开始", screens[6]);
            Assert.Contains("第 1 天", screens[7]);
            Assert.DoesNotContain("已恢复", screens[7]);
            Assert.Single(Directory.GetFiles(DataFolder(run), "house-v6.json.restart-*.bak"));
        }

        [Fact]
        public void DamagedProfileIsReportedAndLeftAsItWas()
        {
            var run = new PlayerRun();
            Directory.CreateDirectory(DataFolder(run));
            string profile = Path.Combine(DataFolder(run), "player-profile.json");
            File.WriteAllText(profile, "{\"version\":1,\"completed\":");
            run.Run("frames 3\nclick 开始游戏\nscreen\nclick 开始建造\nframes 3\nmouse 42 300\ndown 0\nup 0\nclick 返回主菜单\nframes 3\nclick 开始游戏\nscreen\n");
            Assert.True(run.ExitCode == 0, run.Output);
            foreach (string screen in run.Screens)
            {
                Assert.Contains("玩家档案读取失败，原文件已保留", screen);
                Assert.Contains("\"未解锁\"", screen);
            }
            Assert.Equal("{\"version\":1,\"completed\":", File.ReadAllText(profile));
            Assert.False(File.Exists(profile + ".bak") || File.Exists(profile + ".tmp"));
        }
    }
}
