/*
 * Two kinds of check share the class: the first test plays the level through PlayerRun with a
 * script of input commands and reads back its screen texts and JSON save, and the rest build a
 * FormworkPlan.State in memory and call FormworkPlan and LintelCasting on it directly. The
 * constructor sets the plan's static site switches before each test, and the Panel helper makes
 * stock of any size. Several setups come from the game's FormworkTests.Install and Example and
 * LintelCastingTests.Example, so these tests follow whatever site and pieces those build.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;
using Xunit;
using Kind = Brickwork.FormworkPlan.Kind;

namespace Brickwork.Tests
{
    // The formwork level (--formwork) played through typed input, and the rules of its plan and of
    // the lintel forms that the game's own FormworkTests and LintelCastingTests do not reach,
    // called in-process on the level's site as the level sets it up.
    public class FormworkJobTests
    {
        // Screen points of the level's opening view at 1280 x 720: the ground at (-0.6, 0), where
        // a scaffold stands, and that scaffold's upper back frame bar.
        const string ScaffoldGround = "mouse 582.921 429.344\n", ScaffoldBar = "mouse 567.458 324.980\n";

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one; the switches
        /// are static and outlive a test, which is why they are set again here rather than once.
        /// </summary>
        public FormworkJobTests()
        {
            FormworkPlan.CottageSite = false; FormworkPlan.VillaLiveSite = false; FormworkPlan.UseVillaSite = true;
        }


        // A panel of the given size bought into the ledger, as a cut leaves one.
        static FormworkPlan.Piece Panel(FormworkPlan.State s, float length, float width)
        {
            // Taking the id from nextId and then incrementing it gives each helper panel an id no
            // other piece in the state uses.
            var p = new FormworkPlan.Piece { id = s.nextId++, kind = Kind.Panel, shape = FormworkPlan.Rect(length, width) };
            // The volume is added to purchasedVolume because Valid compares the ledger with the
            // pieces; the ledger test below shows that a gap of 0.001 already fails.
            s.pieces.Add(p); s.purchasedVolume += FormworkPlan.Volume(p);
            return p;
        }

        [Fact]
        public void ScaffoldIsBoughtPlacedSavedAndTakenApartAfterANewStart()
        {
            // Thirty frames let the level settle before the shop opens; after the scaffold is
            // picked and the pointer moved to the ground, one frame updates the placement hint
            // that the first screen reads.
            var run = new PlayerRun().Run("frames 30\nclick 材料铺\nclick 购买 1 件\nclick #1\n" + ScaffoldGround + "frames 1\nscreen\n" +
                "down 0\nframes 30\nup 0\nclick 保存\nscreen\n", "--formwork");
            Assert.True(run.ExitCode == 0, run.Output);
            string[] screens = run.Screens;
            Assert.Contains("手持 #1 · 脚手架", screens[0]);
            Assert.Contains("四脚落地，可以放置", screens[0]);
            Assert.Contains("第三关已保存", screens[1]);
            Assert.Contains("库存 0 件 · 工地币 4820", screens[1]);
            JsonElement save = JsonDocument.Parse(File.ReadAllText(run.DataFile("formwork-level3-v3.json"))).RootElement;
            JsonElement scaffold = save.GetProperty("pieces")[0];
            Assert.True(scaffold.GetProperty("placed").GetBoolean());
            // Three decimal places match the ground point (-0.6, 0) that ScaffoldGround aims at,
            // so the save holds where the pointer put it.
            Assert.Equal(-0.6, scaffold.GetProperty("position").GetProperty("x").GetDouble(), 3);
            Assert.Equal(0, scaffold.GetProperty("position").GetProperty("y").GetDouble(), 3);

            // A new start loads the save; holding on the loaded scaffold takes it apart into the hand.
            run.Run("frames 2\nscreen\n" + ScaffoldBar + "down 0\nframes 30\nup 0\nscreen\n", "--formwork");
            Assert.True(run.ExitCode == 0, run.Output);
            screens = run.Screens;
            Assert.Contains("已恢复第三关施工和材料库存。", screens[0]);
            Assert.Contains("库存 0 件 · 工地币 4820", screens[0]);
            Assert.Contains("手持 #1 · 脚手架", screens[1]);
        }

        [Fact]
        public void CutsRunAcrossTimberAndScrapPanelOffcutsTooNarrowOrTooSmall()
        {
            var s = new FormworkPlan.State();
            var timber = FormworkPlan.Buy(s, Kind.Primary); var scaffold = FormworkPlan.Buy(s, Kind.Scaffold);
            // Neither a primary timber cut along up nor a scaffold cut along right is accepted;
            // only the panel below is cut.
            Assert.False(FormworkPlan.Cut(s, timber.id, Vector2.up, 0, out _));
            Assert.False(FormworkPlan.Cut(s, scaffold.id, Vector2.right, 0, out _));
            // A 40 mm strip is too narrow and goes to the bin; a 60 mm one is kept.
            var panel = FormworkPlan.Buy(s, Kind.Panel);
            Assert.True(FormworkPlan.Cut(s, panel.id, Vector2.right, FormworkPlan.FinishedCutPosition(-1.2f, 1.2f, .04f, true), out var pieces));
            Assert.Single(pieces);
            // The kept piece is 3 mm shorter than span minus strip: 2.4 − 0.04 − 0.003 = 2.357.
            // The 60 mm cut and the cross cut below show the same 3 mm: 1.2 − 0.2 − 0.003 = 0.997.
            Assert.Equal(2.357f, FormworkPlan.Extent(pieces[0].shape).x, 4);
            Assert.True(FormworkPlan.Cut(s, pieces[0].id, Vector2.right, FormworkPlan.FinishedCutPosition(-1.1785f, 1.1785f, .06f, true), out pieces));
            Assert.Equal(2, pieces.Count);
            // 60 × 200 mm is wide enough but under 15000 mm², so it goes to the bin too.
            Assert.True(FormworkPlan.Cut(s, pieces[1].id, Vector2.up, FormworkPlan.FinishedCutPosition(-.6f, .6f, .2f, false), out pieces));
            Assert.Single(pieces);
            Assert.Equal(.997f, FormworkPlan.Extent(pieces[0].shape).y, 4);
            // After three cuts and two binned offcuts, the state still passes every check Valid
            // makes.
            Assert.True(FormworkPlan.Valid(s));
        }

        [Fact]
        public void ATimberAlongASingleSupportIsRefusedEvenAcrossItsMidpoint()
        {
            var s = new FormworkPlan.State();
            FormworkTests.Install(s, Kind.Scaffold, new Vector2(-.6f, 0));
            var primary = FormworkTests.Install(s, Kind.Primary, new Vector2(-.9f, 0), 90);
            var secondary = FormworkPlan.Buy(s, Kind.Secondary);
            // The secondary is given the primary's own position and angle, so it lies along that
            // one timber; its midpoint rests on it, but both sides of the midpoint share a single
            // support.
            Assert.False(FormworkPlan.Place(s, secondary.id, primary.position, 90, out string reason));
            Assert.Equal("中点两侧需要两个承托位置（支撑木条）", reason);
        }

        [Fact]
        public void TheYardRefusesStacksOverOnePointFiveMetresAndLintelGround()
        {
            var s = new FormworkPlan.State(); string reason;
            // Each timber on its side stacks 50 mm plus a 5 mm gap: 28 fit, the 29th would start at 1.54 m.
            for (int i = 0; i < 28; i++) Assert.True(FormworkPlan.StoreInYard(s, FormworkPlan.Buy(s, Kind.Primary).id, new Vector2(6, -2), 0, out reason), reason);
            Assert.False(FormworkPlan.StoreInYard(s, FormworkPlan.Buy(s, Kind.Primary).id, new Vector2(6, -2), 0, out reason));
            Assert.Equal("这摞材料已高于 1.5 m，请另起一摞", reason);
            // A lintel frame put down at (8, 1.5) takes that yard spot, so the panel stored there
            // next is refused.
            Assert.True(LintelCasting.PlaceFrame(s, 1, new Vector2(8, 1.5f), 0, out reason), reason);
            Assert.False(FormworkPlan.StoreInYard(s, FormworkPlan.Buy(s, Kind.Panel).id, new Vector2(8, 1.5f), 0, out reason));
            Assert.Equal("此处有过梁制作框或模板，请换一块空地", reason);
        }

        [Fact]
        public void ASaveIsRefusedForAClockwiseShapeCoinsOverBudgetAnUnbalancedLedgerOrStockInTheHouse()
        {
            // ArrangeNewStock gives the newly bought panel a place in the yard, so the state
            // starts valid and each clone below differs from it by one change.
            var s = FormworkTests.Example(true); FormworkPlan.Buy(s, Kind.Panel); FormworkPlan.ArrangeNewStock(s);
            Assert.True(FormworkPlan.Valid(s));
            var broken = new List<FormworkPlan.State>();
            // Reversing the vertex list turns the last piece's outline clockwise; the other clones
            // break the coin budget, the ledger by 0.001 and the yard position, in that order.
            var clockwise = FormworkPlan.Clone(s); clockwise.pieces[^1].shape.Reverse(); broken.Add(clockwise);
            var rich = FormworkPlan.Clone(s); rich.coins = 5001; broken.Add(rich);
            var ledger = FormworkPlan.Clone(s); ledger.purchasedVolume += .001f; broken.Add(ledger);
            var indoors = FormworkPlan.Clone(s); indoors.pieces[^1].yardPosition = Vector2.zero; broken.Add(indoors);
            foreach (var state in broken) Assert.False(FormworkPlan.Valid(state));
        }

        [Fact]
        public void ALintelFormMovesOnlyEmptyAndTakesOnlyRectangularBoardsThatNeitherOverlapNorMissTheSide()
        {
            var s = new FormworkPlan.State(); string reason;
            Assert.True(LintelCasting.PlaceFrame(s, 1, new Vector2(8, 1.5f), 0, out reason), reason);
            // Placing lintel 1's frame a second time moves the one job rather than adding another,
            // as Single and the new y of -1.5 confirm.
            Assert.True(LintelCasting.PlaceFrame(s, 1, new Vector2(8, -1.5f), 0, out reason), reason);
            var job = Assert.Single(s.lintels);
            Assert.Equal(-1.5f, job.position.y);
            // Side 0 gets a 1.5 m board starting at -0.02, and side 2, an end, gets a 0.24 m
            // board; after that, moving the frame is refused.
            Assert.True(LintelCasting.Attach(s, 1, Panel(s, 1.5f, .2f).id, 0, -.02f, false, out reason), reason);
            Assert.True(LintelCasting.Attach(s, 1, Panel(s, .24f, .2f).id, 2, 0, false, out reason), reason);
            Assert.False(LintelCasting.PlaceFrame(s, 1, new Vector2(8, 1.5f), 0, out reason));
            Assert.Equal("这根过梁已开始制作", reason);
            // The side-0 board from -0.02 reaches 1.48, so one starting at 1.4 overlaps it by
            // 0.08; side 2 already holds its end board; the side-3 piece has a corner at x = -0.1
            // instead of -0.12, so it is not a rectangle.
            var cases = new (LintelCasting.Board board, FormworkPlan.Piece piece, string reason)[] {
                (new LintelCasting.Board { side = 0, start = 1.4f }, Panel(s, 1.1f, .2f), "与这一侧已有模板重叠，请对齐板边拼接"),
                (new LintelCasting.Board { side = 1, start = 2.5f }, Panel(s, 1.1f, .2f), "模板需覆盖这根过梁的侧面"),
                (new LintelCasting.Board { side = 2 }, Panel(s, .24f, .2f), "这个端面已封好"),
                (new LintelCasting.Board { side = 3 }, new FormworkPlan.Piece { kind = Kind.Panel, shape = new List<Vector2> {
                    new Vector2(-.12f, -.1f), new Vector2(.12f, -.1f), new Vector2(.12f, .1f), new Vector2(-.1f, .1f) } }, "请选择未使用的矩形模板") };
            foreach (var c in cases)
            {
                // Fits only checks a board and attaches nothing, so the cases leave s and the job
                // unchanged for the next case.
                Assert.False(LintelCasting.Fits(s, job, c.board, c.piece, out reason));
                Assert.Equal(c.reason, reason);
            }
            // Once concrete is in, no board goes on.
            s = LintelCastingTests.Example();
            // Pour runs only when AddRebar succeeds, because && stops at the first false; the
            // board offered afterwards meets concrete already in the form.
            Assert.True(LintelCasting.AddRebar(s, 1) && LintelCasting.Pour(s, 1, .1f));
            Assert.False(LintelCasting.Attach(s, 1, Panel(s, .24f, .2f).id, 2, 0, false, out reason));
            Assert.Equal("该材料或过梁当前不可装模", reason);
        }
    }
}
