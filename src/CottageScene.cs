/*
 * Builds the IMGUI tool strip for the construction game and generates the countryside scene around
 * the work yard. CottageTools lays out one button per tool in a column, reports which tool was
 * clicked, shows hover labels and draws a progress bar anchored to a point in the world. Draw and
 * DrawTooltip both compute the same row geometry. CountryYard makes a meadow heightfield that is
 * flat near the origin and textures it with a yard and a path. It then adds foundation strips,
 * trees, bushes, grass, props and lighting. All of its randomness comes from one seeded generator,
 * so Create gives the same scene each time as long as the order and count of random draws stay the
 * same.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Brickwork
{
public static class CottageTools
{
    public static readonly string[] Names = { "施工", "制作过梁", "材料铺", "锯台", "进度", "屋顶", "楼板支模", "请工人", "作弊", "查看", "系统" };
    static readonly int[] CottageOrder = { 0, 4, 7, 1, 2, 10 };
    static readonly int[] VillaOrder = { 0, 4, 7, 1, 2, 10 };
    static readonly int[] CottageCheatOrder = { 0, 4, 7, 1, 2, 10, 8 };
    static readonly int[] VillaCheatOrder = { 0, 4, 7, 1, 2, 10, 8 };
    /// <summary>
    /// Chooses one of four index lists from two flags. The cheat lists add tool 8 at the end, so
    /// the bar gains one row when cheat tools are shown.
    /// </summary>
    static int[] DisplayOrder => GameplayTuning.Current.showCheatTools
        ? (FormworkPlan.VillaLiveSite ? VillaCheatOrder : CottageCheatOrder)
        : (FormworkPlan.VillaLiveSite ? VillaOrder : CottageOrder);
    /// <summary>
    /// The height fits the rows: each row takes 51 px and 15 px is margin. Six tools give 321 px
    /// and seven give 372 px, which ends 15 px below the last 44 px button.
    /// </summary>
    public static Rect Bar => new Rect(12, 16, 60, DisplayOrder.Length * 51 + 15);
    public static Rect Panel => new Rect(84, 16, 340, Screen.height - 110);
    public static Rect Status => new Rect(80, 23, 230, 44);
    public static Rect Close => new Rect(Panel.xMax - 34, 20, 28, 26);
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a point on the bar is always a hit, and a point on the
    /// panel is a hit only when the panel argument is true.
    /// </summary>
    public static bool Hit(Vector2 point, bool panel) => Bar.Contains(point) || panel && Panel.Contains(point);
    public static void DrawLintelProgress(Camera camera, Vector3 position, float progress)
    {
        if (progress <= 0f) return;
        Vector3 screen = camera.WorldToScreenPoint(position);
        // A non-positive z means the point is behind the camera, so no bar is drawn.
        if (screen.z <= 0f) return;
        // Screen y grows upward but GUI y grows downward, so the bar goes at Screen.height -
        // screen.y, plus 28 px to sit below the point. It is then clamped to stay on screen.
        Rect r = new Rect(Mathf.Clamp(screen.x - 80, 80, Screen.width - 170), Mathf.Clamp(Screen.height - screen.y + 28, 20, Screen.height - 150), 160, 8);
        Color original = GUI.color;
        GUI.color = new Color(.08f, .12f, .09f, .8f);
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = new Color(.8f, .67f, .36f);
        // A progress of 0.45 fills the bar. For example, 0.225 fills half, and any value above
        // 0.45 is clamped to full width.
        GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(progress / .45f), r.height), Texture2D.whiteTexture);
        GUI.color = original;
        // The percentage uses the same 0.45 scale but is not clamped. So 0.225 reads as 50%, and
        // values above 0.45 read as more than 100%.
        GUI.Label(new Rect(r.x, r.y + 10, 180, 24), "正在安装过梁 " + (progress / .45f).ToString("P0"));
    }

    /// <summary>
    /// Returns the index of the clicked tool, or -1 when no button was clicked in this GUI event.
    /// </summary>
    public static int Draw(int selected)
    {
        GUI.Box(Bar, "");
        for (int k = 0; k < DisplayOrder.Length; k++)
        {
            int tool = DisplayOrder[k];
            Color old = GUI.backgroundColor;
            // The highlight tint is set just before this one button and restored right after, so
            // other rows keep the default background.
            if (tool == selected) GUI.backgroundColor = new Color(.63f, .80f, .64f);
            // DrawTooltip rebuilds this same rectangle, so the two layouts must change together.
            Rect r = new Rect(18, 23 + k * 51, 48, 44);
            bool clicked = GUI.Button(r, GUIContent.none);
            GUI.backgroundColor = old;
            GUI.DrawTexture(new Rect(r.center.x - 20, r.y + 2, 40, 40), CottageToolIcons.Get(tool), ScaleMode.ScaleToFit, true);
            if (tool == selected)
            {
                Color oldColor = GUI.color;
                GUI.color = new Color(.95f, .76f, .33f);
                GUI.DrawTexture(new Rect(r.x + 3, r.y + 8, 3, 28), Texture2D.whiteTexture);
                GUI.color = oldColor;
            }
            // Returning here skips drawing the remaining buttons for this event.
            if (clicked) return tool;
        }
        return -1;
    }

    public static void DrawTooltip()
    {
        Vector2 mouse = Event.current.mousePosition;
        for (int k = 0; k < DisplayOrder.Length; k++)
        {
            // Must match the button rectangle in Draw, or labels will appear beside the wrong
            // buttons.
            Rect r = new Rect(18, 23 + k * 51, 48, 44);
            if (!r.Contains(mouse)) continue;
            Rect label = new Rect(r.xMax + 8, r.center.y - 15, 88, 30);
            Color old = GUI.color;
            GUI.color = new Color(.10f, .13f, .11f, 1);
            GUI.DrawTexture(label, Texture2D.whiteTexture);
            GUI.color = old;
            GUI.Label(label, Names[DisplayOrder[k]], new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter });
            // At most one tooltip is shown per call.
            return;
        }
    }
}

public static class CountryYard
{
    /// <summary>
    /// Every helper below draws from this seeded generator. Adding or removing a single RandomRange
    /// call shifts every random value that follows it.
    /// </summary>
    static System.Random rng = new System.Random(421);
    static float RandomRange(float a, float b) => Mathf.Lerp(a, b, (float)rng.NextDouble());
    /// <summary>
    /// Within 6 units of the origin, basin is 0 and the ground sits flat at -0.025. At 20 units and
    /// beyond, the full noise applies, adding between -0.5 and 1.9. For example, a distance of 13
    /// gives an input of 0.5 and a smoothstep of 0.5.
    /// </summary>
    static float Height(float x, float z)
    {
        float basin = Mathf.SmoothStep(0, 1, (new Vector2(x, z).magnitude - 6f) / 14f);
        return -0.025f + basin * (Mathf.PerlinNoise(x * .065f + 19, z * .065f + 37) * 2.4f - .5f);
    }
    static GameObject DecorBox(string name, Vector3 p, Vector3 size, Material m)
    {
        GameObject o = WorkshopArt.Box(name, p, size, m);
        // Decor objects keep no collider.
        UnityEngine.Object.Destroy(o.GetComponent<Collider>());
        return o;
    }
    static Material Surface(string name, Color c, float scale = 8)
    {
        Material m = WorkshopArt.Lit(name, c, .85f);
        // Each Surface call takes 16,384 draws from rng, one per pixel, which moves the shared
        // sequence forward.
        Texture2D t = new Texture2D(128, 128, TextureFormat.RGB24, true);
        for (int z = 0; z < 128; z++) for (int x = 0; x < 128; x++)
        {
            // Brightness runs from 0.83 to about 1.03 and multiplies the material's base colour,
            // giving a faint mottled texture.
            float n = .83f + .13f * Mathf.PerlinNoise(x * .2f, z * .2f) + RandomRange(0, .07f);
            t.SetPixel(x, z, new Color(n, n, n));
        }
        t.Apply();
        m.SetTexture("_BaseMap", t);
        m.mainTextureScale = new Vector2(scale, scale);
        return m;
    }
    public static void Create()
    {
        // Reseeding makes a repeated Create rebuild exactly the same scene.
        rng = new System.Random(421);
        Ground();

        Material stone = Surface("Weathered foundation", new Color(.59f, .57f, .51f), 3f);
        for (int side = -1; side <= 1; side += 2)
        {
            // The two passes, with side -1 and 1, place four strips in a rectangular outline. The
            // long strips sit at z = ±1.4375 and the short ones at x = ±1.9375. They use
            // WorkshopArt.Box directly, so unlike DecorBox they keep their collider.
            WorkshopArt.Box("Foundation strip", new Vector3(0, .10f, side * 1.4375f), new Vector3(4.3f, .24f, .4f), stone);
            WorkshopArt.Box("Foundation strip", new Vector3(side * 1.9375f, .10f, 0), new Vector3(.4f, .24f, 2.6f), stone);
        }

        Material bark = Surface("Oak bark", new Color(.30f, .23f, .16f), 2f);
        Material[] foliage = new Material[4];
        for (int i = 0; i < 4; i++)
            foliage[i] = Surface("Summer foliage " + i, Color.Lerp(new Color(.22f, .34f, .16f), new Color(.40f, .49f, .25f), i / 3f), 1f);
        Vector3[] trees = { new Vector3(-8, 0, 5), new Vector3(-11, 0, 8), new Vector3(7, 0, 8), new Vector3(11, 0, 5), new Vector3(3, 0, 14), new Vector3(-5, 0, 17), new Vector3(16, 0, 15), new Vector3(-16, 0, -2), new Vector3(14, 0, -5) };
        foreach (Vector3 root in trees)
        {
            // Lifts each tree base onto the terrain surface.
            Vector3 basePoint = root + Vector3.up * Height(root.x, root.z);
            float height = RandomRange(3.5f, 5.3f);
            // The trunk reaches 72% of the tree height and leans 0.12 units in x.
            Limb(basePoint, basePoint + new Vector3(.12f, height * .72f, 0), .15f, bark);
            for (int k = 0; k < 6; k++)
            {
                float angle = RandomRange(0, Mathf.PI * 2), reach = RandomRange(.35f, 1.15f);
                Vector3 tip = basePoint + new Vector3(Mathf.Cos(angle) * reach, height * RandomRange(.65f, .95f), Mathf.Sin(angle) * RandomRange(.4f, 1.2f));
                // Each of the six branches starts at 45% of the height and ends at a random tip
                // that carries a foliage clump. A final crown clump in foliage[2] sits at the top.
                Limb(basePoint + Vector3.up * height * .45f, tip, .065f, bark);
                Foliage(tip, new Vector3(RandomRange(1.5f, 2.1f), RandomRange(1.3f, 1.9f), RandomRange(1.5f, 2.2f)), foliage[rng.Next(4)]);
            }
            Foliage(basePoint + Vector3.up * height, new Vector3(1.9f, 1.6f, 1.8f), foliage[2]);
        }
        for (int i = 0; i < 22; i++)
        {
            // Bushes are placed only at z from 4.8 to 15, so they all fall on one side of the
            // yard.
            float x = RandomRange(-14, 14), z = RandomRange(4.8f, 15);
            Foliage(new Vector3(x, Height(x, z) + .35f, z), new Vector3(RandomRange(.6f, 1.4f), RandomRange(.5f, 1.0f), RandomRange(.7f, 1.3f)), foliage[rng.Next(4)]);
        }
        Grass(foliage);
        Props();
        Light();
    }

    public static void CreateSceneryTrees(Vector3[] trees)
    {
        // The caller's generator is saved and restored in finally, so its sequence carries on
        // unchanged even if an exception is thrown. Reseeding with 421 makes these trees the same
        // on every call. The base points are used as given and are not lifted onto Height.
        var saved = rng;
        rng = new System.Random(421);
        try
        {
            Material bark = Surface("Oak bark", new Color(.30f, .23f, .16f), 2f);
            Material[] foliage = new Material[4];
            for (int i = 0; i < 4; i++)
                foliage[i] = Surface("Summer foliage " + i, Color.Lerp(new Color(.22f, .34f, .16f), new Color(.40f, .49f, .25f), i / 3f), 1f);
            foreach (Vector3 basePoint in trees)
            {
                float height = RandomRange(3.5f, 5.3f);
                Limb(basePoint, basePoint + new Vector3(.12f, height * .72f, 0), .15f, bark);
                for (int k = 0; k < 6; k++)
                {
                    float angle = RandomRange(0, Mathf.PI * 2), reach = RandomRange(.35f, 1.15f);
                    Vector3 tip = basePoint + new Vector3(Mathf.Cos(angle) * reach, height * RandomRange(.65f, .95f), Mathf.Sin(angle) * RandomRange(.4f, 1.2f));
                    Limb(basePoint + Vector3.up * height * .45f, tip, .065f, bark);
                    Foliage(tip, new Vector3(RandomRange(1.5f, 2.1f), RandomRange(1.3f, 1.9f), RandomRange(1.5f, 2.2f)), foliage[rng.Next(4)]);
                }
                Foliage(basePoint + Vector3.up * height, new Vector3(1.9f, 1.6f, 1.8f), foliage[2]);
            }
        }
        finally { rng = saved; }
    }

    static void Ground()
    {
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
        // Makes 81 by 81 vertices one unit apart, from -40 to 40. Vertex (x, z) is stored at index
        // z*81+x.
        for (int z = 0; z <= 80; z++) for (int x = 0; x <= 80; x++)
        {
            float px = x - 40, pz = z - 40;
            v.Add(new Vector3(px, Height(px, pz), pz)); uv.Add(new Vector2(x / 80f, z / 80f));
        }
        for (int z = 0; z < 80; z++) for (int x = 0; x < 80; x++)
        {
            // Each grid cell gives two triangles from corner i and its neighbours i+1 (next x),
            // i+81 (next z) and i+82 (diagonal).
            int i = z * 81 + x; tri.AddRange(new[] { i, i + 81, i + 1, i + 1, i + 81, i + 82 });
        }
        Mesh mesh = new Mesh { name = "Rolling meadow with level work yard" };
        mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0); mesh.RecalculateNormals();
        GameObject ground = new GameObject("Countryside ground");
        ground.AddComponent<MeshFilter>().sharedMesh = mesh;
        ground.AddComponent<MeshRenderer>().sharedMaterial = GroundMaterial();
        // The collider is a flat box whose top is at -0.12 + 0.1 = -0.02. Collision therefore
        // follows the level yard, not the hills.
        BoxCollider c = ground.AddComponent<BoxCollider>(); c.center = new Vector3(0, -.12f, 0); c.size = new Vector3(80, .2f, 80);
    }
    public static Color RoadEarth(float noise) => Color.Lerp(new Color(.50f, .43f, .33f), new Color(.67f, .59f, .46f), noise);
    static Material GroundMaterial()
    {
        // All pixels go into one array and are uploaded with a single SetPixels call.
        Color[] pixels = new Color[2048 * 2048];
        Texture2D t = new Texture2D(2048, 2048, TextureFormat.RGB24, true);
        t.wrapMode = TextureWrapMode.Clamp;
        for (int z = 0; z < 2048; z++) for (int x = 0; x < 2048; x++)
        {
            // Maps pixels 0 to 2047 onto world -40 to 40, matching the ground mesh UVs, so texture
            // features line up with world positions.
            float px = (x / 2047f - .5f) * 80, pz = (z / 2047f - .5f) * 80;
            float n = Mathf.PerlinNoise(px * .9f + 25, pz * .9f + 25);
            float grain = RandomRange(-.035f, .035f);
            Color earth = Color.Lerp(new Color(.28f, .37f, .20f), new Color(.43f, .47f, .28f), n);
            Color road = RoadEarth(n);
            // Elliptical distance from the origin, with a little noise added. Below 0.85 the pixel
            // is road colour and above 1.22 it is meadow. For example, px=4 and pz=0 gives about
            // 0.89 before noise, which falls in the blend band.
            float ellipse = Mathf.Sqrt(px * px / 20 + pz * pz / 12) + n * .20f;
            float viaDistance = Mathf.Abs(px - .4f * Mathf.Sin(pz * .4f));
            float workYard = 1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.85f, 1.22f, ellipse));
            // Where pz is below -1.7, a wavy path along x ≈ 0.4·sin(0.4·pz) also gets road colour.
            // It fades out between 0.6 and 1.2 units from the path centre.
            if (pz < -1.7f) workYard = Mathf.Max(workYard, 1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.6f, 1.2f, viaDistance + n * .18f)));
            Color c = Color.Lerp(earth, road, workYard) + new Color(grain, grain, grain, 0);
            // About 8% of pixels that are mostly yard are lightened into gravel specks. This also
            // takes draws from rng.
            if (workYard > .6f && rng.NextDouble() < .08) c = Color.Lerp(c, new Color(.73f, .69f, .59f), .35f);
            pixels[z * 2048 + x] = c;
        }
        t.SetPixels(pixels); t.Apply();
        Material m = WorkshopArt.Lit("Earth, gravel and meadow", Color.white, .85f);
        m.SetTexture("_BaseMap", t);
        return m;
    }
    static void Limb(Vector3 a, Vector3 b, float radius, Material m)
    {
        GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        o.name = "Branch"; o.transform.position = (a + b) / 2f; o.transform.up = (b - a).normalized;
        // Unity's cylinder primitive is 2 units tall and 1 unit wide, so the y scale is half the
        // length and the x and z scale is the diameter.
        o.transform.localScale = new Vector3(radius * 2, Vector3.Distance(a, b) / 2f, radius * 2);
        o.GetComponent<Renderer>().sharedMaterial = m; UnityEngine.Object.Destroy(o.GetComponent<Collider>());
    }
    static void Foliage(Vector3 p, Vector3 size, Material m)
    {
        GameObject o = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        o.name = "Irregular foliage"; UnityEngine.Object.Destroy(o.GetComponent<Collider>());
        // Deforms a copy so the built-in sphere mesh, which other spheres share, is left
        // untouched.
        Mesh distorted = UnityEngine.Object.Instantiate(o.GetComponent<MeshFilter>().sharedMesh);
        Vector3[] vv = distorted.vertices; float seed = RandomRange(0, 100);
        for (int i = 0; i < vv.Length; i++)
        {
            // Scales each vertex radially by 0.77 to 1.20. Each clump gets its own noise seed, so
            // no two clumps look alike.
            Vector3 n = vv[i]; vv[i] *= .77f + .43f * Mathf.PerlinNoise(n.x * 7 + seed, n.y * 6 + n.z * 4 + seed);
        }
        distorted.vertices = vv; distorted.RecalculateNormals();
        o.GetComponent<MeshFilter>().sharedMesh = distorted; o.GetComponent<Renderer>().sharedMaterial = m;
        o.transform.position = p; o.transform.localScale = size;

        var v = new List<Vector3>(); var normals = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
        for (int i = 0; i < 110; i++)
        {
            // Taking y uniformly with s = sqrt(1-y²) spreads directions evenly over the sphere.
            // Limiting y to -0.85 and above keeps leaves off the very bottom.
            float th = RandomRange(0, 6.283f), y = RandomRange(-.85f, 1), s = Mathf.Sqrt(1 - y * y);
            // Leaf centres sit on a shell of radius 0.44 to 0.55, around the sphere's 0.5 surface.
            Vector3 dir = new Vector3(Mathf.Cos(th) * s, y, Mathf.Sin(th) * s), c = dir * RandomRange(.44f, .55f);
            Vector3 right = Vector3.Cross(dir, Vector3.up).normalized, up = Vector3.Cross(dir, right).normalized;
            float w = RandomRange(.065f, .12f), h = w * .48f; int k = v.Count;
            // Each leaf is a diamond: w is its half-length along up and h = 0.48w is its
            // half-width along right.
            v.Add(c - up * w); v.Add(c + right * h); v.Add(c + up * w); v.Add(c - right * h);
            for (int a = 0; a < 4; a++) normals.Add(dir);
            uv.Add(Vector2.zero); uv.Add(Vector2.right); uv.Add(Vector2.one); uv.Add(Vector2.up);
            tri.Add(k); tri.Add(k + 1); tri.Add(k + 2); tri.Add(k); tri.Add(k + 2); tri.Add(k + 3);
        }
        Mesh leaves = new Mesh { name = "Individual leaf silhouettes" };
        leaves.SetVertices(v); leaves.SetNormals(normals); leaves.SetUVs(0, uv); leaves.SetTriangles(tri, 0);
        GameObject leafObject = new GameObject("Leaf edges");
        // Parented with its local transform kept, so the leaves inherit the clump's position and
        // scale.
        leafObject.transform.SetParent(o.transform, false);
        leafObject.AddComponent<MeshFilter>().sharedMesh = leaves;
        leafObject.AddComponent<MeshRenderer>().sharedMaterial = m;
    }
    static void Grass(Material[] mats)
    {
        for (int u = 0; u < 4; u++)
        {
            var v = new List<Vector3>(); var tri = new List<int>();
            for (int i = 0; i < 420; i++)
            {
                float x = RandomRange(-18, 18), z = RandomRange(-15, 20);
                // Skips points inside the yard ellipse and in the strip along the path, where z<0
                // and |x|<1.1. So each mesh gets fewer than 420 tufts.
                if (x * x / 24 + z * z / 17 < 1.2f || (z < 0 && Mathf.Abs(x) < 1.1f)) continue;
                Vector3 p = new Vector3(x, Height(x, z), z); float h = RandomRange(.09f, .24f);
                for (int k = 0; k < 3; k++)
                {
                    float th = RandomRange(0, 6.28f); Vector3 offset = new Vector3(Mathf.Cos(th), 0, Mathf.Sin(th)) * .035f; int b = v.Count;
                    v.Add(p - offset); v.Add(p + offset); v.Add(p + Vector3.up * h + offset * RandomRange(-2, 2));
                    // Each blade is added with both windings so it shows from either side.
                    tri.AddRange(new[] { b, b + 1, b + 2, b + 2, b + 1, b });
                }
            }
            Mesh m = new Mesh { name = "Meadow grass tufts" };
            // All normals point up, so the blades shade like flat ground.
            m.SetVertices(v); m.SetTriangles(tri, 0); Vector3[] ns = new Vector3[v.Count]; for (int i = 0; i < ns.Length; i++) ns[i] = Vector3.up; m.normals = ns;
            GameObject g = new GameObject("Grass patches"); g.AddComponent<MeshFilter>().sharedMesh = m;
            g.AddComponent<MeshRenderer>().sharedMaterial = WorkshopArt.Lit("Grass blades " + u, Color.Lerp(new Color(.34f, .41f, .19f), new Color(.49f, .51f, .27f), u / 3f), .85f);
        }
    }
    static void Props()
    {
        Material wood = WorkshopArt.Wood();
        Material metal = WorkshopArt.Lit("Galvanized bucket", new Color(.42f, .46f, .44f), .45f);
        // Five boards stacked 0.05 apart.
        for (int i = 0; i < 5; i++) DecorBox("Stacked construction boards", new Vector3(3.1f, .08f + i * .05f, 1.1f), new Vector3(.65f, .045f, 2f), wood);
        for (int i = 0; i < 9; i++) // visible post and two-rail enclosure
        {
            // Nine posts 1.5 apart, from x=-6 to x=6 along z=7. Each stands on the terrain height
            // at its x.
            float x = -6 + i * 1.5f, y = Height(x, 7);
            DecorBox("Fence post", new Vector3(x, y + .65f, 7), new Vector3(.10f, 1.3f, .10f), wood);
            // Only the eight gaps between posts get rails, two per gap, centred between
            // neighbouring posts.
            if (i < 8) for (int k = 0; k < 2; k++) DecorBox("Fence rail", new Vector3(x + .75f, y + .45f + k * .5f, 7), new Vector3(1.5f, .08f, .06f), wood);
        }
        GameObject b = GameObject.CreatePrimitive(PrimitiveType.Cylinder); b.name = "Mortar bucket";
        b.transform.position = new Vector3(2.8f, .15f, -2); b.transform.localScale = new Vector3(.32f, .15f, .32f);
        b.GetComponent<Renderer>().sharedMaterial = metal; UnityEngine.Object.Destroy(b.GetComponent<Collider>());
        Material mixed = Surface("Bucket mortar", new Color(.53f, .52f, .47f), 1);
        GameObject mix = GameObject.CreatePrimitive(PrimitiveType.Cylinder); mix.name = "Mortar surface";
        // The bucket's top is at 0.15 + 0.15 = 0.30, since a cylinder's half-height equals its y
        // scale. The disc at 0.297 sits just below the rim.
        mix.transform.position = new Vector3(2.8f, .297f, -2); mix.transform.localScale = new Vector3(.29f, .004f, .29f);
        mix.GetComponent<Renderer>().sharedMaterial = mixed; UnityEngine.Object.Destroy(mix.GetComponent<Collider>());
        for (int i = 0; i < 28; i++)
        {
            float x = RandomRange(-5, 5), z = RandomRange(-4, 4);
            // Skips the rectangle around the foundation strips, so gravel lands only outside it.
            if (Mathf.Abs(x) < 2.4f && Mathf.Abs(z) < 1.9f) continue;
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere); g.name = "Yard gravel";
            g.transform.position = new Vector3(x, .01f, z); g.transform.localScale = new Vector3(RandomRange(.03f, .08f), .025f, RandomRange(.04f, .09f));
            g.GetComponent<Renderer>().sharedMaterial = mixed; UnityEngine.Object.Destroy(g.GetComponent<Collider>());
        }
    }
    static void Light()
    {
        Light sun = new GameObject("Late afternoon sunlight").AddComponent<Light>();
        sun.type = LightType.Directional; sun.transform.rotation = Quaternion.Euler(48, -32, 0);
        sun.color = new Color(1, .965f, .900f); sun.intensity = 1.25f; sun.shadows = LightShadows.Soft;
        sun.shadowBias = .015f; sun.shadowNormalBias = .25f; sun.shadowStrength = .80f;
        // Registers this light as the scene sun used by the procedural skybox.
        RenderSettings.sun = sun;
        RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = new Color(.65f, .73f, .81f); RenderSettings.ambientEquatorColor = new Color(.58f, .59f, .54f); RenderSettings.ambientGroundColor = new Color(.39f, .36f, .31f);
        Material sky = new Material(Shader.Find("Skybox/Procedural"));
        sky.SetFloat("_AtmosphereThickness", .85f); sky.SetColor("_SkyTint", new Color(.52f, .57f, .62f));
        sky.SetColor("_GroundColor", new Color(.48f, .49f, .46f)); sky.SetFloat("_Exposure", 1.1f);
        RenderSettings.skybox = sky;
        RenderSettings.fog = true; RenderSettings.fogColor = new Color(.73f, .77f, .76f); RenderSettings.fogMode = FogMode.ExponentialSquared; RenderSettings.fogDensity = .012f;
        var go = new GameObject("Gentle photographic tone"); var v = go.AddComponent<UnityEngine.Rendering.Volume>(); v.isGlobal = true;
        v.profile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();
        // These overrides need Unity's Universal Render Pipeline, whose Volume, Tonemapping and
        // ColorAdjustments types are used here.
        v.profile.Add<UnityEngine.Rendering.Universal.Tonemapping>(false).mode.Override(UnityEngine.Rendering.Universal.TonemappingMode.Neutral);
        var color = v.profile.Add<UnityEngine.Rendering.Universal.ColorAdjustments>(false);
        color.contrast.Override(5); color.saturation.Override(-5);
    }
}
}
