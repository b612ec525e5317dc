/*
 * Builds the procedural roof, downpipe and scaffold geometry for the villa. The two roof builders
 * split one plan rectangle into four slopes by passing polygons through ClipTile, then raise each
 * point to SlopeY for its slope. The tile version first cuts each slope into a 4×4 grid, adds a
 * wave, rail and edge offsets, and merges coincident vertices. The concrete version keeps every
 * slope flat and drops degenerate triangles, and SeparateRoofFaceNormals can then give any such
 * mesh one flat normal per triangle. Downpipes take an eight-point path from DrainPath, are swept
 * by ContinuousDrain and finished in MakeDrain, while GutterScaffold assembles poles and beams
 * through ArtBeam and ArtBox.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Brickwork
{
    public partial class VillaWorkshop : MonoBehaviour
    {
        /// <summary>
        /// Each of the four slopes works on the plan rectangle grown by 0.014 on every side and by
        /// DrainRadius on that slope's own outer edge. That area is cut into 16 cells, each clipped
        /// to the slope, so cells outside the slope vanish and border cells become partial
        /// polygons.
        /// </summary>
        private Mesh InterlockingTile(float x0, float x1, float z0, float z1,
            float lift)
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var indices = new List<int>();

            for (int surface = 0; surface < 4; surface++)
            {
                // Surfaces 0 and 1 get true, which makes the wave run along x and keeps the UVs
                // unswapped. Surfaces 2 and 3 run the wave along z.
                bool alongX = surface < 2;
                float xMin = x0 - 0.014f, xMax = x1 + 0.014f;
                float zMin = z0 - 0.014f, zMax = z1 + 0.014f;
                // Surface 0 grows toward -z, 1 toward +z, 2 toward -x and 3 toward +x. The rail
                // lift further down peaks on that same grown edge.
                if (surface == 0) zMin -= DrainRadius;
                else if (surface == 1) zMax += DrainRadius;
                else if (surface == 2) xMin -= DrainRadius;
                else xMax += DrainRadius;
                // Three clip directions per surface: the first two are diagonals and the third is
                // an axis, matching the three boundaries in the clip loop below.
                Vector2[] inward = surface == 0 ? new[] { new Vector2(1f, 1f), new Vector2(-1f, 1f), new Vector2(0f, 1f) }
                    : surface == 1 ? new[] { new Vector2(1f, -1f), new Vector2(-1f, -1f), new Vector2(0f, -1f) }
                    : surface == 2 ? new[] { new Vector2(1f, 1f), new Vector2(1f, -1f), new Vector2(1f, 0f) }
                    : new[] { new Vector2(-1f, 1f), new Vector2(-1f, -1f), new Vector2(-1f, 0f) };

                for (int gridZ = 0; gridZ < 4; gridZ++)
                {
                    for (int gridX = 0; gridX < 4; gridX++)
                    {
                        // The cell edges fall at quarter steps. For example, with xMin = -4 and
                        // xMax = 4, gridX = 1 spans -2 to 0.
                        float a0 = Mathf.Lerp(xMin, xMax, gridX / 4f);
                        float a1 = Mathf.Lerp(xMin, xMax, (gridX + 1) / 4f);
                        float b0 = Mathf.Lerp(zMin, zMax, gridZ / 4f);
                        float b1 = Mathf.Lerp(zMin, zMax, (gridZ + 1) / 4f);
                        var polygon = new List<Vector2> {
                            new Vector2(a0, b0), new Vector2(a0, b1),
                            new Vector2(a1, b1), new Vector2(a1, b0) };
                        // The first two clips cut along the hip diagonals and the third along the
                        // axis; the offsets leave a 0.035 shoulder at the hips and move the
                        // axis cut just past the ridge so the slopes meet without a slit.
                        for (int boundary = 0; boundary < 3; boundary++)
                            polygon = ClipTile(polygon, inward[boundary],
                                boundary == 2 ? surface < 2 ? -0.025f : -1.025f
                                : (surface < 2 ? 1f : -1f) - 0.035f);
                        // A cell lying wholly on another slope's side is clipped below three
                        // points and adds nothing.
                        if (polygon.Count < 3) continue;

                        // Remembers where this polygon's vertices begin, so the fan indices below
                        // point at them.
                        int start = vertices.Count;
                        foreach (var p in polygon)
                        {
                            // Both fractions are measured across the grown rectangle and clamped
                            // to 0..1, so points on the padding still give valid values.
                            float alongFraction = Mathf.Clamp01((p.x - xMin) / (xMax - xMin));
                            float slopeFraction = Mathf.Clamp01((p.y - zMin) / (zMax - zMin));
                            float flow = alongX ? alongFraction : slopeFraction;
                            // The wave is zero at both ends of the flow axis and peaks at 0.026 in
                            // the middle. At flow 0.25 it is about 0.0184.
                            float localWave = Mathf.Sin(flow * Mathf.PI) * 0.026f;
                            const float rail = 0.018f;
                            // Distance is 1 on the edge grown by DrainRadius and 0 on the opposite
                            // edge. The rail therefore tilts each slope by up to 0.018 toward that
                            // edge.
                            float distance = surface == 0 ? 1f - slopeFraction
                                : surface == 1 ? slopeFraction
                                : surface == 2 ? 1f - alongFraction : alongFraction;
                            float railLift = rail * distance;
                            // This is a step, not a ramp: every point past 88% of the flow axis
                            // rises a flat 0.008.
                            float edgeFlare = flow > 0.88f ? 0.008f : 0f;
                            // A point at flow 0.5 with distance 0.5 sits 0.026 + 0.009 = 0.035
                            // above SlopeY plus lift.
                            vertices.Add(new Vector3(p.x,
                                SlopeY(surface, p.x, p.y) + lift + localWave
                                + railLift + edgeFlare, p.y));
                            // Plan coordinates are tripled, and u follows x on slopes 0 and 1 and
                            // z on slopes 2 and 3. In both cases u runs parallel to the grown
                            // edge.
                            uvs.Add(alongX ? new Vector2(p.x * 3f, p.y * 3f)
                                : new Vector2(p.y * 3f, p.x * 3f));
                        }
                        // Fan triangulation from the first vertex, which makes Count − 2 triangles
                        // per polygon.
                        for (int i = 1; i < polygon.Count - 1; i++)
                            indices.AddRange(new[] { start, start + i, start + i + 1 });
                    }
                }
            }

            // Vertices from neighbouring cells and slopes that land on the same spot are merged. A
            // merged vertex keeps the UV of whichever copy was added first, so at slope joins one
            // slope's UV wins.
            var weldedVertices = new List<Vector3>();
            var weldedUvs = new List<Vector2>();
            int[] remap = new int[vertices.Count];
            var lookup = new Dictionary<Vector3Int, int>();
            for (int i = 0; i < vertices.Count; i++)
            {
                var p = vertices[i];
                // Positions are rounded to a 1e-5 grid. For example, 1.234567 becomes key 123457,
                // so points closer than about 0.00001 usually merge.
                var key = new Vector3Int(Mathf.RoundToInt(p.x * 100000f),
                    Mathf.RoundToInt(p.y * 100000f), Mathf.RoundToInt(p.z * 100000f));
                if (!lookup.TryGetValue(key, out int weldedIndex))
                {
                    weldedIndex = weldedVertices.Count;
                    lookup.Add(key, weldedIndex);
                    weldedVertices.Add(p);
                    weldedUvs.Add(uvs[i]);
                }
                remap[i] = weldedIndex;
            }
            // Redirects every triangle corner to its merged vertex. The triangle count is
            // unchanged, and only the vertex list shrinks.
            for (int i = 0; i < indices.Count; i++) indices[i] = remap[indices[i]];
            vertices = weldedVertices;
            uvs = weldedUvs;

            var mesh = new Mesh { name = "搭接瓦 · 分坡裁切" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(indices, 0);
            return mesh;
        }

        /// <summary>
        /// The same four-way split as InterlockingTile, but each slope is clipped once as a whole.
        /// There is no grid, padding, rail or wave, so every slope is a single flat polygon.
        /// </summary>
        private Mesh ConcreteRoofSurface(float x0, float x1, float z0, float z1,
            float lift)
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var indices = new List<int>();

            for (int surface = 0; surface < 4; surface++)
            {
                var polygon = new List<Vector2> {
                    new Vector2(x0, z0), new Vector2(x0, z1),
                    new Vector2(x1, z1), new Vector2(x1, z0) };
                // These are the same diagonal directions as the first two in InterlockingTile.
                Vector2[] inward = surface == 0
                    ? new[] { new Vector2(1f, 1f), new Vector2(-1f, 1f) }
                    : surface == 1
                        ? new[] { new Vector2(1f, -1f), new Vector2(-1f, -1f) }
                        : surface == 2
                            ? new[] { new Vector2(1f, 1f), new Vector2(1f, -1f) }
                            : new[] { new Vector2(-1f, 1f), new Vector2(-1f, -1f) };
                // The diagonal offsets are exactly 1 and -1 here. The tile version uses 0.965 and
                // -1.035 to leave a shoulder.
                foreach (var boundary in inward)
                    polygon = ClipTile(polygon, boundary, surface < 2 ? 1 : -1);
                // The axis clip uses offset 0, where the tile version uses -0.025 and -1.025 to
                // push past the ridge.
                polygon = ClipTile(polygon, surface == 0 ? Vector2.up
                    : surface == 1 ? Vector2.down
                    : surface == 2 ? Vector2.right : Vector2.left, 0);
                if (polygon.Count < 3) continue;

                int start = vertices.Count;
                foreach (var p in polygon)
                {
                    // Every slope is exactly planar; ridge contacts are straight
                    // hard polygon edges rather than inherited curved-profile vertices.
                    vertices.Add(new Vector3(p.x, SlopeY(surface, p.x, p.y) + lift, p.y));
                    // UVs are the raw plan coordinates, so the texture repeats once per unit
                    // rather than three times as on the tiles.
                    uvs.Add(p);
                }
                for (int i = 1; i < polygon.Count - 1; i++)
                {
                    var triangle = new[] { start, start + i, start + i + 1 };
                    // The cross product of two edges has a length of twice the triangle's area.
                    // Triangles whose squared length is 1e-10 or less are dropped, but their
                    // vertices stay in the list.
                    var normal = Vector3.Cross(vertices[triangle[1]] - vertices[triangle[0]],
                        vertices[triangle[2]] - vertices[triangle[0]]);
                    if (normal.sqrMagnitude > 1e-10f) indices.AddRange(triangle);
                }
            }

            var mesh = new Mesh { name = "混凝土屋面 · 分坡硬边" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(indices, 0);
            return mesh;
        }

        /// <summary>
        /// Gives every triangle corner its own vertex, so the vertex count becomes the index count
        /// and each triangle shades flat. The mesh must hold a UV for every vertex, because the UVs
        /// are read through the same indices.
        /// </summary>
        private void SeparateRoofFaceNormals(Mesh mesh)
        {
            var source = mesh.vertices;
            var sourceUv = mesh.uv;
            var sourceTriangles = mesh.triangles;
            var duplicatedVertices = new Vector3[sourceTriangles.Length];
            var duplicatedUvs = new Vector2[sourceTriangles.Length];
            var normals = new Vector3[sourceTriangles.Length];
            var duplicatedTriangles = new int[sourceTriangles.Length];
            for (int i = 0; i < sourceTriangles.Length; i += 3)
            {
                // The normal follows the triangle's winding order. A zero-area triangle gets a
                // zero normal, since Unity's normalized returns zero for vectors that are too
                // short.
                var normal = Vector3.Cross(source[sourceTriangles[i + 1]] - source[sourceTriangles[i]],
                    source[sourceTriangles[i + 2]] - source[sourceTriangles[i]]).normalized;
                for (int corner = 0; corner < 3; corner++)
                {
                    duplicatedVertices[i + corner] = source[sourceTriangles[i + corner]];
                    duplicatedUvs[i + corner] = sourceUv[sourceTriangles[i + corner]];
                    normals[i + corner] = normal;
                    duplicatedTriangles[i + corner] = i + corner;
                }
            }
            // The old data is cleared first, so the new vertex array never clashes with the old
            // triangle indices during assignment.
            mesh.Clear();
            mesh.vertices = duplicatedVertices;
            mesh.uv = duplicatedUvs;
            mesh.triangles = duplicatedTriangles;
            mesh.normals = normals;
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// An eight-point polyline at constant z, made of alternating vertical drops and horizontal
        /// runs. It starts at (3.9, 6.39) and steps through UpperDrainX, BandDrainX and LowerDrainX
        /// down to y 0.35. A negative sign places it at z = -2.15, and a positive sign places it at
        /// z = 2.15 with every x mirrored.
        /// </summary>
        private Vector3[] DrainPath(int sign)
        {
            float z = sign * 2.15f;
            float band = 3.515f;
            float platformY = 3.065f;
            var path = new[] { new Vector3(3.9f, 6.39f, z), new Vector3(3.9f, 6.10f, z),
                new Vector3(UpperDrainX, 6.10f, z), new Vector3(UpperDrainX, band, z),
                new Vector3(BandDrainX, band, z), new Vector3(BandDrainX, platformY, z),
                new Vector3(LowerDrainX, platformY, z), new Vector3(LowerDrainX, 0.35f, z) };
            if (sign > 0) for (int i = 0; i < path.Length; i++) path[i].x = -path[i].x;
            return path;
        }

        /// <summary>
        /// Appends an open 12-sided cylinder from a to b with no end caps: 24 vertices and 72
        /// indices. The reference axis switches to forward when the direction is nearly vertical,
        /// which keeps the cross product from collapsing.
        /// </summary>
        private void Tube(List<Vector3> verts, List<int> tris, Vector3 a, Vector3 b, float radius)
        {
            var dir = (b - a).normalized;
            var right = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
            var up = Vector3.Cross(dir, right);
            int start = verts.Count;
            for (int end = 0; end < 2; end++)
                for (int side = 0; side < 12; side++)
                {
                    // Steps of π/6, 30° each, so twelve steps close the ring.
                    float theta = side * Mathf.PI / 6f;
                    verts.Add((end == 0 ? a : b) + radius *
                        (right * Mathf.Cos(theta) + up * Mathf.Sin(theta)));
                }
            for (int side = 0; side < 12; side++)
            {
                int next = (side + 1) % 12;
                // Two triangles per side join ring a to ring b.
                tris.AddRange(new[] { start + side, start + next, start + 12 + next,
                    start + side, start + 12 + next, start + 12 + side });
            }
        }

        // Pipe centerlines occupy one unbroken 3-D path. A shared cylinder section
        // is placed at interior corners so the elbow is continuous and leak-tight.
        private void ContinuousDrain(List<Vector3> verts, List<int> tris,
            Vector3[] path, float radius)
        {
            // Places one 12-vertex ring at every station and joins consecutive rings. The path
            // must lie in a constant-z plane, because the ring's second axis is fixed to
            // Vector3.back and the perpendiculars are built in xy.
            int start = verts.Count;
            for (int station = 0; station < path.Length; station++)
            {
                Vector3 inDir = (path[Mathf.Max(0, station - 1)] - path[station]).normalized;
                Vector3 outDir = (path[Mathf.Min(path.Length - 1, station + 1)] - path[station]).normalized;
                // At station 0 the in-direction was computed from the point to itself, so it is
                // replaced by the reverse of the out-direction. The last station is mirrored the
                // same way.
                if (station == 0) inDir = -outDir;
                if (station == path.Length - 1) outDir = -inDir;
                Vector3 inToward = new Vector3(-inDir.y, inDir.x, 0f);
                Vector3 outToward = new Vector3(outDir.y, -outDir.x, 0f);
                // The bisector is the miter direction. On a straight run both perpendiculars agree
                // and the scale is 1. At a 90° corner, such as coming down then turning right, the
                // bisector is (-1,-1)/√2, the dot product is about 0.707 and the scale is about
                // 1.414, which widens the ring so the pipe keeps its radius through the bend.
                Vector3 bisector = (inToward + outToward).normalized;
                // The 0.1 floor caps the stretch at 10× for near-reversals.
                float scale = 1f / Mathf.Max(0.1f, Vector3.Dot(bisector, inToward));
                for (int side = 0; side < 12; side++)
                {
                    float theta = side * Mathf.PI / 6f;
                    verts.Add(path[station] + radius *
                        (bisector * Mathf.Cos(theta) * scale +
                            Vector3.back * Mathf.Sin(theta)));
                }
            }
            // With n stations this gives (n − 1) × 12 quads and leaves both pipe ends open.
            for (int segment = 0; segment < path.Length - 1; segment++)
                for (int side = 0; side < 12; side++)
                {
                    int next = (side + 1) % 12;
                    int a = start + segment * 12 + side, b = start + segment * 12 + next;
                    tris.AddRange(new[] { a, b, b + 12, a, b + 12, a + 12 });
                }
        }

        /// <summary>
        /// Sweeps the pipe at DrainRadius, then adds two 0.05-long collars of radius 0.044 at each
        /// interior corner, one on the incoming leg and one on the outgoing leg.
        /// </summary>
        private void MakeDrain(string name, Vector3[] path, bool clamps)
        {
            var verts = new List<Vector3>(); var tris = new List<int>();
            ContinuousDrain(verts, tris, path, DrainRadius);
            for (int p = 1; p < path.Length - 1; p++)
            {
                var d0 = (path[p] - path[p - 1]).normalized;
                var d1 = (path[p + 1] - path[p]).normalized;
                Tube(verts, tris, path[p] - d0 * 0.05f, path[p], 0.044f);
                Tube(verts, tris, path[p], path[p] + d1 * 0.05f, 0.044f);
            }
            if (clamps)
            {
                // Clamps at 4.30 and 5.55 anchor at UpperDrainX, and those at 0.75 and 2.30 at
                // LowerDrainX. Each clamp is on path[0]'s side and at path[0]'s z.
                float[] clampY = { 0.75f, 2.30f, 4.30f, 5.55f };
                foreach (float cy in clampY)
                {
                    var anchor = new Vector3(Mathf.Sign(path[0].x) *
                        (cy > 3.5f ? UpperDrainX : LowerDrainX), cy, path[0].z);
                    // Each clamp is a 0.034-tall ring of radius 0.05 plus a 0.017 rod running from
                    // x = ±3.48 to the anchor.
                    Tube(verts, tris, anchor - Vector3.up * 0.017f,
                        anchor + Vector3.up * 0.017f, 0.050f);
                    Tube(verts, tris, new Vector3(Mathf.Sign(path[0].x) * 3.48f, cy, anchor.z),
                        anchor, 0.017f);
                }
            }
            var mesh = new Mesh { name = "贴墙落水管及管卡" };
            // Recalculated normals smooth across the shared rings of the swept pipe, while each
            // Tube keeps its own vertices.
            mesh.SetVertices(verts); mesh.SetTriangles(tris, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            // Passing false keeps the local position, so the path coordinates are interpreted in
            // this component's local space.
            var go = new GameObject(name); go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = steel;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            parts.Add(new Part { go = go, material = steel, stage = 3 });
        }

        /// <summary>
        /// Sides 0 and 1 run 7.8 along x with poles at z offsets 2.85 and 3.15. Sides 2 and 3 run
        /// 5.7 along z with poles at x offsets 3.85 and 4.15. Sides 0 and 2 sit on the negative
        /// side. The at helper maps along, height and offset to a position for whichever axis
        /// applies.
        /// </summary>
        private GameObject GutterScaffold(Transform parent, int side)
        {
            var root = new GameObject("落地天沟脚手架 " + side); root.transform.SetParent(parent, false);
            bool alongX = side < 2;
            int sign = side == 0 || side == 2 ? -1 : 1;
            float length = alongX ? 7.8f : 5.7f;
            float nearLine = alongX ? 2.85f : 3.85f, farLine = nearLine + 0.3f;
            int bays = alongX ? 4 : 3;
            System.Func<float, float, float, Vector3> at = (along, y, offset) =>
                alongX ? new Vector3(along, y, sign * offset) : new Vector3(sign * offset, y, along);
            for (int bay = 0; bay <= bays; bay++)
            {
                // Pole lines are spaced evenly, for example -3.9, -1.95, 0, 1.95 and 3.9 for the
                // four bays along x.
                float along = -length / 2f + length * bay / bays;
                foreach (float offset in new[] { nearLine, farLine })
                {
                    ArtBeam("落地立杆", at(along, FoundationGrade, offset), at(along, 6.28f, offset), 0.055f, steel, root.transform);
                    // The base is centred 0.025 up, so its 0.05-high bottom sits on
                    // FoundationGrade.
                    ArtBox("脚手架底座", at(along, FoundationGrade + 0.025f, offset), new Vector3(0.18f, 0.05f, 0.18f), steel, root.transform);
                }
                // This places ties at 1.7, 3.2, 4.7 and 6.2; the next step, 7.7, stops the loop.
                for (float y = 1.7f; y < 6.3f; y += 1.5f)
                    ArtBeam("横向拉杆", at(along, y, nearLine), at(along, y, farLine), 0.045f, steel, root.transform);
                // The last pole line has no next line, so the ledgers, braces and top bearer below
                // are all skipped for it.
                if (bay == bays) continue;
                float next = along + length / bays;
                foreach (float y in new[] { 1.7f, 3.2f, 4.7f, 6.2f })
                    foreach (float offset in new[] { nearLine, farLine })
                        ArtBeam("纵向水平杆", at(along, y, offset), at(next, y, offset), 0.045f, steel, root.transform);
                // Braces rise one 1.5 lift across each bay on the far line, from 0.3 up to 4.8.
                for (float y = 0.3f; y < 5f; y += 1.5f)
                    ArtBeam("剪刀撑", at(along, y, farLine), at(next, y + 1.5f, farLine), 0.035f, steel, root.transform);
                // The top bearer overhangs each pole line by 0.1 at height 6.24 and uses formWood
                // rather than steel.
                ArtBeam("顶部承托横梁", at(along, 6.24f, nearLine - 0.1f), at(along, 6.24f, farLine + 0.1f), 0.1f, formWood, root.transform);
            }
            return root;
        }
    }
}
