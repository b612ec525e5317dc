/*
 * Checks the lintel-casting rules by running scenarios and throwing on the first broken rule.
 * Example builds a closed mold for opening 1 by buying panels, cutting them to size and attaching
 * them to all four sides. Run tests infill snapping, end-board size limits, frame placement,
 * reserved panels, rebar and pour gating, a clone round trip and stripping. PanelColorControls
 * draws sliders that write the panel tint into the current tuning and refresh the art only when a
 * value moved.
 */
using System;
using UnityEngine;
namespace Brickwork
{
    public static class LintelCastingTests
    {
        /// <summary>
        /// The message gets a "Lintel: " prefix, and the exception ends Run at the first failed
        /// rule.
        /// </summary>
        static void Check(bool ok, string message) { if (!ok) throw new Exception("Lintel: " + message); }
        /// <summary>
        /// Cuts a new panel across x within -1.2..1.2, keeps halves[0], then cuts that across y
        /// within -0.6..0.6 and returns its halves[0]. halves is read only after Check has passed,
        /// so a failed cut throws before any index.
        /// </summary>
        static FormworkPlan.Piece Board(FormworkPlan.State s, float width, float height)
        {
            FormworkPlan.Piece p = FormworkPlan.Buy(s, FormworkPlan.Kind.Panel);
            System.Collections.Generic.List<FormworkPlan.Piece> halves;
            Check(FormworkPlan.Cut(s, p.id, UnityEngine.Vector2.right, FormworkPlan.FinishedCutPosition(-1.2f, 1.2f, width, false), out halves), "width cut");
            p = halves[0];
            Check(FormworkPlan.Cut(s, p.id, UnityEngine.Vector2.up, FormworkPlan.FinishedCutPosition(-0.6f, 0.6f, height, false), out halves), "height cut");
            return halves[0];
        }
        public static FormworkPlan.State Example()
        {
            // The frame goes at (8, 1.5) with rotation 0; Run shows the origin is refused, so this
            // spot is a valid one.
            FormworkPlan.State s = new FormworkPlan.State(); string error;
            Check(LintelCasting.PlaceFrame(s, 1, new UnityEngine.Vector2(8f, 1.5f), 0f, out error), error);
            // Long sides 0 and 1 each take a 1.5 board at -0.02 and a 1.1 board at 1.48, where the
            // first ends (-0.02 + 1.5). Together they cover -0.02..2.58.
            for (int side = 0; side < 2; side++) {
                FormworkPlan.Piece first = Board(s, 1.5f, 0.2f), second = Board(s, 1.1f, 0.2f);
                Check(LintelCasting.Attach(s, 1, first.id, side, -0.02f, false, out error), error);
                Check(LintelCasting.Attach(s, 1, second.id, side, 1.48f, false, out error), error);
            }
            // End sides 2 and 3 take 0.24-wide boards, inside the 0.23–0.25 window that Run tests.
            for (int side = 2; side < 4; side++) {
                FormworkPlan.Piece end = Board(s, 0.24f, 0.2f);
                Check(LintelCasting.Attach(s, 1, end.id, side, -0.02f, false, out error), error);
            }
            Check(FormworkPlan.Valid(s) && LintelCasting.Closed(s, LintelCasting.Find(s, 1)), "closed ledger invalid");
            return s;
        }
        public static void Run()
        {
            string error;
            // Two anchor cases times three infill lengths gives six cases, each on a fresh state.
            foreach (bool right in new[] { false, true })
            foreach (float length in new[] { 0.5f, 1.2f, 2.3f })
            {
                FormworkPlan.State st = new FormworkPlan.State();
                // The job is built by hand with extendedSides set, so PlaceFrame and its checks
                // are skipped.
                LintelCasting.Job j = new LintelCasting.Job { id = 1, position = new UnityEngine.Vector2(7.5f, 1.5f), extendedSides = true };
                st.lintels.Add(j);
                // Only the existing board is tied to lintel 1. Both ids are set directly rather
                // than bought.
                FormworkPlan.Piece existing = new FormworkPlan.Piece { id = 9001, kind = FormworkPlan.Kind.Panel, shape = FormworkPlan.Rect(2.1f, .2f), lintelId = 1 };
                FormworkPlan.Piece infill = new FormworkPlan.Piece { id = 9002, kind = FormworkPlan.Kind.Panel, shape = FormworkPlan.Rect(length, .2f) };
                st.pieces.Add(existing); st.pieces.Add(infill);
                // With right, the existing board spans 0.42..2.52 and leaves the low end open.
                // Otherwise it spans -0.02..2.08 and leaves the high end open.
                j.boards.Add(new LintelCasting.Board { piece = existing.id, side = 0, start = right ? .42f : -.02f });
                // The requested start, 0.1 or 2.4, lies on the open side and overlaps or misses
                // the existing board, so snapping has to move it.
                float snappedStart = LintelCasting.SnapSideBoard(st, j, infill, 0, false, right ? .1f : 2.4f);
                string why;
                LintelCasting.Board test = new LintelCasting.Board { piece = infill.id, side = 0, start = snappedStart };
                Check(LintelCasting.Fits(st, j, test, infill, out why, true), "long infill snap: " + why);
                // With the board at 0.42, the infill must end where it starts, so snappedStart is
                // 0.42 - length. With the 2.1 board at -0.02, snappedStart is 2.08, where that board
                // ends.
                Check(UnityEngine.Mathf.Abs(snappedStart - (right ? .42f - length : 2.08f)) < .001f, "infill must butt against existing board");
                // For length 0.5 with right, the infill covers -0.08..0.42 and meets the existing
                // board.
                j.boards.Add(test);
                Check(LintelCasting.FaceCoverage(st, j, 0) > .99999f, "infill must close side");
            }
            UnityEngine.Debug.Log("LINTEL_INFILL_SNAP_OK: short/long panels, both ends, no overlap, full coverage");
            // Definition(1) is the door, and its length must be 2.5.
            Check(LintelCasting.Specs.Count == 6, "actual opening count");
            Check(UnityEngine.Mathf.Abs(LintelCasting.Definition(1).length - 2.5f) < 1e-4f, "door length");
            // The three shapes are tall, wide and square. The square case checks that a tie still
            // yields x >= y.
            foreach (UnityEngine.Vector2 p in new[] { new UnityEngine.Vector2(.2f, 1.2f), new UnityEngine.Vector2(1.2f, .2f), new UnityEngine.Vector2(.24f, .24f) })
            {
                FormworkPlan.Piece sample = new FormworkPlan.Piece { kind = FormworkPlan.Kind.Panel, shape = FormworkPlan.Rect(p.x, p.y) };
                UnityEngine.Vector2 s = LintelCasting.Size(sample, LintelCasting.LongEdgeHorizontal(sample));
                Check(s.x >= s.y, "long edge must default horizontal");
            }
            FormworkPlan.State state = new FormworkPlan.State();
            // The same spot fails for id 2 because it overlaps frame 1.
            Check(!LintelCasting.PlaceFrame(state, 1, UnityEngine.Vector2.zero, 0, out error), "frame inside house");
            Check(LintelCasting.PlaceFrame(state, 1, new UnityEngine.Vector2(8f, 1.5f), 0f, out error), error);
            Check(!LintelCasting.PlaceFrame(state, 2, new UnityEngine.Vector2(8f, 1.5f), 0f, out error), "overlapping frames");
            LintelCasting.Job j0 = LintelCasting.Find(state, 1);
            // A 0.251 end board is just above the allowed width, so Attach on end side 2 must
            // refuse it.
            FormworkPlan.Piece wide = Board(state, .251f, .2f);
            Check(!LintelCasting.Attach(state, 1, wide.id, 2, 0f, false, out error), "wide end accepted");
            // Only widths from 0.23 to 0.25 inclusive are expected to pass. Fits and
            // EndOrientation must agree at every boundary.
            foreach (float width in new[] { .229f, .230f, .240f, .250f, .251f })
            {
                FormworkPlan.Piece p = Board(state, width, .2f);
                bool expected = width >= .23f && width <= .25f;
                Check(LintelCasting.Fits(state, j0, new LintelCasting.Board{side=2}, p, out error, true) == expected, "end width boundary "+width);
                bool vertical;
                Check(LintelCasting.EndOrientation(p, LintelCasting.Definition(1), out vertical) == expected, "end orientation boundary "+width);
            }
            // The width is fine but the height of 0.1 is too low, so Attach must refuse it.
            FormworkPlan.Piece low = Board(state, .24f, .1f);
            Check(!LintelCasting.Attach(state, 1, low.id, 2, 0f, false, out error), "low end accepted");
            // The mold is not closed yet, so both rebar and pouring must be refused.
            Check(!LintelCasting.AddRebar(state, 1) && !LintelCasting.Pour(state, 1, .5f), "unclosed cast advanced");
            bool auto;
            // The board is 0.2 wide and 0.24 high, and EndOrientation must accept it with auto
            // set.
            Check(LintelCasting.EndOrientation(Board(state, .2f, .24f), LintelCasting.Definition(1), out auto) && auto, "end auto orientation");
            FormworkPlan.Piece odd = FormworkPlan.Buy(state, FormworkPlan.Kind.Panel);
            System.Collections.Generic.List<FormworkPlan.Piece> halves;
            // With the far-side flag, the finished 0.24 piece is halves[1], not halves[0].
            Check(FormworkPlan.Cut(state, odd.id, UnityEngine.Vector2.right,
                FormworkPlan.FinishedCutPosition(-1.2f, 1.2f, .24f, true), out halves)
                && UnityEngine.Mathf.Abs(FormworkPlan.Extent(halves[1].shape).x - .24f) < .00001f,
                "far-side finished size");
            state = Example(); j0 = LintelCasting.Find(state, 1);
            int usedId = j0.boards[0].piece; float saved = j0.boards[0].start;
            // Moving the first board from -0.02 to 0 removes its overhang, so Closed must fail.
            // The saved start is put back afterwards.
            j0.boards[0].start = 0f; Check(!LintelCasting.Closed(state, j0), "flush long board must not close new mold"); j0.boards[0].start = saved;
            System.Collections.Generic.List<FormworkPlan.Piece> reusedHalves;
            // A panel attached to a mold is reserved, so Cut, Discard and Place must all refuse
            // it.
            Check(!FormworkPlan.Cut(state, usedId, UnityEngine.Vector2.right, 0f, out reusedHalves) &&
                !FormworkPlan.Discard(state, usedId) && !FormworkPlan.Place(state, usedId, UnityEngine.Vector2.zero, 0f, out error), "reserved panel reused");
            Check(LintelCasting.AddRebar(state, 1), "rebar");
            // Detaching must clear rebar and closure. The same panel is then reattached at -0.02
            // to close the mold again.
            Check(LintelCasting.Detach(state, 1, usedId) && !j0.rebar && !LintelCasting.Closed(state, j0), "detach should reset steel and closure");
            Check(LintelCasting.Attach(state, 1, usedId, 0, -0.02f, false, out error), error);
            Check(LintelCasting.AddRebar(state, 1) && LintelCasting.Pour(state, 1, .4f), "partial pour");
            // Clone stands in for a save round trip. j0 is looked up again because the old
            // reference belongs to the previous state.
            state = FormworkPlan.Clone(state); j0 = LintelCasting.Find(state, 1);
            Check(FormworkPlan.Valid(state) && UnityEngine.Mathf.Abs(j0.pour - .4f) < .001f, "save roundtrip");
            // While the pour is partial (0.4), boards cannot be detached and the mold cannot be
            // stripped.
            Check(!LintelCasting.Detach(state, 1, usedId) && !LintelCasting.Strip(state, 1), "wet cast changed");
            Check(!LintelCasting.Pour(state, 1, float.NaN), "NaN pour");
            // Pouring to 1 finishes the cast, and only then does Strip succeed.
            Check(LintelCasting.Pour(state, 1, 1) && LintelCasting.Strip(state, 1), "finish/strip");
            FormworkPlan.ArrangeNewStock(state);
            // After stripping and rearranging stock, no piece may still carry a lintel id.
            Check(FormworkPlan.Valid(state) && state.pieces.TrueForAll(p => p.lintelId == 0), "forms not returned");
            UnityEngine.Debug.Log("LINTEL_RULES_OK: actual six openings; 240 mm ends; height; multi-panel closure and overhang; reserved materials; rebar/pour gates; save; stripping and volume ledger");
        }
    }
    public static class PanelColorControls
    {
        // The panel tint is the tuning's RGB and brightness, each kept in Parse's 0.1–2 range.
        public static void Draw()
        {
            // The sliders edit the shared GameplayTuning.Current, so any change is global.
            var tuning = GameplayTuning.Current;
            GUILayout.Label("模板颜色", new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold });
            float red = Slider("红", tuning.panelRed), green = Slider("绿", tuning.panelGreen), blue = Slider("蓝", tuning.panelBlue), brightness = Slider("亮度", tuning.panelBrightness);
            // An untouched slider returns its input unchanged, so the exact comparison skips the
            // write and the refresh when nothing moved.
            if (red == tuning.panelRed && green == tuning.panelGreen && blue == tuning.panelBlue && brightness == tuning.panelBrightness) return;
            tuning.panelRed = red; tuning.panelGreen = green; tuning.panelBlue = blue; tuning.panelBrightness = brightness;
            WorkshopArt.RefreshPanelColor();
        }
        static float Slider(string name, float value)
        {
            // The label shows the current value to two decimals beside the channel name.
            GUILayout.Label(name + " " + value.ToString("F2"));
            return GUILayout.HorizontalSlider(value, .1f, 2f);
        }
    }
}
