/*
 * Draws the villa workshop's immediate-mode interface and holds the state that drives it,
 * including the types for parts, craft visuals, cast targets and saved progress. OnGUI stops when
 * a site-day transition is running or there is no view. Otherwise it draws the site status and
 * hint overlays, then the tool bar. It then draws one panel chosen by the open tool in villaTool,
 * and finishes with a bottom bar of notices and controls. Most panels read the Part lists and the
 * per-stage and per-outline counters declared below.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Brickwork
{
    public partial class VillaWorkshop : MonoBehaviour
    {
        [System.Serializable]
        public class WorkRecord { public int id, step, mask, pouredDay; public WorkRecord(int id, int step, int mask) { this.id = id; this.step = step; this.mask = mask; } }
        readonly Dictionary<Part, CraftArt> craftArt = new Dictionary<Part, CraftArt>();
        readonly Dictionary<Part, List<GameObject>> paintTiles = new Dictionary<Part, List<GameObject>>();
        bool showGuides = true;

        private void OnGUI()
        {
            // During a site-day transition nothing is drawn, which also stops tool clicks from
            // being handled.
            if (SiteDay.Transitioning) return;
            if (!view) return;
            GUI.skin.font = font; GUI.skin.label.fontSize = 14; GUI.skin.button.fontSize = 14;
            DrawSiteStatus(-1);
            DrawRoofCapHints();
            DrawWaistBandHints();
            int tool = CottageTools.Draw(villaTool);
            // Clicking the tool that is already open passes -1, which closes it; clicking any
            // other tool opens that one. ExitGUI ends this GUI pass right away, so the rest of the
            // method doesn't draw controls for a layout that has just changed.
            if (tool >= 0) { OpenVillaTool(tool == villaTool ? -1 : tool); GUIUtility.ExitGUI(); }
            // Tools 0 and 5 share the construction view: a concrete entry panel when one is
            // visible, otherwise a one-line status box, plus the craft handles either way.
            if (villaTool == 0 || villaTool == 5)
            {
                if (ConcretePanelVisible || ConcreteEntryVisible)
                {
                    DrawConcreteEntry();
                }
                else
                {
                    // The status text is picked by priority. An active craft comes first: a
                    // wall-coating hint, a tile hint, or else the craft object's name. Next comes
                    // the three-step brick sequence, with the current phase marked. Then
                    // decoration work, then whether any task candidate is available.
                    string s = activeCraft != null
                        ? (activeCraft.craft == Craft.Coat ? "对准墙面 · 按住刷墙" : IsTile(activeCraft) ? "对准瓦片 · 按住固定" : activeCraft.go.name)
                        : readyMasonry || working >= 0 ? (phase == BrickPhase.Mortar ? "● 铺砂浆 / 放砖 / 压实" : phase == BrickPhase.Place ? "铺砂浆 / ● 放砖 / 压实" : "铺砂浆 / 放砖 / ● 压实")
                        : decorationWork ? "装饰施工 · 点击亮色构件"
                        : taskCandidates.Exists(p => Available(p, 0)) ? "选择亮色构件开始施工" : "当前暂无可施工位置";
                    GUI.Box(CottageTools.Status, s);
                }
                DrawCraftHandles();
            }
            if (villaTool == 9 || villaTool == 10) DrawUtilityPanel(villaTool);
            if (villaTool == 8) DrawCheatPanel();
            if (villaTool == 7 && siteDay) siteDay.DrawWorkerPanel(() => OpenVillaTool(-1));
            if (villaTool == 4)
            {
                GUI.Box(CottageTools.Panel, "");
                if (GUI.Button(CottageTools.Close, "×")) { OpenVillaTool(-1); GUIUtility.ExitGUI(); }
                // The scroll area sits 16 px inside the panel and 58 px from the top; at a 1080 px
                // screen height it is 1080 − 174 = 906 px tall.
                GUILayout.BeginArea(new Rect(CottageTools.Panel.x + 16, 58, 308, Screen.height - 174));
                panelScroll = GUILayout.BeginScrollView(panelScroll);
                GUILayout.Label("施工进度 / 瓦檐石居", new GUIStyle(GUI.skin.label) { fontSize = 23, fontStyle = FontStyle.Bold });
                GUILayout.Label("两层住宅 · 瓦顶 · 现浇天沟");
                GUILayout.Space(12);
                DrawWorkPackage();
                GUILayout.Space(10);
                GUILayout.Label($"全屋进度 {completedCount} / {visibleTotal}");
                DrawConstructionUI();
                GUILayout.EndScrollView(); GUILayout.EndArea();
            }
            CottageTools.DrawTooltip();
            // The bottom bar is 64 px high and ends 16 px above the screen's lower edge. The two
            // labels sit inside it at 73 and 47 px up.
            GUI.Box(new Rect(16, Screen.height - 80, Screen.width - 32, 64), "");
            GUI.Label(new Rect(30, Screen.height - 73, Screen.width - 60, 25), preview ? "完工预览 · 点击返回施工继续任务" : notice);
            // The hold percentage appears only while hold is positive; hold divided by
            // BrickPressSeconds gives the fraction, so 0.2 s of a 0.4 s press reads 50%.
            GUI.Label(new Rect(30, Screen.height - 47, Screen.width - 60, 25),
                "砌砖三步 · 构件点击定位/固定 · G轮廓 · Esc取消  |  右键旋转  |  Shift+右键平移  |  滚轮缩放  |  Home复位" + (hold > 0 ? $"  施工 {hold / BrickPressSeconds:P0}" : ""));
        }

        /// <summary>
        /// Exposes ConstructionTest as an enumerator, so it can be run as a coroutine.
        /// </summary>
        IEnumerator Test() => ConstructionTest();

        public sealed class CastDestination { public int id; public Vector3 at, size; public bool ready; public string name; }
        class Part { public GameObject go, bed, marker; public Renderer renderer; public Material material; public int stage, id, wallSide; public bool done, brick, lintel, alongX, small, retired; public Craft craft; public Part owner; public List<Part> members; public int step, mask, pouredDay; public Bounds workBounds, cell; public GameObject workRoot; public Vector3 centre, size; public readonly List<GameObject> workVisuals = new List<GameObject>(); public readonly List<Part> supports = new List<Part>(); }
        readonly List<Part> masonry = new List<Part>();
        readonly Dictionary<int, List<Part>> courses = new Dictionary<int, List<Part>>();
        int hoveredRebar = -1;
        readonly List<Part> roofCapTargets = new List<Part>();
        readonly List<Part> concreteEntries = new List<Part>();
        readonly List<Part> taskCandidates = new List<Part>(), blockedCandidates = new List<Part>();
        /// <summary>
        /// Each of the 11 names has a matching slot in outlineDone, outlineTotal and outlineReady.
        /// </summary>
        readonly string[] outlineNames = { "一层砖墙", "一层浇筑楼板", "泥土回填", "二层砖墙", "二层浇筑楼板", "混凝土屋顶", "铺瓦片", "雨水管安装", "二楼腰线与抹灰", "干挂龙骨与挂件", "一楼大理石面板与洞口收边" };
        readonly int[] outlineDone = new int[11], outlineTotal = new int[11];
        readonly bool[] outlineReady = new bool[11];
        readonly int[] stageDone = new int[7], stageTotal = new int[7];
        readonly bool[] stageReady = new bool[7];
        readonly GameObject[] masonryBatches = new GameObject[2];
        readonly List<Part> waistBandTargets = new List<Part>();
        /// <summary>
        /// The 7 stage names line up by index with stageDone, stageTotal and stageReady.
        /// </summary>
        readonly string[] stages = { "一层砖墙、梁柱与楼板", "二层砖墙、梁柱楼板与天沟", "混凝土坡屋面", "雨水管安装", "四坡屋面铺瓦与脊瓦", "干挂龙骨与挂件", "一楼大理石面板与洞口收边" };
        readonly List<Part> parts = new List<Part>();
        readonly Stack<int> history = new Stack<int>();
        readonly List<GameObject> upperFinish = new List<GameObject>();
        readonly Dictionary<GameObject, int> hitIds = new Dictionary<GameObject, int>();
        float yaw = 25, pitch = 24, distance = 19;
        /// <summary>
        /// -1 means no target; hoveredRebar, hoveredSoil, compactZone and working use the same
        /// convention.
        /// </summary>
        int target = -1;
        Vector3 focus = new Vector3(0, 3.3f, 0);
        string notice = "选择线框砖位，按住左键沿砖长拖动铺浆；松开后单击放砖，再按住压实。";

        class CraftArt
        {
            public List<GameObject> props = new List<GameObject>();
            public List<GameObject> forms = new List<GameObject>(), bars = new List<GameObject>(), starters = new List<GameObject>(), fills = new List<GameObject>();
            public List<int> fillRegions = new List<int>(), formRegions = new List<int>(), barRegions = new List<int>();
        }
        readonly List<GameObject> soilZones = new List<GameObject>();
        readonly List<GameObject> foundationRods = new List<GameObject>();
        /// <summary>
        /// A new session starts with 12000 coins in the formwork material state.
        /// </summary>
        FormworkPlan.State materials = new FormworkPlan.State { coins = 12000 };
        readonly Dictionary<int, Part> castSlots = new Dictionary<int, Part>();
        /// <summary>
        /// villaTool is -1 while no tool panel is open, and OpenVillaTool(-1) returns to that
        /// state. A working value of 0 or more counts as masonry in progress for the status text.
        /// </summary>
        int villaTool = -1, requestedMaterialTool = -1, working = -1;
        int hoveredSoil = -1, compactZone = -1;

        [System.Serializable] public class SaveData
        {
            /// <summary>
            /// The version and revision numbers are written with every save and default to the
            /// values shown for new data.
            /// </summary>
            public int version = 8, foundationRevision = 1, upperGutterRevision = 1;
            public SiteDayState siteDay;
            public string floorFormworkKey;
            public FormworkPlan.State materials;
            /// <summary>
            /// Saved part progress is stored as a list of ints, and per-part work state as
            /// WorkRecord entries holding id, step, mask and pouredDay.
            /// </summary>
            public List<int> parts = new List<int>();
            public List<WorkRecord> work = new List<WorkRecord>();
        }
    }
}
