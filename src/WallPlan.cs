/*
 * Defines a fixed brick layout for four walls with two gable ends and decides which bricks may be
 * placed or removed. Generate runs once and builds each row's cells as a running bond with
 * alternating corner laps, with gaps bridged by lintels, and gable rows trimmed to a shrinking
 * half-width. A brick counts as supported only when placed bricks, or a ready lintel, in the row
 * below cover its whole 0.125 m-deep footprint. Purlin pockets and undersized gable pieces add
 * further rules, and Validate checks a loaded save against all of them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Brickwork {
[Serializable]public class BrickRecord{public int row,slot;public BrickRecord(int row,int slot){this.row=row;this.slot=slot;}}
[Serializable]public class WallSave{public int version=5;public string plan="cottage-4x3-gable-v1";public string units="metres";public string upAxis="Y";public SiteDayState siteDay;public int lintelCraftVersion,lintelRewards,workerBricks,legacyLintels;public bool lintelOffer;public FormworkPlan.State lintelMaterials;public List<BrickRecord>bricks=new List<BrickRecord>();public List<int>roof=new List<int>();}

public static class WallPlan {
 public const int BaseRows=32, GableRows=12, Rows=BaseRows+GableRows, Columns=16;
 public const float GableHalfWidth=1.875f, GableRise=.9f;
 public const float Pitch=.25f, Course=.075f, Depth=.115f, Joint=.01f, BaseY=.22f;
 /// <summary>
 /// Walls 0 and 1 run along X at z = ∓1.4375, and walls 2 and 3 run along Z at x = ∓1.9375, which
 /// is what Turn marks.
 /// </summary>
 public struct Cell{public float x,z,width;public int wall;public bool Turn=>wall>=2;}
 public struct Point{public float x,y;public Point(float x,float y){this.x=x;this.y=y;}}
 public static Func<int,bool> LintelAvailable;
 static readonly List<Cell>[] cells=Generate();
 public static Cell Get(int r,int s)=>cells[r][s];
 public static int Slots(int r)=>r<0||r>=Rows?0:cells[r].Count;
 public static int Total{get{int n=0;foreach(var r in cells)n+=r.Count;return n;}}
 /// <summary>
 /// The key is decoded as k/100 and k%100, which holds only because Generate keeps every row below
 /// 100 cells.
 /// </summary>
 public static int Key(int r,int s)=>r*100+s;
 public static bool Valid(int r,int s)=>r>=0&&r<Rows&&s>=0&&s<Slots(r);
 public static float CellWidth(int r,int s)=>Get(r,s).width;
 public static float Centre(int r,int s)=>Get(r,s).x;
 public static float RoofHeight(float x)=>2.62f+GableRise*(1-Math.Abs(x)/GableHalfWidth);
 public static int BeamRow(int wall)=>wall==0?28:24;
 public static Cell Beam(int wall)=>new Cell{x=0,z=wall==0?-1.4375f:1.4375f,width=1.5f,wall=wall};
 public static bool BeamReady(HashSet<int>placed,int wall){
  if(LintelAvailable!=null&&!LintelAvailable(wall))return false;
  return BeamBearingsReady(placed,wall);
 }
 /// <summary>
 /// The bearing stretches from 0.5 to 0.75 on each side, in the row just below the beam row, must
 /// be fully covered by placed bricks.
 /// </summary>
 public static bool BeamBearingsReady(HashSet<int>placed,int wall){
  var l=Beam(wall);l.width=Pitch;
  l.x=-.625f;if(!Covered(placed,BeamRow(wall)-1,l,false))return false;
  l.x=.625f;return Covered(placed,BeamRow(wall)-1,l,false);
 }
 public static bool Legacy(WallSave save)=>save!=null&&save.version==2&&save.plan=="cottage-4x3-v1";
 public static bool HasPurlin(int p)=>p==0||p==2||p==4;
 public static float PurlinX(int p)=>(p-2)*.75f;
 public static float PocketBottom(int p)=>RoofHeight(PurlinX(p))-.15f;
 /// <summary>
 /// Gives the row whose course holds the pocket bottom, e.g. for purlin 0: RoofHeight(−1.5) = 2.8,
 /// bottom 2.65, (2.65 − 0.22)/0.075 = 32.4, so row 32.
 /// </summary>
 public static int SeatRow(int p)=>(int)Math.Floor((PocketBottom(p)-BaseY)/Course);
 public static bool NearPocket(int r,int s,int p){var c=Get(r,s);return c.wall<2&&c.x+c.width/2>PurlinX(p)-Course&&c.x-c.width/2<PurlinX(p)+Course;}
 /// <summary>
 /// Splits a brick face into strips with straight tops, clipped 0.005 below the roofline and to any
 /// pocket bottom; each strip is a quad relative to (cx, cy), listed counter-clockwise from
 /// bottom-left.
 /// </summary>
 public static List<List<Point>> Profiles(float width,float height,float cx,float cy){
  float l=cx-width/2,r=cx+width/2,bottom=cy-height/2,top=cy+height/2;
  var marks=new List<float>{l,r};
  // This is the x where the roofline minus 0.005 meets the brick top; 0.48 is
  // GableRise/GableHalfWidth, and the clipped top bends only there and at 0.
  float ideal=(RoofHeight(0)-top-.005f)/.48f;
  foreach(var e in new[]{-ideal,0,ideal})if(e>l&&e<r)marks.Add(e);
  for(int i=0;i<5;i++)if(HasPurlin(i))foreach(var e in new[]{PurlinX(i)-Course,PurlinX(i)+Course})if(e>l&&e<r)marks.Add(e);
  marks.Sort();
  var parts=new List<List<Point>>();
  for(int i=0;i<marks.Count-1;i++){
   float a=marks[i],b=marks[i+1],topAt=top;
   for(int p=0;p<5;p++)if(HasPurlin(p)&&(a+b)/2>PurlinX(p)-Course&&(a+b)/2<PurlinX(p)+Course)topAt=Math.Min(topAt,PocketBottom(p));
   float ta=Math.Max(bottom,Math.Min(topAt,RoofHeight(a)-.005f)),tb=Math.Max(bottom,Math.Min(topAt,RoofHeight(b)-.005f));
   if(b-a<1e-5f||Math.Max(ta,tb)<=bottom+1e-5f)continue;
   parts.Add(new List<Point>{new Point(a-cx,bottom-cy),new Point(b-cx,bottom-cy),new Point(b-cx,tb-cy),new Point(a-cx,ta-cy)});
  }
  return parts;
 }
 /// <summary>
 /// Decides which cells PruneAutomatic may remove: base-row cells whose width minus the joint is
 /// under 0.072 (0.06 gives 0.05), and gable cells with under 0.00468 of face area.
 /// </summary>
 public static bool Automatic(int r,int s){
  if(r<BaseRows)return CellWidth(r,s)-Joint<.072f;
  var c=Get(r,s);float a=0;
  foreach(var p in Profiles(c.width-Joint,.065f,c.x,BaseY+(r+.5f)*Course))for(int i=0;i<p.Count;i++){var u=p[i];var v=p[(i+1)%p.Count];a+=u.x*v.y-v.x*u.y;}
  // 0.00468 is 30% of a full face: (0.25 − 0.01) × 0.065 = 0.0156.
  return a/2<.00468f;
 }
 static List<Cell>[]Generate(){
  var rows=new List<Cell>[Rows];
  for(int r=0;r<Rows;r++){
   rows[r]=new List<Cell>();
   if(r>=BaseRows){
    float hw=GableHalfWidth*(1-(r-BaseRows)/(float)GableRows);
    for(int w=0;w<2;w++)for(float a=-2+r%2*.125f;a<2;a+=Pitch){float s=Math.Max(a,-hw),e=Math.Min(a+Pitch,hw);if(e-s>.012f)Add(rows[r],w,s,e);}
   }else for(int w=0;w<4;w++){
    bool turn=w>=2;float start=turn?-1.5f:-2,end=-start;
    // Alternate rows inset one wall pair by 0.125 at both ends, so at each corner the crossing
    // wall's end brick in the row below covers that spot.
    if(turn?r%2==0:r%2==1){start+=.125f;end-=.125f;}
    for(float a=start;a<end-.0001f;){
     // reveal is the half-width of the gap left in the wall: 0.5 below the lintel (wall 0 up to
     // row 27, wall 1 rows 12–23), 0.75 on the beam row, and 0 elsewhere.
     float e=Math.Min(a+Pitch,end),reveal=w==0&&r<28||w==1&&r>=GableRows&&r<24?.5f:w==0&&r==28||w==1&&r==24?.75f:0;
     if(reveal>0&&a<reveal&&e>-reveal){if(a<-reveal)Add(rows[r],w,a,-reveal);if(e>reveal)Add(rows[r],w,reveal,e);}
     else Add(rows[r],w,a,e);
     a=e;
    }
   }
   if(rows[r].Count>=100)throw new Exception("Key capacity exceeded");
  }
  return rows;
 }
 static void Add(List<Cell>list,int wall,float a,float b){
  if(b-a<.001f)return;
  list.Add(new Cell{x=wall<2?(a+b)/2:wall==2?-1.9375f:1.9375f,z=wall>=2?(a+b)/2:wall==0?-1.4375f:1.4375f,width=b-a,wall=wall});
 }
 static float Overlap(float a,float b,float c,float d)=>Math.Max(0,Math.Min(b,d)-Math.Max(a,c));
 static float Area(Cell a,Cell b){
  float aw=a.Turn?.125f:a.width,ad=a.Turn?a.width:.125f,bw=b.Turn?.125f:b.width,bd=b.Turn?b.width:.125f;
  return Overlap(a.x-aw/2,a.x+aw/2,b.x-bw/2,b.x+bw/2)*Overlap(a.z-ad/2,a.z+ad/2,b.z-bd/2,b.z+bd/2);
 }
 static bool Covered(HashSet<int>placed,int below,Cell c,bool beams){
  float a=0;
  for(int s=0;s<Slots(below);s++)if(placed.Contains(Key(below,s)))a+=Area(c,Get(below,s));
  if(beams)for(int w=0;w<2;w++)if(below==BeamRow(w)&&BeamReady(placed,w))a+=Area(c,Beam(w));
  return a>=c.width*.125f-1e-5f;
 }
 public static bool Supported(HashSet<int>placed,int r,int s)=>Valid(r,s)&&(r==0||Covered(placed,r-1,Get(r,s),true));
 public static bool CanPlace(HashSet<int>bricks,HashSet<int> roof,int r,int s){
  if(!Supported(bricks,r,s))return false;
  for(int p=0;p<5;p++)if(HasPurlin(p)&&r>SeatRow(p)&&NearPocket(r,s,p)&&!roof.Contains(p))return false;
  return true;
 }
 public static bool CanRemove(HashSet<int>placed,int r,int s){
  if(!placed.Contains(Key(r,s)))return false;
  // Works on a copy, so placed stays unchanged; automatic pieces that lose support are dropped
  // first and never block the removal.
  var after=new HashSet<int>(placed);after.Remove(Key(r,s));PruneAutomatic(after);
  foreach(var k in after)if(!Supported(after,k/100,k%100))return false;
  return true;
 }
 public static void PruneAutomatic(HashSet<int>bricks){
  // Rows are scanned upward, so a piece removed low down already counts when the rows above it are
  // checked in the same pass.
  for(int r=0;r<Rows;r++)for(int s=0;s<Slots(r);s++)if(Automatic(r,s)&&!Supported(bricks,r,s))bricks.Remove(Key(r,s));
 }
 public static HashSet<int>Validate(WallSave save){
  if(save==null||(!Legacy(save)&&(save.version!=3&&save.version!=4&&save.version!=5||save.plan!="cottage-4x3-gable-v1")||save.units!="metres"||save.upAxis!="Y"||save.bricks==null||save.bricks.Count>Total))throw new ArgumentException("Unsupported house save");
  var set=new HashSet<int>();
  foreach(var brick in save.bricks){
   // Legacy saves may not hold gable rows (32 and up), and a duplicate key also fails.
   if(brick==null||!Valid(brick.row,brick.slot)||(Legacy(save)&&brick.row>=BaseRows)||!set.Add(Key(brick.row,brick.slot)))throw new ArgumentException("Invalid brick");
  }
  foreach(var k in set)if(!Supported(set,k/100,k%100))throw new ArgumentException("Unsupported brick");
  return set;
 }
}}
