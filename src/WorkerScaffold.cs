/*
 * Keeps a scaffold under a worker: a deck at the worker's feet, six posts reaching down to a given
 * ground height, and a pool of 36 rails reused as ledgers, cross bars and braces. Create builds it
 * once, and Fit reshapes posts and rails only when the height changes. SetWidth forces that
 * reshape, and OnDestroy frees its two materials.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Brickwork {
// 工人随高度自动伸缩的脚手架。
public sealed class WorkerScaffold : MonoBehaviour {
 readonly List<Transform>posts=new List<Transform>(),rails=new List<Transform>();
 Transform deck;Material steel,wood;float previousHeight=-1,halfWidth=.76f;
 public static WorkerScaffold Create(Transform worker){
  var o=new GameObject("工人自动脚手架");o.transform.SetParent(worker,false);var s=o.AddComponent<WorkerScaffold>();s.Build();return s;
 }
 Transform Box(string name,Material mat){var o=WorkshopArt.Box(name,Vector3.zero,Vector3.one,mat,transform);Destroy(o.GetComponent<Collider>());return o.transform;}
 void Build(){
  steel=WorkshopArt.Lit("工人脚手架钢管",new Color(.43f,.52f,.54f),.5f);wood=WorkshopArt.Wood();
  deck=Box("脚下作业踏板",wood);deck.localPosition=new Vector3(0,-.035f,-.08f);deck.localScale=new Vector3(1.7f,.07f,.86f);
  foreach(float x in new[]{-halfWidth,0f,halfWidth})foreach(float z in new[]{-.45f,.29f}){
   // 立杆从踏板一直落地到当地地面。
   var post=Box("伸缩立杆",steel);post.localPosition=new Vector3(x,0,z);posts.Add(post);
  }
  // 36 covers the largest case: 4 levels × 5 bars, plus 3 bays × 2 braces, gives 26.
  for(int i=0;i<36;i++)rails.Add(Box("横杆与斜撑",steel));
 }
 void Beam(int index,Vector3 a,Vector3 b){
  var t=rails[index];t.gameObject.SetActive(true);t.localPosition=(a+b)/2;t.localRotation=Quaternion.LookRotation(b-a);t.localScale=new Vector3(.04f,.04f,Vector3.Distance(a,b));
 }
 public void SetWidth(float width){
  // Outer posts sit 0.09 inside the deck edge; width changes under 1 mm are ignored.
  float hw=width/2-.09f;if(Mathf.Abs(hw-halfWidth)<.001f)return;
  halfWidth=hw;previousHeight=-1;var s=deck.localScale;s.x=width;deck.localScale=s;
  foreach(var p in posts){var q=p.localPosition;q.x=Mathf.Abs(q.x)<.001f?0:Mathf.Sign(q.x)*halfWidth;p.localPosition=q;}
 }
 public void Fit(float groundHeight){
  float height=transform.position.y-groundHeight;
  // 低于 0.18m 会埋进地形；此时工人足以直接接触地面。
  gameObject.SetActive(height>.18f);if(height<=.18f||Mathf.Abs(height-previousHeight)<.001f)return;
  // topY sits just above the deck's underside: −0.035 − 0.035 + 0.001 = −0.069.
  previousHeight=height;float topY=deck.localPosition.y-deck.localScale.y/2+.001f;
  foreach(var p in posts){
   // Each post runs from ground (−height) to topY; e.g. height 2 gives centre −1.0345 and length
   // 1.931.
   var q=p.localPosition;q.y=(-height+topY)/2;p.localPosition=q;
   p.localScale=new Vector3(.055f,height+topY,.055f);
  }
  foreach(var t in rails)t.gameObject.SetActive(false);
  // There is one bay per 3 m, clamped to 1–3 bays; e.g. height 4 gives 2 bays with levels at
  // −3.91, −2.005 and −0.1.
  int r=0;int spans=Mathf.Clamp(Mathf.CeilToInt(height/3),1,3);
  for(int k=0;k<=spans;k++){
   float y=Mathf.Lerp(-height+.09f,-.1f,k/(float)spans);
   float lo=-.45f,hi=.29f;
   Beam(r++,new Vector3(-halfWidth,y,lo),new Vector3(halfWidth,y,lo));
   Beam(r++,new Vector3(-halfWidth,y,hi),new Vector3(halfWidth,y,hi));
   foreach(float x in new[]{-halfWidth,0,halfWidth})Beam(r++,new Vector3(x,y,lo),new Vector3(x,y,hi));
   if(k<spans){
    float upper=Mathf.Lerp(-height+.09f,-.1f,(k+1)/(float)spans);
    Beam(r++,new Vector3(-halfWidth,y,lo),new Vector3(halfWidth,upper,lo));Beam(r++,new Vector3(halfWidth,y,lo),new Vector3(-halfWidth,upper,lo));
   }
  }
 }
 void OnDestroy(){if(steel)Destroy(steel);if(wood)Destroy(wood);}
}}
