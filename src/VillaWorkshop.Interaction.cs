using System; using System.Collections.Generic; using System.Linq; using System.IO;
using UnityEngine; using UnityEngine.Rendering.Universal; using UnityEngine.SceneManagement;
namespace Brickwork { public partial class VillaWorkshop:MonoBehaviour{
 public bool FloorCanEdit(out string why){var c=CurrentFloorConcrete;
 if(c==null||!SupportsReady(c)){why=materials.floor==1?"先完成二层墙体和过梁，再搭设二层楼板支模。":
 "先完成一层墙体、过梁和基础回填夯实，再搭设楼板支模。";return false;}
 // Step 3 and above means pouring has started.
 if(IsFinished(c)||c.step>=3){why="楼板已经进入浇筑，不能再修改支模。";return false;}
 why="搭脚手架 → 支撑木条 → 龙骨 → 模板";return true;}
 public void OpenVillaTool(int tool){if(tool==8&&!GameplayTuning.Current.showCheatTools)return;
 if(tool==1||tool==2||tool==3||tool==6){EnterMaterialTool(tool);return;}
 CancelCraft();CancelMasonry();villaTool=tool;if(tool!=9&&tool!=10){preview=false;showGuides=tool==0||tool==4||tool==5;}Refresh();}
 void EnterMaterialTool(int tool){
  if(tool==6&&!MaterialCanEdit(FormworkPlan.Kind.Scaffold,out notice))return;
  // The request is kept when the yard is not live yet, and cleared only after the hand-off.
  requestedMaterialTool=tool;
  if(!materialWorkshop||!materialWorkshop.LiveReady)return;
  CancelCraft();CancelMasonry();villaTool=-1;showGuides=false;Refresh();
  // This workshop and its camera stop while the yard runs. ReturnFromMaterials turns them back on.
  view.gameObject.SetActive(false);enabled=false;materialWorkshop.ResumeVilla(tool);
  requestedMaterialTool=-1;
 }
 /// <summary>
 /// Re-entering goes through OpenVillaTool, so the cheat-tool guard applies again.
 /// </summary>
 public void ReturnFromMaterials(int tool){enabled=true;view.gameObject.SetActive(true);OpenVillaTool(tool);}
 public bool AcceptMaterials(FormworkPlan.State next){if(next.floor!=materials.floor||!FormworkPlan.Valid(next)){notice="材料或支承关系校验失败。";return false;}
 materials=FormworkPlan.Clone(next);SyncManualMaterials();Refresh();if(!testing)Save();return true;}
 void SyncManualMaterials(){
  FormworkPlan.ActiveFloor=materials.floor;
  // Coverage is compared to just under 1 to absorb float error.
  manualFloor=materials;manualFloorReady=FormworkPlan.CoverageIncludingGaps(materials)>.9999f;
  var currentSlab=CurrentFloorConcrete;
  if(currentSlab!=null&&!IsFinished(currentSlab)&&SupportsReady(currentSlab)&&currentSlab.step<=2){
   // A complete manual layout moves the slab straight to step 2. An incomplete one sends it back
   // to step 0. Slabs past step 2, finished slabs or unsupported slabs are left alone.
   if(manualFloorReady){if(currentSlab.step<2){currentSlab.step=2;currentSlab.mask=0;}}
   else{currentSlab.step=0;currentSlab.mask=0;}
  }
 }
 public bool CheatFirstFloor(){
  if(!LiveMaterials||materials.floor!=0||IsFinished(FirstFloorConcrete)||!SupportsReady(FirstFloorConcrete)){
   notice="请先完成一楼墙体、过梁和基础回填，再跳过一楼楼板施工。";return false;}
  // The forced readiness flag is only kept when completion succeeds.
  CancelCraft();CancelMasonry();bool was=manualFloorReady;manualFloorReady=true;
  if(!CompleteCraft(FirstFloorConcrete)){manualFloorReady=was;return false;}
  notice="作弊完成一楼楼板：支模、浇筑、拆模已跳过，材料归还材料场。";if(!testing)Save();return true;}
 public bool CheatSecondFloor(){
  if(!LiveMaterials||materials.floor!=1||!IsFinished(FirstFloorConcrete)||IsFinished(upperGutter)||!SupportsReady(upperGutter)){
   notice="请先完成二楼墙体和过梁，再跳过二楼楼板施工。";return false;}
  CancelCraft();CancelMasonry();bool was=manualFloorReady;int day=upperGutter.pouredDay;
  // The pour day is set two days back so curing counts as done when completion runs. It is
  // restored, together with the readiness flag, if completion fails.
  manualFloorReady=true;upperGutter.pouredDay=(siteDay?siteDay.state.day:0)-2;
  if(!CompleteCraft(upperGutter)){manualFloorReady=was;upperGutter.pouredDay=day;return false;}
  notice="作弊完成二楼楼板与天沟：支模、浇筑、养护和拆模已跳过，材料归还材料场。";if(!testing)Save();return true;}
 void ReturnFloorMaterialsToYard(){
  if(!LiveMaterials)return;
  foreach(var p in materials.pieces)if(p.placed){p.placed=false;p.yardSet=false;p.yardHeight=0;}
  // Once the first slab is finished, the returned stock is arranged for the upper floor.
  if(IsFinished(FirstFloorConcrete))materials.floor=1;
  FormworkPlan.ActiveFloor=materials.floor;FormworkPlan.ArrangeNewStock(materials);FormworkPlan.SettleYard(materials);SyncManualMaterials();
  materialWorkshop.RestoreVillaStock();
 }
 /// <summary>
 /// Casts match when all three dimensions agree within 0.001.
 /// </summary>
 static bool CastMatches(int source,int destination){LintelCasting.Spec a=LintelCasting.Definition(source),b=LintelCasting.Definition(destination);return a!=null&&b!=null&&Mathf.Abs(a.length-b.length)<.001f&&Mathf.Abs(a.width-b.width)<.001f&&Mathf.Abs(a.height-b.height)<.001f;}
 public List<CastDestination> CastDestinations(int source){var r=new List<CastDestination>();foreach(var kv in castSlots){var p=kv.Value;if(!p.done&&CastMatches(source,kv.Key))r.Add(new CastDestination{id=kv.Key,at=p.centre,size=p.size,ready=SupportsReady(p),name=LintelCasting.Definition(kv.Key).name});}return r;}
 bool CastPrepared(Part p){
  if(!LiveMaterials||testing&&!liveIntegrationTest||!p.lintel)return true;
  // Only lintels need a cast that has been stripped, not delivered and matching in size. Any other
  // part counts as prepared, as does every part when live materials are off or the test is not a
  // live test.
  foreach(var kv in castSlots)if(kv.Value==p)return materials.lintels.Exists(j=>j.stripped&&!j.delivered&&CastMatches(j.id,kv.Key));return false;
 }
 public bool InstallCast(FormworkPlan.State state,int id){return InstallCast(state,id,id);}
 public bool InstallCast(FormworkPlan.State state,int id,int destination){
  LintelCasting.Job source=LintelCasting.Find(state,id);if(source==null||!source.stripped||source.delivered||!CastMatches(id,destination)||!castSlots.TryGetValue(destination,out Part p)||p.done||!SupportsReady(p))return false;
  // The change is checked on a clone first, so the live state is only changed once validation
  // passes.
  var next=FormworkPlan.Clone(state);LintelCasting.Job stock=LintelCasting.Find(next,id);
  stock.delivered=true;stock.installedSlot=destination;
  if(!FormworkPlan.Valid(next)){notice="过梁安装未提交：材料状态校验失败。";return false;}
  source.delivered=true;source.installedSlot=destination;materials=next;
  if(siteDay) siteDay.RewardLintel("villa",destination);
  p.done=true;p.step=LastStep(p);p.mask=0;p.go.transform.position=p.centre;history.Push(p.id);
  ReconcileSmall();SyncManualMaterials();Refresh();if(!testing)Save();return true;
 }
 bool OpenWorldMaterials(){
  if(activeCraft!=null||!LiveMaterials||OverUI()||!Input.GetMouseButtonDown(0)||Input.GetMouseButton(1)||Input.GetMouseButton(2))return false;
  RaycastHit h;if(!FormworkWorkshop.TryVisibleMaterialHit(view.ScreenPointToRay(Input.mousePosition),out h))return false;
  var cast=h.collider.GetComponentInParent<LintelTarget>();var stock=h.collider.GetComponentInParent<FormworkPieceView>();
  if(cast){int job=cast.job;EnterMaterialTool(1);materialWorkshop.SelectWorldCast(job);return true;}
  if(stock){int id=stock.id;var m=materials.pieces.Find(q=>q.id==id);if(m==null)return false;
   EnterMaterialTool(m.placed?6:2);if(materialWorkshop.enabled)materialWorkshop.TakeWorldStock(id);return true;}
  if(h.collider.GetComponentInParent<CottageSawBenchMarker>()){EnterMaterialTool(3);return true;}
  return false;
 }
 void RestartVilla(){materials=new FormworkPlan.State{coins=12000};floorFormworkKey=null;if(materialWorkshop)materialWorkshop.ForgetVilla();File.Delete(SavePath);Selected=true;SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);}
 void InitMasonry(){mortar=WorkshopArt.Lit("Villa lime mortar",new Color(.64f,.62f,.56f),.85f);brickMaterials=new Material[6];for(int i=0;i<6;i++)brickMaterials[i]=WorkshopArt.Brick(i);sound=gameObject.AddComponent<WorkshopSound>();wetBed=WorkshopArt.Box("正在铺设的砂浆",Vector3.zero,Vector3.one,mortar,transform);Destroy(wetBed.GetComponent<Collider>());wetBed.SetActive(false);}
 static List<Rect> OpeningsFor(int side,int floor){var list=new List<Rect>();
  if(side==0){if(floor==0){list.Add(new Rect(.5f,.24f,2f,2.5f));list.Add(new Rect(-2.5f,1.24f,1f,1f));}else{list.Add(new Rect(-2.5f,4.24f,1f,1f));list.Add(new Rect(1.5f,4.24f,1f,1f));}}
  if(side==1)foreach(float x in floor==0?new[]{-2.25f,-.75f,.75f,2.25f}:new[]{-2.25f,2.25f})list.Add(new Rect(x-.25f,floor==0?1.24f:4.24f,.5f,1f));
  float baseY=floor==0?.24f:3.33f;
  // Each opening edge is snapped to the nearest whole course above the wall base (0.24 on the
  // ground floor, 3.33 upstairs), so openings always start and end on a brick joint. An edge 1.00
  // above the base becomes round(1.00 / CourseHeight) courses, times CourseHeight.
  for(int i=0;i<list.Count;i++){Rect r=list[i];float lo=baseY+Mathf.Round((r.yMin-baseY)/CourseHeight)*CourseHeight;float hi=baseY+Mathf.Round((r.yMax-baseY)/CourseHeight)*CourseHeight;list[i]=new Rect(r.xMin,lo,r.width,hi-lo);}
  return list;}
 static bool IntersectsXZ(Bounds a,Bounds b){return Mathf.Min(a.max.x,b.max.x)-Mathf.Max(a.min.x,b.min.x)>.001f&&Mathf.Min(a.max.z,b.max.z)-Mathf.Max(a.min.z,b.min.z)>.001f;}
 /// <summary>
 /// The panel is split along its longer horizontal side into pieces about 0.5 wide, with at least
 /// one. A 1.2 span gives round(2.4) = 2 columns of 0.6.
 /// </summary>
 void FinishPanel(Vector3 pos,Vector3 size){bool along=size.x>=size.z;float span=along?size.x:size.z;float lo=pos.y-size.y/2,hi=pos.y+size.y/2;int columns=Mathf.Max(1,Mathf.RoundToInt(span/.5f));
  // Plaster bands follow a 0.5 grid anchored at 3.24. The first index is floored so a panel
  // starting below 3.24 still gets its partial band. For example, lo = 3.0 gives joint -1, whose
  // 2.74–3.24 band is clipped to 3.0–3.24.
  for(int joint=Mathf.FloorToInt((lo-3.24f+.0001f)/.5f);3.24f+joint*.5f<hi-.0001f;joint++)
   for(int column=0;column<columns;column++){float y0=Mathf.Max(lo,3.24f+joint*.5f),y1=Mathf.Min(hi,3.24f+(joint+1)*.5f);if(y1-y0<.0001f)continue;Vector3 scale=size;scale.y=y1-y0;if(along)scale.x/=columns;else scale.z/=columns;
    Vector3 local=pos+(along?Vector3.right:Vector3.forward)*(-span/2+span/columns*(column+.5f));local.y=(y0+y1)/2;GameObject p=Box("二楼外墙抹灰饰面",local,scale,plaster,-1);Destroy(p.GetComponent<Collider>());upperFinish.Add(p);p.SetActive(false);}}
 void FinishMasonrySetup(){foreach(Part p in parts){p.centre=p.go.transform.position;p.size=p.go.transform.localScale;hitIds[p.go]=p.id;}
  foreach(Part p in parts)if(p.stage==1&&!p.brick&&!p.lintel&&p.supports.Count==0)foreach(Part q in masonry)if(q.stage==1)p.supports.Add(q);}
 bool Available(Part p,int stage=0){if(Decoration(p)&&!structureReady)return false;if(Omitted(p)||p.owner!=null||IsFinished(p)||!CastPrepared(p))return false;foreach(Part s in p.supports)if(!s.done)return false;return true;}
 void EnsureBed(Part p){if(Omitted(p)||!p.brick||p.bed)return;Vector3 s=p.size;s.y=.01f;p.bed=WorkshopArt.Box("砖底灰缝",p.centre-Vector3.up*(p.cell.size.y/2),s,mortar,transform);Destroy(p.bed.GetComponent<Collider>());}
 /// <summary>
 /// The inverted range (min 1, max 0) lets the first SpreadMortar stroke set both ends. A brick
 /// lifted for pressing is returned to its centre.
 /// </summary>
 void CancelMasonry(){if(working>=0){Part p=parts[working];p.go.transform.position=p.centre;}working=-1;phase=BrickPhase.Mortar;press=0;hold=0;spreadMin=1;spreadMax=0;if(wetBed)wetBed.SetActive(false);Refresh();}
 void SetInstant(bool value){CancelCraft();CancelMasonry();instant=value;notice=value?"瞬间完成已开启：单击可施工砖或构件，仍检查支承。":"正常砌墙：拖动铺浆 → 松开单击放砖 → 按住压实。";}
 bool InstantPart(int id){if(!instant||id<0||id>=parts.Count)return false;return parts[id].brick?Complete(id):CompleteCraft(parts[id]);}
 bool BeginMortar(int id){if(siteDay&&!siteDay.CanPlayer()){notice=string.Format("今天已砌满{0}块，请到任务中选择明天再来。",SiteDayState.DailyLimit);return false;}if(id<0||id>=parts.Count||!parts[id].brick||parts[id].small||!Available(parts[id],0))return false;CancelMasonry();working=id;phase=BrickPhase.Mortar;spreadMin=1;spreadMax=0;return true;}
 /// <summary>
 /// Each stroke widens the covered range by 0.2875 on either side of the pointer, clamped to 0..1.
 /// The brick is ready once at least 95% of its length is covered. The wet bed is drawn at least 3%
 /// wide so it stays visible after the first stroke.
 /// </summary>
 void SpreadMortar(float x){if(working<0||phase!=BrickPhase.Mortar)return;spreadMin=Mathf.Min(spreadMin,Mathf.Clamp01(x-.2875f));spreadMax=Mathf.Max(spreadMax,Mathf.Clamp01(x+.2875f));Part p=parts[working];bool along=p.alongX;float span=along?p.size.x:p.size.z;Vector3 local=p.size;local.y=.012f;if(along)local.x=span*Mathf.Max(.03f,spreadMax-spreadMin);else local.z=span*Mathf.Max(.03f,spreadMax-spreadMin);wetBed.SetActive(true);wetBed.transform.localScale=local;wetBed.transform.position=p.centre-Vector3.up*(p.cell.size.y/2-.006f)+(along?Vector3.right:Vector3.forward)*(((spreadMin+spreadMax)/2)-.5f)*span;if(spreadMax-spreadMin>=.95f){phase=BrickPhase.Place;notice="砂浆铺好了。松开鼠标，再单击放砖。";}}
 bool PlaceBrick(){if(working<0||phase!=BrickPhase.Place)return false;phase=BrickPhase.Press;press=0;Part p=parts[working];p.go.transform.position=p.centre+Vector3.up*.022f;Refresh();sound.Play(false,false);return true;}
 void PressBrick(float seconds){if(working<0||phase!=BrickPhase.Press)return;press=Mathf.Clamp01(press+seconds/BrickPressSeconds);Part p=parts[working];p.go.transform.position=p.centre+Vector3.up*.022f*(1-press);if(press>=1){Complete(working);CancelMasonry();sound.Play(false,!masonry.Exists(q=>!Omitted(q)&&q.brick&&!q.done));notice="已压实。可继续向上砌，也可以换一面墙。";}}
 /// <summary>
 /// The removal package grows until no more changes occur. Any finished small part resting on a
 /// part already in the package is added, so its supports are removed with it.
 /// </summary>
 bool RemovePart(int id){if(id<0||id>=parts.Count||!parts[id].done)return false;Part selected=parts[id].owner!=null?parts[id].owner:parts[id];List<Part> targets=selected.members??new List<Part>{selected};var package=new List<Part>(targets);bool add=true;while(add){add=false;foreach(Part small in masonry)if(small.small&&small.done&&!package.Contains(small))foreach(Part support in small.supports)if(package.Contains(support)){package.Add(small);add=true;break;}}
 // Removal is refused if a part outside the package is finished (and not small) or mid-operation
 // while resting on the package.
 foreach(Part q in parts)if(!package.Contains(q)&&((q.done&&!q.small)||q.step>0||q.mask>0))foreach(Part s in q.supports)if(package.Contains(s)){notice="上方仍有构件或未完工操作依赖，请先拆除。";return false;}
 // A stack's ToArray returns the top first, so pushing from the end keeps the surviving history in
 // its original order.
 foreach(Part q in package){q.done=false;q.step=0;q.mask=0;}int[] h=history.ToArray();history.Clear();for(int i=h.Length-1;i>=0;i--)if(!package.Contains(parts[h[i]]))history.Push(h[i]);ReconcileSmall();preview=false;Refresh();return true;}
 /// <summary>
 /// Order of picking: waist-band hints, then roof-cap hints, then the part under a direct ray hit
 /// (redirected to its owner). Last comes the nearest available brick within 20 px whose line of
 /// sight is not blocked.
 /// </summary>
 int PickPart(){var mouse=new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y);foreach(Part p in waistBandTargets)if(ShowWaistBandHint(p)&&WaistBandHint(p).Contains(mouse))return p.id;EnsureRoofCapTargets();foreach(Part p in roofCapTargets)if(ShowRoofCapHint(p)&&RoofCapHint(p).Contains(mouse))return p.id;RaycastHit hit;if(Physics.Raycast(view.ScreenPointToRay(Input.mousePosition),out hit,100)&&hitIds.TryGetValue(hit.collider.gameObject,out int id))return parts[id].owner!=null?parts[id].owner.id:id;int best=-1;float bestDistance=20;int stage=Stage;foreach(Part p in parts)if(p.brick&&!p.small&&Available(p,stage)){Vector3 screen=view.WorldToScreenPoint(p.centre);float d=Vector2.Distance(screen,Input.mousePosition);if(screen.z<=0||d>=bestDistance)continue;Vector3 toward=p.centre-view.transform.position;if(Physics.Raycast(view.transform.position,toward.normalized,out RaycastHit occluder,toward.magnitude-.015f)&&occluder.collider.gameObject!=p.go)continue;bestDistance=d;best=p.id;}return best;}
 /// <summary>
 /// The pointer is projected onto the brick's on-screen axis. It is rejected when that axis is
 /// shorter than 1 px, when the pointer is more than 35 px from it, or when it lies beyond 45% past
 /// either end. Positions that are accepted are clamped to 0..1.
 /// </summary>
 bool PointerAlongBrick(out float x){x=0;if(working<0)return false;Part p=parts[working];bool along=p.alongX;Vector3 direction=along?Vector3.right:Vector3.forward;float length=along?p.size.x:p.size.z;Vector2 a=view.WorldToScreenPoint(p.centre-direction*length/2),b=view.WorldToScreenPoint(p.centre+direction*length/2);Vector2 pointer=Input.mousePosition;Vector2 ab=b-a;float squared=ab.sqrMagnitude;if(squared<1)return false;float amount=Vector2.Dot(pointer-a,ab)/squared;if(Vector2.Distance(pointer,a+ab*Mathf.Clamp01(amount))>35||amount<-.45f||amount>1.45f)return false;x=Mathf.Clamp01(amount);return true;}
 void TickConstruction(){int hover=Input.GetKeyDown(KeyCode.Delete)||Input.GetMouseButtonDown(0)?PickPart():-1;
  if(Input.GetKeyDown(KeyCode.Delete)){CancelMasonry();RemovePart(hover);return;}
  if(instant){if(Input.GetMouseButtonDown(0))InstantPart(hover);return;}
  if(activeCraft!=null){TickCraftInput();return;}
  if(working>=0){float x;if(!PointerAlongBrick(out x))return;if(phase==BrickPhase.Mortar&&Input.GetMouseButton(0)){SpreadMortar(x);scrape-=Time.deltaTime;if(scrape<=0){sound.Play(true,false);scrape=.22f;}}
   else if(phase==BrickPhase.Place&&Input.GetMouseButtonDown(0))PlaceBrick();
   else if(phase==BrickPhase.Press&&Input.GetMouseButton(0)&&!Input.GetMouseButtonDown(0))PressBrick(Time.deltaTime);return;}
  if(hover<0||!InWorkPackage(parts[hover])||!Available(parts[hover],0)){hold=0;return;}
  if(parts[hover].brick){float x;if(Input.GetMouseButtonDown(0)&&BeginMortar(hover)&&PointerAlongBrick(out x))SpreadMortar(x);}else if(Input.GetMouseButtonDown(0))SelectCraft(parts[hover]);
 }
 int AutoLayBricks(){CancelCraft();CancelMasonry();preview=false;viewLayer=0;
  // Outside isolated tests the cap of 1000 means every reachable brick is laid. In tests 10% is
  // laid, rounded up, so 57 bricks gives 6.
  int target=testing&&!liveIntegrationTest?Mathf.CeilToInt(masonry.FindAll(p=>!Omitted(p)&&p.brick&&!p.small).Count*.1f):1000,done=0;
  bool oldBulk=bulkTesting;bulkTesting=true;
  try{foreach(Part p in masonry){if(done>=target)break;if(p.brick&&!p.small&&Complete(p.id))done++;}}
  finally{bulkTesting=oldBulk;Refresh();}
  bool remains=masonry.Exists(p=>!Omitted(p)&&p.brick&&!p.done);
  // Completing fewer bricks than the target means laying stopped on bricks waiting for supports,
  // or no bricks remain.
  notice=done==target?string.Format("自动砌好了 {0} 块墙砖。",done):remains?string.Format("本次砌好 {0} 块。可施工砖位已完成，请先安装绿色过梁或楼板。",done):
  string.Format("本次砌好 {0} 块，全部墙砖已完成。",done);
  return done;}
 bool RebarActive{get{return activeCraft!=null&&activeCraft.craft==Craft.Concrete&&activeCraft.step==2;}}
 void ResetRebar(){hoveredRebar=-1;rebarProgress=0;rebarNeedsRelease=false;}
 void AdvanceRebar(int region,bool held,float seconds){
  // After a point is tied, the button must be released before the next point can start.
  if(!held)rebarNeedsRelease=false;
  // Moving to another region restarts the hold timer.
  if(region!=hoveredRebar){hoveredRebar=region;rebarProgress=0;}
  if(!held||region<0||!RebarActive){rebarProgress=0;return;}
  if(rebarNeedsRelease)return;
  rebarProgress=Mathf.Clamp01(rebarProgress+seconds/SoilCompactSeconds);
  if(rebarProgress<1)return;
  ApplyCraftPoint(region);hoveredRebar=-1;rebarProgress=0;rebarNeedsRelease=true;
 }
 void RebarPointer(Vector2 mouse,bool held){Part p=activeCraft;int region=RebarNumberAt(p,mouse);AdvanceRebar(region,held,Time.deltaTime);RefreshCraftVisuals(p);}
 Rect RebarNumberRect(Vector2 point){return new Rect(point.x-22,point.y-18,44,36);}
 /// <summary>
 /// Bit i of mask marks point i as tied, and tied points are no longer hit-tested.
 /// </summary>
 int RebarNumberAt(Part p,Vector2 mouse){var points=HandlePoints(p);for(int i=0;i<points.Length;i++)if((p.mask&1<<i)==0&&RebarNumberRect(points[i]).Contains(mouse))return i;return -1;}
 void DrawRebarNumbers(Part p){var points=HandlePoints(p);Color old=GUI.color;
  for(int i=0;i<points.Length;i++){GUI.color=(p.mask&1<<i)!=0?new Color(.45f,1,.55f):hoveredRebar==i?Color.white:new Color(1,.8f,.3f);GUI.Box(RebarNumberRect(points[i]),(i+1).ToString());}
  GUI.color=old;}
 void HighlightRebar(Part p,CraftArt art){
  if(!rebarHighlight)rebarHighlight=WorkshopArt.Lit("钢筋区域高亮",new Color(.95f,.78f,.24f),.55f);
  for(int i=0;i<art.bars.Count;i++){bool selected=RebarActive&&activeCraft==p&&!preview&&viewLayer==0&&art.barRegions[i]==hoveredRebar&&(p.mask&(1<<hoveredRebar))==0;if(selected)art.bars[i].SetActive(true);art.bars[i].GetComponent<Renderer>().sharedMaterial=selected?rebarHighlight:steel;}
 }
}}
