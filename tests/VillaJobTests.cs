using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Xunit;

namespace Brickwork.Tests
{
    // The villa played through typed input: the mouse on the parts and handles (screen points at
    // 1280 x 720 from the game's own cameras), its panels, keys and day advance. A run that starts
    // further on loads a save written here, as a save the player kept would be; part ids are the
    // villa's build order, sorted by stage.
    [Collection("Villa jobs")]
    public class VillaJobTests
    {
        const int GroundMasonry = 6864;  // 0..6863: ground-floor bricks and lintels
        const int UpperMasonry = 14097;  // 6921..14096: upper bricks and lintels; 6864..6920 the ground slab group
        const int WaistBands = 14154;    // 14154..14161: waist bands; 14097..14153 the upper slab group
        const int Roof = 14162;          // 14162..15073: roof, gutter, drains, waterproofing, tiles and ridges
        const int Cladding = 15074;      // 15074..15864: rails, clips, marble and trims
        const int Beds = 15865;          // 15865..16004: retired roof beds; 16005..16280 plaster
        const int Caps = 16281;          // 16281..16286: ridge caps
        const int Backfill = 16287;

        static IEnumerable<int> Range(int from, int to) => Enumerable.Range(from, to - from);
        static IEnumerable<int> Structure => Range(0, WaistBands).Concat(Range(Roof, Cladding)).Concat(Range(Beds, 16005)).Concat(Range(Caps, Backfill + 1));

        // A run whose villa save holds the given finished parts, work in progress and yard stock.
        static PlayerRun Saved(IEnumerable<int> done, int floor = 0, string work = "", string materials = null)
        {
            var run = new PlayerRun();
            string folder = Path.Combine(run.Folder, ".config", "unity3d", "Brickwork", "Brickwork");
            Directory.CreateDirectory(folder);
            materials ??= "{\"version\":2,\"nextId\":1,\"coins\":12000,\"floor\":" + floor + ",\"pieces\":[],\"lintels\":[]}";
            File.WriteAllText(Path.Combine(folder, "villa-level2-live-v1.json"), "{\"version\":8,\"foundationRevision\":1,\"upperGutterRevision\":1,\"siteDay\":{\"day\":1}," +
                "\"floorFormworkKey\":\"\",\"materials\":" + materials + ",\"parts\":[" + string.Join(",", done) + "],\"work\":[" + work + "]}");
            return run;
        }

        static JsonElement Save(PlayerRun run) => JsonDocument.Parse(File.ReadAllText(run.DataFile("villa-level2-live-v1.json"))).RootElement;
        static List<int> Done(JsonElement save) => save.GetProperty("parts").EnumerateArray().Select(id => id.GetInt32()).ToList();
        static List<string> Rewards(JsonElement save) => save.GetProperty("siteDay").GetProperty("rewards").EnumerateArray().Select(r => r.GetString()).ToList();

        // Toolbar slots: 0 施工, 1 进度, 2 请工人, 3 制作过梁, 4 材料铺, 5 系统.
        static string Tool(int slot) => $"mouse 42 {45 + 51 * slot}\ndown 0\nup 0\nframes 1\n";
        // Presses at each "x,y" point, holding the button for the given seconds.
        static string Press(string points, double seconds = 0) => string.Concat(points.Split(' ').Select(p =>
            $"mouse {p.Replace(',', ' ')}\ndown 0\n" + (seconds > 0 ? $"seconds {seconds}\n" : "") + "up 0\n"));
        static string Clicks(string label, int count) => string.Concat(Enumerable.Range(1, count).Select(i => $"click {label} {i}\n"));
        // Mortar dragged along the brick from its middle to both ends, then a click to place it and a hold to press it.
        static string LayBrick(string middle, string end, string other) =>
            $"mouse {middle.Replace(',', ' ')}\ndown 0\nmouse {end.Replace(',', ' ')}\nmouse {other.Replace(',', ' ')}\nup 0\ndown 0\nseconds 0.6\nup 0\n";
        const string NextDay = "click 明天再来\nseconds 1.5\n";

        [Fact]
        public void MasonryBackfillCastRoofDrainsTilesAndFinishesGoInTheirOrder()
        {
            // The last ground-floor brick (top course, front wall) laid by hand; then the backfill:
            // 22 zones placed, seen from the front and from behind (right-drag), then each compacted.
            const string front = "491,350 612,309 724,270 478,595 608,574 736,518 854,466 963,419 351,299 415,541 385,449 359,369";
            const string back = "724,270 612,309 491,350 854,466 736,518 608,574 478,595 359,369 385,449 415,541";
            var run = Saved(Range(0, GroundMasonry).Where(id => id != 6533)).Run(
                "frames 3\n" + Tool(0) + "mouse 640 360\nscroll 20\n" + LayBrick("725,581", "735,593", "715,569") + "frames 2\nscreen\n" +
                "click 开始施工：基础回填与夯实\nframes 2\n" + Press(front) + "mouse 300 400\ndown 1\nmouse 900 400\nup 1\n" + Press(back) + "frames 2\nscreen\n" +
                Press(back, 1.3) + "mouse 900 400\ndown 1\nmouse 300 400\nup 1\n" + Press(front, 1.3) + "frames 2\nscreen\n", "--villa");
            Assert.True(run.ExitCode == 0, run.Output);
            string[] screens = run.Screens;
            Assert.Contains("已压实。", screens[0]);
            Assert.Contains("开始施工：基础回填与夯实", screens[0]);
            Assert.Contains("当前：夯实", screens[1]);
            Assert.Contains("基础回填与夯实已完成", screens[2]);
            Assert.Contains("开始施工：一层圈梁、构造柱与楼板", screens[2]);
            JsonElement save = Save(run);
            List<int> done = Done(save);
            Assert.Contains(6533, done);
            Assert.Contains(Backfill, done);
            Assert.Contains("process:villa:compact", Rewards(save));

            // Walls and slabs done: a tile refused before the roof; the roof cast step by step,
            // cured over two days and stripped; a drain held in; a tile from the eaves held down.
            run = Saved(Range(0, WaistBands).Concat(Range(14302, 14318)).Append(Backfill), 1).Run(
                "frames 3\n" + Tool(1) + "click 查看工序\nmouse 250 400\nscroll -10\nclick 类别：混凝土施工\nmouse 250 400\nscroll -20\nframes 1\n" +
                "click 待支承 · 陶土瓦\nframes 2\nscreen\n" + Tool(0) + "click 开始施工：混凝土坡屋面\n" + Clicks("支撑", 4) + Clicks("支模", 6) +
                Press("549,490 807,387 480,338 714,259", 1.3) + Clicks("浇筑", 9) + "frames 2\nscreen\n" + Tool(2) + NextDay + NextDay + Tool(0) +
                "click 继续施工：混凝土坡屋面\nframes 1\n" + Clicks("拆模", 4) + "frames 2\nscreen\n" +
                "click 开始施工：前侧 · 雨水管\nframes 2\nhold 按住安装 2.3\nframes 2\nscreen\n" +
                "key Home\nmouse 639 241\ndown 0\nup 0\ndown 0\nseconds 1.1\nup 0\nframes 2\nscreen\n", "--villa");
            Assert.True(run.ExitCode == 0, run.Output);
            screens = run.Screens;
            Assert.Contains("尚需：整体混凝土坡屋面 · 一体浇筑", screens[0]);
            Assert.Contains("养护中：还需 2 天", screens[1]);
            Assert.Contains("整体混凝土坡屋面 · 一体浇筑已完成", screens[2]);
            Assert.Contains("雨水管安装完成。", screens[3]);
            Assert.Contains("瓦片已固定", screens[4]);
            save = Save(run);
            done = Done(save);
            Assert.Equal(3, save.GetProperty("siteDay").GetProperty("day").GetInt32());
            Assert.Contains(Roof, done);
            Assert.Contains(14322, done);
            Assert.Single(done, id => id >= 14466 && id < 15026);

            // Structure done but one ridge cap: the cap held in unlocks decoration; a rail, its
            // clip and the marble panel clicked point by point; a waist band; a plaster panel brushed.
            run = Saved(Structure.Where(id => id != Caps), 1).Run(
                "frames 3\n" + Tool(0) + "hold 安装端头瓦 1.2\nframes 2\nscreen\n" +
                Tool(1) + "click 查看工序\nmouse 250 400\nscroll -10\nframes 1\nclick 干挂竖龙骨 #15074\nframes 2\n" + Press("640,399 640,319 640,399 640,319") + "frames 2\nscreen\n" +
                Tool(1) + "click 不锈钢挂件 #15075\nframes 2\n" + Press("611,357 669,357 611,357 669,357") + "frames 2\n" +
                "mouse 640 300\ndown 0\nup 0\nframes 2\n" + Press("640,354 640,272 640,354 640,272 640,354 640,272 640,354 640,272") + "frames 2\nscreen\n" +
                "key Home\nframes 2\nclick 安装腰线 · 上下沿\nframes 2\nclick 1 · 点击安装\nclick 2 · 点击安装\nframes 2\nclick 1 · 点击安装\nclick 2 · 点击安装\nframes 2\nscreen\n" +
                Press("683,354", 1.1) + "frames 2\nscreen\n", "--villa");
            Assert.True(run.ExitCode == 0, run.Output);
            screens = run.Screens;
            Assert.Contains("装饰施工 · 点击亮色构件", screens[0]);
            Assert.Contains("安装腰线 · 上下沿", screens[0]);
            Assert.Contains("干挂竖龙骨已完成", screens[1]);
            Assert.Contains("大理石干挂板已完成", screens[2]);
            Assert.Contains("层间腰线 · 上下沿整体安装已完成", screens[3]);
            Assert.Contains("这块墙面已刷好", screens[4]);
            done = Done(Save(run));
            foreach (int id in new[] { Caps, 15074, 15075, 15586, 16070 }) Assert.Contains(id, done);
            Assert.Single(done, id => id >= WaistBands && id < 14158);
        }

        [Fact]
        public void YardShopsSawsCastsAndInstallsALintelAndFormsBothSlabs()
        {
            // Courses under the window lintels laid: a panel bought and sawn to 600 mm at the
            // bench; the front window's frame set out, a finished lintel bought, carried to its
            // opening and held in; back to the villa.
            var run = Saved(Range(0, 4812)).Run(
                "frames 3\n" + Tool(4) + "mouse 250 400\nscroll -20\nframes 1\n" + Press("141,529") + "click ×\nframes 2\nscreen\n" +
                Press("661,480 966,353") + "frames 2\n" + Press("145,425") + "key Backspace\nkey Backspace\nkey Backspace\nkey Backspace\ntype 600\nkey Return\n" +
                "mouse 250 400\nscroll -20\nframes 1\nscreen\nhold 切割 1.0\nframes 2\nkey Escape\n" +
                Tool(3) + "click 前窗过梁\n" + Press("657,322", 0.6) + "frames 2\nmouse 250 400\nscroll -20\nframes 1\nclick 购买成品\nframes 2\nscreen\n" +
                Press("657,318") + "frames 2\nkey Home\n" + Press("540,410", 1.2) + "frames 2\nscreen\n" + Tool(0) + "frames 1\nscreen\n", "--villa");
            Assert.True(run.ExitCode == 0, run.Output);
            string[] screens = run.Screens;
            Assert.Contains("已购买 1 件模板", screens[0]);
            Assert.Contains("已按成品尺寸 600 mm 定位切线。", screens[1]);
            Assert.Contains("前窗过梁 · 成品", screens[2]);
            Assert.Contains("过梁已安装，双手已空", screens[3]);
            Assert.Contains("铺砂浆 / 放砖 / 压实", screens[4]);
            JsonElement save = Save(run), materials = save.GetProperty("materials");
            Assert.Contains(4812, Done(save));
            Assert.Equal(12000 - 85 - 200, materials.GetProperty("coins").GetInt32());
            JsonElement lintel = materials.GetProperty("lintels")[0];
            Assert.True(lintel.GetProperty("delivered").GetBoolean());
            Assert.Equal(2, lintel.GetProperty("installedSlot").GetInt32());
            float[] widths = materials.GetProperty("pieces").EnumerateArray().Select(p => p.GetProperty("shape").EnumerateArray()
                .Max(v => v.GetProperty("x").GetSingle()) * 2).OrderBy(w => w).ToArray();
            Assert.Equal(new[] { .6f, 1.797f }, widths.Select(w => (float)System.Math.Round(w, 3)));

            // Backfill done and the ground floor's formwork laid but for one panel: the slab opens
            // the yard's floor tool (6), the panel is taken from its list and held in place; back in
            // the villa the slab goes on to its bars, pour, two days' curing and stripping, and the
            // formwork returns to the yard for the upper floor.
            bool site = FormworkPlan.UseVillaSite, live = FormworkPlan.VillaLiveSite;
            FormworkPlan.State formwork;
            try { FormworkPlan.UseVillaSite = FormworkPlan.VillaLiveSite = true; FormworkPlan.ActiveFloor = 0; formwork = FormworkTests.VillaExample(); }
            finally { FormworkPlan.UseVillaSite = site; FormworkPlan.VillaLiveSite = live; }
            FormworkPlan.Piece last = formwork.pieces.Find(p => p.kind == FormworkPlan.Kind.Panel && p.position.x < -2 && p.position.y < -1.5);
            last.placed = false;
            run = Saved(Range(0, GroundMasonry).Append(Backfill), materials: JsonUtility.ToJson(formwork)).Run(
                "frames 3\n" + Tool(0) + "click 开始施工：一层圈梁\nframes 2\nscreen\nclick 模板\nframes 1\nclick #" + last.id + "\nframes 1\n" +
                "mouse 528 383\nframes 2\n" + Press("528,383", 0.8) + "frames 2\nscreen\n" + Tool(0) + "frames 1\nclick 继续施工：一层圈梁\nframes 2\nscreen\n" +
                Press("538,429 824,321 464,271 721,189", 1.3) + "frames 2\n" + Clicks("浇筑", 9) + Tool(2) + NextDay + NextDay + Tool(0) + "frames 1\n" +
                "click 继续施工：一层圈梁\nframes 1\n" + Clicks("拆模", 4) + "frames 2\nscreen\n", "--villa");
            Assert.True(run.ExitCode == 0, run.Output);
            screens = run.Screens;
            Assert.Contains("一层楼板支模", screens[0]);
            Assert.Contains("模板覆盖", screens[0]);
            Assert.Contains("楼板模板已铺齐", screens[1]);
            Assert.Contains("当前：绑筋", screens[2]);
            Assert.Contains("拆下的脚手架、木条和模板已放回材料场", screens[3]);
            save = Save(run);
            Assert.Contains(6920, Done(save));
            Assert.Equal(1, save.GetProperty("materials").GetProperty("floor").GetInt32());
            Assert.DoesNotContain(save.GetProperty("materials").GetProperty("pieces").EnumerateArray(), p => p.GetProperty("placed").GetBoolean());

            // Upper walls done: the upper slab opens the floor tool for the second floor, a
            // scaffold is bought, taken from the yard and stood on the first-floor slab.
            run = Saved(Range(0, UpperMasonry).Append(Backfill), 1).Run(
                "frames 3\n" + Tool(0) + "click 开始施工：二层\nframes 2\nscreen\n" + Tool(4) + "click 购买 1 件\nclick ×\nframes 2\n" +
                Press("847,367") + "frames 2\nmouse 513 544\nframes 2\n" + Press("513,544", 0.8) + "frames 2\nscreen\n" + Tool(0) + "frames 1\nscreen\n", "--villa");
            Assert.True(run.ExitCode == 0, run.Output);
            screens = run.Screens;
            Assert.Contains("二层楼板支模", screens[0]);
            Assert.Contains("已安放脚手架。", screens[1]);
            Assert.Contains("开始施工：二层梁板与天沟整体浇筑", screens[2]);
            JsonElement scaffold = Save(run).GetProperty("materials").GetProperty("pieces")[0];
            Assert.True(scaffold.GetProperty("placed").GetBoolean());
            Assert.Equal(0, scaffold.GetProperty("kind").GetInt32());
        }

        [Fact]
        public void WorkersOfEachTradeWorkOverDaysWhileConcreteCuresAndProcessesPay()
        {
            // A fresh site: a mason hired lays bricks as time passes; "明天再来" finishes his quota
            // and starts day 2; the panel's × closes it.
            var run = new PlayerRun().Run("frames 3\n" + Tool(2) + "click 请砌墙工人\nseconds 6\nscreen\n" + NextDay + "screen\nclick ×\nframes 2\nscreen\n", "--villa");
            Assert.True(run.ExitCode == 0, run.Output);
            string[] screens = run.Screens;
            Assert.Contains("工人正在砌墙", screens[0]);
            Assert.Contains("今日砌墙工人：3 / 1000", screens[0]);
            Assert.Contains("第 2 天", screens[1]);
            Assert.Contains("昨日工人砌墙 1000 件（快进完成 997 件）", screens[1]);
            Assert.DoesNotContain("请砌墙工人", screens[2]);
            JsonElement save = Save(run);
            Assert.Equal(2, save.GetProperty("siteDay").GetProperty("day").GetInt32());
            Assert.Equal(0, save.GetProperty("siteDay").GetProperty("experience").GetInt32());
            Assert.Equal(1000, Done(save).Count);

            // The roof poured on day 1: two days cure it, the player strips it, and roofers,
            // painters and marble fixers are hired day by day with the experience the finished
            // processes paid.
            run = Saved(Range(0, WaistBands).Concat(Range(14302, 14318)).Concat(Range(14322, 14326)).Append(Backfill), 1,
                "{\"id\":" + Roof + ",\"step\":5,\"mask\":0,\"pouredDay\":1}").Run(
                "frames 3\n" + Tool(2) + NextDay + NextDay + Tool(0) + "frames 1\nscreen\nclick 继续施工：混凝土坡屋面\nframes 1\n" + Clicks("拆模", 4) + "frames 2\n" +
                Tool(2) + "click 请铺瓦工人\nseconds 3\nscreen\n" + NextDay + "screen\nclick 请铺瓦工人\nframes 1\n" + NextDay +
                "click 请铺瓦工人\nframes 1\n" + NextDay + "screen\nclick 请刷墙工人\nframes 1\n" + NextDay + "screen\nclick 请挂大理石工人\nframes 1\n" + NextDay + "screen\n", "--villa");
            Assert.True(run.ExitCode == 0, run.Output);
            screens = run.Screens;
            Assert.Contains("继续施工：混凝土坡屋面", screens[0]);
            Assert.Contains("工人正在铺瓦", screens[1]);
            Assert.Contains("昨日工人铺瓦 300 件", screens[2]);
            Assert.Contains("昨日工人铺瓦 14 件", screens[3]);
            Assert.Contains("昨日工人刷墙 276 件", screens[4]);
            Assert.Contains("昨日工人挂大理石 300 件", screens[5]);
            Assert.Contains("奖励经验值", run.Output);
            save = Save(run);
            List<int> done = Done(save);
            Assert.Equal(8, save.GetProperty("siteDay").GetProperty("day").GetInt32());
            Assert.Contains(Roof, done);
            Assert.Equal(560 + 48, done.Count(id => id >= 14466 && id < Cladding));
            Assert.Equal(276, done.Count(id => id >= 16005 && id < Caps));
            Assert.Equal(300, done.Count(id => id >= Cladding && id < Beds));
            Assert.Contains($"process:villa:concrete:{Roof}:1", Rewards(save));
            Assert.Contains($"process:villa:concrete:{Roof}:3", Rewards(save));
        }

        [Fact]
        public void UpperRingFormsStandWhereTheVillaStands()
        {
            Transform villa = new GameObject("villa").transform;
            villa.SetPositionAndRotation(new Vector3(20, 0, 10), Quaternion.Euler(0, 90, 0));
            Material wood = WorkshopArt.Wood();
            Transform forms = VillaUpperForms.Build(villa, wood, wood, wood);
            Assert.True(Vector3.Distance(villa.position, forms.position) < 1e-4f);
            Assert.True(Quaternion.Angle(villa.rotation, forms.rotation) < .01f);
        }

        [Fact]
        public void TasksSystemPanelUndoRemoveSaveLoadAndCompletion()
        {
            // A brick laid and undone (Ctrl+Z), laid and removed (Del), laid and saved (F5);
            // undone again and the save read back (F9); the tasks panel; the system panel's
            // outline, view layers, panel colour, save and return to the menu.
            string brick = LayBrick("659,539", "664,537", "670,536");
            var run = new PlayerRun().Run("frames 3\n" + Tool(0) + brick + "frames 2\nscreen\nkeydown LeftControl\nkey Z\nkeyup LeftControl\nframes 2\nscreen\n" +
                brick + "mouse 664 538\nkey Delete\nframes 2\nscreen\n" + brick + "key F5\nkeydown LeftControl\nkey Z\nkeyup LeftControl\nframes 2\nscreen\nkey F9\nframes 2\nscreen\n" +
                Tool(1) + "frames 1\nscreen\n" + Tool(5) + "frames 1\nclick 轮廓 G：开\nframes 1\nclick 钢筋\nframes 1\nscreen\n" +
                "click 正常模式\nmouse 110 441\ndown 0\nmouse 100 441\nup 0\nclick 保存\nframes 1\nscreen\nclick 返回主菜单\nframes 3\nscreen\n", "--villa");
            Assert.True(run.ExitCode == 0, run.Output);
            string[] screens = run.Screens;
            string[] hud = { "\"1/14753\"", "\"0/14753\"", "\"0/14753\"", "\"0/14753\"", "\"1/14753\"" };
            for (int i = 0; i < hud.Length; i++) Assert.Contains(hud[i], screens[i]);
            Assert.Contains("已读取施工进度：第 1 天，已完成 1 个构件。", screens[4]);
            Assert.Contains("施工进度 / 瓦檐石居", screens[5]);
            Assert.Contains("全屋进度 1 / 15828", screens[5]);
            Assert.Contains("轮廓 G：关", screens[6]);
            Assert.Contains("✓ 钢筋", screens[6]);
            Assert.Contains("观察模式：施工暂停", screens[6]);
            Assert.Contains("✓ 正常模式", screens[7]);
            Assert.Contains("红 0.10", screens[7]);
            Assert.Contains("开始游戏", screens[8]);
            Assert.Single(Done(Save(run)));

            // Everything built but one plaster panel, loaded from the save: removing a marble panel
            // with another resting on it is refused; brushing the last panel completes the house,
            // which the profile records.
            run = Saved(Range(0, Backfill + 1).Where(id => id != 16070), 1).Run(
                "frames 3\n" + Tool(0) + "screen\nmouse 572 524\nkey Delete\nframes 2\nscreen\n" + Press("683,354", 1.1) + "seconds 2\nscreen\n", "--villa");
            Assert.True(run.ExitCode == 0, run.Output);
            screens = run.Screens;
            Assert.Contains("已读取施工进度：第 1 天，已完成 15827 个构件。", screens[0]);
            Assert.Contains("上方仍有构件或未完工操作依赖，请先拆除。", screens[1]);
            Assert.Contains("圆满竣工 · 两层宅邸", screens[2]);
            Assert.Contains("villa", File.ReadAllText(run.DataFile("player-profile.json")));
            Assert.Contains(16070, Done(Save(run)));
        }
    }

    // The yard test sets FormworkPlan's static site switches in this process, as other classes'
    // tests do, so these tests run apart from them.
    [CollectionDefinition("Villa jobs", DisableParallelization = true)]
    public class VillaJobsCollection { }
}
