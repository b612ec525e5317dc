/*
 * Plans and checks the assembly of a pavilion from part data loaded from a JSON text resource.
 * Load adjusts batches, layout and lift height, and fills the static Batches and tips arrays that
 * Batch and Tip read, so it must run first. Batch, Ready and the ring rules (FrameReady,
 * UpperReady) decide which part may go in next, given a set of installed part ids that callers
 * pass to every method. Offset, MemberPose and InsertionPosition give where parts sit or move.
 * PathClear sends each move to AssemblyPath, FinalPostPath or a direct sweep, and all of them end
 * in Collides and Hit, a swept separating-axis test on convex cells. ValidSave, CarryFront and
 * UpgradeV08 check saves and convert older ones.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Brickwork
{
    public static class PavilionPlan
    {
        public const float LiftSeconds = 5.4f;
        // Seconds the main lift spends on its horizontal leg.
        public const float HorizontalLiftDuration = 2.4f;

        /// <summary>
        /// Sets the main group's lift height to the largest of its work offset's y, its mount
        /// offset's y, and the height that lifts the lowest vertex of the lifted members 0.15 above
        /// the highest fixed vertex. Both heights use rest positions with no offset. Example: fixed
        /// top 3.0 and lifted bottom 0.5 give 2.65, which wins over offsets with y 0 and 1. If
        /// there are no fixed parts, top stays negative infinity and the offsets decide.
        /// </summary>
        public static void ConfigureLift(PavilionData data)
        {
            float top = float.NegativeInfinity;
            float bottom = float.PositiveInfinity;
            foreach (var part in data.fixedParts)
                foreach (var p in part.vertices) top = Mathf.Max(top, part.position.y + p.y);
            // groups[0].lift is a part id, and that part's members list names the parts carried by
            // the main lift.
            foreach (int id in data.parts[data.groups[0].lift].members)
                foreach (var p in data.parts[id].vertices) bottom = Mathf.Min(bottom, data.parts[id].position.y + p.y);
            data.groups[0].liftHeight = Mathf.Max(
                data.groups[0].workOffset.y, data.groups[0].mountOffset.y, top + 0.15f - bottom);
        }

        /// <summary>
        /// Gives how far a part sits from its authored position, given what is done. Parts with no
        /// group stay put. Action parts (action 1 or 2) sit at their group's work or mount offset.
        /// For plain members the checks run in order, so completing the main lift returns every
        /// grouped member to zero before its own group's lift is tested. Otherwise a member sits at
        /// the mount offset once its group's lift is done. Before that it sits at the work offset,
        /// plus fitOffset until the group's close action is done.
        /// </summary>
        public static Vector3 Offset(PavilionData data, HashSet<int> done, int id)
        {
            var part = data.parts[id];
            if (part.group < 0) return Vector3.zero;
            var group = data.groups[part.group];
            if (part.action == 1) return group.workOffset;
            if (part.action == 2) return group.mountOffset;
            if (done.Contains(data.groups[0].lift)) return Vector3.zero;
            if (done.Contains(group.lift)) return group.mountOffset;
            return group.workOffset + (done.Contains(group.close) ? Vector3.zero : part.fitOffset);
        }
        public static Vector3 Position(PavilionData data, HashSet<int> done, int id)
        { return data.parts[id].position + Offset(data, done, id); }

        // One timeline per assembly action. Validation and rendering therefore
        // agree.
        public static Vector3 MemberPose(PavilionData data, int action, int member, float t)
        {
            // Gives a member's position at normalised time t of one action's animation. t is
            // clamped, so t outside 0..1 holds the end poses.
            var part = data.parts[action];
            var group = data.groups[part.group];
            t = Mathf.Clamp01(t);
            // Action 1 slides the member from work offset plus fitOffset to the work offset alone,
            // linearly; at t = 0.5 half the fitOffset remains.
            if (part.action == 1)
                return data.parts[member].position + group.workOffset + data.parts[member].fitOffset * (1 - t);
            var route = LiftRoute(group);
            // The main lift spends 20% of the time on the first leg, 60% on the middle leg
            // (smoothed) and 20% on the last. Example: t = 0.5 is stage 1 with local 0.5, and
            // SmoothStep keeps 0.5, so the member is midway between route[1] and route[2].
            if (part.action == 2 && part.group == 0)
            {
                int stage = t < 0.2f ? 0 : t < 0.8f ? 1 : 2;
                float local = stage == 0 ? t / 0.2f : stage == 1 ? (t - 0.2f) / 0.6f : (t - 0.8f) / 0.2f;
                if (stage == 1) local = Mathf.SmoothStep(0, 1, local);
                    return data.parts[member].position + Vector3.Lerp(route[stage], route[stage + 1], local);
                }
                // Other mount actions give each of the three legs an equal third. At t = 1, scaled
                // is 3, the segment clamps to 2 and the fraction 1 lands on route[3].
                float scaled = t * 3f;
                int segment = Mathf.Min(2, Mathf.FloorToInt(scaled));
                return data.parts[member].position + Vector3.Lerp(route[segment], route[segment + 1], scaled - segment);
        }

        /// <summary>
        /// Checks that every member of an action part is installed and that its motion is clear. On
        /// failure blocker is the missing or colliding part id, or -2 for a fixed part; on success
        /// it is -1. Members are checked in list order, so the first failure found is the one
        /// reported.
        /// </summary>
        public static bool AssemblyPath(PavilionData data, HashSet<int> done, int id, out int blocker)
        {
            var action = data.parts[id];
            var group = data.groups[action.group];
            var internalMembers = new HashSet<int>(action.members);
            foreach (int member in action.members)
            {
                if (!done.Contains(member)) { blocker = member; return false; }
                // For action 1, members are tested against each other. Both sit at the work offset
                // and each slides along its own fitOffset, so their relative sweep is the
                // difference of the two fitOffsets. The j > member test checks each pair once.
                if (action.action == 1)
                    foreach (int j in action.members)
                        if (j > member && Collides(data.parts[member], group.workOffset,
                            data.parts[j], group.workOffset, data.parts[member].fitOffset - data.parts[j].fitOffset))
                        {
                            blocker = j; return false;
                        }
                // Action 1 moves along one leg, from the fitted start to the work offset. Other
                // actions follow the four-point lift route.
                var local = action.action == 1 ? new[] { group.workOffset + data.parts[member].fitOffset, group.workOffset } : LiftRoute(group);
                for (int route = 0; route < local.Length - 1; route++)
                {
                    // Each leg is swept from its later point back to its earlier one. This covers
                    // the same volume as the forward move.
                    var origin = local[route + 1];
                    var delta = local[route] - origin;
                    foreach (int other in done)
                    {
                        // Skips the action itself, its own members (they move together) and all
                        // other action parts. Every other installed part is tested where Offset
                        // places it now.
                        if (other == id || internalMembers.Contains(other) || data.parts[other].action != 0) continue;
                        if (Collides(data.parts[member], origin, data.parts[other], Offset(data, done, other), delta))
                        { blocker = other; return false; }
                    }
                    foreach (var other in data.fixedParts)
                        if (Collides(data.parts[member], origin, other, Vector3.zero, delta))
                        { blocker = -2; return false; }
                }
            }
            blocker = -1;
            return true;
        }

        /// <summary>
        /// Uses the first match for this slot whose yaw is within 3 degrees of the rotation. If
        /// none qualifies, it falls back to the first match for the slot at any angle, and then to
        /// zero.
        /// </summary>
        public static Vector3 MatchOffset(PavilionData data, int source, int slot, Quaternion rotation)
        {
            if (source >= 0 && slot >= 0)
                foreach (var match in data.parts[source].matches)
                    if (match.target == slot && Quaternion.Angle(rotation, Quaternion.Euler(0, match.angle, 0)) < 3)
                        return match.offset;
            return MatchOffset(data, source, slot);
        }
        public static Vector3 MatchOffset(PavilionData data, int source, int slot)
        {
            if (source >= 0 && slot >= 0)
                foreach (var match in data.parts[source].matches) if (match.target == slot) return match.offset;
            return Vector3.zero;
        }
        public static bool EavesTie(int id) { return id >= 37 && id <= 42; }
        public static bool WholePlacement(int id) { return TwoEndBeam(id) || EavesTie(id) || id == 73; }
        public static bool TwoEndBeam(int id) { return id >= 13 && id <= 15; }

        /// <summary>
        /// Groups ids 0..11 into the ring based at 0 and ids 17..28 into the ring based at 17; any
        /// other id returns -1. Within a ring, even offsets are counted as posts, and each odd
        /// offset k touches posts k-1 and k+1 modulo 12.
        /// </summary>
        public static int RingBase(int id)
        {
            if (id >= 0 && id < 12) return 0;
            return id >= 17 && id <= 28 ? 17 : -1;
        }
        /// <summary>
        /// Picks the installed neighbour a ring piece attaches to. An odd piece prefers post k-1,
        /// else post k+1; an even piece prefers piece k-1, else piece k+1, all modulo 12. Example,
        /// base 0: id 11 returns 10 if 10 is done, else 0.
        /// </summary>
        public static int FrameMate(HashSet<int> done, int id)
        {
            int b = RingBase(id), k = id - b;
            if (k % 2 == 1) return done.Contains(id - 1) ? id - 1 : b + (k + 1) % 12;
            return done.Contains(b + (k + 11) % 12) ? b + (k + 11) % 12 : b + (k + 1) % 12;
        }
        /// <summary>
        /// Lets a ring grow as one chain. With no posts yet, only the base id may start. An odd
        /// piece needs exactly one of its two posts, so a beam never closes a gap between two
        /// installed posts. An even piece needs one installed neighbour, or both once five posts
        /// stand. Example: with 0..9 done, 11 is ready because 0 is in and 10 is not; after 11, id
        /// 10 needs both 9 and 11.
        /// </summary>
        public static bool FrameReady(HashSet<int> done, int id)
        {
            int b = RingBase(id), k = id - b;
            if (b < 0 || done.Contains(id)) return false;
            if (b == 17) return UpperReady(done, id);
            int posts = 0; for (int i = b; i < b + 12; i += 2) if (done.Contains(i)) posts++;
            if (posts == 0) return id == b;
            if (k % 2 == 1) return done.Contains(id - 1) != done.Contains(b + (k + 1) % 12);
            bool previous = done.Contains(b + (k + 11) % 12), following = done.Contains(b + (k + 1) % 12);
            return posts == 5 ? previous && following : previous || following;
        }
        /// <summary>
        /// True only for an uninstalled even id of ring 0 when the other eleven ring-0 ids are
        /// installed. ClosingCorner turns this into that id or -1.
        /// </summary>
        public static bool LastPost(HashSet<int> done, int id)
        {
            int b = RingBase(id);
            if (b != 0 || (id - b) % 2 != 0) return false;
            int count = 0; for (int i = b; i < b + 12; i++) if (done.Contains(i)) count++;
            return count == 11 && !done.Contains(id);
        }
        public static int ClosingCorner(HashSet<int> done, int id) { return LastPost(done, id) ? id : -1; }
        /// <summary>
        /// Finds the installed beam on the far side of a missing post, for an odd ring-0 piece
        /// placed while ten ring ids are done. PathClear then tests that pair without sweep.
        /// Example: with all but 10 and 11 done, id 11 finds post 10 missing, so before = 9 and
        /// after = 11, and other must be 9.
        /// </summary>
        public static bool LastBeamCrossing(HashSet<int> done, int id, int other)
        {
            int b = RingBase(id);
            if (b != 0 || (id - b) % 2 == 0 || RingBase(other) != b) return false;
            int count = 0; for (int i = b; i < b + 12; i++) if (done.Contains(i)) count++;
            if (count != 10 || done.Contains(id)) return false;
            int left = id - 1, right = b + (id - b + 1) % 12;
            int missing = !done.Contains(left) ? left : !done.Contains(right) ? right : -1;
            if (missing < 0) return false;
            int before = b + (missing - b + 11) % 12, after = b + (missing - b + 1) % 12;
            return other == (id == before ? after : before) && done.Contains(other);
        }

        /// <summary>
        /// Translation leaves normals and edge directions unchanged, so those arrays are shared and
        /// only points and bounds are copied. A zero offset returns the same cell.
        /// </summary>
        private static PavilionCell Shift(PavilionCell c, Vector3 offset)
        {
            if (offset == Vector3.zero) return c;
            var p = new Vector3[c.points.Length];
            for (int i = 0; i < p.Length; i++) p[i] = c.points[i] + offset;
            return new PavilionCell { points = p, normals = c.normals, edges = c.edges, lo = c.lo + offset, hi = c.hi + offset };
        }
        /// <summary>
        /// Places a at oa and b at ob by shifting a's cells by oa - ob, so b is used as stored. It
        /// returns true as soon as any pair of cells hits while a sweeps by delta; parts without
        /// cells never collide.
        /// </summary>
        public static bool Collides(PavilionPart a, Vector3 oa, PavilionPart b, Vector3 ob, Vector3 delta)
        {
            var move = oa - ob;
            foreach (var ca in a.cells)
            {
                var shifted = Shift(ca, move);
                foreach (var cb in b.cells) if (Hit(shifted, cb, delta)) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds four waypoints from the work offset to the mount offset. If both share x and z
        /// within 0.001, the path is a straight line cut into thirds; otherwise it rises to
        /// liftHeight, crosses level, then descends.
        /// </summary>
        private static Vector3[] LiftRoute(PavilionAssemblyGroup g)
        {
            if (Mathf.Abs(g.workOffset.x - g.mountOffset.x) < 0.001f && Mathf.Abs(g.workOffset.z - g.mountOffset.z) < 0.001f)
                return new[] { g.workOffset, Vector3.Lerp(g.workOffset, g.mountOffset, 1f / 3f), Vector3.Lerp(g.workOffset, g.mountOffset, 2f / 3f), g.mountOffset };
            return new[] { g.workOffset, new Vector3(g.workOffset.x, g.liftHeight, g.workOffset.z),
                new Vector3(g.mountOffset.x, g.liftHeight, g.mountOffset.z), g.mountOffset };
        }
        /// <summary>
        /// Gives the offset a part backs away to before it slides in. Fixed id ranges are tested
        /// first, then the ring rules. Ids 29..34 use their stored approach scaled to length 0.3,
        /// and non-ring ids use it unscaled.
        /// </summary>
        public static Vector3 Approach(PavilionData data, HashSet<int> done, int id)
        {
            if (EavesTie(id)) return Vector3.up * 0.2f;
            if (TwoEndBeam(id)) return Vector3.up * 0.35f;
            if (id >= 29 && id <= 34) return data.parts[id].approach.normalized * 0.3f;
            int b = RingBase(id);
            if (b < 0) return data.parts[id].approach;
            if (b == 17) return UpperApproach(data, done, id);
            // An odd ring piece backs off 0.55 along the level line from its installed post toward
            // the post it has not yet met.
            if ((id - b) % 2 != 0)
            {
                int mate = FrameMate(done, id);
                int pair = mate == id - 1 ? (id + 1 - b) % 12 + b : id - 1;
                Vector3 outward = data.parts[pair].position - data.parts[mate].position;
                outward.y = 0;
                return outward.normalized * 0.55f;
            }
            if (b == 17 && id == 17) return Vector3.up * 0.3f;
            if (done.Count == 0) return Vector3.zero;
            // An even piece finds its installed neighbour piece, then anchors on the post two
            // steps beyond it on that side. It backs away from that post by 0.22 on the level.
            int installedPost = FrameMate(done, id);
            int anchor = installedPost == b + (id - b + 11) % 12 ? b + (id - b + 10) % 12 : b + (id - b + 2) % 12;
            var delta = data.parts[id].position - data.parts[anchor].position;
            delta.y = 0; return delta.normalized * 0.22f;
        }

        public static bool UpperPostInsertion(HashSet<int> done, int id)
        {
            return false;
        }

        /// <summary>
        /// Builds per-part offsets, indexed by part id, that open the ring so the closing post at
        /// id can drop in. step is that post's index 0..5. Sides step, step+2, step+3 and step+5
        /// spread by 0.14, and the other two by 0. Posts chain from post 0 at zero, each adding the
        /// unit direction to the next post times its side's spread. Example: id 4, base 0 gives
        /// step 2 and spreads sides 1, 2, 4 and 5.
        /// </summary>
        public static Vector3[] FinalPostOpening(PavilionData data, int id)
        {
            int b = RingBase(id);
            int step = (id - b) / 2;
            var o = new Vector3[data.parts.Length];
            var spread = new float[6];
            spread[(step + 5) % 6] = spread[step] = spread[(step + 2) % 6] = spread[(step + 3) % 6] = 0.14f;
            for (int i = 0; i < 5; i++)
                o[b + (i + 1) * 2] = o[b + i * 2] + (data.parts[b + (i + 1) * 2].position - data.parts[b + i * 2].position).normalized * spread[i];
            for (int i = 0; i < 6; i++)
            {
                var outward = (data.parts[b + (i + 1) % 6 * 2].position - data.parts[b + i * 2].position).normalized;
                // Odd pieces ride on their first post and shift toward the next. The shift is 0.14
                // on the closing post's own side, 0 on the side just before it, and half the side
                // spread elsewhere.
                float s = i == step ? 0.14f : (i + 1) % 6 == step ? 0f : spread[i] * 0.5f;
                o[b + i * 2 + 1] = o[b + i * 2] + outward * s;
            }
            // Re-centre the opening on the ring.
            var centre = Vector3.zero; for (int i = 0; i < 12; i += 2) centre += o[b + i] / 6;
            for (int i = 0; i < 12; i++) o[b + i] -= centre;
            return o;
        }
        /// <summary>
        /// Gives where member stands at progress t while target is inserted. Connectors use their
        /// own timeline. An ordinary target slides in from Approach linearly while others stay. For
        /// a closing post, ring members open 0.15 to 0.3, the target closes its approach 0.3 to
        /// 0.65, and all settle 0.65 to 0.85. Every breakpoint is one of FinalPostPath's samples,
        /// so each interval between samples is a straight move.
        /// </summary>
        public static Vector3 InsertionPosition(PavilionData data, HashSet<int> done, int target, int member, float progress)
        {
            var start = Position(data, done, member);
            float t = Mathf.Clamp01(progress);
            if (UpperConnector(target)) return UpperConnectionPosition(data, done, target, member, t);
            int closing = ClosingCorner(done, target);
            if (UpperPostInsertion(done, target) && RingBase(member) == 17)
            {
                float o = t < .2f ? t / .2f : 1 - Mathf.Clamp01((t - .75f) / .25f);
                return start + Vector3.up * .3f * (member == target ? (t < .75f ? 1 : o) : o)
                    + (member == target ? Approach(data, done, target) * (1 - Mathf.Clamp01((t - .2f) / .55f)) : Vector3.zero);
            }
            if (closing < 0) return start + (member == target ? Approach(data, done, target) * (1 - t) : Vector3.zero);
            // Parts outside the closing ring do not move during the opening.
            if (RingBase(member) != RingBase(target)) return start;
            var opening = FinalPostOpening(data, closing);
            var direction = data.parts[target].position;
            for (int i = RingBase(target); i < RingBase(target) + 12; i += 2) direction -= data.parts[i].position / 6f;
            direction.y = 0;
            // A closing post approaches 0.25 outward from the centre of the ring's six posts, and
            // an odd piece uses its Approach.
            direction = (target - RingBase(target)) % 2 == 1 ? Approach(data, done, target) : direction.normalized * .25f;
            float nearTenon = t < .3f ? Mathf.Clamp01((t - .15f) / .15f) : 1 - Mathf.Clamp01((t - .65f) / .2f);
            float upper = RingBase(target) == 17 ? .3f : 0;
            float lift = t < .15f ? t / .15f : 1 - Mathf.Clamp01((t - .85f) / .15f);
            // Example for the target at t = 0.5: the opening offset is still whole, and the
            // approach has 1 - 0.2/0.35, about 0.43, left.
            if (member == target) return start + opening[member] * (1 - Mathf.Clamp01((t - .65f) / .2f))
                + direction * (1 - Mathf.Clamp01((t - .3f) / .35f)) + Vector3.up * upper * (t < .85f ? 1 : lift);
            return start + opening[member] * nearTenon + Vector3.up * upper * lift;
        }
        /// <summary>
        /// Sweeps every installed member of the target's ring, the target included, across each
        /// interval between samples. It tests each against all other installed non-action parts at
        /// their own moving positions, and against fixed parts. Positions are taken relative to
        /// authored positions, so the relative motion is member travel minus other travel. Each
        /// pair inside the ring is tested once.
        /// </summary>
        public static bool FinalPostPath(PavilionData data, HashSet<int> done, int id, out int blocker)
        {
            float[] samples = UpperConnector(id) ? new[] { 0f, .2f, .4f, .6f, .8f, 1f }
                : UpperPostInsertion(done, id) ? new[] { 0f, .2f, .75f, 1f }
                : new[] { 0f, .15f, .3f, .65f, .85f, 1f };
            int b = RingBase(id);
            var next = new HashSet<int>(done); next.Add(id);
            bool avoidNearTenon = false;
            for (int sample = 0; sample < samples.Length - 1; sample++)
            {
                for (int member = b; member < b + 12; member++)
                {
                    if (!next.Contains(member) || (avoidNearTenon && samples[sample] < .3f && member == id)) continue;
                    var origin = InsertionPosition(data, done, id, member, samples[sample]) - data.parts[member].position;
                    var delta = InsertionPosition(data, done, id, member, samples[sample + 1]) - data.parts[member].position;
                    foreach (var other in next)
                    {
                        if ((avoidNearTenon && samples[sample] < .3f && other == id) || other == member || data.parts[other].action > 0) continue;
                        if (RingBase(other) == b && other < member) continue;
                        var otherOrigin = InsertionPosition(data, done, id, other, samples[sample]) - data.parts[other].position;
                        var otherDelta = InsertionPosition(data, done, id, other, samples[sample + 1]) - data.parts[other].position;
                        // The member is placed at its interval end and swept back by its reversed
                        // relative motion. This covers the same volume as the forward move.
                        if (Collides(data.parts[member], delta, data.parts[other], otherDelta, origin - delta - (otherOrigin - otherDelta)))
                        { blocker = other; return false; }
                    }
                    foreach (var other in data.fixedParts)
                        if (Collides(data.parts[member], delta, other, Vector3.zero, origin - delta))
                        { blocker = -2; return false; }
                }
            }
            blocker = -1;
            return true;
        }
        /// <summary>
        /// Replays the saved ring-0 ids. Any id that FrameReady allows, given those already
        /// replayed, is added, and this repeats until nothing changes. Ids left over cannot be
        /// reached by a legal order, so the save is rejected; the upper ring is then checked
        /// separately.
        /// </summary>
        private static bool FrameSaveValid(HashSet<int> installed)
        {
            foreach (int b in new[] { 0 })
            {
                var left = new HashSet<int>(); foreach (int id in installed) if (RingBase(id) == b) left.Add(id);
                var next = new HashSet<int>();
                bool changed = true;
                while (changed) { changed = false; foreach (int id in new List<int>(left)) if (FrameReady(next, id)) { next.Add(id); left.Remove(id); changed = true; } }
                if (left.Count > 0) return false;
            }
            return UpperSavedValid(installed);
        }
        public static bool ShapeMatches(PavilionData data, int source, int slot)
        {
            if (source < 0 || slot < 0) return false;
            foreach (var match in data.parts[source].matches) if (match.target == slot) return true;
            return false;
        }
        /// <summary>
        /// Part 73 in slot 73 accepts any yaw if it stays upright: its up axis must be within about
        /// 2.6 degrees of world up. Other parts need a match whose yaw is within 3 degrees.
        /// </summary>
        public static bool Fits(PavilionData data, int source, int slot, Quaternion rotation)
        {
            if (source < 0 || slot < 0) return false;
            if (source == 73 && slot == 73) return Vector3.Dot(rotation * Vector3.up, Vector3.up) > .999f;
            foreach (var match in data.parts[source].matches)
                if (match.target == slot && Quaternion.Angle(rotation, Quaternion.Euler(0, match.angle, 0)) < 3) return true;
            return false;
        }
        private static bool ValidPlacements(PavilionData data, PavilionSave save, HashSet<int> done)
        {
            // Equal counts, unique slots and installed slots together mean each installed slot has
            // exactly one placement. Rotations must be finite and unit length within 0.01, and
            // each must fit.
            if (save.placements == null || save.placements.Count != done.Count) return false;
            var sources = new HashSet<int>(); var slots = new HashSet<int>();
            foreach (var item in save.placements)
            {
                if (item == null || item.source < 0 || item.source >= data.parts.Length || item.slot < 0 || item.slot >= data.parts.Length || !done.Contains(item.slot) || !sources.Add(item.source) || !slots.Add(item.slot) ||
                    !Finite(new Vector3(item.rotation.x, item.rotation.y, item.rotation.z)) || float.IsNaN(item.rotation.w) || float.IsInfinity(item.rotation.w) || Mathf.Abs(Quaternion.Dot(item.rotation, item.rotation) - 1) > .01f || !Fits(data, item.source, item.slot, item.rotation))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Out-of-range batches get an empty tip. Both arrays stay empty until Load replaces them.
        /// </summary>
        public static string Tip(int batch) { return batch >= 0 && batch < tips.Length ? tips[batch] : ""; }
        public static string[] Batches = new string[0];
        private static string[] tips = new string[0];
        /// <summary>
        /// Throws if the resource is missing. Tip text is set at indices 2, 5 and 6 before
        /// ConfigureRoofModules removes rows 8..13, so those rows keep their place. The static
        /// arrays are assigned last because the roof step replaces data.batches and data.tips.
        /// </summary>
        public static PavilionData Load()
        {
            var asset = Resources.Load<TextAsset>("Pavilion/pavilion-v10");
            if (!asset) throw new System.Exception("缺少六角亭组件数据");
            var data = JsonUtility.FromJson<PavilionData>(asset.text);
            data.batches[2] = "上层木架 · 三边预拼与连接";
            data.tips[2] = "先拼三组短柱—小梁—短柱，每组左右均可起步；再装三根连接梁，自动抬起、靠拢、落座。";
            data.tips[5] = "六根檐口联系木通用；对准完整半透明位置，直接放到承托处。";
            data.tips[6] = "六根屋顶斜梁通用，任意选件、任意位置先装，无固定前后顺序。";
            ConfigureRoofModules(data);
            ConfigureCourtyardLayout(data);
            ConfigureLift(data);
            Batches = data.batches; tips = data.tips;
            return data;
        }
        /// <summary>
        /// The current batch is the lowest batch of any non-automatic part not yet installed. When
        /// all are in, it is Batches.Length, which is 0 before Load.
        /// </summary>
        public static int Batch(PavilionData data, HashSet<int> installed)
        {
            int b = Batches.Length;
            foreach (var part in data.parts) if (!part.automatic && !installed.Contains(part.id)) b = Mathf.Min(b, part.batch);
            return b;
        }
        /// <summary>
        /// A part is ready only when its id is valid, it is not installed, it is not automatic, it
        /// is in the current batch, and all its supports are installed. Ring parts must also pass
        /// FrameReady.
        /// </summary>
        public static bool Ready(PavilionData data, HashSet<int> installed, int id)
        {
            if (id < 0 || id >= data.parts.Length || installed.Contains(id) || data.parts[id].automatic ||
                data.parts[id].batch != Batch(data, installed)) return false;
            if (RingBase(id) >= 0)
            {
                foreach (int need in data.parts[id].supports) if (!installed.Contains(need)) return false;
                return FrameReady(installed, id);
            }
            foreach (int need in data.parts[id].supports) if (!installed.Contains(need)) return false;
            return true;
        }
        /// <summary>
        /// Checks a save against the loaded data. Version and hash must match. Installed ids must
        /// be in range and unique, must not come from a batch beyond the current one, and must
        /// include their supports. Ring orders must replay and placements must fit. Yard poses need
        /// unique ids, finite values and a squared rotation norm of 0.9 to 1.1, which is looser
        /// than the 0.01 used for placements.
        /// </summary>
        public static bool ValidSave(PavilionData data, PavilionSave save)
        {
            if (save == null || save.version != data.version || save.sourceSha256 != data.sourceSha256 || save.installed == null || save.yard == null) return false;
            var set = new HashSet<int>();
            foreach (int id in save.installed) if (id < 0 || id >= data.parts.Length || !set.Add(id)) return false;
            // The current batch is computed from the save's own set, so a save can hold only parts
            // up to the batch it has reached.
            int current = Batch(data, set);
            foreach (int id in set)
            {
                if (!data.parts[id].automatic && data.parts[id].batch > current) return false;
                foreach (int need in data.parts[id].supports) if (!set.Contains(need)) return false;
            }
            if (!FrameSaveValid(set)) return false;
            if (!ValidPlacements(data, save, set)) return false;
            var seenYard = new HashSet<int>();
            foreach (var pose in save.yard)
            {
                if (pose == null || pose.id < 0 || pose.id >= data.parts.Length || !seenYard.Add(pose.id) ||
                    !Finite(pose.position) || !Finite(new Vector3(pose.rotation.x, pose.rotation.y, pose.rotation.z)) || float.IsNaN(pose.rotation.w) || float.IsInfinity(pose.rotation.w) ||
                    Quaternion.Dot(pose.rotation, pose.rotation) < .9f || Quaternion.Dot(pose.rotation, pose.rotation) > 1.1f) return false;
            }
            return true;
        }
        private static bool Finite(Vector3 p) { return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z); }
        /// <summary>
        /// Converts only version-2 saves whose hash equals data.previousSha256. Ids must lie in
        /// 0..129 and appear once, or the whole save is refused. Ids 62 and up are dropped. The
        /// result must pass ValidSave, or null is returned.
        /// </summary>
        public static PavilionSave CarryFront(PavilionData data, PavilionSave old)
        {
            if (old == null || old.version != 2 || old.sourceSha256 != data.previousSha256 || old.installed == null) return null;
            var seen = new HashSet<int>(); var carried = new PavilionSave { version = data.version, sourceSha256 = data.sourceSha256 };
            foreach (int id in old.installed)
            {
                if (id < 0 || id >= 130 || !seen.Add(id)) return null;
                // A version-2 part always sat in its own slot, unturned.
                if (id < 62) { carried.installed.Add(id); carried.placements.Add(new PavilionPlacement { source = id, slot = id, rotation = Quaternion.identity }); }
            }
            return ValidSave(data, carried) ? carried : null;
        }
        /// <summary>
        /// Checks whether moving part id by delta is clear and reports the first blocker as in
        /// AssemblyPath. Action parts, closing posts and upper connectors go to their own path
        /// tests. Ring parts, whole placements and ids 29..34 ignore the given delta and use
        /// Approach.
        /// </summary>
        public static bool PathClear(PavilionData data, HashSet<int> installed, int id, Vector3 delta, out int blocker)
        {
            // A roof tile 61..66 first clears the path of part id - 6, with the same delta, while
            // that part is not yet installed.
            if (RoofTile(id) && !installed.Contains(id - 6) && !PathClear(data, installed, id - 6, delta, out blocker)) return false;
            if (data.parts[id].action > 0) return AssemblyPath(data, installed, id, out blocker);
            if (ClosingCorner(installed, id) >= 0 || UpperPostInsertion(installed, id) || UpperConnector(id))
                return FinalPostPath(data, installed, id, out blocker);
            if (RingBase(id) >= 0 || WholePlacement(id) || (id >= 29 && id <= 34)) delta = Approach(data, installed, id);
            var myOffset = Offset(data, installed, id);
            foreach (int other in installed)
            {
                if (other == id || data.parts[other].action != 0) continue;
                // A beam crossing a missing post is tested against the beam on the far side in
                // place, not swept.
                if (Collides(data.parts[id], myOffset, data.parts[other], Offset(data, installed, other), LastBeamCrossing(installed, id, other) ? Vector3.zero : delta))
                { blocker = other; return false; }
            }
            foreach (var other in data.fixedParts)
                if (Collides(data.parts[id], myOffset, other, Vector3.zero, delta))
                { blocker = -2; return false; }
            blocker = -1;
            return true;
        }
        // Closed-form swept separating-axis test for the installed convex
        // cells; no sampling or game collider.
        public static bool Hit(PavilionCell a, PavilionCell b, Vector3 delta)
        {
            var aLo = Vector3.Min(a.lo, a.lo + delta); var aHi = Vector3.Max(a.hi, a.hi + delta);
            if (aHi.x <= b.lo.x + .00015f || aHi.y <= b.lo.y + .00015f || aHi.z <= b.lo.z + .00015f ||
                b.hi.x <= aLo.x + .00015f || b.hi.y <= aLo.y + .00015f || b.hi.z <= aLo.z + .00015f) return false;
            double first = 0, last = 1;
            foreach (var axis in a.normals) if (!SweptOverlapOnAxis(a, b, delta, axis, ref first, ref last)) return false;
            foreach (var axis in b.normals) if (!SweptOverlapOnAxis(a, b, delta, axis, ref first, ref last)) return false;
            foreach (var ea in a.edges) foreach (var eb in b.edges)
            {
                var axis = Vector3.Cross(ea, eb);
                if (axis.sqrMagnitude <= .0000000001f) continue;
                axis.Normalize();
                if (!SweptOverlapOnAxis(a, b, delta, axis, ref first, ref last)) return false;
            }
            return true;
        }
        /// <summary>
        /// Projects both cells on the axis. While a moves by d per unit time, overlap beyond
        /// clearance lasts from t1 to t2 (in either order). Example: a spans 0..1, b spans 2..3, d
        /// = 2 gives about 0.5..1.5, which clipped to 1 overlaps; with d = 0.5 the window opens
        /// near 2.0, after 1, so it is separated.
        /// </summary>
        private static bool SweptOverlapOnAxis(PavilionCell a, PavilionCell b, Vector3 delta, Vector3 axis, ref double first, ref double last)
        {
            double a0 = double.PositiveInfinity, a1 = double.NegativeInfinity, b0 = double.PositiveInfinity, b1 = double.NegativeInfinity;
            foreach (var p in a.points) { double v = Dot(p, axis); a0 = System.Math.Min(a0, v); a1 = System.Math.Max(a1, v); }
            foreach (var p in b.points) { double v = Dot(p, axis); b0 = System.Math.Min(b0, v); b1 = System.Math.Max(b1, v); }
            const double clearance = .00015;
            var d = Dot(delta, axis);
            // A motion with almost no component on the axis leaves the window unchanged. It only
            // asks whether the two projections already overlap.
            if (System.Math.Abs(d) < .000000001) return a1 > b0 + clearance && b1 > a0 + clearance;
            double t1 = (b0 + clearance - a1) / d; double t2 = (b1 - clearance - a0) / d;
            first = System.Math.Max(first, System.Math.Min(t1, t2));
            last = System.Math.Min(last, System.Math.Max(t1, t2));
            return last > first + .00000001;
        }
        /// <summary>
        /// Computes in double precision so the small clearances stay reliable far from the origin.
        /// </summary>
        private static double Dot(Vector3 a, Vector3 b) { return a.x * (double)b.x + a.y * (double)b.y + a.z * (double)b.z; }

        public static bool RoofTile(int id) { return id >= 61 && id <= 66; }

        /// <summary>
        /// Removes batch rows 8..13 and their tips. Parts 55..60 become automatic, and every later
        /// part's batch drops by 6 to close the gap. Tiles 61..66 take a copy of the supports of
        /// the part six below, and their batch row and tip are overwritten. Load calls it once; a
        /// second call would remove six more rows and shift batches again.
        /// </summary>
        public static void ConfigureRoofModules(PavilionData data)
        {
            var rows = new List<string>(); var tips = new List<string>();
            for (int i = 0; i < data.batches.Length; i++) if (i < 8 || i > 13) { rows.Add(data.batches[i]); tips.Add(data.tips[i]); }
            for (int id = 55; id <= 60; id++) { data.parts[id].automatic = true; data.parts[id].batch = id - 47; }
            for (int id = 61; id < data.parts.Length; id++) data.parts[id].batch -= 6;
            for (int id = 61; id <= 66; id++)
            {
                data.parts[id].supports = (int[])data.parts[id - 6].supports.Clone();
                data.parts[id].name = "屋面模块（基层＋瓦片）" + (id - 60).ToString("00");
                rows[data.parts[id].batch] = data.parts[id].name;
                tips[data.parts[id].batch] = "木基层与瓦片作为一片屋面共同安装。";
            }
            data.batches = rows.ToArray(); data.tips = tips.ToArray();
        }

        /// <summary>
        /// Moves every part and fixed part, including its cell geometry, by (-10, 0, -11). Each
        /// group's work offset x and z is set to (10, 11), so a part held at its work offset stands
        /// at its x and z from the file. Groups not sharing the main lift get a mount offset equal
        /// to the work offset.
        /// </summary>
        private static void ConfigureCourtyardLayout(PavilionData data)
        {
            var delta = new Vector3(-10, 0, -11);
            foreach (var part in data.parts) TranslateSitePart(part, delta);
            foreach (var part in data.fixedParts) TranslateSitePart(part, delta);
            foreach (var group in data.groups)
            {
                group.workOffset = new Vector3(10, group.workOffset.y, 11);
                if (group.lift != data.groups[0].lift) group.mountOffset = group.workOffset;
            }
        }

        private static void TranslateSitePart(PavilionPart part, Vector3 delta)
        {
            part.position += delta;
            foreach (var cell in part.cells)
            {
                for (int i = 0; i < cell.points.Length; i++) cell.points[i] += delta;
                cell.lo += delta; cell.hi += delta;
            }
        }

        // ---- Upper level: three short portals and three long connecting beams ----
        public static bool UpperConnector(int id) { return id == 20 || id == 24 || id == 28; }
        /// <summary>
        /// Integer division puts ids 17..20 in side 0, 21..24 in side 1 and 25..28 in side 2.
        /// </summary>
        public static int UpperPair(int id) { return (id - 17) / 4; }
        public static bool UpperSidesComplete(HashSet<int> done)
        {
            foreach (int id in new[] { 17, 18, 19, 21, 22, 23, 25, 26, 27 }) if (!done.Contains(id)) return false;
            return true;
        }
        /// <summary>
        /// Accepts the saved upper ids if either of two orders replays them all. The first is the
        /// side-by-side rule of UpperReady. The second is the same chain rule FrameReady uses,
        /// applied to the ring based at 17.
        /// </summary>
        private static bool UpperSavedValid(HashSet<int> installed)
        {
            foreach (bool finalContinuity in new[] { false, true })
            {
                var left = new HashSet<int>(); foreach (int id in installed) if (RingBase(id) == 17) left.Add(id);
                var next = new HashSet<int>();
                bool changed = true;
                while (changed)
                {
                    changed = false;
                    foreach (int id in new List<int>(left))
                    {
                        bool ready = UpperReady(next, id);
                        if (finalContinuity)
                        {
                            int offset = id - 17, posts = 0; for (int i = 17; i <= 27; i += 2) if (next.Contains(i)) posts++;
                            bool previous = next.Contains(17 + (offset + 11) % 12), following = next.Contains(17 + (offset + 1) % 12);
                            ready = posts == 0 ? id == 17 : offset % 2 == 1 ? next.Contains(id - 1) != next.Contains(17 + (offset + 1) % 12)
                                : posts == 5 ? previous && following : previous || following;
                        }
                        if (!ready) continue;
                        next.Add(id); left.Remove(id); changed = true;
                    }
                }
                if (left.Count == 0) return true;
            }
            return false;
        }
        /// <summary>
        /// Connectors need all nine side ids. In each side, posts b and b+2 flank the middle piece
        /// b+1. The middle needs either post, and a post may go in while its partner is absent or
        /// once the middle is in. Example for side 0: 17 first, then 18, then 19; or 19, 18, 17.
        /// </summary>
        private static bool UpperReady(HashSet<int> done, int id)
        {
            if (done.Contains(id)) return false;
            if (UpperConnector(id)) return UpperSidesComplete(done);
            int b = 17 + 4 * UpperPair(id), other = b + 2, mate = b + 1;
            if (id == mate) return done.Contains(b) || done.Contains(other);
            int partner = id == b ? other : b;
            return !done.Contains(partner) || done.Contains(mate);
        }
        /// <summary>
        /// Connectors drop from 0.55 above. A middle piece slides 0.55 along the line from its
        /// installed post toward the pending one. A first post drops from 0.3 above, and a second
        /// post backs 0.22 away from its partner.
        /// </summary>
        private static Vector3 UpperApproach(PavilionData data, HashSet<int> done, int id)
        {
            if (UpperConnector(id)) return Vector3.up * .55f;
            int b = 17 + 4 * UpperPair(id), other = b + 2;
            if (id == b + 1)
            {
                int installedPost = done.Contains(b) ? b : other, pending = installedPost == b ? other : b;
                return (data.parts[pending].position - data.parts[installedPost].position).normalized * .55f;
            }
            int partner = id == b ? other : b;
            if (!done.Contains(partner)) return Vector3.up * .3f;
            return (data.parts[id].position - data.parts[partner].position).normalized * .22f;
        }
        private static Vector3 UpperSpread(PavilionData data, int member)
        {
            if (UpperConnector(member))
            {
                int side = (member - 18) / 4, other = (side + 1) % 3;
                return (UpperSideSpread(data, side) + UpperSideSpread(data, other)) * .5f;
            }
            return UpperSideSpread(data, UpperPair(member));
        }
        /// <summary>
        /// Gives a level vector of length 0.4 from the centre of the six upper posts (odd ids
        /// 17..27) toward the midpoint of the side's two posts. A connector uses the mean of its
        /// two sides.
        /// </summary>
        private static Vector3 UpperSideSpread(PavilionData data, int side)
        {
            var outward = (data.parts[17 + 4 * side].position + data.parts[19 + 4 * side].position) * .5f;
            for (int i = 17; i <= 27; i += 2) outward -= data.parts[i].position / 6;
            outward.y = 0;
            return outward.normalized * .4f;
        }
        /// <summary>
        /// Upper parts rise 0.3 over 0..0.2, spread outward over 0.2..0.4, close over 0.6..0.8 and
        /// settle over 0.8..1. The target connector also starts 0.55 higher and sheds that between
        /// 0.4 and 0.6. Example at t = 0.5: fully spread and 0.3 + 0.275 = 0.575 up.
        /// </summary>
        private static Vector3 UpperConnectionPosition(PavilionData data, HashSet<int> done, int target, int member, float t)
        {
            var start = Position(data, done, member);
            if (RingBase(member) != 17) return start;
            float clear = t < .2f ? t / .2f : 1 - Mathf.Clamp01((t - .8f) / .2f);
            float sideOpen = t < .4f ? Mathf.Clamp01((t - .2f) / .2f) : 1 - Mathf.Clamp01((t - .6f) / .2f);
            return start + (member == target
                ? UpperSpread(data, member) * sideOpen + Vector3.up * (.3f * (t < .8f ? 1 : clear) + .55f * (1 - Mathf.Clamp01((t - .4f) / .2f)))
                : Vector3.up * .3f * clear + UpperSpread(data, member) * sideOpen);
        }

        /// <summary>
        /// Copies the old save through a JSON round trip so the caller's object is not changed. The
        /// copy is accepted only if ValidSave finds version 9 equal to data.version and the hash
        /// matching.
        /// </summary>
        public static PavilionSave UpgradeV08(PavilionData data, PavilionSave old)
        {
            if (old == null || old.version != 8) return null;
            var migrated = JsonUtility.FromJson<PavilionSave>(JsonUtility.ToJson(old));
            migrated.version = 9;
            return ValidSave(data, migrated) ? migrated : null;
        }
    }
}
