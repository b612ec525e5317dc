/*
 * Runs an interactive formwork and lintel-casting workshop as a Unity component. Start builds the
 * camera, materials and scene roots. Each Update then offers the frame to these handlers in turn:
 * carrying a finished villa lintel, the saw bench, lintel casting, and general piece placement or
 * removal. The first handler that claims the frame ends it. Every edit goes through FormworkPlan
 * or LintelCasting on one shared State, and nearly every edit first pushes a snapshot onto the
 * undo stack; Rebuild then redraws all visuals from that state. OnGUI draws a standalone two-panel
 * layout, a cottage tool bar or a villa tool bar, depending on which owner is set, and Save hands
 * the state to that owner or writes a JSON file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Brickwork {
    /// <summary>
    /// Works in three modes: standalone, or hosted by a cottage or villa owner. Most methods branch
    /// on IntegratedSite or on which owner field is set, so the same input and UI code serves all
    /// three.
    /// </summary>
    public class FormworkWorkshop : MonoBehaviour {
        /// <summary>
        /// While set, ShouldStart returns true without looking at the launch arguments; ReturnTo
        /// clears it before reloading the scene.
        /// </summary>
        public static bool Selected;
        /// <summary>
        /// Setting either owner makes the site integrated: saving, loading and leaving are
        /// delegated to that owner, and the tool-bar UI replaces the left and right panels.
        /// </summary>
        public Workshop CottageOwner;
        public VillaWorkshop VillaOwner;
        /// <summary>
        /// Limits the command-line check in ShouldStart to its first call per process; after that,
        /// only Selected can start the workshop.
        /// </summary>
        private static bool launchConsumed;
        /// <summary>
        /// When non-empty, SavePath comes from BridgeSavePath, which throws unless the key parses
        /// as a GUID in the 32-digit "N" format.
        /// </summary>
        public static string VillaBridgeKey;

        /// <summary>
        /// The camera, sound component and font are all created in Start. OnGUI and Update return
        /// early while the camera is missing.
        /// </summary>
        Camera view; WorkshopSound sound; Font font;
        Material wood, lightWood, steel, panel, good, bad, ground, line, seam, overlapFill, overlapLine, binSign;
        Transform installed, stock, preview, marks;
        /// <summary>
        /// candidate is the pose under the cursor for the held piece this frame, and check is
        /// FormworkPlan's verdict on it. Select clears both, so a stale verdict is never drawn for
        /// a new piece.
        /// </summary>
        FormworkPlan.Piece candidate; FormworkPlan.Check check;
        /// <summary>
        /// hold mirrors placementPress.progress for the progress bars, which divide it by .45 as
        /// the full value. coverageWithGaps is recomputed on every Rebuild.
        /// </summary>
        int inventoryKind, tab; float angle, hold, coverageWithGaps;
        /// <summary>
        /// dirty marks unsaved edits so OnApplicationQuit can save. saveBlocked is set after a
        /// failed load, so Save will not overwrite the file that could not be read.
        /// </summary>
        bool testing, saveBlocked, dirty, yardCandidate, trashCandidate;
        Vector3 removalPoint;
        /// <summary>
        /// The single source of truth for pieces, lintel jobs, coins and waste. Visual objects are
        /// disposable and are rebuilt from it.
        /// </summary>
        FormworkPlan.State state = new FormworkPlan.State();
        /// <summary>
        /// Holds whole-state snapshots taken before edits. Undo pops one and replaces state
        /// outright rather than reversing the last step.
        /// </summary>
        readonly Stack<FormworkPlan.State> undo = new();
        /// <summary>
        /// selectedId is the stock piece in hand, and selectedPlaced is the installed piece under a
        /// removal press; -1 means none. viewLayer 3 shows every kind, because ApplyLayer shows
        /// kinds whose index is at most this value.
        /// </summary>
        int selectedId = -1, selectedPlaced = -1, viewLayer = 3;
        /// <summary>
        /// Orbit parameters used by PositionCamera; the Home key restores exactly these values
        /// together with the focus below.
        /// </summary>
        float yaw = 24, pitch = 32, distance = 14;
        Vector3 focus = new Vector3(.5f, 1.1f, 0);
        bool snap = true, edgeSnap = true;
        string snapMessage = "", measureNote = "", notice = "先在材料铺购买脚手架，再从库存取出并放到施工地面。";
        Vector2 leftScroll;

        /// <summary>
        /// True whenever a cottage or villa owner hosts this workshop rather than it running as its
        /// own level.
        /// </summary>
        bool IntegratedSite => CottageOwner != null || VillaOwner != null;
        /// <summary>
        /// Returns true when chosen in the menu. Otherwise it checks the launch arguments for
        /// either formwork flag, but only on the first call.
        /// </summary>
        public static bool ShouldStart() {
            if (Selected) return true;
            if (launchConsumed) return false;
            launchConsumed = true;
            var args = RuntimeLaunch.Arguments;
            return Array.IndexOf(args, "--formwork") >= 0 || Array.IndexOf(args, "--formwork-test") >= 0;
        }
        /// <summary>
        /// Bridge key first, then the normal persistent-data file, or a file beside the project
        /// folder when the QA flag is on the command line.
        /// </summary>
        string SavePath => !string.IsNullOrEmpty(VillaBridgeKey) ? BridgeSavePath(VillaBridgeKey)
            : Array.IndexOf(RuntimeLaunch.Arguments, "--formwork-qa") < 0 ? Path.Combine(Application.persistentDataPath, "formwork-level3-v3.json")
            : Path.GetFullPath(Path.Combine(Application.dataPath, "../formwork-qa-save-v3.json"));
        /// <summary>
        /// Fallback file read by Load when SavePath is missing; with a bridge key it equals
        /// SavePath, so there is no fallback.
        /// </summary>
        string PreviousSavePath => !string.IsNullOrEmpty(VillaBridgeKey) ? SavePath
            : Array.IndexOf(RuntimeLaunch.Arguments, "--formwork-qa") < 0 ? Path.Combine(Application.persistentDataPath, "formwork-level3-v2.json")
            : Path.GetFullPath(Path.Combine(Application.dataPath, "../formwork-qa-save-v2.json"));
        /// <summary>
        /// Ends 110 px above the bottom of the screen, which leaves room for the 82 px footer strip
        /// drawn at the bottom.
        /// </summary>
        Rect LeftPanel => new Rect(16, 16, 304, Screen.height - 110);
        /// <summary>
        /// The integrated sites share the tool bar's panel rectangle; standalone uses a 340 px
        /// column at the right edge.
        /// </summary>
        Rect RightPanel => IntegratedSite ? CottageTools.Panel : new Rect(Screen.width - 356, 16, 340, Screen.height - 110);
        /// <summary>
        /// Tabs 1, 2 and 3 are shop, saw and lintels; tab 0 is the plain inventory, which has no
        /// right panel.
        /// </summary>
        bool RightVisible => tab == 1 || tab == 2 || tab == 3;
        /// <summary>
        /// Resolves selectedId again on every access and yields null once that piece stops passing
        /// FormworkPlan.IsStock, for example after it is placed or cut, so callers recheck it
        /// rather than caching it.
        /// </summary>
        FormworkPlan.Piece SelectedPiece => state.pieces.Find(p => p.id == selectedId && FormworkPlan.IsStock(p));

        /// <summary>
        /// Drops the unsaved flag so a later quit does not push this session back to the cottage
        /// owner.
        /// </summary>
        public void ForgetCottageSession() { dirty = false; }
        /// <summary>
        /// Reopens on the owner's requested tab using a FormworkPlan.Clone of its CraftState, and
        /// clears undo so snapshots from an earlier session cannot be popped into this one.
        /// </summary>
        public void ResumeCottage() {
            cottagePanelOpen = true; tab = CottageOwner.RequestedCraftTab; undo.Clear();
            state = FormworkPlan.Clone(CottageOwner.CraftState); Rebuild();
            enabled = true;
            if (view) view.gameObject.SetActive(true);
        }
        /// <summary>
        /// Copies delivered and installedSlot from the owner's job with the same id onto each local
        /// job; jobs the owner lacks are left alone, then the lintel visuals are redrawn.
        /// </summary>
        public void DeliverCottage() {
            foreach (var job in state.lintels) { var owner = LintelCasting.Find(CottageOwner.CraftState, job.id); if (owner != null) { job.delivered = owner.delivered; job.installedSlot = owner.installedSlot; } }
            RebuildLintels();
        }
        /// <summary>
        /// For lintel ids 101 and 1 in turn, builds a one-job state with rebar and checks every
        /// cage vertex against the spec box. It then checks that a 1 % pour hides the cage at once
        /// and that a rebuild does not recreate it. The finally block restores the previous state.
        /// </summary>
        public void TestCageRendering() {
            var saved = state;
            try {
                foreach (int id in new[] { 101, 1 }) {
                    state = new FormworkPlan.State(); var job = new LintelCasting.Job { id = id, position = new Vector2(5.2f, 0), rebar = true };
                    state.lintels.Add(job); RebuildLintels();
                    // The last child is the job's frame root, because RebuildLintels appends one
                    // root per job and this state has only one.
                    var root = lintelRoot.GetChild(lintelRoot.childCount - 1);
                    var cage = root.Find("钢筋笼"); var spec = LintelCasting.Definition(id);
                    if (!cage || !cage.gameObject.activeSelf) throw new System.Exception("Unpoured rebar missing");
                    foreach (var f in cage.GetComponentsInChildren<MeshFilter>())
                        foreach (var v in f.sharedMesh.vertices) {
                            // Each vertex goes from mesh space to world space and then into the
                            // frame root's space, where x runs along the length, z across the
                            // width and y upward, matching the spec bounds.
                            var local = root.InverseTransformPoint(f.transform.TransformPoint(v));
                            if (Mathf.Abs(local.x) > spec.length/2 || Mathf.Abs(local.z) > spec.width/2 || local.y < 0 || local.y > spec.height) throw new System.Exception("Rebar outside lintel " + id);
                        }
                    // SetCastFill is called directly, without a rebuild, to prove that the pour
                    // alone hides the cage.
                    job.pour = .01f; SetCastFill(root.Find("浇筑体 #" + id), job);
                    if (cage.gameObject.activeSelf) throw new System.Exception("Rebar visible after pouring");
                    // RebuildLintels draws a cage only while pour is at or below zero, so none
                    // should exist after the rebuild.
                    RebuildLintels(); root = lintelRoot.GetChild(lintelRoot.childCount - 1);
                    if (root.Find("钢筋笼")) throw new System.Exception("Rebar recreated on partial pour reload");
                }
                Debug.Log("LINTEL_REBAR_VISUAL_OK: narrow/wide bounds and immediate/reloaded pour hiding");
            } finally { state = saved; RebuildLintels(); }
        }
        /// <summary>
        /// Loads a clone of the given state and redraws, without touching undo or the dirty flag.
        /// </summary>
        public void TestCottageState(FormworkPlan.State next) {
            state = FormworkPlan.Clone(next);
            Rebuild();
        }
        /// <summary>
        /// Leaving must disable this component and hide its camera; otherwise the test throws.
        /// </summary>
        public void TestLeaveCottage() {
            BackToConstruction();
            if (enabled || view.gameObject.activeSelf) throw new System.Exception("Craft screen remained active after return");
        }
        /// <summary>
        /// A villa owner takes priority over a cottage owner; standalone simply drops back to the
        /// inventory tab.
        /// </summary>
        void BackToConstruction() {
            if (VillaOwner != null) { LeaveVilla(0); return; }
            if (CottageOwner != null) { LeaveCottage(); return; }
            tab = 0;
        }
        /// <summary>
        /// Accepts only a stripped, undelivered job. LeaveCottage can abort when saving fails, so
        /// the component must be disabled before the owner is asked to pick the lintel up.
        /// </summary>
        internal bool PickFinishedCottageLintel(int id) {
            var job = LintelCasting.Find(state, id);
            if (CottageOwner == null || job == null || !job.stripped || job.delivered) return false;
            LeaveCottage();
            return !enabled && CottageOwner.PickCottageLintel(id);
        }
        /// <summary>
        /// Saves first and stays on the craft screen when the owner refuses the state; the held
        /// piece is dropped before the camera is hidden.
        /// </summary>
        void LeaveCottage() {
            if (!Save()) return;
            Select(-1);
            view.gameObject.SetActive(false);
            enabled = false;
            CottageOwner.ReturnFromCraft();
        }
        /// <summary>
        /// Claims the frame only on an integrated site, with a piece in hand, outside the saw tab,
        /// and while the cursor ray hits a saw-bench marker. In every claimed case the placement
        /// press is cancelled so the piece cannot be installed through the bench.
        /// </summary>
        bool HandleSawBench() {
            if (!IntegratedSite || tab == 2 || SelectedPiece == null || OverUI() || Input.GetMouseButton(1) || Input.GetMouseButton(2)) return false;
            if (!Physics.Raycast(view.ScreenPointToRay(Input.mousePosition), out var hit, 100) || !hit.collider.GetComponentInParent<CottageSawBenchMarker>()) return false;
            var p = SelectedPiece; candidate = null; ClearMarks();
            // Scaffold is refused at the bench but the frame is still claimed, so the general
            // placement code does not act on this click.
            if (p.kind == FormworkPlan.Kind.Scaffold) { notice = "脚手架不能放到锯台上切割。"; placementPress.Cancel(); hold = 0; return true; }
            if (preview) {
                // Shows the held piece resting on the bench at a fixed .84 m height and unrotated,
                // painted as valid.
                preview.gameObject.SetActive(true); preview.position = new Vector3(CottageSawBench.Position.x, .84f, CottageSawBench.Position.y); preview.rotation = Quaternion.identity;
                foreach (var r in preview.GetComponentsInChildren<Renderer>()) PaintPiece(r, good);
            }
            notice = "点击把材料放上锯台，打开切割面板。"; placementPress.Cancel(); hold = 0;
            // The click opens the saw only if the press that picked the piece up has already been
            // released.
            if (Input.GetMouseButtonDown(0) && !placementPress.needsRelease) OpenPhysicalSaw();
            return true;
        }
        /// <summary>
        /// Starts from a 500-coin state with one bought panel. It checks saw entry, that a typed
        /// size survives both direction changes, an oversize entry, a vertical cut and remnant
        /// placement beside the bench, and undo. The finally block restores the state and reopens
        /// the lintel tab.
        /// </summary>
        public void TestPhysicalSaw() {
            var saved = state;
            try {
                state = new FormworkPlan.State { coins = 500 }; var piece = FormworkPlan.Buy(state, FormworkPlan.Kind.Panel); Rebuild(); Select(piece.id); OpenPhysicalSaw();
                if (tab != 2 || !cottagePanelOpen || SelectedPiece != piece || !sawStroke.needsRelease) throw new System.Exception("Physical saw entry");
                // A horizontal cut projects onto Vector2.up, so a full 2.4 × 1.2 m panel spans -.6
                // to .6 and a 200 mm piece puts the line at FinishedCutPosition(-.6, .6, .2).
                cutMeasure = "200"; SetCutDirection(true);
                if (cutMeasure != "200" || Mathf.Abs(cutDistance - FormworkPlan.FinishedCutPosition(-.6f, .6f, .2f, false)) > .00001f) throw new System.Exception("Horizontal cut lost entered size");
                SetCutDirection(false);
                if (cutMeasure != "200" || Mathf.Abs(cutDistance - FormworkPlan.FinishedCutPosition(-1.2f, 1.2f, .2f, false)) > .00001f) throw new System.Exception("Vertical cut lost entered size");
                // 1800 mm exceeds the 1200 mm horizontal span less 4 mm, so ApplyCutMeasure
                // rejects it and cutDistance stays at the midpoint 0 set by SetCutDirection, which
                // is inside ±.6.
                cutMeasure = "1800"; SetCutDirection(true);
                if (cutMeasure != "1800" || float.IsNaN(cutDistance) || Mathf.Abs(cutDistance) > .6f) throw new System.Exception("Oversize input must be preserved with safe preview");
                var beforeCut = FormworkPlan.Clone(state);
                // takeSide 0 selects produced[0], which the test expects to be 0.2 m wide along x.
                cutNormal = Vector2.right; cutDistance = FormworkPlan.FinishedCutPosition(-1.2f, 1.2f, .2f, false); takeSide = 0;
                ExecuteCut();
                if (tab != 0 || cottagePanelOpen || SelectedPiece == null || Mathf.Abs(FormworkPlan.Extent(SelectedPiece.shape).x - .2f) > .00001f) throw new System.Exception("Cut did not close panel and hand off chosen piece");
                // Every piece other than the one in hand must sit in the yard, within yard bounds,
                // clear of the bench, and within 3.5 m of the bench position.
                foreach (var remnant in state.pieces) if (remnant.id != selectedId && (!remnant.yardSet || !FormworkPlan.YardBounds(remnant) || CottageSawBench.Overlaps(FormworkPlan.YardWorld(remnant)) || Vector2.Distance(remnant.yardPosition, CottageSawBench.Position) > 3.5f)) throw new System.Exception("Remnant not beside bench");
                if (!FormworkPlan.Valid(state)) throw new System.Exception("Cut ledger invalid");
                // Comparing JSON strings checks that the snapshot pushed by ExecuteCut restores
                // every field exactly.
                Undo(); if (JsonUtility.ToJson(state) != JsonUtility.ToJson(beforeCut)) throw new System.Exception("Bench cut undo");
                Debug.Log("COTTAGE_SAW_BENCH_OK: entry/release lock, auto close, held chosen piece, nearby reusable remnant, volume and undo");
            } finally { Select(-1); state = saved; undo.Clear(); tab = 3; cottagePanelOpen = true; Rebuild(); }
        }
        /// <summary>
        /// sawStroke.needsRelease stops the click that opened the bench from also starting a cut.
        /// Blocking placementPress stops that same press from placing the piece.
        /// </summary>
        void OpenPhysicalSaw() {
            tab = 2; cottagePanelOpen = true; cottageChoosingMaterial = false; ResetCut();
            sawStroke.needsRelease = true; placementPress.Block(); hold = 0;
            if (preview) foreach (var r in preview.GetComponentsInChildren<Renderer>()) PaintPiece(r, panel);
            notice = "材料已放上锯台，输入成品尺寸按回车，再按住锯切。";
        }
        /// <summary>
        /// Draws the cottage tool bar and routes tool clicks. It then draws whichever panel is
        /// open, and the footer with either the placement reason or the current notice.
        /// </summary>
        void CottageToolsUI() {
            // Maps tabs to tool indices: tab 1 shop is tool 2, tab 2 saw is tool 3, and anything
            // else is tool 1 (lintels); -1 means no panel is open.
            int active = cottagePanelOpen ? tab == 1 ? 2 : tab == 2 ? 3 : 1 : -1;
            int tool = CottageTools.Draw(active);
            if (tool >= 0) {
                // These tools belong to the owner. The owner is captured before LeaveCottage, and
                // the tool is opened only if leaving actually disabled this component.
                if (tool is 0 or 4 or 5 or 7 or 8 or 9 or 10) { var owner = CottageOwner; LeaveCottage(); if (!enabled) owner.OpenCottageTool(tool); }
                else if (tool == active) { cottagePanelOpen = false; tab = 0; }
                else { tab = tool == 2 ? 1 : tool == 1 ? 3 : 2; cottagePanelOpen = true; hold = 0; placementPress.Block(); }
                // The layout changed mid-pass, so ExitGUI abandons the rest of this OnGUI event
                // rather than drawing with mismatched layout groups.
                GUIUtility.ExitGUI();
            }
            if (cottagePanelOpen) {
                if (tab == 1) ShopUI(); else if (tab == 2) CutUI(); else LintelUI();
                // Closing blocks the press so that the click on × cannot also place or pick up
                // something in the scene.
                if (GUI.Button(CottageTools.Close, "×", buttonStyle)) { cottagePanelOpen = false; tab = 0; hold = 0; placementPress.Block(); GUIUtility.ExitGUI(); }
            }
            Fill(new Rect(16, Screen.height - 82, Screen.width - 32, 66), new Color(0.075f, 0.105f, 0.095f, .96f));
            // The placement reason replaces the notice only while a candidate exists and the
            // cursor is over the scene.
            string text = (candidate != null && check != null && !OverUI()) ? check.reason : notice;
            GUI.Label(new Rect(30, Screen.height - 75, Screen.width - 60, 28), text, bodyStyle);
            GUI.Label(new Rect(30, Screen.height - 46, Screen.width - 60, 24), "点击工具展开面板 · × / Esc 关闭 · 点击拿起 / 放下材料 · 按住安装 · Q旋转90°", smallStyle);
            CottageTools.DrawTooltip();
            // hold is shown against .45 as full: a hold of .225 reads as 50 %.
            if (hold > 0) GUI.Label(new Rect(Screen.width/2-70, Screen.height/2 + 35, 160, 30), "操作进度 " + (hold / .45f).ToString("P0"), bodyStyle);
        }
        bool cottageChoosingMaterial = false;
        Vector2 cottageMaterialScroll;
        /// <summary>
        /// Returns true when it drew the material list, which tells CutUI to stop. With a piece
        /// already in hand and no switch requested, it draws only the switch button and returns
        /// false, so the cutting controls follow.
        /// </summary>
        bool CottagePickMaterial() {
            if (SelectedPiece != null && !cottageChoosingMaterial) { if (Button("更换材料 · #" + selectedId)) cottageChoosingMaterial = true; else return false; }
            Label("选择需要切割的模板（也可以关闭面板后到材料场拿取）", true);
            cottageMaterialScroll = GUILayout.BeginScrollView(cottageMaterialScroll, GUILayout.Height(Mathf.Max(100, RightPanel.height - 160)));
            // Lists stock panels and beams but not scaffold, with sizes in mm from the bounding
            // extent: an extent of (0.6, 1.2) shows as 600 × 1200 mm.
            foreach (var p in state.pieces) if (FormworkPlan.IsStock(p) && p.kind != FormworkPlan.Kind.Scaffold) { var s = FormworkPlan.Extent(p.shape); if (Button($"#{p.id} · {s.x*1000:F0} × {s.y*1000:F0} mm")) { Select(p.id); cottageChoosingMaterial = false; } }
            GUILayout.EndScrollView(); return true;
        }
        /// <summary>
        /// activeLintel is the job shown in the panel; placingLintel is above zero while a frame
        /// ghost follows the cursor; pourUndoJob keeps a continuous pour hold down to one undo
        /// snapshot.
        /// </summary>
        int activeLintel, placingLintel = 0, pourUndoJob = 0; bool lintelFlip = false;
        /// <summary>
        /// After any finished cast action, castNeedsRelease blocks further cast actions until
        /// Update sees the mouse released. The keys are job.id*10 + action, so stripping job 3 uses
        /// key 33.
        /// </summary>
        bool castNeedsRelease = false; int castActionKey = 0, castPressKey = 0; float castActionProgress = 0;
        Transform lintelRoot, lintelGhost; Material castConcrete;
        /// <summary>
        /// Frame stamps that stop the pour and held actions advancing more than once per rendered
        /// frame.
        /// </summary>
        int lastPourFrame = -1, lastCastActionFrame = -1;
        static readonly string[] FaceNames = { "前长侧面", "后长侧面", "左端板", "右端板" };
        /// <summary>
        /// C# evaluates &gt; before ==, so on the villa's live site the comparison is (spec.id &gt;
        /// first-storey count) == (floor is 1). With four first-storey lintels, id 5 is listed only
        /// on floor 1, and ids 1–4 only on the other floor.
        /// </summary>
        bool LintelOnCurrentFloor(LintelCasting.Spec spec) => !FormworkPlan.VillaLiveSite || FormworkPlan.CottageSite || spec.id > VillaWorkshop.FirstStoreyLintels().Count == (state.floor == 1);
        LintelCasting.Job ActiveCast => LintelCasting.Find(state, activeLintel);
        /// <summary>
        /// Only villa-site frames west of x = 3.65 sit .06 m lower; cottage frames and frames
        /// further east sit on zero.
        /// </summary>
        float CastGround(LintelCasting.Job j) => FormworkPlan.CottageSite || j.position.x >= 3.65f ? 0 : FormworkPlan.UseVillaSite ? -.06f : 0;
        void CancelLintelGhost() { placingLintel = 0; if (lintelGhost) { Destroy(lintelGhost.gameObject); lintelGhost = null; } }
        /// <summary>
        /// Drops the held piece and resets the angle before the frame ghost starts following the
        /// cursor.
        /// </summary>
        void BeginLintel(int id) {
            Select(-1); placingLintel = id; activeLintel = id; angle = 0;
            tab = 3; notice = "在空地摆放过梁尺寸框，Q 转 90°，按住左键确认；Esc 取消。";
        }
        /// <summary>
        /// yaw is the negated job angle because frames are rotated by Euler(0, -angle, 0); this
        /// puts the camera square to the frame.
        /// </summary>
        void FocusLintel(LintelCasting.Job j) { focus = new Vector3(j.position.x, .3f, j.position.y); pitch = 42; yaw = -j.angle; distance = 5.2f; PositionCamera(); }
        /// <summary>
        /// Lists the lintels for the current floor with their stage, then shows the actions for the
        /// active job: rebar, pour, cure wait, strip, face status, re-siting and buying a finished
        /// lintel.
        /// </summary>
        void LintelUI() {
            Fill(RightPanel, new Color(.075f, .105f, .095f, .97f));
            GUILayout.BeginArea(new Rect(RightPanel.x + 16, 30, 308, RightPanel.height - 28));
            GUILayout.Label("预制门窗过梁", titleStyle);
            Label((FormworkPlan.VillaLiveSite && !FormworkPlan.CottageSite && state.floor == 1 ? "二层" : "一层") + "过梁清单 · 长 × 宽 × 高 / mm", true);
            lintelScroll = GUILayout.BeginScrollView(lintelScroll);
            foreach (var spec in LintelCasting.Specs) {
                if (!LintelOnCurrentFloor(spec)) continue;
                // The stage is read in priority order, from delivered down to form still being
                // built, so a stripped job that was also poured shows as a finished product.
                var j = LintelCasting.Find(state, spec.id); string stage = j == null ? "未摆框" : j.delivered ? "已安装" : j.stripped ? "成品" : j.pour >= 1 ? "浇筑完成" : j.pour > 0 ? "浇筑 " + j.pour.ToString("P0") : j.rebar ? "钢筋已放" : LintelCasting.Closed(state, j) ? "四面已封" : "装模中";
                if (GUILayout.Button($"{spec.name} · {stage}\n{spec.length*1000:F0} × {spec.width*1000:F0} × {spec.height*1000:F0}", buttonStyle, GUILayout.Height(50))) {
                    if (j == null) BeginLintel(spec.id);
                    else { activeLintel = spec.id; CancelLintelGhost(); FocusLintel(j); }
                    GUIUtility.ExitGUI();
                }
            }
            GUILayout.Space(8);
            // A remembered active job that belongs to the other storey is treated as none.
            var job = ActiveCast; if (job != null && !LintelOnCurrentFloor(LintelCasting.Definition(job.id))) job = null;
            if (job != null) {
                var spec = LintelCasting.Definition(job.id); GUILayout.Label(spec.name, sectionStyle);
                if (!job.rebar) {
                    // The rebar button stays greyed until LintelCasting reports all four faces
                    // closed.
                    GUI.enabled = LintelCasting.Closed(state, job);
                    if (CastActionButton("按住放入钢筋笼", job.id * 10 + 1, 1)) {
                        // The snapshot is taken before AddRebar so that undo returns to the state
                        // without the cage.
                        Remember();
                        if (LintelCasting.AddRebar(state, job.id)) { sound.WoodTap(); Rebuild(); notice = "钢筋笼已放入，请松开鼠标，再按住浇筑。"; }
                        FinishCastGUI();
                    }
                    GUI.enabled = true;
                }
                if (job.pour < 1) {
                    GUI.enabled = !castNeedsRelease && job.rebar && LintelCasting.Closed(state, job);
                    bool pressed = CastHeldButton("按住浇筑混凝土  " + job.pour.ToString("P0"), job.id * 10 + 2);
                    GUI.enabled = true;
                    // OnGUI runs several events per frame, so pouring happens only on Repaint and
                    // at most once per frame. Each frame passes Time.deltaTime / 2 to Pour.
                    if (pressed && Event.current.type == EventType.Repaint && lastPourFrame != Time.frameCount) {
                        lastPourFrame = Time.frameCount;
                        if (pourUndoJob != job.id) { Remember(); pourUndoJob = job.id; }
                        // Reaching a full pour forces a release before stripping, and the message
                        // mentions the cure days when site days are active.
                        if (LintelCasting.Pour(state, job.id, Time.deltaTime / 2)) { dirty = true; UpdateCastFill(job); if (job.pour >= 1) { castNeedsRelease = true; notice = SiteDay.Active ? $"过梁浇筑完成，需要经过{GameplayTuning.Current.lintelCureDays}天养护，再拆模取梁。" : "过梁浇筑完成，请松开鼠标，再按住拆模取梁。"; sound.WoodTap(); FinishCastGUI(); } }
                    }
                    DrawCastProgress(job.pour);
                    if (!Input.GetMouseButton(0)) pourUndoJob = 0;
                } else if (!job.stripped && LintelCasting.RemainingCureDays(job, SiteDay.Today) > 0) {
                    var waiting = new GUIStyle(bodyStyle) { wordWrap = true }; waiting.normal.textColor = new Color(1f, .4f, .35f);
                    GUILayout.Label("养护中：还需 " + LintelCasting.RemainingCureDays(job, SiteDay.Today) + " 天", waiting);
                    Label("到任务中选择“明天再来”。", true);
                } else if (!job.stripped && CastActionButton("按住拆模取梁", job.id * 10 + 3, 1)) {
                    Remember(); LintelCasting.Strip(state, job.id); Rebuild();
                    notice = "过梁成品留在空地，模板已回到堆场，可继续使用。"; FinishCastGUI();
                }
                if (job.stripped) Label("已完成：" + spec.name + (job.delivered ? "，已安装到对应洞口。" : FormworkPlan.CottageSite ? "，点击成品拿起，或返回工地后拿起，再放到洞口。" : "，成品在尺寸框原位。"), true);
                // A face counts as done at a coverage of .99999 or more, so rounding in the
                // coverage sum does not leave a fully boarded face unfinished.
                if (!job.stripped) for (int face = 0; face < 4; face++) {
                    bool ready = LintelCasting.FaceCoverage(state, job, face) >= .99999f;
                    var style = new GUIStyle(bodyStyle); style.normal.textColor = ready ? new Color(.4f,1,.55f) : new Color(1,.4f,.35f);
                    GUILayout.Label(FaceNames[face] + (ready ? "  已完成" : "  未完成"), style);
                }
                if (job.pour < 1) {
                    Label("两端封板宽 " + (spec.width * 1000).ToString("F0") + " ±10 mm；板高 ≥ " + (spec.height * 1000).ToString("F0") + " mm。长侧夹住端板，两端各伸出至少 20 mm，可拼板。", true);
                    Label("从库存拿模板，指向框的侧面，按住固定。端板自动按本关宽度识别短边并转向；Q 调换板长 / 高。钢筋和混凝土由本关配给。", true);
                }
                // Moving the frame is offered only before any board is attached and before any
                // pour.
                if (job.boards.Count == 0 && job.pour == 0 && Button("重新摆放这个框")) { BeginLintel(job.id); GUIUtility.ExitGUI(); }
                if (!job.stripped && !job.delivered) {
                    // Buying needs enough coins and an incomplete pour; a full pour greys the
                    // button out.
                    GUI.enabled = job.pour < 1 && state.coins >= GameplayTuning.Current.finishedLintelCost;
                    if (Button("购买成品 · " + GameplayTuning.Current.finishedLintelCost + " 工地币")) {
                        Remember();
                        if (LintelCasting.BuyFinished(state, job.id)) { Select(-1); Rebuild(); notice = "成品过梁已放在原框位置，已有模板归还材料场；拿起后可安装。"; }
                        FinishCastGUI();
                    }
                    GUI.enabled = true;
                }
            } else Label("选择清单中的一根过梁，再到空地放下尺寸框。", true);
            GUILayout.EndScrollView();
            if (!IntegratedSite && Button("回到施工")) BackToConstruction();
            GUILayout.EndArea();
        }
        /// <summary>
        /// Records which button took the mouse-down and counts the RepeatButton as held only for
        /// that key. Dragging onto another cast button therefore does not carry the hold over.
        /// </summary>
        bool CastHeldButton(string text, int key) {
            var r = GUILayoutUtility.GetRect(new GUIContent(text), buttonStyle, GUILayout.Height(40), GUILayout.ExpandWidth(true));
            if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && r.Contains(Event.current.mousePosition) && GUI.enabled && !castNeedsRelease) castPressKey = key;
            return GUI.RepeatButton(r, text, buttonStyle) && castPressKey == key && !castNeedsRelease;
        }
        /// <summary>
        /// Forces a release, resets held-action progress, frees GUI hotControl so the repeat button
        /// lets go, and ends this GUI pass.
        /// </summary>
        void FinishCastGUI() { castNeedsRelease = true; castPressKey = 0; castActionKey = 0; castActionProgress = 0; GUIUtility.hotControl = 0; GUI.enabled = true; GUIUtility.ExitGUI(); }
        /// <summary>
        /// Fills a one-second-style progress bar while its own key is held. The bar advances only
        /// on Repaint, once per frame, by deltaTime / duration. On the frame it reaches 1 it
        /// returns true and sets castNeedsRelease, so the action cannot repeat without a release.
        /// </summary>
        bool CastActionButton(string text, int key, float duration) {
            bool wasEnabled = GUI.enabled; GUI.enabled = wasEnabled && !castNeedsRelease;
            float shown = castActionKey == key ? castActionProgress : 0; bool held = CastHeldButton(text + "  " + shown.ToString("P0"), key); GUI.enabled = wasEnabled;
            bool done = false;
            if (Event.current.type == EventType.Repaint && lastCastActionFrame != Time.frameCount) {
                lastCastActionFrame = Time.frameCount;
                if (held && wasEnabled && !castNeedsRelease) {
                    if (castActionKey != key) { castActionKey = key; castActionProgress = 0; }
                    // With duration 1 at 60 fps, each frame adds about .0167, so the action
                    // completes after roughly 60 held frames.
                    castActionProgress = Mathf.Min(1, castActionProgress + Time.deltaTime / duration);
                    if (castActionProgress >= 1) { done = true; castNeedsRelease = true; }
                }
                else if (castActionKey == key) castActionProgress = 0;
            }
            DrawCastProgress(castActionKey == key ? castActionProgress : 0);
            return done;
        }
        /// <summary>
        /// Draws a dark track and an overlay whose width is the track width scaled by the clamped
        /// progress.
        /// </summary>
        void DrawCastProgress(float progress) {
            var bar = GUILayoutUtility.GetRect(280, 7, GUILayout.ExpandWidth(true)); Fill(bar, new Color(.12f, .17f, .14f));
            bar.width *= Mathf.Clamp01(progress); Fill(bar, new Color(.81f, .65f, .3f));
        }
        /// <summary>
        /// Returns true to claim the frame. It handles three cases in order: placing a new frame,
        /// attaching the held panel to a frame face, and clicking an existing job to open it,
        /// select it or detach a board. Frames where the ray finds no lintel target fall through to
        /// general placement.
        /// </summary>
        bool HandleLintelInput(bool typing) {
            if (tab == 2) return false;
            if (placingLintel > 0) {
                if (OverUI() || Input.GetMouseButton(1) || Input.GetMouseButton(2)) { hold = 0; placementPress.Cancel(); return true; }
                // Q turns the frame ghost only when the saw's size field does not have focus.
                if (!typing && Input.GetKeyDown(KeyCode.Q)) angle = FormworkPlan.QuarterTurn(angle);
                var ray = view.ScreenPointToRay(Input.mousePosition);
                // The frame ghost follows the cursor's hit on the ground plane y = 0.
                if (!new Plane(Vector3.up, Vector3.zero).Raycast(ray, out var dist)) return true;
                var hit = ray.GetPoint(dist); var draft = new LintelCasting.Job { id = placingLintel, position = new Vector2(hit.x, hit.z), angle = angle };
                bool ok = LintelCasting.CanSite(state, draft, out string msg); notice = msg;
                // The ghost is destroyed and redrawn every frame in green or red, according to
                // CanSite.
                if (lintelGhost) { Destroy(lintelGhost.gameObject); lintelGhost = null; }
                lintelGhost = DrawCastFrame(draft, ok ? good : bad, false);
                removalPoint = new Vector3(hit.x, .2f, hit.z);
                if (Input.GetMouseButton(0) && ok) {
                    // The press uses the negated lintel id as its key, keeping it apart from the
                    // job.id*10 + side keys used when boards are attached.
                    if (placementPress.Advance(-draft.id, Time.deltaTime)) { Remember(); LintelCasting.PlaceFrame(state, draft.id, draft.position, draft.angle, out _); CancelLintelGhost(); Rebuild(); notice = "尺寸框已放下，从库存选择裁好的模板，围好四个面。"; }
                    hold = placementPress.progress;
                } else { placementPress.Cancel(); hold = 0; }
                return true;
            }
            if (OverUI() || Input.GetMouseButton(1) || Input.GetMouseButton(2) || !Physics.Raycast(view.ScreenPointToRay(Input.mousePosition), out var lintelHit, 100)) return false;
            var hitObj = lintelHit.collider.GetComponentInParent<LintelTarget>();
            if (!hitObj) return false;
            var job = LintelCasting.Find(state, hitObj.job); if (job == null) return false;
            var selectedPiece = SelectedPiece;
            // On either integrated site, an empty hand and a click on a stripped lintel picks that
            // lintel up.
            if (CottageOwner != null && job.stripped && selectedPiece == null) { if (Input.GetMouseButtonDown(0)) PickFinishedCottageLintel(job.id); return true; }
            if (VillaOwner != null && job.stripped && selectedPiece == null) { if (Input.GetMouseButtonDown(0)) PickVillaLintel(job.id); return true; }
            if (selectedPiece != null) {
                if (selectedPiece.kind != FormworkPlan.Kind.Panel) { notice = "过梁四面需要模板，请从库存选择模板。"; placementPress.Cancel(); hold = 0; return true; }
                if (!typing && Input.GetKeyDown(KeyCode.Q)) lintelFlip = !lintelFlip;
                var spec = LintelCasting.Definition(job.id);
                // Converts the hit to frame-local coordinates by removing the frame centre and its
                // rotation, so x runs along the length and y across the width.
                Vector2 local = FormworkPlan.Rotate(new Vector2(lintelHit.point.x, lintelHit.point.z) - job.position, -job.angle);
                int side = hitObj.side;
                // Side -1 is the base collider. The face is chosen by comparing distances scaled
                // by the half sizes: for length 1.5, width .24 and local (.6, .05), .8 beats .42,
                // so the right end (3) is chosen.
                if (side < 0) side = Mathf.Abs(local.x) / (spec.length / 2) > Mathf.Abs(local.y) / (spec.width / 2) ? (local.x < 0 ? 2 : 3) : (local.y < 0 ? 0 : 1);
                bool canOrient = LintelCasting.EndOrientation(selectedPiece, spec, out bool orientedEnd);
                // Within .18 m of either end, a board that can serve as an end board is forced
                // onto that end.
                if (canOrient && Mathf.Abs(local.x) > spec.length / 2 - .18f) side = local.x < 0 ? 2 : 3;
                // End boards take the orientation EndOrientation worked out; long-side boards use
                // the Q-toggled lintelFlip.
                bool flip = side >= 2 && canOrient ? orientedEnd : lintelFlip;
                float boardLength = LintelCasting.Size(selectedPiece, flip).x;
                // The start is measured from the frame's left end. Long-side boards snap through
                // SnapSideBoard; end boards always start at 0.
                float pos = local.x + spec.length / 2 - boardLength / 2; if (side < 2) pos = LintelCasting.SnapSideBoard(state, job, selectedPiece, side, flip, local.x + spec.length / 2);
                var board = new LintelCasting.Board { piece = selectedPiece.id, side = side, start = side < 2 ? pos : 0, flip = flip };
                // Fits is skipped once any concrete is in, so the poured message stays as the
                // reason.
                string error = "已开始浇筑，不能再修改模板"; bool ok = job.pour == 0 && LintelCasting.Fits(state, job, board, selectedPiece, out error, true); if (job.pour > 0) error = "已开始浇筑，不能再修改模板"; notice = error;
                candidate = null; ClearMarks();
                if (preview) { preview.gameObject.SetActive(true); PoseCastBoard(preview, job, board, selectedPiece); foreach (var r in preview.GetComponentsInChildren<Renderer>()) PaintPiece(r, ok ? good : bad); }
                if (Input.GetMouseButton(0) && ok) {
                    // The press is keyed per job and face; on success the piece leaves the hand
                    // and the notice reports whether all four faces are now closed.
                    if (placementPress.Advance(job.id * 10 + side, Time.deltaTime)) { Remember(); if (LintelCasting.Attach(state, job.id, selectedPiece.id, side, board.start, board.flip, out error)) { Select(-1); Rebuild(); sound.WoodTap(); notice = LintelCasting.Closed(state, job) ? "四面已经封闭，可以放入钢筋笼。" : "这一块模板已装好，继续封闭其他面。"; } else notice = error; }
                    hold = placementPress.progress;
                } else { placementPress.Cancel(); hold = 0; }
                return true;
            }
            // 四面封闭后的预制槽只负责钢筋和浇筑，不能再拖模板造成混凝土外溢。
            if (!job.stripped && (LintelCasting.Closed(state, job) || job.pour > 0)) {
                // A closed or part-poured form no longer takes boards; a click opens its work
                // panel instead.
                if (Input.GetMouseButtonDown(0)) OpenLintelWork(job.id);
                else if (!castNeedsRelease) notice = "点击过梁或模板，继续放钢筋、浇筑或拆模。";
                placementPress.Cancel(); hold = 0; return true;
            }
            // Clicking an unfinished frame makes it the active job and opens the lintel panel.
            if (Input.GetMouseButtonDown(0)) { activeLintel = job.id; tab = 3; if (IntegratedSite) cottagePanelOpen = true; }
            // Holding on an attached board detaches it, unless concrete has been poured.
            if (hitObj.piece > 0 && Input.GetMouseButton(0)) {
                removalPoint = lintelHit.point;
                if (job.pour > 0) { notice = "浇筑后请在过梁面板中拆模取梁"; placementPress.Cancel(); hold = 0; return true; }
                notice = "按住拆下这块过梁模板"; if (placementPress.Advance(hitObj.piece, Time.deltaTime)) { Remember(); if (LintelCasting.Detach(state, job.id, hitObj.piece)) { Rebuild(); Select(hitObj.piece); notice = "模板已取下；钢筋收回配给，可调整后重新安装。"; } }
                hold = placementPress.progress; return true;
            }
            placementPress.Cancel(); hold = 0; return true;
        }
        /// <summary>
        /// Ignores stripped or delivered jobs. It forces a release so the click that opened the
        /// panel cannot also start the rebar, pour or strip action.
        /// </summary>
        public void OpenLintelWork(int id) {
            var j = LintelCasting.Find(state, id);
            if (j == null || j.stripped || j.delivered) return;
            activeLintel = id; tab = 3; cottagePanelOpen = true; lintelScroll = Vector2.zero;
            placementPress.Block(); hold = 0;
            castNeedsRelease = true; castPressKey = 0; castActionKey = 0; castActionProgress = 0;
            notice = !j.rebar ? "模板已围好，请松开鼠标，再按住放入钢筋笼。" : j.pour < 1 ? "已选中过梁，请松开鼠标，再按住浇筑。" : "浇筑已完成，请松开鼠标，再按住拆模取梁。";
        }
        /// <summary>
        /// Builds a frame as two outline loops, at the bottom and at spec.height, plus four corner
        /// posts. With colliders it adds five LintelTarget boxes: side -1 the base, 0 and 1 the
        /// long faces at -width/2 and +width/2, and 2 and 3 the ends at -length/2 and +length/2.
        /// </summary>
        Transform DrawCastFrame(LintelCasting.Job job, Material mat, bool collider) {
            var spec = LintelCasting.Definition(job.id);
            var root = new GameObject("过梁尺寸框 #" + job.id).transform; root.SetParent(transform);
            root.position = new Vector3(job.position.x, CastGround(job) + .012f, job.position.y); root.rotation = Quaternion.Euler(0, -job.angle, 0);
            // level 0 draws the bottom loop and level 1 draws the top loop at spec.height.
            for (int level = 0; level < 2; level++) {
                var outlineObject = new GameObject("梁轮廓"); outlineObject.transform.SetParent(root, false);
                var lr = outlineObject.AddComponent<LineRenderer>(); lr.useWorldSpace = false; lr.loop = true; lr.sharedMaterial = mat; lr.widthMultiplier = .006f; lr.positionCount = 4;
                var outline = FormworkPlan.Rect(spec.length, spec.width);
                for (int i = 0; i < 4; i++) lr.SetPosition(i, new Vector3(outline[i].x, level * spec.height, outline[i].y));
            }
            foreach (var c in FormworkPlan.Rect(spec.length, spec.width)) CastBar(root, new Vector3(c.x, 0, c.y), new Vector3(c.x, spec.height, c.y), .005f, mat);
            // Collider targets are added only for the real frames built in RebuildLintels, not for
            // the placement ghost.
            if (collider)
                for (int side = -1; side < 4; side++) {
                    var t = new GameObject("装模定位面 " + side).transform; t.SetParent(root, false);
                    var target = t.gameObject.AddComponent<LintelTarget>(); target.job = job.id; target.side = side;
                    var box = t.gameObject.AddComponent<BoxCollider>();
                    box.size = side < 0 ? new Vector3(spec.length, .02f, spec.width) : side < 2 ? new Vector3(spec.length, spec.height, .025f) : new Vector3(.025f, spec.height, spec.width);
                    t.localPosition = side < 0 ? Vector3.zero : side < 2 ? new Vector3(0, spec.height / 2, (side == 0 ? -1 : 1) * spec.width / 2) : new Vector3((side == 2 ? -1 : 1) * spec.length / 2, spec.height / 2, 0);
                }
            return root;
        }
        /// <summary>
        /// Places a board mesh against one face of its frame, centred vertically at half the board
        /// height above the frame's ground.
        /// </summary>
        void PoseCastBoard(Transform root, LintelCasting.Job j, LintelCasting.Board b, FormworkPlan.Piece p) {
            var spec = LintelCasting.Definition(j.id); var s = LintelCasting.Size(p, b.flip);
            // Long-side boards centre at start plus half their length from the left end. Side 1
            // and side 2 are pushed a further .02 m outward along their axis.
            Vector2 local = b.side < 2
                ? new Vector2(-spec.length / 2 + b.start + s.x / 2, b.side == 0 ? -spec.width / 2 : spec.width / 2 + .02f)
                : new Vector2(b.side == 2 ? -spec.length / 2 - .02f : spec.length / 2, 0);
            var pos = j.position + FormworkPlan.Rotate(local, j.angle);
            root.position = new Vector3(pos.x, CastGround(j) + .012f + s.y / 2, pos.y);
            // The rotations apply in order: the frame yaw, -90° for end boards, -90° about x to
            // stand the flat board up, and a further -90° yaw when flipped, which swaps the
            // board's length and height.
            root.rotation = Quaternion.Euler(0, -j.angle, 0) * Quaternion.Euler(0, b.side < 2 ? 0 : -90, 0) * Quaternion.Euler(-90, 0, 0) * Quaternion.Euler(0, b.flip ? -90 : 0, 0);
        }
        /// <summary>
        /// Clears and redraws every lintel job from state. Each job gets a frame, its boards, a
        /// cage while rebar is in and nothing is poured, and a concrete fill box.
        /// </summary>
        void RebuildLintels() {
            if (!lintelRoot) lintelRoot = Root("预制过梁工区");
            Clear(lintelRoot);
            if (state.lintels == null) return;
            if (!castConcrete) castConcrete = WorkshopArt.Lit("预制过梁混凝土", new Color(.58f, .59f, .56f), .85f);
            foreach (var j in state.lintels)
            {
                // Delivered jobs and the lintel currently carried are skipped, and stripped ones
                // are skipped while a cottage owner is enabled.
                if (j.delivered || j.id == carriedVillaCast || (CottageOwner != null && CottageOwner.enabled && j.stripped)) continue;
                var spec = LintelCasting.Definition(j.id); var root = DrawCastFrame(j, line, true); root.SetParent(lintelRoot, true);
                foreach (var b in j.boards) {
                    // Each attached board is tagged with its job, side and piece id, so a hold on
                    // it can detach that exact piece.
                    var piece = state.pieces.Find(x => x.id == b.piece); var board = BuildPiece(piece, panel, true); board.SetParent(root, true); PoseCastBoard(board, j, b, piece);
                    var target = board.gameObject.AddComponent<LintelTarget>(); target.job = j.id; target.side = b.side; target.piece = piece.id;
                }
                // The cage exists only between adding rebar and the first pour; SetCastFill also
                // hides it once pouring starts.
                if (j.rebar && j.pour <= 0) {
                    var cage = new GameObject("钢筋笼").transform; cage.SetParent(root, false);
                    // For width .24 and height .12: cover is min(.025, .024) + .0025 = .0265, topY
                    // .0935, z .0935, and the longitudinal bars sit at y .0335 and .0865 and at z
                    // ±.0865.
                    float cover = Mathf.Min(.025f, Mathf.Min(spec.width, spec.height) * .2f) + .0025f, topY = spec.height - cover, z = spec.width/2 - cover, barLow = cover + .007f, barHigh = topY - .007f, barSide = z - .007f;
                    foreach (float barY in new[] { barLow, barHigh }) foreach (float barZ in new[] { -barSide, barSide })
                        CastBar(cage, new Vector3(-spec.length/2 + .04f, barY, barZ), new Vector3(spec.length/2 - .04f, barY, barZ), .009f, steel);
                    // Stirrups start .07 m in from the left end and repeat every .16 m while below
                    // .04 m from the right end; a 1.5 m lintel gets 9, from -.68 to .60.
                    for (float stirrup = -spec.length/2 + .07f; stirrup < spec.length/2 - .04f; stirrup += .16f) {
                        foreach (float barZ in new[] { -z, z }) CastBar(cage, new Vector3(stirrup, cover, barZ), new Vector3(stirrup, topY, barZ), .005f, steel);
                        foreach (float barY in new[] { cover, topY }) CastBar(cage, new Vector3(stirrup, barY, -z), new Vector3(stirrup, barY, z), .005f, steel);
                    }
                }
                // The unit box is resized by SetCastFill, and carries a LintelTarget so that
                // clicks on the concrete reach the job.
                var fill = WorkshopArt.Box("浇筑体 #" + j.id, Vector3.zero, Vector3.one, castConcrete, root); fill.transform.localPosition = Vector3.zero; fill.AddComponent<LintelTarget>().job = j.id; SetCastFill(fill.transform, j);
            }
        }
        /// <summary>
        /// Shows the concrete only once pour is above zero, with its height set to spec.height
        /// times pour. The cage is shown only while rebar is in and nothing is poured.
        /// </summary>
        void SetCastFill(Transform fill, LintelCasting.Job j) {
            var cage = fill.parent.Find("钢筋笼"); if (cage) cage.gameObject.SetActive(j.rebar && j.pour <= 0);
            var spec = LintelCasting.Definition(j.id); fill.gameObject.SetActive(j.pour > 0);
            // The .001 floor avoids a zero-height scale. At height .12 and pour .25 the box is .03
            // tall, centred at .015.
            float fillHeight = spec.height * Mathf.Max(.001f, j.pour);
            fill.localPosition = new Vector3(0, fillHeight / 2, 0); fill.localScale = new Vector3(spec.length, fillHeight, spec.width);
        }
        /// <summary>
        /// Updates one fill in place during pouring, so the whole lintel area is not rebuilt every
        /// frame.
        /// </summary>
        void UpdateCastFill(LintelCasting.Job j) { foreach (Transform t in lintelRoot) { var f = t.Find("浇筑体 #" + j.id); if (f) { SetCastFill(f, j); return; } } }
        /// <summary>
        /// Makes a square box whose depth equals the distance from a to b, centres it between them
        /// and turns its z axis toward b; the collider is removed so bars never catch raycasts.
        /// </summary>
        void CastBar(Transform parent, Vector3 a, Vector3 b, float width, Material material) {
            var o = WorkshopArt.Box("钢筋或框线", Vector3.zero, new Vector3(width, width, Vector3.Distance(a, b)), material, parent);
            o.transform.localPosition = (a + b) / 2; o.transform.localRotation = Quaternion.LookRotation(b - a); Destroy(o.GetComponent<Collider>());
        }
        /// <summary>
        /// On the villa site, the storey and ring forms come from VillaWorkshop and VillaRingForms.
        /// Otherwise it builds four brick walls with openings, an installed lintel, ring-beam forms
        /// and corner-post forms.
        /// </summary>
        void BuildCompletedStorey() {
            if (FormworkPlan.UseVillaSite) { VillaWorkshop.CompletedFirstStorey(transform, siteSides); VillaRingForms.Build(transform, panel, wood, siteSides); return; }
            // A temporary primitive supplies the shared cube mesh for combining, and the primitive
            // itself is then destroyed.
            var unit = GameObject.CreatePrimitive(PrimitiveType.Cube); var cube = unit.GetComponent<MeshFilter>().sharedMesh; unit.SetActive(false); Destroy(unit);
            Material[] courses = { WorkshopArt.Brick(1), WorkshopArt.Brick(3), WorkshopArt.Brick(5) };
            var masonry = WorkshopArt.Lit("Completed masonry lintels", new Color(.58f, .57f, .53f));
            var mortar = WorkshopArt.Lit("Completed masonry joints", new Color(.56f,.53f,.45f));
            for (int i = 0; i < 4; i++) {
                var side = Root("已完工一楼墙体与圈梁模板 " + i); siteSides.Add(side);
                // Walls 0 and 1 run along x at -z and +z, and walls 2 and 3 along z. The axis sits
                // .12 m, half the .24 m brick, beyond the wall line.
                bool alongX = i < 2; float half = alongX ? FormworkPlan.WallX : FormworkPlan.WallZ, axis = (i % 2 == 0 ? -1 : 1) * (alongX ? FormworkPlan.WallZ + .12f : FormworkPlan.WallX + .12f);
                // Wall 0 has a door opening .52 m either side of centre up to 2.016 m. The other
                // walls have window openings .65 m either side, from .882 to 1.89 m.
                var doorY = i == 0 ? .52f : .65f; var windowY = i == 0 ? 0 : .882f; var windowTop = i == 0 ? 2.016f : 1.89f;
                foreach (float sign in new[] { -1f, 1f }) WallCore(sign * (half + doorY) / 2, half - doorY, 1.26f, 2.52f, alongX, axis, mortar, side);
                if (windowY > 0) WallCore(0, doorY * 2, windowY / 2, windowY, alongX, axis, mortar, side);
                WallCore(0, doorY * 2, (windowTop + 2.52f) / 2, 2.52f - windowTop, alongX, axis, mortar, side);
                var layers = new List<CombineInstance>[] { new(), new(), new() };
                // Forty courses of .063 m reach 2.52 m. Bricks are .24 m on a .25 m pitch, and odd
                // courses start .125 m earlier to give a running bond.
                for (int row = 0; row < 40; row++) for (float start = -half - row % 2 * .125f; start < half; start += .25f) {
                    // Bricks are trimmed at the wall ends, and slivers under 15 mm are dropped.
                    float a = Mathf.Max(start, -half), b = Mathf.Min(start + .24f, half); if (b - a < .015f) continue;
                    float m = (a + b) / 2, y = row * .063f + .0265f;
                    bool door = i == 0 ? Mathf.Abs(m) < doorY && y < 2.016f : Mathf.Abs(m) < doorY && y > .882f && y < 1.89f;
                    bool lintel = Mathf.Abs(m) < (i == 0 ? .75f : .875f) && y >= windowTop && y < windowTop + .126f;
                    if (door || lintel) continue;
                    var size = alongX ? new Vector3(b - a, .053f, .24f) : new Vector3(.24f, .053f, b - a);
                    var place = alongX ? new Vector3(m, y, axis) : new Vector3(axis, y, m);
                    // Spreads bricks over three materials. The +1000 keeps the % operand positive,
                    // because start*10 is negative on the left half and C# % keeps the sign.
                    layers[(row + Mathf.RoundToInt(start * 10) + 1000) % 3].Add(new CombineInstance { mesh = cube, transform = Matrix4x4.TRS(place, Quaternion.identity, size) });
                }
                for (int layer = 0; layer < 3; layer++) {
                    // 32-bit indices, because one combined course layer can exceed the 65535
                    // vertices a 16-bit index buffer allows.
                    var mesh = new Mesh { name = "Completed brick courses" }; mesh.indexFormat = IndexFormat.UInt32; mesh.CombineMeshes(layers[layer].ToArray());
                    var wall = new GameObject("已砌筑砖墙"); wall.transform.SetParent(side);
                    wall.AddComponent<MeshFilter>().sharedMesh = mesh; wall.AddComponent<MeshRenderer>().sharedMaterial = courses[layer]; wall.AddComponent<MeshCollider>().sharedMesh = mesh; wall.AddComponent<FormworkOwnedMesh>().mesh = mesh;
                }
                // Wall 0's lintel is 1.5 m long at 2.08 m; the others are 1.75 m at 1.95 m, just
                // above their openings.
                var lintelY = i == 0 ? 2.08f : 1.95f; var lintelW = i == 0 ? 1.5f : 1.75f;
                SiteBox("已安装过梁", alongX ? new Vector3(0, lintelY, axis) : new Vector3(axis, lintelY, 0), alongX ? new Vector3(lintelW, .12f, .24f) : new Vector3(.24f, .12f, lintelW), masonry, side);
                var faceSign = i % 2 == 0 ? -1f : 1f;
                var wallFace = faceSign * (alongX ? FormworkPlan.WallZ : FormworkPlan.WallX);
                var beamFace = wallFace + faceSign * .26f;
                // Outer ring-beam forms stand .26 m outside the wall face at 2.69 m, extended by
                // .52 m along x-running walls.
                SiteBox("自动圈梁外模", alongX ? new Vector3(0, 2.69f, beamFace) : new Vector3(beamFace, 2.69f, 0), alongX ? new Vector3(half * 2 + .52f, .34f, .02f) : new Vector3(.02f, .34f, half * 2), panel, side);
                float innerSoffit = wallFace + faceSign * .01f;
                SiteBox("自动圈梁内侧吊模", alongX ? new Vector3(0, 2.8f, innerSoffit) : new Vector3(innerSoffit, 2.8f, 0), alongX ? new Vector3(half * 2, .12f, .02f) : new Vector3(.02f, .12f, half * 2), panel, side);
                SiteBox("圈梁外模加固木枋", alongX ? new Vector3(0, 2.69f, beamFace + faceSign * .035f) : new Vector3(beamFace + faceSign * .035f, 2.69f, 0), alongX ? new Vector3(half * 2 + .52f, .06f, .05f) : new Vector3(.05f, .06f, half * 2), wood, side);
            }
            // Each corner gets two pairs of side forms and four levels of clamps on both axes.
            var posts = Root("自动构造柱模板");
            foreach (float sx in new[] { -1f, 1f }) foreach (float sz in new[] { -1f, 1f }) {
                float x = sx * (FormworkPlan.WallX + .12f), z = sz * (FormworkPlan.WallZ + .12f);
                foreach (float side in new[] { -1f, 1f }) { SiteBox("构造柱侧模", new Vector3(x + side * .11f, 1.43f, z), new Vector3(.02f, 2.86f, .24f), panel, posts); SiteBox("构造柱侧模", new Vector3(x, 1.43f, z + side * .11f), new Vector3(.2f, 2.86f, .02f), panel, posts); }
                foreach (float y in new[] { .35f, 1.05f, 1.75f, 2.42f }) foreach (float side in new[] { -1f, 1f }) { SiteBox("柱模固定箍", new Vector3(x + side * .145f, y, z), new Vector3(.03f, .04f, .32f), steel, posts); SiteBox("柱模固定箍", new Vector3(x, y, z + side * .145f), new Vector3(.32f, .04f, .03f), steel, posts); }
            }
        }
        void SiteBox(string name, Vector3 position, Vector3 size, Material mat, Transform root) { WorkshopArt.Box(name, position, size, mat, root); }
        void WallCore(float centre, float length, float y, float height, bool alongX, float axis, Material mat, Transform root) {
            SiteBox("砖墙灰缝", alongX ? new Vector3(centre, y, axis) : new Vector3(axis, y, centre), alongX ? new Vector3(length, height, .22f) : new Vector3(.22f, height, length), mat, root);
        }
        /// <summary>
        /// With cutaway on, hides whichever wall is on the camera's side. Wall 0 sits at -z, so it
        /// stays visible only while the eye is at z ≥ 0.
        /// </summary>
        void UpdateSiteView() {
            if (!view) return;
            var eye = view.transform.position - focus;
            for (int i = 0; i < siteSides.Count; i++)
                siteSides[i].gameObject.SetActive(!cutaway || (i switch { 0 => eye.z >= 0, 1 => eye.z <= 0, 2 => eye.x >= 0, _ => eye.x <= 0 }));
        }

        /// <summary>
        /// Test-mode coroutine. It waits five real-time seconds, then runs model tests, UI flows
        /// and screenshots, writing PASS or FAIL to a text file beside the project and quitting
        /// with exit code 0 or 1.
        /// </summary>
        System.Collections.IEnumerator RunTests() {
            yield return new WaitForSecondsRealtime(5);
            string result = Path.GetFullPath(Path.Combine(Application.dataPath, "../formwork-test-result.txt"));
            try {
            FormworkPlan.UseVillaSite = false;
            FormworkTests.Run();
            if (siteSides.Count != 4 || GameObject.Find("自动构造柱模板") == null) throw new System.Exception("Completed storey not initialized");
            // 只读检查真实关卡 3 玩家存档：不写文件，也不改动当前场景里的材料。
            string personalSave = Path.Combine(Application.persistentDataPath, "formwork-level3-v2.json");
            // Re-arranges a copy read from the player's older file and checks that installed
            // pieces are unchanged and the file is still byte-identical.
            if (File.Exists(personalSave)) {
                string raw = File.ReadAllText(personalSave);
                var saved = JsonUtility.FromJson<FormworkPlan.State>(raw);
                string placedBefore = string.Join("|", saved.pieces.FindAll(p => p.placed).ConvertAll(p => JsonUtility.ToJson(p)));
                FormworkPlan.ArrangeNewStock(saved); FormworkPlan.SettleYard(saved);
                if (!FormworkPlan.Valid(saved)) throw new System.Exception("Existing saved floor is incompatible");
                string placedAfter = string.Join("|", saved.pieces.FindAll(p => p.placed).ConvertAll(p => JsonUtility.ToJson(p)));
                if (placedBefore != placedAfter || raw != File.ReadAllText(personalSave)) throw new System.Exception("Existing construction changed");
                Debug.Log("FORMWORK_EXISTING_SAVE_OK: " + saved.pieces.FindAll(p => p.placed).Count + " installed pieces preserved; personal file read only.");
            }
            state = FormworkTests.Example(false);
            var probe = FormworkPlan.Buy(state, FormworkPlan.Kind.Panel);
            FormworkPlan.Buy(state, FormworkPlan.Kind.Primary);
            Rebuild();
            Physics.SyncTransforms();
            // A ray straight down at x = 9 should count as a yard destination, and one at x = 0,
            // inside the walls, should not.
            if (!StockDestination(probe, new Ray(new Vector3(9, 6, 0), Vector3.down), out Vector2 yard)) throw new System.Exception("Direct yard placement requires a mode");
            if (StockDestination(probe, new Ray(new Vector3(0, 6, 0), Vector3.down), out yard)) throw new System.Exception("Construction aiming routed to yard");
            var before = FormworkPlan.Clone(state);
            // RestartLevel pushes a snapshot first, so the single Undo here must restore the exact
            // pre-restart state.
            RestartLevel();
            if (state.pieces.Count != 0 || state.coins != 5000 || state.wasteVolume != 0 || coverageWithGaps != 0 || !FormworkPlan.Valid(state) || siteSides.Count != 4) throw new System.Exception("Restart state/environment");
            Undo(); if (JsonUtility.ToJson(state) != JsonUtility.ToJson(before)) throw new System.Exception("Restart undo ledger");
            Purchase(FormworkPlan.Kind.Panel, 1);
            if (SelectedPiece != null || tab != 1 || state.pieces.Exists(p => !p.placed && !p.yardSet)) throw new System.Exception("Purchase did not deliver to yard");
            Undo(); if (JsonUtility.ToJson(state) != JsonUtility.ToJson(before)) throw new System.Exception("Purchase undo ledger");
            int panelId = state.pieces.Find(p => p.kind == FormworkPlan.Kind.Panel && !p.placed).id;
            // An angled cut at 28° and .1 m should consume the original panel id and leave a valid
            // ledger.
            Select(panelId); tab = 2; cutNormal = FormworkPlan.Rotate(Vector2.right, 28); cutAngle = 28; cutDistance = .1f; ExecuteCut();
            if (!FormworkPlan.Valid(state) || state.pieces.Find(p => p.id == panelId) != null) throw new System.Exception("Cut UI operation");
            Undo(); if (JsonUtility.ToJson(state) != JsonUtility.ToJson(before)) throw new System.Exception("Cut undo ledger");
            // Writes the state to disk and reads it back; the parsed copy must still pass Valid.
            string diskPath = result + ".json";
            File.WriteAllText(diskPath, JsonUtility.ToJson(state, true));
            var disk = JsonUtility.FromJson<FormworkPlan.State>(File.ReadAllText(diskPath));
            if (!FormworkPlan.Valid(disk)) throw new System.Exception("Disk roundtrip"); state = disk; Select(-1); tab = 0; Rebuild();
            } catch (System.Exception e) { FormworkPlan.UseVillaSite = true; File.WriteAllText(result, "FAIL: " + e); Debug.LogException(e); Application.Quit(1); yield break; }
            // From here on the villa layout is active. The rest captures screenshots, and nothing
            // later converts an exception into a FAIL line.
            FormworkPlan.UseVillaSite = true; var completedVilla = FormworkTests.VillaExample();
            if (!FormworkPlan.Valid(completedVilla)) { File.WriteAllText(result, "FAIL: Villa full construction invalid"); Application.Quit(1); yield break; } Rebuild();
            yield return new WaitForSecondsRealtime(.3f); yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(Application.dataPath, "../formwork-supports.png")); yield return null;
            int board = state.pieces.Find(p => p.kind == FormworkPlan.Kind.Panel && !p.placed).id;
            Select(board); tab = 2; SetCutDirection(true);
            yield return new WaitForSecondsRealtime(.3f); yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(Application.dataPath, "../formwork-cutting.png")); yield return null;
            tab = 0; cutaway = true; UpdateSiteView();
            // Builds a candidate by hand, about a metre inside the wall, to show overlap markers.
            candidate = new FormworkPlan.Piece { id = board, kind = FormworkPlan.Kind.Panel, shape = SelectedPiece.shape, position = new Vector2(FormworkPlan.WallX - .98f, 0) }; DisplayCandidate();
            yield return new WaitForSecondsRealtime(.3f); yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(Application.dataPath, "../formwork-overlap.png")); yield return null;
            // Runs the candidate through SnapPanel so the snap screenshot shows the snapped
            // position.
            candidate.position = new Vector2(FormworkPlan.WallX - 1.24f, FormworkPlan.WallZ - .65f); candidate.position = FormworkPlan.SnapPanel(state, candidate, out snapMessage); DisplayCandidate();
            yield return new WaitForSecondsRealtime(.3f); yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(Application.dataPath, "../formwork-snap.png")); yield return null;
            cutaway = false; UpdateSiteView(); Select(-1); tab = 0; state = completedVilla; Rebuild();
            yield return new WaitForSecondsRealtime(.3f); yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(Application.dataPath, "../formwork-complete-sample.png")); yield return null;
            // Two panels stored at the same yard spot exercise stacking; the two pieces of a cut
            // panel go to separate spots, one at a 15° angle.
            var yardA = FormworkPlan.Buy(state, FormworkPlan.Kind.Panel); var yardB = FormworkPlan.Buy(state, FormworkPlan.Kind.Panel);
            FormworkPlan.StoreInYard(state, yardA.id, new Vector2(5, -2.4f), 0, out _); FormworkPlan.StoreInYard(state, yardB.id, new Vector2(5, -2.4f), 0, out _);
            var yardCut = FormworkPlan.Buy(state, FormworkPlan.Kind.Panel); FormworkPlan.Cut(state, yardCut.id, Vector2.right, -.5f, out var fragments);
            FormworkPlan.StoreInYard(state, fragments[0].id, new Vector2(5, .3f), 15, out _); FormworkPlan.StoreInYard(state, fragments[1].id, new Vector2(5, 2.2f), 0, out _);
            Rebuild(); focus = new Vector3(4.5f, .25f, 0); distance = 9; pitch = 60; yaw = 0; PositionCamera();
            yield return new WaitForSecondsRealtime(.3f); yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(Application.dataPath, "../formwork-yard.png")); yield return null;
            // Lintel screenshots: a rebar cage, then a fully poured and stripped lintel.
            Select(-1); state = LintelCastingTests.Example(); activeLintel = 1; tab = 3; Rebuild(); FocusLintel(LintelCasting.Find(state, 1));
            LintelCasting.AddRebar(state, 1); Rebuild(); yield return new WaitForSecondsRealtime(.3f); yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(Application.dataPath, "../lintel-forms-rebar.png")); yield return null;
            LintelCasting.Pour(state, 1, 1); LintelCasting.Strip(state, 1); Rebuild(); yield return new WaitForSecondsRealtime(.3f); yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(Application.dataPath, "../lintel-finished.png")); yield return null;
            // Written only after every step and screenshot above has run.
            File.WriteAllText(result, "PASS: lintel six-opening list, real cut panels, multi-panel closure, 240 mm ends, reinforcement/pour gates, reserved material protection, save/strip/reuse; free yard placement, stacking/settling, scaffold return, discard/undo/volume conservation, yard bounds and save roundtrip; held saw cannot repeat until release; horizontal/vertical cuts; completed storey, supports, dependencies, panel snapping and overlap; actual saved floor checked read-only with all installed pieces preserved. Personal saves untouched.");
            Application.Quit(0);
        }

        /// <summary>
        /// Starts open, so the integrated tool bar first shows whatever tab the owner requested.
        /// </summary>
        bool cottagePanelOpen = true;
        Vector2 lintelScroll;
        bool cutaway = false;
        /// <summary>
        /// Filled by BuildCompletedStorey, or by VillaWorkshop on the villa site; its index order
        /// is what UpdateSiteView uses.
        /// </summary>
        readonly List<Transform> siteSides = new();
        GUIStyle titleStyle, sectionStyle, bodyStyle, mutedStyle, buttonStyle, smallStyle;
        GUIStyle toggleStyle;
        readonly Color ink = new Color(.89f, .91f, .86f), muted = new Color(.62f, .68f, .64f), accent = new Color(.83f, .69f, .42f);
        /// <summary>
        /// Built once, inside OnGUI, because GUI.skin can only be read during a GUI event.
        /// </summary>
        void Styles() {
            if (titleStyle != null) return;
            titleStyle = new GUIStyle(GUI.skin.label) { font = font, fontSize = 24, fontStyle = FontStyle.Bold, wordWrap = true }; titleStyle.normal.textColor = ink;
            sectionStyle = new GUIStyle(titleStyle) { fontSize = 16 }; sectionStyle.normal.textColor = accent;
            bodyStyle = new GUIStyle(GUI.skin.label) { font = font, fontSize = 14, wordWrap = true }; bodyStyle.normal.textColor = ink;
            mutedStyle = new GUIStyle(bodyStyle); mutedStyle.normal.textColor = muted; smallStyle = new GUIStyle(mutedStyle) { fontSize = 12 };
            buttonStyle = new GUIStyle(GUI.skin.button) { font = font, fontSize = 14, wordWrap = true, padding = new RectOffset(8, 8, 8, 8) };
            toggleStyle = new GUIStyle(GUI.skin.toggle) { font = font, fontSize = 14, wordWrap = true };
            toggleStyle.normal.textColor = ink; toggleStyle.onNormal.textColor = ink;
        }
        /// <summary>
        /// Tints the white texture and restores GUI.color so later controls are not tinted.
        /// </summary>
        static void Fill(Rect r, Color c) { var old = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old; }
        void Label(string text, bool subdued = false) => GUILayout.Label(text, subdued ? mutedStyle : bodyStyle);
        bool Button(string text) => GUILayout.Button(text, buttonStyle, GUILayout.MinHeight(32));
        /// <summary>
        /// Skips drawing during day transitions and while disabled or camera-less. Villa and
        /// cottage modes draw their tool bars and return; the rest is the standalone layout.
        /// </summary>
        void OnGUI() {
            if (SiteDay.Transitioning) return;
            if (!enabled || !view || !view.gameObject.activeInHierarchy) return;
            GUI.skin.font = font; Styles();
            if (VillaOwner != null) { VillaOwner.DrawSiteStatus(state.coins); VillaMaterialUI(); return; }
            // Start sets CottageSite from CottageOwner, so this branch always has an owner to
            // call.
            if (FormworkPlan.CottageSite) { CottageOwner.DrawSiteStatus(state.coins); CottageToolsUI(); return; }
            Fill(LeftPanel, new Color(.075f, .105f, .095f, .96f)); Fill(new Rect(16, 16, 304, 3), accent);
            GUILayout.BeginArea(new Rect(30, 29, 276, Screen.height - 136));
            leftScroll = GUILayout.BeginScrollView(leftScroll, false, false);
            GUILayout.Label(FormworkPlan.CottageSite ? "01 / 小屋过梁" : string.IsNullOrEmpty(VillaBridgeKey) ? "03 / 支模工坊" : "02 / 楼板支模", titleStyle);
            Label(FormworkPlan.CottageSite ? "当前小屋现场 · 两根过梁，每根奖励代砌 200 块" : "第二关真实一层 · 圈梁模板已就位", true);
            GUILayout.Space(10);
            if (FormworkPlan.CottageSite && Button("← 保存并继续砌墙")) { BackToConstruction(); if (!enabled) GUIUtility.ExitGUI(); }
            if (!FormworkPlan.CottageSite) {
            // Coverage from 0 to 1 sets both the percentage and the filled width of the 250 px
            // bar.
            float progress = coverageWithGaps;
            GUILayout.Label("楼板模板  " + progress.ToString("P0"), sectionStyle);
            Rect bar = GUILayoutUtility.GetRect(250, 5);
            Fill(bar, new Color(.2f, .26f, .22f)); Fill(new Rect(bar.x, bar.y, bar.width * progress, 5), accent);
            Label("目标 " + FormworkPlan.TargetWidth.ToString("F2") + " × " + FormworkPlan.TargetDepth.ToString("F2") + " m · 自由支模", true);
            GUILayout.Space(8); }
            GUILayout.BeginHorizontal();
            if (Button("库存")) tab = 0;
            if (Button("材料铺")) { tab = 1; hold = 0; }
            if (Button("锯台")) { tab = 2; hold = 0; }
            GUILayout.EndHorizontal();
            if (Button("预制过梁")) { tab = 3; hold = 0; }
            GUILayout.Space(7);
            // The cottage shows only panels; elsewhere the grid indices are the Kind values cast
            // to int.
            if (FormworkPlan.CottageSite) inventoryKind = (int)FormworkPlan.Kind.Panel;
            else inventoryKind = GUILayout.SelectionGrid(inventoryKind, FormworkPlan.Names, 2, buttonStyle);
            int available = state.pieces.FindAll(p => FormworkPlan.IsStock(p) && (int)p.kind == inventoryKind).Count;
            Label("库存 " + available + " 件 · 工地币 " + state.coins, true);
            inventoryScroll = GUILayout.BeginScrollView(inventoryScroll, GUILayout.MinHeight(70), GUILayout.MaxHeight(Mathf.Max(90, Screen.height - 560)));
            var shown = state.pieces.FindAll(p => FormworkPlan.IsStock(p) && (int)p.kind == inventoryKind);
            if (shown.Count == 0) Label("暂无材料。去材料铺购买，或取回已安装的材料。", true);
            foreach (var p in shown) {
                var old = GUI.backgroundColor;
                if (selectedId == p.id) GUI.backgroundColor = new Color(.5f, .82f, .62f);
                // Picking from the inventory keeps the saw or lintel tab open, so a piece can be
                // chosen for cutting or boarding.
                if (Button("#" + p.id + "  " + Dimensions(p) + (p.parent > 0 ? " · 余料" : ""))) { Select(p.id); if (tab != 2 && tab != 3) tab = 0; }
                GUI.backgroundColor = old;
            }
            GUILayout.EndScrollView();
            GUILayout.Space(6);
            if (SelectedPiece != null) {
                Label("手持 #" + selectedId + " · " + FormworkPlan.Names[(int)SelectedPiece.kind], false);
                if (Button("放回")) Select(-1);
                if (Button("丢进垃圾桶（可撤销）")) DiscardSelected();
                snap = GUILayout.Toggle(snap, " 1 cm 辅助对齐（可关闭）", toggleStyle);
                if (!FormworkPlan.CottageSite && SelectedPiece != null && SelectedPiece.kind == FormworkPlan.Kind.Panel)
                    edgeSnap = GUILayout.Toggle(edgeSnap, " 贴墙 / 模板吸附，留缝 10 mm", toggleStyle);
                Label("朝向 " + angle.ToString("F0") + "° · Q 旋转 90°", true);
            } else if (selectedPlaced > 0) Label("构件 #" + selectedPlaced + "：对准后按住左键拆下。", true);
            else Label("点击堆场材料拿起；按住场内构件拆下。", true);
            if (!FormworkPlan.CottageSite) {
            GUILayout.Space(5); Label("逐层观察", true);
            int layer = GUILayout.SelectionGrid(viewLayer, new[] { "架", "主", "副", "全部" }, 4, buttonStyle);
            if (layer != viewLayer) { viewLayer = layer; ApplyLayer(); }
            bool cut = GUILayout.Toggle(cutaway, " 剖看室内（临时隐藏近侧墙）", toggleStyle);
            if (cut != cutaway) { cutaway = cut; UpdateSiteView(); } }
            GUILayout.EndScrollView();
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            // Three buttons on one row.
            if (Button("撤销")) Undo(); if (Button("保存")) Save(); if (Button("读取")) Load();
            GUILayout.EndHorizontal();
            if (!FormworkPlan.CottageSite && Button("重新开始第三关")) RestartLevel();
            if (Button(FormworkPlan.CottageSite ? "保存并返回第一关砌墙" : "保存并返回第二关")) ReturnTo(2);
            GUILayout.EndArea();
            if (tab == 1) ShopUI(); if (tab == 2) CutUI(); if (tab == 3) LintelUI();
            Fill(new Rect(16, Screen.height - 82, Screen.width - 32, 66), new Color(.075f, .105f, .095f, .96f));
            // Shows the snap message followed by the placement reason while a candidate is shown
            // in the inventory tab and the cursor is over the scene; test mode skips the cursor
            // check.
            string text = candidate != null && tab == 0 && (testing || !OverUI()) && check != null ? (snapMessage.Length > 0 ? snapMessage + "；" : "") + check.reason : notice;
            GUI.Label(new Rect(30, Screen.height - 75, Screen.width - 60, 28), text, bodyStyle);
            GUI.Label(new Rect(30, Screen.height - 46, Screen.width - 60, 24), "左键按住安装 / 拆卸 · 堆场直接拿放 · Q旋转90° · 右键环绕 · Shift+右键平移 · 滚轮缩放 · Esc放回", smallStyle);
            if (hold > 0) {
                // The bar sits at the preview when a piece is held, otherwise at the removal
                // point. Screen y is flipped into GUI coordinates.
                Vector3 sp = view.WorldToScreenPoint(SelectedPiece != null && preview ? preview.position : removalPoint);
                var bar = new Rect(sp.x - 50, Screen.height - sp.y - 20, 100, 6); Fill(bar, new Color(.1f, .15f, .12f));
                Fill(new Rect(bar.x, bar.y, bar.width * hold / .45f, bar.height), accent);
                GUI.Label(new Rect(bar.x, bar.y - 24, 120, 22), placingLintel > 0 ? "正在摆框" : SelectedPiece == null ? "正在拆卸" : "正在放置", smallStyle);
            }
            WorldLabel(FormworkPlan.CottageSite ? new Vector3(3.7f, .2f, -1.1f) : new Vector3(5.1f, .2f, -2.5f), "材料堆场");
            // The hover tooltip appears only with empty hands and only for stock pieces.
            if (SelectedPiece == null && !OverUI() && Physics.Raycast(view.ScreenPointToRay(Input.mousePosition), out var hit, 100)) {
                var tag = hit.collider.GetComponentInParent<FormworkPieceView>();
                var piece = tag ? state.pieces.Find(p => p.id == tag.id && FormworkPlan.IsStock(p)) : null;
                if (piece != null) GUI.Label(new Rect(Mathf.Min(Input.mousePosition.x + 16, Screen.width - 300), Screen.height - Input.mousePosition.y - 35, 290, 30), "#" + piece.id + "  " + Dimensions(piece), bodyStyle);
            }
            DrawOverlapDimensions();
        }
        /// <summary>
        /// Labels each overlap area with its size, placed just above the candidate's top face. It
        /// is skipped for yard drops, in the saw tab and over the UI.
        /// </summary>
        void DrawOverlapDimensions() {
            if (SelectedPiece == null || candidate == null || check == null || yardCandidate || tab == 2 || !(testing || !OverUI())) return;
            foreach (var item in check.overlaps) {
                Vector2 c = FormworkPlan.Centre(item.polygon);
                Vector3 p = view.WorldToScreenPoint(new Vector3(c.x, FormworkPlan.Bottom(candidate.kind) + FormworkPlan.Thickness(candidate.kind) + .1f, c.y));
                if (p.z <= 0) continue;
                // The left clamp of 326 clears the 16 + 304 px left panel in standalone mode;
                // integrated mode allows down to 70.
                var r = new Rect(Mathf.Clamp(p.x - 105, IntegratedSite ? 70 : 326, Screen.width - 222), Mathf.Clamp(Screen.height - p.y - 40, 20, Screen.height - 145), 210, 44);
                Fill(r, new Color(.4f, .09f, .05f, .94f));
                GUI.Label(new Rect(r.x+6, r.y+3, 198, 40), "重叠 " + (item.extent.x*1000).ToString("F0") + " × " + (item.extent.y*1000).ToString("F0") + " mm\n沿板长 × 板宽；另留缝 10 mm", smallStyle);
            }
        }
        /// <summary>
        /// Skips points behind the camera (z ≤ 0) and labels that would fall under a visible panel.
        /// </summary>
        void WorldLabel(Vector3 point, string text) {
            Vector3 p = view.WorldToScreenPoint(point);
            if (p.z <= 0) return;
            var r = new Rect(p.x - 44, Screen.height - p.y, 100, 24);
            if (LeftPanel.Overlaps(r) || (RightVisible && RightPanel.Overlaps(r))) return;
            GUI.Label(r, text, smallStyle);
        }
        /// <summary>
        /// Scaffold has a fixed footprint text. Panels show their bounding extent in metres; beams
        /// show their length plus a fixed section size for their kind.
        /// </summary>
        static string Dimensions(FormworkPlan.Piece p) {
            if (p.kind == FormworkPlan.Kind.Scaffold) return "0.80 × 1.15 × " + FormworkPlan.Thickness(FormworkPlan.Kind.Scaffold).ToString("F2") + " m";
            var s = FormworkPlan.Extent(p.shape);
            return p.kind == FormworkPlan.Kind.Panel ? $"{s.x:F3} × {s.y:F3} m" : $"长 {s.x:F3} m / {(p.kind == FormworkPlan.Kind.Primary ? "50×80" : "50×30")} mm";
        }
        /// <summary>
        /// Lists the four kinds with price and two purchase buttons each. The detail texts are
        /// indexed in Kind order, 0 to 3.
        /// </summary>
        void ShopUI() {
            Fill(RightPanel, new Color(.075f, .105f, .095f, .97f));
            GUILayout.BeginArea(new Rect(RightPanel.x + 16, 30, 308, RightPanel.height - 28));
            GUILayout.Label("工地材料铺", titleStyle); if (IntegratedSite) Label("工地币 " + state.coins, true); Label("买来的每件材料，都能在堆场找到。", true);
            GUILayout.Space(12);
            shopScroll = GUILayout.BeginScrollView(shopScroll);
            string[] detail = {
                "四立杆 · 两道横框 · 四个 U 形托头\n占地 0.80 × 1.15 m；顶托自动适配楼板标高",
                "50 × 80 mm · 长 2.40 m\n中点两侧需要脚手架托头承托",
                "50 × 30 mm · 长 2.40 m\n中点两侧需要支撑木条承托",
                "2400 × 1200 × 20 mm\n中心分四区，每区都需要龙骨承托" };
            // Starting at 3 restricts the cottage shop to panels.
            for (int i = FormworkPlan.CottageSite ? 3 : 0; i < 4; i++) {
                GUILayout.Label(FormworkPlan.Names[i] + "  /  " + FormworkPlan.Prices[i] + " 工地币", sectionStyle);
                Label(detail[i], true);
                GUILayout.BeginHorizontal();
                if (Button("购买 1 件")) Purchase((FormworkPlan.Kind)i, 1);
                if (Button("购买 4 件")) Purchase((FormworkPlan.Kind)i, 4);
                GUILayout.EndHorizontal();
                GUILayout.Space(18);
            }
            Label(FormworkPlan.CottageSite ? "本关制模预算 500 工地币；模板可拆回重复使用。" : VillaOwner != null ? "本关预算 12000 工地币；材料可拆回、切割和重复使用。" : "初始预算 5000 工地币。价格为试玩数值，购买即到货。", true);
            GUILayout.EndScrollView();
            if (!IntegratedSite && Button("回到施工")) BackToConstruction();
            GUILayout.EndArea();
        }
        Vector2 shopScroll, cutScroll, inventoryScroll;
        int takeSide = 0;
        Vector2 cutNormal = Vector2.right, cutStart;
        /// <summary>
        /// The -999 values cannot match a real cut, so the first DrawCutCanvas always paints.
        /// </summary>
        float textureDistance = -999, textureAngle = -999;
        int texturePiece = -1, lastSawFrame = -1;
        float cutDistance = 0, cutProgress = 0, cutAngle = 0; bool draggingCut = false;
        /// <summary>
        /// Kept as text so an out-of-range entry can stay visible while it is corrected.
        /// </summary>
        string cutMeasure = "1000";
        Texture2D cutTexture, remnantA, remnantB;
        readonly FormworkPlan.PlacementPress placementPress = new FormworkPlan.PlacementPress();
        readonly FormworkPlan.SawStroke sawStroke = new FormworkPlan.SawStroke();
        readonly List<VillaWorkshop.CastDestination> castDestinations = new();
        /// <summary>
        /// Resets the saw, and pre-fills the size field with half the piece's x extent in mm: a 2.4
        /// m panel gives "1200".
        /// </summary>
        void ResetCut() {
            cutNormal = Vector2.right; cutAngle = 0; cutDistance = 0; cutProgress = 0; draggingCut = false; texturePiece = -1; takeSide = 0;
            cutMeasure = SelectedPiece == null ? "1000" : (FormworkPlan.Extent(SelectedPiece.shape).x * 500).ToString("0.###", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Inverse of the canvas drawing. With a 280 × 140 rect, the scale is min(264/2.4, 132/1.2)
        /// = 110 px per m, and y is flipped because GUI y grows downward.
        /// </summary>
        Vector2 CanvasPoint(Vector2 mouse, Rect rect, FormworkPlan.Piece p) {
            Vector2 s = CanvasExtent(p); float scale = Mathf.Min((rect.width-16)/s.x, (rect.height-8)/s.y); return new Vector2((mouse.x-rect.center.x)/scale, (rect.center.y-mouse.y)/scale);
        }
        /// <summary>
        /// Fixed at full board size, so every piece is drawn at the same scale as a whole 2400 ×
        /// 1200 board.
        /// </summary>
        static Vector2 CanvasExtent(FormworkPlan.Piece p) => new Vector2(2.4f, 1.2f);
        /// <summary>
        /// Shows the cut canvas, a slider, an entry box for the finished size, direction and
        /// side-swap buttons, and remnant previews. A held saw button then runs ExecuteCut.
        /// </summary>
        void CutUI() {
            Fill(RightPanel, new Color(.075f, .105f, .095f, .97f));
            GUILayout.BeginArea(new Rect(RightPanel.x+16, 30, 308, RightPanel.height-28));
            GUILayout.Label("下料锯台", titleStyle);
            if (IntegratedSite && CottagePickMaterial()) { GUILayout.EndArea(); return; }
            var p = SelectedPiece;
            if (p == null || p.kind == FormworkPlan.Kind.Scaffold) {
                Label("选择木条或模板。\n已安装材料要先取回。", true);
                if (!IntegratedSite && Button("回到施工")) BackToConstruction();
                GUILayout.EndArea(); return;
            }
            cutScroll = GUILayout.BeginScrollView(cutScroll, false, true, GUILayout.Height(Mathf.Max(160, RightPanel.height - (IntegratedSite ? 65 : 105))));
            Vector2 extent = FormworkPlan.Extent(p.shape);
            Label(FormworkPlan.Names[(int)p.kind] + " #" + p.id + $" · {extent.x*1000:F0} × {extent.y*1000:F0} mm");
            Label(p.kind == FormworkPlan.Kind.Panel ? "选横切或竖切，再点击或拖动切线定位。" : "在木条上点击切点，按任意长度截断。", true);
            Label("固定比例：整板 2400 × 1200 mm", true);
            Rect canvas = GUILayoutUtility.GetRect(280, 140, GUILayout.ExpandWidth(false));
            DrawCutCanvas(canvas, p);
            float min = float.MaxValue, max = float.MinValue;
            // Projecting every vertex onto the normal gives the span the cut line can cross; the
            // slider stays 5 mm inside each end.
            foreach (var v in p.shape) { float d = Vector2.Dot(v, cutNormal); min = Mathf.Min(min, d); max = Mathf.Max(max, d); }
            // Any slider move resets saw progress, so a half-finished cut cannot finish on a
            // different line.
            float slider = GUILayout.HorizontalSlider(cutDistance, min + .005f, max - .005f);
            if (Mathf.Abs(slider - cutDistance) > .00001f) { cutDistance = slider; cutProgress = 0; }
            Label("切线位置 " + ((cutDistance - min) * 1000).ToString("F0") + " mm / 锯缝 3 mm", true);
            // Enter is caught before the TextField processes it, and the event is used so the key
            // does nothing else.
            bool enterSize = GUI.GetNameOfFocusedControl() == "CutMeasure" && Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
            if (enterSize) Event.current.Use();
            Label("成品尺寸 / mm · 输入后按回车确认", true);
            GUILayout.BeginHorizontal();
            GUI.SetNextControlName("CutMeasure");
            cutMeasure = GUILayout.TextField(cutMeasure, GUILayout.Width(90), GUILayout.Height(30));
            bool confirmSize = GUILayout.Button("确定", buttonStyle, GUILayout.Width(60), GUILayout.Height(30));
            if (enterSize || confirmSize) ApplyCutMeasure(min, max);
            if (Button("调换")) { takeSide = 1 - takeSide; cutProgress = 0; }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (Button("竖切")) SetCutDirection(false);
            GUI.enabled = p.kind == FormworkPlan.Kind.Panel;
            if (Button("横切")) SetCutDirection(true);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            Label(p.kind == FormworkPlan.Kind.Panel ? cutAngle == 0 ? "当前：竖切" : "当前：横切" : "木条按长度截断", true);
            // Cutting a clone previews validity and added waste without changing the real state.
            var previewState = FormworkPlan.Clone(state); bool valid = FormworkPlan.Cut(previewState, p.id, cutNormal, cutDistance, out var pieces);
            GUILayout.Space(8); GUILayout.Label("切开后，材料还剩什么", sectionStyle);
            FormworkPlan.SplitPreview(p, cutNormal, cutDistance, out var sideA, out var sideB);
            Rect remnantRow = GUILayoutUtility.GetRect(280, 91, GUILayout.ExpandWidth(false));
            // takeSide swaps which half appears under "taken" and which under "leftover".
            if (remnantA) GUI.DrawTexture(new Rect(remnantRow.x, remnantRow.y + 24, 134, 67), takeSide == 0 ? remnantA : remnantB);
            if (remnantB) GUI.DrawTexture(new Rect(remnantRow.x + 142, remnantRow.y + 24, 134, 67), takeSide == 0 ? remnantB : remnantA);
            GUI.Label(new Rect(remnantRow.x + 5, remnantRow.y + 3, 120, 20), "本次取用", smallStyle);
            GUI.Label(new Rect(remnantRow.x + 147, remnantRow.y + 3, 120, 20), "剩余材料", smallStyle);
            var chosenShape = takeSide == 0 ? sideA : sideB;
            var leftoverShape = takeSide == 0 ? sideB : sideA;
            if (valid) {
                Label("本次取用：" + RemnantSize(p.kind, chosenShape), false);
                Label("剩余材料：" + RemnantSize(p.kind, leftoverShape), false);
                Label("进碎料箱：" + ((previewState.wasteVolume - state.wasteVolume) * 1000000).ToString("F0") + " cm³", true);
            } else Label("切线必须穿过材料，且两侧都有材料。", true);
            GUILayout.Space(8); GUI.enabled = valid;
            bool sawPressed = GUILayout.RepeatButton(sawStroke.needsRelease ? "已切好，请先松开鼠标" : cutProgress > 0 ? "锯切中 " + cutProgress.ToString("P0") : "切割", buttonStyle, GUILayout.Height(44));
            GUI.enabled = true;
            // Like pouring, sawing advances only on Repaint and once per frame. sawStroke.Advance
            // adds to cutProgress and reports completion.
            if (sawPressed && Event.current.type == EventType.Repaint && lastSawFrame != Time.frameCount) {
                lastSawFrame = Time.frameCount;
                if (sawStroke.Advance(sawPressed, Time.deltaTime, ref cutProgress)) ExecuteCut();
            }
            // A release mid-stroke keeps cutProgress, so holding again continues the same cut.
            if (!sawPressed && Event.current.type == EventType.Repaint && cutProgress > 0 && Input.GetMouseButtonUp(0)) notice = "锯切已暂停，可继续按住完成。";
            GUILayout.Space(10);
            Label("两边的可用余料都会回到库存，保留真实形状，可继续切割。", true);
            if (measureNote.Length > 0) Label("上次放置测量：" + measureNote, true);
            Label("木条短于 150 mm；模板小于 15000 mm² 或宽窄不足 50 mm，自动进碎料箱。", true);
            Label("累计碎料与锯屑：" + (state.wasteVolume * 1000000).ToString("F0") + " cm³", true);
            GUILayout.EndScrollView(); if (!IntegratedSite && Button("带着材料回到施工")) { tab = 0; cutProgress = 0; if (FormworkPlan.CottageSite) cottagePanelOpen = false; }
            GUILayout.EndArea();
        }
        /// <summary>
        /// Cuts the held piece and keeps the snapshot only on success. The chosen half goes into
        /// the hand; on integrated sites the other pieces are stored beside the bench, and the saw
        /// panel closes.
        /// </summary>
        void ExecuteCut() {
            var target = SelectedPiece; if (target == null) return;
            var before = FormworkPlan.Clone(state);
            if (!FormworkPlan.Cut(state, target.id, cutNormal, cutDistance, out var produced)) {
                notice = "这条切线不能切开材料。"; cutProgress = 0; return;
            }
            // Two usable pieces give the takeSide one, a single piece is the chosen one, and none
            // gives -1, which selects nothing.
            int chosen = produced.Count == 2 ? produced[takeSide].id : produced.Count == 1 ? produced[0].id : -1;
            if (IntegratedSite) foreach (var remnant in produced) if (remnant.id != chosen) CottageSawBench.StoreRemnant(state, remnant);
            undo.Push(before); dirty = true; sound.WoodTap(); Rebuild(); Select(chosen); tab = IntegratedSite ? 0 : 2;
            if (IntegratedSite) {
                cottagePanelOpen = false;
                notice = chosen < 0 ? "切下的材料过小，已进入碎料箱。" : "切割完成：取用材料已拿在手上，余料已放到锯台旁，可继续拿取切割。";
                return;
            }
            notice = "切割完成，保留 " + produced.Count + " 件可用余料，碎料已进入垃圾箱。";
        }
        /// <summary>
        /// Repaints the 280 × 140 canvas only when the piece, the cut distance or the cut angle has
        /// changed, and then refreshes both remnant previews.
        /// </summary>
        void DrawCutCanvas(Rect r, FormworkPlan.Piece p) {
            if (!cutTexture || texturePiece != p.id || Mathf.Abs(textureDistance - cutDistance) > .0001f || Mathf.Abs(textureAngle - cutAngle) > .001f) {
                if (!cutTexture) cutTexture = new Texture2D(280, 140, TextureFormat.RGB24, false);
                var pixels = new Color[280 * 140]; Vector2 extent = CanvasExtent(p); float scale = Mathf.Min(264 / extent.x, 132 / extent.y);
                for (int y = 0; y < 140; y++) for (int x = 0; x < 280; x++) {
                    // Pixels within 7 mm of the line are white, the negative side brown, the
                    // positive side green, and areas outside the piece dark. Row 0 of SetPixels is
                    // the bottom, so y grows upward as it does in piece space.
                    Vector2 at = new Vector2((x-140)/scale, (y-70)/scale); float d = Vector2.Dot(at, cutNormal) - cutDistance; bool inside = FormworkPlan.Contains(p.shape, at);
                    pixels[y*280+x] = inside ? Mathf.Abs(d) < .007f ? Color.white : d < 0 ? new Color(.67f,.49f,.29f) : new Color(.38f,.56f,.48f) : new Color(.13f,.18f,.16f);
                }
                cutTexture.SetPixels(pixels); cutTexture.Apply(); texturePiece = p.id; textureDistance = cutDistance; textureAngle = cutAngle;
                FormworkPlan.SplitPreview(p, cutNormal, cutDistance, out var sideA, out var sideB);
                PaintRemnant(ref remnantA, sideA, FormworkPlan.Useful(p.kind, sideA), new Color(.67f,.49f,.29f));
                PaintRemnant(ref remnantB, sideB, FormworkPlan.Useful(p.kind, sideB), new Color(.38f,.56f,.48f));
            }
            GUI.DrawTexture(r, cutTexture, ScaleMode.StretchToFill);
            var e = Event.current;
            // A press on the canvas starts a drag and resets saw progress; the event is used so
            // other controls ignore it.
            if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition)) { cutStart = CanvasPoint(e.mousePosition, r, p); draggingCut = true; cutProgress = 0; e.Use(); }
            if (draggingCut && (e.type == EventType.MouseDrag || e.type == EventType.MouseUp)) {
                // Only the component along the normal is kept, so dragging moves the line but
                // never tilts it.
                Vector2 point = CanvasPoint(e.mousePosition, r, p); cutDistance = Vector2.Dot(point, cutNormal);
                if (e.type == EventType.MouseUp) draggingCut = false; e.Use();
            }
        }
        /// <summary>
        /// A horizontal cut uses normal up and a vertical cut uses normal right. The line starts
        /// centred, then the typed size is applied again in the new direction, and texturePiece -1
        /// forces a repaint.
        /// </summary>
        void SetCutDirection(bool horizontal) {
            cutAngle = horizontal ? 90 : 0; cutNormal = horizontal ? Vector2.up : Vector2.right; cutDistance = 0; cutProgress = 0; texturePiece = -1;
            var p = SelectedPiece; if (p == null) return;
            float min = float.MaxValue, max = float.MinValue;
            foreach (var v in p.shape) { float d = Vector2.Dot(v, cutNormal); min = Mathf.Min(min, d); max = Mathf.Max(max, d); }
            cutDistance = (min + max) * .5f; draggingCut = false; ApplyCutMeasure(min, max);
        }
        /// <summary>
        /// Accepts a finished size strictly between 4 mm and the span less 4 mm; a 2.4 m span
        /// accepts 4 &lt; size &lt; 2396. takeSide 1 measures from the other end.
        /// </summary>
        void ApplyCutMeasure(float min, float max) {
            if (float.TryParse(cutMeasure, NumberStyles.Float, CultureInfo.InvariantCulture, out float finished) && finished > 4 && finished < (max - min) * 1000 - 4) {
                cutDistance = FormworkPlan.FinishedCutPosition(min, max, finished / 1000, takeSide == 1);
                cutProgress = 0; notice = "已按成品尺寸 " + finished.ToString("0.###") + " mm 定位切线。";
            } else notice = "输入尺寸超出当前切割方向的范围；数值已保留，请修改后确认。";
        }
        /// <summary>
        /// Fewer than three vertices means that side holds no material.
        /// </summary>
        static string RemnantSize(FormworkPlan.Kind kind, List<Vector2> shape) {
            if (shape.Count < 3) return "无";
            var box = FormworkPlan.Extent(shape);
            return $"{box.x*1000:F0} × {box.y*1000:F0} mm" + (FormworkPlan.Useful(kind, shape) ? " · 可继续切割" : " · 太小，进碎料箱");
        }
        /// <summary>
        /// Draws a shape centred in a 134 × 67 texture at about 49 px per m, the 2.4 m board scale;
        /// shapes that are not Useful are drawn red.
        /// </summary>
        static void PaintRemnant(ref Texture2D texture, List<Vector2> shape, bool useful, Color tint) {
            if (!texture) texture = new Texture2D(134, 67, TextureFormat.RGB24, false);
            Color[] pixels = new Color[134 * 67]; Vector2 centre = FormworkPlan.Centre(shape); const float scale = (134 - 16) / 2.4f;
            for (int y = 0; y < 67; y++) for (int x = 0; x < 134; x++) {
                Vector2 at = centre + new Vector2((x - 67) / scale, (y - 33.5f) / scale);
                pixels[y * 134 + x] = FormworkPlan.Contains(shape, at) ? useful ? tint : new Color(.58f, .23f, .17f) : new Color(.11f, .15f, .13f);
            }
            texture.SetPixels(pixels); texture.Apply();
        }
        /// <summary>
        /// Textures created at runtime are destroyed with the component.
        /// </summary>
        void OnDestroy() {
            if (cutTexture) Destroy(cutTexture);
            if (remnantA) Destroy(remnantA);
            if (remnantB) Destroy(remnantB);
        }
        /// <summary>
        /// The villa version of the tool bar. Tab 3 is tool 1, an unmatched tab is tool 6 (the
        /// support panel), and tool 6 opens only when the owner allows scaffold edits; otherwise
        /// the refusal lands in notice.
        /// </summary>
        void VillaMaterialUI() {
            int active = cottagePanelOpen ? (tab == 1 ? 2 : tab == 2 ? 3 : tab == 3 ? 1 : 6) : -1;
            int tool = CottageTools.Draw(active);
            if (tool >= 0) {
                // Leaving tools hand control back to the villa owner, and ExitGUI ends this pass
                // before the lines below can run.
                if (tool is 0 or 4 or 5 or 7 or 8 or 9 or 10) { LeaveVilla(tool); GUIUtility.ExitGUI(); }
                if (tool == active) cottagePanelOpen = false;
                else if (tool != 6 || VillaOwner.MaterialCanEdit(FormworkPlan.Kind.Scaffold, out notice)) { tab = tool == 3 ? 2 : tool == 2 ? 1 : tool == 1 ? 3 : 0; cottagePanelOpen = true; }
                placementPress.Block(); GUIUtility.ExitGUI();
            }
            if (cottagePanelOpen) {
                if (tab == 1) ShopUI(); else if (tab == 2) CutUI(); else if(tab == 3) LintelUI(); else VillaSupportUI();
                if (GUI.Button(CottageTools.Close, "×", buttonStyle)) { cottagePanelOpen = false; placementPress.Block(); GUIUtility.ExitGUI(); }
            }
            Fill(new Rect(16, Screen.height - 82, Screen.width - 32, 66), new Color(.075f, .105f, .095f, .96f));
            GUI.Label(new Rect(30, Screen.height - 75, Screen.width - 60, 28), candidate != null && check != null && !OverUI() ? check.reason : notice, bodyStyle);
            GUI.Label(new Rect(30, Screen.height - 46, Screen.width - 60, 24), "点击材料拿起 / 放下 · Q 旋转90° · 按住安装 / 拆下 · Esc 放回", smallStyle);
            // While a lintel is carried, its install progress is drawn at the ghost instead of the
            // usual hold bar.
            if (carriedVillaCast > 0 && villaCastGhost) CottageTools.DrawLintelProgress(view, villaCastGhost.transform.position, placementPress.progress);
            if (hold > 0 && carriedVillaCast == 0) {
                Vector3 sp = view.WorldToScreenPoint(SelectedPiece != null && preview ? preview.position : removalPoint);
                var bar = new Rect(sp.x - 60, Screen.height - sp.y - 20, 120, 6); Fill(bar, new Color(.1f, .15f, .12f));
                Fill(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(hold / .45f), bar.height), accent);
                GUI.Label(new Rect(bar.x, bar.y - 26, 180, 24), (selectedPlaced > 0 && SelectedPiece == null ? "正在拆卸" : "正在安装") + " " + (hold / .45f).ToString("P0"), bodyStyle);
            }
            DrawOverlapDimensions(); DrawCastHints(); CottageTools.DrawTooltip();
        }
        /// <summary>
        /// Labels each possible destination of the carried lintel with that lintel's spec size,
        /// skipping points behind the camera or under the open panel.
        /// </summary>
        void DrawCastHints() {
            if (carriedVillaCast == 0) return;
            var spec = LintelCasting.Definition(carriedVillaCast);
            foreach (var destination in castDestinations) {
                var sp = view.WorldToScreenPoint(destination.at + Vector3.up * .18f);
                if (sp.z <= 0) continue;
                var r = new Rect(sp.x - 85, Screen.height - sp.y - 22, 170, 22);
                // Skipped when the label would fall under the open right panel.
                if (cottagePanelOpen && RightPanel.Overlaps(r)) continue;
                Fill(r, new Color(.07f,.10f,.08f,.35f));
                GUI.Label(r, $"{spec.length*1000:F0} × {spec.width*1000:F0} × {spec.height*1000:F0} mm", new GUIStyle(bodyStyle){alignment=TextAnchor.MiddleCenter, fontSize=12, wordWrap=false});
            }
        }
        /// <summary>
        /// carriedVillaCast is the id of the lintel in hand, or 0. aimedCastSlot tracks which
        /// destination the press is counting toward.
        /// </summary>
        int carriedVillaCast = 0; GameObject villaCastGhost; GameObject castHints; int aimedCastSlot;

        /// <summary>
        /// Villa support panel: coverage, stock of the chosen kind, snap toggle and layer filter.
        /// ApplyLayer runs on every GUI event here.
        /// </summary>
        void VillaSupportUI() {
            Fill(RightPanel, new Color(.075f, .105f, .095f, .97f));
            GUILayout.BeginArea(new Rect(RightPanel.x + 16, 30, 308, RightPanel.height - 28));
            GUILayout.Label(VillaOwner.FloorTitle + "支模", titleStyle); Label("模板覆盖 " + coverageWithGaps.ToString("P0"), false); Label("脚手架 → 支撑木条 → 龙骨 → 模板", true);
            inventoryKind = GUILayout.SelectionGrid(inventoryKind, FormworkPlan.Names, 2, buttonStyle);
            inventoryScroll = GUILayout.BeginScrollView(inventoryScroll);
            foreach (var p in state.pieces) if (FormworkPlan.IsStock(p) && (int)p.kind == inventoryKind && Button("#" + p.id + " · " + Dimensions(p))) { Select(p.id); cottagePanelOpen = false; }
            GUILayout.EndScrollView();
            if (SelectedPiece != null && Button("放回手持材料")) Select(-1);
            edgeSnap = GUILayout.Toggle(edgeSnap, "贴墙 / 模板吸附，留缝10 mm", toggleStyle);
            viewLayer = GUILayout.SelectionGrid(viewLayer, new[] { "架", "主", "副", "全部" }, 4, buttonStyle); ApplyLayer();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Sets the static site flags from the owners first, because FormworkPlan reads them. It
        /// then builds visuals, camera and font, loads the state source for the mode, and, for a
        /// villa owner, disables itself until ResumeVilla.
        /// </summary>
        void Start() {
            FormworkPlan.CottageSite = CottageOwner != null;
            FormworkPlan.VillaLiveSite = VillaOwner != null;
            FormworkPlan.UseVillaSite = !FormworkPlan.CottageSite;
            // Test mode makes Update return at once, leaving RunTests to drive everything.
            testing = Array.IndexOf(RuntimeLaunch.Arguments, "--formwork-test") >= 0;
            Application.targetFrameRate = 60; Application.runInBackground = true;
            if (!IntegratedSite) WorkshopArt.Environment();
            // In standalone mode, hides some named objects from the shared scene that would
            // otherwise clutter the formwork level.
            if (!IntegratedSite) foreach (var t in FindObjectsOfType<Transform>()) if (t.name == "Foundation strip" || t.name == "Stacked construction boards" || t.name == "Mortar bucket" || t.name == "Mortar surface") t.gameObject.SetActive(false);
            wood = WorkshopArt.Wood(); lightWood = WorkshopArt.LightWood(); panel = WorkshopArt.Formwork(); steel = WorkshopArt.Lit("Level 3 galvanized steel", new Color(.56f,.63f,.64f), .28f);
            ground = WorkshopArt.Lit("Level 3 work yard", new Color(.49f,.48f,.43f)); good = WorkshopArt.Lit("Valid placement", new Color(.30f,.75f,.52f)); bad = WorkshopArt.Lit("Missing support", new Color(.90f,.32f,.22f));
            line = WorkshopArt.Lit("Work outline", new Color(.85f,.69f,.38f)); seam = WorkshopArt.Lit("Panel edges", new Color(.19f,.10f,.075f));
            // The overlap fill shader comes from Resources, and the outline material copies it
            // before changing the colour.
            overlapFill = new Material(Resources.Load<Shader>("FormworkOverlap")); overlapFill.SetColor("_BaseColor", new Color(1,.08f,.025f,.38f)); overlapLine = new Material(overlapFill); overlapLine.SetColor("_BaseColor", new Color(1,.3f,.1f,1));
            if (!FormworkPlan.UseVillaSite && !FormworkPlan.CottageSite)
                WorkshopArt.Box("Level 3 flat ground", new Vector3(0, -.065f, 0), new Vector3(7.3f, .13f, 7.3f), ground, transform);
            if (!IntegratedSite)
                WorkshopArt.Box("Material yard", new Vector3(FormworkPlan.MaterialYardCentreX, -.045f, 0), new Vector3(FormworkPlan.MaterialYardWidth, .09f, 7.3f), ground, transform);
            // Roots that Rebuild and DrawContacts clear and refill.
            installed = Root("Installed materials"); stock = Root("Material stacks"); marks = Root("Support contacts"); if (!IntegratedSite) BuildCompletedStorey();
            view = new GameObject("Formwork camera").AddComponent<Camera>(); view.gameObject.AddComponent<AudioListener>(); view.nearClipPlane = .02f; view.farClipPlane = 120; view.fieldOfView = 48;
            sound = gameObject.AddComponent<WorkshopSound>();
            font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "Arial" }, 16);
            if (!IntegratedSite) Outline(FormworkPlan.Rect(FormworkPlan.TargetWidth, FormworkPlan.TargetDepth), FormworkPlan.SlabSoffit + .005f, line, transform, .012f, "楼板目标范围");
            if (!IntegratedSite) Outline(FormworkPlan.Rect(7.2f, 7.2f), .012f, line, transform, .012f, "平整施工地面");
            // Each mode takes its state from a different source: the cottage owner, the villa
            // owner, a save file, or a fresh state when no file exists.
            if (FormworkPlan.CottageSite) { notice = "先购买模板并切料，再从两根过梁清单中选择摆框；完成一根奖励工人代砌 200 块。"; state = FormworkPlan.Clone(CottageOwner.CraftState); inventoryKind = (int)FormworkPlan.Kind.Panel; tab = CottageOwner.RequestedCraftTab; focus = new Vector3(4.6f, .25f, 0); distance = 8; Rebuild(); }
            else if (VillaOwner != null) { state = FormworkPlan.Clone(VillaOwner.MaterialState); tab = 3; focus = new Vector3(8, .3f, 0); distance = 13; Rebuild(); }
            else if (!testing && (File.Exists(SavePath) || File.Exists(PreviousSavePath))) Load();
            else Rebuild();
            PositionCamera(); if (testing) StartCoroutine(RunTests());
            // The villa workshop starts hidden and disabled, and tells the owner it is ready.
            if (VillaOwner != null) { view.gameObject.SetActive(false); enabled = false; VillaOwner.MaterialsReady(this); }
        }
        Transform Root(string name) { var o = new GameObject(name); o.transform.SetParent(transform); return o.transform; }
        /// <summary>
        /// Orbits the focus: with pitch 32, yaw 24 and distance 14 the camera sits 14 m back along
        /// that rotation, and never below .08 m.
        /// </summary>
        void PositionCamera() {
            var p = focus + Quaternion.Euler(pitch, yaw, 0) * new Vector3(0, 0, -distance); p.y = Mathf.Max(.08f, p.y);
            view.transform.position = p; view.transform.LookAt(focus);
        }
        /// <summary>
        /// Converts the mouse from bottom-left to GUI top-left coordinates, and counts the bottom
        /// 85 px footer as UI in every mode.
        /// </summary>
        bool OverUI() {
            Vector2 p = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            // Standalone checks its own panels; integrated modes ask the HUD and tool bar.
            if (!IntegratedSite) return LeftPanel.Contains(p) || (RightVisible && RightPanel.Contains(p)) || p.y > Screen.height - 85;
            return SiteStatusHUD.Hit(p) || CottageTools.Hit(p, cottagePanelOpen) || p.y > Screen.height - 85;
        }
        /// <summary>
        /// Per frame: releases the press latches, then handles camera, hotkeys and the input
        /// handlers in priority order.
        /// </summary>
        void Update() {
            if (SiteDay.Transitioning) return;
            if (testing || !view) return;
            // Releasing the mouse clears every held-cast latch, which is what lets the next cast
            // action begin.
            if (!Input.GetMouseButton(0)) { castNeedsRelease = false; castActionProgress = 0; castActionKey = 0; castPressKey = 0; }
            // Both press helpers are told the button state every frame so their release latches
            // can clear.
            sawStroke.Release(Input.GetMouseButton(0));
            placementPress.Release(Input.GetMouseButton(0));
            bool typing = GUI.GetNameOfFocusedControl() == "CutMeasure";
            if (Input.GetMouseButton(1) || Input.GetMouseButton(2)) {
                float mx = Input.GetAxisRaw("Mouse X"), my = Input.GetAxisRaw("Mouse Y");
                if (Input.GetKey(KeyCode.LeftShift)) focus += (-view.transform.right * mx - view.transform.up * my) * distance * .012f;
                else { yaw += mx * 3f; pitch = Mathf.Clamp(pitch - my * 3f, -30, 88); }
            }
            // The zoom step grows with distance but is clamped to .03–.8 per notch: at 14 m, 1.12
            // is clamped to .8. Distance stays between .5 and 26.
            if (!OverUI()) distance = Mathf.Clamp(distance - Input.mouseScrollDelta.y * Mathf.Clamp(distance * .08f, .03f, .8f), .5f, 26);
            if (Input.GetKeyDown(KeyCode.Home)) { focus = new Vector3(.5f, 1.1f, 0); yaw = 24; pitch = 32; distance = 14; }
            PositionCamera(); UpdateSiteView();
            if (Input.GetKeyDown(KeyCode.F5)) Save();
            if (Input.GetKeyDown(KeyCode.F9)) Load();
            if (!typing && Input.GetKeyDown(KeyCode.Z) && Input.GetKey(KeyCode.LeftControl)) Undo();
            // Escape drops the held piece, returns to the inventory and closes any tool panel.
            if (Input.GetKeyDown(KeyCode.Escape)) { Select(-1); tab = 0; if (IntegratedSite) cottagePanelOpen = false; }
            if (!typing && Input.GetKeyDown(KeyCode.M)) sound.Toggle();
            // Each handler that claims the frame stops the general placement below from also
            // reacting.
            if (TickVillaLintelCarry()) return;
            if (HandleSawBench()) return;
            if (HandleLintelInput(typing)) return;
            var selectedPiece = SelectedPiece;
            if (selectedPiece != null && tab != 2) {
                if (!typing && Input.GetKeyDown(KeyCode.Q)) angle = FormworkPlan.QuarterTurn(angle);
                if (OverUI() || Input.GetMouseButton(1) || Input.GetMouseButton(2)) { hold = 0; placementPress.Cancel(); if (preview) preview.gameObject.SetActive(false); ClearMarks(); return; }
                // Decides whether this frame's drop goes to the yard or bin, or to construction.
                // That choice sets the height of the plane the cursor ray is cast against.
                yardCandidate = StockDestination(selectedPiece, out var stockPoint);
                var plane = new Plane(Vector3.up, new Vector3(0, yardCandidate ? 0 : FormworkPlan.Bottom(selectedPiece.kind), 0));
                if (!plane.Raycast(view.ScreenPointToRay(Input.mousePosition), out float dist)) { hold = 0; return; }
                Vector3 hitPoint = view.ScreenPointToRay(Input.mousePosition).GetPoint(dist);
                Vector2 p = yardCandidate ? stockPoint : new Vector2(hitPoint.x, hitPoint.z);
                // 1 cm snap: 1.234 rounds to 1.23.
                if (snap) p = new Vector2(Mathf.Round(p.x*100)/100, Mathf.Round(p.y*100)/100);
                candidate = new FormworkPlan.Piece { id = selectedPiece.id, kind = selectedPiece.kind, shape = selectedPiece.shape, position = p, angle = angle, yardPosition = p, yardAngle = angle };
                snapMessage = "";
                // Edge snapping applies only to panels headed for construction.
                if (!yardCandidate && edgeSnap && selectedPiece.kind == FormworkPlan.Kind.Panel) {
                    p = FormworkPlan.SnapPanel(state, candidate, out snapMessage); candidate.position = p;
                }
                // On the villa site, an owner refusal turns an otherwise valid candidate invalid,
                // with the owner's reason.
                if (yardCandidate) ShowYardCandidate(); else { DisplayCandidate(); if (VillaOwner != null && !VillaOwner.MaterialCanEdit(selectedPiece.kind, out string missing)) { check.valid = false; check.reason = missing; } }
                // A yard or bin drop needs only a click after release; construction needs a valid
                // hold that completes the press.
                if (yardCandidate) { hold = 0; placementPress.Cancel(); if (Input.GetMouseButtonDown(0) && !placementPress.needsRelease && check.valid) DropInYard(); }
                else if (Input.GetMouseButton(0) && check.valid) { if (placementPress.Advance(selectedPiece.id, Time.deltaTime)) CommitPlacement(candidate); hold = placementPress.progress; }
                else { hold = 0; placementPress.Cancel(); }
            } else if (selectedPiece == null && !OverUI() && !Input.GetMouseButton(1) && !Input.GetMouseButton(2) && Input.GetMouseButton(0)) {
                FormworkPlan.Piece material = null;
                // Uses the nearest hit whose renderer is shown, so hidden layers cannot be picked.
                if (TryVisibleMaterialHit(view.ScreenPointToRay(Input.mousePosition), out var placedHit)) {
                    var tag = placedHit.collider.GetComponentInParent<FormworkPieceView>();
                    if (tag) material = state.pieces.Find(p => p.id == tag.id);
                }
                // A placed piece under the cursor starts a removal hold; a stock piece is picked
                // up only on a fresh click after any needed release.
                if (material != null && material.placed) {
                    selectedPlaced = material.id; removalPoint = placedHit.point;
                    if (!placementPress.needsRelease) notice = "按住左键拆下 " + FormworkPlan.Names[(int)material.kind] + " #" + material.id;
                    if (placementPress.Advance(material.id, Time.deltaTime)) RetrieveSelected();
                    hold = placementPress.progress;
                } else {
                    hold = 0; placementPress.Cancel();
                    // 紧接在“放下上一块 / 取回内容”后开始的鼠标事件必须先释放；否则材料会跟到新位置。
                    if (material != null && Input.GetMouseButtonDown(0) && !placementPress.needsRelease) Select(material.id);
                }
            } else { hold = 0; placementPress.Cancel(); }
        }
        /// <summary>
        /// Returns the nearest raycast hit within 100 m, skipping colliders whose own renderer is
        /// disabled.
        /// </summary>
        public static bool TryVisibleMaterialHit(Ray ray, out RaycastHit nearest) {
            nearest = default; float best = float.MaxValue; bool found = false;
            foreach (var hit in Physics.RaycastAll(ray, 100f)) {
                var hitRenderer = hit.collider.GetComponent<Renderer>();
                if (hitRenderer != null && !hitRenderer.enabled) continue;
                if (hit.distance >= best) continue;
                nearest = hit; best = hit.distance; found = true;
            }
            return found;
        }
        /// <summary>
        /// Changes the held piece, or clears it when the id is -1, and resets every per-selection
        /// field, the preview and the marks.
        /// </summary>
        void Select(int id) {
            CancelLintelGhost(); lintelFlip = false; placementPress.Block();
            selectedId = id; selectedPlaced = -1; yardCandidate = false; trashCandidate = false; RefreshStockVisibility(); candidate = null; check = null; snapMessage = ""; hold = 0; cutProgress = 0; ClearMarks();
            if (preview) { preview.gameObject.SetActive(false); Destroy(preview.gameObject); preview = null; }
            var p = SelectedPiece; if (p == null) return;
            // Chooses the starting board orientation for lintel faces from the piece's shape.
            lintelFlip = LintelCasting.LongEdgeHorizontal(p);
            // A yard piece keeps its yard angle, a primary beam starts at 90°, and everything else
            // starts at 0.
            angle = p.yardSet ? p.yardAngle : p.kind == FormworkPlan.Kind.Primary ? 90 : 0;
            viewLayer = 3; ApplyLayer();
            preview = BuildPiece(p, good, false); preview.gameObject.SetActive(false);
            ResetCut();
            notice = "移动鼠标对位，绿色时按住左键固定；Q 每次旋转 90°。模板贴边留缝 10 mm。";
        }
        void Remember() { undo.Push(FormworkPlan.Clone(state)); dirty = true; }
        /// <summary>
        /// Checks the whole cost first, so a four-piece order never buys only some pieces; the
        /// purchase is delivered to the yard.
        /// </summary>
        void Purchase(FormworkPlan.Kind kind, int count) {
            // Price times count: four pieces at price P need 4P coins.
            if (state.coins < FormworkPlan.Prices[(int)kind] * count) { notice = "工地币不足，可以利用余料或取回已安装材料。"; return; }
            Remember();
            for (int i = 0; i < count; i++) FormworkPlan.Buy(state, kind);
            Select(-1); Rebuild(); inventoryKind = (int)kind; tab = 1;
            notice = "已购买 " + count + " 件" + FormworkPlan.Names[(int)kind] + "，已送到材料场，需要时直接点击拿取。";
        }
        /// <summary>
        /// Checks again before the snapshot. If Place then fails, the snapshot just pushed is
        /// popped straight back into state.
        /// </summary>
        void CommitPlacement(FormworkPlan.Piece probe) {
            if (!FormworkPlan.CheckPlacement(state, probe, -1).valid) return;
            Remember();
            if (!FormworkPlan.Place(state, probe.id, probe.position, probe.angle, out string error)) { state = undo.Pop(); notice = error; return; }
            sound.WoodTap(); var kind = probe.kind; Rebuild(); Select(-1);
            notice = "已安放" + FormworkPlan.Names[(int)kind] + "。继续从库存选料，或取回调整位置。";
            if (coverageWithGaps > .9999f) notice = "楼板模板已铺齐（含预留拼缝）！可逐层查看你的支撑。";
        }
        /// <summary>
        /// Removes selectedPlaced after the villa owner's edit check. On success it records undo
        /// and puts the same piece in hand, ready to be placed again.
        /// </summary>
        void RetrieveSelected() {
            if (VillaOwner != null && !VillaOwner.MaterialCanEdit(state.pieces.Find(p => p.id == selectedPlaced)?.kind ?? FormworkPlan.Kind.Panel, out notice)) { placementPress.Cancel(); hold = 0; return; }
            var before = FormworkPlan.Clone(state);
            if (FormworkPlan.Retrieve(state, selectedPlaced, out string message)) {
                undo.Push(before); dirty = true; int retrieved = selectedPlaced; Rebuild(); Select(retrieved); tab = 0;
            }
            notice = message;
        }
        /// <summary>
        /// Any pop also drops the held piece and redraws everything.
        /// </summary>
        void Undo() {
            if (undo.Count == 0) { notice = "还没有可撤销的操作。"; return; }
            state = undo.Pop(); dirty = true; Select(-1); Rebuild(); notice = "已撤销上一步，材料、余料、垃圾和工地币一并恢复。";
        }
        /// <summary>
        /// Owners save first. Standalone validates the state, writes a temporary file, and then
        /// replaces the save while keeping a .bak copy, or moves the file into place when no save
        /// exists yet.
        /// </summary>
        bool Save() {
            if (VillaOwner != null) { bool ok = VillaOwner.AcceptMaterials(state); if (ok) dirty = false; return ok; }
            if (CottageOwner != null) { bool ok = CottageOwner.AcceptCraft(state); notice = CottageOwner.CraftSaveMessage; if (ok) dirty = false; return ok; }
            if (saveBlocked) { notice = "原存档未能读取，为保护它，本次不能覆盖保存。"; return false; }
            try {
                if (!FormworkPlan.Valid(state)) throw new Exception("材料或支承校验失败");
                // Writing to the .tmp file first means a failed write leaves the existing save
                // untouched.
                string temp = SavePath + ".tmp"; File.WriteAllText(temp, JsonUtility.ToJson(state, true));
                if (File.Exists(SavePath)) File.Replace(temp, SavePath, SavePath + ".bak");
                else File.Move(temp, SavePath);
                dirty = false;
                notice = "第三关已保存，包含购买、余料、摆放位置及施工进度。";
                return true;
            } catch (System.Exception e) { notice = "保存失败：" + e.Message; return false; }
        }
        /// <summary>
        /// Owners reload from their own state. Standalone prefers SavePath and falls back to the
        /// older file, upgrading its contents.
        /// </summary>
        void Load() {
            if (VillaOwner != null) { state = FormworkPlan.Clone(VillaOwner.MaterialState); Select(-1); Rebuild(); return; }
            if (CottageOwner != null) { state = FormworkPlan.Clone(CottageOwner.CraftState); Select(-1); Rebuild(); return; }
            string path = File.Exists(SavePath) ? SavePath : PreviousSavePath;
            if (!File.Exists(path)) { notice = "还没有第三关存档。"; return; }
            try {
                var loaded = FormworkPlan.UpgradeSite(JsonUtility.FromJson<FormworkPlan.State>(File.ReadAllText(path)), out _);
                // Only for the older file: unplaced pieces whose yard spot is outside current
                // bounds are marked as not set.
                if (path != SavePath)
                    foreach (var piece in loaded.pieces)
                        if (!piece.placed && piece.yardSet && !FormworkPlan.YardBounds(piece)) piece.yardSet = false;
                if (!FormworkPlan.Valid(loaded)) throw new Exception("材料或支承关系无效");
                // Loading from the older file sets dirty, so the next save or quit writes the
                // current file.
                state = loaded; saveBlocked = false; dirty = path != SavePath; undo.Clear(); Select(-1); Rebuild();
                notice = path == SavePath ? "已恢复第三关施工和材料库存。" : "已承接旧支模材料与布局，原存档保留；现按第二关真实户型与楼板标高继续施工。";
            }
            catch (System.Exception e) { saveBlocked = true; notice = "读取失败，原存档已保留：" + e.Message; }
        }
        /// <summary>
        /// Saves on quit only when there are unsaved edits and saving is not blocked.
        /// </summary>
        void OnApplicationQuit() { if (!testing && !saveBlocked && dirty) Save(); }
        /// <summary>
        /// The cottage path just leaves. Otherwise it saves, sets which level the reloaded scene
        /// should open, and reloads the active scene.
        /// </summary>
        void ReturnTo(int level) { if (CottageOwner != null) { LeaveCottage(); return; } if (!Save()) return; Selected = false; VillaWorkshop.Selected = level == 2; UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex); }

        /// <summary>
        /// Recomputes yard layout and coverage, then clears and redraws installed and stock pieces,
        /// the bin, lintels, layer filters and the hidden held piece. Order matters: stock must be
        /// arranged before it is drawn.
        /// </summary>
        void Rebuild() {
            // Makes sure the saw bench data exists before the stock is arranged around it.
            if (IntegratedSite) CottageSawBench.Ensure(state);
            // Arranging new stock can change state, so it counts as an unsaved edit.
            if (FormworkPlan.ArrangeNewStock(state)) dirty = true;
            FormworkPlan.SettleYard(state);
            coverageWithGaps = FormworkPlan.CoverageIncludingGaps(state);
            Clear(installed); Clear(stock);
            // Pieces with a nonzero lintelId are drawn by RebuildLintels as boards on their
            // frames.
            foreach (var p in state.pieces) if (p.lintelId == 0) {
                var mat = p.kind == FormworkPlan.Kind.Scaffold ? steel : p.kind == FormworkPlan.Kind.Panel ? panel : p.kind == FormworkPlan.Kind.Secondary ? lightWood : wood;
                var o = BuildPiece(p, mat, true);
                o.SetParent(p.placed ? installed : stock, true);
                if (p.placed) {
                    o.position = new Vector3(p.position.x, FormworkPlan.Bottom(p.kind), p.position.y);
                    o.rotation = Quaternion.Euler(0, -p.angle, 0);
                        // Placed panels get a seam outline at slab-soffit height.
                        if (p.kind == FormworkPlan.Kind.Panel) Outline(FormworkPlan.World(p), FormworkPlan.SlabSoffit + .0008f, seam, o, .004f, "模板拼缝");
                } else {
                    FormworkPlan.PoseYardPiece(o, p, p.yardHeight);
                    // A yard piece is drawn only when it has a yard spot and is not the one in
                    // hand.
                    o.gameObject.SetActive(p.yardSet && p.id != selectedId);
                }
            }
            // Standalone mode builds its own bin, which StockDestination recognises by
            // FormworkBinView; integrated sites have none.
            if (!IntegratedSite) {
                var bin = new GameObject("余料垃圾桶"); bin.transform.SetParent(stock);
                bin.transform.position = new Vector3(FormworkPlan.BinPoint.x, 0, FormworkPlan.BinPoint.y);
                bin.AddComponent<FormworkBinView>();
                PartBox("桶底", new Vector3(0, .025f, 0), new Vector3(.6f, .05f, .6f), steel, bin.transform, true);
                foreach (float sx in new[] { -1f, 1f }) { PartBox("桶壁", new Vector3(sx * .28f, .3f, 0), new Vector3(.04f, .6f, .6f), steel, bin.transform, true); PartBox("桶壁", new Vector3(0, .3f, sx * .28f), new Vector3(.52f, .6f, .04f), steel, bin.transform, true); }
                PartBox("垃圾箱标牌底", new Vector3(0, .38f, -.31f), new Vector3(.48f, .18f, .018f), binSign ? binSign : (binSign = WorkshopArt.Lit("垃圾箱标牌", new Color(.22f,.27f,.29f))), bin.transform, false);
                var sign = new GameObject("垃圾箱标牌"); sign.transform.SetParent(bin.transform, false); sign.transform.localPosition = new Vector3(0, .38f, -.325f);
                var text = sign.AddComponent<TextMesh>(); text.text = "垃圾箱"; text.characterSize = .025f; text.anchor = TextAnchor.MiddleCenter; text.alignment = TextAlignment.Center; text.fontSize = 48; text.color = Color.white; text.font = font;
                WorldSignText.Attach(text);
                // Scraps appear in the bin once any waste has been recorded.
                if (state.wasteVolume > 0) CottageSawBench.CreateBinScraps(bin.transform, wood);
            }
            RebuildLintels(); ApplyLayer(); RefreshStockVisibility();
        }
        /// <summary>
        /// Installed pieces stay visible while their kind index is at most viewLayer: layer 1 shows
        /// scaffold and primary beams.
        /// </summary>
        void ApplyLayer() {
            if (!installed) return;
            foreach (Transform child in installed) {
                var tag = child.GetComponent<FormworkPieceView>();
                var p = state.pieces.Find(q => tag && q.id == tag.id);
                if (p != null) child.gameObject.SetActive((int)p.kind <= viewLayer);
            }
        }
        /// <summary>
        /// Destroy takes effect only at the end of the frame, so children are hidden and unparented
        /// first; later lookups and child counts in the same frame then never see them.
        /// </summary>
        static void Clear(Transform root) {
            if (!root) return;
            for (int i = root.childCount - 1; i >= 0; i--) { var c = root.GetChild(i); c.gameObject.SetActive(false); c.SetParent(null, false); Destroy(c.gameObject); }
        }
        void ClearMarks() => Clear(marks);

        /// <summary>
        /// Asks FormworkPlan about the candidate and colours the preview: green when valid, its
        /// real material when invalid only through overlaps (red marks show the clash), red
        /// otherwise.
        /// </summary>
        void DisplayCandidate() {
            check = FormworkPlan.CheckPlacement(state, candidate, -1);
            if (preview) {
                preview.gameObject.SetActive(true);
                preview.position = new Vector3(candidate.position.x, FormworkPlan.Bottom(candidate.kind), candidate.position.y);
                preview.rotation = Quaternion.Euler(0, -candidate.angle, 0);
                var mat = candidate.kind == FormworkPlan.Kind.Panel ? panel : candidate.kind == FormworkPlan.Kind.Scaffold ? steel : candidate.kind == FormworkPlan.Kind.Secondary ? lightWood : wood;
                foreach (var r in preview.GetComponentsInChildren<Renderer>()) PaintPiece(r, check.valid ? good : check.overlaps.Count > 0 ? mat : bad);
            }
            DrawContacts();
        }
        /// <summary>
        /// Redraws the markers: overlap outlines and fills at the candidate's top, actual support
        /// contacts, and for panels the four quarter regions coloured by check.regions.
        /// </summary>
        void DrawContacts() {
            ClearMarks(); if (candidate == null || check == null) return;
            // 重叠必须作为“错误区域”直接覆盖画在模板面上；边框画在法线偏移面时会线裁在平坦模板边缘上。
            foreach (var overlap in check.overlaps) {
                float overlapDrawY = FormworkPlan.Bottom(candidate.kind) + FormworkPlan.Thickness(candidate.kind) + .015f;
                Outline(overlap.polygon, overlapDrawY, overlapLine, marks, .02f, "重叠范围");
                var fill = new GameObject("重叠区域透视提示"); fill.transform.SetParent(marks);
                fill.transform.position = new Vector3(0, overlapDrawY, 0);
                var mesh = Prism(overlap.polygon, .001f); fill.AddComponent<MeshFilter>().sharedMesh = mesh;
                fill.AddComponent<MeshRenderer>().sharedMaterial = overlapFill;
                fill.AddComponent<FormworkOwnedMesh>().mesh = mesh;
            }
            // Keeps the first overlap's measurement so the saw panel can show it afterwards.
            if (check.overlaps.Count > 0) measureNote = "材料 #" + candidate.id + "：" + FormworkPlan.OverlapText(check.overlaps[0]);
            foreach (var contact in check.contacts) {
                // Contact polygons arrive in piece-local coordinates and are rotated and moved
                // into the world.
                var polygon = new List<Vector2>(); foreach (var v in contact.polygon) polygon.Add(candidate.position + FormworkPlan.Rotate(v, candidate.angle));
                Outline(polygon, FormworkPlan.Bottom(candidate.kind) + FormworkPlan.Thickness(candidate.kind) + 0.009f, good, marks, .018f, "实际接触");
            }
            if (candidate.kind == FormworkPlan.Kind.Panel)
                for (int region = 0; region < 4; region++) {
                    // Clipping the shape by the local x and then the y axis splits a panel into
                    // four quarters.
                    var part = FormworkPlan.Clip(candidate.shape, new Vector2(region % 2 == 0 ? 1 : -1, 0), 0);
                    part = FormworkPlan.Clip(part, new Vector2(0, region < 2 ? 1 : -1), 0);
                    for (int i = 0; i < part.Count; i++) part[i] = candidate.position + FormworkPlan.Rotate(part[i], candidate.angle);
                    Outline(part, FormworkPlan.SlabSoffit + .015f, check.regions[region] ? good : bad, marks, .016f, "模板四区");
                }
        }

        /// <summary>
        /// Builds a piece's visual, tagged with its id. Scaffold is assembled from boxes; every
        /// other kind is an extruded prism of its shape, with separate face and edge materials for
        /// panels.
        /// </summary>
        Transform BuildPiece(FormworkPlan.Piece p, Material material, bool collider) {
            var root = new GameObject(FormworkPlan.Names[(int)p.kind] + " #" + p.id).transform; root.SetParent(transform);
            root.gameObject.AddComponent<FormworkPieceView>().id = p.id;
            if (p.kind == FormworkPlan.Kind.Scaffold) {
                // Four uprights sit at ±.3 and ±.5 m, each topped by an extension and a U-head
                // that rise with ScaffoldExtension.
                foreach (float sx in new[] { -.3f, .3f }) foreach (float sz in new[] { -.5f, .5f }) {
                    PartBox("立杆", new Vector3(sx, 1.3f, sz), new Vector3(.05f, 2.6f, .05f), material, root, collider);
                    // 调节式顶托杆和草叉托头按当下楼板底面自动变高。
                    if (FormworkPlan.ScaffoldExtension > 0)
                        PartBox("调高顶托立杆", new Vector3(sx, 2.6f + FormworkPlan.ScaffoldExtension/2, sz), new Vector3(.035f, FormworkPlan.ScaffoldExtension, .035f), material, root, collider);
                    // Head parts sit above 2.6 m plus the extension, so the supports meet the
                    // current slab soffit.
                    PartBox("托头底板", new Vector3(sx, 2.605f + FormworkPlan.ScaffoldExtension, sz), new Vector3(.2f, .01f, .1f), material, root, collider);
                    foreach (float end in new[] { -1f, 1f })
                        PartBox("U形托头", new Vector3(sx + end*.095f, 2.645f + FormworkPlan.ScaffoldExtension, sz), new Vector3(.01f, .07f, .1f), material, root, collider);
                }
                // Two levels of cross frames, at .325 and 1.825 m.
                foreach (float height in new[] { .325f, 1.825f }) {
                    foreach (float sx in new[] { -.35f, .35f }) PartBox("横框", new Vector3(sx, height, 0), new Vector3(.05f, .05f, 1.15f), material, root, collider);
                    foreach (float sz in new[] { -.55f, .55f }) PartBox("横框", new Vector3(0, height, sz), new Vector3(.75f, .05f, .05f), material, root, collider);
                }
            } else {
                var mesh = Prism(p.shape, FormworkPlan.Thickness(p.kind), p.kind == FormworkPlan.Kind.Panel);
                root.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = root.gameObject.AddComponent<MeshRenderer>();
                if (p.kind == FormworkPlan.Kind.Panel) {
                    // 入库预览和高亮会临时替换只用于顶/底面的第二材质；绝不能把真实模板边缘材料一起改掉。
                    if (!lightWood) lightWood = WorkshopArt.LightWood();
                    // The valid or invalid highlight colours both submeshes; any other material
                    // keeps light wood on the top and bottom faces.
                    renderer.sharedMaterials = new[] { material, ReferenceEquals(material, good) || ReferenceEquals(material, bad) ? material : lightWood };
                }
                else renderer.sharedMaterial = material;
                root.gameObject.AddComponent<FormworkOwnedMesh>().mesh = mesh;
                if (collider) root.gameObject.AddComponent<MeshCollider>().sharedMesh = mesh;
            }
            return root;
        }
        /// <summary>
        /// Positions the box locally and removes its collider when none is wanted.
        /// </summary>
        static void PartBox(string name, Vector3 pos, Vector3 size, Material mat, Transform parent, bool collider) {
            var part = WorkshopArt.Box(name, Vector3.zero, size, mat, parent); part.transform.localPosition = pos; if (!collider) Destroy(part.GetComponent<Collider>());
        }
        /// <summary>
        /// Two-submesh panels keep light wood on the caps only when painted with the panel
        /// material; other paints cover both.
        /// </summary>
        void PaintPiece(Renderer renderer, Material material) {
            // 主体四个平面使用当前材质；真实上/下面使用浅色薄板面。
            var filter = renderer.GetComponent<MeshFilter>();
            if (filter && filter.sharedMesh.subMeshCount == 2) renderer.sharedMaterials = new[] { material, ReferenceEquals(material, panel) ? lightWood : material };
            else renderer.sharedMaterial = material;
        }
        /// <summary>
        /// Extrudes a polygon: n bottom vertices, n top vertices, fan-triangulated caps with
        /// opposite winding, and four vertices of its own per side edge for hard edges. A square
        /// gives 24 vertices.
        /// </summary>
        static Mesh Prism(List<Vector2> shape, float thickness, bool splitEdges = false) {
            var v = new List<Vector3>(); var tri = new List<int>(); int n = shape.Count;
            foreach (var p in shape) v.Add(new Vector3(p.x, 0, p.y)); foreach (var p in shape) v.Add(new Vector3(p.x, thickness, p.y));
            // Each step adds one bottom triangle and one top triangle, fanned from vertex 0.
            for (int i = 1; i < n - 1; i++) tri.AddRange(new[] { 0, i, i + 1, n, n+i+1, n+i });
            // 侧面使用独立顶点和“沿材料长宽厚度”的真实比例；顶面投影同样保留厚度坐标。
            var sideTriangles = new List<int>(); var uv = new List<Vector2>();
            foreach (var vertex in v) uv.Add(new Vector2(vertex.x, vertex.z));
            for (int i = 0; i < n; i++) {
                // Side quads get their own copies of the vertices, so normals are not averaged
                // with the caps.
                int next = (i + 1) % n, start = v.Count;
                v.Add(v[i]); v.Add(v[next]); v.Add(v[n+next]); v.Add(v[n+i]);
                sideTriangles.AddRange(new[] { start, start+2, start+1, start, start+3, start+2 });
                float edgeLength = Vector2.Distance(shape[i], shape[next]);
                uv.Add(Vector2.zero); uv.Add(new Vector2(edgeLength, 0)); uv.Add(new Vector2(edgeLength, thickness)); uv.Add(new Vector2(0, thickness));
            }
            var mesh = new Mesh { name = "Cut material" }; mesh.SetVertices(v);
            // Panels put the caps in submesh 0 and the sides in submesh 1; other kinds use a
            // single submesh.
            if (splitEdges) { mesh.subMeshCount = 2; mesh.SetTriangles(tri, 0); mesh.SetTriangles(sideTriangles, 1); }
            else { tri.AddRange(sideTriangles); mesh.SetTriangles(tri, 0); }
            // Unsplit meshes use plain x–z projection UVs for every vertex.
            if (!splitEdges) { uv.Clear(); foreach (var vertex in v) uv.Add(new Vector2(vertex.x, vertex.z)); }
            mesh.SetUVs(0, uv); mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }
        /// <summary>
        /// Draws a closed world-space loop at a fixed height; fewer than two points draws nothing.
        /// </summary>
        static void Outline(List<Vector2> p, float y, Material material, Transform parent, float width, string name) {
            if (p.Count < 2) return; var o = new GameObject(name); o.transform.SetParent(parent);
            var lr = o.AddComponent<LineRenderer>(); lr.sharedMaterial = material; lr.useWorldSpace = true; lr.loop = true; lr.widthMultiplier = width; lr.positionCount = p.Count;
            for (int i = 0; i < p.Count; i++) lr.SetPosition(i, new Vector3(p[i].x, y, p[i].y));
        }

        /// <summary>
        /// Pushes a snapshot first so undo can bring the old run back, then starts from a new
        /// default state. Saw release is required.
        /// </summary>
        void RestartLevel() {
            Remember(); state = new FormworkPlan.State(); Select(-1); tab = 0; viewLayer = 3; inventoryScroll = Vector2.zero; sawStroke.needsRelease = true;
            Rebuild();
            notice = "已重新开始第三关：恢复 5000 工地币，清空施工和库存；一楼墙体保留。点撤销可恢复上局。";
        }

        /// <summary>
        /// Casts the current mouse ray.
        /// </summary>
        bool StockDestination(FormworkPlan.Piece item, out Vector2 point) => StockDestination(item, view.ScreenPointToRay(Input.mousePosition), out point);
        /// <summary>
        /// True means a yard or bin destination with its point; false means construction. Checks
        /// run in order: upper-floor scaffold over the floor, bin, visible pieces, cottage default,
        /// then the building footprint.
        /// </summary>
        bool StockDestination(FormworkPlan.Piece item, Ray ray, out Vector2 point) {
            point = Vector2.zero;
            if (!new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float planeDistance)) return false;
            Vector3 world = ray.GetPoint(planeDistance); point = new Vector2(world.x, world.z);
            trashCandidate = false;
            // Upstairs, scaffold aimed inside the walls plus .3 m always counts as construction at
            // floor height.
            if (item.kind == FormworkPlan.Kind.Scaffold && FormworkPlan.UpperFloor && new Plane(Vector3.up, new Vector3(0, FormworkPlan.Bottom(item.kind), 0)).Raycast(ray, out float floorDistance)) {
                var floorPoint = ray.GetPoint(floorDistance);
                if (Mathf.Abs(floorPoint.x) < FormworkPlan.WallX + .3f && Mathf.Abs(floorPoint.z) < FormworkPlan.WallZ + .3f) { point = new Vector2(floorPoint.x, floorPoint.z); return false; }
            }
            // The bin sets trashCandidate, which ShowYardCandidate and DropInYard read afterwards.
            trashCandidate = TryVisibleMaterialHit(ray, out var trashHit) && trashHit.collider.GetComponentInParent<FormworkBinView>();
            if (trashCandidate) { point = FormworkPlan.BinPoint; return true; }
            // Aiming at a stock piece stacks onto it; aiming at an installed piece counts as
            // construction.
            if (TryVisibleMaterialHit(ray, out var hit)) {
                var tag = hit.collider.GetComponentInParent<FormworkPieceView>(); var visible = tag ? state.pieces.Find(p => p.id == tag.id) : null;
                if (visible != null) {
                    if (visible.placed) return false;
                    point = new Vector2(hit.point.x, hit.point.z); return true;
                }
            }
            // On the cottage site everything else goes to the yard.
            if (FormworkPlan.CottageSite) return true;
            // Elsewhere, a hit inside the walls plus .3 m at the piece's working height counts as
            // construction; beyond that is yard.
            if (new Plane(Vector3.up, new Vector3(0, FormworkPlan.Bottom(item.kind), 0)).Raycast(ray, out float objectDistance)) {
                var objectPoint = ray.GetPoint(objectDistance);
                if (Mathf.Abs(objectPoint.x) < FormworkPlan.WallX + .3f && Mathf.Abs(objectPoint.z) < FormworkPlan.WallZ + .3f) return false;
            }
            return true;
        }
        /// <summary>
        /// Previews a yard drop at the stack height FormworkPlan reports. Over the bin, it shows
        /// the piece at .65 m in red with the discard prompt.
        /// </summary>
        void ShowYardCandidate() {
            bool ok = FormworkPlan.YardHeight(state, candidate, out float height, out string message);
            check = new FormworkPlan.Check { valid = trashCandidate || ok, reason = trashCandidate ? "点击丢进垃圾箱；可撤销找回" : message };
            ClearMarks();
            if (preview) {
                preview.gameObject.SetActive(true); FormworkPlan.PoseYardPiece(preview, candidate, trashCandidate ? .65f : height);
                foreach (var r in preview.GetComponentsInChildren<Renderer>()) PaintPiece(r, trashCandidate ? bad : ok ? good : bad);
            }
        }
        /// <summary>
        /// Stores the piece at the candidate's yard pose. Undo and deselection happen only on
        /// success; the message is always shown.
        /// </summary>
        void DropInYard() {
            if (trashCandidate) { DiscardSelected(); return; }
            var before = FormworkPlan.Clone(state);
            if (FormworkPlan.StoreInYard(state, selectedId, candidate.yardPosition, candidate.yardAngle, out string message)) {
                undo.Push(before); dirty = true; Select(-1); Rebuild(); sound.WoodTap();
            }
            notice = message;
        }
        /// <summary>
        /// Sends the held piece to the bin with an undo snapshot.
        /// </summary>
        void DiscardSelected() {
            if (SelectedPiece == null) return;
            var before = FormworkPlan.Clone(state); int discarded = selectedId;
            if (!FormworkPlan.Discard(state, discarded)) return;
            undo.Push(before); dirty = true; Select(-1); Rebuild(); notice = "材料 #" + discarded + " 已丢进垃圾桶；撤销可找回。";
        }
        /// <summary>
        /// Hides the stock visual of the held piece and shows every other one.
        /// </summary>
        void RefreshStockVisibility() { if (!stock) return; foreach (Transform child in stock) { var tag = child.GetComponent<FormworkPieceView>(); if (tag) child.gameObject.SetActive(tag.id != selectedId); } }

        /// <summary>
        /// Rejects keys that are not 32-digit GUIDs. The villa test flag keeps files beside the
        /// project instead of in persistent data.
        /// </summary>
        public static string BridgeSavePath(string key) {
            if (!Guid.TryParseExact(key, "N", out _)) throw new ArgumentException("Invalid formwork key");
            return Path.Combine(Array.IndexOf(RuntimeLaunch.Arguments, "--villa-test") >= 0 ? Path.GetFullPath(Path.Combine(Application.dataPath, "..")) : Application.persistentDataPath, "villa-floor-formwork-" + key + ".json");
        }
        /// <summary>
        /// Draws placed pieces for another scene without colliders. A disabled temporary instance
        /// gives access to BuildPiece and is destroyed afterwards; the built objects remain.
        /// </summary>
        public static Transform DrawPlacedAssembly(FormworkPlan.State s, Transform parent) {
            var visual = new GameObject("玩家搭建的一层楼板支撑").transform; visual.SetParent(parent);
            // Disabled, so the component's Start and Update never run for this helper.
            var drawer = visual.gameObject.AddComponent<FormworkWorkshop>(); drawer.enabled = false;
            var wood = WorkshopArt.Wood(); var lightWood = WorkshopArt.LightWood(); var panel = WorkshopArt.Formwork(); var steel = WorkshopArt.Lit("Player scaffold", new Color(.56f,.63f,.64f));
            foreach (var p in s.pieces) {
                if (!p.placed) continue;
                var material = p.kind == FormworkPlan.Kind.Scaffold ? steel : p.kind == FormworkPlan.Kind.Panel ? panel : p.kind == FormworkPlan.Kind.Secondary ? lightWood : wood;
                var piece = drawer.BuildPiece(p, material, false); piece.SetParent(visual);
                piece.position = new Vector3(p.position.x, FormworkPlan.Bottom(p.kind), p.position.y); piece.rotation = Quaternion.Euler(0f, -p.angle, 0f);
            }
            UnityEngine.Object.Destroy(drawer); return visual;
        }
        /// <summary>
        /// Upstairs, scaffold aimed over the floor must count as construction even when the ray
        /// first hits something tagged as its own stock. It must still be placeable at 3.33 m and
        /// removable again.
        /// </summary>
        public void TestUpperScaffoldAiming() {
            var item = state.pieces.Find(p => p.kind == FormworkPlan.Kind.Scaffold && !p.placed);
            if (item == null || !FormworkPlan.UpperFloor || !enabled) throw new Exception("Upper scaffold entry failed");
            // A cube at y 1, tagged with the scaffold's id, imitates stock in the ray's path.
            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube); floor.transform.position = new Vector3(0, 1, 0); floor.transform.localScale = new Vector3(2, 1, 2);
            floor.AddComponent<FormworkPieceView>().id = item.id;
            Physics.SyncTransforms();
            // The ray straight down at the origin must return false with the point (0, 0).
            bool diverted = StockDestination(item, new Ray(new Vector3(0, 8, 0), Vector3.down), out Vector2 straight);
            floor.SetActive(false); UnityEngine.Object.Destroy(floor);
            if (diverted || straight.sqrMagnitude > .001f) throw new Exception("Upper floor aim diverted to ground stock");
            if (!StockDestination(item, new Ray(new Vector3(9, 8, 0), Vector3.down), out _)) throw new Exception("Ground yard no longer reachable upstairs");
            var before = FormworkPlan.Clone(state);
            CommitPlacement(new FormworkPlan.Piece { id = item.id, kind = item.kind, shape = item.shape, position = Vector2.zero });
            if (!item.placed) throw new Exception("Early upstairs scaffold placement failed");
            // The installed scaffold's visual must sit at 3.33 m.
            foreach (Transform visualPiece in installed) if (visualPiece.GetComponent<FormworkPieceView>()?.id == item.id && Mathf.Abs(visualPiece.position.y - 3.33f) > .001f) throw new Exception("Scaffold placed on first-storey ground");
            selectedPlaced = item.id; RetrieveSelected();
            if (item.placed) throw new Exception("Early upstairs scaffold removal blocked");
            state = before; Select(-1); Rebuild();
        }
        /// <summary>
        /// Every visible installed piece must sit at its kind's Bottom height, and the camera must
        /// focus above 4 m on floor 1.
        /// </summary>
        public void TestUpperDatums() {
            foreach (Transform visualPiece in installed) {
                if (!visualPiece.gameObject.activeSelf) continue;
                var tag = visualPiece.GetComponent<FormworkPieceView>(); var piece = state.pieces.Find(p => p.id == tag.id);
                if (Mathf.Abs(visualPiece.position.y - FormworkPlan.Bottom(piece.kind)) > .0001f) throw new Exception($"Incorrect upper installed height #{piece.id} {piece.kind}: {visualPiece.position.y} expected {FormworkPlan.Bottom(piece.kind)}, active floor {FormworkPlan.ActiveFloor}");
            }
            if (state.floor != 1 || focus.y < 4) throw new Exception("Upper tool camera not focused upstairs");
        }
        /// <summary>
        /// Clicking an installed panel must start removal at once; after the hold, the same board
        /// must be in hand with a release required. A .1 m shift must then report a measured
        /// overlap.
        /// </summary>
        public void TestSupportRemovalAndOverlap() {
            var target = state.pieces.Find(p => p.placed && p.kind == FormworkPlan.Kind.Panel);
            var saved = FormworkPlan.Clone(state);
            // 点击已安装材料不再瞬间取消：它会进入拆卸进度，防止选中材料后立即改变工地数量/位置。
            TakeWorldStock(target.id);
            // Removal must begin without a release, with nothing in hand yet.
            if (placementPress.needsRelease || selectedPlaced != target.id || SelectedPiece != null) throw new Exception("Installed click must enter removal immediately");
            if (!placementPress.Advance(target.id, .5f)) throw new Exception("Held removal progress did not complete");
            RetrieveSelected();
            if (target.placed || SelectedPiece != target || !placementPress.needsRelease) throw new Exception("Removal must hold original board and require release");
            candidate = new FormworkPlan.Piece { id = target.id, kind = target.kind, shape = target.shape, position = target.position + Vector2.right * .1f, angle = target.angle };
            DisplayCandidate();
            if (check.overlaps.Count == 0 || !FormworkPlan.OverlapText(check.overlaps[0]).Contains("mm")) throw new Exception("Missing measured overlap");
            state = saved; Select(-1); Rebuild();
        }
        /// <summary>
        /// One of each kind must land in the yard, with nothing in hand.
        /// </summary>
        public void TestLiveStock() {
            foreach (FormworkPlan.Kind kind in new[] { FormworkPlan.Kind.Scaffold, FormworkPlan.Kind.Primary, FormworkPlan.Kind.Secondary, FormworkPlan.Kind.Panel })
                Purchase(kind, 1);
            if (SelectedPiece != null || state.pieces.Count != 4 || state.pieces.Exists(p => !p.yardSet)) throw new Exception("Purchases must land in yard");
        }
        /// <summary>
        /// Carrying lintel source must offer target as a destination, and installing there must
        /// clear the ghost, hints and destinations.
        /// </summary>
        public void TestInstallHeldCast(int source, int target) {
            PickVillaLintel(source);
            if (carriedVillaCast != source || !castHints || !castDestinations.Exists(destination => destination.id == target)) throw new Exception("Missing carried lintel hints");
            if (!FinishVillaInstallation(target) || carriedVillaCast != 0 || villaCastGhost || castHints || castDestinations.Count != 0) throw new Exception("Installation left a held ghost");
            LeaveVilla(4);
        }
        public void TestReturnVilla(int tool) { LeaveVilla(tool); }
        public bool LiveReady => view != null;
        /// <summary>
        /// Reloads the owner's state and floor, maps the tool to a tab as VillaMaterialUI does, and
        /// for tool 6 moves the focus to 5 m upstairs or 2 m downstairs.
        /// </summary>
        public void ResumeVilla(int tool) { state = FormworkPlan.Clone(VillaOwner.MaterialState); FormworkPlan.ActiveFloor = state.floor; undo.Clear(); Select(-1); carriedVillaCast = 0; tab = tool == 3 ? 2 : tool == 2 ? 1 : tool == 1 ? 3 : 0; cottagePanelOpen = true; Rebuild(); enabled = true; view.gameObject.SetActive(true); if (tool == 6) { focus = new Vector3(0, FormworkPlan.UpperFloor ? 5 : 2, 0); distance = 12; } PositionCamera(); }
        public void ShowVillaFloor(bool visible) { if (installed) installed.gameObject.SetActive(visible); }
        public void RestoreVillaStock() { state = FormworkPlan.Clone(VillaOwner.MaterialState); FormworkPlan.ActiveFloor = state.floor; Select(-1); Rebuild(); }
        public void ForgetVilla() { dirty = false; enabled = false; }
        /// <summary>
        /// Saving first means a refusal keeps the workshop open; otherwise the carry is cancelled
        /// and control returns to the owner with the tool.
        /// </summary>
        void LeaveVilla(int tool) { if (!Save()) return; Select(-1); CancelVillaCarry(); view.gameObject.SetActive(false); enabled = false; VillaOwner.ReturnFromMaterials(tool); }
        /// <summary>
        /// For an installed piece, arms the removal press at once, which
        /// TestSupportRemovalAndOverlap relies on.
        /// </summary>
        public void TakeWorldStock(int id) { Select(id); tab = 0; cottagePanelOpen = false; var item = state.pieces.Find(p => p.id == id); if (item != null && item.placed) { selectedPlaced = id; placementPress.Release(false); notice = "按住左键拆下 " + FormworkPlan.Names[(int)item.kind] + " #" + id; } }
        public void SelectWorldCast(int id) { var job = LintelCasting.Find(state, id); if (job == null) return; if (job.stripped) PickVillaLintel(id); else OpenLintelWork(id); }
        /// <summary>
        /// Picks up a stripped, undelivered lintel. It builds a box ghost of its spec size and the
        /// destination hints, and redraws the lintels so this one disappears from its frame.
        /// </summary>
        void PickVillaLintel(int id) {
            var job = LintelCasting.Find(state, id);
            if (job == null || !job.stripped || job.delivered) return;
            angle = job.angle; Select(-1); CancelVillaCarry(); carriedVillaCast = id; placementPress.Block(); cottagePanelOpen = false; tab = 0;
            var spec = LintelCasting.Definition(id);
            // The ghost has no parent and its collider is removed, so it never blocks the cursor
            // ray.
            villaCastGhost = WorkshopArt.Box("过梁安装预览", Vector3.zero, new Vector3(spec.length, spec.height, spec.width), good, null);
            Destroy(villaCastGhost.GetComponent<Collider>()); BuildCastHints(id); RebuildLintels();
        }
        /// <summary>
        /// Drops the carry, destroys the ghost and hints, and redraws the lintel in its frame.
        /// </summary>
        void CancelVillaCarry() { carriedVillaCast = 0; aimedCastSlot = 0; hold = 0; placementPress.Block(); if (villaCastGhost) { villaCastGhost.SetActive(false); Destroy(villaCastGhost); } villaCastGhost = null; if (castHints) { castHints.SetActive(false); Destroy(castHints); } castHints = null; castDestinations.Clear(); RebuildLintels(); }
        /// <summary>
        /// Draws a wireframe box for each destination, green when ready and red otherwise.
        /// </summary>
        void BuildCastHints(int id) {
            castDestinations.Clear(); castDestinations.AddRange(VillaOwner.CastDestinations(id));
            castHints = new GameObject("可安装过梁的位置");
            foreach (var destination in castDestinations) {
                var box = new GameObject(destination.name); box.transform.SetParent(castHints.transform); var lr = box.AddComponent<LineRenderer>(); lr.sharedMaterial = destination.ready ? good : bad; lr.widthMultiplier = .015f;
                var h = destination.size / 2f; var p = destination.at;
                Vector3[] c = { p+new Vector3(-h.x,-h.y,-h.z), p+new Vector3(h.x,-h.y,-h.z), p+new Vector3(h.x,-h.y,h.z), p+new Vector3(-h.x,-h.y,h.z), p+new Vector3(-h.x,h.y,-h.z), p+new Vector3(h.x,h.y,-h.z), p+new Vector3(h.x,h.y,h.z), p+new Vector3(-h.x,h.y,h.z) };
                // One open polyline of 16 points covers all 12 box edges by retracing 1–5, 2–6 and
                // 3–7.
                int[] edge = { 0,1,2,3,0,4,5,1,5,6,2,6,7,3,7,4 }; lr.positionCount = edge.Length;
                for (int i = 0; i < edge.Length; i++) lr.SetPosition(i, c[edge[i]]);
            }
        }
        /// <summary>
        /// On success, clears the carry, plays a sound and saves immediately; on refusal the lintel
        /// stays in hand.
        /// </summary>
        bool FinishVillaInstallation(int slot) {
            if (!VillaOwner.InstallCast(state, carriedVillaCast, slot)) { notice = "暂不能安装：请检查尺寸和洞口两侧支承。"; return false; }
            dirty = true; CancelVillaCarry(); sound.LintelTap(); Save(); notice = "过梁已安装，双手已空；可以继续砌墙或选择其他工具。"; return true;
        }
        /// <summary>
        /// Moves the carried lintel each frame: it snaps to the nearest destination within 85 px on
        /// screen, or else follows the ground. A hold installs it at a ready destination; a click
        /// on valid ground puts it back.
        /// </summary>
        bool TickVillaLintelCarry() {
            if (VillaOwner == null || carriedVillaCast == 0) return false;
            var job = LintelCasting.Find(state, carriedVillaCast);
            if (job == null || job.delivered) { CancelVillaCarry(); return true; }
            if (Input.GetKeyDown(KeyCode.Escape)) { CancelVillaCarry(); return true; }
            if (OverUI() || Input.GetMouseButton(1) || Input.GetMouseButton(2)) { villaCastGhost.SetActive(false); placementPress.Cancel(); hold = 0; return true; }
            var spec = LintelCasting.Definition(carriedVillaCast);
            // 85 px is the farthest screen distance at which the lintel snaps to a destination.
            VillaWorkshop.CastDestination destination = null; float best = 85;
            // Destinations behind the camera are skipped.
            foreach (var option in castDestinations) { var sp = view.WorldToScreenPoint(option.at); float d = Vector2.Distance(Input.mousePosition, sp); if (sp.z > 0 && d < best) { destination = option; best = d; } }
            int slot = destination?.id ?? 0;
            // Moving to another destination restarts the hold.
            if (slot != aimedCastSlot) { placementPress.Cancel(); aimedCastSlot = slot; }
            var ray = view.ScreenPointToRay(Input.mousePosition);
            bool ready = false; var point = job.position;
            if (destination != null) { villaCastGhost.transform.position = destination.at; villaCastGhost.transform.rotation = Quaternion.identity; ready = destination.ready; notice = destination.name + (ready ? "：按住左键安装" : "：先完成洞口两侧的支承砖"); }
            else if (new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float floorDistance)) {
                // Over open ground, Q turns the lintel and the site check decides the colour.
                var hit = ray.GetPoint(floorDistance); point = new Vector2(hit.x, hit.z); if (Input.GetKeyDown(KeyCode.Q)) angle = FormworkPlan.QuarterTurn(angle);
                var probe = new LintelCasting.Job { id = job.id, position = point, angle = angle }; ready = LintelCasting.CanSite(state, probe, out string message); villaCastGhost.transform.position = new Vector3(hit.x, .012f + spec.height/2, hit.z); villaCastGhost.transform.rotation = Quaternion.Euler(0, -angle, 0); notice = ready ? "点击放回材料场；绿色框为可安装位置" : message;
            }
            villaCastGhost.SetActive(true); villaCastGhost.GetComponent<Renderer>().sharedMaterial = ready ? good : bad;
            // Installing advances at .45 of the frame time, so it takes longer than a normal
            // placement hold.
            if (ready && destination != null && Input.GetMouseButton(0) && placementPress.Advance(destination.id, Time.deltaTime * .45f)) FinishVillaInstallation(destination.id);
            else if (ready && destination == null && Input.GetMouseButtonDown(0) && !placementPress.needsRelease) { job.position = point; job.angle = angle; dirty = true; CancelVillaCarry(); Save(); }
            else { if (!ready || !Input.GetMouseButton(0)) placementPress.Cancel(); hold = destination != null ? placementPress.progress : 0; }
            return true;
        }
    }
}
