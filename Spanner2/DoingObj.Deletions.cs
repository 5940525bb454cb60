/*
 * Applies and reverses edits that remove, clone or split bays, fittings and points of sale on a
 * planogram, as an undo/redo step. Each method reads this DoingObj's targetObject and reference
 * objects. With asUndo false it performs the forward change, and with asUndo true it reverses it.
 * State carries between the two directions: index1 holds list slots for reinsertion,
 * positionsDetails holds position data handed to RevertPositionsDetails, and referenceObject2
 * holds saved animation references or per-bay fitting lists. Some of this state is filled by the
 * forward path, so that path must run before the matching undo. After the list edits, each method
 * re-merchandises, resizes or queues fittings on doc.awaitingRemerch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Spanner2
{
    public partial class DoingObj
    {
        /// <summary>
        /// Undo removes a cloned bay together with its fittings and their positions, closing the
        /// gap it leaves. Redo reinserts the bay at index1 and shifts later fittings right by its
        /// width. The fittings to move with the bay come from referenceObject1.
        /// </summary>
        public void CloneBayFittingsAndPositions(bool asUndo)
        {
            if (targetObject is BayObj && referenceObject1 is List<FittingObj>)
            {
                var targetBay = targetObject as BayObj;
                // The snapshot is taken before any fitting X changes. It is handed to
                // RevertPositionsFittingDiffX once all shifting is done.
                var positionsXDiff = targetBay.Planogram.PositionsFittingDiffX();
                var fittings = referenceObject1 as List<FittingObj>;
                var plan = targetBay.Planogram;
                if (asUndo)
                {
                    var removeX = targetBay.X;
                    var removeX2 = targetBay.X2;
                    // Fittings at or right of the bay's right edge keep their distance from X2.
                    // After removal they are placed at the same distance from the bay's old X,
                    // which moves them left by the bay width. Example: X=100 and X2=220 give a
                    // fitting at 250 an offset of 30, and it ends at 130. The list is built before
                    // removal because ResetX may change X and X2.
                    var fittingsAdjustment = plan.Fittings.Where(ft => ft.X >= removeX2).Select(ft => new Tuple<FittingObj, long>(ft, ft.X - removeX2)).ToList();
                    foreach (var ft in fittings)
                    {
                        foreach (var pos in ft.Positions)
                        {
                            // Each position loses its drawings and its back-link from the
                            // product's Positions list. The Contains checks make repeated removal
                            // harmless.
                            pos.RemoveDrawings();
                            if (pos.Product.Positions.Contains(pos))
                            {
                                pos.Product.Positions.Remove(pos);
                            }
                            if (plan.SelectedObjects.Contains(pos))
                            {
                                plan.DeSelectObject(pos, false);
                            }
                        }
                        // The fitting is taken out of the 2D drawings, the app's 3D scene, the
                        // planogram's fitting list and the selection.
                        ft.RemoveDrawings();
                        plan.Doc.App.Remove3D(ft);
                        if (plan.Fittings.Contains(ft))
                        {
                            plan.Fittings.Remove(ft);
                        }
                        if (plan.SelectedObjects.Contains(ft))
                        {
                            plan.DeSelectObject(ft, false);
                        }
                    }

                    targetBay.RemoveDrawings();
                    if (targetBay.Planogram.SelectedObjects.Contains(targetBay))
                    {
                        targetBay.Planogram.DeSelectObject(targetBay, false);
                    }
                    var index = targetBay.Planogram.Bays.IndexOf(targetBay);
                    // The slot is kept in index1 so the redo branch reinserts the bay where it
                    // was.
                    index1 = index;
                    targetBay.Planogram.Bays.Remove(targetBay);
                    // Only bays from the removed slot to the end recompute X; bays before it keep
                    // their positions.
                    for (int c = targetBay.Planogram.Bays.Count - 1; c >= index; c--)
                    {
                        targetBay.Planogram.Bays[c].ResetX();
                    }
                    fittingsAdjustment.ForEach(tpl =>
                    {
                        // The X setter is skipped when the value already matches.
                        if (tpl.Item1.X != tpl.Item2 + removeX)
                        {
                            tpl.Item1.X = tpl.Item2 + removeX;
                        }
                    });
                }
                else
                {
                    // insertX is the right edge of the bay before the slot, or 0 when the bay goes
                    // first. Example: index1=2, Bays[1].X2=300 and Width=120 give newX=420.
                    var insertX = index1 > 0 ? plan.Bays[index1 - 1].X2 : 0;
                    var newX = insertX + targetBay.Width;
                    // Both lists are built before the clone's fittings are re-added. Any of those
                    // fittings caught by fittingsAdjustment is put back to its own X by
                    // movingFittings afterwards.
                    var fittingsAdjustment = plan.Fittings.Where(ft => ft.X >= insertX).Select(ft => new Tuple<FittingObj, long>(ft, (ft.X - insertX))).ToList();
                    var movingFittings = fittings.Select(ft => new Tuple<FittingObj, long>(ft, ft.X)).ToList();

                    foreach (var ft in fittings)
                    {
                        foreach (var pos in ft.Positions)
                        {
                            // Positions regain their drawings and product back-links. The Contains
                            // check prevents a duplicate entry in the product's list.
                            pos.AddDrawings();
                            if (!pos.Product.Positions.Contains(pos))
                            {
                                pos.Product.Positions.Add(pos);
                            }
                        }
                        ft.AddDrawings();
                        plan.Doc.App.AddExisting3D(ft);
                        if (!plan.Fittings.Contains(ft))
                        {
                            plan.Fittings.Add(ft);
                        }
                    }

                    targetBay.AddDrawings();
                    plan.Bays.Insert(index1, targetBay);
                    // The loop stops above index1, so the inserted bay keeps its X and only the
                    // bays after it are recomputed.
                    for (int c = plan.Bays.Count - 1; c > index1; c--)
                    {
                        plan.Bays[c].ResetX();
                    }
                    // Fittings that sat at or right of insertX keep their offset but now measure
                    // it from the end of the inserted bay. Continuing the example, a fitting at
                    // 330 (offset 30) moves to 450.
                    fittingsAdjustment.ForEach(tpl =>
                    {
                        if (tpl.Item1.X != tpl.Item2 + newX)
                        {
                            tpl.Item1.X = tpl.Item2 + newX;
                        }
                    });
                    // This runs last so the clone's fittings end at their recorded X, even if the
                    // shift above moved them.
                    movingFittings.ForEach(tpl =>
                    {
                        tpl.Item1.X = tpl.Item2;
                    });
                }
                targetBay.Planogram.RevertPositionsFittingDiffX(positionsXDiff);
                // Merchandising and planogram size are recomputed once, after every X change.
                plan.ReMerch();
                plan.ReSize();
            }
        }

        /// <summary>
        /// Works like CloneBayFittingsAndPositions, except positions stay attached to their
        /// fittings. They are not removed from products or redrawn. Instead, on undo, positions to
        /// the right of the bay are shifted directly.
        /// </summary>
        public void CloneBayAndFittings(bool asUndo)
        {
            if (targetObject is BayObj && referenceObject1 is List<FittingObj>)
            {
                var targetBay = targetObject as BayObj;
                var positionsXDiff = targetBay.Planogram.PositionsFittingDiffX();
                var fittings = referenceObject1 as List<FittingObj>;

                if (asUndo)
                {
                    var removeX2 = targetBay.X2;
                    var removeX = targetBay.X;
                    var fittingsAdjustment = targetBay.Planogram.Fittings.Where(ft => ft.X >= removeX2).Select(ft => new Tuple<FittingObj, long>(ft, ft.X - removeX2)).ToList();
                    // Every position on a fitting at or right of the bay's right edge moves left
                    // by the bay width. This runs before the fittings themselves are moved,
                    // because it compares fitting X against the bay's current X2.
                    foreach (var fit in targetBay.Planogram.Fittings.SelectMany(ft => ft.Positions))
                    {
                        if (fit.Fitting.X >= targetBay.X2)
                        {
                            fit.X -= targetBay.Width;
                        }
                    }
                    foreach (var ft in fittings)
                    {

                        // Each fitting is removed from drawings, the 3D scene, the planogram's
                        // fitting list and the selection. Its positions are left in place.
                        ft.RemoveDrawings();
                        targetBay.Planogram.Doc.App.Remove3D(ft);
                        if (targetBay.Planogram.Fittings.Contains(ft))
                        {
                            targetBay.Planogram.Fittings.Remove(ft);
                        }
                        if (targetBay.Planogram.SelectedObjects.Contains(ft))
                        {
                            targetBay.Planogram.DeSelectObject(ft, false);
                        }
                    }

                    targetBay.RemoveDrawings();
                    if (targetBay.Planogram.SelectedObjects.Contains(targetBay))
                    {
                        targetBay.Planogram.DeSelectObject(targetBay, false);
                    }
                    var index = targetBay.Planogram.Bays.IndexOf(targetBay);
                    // index1 records the slot for the redo branch.
                    index1 = index;
                    targetBay.Planogram.Bays.Remove(targetBay);
                    for (int c = targetBay.Planogram.Bays.Count - 1; c >= index; c--)
                    {
                        targetBay.Planogram.Bays[c].ResetX();
                    }
                    // The Where filter only updates fittings whose X actually changes.
                    foreach (var tpl in fittingsAdjustment.Where(tpl => tpl.Item1.X != tpl.Item2 + removeX))
                    {
                        tpl.Item1.X = tpl.Item2 + removeX;
                    }
                }
                else
                {
                    // insertX is the right edge of the preceding bay, or 0 at the start.
                    // xAfterInsert is where fittings beyond that point are re-anchored.
                    var insertX = index1 > 0 ? targetBay.Planogram.Bays[index1 - 1].X2 : 0;
                    var xAfterInsert = insertX + targetBay.Width;
                    var fittingsAdjustment = targetBay.Planogram.Fittings.Where(ft => ft.X >= insertX).Select(ft => new Tuple<FittingObj, long>(ft, (ft.X - insertX))).ToList();
                    var movingFittings = fittings.Select(ft => new Tuple<FittingObj, long>(ft, ft.X)).ToList();

                    foreach (var ft in fittings)
                    {
                        ft.AddDrawings();
                        targetBay.Planogram.Doc.App.AddExisting3D(ft);
                        if (!targetBay.Planogram.Fittings.Contains(ft))
                        {
                            targetBay.Planogram.Fittings.Add(ft);
                        }
                    }

                    targetBay.AddDrawings();
                    targetBay.Planogram.Bays.Insert(index1, targetBay);
                    // Bays after the reinserted one recompute X; the reinserted bay keeps its own.
                    for (int c = targetBay.Planogram.Bays.Count - 1; c > index1; c--)
                    {
                        targetBay.Planogram.Bays[c].ResetX();
                    }
                    foreach (var tpl in fittingsAdjustment.Where(tpl => tpl.Item1.X != tpl.Item2 + xAfterInsert))
                    {
                        tpl.Item1.X = tpl.Item2 + xAfterInsert;
                    }
                    // The clone's fittings return to the X they had before this branch started.
                    movingFittings.ForEach(tpl =>
                    {
                        tpl.Item1.X = tpl.Item2;
                    });
                }
                targetBay.Planogram.RevertPositionsFittingDiffX(positionsXDiff);
                targetBay.Planogram.ReMerch();
                targetBay.Planogram.ReSize();
            }
        }

        /// <summary>
        /// targetObject pairs each point of sale with its list index. The forward path removes each
        /// one from its planogram, its drawings and, when visible, the 3D scene. Undo first reverts
        /// position details and then reinserts the items by saved index, lowest first.
        /// </summary>
        public void DeletePointsOfSale(bool asUndo)
        {
            if (targetObject is List<Tuple<PhysicalObj, int>>)
            {
                var fittings = targetObject as List<Tuple<PhysicalObj, int>>;

                if (asUndo)
                {
                    // Undo restores the position details captured on the forward path before the
                    // points of sale go back in.
                    RevertPositionsDetails();
                }

                PlanogramObj pln = null;
                // Removal is by reference, so the forward path can use the list as given. Undo
                // sorts so each Insert finds its index in range.
                foreach (var fit in asUndo ? fittings.OrderBy(fn => fn.Item2).ToList() : fittings)
                {
                    var fitting = fit.Item1 as PointOfSaleObj;
                    // pln ends as the planogram of the last processed item and is used below for
                    // clash re-merchandising.
                    pln = fitting.Planogram;
                    // The 3D model is only touched when this document is the app's selected
                    // document and this planogram is its selected planogram.
                    var isSelected = doc.App.SelectedDocument != null && doc.App.SelectedDocument == doc
                        && doc.App.SelectedDocument.SelectedPlanogram == pln;
                    if (asUndo)
                    {
                        // Each item is inserted at the index stored in its own tuple, lowest
                        // first, so every saved index stays valid as the list grows.
                        pln.PointsOfSale.Insert(fit.Item2, fitting);
                        foreach (var drw in fitting.NonNullDrawings)
                        {
                            drw.AddToPlanogram();
                        }

                        if (isSelected)
                        {
                            doc.App.AddExisting3D(fitting);
                        }
                    }
                    else
                    {
                        pln.PointsOfSale.Remove(fitting);
                        foreach (var drw in fitting.NonNullDrawings)
                        {
                            drw.RemoveFromPlanogram();
                        }
                        if (isSelected)
                        {
                            doc.App.Remove3D(fitting);
                        }
                    }
                }
                // Obstructing items are collected in both directions, since clashes must be
                // re-evaluated both when they leave and when they return.
                var ObstructingFittings = fittings.Where(fn => (fn.Item1 as PointOfSaleObj).Obstructs).Select(fn => fn.Item1).ToList();
                if (pln != null && ObstructingFittings.Count > 0)
                {
                    // Only obstructing items with typeIndex 4 are passed to
                    // ReMerchandiseClashingFittings, and the affected positions are concatenated.
                    var ObstructedPositions = ObstructingFittings.Where(obj => obj.typeIndex == 4).SelectMany(ps => pln.ReMerchandiseClashingFittings(ps)).ToList();
                    // The result is kept only on the forward path and only while positionsDetails
                    // is still null. A later redo therefore doesn't replace what undo reverts to.
                    if (!asUndo && positionsDetails == null)
                    {
                        positionsDetails = ObstructedPositions;
                    }
                }
                // Each distinct non-null planogram is resized once, even if several removed items
                // belong to it.
                foreach (var planogram in fittings.Select(tpl => tpl.Item1.Planogram).Where(a => a != null).Distinct())
                {
                    planogram.ReSize();
                }
            }
        }

        /// <summary>
        /// Undo reinserts at index1 and restores animation references saved in referenceObject2.
        /// The forward path removes the point of sale and rewrites animation action references that
        /// point into this planogram's list.
        /// </summary>
        public void DeletePointOfSale(bool asUndo)
        {
            if (targetObject is PointOfSaleObj)
            {
                var targetObj = targetObject as PointOfSaleObj;
                var plan = targetObj.Planogram;
                // This check gates adding and removing the 3D model, as in DeletePointsOfSale.
                var isSelected = doc.App.SelectedDocument != null && doc.App.SelectedDocument == doc
                    && doc.App.SelectedDocument.SelectedPlanogram == plan;
                if (asUndo)
                {
                    plan.PointsOfSale.Insert(index1, targetObj);
                    foreach (var drw in targetObj.NonNullDrawings)
                    {
                        drw.AddToPlanogram();
                    }
                    if (isSelected)
                    {
                        doc.App.AddExisting3D(targetObj);
                    }
                    // Position details are reverted after the point of sale is back in place.
                    RevertPositionsDetails();
                    if (referenceObject2 != null)
                    {
                        var dataList = referenceObject2 as List<Tuple<AnimationActionObj, string>>;
                        if (dataList != null)
                        {
                            // Each action gets back the exact reference string it had before the
                            // forward path rewrote it.
                            dataList.ForEach(tpl =>
                            {
                                tpl.Item1.objectReference = tpl.Item2;
                            });
                        }
                    }
                }
                else
                {
                    // The index is read before removal because the reference rewrite below
                    // compares against it.
                    var index = plan.PointsOfSale.IndexOf(targetObj);
                    plan.PointsOfSale.Remove(targetObj);
                    foreach (var drw in targetObj.NonNullDrawings)
                    {
                        drw.RemoveFromPlanogram();
                    }
                    if (isSelected)
                    {
                        doc.App.Remove3D(targetObj);
                    }
                    // The planogram's index in the document forms the reference prefix. When the
                    // planogram isn't in the document's list, no references are touched.
                    var ind = plan.Doc.Planograms.IndexOf(plan);
                    if (ind > -1)
                    {
                        string planIndex = ind.ToString();
                        var dataList = new List<Tuple<AnimationActionObj, string>>();
                        foreach (var ani in targetObj.Planogram.Doc.Animations)
                        {
                            foreach (var act in ani.Actions)
                            {
                                // References of the form planIndex:P:n are matched. "1:P:" does
                                // not match "11:P:3", because the second character differs.
                                if (!string.IsNullOrEmpty(act.objectReference) && act.objectReference.StartsWith(planIndex + ":P:"))
                                {
                                    string[] vals = act.objectReference.Split(":");
                                    int lev;
                                    // Only three-part references with a numeric last part are
                                    // processed.
                                    if (vals.Length == 3 && int.TryParse(vals[2], out lev))
                                    {
                                        // A reference to the removed item is cleared. Example:
                                        // deleting index 2 in planogram 0 clears "0:P:2".
                                        if (lev == index)
                                        {
                                            dataList.Add(new Tuple<AnimationActionObj, string>(act, act.objectReference));
                                            act.objectReference = string.Empty;
                                        }
                                        else if (lev > index)
                                        {
                                            // References to later items drop by one because the
                                            // list shifted down. Example: "0:P:5" becomes "0:P:4".
                                            dataList.Add(new Tuple<AnimationActionObj, string>(act, act.objectReference));
                                            vals[2] = (lev - 1).ToString();
                                            act.objectReference = string.Join(":", vals);
                                        }
                                    }
                                }
                            }
                        }
                        // referenceObject2 is replaced only when something changed, so an empty
                        // list never overwrites earlier saved data.
                        if (dataList.Count > 0)
                        {
                            referenceObject2 = dataList;
                        }
                    }
                }
                // Clashing fittings are re-merchandised in both directions. The result is stored
                // only on the forward path while positionsDetails is still null.
                if (targetObj.Obstructs)
                {
                    var fittingsConsidered = plan.ReMerchandiseClashingFittings(targetObj);
                    if (!asUndo && positionsDetails == null)
                    {
                        positionsDetails = fittingsConsidered;
                    }
                }
                plan.ReSize();
            }
        }

        /// <summary>
        /// targetObject pairs fittings with indexes, but the indexes are not used here. The forward
        /// path detaches each fitting's drawings, 3D model, list entry and positions. Undo
        /// reattaches them in the same order, after reverting position details. Re-merchandising is
        /// deferred through doc.awaitingRemerch.
        /// </summary>
        public void DeleteFittings(bool asUndo)
        {
            if (targetObject is List<Tuple<PhysicalObj, int>>)
            {
                if (asUndo)
                {
                    RevertPositionsDetails();
                }
                PlanogramObj pln = null;
                var fittings = targetObject as List<Tuple<PhysicalObj, int>>;
                foreach (var fit in fittings)
                {
                    var fitting = fit.Item1 as FittingObj;
                    // pln only marks that at least one fitting was processed for the
                    // positionsDetails step below.
                    pln = fitting.Planogram;
                    var isSelected = doc.App.SelectedDocument != null && doc.App.SelectedDocument == doc
                        && doc.App.SelectedDocument.SelectedPlanogram == pln;
                    if (asUndo)
                    {
                        foreach (var drw in fitting.NonNullDrawings)
                        {
                            drw.AddToPlanogram();
                        }
                        if (isSelected)
                        {
                            doc.App.AddExisting3D(fitting);
                        }
                        fitting.Planogram.Fittings.Add(fitting);
                        foreach (var pos in fitting.Positions)
                        {
                            pos.AddDrawings();
                            // Positions are linked back to their products so product-side lists
                            // see them again.
                            pos.Product.Positions.Add(pos);
                        }
                    }
                    else
                    {
                        foreach (var drw in fitting.NonNullDrawings)
                        {
                            drw.RemoveFromPlanogram();
                        }
                        if (isSelected)
                        {
                            doc.App.Remove3D(fitting);
                        }
                        fitting.Planogram.Fittings.Remove(fitting);
                        foreach (var pos in fitting.Positions)
                        {
                            pos.RemoveDrawings();
                            // The position remains in fitting.Positions, so undo can re-add it
                            // from there.
                            pos.Product.Positions.Remove(pos);
                        }
                    }
                }
                // Position details are collected after removal, only on the forward path and only
                // if none were saved yet. Distinct avoids collecting the same fitting twice.
                if (pln != null && !asUndo && positionsDetails == null)
                {
                    positionsDetails = fittings.Select(fn => fn.Item1).Distinct().Where(ft => ft.typeIndex == PhysicalObj.TypeIndexFitting).Select(ft => ft as FittingObj).SelectMany(ft => ft.PositionsDetails()).ToList();
                }
                // Every distinct fitting-type item is queued for re-merchandising in both
                // directions rather than re-merchandised here.
                doc.awaitingRemerch.AddRange(fittings.Select(fn => fn.Item1).Distinct().Where(ft => ft.typeIndex == PhysicalObj.TypeIndexFitting).Select(ft => ft as FittingObj).ToList());
            }
        }

        /// <summary>
        /// targetObject is the original fitting, referenceObject2 the pieces it is split into, and
        /// referenceObject3 the positions to distribute. Nothing happens unless all three have the
        /// expected types.
        /// </summary>
        public void SplitFitting(bool asUndo)
        {
            var orifitting = targetObject as FittingObj;
            if (orifitting != null)
            {
                var splitFittings = referenceObject2 as List<FittingObj>;
                if (splitFittings != null)
                {
                    var positions = referenceObject3 as List<PositionObj>;
                    if (positions != null)
                    {
                        // The extra null check keeps a fitting with no planogram from matching an
                        // app with no selected planogram.
                        var isSelected = doc.App.SelectedDocument != null && doc.App.SelectedDocument == doc
                            && doc.App.SelectedDocument.SelectedPlanogram != null
                            && doc.App.SelectedDocument.SelectedPlanogram == orifitting.Planogram;
                        if (asUndo)
                        {
                            RevertPositionsDetails();
                            foreach (var pos in positions)
                            {
                                // Undo points every distributed position back to the original
                                // fitting before it returns to the planogram.
                                pos.Fitting = orifitting;
                            }
                            if (!orifitting.Planogram.Fittings.Contains(orifitting))
                            {
                                orifitting.Planogram.Fittings.Add(orifitting);
                            }
                            foreach (var drw in orifitting.NonNullDrawings)
                            {
                                drw.AddToPlanogram();
                            }
                            // 3D models are built only for a fitting that has none, and only when
                            // the planogram's 3D is already initialised. This gives AddExisting3D
                            // something to show.
                            if (orifitting.threeDModels.Count == 0 &&
                                orifitting.Planogram.Is3DInitialised)
                            {
                                orifitting.Initialise3DDrawings();
                            }
                            if (isSelected)
                            {
                                doc.App.AddExisting3D(orifitting);
                            }
                            foreach (var newfit in splitFittings)
                            {
                                if (newfit.Planogram.Fittings.Contains(newfit))
                                {
                                    newfit.Planogram.Fittings.Remove(newfit);
                                }
                                foreach (var drw in newfit.NonNullDrawings)
                                {
                                    drw.RemoveFromPlanogram();
                                }
                                if (isSelected)
                                {
                                    doc.App.Remove3D(newfit);
                                }
                            }
                            // Only the restored fitting is queued; the removed pieces are not.
                            doc.awaitingRemerch.Add(orifitting);
                        }
                        else
                        {
                            foreach (var position in positions)
                            {
                                FittingObj nFit;
                                // A position goes to the piece whose half-open span [X, X2)
                                // contains its MidX. Example: with pieces [0,100) and [100,200),
                                // MidX 100 goes to the second piece.
                                if (splitFittings.Any(ft => ft.X <= position.MidX && ft.X2 > position.MidX))
                                {
                                    nFit = splitFittings.First(ft => ft.X <= position.MidX && ft.X2 > position.MidX);
                                }
                                else
                                {
                                    // When no piece contains the position, the piece with the
                                    // nearest MidX is used. Example: MidX 250 against piece
                                    // centres 50 and 150 picks the second, at distance 100.
                                    nFit = splitFittings.OrderBy(ft => Math.Abs(ft.MidX - position.MidX)).First();
                                }
                                position.Fitting = nFit;
                                // The Contains check keeps a position from being listed twice on
                                // the same piece.
                                if (!nFit.Positions.Contains(position))
                                {
                                    nFit.Positions.Add(position);
                                }
                            }
                            if (orifitting.Planogram.Fittings.Contains(orifitting))
                            {
                                orifitting.Planogram.Fittings.Remove(orifitting);
                            }
                            foreach (var drw in orifitting.NonNullDrawings)
                            {
                                drw.RemoveFromPlanogram();
                            }
                            if (isSelected)
                            {
                                doc.App.Remove3D(orifitting);
                            }

                            foreach (var newfit in splitFittings)
                            {
                                if (!newfit.Planogram.Fittings.Contains(newfit))
                                {
                                    newfit.Planogram.Fittings.Add(newfit);
                                }
                                foreach (var drw in newfit.NonNullDrawings)
                                {
                                    drw.AddToPlanogram();
                                }
                                if (newfit.threeDModels.Count == 0 &&
                                    newfit.Planogram.Is3DInitialised)
                                {
                                    newfit.Initialise3DDrawings();
                                }
                                if (isSelected)
                                {
                                    doc.App.AddExisting3D(newfit);
                                }
                            }

                            // All pieces are queued for deferred re-merchandising.
                            doc.awaitingRemerch.AddRange(splitFittings);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a single fitting, or restores it on undo, including its drawings, 3D model, list
        /// entry and positions' product links. Clashing fittings are re-merchandised afterwards in
        /// both directions, and the result is not kept.
        /// </summary>
        public void DeleteFitting(bool asUndo)
        {
            if (targetObject is FittingObj)
            {
                var targetObj = targetObject as FittingObj;
                var plan = targetObj.Planogram;
                var isSelected = doc.App.SelectedDocument != null && doc.App.SelectedDocument == doc
                    && doc.App.SelectedDocument.SelectedPlanogram != null
                    && doc.App.SelectedDocument.SelectedPlanogram == plan;
                if (asUndo)
                {
                    // Position details are reverted before the fitting and its positions come
                    // back.
                    RevertPositionsDetails();
                    foreach (var drw in targetObj.NonNullDrawings)
                    {
                        drw.AddToPlanogram();
                    }
                    if (isSelected)
                    {
                        doc.App.AddExisting3D(targetObj);
                    }
                    targetObj.Planogram.Fittings.Add(targetObj);
                    foreach (var pos in targetObj.Positions)
                    {
                        pos.Product.Positions.Add(pos);
                        pos.AddDrawings();
                    }
                }
                else
                {
                    foreach (var drw in targetObj.NonNullDrawings)
                    {
                        drw.RemoveFromPlanogram();
                    }
                    if (isSelected)
                    {
                        doc.App.Remove3D(targetObj);
                    }
                    targetObj.Planogram.Fittings.Remove(targetObj);
                    foreach (var pos in targetObj.Positions)
                    {
                        pos.RemoveDrawings();
                        // Positions stay on targetObj.Positions so undo can relink them to their
                        // products.
                        pos.Product.Positions.Remove(pos);
                    }
                }
                plan.ReMerchandiseClashingFittings(targetObj);
            }
        }
        /// <summary>
        /// Deletes several bays by running a child "Delete Bay" step for each, with the same asUndo
        /// flag. referenceObject2 maps each bay to the fitting list its child step produced, so
        /// undo can hand that list back.
        /// </summary>
        public void DeleteBays(bool asUndo)
        {
            if (referenceObject2 == null)
            {
                referenceObject2 = new Dictionary<BayObj, List<FittingObj>>();
            }
            if (targetObject is List<Tuple<PhysicalObj, int>>)
            {
                // The forward path goes by descending saved index so removing one bay doesn't
                // shift the lower indexes still to come. Undo goes ascending so each reinsert
                // lands at its saved slot.
                var dataList = asUndo ?
                    (targetObject as List<Tuple<PhysicalObj, int>>).OrderBy(fn => fn.Item2).ToList() :
                    (targetObject as List<Tuple<PhysicalObj, int>>).OrderByDescending(fn => fn.Item2).ToList();
                foreach (var fit in dataList)
                {
                    // The child step gets the bay as its target and the bay's saved index as
                    // index1.
                    DoingObj doingObj1 = new DoingObj(fit.Item1.Planogram.Doc) { doingAction = "Delete Bay", targetObject = fit.Item1, index1 = fit.Item2 };
                    // On undo, the fitting list recorded for this bay is passed to the child
                    // before it runs.
                    if (asUndo && referenceObject2 is Dictionary<BayObj, List<FittingObj>> && fit.Item1.typeIndex == PhysicalObj.TypeIndexBay)
                    {
                        var fittingDict = referenceObject2 as Dictionary<BayObj, List<FittingObj>>;
                        if (fittingDict.ContainsKey(fit.Item1 as BayObj))
                        {
                            doingObj1.referenceObject1 = fittingDict[fit.Item1 as BayObj];
                        }
                    }
                    doingObj1.DoingDo(asUndo);
                    // After a forward run, whatever fitting list the child left in
                    // referenceObject1 is stored under its bay. Any earlier entry for that bay is
                    // replaced.
                    if (!asUndo && doingObj1.referenceObject1 is List<FittingObj> && referenceObject2 is Dictionary<BayObj, List<FittingObj>>)
                    {
                        var fittingDict = referenceObject2 as Dictionary<BayObj, List<FittingObj>>;
                        if (fittingDict.ContainsKey(fit.Item1 as BayObj))
                        {
                            fittingDict[fit.Item1 as BayObj] = doingObj1.referenceObject1 as List<FittingObj>;
                        }
                        else
                        {
                            fittingDict.Add(fit.Item1 as BayObj, doingObj1.referenceObject1 as List<FittingObj>);
                        }
                    }
                }
            }
        }
    }
}
