/*
 * Handles the planogram's 3D scene, its selection, bay reordering and cloning. ReDraw3D rebuilds
 * the 3D container from scratch in depth order, while AddOrdered3D moves or inserts given models
 * in place. BaySwap and the bay-left/right commands reorder Bays and shift the fittings and points
 * of sale inside each bay. The clone methods share one pattern: record every position's offset
 * from its fitting, insert and lay out the copy, restore those offsets, then ReSize. Most edits
 * record a DoingObj on the document's undo list; ChangePositionProductDoing and CloneBayDoing only
 * build one and leave that to their callers.
 */
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    public partial class PlanogramObj : INotifyPropertyChanged //An individual Store Category
    {
        public void ReDraw3D()
        {
            // Only 3D plans are rebuilt; bays with a positive Y are first pulled back to 0.
            if (Is3DPlan())
            {
                foreach (BayObj bay in Bays)
                {
                    if (bay.Y > 0)
                    {
                        bay.Y= 0;
                    }
                }
                List<PhysicalObj> physicalObjs = PlanogramPhysicalObjects();
                physicalObjs.ForEach(obj => obj.Initialise3DDrawings());
                // Models with a negative yIndex are left out of the rebuilt scene; DeSelectAll
                // removes those with yIndex -1.
                List<ThreeDModelObj> threeDModelObjs = physicalObjs.SelectMany(obj => obj.threeDModels).Where(mdl => mdl.yIndex >= 0).ToList();
                threeDModelObjs.ForEach(mdl => mdl.SetSortingZ());
                // Selectors are removed before the container is cleared and re-added for
                // SelectedObjects after the models, so they end up after every model in the
                // container.
                doc.App.Remove3DSelectors(this);
                doc.App.Main.ContainerUIElement3D_Planogram.Children.Clear();
                // OrderBy keeps the original order for models with equal sortingZ, so ties are
                // drawn in object order.
                foreach (ThreeDModelObj mdl in threeDModelObjs.OrderBy(mdl => mdl.sortingZ))
                {
                    doc.App.Main.ContainerUIElement3D_Planogram.Children.Add(mdl.ui3D);
                }
                foreach (PhysicalObj physical in SelectedObjects)
                {
                    doc.App.AddSelector3D(physical);
                }
            }
        }

        /// <summary>
        /// Moves the given models to the front of the 3D container in list order, inserting any
        /// that are absent and leaving other children after them.
        /// </summary>
        public void AddOrdered3D(List<ThreeDModelObj> threeDModels)
        {
            int n = 0;
            // Each existing child is paired with its container index, held in a one-element list
            // so the index can be changed later even though anonymous types are read-only.
            var mdlsIn3D = doc.App.Main.ContainerUIElement3D_Planogram.Children.OfType<UIElement3D>().Select(ui3d => new { ui3d, indx = new List<int> { n++ } }).ToList();
            n = 0;
            // GroupJoin matches each requested model to its existing entry by ui3D reference; x is
            // null when the model is not yet in the container.
            var mdlOrders = threeDModels.Select(td => new { mdl = td, indx = n++ }).ToList().GroupJoin(mdlsIn3D, no => no.mdl.ui3D, eo => eo.ui3d, (no, eo) => new { ui3d = no.mdl.ui3D, indx = no.indx, x = eo.FirstOrDefault() }).OrderBy(fn => fn.indx).ToList();
            // m counts the models inserted so far, so a snapshot index plus m gives an entry's
            // current index in the container.
            var m = 0;
            for (var i = 0; i < mdlOrders.Count; i++)
            {
                if (mdlOrders[i].x == null)
                {
                    doc.App.Main.ContainerUIElement3D_Planogram.Children.Insert(i, mdlOrders[i].ui3d);
                    m++;
                }
                else if (mdlOrders[i].x.indx[0] + m > i)
                {
                    doc.App.Main.ContainerUIElement3D_Planogram.Children.Remove(mdlOrders[i].ui3d);
                    doc.App.Main.ContainerUIElement3D_Planogram.Children.Insert(i, mdlOrders[i].ui3d);
                    // Entries between the target and the old index each shift right by one, so
                    // their stored indexes go up by one to match the container.
                    for (var j = i - m; j < mdlOrders[i].x.indx[0]; j++) { mdlsIn3D[j].indx[0] += 1; }
                    mdlsIn3D.Remove(mdlOrders[i].x);
                    mdlsIn3D.Insert(i - m, mdlOrders[i].x);
                }
            }
        }
        public void DeSelectAll()
        {
            // Walking from the end keeps the loop correct if DeSelectObject removes the entry from
            // SelectedObjects.
            for (int i = SelectedObjects.Count - 1; i >= 0; i--)
            {
                DeSelectObject(SelectedObjects[i], true);
            }
            SelectedObject.Clear();
            // Models with yIndex -1 are only removed when this planogram is the one shown in the
            // selected document.
            if (is3DInitialised && doc.SelectedPlanogram != null && doc.SelectedPlanogram == this && doc.App.SelectedDocument != null && doc.App.SelectedDocument == doc)
            {
                // ToList fixes the set before the loop, because removing a model from its owner's
                // threeDModels changes the lists SelectMany reads.
                foreach (ThreeDModelObj mdl in PlanogramPhysicalObjects().SelectMany(obj => obj.threeDModels).Where(m => m.yIndex == -1).ToList())
                {
                    if (doc.App.Main.ContainerUIElement3D_Planogram.Children.Contains(mdl.ui3D))
                    {
                        doc.App.Main.ContainerUIElement3D_Planogram.Children.Remove(mdl.ui3D);
                        mdl.objectOf.threeDModels.Remove(mdl);
                    }
                }
            }
        }
        /// <summary>
        /// Runs a named bay command; an unknown name does nothing, and BayClone needs the first
        /// selected object to be a bay.
        /// </summary>
        public void SelectedObjectCommand(string cmd)
        {
            switch (cmd)
            {
                case "BayClone":
                    if (SelectedObjects.Count > 0 && SelectedObjects[0].typeIndex == PhysicalObj.TypeIndexBay)
                    {
                        CloneBay((BayObj)SelectedObjects[0]);
                    }
                    break;
                case "BayDelete":
                    DeleteSelectedObject();
                    break;
                case "BayLeft":
                    SelectedBayLeft();
                    break;
                case "BayRight":
                    SelectedBayRight();
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Swaps the selected bay with the one before it; at index 0 there is nothing to swap, but
        /// the undo record is still added with indexes 0 and -1.
        /// </summary>
        public void SelectedBayLeft()
        {
            if (SelectedObject.Count > 0 && SelectedObject[0] is BayObj)
            {
                BayObj bay = (BayObj)SelectedObject[0];
                int n = Bays.IndexOf(bay);
                if (n > 0)
                {
                    BaySwap(Bays[n - 1], bay);
                }
                Doc.AddUndo(new DoingObj(Doc) { doingAction = "Bay Left", index1 = n, index2 = n - 1, targetObject = bay });
            }
        }
        /// <summary>
        /// Swaps the selected bay with the one after it; the undo record stores the old and new
        /// index.
        /// </summary>
        public void SelectedBayRight()
        {
            if (SelectedObject.Count > 0 && SelectedObject[0] is BayObj)
            {
                BayObj bay = (BayObj)SelectedObject[0];
                int n = Bays.IndexOf(bay);
                if (n >= 0 && n < Bays.Count - 1)
                {
                    BaySwap(bay, Bays[n + 1]);
                }
                Doc.AddUndo(new DoingObj(Doc) { doingAction = "Bay Right", index1 = n, index2 = n + 1, targetObject = bay });
            }
        }
        /// <summary>
        /// Swaps two bays in Bays and in X, moving with each bay the fittings and points of sale
        /// that lie wholly inside its X range.
        /// </summary>
        public void BaySwap(BayObj bay1, BayObj bay2)
        {
            int n1 = Bays.IndexOf(bay1);
            int n2 = Bays.IndexOf(bay2);
            // Contents and their X values are taken before any bay moves; anything overlapping a
            // bay edge is not moved.
            var fittings1 = Fittings.Where(fn => fn.X >= bay1.X && fn.X + fn.Width <= bay1.X + bay1.Width).Select(ft => new { ft, x = ft.X }).ToList();
            var fittings2 = Fittings.Where(fn => fn.X >= bay2.X && fn.X + fn.Width <= bay2.X + bay2.Width).Select(ft => new { ft, x = ft.X }).ToList();
            long xchange1 = bay1.X;
            long xchange2 = bay2.X;
            long xchg1, xchg2;
            var pOSs1 = PointsOfSale.Where(fn => fn.X >= bay1.X && fn.X + fn.Width <= bay1.X + bay1.Width).Select(ps => new { ps, x = ps.X }).ToList();
            var pOSs2 = PointsOfSale.Where(fn => fn.X >= bay2.X && fn.X + fn.Width <= bay2.X + bay2.Width).Select(ps => new { ps, x = ps.X }).ToList();
            // Example: Bays [A,B,C] swapping A (0) and C (2): removing both gives [B], inserting C
            // at 0 gives [C,B], inserting A at 2 gives [C,B,A].
            if (n2 > n1)
            {
                Bays.Remove(bay1);
                Bays.Remove(bay2);
                Bays.Insert(n1, bay2);
                Bays.Insert(n2, bay1);
                // The editting flag holds "MoveBay" while bay X values change and is cleared once
                // the contents are shifted.
                editting = "MoveBay";
                xchg2 = xchange1 - xchange2;
                bay2.X = xchange1;
                editting = "MoveBay";
                // The later bay's new X is the total width of the bays now before it. Example: A
                // (X 0, width 1000) and B (X 1000, width 1200) swapped; B goes to 0 with shift
                // -1000, A goes to 1200 with shift +1200.
                xchg1 = Enumerable.Range(0, n2).Sum(fn => Bays[fn].Width) - bay1.X;
                bay1.X += xchg1;
            }
            else
            {
                Bays.Remove(bay2);
                Bays.Remove(bay1);
                Bays.Insert(n2, bay1);
                Bays.Insert(n1, bay2);
                editting = "MoveBay";
                xchg1 = xchange2 - xchange1;
                bay1.X = xchange2;
                editting = "MoveBay";
                xchg2 = Enumerable.Range(0, n1).Sum(fn => Bays[fn].Width) - bay2.X;
                bay2.X += xchg2;
            }
            // Each captured item is set from its original X plus its bay's shift.
            foreach (var fn1 in fittings1) { fn1.ft.X = fn1.x + xchg1; }
            foreach (var fn2 in fittings2) { fn2.ft.X = fn2.x + xchg2; }
            foreach (var ps1 in pOSs1) { ps1.ps.X = ps1.x + xchg1; }
            foreach (var ps2 in pOSs2) { ps2.ps.X = ps2.x + xchg2; }
            editting = "";
            ReDraw();
        }
        /// <summary>
        /// Reports whether an object is still in the collections that hold it; a position must be
        /// in its fitting and that fitting in its planogram. The check uses the object's own
        /// planogram, not this one.
        /// </summary>
        public bool OnPlan(PhysicalObj obj)
        {
            switch (obj.typeIndex)
            {
                case PhysicalObj.TypeIndexBay:
                    return ((BayObj)obj).Planogram.Bays.Contains((BayObj)obj);
                case PhysicalObj.TypeIndexFitting:
                    return ((FittingObj)obj).Planogram.Fittings.Contains((FittingObj)obj);
                case PhysicalObj.TypeIndexPosition:
                    return ((PositionObj)obj).Fitting.Positions.Contains((PositionObj)obj) && ((PositionObj)obj).Fitting.Planogram.Fittings.Contains(((PositionObj)obj).Fitting);
                // Type 4 is handled as a point of sale here and in Clone.
                case 4:
                    return ((PointOfSaleObj)obj).Planogram.PointsOfSale.Contains((PointOfSaleObj)obj);
                default:
                    return false;
            }
        }
        /// <summary>
        /// Finds the object that owns a 3D element by reference, searching bays, fittings,
        /// positions and points of sale in that order; returns null when none matches.
        /// </summary>
        public PhysicalObj GetPhysicalObjFrom3DModel(ModelUIElement3D ui3D)
        {
            BayObj bayObj = Bays.FirstOrDefault(fn => fn.threeDModels.Any(f2 => f2.ui3D == ui3D));
            if (bayObj != null) { return bayObj; }
            FittingObj fittingObj = Fittings.FirstOrDefault(fn => fn.threeDModels.Any(f2 => f2.ui3D == ui3D));
            if (fittingObj != null) { return fittingObj; }
            PositionObj positionObj = Fittings.SelectMany(fn => fn.Positions).FirstOrDefault(fn => fn.threeDModels.Any(f2 => f2.ui3D == ui3D));
            if (positionObj != null) { return positionObj; }
            PointOfSaleObj pointOfSaleObj = PointsOfSale.FirstOrDefault(fn => fn.threeDModels.Any(f2 => f2.ui3D == ui3D));
            if (pointOfSaleObj != null) { return pointOfSaleObj; }
            return null;
        }
        /// <summary>
        /// Sends the object to the clone method for its type; other types are ignored.
        /// </summary>
        public void Clone(PhysicalObj obj)
        {
            switch (obj.typeIndex)
            {
                case PhysicalObj.TypeIndexBay:
                    CloneBay((BayObj)obj);
                    break;
                case PhysicalObj.TypeIndexFitting:
                    CloneFitting((FittingObj)obj);
                    break;
                case PhysicalObj.TypeIndexPosition:
                    ClonePosition((PositionObj)obj);
                    break;
                case 4:
                    ClonePointofSale((PointOfSaleObj)obj);
                    break;
                default:
                    return;
            }
        }
        /// <summary>
        /// Inserts a copy of the bay right after it, with copies of its enclosed fittings and their
        /// positions moved one bay width to the right.
        /// </summary>
        public void CloneBayFittingsAndPositions(BayObj bay)
        {
            // Offsets of existing positions from their fittings are taken before anything moves
            // and restored near the end. The cloned positions are not in this list.
            var positionsFittingDiffX = PositionsFittingDiffX();
            var newBay = bay.Clone();
            // Each clone is kept with its source fitting so the source's positions can be copied
            // onto it.
            var fittings = bay.EnclosedFittings().Select(fn => (fitting: fn, clone: fn.Clone())).ToList();
            newBay.X = bay.X + bay.Width;
            var n = Bays.IndexOf(bay) + 1;
            Bays.Insert(n, newBay);
            // Bays after the new one are reset from the end of the list towards it.
            for (int i = Bays.Count - 1; i > n; i--)
            {
                Bays[i].ResetX();
            }

            // The undo record is added before the cloned fittings join Fittings; it holds the new
            // bay, its index and the cloned fittings.
            var doing = new DoingObj(doc)
            {
                doingAction = "Clone Bay Fittings & Positions",
                targetObject = newBay,
                referenceObject1 = fittings.Select(fn => fn.clone).ToList(),
                index1 = n,
            };

            doc.AddUndo(doing);
            if (newBay.frontOnDrawings[1] != null) { newBay.frontOnDrawings[1].AddToPlanogram(); }
            if (newBay.frontOnDrawings[0] != null) { newBay.frontOnDrawings[0].AddToPlanogram(); }
            doc.App.AddExisting3D(newBay);

            var newPositions = new List<PositionObj>();
            // Each cloned fitting and position moves right by the source bay's width, matching the
            // new bay's X = bay.X + bay.Width.
            foreach (var (fitting, clone) in fittings)
            {
                Fittings.Add(clone);
                doc.App.AddExisting3D(clone);
                clone.X += bay.Width;
                foreach (PositionObj position in fitting.Positions)
                {
                    PositionObj ps = position.Clone();
                    ps.Fitting = clone;
                    clone.Positions.Add(ps);
                    ps.X += bay.Width;
                    // Each copied position is added to its product's Positions list as well as to
                    // its fitting.
                    ps.Product.Positions.Add(ps);
                    newPositions.Add(ps);
                }
            }
            foreach (PositionObj position in fittings.Select(tpl => tpl.clone).SelectMany(ft => ft.Positions))
            {
                position.UpdateDrawings();
            }
            if (this == doc.SelectedPlanogram && doc.App.SelectedDocument == doc)
            {
                DeSelectAll();
                SelectObject(newBay);
            }
            if (is3DInitialised)
            {
                newBay.UpdateFacePoints();
            }
            // Example: a position at X 2150 on a fitting at 2000 has offset 150; if the fitting
            // now sits at 3200, the position goes to 3350.
            RevertPositionsFittingDiffX(positionsFittingDiffX);
            // The cloned fittings are re-merchandised after offsets are restored, so their
            // positions are laid out again.
            doc.App.ReMerchandiseMany(fittings.Select(tpl => tpl.clone));
            // 3D models of the new positions are added only when this planogram is the one shown.
            if (is3DInitialised && doc.App.SelectedDocument == doc && doc.SelectedPlanogram == this)
            {
                foreach (PositionObj position in newPositions)
                {
                    foreach (ThreeDModelObj mdl in position.threeDModels)
                    {
                        doc.App.AddExisting3D(mdl.ui3D);
                    }
                }
            }
            ReSize();
        }
        /// <summary>
        /// Inserts a copy of the bay with empty copies of its enclosed fittings; positions are not
        /// copied.
        /// </summary>
        public void CloneBayAndFittings(BayObj bay)
        {
            var positionsFittingDiffX = PositionsFittingDiffX();
            var newBay = bay.Clone();
            var fittings = bay.EnclosedFittings().Select(fn => fn.Clone()).ToList();
            newBay.X = bay.X + bay.Width;
            var n = Bays.IndexOf(bay) + 1;
            Bays.Insert(n, newBay);
            for (int i = Bays.Count - 1; i > n; i--)
            {
                Bays[i].ResetX();
            }
            // Positions on fittings at or past the source bay's right edge move right one bay
            // width; RevertPositionsFittingDiffX then sets every position from its fitting's X
            // plus its saved offset.
            foreach (PositionObj position in Fittings.SelectMany(ft => ft.Positions))
            {
                if (position.Fitting.X >= bay.X2)
                {
                    position.X += bay.Width;
                }
            }
            var doing = new DoingObj(doc)
            {
                doingAction = "Clone Bay & Fittings",
                targetObject = newBay,
                referenceObject1 = fittings,
                index1 = n,
            };

            doc.AddUndo(doing);
            if (newBay.frontOnDrawings[1] != null) { newBay.frontOnDrawings[1].AddToPlanogram(); }
            if (newBay.frontOnDrawings[0] != null) { newBay.frontOnDrawings[0].AddToPlanogram(); }
            doc.App.AddExisting3D(newBay);

            foreach (var fitting in fittings)
            {
                Fittings.Add(fitting);
                doc.App.AddExisting3D(fitting);
                fitting.X += bay.Width;
            }
            if (this == doc.SelectedPlanogram && doc.App.SelectedDocument == doc)
            {
                DeSelectAll();
                SelectObject(newBay);
            }
            if (is3DInitialised)
            {
                newBay.UpdateFacePoints();
            }
            RevertPositionsFittingDiffX(positionsFittingDiffX);
            ReSize();
        }
        /// <summary>
        /// Pairs each position with its X minus its fitting's X; used to keep positions in place on
        /// their fittings across layout changes.
        /// </summary>
        public List<Tuple<PositionObj, long>> PositionsFittingDiffX()
        {
            return Fittings.SelectMany(ft => ft.Positions).Select(psn => new Tuple<PositionObj, long>(psn, psn.X - psn.Fitting.X)).ToList();
        }
        public void RevertPositionsFittingDiffX(List<Tuple<PositionObj, long>> positionsFittingDiffX)
        {
            // This needs the position's fitting to be set; it reads Fitting.X at restore time, so
            // any move of the fitting carries its positions.
            positionsFittingDiffX.ForEach(tpl => tpl.Item1.X = tpl.Item1.Fitting.X + tpl.Item2);
            if (is3DInitialised)
            {
                positionsFittingDiffX.ForEach(tpl => tpl.Item1.Update3DModelPositions());
            }
        }
        public void ChangePositionProduct(PositionObj position, ProductObj product)
        {
            doc.AddAndDo(ChangePositionProductDoing(position,product));
        }
        /// <summary>
        /// Builds, without applying, a compound change that deletes the position and adds a new one
        /// on the same fitting for the new product.
        /// </summary>
        public DoingObj ChangePositionProductDoing(PositionObj position, ProductObj product)
        {
            var newPosition = new PositionObj(position.Fitting, product);
            // The old merch style is kept only when the new product has dimensions for it;
            // otherwise the new position keeps the style the constructor gave it.
            switch (position.MerchStyle)
            {
                case "Unit":
                    if (product.HasUnitDimensions)
                    {
                        newPosition.MerchStyle = "Unit";
                    }
                    break;
                case "Tray":
                    if (product.HasTrayDimensions)
                    {
                        newPosition.MerchStyle = "Tray";
                    }
                    break;
                case "Case":
                    if (product.HasCaseDimensions)
                    {
                        newPosition.MerchStyle = "Case";
                    }
                    break;
                case "Other":
                    if (product.HasOtherDimensions)
                    {
                        newPosition.MerchStyle = "Other";
                    }
                    break;
            }
            // Linear facings and X carry over, while vertical and rear facings start again at 1.
            newPosition.LinearFacings = position.LinearFacings;
            newPosition.X = position.X;
            newPosition.VerticalFacings = 1;
            newPosition.RearFacings = 1;

            // The add record keeps the old position's index and the fitting's position details.
            var add = new DoingObj(doc)
            {
                doingAction = "Add Position",
                targetObject = newPosition,
                index1 = position.Fitting.Positions.IndexOf(position),
                positionsDetails = position.Fitting.PositionsDetails(),
            };

            // All positions share one fitting, so the saved X list holds every position on it when
            // its Flow is "Manual" and is empty otherwise.
            var delete = new DoingObj(doc)
            {
                doingAction = "Delete Position",
                targetObject = position,
                referenceObject1 = position.Fitting.Positions.Where(psn => psn.Fitting.Flow == "Manual").Select(psn => new Tuple<PositionObj, long>(psn, psn.X)).ToList(),
            };


            // The delete record is first reference and the add record second; applying the change
            // is left to the caller, as ChangePositionProduct does through AddAndDo.
            return new DoingObj(Doc)
            {
                doingAction = "Change Position Product",
                targetObject = this,
                referenceObject1 = delete,
                referenceObject2 = add,
            };
        }
        /// <summary>
        /// Applies a bay clone at once and returns its undo record without adding it; CloneBay adds
        /// it.
        /// </summary>
        public DoingObj CloneBayDoing(BayObj bay)
        {
            var positionsFittingDiffX = PositionsFittingDiffX();
            var newBay = bay.Clone();
            // Set_x is used here rather than the X setter.
            newBay.Set_x(bay.X + bay.Width);
            var n = Bays.IndexOf(bay) + 1;
            Bays.Insert(n, newBay);
            for (int i = Bays.Count - 1; i > n; i--)
            {
                Bays[i].ResetX();
            }
            foreach (PositionObj position in Fittings.SelectMany(ft => ft.Positions))
            {
                if (position.Fitting.X >= bay.X2)
                {
                    position.X += bay.Width;
                }
            }

            var doing = new DoingObj(doc);
            doing.doingAction = "Clone Bay";
            doing.targetObject = newBay;
            doing.index1 = n;
            
            // Front drawings join the planogram and have their X refreshed, index 1 before index
            // 0.
            if (newBay.frontOnDrawings[1] != null) { newBay.frontOnDrawings[1].AddToPlanogram(); newBay.frontOnDrawings[1].UpdateX(); }
            if (newBay.frontOnDrawings[0] != null) { newBay.frontOnDrawings[0].AddToPlanogram(); newBay.frontOnDrawings[0].UpdateX(); }
            doc.App.AddExisting3D(newBay);

            if (this == doc.SelectedPlanogram && doc.App.SelectedDocument == doc)
            {
                DeSelectAll();
                SelectObject(newBay);
            }
            // Unlike the other bay clones, face points are updated even when 3D is not
            // initialised.
            newBay.UpdateFacePoints();
            RevertPositionsFittingDiffX(positionsFittingDiffX);
            ReSize();
            return doing;
        }
        public void CloneBay(BayObj bay)
        {
            doc.AddUndo(CloneBayDoing(bay));
        }
        /// <summary>
        /// Places an empty copy of the fitting at the Y from NextY, which is read from the original
        /// before cloning.
        /// </summary>
        public void CloneFitting(FittingObj fitting)
        {
            var nextY = fitting.NextY();
            var newFitting = fitting.Clone();
            newFitting.Y = nextY;
            newFitting.AddDrawings();
            Fittings.Add(newFitting);
            doc.AddUndo(new DoingObj(doc)
            {
                doingAction = "Clone Fitting",
                targetObject = newFitting,
            });
            ReSize();
        }
        /// <summary>
        /// Like CloneFitting, but copies each position onto the new fitting and into its product's
        /// Positions list.
        /// </summary>
        public void CloneFittingAndPositions(FittingObj fitting)
        {
            var nextY = fitting.NextY();
            var newFitting = fitting.Clone();
            newFitting.Y = nextY;
            newFitting.AddDrawings();
            foreach (PositionObj position in fitting.Positions)
            {
                PositionObj ps = position.Clone();
                ps.Fitting = newFitting;
                newFitting.Positions.Add(ps);
                ps.Product.Positions.Add(ps);
            }
            Fittings.Add(newFitting);
            // Merchandise runs after the fitting joins Fittings, so the copied positions are laid
            // out on it.
            newFitting.Merchandise(true);
            doc.AddUndo(new DoingObj(doc)
            {
                doingAction = "Clone Fitting & Positions",
                targetObject = newFitting,
            });
            ReSize();
        }
    }
}
