/*
 * Drives hands-on crafting of single building parts. Selecting a part makes it activeCraft. Each
 * frame its handle points are worked out in screen space, and pointer input or panel buttons set
 * bits in the part's mask. A full mask advances the part's step, and reaching the last step
 * completes it. Manual play, the hold-to-install drain and a bulk auto-finish sweep all complete
 * parts through the same CompleteCraft routine. Shared state is held on the workshop: activeCraft,
 * each part's step and mask, the notice text, and progress values for tiles, drains and rebar.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Brickwork
{
    public partial class VillaWorkshop : MonoBehaviour
    {
        /// <summary>
        /// Callers index this array by the part's step. The concrete list has seven entries, one
        /// per stage, and these line up with the seven action names used in DrawConcretePanel.
        /// </summary>
        private string[] Steps(Part p)
        {
            if (p.craft == Craft.Backfill) return new[] { "分别回填室内6区、室外16区，保留地梁露出地面", "逐区夯实回填土，完成后才能搭设一楼支撑和模板" };
            // A roof form only changes the second entry, because PointCount gives roof forms six
            // points at step 1 instead of four.
            if (p.craft == Craft.Concrete) return new[] { "点四个支撑落脚点，搭起临时支撑", IsRoofForm(p) ? "点六个定位点安装屋顶模板" : "点四个定位点安装模板", "点四个交叉点绑扎钢筋", "点击左侧「浇筑 1—9」，逐区浇筑；也可点击屋顶数字", "点四个检查点逐段找平", "养护两天：到任务中点击两次“明天再来”，之后才能拆模", "点四个拆模位置，卸除模板" };
            if (p.craft == Craft.Rail) return new[] { "点两个定位点安装龙骨", "依次点击两个锚固点，紧固龙骨" };
            if (p.craft == Craft.Clip) return new[] { "点两个定位点安装挂件", "点两个锁紧点，固定承托与限位件" };
            if (p.craft == Craft.Stone) return new[] { "点两个定位点对准石板", "点两处承托位置挂入石板", "点两个板缝检查点校准", "点上部两个限位扣，锁定石板" };
            if (p.craft == Craft.Coat) return new[] { "对准墙面按住左键，完成这块墙面的涂刷" };
            if (p.craft == Craft.Bed) return new[] { "点击左侧铺浆 1—9，完成整片屋面；无需逐小块重复" };
            if (p.craft == Craft.Tile) return new[] { "从檐口向上：选择瓦片，按住左键落下并固定", "按住左键固定瓦片" };
            if (p.craft == Craft.Ridge) return new[] { "选择脊瓦，按住左键落下并固定", "按住左键固定脊瓦" };
            // Any craft not matched above, including Install, falls back to two steps of two
            // points each.
            return new[] { "点两个定位点安装构件", "点两端固定点，完成连接" };
        }

        /// <summary>
        /// A part is eligible only if it has no owner, so it is a root and not a member cell. Its
        /// craft must also be in the chosen group: Tile and Ridge for the roof, or Rail, Clip and
        /// Stone otherwise. AdvanceCraft also calls this with roof false to decide which
        /// completions it reports as marble.
        /// </summary>
        private bool AutoFinishTarget(Part p, bool roof)
        {
            return p.owner == null && (roof ? (p.craft == Craft.Tile || p.craft == Craft.Ridge)
                : (p.craft == Craft.Rail || p.craft == Craft.Clip || p.craft == Craft.Stone));
        }

        /// <summary>
        /// Clears any craft or masonry in progress and returns to the normal view before sweeping.
        /// decorationWork is set only for the marble group. Returns how many parts this call
        /// completed.
        /// </summary>
        private int AutoFinishWork(bool roof)
        {
            CancelCraft(); CancelMasonry();
            preview = false;
            viewLayer = 0;
            decorationWork = !roof;
            // completed counts the parts finished by this call, at most 1000. Finishing one part can
            // make others available, so the whole list is passed over again until a pass completes
            // nothing.
            int completed = 0;
            // bulkTesting is raised for the sweep and restored in finally even if a completion
            // throws, followed by one final Refresh.
            bool previous = bulkTesting;
            bulkTesting = true;
            try
            {
                bool progress;
                // Availability of one part can depend on another part later in the list. Each pass
                // that finishes something therefore triggers another pass, and the loop stops
                // after the first pass that finishes nothing.
                do
                {
                    progress = false;
                    foreach (var p in parts)
                    {
                        // The break only leaves the foreach; the while condition then ends the
                        // outer loop once the cap is reached.
                        if (completed >= 1000) break;
                        if (AutoFinishTarget(p, roof) && CompleteCraft(p)) { completed++; progress = true; }
                    }
                } while (progress && completed < 1000);
            }
            finally { bulkTesting = previous; Refresh(); }
            // The message chooses between three cases: the 1000 cap was hit with work left, the
            // remaining parts are blocked by prerequisites, or every eligible part is done.
            bool remaining = parts.Exists(p => AutoFinishTarget(p, roof) && !IsFinished(p));
            notice = (roof ? "自动铺瓦" : "自动挂大理石") + $"：本次完成 {completed} 件。" +
                (remaining ? (completed >= 1000 ? "已达到本次 1000 件上限，可再次点击继续。"
                : roof ? "剩余部分需先完成混凝土屋顶或下排瓦片。" : "剩余部分需先完成主体结构或对应支承。")
                : (roof ? "屋面瓦、脊瓦及封口全部完成。" : "龙骨、挂件、石板及收边全部完成。"));
            return completed;
        }

        /// <summary>
        /// A member cell is redirected to its owner so the whole group completes together. In
        /// live-material mode, whether not testing or during the live integration test, lintels are
        /// refused unless installingCast is set. Player floors are refused unless the manual floor
        /// is ready and this is the current floor concrete. Returns false without changing anything
        /// when refused.
        /// </summary>
        private bool CompleteCraft(Part root)
        {
            if (root.owner != null) root = root.owner;
            if (LiveMaterials && (testing == false || liveIntegrationTest) &&
                root.lintel && !installingCast)
                return false;
            if (LiveMaterials && (testing == false || liveIntegrationTest) &&
                PlayerFloor(root) && (manualFloorReady == false || root != CurrentFloorConcrete))
                return false;
            // When a day clock exists, concrete at or past the curing step with days still
            // remaining cannot be finished, so neither the bulk path nor the manual path can skip
            // curing.
            if (root.craft == Craft.Concrete && siteDay && root.step >= 5 && CureRemaining(root) > 0)
                return false;
            if (!Available(root))
                return false;
            // A part without members is treated as a one-cell group. Each cell is marked done and
            // snapped to its centre position.
            var cells = root.members ?? new List<Part> { root };
            foreach (var cell in cells)
            {
                cell.done = true;
                cell.go.transform.position = cell.centre;
            }
            // Setting step to the last step and clearing the mask leaves the part in its finished
            // state for the UI. The id goes onto history.
            root.step = LastStep(root);
            root.mask = 0;
            history.Push(root.id);
            // Painting a wall after the structure is ready only refreshes that paint. Every other
            // completion reconciles small parts, returns floor materials to the yard for player
            // floors, and redraws.
            if (root.craft == Craft.Coat && structureReady && !preview)
                RefreshCompletedPaint(root, true);
            else
            {
                ReconcileSmall();
                if (PlayerFloor(root)) ReturnFloorMaterialsToYard();
                Refresh();
            }
            return true;
        }

        /// <summary>
        /// Returns false without activating anything in these cases: bricks; lintels in live mode,
        /// which opens material tool 1 instead; unavailable parts, where the notice names the first
        /// missing support; and floor concrete still below step 2, or at step 2 without a ready
        /// manual floor, which opens floor formwork. Otherwise the part becomes active, tile
        /// counters reset, and the current step's text is shown.
        /// </summary>
        private bool SelectCraft(Part p)
        {
            if (p.owner != null) p = p.owner;
            if (p.brick) return false;
            if (LiveMaterials && (testing == false || liveIntegrationTest) && p.lintel)
            {
                EnterMaterialTool(1);
                notice = "请在材料场制作过梁，取梁后手动安装到洞口。";
                return false;
            }
            if (!Available(p)) { notice = "尚需：" + MissingSupports(p); return false; }
            // In live mode this gate covers any player floor. Otherwise it covers only the
            // first-floor concrete.
            if ((testing == false || liveIntegrationTest) &&
                (LiveMaterials ? PlayerFloor(p) : p == FirstFloorConcrete) && (p.step < 2 || (p.step == 2 && !manualFloorReady)))
            { EnterFloorFormwork(); return false; }
            CancelMasonry();
            if (villaTool == 4) villaTool = 0;
            activeCraft = p;
            tileProgress = 0; tileHammer = 0;
            EnsureCraftArt(p);
            // Mathf.Min caps the index at LastStep minus one. For example, with LastStep 7 and
            // step 7 the text shown is entry 6.
            notice = $"{p.go.name}：{Steps(p)[Mathf.Min(p.step, LastStep(p) - 1)]}";
            Refresh();
            return true;
        }

        /// <summary>
        /// Decoration parts report the structure requirement first. After that, the first
        /// unfinished support is named by its object name. With nothing missing, the result is
        /// either finished or workable.
        /// </summary>
        private string MissingSupports(Part p)
        {
            if (Decoration(p) && !structureReady) return "先完成全部主体结构施工";
            foreach (var support in p.supports)
                if (!support.done) return support.go.name;
            return IsFinished(p) ? "已完成" : "可施工";
        }

        /// <summary>
        /// Clears all transient progress and the active part. The part's own step and mask are left
        /// as they are.
        /// </summary>
        private void CancelCraft()
        {
            drainProgress = 0;
            ResetRebar();
            ResetCompaction();
            activeCraft = null;
            tileProgress = 0;
            Refresh();
        }

        /// <summary>
        /// Undo peels back one level per call. It first clears a partly filled mask, then steps
        /// back one step, and at step 0 cancels the craft. It returns true whenever a craft is
        /// active.
        /// </summary>
        private bool UndoCraft()
        {
            if (activeCraft == null) return false;
            if (activeCraft.mask != 0) { activeCraft.mask = 0; Refresh(); return true; }
            if (activeCraft.step > 0)
            {
                activeCraft.step--;
                // This mirrors the skip in AdvanceCraft: from step 5, a part that skips levelling
                // goes back to step 3 rather than the skipped step 4.
                if (SkipLevelling(activeCraft) && activeCraft.step == 4) activeCraft.step = 3;
                activeCraft.mask = 0;
                Refresh();
                return true;
            }
            CancelCraft();
            return true;
        }

        private void AdvanceCraft()
        {
            var p = activeCraft; if (p == null) return;
            // Leaving step 3, the pour, records the pour day that curing is measured from. Without
            // a day clock it records 0.
            if (p.craft == Craft.Concrete && p.step == 3)
                p.pouredDay = siteDay ? siteDay.state.day : 0;
            p.step++;
            // Parts that skip levelling jump straight from the pour to curing.
            if (SkipLevelling(p) && p.step == 4) p.step = 5;
            p.mask = 0;
            if (p.step >= LastStep(p))
            {
                // Only a successful completion of a marble-group part is reported to the day
                // state.
                if (CompleteCraft(p) && siteDay && AutoFinishTarget(p, false))
                    siteDay.state.PlayerFinish("marble", p.id);
                notice = $"{p.go.name}{(LiveMaterials && PlayerFloor(p) ? "已完成，拆下的脚手架、木条和模板已放回材料场，可以继续使用。" : "已完成，可以继续连接下一层。")}";
                activeCraft = null;
            }
            else notice = $"{p.go.name}：{Steps(p)[p.step]}";
            Refresh();
        }

        /// <summary>
        /// Brush steps respond to a held button: coating, bedding, and step 3 of concrete, which is
        /// the pour.
        /// </summary>
        private bool IsBrush(Part p)
        {
            return p.craft == Craft.Coat || p.craft == Craft.Bed ||
                (p.craft == Craft.Concrete && p.step == 3);
        }
        private bool IsClicks(Part p) { return !IsBrush(p) && !IsCure(p); }
        /// <summary>
        /// The brush test comes before the concrete test, so the concrete pour gets nine points
        /// while other concrete steps get four, or six for roof forms at step 1.
        /// </summary>
        private int PointCount(Part p)
        {
            if (p.craft == Craft.Backfill) return soilZones.Count;
            if (IsBrush(p)) return 9;
            if (p.craft == Craft.Concrete) return IsRoofForm(p) && p.step == 1 ? 6 : 4;
            return 2;
        }

        /// <summary>
        /// Curing is step 5 of concrete. It takes no pointer input and advances only through
        /// AdvanceCuring.
        /// </summary>
        private bool IsCure(Part p)
        {
            return p.craft == Craft.Concrete && p.step == 5;
        }

        /// <summary>
        /// Maps a normalised (u, v) pair, each from 0 to 1, onto the part's work bounds. The axes
        /// used depend on the part's shape and craft.
        /// </summary>
        private Vector3 WorkPoint(Part p, float u, float v)
        {
            var b = p.workBounds;
            var c = b.center;
            // For gutter-only concrete the point moves to an edge band 0.28 inside whichever side
            // u or v strays further toward. For example, u 0.9 and v 0.6 compare 0.4 against 0.1,
            // so x snaps to max.x minus 0.28 while z stays lerped inside 0.18 margins.
            if (p.craft == Craft.Concrete && IsGutterOnly(p))
            {
                float gx = Mathf.Lerp(b.min.x + 0.18f, b.max.x - 0.18f, u);
                float gz = Mathf.Lerp(b.min.z + 0.18f, b.max.z - 0.18f, v);
                if (Mathf.Abs(u - 0.5f) > Mathf.Abs(v - 0.5f))
                    gx = u < 0.5f ? b.min.x + 0.28f : b.max.x - 0.28f;
                else
                    gz = v < 0.5f ? b.min.z + 0.28f : b.max.z - 0.28f;
                return new Vector3(gx, b.max.y + 0.04f, gz);
            }
            // Flat work spreads u across x and v across z. This covers backfill, concrete, the
            // roof bed, thin stage-3 parts, tiles and ridges.
            if (p.craft == Craft.Backfill || p.craft == Craft.Concrete || p == roofBed ||
                (p.stage == 3 && b.size.y < b.size.x && b.size.y < b.size.z) ||
                p.craft == Craft.Tile || p.craft == Craft.Ridge)
            {
                float x = Mathf.Lerp(b.min.x, b.max.x, u), z = Mathf.Lerp(b.min.z, b.max.z, v);
                // On sloped roof sections that are not the whole roof, one axis's span follows the
                // other coordinate. On sides 0 and 1 with z at 0.5, x spans -1.5 to 1.5. On the
                // other sides with x at 3, z spans -2 to 2, and with |x| at most 1 it collapses to
                // 0.
                if (p.craft == Craft.Concrete && p.go.name.Contains("坡屋面") && !p.go.name.Contains("整体"))
                {
                    if (RoofSide(b.center) < 2) x = Mathf.Lerp(-1f - Mathf.Abs(z), 1f + Mathf.Abs(z), u);
                    else z = Mathf.Lerp(-Mathf.Max(0f, Mathf.Abs(x) - 1f), Mathf.Max(0f, Mathf.Abs(x) - 1f), v);
                }
                // Roof-named parts, tiles and the bed sit 0.09 above the roof surface. Everything
                // else sits 0.04 above the top of its bounds.
                return new Vector3(x, p.go.name.Contains("坡屋面") ||
                    p.go.name.Contains("屋面") || p.craft == Craft.Tile || p.craft == Craft.Bed ? RoofY(x, z) + 0.09f : b.max.y + 0.04f, z);
            }
            // Upright parts run u along their longer horizontal axis and v up their height,
            // holding the other axis at the centre.
            bool horizontal = b.size.x >= b.size.z;
            return new Vector3(horizontal ? Mathf.Lerp(b.min.x, b.max.x, u) : c.x,
                               Mathf.Lerp(b.min.y, b.max.y, v),
                               horizontal ? c.z : Mathf.Lerp(b.min.z, b.max.z, u));
        }

        /// <summary>
        /// Spreads nine pour points evenly around the perimeter of the bounds inset by 0.28, each
        /// at the middle of its ninth of the perimeter. With width 4 and depth 2 the perimeter is
        /// 12. Index 4 gives along 6, which falls past the first edge (leaving 2) and past the
        /// second (leaving 0), so it lands on the third edge at (maxX, maxZ).
        /// </summary>
        private Vector3 GutterPourPoint(Part p, int index)
        {
            var b = p.workBounds;
            float minX = b.min.x + 0.28f, maxX = b.max.x - 0.28f, minZ = b.min.z + 0.28f, maxZ = b.max.z - 0.28f;
            float width = maxX - minX, depth = maxZ - minZ;
            float along = (index + 0.5f) / 9f * 2f * (width + depth); Vector3 point;
            // Walks the rectangle's edges in order, subtracting each edge's length from along until
            // the remainder falls on the current edge. The last branch takes what is left after
            // both widths and one depth.
            if (along < width) point = new Vector3(minX + along, 0, minZ);
            else if ((along -= width) < depth) point = new Vector3(maxX, 0, minZ + along);
            else if ((along -= depth) < width) point = new Vector3(maxX - along, 0, maxZ);
            else point = new Vector3(minX, 0, maxZ - (along - width));
            point.y = b.max.y + 0.04f;
            return point;
        }

        /// <summary>
        /// Flips y so the result uses GUI coordinates with the origin at the top left, matching the
        /// mouse conversion in TickCraftInput.
        /// </summary>
        private Vector2 ScreenPoint(Vector3 p)
        {
            var s = view.WorldToScreenPoint(p);
            return new Vector2(s.x, Screen.height - s.y);
        }

        /// <summary>
        /// Handle positions depend on the kind of step. Backfill uses one point above each soil
        /// zone. Brush steps use a 3 by 3 grid at 0.15, 0.5 and 0.85, or the gutter perimeter. Six
        /// points use the roof form centres. Four points sit at corners where i%2 picks u and i/2
        /// picks v.
        /// </summary>
        private Vector2[] HandlePoints(Part p)
        {
            int count = PointCount(p);
            Vector2[] points = new Vector2[count];
            if (p.craft == Craft.Backfill)
            {
                for (int i = 0; i < count; i++)
                    points[i] = ScreenPoint(soilZones[i].transform.position + Vector3.up * 0.34f);
                return points;
            }
            if (IsBrush(p))
            {
                for (int i = 0; i < 9; i++)
                    points[i] = ScreenPoint(p.craft == Craft.Concrete && IsGutterOnly(p) ?
                        GutterPourPoint(p, i) : WorkPoint(p, .15f + (i % 3) * .35f, .15f + (i / 3) * .35f));
            }
            else if (count == 6)
            {
                for (int i = 0; i < 6; i++)
                {
                    var c = RoofFormCentre(i);
                    points[i] = ScreenPoint(new Vector3(c.x, RoofY(c.x, c.y) + .09f, c.y));
                }
            }
            else if (count == 4)
            {
                for (int i = 0; i < 4; i++)
                    points[i] = ScreenPoint(WorkPoint(p, i % 2 == 0 ? 0.18f : 0.82f,
                        i / 2 == 0 ? 0.18f : 0.82f));
            }
            else
            {
                bool vertical = p.workBounds.size.y > Mathf.Max(p.workBounds.size.x, p.workBounds.size.z);
                // An upright part gets two points along its centre line. A flat or long part gets
                // two points along its far edge, at v 0.8.
                points[0] = ScreenPoint(WorkPoint(p, vertical ? 0.5f : 0.2f, vertical ? 0.2f : 0.8f));
                points[1] = ScreenPoint(WorkPoint(p, vertical ? 0.5f : 0.8f, 0.8f));
            }
            // Any point within 26 pixels of the screen centre is pushed out to 30 pixels in the
            // same direction. A point lying exactly on the centre is pushed diagonally by index,
            // about 42 pixels away.
            var pivot = ScreenPoint(p.workBounds.center);
            for (int i = 0; i < points.Length; i++)
            {
                var offset = points[i] - pivot;
                if (offset.magnitude < 26f)
                    points[i] = pivot + (offset.sqrMagnitude < 0.1f
                        ? new Vector2(i % 2 == 0 ? -1 : 1, i / 2 == 0 ? -1 : 1) : offset.normalized) * 30f;
            }
            // If any two of the nine brush points are closer than 28 pixels, they are replaced by
            // a fixed 34-pixel grid so small or distant parts still have separate targets.
            if (count == 9)
            {
                bool crowded = false;
                for (int i = 0; i < 9; i++)
                    for (int j = i + 1; j < 9; j++)
                        if (Vector2.Distance(points[i], points[j]) < 28f) crowded = true;
                if (crowded)
                    for (int i = 0; i < 9; i++)
                        points[i] = pivot + new Vector2((i % 3 - 1) * 34, (i / 3 - 1) * 34);
            }
            return points;
        }

        /// <summary>
        /// Routes mouse state to one handler, chosen in a fixed order where the first match
        /// returns: waist band, drain, rebar, backfill, tile, coat, then the generic points.
        /// </summary>
        private void CraftPointer(Vector2 mouse, bool down, bool held, bool up)
        {
            // After a drain install, input is ignored until the button is released so that the
            // same press does not act on the next craft.
            if (rebarNeedsRelease)
            {
                if (held) return;
                rebarNeedsRelease = false;
            }
            var p = activeCraft;
            if (p == null || !Available(p) || IsCure(p)) return;
            if (IsWaistBand(p)) { if (down) ClickWaistBandHandle(mouse); return; }
            if (IsDrain(p))
            {
                AdvanceDrain(p, held && DrainButton(p).Contains(mouse), Time.deltaTime);
                return;
            }
            if (RebarActive)
            {
                RebarPointer(mouse, held);
                return;
            }
            if (p == backfill)
            {
                SoilPointer(mouse, down, held, Time.deltaTime);
                return;
            }
            if (IsTile(p))
            {
                TilePointer(p, mouse, held);
                return;
            }
            if (p.craft == Craft.Coat)
            {
                CoatPointer(p, mouse, held);
                return;
            }
            if (IsBrush(p) || IsClicks(p))
            {
                var points = HandlePoints(p);
                // Brush steps act while the button is held, so dragging paints across several
                // points. Click steps act only on the press.
                bool action = IsBrush(p) ? held : down;
                if (!action) return;
                // Chooses the nearest point that is still unset and within 30 pixels.
                int best = -1; float range = 30f;
                for (int i = 0; i < points.Length; i++)
                {
                    if ((p.mask & (1 << i)) != 0) continue;
                    if (Vector2.Distance(mouse, points[i]) < range) { best = i; range = Vector2.Distance(mouse, points[i]); }
                }
                if (best < 0) { if (down && (p.craft == Craft.Concrete || p == roofBed)) notice = "请点击左侧施工面板中的按钮，或场景里的黄色数字标记。"; return; }
                ApplyCraftPoint(best);
            }
        }

        /// <summary>
        /// Shared by pointer handling and the panel buttons. Both paths pass through the same
        /// guards.
        /// </summary>
        private bool ApplyCraftPoint(int index)
        {
            var p = activeCraft;
            if (p == null || preview || viewLayer != 0 || !Available(p) || IsCure(p)) return false;
            if (IsDrain(p)) return false;
            int count = PointCount(p);
            // Out-of-range indices and bits already set are rejected, so brushing over the same
            // point again does not count twice.
            if (index < 0 || index >= count || (p.mask & (1 << index)) != 0) return false;
            p.mask |= (1 << index);
            if (p.craft == Craft.Tile || p.craft == Craft.Ridge || p.craft == Craft.Stone) sound.TileTap();
            else sound.Play(IsBrush(p), false);
            // A full mask has count low bits set. For example, a count of 4 needs 15.
            if (p.mask == (1 << count) - 1) AdvanceCraft();
            else
            {
                RefreshCraftVisuals(p);
                RefreshFoundation();
                notice = $"{p.go.name}：本步已完成 {CountBits(p.mask)} / {count}";
            }
            return true;
        }

        /// <summary>
        /// With no active craft the height grows with the entries: 82 plus 38 each, at least 180,
        /// so 4 entries give 234. Backfill uses 180 and other crafts 232.
        /// </summary>
        private Rect ConcretePanel => new Rect(CottageTools.Panel.x, 16,
            268,
            activeCraft == null ? Mathf.Max(180, 82 + concreteEntries.Count * 38) :
            backfill == activeCraft ? 180 : 232);
        private Rect DrainButton(Part p)
        {
            var s = ScreenPoint(p.workBounds.center); return new Rect(s.x - 66, s.y - 18, 132, 36);
        }

        /// <summary>
        /// Progress resets to zero whenever the button is not held over the drain. It fills at half
        /// per second, so two seconds completes the install, after which release is required.
        /// </summary>
        private void AdvanceDrain(Part p, bool held, float seconds)
        {
            if (!held) { drainProgress = 0; return; }
            if (!IsDrain(p) || !Available(p)) return;
            drainProgress = Mathf.Clamp01(drainProgress + seconds / 2f);
            if (drainProgress >= 1f && CompleteCraft(p))
            {
                drainProgress = 0;
                activeCraft = null;
                rebarNeedsRelease = true;
                notice = "雨水管安装完成。";
                Refresh();
            }
        }

        /// <summary>
        /// A drain is a root stage-3 Install part whose object name contains a fixed substring.
        /// </summary>
        private bool IsDrain(Part p)
        {
            return p != null && p.owner == null && p.stage == 3 &&
                   p.craft == Craft.Install && p.go.name.Contains("雨水");
        }

        private bool ConcretePanelVisible =>
            activeCraft != null &&
            (activeCraft.craft == Craft.Coat || activeCraft.craft == Craft.Backfill ||
             activeCraft.craft == Craft.Concrete || activeCraft == roofBed || IsDrain(activeCraft)) &&
            !preview && viewLayer == 0;

        private void DrawConcretePanel()
        {
            if (!ConcretePanelVisible) return;
            var p = activeCraft;
            var r = ConcretePanel;
            GUI.Box(r, "");
            GUI.Label(new Rect(r.x + 12, r.y + 8, 244, 24), p.go.name);
            if (p.craft == Craft.Coat)
            {
                GUI.Label(new Rect(r.x + 12, r.y + 38, 244, 44), "对准墙面，按住左键刷墙");
                var bar = new Rect(r.x + 12, r.y + 94, 244, 28);
                GUI.Box(bar, GUIContent.none);
                var previousColour = GUI.color; GUI.color = new Color(.55f, .75f, .58f);
                GUI.DrawTexture(new Rect(bar.x + 2, bar.y + 2, (bar.width - 4) * tileProgress, bar.height - 4), Texture2D.whiteTexture);
                GUI.color = previousColour; GUI.Label(bar, "刷墙进度 " + tileProgress.ToString("P0"));
                return;
            }
            if (IsDrain(p))
            {
                GUI.Label(new Rect(r.x + 12, r.y + 40, 244, 60), "按住水管中间的安装按钮 2 秒");
                return;
            }
            string action;
            if (p.craft == Craft.Backfill) action = p.step == 0 ? "回填" : "夯实";
            else if (p == roofBed) action = "铺浆";
            else if (IsDrain(p)) action = p.step == 0 ? "定位" : "固定";
            else action = new[] { "支撑", "支模", "绑筋", "浇筑", "找平", "养护", "拆模" }[p.step];
            GUI.Label(new Rect(r.x + 12, r.y + 34, 244, 24),
                "当前：" + action + (p == backfill ? (p.step == 0 ? " · 点击回填区域" : " · 按住夯实区域")
                : RebarActive ? " · 按住数字绑筋" : " · 点击下面按钮"));
            if (RebarActive)
            {
                GUI.Label(new Rect(r.x + 12, r.y + 64, 244, 45), "按住场景数字，完成对应区绑筋。\n完成后松手，再处理下一区。");
                var bar = new Rect(r.x + 12, r.y + 120, 244, 26);
                GUI.Box(bar, GUIContent.none);
                var colour = GUI.color; GUI.color = new Color(.8f, .7f, .3f);
                GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * rebarProgress, bar.height), Texture2D.whiteTexture);
                GUI.color = colour;
                GUI.Label(bar, "绑筋进度 " + rebarProgress.ToString("P0"));
                return;
            }
            if (IsCure(p))
            {
                GUI.Label(new Rect(r.x + 12, r.y + 70, 244, 64), "养护中：还需 " + CureRemaining(p) + " 天\n到任务中选择“明天再来”。");
                return;
            }
            // Buttons sit three per row, 82 pixels apart, in rows 42 pixels apart.
            int count = PointCount(p);
            GUI.Label(new Rect(r.x + 12, r.y + 60, 244, 24),
                "已完成 " + CountBits(p.mask) + " / " + count + "；绿色为已完成");
            if (p == backfill)
            {
                GUI.Label(new Rect(r.x + 12, r.y + 90, 244,
                    40), p.step == 0 ? "指向半透明区域，点击立即回填。" : "按住土块夯实 · 每区 1.2 秒\n松开或换区重新计时。");
                if (p.step == 1)
                {
                    var bar = new Rect(r.x + 12, r.y + 140, 244, 24);
                    GUI.Box(bar, GUIContent.none);
                    var colour = GUI.color; GUI.color = new Color(.65f, .78f, .38f);
                    GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * compactProgress, bar.height), Texture2D.whiteTexture);
                    GUI.color = colour;
                    GUI.Label(bar, "夯实进度 " + compactProgress.ToString("P0"));
                }
                return;
            }
            for (int i = 0; i < count; ++i)
            {
                bool done = (p.mask & (1 << i)) != 0;
                // Completed buttons are disabled and tinted green. GUI state is restored after
                // each button.
                GUI.enabled = !done;
                GUI.backgroundColor = done ? new Color(0.4f, 1f, 0.55f) : Color.white;
                float y = 90 + (i / 3) * 42;
                bool pressed = GUI.Button(new Rect(r.x + 12 + (i % 3) * 82, r.y + y, 78, 34), (done ? "✓ " : "") + action + " " + (i + 1));
                GUI.enabled = true; GUI.backgroundColor = Color.white;
                if (pressed)
                {
                    // Returns right away because ApplyCraftPoint may have advanced the step or
                    // cleared the active part.
                    ApplyCraftPoint(i);
                    return;
                }
            }
        }

        private void TickCraftInput()
        {
            // Uses the same y flip as ScreenPoint so mouse and handle positions can be compared
            // directly.
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            CraftPointer(mouse, Input.GetMouseButtonDown(0), Input.GetMouseButton(0), Input.GetMouseButtonUp(0));
        }

        /// <summary>
        /// With a day clock, the part advances once no curing days remain. Without one, the mask
        /// counts calls and the part advances on the second call, matching the step text that asks
        /// for two clicks.
        /// </summary>
        private void AdvanceCuring()
        {
            if (activeCraft == null || !IsCure(activeCraft)) return;
            if (siteDay)
            {
                if (CureRemaining(activeCraft) == 0) AdvanceCraft();
            }
            else
            {
                activeCraft.mask++;
                if (activeCraft.mask >= 2) AdvanceCraft();
                else notice = "养护检查已记录；继续推进游戏时间，达到模拟拆模条件。";
            }
        }

        /// <summary>
        /// Draws the panel first, then handles in the same dispatch order as CraftPointer.
        /// </summary>
        private void DrawCraftHandles()
        {
            var p = activeCraft;
            if (p == null || preview || viewLayer != 0) return;
            DrawConcretePanel();
            if (IsWaistBand(p)) { DrawWaistBandHandles(p); return; }
            if (IsDrain(p))
            {
                var b = DrainButton(p);
                GUI.Box(b, "按住安装 " + drainProgress.ToString("P0"));
                var old = GUI.color; GUI.color = new Color(.4f, 1f, .55f);
                GUI.DrawTexture(new Rect(b.x, b.yMax + 3, b.width * drainProgress, 6), Texture2D.whiteTexture);
                GUI.color = old;
                return;
            }
            if (RebarActive) { DrawRebarNumbers(p); return; }
            if (IsTile(p)) { DrawTileProgress(p); return; }
            if (p.craft == Craft.Coat) return;
            if (IsCure(p) || IsDrain(p) || p == backfill) return;
            if (IsBrush(p) || IsClicks(p))
            {
                var points = HandlePoints(p);
                for (int i = 0; i < points.Length; ++i)
                {
                    // Set points are drawn green and pending points amber. Labels are numbered
                    // from 1.
                    GUI.color = (p.mask & (1 << i)) != 0 ? new Color(0.4f, 1f, 0.55f) : new Color(1f, 0.8f, 0.3f);
                    GUI.Box(new Rect(points[i].x - 13, points[i].y - 13, 32, 26), p == backfill ? SoilZoneLabel(i) : (i + 1).ToString());
                }
            }
            GUI.color = Color.white;
        }

        private void FocusCraft(Part p)
        {
            focus = p.workBounds.center;
            // Distance is 1.5 times the bounds diagonal plus 2, clamped to the range 3 to 14. For
            // example, a diagonal of 4 gives 8.
            distance = Mathf.Clamp(p.workBounds.size.magnitude * 1.5f + 2f, 3f, 14f);
            // Flat and roof work gets a steep 52-degree pitch. Other work gets 20 degrees.
            pitch = p.craft == Craft.Backfill || p.craft == Craft.Concrete ||
                    p.craft == Craft.Tile || p.stage == 3 ? 52f : 20f;
            if (p.craft == Craft.Rail || p.craft == Craft.Clip || p.craft == Craft.Stone)
            {
                int side = Side(p.centre);
                // Facade parts face the camera toward their side: sides 0, 1 and 2 get yaws of 0,
                // 180 and 90, and any other side gets 270.
                yaw = side == 0 ? 0f : side == 1 ? 180f : side == 2 ? 90f : 270f;
            }
            CameraPosition();
        }
    }
}
