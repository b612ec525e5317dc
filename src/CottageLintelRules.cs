/*
 * Checks the cottage lintel setup, places the cottage's saw bench and waste bin in the scene, and
 * paints tool icons in code. CottageLintelRules.Run switches the static site flags in FormworkPlan
 * to the cottage, checks the catalogue, board sizes, yard bounds and a fully cast plan, then puts
 * the flags back. CottageSawBench keeps one bench model and one bin model in static fields. Ensure
 * creates them on first use and moves them on later calls, and StoreRemnant puts leftover pieces
 * in the yard near the bench's current Position. CottageToolIcons draws each icon once onto a
 * 128-pixel canvas and caches the texture by tool index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object=UnityEngine.Object;
namespace Brickwork {
public static class CottageLintelRules
{
    /// <summary>
    /// Every failed check throws, so Run stops at the first broken rule and the message names that
    /// rule.
    /// </summary>
    static void Check(bool value,string why){ if(!value) throw new Exception("Cottage lintel: "+why); }
    /// <summary>
    /// Builds a finished cottage plan. Each of the two lintels gets a frame, four panels, rebar, a
    /// pour and stripping, and the ledger must then be valid.
    /// </summary>
    public static FormworkPlan.State Completed()
    {
        var s=new FormworkPlan.State{coins=500}; string why;
        for(int lot=0;lot<2;lot++)
        {
            // Frame ids are 101 and 102, placed at (5.2, 0) and (5.2, 0.6).
            int frame=101+lot; Check(LintelCasting.PlaceFrame(s,frame,new Vector2(5.2f,lot*.6f),0,out why),why);
            // Sides 0 and 1 get 1.54-long panels and sides 2 and 3 get 0.115 end boards. Each
            // panel is added to pieces and purchasedVolume before Attach, so the ledger counts it
            // as bought.
            for(int side=0;side<4;side++){var p=new FormworkPlan.Piece{id=s.nextId++,kind=FormworkPlan.Kind.Panel,shape=FormworkPlan.Rect(side<2?1.54f:.115f,.2f)};s.pieces.Add(p);s.purchasedVolume+=FormworkPlan.Volume(p);Check(LintelCasting.Attach(s,frame,p.id,side,-.02f,false,out why),why);}
            // The && chain stops at the first step that fails, so a failed pour means Strip is
            // never called. All three steps share one error message.
            Check(LintelCasting.AddRebar(s,frame)&&LintelCasting.Pour(s,frame,1)&&LintelCasting.Strip(s,frame),"cast pipeline");
        }
        Check(FormworkPlan.Valid(s),"ledger"); return s;
    }
    public static void Run()
    {
        // Saves both flags so the finally block restores them even when a check throws.
        bool oldCottage=FormworkPlan.CottageSite,oldVilla=FormworkPlan.UseVillaSite;
        try{
            FormworkPlan.CottageSite=true;FormworkPlan.UseVillaSite=false;
            Check(LintelCasting.Specs.Count==2,"only two lintels");
            // An end board at the real cottage size of 0.115 by 0.075 must still count as useful
            // and not be thrown away.
            Check(FormworkPlan.Useful(FormworkPlan.Kind.Panel,FormworkPlan.Rect(.115f,.075f)),"actual small end board discarded");
            foreach(var spec in LintelCasting.Specs)Check(Mathf.Abs(spec.width-.115f)<.0001f&&Mathf.Abs(spec.height-.075f)<.0001f,"actual cottage dimensions");
            // A 0.2 by 0.2 piece placed at x = 8 must fall outside the cottage yard.
            Check(!FormworkPlan.YardBounds(new FormworkPlan.Piece{shape=FormworkPlan.Rect(.2f,.2f),yardPosition=new Vector2(8,0)}),"large yard leaked into cottage");
            // Clone must give back a plan that still passes Valid.
            Check(FormworkPlan.Valid(FormworkPlan.Clone(Completed())),"save");
            FormworkPlan.CottageSite=false;
            // Only CottageSite is cleared here, and UseVillaSite stays false. With that setting
            // the catalogue must list six lintels.
            Check(LintelCasting.Specs.Count==6,"villa catalogue changed");
            Debug.Log("COTTAGE_LINTEL_RULES_OK");
        }finally{FormworkPlan.CottageSite=oldCottage;FormworkPlan.UseVillaSite=oldVilla;}
    }
}
public class CottageSawBenchMarker : MonoBehaviour {}
public static class CottageSawBench
{
    /// <summary>
    /// These three objects are made once and reused on every call. Unity's bool test on them also
    /// catches objects that have been destroyed.
    /// </summary>
    static Transform model; static Transform binModel; static GameObject binScraps;
    /// <summary>
    /// Position moves when Ensure finds the current spot blocked, and Overlaps and StoreRemnant
    /// read the new value.
    /// </summary>
    public static Vector2 Position=new Vector2(6,-.9f); public const float Top=.84f;
    /// <summary>
    /// Moves each corner of a 1.35 by 0.85 rectangle by the offset at.
    /// </summary>
    public static List<Vector2> Footprint(Vector2 at){var p=FormworkPlan.Rect(1.35f,.85f);for(int i=0;i<p.Count;i++)p[i]+=at;return p;}
    /// <summary>
    /// Reports a hit only on the cottage or live villa site, only once the model exists, and only
    /// when the shared area is above 0.00001. Edges that merely touch do not count.
    /// </summary>
    public static bool Overlaps(List<Vector2> poly){return (FormworkPlan.CottageSite ||FormworkPlan.VillaLiveSite ) && model && FormworkPlan.Area(FormworkPlan.Intersect(poly,Footprint(Position)))>.00001f;}
    static bool Clear(Vector2 at,FormworkPlan.State s){
        // A spot is blocked by anything LintelCasting reports, or by a stock piece already placed
        // in the yard whose yard outline overlaps the bench.
        var body=Footprint(at); if(LintelCasting.Occupies(s,body,0))return false;
        foreach(var p in s.pieces)if(FormworkPlan.IsStock(p)&&p.yardSet&&FormworkPlan.Area(FormworkPlan.Intersect(body,FormworkPlan.YardWorld(p)))>.00001f)return false;return true;
    }
    /// <summary>
    /// Sets up the bin first. If the model exists and its spot is still clear, it stays put.
    /// Otherwise the first clear station is used, and if none is clear Position keeps its old
    /// value.
    /// </summary>
    public static void Ensure(FormworkPlan.State s)
    {
        EnsureBin(s);
        if(model&&Clear(Position,s)){return;}
        // The villa has two stations and the cottage five. The first cottage station is the
        // default Position.
        Vector2[] stations=FormworkPlan.VillaLiveSite?new[]{new Vector2(12.2f,-2.6f),new Vector2(12.2f,0)}:new[]{new Vector2(6,-.9f),new Vector2(6,.1f),new Vector2(3.3f,1.2f),new Vector2(5,1.2f),new Vector2(6,-2.3f)};
        foreach(Vector2 c in stations)if(Clear(c,s)){Position=c;break;}
        if(!model)
        {
            // Every part below is placed relative to the model, so the whole bench moves with it.
            model=new GameObject("材料场实体锯台").transform;
            model.gameObject.AddComponent<CottageSawBenchMarker>();
            var steel=WorkshopArt.Lit("锯台钢架",new Color(.22f,.27f,.29f),.85f);
            var wood=WorkshopArt.Wood();
            var saw=WorkshopArt.Lit("锯片",new Color(.72f,.75f,.76f),.6f);
            Box("台面",new Vector3(0,.80f,0),new Vector3(1.30f,.08f,.80f),wood);
            foreach(float x in new float[]{-.53f,.53f})foreach(float z in new float[]{-.29f,.29f})Box("支腿",new Vector3(x,.37f,z),new Vector3(.065f,.78f,.065f),steel);
            foreach(float z in new float[]{-.29f,.29f})Box("横撑",new Vector3(0,.24f,z),new Vector3(1.12f,.06f,.05f),steel);
            // Longitudinal guide rail: the definite surface against which material is pushed while cutting.
            Box("靠尺",new Vector3(0,.875f,.30f),new Vector3(1.25f,.07f,.035f),steel);
            // The blade parts share one parent, so the single turn below rotates the kerf, disc
            // and teeth together.
            var blade=new GameObject("锯片与锯缝").transform;blade.SetParent(model,false);
            Box("锯缝",new Vector3(0,.842f,0),new Vector3(.014f,.004f,.45f),steel).transform.SetParent(blade,false);
            // After the 90 degree turn about z, the cylinder's axis lies along x and the disc
            // faces the y-z plane. A 0.29 scale gives a 0.145 radius.
            var disc=GameObject.CreatePrimitive(PrimitiveType.Cylinder);disc.name="圆锯片";disc.transform.SetParent(blade,false);disc.transform.localPosition=new Vector3(0,.80f,0);disc.transform.localRotation=Quaternion.Euler(0,0,90);disc.transform.localScale=new Vector3(.29f,.004f,.29f);
            disc.GetComponent<Renderer>().sharedMaterial=saw;Object.Destroy(disc.GetComponent<Collider>());
            // The 20 teeth are 18 degrees apart on a 0.147 radius, just outside the disc's rim.
            // Each is tilted by its own angle so it follows the rim. For example, i = 5 sits
            // straight above the center at a height of 0.947.
            for(int i=0;i<20;++i){float a=i*Mathf.PI/10;var tooth=Box("锯齿",new Vector3(0,.80f+Mathf.Sin(a)*.147f,Mathf.Cos(a)*.147f),new Vector3(.008f,.022f,.022f),saw);tooth.transform.SetParent(blade,false);tooth.transform.localRotation=Quaternion.Euler(-a*Mathf.Rad2Deg,0,0);Object.Destroy(tooth.GetComponent<Collider>());}
            // The 90 degree turn about y lines the disc and the 0.45 kerf up with the bench's long
            // x axis, parallel to the guide rail.
            blade.localRotation=Quaternion.Euler(0,90,0);
            Box("标牌底",new Vector3(0,.62f,-.415f),new Vector3(.42f,.18f,.018f),steel);
            var signObject=new GameObject("锯台标牌");signObject.transform.SetParent(model,false);signObject.transform.localPosition=new Vector3(0,.62f,-.43f);signObject.transform.localRotation=Quaternion.identity;var sign=signObject.AddComponent<TextMesh>();sign.text="锯 台";sign.characterSize=.025f;sign.anchor=TextAnchor.MiddleCenter;sign.alignment=TextAlignment.Center;sign.fontSize=48;sign.color=Color.white;sign.font=Font.CreateDynamicFontFromOSFont(new[]{"Microsoft YaHei","Arial"},48);WorldSignText.Attach(sign);
        }
        model.position=new Vector3(Position.x,0,Position.y);
    }
    // One fixed disposal point.
    static void EnsureBin(FormworkPlan.State s)
    {
        // The bin is built once, but it moves to FormworkPlan.BinPoint on every call.
        if(!binModel)
        {
            binModel=new GameObject("材料场常驻垃圾箱").transform;binModel.gameObject.AddComponent<FormworkBinView>();
            var steel=WorkshopArt.Lit("垃圾箱钢板",new Color(.46f,.54f,.52f),.85f);
            BinBox("桶底",new Vector3(0,.025f,0),new Vector3(.6f,.05f,.6f),steel);
            // Each side value adds one wall on x and one on z, four walls in all. The z walls are
            // 0.52 wide so they fit between the inner faces of the x walls at ±0.26.
            foreach(float side in new[]{-1f,1f}){BinBox("桶壁",new Vector3(side*.28f,.30f,0),new Vector3(.04f,.60f,.6f),steel);BinBox("桶壁",new Vector3(0,.30f,side*.28f),new Vector3(.52f,.60f,.04f),steel);}
            BinBox("标牌底",new Vector3(0,.38f,-.31f),new Vector3(.48f,.18f,.018f),WorkshopArt.Lit("垃圾箱标牌",new Color(.22f,.27f,.29f),.85f));
            var signObject=new GameObject("垃圾箱标牌");signObject.transform.SetParent(binModel,false);signObject.transform.localPosition=new Vector3(0,.38f,-.325f);var sign=signObject.AddComponent<TextMesh>();sign.text="垃圾箱";sign.characterSize=.025f;sign.anchor=TextAnchor.MiddleCenter;sign.alignment=TextAlignment.Center;sign.fontSize=48;sign.color=Color.white;sign.font=Font.CreateDynamicFontFromOSFont(new[]{"Microsoft YaHei","Arial"},48);WorldSignText.Attach(sign);
            binScraps=CreateBinScraps(binModel,WorkshopArt.Wood());
        }
        binModel.position=new Vector3(FormworkPlan.BinPoint.x,0,FormworkPlan.BinPoint.y);
        // The scraps show only once some waste has been recorded.
        binScraps.SetActive(s.wasteVolume>0f);
    }
    public static GameObject CreateBinScraps(Transform parent,Material wood)
    {
        var scraps=new GameObject("桶内碎木料");scraps.transform.SetParent(parent,false);
        // i%3-1 gives x offsets of -0.11, 0 and 0.11. Each chip sits 0.018 higher, swaps z sides
        // and turns 37 degrees more. For example, i = 4 goes to (0, 0.142, -0.09) turned 148
        // degrees.
        for(int i=0;i<7;i++){var p=WorkshopArt.Box("碎木片",Vector3.zero,new Vector3(.22f,.025f,.075f),wood,scraps.transform);p.transform.localPosition=new Vector3((i%3-1)*.11f,.07f+i*.018f,(i%2==0?-1:1)*.09f);p.transform.localRotation=Quaternion.Euler(0,i*37,0);Object.Destroy(p.GetComponent<Collider>());}
        return scraps;
    }
    /// <summary>
    /// BinBox and Box differ only in their parent. Setting localPosition after creation places the
    /// part relative to that parent.
    /// </summary>
    static GameObject BinBox(string name,Vector3 at,Vector3 size,Material mat){var o=WorkshopArt.Box(name,Vector3.zero,size,mat,binModel);o.transform.localPosition=at;return o;}
    static GameObject Box(string name,Vector3 at,Vector3 size,Material mat){var o=WorkshopArt.Box(name,Vector3.zero,size,mat,model);o.transform.localPosition=at;return o;}
    /// <summary>
    /// Tries grid points 0.3 apart, nearest to the bench first, at 0 and then 90 degrees. It stops
    /// at the first spot StoreInYard accepts and returns false if none fits.
    /// </summary>
    public static bool StoreRemnant(FormworkPlan.State s,FormworkPlan.Piece p)
    {
        var points=new List<Vector2>{};
        for(float z=FormworkPlan.VillaLiveSite?-3.3f:-1.3f;z<=(FormworkPlan.VillaLiveSite?3.3f:1.4f);z+=.3f)
            for(float x=FormworkPlan.VillaLiveSite?6.2f:2.9f;x<=(FormworkPlan.VillaLiveSite?13f:6.4f);x+=.3f)points.Add(new Vector2(x,z));
        points.Sort((a,b)=>(a-Position).sqrMagnitude.CompareTo((b-Position).sqrMagnitude));
        foreach(Vector2 c in points)foreach(float a in new[]{0f,90f})if(FormworkPlan.StoreInYard(s,p.id,c,a,out _))return true;
        return false;
    }
}
public static class CottageToolIcons
{
    /// <summary>
    /// The slot index is the tool number, so tool must be between 0 and 13.
    /// </summary>
    static readonly Texture2D[] icons=new Texture2D[14];
    static readonly Color Ink=new Color32(37,43,37,255),Steel=new Color32(216,228,222,255),Wood=new Color32(194,139,75,255),Gold=new Color32(242,195,83,255),Brick=new Color32(193,98,66,255);
    public static Texture2D Get(int tool)
    {
        // The first request for a tool draws and caches its texture, and later requests return
        // that same texture.
        if(icons[tool])return icons[tool]; var c=new Canvas();
        switch(tool){
        case 13:c.Line(10,9,10,54,4,Steel);c.Line(10,54,57,54,4,Steel);c.Poly(Wood,18,37,26,37,26,49,18,49);c.Poly(Gold,32,26,40,26,40,49,32,49);c.Poly(Steel,46,14,54,14,54,49,46,49);break;
        case 11:c.Poly(Ink,10,12,54,12,54,56,10,56);c.Poly(Steel,14,16,50,16,50,52,14,52);c.Poly(Brick,14,16,50,16,50,27,14,27);c.Line(22,8,22,21,5,Gold);c.Line(42,8,42,21,5,Gold);
            for(int r=0;r<2;r++)for(int k=0;k<3;k++)c.Poly(Ink,20+k*10,33+r*10,24+k*10,33+r*10,24+k*10,37+r*10,20+k*10,37+r*10);break;
        case 12:c.Circle(32,32,25,Ink);c.Circle(32,32,22,Wood);c.Circle(32,32,18,Gold);c.Line(24,20,32,30,3,Ink);c.Line(40,20,32,30,3,Ink);c.Line(32,30,32,47,3,Ink);c.Line(22,32,42,32,3,Ink);c.Line(22,39,42,39,3,Ink);break;
        case 9:c.Poly(Ink,5,32,19,17,45,17,59,32,45,47,19,47);c.Poly(Steel,10,32,22,22,42,22,54,32,42,42,22,42);c.Circle(32,32,12,Gold);c.Circle(32,32,6,Ink);break;
        case 10:c.Poly(Ink,12,8,52,8,52,56,12,56);c.Poly(Steel,16,12,48,12,48,52,16,52);for(int k=0;k<3;k++){c.Line(21,22+k*10,43,22+k*10,3,Ink);c.Circle(27+(k%2)*11,22+k*10,4,Wood);}break;
        case 8:c.Poly(Ink,35,5,12,36,28,36,22,59,53,25,37,25,43,5);c.Poly(Gold,35,10,19,32,33,32,29,48,45,29,32,29,37,10);break;
        case 7:c.Poly(Ink,10,58,12,44,23,37,41,37,52,44,54,58);c.Poly(Steel,14,55,16,45,25,40,39,40,48,45,50,55);c.Circle(32,27,13,Wood);c.Circle(32,20,17,Gold);c.Poly(Ink,12,26,52,26,52,31,12,31);c.Line(32,5,32,23,4,Wood);break;
        case 0:c.Poly(Ink,9,24,38,12,57,23,57,43,28,55,9,43);c.Poly(Brick,12,27,28,35,28,51,12,42);c.Poly(new Color32(230,145,103,255),12,24,38,15,53,23,28,32);c.Poly(new Color32(149,69,48,255),31,35,54,26,54,41,31,51);c.Line(36,23,43,20,2,Wood);break;
        case 1:c.Poly(Ink,7,47,35,16,47,25,21,53);c.Poly(Steel,10,46,35,20,43,26,20,49);for(int k=0;k<6;k++){float x=20+k*4,y=49-k*4;c.Poly(Steel,x-1,y-1,x+4,y-2,x+1,y+3);}c.Poly(Ink,34,14,43,7,58,21,51,33,42,28);c.Poly(Wood,38,15,43,11,54,22,49,29,44,25);c.Line(44,16,49,22,4,Ink);break;
        case 2:c.Poly(Ink,9,23,55,23,55,53,9,53);c.Poly(Steel,12,26,52,26,52,50,12,50);c.Poly(Wood,17,33,29,33,29,50,17,50);c.Poly(new Color32(77,127,127,255),35,33,48,33,48,44,35,44);c.Poly(Ink,12,10,52,10,59,27,5,27);c.Poly(Gold,14,13,50,13,55,24,9,24);
            for(int k=0;k<4;k++)c.Poly(Brick,14+k*10,13,19+k*10,13,20+k*10,24,13+k*10,24);c.Circle(25,41,1,Gold);break;
        case 3:
            // The 64 vertices alternate, two at radius 27 and two at radius 23, giving 16 teeth.
            var gear=new float[128];for(int a=0;a<64;a++){float angle=a*Mathf.PI/32;float radius=a%4<2?27:23;gear[a*2]=32+Mathf.Cos(angle)*radius;gear[a*2+1]=32+Mathf.Sin(angle)*radius;}c.Poly(Ink,gear);
            c.Circle(32,32,22,Steel);for(int k=0;k<16;k++){float a=k*Mathf.PI/8;c.Poly(Steel,32+Mathf.Cos(a)*21,32+Mathf.Sin(a)*21,32+Mathf.Cos(a+.1f)*26,32+Mathf.Sin(a+.1f)*26,32+Mathf.Cos(a+.24f)*22,32+Mathf.Sin(a+.24f)*22);}c.Circle(32,32,10,Wood);c.Circle(32,32,5,Ink);
            for(int k=0;k<4;k++){float a=k*Mathf.PI/2;c.Circle(32+Mathf.Cos(a)*15,32+Mathf.Sin(a)*15,2,Ink);}break;
        case 4:
            c.Poly(Ink,17,32,31,37,25,58,18,52,10,54);c.Poly(Brick,19,35,27,39,23,53,18,48,14,50);
            c.Poly(Ink,34,37,47,32,54,54,46,52,39,58);c.Poly(Brick,38,39,45,35,50,50,45,48,41,53);
            c.Circle(32,26,22,Ink);c.Circle(32,26,19,Wood);c.Circle(32,26,16,Gold);
            var star=new float[20];
            // Ten points alternate between radius 13 and radius 6. The first one, at -π/2, lands
            // at y = 13, the top of the star, because canvas y runs down.
            for(int k=0;k<10;k++){float a=-Mathf.PI/2+k*Mathf.PI/5;float rad=k%2==0?13:6;star[k*2]=32+Mathf.Cos(a)*rad;star[k*2+1]=26+Mathf.Sin(a)*rad;}c.Poly(Ink,star);break;
        case 6:c.Line(12,9,12,56,5,Steel);c.Line(52,9,52,56,5,Steel);c.Line(12,18,52,18,5,Wood);c.Line(12,38,52,38,4,Steel);c.Line(12,19,52,54,3,Steel);c.Line(52,19,12,54,3,Steel);c.Poly(Wood,7,6,57,6,57,13,7,13);break;
        case 5:c.Poly(Ink,13,32,51,32,51,53,13,53);c.Poly(Wood,17,32,47,32,47,49,17,49);c.Poly(Ink,3,30,32,8,61,30,54,38,32,20,10,38);c.Poly(Brick,8,30,32,12,56,30,53,33,32,16,11,33);c.Poly(Ink,27,35,37,35,37,49,27,49);break;
        }
        icons[tool]=c.Texture();return icons[tool];
    }
    sealed class Canvas
    {
        /// <summary>
        /// Shapes are drawn in a 64-unit space, and each unit covers two pixels.
        /// </summary>
        const int Size=128;readonly Color[]pixels=new Color[Size*Size];
        public void Poly(Color c,params float[]points)
        {
            for(int y=0;y<Size;y++)for(int x=0;x<Size;x++)
            {
                // An even-odd ray test: each polygon edge crossing the row to the right of the
                // pixel center flips inside.
                float px=(x+.5f)/2,py=(y+.5f)/2;bool inside=false;int n=points.Length/2;for(int i=0,j=n-1;i<n;j=i++)
                    if((points[i*2+1]>py)!=(points[j*2+1]>py)&&px<(points[j*2]-points[i*2])*(py-points[i*2+1])/(points[j*2+1]-points[i*2+1])+points[i*2])inside=!inside;
                // Rows are flipped because SetPixels fills from the bottom, so canvas y = 0 ends
                // up at the top.
                if(inside)pixels[(Size-1-y)*Size+x]=c;
            }
        }
        public void Circle(float cx,float cy,float radius,Color c)
        {
            for(int y=0;y<Size;y++)for(int x=0;x<Size;x++)if(new Vector2((x+.5f)/2-cx,(y+.5f)/2-cy).sqrMagnitude<=radius*radius)pixels[(Size-1-y)*Size+x]=c;
        }
        public void Line(float ax,float ay,float bx,float by,float width,Color c)
        {
            // Builds a quad by moving both ends half the width along the normal. For (10,9) to
            // (10,54) with width 4, n = (2,0), so the quad covers x from 8 to 12.
            var n=new Vector2(by-ay,ax-bx).normalized*width/2;Poly(c,ax+n.x,ay+n.y,bx+n.x,by+n.y,bx-n.x,by-n.y,ax-n.x,ay-n.y);
        }
        /// <summary>
        /// Bilinear filtering with no mipmaps. HideAndDontSave keeps the textures out of saved
        /// scenes.
        /// </summary>
        public Texture2D Texture(){var t=new Texture2D(Size,Size,TextureFormat.RGBA32,false){hideFlags=HideFlags.HideAndDontSave,filterMode=FilterMode.Bilinear};t.SetPixels(pixels);t.Apply();return t;}
    }
}
}
