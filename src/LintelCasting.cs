/*
 * Manages lintel casting jobs stored in a FormworkPlan.State. A job is first placed as a frame,
 * then rectangular panel pieces are attached as boards. Sides 0 and 1 run along the length, and
 * ends 2 and 3 cap it. Once all four faces are covered, rebar is added, concrete is poured up to
 * 1, the job cures for the configured days, and then it is stripped. Buying a finished beam jumps
 * straight to the stripped state. Boards link to pieces by id, and pieces link back through
 * lintelId. Valid re-checks that link and every stage rule over a whole state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Brickwork {
  public static class LintelCasting {
    [Serializable]
    public class Spec { public int id; public string name; public float length, height, width = .24f; }
    [Serializable]
    public class Board { public int piece; public int side; public float start; public bool flip; }
    [Serializable]
    public class Job {
      public int id;
      public Vector2 position;
      /// <summary>
      /// Pour is a filled fraction from 0 to 1; any value above 0 freezes the boards.
      /// </summary>
      public float angle, pour;
      public bool rebar, stripped;
      public bool extendedSides;
      public bool delivered;
      public int installedSlot;
      /// <summary>
      /// Zero means no pour day is recorded, and cure-day checks then report nothing left.
      /// </summary>
      public int pouredDay;
      public List<Board> boards = new List<Board>();
    }
    static readonly List<Spec> VillaSpecs;
    static readonly List<Spec> AllVillaSpecs;
    static readonly List<Spec> CottageSpecs;
    /// <summary>
    /// Chooses the cottage list, all villa storeys, or only the first storey, depending on the site
    /// flags.
    /// </summary>
    public static List<Spec> Specs { get { return FormworkPlan.CottageSite ? CottageSpecs : FormworkPlan.VillaLiveSite ? AllVillaSpecs : VillaSpecs; } }
    static LintelCasting() {
      VillaSpecs = VillaWorkshop.FirstStoreyLintels();
      AllVillaSpecs = VillaWorkshop.AllStoreyLintels();
      CottageSpecs = new List<Spec> {
        new Spec{id=101,name="小屋门过梁",length=WallPlan.Beam(0).width,width=.115f,height=.075f},
        new Spec{id=102,name="小屋窗过梁",length=WallPlan.Beam(1).width,width=.115f,height=.075f}
      };
    }
    /// <summary>
    /// Ids from 101 up resolve against the cottage list and all others against every villa storey,
    /// so the lookup doesn't depend on the current site; an unknown id gives null.
    /// </summary>
    public static Spec Definition(int id) { return (id >= 101 ? CottageSpecs : AllVillaSpecs).Find(p => p.id == id); }
    public static Job Find(FormworkPlan.State s, int id) { return s.lintels == null ? null : s.lintels.Find(p => p.id == id); }
    public const float EndThickness = .02f, EndWidthTolerance = .01f;
    /// <summary>
    /// Accepts widths within ±0.01 of the target, plus a tiny float margin; for a target of 0.115
    /// that is 0.105 to 0.125.
    /// </summary>
    public static bool AcceptEndWidth(float width, float target) { return Mathf.Abs(width - target) <= EndWidthTolerance + .000001f; }
    // 吸附到相邻板边、梁端和居中位置。
    public static float SnapSideBoard(FormworkPlan.State s, Job j, FormworkPlan.Piece p, int side, bool flip, float pointer) {
      // Start is measured from the lintel's low end, and the raw start centres the piece on the
      // pointer. Candidates are: flush with either extended end, centred when the piece spans the
      // length plus both end boards, and butted against each board on that side. The nearest
      // candidate within 0.18 wins. For example, with length 1.2, width 0.6 and pointer 0.35, the
      // start is 0.05, and -0.02 is 0.07 away, so it is chosen.
      float width = Size(p,flip).x, pieceLength = Definition(j.id).length, start = pointer - width / 2,
        best = .18f, chosen = start;
      var candidates = new List<float>{ -EndThickness, pieceLength + EndThickness - width };
      if (width >= pieceLength + 2 * EndThickness) candidates.Insert(0, (pieceLength - width) / 2);
      foreach (var b in j.boards) { if (b.side != side) continue; var q = s.pieces.Find(x => x.id == b.piece); if (q == null) continue; candidates.Add(b.start + Size(q,b.flip).x); candidates.Add(b.start - width); }
      foreach (var c in candidates) {
        if (Mathf.Abs(c - start) < best) { best = Mathf.Abs(c - start); chosen = c; }
      }
      string none; if (Fits(s,j,new Board{side=side,start=chosen,flip=flip},p,out none)) return chosen;
      // If the first choice doesn't fit, this picks the nearest fitting candidate whose span,
      // widened by 0.18, still holds the pointer; if none fits, the first choice is returned
      // unchanged.
      best = float.MaxValue;
      foreach (var c in candidates) {
        if (pointer < c - .18f || pointer > c + width + .18f || Mathf.Abs(c-start) >= best) continue;
        if (Fits(s,j,new Board{side=side,start=c,flip=flip},p,out none)) { best=Mathf.Abs(c-start); chosen=c; }
      }
      return chosen;
    }
    public static bool LongEdgeHorizontal(FormworkPlan.Piece p) { Vector2 e = FormworkPlan.Extent(p.shape); return e.y > e.x; }
    /// <summary>
    /// Tries the piece unflipped, then flipped. Flip is left true after the second try even when
    /// neither orientation matches.
    /// </summary>
    public static bool EndOrientation(FormworkPlan.Piece p, Spec d, out bool flip) {
      Vector2 e = FormworkPlan.Extent(p.shape); flip = false;
      if (AcceptEndWidth(e.x, d.width) && e.y + 1e-5f >= d.height) return true;
      flip = true; return AcceptEndWidth(e.y, d.width) && e.x + 1e-5f >= d.height;
    }
    public static Vector2 Size(FormworkPlan.Piece p, bool flip) { Vector2 e = FormworkPlan.Extent(p.shape); return flip ? new Vector2(e.y, e.x) : e; }
    public static List<Vector2> Footprint(Job j) {
      var d = Definition(j.id);
      // Pads the lintel by 0.12 in each direction, so the frame keeps clear ground around the
      // concrete.
      return TransformRect(j, d.length + .12f, d.width + .12f, Vector2.zero);
    }
    static List<Vector2> TransformRect(Job j, float x, float z, Vector2 offset) {
      var r = FormworkPlan.Rect(x, z);
      // The offset is applied in job-local space, then rotated by the job angle and moved to its
      // position.
      for (int i = 0; i < r.Count; i++) r[i] = j.position + FormworkPlan.Rotate(r[i] + offset, j.angle);
      return r;
    }
    public static List<Vector2> BoardFootprint(Job j, Board b, FormworkPlan.Piece p) {
      var d = Definition(j.id); Vector2 e = Size(p, b.flip);
      // End boards lie across the beam, EndThickness deep, with side 2 just beyond the negative
      // end and side 3 beyond the positive end, each set out by EndWidthTolerance.
      if (b.side >= 2) return TransformRect(j, EndThickness, e.x, new Vector2((b.side == 2 ? -1 : 1) * (d.length / 2 + EndWidthTolerance), 0));
      // Side boards begin at local -length/2 + start, so start 0 is flush with the low end; side 0
      // sits on the negative-width face.
      return TransformRect(j, e.x, EndThickness, new Vector2(-d.length / 2 + b.start + e.x / 2, (b.side == 0 ? -1 : 1) * (d.width / 2 + EndWidthTolerance)));
    }
    /// <summary>
    /// Overlap counts only above 1e-5 area, so footprints that merely touch do not block each
    /// other; ignoreJob lets a job be tested against everyone but itself.
    /// </summary>
    public static bool Occupies(FormworkPlan.State s, List<Vector2> poly, int ignoreJob = 0) {
      if (s.lintels == null) return false;
      foreach (var j in s.lintels) {
        // 已送走的工程体只作为成品记录，不能继续阻止放置新过梁。
        if (j.id == ignoreJob || j.delivered) continue;
        if (FormworkPlan.Area(FormworkPlan.Intersect(poly, Footprint(j))) > 1e-5f) return true;
        foreach (var b in j.boards) {
          var p = s.pieces.Find(x => x.id == b.piece); if (p == null) continue;
          if (FormworkPlan.Area(FormworkPlan.Intersect(poly, BoardFootprint(j, b, p))) > 1e-5f) return true;
        }
      }
      return false;
    }
    /// <summary>
    /// The reason is preset to the failure text and replaced only on success. ignorePiece excludes
    /// the piece being attached, so its own yard spot doesn't block it.
    /// </summary>
    static bool ClearSite(FormworkPlan.State s, List<Vector2> poly, int ignoreJob, int ignorePiece, out string reason) {
      reason = "请放在空地内，并避开房屋、垃圾桶和已有材料";
      if (!FormworkPlan.YardBounds(new FormworkPlan.Piece { shape = poly, yardPosition = Vector2.zero })
          || Occupies(s,poly,ignoreJob) || CottageSawBench.Overlaps(poly)) return false;
      foreach (var p in s.pieces) if (FormworkPlan.IsStock(p) && p.yardSet && p.id != ignorePiece
          && FormworkPlan.Area(FormworkPlan.Intersect(poly, FormworkPlan.YardWorld(p))) > 1e-5f) return false;
      reason = "位置可用，按住左键放下尺寸框"; return true;
    }
    public static bool CanSite(FormworkPlan.State s, Job j, out string reason) { return ClearSite(s,Footprint(j),j.id,0,out reason); }
    /// <summary>
    /// A job can be moved only while it has no boards and no pour; the new job replaces the old
    /// one, so every progress flag starts fresh, and extendedSides is always set.
    /// </summary>
    public static bool PlaceFrame(FormworkPlan.State s, int id, Vector2 point, float angle, out string reason) {
      reason = "这根过梁已开始制作"; var old = Find(s,id);
      if (Definition(id) == null || (old != null && (old.boards.Count > 0 || old.pour > 0))) return false;
      var j = new Job { id = id, position = point, angle = angle, extendedSides = true };
      // CanSite ignores this id, so the old frame of the same job never blocks its own move.
      if (!CanSite(s, j, out reason)) return false;
      if (s.lintels == null) s.lintels = new List<Job>();
      if (old != null) s.lintels.Remove(old);
      s.lintels.Add(j);
      return true;
    }
    static bool IsRectangle(FormworkPlan.Piece p) {
      Vector2 e = FormworkPlan.Extent(p.shape);
      // A 0.3 × 0.1 quad with area 0.03 passes; an L shape or a rotated quad has less area than
      // its extent and fails.
      return p.shape.Count == 4 && Mathf.Abs(FormworkPlan.Area(p.shape) - e.x * e.y) < 1e-5f;
    }
    public static bool Fits(FormworkPlan.State s, Job j, Board board, FormworkPlan.Piece p, out string reason, bool checkSite = true) {
      reason = "请选择未使用的矩形模板";
      if (p == null || p.kind != FormworkPlan.Kind.Panel || !IsRectangle(p)
          || board.side < 0 || board.side > 3 || !Finite(board.start)) return false;
      Spec d = Definition(j.id); var size = Size(p,board.flip);
      // Height is checked first, in the chosen orientation, for both side and end boards.
      if (size.y + 1e-5f < d.height) { reason = string.Format("模板高度不足：至少 {0:F0} mm，当前 {1:F0} mm", d.height*1000,size.y*1000); return false; }
      if (board.side >= 2) {
        if (!AcceptEndWidth(size.x,d.width)) { reason = string.Format("端板宽允许 {0:F0}～{1:F0} mm，当前 {2:F1} mm；Q 可调换板长高", (d.width-EndWidthTolerance)*1000,(d.width+EndWidthTolerance)*1000,size.x*1000); return false; }
        if (j.boards.Exists(b => b.side == board.side && b != board)) { reason = "这个端面已封好"; return false; }
      } else {
        const float overlap = .0005f;
        // The board must overlap the 0..length span by at least EndThickness; for example, length
        // 1.0, start -0.49 and width 0.52 overlap by 0.03 and pass.
        if (Mathf.Min(d.length, board.start + size.x) - Mathf.Max(0, board.start) < EndThickness) { reason = "模板需覆盖这根过梁的侧面"; return false; }
        foreach (var other in j.boards) {
          if (other.side != board.side || other == board) continue;
          var q = s.pieces.Find(x => x.id == other.piece); if (q == null) continue;
          // Boards on the same side may share up to 0.0005, so edges that butt together are not
          // treated as overlapping.
          if (Mathf.Min(board.start + size.x, other.start + Size(q, other.flip).x) - Mathf.Max(board.start, other.start) > overlap) { reason = "与这一侧已有模板重叠，请对齐板边拼接"; return false; }
        }
      }
      // Valid passes false here so stored boards are not rejected by their own yard occupancy.
      if (checkSite) {
        string site; if (!ClearSite(s, BoardFootprint(j, board, p), j.id, p.id, out site)) { reason = site; return false; }
      }
      reason = board.side < 2 ? "长侧板可安装，允许超出梁端；按住固定" : "端板宽度符合本关尺寸，可安装，按住固定"; return true;
    }
    public static bool Attach(FormworkPlan.State s, int jobId, int pieceId, int side, float start, bool flip, out string reason) {
      var j = Find(s,jobId); var p = s.pieces.Find(x=>x.id==pieceId); reason="该材料或过梁当前不可装模";
      if (j == null || j.pour > 0 || p == null || !FormworkPlan.IsStock(p)) return false;
      // End boards ignore the given start, because their footprint depends only on the side.
      var b = new Board{piece=pieceId,side=side,start=side<2?start:0,flip=flip};
      if (!Fits(s,j,b,p,out reason)) return false;
      // The piece leaves the stock yard and belongs to this job until Detach, Strip or BuyFinished
      // releases it.
      p.lintelId = jobId; p.yardSet = false; j.boards.Add(b); FormworkPlan.SettleYard(s); return true;
    }
    public static float FaceCoverage(FormworkPlan.State s, Job j, int side) {
      var d = Definition(j.id);
      if (side >= 2) return j.boards.Exists(b=>b.side==side) ? 1 : 0;
      // With extendedSides, the face runs from -EndThickness to length+EndThickness, so side
      // boards must also cover the end boards' edges.
      float low = j.extendedSides ? -EndThickness : 0, high = d.length + (j.extendedSides ? EndThickness : 0), covered = 0, reach = low;
      var spans = new List<Vector2>();
      foreach (var b in j.boards) {
        if (b.side != side) continue;
        var p = s.pieces.Find(x => x.id == b.piece); if (p == null) continue;
        spans.Add(new Vector2(Mathf.Max(low,b.start), Mathf.Min(high,b.start + Size(p,b.flip).x)));
      }
      // Sorting by start lets one sweep add only the part of each span beyond the furthest reach
      // so far. For example, [-0.02,0.5] and [0.49,1.02] on a 1.0 beam cover 1.04 of 1.04, while a
      // gap of 0.01 leaves about 0.99.
      spans.Sort((a,b) => a.x.CompareTo(b.x));
      foreach (var e in spans) {
        if (e.y > Mathf.Max(reach,e.x)) covered += e.y - Mathf.Max(reach,e.x);
        reach = Mathf.Max(reach,e.y);
      }
      return Mathf.Clamp01(covered / (high - low));
    }
    /// <summary>
    /// Closed requires every face at nearly full coverage, so even a millimetre gap on one side
    /// blocks rebar and pouring.
    /// </summary>
    public static bool Closed(FormworkPlan.State s, Job j) { for (int i=0;i<4;i++) if (FaceCoverage(s,j,i) < .99999f) return false; return true; }
    public static bool AddRebar(FormworkPlan.State s, int id) { var j=Find(s,id); if(j==null||j.rebar||j.pour>0||!Closed(s,j))return false; j.rebar=true; return true; }
    public static bool Pour(FormworkPlan.State s, int id, float amount) {
      var j=Find(s,id); if(j==null||!j.rebar||!Closed(s,j)||j.pour>=1||!Finite(amount)||amount<=0)return false;
      // Partial pours add up and are clamped at 1; a job can take no more once full.
      j.pour=Mathf.Min(1,j.pour+amount);
      if (j.pour>=1) {
        j.pouredDay=SiteDay.Today; var d=SiteDay.Active;
        // The reward is shown only when Award returns true for this per-site, per-lintel key.
        if (d) { string k="process:"+(FormworkPlan.CottageSite?"cottage":"villa")+":lintel:"+id+":strip"; if(d.state.Award(k,200))d.NotifyReward(Definition(id).name+"浇筑",200); }
      }
      return true;
    }
    // 误放的板可退回场地；浇筑开始后则不能改变已封模的混凝土形状。
    public static bool Detach(FormworkPlan.State s, int id, int piece) {
      // Removes every board that uses the piece and clears rebar, so rebar must be added again
      // after the form is closed once more.
      var j=Find(s,id); var p=s.pieces.Find(x=>x.id==piece);
      if(j==null||p==null||j.pour>0||!j.boards.Exists(b=>b.piece==piece)) return false;
      j.boards.RemoveAll(b=>b.piece==piece); p.lintelId=0; p.yardSet=false; j.rebar=false; return true;
    }
    public static int RemainingCureDays(Job job, int today) {
      if (job == null || job.pour < 1 || job.stripped || job.pouredDay == 0 || today == 0) return 0;
      // Poured on day 5 with 2 cure days gives 1 left on day 6 and 0 on day 7.
      return Mathf.Max(0, job.pouredDay + GameplayTuning.Current.lintelCureDays - today);
    }
    public static bool Strip(FormworkPlan.State s,int id) {
      // Stripping needs a full pour and finished curing; all board pieces then return to unset
      // yard stock.
      var j=Find(s,id); if(j==null||j.pour<1||j.stripped || RemainingCureDays(j, SiteDay.Today) > 0)return false;
      foreach (var b in j.boards) { var p=s.pieces.Find(q=>q.id==b.piece); p.lintelId=0;p.yardSet=false; }
      j.boards.Clear(); j.stripped=true; return true;
    }
    public static bool BuyFinished(FormworkPlan.State s,int id) {
      var j=Find(s,id); int cost=GameplayTuning.Current.finishedLintelCost;
      // Allowed before or during a partial pour, but not once full, stripped or delivered; coins
      // are deducted only after the checks pass.
      if(j==null||j.pour>=1||j.stripped||j.delivered||s.coins<cost)return false;
      s.coins-=cost;
      // 买成品直接表示现场已有合格梁体，避免剩余废模板还能继续参与空间计算。
      foreach (var b in j.boards) { var p=s.pieces.Find(q=>q.id==b.piece); if(p!=null){p.lintelId=0;p.yardSet=false;} }
      // pouredDay 0 makes the remaining cure days 0, so the bought beam counts as ready at once.
      j.boards.Clear(); j.rebar=true; j.pour=1; j.stripped=true; j.pouredDay=0; FormworkPlan.ArrangeNewStock(s);
      FormworkPlan.SettleYard(s); return true;
    }
    static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
    /// <summary>
    /// Checks each job for a unique known id, finite values and a pour within 0..1. An undelivered
    /// job must lie in bounds without overlapping other jobs. Every board needs a distinct,
    /// unplaced piece linked back to this job that fits and stays in bounds. The stage rules must
    /// also hold.
    /// </summary>
    public static bool Valid(FormworkPlan.State s) {
      var used=new HashSet<int>(); var ids=new HashSet<int>();
      if (s.lintels!=null) foreach (var j in s.lintels) {
        if (j == null || Definition(j.id) == null || !ids.Add(j.id) || j.boards == null || !Finite(j.position.x) || !Finite(j.position.y) || !Finite(j.angle) || !Finite(j.pour) || j.pour<0 || j.pour>1) return false;
        if (!j.delivered && (!FormworkPlan.YardBounds(new FormworkPlan.Piece{shape=Footprint(j)}) || Occupies(s,Footprint(j),j.id))) return false;
        foreach (var b in j.boards) {
          if (b==null || !Finite(b.start) || !used.Add(b.piece)) return false;
          var p=s.pieces.Find(q=>q.id==b.piece); string reason; if (p==null || p.placed || p.lintelId!=j.id || !Fits(s,j,b,p,out reason,false)) return false;
          if (!FormworkPlan.YardBounds(new FormworkPlan.Piece{shape=BoardFootprint(j,b,p)}) || Occupies(s,BoardFootprint(j,b,p),j.id)) return false;
        }
        // 已送车的梁体没有继续固化的余地，不能藏在场内。
        if (j.delivered && !j.stripped) return false;
        // A stripped job needs a full pour, rebar and no boards; an unstripped job with rebar or
        // any pour must still be closed.
        if (j.stripped) { if (j.pour != 1 || !j.rebar || j.boards.Count != 0) return false; }
        else if (j.rebar || j.pour > 0) { if (!Closed(s,j)) return false; }
        if (j.pour>0 && !j.rebar) return false;
      }
      // Any piece claiming a lintel must be a panel that some board actually uses and that has not
      // been placed elsewhere.
      foreach (var p in s.pieces) if (p.lintelId!=0 && (!used.Contains(p.id) || p.placed || p.kind!=FormworkPlan.Kind.Panel)) return false;
      return true;
    }
  }
}
