/*
 * Applies and reverses document-level edits such as adding, cloning or cutting points of sale,
 * trimming product strings, changing IDs and text values, setting facings, scaling, movement
 * protocols, inventory settings, classifications and calculated measures. Each public method takes
 * asUndo and reads its inputs from the object's stored fields (targetObject,
 * referenceObject1/2/3/8, index1, index2, doingReference, positionsDetails). Several forward runs
 * record what undo needs, such as positionsDetails, old strings in referenceObject2, or snapshots
 * in referenceObject1/3/8, so their undo depends on a forward run having happened on the same
 * object first. The batch methods IDChanges, PositionsMinimumFacings and DocumentEdit run a stored
 * list of child DoingObj through DoingDo, and the last two reverse that list on undo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using SharpGLTF.Schema2;

namespace Spanner2
{
    public partial class DoingObj
    {
        /// <summary>
        /// Two independent inputs are handled in turn. referenceObject1 holds points of sale that
        /// are added on the forward run and removed on undo. referenceObject2 holds (point of sale,
        /// list index) pairs that are removed on the forward run and reinserted at their index on
        /// undo. If both are set, both blocks run, in that order.
        /// </summary>
        public void ClonePointsOfSale(bool asUndo)
        {
            if (referenceObject1 is List<PointOfSaleObj>)
            {
                List<PointOfSaleObj> pos = referenceObject1 as List<PointOfSaleObj>;
                if (asUndo)
                {
                    // Positions recorded on the first forward run are restored before the points
                    // of sale are removed, so the fittings they had pushed aside go back to where
                    // they were.
                    RevertPositionsDetails();
                }
                else
                {
                    // Only the first forward run takes the snapshot, so a redo after an undo keeps
                    // the original positions. The snapshot is the combined list returned by
                    // ReMerchandiseClashingFittings for each point, taken before the points are
                    // added back to their planograms.
                    if (positionsDetails == null)
                    {
                        positionsDetails = pos.SelectMany(ps => ps.Planogram.ReMerchandiseClashingFittings(ps)).ToList();
                    }
                }
                foreach (PointOfSaleObj pso in pos)
                {
                    // The 3D scene is only updated when this document is the app's selected
                    // document and the point's planogram is its selected planogram. The object
                    // casts force reference comparison.
                    bool addSupplementalRemove3D = (doc.App.SelectedDocument != null && (object)doc.App.SelectedDocument == (object)doc && (object)doc.App.SelectedDocument.SelectedPlanogram == (object)pso.Planogram);
                    if (asUndo)
                    {
                        // Undo does not re-merchandise after removal, because
                        // RevertPositionsDetails has already put the positions back.
                        pso.Planogram.PointsOfSale.Remove(pso);

                        foreach (FrontOnDrawingObj drg in pso.NonNullDrawings)
                        {
                            drg.RemoveFromPlanogram();
                        }
                        if (addSupplementalRemove3D)
                        {
                            doc.App.Remove3D(pso);
                        }
                    }
                    else
                    {
                        pso.Planogram.PointsOfSale.Add(pso);

                        foreach (FrontOnDrawingObj drg in pso.NonNullDrawings)
                        {
                            drg.AddToPlanogram();
                        }

                        if (addSupplementalRemove3D)
                        {
                            doc.App.AddExisting3D(pso);
                        }
                        // After the point is added and drawn, the fittings it now overlaps are
                        // re-merchandised around it.
                        pso.Planogram.ReMerchandiseClashingFittings(pso);
                    }
                }
            }
            if (referenceObject2 is List<Tuple<PointOfSaleObj, int>>)
            {
                List<Tuple<PointOfSaleObj, int>> pos = referenceObject2 as List<Tuple<PointOfSaleObj, int>>;
                // Reinsertion in list order at the stored indices rebuilds the original order when
                // entries run in ascending index. For example, [A,B,C,D] with B(1) and D(3)
                // removed leaves [A,C]; inserting B at 1 gives [A,B,C], then D at 3 gives
                // [A,B,C,D].
                foreach (Tuple<PointOfSaleObj, int> ps in pos)
                {
                    if (asUndo)
                    {
                        ps.Item1.Planogram.PointsOfSale.Insert(ps.Item2, ps.Item1);
                        ps.Item1.AddDrawings();
                    }
                    else
                    {
                        ps.Item1.Planogram.PointsOfSale.Remove(ps.Item1);
                        ps.Item1.RemoveDrawings();
                    }
                }
            }
        }

        /// <summary>
        /// referenceObject1 selects the target: either a string property of ProductObj or an index
        /// into the classification columns. doingReference chooses the operation, and index1/index2
        /// are its lengths or 1-based start. The forward run records (product, old string) only for
        /// products whose value changed, stored in referenceObject2, and undo writes exactly those
        /// back.
        /// </summary>
        public void PortionProductStrings(bool asUndo)
        {
            // for each product, takes part of the classification at the index
            // or part of the value of the string property

            // get index
            int indexProduct = -1;
            PropertyInfo prp = null;
            // Any other kind of reference, or an index outside ClassificationHeadings, makes both
            // directions do nothing.
            if (referenceObject1 is PropertyInfo || (referenceObject1 is int && (int)referenceObject1 >= 0 && (int)referenceObject1 < doc.ClassificationHeadings.Count))
            {
                if (referenceObject1 is PropertyInfo)
                {
                    prp = (PropertyInfo)referenceObject1;
                }
                else
                {
                    indexProduct = (int)referenceObject1;
                }

                if (asUndo)
                {
                    // String reference is a list of tuples of products and previous string that should be in the classification (or its property)
                    List<Tuple<ProductObj, string>> prs = referenceObject2 as List<Tuple<ProductObj, string>>;
                    // If no forward run has stored the list, undo has nothing to restore.
                    if (prs != null)
                    {
                        foreach (Tuple<ProductObj, string> pr in prs)
                        {
                            if (prp == null)
                            {
                                pr.Item1.Classifications[indexProduct] = pr.Item2;
                            }
                            else
                            {
                                prp.SetValue(pr.Item1, pr.Item2);
                            }
                        }
                    }
                }
                else
                {
                    // make replacements
                    // remember which were changed
                    List<Tuple<ProductObj, string>> prs = new List<Tuple<ProductObj, string>>();
                    foreach (ProductObj pr in doc.Products)
                    {
                        // An exception while reading or writing one product skips that product.
                        // Because it is then not recorded, undo leaves it alone.
                        try
                        {
                            string prString = null;
                            if (prp == null)
                            {
                                prString = pr.Classifications[indexProduct];
                            }
                            else
                            {
                                object body = prp.GetValue(pr);
                                // A property value that is not a string leaves prString null, so
                                // the product is skipped.
                                if (body is string)
                                {
                                    prString = (string)body;
                                }
                            }
                            if (prString != null)
                            {
                                // newString starts empty, so a Mid whose start is out of range or
                                // whose length is negative turns the value into an empty string.
                                string newString = string.Empty;
                                switch (doingReference)
                                {
                                    // "Left", "Right", "Mid" and "Trim"
                                    case "Left":
                                        // Left keeps the first index1 characters, capped at the
                                        // length. For example, "ABCDE" with 3 gives "ABC", and
                                        // with 10 gives "ABCDE".
                                        newString = prString.Substring(0, Math.Min(prString.Length, index1));

                                        break;
                                    case "Right":
                                        // Right keeps the last index1 characters. For example,
                                        // "ABCDE" with 2 starts at 3 and gives "DE"; 5 or more
                                        // returns the whole string.
                                        if (index1 < prString.Length)
                                        {
                                            newString = prString.Substring(prString.Length - index1, index1);
                                        }
                                        else
                                        {
                                            newString = prString;
                                        }
                                        break;
                                    case "Mid":
                                        // Mid takes a 1-based start (index1) and a length
                                        // (index2). On "ABCDE", start 2 and length 3 give
                                        // Substring(1,3) = "BCD". Start 4 and length 5 overrun,
                                        // since 9 > 5, so Substring(3) = "DE" is taken to the end.
                                        if (index1 <= prString.Length && index1 > 0)
                                        {
                                            if ((index1 + index2 > prString.Length))
                                            {
                                                newString = prString.Substring(index1 - 1);
                                            }
                                            else if (index2 >= 0)
                                            {
                                                newString = prString.Substring(index1 - 1, index2);
                                            }
                                        }
                                        break;
                                    case "Trim":
                                        newString = prString.Trim();
                                        break;
                                }
                                // Only changed values are written and recorded. A product whose
                                // value is already trimmed or short enough is never part of the
                                // undo list.
                                if (prString != newString)
                                {
                                    if (prp == null)
                                    {
                                        pr.Classifications[indexProduct] = newString;
                                    }
                                    else
                                    {
                                        prp.SetValue(pr, newString);
                                    }
                                    prs.Add(new Tuple<ProductObj, string>(pr, prString));
                                }
                            }
                        }
                        catch { }
                    }
                    // save to enable undo
                    referenceObject2 = prs;
                }
            }
        }

        /// <summary>
        /// The child ID changes run in the same list order in both directions, unlike DocumentEdit
        /// and PositionsMinimumFacings, which reverse the list for undo.
        /// </summary>
        public void IDChanges(bool asUndo)
        {
            List<DoingObj> search = referenceObject1 as List<DoingObj>;
            if (search != null)
            {
                search.ForEach(d => d.DoingDo(asUndo));
            }
        }

        /// <summary>
        /// targetObject must be a product, and both the old and new IDs must be strings; otherwise
        /// neither direction changes anything.
        /// </summary>
        public void IDChange(bool asUndo)
        {
            ProductObj target = targetObject as ProductObj;
            if (target != null)
            {
                string oldid = referenceObject1 as string;
                if (oldid != null)
                {
                    string newid = referenceObject2 as string;
                    if (newid != null)
                    {
                        target.ID = asUndo ? oldid : newid;
                    }
                }
            }
        }

        public void CutPointsOfSale(bool asUndo)
        {
            // this one needs to be a bit different
            // a) the original positions, number of faces etc need reinstating first
            // b) the first position of all removed points of sales needs to be recosted and the recosted position remerchandised to fit in with the other positions
            // standard remerchandising isn't right because it will start with the original placed positions and try to cram in as many points of sale as can fit, putting other fittings
            // to the right, leaving a big gap where the just-deleted points of sale were
            if (targetObject is List<Tuple<PointOfSaleObj, int>>)
            {
                // put back original facings etc first so points of sale go back to their starting positions unless the user has changed them
                if (asUndo)
                {
                    RevertPositionsDetails();
                }

                // Each pair is a removed point of sale and its index in the planogram's
                // PointsOfSale list.
                List<Tuple<PointOfSaleObj, int>> points = targetObject as List<Tuple<PointOfSaleObj, int>>;

                List<Tuple<PositionObj, List<Tuple<PropertyInfo, object>>>> moveBack = new List<Tuple<PositionObj, List<Tuple<PropertyInfo, object>>>>();

                foreach (Tuple<PointOfSaleObj, int> pos in points)
                {
                    if (asUndo)
                    {
                        // Reinsertion at the stored indices relies on the same ascending order as
                        // in ClonePointsOfSale to rebuild the original list.
                        pos.Item1.Planogram.PointsOfSale.Insert(pos.Item2, pos.Item1);
                        pos.Item1.AddDrawings();
                    }
                    else
                    {
                        pos.Item1.Planogram.PointsOfSale.Remove(pos.Item1);
                        pos.Item1.RemoveDrawings();
                    }
                    // Clashing fittings are re-merchandised after every insert or removal, in both
                    // directions. Their returned details are kept only on the first forward run
                    // and discarded otherwise.
                    List<Tuple<PositionObj, List<Tuple<PropertyInfo, object>>>> details = pos.Item1.Planogram.ReMerchandiseClashingFittings(pos.Item1);
                    if (!asUndo && positionsDetails == null)
                    {
                        moveBack.AddRange(details);
                    }
                }

                // Saving only when positionsDetails is still null means a redo cannot overwrite
                // the snapshot taken before the first cut.
                if (!asUndo && positionsDetails == null)
                {
                    positionsDetails = moveBack;
                }
            }
        }

        /// <summary>
        /// targetObject is the planogram and referenceObject1 the list of per-position facing
        /// changes. The children skip their own redraw when they detect this method on the call
        /// stack, so the planogram is redrawn once here, after all of them have run.
        /// </summary>
        public void PositionsMinimumFacings(bool asUndo)
        {
            List<DoingObj> dos = referenceObject1 as List<DoingObj>;
            if (dos != null)
            {
                PlanogramObj plano = targetObject as PlanogramObj;
                if (plano != null)
                {
                    if (asUndo)
                    {
                        // undo each one in reverse order
                        List<DoingObj> undoDos = dos.ToList();
                        // The list is copied before Reverse so the stored order stays intact for
                        // the next redo.
                        undoDos.Reverse();
                        undoDos.ForEach(dng => dng.DoingDo(true));
                    }
                    else
                    {
                        dos.ForEach(dng => dng.DoingDo(false));
                    }
                    plano.ReDraw();
                }
            }
        }

        /// <summary>
        /// targetObject pairs each product with its previous value. The forward run writes the
        /// single string in doingReference to every listed product, while undo writes back each
        /// product's own stored string. index1 &gt; -1 selects a classification column; otherwise
        /// referenceObject1 must be a property, and if neither applies nothing happens.
        /// </summary>
        public void SetTextValues(bool asUndo)
        {
            List<(ProductObj, string)> prsts = targetObject as List<(ProductObj, string)>;
            if (prsts != null)
            {
                if (asUndo)
                {
                    if (index1 > -1)
                    {
                        // setting value of nominated classification heading by index
                        prsts.ForEach(vt => vt.Item1.Classifications[index1] = vt.Item2);
                    }
                    else if (referenceObject1 is PropertyInfo prp)
                    {
                        prsts.ForEach(vt => prp.SetValue(vt.Item1, vt.Item2));
                    }
                }
                else
                {
                    if (index1 > -1)
                    {
                        prsts.ForEach(vt => vt.Item1.Classifications[index1] = doingReference);
                    }
                    else if (referenceObject1 is PropertyInfo prp)
                    {
                        prsts.ForEach(vt => prp.SetValue(vt.Item1, doingReference));
                    }
                }
            }
        }

        /// <summary>
        /// index1 holds the facings to return to on undo and index2 the facings to set on the
        /// forward run. The fitting's positions are snapshotted only on the first forward run.
        /// </summary>
        public void PositionMinimumFacings(bool asUndo)
        {
            PositionObj pos = targetObject as PositionObj;
            if (pos != null)
            {
                // variables used depend on whether doing (forward) or undoing
                // doing forward: carries out the task forward and saves 'positionsDetails' in case the task is undone
                // undoing: a) doesn't calculate positions.linearfacings because it returns to a stored value (index1)
                //          b) retrieves positionsDetails from an earlier save when doing forward
                if (asUndo)
                {
                    // The fitting's positions are restored first, and only then is the facing
                    // count set back, so the restored layout is the one the old facing count
                    // belongs to.
                    RevertPositionsDetails();
                    pos.LinearFacings = index1;
                }
                else
                {
                    if (positionsDetails == null)
                    {
                        positionsDetails = pos.Fitting.PositionsDetails();
                    }
                    pos.LinearFacings = index2;
                }
                // done this way to avoid endless looping calls during undo operations
                if (!(new StackTrace()).GetFrames().Any(frm => frm.GetMethod().Name == "PositionsMinimumFacings"))
                {
                    pos.Planogram.ReDraw();
                }
            }
        }

        /// <summary>
        /// Every writable Int64 property of fittings, positions, bays, points of sale and products,
        /// apart from the exclusions, is multiplied by the ratio in referenceObject1, and undo uses
        /// its reciprocal. For example, a ratio of 2.5 turns 400 into 1000, and undo multiplies by
        /// 0.4 to get 400. Convert.ToInt64 rounds half to even, so with a ratio of 0.5 a value of 3
        /// becomes 2, and undoing with 2 gives 4.
        /// </summary>
        public void ScaleDocument(bool asUndo)
        {
            if (referenceObject1 is double)
            {
                double ratio = (double)referenceObject1;
                if (asUndo)
                {
                    ratio = 1 / ratio;
                }
                // exclude any fields that are updated because of calculations elsewhere e.g. TopOfFitting or when drawings are created from bareminimum data
                List<string> bayExclude = new List<string> { "X", "BorderThickness" };
                List<string> fittingExclude = new List<string> { "TopOfFitting", "BorderThickness" };
                List<string> posExclude = new List<string> { "BorderThickness" };
                List<string> psnExclude = new List<string> { "BorderThickness" };
                List<string> prodExclude = new List<string> { "BorderThickness" };
                // Properties are matched by the full type name System.Int64 and by having a
                // setter, so int, double and read-only properties are never scaled.
                List<PropertyInfo> bayProperties = typeof(BayObj).GetProperties().OfType<PropertyInfo>().Where(p => p.PropertyType.FullName == "System.Int64" && p.SetMethod != null && !bayExclude.Contains(p.Name)).ToList();
                List<PropertyInfo> fittingProperties = typeof(FittingObj).GetProperties().OfType<PropertyInfo>().Where(p => p.PropertyType.FullName == "System.Int64" && p.SetMethod != null && !fittingExclude.Contains(p.Name)).ToList();
                List<PropertyInfo> posProperties = typeof(PointOfSaleObj).GetProperties().OfType<PropertyInfo>().Where(p => p.PropertyType.FullName == "System.Int64" && p.SetMethod != null && !posExclude.Contains(p.Name)).ToList();
                List<PropertyInfo> psnProperties = typeof(PositionObj).GetProperties().OfType<PropertyInfo>().Where(p => p.PropertyType.FullName == "System.Int64" && p.SetMethod != null && !psnExclude.Contains(p.Name)).ToList();
                List<PropertyInfo> prodProperties = typeof(ProductObj).GetProperties().OfType<PropertyInfo>().Where(p => p.PropertyType.FullName == "System.Int64" && p.SetMethod != null && !prodExclude.Contains(p.Name)).ToList();

                List<PositionObj> psns = new List<PositionObj>();

                // suppress is raised while the raw values change. Positions are collected in psns
                // so their drawings, faces and 3D models can be refreshed once suppress is
                // lowered.
                doc.App.suppress = true;

                // maxValue is twice the planogram physical object count plus the product count.
                // runningTotal is compared against it for the progress fraction.
                double maxValue = 2 * doc.Planograms.SelectMany(pln => pln.PlanogramPhysicalObjects()).Count() + doc.Products.Count();
                int runningTotal = 0;

                foreach (PlanogramObj pln in doc.Planograms)
                {
                    foreach (FittingObj fit in pln.Fittings)
                    {
                        foreach (PropertyInfo prp in fittingProperties)
                        {
                            object val = prp.GetValue(fit);
                            if (val is Int64)
                            {
                                long lngval = (long)val;
                                // Zero values are skipped, because scaling zero gives zero anyway.
                                if (lngval != 0)
                                {
                                    prp.SetValue(fit, Convert.ToInt64(lngval * ratio));
                                }
                            }
                        }

                        // Drawing sizes and positions are refreshed from the fitting's newly
                        // scaled values before its positions are scaled.
                        foreach (FrontOnDrawingObj fod in fit.NonNullDrawings)
                        {
                            fod.UpdateHeightWidthXY();
                        }

                        foreach (PositionObj psn in fit.Positions)
                        {
                            foreach (PropertyInfo prp in psnProperties)
                            {
                                object val = prp.GetValue(psn);
                                if (val is Int64)
                                {
                                    long lngval = (long)val;
                                    if (lngval != 0)
                                    {
                                        prp.SetValue(psn, Convert.ToInt64(lngval * ratio));
                                    }
                                }
                            }
                            psns.Add(psn);
                            runningTotal++;
                            // The progress bar is updated every tenth position.
                            if (runningTotal % 10 == 0)
                            {
                                doc.App.Main.UpdateProgressBar((double)runningTotal / maxValue);
                            }
                        }

                        fit.UpdateFaceBrushes();
                        fit.UpdateFacePoints();
                        // Objects add 2 to the total, so an exact multiple of 10 can be stepped
                        // over. The test % 10 < 2 still catches the crossing: for example, 9
                        // becomes 11, and 11 % 10 = 1 updates the bar.
                        runningTotal += 2;
                        if (runningTotal % 10 < 2)
                        {
                            doc.App.Main.UpdateProgressBar((double)runningTotal / maxValue);
                        }
                    }

                    // Bays are scaled and redrawn in the same way as fittings, with X also
                    // excluded.
                    foreach (BayObj bay in pln.Bays)
                    {
                        foreach (PropertyInfo prp in bayProperties)
                        {
                            object val = prp.GetValue(bay);
                            if (val is Int64)
                            {
                                long lngval = (long)val;
                                if (lngval != 0)
                                {
                                    prp.SetValue(bay, Convert.ToInt64(lngval * ratio));
                                }
                            }
                        }

                        foreach (FrontOnDrawingObj fod in bay.NonNullDrawings)
                        {
                            fod.UpdateHeightWidthXY();
                        }

                        bay.UpdateFaceBrushes();
                        bay.UpdateFacePoints();
                        runningTotal += 2;
                        if (runningTotal % 10 < 2)
                        {
                            doc.App.Main.UpdateProgressBar((double)runningTotal / maxValue);
                        }
                    }
                    // Points of sale are scaled and redrawn the same way; only BorderThickness is
                    // excluded.
                    foreach (PointOfSaleObj pso in pln.PointsOfSale)
                    {
                        foreach (PropertyInfo prp in posProperties)
                        {
                            object val = prp.GetValue(pso);
                            if (val is Int64)
                            {
                                long lngval = (long)val;
                                if (lngval != 0)
                                {
                                    prp.SetValue(pso, Convert.ToInt64(lngval * ratio));
                                }
                            }
                        }

                        foreach (FrontOnDrawingObj fod in pso.NonNullDrawings)
                        {
                            fod.UpdateHeightWidthXY();
                        }

                        pso.UpdateFaceBrushes();
                        pso.UpdateFacePoints();
                        runningTotal += 2;
                        if (runningTotal % 10 < 2)
                        {
                            doc.App.Main.UpdateProgressBar((double)runningTotal / maxValue);
                        }
                    }
                }
                foreach (ProductObj prod in doc.Products)
                {
                    foreach (PropertyInfo prp in prodProperties)
                    {
                        object val = prp.GetValue(prod);
                        if (val is Int64)
                        {
                            long lngval = (long)val;
                            if (lngval != 0)
                            {
                                prp.SetValue(prod, Convert.ToInt64(lngval * ratio));
                            }
                        }
                    }
                    runningTotal += 2;
                    // Products also add 2 each but test against 20, so the bar moves about every
                    // tenth product.
                    if (runningTotal % 20 < 2)
                    {
                        doc.App.Main.UpdateProgressBar((double)runningTotal / maxValue);
                    }
                }

                doc.App.suppress = false;
                // needs to happen after suppression is lifted, otherwise the
                // drawings, faces (drawn and 3D) and 3D model positions don't change
                foreach (PositionObj psn in psns)
                {
                    foreach (FrontOnDrawingObj fod in psn.NonNullDrawings)
                    {
                        fod.UpdateHeightWidthXY();
                    }
                    psn.UpdateFaceBrushes();
                    psn.UpdateFacePoints();
                    psn.Update3DModelPositions();
                    runningTotal++;
                    if (runningTotal % 10 == 0)
                    {
                        doc.App.Main.UpdateProgressBar((double)runningTotal / maxValue);
                    }
                }
                // need to recalculate lengths
                foreach (PlanogramObj pln in doc.Planograms)
                {
                    // Each planogram's size is recalculated from the scaled objects before it is
                    // redrawn.
                    pln.ReSize();
                    pln.ReDraw();
                }
                // The progress bar is reset to empty once scaling is finished.
                doc.App.Main.ProgressBar_Main.Value = 0;
            }
        }

        /// <summary>
        /// referenceObject1 holds movements as (measure code, lead-in effect, lead-in value,
        /// lead-in unit). A code with no matching measure is skipped on the forward run, and undo
        /// then finds no entry for it to remove.
        /// </summary>
        public void AddMovementProtocol(bool asUndo)
        {
            List<Tuple<string, string, int, string>> movements = referenceObject1 as List<Tuple<string, string, int, string>>;
            if (movements != null)
            {
                if (asUndo)
                {
                    // looks for movements with the measure code, lead-in effect, lead-in value and lead-in unit - and removes the first one found
                    foreach (Tuple<string, string, int, string> removeMovement in movements)
                    {
                        // Only the first match is removed per stored entry. If the same movement
                        // exists twice and was added once, one copy remains after undo.
                        Tuple<MeasureObj, string, int, string> matchMovement = doc.movementProtocol.FirstOrDefault(mv => mv.Item1.Code == removeMovement.Item1 && mv.Item2 == removeMovement.Item2 && mv.Item3 == removeMovement.Item3 && mv.Item4 == removeMovement.Item4);
                        if (matchMovement != null)
                        {
                            doc.movementProtocol.Remove(matchMovement);
                        }
                    }
                }
                else
                {
                    // looks up the measure by code and adds the movement with its lead-in effect, lead-in value and lead-in unit
                    foreach (Tuple<string, string, int, string> addMovement in movements)
                    {
                        MeasureObj addMeasure = doc.Measures.FirstOrDefault(msr => msr.Code == addMovement.Item1);
                        if (addMeasure != null)
                        {
                            doc.movementProtocol.Add(new Tuple<MeasureObj, string, int, string>(addMeasure, addMovement.Item2, addMovement.Item3, addMovement.Item4));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// referenceObject1 holds the old protocol and referenceObject2 the new one, both as code
        /// tuples. The whole protocol is replaced by whichever applies. Entries whose code has no
        /// measure are dropped, so they are missing after either direction.
        /// </summary>
        public void EditMovementProtocol(bool asUndo)
        {
            if (referenceObject1 is List<Tuple<string, string, int, string>> && referenceObject2 is List<Tuple<string, string, int, string>>)
            {
                List<Tuple<string, string, int, string>> movements = referenceObject1 as List<Tuple<string, string, int, string>>;
                List<Tuple<string, string, int, string>> movementsV2 = referenceObject2 as List<Tuple<string, string, int, string>>;
                List<Tuple<string, string, int, string>> applyMovements = asUndo ? movements : movementsV2;

                // cycle through old ones in undo and new ones in redo

                List<Tuple<MeasureObj, string, int, string>> replacements = new List<Tuple<MeasureObj, string, int, string>>();
                foreach (Tuple<string, string, int, string> part in applyMovements)
                {
                    MeasureObj addMeasure = doc.Measures.FirstOrDefault(msr => msr.Code == part.Item1);
                    if (addMeasure != null)
                    {
                        replacements.Add(new Tuple<MeasureObj, string, int, string>(addMeasure, part.Item2, part.Item3, part.Item4));
                    }
                }
                // remove all existing measures and replace them with these ones
                doc.movementProtocol.Clear();
                doc.movementProtocol.AddRange(replacements);
            }
        }

        public void EditDocumentCaseRule(bool asUndo)
        {
            // referenceObject1 (old value) and referenceObject2 (new value) must hold boxed
            // doubles for these casts.
            doc.CaseRule = asUndo ? (double)referenceObject1 : (double)referenceObject2;
            // we need to use a selected position if we have one, because unless we do there will be no recalc done.
            if (doc.SelectedPlanogram != null && doc.SelectedPlanogram.SelectedObject.Count > 0)
            {
                // Only the first selected object is used. If it is not a position, no
                // recalculation is triggered.
                PositionObj firstPosition = doc.SelectedPlanogram.SelectedObject[0] as PositionObj;
                if (firstPosition != null)
                {
                    firstPosition.InventoryModelPropertyChanged();
                }
            }
        }

        public void EditDocumentMinimumDays(bool asUndo)
        {
            // This follows the same pattern as EditDocumentCaseRule: old and new boxed doubles,
            // and a recalculation through the first selected position.
            doc.MinimumDaysCover = asUndo ? (double)referenceObject1 : (double)referenceObject2;
            // we need to use a selected position if we have one, because unless we do there will be no recalc done.
            if (doc.SelectedPlanogram != null && doc.SelectedPlanogram.SelectedObject.Count > 0)
            {
                PositionObj firstPosition = doc.SelectedPlanogram.SelectedObject[0] as PositionObj;
                if (firstPosition != null)
                {
                    firstPosition.InventoryModelPropertyChanged();
                }
            }
        }

        public void EditDocumentDesiredDays(bool asUndo)
        {
            // This also follows the EditDocumentCaseRule pattern, here for DesiredDaysCover.
            doc.DesiredDaysCover = asUndo ? (double)referenceObject1 : (double)referenceObject2;
            // we need to use a selected position if we have one, because unless we do there will be no recalc done.
            if (doc.SelectedPlanogram != null && doc.SelectedPlanogram.SelectedObject.Count > 0)
            {
                PositionObj firstPosition = doc.SelectedPlanogram.SelectedObject[0] as PositionObj;
                if (firstPosition != null)
                {
                    firstPosition.InventoryModelPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Child edits run in stored order forward and in reverse order on undo, so an edit that
        /// depends on an earlier one is undone before it.
        /// </summary>
        public void DocumentEdit(bool asUndo)
        {
            if (referenceObject1 is List<DoingObj>)
            {
                List<DoingObj> actions = (List<DoingObj>)referenceObject1;
                if (asUndo)
                {
                    // do each one in reverse order
                    List<DoingObj> undoActions = actions.ToList();
                    undoActions.Reverse();
                    undoActions.ForEach(dng => dng.DoingDo(true));
                }
                else
                {
                    actions.ForEach(dng => dng.DoingDo(false));
                }
            }
        }

        /// <summary>
        /// On the forward run, referenceObject2 holds the new settings strings. The current full
        /// set is snapshotted into referenceObject1, the products' values for the changed headings
        /// into referenceObject3, and then the new set is applied. Undo reapplies the old set first
        /// and then writes the saved values over anything it recalculated.
        /// </summary>
        public void EditCalculatedClassifications(bool asUndo)
        {
            if (asUndo)
            {
                // list of calculated classification strings (if any)
                List<string> prev = referenceObject1 as List<string>;
                if (prev is List<string>)
                {
                    // set the calculated classifications in the document to the version that existed previously
                    doc.SetCalculatedClassifications(prev);
                }

                // reference object 3 holds the product values of the changed headings from before the change
                // (used because the newly set calculations will have overwritten them)
                // the restore of previous values is performed here
                List<(string, List<Tuple<ProductObj, string>>)> set = referenceObject3 as List<(string, List<Tuple<ProductObj, string>>)>;
                if (set != null)
                {
                    foreach ((string nameHeading, List<Tuple<ProductObj, string>> pairs) in set)
                    {
                        // A heading no longer in the document is skipped, as is a product with too
                        // few classifications to reach its column.
                        int column = doc.ClassificationHeadings.IndexOf(nameHeading);
                        if (column >= 0)
                        {
                            foreach ((ProductObj pr, string val) in pairs)
                            {
                                // Only values that differ are written back.
                                if (column < pr.Classifications.Count && pr.Classifications[column] != val)
                                {
                                    pr.Classifications[column] = val;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                List<string> changed = referenceObject2 as List<string>;
                if (changed is List<string>)
                {
                    // store full set of calculated classifications
                    referenceObject1 = doc.CalculatedClassificationStrings();

                    // store product values, but only for headings of those in 'changed'
                    List<(string namePre, List<Tuple<ProductObj, string>> prs)> storedClassifications = new List<(string, List<Tuple<ProductObj, string>>)>();
                    // Heading names are parsed from the settings strings. Strings that do not
                    // parse to a name, and repeated names, are skipped, so each heading is saved
                    // once.
                    foreach (string nameHeading in changed
                        .Select(s => CalculatedClassification.FromSettingsString(s)?.Name)
                        .Where(s => s != null)
                        .Distinct())
                    {
                        int column = doc.ClassificationHeadings.IndexOf(nameHeading);
                        if (column >= 0)
                        {
                            // Products whose classifications list is too short for the column are
                            // left out of the snapshot, so undo does not touch them.
                            storedClassifications.Add((nameHeading, doc.Products
                                .Where(pr => column < pr.Classifications.Count)
                                .Select(pr => new Tuple<ProductObj, string>(pr, pr.Classifications[column]))
                                .ToList()));
                        }
                    }
                    referenceObject3 = storedClassifications;
                    doc.SetCalculatedClassifications(changed);
                }
            }
        }

        /// <summary>
        /// Reversible doing for a switch of the calculated classifications.
        /// Doing forward snapshots the current CC strings into referenceObject8 and applies the list made by 'change'.
        /// On undo restores referenceObject8's snapshot.
        /// </summary>
        private void CalculatedClassificationsFollow(bool asUndo,
            System.Func<List<string>, List<string>> change)
        {
            if (asUndo)
            {
                List<string> prev = referenceObject8 as List<string>;
                if (prev != null)
                {
                    doc.SetCalculatedClassifications(prev);
                }
                return;
            }

            List<string> current = doc.CalculatedClassificationStrings();
            referenceObject8 = null;    // clear, so repeated doing forward calls do not attempt to restore history each time
            if (current.Count == 0)
            {
                // nothing to change: no snapshot
                return;
            }
            List<string> newList = change(current);
            // SequenceEqual compares element by element in order, so a change that only reorders
            // the strings still counts as a change and is snapshotted.
            if (newList.SequenceEqual(current))
            {
                // no actual change: no snapshot
                return;
            }

            referenceObject8 = current;
            doc.SetCalculatedClassifications(newList);
        }

        /// <summary>
        /// referenceObject1 holds the old measure settings strings and referenceObject2 the new
        /// ones. Each run rebuilds fresh CalculatedMeasureObj instances from the strings, so no
        /// measure object survives between undo and redo.
        /// </summary>
        public void EditCalculatedMeasures(bool asUndo)
        {
            // replace the calculated measures with the stored version
            List<CalculatedMeasureObj> measures = (asUndo ? (List<string>)referenceObject1 : (List<string>)referenceObject2)
                .Select(ss => new CalculatedMeasureObj(ss) { Doc = doc }).ToList();
            doc.CalculatedMeasures.Clear();
            measures.ForEach(cm => doc.CalculatedMeasures.Add(cm));
            // A null Calculations list is replaced with an empty one, so SetCalculations can fill
            // every product.
            foreach (ProductObj prod in doc.Products)
            {
                // clear the calculations
                if (prod.Calculations == null)
                {
                    prod.Calculations = new List<object>();
                }
                else
                {
                    prod.Calculations.Clear();
                }
            }
            // Positions are reached through their products, so only positions attached to a
            // product in the document are cleared.
            foreach (PositionObj psn in doc.Products.SelectMany(pr => pr.Positions))
            {
                // clear the calculations
                if (psn.Calculations == null)
                {
                    psn.Calculations = new List<object>();
                }
                else
                {
                    psn.Calculations.Clear();
                }
            }
            // re-run calculations
            doc.SetCalculations();
            doc.Calculate();
        }

        /// <summary>
        /// index1 is the column to insert and doingReference the heading name. The forward run
        /// inserts an empty value at index1 for every product and then inserts the heading. Undo
        /// removes the same column, discarding any values entered in it since, so the index must
        /// still be valid for every product and for the heading list.
        /// </summary>
        public void AddClassification(bool asUndo)
        {
            if (asUndo)
            {
                foreach (ProductObj pr in doc.Products)
                {
                    pr.Classifications.RemoveAt(index1);
                }

                doc.ClassificationHeadings.RemoveAt(index1);
            }
            else
            {
                foreach (ProductObj pr in doc.Products)
                {
                    pr.Classifications.Insert(index1, string.Empty);
                }
                doc.ClassificationHeadings.Insert(index1, doingReference);
            }
        }
    }
}
