/*
 * Self-checking scenarios drive FormworkPlan through buying, cutting, placing, yard storage,
 * snapping, migration and save validation, and throw on the first failed expectation. Run is the
 * entry point. It forces the non-villa site and runs the legacy checks: yard rules, fit rules,
 * placement, cut, money and save checks, and finally the loaded reference layout. It then switches
 * to the villa site for the villa layout and the lintel casting tests, and restores the site flag
 * afterwards. Install and Example are shared builders. Most scenarios start from a fresh State,
 * but YardRules carries one state through many steps and rolls back through a clone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Brickwork
{
    public static class FormworkTests
    {
        /// <summary>
        /// Shape read by JsonUtility from the reference asset; JsonUtility fills only public fields
        /// of Serializable classes.
        /// </summary>
        [Serializable] private class Reference { public List<ReferencePiece> pieces; }
        /// <summary>
        /// One stored piece; length and width are turned into a rectangle shape through
        /// FormworkPlan.Rect.
        /// </summary>
        [Serializable]
        private class ReferencePiece
        {
            public int id; public FormworkPlan.Kind kind;
            public Vector2 position; public float angle, length, width;
        }
        /// <summary>
        /// Rebuilds the stored layout directly as placed pieces, without Buy or Place, then repairs
        /// its known gap and requires a complete, valid floor.
        /// </summary>
        public static FormworkPlan.State ReferenceExample()
        {
            // If the asset is absent, Resources.Load yields null and reading text throws, so a
            // missing resource stops the run before any check.
            var reference = JsonUtility.FromJson<Reference>(Resources.Load<TextAsset>("FormworkReference").text);
            var s = new FormworkPlan.State();
            foreach (var item in reference.pieces)
            {
                var p = new FormworkPlan.Piece { id=item.id, kind=item.kind, position=item.position, angle=item.angle,
                    shape=FormworkPlan.Rect(item.length,item.width), placed=true};
                // Pieces added by hand skip Buy, so the purchased volume is summed here to keep
                // the volume ledger consistent for Valid.
                s.pieces.Add(p); s.purchasedVolume += FormworkPlan.Volume(p);
                // Keeps nextId one past the highest loaded id so the Buy calls below cannot reuse
                // an id; with ids 3, 7 and 5, nextId ends at 8.
                s.nextId = Mathf.Max(s.nextId,p.id+1);
            }
            // Pieces 49 and 50 must fail their check before the repair; otherwise the data no
            // longer exercises the unsupported case that the repair fills.
            foreach (var id in new[]{49,50}) Require(!FormworkPlan.CheckPlacement(s, s.pieces.Find(p => p.id == id),-1).valid, "reference missing support no longer detected");
            Install(s, FormworkPlan.Kind.Secondary, new Vector2(1.17f,0.657741f));
            var piece = FormworkPlan.Buy(s, FormworkPlan.Kind.Secondary);
            // Only the first piece returned by the cut is placed; the other part stays in stock.
            Require(FormworkPlan.Cut(s,piece.id,Vector2.right,0.2f,out var pieces), "reference repair cut");
            Require(FormworkPlan.Place(s,pieces[0].id,new Vector2(1.47f,1.937741f),0,out var reason), reason);
            // Checks each placed piece separately, so a failure names the piece id and kind rather
            // than only reporting an invalid state.
            foreach (var p in s.pieces) if (p.placed)
            {
                var check=FormworkPlan.CheckPlacement(s,p);
                // Names is indexed by the enum value, so its order must follow the Kind order.
                Require(check.valid,"reference model #"+p.id+" "+FormworkPlan.Names[(int)p.kind]+": "+check.reason);
            }
            Require(FormworkPlan.Valid(s) && FormworkPlan.Coverage(s) > .995f, "reference layout does not complete target"); return s;
        }
        /// <summary>
        /// The exception aborts the whole run, so every check after the first failure is skipped.
        /// </summary>
        static void Require(bool condition,string message)
        {
            if(!condition)throw new Exception("Formwork: "+message);
        }
        /// <summary>
        /// Counts traced from the loops: 8 scaffolds on a 4 by 2 grid, 16 primaries turned 90
        /// degrees, 24 secondaries (4 rows, 2 offsets, 3 columns) and 12 cut panels. Layers are
        /// installed bottom-up because each placement needs support beneath it.
        /// </summary>
        public static FormworkPlan.State VillaExample()
        {
            // Run sets this flag before calling; a direct call on the other site fails here.
            Require(FormworkPlan.UseVillaSite, "Villa example requires villa site");
            var s=new FormworkPlan.State(); var scaffoldXs=new[]{-2.45f,-.85f,.85f,2.45f};
            var scaffoldYs=new[]{-1.2f,1.2f};
            foreach (var x in scaffoldXs)
                foreach (var y in scaffoldYs) Install(s,FormworkPlan.Kind.Scaffold,new Vector2(x,y));
            var lengthwise=new[]{-2.75f,-2.15f,-1.15f,-.55f,.55f,1.15f,2.15f,2.75f };
            var crossX=new[]{-2.2f,0f,2.2f};
            foreach (var x in lengthwise)
                foreach (var y in new[]{-1.1f,1.1f}) Install(s,FormworkPlan.Kind.Primary,new Vector2(x,y),90);
            // Three columns leave two 10 mm joints, hence 0.02; four rows leave three joints,
            // hence 0.03. The 0.01 added to each pitch below is that joint.
            float panelLength=(FormworkPlan.TargetWidth-.02f)/3;
            float panelWidth=(FormworkPlan.TargetDepth-.03f)/4;
            for(int row = 0; row < 4; row++)
                foreach(var y in new[]{-.3f,.3f})
                    foreach (var x in crossX) Install(s,FormworkPlan.Kind.Secondary,new Vector2(x,(row-1.5f)*(panelWidth+.01f)+y));
            for(int column = 0; column < 3; column++)
                for(int row = 0; row < 4; row++)
                {
                var p=FormworkPlan.Buy(s,FormworkPlan.Kind.Panel);
                Require(FormworkPlan.Cut(s,p.id,Vector2.right,panelLength-1.2f+.0015f,out var pieces), "villa panel length cut");
                // Reassigning pieces keeps pieces[0] of the second cut; only that part of the
                // twice-cut stock is placed.
                Require(FormworkPlan.Cut(s,pieces[0].id,Vector2.up,panelWidth-.6f+.0015f,out pieces), "villa panel width cut");
                // Column minus one puts the three columns at minus one pitch, zero and plus one
                // pitch.
                Require(FormworkPlan.Place(s,pieces[0].id,new Vector2((column-1)*(panelLength+.01f),(row-1.5f)*(panelWidth+.01f)),0,out var reason), reason);
                }
            // CoverageIncludingGaps is used because the 10 mm joints keep plain Coverage below
            // completion, as FitRules checks.
            Require(FormworkPlan.Valid(s) && FormworkPlan.CoverageIncludingGaps(s) > .9999f, "villa floor incomplete");
            return s;
        }

        static void YardRules()
        {
            // Trace: 0.3 s on target 1, then 0.2 s on target 2, does not fire. After a release,
            // 0.3 s and then 0.16 s on target 2 fire. Progress therefore resets on a target change
            // or a release, and the trigger needs more than 0.3 s of continuous hold but no more
            // than 0.46 s.
            var press=new FormworkPlan.PlacementPress();
            Require(!press.Advance(1,.3f), "early removal");
            Require(!press.Advance(2,.2f), "changed target retained removal progress");
            press.Release(false);
            Require(!press.Advance(2,.3f), "released removal retained progress");
            Require(press.Advance(2,.16f), "completed hold did not remove");
            // After firing, holding on does not fire again, even on a new target, until the press
            // is released.
            Require(!press.Advance(2,1) && !press.Advance(3,1), "held removal repeated into placement");
            press.Release(false);
            Require(press.Advance(3,.46f), "next press did not rearm");
            var s=Example(true);
            // The placed pieces are serialised to JSON and joined, so any field change made by
            // ArrangeNewStock breaks the string comparison.
            var immutableSite=string.Join("|",s.pieces.FindAll(p=>p.placed).ConvertAll(p=>JsonUtility.ToJson(p)));
            FormworkPlan.ArrangeNewStock(s);
            Require(string.Join("|",s.pieces.FindAll(p=>p.placed).ConvertAll(p=>JsonUtility.ToJson(p)))==immutableSite,"completed floor changed by yard initialization");
            var panel=FormworkPlan.Buy(s,FormworkPlan.Kind.Panel);
            var second=FormworkPlan.Buy(s,FormworkPlan.Kind.Panel);
            Require(FormworkPlan.StoreInYard(s,panel.id,new Vector2(5.1f,-2.5f),0,out var reason), reason);
            Require(FormworkPlan.StoreInYard(s,second.id,new Vector2(5.1f,-2.5f),0,out reason), reason);
            // Both panels sit at the same yard point, so the second stacks on the first; the
            // expected 0.025 includes the 5 mm gap.
            Require(Mathf.Abs(second.yardHeight-.025f)<.0001f, "panel stack must leave 5 mm gap");
            foreach (var kind in new[]{FormworkPlan.Kind.Primary,FormworkPlan.Kind.Secondary})
            {
                var st=new FormworkPlan.State();
                var a=FormworkPlan.Buy(st,kind); var b=FormworkPlan.Buy(st,kind);
                // A laid primary must measure 0.08 in yard height, which is its resting face.
                if (kind==FormworkPlan.Kind.Primary) Require(Mathf.Abs(FormworkPlan.Extent(FormworkPlan.YardWorld(a)).y-.08f)<.0001f, "laid timber must rest on 80 mm face");
                Require(FormworkPlan.StoreInYard(st,a.id,new Vector2(5,0),0,out reason), reason);
                Require(FormworkPlan.StoreInYard(st,b.id,new Vector2(5,0),0,out reason), reason);
                // Expected heights are 0.05 for a primary and 0.03 for a secondary, each plus the
                // 0.005 gap, and they must survive SettleYard and a clone.
                Require(Mathf.Abs(b.yardHeight-(kind==FormworkPlan.Kind.Primary?.05f:.03f)-.005f)<.0001f, "timber stack must leave 5 mm gap");
                FormworkPlan.SettleYard(st);
                Require(Mathf.Abs(b.yardHeight-(kind==FormworkPlan.Kind.Primary?.05f:.03f)-.005f)<.0001f && FormworkPlan.Valid(FormworkPlan.Clone(st)), "settle/save lost timber gap");
            }
            // The yard is bounded on both sides: the origin (inside the building) and (11, 3) are
            // refused, while (9, -2.3) turned 90 degrees is accepted.
            Require(!FormworkPlan.StoreInYard(s,panel.id,Vector2.zero,0,out reason), "yard material inside building");
            Require(FormworkPlan.StoreInYard(s,panel.id,new Vector2(9,-2.3f),90,out reason), "expanded yard unavailable");
            // Moves the panel back onto its stack so the discard below affects the second panel.
            Require(FormworkPlan.StoreInYard(s,panel.id,new Vector2(5.1f,-2.5f),0,out reason), reason);
            Require(!FormworkPlan.StoreInYard(s,panel.id,new Vector2(11,3),0,out reason), "stock beyond flat ground");
            // Adds 90 degrees and wraps at 360: 270 becomes 0, and 15 becomes 105.
            Require(FormworkPlan.QuarterTurn(0)==90 && FormworkPlan.QuarterTurn(270)==0 && FormworkPlan.QuarterTurn(15)==105, "quarter turn rotation");
            // Undo is modelled by replacing the whole state with this clone, not by reversing the
            // discard.
            var undoSnapshot=FormworkPlan.Clone(s);
            Require(FormworkPlan.Discard(s,panel.id), "discard stock");
            // Discarding the bottom panel must drop the panel above it to height zero.
            Require(second.yardHeight==0 && FormworkPlan.Valid(s), "stock did not settle or volume ledger lost");
            // The first piece of Example is a scaffold under load, so it cannot be discarded.
            Require(!FormworkPlan.Discard(s,s.pieces[0].id), "discarded installed support");
            s=undoSnapshot;
            Require(FormworkPlan.Valid(s) && s.pieces.Exists(p=>p.id==panel.id), "discard undo");
            var scaffold=FormworkPlan.Buy(s,FormworkPlan.Kind.Scaffold);
            Require(FormworkPlan.Place(s,scaffold.id,new Vector2(1.7f,1.2f),0,out reason), reason);
            Require(FormworkPlan.Retrieve(s,scaffold.id,out reason), reason);
            Require(FormworkPlan.StoreInYard(s,scaffold.id,new Vector2(4.2f,2.5f),0,out reason), reason);
            // The scaffold now in the yard must not be stored over the panel stack at (5.1, -2.5).
            Require(!FormworkPlan.StoreInYard(s,scaffold.id,new Vector2(5.1f,-2.5f),0,out reason), "scaffold overlaps stock");
            Require(FormworkPlan.Valid(FormworkPlan.Clone(s)), "yard save roundtrip");
            var saw=new FormworkPlan.SawStroke();
            float progress=0;
            Require(saw.Advance(true,1,ref progress), "first saw stroke");
            // While Release(true) is called between frames, 120 further held frames must cut
            // nothing. Only Release(false) rearms the stroke.
            for(int held=0; held<120; held++)
            {
                saw.Release(true);
                Require(!saw.Advance(true,.1f,ref progress), "held mouse repeated cut");
            }
            saw.Release(false);
            Require(saw.Advance(true,1,ref progress), "released saw did not rearm");

            var sheet=new FormworkPlan.State();
            var board=FormworkPlan.Buy(sheet,FormworkPlan.Kind.Panel);
            // Two cuts through the centre, first across and then along, on a fresh panel; Valid
            // then checks that volume is conserved.
            Require(FormworkPlan.Cut(sheet,board.id,Vector2.up,0,out var first), "horizontal cut");
            Require(FormworkPlan.Cut(sheet,first[0].id,Vector2.right,0,out first) && FormworkPlan.Valid(sheet), "vertical recut");
        }

        /// <summary>
        /// Buys, trims timber, places, and returns the piece that was actually placed. For timber
        /// that is the first cut part, not the purchased piece. A failed purchase stops the run.
        /// </summary>
        public static FormworkPlan.Piece Install(FormworkPlan.State s,FormworkPlan.Kind kind,Vector2 position,float angle=0)
        {
            var p=FormworkPlan.Buy(s,kind); Require(p!=null,"purchase");
            if (kind==FormworkPlan.Kind.Primary || kind==FormworkPlan.Kind.Secondary)
            {
                // Each primary and secondary is cut once, and the first part is kept as the
                // fixture timber.
                Require(FormworkPlan.Cut(s,p.id,Vector2.right,.8015f,out var pieces),"fixture timber cut");
                p=pieces[0];
            }
            Require(FormworkPlan.Place(s,p.id,position,angle,out var reason),reason);
            return p;
        }
        /// <summary>
        /// Builds the smallest valid stack: scaffolds at x ±0.6, primaries at x ±0.9 turned 90
        /// degrees, secondaries at y ±0.45, and an optional panel at the origin. The order matters,
        /// since each layer must rest on the one installed before it.
        /// </summary>
        public static FormworkPlan.State Example(bool panel=true)
        {
            var s=new FormworkPlan.State();
            Install(s,FormworkPlan.Kind.Scaffold,new Vector2(-.6f,0));
            Install(s,FormworkPlan.Kind.Scaffold,new Vector2(.6f,0));
            Install(s,FormworkPlan.Kind.Primary,new Vector2(-.9f,0),90);
            Install(s,FormworkPlan.Kind.Primary,new Vector2(.9f,0),90);
            Install(s,FormworkPlan.Kind.Secondary,new Vector2(0,-.45f));
            Install(s,FormworkPlan.Kind.Secondary,new Vector2(0,.45f));
            if(panel)Install(s,FormworkPlan.Kind.Panel,Vector2.zero);
            return s;
        }
        public static void Run()
        {
            // The flag is saved and restored in finally, so a failed check still leaves the site
            // setting as it was.
            var originalSite=FormworkPlan.UseVillaSite;
            FormworkPlan.UseVillaSite=false;
            try
            {
                RunLegacy();
                FormworkPlan.UseVillaSite=true;
                VillaExample();
                LintelCastingTests.Run();
            }
            finally { FormworkPlan.UseVillaSite=originalSite; }
        }

        static void RunLegacy()
        {
            YardRules();
            FitRules();
            var s=new FormworkPlan.State(); string reason;
            var loose=FormworkPlan.Buy(s,FormworkPlan.Kind.Primary);
            // A primary with nothing beneath it must be refused.
            Require(!FormworkPlan.Place(s,loose.id,Vector2.zero,0,out reason),"floating timber accepted");
            s=Example(false);
            var loadedScaffold=s.pieces.Find(p=>p.kind==FormworkPlan.Kind.Scaffold);
            Require(!FormworkPlan.Retrieve(s,loadedScaffold.id,out reason),"loaded scaffold removable");
            var spareScaffold=FormworkPlan.Buy(s,FormworkPlan.Kind.Scaffold);
            Require(!FormworkPlan.Place(s,spareScaffold.id,loadedScaffold.position,0,out reason),"overlapping frames accepted");
            // At x 3.5 the frame is partly outside the yard.
            Require(!FormworkPlan.Place(s,spareScaffold.id,new Vector2(3.5f,0),0,out reason),"frame partly outside yard accepted");
            var panel=FormworkPlan.Buy(s,FormworkPlan.Kind.Panel);
            Require(FormworkPlan.Place(s,panel.id,Vector2.zero,0,out reason),"four quadrant panel refused");
            // A single panel on this small stack must cover between 16% and 17% of the target.
            Require(FormworkPlan.Coverage(s)>.16f && FormworkPlan.Coverage(s)<.17f,"target coverage wrong");
            var overlap=FormworkPlan.Buy(s,FormworkPlan.Kind.Panel);
            Require(!FormworkPlan.Place(s,overlap.id,Vector2.zero,0,out reason),"overlapping panels accepted");
            Require(FormworkPlan.Retrieve(s,panel.id,out reason),"top panel retrieval");
            var secondary=s.pieces.Find(p=>p.kind==FormworkPlan.Kind.Secondary);
            Require(FormworkPlan.Retrieve(s,secondary.id,out reason),"unloaded secondary retrieval");
            // With one secondary removed, the same panel loses support and must be refused.
            Require(!FormworkPlan.Place(s,panel.id,Vector2.zero,0,out reason),"missing two quadrants accepted");
            Require(FormworkPlan.Place(s,secondary.id,secondary.position,secondary.angle,out reason),"secondary replace");
            var orphan=FormworkPlan.Buy(s,FormworkPlan.Kind.Primary);
            Require(!FormworkPlan.Place(s,orphan.id,new Vector2(-.3f,.8f),90,out reason),"single-side timber accepted");
            s=Example(true);
            // Rotating every position about the origin and adding the same angle keeps all
            // relative placements, so support must still hold.
            foreach(var p in s.pieces){p.position=FormworkPlan.Rotate(p.position,31);p.angle+=31;}
            Require(FormworkPlan.Valid(s),"arbitrary rotated support relationships");
            Require(FormworkPlan.Valid(FormworkPlan.Clone(s)),"JSON roundtrip");
            var cut=new FormworkPlan.State(); var full=FormworkPlan.Buy(cut,FormworkPlan.Kind.Panel);
            // An offset of 8 lies beyond the board: the cut must fail and leave exactly one piece.
            Require(!FormworkPlan.Cut(cut,full.id,Vector2.right,8,out var pieces) && cut.pieces.Count==1,"outside cut consumed material");
            Require(FormworkPlan.Cut(cut,full.id,FormworkPlan.Rotate(Vector2.right,37),.12f,out pieces) && pieces.Count==2,"diagonal board cut");
            Require(pieces[0].parent==full.id && pieces[1].parent==full.id,"offcut provenance");
            Require(FormworkPlan.Cut(cut,pieces[0].id,Vector2.up,0,out pieces),"recut polygon offcut");
            Require(FormworkPlan.Valid(cut),"polygon volume conservation");
            var timber=FormworkPlan.Buy(cut,FormworkPlan.Kind.Primary);
            Require(Mathf.Abs(FormworkPlan.Extent(timber.shape).x-2.4f)<.0001f,"timber stock length");
            // Cutting the 2.4 m timber at 1.15 returns a single piece; the other part counts as
            // scrap, so wasteVolume must grow.
            Require(FormworkPlan.Cut(cut,timber.id,Vector2.right,1.15f,out pieces) && pieces.Count==1,"small timber scrap disposal");
            Require(cut.wasteVolume>0 && FormworkPlan.Valid(cut),"kerf and waste accounting");
            var live=Example(true); var placed=live.pieces.Find(p=>p.kind==FormworkPlan.Kind.Panel);
            Require(!FormworkPlan.Cut(live,placed.id,Vector2.right,0,out pieces),"installed material can be cut");
            var poor=new FormworkPlan.State{coins=0};
            Require(FormworkPlan.Buy(poor,FormworkPlan.Kind.Panel)==null && poor.pieces.Count==0,"unpaid stock");
            // Each corruption is applied to a fresh clone so that only one fault is present at a
            // time: a non-finite position, a duplicate id, or a removed supporting piece.
            var broken=FormworkPlan.Clone(s); broken.pieces[0].position.x=float.NaN;
            Require(!FormworkPlan.Valid(broken),"nonfinite save");
            broken=FormworkPlan.Clone(s); broken.pieces[0].id=broken.pieces[1].id;
            Require(!FormworkPlan.Valid(broken),"duplicate IDs");
            broken=FormworkPlan.Clone(s); broken.pieces.RemoveAt(0);
            Require(!FormworkPlan.Valid(broken),"unsupported save");
            ReferenceExample();
            Debug.Log("FORMWORK_RULES_OK: free placement, contact regions, rotated geometry, overlap, dependency removal, arbitrary board cuts, offcut reuse, scrap, money, volume ledger, save validation");
        }

        static void FitRules()
        {
            // Steps of 15 degrees wrap at both ends: 0 minus one step is 345, and 345 plus one
            // step is 0.
            Require(FormworkPlan.StepAngle(0,-1)==345 && FormworkPlan.StepAngle(345,1)==0 && FormworkPlan.StepAngle(90,1)==105,"15 degree increments and wrap");
            var site=new FormworkPlan.State();
            var panel=new FormworkPlan.Piece{id=9,kind=FormworkPlan.Kind.Panel,shape=FormworkPlan.Rect(2.4f,1.2f),
                position=new Vector2(.94f,1.4f)};
            panel.position=FormworkPlan.SnapPanel(site,panel,out var wallReason);
            // Starting at (0.94, 1.4), the panel must end at (0.97, 1.44), 10 mm from both walls.
            Require(Mathf.Abs(panel.position.x-.97f)<.0001f && Mathf.Abs(panel.position.y-1.44f)<.0001f,"two-wall 10 mm corner snap");
            // Place the rotated shape at a coarse near-contact separation, then verify that
            // the actual geometric minimum is snapped to exactly one 10 mm cavity.
            panel.angle=15;
            panel.position=Vector2.zero;
            float farthest=0;
            // The vertex farthest along x is measured with the panel at the origin, so the panel
            // can be placed 0.04 short of the wall.
            foreach (var v in FormworkPlan.World(panel)) farthest=Mathf.Max(farthest,v.x);
            panel.position=new Vector2(FormworkPlan.WallX-farthest-.04f,0);
            panel.position=FormworkPlan.SnapPanel(site,panel,out wallReason);
            // Reset to a low value so that the maximum is taken over the snapped vertices only.
            farthest=-99;
            foreach (var v in FormworkPlan.World(panel)) farthest=Mathf.Max(farthest,v.x);
            Require(Mathf.Abs(FormworkPlan.WallX-farthest-.01f)<.0001f,"rotated sheet to wall gap");
            var fit=new FormworkPlan.State();
            // The installed panel spans x -0.8 to 0. The new panel is 0.6 wide, so at 0.34 it
            // spans 0.04 to 0.64, and snapping to 0.31 leaves a 0.01 joint.
            var installed=new FormworkPlan.Piece{id=1,kind=FormworkPlan.Kind.Panel,shape=FormworkPlan.Rect(.8f,1.2f),position=new Vector2(-.4f,0),placed=true};
            fit.pieces.Add(installed);
            panel=new FormworkPlan.Piece{id=2,kind=FormworkPlan.Kind.Panel,shape=FormworkPlan.Rect(.6f,.5f),position=new Vector2(.34f,0)};
            panel.position=FormworkPlan.SnapPanel(fit,panel,out var reason);
            // Both panel faces snap one 10 mm joint from the neighbour. A near top edge
            // must not create inactive-edge attraction.
            Require(Mathf.Abs(panel.position.x-.31f)<.0001f,"panel-to-panel 10 mm snap");
            panel.position=new Vector2(.34f,1.4f);
            Require((FormworkPlan.SnapPanel(fit,panel,out _)-panel.position).sqrMagnitude<.000001f,"remote edge extension attracted panel");
            panel.position=new Vector2(.2f,0);
            // At x 0.2 the new panel spans -0.1 to 0.5, giving an overlap of 0.1 in x and its full
            // 0.5 height in y.
            var overlaps=FormworkPlan.FindOverlaps(fit,panel);
            Require(overlaps.Count==1 && Mathf.Abs(overlaps[0].extent.x-.1f)<.0001f && Mathf.Abs(overlaps[0].extent.y-.5f)<.0001f,"overlap dimensions");
            // Move the complete pair while preserving its relative placement.
            installed.position=FormworkPlan.Rotate(installed.position,30);
            installed.angle=30;
            panel.position=FormworkPlan.Rotate(new Vector2(.34f,0),30);
            panel.angle=30;
            // Both panels are rotated 30 degrees about the origin, so the snapped result must be
            // the unrotated 0.31 rotated the same way.
            panel.position=FormworkPlan.SnapPanel(fit,panel,out reason);
            Require((panel.position-FormworkPlan.Rotate(new Vector2(.31f,0),30)).magnitude<.0001f,"rotated adjacent panel snap");
            panel.position=FormworkPlan.Rotate(new Vector2(.2f,0),30);
            overlaps=FormworkPlan.FindOverlaps(fit,panel);
            Require(overlaps.Count==1 && Mathf.Abs(overlaps[0].extent.x-.1f)<.0001f,"rotated local-axis overlap measure");
            // A 2.4-wide panel centred 0.98 inside the wall reaches 1.2 from its centre, so it
            // intrudes 0.22 past WallX.
            var wallTest=new FormworkPlan.Piece{id=5,kind=FormworkPlan.Kind.Panel,shape=FormworkPlan.Rect(2.4f,1.2f),position=new Vector2(FormworkPlan.WallX-.98f,0)};
            overlaps=FormworkPlan.FindOverlaps(site,wallTest);
            Require(overlaps.Count==1 && Mathf.Abs(overlaps[0].extent.x-.22f)<.0001f,"wall intrusion measurement");
            var preview=new FormworkPlan.State(); var whole=FormworkPlan.Buy(preview,FormworkPlan.Kind.Panel);
            FormworkPlan.SplitPreview(whole,FormworkPlan.Rotate(Vector2.right,45),.2f,out var aPoly,out var bPoly);
            var areaA=FormworkPlan.Area(aPoly); var areaB=FormworkPlan.Area(bPoly);
            Require(FormworkPlan.Cut(preview,whole.id,FormworkPlan.Rotate(Vector2.right,45),.2f,out var pieces) && pieces.Count==2,"preview cut");
            // Preview areas must match the pieces the real cut produces.
            Require(Mathf.Abs(FormworkPlan.Area(pieces[0].shape)-areaA)<.00001f && Mathf.Abs(FormworkPlan.Area(pieces[1].shape)-areaB)<.00001f,"displayed remnants differ from actual inventory");
            var legacy=Example(true); legacy.version=1;
            legacy.pieces[0].position=new Vector2(3,0);
            string before=JsonUtility.ToJson(legacy);
            var migrated=FormworkPlan.UpgradeSite(legacy,out int changed);
            // UpgradeSite must return a new valid state that keeps the piece count and coins and
            // reports 5 changed pieces.
            Require(changed==5 && FormworkPlan.Valid(migrated) && migrated.pieces.Count==legacy.pieces.Count && migrated.coins==legacy.coins,"old-yard conflicts must return to inventory with dependent pieces");
            // The input save must stay byte-identical as JSON after migration.
            Require(JsonUtility.ToJson(legacy)==before,"legacy save mutated during migration");
            var joints=new FormworkPlan.State();
            // Column centres at ±1.0875 with width 2.165 leave a 0.01 joint; a row pitch of 1.0225
            // with height 1.0125 leaves a 0.01 joint.
            for(int column=0; column<2; column++) for(int row=0; row<4; row++)
                joints.pieces.Add(new FormworkPlan.Piece{kind=FormworkPlan.Kind.Panel,shape=FormworkPlan.Rect(2.165f,1.0125f),placed=true,
                    position=new Vector2(column==0?-1.0875f:1.0875f,-1.5337499f+row*1.0225f)});
            Require(FormworkPlan.Coverage(joints)<.995f && FormworkPlan.CoverageIncludingGaps(joints)>.9999f,"10 mm joints prevent completion");
            // Removing one panel must drop gap-inclusive coverage below 90%, so the joint
            // allowance cannot mask a missing panel.
            joints.pieces.RemoveAt(0); Require(FormworkPlan.CoverageIncludingGaps(joints)<.9f,"joint allowances hid an unfilled panel");
            Debug.Log("FORMWORK_FIT_OK: 15-degree steps; wall/corner/rotated-panel snaps with 10 mm gap; actual local overlap dimensions; exact remnant previews; v1-to-v2 non-destructive migration");
        }
    }
    /// <summary>
    /// Holds an integer id on a scene object.
    /// </summary>
    public class FormworkPieceView:MonoBehaviour { public int id; }
    /// <summary>
    /// The mesh is destroyed together with this component so generated meshes are not leaked. The
    /// check uses Unity's destroyed-object test.
    /// </summary>
    public class FormworkOwnedMesh:MonoBehaviour { public Mesh mesh; void OnDestroy(){if(mesh)Destroy(mesh);} }
    /// <summary>
    /// An empty component; only its type can distinguish an object.
    /// </summary>
    public class FormworkBinView:MonoBehaviour{}
}
