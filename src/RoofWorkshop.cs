/*
 * Places roof members listed in RoofPlan.Parts. Each part gets a line guide, coloured by whether
 * its brick and member supports are met. Each Tick picks the eligible part nearest the mouse in
 * screen pixels, and a raycast rejects parts hidden behind other objects. A click calls Begin,
 * which spawns a raised preview. Holding the button then feeds Advance until progress reaches 1,
 * when the final piece is built, added to Installed and reported through committed. Installed and
 * built are kept in step by Advance, PlaceWorkerTile, Remove and Restore: every installed id owns
 * exactly one root object.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brickwork {

// Roof members are aligned with a click, then fixed by holding the mouse for
// 0.9 seconds on a member whose brick and timber supports are already in place.
public sealed class RoofWorkshop {
  /// <summary>
  /// Held by reference from the caller, so bricks laid elsewhere affect RoofPlan.Supported here
  /// without any call into this class.
  /// </summary>
  readonly HashSet<int> bricks;
  readonly Material timber, ready, locked, preview, pad, metal;
  readonly Camera camera;
  readonly WorkshopSound sound;
  readonly Action<string> tell;
  readonly Action<int> committed;
  public readonly HashSet<int> Installed = new HashSet<int>();
  /// <summary>
  /// Maps each installed id to the root object from Create, so Remove and Restore can destroy it.
  /// </summary>
  readonly Dictionary<int, GameObject> built = new Dictionary<int, GameObject>();
  readonly List<LineRenderer> guides = new List<LineRenderer>();
  /// <summary>
  /// Installed tiles take one of these five variants, chosen per id by WorkshopArt.Variant.
  /// </summary>
  readonly Material[] clay = new Material[5];
  /// <summary>
  /// Caches one mesh per part id, so the preview and the final tile for the same id share a mesh.
  /// </summary>
  readonly Dictionary<int, Mesh> tileMeshes = new Dictionary<int, Mesh>();
  GameObject pending;
  /// <summary>
  /// selected is recomputed on every Tick; active is the member currently being fixed, or -1 when
  /// none is.
  /// </summary>
  int selected = -1, active = -1;
  /// <summary>
  /// progress runs from 0 to 1 over 0.9 seconds of holding; hammer counts down seconds to the next
  /// tap sound.
  /// </summary>
  float progress, hammer;
  public bool Working => active >= 0;
  public string StageProgress { get {
    // Counts installed parts by kind and reports the first kind still below its target. With 17
    // kind-0 parts and 5 kind-1 parts installed, the kind-1 line is shown.
    int[] n = new int[7];
    foreach (int id in Installed) n[RoofPlan.Parts[id].kind]++;
    return n[0] < 17 ? $"骨架 {n[0]}/17"
      : n[1] < 16 ? $"挂瓦条 {n[1]}/16"
      : n[2] < 224 ? $"铺瓦 {n[2]}/224 · 从屋檐向上"
      : n[3] < 14 ? $"屋脊瓦 {n[3]}/14"
      : n[4] < 4 ? $"博风板 {n[4]}/4"
      : n[5] < 32 ? $"山墙边瓦 {n[5]}/32"
      : $"脊瓦封头 {n[6]}/2";
  } }
  public string Status => active < 0 ? (selected < 0 ? "骨架 → 铺瓦 → 博风板 → 边瓦 → 封头" : RoofPlan.Parts[selected].name) :
      $"固定 {RoofPlan.Parts[active].name} · {progress:P0}";
  public string Hint => active < 0 ? "单击亮色引导对位，再按住固定。灰线表示支承尚未完成。" :
      "对位完成：在构件上按住左键固定；Esc 取消";

  /// <summary>
  /// Guides are appended in part order, and Refresh reads guides[p.id], so part ids must equal
  /// their list index.
  /// </summary>
  public RoofWorkshop(HashSet<int> bricks, Camera camera, WorkshopSound sound, Action<string> tell, Action<int> committed) {
    this.bricks = bricks; this.camera = camera; this.sound = sound; this.tell = tell; this.committed = committed;
    timber = WorkshopArt.Wood(); for (int i = 0; i < clay.Length; i++) clay[i] = WorkshopArt.RoofClay(i);
    pad = WorkshopArt.Lit("Bearing pad", new Color(.62f, .61f, .56f), .85f);
    metal = WorkshopArt.Lit("Fixing straps", new Color(.22f, .24f, .25f), .85f);
    ready = Guide(new Color(.42f, .88f, .68f)); locked = Guide(new Color(.48f, .55f, .59f));
    preview = Guide(new Color(1, .76f, .33f));
    foreach (var p in RoofPlan.Parts) {
      var line = new GameObject(p.name + " guide").AddComponent<LineRenderer>();
      if (p.kind >= 2) {
        // Tile kinds get a closed outline. The member's local right axis is scaled to 0.43 of the
        // width on each side, so the outline spans 86% of the tile, and the fifth point returns to
        // the first corner.
        var normal = Quaternion.LookRotation((p.b - p.a).normalized) * Vector3.right * p.width * .43f;
        line.positionCount = 5; line.SetPositions(new[] { p.a - normal, p.a + normal, p.b + normal, p.b - normal, p.a - normal });
      } else { line.positionCount = 2; line.SetPositions(new[] { p.a, p.b }); }
      line.startWidth = line.endWidth = p.kind >= 2 ? .006f : .012f;
      line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
      guides.Add(line);
    }
    // enabled is false here, so every guide starts hidden.
    Refresh(false, true);
  }
  static Material Guide(Color color) { var m = new Material(Resources.Load<Shader>("Guide")); m.SetColor("_BaseColor", color); return m; }

  /// <summary>
  /// With collider true this builds the final piece, tagged with RoofMarker for picking. With
  /// collider false it builds a preview whose colliders are destroyed, so it cannot block the pick
  /// raycast.
  /// </summary>
  GameObject Create(int id, Material material, bool collider) {
    var p = RoofPlan.Parts[id];
    var root = new GameObject(p.name); root.transform.position = (p.a + p.b) / 2;
    if (p.kind == 4) {
      var verge = WorkshopArt.Box(p.name, (p.a + p.b) / 2, new Vector3(p.width, p.thickness,
        Vector3.Distance(p.a, p.b)), material, root.transform);
      verge.transform.rotation = Quaternion.LookRotation((p.b - p.a).normalized, Vector3.forward);
      if (collider) verge.AddComponent<RoofMarker>().Id = id;
      else UnityEngine.Object.Destroy(verge.GetComponent<Collider>());
    } else if (p.kind >= 2) {
      var tile = new GameObject(p.name); tile.transform.SetParent(root.transform, false);
      tile.transform.rotation = Quaternion.LookRotation((p.b - p.a).normalized, Vector3.up);
      if (!tileMeshes.TryGetValue(id, out var mesh)) {
        mesh = p.kind == 6
          ? RoofTileMesh.EndCap(p.width, .024f)
          : RoofTileMesh.Create(p.width, Vector3.Distance(p.a, p.b), p.kind == 3);
        tileMeshes[id] = mesh;
      }
      tile.AddComponent<MeshFilter>().sharedMesh = mesh;
      var tileRenderer = tile.AddComponent<MeshRenderer>();
      // Final tiles ignore the material argument and use a clay variant, so the timber passed in
      // by Advance only colours kinds 0, 1 and 4.
      tileRenderer.sharedMaterial = collider ? clay[WorkshopArt.Variant(id, clay.Length)] : material;
      if (p.kind == 5) {
        // The edge tile has a downstand on its outward side, placed relative
        // to the tile's own pitch so both slopes use the same construction.
        var outward = Vector3.Dot(tile.transform.right, Vector3.forward * p.endSign) > 0 ? 1 : -1;
        var lip = WorkshopArt.Box("Edge tile downstand", Vector3.zero,
          new Vector3(.018f, .1f, Vector3.Distance(p.a, p.b)), tileRenderer.sharedMaterial, tile.transform);
        // Offsets the lip by half the width minus half its own 0.018 thickness, so its outer face
        // sits flush with the tile edge.
        lip.transform.localPosition = new Vector3(outward * (p.width / 2 - .009f), -.045f, 0);
        lip.transform.localRotation = Quaternion.identity;
        if (collider) lip.AddComponent<RoofMarker>().Id = id;
        else UnityEngine.Object.Destroy(lip.GetComponent<Collider>());
      }
      if (collider) {
        tile.AddComponent<MeshCollider>().sharedMesh = mesh;
        tile.AddComponent<RoofMarker>().Id = id;
      }
    } else {
      var beam = WorkshopArt.Box(p.name, (p.a + p.b) / 2,
        new Vector3(p.edgeRafter ? p.width : p.thickness, p.edgeRafter ? p.depth : p.thickness,
                    Vector3.Distance(p.a, p.b)), material, root.transform);
      beam.transform.rotation = RoofPlan.TimberRotation(p);
      if (collider) beam.AddComponent<RoofMarker>().Id = id;
      else UnityEngine.Object.Destroy(beam.GetComponent<Collider>());
    }
    // Only ids 0 to 4 get pads and straps, and only on final pieces. They sit at z = ±1.4375 using
    // the member's a.x and a.y. Their colliders are removed so only the member itself counts as a
    // pick hit.
    if (id < 5 && collider) {
      // Bearing pads and fixing straps mark both ends of the member on the gables.
      foreach (float z in new[] { -1.4375f, 1.4375f }) {
        var center = new Vector3(p.a.x, p.a.y, z);
        UnityEngine.Object.Destroy(WorkshopArt.Box("Levelled bearing", center - Vector3.up * .075f, new Vector3(.14f, .03f, .16f), pad, root.transform).GetComponent<Collider>());
        UnityEngine.Object.Destroy(WorkshopArt.Box("Fixing strap", center + Vector3.up * .065f, new Vector3(.14f, .008f, .025f), metal, root.transform).GetComponent<Collider>());
        foreach (int side in new[] { -1, 1 }) UnityEngine.Object.Destroy(WorkshopArt.Box("Strap leg", center + new Vector3(side * .066f, -.01f, 0), new Vector3(.008f, .15f, .025f), metal, root.transform).GetComponent<Collider>());
      }
    }
    return root;
  }

  public void Refresh(bool enabled, bool visible) {
    foreach (var p in RoofPlan.Parts) {
      var line = guides[p.id];
      // Timber kinds (below 2) show a guide even when unsupported. Tile kinds appear only once
      // their supports are met.
      line.gameObject.SetActive(RoofPlan.Enabled(p.id) && enabled && visible && !Installed.Contains(p.id) && p.id != active && (p.kind < 2 || RoofPlan.Supported(p.id, bricks, Installed)));
      line.sharedMaterial = RoofPlan.Supported(p.id, bricks, Installed) ? ready : locked;
    }
  }
  /// <summary>
  /// Lifts the label point 0.16 above the midpoint and pushes it 0.05 outward toward the gable
  /// given by the sign of the mean z.
  /// </summary>
  Vector3 CapAnchor(RoofPlan.Part part) =>
    (part.a + part.b) / 2 + Vector3.up * .16f + Vector3.forward * Mathf.Sign((part.a.z + part.b.z) / 2f) * .05f;
  Rect CapButton(int id) {
    var point = camera.WorldToScreenPoint(CapAnchor(RoofPlan.Parts[id]));
    // Returns a 120 by 34 rectangle centred on the anchor. The y value is flipped because
    // WorldToScreenPoint counts from the bottom of the screen, while GUI rectangles count from the
    // top.
    return new Rect(point.x - 60, Screen.height - point.y - 17, 120, 34);
  }
  /// <summary>
  /// Uses GUI.Box, so it must run during OnGUI. Caps that Distance rejects (wrong side, behind the
  /// camera or occluded) get no label.
  /// </summary>
  public void DrawEndCapHints() {
    foreach (var p in RoofPlan.Parts) {
      if (p.kind == 6 && !Installed.Contains(p.id) && RoofPlan.Supported(p.id, bricks, Installed)) {
        var point = camera.WorldToScreenPoint(CapAnchor(p));
        if (Distance(p.id, point) == float.MaxValue) continue;
        GUI.Box(CapButton(p.id), active == p.id ? "按住固定 · " + progress.ToString("P0") : "脊瓦端头 · 点击对位");
      }
    }
  }
  /// <summary>
  /// Self-check on the last part, which the code treats as an end cap. It tests three cases: the
  /// label is hit, an object in between hides it, and the far side is rejected. The finally block
  /// destroys the blocker and restores the camera.
  /// </summary>
  public void TestEndCapPicking() {
    int id = RoofPlan.Parts.Count - 1; var part = RoofPlan.Parts[id]; var anchor = CapAnchor(part);
    var pos = camera.transform.position; var rot = camera.transform.rotation; GameObject blocker = null;
    try {
      // SyncTransforms makes the raycasts in Distance see the moved transforms in the same frame.
      camera.transform.position = anchor + new Vector3(1f, 1.5f, Mathf.Sign(anchor.z) * 3f); camera.transform.LookAt(anchor); Physics.SyncTransforms();
      var mouse = (Vector2)camera.WorldToScreenPoint(anchor);
      // A mouse 50 px right of the anchor is still inside the label, whose half-width is 60, so
      // both probes must return 0.
      if (Distance(id, mouse) != 0f || Distance(id, mouse + Vector2.right * 50f) != 0f)
        throw new Exception("Ridge cap label must be an accessible pick target");
      var toCap = anchor - camera.transform.position; blocker = GameObject.CreatePrimitive(PrimitiveType.Cube);
      blocker.transform.position = camera.transform.position + toCap * .5f; Physics.SyncTransforms();
      if (Distance(id, mouse) != float.MaxValue) throw new Exception("Ridge cap picking bypassed occlusion");
      blocker.SetActive(false);
      // Moves to the opposite gable side, where the dot test in Distance must reject the cap.
      camera.transform.position = anchor - Vector3.forward * Mathf.Sign(anchor.z) * 3f + Vector3.up;
      camera.transform.LookAt(anchor);
      if (Distance(id, camera.WorldToScreenPoint(anchor)) != float.MaxValue)
        throw new Exception("Far ridge end must not be picked through the roof");
      Debug.Log("RIDGE_CAP_PICK_OK: enlarged label, visibility and opposite-end rejection");
    } finally {
      if (blocker) { blocker.SetActive(false); UnityEngine.Object.Destroy(blocker); }
      camera.transform.SetPositionAndRotation(pos, rot);
    }
  }
  float Distance(int id) => Distance(id, Input.mousePosition);
  /// <summary>
  /// Returns the pixel distance from the mouse to the member's projected segment, 0 when the mouse
  /// is on a cap label, and float.MaxValue when the member cannot be picked.
  /// </summary>
  float Distance(int id, Vector2 mouse) {
    var p = RoofPlan.Parts[id];
    bool capLabel = p.kind == 6;
    var start = capLabel ? CapAnchor(p) : p.a;
    var end = capLabel ? start : p.b;
    // An end cap can only be picked from its own gable side.
    if (capLabel && Vector3.Dot(camera.transform.position - (p.a + p.b) / 2, Vector3.forward * Mathf.Sign(start.z)) <= 0)
      return float.MaxValue;
    var pa = camera.WorldToScreenPoint(start); var pb = camera.WorldToScreenPoint(end);
    // A z value of zero or less means the point is behind the camera.
    if (pa.z <= 0 || pb.z <= 0) return float.MaxValue;
    // t projects the mouse onto the segment and clamps it to the ends. For a cap, start equals
    // end, so the .001 floor avoids dividing by zero and gives t = 0.
    var d = (Vector2)(pb - pa); var t = Mathf.Clamp01(Vector2.Dot(mouse - (Vector2)pa, d) / Mathf.Max(.001f, d.sqrMagnitude));
    // Anything other than this member in front of the nearest point hides it.
    var pickPoint = Vector3.Lerp(start, end, t);
    var fromCamera = pickPoint - camera.transform.position;
    // The ray stops 0.08 short of the pick point, so surfaces at the point itself are not hits. A
    // nearer hit counts as a blocker unless it carries this member's RoofMarker.
    if (Physics.Raycast(camera.transform.position, fromCamera.normalized, out var blocker, fromCamera.magnitude - .08f)) {
      var marker = blocker.collider.GetComponent<RoofMarker>();
      if (!marker || marker.Id != id) return float.MaxValue;
    }
    if (capLabel && CapButton(id).Contains(new Vector2(mouse.x, Screen.height - mouse.y))) return 0;
    return Vector2.Distance(mouse, (Vector2)pa + d * t);
  }

  public void Tick(bool usable, bool visible, bool instant = false) {
    selected = -1;
    if (!usable) { return; }
    // Fixing advances only while the button is held, not on the frame it is pressed, and only
    // while the mouse stays within 32 px of the member, or 64 px for caps.
    if (active >= 0) {
      if (Input.GetMouseButton(0) && !Input.GetMouseButtonDown(0) &&
          Distance(active) < (RoofPlan.Parts[active].kind == 6 ? 64f : 32f)) Advance(Time.deltaTime);
      return;
    }
    float best = 18;
    foreach (var p in RoofPlan.Parts) if (RoofPlan.Enabled(p.id) && !Installed.Contains(p.id) && (p.kind < 2 || RoofPlan.Supported(p.id, bricks, Installed))) {
      // Only parts closer than 18 px can be selected. Caps under 42 px are scaled by 18/42, so at
      // 35 px a cap scores 15 and beats a rafter at 16 px.
      var d = Distance(p.id); if (p.kind == 6 && d < 42f) d *= .42857143f; if (d < best) { best = d; selected = p.id; }
    }
    if (selected >= 0 && Input.GetMouseButtonDown(0)) {
      if (!Begin(selected)) {
        var p = RoofPlan.Parts[selected]; string missing = "";
        // Names the first missing dependency. If none is missing, the failure is blamed on the
        // bricks under the member.
        foreach (var dependency in p.dependencies) if (!Installed.Contains(dependency)) { missing = RoofPlan.Parts[dependency].name; break; }
        tell(missing.Length > 0 ? "先安装：" + missing : "先砌好这根檩条两端下方的山墙砖位。");
      }
      else if (instant) Advance(1f);
      Refresh(true, visible);
    }
  }
  public List<WorkerBrick> WorkerTiles() {
    var result = new List<WorkerBrick>();
    // Offers supported tile kinds, except kind 4, to workers. wall is 2 or 3 by the side of x = 0,
    // and row is the height in hundredths, rounded.
    foreach (var p in RoofPlan.Parts) if (p.kind >= 2 && p.kind != 4 && p.id != active && RoofPlan.Enabled(p.id) && !Installed.Contains(p.id) && RoofPlan.Supported(p.id, bricks, Installed))
      result.Add(new WorkerBrick { id = p.id, wall = p.a.x < 0 ? 2 : 3, row = Mathf.RoundToInt(p.a.y * 100), position = (p.a + p.b) / 2,
        roofStand = RooferStand((p.a + p.b) / 2), floor = p.a.y - .1f });
    return result;
  }
  Vector3 RooferStand(Vector3 target) {
    // Steps 0.35 toward x = 0 from the target, clamps to ±2.1, and stands 0.16 above the roof
    // height at that x.
    var stand = target; stand.x -= target.x < 0 ? -.35f : .35f; stand.x = Mathf.Clamp(stand.x, -2.1f, 2.1f);
    stand.y = WallPlan.RoofHeight(stand.x) + .16f; return stand;
  }
  /// <summary>
  /// Same checks as WorkerTiles plus an id range check. The final piece is built directly, with no
  /// hold and no PlayerTile reward.
  /// </summary>
  public bool PlaceWorkerTile(int id, bool silent) {
    if (id < 0 || id >= RoofPlan.Parts.Count || id == active || Installed.Contains(id) || !RoofPlan.Enabled(id) || !RoofPlan.Supported(id, bricks, Installed)) return false;
    var p = RoofPlan.Parts[id]; if (p.kind < 2 || p.kind == 4) return false;
    Installed.Add(id); var piece = Create(id, timber, true); built.Add(id, piece);
    if (!silent) { piece.AddComponent<TilePlacementMotion>().Begin(piece.transform.position, piece.transform.rotation); sound.TileTap(); }
    committed(id); return true;
  }
  public bool Begin(int id) {
    // Does not check RoofPlan.Enabled or the kind; callers filter those.
    if (Working || Installed.Contains(id) || !RoofPlan.Supported(id, bricks, Installed)) return false;
    active = id; progress = 0; hammer = 0; pending = Create(id, preview, false);
    pending.transform.position += Vector3.up * .06f;
    tell("已对位：" + RoofPlan.Parts[id].name + "，按住左键固定。"); return true;
  }
  public void Advance(float seconds) {
    if (active < 0) return;
    // Support is checked again on every call, so a brick removed during the hold cancels the
    // fixing.
    if (!RoofPlan.Supported(active, bricks, Installed)) { Cancel(); tell("支承已改变，请先补齐支承再安装。"); return; }
    progress = Mathf.Clamp01(progress + seconds / .9f);
    // The preview sinks from 0.06 above its place to rest as progress reaches 1. At 60 fps each
    // frame adds about 0.0185, so fixing takes about 54 frames.
    var p = RoofPlan.Parts[active]; pending.transform.position = (p.a + p.b) / 2 + Vector3.up * (.06f * (1 - progress));
    hammer -= seconds;
    if (hammer <= 0) { if (p.kind >= 2 && p.kind != 4) sound.TileTap(); else sound.WoodTap(); hammer = .25f; }
    if (progress < 1) return;
    // The id is copied before Cancel resets active to -1.
    int id = active; Installed.Add(id); built.Add(id, Create(id, timber, true)); Cancel();
    if (p.kind >= 2 && p.kind != 4 && SiteDay.Active) SiteDay.Active.state.PlayerTile("cottage", id);
    committed(id);
    // The completion message depends on Installed.Count matching RoofPlan.ActiveCount.
    tell(id < 5 ? "檩条已嵌入预留槽。可切回砌墙，继续补砌山墙。" : Installed.Count == RoofPlan.ActiveCount ? "屋面完成！挂瓦条、两坡瓦片和屋脊瓦都已安装。" : "已固定：" + p.name + "。可继续选择亮色构件。");
  }
  /// <summary>
  /// Destroys only the preview; installed pieces are untouched.
  /// </summary>
  public void Cancel() { if (pending) UnityEngine.Object.Destroy(pending); pending = null; active = -1; progress = 0; }
  public bool Remove(int id) {
    if (!RoofPlan.CanRemove(id, Installed)) { tell("还有构件依赖它，请先拆除上方或相连的构件。"); return false; }
    // Also cancels any member being fixed, since its supports may have changed.
    Installed.Remove(id); UnityEngine.Object.Destroy(built[id]); built.Remove(id); Cancel(); return true;
  }
  /// <summary>
  /// Refuses when any installed member lists this brick key in its wallSupports.
  /// </summary>
  public bool AllowsBrickRemoval(int key) { foreach (var member in Installed) foreach (var support in RoofPlan.Parts[member].wallSupports) if (support == key) return false; return true; }
  public void Restore(HashSet<int> valid) {
    // Replaces every installed piece with the given set, with no motion, sound or committed
    // callback.
    Cancel(); foreach (var o in built.Values) UnityEngine.Object.Destroy(o); built.Clear(); Installed.Clear();
    foreach (var id in valid) { Installed.Add(id); built.Add(id, Create(id, timber, true)); }
  }
}
/// <summary>
/// Tags colliders with a part id, so the pick raycast in Distance can tell a member's own surface
/// from a blocker.
/// </summary>
public sealed class RoofMarker : MonoBehaviour { public int Id; }

}
