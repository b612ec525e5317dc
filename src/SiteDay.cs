/*
 * Runs a day-based building site: the player's daily brick quota, a paid worker who places one
 * item of the hired trade (masonry, tiling, painting or marbling) every SecondsPerBrick, and a
 * fade-to-black "next day" transition that settles unfinished work. The host wires the level in
 * through the public delegates. CurrentCandidates and PlaceWork route to the active trade's
 * delegate, Choose picks the next item, and TickWorker walks the worker there, positions a
 * scaffold through PlaceScaffold and spends one credit per successful placement. Hiring goes
 * through CanHire and HireWorker, which use a short-lived cache of whether any work exists so
 * IMGUI buttons do not rescan every frame. Busy, set by the Tomorrow coroutine, freezes ticking,
 * hiring and player building until the fade ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Brickwork
{
    public class SiteDay : MonoBehaviour
    {
        /// <summary>
        /// Live day state; Restore and Snapshot exchange JSON copies of it rather than this
        /// instance itself.
        /// </summary>
        public SiteDayState state = new SiteDayState();
        /// <summary>
        /// Set by Attach and cleared in OnDestroy only if it still points at this component; Today
        /// and Transitioning read it.
        /// </summary>
        public static SiteDay Active;
        /// <summary>
        /// Masonry candidates and placer are the fallback whenever the active trade's own delegate
        /// is null, and Tomorrow calls candidates and lintelBlocked unconditionally, so both must
        /// be set before a day transition.
        /// </summary>
        public Func<List<WorkerBrick>> candidates;
        public Func<int, bool> place;
        public Func<bool> lintelBlocked;
        public Action save, cancelWork, nextDay;
        public Func<List<WorkerBrick>> tileCandidates;
        public Func<int, bool> placeTile;
        public Func<int, bool> placeCoat, placeMarble;
        public Func<List<WorkerBrick>> coatCandidates, marbleCandidates;
        public Func<bool> decorationUnlocked;
        /// <summary>
        /// Called with true before FastForwardRemaining's loop and with false in its finally, so
        /// the false call happens even if a placement throws.
        /// </summary>
        public Action<bool> batch;
        /// <summary>
        /// True only while PlaceWork runs for the worker, in TickWorker or FastForwardRemaining, so
        /// placement callbacks can tell worker placements from player ones.
        /// </summary>
        public bool workerPlacing;
        public bool FastForwarding { get; private set; }
        public bool Busy { get; private set; }
        /// <summary>
        /// timer accumulates scaled time toward the next placement and drives the arm swing; fade
        /// is the 0 to 1 overlay alpha during Tomorrow; retryAt is the unscaled time before which
        /// an empty candidate search is not repeated.
        /// </summary>
        float timer, fade, retryAt;
        string message = "";
        Transform worker, arm;
        WorkerScaffold workerScaffold;
        WorkerBrick target;
        public Func<List<WorkerBrick>> scaffoldCandidates;
        public Func<WorkerBrick, float> scaffoldGround;
        /// <summary>
        /// Wall and four-course band (row / 4) that the cached scaffold layout was built for; -1
        /// forces PlaceScaffold to recompute it, and every non-masonry path resets both to -1.
        /// </summary>
        int scaffoldWall = -1, scaffoldBand = -1;
        /// <summary>
        /// Cached scaffold width, never below 1.7; it is recomputed together with position and
        /// rotation only when the wall or band changes, so the scaffold stays put while the worker
        /// moves within one band.
        /// </summary>
        float scaffoldWidth = 1.7f;
        Vector3 scaffoldPosition;
        Quaternion scaffoldRotation;
        public Action checkProcessRewards;
        float rewardCheckAt;
        /// <summary>
        /// The availability cache below is keyed on the state instance, the trade code and the
        /// worker count, and also expires after this many unscaled seconds.
        /// </summary>
        const float WorkerAvailabilityTtl = 0.25f;
        float workerAvailabilityUntil;
        SiteDayState workerAvailabilityState;
        bool workerHasCandidates;
        int workerAvailabilityTrade = -1;
        int workerAvailabilityDone = -1;
        /// <summary>
        /// Reward messages waiting to be shown one at a time by DrawRewardNotice.
        /// </summary>
        readonly Queue<string> rewardNotices = new Queue<string>();

        /// <summary>
        /// Trade precedence is marbling, then painting, then tiling, then masonry; a set trade flag
        /// whose delegate is null falls through to the next one, ending at candidates. PlaceWork
        /// uses the same order, so the chosen item and its placer come from the same trade.
        /// </summary>
        List<WorkerBrick> CurrentCandidates()
            => state.marbling && marbleCandidates != null ? marbleCandidates()
             : state.painting && coatCandidates != null ? coatCandidates()
             : state.tiling && tileCandidates != null ? tileCandidates() : candidates();
        bool PlaceWork(int id)
            => state.marbling && placeMarble != null ? placeMarble(id)
             : state.painting && placeCoat != null ? placeCoat(id)
             : state.tiling && placeTile != null ? placeTile(id) : place(id);
        /// <summary>
        /// Same precedence as CurrentCandidates but without the null-delegate fallback, so the
        /// label follows the flags alone.
        /// </summary>
        string WorkName => state.marbling ? "挂大理石" : state.painting ? "刷墙" : state.tiling ? "铺瓦" : "砌墙";
        /// <summary>
        /// Places the worker's feet and scaffold for the current target; desired is the stand point
        /// TickWorker computed. Roofers stand on the roof with the scaffold hidden; masonry uses
        /// one scaffold per wall and band, sized to span that band's items; painting and marbling
        /// reset the scaffold to a default width at its local origin.
        /// </summary>
        void PlaceScaffold(Vector3 normal, Vector3 desired)
        {
            if (state.tiling)
            {
                scaffoldBand = scaffoldWall = -1;
                // Roofers stand on the item's roofStand when it has one, otherwise 2 cm above the
                // item; RunRules checks the latter at two rafter heights.
                worker.position = target.roofStand ?? target.position + Vector3.up * 0.02f;
                var level = target.position - worker.position;
                level.y = 0f;
                // Turns only about the vertical axis; the 0.001 guard skips LookRotation when the
                // worker stands almost directly above the item and the flattened vector is near
                // zero.
                if (level.sqrMagnitude > 0.001f) worker.rotation = Quaternion.LookRotation(level);
                workerScaffold.gameObject.SetActive(false);
                return;
            }
            bool masonry = !state.painting && !state.marbling;
            // Only masonry asks the host for the ground height under the target; other trades, or
            // a missing delegate, use -0.06.
            var ground = masonry && scaffoldGround != null ? scaffoldGround(target) : -0.06f;
            if (masonry)
            {
                // Example: rows 8 and 11 on wall 0 both give band 2, so the scaffold stays fixed
                // between them; row 12 on wall 1 is band 3 on another wall and relocates it, as
                // RunRules checks.
                if (scaffoldWall != target.wall || scaffoldBand != target.row / 4)
                {
                    scaffoldWall = target.wall;
                    scaffoldBand = target.row / 4;
                    scaffoldRotation = worker.rotation;
                    // along is the worker's right vector, which lies along the wall because
                    // TickWorker turned the worker to face it; min and max start at desired's own
                    // projection so the span always includes the current stand point.
                    var along = worker.right;
                    float min = Vector3.Dot(desired, along), max = min, deck = target.position.y;
                    foreach (var item in (scaffoldCandidates != null ? scaffoldCandidates() : CurrentCandidates()))
                        if (item.wall == target.wall && item.row / 4 == scaffoldBand)
                        {
                            // Each item's along-wall coordinate is shifted by the shoulder's
                            // sideways offset so it is comparable with the feet positions in
                            // desired.
                            var x = Vector3.Dot(item.position, along) - ToyWorker.Shoulder.x;
                            min = Mathf.Min(min, x); max = Mathf.Max(max, x); deck = Mathf.Min(deck, item.position.y);
                        }
                    // Centres the scaffold on the band's span while keeping desired's distance
                    // from the wall; with min 2, max 6 and desired at 3 it moves 1 along the wall,
                    // to 4.
                    scaffoldPosition = desired + along * ((min + max) / 2f - Vector3.Dot(desired, along));
                    // Lowers the deck by the height of the target above the band's lowest item, so
                    // a layout first computed for a higher course still serves the lowest one.
                    scaffoldPosition.y = desired.y - (target.position.y - deck);
                    // The span plus 0.9 of margin, at least 1.7; a span of 4 gives 4.9.
                    scaffoldWidth = Mathf.Max(1.7f, max - min + 0.9f);
                }
                // The ground clamp runs on every call, also when the cached layout is reused, and
                // the feet are then set to the deck height rather than desired's own height.
                scaffoldPosition.y = Mathf.Max(ground, scaffoldPosition.y);
                desired.y = scaffoldPosition.y;
                worker.position = desired;
                workerScaffold.transform.SetPositionAndRotation(scaffoldPosition, scaffoldRotation);
                workerScaffold.SetWidth(scaffoldWidth);
            }
            else
            {
                // Painting and marbling discard the masonry layout, so a later masonry target
                // always recomputes it.
                scaffoldBand = scaffoldWall = -1;
                worker.position = desired;
                workerScaffold.transform.localPosition = Vector3.zero;
                workerScaffold.transform.localRotation = Quaternion.identity;
                workerScaffold.SetWidth(1.7f);
            }
            // Fit gets the ground height on every non-roof path; RunRules checks that posts reach
            // it, that the deck meets the soles when raised, and that the scaffold is hidden for
            // low courses.
            workerScaffold.Fit(ground);
        }

        public static float SecondsPerBrick => GameplayTuning.Current.workerSecondsPerBrick;
        /// <summary>
        /// True while the Tomorrow coroutine runs on the active component.
        /// </summary>
        public static bool Transitioning => Active != null && Active.Busy;
        public static int Today => Active ? Active.state.day : 0;
        /// <summary>
        /// Replaces any previous Active with the new component.
        /// </summary>
        public static SiteDay Attach(GameObject host) => Active = host.AddComponent<SiteDay>();
        public void Restore(SiteDayState data)
        {
            // 读档形成独立对象，不与正在保存的状态共享引用。
            state = data == null ? new SiteDayState() : JsonUtility.FromJson<SiteDayState>(JsonUtility.ToJson(data));
            // Migration runs on the copy; clearing timer and target makes the worker choose afresh
            // from the restored state on its next tick.
            state.MigrateWorkerQuotas();
            timer = 0; target = null;
        }
        /// <summary>
        /// Runs pending reward checks and stamps workerQuotaVersion on the live state before
        /// copying, so both are in the saved data; the caller gets a copy unaffected by later
        /// changes.
        /// </summary>
        public SiteDayState Snapshot()
        {
            checkProcessRewards?.Invoke();
            state.workerQuotaVersion = 1;
            return JsonUtility.FromJson<SiteDayState>(JsonUtility.ToJson(state));
        }
        /// <summary>
        /// Player building needs room under the daily limit and is refused for the whole day
        /// transition.
        /// </summary>
        public bool CanPlayer() => state.playerBricks < SiteDayState.DailyLimit && !Busy;
        /// <summary>
        /// RunRules shows state.PlayerLintel rewarding each level and slot once, also across
        /// reloads and days; only a first award is announced.
        /// </summary>
        public void RewardLintel(string level, int slot)
        {
            if (state.PlayerLintel(level, slot)) NotifyReward("过梁安装", 100);
        }
        public void Award(string key, int points) => state.Award(key, points);
        /// <summary>
        /// Items in the given wall and four-course band beat all others; among equals the lower
        /// band wins, then the lower wall, row and id. Returns null for an empty list. Example from
        /// RunRules: with (id 1, wall 1, row 0), (id 2, wall 0, row 3) and (id 3, wall 0, row 4)
        /// and band 0 of wall 0, id 2 wins as the only in-band item; without it, id 1 beats id 3
        /// because band 0 is below band 1.
        /// </summary>
        public static WorkerBrick Choose(List<WorkerBrick> items, int wall, int band)
        {
            WorkerBrick best = null;
            foreach (var item in items)
            {
                if (best == null) best = item;
                else
                {
                    bool itemBand = item.wall == wall && item.row / 4 == band;
                    bool bestBand = best.wall == wall && best.row / 4 == band;
                    // When exactly one of the two is in the preferred band it wins; otherwise the
                    // ordered comparison decides, and a complete tie keeps the earlier item.
                    if (itemBand != bestBand) { if (itemBand) best = item; }
                    else if (item.row / 4 < best.row / 4 || (item.row / 4 == best.row / 4 && (item.wall < best.wall || (item.wall == best.wall && (item.row < best.row || (item.row == best.row && item.id < best.id)))))) best = item;
                }
            }
            return best;
        }
        /// <summary>
        /// Worker time uses scaled deltaTime, so it stops with Time.timeScale, while the reward
        /// check runs every 0.25 s of unscaled time.
        /// </summary>
        void Update() { TickWorker(Time.deltaTime); if (Time.unscaledTime >= rewardCheckAt) { rewardCheckAt = Time.unscaledTime + 0.25f; checkProcessRewards?.Invoke(); } }
        /// <summary>
        /// Keeps one target at a time and places it once accumulated time reaches SecondsPerBrick.
        /// A failed placement simply drops the target so the next tick chooses again; a success
        /// costs one credit and records the wall and band that Choose should prefer next.
        /// </summary>
        void TickWorker(float delta)
        {
            // Frozen during Tomorrow, which settles remaining work through FastForwardRemaining
            // instead.
            if (Busy) return;
            // A paused job, spent credit or the trade's daily cap hides the worker but leaves any
            // target in place.
            if (!state.working || state.workCredit <= 0 || state.WorkerDone >= state.WorkerLimit)
            {
                if (worker) worker.gameObject.SetActive(false);
                return;
            }
            // After an empty search, wait 0.5 s of unscaled time before scanning candidates again.
            if (target == null && Time.unscaledTime < retryAt) return;
            if (target == null)
            {
                target = Choose(CurrentCandidates(), state.workerWall, state.workerBand);
                if (target == null)
                {
                    retryAt = Time.unscaledTime + .5f;
                    message = state.marbling ? "挂大理石工人等待墙体、龙骨或挂件就绪。" : state.painting ? "刷墙工人等待墙体完成或新的可刷墙面。" : state.tiling ? "铺瓦工人等待屋面基层或下排瓦片完成。" : "工人等待可施工位置；可先制作过梁或完成其他工序。";
                    timer = 0; if (worker) worker.gameObject.SetActive(false); return;
                }
            }
            if (!worker) BuildWorker();
            worker.gameObject.SetActive(true);
            // Outward normal by wall index 0, 1 and 2, any other index using right; the worker is
            // turned to face into the wall.
            var normal = target.wall == 0 ? Vector3.back : target.wall == 1 ? Vector3.forward : target.wall == 2 ? Vector3.left : Vector3.right;
            worker.rotation = Quaternion.LookRotation(-normal);
            // Default stand point 0.55 out from the item and 1.3 below it, not below the item's
            // floor; roofing, painting and marbling use it as is.
            var desired = target.position + normal * .55f; desired.y = Mathf.Max(target.floor, target.position.y - 1.3f);
            if (!state.tiling && !state.painting && !state.marbling)
            {
                // Masonry feet are placed so the hand contact point, with the arm tilted 15
                // degrees, lands 3 cm above the item.
                var contact = ToyWorker.Shoulder + Quaternion.Euler(15f, 0, 0) * ToyWorker.HandContact;
                desired = target.position + Vector3.up * .03f - worker.rotation * contact;
            }
            // The extra 0.2 along the normal sets the worker 20 cm back; RunRules checks the hand
            // ends 0.2 from the item at that arm angle.
            PlaceScaffold(normal, desired + normal * .2f);
            // Swings the arm between -65 and 15 degrees about its x axis as timer advances.
            arm.localRotation = Quaternion.Euler(-25f - 40f * Mathf.Sin(timer * 8f), 0, 0);
            // The remainder is carried, not reset: at 1.8 s, ticks of 1.79 then 0.011 place one
            // item and leave 0.001. A single tick places at most one item even if delta spans
            // several intervals.
            timer += delta; if (timer < SecondsPerBrick) return; timer -= SecondsPerBrick;
            workerPlacing = true;
            bool ok;
            // workerPlacing is cleared in finally, so a throwing placer cannot leave it set.
            try { ok = PlaceWork(target.id); }
            finally { workerPlacing = false; }
            if (ok)
            {
                state.RecordWorker(); state.workCredit--; state.workerWall = target.wall; state.workerBand = target.row / 4;
                // Example: at 1.8 s per item, 1.8 * 100 / 60 gives 3.0 minutes per 100.
                message = $"工人正在{WorkName} · 每100件约{SecondsPerBrick * 100f / 60f:F1}分钟";
                save?.Invoke();
            }
            target = null;
        }
        /// <summary>
        /// Places all remaining paid items at once, without animation or retry delay, and returns
        /// how many. It runs even when the job is paused, as RunRules checks with 99 credit, and
        /// stops at the trade cap, when no candidate is left or when a placement fails, leaving the
        /// unspent credit untouched.
        /// </summary>
        public int FastForwardRemaining()
        {
            int done = 0; target = null; timer = 0; retryAt = 0; if (worker) worker.gameObject.SetActive(false);
            if (state.workCredit <= 0 || state.WorkerDone >= state.WorkerLimit) return 0;
            FastForwarding = true; workerPlacing = true;
            try
            {
                // RunRules checks that a sound played while FastForwarding is set does not reach
                // its AudioSource.
                foreach (var sound in FindObjectsOfType<WorkshopSound>()) sound.SilencePending();
                batch?.Invoke(true);
                while (state.workCredit > 0 && state.WorkerDone < state.WorkerLimit)
                {
                    // Same choice as TickWorker, but an empty search ends the loop instead of
                    // waiting.
                    var next = Choose(CurrentCandidates(), state.workerWall, state.workerBand); if (next == null) break;
                    if (!PlaceWork(next.id)) break;
                    state.RecordWorker(); state.workCredit--; state.workerWall = next.wall; state.workerBand = next.row / 4; done++;
                }
            }
            finally { batch?.Invoke(false); workerPlacing = false; FastForwarding = false; }
            return done;
        }
        /// <summary>
        /// The worker root is created without a parent, which is why OnDestroy destroys it
        /// explicitly; it starts at the target, so it is only built after a target was chosen.
        /// </summary>
        void BuildWorker() { worker = new GameObject("砌墙工人").transform; worker.position = target.position; arm = ToyWorker.Build(worker); workerScaffold = WorkerScaffold.Create(worker); }

        /// <summary>
        /// Reports whether the active trade has any candidate, rescanning only when fresh is set,
        /// the state instance or trade changed, the worker finished another item, or the 0.25 s
        /// lifetime ran out.
        /// </summary>
        bool HasCurrentWork(bool fresh)
        {
            // Codes follow CurrentCandidates' precedence, so a trade switch invalidates the cache.
            int trade = state.marbling ? 3 : state.painting ? 2 : state.tiling ? 1 : 0;
            if (fresh || workerAvailabilityState != state || workerAvailabilityTrade != trade
                || workerAvailabilityDone != state.workerBricks || Time.unscaledTime >= workerAvailabilityUntil)
            {
                workerHasCandidates = CurrentCandidates().Count > 0;
                workerAvailabilityState = state;
                workerAvailabilityTrade = trade;
                workerAvailabilityDone = state.workerBricks;
                workerAvailabilityUntil = Time.unscaledTime + WorkerAvailabilityTtl;
            }
            return workerHasCandidates;
        }
        /// <summary>
        /// Gates every hire: not Busy, enough experience, the trade under its own daily limit,
        /// decoration unlocked for painting and marbling, and the trade's delegates present. Past
        /// those it allows a hire when no credit remains, or when switching to another trade while
        /// the current one is capped or has no work. Re-hiring the same trade with credit left, or
        /// switching away from a trade that still has work, is refused; a painting job with 100
        /// credit and paintable work refuses both masonry and tiling.
        /// </summary>
        bool CanHire(bool tiles, bool paint = false, bool marble = false, bool fresh = false)
        {
            if (Busy || state.experience < SiteDayState.HireCost
                || state.TradeDone(tiles, paint, marble) >= SiteDayState.TradeLimit(tiles, paint, marble)) return false;
            // A null decorationUnlocked means the decoration trades are never locked.
            if ((paint || marble) && decorationUnlocked != null && !decorationUnlocked()) return false;
            if (marble && marbleCandidates == null) return false;
            if (paint && coatCandidates == null) return false;
            if (tiles && tileCandidates == null) return false;
            // 无剩余额度、当前工种已达上限或无工可做时不提供必定失败的支付操作；
            // 但允许剩余额度先“冻结”，随后切换到能立即施工的工种。
            return state.workCredit == 0 || (tiles != state.tiling || paint != state.painting || marble != state.marbling)
                && (state.WorkerDone >= state.WorkerLimit || !HasCurrentWork(fresh));
        }
        /// <summary>
        /// Always passes fresh to CanHire, so a cached availability answer cannot permit a hire.
        /// Any leftover credit from the old trade is forfeited and the message says how much.
        /// </summary>
        bool HireWorker(bool tiles, bool paint = false, bool marble = false)
        {
            if (!CanHire(tiles, paint, marble, true)) return false;
            int oldCredit = state.workCredit;
            // Credit is zeroed before state.Hire and put back if Hire refuses, so a failed hire
            // leaves the current job intact; RunRules checks 300 tile credit survives a refused
            // masonry hire.
            state.workCredit = 0;
            if (!state.Hire(tiles, paint, marble)) { state.workCredit = oldCredit; return false; }
            // Clearing wall and band to -1 leaves Choose with no preferred band for the new
            // trade's first item.
            timer = 0; target = null; retryAt = 0; state.workerWall = state.workerBand = -1;
            if (worker) worker.gameObject.SetActive(false);
            message = (oldCredit > 0 ? $"原工种已达上限或无可施工位置，剩余 {oldCredit} 件额度作废。" : "") +
                      $"已雇佣{WorkName}工人，仅当天有效。";
            save?.Invoke();
            return true;
        }
        /// <summary>
        /// The close callback is followed by ExitGUI, which abandons the rest of this GUI pass once
        /// the panel has closed.
        /// </summary>
        public void DrawWorkerPanel(Action close)
        {
            GUI.Box(CottageTools.Panel, "");
            if (GUI.Button(CottageTools.Close, "×")) { close(); GUIUtility.ExitGUI(); }
            // Content area sits 58 px from the top, 16 px inside the panel and 308 px wide,
            // matching the scroll view below.
            GUILayout.BeginArea(new Rect(CottageTools.Panel.x + 16, 58, 308, CottageTools.Panel.height - 58));
            workerScroll = GUILayout.BeginScrollView(workerScroll);
            GUILayout.Label("请工人", new GUIStyle(GUI.skin.label) { fontSize = 23, fontStyle = FontStyle.Bold });
            DrawTasks(true);
            if (coatCandidates == null) GUILayout.Label("本关没有刷墙工序。");
            GUILayout.EndScrollView(); GUILayout.EndArea();
        }
        string rewardNotice;
        float rewardNoticeUntil;
        Vector2 workerScroll;
        /// <summary>
        /// Shared status block; the hire section appears only when workers is true. Its CanHire
        /// calls use cached availability, refreshed at most every 0.25 s unless something changes,
        /// so drawing buttons each frame does not rescan candidates.
        /// </summary>
        public void DrawTasks(bool workers = false)
        {
            var style = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 14 };
            var button = new GUIStyle(GUI.skin.button) { wordWrap = true, fontSize = 14, padding = new RectOffset(8, 8, 7, 7) };
            GUILayout.Label($"第 {state.day} 天 · 经验 {state.experience}", style);
            DrawTomorrowButton();
            if (message.Length > 0) GUILayout.Label(message, style);
            GUILayout.Space(8);
            if (workers)
            {
                GUILayout.Label($"今日玩家砌砖：{state.playerBricks} / {SiteDayState.DailyLimit}", style);
                GUILayout.Label($"今日{WorkName}工人：{state.WorkerDone} / {state.WorkerLimit}", style);
                GUILayout.Space(6);
                GUI.enabled = CanHire(false);
                if (GUILayout.Button($"请砌墙工人\n{SiteDayState.HireCost} 经验 / {GameplayTuning.Current.hireBrickCount} 块", button)) HireWorker(false);
                GUI.enabled = CanHire(true);
                // GUI.enabled is set for tiling even when tileCandidates is null; the && then
                // skips drawing the button.
                if (tileCandidates != null && GUILayout.Button($"请铺瓦工人\n{SiteDayState.HireCost} 经验 / {SiteDayState.TradeLimit(true)} 片", button)) HireWorker(true);
                // The lock notice is drawn enabled; the paint and marble buttons below set
                // GUI.enabled from CanHire, which also refuses them while locked.
                if (decorationUnlocked != null && !decorationUnlocked())
                {
                    GUI.enabled = true; GUILayout.Space(4);
                    GUILayout.Label("主体结构完成后，解锁刷墙和挂大理石工人。", style);
                }
                GUI.enabled = CanHire(false, true);
                if (GUILayout.Button($"请刷墙工人\n{SiteDayState.HireCost} 经验 / {SiteDayState.TradeLimit(false, true)} 块", button)) HireWorker(false, true);
                GUI.enabled = CanHire(false, false, true);
                if (GUILayout.Button($"请挂大理石工人\n{SiteDayState.HireCost} 经验 / {SiteDayState.TradeLimit(false, false, true)} 件", button)) HireWorker(false, false, true);
                GUI.enabled = true;
                GUILayout.Space(8);
                GUILayout.Label("雇佣仅当天有效，隔天需重新雇佣；剩余额度不结转。", style);
            }
            GUI.enabled = true;
            if (state.playerBricks >= SiteDayState.DailyLimit)
                GUILayout.Label($"今天已砌满{SiteDayState.DailyLimit}块，仍可制作模具；明天恢复砌墙。", style);
            if (workers && state.WorkerDone >= state.WorkerLimit)
                GUILayout.Label($"当前工种今天已完成{state.WorkerLimit}件，明天可重新雇佣。", style);
            if (GameplayTuning.Warning.Length > 0) GUILayout.Label(GameplayTuning.Warning, style);
        }
        /// <summary>
        /// Keeps the caller's GUI.enabled and restores it; disabled while Busy, so only one
        /// transition can start.
        /// </summary>
        public void DrawTomorrowButton()
        {
            bool wasEnabled = GUI.enabled; GUI.enabled = wasEnabled && !Busy;
            if (GUILayout.Button("明天再来")) { StartCoroutine(Tomorrow()); GUIUtility.ExitGUI(); }
            GUI.enabled = wasEnabled;
        }
        /// <summary>
        /// Next-day transition on unscaled time: fade to black over 0.35 s, settle the day, hold
        /// 0.3 s, fade back over 0.35 s. Busy is true throughout, stopping TickWorker, hiring and
        /// player building.
        /// </summary>
        IEnumerator Tomorrow()
        {
            // cancelWork runs before the fade; clearing target and timer stops the worker
            // animating under the overlay.
            Busy = true; cancelWork?.Invoke(); timer = 0; target = null;
            float t = 0;
            while (t < .35f) { fade = t / .35f; yield return null; t += Time.unscaledDeltaTime; }
            // One frame at full black before the settlement work runs.
            fade = 1; yield return null;
            // Remaining paid work is finished before NextDay ends the job.
            int fastForwarded = FastForwardRemaining();
            // Read before NextDay, which RunRules shows clearing credit and ending the job.
            int worked = state.workerBricks;
            int unfinishedCredit = state.workCredit;
            // Checks masonry candidates directly whatever trade was hired; a penalty is only in
            // play when no masonry position exists and the host reports a lintel block. RunRules
            // shows a penalty taking at most the current experience: 5 experience yields 5 and
            // leaves 0.
            bool lintelBlock = candidates().Count == 0 && lintelBlocked();
            int penalty = state.NextDay(lintelBlock);
            nextDay?.Invoke();
            message = penalty > 0 ? $"过梁准备不足造成停工，扣除 {penalty} 经验。已进入第 {state.day} 天。" : $"第 {state.day} 天开始，今日砌砖额度已恢复。";
            // Yesterday's worker summary is placed before the penalty or new-day text.
            message = $"昨日工人{WorkName} {worked} 件（快进完成 {fastForwarded} 件），剩余 {unfinishedCredit} 件额度已作废，今天需重新雇佣。" + message;
            save?.Invoke();
            yield return new WaitForSecondsRealtime(.3f);
            t = 0;
            while (t < .35f) { fade = 1 - t / .35f; yield return null; t += Time.unscaledDeltaTime; }
            // Busy stays true until the fade-in has finished.
            fade = 0; Busy = false;
        }
        /// <summary>
        /// If nothing is showing, the expiry is reset so the next OnGUI shows this notice at once
        /// instead of after the current 3.5 s empty slot.
        /// </summary>
        public void NotifyReward(string label, int amount)
        {
            rewardNotices.Enqueue("完成" + label + "，奖励经验值 " + amount);
            if (string.IsNullOrEmpty(rewardNotice)) rewardNoticeUntil = 0;
        }
        /// <summary>
        /// Each notice holds for 3.5 s; on expiry the next one is dequeued, or null, and an empty
        /// slot also lasts 3.5 s unless NotifyReward resets it.
        /// </summary>
        void DrawRewardNotice()
        {
            if (Time.unscaledTime >= rewardNoticeUntil)
            {
                rewardNotice = rewardNotices.Count > 0 ? rewardNotices.Dequeue() : null;
                rewardNoticeUntil = Time.unscaledTime + 3.5f;
            }
            if (string.IsNullOrEmpty(rewardNotice)) return;
            GUI.Box(new Rect(Screen.width / 2 - 250, 85, 500, 46), rewardNotice, new GUIStyle(GUI.skin.box) { fontSize = 18, alignment = TextAnchor.MiddleCenter });
        }
        /// <summary>
        /// Reward notices draw every frame; the black overlay only while Busy.
        /// </summary>
        void OnGUI()
        {
            DrawRewardNotice();
            if (!Busy) return;
            int oldDepth = GUI.depth;
            // A low GUI.depth draws in front of other OnGUI scripts, so the overlay covers their
            // panels.
            GUI.depth = -10000;
            var old = GUI.color; GUI.color = new Color(0, 0, 0, fade);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = old;
            // The day number appears only once the screen is above 0.9 opacity.
            if (fade > .9f) GUI.Label(new Rect(Screen.width / 2 - 100, Screen.height / 2 - 20, 200, 40), "第 " + state.day + " 天", new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 26 });
            GUI.depth = oldDepth;
        }
        void OnApplicationQuit() { save?.Invoke(); }
        void OnDestroy() { if (Active == this) Active = null; if (worker) Destroy(worker.gameObject); }
        /// <summary>
        /// Self-test of the availability cache: swaps in a painting state with 100 credit and a
        /// counting coatCandidates, and in finally restores both and clears the cache key so the
        /// next check rescans.
        /// </summary>
        public void TestWorkerPanelCache()
        {
            var oldState = state;
            var oldCoat = coatCandidates;
            int calls = 0; bool available = true;
            try
            {
                state = new SiteDayState { experience = 1000, workCredit = 100, painting = true };
                coatCandidates = () => { calls++; return available ? new List<WorkerBrick> { new WorkerBrick { id = 1 } } : new List<WorkerBrick>(); };
                workerAvailabilityUntil = 0;
                // 200 CanHire calls within the cache lifetime must cause a single scan.
                for (int index = 0; index < 100; index++)
                {
                    Check(!CanHire(false), "Panel allowed switching away from active work");
                    Check(!CanHire(true), "Tile switch bypass");
                }
                Check(calls == 1, "Panel repeatedly scans work candidates");
                available = false;
                // fresh forces a second scan, which sees no work, so switching trades is allowed.
                Check(CanHire(false, fresh: true), "Fresh click did not see exhausted work");
                available = true;
                // HireWorker rescans a third time, finds work again and refuses, so the cached
                // empty answer cannot let the hire through.
                Check(!HireWorker(false), "Cached empty work allowed invalid hiring");
                state.RecordWorker();
                // RecordWorker changes workerBricks, which forces the fourth scan.
                Check(HasCurrentWork(false), "Worker completion did not refresh cache");
                Check(calls == 4, "Unexpected availability query count");
                Debug.Log("WORKER_PANEL_CACHE_OK: 200 button checks / one scan; fresh hire and work completion validated");
            }
            finally { state = oldState; coatCandidates = oldCoat; workerAvailabilityState = null; }
        }
        /// <summary>
        /// Exposes the private coroutine so external tests can drive a day transition.
        /// </summary>
        public IEnumerator TestTomorrow() { return Tomorrow(); }

        /// <summary>
        /// Throws on the first failed rule, naming it.
        /// </summary>
        static void Check(bool value, string why) { if (!value) throw new Exception($"Site days: {why}"); }
        /// <summary>
        /// Renders the model alone into a 600 x 720 PNG written one folder above
        /// Application.dataPath. The model is moved to layer 30 and the camera culls everything
        /// else; RenderTexture.active is restored and the layers set to 0 afterwards.
        /// </summary>
        static void CaptureToyWorker(Transform model)
        {
            var cameraObject = new GameObject("工人模型预览相机");
            var camera = cameraObject.AddComponent<Camera>();
            var target = new RenderTexture(600, 720, 24);
            var old = RenderTexture.active;
            foreach (var t in model.GetComponentsInChildren<Transform>()) t.gameObject.layer = 30;
            camera.cullingMask = 1 << 30;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.55f, .62f, .67f);
            camera.fieldOfView = 34;
            // 对准腰部积木主体，避免头顶发光装饰把主干挤出画面。
            var focus = model.position + Vector3.up * .85f;
            // Camera placed to the side, above and in front of the model in its own frame, then
            // aimed at the focus point.
            camera.transform.position = focus + model.rotation * new Vector3(1.7f, .7f, 3.1f);
            camera.transform.LookAt(focus);
            camera.targetTexture = target;
            try
            {
                camera.Render(); RenderTexture.active = target;
                var frame = new Texture2D(600, 720, TextureFormat.RGB24, false);
                frame.ReadPixels(new Rect(0, 0, 600, 720), 0, 0); frame.Apply();
                File.WriteAllBytes(Path.Combine(Application.dataPath, "../toy-worker-preview.png"), frame.EncodeToPNG());
                UnityEngine.Object.Destroy(frame);
            }
            finally
            {
                RenderTexture.active = old; camera.targetTexture = null; target.Release(); UnityEngine.Object.Destroy(target); UnityEngine.Object.Destroy(cameraObject);
                foreach (var t in model.GetComponentsInChildren<Transform>()) t.gameObject.layer = 0;
            }
        }
        /// <summary>
        /// Rules self-test with default tuning; throws on the first failure and logs a summary when
        /// every check passes.
        /// </summary>
        public static void RunRules()
        {
            // Keys missing from the JSON keep their defaults, so dailyBrickLimit stays 1000; a
            // zero daily limit must be rejected with an exception.
            var limits = GameplayTuning.Parse("{\"hireCost\":77,\"brickExperience\":3,\"workerSecondsPerBrick\":0.5}");
            Check(limits.hireCost == 77 && limits.brickExperience == 3 && limits.workerSecondsPerBrick == .5f && limits.dailyBrickLimit == 1000,
                  "External tuning parse/defaults");
            bool broken = false;
            try { GameplayTuning.Parse("{\"dailyBrickLimit\":0}"); } catch { broken = true; }
            Check(broken, "Invalid tuning accepted");
            var s = new SiteDayState();
            // Ids 0 to 999 are accepted, the 1001st brick is refused, and experience ends at 1200.
            for (int i = 0; i < 1000; i++) Check(s.PlayerBrick(i), "Daily player quota");
            Check(!s.PlayerBrick(1001) && s.playerBricks == 1000 && s.experience == 1200, "Cap/experience mismatch");
            // A hire takes 200 experience, 1200 down to 1000, and grants 1000 credit; a second
            // hire the same day is refused.
            Check(s.Hire(false) && !s.Hire(false) && s.workCredit == 1000 && s.experience == 1000, "Hire charged twice");
            Check(s.NextDay(false) == 0 && s.day == 2 && s.playerBricks == 0, "Next day reset");
            int experience = s.experience;
            // Placing id 0 again on a new day must give no experience.
            Check(s.PlayerBrick(0) && s.experience == experience, "Undo/rebuild farm");
            Check(s.Award("form:1", 2) && !s.Award("form:1", 2), "Duplicate form reward");
            s.experience = 5;
            Check(s.NextDay(true) == 5 && s.experience == 0, "Penalty must not go negative");

            s = new SiteDayState { experience = 0 };
            Check(s.PlayerLintel("villa", 1) && s.experience == 100, "Lintel installation XP");
            Check(!s.PlayerLintel("villa", 1) && s.experience == 100, "Repeated lintel slot reward");
            // The JSON round trip and NextDay show reward claims survive a save and a new day.
            s = JsonUtility.FromJson<SiteDayState>(JsonUtility.ToJson(s));
            s.NextDay(false);
            Check(!s.PlayerLintel("villa", 1) && s.experience == 100, "Lintel load/day protection");
            Check(s.PlayerLintel("villa", 2) && s.PlayerLintel("cottage", 101) && s.experience == 300, "Distinct lintel slot rewards");

            var tile = new SiteDayState { experience = 0 };
            Check(tile.PlayerTile("villa", 7) && tile.experience == 3, "Manual tile XP");
            Check(!tile.PlayerTile("villa", 7) && tile.experience == 3, "Reinstalled tile repeats XP");
            tile = JsonUtility.FromJson<SiteDayState>(JsonUtility.ToJson(tile));
            tile.NextDay(false);
            Check(!tile.PlayerTile("villa", 7) && tile.experience == 3, "Saved tile reward repeats next day");
            foreach (var kind in new[] { "coat", "marble" })
            {
                var finishes = new SiteDayState { experience = 0 };
                Check(finishes.PlayerFinish(kind, 42) && finishes.experience == 3, "Manual finish XP");
                Check(!finishes.PlayerFinish(kind, 42) && finishes.experience == 3, "Repeat finish reward");
                finishes = JsonUtility.FromJson<SiteDayState>(JsonUtility.ToJson(finishes));
                finishes.NextDay(false);
                Check(!finishes.PlayerFinish(kind, 42) && finishes.experience == 3, "Finish reward load/day protection");
            }
            var items = new List<WorkerBrick> { new WorkerBrick { id = 1, wall = 1, row = 0 }, new WorkerBrick { id = 2, wall = 0, row = 3 }, new WorkerBrick { id = 3, wall = 0, row = 4 } };
            Check(Choose(items, 0, 0).id == 2, "Worker must finish four-course wall band");
            items.RemoveAt(1); Check(Choose(items, 0, 0).id == 1, "Worker must change wall after four courses");
            var go = new GameObject("日程规则测试");
            // The component is disabled so Update does not tick; the test calls TickWorker with
            // exact deltas.
            var day = Attach(go); day.enabled = false;
            try
            {
                int built = 0;
                day.candidates = () => new List<WorkerBrick> { new WorkerBrick { id = built, wall = 0, row = 0, position = new Vector3(8, 0, 0) } };
                var sound = go.AddComponent<WorkshopSound>();
                day.place = id =>
                {
                    built++;
                    if (day.FastForwarding)
                    {
                        sound.Play(false, false);
                        Check(!go.GetComponent<AudioSource>().isPlaying, "Fast forward emitted audio");
                    }
                    return true;
                };
                day.state.Hire(false, false);
                // At 1.8 s per brick, 1.79 places nothing and the extra 0.011 crosses the
                // threshold.
                day.TickWorker(1.79f); Check(built == 0, "Worker too fast");
                day.TickWorker(0.011f); Check(built == 1, "Worker missing first brick");
                Check(day.worker.Find("黄色圆柱头") != null && day.worker.Find("施工踏板") == null,
                      "Toy worker geometry/platform regression");
                var rotation = day.arm.localRotation;
                day.arm.localRotation = Quaternion.Euler(15, 0, 0);
                // With the arm at the 15 degrees TickWorker assumes, the hand must land at x 8 and
                // z -0.2, the 20 cm setback from wall 0.
                var hand = day.arm.TransformPoint(ToyWorker.HandContact);
                Check(Mathf.Abs(hand.x - 8) < .001f && Mathf.Abs(hand.z + .2f) < .001f, "Worker setback must be 20 cm");
                day.arm.localRotation = rotation;
                // Cottage grade and villa pit bottom: for a low course the feet rest on the ground
                // and the scaffold is hidden.
                var grades = new[] { -.025f, -.58f };
                for (int level = 0; level < grades.Length; level++)
                {
                    float ground = grades[level];
                    day.scaffoldGround = item => ground;
                    day.scaffoldWall = -1;
                    day.target = new WorkerBrick { id = 999, wall = 0, row = 0, position = new Vector3(8, .25f, 0) };
                    day.TickWorker(0);
                    Check(Mathf.Abs(day.worker.position.y - ground) < .001f && !day.workerScaffold.gameObject.activeSelf,
                          "Low-course feet must rest on cottage grade or villa pit bottom without scaffold");
                    foreach (Transform child in day.worker)
                        if (child.name == "积木鞋")
                        {
                            var shoes = child.GetComponent<Renderer>().bounds;
                            Check(shoes.min.y >= ground - .001f, "Worker shoes buried below site ground");
                        }
                }
                day.scaffoldGround = null;
                day.scaffoldWall = -1;
                day.target = null;
                var position = day.worker.position;
                // At 1.2, 4.8 and 7.2 the deck top must meet the soles and the posts reach -0.06.
                foreach (float height in new[] { 1.2f, 4.8f, 7.2f })
                {
                    day.worker.position = new Vector3(8, height, 0);
                    day.workerScaffold.Fit(-.06f);
                    Check(day.workerScaffold.gameObject.activeSelf, "Elevated worker scaffold hidden");
                    Check(Mathf.Abs(day.workerScaffold.transform.Find("脚下作业踏板").GetComponent<Renderer>().bounds.max.y - height) < .001f,
                          "Worker deck must meet soles");
                    foreach (Transform part in day.workerScaffold.transform)
                        if (part.name == "伸缩立杆")
                        {
                            var post = part.GetComponent<Renderer>().bounds;
                            Check(Mathf.Abs(post.min.y + .06f) < .001f, "Scaffold posts must reach grade");
                        }
                }
                day.worker.position = position; day.workerScaffold.Fit(-.06f);
                CaptureToyWorker(day.worker);
                day.target = new WorkerBrick { id = 999, wall = 0, row = 8, position = new Vector3(8, 3, 0) };
                day.TickWorker(0);
                // First-storey items use -0.58, so the posts must reach the excavation bottom;
                // then row 11 stays on the same scaffold and row 12 on wall 1 moves it.
                day.scaffoldGround = item => item.floor < 1 ? -.58f : -.06f;
                day.TickWorker(0);
                foreach (Transform part in day.workerScaffold.transform)
                    if (part.name == "伸缩立杆")
                    {
                        var post = part.GetComponent<Renderer>().bounds;
                        Check(Mathf.Abs(post.min.y + .58f) < .001f, "First-storey posts must reach excavation bottom");
                    }
                var fixedPosition = day.workerScaffold.transform.position;
                float fixedFeet = day.worker.position.y;
                day.target = new WorkerBrick { id = 999, wall = 0, row = 11, position = new Vector3(9, 3.189f, 0) };
                day.TickWorker(0);
                Check(Vector3.Distance(day.workerScaffold.transform.position, fixedPosition) < .001f && Mathf.Abs(day.worker.position.y - fixedFeet) < .001f,
                      "Four-course scaffold must remain fixed while worker moves");
                day.target = new WorkerBrick { id = 999, wall = 1, row = 12, position = new Vector3(8, 3.252f, 4) };
                day.TickWorker(0);
                Check(Vector3.Distance(day.workerScaffold.transform.position, fixedPosition) > 1f,
                      "Scaffold must relocate for the next wall/band");
                day.target = null; day.scaffoldWall = -1;
                // Roofing hides the scaffold and stands the worker 2 cm above the item.
                day.state.tiling = true;
                foreach (float rafter in new[] { 3f, 7f })
                {
                    day.target = new WorkerBrick { id = 999, wall = 2, row = 40, position = new Vector3(-1f, rafter, 1f), floor = rafter - .1f };
                    day.TickWorker(0);
                    Check(!day.workerScaffold.gameObject.activeSelf, "Roofing worker must not display a scaffold");
                    Check(Vector3.Distance(day.worker.position, day.target.position + Vector3.up * .02f) < .001f,
                          "Roofer must stand on roof, not beyond the eave");
                }
                day.state.tiling = false;
                day.target = new WorkerBrick { id = 999, wall = 0, row = 8, position = new Vector3(8, 3, 0) };
                day.TickWorker(0);
                Check(day.workerScaffold.gameObject.activeSelf, "Switching back to high masonry must restore scaffold");
                day.target = null; day.scaffoldWall = -1;
                // The first brick plus 99 ticks of 1.8 s make 100 bricks in 180 s; fast-forward
                // then spends the remaining 900 of the 1000 credit.
                for (int i = 1; i < 100; i++) day.TickWorker(1.8f);
                Check(built == 100, "100 bricks per 3 minutes");
                Check(day.FastForwardRemaining() == 900 && day.state.workCredit == 0 && !day.FastForwarding && !day.workerPlacing,
                      "Overnight remaining work settlement");
                // At the 1000 cap, extra credit places nothing.
                day.state.workCredit = 100; day.TickWorker(1.8f);
                Check(built == 1000 && day.state.workerBricks == 1000, "Worker daily cap");
                Check(day.state.playerBricks == 0, "Worker consumed player's allowance");
                // After NextDay the expired job places nothing and is no longer working.
                day.state.NextDay(false); day.TickWorker(1.8f);
                Check(built == 1000 && day.state.workCredit == 0 && !day.state.working, "Expired job continued next day");
                day.state.experience = 200;
                Check(day.HireWorker(false), "New day rehire rejected");
                // Paused credit is still settled by fast-forward; with no candidates the 50 credit
                // is kept.
                day.state.workCredit = 99; day.state.working = false;
                Check(day.FastForwardRemaining() == 99 && day.state.workCredit == 0, "Paused prepaid work was not settled");
                day.state.workCredit = 50; day.candidates = () => new List<WorkerBrick>();
                Check(day.FastForwardRemaining() == 0 && day.state.workCredit == 50, "Blocked work must preserve credit");

                day.state.experience = 200;
                day.tileCandidates = () => new List<WorkerBrick> { new WorkerBrick { id = 1 } };
                // Masonry credit blocked by missing positions still permits a tiling hire: credit
                // becomes 300 and experience drops from 200 to 0.
                Check(day.CanHire(true) && day.HireWorker(true) && day.state.tiling && day.state.workCredit == 300 && day.state.experience == 0, "Blocked masonry credit prevents paid tiling hire");
                Check(!day.HireWorker(false) && day.state.workCredit == 300, "Failed hire discarded active credit");
                day.state.NextDay(false);
                Check(day.state.workCredit == 0 && !day.state.working, "Unfinished tile job carried overnight");

                // Stripping is refused on the pour day and one day later, and accepted after the
                // second NextDay.
                var lintel = LintelCastingTests.Example();
                Check(LintelCasting.AddRebar(lintel, 1) && LintelCasting.Pour(lintel, 1, 1f), "Pour fixture");
                Check(!LintelCasting.Strip(lintel, 1), "Same-day strip accepted");
                day.state.NextDay(false); Check(!LintelCasting.Strip(lintel, 1), "One-day strip accepted");
                day.state.NextDay(false); Check(LintelCasting.Strip(lintel, 1), "Two-day strip rejected");

                day.state = new SiteDayState();
                int tiles = 0, oldBuilt = built;
                // Tiles stop after three supports run out: 300 - 3 leaves 297 credit and the
                // masonry count is unchanged.
                day.tileCandidates = () => tiles >= 3 ? new List<WorkerBrick>() : new List<WorkerBrick> { new WorkerBrick { id = tiles, wall = 0, row = tiles } };
                day.placeTile = _ =>
                {
                    tiles++;
                    return true;
                };
                Check(day.state.Hire(true, false, false) && day.state.tiling && !day.state.Hire(false, false, false), "Tile hire must not replace an existing paid job");
                Check(day.FastForwardRemaining() == 3 && tiles == 3 && built == oldBuilt && day.state.workCredit == 297, "Tile fast forward routing / quota / support stop");
                day.state.NextDay(false);
                day.state.experience = 200;
                int painted = 0;
                day.coatCandidates = () => painted >= 2 ? new List<WorkerBrick>() : new List<WorkerBrick> { new WorkerBrick { id = painted } };
                day.placeCoat = _ =>
                {
                    painted++;
                    return true;
                };
                // Painting places two items without touching the tile count.
                Check(day.HireWorker(false, true, false) && day.state.painting && day.FastForwardRemaining() == 2 && painted == 2 && tiles == 3,
                      "Painting hire/dispatch corrupted another trade");
                day.state.NextDay(false);
                Check(day.state.workCredit == 0 && !day.state.working, "Painting credit carried overnight");
                day.state.experience = 200;
                int marble = 0;
                day.marbleCandidates = () => marble >= 3 ? new List<WorkerBrick>() : new List<WorkerBrick> { new WorkerBrick { id = marble } };
                day.placeMarble = _ =>
                {
                    marble++;
                    return true;
                };
                Check(day.HireWorker(false, false, true) && day.state.marbling && day.FastForwardRemaining() == 3 && marble == 3 && painted == 2,
                      "Marble hire/dispatch");
                day.state.NextDay(false); Check(day.state.workCredit == 0 && !day.state.working, "Marble credit carried overnight");
                // For each of tiling, painting and marbling: a hire grants 300 credit; even with
                // credit forced to 1000 only 300 are placed, further ticks and hires are refused,
                // and masonry's count stays 0.
                foreach (int trade in new[] { 0, 1, 2 })
                {
                    day.state.NextDay(false); day.state.experience = 1000;
                    int count = 0;
                    Func<List<WorkerBrick>> infinite = () => new List<WorkerBrick> { new WorkerBrick { id = count } };
                    Func<int, bool> place = _ => { count++; return true; };
                    day.tileCandidates = day.coatCandidates = day.marbleCandidates = infinite;
                    day.placeTile = day.placeCoat = day.placeMarble = place;
                    Check(day.HireWorker(trade == 0, trade == 1, trade == 2) && day.state.workCredit == 300, "Trade hire quota");
                    day.state.workCredit = 1000;
                    Check(day.FastForwardRemaining() == 300 && count == 300 && day.state.WorkerDone == 300,
                          "Trade daily cap including old credit");
                    day.TickWorker(10);
                    Check(count == 300 && !day.CanHire(trade == 0, trade == 1, trade == 2), "Trade exceeded daily limit");
                    Check(day.state.TradeDone(false, false, false) == 0, "Trade consumed masonry quota");
                }
                // Day and credit must survive a JSON save round trip.
                var roundTrip = JsonUtility.FromJson<SiteDayState>(JsonUtility.ToJson(day.state));
                Check(roundTrip.day == day.state.day && roundTrip.workCredit == day.state.workCredit, "Day save roundtrip");
            }
            finally { Active = null; UnityEngine.Object.Destroy(go); }
            Debug.Log("SITE_DAY_RULES_OK: independent 1000 limits, 1.8-second worker, four-course bands, XP hire, repeat reward protection, daily reset, penalty cap, two-day lintel curing.");
        }
    }
}
