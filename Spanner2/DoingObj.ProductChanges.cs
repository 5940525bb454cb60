/*
 * Applies or reverts product edits recorded on a DoingObj, using the object's shared fields:
 * targetObject, referenceObject1 to referenceObject3, index1/index2, long1/long2, doingReference
 * and positionsDetails. With asUndo true a method writes the earlier stored value, and with asUndo
 * false it writes the later one. Each method first checks the runtime types of those fields, and
 * when they don't match the expected layout it does nothing. After writing values, the methods
 * either refresh the drawings of affected positions or queue their fittings in
 * doc.awaitingRemerch. The merge methods move positions between products and rewrite substitution
 * entries, keeping a log that undo replays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace Spanner2
{
    public partial class DoingObj
    {
        /// <summary>
        /// targetObject holds (planogram, old count, new count) tuples: undo writes Item2 and redo
        /// writes Item3 to each planogram's Stores. Any other targetObject type is ignored.
        /// </summary>
        public void ChangeStoresCount(bool asUndo)
        {
            if (targetObject is List<Tuple<PlanogramObj, int, int>>)
            {
                ((List<Tuple<PlanogramObj, int, int>>)targetObject).ForEach(ch => ch.Item1.Stores = (asUndo) ? ch.Item2 : ch.Item3);
            }
        }

        /// <summary>
        /// referenceObject1 is the old string and referenceObject2 the new one, and doingReference
        /// names the property to write. Only the four shape IDs, UPC, Name and ImageOverride are
        /// handled, and any other name changes nothing.
        /// </summary>
        public void ChangeProductString(bool asUndo)
        {
            if (targetObject is ProductObj && referenceObject1 is string && referenceObject2 is string)
            {
                // The EndsWith test only routes to the switch, so a name such as "FooShapeID"
                // passes it but matches no case and changes nothing.
                if (doingReference.EndsWith("ShapeID"))
                {
                    switch (doingReference)
                    {
                        // Each shape ID is set and then followed by its own SearchFor call, so
                        // keep each pair together when adding another shape kind.
                        case "ShapeID":
                            ((ProductObj)targetObject).ShapeID = (asUndo) ? ((string)referenceObject1) : ((string)referenceObject2);
                            ((ProductObj)targetObject).SearchForShape();
                            break;
                        case "TrayShapeID":
                            ((ProductObj)targetObject).TrayShapeID = (asUndo) ? ((string)referenceObject1) : ((string)referenceObject2);
                            ((ProductObj)targetObject).SearchForTrayShape();
                            break;
                        case "CaseShapeID":
                            ((ProductObj)targetObject).CaseShapeID = (asUndo) ? ((string)referenceObject1) : ((string)referenceObject2);
                            ((ProductObj)targetObject).SearchForCaseShape();
                            break;
                        case "OtherShapeID":
                            ((ProductObj)targetObject).OtherShapeID = (asUndo) ? ((string)referenceObject1) : ((string)referenceObject2);
                            ((ProductObj)targetObject).SearchForOtherShape();
                            break;
                    }
                }
                else if (doingReference == "UPC" || doingReference == "Name" || doingReference == "ImageOverride")
                {
                    // All three of these fields share the refresh below, so changing UPC or Name
                    // also reruns SearchForImages and redraws every position of the product.
                    switch (doingReference)
                    {
                        case "UPC":
                            ((ProductObj)targetObject).UPC = (asUndo) ? ((string)referenceObject1) : ((string)referenceObject2);
                            break;
                        case "Name":
                            ((ProductObj)targetObject).Name = (asUndo) ? ((string)referenceObject1) : ((string)referenceObject2);
                            break;
                        case "ImageOverride":
                            ((ProductObj)targetObject).ImageOverride = (asUndo) ? ((string)referenceObject1) : ((string)referenceObject2);
                            break;
                    }
                    ((ProductObj)targetObject).SearchForImages();
                    // For each position, the non-null front drawings update their images first,
                    // and then the position's face brushes are rebuilt.
                    foreach (PositionObj psn in ((ProductObj)targetObject).Positions)
                    {
                        foreach (FrontOnDrawingObj fsd in psn.NonNullDrawings)
                        {
                            fsd.UpdateImage();
                        }
                        psn.UpdateFaceBrushes();
                    }
                }
            }
        }

        /// <summary>
        /// Only the ID is swapped here, with no image search or redraw, unlike the other string
        /// properties above.
        /// </summary>
        public void ChangeProductID(bool asUndo)
        {
            if (targetObject is ProductObj && referenceObject1 is string && referenceObject2 is string)
            {
                ((ProductObj)targetObject).ID = (asUndo) ? ((string)referenceObject1) : ((string)referenceObject2);
            }
        }

        /// <summary>
        /// The list sits in referenceObject1 rather than targetObject, as (product, old colour, new
        /// colour) tuples. Every position of each product gets its front drawings and face brushes
        /// refreshed after the colour is written.
        /// </summary>
        public void ColourProducts(bool asUndo)
        {
            if (referenceObject1 is List<Tuple<ProductObj, string, string>>)
            {
                foreach (Tuple<ProductObj, string, string> prd in ((List<Tuple<ProductObj, string, string>>)referenceObject1))
                {
                    prd.Item1.Colour = (asUndo) ? prd.Item2 : prd.Item3;
                    foreach (PositionObj psn in prd.Item1.Positions)
                    {
                        psn.UpdateFrontOnDrawings();
                        psn.UpdateFaceBrushes();
                    }
                }
            }
        }

        /// <summary>
        /// There are two layouts. For one product, referenceObject1 is the PropertyInfo to write,
        /// referenceObject2 the old value and referenceObject3 the new value. For many products,
        /// targetObject is a list of (product, old int, new int) tuples. The stored value must fit
        /// the property's type, otherwise reflection's SetValue throws.
        /// </summary>
        public void ChangeProductColour(bool asUndo)
        {
            if (targetObject is ProductObj && referenceObject1 is PropertyInfo)
            {
                ((PropertyInfo)referenceObject1).SetValue(targetObject, (asUndo) ? referenceObject2 : referenceObject3);
                foreach (PositionObj psn in ((ProductObj)targetObject).Positions)
                {
                    psn.UpdateFrontOnDrawings();
                    psn.UpdateFaceBrushes();
                }
            }
            else if (targetObject is List<Tuple<ProductObj, int, int>> && referenceObject1 is PropertyInfo)
            {
                List<Tuple<ProductObj, int, int>> prodList =
                    targetObject as List<Tuple<ProductObj, int, int>>;

                PropertyInfo pi =
                    referenceObject1 as PropertyInfo;

                // All values are written before any redraw. SelectMany does not remove duplicates,
                // so a product listed twice has its positions refreshed twice.
                prodList.ForEach(pac => pi.SetValue(pac.Item1, (asUndo) ? pac.Item2 : pac.Item3));

                foreach (PositionObj psn in prodList.SelectMany(pac => pac.Item1.Positions))
                {
                    psn.UpdateFrontOnDrawings();
                    psn.UpdateFaceBrushes();
                }
            }
        }

        /// <summary>
        /// Same two layouts as ChangeProductColour, but a single product takes its values from
        /// index1/index2. Instead of redrawing, it queues the fitting of every position of the
        /// changed products in doc.awaitingRemerch.
        /// </summary>
        public void ChangeProductConfiguration(bool asUndo)
        {
            List<ProductObj> renewedProducts = null;
            if (targetObject is ProductObj && referenceObject1 is PropertyInfo)
            {
                ((PropertyInfo)referenceObject1).SetValue(targetObject, (asUndo) ? index1 : index2);

                renewedProducts =
                    new List<ProductObj>() { (ProductObj)targetObject };
            }
            else if (targetObject is List<Tuple<ProductObj, int, int>> && referenceObject1 is PropertyInfo)
            {
                List<Tuple<ProductObj, int, int>> prodList =
                    targetObject as List<Tuple<ProductObj, int, int>>;

                PropertyInfo pi =
                    referenceObject1 as PropertyInfo;

                prodList.ForEach(pac => pi.SetValue(pac.Item1, (asUndo) ? pac.Item2 : pac.Item3));

                renewedProducts =
                    prodList.Select(pac => pac.Item1).ToList();
            }

            // renewedProducts stays null when neither layout matched, so nothing is queued.
            if (renewedProducts != null)
            {
                // Fittings are added without removing duplicates, unlike ChangeProductDimension,
                // which passes them through Distinct first.
                doc.awaitingRemerch.AddRange(
                        renewedProducts.SelectMany(pr => pr.Positions)
                                       .Select(psn => psn.Fitting));
            }

        }

        /// <summary>
        /// Works like ChangeProductConfiguration but with long values: long1/long2 for one product,
        /// or (product, old long, new long) tuples for many. It also keeps a snapshot of position
        /// details so that undo can put them back, and it recalculates HasDimensions on each
        /// changed product.
        /// </summary>
        public void ChangeProductDimension(bool asUndo)
        {
            List<ProductObj> renewedProducts = null;
            if (targetObject is ProductObj && referenceObject1 is PropertyInfo)
            {
                ((PropertyInfo)referenceObject1).SetValue(targetObject, (asUndo) ? long1 : long2);

                renewedProducts =
                    new List<ProductObj>() { (ProductObj)targetObject };
            }
            else if (targetObject is List<Tuple<ProductObj, long, long>> && referenceObject1 is PropertyInfo)
            {
                List<Tuple<ProductObj, long, long>> prodList =
                    targetObject as List<Tuple<ProductObj, long, long>>;

                PropertyInfo pi =
                    referenceObject1 as PropertyInfo;

                prodList.ForEach(pac => pi.SetValue(pac.Item1, (asUndo) ? pac.Item2 : pac.Item3));

                renewedProducts =
                    prodList.Select(pac => pac.Item1).ToList();
            }

            if (renewedProducts != null)
            {
                List<FittingObj> renewedFittings =
                    renewedProducts.SelectMany(pr => pr.Positions)
                                   .Select(psn => psn.Fitting)
                                   .Distinct()
                                   .ToList();

                // Undo calls RevertPositionsDetails. On redo, the snapshot is taken only while
                // positionsDetails is still null and at least one fitting is involved, so a second
                // redo keeps the first snapshot. The snapshot is taken after the new dimension is
                // written and before the fittings are added to doc.awaitingRemerch.
                if (asUndo)
                {
                    RevertPositionsDetails();
                }
                else if (renewedFittings.Count > 0 && positionsDetails == null)
                {
                    positionsDetails =
                        renewedFittings.SelectMany(ft => ft.PositionsDetails()).ToList();
                }

                // The distinct fittings are queued for re-layout, and only after that does each
                // product recalculate HasDimensions.
                doc.awaitingRemerch.AddRange(renewedFittings);

                renewedProducts.ForEach(pr => pr.CalculateHasDimensions());
            }

        }

        /// <summary>
        /// targetObject lists (master, [(kid, kid positions)]) entries. referenceObject1 holds
        /// saved transferredDemand values per substitution value. referenceObject2 is a log of
        /// (substitution, value, original product) that every redo rebuilds. The optional
        /// referenceObject3 is a MergeManyChanges whose Positions and Products entries apply Item2
        /// on undo and Item3 on redo. The first three type checks must all pass, or nothing
        /// happens.
        /// </summary>
        public void MergeManyProducts(bool asUndo)
        {
            if (targetObject is List<Tuple<ProductObj, List<Tuple<ProductObj, List<PositionObj>>>>>)
            {
                if (referenceObject1 is List<Tuple<SubstitutionObj.SubstitutionValueObj, double>>)
                {
                    if (referenceObject2 is List<Tuple<SubstitutionObj, SubstitutionObj.SubstitutionValueObj, ProductObj>>)
                    {
                        List<Tuple<ProductObj, List<Tuple<ProductObj, List<PositionObj>>>>> masterKidsList =
                            targetObject as List<Tuple<ProductObj, List<Tuple<ProductObj, List<PositionObj>>>>>;

                        List<Tuple<SubstitutionObj.SubstitutionValueObj, double>> substitutionDetails =
                            referenceObject1 as List<Tuple<SubstitutionObj.SubstitutionValueObj, double>>;

                        List<Tuple<SubstitutionObj, SubstitutionObj.SubstitutionValueObj, ProductObj>> substitutionChanges =
                            referenceObject2 as List<Tuple<SubstitutionObj, SubstitutionObj.SubstitutionValueObj, ProductObj>>;

                        List<PositionObj> changedPositions =
                            new List<PositionObj>();

                        List<FittingObj> renewedFittings =
                            new List<FittingObj>();

                        // Positions recorded in MergeManyChanges are added to the redraw and
                        // re-layout sets even when they are not in masterKidsList, and a null
                        // fitting is skipped.
                        if (referenceObject3 is MergeManyChanges changes)
                        {
                            changedPositions.AddRange(changes.Positions.Select(c => c.Item1));
                            renewedFittings.AddRange(changes.Positions.Select(c => c.Item1.Fitting).Where(f => f != null));
                        }

                        // Undo order: restore position states, move positions back to their kids
                        // and re-add the kids to doc.Products, restore demand values, replay the
                        // substitution log, and finally restore product states. Redo runs the
                        // mirror image: product states first, then the merge, then position states
                        // last.
                        if (asUndo)
                        {
                            if (referenceObject3 is MergeManyChanges stateChanges)
                            {
                                stateChanges.Positions.ForEach(c => c.Item2.ApplyTo(c.Item1));
                            }
                            foreach (Tuple<ProductObj, List<Tuple<ProductObj, List<PositionObj>>>> parentKids in masterKidsList)
                            {
                                ProductObj parent = parentKids.Item1;
                                foreach (Tuple<ProductObj, List<PositionObj>> kidPositions in parentKids.Item2)
                                {
                                    ProductObj kid = kidPositions.Item1;
                                    foreach (PositionObj psn in kidPositions.Item2)
                                    {
                                        psn.Product = kid;
                                        changedPositions.Add(psn);
                                        // Each position is pointed back at its kid and taken out
                                        // of the parent's list. The kid is then added to
                                        // doc.Products without checking whether it is already
                                        // there.
                                        parent.Positions.Remove(psn);
                                        renewedFittings.Add(psn.Fitting);
                                    }
                                    doc.Products.Add(kid);
                                }
                            }
                            // Demand values are restored first. Then each log entry is handled: if
                            // the value's Product differs from the recorded product, the value had
                            // been repointed, so it is pointed back. If Product still equals the
                            // recorded product, the value had been removed, so it is re-added when
                            // absent.
                            substitutionDetails.ForEach(tpl => tpl.Item1.transferredDemand = tpl.Item2);
                            substitutionChanges.ForEach(tpl =>
                            {
                                if (tpl.Item2.Product != tpl.Item3)
                                {
                                    tpl.Item2.Product = tpl.Item3;
                                }
                                else
                                {
                                    if (!tpl.Item1.Substitutes.Contains(tpl.Item2))
                                    {
                                        tpl.Item1.Substitutes.Add(tpl.Item2);
                                    }
                                }
                            });
                            if (referenceObject3 is MergeManyChanges returnStateChanges)
                            {
                                returnStateChanges.Products.ForEach(c => c.Item2.ApplyTo(c.Item1));
                            }
                        }
                        else
                        {
                            if (referenceObject3 is MergeManyChanges stateChanges)
                            {
                                stateChanges.Products.ForEach(c => c.Item3.ApplyTo(c.Item1));
                            }
                            // The log is cleared and rebuilt from the current state on every redo,
                            // so repeated redo doesn't pile up stale entries.
                            substitutionChanges.Clear();
                            foreach (Tuple<ProductObj, List<Tuple<ProductObj, List<PositionObj>>>> parentKids in masterKidsList)
                            {
                                ProductObj parent = parentKids.Item1;
                                foreach (Tuple<ProductObj, List<PositionObj>> kidPositions in parentKids.Item2)
                                {
                                    ProductObj kid = kidPositions.Item1;
                                    foreach (PositionObj psn in kidPositions.Item2)
                                    {
                                        psn.Product = parent;
                                        changedPositions.Add(psn);
                                        parent.Positions.Add(psn);
                                        renewedFittings.Add(psn.Fitting);
                                    }
                                    doc.Products.Remove(kid);
                                    // ToList fixes which substitutions reference the kid before
                                    // the loop repoints or removes their values.
                                    foreach (SubstitutionObj sub in doc.Products.SelectMany(pr => pr.Substitutes)
                                                                                .Where(sb => sb.Substitutes.Any(sv => sv.Product == kid))
                                                                                .ToList())
                                    {
                                        // The log stores the kid as the original product before
                                        // anything changes. Example: substitution S has a parent
                                        // value with demand 5 and a kid value with demand 3. The
                                        // parent value becomes 8 and the kid value is removed, and
                                        // because that value still names the kid, undo knows to
                                        // re-add it. Without a parent value, the kid value is
                                        // simply repointed to the parent.
                                        SubstitutionObj.SubstitutionValueObj kidSubstitute = sub.Substitutes.First(sv => sv.Product == kid);

                                        substitutionChanges.Add(new Tuple<SubstitutionObj, SubstitutionObj.SubstitutionValueObj, ProductObj>(sub, kidSubstitute, kidSubstitute.Product));

                                        SubstitutionObj.SubstitutionValueObj parentSubstitute = sub.Substitutes.FirstOrDefault(sv => sv.Product == parent);

                                        if (parentSubstitute == null)
                                        {
                                            kidSubstitute.Product = parent;
                                        }
                                        else
                                        {
                                            parentSubstitute.transferredDemand += kidSubstitute.transferredDemand;
                                            sub.Substitutes.Remove(kidSubstitute);
                                        }
                                    }
                                }
                            }
                            if (referenceObject3 is MergeManyChanges returnStateChanges)
                            {
                                returnStateChanges.Positions.ForEach(c => c.Item3.ApplyTo(c.Item1));
                            }
                        }

                        // Fittings and positions are deduplicated and handled only after all
                        // moves, so the redraw sees each position's final product. Each position
                        // refreshes its drawing images, face points, cleared side brushes, image
                        // sources and face brushes, and then raises LabelColour on its drawings.
                        doc.awaitingRemerch.AddRange(renewedFittings.Distinct());

                        foreach (PositionObj psn in changedPositions.Distinct())
                        {
                            foreach (FrontOnDrawingObj fsd in psn.NonNullDrawings)
                            {
                                fsd.UpdatePositionImage(true);
                            }
                            psn.UpdateFacePoints();
                            psn.SideBrushes.Clear();
                            psn.UpdateFaceImageSources();
                            psn.UpdateFaceBrushes();
                            foreach (FrontOnDrawingObj fsd in psn.NonNullDrawings)
                            {
                                fsd.CallPropertyChanged("LabelColour");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The single-master form of MergeManyProducts. targetObject is the master,
        /// referenceObject1 the kids with their positions, referenceObject2 the saved demands and
        /// referenceObject3 the substitution log. Every list edit is guarded by Contains, so
        /// applying it twice adds no duplicates. There is no MergeManyChanges state here.
        /// </summary>
        public void MergeProductsTogether(bool asUndo)
        {
            if (targetObject is ProductObj masterProduct)
            {
                if (referenceObject1 is List<Tuple<ProductObj, List<PositionObj>>> masterKidsList)
                {
                    if (referenceObject2 is List<Tuple<SubstitutionObj.SubstitutionValueObj, double>> substitutionDetails)
                    {
                        if (referenceObject3 is List<Tuple<SubstitutionObj, SubstitutionObj.SubstitutionValueObj, ProductObj>> substitutionChanges)
                        {
                            List<FittingObj> renewedFittings = new List<FittingObj>();

                            if (asUndo)
                            {
                                foreach (Tuple<ProductObj, List<PositionObj>> productPositions in masterKidsList)
                                {
                                    // Undo adds the kid back to its own Doc's product list if it
                                    // is missing, then moves each of its positions from the master
                                    // back to the kid.
                                    if (!productPositions.Item1.Doc.Products.Contains(productPositions.Item1))
                                    {
                                        productPositions.Item1.Doc.Products.Add(productPositions.Item1);
                                    }

                                    foreach (PositionObj psn in productPositions.Item2)
                                    {
                                        psn.Product = productPositions.Item1;
                                        if (masterProduct.Positions.Contains(psn))
                                        {
                                            masterProduct.Positions.Remove(psn);
                                        }
                                        if (!productPositions.Item1.Positions.Contains(psn))
                                        {
                                            productPositions.Item1.Positions.Add(psn);
                                        }
                                        renewedFittings.Add(psn.Fitting);
                                    }
                                }

                                substitutionDetails.ForEach(tpl => tpl.Item1.transferredDemand = tpl.Item2);
                                substitutionChanges.ForEach(tpl =>
                                {
                                    if (tpl.Item2.Product != tpl.Item3)
                                    {
                                        tpl.Item2.Product = tpl.Item3;
                                    }
                                    else
                                    {
                                        if (!tpl.Item1.Substitutes.Contains(tpl.Item2))
                                        {
                                            tpl.Item1.Substitutes.Add(tpl.Item2);
                                        }
                                    }
                                });
                            }
                            else
                            {
                                // The log is cleared and rebuilt on each redo, the same as in
                                // MergeManyProducts.
                                substitutionChanges.Clear();
                                foreach (Tuple<ProductObj, List<PositionObj>> productPositions in masterKidsList)
                                {
                                    foreach (PositionObj psn in productPositions.Item2)
                                    {
                                        psn.Product = masterProduct;
                                        if (!masterProduct.Positions.Contains(psn))
                                        {
                                            masterProduct.Positions.Add(psn);
                                        }
                                        if (productPositions.Item1.Positions.Contains(psn))
                                        {
                                            productPositions.Item1.Positions.Remove(psn);
                                        }
                                        renewedFittings.Add(psn.Fitting);
                                    }

                                    // Substitutions are rewritten only for a kid that is still in
                                    // its Doc's product list. A kid that was already removed gets
                                    // no rewrite and no log entries. Kids are removed from their
                                    // own Doc, but substitutions are searched in this DoingObj's
                                    // doc.
                                    if (productPositions.Item1.Doc.Products.Contains(productPositions.Item1))
                                    {
                                        productPositions.Item1.Doc.Products.Remove(productPositions.Item1);
                                        foreach (SubstitutionObj sub in doc.Products.SelectMany(pr => pr.Substitutes)
                                                                                    .Where(sb => sb.Substitutes.Any(sv => sv.Product == productPositions.Item1))
                                                                                    .ToList())
                                        {
                                            SubstitutionObj.SubstitutionValueObj kidSubstitute = sub.Substitutes.First(sv => sv.Product == productPositions.Item1);

                                            substitutionChanges.Add(new Tuple<SubstitutionObj, SubstitutionObj.SubstitutionValueObj, ProductObj>(sub, kidSubstitute, kidSubstitute.Product));

                                            SubstitutionObj.SubstitutionValueObj parentSubstitute = sub.Substitutes.FirstOrDefault(sv => sv.Product == masterProduct);

                                            if (parentSubstitute == null)
                                            {
                                                kidSubstitute.Product = masterProduct;
                                            }
                                            else
                                            {
                                                parentSubstitute.transferredDemand += kidSubstitute.transferredDemand;
                                                sub.Substitutes.Remove(kidSubstitute);
                                            }
                                        }
                                    }
                                }
                            }
                            
                            // Only positions listed in masterKidsList are redrawn, using the same
                            // refresh sequence as MergeManyProducts.
                            doc.awaitingRemerch.AddRange(renewedFittings.Distinct());

                            foreach (PositionObj psn in masterKidsList.SelectMany(pp => pp.Item2))
                            {
                                foreach (FrontOnDrawingObj fsd in psn.NonNullDrawings)
                                {
                                    fsd.UpdatePositionImage(true);
                                }
                                psn.UpdateFacePoints();
                                psn.SideBrushes.Clear();
                                psn.UpdateFaceImageSources();
                                psn.UpdateFaceBrushes();
                                foreach (FrontOnDrawingObj fsd in psn.NonNullDrawings)
                                {
                                    fsd.CallPropertyChanged("LabelColour");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs every step of a paste in list order, or in reverse order for undo, with the same
        /// direction flag. It then re-lays
        /// the fittings touched by dimension or configuration steps directly through the app.
        /// </summary>
        public void ReportPaste(bool asUndo)
        {
            // Enumerable.Reverse yields a reversed sequence without changing the stored list, so
            // undo reverts later steps first. ToList copies the steps before they run.
            if (referenceObject1 is List<DoingObj>)
            {
                List<DoingObj> doings = referenceObject1 as List<DoingObj>;
                (asUndo ? Enumerable.Reverse(doings) : doings).ToList().ForEach(d => d.DoingDo(asUndo));
                // The highlight is refreshed only when a highlight type other than "None" is set.
                if (doc.Highlight.Type != "None") {
                    doc.Highlight.UpdateHighlight(doc);
                }

                // Steps are found by exact doingAction strings, so renaming one of these actions
                // stops its fittings being re-laid here.
                if (doings.Any(d => d.doingAction == "Change Product Dimension" || d.doingAction == "Change Product Configuration" ||
                                    d.doingAction == "Change Products Dimension" || d.doingAction == "Change Products Configuration"))
                {
                    List<ProductObj> renewedProducts =
                        new List<ProductObj>();

                    // For the plural actions, an int-tuple list, as used by configuration changes,
                    // and a long-tuple list, as used by dimension changes, are both accepted.
                    foreach (DoingObj d in doings.Where(d => d.doingAction == "Change Products Dimension" || d.doingAction == "Change Products Configuration"))
                    {
                        if (d.targetObject is List<Tuple<ProductObj, int, int>>)
                        {
                            renewedProducts.AddRange(((List<Tuple<ProductObj, int, int>>)d.targetObject).Select(fn => fn.Item1));
                        }
                        else if (d.targetObject is List<Tuple<ProductObj, long, long>>)
                        {
                            renewedProducts.AddRange(((List<Tuple<ProductObj, long, long>>)d.targetObject).Select(fn => fn.Item1));
                        }
                    }

                    // The singular actions contribute their single target product.
                    foreach (DoingObj d in doings.Where(d => d.doingAction == "Change Product Dimension" || d.doingAction == "Change Product Configuration"))
                    {
                        if (d.targetObject is ProductObj)
                        {
                            renewedProducts.Add((ProductObj)d.targetObject);
                        }
                    }

                    // Fittings go straight to ReMerchandiseMany without removing duplicates, so a
                    // fitting shared by several positions is passed once per position.
                    doc.App.ReMerchandiseMany(renewedProducts.SelectMany(pr => pr.Positions)
                                                             .Select(psn => psn.Fitting));
                }
            }
        }
    }
}
