using UnityEngine;
using UnityEngine.Rendering.Universal;
#if UNITY_EDITOR
using UnityEditor;
#endif
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

namespace Brickwork {
public partial class VillaWorkshop : MonoBehaviour {
    IEnumerator ConstructionTest() {
        yield return null;
        string report=Path.Combine(Application.dataPath,"../villa-test-result.txt");
        SaveData slabPour=null,decorationBaseline=null,partialPour=null,entryBase=null,directTiling=null;
        try {
            bulkTesting=true; ResetConstructionTest(); ValidateBond240(); ValidateFoundation();

            foreach(int side in new[]{-1,1}){
                var drain=DrainPath(side);
                for(int i=1;i<drain.Length;i++){
                    Vector3 run=drain[i]-drain[i-1];
                    Require(run.magnitude>.01f&&(Mathf.Abs(run.x)<.001f||Mathf.Abs(run.y)<.001f),"Drain must use horizontal/vertical runs");
                    if(i>1) Require(Mathf.Abs(Vector3.Dot(run.normalized,(drain[i-1]-drain[i-2]).normalized))<.001f,"Drain elbow must be 90 degrees");
                    }
                Require(drain[0].x*side<0&&drain[0].z*side>0,"Drains must occupy opposite diagonal corners");
                Require(Mathf.Abs(Mathf.Abs(drain[4].x)-DrainRadius-3.83f-DrainGap)<.001f&&
                    Mathf.Abs(Mathf.Abs(drain[2].x)-DrainRadius-3.513f-DrainGap)<.001f&&
                    Mathf.Abs(Mathf.Abs(drain[7].x)-DrainRadius-3.59f-DrainGap)<.001f,"Drain clearance must be 35 mm from finished wall and band");
                }
            foreach(Part p in parts) if(p.go.name=="陶土瓦"){
                Mesh m=p.go.GetComponent<MeshFilter>().sharedMesh; Vector3[] v=m.vertices; int[] t=m.triangles;
                for(int i=0;i<t.Length;i+=3) Require(RoofSide(v[t[i]])==RoofSide(v[t[i+1]])&&RoofSide(v[t[i]])==RoofSide(v[t[i+2]]),"Tile bends across roof ridge");
                }
            foreach(Part p in parts.FindAll(PlasterPanel)){
                float lo=(p.workBounds.min.y-3.24f)/.5f,hi=(p.workBounds.max.y-3.24f)/.5f;
                Require(Mathf.Abs(lo-Mathf.Round(lo))<.001f&&Mathf.Abs(hi-Mathf.Round(hi))<.001f,"Adjacent facade rows are misaligned");
                }
            var drains=parts.FindAll(p=>p.go.name=="雨水管入地段");
            Require(drains.Count==2,"Missing underground drains");
            foreach(Part d in drains){
                Bounds b=d.renderer.bounds;
                Require(b.min.y<0f&&b.max.y>.24f&&Mathf.Abs(b.size.x-.08f)<.001f&&
                    Mathf.Abs(Mathf.Abs(b.center.x)-LowerDrainX)<.001f&&b.center.x*b.center.z<0f,
                    "Drain turns outward instead of entering ground");
                }
            foreach(Part p in parts) if(p.go.name.Contains("混凝土坡屋面")){
                Mesh m=p.go.GetComponent<MeshFilter>().sharedMesh; Vector3[] v=m.vertices; int[] t=m.triangles;
                for(int i=0;i<t.Length;i+=3) Require(!EaveEdge(v[t[i]],v[t[i+1]])||!EaveEdge(v[t[i+1]],v[t[i+2]])||!EaveEdge(v[t[i+2]],v[t[i]]),"Roof duplicates gutter exterior face");
                }
            foreach(Part p in parts) if(p.go.name.Contains("混凝土坡屋面")){
                Mesh m=p.go.GetComponent<MeshFilter>().sharedMesh;Vector3[] v=m.vertices;
                foreach(Vector3 q in v){float d=RoofY(q.x,q.z)-q.y;Require(Mathf.Abs(d)<.0001f||Mathf.Abs(d-FloorSlabThickness)<.0001f,"Concrete roof vertex protrudes above the slope or has wrong thickness");}
                int[] t=m.triangles;for(int i=0;i<t.Length;i+=3){Vector3 c=(v[t[i]]+v[t[i+1]]+v[t[i+2]])/3f;Require(c.y<=RoofY(c.x,c.z)+.0001f,"Concrete triangle crosses above roof ridge");}}
            Debug.Log("ROOF_HEIGHT_BOUNDS_OK");
            Part sample=parts.FindAll(p=>p.go.name=="陶土瓦")[10]; Require(sample.renderer.bounds.size.x>.25f,"Tiles have open lateral gaps");
            foreach(Part floorSlab in parts.FindAll(IsFloorSlab)){
                Require(Mathf.Abs(floorSlab.size.y-FloorSlabThickness)<.0001f,"Slab must be 12 cm thick");
                EnsureCraftArt(floorSlab);
                var sources=masonry.FindAll(floorSlab.supports.Contains);
                Bounds env=new Bounds(sources[0].centre,sources[0].size);foreach(Part p in sources)env.Encapsulate(new Bounds(p.centre,p.size));
                // The slab reaches at least the outer masonry face.
                Require(floorSlab.workBounds.min.x<=env.min.x+.001f&&floorSlab.workBounds.max.x>=env.max.x-.001f&&
                    floorSlab.workBounds.min.z<=env.min.z+.001f&&floorSlab.workBounds.max.z>=env.max.z-.001f,
                    "Slab stops inside outer masonry face");
                foreach(Part beam in floorSlab.members) if(beam.go.name=="楼层圈梁"){
                    Require(beam.size.y>=.29f&&beam.size.y<=.32f,"Ring beam not about 30 cm deep");
                    Require(Mathf.Abs(beam.renderer.bounds.max.y-floorSlab.renderer.bounds.max.y)<.001f,"Beam/slab tops not flush");
                    float support=float.NegativeInfinity;
                    foreach(Part p in sources) support=Mathf.Max(support,p.cell.max.y);
                    Require(Mathf.Abs(beam.renderer.bounds.min.y-support)<.001f,"Beam not seated on masonry");
                    }
                foreach(GameObject b in craftArt[floorSlab].forms) if(b.name=="分区底模板"){
                    Bounds f=b.GetComponent<Renderer>().bounds;
                    Require(Mathf.Abs(f.max.y-floorSlab.renderer.bounds.min.y)<.001f,"Slab form not flush with soffit");
                    foreach(Part p in sources) Require(!IntersectsXZ(f,new Bounds(p.centre,p.size)),"Bottom form covers wall top");
                    foreach(Part member in floorSlab.members) if(member.go.name=="楼层圈梁") Require(!IntersectsXZ(f,member.renderer.bounds),"Bottom form cuts through ring beam");
                    }
                foreach(GameObject form in craftArt[floorSlab].forms) foreach(Part beam in floorSlab.members) if(beam.go.name=="楼层圈梁"){
                    Bounds fb=form.GetComponent<Renderer>().bounds,bb=beam.renderer.bounds;
                    Require(!IntersectsXZ(fb,bb)||Mathf.Min(fb.max.y,bb.max.y)-Mathf.Max(fb.min.y,bb.min.y)<=.001f,"Shutter obstructs ring-beam channel at corner");
                    }
                foreach(GameObject form in craftArt[floorSlab].forms) if(form.name=="楼板四周侧模"){
                    Bounds b=form.GetComponent<Renderer>().bounds;
                    bool xRun=b.size.x>b.size.z;
                    Require(xRun?(b.center.z>0?b.min.z>=env.max.z-.001f:b.max.z<=env.min.z+.001f):
                        (b.center.x>0?b.min.x>=env.max.x-.001f:b.max.x<=env.min.x+.001f),"Side shutter intersects outer masonry envelope");
                    }
                }
            bulkTesting=false;

            preview=true;Refresh();Physics.SyncTransforms();
            foreach(float x in new[]{-2.25f,-.75f,.75f,2.25f})Require(!Physics.Raycast(new Vector3(x,1.74f,3.5f),Vector3.back,1.2f),"Rear window blocked");
            foreach(Vector3 o in new[]{new Vector3(-2,1.74f,-3.5f),new Vector3(1.5f,1.5f,-3.5f),new Vector3(-2,4.74f,-3.5f),new Vector3(2,4.74f,-3.5f)})Require(!Physics.Raycast(o,Vector3.forward,1.2f),"Front opening blocked");

            viewLayer=1;Refresh();
            Require(parts.TrueForAll(Finished),"Complete preview lost layers in inspection mode");
            viewLayer=0;preview=false;bulkTesting=true;

            Part brick=masonry.Find(p=>p.cell.max.y<=.81f), higher=masonry.Find(p=>p.cell.max.y>VillaRingForms.SlabTop+.02f);
            Require(!Complete(higher.id),"Floating brick accepted");
            Require(BeginMortar(brick.id),"Mortar begin");SpreadMortar(.5f);
            Require(phase==BrickPhase.Mortar&&!PlaceBrick(),"Incomplete mortar accepted");
            SpreadMortar(0f);SpreadMortar(1f);Require(PlaceBrick(),"Place failed");PressBrick(.2f);
            Require(!brick.done&&Mathf.Abs(press-.5f)<.01f,"Press timing");

            SaveData early=Snapshot();Require(!early.parts.Contains(brick.id),"Loose brick saved");
            CancelMasonry();Require(!brick.done,"Cancel committed brick");
            BeginMortar(brick.id);SpreadMortar(0f);SpreadMortar(1f);PlaceBrick();PressBrick(BrickPressSeconds);Require(brick.done,"Normal brick incomplete");
            Undo();Require(!brick.done,"Undo failed");

            ResetConstructionTest();
            int normalBefore=masonry.FindAll(NormalMasonry).Count;
            Require(AutoLayBricks()==Mathf.CeilToInt(normalBefore*.1f),"10 percent quota wrong");
            foreach(Part p in masonry) if(p.small) Require(p.done==SupportsReady(p),"Small fragments not automatic");
            Require(parts.FindAll(p=>!p.brick&&p.done&&!Omitted(p)).Count==0,"Auto bricks installed a component");
            int safety=0;
            while(safety++<20){if(AutoLayBricks()==0)break;}
            Require(AutoLayBricks()==0,"Auto build did not stop at structural gate");
            Require(Valid(Snapshot()),"Auto build save invalid");

            SetInstant(true);Part cheat=masonry.Find(p=>!p.done);Require(cheat!=null&&InstantPart(cheat.id),"Cheat component failed");
            SetInstant(false);Require(!InstantPart(higher.id),"Cheat remained enabled");

            ResetConstructionTest();
            Part slab=parts.Find(p=>p.go.name=="一层圈梁、构造柱与楼板 · 现浇施工");
            Require(!SelectCraft(slab)&&!CompleteCraft(slab),"Slab bypassed walls");
            BuildPrerequisites(slab);SaveData initial=Snapshot();
            bool oldSite=FormworkPlan.UseVillaSite;FormworkPlan.UseVillaSite=true;
            floorFormworkKey=Guid.NewGuid().ToString("N");string formPath=FormworkWorkshop.BridgeSavePath(floorFormworkKey);
            FormworkPlan.State incomplete=FormworkTests.Example(false);
            File.WriteAllText(formPath,JsonUtility.ToJson(incomplete));
            RestoreFloorFormwork();
            Require(slab.step==0&&manualFloorView!=null,"Incomplete manual formwork unlocked pour");
            File.WriteAllText(formPath,JsonUtility.ToJson(FormworkTests.VillaExample()));
            RestoreFloorFormwork();Refresh();
            Require(slab.step==2&&manualFloorView!=null&&
                automaticRing!=null&&Valid(Snapshot()),"Manual floor did not return to reinforcement");
            Require(manualFloorView.GetComponentsInChildren<FormworkPieceView>().Length==60,
                "Manual pieces lost in level two");
            CaptureConstruction("villa-manual-formwork.png");
            slab.mask=3;SaveData integrated=Snapshot();ApplySnapshot(integrated);
            Require(slab.step==2&&slab.mask==3&&manualFloor!=null,
                "Integrated save lost tying progress");
            File.WriteAllText(formPath,JsonUtility.ToJson(incomplete));RestoreFloorFormwork();
            Require(slab.step==0&&!manualFloorReady,"Restarted support did not relock pouring");
            FormworkPlan.UseVillaSite=oldSite;

            ApplySnapshot(initial);SaveData levelled=Snapshot();
            levelled.work.Add(new WorkRecord(slab.id,4,3));ApplySnapshot(levelled);
            Require(slab.step==5&&slab.mask==0,"Old slab levelling did not advance to curing");
            ApplySnapshot(initial);
            Require(SelectCraft(slab),"Slab selection");
            FocusCraft(slab);
            CraftPointer(Vector2.zero,true,true,false);
            Require(slab.step==0&&slab.mask==0,"Off-target construction");
            ExerciseStep();Require(slab.step==1,"Props missing");

            Vector2[] formTargets=HandlePoints(slab);
            CraftPointer(formTargets[0],true,true,false);CraftPointer(formTargets[0],false,true,false);CraftPointer(formTargets[0],false,false,true);
            Require(slab.step==1&&slab.mask==1,"Held click completed formwork");
            RefreshCraftVisuals(slab);CraftArt art=craftArt[slab];
            Require(art.forms.FindAll(g=>g.activeSelf).Count==art.formRegions.FindAll(r=>r==0).Count&&
                art.bars.TrueForAll(g=>!g.activeSelf),"One form click should show only its quadrant, without steel");
            CaptureConstruction("villa-form-one-zone.png");
            SaveData partialForm=Snapshot();Require(Valid(partialForm),"Click formwork partial save invalid");ApplySnapshot(partialForm);
            SelectCraft(slab);ExerciseStep();RefreshCraftVisuals(slab);
            Require(slab.step==2&&slab.mask==0&&art.forms.TrueForAll(g=>!g.activeSelf)&&
                art.bars.TrueForAll(g=>!g.activeSelf),"Steel appeared before tying");
            Require(art.forms.FindAll(g=>g.name=="楼板四周侧模").Count==8,
                "Slab perimeter shutter missing");
            CaptureConstruction("villa-form-closed.png");

            AdvanceRebar(0,false,0f);RefreshCraftVisuals(slab);
            Require(slab.mask==0&&art.bars.Exists(g=>g.activeSelf),
                "Hover must preview without completing steel");
            AdvanceRebar(0,true,.6f);
            Require(slab.mask==0,"Short hold completed steel");
            AdvanceRebar(1,true,.1f);
            Require(rebarProgress<.1f,"Region switch carried progress");
            AdvanceRebar(-1,true,2f);Require(rebarProgress==0f&&slab.mask==0,"Off-region hold completed steel");
            AdvanceRebar(0,false,0f);
            AdvanceRebar(0,true,SoilCompactSeconds);
            AdvanceRebar(1,true,2f);
            Require(slab.mask==1,"Holding after completion spilled into next region");
            ResetRebar();RefreshCraftVisuals(slab);
            Debug.Log("REBAR_REGIONS_OK: hover, held progress, target reset, release gate");
            Require(art.bars.Exists(g=>g.name=="主筋"),"Tying should reveal only one zone");
            for(int i=0;i<art.bars.Count;i++)
                Require(art.bars[i].activeSelf==(art.barRegions[i]==0),
                    "Wrong reinforcement zone visible");
            SaveData halfBars=Snapshot();ApplySnapshot(halfBars);SelectCraft(slab);RefreshCraftVisuals(slab);
            Require(slab.mask==1,"Partial tying lost after load");
            CaptureConstruction("villa-rebar-one-zone.png");
            UndoCraft();RefreshCraftVisuals(slab);
            Require(art.bars.TrueForAll(g=>!g.activeSelf),"Undo left reinforcement visible");
            ExerciseStep();Require(slab.step==3&&!slab.done,"Steel step ordering");
            CaptureConstruction("villa-slab-rebar.png");

            // A partial pour survives a save/load roundtrip and resumes from there.
            Vector2[] pourTargets=HandlePoints(slab);
            CraftPointer(pourTargets[0],true,true,false);
            SaveData pourSave=Snapshot();slabPour=pourSave;
            Require(Valid(pourSave),"Partial pour snapshot invalid");
            string pourJson=JsonUtility.ToJson(pourSave);int pourMask=slab.mask;
            ApplySnapshot(JsonUtility.FromJson<SaveData>(pourJson));
            Require(slab.step==3&&slab.mask==pourMask&&!slab.done,"Partial pour load lost progress");
            Require(SelectCraft(slab),"Resume partial pour");
            ExerciseStep();Require(slab.step==5&&!slab.done,"Slab pour should go directly to curing");
            AdvanceCuring();Require(slab.step==5&&!slab.done,"Curing bypass");
            AdvanceCuring();ExerciseStep();
            Require(slab.done,"Slab never completed");RefreshCraftVisuals(slab);
            Require(art.starters.Count==16&&art.starters.TrueForAll(g=>g.activeSelf),
                "Four starter bars missing at each corner");
            foreach(GameObject bar in art.starters){Bounds b=bar.GetComponent<Renderer>().bounds;
                Require(Mathf.Abs(b.min.y-slab.renderer.bounds.max.y)<.001f&&Mathf.Abs(b.size.y-.5f)<.001f,
                    "Starter bar not 50 cm above slab");}
            CaptureConstruction("villa-starter-bars.png");
            SaveData migrate=Snapshot();
            migrate.parts.RemoveAll(id=>FacadeCladding(parts[id]));migrate.version=7;
            ApplySnapshot(UpgradeBeamSave(migrate));Require(migrate.version==7,"Migration modified old save data");
            RefreshCraftVisuals(slab);
            Require(slab.done&&art.starters.TrueForAll(g=>g.activeSelf)&&Valid(Snapshot()),"Existing progress lost on ring-beam update");
            Require(RemovePart(slab.id),"Slab undo blocked without dependents");
            Require(!slab.done,"Slab undo retained done");RefreshCraftVisuals(slab);
            Require(art.starters.TrueForAll(g=>!g.activeSelf),"Undo left starter bars floating");
            ExerciseCraft(slab);

            Part gutter=upperGutter;BuildPrerequisites(gutter);
            SelectCraft(gutter);FocusCraft(gutter);ExerciseStep();ExerciseStep();ExerciseStep();
            CaptureConstruction("villa-gutter-rebar.png");
            foreach(GameObject b in craftArt[gutter].props)
                foreach(Transform t in b.GetComponentsInChildren<Transform>())
                    if(t.name=="落地立杆")Require(Mathf.Abs(t.GetComponent<Renderer>().bounds.min.y-FoundationGrade)<.01f,"Scaffold upright is floating");
            focus=new Vector3(0,3.3f,0);pitch=16;distance=20f;
            CaptureConstruction("villa-ground-scaffold.png");
            FocusCraft(gutter);while(!IsFinished(gutter))ExerciseStep();
            RefreshCraftVisuals(upperGutter);Require(gutterMembers.TrueForAll(Finished)&&
                craftArt[upperGutter].starters.Count==16&&craftArt[upperGutter].starters.TrueForAll(g=>g.activeSelf),"Combined upper pour or sixteen starter bars missing");
            foreach(GameObject bar in craftArt[upperGutter].starters){
                Bounds b=bar.GetComponent<Renderer>().bounds;
                Require(Mathf.Abs(b.min.y-UpperSlabTop)<.001f&&
                    Mathf.Abs(b.size.y-.5f)<.001f,
                    "Upper starters must extend 50 cm");
            }
            CaptureConstruction("villa-upper-gutter-starters.png");
            SaveData upperOld=Snapshot();foreach(Part p in gutterMembers)upperOld.parts.Remove(p.id);
            upperOld.work.Add(new WorkRecord(gutterMembers[0].id,2,3));
            UpgradeUpperGutterSave(upperOld);Require(Valid(upperOld),"Old upper slab save did not migrate to combined pour");
            ApplySnapshot(upperOld);
            Part roof=parts.Find(p=>p.go.name=="整体混凝土坡屋面 · 一体浇筑");BuildPrerequisites(roof);
            activeCraft=null;working=-1;craftCategory=1;showTasks=false;
            RebuildTaskCache();entryBase=Snapshot();
            Require(ConcreteEntryVisible&&concreteEntries.Contains(roof),
                "Ready roof has no visible entry with task list closed");

            foreach(Part d in parts.FindAll(IsDrain)){
                Require(concreteEntries.Contains(d)&&StartConcreteEntry(d)&&
                    ConcretePanelVisible,"Drain has no panel entry");
                // A short touch must not install it; two uninterrupted seconds do.
                AdvanceDrain(d,true,1f);
                Require(!d.done,"Drain completed before two seconds");
                AdvanceDrain(d,false,0f);
                Require(drainProgress==0f,"Drain release did not reset progress");
                AdvanceDrain(d,true,2f);
                Require(d.done&&d.members.Count==2&&d.members.TrueForAll(p=>p.done),
                    "Combined drain installation failed");
            }

            Require(StartConcreteEntry(roof)&&activeCraft==roof&&ConcretePanelVisible,"Roof entry did not open construction panel");
            CraftArt roofArt=craftArt[roof];
            Require(roofArt.props.TrueForAll(b=>b.transform.position.y>UpperSlabTop+.5f),"Roof supports must stand above second-floor slab");
            Require(roofArt.forms.Count==6&&roofArt.forms.TrueForAll(b=>b.name.StartsWith("屋顶模板 · ")),"Roof needs six panels with timber edges");
            for(int i=0;i<6;i++){Require(roofArt.formRegions[i]==i,"Roof form region mismatch");
                Vector3[] fv=roofArt.forms[i].GetComponent<MeshFilter>().sharedMesh.vertices;
                Require(fv.Length==(i<4?8:6),"Roof panel polygon mismatch");
                for(int v=0;v<fv.Length/2;v++)Require(Mathf.Abs(fv[v].y-(RoofY(fv[v].x,fv[v].z)-FloorSlabThickness))<.0001f&&
                    Mathf.Abs(fv[v].y-fv[v+fv.Length/2].y-.02f)<.0001f,"Roof panel slope or thickness mismatch");}
            Require(roofArt.bars.Count>20&&roofArt.bars.TrueForAll(b=>b.name=="主筋"),"Roof steel missing above slab");
            Require(roofArt.fills.Count==roof.members.Count&&roofArt.fills.TrueForAll(b=>b.name=="浇筑混凝土"),"Roof concrete must follow all slope members");
            ApplyCraftPoint(0);Require(roofArt.props[0].activeInHierarchy,"First roof support invisible");
            CaptureConstruction("villa-roof-support-fixed.png");
            ExerciseStep();Require(PointCount(roof)==6,"Roof form installation needs six targets");
            for(int i=0;i<5;i++){Require(ApplyCraftPoint(i)&&roof.step==1,"Roof form advanced too early");Require(roofArt.forms[i].activeSelf,"Installed roof panel invisible");}
            Require(roof.mask==31,"Roof form mask lost fifth panel");SaveData half=Snapshot();
            Require(Valid(half),"Roof six-panel progress failed validation");
            ApplySnapshot(half);activeCraft=roof;Require(ApplyCraftPoint(5)&&roof.step==2,"Sixth roof panel did not complete forms");
            Debug.Log("ROOF_SIX_FORMS_OK");
            ExerciseStep();CaptureConstruction("villa-roof-rebar.png");

            Require(ApplyCraftPoint(0)&&!ApplyCraftPoint(0)&&roof.mask==1,"Roof pour panel duplicate or missing input");
            partialPour=Snapshot();
            while(!IsFinished(roof))ExerciseStep();
            Require(parts.FindAll(p=>p.go.name=="整体混凝土坡屋面 · 一体浇筑")
                .Count==1,"Concrete still split by face");
            RefreshCraftVisuals(upperGutter);Require(craftArt[upperGutter].starters.TrueForAll(g=>!g.activeSelf),"Roof should conceal upper starters");
            Require(gutter.members.TrueForAll(p=>p.done)&&roof.members.TrueForAll(p=>p.done),"Whole cast left unfinished faces");
            decorationBaseline=Snapshot();
            Require(roofBed.members.TrueForAll(p=>!p.renderer.enabled)&&!StartConcreteEntry(roofBed),
                "Removed bedding still visible or selectable");
            Part directTile=parts.Find(p=>p.go.name=="陶土瓦"&&!p.supports.Exists(IsTile));
            Require(directTile!=null&&!directTile.supports.Exists(BedOrWaterproof)&&directTile.supports.Exists(Finished),
                "Tiles must unlock directly after concrete roof");
            Require(WorkerTileCandidates().Exists(w=>w.id==directTile.id),
                "Worker tiles still require bedding");
            directTiling=Snapshot();
            Require(parts.TrueForAll(NoBedOrWaterproofSupport),"Waterproof still gates construction");
            Require(parts.FindAll(p=>p.go.name=="层间腰线 · 上下沿整体安装").TrueForAll(Decoration),"Waist bands remain structural");
            Require(parts.FindAll(Omitted).TrueForAll(p=>!Finished(p)),"Waterproof still selectable");

            decorationWork=false;craftCategory=1;RebuildTaskCache();
            Require(taskCandidates.Count>8&&taskCandidates.TrueForAll(p=>p.stage>=3&&p.stage<=4),
                "Roof task pages missing or mixed");
            decorationWork=true;RebuildTaskCache();
            Require(!decorationWork&&!structureReady&&WorkerCoatCandidates().Count==0&&
                WorkerMarbleCandidates().Count==0,"Premature decoration bypass");
            decorationWork=false;
            Part upperTile=parts.Find(p=>p.go.name=="陶土瓦"&&p.supports.Exists(IsTile));
            Require(!CompleteCraft(upperTile),"Upper roof tile bypassed lower row");
            BuildPrerequisites(upperTile);ExerciseCraft(upperTile);
            Part ridge=parts.Find(p=>p.go.name=="正脊瓦");
            Require(!CompleteCraft(ridge),"Ridge allowed before roof tiling");
            Part cap=parts.Find(p=>p.go.name=="正脊端部封口");
            Require(!CompleteCraft(cap),"Cap allowed before ridge");
            int firstTiles=AutoFinishWork(true);
            Require(firstTiles>0&&firstTiles<=1000,"Automatic tiling batch cap");
            while(parts.Exists(p=>p.go.name=="陶土瓦"&&!IsFinished(p))){int nextTiles=AutoFinishWork(true);
                Require(nextTiles>0&&nextTiles<=1000,"Roof continuation batch cap");}
            Require(AutoFinishWork(true)==0,"Repeated auto tiling added work");
            for(int guard=0;guard<50&&!structureReady;guard++){
                foreach(Part p in parts)if(!Decoration(p)&&p.owner==null&&Available(p,0))
                    if(p.brick)Complete(p.id);else CompleteCraft(p);
                Refresh();}
            Require(structureReady&&decorationWork,"Structure completion did not unlock decoration");
            Part rail=parts.Find(p=>p.go.name=="干挂竖龙骨");BuildPrerequisites(rail);ExerciseCraft(rail);
            Part clip=parts.Find(p=>p.go.name=="不锈钢挂件");ExerciseCraft(clip);
            Part marble=parts.Find(p=>p.go.name=="大理石干挂板");BuildPrerequisites(marble);
            // The stone is an independent decoration and opens from the facade panel itself.
            SelectCraft(marble);FocusCraft(marble);ExerciseStep();Require(!marble.done,"Stone finished without hanging");
            ExerciseStep();ExerciseStep();
            Require(!marble.done,"Stone finished before locking");
            ExerciseStep();Require(marble.done&&!RemovePart(clip.id),"Stone support removable");
            viewLayer=2;CaptureConstruction("villa-facade-frame.png");viewLayer=0;
            int cladded=parts.FindAll(FacadeCladding).Count;
            int marbleSlots=parts.FindAll(FacadeWorkLeft).Count;
            int first=AutoFinishWork(false);
            Require(first==Mathf.Min(1000,marbleSlots),"Automatic marble first batch cap");
            while(parts.Exists(FacadeWorkReady)){int next=AutoFinishWork(false);
                Require(next>0&&next<=1000,"Marble continuation batch cap");}
            Require(AutoFinishWork(false)==0,"Repeated auto marble added work");
            Require(parts.FindAll(FacadeCladding).Count==cladded&&Valid(Snapshot()),
                "Finish cheats changed structure or broke support/save rules");
            decorationWork=false;activeCraft=null;
            int rounds=0;while(parts.Exists(p=>!p.done)){
                int before=parts.FindAll(p=>p.done).Count;
                foreach(Part p in parts)if(p.owner==null&&!IsFinished(p)&&Available(p,0))
                    if(p.brick){if(!p.small)Complete(p.id);} else CompleteCraft(p);
                Require(parts.FindAll(p=>p.done).Count>before&&++rounds<50,"Dependency graph deadlock");}

            // The claim screen pays the deferred construction-process experience.
            SiteDayState reward=new SiteDayState{experience=0};
            CollectProcessRewards().Pay(reward);
            Require(reward.rewards.Contains("process:villa:backfill")&&
                reward.rewards.Contains("process:villa:compact"),"Soil process rewards missing");
            Require(reward.rewards.Contains("process:villa:concrete:"+slab.id+":1")&&
                reward.rewards.Contains("process:villa:concrete:"+roof.id+":3"),"Form/pour process rewards missing");
            int rewardValue=reward.experience;
            CollectProcessRewards().Pay(reward);Require(reward.experience==rewardValue,"Repeated refresh farms experience");
            reward=JsonUtility.FromJson<SiteDayState>(JsonUtility.ToJson(reward));reward.NextDay(false);
            CollectProcessRewards().Pay(reward);Require(reward.experience==rewardValue,"Load/next day repeats process reward");
            var serial=new ProcessRewards();serial.Add("test:form",true,400);serial.Add("test:form",false,400);
            var serialReward=new SiteDayState{experience=0};serial.Pay(serialReward);
            Require(serialReward.experience==0,"Partial group rewards early");
            var groups=new ProcessRewards();groups.Add("test:form",true,400);groups.Add("test:fill",true,200);
            groups.Pay(serialReward);Require(serialReward.experience==600,"Process reward values incorrect");
            // Lintels follow the same rule: intermediate work is rewardless.
            var casting=new FormworkPlan.State();
            var lintel=new LintelCasting.Job{id=LintelCasting.Specs[0].id,rebar=true,pour=.5f};
            casting.lintels.Add(lintel);
            var lintelReward=new SiteDayState{experience=0};
            var lintelProcess=new ProcessRewards();lintelProcess.Lintels(casting,"test");lintelProcess.Pay(lintelReward);
            Require(lintelReward.experience==0,"Unfinished lintel paid intermediate rewards");
            // A completed pour waits for curing and cannot be purchased yet.
            lintel.pour=1f;casting.coins=1000;
            Require(!LintelCasting.BuyFinished(casting,lintel.id)&&casting.coins==1000&&!lintel.stripped,
                "Poured lintel purchase bypasses curing or spends coins");
            var lintelPour=new ProcessRewards();lintelPour.Lintels(casting,"test");lintelPour.Pay(lintelReward);
            Require(lintelReward.experience==200,"Finished lintel must pay exactly 200");
            lintel.stripped=true;lintel.delivered=true;
            var lintelDone=new ProcessRewards();lintelDone.Lintels(casting,"test");lintelDone.Pay(lintelReward);
            Require(lintelReward.experience==200,"Lintel installation paid twice");
            Require(!reward.rewards.Contains("process:villa:concrete:"+slab.id+":0")&&
                !reward.rewards.Contains("process:villa:concrete:"+slab.id+":2")&&
                !reward.rewards.Contains("process:villa:concrete:"+slab.id+":5")&&
                !reward.rewards.Contains("process:villa:concrete:"+slab.id+":6"),
                "Concrete intermediate steps still reward experience");

            // The rebar number check restores the roof's own state afterwards.
            int savedMask=roof.mask,savedStep=roof.step;
            roof.step=2;roof.mask=0;Vector2[] numbered=HandlePoints(roof);
            for(int i=0;i<numbered.Length;i++)
                Require(RebarNumberAt(roof,numbered[i])==i,"Rebar number hit target mismatch");
            roof.mask=1;Require(RebarNumberAt(roof,numbered[0])==-1,"Finished rebar number still selectable");
            roof.mask=savedMask;roof.step=savedStep;
            Debug.Log("REBAR_NUMBERS_OK");
            Debug.Log("PROCESS_REWARDS_OK");

            var waistBands=parts.FindAll(p=>p.go.name=="层间腰线 · 上下沿整体安装");
            Require(waistBands.Count==4,"Waist bands must have one task per facade");
            foreach(Part b in waistBands)
                Require(b.craft==Craft.Install&&b.members.Count==2&&
                    b.members.TrueForAll(p=>p.go.name.StartsWith("层间腰线"))&&b.members[1].owner==b,
                    "Upper/lower waist bands did not install together");
            Require(waistBandTargets.Count==4,"Waist band hint cache");
            foreach(Part waistBand in waistBands){
                Rect lo=WaistBandHandle(waistBand,0),hi=WaistBandHandle(waistBand,1);
                Require(lo.width==108f&&lo.height==38f&&!lo.Overlaps(hi),
                    "Waist band targets too small or overlapping");
            }
            // Test the visible hint itself through corner, centre and far-edge clicks.
            Part band=waistBands[0];
            foreach(Part member in band.members)member.done=false;band.step=0;band.mask=0;Refresh();
            Require(SelectCraft(band),"Waist band could not be selected");
            int hintGuard=0;
            while(!band.done&&hintGuard++<8){
                Rect lo=WaistBandHandle(band,0),hi=WaistBandHandle(band,1);
                Require(!ClickWaistBandHandle(new Vector2(-1000f,-1000f)),"Outside band hint accepted");
                Require(ClickWaistBandHandle(new Vector2(lo.x+2f,lo.y+2f)),"Band hint corner not clickable");
                Require(!ClickWaistBandHandle(lo.center),"Completed band handle repeated");
                Require(ClickWaistBandHandle(new Vector2(hi.xMax-2f,hi.yMax-2f)),"Band hint far edge not clickable");
            }
            Require(band.done&&band.members.TrueForAll(p=>p.done),"Band hint did not install both layers");
            Debug.Log("WAIST_BAND_HINTS_OK");

            SaveData oldLayout=Snapshot();oldLayout.version=6;Require(!Valid(oldLayout),"Old layout IDs accepted as new bricks");
            RefreshCraftVisuals(slab);Require(art.starters.TrueForAll(g=>!g.activeSelf),"Finished upper columns leave exposed starters");

            SaveData save=Snapshot();Require(Valid(JsonUtility.FromJson<SaveData>(JsonUtility.ToJson(save))),"Full roundtrip failed");
            save.parts.Add(0);Require(!Valid(save),"Duplicate accepted");

            SaveData orphanTile=new SaveData();orphanTile.parts.Add(upperTile.id);
            Require(!Valid(orphanTile),"Unsupported tile save accepted");

            RebuildTaskCache();
            Require(decorationWork&&taskCandidates.TrueForAll(Decoration),
                "Completed structure did not stay in decoration phase");
            decorationWork=true;RebuildTaskCache();
            Require(taskCandidates.TrueForAll(Decoration),"Structure mixed with decoration tasks");
            decorationWork=false;
            // Once a facade is faced, its install rail cannot be removed.
            Require(!RemovePart(rail.id),"Completed facade allowed rail removal");

            viewLayer=1;foreach(Part p in parts)if(!Omitted(p))RefreshCraftVisuals(p);
            Require(slab.renderer.enabled&&slab.members.TrueForAll(p=>p.renderer.enabled)&&
                art.bars.TrueForAll(g=>!g.activeSelf),"Structure inspection must retain concrete without exposed steel");
            viewLayer=3;foreach(Part p in parts)if(!Omitted(p))RefreshCraftVisuals(p);
            Require(!slab.renderer.enabled&&slab.members.TrueForAll(p=>!p.renderer.enabled)&&
                art.bars.Exists(g=>g.activeSelf),"Steel inspection must expose reinforcement through concrete");
            viewLayer=2;foreach(Part p in parts)if(!Omitted(p))RefreshCraftVisuals(p);
            Require(rail.renderer.enabled&&parts.FindAll(FacadeCladding).TrueForAll(
                p=>!p.renderer.enabled),"Fastener inspection must hide cladding and retain rails");

            bulkTesting=false;activeCraft=null;preview=false;viewLayer=0;showGuides=false;
            focus=new Vector3(0,3.3f,0);yaw=25;pitch=24;distance=19;Refresh();
            CaptureConstruction("villa-complete.png");yaw=205;CaptureConstruction("villa-rear.png");
            focus=new Vector3(3.7f,3.3f,1.7f);yaw=-90;pitch=10;distance=9;
            CaptureConstruction("villa-wall-drain.png");
            focus=new Vector3(1.3f,7.6f,-1.1f);yaw=25;pitch=50;distance=6;
            CaptureConstruction("villa-tile-joints.png");
            focus=new Vector3(0,3.3f,0);distance=19;pitch=24;yaw=25;CameraPosition();

            File.WriteAllText(report,"PASS: "+parts.Count+" components; prebuilt layered foundation, six interior / sixteen exterior zones, numeric labels, fill/compaction, backfill gating/undo/save migration; 12 cm slab, wall-top clearance, 29–32 cm ring beams, sixteen 50 cm starter bars and undo/load lifecycle; alternating 240 mm bond, 10 mm center joint, modular cuts, eight non-overlapping columns and ring beams, ready brick frames; external slab shutters on both floors, closed slab shutters, progressive formwork/rebar, partial tying save and undo, straight underground drains, single eave concrete face, wall-fixed drains, split interlocking roof tiles, grounded scaffold, no slab levelling, whole roof bedding, visible roof entry, waterproof removed, decorative bands, concrete panel clicks, whole gutter/roof casting, separate decoration, click steps, cached task pages, manual masonry, 10% and cheat, partial save/load, v8 save with v7 migration, support undo and openings.");
            notice="施工规则验证完成。";ApplySnapshot(slabPour);
            Part pourSlab=parts.Find(p=>p.go.name=="一层圈梁、构造柱与楼板 · 现浇施工");
            SelectCraft(pourSlab);FocusCraft(pourSlab);
            panelScroll=new Vector2(0f,220f);showGuides=false;
            Refresh();
            }
        catch(Exception ex){Debug.LogException(ex);File.WriteAllText(report,"FAIL: "+ex);Application.Quit(1);yield break;}

        // Show the complete task list on the roof.
        ApplySnapshot(decorationBaseline);
        decorationWork=false;activeCraft=null;craftCategory=1;showTasks=true;
        showGuides=true;panelScroll=Vector2.zero;
        Refresh();FocusCraft(parts.Find(p=>p.go.name=="天沟内侧屋面支承 · 宽240 高300"));
        yield return new WaitForSeconds(1.0f);

        int frames=0;float total=0,longest=0;
        for(int i=0;i<120;i++){
            yield return null;
            float dt=Time.unscaledDeltaTime;
            if(Application.isFocused)frames++;total+=dt;longest=Mathf.Max(longest,dt);
            }
        int maskedRenderers=0;
        foreach(GameObject batch in masonryBatches)
            if(batch!=null&&batch.activeSelf)maskedRenderers+=batch.GetComponentsInChildren<Renderer>().Length;
        // Fifty repeated cache builds measure worst-case mid-frame work.
        var timer=System.Diagnostics.Stopwatch.StartNew();
        for(int cache=0;cache<50;cache++)RebuildTaskCache();
        timer.Stop();
        File.WriteAllText(Path.Combine(Application.dataPath,"../villa-performance.txt"),
            string.Format("Roof with task list: {0:F1} FPS average; max frame {1:F1} ms; task cache rebuild {2:F2} ms; {3} tasks, 8 per page; completed masonry renderers {4}; focused frames {5}/120.",
            120/total,longest*1000,timer.Elapsed.TotalMilliseconds/50,taskCandidates.Count,maskedRenderers,frames));
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(Path.Combine(Application.dataPath,"../villa-roof-tasks.png"));
        yield return new WaitForSeconds(.3f);

        // Then capture the dedicated annular entry with the list closed.
        ApplySnapshot(entryBase);
        activeCraft=null;showTasks=false;craftCategory=1;panelScroll=Vector2.zero;
        Refresh();FocusCraft(parts.Find(p=>p.go.name=="整体混凝土坡屋面 · 一体浇筑"));
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(Path.Combine(Application.dataPath,"../villa-roof-entry.png"));
        yield return new WaitForSeconds(.3f);

        // After a partial pour a reload continues at its current target.
        ApplySnapshot(partialPour);
        SelectCraft(parts.Find(p=>p.go.name=="整体混凝土坡屋面 · 一体浇筑"));
        FocusCraft(activeCraft);showTasks=false;panelScroll=Vector2.zero;
        Refresh();
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(Path.Combine(Application.dataPath,"../villa-roof-pour-ui.png"));
        yield return new WaitForSeconds(.3f);

        ApplySnapshot(directTiling);
        Part freshRoof=parts.Find(p=>p.go.name=="整体混凝土坡屋面 · 一体浇筑");SelectCraft(freshRoof);
        FocusCraft(freshRoof);
        Refresh();
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(Path.Combine(Application.dataPath,"../villa-direct-tiling.png"));
        yield return new WaitForSeconds(.3f);

        ApplySnapshot(slabPour);SelectCraft(parts.Find(p=>p.go.name=="楼层圈梁"));
        FocusCraft(activeCraft);showTasks=false;showGuides=false;Refresh();
        yield return new WaitForSeconds(1.0f);
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(Path.Combine(Application.dataPath,"../villa-ui.png"));
        yield return new WaitForSeconds(.5f);
        Application.Quit();
        }
    }
}
