/*
 * Turns the scene's house parts into an ordered construction sequence and checks its brick bond.
 * ConfigureConstruction groups parts into units whose first member is the root, assigns each a
 * Craft, and records build order as support lists through AddDependency. While it runs, a
 * temporary dependencyIndex keeps those additions free of duplicates. It also registers generated
 * parts such as mortar beds, ridge caps and plaster finishes through RegisterExtra, then draws the
 * target outline. SupportsReady, IsFinished and ReconcileSmall read those support lists and done
 * flags, and ValidateBond240 checks the brick geometry and that the lowest courses can be
 * completed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Brickwork
{
    public partial class VillaWorkshop : MonoBehaviour
    {
        /// <summary>
        /// Each check passes a condition and message to Require. The checks are part counts,
        /// per-brick dimensions, the mortar joint between the two leaves, column clearance, the
        /// ready-brick frame and whether the lowest courses can be built. Afterwards it takes a
        /// screenshot and resets the construction state.
        /// </summary>
        void ValidateBond240()
        {
            Require(parts.FindAll(p => p.go.name == "四角构造柱").Count == 8, "Missing four columns per floor");
            Require(parts.FindAll(p => p.go.name == "楼层圈梁").Count == 8, "Missing ring beams");
            foreach (Part p in masonry)
                if (p.brick)
                {
                    // Every brick course is 0.053 tall; any other height means the bricks have
                    // been sliced vertically.
                    Require(Mathf.Abs(p.size.y - 0.053f) < 0.0001f, "Brick course has a vertical sliver");
                    // For wall sides 0 and 1 the wall runs along x, so length is x and thickness
                    // is z; for sides 2 and 3 the two are swapped.
                    float perp = p.wallSide < 2 ? p.size.x : p.size.z, thick = p.wallSide < 2 ? p.size.z : p.size.x;
                    Require(perp >= 0.0524f, "Nonmodular thin brick");
                    // The course index counts up from the stage's base height: 0.24 for stage 0,
                    // otherwise 3.33.
                    int course = Mathf.RoundToInt((p.cell.min.y - (p.stage == 0 ? 0.24f : 3.33f)) / CourseHeight);
                    // Courses alternate by parity: even courses must be 0.115 thick and odd
                    // courses 0.24.
                    Require(Mathf.Abs(thick - (course % 2 == 0 ? 0.115f : 0.24f)) < 0.0001f, "Header/stretcher thickness wrong");
                    // Length plus a 0.01 joint must be a whole multiple of 0.0625. For example
                    // 0.24 gives 0.25 (4 modules), 0.115 gives 0.125 (2), and 0.0525 gives 0.0625
                    // (1).
                    Require(Mathf.Abs((perp + 0.01f) / 0.0625f - Mathf.Round((perp + 0.01f) / 0.0625f)) < 0.001f, "Brick cut off module");
                }
            // A second stage-0 side-0 brick with the same x and y must sit 0.125 away in z, which
            // is a 0.115 brick plus the 10 mm joint.
            Part first = masonry.Find(p => p.brick && p.stage == 0 && p.wallSide == 0);
            Part second = masonry.Find(p => p != first && p.brick && p.stage == 0 && p.wallSide == 0
                && Mathf.Abs(p.centre.x - first.centre.x) < 0.001f && Mathf.Abs(p.centre.y - first.centre.y) < 0.001f);
            Require(second != null && Mathf.Abs(Mathf.Abs(first.centre.z - second.centre.z) - 0.125f) < 0.0001f, "Missing 10 mm center mortar joint");
            // Bricks on the same stage may share an XZ footprint with a column only if their
            // vertical overlap is at most 0.001.
            foreach (Part column in parts.FindAll(p => p.go.name == "四角构造柱" || p.go.name == "构造柱马牙槎"))
                foreach (Part other in masonry)
                {
                    if (other.stage != column.stage || !other.brick) continue;
                    Bounds a = new Bounds(column.centre, column.size), b = new Bounds(other.centre, other.size);
                    Require(!IntersectsXZ(a, b) || Mathf.Min(a.max.y, b.max.y) - Mathf.Max(a.min.y, b.min.y) <= 0.001f, "Column overlaps masonry");
                }
            showGuides = true;
            // Turning on guides and refreshing the first brick must show its marker and hide its
            // renderer. This is the expected "ready" look.
            RefreshBrickOutline(first);
            RefreshCraftVisuals(first);
            Require(first.marker && first.marker.activeSelf && !first.renderer.enabled, "Ready brick is not a transparent frame");
            // Every stage-0 brick whose top is below 0.745 must complete successfully.
            foreach (Part p in masonry.FindAll(p => p.brick && p.stage == 0 && p.cell.max.y < 0.745f))
                Require(Complete(p.id), "First eight bonded courses cannot be built");
            // Camera framing for the screenshot, followed by a reset so the test leaves no built
            // state behind.
            focus = new Vector3(0, 0.6f, -2.3f); yaw = 20; pitch = 32; distance = 9;
            CaptureConstruction("villa-bond240.png");
            ResetConstructionTest();
        }

        /// <summary>
        /// Save file kept in Unity's persistent data folder.
        /// </summary>
        string LegacyPath => Path.Combine(Application.persistentDataPath, "villa-level2-v3.json");

        /// <summary>
        /// For a group root, completion means every member is done, and the root counts as one of
        /// its own members. An empty member list counts as finished. An ungrouped part uses its own
        /// flag.
        /// </summary>
        private bool IsFinished(Part p)
        {
            if (p.members != null)
            {
                foreach (Part member in p.members)
                    if (!member.done) return false;
                return true;
            }
            return p.done;
        }
        /// <summary>
        /// True when every support is done, including when the part has no supports.
        /// </summary>
        private bool SupportsReady(Part p)
        {
            foreach (Part q in p.supports) if (!q.done) return false;
            return true;
        }
        /// <summary>
        /// The id is taken before the Add, so it equals the part's index in parts. The part needs a
        /// Renderer, because its bounds seed workBounds. hitIds lets a hit GameObject be mapped
        /// back to its part.
        /// </summary>
        private void RegisterExtra(Part p)
        {
            p.id = parts.Count;
            parts.Add(p);
            p.renderer = p.go.GetComponent<Renderer>();
            p.centre = p.go.transform.position;
            p.size = p.go.transform.localScale;
            p.workBounds = p.renderer.bounds;
            hitIds[p.go] = p.id;
        }
        /// <summary>
        /// Adds q to p's supports at most once and ignores self-dependencies.
        /// </summary>
        private void AddDependency(Part p, Part q)
        {
            if (p == q) return;
            // Outside ConfigureConstruction the index is null, so duplicates are caught with a
            // linear Contains.
            if (dependencyIndex == null)
            {
                if (!p.supports.Contains(q)) p.supports.Add(q);
                return;
            }
            // The cached set is rebuilt whenever its size no longer matches supports. This happens
            // after code elsewhere clears or trims the list directly, so a stale set cannot block
            // a re-add.
            if (!dependencyIndex.TryGetValue(p, out HashSet<Part> set) || set.Count != p.supports.Count)
                dependencyIndex[p] = set = new HashSet<Part>(p.supports);
            if (set.Add(q)) p.supports.Add(q);
        }
        /// <summary>
        /// Depends on every member of root's group, or on root alone if it is ungrouped.
        /// </summary>
        private void AddGroupDependencies(Part p, Part root)
        {
            List<Part> members = root.members ?? new List<Part> { root };
            foreach (Part q in members) AddDependency(p, q);
        }
        /// <summary>
        /// Picks the wall a point faces by comparing |z| and |x| against the half-depth 2.4 and
        /// half-width 3.4. It returns 0 for -z, 1 for +z, 2 for -x and 3 for +x. For example (3.4,
        /// y, 1) gives 0.42 against 1.0, so the result is 3.
        /// </summary>
        private int Side(Vector3 point) => Mathf.Abs(point.z) / 2.4f > Mathf.Abs(point.x) / 3.4f ? (point.z < 0 ? 0 : 1) : (point.x < 0 ? 2 : 3);
        /// <summary>
        /// Chooses the roof face whose edge is nearest: 2.5-|z| is the distance to the front or
        /// back eave, and 3.5-|x| the distance to a side eave. Ties go to the z faces. For example
        /// (-3.375, 0, 0.125) gives 2.375 against 0.125, so the result is 2.
        /// </summary>
        private int RoofSide(Vector3 p) => 2.5f - Mathf.Abs(p.z) > 3.5f - Mathf.Abs(p.x) ? (p.x < 0 ? 2 : 3) : (p.z < 0 ? 0 : 1);
        /// <summary>
        /// members[0] becomes the root and must exist. The root gets the member list, the title and
        /// the union of all renderer bounds, and every other member's owner points to it. The craft
        /// is always set to Concrete, so callers building other kinds of groups overwrite it
        /// afterwards.
        /// </summary>
        private Part Group(List<Part> members, string title)
        {
            Part root = members[0];
            root.members = members;
            root.craft = Craft.Concrete;
            root.go.name = title;
            Bounds bounds = root.renderer.bounds;
            foreach (Part p in members)
            {
                bounds.Encapsulate(p.renderer.bounds);
                if (p != root) p.owner = root;
            }
            root.workBounds = bounds;
            return root;
        }
        private void ConfigureConstruction()
        {
            // The index exists only for the duration of this method and is cleared below, before
            // the later downpipe grouping.
            dependencyIndex = new Dictionary<Part, HashSet<Part>>();
            formWood = WorkshopArt.Formwork();
            lineMat = new Material(Resources.Load<Shader>("Guide"));
            lineMat.SetColor("_BaseColor", new Color(0.58f, 0.7f, 0.74f, 0.6f));
            foreach (Part p in parts)
            {
                p.workBounds = p.renderer.bounds;
                if (!p.brick) p.craft = Craft.Install;
            }
            // Each floor deck is inserted first so it becomes the root of its stage's beams and
            // columns. decks[0] and decks[1] are then used as the ground and upper floors in the
            // order they appear in parts.
            List<Part> decks = parts.FindAll(p => p.go.name.EndsWith("顶楼板"));
            foreach (Part deck in decks)
            {
                List<Part> members = parts.FindAll(q => q.stage == deck.stage && (q.go.name == "楼层圈梁" || q.go.name.StartsWith("构造柱") || q.go.name == "四角构造柱"));
                members.Insert(0, deck);
                Group(members, (deck.stage == 0 ? "一层" : "二层") + "圈梁、构造柱与楼板 · 现浇施工");
            }
            List<Part> gutters = parts.FindAll(p => (p.stage == 2 && p.go.name.StartsWith("天沟")) || p.go.name.StartsWith("现浇天沟"));
            List<Part> roofs = parts.FindAll(p => p.go.name == "混凝土坡屋面");
            Part gutterRoot = Group(gutters, "整体环形天沟 · 一体浇筑");
            // Gutters wait for the upper floor, and the roof waits for both that floor and every
            // gutter member.
            foreach (Part g in gutters) AddDependency(g, decks[1]);
            Part roofRoot = Group(roofs, "整体混凝土坡屋面 · 一体浇筑");
            foreach (Part p in roofs) { AddDependency(p, decks[1]); AddGroupDependencies(p, gutterRoot); }
            List<Part> rails = parts.FindAll(p => p.go.name == "干挂竖龙骨");
            List<Part> clips = parts.FindAll(p => p.go.name == "不锈钢挂件");
            List<Part> stone = parts.FindAll(p => p.go.name == "大理石干挂板");
            // Rails, clips and stone panels are paired by index, so clips and stone must have at
            // least as many entries as rails.
            for (int i = 0; i < rails.Count; i++)
            {
                Part rail = rails[i], clip = clips[i]; Part panel = stone[i];
                rail.craft = Craft.Rail;
                clip.craft = Craft.Clip;
                panel.craft = Craft.Stone;
                int side = Side(panel.centre); bool xAxis = side < 2;
                float along = xAxis ? panel.centre.x : panel.centre.z;
                // A rail depends on stage-0 courses on the same wall and the same face that lie
                // within 0.27 of the panel both along the wall and vertically.
                foreach (Part course in masonry)
                    if (course.stage == 0 && course.wallSide == side && Mathf.Sign(xAxis ? course.centre.z : course.centre.x) == Mathf.Sign(xAxis ? panel.centre.z : panel.centre.x)
                        && Mathf.Abs((xAxis ? course.centre.x : course.centre.z) - along) < 0.27f && Mathf.Abs(course.centre.y - panel.centre.y) < 0.27f) AddDependency(rail, course);
                AddDependency(clip, rail);
                AddDependency(panel, clip);
                // Despite its name, upper is the panel on the same wall and position whose centre
                // is 0.5 lower. Each panel therefore waits for the one beneath it, and stone is
                // hung from the bottom up.
                Part upper = stone.Find(q => q != panel && Side(q.centre) == side && Mathf.Abs((xAxis ? q.centre.x : q.centre.z) - along) < 0.01f && Mathf.Abs(q.centre.y - (panel.centre.y - 0.5f)) < 0.01f);
                if (upper != null) AddDependency(panel, upper);
                // The clip is moved 0.18 below the panel centre and 0.035 toward the building
                // centre. Its cached centre, size and bounds are then refreshed to match.
                clip.go.transform.position = panel.centre + Vector3.down * 0.18f + (side == 0 ? Vector3.forward : side == 1 ? Vector3.back : side == 2 ? Vector3.right : Vector3.left) * 0.035f;
                clip.go.transform.localScale = xAxis ? new Vector3(0.34f, 0.035f, 0.09f) : new Vector3(0.09f, 0.035f, 0.34f);
                clip.centre = clip.go.transform.position;
                clip.size = clip.go.transform.localScale;
                clip.workBounds = clip.renderer.bounds;
                // Two colliderless retaining caps sit 0.14 either side of the panel centre. They
                // stay hidden as clip work visuals until shown.
                for (int end = -1; end <= 1; end += 2)
                {
                    GameObject cap = WorkshopArt.Box("石板上部限位扣", panel.centre + Vector3.up * 0.18f + (xAxis ? Vector3.right : Vector3.forward) * end * 0.14f + (side == 0 ? Vector3.forward : side == 1 ? Vector3.back : side == 2 ? Vector3.right : Vector3.left) * 0.04f, new Vector3(0.045f, 0.045f, 0.045f), steel, transform);
                    Destroy(cap.GetComponent<Collider>()); clip.workVisuals.Add(cap); cap.SetActive(false);
                }
            }
            // Any other stage-6 part is also treated as stone and waits for the stone panels
            // within 1.5 of it.
            foreach (Part p in parts)
                if (p.stage == 6 && p.craft != Craft.Stone)
                {
                    p.craft = Craft.Stone;
                    foreach (Part s in stone) if (Vector3.Distance(p.centre, s.centre) < 1.5f) AddDependency(p, s);
                }
            // Ungrouped stage-1 parts that are neither brick nor lintel lose their existing
            // supports and wait only for the ground-floor deck group root.
            foreach (Part p in parts)
                if (p.stage == 1 && !p.brick && !p.lintel && p.members == null) { p.supports.Clear(); AddDependency(p, decks[0]); }
            List<Part> waterproofLayers = parts.FindAll(p => p.go.name == "屋面防水层");
            foreach (Part p in parts.FindAll(p => p.stage == 3))
            {
                p.craft = p.go.name.Contains("防水") ? Craft.Waterproof : Craft.Install;
                if (p.go.name == "屋面防水层") AddGroupDependencies(p, roofRoot); else AddGroupDependencies(p, gutterRoot);
            }
            // Each waterproof layer is cloned 0.026 higher as a mortar bed part that depends on
            // its layer.
            List<Part> beds = new List<Part>();
            foreach (Part t in waterproofLayers)
            {
                GameObject go = Instantiate(t.go, transform);
                go.name = "瓦下砂浆结合层";
                go.transform.position += Vector3.up * 0.026f;
                go.GetComponent<Renderer>().sharedMaterial = mortar;
                Part bed = new Part { go = go, material = mortar, stage = 3, craft = Craft.Bed };
                RegisterExtra(bed);
                AddDependency(bed, t);
                beds.Add(bed);
            }
            List<Part> tiles = parts.FindAll(p => p.go.name == "陶土瓦");
            // Tiles form a 28-column by 20-row grid in list order. Each one waits for its nearest
            // bed in XZ and for its downslope neighbour, so courses are laid from the eave upward.
            // For example i=29 gives column 1, row 1, at (-3.125, -2.125); that is face 0, so it
            // waits for tile 1.
            for (int i = 0; i < tiles.Count; i++)
            {
                Part tile = tiles[i];
                tile.craft = Craft.Tile;
                Vector3 centre = tile.workBounds.center;
                Part nearestBed = beds[0]; float best = float.MaxValue;
                foreach (Part bed in beds)
                {
                    float distanceSquared = (new Vector2(centre.x, centre.z) - new Vector2(bed.workBounds.center.x, bed.workBounds.center.z)).sqrMagnitude;
                    if (distanceSquared < best) { best = distanceSquared; nearestBed = bed; }
                }
                AddDependency(tile, nearestBed);
                int column = i % 28, row = i / 28;
                int roofSide = RoofSide(new Vector3(-3.375f + column * 0.25f, 0, -2.375f + row * 0.25f));
                int lowerNeighbor = roofSide switch { 0 => i - 28, 1 => i + 28, 2 => i - 1, _ => i + 1 };
                bool lowerExists = roofSide switch { 0 => row > 0, 1 => row < 19, 2 => column > 0, _ => column < 27 };
                if (lowerExists) AddDependency(tile, tiles[lowerNeighbor]);
            }
            // The group root is beds[0] itself. That is why supports are copied from an array
            // snapshot: adding to roofBed would otherwise modify the list being iterated.
            roofBed = Group(beds, "整体屋面砂浆结合层");
            roofBed.craft = Craft.Bed;
            foreach (Part bed in beds)
                foreach (Part b in bed.supports.ToArray()) AddDependency(roofBed, b);
            foreach (Part ridge in parts.FindAll(p => p.go.name == "正脊瓦" || p.go.name == "斜脊瓦"))
            {
                ridge.craft = Craft.Ridge;
                foreach (Part tile in tiles) AddDependency(ridge, tile);
            }
            foreach (Part ridge in parts.FindAll(p => p.craft == Craft.Ridge))
            {
                float length = ridge.size.z;
                // The ridge box is swapped for a tile mesh spanning its former z length plus
                // 0.035; scale and size are reset to one so the mesh dimensions are not scaled
                // again.
                Mesh mesh = RoofTileMesh.Create(0.28f, length + 0.035f, true);
                ridge.go.GetComponent<MeshFilter>().sharedMesh = mesh;
                ridge.go.transform.localScale = Vector3.one;
                ridge.size = Vector3.one;
                Destroy(ridge.go.GetComponent<BoxCollider>());
                ridge.go.AddComponent<MeshCollider>().sharedMesh = mesh;
                ridge.workBounds = ridge.renderer.bounds;
            }
            // Finish objects become stage-1 plaster parts that wait for all upper-floor masonry.
            // The list is cleared so they are not registered twice.
            foreach (GameObject go in upperFinish)
            {
                Part p = new Part { go = go, material = plaster, stage = 1, craft = Craft.Coat };
                go.AddComponent<BoxCollider>();
                RegisterExtra(p);
                foreach (Part course in masonry)
                    if (course.stage == 1) AddDependency(p, course);
            }
            upperFinish.Clear();
            List<Part> ridges = parts.FindAll(p => p.go.name == "正脊瓦"), valleys = parts.FindAll(p => p.go.name == "斜脊瓦");
            // End caps go on the first and last main ridge parts and on every tenth hip part,
            // starting from index 0.
            AddRidgeCap(ridges[0], -1, "正脊端部封口"); AddRidgeCap(ridges[ridges.Count - 1], 1, "正脊端部封口");
            for (int i = 0; i < valleys.Count; i += 10) AddRidgeCap(valleys[i], -1, "斜脊檐口封头");
            // Retired parts, including every waterproof-named part, are bypassed. Any part that
            // depended on one inherits its supports instead, and the retired part is then marked
            // done with no supports.
            List<Part> retired = parts.FindAll(p => p.retired || p.go.name.Contains("防水"));
            foreach (Part old in retired) old.retired = true;
            foreach (Part p in parts)
                if (!Omitted(p))
                    foreach (Part old in retired)
                        if (p.supports.Remove(old))
                            foreach (Part s in old.supports) AddDependency(p, s);
            foreach (Part old in retired) { old.supports.Clear(); old.done = true; }
            // The beds, including the group root, are retired and hidden. Anything that still
            // pointed at a bed now waits for the roof group instead.
            foreach (Part bed in beds) { bed.retired = true; bed.supports.Clear(); bed.done = true; bed.go.SetActive(false); }
            foreach (Part p in parts)
                if (!Omitted(p) && p.supports.RemoveAll(q => beds.Contains(q)) > 0) AddGroupDependencies(p, roofRoot);
            // On each wall, exactly two waist-band parts are merged into one Install group. The
            // group takes their outside supports and drops references to its own pieces.
            for (int side = 0; side < 4; side++)
            {
                List<Part> pair = parts.FindAll(p => p.go.name.StartsWith("层间腰线") && Side(p.workBounds.center) == side);
                if (pair.Count != 2) continue;
                Part root = Group(pair, "层间腰线 · 上下沿整体安装");
                root.craft = Craft.Install;
                waistBandTargets.Add(root);
                foreach (Part piece in pair)
                    foreach (Part s in piece.supports.ToArray()) if (!pair.Contains(s)) AddDependency(root, s);
                root.supports.RemoveAll(pair.Contains);
            }
            // From here on AddDependency uses the linear duplicate check.
            dependencyIndex = null;
            paintWithDependents = null;
            MergeUpperGutter();
            // On each z side, the two stage-3 rainwater parts are merged into one Install group,
            // using the same support-merging steps as the waist bands.
            foreach (int sign in new[] { -1, 1 })
            {
                List<Part> pipe = parts.FindAll(p => p.stage == 3 && p.go.name.Contains("雨水") && Mathf.Sign(p.workBounds.center.z) == sign);
                if (pipe.Count != 2) continue;
                Part root = Group(pipe, "雨水管（立管及入地段）");
                root.craft = Craft.Install;
                foreach (Part piece in pipe)
                    foreach (Part support in piece.supports.ToArray()) if (!pipe.Contains(support)) AddDependency(root, support);
                root.supports.RemoveAll(pipe.Contains);
            }
            BuildOutline();
        }
        /// <summary>
        /// Places a cap at one end of the ridge: the mesh's z half-extent in the ridge's local
        /// space, with sign -1 or 1 choosing the end. The cap is a new stage-4 ridge part that
        /// waits for that ridge.
        /// </summary>
        private void AddRidgeCap(Part ridge, int sign, string title)
        {
            Mesh source = ridge.go.GetComponent<MeshFilter>().sharedMesh;
            GameObject cap = new GameObject(title);
            cap.transform.SetParent(transform);
            cap.transform.position = ridge.go.transform.TransformPoint(new Vector3(0, 0, sign * source.bounds.extents.z));
            cap.transform.rotation = ridge.go.transform.rotation;
            Mesh mesh = RoofTileMesh.EndCap(0.28f, 0.018f);
            cap.AddComponent<MeshFilter>().sharedMesh = mesh;
            cap.AddComponent<MeshRenderer>().sharedMaterial = tile;
            cap.AddComponent<MeshCollider>().sharedMesh = mesh;
            Part p = new Part { go = cap, material = tile, stage = 4, craft = Craft.Ridge };
            RegisterExtra(p);
            AddDependency(p, ridge);
        }
        /// <summary>
        /// Omitted parts are forced to done, with step and mask reset, on every call, even a nested
        /// one.
        /// </summary>
        void ReconcileSmall()
        {
            foreach (Part p in parts)
                if (Omitted(p)) { p.done = true; p.step = 0; p.mask = 0; }
            // The flag stops a nested call from re-entering the loop below.
            if (propagating) return;
            propagating = true;
            // A small course's done flag follows SupportsReady in a single pass in masonry order,
            // and a bed is ensured only when it becomes done. A small support later in the list
            // can therefore lag until the next call.
            foreach (Part p in masonry)
            {
                if (!p.small) continue;
                bool ready = SupportsReady(p);
                if (p.done != ready)
                {
                    p.done = ready;
                    if (ready) EnsureBed(p);
                }
            }
            propagating = false;
        }
        void BuildOutline()
        {
            outlineRoot = new GameObject("房屋目标轮廓 G");
            outlineRoot.transform.SetParent(transform);
            // Rectangles trace the 7 by 5 footprint at heights 0.24, 3.24 and 6.24.
            float[] floors = { 0.24f, 3.24f, 6.24f };
            foreach (float y in floors)
                Outline(new[] { new Vector3(-3.50f, y, -2.50f), new Vector3(3.50f, y, -2.50f), new Vector3(3.50f, y, 2.50f), new Vector3(-3.50f, y, 2.50f), new Vector3(-3.50f, y, -2.50f) });
            // The four hip lines run from each wall corner up to the eave at 6.67, then to a ridge
            // end at (±1, 8.12, 0); the last outline joins the two ridge ends.
            foreach (int sx in new[] { -1, 1 })
                foreach (int sz in new[] { -1, 1 })
                    Outline(new[] { new Vector3(sx * 3.50f, 0.24f, sz * 2.50f), new Vector3(sx * 3.50f, 6.67f, sz * 2.50f), new Vector3(sx, 8.12f, 0f) });
            Outline(new[] { new Vector3(-1, 8.12f, 0), new Vector3(1, 8.12f, 0) });
            // Openings on the two z-facing walls of both floors are drawn at ±2.51, 0.01 beyond
            // the wall face at ±2.50.
            for (int floor = 0; floor < 2; floor++)
                for (int side = 0; side < 2; side++)
                    foreach (Rect m in OpeningsFor(side, floor))
                    {
                        float zPlane = side == 0 ? -2.51f : 2.51f;
                        Outline(new[] { new Vector3(m.xMin, m.yMin, zPlane), new Vector3(m.xMax, m.yMin, zPlane), new Vector3(m.xMax, m.yMax, zPlane), new Vector3(m.xMin, m.yMax, zPlane), new Vector3(m.xMin, m.yMin, zPlane) });
                    }
        }
        /// <summary>
        /// Each polyline becomes a shadowless LineRenderer under outlineRoot, so BuildOutline must
        /// create that root first.
        /// </summary>
        void Outline(Vector3[] points)
        {
            LineRenderer l = new GameObject("目标线").AddComponent<LineRenderer>();
            l.transform.SetParent(outlineRoot.transform);
            l.sharedMaterial = lineMat; l.positionCount = points.Length; l.SetPositions(points); l.startWidth = l.endWidth = 0.012f;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        /// <summary>
        /// Matches group roots or ungrouped concrete parts on stages 0 and 1. Grouped members keep
        /// their own craft and have an owner, so they never match.
        /// </summary>
        private bool IsFloorSlab(Part p) => p.owner == null && p.craft == Craft.Concrete && p.stage < 2;
        private bool SkipLevelling(Part p) => p.owner == null && p.craft == Craft.Concrete;
        /// <summary>
        /// Final step index by craft: concrete 7, stone 4, plaster and mortar bed 1, and everything
        /// else 2.
        /// </summary>
        private int LastStep(Part p) => p.craft == Craft.Concrete ? 7 : p.craft == Craft.Stone ? 4 : p.craft == Craft.Coat || p.craft == Craft.Bed ? 1 : 2;
    }
}
