/*
 * Applies or reverses one undoable edit per method: asUndo false performs it (first time or redo),
 * and asUndo true reverses it. Each method reads the state kept on this DoingObj (targetObject,
 * referenceObject1 to 3, index1, index2, positionsDetails), and several fill those fields on one
 * pass so the opposite pass can restore exactly what changed. For the Add methods asUndo removes,
 * while for the Delete methods asUndo restores. Most re-merchandising is deferred by queuing
 * fittings on awaitingRemerch. The batch methods DeleteProducts and DeletePlanograms replay child
 * DoingObjs through DoingDo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Spanner2
{
    public partial class DoingObj
    {
        /// <summary>
        /// Undo removes targetObject's bay and redo puts it back at index1, so the undo pass must
        /// record index1 before anything else changes the bay list.
        /// </summary>
        public void AddBay(bool asUndo)
        {
            BayObj bay = targetObject as BayObj;
            // Captured before any bay or fitting X changes and handed to
            // RevertPositionsFittingDiffX at the end of both branches, so it must stay ahead of
            // every move.
            List<Tuple<PositionObj, long>> priorPositionsXLocations = bay.Planogram.PositionsFittingDiffX();
            long insertAtX;
            if (asUndo)
            {
                // Read before Remove, because removing the bay shifts the indices of every later
                // bay down by one.
                index1 = bay.Planogram.Bays.IndexOf(bay);
                if (bay.Planogram.Bays.Contains(bay)) { bay.Planogram.Bays.Remove(bay); }
                if (bay.frontOnDrawings[1] != null) { bay.frontOnDrawings[1].RemoveFromPlanogram(); }
                if (bay.frontOnDrawings[0] != null) { bay.frontOnDrawings[0].RemoveFromPlanogram(); }
                // After the removal the bays that followed start at index1, and each shifts left
                // by the removed width; with widths 1000, 1200 and 900, removing index 1 moves the
                // third bay's X from 2200 to 1000.
                for (int i = index1; i < bay.Planogram.Bays.Count; i++) { bay.Planogram.Bays[i].X -= bay.Width; }
                doc.App.Remove3D(bay);
            }
            else
            {
                // insertAtX is the left edge the bay will occupy, read from the bay that currently
                // holds index1, or the summed width of all bays (the right end) when index1 is out
                // of range.
                if (index1 > -1 && index1 < bay.Planogram.Bays.Count)
                {
                    insertAtX = bay.Planogram.Bays[index1].X;
                }
                else
                {
                    insertAtX = bay.Planogram.Bays.Sum(b => b.Width);
                }

                // Fittings at or right of the insertion edge are captured with their offset from
                // it before the bays move, so they can be shifted after the insert.
                var fittingsAfterBay = bay.Planogram.Fittings.Where(ft => ft.X >= insertAtX).Select(ft => new Tuple<FittingObj, long>(ft, ft.X - insertAtX)).ToList();
                if (!bay.Planogram.Bays.Contains(bay))
                {
                    // index1 equal to Count still goes through Insert, which appends, and any
                    // other out-of-range index falls back to Add.
                    if (index1 > -1 && index1 <= bay.Planogram.Bays.Count) { bay.Planogram.Bays.Insert(index1, bay); }
                    else { bay.Planogram.Bays.Add(bay); }
                }
                // Every bay is asked to ResetX once the list has changed, instead of shifting only
                // the bays after the insert point.
                foreach (var b in bay.Planogram.Bays) { b.ResetX(); }
                if (bay.frontOnDrawings[1] != null) { bay.frontOnDrawings[1].AddToPlanogram(); }
                if (bay.frontOnDrawings[0] != null) { bay.frontOnDrawings[0].AddToPlanogram(); }
                // Each captured fitting keeps its offset but moves right by the bay's width, and
                // fittings already there are skipped; with insertAtX 1200 and width 900, a fitting
                // at 1500 (offset 300) moves to 2400.
                foreach (var tpl in fittingsAfterBay.Where(tpl => tpl.Item2 != tpl.Item1.X - insertAtX - bay.Width))
                {
                    tpl.Item1.X = tpl.Item2 + insertAtX + bay.Width;
                }
                doc.App.AddExisting3D(bay);
            }
            bay.Planogram.RevertPositionsFittingDiffX(priorPositionsXLocations);
            bay.Planogram.ReMerch();
            bay.Planogram.ReSize();
        }
        /// <summary>
        /// The position and its fitting are added or removed together. Undo takes the fitting out
        /// of the planogram first, then drops the position from the fitting's and the product's
        /// lists, using psn.Fitting, which is still set.
        /// </summary>
        public void AddPositionAndShelf(bool asUndo)
        {
            if (targetObject is PositionObj)
            {
                PositionObj psn = targetObject as PositionObj;
                if (asUndo)
                {
                    psn.Fitting.Planogram.Fittings.Remove(psn.Fitting); psn.Fitting.RemoveDrawings();
                    psn.Fitting.Positions.Remove(psn); psn.Product.Positions.Remove(psn);
                    psn.RemoveDrawings();
                }
                else
                {
                    psn.Fitting.Planogram.Fittings.Add(psn.Fitting); psn.Fitting.AddDrawings();
                    psn.Fitting.Positions.Add(psn); psn.Product.Positions.Add(psn);
                    psn.AddDrawings();
                }
                // Both directions raise the product's OnSelectedPlanogram change notice and then
                // re-merchandise and resize the planogram at once.
                psn.Product.CallPropertyChanged("OnSelectedPlanogram");
                psn.Planogram.ReMerch(); psn.Planogram.ReSize();
            }
        }
        /// <summary>
        /// Runs only when targetObject is a position list and referenceObject2 is a fitting. Undo
        /// restores saved position details before removing the positions. Redo puts them back at
        /// consecutive indices from index1, which keeps their order.
        /// </summary>
        public void AddPositions(bool asUndo)
        {
            if (targetObject is List<PositionObj> && referenceObject2 is FittingObj)
            {
                List<PositionObj> positions = targetObject as List<PositionObj>;
                FittingObj fitting = referenceObject2 as FittingObj;
                if (asUndo)
                {
                    RevertPositionsDetails();
                    foreach (PositionObj psn in positions) { psn.Remove(); }
                }
                else
                {
                    int ind = index1;
                    foreach (PositionObj psn in positions) { psn.PutBack(ind++); }
                }
                // The fitting is queued for later re-merchandising in both directions rather than
                // being re-merchandised here.
                doc.awaitingRemerch.Add(fitting);
            }
        }
        /// <summary>
        /// Runs only when the product, the fitting in referenceObject1 and a bool row flag in
        /// referenceObject2 are all present. Each redo builds a fresh PositionObj with one facing
        /// in each direction at RowX index1 and RowY index2, and stores it in referenceObject3 so
        /// undo can find and remove that same object.
        /// </summary>
        public void AddPositionPegboard(bool asUndo)
        {
            ProductObj product = targetObject as ProductObj;
            if (product != null)
            {
                FittingObj fitting = referenceObject1 as FittingObj;
                if (fitting != null)
                {
                        bool normalRow;
                        if (referenceObject2 is bool)
                    {
                        normalRow = (bool)referenceObject2;
                        if (asUndo)
                        {
                            PositionObj existingPeg = referenceObject3 as PositionObj;
                            if (existingPeg != null)
                            {
                                RevertPositionsDetails();
                                fitting.Positions.Remove(existingPeg);
                                product.Positions.Remove(existingPeg);
                                existingPeg.RemoveDrawings();
                                if (existingPeg.Planogram.SelectedObjects.Contains(existingPeg))
                                {
                                    existingPeg.Planogram.DeSelectObject(existingPeg, false);
                                }
                            }
                        }
                        if (!asUndo)
                        {
                            // The snapshot is taken only on the first pass, so later redos keep
                            // the original details that RevertPositionsDetails restores on undo.
                            if (positionsDetails == null) { positionsDetails = fitting.PositionsDetails(); }
                            PositionObj psn = new PositionObj(fitting, product);
                            referenceObject3 = psn;
                            psn.LinearFacings = 1; psn.VerticalFacings = 1; psn.RearFacings = 1;
                            psn.RowX = index1;
                            psn.RowY = index2;
                            psn.NormalRow = normalRow;
                            product.Positions.Add(psn);
                            fitting.Positions.Add(psn);
                            psn.AddDrawings();
                            product.CallPropertyChanged("OnSelectedPlanogram");
                            doc.awaitingRemerch.Add(fitting);
                        }
                        // Queued on the App-level list in both directions, in addition to the
                        // document list that redo uses.
                        doc.App.awaitingRemerch.Add(fitting);
                    }
                }
            }
        }
        /// <summary>
        /// Redo inserts the position at index1 within its fitting's list, and undo removes it and
        /// deselects it. Unlike the pegboard case, the fitting is merchandised immediately instead
        /// of queued.
        /// </summary>
        public void AddPosition(bool asUndo) //Does not do the shelves
        {
            PositionObj psn = targetObject as PositionObj;
            FittingObj fitting = psn.Fitting;
            ProductObj product = psn.Product;
            if (asUndo)
            {
                RevertPositionsDetails();
                fitting.Positions.Remove(psn);
                product.Positions.Remove(psn);
                psn.RemoveDrawings();
                if (psn.Planogram.SelectedObjects.Contains(psn))
                {
                    psn.Planogram.DeSelectObject(psn, false);
                }
            }
            else
            {
                if (positionsDetails == null) { positionsDetails = fitting.PositionsDetails(); }
                fitting.Positions.Insert(index1, psn);
                product.Positions.Add(psn);
                psn.AddDrawings();
            }
            fitting.Merchandise(true);
            product.CallPropertyChanged("OnSelectedPlanogram");
            psn.Fitting.Planogram.ReSize();
        }
        /// <summary>
        /// The product list in referenceObject1 is removed from doc.Products on redo and appended
        /// back with Add on undo, not reinserted at a recorded index.
        /// </summary>
        public void RemoveProductsWithoutPositions(bool asUndo)
        {
            List<ProductObj> products = referenceObject1 as List<ProductObj>;
            if (products != null)
            {
                if (asUndo) { products.ForEach(pr => { doc.Products.Add(pr); }); }
                else { products.ForEach(pr => { doc.Products.Remove(pr); }); }
            }
        }
        /// <summary>
        /// Replays each child product deletion with the same asUndo, in the same order both ways,
        /// while doc.App.suppress is set.
        /// </summary>
        public void DeleteProducts(bool asUndo)
        {
            List<DoingObj> productDoings = targetObject as List<DoingObj>;
            if (productDoings != null)
            {
                doc.App.suppress = true;
                productDoings.ForEach(pd => pd.DoingDo(asUndo));
                doc.App.suppress = false;
            }
        }
        /// <summary>
        /// Redo records everything undo needs: position details once, each position's index in its
        /// fitting (referenceObject2), and the substitution entries that pointed at the product
        /// (referenceObject3).
        /// </summary>
        public void DeleteProduct(bool asUndo)
        {
            ProductObj product = targetObject as ProductObj;
            if (asUndo)
            {
                RevertPositionsDetails();
                if (referenceObject2 is List<Tuple<PositionObj, int>>)
                {
                    ((List<Tuple<PositionObj, int>>)referenceObject2).ForEach(tpl => { tpl.Item1.PutBack(tpl.Item2); });
                }
                product.Doc.Products.Add(product);
                product.SelectedInList = false;
                List<SubstitutionObj.SubstitutionValueObj> substitutions = referenceObject3 as List<SubstitutionObj.SubstitutionValueObj>;
                if (substitutions != null)
                {
                    substitutions.ForEach(sv => { sv.Product = product; });
                }
                // Read after PutBack, so product.Positions lists the restored positions and their
                // fittings.
                doc.awaitingRemerch.AddRange(product.Positions.Select(psn => psn.Fitting));
            }
            else
            {
                if (positionsDetails == null) { positionsDetails = product.Positions.Select(psn => new Tuple<PositionObj, List<Tuple<PropertyInfo, object>>>(psn, psn.PositionDetails())).ToList(); }
                // Sorted ascending so the undo PutBack order is correct; with indices 4 and 1
                // stored, index 1 is restored before index 4.
                referenceObject2 = product.Positions.Select(psn => new Tuple<PositionObj, int>(psn, psn.Fitting.Positions.IndexOf(psn))).OrderBy(tpl => tpl.Item2).ToList();
                // Queued before the loop, while product.Positions still lists the positions whose
                // fittings need re-merchandising.
                doc.awaitingRemerch.AddRange(product.Positions.Select(psn => psn.Fitting));
                // Iterates a copy, so the loop is unaffected if removing a position changes
                // product.Positions.
                foreach (PositionObj psn in product.Positions.ToList())
                {
                    psn.Remove();
                    psn.Planogram.DeSelectObject(psn, false);
                }
                product.Doc.Products.Remove(product);
                // Searches every product's substitute groups for entries naming this product. Each
                // one is unlinked, and an entry with an empty ID takes the product's ID.
                var substitutions = doc.Products.SelectMany(pr => pr.Substitutes).SelectMany(sb => sb.Substitutes).Where(sv => sv.Product == product).ToList();
                referenceObject3 = substitutions;
                substitutions.ForEach(sv => { sv.Product = null; if (sv.ID.Length == 0) sv.ID = product.ID; });
            }
        }
        /// <summary>
        /// Runs the opposite of DeletePlanogram: redo calls it with true, which inserts the
        /// planogram, and undo calls it with false, which removes it.
        /// </summary>
        public void AutoPlanogram(bool asUndo)
        {
            DeletePlanogram(!asUndo);
        }
        /// <summary>
        /// targetObject holds (planogram, index) pairs. Redo deletes the highest index first so
        /// earlier removals don't shift later ones, and undo restores the lowest first so each
        /// Insert lands at its recorded index; indices 1 and 3 are deleted as 3 then 1, and
        /// restored as 1 then 3.
        /// </summary>
        public void DeletePlanograms(bool asUndo)
        {
            var plnTpls = targetObject as List<Tuple<PlanogramObj, int>>;
            if (plnTpls != null)
            {
                if (asUndo) { plnTpls = plnTpls.OrderBy(tpl => tpl.Item2).ToList(); }
                else { plnTpls = plnTpls.OrderByDescending(tpl => tpl.Item2).ToList(); }
                // Child DoingObjs are built once and kept in referenceObject1, so the animations
                // and references each one saves survive between undo and redo; they are matched
                // back to pairs by planogram.
                if (!(referenceObject1 is List<DoingObj>)) { referenceObject1 = plnTpls.Select(tpl => new DoingObj(doc) { doingAction = "Delete Planogram", targetObject = tpl.Item1, index1 = tpl.Item2 }).ToList(); }
                var doings = plnTpls.Select(tpl => ((List<DoingObj>)referenceObject1).First(d => d.targetObject == tpl.Item1)).ToList();
                doings.ForEach(d => d.DoingDo(asUndo));
            }
        }

        public void DeletePlanogram(bool asUndo)
        {
            PlanogramObj pln = targetObject as PlanogramObj;
            if (asUndo)
            {
                // Restores the planogram at index1, or appends it when index1 is out of range,
                // selects it if it is now the only one, and relinks its positions into their
                // products.
                if (!doc.Planograms.Contains(pln))
                {
                    if (index1 >= 0 && index1 <= doc.Planograms.Count)
                    {
                        doc.Planograms.Insert(index1, pln);
                    }
                    else
                    {
                        doc.Planograms.Add(pln);
                    }
                    if (doc.Planograms.Count == 1)
                    { doc.SelectedPlanogram = pln; }
                    foreach (var psn in pln.Fittings.SelectMany(ft => ft.Positions))
                    {
                        if (!psn.Product.Positions.Contains(psn))
                        {
                            psn.Product.Positions.Add(psn);
                        }
                    }
                }
                // Animations and action references saved by the delete pass are put back.
                if (referenceObject1 is List<AnimationObj>)
                {
                    ((List<AnimationObj>)referenceObject1).ForEach(fn => { pln.Doc.Animations.Add(fn); });
                }
                if (referenceObject2 != null)
                {
                    var actionRefs = referenceObject2 as List<Tuple<AnimationActionObj, string>>;
                    if (actionRefs != null)
                    {
                        actionRefs.ForEach(tpl => { tpl.Item1.objectReference = tpl.Item2; });
                    }
                }
            }
            else
            {
                // After removal the selection goes to the planogram before the removed slot, else
                // the one now at index1, else the first.
                if (doc.Planograms.Contains(pln)) { doc.Planograms.Remove(pln); }
                if (doc.Planograms.Count == 0)
                {
                    doc.SelectedPlanogram = null;
                }
                else if (index1 > 0)
                {
                    doc.SelectedPlanogram = doc.Planograms[index1 - 1];
                }
                else if (index1 >= 0 && index1 < doc.Planograms.Count)
                {
                    doc.SelectedPlanogram = doc.Planograms[index1];
                }
                else
                {
                    doc.SelectedPlanogram = doc.Planograms.First();
                }
                foreach (PlanogramSelectionObj pf in doc.PlanogramFilter.Where(pf => pf.Classification == "Planogram" && pf.Selections.Contains(pln.Name)).ToList())
                { pf.Selections.Remove(pln.Name); }
                foreach (var psn in pln.Fittings.SelectMany(ft => ft.Positions))
                {
                    if (psn.Product.Positions.Contains(psn))
                    {
                        psn.Product.Positions.Remove(psn);
                    }
                }
                // Animations that start on this planogram are removed and saved in
                // referenceObject1 for undo.
                if (pln.Doc.Animations.Any(fn => fn.StartPlanogram == pln))
                {
                    var remList = pln.Doc.Animations.Where(fn => fn.StartPlanogram == pln).ToList();
                    referenceObject1 = remList;
                    remList.ForEach(fn => { pln.Doc.Animations.Remove(fn); });
                }
                // Action references begin with a planogram index before a colon. A reference to
                // the removed index is cleared and higher indices drop by one, so with index1 1,
                // "3:7" becomes "2:7"; each original string is saved for undo.
                var changedRefs = new List<Tuple<AnimationActionObj, string>>();
                foreach (AnimationObj fn in pln.Doc.Animations)
                {
                    var remList = new List<Tuple<AnimationActionObj, string>>();
                    foreach (var act in fn.Actions)
                    {
                        if (!string.IsNullOrEmpty(act.objectReference))
                        {
                            var refs = act.objectReference.Split(":");
                            if (int.TryParse(refs[0], out var refInd))
                            {
                                if (refInd == index1)
                                {
                                    remList.Add(new Tuple<AnimationActionObj, string>(act, act.objectReference));
                                    act.objectReference = string.Empty;
                                }
                                else if (refInd > index1)
                                {
                                    remList.Add(new Tuple<AnimationActionObj, string>(act, act.objectReference));
                                    refs[0] = (refInd - 1).ToString();
                                    act.objectReference = string.Join(":", refs);
                                }
                            }
                        }
                    }
                    if (remList.Count > 0)
                    {
                        changedRefs.AddRange(remList);
                        // Set only when some reference changed, so otherwise referenceObject2
                        // keeps its earlier value.
                        referenceObject2 = changedRefs;
                    }
                }
                // With no planograms left, the report tab is selected.
                if (doc.Planograms.Count == 0)
                {
                    doc.App.Main.TabItem_Report.IsSelected = true;
                }
            }
        }
        /// <summary>
        /// Mirrors DeletePlanogram without animations or filters: undo records the planogram's
        /// index before removing it and picks a neighbouring selection, and redo reinserts it at
        /// that index or appends it.
        /// </summary>
        public void AddPlanogram(bool asUndo)
        {
            PlanogramObj pln = targetObject as PlanogramObj;
            if (asUndo)
            {
                index1 = doc.Planograms.IndexOf(pln);
                if (doc.Planograms.Contains(pln)) { doc.Planograms.Remove(pln); }
                if (doc.Planograms.Count == 0)
                {
                    doc.SelectedPlanogram = null;
                }
                else if (index1 > 0)
                {
                    doc.SelectedPlanogram = doc.Planograms[index1 - 1];
                }
                else if (index1 >= 0 && index1 < doc.Planograms.Count)
                {
                    doc.SelectedPlanogram = doc.Planograms[index1];
                }
                else
                {
                    doc.SelectedPlanogram = doc.Planograms.First();
                }
            }
            else
            {
                if (!doc.Planograms.Contains(pln))
                {
                    if (index1 >= 0 && index1 <= doc.Planograms.Count)
                    {
                        doc.Planograms.Insert(index1, pln);
                    }
                    else
                    {
                        doc.Planograms.Add(pln);
                    }
                    if (doc.Planograms.Count == 1)
                    { doc.SelectedPlanogram = pln; }
                }
            }
        }
    }
}
