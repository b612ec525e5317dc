using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Brickwork
{
    public partial class VillaWorkshop : MonoBehaviour
    {
        /// <summary>
        /// The ground-floor slab group, counterpart of upperGutter: the only ownerless stage-0
        /// concrete part. Found once; the panels ask for it every frame.
        /// </summary>
        Part FirstFloorConcrete => firstFloorConcrete ?? (firstFloorConcrete = parts.Find(p => p.stage == 0 && p.craft == Craft.Concrete && p.owner == null));
        Part firstFloorConcrete;
        /// <summary>
        /// A slab whose forms the player builds in the material yard; while that assembly exists
        /// it stands in for the authored forms and props.
        /// </summary>
        bool UsesManualFloor(Part p) => manualFloor != null && (LiveMaterials ? PlayerFloor(p) : p == FirstFloorConcrete);
        /// <summary>
        /// The slab's floor formwork is done in the material yard, tool 6.
        /// </summary>
        void EnterFloorFormwork() => EnterMaterialTool(6);
        int CountBits(int mask)
        {
            int count = 0;
            for (; mask != 0; mask &= mask - 1) count++;
            return count;
        }
        void DrawConstructionUI()
        {
            GUILayout.Space(10);
            DrawTaskBrowser();
        }

        /// <summary>
        /// Writes the snapshot to a ".tmp" file and swaps it in, keeping the previous save as
        /// ".bak". Tests write nothing but report success, so callers carry on.
        /// </summary>
        bool Save()
        {
            if (testing) return true;
            try
            {
                CampaignProgress.Write(SavePath, JsonUtility.ToJson(Snapshot(), true));
                return true;
            }
            catch (Exception e) { notice = "保存失败：" + e.Message; return false; }
        }
        /// <summary>
        /// An older layout is migrated first; a save that still does not fit this site is refused
        /// and the file is left as it is.
        /// </summary>
        void Load()
        {
            try
            {
                SaveData data = UpgradeBeamSave(JsonUtility.FromJson<SaveData>(File.ReadAllText(CampaignProgress.ExistingSave("villa"))));
                UpgradeUpperGutterSave(data);
                if (!Valid(data)) throw new Exception("存档与当前工地不符");
                ApplySnapshot(data);
                notice = string.Format("已读取施工进度：第 {0} 天，已完成 {1} 个构件。", siteDay ? siteDay.state.day : 1, completedCount);
            }
            catch (Exception e) { Debug.LogException(e); notice = "读取失败，原存档保留：" + e.Message; }
        }
        /// <summary>
        /// Omitted parts are left out, since construction settles them; a part in progress keeps
        /// its step, mask and pour day, and a brick still in hand is not saved.
        /// </summary>
        SaveData Snapshot()
        {
            SaveData data = new SaveData { siteDay = siteDay ? siteDay.Snapshot() : null, floorFormworkKey = floorFormworkKey, materials = FormworkPlan.Clone(materials) };
            foreach (Part p in parts)
            {
                if (Omitted(p)) continue;
                if (p.done) data.parts.Add(p.id);
                else if (p.step > 0 || p.mask > 0) data.work.Add(new WorkRecord(p.id, p.step, p.mask) { pouredDay = p.pouredDay });
            }
            return data;
        }
        void ApplySnapshot(SaveData data)
        {
            CancelCraft(); CancelMasonry();
            if (siteDay) siteDay.Restore(data.siteDay);
            floorFormworkKey = data.floorFormworkKey;
            if (data.materials != null) materials = FormworkPlan.Clone(data.materials);
            foreach (Part p in parts)
                if (!Omitted(p)) { p.done = false; p.step = 0; p.mask = 0; p.pouredDay = 0; p.go.transform.position = p.centre; }
            foreach (int id in data.parts) parts[id].done = true;
            foreach (WorkRecord w in data.work)
            {
                Part p = parts[w.id];
                p.step = w.step; p.mask = w.mask; p.pouredDay = w.pouredDay;
                // Pours that skip levelling never rest on step 4, so an older save left there goes
                // on to curing.
                if (SkipLevelling(p) && p.step == 4) { p.step = 5; p.mask = 0; }
            }
            // Finished work goes back into the undo history in build order, groups by their root.
            history.Clear();
            foreach (Part p in parts)
                if (p.done && p.owner == null && !p.small && !Omitted(p)) history.Push(p.id);
            ReconcileSmall();
            RestoreFloorFormwork();
            if (LiveMaterials && materialWorkshop.LiveReady) materialWorkshop.RestoreVillaStock();
            Refresh();
        }
        /// <summary>
        /// Refuses an older layout version, unknown or duplicate part ids, and a part done before
        /// its supports (omitted supports count as settled).
        /// </summary>
        bool Valid(SaveData data)
        {
            if (data == null || data.version != 8 || data.parts == null || data.work == null) return false;
            HashSet<int> done = new HashSet<int>();
            foreach (int id in data.parts)
                if (id < 0 || id >= parts.Count || !done.Add(id)) return false;
            foreach (int id in data.parts)
                foreach (Part s in parts[id].supports)
                    if (!done.Contains(s.id) && !Omitted(s)) return false;
            foreach (WorkRecord w in data.work)
                if (w.id < 0 || w.id >= parts.Count) return false;
            return true;
        }
        /// <summary>
        /// Version 8 casts the ring beams and columns with their slab. A finished slab in a
        /// version-7 save finishes its members with it, and the members' own work records are
        /// dropped, since progress is kept on the slab. The result is a new copy.
        /// </summary>
        SaveData UpgradeBeamSave(SaveData data)
        {
            if (data == null || data.version != 7) return data;
            SaveData next = JsonUtility.FromJson<SaveData>(JsonUtility.ToJson(data));
            next.version = 8;
            foreach (Part slab in parts.FindAll(IsFloorSlab))
            {
                next.work.RemoveAll(w => w.id != slab.id && slab.members.Exists(m => m.id == w.id));
                if (next.parts.Contains(slab.id))
                    foreach (Part m in slab.members) if (!next.parts.Contains(m.id)) next.parts.Add(m.id);
            }
            return next;
        }

        /// <summary>
        /// Scenery and work art only: the box has no collider, so it never takes a pick or a hit.
        /// </summary>
        GameObject ArtBox(string name, Vector3 position, Vector3 size, Material material, Transform parent)
        {
            GameObject o = WorkshopArt.Box(name, position, size, material, parent);
            Destroy(o.GetComponent<Collider>());
            return o;
        }
        /// <summary>
        /// A square bar of the given width from a to b.
        /// </summary>
        GameObject ArtBeam(string name, Vector3 a, Vector3 b, float width, Material material, Transform parent)
        {
            GameObject o = ArtBox(name, (a + b) / 2, new Vector3(width, width, Vector3.Distance(a, b)), material, parent);
            o.transform.rotation = Quaternion.LookRotation(b - a);
            return o;
        }
        /// <summary>
        /// Gives an upward-facing surface a thickness: the vertices are repeated thickness lower
        /// for a reversed bottom, and every open edge gets a side wall sharing those vertices, so
        /// the vertex count just doubles. Edges are matched by position, so seams between
        /// separately built polygons stay closed. With openEaves no wall is built along the outer
        /// roof lines, |x| = 3.5 or |z| = 2.5, where the gutter's own face stands.
        /// </summary>
        void SolidifyMesh(Mesh mesh, float thickness, bool openEaves)
        {
            Vector3[] top = mesh.vertices; Vector2[] uv = mesh.uv; int[] faces = mesh.triangles; int n = top.Length;
            List<Vector3> vertices = new List<Vector3>(top);
            foreach (Vector3 v in top) vertices.Add(v + Vector3.down * thickness);
            List<Vector2> uvs = new List<Vector2>(uv); uvs.AddRange(uv);
            List<int> triangles = new List<int>(faces);
            for (int i = 0; i < faces.Length; i += 3) triangles.AddRange(new[] { faces[i] + n, faces[i + 2] + n, faces[i + 1] + n });
            Vector3Int Key(Vector3 v) => new Vector3Int(Mathf.RoundToInt(v.x * 100000f), Mathf.RoundToInt(v.y * 100000f), Mathf.RoundToInt(v.z * 100000f));
            HashSet<(Vector3Int, Vector3Int)> edges = new HashSet<(Vector3Int, Vector3Int)>();
            for (int i = 0; i < faces.Length; i++) edges.Add((Key(top[faces[i]]), Key(top[faces[i - i % 3 + (i + 1) % 3]])));
            for (int i = 0; i < faces.Length; i++)
            {
                int a = faces[i], b = faces[i - i % 3 + (i + 1) % 3];
                // An edge that no neighbour runs back along is open.
                if (edges.Contains((Key(top[b]), Key(top[a])))) continue;
                if (openEaves && EaveEdge(top[a], top[b])) continue;
                triangles.AddRange(new[] { a, b + n, b, a, a + n, b + n });
            }
            mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0);
        }
        /// <summary>
        /// The pour region of a point, numbered as HandlePoints numbers the nine pour buttons: a
        /// 3 × 3 grid over the work bounds, column by x and row by z, or for the gutter alone the
        /// nearest of the nine points around the ring.
        /// </summary>
        int PourRegion(Part p, Vector3 point)
        {
            Bounds b = p.workBounds;
            if (IsGutterOnly(p))
            {
                int nearest = 0; float best = float.MaxValue;
                for (int i = 0; i < 9; i++)
                {
                    Vector3 d = GutterPourPoint(p, i) - point; d.y = 0;
                    if (d.sqrMagnitude < best) { best = d.sqrMagnitude; nearest = i; }
                }
                return nearest;
            }
            int column = Mathf.Clamp(Mathf.FloorToInt((point.x - b.min.x) / b.size.x * 3), 0, 2);
            int row = Mathf.Clamp(Mathf.FloorToInt((point.z - b.min.z) / b.size.z * 3), 0, 2);
            return column + row * 3;
        }

        /// <summary>
        /// Builds, once, the temporary works of a cast part under its work root: four props under
        /// the handle points (ground scaffolds for the gutter), the forms, the bars of four
        /// quadrants, a concrete fill per member and, on a floor slab, the sixteen 500 mm starter
        /// bars of the columns above. The merged upper pour takes the gutter's art in too. Forms
        /// and bars are numbered by quadrant as the four handle points are, the six roof forms by
        /// their own index. Other crafts get an empty entry.
        /// </summary>
        void EnsureCraftArt(Part p)
        {
            if (craftArt.ContainsKey(p)) return;
            CraftArt art = craftArt[p] = new CraftArt();
            if (p.craft != Craft.Concrete) return;
            p.workRoot = new GameObject(p.go.name + " · 施工");
            p.workRoot.transform.SetParent(transform, false);
            Transform root = p.workRoot.transform;
            Bounds b = p.workBounds, deck = new Bounds(p.centre, p.size);
            bool roof = IsRoofForm(p);
            if (p == gutterArtSource)
                for (int side = 0; side < 4; side++)
                {
                    art.props.Add(GutterScaffold(root, side));
                    // Same side numbering as GutterScaffold: 0 is -z, 1 is +z, 2 is -x, 3 is +x.
                    bool alongX = side < 2;
                    int sign = side == 0 || side == 2 ? -1 : 1;
                    float outer = alongX ? 3.19f : 4.19f, half = alongX ? 4.19f : 3.19f;
                    Func<float, float, float, Vector3> at = (along, y, across) => alongX ? new Vector3(along, y, sign * across) : new Vector3(sign * across, y, along);
                    Func<float, float, float, Vector3> size = (along, y, across) => alongX ? new Vector3(along, y, across) : new Vector3(across, y, along);
                    art.forms.Add(ArtBox("天沟底模", at(0, 6.26f, outer - .465f), size(half * 2, .02f, .93f), formWood, root));
                    art.forms.Add(ArtBox("天沟外侧模", at(0, 6.5f, outer + .01f), size(half * 2 + .04f, .48f, .02f), formWood, root));
                    foreach (float across in new[] { outer - .63f, outer - .33f })
                        foreach (int end in new[] { -1, 1 })
                            art.bars.Add(ArtBeam("天沟纵向钢筋", at(0, 6.32f, across), at(end * (half - .1f), 6.32f, across), .012f, steel, root));
                }
            else
            {
                for (int i = 0; i < 4; i++)
                {
                    float x = Mathf.Lerp(b.min.x, b.max.x, i % 2 == 0 ? .18f : .82f), z = Mathf.Lerp(b.min.z, b.max.z, i / 2 == 0 ? .18f : .82f);
                    // Props stand on the backfill or on the slab below, up to the soffit.
                    float bottom = p.stage == 0 ? FoundationGrade : p.stage * 3 + .33f, top = roof ? RoofY(x, z) - FloorSlabThickness : deck.min.y;
                    GameObject prop = new GameObject("临时支撑 " + (i + 1));
                    prop.transform.SetParent(root, false);
                    prop.transform.position = new Vector3(x, top, z);
                    ArtBeam("支撑立杆", new Vector3(x, bottom, z), new Vector3(x, top - .08f, z), .06f, steel, prop.transform);
                    ArtBox("支撑顶托木枋", new Vector3(x, top - .04f, z), new Vector3(.9f, .08f, .1f), formWood, prop.transform);
                    art.props.Add(prop);
                }
                if (roof) BuildRoofForms(p, art);
                else
                    for (int i = 0; i < 4; i++)
                    {
                        // Bottom boards fill the room between the 240 walls; side boards close the
                        // slab edge outside the ring beam.
                        float sx = i % 2 == 0 ? -1 : 1, sz = i / 2 == 0 ? -1 : 1;
                        art.forms.Add(ArtBox("分区底模板", new Vector3(sx * 1.63f, deck.min.y - .01f, sz * 1.13f), new Vector3(3.26f, .02f, 2.26f), formWood, root));
                        art.forms.Add(ArtBox("楼板四周侧模", new Vector3(sx * 1.76f, deck.max.y - .16f, sz * 2.51f), new Vector3(3.52f, .32f, .02f), formWood, root));
                        art.forms.Add(ArtBox("楼板四周侧模", new Vector3(sx * 3.51f, deck.max.y - .16f, sz * 1.26f), new Vector3(.02f, .32f, 2.52f), formWood, root));
                    }
                Bounds area = roof ? b : deck;
                // Slab bars run straight at mid-depth; roof bars follow the slopes in pieces of at
                // most 0.5.
                void Bar(float xa, float za, float xb, float zb)
                {
                    int pieces = roof ? Mathf.CeilToInt(Mathf.Max(Mathf.Abs(xb - xa), Mathf.Abs(zb - za)) / .5f) : 1;
                    for (int k = 0; k < pieces; k++)
                    {
                        Vector3 a = new Vector3(Mathf.Lerp(xa, xb, k / (float)pieces), 0, Mathf.Lerp(za, zb, k / (float)pieces));
                        Vector3 c = new Vector3(Mathf.Lerp(xa, xb, (k + 1) / (float)pieces), 0, Mathf.Lerp(za, zb, (k + 1) / (float)pieces));
                        a.y = roof ? RoofY(a.x, a.z) - FloorSlabThickness / 2 : deck.center.y;
                        c.y = roof ? RoofY(c.x, c.z) - FloorSlabThickness / 2 : deck.center.y;
                        art.bars.Add(ArtBeam("主筋", a, c, .012f, steel, root));
                    }
                }
                for (int i = 0; i < 4; i++)
                {
                    float x0 = i % 2 == 0 ? area.min.x + .1f : area.center.x + .05f, x1 = i % 2 == 0 ? area.center.x - .05f : area.max.x - .1f;
                    float z0 = i / 2 == 0 ? area.min.z + .1f : area.center.z + .05f, z1 = i / 2 == 0 ? area.center.z - .05f : area.max.z - .1f;
                    for (int line = 1; line <= 3; line++)
                    {
                        Bar(x0, Mathf.Lerp(z0, z1, line / 4f), x1, Mathf.Lerp(z0, z1, line / 4f));
                        Bar(Mathf.Lerp(x0, x1, line / 4f), z0, Mathf.Lerp(x0, x1, line / 4f), z1);
                    }
                }
            }
            foreach (Part m in p.members ?? new List<Part> { p })
            {
                // The merged upper pour gets the gutter's fills from its own art.
                if (p == upperGutter && gutterMembers.Contains(m)) continue;
                GameObject fill = Instantiate(m.go, root);
                fill.name = "浇筑混凝土";
                fill.SetActive(true);
                Destroy(fill.GetComponent<Collider>());
                Renderer surface = fill.GetComponent<Renderer>();
                surface.sharedMaterial = m.material; surface.enabled = true;
                art.fills.Add(fill);
                art.fillRegions.Add(PourRegion(p, surface.bounds.center));
            }
            if (IsFloorSlab(p))
                foreach (int x in new[] { -1, 1 })
                    foreach (int z in new[] { -1, 1 })
                        foreach (int ox in new[] { -1, 1 })
                            foreach (int oz in new[] { -1, 1 })
                            {
                                Vector3 foot = new Vector3(x * 3.38f + ox * .08f, deck.max.y, z * 2.38f + oz * .08f);
                                art.starters.Add(ArtBeam("构造柱预留筋 · 500mm", foot, foot + Vector3.up * .5f, .01f, steel, root));
                            }
            if (p == upperGutter) AttachGutterArt(p, art);
            int Quadrant(GameObject go)
            {
                Vector3 centre = go.GetComponent<Renderer>().bounds.center;
                return (centre.x < b.center.x ? 0 : 1) + (centre.z < b.center.z ? 0 : 2);
            }
            foreach (GameObject form in art.forms) art.formRegions.Add(roof ? art.formRegions.Count : Quadrant(form));
            foreach (GameObject bar in art.bars) art.barRegions.Add(Quadrant(bar));
        }
        /// <summary>
        /// Shows a part as its state and the view ask. Inspection views strip layers: 1 keeps the
        /// structure without decoration, 2 the cladding's fixings without the stone, 3 the steel
        /// without its concrete; preview shows everything. A ready brick is drawn as its outline
        /// frame alone. A stone panel's top locks show as they are clicked. A cast part's works
        /// follow its steps: props as placed and until stripped, forms from their click until
        /// stripping ends, though while steel is tied only a tied region's forms show (none on a
        /// player-built floor), bars as tied until the pour covers them
        /// (always in the steel view), fills as poured, and starter bars on a finished slab until
        /// the pour above takes them in.
        /// </summary>
        void RefreshCraftVisuals(Part p)
        {
            if (p.brick) RefreshBrickOutline(p);
            Part root = p.owner ?? p;
            bool layer = preview || (viewLayer == 1 ? !Decoration(p) : viewLayer == 2 ? p.craft != Craft.Stone : viewLayer != 3 || root.craft != Craft.Concrete);
            p.renderer.enabled = layer && !(p.marker && p.marker.activeSelf);
            if (p.craft == Craft.Coat) RefreshPaint(p);
            if (p.craft == Craft.Stone)
                foreach (Part clip in p.supports)
                    if (clip.craft == Craft.Clip)
                        for (int i = 0; i < clip.workVisuals.Count; i++)
                            clip.workVisuals[i].SetActive(preview || (viewLayer == 0 || viewLayer == 2) && (p.done || p.step == 3 && (p.mask & 1 << i) != 0));
            if (root != p || p.craft != Craft.Concrete) return;
            EnsureCraftArt(p);
            CraftArt art = craftArt[p];
            bool finished = IsFinished(p), work = !finished && !preview && viewLayer == 0, manual = UsesManualFloor(p);
            for (int i = 0; i < art.props.Count; i++)
                art.props[i].SetActive(work && !manual && (p.step == 0 ? (p.mask & 1 << i) != 0 : p.step < 6 || (p.mask & 1 << i) == 0));
            for (int i = 0; i < art.forms.Count; i++)
                art.forms[i].SetActive(work && !manual && (p.step == 1 || p.step == 2 ? (p.mask & 1 << art.formRegions[i]) != 0 : p.step > 2));
            for (int i = 0; i < art.bars.Count; i++)
            {
                bool tied = p.step > 2 || p.step == 2 && (p.mask & 1 << art.barRegions[i]) != 0;
                art.bars[i].SetActive(!preview && (viewLayer == 3 ? finished || tied : work && tied && p.step < 4));
            }
            HighlightRebar(p, art);
            for (int i = 0; i < art.fills.Count; i++)
                art.fills[i].SetActive(!finished && !preview && viewLayer != 3 && (p.step > 3 || p.step == 3 && (p.mask & 1 << art.fillRegions[i]) != 0));
            Part above = art.starters.Count > 0 ? parts.Find(q => q.owner == null && q.craft == Craft.Concrete && q.stage == p.stage + 1) : null;
            foreach (GameObject bar in art.starters) bar.SetActive(finished && !preview && viewLayer != 1 && (above == null || !IsFinished(above)));
        }
        /// <summary>
        /// A wall panel stays hidden while its coat is brushed on, and shows whole once finished.
        /// </summary>
        void RefreshPaint(Part p)
        {
            if (p.mask > 0 && !p.done && !preview) p.renderer.enabled = false;
        }
        /// <summary>
        /// Each piece of the roof bed shows once the pour region over it is spread, and stays with
        /// the finished bed; a retired bed stays hidden.
        /// </summary>
        void RefreshRoofBed()
        {
            if (roofBed == null) return;
            foreach (Part bed in roofBed.members)
                bed.renderer.enabled = !Omitted(bed) && (preview || roofBed.done || (roofBed.mask & 1 << PourRegion(roofBed, bed.workBounds.center)) != 0);
        }
    }
}
