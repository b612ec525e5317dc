using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Brickwork.Tests
{
    // The cottage played through typed input: the mouse on the walls, roof and yard (screen
    // points of the default views at 1280 x 720), its keys and its panels. The toolbar buttons
    // carry only icons; their centres are 42,45 (施工), 42,96 (进度), 42,147 (请工人),
    // 42,198 (制作过梁), 42,249 (材料铺) and 42,300 (系统). Later stages start from a save
    // written the way the game writes one.
    public class CottageJobTests
    {
        // A tool opens on the click's last frame; the next frame draws it.
        const string Masonry = "mouse 42 45\ndown 0\nup 0\nframes 1\n", Tasks = "mouse 42 96\ndown 0\nup 0\nframes 1\n",
            Workers = "mouse 42 147\ndown 0\nup 0\nframes 1\n", Lintels = "mouse 42 198\ndown 0\nup 0\nframes 1\n", System = "mouse 42 300\ndown 0\nup 0\nframes 1\n";
        // The first brick of the front wall (row 0, slot 0): aim at it, drag the trowel along its
        // bed, release, click to set the brick and hold to press it down.
        const string Mortar = "mouse 530 571\ndown 0\nmouse 517 579\nmouse 543 569\nup 0\n";
        const string LayFirstBrick = Mortar + "down 0\nup 0\ndown 0\nframes 30\nup 0\n";

        // The text of each `screen`, in order.

        static string DataFolder(PlayerRun run) => Path.Combine(run.Folder, ".config", "unity3d", "Brickwork", "Brickwork");

        static JsonElement Save(PlayerRun run) => JsonDocument.Parse(File.ReadAllText(Path.Combine(DataFolder(run), "house-v6.json"))).RootElement;

        // Writes a cottage save: every brick the plan lets stand below the given course, with the
        // lintels either counted as built (a save from before lintel making) or not yet made,
        // the given roof members and site day.
        static PlayerRun WithSave(int courses, bool lintels, IEnumerable<int> roof, string siteDay = null, string name = "house-v6.json")
        {
            var installed = new HashSet<int>(roof);
            var placed = new HashSet<int>();
            var bricks = new List<string>();
            WallPlan.LintelAvailable = wall => lintels;
            try
            {
                for (int r = 0; r < courses; r++)
                    for (int s = 0; s < WallPlan.Slots(r); s++)
                        if (WallPlan.CanPlace(placed, installed, r, s)) { placed.Add(WallPlan.Key(r, s)); bricks.Add("{\"row\":" + r + ",\"slot\":" + s + "}"); }
            }
            finally { WallPlan.LintelAvailable = null; }
            var run = new PlayerRun();
            Directory.CreateDirectory(DataFolder(run));
            File.WriteAllText(Path.Combine(DataFolder(run), name),
                "{\"version\":5,\"plan\":\"cottage-4x3-gable-v1\",\"units\":\"metres\",\"upAxis\":\"Y\"" +
                (siteDay == null ? "" : ",\"siteDay\":" + siteDay) + (lintels ? "" : ",\"lintelCraftVersion\":1,\"lintelMaterials\":{\"coins\":500}") +
                ",\"bricks\":[" + string.Join(",", bricks) + "],\"roof\":[" + string.Join(",", installed) + "]}");
            return run;
        }

        [Fact]
        public void BrickIsLaidWithTheMouseUpToTheDailyLimit()
        {
            var run = WithSave(0, false, new int[0], "{\"day\":1,\"experience\":200,\"playerBricks\":999}");
            run.Run("frames 3\n" + Masonry + Mortar + "screen\ndown 0\nup 0\nscreen\ndown 0\nframes 30\nup 0\nscreen\n" +
                // The next brick along is refused: today's 1000 are laid.
                "mouse 556 561\ndown 0\nmouse 543 569\nmouse 569 559\nup 0\nscreen\n", "--cottage");
            Assert.True(run.ExitCode == 0, run.Output);
            string[] screens = run.Screens;
            Assert.Contains("铺砂浆 / ● 放砖 / 压平", screens[0]);
            Assert.Contains("砂浆铺好了。松开鼠标，再单击放砖。", screens[0]);
            Assert.Contains("铺砂浆 / 放砖 / ● 压平", screens[1]);
            Assert.Contains("\"1/2105\"", screens[2]);
            Assert.Contains("\"201\"", screens[2]);
            Assert.Contains("今天已砌满1000块", screens[3]);
            Assert.Contains("\"1/2105\"", screens[3]);
            JsonElement save = Save(run);
            Assert.Equal(1, save.GetProperty("bricks").GetArrayLength());
            Assert.Equal(1000, save.GetProperty("siteDay").GetProperty("playerBricks").GetInt32());
        }

        [Fact]
        public void DeleteKeepsSupportingBricksAndCtrlZUndoes()
        {
            var run = WithSave(2, false, new int[0]);
            run.Run("frames 3\n" + Masonry +
                // Row 0, slot 0 carries a brick; row 1, slot 0 above it carries none.
                "mouse 540 573\nkey Delete\nscreen\nmouse 550 563\nkey Delete\nscreen\nkeydown LeftControl\nkey Z\nkeyup LeftControl\nscreen\n", "--cottage");
            Assert.True(run.ExitCode == 0, run.Output);
            string[] screens = run.Screens;
            Assert.Contains("上面还有砖块，请先从上往下拆除。", screens[0]);
            Assert.Contains("\"101/2105\"", screens[0]);
            Assert.Contains("已移除砖块。", screens[1]);
            Assert.Contains("\"100/2105\"", screens[1]);
            Assert.Contains("\"99/2105\"", screens[2]);
        }

        [Fact]
        public void CameraOrbitsPansZoomsAndHomeRestoresItOutlineAndMuteKeys()
        {
            var run = new PlayerRun().Run("frames 3\n" + Masonry +
                // Orbit, zoom and pan with Shift: the first brick leaves the pointer.
                "mouse 640 360\ndown 1\nmouse 700 300\nup 1\nscroll 10\nmouse 100 360\nkeydown LeftShift\ndown 1\nmouse 1200 360\nup 1\nkeyup LeftShift\n" +
                Mortar + "screen\nkey Home\n" + Mortar + "screen\nkey G\nkey M\n" + System + "screen\n", "--cottage");
            Assert.True(run.ExitCode == 0, run.Output);
            string[] screens = run.Screens;
            Assert.Contains("● 铺砂浆 / 放砖 / 压平", screens[0]);
            Assert.Contains("铺砂浆 / ● 放砖 / 压平", screens[1]);
            Assert.Contains("轮廓 G：关", screens[2]);
        }

        [Fact]
        public void OlderSaveIsLoadedOnEntryAndF5ThenF9RestoresIt()
        {
            var run = WithSave(2, true, new int[0], name: "house-v3.json");
            run.Run("frames 3\nclick 继续已有工程\nclick 继续建造\nframes 3\nscreen\nkey F5\nkeydown LeftControl\nkey Z\nkeyup LeftControl\nscreen\nkey F9\nscreen\n");
            Assert.True(run.ExitCode == 0, run.Output);
            string[] screens = run.Screens;
            Assert.Contains("LOAD_BEGIN: " + Path.Combine(DataFolder(run), "house-v3.json"), run.Output);
            Assert.Contains("已恢复 101 块砖、0 件木构件。", screens[0]);
            Assert.Contains("\"100/2105\"", screens[1]);
            Assert.Contains("F9_LOAD_REQUEST", run.Output);
            Assert.Contains("已恢复 101 块砖、0 件木构件。", screens[2]);
            Assert.Contains("\"101/2105\"", screens[2]);
        }

        [Fact]
        public void RoofWaitsForItsSupportsThenAPurlinIsFixedByClickAndHold()
        {
            var run = WithSave(44, true, new int[0]);
            run.Run("frames 3\n" + Masonry + "screen\n" +
                // A batten before its rafters is refused; purlin 1 goes in with a click and a hold.
                "mouse 600 200\nmouse 640 240\ndown 0\nup 0\nscreen\nmouse 486 246\ndown 0\nframes 60\nup 0\nscreen\nkey F5\n", "--cottage");
            Assert.True(run.ExitCode == 0, run.Output);
            string[] screens = run.Screens;
            Assert.Contains("木梁支承已就绪，安装亮色木梁后继续砌墙。", screens[0]);
            Assert.Contains("屋顶施工 · Esc 返回漫游", screens[0]);
            Assert.Contains("先安装：左坡 边椽 1", screens[1]);
            Assert.Contains("檩条已嵌入预留槽", screens[2]);
            Assert.Equal(new[] { 0 }, Save(run).GetProperty("roof").EnumerateArray().Select(id => id.GetInt32()));
        }

        [Fact]
        public void LintelIsFramedBoughtCarriedToItsOpeningAndInstalled()
        {
            var run = WithSave(28, false, new int[0]);
            run.Run("frames 3\n" + Lintels + "click 小屋门过梁\nmouse 640 381\ndown 0\nframes 40\nup 0\nscreen\n" +
                "mouse 250 400\nscroll -5\nclick 购买成品\nscreen\nclick ×\n" +
                // Pick the finished lintel in the yard, aim at the door opening and hold.
                "mouse 640 378\ndown 0\nup 0\nframes 2\nscreen\nmouse 721 319\ndown 0\nframes 80\nup 0\nscreen\n", "--cottage");
            Assert.True(run.ExitCode == 0, run.Output);
            string[] screens = run.Screens;
            Assert.Contains("尺寸框已放下", screens[0]);
            Assert.Contains("小屋门过梁 · 成品", screens[1]);
            Assert.Contains("\"300\"", screens[1]);
            Assert.Contains("可安装 · 按住左键", screens[2]);
            Assert.Contains("过梁已安装，可以继续砌上方墙砖。", screens[3]);
            Assert.Contains("完成小屋门过梁浇筑，奖励经验值 200", run.Output);
            JsonElement lintel = Save(run).GetProperty("lintelMaterials").GetProperty("lintels")[0];
            Assert.True(lintel.GetProperty("delivered").GetBoolean());
            Assert.Equal(101, lintel.GetProperty("installedSlot").GetInt32());
        }

        [Fact]
        public void WorkerPanelHiresAMasonEndsTheDayAndCloses()
        {
            var run = new PlayerRun().Run("frames 3\n" + Workers + "screen\nclick 请砌墙工人\nseconds 4\nscreen\nclick 明天再来\nseconds 2\nscreen\nclick ×\nscreen\n", "--cottage");
            Assert.True(run.ExitCode == 0, run.Output);
            string[] screens = run.Screens;
            Assert.Contains("第 1 天 · 经验 200", screens[0]);
            Assert.Contains("今日砌墙工人：2 / 1000", screens[1]);
            Assert.Contains("\"2/2105\"", screens[1]);
            Assert.Contains("第 2 天 · 经验 0", screens[2]);
            Assert.Contains("昨日工人砌墙 1000 件", screens[2]);
            Assert.Contains("\"1000/2105\"", screens[2]);
            Assert.DoesNotContain("请砌墙工人", screens[3]);
            Assert.Contains("Del：拆砖", screens[3]);
            JsonElement save = Save(run);
            Assert.Equal(2, save.GetProperty("siteDay").GetProperty("day").GetInt32());
            Assert.Equal(1000, save.GetProperty("bricks").GetArrayLength());
        }

        [Fact]
        public void TasksPanelSwitchesStagesAndTheSystemPanelSavesAndReturnsToTheMenu()
        {
            var run = new PlayerRun().Run("frames 3\n" + Tasks + "screen\nclick 进入屋顶施工\nscreen\nkey Escape\n" + Tasks + "click 进入施工\nscreen\n" +
                System + "click 保存\nscreen\nclick 返回主菜单\nframes 3\nscreen\nclick 继续已有工程\nclick 继续建造\nframes 3\n" +
                Tasks + "click 保存并返回关卡菜单\nframes 3\nscreen\n", "--cottage");
            Assert.True(run.ExitCode == 0, run.Output);
            string[] screens = run.Screens;
            Assert.Contains("砌墙进度：0 / 1796", screens[0]);
            Assert.Contains("门过梁：未制作", screens[0]);
            Assert.Contains("屋顶施工 · Esc 返回漫游", screens[1]);
            Assert.Contains("● 铺砂浆 / 放砖 / 压平", screens[2]);
            Assert.Contains("墙体和屋顶已保存。", screens[3]);
            Assert.Contains("开始游戏", screens[4]);
            Assert.Contains("开始游戏", screens[5]);
            Assert.Contains("LOAD_OK: bricks=0", run.Output);
        }

        [Fact]
        public void LastRidgeCapCompletesTheCottageAndUnlocksTheVilla()
        {
            var roof = RoofPlan.Parts.Select(part => part.id).Where(id => RoofPlan.Enabled(id) && id < 321);
            var run = WithSave(44, true, roof);
            run.Run("frames 3\n" + Tasks + "click 进入屋顶施工\nhold 脊瓦端头 1.2\nscreen\n" +
                // The other end cap shows only from its own gable: orbit round to it.
                "mouse 300 400\ndown 1\nmouse 900 400\nup 1\nhold 脊瓦端头 1.2\nseconds 1.1\nscreen\n" +
                System + "click 返回主菜单\nframes 3\nclick 开始游戏\nclick 02 / 两层宅邸\nscreen\n", "--cottage");
            Assert.True(run.ExitCode == 0, run.Output);
            string[] screens = run.Screens;
            Assert.Contains("已固定：脊瓦封头 1。", screens[0]);
            Assert.Contains("圆满竣工 · 简屋", screens[1]);
            Assert.Contains("\"2105/2105\"", screens[1]);
            Assert.Contains("\"可开始\"", screens[2]);
            Assert.Contains("Button \"开始建造\"", screens[2]);
            Assert.Contains("\"cottage\"", File.ReadAllText(Path.Combine(DataFolder(run), "player-profile.json")));
            Assert.Equal(309, Save(run).GetProperty("roof").GetArrayLength());
            // The day paid both roof stages: the timber frame and the tiling with its ridge finish.
            var rewards = Save(run).GetProperty("siteDay").GetProperty("rewards").EnumerateArray().Select(r => r.GetString()).ToList();
            Assert.Contains("process:cottage:roof:0", rewards);
            Assert.Contains("process:cottage:roof:2", rewards);
        }
    }
}
