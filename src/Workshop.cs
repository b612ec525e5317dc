/*
 * Runs the single-storey cottage level, where bricks go down in a mortar, place and press cycle,
 * roof parts are fitted through RoofWorkshop, and two finished lintels are carried from a yard
 * into the door and window openings. Start decides whether this component runs at all, then builds
 * the materials, camera, roof helper and site-day hooks, and loads saved progress. Each frame
 * Update moves the camera and handles hotkeys, then passes input to the lintel carry, the roof or
 * the masonry logic. The `placed` set of brick keys, decoded everywhere as row = key / 100 and
 * slot = key % 100, is shared with RoofWorkshop and the SiteDay callbacks. After any change to it,
 * RebuildGuides fills automatic bricks, trims visuals and refreshes guides and lintels. Coroutines
 * started by launch arguments run scripted checks and then quit the application.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Brickwork
{
    /// <summary>
    /// One component holds all cottage state. Start may instead add the menu, pavilion, formwork or
    /// villa workshop and disable itself, and EnterCottageCraft also disables it while
    /// FormworkWorkshop has control.
    /// </summary>
    public class Workshop : MonoBehaviour
    {
        /// <summary>
        /// Openings offered to the carried lintel, filled by BuildCottageCastHints. Entry i must
        /// match child i of cottageCastHints, because RefreshCottageCastHints recolours children by
        /// index.
        /// </summary>
        readonly List<VillaWorkshop.CastDestination> cottageDestinations = new List<VillaWorkshop.CastDestination>();
        /// <summary>
        /// Hold-to-install latch for lintels. Pickup and cancel call Block, so the click that
        /// picked a lintel up cannot also install it until Release sees the button up.
        /// </summary>
        readonly FormworkPlan.PlacementPress lintelPress = new FormworkPlan.PlacementPress();
        /// <summary>
        /// Formwork and lintel-casting state, starting with 500 coins. AcceptCraft replaces it with
        /// a validated clone, and ReadCottageSave replaces it from a save.
        /// </summary>
        FormworkPlan.State craftState = new FormworkPlan.State { coins = 500 };
        /// <summary>
        /// Unscaled time after which LateUpdate evaluates completion again, which limits the check
        /// to once a second.
        /// </summary>
        float nextCampaignCheck;
        /// <summary>
        /// The first completion check only records the result, so loading an already finished
        /// cottage does not play the celebration.
        /// </summary>
        bool completionObserved;
        bool previouslyComplete;
        bool lintelOffer = true;
        GameObject cottageCastHints;
        Material castReady;
        Material castBlocked;
        /// <summary>
        /// Opening id currently aimed at (101 or 102), or 0 for none. When TickLintelCarry sees it
        /// change, it cancels press progress.
        /// </summary>
        int aimedCottageSlot;
        /// <summary>
        /// Bitmask of walls with an installed lintel, written by RefreshCottageDelivery. It stays
        /// -1 until the first refresh.
        /// </summary>
        int shownInstalled = -1;
        /// <summary>
        /// Set before EnterCottageCraft to choose the formwork tab that opens. OpenCottageTool maps
        /// tool 2 to 1, tool 1 to 3 and any other non-panel tool to 2.
        /// </summary>
        public int RequestedCraftTab = 3;
        /// <summary>
        /// -1 means roaming. OnGUI draws masonry for 0, roof for 5, tasks for 4, workers for 7,
        /// cheats for 8 and the system panel for 9 or 10.
        /// </summary>
        int cottageTool = -1;
        Transform finishedLintels;
        GameObject carriedLintel;
        /// <summary>
        /// Lintel job id being carried, or 0 when nothing is carried. Jobs 101 and 102 are the cast
        /// lintels for wall 0 and wall 1.
        /// </summary>
        int carriedId;
        float carriedAngle;
        /// <summary>
        /// Bit per wall whose finished lintel already paid its 200-brick reward, so a value of 3
        /// means both were paid. ReadCottageSave accepts 0 to 3.
        /// </summary>
        int lintelRewards;
        /// <summary>
        /// Worker brick quota left for the non-site-day path. Each lintel adds 200, so saves are
        /// checked against a range of 0 to 400.
        /// </summary>
        int workerBricks;
        /// <summary>
        /// Bit per wall that counts as having its lintel because an old save (lintelCraftVersion 0)
        /// already had that beam ready. CottageInstalled treats these bits as installed.
        /// </summary>
        int legacyLintels;
        bool workerRunning;
        FormworkWorkshop cottageCraft;
        Vector2 cottageToolScroll;
        /// <summary>
        /// True only when AutoCottageConstruction switched to the roof tool itself. Only then does
        /// it switch back to masonry, and any SetCottageTool call clears it.
        /// </summary>
        bool automaticRoofStage;
        SiteDay siteDay;
        Camera view;
        WorkshopSound sound;
        RoofWorkshop roof;
        bool roofMode;
        bool instantBricks;
        bool testMode;
        Material[] clay;
        Material mortarMat;
        Material guideMat;
        Material previewMat;
        GameObject ghost;
        GameObject mortarPreview;
        /// <summary>
        /// Row of the brick being targeted or worked. Update sets it together with target, and
        /// FindRow resets it to 0.
        /// </summary>
        int row;
        Phase phase;
        bool spreading;
        /// <summary>
        /// Mortar coverage runs as a fraction of brick length from 0 to 1. Spread widens the
        /// interval from spreadMin to spreadMax, and coverage is spreadMax minus spreadMin.
        /// </summary>
        float spreadMin;
        float spreadMax;
        /// <summary>
        /// Press progress from 0 to 1. Press commits the brick when it reaches 1.
        /// </summary>
        float pressProgress;
        /// <summary>
        /// Countdown between mortar scrape sounds while spreading.
        /// </summary>
        float scrapeClock;
        /// <summary>
        /// The unsettled brick created by PlaceLoose. Press sinks it into place, and CancelWork
        /// destroys it.
        /// </summary>
        GameObject pending;
        float noticeUntil;
        Font font;
        /// <summary>
        /// Keys of every laid brick, both manual and automatic. It is handed to RoofWorkshop at
        /// construction, so the roof checks its support against this same set.
        /// </summary>
        readonly HashSet<int> placed = new HashSet<int>();
        /// <summary>
        /// Brick key mapped to its group object (brick, bed joint, head joint). RebuildGuides
        /// destroys entries whose key has left `placed`.
        /// </summary>
        readonly Dictionary<int, GameObject> visuals = new Dictionary<int, GameObject>();
        /// <summary>
        /// Undo stack. Brick entries are the key itself, and roof parts are pushed as id + 10000 so
        /// Undo can tell them apart.
        /// </summary>
        readonly Stack<int> history = new Stack<int>();
        readonly List<GameObject> guides = new List<GameObject>();
        /// <summary>
        /// Non-automatic keys the player can lay right now, rebuilt by each RebuildGuides. Update's
        /// hover targeting only looks at these.
        /// </summary>
        readonly List<int> availableBricks = new List<int>();
        readonly List<GameObject> outline = new List<GameObject>();
        /// <summary>
        /// Plain lintel boxes for the two openings. RebuildGuides shows one whenever
        /// WallPlan.BeamReady holds for its wall.
        /// </summary>
        readonly GameObject[] lintels = new GameObject[2];
        /// <summary>
        /// Base-row meshes keyed by brick width in millionths (Size.x × 1,000,000 rounded), so
        /// bricks of equal width share one mesh.
        /// </summary>
        readonly Dictionary<int, Mesh> cutBricks = new Dictionary<int, Mesh>();
        /// <summary>
        /// Gable-row meshes keyed by brick key, because each one is built from its own centre
        /// position.
        /// </summary>
        readonly Dictionary<int, Mesh> gableMeshes = new Dictionary<int, Mesh>();
        /// <summary>
        /// Hovered slot in `row`, or -1 when none.
        /// </summary>
        int target = -1;
        /// <summary>
        /// Key of the brick currently in the mortar, place or press cycle, or -1 when idle.
        /// </summary>
        int wet = -1;
        bool showGuides = true;
        float yaw = 28, pitch = 35, distance = 8.5f;
        Vector3 lookAt = new Vector3(0, 1.05f, 0);
        string notice = "基础已经准备好。从第一排砖开始。";
        enum Phase { Mortar, Place, Press }
        public FormworkPlan.State CraftState { get { return craftState; } }
        public string CraftSaveMessage { get { return notice; } }
        /// <summary>
        /// The level counts as complete only when the roof helper exists, every WallPlan.Total
        /// brick is placed, each wall has a legacy bit or its job 101 + wall reports delivered, and
        /// each enabled roof part is installed.
        /// </summary>
        bool CampaignComplete()
        {
            if (roof == null || placed.Count != WallPlan.Total)
                return false;
            for (int wall = 0; wall < 2; wall++)
                if ((legacyLintels & (1 << wall)) == 0 &&
                    !(LintelCasting.Find(craftState, 101 + wall)?.delivered == true))
                    return false;
            foreach (RoofPlan.Part part in RoofPlan.Parts)
                if (RoofPlan.Enabled(part.id) && !roof.Installed.Contains(part.id))
                    return false;
            return true;
        }
        void LateUpdate()
        {
            // Skipped during scripted runs, and otherwise run at most once per unscaled second.
            if (testMode || Time.unscaledTime < nextCampaignCheck) return;
            nextCampaignCheck = Time.unscaledTime + 1f;
            bool complete = CampaignComplete();
            if (!completionObserved) { completionObserved = true; previouslyComplete = complete; }
            // The celebration fires only on a change from not complete to complete.
            if (complete && !previouslyComplete)
                CompletionCelebration.Show(gameObject, "简屋", "一砖一瓦，终于成为了家。",
                    "两层宅邸已解锁，可返回主菜单选择关卡。");
            previouslyComplete = complete;
            // Campaign completion is recorded only when it is not already listed and the save
            // succeeds, so a failed write does not unlock the next level.
            if (complete && !CampaignProgress.Profile.completed.Contains("cottage") && Save())
                CampaignProgress.Complete("cottage");
        }
        /// <summary>
        /// Drawn only when tuning shows cheat tools. SetCottageTool also refuses tool 8 otherwise.
        /// </summary>
        void DrawCottageCheats()
        {
            if (!GameplayTuning.Current.showCheatTools) return;
            GUI.Box(CottageTools.Panel, "");
            // ExitGUI ends the current IMGUI event right after the tool change, so the rest of
            // this panel is not laid out against the new state.
            if (GUI.Button(CottageTools.Close, "×")) { SetCottageTool(-1); GUIUtility.ExitGUI(); }
            GUILayout.BeginArea(new Rect(CottageTools.Panel.x + 16, 58, 308, CottageTools.Panel.height - 65));
            GUILayout.Label("作弊 / 测试工具", new GUIStyle(GUI.skin.label) { fontSize = 23 });
            if (siteDay) siteDay.DrawTomorrowButton();
            if (GUILayout.Button("快速砌墙 · 本次最多 1000 块")) QuickBuildWalls();
            GUILayout.EndArea();
        }
        /// <summary>
        /// Runs the whole carry flow against a fully cast craft state and throws on the first
        /// mismatch. It covers ray pickup, the release latch, refusal without support, cancel and
        /// pick again, supported install, swapping into the other equal-size opening, and handoff
        /// from the craft workshop. The finally block restores the craft state, the bricks, the
        /// enabled camera and the tool.
        /// </summary>
        void TestCottageCarryFlow()
        {
            FormworkPlan.State original = FormworkPlan.Clone(craftState);
            HashSet<int> originalPlaced = new HashSet<int>(placed);
            try
            {
                craftState = CottageLintelRules.Completed();
                SetCottageTool(-1);
                RebuildGuides(int.MaxValue);
                Physics.SyncTransforms();
                LintelCasting.Job startJob = LintelCasting.Find(craftState, 101);
                // Casts straight down from 3 m above the job's yard position, where position.x and
                // position.y are world x and z, so it hits the finished lintel box drawn there.
                Ray cottageRay = new Ray(new Vector3(startJob.position.x, 3, startJob.position.y), Vector3.down);
                if (cottageTool != -1 || !TryPickCottageLintel(cottageRay) || carriedId != 101 || !carriedLintel)
                    throw new System.Exception("Roaming pickup from finished collider failed");
                // Right after pickup the latch must still need a release, so even a full Advance
                // must fail.
                if (!lintelPress.needsRelease || lintelPress.Advance(101, 1))
                    throw new System.Exception("Pickup click also installed lintel");
                if (cottageDestinations.Count != 2 || !cottageCastHints)
                    throw new System.Exception("Matching openings not shown on pickup");
                foreach (VillaWorkshop.CastDestination d in cottageDestinations)
                {
                    Vector3 screen = view.WorldToScreenPoint(d.at);
                    // Projecting each opening to the screen and aiming there must snap back to
                    // that same opening.
                    if (screen.z > 0 && AimCottageCast(screen)?.id != d.id)
                        throw new System.Exception("Screen-space opening snap failed");
                }
                // With no bricks placed neither opening has bearings, so no hint may be ready.
                placed.Clear(); RefreshCottageCastHints();
                if (cottageDestinations.Exists(d => d.ready))
                    throw new System.Exception("Unsupported opening shown ready");
                if (FinishCottageLintelInstallation())
                    throw new System.Exception("Unsupported carried lintel installed");
                CancelLintelCarry();
                if (carriedId != 0 || carriedLintel || startJob.delivered || cottageCastHints ||
                    cottageDestinations.Count != 0)
                    throw new System.Exception("Cancel lost or delivered lintel");
                Physics.SyncTransforms();
                if (!TryPickCottageLintel(cottageRay))
                    throw new System.Exception("Cancelled lintel cannot be picked again");
                // Fills every valid slot of the row just below wall 0's beam row, which is what
                // BeamBearingsReady checks for opening 101.
                int bearingRow = WallPlan.BeamRow(0) - 1;
                for (int s = 0; s < WallPlan.Slots(bearingRow); s++)
                    if (WallPlan.Valid(bearingRow, s)) placed.Add(WallPlan.Key(bearingRow, s));
                RefreshCottageCastHints();
                if (!cottageDestinations.Find(d => d.id == 101).ready)
                    throw new System.Exception("Opening hint did not refresh support state");
                // Release(false) acts as a mouse-up, which clears the latch so Advance can
                // complete.
                lintelPress.Release(false);
                if (!lintelPress.Advance(101, 1) || !FinishCottageLintelInstallation())
                    throw new System.Exception("Supported carried lintel did not install");
                if (!startJob.delivered || carriedId != 0 || carriedLintel || !lintelPress.needsRelease ||
                    PickCottageLintel(101))
                    throw new System.Exception("Installed lintel kept preview/input or can be duplicated");
                // Matching plus roaming swap: pick one installed lintel and retarget identical slot.
                craftState = CottageLintelRules.Completed();
                // Gives fresh undelivered jobs and bearings for wall 1 only. Lintel 101 is then
                // aimed at 102 and must install there with installedSlot 102, leaving wall 0
                // empty.
                placed.Clear();
                int bearingRow2 = WallPlan.BeamRow(1) - 1;
                for (int s = 0; s < WallPlan.Slots(bearingRow2); s++)
                    if (WallPlan.Valid(bearingRow2, s)) placed.Add(WallPlan.Key(bearingRow2, s));
                if (!PickCottageLintel(101))
                    throw new System.Exception("Swap pickup failed");
                aimedCottageSlot = 102;
                if (!FinishCottageLintelInstallation() || !CottageInstalled(1) || CottageInstalled(0))
                    throw new System.Exception("Equal-size lintel did not install into selected opening");
                // The clone must keep installedSlot. Wall 1 stays installed, and lintel 102 can
                // then only be offered opening 101.
                craftState = FormworkPlan.Clone(craftState);
                if (!CottageInstalled(1) || CottageDestinations(102).Count != 1 ||
                    CottageDestinations(102)[0].id != 101)
                    throw new System.Exception("Installed opening mapping lost after snapshot or duplicate slot offered");
                craftState = CottageLintelRules.Completed();
                placed.Clear(); placed.UnionWith(originalPlaced); RebuildGuides(int.MaxValue);
                // EnterCottageCraft disables this component. PickFinishedCottageLintel on the
                // craft side must bring it back and leave lintel 102 in hand.
                RequestedCraftTab = 3; EnterCottageCraft();
                if (!cottageCraft.PickFinishedCottageLintel(102) ||
                    !enabled || cottageCraft.enabled || carriedId != 102 || !carriedLintel)
                    throw new System.Exception("Workshop-to-world finished lintel handoff failed");
                Debug.Log("COTTAGE_CARRY_FLOW_OK: roaming ray pickup, release latch, unsupported refusal, cancel/repick, supported install and cleanup, direct workshop handoff");
            }
            finally
            {
                CancelLintelCarry(); craftState = original; placed.Clear();
                // Re-enables the component and camera if the handoff checks stopped while the
                // craft workshop was active.
                placed.UnionWith(originalPlaced); if (!enabled) { enabled = true; view.gameObject.SetActive(true); } SetCottageTool(-1);
                cottageCraft.TestCottageState(craftState);
                RebuildGuides(int.MaxValue);
            }
        }

        /// <summary>
        /// A wall counts as installed through its legacy bit, or through any delivered job whose
        /// target slot (installedSlot, or the job's own id when installedSlot is 0) is 101 + wall.
        /// For example, job 101 delivered with installedSlot 102 marks wall 1, not wall 0.
        /// </summary>
        bool CottageInstalled(int wall)
        {
            if ((legacyLintels & (1 << wall)) != 0) return true;
            foreach (LintelCasting.Job job in craftState.lintels)
                if (job.delivered && (job.installedSlot == 0 ? job.id : job.installedSlot) == 101 + wall) return true;
            return false;
        }
        /// <summary>
        /// Returns the openings the source lintel could go into: each not-yet-installed opening
        /// whose spec matches the source within 1 mm in length, width and height. The list is empty
        /// when the source has no spec.
        /// </summary>
        List<VillaWorkshop.CastDestination> CottageDestinations(int source)
        {
            List<VillaWorkshop.CastDestination> list = new List<VillaWorkshop.CastDestination>();
            LintelCasting.Spec from = LintelCasting.Definition(source);
            if (from == null) return list;
            for (int wallIndex = 0; wallIndex < 2; wallIndex++)
            {
                int destination = 101 + wallIndex;
                LintelCasting.Spec to = LintelCasting.Definition(destination);
                if (CottageInstalled(wallIndex) ||
                    Mathf.Abs(from.length - to.length) > 0.001f ||
                    Mathf.Abs(from.width - to.width) > 0.001f ||
                    Mathf.Abs(from.height - to.height) > 0.001f) continue;
                WallPlan.Cell c = WallPlan.Beam(wallIndex);
                // The hint box sits at the opening's beam row height plus 0.0375 and is sized as
                // length × height × width. It is ready when the bricks on both sides bear the
                // beam.
                list.Add(new VillaWorkshop.CastDestination {
                    id = destination, name = to.name,
                    at = new Vector3(c.x, WallPlan.BaseY + WallPlan.BeamRow(wallIndex) * WallPlan.Course + 0.0375f, c.z),
                    size = new Vector3(to.length, to.height, to.width),
                    ready = WallPlan.BeamBearingsReady(placed, wallIndex)
                });
            }
            return list;
        }
        void ClearCottageCastHints()
        {
            // Destroy only takes effect at the end of the frame, so the hints are deactivated
            // first so they vanish at once.
            if (cottageCastHints) { cottageCastHints.SetActive(false); Destroy(cottageCastHints); }
            cottageCastHints = null; cottageDestinations.Clear(); aimedCottageSlot = 0;
            if (castReady) Destroy(castReady); if (castBlocked) Destroy(castBlocked);
            castReady = castBlocked = null;
        }
        /// <summary>
        /// Rebuilds the hints for the carried lintel: fresh materials in green (ready) and orange
        /// (blocked), plus one wireframe LineRenderer per offered opening.
        /// </summary>
        void BuildCottageCastHints()
        {
            ClearCottageCastHints(); cottageDestinations.AddRange(CottageDestinations(carriedId));
            cottageCastHints = new GameObject("第一关可安装过梁的位置");
            castReady = new Material(Resources.Load<Shader>("Guide")); castReady.SetColor("_BaseColor", new Color(.35f, .85f, .5f));
            castBlocked = new Material(Resources.Load<Shader>("Guide")); castBlocked.SetColor("_BaseColor", new Color(.95f, .4f, .22f));
            foreach (VillaWorkshop.CastDestination d in cottageDestinations)
            {
                GameObject g = new GameObject(d.name); g.transform.SetParent(cottageCastHints.transform);
                LineRenderer line = g.AddComponent<LineRenderer>();
                line.widthMultiplier = 0.015f;
                Vector3 ext = d.size / 2, c = d.at;
                Vector3[] corners = {
                    c + new Vector3(-ext.x,-ext.y,-ext.z), c + new Vector3(ext.x,-ext.y,-ext.z),
                    c + new Vector3(ext.x,-ext.y,ext.z), c + new Vector3(-ext.x,-ext.y,ext.z),
                    c + new Vector3(-ext.x,ext.y,-ext.z), c + new Vector3(ext.x,ext.y,-ext.z),
                    c + new Vector3(ext.x,ext.y,ext.z), c + new Vector3(-ext.x,ext.y,ext.z) };
                // One polyline through 16 indices covers all 12 box edges, going over three of
                // them twice (1-5, 2-6, 3-7) so the line never lifts.
                int[] edges = { 0,1,2,3,0,4,5,1,5,6,2,6,7,3,7,4 };
                line.positionCount = edges.Length;
                for (int j = 0; j < edges.Length; j++) line.SetPosition(j, corners[edges[j]]);
            }
            RefreshCottageCastHints();
        }
        /// <summary>
        /// Updates readiness for bricks laid or removed since pickup, and clears it if the opening
        /// has been filled, then recolours each wireframe.
        /// </summary>
        void RefreshCottageCastHints()
        {
            for (int i = 0; i < cottageDestinations.Count; i++)
            {
                VillaWorkshop.CastDestination d = cottageDestinations[i];
                // The wall index is the destination id minus 101.
                d.ready = WallPlan.BeamBearingsReady(placed, d.id - 101) && !CottageInstalled(d.id - 101);
                cottageCastHints.transform.GetChild(i).GetComponent<LineRenderer>().sharedMaterial = d.ready ? castReady : castBlocked;
            }
        }
        /// <summary>
        /// Picks the opening whose projected centre is nearest the mouse, only within 85 pixels and
        /// in front of the camera. It returns null when none qualifies.
        /// </summary>
        VillaWorkshop.CastDestination AimCottageCast(Vector2 mouse)
        {
            VillaWorkshop.CastDestination best = null; float bestScreen = 85;
            foreach (VillaWorkshop.CastDestination d in cottageDestinations)
            {
                Vector3 screen = view.WorldToScreenPoint(d.at);
                float distance = Vector2.Distance(mouse, screen);
                if (screen.z > 0 && distance < bestScreen) { best = d; bestScreen = distance; }
            }
            return best;
        }
        void DrawCottageCastHints()
        {
            if (carriedId == 0) return;
            LintelCasting.Spec spec = LintelCasting.Definition(carriedId);
            if (spec == null)
                return;
            foreach (VillaWorkshop.CastDestination d in cottageDestinations)
            {
                Vector3 screen = view.WorldToScreenPoint(d.at + Vector3.up * .18f);
                if (screen.z <= 0) continue;
                Rect r = new Rect(screen.x - 115, Screen.height - screen.y - 42, 230, 42);
                // A label is skipped if its centre falls on the toolbar, or on the side panel when
                // tools 4, 7, 8, 9 or 10 have it open.
                if (CottageTools.Hit(r.center, cottageTool == 4 || cottageTool == 7 || cottageTool == 8 || cottageTool == 9 || cottageTool == 10)) continue;
                GUI.Box(r, GUIContent.none);
                // Metres are shown in millimetres with no decimals, so a length of 1.5 reads 1500.
                string size = string.Format("{0:F0} × {1:F0} × {2:F0} mm\n", spec.length * 1000, spec.width * 1000, spec.height * 1000);
                string state = d.ready ? "可安装 · 按住左键" : "待支承 · 先砌好洞口两侧";
                GUI.Label(r, size + state, new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 12,
                    normal = { textColor = d.ready ? new Color(.55f, 1, .65f) : new Color(1, .65f, .4f) } });
            }
        }
        /// <summary>
        /// Rebuilds the clickable yard boxes for lintels that are stripped, not delivered and not
        /// in hand. Each box is tagged with its job id, and the root is hidden while this component
        /// is disabled.
        /// </summary>
        void DrawFinishedLintels()
        {
            if (!finishedLintels) finishedLintels = new GameObject("第一关待安装过梁").transform;
            // Old boxes are deactivated before the deferred Destroy, so they neither render nor
            // take raycasts this frame.
            foreach (Transform child in finishedLintels) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
            finishedLintels.gameObject.SetActive(enabled);
            foreach (LintelCasting.Job job in craftState.lintels)
                if (job.stripped && !job.delivered && job.id != carriedId)
                {
                    LintelCasting.Spec s = LintelCasting.Definition(job.id);
                    GameObject piece = WorkshopArt.Box("点击拿起 " + s.name,
                        new Vector3(job.position.x, .012f + s.height / 2, job.position.y),
                        new Vector3(s.length, s.height, s.width), mortarMat, finishedLintels);
                    piece.transform.rotation = Quaternion.Euler(0, -job.angle, 0);
                    piece.AddComponent<FinishedLintelMarker>().id = job.id;
                }
        }
        /// <summary>
        /// Drops the carried preview without touching the job, so the lintel reappears at its old
        /// yard spot. Block keeps a still-held button from acting again.
        /// </summary>
        void CancelLintelCarry()
        {
            ClearCottageCastHints();
            carriedId = 0;
            if (carriedLintel) Destroy(carriedLintel);
            carriedLintel = null;
            lintelPress.Block();
            DrawFinishedLintels();
        }
        /// <summary>
        /// Installs only a stripped, undelivered job into opening 101 or 102, and only when
        /// CottageDestinations offers that opening as ready. The destination defaults to the job's
        /// own id. Calling it twice for 101 succeeds once and then fails, because the job is
        /// already delivered.
        /// </summary>
        bool InstallCarriedLintel(int id, int destination = 0)
        {
            if (destination == 0) destination = id;
            LintelCasting.Job job = LintelCasting.Find(craftState, id);
            int wall = destination - 101;
            if (job == null || !job.stripped || job.delivered || wall < 0 || wall > 1 ||
                !CottageDestinations(id).Exists(d => d.id == destination && d.ready)) return false;
            job.delivered = true; job.installedSlot = destination;
            if (siteDay) siteDay.RewardLintel("cottage", destination);
            return true;
        }
        /// <summary>
        /// Refuses when a lintel is already in hand or the job is not stripped or is delivered.
        /// Otherwise it cancels masonry and roof work before starting the carry.
        /// </summary>
        public bool PickCottageLintel(int id)
        {
            LintelCasting.Job job = LintelCasting.Find(craftState, id);
            if (job == null || !job.stripped || job.delivered || carriedId != 0) return false;
            CancelWork(); roof.Cancel(); ghost.SetActive(false);
            carriedId = id; carriedAngle = job.angle;
            LintelCasting.Spec s = LintelCasting.Definition(id);
            carriedLintel = WorkshopArt.Box("过梁放置预览", new Vector3(job.position.x, .012f + s.height / 2, job.position.y), new Vector3(s.length, s.height, s.width), previewMat);
            // The preview's collider is disabled at once and then destroyed, so this frame's
            // raycasts pass through it to the yard and openings.
            Collider col = carriedLintel.GetComponent<Collider>(); col.enabled = false; Destroy(col);
            lintelPress.Block(); DrawFinishedLintels(); BuildCottageCastHints();
            return true;
        }
        bool TryPickCottageLintel(Ray ray)
        {
            RaycastHit hit;
            if (!Physics.Raycast(ray, out hit, 100)) return false;
            FinishedLintelMarker marker = hit.collider.GetComponentInParent<FinishedLintelMarker>();
            // GetComponentInParent lets a hit on any child of the yard box find its marker.
            return marker && PickCottageLintel(marker.id);
        }
        /// <summary>
        /// If installation succeeds, it plays the tap, clears the carry, rebuilds guides so the
        /// lintel and bricks above update, and saves.
        /// </summary>
        bool FinishCottageLintelInstallation()
        {
            if (!InstallCarriedLintel(carriedId, aimedCottageSlot)) return false;
            sound.LintelTap(); CancelLintelCarry(); RebuildGuides(int.MaxValue); Save();
            Tell("过梁已安装，可以继续砌上方墙砖。");
            return true;
        }
        /// <summary>
        /// Returns true when lintel handling used this frame, which stops Update from running roof
        /// or masonry input. With nothing carried it returns true only when a fresh left click
        /// picked a lintel up.
        /// </summary>
        bool TickLintelCarry()
        {
            // Passes the current button state so the latch clears once the button is let go.
            lintelPress.Release(Input.GetMouseButton(0));
            if (carriedId == 0)
                return !OverUI() && !Input.GetMouseButton(1) && !Input.GetMouseButton(2) &&
                       Input.GetMouseButtonDown(0) &&
                       TryPickCottageLintel(view.ScreenPointToRay(Input.mousePosition));
            if (Input.GetKeyDown(KeyCode.Escape)) { CancelLintelCarry(); return true; }
            // Over UI, or while the camera is being dragged, the preview is hidden and progress
            // dropped, but the carry continues.
            if (OverUI() || Input.GetMouseButton(1) || Input.GetMouseButton(2))
            {
                lintelPress.Cancel(); carriedLintel.SetActive(false); return true;
            }
            if (Input.GetKeyDown(KeyCode.Q)) carriedAngle = FormworkPlan.QuarterTurn(carriedAngle);
            RefreshCottageCastHints();
            LintelCasting.Spec spec = LintelCasting.Definition(carriedId);
            VillaWorkshop.CastDestination aimed = AimCottageCast(Input.mousePosition);
            int destination = aimed == null ? 0 : aimed.id;
            // Switching to another opening, or off one, restarts the hold, so progress made on one
            // opening cannot finish another.
            if (destination != aimedCottageSlot) { lintelPress.Cancel(); aimedCottageSlot = destination; }
            Ray ray = view.ScreenPointToRay(Input.mousePosition);
            bool ready; Vector2 yard = Vector2.zero;
            bool inCastMode = aimed != null;
            if (inCastMode)
            {
                carriedLintel.transform.position = aimed.at;
                carriedLintel.transform.rotation = Quaternion.identity;
                ready = aimed.ready;
            }
            else if (new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float enter))
            {
                Vector3 point = ray.GetPoint(enter); yard = new Vector2(point.x, point.z);
                FormworkPlan.Piece preview = new FormworkPlan.Piece {
                    shape = FormworkPlan.Rect(spec.length, spec.width),
                    yardPosition = yard, yardAngle = carriedAngle };
                ready = FormworkPlan.YardBounds(preview) &&
                        !LintelCasting.Occupies(craftState, FormworkPlan.YardWorld(preview), carriedId);
                foreach (FormworkPlan.Piece item in craftState.pieces)
                    if (FormworkPlan.IsStock(item) && item.yardSet &&
                        FormworkPlan.Area(FormworkPlan.Intersect(FormworkPlan.YardWorld(preview), FormworkPlan.YardWorld(item))) > .00001f)
                        ready = false;
                carriedLintel.transform.position = new Vector3(yard.x, .012f + spec.height / 2, yard.y);
                carriedLintel.transform.rotation = Quaternion.Euler(0, -carriedAngle, 0);
            }
            else { ready = false; }
            carriedLintel.SetActive(true);
            // A green preview means the current spot is usable. The guide material means it is
            // not.
            carriedLintel.GetComponent<Renderer>().sharedMaterial = ready ? previewMat : guideMat;
            Tell(inCastMode
                ? (ready ? "对位成功，按住左键安装过梁" : "两侧支承砖尚未砌好，先放回材料场")
                : (ready ? "点击放回材料场；Q 旋转，Esc 放回原位" : "请对准对应门窗洞口，或材料场的空地"));
            if (Input.GetMouseButton(0) && ready)
            {
                // Over an opening the hold advances by 0.45 × frame time per frame. In the yard a
                // single new click is enough, once the latch is released.
                bool installPress = inCastMode
                    ? lintelPress.Advance(aimedCottageSlot, Time.deltaTime * .45f)
                    : Input.GetMouseButtonDown(0) && !lintelPress.needsRelease;
                if (installPress)
                {
                    if (inCastMode)
                    {
                        // A refused install blocks the latch so a held button does not retry it
                        // every frame.
                        if (!FinishCottageLintelInstallation()) lintelPress.Block();
                        return true;
                    }
                    // Dropping in the yard moves the job and keeps the rotation chosen with Q. The
                    // carry then ends, which redraws the box at its new spot, and progress is
                    // saved.
                    LintelCasting.Job job = LintelCasting.Find(craftState, carriedId);
                    job.position = yard;
                    job.angle = carriedAngle;
                    CancelLintelCarry();
                    RebuildGuides(int.MaxValue); Save();
                    Tell("过梁已放回材料场。");
                }
                else Tell("正在" + (inCastMode ? "安装" : "放下") + "过梁 " + (lintelPress.progress / .45f).ToString("P0"));
            }
            else lintelPress.Cancel();
            return true;
        }
        /// <summary>
        /// Clears bricks, roof, craft state, rewards, quota and legacy bits back to a new level
        /// with 500 coins. The site day is restored from null.
        /// </summary>
        void ResetCottageProgress()
        {
            if (siteDay) siteDay.Restore(null);
            placed.Clear(); roof.Restore(new HashSet<int>());
            craftState = new FormworkPlan.State { coins = 500 };
            lintelRewards = workerBricks = legacyLintels = 0;
            lintelOffer = true;
        }
        /// <summary>
        /// Checks that InstallCarriedLintel refuses 101 without bearings, accepts it once with
        /// bearings, and refuses a duplicate. The finally block restores the bricks and the job's
        /// delivered flag.
        /// </summary>
        void TestManualLintelRules()
        {
            HashSet<int> originalPlaced = new HashSet<int>(placed);
            LintelCasting.Job job = LintelCasting.Find(craftState, 101);
            bool originalDelivered = job.delivered;
            try
            {
                placed.Clear(); job.delivered = false;
                if (InstallCarriedLintel(101)) throw new System.Exception("Unsupported lintel installed");
                int bearingRow = WallPlan.BeamRow(0) - 1;
                for (int s = 0; s < WallPlan.Slots(bearingRow); s++)
                    if (WallPlan.Valid(bearingRow, s)) placed.Add(WallPlan.Key(bearingRow, s));
                if (!InstallCarriedLintel(101) || !job.delivered || InstallCarriedLintel(101))
                    throw new System.Exception("Manual installation or duplicate gate");
            }
            finally
            {
                placed.Clear(); placed.UnionWith(originalPlaced); job.delivered = originalDelivered;
            }
        }
        void RestartCottage()
        {
            // Outside scripted runs, the current save is first copied to a timestamped backup
            // beside it.
            if (!testMode && File.Exists(SavePath))
                File.Copy(SavePath, SavePath + ".restart-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + ".bak");
            StopAllCoroutines(); workerRunning = false; CancelLintelCarry(); CancelWork(); roof.Cancel();
            ResetCottageProgress();
            // If the reset cannot be saved, the scene is not reloaded, so the old save remains
            // what gets loaded.
            if (!Save()) { return; }
            if (cottageCraft) cottageCraft.ForgetCottageSession();
            UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
        }
        /// <summary>
        /// True once the job for wall 0 or 1 is stripped. It is false when the job does not exist
        /// yet.
        /// </summary>
        bool CastComplete(int wall)
        {
            return LintelCasting.Find(craftState, 101 + wall)?.stripped ?? false;
        }
        /// <summary>
        /// Switches FormworkPlan to the cottage site, hides three scene props by name, installs the
        /// lintel callback and builds the yard ground and saw bench.
        /// </summary>
        void InitializeCottageCraft()
        {
            FormworkPlan.CottageSite = true; FormworkPlan.UseVillaSite = false;
            foreach (Transform child in UnityEngine.Object.FindObjectsOfType<Transform>())
                if (child.name == "Stacked construction boards" || child.name == "Mortar bucket" || child.name == "Mortar surface")
                    child.gameObject.SetActive(false);
            // WallPlan asks this callback whether a wall's lintel is in place. Scripted runs leave
            // it null.
            WallPlan.LintelAvailable = testMode ? null : (int wall) => CottageInstalled(wall);
            Material ground = WorkshopArt.Lit("小屋制模材料场",
                new Color(.49f, .48f, .43f), .85f);
            WorkshopArt.Box("第一关小材料场", new Vector3(4.6f, -.045f, 0),
                new Vector3(4.4f, .09f, 3.6f), ground);
            CottageSawBench.Ensure(craftState);
        }
        /// <summary>
        /// Recomputes the installed-wall mask, lets the craft component refresh its delivery view
        /// and redraws the yard boxes. RebuildGuides calls it on every rebuild.
        /// </summary>
        void RefreshCottageDelivery()
        {
            int delivered = 0;
            for (int wall = 0; wall < 2; wall++)
                if (CottageInstalled(wall)) delivered |= 1 << wall;
            if (cottageCraft) cottageCraft.DeliverCottage();
            shownInstalled = delivered; CottageSawBench.Ensure(craftState); DrawFinishedLintels();
        }

        /// <summary>
        /// Update calls this every frame, and the worker and site-day paths call it after laying
        /// bricks.
        /// </summary>
        void CheckCottageOffer()
        { lintelOffer = true; }

        /// <summary>
        /// Shows the craft button with the number of lintels cast out of 2. The worker button only
        /// exists without a site day, whose work credit replaces the local quota.
        /// </summary>
        void CottageCraftUI()
        {
            GUILayout.Label("过梁制作奖励：每根获得工人代砌 200 块");
            // GUI.enabled greys out the button while the worker coroutine runs. It is set back to
            // true on both exits.
            GUI.enabled = lintelOffer && !workerRunning;
            if (GUILayout.Button("制作过梁 · " + ((CastComplete(0) ? 1 : 0) + (CastComplete(1) ? 1 : 0)) + " / 2"))
            {
                RequestedCraftTab = 3; EnterCottageCraft();
            }
            if (siteDay) { GUI.enabled = true; return; }
            GUI.enabled = workerBricks > 0;
            if (GUILayout.Button(workerRunning ? "暂停工人" : "请工人砌墙 · 剩余 " + workerBricks + " 块"))
            {
                if (workerRunning) workerRunning = false;
                else StartCoroutine(WorkerBuild());
            }
            GUI.enabled = true;
        }
        /// <summary>
        /// Gives control to FormworkWorkshop. Any tool, carry or brick work is cancelled, the yard
        /// boxes and camera are hidden, and this component is disabled. The craft component is
        /// added once and resumed on later visits.
        /// </summary>
        void EnterCottageCraft()
        {
            if (!lintelOffer) return;
            SetCottageTool(-1);
            CancelLintelCarry();
            if (finishedLintels) finishedLintels.gameObject.SetActive(false);
            CancelWork(); roof.Cancel(); ghost.SetActive(false); workerRunning = false;
            view.gameObject.SetActive(false); enabled = false;
            if (!cottageCraft) {
                cottageCraft = gameObject.AddComponent<FormworkWorkshop>();
                cottageCraft.CottageOwner = this;
            }
            else cottageCraft.ResumeCottage();
            view.gameObject.SetActive(false); enabled = false;
        }
        /// <summary>
        /// Rejects an invalid craft state with a notice. Otherwise it keeps a clone and grants 200
        /// worker bricks (and 200 site-day credit) for each wall whose lintel has just become
        /// stripped. With both stripped and no bits set, lintelRewards becomes 3 and workerBricks
        /// rises by 400, while a repeat call adds nothing.
        /// </summary>
        public bool AcceptCraft(FormworkPlan.State next)
        {
            if (!FormworkPlan.Valid(next))
            { Tell("过梁材料校验失败，保留原进度。"); return false; }
            craftState = FormworkPlan.Clone(next);
            for (int wall = 0; wall < 2; wall++)
            {
                if (CastComplete(wall) && (lintelRewards & (1 << wall)) == 0)
                { lintelRewards |= 1 << wall; workerBricks += 200;
                    if (siteDay) siteDay.state.workCredit += 200; }
            }
            // Returns whether the save succeeded, so the caller can tell that the accepted state
            // was not written.
            return Save();
        }
        /// <summary>
        /// Re-enables the camera and this component in roaming mode and reports the worker credit
        /// from the site day when present.
        /// </summary>
        public void ReturnFromCraft()
        {
            view.gameObject.SetActive(true); enabled = true; SetCottageTool(-1);
            Tell("已返回砌墙。到材料场点击成品拿起，对准洞口按住放置；工人待砌额度 " +
                  (siteDay ? siteDay.state.workCredit : workerBricks) + " 块。");
        }
        void WriteCottageSave(WallSave data)
        {
            data.siteDay = siteDay ? siteDay.Snapshot() : null;
            // Version 1 marks saves holding craft state. ReadCottageSave treats version 0 as an
            // older format.
            data.lintelCraftVersion = 1; data.lintelMaterials = FormworkPlan.Clone(craftState);
            data.lintelRewards = lintelRewards; data.workerBricks = workerBricks; data.legacyLintels = legacyLintels; data.lintelOffer = lintelOffer;
        }
        /// <summary>
        /// For version 0 it starts with fresh craft state and grants legacy bits for beams already
        /// ready in the loaded bricks. For version 1 it throws on out-of-range values, which Load
        /// catches, keeping the earlier state.
        /// </summary>
        void ReadCottageSave(WallSave data, HashSet<int> bricks)
        {
            if (data.lintelCraftVersion == 0)
            {
                craftState = new FormworkPlan.State { coins = 500 };
                lintelRewards = workerBricks = legacyLintels = 0;
                for (int wall = 0; wall < 2; wall++) if (WallPlan.BeamReady(bricks, wall)) legacyLintels |= 1 << wall;
                lintelOffer = true;
            }
            else
            {
                if (data.lintelMaterials == null || !FormworkPlan.Valid(data.lintelMaterials) ||
                    data.workerBricks < 0 || data.workerBricks > 400 || data.lintelRewards < 0 || data.lintelRewards > 3)
                    throw new System.Exception("Invalid cottage lintel save");
                craftState = FormworkPlan.Clone(data.lintelMaterials);
                lintelRewards = data.lintelRewards; workerBricks = data.workerBricks; legacyLintels = data.legacyLintels;
                lintelOffer = true;
            }
            if (siteDay) siteDay.Restore(data.siteDay);
            // Reinstalled here because Load clears the callback before validating bricks.
            WallPlan.LintelAvailable = testMode ? null : (int wall) => CottageInstalled(wall);
        }
        /// <summary>
        /// Lays at most 200 worker bricks per run, one every 0.04 s, always taking the first
        /// placeable non-automatic slot in row order. It stops when paused, when the quota is used
        /// up, when nothing is placeable, or when a purlin is ready for manual installation.
        /// </summary>
        IEnumerator WorkerBuild()
        {
            workerRunning = true; CancelWork(); roof.Cancel(); int built = 0;
            while (workerRunning && workerBricks > 0 && built < 200 && !ReadyPurlin())
            {
                int next = -1;
                // The break only leaves the slot loop. The row loop stops through its next < 0
                // condition.
                for (int r = 0; r < WallPlan.Rows && next < 0; r++)
                    for (int s = 0; s < WallPlan.Slots(r); s++)
                        if (!placed.Contains(WallPlan.Key(r, s)) && !WallPlan.Automatic(r, s) &&
                            WallPlan.CanPlace(placed, roof.Installed, r, s)) { next = WallPlan.Key(r, s); break; }
                if (next < 0) break;
                placed.Add(next); history.Push(next); Spawn(next / 100, next % 100, true); workerBricks--; built++;
                // Each brick is followed by a full rebuild, which also adds automatic bricks that
                // the new one now supports.
                RebuildGuides(int.MaxValue);
                yield return new WaitForSeconds(.04f);
            }
            workerRunning = false; Save(); Tell("工人砌好 " + built + " 块，奖励还剩 " + workerBricks + " 块。需要过梁或檩条时会暂停。");
        }
        /// <summary>
        /// Scripted check started by a launch argument. It writes PASS or FAIL to a text file
        /// beside the data folder, saves screenshots, and quits with code 1 on the first exception
        /// or 0 at the end.
        /// </summary>
        IEnumerator CottageLintelTest()
        {
            string result = Path.GetFullPath(Path.Combine(Application.dataPath, "../cottage-lintel-test.txt"));
            try
            {
                CottageLintelRules.Run();
                // Hit tests: point (200, 100) must only hit when the side panel is open, and point
                // (30, 30) must always hit.
                if (CottageTools.Hit(new Vector2(200, 100), false) || !CottageTools.Hit(new Vector2(200, 100), true) ||
                    !CottageTools.Hit(new Vector2(30, 30), false)) throw new System.Exception("Toolbar hit areas");
                OpenCottageTool(0);
                if (cottageTool != 0 || guides.Count == 0)
                    throw new System.Exception("Masonry tool guides missing");
                SetCottageTool(-1);
                if (guides.Count != 0 || ghost.activeSelf || wet >= 0)
                    throw new System.Exception("Roaming retained masonry interaction");
                OpenCottageTool(5);
                if (cottageTool != 5 || !roofMode) throw new System.Exception("Roof toolbar entry");
                OpenCottageTool(4);
                if (cottageTool != 4 || guides.Count != 0)
                    throw new System.Exception("Task tool");
                SetCottageTool(-1);
                CheckCottageOffer();
                if (!lintelOffer || placed.Count != 0) throw new System.Exception("Offer must be available with zero bricks");
                // Lays up to 800 placeable bricks in scan order as a fixture. Bricks placed
                // earlier in the loop can make later slots placeable.
                for (int row = 0; row < WallPlan.Rows && placed.Count < 800; row++)
                    for (int slot = 0; slot < WallPlan.Slots(row) && placed.Count < 800; slot++)
                        if (WallPlan.CanPlace(placed, roof.Installed, row, slot))
                        {
                            placed.Add(WallPlan.Key(row, slot)); Spawn(row, slot, false);
                            if (placed.Count == 799) { CheckCottageOffer(); if (!lintelOffer) throw new System.Exception("Offer unexpectedly locked"); }
                        }
                CheckCottageOffer();
                if (!lintelOffer || placed.Count != 800) throw new System.Exception("Offer or masonry fixture missing");
                RebuildGuides(int.MaxValue);
                SetCottageTool(0);
                if (ReadyPurlin())
                {
                    AutoCottageConstruction();
                    if (cottageTool != 5 || !roofMode)
                        throw new System.Exception("Ready timber did not switch construction stage");
                    SetCottageTool(-1);
                }
                RebuildGuides(int.MaxValue);
                CaptureTestView(Path.Combine(Application.dataPath, "../cottage-800.png")); EnterCottageCraft();
            }
            catch (System.Exception e) { File.WriteAllText(result, "FAIL " + e); Debug.LogException(e); Application.Quit(1); yield break; }
            // Waits a frame, 0.3 s and end of frame so the craft yard that EnterCottageCraft
            // opened has rendered before the screenshot.
            yield return null; yield return new WaitForSeconds(.3f); yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(Application.dataPath, "../cottage-yard.png"));
            yield return null;
            try
            {
                cottageCraft.TestCageRendering(); cottageCraft.TestPhysicalSaw();
                FormworkPlan.State complete = CottageLintelRules.Completed();
                // A completed craft state must pay both rewards (quota 400, bits 3) and must pay
                // nothing more when accepted again.
                if (!AcceptCraft(complete) || workerBricks != 400 || lintelRewards != 3)
                    throw new System.Exception("Reward not granted");
                AcceptCraft(complete); if (workerBricks != 400) throw new System.Exception("Reward repeated");
                WallSave saveData = new WallSave(); foreach (int key in placed)
                    saveData.bricks.Add(new BrickRecord(key / 100, key % 100));
                WriteCottageSave(saveData);
                // Goes through JSON and ReadCottageSave to check that quota and reward bits
                // survive a save.
                ReadCottageSave(JsonUtility.FromJson<WallSave>(JsonUtility.ToJson(saveData)), placed);
                if (workerBricks != 400) throw new System.Exception("Reward save lost");
                TestManualLintelRules();
                for (int wall = 0; wall < 2; wall++)
                {
                    bool supported = WallPlan.BeamBearingsReady(placed, wall);
                    // Manual installation must succeed exactly for the walls whose bearings are
                    // laid.
                    if (InstallCarriedLintel(101 + wall) != supported)
                        throw new System.Exception("Manual lintel support gate");
                }
                cottageCraft.TestCottageState(craftState); cottageCraft.TestLeaveCottage();
                if (!enabled || !view.gameObject.activeSelf || placed.Count != 800)
                    throw new System.Exception("Return lost masonry/camera");
                TestCottageCarryFlow();
            }
            catch (System.Exception e) { File.WriteAllText(result, "FAIL " + e); Debug.LogException(e); Application.Quit(1); yield break; }
            OpenCottageTool(0); yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(Application.dataPath, "../toolbar-masonry.png"));
            yield return null;
            OpenCottageTool(4); yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(Application.dataPath, "../toolbar-tasks.png"));
            yield return null;
            SetCottageTool(-1); yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(Application.dataPath, "../toolbar-closed.png"));
            yield return null;
            // Two worker runs, each capped at 200 bricks, should spend the quota, which the check
            // below compares with the placed count.
            yield return StartCoroutine(WorkerBuild());
            yield return StartCoroutine(WorkerBuild());
            try
            {
                if (placed.Count < 800 || placed.Count > 1200 || workerBricks != 1200 - placed.Count)
                    throw new System.Exception("Worker quota mismatch");
                int before = workerBricks; AcceptCraft(craftState);
                if (workerBricks != before) throw new System.Exception("Spent reward regenerated");
                HashSet<int> roofBefore = new HashSet<int>(roof.Installed);
                int previous;
                // Quick build is repeated until it adds nothing, and each call must stay within
                // 1000 bricks.
                do
                {
                    previous = placed.Count; QuickBuildWalls();
                    if (placed.Count - previous > 1000) throw new System.Exception("Quick wall quota exceeded");
                } while (placed.Count > previous);
                for (int r = 0; r < WallPlan.Rows; r++)
                    for (int s = 0; s < WallPlan.Slots(r); s++)
                        if (!placed.Contains(WallPlan.Key(r, s)) && WallPlan.CanPlace(placed, roof.Installed, r, s))
                            throw new System.Exception("Quick build left an available brick");
                // Once nothing is placeable, another quick build must add no brick and install no
                // roof part.
                int full = placed.Count; QuickBuildWalls();
                if (placed.Count != full || !roofBefore.SetEquals(roof.Installed))
                    throw new System.Exception("Quick build must stop at support constraints without installing roof");
                File.WriteAllText(result, "PASS: offer unlocked from start; two cottage dimensions; compact yard; real scene return; once-only 2x200 reward; save roundtrip; worker 400 quota and support gates; personal saves untouched.");
                CaptureTestView(Path.Combine(Application.dataPath, "../cottage-worker.png"));
                ResetCottageProgress();
                if (placed.Count != 0 || roof.Installed.Count != 0 || craftState.pieces.Count != 0 ||
                    craftState.lintels.Count != 0 || workerBricks != 0 || lintelRewards != 0 ||
                    !lintelOffer || craftState.coins != 500)
                    throw new System.Exception("Restart did not clear first level");
                RebuildGuides(int.MaxValue);
                // allowTest attaches a SiteDay even in scripted mode, so the overnight
                // fast-forward can be checked without sound.
                InitializeDay(true);
                siteDay.enabled = false; siteDay.state.Hire(false, false, false);
                int overnight = siteDay.FastForwardRemaining();
                if (overnight <= 0 || overnight > 1000 || siteDay.state.workerBricks != overnight ||
                    siteDay.state.playerBricks != 0 || siteDay.state.workCredit != 1000 - overnight ||
                    sound.GetComponent<AudioSource>().isPlaying)
                    throw new System.Exception("Actual cottage overnight settlement failed");
                Debug.Log("COTTAGE_OVERNIGHT_OK: " + overnight + " silent bricks");
                Debug.Log("COTTAGE_MANUAL_LINTEL_RESET_OK: manual support and duplicate gates, exhaust available bricks, reset all progress");
            }
            catch (System.Exception e) { File.WriteAllText(result, "FAIL " + e); Debug.LogException(e); Application.Quit(1); yield break; }
            Application.Quit(0);
        }

        /// <summary>
        /// Saves on quit only in normal play and only while this component has control.
        /// </summary>
        void OnApplicationQuit() { if (!testMode && enabled) Save(); }
        /// <summary>
        /// Clears the static hooks so a later scene or workshop does not see the cottage lintel
        /// callback or site flag.
        /// </summary>
        void OnDestroy() { ClearCottageCastHints(); WallPlan.LintelAvailable = null; FormworkPlan.CottageSite = false; }

        /// <summary>
        /// Switching tool cancels every interaction in progress, the lintel carry included, and
        /// turns roof mode on only for tool 5. Tool 8 is refused unless cheat tools are shown.
        /// </summary>
        void SetCottageTool(int tool)
        {
            if (tool == 8 && !GameplayTuning.Current.showCheatTools) return;
            CancelWork(); roof.Cancel(); CancelLintelCarry(); ghost.SetActive(false); target = -1;
            automaticRoofStage = false;
            cottageTool = tool; roofMode = tool == 5;
            RebuildGuides(int.MaxValue);
        }
        /// <summary>
        /// Switches masonry to the roof tool when a purlin is ready. It switches back to masonry
        /// once no purlin is ready, walls are unfinished and bricks are available, but only if the
        /// roof switch was its own. It does nothing during roof work, brick work or a carry.
        /// </summary>
        void AutoCottageConstruction()
        {
            if (roof == null || roof.Working || wet >= 0 || carriedId > 0) return;
            if (cottageTool == 0 && ReadyPurlin())
            {
                SetCottageTool(5); automaticRoofStage = true;
                Tell("木梁支承已就绪，安装亮色木梁后继续砌墙。");
                return;
            }
            if (automaticRoofStage && cottageTool == 5 && !ReadyPurlin() &&
                placed.Count < WallPlan.Total && availableBricks.Count > 0)
            {
                SetCottageTool(0); automaticRoofStage = false;
                Tell("当前木梁已安装，可以继续砌墙。");
            }
        }
        void DrawMasonryStatus()
        {
            GUI.Box(CottageTools.Status, "");
            // The bullet marks the current phase.
            string line = phase == Phase.Mortar ? "● 铺砂浆 / 放砖 / 压平" :
                          phase == Phase.Place ? "铺砂浆 / ● 放砖 / 压平" :
                          "铺砂浆 / 放砖 / ● 压平";
            GUI.Label(new Rect(CottageTools.Status.x + 10, 33, 210, 24), line);
        }
        void DrawConstructionSettings()
        {
            GUILayout.Label("砖与光  /  建造小屋", new GUIStyle(GUI.skin.label) { fontSize = 23, fontStyle = FontStyle.Bold });
            GUILayout.Label("单层小屋 · 山墙承檩 · 自由砌筑");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("进入施工")) { SetCottageTool(0); GUIUtility.ExitGUI(); }
            if (GUILayout.Button("进入屋顶施工"))
            {
                SetCottageTool(5);
                GUIUtility.ExitGUI();
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(10);
            GUILayout.Label(string.Format("已完成 {0} / {1} 块 · 自由选择墙面", placed.Count, WallPlan.Total));
            GUILayout.Label(roof.StageProgress);
            if (roofMode)
            {
                GUILayout.Label(roof.Status);
                GUILayout.Label("亮绿：可安装 · 灰色：缺少支承");
                return;
            }
            GUILayout.Label(phase == Phase.Mortar ? "● 铺砂浆  →  放砖  →  找平" :
                            phase == Phase.Place ? "铺砂浆  →  ● 放砖  →  找平" : "铺砂浆  →  放砖  →  ● 找平");
            // Press shows compaction percent, mortar shows coverage as a percent, and otherwise a
            // ready purlin or the automatic note is shown.
            GUILayout.Label(phase == Phase.Press ? string.Format("压实进度 {0:P0}", pressProgress) :
                            phase == Phase.Mortar && wet >= 0 ? string.Format("砂浆覆盖 {0:P0}", spreadMax - spreadMin) :
                            ReadyPurlin() ? "檩条承托已就绪 · 点击木屋顶安装" :
                            "自动衔接 · 小碎砖自动补齐");
        }
        /// <summary>
        /// Tools 0, 4, 5, 7, 8, 9 and 10 stay in this scene. Any other tool opens the craft
        /// workshop on the tab mapped below.
        /// </summary>
        public void OpenCottageTool(int tool)
        {
            if (tool == 0 || tool == 4 || tool == 5 || tool == 7 || tool == 8 || tool == 9 || tool == 10)
            { SetCottageTool(tool); return; }
            RequestedCraftTab = tool == 2 ? 1 : tool == 1 ? 3 : 2;
            EnterCottageCraft();
        }
        void DrawCottageToolbar()
        {
            int selected = CottageTools.Draw(cottageTool);
            if (selected < 0) return;
            // Clicking the active tool closes it and returns to roaming.
            if (selected == cottageTool) SetCottageTool(-1);
            else OpenCottageTool(selected);
            GUIUtility.ExitGUI();
        }
        void DrawCottageTasks()
        {
            GUI.Box(CottageTools.Panel, "");
            if (GUI.Button(CottageTools.Close, "×")) { SetCottageTool(-1); GUIUtility.ExitGUI(); }
            GUILayout.BeginArea(new Rect(CottageTools.Panel.x + 16, 58, 308, Screen.height - 174));
            cottageToolScroll = GUILayout.BeginScrollView(cottageToolScroll);
            GUILayout.Label("第一关进度", new GUIStyle(GUI.skin.label) { fontSize = 23, fontStyle = FontStyle.Bold });
            GUILayout.Label("砌墙进度：" + placed.Count + " / " + WallPlan.Total);
            GUILayout.Label("制作两根门窗过梁，每根奖励工人代砌 200 块");
            for (int w = 0; w < 2; w++)
            {
                LintelCasting.Job job = LintelCasting.Find(craftState, 101 + w);
                // Each opening shows installed; otherwise the job's status: not cast yet,
                // delivered to the other opening, cast and waiting, or in progress.
                GUILayout.Label((w == 0 ? "门过梁" : "窗过梁") + "：" + (CottageInstalled(w) ? "已安装" :
                    job == null ? "未制作" : job.delivered ? "成品已用于另一洞口" :
                    job.stripped ? "已制作，待手动安装" : "制作中"));
            }
            CottageCraftUI();
            GUILayout.Label(roof.StageProgress);
            GUILayout.Space(12);
            DrawConstructionSettings();
            if (GUILayout.Button("保存并返回关卡菜单"))
            {
                // Returns to the menu only after a successful save.
                if (Save()) GameMenu.ReturnToMenu();
                GUIUtility.ExitGUI();
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }
        internal int TestMenuDay
        { get { return siteDay.state.day; } }
        /// <summary>
        /// Allowed only during the campaign menu check. It sets the site day and saves, throwing if
        /// the save fails.
        /// </summary>
        internal void TestMenuSave(int day)
        {
            if (!CampaignProgress.MenuTest) throw new System.InvalidOperationException();
            siteDay.state.day = day;
            if (!Save()) throw new System.Exception("Cottage save failed");
        }
        /// <summary>
        /// Checks that CampaignComplete is false when empty, true with all walls, roof parts and
        /// both lintel bits, and false when one lintel bit, the last roof part or brick (0, 0) is
        /// missing. The finally block restores the walls, roof and legacy bits.
        /// </summary>
        internal void TestCampaignPredicates()
        {
            if (!CampaignProgress.MenuTest) throw new System.InvalidOperationException();
            HashSet<int> wallsBefore = new HashSet<int>(placed);
            HashSet<int> roofBefore = new HashSet<int>(roof.Installed);
            int lintelsBefore = legacyLintels;
            try
            {
                if (CampaignComplete()) throw new System.Exception("Empty cottage completed");
                for (int row = 0; row < WallPlan.Rows; row++)
                    for (int slot = 0; slot < WallPlan.Slots(row); slot++)
                        placed.Add(WallPlan.Key(row, slot));
                foreach (RoofPlan.Part part in RoofPlan.Parts)
                    if (RoofPlan.Enabled(part.id)) roof.Installed.Add(part.id);
                legacyLintels = 3;
                if (!CampaignComplete()) throw new System.Exception("Completed cottage not detected");
                legacyLintels = 1;
                if (CampaignComplete()) throw new System.Exception("Missing lintel accepted");
                legacyLintels = 3;
                roof.Installed.Remove(RoofPlan.Parts[RoofPlan.Parts.Count - 1].id);
                if (CampaignComplete()) throw new System.Exception("Missing roof finish accepted");
                foreach (RoofPlan.Part part in RoofPlan.Parts)
                    if (RoofPlan.Enabled(part.id)) roof.Installed.Add(part.id);
                placed.Remove(WallPlan.Key(0, 0));
                if (CampaignComplete()) throw new System.Exception("Missing wall accepted");
            }
            finally
            {
                placed.Clear(); placed.UnionWith(wallsBefore);
                roof.Installed.Clear(); roof.Installed.UnionWith(roofBefore);
                legacyLintels = lintelsBefore;
            }
        }

        /// <summary>
        /// Reports finished processes to SiteDay: each enabled roof part counts toward group "0"
        /// (kind below 2) or "2" (otherwise) with value 200, plus the cottage lintels. Pay then
        /// settles them into the site-day state.
        /// </summary>
        void AwardProcesses()
        {
            if (!siteDay || roof == null) return;
            ProcessRewards rewards = new ProcessRewards();
            foreach (RoofPlan.Part part in RoofPlan.Parts)
                if (RoofPlan.Enabled(part.id))
                rewards.Add("cottage:roof:" + (part.kind < 2 ? "0" : "2"),
                    roof.Installed.Contains(part.id), 200, part.kind < 2 ? "屋顶木构安装" : "屋面铺瓦及收口");
            rewards.Lintels(craftState, "cottage");
            rewards.Pay(siteDay.state, siteDay.NotifyReward);
        }

        /// <summary>
        /// Attaches SiteDay and connects it to this level: worker candidates, brick and tile
        /// placement, saving, cancelling and the lintel wait check. Scripted runs skip it unless
        /// allowTest is set.
        /// </summary>
        void InitializeDay(bool allowTest = false)
        {
            if (testMode && !allowTest) return;
            siteDay = SiteDay.Attach(gameObject);
            siteDay.candidates = () => WorkerCandidates(false);
            siteDay.scaffoldCandidates = () => WorkerCandidates(true);
            siteDay.place = PlaceWorkerBrick; siteDay.checkProcessRewards = AwardProcesses;
            // Scaffolding for this level always stands at height -0.025.
            siteDay.scaffoldGround = item => -.025f;
            siteDay.tileCandidates = () => roof.WorkerTiles();
            siteDay.placeTile = id => roof.PlaceWorkerTile(id, siteDay.FastForwarding);
            // Rebuilds visuals after a batch only in normal speed. Fast-forward batches skip it.
            siteDay.batch = delegate(bool fast) { if (!fast) { RebuildGuides(int.MaxValue); CheckCottageOffer(); } };
            siteDay.save = delegate { Save(); };
            siteDay.cancelWork = delegate { CancelWork(); roof.Cancel(); CancelLintelCarry(); };
            // Workers are held up when a wall's bearings are ready but its beam is not, meaning a
            // lintel must be installed first.
            siteDay.lintelBlocked = delegate {
                for (int w = 0; w < 2; w++) if (WallPlan.BeamBearingsReady(placed, w) && !WallPlan.BeamReady(placed, w)) return true;
                return false; };
        }
        /// <summary>
        /// With all set, every non-automatic slot is returned (used for scaffold layout). Otherwise
        /// only slots that are free, placeable and not under player work are returned.
        /// </summary>
        List<WorkerBrick> WorkerCandidates(bool all = false)
        {
            List<WorkerBrick> bricks = new List<WorkerBrick>();
            for (int row = 0; row < WallPlan.Rows; row++)
                for (int slot = 0; slot < WallPlan.Slots(row); slot++)
                {
                    int id = WallPlan.Key(row, slot);
                    if (WallPlan.Automatic(row, slot)) continue;
                    if (all || (id != wet && !placed.Contains(id) && WallPlan.CanPlace(placed, roof.Installed, row, slot)))
                        bricks.Add(new WorkerBrick { id = id, row = row, wall = WallPlan.Get(row, slot).wall,
                            position = Centre(row, slot), floor = 0 });
                }
            return bricks;
        }
        /// <summary>
        /// One bottom-to-top pass adding supported automatic bricks. Fast-forward uses it instead
        /// of a full RebuildGuides.
        /// </summary>
        void FillWorkerAutomaticBricks()
        {
            for (int row = 0; row < WallPlan.Rows; row++)
                for (int slot = 0; slot < WallPlan.Slots(row); slot++)
                    if (!placed.Contains(WallPlan.Key(row, slot)) && WallPlan.Automatic(row, slot) &&
                        WallPlan.CanPlace(placed, roof.Installed, row, slot))
                    {
                        placed.Add(WallPlan.Key(row, slot)); Spawn(row, slot, false);
                    }
        }
        bool PlaceWorkerBrick(int id)
        {
            int row = id / 100, slot = id % 100;
            // Refuses the brick the player is working on, a duplicate, or an unsupported slot, so
            // SiteDay can skip it.
            if (id == wet || placed.Contains(id) || !WallPlan.CanPlace(placed, roof.Installed, row, slot)) return false;
            // The settle animation only plays when not fast-forwarding.
            placed.Add(id); history.Push(id); Spawn(row, slot, !siteDay.FastForwarding);
            if (siteDay.FastForwarding) FillWorkerAutomaticBricks();
            else { RebuildGuides(int.MaxValue); CheckCottageOffer(); }
            sound.Play(false, false);
            return true;
        }
        /// <summary>
        /// The structure counter adds bricks and roof parts. A coins value of 0 or more replaces
        /// the craft coins, for example from the craft workshop.
        /// </summary>
        public void DrawSiteStatus(int coins = -1)
        {
            SiteStatusHUD.Draw(siteDay ? siteDay.state.day : 1,
                "主体结构\n" + (placed.Count + roof.Installed.Count) + "/" + (WallPlan.Total + RoofPlan.ActiveCount),
                coins >= 0 ? coins : craftState.coins,
                siteDay ? siteDay.state.experience : 0);
        }

        void DrawCottageUtility(int tool)
        {
            GUI.Box(CottageTools.Panel, "");
            if (GUI.Button(CottageTools.Close, "×")) { SetCottageTool(-1); GUIUtility.ExitGUI(); }
            GUILayout.BeginArea(new Rect(CottageTools.Panel.x + 16, 58, 308, CottageTools.Panel.height - 65));
            GUILayout.Label("系统", new GUIStyle(GUI.skin.label) { fontSize = 23 });
            GUILayout.Space(8);
            GUILayout.Label("查看模式", new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold });
            if (GUILayout.Button(showGuides ? "轮廓 G：开" : "轮廓 G：关")) { showGuides = !showGuides; RebuildGuides(int.MaxValue); }
            GUILayout.Space(10);
            GUILayout.Label("存档", new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold });
            if (GUILayout.Button("保存")) Save();
            if (GUILayout.Button("返回主菜单")) { if (Save()) GameMenu.ReturnToMenu(); GUIUtility.ExitGUI(); }
            GUILayout.EndArea();
        }
        string StepHint
        {
            get
            {
                if (instantBricks) return "瞬间砌砖已开启：单击亮色砖位立即完成";
                if (phase == Phase.Mortar) return "按住左键，沿砖位左右拖动铺满砂浆";
                return phase == Phase.Place ? "砂浆已铺好，单击放砖" : "按住砖块压实找平，松开可暂停";
            }
        }
        string SavePath
        { get { return CampaignProgress.SavePath("cottage"); } }
        /// <summary>
        /// Uses the cottage save if it exists. Otherwise it falls back through house-v5, v4 and v3
        /// to the house-v2 path, which is returned even if it is missing.
        /// </summary>
        string ReadPath
        {
            get
            {
                if (File.Exists(SavePath)) return SavePath;
                return File.Exists(Path.Combine(CampaignProgress.Root, "house-v5.json"))
                    ? Path.Combine(CampaignProgress.Root, "house-v5.json")
                    : File.Exists(Path.Combine(CampaignProgress.Root, "house-v4.json"))
                        ? Path.Combine(CampaignProgress.Root, "house-v4.json")
                        : File.Exists(Path.Combine(CampaignProgress.Root, "house-v3.json"))
                            ? Path.Combine(CampaignProgress.Root, "house-v3.json")
                            : Path.Combine(CampaignProgress.Root, "house-v2.json");
            }
        }

        /// <summary>
        /// Brick centre height is BaseY + row × Course + 0.0375. Row 0 sits 0.0375 above BaseY, and
        /// each row after that adds one Course.
        /// </summary>
        Vector3 Centre(int r, int s)
        { return new Vector3(WallPlan.Get(r, s).x, WallPlan.BaseY + r * WallPlan.Course + .0375f, WallPlan.Get(r, s).z); }
        Quaternion Rotation(int r, int s)
        { return Quaternion.Euler(0, WallPlan.Get(r, s).Turn ? 90 : 0, 0); }
        /// <summary>
        /// The joint is subtracted from width and height so neighbouring bricks leave a mortar gap.
        /// Depth is the full wall depth.
        /// </summary>
        Vector3 Size(int r, int s)
        { return new Vector3(WallPlan.CellWidth(r, s) - WallPlan.Joint, WallPlan.Course - WallPlan.Joint, WallPlan.Depth); }
        /// <summary>
        /// Base rows share meshes by width. Gable rows get a mesh per key from GableBrick with the
        /// brick's centre x and y.
        /// </summary>
        Mesh BrickMesh(int r, int s)
        {
            if (r < WallPlan.BaseRows)
            {
                int key = Mathf.RoundToInt(Size(r, s).x * 1000000);
                Mesh mesh;
                if (!cutBricks.TryGetValue(key, out mesh))
                {
                    mesh = WorkshopArt.SoftBrick(Size(r, s));
                    cutBricks[key] = mesh;
                }
                return mesh;
            }
            int code = WallPlan.Key(r, s);
            Mesh result;
            if (!gableMeshes.TryGetValue(code, out result))
            {
                Vector3 centre = Centre(r, s);
                result = WorkshopArt.GableBrick(Size(r, s), centre.x, centre.y);
                gableMeshes.Add(code, result);
            }
            return result;
        }

        void ShapeBrick(GameObject brick, int r, int s)
        {
            Mesh mesh = BrickMesh(r, s);
            brick.GetComponent<MeshFilter>().sharedMesh = mesh;
            BoxCollider oldCollider = brick.GetComponent<BoxCollider>();
            if (r < WallPlan.BaseRows)
            {
                // Base rows keep their box collider, resized to the brick.
                oldCollider.size = Size(r, s);
                return;
            }
            // Gable rows swap the box for a mesh collider. The box is disabled first because
            // Destroy is deferred, and an empty mesh gets no collider.
            oldCollider.enabled = false;
            Destroy(oldCollider);
            if (mesh.vertexCount > 0) brick.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        void Start()
        {
            // Hand-offs come in order: menu, pavilion, formwork, villa. Each adds its own
            // component and disables this one.
            if (GameMenu.TryOpen(gameObject)) { enabled = false; return; }
            if (PavilionWorkshop.ShouldStart()) { gameObject.AddComponent<PavilionWorkshop>(); enabled = false; return; }
            // Static flags are reset before the formwork and villa checks so cottage settings from
            // an earlier scene do not carry over.
            WallPlan.LintelAvailable = null;
            FormworkPlan.CottageSite = false; FormworkPlan.VillaLiveSite = false;
            if (FormworkWorkshop.ShouldStart()) { gameObject.AddComponent<FormworkWorkshop>(); enabled = false; return; }
            // Villa is chosen by selection or by launch arguments, unless the menu explicitly
            // chose the cottage.
            if (!GameMenu.CottageChosen && (VillaWorkshop.Selected ||
                        System.Array.IndexOf(RuntimeLaunch.Arguments, "--villa-live-test") >= 0 ||
                        System.Array.IndexOf(RuntimeLaunch.Arguments, "--villa") >= 0 ||
                        System.Array.IndexOf(RuntimeLaunch.Arguments, "--villa-test") >= 0))
            { gameObject.AddComponent<VillaWorkshop>(); enabled = false; return; }
            bool expectedLoad = System.Array.IndexOf(RuntimeLaunch.Arguments, "--load-test") >= 0;
            // Any scripted-run argument turns on testMode, which blocks Update input, saving and
            // the completion check.
            testMode = System.Array.IndexOf(RuntimeLaunch.Arguments, "--cottage-lintel-test") >= 0 ||
                       System.Array.IndexOf(RuntimeLaunch.Arguments, "--fast-wall-test") >= 0 ||
                       expectedLoad || System.Array.IndexOf(RuntimeLaunch.Arguments, "--smoke-test") >= 0 ||
                       System.Array.IndexOf(RuntimeLaunch.Arguments, "--roof-test") >= 0;
            if (testMode) UnityEngine.Application.runInBackground = true;
            UnityEngine.Application.targetFrameRate = 60;
            WorkshopArt.Environment();
            clay = new Material[6];
            for (int i = 0; i < clay.Length; i++) clay[i] = WorkshopArt.Brick(i);
            mortarMat = WorkshopArt.Lit("Lime mortar", new Color(.64f, .62f, .56f), .85f);
            guideMat = WorkshopArt.Lit("Guide outline", new Color(.65f, .73f, .65f), .85f);
            previewMat = WorkshopArt.Lit("Placement guide", new Color(.41f, .69f, .50f), .85f);
            ghost = WorkshopArt.Box("Brick preview", Vector3.zero, Vector3.one, previewMat);
            ghost.SetActive(false); Destroy(ghost.GetComponent<Collider>());
            mortarPreview = WorkshopArt.Box("Fresh mortar", Vector3.zero, Vector3.one, mortarMat);
            Destroy(mortarPreview.GetComponent<Collider>()); mortarPreview.SetActive(false);
            GameObject cameraObject = new GameObject("Workshop camera");
            view = cameraObject.AddComponent<Camera>(); cameraObject.AddComponent<AudioListener>();
            view.gameObject.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>().renderPostProcessing = true;
            view.fieldOfView = 48; view.nearClipPlane = .03f; view.farClipPlane = 120;
            view.clearFlags = CameraClearFlags.Skybox;
            sound = gameObject.AddComponent<WorkshopSound>();
            // Each roof part the player installs is pushed as id + 10000, which Undo separates
            // from brick keys.
            roof = new RoofWorkshop(placed, view, sound, Tell, id => {
                history.Push(id + 10000); RebuildGuides(int.MaxValue); });
            font = Font.CreateDynamicFontFromOSFont(new string[] { "Microsoft YaHei", "Arial" }, 16);
            // A decorative 5 by 4 stack of spare bricks.
            for (int row = 0; row < 5; row++)
                for (int slot = 0; slot < 4; slot++)
                    WorkshopArt.Box("Spare bricks", new Vector3(-2.9f + slot * .13f, .04f + row * .075f, -1.9f),
                        new Vector3(.115f, .065f, .24f), clay[(row + slot) % 6]);
            InitializeCottageCraft();
            InitializeDay(false);
            BuildHouseOutline(); RebuildGuides(int.MaxValue);
            PositionCamera();
            if (System.Array.IndexOf(RuntimeLaunch.Arguments, "--fast-wall-test") >= 0) StartCoroutine(FastWallTest());
            Debug.Log("SAVE_LOCATION: " + SavePath);
            // A fresh start from the menu writes the empty level at once. Otherwise an existing
            // save, or an older house file, is loaded.
            if (!testMode)
            {
                if (GameMenu.TakeFreshStart("cottage")) Save();
                else if (File.Exists(ReadPath)) Load();
            }
            if (System.Array.IndexOf(RuntimeLaunch.Arguments, "--cottage-lintel-test") >= 0)
                StartCoroutine(CottageLintelTest());
            if (expectedLoad) StartCoroutine(LoadTest());
            if (System.Array.IndexOf(RuntimeLaunch.Arguments, "--smoke-test") >= 0) StartCoroutine(SmokeTest());
            if (System.Array.IndexOf(RuntimeLaunch.Arguments, "--roof-test") >= 0) StartCoroutine(RoofTest());
        }

        /// <summary>
        /// Orbits at distance behind lookAt, turned by pitch then yaw, and faces lookAt.
        /// </summary>
        void PositionCamera()
        {
            view.transform.position = lookAt + Quaternion.Euler(pitch, yaw, 0) * new Vector3(0, 0, -distance);
            view.transform.LookAt(lookAt);
        }

        bool OverUI()
        {
            // Mouse y is flipped into GUI coordinates, where y grows downward.
            Vector2 p = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (cottageTool == 5 && new Rect(CottageTools.Status.x, 16, 300, 100).Contains(p)) return true;
            if (SiteStatusHUD.Hit(p) ||
                CottageTools.Hit(p, cottageTool == 4 || cottageTool == 7 || cottageTool == 8 || cottageTool == 9 || cottageTool == 10) ||
                ((cottageTool == 0 || cottageTool == 5) && CottageTools.Status.Contains(p))) return true;
            // The notice bar along the bottom 94 pixels also counts as UI.
            return new Rect(16, Screen.height - 94, Screen.width - 32, 78).Contains(p);
        }

        void Update()
        {
            // Nothing runs during a site-day transition, while the camera is missing, or in
            // scripted runs.
            if (SiteDay.Transitioning) return;
            if (view == null || testMode) return;
            CheckCottageOffer();
            // Automatic tool switching waits until the left button is up so it never cuts into a
            // press.
            if (!Input.GetMouseButton(0)) AutoCottageConstruction();
            if (Input.GetMouseButton(1) || Input.GetMouseButton(2))
            {
                float x = Input.GetAxisRaw("Mouse X"), y = Input.GetAxisRaw("Mouse Y");
                // Shift-drag pans by screen axes scaled with distance. A plain drag orbits, with
                // pitch kept between 5 and 80 degrees.
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    lookAt += (-view.transform.right * x - view.transform.up * y) * distance * .015f;
                else { yaw += x * 3; pitch = Mathf.Clamp(pitch - y * 3, 5, 80); }
            }
            // Each scroll unit zooms 0.3 m, kept between 1.2 and 12.
            if (!OverUI()) distance = Mathf.Clamp(distance - Input.mouseScrollDelta.y * .3f, 1.2f, 12f);
            if (Input.GetKeyDown(KeyCode.Home)) { lookAt = new Vector3(0, 1.05f, 0); yaw = 28; pitch = 35; distance = 8.5f; }
            PositionCamera();
            if (Input.GetKeyDown(KeyCode.G)) { showGuides = !showGuides; RebuildGuides(int.MaxValue); }
            if (Input.GetKeyDown(KeyCode.M)) sound.Toggle();
            if (Input.GetKeyDown(KeyCode.Z) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) Undo();
            if (Input.GetKeyDown(KeyCode.F5)) Save();
            if (Input.GetKeyDown(KeyCode.F9))
            {
                Debug.Log("F9_LOAD_REQUEST");
                Load();
            }
            if (Input.GetKeyDown(KeyCode.Escape)) { SetCottageTool(-1); }
            // Clicking a casting target in the scene whose job is not stripped or delivered, and
            // is either closed or already has a pour, opens the craft workshop on that job.
            if (Input.GetMouseButtonDown(0) && !OverUI() && !Input.GetMouseButton(1) && !Input.GetMouseButton(2) && carriedId == 0 && cottageCraft && Physics.Raycast(view.ScreenPointToRay(Input.mousePosition), out RaycastHit finishedHit, 100)) {
                LintelTarget castTarget = finishedHit.collider.GetComponentInParent<LintelTarget>();
                LintelCasting.Job job = castTarget ? LintelCasting.Find(craftState, castTarget.job) : null;
                if (job != null && !job.stripped && !job.delivered &&
                    (LintelCasting.Closed(craftState, job) || job.pour > 0))
                {
                    int jobId = job.id;
                    RequestedCraftTab = 3; EnterCottageCraft(); cottageCraft.OpenLintelWork(jobId); return;
                }
            }
            // While a lintel is carried, or was just picked up, no roof or masonry input runs.
            if (TickLintelCarry()) return;
            if (cottageTool != 0 && cottageTool != 5) { target = -1; ghost.SetActive(false); return; }
            if (roofMode)
            {
                ghost.SetActive(false);
                roof.Tick(!OverUI() && !Input.GetMouseButton(1) && !Input.GetMouseButton(2), showGuides, instantBricks);
                if (Input.GetKeyDown(KeyCode.Delete) && !OverUI()) RemoveAtPointer();
                return;
            }
            target = -1;
            // A new target is chosen only when no brick is in progress. It is the available brick
            // whose screen centre is within 36 pixels of the mouse and closest.
            if (wet < 0 && !OverUI() && !Input.GetMouseButton(1) && !Input.GetMouseButton(2))
            {
                float best = 36;
                foreach (int id in availableBricks)
                {
                    int r = id / 100, s = id % 100;
                    Vector3 centre = Centre(r, s);
                    Vector3 sc = view.WorldToScreenPoint(centre); float d = Vector2.Distance(sc, Input.mousePosition);
                    // Ignore bricks currently hidden behind an already-present brick.
                    Vector3 toBrick = centre - view.transform.position;
                    RaycastHit coveringHit;
                    // The ray stops 0.02 short of the centre and only hits on placed bricks
                    // (BrickMarker) count as hiding.
                    bool occluded = Physics.Raycast(view.transform.position, toBrick.normalized,
                        out coveringHit, toBrick.magnitude - .02f) && coveringHit.collider.GetComponent<BrickMarker>();
                    if (!occluded && sc.z > 0 && d < best) { best = d; target = s; row = r; }
                }
            }
            UpdateWork();
            if (Input.GetKeyDown(KeyCode.Delete) && !OverUI()) RemoveAtPointer();
        }
        /// <summary>
        /// Actions on the current brick need the pointer within 90 pixels of its centre, with the
        /// brick in front of the camera.
        /// </summary>
        bool PointerOnWork(int slot)
        {
            Vector3 sc = view.WorldToScreenPoint(Centre(row, slot));
            return sc.z > 0 && Vector2.Distance(sc, Input.mousePosition) < 90;
        }
        bool MortarPosition(out float x)
        {
            // The mortar bed plane lies 0.034 below the brick centre.
            x = 0; Plane plane = new Plane(Vector3.up, Centre(row, wet % 100) - Vector3.up * .034f);
            Ray ray = view.ScreenPointToRay(Input.mousePosition);
            if (!plane.Raycast(ray, out float enter)) return false;
            int slot = wet % 100;
            Vector3 local = Quaternion.Inverse(Rotation(row, slot)) * (ray.GetPoint(enter) - Centre(row, slot));
            // Hits more than 0.14 across the wall, or past either end by more than 0.08, are
            // outside the bed.
            if (Mathf.Abs(local.z) > .14f || Mathf.Abs(local.x) > Size(row, slot).x / 2 + .08f) return false;
            // Gives the position along the brick from 0 to 1. With Size.x 0.24 and local x 0.06,
            // this is 0.06 / 0.24 + 0.5 = 0.75.
            x = Mathf.Clamp01(local.x / Size(row, slot).x + .5f); return true;
        }
        void UpdateWork()
        {
            // Once the site day refuses more player bricks, unfinished work is cancelled and only
            // the notice remains.
            if (siteDay && !siteDay.CanPlayer())
            {
                ghost.SetActive(false);
                if (wet >= 0) CancelWork();
                Tell(string.Format("今天已砌满{0}块，请到任务中选择明天再来。", SiteDayState.DailyLimit));
                return;
            }
            bool bricklayer = !OverUI() && !Input.GetMouseButton(1) && !Input.GetMouseButton(2) && row < WallPlan.Rows;
            // The ghost is hidden during Press, where the pending brick itself is shown.
            ghost.SetActive(bricklayer && phase != Phase.Press && (wet >= 0 || target >= 0));
            int slot = wet >= 0 ? wet % 100 : target;
            if (ghost.activeSelf)
            {
                // In Place phase the ghost floats 0.07 above the slot with the brick mesh.
                // Otherwise it is a thin mortar slab 0.032 below.
                ghost.transform.position = Centre(row, slot) + (phase == Phase.Place ? Vector3.up * .07f : -Vector3.up * .032f);
                ghost.transform.rotation = Rotation(row, slot);
                ghost.transform.localScale = phase == Phase.Place ? Size(row, slot) : new Vector3(Size(row, slot).x, .003f, .115f);
                if (phase == Phase.Place)
                {
                    ghost.GetComponent<MeshFilter>().sharedMesh = BrickMesh(row, slot);
                    ghost.transform.localScale = Vector3.one;
                }
                else ghost.GetComponent<MeshFilter>().sharedMesh = mortarPreview.GetComponent<MeshFilter>().sharedMesh;
            }
            // Instant mode shows the ghost at the final spot and lays the brick on a single click.
            if (instantBricks)
            {
                if (ghost.activeSelf)
                {
                    ghost.transform.position = Centre(row, slot);
                    ghost.GetComponent<MeshFilter>().sharedMesh = BrickMesh(row, slot);
                    ghost.transform.localScale = Vector3.one;
                }
                if (bricklayer && slot >= 0 && Input.GetMouseButtonDown(0)) InstantBrick(row, slot);
                return;
            }
            // Releasing the button or leaving the work area stops spreading, but coverage is kept.
            if (!Input.GetMouseButton(0) || !bricklayer) spreading = false;
            if (!bricklayer) return;
            if (phase == Phase.Mortar)
            {
                if (Input.GetMouseButtonDown(0) && slot >= 0)
                {
                    // A left release must not reset the row or replace this brick; only a real press starts work.
                    bool fresh = wet < 0;
                    if (fresh) wet = WallPlan.Key(row, slot);
                    // A press off the bed on a new brick clears wet again. On a brick already
                    // under mortar it only resumes spreading.
                    if (MortarPosition(out float start))
                        { if (fresh) { spreadMin = start; spreadMax = start; } spreading = true; }
                    else if (fresh) wet = -1;
                }
                if (spreading && MortarPosition(out float x))
                {
                    Spread(x);
                    // Real mortar sound should track motion, not idle dwell at the same ends.
                    scrapeClock -= Time.deltaTime;
                    if (scrapeClock <= 0) { sound.Play(true, false); scrapeClock = .22f; }
                }
            }
            else if (phase == Phase.Place && Input.GetMouseButtonDown(0) && PointerOnWork(slot)) PlaceLoose();
            else if (phase == Phase.Press && Input.GetMouseButton(0) && !Input.GetMouseButtonDown(0) && PointerOnWork(slot))
                Press(Time.deltaTime);
        }
        /// <summary>
        /// Each sample covers 0.2875 of the length on either side of x. Spread(0) gives 0 to 0.2875
        /// and Spread(1) extends this to 0 to 1, for coverage 1. At 0.95 or more it moves to Place.
        /// </summary>
        void Spread(float x)
        {
            spreadMin = Mathf.Min(spreadMin, Mathf.Clamp01(x - .2875f));
            spreadMax = Mathf.Max(spreadMax, Mathf.Clamp01(x + .2875f));
            float coverage = spreadMax - spreadMin;
            int slot = wet % 100; Vector3 s = Size(row, slot);
            mortarPreview.SetActive(true); mortarPreview.transform.rotation = Rotation(row, slot);
            mortarPreview.transform.position = Centre(row, slot) + Rotation(row, slot) *
                new Vector3(((spreadMin + spreadMax) / 2 - .5f) * s.x, -.034f, 0);
            // The preview slab is as long as the covered part, but never below 3% of the brick
            // length.
            mortarPreview.transform.localScale = new Vector3(s.x * Mathf.Max(.03f, coverage), .012f, .127f);
            if (coverage >= .95f) { phase = Phase.Place; spreading = false; Tell("砂浆铺好了。松开鼠标，再单击放砖。"); }
        }
        void PlaceLoose()
        {
            int slot = wet % 100;
            // The loose brick starts 0.022 above its bed, and Press sinks it.
            pending = WorkshopArt.Box("Unsettled brick", Centre(row, slot) + Vector3.up * .022f, Vector3.one,
                clay[WorkshopArt.Variant(WallPlan.Key(row, slot), 6)]);
            ShapeBrick(pending, row, slot);
            pending.transform.rotation = Rotation(row, slot); phase = Phase.Press; pressProgress = 0;
            sound.Play(false, false); Tell("砖已放下，按住左键压实找平。");
        }
        void Press(float seconds)
        {
            // A full press takes 0.4 s of holding. Press(0.3) reaches 0.75, and a later Press(0.5)
            // clamps to 1.
            pressProgress = Mathf.Clamp01(pressProgress + seconds / .4f);
            pending.transform.position = Centre(row, wet % 100) + Vector3.up * (.022f * (1 - pressProgress));
            mortarPreview.transform.localScale = new Vector3(Size(row, wet % 100).x + .008f * pressProgress, .012f - .004f * pressProgress, .127f + .014f * pressProgress);
            if (pressProgress < 1) return;
            int id = wet;
            // If the site day refuses the brick, the work is cancelled and nothing is laid.
            if (siteDay && !siteDay.state.PlayerBrick(id)) { CancelWork(); return; }
            placed.Add(id); history.Push(id); Spawn(row, id % 100, false); CancelWork();
            sound.Play(false, placed.Count == WallPlan.Total); RebuildGuides(int.MaxValue);
            Tell(placed.Count == WallPlan.Total ? "小屋墙体完成！F5 保存作品。" : "已找平。可继续向上砌，也可换一面墙。");
        }
        void CancelWork()
        {
            // Resets to Mortar phase with no wet brick. Every tool change, carry, undo and
            // completed brick relies on this.
            if (pending) Destroy(pending); pending = null; wet = -1; phase = Phase.Mortar;
            spreading = false; pressProgress = 0;
            mortarPreview.SetActive(false);
        }

        /// <summary>
        /// Builds one group per brick at its centre: the brick with its marker, a bed joint below
        /// it, and for slot &gt; 0 a head joint on its left end. Gable rows use clipped meshes, and
        /// the group is rotated for turned walls.
        /// </summary>
        void Spawn(int r, int s, bool animate)
        {
            GameObject group = new GameObject("Brick " + r + ":" + s);
            group.transform.position = Centre(r, s);
            GameObject brick = WorkshopArt.Box("Clay", Centre(r, s), Size(r, s), clay[WorkshopArt.Variant(WallPlan.Key(r, s), 6)], group.transform);
            // Position/rotation are owned by the parent; keep the mesh and bed joint once relative.
            brick.transform.localScale = Vector3.one;
            ShapeBrick(brick, r, s);
            BrickMarker marker = brick.AddComponent<BrickMarker>(); marker.Row = r; marker.Slot = s;
            GameObject joint = WorkshopArt.Box("Bed joint", Centre(r, s) - Vector3.up * (WallPlan.Course - WallPlan.Joint) / 2, new Vector3(WallPlan.CellWidth(r, s), .01f, .1104f), mortarMat, group.transform);
            // Render the wet joint only; collision belongs to the actual solid brick.
            Destroy(joint.GetComponent<Collider>());
            if (r >= WallPlan.BaseRows) {
                Vector3 jointSize = joint.transform.localScale;
                joint.transform.localScale = Vector3.one;
                joint.GetComponent<MeshFilter>().sharedMesh = WorkshopArt.GableBrick(
                    jointSize, joint.transform.position.x, joint.transform.position.y);
            }
            if (s > 0) {
                Vector3 headPosition = Centre(r, s) - Vector3.right * (WallPlan.CellWidth(r, s) / 2);
                float headHeight = WallPlan.Course - WallPlan.Joint;
                if (r >= WallPlan.BaseRows) {
                    float bottom = Centre(r, s).y - headHeight / 2;
                    // Gable head joints are cut 0.005 below the roof line at their x, but kept at
                    // least 0.001 tall.
                    float top = Mathf.Min(bottom + headHeight,
                        WallPlan.RoofHeight(headPosition.x) - .005f);
                    headHeight = Mathf.Max(.001f, top - bottom);
                    headPosition.y = bottom + headHeight / 2;
                }
                GameObject head = WorkshopArt.Box("Head joint", headPosition,
                    new Vector3(.01f, headHeight, .1104f), mortarMat, group.transform);
                Destroy(head.GetComponent<Collider>());
                if (r >= WallPlan.BaseRows) {
                    Vector3 headSize = head.transform.localScale;
                    head.transform.localScale = Vector3.one;
                    head.GetComponent<MeshFilter>().sharedMesh = WorkshopArt.GableBrick(
                        headSize, headPosition.x, headPosition.y);
                }
            }
            // Dictionary.Add throws on a duplicate key, so a key must not be spawned while its
            // visual still exists.
            visuals.Add(WallPlan.Key(r, s), group);
            group.transform.rotation = Rotation(r, s);
            if (animate) StartCoroutine(Settle(group));
        }

        /// <summary>
        /// Drops the brick from 0.06 above, easing in over 0.16 s. It stops if the group is
        /// destroyed early.
        /// </summary>
        IEnumerator Settle(GameObject g)
        {
            Vector3 final = g.transform.position; float elapsed = 0;
            while (elapsed < .16f && g) { elapsed += Time.deltaTime;
                g.transform.position = final + Vector3.up * (.06f * Mathf.Pow(1 - Mathf.Clamp01(elapsed / .16f), 2)); yield return null; }
            if (g) g.transform.position = final;
        }

        void FindRow()
        {
            row = 0;
        }

        void OutlineLine(Vector3 a, Vector3 b, Material material)
        {
            GameObject line = new GameObject("House reference"); LineRenderer lr = line.AddComponent<LineRenderer>();
            lr.sharedMaterial = material; lr.positionCount = 2; lr.SetPositions(new[] { a, b });
            lr.startWidth = lr.endWidth = .008f;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; lr.receiveShadows = false;
            outline.Add(line);
        }
        /// <summary>
        /// Draws the 4 × 3 m footprint, the eaves 2.4 m up, corner posts, ridge, gable edges and
        /// the two opening frames. It also creates the two hidden plain lintel boxes that
        /// RebuildGuides shows.
        /// </summary>
        void BuildHouseOutline()
        {
            Material lineMaterial = new Material(Resources.Load<Shader>("Guide"));
            lineMaterial.SetColor("_BaseColor", new Color(.32f, .62f, .72f));
            Material accentMaterial = new Material(lineMaterial);
            accentMaterial.SetColor("_BaseColor", new Color(.95f, .64f, .20f));
            const float floor = WallPlan.BaseY, eaves = floor + 2.4f;
            Vector3[] corners = {
                new Vector3(-2, floor, -1.5f), new Vector3(2, floor, -1.5f),
                new Vector3(2, floor, 1.5f), new Vector3(-2, floor, 1.5f) };
            for (int i = 0; i < 4; i++)
            {
                Vector3 a = corners[i], b = corners[(i + 1) % 4];
                OutlineLine(a, b, lineMaterial);
                OutlineLine(a + Vector3.up * (eaves - floor), b + Vector3.up * (eaves - floor), lineMaterial);
                OutlineLine(a, a + Vector3.up * (eaves - floor), lineMaterial);
            }
            Vector3 leftRidge = new Vector3(0, WallPlan.RoofHeight(0) + .055f, -1.58f);
            Vector3 rightRidge = new Vector3(0, WallPlan.RoofHeight(0) + .055f, 1.58f);
            OutlineLine(leftRidge, rightRidge, lineMaterial);
            foreach (int side in new[] { -1, 1 })
            {
                Vector3 apex = new Vector3(side * 2.15f, WallPlan.RoofHeight(2.15f) + .055f, -1.58f);
                Vector3 end = new Vector3(apex.x, apex.y, 1.58f);
                OutlineLine(apex, end, lineMaterial); OutlineLine(apex, leftRidge, lineMaterial); OutlineLine(end, rightRidge, lineMaterial);
                // The loop runs for z = -1.4375 and z = 1.4375 only, giving one accent line per
                // end on each side.
                for (float z = -1.4375f; z < 1.5f; z += 2.875f)
                    OutlineLine(new Vector3(side * 1.875f, eaves, z), new Vector3(0, WallPlan.RoofHeight(0), z), accentMaterial);
            }
            for (int w = 0; w < 2; w++)
            {
                // Wall 0's opening starts at floor level and wall 1's starts 12 courses up. Both
                // end at their beam row.
                float z = w == 0 ? -1.502f : 1.502f, bottom = floor + (w == 0 ? 0 : 12 * WallPlan.Course),
                      top = floor + WallPlan.BeamRow(w) * WallPlan.Course;
                Vector3 a = new Vector3(-.5f, bottom, z), b = new Vector3(.5f, bottom, z),
                        c = new Vector3(.5f, top, z), d = new Vector3(-.5f, top, z);
                OutlineLine(a, b, accentMaterial); OutlineLine(b, c, accentMaterial); OutlineLine(c, d, accentMaterial); OutlineLine(d, a, accentMaterial);
                lintels[w] = WorkshopArt.Box("Automatic lintel", new Vector3(0, top + .0375f, w == 0 ? -1.4375f : 1.4375f), new Vector3(1.5f, .075f, .115f), mortarMat);
                lintels[w].SetActive(false);
            }
        }

        /// <summary>
        /// Central refresh after any change to `placed`. It adds automatic bricks up to
        /// automaticBudget, prunes automatic ones, drops stale visuals, refreshes roof, outline,
        /// lintels and delivery, then rebuilds availableBricks and the masonry guide lines.
        /// </summary>
        void RebuildGuides(int automaticBudget = int.MaxValue)
        {
            for (int r = 0; r < WallPlan.Rows; r++)
                for (int s = 0; s < WallPlan.Slots(r); s++)
                    if (automaticBudget > 0 && !placed.Contains(WallPlan.Key(r, s)) && WallPlan.Automatic(r, s) && WallPlan.CanPlace(placed, roof.Installed, r, s)) { placed.Add(WallPlan.Key(r, s)); Spawn(r, s, false); automaticBudget--; }
            WallPlan.PruneAutomatic(placed);
            foreach (int key in new List<int>(visuals.Keys)) if (!placed.Contains(key)) { Destroy(visuals[key]); visuals.Remove(key); }
            RefreshRoof();
            foreach (GameObject guide in guides) { guide.SetActive(false); Destroy(guide); }
            guides.Clear(); availableBricks.Clear();
            foreach (GameObject line in outline) line.SetActive(showGuides);
            for (int w = 0; w < 2; w++) lintels[w].SetActive(WallPlan.BeamReady(placed, w));
            RefreshCottageDelivery();
            for (int r = 0; r < WallPlan.Rows; r++)
                for (int s = 0; s < WallPlan.Slots(r); s++)
                    if (!placed.Contains(WallPlan.Key(r, s)) && WallPlan.CanPlace(placed, roof.Installed, r, s) && !WallPlan.Automatic(r, s))
                    {
                        availableBricks.Add(WallPlan.Key(r, s));
                        // availableBricks is filled in every mode, but guide lines are drawn only
                        // with guides on and the masonry tool active.
                        if (showGuides && !roofMode && cottageTool == 0)
                        {
                            Vector3 c = Centre(r, s), size = Size(r, s); Quaternion turn = Rotation(r, s);
                            for (int side = -1; side <= 1; side += 2)
                            {
                                GameObject a = WorkshopArt.Box("Target", c + turn * new Vector3(0, -size.y / 2, side * size.z / 2), new Vector3(size.x, .003f, .003f), guideMat);
                                GameObject b = WorkshopArt.Box("Target", c + turn * new Vector3(side * size.x / 2, -size.y / 2, 0), new Vector3(.003f, .003f, size.z), guideMat);
                                a.transform.rotation = turn; b.transform.rotation = turn;
                                Destroy(a.GetComponent<Collider>()); Destroy(b.GetComponent<Collider>());
                                guides.Add(a); guides.Add(b);
                            }
                        }
                    }
        }

        /// <summary>
        /// Refuses automatic bricks. It also refuses a removal that would leave an installed roof
        /// part unsupported (counting automatic bricks that would be pruned with it), one the roof
        /// forbids, or one with bricks resting on top.
        /// </summary>
        void Remove(int r, int s)
        {
            int id = WallPlan.Key(r, s);
            if (WallPlan.Automatic(r, s)) { Tell("小碎砖随下方支承自动补齐和移除。"); return; }
            // The removal is simulated on a copy, so nothing changes when it is refused.
            HashSet<int> before = new HashSet<int>(placed); before.Remove(id); WallPlan.PruneAutomatic(before);
            foreach (int roofId in roof.Installed)
                if (!RoofPlan.Supported(roofId, before, roof.Installed)) { Tell("这块砖或其上方的自动补砖承托着檩条，请先拆除檩条。"); return; }
            if (!roof.AllowsBrickRemoval(id)) { Tell("这块山墙砖承托着檩条，请先拆除檩条。"); return; }
            if (!WallPlan.CanRemove(placed, r, s)) { Tell("上面还有砖块，请先从上往下拆除。"); return; }
            placed.Remove(id); Destroy(visuals[id]); visuals.Remove(id); CancelWork(); FindRow(); RebuildGuides(int.MaxValue); Tell("已移除砖块。");
        }
        void RemoveAtPointer()
        {
            if (!Physics.Raycast(view.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, 30)) return;
            RoofMarker roofMarker = hit.collider.GetComponent<RoofMarker>();
            // Roof parts are removed before bricks are checked, and guides are rebuilt so bricks
            // that were blocked become available.
            if (roofMarker) { roof.Remove(roofMarker.Id); RebuildGuides(int.MaxValue); return; }
            BrickMarker marker = hit.collider.GetComponent<BrickMarker>();
            if (marker) Remove(marker.Row, marker.Slot);
        }

        /// <summary>
        /// Cancels roof work first, then brick work. Otherwise it takes the newest history entry,
        /// skipping entries already removed some other way, and pops an entry only when its removal
        /// really happened, so refused undos stay on the stack.
        /// </summary>
        void Undo()
        {
            if (roof.Working) { roof.Cancel(); RefreshRoof(); Tell("已取消当前木构件。"); return; }
            if (wet >= 0) { CancelWork(); Tell("已取消当前砖的施工。"); return; }
            while (history.Count > 0)
            {
                int id = history.Peek();
                if (id >= 10000 && roof.Installed.Contains(id - 10000))
                { if (roof.Remove(id - 10000)) history.Pop(); RebuildGuides(int.MaxValue); return; }
                if (placed.Contains(id)) { Remove(id / 100, id % 100); if (!placed.Contains(id)) history.Pop(); return; }
                history.Pop();
            }
            Tell("没有可撤销的放置。");
        }

        void SetInstantBricks(bool enabled)
        {
            CancelWork(); ghost.SetActive(false); instantBricks = enabled;
            Tell(enabled ? "瞬间砌砖已开启：点击可砌砖位即完成，屋顶构件也可单击完成。"
                         : "已关闭瞬间砌砖，恢复铺浆、放砖、压实流程。");
        }

        /// <summary>
        /// Lays a brick at once only in instant mode and only on a valid, free, supported,
        /// non-automatic slot. The site day is charged as for a pressed brick.
        /// </summary>
        bool InstantBrick(int r, int slot)
        {
            if (siteDay && !siteDay.CanPlayer()) return false;
            if (!instantBricks || !WallPlan.Valid(r, slot) || placed.Contains(WallPlan.Key(r, slot)) ||
                !WallPlan.CanPlace(placed, roof.Installed, r, slot) || WallPlan.Automatic(r, slot)) return false;
            int id = WallPlan.Key(r, slot);
            if (siteDay) siteDay.state.PlayerBrick(id);
            placed.Add(id); history.Push(id); Spawn(r, slot, false); CancelWork(); ghost.SetActive(false);
            sound.Play(false, placed.Count == WallPlan.Total); RebuildGuides(int.MaxValue);
            return true;
        }

        /// <summary>
        /// Fills placeable slots in repeated bottom-to-top scans until one adds nothing or the
        /// budget is used. The budget is 1000, or the day's remaining player bricks if fewer.
        /// Automatic bricks count toward the budget but skip history and the day's count. Leftover
        /// budget caps automatic fills in the rebuild.
        /// </summary>
        void QuickBuildWalls()
        {
            CancelWork(); roof.Cancel(); ghost.SetActive(false);
            int originalPlaced = placed.Count;
            int budget = siteDay ? Mathf.Min(1000,
                SiteDayState.DailyLimit - siteDay.state.playerBricks) : 1000;
            if (budget <= 0) { Tell(string.Format("今天已砌满{0}块，请到任务中选择明天再来。", SiteDayState.DailyLimit)); return; }
            int next;
            do
            {
                next = placed.Count;
                for (int r = 0; r < WallPlan.Rows && placed.Count - originalPlaced < budget; r++)
                    for (int s = 0; s < WallPlan.Slots(r) && placed.Count - originalPlaced < budget; s++)
                    {
                        int id = WallPlan.Key(r, s);
                        if (placed.Contains(id) || !WallPlan.CanPlace(placed, roof.Installed, r, s)) continue;
                        // A brick the site day refuses is skipped, and later slots are still
                        // tried.
                        if (siteDay && !WallPlan.Automatic(r, s) && !siteDay.state.PlayerBrick(id)) continue;
                        placed.Add(id); Spawn(r, s, false);
                        if (!WallPlan.Automatic(r, s)) history.Push(id);
                    }
            } while (placed.Count > next && placed.Count - originalPlaced < budget);
            RebuildGuides(Mathf.Max(0, budget - (placed.Count - originalPlaced)));
            Tell(placed.Count - originalPlaced >= budget ? string.Format("本次已砌好 {0} 块砖。", placed.Count - originalPlaced) :
                 placed.Count == WallPlan.Total ? "墙体已完成，点击屋顶按钮继续施工。" :
                 string.Format("已砌好 {0} 块砖；当前没有可砌位置，安装所需过梁或屋顶构件后可继续。", placed.Count - originalPlaced));
        }
        /// <summary>
        /// Checks instant mode, then quick-builds the whole cottage, installing ready purlins by
        /// hand. At each stop it checks that nothing is left placeable and that instant mode cannot
        /// get past the purlin gate. Exactly three manual purlins and no rafters are expected.
        /// </summary>
        IEnumerator FastWallTest()
        {
            yield return null;
            if (InstantBrick(0, 0)) throw new System.Exception("Instant mode active by default");
            SetInstantBricks(true);
            if (InstantBrick(1, 0)) throw new System.Exception("Instant unsupported brick accepted");
            if (!InstantBrick(0, 0) || InstantBrick(0, 0) || placed.Count != 1) throw new System.Exception("Instant placement failed");
            Undo();
            if (placed.Count != 0) throw new System.Exception("Instant undo failed");
            SetInstantBricks(false);
            if (InstantBrick(0,0) || phase != Phase.Mortar || wet >= 0) throw new System.Exception("Normal workflow not restored");
            Debug.Log("INSTANT_BRICK_TEST_OK: toggle, support, duplicate, undo, normal workflow");
            int stages = 0;
            while (placed.Count < WallPlan.Total)
            {
                HashSet<int> roofBefore = new HashSet<int>(roof.Installed);
                int before = placed.Count;
                QuickBuildWalls();
                if (placed.Count - before > 1000) throw new System.Exception("Quick build exceeded 1000 bricks");
                if (!roofBefore.SetEquals(roof.Installed)) throw new System.Exception("Quick build installed timber");
                if (ReadyPurlin()) {
                    // Forcing a manual piece early should hit the support gate.
                    SetInstantBricks(true);
                    for (int r = WallPlan.BaseRows; r < WallPlan.Rows; r++)
                        for (int s = 0; s < WallPlan.Slots(r); s++)
                            if (!WallPlan.CanPlace(placed, roof.Installed, r, s) && InstantBrick(r, s))
                                throw new System.Exception("Instant mode bypassed purlin gate");
                    SetInstantBricks(false);
                    int previous;
                    do
                    {
                        previous = placed.Count; QuickBuildWalls();
                        if (placed.Count - previous > 1000) throw new System.Exception("Ready purlin batch exceeded 1000 bricks");
                    } while (placed.Count > previous);
                    for (int r = 0; r < WallPlan.Rows; r++)
                        for (int s = 0; s < WallPlan.Slots(r); s++)
                            if (!placed.Contains(WallPlan.Key(r, s)) && WallPlan.CanPlace(placed, roof.Installed, r, s))
                                throw new System.Exception("Stopped with available bricks beside ready purlin");
                    for (int k = 0; k < 5; k++)
                        if (!roof.Installed.Contains(k) && RoofPlan.Supported(k, placed, roof.Installed))
                        { if (!roof.Begin(k)) throw new System.Exception("Manual purlin refused"); roof.Advance(1); }
                } else if (placed.Count < WallPlan.Total && placed.Count == before)
                    throw new System.Exception("Quick build stuck");
                if (++stages > 40) throw new System.Exception("Quick build cycle");
                yield return null;
            }
            if (stages < 2 || roof.Installed.Count != 3) throw new System.Exception("Missing manual roof supports");
            WallSave save = new WallSave();
            foreach (int id in placed) save.bricks.Add(new BrickRecord(id / 100, id % 100));
            if (WallPlan.Validate(save).Count != WallPlan.Total) throw new System.Exception("Invalid quick masonry");
            QuickBuildWalls();
            if (roof.Installed.Count != 3) throw new System.Exception("Quick build placed rafters");
            Debug.Log("FAST_WALL_TEST_OK: stops=" + stages + ", bricks=" + placed.Count + ", manual purlins=3, rafters=0");
            UnityEngine.Application.Quit(0);
        }
        /// <summary>
        /// Only roof parts 0 to 4 are checked. One counts as ready when it is enabled, not
        /// installed and supported by the current bricks and roof.
        /// </summary>
        bool ReadyPurlin()
        {
            for (int i = 0; i < 5; i++) if (RoofPlan.Enabled(i) && !roof.Installed.Contains(i) && RoofPlan.Supported(i, placed, roof.Installed)) return true;
            return false;
        }
        /// <summary>
        /// Roof targets are shown only in roof mode with the roof tool active, or in scripted runs.
        /// </summary>
        void RefreshRoof() { if (roof != null) roof.Refresh(roofMode && (cottageTool == 5 || testMode), showGuides); }

        void SetRoofMode(bool enabled)
        {
            if (roofMode == enabled) return;
            CancelWork(); roof.Cancel(); ghost.SetActive(false); roofMode = enabled;
            RebuildGuides(int.MaxValue);
            Tell(enabled ? "砌到预留槽后安装亮色檩条，再继续补砌山墙。" : "已切换到砌墙，可继续向上砌三角形山墙。");
        }
        /// <summary>
        /// A notice stays up for 6 s unless the caller extends noticeUntil.
        /// </summary>
        void Tell(string message) { notice = message; noticeUntil = Time.unscaledTime + 6; }

        /// <summary>
        /// Scripted runs report success without writing. Bricks and roof ids are sorted, and the
        /// data goes to a .tmp file first. An existing save is then swapped in with File.Replace
        /// and kept as .bak, so a failed write leaves the old save in place.
        /// </summary>
        bool Save()
        {
            if (testMode) return true;
            try { WallSave data = new WallSave();
                List<int> ids = new List<int>(placed); ids.Sort();
                foreach (int id in ids) data.bricks.Add(new BrickRecord(id / 100, id % 100));
                data.roof.AddRange(roof.Installed); data.roof.Sort();
                WriteCottageSave(data);
                Directory.CreateDirectory(CampaignProgress.Root);
                File.WriteAllText(SavePath + ".tmp", JsonUtility.ToJson(data, true));
                if (File.Exists(SavePath)) File.Replace(SavePath + ".tmp", SavePath, SavePath + ".bak"); else File.Move(SavePath + ".tmp", SavePath);
                if (CampaignComplete()) CampaignProgress.Complete("cottage");
                Tell("墙体和屋顶已保存。下次按 F9 继续。"); return true;
            }
            catch (System.Exception e) { Tell("保存失败：" + e.Message); return false; }
        }

        /// <summary>
        /// Load order matters. LintelAvailable is cleared before Validate so old lintel state
        /// cannot affect which bricks are accepted. ReadCottageSave then rebuilds the lintel state
        /// from the validated bricks before the roof is read against them. A load that fails puts
        /// the previous callback back.
        /// </summary>
        void Load()
        {
            string path = ReadPath; Debug.Log("LOAD_BEGIN: " + path);
            System.Func<int, bool> lintelCheck = WallPlan.LintelAvailable;
            try
            {
                WallSave data = JsonUtility.FromJson<WallSave>(File.ReadAllText(path));
                WallPlan.LintelAvailable = null;
                HashSet<int> loaded = WallPlan.Validate(data);
                ReadCottageSave(data, loaded);
                bool gableMigration = WallPlan.Legacy(data);
                HashSet<int> roofInstalled = RoofPlan.ReadSave(data, loaded);
                // A gable migration keeps a timestamped copy of the source file before the
                // migrated data is saved.
                if (gableMigration && !testMode) File.Copy(path, Path.Combine(CampaignProgress.Root,
                    "house-v2-before-gable-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + ".json"));
                foreach (GameObject visual in visuals.Values) Destroy(visual); visuals.Clear(); placed.Clear(); history.Clear();
                List<int> ids = new List<int>(loaded); ids.Sort();
                foreach (int id in ids) { placed.Add(id); Spawn(id / 100, id % 100, false);
                    // Automatic bricks are left out of history, so Undo only walks back bricks the
                    // player or worker laid.
                    if (!WallPlan.Automatic(id / 100, id % 100)) history.Push(id); }
                roof.Restore(roofInstalled);
                List<int> roofIds = new List<int>(roofInstalled); roofIds.Sort();
                // Roof parts go on top of the stack, so Undo removes them before any brick they
                // rest on.
                foreach (int id in roofIds) history.Push(id + 10000);
                CancelWork(); FindRow(); RebuildGuides(int.MaxValue);
                Tell(string.Format("已恢复 {0} 块砖、{1} 件木构件。", placed.Count, roof.Installed.Count));
                if (gableMigration)
                {
                    if (!testMode) Save();
                    Tell(string.Format("保留了 {0} 块墙砖。旧屋架已移除，请向上补砌两端山墙。", placed.Count));
                    Debug.Log("GABLE_MIGRATION_OK: " + placed.Count);
                }
                // The loaded summary stays on screen for 20 s.
                noticeUntil = Time.unscaledTime + 20;
                Debug.Log("LOAD_OK: bricks=" + placed.Count + ", roof=" + roof.Installed.Count + ", visuals=" + visuals.Count);
            }
            catch (System.Exception e) { WallPlan.LintelAvailable = lintelCheck; Debug.LogException(e); Tell("读取失败：" + e.Message); noticeUntil = Time.unscaledTime + 60; }
        }


        void OnGUI()
        {
            if (SiteDay.Transitioning) return;
            // Nothing is drawn while the craft workshop has hidden the camera.
            if (!enabled || view == null || !view.gameObject.activeInHierarchy) return;
            GUI.skin.font = font; GUI.skin.label.fontSize = 14; GUI.skin.button.fontSize = 14;
            DrawSiteStatus();
            DrawCottageToolbar();
            DrawCottageCastHints();
            if (roofMode) roof.DrawEndCapHints();
            if (carriedId > 0 && carriedLintel)
                CottageTools.DrawLintelProgress(view, carriedLintel.transform.position, lintelPress.progress);
            if (cottageTool == 9 || cottageTool == 10) DrawCottageUtility(cottageTool);
            if (cottageTool == 8) DrawCottageCheats();
            if (cottageTool == 7 && siteDay) siteDay.DrawWorkerPanel(() => SetCottageTool(-1));
            if (cottageTool == 4) DrawCottageTasks();
            if (cottageTool == 0) DrawMasonryStatus();
            else if (cottageTool == 5)
            {
                GUI.Box(new Rect(CottageTools.Status.x, 16, 300, 100), "屋顶施工");
                GUI.Label(new Rect(CottageTools.Status.x + 10, 44, 280, 28), roof.Status);
                GUI.Label(new Rect(CottageTools.Status.x + 10, 73, 280, 28), "点击亮色构件定位，按住固定");
            }
            if (cottageTool == 5)
                GUI.Box(CottageTools.Status, "屋顶施工 · Esc 返回漫游");
            GUI.Box(new Rect(16, Screen.height - 94, Screen.width - 32, 78), "");
            // A recent notice wins. Otherwise the hint depends on the tool: the roof hint, walls
            // done, or the current masonry step.
            GUI.Label(new Rect(30, Screen.height - 86, Screen.width - 60, 28), Time.unscaledTime < noticeUntil ? notice :
                cottageTool == 0 || cottageTool == 5
                ? (roofMode ? roof.Hint : placed.Count == WallPlan.Total ? "墙体已完成。点击木屋顶，开始搭建骨架。" : StepHint)
                : "漫游状态 · 点击左侧砌墙工具开始施工");
            GUI.Label(new Rect(30, Screen.height - 55, Screen.width - 60, 30), "右键拖动：旋转   Shift+右键：平移   滚轮：缩放   Del：拆砖   G：引导   Home：复位");
            CottageTools.DrawTooltip();
        }
        /// <summary>
        /// Renders the camera off-screen at 1280 × 800 to a PNG, then restores the camera target
        /// and active render texture and frees both textures.
        /// </summary>
        void CaptureTestView(string path)
        {
            RenderTexture target = new RenderTexture(1280, 800, 24);
            RenderTexture previous = RenderTexture.active; view.targetTexture = target;
            view.Render(); RenderTexture.active = target;
            Texture2D image = new Texture2D(1280, 800, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, 1280, 800), 0, 0); image.Apply();
            File.WriteAllBytes(path, image.EncodeToPNG()); view.targetTexture = null;
            RenderTexture.active = previous; target.Release(); Destroy(target); Destroy(image);
        }

        /// <summary>
        /// Loads the existing save and checks that every brick has an active visual. It captures
        /// one view, plus a second wide view when launched with the tree-view argument, then quits.
        /// </summary>
        IEnumerator LoadTest()
        {
            yield return null;
            WallSave before = JsonUtility.FromJson<WallSave>(File.ReadAllText(ReadPath));
            Load();
            if (placed.Count < before.bricks.Count || visuals.Count != placed.Count)
                throw new System.Exception("Saved wall visuals did not restore");
            foreach (GameObject visual in visuals.Values)
                if (!visual || !visual.activeInHierarchy)
                    throw new System.Exception("Inactive restored brick");
            yield return new WaitForSeconds(1);
            CaptureTestView(Path.Combine(UnityEngine.Application.persistentDataPath, "load-test.png"));
            yield return new WaitForSeconds(1);
            if (System.Array.IndexOf(RuntimeLaunch.Arguments, "--tree-view") >= 0)
            {
                yaw = 14; pitch = 24; distance = 15; lookAt = new Vector3(-1.4f, 2, 1); PositionCamera();
                yield return new WaitForSeconds(.5f);
                CaptureTestView(Path.Combine(UnityEngine.Application.persistentDataPath, "real-tree-test.png"));
                yield return new WaitForSeconds(.5f);
            }
            Debug.Log("BRICKWORK_LOAD_TEST_OK: " + placed.Count);
            UnityEngine.Application.Quit(0);
        }

        /// <summary>
        /// Builds the base rows, then alternates manual gable bricks and supported roof parts until
        /// everything is placed. Along the way it checks that cancel and changed support reject a
        /// part, that workers tile with no duplicates, that purlins switch the tool automatically,
        /// and that undo and the save round trip work.
        /// </summary>
        IEnumerator RoofTest()
        {
            yield return null;
            if (roof.Begin(0)) throw new System.Exception("Roof accepted without wall bearings");
            if (File.Exists(ReadPath))
            {
                WallSave previous = JsonUtility.FromJson<WallSave>(File.ReadAllText(ReadPath));
                RoofPlan.ReadSave(previous, WallPlan.Validate(previous));
                Debug.Log("EXISTING_HOUSE_SAVE_COMPATIBLE");
            }
            for (int r = 0; r < WallPlan.BaseRows; r++)
                for (int s = 0; s < WallPlan.Slots(r); s++)
                {
                    placed.Add(WallPlan.Key(r, s)); Spawn(r, s, false);
                }
            RebuildGuides(int.MaxValue);
            int rounds = 0, manual = 0; bool cancelChecked = false;
            while (placed.Count < WallPlan.Total || roof.Installed.Count < RoofPlan.ActiveCount)
            {
                int before = placed.Count + roof.Installed.Count;
                for (int r = WallPlan.BaseRows; r < WallPlan.Rows; r++)
                    for (int s = 0; s < WallPlan.Slots(r); s++)
                        if (!placed.Contains(WallPlan.Key(r, s)) && WallPlan.CanPlace(placed, roof.Installed, r, s))
                        {
                            if (WallPlan.Automatic(r, s)) throw new System.Exception("Small fragment requires player");
                            // Drives the masonry cycle directly: full mortar, place, then a press
                            // of 0.8 that clamps to complete.
                            row = r; target = s; wet = WallPlan.Key(r, s); spreadMin = 0; spreadMax = 0;
                            Spread(0); Spread(1); PlaceLoose(); Press(.8f); manual++; yield return null;
                        }
                foreach (RoofPlan.Part part in RoofPlan.Parts)
                    if (!roof.Installed.Contains(part.id) && RoofPlan.Supported(part.id, placed, roof.Installed))
                    {
                        if (!cancelChecked)
                        {
                            if (roof.Begin(5)) throw new System.Exception("Rafter accepted without purlins");
                            roof.Begin(part.id); roof.Advance(.3f); Undo();
                            if (roof.Working || roof.Installed.Count != 0) throw new System.Exception("Cancel failed");
                            roof.Begin(part.id); int changed = part.wallSupports[0]; placed.Remove(changed);
                            roof.Advance(1); if (roof.Working || roof.Installed.Count != 0) throw new System.Exception("Changed support accepted");
                            placed.Add(changed); cancelChecked = true;
                        }
                        if (part.kind >= 2 && part.kind != 4 && part.id % 2 == 0) {
                            if (!roof.WorkerTiles().Exists(t => t.id == part.id) ||
                                !roof.PlaceWorkerTile(part.id, true) || roof.PlaceWorkerTile(part.id, true))
                                throw new System.Exception("Roof worker support / duplicate guard failed");
                        }
                        else
                        {
                            if (part.id < 5) { SetCottageTool(0); AutoCottageConstruction();
                                if (cottageTool != 5)
                                    throw new System.Exception("Ready purlin did not auto-switch"); }
                            if (!roof.Begin(part.id)) throw new System.Exception("Supported roof refused"); roof.Advance(1);
                        }
                        yield return null;
                    }
            // If a round adds nothing, or more than 20 rounds pass, the workflow is stuck.
            if (before == placed.Count + roof.Installed.Count || ++rounds > 20) throw new System.Exception("Alternating construction deadlock");
            }
            if (rounds < 2 || manual >= 220) throw new System.Exception("Alternation or automatic pieces not exercised");
            Debug.Log("EMBEDDED_WORKFLOW_OK: rounds=" + rounds + ", manual gable bricks=" + manual);
            SetRoofMode(true);
            if (roof.Installed.Count != RoofPlan.ActiveCount) throw new System.Exception("Roof incomplete");
            if (roof.Remove(0)) throw new System.Exception("Loaded frame dismantled");
            if (roof.AllowsBrickRemoval(RoofPlan.Parts[0].wallSupports[0])) throw new System.Exception("Wall bearing removed");
            roof.Remove(RoofPlan.Parts.Count - 1);
            roof.TestEndCapPicking(); roof.Begin(RoofPlan.Parts.Count - 1); roof.Advance(1); Undo();
            if (roof.Installed.Count != 308) throw new System.Exception("Roof undo failed");
            roof.Begin(RoofPlan.Parts.Count - 1); roof.Advance(1);
            WallSave save = new WallSave();
            foreach (int id in placed) save.bricks.Add(new BrickRecord(id / 100, id % 100));
            save.roof.AddRange(roof.Installed);
            WallSave roundtrip = JsonUtility.FromJson<WallSave>(JsonUtility.ToJson(save));
            HashSet<int> valid = WallPlan.Validate(roundtrip);
            if (RoofPlan.Validate(roundtrip.roof, valid).Count != RoofPlan.ActiveCount) throw new System.Exception("Roof roundtrip failed");
            roof.Restore(RoofPlan.Validate(roundtrip.roof, valid)); RefreshRoof();
            if (RoofPlan.Validate(null, valid).Count != 0) throw new System.Exception("Old save compatibility failed");
            TellRoofTestDone();
            yield return new WaitForSeconds(1);
            CaptureTestView(Path.Combine(UnityEngine.Application.persistentDataPath, "roof-test.png"));
            yield return new WaitForSeconds(1);
            Debug.Log("BRICKWORK_ROOF_TEST_OK: " + RoofPlan.Parts.Count + " members, support gating, cancel, undo, save roundtrip");
            UnityEngine.Application.Quit(0);
        }
        void TellRoofTestDone() { Tell("屋面完成：挂瓦条、两坡瓦片和屋脊瓦。"); }

        /// <summary>
        /// Lays the first four courses through the full mortar, place and press cycle, checking
        /// each phase change. It then checks refused removal of a supporting brick, undo and a JSON
        /// round trip.
        /// </summary>
        IEnumerator SmokeTest()
        {
            yield return null;
            for (int r = 0; r < 4; r++)
                for (int s = 0; s < WallPlan.Slots(r); s++)
                {
                    row = r; target = s; wet = WallPlan.Key(r, s); spreadMin = 0; spreadMax = 0;
                    Spread(0);
                    if (phase != Phase.Mortar) throw new System.Exception("Incomplete mortar accepted");
                    Spread(1);
                    if (phase != Phase.Place) throw new System.Exception("Mortar transition failed");
                    PlaceLoose();
                    int previous = placed.Count; Press(.3f);
                    if (placed.Count != previous || phase != Phase.Press) throw new System.Exception("Unpressed brick committed");
                    Press(.5f);
                    if (phase != Phase.Mortar) throw new System.Exception("Auto cycle failed");
                }
            FindRow(); RebuildGuides(int.MaxValue);
            int expected = 0; for (int i = 0; i < 4; i++) expected += WallPlan.Slots(i);
            if (placed.Count != expected) throw new System.Exception("Smoke placement failed");
            // Brick (0, 0) carries the course above it, so removing it must fail. Undo then takes
            // off the last brick laid.
            int beforeRemove = placed.Count; Remove(0, 0);
            if (placed.Count != beforeRemove) throw new System.Exception("Support check failed");
            Undo();
            if (placed.Count != expected - 1) throw new System.Exception("Undo failed");
            WallSave save = new WallSave();
            foreach (int id in placed) save.bricks.Add(new BrickRecord(id / 100, id % 100));
            if (WallPlan.Validate(JsonUtility.FromJson<WallSave>(JsonUtility.ToJson(save))).Count != expected - 1)
                throw new System.Exception("Roundtrip failed");
            yield return new WaitForSeconds(.5f);
            CaptureTestView(Path.Combine(UnityEngine.Application.persistentDataPath, "smoke.png"));
            yield return new WaitForSeconds(1);
            File.WriteAllText(Path.Combine(UnityEngine.Application.persistentDataPath, "smoke-result.txt"), "PASS: four house courses, automatic workflow, support refusal, undo, house JSON roundtrip");
            Debug.Log("BRICKWORK_SMOKE_OK"); UnityEngine.Application.Quit(0);
        }
    }
}
