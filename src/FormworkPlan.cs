/*
 * Plans formwork for a slab between walls: stock pieces (scaffolds, primaries, secondaries,
 * panels) are bought, cut, stored in a yard, and placed in layers, each layer resting on the one
 * below. All geometry is 2D plan polygons, with each piece's shape in local coordinates and a
 * position and angle mapping it into the room. Clip, Intersect and Area underlie the overlap,
 * support, snapping, coverage and yard tests. Every state change keeps purchased volume equal to
 * retained volume plus waste, which Valid enforces. The site flags are static and shared, so they
 * must be set before any geometry is read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Brickwork {
public static class FormworkPlan {
  public enum Kind { Scaffold, Primary, Secondary, Panel }
  /// <summary>
  /// Names and Prices are indexed by the Kind value, so their order must match the enum.
  /// </summary>
  public static readonly string[] Names = { "脚手架", "支撑木条", "龙骨", "模板" };
  public static readonly int[] Prices = { 180, 28, 16, 85 };
  public static bool UseVillaSite;
  public static int ActiveFloor;
  public static bool CottageSite;
  public static bool VillaLiveSite;
  /// <summary>
  /// Walls stand at x = ±WallX and z = ±WallZ around a room centred on the origin; the plan's y
  /// axis is the room's z.
  /// </summary>
  public static float WallX => UseVillaSite ? 3.24f : 2.18f;
  public static float WallZ => UseVillaSite ? 2.24f : 2.05f;
  /// <summary>
  /// Clear gap that SnapPanel leaves between a panel and a wall or another panel.
  /// </summary>
  public const float PanelGap = 0.010f;
  public const float SnapRange = 0.15f;
  public const float Kerf = 0.003f;
  public const float MinimumTimberLength = 0.15f;
  public const float MinimumPanelArea = 0.015f;

  [Serializable] public class Piece {
    /// <summary>
    /// parent is the id of the piece this was cut from, or 0 for a bought piece; a non-zero
    /// lintelId keeps the piece out of stock (see IsStock).
    /// </summary>
    public int id, parent, lintelId;
    public Kind kind;
    public bool placed;
    public Vector2 position;
    public float angle;
    /// <summary>
    /// Local outline centred on the piece; Valid requires it convex and counter-clockwise, which
    /// Intersect and Contains rely on.
    /// </summary>
    public List<Vector2> shape = new List<Vector2>();
    // Where the piece lies in the material yard while in stock, and its stacking height.
    public bool yardSet; public Vector2 yardPosition; public float yardAngle; public float yardHeight;
  }
  [Serializable] public class State {
    /// <summary>
    /// nextId must exceed every piece id; Valid rejects any id at or above it.
    /// </summary>
    public int version = 2; public int nextId = 1;
    public int coins = 5000,floor;
    public float purchasedVolume, wasteVolume;
    public List<Piece> pieces = new List<Piece>();
    public List<LintelCasting.Job> lintels = new List<LintelCasting.Job>();
  }
  public class Contact { public int owner, pad; public List<Vector2> polygon; }
  /// <summary>
  /// regions holds four quadrants for panels; for timber only the first two flags are set,
  /// together, once both sides of the midpoint are borne.
  /// </summary>
  public class Check {
    public bool valid;
    public string reason;
    /// <summary>
    /// Contact polygons are stored in the candidate's local frame, so the region tests work
    /// whatever its angle.
    /// </summary>
    public bool[] regions = new bool[4];
    public List<Contact> contacts = new List<Contact>();
    public List<Overlap> overlaps = new List<Overlap>();
  }
  public class Overlap { public string target; public List<Vector2> polygon; public Vector2 extent; }
  public static float StepAngle(float angle, int direction) {
    // Rounds to the nearest 15° before stepping: 22° stepped +1 gives round(1.47)=1, so 15 + 15 =
    // 30°; 355° stepped +1 gives 360 + 15, wrapped to 15°.
    return Mathf.Repeat(Mathf.Round(angle / 15f) * 15f + direction * 15f, 360f);
  }
  /// Cut position that leaves a piece of the given size on the chosen side,
  /// allowing half the kerf for the blade.
  public static float FinishedCutPosition(float min, float max, float size, bool takeFarSide) {
    // Example: min −1.2, size 0.5 on the near side gives −1.2 + 0.5 + 0.0015 = −0.6985, so the
    // near piece ends at −0.7 once half the kerf is removed.
    return takeFarSide ? max - size - Kerf / 2f : min + size + Kerf / 2f;
  }
  public static bool SplitPreview(Piece p, Vector2 normal, float distance,
      out List<Vector2> a, out List<Vector2> b) {
    // a keeps points with projection ≤ distance − kerf/2 and b those ≥ distance + kerf/2, leaving
    // a kerf-wide strip in neither; both sides must keep real area for the cut to count.
    a = Clip(p.shape, normal, distance - Kerf / 2f);
    b = Clip(p.shape, -normal, -distance - Kerf / 2f);
    return Area(a) > 0.000001f && Area(b) > 0.000001f;
  }
  private class Edge { public Vector2 a, b, normal; public string label; }
  private static void AddOverlap(List<Overlap> overlaps, Piece candidate,
      List<Vector2> polygon, string target) {
    // Slivers under 20 mm² are ignored so touching edges and rounding don't register as overlaps.
    if (Area(polygon) < 0.00002f)
      return;
    var local = new List<Vector2>();
    foreach (var p in polygon)
      local.Add(Rotate(p - candidate.position, -candidate.angle));
    overlaps.Add(new Overlap { target = target, polygon = polygon, extent = Extent(local) });
  }
  public static List<Overlap> FindOverlaps(State state, Piece p, int ignore = -1) {
    var result = new List<Overlap>();
    var shape = World(p);
    // Clip keeps points with projection ≤ distance; with normal left and −WallX that is x ≥ WallX,
    // the part of the piece inside the right wall.
    AddOverlap(result, p, Clip(shape, Vector2.left, -WallX), "右侧墙体");
    AddOverlap(result, p, Clip(shape, Vector2.right, -WallX), "左侧墙体");
    AddOverlap(result, p, Clip(shape, Vector2.down, -WallZ), "后侧墙体");
    AddOverlap(result, p, Clip(shape, Vector2.up, -WallZ), "前侧墙体");
    // Only pieces of the same kind are compared, since each kind lies in its own height band (see
    // Bottom).
    foreach (var other in state.pieces)
      if (other.placed && other.id != p.id && other.id != ignore && other.kind == p.kind)
        AddOverlap(result, p, Intersect(shape, World(other)), Names[(int)other.kind] + " #" + other.id);
    return result;
  }
  public static string OverlapText(Overlap o) {
    // Extents are in metres and shown in millimetres.
    return o.target + "重叠 " + (o.extent.x * 1000f).ToString("F0") + " × " +
      (o.extent.y * 1000f).ToString("F0") + " mm（沿材料长 × 宽）；切料另留 10 mm 缝";
  }
  /// <summary>
  /// Moves a panel at most twice: first to the nearest edge within about 0.15 m, then to a
  /// perpendicular one, each time leaving PanelGap clear. The piece itself is untouched; only the
  /// new position is returned.
  /// </summary>
  public static Vector2 SnapPanel(State state, Piece p, out string message) {
    message = "";
    if (p.kind != Kind.Panel) return p.position;
    // Wall edges carry normals pointing into the room.
    var edges = new List<Edge> {
      new Edge { a = new Vector2(WallX, -WallZ), b = new Vector2(WallX, WallZ), normal = Vector2.left, label = "右墙" },
      new Edge { a = new Vector2(-WallX, WallZ), b = new Vector2(-WallX, -WallZ), normal = Vector2.right, label = "左墙" },
      new Edge { a = new Vector2(WallX, WallZ), b = new Vector2(-WallX, WallZ), normal = Vector2.down, label = "后墙" },
      new Edge { a = new Vector2(-WallX, -WallZ), b = new Vector2(WallX, -WallZ), normal = Vector2.up, label = "前墙" }
    };
    foreach (var other in state.pieces) {
      if (!other.placed || other.kind != Kind.Panel || other.id == p.id) continue;
      var polygon = World(other);
      for (int i = 0; i < polygon.Count; i++) {
        var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count];
        var side = (b - a).normalized;
        // For a counter-clockwise panel this right-hand normal points out of the other panel.
        edges.Add(new Edge { a = a, b = b, normal = new Vector2(side.y, -side.x), label = "模板 #" + other.id });
      }
    }
    // A copy shares the shape list but moves independently, so the candidate is not altered.
    var snapped = new Piece { shape = p.shape, position = p.position, angle = p.angle };
    Vector2 previous = Vector2.zero;
    for (int it = 0; it < 2; it++) {
      var polygon = World(snapped);
      // The limit is a little above the 0.15 m snap range so a correction of exactly that size
      // still counts.
      float best = 0.15001f; Vector2 correction = Vector2.zero; Edge chosen = null;
      foreach (var edge in edges) {
        // The second pass only snaps against edges perpendicular to the first correction.
        if (it == 1 && Mathf.Abs(Vector2.Dot(previous, edge.normal)) > 0.1f) continue;
        var direction = (edge.b - edge.a).normalized;
        float d = float.MaxValue;
        // d is the candidate's lowest projection on the edge normal, i.e. its vertices nearest the
        // edge.
        foreach (var v in polygon) d = Mathf.Min(d, Vector2.Dot(v, edge.normal));
        float s0 = float.MaxValue, s1 = float.MinValue;
        foreach (var v in polygon) if (Vector2.Dot(v, edge.normal) < d + 0.0001f) {
          float s = Vector2.Dot(v - edge.a, direction); s0 = Mathf.Min(s0, s); s1 = Mathf.Max(s1, s);
        }
        // Skips edges the nearest vertices don't face along the edge's length.
        if (s1 < 0f || s0 > (edge.b - edge.a).magnitude) continue;
        // Right wall example: normal left, so d = −maxX and delta = maxX − WallX + 0.01; moving by
        // normal·delta puts the rightmost vertex 10 mm inside the wall.
        float delta = Vector2.Dot(edge.a, edge.normal) + PanelGap - d;
        if (Mathf.Abs(delta) < best) { best = Mathf.Abs(delta); correction = edge.normal * delta; chosen = edge; }
      }
      if (chosen == null) break;
      snapped.position += correction; previous = chosen.normal;
      message += (message.Length > 0 ? " + " : "") + chosen.label;
    }
    if (message.Length > 0) message = "已吸附 " + message + " · 净缝 10 mm";
    return snapped.position;
  }
  /// Upgrades a version-1 save: the copy with every piece unplaced must be
  /// valid, then placed pieces that no longer check out are returned to stock.
  public static State UpgradeSite(State old, out int returned) {
    returned = 0;
    // Only version-1 saves are changed; anything else comes back as given, including null.
    if (old == null || old.version != 1) return old;
    var source = Clone(old); source.version = 2;
    var result = Clone(source);
    foreach (var piece in result.pieces) piece.placed = false;
    // If the save is invalid even with nothing installed, it cannot be upgraded and null is
    // returned.
    if (!Valid(result)) return null;
    bool changed;
    // Repeats until a pass unplaces nothing, because returning a support can leave pieces above it
    // unsupported.
    do {
      changed = false;
      foreach (var sourcePiece in source.pieces) {
        if (!sourcePiece.placed || CheckPlacement(source, sourcePiece).valid) continue;
        sourcePiece.placed = false; returned++; changed = true;
      }
    } while (changed);
    return source;
  }
  /// Coverage of the target area when each placed panel is grown by a small
  /// margin, so the gaps between panels count as covered.
  public static float CoverageIncludingGaps(State state) {
    // Starts with the uncovered region equal to the whole target and subtracts each grown panel
    // from it.
    var regions = new List<List<Vector2>> { Rect(TargetWidth, TargetDepth) };
    foreach (var panel in state.pieces) {
      if (!panel.placed || panel.kind != Kind.Panel) continue;
      var occupied = World(panel);
      // A 16 m square clipped by each panel edge pushed outward by YardStackGap + 1 mm, i.e. the
      // convex panel grown by 6 mm on every side.
      var grown = Rect(16f, 16f);
      for (int i = 0; i < occupied.Count; i++) {
        var delta = occupied[(i + 1) % occupied.Count] - occupied[i];
        var n = delta.normalized;
        grown = Clip(grown, new Vector2(n.y, -n.x),
          Vector2.Dot(occupied[i], new Vector2(n.y, -n.x)) + YardStackGap + 0.001f);
      }
      var next = new List<List<Vector2>>();
      foreach (var polygon in regions) {
        var rest = polygon;
        // Splits each region along the grown panel's edges: what lies outside an edge is kept as
        // uncovered, and the remainder moves to the next edge; what is left after the last edge
        // lies inside the panel and is dropped.
        for (int i = 0; i < grown.Count && rest.Count >= 3; i++) {
          var delta = grown[(i + 1) % grown.Count] - grown[i];
          var n = delta.normalized; var normal = new Vector2(n.y, -n.x);
          float d = Vector2.Dot(grown[i], normal);
          var outside = Clip(rest, -normal, -d);
          if (Area(outside) > 0.0000001f) next.Add(outside);
          rest = Clip(rest, normal, d);
        }
      }
      regions = next;
    }
    float area = 0f;
    foreach (var r in regions) area += Area(r);
    // Example: 0.2 m² left uncovered of a 4 m² target gives 1 − 0.05 = 0.95.
    return Mathf.Clamp01(1f - area / (TargetWidth * TargetDepth));
  }
  /// <summary>
  /// Placed pieces and pieces reserved for a lintel are not stock and cannot be cut, stored or
  /// discarded.
  /// </summary>
  public static bool IsStock(Piece p) { return !p.placed && p.lintelId == 0; }
  public static bool UpperFloor => UseVillaSite && VillaLiveSite && ActiveFloor == 1;
  public static float ScaffoldExtension =>
    UpperFloor ? 0.14f : (UseVillaSite ? 0.53f : 0f);
  public static float SlabSoffit => UpperFloor ? 6.21f : (UseVillaSite ? 3.21f : 2.74f);
  public static float TargetWidth => 2f * WallX - 0.02f;
  public static float TargetDepth => 2f * WallZ - 0.02f;
  public static float Bottom(Kind k) {
    if (k == Kind.Scaffold) return UpperFloor ? 3.33f : (UseVillaSite ? -0.06f : 0f);
    // Timber layers hang from the slab soffit and stack exactly: with the cottage soffit of 2.74,
    // the panel spans 2.72–2.74, the secondary 2.69–2.72 and the primary 2.61–2.69.
    return SlabSoffit - (k == Kind.Panel ? 0.02f : k == Kind.Secondary ? 0.05f : 0.13f);
  }
  public static float Thickness(Kind k) {
    switch (k) {
      // For a scaffold the thickness is its full height.
      case Kind.Scaffold: return 2.68f + ScaffoldExtension; case Kind.Primary: return 0.08f;
      case Kind.Secondary: return 0.030f; default: return 0.020f;
    }
  }
  /// <summary>
  /// Centred rectangle, counter-clockwise, as Intersect and Valid need.
  /// </summary>
  public static List<Vector2> Rect(float length, float width) {
    return new List<Vector2> { new Vector2(-length / 2f, -width / 2f),
      new Vector2(length / 2f, -width / 2f), new Vector2(length / 2f, width / 2f),
      new Vector2(-length / 2f, width / 2f) };
  }
  public static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }
  public static float Area(List<Vector2> p) {
    float a = 0f;
    // Shoelace sum; the absolute value makes it work for either winding.
    for (int i = 0; i < p.Count; i++) a += Cross(p[i], p[(i + 1) % p.Count]);
    return Mathf.Abs(a) * 0.5f;
  }
  public static Vector2 Centre(List<Vector2> p) {
    float a = 0f; Vector2 c = Vector2.zero;
    for (int i = 0; i < p.Count; i++) {
      var q = p[(i + 1) % p.Count]; float x = Cross(p[i], q); a += x; c += (p[i] + q) * x;
    }
    // Area-weighted centroid; a degenerate polygon returns the origin instead of dividing by zero.
    return Mathf.Abs(a) < 0.0000001f ? Vector2.zero : c / (3f * a);
  }
  public static Vector2 Extent(List<Vector2> p) {
    Vector2 lo = p[0], hi = p[0];
    foreach (var v in p) { lo = Vector2.Min(lo, v); hi = Vector2.Max(hi, v); }
    return hi - lo;
  }
  public static Vector2 Rotate(Vector2 p, float degrees) {
    float r = degrees * Mathf.Deg2Rad;
    return new Vector2(p.x * Mathf.Cos(r) - p.y * Mathf.Sin(r), p.x * Mathf.Sin(r) + p.y * Mathf.Cos(r));
  }
  public static List<Vector2> World(Piece p) {
    var result = new List<Vector2>();
    foreach (var v in p.shape) result.Add(p.position + Rotate(v, p.angle));
    return result;
  }
  /// Clips a polygon to one half-plane. Keeps points with normal distance <= distance.
  public static List<Vector2> Clip(List<Vector2> p, Vector2 normal, float distance) {
    // An empty input stays empty, and a polygon wholly outside comes back with fewer than three
    // points.
    var result = new List<Vector2>();
    if (p.Count == 0) return result;
    for (int i = 0; i < p.Count; i++) {
      var a = p[i]; var b = p[(i + 1) % p.Count];
      float da = Vector2.Dot(a, normal) - distance; float db = Vector2.Dot(b, normal) - distance;
      if (da <= 0) result.Add(a);
      // Adds the crossing point when an edge runs from one side of the line to the other; vertices
      // exactly on the line are kept by the first test.
      if ((da < 0 && db > 0) || (da > 0 && db < 0)) result.Add(Vector2.Lerp(a, b, da / (da - db)));
    }
    return result;
  }
  /// Sutherland-Hodgman against convex clip polygon.
  public static List<Vector2> Intersect(List<Vector2> a, List<Vector2> b) {
    var result = new List<Vector2>(a);
    for (int i = 0; i < b.Count && result.Count > 0; i++) {
      var edge = b[(i + 1) % b.Count] - b[i];
      // Right-hand normal of a counter-clockwise edge points outward, so clipping to projection ≤
      // that of b[i] keeps the inside; the subject a may be any shape, but b must be convex.
      var normal = new Vector2(edge.y, -edge.x);
      result = Clip(result, normal, Vector2.Dot(b[i], normal));
    }
    return result;
  }
  public static bool Contains(List<Vector2> p, Vector2 v) {
    // A point right of any edge of a counter-clockwise polygon is outside; the small tolerance
    // lets points on edges count as inside.
    for (int i = 0; i < p.Count; i++) if (Cross(p[(i + 1) % p.Count] - p[i], v - p[i]) < -0.00001f) return false;
    return p.Count >= 3;
  }
  /// <summary>
  /// Scaffolds count no volume, so they never affect the volume balance.
  /// </summary>
  public static float Volume(Piece p) { return p.kind == Kind.Scaffold ? 0f : Area(p.shape) * Thickness(p.kind); }
  public static Piece Buy(State state, Kind kind) {
    if (state.coins < Prices[(int)kind]) return null;
    var p = new Piece { id = state.nextId++, kind = kind };
    // New stock is 2.4 m long; a panel of 2.4 × 1.2 × 0.02 adds 0.0576 m³ to purchasedVolume.
    if (kind == Kind.Scaffold) p.shape = Rect(0.8f, 1.15f);
    else p.shape = Rect(2.4f, kind == Kind.Panel ? 1.2f : 0.05f);
    state.coins -= Prices[(int)kind]; state.pieces.Add(p); state.purchasedVolume += Volume(p);
    return p;
  }
  public static bool Useful(Kind k, List<Vector2> shape) {
    if (shape.Count < 3) return false;
    var e = Extent(shape);
    return k == Kind.Panel
      ? Area(shape) >= (CottageSite ? 0.005f : MinimumPanelArea) && Mathf.Min(e.x, e.y) >= 0.05f
      : e.x >= MinimumTimberLength;
  }
  public static bool Cut(State state, int id, Vector2 normal, float distance, out List<Piece> children) {
    children = new List<Piece>();
    var p = state.pieces.Find(q => q.id == id);
    // The cut normal must be a unit vector within the tolerance.
    if (p == null || !IsStock(p) || p.kind == Kind.Scaffold || normal.sqrMagnitude < 0.99f || normal.sqrMagnitude > 1.01f) return false;
    // Timber is cut only across its length, with the normal along local x.
    if (p.kind != Kind.Panel && Mathf.Abs(normal.x - 1f) > 0.001f) return false;
    List<Vector2> a, b;
    if (!SplitPreview(p, normal, distance, out a, out b))
      return false;
    // The parent is removed whatever happens to its halves; halves too small to use are not kept.
    state.pieces.Remove(p);
    float childVolume = 0f;
    foreach (var set in new[] { a, b }) if (Useful(p.kind, set)) {
      var centre = Centre(set);
      // Each kept half is re-centred on its centroid so its local origin is its middle; it has no
      // pose or yard spot yet, so ArrangeNewStock can place it.
      for (int i = 0; i < set.Count; i++) set[i] -= centre;
      var child = new Piece { id = state.nextId++, parent = p.id, kind = p.kind, shape = set };
      state.pieces.Add(child); children.Add(child); childVolume += Volume(child);
    }
    // Kerf strip and dropped offcuts go to waste. A full panel cut at x = 0.5 leaves 1.6985 and
    // 0.6985 m halves, wasting 0.003 × 1.2 × 0.02 = 0.000072 m³.
    state.wasteVolume += Mathf.Max(0f, Volume(p) - childVolume);
    return true;
  }
  public static Check CheckPlacement(State state, Piece candidate, int ignore = -1) {
    var check = new Check();
    var world = World(candidate);
    check.overlaps = FindOverlaps(state, candidate, ignore);
    // Overlap is checked first, and the first overlap found supplies the message.
    if (check.overlaps.Count > 0) {
      check.reason = OverlapText(check.overlaps[0]);
      return check;
    }
    if (candidate.kind == Kind.Scaffold) { check.valid = true; check.reason = "四脚落地，可以放置"; return check; }
    var patches = new List<List<Vector2>>();
    foreach (var support in state.pieces) {
      // Each kind rests on the kind one step before it in the enum: primaries on scaffolds,
      // secondaries on primaries, panels on secondaries.
      if (!support.placed || support.id == ignore || (int)support.kind != (int)candidate.kind - 1) continue;
      if (support.kind == Kind.Scaffold) {
        int slot = 0;
        // Four 0.18 × 0.08 head pads at (±0.30, ±0.50) in the scaffold's frame, numbered 0 to 3.
        foreach (float sy in new[] { -0.30f, 0.30f }) foreach (float sz in new[] { -0.50f, 0.50f }) {
          var patch = Rect(0.18f, 0.08f);
          var offset = new Vector2(sy, sz);
          for (int i = 0; i < patch.Count; i++) patch[i] = support.position + Rotate(patch[i] + offset, support.angle);
          // Each scaffold head is its own contact so both sides of the midpoint
          // can be told apart.
          AddContact(check, candidate, world, patch, support.id, slot++);
        }
      } else AddContact(check, candidate, world, World(support), support.id, 0);
    }
    // On the villa site panels also bear on the ring beam strips along the walls.
    if (candidate.kind == Kind.Panel) {
      // Ring strips share owner −100, a value no piece id can take.
      if (UseVillaSite) foreach (var strip in RingBearingStrips()) AddContact(check, candidate, world, strip, -100, 0);
      foreach (var c in check.contacts)
        for (int r = 0; r < 4; r++)
          if (Area(Clip(Clip(c.polygon, new Vector2(r % 2 == 0 ? 1 : -1, 0), -0.002f),
              new Vector2(0, r < 2 ? 1 : -1), -0.002f)) > 0.00001f) check.regions[r] = true;
      check.valid = Array.TrueForAll(check.regions, x => x);
      int supported = 0; foreach (var x in check.regions) if (x) supported++;
      check.reason = check.valid ? "四个区域都有龙骨承托，可以放置" : "模板支承 " + supported + "/4：红色区域缺少龙骨";
    } else {
      // Needs two different contacts, one reaching beyond 15 mm left of the midpoint and one
      // beyond 15 mm right; one support spanning both sides is not enough.
      foreach (var a in check.contacts) foreach (var b in check.contacts)
        if ((a.owner != b.owner || a.pad != b.pad) &&
            Area(Clip(a.polygon, Vector2.right, -0.015f)) > 0.00001f &&
            Area(Clip(b.polygon, Vector2.left, -0.015f)) > 0.00001f) { check.regions[0] = check.regions[1] = true; }
      check.valid = check.regions[0] && check.regions[1];
      check.reason = check.valid ? "中点两侧均有承托，可以放置" :
        "中点两侧需要两个承托位置（" + (candidate.kind == Kind.Primary ? "脚手架托头" : "支撑木条") + "）";
    }
    return check;
  }
  private static void AddContact(Check check, Piece candidate, List<Vector2> world,
      List<Vector2> patch, int owner, int pad) {
    // The patch is used as the clip polygon, so it must be convex; contacts of 10 cm² or less are
    // ignored.
    var overlap = Intersect(world, patch);
    if (Area(overlap) <= 0.00001f) return;
    for (int i = 0; i < overlap.Count; i++) overlap[i] = Rotate(overlap[i] - candidate.position, -candidate.angle);
    check.contacts.Add(new Contact { owner = owner, pad = pad, polygon = overlap });
  }
  public static bool Place(State state, int id, Vector2 position, float angle, out string reason) {
    var p = state.pieces.Find(q => q.id == id);
    if (p == null || !IsStock(p)) { reason = "材料已使用"; return false; }
    // A posed copy is checked so the real piece changes only when the check passes.
    var candidate = new Piece { id = p.id, kind = p.kind, shape = p.shape, position = position, angle = angle };
    var check = CheckPlacement(state, candidate);
    reason = check.reason;
    if (!check.valid) return false;
    p.position = position; p.angle = angle; p.placed = true;
    return true;
  }
  public static bool Retrieve(State state, int id, out string reason) {
    var p = state.pieces.Find(q => q.id == id);
    if (p == null || !p.placed) { reason = "请选择已安装构件"; return false; }
    foreach (var upper in state.pieces)
      if (upper.placed && upper.id != id && !CheckPlacement(state, upper, id).valid) {
        reason = "仍在承托上层构件，请先取回上层材料"; return false;
      }
    // The piece keeps its shape but loses its yard spot, so it must be stored or arranged again.
    p.placed = false; p.yardSet = false;
    reason = "已取回材料，原尺寸保留，可再次切割或安装"; return true;
  }
  public static float Coverage(State state) {
    float a = 0, target = TargetWidth * TargetDepth; var targetRect = Rect(TargetWidth, TargetDepth);
    // Only the part inside the target counts; placement rules stop panels overlapping, so areas
    // are not counted twice.
    foreach (var p in state.pieces) if (p.placed && p.kind == Kind.Panel) a += Area(Intersect(World(p), targetRect));
    return Mathf.Clamp01(a / target);
  }

  /// Four strips along the wall faces forming the ring beam bearing.
  public static List<List<Vector2>> RingBearingStrips() {
    var result = new List<List<Vector2>>();
    for (int axis = 0; axis < 4; axis++) {
      bool horizontal = axis < 2; float side = axis % 2 == 0 ? -1 : 1;
      // The strips along z-walls run the full width, 40 mm deep against the wall face; the x-wall
      // strips are 80 mm shorter so they meet those ends without overlap.
      var p = Rect(horizontal ? WallX * 2f : 0.04f, horizontal ? 0.04f : WallZ * 2f - 0.08f);
      var offset = horizontal ? new Vector2(0, side * (WallZ - 0.02f)) : new Vector2(side * (WallX - 0.02f), 0);
      for (int i = 0; i < p.Count; i++) p[i] += offset;
      result.Add(p);
    }
    return result;
  }
  /// <summary>
  /// A JSON round trip gives a deep copy of the serialized fields.
  /// </summary>
  public static State Clone(State state) { return JsonUtility.FromJson<State>(JsonUtility.ToJson(state)); }
  public static bool Valid(State state) {
    // Coins may not exceed the starting budget of the site.
    if (state == null || state.floor < 0 || state.floor > 1 || state.version != 2 ||
        state.coins < 0 || state.coins > (VillaLiveSite ? 12000 : 5000) ||
        state.pieces == null || state.pieces.Count > 2000 ||
        !Finite(state.wasteVolume) || !Finite(state.purchasedVolume) ||
        state.wasteVolume < 0) return false;
    var ids = new HashSet<int>(); float retained = state.wasteVolume;
    foreach (var p in state.pieces) {
      // Ids must be positive, unique and below nextId.
      if (p == null || p.id <= 0 || p.id >= state.nextId || !ids.Add(p.id) ||
          (int)p.kind < 0 || (int)p.kind > 3 || p.shape == null || p.shape.Count < 3 ||
          p.shape.Count > 256 || !Finite(p.angle) || !Finite(p.position.x) || !Finite(p.position.y)) return false;
      foreach (var v in p.shape)
        if (!Finite(v.x) || !Finite(v.y) || Mathf.Abs(v.x) > 3f || Mathf.Abs(v.y) > 3f) return false;
      float twice = 0f;
      for (int i = 0; i < p.shape.Count; i++) {
        var a = p.shape[i]; var b = p.shape[(i + 1) % p.shape.Count];
        var c = p.shape[(i + 2) % p.shape.Count];
        // Every turn must be left (within tolerance), so the outline is convex and
        // counter-clockwise; together with the positive area below, this rules out clockwise
        // shapes.
        if (Cross(b - a, c - b) < -0.000001f) return false;
        twice += Cross(a, b);
      }
      if (twice < 0.000001f || !Useful(p.kind, p.shape)) return false;
      if (p.yardSet && (!Finite(p.yardPosition.x) || !Finite(p.yardPosition.y) ||
        !Finite(p.yardAngle) || !Finite(p.yardHeight) || p.yardHeight < 0f ||
        !p.placed && !YardBounds(p))) return false;
      // Placed pieces are checked against the whole state, so support must hold as a whole, not in
      // list order.
      if (p.placed && !CheckPlacement(state, p).valid) return false;
      retained += Volume(p);
    }
    // Volume balance: waste plus all retained piece volumes must equal what was bought within
    // 0.0001 m³.
    return Mathf.Abs(retained - state.purchasedVolume) < 0.0001f && LintelCasting.Valid(state);
  }
  private static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }

  // Vertical gap between pieces stacked in the material yard.
  public const float YardStackGap = 0.005f;
  public static float MaterialYardWidth =>
    CottageSite ? 4.4f : (VillaLiveSite ? 8f : 7f);
  public static float MaterialYardCentreX =>
    CottageSite ? 4.6f : (VillaLiveSite ? 9.65f : 7.15f);
  public static float YardLeft =>
    CottageSite ? 2.4f : (VillaLiveSite ? 5.65f : -3.65f);
  public static float YardRight =>
    CottageSite ? 6.8f : (VillaLiveSite ? 13.65f : 10.65f);
  public static Vector2 BinPoint => CottageSite ? new Vector2(6.3f, 1.3f) :
    (VillaLiveSite ? new Vector2(12.8f, 3f) : new Vector2(6.5f, 0.5f));
  public static float QuarterTurn(float angle) { return Mathf.Repeat(angle + 90f, 360f); }
  /// <summary>
  /// A primary lies on its side in the yard, so its stacking height is its width rather than 0.08.
  /// </summary>
  public static float YardThickness(Piece p) { return p.kind == Kind.Primary ? Extent(p.shape).y : Thickness(p.kind); }
  public static List<Vector2> YardWorld(Piece p) {
    var shape = p.shape;
    if (p.kind == Kind.Primary) {
      float minX = float.MaxValue, maxX = float.MinValue;
      foreach (var v in shape) { minX = Mathf.Min(minX, v.x); maxX = Mathf.Max(maxX, v.x); }
      // The footprint becomes its length by the 0.08 thickness, matching how it lies on its side.
      shape = new List<Vector2> { new Vector2(minX, -0.04f), new Vector2(maxX, -0.04f), new Vector2(maxX, 0.04f), new Vector2(minX, 0.04f) };
    }
    var result = new List<Vector2>();
    foreach (var v in shape) result.Add(p.yardPosition + Rotate(v, p.yardAngle));
    return result;
  }

  public static void PoseYardPiece(Transform root, Piece p, float height) {
    // Plan (x, y) maps to world (x, z); the angle is negated so the Y rotation turns the same way
    // as Rotate does in the plane.
    var rotation = Quaternion.Euler(0, -p.yardAngle, 0);
    root.position = new Vector3(p.yardPosition.x, height, p.yardPosition.y);
    root.rotation = rotation;
    if (p.kind != Kind.Primary) return;
    // A primary lies on its side in the yard: lift it by the shape's top edge
    // and roll it 90 degrees about X.
    float topmost = float.MinValue; foreach (var point in p.shape) topmost = Mathf.Max(topmost, point.y);
    // The −0.04 shift matches the ±0.04 band that YardWorld uses for a lying primary.
    root.position += rotation * new Vector3(0f, topmost, -0.04f);
    root.rotation = rotation * Quaternion.Euler(90, 0, 0);
  }
  public static bool YardBounds(Piece p) {
    var polygon = YardWorld(p);
    foreach (var v in polygon)
      if (v.x < YardLeft || v.x > YardRight || Mathf.Abs(v.y) > (CottageSite ? 1.8f : (VillaLiveSite ? 4f : 3.65f))) return false;
    // Keep clear of the house footprint and the bin.
    if (Area(Intersect(polygon, Rect(UseVillaSite ? 7.2f : 5.2f, UseVillaSite ? 5.2f : 4.94f))) > 0.00001f) return false;
    var bin = Rect(0.7f, 0.7f);
    for (int i = 0; i < bin.Count; i++) bin[i] += BinPoint;
    return Area(Intersect(polygon, bin)) < 0.00001f;
  }
  public static bool YardHeight(State s, Piece probe, out float height, out string reason) {
    height = 0f;
    reason = "点击放在空地；放在木料上可叠放";
    if (!YardBounds(probe)) { reason = "请让整件材料落在屋外空地内，并避开垃圾桶"; return false; }
    var polygon = YardWorld(probe);
    if (CottageSawBench.Overlaps(polygon)) {
      reason = "这里是锯台，请将材料放到旁边；要切割请对准台面。"; return false;
    }
    if (LintelCasting.Occupies(s, polygon, 0)) {
      reason = "此处有过梁制作框或模板，请换一块空地"; return false;
    }
    foreach (var o in s.pieces) {
      if (o.id == probe.id || !IsStock(o) || !o.yardSet ||
          Area(Intersect(polygon, YardWorld(o))) < 0.00001f) continue;
      if (o.kind == Kind.Scaffold || probe.kind == Kind.Scaffold) {
        reason = "脚手架需要独立的空地，不能与堆料重叠"; return false;
      }
      // Sits on the highest piece it overlaps: on a panel at height 0 that is 0 + 0.02 + 0.005 =
      // 0.025.
      height = Mathf.Max(height, o.yardHeight + YardThickness(o) + YardStackGap);
    }
    if (height > 1.5f) { reason = "这摞材料已高于 1.5 m，请另起一摞"; return false; }
    return true;
  }
  public static bool StoreInYard(State s, int id, Vector2 pos, float angle, out string reason) {
    var p = s.pieces.Find(q => q.id == id); reason = "请先取回材料";
    if (p == null || !IsStock(p)) return false;
    var probe = new Piece { id = id, kind = p.kind, shape = p.shape, yardPosition = pos, yardAngle = angle };
    // The height from YardHeight is provisional; SettleYard recomputes every stack straight after.
    if (!YardHeight(s, probe, out var h, out reason)) return false;
    p.yardSet = true; p.yardPosition = pos; p.yardAngle = angle; p.yardHeight = h;
    SettleYard(s);
    reason = "已摆回材料场，位置和叠放高度会随进度保存"; return true;
  }
  public static void SettleYard(State s) {
    var stock = s.pieces.FindAll(p => IsStock(p) && p.yardSet);
    // Ordering by old height, then id, handles lower pieces before those resting on them.
    stock.Sort((a,b) => a.yardHeight.CompareTo(b.yardHeight) == 0 ? a.id.CompareTo(b.id) : a.yardHeight.CompareTo(b.yardHeight));
    var settled = new List<Piece>();
    foreach (var p in stock) {
      // Each height is rebuilt from pieces already settled, so when a lower piece is removed the
      // ones above drop down.
      p.yardHeight = 0f; var poly = YardWorld(p);
      foreach (var o in settled) if (Area(Intersect(poly, YardWorld(o))) > 0.00001f)
        p.yardHeight = Mathf.Max(p.yardHeight, o.yardHeight + YardThickness(o) + YardStackGap);
      settled.Add(p);
    }
  }
  public static bool Discard(State s, int id) {
    var p = s.pieces.Find(q => q.id == id && IsStock(q)); if (p == null) return false;
    // The whole volume goes to waste so the volume balance in Valid still holds.
    s.wasteVolume += Volume(p); s.pieces.Remove(p); SettleYard(s); return true;
  }
  public static bool ArrangeNewStock(State s) {
    bool arranged = false;
    // Only stock without a yard spot is arranged; pieces already stored keep theirs.
    foreach (var p in s.pieces) if (IsStock(p) && !p.yardSet) {
      var spots = new List<Vector2>();
      if (CottageSite) {
        spots.Add(new Vector2(3.7f, -1.1f));
        for (float z=-1.1f; z<=1.3f; z+=0.4f) for (float x=3.1f; x<6.2f; x+=0.4f) spots.Add(new Vector2(x,z));
      }
      // Spots are tried in list order: cottage grid first, then a fixed spot for each timber kind,
      // then a grid, then the z = ±3.1 border rows.
      if (p.kind != Kind.Scaffold) spots.Add(new Vector2(VillaLiveSite ? 7.2f : 5.1f, p.kind == Kind.Primary ? -0.4f : p.kind == Kind.Secondary ? -1.3f : -2.5f));
      for (float z=2.8f; z>=-3.1f; z-=0.65f) for (float x=VillaLiveSite ? 6.2f : 4.1f; x<=YardRight-0.55f; x+=0.9f) spots.Add(new Vector2(x,z));
      for (float x=-3.1f; x<=YardRight-0.55f; x+=0.65f) { spots.Add(new Vector2(x,-3.1f)); spots.Add(new Vector2(x,3.1f)); }
      foreach (var spot in spots) {
        string ignored;
        // Stacking is allowed, so repeated pieces pile on the first spot until it reaches 1.5 m or
        // fails another rule.
        if (StoreInYard(s, p.id, spot, 0f, out ignored)) { arranged = true; break; }
      }
    }
    return arranged;
  }

  /// Press-and-hold latch for placing a piece; after firing, the press must be
  /// released before it can fire again.
  public sealed class PlacementPress {
    public int target = -1;
    public float progress;
    public bool needsRelease;
    public void Block() { needsRelease = true; Cancel(); }
    public void Cancel() { progress = 0f; target = -1; }
    public void Release(bool held) { if (!held) { needsRelease = false; Cancel(); } }
    /// Accumulates hold time on one target; returns true once it reaches 0.45 s.
    public bool Advance(int id, float delta) {
      if (needsRelease) return false;
      // Switching target restarts the count.
      if (target != id) { target = id; progress = 0f; }
      progress += delta;
      if (progress < 0.45f) return false;
      // Firing blocks until Release is called with held false, so one hold places only once.
      Block();
      return true;
    }
  }

  /// Sustained saw stroke: completes after 0.85 s of sawing, then waits for a
  /// release before another stroke can count.
  public sealed class SawStroke {
    public bool needsRelease;
    public void Release(bool held) { if (!held) needsRelease = false; }
    /// <summary>
    /// Progress is held by the caller and kept when sawing pauses; it counts fractions of 0.85 s,
    /// so at 60 frames per second each frame adds about 0.0196.
    /// </summary>
    public bool Advance(bool sawing, float delta, ref float progress) {
      if (!sawing || needsRelease) return false;
      progress += delta / 0.85f;
      if (progress < 1f) return false;
      // Progress resets to zero on completion and another stroke needs a release first.
      needsRelease = true; progress = 0f; return true;
    }
  }
}
}
