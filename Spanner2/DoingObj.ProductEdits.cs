/*
 * Applies recorded product, position, fitting and image edits in either direction. The asUndo flag
 * picks the stored "before" value when true and the "after" value when false. The inputs come from
 * fields on this DoingObj that are filled elsewhere: targetObject, referenceObject1 to
 * referenceObject4, index1/index2, doingReference and positionsDetails. CalculateSizes and
 * CalculateClassificationSizes do no editing themselves; they group their rows per product into
 * child "Edit Product" DoingObjs and run each one through DoingDo. Most methods end by adding the
 * affected fittings to doc.awaitingRemerch rather than re-merchandising immediately.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    public partial class DoingObj
    {
        /// <summary>
        /// referenceObject1 holds rows of (product, property, index, old text, new text), and Item3
        /// selects the kind of edit. A value of -2 means Matches, 0 or more is a classification
        /// slot, and anything else falls back to the PropertyInfo. For example, with Item3 == 3 and
        /// asUndo false, Classifications[3] receives Item5.
        /// </summary>
        public void ClassificationsImport(bool asUndo)
        {
            if (referenceObject1 is List<Tuple<ProductObj, PropertyInfo, int, string, string>> undoList)
            {
                foreach (Tuple<ProductObj, PropertyInfo, int, string, string> tpl in undoList)
                {
                    ProductObj product = tpl.Item1;
                    if (tpl.Item3 == -2)
                    {
                        // Matches is rebuilt from newline-separated text with blank lines and
                        // duplicates dropped, so "A\nB\n\nA" yields A and B.
                        product.Matches.Clear();
                        (asUndo ? tpl.Item4.Split('\n').Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList() : tpl.Item5.Split('\n').Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList())
                            .ForEach(s => product.Matches.Add(s));
                    }
                    else if (tpl.Item3 > -1)
                    {
                        product.Classifications[tpl.Item3] = (asUndo ? tpl.Item4 : tpl.Item5);
                    }
                    else if (tpl.Item2 != null)
                    {
                        // This branch also handles any index below -1 other than -2. A row with
                        // neither a valid index nor a PropertyInfo is skipped.
                        tpl.Item2.SetValue(product, (asUndo ? tpl.Item4 : tpl.Item5));
                    }
                }
            }
        }

        /// <summary>
        /// Each entry is either an "Add Product" row, which adds or removes the product itself, or
        /// a list of per-property changes of (property, name, index, old, new) applied to an
        /// existing product.
        /// </summary>
        public void ProductLibraryImport(bool asUndo)
        {
            if (asUndo)
            {
                // On undo, RevertPositionsDetails runs before any product value is changed back.
                RevertPositionsDetails();
            }
            if (referenceObject1 is List<Tuple<ProductObj, string, List<Tuple<PropertyInfo, string, int, object, object>>>> impList)
            {
                foreach (Tuple<ProductObj, string, List<Tuple<PropertyInfo, string, int, object, object>>> tpl in impList)
                {
                    if (tpl.Item2 == "Add Product")
                    {
                        // The Contains checks mean a repeated undo or redo neither removes a
                        // missing product nor adds it twice.
                        if (asUndo && doc.Products.Contains(tpl.Item1))
                        {
                            doc.Products.Remove(tpl.Item1);
                        }
                        else if (!asUndo && !doc.Products.Contains(tpl.Item1))
                        {
                            doc.Products.Add(tpl.Item1);
                        }
                    }
                    else
                    {
                        foreach (Tuple<PropertyInfo, string, int, object, object> inntpl in tpl.Item3)
                        {
                            // Classification indexes outside 0..ClassificationHeadings.Count-1 are
                            // skipped silently, as are values that are not strings for the chosen
                            // direction.
                            if (inntpl.Item2 == "Classifications" && inntpl.Item3 > -1 && inntpl.Item3 < doc.ClassificationHeadings.Count)
                            {
                                if ((asUndo && inntpl.Item4 is string) || (!asUndo && inntpl.Item5 is string))
                                {
                                    tpl.Item1.Classifications[inntpl.Item3] = asUndo ? (string)inntpl.Item4 : (string)inntpl.Item5;
                                }
                            }
                            else if (inntpl.Item2 == "Matches")
                            {
                                if (asUndo && inntpl.Item4 is ObservableCollection<string>)
                                {
                                    // The stored collection object itself is assigned to Matches
                                    // in both directions.
                                    tpl.Item1.Matches = (ObservableCollection<string>)inntpl.Item4;
                                }
                                else if (!asUndo && inntpl.Item5 is ObservableCollection<string>)
                                {
                                    tpl.Item1.Matches = (ObservableCollection<string>)inntpl.Item5;
                                }
                            }
                            else if (inntpl.Item1 != null)
                            {
                                // Exceptions from SetValue are swallowed, so one failing property
                                // does not stop the remaining changes or the follow-up steps
                                // below.
                                try
                                {
                                    inntpl.Item1.SetValue(tpl.Item1, (asUndo ? inntpl.Item4 : inntpl.Item5));
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                // Only "Edit Product" rows get the recalculation below; added products do not.
                // Fittings are made distinct so each is queued once per call.
                List<ProductObj> prods = impList.Where(fn => fn.Item2 == "Edit Product").Select(fn => fn.Item1).ToList();
                List<PositionObj> psns = prods.SelectMany(fn => fn.Positions).ToList();
                List<FittingObj> fts = psns.Select(fn => fn.Fitting).Distinct().ToList();
                foreach (ProductObj product in prods)
                {
                    product.CalculateHasDimensions();
                    product.PositionsMerchStyleHaveDimensions();
                }
                foreach (PositionObj position in psns)
                {
                    position.SetLabel();
                    position.UpdateFacePoints();
                    position.UpdateFaceBrushes();
                }
                foreach (FittingObj fitting in fts)
                {
                    doc.awaitingRemerch.Add(fitting);
                }
                // When the active document's first selected object is a position of an edited
                // product, it is cleared and added back. The selection ends up the same but passes
                // through an empty state.
                if (doc.App.SelectedDocument != null && doc.App.SelectedDocument == doc
                    && doc.App.SelectedDocument.SelectedPlanogram != null
                    && doc.App.SelectedDocument.SelectedPlanogram.SelectedObject.Count > 0
                    && (doc.App.SelectedDocument.SelectedPlanogram.SelectedObject[0] is PositionObj && prods.Contains(((PositionObj)doc.App.SelectedDocument.SelectedPlanogram.SelectedObject[0]).Product)))
                {
                    PhysicalObj po = doc.App.SelectedDocument.SelectedPlanogram.SelectedObject[0];
                    doc.App.SelectedDocument.SelectedPlanogram.SelectedObject.Clear();
                    doc.App.SelectedDocument.SelectedPlanogram.SelectedObject.Add(po);
                }
            }
        }

        /// <summary>
        /// Rows are (product, classification index, old, new). Each product becomes one "Edit
        /// Product" child whose edits are named "Classifications", with the index as text. For
        /// example, (p, 2, "S", "M") becomes ("Classifications", "2", "S", "M"), and EditProduct
        /// parses that key back with int.TryParse.
        /// </summary>
        public void CalculateClassificationSizes(bool asUndo)
        {
            if (referenceObject1 is List<Tuple<ProductObj, int, string, string>> list)
            {
                List<DoingObj> undos = list.GroupBy(tpl => tpl.Item1).Select(g => new DoingObj(doc) { doingAction = "Edit Product", targetObject = g.Key,
                    referenceObject1 = g.Select(tpl => new Tuple<string, string, object, object>("Classifications", tpl.Item2.ToString(), tpl.Item3, tpl.Item4)).ToList() })
                    .ToList();
                // doc.App.suppress is set before every child runs and is cleared once after all of
                // them.
                undos.ForEach(d => { doc.App.suppress = true; d.DoingDo(asUndo); });
                doc.App.suppress= false;
            }
        }

        /// <summary>
        /// Rows are (product, property name, old, new). The key field is left empty, so each child
        /// edit is keyed only by its name.
        /// </summary>
        public void CalculateSizes(bool asUndo)
        {
            if (referenceObject1 is List<Tuple<ProductObj, string, object, object>> list)
            {
                // this is the things which really get done 
                List<DoingObj> undos = list.GroupBy(tpl => tpl.Item1).Select(g => new { product = g.Key, ref1 = g.Select(tpl => new Tuple<string, string, object, object>(tpl.Item2, string.Empty, tpl.Item3, tpl.Item4)).ToList() })
                    .Select(fn => new DoingObj(doc) { doingAction = "Edit Product", targetObject = fn.product, referenceObject1 = fn.ref1 }).ToList();
                undos.ForEach(d => { doc.App.suppress = true; d.DoingDo(asUndo); });
                doc.App.suppress = false;
            }
        }

        /// <summary>
        /// Each edit is (name, key, old, new), and the name chooses the handling: "Classifications"
        /// or "Sales" with a numeric key, "Substitute &lt;field&gt;", "Matches", or otherwise a
        /// ProductObj property with exactly that name. After that, sales recalculations, the
        /// position snapshot or revert, UpdateProductAfterChanges, position removal or put-back,
        /// and remerch queuing follow in that order.
        /// </summary>
        public void EditProduct(bool asUndo)
        {
            if (targetObject is ProductObj product && referenceObject1 is List<Tuple<string, string, object, object>> edits)
            {
                // The property list is read once per call and reused for every edit.
                PropertyInfo[] pis = typeof(ProductObj).GetProperties();
                doc.App.suppress = true;
                foreach (Tuple<string, string, object, object> change in edits)
                {
                    object value = asUndo ? change.Item3 : change.Item4;
                    if (change.Item1 == "Classifications" && value is string)
                    {
                        if (int.TryParse(change.Item2, out var result))
                        {
                            // A non-numeric key skips the edit. A numeric key outside the
                            // collection's range is not checked here.
                            product.Classifications[result] = (string)value;
                        }
                    }
                    else if (change.Item1.StartsWith("Substitute "))
                    {
                        // The key is either "index" or "index ID". "3 P100" gives substitute 3
                        // with value ID "P100", and "3" gives index 3. Convert.ToInt32 throws on a
                        // non-numeric index.
                        string[] temp = change.Item2.Split(" ");
                        int index;
                        if (temp.Length > 1)
                        {
                            index = Convert.ToInt32(temp[0]);
                        }
                        else
                        {
                            index = Convert.ToInt32(change.Item2);
                        }
                        SubstitutionObj substitution = product.Substitutes[index];
                        // The second word of the name picks the field, so "Substitute LostDemand"
                        // selects LostDemand. The demand values are unboxed with a (double) cast,
                        // so they must be stored as boxed doubles.
                        string editType = change.Item1.Split(" ")[1];
                        switch (editType)
                        {
                            case "TotalDemand":
                                substitution.TotalDemand = (double)(asUndo ? change.Item3 : change.Item4);
                                break;
                            case "LostDemand":
                                substitution.LostDemand = (double)(asUndo ? change.Item3 : change.Item4);
                                break;
                            case "PercentLostDemand":
                                substitution.PercentLostDemand = (double)(asUndo ? change.Item3 : change.Item4);
                                break;
                            case "TransferredDemand":
                                {
                                    // TransferredDemand needs the ID part of the key. Without it,
                                    // or with no matching ID, nothing changes.
                                    if (temp.Length <= 1)
                                    {
                                        break;
                                    }
                                    SubstitutionObj.SubstitutionValueObj subval = substitution.Substitutes.FirstOrDefault(sv => sv.ID == temp[1]);
                                    if (subval != null)
                                    {
                                        subval.TransferredDemand = (double)(asUndo ? change.Item3 : change.Item4);
                                    }
                                    break;
                                }

                            // "Add" and "Delete" mirror each other, with Item3 as the value ID and
                            // Item4 as its transferred demand. Undoing an Add or redoing a Delete
                            // removes the first entry with that ID. The other two directions build
                            // a new entry and link it to the product with that ID when one exists.
                            case "Add":
                                if (asUndo)
                                {
                                    SubstitutionObj.SubstitutionValueObj substit = substitution.Substitutes.FirstOrDefault(sv => sv.ID == (string)change.Item3);
                                    if (substit != null)
                                    {
                                        substitution.Substitutes.Remove(substit);
                                    }
                                }
                                else
                                {
                                    SubstitutionObj.SubstitutionValueObj substit = new SubstitutionObj.SubstitutionValueObj
                                    {
                                        ID = (string)change.Item3,
                                        transferredDemand = (double)change.Item4
                                    };
                                    var linkedProduct = doc.Products.FirstOrDefault(pr => pr.ID == (string)change.Item3);
                                    if (linkedProduct != null)
                                    {
                                        substit.Product = linkedProduct;
                                    }
                                    substitution.Substitutes.Add(substit);
                                }
                                break;

                            case "Delete":
                                if (asUndo)
                                {
                                    SubstitutionObj.SubstitutionValueObj substit = new SubstitutionObj.SubstitutionValueObj
                                    {
                                        ID = (string)change.Item3,
                                        transferredDemand = (double)change.Item4
                                    };
                                    var linkedProduct = doc.Products.FirstOrDefault(pr => pr.ID == (string)change.Item3);
                                    if (linkedProduct != null)
                                    {
                                        substit.Product = linkedProduct;
                                    }
                                    substitution.Substitutes.Add(substit);

                                }
                                else
                                {
                                    SubstitutionObj.SubstitutionValueObj substit = substitution.Substitutes.FirstOrDefault(sv => sv.ID == (string)change.Item3);
                                    if (substit != null)
                                    {
                                        substitution.Substitutes.Remove(substit);
                                    }
                                }
                                break;
                        }
                    }
                    else if (change.Item1 == "Sales" && value is double sales)
                    {
                        // Sales takes a numeric index key and a double value; anything else is
                        // ignored.
                        if (int.TryParse(change.Item2, out var sindex))
                        {
                            product.Sales[sindex] = sales;
                        }
                    }
                    else if (change.Item1 == "Matches")
                    {
                        // Only a List<string> replaces the matches; other value types leave
                        // Matches untouched.
                        if (value is List<string> matches)
                        {
                            product.Matches.Clear();
                            foreach (string match in matches)
                            {
                                product.Matches.Add(match);
                            }
                        }
                    }
                    else
                    {
                        PropertyInfo pi = pis.FirstOrDefault(fn => fn.Name == change.Item1);
                        if (pi != null)
                        {
                            pi.SetValue(product, value);
                        }
                    }
                }
                // referenceObject2 carries sales recalculations, each replayed through
                // UpdateSalesValue with its previous or after value according to the direction.
                if (referenceObject2 is List<(double previous, double after, int productIndex, int salesStart, int salesEnd, int durationIncrement, ProductObj salesProduct)> recalcs)
                {
                    foreach ((double previous, double after, int productIndex, int salesStart, int salesEnd, int durationIncrement, ProductObj salesProduct) recalc in recalcs)
                    {
                        product.UpdateSalesValue(recalc.salesStart, recalc.salesEnd, recalc.durationIncrement, recalc.productIndex, asUndo ? recalc.previous : recalc.after);
                    }
                }
                // suppress is cleared before the position work below, so those updates are not run
                // under the flag.
                doc.App.suppress = false;
                if (asUndo)
                {
                    RevertPositionsDetails();
                }
                else
                {
                    // On redo the details of each position are captured after the product values
                    // are written but before UpdateProductAfterChanges runs.
                    // RevertPositionsDetails runs on undo instead.
                    positionsDetails = product.Positions.Select(psn => new Tuple<PositionObj, List<Tuple<PropertyInfo, object>>>(psn, psn.PositionDetails())).ToList();
                }
                doc.UpdateProductAfterChanges(product, edits);
                // referenceObject4 pairs positions with an int. Undo puts them back in ascending
                // order of that int, so each is applied after all lower ones; redo removes them.
                if (referenceObject4 is List<Tuple<PositionObj, int>> undoPsns)
                {
                    if (asUndo)
                    {
                        foreach (Tuple<PositionObj, int> tpl in undoPsns.OrderBy(tpl => tpl.Item2))
                        {
                            tpl.Item1.PutBack(tpl.Item2);
                        }
                    }
                    else
                    {
                        undoPsns.ForEach(tpl => tpl.Item1.Remove());
                    }
                }
                // The fittings of all current positions are queued, without removing duplicates.
                doc.awaitingRemerch.AddRange(product.Positions.Select(psn => psn.Fitting));
            }
        }

        /// <summary>
        /// index1 is the old orientation and index2 the new one, and doingReference chooses which
        /// orientation is set and the facing type: 0, 1 or 2. fromSide is fromIndex / 4, so
        /// orientation 9 gives side 2.
        /// </summary>
        public void ChangeOrientation(bool asUndo)
        {
            if (targetObject is PositionObj position)
            {
                if (asUndo)
                {
                    RevertPositionsDetails();
                }
                else if (positionsDetails == null)
                {
                    // The snapshot covers every position on the fitting and is only taken the
                    // first time forward runs; later redos keep it.
                    positionsDetails = position.Fitting.PositionsDetails();
                }
                int fromIndex = asUndo ? index2 : index1;
                int fromSide = fromIndex / 4;
                int toIndex = asUndo ? index1 : index2;
                int facingTypeIndex = 0;
                // An unrecognised doingReference sets no orientation, but faces of facing type 0
                // are still refreshed.
                switch (doingReference)
                {
                    case "Orientation":
                        position.Orientation = toIndex;
                        break;
                    case "Cap Orientation":
                        position.CapOrientation = toIndex;
                        facingTypeIndex = 1;
                        break;
                    case "Side Cap Orientation":
                        position.SideCapOrientation = toIndex;
                        facingTypeIndex = 2;
                        break;
                }
                foreach (List<ThreeDFaceObj> faces in position.threeDFaces)
                {
                    // Only faces of this facing type on the position's current front side or on
                    // the old side get new brushes.
                    foreach (ThreeDFaceObj face in faces.Where(fn => fn.facingType == facingTypeIndex && (fn.side == position.FrontSide(facingTypeIndex) || fn.side == fromSide)))
                    {
                        position.UpdateFaceBrush(face);
                    }
                }
                foreach (FrontOnDrawingObj fo in position.NonNullDrawings)
                {
                    fo.UpdatePositionImage(true);
                }
                doc.awaitingRemerch.Add(position.Fitting);
            }
        }

        /// <summary>
        /// index1 holds the old limit and index2 the new one. The same pattern is used for caps and
        /// stack.
        /// </summary>
        public void ChangeMaximumBackwards(bool asUndo)
        {
            if (targetObject is PositionObj position)
            {
                position.MaxBack = asUndo ? index1 : index2;
                doc.awaitingRemerch.Add(position.Fitting);
            }
        }

        public void ChangeMaximumCaps(bool asUndo)
        {
            if (targetObject is PositionObj position)
            {
                position.MaxCaps = asUndo ? index1 : index2;
                doc.awaitingRemerch.Add(position.Fitting);
            }
        }

        public void ChangeMaximumStack(bool asUndo)
        {
            if (targetObject is PositionObj position)
            {
                position.MaxStack = asUndo ? index1 : index2;
                doc.awaitingRemerch.Add(position.Fitting);
            }
        }

        /// <summary>
        /// current is written on undo and previous on redo. Nothing happens unless both are
        /// strings.
        /// </summary>
        public void ChangePegboardType(bool asUndo)
        {
            if (targetObject is FittingObj fitting && referenceObject1 is string current)
            {
                if (referenceObject2 is string previous)
                {
                    // could be "Pegboard X2 on Y1" -OR-  "Pegboard Multi" 
                    if (asUndo)
                    {
                        // get values back for "Pegboard Multi" ...
                        // only "Pegboard Multi" will have associated hole separations and offets
                        if (referenceObject3 is List<Tuple<string, long>> extraUnits)
                        {
                            foreach (Tuple<string, long> tpl in extraUnits)
                            {
                                switch (tpl.Item1)
                                {
                                    case "x2O":
                                        fitting.x2HoleOffset = tpl.Item2;
                                        break;
                                    case "x2S":
                                        fitting.x2HoleSeparation = tpl.Item2;
                                        break;
                                    case "y2O":
                                        fitting.y2HoleOffset = tpl.Item2;
                                        break;
                                    case "y2S":
                                        fitting.y2HoleSeparation = tpl.Item2;
                                        break;
                                }
                            }
                        }
                        fitting.FittingType = current;
                    }
                    else
                    {
                        // When redoing to "Pegboard Multi", each second-axis offset or separation
                        // below 5000 is saved and set to 25000. For example, x2HoleOffset 0 is
                        // saved as ("x2O", 0) and becomes 25000.
                        if (previous == "Pegboard Multi")
                        {
                            List<Tuple<string, long>> bkUpValues = [];
                            // multi holes start out at 25mm so if we don't have those values we need to start off that way ...
                            if (fitting.x2HoleOffset < 5000)
                            {
                                bkUpValues.Add(new("x2O", fitting.x2HoleOffset));
                                fitting.x2HoleOffset = 25000;
                                fitting.CallPropertyChanged("X2HoleOffset");
                            }
                            if (fitting.x2HoleSeparation < 5000)
                            {
                                bkUpValues.Add(new("x2S", fitting.x2HoleSeparation));
                                fitting.x2HoleSeparation = 25000;
                                fitting.CallPropertyChanged("X2HoleSeparation");
                            }
                            if (fitting.y2HoleOffset < 5000)
                            {
                                bkUpValues.Add(new("y2O", fitting.y2HoleOffset));
                                fitting.y2HoleOffset = 25000;
                                fitting.CallPropertyChanged("Y2HoleOffset");
                            }
                            if (fitting.y2HoleSeparation < 5000)
                            {
                                bkUpValues.Add(new("y2S", fitting.y2HoleSeparation));
                                fitting.y2HoleSeparation = 25000;
                                fitting.CallPropertyChanged("Y2HoleSeparation");
                            }
                            // referenceObject3 is replaced only when something was saved, so a
                            // redo that saves nothing keeps any earlier list for undo.
                            if (bkUpValues.Count > 0)
                            {
                                referenceObject3 = bkUpValues;
                            }
                        }
                        fitting.FittingType = previous;
                    }
                    // The pegboard image is rebuilt after either direction.
                    fitting.CreateFullPegboardImage();
                }
            }
        }

        public void ChangeMerchandisingStyle(bool asUndo)
        {
            if (targetObject is PositionObj position
                && referenceObject1 is string current
                && referenceObject2 is string previous)
            {
                // current is applied on undo and previous on redo, and doingReference is passed
                // through.
                position.SetMerchStyle((asUndo ? current : previous), false, doingReference);
                // The combo box is refreshed only when this position is the first selected object
                // of the active document's selected planogram.
                if (doc.App.SelectedDocument != null && doc.App.SelectedDocument == doc
                    && doc.SelectedPlanogram != null && doc.SelectedPlanogram == position.Planogram
                    && position.Planogram.SelectedObject.Count > 0 && position.Planogram.SelectedObject[0] == position)
                {
                    doc.App.Main.UpdateMerchandisingStyleComboBox(doingReference);
                }
                doc.awaitingRemerch.Add(position.Fitting);
            }
        }

        public void ResizeImages(bool asUndo)
        {
            if (targetObject is List<DoingObj> resizes)
            {
                // The child resizes run in list order in both directions; undo does not reverse
                // the order.
                resizes.ForEach(d => d.DoingDo(asUndo));
            }
        }

        public void EditImage(bool asUndo)
        {
            if (targetObject is PhysicalObj physical && !string.IsNullOrEmpty(doingReference))
            {
                Dictionary<int, BitmapSource> images = physical.ImagesDictionary();
                // "Loaded" uses index1 as the dictionary key; any other reference is looked up
                // through ImagesDictionaryIndex.
                int source = doingReference == "Loaded" ? index1 : physical.ImagesDictionaryIndex(doingReference);
                // A null dictionary or a missing key leaves everything unchanged. referenceObject1
                // holds the old bitmap and referenceObject2 the new one.
                if (images != null && images.ContainsKey(source))
                {
                    images[source] = asUndo ? (BitmapSource)referenceObject1 : (BitmapSource)referenceObject2;
                    physical.UpdateFaceImageSources();
                    physical.UpdateFrontOnImageSources();
                    physical.ImageContextPropertyChanged(doingReference);
                }
            }
        }

    }
}
