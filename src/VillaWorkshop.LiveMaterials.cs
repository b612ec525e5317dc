/*
 * Drives an in-scene, end-to-end check of the villa's live material workflow, and sets up and
 * gates that workflow. The long coroutine moves control back and forth between this component and
 * the FormworkWorkshop it adds. It walks the game from an empty yard through lintels, both floor
 * slabs, the roof, tiles, paint and stone, and writes a PASS or FAIL line to a text file before
 * quitting with an exit code. InitializeLiveMaterials must run first: it sets the static
 * FormworkPlan site flags, flattens and clears the yard, and numbers the lintel slots.
 * MaterialCanEdit and the floor accessors turn `materials.floor` into the slab part and edit gate
 * that apply now.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace Brickwork
{
    public partial class VillaWorkshop : MonoBehaviour
    {
        /// <summary>
        /// Work is split into several try blocks with yields between them, because C# forbids a
        /// yield return inside a try that has a catch. Each catch writes the exception to the
        /// result file, logs it and quits with code 1, and yield break stops the rest. Only the
        /// last block writes PASS, and the coroutine exits with code 0 only after the day
        /// transition also checks out.
        /// </summary>
        IEnumerator LiveMaterialsTest()
        {
            // Two empty yields let two frames pass, so the first checks see the scene as it stands
            // after those startup frames.
            yield return null;
            yield return null;
            // The result file sits one folder above the data path. Every outcome replaces its
            // contents, so only the last write survives.
            string resultPath = Path.Combine(Application.dataPath, "../villa-live-test.txt");
            try
            {
                // At startup the villa component must hold control. It is enabled, while the
                // material workshop reports LiveReady but is itself disabled.
                Require(materialWorkshop.LiveReady && enabled && !materialWorkshop.enabled,
                    "Startup tool ownership");
                // FindObjectsOfType counts active objects, so exactly one bin view and one saw
                // bench marker must be live in the scene.
                Require(UnityEngine.Object.FindObjectsOfType<FormworkBinView>().Length == 1
                            && UnityEngine.Object.FindObjectsOfType<CottageSawBenchMarker>().Length
                                == 1,
                    "Yard fixtures must exist once at startup");
                // castSlots is filled by InitializeLiveMaterials with one entry per opening,
                // numbered from 1. Its count must equal both the casting spec count and 10.
                Require(FormworkPlan.MaterialYardWidth == 8f
                            && LintelCasting.Specs.Count == castSlots.Count
                            && castSlots.Count == 10,
                    "Expanded yard / all opening list");
                // Two half-metre pieces probe the yard's left edge. The one at x 4.5 must fall
                // outside YardBounds and the one at x 6.5 inside, with YardLeft above 5.
                Require(FormworkPlan.YardLeft > 5.0f
                            && !FormworkPlan.YardBounds(new FormworkPlan.Piece {
                                   shape = FormworkPlan.Rect(.5f, .5f), yardPosition = new Vector2(4.5f, 0f)
                               })
                            && FormworkPlan.YardBounds(new FormworkPlan.Piece {
                                   shape = FormworkPlan.Rect(.5f, .5f), yardPosition = new Vector2(6.5f, 0f)
                               }),
                    "Backfill area must stay outside material placement");
                // With no masonry done yet, neither floor editing nor the first-floor cheat may
                // succeed.
                Require(!FloorCanEdit(out _), "Premature floor work");
                Require(!CheatFirstFloor(), "Floor cheat bypassed masonry prerequisites");
                // With coins one below finishedLintelCost, buying job 1 must fail. At exactly the
                // price it must succeed, leaving 0 coins, the job stripped, the piece count
                // unchanged and the plan valid.
                FormworkPlan.State purchase = LintelCastingTests.Example();
                int finishedPrice = GameplayTuning.Current.finishedLintelCost;
                purchase.coins = finishedPrice - 1;
                Require(!LintelCasting.BuyFinished(purchase, 1), "Purchase accepted insufficient coins");
                purchase.coins = finishedPrice;
                int piecesBeforePurchase = purchase.pieces.Count;
                Require(LintelCasting.BuyFinished(purchase, 1)
                            && purchase.coins == 0
                            && LintelCasting.Find(purchase, 1).stripped
                            && purchase.pieces.Count == piecesBeforePurchase
                            && FormworkPlan.Valid(purchase),
                    "Finished lintel purchase / material return");
                Require(!LintelCasting.BuyFinished(purchase, 1), "Duplicate finished lintel purchase");
                // Every part is compared against IsRoofCap, so the cached target set can neither
                // miss a cap nor hold an extra part.
                EnsureRoofCapTargets();
                Require(roofCapTargets.Count > 0 && roofCapTargets.Count < 20,
                    "Roof hint cache must contain only the few end caps");
                foreach (Part p in parts)
                    Require(roofCapTargets.Contains(p) == IsRoofCap(p),
                        "Roof hint cache omitted or added a target");
                // Thirty passes of name matching over all parts are timed against thirty passes of
                // IsRoofCap over the cache only. With 4 caps, both counts would be 120, and both
                // timings go to the log.
                Stopwatch watch = Stopwatch.StartNew();
                int oldResult = 0;
                for (int i = 0; i < 30; i++)
                    foreach (Part p in parts)
                        if (p.go.name == "正脊端部封口" || p.go.name == "斜脊檐口封头")
                            oldResult++;
                double oldMs = watch.Elapsed.TotalMilliseconds;
                watch.Restart();
                int newResult = 0;
                for (int i = 0; i < 30; i++)
                    foreach (Part p in roofCapTargets)
                        if (IsRoofCap(p))
                            newResult++;
                Require(oldResult == newResult, "Roof hint candidates changed");
                UnityEngine.Debug.Log(
                    "ROOF_HINT_CACHE_OK parts=" + parts.Count + " targets=" + roofCapTargets.Count
                        + " old30ms=" + oldMs + " new30ms=" + watch.Elapsed.TotalMilliseconds);
                // Tool 0 is masonry and shows guides, and -1 hides them. Tool 2 hands control to
                // the material workshop, which disables this component.
                OpenVillaTool(0);
                Require(villaTool == 0 && showGuides, "Masonry tool");
                OpenVillaTool(-1);
                Require(!showGuides, "Roam guides");
                OpenVillaTool(2);
                Require(!enabled && materialWorkshop.enabled, "Live shop entry");
                // Runs while the material workshop holds control, before the shop screenshot
                // below.
                materialWorkshop.TestLiveStock();
            }
            catch (Exception exception)
            {
                File.WriteAllText(resultPath, "FAIL: " + exception);
                UnityEngine.Debug.LogException(exception);
                Application.Quit(1);
                yield break;
            }
            // Waiting for the end of the frame lets the shop view finish rendering before the
            // capture. The null yield after it lets one more frame pass.
            yield return new WaitForEndOfFrame();
            UnityEngine.ScreenCapture.CaptureScreenshot(
                Path.Combine(Application.dataPath, "../villa-live-shop.png"));
            yield return null;
            try
            {
                // Returning with tool 4 must re-enable this component, disable the workshop and
                // leave exactly 4 pieces in the material state.
                materialWorkshop.TestReturnVilla(4);
                Require(enabled && !materialWorkshop.enabled && materials.pieces.Count == 4,
                    "Same-scene materials return");
                // Cast order is rebar, then a full pour, then stripping. Installation at slot 1
                // then fails while no ground-floor brick is done. Once stage-0 brick parts are
                // marked done, it succeeds, marks the slot done and sets the job delivered. A
                // repeat install must fail.
                FormworkPlan.State castStock = LintelCastingTests.Example();
                Require(LintelCasting.AddRebar(castStock, 1)
                            && LintelCasting.Pour(castStock, 1, 1f)
                            && LintelCasting.Strip(castStock, 1),
                    "Cast workflow");
                Require(!InstallCast(castStock, 1), "Floating lintel installation");
                foreach (Part masonryPart in masonry)
                    if (masonryPart.stage == 0 && masonryPart.brick)
                        masonryPart.done = true;
                Require(InstallCast(castStock, 1) && castSlots[1].done
                            && LintelCasting.Find(materials, 1).delivered,
                    "Manual cast installation");
                Require(!InstallCast(castStock, 1), "Duplicate cast installation");
                // Searches every ordered pair of distinct, unfinished ground-floor slots that
                // CastMatches accepts, and the last pair found is kept. Slot numbers start at 1,
                // so matching stays 0 only when no pair exists.
                int matching = 0, target = 0;
                foreach (KeyValuePair<int, Part> a in castSlots)
                    foreach (KeyValuePair<int, Part> b in castSlots)
                        if (a.Key != b.Key && a.Value.stage == 0 && b.Value.stage == 0
                                && !a.Value.done && !b.Value.done && CastMatches(a.Key, b.Key))
                        {
                            matching = a.Key;
                            target = b.Key;
                        }
                Require(matching > 0, "Matching opening fixture");
                // A finished job for the matching opening is placed on slot 1's footprint. Plan
                // validity then shows that a delivered lintel's footprint can be occupied again.
                castStock.lintels.Add(new LintelCasting.Job {
                    id = matching, position = LintelCasting.Find(castStock, 1).position,
                    rebar = true, pour = 1f, stripped = true
                });
                Require(FormworkPlan.Valid(castStock), "Delivered footprint must be reusable");
                Require(CastDestinations(matching).Exists(
                            d => d.id == target && d.ready),
                    "Interchangeable destination hint");
                // With coins set to -1, installing into target must fail. Neither the target slot
                // nor the job's delivered flag may change, so a failed install leaves nothing half
                // done.
                castStock.coins = -1;
                Require(!InstallCast(castStock, matching, target)
                            && !castSlots[target].done
                            && !LintelCasting.Find(castStock, matching).delivered,
                    "Failed installation must be atomic");
                // Coins are raised so AcceptMaterials takes the fixture. The held-cast install
                // through tool 1 must fill target, leave matching open and record installedSlot as
                // target. Control must then come back to villa tool 4.
                castStock.coins = 5000;
                Require(AcceptMaterials(castStock), "Cast fixture state");
                OpenVillaTool(1);
                materialWorkshop.TestInstallHeldCast(matching, target);
                Require(castSlots[target].done && !castSlots[matching].done
                            && LintelCasting.Find(materials, matching).installedSlot == target,
                    "Same dimensions must install in another opening");
                Require(enabled && !materialWorkshop.enabled && villaTool == 4,
                    "Tasks reopen after installation");
                // Every ground-floor slot and the backfill are finished, and Refresh recomputes
                // the gates. The automatic ring must then appear, yet the first floor still cannot
                // be completed without player formwork.
                foreach (KeyValuePair<int, Part> item in castSlots)
                    if (item.Value.stage == 0)
                        item.Value.done = true;
                backfill.done = true;
                Refresh();
                Require(FloorCanEdit(out _) && automaticRing,
                    "Automatic ring forms missing");
                Require(!CompleteCraft(FirstFloorConcrete),
                    "Floor bypassed player formwork");
                // The snapshot lets the cheat's effects be undone afterwards. The cheat must
                // finish the first floor, move to floor 1 and leave no placed piece, and a second
                // call must fail.
                SaveData beforeCheat = Snapshot();
                Require(CheatFirstFloor() && IsFinished(FirstFloorConcrete)
                            && materials.floor == 1
                            && !materials.pieces.Exists(p => p.placed),
                    "First floor cheat must advance even with no installed forms");
                Require(!CheatFirstFloor(), "Repeated first-floor cheat");
                ApplySnapshot(beforeCheat);
                // Accepting the complete villa formwork example must set manualFloorReady and move
                // the first floor to step 2.
                FormworkPlan.State material = FormworkTests.VillaExample();
                Require(AcceptMaterials(material) && manualFloorReady
                            && FirstFloorConcrete.step == 2,
                    "Completed formwork must unlock tying");
                // Restores the workshop stock before opening the scaffold tool, index 6, in the
                // same scene.
                materialWorkshop.RestoreVillaStock();
                OpenVillaTool(6);
                Require(materialWorkshop.enabled && !enabled, "Same-scene scaffold tool");
                materialWorkshop.TestSupportRemovalAndOverlap();
            }
            catch (Exception exception)
            {
                File.WriteAllText(resultPath, "FAIL: " + exception);
                UnityEngine.Debug.LogException(exception);
                Application.Quit(1);
                yield break;
            }
            yield return new WaitForEndOfFrame();
            UnityEngine.ScreenCapture.CaptureScreenshot(
                Path.Combine(Application.dataPath, "../villa-live-supports.png"));
            yield return null;
            try
            {
                // The snapshot goes through JsonUtility and back, so anything not serialized would
                // be lost. The floor must still be ready, with 60 placed pieces.
                materialWorkshop.TestReturnVilla(4);
                SaveData data = Snapshot();
                Require(Valid(data), "Integrated state snapshot");
                ApplySnapshot(JsonUtility.FromJson<SaveData>(
                    JsonUtility.ToJson(data)));
                Require(manualFloorReady
                            && materials.pieces.FindAll(p => p.placed).Count == 60,
                    "Material state roundtrip");
                // With all panels removed, purchasedVolume is rebuilt as the waste volume plus
                // each remaining piece's volume. Accepting that state must clear manualFloorReady
                // and drop the slab back to step 0.
                FormworkPlan.State remainingPanels = FormworkPlan.Clone(materials);
                remainingPanels.pieces.RemoveAll(p => p.kind == FormworkPlan.Kind.Panel);
                remainingPanels.purchasedVolume = remainingPanels.wasteVolume;
                foreach (FormworkPlan.Piece piece in remainingPanels.pieces)
                    remainingPanels.purchasedVolume += FormworkPlan.Volume(piece);
                Require(AcceptMaterials(remainingPanels) && !manualFloorReady
                            && FirstFloorConcrete.step == 0,
                    "Removing floor panels must relock pour");
                FormworkPlan.State completeFloor = FormworkTests.VillaExample();
                Require(AcceptMaterials(completeFloor), "Finished floor fixture");
                // Piece count, purchased volume and coins are recorded here. The later checks for
                // both floors compare against these same values.
                int materialCount = materials.pieces.Count;
                float purchasedBefore = materials.purchasedVolume;
                int coinsBefore = materials.coins;
                // Stripping must return every piece to the yard with yardSet true and none placed,
                // without changing the count, volume or coins.
                Require(CompleteCraft(FirstFloorConcrete), "Complete slab stripping");
                Require(materials.pieces.Count == materialCount
                            && !materials.pieces.Exists(p => p.placed || !p.yardSet)
                            && FormworkPlan.Valid(materials),
                    "Stripped supports must all return to physical yard");
                Require(materials.purchasedVolume == purchasedBefore
                            && materials.coins == coinsBefore,
                    "Stripping must preserve materials and money");
                // A second return call must not duplicate pieces.
                ReturnFloorMaterialsToYard();
                Require(materials.pieces.Count == materialCount,
                    "Repeated stripping duplicated materials");
                // After the lower slab the active floor is 1. The scaffold base and slab soffit
                // must sit at 3.33 and 6.21, compared within 0.0001 to allow for float rounding.
                Require(materials.floor == 1
                            && Mathf.Abs(FormworkPlan.Bottom(FormworkPlan.Kind.Scaffold) - 3.33f)
                                < .0001f
                            && Mathf.Abs(FormworkPlan.SlabSoffit - 6.21f) < .0001f,
                    "Upper-storey placement datums");
                // The upper slab and its cheat stay locked until stage-1 masonry is done.
                // Scaffolds are open already through MaterialCanEdit's special case.
                Require(!FloorCanEdit(out _), "Upper formwork must wait for second-storey masonry");
                Require(!CheatSecondFloor(), "Upper cheat bypassed wall prerequisites");
                Require(MaterialCanEdit(FormworkPlan.Kind.Scaffold, out _),
                    "Upstairs scaffolds must unlock immediately after lower slab stripping");
                OpenVillaTool(6);
                materialWorkshop.TestUpperScaffoldAiming();
                materialWorkshop.TestReturnVilla(4);
                // Stage-1 masonry is finished, then ReconcileSmall and Refresh run before the gate
                // is read. The upper ring must be active, named with formwork_3 and have more than
                // 30 renderers.
                foreach (Part part in masonry)
                    if (part.stage == 1)
                        part.done = true;
                ReconcileSmall();
                Refresh();
                Require(FloorCanEdit(out _) && automaticUpperRing
                            && automaticUpperRing.gameObject.activeSelf,
                    "Second-storey automatic forms");
                Require(automaticUpperRing.name.Contains("formwork_3")
                            && automaticUpperRing.GetComponentsInChildren<Renderer>().Length > 30,
                    "Reference forms missing");
                Require(!CompleteCraft(upperGutter), "Upper slab bypassed player formwork");
                // The upper cheat must finish the gutter without changing the piece count and with
                // every piece back off the slab. The snapshot then undoes it.
                SaveData beforeUpperCheat = Snapshot();
                int upperMaterialCount = materials.pieces.Count;
                Require(CheatSecondFloor() && IsFinished(upperGutter)
                            && materials.pieces.Count == upperMaterialCount
                            && !materials.pieces.Exists(p => p.placed),
                    "Upper floor cheat failed or lost materials");
                Require(!CheatSecondFloor(), "Repeated upper-floor cheat accepted");
                ApplySnapshot(beforeUpperCheat);
                // A fixed camera focus, distance and pitch, with guides off, give a repeatable
                // capture.
                focus = new Vector3(0f, 5.5f, 0f);
                distance = 13f;
                pitch = 40f;
                showGuides = false;
                CaptureConstruction("villa-upper-empty-formwork.png");
                // Each placed first-floor piece is re-placed into a clone at its recorded position
                // and angle, in the kind order scaffold, primary, secondary, panel. Place's error
                // text is appended to the message.
                FormworkPlan.State secondFloorMaterial = FormworkPlan.Clone(materials);
                string placeError;
                foreach (FormworkPlan.Kind kind in new[] {
                    FormworkPlan.Kind.Scaffold, FormworkPlan.Kind.Primary,
                    FormworkPlan.Kind.Secondary, FormworkPlan.Kind.Panel })
                    foreach (FormworkPlan.Piece piece in completeFloor.pieces)
                        if (piece.placed && piece.kind == kind)
                            Require(FormworkPlan.Place(secondFloorMaterial, piece.id,
                                piece.position, piece.angle, out placeError),
                                "Reusing first-floor material: " + placeError);
                // Completing the upper formwork this way must set manualFloorReady and move the
                // upper gutter to step 2.
                Require(AcceptMaterials(secondFloorMaterial) && manualFloorReady
                            && upperGutter.step == 2,
                    "Second-floor panels must unlock reinforcement");
                materialWorkshop.RestoreVillaStock();
                OpenVillaTool(6);
                materialWorkshop.TestUpperDatums();
                materialWorkshop.TestSupportRemovalAndOverlap();
                materialWorkshop.TestReturnVilla(4);
                // An in-memory snapshot roundtrip must keep floor 1, the ready flag and the 6.21
                // soffit.
                SaveData upper = Snapshot();
                Require(Valid(upper), "Upper-floor snapshot");
                ApplySnapshot(upper);
                Require(materials.floor == 1
                            && manualFloorReady
                            && Mathf.Abs(FormworkPlan.SlabSoffit - 6.21f) < .0001f,
                    "Upper-floor material roundtrip");
                focus = new Vector3(0f, 5.5f, 0f);
                distance = 13f;
                pitch = 40f;
                showGuides = false;
                CaptureConstruction("villa-upper-player-formwork.png");
                // While tying, the legacy forms and props of the upper gutter must all stay
                // inactive. ExerciseCraft then runs the craft to its end.
                Require(SelectCraft(upperGutter), "Upper reinforcement entry");
                ApplyCraftPoint(0);
                Require(craftArt[upperGutter].forms.TrueForAll(f => !f.activeSelf)
                            && craftArt[upperGutter].props.TrueForAll(p => !p.activeSelf),
                    "Legacy automatic floor forms reappeared during tying");
                ExerciseCraft(upperGutter);
                // Once finished, the upper ring is hidden and every piece is back in the yard.
                Require(IsFinished(upperGutter) && !automaticUpperRing.gameObject.activeSelf
                            && !materials.pieces.Exists(p => p.placed || !p.yardSet),
                    "Upper stripping must return materials and hide forms");
                // These are compared with the values taken before the first stripping, so both
                // storeys are built from one unchanged stock.
                Require(materials.pieces.Count == materialCount
                            && materials.coins == coinsBefore
                            && materials.purchasedVolume == purchasedBefore,
                    "Both floors must reuse the same stock");
                SiteDay.RunRules();
                InitializeDay(true);
                // siteDay is disabled here before its worker panel cache check runs.
                siteDay.enabled = false;
                siteDay.TestWorkerPanelCache();
                TestRoofDaysAndTiles();
                OpenVillaTool(4);
                // PASS is written before the day transition. A failure there overwrites it with
                // FAIL.
                File.WriteAllText(resultPath,
                    "PASS: site-day rules; formwork_3 upper ring/gutter forms; second-storey masonry and manual floor gates; 60 existing parts reused across two storeys; correct 3.33/6.21 elevations; upper removal, overlap, save and complete pouring/stripping; 8x8 yard, backfill clearance, one bin and saw from startup, ten actual openings, same-scene tools, delivered material stock, manual lintel bearing and duplicate gates, automatic ring forms, 60-piece floor support and pour gating, embedded material snapshot. User saves untouched.");
                UnityEngine.Debug.Log("VILLA_LIVE_WORKSHOP_OK");
            }
            catch (Exception exception)
            {
                File.WriteAllText(resultPath, "FAIL: " + exception);
                UnityEngine.Debug.LogException(exception);
                Application.Quit(1);
                yield break;
            }
            // Waits for the siteDay coroutine to finish. The day must then be 2, with no
            // transition still busy.
            yield return StartCoroutine(siteDay.TestTomorrow());
            try { Require(siteDay.state.day == 2 && !siteDay.Busy,
                "Fade transition did not finish on next day"); }
            catch (Exception exception)
            { File.WriteAllText(resultPath, "FAIL: " + exception); UnityEngine.Debug.LogException(exception); Application.Quit(1); yield break; }
            yield return new WaitForEndOfFrame();
            UnityEngine.ScreenCapture.CaptureScreenshot(
                Path.Combine(Application.dataPath, "../villa-live-tasks.png"));
            yield return new WaitForSeconds(.2f);
            Application.Quit(0);
        }

        /// <summary>
        /// Works between a snapshot taken at entry and its restore at the end, so the states it
        /// forces do not leak into later checks.
        /// </summary>
        void TestRoofDaysAndTiles()
        {
            SaveData before = Snapshot();
            Part floor = FirstFloorConcrete;
            // A first floor forced to step 5 and poured today has 2 cure days left. AdvanceCuring
            // on the same day keeps it at 5. After one NextDay, 1 day remains. After the second,
            // it moves to step 6 with 0 remaining.
            floor.step = 5;
            floor.pouredDay = siteDay.state.day;
            Require(CureRemaining(floor) == 2, "Floor must start with two cure days");
            activeCraft = floor;
            AdvanceCuring();
            Require(floor.step == 5, "Same-day cure button bypass");
            siteDay.state.NextDay(false);
            RefreshCuring();
            Require(floor.step == 5 && CureRemaining(floor) == 1, "One-day floor cure bypass");
            siteDay.state.NextDay(false);
            RefreshCuring();
            Require(floor.step == 6 && CureRemaining(floor) == 0,
                "Two-day floor cure did not unlock stripping");
            ApplySnapshot(before);
            // The roof is the unowned stage-2 concrete part. From step 3, one AdvanceCraft must
            // skip levelling, land on step 5 and stamp today as pouredDay. Stripping fails after
            // one day and passes after two.
            Part roof = parts.Find(p => p.owner == null && p.craft == Craft.Concrete
                                        && p.stage == 2);
            Require(SkipLevelling(roof), "Roof levelling still enabled");
            BuildPrerequisites(roof, null);
            roof.step = 3;
            activeCraft = roof;
            AdvanceCraft();
            Require(roof.step == 5 && roof.pouredDay == siteDay.state.day,
                "Roof pour must stamp date and skip levelling");
            siteDay.state.NextDay(false);
            RefreshCuring();
            Require(!CompleteCraft(roof), "Early roof stripping accepted");
            siteDay.state.NextDay(false);
            RefreshCuring();
            Require(CompleteCraft(roof), "Cured roof stripping rejected");
            // AdvanceTile by .45 must leave the tile unfinished, 0.03 above its centre within
            // 0.001. A further .46 must finish it exactly at the centre.
            Part tile = parts.Find(p => p.craft == Craft.Tile && p.owner == null);
            BuildPrerequisites(tile, null);
            activeCraft = null;
            Require(SelectCraft(tile), "Tile selection failed");
            AdvanceTile(tile, .45f);
            Require(!tile.done && Mathf.Abs(tile.go.transform.position.y - tile.centre.y - .03f)
                        < .001f,
                "Halfway tile placement animation");
            AdvanceTile(tile, .46f);
            Require(tile.done && tile.go.transform.position == tile.centre,
                "Tile did not settle on roof");
            // The first worker tile placement must succeed and a repeat of the same id must fail.
            List<WorkerBrick> readyTiles = WorkerTileCandidates();
            Require(readyTiles.Count > 0, "No ready roof worker tiles");
            int workerTile = readyTiles[0].id;
            Require(PlaceWorkerTile(workerTile) && !PlaceWorkerTile(workerTile),
                "Worker tile commit / duplicate guard");
            // While structure is incomplete, no coat or marble candidates may exist. Marking every
            // non-decoration part done and refreshing must set structureReady and decorationWork.
            Refresh();
            Require(!structureReady && WorkerCoatCandidates().Count == 0
                        && WorkerMarbleCandidates().Count == 0,
                "Decoration started before structure complete");
            foreach (Part part in parts)
                if (!Decoration(part)) part.done = true;
            Refresh();
            Require(structureReady && decorationWork,
                "Mainline did not automatically unlock decoration");
            // Each coat face that is not omitted must be at most 0.801 in height and in its larger
            // horizontal side.
            List<Part> faces = parts.FindAll(p => p.craft == Craft.Coat
                                                  && !Omitted(p));
            Require(faces.Count > 0 && faces.TrueForAll(
                        p => p.size.y <= .801f && Mathf.Max(p.size.x, p.size.z) <= .801f),
                "Painting faces not split into consistent small sections");
            // Part-way through, a held coat has mask progress but a disabled renderer and no
            // paintTiles entry. Only completion enables the renderer.
            Part paint = parts.Find(p => p.craft == Craft.Coat && Available(p, 0));
            Require(paint != null && SelectCraft(paint), "Painting selection failed");
            FocusCraft(paint);
            AdvanceCoat(paint, .45f);
            Require(!paint.done && paint.mask > 0, "Painting hold progress missing");
            Require(!paint.renderer.enabled && !paintTiles.ContainsKey(paint),
                "Painting revealed patches before completion");
            CaptureConstruction("villa-paint-progress.png");
            AdvanceCoat(paint, .46f);
            Require(paint.done && paint.renderer.enabled,
                "Painting must reveal the entire finished panel");
            // A full Refresh is timed against RefreshCompletedPaint. Masonry renderer states from
            // the full refresh must survive the paint refresh, and every part's active and
            // renderer state must then equal another full refresh.
            Stopwatch refreshWatch = Stopwatch.StartNew();
            Refresh();
            double fullRefreshMs = refreshWatch.Elapsed.TotalMilliseconds;
            List<bool> masonryBatches = masonry.ConvertAll(p => p.renderer.enabled);
            refreshWatch.Restart();
            RefreshCompletedPaint(paint, false);
            double paintRefreshMs = refreshWatch.Elapsed.TotalMilliseconds;
            for (int i = 0; i < masonry.Count; i++)
                Require(masonry[i].renderer.enabled == masonryBatches[i],
                    "Paint refresh changed masonry batching");
            List<bool> paintObjects = parts.ConvertAll(p => p.go.activeSelf);
            List<bool> paintRenderers = parts.ConvertAll(p => p.renderer.enabled);
            Refresh();
            for (int i = 0; i < parts.Count; i++)
                Require(parts[i].go.activeSelf == paintObjects[i]
                            && parts[i].renderer.enabled == paintRenderers[i],
                    "Paint refresh differs from full refresh");
            UnityEngine.Debug.Log("PAINT_REFRESH_OK fullMs=" + fullRefreshMs
                + " paintMs=" + paintRefreshMs);
            // After one worker coat is placed and a duplicate rejected, RebuildTaskCache must
            // reproduce the incrementally kept completed, package and outline totals.
            List<WorkerBrick> readyCoats = WorkerCoatCandidates();
            Require(readyCoats.Count > 0 && PlaceWorkerCoat(readyCoats[0].id)
                        && !PlaceWorkerCoat(readyCoats[0].id),
                "Painting worker duplicate/support guard");
            int beforeCompleted = completedCount, beforePackages = packageDone;
            int[] beforeOutlines = (int[])outlineDone.Clone();
            RebuildTaskCache();
            Require(completedCount == beforeCompleted
                        && packageDone == beforePackages,
                "Paint incremental totals differ");
            for (int i = 0; i < outlineDone.Length; i++)
                Require(outlineDone[i] == beforeOutlines[i], "Paint outline totals differ");
            // Stone cannot be placed directly while its dependencies are open. The loop places the
            // first ready candidate each pass until the chosen stone is done, bounded by the part
            // count. Sound is muted only if it was on, and is toggled back the same way.
            Part marble = parts.Find(p => p.craft == Craft.Stone && !p.done);
            Require(marble != null && !PlaceWorkerMarble(marble.id),
                "Worker installed stone without rail and clips");
            bool wasMuted = sound.Muted;
            if (!wasMuted) sound.Toggle();
            for (int guard = 0; guard < parts.Count && !marble.done; guard++)
            {
                List<WorkerBrick> ready = WorkerMarbleCandidates();
                Require(ready.Count > 0, "Marble worker dependency deadlock");
                int id = ready[0].id;
                Require(PlaceWorkerMarble(id) && !PlaceWorkerMarble(id),
                    "Marble placement duplicate guard");
            }
            if (!wasMuted) sound.Toggle();
            Require(marble.done, "Marble worker did not install stone");
            // Tools 9, 10 and 7 must each become villaTool, and tool 7 must leave guides hidden.
            // Tool -1 closes, and the snapshot restores the entry state.
            OpenVillaTool(9);
            Require(villaTool == 9, "View tool routing");
            OpenVillaTool(10);
            Require(villaTool == 10, "System tool routing");
            OpenVillaTool(7);
            Require(villaTool == 7 && !showGuides,
                "Worker toolbar should open a roaming panel");
            OpenVillaTool(-1);
            ApplySnapshot(before);
            UnityEngine.Debug.Log("ROOF_DAYS_TILES_OK: two actual days, no levelling, held tile animation and worker placement");
        }

        /// <summary>
        /// Sets the static FormworkPlan flags for the villa site on floor 0 and hides named props
        /// by exact name. It then flattens the yard and adds its ground slab. The slab is centred
        /// at y -0.045 with height 0.09, so its top sits at 0.
        /// </summary>
        void InitializeLiveMaterials()
        {
            FormworkPlan.VillaLiveSite = true;
            FormworkPlan.CottageSite = false;
            FormworkPlan.UseVillaSite = true;
            FormworkPlan.ActiveFloor = 0;
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
                if (t.name == "Stacked construction boards" || t.name == "Mortar bucket"
                        || t.name == "Mortar surface") t.gameObject.SetActive(false);
            FlattenMaterialYard();
            WorkshopArt.Box("第二关材料场 8×8m",
                new Vector3(FormworkPlan.MaterialYardCentreX, -.045f, 0f),
                new Vector3(FormworkPlan.MaterialYardWidth, .09f, 8f),
                WorkshopArt.Lit("材料场地面", new Color(.49f, .48f, .43f), .85f), transform);
            // Slots are numbered from 1 in the order floor 0 to 1, side 0 to 3, then OpeningsFor
            // order. A lintel matches by its centre along the wall, x for sides 0 and 1 and z for
            // sides 2 and 3, within 0.01. Any unmatched opening throws with its number.
            int slotNumber = 1;
            for (int floor = 0; floor < 2; floor++)
                for (int side = 0; side < 4; side++)
                    foreach (Rect opening in OpeningsFor(side, floor))
                    {
                        float along = opening.center.x;
                        Part lintel = masonry.Find(p => p.lintel && p.stage == floor
                            && p.wallSide == side && Mathf.Abs((side < 2 ? p.centre.x
                                : p.centre.z) - along) < .01f);
                        if (lintel == null) throw new Exception("Missing live lintel opening " + slotNumber);
                        castSlots.Add(slotNumber++, lintel);
                    }
            // The workshop component is added to this object and linked back through VillaOwner
            // before InitializeDay runs.
            CottageSawBench.Ensure(materials);
            materialWorkshop = gameObject.AddComponent<FormworkWorkshop>();
            materialWorkshop.VillaOwner = this;
            showGuides = false;
            InitializeDay(false);
        }

        /// <summary>
        /// Vertices with x from 5 to 14.5 and |z| at most 5 are set to FoundationGrade.
        /// MeshFilter.mesh returns this filter's own mesh instance.
        /// </summary>
        void FlattenMaterialYard()
        {
            GameObject ground = GameObject.Find("Countryside ground");
            Mesh mesh = ground.GetComponent<MeshFilter>().mesh;
            Vector3[] vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++)
                if (vertices[i].x >= 5f && vertices[i].x <= 14.5f
                        && Mathf.Abs(vertices[i].z) <= 5f)
                    vertices[i].y = FoundationGrade;
            mesh.vertices = vertices;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            MeshCollider collider = ground.GetComponent<MeshCollider>();
            if (collider)
            {
                // Clearing sharedMesh before assigning it again forces the collider to rebuild
                // from the edited vertices.
                collider.sharedMesh = null;
                collider.sharedMesh = mesh;
            }
            // A grass triangle is dropped when its centroid lies within x from YardLeft minus 0.1
            // to 13.75 and |z| below 4.1. Only the index list shrinks, and the vertices stay.
            foreach (MeshFilter patch in UnityEngine.Object.FindObjectsOfType<MeshFilter>())
            {
                if (patch.name != "Grass patches") continue;
                Mesh grass = patch.mesh;
                Vector3[] points = grass.vertices;
                int[] indices = grass.triangles;
                List<int> kept = new List<int>();
                for (int i = 0; i < indices.Length; i += 3)
                {
                    Vector3 centre = (points[indices[i]] + points[indices[i + 1]]
                                         + points[indices[i + 2]]) / 3f;
                    if (!(centre.x > FormworkPlan.YardLeft - .1f && centre.x < 13.75f
                            && Mathf.Abs(centre.z) < 4.1f))
                        kept.AddRange(new[] { indices[i], indices[i + 1], indices[i + 2] });
                }
                grass.triangles = kept.ToArray();
            }
        }

        /// <summary>
        /// Stores the workshop and, when a tool request is pending (index 0 or above), enters that
        /// tool at once.
        /// </summary>
        public void MaterialsReady(FormworkWorkshop workshop)
        {
            materialWorkshop = workshop;
            if (requestedMaterialTool >= 0) EnterMaterialTool(requestedMaterialTool);
        }
        public FormworkPlan.State MaterialState { get { return materials; } }
        bool LiveMaterials
        {
            get { return FormworkPlan.VillaLiveSite && materialWorkshop != null; }
        }
        /// <summary>
        /// Only floor 1 counts as the upper storey, and any other value maps to the first floor.
        /// </summary>
        public string FloorTitle { get {
            return materials.floor != 1 ? "一层楼板" : "二层楼板"; } }
        bool PlayerFloor(Part p) { return p == FirstFloorConcrete || p == upperGutter; }
        Part CurrentFloorConcrete { get {
            return materials.floor != 1 ? FirstFloorConcrete : upperGutter; } }

        /// <summary>
        /// Scaffolds get their own gate: on floor 1, after the first floor is finished and while
        /// the upper gutter is unfinished and below step 3. Every other case is left to
        /// FloorCanEdit.
        /// </summary>
        public bool MaterialCanEdit(FormworkPlan.Kind kind, out string why)
        {
            if (kind == FormworkPlan.Kind.Scaffold && materials.floor == 1
                    && IsFinished(FirstFloorConcrete) && !IsFinished(upperGutter)
                    && upperGutter.step < 3)
            {
                why = "对准二楼楼面搭设脚手架；对准材料场放回地面。";
                return true;
            }
            return FloorCanEdit(out why);
        }
    }
}
