/*
 * Draws a translucent status strip in the top-right corner and tests points against it. It also
 * builds a blocky worker figure and ring-beam formwork out of primitives and generated meshes, and
 * settles a newly placed tile onto its spot. SiteStatusHUD keeps the width from its last Draw in a
 * static field, so Hit only matches what was last drawn. ToyWorker.Build asks WorkshopArt.Lit for
 * materials, stacks the body parts under the given root and returns one arm transform for the
 * caller to move. TilePlacementMotion lowers its object from a small lift onto the destination
 * over 0.65 seconds, or at once while SiteDay.Transitioning is true.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Brickwork
{
    /// <summary>
    /// Top-right screen-space status panel, styled like a small teaching card.
    /// One Hit + one Draw keep the behaviour deterministic. Width is measured from
    /// the actual header and values, then reduced only when the screen is narrower.
    /// </summary>
    public static class SiteStatusHUD
    {
        /// <summary>
        /// Pixel width from the most recent Draw, read by Bounds and Hit; until the first Draw,
        /// hit-testing uses this 500 default.
        /// </summary>
        static float measuredWidth = 500f;
        /// <summary>
        /// GUI space has its origin at the top left with y pointing down, so the strip hugs the
        /// top-right corner at a fixed 32 px height, and Hit expects points in that same space.
        /// </summary>
        public static Rect Bounds => new Rect(Screen.width - measuredWidth, 0f, measuredWidth, 32f);

        public static bool Hit(Vector2 point) { return Bounds.Contains(point); }

        /// <summary>
        /// Uses GUI calls and Event.current, so it must run from OnGUI.
        /// </summary>
        public static void Draw(int day, string progress, int coins, int experience)
        {
            // Split always returns at least one element, so lines[0] exists even for an empty
            // string; a missing second line shows as empty text.
            string[] lines = progress.Split('\n');
            // Day is clamped to at least 1. The items captions and icons ids below are matched to
            // these five values by index, so all three arrays must keep the same length and order.
            string[] values =
            {
                "第 " + Mathf.Max(1, day) + " 天",
                lines[0],
                lines.Length > 1 ? lines[1] : "",
                coins.ToString(),
                experience.ToString()
            };
            string[] items = { "工期", "施工阶段", "进度数据", "工地币", "经验值" };
            int[] icons = { 11, 10, 13, 12, 4 };
            GUIStyle s = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14, wordWrap = false, alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(0, 0, 0, 0)
            };
            s.normal.textColor = new Color(0.92f, 0.94f, 0.88f);

            // Each entry is measured at the full 14 px font: 26 px for the icon plus the text
            // width rounded up. naturalWidth starts at 12 for a 6 px margin on each side and adds
            // a 12 px gap between neighbours. For example, five texts of 60 px give 86 each, and
            // 12 + 430 + 48 = 490.
            float[] widths = new float[values.Length];
            float naturalWidth = 12f;
            for (int i = 0; i < values.Length; i++)
            {
                widths[i] = 26f + Mathf.Ceil(s.CalcSize(new GUIContent(values[i])).x);
                naturalWidth += widths[i] + (i > 0 ? 12 : 0);
            }
            // Everything shrinks by one factor, and only when the strip would leave less than 84
            // px of screen to its left. With 490 natural on a 400 px screen, 316 / 490 ≈ 0.645, so
            // measuredWidth becomes 316. Max(1, …) keeps the ratio positive on screens 84 px wide
            // or less.
            float textScale = Mathf.Min(1f, Mathf.Max(1, Screen.width - 84) / naturalWidth);
            measuredWidth = naturalWidth * textScale;

            Rect r = Bounds;
            Color oldColour = GUI.color;
            // A white texture tinted by GUI.color gives the translucent black backing. The colour
            // is restored so icons and text are not darkened.
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = oldColour;

            // Font size follows the same factor: 14 × 0.645 ≈ 9.03 rounds to 9. Icon and row
            // heights stay unscaled, and ScaleToFit keeps each icon's aspect inside its narrowed
            // box.
            s.fontSize = Mathf.RoundToInt(14f * textScale);
            float x = r.x + 6f * textScale;
            for (int i = 0; i < values.Length; i++)
            {
                Rect item = new Rect(x, 2f, widths[i] * textScale, 28f);
                GUI.DrawTexture(new Rect(x, 4f, 24f * textScale, 24f), CottageToolIcons.Get(icons[i]),
                    ScaleMode.ScaleToFit, true);
                GUI.Label(new Rect(x + 26f * textScale, 2f, item.width - 26f * textScale, 28f),
                    values[i], s);
                // The hover caption sits just under the 32 px strip, and x is clamped so its 100
                // px width stays on screen.
                if (item.Contains(Event.current.mousePosition))
                {
                    GUI.Label(new Rect(Mathf.Min(x, Screen.width - 100), 34f, 100f, 24f), items[i], s);
                }
                // Steps by the unscaled width plus gap, then scales, mirroring the naturalWidth
                // sum. The last entry therefore ends 6 × textScale before the right edge.
                x += (widths[i] + 12f) * textScale;
            }
        }
    }

    /// <summary>
    /// Tall rounded-square brickwork worker assembled from three-dimensional parts.
    /// Root +Z is the standing person's work direction; +X is the person's left.
    /// </summary>
    public static class ToyWorker
    {
        /// <summary>
        /// Local pivot of the +X arm relative to the root; Build mirrors x for the other arm.
        /// </summary>
        public static readonly Vector3 Shoulder = new Vector3(0.30f, 1.02f, 0f);
        public static readonly Vector3 HandContact = new Vector3(0f, -0.195f, 0.35f);

        /// <summary>
        /// Parents without keeping the world pose, so at and size are local. It assigns the
        /// material as shared rather than instanced. It removes the collider so the parts add no
        /// physics or raycast hits; Destroy takes effect at the end of the frame.
        /// </summary>
        static GameObject Shape(string name, PrimitiveType type, Vector3 at, Vector3 size,
            Material mat, Transform parent)
        {
            GameObject o = GameObject.CreatePrimitive(type);
            o.name = name;
            o.transform.SetParent(parent, false);
            o.transform.localPosition = at;
            o.transform.localScale = size;
            o.GetComponent<Renderer>().sharedMaterial = mat;
            UnityEngine.Object.Destroy(o.GetComponent<Collider>());
            return o;
        }

        static void Box(string name, Vector3 at, Vector3 size, Material mat, Transform parent)
        {
            Shape(name, PrimitiveType.Cube, at, size, mat, parent);
        }

        /// <summary>
        /// Textbook partial-torus generator: the centre circle sweep is discretised
        /// by angle and tube. Filling the quads creates smooth muscles or a thick well.
        /// </summary>
        static void Curve(string name, Vector3 centre, float radius, float tube,
            float start, float end, Material mat, Transform parent, bool face = false)
        {
            // Each of the 25 rings is a circle of 8 points around the centre line, at an angle
            // stepped from start to end degrees, and y is a point's distance from the sweep axis.
            // With face false the sweep turns about the X axis in the YZ plane; with face true it
            // turns about Z in the XY plane.
            const int ringSegments = 24;
            const int tubeSegments = 8;
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            for (int ring = 0; ring <= ringSegments; ring++)
            {
                float centerDeg = Mathf.Lerp(start, end, (float)ring / ringSegments);
                float c = centerDeg * Mathf.Deg2Rad;
                for (int around = 0; around < tubeSegments; around++)
                {
                    float a = around * Mathf.PI * 2f / tubeSegments;
                    float y = radius + tube * Mathf.Cos(a);
                    Vector3 local = face ? new Vector3(y * Mathf.Cos(c), y * Mathf.Sin(c), tube * Mathf.Sin(a))
                        : new Vector3(tube * Mathf.Sin(a), y * Mathf.Sin(c), y * Mathf.Cos(c));
                    vertices.Add(centre + local);
                }
            }
            // Vertex index is ring × 8 + around, with modulo wrapping the last tube point back to
            // the first. Each quad makes two triangles, and both ends are left open.
            for (int ring = 0; ring < ringSegments; ring++)
                for (int around = 0; around < tubeSegments; around++)
                {
                    int a = ring * tubeSegments + around, br = ring * tubeSegments + (around + 1) % tubeSegments;
                    triangles.AddRange(new[] { a, br, br + tubeSegments, a, br + tubeSegments, a + tubeSegments });
                }
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            obj.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        /// <summary>
        /// Paints the 256×256 texture procedurally with x across −1..1 and y up 0..1, averaging 2×2
        /// samples per pixel for soft edges. Within a sample, later shapes overwrite earlier ones,
        /// so the drawing order sets the layering.
        /// </summary>
        static void FacePrint(Transform parent)
        {
            Texture2D face = new Texture2D(256, 256, TextureFormat.RGBA32, false)
            { name = "积木工人笑脸", wrapMode = TextureWrapMode.Clamp };
            for (int row = 0; row < 256; row++)
                for (int col = 0; col < 256; col++)
                {
                    Color accum = Color.clear;
                    for (int sy = 0; sy < 2; sy++)
                        for (int sx = 0; sx < 2; sx++)
                        {
                            // Sample centres sit at quarter offsets; col 0 with sx 0 gives (0.25 /
                            // 256) × 2 − 1 ≈ −0.998.
                            float x = (col + (sx + 0.5f) / 2f) / 256f * 2f - 1f;
                            float y = (row + (sy + 0.5f) / 2f) / 256f;
                            Color px = Color.clear;
                            // Two mirrored sets at x = ±0.39 are drawn. Each has a dark 0.145 ×
                            // 0.115 ellipse around y 0.57 and two small light ellipses offset
                            // inside it. Above them is a 0.018-thick arched band that bulges 0.035
                            // at its centre and sits 0.009 higher on the +x side, 0.003 lower on
                            // the −x side.
                            foreach (float cx in new[] { -0.39f, 0.39f })
                            {
                                float ex = (x - cx) / 0.145f, ey = (y - 0.57f) / 0.115f;
                                if (ex * ex + ey * ey < 1f) px = new Color(0.09f, 0.055f, 0.015f);
                                float hx = (x - cx + 0.035f) / 0.044f, hy = (y - 0.607f) / 0.035f;
                                if (hx * hx + hy * hy < 1f) px = Color.white;
                                float tx = (x - cx - 0.045f) / 0.021f, ty = (y - 0.534f) / 0.018f;
                                if (tx * tx + ty * ty < 1f) px = new Color(1, 1, 0.9f);
                                float nx = (x - cx) / 0.21f;
                                float browY = 0.79f + 0.035f * (1f - nx * nx) + (cx > 0f ? 0.009f : -0.003f);
                                if (Mathf.Abs(nx) < 1f && Mathf.Abs(y - browY) < 0.018f)
                                    px = new Color(0.16f, 0.075f, 0.015f);
                            }
                            // 平稳小微笑：中间深、两端略高，厚线为深棕，内缘为粉白高光。
                            float mouthX = (x - 0.018f) / 0.45f;
                            if (Mathf.Abs(mouthX) < 1f)
                            {
                                float tilt = 0.028f * mouthX; // 左端微低、右端微高，避免“龇牙”的均匀弧线。
                                float bottom = 0.335f + 0.047f * mouthX * mouthX + tilt;
                                float top = 0.18f + 0.205f * mouthX * mouthX + tilt;
                                if (y > top && y < bottom) px = new Color(0.08f, 0.04f, 0.008f);
                                if (Mathf.Abs(mouthX) < 0.86f && y > bottom - (0.047f - 0.007f * mouthX) &&
                                    y < bottom - 0.017f && y > top + 0.025f)
                                    // 笑线只露出中央；牙齿必须隐藏在脸内，但贴着内侧边界，避免与橡皮筋重叠。
                                    px = new Color(1, 0.99f, 0.9f);
                            }
                            accum += px * 0.25f;
                        }
                    // Averaging scaled rgb by coverage along with alpha, so dividing by alpha
                    // restores full colour at partly covered edge pixels while alpha keeps the
                    // coverage. For example, one dark sample in four gives alpha 0.25 and, after
                    // the divide, the full dark colour. Empty pixels stay fully clear.
                    if (accum.a > 0f) { accum.r /= accum.a; accum.g /= accum.a; accum.b /= accum.a; }
                    face.SetPixel(col, row, accum);
                }
            face.Apply();
            // The ToyFace shader is loaded by name through Resources.
            Material faceMat = new Material(Resources.Load<Shader>("ToyFace")) { name = "曲面印刷笑脸", mainTexture = face };
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tris = new List<int>();
            List<Color> colours = new List<Color>();
            // Two rows of 33 vertices span ±65° at radius 0.191, just outside the head cylinder's
            // 0.19 radius (primitive radius 0.5 × 0.38). The band runs 1.15–1.445, inside the
            // head's 1.13–1.47. u runs 0..1 across the arc, so the texture's centre lands on +Z.
            const int columns = 32;
            for (int edge = 0; edge < 2; edge++)
                for (int column = 0; column <= columns; column++)
                {
                    float u = (float)column / columns;
                    float a = Mathf.Lerp(-65f, 65f, u) * Mathf.Deg2Rad;
                    v.Add(new Vector3(Mathf.Sin(a) * 0.191f, Mathf.Lerp(1.15f, 1.445f, edge), Mathf.Cos(a) * 0.191f));
                    uv.Add(new Vector2(u, edge));
                    colours.Add(Color.white);
                }
            for (int quad = 0; quad < columns; quad++)
            {
                // The bottom row holds indices 0..32 and the top row 33..65; dTop is directly
                // above a.
                int a = quad, b = quad + 1, dTop = quad + columns + 1, cTop = dTop + 1;
                tris.AddRange(new[] { a, b, cTop, a, cTop, dTop });
            }
            Mesh mesh = new Mesh { name = "圆柱贴合表情" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetColors(colours);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            GameObject o = new GameObject("印刷笑脸");
            o.transform.SetParent(parent, false);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            o.AddComponent<MeshRenderer>().sharedMaterial = faceMat;
        }

        /// <summary>
        /// The profile is a chamfered rectangle, radially 0.042–0.080 and ±0.040 across. It is
        /// swept about an axis parallel to X through the pivot from 48° to 312°, leaving a 96° gap
        /// centred on +Z. That gives 33 rings × 8 = 264 vertices.
        /// </summary>
        static void ClawHand(Material material, Transform parent)
        {
            Vector2[] profile =
            {
                new Vector2(0.048f, -0.040f), new Vector2(0.074f, -0.040f), new Vector2(0.080f, -0.034f), new Vector2(0.080f, 0.034f),
                new Vector2(0.074f, 0.040f), new Vector2(0.048f, 0.040f), new Vector2(0.042f, 0.034f), new Vector2(0.042f, -0.034f)
            };
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            Vector3 pivot = new Vector3(0f, -0.120f, 0.360f);
            for (int ring = 0; ring <= 32; ring++)
            {
                float angle = Mathf.Lerp(48f, 312f, ring / 32f) * Mathf.Deg2Rad;
                // Profile y becomes local X, the band's width, and profile x becomes the radius in
                // the YZ plane.
                foreach (Vector2 p in profile) v.Add(pivot + new Vector3(p.y, p.x * Mathf.Sin(angle), p.x * Mathf.Cos(angle)));
            }
            for (int ring = 0; ring < 32; ring++)
                for (int n = 0; n < 8; n++)
                {
                    int a = ring * 8 + n, b = ring * 8 + (n + 1) % 8;
                    t.AddRange(new[] { a, b, b + 8, a, b + 8, a + 8 });
                }
            // Fans from each end ring's first vertex: 6 triangles cover an 8-point ring. The last
            // ring starts at 32 × 8 = 256, and its caps use the opposite winding to the first.
            for (int fan = 1; fan < 7; fan++)
            {
                t.AddRange(new[] { 0, fan + 1, fan });
                int lastRingStart = 256;
                t.AddRange(new[] { lastRingStart, lastRingStart + fan, lastRingStart + fan + 1 });
            }
            Mesh mesh = new Mesh { name = "厚壁积木夹爪" };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            GameObject o = new GameObject("C形夹爪手");
            o.transform.SetParent(parent, false);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            o.AddComponent<MeshRenderer>().sharedMaterial = material;
            // 腕部小圆柱轴线朝 Z，避免棱柱平面朝前时挡住夹爪的视线。
            Shape("手腕连接柱", PrimitiveType.Cylinder, new Vector3(0f, -0.120f, 0.285f),
                new Vector3(0.068f, 0.035f, 0.068f), material, parent).transform.localRotation =
                Quaternion.Euler(90f, 0f, 0f);
        }

        /// <summary>
        /// Sweeps a tube through 8 centre points, each with its own radius. The first radius,
        /// 0.025, pinches the top nearly closed, then the radius narrows from 0.090 to 0.068. The
        /// path ends at (0, −0.12, 0.285), the same point where ClawHand places its wrist cylinder,
        /// so sleeve and hand meet.
        /// </summary>
        static void BentSleeve(Material material, Transform parent)
        {
            Vector3[] path =
            {
                new Vector3(0f, 0.045f, -0.025f),       // 上扣刚好坐在肩部前侧小球的正前方
                Vector3.zero,
                new Vector3(0f, -0.065f, 0.045f),
                new Vector3(0f, -0.125f, 0.095f),
                new Vector3(0f, -0.150f, 0.140f),
                new Vector3(0f, -0.148f, 0.185f),
                new Vector3(0f, -0.135f, 0.235f),
                new Vector3(0f, -0.120f, 0.285f)
            };
            float[] radius = { 0.025f, 0.090f, 0.090f, 0.086f, 0.082f, 0.077f, 0.072f, 0.068f };
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            for (int centre = 0; centre < path.Length; centre++)
            {
                // Central differences give the tangent, and the endpoints fall back to one-sided
                // ones; centre 0 uses path[1] − path[0] = (0, −0.045, 0.025).
                Vector3 tangent = path[Mathf.Min(centre + 1, path.Length - 1)] - path[Mathf.Max(0, centre - 1)];
                // Every path point has x = 0, so the tangent lies in YZ and its cross with X is
                // the in-plane perpendicular. Each ring therefore spans X and that direction,
                // square to the tube.
                Vector3 outward = Vector3.Cross(tangent.normalized, Vector3.right).normalized;
                for (int n = 0; n < 16; n++)
                {
                    float a = n * Mathf.PI * 2f / 16f;
                    v.Add(path[centre] + radius[centre] *
                        (Vector3.right * Mathf.Cos(a) + outward * Mathf.Sin(a)));
                }
            }
            for (int ring = 0; ring < path.Length - 1; ring++)
                for (int n = 0; n < 16; n++)
                {
                    int a = ring * 16 + n, b = ring * 16 + (n + 1) % 16;
                    t.AddRange(new[] { a, b, b + 16, a, b + 16, a + 16 });
                }
            for (int fan = 1; fan < 15; fan++)
            {
                t.AddRange(new[] { 0, fan + 1, fan });
                // 7 × 16 = 112 is the last ring's first index; 14 fan triangles close each
                // 16-point ring.
                int lastRingStart = (path.Length - 1) * 16;
                t.AddRange(new[] { lastRingStart, lastRingStart + fan, lastRingStart + fan + 1 });
            }
            Mesh mesh = new Mesh { name = "一体式弯曲工装袖" };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            GameObject o = new GameObject("上臂与前臂一体袖");
            o.transform.SetParent(parent, false);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            o.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Places one person on the ground plane with no rotation or scaling.
        /// Math: toy +x is the user's left and +z is toward the chosen work surface.
        /// </summary>
        public static Transform Build(Transform root)
        {
            Material workClothes = WorkshopArt.Lit("积木橙色工装", new Color(1.0f, 0.34f, 0.035f), 0.30f);
            Material skin = WorkshopArt.Lit("积木黄色肤色", new Color(1.0f, 0.73f, 0.08f), 0.30f);
            Material helmet = WorkshopArt.Lit("红色安全帽", new Color(0.82f, 0.035f, 0.02f), 0.22f);
            Material darkClothes = WorkshopArt.Lit("深蓝工装裤", new Color(0.035f, 0.065f, 0.12f), 0.35f);
            Material print = WorkshopArt.Lit("工装印花与五官", new Color(0.045f, 0.035f, 0.025f), 0.60f);
            Material highlight = WorkshopArt.Lit("反光条", new Color(0.85f, 0.90f, 0.78f), 0.38f);

            // Two boxy legs make bending visible. The torso is a central frustum:
            // wider at the shoulders and narrower at the waist, with back thickness.
            foreach (int side in new[] { -1, 1 })
            {
                // Legs span y 0.06–0.52, and shoes reach 0.045 further forward than the legs.
                Box("积木短腿", new Vector3(side * 0.130f, 0.29f, 0.0f), new Vector3(0.23f, 0.46f, 0.25f), darkClothes, root);
                Box("积木鞋", new Vector3(side * 0.130f, 0.075f, 0.045f), new Vector3(0.235f, 0.15f, 0.35f), darkClothes, root);
            }
            Box("腰部连接", new Vector3(0.0f, 0.55f, 0.0f), new Vector3(0.49f, 0.13f, 0.27f), darkClothes, root);
            GameObject body = Shape("梯形工装上身", PrimitiveType.Cube, new Vector3(0.0f, 0.84f, 0f), Vector3.one, workClothes, root);
            // Copying the built-in cube mesh keeps the vertex edits off the mesh shared by every
            // other cube primitive.
            Mesh mesh = UnityEngine.Object.Instantiate(body.GetComponent<MeshFilter>().sharedMesh);
            Vector3[] v = mesh.vertices;
            for (int i = 0; i < v.Length; i++)
                // +x 是人的左边。工装有真实厚度并带腰部收窄，不再是两片正面贴纸。
                v[i] = new Vector3(v[i].x * (v[i].y > 0f ? 0.43f : 0.55f), v[i].y * 0.48f, v[i].z * 0.29f);
            mesh.vertices = v; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            body.GetComponent<MeshFilter>().sharedMesh = mesh;
            // These thin boxes sit at z 0.150–0.17, on or just proud of the torso's front face at
            // 0.145.
            Box("腰带", new Vector3(0, 0.635f, 0.150f), new Vector3(0.53f, 0.055f, 0.014f), print, root);
            Box("拉链", new Vector3(0, 0.85f, 0.151f), new Vector3(0.018f, 0.37f, 0.012f), print, root);
            foreach (int side in new[] { -1, 1 })
            {
                Box("反光背带", new Vector3(side * 0.145f, 0.880f, 0.151f), new Vector3(0.055f, 0.34f, 0.012f), highlight, root);
                Box("口袋描边", new Vector3(side * 0.160f, 0.727f, 0.161f), new Vector3(0.105f, 0.09f, 0.012f), print, root);
                Box("口袋", new Vector3(side * 0.160f, 0.730f, 0.17f), new Vector3(0.085f, 0.065f, 0.008f), workClothes, root);
            }

            // Cylinder primitives are 2 high with radius 0.5, so the neck spans y 1.065–1.175 and
            // the head 1.13–1.47 with radius 0.19.
            Shape("圆柱脖子", PrimitiveType.Cylinder, new Vector3(0, 1.12f, 0), new Vector3(0.170f, 0.055f, 0.170f), skin, root);
            Shape("黄色圆柱头", PrimitiveType.Cylinder, new Vector3(0, 1.300f, 0), new Vector3(0.380f, 0.170f, 0.380f), skin, root);
            FacePrint(root);

            // 安全帽帽壳与帽沿合成为左右更窄、头顶更圆的一体式安全帽。
            Shape("安全帽帽壳", PrimitiveType.Sphere, new Vector3(0, 1.49f, 0), new Vector3(0.46f, 0.30f, 0.43f), helmet, root);
            Shape("安全帽帽沿", PrimitiveType.Cylinder, new Vector3(0, 1.455f, 0.018f), new Vector3(0.53f, 0.024f, 0.50f), helmet, root);
            Box("安全帽中脊", new Vector3(0, 1.607f, 0f), new Vector3(0.045f, 0.045f, 0.30f), helmet, root);
            Transform rightArm = null;
            // Each arm is an empty pivot at the shoulder holding a sleeve and a hand, so rotating
            // the pivot swings both. The −X arm is pitched 65° about X; the +X arm is kept
            // unrotated and returned.
            foreach (int side in new[] { -1, 1 })
            {
                Transform arm = new GameObject(side > 0 ? "施工手臂" : "左手臂").transform;
                arm.SetParent(root, false);
                arm.localPosition = new Vector3(side * Shoulder.x, Shoulder.y, 0f);
                BentSleeve(workClothes, arm);
                ClawHand(skin, arm);
                if (side > 0) rightArm = arm;
                else arm.localRotation = Quaternion.Euler(65f, 0f, 0f); // 人偶左臂默认向前抬起
            }
            // Never null, because the loop always visits side 1.
            return rightArm;
        }
    }

    /// <summary>Forms and formwork manufactured when the house outline is created.</summary>
    public static class VillaRingForms
    {
        /// <summary>
        /// Elevations in metres; templateBottom below is WallTop − 0.2.
        /// </summary>
        public const float WallTop = 3.012f;     // 砌体顶部标高。
        public const float SlabSoffit = 3.210f;  // 楼板底标高。
        public const float SlabTop = 3.330f;     // 钢筋混凝土层面标高。

        /// <summary>
        /// When sides is given it needs at least four entries, indexed like the loop below;
        /// otherwise every side form goes under root.
        /// </summary>
        public static Transform Build(Transform parent, Material panel, Material wood, List<Transform> sides = null)
        {
            Transform root = new GameObject("自动圈梁模板 · formwork_2.dim").transform;
            // The default SetParent keeps the new object's world pose.
            root.SetParent(parent);
            float templateBottom = 2.812f; // 模板底边比砌体顶部低 200mm。
            // Indexes 0 and 1 run along X on the −z and +z outer lines at 2.5, 7.04 long; indexes
            // 2 and 3 run along Z at x = ∓3.5, 5.00 long. The inner line sits 0.24 inside.
            for (int index = 0; index < 4; index++)
            {
                bool wideWing = index < 2;
                float side = index % 2 == 0 ? -1f : 1f, outerEdge = wideWing ? 2.500f : 3.500f;
                float innerEdge = outerEdge - 0.24f, length = wideWing ? 7.04f : 5.00f, innerLength = wideWing ? 6.52f : 4.48f;
                // The outer form is 3.330 − 2.812 = 0.518 high, centred at 3.071, and placed 0.010
                // outside outerEdge so its 20 mm thickness lies wholly outside the line.
                Transform group = sides == null ? root : sides[index];
                // 20mm 外模顶部与 SlabTop 平齐，内模顶部止于 SlabSoffit。
                Box("自动圈梁外模 · 20mm", 0f, (templateBottom + SlabTop) / 2f, side * (outerEdge + 0.010f), length, SlabTop - templateBottom, 0.02f, wideWing, panel, group);
                // The inner form is 0.398 high, centred at 3.011, and 0.010 inside innerEdge. The
                // timbers below are centred 0.04 under each top value, so they span 2.932–3.012
                // and 3.11–3.19, 0.02–0.06 inside innerEdge, just behind the inner form.
                Box("自动圈梁内模 · 20mm", 0f, (templateBottom + SlabSoffit) / 2f, side * (innerEdge - 0.01f), innerLength, SlabSoffit - templateBottom, 0.02f, wideWing, panel, group);
                // 两道 40×80 连续木枋贴在内模内侧。
                foreach (float top in new[] { WallTop, 3.190f })
                    Box("内侧连续木枋 · 40×80", 0f, top - 0.04f, side * (innerEdge - 0.04f), wideWing ? 6.48f : 4.40f, 0.080f, 0.040f, wideWing, wood, group);
            }

            // 四个外角的构造柱用 L 形外模。
            Transform posts = new GameObject("自动构造柱模板").transform;
            posts.SetParent(root);
            // Each corner gets two 20 mm panels forming an L. One runs along X over x 3.02–3.52 at
            // z ±2.51; the other runs along Z at x ±3.51 over z 2.11–2.51. Both rise from 0.24 to
            // templateBottom, 2.572 high and centred at 1.526.
            foreach (float x in new[] { -1f, 1f })
                foreach (float z in new[] { -1f, 1f })
                {
                    WorkshopArt.Box("L形角柱外模", new Vector3(x * 3.27f, (0.24f + templateBottom) / 2f, z * 2.51f), new Vector3(0.50f, templateBottom - 0.24f, 0.02f), panel, posts);
                    WorkshopArt.Box("L形角柱外模", new Vector3(x * 3.51f, (0.24f + templateBottom) / 2f, z * 2.31f), new Vector3(0.02f, templateBottom - 0.24f, 0.40f), panel, posts);
                }
            return root;
        }
        /// <summary>
        /// Swaps X and Z between along and cross, so one call describes either wall orientation.
        /// </summary>
        static void Box(string name, float along, float y, float cross, float length, float height, float depth, bool alongX, Material mat, Transform parent)
        {
            WorkshopArt.Box(name, alongX ? new Vector3(along, y, cross) : new Vector3(cross, y, along),
                alongX ? new Vector3(length, height, depth) : new Vector3(depth, height, length), mat, parent);
        }
    }

    /// <summary>
    /// One short, non-physical commissioning pose for a newly placed tile.  Math: every
    /// LateUpdate overrides Transform.position/rotation with a monotone sine segment that
    /// ends exactly on the validated destination, so perspective parallax cannot drift the
    /// tile toward the observer.
    /// </summary>
    public sealed class TilePlacementMotion : MonoBehaviour
    {
        Vector3 destination;
        Quaternion rotation;
        /// <summary>
        /// Seconds since Begin; 0.65 marks the end of the motion.
        /// </summary>
        float elapsed;

        /// <summary>
        /// Restarts the motion and applies it at once, so the object shows the lifted pose this
        /// frame instead of its previous pose.
        /// </summary>
        public void Begin(Vector3 at, Quaternion facing)
        {
            destination = at;
            rotation = facing;
            elapsed = 0f;
            enabled = true;
            Apply();
        }

        void Apply()
        {
            // The lift is 0.12 × (1 − eased progress): 0.12 at the start, 0.06 at 0.325 s where
            // SmoothStep gives 0.5, and 0 from 0.65 s on. Rotation stays fixed throughout.
            float amount = Mathf.SmoothStep(0f, 1f, elapsed / 0.65f);
            transform.position = destination + Vector3.up * (0.12f * (1f - amount));
            transform.rotation = rotation;
        }

        void LateUpdate()
        {
            elapsed += Time.deltaTime;
            // While SiteDay.Transitioning is true, the tile lands at once and the component turns
            // off in the same frame.
            if (SiteDay.Transitioning) elapsed = 0.65f;
            Apply();
            if (elapsed >= 0.65f) enabled = false;
        }

        /// <summary>
        /// Any disable snaps to the final pose, whether from finishing or from deactivating the
        /// object mid-motion.
        /// </summary>
        void OnDisable() { transform.position = destination; transform.rotation = rotation; }
    }
}
