/*
 * Builds the six formwork boards under the pitched concrete roof, runs the hold-to-fix interaction
 * for tiles and the hold-to-brush interaction for coats, and lists the parts that workers can
 * finish through the PlaceWorker methods. Tile and coat progress share the tileProgress field.
 * When CompleteCraft succeeds, both clear activeCraft and record the part in siteDay's state.
 * RebuildTaskCache recomputes the per-group and per-stage done, total and ready counters, the
 * concrete entry list and the paged task list, and the IMGUI drawing methods read these.
 * RefreshCompletedPaint updates the same counters one paint at a time, and RefreshMasonryBatches
 * swaps finished brick stages for combined per-material meshes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Brickwork
{
public partial class VillaWorkshop : MonoBehaviour
{
    /// <summary>
    /// A roof form is a concrete part whose object name contains the pitched-roof marker.
    /// </summary>
    bool IsRoofForm(Part p)=>p.craft==Craft.Concrete&&p.go.name.Contains("坡屋面");
    /// <summary>
    /// Returns plan outlines as (x, z) pairs inside a 7 by 5 footprint. Indices 0 to 3 are quarter
    /// quadrilaterals mirrored by the signs of x and z; for example index 3 gives (0,2.5),
    /// (3.5,2.5), (1,0), (0,0). Index 4 is the left end triangle, and every other index gives the
    /// right one.
    /// </summary>
    static Vector2[] RoofFormPolygon(int index)
    {
        if(index<4)
        {
            float x=index%2==0?-1:1,z=index<2?-1:1;
            return new[]{new Vector2(0,z*2.5f),new Vector2(x*3.5f,z*2.5f),new Vector2(x,0),Vector2.zero};
        }
        float side=index==4?-1:1;
        return new[]{new Vector2(side*3.5f,-2.5f),new Vector2(side*3.5f,2.5f),new Vector2(side,0)};
    }
    /// <summary>
    /// Averages the vertices rather than taking the area centroid. For index 4 this gives
    /// ((-3.5-3.5-1)/3, 0), about (-2.67, 0).
    /// </summary>
    static Vector2 RoofFormCentre(int index)
    {
        Vector2[] polygon=RoofFormPolygon(index); Vector2 centre=Vector2.zero;
        foreach(Vector2 vertex in polygon) centre+=vertex;
        return centre/polygon.Length;
    }
    /// <summary>
    /// Makes one board per roof area, sitting one slab thickness below the roof surface so that it
    /// carries the slab's underside.
    /// </summary>
    void BuildRoofForms(Part p,CraftArt art)
    {
        for(int area=0;area<6;area++)
        {
            Vector2[] sourceOutline=RoofFormPolygon(area); Vector2 centre=RoofFormCentre(area);
            List<Vector3> vertexList=new List<Vector3>(); List<Vector2> uvList=new List<Vector2>(); List<int> triangleList=new List<int>();
            foreach(Vector2 vertex in sourceOutline)
            {
                // Pulls each corner 0.004 toward the centre so that neighbouring boards leave a
                // hairline gap instead of overlapping.
                Vector2 inner=Vector2.MoveTowards(vertex,centre,.004f);
                // The UV is the plan position, so the texture lines up across all six boards.
                vertexList.Add(new Vector3(inner.x,RoofY(inner.x,inner.y)-FloorSlabThickness,inner.y)); uvList.Add(inner);
            }
            // Fan triangulation from vertex 0, which works here because every outline is convex.
            for(int k=1;k<sourceOutline.Length-1;k++)
            {
                // Chooses the winding from the sign of the cross product's y, so every triangle in
                // the fan faces upward whatever order the outline lists its corners in.
                bool upward=Vector3.Cross(vertexList[k]-vertexList[0],vertexList[k+1]-vertexList[0]).y>0;
                triangleList.AddRange(upward?new[]{0,k,k+1}:new[]{0,k+1,k});
            }
            Mesh mesh=new Mesh{name="六分区坡屋面底模"}; mesh.SetVertices(vertexList); mesh.SetUVs(0,uvList); mesh.SetTriangles(triangleList,0);
            SolidifyMesh(mesh,.02f,false); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            GameObject board=new GameObject("屋顶模板 · "+(area+1)); board.transform.SetParent(p.workRoot.transform,false);
            board.AddComponent<MeshFilter>().sharedMesh=mesh; board.AddComponent<MeshRenderer>().sharedMaterial=formWood;
            WorkshopArt.ApplyPanelSurface(board,formWood); UnityEngine.Object.Destroy(mesh); art.forms.Add(board);
        }
    }
    bool IsRoofCap(Part p)
    {
        // Only tile parts with either of the two exact end-cap names count, so ridge caps are
        // included through IsTile.
        return IsTile(p)&&(p.go.name=="正脊端部封口"||p.go.name=="斜脊檐口封头");
    }
    /// <summary>
    /// Fills roofCapTargets lazily, once. The flag stops later calls from scanning the parts again
    /// or adding duplicates.
    /// </summary>
    void EnsureRoofCapTargets()
    {
        if(roofCapTargetsBuilt) return;
        foreach(Part p in parts) if(IsRoofCap(p)) roofCapTargets.Add(p);
        roofCapTargetsBuilt=true;
    }
    /// <summary>
    /// A 136 by 34 box centred on the part's screen x, running from 92 to 58 pixels above its
    /// point. TilePointer also uses this box as a hit area.
    /// </summary>
    Rect RoofCapHint(Part p)
    {
        Vector2 at=ScreenPoint(p.workBounds.center);
        return new Rect(at.x-68,at.y-92,136,34);
    }
    /// <summary>
    /// A positive z from WorldToScreenPoint means the part is in front of the camera, so no hint is
    /// drawn for parts behind the view.
    /// </summary>
    bool ShowRoofCapHint(Part p)
    {
        return IsRoofCap(p)&&!preview&&viewLayer==0&&
               (villaTool==0||villaTool==5)&&Available(p)&&
               view.WorldToScreenPoint(p.workBounds.center).z>0;
    }
    void DrawRoofCapHints()
    {
        // Repeats the view and tool checks from ShowRoofCapHint so the target list is not built
        // while hints cannot show.
        if(preview||viewLayer!=0||villaTool!=0&&villaTool!=5) return;
        EnsureRoofCapTargets();
        foreach(Part p in roofCapTargets)
            if(ShowRoofCapHint(p)) GUI.Box(RoofCapHint(p),(activeCraft==p?"按住安装 "+tileProgress.ToString("P0"):"安装端头瓦"));
    }

    bool IsTile(Part p)=>p!=null&&(p.craft==Craft.Tile||p.craft==Craft.Ridge);
    /// <summary>
    /// With a site day, curing takes two days from the pour: poured on day 3 and now day 4 leaves
    /// 1, and the result never goes below 0. Without a site day, mask serves as the count of
    /// elapsed cure steps.
    /// </summary>
    int CureRemaining(Part p)=>siteDay?Mathf.Max(0,p.pouredDay+2-siteDay.state.day):Mathf.Max(0,2-p.mask);
    void RefreshCuring()
    {
        // Only top-level parts are checked. When curing has finished, step 6 is set and mask is
        // cleared.
        foreach(Part p in parts)
            if(p.owner==null&&IsCure(p)&&CureRemaining(p)==0){p.step=6;p.mask=0;}
        Refresh();
    }
    List<WorkerBrick> WorkerTileCandidates()
    {
        List<WorkerBrick> items=new List<WorkerBrick>();
        foreach(Part p in parts)
            if(IsTile(p)&&p.owner==null&&p!=activeCraft&&Available(p))
                items.Add(new WorkerBrick{id=p.id,wall=RoofSide(p.workBounds.center),row=Mathf.RoundToInt(p.workBounds.center.y*100),position=p.workBounds.center, roofStand=RooferStand(p.workBounds.center), floor=p.workBounds.center.y-.1f});
        return items;
    }
    /// <summary>
    /// Places a roofer 0.35 back from the tile, opposite the outward direction of its roof side.
    /// The point is clamped to 0.15 inside the 7 by 5 footprint and lifted 0.075 above the roof
    /// surface. For side 3 and a target at (3.4, y, 2.4), x becomes 3.05 and z is clamped to 2.35.
    /// </summary>
    Vector3 RooferStand(Vector3 target)
    {
        int side=RoofSide(target);
        Vector3 outward=side==0?Vector3.back:side==1?Vector3.forward:side==2?Vector3.left:Vector3.right;
        Vector3 stand=target-outward*.35f;
        stand.x=Mathf.Clamp(stand.x,-3.35f,3.35f);
        stand.z=Mathf.Clamp(stand.z,-2.35f,2.35f);
        stand.y=RoofY(stand.x,stand.z)+.075f;
        return stand;
    }
    bool PlaceWorkerTile(int id)
    {
        if(id<0||id>=parts.Count) return false;
        Part p=parts[id];
        // CompleteCraft runs last, so its effects happen only when the id refers to a tile that
        // the player is not already holding.
        if(!IsTile(p)||p==activeCraft||!CompleteCraft(p)) return false;
        // When siteDay is fast-forwarding, only the completion is kept and the animation and tap
        // sound are skipped.
        if(!siteDay||!siteDay.FastForwarding)
        {
            AnimateTile(p);
            sound.TileTap();
        }
        return true;
    }
    void AnimateTile(Part p)
    {
        // Animation is skipped in tests and during site-day transitions. The motion component is
        // reused when the part already has one.
        if(!IsTile(p)||testing||SiteDay.Transitioning) return;
        TilePlacementMotion motion=p.go.GetComponent<TilePlacementMotion>();
        if(!motion) motion=p.go.AddComponent<TilePlacementMotion>();
        motion.Begin(p.centre,p.go.transform.rotation);
    }
    void TilePointer(Part p,Vector2 mouse,bool held)
    {
        // mouse is in GUI coordinates with y pointing down, so y is flipped before the ray is
        // cast. A hold counts when it is over the cap hint box, hits the collider within 100
        // units, or lies within 60 pixels of the part's screen centre.
        bool onPart=held&&(IsRoofCap(p)&&RoofCapHint(p).Contains(mouse)||p.go.GetComponent<Collider>().Raycast(view.ScreenPointToRay(new Vector3(mouse.x,Screen.height-mouse.y)),out _,100)||Vector2.Distance(mouse,ScreenPoint(p.workBounds.center))<60);
        if(!onPart) return;
        AdvanceTile(p,Time.deltaTime);
    }
    void AdvanceTile(Part p,float seconds)
    {
        if(!Available(p)) return;
        // A full hold takes 0.9 seconds.
        tileProgress=Mathf.Clamp01(tileProgress+seconds/.9f);
        // The tile drops from 0.06 above its seat to the seat; at progress 0.5 it is 0.03 above.
        p.go.transform.position=p.centre+Vector3.up*(.06f*(1-tileProgress));
        tileHammer-=seconds;
        // Plays a tap every 0.25 seconds of holding.
        if(tileHammer<=0){sound.TileTap();tileHammer=.25f;}
        if(tileProgress>=1)
        {if(CompleteCraft(p)&&siteDay) siteDay.state.PlayerTile("villa",p.id);activeCraft=null;tileProgress=0;notice="瓦片已固定，可继续铺设下一片。";Refresh();}
    }
    void CoatPointer(Part p,Vector2 mouse,bool held)
    {
        // Unlike tiles, a coat advances only while the cursor ray hits the part's collider.
        if(!held||!p.go.GetComponent<Collider>().Raycast(view.ScreenPointToRay(new Vector3(mouse.x,Screen.height-mouse.y)),out _,100)) return;
        AdvanceCoat(p,Time.deltaTime);
    }
    void AdvanceCoat(Part p,float seconds)
    {
        // Rejecting zero time keeps the brush sound from replaying on calls that would leave
        // tileProgress at 0.
        if(!Available(p)||seconds<=0) return;
        if(tileProgress==0) sound.BrushSweep();
        tileProgress=Mathf.Clamp01(tileProgress+seconds/.9f);
        // mask becomes a run of low bits, one per ninth of progress. Progress 0.5 gives floor(4.5)
        // = 4 and a mask of 15, and full progress gives 511.
        p.mask=(1<<Mathf.Min(9,Mathf.FloorToInt(tileProgress*9)))-1;
        RefreshPaint(p);
        if(tileProgress>=1)
        {if(CompleteCraft(p)&&siteDay) siteDay.state.PlayerTile("villa",p.id);activeCraft=null;tileProgress=0;Refresh();notice="这块墙面已刷好，选择下一块继续。";}
    }
    List<WorkerBrick> WorkerMarbleCandidates()
    {
        List<WorkerBrick> items=new List<WorkerBrick>();
        foreach(Part p in parts)
            if(AutoFinishTarget(p,false)&&p!=activeCraft&&Available(p))
                items.Add(new WorkerBrick{id=p.id,wall=Side(p.workBounds.center),row=Mathf.RoundToInt(p.workBounds.center.y*10),position=p.workBounds.center,floor=0});
        return items;
    }
    bool PlaceWorkerMarble(int id)
    {
        if(id<0||id>=parts.Count) return false;
        Part p=parts[id];
        if(!AutoFinishTarget(p,false)||p==activeCraft||!CompleteCraft(p)) return false;
        sound.TileTap();
        return true;
    }
    List<WorkerBrick> WorkerCoatCandidates()
    {
        List<WorkerBrick> items=new List<WorkerBrick>();
        foreach(Part p in parts)
            if(p.craft==Craft.Coat&&p.owner==null&&p!=activeCraft&&Available(p))
                items.Add(new WorkerBrick{id=p.id,wall=Side(p.workBounds.center),row=Mathf.RoundToInt(p.workBounds.center.y*10),position=p.workBounds.center,floor=3.33f});
        return items;
    }
    /// <summary>
    /// Collects the coat parts that appear in some part's supports list, meaning other work waits
    /// on them.
    /// </summary>
    void BuildPaintDependencyCache()
    {
        paintWithDependents=new HashSet<Part>();
        foreach(Part supporter in parts)
            foreach(Part p in supporter.supports)
                if(p.craft==Craft.Coat) paintWithDependents.Add(p);
    }
    void RefreshCompletedPaint(Part painted,bool updateCounts=true)
    {
        if(paintWithDependents==null) BuildPaintDependencyCache();
        // Finishing a coat that other parts depend on can change their availability, so a full
        // Refresh runs instead of the local update below.
        if(paintWithDependents.Contains(painted)){Refresh();return;}
        // A part without members stands for itself.
        foreach(Part p in painted.members??new List<Part>{painted})
        {
            p.go.SetActive(true);
            p.renderer.sharedMaterial=p.material;
            RefreshCraftVisuals(p);
        }
        if(!updateCounts) return;
        // One completed paint changes only its own group and stage counters, not every task.
        foreach(Part completed in painted.members??new List<Part>{painted})
        {
            completedCount++; packageDone++; stageDone[completed.stage]++; outlineDone[OutlineGroup(completed)]++;
            taskCandidates.Remove(completed); blockedCandidates.Remove(completed); concreteEntries.Remove(completed);
        }
        int group=OutlineGroup(painted);
        // Readiness is recomputed only for the painted part's outline group and stage.
        outlineReady[group]=taskCandidates.Exists(p=>OutlineGroup(p)==group&&Available(p));
        stageReady[painted.stage]=taskCandidates.Exists(p=>p.stage==painted.stage&&Available(p));
        // With 8 tasks per page, 17 candidates allow pages 0 to 2.
        taskPage=Mathf.Clamp(taskPage,0,Mathf.Max(0,(taskCandidates.Count-1)/8));
    }
    bool PlaceWorkerCoat(int id)
    {
        if(id<0||id>=parts.Count) return false;
        Part p=parts[id];
        if(p.craft!=Craft.Coat||p==activeCraft||!CompleteCraft(p)) return false;
        sound.BrushSweep();
        return true;
    }
    void DrawTileProgress(Part p)
    {
        // Caps show their progress in the cap hint instead.
        if(IsRoofCap(p)) return;
        Vector2 at=ScreenPoint(p.workBounds.center);
        GUI.Box(new Rect(at.x-85,at.y-45,170,27),"按住固定瓦片 "+tileProgress.ToString("P0"));
    }
    void SyncMainline()
    {
        // Structure counts as ready once every non-retired, non-decoration part is done, and
        // decoration work then opens.
        structureReady=true;
        foreach(Part p in parts)
            if(!Omitted(p)&&!Decoration(p)&&!p.done){structureReady=false;break;}
        decorationWork=structureReady;
    }
    /// <summary>
    /// Maps a part to one of 11 outline rows. Rows 0 to 7 are structure and rows 8 to 10 are
    /// decoration. Member parts are classed by their owner's craft, and stage 3 falls through to
    /// row 7.
    /// </summary>
    int OutlineGroup(Part p)
    {
        if(Decoration(p)) return p.stage==1?8:p.stage==5?9:10;
        if(p==backfill) return 2;
        Part concrete=p.owner??p;
        if(concrete==upperGutter) return 4;
        return p.stage==0?(concrete.craft==Craft.Concrete?1:0):
               p.stage==1?(concrete.craft==Craft.Concrete?4:3):
               p.stage==2?5:p.stage==4?6:7;
    }
    bool Omitted(Part p){ return p.retired; }
    /// <summary>
    /// Stage 5 and above is always decoration. In stage 1, a non-brick part counts as decoration
    /// when it is a coat or its name has the waistline marker.
    /// </summary>
    bool Decoration(Part p)=>p.stage>=5||(!p.brick&&((p.stage==1&&(p.craft==Craft.Coat||p.go.name.Contains("腰线")))));
    /// <summary>
    /// The package holds structural parts until the structure is ready, and decoration parts after
    /// that.
    /// </summary>
    bool InWorkPackage(Part p)=>Decoration(p)==decorationWork;
    void RebuildTaskCache()
    {
        SyncMainline();readyMasonry=false;
        Array.Clear(outlineDone,0,outlineDone.Length);Array.Clear(outlineTotal,0,outlineTotal.Length);Array.Clear(outlineReady,0,outlineReady.Length);
        taskCandidates.Clear();
        blockedCandidates.Clear();concreteEntries.Clear();completedCount=packageDone=packageTotal=visibleTotal=0;Array.Clear(stageDone,0,stageDone.Length);Array.Clear(stageTotal,0,stageTotal.Length);Array.Clear(stageReady,0,stageReady.Length);
        foreach(Part p in parts)
        {
            if(Omitted(p)) continue;
            visibleTotal++;
            if(p.done) completedCount++;
            // The outline counters include every non-retired part, whether or not it belongs to
            // the current package.
            int group=OutlineGroup(p);outlineTotal[group]++;if(p.done)outlineDone[group]++;
            if(Available(p)) outlineReady[group]=true;
            if(!InWorkPackage(p)) continue;
            packageTotal++;stageTotal[p.stage]++;
            if(p.done){packageDone++;stageDone[p.stage]++;}
            bool ready=Available(p);
            if(ready) stageReady[p.stage]=true;
            if(ready&&p.brick&&!p.small)readyMasonry=true;
            if(ready&&(p.craft==Craft.Backfill||p.craft==Craft.Concrete||p==roofBed||IsDrain(p))) concreteEntries.Add(p);
            // Brick parts, member parts and finished parts never enter the task list.
            if(p.brick||p.owner!=null||IsFinished(p)) continue;
            // In decoration work every remaining part is listed. Otherwise category 0 lists
            // backfill and concrete parts, and category 1 lists stages 3 and 4.
            if(decorationWork||(craftCategory==0?(p.craft==Craft.Backfill||p.craft==Craft.Concrete):p.stage>=3&&p.stage<=4))(ready?taskCandidates:blockedCandidates).Add(p);
        }
        // Appending the blocked parts after the ready ones puts every available task first in the
        // pages.
        taskCandidates.AddRange(blockedCandidates);
        taskPage=Mathf.Clamp(taskPage,0,Mathf.Max(0,(taskCandidates.Count-1)/8));
    }
    bool ConcreteEntryVisible
    {
        get
        {
            // The panel appears only when nothing is being worked on, no full-size masonry is
            // ready, and the normal structural view is showing.
            return activeCraft==null&&working<0&&!readyMasonry&&!preview&&viewLayer==0&&!decorationWork&&concreteEntries.Count>0;
        }
    }
    bool StartConcreteEntry(Part p)
    {
        // Accepts the same kinds of part that RebuildTaskCache puts in concreteEntries, and only
        // while the part is available.
        if(p==null||(p.craft!=Craft.Backfill&&p.craft!=Craft.Concrete&&p!=roofBed&&!IsDrain(p))||!Available(p)) return false;
        if(!SelectCraft(p)) return false;
        FocusCraft(p);
        return true;
    }
    void DrawConcreteEntry()
    {
        if(!ConcreteEntryVisible) return;
        Rect area=ConcretePanel;
        GUI.Box(area,"");
        GUI.Label(new Rect(area.x+12,area.y+10,244,24),"可施工工序");
        GUI.Label(new Rect(area.x+12,area.y+36,244,24),"点击下方按钮，打开施工步骤");
        for(int i=0;i<concreteEntries.Count;i++)
        {
            Part p=concreteEntries[i];
            // Special names are used for the roof bed, the pitched roof, the merged slab and
            // gutter, and other gutters. A drain is prefixed with front or back by the sign of its
            // z. Other parts use their name up to the first '·'.
            string name=p==roofBed?"整体屋面铺砂浆":p.go.name.Contains("坡屋面")?"混凝土坡屋面":p==upperGutter?"二层梁板与天沟整体浇筑":p.go.name.Contains("天沟")?"整体天沟":IsDrain(p)?(p.workBounds.center.z<0?"前侧 · ":"后侧 · ")+p.go.name:p.go.name.Split('·')[0];
            // Any recorded step or mask turns the button label into a continue label.
            bool inProgress=p.step>0||p.mask>0;
            if(GUI.Button(new Rect(area.x+12,area.y+70+i*38,244,34),(inProgress?"继续施工：":"开始施工：")+name))
            {StartConcreteEntry(p);return;}
        }
    }
    void DrawTaskBrowser()
    {
        if(GUILayout.Button(showTasks?"收起工序列表":"查看工序")) showTasks=!showTasks;
        if(!showTasks) return;
        if(!decorationWork&&GUILayout.Button(craftCategory==0?"类别：混凝土施工":"类别：雨水管 / 铺瓦"))
        {craftCategory=1-craftCategory;taskPage=0;RebuildTaskCache();}
        // Rounds up to whole pages and shows at least one page, so an empty list reads as 1 / 1.
        int totalPages=Mathf.Max(1,(taskCandidates.Count+7)/8);
        GUILayout.BeginHorizontal();
        if(GUILayout.Button("上一页")) taskPage=Mathf.Max(0,taskPage-1);
        GUILayout.Label((taskPage+1)+" / "+totalPages);
        if(GUILayout.Button("下一页")) taskPage=Mathf.Min(totalPages-1,taskPage+1);
        GUILayout.EndHorizontal();
        for(int i=taskPage*8;i<Mathf.Min(taskPage*8+8,taskCandidates.Count);i++)
        {
            Part p=taskCandidates[i]; bool ready=Available(p);
            if(!GUILayout.Button((ready?"可施工 · ":"待支承 · ")+p.go.name+" #"+p.id)) continue;
            // A blocked task cannot be selected; clicking it shows the supports it is still
            // missing.
            if(!ready){notice="尚需："+MissingSupports(p);break;}
            // Leaves the preview and returns to layer 0 before selecting, so the focused part is
            // in view.
            viewLayer=0;preview=false;SelectCraft(p);FocusCraft(p);break;
        }
        if(taskCandidates.Count==0) GUILayout.Label("本类工序已完成。");
    }

    void DrawWorkPackage()
    {
        for(int section=0;section<2;section++)
        {
            // Section 0 adds up outline rows 0 to 7, and section 1 adds up rows 8 to 10.
            int start=section==0?0:8,end=section==0?8:11,done=0,total=0;
            for(int i=start;i<end;i++){done+=outlineDone[i];total+=outlineTotal[i];}
            GUILayout.Space(8);GUILayout.Label((section==0?"主体结构":"装饰工程")+string.Format("  {0} / {1}",done,total),new GUIStyle(GUI.skin.label){fontStyle=FontStyle.Bold});
            if(section==1&&!structureReady) GUILayout.Label("主体结构完成后解锁");
            for(int i=start;i<end;i++)
                GUILayout.Label((outlineTotal[i]>0&&outlineDone[i]==outlineTotal[i]?"✓ ":outlineReady[i]?"● ":"○ ")+(i-start+1)+"、"+outlineNames[i]);
        }
        if(packageDone==packageTotal&&decorationWork) GUILayout.Label("全部施工已完成");
    }
    /// <summary>
    /// For brick stages 0 and 1: once every non-retired brick in a stage is done, its walls and
    /// mortar beds are merged into one mesh per material, and the merged mesh is hidden again in
    /// preview.
    /// </summary>
    void RefreshMasonryBatches()
    {
        for(int stage=0;stage<2;stage++)
        {
            bool allDone=true; foreach(Part p in masonry) if(!Omitted(p)&&p.brick&&p.stage==stage&&!p.done){allDone=false;break;}
            bool show=allDone&&!preview;
            // The batch for a stage is built once; later calls only toggle it.
            if(show&&!masonryBatches[stage])
            {
                GameObject root=new GameObject("已砌墙体合批 "+stage);root.transform.SetParent(transform);masonryBatches[stage]=root;
                Dictionary<Material,List<CombineInstance>> groups=new Dictionary<Material,List<CombineInstance>>();
                foreach(Part p in masonry) if(!Omitted(p)&&p.brick&&p.stage==stage)
                {
                    EnsureBed(p);
                    foreach(GameObject go in new[]{p.go,p.bed})
                    {
                        Material material=go==p.go?p.material:mortar;
                        if(!groups.ContainsKey(material)) groups[material]=new List<CombineInstance>();
                        // The transform turns each piece's world matrix into the batch root's
                        // local space.
                        groups[material].Add(new CombineInstance{mesh=go.GetComponent<MeshFilter>().sharedMesh,transform=root.transform.worldToLocalMatrix*go.transform.localToWorldMatrix});
                    }
                }
                foreach(var pair in groups)
                {
                    GameObject combined=new GameObject("墙体与灰缝");combined.transform.SetParent(root.transform,false);
                    // 32-bit indices allow merged meshes with more than 65535 vertices.
                    Mesh mesh=new Mesh{indexFormat=IndexFormat.UInt32};mesh.CombineMeshes(pair.Value.ToArray());
                    combined.AddComponent<MeshFilter>().sharedMesh=mesh;combined.AddComponent<MeshRenderer>().sharedMaterial=pair.Key;
                }
            }
            if(masonryBatches[stage]) masonryBatches[stage].SetActive(show);
            foreach(Part p in masonry) if(!Omitted(p)&&p.brick&&p.stage==stage)
            {
                if(show) p.renderer.enabled=false;
                if(p.bed) p.bed.GetComponent<Renderer>().enabled=!show;
            }
        }
    }
    bool IsGutterOnly(Part p)=>p.stage==2&&p.go.name.Contains("天沟");
    void MergeUpperGutter()
    {
        // Takes the first top-level stage-1 concrete part as the upper slab, and the concrete part
        // named as the ring gutter.
        upperGutter=parts.Find(p=>p.stage==1&&p.craft==Craft.Concrete&&p.owner==null);
        Part gutter=parts.Find(p=>p.craft==Craft.Concrete&&p.go.name.Contains("整体环形天沟"));
        // The member list is copied before gutter.members is cleared. The detached Part keeps the
        // gutter's object, bounds and members at stage 2.
        gutterMembers=new List<Part>(gutter.members);
        gutterArtSource=new Part{go=gutter.go,renderer=gutter.renderer,centre=gutter.centre,size=gutter.size,workBounds=gutter.workBounds,stage=2,craft=Craft.Concrete,members=gutterMembers};
        List<Part> shared=new List<Part>(upperGutter.members); shared.AddRange(gutterMembers);
        HashSet<Part> supports=new HashSet<Part>();
        // The shared supports are the union of every support that lies outside the merged set, so
        // the merged pour waits on all of them.
        foreach(Part p in shared) foreach(Part s in p.supports) if(!shared.Contains(s))supports.Add(s);
        gutter.members=null;
        // Every member moves to stage 1 with the same support list, so the slab and gutter become
        // available together.
        foreach(Part p in shared){p.stage=1;p.supports.Clear();p.supports.AddRange(supports);}
        Group(shared,"二层梁柱、楼板与天沟 · 整体现浇");
    }
}
}
