using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;

namespace Brickwork {
public partial class VillaWorkshop : MonoBehaviour {
    // Top of the second-storey slab, where its columns end.
    const float UpperSlabTop = 6.33f;

    static void Require(bool condition, string message) { if (!condition) throw new Exception(message); }

    /// <summary>
    /// Renders the villa camera at once into a PNG beside the other test outputs, so several
    /// captures taken in one frame each keep the view they were taken with.
    /// </summary>
    void CaptureConstruction(string png) {
        CameraPosition();
        RenderTexture texture = new RenderTexture(Screen.width, Screen.height, 24), old = RenderTexture.active;
        view.targetTexture = texture; view.Render(); RenderTexture.active = texture;
        Texture2D image = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
        image.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0); image.Apply();
        File.WriteAllBytes(Path.Combine(Application.dataPath, "../" + png), image.EncodeToPNG());
        view.targetTexture = null; RenderTexture.active = old; texture.Release(); Destroy(texture); Destroy(image);
    }

    /// <summary>
    /// Takes the site back to an empty start, as an empty save loads: nothing built, no craft or
    /// brick in hand, no manual floor; then the normal view and the home camera.
    /// </summary>
    void ResetConstructionTest() {
        preview = false; viewLayer = 0;
        ApplySnapshot(new SaveData());
        focus = new Vector3(0, 3.3f, 0); yaw = 25; pitch = 24; distance = 19; CameraPosition();
    }

    /// <summary>
    /// Checks the prebuilt foundation and the backfill: eight stepped courses and sixteen column
    /// starters, six interior and sixteen exterior zones numbered 1 to 22, the backfill waiting for
    /// the ground walls and holding up the slab, filling, held compaction with release, partial
    /// save, undo and removal. The construction state is reset afterwards.
    /// </summary>
    void ValidateFoundation() {
        int courses = 0;
        foreach (Transform t in transform) if (t.name.StartsWith("预建砖基础")) courses++;
        Require(courses == 8 && foundationRods.Count == 16, "Prebuilt stepped foundation or column starters missing");
        int inside = soilZones.FindAll(z => Mathf.Abs(z.transform.position.x) < 3.26f && Mathf.Abs(z.transform.position.z) < 2.26f).Count;
        var labels = new HashSet<string>();
        for (int i = 0; i < soilZones.Count; i++) labels.Add(SoilZoneLabel(i));
        Require(soilZones.Count == 22 && inside == 6 && labels.Count == 22 && labels.Contains("1") && labels.Contains("22"),
            "Backfill needs six interior and sixteen exterior zones numbered 1 to 22");
        Part slab = parts.Find(IsFloorSlab);
        Require(!Available(backfill, 0) && slab.supports.Contains(backfill), "Backfill must follow the ground walls and hold up the slab");
        BuildPrerequisites(backfill);
        Require(SelectCraft(backfill) && !Available(slab, 0), "Backfill not ready after the ground walls");
        ApplyCraftPoint(0);
        ApplySnapshot(Snapshot());
        Require(backfill.step == 0 && backfill.mask == 1, "Partial backfill lost on load");
        SelectCraft(backfill); ExerciseStep();
        Require(backfill.step == 1 && backfill.mask == 0, "Filled zones did not move on to compaction");
        CompactSoil(0, true, SoilCompactSeconds / 2); CompactSoil(0, false, 0); CompactSoil(0, true, SoilCompactSeconds / 2);
        Require(backfill.mask == 0, "Released compaction kept its progress");
        CompactSoil(0, true, SoilCompactSeconds / 2); CompactSoil(1, true, SoilCompactSeconds);
        Require(backfill.mask == 1, "Compaction needs a full hold on one zone, then a release");
        UndoCraft();
        Require(backfill.step == 1 && backfill.mask == 0, "Compaction undo");
        for (int i = 0; i < soilZones.Count; i++) { CompactSoil(i, false, 0); CompactSoil(i, true, SoilCompactSeconds); }
        Require(backfill.done && Available(slab, 0), "Compacted backfill did not free the slab");
        focus = new Vector3(0, -0.2f, -1); yaw = 20; pitch = 45; distance = 12;
        CaptureConstruction("villa-foundation.png");
        Require(RemovePart(backfill.id) && !backfill.done && !Available(slab, 0), "Backfill removal");
        ResetConstructionTest();
    }

    /// <summary>
    /// Marks done, as a finished site holds them, every part the target rests on, directly or
    /// through others, leaving the target itself as it is. A group is built whole. The except part
    /// is left unbuilt and not followed further down. The floor formwork follows at once, as
    /// Refresh does outside bulk testing: finished ground walls get their ring forms.
    /// </summary>
    void BuildPrerequisites(Part target, Part except = null) {
        if (target.owner != null) target = target.owner;
        if (except != null && except.owner != null) except = except.owner;
        var open = new Stack<Part>(target.supports);
        var seen = new HashSet<Part> { target };
        while (open.Count > 0) {
            Part p = open.Pop();
            if (p.owner != null) p = p.owner;
            if (p == except || !seen.Add(p)) continue;
            foreach (Part q in p.members ?? new List<Part> { p }) {
                q.done = true;
                foreach (Part s in q.supports) open.Push(s);
            }
            if (!p.brick) { p.step = LastStep(p); p.mask = 0; }
        }
        ReconcileSmall(); Refresh(); RefreshFloorFormwork();
    }

    /// <summary>
    /// Finishes the current step of the active craft by pressing its numbered points in order, as
    /// the panel buttons do; a curing step is checked off through AdvanceCuring instead.
    /// </summary>
    void ExerciseStep() {
        Part p = activeCraft;
        if (p == null) return;
        int step = p.step;
        if (IsCure(p)) for (int i = 0; i < 2 && activeCraft == p && IsCure(p); i++) AdvanceCuring();
        else for (int i = 0; i < PointCount(p) && activeCraft == p && p.step == step; i++) ApplyCraftPoint(i);
    }

    /// <summary>
    /// Selects the craft and steps it through to completion.
    /// </summary>
    void ExerciseCraft(Part p) {
        if (p.owner != null) p = p.owner;
        Require(SelectCraft(p), "Craft could not start: " + p.go.name);
        for (int guard = 0; guard <= LastStep(p) && !IsFinished(p); guard++) ExerciseStep();
        Require(IsFinished(p), "Craft did not finish: " + p.go.name);
    }

    // Predicates of the self-test. In the finished preview every part counts as finished; omitted
    // layers never do, though they are kept done so nothing waits on them.
    bool Finished(Part p) => preview || !Omitted(p) && IsFinished(p);
    bool NormalMasonry(Part p) => !Omitted(p) && p.brick && !p.small;
    bool FacadeCladding(Part p) => p.craft == Craft.Stone;
    // Upper-storey plaster panels.
    bool PlasterPanel(Part p) => p.craft == Craft.Coat;
    // Bedding and waterproof layers, which no longer gate the tiles.
    bool BedOrWaterproof(Part p) => p.craft == Craft.Bed || p.craft == Craft.Waterproof;
    bool NoBedOrWaterproofSupport(Part p) => !p.supports.Exists(BedOrWaterproof);
    // Facade work still to do, and facade work that can be done now.
    bool FacadeWorkLeft(Part p) => AutoFinishTarget(p, false) && !IsFinished(p);
    bool FacadeWorkReady(Part p) => AutoFinishTarget(p, false) && Available(p, 0);
    /// <summary>
    /// An edge along an eave: both ends on the same outer roof line, |x| = 3.5 or |z| = 2.5.
    /// </summary>
    bool EaveEdge(Vector3 a, Vector3 b) =>
        Mathf.Abs(a.x) > 3.499f && Mathf.Abs(b.x - a.x) < .001f || Mathf.Abs(a.z) > 2.499f && Mathf.Abs(b.z - a.z) < .001f;
}
}
