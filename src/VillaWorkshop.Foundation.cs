/*
 * Sets up the villa's foundation stage and first-floor formwork. It restores a saved manual floor
 * formwork plan and shows or hides the automatic ring-beam forms as masonry is completed. It
 * builds the excavated pit, the stepped brick footing, the ground beam, the starter rods and 22
 * backfill soil zones. Mouse picking places soil, and holding the button over a zone compacts it.
 * A static helper bakes a finished first storey into combined per-side wall meshes, and two
 * further helpers give roof slope heights and clip tile polygons. The backfill Part's step and
 * mask bits, hoveredSoil and the compaction fields are state shared between the pointer,
 * compaction and refresh methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Brickwork
{
    public partial class VillaWorkshop : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the manual first-floor formwork from its save file, or defers to
        /// SyncManualMaterials when live materials are in use.
        /// </summary>
        void RestoreFloorFormwork()
        {
            if (LiveMaterials)
            {
                SyncManualMaterials();
                return;
            }
            // Clears the previous plan and view first, so a missing, invalid or unreadable file
            // leaves no stale formwork on screen.
            manualFloor = null;
            manualFloorReady = false;
            if (manualFloorView)
            {
                // Destroy takes effect only at the end of the frame, so the object is deactivated
                // first to hide it at once.
                manualFloorView.gameObject.SetActive(false);
                Destroy(manualFloorView.gameObject);
                manualFloorView = null;
            }
            // The key must be a 32-digit hex GUID with no hyphens ("N" format); any other key
            // skips loading entirely.
            if (!Guid.TryParseExact(floorFormworkKey, "N", out _)) return;
            string path = FormworkWorkshop.BridgeSavePath(floorFormworkKey);
            if (!File.Exists(path)) return;
            // The static site flag is switched on only while this plan is loaded and checked, and
            // the finally block restores it even when parsing or validation throws.
            bool previousSite = FormworkPlan.UseVillaSite;
            FormworkPlan.UseVillaSite = true;
            try
            {
                FormworkPlan.State state = JsonUtility.FromJson<FormworkPlan.State>(File.ReadAllText(path));
                // A plan that fails validation goes to the catch block and is never assigned or
                // drawn.
                if (!FormworkPlan.Valid(state)) throw new Exception("支模材料或支承校验失败");
                manualFloor = state;
                // Coverage must reach at least 0.9999 rather than exactly 1, which allows for
                // float rounding when gaps are summed.
                manualFloorReady = FormworkPlan.CoverageIncludingGaps(state) > 0.9999f;
                manualFloorView = FormworkWorkshop.DrawPlacedAssembly(state, transform);
                Part slab = FirstFloorConcrete;
                if (slab != null && !IsFinished(slab) && SupportsReady(slab) && slab.step <= 2)
                {
                    // With an incomplete plan, a slab at step 1 or 2 drops back to step 0. With a
                    // complete plan, a slab at step 0 or 1 moves to step 2. Either change clears
                    // its mask. A complete plan at step 2 is left unchanged.
                    if (!manualFloorReady) { slab.step = 0; slab.mask = 0; }
                    else if (slab.step < 2) { slab.step = 2; slab.mask = 0; }
                    notice = manualFloorReady ? "一层楼板支模完成，圈梁模板已就位，可以继续绑扎钢筋与浇筑。" : "一层楼板支模尚未铺齐，继续搭设后再绑筋浇筑。";
                }
            }
            catch (Exception ex)
            {
                // The exception message is appended to the player notice, and the file on disk is
                // left untouched.
                notice = "支模进度读取失败，原文件保留：" + ex.Message;
            }
            finally { FormworkPlan.UseVillaSite = previousSite; }
        }
        /// <summary>
        /// Updates which ring-beam forms, manual floor forms and slab craft pieces are visible,
        /// based on masonry progress, preview mode and the current view layer.
        /// </summary>
        void RefreshFloorFormwork()
        {
            Part floor = FirstFloorConcrete;
            if (floor == null) return;
            // The first storey counts as ready only when every stage-0 masonry part that is not
            // omitted is done.
            bool masonryReady = true;
            foreach (Part part in masonry)
                if (part.stage == 0 && !Omitted(part) && !part.done) { masonryReady = false; break; }
            // The lower ring forms are built only once, the first time the masonry is ready, and
            // after that they are only toggled.
            if (masonryReady && !automaticRing)
                automaticRing = VillaRingForms.Build(transform, formWood, WorkshopArt.Wood(), null);
            // Forms appear only in the normal build view (layer 0, no preview) and only until the
            // first floor slab is finished.
            bool showRing = masonryReady && !IsFinished(floor) && !preview && viewLayer == 0;
            if (automaticRing) automaticRing.gameObject.SetActive(showRing);
            if (manualFloorView) manualFloorView.gameObject.SetActive(showRing);
            if (LiveMaterials)
            {
                // Upper masonry can be ready only after the first floor slab is finished, and then
                // only if every stage-1 part is also done.
                bool upperMasonryReady = IsFinished(floor);
                foreach (Part part in masonry)
                    if (part.stage == 1 && !Omitted(part) && !part.done) { upperMasonryReady = false; break; }
                if (upperMasonryReady && !automaticUpperRing)
                    automaticUpperRing = VillaUpperForms.Build(transform, formWood, WorkshopArt.Wood(), steel);
                if (automaticUpperRing)
                    automaticUpperRing.gameObject.SetActive(upperMasonryReady && !IsFinished(upperGutter) && !preview && viewLayer == 0);
                materialWorkshop.ShowVillaFloor(
                    !IsFinished(CurrentFloorConcrete) && !preview && viewLayer == 0);
                // The gutter's own craft forms and props are always hidden in live mode, because
                // the upper ring forms are shown in their place.
                if (craftArt.TryGetValue(upperGutter, out CraftArt gutterArt))
                {
                    foreach (GameObject form in gutterArt.forms) form.SetActive(false);
                    foreach (GameObject prop in gutterArt.props) prop.SetActive(false);
                }
            }
            if (automaticRing && craftArt.ContainsKey(floor))
            {
                // With a manual plan every slab form and prop is hidden. Otherwise only forms
                // whose names contain the listed substrings are hidden, because the automatic ring
                // already stands in for them.
                bool manual = UsesManualFloor(floor);
                foreach (GameObject form in craftArt[floor].forms)
                    if (manual || form.name.Contains("侧模板") || form.name.Contains("侧模") || form.name.Contains("吊模"))
                        form.SetActive(false);
                if (manual) foreach (GameObject prop in craftArt[floor].props) prop.SetActive(false);
            }
        }
        /// <summary>
        /// Builds a temporary, disabled workshop, lets it generate the first-storey masonry and the
        /// foundation, then bakes the stage-0 walls into one combined mesh per material for each of
        /// the four sides under parent. It adds each side root to sides and destroys the temporary
        /// parts.
        /// </summary>
        public static void CompletedFirstStorey(Transform parent, List<Transform> sides)
        {
            GameObject host = new GameObject("第二关真实一层现场");
            host.transform.SetParent(parent);
            VillaWorkshop workshop = host.AddComponent<VillaWorkshop>();
            // Disabling the component stops its per-frame MonoBehaviour callbacks while it is used
            // only as a mesh generator.
            workshop.enabled = false;
            workshop.concrete = WorkshopArt.Lit("Villa concrete", new Color(0.53f, 0.54f, 0.52f), 0.85f);
            workshop.plaster = WorkshopArt.Lit("Warm ivory plaster", new Color(0.88f, 0.86f, 0.76f), 0.85f);
            workshop.steel = WorkshopArt.Lit("Villa steel", new Color(0.32f, 0.36f, 0.38f), 0.85f);
            workshop.InitMasonry();
            workshop.BuildMasonry();
            workshop.FinishMasonrySetup();
            foreach (Part part in workshop.parts) { part.renderer = part.go.GetComponent<Renderer>(); part.workBounds = part.renderer.bounds; }
            // Collects the stage-0 concrete pieces (neither brick nor lintel) and moves the named
            // slab to the front before grouping them.
            List<Part> down = workshop.parts.FindAll(p => p.stage == 0 && !p.brick && !p.lintel);
            Part slab = down.Find(p => p.go.name == "一层顶楼板");
            down.Remove(slab); down.Insert(0, slab);
            workshop.Group(down, "一层圈梁构造柱楼板");
            workshop.BuildFoundation();
            // The backfill is marked done before the refresh, so the soil zones appear filled at
            // grade.
            workshop.backfill.done = true; workshop.RefreshFoundation();
            foreach (GameObject soil in workshop.soilZones) soil.AddComponent<BoxCollider>();
            for (int side = 0; side < 4; side++)
            {
                Transform root = new GameObject("第二关一层砖墙与过梁 " + side).transform;
                root.SetParent(parent); sides.Add(root);
                // Each material gets its own combined mesh, because a single MeshRenderer here
                // draws one shared material.
                var groups = new Dictionary<Material, List<CombineInstance>>();
                foreach (Part part in workshop.masonry)
                {
                    // Only live first-storey parts on the current side are baked; retired parts
                    // and other sides are skipped.
                    if (part.stage != 0 || part.retired || part.wallSide != side) continue;
                    workshop.EnsureBed(part);
                    foreach (GameObject item in new[] { part.go, part.bed })
                    {
                        if (!item) continue;
                        Material material = item.GetComponent<Renderer>().sharedMaterial;
                        if (!groups.ContainsKey(material)) groups[material] = new List<CombineInstance>();
                        // Vertices are baked in world space. The new root and wall objects start
                        // at the world origin and keep that pose when parented, so the combined
                        // walls stay in place.
                        groups[material].Add(new CombineInstance {
                            mesh = item.GetComponent<MeshFilter>().sharedMesh,
                            transform = item.transform.localToWorldMatrix
                        });
                    }
                }
                foreach (var entry in groups)
                {
                    // 32-bit indices let a side's merged brickwork exceed the 65,535-vertex limit
                    // of 16-bit index buffers.
                    Mesh mesh = new Mesh { name = "Level 2 original bonded masonry", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                    mesh.CombineMeshes(entry.Value.ToArray());
                    GameObject wall = new GameObject("一层原始砖与灰缝");
                    wall.transform.SetParent(root);
                    wall.AddComponent<MeshFilter>().sharedMesh = mesh;
                    wall.AddComponent<MeshRenderer>().sharedMaterial = entry.Key;
                    wall.AddComponent<MeshCollider>().sharedMesh = mesh;
                    wall.AddComponent<FormworkOwnedMesh>().mesh = mesh;
                }
            }
            // Every generated part and its bed are destroyed once they are baked, leaving only the
            // combined walls.
            foreach (Part part in workshop.parts)
            {
                part.go.SetActive(false); Destroy(part.go);
                if (part.bed) Destroy(part.bed);
            }
            foreach (GameObject item in workshop.upperFinish) Destroy(item);
            Destroy(workshop.wetBed); Destroy(workshop.sound); Destroy(workshop);
        }
        /// <summary>
        /// Clearing the release latch here is what lets a new press start compacting again.
        /// </summary>
        void ResetCompaction()
        {
            compactZone = -1;
            compactProgress = 0;
            compactNeedsRelease = false;
        }
        /// <summary>
        /// Hold-to-compact. Progress builds only while the button stays held on the same valid zone
        /// during backfill step 1, and a completed zone needs a release before the next one can
        /// start.
        /// </summary>
        void CompactSoil(int zone, bool held, float seconds)
        {
            if (!held)
            {
                ResetCompaction();
                return;
            }
            // After a zone finishes, further held frames do nothing until a release calls
            // ResetCompaction.
            if (compactNeedsRelease) return;
            // Pointing off the soil, or being outside backfill step 1, drops progress but keeps
            // the release latch.
            if (zone < 0 || activeCraft != backfill || backfill.step != 1)
            {
                compactZone = -1;
                compactProgress = 0;
                return;
            }
            // Moving onto a different zone restarts its progress from zero.
            if (compactZone != zone)
            {
                compactZone = zone;
                compactProgress = 0;
            }
            // The time held is scaled by SoilCompactSeconds. For example, if it were 2, a 0.5 s
            // frame would add 0.25, so four such frames would complete the zone.
            compactProgress = Mathf.Clamp01(compactProgress + seconds / SoilCompactSeconds);
            if (compactProgress < 1) return;
            ApplyCraftPoint(zone);
            compactZone = -1;
            compactProgress = 0;
            compactNeedsRelease = true;
        }
        /// <summary>
        /// Digs the foundation pit into the countryside ground and builds the pre-laid footing,
        /// ground beam and starter rods. It then creates the backfill Part, its dependencies and
        /// the 22 soil zones.
        /// </summary>
        void BuildFoundation()
        {
            GameObject ground = GameObject.Find("Countryside ground");
            // MeshFilter.mesh returns an instance owned by this renderer, so the edits below do
            // not change the shared mesh asset.
            Mesh mesh = ground.GetComponent<MeshFilter>().mesh;
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            List<int> kept = new List<int>();
            // Vertices inside a 12 by 10 area are dropped to FoundationGrade, so the ground meets
            // the pit edge without a step.
            for (int i = 0; i < vertices.Length; i++)
                if (Mathf.Abs(vertices[i].x) <= 6 && Mathf.Abs(vertices[i].z) <= 5) vertices[i].y = FoundationGrade;
            for (int i = 0; i < triangles.Length; i += 3)
            {
                Vector3 centre = (vertices[triangles[i]] + vertices[triangles[i + 1]] + vertices[triangles[i + 2]]) / 3;
                // Triangles whose centroid lies inside the 10 by 8 pit opening are removed, which
                // cuts the hole.
                if (Mathf.Abs(centre.x) < 5 && Mathf.Abs(centre.z) < 4) continue;
                kept.Add(triangles[i]); kept.Add(triangles[i + 1]); kept.Add(triangles[i + 2]);
            }
            mesh.vertices = vertices; mesh.triangles = kept.ToArray(); mesh.RecalculateNormals();
            // The old collider is swapped for a MeshCollider on the edited mesh, so clicks and
            // physics fall into the pit.
            Destroy(ground.GetComponent<Collider>());
            ground.AddComponent<MeshCollider>().sharedMesh = mesh;
            foreach (Transform found in FindObjectsOfType<Transform>())
                if (found.name == "Foundation strip" || found.name == "Yard gravel") found.gameObject.SetActive(false);
            foreach (MeshFilter filter in FindObjectsOfType<MeshFilter>())
                if (filter.name == "Grass patches")
                {
                    Mesh grass = filter.mesh;
                    Vector3[] points = grass.vertices;
                    int[] indices = grass.triangles;
                    List<int> remaining = new List<int>();
                    for (int i = 0; i < indices.Length; i += 3)
                    {
                        Vector3 centre = (points[indices[i]] + points[indices[i + 1]] + points[indices[i + 2]]) / 3;
                        // The grass hole is 0.1 larger on each side than the ground hole, so no
                        // grass hangs over the pit walls.
                        if (Mathf.Abs(centre.x) < 5.1f && Mathf.Abs(centre.z) < 4.1f) continue;
                        remaining.Add(indices[i]); remaining.Add(indices[i + 1]); remaining.Add(indices[i + 2]);
                    }
                    grass.triangles = remaining.ToArray();
                }

            Material earth = WorkshopArt.Lit("Foundation excavation soil", new Color(0.43f, 0.32f, 0.21f), 0.85f);
            // The pit floor and four earth walls line the 10 by 8 opening, from the pit bottom up
            // to grade.
            ArtBox("基坑底土", new Vector3(0, -0.64f, 0), new Vector3(10, 0.12f, 8), earth, transform);
            foreach (int side in new[] { -1, 1 })
            {
                ArtBox("基坑土壁", new Vector3(side * 5, -0.32f, 0), new Vector3(0.02f, 0.52f, 8), earth, transform);
                ArtBox("基坑土壁", new Vector3(0, -0.32f, side * 4), new Vector3(10, 0.52f, 0.02f), earth, transform);
            }
            // The concrete bedding is 0.6 wide and 0.12 thick, placed on the wall-line rectangle
            // at the pit bottom.
            FoundationRing("混凝土垫层 · 120mm", 0.6f, PitBottom, 0.12f, concrete);
            for (int row = 0; row < 8; row++)
            {
                // The footing steps in: rows 0–1 are 0.48 wide, rows 2–3 are 0.36 wide and rows
                // 4–7 are 0.24 wide, with one row every 0.05.
                float rowWidth = row < 2 ? 0.48f : row < 4 ? 0.36f : 0.24f;
                float rowBottom = -0.46f + row * 0.05f;
                FoundationRing("基础灰缝", rowWidth - 0.014f, rowBottom, 0.044f, mortar);
                List<CombineInstance> bricks = new List<CombineInstance>();
                GameObject template = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Mesh single = template.GetComponent<MeshFilter>().sharedMesh;
                for (int side = 0; side < 4; side++)
                {
                    bool endWall = side < 2;
                    // Which walls run through the corners alternates by row. End walls (sides 0
                    // and 1) run through on even rows and the long walls on odd rows, giving a
                    // bonded corner.
                    bool runsX = endWall == (row % 2 == 0);
                    // Row 0, side 0: the length is 6.76 + 0.48 = 7.24, which gives 4 courses and
                    // ceil(7.24/0.24) = 31 bricks at a pitch of about 0.2335. Row 0, side 2: the
                    // length is 4.76 − 0.48 = 4.28, giving 18 bricks.
                    float length = (endWall ? 6.76f : 4.76f) + (runsX ? rowWidth : -rowWidth);
                    int courses = Mathf.RoundToInt(rowWidth / 0.12f);
                    int count = Mathf.CeilToInt(length / 0.24f);
                    float pitch = length / count;
                    for (int course = 0; course < courses; course++)
                        for (int brick = 0; brick < count; brick++)
                        {
                            float along = -length / 2 + (brick + 0.5f) * pitch;
                            // Courses are centred on the wall line. Row 0, course 0 on an end wall
                            // sits at 2.38 + 0.06 − 0.24 = 2.20.
                            float across = (endWall ? 2.38f : 3.38f) + (course + 0.5f) * 0.12f - rowWidth / 2;
                            Vector3 position = endWall
                                ? new Vector3(along, rowBottom + 0.025f, (side == 0 ? -1 : 1) * across)
                                : new Vector3((side == 2 ? -1 : 1) * across, rowBottom + 0.025f, along);
                            // Each brick is 0.006 shorter than its pitch, 0.114 thick and 0.044
                            // tall, which leaves mortar gaps against the 0.12 course spacing and
                            // the 0.05 row spacing.
                            Vector3 scale = endWall ? new Vector3(pitch - 0.006f, 0.044f, 0.114f) : new Vector3(0.114f, 0.044f, pitch - 0.006f);
                            bricks.Add(new CombineInstance { mesh = single, transform = Matrix4x4.TRS(position, Quaternion.identity, scale) });
                        }
                }
                Destroy(template);
                GameObject level = new GameObject("预建砖基础 · 第" + (row + 1) + "皮");
                level.transform.SetParent(transform);
                Mesh composite = new Mesh();
                composite.CombineMeshes(bricks.ToArray());
                level.AddComponent<MeshFilter>().sharedMesh = composite;
                // brickMaterials must hold at least six entries, because the rows cycle through
                // them.
                level.AddComponent<MeshRenderer>().sharedMaterial = brickMaterials[row % 6];
            }
            // The ground beam is 0.24 wide and 0.30 tall and sits on the wall lines at
            // FoundationGrade.
            FoundationRing("预建连续地梁 · 300mm", 0.24f, FoundationGrade, 0.30f, concrete);
            // There are 2 × 2 corners with 2 × 2 offsets each, giving 16 rods. Each rod stands
            // 0.08 off the corner in x and z and rises from 0.24 to 0.74.
            foreach (int x in new[] { -1, 1 })
                foreach (int z in new[] { -1, 1 })
                    foreach (int ox in new[] { -1, 1 })
                        foreach (int oz in new[] { -1, 1 })
                            foundationRods.Add(ArtBeam("地基构造柱预留筋 · 500mm", new Vector3(x * 3.38f + ox * 0.08f, 0.24f, z * 2.38f + oz * 0.08f), new Vector3(x * 3.38f + ox * 0.08f, 0.74f, z * 2.38f + oz * 0.08f), 0.01f, steel, transform));

            GameObject fill = WorkshopArt.Box("基础回填与夯实", new Vector3(0, FoundationGrade, 0), new Vector3(10, 0.01f, 8), earth, transform);
            // The backfill Part is only a thin placeholder box whose renderer RefreshFoundation
            // hides. The soil zones carry the visible fill.
            backfill = new Part { go = fill, material = earth, stage = 0, craft = Craft.Backfill }; RegisterExtra(backfill);
            Destroy(fill.GetComponent<Collider>());
            // The backfill is linked through AddDependency with each remaining stage-0 masonry
            // part, and each member of the foundation concrete group is linked with the backfill.
            foreach (Part above in masonry) if (above.stage == 0 && !Omitted(above)) AddDependency(backfill, above);
            foreach (Part slab in parts.Find(p => p.stage == 0 && p.craft == Craft.Concrete && p.owner == null).members) AddDependency(slab, backfill);

            Material soil = RoadSoilMaterial(ground.GetComponent<Renderer>().sharedMaterial);
            soilMaterial = soil;
            soilSolidHover = new Material(soil) { name = "待夯实土块高亮" };
            soilSolidHover.SetColor("_BaseColor", new Color(1, 0.85f, 0.55f, 1));
            soilPreview = SoilGhost(new Color(0.72f, 0.57f, 0.34f, 0.32f));
            soilHover = SoilGhost(new Color(1, 0.75f, 0.25f, 0.65f));
            // The six indoor zones form a 3 × 2 grid inside the walls. The x centres are about
            // −2.173, 0 and 2.173, and the z centres are ±1.13.
            for (int zone = 0; zone < 6; zone++)
                AddSoilZone($"室内 {zone + 1}", -3.26f + (zone % 3 + 0.5f) * 6.52f / 3,
                    zone / 3 == 0 ? -1.13f : 1.13f, 2.1733334f, 2.26f, soil);
            int outerZone = 0;
            // Ten outer strips at z ±3.25 are each 2 wide, centred from x = −4 to 4.
            foreach (int side in new[] { -1, 1 })
                for (int index = 0; index < 5; index++)
                    AddSoilZone($"室外 {++outerZone}", -4 + index * 2, side * 3.25f, 2, 1.5f, soil);
            // Six end strips at x ±4.25 split the 5-deep span into thirds, centred at z −1.667, 0
            // and 1.667.
            foreach (int side in new[] { -1, 1 })
                for (int index = 0; index < 3; index++)
                    AddSoilZone($"室外 {++outerZone}", side * 4.25f, -2.5f + (index + 0.5f) * 5 / 3f, 1.5f, 1.6666666f, soil);
            foreach (GameObject zone in soilZones) MapSoilTexture(zone);
            RefreshFoundation();
        }
        void AddSoilZone(string name, float x, float z, float width, float depth, Material material)
        {
            soilZones.Add(ArtBox(name, new Vector3(x, -0.32f, z), new Vector3(width, 0.52f, depth), material, transform));
        }
        /// <summary>
        /// Zone indices map to labels with the indoor zones last. Index 0 gives 17, index 5 gives
        /// 22, index 6 gives 1 and index 21 gives 16.
        /// </summary>
        string SoilZoneLabel(int index)
        {
            return (index < 6 ? index + 17 : index - 5).ToString();
        }
        Material RoadSoilMaterial(Material road)
        {
            // Generates a 256 by 256 soil texture that covers the 10 by 8 pit area and copies it
            // into the road material.
            const int size = 256;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGB24, true) { name = "道路泥土贴图 · 回填复用" };
            texture.wrapMode = TextureWrapMode.Repeat;
            // The fixed seed makes the grain and speckle identical on every call.
            System.Random random = new System.Random(421);
            for (int row = 0; row < size; row++)
                for (int column = 0; column < size; column++)
                {
                    // Each pixel maps to a pit position, with x in [−5, 5] and z in [−4, 4], so
                    // the Perlin variation lines up with the zone UVs.
                    float x = column / (float)(size - 1) * 10 - 5, z = row / (float)(size - 1) * 8 - 4;
                    float broad = Mathf.PerlinNoise(x * 0.9f + 25, z * 0.9f + 25);
                    float grain = (float)random.NextDouble() * 0.07f - 0.035f;
                    Color pixel = CountryYard.RoadEarth(broad) + new Color(grain, grain, grain, 0);
                    // About 8% of pixels are lightened toward a pale stone colour to add speckle.
                    if (random.NextDouble() < 0.08) pixel = Color.Lerp(pixel, new Color(0.73f, 0.69f, 0.59f), 0.35f);
                    texture.SetPixel(column, row, pixel);
                }
            texture.Apply();
            Material material = new Material(road) { name = "回填土 · 道路泥土" };
            material.SetTexture("_BaseMap", texture);
            return material;
        }
        void MapSoilTexture(GameObject zone)
        {
            // Top faces get world-space XZ UVs across the whole pit, so adjacent zones tile
            // seamlessly. Side faces repeat every 0.8 horizontally and every 4 vertically.
            Mesh mesh = zone.GetComponent<MeshFilter>().mesh;
            Vector3[] points = mesh.vertices;
            Vector3[] normals = mesh.normals;
            Vector2[] uvs = new Vector2[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                Vector3 world = zone.transform.TransformPoint(points[i]);
                uvs[i] = Mathf.Abs(normals[i].y) > 0.5f ? new Vector2(world.x / 10 + 0.5f, world.z / 8 + 0.5f)
                    : Mathf.Abs(normals[i].x) > 0.5f ? new Vector2(world.z / 0.8f, world.y / 4)
                    : new Vector2(world.x / 0.8f, world.y / 4);
            }
            mesh.uv = uvs;
        }
        /// <summary>
        /// Lays four boxes around the wall-line rectangle at x ±3.38 and z ±2.38. The long sides
        /// include the corners, so with width 0.24 they are 7.0 long and the short sides are 4.52.
        /// </summary>
        void FoundationRing(string name, float width, float bottom, float height, Material mat)
        {
            foreach (int side in new[] { -1, 1 })
            {
                ArtBox(name, new Vector3(0, bottom + height / 2, side * 2.38f), new Vector3(6.76f + width, height, width), mat, transform);
                ArtBox(name, new Vector3(side * 3.38f, bottom + height / 2, 0), new Vector3(width, height, 4.76f - width), mat, transform);
            }
        }
        Material SoilGhost(Color color)
        {
            // The ghost material depends on a SoilPreview shader being present in a Resources
            // folder.
            Material m = new Material(Resources.Load<Shader>("SoilPreview"));
            m.SetColor("_BaseColor", color);
            return m;
        }
        /// <summary>
        /// Finds the nearest unfinished soil zone under the mouse that nothing visible covers. A
        /// click places soil in backfill step 0, and in step 1 the input is passed on to
        /// compaction.
        /// </summary>
        void SoilPointer(Vector2 mouse, bool down, bool held = false, float seconds = 0)
        {
            int zone = -1;
            float nearest = float.MaxValue;
            // The mouse y is flipped because it arrives measured from the top of the screen, while
            // ScreenPointToRay measures from the bottom.
            Ray ray = view.ScreenPointToRay(new Vector3(mouse.x, Screen.height - mouse.y, 0));
            for (int i = 0; i < soilZones.Count; i++)
            {
                // A zone whose mask bit is set is finished for the current step and cannot be
                // picked.
                if ((backfill.mask & (1 << i)) != 0) continue;
                Bounds bounds = soilZones[i].GetComponent<Renderer>().bounds;
                // The ray is tested against a horizontal plane at the zone's current top, then
                // checked against the zone's XZ bounds.
                Plane horizon = new Plane(Vector3.up, new Vector3(0, bounds.max.y, 0));
                if (!horizon.Raycast(ray, out float distance) || distance >= nearest) continue;
                Vector3 point = ray.GetPoint(distance);
                if (point.x < bounds.min.x || point.x > bounds.max.x || point.z < bounds.min.z || point.z > bounds.max.z) continue;
                // Do not select soil that a built form already occupies.
                bool occupied = false;
                // Any done part, or any enabled and active renderer, hit before the soil surface
                // (0.01 short of it) blocks the pick.
                foreach (RaycastHit hit in Physics.RaycastAll(ray, distance - 0.01f, ~0, QueryTriggerInteraction.Ignore))
                {
                    var visible = hit.collider.GetComponent<Renderer>();
                    if (hitIds.TryGetValue(hit.collider.gameObject, out int part) && parts[part].done
                        || visible && visible.enabled && visible.gameObject.activeInHierarchy)
                    { occupied = true; break; }
                }
                if (occupied) continue;
                nearest = distance; zone = i;
            }
            // Visuals are refreshed only when the hovered zone changes.
            if (hoveredSoil != zone) { hoveredSoil = zone; RefreshFoundation(); }
            if (backfill.step == 0)
            {
                // Placing a zone sets the release latch, so holding the click does not start
                // compacting at once.
                if (down && zone >= 0) { ApplyCraftPoint(zone); hoveredSoil = -1; compactNeedsRelease = true; RefreshFoundation(); }
            }
            else CompactSoil(zone, held, seconds);
        }
        /// <summary>
        /// Updates each soil zone's visibility, material and height from the backfill step, its
        /// mask bits, hover and view state. It also shows the starter rods until the foundation
        /// concrete is finished.
        /// </summary>
        void RefreshFoundation()
        {
            if (backfill == null) return;
            backfill.renderer.enabled = false;
            for (int i = 0; i < soilZones.Count; i++)
            {
                bool active = activeCraft == backfill && !preview && viewLayer == 0 && !backfill.done;
                bool panel = active && (backfill.mask & (1 << i)) == 0;
                GameObject zone = soilZones[i];
                // Zones stay hidden in view layers 1 and 3 outside preview. Otherwise they appear
                // while backfilling, in preview, or once they are filled or the backfill has
                // started compacting.
                zone.SetActive((preview || viewLayer != 1 && viewLayer != 3) && (active || preview || backfill.done || backfill.step > 0 || (backfill.mask & (1 << i)) != 0));
                // In step 0, empty zones show translucent ghost materials. In step 1, uncompacted
                // zones show solid soil, with a highlight under the pointer.
                zone.GetComponent<Renderer>().sharedMaterial = panel ? backfill.step == 0
                    ? (i == hoveredSoil ? soilHover : soilPreview)
                    : (i == hoveredSoil ? soilSolidHover : soilMaterial) : soilMaterial;
                bool placed = preview || backfill.done || backfill.step == 1 && (backfill.mask & (1 << i)) != 0;
                // Loose soil stands FloorSlabThickness above grade and drops to grade once its
                // zone is done. Each box is then re-centred and resized between PitBottom and that
                // top.
                float topY = FoundationGrade + (placed ? 0 : FloorSlabThickness);
                Vector3 position = zone.transform.position;
                position.y = (PitBottom + topY) / 2;
                zone.transform.position = position;
                Vector3 scale = zone.transform.localScale;
                scale.y = topY - PitBottom;
                zone.transform.localScale = scale;
            }
            // The rods stay visible, outside preview, until the stage-0 ungrouped concrete part is
            // finished, or for as long as no such part exists.
            Part foundationConcrete = parts.Find(p => p.stage == 0 && p.craft == Craft.Concrete && p.owner == null);
            foreach (GameObject rod in foundationRods)
                rod.SetActive(!preview && (foundationConcrete == null || !IsFinished(foundationConcrete)));
        }
        /// <summary>
        /// Gives the roof height above a point for one of four sides. It rises 0.58 per unit from
        /// the eave at 6.67. On side 2 at x = 0 the result is 6.67 + 3.5 × 0.58 = 8.70.
        /// </summary>
        float SlopeY(int side, float x, float z)
        {
            float eave = 6.67f;
            float span = side == 2 ? 3.5f + x : side == 1 ? 2.5f - z :
                side == 0 ? 2.5f + z : 3.5f - x;
            return eave + span * 0.58f;
        }
        /// <summary>
        /// Clips a polygon to the half-plane where Dot(p, normal) ≤ limit, one edge at a time in
        /// the Sutherland–Hodgman way. An empty input gives an empty output.
        /// </summary>
        List<Vector2> ClipTile(List<Vector2> input, Vector2 normal, float limit)
        {
            var output = new List<Vector2>();
            if (input.Count == 0) return output;
            Vector2 previous = input[input.Count - 1];
            float before = Vector2.Dot(previous, normal) - limit;
            foreach (Vector2 current in input)
            {
                float after = Vector2.Dot(current, normal) - limit;
                // When an edge crosses the line, the crossing is interpolated. Distances of −1 and
                // +1 give t = 0.5, the edge midpoint.
                if ((before <= 0) != (after <= 0)) output.Add(Vector2.Lerp(previous, current, before / (before - after)));
                if (after <= 0) output.Add(current);
                previous = current; before = after;
            }
            return output;
        }
    }
}
