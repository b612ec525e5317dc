/*
 * Builds the brickwork and concrete parts of a two-storey villa, watches for campaign completion,
 * draws the cheat and system IMGUI panels, lists lintel casting specs, gathers process rewards and
 * connects a SiteDay's callbacks to this workshop. BuildMasonry lays each course through
 * BondBrick, which files every brick in `courses` under its top height, so a brick placed later
 * finds the bricks below it by looking up its own bottom height. After each storey's bricks,
 * columns, toothing, ring beams and a slab are added, and the slab's supports receive that
 * storey's non-retired bricks.
 */
namespace Brickwork
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Rendering;

    public partial class VillaWorkshop : MonoBehaviour
    {
        /// <summary>
        /// Vertical pitch of one brick course. BuildMasonry steps rows by it, and WorkerCandidates
        /// divides by it to turn a brick height back into a row index.
        /// </summary>
        const float CourseHeight = 0.063f;
        /// <summary>
        /// The slab's bottom sits this far below the storey's column top, e.g. 3.33 - 0.12 = 3.21
        /// for the first floor.
        /// </summary>
        const float FloorSlabThickness = 0.120f;
        /// <summary>
        /// Unscaled time at which LateUpdate may next test completion.
        /// </summary>
        float nextCampaignCheck;
        /// <summary>
        /// completionObserved marks that a baseline has been taken. previouslyComplete holds the
        /// last result, so the celebration only fires on a change from incomplete to complete, not
        /// when a finished save is loaded.
        /// </summary>
        bool completionObserved, previouslyComplete;
        SiteDay siteDay;
        Vector2 utilityScroll;
        Material brickOutlineMat;

        Part activeCraft, roofBed;
        bool propagating;
        int viewLayer, craftCategory;
        Vector2 panelScroll;
        GameObject outlineRoot;
        Material formWood, lineMat;
        Dictionary<Part, HashSet<Part>> dependencyIndex;
        float drainProgress;
        string floorFormworkKey;
        FormworkPlan.State manualFloor;
        bool manualFloorReady;
        Transform automaticRing, automaticUpperRing, manualFloorView;
        const float FoundationGrade = -0.06f;
        const float PitBottom = -0.58f;
        Part backfill;
        Material soilMaterial, soilPreview, soilHover, soilSolidHover;
        const float SoilCompactSeconds = 1.2f;
        float compactProgress;
        bool compactNeedsRelease;
        const float DrainGap = 0.035f;
        const float DrainRadius = 0.04f;
        const float UpperDrainX = 3.588f;
        const float LowerDrainX = 3.665f;
        const float BandDrainX = 3.905f;
        FormworkWorkshop materialWorkshop;
        bool installingCast, liveIntegrationTest;
        const float BrickPressSeconds = 0.4f;
        bool readyMasonry;
        int taskPage, completedCount, packageDone, packageTotal, visibleTotal;
        Part upperGutter, gutterArtSource;
        List<Part> gutterMembers;
        public static bool Selected;
        Camera view;
        Font font;
        Material concrete, plaster, stone, steel, tile, waterproof, guide;
        float hold;
        bool preview, testing;

        void LateUpdate()
        {
            // Throttled to once per second of unscaled time, so it keeps running when timeScale is
            // zero. It is skipped entirely while testing.
            if (testing || Time.unscaledTime < nextCampaignCheck) return;
            nextCampaignCheck = Time.unscaledTime + 1;
            bool complete = CampaignComplete();
            // The first check only records the current state, so a villa that is already complete
            // does not celebrate on load.
            if (!completionObserved)
            {
                completionObserved = true;
                previouslyComplete = complete;
            }
            if (complete && !previouslyComplete)
                CompletionCelebration.Show(gameObject, "两层宅邸",
                    "从地基到屋顶，每一步都留下了你的努力。", "全部施工完成，尽情欣赏你的作品吧！");
            previouslyComplete = complete;
            // Campaign completion is recorded only after Save returns true. If the save fails, the
            // next one-second check tries again because the villa is still complete and not yet
            // listed.
            if (!complete || CampaignProgress.Profile.completed.Contains("villa") || !Save()) return;
            CampaignProgress.Complete("villa");
        }
        bool CampaignComplete()
        {
            // An empty part list or preview mode never counts as complete. TestCampaignPredicates
            // asserts both cases.
            if (parts.Count == 0 || preview) return false;
            // Every part that is not omitted must be done, decorations included.
            foreach (var p in parts)
                if (!Omitted(p) && !p.done) return false;
            return true;
        }

        void DrawCheatPanel()
        {
            // The whole panel is hidden unless the tuning flag enables cheat tools.
            if (!GameplayTuning.Current.showCheatTools) return;
            GUI.Box(CottageTools.Panel, "");
            if (GUI.Button(CottageTools.Close, "×"))
            {
                OpenVillaTool(-1);
                // Ends this IMGUI pass right after the tool closes, so the rest of the panel is
                // not laid out with stale state.
                GUIUtility.ExitGUI();
            }
            GUILayout.BeginArea(new Rect(CottageTools.Panel.x + 16, 58, 308, CottageTools.Panel.height - 65));
            GUILayout.Label("作弊 / 测试工具", new GUIStyle(GUI.skin.label) { fontSize = 23 });
            if (siteDay) siteDay.DrawTomorrowButton();
            if (GUILayout.Button("快速砌墙 · 本次最多 1000 块")) AutoLayBricks();
            // The original enabled state is kept so each conditional button can be disabled and
            // the state restored afterwards.
            bool old = GUI.enabled;
            // Skipping the first floor needs live materials, floor stage 0, an unfinished slab
            // whose supports are ready, and one of three things: no SiteDay, a slab step below 5,
            // or no cure time remaining.
            GUI.enabled = old && !preview && LiveMaterials && materials.floor == 0 &&
                !IsFinished(FirstFloorConcrete) && SupportsReady(FirstFloorConcrete) &&
                (!siteDay || FirstFloorConcrete.step < 5 || CureRemaining(FirstFloorConcrete) <= 0);
            if (GUILayout.Button("跳过一楼楼板施工（作弊）"))
            {
                CheatFirstFloor();
                GUIUtility.ExitGUI();
            }
            // Skipping the second floor requires the first slab finished (floor stage 1), and
            // upperGutter not yet finished with its supports ready.
            GUI.enabled = old && !preview && LiveMaterials && materials.floor == 1 && IsFinished(FirstFloorConcrete) &&
                !IsFinished(upperGutter) && SupportsReady(upperGutter);
            if (GUILayout.Button("跳过二楼楼板施工（作弊）"))
            {
                CheatSecondFloor();
                GUIUtility.ExitGUI();
            }
            GUI.enabled = old;
            // Any in-progress craft and masonry are cancelled before toggling preview, so no
            // half-done action carries across the switch.
            if (GUILayout.Button(preview ? "返回施工" : "查看完工效果"))
            {
                CancelCraft();
                CancelMasonry();
                preview = !preview;
                Refresh();
            }
            GUILayout.EndArea();
        }

        internal int TestMenuDay { get { return siteDay.state.day; } }
        internal void TestMenuSave(int day)
        {
            // Usable only while the menu test mode is active. It overwrites the day and then
            // requires the save to succeed.
            if (!CampaignProgress.MenuTest) throw new InvalidOperationException();
            siteDay.state.day = day;
            if (!Save()) throw new Exception("Villa save failed");
        }

        /// <summary>
        /// Checks CampaignComplete in four situations: nothing done, all done, all done but in
        /// preview, and one decoration left undone. The finally block restores every done flag and
        /// the preview flag, even when a check throws.
        /// </summary>
        internal void TestCampaignPredicates()
        {
            if (!CampaignProgress.MenuTest) throw new InvalidOperationException();
            // The snapshot is taken by index, so the part list must not be reordered during the
            // test.
            var savedDone = new bool[parts.Count];
            for (int i = 0; i < parts.Count; i++) savedDone[i] = parts[i].done;
            bool savedPreview = preview;
            try
            {
                // Expects to run on a villa that is not yet complete; otherwise this first check
                // throws.
                if (CampaignComplete()) throw new Exception("Empty villa completed");
                foreach (var p in parts) p.done = true;
                if (!CampaignComplete()) throw new Exception("Completed villa not detected");
                preview = true;
                if (CampaignComplete()) throw new Exception("Preview awarded completion");
                preview = false;
                // Requires at least one non-omitted decoration part to reopen.
                parts.Find(p => !Omitted(p) && Decoration(p)).done = false;
                if (CampaignComplete()) throw new Exception("Unfinished decoration accepted");
            }
            finally
            {
                for (int i = 0; i < parts.Count; i++) parts[i].done = savedDone[i];
                preview = savedPreview;
            }
        }

        /// <summary>
        /// A negative coins value means the workshop's own coin count is used. Without a SiteDay,
        /// the day shows as 1 and experience as 0.
        /// </summary>
        public void DrawSiteStatus(int coins = -1)
        {
            SiteStatusHUD.Draw(siteDay ? siteDay.state.day : 1,
                (decorationWork ? "装饰工程\n" : "主体结构\n") + packageDone + "/" + packageTotal,
                coins >= 0 ? coins : materials.coins,
                siteDay ? siteDay.state.experience : 0);
        }

        void DrawUtilityPanel(int tool)
        {
            GUI.Box(CottageTools.Panel, "");
            if (GUI.Button(CottageTools.Close, "×"))
            {
                OpenVillaTool(-1);
                GUIUtility.ExitGUI();
            }
            GUILayout.BeginArea(new Rect(CottageTools.Panel.x + 16, 58, 308, CottageTools.Panel.height - 65));
            utilityScroll = GUILayout.BeginScrollView(utilityScroll);
            GUILayout.Label("系统", new GUIStyle(GUI.skin.label) { fontSize = 23 });
            GUILayout.Space(8);
            GUILayout.Label("查看模式", new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold });
            if (GUILayout.Button(showGuides ? "轮廓 G：开" : "轮廓 G：关"))
            {
                showGuides = !showGuides;
                Refresh();
            }
            // Buttons and layer numbers are paired by index, so the displayed order (0, 2, 1, 3)
            // differs from the numeric layer order.
            string[] views = { "正常模式", "显示挂件", "主体结构", "钢筋" };
            int[] layers = { 0, 2, 1, 3 };
            for (int i = 0; i < views.Length; i++)
            {
                // In preview, no view is ticked and every button is enabled, so picking any view
                // leaves preview.
                bool selected = viewLayer == layers[i] && !preview;
                GUI.enabled = viewLayer != layers[i] || preview;
                if (GUILayout.Button((selected ? "✓ " : "") + views[i]))
                {
                    CancelCraft();
                    CancelMasonry();
                    preview = false;
                    viewLayer = layers[i];
                    Refresh();
                }
            }
            GUI.enabled = true;
            if (viewLayer != 0) GUILayout.Label("观察模式：施工暂停，选择正常模式恢复施工。");
            GUILayout.Space(10);
            GUILayout.Label("存档", new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold });
            if (GUILayout.Button("保存")) Save();
            if (GUILayout.Button("返回主菜单"))
            {
                // The game returns to the menu only if the save succeeded; either way, the GUI
                // pass ends.
                if (Save()) GameMenu.ReturnToMenu();
                GUIUtility.ExitGUI();
            }
            PanelColorControls.Draw();
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Second-storey specs are appended after the first-storey list, and ids continue from its
        /// count. For example, five first-storey lintels make the first upper lintel id 6.
        /// </summary>
        public static List<LintelCasting.Spec> AllStoreyLintels()
        {
            List<LintelCasting.Spec> result = FirstStoreyLintels();
            int id = result.Count + 1;
            for (int side = 0; side < 4; side++)
            {
                int index = 0;
                foreach (Rect opening in OpeningsFor(side, 1))
                {
                    index++;
                    // Side 0 is named a front window and every other side a rear window. Length
                    // and height match BuildMasonry: 0.25 overhang on each side and two 0.063
                    // courses.
                    result.Add(new LintelCasting.Spec
                    {
                        id = id++, name = "二层" + (side == 0 ? "前窗" : "后窗") +
                            "过梁 " + index, length = opening.width + 0.5f, height = 0.126f
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Ids start at 1. On side 0, the first opening is named the entrance-door lintel and the
        /// later ones front-window lintels.
        /// </summary>
        public static List<LintelCasting.Spec> FirstStoreyLintels()
        {
            var result = new List<LintelCasting.Spec>();
            int id = 1;
            for (int side = 0; side < 4; side++)
            {
                int index = 0;
                foreach (Rect opening in OpeningsFor(side, 0))
                {
                    index++;
                    // The nested conditional names side-0 openings by position only, while the
                    // other sides carry a running index per side.
                    result.Add(new LintelCasting.Spec
                    {
                        id = id++, name = side == 0 ? index == 1 ? "入户门过梁" : "前窗过梁" : "后窗过梁 " + index,
                        length = opening.width + 0.5f, height = 0.126f
                    });
                }
            }
            return result;
        }

        void AwardProcesses()
        {
            // No rewards are paid without a SiteDay or while previewing.
            if (!siteDay || preview) return;
            CollectProcessRewards().Pay(siteDay.state, siteDay.NotifyReward);
        }
        /// <summary>
        /// Builds one reward entry per qualifying part, each with a string key, a flag saying
        /// whether it is earned, an amount and a label. Lintel rewards are then added from the
        /// material state.
        /// </summary>
        ProcessRewards CollectProcessRewards()
        {
            var rewards = new ProcessRewards();
            foreach (var p in parts)
            {
                // Parts owned by another part, bricks, lintels, manual, tile and coat work, and
                // automatically finished targets earn nothing here.
                if (Omitted(p) || p.owner != null || p.brick || p.lintel ||
                    p.craft == Craft.Manual || IsTile(p) || p.craft == Craft.Coat || AutoFinishTarget(p, false)) continue;
                // Backfill yields two rewards: filling, earned once step reaches 1, and
                // compacting, earned only when done.
                if (p == backfill)
                {
                    rewards.Add("villa:backfill", p.done || p.step >= 1, 200, "泥土回填");
                    rewards.Add("villa:compact", p.done, 200, "泥土夯实");
                    continue;
                }
                // Concrete earns formwork once step passes 1 and pouring once step passes 3. For
                // example, step 2 has earned formwork but not the pour. Floor-slab formwork pays
                // 400; everything else pays 200.
                if (p.craft == Craft.Concrete)
                    foreach (int rewardStep in new[] { 1, 3 })
                        rewards.Add("villa:concrete:" + p.id + ":" + rewardStep,
                            p.done || p.step > rewardStep, rewardStep == 1 && IsFloorSlab(p) ? 400 : 200,
                            p.go.name + (rewardStep == 1 ? "支模" : "浇筑"));
                else
                    rewards.Add("villa:trade:" + p.stage + ":" + (p.brick ? "masonry" : p.craft.ToString()), p.done, 200,
                        p.craft == Craft.Coat ? "刷墙" :
                        p.craft == Craft.Tile || p.craft == Craft.Ridge ? "屋面铺瓦" :
                        p.craft == Craft.Stone ? "大理石安装" :
                        p.craft == Craft.Rail ? "龙骨安装" :
                        p.craft == Craft.Clip ? "挂件安装" : "构件安装");
            }
            rewards.Lintels(materials, "villa");
            return rewards;
        }

        void InitializeDay(bool allowTest = false)
        {
            // Skipped in test mode unless a caller explicitly allows it.
            if (testing && !allowTest) return;
            siteDay = SiteDay.Attach(gameObject);
            siteDay.candidates = () => WorkerCandidates(false);
            siteDay.scaffoldCandidates = () => WorkerCandidates(true);
            siteDay.place = id =>
            {
                // A worker may not place the brick the player is currently working on. The sound
                // plays only when Complete succeeds.
                if (id == working) return false;
                bool done = Complete(id);
                if (done) sound.Play(false, false);
                return done;
            };
            siteDay.checkProcessRewards = () =>
            {
                AwardProcesses();
            };
            // Scaffolds for floor 0 stand at the pit bottom (-0.58); higher floors stand at
            // foundation grade (-0.06).
            siteDay.scaffoldGround = item => item.floor < 1 ? PitBottom : FoundationGrade;
            siteDay.decorationUnlocked = () => structureReady;
            siteDay.marbleCandidates = WorkerMarbleCandidates;
            siteDay.placeMarble = PlaceWorkerMarble;
            siteDay.coatCandidates = WorkerCoatCandidates;
            siteDay.placeCoat = PlaceWorkerCoat;
            siteDay.tileCandidates = WorkerTileCandidates;
            siteDay.placeTile = PlaceWorkerTile;
            siteDay.nextDay = RefreshCuring;
            // Captured by the batch closure: batch(true) stores the current bulkTesting and sets
            // it, and batch(false) restores it and refreshes. Calls must therefore come in
            // true/false pairs.
            bool previousBulk = false;
            siteDay.batch = fast =>
            {
                if (fast)
                {
                    previousBulk = bulkTesting;
                    bulkTesting = true;
                    return;
                }
                bulkTesting = previousBulk;
                Refresh();
            };
            siteDay.save = () => Save();
            siteDay.cancelWork = () =>
            {
                CancelCraft();
                CancelMasonry();
            };
            // Lintel work counts as blocked while any cast slot is unfinished yet already has its
            // supports ready.
            siteDay.lintelBlocked = () =>
            {
                foreach (var slot in castSlots)
                    if (!slot.Value.done && SupportsReady(slot.Value)) return true;
                return false;
            };
        }

        /// <summary>
        /// With all set (scaffold planning), every full-size, non-omitted brick is returned
        /// whatever its state. Otherwise only undone, available bricks other than the one being
        /// worked are returned.
        /// </summary>
        List<WorkerBrick> WorkerCandidates(bool all = false)
        {
            var result = new List<WorkerBrick>();
            foreach (var p in masonry)
                if (p.brick && !p.small && !Omitted(p) && (all || (!p.done && p.id != working && Available(p, 0))))
                    result.Add(new WorkerBrick
                    {
                        id = p.id, wall = p.wallSide, row = p.stage * 48 + Mathf.FloorToInt((p.centre.y - (p.stage == 0 ? 0.24f : 3.33f)) / CourseHeight),
                        position = p.centre, floor = p.stage == 0 ? 0.24f : 3.33f
                    });
            return result;
        }

        BrickPhase phase;
        float spreadMin, spreadMax, press, scrape;
        bool instant, bulkTesting;
        Material mortar;
        Material[] brickMaterials;
        GameObject wetBed;
        WorkshopSound sound;

        float rebarProgress;
        bool rebarNeedsRelease;
        Material rebarHighlight;

        bool roofCapTargetsBuilt;

        float tileProgress, tileHammer;
        HashSet<Part> paintWithDependents = new HashSet<Part>();

        bool decorationWork, showTasks, structureReady;

        /// <summary>
        /// Lays two storeys course by course. The first storey uses 45 rows from 0.24, the second
        /// 43 rows from 3.33, each row 0.063 high. It adds columns, toothing, ring beams and the
        /// slab after each storey. The slab becomes lowerSlab, which the next storey's first
        /// course depends on.
        /// </summary>
        void BuildMasonry()
        {
            // Null for the first storey, so its first course has no slab dependency.
            Part lowerSlab = null;
            for (int storey = 0; storey < 2; storey++)
            {
                float bottom = storey == 0 ? 0.24f : 3.33f;
                int rows = storey == 0 ? 45 : 43;
                // Marks where this storey's parts begin, so the slab can later collect them as
                // supports.
                int firstPart = parts.Count;
                for (int row = 0; row < rows; row++)
                {
                    float y0 = bottom + row * CourseHeight, y1 = y0 + CourseHeight;
                    // Odd rows are header courses with one 0.24-deep lane; even rows are
                    // stretchers in two lanes. bond trims 0.0625 from both run ends on rows 0-3,
                    // 8-11 and so on, and not on rows 4-7 and 12-15. For example, row 5 gives
                    // (5/4) % 2 = 1, so no trim.
                    bool stagger = row % 2 == 1;
                    float bond = (row / 4) % 2 == 0 ? 0.0625f : 0;
                    for (int side = 0; side < 4; side++)
                    {
                        // Sides 0 and 1 run along X with half-length 3.25; sides 2 and 3 run along
                        // Z with half-length 2.25.
                        float half = side < 2 ? 3.25f : 2.25f;
                        var runs = new List<Vector2> { new Vector2(-half + bond, half - bond) };
                        foreach (Rect opening in OpeningsFor(side, storey))
                        {
                            // A course is cut where its bottom lies inside the opening. The two
                            // courses above the opening (0.126) are cut 0.25 wider on each side to
                            // leave room for the lintel.
                            bool doorOrWindow = y0 >= opening.yMin - 0.001f && y0 < opening.yMax - 0.001f;
                            bool lintelCourse = y0 >= opening.yMax - 0.001f &&
                                y0 < opening.yMax + 0.126f - 0.001f;
                            if (doorOrWindow || lintelCourse)
                            {
                                float reach = lintelCourse ? 0.25f : 0;
                                float a = opening.xMin - reach, b = opening.xMax + reach;
                                var next = new List<Vector2>();
                                foreach (var run in runs)
                                {
                                    // Subtracts the interval [a, b] from each run, keeping any
                                    // left and right remnants. For example, run (-3.25, 3.25)
                                    // minus (-0.5, 0.5) leaves (-3.25, -0.5) and (0.5, 3.25).
                                    if (b <= run.x || a >= run.y) { next.Add(run); continue; }
                                    if (a > run.x) next.Add(new Vector2(run.x, a));
                                    if (b < run.y) next.Add(new Vector2(b, run.y));
                                }
                                runs = next;
                            }
                            // At the course starting exactly at the opening's top, one lintel is
                            // placed across the widened gap, two courses tall.
                            if (Mathf.Abs(y0 - opening.yMax) < 0.001f)
                                BondBrick(side, storey, opening.xMin - 0.25f, opening.xMax + 0.25f,
                                    y0, y0 + 0.126f, 0, false, true, lowerSlab);
                        }
                        foreach (var run in runs)
                        {
                            float x = run.x;
                            // Header rows start with a 0.0625 piece and then continue in 0.125
                            // steps; stretcher rows use 0.25 throughout. The last brick is clipped
                            // to the run end by Mathf.Min.
                            float firstLength = stagger ? 0.125f : 0.25f;
                            bool nextStaggered = true;
                            while (x < run.y - 0.001f)
                            {
                                float xEnd = Mathf.Min(run.y, x + (stagger && nextStaggered ? 0.0625f : firstLength));
                                for (int lane = 0; lane < (stagger ? 1 : 2); lane++)
                                {
                                    BondBrick(side, storey, x, xEnd, y0, y1, lane, stagger, false, lowerSlab);
                                    // Bricks in first-storey row 44 (the ring-beam row) are still
                                    // created and filed in courses, but are marked retired and
                                    // left out of the slab's supports.
                                    if (storey == 0 && row == 44) parts[parts.Count - 1].retired = true;
                                }
                                x = xEnd;
                                nextStaggered = false;
                            }
                        }
                    }
                }
                var newBricks = parts.GetRange(firstPart, parts.Count - firstPart).FindAll(p => !p.retired);
                // beamBottom is 0.24 + 44 * 0.063 = 3.012 for the first storey and 3.33 + 43 *
                // 0.063 = 6.039 for the second, just above its last row (42).
                int beamRow = storey == 0 ? 44 : 43;
                float beamBottom = bottom + beamRow * CourseHeight;
                float columnTop = storey == 0 ? 3.33f : 6.33f, slabBottom = columnTop - FloorSlabThickness;
                // Four corner columns at (±3.375, ±2.375) rise from the storey bottom to
                // beamBottom.
                for (int x = -1; x <= 1; x += 2)
                    for (int z = -1; z <= 1; z += 2)
                        Box("四角构造柱", new Vector3(x * 3.375f, (bottom + beamBottom) / 2, z * 2.375f),
                            new Vector3(.25f, beamBottom - bottom, .25f), concrete, storey);
                // Toothing blocks start every 8 rows and are 4 courses tall, clipped at the beam.
                // For example, second-storey row 40 gets min(4, 3) = 3 courses.
                for (int row = 0; row < beamRow; row += 8)
                {
                    float height = Mathf.Min(4, beamRow - row) * CourseHeight;
                    float center = bottom + row * CourseHeight + height / 2;
                    foreach (int xSign in new[] { -1, 1 })
                        foreach (int zSign in new[] { -1, 1 })
                        {
                            Box("构造柱马牙槎", new Vector3(xSign * 3.21875f, center, zSign * 2.38f),
                                new Vector3(.0625f, height, .24f), concrete, storey);
                            Box("构造柱马牙槎", new Vector3(xSign * 3.38f, center, zSign * 2.21875f),
                                new Vector3(.24f, height, .0625f), concrete, storey);
                        }
                }
                // Ring beams close all four sides between beamBottom and the column top.
                foreach (int side in new[] { -1, 1 })
                {
                    Box("楼层圈梁", new Vector3(0, (beamBottom + columnTop) / 2, side * 2.38f),
                        new Vector3(7, columnTop - beamBottom, .24f), concrete, storey);
                    Box("楼层圈梁", new Vector3(side * 3.38f, (beamBottom + columnTop) / 2, 0),
                        new Vector3(.24f, columnTop - beamBottom, 4.52f), concrete, storey);
                }
                Box(storey == 0 ? "一层顶楼板" : "二层顶楼板", new Vector3(0, slabBottom + .06f, 0),
                    new Vector3(6.52f, FloorSlabThickness, 4.52f), concrete, storey);
                // The slab is the last part Box added. It becomes the dependency for the next
                // storey's first course.
                lowerSlab = parts[parts.Count - 1];
                lowerSlab.supports.AddRange(newBricks);
            }
            // A 14 by 6 grid of 0.5 panels covers the upper front and rear faces from x -3.25 and
            // y 3.49, skipping cells inside openings. Two full-height panels cover the side faces.
            for (int iy = 0; iy < 6; iy++)
                for (int ix = 0; ix < 14; ix++)
                {
                    float fx = -3.25f + ix * .5f, fy = 3.49f + iy * .5f;
                    if (!FrontOpening(fx, fy)) FinishPanel(new Vector3(fx, fy, -2.507f), new Vector3(.5f, .5f, .012f));
                    if (!RearOpening(fx, fy)) FinishPanel(new Vector3(fx, fy, 2.507f), new Vector3(.5f, .5f, .012f));
                }
            foreach (int side in new[] { -1, 1 })
                FinishPanel(new Vector3(side * 3.507f, 4.74f, 0), new Vector3(.012f, 3, 5.025f));
        }

        /// <summary>
        /// Creates one brick or lintel through Box, then sets its wall, orientation, footprint cell
        /// and dependencies, and files it in courses by its top height.
        /// </summary>
        void BondBrick(int side, int floor, float left, float right, float bottom,
            float top, int lane, bool header, bool lintel, Part lowerSlab)
        {
            bool xSide = side < 2;
            // Lintels and headers span the full 0.24 wall; stretchers are 0.115 deep.
            float normal = lintel ? .24f : header ? .24f : .115f;
            float offsetSign = side == 0 || side == 2 ? -1 : 1;
            // Sides 0 and 2 lie on the negative axis. Stretcher lanes sit 0.0625 either side of
            // the wall's centre line.
            float wallOffset = offsetSign * (side < 2 ? 2.38f : 3.38f) + (!lintel && !header ? (lane == 0 ? -.0625f : .0625f) : 0);
            Vector3 center = xSide ? new Vector3((left + right) / 2, (bottom + top) / 2, wallOffset)
                : new Vector3(wallOffset, (bottom + top) / 2, (left + right) / 2);
            float length = right - left;
            // Bricks are shrunk by 0.01 to leave a visible joint; lintels keep their full size.
            float outerMargin = lintel ? 0 : .01f;
            Vector3 size = xSide ? new Vector3(length - outerMargin, top - bottom - outerMargin, normal)
                : new Vector3(normal, top - bottom - outerMargin, length - outerMargin);
            Material material = lintel ? concrete : brickMaterials[WorkshopArt.Variant(parts.Count, 6)];
            Box(lintel ? "门窗混凝土过梁" : header ? "丁砖 · 横贯240墙" : "顺砖 · 双排115",
                center, size, material, floor);
            Part p = parts[parts.Count - 1];
            p.brick = !lintel; p.lintel = lintel; p.wallSide = side;
            p.alongX = lintel ? xSide : (header ? !xSide : xSide);
            // cell is the unshrunk footprint used for the overlap tests with the course below; a
            // stretcher cell is 0.125 deep.
            p.centre = center; p.size = size; p.cell = new Bounds(center,
                xSide ? new Vector3(length, top - bottom, lintel || header ? .24f : .125f)
                      : new Vector3(lintel || header ? .24f : .125f, top - bottom, length));
            // Small pieces are excluded from outlines and worker lists. For example, a 0.0625-long
            // stretcher end gives 0.0525 × 0.053 × 0.115 ≈ 0.00032, below the limit, while a full
            // 0.25 stretcher gives about 0.00146.
            p.small = !lintel && size.x * size.y * size.z < 0.00043884f;
            // Heights are keyed as rounded ten-thousandths, so one course's bottom matches the top
            // key of the course below despite float error. For example, 0.303 maps to 3030.
            int key = Mathf.RoundToInt(bottom * 10000);
            List<Part> support;
            if (courses.TryGetValue(key, out support))
                foreach (var previous in support)
                    if (IntersectsXZ(p.cell, previous.cell)) AddDependency(p, previous);
            float baseY = floor == 0 ? .24f : 3.33f;
            // The first course of each storey depends on the slab beneath it, when one exists.
            if (Mathf.Abs(bottom - baseY) < .001f && lowerSlab != null) AddDependency(p, lowerSlab);
            // Any brick above the storey base that found nothing under it throws, so gaps in the
            // bond are caught while building.
            if (bottom > baseY + .001f && p.supports.Count == 0) throw new Exception("240 wall unsupported: " + center);
            int topKey = Mathf.RoundToInt(top * 10000);
            if (!courses.ContainsKey(topKey)) courses[topKey] = new List<Part>();
            courses[topKey].Add(p);
            masonry.Add(p);
        }

        /// <summary>
        /// Shows a rectangle under each brick the player may lay now. It hides the rectangle for
        /// the working brick during pressing. The LineRenderer is created once per brick and then
        /// only switched on and off.
        /// </summary>
        void RefreshBrickOutline(Part p)
        {
            bool candidate = !p.done && !preview && !p.small && showGuides && viewLayer == 0 && InWorkPackage(p) &&
                Available(p, 0) && (working != p.id || phase != BrickPhase.Press);
            if (candidate && !p.marker)
            {
                if (!brickOutlineMat) brickOutlineMat = WorkshopArt.Lit("可砌砖位框", new Color(.65f, .73f, .65f), .85f);
                var line = new GameObject("可砌砖位框").AddComponent<LineRenderer>();
                p.marker = line.gameObject;
                line.transform.SetParent(transform);
                line.sharedMaterial = brickOutlineMat; line.loop = true; line.generateLightingData = true; line.positionCount = 4; line.startWidth = line.endWidth = .003f;
                line.shadowCastingMode = ShadowCastingMode.Off;
                // The rectangle sits 0.003 above the cell bottom, on the bed, and uses the shrunk
                // brick size rather than the cell size.
                Vector3 bottomCenter = p.centre - Vector3.up * (p.cell.size.y / 2 - .003f);
                float halfX = p.size.x / 2, halfZ = p.size.z / 2;
                line.SetPositions(new[] { bottomCenter + new Vector3(-halfX, 0, -halfZ), bottomCenter + new Vector3(halfX, 0, -halfZ),
                    bottomCenter + new Vector3(halfX, 0, halfZ), bottomCenter + new Vector3(-halfX, 0, halfZ) });
            }
            if (p.marker != null) p.marker.SetActive(candidate);
        }
    }
}
