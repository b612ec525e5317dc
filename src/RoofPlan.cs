/*
 * Builds the list of roof members once, at type initialization, and checks placed sets against it.
 * Create appends members in a set order, so each id equals its index: purlins 0–4, rafters 5–30,
 * battens 31–46, tiles 47–270, ridge tiles 271–284, barge boards 285–288, gable edge tiles 289–320
 * and ridge end caps 321–322. Each member lists the wall slots it rests on and the earlier members
 * it depends on, and Supported, Validate and CanRemove read those lists. RoofTileMesh builds the
 * curved tile and ridge end meshes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Brickwork
{
    public static class RoofPlan
    {
        public sealed class Part
        {
            public int id; public string name; public Vector3 a, b; public float thickness;
            public int kind; public float width; public int endSign; public bool edgeRafter; public float depth;
            public int[] dependencies; public int[] wallSupports;
        }

        /// <summary>
        /// RidgeStart = 47 + 2 × 8 × 14 = 271, the first id after both slopes' tiles.
        /// </summary>
        public const int FrameCount = 31, TileRows = 8, TileColumns = 14, TileStart = 47, RidgeStart = TileStart + 2 * TileRows * TileColumns;
        public const int ActiveFrameCount = 17, ActiveCount = RidgeStart + 38;

        /// <summary>
        /// Purlins follow WallPlan.HasPurlin. Rafters come in left/right pairs, and only even pair
        /// indices are used: id 9 gives (9 − 5) / 2 = 2 and is enabled, while id 7 gives 1 and is
        /// not. That leaves 7 of the 13 pairs, both edge pairs included; every id from 31 to 322 is
        /// enabled.
        /// </summary>
        public static bool Enabled(int id)
        {
            if (id < 0 || id >= 323) return false;
            if (id < FrameCount) return id < 5 ? WallPlan.HasPurlin(id) : (id - 5) / 2 % 2 == 0;
            return true;
        }

        private static List<Part> Create()
        {
            var parts = new List<Part>();
            for (var row = 0; row < 5; row++)
            {
                var x = WallPlan.PurlinX(row);
                var supports = new List<int>();
                var seat = WallPlan.SeatRow(row);
                for (var i = 0; i < WallPlan.Slots(seat); i++)
                    if (WallPlan.NearPocket(seat, i, row))
                        supports.Add(WallPlan.Key(seat, i));
                // With fewer than two bearing slots this throws inside the static initializer, so
                // any later use of RoofPlan fails with a TypeInitializationException.
                if (supports.Count < 2) throw new Exception("Missing gable bearings");
                var height = WallPlan.RoofHeight(x) - .06f;
                Add(parts, row == 2 ? "脊檩" : "檩条 " + (row + 1).ToString(), new Vector3(x, height, -1.6975f), new Vector3(x, height, 1.6975f), .12f, new int[0], supports.ToArray());
            }
            const float eave = 2.27f; const float spacing = .2616667f;
            // Rafters interleave by slope, so rafter i on slope s gets id 5 + 2i + s. Edge rafters
            // sit at z = ±1.6675 and reach the 2.27 eave, while inner ones start from −1.57 and
            // stop at 2.15.
            for (var i = 0; i < 13; i++)
                for (var slope = 0; slope < 2; slope++)
                {
                    var edge = i == 0 || i == 12; var z = edge ? (i == 0 ? -1 : 1) * 1.6675f : -1.57f + i * spacing;
                    var sign = slope == 0 ? -1 : 1;
                    // SlopeNormal reads only the sign of its argument and has a y of about .90, so
                    // an edge rafter is about .072 deep and its axis is raised about .04.
                    var normal = SlopeNormal(sign); var depth = .0225f + .055f * normal.y;
                    var surface = edge ? depth * .5f / normal.y : .055f;
                    var reach = edge ? eave : 2.15f;
                    // Left-slope rafters depend on purlins 0–2 and right-slope ones on 2–4, so the
                    // middle purlin is shared.
                    Add(parts, (slope == 0 ? "左坡" : "右坡") + (edge ? " 边椽 " : " 细椽子 ") + (i + 1).ToString(), new Vector3(0, WallPlan.RoofHeight(0) + surface, z), new Vector3(sign * reach, WallPlan.RoofHeight(reach) + surface, z), .045f, slope == 0 ? new[] { 0, 1, 2 } : new[] { 2, 3, 4 });
                    parts[parts.Count - 1].edgeRafter = edge;
                    parts[parts.Count - 1].width = edge ? .06f : .045f;
                    parts[parts.Count - 1].depth = edge ? depth : .045f;
                }
            for (var slope = 0; slope < 2; slope++)
                for (var line = 0; line < 8; line++)
                {
                    var x = (slope == 0 ? -1 : 1) * (2.05f - line * .28f);
                    var normal = SlopeNormal(x); var support = new List<int>();
                    // Each batten lists all 13 rafters on its slope, and the final filter drops
                    // the disabled ones.
                    for (var rafter = 0; rafter < 13; rafter++) support.Add(5 + rafter * 2 + slope);
                    Add(parts, (slope == 0 ? "左坡" : "右坡") + " 挂瓦条 " + (line + 1).ToString(), new Vector3(x, WallPlan.RoofHeight(x) + .055f + .04f / normal.y, -1.6975f), new Vector3(x, WallPlan.RoofHeight(x) + .055f + .04f / normal.y, 1.6975f), .035f, support.ToArray());
                    parts[parts.Count - 1].kind = 1;
                }
            for (var slope = 0; slope < 2; slope++)
                for (var row = 0; row < TileRows; row++)
                    for (var i = 0; i < TileColumns; i++)
                    {
                        var sign = slope == 0 ? -1 : 1;
                        // Row 0 lies at the eave (x = ±2.1) and rows step .28 toward the ridge;
                        // columns sit .24 apart, from z = −1.56 to 1.56.
                        var x = sign * (2.1f - row * .28f);
                        var z = (i - (TileColumns - 1) * .5f) * .24f;
                        var center = new Vector3(x, WallPlan.RoofHeight(x) + .139f, z);
                        // This vector points down the slope, so top and bottom lie .215 uphill and
                        // downhill of the centre, giving a tile .43 long.
                        var normal = new Vector3(sign, -.39999998f, 0).normalized;
                        var offset = normal * .215f;
                        var support = new List<int>();
                        for (var s = 0; s < 8; s++) support.Add(FrameCount + slope * 8 + s);
                        // Every row above the eave row also waits for all tiles of the row below,
                        // so tiles go on from the eave upward.
                        if (row > 0)
                            for (var s = 0; s < TileColumns; s++) support.Add(TileStart + slope * TileRows * TileColumns + (row - 1) * TileColumns + s);
                        var top = center - offset; var bottom = center + offset;
                        // Keeps the uphill end .015 short of the ridge line. On the right slope,
                        // row 7 has centre x .14 and top x about −.06, so top moves .187 of the
                        // way toward bottom, landing at x = .015.
                        if (sign * top.x < .015f)
                            top = Vector3.Lerp(top, bottom, (.015f - sign * top.x) / (sign * (bottom.x - top.x)));
                        Add(parts, (slope == 0 ? "左坡" : "右坡") + " 瓦片 " + (row + 1) + "排 " + (i + 1), top, bottom, .018f, support.ToArray());
                        parts[parts.Count - 1].kind = 2; parts[parts.Count - 1].width = .252f;
                    }
            for (var i = 0; i < TileColumns; i++)
            {
                var z = (i - (TileColumns - 1) * .5f) * .24f; var support = new List<int>();
                // A ridge tile waits for every slope tile, and each one after the first also waits
                // for its neighbour; at .27 long on a .24 spacing, neighbours overlap.
                for (var j = TileStart; j < RidgeStart; j++) support.Add(j);
                if (i > 0) support.Add(RidgeStart + i - 1);
                Add(parts, "屋脊瓦 " + (i + 1), new Vector3(0, WallPlan.RoofHeight(0) + .078f, z - .135f), new Vector3(0, WallPlan.RoofHeight(0) + .062f, z + .135f), .018f, support.ToArray());
                parts[parts.Count - 1].kind = 3; parts[parts.Count - 1].width = .42f;
            }
            for (var end = 0; end < 2; end++)
                for (var slope = 0; slope < 2; slope++)
                {
                    var z = (end == 0 ? -1 : 1) * 1.71f;
                    var sign = slope == 0 ? -1 : 1;
                    var support = new List<int>();
                    // Ids 0–284 are every frame member, batten, tile and ridge tile, and the final
                    // filter drops the disabled frame ids.
                    for (var j = 0; j < 285; j++) support.Add(j);
                    Add(parts, "博风板 " + (end + 1) + "-" + (slope + 1), new Vector3(0, WallPlan.RoofHeight(0) + .015f, z), new Vector3(sign * 2.27f, WallPlan.RoofHeight(2.27f) + .015f, z), .025f, support.ToArray());
                    // slope chooses which slope the board runs down (x toward ±2.27); end chooses
                    // the gable end.
                    parts[parts.Count - 1].kind = 4; parts[parts.Count - 1].width = .16f; parts[parts.Count - 1].endSign = end == 0 ? -1 : 1;
                }
            for (var side = 0; side < 2; side++)
                for (var slope = 0; slope < 2; slope++)
                    for (var i = 0; i < TileRows; i++)
                    {
                        var column = side == 0 ? 0 : TileColumns - 1;
                        // slope selects the tile block, offset slope * 112; side selects the first
                        // or last column of tiles.
                        var slopeTile = parts[TileStart + slope * TileRows * TileColumns + i * TileColumns + column];
                        // 285 + side*2 + slope matches the barge board built with end = side on
                        // the same slope.
                        var support = new List<int> { 285 + side * 2 + slope, slopeTile.id };
                        // parts.Count − 1 is read before Add, so it is the edge tile just built
                        // for row i − 1 on this side and slope.
                        if (i > 0) support.Add(parts.Count - 1);
                        // Copies that end tile's axis onto the gable line z = ±1.65 and lifts it
                        // .022 so it lies over the tile.
                        var a0 = slopeTile.a; var b0 = slopeTile.b; a0.z = b0.z = (side == 0 ? -1 : 1) * 1.65f; a0.y += .022f; b0.y += .022f;
                        Add(parts, "山墙边瓦 " + (side + 1) + "-" + (slope + 1) + " 第" + (i + 1) + "片", a0, b0, .018f, support.ToArray());
                        parts[parts.Count - 1].kind = 5; parts[parts.Count - 1].width = .2f; parts[parts.Count - 1].endSign = side == 0 ? -1 : 1;
                    }
            for (var end = 0; end < 2; end++)
            {
                var ridgeTile = parts[RidgeStart + (end == 0 ? 0 : TileColumns - 1)];
                var along = (ridgeTile.b - ridgeTile.a).normalized;
                // Starts from the outer end of the first or last ridge tile, pulled .006 inward,
                // and centres a cap .024 long there.
                var edge = (end == 0 ? ridgeTile.a : ridgeTile.b) + along * (end == 0 ? .006f : -.006f);
                var support = new List<int> { ridgeTile.id };
                // These are the 16 gable edge tiles of the same end: ids 289–304 for end 0 and
                // 305–320 for end 1.
                for (var i = 289 + end * 2 * TileRows; i < 289 + (end + 1) * 2 * TileRows; i++) support.Add(i);
                Add(parts, "脊瓦封头 " + (end + 1), edge - along * .012f, edge + along * .012f, .024f, support.ToArray());
                parts[parts.Count - 1].kind = 6; parts[parts.Count - 1].width = .42f;
            }
            // Disabled members are removed from dependencies so they never block placement, while
            // wallSupports stay unfiltered. Every dependency points to a lower id, so supports
            // cannot form a cycle.
            foreach (var part in parts) part.dependencies = Array.FindAll(part.dependencies, Enabled);
            return parts;
        }

        public static readonly List<Part> Parts = Create();

        public static Vector3 SlopeNormal(float x) { return new Vector3(Mathf.Sign(x) * .9f / 1.875f, 1, 0).normalized; }

        /// <summary>
        /// Battens (kind 1) roll so their up axis is the slope normal, while every other member
        /// keeps world up; forward always runs from a to b.
        /// </summary>
        public static Quaternion TimberRotation(Part p) { return Quaternion.LookRotation((p.b - p.a).normalized, p.kind == 1 ? SlopeNormal(p.a.x) : Vector3.up); }

        private static void Add(List<Part> list, string name, Vector3 a, Vector3 b, float thickness, int[] deps, int[] walls = null)
        {
            list.Add(new Part { id = list.Count, name = name, a = a, b = b, thickness = thickness, dependencies = deps, wallSupports = walls ?? new int[0] });
        }

        public static bool Supported(int id, HashSet<int> bricks, HashSet<int> roof)
        {
            if (!Enabled(id)) return false;
            foreach (var item in Parts[id].wallSupports) if (!bricks.Contains(item)) return false;
            foreach (var item in Parts[id].dependencies) if (!roof.Contains(item)) return false;
            return true;
        }

        public static HashSet<int> Validate(List<int> saved, HashSet<int> bricks)
        {
            var result = new HashSet<int>();
            if (saved == null) return result;
            foreach (var id in saved)
            {
                // An out-of-range or duplicate id rejects the whole save with an exception instead
                // of being skipped.
                if (id < 0 || id >= Parts.Count || !result.Add(id)) throw new ArgumentException("Invalid roof member");
            }
            // Disabled ids are dropped silently before the support check, so a save that lists
            // them still loads.
            result.RemoveWhere(id => !Enabled(id));
            // Each member is checked against the whole validated set, so the order of ids in the
            // save does not matter.
            foreach (var id in result) if (!Supported(id, bricks, result)) throw new ArgumentException("Roof support missing");
            return result;
        }

        public static HashSet<int> ReadSave(WallSave saved, HashSet<int> bricks)
        {
            // A save that WallPlan.Legacy accepts loads with an empty roof; any other save has its
            // roof list validated against the placed bricks.
            return WallPlan.Legacy(saved) ? new HashSet<int>() : Validate(saved.roof, bricks);
        }

        public static bool CanRemove(int id, HashSet<int> roof)
        {
            if (!roof.Contains(id)) return false;
            // A member comes off only when no placed member lists it as a dependency, which means
            // scanning every placed member's list.
            foreach (var member in roof) foreach (var dependency in Parts[member].dependencies) if (dependency == id) return false;
            return true;
        }
    }

    public static class RoofTileMesh
    {
        /// <summary>
        /// Builds a tile centred on the origin as 12 strips across its width, with length along z.
        /// Ridge tiles arch up to .14 at mid-width, plain tiles follow one cosine wave of ±.012,
        /// and each strip is .014 thick.
        /// </summary>
        public static Mesh Create(float width, float length, bool ridge)
        {
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            Action<Vector3, Vector3, Vector3, Vector3> quad = (a, b, c, d) =>
            {
                var start = vertices.Count;
                vertices.AddRange(new[] { a, b, c, d });
                foreach (var p in new[] { a, b, c, d }) uv.Add(new Vector2(p.x / width + .5f, p.z / length + .5f));
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            };
            const int steps = 12;
            for (var i = 0; i < steps; i++)
            {
                var x0 = width * (i / (float)steps - .5f); var x1 = width * ((i + 1) / (float)steps - .5f);
                var y0 = ridge ? Mathf.Sin(i / (float)steps * Mathf.PI) * .14f : .012f * Mathf.Cos(i / (float)steps * Mathf.PI * 2);
                var y1 = ridge ? Mathf.Sin((i + 1) / (float)steps * Mathf.PI) * .14f : .012f * Mathf.Cos((i + 1) / (float)steps * Mathf.PI * 2);
                var topA = new Vector3(x0, y0, -length / 2); var topB = new Vector3(x1, y1, -length / 2);
                var topC = new Vector3(x1, y1, length / 2); var topD = new Vector3(x0, y0, length / 2);
                var thickness = Vector3.down * .014f;
                // The top face lists its corners in the reverse order of the bottom face, so the
                // two faces point opposite ways.
                quad(topD, topC, topB, topA);
                quad(topA + thickness, topB + thickness, topC + thickness, topD + thickness);
                // Front and back end faces are added for each strip; the two side faces come only
                // on the first and last strip.
                quad(topA, topB, topB + thickness, topA + thickness);
                quad(topC, topD, topD + thickness, topC + thickness);
                if (i == 0) quad(topD, topA, topA + thickness, topD + thickness);
                if (i == steps - 1) quad(topB, topC, topC + thickness, topB + thickness);
            }
            var mesh = new Mesh { name = ridge ? "Curved ridge tile" : "Overlapping clay tile" };
            mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }

        /// <summary>
        /// Builds the solid plug for a ridge end: the ridge tile's arch profile, .14 high over a
        /// base at −.014, extruded by depth along z. Each of the 13 columns holds four vertices:
        /// base and arch top at the front, then the same pair at the back.
        /// </summary>
        public static Mesh EndCap(float width, float depth)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            const int steps = 12;
            for (var i = 0; i <= steps; i++)
            {
                var x = width * (i / (float)steps - .5f);
                var y = Mathf.Sin(i / (float)steps * Mathf.PI) * .14f;
                vertices.Add(new Vector3(x, -.014f, -depth / 2));
                vertices.Add(new Vector3(x, y, -depth / 2));
                vertices.Add(new Vector3(x, -.014f, depth / 2));
                vertices.Add(new Vector3(x, y, depth / 2));
            }
            Action<int, int, int, int> quad = (a, b, c, d) => triangles.AddRange(new[] { a, b, c, a, c, d });
            for (var i = 0; i < steps; i++)
            {
                // With four vertices per column, n and n + 4 are the same corner in neighbouring
                // columns; these quads close the front, back, arch and base of one strip.
                var n = i * 4;
                quad(n, n + 1, n + 5, n + 4);
                quad(n + 2, n + 6, n + 7, n + 3);
                quad(n + 1, n + 3, n + 7, n + 5);
                quad(n, n + 4, n + 6, n + 2);
            }
            // Closes the two narrow sides at the first and last column.
            quad(0, 2, 3, 1);
            quad(steps * 4, steps * 4 + 1, steps * 4 + 3, steps * 4 + 2);
            var mesh = new Mesh { name = "Solid ridge end closure" };
            mesh.SetVertices(vertices);
            var uv = new List<Vector2>();
            // V runs up the arch height, from −.1 at the base to 1 at the crown.
            foreach (var v in vertices) uv.Add(new Vector2(v.x / width + .5f, v.y / .14f));
            mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }
    }
}
