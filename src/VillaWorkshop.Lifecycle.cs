/*
 * Sets up and runs the villa construction scene. Start creates the materials, camera and generated
 * geometry, then saves a fresh run or loads an existing one. Update handles orbit-camera input,
 * hotkeys and construction ticks each frame. Build gives every component a stage number, then
 * sorts the parts by stage and renumbers them so each id is its index in parts. Refresh recomputes
 * each part's visibility and material from its done flag, preview mode and the current Stage. The
 * gutter helpers merge gutter art into a part's craft art and cut its formwork around permanent
 * members. The waist-band helpers draw and hit-test two-point install buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
namespace Brickwork {
public partial class VillaWorkshop : MonoBehaviour {
    /// <summary>
    /// Moves the gutter art's props, forms, bars and fills under this part's work root and appends
    /// them to art. It then replaces each form with the pieces left after subtracting every
    /// member's renderer bounds.
    /// </summary>
    void AttachGutterArt(Part p, CraftArt art) {
        EnsureCraftArt(gutterArtSource);
        CraftArt gutterArt = craftArt[gutterArtSource];
        // 天沟混凝土上浇筑的是支撑和外排脚手架；不能整片保留木模或把这些临时构件改名为模板。
        for (int i = 0; i < 4; i++) {
            // Both prop sets are grouped under one holder per index, so art.props[i] now refers to
            // the holder rather than the original prop.
            GameObject holder = new GameObject("楼板支撑与天沟脚手架 " + i);
            holder.transform.SetParent(p.workRoot.transform);
            art.props[i].transform.SetParent(holder.transform, true);
            gutterArt.props[i].transform.SetParent(holder.transform, true);
            art.props[i] = holder;
        }
        foreach (GameObject o in gutterArt.forms) {
            o.transform.SetParent(p.workRoot.transform, true);
            art.forms.Add(o);
        }
        foreach (GameObject bar in gutterArt.bars) {
            bar.transform.SetParent(p.workRoot.transform, true);
            art.bars.Add(bar);
        }
        foreach (GameObject fill in gutterArt.fills) {
            fill.transform.SetParent(p.workRoot.transform, true);
            art.fills.Add(fill);
            // Each fill's pour region comes from the world-space centre of its renderer bounds
            // after reparenting, so fills and fillRegions stay index-aligned.
            art.fillRegions.Add(PourRegion(p, fill.GetComponent<Renderer>().bounds.center));
        }
        // Takes a snapshot because art.forms is cleared and refilled with the cut pieces inside
        // this loop.
        GameObject[] sources = art.forms.ToArray();
        art.forms.Clear();
        foreach (GameObject form in sources) {
            // 将已成为永久构件的部分作为空腔从模板中切除。
            List<Bounds> segments = new List<Bounds>(); segments.Add(form.GetComponent<Renderer>().bounds);
            // Subtracts members one at a time; each pass can split a piece into up to six, so the
            // segment count can grow with overlaps and can drop to zero if a form is fully
            // covered.
            foreach (Part w in p.members) {
                List<Bounds> next = new List<Bounds>();
                foreach (Bounds b in segments) SubtractConcrete(b, w.renderer.bounds, next);
                segments = next;
            }
            foreach (Bounds b in segments) {
                art.forms.Add(ArtBox(form.name, b.center, b.size, formWood, p.workRoot.transform));
            }
            // Destroy takes effect only at the end of the frame, so deactivating first hides the
            // uncut form immediately.
            form.SetActive(false); UnityEngine.Object.Destroy(form);
        }
    }
    /// <summary>
    /// Adds to result the parts of box outside concrete, as axis-aligned boxes that do not overlap.
    /// a..b is the overlap; if any overlap extent is under 0.0001 the box is added whole. For each
    /// axis it emits the slab below a and the slab above b, then narrows lo/hi to the overlap so
    /// later axes do not cover that volume again. Example: box x 0..4 and concrete x 1..2 with full
    /// y and z overlap gives x 0..1 and x 2..4, and nothing from y or z.
    /// </summary>
    void SubtractConcrete(Bounds box, Bounds concrete, List<Bounds> result) {
        Vector3 a = Vector3.Max(box.min, concrete.min), b = Vector3.Min(box.max, concrete.max);
        if (b.x - a.x < .0001f || b.y - a.y < .0001f || b.z - a.z < .0001f) { result.Add(box); return; }
        Vector3 lo = box.min, hi = box.max;
        for (int axis = 0; axis < 3; axis++) {
            if (a[axis] - lo[axis] > .0001f) {
                Vector3 nh = hi; nh[axis] = a[axis]; result.Add(new Bounds((lo + nh) / 2, nh - lo));
            }
            if (hi[axis] - b[axis] > .0001f) {
                Vector3 nl = lo; nl[axis] = b[axis]; result.Add(new Bounds((nl + hi) / 2, hi - nl));
            }
            lo[axis] = a[axis]; hi[axis] = b[axis];
        }
    }
    /// <summary>
    /// Acts only on version-8 saves that have parts and work lists. It does not check
    /// upperGutterRevision, so a version-8 save is processed again each time this runs.
    /// </summary>
    void UpgradeUpperGutterSave(SaveData data) {
        if (data == null || data.version != 8 || data.parts == null || data.work == null) return;
        // Completion is read before the work list is pruned, so a finished upper gutter still
        // carries its members into parts.
        bool complete = data.parts.Contains(upperGutter.id);
        // Drops every in-progress work entry whose id matches any gutter member, whether or not
        // the gutter was completed.
        data.work.RemoveAll(w => gutterMembers.Exists(p => p.id == w.id));
        if (complete) {
            foreach (Part p in upperGutter.members) if (!data.parts.Contains(p.id)) data.parts.Add(p.id);
            data.work.RemoveAll(w => w.id == upperGutter.id);
        }
        data.upperGutterRevision = 1;
    }
    bool IsWaistBand(Part p) { return p != null && waistBandTargets.Contains(p); }
    bool ShowWaistBandHint(Part p) {
        // The hint is hidden during an active craft, in preview, on any view layer except 0, for
        // any tool except 0 or 5, and when the part is not available at stage 0.
        if (activeCraft != null || preview || viewLayer != 0 || (villaTool != 0 && villaTool != 5) || !Available(p, 0)) return false;
        Vector3 c = p.workBounds.center; int side = Side(c);
        // Side 0..3 maps to outward normals back, forward, left and right. The hint shows only
        // when the camera is on that outer side of the centre and the centre is in front of the
        // camera (positive screen z).
        Vector3 outside = side == 0 ? Vector3.back : side == 1 ? Vector3.forward : side == 2 ? Vector3.left : Vector3.right;
        return Vector3.Dot(view.transform.position - c, outside) > 0 && view.WorldToScreenPoint(c).z > 0;
    }
    /// <summary>
    /// A 160×38 box centred horizontally on the part centre, with its top edge 66 px above that
    /// point.
    /// </summary>
    Rect WaistBandHint(Part p) { Vector2 c = ScreenPoint(p.workBounds.center); return new Rect(c.x - 80, c.y - 66, 160, 38); }
    void DrawWaistBandHints() { foreach (Part p in waistBandTargets) if (ShowWaistBandHint(p)) GUI.Box(WaistBandHint(p), "安装腰线 · 上下沿"); }
    Rect WaistBandHandle(Part p, int index) {
        // Both handles are raised 48 px. The handle is compared with the other of the two handle
        // points, so HandlePoints must return at least two entries.
        Vector2 point = HandlePoints(p)[index]; point.y -= 48;
        Vector2 other = HandlePoints(p)[1 - index];
        // Handles are 108 px wide, so points closer than 112 px would overlap. They are spread to
        // ±60 px around the part centre, 120 px apart. Example: points at x 400 and 450 with the
        // centre at 425 become 365 and 485.
        if (Mathf.Abs(point.x - other.x) < 112) point.x = ScreenPoint(p.workBounds.center).x + (index == 0 ? -60 : 60);
        return new Rect(point.x - 54, point.y - 19, 108, 38);
    }
    bool ClickWaistBandHandle(Vector2 mouse) {
        Part p = activeCraft; if (!IsWaistBand(p)) return false;
        // Returns ApplyCraftPoint's result for the first handle under the mouse; handle 0 is
        // tested first where both rectangles contain it.
        for (int i = 0; i < 2; i++) if (WaistBandHandle(p, i).Contains(mouse)) return ApplyCraftPoint(i);
        return false;
    }
    void DrawWaistBandHandles(Part p) {
        Color previous = GUI.color;
        for (int i = 0; i < 2; i++) {
            // Bit i of the part's mask marks handle i as installed; the label shows i+1, so bit 0
            // is handle "1".
            bool done = (p.mask & (1 << i)) != 0;
            GUI.color = done ? new Color(.4f, 1, .55f) : new Color(1, .85f, .4f);
            GUI.Box(WaistBandHandle(p, i), (done ? "✓ " : "") + (i + 1) + " · " + (done ? "已完成" : "点击安装"));
        }
        // Restores the GUI tint so later IMGUI drawing is not green or amber.
        GUI.color = previous;
    }
    string SavePath { get { return CampaignProgress.SavePath("villa"); } }
    /// <summary>
    /// The lowest stage among unfinished parts. When every part is done it returns stages.Length,
    /// one past the last stage index.
    /// </summary>
    int Stage {
        get {
            int lowest = stages.Length;
            foreach (Part p in parts) if (!p.done) lowest = Mathf.Min(lowest, p.stage);
            return lowest;
        }
    }
    /// <summary>
    /// Materials are created before Build because Build's boxes and surfaces take concrete, stone,
    /// steel, tile and waterproof directly. The stopwatch logs cumulative startup milliseconds
    /// after each phase.
    /// </summary>
    void Start() {
        Stopwatch timer = Stopwatch.StartNew();
        // --villa-live-test also sets testing, so live tests skip the save/load block below.
        liveIntegrationTest = Array.IndexOf(RuntimeLaunch.Arguments, "--villa-live-test") >= 0;
        testing = liveIntegrationTest || Array.IndexOf(RuntimeLaunch.Arguments, "--villa-test") >= 0;
        Application.runInBackground = true;
        Application.targetFrameRate = 60;
        WorkshopArt.Environment();
        UnityEngine.Debug.Log("VILLA_STARTUP environment ms=" + timer.ElapsedMilliseconds);
        // Shifts the environment props with these exact names 2.5 units along +x.
        foreach (Transform t in FindObjectsOfType<Transform>()) if (t.name == "Stacked construction boards" || t.name == "Mortar bucket" || t.name == "Mortar surface") t.position += Vector3.right * 2.5f;
        concrete = WorkshopArt.Lit("Villa concrete", new Color(.53f, .54f, .52f), .85f);
        plaster = WorkshopArt.Lit("Warm ivory plaster", new Color(.88f, .86f, .76f), .85f);
        // 暖白大理石。
        stone = WorkshopArt.Lit("Ivory marble", new Color(.79f, .76f, .66f), .35f);
        steel = WorkshopArt.Lit("Galvanized brackets", new Color(.32f, .36f, .38f), .3f);
        tile = WorkshopArt.RoofClay(2);
        waterproof = WorkshopArt.Lit("Waterproof lining", new Color(.24f,.29f,.29f), .85f);
        guide = WorkshopArt.Lit("Available construction", new Color(.38f,.65f,.49f), .85f);
        // A procedural 128×128 mipmapped marble texture. Perlin noise gives soft variation, and
        // the sine raised to the 18th power gives narrow dark veins, keeping brightness roughly
        // between 0.70 and 0.97.
        Texture2D marble = new Texture2D(128,128, TextureFormat.RGB24, true);
        for (int i = 0; i < 128; i++) for (int j = 0; j < 128; j++) {
            float v = Mathf.PerlinNoise(j*.028f,i*.04f);
            float vein = .85f + .12f * v - .15f * Mathf.Pow(Mathf.Abs(Mathf.Sin(j*.09f+i*.04f+v*12)), 18);
            marble.SetPixel(j,i,new Color(vein,vein,vein*.98f));
        }
        marble.Apply(); stone.SetTexture("_BaseMap", marble);
        font = Font.CreateDynamicFontFromOSFont(new string[]{"Microsoft YaHei", "Arial"}, 16);
        view = new GameObject("Villa camera").AddComponent<Camera>();
        view.gameObject.AddComponent<AudioListener>();
        view.fieldOfView = 46; view.farClipPlane = 120; view.nearClipPlane = .02f;
        InitMasonry();
        Build();
        UnityEngine.Debug.Log("VILLA_STARTUP geometry ms=" + timer.ElapsedMilliseconds);
        FinishMasonrySetup();
        ConfigureConstruction();
        UnityEngine.Debug.Log("VILLA_STARTUP dependencies ms=" + timer.ElapsedMilliseconds);
        BuildFoundation();
        ReconcileSmall();
        Refresh(); CameraPosition();
        UnityEngine.Debug.Log("VILLA_STARTUP ready ms=" + timer.ElapsedMilliseconds);
        FormworkPlan.VillaLiveSite = false;
        if (!testing) {
            InitializeLiveMaterials();
            // A fresh-start request overwrites the save. Otherwise an existing save is loaded.
            // Refresh runs after either branch, including when neither applies.
            if (GameMenu.TakeFreshStart("villa")) Save();
            else if (CampaignProgress.ExistingSave("villa") != null) Load(); Refresh();
        }
        // Live materials are initialized here because the non-test block above was skipped for
        // this run.
        if (liveIntegrationTest) { InitializeLiveMaterials(); StartCoroutine(LiveMaterialsTest()); }
        else if (testing) StartCoroutine(Test());
    }
    /// <summary>
    /// A negative stage creates scenery only; it is not added to parts and never takes part in
    /// staging.
    /// </summary>
    GameObject Box(string name, Vector3 pos, Vector3 size, Material mat, int stage) {
        GameObject o = WorkshopArt.Box(name, pos, size, mat, transform);
        if (stage >= 0) parts.Add(new Part{go=o,material=mat,stage=stage});
        return o;
    }
    /// <summary>
    /// Front-wall openings: the door at x 0.5..2.5 below 2.74, a ground window at x -2.5..-1.5 and
    /// y 1.24..2.24, and two upper windows at y 4.24..5.24. Stone panels whose centre falls inside
    /// them are skipped.
    /// </summary>
    bool FrontOpening(float x, float y) {
        return x >= .5f && x < 2.5f && y < 2.74f || x >= -2.5f && x < -1.5f && y >= 1.24f && y < 2.24f || y >= 4.24f && y < 5.24f && (x >= -2.5f && x < -1.5f || x >= 1.5f && x < 2.5f);
    }
    /// <summary>
    /// Rear-wall openings: four ground windows 0.48 wide centred at ±0.75 and ±2.25, plus upper
    /// windows only at ±2.25.
    /// </summary>
    bool RearOpening(float x, float y) {
        if (y >= 1.24f && y < 2.24f)
            foreach (float c in new[]{-2.25f,-.75f,.75f,2.25f})
                if (Mathf.Abs(x-c) < .24f) return true;
        return y >= 4.24f && y < 5.24f && (Mathf.Abs(x-2.25f) < .24f || Mathf.Abs(x+2.25f) < .24f);
    }
    // 天沟圈按连续面生成，避免底板、背板与端板在角部重叠。
    void GutterRing(string name, float outerX, float outerZ, float thickness,
            float y, float height, Material mat, int stage) {
        // End walls span the full 2·outerX. Side walls are shortened by one thickness at each end
        // so they meet the inner faces of the end walls. Example: outerX 4.19, outerZ 3.19,
        // thickness 0.93 gives end walls at z ±2.725 and side walls at x ±3.725 spanning z ±2.26.
        for (int end = -1; end <= 1; end += 2) {
            Box(name, new Vector3(0, y, end * (outerZ - thickness/2)),
                new Vector3(outerX*2, height, thickness), mat, stage);
            Box(name, new Vector3(end * (outerX - thickness/2), y, 0),
                new Vector3(thickness, height, (outerZ - thickness)*2), mat, stage);
        }
    }
    // 腰线采用连续外框。
    void Band(string name, float y, float width, float depth, float height, Material mat, int stage) {
        // Four 0.16-thick strips: the long pair at z = ±depth/2 spans the full width, and the
        // short pair at x = ±width/2 spans the full depth.
        Box(name, new Vector3(0, y, -depth/2), new Vector3(width, height, .16f), mat, stage);
        Box(name, new Vector3(0, y, depth/2), new Vector3(width, height, .16f), mat, stage);
        Box(name, new Vector3(-width/2, y, 0), new Vector3(.16f, height, depth), mat, stage);
        Box(name, new Vector3(width/2, y, 0), new Vector3(.16f, height, depth), mat, stage);
    }
    /// <summary>
    /// Hip-roof height. It starts at 6.67 at the eaves and rises 0.58 per unit inward from the
    /// nearer edge, x = ±3.5 or z = ±2.5. For |x| ≤ 1 on z = 0 it reaches a flat ridge at 6.67 +
    /// 2.5·0.58 = 8.12.
    /// </summary>
    float RoofY(float x, float z) { return 6.67f + Mathf.Min(3.5f - Mathf.Abs(x), 2.5f - Mathf.Abs(z)) * .58f; }
    /// <summary>
    /// Each call adds one roof cell as a staged part with its own mesh. The flat quad follows RoofY
    /// at its four corners plus lift.
    /// </summary>
    void Surface(string name, float x0, float x1, float z0, float z1, float lift, Material mat, int stage) {
        GameObject o = new GameObject(name); o.transform.SetParent(transform, false);
        Mesh mesh = new Mesh();
        mesh.vertices = new[] {
            new Vector3(x0, RoofY(x0,z0) + lift, z0), new Vector3(x0, RoofY(x0,z1) + lift, z1),
            new Vector3(x1, RoofY(x1,z1) + lift, z1), new Vector3(x1, RoofY(x1,z0) + lift, z0)
        };
        mesh.uv = new[]{Vector2.zero, Vector2.up, Vector2.one, Vector2.right};
        mesh.triangles = new[]{0,1,2,0,2,3};
        // The concrete and clay-tile names select special mesh builders; surfaces with any other
        // name, such as the waterproof layer, keep the flat quad.
        if (name == "混凝土坡屋面") {
            UnityEngine.Object.Destroy(mesh); mesh = ConcreteRoofSurface(x0,x1,z0,z1,lift);
        }
        if (name == "陶土瓦") {
            UnityEngine.Object.Destroy(mesh); mesh = InterlockingTile(x0,x1,z0,z1,lift);
        }
        // Gives the surface thickness: 0.012 for tiles, FloorSlabThickness for concrete.
        if (name == "混凝土坡屋面" || name == "陶土瓦") SolidifyMesh(mesh, name == "陶土瓦" ? .012f : FloorSlabThickness, name == "混凝土坡屋面");
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        // 坡面与顶面共用角点不能有相同法线，否则棱线会被判为不自然的光滑面。
        if (name == "混凝土坡屋面") SeparateRoofFaceNormals(mesh);
        o.AddComponent<MeshFilter>().sharedMesh = mesh;
        o.AddComponent<MeshRenderer>().sharedMaterial = mat;
        // The collider shares the render mesh, so clicks hit the same solidified shape.
        o.AddComponent<MeshCollider>().sharedMesh = mesh;
        parts.Add(new Part{go=o,material=mat,stage=stage});
    }
    /// <summary>
    /// A square-section box whose length is the a–b distance, centred at the midpoint and rotated
    /// so its local z runs from a to b.
    /// </summary>
    void Beam(string name, Vector3 a, Vector3 b, float width, Material mat, int stage) {
        Box(name, (a+b)/2, new Vector3(width,width,Vector3.Distance(a,b)), mat, stage)
            .transform.rotation = Quaternion.LookRotation(b-a);
    }
    void Build() {
        BuildMasonry();
        // Stage numbers used here: 1 waist bands, 2 concrete roof and gutter, 3 waterproofing, 4
        // tiles and ridges, 5 cladding supports, 6 stone panels.
        Band("层间腰线下沿", 3.2f, 7.3f, 5.1f, FloorSlabThickness, stone, 1);
        Band("层间腰线上沿", 3.38f, 7.5f, 5.3f, FloorSlabThickness, stone, 1);
        // A 14×10 grid of 0.5 cells covering x -3.5..3.5 and z -2.5..2.5, the same extent RoofY
        // slopes over.
        for (int zi=0;zi<10;zi++) for (int xi=0;xi<14;xi++)
            Surface("混凝土坡屋面",-3.5f+xi*.5f,-3+xi*.5f,-2.5f+zi*.5f,-2+zi*.5f,0,concrete,2);
        GutterRing("现浇天沟底板 · 厚100", 4.19f, 3.19f, .93f, 6.32f, .10f, concrete, 2);
        GutterRing("天沟外立边 · 厚80 高270", 4.10f, 3.10f, .08f, 6.505f, .27f, concrete, 2);
        GutterRing("天沟顶部外挑沿 · 挑90 厚90", 4.19f, 3.19f, .17f, 6.685f, .09f, concrete, 2);
        GutterRing("天沟内侧屋面支承 · 宽240 高300", 3.50f, 2.50f, .24f, 6.52f, .30f, concrete, 2);
        GutterRing("天沟防水与找坡层", 4.02f, 3.02f, .52f, 6.386f, .025f, waterproof, 3);
        for (int side=-1; side<=1; side+=2) {
            MakeDrain("雨水立管", DrainPath(side), true);
            MakeDrain("雨水管入地段", new[] {
                new Vector3(-side*LowerDrainX, .35f, side*2.15f),
                new Vector3(-side*LowerDrainX, -.30f, side*2.15f)
            }, false);
        }
        for (int zi=0;zi<10;zi++) for (int xi=0;xi<14;xi++)
            Surface("屋面防水层",-3.5f+xi*.5f,-3+xi*.5f,-2.5f+zi*.5f,-2+zi*.5f,.012f,waterproof,3);
        // Tiles use a 28×20 grid of 0.25 cells, each inset 0.008 per side to leave a visible
        // joint.
        for (int zi=0;zi<20;zi++) for (int xi=0;xi<28;xi++)
            Surface("陶土瓦",-3.5f+xi*.25f+.008f,-3.25f+xi*.25f-.008f,-2.5f+zi*.25f+.008f,-2.25f+zi*.25f-.008f,.055f,tile,4);
        // Eight 0.25 segments form the ridge from x -1 to 1 at 8.18, sitting just above the 8.12
        // roof peak.
        for (int i=0;i<8;i++) Beam("正脊瓦",new Vector3(-1+i*.25f,8.18f,0),new Vector3(-.75f+i*.25f,8.18f,0),.14f,tile,4);
        for (int side=-1;side<=1;side+=2) for (int end=-1;end<=1;end+=2)
            // 斜脊沿 45 度对角线推进至墙角，脊瓦把两坡合拢。
            for (int i=0;i<10;i++) { float a=i/10f,b=(i+1)/10f;
                Beam("斜脊瓦",new Vector3(side*(3.5f-2.5f*a),6.75f+1.45f*a,end*(2.5f-2.5f*a)),
                    new Vector3(side*(3.5f-2.5f*b),6.75f+1.45f*b,end*(2.5f-2.5f*b)),.12f,tile,4); }
        // 于四个外立面安装干挂石材。
        for (int side=0;side<4;side++) for (int level=0;level<6;level++)
            for (int i=0;i<(side<2?14:10);i++) { float x=(side<2?-3.25f:-2.25f)+i*.5f,y=.49f+level*.5f;
                // Cladding cells are 0.5 apart: 14 across the front and rear, 10 across the ends.
                // The end walls reuse x as the z coordinate.
                if (side==0&&FrontOpening(x,y)) continue; if (side==1&&RearOpening(x,y)) continue;
                Vector3 outside=side<2?new Vector3(x,y,side==0?-2.57f:2.57f):new Vector3(side==2?-3.57f:3.57f,y,x);
                Vector3 scale=side<2?new Vector3(.488f,.488f,.04f):new Vector3(.04f,.488f,.488f);
                Vector3 offset=side<2?new Vector3(0,0,side==0?.07f:-.07f):new Vector3(side==2?.07f:-.07f,0,0);
                // Each panel gets a stud and a bracket at stage 5, set 0.07 and 0.035 toward the
                // wall, before the stage-6 panel itself.
                Box("干挂竖龙骨",outside+offset,new Vector3(.045f,.5f,.045f),steel,5);
                Box("不锈钢挂件",outside+offset*.5f+Vector3.up*.18f,side<2?new Vector3(.16f,.035f,.09f):new Vector3(.09f,.035f,.16f),steel,5);
                Box("大理石干挂板",outside,scale,stone,6);
            }
        // 窗洞包边与每片 500mm 石材扣合；侧条保持 45mm 板缝，和相邻板紧连。
        foreach (float sx in new[]{.5f,2.5f,-2.5f,-1.5f}) Box("石材洞口侧收边",new Vector3(sx,sx>0?1.49f:1.74f,-2.46f),new Vector3(.045f,sx>0?2.5f:1f,.24f),stone,6);
        Box("大门上口收边",new Vector3(1.5f,2.74f,-2.46f),new Vector3(2,.045f,.24f),stone,6);
        foreach (float wy in new[]{1.24f,2.24f}) Box("窗洞收边",new Vector3(-2,wy,-2.46f),new Vector3(1,.045f,.24f),stone,6);
        foreach (float cx in new[]{-2.25f,-.75f,.75f,2.25f}) {
            foreach (float px in new[]{-.25f,.25f}) Box("后窗石材侧收边",new Vector3(cx+px,1.74f,2.46f),new Vector3(.035f,1,.24f),stone,6);
            foreach (float wy in new[]{1.24f,2.24f}) Box("后窗石材上下收边",new Vector3(cx,wy,2.46f),new Vector3(.5f,.035f,.24f),stone,6);
        }
        // Creation order is stored as a tiebreaker because List.Sort is not stable. Ids are then
        // renumbered so parts[id] is the part with that id.
        for (int i=0;i<parts.Count;i++) parts[i].id=i;
        parts.Sort((a,b)=>a.stage==b.stage?a.id.CompareTo(b.id):a.stage.CompareTo(b.stage));
        for (int i=0;i<parts.Count;i++) { parts[i].id=i; parts[i].renderer=parts[i].go.GetComponent<Renderer>(); }
    }
    void Refresh() {
        SyncMainline();
        // Bulk testing updates mainline state but skips all per-part visuals.
        if (bulkTesting) return;
        int current = Stage;
        foreach (Part p in parts) {
            if (Omitted(p)) { p.go.SetActive(false); p.renderer.enabled=false; if(p.marker)p.marker.SetActive(false); continue; }
            // Visible if previewing, done, or in the work package and available at the current
            // stage. Unfinished owned or small parts stay hidden outside preview.
            bool show = preview || p.done || InWorkPackage(p) && Available(p, current);
            if (p.owner != null && !p.done && !preview) show=false;
            if (p.small && !p.done && !preview) show=false;
            if (p.go.activeSelf!=show) p.go.SetActive(show);
            if (p.brick) {
                bool placing = p.id == working && phase == BrickPhase.Press;
                bool flat = !p.done && !preview && !placing;
                // An unfinished brick not being pressed is shown as a 4 mm footprint. It is
                // lowered by half its cell height minus 0.003 so it sits just above the cell
                // bottom.
                p.go.transform.localScale = flat ? new Vector3(p.size.x, .004f, p.size.z) : p.size;
                if (!placing) p.go.transform.position = flat ? p.centre - Vector3.up*(p.cell.size.y/2-.003f) : p.centre;
            }
            // Parts that are not done use the guide material, except the brick currently being
            // pressed.
            Material target = p.done || preview || (p.id == working && phase == BrickPhase.Press) ? p.material : guide;
            if (p.renderer.sharedMaterial != target) p.renderer.sharedMaterial = target;
            if (p.bed) p.bed.SetActive(p.done || preview);
            RefreshCraftVisuals(p);
        }
        RefreshFoundation();
        RefreshRoofBed();
        RebuildTaskCache();
        RefreshMasonryBatches();
        RefreshFloorFormwork();
        if (outlineRoot) outlineRoot.SetActive(showGuides && !preview && viewLayer == 0);
    }
    bool Complete(int id) {
        if (id<0||id>=parts.Count||!Available(parts[id],0)) return false;
        // The daily limit applies only to full bricks placed by the player; small bricks and
        // worker placement bypass it.
        if (siteDay && parts[id].brick && !parts[id].small && !siteDay.workerPlacing && !siteDay.CanPlayer()) {
            notice=string.Format("今天已砌满{0}块，请到任务中选择明天再来。",SiteDayState.DailyLimit); return false; }
        if (siteDay && parts[id].brick && !parts[id].small && !siteDay.workerPlacing) siteDay.state.PlayerBrick(id);
        // Snaps the part back from its flattened footprint position and records it for Undo.
        parts[id].done=true; parts[id].go.transform.position=parts[id].centre; history.Push(id); EnsureBed(parts[id]);
        ReconcileSmall(); Refresh();
        return true;
    }
    /// <summary>
    /// Undo order: an active craft step first, then an unfinished brick, then the last completed
    /// part on the history stack.
    /// </summary>
    void Undo() { if (UndoCraft()) return; if (working>=0) { CancelMasonry(); notice="已取消未完成的砌砖。"; return; } if(history.Count==0)return; RemovePart(history.Peek()); }
    /// <summary>
    /// Orbit camera: the focus point minus distance along the direction given by pitch and yaw.
    /// </summary>
    void CameraPosition() { view.transform.position=focus+Quaternion.Euler(pitch,yaw,0)*new Vector3(0,0,-distance); view.transform.LookAt(focus); }
    bool OverUI() {
        // Input.mousePosition has y up and GUI rects have y down, so y is flipped before each hit
        // test.
        if (SiteStatusHUD.Hit(new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y))) return true;
        if ((villaTool==0||villaTool==5) &&
            (ConcretePanelVisible || ConcreteEntryVisible)) {
            if (ConcretePanel.Contains(new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y))) return true;
        }
        if ((villaTool==0||villaTool==5) && CottageTools.Status.Contains(new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y))) return true;
        if (CottageTools.Hit(new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y),villaTool==4||villaTool==7||villaTool==8||villaTool==9||villaTool==10)) return true;
        // The bottom 85 px of the screen always counts as UI.
        return Input.mousePosition.y<85;
    }
    void Update() {
        if (SiteDay.Transitioning) return;
        if (!view||testing) return;
        if (Input.GetMouseButton(1)||Input.GetMouseButton(2)) {
            float dx=Input.GetAxisRaw("Mouse X"), dy=Input.GetAxisRaw("Mouse Y");
            if (Input.GetKey(KeyCode.LeftShift)) focus-=(view.transform.right*dx+view.transform.up*dy)*distance*.012f;
            else { yaw+=dx*3; pitch=Mathf.Clamp(pitch-dy*3,5,80); }
        }
        // The zoom step scales with distance, clamped to 0.035–0.6, and distance stays within
        // 0.4–30. Example: at 10 the step is 0.6 (0.8 clamped); at 2 it is 0.16.
        if (!OverUI()) distance=Mathf.Clamp(distance-Input.mouseScrollDelta.y*Mathf.Clamp(distance*.08f,.035f,.6f),.4f,30);
        if (Input.GetKeyDown(KeyCode.Home)) { focus=new Vector3(0,3.3f,0); yaw=25; pitch=24; distance=19; }
        CameraPosition();
        if (Input.GetKeyDown(KeyCode.F5)) Save(); if (Input.GetKeyDown(KeyCode.F9)) Load();
        if (Input.GetKeyDown(KeyCode.Z)&&Input.GetKey(KeyCode.LeftControl)) Undo();
        if (Input.GetKeyDown(KeyCode.Escape)) OpenVillaTool(-1);
        if (Input.GetKeyDown(KeyCode.G)) { showGuides=!showGuides; Refresh(); }
        if (Input.GetKeyDown(KeyCode.M)) sound.Toggle();
        // Resets hold and stops whenever the view is not the live construction view or the pointer
        // is on UI or orbiting.
        if (preview||viewLayer!=0||OverUI()||Input.GetMouseButton(1)||Input.GetMouseButton(2)) { hold=0; return; }
        if (OpenWorldMaterials()) return;
        // Construction ticks only with tool 0, 4 or 5.
        if (villaTool!=0&&villaTool!=4&&villaTool!=5) return; TickConstruction();
    }
}
}
