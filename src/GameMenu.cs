/*
 * Builds a scale-to-fit IMGUI campaign menu and sends the player into a level by reloading the
 * active scene. Static fields carry the chosen destination and a one-shot fresh-start request
 * across that reload. TryOpen tells a caller whether the menu should be added. Enter and the
 * pavilion button set a destination, and ReturnToMenu sets it back to 0 so the next TryOpen opens
 * the menu again. Level illustrations are rendered once at startup by offscreen cameras into
 * RenderTextures that OnGUI draws. GameMenuTests drives the same entry paths against a sandboxed
 * save root, capturing screenshots and quitting with a pass or fail exit code.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Brickwork {
    // Three screens: Home, new work and existing work. A confirmation gate
    // restarts one level's whole in-progress state.
    public sealed class GameMenu : MonoBehaviour {
        /// <summary>
        /// Static, so it survives the scene reloads that Enter and ReturnToMenu trigger. -1 exists
        /// only before the first choice. Level index i is stored as i+1, so index 0 gives 1 and
        /// index 1 gives 2; the pavilion demo stores 4.
        /// </summary>
        static int destination = -1; // <0: first menu; 0: menu; i+1: level
        /// <summary>
        /// Holds the level id that Enter received with fresh set, until TakeFreshStart consumes it;
        /// null means no fresh start is pending.
        /// </summary>
        static string freshLevel;
        /// <summary>
        /// True only after Enter(0, ...), which stores 0+1; the villa's 2 and the pavilion's 4 do
        /// not count.
        /// </summary>
        public static bool CottageChosen { get { return destination == 1; } }

        /// <summary>
        /// A level choice (destination above 0) returns false without adding anything. On the first
        /// launch it also declines when a level flag is given, when any argument ends in "-test"
        /// other than "--menu-test", or when a workshop is already marked selected. After
        /// ReturnToMenu (destination 0) those checks are skipped and the menu is always added.
        /// </summary>
        public static bool TryOpen(GameObject host) {
            if (destination > 0) return false; // returning from a level scene
            if (destination < 0) {
                foreach (string a in RuntimeLaunch.Arguments) {
                    if (a == "--villa" || a == "--cottage" || a == "--formwork" || a == "--pavilion" || (a.EndsWith("-test") && a != "--menu-test")) {
                        return false;
                    }
                }
                if (VillaWorkshop.Selected || FormworkWorkshop.Selected) return false;
            }
            host.AddComponent<GameMenu>();
            return true;
        }
        /// <summary>
        /// The first call with the id Enter stored returns true and clears the request, so a second
        /// call for the same level returns false. A call with a different id leaves the request in
        /// place.
        /// </summary>
        public static bool TakeFreshStart(string level) {
            if (freshLevel != level) return false; // continue previous work
            freshLevel = null;
            return true;
        }
        /// <summary>
        /// Clears every selection flag and the pending fresh start before reloading the same scene.
        /// A TryOpen after the reload then sees destination 0 and no workshop selected.
        /// </summary>
        public static void ReturnToMenu() {
            destination = 0;
            freshLevel = null;
            PavilionWorkshop.Selected = false;
            VillaWorkshop.Selected = false;
            FormworkWorkshop.Selected = false;
            FormworkWorkshop.VillaBridgeKey = null;
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }
        /// <summary>
        /// page is 0 for home, 1 for the new-game list and 2 for the continue list; selected
        /// indexes CampaignProgress.Levels and starts at 0. Both are internal so GameMenuTests can
        /// set them directly before captures.
        /// </summary>
        internal int page, selected; // 0 main, 1 new, 2 load
        /// <summary>
        /// While true, OnGUI disables everything but the dialog, and Escape closes the dialog
        /// before it leaves the page.
        /// </summary>
        internal bool confirmRestart;
        string message = "";
        /// <summary>
        /// Holds one preview per campaign level, filled by BuildPictures and released in OnDestroy.
        /// DrawHome reads entry 1, so the home page needs at least two levels.
        /// </summary>
        readonly RenderTexture[] pictures = new RenderTexture[CampaignProgress.Levels.Length];
        Font font;
        GUIStyle title, heading, body, muted, small, button, primary;
        Vector2 levelScroll;
        readonly Color ink = new Color32(235, 232, 217, 255), soft = new Color32(163, 182, 173, 255), accent = new Color32(224, 181, 111, 255);

        // The single entry path. Nothing is written and the scene is not
        // changed until the level's unlock and save checks have passed.
        internal bool Enter(int index, bool fresh) {
            // Order matters: the lock check and, when continuing, the save check return with a
            // message before anything is written. A fresh entry first copies any existing save to
            // a timestamped .bak beside it; the stamp includes milliseconds, and File.Copy will
            // not overwrite an existing file. The save itself stays in place, and only freshLevel
            // records the restart. If the copy throws, the catch shows the error and destination
            // is left unchanged.
            CampaignLevel level = CampaignProgress.Levels[index];
            string unavailable = level.LockedReason(CampaignProgress.Profile);
            // LockedReason returns an empty string for an open level; any other text is shown with
            // an unlock suffix.
            if (unavailable.Length > 0) { message = unavailable + "后解锁。"; return false; }
            if (!fresh && CampaignProgress.ExistingSave(level.id) == null) { message = "没有找到本关施工进度。"; return false; }
            try {
                if (fresh) {
                    string old = CampaignProgress.ExistingSave(level.id);
                    if (old != null) System.IO.File.Copy(old, old + ".restart-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + ".bak");
                }
                // Index 0 stores 1 and index 1 stores 2, following the i+1 encoding; only index 1
                // marks the villa workshop selected.
                destination = index + 1; freshLevel = fresh ? level.id : null;
                VillaWorkshop.Selected = index == 1; FormworkWorkshop.Selected = false;
                FormworkWorkshop.VillaBridgeKey = null;
                // Reloads the same scene; the static fields set above carry the choice through the
                // reload. The method returns true once the load is requested.
                SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
                return true;
            } catch (Exception error) { message = "无法进入关卡：" + error.Message; return false; }
        }
        void Start() {
            Application.targetFrameRate = 60;
            // Under the menu test the player keeps running while unfocused, so the test coroutine
            // does not stall.
            if (CampaignProgress.MenuTest) Application.runInBackground = true;
            font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "Arial" }, 18);
            // With culling mask 0 this camera renders no objects; it only clears the screen to the
            // menu's dark green behind the GUI.
            Camera cam = new GameObject("Menu background camera").AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor; cam.backgroundColor = new Color32(20, 37, 32, 255); cam.cullingMask = 0;
            // The pictures are built before the test begins, so its captures include them.
            BuildPictures();
            if (CampaignProgress.MenuTest) GameMenuTests.Begin(this);
        }
        void Update() {
            // Escape works in two stages: the first press closes the restart dialog, and the next
            // returns to the home page.
            if (Input.GetKeyDown(KeyCode.Escape)) {
                if (confirmRestart) confirmRestart = false;
                else page = 0;
            }
        }
        GUIStyle Text(int size, Color color, FontStyle weight = FontStyle.Normal) {
            // Copies the skin's label style, so changes here do not alter GUI.skin; word wrap lets
            // long descriptions fit their rects.
            return new GUIStyle(GUI.skin.label) {
                font = font, fontSize = size, fontStyle = weight, wordWrap = true,
                normal = { textColor = color }
            };
        }
        void Styles() {
            // Builds the styles on the first OnGUI call, where GUI.skin is usable, and only once;
            // title serves as the built flag.
            if (title != null) return;
            title = Text(66, ink, FontStyle.Bold); heading = Text(30, ink, FontStyle.Bold);
            body = Text(19, ink); muted = Text(17, soft); small = Text(14, soft);
            button = new GUIStyle(GUI.skin.button) { font = font, fontSize = 20, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(22, 16, 8, 8) };
            primary = new GUIStyle(button) { normal = { textColor = accent }, fontStyle = FontStyle.Bold };
        }
        void Fill(Rect rect, Color color) {
            // Tints the white texture through GUI.color and restores the old color so that later
            // controls are not tinted.
            Color old = GUI.color; GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old;
        }
        bool Button(Rect rect, string label, bool emphasized = false) {
            return GUI.Button(rect, label, emphasized ? primary : button);
        }
        string Status(int i) {
            // Checks run in priority order: locked wins over completed, completed wins over having
            // a save, and only an unlocked, uncompleted level with a save is in progress.
            // DrawDetail compares against the completed text to choose its button label.
            CampaignLevel level = CampaignProgress.Levels[i];
            if (level.LockedReason(CampaignProgress.Profile).Length > 0) return "未解锁";
            if (CampaignProgress.Profile.completed.Contains(level.id)) return "已完成";
            if (CampaignProgress.ExistingSave(level.id) == null) return "可开始";
            return "施工中";
        }
        void OnGUI() {
            Styles();
            // The layout is drawn on a fixed 1280×720 canvas, scaled uniformly to fit and centred.
            // At 1920×1080 the scale is 1.5 with no offset. At 1280×1024 it is min(1, 1.42) = 1,
            // and the canvas moves down (1024 − 720) / 2 = 152 pixels.
            float scale = Mathf.Min(Screen.width / 1280f, Screen.height / 720f);
            Matrix4x4 old = GUI.matrix; bool enabled = GUI.enabled;
            GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - 1280 * scale) / 2, (Screen.height - 720 * scale) / 2),
                Quaternion.identity, new Vector3(scale, scale, 1));
            Fill(new Rect(0, 0, 1280, 720), new Color32(20, 37, 32, 255));
            GUI.Label(new Rect(60, 28, 600, 28), "砖 与 光    /    亲 手 建 造 的 时 光", small);
            Fill(new Rect(60, 66, 1160, 1), new Color32(64, 83, 71, 255));
            // Disables the page underneath while the dialog is open. The dialog is drawn last with
            // controls enabled, so it sits on top and is the only clickable part.
            GUI.enabled = !confirmRestart;
            if (page == 0) DrawHome(); else DrawLevels();
            // A local message takes precedence over CampaignProgress.Error; switching page or card
            // clears it.
            GUI.Label(new Rect(60, 665, 1160, 40), message.Length > 0 ? message : CampaignProgress.Error, small);
            if (confirmRestart) { GUI.enabled = true; DrawConfirmation(); }
            GUI.enabled = enabled; GUI.matrix = old;
        }
        void DrawHome() {
            GUI.DrawTexture(new Rect(470, 120, 750, 500), pictures[1], ScaleMode.ScaleToFit, true);
            GUI.Label(new Rect(65, 140, 480, 90), "砖与光", title);
            GUI.Label(new Rect(70, 245, 420, 70), "从第一块砖，到属于你的房子。", body);
            // ExitGUI ends this GUI event right after the state change, so the rest of the pass
            // does not draw or take clicks for the old page.
            if (Button(new Rect(70, 355, 300, 60), "开始游戏     →", true)) { page = 1; message = ""; GUIUtility.ExitGUI(); }
            if (Button(new Rect(70, 430, 300, 60), "继续已有工程")) { page = 2; message = ""; GUIUtility.ExitGUI(); }
            if (Button(new Rect(70, 505, 300, 60), "六角亭 · 装配试玩")) {
                // Enters the pavilion demo with destination 4, without Enter's lock and save
                // checks and without a fresh-start request.
                destination = 4; PavilionWorkshop.Selected = true; VillaWorkshop.Selected = false; FormworkWorkshop.Selected = false;
                SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex); GUIUtility.ExitGUI();
            }
            if (Button(new Rect(70, 580, 300, 60), "离开")) Application.Quit();
            GUI.Label(new Rect(850, 600, 360, 28), "砌砖 · 支模 · 浇筑 · 屋面 · 装饰", muted);
        }
        void DrawLevels() {
            GUI.Label(new Rect(60, 95, 700, 48), page == 1 ? "选择你的下一座房子" : "继续你的建造", heading);
            GUI.Label(new Rect(60, 149, 1050, 35), page == 1 ? "每一座房子，都从亲手落下的第一块砖开始。" : "每个关卡独立保存施工进度。", muted);
            // The content height reserves 178 units per level: a 158-unit card plus a 20-unit gap.
            // Rows are placed by level index, so on the continue page a level without a save
            // leaves an empty slot instead of closing the gap.
            levelScroll = GUI.BeginScrollView(new Rect(60, 205, 440, 370), levelScroll, new Rect(0, 0, 425, CampaignProgress.Levels.Length * 178));
            for (int i = 0; i < CampaignProgress.Levels.Length; i++) {
                CampaignLevel level = CampaignProgress.Levels[i];
                bool exists = CampaignProgress.ExistingSave(level.id) != null;
                if (page == 2 && !exists) continue;
                float y = i * 178;
                Fill(new Rect(0, y, 425, 158), i == selected ? new Color32(51, 72, 59, 255) : new Color32(29, 48, 40, 255));
                if (i == selected) Fill(new Rect(0, y, 4, 158), accent);
                GUI.DrawTexture(new Rect(10, y + 10, 170, 125), pictures[i], ScaleMode.ScaleToFit, true);
                GUI.Label(new Rect(185, y + 22, 220, 35), (i + 1).ToString("00") + " / " + level.title, body);
                GUI.Label(new Rect(185, y + 68, 220, 32), Status(i), muted);
                GUI.Label(new Rect(185, y + 108, 220, 30), i == 0 ? "砌墙与木结构屋顶" : "主体与装饰", small);
                // An invisible button covering the whole card makes every card clickable for
                // selection.
                if (GUI.Button(new Rect(0, y, 425, 158), GUIContent.none, GUIStyle.none)) {
                    selected = i; message = ""; GUIUtility.ExitGUI();
                }
            }
            GUI.EndScrollView();
            DrawDetail();
            if (Button(new Rect(60, 594, 210, 48), "← 返回主菜单")) { page = 0; message = ""; GUIUtility.ExitGUI(); }
        }
        void DrawDetail() {
            // selected can name a level without a save even on page 2, because it starts at 0; the
            // primary button then starts that level fresh.
            CampaignLevel level = CampaignProgress.Levels[selected];
            bool hasSave = CampaignProgress.ExistingSave(level.id) != null;
            string locked = level.LockedReason(CampaignProgress.Profile);
            Fill(new Rect(520, 205, 700, 425), new Color32(27, 45, 38, 255));
            GUI.DrawTexture(new Rect(820, 202, 380, 220), pictures[selected], ScaleMode.ScaleToFit, true);
            GUI.Label(new Rect(550, 226, 300, 45), level.title, heading);
            GUI.Label(new Rect(550, 286, 275, 85), level.description, muted);
            GUI.Label(new Rect(1065, 405, 130, 25), "建造示意", small);
            GUI.Label(new Rect(550, 378, 490, 55), "解锁条件  /  " + level.UnlockDescription(), body);
            GUI.Label(new Rect(550, 436, 620, 28), "完成目标", muted);
            GUI.Label(new Rect(550, 472, 620, 64), level.goal, body);
            // ANDed with the current state so the dialog's disabling still applies; a locked level
            // leaves the primary button disabled.
            GUI.enabled = GUI.enabled && locked.Length == 0;
            // Enter gets fresh = !hasSave, so this button never restarts a level that already has
            // a save; restarting goes through the dialog.
            if (Button(new Rect(550, 554, 390, 50), locked.Length > 0 ? locked + "后解锁" : (hasSave ? (Status(selected) == "已完成" ? "进入工地 · 查看或继续" : "继续建造") : "开始建造"), true)) { Enter(selected, !hasSave); GUIUtility.ExitGUI(); }
            // Resets to the enabled state OnGUI set, undoing the lock-based disabling for the
            // restart button.
            GUI.enabled = !confirmRestart;
            // Offered only for an unlocked level with a save; it only opens the dialog and enters
            // nothing.
            if (hasSave && locked.Length == 0 && Button(new Rect(956, 554, 235, 50), "重新开始")) { confirmRestart = true; GUIUtility.ExitGUI(); }
        }
        void DrawConfirmation() {
            Fill(new Rect(0, 0, 1280, 720), new Color(0, 0, 0, .78f));
            Fill(new Rect(370, 225, 540, 270), new Color32(40, 59, 48, 255));
            GUI.Label(new Rect(400, 252, 480, 45), "重新建造「" + CampaignProgress.Levels[selected].title + "」？", heading);
            GUI.Label(new Rect(400, 318, 475, 80), "本关施工进度将重新开始。已通关记录和已解锁关卡会保留。", body);
            if (Button(new Rect(400, 416, 215, 50), "取消")) { confirmRestart = false; GUIUtility.ExitGUI(); }
            // Confirming runs the fresh entry, which backs up the save first. The dialog closes
            // even if Enter fails, leaving its message at the bottom of the page.
            if (Button(new Rect(635, 416, 245, 50), "确认重新开始", true)) { Enter(selected, true); confirmRestart = false; GUIUtility.ExitGUI(); }
        }
        void OnDestroy() {
            // Each render texture is released and destroyed with the menu, and Start rebuilds them
            // after every reload.
            foreach (RenderTexture picture in pictures) if (picture) { picture.Release(); Destroy(picture); }
        }
        void BuildPictures() {
            // int.MinValue has only bit 31 set, so this light and the preview cameras affect layer
            // 31 alone. The clear camera, with mask 0, never shows these models.
            Light light = new GameObject("Menu model light").AddComponent<Light>();
            light.type = LightType.Directional; light.intensity = 1.3f; light.transform.rotation = Quaternion.Euler(45, -35, 0);
            light.cullingMask = int.MinValue;
            for (int i = 0; i < pictures.Length; i++) {
                Transform sample = new GameObject("Menu illustration " + i).transform;
                // Models sit 50 units apart from x = 100; each camera is about 14.6 units from its
                // own model and has a 30-unit far clip, which keeps the neighbouring model out of
                // its shot.
                sample.position = new Vector3(100 + i * 50, 0, 0);
                Material wall = WorkshopArt.Lit("Menu warm wall", new Color(.78f, .71f, .56f), .85f);
                Material roof = WorkshopArt.Lit("Menu clay roof", new Color(.48f, .22f, .13f), .85f);
                Material wood = WorkshopArt.Lit("Menu dark window", new Color(.13f, .23f, .20f), .85f);
                Material ground = WorkshopArt.Lit("Menu ground", new Color(.29f, .36f, .26f), .85f);
                // Level 0 gets a one-storey 4 × 3 house with 2.2-unit walls; any later level gets
                // a 5 × 3 house with 4.2-unit walls.
                float wallHeight = i == 0 ? 2.2f : 4.2f;
                float width = i == 0 ? 4 : 5; float depth = 3;
                PreviewBox(sample, "Plot", new Vector3(0, -.15f, 0), new Vector3(width + 2, .2f, depth + 2), ground);
                PreviewBox(sample, "House", new Vector3(0, wallHeight / 2, 0), new Vector3(width, wallHeight, depth), wall);
                PreviewBox(sample, "Door", new Vector3(.5f, .8f, -depth / 2 - .02f), new Vector3(.8f, 1.6f, .06f), wood);
                // Draws one row of front windows per storey, i + 1 rows spaced 2 units apart. Each
                // window gets a thin wall-coloured bar just in front of it. On level 0 the
                // right-hand window is skipped, leaving one window beside the door.
                for (int floor = 0; floor <= i; floor++) {
                    foreach (float x in new[] { -1.25f, 1.65f }) {
                        if (floor == 0 && x > 0 && i == 0) continue;
                        PreviewBox(sample, "Window", new Vector3(x, .95f + floor * 2, -depth / 2 - .04f), new Vector3(.7f, .8f, .08f), wood);
                        PreviewBox(sample, "Window cross", new Vector3(x, .95f + floor * 2, -depth / 2 - .1f), new Vector3(.035f, .8f, .02f), wall);
                    }
                }
                // Adds one side window per storey on the +x wall, 2 units apart.
                for (int floor = 0; floor <= i; floor++) PreviewBox(sample, "Side window", new Vector3(width / 2 + .03f, 1 + floor * 2, 0), new Vector3(.06f, .8f, 1), wood);
                // Only level 1 gets the band, at 2.2, between its two storeys.
                if (i == 1) PreviewBox(sample, "Floor band", new Vector3(0, 2.2f, 0), new Vector3(width + .16f, .14f, depth + .16f), wall);
                GameObject gableRoof = new GameObject("Roof");
                gableRoof.transform.SetParent(sample, false);
                // Eaves overhang 0.3 past the walls on each side; for level 0 the half-extents are
                // 2.3 by 1.8.
                float overhang = width / 2 + .3f, deepOverhang = depth / 2 + .3f;
                Mesh mesh = new Mesh();
                // Vertices 0–3 are the eave corners at wall-top height; 4 and 5 are the ridge
                // ends, 1.2 higher and running along x.
                mesh.vertices = new[] {
                    new Vector3(-overhang, wallHeight, -deepOverhang), new Vector3(overhang, wallHeight, -deepOverhang), new Vector3(-overhang, wallHeight, deepOverhang), new Vector3(overhang, wallHeight, deepOverhang),
                    new Vector3(-overhang, wallHeight + 1.2f, 0), new Vector3(overhang, wallHeight + 1.2f, 0)
                };
                // Six triangles: two per slope (0-4-1 and 1-4-5 at the front, 2-3-4 and 3-5-4 at
                // the back) and one per gable end (0-2-4 and 1-5-3).
                mesh.triangles = new[] { 0, 4, 1, 1, 4, 5, 2, 3, 4, 3, 5, 4, 0, 2, 4, 1, 5, 3 };
                mesh.RecalculateNormals(); gableRoof.AddComponent<MeshFilter>().sharedMesh = mesh;
                gableRoof.AddComponent<MeshRenderer>().sharedMaterial = roof;
                // Moves every part onto layer 31, the only layer the preview light and cameras
                // use.
                foreach (Transform t in sample.GetComponentsInChildren<Transform>()) t.gameObject.layer = 31;
                Camera camera = new GameObject("Menu preview camera " + i).AddComponent<Camera>();
                camera.cullingMask = int.MinValue; camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = Color.clear;
                // Uses a fixed diagonal offset and aims at half the wall height, so the taller
                // house stays centred in its frame.
                camera.transform.position = sample.position + new Vector3(8, 7, -10); camera.transform.LookAt(sample.position + Vector3.up * wallHeight / 2);
                camera.orthographic = true; camera.orthographicSize = 4.8f; camera.farClipPlane = 30;
                // Renders a single frame into a 900×600 texture and then disables the camera, so
                // each picture is a fixed snapshot.
                pictures[i] = new RenderTexture(900, 600, 24); camera.targetTexture = pictures[i]; camera.Render(); camera.enabled = false;
            }
        }
        static void PreviewBox(Transform root, string name, Vector3 at, Vector3 size, Material material) {
            // The position is applied afterwards as localPosition, so at is measured from the
            // part's parent rather than in world space.
            GameObject part = WorkshopArt.Box(name, Vector3.zero, size, material, root);
            part.transform.localPosition = at;
        }
    }

    public sealed class GameMenuTests : MonoBehaviour {
        /// <summary>
        /// Static so Begin runs only once, even though GameMenu.Start runs again after every scene
        /// reload during the test.
        /// </summary>
        static bool started;
        string Result { get { return System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "../menu-test-result.txt")); } }
        public static void Begin(GameMenu menu) {
            if (started) return; started = true;
            GameObject host = new GameObject("Isolated menu regression");
            // DontDestroyOnLoad keeps this host and its coroutine alive across the scene reloads
            // the test triggers.
            DontDestroyOnLoad(host); host.AddComponent<GameMenuTests>().StartCoroutine(RunGuarded(menu, host));
        }
        static System.Collections.IEnumerator RunGuarded(GameMenu menu, GameObject host) {
            // C# forbids yield return inside a try block that has a catch clause. So the inner
            // iterator is advanced by hand inside try/catch, and its yields are passed on outside
            // it. Any exception writes FAIL with its details and quits with code 1; finishing
            // writes PASS and quits with 0.
            GameMenuTests test = host.GetComponent<GameMenuTests>();
            System.Collections.IEnumerator run = test.Run(menu);
            while (true) {
                object yielded;
                try { if (!run.MoveNext()) break; yielded = run.Current; }
                catch (Exception error) {
                    System.IO.File.WriteAllText(test.Result, "FAIL: " + error);
                    Debug.LogException(error); Application.Quit(1); yield break;
                }
                yield return yielded;
            }
            System.IO.File.WriteAllText(test.Result, "PASS: default menu; locked villa; rank/purchase AND conditions; permanent completion JSON roundtrip; per-level isolated saves; complete-wall/lintel/roof and all-villa-task predicates; new/continue/restart flows; scene return; preview never completes; personal saves untouched.");
            Debug.Log("MENU_TEST_OK"); Application.Quit(0);
        }
        /// <summary>
        /// A false condition throws, and RunGuarded turns the throw into a FAIL result.
        /// </summary>
        static void Check(bool condition, string message) { if (!condition) throw new Exception(message); }
        System.Collections.IEnumerator Capture(string name) {
            // Waits for the end of frame so the screenshot includes the finished GUI, then lets
            // one more frame pass before continuing.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "../" + name + ".png")));
            yield return null;
        }
        System.Collections.IEnumerator Run(GameMenu menu) {
            // Refuses to run unless CampaignProgress.Root points away from persistentDataPath, so
            // the player's own saves are never touched.
            Check(CampaignProgress.MenuTest && CampaignProgress.Root != Application.persistentDataPath, "Test isolation missing");
            System.IO.Directory.CreateDirectory(CampaignProgress.Root);
            // Writes a default profile and drops the cache so every check starts from a new
            // player.
            CampaignProgress.Write(CampaignProgress.PathFor("player-profile.json"), JsonUtility.ToJson(new CampaignProfile()));
            CampaignProgress.ResetTestCache();
            CampaignProfile initial = CampaignProgress.Profile;
            Check(CampaignProgress.Levels.Length == 2, "Sandbox leaked into campaign");
            Check(CampaignProgress.Levels[0].LockedReason(initial) == "" && CampaignProgress.Levels[1].LockedReason(initial) != "", "Initial unlock rules");
            Check(!menu.Enter(1, true), "Locked level entered");
            // A made-up level needing rank 2, a purchase and a completed prerequisite. Each
            // condition is removed in turn to show that all three must hold.
            CampaignLevel required = new CampaignLevel { rank = 2, product = "future-pack", prerequisite = "cottage" };
            initial.rank = 2; initial.purchases.Add("future-pack"); Check(required.LockedReason(initial) != "", "Prerequisite missing");
            initial.completed.Add("cottage"); Check(required.LockedReason(initial) == "", "Combined entitlement rejected");
            initial.rank = 1; Check(required.LockedReason(initial) != "", "Master rank ignored");
            initial.rank = 2; initial.purchases.Clear(); Check(required.LockedReason(initial) != "", "Purchase ignored");
            // The changes above were made only to the cached profile in memory; resetting rereads
            // the default profile file before the screenshots.
            CampaignProgress.ResetTestCache(); yield return Capture("menu-home");
            menu.page = 1; menu.selected = 1; yield return Capture("menu-locked-villa");

            // Completion is persisted and then reread before unlocking the
            // next campaign level.
            Check(CampaignProgress.Complete("cottage"), "Completion write failed");
            // Rereading from disk shows the unlock comes from the saved file and not from the
            // in-memory profile.
            CampaignProgress.ResetTestCache();
            Check(CampaignProgress.Levels[1].LockedReason(CampaignProgress.Profile) == "", "Completion did not survive reload");
            yield return Capture("menu-unlocked-villa");

            // New cottage -> play/save -> menu -> Continue -> menu -> confirmed restart.
            Check(menu.Enter(0, true), "New cottage rejected");
            // Three frames let the scene reload and the new components run Start before they are
            // searched for.
            yield return null; yield return null; yield return null;
            Workshop cottage = FindObjectOfType<Workshop>();
            Check(cottage && cottage.enabled, "Cottage did not initialize");
            cottage.TestCampaignPredicates();
            // Saves with day 7 so the continue step can tell loaded state from a fresh start.
            cottage.TestMenuSave(7);
            Check(System.IO.File.Exists(CampaignProgress.SavePath("cottage")), "New cottage was not saved");
            GameMenu.ReturnToMenu(); yield return null; yield return null; yield return null;
            // The reload destroyed the earlier GameMenu, so the reference has to be fetched again.
            menu = FindObjectOfType<GameMenu>(); Check(menu, "Return to menu failed");
            menu.page = 2; yield return Capture("menu-load");
            Check(menu.Enter(0, false), "Continue cottage rejected");
            yield return null; yield return null; yield return null;
            cottage = FindObjectOfType<Workshop>(); Check(cottage && cottage.enabled, "Continue cottage failed");
            Check(cottage.TestMenuDay == 7, "Continue discarded saved cottage state");
            GameMenu.ReturnToMenu(); yield return null; yield return null; yield return null;
            // Sets the dialog flag directly for the screenshot, then enters fresh as the confirm
            // button would.
            menu = FindObjectOfType<GameMenu>(); menu.page = 1; menu.confirmRestart = true;
            yield return Capture("menu-restart-confirm");
            Check(menu.Enter(0, true), "Restart cottage rejected");
            yield return null; yield return null; yield return null;
            // A restart must keep the completion record, reset the day to 1, and leave a backup.
            // The pattern must match the name Enter forms from the existing save path.
            Check(CampaignProgress.Profile.completed.Contains("cottage"), "Restart revoked permanent unlock");
            Check(FindObjectOfType<Workshop>().TestMenuDay == 1, "Restart did not reset cottage state");
            Check(System.IO.Directory.GetFiles(CampaignProgress.Root, "house-v6.json.restart-*.bak").Length != 0, "Restart backup missing");

            // Now both real levels have independent saves, then switch between them.
            GameMenu.ReturnToMenu(); yield return null; yield return null; yield return null;
            menu = FindObjectOfType<GameMenu>(); Check(menu.Enter(1, true), "New villa rejected");
            yield return null; yield return null; yield return null;
            VillaWorkshop villa = FindObjectOfType<VillaWorkshop>();
            Check(villa && villa.enabled, "Villa did not initialize");
            villa.TestCampaignPredicates();
            villa.TestMenuSave(9);
            // Both files must exist together, showing the villa save did not replace the cottage
            // save.
            Check(System.IO.File.Exists(CampaignProgress.SavePath("villa")) && System.IO.File.Exists(CampaignProgress.SavePath("cottage")), "Level saves not independent");
            GameMenu.ReturnToMenu(); yield return null; yield return null; yield return null;
            menu = FindObjectOfType<GameMenu>(); menu.page = 2; menu.selected = 1;
            yield return Capture("menu-two-saves");
            Check(menu.Enter(1, false), "Continue villa rejected");
            yield return null; yield return null; yield return null;
            Check(FindObjectOfType<VillaWorkshop>(), "Villa reload failed");
            // Day 9 matches the villa's earlier TestMenuSave(9), so continuing kept the villa
            // state.
            Check(FindObjectOfType<VillaWorkshop>().TestMenuDay == 9, "Continue discarded saved villa state");
        }
    }
}
