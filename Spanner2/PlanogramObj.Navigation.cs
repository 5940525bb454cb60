/*
 * Keyboard-style navigation and editing for a planogram: moving a position between and within
 * fittings, spacing selected positions evenly, stepping the selection to the nearest neighbouring
 * object, setting facings and clearing invisible 3D models. Changes to layout and facings are not
 * applied directly but wrapped in DoingObj records and handed to doc.AddAndDo, which is the route
 * by which they take effect. Selection moves go through DeSelectAll followed by SelectObject.
 * Fittings whose Flow is "Manual" are left out of every position move here, both as source and as
 * target.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Windows.Media.Animation;

namespace Spanner2
{
    public partial class PlanogramObj : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Moves a position onto the nearest fitting lying lower than its current one. Nothing
        /// happens if the current fitting is "Manual" or no candidate exists.
        /// </summary>
        public void MovePositionDown(PositionObj position)
        {
            // A candidate must be non-Manual, have its MidY below the current fitting's MidY, and
            // have its TopOfFitting below the position's MidY.
            if (position.Fitting.Flow != "Manual" && Fittings.Any(ft => ft.TopOfFitting < position.MidY && ft.MidY < position.Fitting.MidY && ft.Flow != "Manual"))
            {
                // Nearest is measured as the sum of the X and Y distances between fitting
                // midpoints; FirstOrDefault picks the first of any ties in list order.
                var closestFitting = Fittings.Where(ft => ft.TopOfFitting < position.MidY && ft.MidY < position.Fitting.MidY && ft.Flow != "Manual").OrderBy(ft => Math.Abs(ft.MidY - position.Fitting.MidY) + Math.Abs(ft.MidX - position.Fitting.MidX)).FirstOrDefault();
                if (closestFitting != null)
                {
                    // The insertion index keeps left-to-right order by MidX. Before every existing
                    // position it is 0; after every one it is Count; otherwise it is beside the
                    // nearest position.
                    int moveToIndex;
                    if (closestFitting.Positions.Count == 0 || closestFitting.Positions.OrderBy(psn => psn.MidX).First().MidX > position.MidX)
                    {
                        moveToIndex = 0;
                    }
                    else if (closestFitting.Positions.OrderByDescending(psn => psn.MidX).First().MidX < position.MidX)
                    {
                        moveToIndex = closestFitting.Positions.Count;
                    }
                    else
                    {
                        // Example: target MidX values 10, 30 and 50, moving MidX 35. Neither end
                        // case applies, the nearest is 30 at index 1, and since 30 is not greater
                        // than 35 the index becomes 2.
                        var leftPosition = closestFitting.Positions.OrderBy(psn => Math.Abs(psn.MidX - position.MidX) + Math.Abs(psn.MidY - position.MidY)).First();
                        if (leftPosition.MidX > position.MidX)
                        {
                            moveToIndex = closestFitting.Positions.IndexOf(leftPosition);
                        }
                        else
                        {
                            moveToIndex = closestFitting.Positions.IndexOf(leftPosition) + 1;
                        }
                    }
                    // index1 is the position's current slot on its old fitting and
                    // referenceObject1 that fitting, so the recorded move carries both its source
                    // and its destination.
                    doc.AddAndDo(new DoingObj(doc) { targetObject = position, doingAction = "Move Position", index1 = position.Fitting.Positions.IndexOf(position), index2 = moveToIndex, referenceObject1 = position.Fitting, referenceObject2 = closestFitting });
                }
            }
        }
        /// <summary>
        /// Steps a position one slot to the right on its fitting, or onto the nearest non-Manual
        /// fitting to the right when it is already last.
        /// </summary>
        public void MovePositionRight(PositionObj position)
        {
            if (position.Fitting.Flow != "Manual" )
            {
                FittingObj moveToFitting = null;
                // At the last slot currentIndex equals Count - 1, so the first branch is skipped
                // and the cross-fitting search runs instead.
                var currentIndex = position.Fitting.Positions.IndexOf(position);
                int moveToIndex = -1;
                if (currentIndex < position.Fitting.Positions.Count - 1)
                {
                    moveToFitting = position.Fitting;
                    moveToIndex = currentIndex + 1;
                }
                else if (Fittings.Any(ft => ft.MidX > position.Fitting.MidX && ft.Flow != "Manual"))
                {
                    // Only fittings whose MidX is greater than the current fitting's qualify,
                    // ranked by summed X and Y midpoint distance; the position lands at index 0,
                    // the left end of that fitting.
                    moveToFitting = Fittings.Where(ft => ft.MidX > position.Fitting.MidX && ft.Flow != "Manual").OrderBy(ft => Math.Abs(ft.MidX - position.Fitting.MidX) + Math.Abs(ft.MidY - position.Fitting.MidY)).FirstOrDefault();
                    if (moveToFitting != null)
                    {
                        moveToIndex = 0;
                    }
                }
                // moveToIndex stays -1 when no target was found, so this check also covers the
                // case where there is nothing to the right.
                if (moveToFitting != null && moveToFitting.Flow != "Manual" && moveToIndex > -1)
                {
                    doc.AddAndDo(new DoingObj(doc) { targetObject = position, doingAction = "Move Position", index1 = currentIndex, index2 = moveToIndex, referenceObject1 = position.Fitting, referenceObject2 = moveToFitting  });
                }
            }
        }
        /// <summary>
        /// Spaces the selected positions that share the first selected object's fitting with equal
        /// gaps, keeping the leftmost and rightmost where they are.
        /// </summary>
        public void DistributePositions()
        {
            if (SelectedObject.Count > 0 && SelectedObject[0].typeIndex == PhysicalObj.TypeIndexPosition)
            {
                // Ordering by X makes the first and last entries the fixed ends, and only the
                // positions between them are moved.
                var SelectedPositions = SelectedObjects.Where(obj => obj.typeIndex == PhysicalObj.TypeIndexPosition && ((PositionObj)obj).Fitting == ((PositionObj)SelectedObject[0]).Fitting).OrderBy(psn => psn.X).ToList();
                if (SelectedPositions.Count > 1)
                {
                    FittingObj fitting = ((PositionObj)SelectedObject[0]).Fitting;
                    long minLeft = SelectedPositions.Min(psn => psn.X);
                    // space is the total span from the leftmost X to the largest X2, minus the
                    // summed widths of the selected positions. It is the room left to share out as
                    // gaps.
                    long space = SelectedPositions.Max(psn => psn.X2) - minLeft - SelectedPositions.Sum(psn => psn.Width);
                    if (space > 0)
                    {
                        // Integer division truncates. Example: first X 0, X2 10; middle X 30,
                        // width 10; last X 100, X2 120, width 20. Then space = 120 - 0 - 40 = 80
                        // and spacing = 80 / 2 = 40, and any remainder falls into the last gap.
                        long spacing = space / (SelectedPositions.Count - 1);
                        // When the gap would be below the fitting's MinimumSeparation, no position
                        // is moved.
                        if (spacing >= fitting.MinimumSeparation)
                        {
                            List<Tuple<PhysicalObj, long, long>> movedPositions = new List<Tuple<PhysicalObj, long, long>>();
                            // Continuing the example, nextLeft = 10 + 40 = 50, so the middle
                            // position is recorded as moving from 30 to 50.
                            long nextLeft = SelectedPositions.First().X2 + spacing;
                            for (int ix = 1; ix < SelectedPositions.Count - 1; ix++)
                            {
                                // Positions already at their target X are left out, so the
                                // recorded action holds only real moves, each with its old and new
                                // X.
                                if (SelectedPositions[ix].X != nextLeft)
                                {
                                    movedPositions.Add(new Tuple<PhysicalObj, long, long>(SelectedPositions[ix], SelectedPositions[ix].X, nextLeft));
                                }
                                nextLeft = nextLeft + SelectedPositions[ix].Width + spacing;
                            }
                            if (movedPositions.Count > 0)
                            {
                                // The fitting's PositionsDetails() is stored with the action
                                // alongside the list of moves.
                                doc.AddAndDo(new DoingObj(doc) { doingAction = "Distribute Positions", referenceObject1 = movedPositions, positionsDetails = fitting.PositionsDetails() });
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Goes through the 3D models with facingType -1 on every physical object in the planogram
        /// and takes each one out of that object's model list.
        /// </summary>
        public void ClearTransparent3D()
        {
            foreach (PhysicalObj physicalOb in PlanogramPhysicalObjects())
            {
                // ToList copies the matches first, because the loop body removes items from
                // threeDModels and that would break a live enumeration.
                foreach (ThreeDModelObj threeDModelOb in physicalOb.threeDModels.Where(td => td.facingType == -1).ToList())
                {
                    try
                    {
                        if (threeDModelOb.ui3D.Model is Model3DGroup)
                        {
                            var materials = ((Model3DGroup)threeDModelOb.ui3D.Model).Children.OfType<GeometryModel3D>().Select(gm3 => gm3.Material).ToList();
                            // Remove3D is called only when the model is a Model3DGroup and every
                            // material of its GeometryModel3D children is a DiffuseMaterial using
                            // Brushes.Transparent. With no such children, All returns true.
                            if (materials.All(m => m is DiffuseMaterial && ((DiffuseMaterial)m).Brush == Brushes.Transparent))
                            {
                                doc.App.Remove3D(threeDModelOb);
                            }
                        }
                    }
                    catch
                    { }
                    // This runs after the try block for each matched model, so the entry leaves
                    // the list even when the Remove3D test was skipped or threw.
                    physicalOb.threeDModels.Remove(threeDModelOb);
                }
            }
        }
        /// <summary>
        /// Replaces the selection with the nearest object of the same kind in the given direction,
        /// based only on the first selected object. An unrecognised direction or type does nothing.
        /// </summary>
        public void NavitageSelectedObject(string direction)
        {
            if (SelectedObject.Count > 0)
            {
                PhysicalObj selectedObject0 = SelectedObject[0];
                // "Up" picks objects with a larger MidY, so Y grows upwards in this layout.
                if (direction == "Up")
                {
                    switch (selectedObject0.typeIndex)
                    {
                        case PhysicalObj.TypeIndexFitting:
                            // Each search keeps only objects strictly past the current one on the
                            // chosen axis, then takes the one with the smallest summed X and Y
                            // midpoint distance.
                            var FittingsAbove = Fittings.Where(ft => ft.MidY > ((FittingObj)selectedObject0).MidY);
                            if (FittingsAbove.Count() > 0)
                            {   
                                DeSelectAll();
                                SelectObject(FittingsAbove.OrderBy(ft => Math.Abs(ft.MidX - ((FittingObj)selectedObject0).MidX) + Math.Abs(ft.MidY - ((FittingObj)selectedObject0).MidY)).First());
                            }
                            break;
                        case PhysicalObj.TypeIndexPosition:
                            // Position searches cover the positions of every fitting, so
                            // navigation can cross onto another fitting.
                            var PositionsAbove = Fittings.SelectMany(ft => ft.Positions).Where(psn => psn.MidY > ((PositionObj)selectedObject0).MidY);
                            if (PositionsAbove.Count() > 0)
                            {
                                DeSelectAll();
                                SelectObject(PositionsAbove.OrderBy(psn => Math.Abs(psn.MidX - ((PositionObj)selectedObject0).MidX) + Math.Abs(psn.MidY - ((PositionObj)selectedObject0).MidY)).First());
                            }
                            break;
                        // This branch casts the selection to PointOfSaleObj and searches
                        // PointsOfSale.
                        case 4:
                            var PointsOfSaleAbove = PointsOfSale.Where(ps => ps.MidY > ((PointOfSaleObj)selectedObject0).MidY);
                            if (PointsOfSaleAbove.Count() > 0)
                            {
                                DeSelectAll();
                                SelectObject(PointsOfSaleAbove.OrderBy(ps => Math.Abs(ps.MidX - ((PointOfSaleObj)selectedObject0).MidX) + Math.Abs(ps.MidY - ((PointOfSaleObj)selectedObject0).MidY)).First());
                            }
                            break;
                    }
                }
                else if (direction == "Down")
                {
                    switch (selectedObject0.typeIndex)
                    {
                        case PhysicalObj.TypeIndexFitting:
                            var FittingsBelow = Fittings.Where(ft => ft.MidY < ((FittingObj)selectedObject0).MidY);
                            if (FittingsBelow.Count() > 0)
                            {
                                DeSelectAll();
                                SelectObject(FittingsBelow.OrderBy(ft => Math.Abs(ft.MidX - ((FittingObj)selectedObject0).MidX) + Math.Abs(ft.MidY - ((FittingObj)selectedObject0).MidY)).First());
                            }
                            break;
                        case PhysicalObj.TypeIndexPosition:
                            var PositionsBelow = Fittings.SelectMany(ft => ft.Positions).Where(psn => psn.MidY < ((PositionObj)selectedObject0).MidY);
                            if (PositionsBelow.Count() > 0)
                            {
                                DeSelectAll();
                                SelectObject(PositionsBelow.OrderBy(psn => Math.Abs(psn.MidX - ((PositionObj)selectedObject0).MidX) + Math.Abs(psn.MidY - ((PositionObj)selectedObject0).MidY)).First());
                            }
                            break;
                        case 4:
                            var PosOfSalesBelow = PointsOfSale.Where(ps => ps.MidY < ((PointOfSaleObj)selectedObject0).MidY);
                            if (PosOfSalesBelow.Count() > 0)
                            {
                                DeSelectAll();
                                SelectObject(PosOfSalesBelow.OrderBy(ps => Math.Abs(ps.MidX - ((PointOfSaleObj)selectedObject0).MidX) + Math.Abs(ps.MidY - ((PointOfSaleObj)selectedObject0).MidY)).First());
                            }
                            break;
                    }
                }
                else if (direction == "Right")
                {
                    switch (selectedObject0.typeIndex)
                    {
                        // Bays are stepped by list index instead of by geometry, and stepping
                        // stops at either end of the list.
                        case PhysicalObj.TypeIndexBay:
                            if (Bays.IndexOf((BayObj)selectedObject0) < Bays.Count - 1)
                            {
                                DeSelectAll();
                                SelectObject(Bays[Bays.IndexOf((BayObj)selectedObject0)+1]);
                            }
                            break;
                        case PhysicalObj.TypeIndexFitting:
                            var FittingsRight = Fittings.Where(ft => ft.MidX > ((FittingObj)selectedObject0).MidX);
                            if (FittingsRight.Count() > 0)
                            {
                                DeSelectAll();
                                SelectObject(FittingsRight.OrderBy(ft => Math.Abs(ft.MidX - ((FittingObj)selectedObject0).MidX) + Math.Abs(ft.MidY - ((FittingObj)selectedObject0).MidY)).First());
                            }
                            break;
                        case PhysicalObj.TypeIndexPosition:
                            var PositionsRight = Fittings.SelectMany(ft => ft.Positions).Where(psn => psn.MidX > ((PositionObj)selectedObject0).MidX);
                            if (PositionsRight.Count() > 0)
                            {
                                DeSelectAll();
                                SelectObject(PositionsRight.OrderBy(psn => Math.Abs(psn.MidX - ((PositionObj)selectedObject0).MidX) + Math.Abs(psn.MidY - ((PositionObj)selectedObject0).MidY)).First());
                            }
                            break;
                        case 4:
                            var PosOfSalesRight = PointsOfSale.Where(ps => ps.MidX > ((PointOfSaleObj)selectedObject0).MidX);
                            if (PosOfSalesRight.Count() > 0)
                            {
                                DeSelectAll();
                                SelectObject(PosOfSalesRight.OrderBy(ps => Math.Abs(ps.MidX - ((PointOfSaleObj)selectedObject0).MidX) + Math.Abs(ps.MidY - ((PointOfSaleObj)selectedObject0).MidY)).First());
                            }
                            break;
                    }
                }
                else if (direction == "Left")
                {
                    switch (selectedObject0.typeIndex)
                    {
                        case PhysicalObj.TypeIndexBay:
                            if (Bays.IndexOf((BayObj)selectedObject0) > 0)
                            {
                                DeSelectAll();
                                SelectObject(Bays[Bays.IndexOf((BayObj)selectedObject0)-1]);
                            }
                            break;
                        case PhysicalObj.TypeIndexFitting:
                            var FittingsLeft = Fittings.Where(ft => ft.MidX < ((FittingObj)selectedObject0).MidX);
                            if (FittingsLeft.Count() > 0)
                            {
                                DeSelectAll();
                                SelectObject(FittingsLeft.OrderBy(ft => Math.Abs(ft.MidX - ((FittingObj)selectedObject0).MidX) + Math.Abs(ft.MidY - ((FittingObj)selectedObject0).MidY)).First());
                            }
                            break;
                        case PhysicalObj.TypeIndexPosition:
                            var PositionsLeft = Fittings.SelectMany(ft => ft.Positions).Where(psn => psn.MidX < ((PositionObj)selectedObject0).MidX);
                            if (PositionsLeft.Count() > 0)
                            {
                                DeSelectAll();
                                SelectObject(PositionsLeft.OrderBy(psn => Math.Abs(psn.MidX - ((PositionObj)selectedObject0).MidX) + Math.Abs(psn.MidY - ((PositionObj)selectedObject0).MidY)).First());
                            }
                            break;
                        case 4:
                            var PosOfSalesLeft = PointsOfSale.Where(ps => ps.MidX < ((PointOfSaleObj)selectedObject0).MidX);
                            if (PosOfSalesLeft.Count() > 0)
                            {
                                DeSelectAll();
                                SelectObject(PosOfSalesLeft.OrderBy(ps => Math.Abs(ps.MidX - ((PointOfSaleObj)selectedObject0).MidX) + Math.Abs(ps.MidY - ((PointOfSaleObj)selectedObject0).MidY)).First());
                            }
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Sets the linear facings of the selected positions. A value of 0 is treated as 10.
        /// </summary>
        public void SetSlectedObjectsFacings(int numberOfFacings)
        {
            if (numberOfFacings == 0)
            {
                numberOfFacings = 10;
            }
            // The selection is copied before any change so that objects dropped from it while
            // facings change can be selected again afterwards.
            var selectedToKeep = SelectedObjects.ToList();
            // A single selected position is changed directly through SetFacings, without a
            // DoingObj.
            if(SelectedObjects.Count == 1 && SelectedObjects[0].typeIndex == PhysicalObj.TypeIndexPosition)
            {
                ((PositionObj)SelectedObjects[0]).SetFacings(numberOfFacings, true);
            }
            else if (SelectedObjects.Count > 1)
            {
                List<PositionObj> targetPositions = new List<PositionObj>();
                List<int> previousFacings = new List<int>();
                // With several objects selected, only positions whose facings differ from the
                // target are collected. previousFacings is filled in step, so index i holds the
                // old value of targetPositions[i].
                foreach (PhysicalObj po in SelectedObjects)
                {
                    if(po is PositionObj)
                    {
                        PositionObj targetPosition = po as PositionObj;
                        if (targetPosition.LinearFacings != numberOfFacings)
                        {
                            targetPositions.Add(targetPosition);
                            previousFacings.Add(targetPosition.LinearFacings);
                        }
                    }
                }
                if(targetPositions.Count > 0)
                {
                    // referenceObject3 records the current X of every position on each affected
                    // fitting whose Flow is "Manual". A fitting shared by several targets appears
                    // once per target.
                    DoingObj setLinearFacingsDO = new DoingObj(Doc) { doingAction = "Change Facings", referenceObject1 = previousFacings, referenceObject2 = numberOfFacings, referenceObject3 = targetPositions.Select(psn => psn.Fitting).Where(ft => ft.Flow == "Manual").SelectMany(ft => ft.Positions).Select( psn => new Tuple<PositionObj, long>(psn, psn.X)).ToList(), targetObject = targetPositions};
                    doc.AddAndDo(setLinearFacingsDO);
                }
            }
            // Reselects each kept object that is no longer in SelectedObjects, without clearing
            // the objects still selected.
            foreach(PhysicalObj physObj in selectedToKeep.Where(obj=> SelectedObjects.Contains(obj)==false))
            {
                SelectObject(physObj);
            }
        }
        /// <summary>
        /// Calls UpdateSelector on each drawing from NonNullDrawings() whose side is below zero.
        /// </summary>
        public void UpdateSelectors()
        {
            foreach (FrontOnDrawingObj drawingObj in NonNullDrawings().Where(fn => fn.side < 0))
            {
                drawingObj.UpdateSelector();
            }
        }
    }
}
