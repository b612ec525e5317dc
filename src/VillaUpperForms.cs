/*
 * Builds the second-floor formwork as boxes under one new root inside parent, around ring-beam
 * outer faces at x = ±3.5 and z = ±2.5. Build places the ring-beam side forms and timber walers, a
 * stepped gutter form made of stacked rectangular rings, and L-shaped corner-column forms with
 * steel bands. It then calls BuildGutterSupports for a tube scaffold that stands on the ground
 * under the gutter. Every piece has its collider removed, through Sheet or SupportTube.
 */
using UnityEngine;

namespace Brickwork {
public static class VillaUpperForms {
 public static Transform Build(Transform parent,Material panel,Material wood,Material steel){
  var root=new GameObject("二层自动圈梁与天沟模板 · formwork_3.dim").transform;root.SetParent(parent,false);
  // Sides 0 and 1 run along X at z = ∓2.5, and sides 2 and 3 run along Z at x = ∓3.5; the inner
  // face lies 0.24 m inside the outer one.
  for(int index=0;index<4;index++){bool alongX=index<2;float s=index%2==0?-1:1;float outerEdge=alongX?2.5f:3.5f;float innerEdge=outerEdge-.24f;
   // Each board is set 0.01 m off its face so that its 0.02 m thickness lies outside the concrete,
   // e.g. an inner face at 2.26 gives a centre of 2.25.
   Box("圈梁内侧模板 · 20mm",6.011f,s*(innerEdge-.01f),alongX?6.52f:4.48f,.398f,.02f,alongX,panel,root);
   Box("圈梁外侧竖模 · 20mm",6.031f,s*(outerEdge+.01f),alongX?7:5,.438f,.02f,alongX,panel,root);
   foreach(float y in new[]{6.012f,6.19f})Box("内圈木枋 · 40×80",y-.04f,s*(innerEdge-.04f),alongX?6.48f:4.4f,.08f,.04f,alongX,wood,root);
  }
  // Each Ring is one band of the gutter profile: projection is how far it reaches beyond the 3.5 ×
  // 2.5 half-footprint, width is its depth inward, and bottom and height give its vertical span;
  // the bands stack from y 6.25 to 6.74.
  Ring("天沟底模板 · 含四角补板",.71f,.71f,6.25f,.02f,panel,root);
  Ring("天沟外模 · 下竖边",.71f,.02f,6.27f,.1f,panel,root);
  Ring("天沟外模 · 下台阶",.71f,.11f,6.37f,.02f,panel,root);
  Ring("天沟外模 · 中间立边",.62f,.02f,6.39f,.23f,panel,root);
  Ring("天沟外模 · 上台阶",.71f,.11f,6.62f,.02f,panel,root);
  Ring("天沟外模 · 顶部收口",.71f,.02f,6.64f,.1f,panel,root);
  foreach(int a in new[]{-1,1})foreach(int b in new[]{-1,1}){Sheet("二层 L 形角柱外模",new Vector3(a*3.27f,4.571f,b*2.51f),new Vector3(.5f,2.482f,.02f),panel,root);Sheet("二层 L 形角柱外模",new Vector3(a*3.51f,4.571f,b*2.31f),new Vector3(.02f,2.482f,.4f),panel,root);}
  foreach(int a in new[]{-1,1})foreach(int b in new[]{-1,1})foreach(float y in new[]{3.63f,5.3f}){Sheet("角柱模板加固横箍",new Vector3(a*3.3f,y,b*2.56f),new Vector3(.64f,.06f,.04f),steel,root);Sheet("角柱模板加固侧箍",new Vector3(a*3.56f,y,b*2.3f),new Vector3(.04f,.06f,.64f),steel,root);}
  BuildGutterSupports(root,wood,steel);
  return root;
 }
 static void BuildGutterSupports(Transform parent,Material wood,Material steel) {
  var set=new GameObject("天沟模板落地支撑架").transform;set.SetParent(parent,false);
  // end is half the run along the side; ceil(2·end/1.5) bays keeps posts at most 1.5 m apart, e.g.
  // end 4.05 gives 6 bays and 7 posts 1.35 m apart.
  for(int index=0;index<4;index++){bool alongX=index<2;float s=index%2==0?-1:1;float outerEdge=alongX?2.5f:3.5f;float end=alongX?4.05f:2.35f;
   int span=Mathf.CeilToInt(end*2/1.5f);
   // 落地架是两片沿天沟延伸的纵向脚手。
   foreach(float off in new[]{.15f,.55f}){
    float cross=s*(outerEdge+off);
    Box("天沟底连续承托木枋",6.2f,cross,alongX?8.42f:4.7f,.08f,.1f,alongX,wood,set);
    for(int i=0;i<=span;i++){
     float along=Mathf.Lerp(-end,end,i/(float)span);
     Vector3 p=alongX?new Vector3(along,0,cross):new Vector3(cross,0,along);
     Sheet("支架落地垫板",p+Vector3.up*-.05f,new Vector3(.24f,.02f,.24f),wood,set);
     Sheet("天沟支架立杆",p+Vector3.up*3.06f,new Vector3(.048f,6.2f,.048f),steel,set);
     Sheet("顶部承托钢板",p+Vector3.up*6.154f,new Vector3(.14f,.012f,.14f),steel,set);
     // The last post has no next post, so ledgers and braces stop there.
     if(i!=span){
      float next=Mathf.Lerp(-end,end,(i+1)/(float)span);
      foreach(float y in new[]{.35f,2.25f,4.15f,6.1f}){
       Vector3 a=alongX?new Vector3(along,y,cross):new Vector3(cross,y,along),b=alongX?new Vector3(next,y,cross):new Vector3(cross,y,next);
       SupportTube("支架纵向横杆",a,b,steel,set);
      }
      // Only the outer row gets braces, on every second bay, each rising 2.7 m across the bay.
      if(off>.5f&&i%2==0)foreach(float y in new[]{.35f,3.25f}){
       Vector3 a=alongX?new Vector3(along,y,cross):new Vector3(cross,y,along),b=alongX?new Vector3(next,y+2.7f,cross):new Vector3(cross,y+2.7f,next);
       SupportTube("支架斜撑",a,b,steel,set);
      }
     }
    }
   }
   for(int i=0;i<=span;i++)foreach(float y in new[]{.35f,2.25f,4.15f,6.1f}){
    float along=Mathf.Lerp(-end,end,i/(float)span);
    Vector3 a=alongX?new Vector3(along,y,s*(outerEdge+.15f)):new Vector3(s*(outerEdge+.15f),y,along);
    Vector3 b=alongX?new Vector3(along,y,s*(outerEdge+.55f)):new Vector3(s*(outerEdge+.55f),y,along);
    SupportTube("支架内外排横杆",a,b,steel,set);
   }
  }
 }
 static void SupportTube(string name,Vector3 a,Vector3 b,Material steel,Transform root){var o=WorkshopArt.Box(name,(a+b)/2,new Vector3(.036f,.036f,Vector3.Distance(a,b)),steel,root);o.transform.rotation=Quaternion.LookRotation(b-a);Object.Destroy(o.GetComponent<Collider>());}
 /// <summary>
 /// The ±z sheets run the full 2·halfX, and the ±x sheets are cut to 2·(halfZ − width) so they fit
 /// between them; e.g. projection and width 0.71 give 8.42 m sheets at z = ±2.855 and 5.0 m sheets
 /// at x = ±3.855.
 /// </summary>
 static void Ring(string name,float projection,float width,float bottom,float height,Material mat,Transform root){float halfX=3.5f+projection,halfZ=2.5f+projection;foreach(int s in new[]{-1,1}){Sheet(name,new Vector3(0,bottom+height/2,s*(halfZ-width/2)),new Vector3(halfX*2,height,width),mat,root);Sheet(name,new Vector3(s*(halfX-width/2),bottom+height/2,0),new Vector3(width,height,(halfZ-width)*2),mat,root);}}
 static void Box(string name,float y,float cross,float length,float height,float depth,bool alongX,Material mat,Transform root)=>Sheet(name,alongX?new Vector3(0,y,cross):new Vector3(cross,y,0),alongX?new Vector3(length,height,depth):new Vector3(depth,height,length),mat,root);
 static void Sheet(string name,Vector3 at,Vector3 size,Material mat,Transform parent)=>Object.Destroy(WorkshopArt.Box(name,at,size,mat,parent).GetComponent<Collider>());
}}
