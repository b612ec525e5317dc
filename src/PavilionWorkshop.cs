using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Brickwork
{
    /// <summary>
    /// Single component that owns all scene state; every method reads and writes the fields below
    /// directly, so the installed sets, the held piece and the camera parameters must stay
    /// consistent between calls.
    /// </summary>
    public sealed class PavilionWorkshop : MonoBehaviour
    {
        /// <summary>
        /// When true, ShouldStart returns true on every call and skips the launch-argument check.
        /// </summary>
        public static bool Selected;
        /// <summary>
        /// Makes the launch-argument check happen only once: after the first ShouldStart call it
        /// stays true, so later calls return false unless Selected is set.
        /// </summary>
        static bool launchConsumed;

        /// <summary>
        /// Structure-line meshes indexed by part id, built once by PrepareEdges; an entry is null
        /// when the part has no edge data, and AddEdges then adds nothing.
        /// </summary>
        Mesh[] edgeMeshes;
        /// <summary>
        /// Shared by every structure-line renderer; ToggleEdges finds those renderers by comparing
        /// their material against this exact instance.
        /// </summary>
        Material edgeMaterial;
        /// <summary>
        /// Created on first use inside RefreshJointHints and shared by every green joint guide.
        /// </summary>
        Material jointHintMaterial;
        /// <summary>
        /// Counts alignment cues played by UpdateRotationFeedback; the self-tests read it before
        /// and after rotations to prove a cue sounds once per new alignment.
        /// </summary>
        int rotationCueCount;
        /// <summary>
        /// Small sphere created lazily by SetMarker and hidden by HideMarker.
        /// </summary>
        GameObject jointMarker;

        /// <summary>
        /// Stays null if PavilionPlan.Load throws in Start; OnGUI and OnApplicationQuit check for
        /// that.
        /// </summary>
        PavilionData data;
        /// <summary>
        /// Render meshes indexed by part id, shared by the installed piece, the stock copy, the
        /// ghost and the carried copy of that part.
        /// </summary>
        Mesh[] meshes;
        /// <summary>
        /// Index 0 and 1 are the two timber materials, 2 the plinth stone and 3 the tile colour;
        /// Wood() chooses among them by part stage.
        /// </summary>
        Material[] woods;
        /// <summary>
        /// hint colours the ghosts of ready slots, good and bad colour the marker and approach
        /// line, heldMat is the hidden shell of a carried group, bearingMat marks supports in
        /// HighlightSupports.
        /// </summary>
        Material hint, good, bad, heldMat, bearingMat;
        Camera view;
        WorkshopSound sound;
        Font font;
        /// <summary>
        /// builtRoot holds installed pieces, stockRoot the yard materials and guideRoot the ghosts
        /// and joint guides; Rebuild empties all three before repopulating them.
        /// </summary>
        Transform builtRoot, stockRoot, guideRoot;
        /// <summary>
        /// The object that follows the pointer while held is not negative; it is parented to this
        /// component and its colliders are disabled in Pick so pointer raycasts pass through it.
        /// </summary>
        GameObject carried;
        /// <summary>
        /// Two-point line from the start of the approach to the joint, shown only while a fitting
        /// piece is aimed.
        /// </summary>
        LineRenderer direction;
        GUIStyle title, text, small, button;
        Vector2 scroll;
        /// <summary>
        /// Letterbox offset of the 1280x720 GUI canvas in screen pixels; OnGUI computes it and
        /// GuiPoint reuses it to map the mouse into canvas space.
        /// </summary>
        Vector2 uiOffset;
        /// <summary>
        /// Example: launched with --pavilion-test and Selected false, the first call returns true
        /// and every later call returns false.
        /// </summary>
        public static bool ShouldStart()
        {
            if(Selected) return true;
            if(launchConsumed) return false;
            launchConsumed = true;
            return System.Array.IndexOf(RuntimeLaunch.Arguments, "--pavilion") >= 0 ||
                   System.Array.IndexOf(RuntimeLaunch.Arguments, "--pavilion-test") >= 0;
        }

        /// <summary>
        /// Current on/off state of the structure lines; AddEdges and AddFixedEdges copy it into
        /// each new renderer.
        /// </summary>
        bool structureLines = true;
        /// <summary>
        /// Green joint guides keyed by slot id, recreated by RefreshJointHints for every ready slot
        /// whose shape matches the held piece.
        /// </summary>
        readonly Dictionary<int, GameObject> jointHints = new Dictionary<int, GameObject>();
        /// <summary>
        /// Ring guides for short posts, keyed by slot id, created and cleared together with the
        /// joint guides.
        /// </summary>
        readonly Dictionary<int, GameObject> locationHints = new Dictionary<int, GameObject>();
        /// <summary>
        /// Slots that were aligned at the previous UpdateRotationFeedback call; a cue sounds only
        /// for a slot absent from this set.
        /// </summary>
        readonly HashSet<int> rotationAlignedSlots = new HashSet<int>();
        /// <summary>
        /// Builds a lit stone material with a 256-pixel procedural texture; the random generator
        /// uses a fixed seed, so every run produces identical noise.
        /// </summary>
        static Material CourtyardStone(bool joints = true)
        {
            Material stone = WorkshopArt.Lit("细凿青灰花岗石", new Color(.66f, .69f, .67f), .85f);
            var texture = new Texture2D(256, 256, TextureFormat.RGB24, true);
            texture.wrapMode = TextureWrapMode.Repeat; texture.filterMode = FilterMode.Trilinear; texture.anisoLevel = 4;
            System.Random random = new System.Random(913);
            for(int y = 0; y < 256; y++) for(int x = 0; x < 256; x++)
            {
                // Shade mixes low-frequency Perlin mottling with per-pixel grain: 0.72 plus up to
                // 0.18 plus up to 0.13, so values run from 0.72 to about 1.03.
                float shade = .72f + .18f*Mathf.PerlinNoise(x*.045f, y*.045f) + .13f*(float)random.NextDouble();
                // With joints on, the two bottom rows form a horizontal joint and a two-pixel
                // vertical joint sits at x = 0 in the lower half and at x = 128 in the upper half,
                // a staggered bond; for y = 200, pixels x = 128 and 129 drop to 78 percent.
                if(joints && (y<2 || (x+(y<128?0:128))%256<2)) shade *= .78f;
                texture.SetPixel(x,y,new Color(shade,shade,shade*.98f));
            }
            // Apply uploads the pixels and regenerates the mipmaps, because the texture was
            // created with a mip chain.
            texture.Apply(); stone.SetTexture("_BaseMap", texture); stone.SetFloat("_Smoothness", .16f);
            return stone;
        }
        /// <summary>
        /// Source ids already used, whether they went into their own slot or an interchangeable
        /// one; Available never offers a consumed id again.
        /// </summary>
        readonly HashSet<int> consumed = new HashSet<int>();
        /// <summary>
        /// Source-to-slot records with the rotation used; they are saved next to done so
        /// interchanged pieces survive a reload.
        /// </summary>
        readonly List<PavilionPlacement> placements = new List<PavilionPlacement>();
        /// <summary>
        /// selectedSlot is the slot being aimed or helped, -1 for none; checkedSlot records which
        /// slot pathClear was last computed for.
        /// </summary>
        int selectedSlot = -1, checkedSlot = -1;

        /// <summary>
        /// Recomputed from the installed set each time it is read; the field batch caches the value
        /// at every Rebuild.
        /// </summary>
        int Batch { get { return PavilionPlan.Batch(data, done); } }
        readonly HashSet<int> done = new HashSet<int>();
        int batch;
        bool testing;
        /// <summary>
        /// Yard position and rotation per stock part, kept across rebuilds so pieces the player
        /// dropped stay where they were put.
        /// </summary>
        readonly Dictionary<int, PavilionYardPose> poses = new Dictionary<int, PavilionYardPose>();
        /// <summary>
        /// Yard objects keyed by source id for parts currently offered; ghosts holds one ghost per
        /// ready slot.
        /// </summary>
        readonly Dictionary<int, GameObject> stock = new Dictionary<int, GameObject>();
        readonly Dictionary<int, GameObject> ghosts = new Dictionary<int, GameObject>();
        /// <summary>
        /// Source id of the carried part, or -1 when nothing is carried.
        /// </summary>
        int held = -1;
        /// <summary>
        /// Target rotation of the carried piece; Q/E turn it about the vertical and RotationOnGrid
        /// reduces it to a snapped yaw.
        /// </summary>
        Quaternion rotation = Quaternion.identity;
        /// <summary>
        /// Hold-to-install state; its progress drives the insertion animation and its Tick result
        /// triggers Commit.
        /// </summary>
        PavilionPress press = new PavilionPress();
        string notice = "台基已固定。先在地面拼好上下两层木架，再整体上台。";
        string failure = "";
        /// <summary>
        /// Orbit camera in degrees and metres around focus; PositionCamera turns these into the
        /// camera pose.
        /// </summary>
        float yaw = 180, pitch = 38, distance = 39;
        Vector3 focus = new Vector3(-5,2,-4);
        float uiScale = 1;
        /// <summary>
        /// saveBlocked stops all saving after a failed load; menu and confirmReset drive the system
        /// overlay.
        /// </summary>
        bool saveBlocked, menu, confirmReset;
        /// <summary>
        /// aiming means the carried piece is snapped to selectedSlot; pathClear caches PathClear
        /// for checkedSlot; inspectJoint holds the close-up pose; helpOutline reveals the answer
        /// ghost.
        /// </summary>
        bool aiming, pathClear, inspectJoint, helpOutline;

        /// <summary>
        /// Turns a lit material into alpha-blended transparency by setting the URP surface
        /// properties and keyword directly on the material.
        /// </summary>
        static Material Transparent(string name, Color color)
        {
            Material material = WorkshopArt.Lit(name, color);
            material.SetFloat("_Surface", 1); // URP transparent
            material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Depth writes are off so geometry behind a guide still shows through it.
            material.SetFloat("_ZWrite", 0); material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Queue 3000 is the transparent queue, drawn after opaque geometry; disabling the
            // shadow pass stops guides from casting shadows.
            material.renderQueue = 3000; material.SetShaderPassEnabled("ShadowCaster", false);
            return material;
        }

        /// <summary>
        /// Builds the static surroundings once from Start; none of these objects takes part in
        /// assembly.
        /// </summary>
        void BuildCourtyard()
        {
            // Procedural courtyard: walls, paving, light, sky and fog.
            WorkshopArt.Lit("庭园苔草", new Color(.28f,.37f,.25f));
            // The paving material carries a one-metre tile grid, matched by the world-metre UVs
            // that StonePavingBox gives each slab.
            Material paving = CourtyardPaving();
            Material wallPlaster = WorkshopArt.Lit("庭园粉墙", new Color(.79f,.78f,.71f));
            Material tile = WorkshopArt.Lit("院墙黛瓦", new Color(.19f,.24f,.25f));
            WorkshopArt.Lit("竹叶", new Color(.22f,.34f,.23f));
            WorkshopArt.Lit("竹干", new Color(.36f,.41f,.22f));

            // Terrain, river, rocks, trees and bridge are built before the walls and paving of the
            // courtyard itself.
            BuildLandscape();

            // Walls and coping are plain primitives scaled to size; GardenShape removes their
            // colliders.
            GardenShape("后院粉墙", PrimitiveType.Cube,
                new Vector3(-5.8f,.95f,-19.4f), new Vector3(25.3f,2.6f,.28f), wallPlaster);
            GardenShape("后院墙瓦压顶", PrimitiveType.Cube,
                new Vector3(-5.8f,2.33f,-19.4f), new Vector3(25.6f,.16f,.55f), tile);
            GardenShape("侧院粉墙", PrimitiveType.Cube,
                new Vector3(6.85f,.95f,-6.2f), new Vector3(.28f,2.6f,26.4f), wallPlaster);
            GardenShape("侧院墙瓦压顶", PrimitiveType.Cube,
                new Vector3(6.85f,2.33f,-6.2f), new Vector3(.55f,.16f,26.7f), tile);
            StonePavingBox("连续石铺庭院（材料与组装相邻）", new Vector3(-6f,-.10f,-5.5f), new Vector3(23f,.16f,25f), paving);
            StonePavingBox("入口石径", new Vector3(-10f,-.09f,11f), new Vector3(2.5f,.14f,8f), paving);
            // One soft-shadowed directional light tilted 48 degrees down is the only light source
            // created here.
            Light sun = new GameObject("庭园日光").AddComponent<Light>();
            sun.type = LightType.Directional; sun.intensity = 1.15f; sun.shadows = LightShadows.Soft;
            sun.transform.rotation = Quaternion.Euler(48,-35,0);
            // Trilight ambient gives sky, horizon and ground each their own fill colour.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(.73f,.80f,.86f);
            RenderSettings.ambientEquatorColor = new Color(.52f,.55f,.48f);
            RenderSettings.ambientGroundColor = new Color(.32f,.34f,.28f);
            // Use the project's sky material when it is available.
            Material skyMaterial = Resources.Load<Material>("SkyShader");
            if(skyMaterial) RenderSettings.skybox = skyMaterial;
            // Linear fog from 48 m to 105 m fades the far parts of the landscape grid toward the
            // sky colour.
            RenderSettings.fog = true; RenderSettings.fogColor=new Color(.73f,.80f,.82f); RenderSettings.fogMode=FogMode.Linear;
            RenderSettings.fogStartDistance=48; RenderSettings.fogEndDistance=105;
        }

        /// <summary>
        /// Reuses the joint-free stone texture and paints a tile border into it.
        /// </summary>
        static Material CourtyardPaving()
        {
            // One metre is one metre everywhere.
            Material pavingMaterial = CourtyardStone(false); pavingMaterial.name = "一米方石统一世界尺度";
            Texture2D kerb = (Texture2D)pavingMaterial.GetTexture("_BaseMap");
            // Paints a two-pixel lighter border along the left and bottom edges; with world-metre
            // UVs and a repeating texture this draws one joint line per metre in each direction.
            for(int y=0; y<kerb.height; y++) for(int x=0; x<kerb.width; x++) if(x<2 || y<2) kerb.SetPixel(x,y,new Color(.57f,.59f,.57f));
            // Apply after editing the pixels; the higher anisotropy keeps the grid lines distinct
            // at grazing view angles.
            kerb.anisoLevel=16; kerb.Apply();
            return pavingMaterial;
        }
        /// <summary>
        /// Creates a box, then replaces its UVs with world-space planar coordinates so the texture
        /// scale is the same on every slab regardless of slab size.
        /// </summary>
        static void StonePavingBox(string name, Vector3 at, Vector3 size, Material mat)
        {
            // Keep the exact old scale but give top and edges independent 1 m x 1 m coordinates.
            GameObject slab = WorkshopArt.Box(name, at, size, mat, null);
            MeshFilter filter = slab.GetComponent<MeshFilter>();
            // Works on a copy so the mesh reachable through sharedMesh is left untouched for other
            // objects.
            Mesh unique = UnityEngine.Object.Instantiate(filter.sharedMesh);
            Vector3[] vertices = unique.vertices, normals = unique.normals;
            Vector2[] uv = new Vector2[vertices.Length];
            for(int i=0;i<vertices.Length;i++)
            {
                Vector3 w = slab.transform.TransformPoint(vertices[i]), n = normals[i];
                // Picks planar world coordinates by the dominant normal axis: top and bottom faces
                // use x,z, faces pointing along x use z,y, the rest use x,y. Example: a top vertex
                // at world (3.2, -0.02, -7) gets UV (3.2, -7).
                uv[i] = Mathf.Abs(n.y)>.5f ? new Vector2(w.x,w.z) : Mathf.Abs(n.x)>.5f ? new Vector2(w.z,w.y) : new Vector2(w.x,w.y);
            }
            unique.uv = uv; filter.sharedMesh = unique;
        }
        void GardenShape(string name, PrimitiveType shape, Vector3 at, Vector3 size, Material mat)
        {
            GameObject shell = GameObject.CreatePrimitive(shape);
            shell.name=name; shell.transform.position=at; shell.transform.localScale=size;
            shell.GetComponent<Renderer>().sharedMaterial=mat;
            // Without the collider, pointer raycasts for picking and aiming pass through the wall.
            UnityEngine.Object.Destroy(shell.GetComponent<Collider>());
        }
        /// <summary>
        /// Returns the river centre line as x for a given z: -24 plus two sine waves of amplitude
        /// 2.5 and 1.1, so it stays between about -27.6 and -20.4; at z = 0 it is exactly -24.
        /// </summary>
        static float RiverX(float z){return -24 + 2.5f*Mathf.Sin(z*.10f) + 1.1f*Mathf.Sin(z*.23f);}
        /// <summary>
        /// Height of the ground at world x,z, built from a flat courtyard, rolling hills, a
        /// flattened entry yard and a carved river bed; BuildLandscape samples it for the terrain
        /// grid, rocks and trees.
        /// </summary>
        static float GardenHeight(float x,float z)
        {
            // edge is the distance outside a rectangle centred at (-6, -5.5) with half sizes 12 by
            // 13, negative inside; blend eases from 0 at the rectangle to 1 at 9 m beyond it.
            // Example: at (-6, 16.5), edge = 9 and blend = 1.
            float edge=Mathf.Max(Mathf.Abs(x+6)-12,Mathf.Abs(z+5.5f)-13), blend=Mathf.SmoothStep(0,1,Mathf.Clamp01(edge/9));
            float hills=.25f+2.5f*Mathf.PerlinNoise(x*.035f+14,z*.035f+22)+.8f*Mathf.PerlinNoise(x*.075f+4,z*.075f+8);
            float ground=-.17f+blend*hills; // flat courtyard floor, rising into the hills beyond it
            // yard is the distance outside the band x in [-11.5, -8.5], z in [7, 16], where the
            // entry path lies; inside the band it is negative.
            float yard=Mathf.Max(Mathf.Abs(x+10)-1.5f,Mathf.Max(7-z,z-16)); // paved work yard is distinct from the rolling hills
            // Inside the band the ground is pinned to -0.17; over the next 3 m it eases back to
            // the hill height.
            if(yard<3) ground=Mathf.Lerp(-.17f,ground,Mathf.SmoothStep(0,1,Mathf.Clamp01(yard/3)));
            float river=Mathf.Abs(x-RiverX(z)); // carve the river bed
            // Within 2.2 m of the river centre the bed sits at -1.35; from 2.2 m to 5 m it eases
            // back to the surrounding ground. Example: 3.6 m away gives t = 0.5 before smoothing.
            if(river<5) ground=Mathf.Lerp(-1.35f,ground,Mathf.SmoothStep(0,1,Mathf.Clamp01((river-2.2f)/2.8f)));
            return ground;
        }
        /// <summary>
        /// Wraps raw arrays in a new renderable object with recalculated normals and bounds; 32-bit
        /// indices lift the 65535-vertex limit of the default index format.
        /// </summary>
        static GameObject LandscapeMesh(string name,Vector3[] v,int[] triangles,Vector2[] uv,Material material)
        {
            GameObject surface=new GameObject(name); Mesh mesh=new Mesh(); mesh.name=name; mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices=v; mesh.triangles=triangles; mesh.uv=uv; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            surface.AddComponent<MeshFilter>().sharedMesh=mesh; surface.AddComponent<MeshRenderer>().sharedMaterial=material;
            return surface;
        }
        /// <summary>
        /// Builds the terrain grid, the river ribbon, bank rocks, scenery trees and a bridge, all
        /// outside the assembly area.
        /// </summary>
        void BuildLandscape()
        {
            // Textured rolling hills and a curving river with stones, trees and a bridge.
            Material ground=WorkshopArt.Lit("苔草山坡", new Color(.38f,.45f,.29f));
            Texture2D grass=new Texture2D(128,128,TextureFormat.RGB24,true); grass.wrapMode=TextureWrapMode.Repeat; grass.anisoLevel=8;
            for(int y=0;y<128;y++) for(int x=0;x<128;x++)
            {
                float n=Mathf.PerlinNoise(x*.09f,y*.09f);
                grass.SetPixel(x,y,Color.Lerp(new Color(.58f,.63f,.43f),new Color(.92f,.91f,.72f),n));
            }
            grass.Apply(); ground.SetTexture("_BaseMap",grass);
            // 141 x 141 vertices on a 1 m grid covering -76 to 64 on both axes, and 140 x 140
            // cells of two triangles each, 117600 indices.
            Vector3[] v=new Vector3[141*141]; var uv=new Vector2[v.Length]; int[] tris=new int[140*140*6]; int t=0;
            for(int x=0;x<141;x++) for(int z=0;z<141;z++)
            {
                // The loop variable x drives world z and z drives world x; with i = x*141+z, i+1
                // is the neighbour along world x and i+141 the neighbour along world z. UVs repeat
                // every 1/0.18, about 5.6 m.
                int i=x*141+z; float wx=z-76, wz=x-76; v[i]=new Vector3(wx,GardenHeight(wx,wz),wz); uv[i]=new Vector2(wx,wz)*.18f;
                if(z<140 && x<140)
                {
                    // Two triangles per cell: (i, i+141, i+1) and (i+1, i+141, i+142).
                    tris[t++]=i; tris[t++]=i+141; tris[t++]=i+1; tris[t++]=i+1; tris[t++]=i+141; tris[t++]=i+141+1;
                }
            }
            LandscapeMesh("起伏山地与溪流河床",v,tris,uv,ground);
            Material water=WorkshopArt.Lit("溪水青碧",new Color(.19f,.42f,.43f)); water.SetFloat("_Smoothness",.85f);
            Texture2D flow=new Texture2D(128,128,TextureFormat.RGB24,true); flow.wrapMode=TextureWrapMode.Repeat; flow.anisoLevel=8;
            for(int y=0;y<128;y++) for(int x=0;x<128;x++)
            {
                // Faint stripes: brightness only varies between 0.92 and 1.0, and x and y are
                // swapped when writing, so the stripes run along the other texture axis.
                float light=.96f+.04f*Mathf.Sin(x*.5f+Mathf.Sin(y*.15f)); flow.SetPixel(y,x,new Color(light,light,light));
            }
            flow.Apply(); water.SetTexture("_BaseMap",flow);
            // River ribbon: 101 cross-sections every 1.2 m from z = -65 to 55, each 5.2 m wide at
            // height -0.65 and centred on RiverX, joined by 100 quads.
            v=new Vector3[202]; uv=new Vector2[202]; tris=new int[100*6];
            for(int r=0;r<=100;r++)
            {
                float wz=-65+r*1.2f, wx=RiverX(wz);
                v[r*2]=new Vector3(wx-2.6f,-.65f,wz); v[r*2+1]=new Vector3(wx+2.6f,-.65f,wz);
                uv[r*2]=new Vector2(0,wz*.25f); uv[r*2+1]=new Vector2(1,wz*.25f);
                if(r<100){int i=r*6; tris[i]=r*2;tris[i+1]=r*2+2;tris[i+2]=r*2+1;tris[i+3]=r*2+1;tris[i+4]=r*2+2;tris[i+5]=r*2+3;}
            }
            LandscapeMesh("蜿蜒小河",v,tris,uv,water).AddComponent<PavilionRiverFlow>();
            Material stone=CourtyardStone(false); stone.color=new Color(.47f,.49f,.43f);
            // 26 rocks alternate banks every 2.8 m from z = -37, placed 3.4 m left or 3.5 m right
            // of the centre line; sizes cycle with the index so neighbours differ.
            for(int i=0;i<26;i++)
            {
                float z=-37+i*2.8f, rx=RiverX(z)+((i%2)==0?-3.4f:3.5f);
                // Each rock is sunk 0.3 m below the terrain so it does not float on slopes.
                LandscapeRock(new Vector3(rx,GardenHeight(rx,z)-.3f,z),new Vector3(1.3f+(i%3)*.45f,1+(i%4)*.3f,1.4f),i,stone);
            }
            // A 3 x 3 cluster of larger rocks starting at (5.5, -23), spaced 1.6 m in x and 1.4 m
            // in z; seeds 70 to 78 give each a distinct shape.
            for(int i=0;i<9;i++)
            {
                float x=5.5f+(i%3)*1.6f,z=-23-(i/3)*1.4f;
                LandscapeRock(new Vector3(x,GardenHeight(x,z)-.4f,z),new Vector3(2.4f,2.8f+(i%3)*1.1f,2.2f),70+i,stone);
            }
            Vector2[] treeSites={new Vector2(-19,-23),new Vector2(-6,-27),new Vector2(14,-17),new Vector2(15,4),
                new Vector2(-33,-14),new Vector2(-34,12),new Vector2(3,-38),new Vector2(-18,-43)};
            Vector3[] treeBases=new Vector3[treeSites.Length];
            for(int i=0;i<treeBases.Length;i++) treeBases[i]=new Vector3(treeSites[i].x,GardenHeight(treeSites[i].x,treeSites[i].y),treeSites[i].y);
            // Records every mesh filter present before the trees exist, so the following loop
            // counts only the renderers and triangles CreateSceneryTrees added.
            HashSet<int> landscapeBefore=new HashSet<int>();
            foreach(MeshFilter filter in UnityEngine.Object.FindObjectsOfType<MeshFilter>()) landscapeBefore.Add(filter.GetInstanceID());
            CountryYard.CreateSceneryTrees(treeBases);
            long landscapeTriangles=0; int landscapeRenderers=0;
            foreach(MeshFilter filter in UnityEngine.Object.FindObjectsOfType<MeshFilter>())
            {
                if(landscapeBefore.Contains(filter.GetInstanceID())) continue;
                landscapeRenderers++;
                // A submesh's triangle count is its index count divided by three.
                for(int sub=0;sub<filter.sharedMesh.subMeshCount;sub++) landscapeTriangles+=filter.sharedMesh.GetIndexCount(sub)/3;
            }
            Debug.Log("PAVILION_LEVEL2_TREES count="+treeBases.Length+" triangles="+landscapeTriangles+" renderers="+landscapeRenderers);
            Material bridgeStone=CourtyardStone(false);
            // The bridge slab crosses the river at z = 8, centred on the river line there and
            // spanning 7 m.
            StonePavingBox("溪上石桥",new Vector3(RiverX(8),.15f,8),new Vector3(7,.35f,2.2f),bridgeStone);
        }
        /// <summary>
        /// Deforms a copy of the sphere mesh into an irregular rock; the seed fixes both the shape
        /// and the orientation.
        /// </summary>
        void LandscapeRock(Vector3 at,Vector3 size,int seed,Material material)
        {
            GameObject rock=GameObject.CreatePrimitive(PrimitiveType.Sphere); rock.name="自然山石"; UnityEngine.Object.Destroy(rock.GetComponent<Collider>());
            Mesh mesh=UnityEngine.Object.Instantiate(rock.GetComponent<MeshFilter>().sharedMesh); Vector3[] vertices=mesh.vertices;
            for(int i=0;i<vertices.Length;i++)
            {
                // Scales each vertex radially by 0.78 to 1.23 using Perlin noise offset by the
                // seed, so the same seed always yields the same lumpy shape.
                Vector3 v=vertices[i]; float lump=.78f+.45f*Mathf.PerlinNoise(v.x*5+seed,v.z*5+v.y*2+seed*.33f);
                vertices[i]=v*lump;
            }
            mesh.vertices=vertices; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            rock.GetComponent<MeshFilter>().sharedMesh=mesh; rock.transform.position=at; rock.transform.localScale=size;
            // Rotation also follows from the seed: seed 5 gives Euler(5, 235, 5).
            rock.transform.rotation=Quaternion.Euler(seed%19,seed*47,seed%13); rock.GetComponent<Renderer>().sharedMaterial=material;
        }

        /// <summary>
        /// Self-test of rotation snapping, pointer targeting and the alignment cue; it works on
        /// scratch progress and clears done, consumed, placements and poses before returning.
        /// </summary>
        void ExerciseLocalRotationFeedback()
        {
            foreach(PavilionPart source in data.parts)
            {
                foreach(PavilionMatch match in source.matches)
                {
                    // Starts from a pickup rotation tilted 90 degrees; RotationOnGrid must flatten
                    // it to a pure yaw, which the up-vector check confirms.
                    Quaternion q=RotationOnGrid(source.id,match.target,Quaternion.Euler(90,37,0));
                    bool valid=false;
                    Require(Vector3.Dot(q*Vector3.up,Vector3.up)>.999f,"pickup retained flip");
                    // Eight 45-degree steps visit every grid yaw, so at least one of them must fit
                    // each listed match.
                    for(int presses=0;presses<8;presses++)
                    {
                        valid|=PavilionPlan.Fits(data,source.id,match.target,q);
                        Quaternion next=Quaternion.AngleAxis(45,Vector3.up)*q;
                        Require(Mathf.Abs(Quaternion.Angle(q,next)-45)<.01f,"rotation step");
                        q=next;
                    }
                    Require(valid,"45-degree rotation cannot reach matching interface");
                }
            }
            Debug.Log("PAVILION_ROTATE45_OK");
            // Installs the first column so the beams beside it become ready, then frames it
            // closely.
            done.Add(0); consumed.Add(0); placements.Add(new PavilionPlacement{source=0,slot=0,rotation=Quaternion.identity});
            Rebuild();
            focus=data.parts[0].position+data.groups[0].workOffset+Vector3.up; distance=5; pitch=25; yaw=180; PositionCamera();
            // Another incompatible socket may be the screen-nearest projection, while the carried piece
            // clearly belongs to the true matching slot.
            foreach(int wrongID in new[]{1,11})
            {
                // Pieces 1 and 11 are tried: with the pointer on the true slot's guide centre the
                // search must return that slot, and a point far off screen must return nothing.
                Pick(wrongID); Physics.SyncTransforms();
                int actualSlot=CurrentSlot(wrongID);
                GameObject actualHint=jointHints[actualSlot];
                Vector3 actualCue=actualHint.transform.TransformPoint(actualHint.GetComponent<MeshFilter>().sharedMesh.bounds.center);
                Vector2 realMouse=view.WorldToScreenPoint(actualCue);
                Require(FindInsertionTarget(realMouse)==actualSlot,"nearby incompatible socket stole target "+wrongID);
                Require(FindInsertionTarget(new Vector2(-1000,-1000))<0,"empty space captured socket");
                ReturnHeld();
            }
            done.Clear(); consumed.Clear(); placements.Clear(); poses.Clear(); Rebuild();
            // Main frame plus two short posts: two distinct joints, far apart in the inspection view.
            for(int id=0; id<16; id++){done.Add(id);consumed.Add(id);placements.Add(new PavilionPlacement{source=id,slot=id,rotation=Quaternion.identity});}
            // Installs the main ring parts 0 to 15 and short posts 17 and 21, leaving slots 18 and
            // 22 ready as two separate targets.
            foreach(int id in new[] {17,21}){done.Add(id);consumed.Add(id);placements.Add(new PavilionPlacement{source=id,slot=id,rotation=Quaternion.identity});}
            Rebuild();
            Pick(18);
            Require(jointHints.ContainsKey(18) && jointHints.ContainsKey(22),"two comparable joint hints missing");
            focus=(JointWorld(18)+JointWorld(22))*.5f; distance=12; pitch=50; yaw=180; PositionCamera();
            Physics.SyncTransforms();
            // Each matching hint must win when the pointer is on it, regardless of ID order.
            foreach(int id in new[] {22,18})
            {
                // Checks both slots in reverse id order, proving the nearer guide wins rather than
                // the lower id.
                GameObject actualHint=jointHints[id];
                Vector3 actualCue=actualHint.transform.TransformPoint(actualHint.GetComponent<MeshFilter>().sharedMesh.bounds.center);
                Require(FindInsertionTarget(view.WorldToScreenPoint(actualCue))==id,"nearest matching hint lost to ID order "+id);
            }
            int cues=rotationCueCount;
            // The steps below walk the cue rules: turning while not aiming hides nothing and plays
            // nothing; aiming at 18 with the yaw that fits slot 22 changes nothing; the fitting
            // yaw for 18 hides its guide and plays one cue; repeating it stays silent; leaving and
            // re-entering without turning stays silent; turning away restores the guide and
            // turning back plays again.
            selectedSlot=18; aiming=false; // begin outside
            // Uses the angle with which part 18 matches slot 22, which must not count as aligned
            // at slot 18.
            rotation=Quaternion.Euler(0,System.Array.Find(data.parts[18].matches,m=>m.target==22).angle,0);
            UpdateRotationFeedback(true);
            foreach(GameObject hint in jointHints.Values) Require(hint.activeSelf,"yard rotation hid a hint");
            Require(rotationCueCount==cues,"yard rotation made sound");
            aiming=true; UpdateRotationFeedback(true);
            Require(jointHints[22].activeSelf && jointHints[18].activeSelf && rotationCueCount==cues,"remote match triggered feedback");
            rotation=Quaternion.identity; UpdateRotationFeedback(true);
            Require(!jointHints[18].activeSelf && jointHints[22].activeSelf && rotationCueCount==cues+1,"local match feedback failed");
            UpdateRotationFeedback(true); Require(rotationCueCount==cues+1,"stable alignment repeated sound");
            aiming=false; UpdateRotationFeedback(false);
            Require(jointHints[18].activeSelf,"leaving joint retained hidden hint");
            UpdateRotationFeedback(true); Require(rotationCueCount==cues+1,"stale selected slot sounded in yard");
            aiming=true; UpdateRotationFeedback(false);
            Require(!jointHints[18].activeSelf && rotationCueCount==cues+1,"entering joint without rotation sounded");
            rotation=Quaternion.Euler(0,15,0); UpdateRotationFeedback(true);
            Require(jointHints[18].activeSelf,"turning away did not restore hint");
            rotation=Quaternion.identity; UpdateRotationFeedback(true);
            Require(rotationCueCount==cues+2,"realigning local joint did not sound");
            ReturnHeld(); done.Clear(); consumed.Clear(); placements.Clear(); poses.Clear(); Rebuild();
            Debug.Log("PAVILION_LOCAL_ROTATION_OK");
        }
        /// <summary>
        /// Counts installed parts that are not automatic; this is the step counter shown in the
        /// header.
        /// </summary>
        int VisibleInstalled {get{int n=0; foreach(int part in done) if(!data.parts[part].automatic)n++; return n;}}
        /// <summary>
        /// Installs the automatic closing parts 12, 35 and 36 once all of their members are
        /// installed, each as its own source with no rotation; Commit calls it after every
        /// placement.
        /// </summary>
        void CompleteAutomatic()
        {
            foreach(int id in new[] {12,35,36})
            {
                if(done.Contains(id))continue; bool members=true;
                foreach(int member in data.parts[id].members)members&=done.Contains(member);
                if(members){done.Add(id);consumed.Add(id);placements.Add(new PavilionPlacement{source=id,slot=id,rotation=Quaternion.identity});}
            }
        }
        /// <summary>
        /// Poses every installed ring member: when target is a crossing insertion (closing corner,
        /// upper post or upper connector) members follow InsertionPosition at the given progress,
        /// otherwise they return to their rest Position. A target of -1 resets the frame.
        /// </summary>
        void AnimateLooseFrame(int target,float progress)
        {
            foreach(PavilionPieceView view in builtRoot.GetComponentsInChildren<PavilionPieceView>())
            {
                if(PavilionPlan.RingBase(view.id)<0) continue;
                bool crossing = target>=0 && (PavilionPlan.ClosingCorner(done,target)>=0 || PavilionPlan.UpperPostInsertion(done,target) || PavilionPlan.UpperConnector(target));
                view.transform.position=crossing ? PavilionPlan.InsertionPosition(data,done,target,view.id,progress) : PavilionPlan.Position(data,done,view.id);
            }
        }
        /// <summary>
        /// Builds the main ring in seven different orders and checks readiness, horizontal entry,
        /// clear paths, saving and the last-post opening at each step.
        /// </summary>
        IEnumerable<object> ExerciseLooseFrame()
        {
            for(int scenario=1;scenario<=7;scenario++)
            {
                // Scenarios 1-5 leave each column in turn for last; 6 and 7 close the ring in fixed orders.
                int last=scenario<=5 ? scenario : scenario==6 ? 5 : 1;
                ReturnHeld(); done.Clear(); consumed.Clear(); placements.Clear(); poses.Clear(); Rebuild();
                // Start with the first column and both of its beams, then work round both branches.
                List<int> sequence=new List<int>{0,1,11};
                // Example for last = 3: the sequence becomes 0, 1, 11, 2, 3, 4, 5, 10, 9, 8, 7, 6;
                // one branch climbs from post 0, the other comes down from post 10, and post 6
                // closes the ring.
                for(int i=1;i<last;i++){sequence.Add(i*2);sequence.Add(i*2+1);}
                for(int i=5;i>last;i--){sequence.Add(i*2);sequence.Add(i*2-1);}
                sequence.Add(last*2);
                if(scenario==6) sequence=new List<int>{0,1,2,3,4,5,6,7,8,9,11,10};
                if(scenario==7) sequence=new List<int>{0,11,10,9,8,7,6,5,4,3,1,2};
                Require(sequence.Count==12,"branched frame sequence length");
                foreach(int id in sequence)
                {
                    Require(PavilionPlan.Ready(data,done,id),"branch dependency blocked "+id+" last="+last);
                    Vector3 start=PavilionPlan.Approach(data,done,id);
                    // Ring members must start level with their seat: the approach vector may have
                    // no vertical part.
                    Require(Mathf.Abs(start.y)<1e-5f,"post lowered vertically");
                    int blocker; Require(PavilionPlan.PathClear(data,done,id,start,out blocker),"horizontal insertion blocked "+id+" by "+blocker+" last="+last);
                    bool final=PavilionPlan.LastPost(done,id);
                    // With ten members in and a beam next, only that beam and the last post
                    // remain; picking the post now must be refused with its explanation and must
                    // not commit.
                    if(id%2==1 && done.Count==10)
                    {
                        // The last column must wait until the final beam is in.
                        Pick(last*2); Require(selectedSlot<0 && notice.Contains("最后安装"),"missing final-column order explanation");
                        Require(!Commit(),"last column installed before final beam");
                        ReturnHeld();
                        Require(PavilionPlan.ClosingCorner(done,id)<0,"last beam still opens the frame");
                        foreach(int installed in done)
                        {
                            foreach(float progress in new[] {0,.2f,.5f,1})
                                Require(PavilionPlan.InsertionPosition(data,done,id,installed,progress)==PavilionPlan.Position(data,done,installed),"last beam moves installed members");
                        }
                    }
                    if(final)
                    {
                        // Every member's displacement during the automatic opening for the last
                        // post is limited to 0.081 m.
                        Vector3[] opening=PavilionPlan.FinalPostOpening(data,id);
                        foreach(Vector3 motion in opening) Require(motion.magnitude<=.081f,"last post opens frame too far");
                        // For each beam and its two neighbouring posts, except the post being
                        // inserted, the overlap of the fitted ends along their horizontal axis
                        // must stay between 0 and 0.17 m while the frame opens.
                        for(int cornerMember=1;cornerMember<12;cornerMember+=2)
                        foreach(int side in new[] {cornerMember-1,(cornerMember+1)%12})
                        {
                            if(side==id)continue;
                            Vector3 axis=data.parts[cornerMember].position-data.parts[side].position; axis.y=0; axis.Normalize();
                            float tenon=Vector3.Dot(data.parts[cornerMember].fitOffset+opening[cornerMember]-data.parts[side].fitOffset-opening[side],axis);
                            Require(tenon>0 && tenon<.17f,"existing tenon disengaged during last post opening");
                        }
                        // Negative control: the same post moved rigidly along its approach, with
                        // no opening, must collide with some installed member.
                        bool rigidBlocked=false;
                        foreach(int installed in done)
                            rigidBlocked |= PavilionPlan.Collides(data.parts[id],PavilionPlan.Offset(data,done,id),data.parts[installed],PavilionPlan.Offset(data,done,installed),start);
                        Require(rigidBlocked,"rigid last-post collision negative control missing");
                        Pick(id); selectedSlot=id; rotation=Quaternion.identity;
                        // Half-animates the opening and cancels; every ring piece must then be
                        // back at its rest position.
                        AnimateLooseFrame(id,.5f); ReturnHeld();
                        foreach(PavilionPieceView piece in builtRoot.GetComponentsInChildren<PavilionPieceView>())
                            if(piece.id<12) Require(Vector3.Distance(piece.transform.position,PavilionPlan.Position(data,done,piece.id))<1e-4f,"cancel left loose frame displaced");
                    }
                    Pick(id); selectedSlot=id; rotation=Quaternion.identity;
                    // Only scenario 5 renders the opening, at five progress samples from 0 to 1.
                    if(final && scenario==5)
                    {
                        // Record the active motion from the actual install entry.
                        focus=PavilionPlan.Position(data,done,id)+Vector3.up*1.1f; distance=5; pitch=20; yaw=150; PositionCamera();
                        for(int step=0;step<5;step++)
                        {
                            float p=new[] {0,.2f,.4f,.7f,1}[step];
                            AnimateLooseFrame(id,p);
                            carried.transform.SetPositionAndRotation(PavilionPlan.InsertionPosition(data,done,id,id,p),rotation);
                            yield return null;RenderEvidence("last-post-"+step+".png");
                        }
                    }
                    Require(Commit(),"horizontal frame commit failed "+id);
                    PavilionSave snapshot=Snapshot(); Require(PavilionPlan.ValidSave(data,snapshot),"branched partial frame save rejected");
                    // After 0, 1 and 11 in scenarios 1 to 5, both beams at the first column are
                    // in; progress is reloaded from disk to prove this state is saved.
                    if(id==11 && scenario<=5)
                    {
                        // Both beams at the first column may go in first, and a reload must keep them.
                        Require(done.Contains(1)&&done.Count==3,"two beams not allowed at first column");
                        done.Clear(); consumed.Clear(); placements.Clear(); poses.Clear(); LoadProgress(); Rebuild();
                        Require(done.Count==3&&done.Contains(1)&&done.Contains(11),"two-sided preassembly reload lost");
                    }
                    yield return null;
                }
                // After twelve ring members the plan must be in batch 1 and the closure part 12
                // must have a clear assembly path.
                Require(batch==1 && done.Count==12,"main frame did not advance to tightening");
                int conflict; Require(PavilionPlan.AssemblyPath(data,done,12,out conflict),"70 percent frame cannot tighten");
                Debug.Log("PAVILION_HORIZONTAL_LAST_POST_OK "+(last*2)+" scenario="+scenario);
            }
            Home(); Debug.Log("PAVILION_LOOSE_70_PERCENT_OK: two branches, five last-post choices, horizontal paths, engaged joints during opening, cancellation and saves");
        }

        /// <summary>
        /// A part is offered in the yard when it is manual, not consumed, the build is unfinished
        /// and its delivery matches some part of the current batch, so a whole delivery appears at
        /// once even if some of it belongs to another batch.
        /// </summary>
        bool Available(int source)
        {
            PavilionPart part=data.parts[source];
            if(part.automatic || consumed.Contains(source) || batch>=PavilionPlan.Batches.Length)return false;
            foreach(PavilionPart item in data.parts)if(item.batch==batch && item.delivery==part.delivery) return true;
            return false;
        }
        Quaternion RotationOnGrid(int source,int slot,Quaternion current)
        {
            if(source==73) return Quaternion.identity; // the round cap has no orientation
            float anchor=0;
            // With a slot, yaw is measured from that slot's match angle; with slot -1 the anchor
            // stays 0.
            if(slot>=0) // compare rotations relative to the live slot
                foreach(PavilionMatch match in data.parts[source].matches) if(match.target==slot) {anchor=match.angle;break;}
            // Snaps yaw to 45-degree steps from the anchor and drops pitch and roll. Example:
            // anchor 30, current yaw 100: DeltaAngle gives 70, 70/45 = 1.56 rounds to 2, result
            // yaw 30 + 90 = 120.
            return Quaternion.Euler(0,anchor+Mathf.Round(Mathf.DeltaAngle(anchor,current.eulerAngles.y)/45)*45,0);
        }
        /// <summary>
        /// Returns the lowest-id slot that is ready and shape-matches the source, or -1 when none
        /// does.
        /// </summary>
        int CurrentSlot(int source)
        {
            foreach(PavilionPart p in data.parts)if(PavilionPlan.Ready(data,done,p.id)&&PavilionPlan.ShapeMatches(data,source,p.id))return p.id;
            return -1;
        }
        Quaternion YardRotation(int id)
        {
            PavilionPart part=data.parts[id];
            if(part.action>0)return Quaternion.identity; // action linkages are not stock items
            // Upright posts, even ids below 12 and odd ids 17 to 27, lie on their side in the
            // yard, rolled 90 degrees about z.
            if(id<12 && id%2==0 || id>=17 && id<=27 && id%2==1) return Quaternion.Euler(0,0,90); // 正立供料
            // Parts outside any assembly group are simply turned -45 degrees.
            if(part.group<0)return Quaternion.Euler(0,-45,0);
            float best=float.PositiveInfinity; Quaternion result=Quaternion.identity;
            // Others try 24 yaws in 15-degree steps and keep the one giving the smallest z depth,
            // so the piece takes little room in a yard row; a later yaw must beat the best by 1 mm
            // to replace it.
            for(int degrees=0;degrees<360;degrees+=15)
            {
                Quaternion q=Quaternion.Euler(0,degrees,0); Bounds b=RotatedBounds(id,q,Vector3.zero);
                if(b.size.z<best-.001f){best=b.size.z;result=q;}
            }
            return result;
        }
        void RefreshHints()
        {
            foreach(KeyValuePair<int,GameObject> item in ghosts)
            {
                // The answer ghost of the selected slot shows when help was asked or when a frame
                // lift is held; a whole-placement piece activates every matching ghost but only as
                // an invisible click target, its renderer off.
                bool outline=held>=0 && item.Key==selectedSlot && (helpOutline || data.parts[held].action==2);
                bool whole=held>=0 && PavilionPlan.WholePlacement(held) && PavilionPlan.ShapeMatches(data,held,item.Key);
                item.Value.SetActive(outline||whole); item.Value.GetComponent<Renderer>().enabled=!whole;
                item.Value.GetComponent<Collider>().enabled=outline||whole;
            }
            RefreshJointHints();
        }
        /// <summary>
        /// World point treated as the joint of a slot; joint guides, screen targeting, the approach
        /// line and the close-up camera all use it.
        /// </summary>
        Vector3 JointWorld(int slot)
        {
            PavilionPart p=data.parts[slot]; if(PavilionPlan.WholePlacement(slot)) return PavilionPlan.Position(data,done,slot);
            Vector3 offset=PavilionPlan.Offset(data,done,slot);
            // A type 1 action takes the joint of its second member.
            if(p.action==1) return JointWorld(p.members[1]);
            if(p.action>0)return p.position+offset;
            // Vertical posts first use their ground seat, not a horizontal mortise against air.
            if((slot==0 && done.Count==0) || (ShortPost(slot) && !done.Contains(18+4*PavilionPlan.UpperPair(slot))))
            {Bounds b=meshes[slot].bounds;return p.position+offset+new Vector3(0,b.min.y,0);}
            // The mate is the neighbour this slot connects to: ring members ask FrameMate; slots
            // 18 to 28 use the previous id; slots 29 to 34 map to 17 + 2 × (slot − 29), so 29 → 17
            // and 34 → 27; others use their first support.
            int mate=-1; if(PavilionPlan.RingBase(slot)>=0)mate=PavilionPlan.FrameMate(done,slot);
            else if(slot>17&&slot<=28) mate=slot-1; else if(slot>=29&&slot<=34) mate=17+2*(slot-29);
            else if(p.supports.Length>0) mate=p.supports[0];
            if(mate<0)return p.position+offset; PavilionPart support=data.parts[mate];
            // Stage 1 parts and parts whose name contains the short-post term sit on the mate's
            // axis height at their own x,z, and that seat is their joint.
            Vector3 sharedAxis=support.position; sharedAxis.y=p.stage==1||p.name.Contains("短柱") ? support.position.y : p.position.y;
            Vector3 seat=(p.stage==1||p.name.Contains("短柱")) ? new Vector3(p.position.x,sharedAxis.y,p.position.z) : p.position;
            if(p.stage==1||p.name.Contains("短柱")) return seat+offset;
            // Otherwise finds the vertex nearest the mate's axis point and averages every vertex
            // within 0.025 squared-distance of that minimum, giving a point on the end nearest the
            // mate.
            float best=float.PositiveInfinity; Vector3 answer=p.position;
            foreach(Vector3 local in p.vertices){Vector3 world=local+p.position;float d=(world-sharedAxis).sqrMagnitude;if(d<best){best=d;answer=world;}}
            Vector3 sum=Vector3.zero; int count=0;
            foreach(Vector3 local in p.vertices){Vector3 world=local+p.position;if((world-sharedAxis).sqrMagnitude<=best+.025f){sum+=world;count++;}}
            return (count>0?sum/count:answer)+offset;
        }
        /// <summary>
        /// Yaw for the close-up camera: it sits beyond the part on the side away from its mate (or
        /// the opposite side for stage 1 and short posts), swung 25 degrees off the member axis and
        /// looking back at the joint; with no mate it defaults to 24.
        /// </summary>
        float JointYaw(int slot) {
            int part=data.parts[slot].action==1 ? data.parts[slot].members[1] : slot;
            PavilionPart p=data.parts[part];
            int mate=-1; if(part<12&&done.Count>0)mate=PavilionPlan.FrameMate(done,part); else if(part>17&&part<=28)mate=part-1; else if(part>=29&&part<=34)mate=17+2*(part-29);
            if(mate<0)return 24;
            Vector3 along=p.position-data.parts[mate].position; along.y=0; if(p.stage==1||p.name.Contains("短柱"))along=-along;
            along=Quaternion.Euler(0,25,0)*along.normalized; return Mathf.Atan2(-along.x,-along.z)*Mathf.Rad2Deg;
        }
        /// <summary>
        /// Decides whether the pointer can target a slot: whole-placement slots need a direct hit
        /// on their active ghost, others a visible joint point near the pointer.
        /// </summary>
        bool NearJoint(int slot,Vector2 mouse)
        {
            if(PavilionPlan.WholePlacement(slot) && ghosts.TryGetValue(slot,out GameObject whole) && whole.activeSelf)
            {
                RaycastHit g;
                return Physics.Raycast(view.ScreenPointToRay(mouse),out g,100) && g.collider==whole.GetComponent<Collider>();
            }
            Vector3 world = JointWorld(slot); Vector3 v=view.WorldToScreenPoint(world);
            // Only joint points in front of the camera and within 100 screen pixels of the pointer
            // qualify.
            if(v.z<=0 || Vector2.Distance(v,mouse)>100) return false;
            // Screen distance is only a shortlist: the nearest placement must be un-occluded, not a projected
            // endpoint on a different nearby beam.
            Vector3 toCue=world-view.transform.position; RaycastHit blocker;
            // A hit more than 0.4 m from the joint counts as occlusion; hits close to the joint,
            // such as the joint's own wood, do not reject it.
            if(Physics.Raycast(view.transform.position,toCue.normalized,out blocker,toCue.magnitude-.02f) &&
               Vector3.Distance(blocker.point,world)>.4f) return false;
            return true;
        }
        /// <summary>
        /// Among ready, shape-matching, targetable slots, returns the one whose joint guide centre
        /// is nearest the pointer on screen, or -1.
        /// </summary>
        int FindInsertionTarget(Vector2 mouse)
        {
            // The fit gauge in a target slot, not the whole candidate beam, is what shows the alignment.
            int best=-1; float bestDistance=float.PositiveInfinity;
            foreach(PavilionPart p in data.parts)
                if(PavilionPlan.Ready(data,done,p.id) && PavilionPlan.ShapeMatches(data,held,p.id) && NearJoint(p.id,mouse))
                {
                    // The visible target is the fit gauge, not the far endpoint of a long column/beam.
                    float distance=Vector2.Distance(view.WorldToScreenPoint(JointWorld(p.id)),mouse);
                    if(jointHints.TryGetValue(p.id,out GameObject cue))
                    {
                        Mesh shape=cue.GetComponent<MeshFilter>().sharedMesh;
                        Vector3 gauge=view.WorldToScreenPoint(cue.transform.TransformPoint(shape.bounds.center));
                        if(gauge.z>0) distance=Vector2.Distance(gauge,mouse);
                    }
                    // A candidate must be more than 0.01 pixel closer to take over; within that
                    // tolerance the slot already selected keeps the target.
                    if(distance<bestDistance-.01f || (Mathf.Abs(distance-bestDistance)<=.01f && p.id==selectedSlot)){bestDistance=distance;best=p.id;}
                }
            return best;
        }
        /// <summary>
        /// Upright posts are the even ids below 12 and the odd ids 17 to 27; ShortPost keeps only
        /// the latter range.
        /// </summary>
        bool UprightPost(int id)
        { return id<12&&id%2==0 || id>=17&&id<=27&&id%2==1; }
        bool ShortPost(int id)
        { return id>=17&&id<=27&&id%2==1; }
        string BlockedPickReason(int id)
        {
            if(id<12 && UprightPost(id) && CurrentSlot(id)<0) {
                // Counts the installed posts of this ring, ids start, start+2 … start+10, six in
                // all.
                int installed=0, start=PavilionPlan.RingBase(id);
                for(int other=start;other<start+12;other+=2) if(done.Contains(other))installed++;
                // Five of six posts in place while this one has no ready slot means it is the last
                // post, which must wait for the remaining beams.
                if(installed==5) return "这根立柱要最后安装。请先放回立柱，装好剩下的横梁，再接入这根立柱。";
            }
            if(ShortPost(id) && CurrentSlot(id)<0)
                return "这根短柱的榫口与当前安装位不匹配。请先换另一类短柱，或完成当前圈梁。";
            return null;
        }
        void GuidePickedPart()
        {
            // First pick of an empty build: a main-ring post with a slot gets the camera framed on
            // that slot and the help outline at once.
            if(done.Count==0 && held>=0 && held<12 && UprightPost(held) && selectedSlot >= 0)
            {
                focus=PavilionPlan.Position(data,done,selectedSlot); distance=10; pitch=32; yaw=180; inspectJoint=false;
                helpOutline=true; RefreshHints(); PositionCamera();
                notice="先在组装区立起第一根柱子：对准绿色安装位置，按住左键安装。"; return;
            }
            if(held==73) {notice="宝塔头是外套帽，无需旋转；对准顶部的完整半透明模型直接落装。";return;}
            if(PavilionPlan.EavesTie(held)) {notice="六根檐口联系木通用。指向整根半透明落位模型，旋转对齐后放到承托位置。";return;}
            string blocked=BlockedPickReason(held);
            if(blocked!=null) {notice=blocked;return;}
            if(ShortPost(held) && selectedSlot>=0)
                notice="先拼三组短柱和小梁。每组可先立左柱或右柱，再插梁，另一根柱横向接入。";
        }
        void ClearJointHints()
        {
            // Each guide owns its mesh, an instantiated copy or a clipped section, so the mesh is
            // destroyed with it; objects are deactivated first because Destroy only takes effect
            // at the end of the frame.
            foreach(GameObject hint in jointHints.Values) if(hint){Destroy(hint.GetComponent<MeshFilter>().sharedMesh);hint.SetActive(false);Destroy(hint);}
            jointHints.Clear();
            foreach(GameObject hint in locationHints.Values) if(hint){hint.SetActive(false);Destroy(hint);}
            locationHints.Clear();
        }
        /// <summary>
        /// Clips a convex polygon against one axis-aligned plane, keeping points whose coordinate
        /// is at least the limit (lower) or at most it; crossing edges get an interpolated point.
        /// </summary>
        static List<Vector3> ClipJointPolygon(List<Vector3> polygon,int axis,float limit,bool lower)
        {
            List<Vector3> result=new List<Vector3>();
            // An empty polygon stays empty, which lets earlier clips that removed everything fall
            // through.
            if(polygon.Count==0)return result;
            Vector3 prev=polygon[polygon.Count-1];
            float prevDistance=lower ? prev[axis]-limit : limit-prev[axis];
            foreach(Vector3 current in polygon)
            {
                float currentDistance=lower ? current[axis]-limit : limit-current[axis];
                // Example: prev 0.2 inside, current 0.1 outside (distance -0.1): the new point
                // lies t = 0.2 / 0.3 ≈ 0.667 along the edge.
                if((prevDistance>=0)!=(currentDistance>=0))
                    result.Add(Vector3.Lerp(prev,current,prevDistance/(prevDistance-currentDistance)));
                if(currentDistance>=0)result.Add(current);
                prev=current;prevDistance=currentDistance;
            }
            return result;
        }
        /// <summary>
        /// Cuts the part's triangles down to the piece inside a 0.9 m cube around the joint centre,
        /// given in part-local coordinates.
        /// </summary>
        static Mesh JointSection(PavilionPart part,Vector3 center)
        {
            List<Vector3> vertices=new List<Vector3>();
            List<int> indices=new List<int>();
            // Keep only the connection end, even for long tie beams and angled bracket arms.
            const float endLength=.45f;
            // Each triangle is clipped on its own by six planes; triangles wholly outside vanish.
            for(int t=0;t<part.triangles.Length;t+=3)
            {
                List<Vector3> polygon=new List<Vector3>{part.vertices[part.triangles[t]],part.vertices[part.triangles[t+1]],part.vertices[part.triangles[t+2]]};
                for(int axis=0;axis<3;axis++)
                {
                    polygon=ClipJointPolygon(polygon,axis,center[axis]-endLength,true);
                    polygon=ClipJointPolygon(polygon,axis,center[axis]+endLength,false);
                }
                if(polygon.Count<3)continue;
                int first=vertices.Count;
                // Vertices are pushed 2.5 percent away from the joint centre so the guide sits
                // just outside the wood surfaces.
                foreach(Vector3 v in polygon)vertices.Add(center+(v-center)*1.025f);
                // Fan triangulation works because clipping a triangle by planes always leaves a
                // convex polygon.
                for(int i=1;i+1<polygon.Count;i++){indices.Add(first);indices.Add(first+i);indices.Add(first+i+1);}
            }
            // 32-bit indices since a long part can leave many clipped triangles.
            Mesh section=new Mesh(); section.name="待装件接头截段"; section.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
            section.SetVertices(vertices); section.SetTriangles(indices,0); section.RecalculateNormals(); section.RecalculateBounds();
            return section;
        }
        /// <summary>
        /// Recreates every joint guide for the held piece: one per ready, shape-matching slot, plus
        /// ring guides for short posts.
        /// </summary>
        void RefreshJointHints()
        {
            ClearJointHints();
            // No joint guides while nothing, or a whole group action, is carried.
            if(held<0 || data.parts[held].action>0) { rotationAlignedSlots.Clear(); return; }
            // The guide material is created once and kept, with culling off so both faces of the
            // clipped sections show.
            if(!jointHintMaterial)
            {
                // Faint colour without casting a misleading shadow mass.
                jointHintMaterial=Transparent("绿色透明接头",new Color(.12f,1,.3f,.16f));jointHintMaterial.SetFloat("_Cull",(float)UnityEngine.Rendering.CullMode.Off);
            }
            foreach(PavilionPart slot in data.parts)
            {
                // Action slots get no guide; only ready slots that accept the held piece's shape
                // do.
                if(slot.action!=0||!PavilionPlan.Ready(data,done,slot.id)||!PavilionPlan.ShapeMatches(data,held,slot.id))continue;
                Vector3 placement=PavilionPlan.Position(data,done,slot.id);
                // Whole-placement slots preview the full part mesh; others get only the clipped
                // end, with the joint converted to part-local coordinates by subtracting the
                // placement position.
                Mesh guide=PavilionPlan.WholePlacement(slot.id) ? UnityEngine.Object.Instantiate(meshes[slot.id])
                    : JointSection(slot,JointWorld(slot.id)-placement);
                // A clip that left nothing is discarded without creating a guide.
                if(guide.vertexCount==0){UnityEngine.Object.Destroy(guide);continue;}
                GameObject cue=new GameObject("绿色安装接头 / "+slot.id); cue.transform.SetParent(guideRoot);
                cue.transform.position=placement;
                cue.AddComponent<MeshFilter>().sharedMesh=guide; MeshRenderer renderer=cue.AddComponent<MeshRenderer>(); renderer.sharedMaterial=jointHintMaterial;
                renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
                jointHints[slot.id]=cue;
                // Short posts also get a circular location guide at each matching slot.
                if(ShortPost(held))
                {
                    // Ring guide: 48 points on a 0.4 m circle, lifted 2.5 cm above the joint and
                    // drawn as a closed loop.
                    GameObject location=new GameObject("短柱安装位置 / "+slot.id);location.transform.SetParent(guideRoot);
                    LineRenderer circle=location.AddComponent<LineRenderer>();circle.sharedMaterial=good;
                    circle.startWidth=circle.endWidth=.025f;circle.loop=true;circle.positionCount=48;
                    Vector3 center=JointWorld(slot.id)+Vector3.up*.025f;
                    for(int i=0;i<48;i++){float a=Mathf.Deg2Rad*360*i/48;circle.SetPosition(i,center+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*.4f);}
                    locationHints[slot.id]=location;
                }
            }
            // Rechecks alignment without sound, so a slot already aligned hides its fresh guide
            // immediately.
            UpdateRotationFeedback(false);
        }
        /// <summary>
        /// Colour rule: good when the piece fits, the held colour when only the shape matches, bad
        /// otherwise; the sphere's collider is disabled so it never intercepts raycasts.
        /// </summary>
        void SetMarker(Vector3 at,bool fits,bool shape)
        {
            if(!jointMarker){jointMarker=GameObject.CreatePrimitive(PrimitiveType.Sphere);jointMarker.name="局部接口反馈";jointMarker.transform.localScale=Vector3.one*.035f;jointMarker.GetComponent<Collider>().enabled=false;}
            jointMarker.SetActive(true);jointMarker.transform.position=at;jointMarker.GetComponent<Renderer>().sharedMaterial=fits?good:shape?heldMat:bad;
        }
        void HideMarker(){if(jointMarker)jointMarker.SetActive(false);}
        /// <summary>
        /// For a lift the target counts as hit when the ray reaches the selected ghost's collider
        /// or the plinth object named in BuildFixedPlatform.
        /// </summary>
        bool LiftTargetHit(Ray ray,int slot)
        {
            RaycastHit hit; if(!Physics.Raycast(ray,out hit,100)) return false;
            GameObject ghost; return (ghosts.TryGetValue(slot,out ghost) && hit.collider==ghost.GetComponent<Collider>()) || hit.collider.gameObject.name=="固定台基";
        }
        /// <summary>
        /// Per-frame handling of a held piece: chooses the target, places the carried copy, updates
        /// guides, marker, line and notice, advances the press and commits or drops. heldButton
        /// lets tests stand in for the real mouse button.
        /// </summary>
        void UpdateInsertion(Ray ray,bool cameraMove,bool rotated=false,bool? heldButton=null)
        {
            // While a press has progressed and the button is down, the target search below is
            // skipped, which keeps the target fixed even when the pointer leaves it.
            bool buttonDown=heldButton ?? Input.GetMouseButton(0),animating=press.progress>0 && buttonDown;
            // Reset crossing members between frames; the last post sets its own positions below.
            AnimateLooseFrame(-1,0);
            // aiming starts as "already animating" and is extended below only when the pointer
            // finds a target.
            aiming=animating; HideMarker();
            if(!animating && !OverUI()&&!cameraMove)
            {
                if(data.parts[held].action==2)
                {
                    // A frame lift does not search by joints; it aims only while the ray hits its
                    // preview or the plinth.
                    aiming=selectedSlot>=0 && LiftTargetHit(ray,selectedSlot); // pickup-time hit selects the frame
                }
                else
                {
                    // Targeting happens by pointing alone; a change of target resets the path
                    // cache, re-snaps the rotation to that slot's match angle and cancels the
                    // press.
                    int nextTarget=FindInsertionTarget(Input.mousePosition);
                    if(nextTarget>=0) { // aim chooses the installation; no F keypress
                        if(selectedSlot!=nextTarget) {selectedSlot=nextTarget;checkedSlot=-1;rotation=RotationOnGrid(held,selectedSlot,rotation);press.Cancel();RefreshHints();}
                        aiming=true;
                    }
                }
                // Seeing the required target is enough; hovering on its ghost is optional, never a separate "press F".
                if(!aiming && helpOutline && selectedSlot>=0 && ghosts.TryGetValue(selectedSlot,out GameObject target)) if(Physics.Raycast(ray,out RaycastHit targetHit,100) && targetHit.collider==target.GetComponent<Collider>()) aiming=true;
            }
            // Guides update before validity is computed, so a newly aligned slot hides its guide
            // in the same frame.
            UpdateRotationFeedback(rotated);
            bool shapeMatches=selectedSlot>=0 && PavilionPlan.ShapeMatches(data,held,selectedSlot);
            // valid needs aiming, matching shape, an exact fit at the current rotation and a ready
            // slot.
            bool fits=shapeMatches && PavilionPlan.Fits(data,held,selectedSlot,rotation), valid=aiming && fits && PavilionPlan.Ready(data,done,selectedSlot);
            // PathClear runs once per newly selected slot and is reused while the slot stays the
            // same; it is never recomputed mid-animation.
            if(!animating && valid && checkedSlot!=selectedSlot)
            {checkedSlot=selectedSlot;pathClear=PavilionPlan.PathClear(data,done,selectedSlot,PavilionPlan.Approach(data,done,selectedSlot),out int blocker);}
            valid=valid && pathClear;
            if(aiming)
            {
                PavilionPart slot=data.parts[selectedSlot];
                if(!fits) SetMarker(JointWorld(selectedSlot),valid,shapeMatches);
                // Carried pose: the insertion position along the approach at the current progress
                // (0 while invalid), plus PavilionPlan.MatchOffset for this source, slot and
                // rotation.
                carried.transform.SetPositionAndRotation(PavilionPlan.InsertionPosition(data,done,selectedSlot,selectedSlot,valid?press.progress:0)+PavilionPlan.MatchOffset(data,held,selectedSlot,rotation),rotation);
                if(valid) AnimateLooseFrame(selectedSlot,press.progress);
                // The approach line is hidden for the cap, eaves ties, type 1 actions, closing
                // corners and zero-length approaches.
                direction.enabled=fits && selectedSlot!=73 && !PavilionPlan.EavesTie(selectedSlot) &&
                    slot.action!=1 && PavilionPlan.ClosingCorner(done,selectedSlot)<0 && PavilionPlan.Approach(data,done,selectedSlot).sqrMagnitude>0;
                // Draws from the approach start point into the joint, showing the direction the
                // tenon must travel.
                direction.SetPosition(0,JointWorld(selectedSlot)+PavilionPlan.Approach(data,done,selectedSlot)); direction.SetPosition(1,JointWorld(selectedSlot));
                // Notice priority: wrong shape, then rotation, then blocked path, then a message
                // per slot kind.
                notice=!shapeMatches?"这个接口与手中构件不匹配，观察榫头形状后换一件试试。":!fits?"接头形状相符，方向还没对齐。Q/E转45°。":!pathClear?"进入路径被挡住，先检查承托和装配顺序。":selectedSlot==73?"宝塔头无需旋转。按住左键，从上方套住屋顶。":slot.action==2?"底座落位预览：按住左键，框架低位吊装并落座。":PavilionPlan.EavesTie(selectedSlot)?"对准整根半透明模型，按住左键放到承托位置。":
                    PavilionPlan.TwoEndBeam(selectedSlot)?"两端对准承托座。按住左键，从上方低位落入。":PavilionPlan.UpperConnector(selectedSlot)?"连接三组上架：按住左键，抬起让位、连接梁进入、靠拢并落座。":PavilionPlan.LastPost(done,selectedSlot)?"最后一柱：木架短暂让位，接入后自动复位到位。":"接口对齐。按住左键安装到位，无需另行收紧。";
            }
            else
            {
                direction.enabled=false;
                if(inspectJoint)
                {
                    // Manual inspection: show the actual direction a tenon must slide instead of snapping it home.
                    int matched=CurrentSlot(held);
                    // Close-up mode parks the piece at the start of its matching slot's approach,
                    // or at its yard pose when no slot matches.
                    carried.transform.position=matched>=0 ? PavilionPlan.InsertionPosition(data,done,matched,matched,0)+PavilionPlan.MatchOffset(data,held,matched,rotation) : poses[held].position;
                }
                else
                {
                    // Free carry follows a horizontal plane at the selected joint's height,
                    // clamped to 0.65–6 m, or at 1 m with no slot.
                    float groundOrHandHeight=selectedSlot>=0?JointWorld(selectedSlot).y:1f;
                    Plane floor=new Plane(Vector3.up,Vector3.up*Mathf.Clamp(groundOrHandHeight,.65f,6));
                    // The hit is capped at 40 m along the ray so grazing rays keep the piece
                    // within view.
                    if(floor.Raycast(ray,out float enter)) carried.transform.position=ray.GetPoint(Mathf.Min(enter,40));
                }
                carried.transform.rotation=rotation;
            }
            // A blocked-pick explanation overrides any other notice while it applies.
            string lockReason=BlockedPickReason(held); if(lockReason!=null)notice=lockReason;
            carried.GetComponent<Renderer>().sharedMaterial=Wood(held);
            // Groups pose their members along the group motion at the current progress, or at rest
            // while invalid.
            if(data.parts[held].action>0)AnimateAssembly(carried,held,valid?press.progress:0,woods[0]);
            // Progress grows by deltaTime over this divisor: 8.3 for the plinth-top lift, 5 for
            // other group actions, closing corners and upper connectors, 2 for ordinary joints; a
            // divisor of 2 means two seconds of holding per unit of progress.
            bool complete=press.Tick(buttonDown,selectedSlot,valid,Time.deltaTime/(
                data.parts[held].action==2 && data.parts[held].group==0 ? 8.307693f :
                data.parts[held].action>0 || (selectedSlot>=0 && (PavilionPlan.ClosingCorner(done,selectedSlot)>=0 || PavilionPlan.UpperConnector(selectedSlot)))? 5 : 2));
            // A completed press commits and skips the drop check for this frame.
            if(complete) { Commit(); return; }
            // A plain click while not aimed tries to set the piece down in the yard, but only once
            // the press no longer needs a release.
            if(!aiming && !OverUI() && !cameraMove && Input.GetMouseButtonDown(0) && !press.needsRelease) TryDrop(ray);
        }

        /// <summary>
        /// Self-test of the upper frame built directly on the main ring, with every upper slot
        /// filled by an interchangeable source, plus save upgrade and reload.
        /// </summary>
        IEnumerable<object> ExerciseUpperOnFrame()
        {
            PavilionAssemblyGroup main=data.groups[0],upper=data.groups[1];
            Require(Mathf.Abs(main.workOffset.x-upper.workOffset.x)<.001f && Mathf.Abs(main.workOffset.z-upper.workOffset.z)<.001f,"upper frame still in a separate yard");
            Require(GameObject.Find("上架预拼区")==null,"separate upper yard remains");
            for(int id=0;id<16;id++){done.Add(id);consumed.Add(id);placements.Add(new PavilionPlacement{source=id,slot=id,rotation=Quaternion.identity});}
            Rebuild();
            // Fill every upper slot with an interchangeable source piece of the same kind.
            for(int slot=17;slot<35;slot++)
            {
                // Source for each slot: odd posts below 25 take slot+4, odd posts from 25 take
                // slot−8, beams take slot+2 with 28 → 18, and cantilevers 29–34 take 63−slot.
                // Examples: 17 ← 21, 27 ← 19, 29 ← 34.
                int source=slot<=28?(slot%2==1?(slot<25?slot+4:slot-8):(slot==28?18:slot+2)):63-slot;
                // Short posts must have three matches, the other upper pieces six.
                Require(data.parts[source].matches.Length==(slot%2==1&&slot<=27?3:6),"upper identical pieces not interchangeable");
                PavilionMatch match=System.Array.Find(data.parts[source].matches,m=>m.target==slot);
                Require(match!=null,"missing upper interchange pair");
                Pick(source);selectedSlot=slot;rotation=Quaternion.Euler(0,match.angle,0);
                int blocker; Require(PavilionPlan.PathClear(data,done,slot,data.parts[slot].approach,out blocker),"upper-on-main path blocked "+slot+" by "+blocker);
                Require(Commit(),"upper interchangeable member rejected "+slot);
                if(slot==17)
                {
                    focus=PavilionPlan.Position(data,done,slot);distance=12;pitch=28;PositionCamera();
                    yield return null;RenderEvidence("upper-on-main-first-post.png");
                }
            }
            PavilionSave legacy=Snapshot(); legacy.version=8;
            // A snapshot relabelled as save format 8 must upgrade to format 9 and leave the input
            // object unchanged.
            PavilionSave upgraded=PavilionPlan.UpgradeV08(data,legacy); Require(upgraded!=null && upgraded.version==9 && legacy.version==8,"old progress upgrade failed or mutated original");
            done.Clear();consumed.Clear();placements.Clear();poses.Clear();LoadProgress();Rebuild();
            Require(done.Count==34&&consumed.Count==34,"upper swaps lost after reload");
            foreach(int end in new[] {35,36})
            {
                Pick(end);selectedSlot=end;rotation=Quaternion.identity;
                Require(Commit(),"upper close/seat blocked "+end);
                yield return null;
            }
            Require(PavilionPlan.Ready(data,done,16),"combined lift unavailable after direct upper assembly");
            focus=data.parts[16].position+main.workOffset;distance=17;pitch=30;PositionCamera();
            yield return null;RenderEvidence("upper-on-main-seated.png");
            done.Clear();consumed.Clear();placements.Clear();poses.Clear();Rebuild();SaveProgress(false);Home();
            Debug.Log("PAVILION_UPPER_ON_MAIN_OK: two short-post types; six ring beams interchangeable; six cantilevers interchangeable; direct upper assembly, seating and save upgrade");
        }
        IEnumerable<object> ExerciseMatching()
        {
            Require(stock.Count==12,"main frame not delivered together");
            Require(data.parts[0].edgeVertices.Length>40,"mortise edges missing");
            Require(data.parts[29].edgeVertices.Length==24,"box has tessellation diagonals");
            Require(edgeMaterial.shader.isSupported,"edge shader unsupported");
            foreach(GameObject answer in ghosts.Values)Require(!answer.activeSelf,"answer ghost visible before help");
            // Part 3 has no ready slot yet: it can be held for inspection, Commit must refuse it,
            // and returning it must leave the stock intact.
            Pick(3);Require(held==3 && selectedSlot<0,"cannot inspect wrong future piece");
            rotation=Quaternion.identity; Require(!Commit(),"wrong shape accepted");
            ReturnHeld();Require(stock.Count==12&&stock[3].activeSelf,"wrong trial consumed material");
            Pick(2);selectedSlot=0;
            PavilionMatch interchange=System.Array.Find(data.parts[2].matches,m=>m.target==0);
            Require(interchange!=null,"identical columns cannot interchange");
            // Column 2 fits slot 0 only at its match angle; 15 degrees off must be refused.
            rotation=Quaternion.Euler(0,interchange.angle+15,0);Require(!Commit(),"wrong interchange orientation accepted");
            rotation=Quaternion.Euler(0,interchange.angle,0);Require(Commit(),"correct interchangeable column rejected");
            // After the swap slot 0 is done, source 2 is consumed, and source 0 remains on offer.
            Require(done.Contains(0)&&consumed.Contains(2)&&!consumed.Contains(0)&&stock.ContainsKey(0)&&!stock.ContainsKey(2),"interchange inventory duplicated or lost");
            done.Clear();consumed.Clear();placements.Clear();poses.Clear();LoadProgress();Rebuild();
            Require(done.Contains(0)&&consumed.Contains(2)&&placements.Count==1&&placements[0].slot==0&&placements[0].source==2,"interchange lost after reload");
            // A save listing the same mapping twice must fail validation.
            PavilionSave duplicate=Snapshot();duplicate.placements.Add(new PavilionPlacement{slot=0,source=2,rotation=rotation});
            Require(!PavilionPlan.ValidSave(data,duplicate),"duplicate mapping accepted");
            Pick(1);selectedSlot=1;rotation=Quaternion.identity;
            FocusJoint();
            carried.transform.SetPositionAndRotation(PavilionPlan.Position(data,done,1)+data.parts[1].approach*.7f,rotation);
            focus=JointWorld(1);distance=2.6f;pitch=14;PositionCamera();
            Physics.SyncTransforms();
            yield return null; RenderEvidence("joint-lines-on.png");
            yaw+=55;PositionCamera();RenderEvidence("joint-lines-side.png");
            // Renders with lines on, from the side, and with lines off, then turns them back on.
            yaw-=55;PositionCamera();ToggleEdges();RenderEvidence("joint-lines-off.png");
            ToggleEdges();Require(NearJoint(1,view.WorldToScreenPoint(JointWorld(1))),"local joint cannot be targeted");
            Require(!NearJoint(1,new Vector2(-200,-200)),"distant mouse auto-snaps");
            Require(!helpOutline,"joint inspection exposed answer ghost");FocusTarget();
            Require(helpOutline && ghosts[1].activeSelf,"explicit help missing");
            ReturnHeld();Require(!helpOutline && !ghosts[1].activeSelf,"cancel retained answer ghost");
            done.Clear();consumed.Clear();placements.Clear();poses.Clear();Rebuild();
            SaveProgress(false);Home();Debug.Log("PAVILION_MATCHING_AND_FEATURE_EDGES_OK");
        }

        // ------------ Courtyard environment ------------
        void BuildEnvironment()
        {
            BuildCourtyard();
        }

        /// <summary>
        /// Creates the GUI styles once; GUI.skin can only be read inside OnGUI, which is why this
        /// runs from there.
        /// </summary>
        void Styles()
        {
            if(title!=null) return;
            text=new GUIStyle(GUI.skin.label){font=font,fontSize=17,wordWrap=true,normal={textColor=new Color(.91f,.93f,.85f)}};
            small=new GUIStyle(text){fontSize=14,normal={textColor=new Color(.66f,.77f,.72f)}};
            title=new GUIStyle(text){fontSize=25,fontStyle=FontStyle.Bold};
            button=new GUIStyle(GUI.skin.button){font=font,fontSize=16,wordWrap=true};
        }

        void Fill(Rect rect,Color color)
        { Color old=GUI.color; GUI.color=color; GUI.DrawTexture(rect,Texture2D.whiteTexture); GUI.color=old; }
        /// <summary>
        /// Button draws with the shared style; OnGUI redraws the whole HUD in a fixed 1280x720
        /// layout on every GUI event.
        /// </summary>
        bool Button(Rect r,string label){return GUI.Button(r,label,button);}        void OnGUI()
        {
            // The scale fits the 1280x720 layout inside the screen keeping its aspect: at
            // 1920x1080 the scale is 1.5 with no offset; at 1920x1200 it is 1.5 with 60-pixel bars
            // top and bottom.
            Styles(); uiScale=Mathf.Min(Screen.width/1280f,Screen.height/720f);
            uiOffset=new Vector2((Screen.width-1280*uiScale)*.5f,(Screen.height-720*uiScale)*.5f);
            Matrix4x4 oldMatrix=GUI.matrix;
            GUI.matrix=Matrix4x4.TRS(uiOffset,Quaternion.identity,Vector3.one*uiScale);
            Fill(new Rect(0,0,1280,62),new Color(.06f,.13f,.12f,.94f));
            GUI.Label(new Rect(24,14,400,40),"中国古建筑 / 六角亭",title);
            // On a load failure only the message is drawn, and the matrix is restored before
            // returning.
            if(data==null||failure.Length>0){GUI.Label(new Rect(50,100,1100,100),failure,text);GUI.matrix=oldMatrix;return;}
            GUI.Label(new Rect(740,20,370,30),(RoofTrial?"屋面试玩 · 前半段预搭  ":"装配步骤  ")+VisibleInstalled+" / "+VisibleTotal+" 步",text);
            // Opening or closing the menu cancels any press in progress.
            if(Button(new Rect(1130,12,130,38),"系统 / Esc")){menu=!menu;press.Cancel();}
            Fill(new Rect(12,76,286,554),new Color(.06f,.13f,.12f,.9f));
            // Shows "step n / total" until the last batch is done, then the finished label.
            GUI.Label(new Rect(28,92,252,34),batch<PavilionPlan.Batches.Length?"工序 "+(batch+1)+" / "+PavilionPlan.Batches.Length:"亭子已完成",title);
            if(batch<PavilionPlan.Batches.Length)
            {
                GUI.Label(new Rect(28,136,250,30),PavilionPlan.Batches[batch],text);
                GUI.Label(new Rect(28,176,250,70),PavilionPlan.Tip(batch),small);
            }
            if(held>=0)
            {
                GUI.Label(new Rect(28,246,250,48),"手持："+data.parts[held].name,text);
                GUI.Label(new Rect(28,295,250,42),held==73?"圆形外套帽，无需旋转；直接套住屋顶顶部。":PavilionPlan.EavesTie(held)?"六根通用。对准完整半透明模型，放到两端承托处。":"观察榫肩与卯口，靠近接口后再判定形状和方向。",small);
                GUI.Label(new Rect(28,340,250,24),selectedSlot>=0 && PavilionPlan.Fits(data,held,selectedSlot,rotation)?"靠近接口，观察局部对位反馈":"Q/E 转45°",small);
                if(Button(new Rect(28,370,120,36),"H · 求助")) FocusTarget();
                GUI.enabled=true;
                if(Button(new Rect(158,370,120,36),"J · 接头")) FocusJoint();
                GUI.enabled=true;
                if(Button(new Rect(28,414,250,36),"放回材料场 / Esc")) ReturnHeld();
            }
            else
            {
                GUI.Label(new Rect(28,250,250,60),batch<PavilionPlan.Batches.Length?"先观察榫头和卯口，再选件试插。错件可放回。":"你已完成整座亭子。可环绕、缩放查看榫卯与屋架。",text);
            }
            if(Button(new Rect(28,476,250,36),"Y · 看材料场")) FocusYard();
            if(Button(new Rect(28,520,250,36),"Home · 全景")) Home();
            if(Button(new Rect(28,564,250,36),structureLines?"L · 结构线：开":"L · 结构线：关")) ToggleEdges();
            Fill(new Rect(312,654,952,56),new Color(.06f,.13f,.12f,.88f));
            GUI.Label(new Rect(328,661,917,44),notice,text);
            GUI.Label(new Rect(318,620,930,30),held>=0 && PavilionPlan.EavesTie(held) ? "右键环绕 · Shift＋右键平移 · Q/E旋转 · 对齐模型后按住左键落位" : "右键环绕 · Shift＋右键平移 · Q/E旋转 · J近看 · 接口对齐后按住左键推进",small);
            // Progress bar 400 units wide, shown only while aiming; progress is clamped to 0–1 for
            // drawing.
            if(held>=0 && aiming) {Fill(new Rect(500,578,400,14),new Color(0,0,0,.65f));Fill(new Rect(500,578,400*Mathf.Clamp01(press.progress),14),new Color(.3f,.85f,.55f));}
            if(menu) DrawSystem();
            GUI.matrix=oldMatrix;
        }
        void DrawSystem()
        {
            Fill(new Rect(0,0,1280,720),new Color(0,0,0,.6f));
            Fill(new Rect(380,88,540,536),new Color(.08f,.16f,.14f,.98f));
            GUI.Label(new Rect(404,108,440,40),"六角亭 · 装配大纲",title);
            if(Button(new Rect(858,106,40,35),"×")){menu=false;confirmReset=false;}
            // The scroll content is 29 units tall per batch so every batch row can be scrolled
            // into view.
            scroll=GUI.BeginScrollView(new Rect(404,160,490,284),scroll,new Rect(0,0,465,PavilionPlan.Batches.Length*29));
            for(int i=0;i<PavilionPlan.Batches.Length;i++)
            {
                // Counts parts per batch and how many of them are installed, recomputed each GUI
                // event.
                int total=0,installed=0;foreach(PavilionPart p in data.parts)if(p.batch==i){total++;if(done.Contains(p.id))installed++;}
                GUI.Label(new Rect(0,i*29,460,28),(i<batch?"✓ ":i==batch?"→ ":"· ")+(i+1)+"  "+PavilionPlan.Batches[i]+"   "+installed+" / "+total,text);
            }
            GUI.EndScrollView();
            if(confirmReset)
            {
                GUI.Label(new Rect(405,457,480,42),"重新开始六角亭？原进度将备份。",text);
                if(Button(new Rect(405,510,230,40),"取消")) confirmReset=false;
                // ExitGUI aborts the current GUI pass after the state change, so the rest of this
                // layout is not drawn against the reset state.
                if(Button(new Rect(650,510,240,40),"确认重新开始")) {ResetProgress();GUIUtility.ExitGUI();}
            }
            else
            {
                if(Button(new Rect(405,460,230,40),"保存进度")) SaveProgress(true);
                if(Button(new Rect(650,460,240,40),"重新开始")) {confirmReset=true;GUIUtility.ExitGUI();}
                // Returns to the main menu only when the save succeeded; a failed save keeps the
                // player here with the error notice.
                if(Button(new Rect(405,512,485,40),"保存并返回主菜单")) { ReturnHeld();if(SaveProgress(false)){GameMenu.ReturnToMenu();GUIUtility.ExitGUI();} }
            }
            GUI.Label(new Rect(405,571,480,40),"固定台基 · 地面预拼 · 整组吊装 · 无现场切割",small);
        }
        /// <summary>
        /// Self-test that the six roof beams 43–48 can go in any order and accept any of the six as
        /// source.
        /// </summary>
        void ExerciseRoofBeamFreedom()
        {
            // Every subset order of the six roof beams is legal.
            for(int mask=0;mask<63;mask++)
            {
                // A local set shadows the field so the live progress is left untouched; masks 0 to
                // 62 select which of the six beams are already in.
                HashSet<int> done=new HashSet<int>();
                for(int id=0;id<43;id++)done.Add(id);
                for(int b=0;b<6;b++)if((mask&(1<<b))!=0)done.Add(43+b);
                for(int slot=43;slot<=48;slot++)
                {
                    if(done.Contains(slot))continue;
                    Require(PavilionPlan.Ready(data,done,slot),"roof beam has ordering restriction "+mask+" / "+slot);
                    int blocker; Require(PavilionPlan.PathClear(data,done,slot,PavilionPlan.Approach(data,done,slot),out blocker),"roof beam order blocked "+mask+" / "+slot+" by "+blocker);
                    for(int other=43;other<=48;other++)Require(PavilionPlan.ShapeMatches(data,other,slot),"roof beams not interchangeable");
                }
            }
            Debug.Log("PAVILION_ROOF_BEAM_FREEDOM_OK: all 192 subset transitions, 36 source/slot pairs");
        }
        /// <summary>
        /// Counts all non-automatic parts; together with VisibleInstalled it forms the header
        /// counter.
        /// </summary>
        int VisibleTotal{get{int n=0;foreach(PavilionPart part in data.parts)if(!part.automatic)n++;return n;}}
        void CompleteRoofModules()
        {
            // A roof module 61–66 brings its backing plank id−6 with it; example: installing
            // module 63 also installs backing 57.
            for(int module=61;module<=66;module++)
                if(done.Contains(module)&&!done.Contains(module-6))
                {int backing=module-6;done.Add(backing);consumed.Add(backing);placements.Add(new PavilionPlacement{source=backing,slot=backing,rotation=Quaternion.identity});}
        }
        /// <summary>
        /// Any failed check throws, which RunTests catches to write the failure and quit.
        /// </summary>
        static void Require(bool value,string message){if(!value)throw new Exception("Pavilion: "+message);}
        /// <summary>
        /// Steps the Exercise enumerator by hand because C# forbids yield return inside a try block
        /// that has a catch; MoveNext runs inside the try and the yield happens outside it.
        /// </summary>
        IEnumerator RunTests()
        {
            yield return null;
            var run=Exercise();
            while(true)
            {
                object step;
                // Any exception ends the run: it is logged, written to result.txt beside the save
                // file, and the application quits with code 1.
                try{if(!run.MoveNext())break;step=run.Current;}
                catch(Exception ex){Debug.LogException(ex);File.WriteAllText(Path.Combine(Path.GetDirectoryName(SavePath),"result.txt"),"FAIL "+ex);Application.Quit(1);yield break;}
                yield return step;
            }
            Debug.Log("PAVILION_TEST_OK: user pavilion v10; feature edges; batch selection; interchangeable pieces; hidden default answers; full assembly and isolated save");
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(SavePath),"result.txt"),"PASS: v10 fully seated rings; automatic final-post opening and reseating; 65 manual steps; collision paths; interchange; isolated save reload.");
            Application.Quit(0);
        }
        IEnumerator LegacyExercise()
        {
            // Refuses to run unless the save path lies inside the project's PavilionTestData
            // folder.
            Require(testing && SavePath.StartsWith(Path.GetFullPath(Path.Combine(Application.dataPath,"../PavilionTestData"))),"save isolation");
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            // Keeps the contents of the player's own save files so the end of the run can prove
            // they were not changed.
            string personal=Path.Combine(Application.persistentDataPath,"pavilion-assembly-v09.json");
            string before=File.Exists(personal)?File.ReadAllText(personal):null;
            string oldPersonal=Path.Combine(Application.persistentDataPath,"pavilion-assembly-v08.json");
            string oldBefore=File.Exists(oldPersonal)?File.ReadAllText(oldPersonal):null;
            Require(data.version==9 && data.parts.Length==74,"source count/version");
            Require(!PavilionPlan.Ready(data,done,5),"future batch accepted");
            Require(data.sourceSha256.Length==64,"source provenance missing");
            // Validates every part: id in range, non-empty mesh, supports from earlier batches,
            // and collision cells for structural parts.
            int blocker;foreach(PavilionPart p in data.parts){Require(p.id>=0&&p.id<data.parts.Length,"part id");Require(p.vertices.Length!=0&&p.triangles.Length!=0,"empty mesh");foreach(int support in p.supports)Require(data.parts[support].batch<p.batch,"support order");if(p.stage!=3 && p.action==0)Require(p.cells.Length!=0,"structural collision geometry missing");}
            Require(data.fixedParts.Length==5&&data.groups.Length==2,"fixed platform and workgroups missing");
            // Posts carry their complete geometry.
            Require(data.parts[0].vertices.Length==432 || data.parts[0].vertices.Length>100,"complete post geometry missing");
            Require(!PavilionPlan.AssemblyPath(data,new HashSet<int>(),12,out blocker),"incomplete frame accepted");
            // A save claiming only the cap installed must fail validation.
            PavilionSave cheat=new PavilionSave{sourceSha256=data.sourceSha256};cheat.installed.Add(73);
            Require(!PavilionPlan.ValidSave(data,cheat),"out-of-order save accepted");
            // Hold-to-commit must need one continuous press for its target type, then require release/re-aim.
            var testPress=new PavilionPress();
            // Press contract: 0.2 s is too short; releasing clears progress; switching target
            // drops most progress; a 0.3 + 0.7 hold on one target commits; holding on into the
            // next target does not commit again until released.
            Require(!testPress.Tick(true,1,true,.2f),"short press committed");testPress.Tick(false,1,true,0);
            Require(testPress.progress==0,"release retained progress");testPress.Tick(true,1,true,.3f);testPress.Tick(true,2,true,.05f);
            Require(testPress.progress<.1f,"target switch retained progress");Require(testPress.Tick(true,2,true,.7f),"long press rejected");
            Require(!testPress.Tick(true,3,true,1),"continuous hold committed next part");testPress.Tick(false,3,true,0);Require(testPress.Tick(true,3,true,.7f),"release did not rearm");
            foreach(object step in ExerciseMatching())yield return step;
            foreach(object step in ExerciseV08())yield return step;
            foreach(object step in ExerciseUpperOnFrame())yield return step;foreach(object step in ExerciseLooseFrame()) yield return step;
            yield return new WaitForEndOfFrame(); // allow painting, then request deterministic frame captures
            ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(SavePath),"01-yard.png"));
            for(int stage=1;stage<PavilionPlan.Batches.Length;stage++)
            {
                Require(batch==stage,"batch skipped or deadlocked");
                // Complete row/layer materials must remain distinct and reachable from the actual camera.
                Physics.SyncTransforms();
                // For each batch every stock piece must lie inside the yard, be pickable and not
                // overlap another.
                foreach(var kv in stock)
                    if(data.parts[kv.Key].action<=0)
                    {
                        Bounds bounds=RotatedBounds(kv.Key,kv.Value.transform.rotation,kv.Value.transform.position);
                        Require(bounds.min.x>=4.19f && bounds.max.x<=13.81f && bounds.min.z>=-5.81f && bounds.max.z<=5.81f,"stock outside yard: "+kv.Key);
                        // At least one actual source triangle of the largest material face must be clickable.
                        Mesh mesh=meshes[kv.Key];int faceStart=0;float largest=0;
                        int[] triangles=mesh.triangles;Vector3[] sourceVertices=mesh.vertices;
                        for(int i=0;i<triangles.Length;i+=3){Vector3 cross=Vector3.Cross(sourceVertices[triangles[i+1]]-sourceVertices[triangles[i]],sourceVertices[triangles[i+2]]-sourceVertices[triangles[i]]);float area=cross.sqrMagnitude;if(area>largest){largest=area;faceStart=i;}}
                        Transform pickedTransform=kv.Value.transform;
                        Vector3 a=pickedTransform.TransformPoint(sourceVertices[triangles[faceStart]]),b=pickedTransform.TransformPoint(sourceVertices[triangles[faceStart+1]]),c=pickedTransform.TransformPoint(sourceVertices[triangles[faceStart+2]]);
                        Vector3 normal=Vector3.Cross(b-a,c-a).normalized,faceCenter=(a+b+c)/3;
                        Require(kv.Value.GetComponent<Collider>().Raycast(new Ray(faceCenter+normal*.1f,-normal),out RaycastHit hit,.2f),"stock mesh is not pickable: "+kv.Key);
                        foreach(var other in stock) if(other.Key>kv.Key) Require(!bounds.Intersects(RotatedBounds(other.Key,other.Value.transform.rotation,other.Value.transform.position)),"yard materials overlap");
                    }
                // Use a deliberately reversed order: far slots first forces path blocking to matter.
                var order=new List<int>();
                // Lists every ready slot and then reverses the list.
                foreach(PavilionPart part in data.parts)if(PavilionPlan.Ready(data,done,part.id))order.Add(part.id);
                order.Reverse();
                foreach(int id in order)
                {
                    Require(PavilionPlan.PathClear(data,done,id,data.parts[id].approach,out blocker),"blocked valid approach: "+id+" by "+blocker);
                    if(data.parts[id].action>0)
                    {
                        focus=PavilionPlan.Position(data,done,id); distance=18; pitch=26;
                        if(data.parts[id].action==2 && data.parts[id].group==0)
                        {
                            // A plinth-top installation also sees its workbench; use the midpoint.
                            PavilionAssemblyGroup group=data.groups[data.parts[id].group];
                            focus=data.parts[id].position+(group.workOffset+group.mountOffset)*.5f+Vector3.up*group.liftHeight*.5f; distance=31;pitch=24;
                        }
                        PositionCamera();yield return null;RenderEvidence("group-before-"+id+".png");
                    }
                    if(id==12)
                    {
                        // Negative path: a misaligned closure cannot pass through the ring.
                        Vector3 savedFitOffset=data.parts[0].fitOffset;data.parts[0].fitOffset+=Vector3.forward*.3f;
                        Require(!PavilionPlan.AssemblyPath(data,done,id,out int badConflict),"misaligned coordinated closure accepted");
                        data.parts[0].fitOffset=savedFitOffset;
                    }
                    if(id==16)
                    {
                        // Moving the lift members straight by the work offset, without raising
                        // them, must hit the fixed plinth.
                        bool blockedLift=false;foreach(int member in data.parts[id].members)foreach(PavilionPart f in data.fixedParts)blockedLift|=PavilionPlan.Collides(data.parts[member],Vector3.zero,f,Vector3.zero,data.groups[0].workOffset);
                        Require(blockedLift,"direct unraised transfer was not blocked by plinth");
                    }
                    int installedBefore=done.Count; Pick(id); selectedSlot=id;
                    if(UprightPost(id)) Require(Quaternion.Angle(rotation,Quaternion.identity)<.001f,"post picked sideways");
                    if(ShortPost(id))
                    {
                        Require(locationHints.ContainsKey(id) && locationHints[id].activeSelf,"upright short post has no position guide");
                        Physics.SyncTransforms();
                        Require(NearJoint(id,view.WorldToScreenPoint(JointWorld(id))),"short post position is not targetable");
                        if(id==17){yield return null;RenderEvidence("short-post-location.png");}
                    }
                    Require(held==id && !stock[id].activeSelf,"pick duplicates material");
                    // A 45-degree turn must be refused without changing the installed count.
                    rotation=Quaternion.Euler(0,45,0); Require(!Commit()&&done.Count==installedBefore,"wrong rotation accepted"); ReturnHeld();
                    Require(held==-1&&stock[id].activeSelf,"cancel lost stock");
                    Pick(id); selectedSlot=id; rotation=Quaternion.identity;
                    if(data.parts[id].action>0)
                    {
                        AnimateAssembly(carried,id,.5f,woods[0]);yield return null;RenderEvidence("group-motion-"+id+".png");
                    }
                    Require(Commit(),"valid install rejected");
                    Require(done.Count==installedBefore+1 && held==-1,"commit did not clear held state");
                    // Reads the file just written by Commit and checks it validates and lists the
                    // same installed count.
                    var save=JsonUtility.FromJson<PavilionSave>(File.ReadAllText(SavePath));
                    Require(PavilionPlan.ValidSave(data,save)&&save.installed.Count==done.Count,"save roundtrip");
                    if(data.parts[id].action>0)
                    {
                        // Group checkpoints must reload with every member in its preassembly pose.
                        HashSet<int> original=new HashSet<int>(done);done.Clear();poses.Clear();LoadProgress();
                        // Reloads after each group action and checks each member's offset: zero
                        // after the final lift, the mount offset after its group lift, otherwise
                        // the work offset plus the member's fit offset until the group is closed.
                        Require(done.SetEquals(original),"group checkpoint lost on reload");Rebuild();
                        foreach(PavilionAssemblyGroup g in data.groups)foreach(int member in g.members)
                        {
                            Vector3 expected=done.Contains(16)?Vector3.zero:done.Contains(g.lift)?g.mountOffset:g.workOffset+(done.Contains(g.close)?Vector3.zero:data.parts[member].fitOffset);
                            Require(PavilionPlan.Offset(data,done,member)==expected,"preassembly pose lost on reload");
                        }
                    }
                    // Material conservation: every part is installed, stocked or intentionally has no initial source.
                    int accounted=done.Count+stock.Count; foreach(PavilionPart p in data.parts)if(!done.Contains(p.id)&&!stock.ContainsKey(p.id))accounted++;
                    // Every part must be installed, in stock, or otherwise counted, so the three
                    // tallies sum to the part count.
                    Require(accounted==data.parts.Length,"material conservation"); yield return null;
                }
                Debug.Log("PAVILION_BATCH_OK "+stage+" installed="+done.Count);
                if(done.Count==55)
                {
                    focus=new Vector3(0,4,0);distance=17;PositionCamera();
                    yield return new WaitForEndOfFrame();
                    RenderEvidence("02-frame.png");
                }
            }
            // At the end no stock or ghost may remain.
            Require(done.Count==data.parts.Length && stock.Count==0 && ghosts.Count==0,"completion residue");
            // Reloads the finished build and checks the plan reports all batches complete.
            PavilionSave final=Snapshot(); done.Clear(); poses.Clear(); LoadProgress();
            Require(done.Count==final.installed.Count && Batch==PavilionPlan.Batches.Length,"reload lost completion");
            foreach(PavilionAssemblyGroup g in data.groups)foreach(int member in g.members)Require(PavilionPlan.Offset(data,done,member)==Vector3.zero,"lift state not restored");
            // Appending an installed id a second time must make the save invalid.
            final.installed.Add(final.installed[0]);Require(!PavilionPlan.ValidSave(data,final),"duplicate save accepted");
            focus=new Vector3(0,4,0);distance=17;pitch=30;yaw=26;PositionCamera();
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(SavePath),"03-complete.png"));
            yield return null; RenderEvidence("complete-render.png");
            yaw=206;PositionCamera();yield return null;RenderEvidence("complete-back.png");
            Require((File.Exists(personal)?File.ReadAllText(personal):null)==before,"personal save changed");
            Require((File.Exists(oldPersonal)?File.ReadAllText(oldPersonal):null)==oldBefore,"old personal save changed");
        }
        void RenderEvidence(string file)
        {
            // Renders the camera off screen into a 1400x1000 target, reads the pixels back and
            // writes a PNG beside the save file.
            RenderTexture texture=new RenderTexture(1400,1000,24),old=RenderTexture.active;
            view.targetTexture=texture;view.Render();RenderTexture.active=texture;
            Texture2D image=new Texture2D(1400,1000,TextureFormat.RGB24,false);image.ReadPixels(new Rect(0,0,1400,1000),0,0);image.Apply();
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(SavePath),file),image.EncodeToPNG());
            // Restores the camera and active render target before freeing both textures.
            view.targetTexture=null;RenderTexture.active=old;texture.Release();UnityEngine.Object.Destroy(texture);UnityEngine.Object.Destroy(image);
        }
        void ExerciseUpperSides()
        {
            // Tries each of the three upper sides with either post first, then all six orders of
            // the connectors 20, 24 and 28.
            for(int index=0;index<3;index++)foreach(bool sideFirst in new[] {false,true})
            {
                HashSet<int>done=new HashSet<int>();for(int i=0;i<16;i++)done.Add(i);
                // Example for index 1: posts 21 and 23 with beam 22; sideFirst starts from post
                // 23.
                int side=17+index*4,sharedEnd=side+2,otherEnd=side+1;
                int first=sideFirst?sharedEnd:side,second=sideFirst?side:sharedEnd;
                Require(PavilionPlan.Ready(data,done,first),"either side must start");
                foreach(int slot in new[] {first,otherEnd,second})
                {
                    Require(PavilionPlan.Ready(data,done,slot),"side order blocked");int obstacle;
                    Require(PavilionPlan.PathClear(data,done,slot,PavilionPlan.Approach(data,done,slot),out obstacle),"side motion "+slot+" blocked by "+obstacle);
                    if(slot==second)Require(Mathf.Abs(PavilionPlan.Approach(data,done,slot).y)<.001f,"second post must enter horizontally");
                    done.Add(slot);
                }
                // The connector 20 must stay unavailable while only one side is complete.
                Require(!PavilionPlan.Ready(data,done,20),"connector before three sides complete");
            }
            foreach(int[] order in new[]{new[]{20,24,28},new[]{20,28,24},new[]{24,20,28},new[]{24,28,20},new[]{28,20,24},new[]{28,24,20}})
            {
                HashSet<int>done=new HashSet<int>();for(int i=0;i<16;i++)done.Add(i);
                foreach(int id in new[]{17,18,19,21,22,23,25,26,27})done.Add(id);
                foreach(int slot in order)
                {
                    Require(PavilionPlan.Ready(data,done,slot),"connector unavailable");int blocker;
                    Require(PavilionPlan.PathClear(data,done,slot,PavilionPlan.Approach(data,done,slot),out blocker),"connector "+slot+" blocked by "+blocker);
                    // Each connector's insertion must return every member to its seat at full
                    // progress and keep the main ring still at half progress.
                    foreach(int member in done)
                    {
                        Vector3 final=PavilionPlan.Position(data,done,member);
                        Require(Vector3.Distance(PavilionPlan.InsertionPosition(data,done,slot,member,1),final)<1e-5f,"connection did not settle");
                        if(member<17)Require(Vector3.Distance(PavilionPlan.InsertionPosition(data,done,slot,member,.5f),final)<1e-5f,"main frame moved");
                    }
                    done.Add(slot);
                }
            }
            Debug.Log("PAVILION_UPPER_SIDES_OK");
        }
        IEnumerable<object> ExerciseV08()
        {
            // Interchangeable ring beams share geometry once their match transform is applied.
            foreach(int target in new int[] {1,3,5,7,9,11})
            {
                Require(data.parts[target].matches.Length==3,"ring beams not grouped into two interchangeable triples");
                foreach(PavilionMatch match in data.parts[target].matches)
                {
                    Require(target%4==match.target%4,"different beam types interchanged");
                    foreach(Vector3 local in data.parts[target].vertices)
                    {
                        // Each vertex rotated by the match angle and offset must land within 3e-5
                        // m of some target vertex (squared distance below 9e-10).
                        Vector3 world=Quaternion.Euler(0,match.angle,0)*local+match.offset; float best=float.MaxValue;
                        foreach(Vector3 goal in data.parts[match.target].vertices)best=Mathf.Min(best,(goal-world).sqrMagnitude);
                        Require(best<9E-10f,"interchange source geometry differs at joint");
                    }
                }
            }
            Pick(0);rotation=Quaternion.identity;selectedSlot=0;Require(Commit(),"initial post failed");
            Pick(5);selectedSlot=1;PavilionMatch candidate=System.Array.Find(data.parts[5].matches,m=>m.target==1);
            // Picks beam 5 for slot 1 at 15 degrees off its match, so the green guide is visible.
            rotation=Quaternion.Euler(0,candidate.angle+15,0);RefreshHints();Require(jointHints.ContainsKey(1)&&jointHints[1].activeSelf,"green joint absent after pick");
            Mesh section=jointHints[1].GetComponent<MeshFilter>().sharedMesh;
            // A clipped end fits inside 0.9 × 1.025 × √3 ≈ 1.60 m, so a larger diagonal means the
            // whole beam was used.
            Require(section.vertexCount>0 && section.bounds.size.magnitude<1.61f,"joint hint is full beam instead of clipped end");
            FocusJoint();focus=JointWorld(1);distance=3.8f;pitch=20;PositionCamera();
            carried.transform.SetPositionAndRotation(PavilionPlan.Position(data,done,1)+PavilionPlan.Approach(data,done,1)*2+candidate.offset,rotation);
            yield return null;RenderEvidence("green-joint-section.png");
            Require(jointHintMaterial.color.a<=.17f,"joint hint remains too opaque");
            // The cue must sound once on alignment, stay silent on repeats and refreshes, and
            // rearm only after turning away.
            int cues=rotationCueCount;rotation=Quaternion.Euler(0,candidate.angle,0);
            UpdateRotationFeedback(true);Require(!jointHints[1].activeSelf&&rotationCueCount==cues+1,"correct rotation did not hide guide and sound once");
            UpdateRotationFeedback(true);RefreshHints();UpdateRotationFeedback(false);Require(rotationCueCount==cues+1,"aligned orientation repeats sound");
            carried.transform.rotation=rotation;yield return null;RenderEvidence("aligned-joint-no-guide.png");
            rotation=Quaternion.Euler(0,candidate.angle+15,0);UpdateRotationFeedback(true);
            Require(jointHints[1].activeSelf&&rotationCueCount==cues+1,"turning away lost guide or sounded");
            rotation=Quaternion.Euler(0,candidate.angle,0);UpdateRotationFeedback(true);
            Require(!jointHints[1].activeSelf&&rotationCueCount==cues+2,"realignment did not rearm cue");
            Debug.Log("PAVILION_ROTATION_FEEDBACK_OK: translucent guide, hide on alignment, one cue per entry, restore on misalignment");
            Require(Commit(),"same-type beam cannot occupy another slot");
            Require(done.Contains(1)&&consumed.Contains(5)&&!consumed.Contains(1),"swapped beam inventory wrong");
            done.Clear();consumed.Clear();placements.Clear();poses.Clear();LoadProgress();Rebuild();
            Require(done.Contains(1)&&consumed.Contains(5),"beam interchange lost on save");
            // Part 3 is a different beam type and must never fit slot 1.
            Require(!PavilionPlan.Fits(data,3,1,Quaternion.identity),"different type accepted");
            Require(data.parts[16].members.Length==33 && System.Array.IndexOf(data.parts[16].supports,36)>=0,"full lift omits upper frame");
            Require(data.parts[36].batch<data.parts[16].batch,"upper frame mounted after plinth lift");
            done.Clear();consumed.Clear();placements.Clear();poses.Clear();Rebuild();SaveProgress(false);Home();
            Debug.Log("PAVILION_V08_BEAM_CLASSES_AND_JOINT_HINTS_OK");
        }
        IEnumerator Exercise()
        {
            // Full scripted assembly in the isolated test folder, covering closure paths, the full
            // install sequence, evidence renders and reload.
            Require(testing && SavePath.Contains("PavilionTestData"),"isolated test path");
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            Require(data.version==10,"v10 data");
            Home();yield return null;RenderEvidence("courtyard-start.png");
            Require(view.transform.position.z>0,"entry not facing home camera");
            ExerciseLocalRotationFeedback();
            ExerciseUpperSides();ExerciseRoofBeamFreedom();
            // The three closure actions must be automatic and never offered as manual slots.
            foreach(int action in new[] {12,35,36})Require(data.parts[action].automatic && !PavilionPlan.Ready(data,done,action),"manual closing action remains");
            // For each choice of last post 2, 4, 6, 8 or 10, its final path must be clear and the
            // animation must return every ring member to its seat.
            foreach(int start in new[] {0})for(int last=1;last<6;last++)
            {
                HashSet<int> done=new HashSet<int>();
                if(start==17)for(int id=0;id<16;id++)done.Add(id);
                for(int id=start;id<start+12;id++)if(id!=start+last*2)done.Add(id);
                Require(PavilionPlan.Ready(data,done,start+last*2),"last post not ready");
                int blocker;
                Require(PavilionPlan.FinalPostPath(data,done,start+last*2,out blocker),"final post path "+(start+last*2)+" blocked by "+blocker);
                foreach(int id in done)if(PavilionPlan.RingBase(id)==start)Require(Vector3.Distance(PavilionPlan.InsertionPosition(data,done,start+last*2,id,1),PavilionPlan.Position(data,done,id))<1e-5f,"animation did not return to seat");
                Debug.Log("V10_CLOSURE_OK "+(start+last*2));yield return null;
            }
            // The last beam beside the last post must not move installed members; exactly one member may cross it.
            foreach(int start in new[] {0})for(int last=1;last<6;last++)
                foreach(int direction in new[] {-1,1})
                {
                    // closing is the last post and corner the beam beside it on either side,
                    // wrapping modulo 12; example: last 1, direction −1 gives closing 2 and corner
                    // 1.
                    int closing=start+last*2, corner=start+((last*2+direction+12)%12);
                    HashSet<int> done=new HashSet<int>();
                    if(start==17)for(int id=0;id<16;id++)done.Add(id);
                    for(int id=start;id<start+12;id++)if(id!=closing&&id!=corner)done.Add(id);
                    Require(PavilionPlan.ClosingCorner(done,corner)<0,"last beam opens frame");
                    int blocker; Require(PavilionPlan.PathClear(data,done,corner,PavilionPlan.Approach(data,done,corner),out blocker),"last beam blocked "+corner+" by "+blocker);
                    int crossings=0;
                    foreach(int member in done)
                    {
                        // Exactly one installed member may be flagged as crossing for that last
                        // beam, and none may move at any progress.
                        if(PavilionPlan.LastBeamCrossing(done,corner,member))crossings++;
                        for(int t=0;t<=4;t++)
                            Require(Vector3.Distance(PavilionPlan.InsertionPosition(data,done,corner,member,t/4f),PavilionPlan.Position(data,done,member))<1e-5f,"installed member moved for last beam");
                    }
                    Require(crossings==1,"crossing exception scope");
                }
            Debug.Log("PAVILION_LAST_BEAM_STATIC_OK");
            // 34 frame steps; with the roof loop below the list reaches 65 manual steps.
            var sequence=new List<int>{0,1,11,2,3,4,5,6,7,8,9,10,13,14,15,17,18,19,23,22,21,25,26,27,20,24,28,29,30,31,32,33,34,16};
            // Roof members follow; the six backing supplies install together with their roof modules.
            for(int id=37;id<74;id++) {
                // Roof beams are inserted out of order at id 43; ids 43–48 and the backings 55–60
                // are skipped in the plain run, giving 31 roof steps.
                if(id==43) sequence.AddRange(new[] {48,45,43,47,44,46});
                if(id<43 || id>48) if(id<55 || id>60) sequence.Add(id);
            }
            int steps=0;
            foreach(int id in sequence)
            {
                Require(PavilionPlan.Ready(data,done,id),"not ready "+id);
                int blocker; Require(PavilionPlan.PathClear(data,done,id,PavilionPlan.Approach(data,done,id),out blocker),"path blocked "+id+" by "+blocker);
                // Posts 1–11 and upper members 17–28 must visibly travel at least 4 cm and finish
                // exactly at their seat.
                bool upright=id>0 && id<12 || id>=17 && id<=28;
                if(upright)
                {
                    // Every insertion must visibly move and end fully seated.
                    Vector3 start=PavilionPlan.InsertionPosition(data,done,id,id,0), end=PavilionPlan.InsertionPosition(data,done,id,id,1);
                    float lateral=Vector3.Distance(start,end);
                    // lateral takes the largest distance from the end point over eleven samples,
                    // so a curved path counts as movement.
                    for(int t=0;t<=10;t++)lateral=Mathf.Max(lateral,Vector3.Distance(PavilionPlan.InsertionPosition(data,done,id,id,t/10f),end));
                    Require(lateral>.04f,"insertion animation missing "+id);
                    Require(Vector3.Distance(end,PavilionPlan.Position(data,done,id))<1e-5f,"post not fully seated "+id);
                }
                if(PavilionPlan.RingBase(id)>=0 && (id-PavilionPlan.RingBase(id))%2==1 && PavilionPlan.ClosingCorner(done,id)<0)
                {
                    // A plain ring beam starts 0.55 m out from its seat.
                    Vector3 start=PavilionPlan.Approach(data,done,id); Require(Mathf.Abs(start.magnitude-.55f)<.001f,"beam start too close "+id);
                }
                // The paired positions of columns/braces exchange after the first installation.
                int source=id;
                // Exchanges sources within each interchangeable family: eaves and roof beams use
                // the next id cyclically, beams use id+2 with 28 → 18, short posts use id+4 below
                // 25 and id−8 otherwise.
                if(id>=43 && id<=48) source=(id==48?43:id+1);
                else if(id>=37 && id<=42) source=(id==42?37:id+1); else if(id>=18&&id<=28&&id%2==0) source=id==28?18:id+2; else if(id>=17&&id<=27&&id%2==1) source=id<25?id+4:id-8;
                else if(id==16){
                    focus=new Vector3(-4,3,1);distance=22;pitch=27;yaw=51;PositionCamera();
                }
                // Picking the lift must not move the camera.
                Vector3 heldCameraPos=view.transform.position; Quaternion heldCameraRot=view.transform.rotation;
                // Saved so picking the lift can be checked for leaving the camera untouched.
                Vector3 heldFocus=focus; float heldDistance=distance;
                Pick(source);
                if(id==16)
                {
                    Require(view.transform.position==heldCameraPos && Quaternion.Angle(view.transform.rotation,heldCameraRot)<.001f &&
                            focus==heldFocus && distance==heldDistance,"lift pick moved camera");
                }
                selectedSlot=id;
                Require(held==source,"pick failed "+source);
                // Use the source's own match to this slot.
                PavilionMatch match=System.Array.Find(data.parts[source].matches,m=>m.target==id);
                Require(match!=null,"interchange missing");
                // Cantilevers 29–34 are symmetric, so the source is installed turned an extra 180
                // degrees.
                rotation=Quaternion.Euler(0,match.angle+(id>=29&&id<=34?180:0),0);
                if(id>=29&&id<=34)
                {
                    Require(PavilionPlan.Fits(data,source,id,rotation),"reversed symmetric beam rejected");
                    Vector3 cantileverStart=PavilionPlan.Approach(data,done,id);
                    Require(Mathf.Abs(cantileverStart.magnitude-.3f)<.001f,"cantilever approach too long");
                }
                if(id==73)
                {
                    // The round cap must fit at any yaw, sampled every 7 degrees.
                    for(int degrees=0;degrees<360;degrees+=7)Require(PavilionPlan.Fits(data,73,73,Quaternion.Euler(0,degrees,0)),"round cap rejected yaw");
                    rotation=Quaternion.Euler(0,137,0);Require(ghosts[73].activeSelf,"cap target missing");
                }
                if(PavilionPlan.RoofTile(id))
                {
                    // Roof modules bring their plank: the six loose backing supplies are gone.
                    for(int backing=55;backing<=60;backing++)Require(!stock.ContainsKey(backing),"backing offered separately");
                    // A roof module in hand must contain the backing plank mesh with the backing's
                    // own material.
                    bool carriedBacking=false;
                    foreach(MeshFilter filter in carried.GetComponentsInChildren<MeshFilter>()) if(filter.sharedMesh==meshes[id-6]){carriedBacking=true;Require(filter.GetComponent<Renderer>().sharedMaterial==Wood(id-6),"backing lost wood material");}
                    Require(carriedBacking,"roof module lacks backing");
                    if(id==61)
                    {
                        PavilionSave legacy=Snapshot();
                        for(int backing=55;backing<=60;backing++){legacy.installed.Add(backing);legacy.placements.Add(new PavilionPlacement{source=backing,slot=backing,rotation=Quaternion.identity});}
                        Require(PavilionPlan.ValidSave(data,legacy),"old separate backing progress rejected");
                        // Frames the yard position of the module for the combined-module render.
                        focus=poses[source].position;distance=9;pitch=35;PositionCamera();
                        // Keep visual proof at the original yard position instead of the preceding lift preview.
                        carried.transform.SetPositionAndRotation(poses[source].position,rotation);
                        yield return null;RenderEvidence("combined-roof-module.png");
                    }
                }
                if(PavilionPlan.EavesTie(id))
                {
                    for(int other=37;other<=42;other++)Require(PavilionPlan.ShapeMatches(data,source,other),"eaves interchange missing");
                    Mesh whole=jointHints[id].GetComponent<MeshFilter>().sharedMesh;
                    Require(whole.vertexCount==meshes[id].vertexCount,"eaves whole preview missing");
                    // Eaves ties drop straight down 0.2 m onto their supports.
                    Require(PavilionPlan.Approach(data,done,id)==Vector3.up*.2f,"eaves should seat vertically");
                    Require(ghosts[id].activeSelf && ghosts[id].GetComponent<Collider>().enabled,"eaves preview not targetable");
                    if(id==37)
                    {
                        focus=PavilionPlan.Position(data,done,id);distance=12;pitch=36;PositionCamera();
                        carried.transform.SetPositionAndRotation(PavilionPlan.InsertionPosition(data,done,id,id,0)+PavilionPlan.MatchOffset(data,source,id,rotation),rotation);
                        yield return null;RenderEvidence("eaves-whole-preview.png");
                    }
                }
                if(PavilionPlan.TwoEndBeam(id))
                {
                    Require(jointHints.ContainsKey(id) && jointHints[id].GetComponent<MeshFilter>().sharedMesh.vertexCount==meshes[id].vertexCount,"two-end whole preview missing");
                    // Two-end beams drop 0.35 m onto both supports.
                    Require(Mathf.Abs(PavilionPlan.Approach(data,done,id).y-.35f)<.001f,"two-end drop too high");
                    Require(ghosts[id].activeSelf && ghosts[id].GetComponent<Collider>().enabled,"whole preview not targetable");
                    focus=PavilionPlan.Position(data,done,id);distance=10;pitch=40;PositionCamera();
                    carried.transform.SetPositionAndRotation(PavilionPlan.InsertionPosition(data,done,id,id,0)+match.offset,rotation);
                    yield return null;RenderEvidence("two-end-beam-"+id+".png");
                }
                if(id==16)
                {
                    Require(Mathf.Abs(PavilionPlan.HorizontalLiftDuration-2.4f)<.001f,"horizontal lift duration");
                    // The lift moves level in x by more than 9 m between 20 and 80 percent, and
                    // starts smoothly.
                    Vector3 lowFront=PavilionPlan.MemberPose(data,16,0,.2f),lowMiddle=PavilionPlan.MemberPose(data,16,0,.8f);
                    Require(Mathf.Abs(lowFront.y-lowMiddle.y)<.001f && Mathf.Abs(lowFront.x-lowMiddle.x)>9,"horizontal lift phase");
                    Require(Vector3.Distance(lowFront,PavilionPlan.MemberPose(data,16,0,.21f))<.03f,"horizontal lift starts abruptly");
                    Require(ghosts[16].activeSelf && ghosts[16].GetComponent<Collider>().enabled,"lift preview missing");
                    float fixedTop=float.NegativeInfinity,lowestMounted=float.PositiveInfinity;
                    // The lowest point of the raised frame must clear the highest plinth vertex by
                    // exactly 0.15 m mid-lift.
                    foreach(PavilionPart fixture in data.fixedParts)foreach(Vector3 v in fixture.vertices)fixedTop=Mathf.Max(fixedTop,fixture.position.y+v.y);
                    foreach(int member in data.parts[16].members)foreach(Vector3 v in data.parts[member].vertices)lowestMounted=Mathf.Min(lowestMounted,PavilionPlan.MemberPose(data,16,member,.5f).y+v.y);
                    Require(Mathf.Abs(lowestMounted-fixedTop-.15f)<.001f,"lift clearance excessive");
                    AnimateAssembly(carried,16,0,woods[0]);
                    int index=0;
                    foreach(Transform member in carried.transform)Require(member.GetComponent<Renderer>().sharedMaterial==Wood(data.parts[16].members[index++]),"lift changed wood material");
                    Home();yield return null;RenderEvidence("lift-platform-preview.png");
                    // First hand motion at close view: just raised, transfer must look short and visibly clear.
                    AnimateAssembly(carried,16,.5f,woods[0]);
                    yield return null;RenderEvidence("lift-low-clearance.png");
                }
                if(id==1)
                {
                    focus=JointWorld(id);
                    distance=3.2f;pitch=12;yaw=JointYaw(id);PositionCamera();
                    carried.transform.SetPositionAndRotation(PavilionPlan.InsertionPosition(data,done,id,id,0)+match.offset,rotation);
                    yield return null;RenderEvidence("beam-start-clearance.png");
                }
                if(PavilionPlan.LastPost(done,id)||PavilionPlan.UpperConnector(id))
                {
                    focus=PavilionPlan.Position(data,done,id);distance=10;pitch=25;PositionCamera();
                    AnimateLooseFrame(id,.5f);carried.transform.SetPositionAndRotation(PavilionPlan.InsertionPosition(data,done,id,id,.5f)+match.offset,rotation);
                    yield return null;RenderEvidence("v10-last-post-"+id+".png");
                    // Resetting with -1 must put every ring member back on its seat.
                    AnimateLooseFrame(-1,0);
                    foreach(PavilionPieceView view in builtRoot.GetComponentsInChildren<PavilionPieceView>())if(PavilionPlan.RingBase(view.id)>=0)Require(Vector3.Distance(view.transform.position,PavilionPlan.Position(data,done,view.id))<1e-5f,"cancel left frame open");
                }
                foreach(var kv in stock)
                    if(data.parts[kv.Key].action==0)
                    {
                        // Every stock piece must lie within the yard rectangle beside the
                        // courtyard.
                        Bounds visual=RotatedBounds(kv.Key,kv.Value.transform.rotation,kv.Value.transform.position);
                        Require(visual.min.x>=-4.81f&&visual.max.x<=4.81f&&visual.min.z>=-16.81f&&visual.max.z<=-5.19f,"stock outside adjacent yard "+kv.Key);
                    }
                // A held press keeps its target when the pointer leaves; releasing cancels the animation.
                if(id==20)
                {
                    // Starts a press on connector 20, then feeds rays that miss everything while
                    // the button stays down: target and progress must persist; a release must zero
                    // progress.
                    press.Tick(false,id,false,0);press.Tick(true,id,true,.01f);checkedSlot=id;pathClear=true;
                    float last=press.progress;
                    for(int sample=0;sample<5;sample++)
                    {
                        UpdateInsertion(new Ray(new Vector3(100,100,100),Vector3.up),true,false,true);
                        Require(selectedSlot==id&&aiming&&press.progress>last,"held animation lost target when pointer left");
                        last=press.progress;yield return null;
                    }
                    UpdateInsertion(new Ray(new Vector3(100,100,100),Vector3.up),true,false,false);
                    Require(press.progress==0,"release did not cancel animation");AnimateLooseFrame(-1,0);aiming=true;
                }
                Require(Commit(),"commit failed "+id);steps++;
                if(PavilionPlan.RoofTile(id))Require(done.Contains(id-6),"tile did not install backing");
                // Every installed group member must sit at the work offset, or at zero once the
                // lift is done.
                foreach(int installed in done)
                    if(data.parts[installed].action==0 && data.parts[installed].group>=0)
                        Require(Vector3.Distance(PavilionPlan.Offset(data,done,installed),done.Contains(16)?Vector3.zero:data.groups[0].workOffset)<1e-5f,"persistent gap "+installed);
                Require(PavilionPlan.ValidSave(data,Snapshot()),"save invalid "+id);
                Require(!stock.ContainsKey(12)&&!stock.ContainsKey(35)&&!stock.ContainsKey(36),"closing action offered");
                if(id==73)
                {
                    focus=new Vector3(-10,7.4f,-11);distance=4.5f;pitch=12;yaw=26;PositionCamera();
                    yield return null;RenderEvidence("finial-exterior-cap.png");
                }
                if(id==27)
                {
                    focus=new Vector3(0,4,0);distance=13;pitch=30;PositionCamera();
                    yield return null;RenderEvidence("v10-upper-seated.png");
                }
                yield return null;
            }
            // 65 manual steps; automatic closures and backings make up the rest of the 74 parts.
            Require(steps==65 && VisibleInstalled==65 && VisibleTotal==65 && done.Count==74 && stock.Count==0,"completion count");
            // After completion a reload must restore the same installed set.
            HashSet<int> completed=new HashSet<int>(done);
            done.Clear();consumed.Clear();placements.Clear();poses.Clear();LoadProgress();
            Require(done.SetEquals(completed),"reload failed");Home();yield return null;RenderEvidence("courtyard-complete.png");
            focus=new Vector3(-10,4,-11);distance=17;pitch=30;yaw=180;PositionCamera();
            yield return null;RenderEvidence("v10-complete.png");
        }
        /// <summary>
        /// Visual preview mode: saves go to the project folder instead of the player's save.
        /// </summary>
        bool IsolatedPreview{get{return System.Array.IndexOf(RuntimeLaunch.Arguments,"--pavilion-qa")>=0;}}
        /// <summary>
        /// Roof trial mode starts with parts 0–54 already installed and has its own save file.
        /// </summary>
        bool RoofTrial{get{return System.Array.IndexOf(RuntimeLaunch.Arguments,"--pavilion-roof")>=0;}}
        string SavePath
        {get{
            // Tests write to a fixed fixture file inside the project, never to the player's data.
            if(testing)return Path.GetFullPath(Path.Combine(Application.dataPath,"../PavilionTestData/fixture-v10.json"));
            // Isolated visual QA must never consume or overwrite the player's ordinary save.
            if(IsolatedPreview)return Path.GetFullPath(Path.Combine(Application.dataPath,
                "../PavilionTestData/interactive-v10"+(RoofTrial?"-roof":"")+".json"));
            // Normal play saves under the platform's persistent data path, separate files for the
            // roof trial and the full build.
            return Path.Combine(Application.persistentDataPath,RoofTrial?"pavilion-roof-v10.json":"pavilion-assembly-v10.json");
        }}

        /// <summary>
        /// Sets up the whole scene in order; any exception leaves failure set so OnGUI shows it and
        /// Update stays idle.
        /// </summary>
        void Start()
        {
            // Test mode runs in the background and skips loading a save, so tests start from empty
            // progress.
            testing=System.Array.IndexOf(RuntimeLaunch.Arguments,"--pavilion-test")>=0;
            Application.targetFrameRate=60;if(testing)Application.runInBackground=true;
            try
            {
                data=PavilionPlan.Load();
                // The four materials that Wood() indexes by part stage.
                meshes=new Mesh[data.parts.Length];woods=new Material[]{WorkshopArt.Wood(),WorkshopArt.LightWood(),
                    PavilionFoundationStone(),WorkshopArt.Lit("青灰瓦",new Color(.25f,.30f,.31f))};
                hint=Transparent("待装木构件",new Color(.26f,.65f,.66f,.17f));
                good=Transparent("对位正确",new Color(.28f,.88f,.57f,.70f));bad=Transparent("方向未对齐",new Color(.96f,.40f,.23f,.65f));
                heldMat=Transparent("手持构件",new Color(.94f,.76f,.43f,.85f));bearingMat=WorkshopArt.Lit("当前椽木的承托件",new Color(.96f,.65f,.18f));
                font=Font.CreateDynamicFontFromOSFont(new[]{"Microsoft YaHei","Arial"},18);
                for(int i=0;i<meshes.Length;i++)
                {
                    PavilionPart part=data.parts[i];Mesh mesh=new Mesh();mesh.name=part.name;mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
                    mesh.vertices=part.vertices;mesh.triangles=part.triangles;
                    Vector2[] uv=new Vector2[part.vertices.Length];
                    // One planar formula for every face: u = x + z, v = y + z in part space.
                    for(int j=0;j<uv.Length;j++){Vector3 v=part.vertices[j];uv[j]=new Vector2(v.x+v.z,v.y+v.z);}
                    mesh.uv=uv;mesh.RecalculateNormals();mesh.RecalculateBounds();meshes[i]=mesh;
                }
                PrepareEdges();
                // The three roots Rebuild clears and refills.
                builtRoot=new GameObject("已安装木构件").transform;stockRoot=new GameObject("本批材料").transform;guideRoot=new GameObject("装配位置").transform;
                BuildEnvironment();BuildFixedPlatform();
                var cameraObject=new GameObject("六角亭相机");view=cameraObject.AddComponent<Camera>();cameraObject.AddComponent<AudioListener>();
                view.nearClipPlane=.04f;view.farClipPlane=100;view.fieldOfView=48;view.clearFlags=CameraClearFlags.Skybox;
                sound=gameObject.AddComponent<WorkshopSound>();
                direction=new GameObject("榫卯进给路径").AddComponent<LineRenderer>();direction.material=good;direction.startWidth=.022f;direction.endWidth=.008f;direction.positionCount=2;direction.enabled=false;
                // Loads progress before the first Rebuild so the yard shows the restored batch.
                if(!testing)LoadProgress();Rebuild();PositionCamera();
                Debug.Log("PAVILION_READY parts="+data.parts.Length+" batches="+PavilionPlan.Batches.Length+" save="+SavePath);
                // Tests run as a coroutine so they can yield frames between steps.
                if(testing)StartCoroutine(RunTests());
            }
            catch(Exception ex){failure="六角亭加载失败："+ex.Message;Debug.LogException(ex);if(testing)Application.Quit(1);}
        }

        /// <summary>
        /// Dark plinth stone with a two-course ashlar texture; fixed seed, so identical each run.
        /// </summary>
        static Material PavilionFoundationStone()
        {
            // One world metre per repeat.
            Material material=WorkshopArt.Lit("台基深青石条石",Color.white,.85f);
            var texture=new Texture2D(256,256,TextureFormat.RGB24,true){wrapMode=TextureWrapMode.Repeat,filterMode=FilterMode.Trilinear,anisoLevel=16};
            System.Random rng=new System.Random(179);
            for(int y=0;y<256;y++)for(int x=0;x<256;x++)
            {
                // Grain is half Perlin noise stretched along x and half per-pixel randomness.
                float grain=.5f*Mathf.PerlinNoise(x*.045f,y*.12f)+.5f*(float)rng.NextDouble();
                Color colorValue=Color.Lerp(new Color(.24f,.29f,.30f),new Color(.39f,.43f,.43f),grain);
                // Each 128-pixel row is one course; a two-pixel joint runs along the bottom of
                // each course, and vertical joints sit at x = 0 in the lower course and x = 128 in
                // the upper one.
                int row=y/128; if(y%128<2||(x+row*128)%256<2) colorValue=new Color(.18f,.22f,.23f);
                texture.SetPixel(x,y,colorValue);
            }
            texture.Apply(); material.SetTexture("_BaseMap",texture);material.SetFloat("_Smoothness",.08f);
            return material;
        }
        void PrepareEdges()
        {
            // Loads the line shader from Resources and builds one line mesh per part.
            edgeMaterial=new Material(Resources.Load<Shader>("PavilionEdges"));edgeMeshes=new Mesh[data.parts.Length];
            foreach(PavilionPart p in data.parts)edgeMeshes[p.id]=CreateEdgeMesh(p);
        }
        Mesh CreateEdgeMesh(PavilionPart p)
        {
            // Returns null when the part has no edge pairs.
            Vector3[] raw=p.edgeVertices; if(raw==null||raw.Length==0) return null;
            // Each consecutive pair of points is one segment; an odd final point is ignored.
            int lines=raw.Length/2; Vector3[] v=new Vector3[lines*4]; Vector2[] uv=new Vector2[v.Length]; Vector4[] t=new Vector4[v.Length]; int[] ids=new int[lines*6];
            for(int i=0;i<lines;i++)
            {
                // Each segment becomes a quad with two vertices at each end, zero-area in mesh
                // space, so its visible width comes from the edge shader.
                Vector3 a=raw[i*2],b=raw[i*2+1],d=b-a; int vi=i*4;v[vi]=v[vi+1]=a;v[vi+2]=v[vi+3]=b;
                // The shader receives the side of the line through uv.x (−1 or +1) and the segment
                // direction through the tangent.
                for(int j=0;j<4;j++){uv[vi+j]=new Vector2(j%2==0?-1:1,0);t[vi+j]=new Vector4(d.x,d.y,d.z,0);}
                // Two triangles per segment: (a, a, b) and (b, a, b) in vertex order vi, vi+1,
                // vi+2 and vi+2, vi+1, vi+3.
                int ii=i*6;ids[ii]=vi;ids[ii+1]=vi+1;ids[ii+2]=vi+2;ids[ii+3]=vi+2;ids[ii+4]=vi+1;ids[ii+5]=vi+3;
            }
            Mesh mesh=new Mesh();mesh.name=p.name+"结构线";mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices=v;mesh.uv=uv;mesh.tangents=t;mesh.triangles=ids;mesh.RecalculateBounds();return mesh;
        }
        void AddFixedEdges(GameObject owner,PavilionPart part)
        {
            // Builds a new edge mesh per fixed part, since fixed parts have no entry in
            // edgeMeshes.
            Mesh mesh=CreateEdgeMesh(part); if(!mesh)return;
            GameObject lines=new GameObject("底座轮廓线"); lines.transform.SetParent(owner.transform,false);
            lines.AddComponent<MeshFilter>().sharedMesh=mesh; MeshRenderer renderer=lines.AddComponent<MeshRenderer>();
            renderer.sharedMaterial=edgeMaterial;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;renderer.enabled=structureLines;
        }
        void AddEdges(GameObject owner,int id)
        {
            // No-op when edges were never prepared or the part has no edge mesh.
            if(edgeMeshes==null||!edgeMeshes[id])return;
            GameObject lines=new GameObject("结构线");lines.transform.SetParent(owner.transform,false);
            lines.AddComponent<MeshFilter>().sharedMesh=edgeMeshes[id];
            MeshRenderer renderer=lines.AddComponent<MeshRenderer>();
            renderer.sharedMaterial=edgeMaterial;
            renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
            renderer.enabled=structureLines;
        }
        /// <summary>
        /// New edge renderers read structureLines when created, so toggling only has to visit the
        /// ones already in the scene, hidden ones included.
        /// </summary>
        void ToggleEdges()
        {
            structureLines=!structureLines;
            foreach(MeshRenderer renderer in FindObjectsOfType<MeshRenderer>(true))
                if(renderer.sharedMaterial==edgeMaterial)renderer.enabled=structureLines;
        }

        /// <summary>
        /// Builds the fixed plinth pieces from the data with world-space planar UVs, a collider and
        /// outline edges.
        /// </summary>
        void BuildFixedPlatform()
        {
            Transform group=new GameObject("固定台基与入口（不参与供料）").transform;
            foreach(PavilionPart fixture in data.fixedParts)
            {
                Mesh mesh=new Mesh();mesh.name=fixture.name;mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.vertices=fixture.vertices;mesh.triangles=fixture.triangles;mesh.RecalculateNormals();
                Vector2[] uv=new Vector2[mesh.vertexCount];
                for(int i=0;i<uv.Length;i++)
                {
                    Vector3 v=mesh.vertices[i]+fixture.position,normal=mesh.normals[i];
                    // Same projection as StonePavingBox but with a 0.6 normal threshold and world
                    // positions from the fixture's offset.
                    uv[i]=Mathf.Abs(normal.y)>.6f?new Vector2(v.x,v.z):Mathf.Abs(normal.x)>.6f?new Vector2(v.z,v.y):new Vector2(v.x,v.y);
                }
                mesh.uv=uv;mesh.RecalculateBounds();
                // The name is what LiftTargetHit compares against when aiming a lift.
                GameObject plinth=new GameObject("固定台基");plinth.transform.SetParent(group);plinth.transform.position=fixture.position;
                plinth.AddComponent<MeshFilter>().sharedMesh=mesh;plinth.AddComponent<MeshRenderer>().sharedMaterial=woods[2];
                // A mesh collider lets the pointer ray hit the plinth.
                plinth.AddComponent<MeshCollider>().sharedMesh=mesh; AddFixedEdges(plinth,fixture);
            }
        }
        /// <summary>
        /// True when a manual group action in the current batch lists this part as a member, so the
        /// part is shown inside the group in the yard rather than as installed.
        /// </summary>
        bool HiddenForGroupAction(int id)
        {
            foreach(PavilionPart p in data.parts)if(!p.automatic && p.batch==batch && p.action>0 && System.Array.IndexOf(p.members,id)>=0)return true;
            return false;
        }
        GameObject AssemblyView(int id,Transform parent,bool heldView)
        {
            // The root only holds the members; its own mesh and collider are switched off.
            GameObject root=Piece(id,parent,heldMat,heldView);root.GetComponent<Renderer>().enabled=false;root.GetComponent<Collider>().enabled=false;
            foreach(int member in data.parts[id].members)
            {
                // Each member reports the group id, so clicking any member picks the whole group.
                GameObject m=Piece(member,root.transform,Wood(member),heldView); if(heldView)AddEdges(m,member);m.GetComponent<PavilionPieceView>().id=id;m.name="组合成员 / "+member;
                m.transform.position=PavilionPlan.MemberPose(data,id,member,0);
            }
            return root;
        }

        /// <summary>
        /// Reposes a group built by AssemblyView at a given progress along the group motion.
        /// </summary>
        void AnimateAssembly(GameObject root,int id,float progress,Material material)
        {
            // The root is reset first because members are placed in world space.
            root.transform.SetPositionAndRotation(Vector3.zero,Quaternion.identity);
            // Pose each member on its own rather than moving the group as one rigid body.
            int index=0;
            foreach(Transform child in root.transform)
            {
                // Relies on children being in the same order as members, which AssemblyView
                // guarantees by creating them in that order.
                int member=data.parts[id].members[index++];
                child.position=PavilionPlan.MemberPose(data,id,member,progress);
                child.rotation=Quaternion.identity;
                child.GetComponent<Renderer>().sharedMaterial=Wood(member);
            }
        }
        /// <summary>
        /// Hides the guide of the aimed slot while the held piece fits it; a cue sounds when
        /// rotated is true and a slot has newly become aligned.
        /// </summary>
        void UpdateRotationFeedback(bool rotated)
        {
            HashSet<int> matched=new HashSet<int>();
            bool newlyAligned=false;
            foreach(KeyValuePair<int,GameObject> pair in jointHints)
            {
                // A guide counts as aligned only for the slot being aimed, when the slot is ready
                // and the piece fits at the current rotation.
                bool localJoint=aiming && pair.Key==selectedSlot && held>=0 && PavilionPlan.Ready(data,done,pair.Key) &&
                                PavilionPlan.Fits(data,held,pair.Key,rotation);
                pair.Value.SetActive(!localJoint);
                if(localJoint)
                {
                    matched.Add(pair.Key);
                    if(!rotationAlignedSlots.Contains(pair.Key))newlyAligned=true;
                }
            }
            // Remembers this call's aligned slots so the next call can tell a new alignment from a
            // stable one.
            rotationAlignedSlots.Clear();rotationAlignedSlots.UnionWith(matched);
            if(rotated && newlyAligned)
            {
                sound.TileTap(); rotationCueCount++;
                notice="方向已对齐。接头提示已隐藏，可以观察榫卯并推进。";
            }
        }
        /// <summary>
        /// Creates one visible piece of a part with mesh, collider and view id; ghosts skip shadows
        /// and edges.
        /// </summary>
        GameObject Piece(int id,Transform parent,Material material,bool ghost)
        {
            PavilionPart part=data.parts[id];
            GameObject piece=new GameObject((ghost?"落位 / ":"")+part.name);piece.transform.SetParent(parent,false);
            piece.AddComponent<MeshFilter>().sharedMesh=meshes[id];
            MeshRenderer renderer=piece.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;
            if(ghost){renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;}
            piece.AddComponent<MeshCollider>().sharedMesh=meshes[id];
            PavilionPieceView pieceView=piece.AddComponent<PavilionPieceView>();pieceView.id=id;pieceView.ghost=ghost;
            if(!ghost)AddEdges(piece,id);
            // A roof tile carries its backing plank until the plank is installed.
            if(PavilionPlan.RoofTile(id)&&!done.Contains(id-6))
            {
                int backing=id-6;
                // A ghost or guide backing takes the same material; otherwise the backing gets its
                // own wood.
                GameObject plank=Piece(backing,piece.transform,parent==guideRoot?material:Wood(backing),ghost);
                // Keeps the backing at its relative placement to the tile.
                plank.transform.localPosition=data.parts[backing].position-part.position;
                // The plank reports the tile's id, so clicking it picks the tile.
                plank.GetComponent<PavilionPieceView>().id=id;
                if(ghost)AddEdges(plank,backing);
            }
            return piece;
        }
        /// <summary>
        /// Example: stage 3 uses woods[3], stage 2 woods[2], stage 1 woods[0], stage 0 woods[1].
        /// </summary>
        Material Wood(int id){return woods[data.parts[id].stage>=2?data.parts[id].stage:data.parts[id].stage==1?0:1];}
        /// <summary>
        /// Deactivates children before the deferred Destroy so same-frame searches such as
        /// GetComponentsInChildren no longer find them.
        /// </summary>
        static void Clear(Transform root){foreach(Transform child in root){child.gameObject.SetActive(false);Destroy(child.gameObject);}}
        Bounds RotatedBounds(int id,Quaternion q,Vector3 position)
        {
            // Starts the box at the first vertex, not the origin, so the bounds hug the geometry.
            Bounds b=new Bounds(position+q*data.parts[id].vertices[0],Vector3.zero);
            foreach(Vector3 v in data.parts[id].vertices)b.Encapsulate(position+q*v);
            // Until its backing is installed, a roof tile carries the backing, so its bounds include it.
            if(PavilionPlan.RoofTile(id)&&!done.Contains(id-6))
                foreach(Vector3 v in data.parts[id-6].vertices)b.Encapsulate(position+q*(v+data.parts[id-6].position-data.parts[id].position));
            return b;
        }
        void LayoutBatch()
        {
            // Rows fill the yard along x from −4.6 up to 4.5, starting at z = −16.5, with 0.22 m
            // gaps.
            float x=-4.6f,z=-16.5f,row=0;
            foreach(PavilionPart p in data.parts)
                if(Available(p.id))
                {
                    // Group actions stay at their work position in the assembly area, not in a
                    // yard row.
                    if(p.action>0){poses[p.id]=new PavilionYardPose{id=p.id,position=p.position+data.groups[p.group].workOffset,rotation=Quaternion.identity};continue;}
                    Quaternion q=YardRotation(p.id);Bounds b=RotatedBounds(p.id,q,Vector3.zero);
                    // A part that would pass x = 4.5 starts a new row beyond the deepest part of
                    // the current one.
                    if(x+b.size.x>4.5f){x=-4.6f;z+=row+.22f;row=0;}
                    // Places the bounds' minimum corner at (x, 0.025, z); a pose already saved is
                    // kept, but the row still advances by this part's size.
                    if(!poses.ContainsKey(p.id))poses[p.id]=new PavilionYardPose{id=p.id,position=new Vector3(x-b.min.x,.025f-b.min.y,z-b.min.z),rotation=q};
                    // Example: a part 3 m wide at x = −4.6 moves x to −1.38; once a row reaches z
                    // = −5.3 the batch no longer fits and loading fails.
                    x+=b.size.x+.22f;row=Mathf.Max(row,b.size.z);if(z+b.size.z>-5.3f)throw new Exception("本批构件超出材料场");
                }
        }
        void Rebuild()
        {
            // Everything is rebuilt from done, consumed and poses.
            Clear(builtRoot);Clear(stockRoot);Clear(guideRoot);stock.Clear();ghosts.Clear();
            // Refreshes the cached batch before layout, since Available depends on it.
            batch=Batch;LayoutBatch();
            foreach(PavilionPart p in data.parts)
            {
                // Installed members are shown unless a pending group action carries them.
                if(done.Contains(p.id) && p.action==0 && !HiddenForGroupAction(p.id))
                    Piece(p.id,builtRoot,Wood(p.id),false).transform.position=PavilionPlan.Position(data,done,p.id);
                // Current supplies go to the yard; ghosts mark every ready slot.
                if(Available(p.id))
                {
                    // Group actions appear as their assembled members; other parts use their yard
                    // pose.
                    GameObject source=p.action>0?AssemblyView(p.id,stockRoot,false):Piece(p.id,stockRoot,Wood(p.id),false);
                    if(p.action==0)source.transform.SetPositionAndRotation(poses[p.id].position,poses[p.id].rotation);
                    stock[p.id]=source;
                }
                // Every ready slot gets a ghost at its planned position.
                if(PavilionPlan.Ready(data,done,p.id)){GameObject g=Piece(p.id,guideRoot,hint,true);g.transform.position=PavilionPlan.Position(data,done,p.id);ghosts[p.id]=g;}
            }
            RefreshHints();
        }
        void Pick(int id)
        {
            // Ignored when the part is not on offer or something is already held.
            if(!Available(id)||held>=0)return;
            held=id;checkedSlot=-1;inspectJoint=false;helpOutline=false;selectedSlot=CurrentSlot(id);
            // Upright posts start standing; others keep their yard yaw before snapping to the
            // grid.
            rotation=UprightPost(id)?Quaternion.identity:poses[id].rotation;
            rotation=RotationOnGrid(id,selectedSlot,rotation);
            stock[id].SetActive(false);
            carried=data.parts[id].action>0?AssemblyView(id,transform,true):Piece(id,transform,Wood(id),true);
            if(data.parts[id].action==0)AddEdges(carried,id);
            // Carried colliders are disabled so pointer rays and guide raycasts pass through the
            // held piece.
            Collider[] colliders=carried.GetComponentsInChildren<Collider>();for(int i=0;i<colliders.Length;i++)colliders[i].enabled=false;
            press.Block();
            // Pre-computes whether the matched slot's approach is clear.
            pathClear=selectedSlot>=0 && PavilionPlan.PathClear(data,done,selectedSlot,PavilionPlan.Approach(data,done,selectedSlot),out int blocker);
            notice="已拿起 "+data.parts[id].name+"。观察榫头与卯口，靠近接头尝试；J近看构件，H主动求助。";
            // Notice order matters: the pickup text is replaced by any guidance, and a frame lift
            // always gets its own instruction.
            RefreshHints();HighlightSupports(-1);GuidePickedPart();if(data.parts[id].action==2)notice="框架已选中。点击并按住底座上的半透明框架，开始吊装；Esc取消。";
        }
        void ReturnHeld(){
            // Returns any displaced ring members to their seats before dropping the carried copy.
            AnimateLooseFrame(-1,0);
            if(held>=0&&stock.TryGetValue(held,out GameObject source))source.SetActive(true);
            if(carried)Destroy(carried);held=-1;selectedSlot=-1;helpOutline=false;aiming=false;inspectJoint=false;HideMarker();press.Block();direction.enabled=false;RefreshHints();HighlightSupports(-1);}
        /// <summary>
        /// With an id, the supports of that part take bearingMat; with −1, all pieces get their
        /// wood back.
        /// </summary>
        void HighlightSupports(int id)
        { foreach(PavilionPieceView view in builtRoot.GetComponentsInChildren<PavilionPieceView>()) view.GetComponent<Renderer>().sharedMaterial=id>=0 && System.Array.IndexOf(data.parts[id].supports,view.id)>=0 ? bearingMat : Wood(view.id); }
        bool Commit()
        {
            // Rechecks everything the aiming loop checks, so tests and direct calls cannot install
            // an invalid placement.
            if(held<0||selectedSlot<0||consumed.Contains(held)||!PavilionPlan.Ready(data,done,selectedSlot)||!PavilionPlan.Fits(data,held,selectedSlot,rotation)||!PavilionPlan.PathClear(data,done,selectedSlot,PavilionPlan.Approach(data,done,selectedSlot),out int blocker))return false;
            int placedDelivery=data.parts[held].delivery;
            done.Add(selectedSlot);consumed.Add(held);placements.Add(new PavilionPlacement{source=held,slot=selectedSlot,rotation=rotation});
            // Automatic parts and module backings are added before Rebuild so they appear in the
            // same rebuild; returns true even when the save fails, leaving the save error as the
            // notice.
            CompleteAutomatic();CompleteRoofModules();ReturnHeld();Rebuild();sound.WoodTap();if(SaveProgress(false))
            notice=batch==PavilionPlan.Batches.Length?"六角亭完成！可以自由环绕查看。":data.parts[CurrentFirstSlot()].delivery!=placedDelivery ?
                "进入下一组装配："+PavilionPlan.Batches[batch]:"已安装到位。本批剩余构件仍在材料场，可以继续选件。";return true;
        }
        /// <summary>
        /// Falls back to 0 when no manual part remains in the batch.
        /// </summary>
        int CurrentFirstSlot()
        { foreach(PavilionPart p in data.parts)if(!p.automatic && p.batch==batch)return p.id;return 0; }
        /// <summary>
        /// Example for Home: focus (−5, 2, −4), pitch 38, yaw 180, distance 39 puts the camera near
        /// (−5, 26.0, 26.7), looking back at the focus from the +z side.
        /// </summary>
        void PositionCamera(){view.transform.position=focus+Quaternion.Euler(pitch,yaw,0)*new Vector3(0,0,-distance);view.transform.LookAt(focus);}
        void FocusTarget()
        {
            // Ignored while a press is animating, so the camera cannot jump mid-install.
            if(held<0 || press.progress>0)return;
            selectedSlot=CurrentSlot(held);
            if(selectedSlot<0){notice=BlockedPickReason(held)??"这件构件目前没有可承托的位置，可先J近看，或放回换件。";return;}
            rotation=RotationOnGrid(held,selectedSlot,rotation);
            helpOutline=true;inspectJoint=false;RefreshHints();HighlightSupports(selectedSlot);
            // Frame the matched slot.
            focus=PavilionPlan.Position(data,done,selectedSlot);distance=data.parts[held].action>0?18:8;pitch=34;
            // The plinth lift frames the midpoint between work and mount positions, raised by half
            // the lift height.
            if(data.parts[held].action==2 && data.parts[held].group==0)
            {
                // The plinth lift frames the workbench and the plinth together.
                PavilionAssemblyGroup group=data.groups[data.parts[held].group];
                focus=data.parts[held].position+(group.workOffset+group.mountOffset)*.5f+Vector3.up*group.liftHeight*.5f;distance=31;pitch=24;
            }
            PositionCamera();notice="求助轮廓已显示。仍需亲自旋转，对准局部接口后推进。";
        }
        void FocusJoint()
        {
            if(held<0 || press.progress>0)return;
            inspectJoint=true;int matching=CurrentSlot(held);selectedSlot=matching;rotation=RotationOnGrid(held,matching,rotation);
            // Frames a point 30 percent of the way along the approach from the joint, or the
            // part's yard pose when no slot matches.
            focus=matching>=0?JointWorld(matching)+PavilionPlan.Approach(data,done,matching)*.3f:poses[held].position;
            // Without a slot, distance is 1.25 times the mesh diagonal, at least 2 m.
            distance=matching>=0?2.6f:Mathf.Max(2,meshes[held].bounds.size.magnitude*1.25f);pitch=12;
            yaw=matching>=0?JointYaw(matching):24;
            PositionCamera();notice="近看榫卯：Q/E水平转45°；右键环绕。接头附近才会出现对位反馈。";
        }
        void FocusYard(){inspectJoint=false;focus=new Vector3(0,0,-11);distance=13;pitch=52;PositionCamera();}
        void Home(){inspectJoint=false;focus=new Vector3(-5,2,-4);distance=39;pitch=38;yaw=180;PositionCamera();}
        /// <summary>
        /// Maps the mouse into the 1280x720 canvas: flips y, removes the letterbox offset and
        /// divides by the scale. Example: at 1920x1080, mouse (459, 980) becomes (306, 66.7).
        /// </summary>
        Vector2 GuiPoint{get{return new Vector2((Input.mousePosition.x-uiOffset.x)/uiScale,
            (Screen.height-Input.mousePosition.y-uiOffset.y)/uiScale);}}
        /// <summary>
        /// True over the left panel, the bottom strip, the top bar, or anywhere while the menu is
        /// open.
        /// </summary>
        bool OverUI(){return menu||(GuiPoint.x<306&&GuiPoint.y<630)||GuiPoint.y>650||GuiPoint.y<62;}
        /// <summary>
        /// Player input each frame; tests and load failures skip it entirely.
        /// </summary>
        void Update()
        {
            if(!view||testing||failure.Length>0)return;
            if(Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape returns a held piece first; otherwise it toggles the menu.
                if(held>=0){ReturnHeld();notice="构件已放回原位置。";}
                else {menu=!menu;confirmReset=false;}press.Cancel();
            }
            if(Input.GetKeyDown(KeyCode.F5))SaveProgress(true);
            // While the menu is open the press is kept released and no world input is read.
            if(menu) {press.Tick(false,-1,false,0);return;}
            bool cameraMove=Input.GetMouseButton(1)||Input.GetMouseButton(2),rotated=false;
            // In-world drag: no separate orbit keys.  Shift reuses the same pointer for pan/move.
            if(cameraMove)
            {
                float mx=Input.GetAxisRaw("Mouse X"), my=Input.GetAxisRaw("Mouse Y");
                // Shift pans the focus across the view, scaled by distance; otherwise yaw turns 3
                // degrees per raw mouse unit and pitch is clamped to −12…85.
                if(Input.GetKey(KeyCode.LeftShift))
                    focus+=(-view.transform.right*mx-view.transform.up*my)*distance*.012f;
                else {yaw+=mx*3;pitch=Mathf.Clamp(pitch-my*3,-12,85);}
            }
            // Each scroll notch changes distance by 8 percent, clamped to 1.5–40 m; 10 m becomes
            // 9.2 m.
            if(!OverUI())distance=Mathf.Clamp(distance-Input.mouseScrollDelta.y*distance*.08f,1.5f,40);
            if(Input.GetKeyDown(KeyCode.L))ToggleEdges();
            if(Input.GetKeyDown(KeyCode.Home))Home();if(Input.GetKeyDown(KeyCode.Y))FocusYard();
            if(Input.GetKeyDown(KeyCode.H))FocusTarget();if(Input.GetKeyDown(KeyCode.J))FocusJoint();
            PositionCamera();
            // Q/E turn by 45 degrees, except for the round cap and while a press is moving.
            if(held>=0 && held!=73 && press.progress<=0)
            {
                if(Input.GetKeyDown(KeyCode.Q))
                    {rotation=Quaternion.AngleAxis(45,Vector3.up)*rotation;rotated=true;}
                if(Input.GetKeyDown(KeyCode.E))
                    {rotation=Quaternion.AngleAxis(-45,Vector3.up)*rotation;rotated=true;}
            }
            if(rotated)
            {
                press.Cancel();
                notice="对齐后按住左键，让榫头沿指定方向进入。";
            }
            Ray ray=view.ScreenPointToRay(Input.mousePosition);
            if(held<0)
            {
                // Ticks the press with no target while nothing is held; pickups wait until
                // press.needsRelease is false.
                press.Tick(Input.GetMouseButton(0),-1,false,0);
                // Direct-manipulation pickup: click a part lying in the materials yard.
                if(!OverUI()&&!cameraMove&&Input.GetMouseButtonDown(0)&&!press.needsRelease&&Physics.Raycast(ray,out RaycastHit hit,100))
                {
                    PavilionPieceView pieceView=hit.collider.GetComponent<PavilionPieceView>();
                    // Only stock pieces under the yard root can be picked, not ghosts or installed
                    // pieces.
                    if(pieceView&&!pieceView.ghost&&hit.collider.transform.IsChildOf(stockRoot)&&stock.ContainsKey(pieceView.id))
                    {
                        Pick(pieceView.id);
                    }
                }
            }
            else
                UpdateInsertion(ray,cameraMove,rotated);
        }
        /// <summary>
        /// Puts the held part down on the yard floor if it fits inside the yard and touches no
        /// other stock piece.
        /// </summary>
        bool TryDrop(Ray ray)
        {
            // No ordinary shortcut bypasses the aligned joint slide or launch motion.
            if(data.parts[held].action>0){notice="整组框架只能按导向合拢或上台；Esc放回工装。";return false;}
            // Intersects the pointer ray with the ground plane y = 0.
            Plane floor=new Plane(Vector3.up,Vector3.zero); if(!floor.Raycast(ray,out float enter))return false;
            Vector3 position=ray.GetPoint(enter); Bounds b=RotatedBounds(held,rotation,position);
            // Lifts the piece so its lowest point is 2.5 cm above the ground.
            position.y+=.025f-b.min.y;b=RotatedBounds(held,rotation,position);
            // The yard rectangle is x −4.8…4.8, z −16.8…−5.2, slightly larger than the area
            // LayoutBatch fills.
            if(b.min.x<-4.8f||b.max.x>4.8f||b.min.z<-16.8f||b.max.z>-5.2f)return false;
            // Each other visible stock bounds grows by 0.01 m in size before the overlap test.
            foreach(KeyValuePair<int,GameObject> kv in stock) if(kv.Key!=held&&kv.Value.activeSelf)
            {Bounds other=kv.Value.GetComponent<Renderer>().bounds;other.Expand(.01f);if(b.Intersects(other)){notice="这里已有构件，请留出空隙。";return false;}}
            // Saves the new yard pose and moves the hidden stock object there before ReturnHeld
            // shows it again.
            poses[held]=new PavilionYardPose{id=held,position=position,rotation=rotation};stock[held].transform.SetPositionAndRotation(position,rotation);ReturnHeld();SaveProgress(false);notice="构件已放到材料场。";return true;
        }
        /// <summary>
        /// Copies the live collections so later changes do not alter the snapshot; yardLayout 2
        /// marks the current yard coordinates.
        /// </summary>
        PavilionSave Snapshot()
        { return new PavilionSave{yardLayout=2,sourceSha256=data.sourceSha256,installed=new List<int>(done),placements=new List<PavilionPlacement>(placements),yard=new List<PavilionYardPose>(poses.Values)}; }
        bool SaveProgress(bool tell)
        {
            // After a failed load, saving is refused until a restart, so the unreadable file is
            // not overwritten.
            if(saveBlocked){notice="原存档读取失败，已保护原文件；请通过重新开始建立新进度。";return false;}
            try
            {
                PavilionSave save=Snapshot();
                // Validates before writing, so an invalid state never reaches disk.
                if(!PavilionPlan.ValidSave(data,save)) throw new Exception("进度校验失败");
                CampaignProgress.Write(SavePath,JsonUtility.ToJson(save,true));if(tell)notice="六角亭进度已保存。";return true;
            } catch(Exception ex){notice="保存失败："+ex.Message;Debug.LogWarning(notice);return false;}
        }
        void LoadProgress()
        {
            // With no save file, the roof trial seeds its preinstalled frame; a normal build
            // starts empty.
            if(!File.Exists(SavePath)){if(RoofTrial)SeedRoofTrial();return;}
            try
            {
                PavilionSave save=JsonUtility.FromJson<PavilionSave>(File.ReadAllText(SavePath));
                // A save that fails validation throws, which sets saveBlocked.
                if(!PavilionPlan.ValidSave(data,save))throw new Exception("数据版本或装配依赖不符");
                // Adds to done without clearing it, so callers clear done before reloading.
                foreach(int id in save.installed)done.Add(id);
                placements.Clear();consumed.Clear();
                foreach(PavilionPlacement placement in save.placements){placements.Add(placement);consumed.Add(placement.source);}
                // Poses from older yard layouts are moved: x > 0 shifts by (−9, 0, −11), the rest
                // by (10, 0, 0); an old pose at (8, 0, 0) becomes (−1, 0, −11).
                foreach(PavilionYardPose pose in save.yard){
                    // Poses from older yard layouts are shifted into the current yard.
                    if(data.parts[pose.id].action==0 && save.yardLayout<2) pose.position+=pose.position.x>0 ?
                        new Vector3(-9,0,-11):new Vector3(10,0,0);
                    poses[pose.id]=pose;
                }
                notice="已恢复六角亭装配进度。";
            } catch(Exception ex){saveBlocked=true;notice="原存档已保留："+ex.Message;}
        }
        void SeedRoofTrial()
        {
            // Installs parts 0–54 as their own sources with no rotation.
            for(int id=0;id<55;id++) {done.Add(id);consumed.Add(id);placements.Add(new PavilionPlacement{source=id,slot=id,rotation=Quaternion.identity});}
            notice="屋面专项试玩：木构已预搭，先安装木基层。";
        }
        void ResetProgress()
        {
            try
            {
                // Copies the existing save to a timestamped backup before clearing progress.
                if(File.Exists(SavePath))File.Copy(SavePath,SavePath+".restart-"+System.DateTime.Now.ToString("yyyyMMdd-HHmmssfff")+".bak");
                ReturnHeld();done.Clear();consumed.Clear();placements.Clear();poses.Clear();
                if(RoofTrial)SeedRoofTrial();
                // Clears the block so the fresh state can be saved.
                saveBlocked=false;Rebuild();SaveProgress(true);menu=false;confirmReset=false;Home();
            } catch(Exception ex){notice="无法重新开始："+ex.Message;}
        }
        /// <summary>
        /// Tests never save on quit.
        /// </summary>
        void OnApplicationQuit(){if(data!=null&&!testing)SaveProgress(false);}
        /// <summary>
        /// Frees the meshes and materials created here, including the joint guides and their
        /// meshes.
        /// </summary>
        void OnDestroy(){if(meshes!=null)foreach(Mesh m in meshes)if(m)Destroy(m);
            if(edgeMeshes!=null)foreach(Mesh m in edgeMeshes)if(m)Destroy(m);
            if(edgeMaterial)Destroy(edgeMaterial);ClearJointHints();
            if(jointHintMaterial)Destroy(jointHintMaterial);}
    }
}
