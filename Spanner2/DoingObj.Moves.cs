/*
 * Undo and redo handlers on the partial DoingObj for deleting positions and bays and for moving
 * fittings, positions and points of sale. Each handler takes asUndo: false applies the change and
 * true reverses it. Both directions read state held on the instance: targetObject,
 * referenceObject1 to referenceObject5, index1, index2, long1, long2, doingReference and
 * positionsDetails. positionsDetails holds per-position property snapshots that
 * RevertPositionsDetails writes back on undo. Some undo branches read values that the forward
 * branch stores, such as index1 in DeletePosition and referenceObject1 and positionsDetails in
 * DeleteBay, so the forward call must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;


namespace Spanner2
{
    public partial class DoingObj
    {
        /// <summary>
        /// targetObject is a list of (position, index) pairs. Forward, it records the details of
        /// every affected fitting, then removes and deselects each position. Undo restores those
        /// details first and then puts each position back at its stored index.
        /// </summary>
        public void DeletePositions(bool asUndo)
        {
            if (targetObject is List<Tuple<PhysicalObj, int>>)
            {
                PlanogramObj pln = null;
                List<Tuple<PhysicalObj, int>> positions = targetObject as List<Tuple<PhysicalObj, int>>;
                // If any item is not a PositionObj, the whole call does nothing.
                if (positions.All((Tuple<PhysicalObj, int> fn) => fn.Item1 is PositionObj))
                {
                    List<FittingObj> fittings = positions.Select((Tuple<PhysicalObj, int> fn) => ((PositionObj)fn.Item1).Fitting).Distinct().ToList();
                    // Forward replaces positionsDetails on every run, so it always holds the state
                    // from just before this deletion.
                    if (asUndo) RevertPositionsDetails();
                    else positionsDetails = fittings.SelectMany((ft) => ft.PositionsDetails()).ToList();

                    // Sorting by fitting X, then fitting Y, then stored index makes each fitting's
                    // positions get handled from lowest index up, in both directions.
                    positions = positions.OrderBy((Tuple<PhysicalObj, int> fn) => ((PositionObj)fn.Item1).Fitting.X).ThenBy((Tuple<PhysicalObj, int> fn) => ((PositionObj)fn.Item1).Fitting.Y).ThenBy((Tuple<PhysicalObj, int> fn) => fn.Item2).ToList();

                    foreach (Tuple<PhysicalObj, int> tpl in positions)
                    {
                        PositionObj pst = tpl.Item1 as PositionObj;
                        // After the loop, pln holds the planogram of the last position in sorted
                        // order, and that is the planogram ReMerch runs on.
                        pln = pst.Planogram;
                        bool doPLN = (doc.App.SelectedDocument != null && doc.App.SelectedDocument == doc && doc.App.SelectedDocument.SelectedPlanogram == pln);
                        if (asUndo)
                            pst.PutBack(tpl.Item2);
                        else
                        {
                            pst.Remove();
                            // Deleted positions are taken out of the planogram's selection, with
                            // false passed to DeSelectObject.
                            if (pln.SelectedObjects.Contains(pst)) pln.DeSelectObject(pst, false);
                        }
                    }
                    pln.ReMerch();
                    // Each distinct product of the affected positions gets one
                    // "OnSelectedPlanogram" change notification.
                    positions.Select((Tuple<PhysicalObj, int> pt) => pt.Item1).OfType<PositionObj>().Select((PositionObj psn) => psn.Product).Distinct().ToList().ForEach((ProductObj pr) => pr.CallPropertyChanged("OnSelectedPlanogram"));

                }
            }
        }

        /// <summary>
        /// Writes each stored (position, property values) snapshot back through SetPositionDetails,
        /// then queues the fittings involved for remerchandising. It does nothing when no snapshot
        /// is held. The list is not cleared, so repeated undos reapply the same snapshot.
        /// </summary>
        public void RevertPositionsDetails()
        {
            if (positionsDetails != null)
            {
                positionsDetails.ForEach((tpl) => tpl.Item1.SetPositionDetails(tpl.Item2));
                // Distinct queues each fitting once per call, even when several of its positions
                // were restored.
                doc.awaitingRemerch.AddRange(positionsDetails.Select((Tuple<PositionObj, List<Tuple<PropertyInfo, object>>> tpl) => tpl.Item1.Fitting).Distinct());
            }
        }

        /// <summary>
        /// Deletes a single PositionObj. Forward stores the removal index in index1, then
        /// remerchandises the fittings that clash with the position and the position's own fitting,
        /// gathering the details lists those calls return.
        /// </summary>
        public void DeletePosition(bool asUndo)
        {
            if (targetObject is PositionObj)
            {
                PositionObj pst = targetObject as PositionObj;
                PlanogramObj pln = pst.Planogram;
                bool doPLN = (doc.App.SelectedDocument != null && doc.App.SelectedDocument == doc && doc.App.SelectedDocument.SelectedPlanogram == pln);
                if (asUndo)
                {
                    // Undo order: reinsert at the stored index, restore the details, then
                    // remerchandise the position's fitting.
                    pst.PutBack(index1);
                    RevertPositionsDetails();
                    pst.Fitting.Merchandise(true);
                }
                else
                {
                    index1 = pst.Remove();
                    List<Tuple<PositionObj, List<Tuple<PropertyInfo, object>>>> psnDets = pln.ReMerchandiseClashingFittings(pst);
                    psnDets.AddRange(pst.Fitting.Merchandise(true));
                    // Only the first forward run stores its details, so a redo after an undo does
                    // not replace them.
                    if (positionsDetails == null)  positionsDetails = psnDets;
                }
            }
        }

        public void DeleteBay(bool asUndo)
        {
            if (targetObject is BayObj)
            {
                BayObj bay = targetObject as BayObj;
                PlanogramObj pln = bay.Planogram;
                // These X differences are captured before either branch and restored at the end of
                // the method.
                List<Tuple<PositionObj, long>> xPBool = pln.PositionsFittingDiffX();
                bool doPLN = (this.doc.App.SelectedDocument != null && this.doc.App.SelectedDocument == this.doc && this.doc.App.SelectedDocument.SelectedPlanogram == pln);
               
                if (asUndo)
                {
                    // Undo first moves every position whose fitting starts at or right of the
                    // bay's X rightward by the bay's width. For example, with bay X 1200 and width
                    // 1200, a position on a fitting at X 1500 gains 1200 in X.
                    foreach (PositionObj pst in pln.Fittings.SelectMany((FittingObj ft) => ft.Positions))
                        if (pst.Fitting.X >= bay.X) pst.X += bay.Width;
                    pln.Bays.Insert(index1, bay);
                    foreach (FrontOnDrawingObj dr in bay.NonNullDrawings) dr.AddToPlanogram();
                    // 3D objects are added only while this document is selected and its selected
                    // planogram is pln.
                    if (doPLN) this.doc.App.AddExisting3D(bay);
                    // Every bay after the reinserted one moves right by its width. With 4 bays and
                    // index1 1, the bays at 3 and 2 shift.
                    if (pln.Bays.Count > index1 + 1) for (int i = (pln.Bays.Count - 1); i > index1; i--) { pln.Bays[i].X += bay.Width; }


                    // referenceObject1 holds the fittings the forward branch removed, so they can
                    // be restored only after a forward run.
                    if (referenceObject1 is List<FittingObj>)
                    {
                        RevertPositionsDetails();
                        List<FittingObj> listOfFittings = referenceObject1 as List<FittingObj>;
                        foreach (FittingObj ft in listOfFittings)
                        {
                            // The Contains check keeps a fitting that is already present from
                            // being added twice. Each re-added fitting gets its drawings back, and
                            // its positions rejoin their products' position lists and get their
                            // drawings.
                            if (!pln.Fittings.Contains(ft))
                            {
                                pln.Fittings.Add(ft);
                                if (doPLN) this.doc.App.AddExisting3D(ft);
                                foreach (FrontOnDrawingObj dr in ft.frontOnDrawings) if(dr != null)dr.AddToPlanogram();
                                foreach (PositionObj pst in ft.Positions)
                                {
                                    pst.Product.Positions.Add(pst);
                                    pst.AddDrawings();
                                }


                            }
                        }
                        // Collects the fittings that were not restored whose merchandisable shelf
                        // space clashes with a restored fitting, and remerchandises them in one
                        // call.
                        List<FittingObj> reChangedList = new List<FittingObj>();
                        foreach (FittingObj ftn in pln.Fittings.Where((FittingObj fn) => !listOfFittings.Contains(fn)))
                        {
                            PhysicalObj ftnMSS = ftn.MerchandisableShelfSpaceObject();
                            List<PhysicalObj> Os = pln.EncapsulatesClash(ftnMSS);
                            if (Os.Count > 0) if (Os.Any((PhysicalObj fn) => fn.typeIndex == PhysicalObj.fitting && listOfFittings.Contains((FittingObj)fn))) reChangedList.Add(ftn);

                        }
                        this.doc.App.ReMerchandiseMany(reChangedList);

                    }
                }
                else
                {
                    // Details of every fitting in the planogram are captured only when no earlier
                    // forward run stored them.
                    if (positionsDetails == null) positionsDetails = pln.Fittings.SelectMany((ft) => ft.PositionsDetails()).ToList();

                    // Positions on fittings starting at or right of the bay's right edge move left
                    // by the bay's width.
                    foreach (PositionObj pst in pln.Fittings.SelectMany((FittingObj ft) => ft.Positions))
                        if (pst.Fitting.X >= bay.X2) pst.X -= bay.Width;

                    // Each enclosed fitting is taken out of the planogram and the 3D view, loses
                    // its drawings, and its positions leave their products' lists.
                    List<FittingObj> removedFittings = bay.EnclosedFittings();

                    List<FittingObj> remerch = new List<FittingObj>();
                    foreach (FittingObj ft in removedFittings)
                    {
                        pln.Fittings.Remove(ft);
                        if (doPLN) this.doc.App.Remove3D(ft);
                        foreach (FrontOnDrawingObj dr in ft.frontOnDrawings) if (dr != null) dr.RemoveFromPlanogram();
                        foreach (PositionObj pst in ft.Positions)
                        {
                            pst.Product.Positions.Remove(pst);
                            pst.RemoveDrawings();
                        }
                        PhysicalObj merchSpace = ft.MerchandisableShelfSpaceObject();
                        // Fittings that remain and clash with the removed fitting's merchandisable
                        // space are collected. They are not remerchandised here, but their
                        // documents refresh highlights and their planograms resize and update
                        // clashes.
                        remerch.AddRange(pln.Fittings.Where((FittingObj fn) => pln.PhysicalObjectsClash(merchSpace, fn)));

                    }
                    // Stored so that undo can restore exactly these fittings.
                    referenceObject1 = removedFittings;
                    // Both branches remove the bay. When it was not last, the bays that now start
                    // at index1 shift left by its width. With 4 bays and index1 1, the former bays
                    // 2 and 3 move.
                    if (index1 < (bay.Planogram.Bays.Count - 1))
                    {
                        pln.Bays.Remove(bay);
                        for (int i = index1; i < pln.Bays.Count; i++)
                            pln.Bays[i].X -= bay.Width;
                    }
                    else pln.Bays.Remove(bay);

                    if (doPLN) this.doc.App.Remove3D(bay);
                    foreach (FrontOnDrawingObj dr in bay.frontOnDrawings) if (dr != null) dr.RemoveFromPlanogram();
                    // Distinct makes each document and each planogram update only once.
                    remerch.Distinct().Select(ft => ft.Planogram.Doc).Distinct().ToList().ForEach(doc => doc.UpdatePositionHighlight());
                    remerch.Distinct().Select(ft => ft.Planogram).Distinct().ToList().ForEach(planogram =>
                    {
                        planogram.ReSize();
                        planogram.UpdateClashes();
                    });
                }
                // Runs after either branch, restoring the position X differences captured at the
                // start before the final resize.
                pln.RevertPositionsFittingDiffX(xPBool);
                pln.ReSize();
            }

        }

        /// <summary>
        /// referenceObject1 holds (fitting, old Y, new Y) triples, and only Y changes. Undo sets
        /// Item2 and redo sets Item3. Then the planogram of the first target fitting is redrawn.
        /// </summary>
        public void MoveFittings(bool asUndo)
        {
            List<FittingObj> fittings = targetObject as List<FittingObj>;
            if (fittings != null && fittings.Count > 0)
            {
                List<Tuple<FittingObj, long, long>> actions = referenceObject1 as List<Tuple<FittingObj, long, long>>;
                if (actions != null)
                {
                    actions.ForEach((Tuple<FittingObj, long, long> tpl) => tpl.Item1.Y = asUndo ? tpl.Item2 : tpl.Item3);
                    fittings[0].Planogram.ReDraw();
                }
            }
        }

        /// <summary>
        /// Acts only when all four references are boxed longs: old X, old Y, new X, new Y.
        /// Otherwise it does nothing. After setting the position, it redraws and raises X, Y and
        /// TopOfFitting notifications.
        /// </summary>
        public void MoveFitting(bool asUndo)
        {
            if (targetObject is FittingObj && referenceObject1 is long && referenceObject2 is long && referenceObject3 is long && referenceObject4 is long)
            {
                FittingObj fitting = targetObject as FittingObj;
                long oldX = (long)referenceObject1;
                long oldY = (long)referenceObject2;
                long newX = (long)referenceObject3;
                long newY = (long)referenceObject4;
                if (asUndo)
                {
                    fitting.X = oldX;
                    fitting.Y = oldY;
                }
                else
                {
                    fitting.X = newX;
                    fitting.Y = newY;
                }
                fitting.Planogram.ReDraw();
                fitting.CallPropertyChanged("X");
                fitting.CallPropertyChanged("Y");
                fitting.CallPropertyChanged("TopOfFitting");
            }
        }

        /// <summary>
        /// long1 and long2 are deltas: redo adds them and undo subtracts them. With long1 50, redo
        /// gives X+50 and undo X-50. Bindings refresh only while this document and its selected
        /// planogram show the point of sale.
        /// </summary>
        public void MovePointOfSale(bool asUndo)
        {
            if (targetObject is PointOfSaleObj)
            {
                PointOfSaleObj pos = targetObject as PointOfSaleObj;
                pos.X += asUndo ? -this.long1 : this.long1;
                pos.Y += asUndo ? -this.long2 : this.long2;
                pos.Planogram.ReMerch();
                pos.Planogram.ReSize();
                if (doc.App.SelectedDocument != null && doc == doc.App.SelectedDocument && doc.SelectedPlanogram != null && doc.SelectedPlanogram == pos.Planogram)
                {
                    doc.App.Main.UpdateBinding(pos, "X"); doc.App.Main.UpdateBinding(pos, "Y"); 
                }
            }

        }

        /// <summary>
        /// referenceObject1 holds (position, old X, new X). Each position's X is set to one of
        /// these, and the fitting is queued for remerchandising.
        /// </summary>
        public void MovePositionsCompress(bool asUndo)
        {
            FittingObj fitting = targetObject as FittingObj;
            if (fitting != null)
            {
                List<Tuple<PositionObj, long, long>> movedPositions = referenceObject1 as List<Tuple<PositionObj, long, long>>;
                if (movedPositions != null)
                {
                    movedPositions.ForEach((fn) => fn.Item1.X = asUndo ? fn.Item2 : fn.Item3);
                    doc.awaitingRemerch.Add(fitting);
                }

            }
        }
        /// <summary>
        /// Forward sets each object's X to Item3. Undo ignores Item2 and restores the details
        /// snapshot instead. In both directions, each distinct fitting of the moved PositionObjs is
        /// then merchandised.
        /// </summary>
        public void DistributePositions(bool asUndo)
        {
            List<Tuple<PhysicalObj, long, long>> moved = referenceObject1 as List<Tuple<PhysicalObj, long, long>>;
            if (moved != null)
            {
                if (asUndo) RevertPositionsDetails();
                else
                {
                    moved.ForEach((Tuple<PhysicalObj, long, long> tpl) => tpl.Item1.X = tpl.Item3);
                }
                moved.Select((Tuple<PhysicalObj, long, long> tpl) => tpl.Item1).OfType<PositionObj>().Select((PositionObj psn) => psn.Fitting).Distinct().ToList().ForEach((FittingObj ft) => ft.Merchandise(true));
            }
        }

        /// <summary>
        /// Needs the moved positions, move records (position, origin fitting, origin index, origin
        /// X), the target fitting and a non-empty doingReference. index1 is the insertion index in
        /// the target fitting.
        /// </summary>
        public void MovePositions(bool asUndo)
        {
            if (targetObject is List<PositionObj> && referenceObject1 is List<Tuple<PositionObj, FittingObj, int, long>> && referenceObject2 is FittingObj && !String.IsNullOrEmpty(doingReference))
            {
                List<PositionObj> pts = targetObject as List<PositionObj>;
                List<Tuple<PositionObj, FittingObj, int, long>> moved = referenceObject1 as List<Tuple<PositionObj, FittingObj, int, long>>;
                FittingObj targetFitting = referenceObject2 as FittingObj;

                if (asUndo)
                {
                    // Undo pulls every moved position off its current fitting first. It then
                    // reinserts them in ascending original index, so lower slots fill before
                    // higher ones, such as 2 before 5.
                    moved = moved.OrderBy((Tuple<PositionObj, FittingObj, int, long> tpl) => tpl.Item3).ToList();
                    foreach (Tuple<PositionObj, FittingObj, int, long> tpl in moved)
                    {
                        if (tpl.Item1.Fitting.Positions.Contains(tpl.Item1)) tpl.Item1.Fitting.Positions.Remove(tpl.Item1);
                    }
                    foreach (Tuple<PositionObj, FittingObj, int, long> tpl in moved)
                    {
                        // Contains stops a position from being inserted twice into its origin
                        // fitting.
                        if (!tpl.Item2.Positions.Contains(tpl.Item1)) tpl.Item2.Positions.Insert(tpl.Item3, tpl.Item1);
                        tpl.Item1.X = tpl.Item4;
                        tpl.Item1.Fitting = tpl.Item2;
                    }
                    RevertPositionsDetails();

                }
                else
                {
                    moved = moved.OrderByDescending((Tuple<PositionObj, FittingObj, int, long> tpl) => tpl.Item3).ToList();
                    int indx = index1;
                    // Positions taken from the target fitting ahead of index1 shift the insertion
                    // point down. With index1 5 and moves from target indexes 1 and 3, indx
                    // becomes 3. It is clamped at 0.
                    if (moved.Any((Tuple<PositionObj, FittingObj, int, long> tpl) => tpl.Item2 == targetFitting && tpl.Item3 < index1))
                    {
                        indx -= moved.Where((Tuple<PositionObj, FittingObj, int, long> tpl) => tpl.Item2 == targetFitting && tpl.Item3 < index1).Count();
                        if (indx < 0) indx = 0;
                    }
                    foreach (Tuple<PositionObj, FittingObj, int, long> tpl in moved)
                        if (tpl.Item2.Positions.Contains(tpl.Item1)) tpl.Item2.Positions.Remove(tpl.Item1);
                    // Positions are inserted in ascending X order into consecutive slots starting
                    // at indx.
                    pts = pts.OrderBy((PositionObj psn) => psn.X).ToList();
                    pts.ForEach((PositionObj psn) => { targetFitting.Positions.Insert(indx++, psn); psn.Fitting = targetFitting; });
                    if (doingReference == "Manual")
                    {
                        // In "Manual" mode, X becomes long1, long1+1, and so on, and long1 keeps
                        // the increment. With long1 100 and three positions, they get 100, 101 and
                        // 102, and long1 ends at 103.
                        pts.ForEach((PositionObj psn) => psn.X = this.long1++);
                    }

                }
                // The target fitting and every origin fitting are queued. An origin can appear
                // more than once.
                doc.awaitingRemerch.Add(targetFitting);
                doc.awaitingRemerch.AddRange(moved.Select((Tuple<PositionObj, FittingObj, int, long> tpl) => tpl.Item2));
            }
        }



        /// <summary>
        /// Needs (position, origin fitting) pairs, a new FittingObj in referenceObject2 and a bool
        /// in referenceObject3. Forward calls MovePositionPegboard for each pair, with index1 and
        /// index2 increasing by one per pair. Undo restores the details and then returns each
        /// position listed in referenceObject5 to its origin.
        /// </summary>
        public void MovePositionsPegboard(bool asUndo)
        {
            if (targetObject is List<PositionObj>)
            {
                List<Tuple<PositionObj, FittingObj>> positions = referenceObject1 as List<Tuple<PositionObj, FittingObj>>;
                if (positions != null)
                {
                    if (referenceObject2 is FittingObj)
                    {
                        FittingObj newFitting = referenceObject2 as FittingObj;
                        if (referenceObject3 is bool)
                        {
                            bool norm = (bool)referenceObject3;
                            int xi = index1;
                            int yi = index2;
                            if (asUndo)
                            {
                                RevertPositionsDetails();
                                List<Tuple<PositionObj, FittingObj, int>> originalPositons = referenceObject5 as List<Tuple<PositionObj, FittingObj, int>>;

                                if (originalPositons != null)
                                {
                                    foreach (Tuple<PositionObj, FittingObj, int> tpl in originalPositons.OrderBy((Tuple<PositionObj, FittingObj, int> t) => t.Item3))
                                    {
                                        tpl.Item1.Fitting = tpl.Item2;
                                        if (newFitting.Positions.Contains(tpl.Item1)) newFitting.Positions.Remove(tpl.Item1);
                                        if (!tpl.Item2.Positions.Contains(tpl.Item1))
                                        {
                                            // An index from 0 up to Count inserts at that index,
                                            // with Count appending. Any other index, such as -1,
                                            // appends.
                                            if (tpl.Item3 >= 0 && tpl.Item3 <= tpl.Item2.Positions.Count) tpl.Item2.Positions.Insert(tpl.Item3, tpl.Item1); else tpl.Item2.Positions.Add(tpl.Item1);
                                        }
                                    }
                                }

                            }
                            else
                            {
                                positions.ForEach((Tuple<PositionObj, FittingObj> tpl) => MovePositionPegboard(asUndo, tpl.Item1, tpl.Item2, newFitting, xi++, yi++, norm));
                            }
                            // For each distinct origin planogram whose first selected object is a
                            // position, that object is removed and reinserted at index 0. Then the
                            // planogram is redrawn.
                            positions.Select((Tuple<PositionObj, FittingObj> tpl) => tpl.Item2.Planogram).Distinct().ToList().ForEach((pln) => { if (pln.SelectedObject.Count > 0 && pln.SelectedObject[0].typeIndex == PhysicalObj.TypeIndexPosition) { PhysicalObj ft = pln.SelectedObject[0]; pln.SelectedObject.RemoveAt(0); pln.SelectedObject.Insert(0, ft); }; pln.ReDraw(); });
                        }
                    }
                }
            }
        }

    }
}
