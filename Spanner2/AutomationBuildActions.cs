/*
 * Carries out the automation commands that AutomationActions.Run passes on, each named in String1
 * with String2 and String3 as its parameters, and returns whether it was done. Most commands that
 * change the document build a DoingObj describing the change (its old and new values) and hand it
 * to doc.AddAndDo. A few set properties or call document methods directly. Private helpers turn
 * parameter text into something usable: NamedIndex and MeasureIndex find positions in lists,
 * ProductSource picks a product property or classification, ProductsMeeting picks products by a
 * criterion, and FilterValues and Fields split parameter text. The selected planogram and its
 * selected objects are read once at the start, so every step of a command works on the selection
 * as it was then.
 */
using System.Globalization;
using System.IO;

namespace Spanner2
{
    /// <summary>
    /// The automation commands that build a planogram's fixtures and change the selected object, as
    /// PlanogramObj.AutomationCodeAutomation writes them: each Add command adds a preset (Parameter1 its
    /// index or name in the settings, blank the first, -1 none) to the selected planogram and selects it;
    /// each Change command then acts on the selected objects, one undo step each.
    /// </summary>
    public static class AutomationBuildActions
    {
        /// <summary>False when the command isn't one of these, or can't be done.</summary>
        public static bool Run(AppObj app, StringStringStringObj action)
        {
            // Without a selected document every command here fails, Add Planogram included.
            DocumentObj doc = app.SelectedDocument;
            if (doc == null)
                return false;
            // Nulls become empty strings so each case can Trim and parse without null checks.
            string p1 = action.String2 ?? string.Empty, p2 = action.String3 ?? string.Empty;
            PlanogramObj pln = doc.SelectedPlanogram;
            // A snapshot list, taken before any step runs, so steps that change the selection
            // don't change which objects later steps touch; with no planogram or no selection it
            // is empty.
            List<PhysicalObj> selected = pln?.SelectedObjects?.ToList() ?? new List<PhysicalObj>();
            switch (action.String1)
            {
                case "Add Planogram":
                    doc.AddPlanogram();
                    return true;
                case "Add Bay":
                    // The Add method is passed only when a planogram is selected; otherwise Preset
                    // gets null and returns false.
                    return Preset(pln, Properties.Settings.Default.Bays, p1, pln == null ? null : pln.AddBay);
                case "Add Shelf":
                    return Preset(pln, Properties.Settings.Default.Shelves, p1, pln == null ? null : pln.AddShelf);
                case "Add Bar":
                    return Preset(pln, Properties.Settings.Default.Bars, p1, pln == null ? null : pln.AddBar);
                case "Add Pegboard":
                    return Preset(pln, Properties.Settings.Default.Pegboards, p1, pln == null ? null : pln.AddPegboard);
                case "Add Pegboard Multi":
                    // Preset adds the pegboard and selects it, so every selected fitting
                    // afterwards has its type set directly on the object, outside AddAndDo.
                    if (!Preset(pln, Properties.Settings.Default.Pegboards, p1, pln == null ? null : pln.AddPegboard))
                        return false;
                    foreach (FittingObj pegboard in pln.SelectedObjects.OfType<FittingObj>())
                        pegboard.FittingType = "Pegboard Multi";
                    return true;
                case "Add Chest":
                    return Preset(pln, Properties.Settings.Default.Chests, p1, pln == null ? null : pln.AddChest);
                case "Add Curved Shelf":
                    return Preset(pln, Properties.Settings.Default.CurvedShelves, p1, pln == null ? null : pln.AddCurvedShelf);
                case "Add Pallet":
                    return Preset(pln, Properties.Settings.Default.PalletFittings, p1, pln == null ? null : pln.AddPallet);
                case "Add Table":
                    return Preset(pln, Properties.Settings.Default.TableFittings, p1, pln == null ? null : pln.AddDisplayTable);
                case "Add Point of Sale":
                    return Preset(pln, Properties.Settings.Default.PointsOfSale, p1, pln == null ? null : pln.AddPointOfSale);

                case "Change Dimension":
                case "Change Position":
                    {
                        // Values are whole microns; DoingObj reads the name (Height, X, Top of Fitting ...).
                        string reference = p1.Trim();
                        // This needs a selection, a non-blank reference name and a whole number in
                        // invariant culture: "Height" with "12000" passes, "Height" with "12.5"
                        // fails.
                        if (selected.Count == 0 || string.IsNullOrWhiteSpace(p1) || !long.TryParse(p2.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
                            return false;
                        foreach (PhysicalObj obj in selected)
                        {
                            // Position Cover goes through Change Dimension with the value cast to
                            // int in index2; every other reference carries the long value in long2
                            // under the command's own name.
                            if (reference == "Position Cover")
                                doc.AddAndDo(new DoingObj(doc) { doingAction = "Change Dimension", targetObject = obj, doingReference = reference, long1 = -7993, index2 = (int)value });
                            else
                                doc.AddAndDo(new DoingObj(doc) { doingAction = action.String1, targetObject = obj, doingReference = reference, long1 = -7993, long2 = value });
                        }
                        return true;
                    }
                case "Change Position Cover":
                    {
                        // Unlike Change Dimension, the cover is read from p1, and it is parsed
                        // before the selection is looked at.
                        if (!int.TryParse(p1.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int cover))
                            return false;
                        List<FittingObj> fittings = selected.OfType<FittingObj>().ToList();
                        fittings.ForEach(ft => doc.AddAndDo(new DoingObj(doc) { doingAction = "Change Dimension", targetObject = ft, doingReference = "Position Cover", long1 = -7993, index2 = cover }));
                        // False when no fitting is selected, even though the cover number parsed.
                        return fittings.Count > 0;
                    }
                case "Change Angle":
                    {
                        // Hundredths of a degree.
                        if (selected.Count == 0 || !int.TryParse(p2.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int angle))
                            return false;
                        // "Merchandise Angle" is taken as "Merchandising Angle"; any other text
                        // passes through unchanged.
                        string reference = p1 == "Merchandise Angle" ? "Merchandising Angle" : p1;
                        foreach (PhysicalObj obj in selected)
                        {
                            // Spaces are removed and case ignored for the last test, so "Angle
                            // down" and "angledown" also count as down.
                            bool down = reference == "Angle Down" || reference == "Slope" || string.Equals(reference.Replace(" ", string.Empty), "angledown", StringComparison.OrdinalIgnoreCase);
                            // The old value is the fitting's merchandise or arm angle only for a
                            // fitting; for any other object those references fall through to
                            // AngleRight, because down is false for them.
                            int old = reference == "Merchandising Angle" && obj is FittingObj mft ? mft.MerchandiseAngle
                                : reference == "Arm Angle" && obj is FittingObj aft ? aft.ArmAngle
                                : down ? obj.AngleDown : obj.AngleRight;
                            // referenceObject3 carries the current value of the other axis,
                            // AngleRight when changing down and AngleDown otherwise, next to the
                            // old and new values.
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "Change Angle", targetObject = obj, doingReference = reference, referenceObject1 = old, referenceObject2 = angle, referenceObject3 = down ? obj.AngleRight : obj.AngleDown });
                        }
                        return true;
                    }
                case "Change Colour":
                    // "?" has the old colour read when the step is done.
                    if (selected.Count == 0 || string.IsNullOrWhiteSpace(p1) || string.IsNullOrWhiteSpace(p2))
                        return false;
                    // One step per selected object with p1 as the reference, so a selection of
                    // three objects gives three steps.
                    selected.ForEach(obj => doc.AddAndDo(new DoingObj(doc) { doingAction = "Change Colour", targetObject = obj, doingReference = p1, referenceObject1 = "?", referenceObject2 = p2 }));
                    return true;
                case "Change Flow":
                    {
                        List<FittingObj> fittings = selected.OfType<FittingObj>().ToList();
                        // Each fitting's old flow, null read as empty, is captured as its step is
                        // built. The result needs both a fitting and a non-empty p1.
                        fittings.ForEach(ft => doc.AddAndDo(new DoingObj(doc) { doingAction = "Change Flow", targetObject = ft, referenceObject1 = ft.Flow ?? string.Empty, referenceObject2 = p1 }));
                        return fittings.Count > 0 && p1.Length > 0;
                    }
                case "Change Z Flow":
                    {
                        List<FittingObj> chests = selected.OfType<FittingObj>().ToList();
                        // As Change Flow, but for ZFlow; any fitting is taken, not only chests.
                        chests.ForEach(ft => doc.AddAndDo(new DoingObj(doc) { doingAction = "Change Z Flow", targetObject = ft, referenceObject1 = ft.ZFlow ?? string.Empty, referenceObject2 = p1 }));
                        return chests.Count > 0 && p1.Length > 0;
                    }
                case "Change Leg Display":
                    {
                        // Only fittings whose LegDisplay differs from p1 get a step, yet the
                        // result is true whenever any fitting is selected, even if none needed
                        // changing.
                        List<FittingObj> tables = selected.OfType<FittingObj>().Where(ft => ft.LegDisplay != p1).ToList();
                        tables.ForEach(ft => doc.AddAndDo(new DoingObj(doc) { doingAction = "Change Leg Display", targetObject = ft, referenceObject1 = ft.LegDisplay ?? string.Empty, referenceObject2 = p1 }));
                        return selected.OfType<FittingObj>().Any();
                    }
                case "Change Obstructs":
                    {
                        // "Obstruct" sets every point of sale to obstruct; blank flips each by its
                        // own state, so a mixed selection swaps; any other text gives
                        // Not-Obstruct.
                        List<PointOfSaleObj> points = selected.OfType<PointOfSaleObj>().ToList();
                        // Blank toggles each one.
                        points.ForEach(pos => doc.AddAndDo(new DoingObj(doc) { doingAction = "Change Obstructs", targetObject = pos, doingReference = p1 == "Obstruct" || (p1.Length == 0 && !pos.Obstructs) ? "Obstruct" : "Not-Obstruct" }));
                        return points.Count > 0;
                    }
                case "Change Txt":
                    {
                        List<PointOfSaleObj> points = selected.OfType<PointOfSaleObj>().ToList();
                        // The step is named "Change Point_of_Sale Text", not the command's own
                        // name, with the old text (null read as empty) and p1 as the new one.
                        points.ForEach(pos => doc.AddAndDo(new DoingObj(doc) { doingAction = "Change Point_of_Sale Text", targetObject = pos, referenceObject1 = pos.Txt ?? string.Empty, referenceObject2 = p1 }));
                        return points.Count > 0;
                    }
                case "Image String":
                    {
                        // Parameter1 the face's index, Parameter2 the image as ImageManipulation.ImageString writes it.
                        System.Windows.Media.Imaging.BitmapSource image = ImageManipulation.BitmapSourceFromImageString(p2);
                        if (image == null || !int.TryParse(p1.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int face) || selected.Count == 0)
                            return false;
                        foreach (PhysicalObj obj in selected)
                        {
                            switch (obj)
                            {
                                // Each object's drawings are rebuilt after its image changes;
                                // objects of other types are passed over, and the command still
                                // returns true.
                                case BayObj bay: bay.Images[face] = image; bay.InitialiseDrawings(); break;
                                case FittingObj fitting: fitting.Images[face] = image; fitting.InitialiseDrawings(); break;
                                case PointOfSaleObj pos: pos.Images[face] = image; pos.InitialiseDrawings(); break;
                            }
                        }
                        return true;
                    }
                case "Rotation":
                case "Viewpoint":
                    {
                        // As the planogram's automation code writes them: Rotation "X Angle" (degrees) and "DisplacementX DisplacementZ";
                        // Viewpoint "X Y Z" and "LookX LookY LookZ FieldOfView". Each adds one to the selected planogram's list.
                        bool rotation = action.String1 == "Rotation";
                        // p1 and p2 are joined and split on spaces; each number is tried in
                        // invariant culture, then the current culture, and anything unreadable
                        // becomes NaN, which fails the count check below.
                        double[] values = (p1 + " " + p2).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                            .Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) || double.TryParse(v, NumberStyles.Float, CultureInfo.CurrentCulture, out d) ? d : double.NaN).ToArray();
                        if (pln == null || values.Length != (rotation ? 4 : 7) || values.Any(double.IsNaN))
                            return false;
                        // Rotation "10 45.5" with "100 200" gives [10, 0, 4550, 100, 200]: the
                        // second slot is always 0, the angle is rounded in hundredths, and the
                        // rest are truncated. Viewpoint "1 2 3" with "0.5 0.25 0 45" gives [1, 2,
                        // 3, 50, 25, 0, 4500].
                        List<long> entry = rotation ? new List<long> { (long)values[0], 0, (long)Math.Round(values[1] * 100), (long)values[2], (long)values[3] }
                            : values.Select((v, i) => i < 3 ? (long)v : (long)Math.Round(v * 100)).ToList();
                        // The new text is the existing list plus the new entry, with each entry's
                        // numbers joined by ':' and entries by '.', in invariant digits: one
                        // rotation becomes "10:0:4550:100:200".
                        string now = string.Join(".", (rotation ? pln.Rotations : pln.ViewPoints).Append(entry).Select(l => string.Join(":", l.Select(v => v.ToString(CultureInfo.InvariantCulture)))));
                        // One Change Planogram Details step carries a tuple of field name, old
                        // text and new text.
                        doc.AddAndDo(new DoingObj(doc) { doingAction = "Change Planogram Details", targetObject = pln, doingReference = "1",
                            referenceObject1 = new List<Tuple<string, object, object>> { new Tuple<string, object, object>(rotation ? "Rotations" : "Viewpoints", rotation ? pln.RotationsStrings : pln.ViewPointsStrings, now) } });
                        return true;
                    }
                case "Select Bay":
                    {
                        // The bay is a 0-based index into the selected planogram's bays; a
                        // negative or too large index fails.
                        if (pln == null || !int.TryParse(p1.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int bay) || bay < 0 || bay >= pln.Bays.Count)
                            return false;
                        return Select(doc, pln.Bays[bay]);
                    }
                case "Select By ID":
                    // The ID is looked up as an Item first and then as a Product; when both are
                    // null, Select returns false.
                    return Select(doc, AiTools.GetItemFromID("Item", p1.Trim()) ?? AiTools.GetItemFromID("Product", p1.Trim()));
                // Parameter1 is lower-cased with spaces removed, so "Point of Sale" becomes
                // "pointofsale". Bay, fitting, position and point-of-sale lists need a selected
                // planogram; an unknown kind, or no planogram, gives an empty list and the command
                // fails.
                case "Select":
                    {
                        // Parameter1 the kind of object, Parameter2 First, Last, an index from 0, or an ID, UPC or name.
                        List<object> candidates = p1.Trim().ToLowerInvariant().Replace(" ", string.Empty) switch
                        {
                            "planogram" => doc.Planograms.Cast<object>().ToList(),
                            "product" => doc.Products.Cast<object>().ToList(),
                            "bay" => pln?.Bays.Cast<object>().ToList(),
                            "fitting" => pln?.Fittings.Cast<object>().ToList(),
                            "position" => pln?.Positions().Cast<object>().ToList(),
                            "pointofsale" => pln?.PointsOfSale.Cast<object>().ToList(),
                            _ => null
                        } ?? new List<object>();
                        string which = p2.Trim();
                        // First and Last are tried before numbers, and any integer text is read as
                        // an index, so a product whose ID is "12" is chosen as item 12, never by
                        // that ID.
                        object chosen = which.Equals("First", StringComparison.OrdinalIgnoreCase) ? candidates.FirstOrDefault()
                            : which.Equals("Last", StringComparison.OrdinalIgnoreCase) ? candidates.LastOrDefault()
                            : int.TryParse(which, NumberStyles.Integer, CultureInfo.InvariantCulture, out int at) ? (at >= 0 && at < candidates.Count ? candidates[at] : null)
                            : candidates.FirstOrDefault(c => c switch
                            {
                                ProductObj pr => pr.ID == which || pr.UPC == which || pr.Name == which,
                                PlanogramObj pl => pl.ID == which || pl.Name == which,
                                PhysicalObj ph => ph.ID == which,
                                _ => false
                            });
                        return Select(doc, chosen);
                    }
                case "Set Outlet":
                case "Set Channel":
                    {
                        bool outlet = action.String1 == "Set Outlet";
                        // The outlet or channel is found by name or index; the planogram's current
                        // index is kept as index1 next to the new one.
                        int index = NamedIndex(outlet ? doc.Outlets : doc.Channels, p1);
                        if (pln == null || index < 0)
                            return false;
                        doc.AddAndDo(new DoingObj(doc) { doingAction = outlet ? "Change Planogram Outlet" : "Change Planogram Channel", targetObject = pln, index1 = outlet ? pln.SelectedOutletIndex : pln.SelectedChannelIndex, index2 = index });
                        return true;
                    }
                case "Set Default Outlet":
                case "Set Default Channel":
                    {
                        bool outlet = action.String1 == "Set Default Outlet";
                        int index = NamedIndex(outlet ? doc.Outlets : doc.Channels, p1);
                        if (index < 0)
                            return false;
                        // The same as above, but for the document's defaults, with the document
                        // itself as the target.
                        doc.AddAndDo(new DoingObj(doc) { doingAction = outlet ? "Change Default Selected Outlet" : "Change Default Selected Channel", targetObject = doc, index1 = outlet ? doc.DefaultSelectedOutletIndex : doc.DefaultSelectedChannelIndex, index2 = index });
                        return true;
                    }
                case "Case Rule":
                case "Minimum Days Cover":
                case "Desired Days Cover":
                    {
                        // Parameter1 a planogram's name, index or ID, All, or blank for the selected one.
                        string which = p1.Trim();
                        // Blank picks the selected planogram (none when nothing is selected), All
                        // picks every one, and otherwise the first planogram whose name, ID or
                        // 0-based position text equals the parameter.
                        List<PlanogramObj> plans = which.Length == 0 ? (pln == null ? new List<PlanogramObj>() : new List<PlanogramObj> { pln })
                            : which.Equals("All", StringComparison.OrdinalIgnoreCase) ? doc.Planograms.ToList()
                            : doc.Planograms.Where((pl, i) => pl.Name == which || pl.ID == which || i.ToString(CultureInfo.InvariantCulture) == which).Take(1).ToList();
                        if (plans.Count == 0 || !double.TryParse(p2.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                            return false;
                        foreach (PlanogramObj plan in plans)
                        {
                            // The value is assigned directly on each planogram, outside AddAndDo.
                            if (action.String1 == "Case Rule") plan.CaseRule = value;
                            else if (action.String1 == "Minimum Days Cover") plan.MinimumDaysCover = value;
                            else plan.DesiredDaysCover = value;
                        }
                        return true;
                    }
                case "Add Classification":
                    {
                        // Parameter2 an optional index to insert at, else the end.
                        string name = p1.Trim();
                        // The name must be new; Contains compares exactly, so "brand" can be added
                        // next to "Brand".
                        if (name.Length == 0 || doc.ClassificationHeadings.Contains(name))
                            return false;
                        // The insert index is kept only in 0..Count: with five headings "7" gives
                        // 5 (the end) and "2" gives 2.
                        int at = int.TryParse(p2.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int given) && given >= 0 && given <= doc.ClassificationHeadings.Count ? given : doc.ClassificationHeadings.Count;
                        doc.AddAndDo(new DoingObj(doc) { doingAction = "Add Classification", index1 = at, doingReference = name });
                        return true;
                    }
                case "Rename Classification":
                case "Rename Outlet":
                    {
                        bool classification = action.String1 == "Rename Classification";
                        IList<string> names = classification ? doc.ClassificationHeadings : doc.Outlets;
                        int index = NamedIndex(names, p1);
                        // The new name must be non-blank and not already in the list; the old name
                        // is kept for the step.
                        if (index < 0 || p2.Trim().Length == 0 || names.Contains(p2.Trim()))
                            return false;
                        doc.AddAndDo(new DoingObj(doc) { doingAction = action.String1, index1 = index, referenceObject1 = names[index], referenceObject2 = p2.Trim() });
                        return true;
                    }
                case "Delete Classification":
                    {
                        // The classification is found by name or index; the capture below reads
                        // each product's value, empty for products whose list is shorter.
                        int index = NamedIndex(doc.ClassificationHeadings, p1);
                        if (index < 0)
                            return false;
                        // The products' values are kept for undo.
                        doc.AddAndDo(new DoingObj(doc) { doingAction = "Delete Classification", index1 = index, doingReference = doc.ClassificationHeadings[index],
                            referenceObject1 = doc.Products.Select(pr => new Tuple<ProductObj, string>(pr, index < pr.Classifications.Count ? pr.Classifications[index] : string.Empty)).ToList() });
                        return true;
                    }
                case "Move Classification Up":
                case "Move Classification Down":
                    {
                        int index = NamedIndex(doc.ClassificationHeadings, p1);
                        // Up pairs with the one above and Down with the one below: index 0 moving
                        // up gives -1, and the last index moving down gives Count, and both fail.
                        int other = action.String1 == "Move Classification Up" ? index - 1 : index + 1;
                        if (index < 0 || other < 0 || other >= doc.ClassificationHeadings.Count)
                            return false;
                        doc.AddAndDo(new DoingObj(doc) { doingAction = action.String1, index1 = index, index2 = other });
                        return true;
                    }
                case "Add Outlet":
                    {
                        string name = p1.Trim();
                        if (name.Length == 0 || doc.Outlets.Contains(name))
                            return false;
                        int at = int.TryParse(p2.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int given) && given >= 0 && given <= doc.Outlets.Count ? given : doc.Outlets.Count;
                        doc.AddAndDo(new DoingObj(doc) { doingAction = "Add Outlet", index1 = at, doingReference = name });
                        return true;
                    }
                case "Set Product Filter":
                    {
                        // Parameter2 values separated by |, led by ≠ (or !) to leave them out; blank takes the classification out of the filter.
                        int index = NamedIndex(doc.ClassificationHeadings, p1);
                        if (index < 0)
                            return false;
                        // Any existing filter on this classification is removed first, so the
                        // command replaces it rather than adding a second.
                        SelectionObj filter = doc.ProductFilter.FirstOrDefault(f => f.ClassificationIndex == index);
                        if (filter != null)
                            doc.ProductFilter.Remove(filter);
                        // The values offered are those the products hold for the classification,
                        // empty where a product's list is too short.
                        List<string> values = FilterValues(p2, doc.Products.Select(pr => index < pr.Classifications.Count ? pr.Classifications[index] : string.Empty), out bool leaveOut);
                        // When no given value matches, the filter stays removed, so the
                        // classification leaves the filter; ProductFilterChanged is called either
                        // way.
                        if (values.Count > 0)
                        {
                            filter = new SelectionObj(doc) { ClassificationIndex = index, InOut = !leaveOut };
                            values.ForEach(filter.Selections.Add);
                            doc.ProductFilter.Add(filter);
                            filter.UpdateOptions();
                        }
                        doc.ProductFilterChanged();
                        // With known values ["Red"], "≠Blue" matches nothing and returns false,
                        // even though the old filter has already gone; a blank p2, or one that is
                        // only a prefix, returns true.
                        return values.Count > 0 || p2.Trim().TrimStart('≠', '!', '=').Length == 0;
                    }
                case "Set Planogram Filter":
                    {
                        // Hyphens, spaces and case are ignored, so "sub category" and
                        // "SubCategory" both give "Sub-Category".
                        string level = new[] { "Group", "Department", "Category", "Sub-Category", "Cluster", "Region", "Status", "Planogram" }
                            .FirstOrDefault(l => string.Equals(l.Replace("-", string.Empty), p1.Trim().Replace("-", string.Empty).Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase));
                        if (level == null)
                            return false;
                        PlanogramSelectionObj filter = doc.PlanogramFilter.FirstOrDefault(f => f.Classification == level);
                        if (filter != null)
                            doc.PlanogramFilter.Remove(filter);
                        // For the Planogram level the values are the planograms' names; for the
                        // others, the planograms' values at that level.
                        List<string> values = FilterValues(p2, doc.Planograms.Select(plan => level == "Planogram" ? plan.Name : plan.Classification(level)), out bool leaveOut);
                        if (values.Count > 0)
                        {
                            filter = new PlanogramSelectionObj(doc) { Classification = level, InOut = !leaveOut };
                            values.ForEach(filter.Selections.Add);
                            doc.PlanogramFilter.Add(filter);
                            filter.UpdateOptions();
                        }
                        doc.PlanogramFilterChanged();
                        return values.Count > 0 || p2.Trim().TrimStart('≠', '!', '=').Length == 0;
                    }
                case "Clear Filters":
                    {
                        // Blank clears both kinds; any other text than Product or Planogram clears
                        // none and returns false.
                        bool product = p1.Trim().Length == 0 || p1.Trim().Equals("Product", StringComparison.OrdinalIgnoreCase);
                        bool planogram = p1.Trim().Length == 0 || p1.Trim().Equals("Planogram", StringComparison.OrdinalIgnoreCase);
                        if (product) { doc.ProductFilter.Clear(); doc.ProductFilterChanged(); }
                        if (planogram) { doc.PlanogramFilter.Clear(); doc.PlanogramFilterChanged(); }
                        return product || planogram;
                    }
                case "Set Comparison Planogram":
                    {
                        // A blank parameter clears the comparison planogram.
                        if (p1.Trim().Length == 0)
                        {
                            doc.ComparisonPlan = null;
                            return true;
                        }
                        // Names are compared exactly, case included.
                        PlanogramObj compare = doc.Planograms.FirstOrDefault(plan => plan.Name == p1.Trim());
                        if (compare == null)
                            return false;
                        doc.ComparisonPlan = compare;
                        return true;
                    }
                case "Product Library Get All":
                case "Product Library":
                    {
                        // An exact name wins; otherwise the first name equal when case is ignored.
                        ProductLibraryInterfaceObj library = app.ProductLibraries.FirstOrDefault(pl => pl.Name == p1.Trim())
                            ?? app.ProductLibraries.FirstOrDefault(pl => string.Equals(pl.Name, p1.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (library == null)
                            return false;
                        // Parameter2 the action; ExportFiltered may be followed by :Classification=Value1,Value2;Classification2=Value.
                        string[] command = (action.String1 == "Product Library Get All" ? "ImportAll" : p2.Trim()).Split(':', 2);
                        switch (command[0].Trim())
                        {
                            case "ImportAll": doc.ProductLibraryGetAll(library); return true;
                            case "ImportMatched": doc.ProductLibraryUpdate(library); return true;
                            case "ExportAll": doc.ProductLibrarySendAll(library); return true;
                            case "ExportMatched": doc.ProductLibraryExportCommon(library); return true;
                            case "ExportNew": doc.ProductLibraryExportNew(library); return true;
                            case "ExportModified": doc.ProductLibraryExportNewEdit(library); return true;
                            case "ExportFiltered":
                                {
                                    // "ExportFiltered:Brand=A,B;Size=Large" gives Brand with [A,
                                    // B] and Size with [Large]; parts without '=' are dropped.
                                    // With no filters, the products in the document's product
                                    // filter are sent.
                                    List<AiDataTransferModels.ClassificationFilter> filters = command.Length < 2 ? new List<AiDataTransferModels.ClassificationFilter>()
                                        : command[1].Split(';', StringSplitOptions.RemoveEmptyEntries).Select(part => part.Split('=', 2))
                                            .Where(part => part.Length == 2).Select(part => new AiDataTransferModels.ClassificationFilter(part[0].Trim(), part[1].Split(',').Select(v => v.Trim()).ToList())).ToList();
                                    doc.ProductLibraryExportProducts(library, filters.Count > 0 ? AiTools.FilteredProducts(filters, doc.Products).ToList() : doc.ProductsInProductFilter());
                                    return true;
                                }
                            default:
                                return false;
                        }
                    }
                case "View":
                    {
                        // Parameter1 Fit All, Fit Height or Fit Width; Parameter2 blank, 2D or Front for the Front View, 3D for the 3D View.
                        string tab = p2.Trim();
                        bool threeD = tab.Equals("3D", StringComparison.OrdinalIgnoreCase);
                        // The tab text must be blank, 2D, Front or 3D, and both a planogram and a
                        // main window are needed.
                        if (pln == null || app.Main == null || !(threeD || tab.Length == 0 || tab.Equals("2D", StringComparison.OrdinalIgnoreCase) || tab.Equals("Front", StringComparison.OrdinalIgnoreCase)))
                            return false;
                        (threeD ? app.Main.TabItem_3DView : app.Main.TabItem_FrontView).IsSelected = true;
                        // Layout runs after the tab switch so the work area's actual size reflects
                        // the newly chosen tab before it is measured.
                        app.Main.UpdateLayout();
                        double height = app.Main.Grid_MainWorkArea.ActualHeight, width = app.Main.Grid_MainWorkArea.ActualWidth;
                        // Fitting runs only for the front view, on a height reduced by 20; any
                        // text other than Fit Height or Fit Width fits all.
                        if (!threeD && height > 20 && width > 0)
                            pln.FitInScreen(height - 20, width, p1.Trim() switch { "Fit Height" => "Height", "Fit Width" => "Width", _ => "All" });
                        return true;
                    }
                case "Import Planograms":
                    {
                        // Parameter1 a Spanner document, Parameter2 the names of its planograms to copy in, separated by |.
                        string file = SpannerFunctions.FilePathSubstitutions(p1.Trim());
                        List<string> names = p2.Split('|').Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
                        // The other document is read only when its file exists and at least one
                        // name is given.
                        DocumentObj other = File.Exists(file) && names.Count > 0 ? DocumentObj.ReadDocumentFile(app, file) : null;
                        List<PlanogramObj> wanted = other?.Planograms.Where(plan => names.Contains(plan.Name)).ToList() ?? new List<PlanogramObj>();
                        foreach (PlanogramObj source in wanted)
                        {
                            // The planogram's products join the document's products of the same ID, or come in as new ones.
                            PlanogramObj clone = doc.ClonePlanogramObject(source);
                            List<ProductObj> products = new List<ProductObj>();
                            foreach (PositionObj psn in clone.Fittings.SelectMany(ft => ft.Positions))
                            {
                                // Document products are searched first, then the ones already made
                                // for this planogram, so two positions of a new product share a
                                // single copy.
                                ProductObj have = doc.Products.FirstOrDefault(pr => pr.ID == psn.Product.ID) ?? products.FirstOrDefault(pr => pr.ID == psn.Product.ID);
                                // A new product is cloned with its classifications remapped to
                                // this document's headings, given this document, and stripped of
                                // positions so it holds only the clone's.
                                if (have == null) { have = psn.Product.Clone(true); have.Classifications = psn.Product.ClassificationsFor(doc); have.Doc = doc; have.Positions.Clear(); products.Add(have); }
                                // Each position leaves its old product's list before joining the
                                // matched one, and is never added twice.
                                psn.Product.Positions.Remove(psn);
                                psn.Product = have;
                                if (!have.Positions.Contains(psn)) have.Positions.Add(psn);
                            }
                            // Each imported planogram is its own step, carrying the products it
                            // brought in.
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "Import Planogram", targetObject = clone, referenceObject1 = products });
                        }
                        // True only when at least one named planogram was found in the file.
                        return wanted.Count > 0;
                    }
                case "Import Fixture":
                    {
                        string file = SpannerFunctions.FilePathSubstitutions(p1.Trim());
                        // A selected planogram is required, though the import itself is called on
                        // the document.
                        if (!File.Exists(file) || pln == null)
                            return false;
                        doc.ImportFixtureTemplate(file);
                        return true;
                    }
                case "Export PSAs":
                    {
                        // Each planogram to its own .psa file, named after it, in the folder Parameter1 names.
                        string folder = SpannerFunctions.FilePathSubstitutions(p1.Trim());
                        if (!Directory.Exists(folder) || doc.Planograms.Count == 0)
                            return false;
                        foreach (PlanogramObj plan in doc.Planograms)
                            plan.ExportPSA(Path.Combine(folder, string.Concat(plan.Name.Split(Path.GetInvalidFileNameChars())) + ".psa"));
                        return true;
                    }
                case "Export PPT":
                case "Export PDF":
                    {
                        // Parameter1 the template's name, then optionally | and the planograms' names (none: every planogram); Parameter2 the file.
                        var target = app.AutomationExportTarget(action);
                        // "Template|Plan A|Plan B" names two planograms; "Template" alone exports
                        // every planogram.
                        List<string> names = p1.Split('|').Skip(1).Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
                        if (target?.template == null)
                            return false;
                        target.Value.template.ExportTo(doc, doc.Planograms.Where(plan => names.Count == 0 || names.Contains(plan.Name)).ToList(), target.Value.exportFilePath);
                        return true;
                    }
                case "Add Calculated Measure":
                    {
                        // Parameter1 Code \ Group \ Description \ Type \ Calculation String (<backSlash> for a backslash in a field);
                        // Parameter2 the number formats, Description \ Format \ Scale each, or a lone format such as N0. One with the code of a document's calculated measure replaces it.
                        string[] fields = Fields(p1);
                        string code = fields.ElementAtOrDefault(0)?.Trim() ?? string.Empty;
                        if (code.Length == 0)
                            return false;
                        // Each field is trimmed and its '|' replaced by "<pipe>", because the
                        // settings line below is joined with '|'.
                        static string E(string x) => (x ?? string.Empty).Trim().Replace("|", "<pipe>");
                        string[] formats = Fields(p2);
                        // A lone format such as "N0" becomes one triple: the default language,
                        // that format and scale 1.
                        if (formats.Length == 1 && formats[0].Trim().Length > 0)
                            formats = new[] { SpannerLanguage.Default, formats[0], "1" };
                        // The order is code, description (field 2), type (field 3), group (field
                        // 1), calculation (field 4), then the count of format triples; with seven
                        // format fields the count is 2, and only six are added.
                        List<string> settings = new List<string> { E(code), E(fields.ElementAtOrDefault(2)), E(fields.ElementAtOrDefault(3)), E(fields.ElementAtOrDefault(1)), E(fields.ElementAtOrDefault(4)), (formats.Length / 3).ToString(CultureInfo.InvariantCulture) };
                        settings.AddRange(formats.Take(formats.Length / 3 * 3).Select(E));
                        List<CalculatedMeasureObj> after = doc.CalculatedMeasures.ToList();
                        CalculatedMeasureObj given = new CalculatedMeasureObj(string.Join("|", settings)) { Doc = doc };
                        // A calculated measure with the same code is replaced where it stands;
                        // otherwise the new one is added at the end.
                        int at = after.FindIndex(cm => cm.Code == code);
                        if (at >= 0) after[at] = given;
                        else after.Add(given);
                        // The step carries the whole list as settings strings, before and after.
                        doc.AddAndDo(new DoingObj(doc) { doingAction = "Edit Calculated Measures", targetObject = doc, referenceObject1 = doc.CalculatedMeasures.Select(cm => cm.SettingsString()).ToList(), referenceObject2 = after.Select(cm => cm.SettingsString()).ToList() });
                        return true;
                    }
                case "Merge Many Products":
                    {
                        // Parameter1 the property or classification the products are grouped by, Parameter2 the options; MergeManyPlanner picks each group's master.
                        MergeManyPlanner.Plan plan = MergeManyPlanner.Build(doc, p1.Trim(), p2, out _);
                        if (plan == null)
                            return false;
                        // A plan with no changes still returns true, with no step added.
                        if (plan.HasChanges)
                        {
                            // As the merge window's step, with the substitutes' demand for the masters kept for undo.
                            List<ProductObj> masters = plan.Groups.Select(g => g.Master).ToList();
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "Merge Many Products",
                                targetObject = plan.Groups.Select(g => new Tuple<ProductObj, List<Tuple<ProductObj, List<PositionObj>>>>(g.Master, g.Removed.Select(pr => new Tuple<ProductObj, List<PositionObj>>(pr, pr.Positions.ToList())).ToList())).ToList(),
                                referenceObject1 = doc.Products.SelectMany(pr => pr.Substitutes).SelectMany(sb => sb.Substitutes).Where(sv => masters.Contains(sv.Product)).Select(sv => new Tuple<SubstitutionObj.SubstitutionValueObj, double>(sv, sv.transferredDemand)).ToList(),
                                referenceObject2 = new List<Tuple<SubstitutionObj, SubstitutionObj.SubstitutionValueObj, ProductObj>>(),
                                referenceObject3 = plan.Changes });
                        }
                        return true;
                    }
                case "Copy Table Column":
                    {
                        // Parameter1 the focused table's column by its letters as the table's Excel export gives them (A the row headings, B its first column);
                        // Parameter2 the product property or classification each row's products take its text in.
                        TableDefinitionObj table = app.focusTable;
                        // The letters get a row number so ParseAddress can read them: "B" gives
                        // column 2, which is DocumentColumns[0]; column A, or no parse, gives less
                        // than 2 and fails.
                        uint letters = ExcelWriter.ParseAddress(p1.Trim() + "1")?.Column ?? 0;
                        // A blank p2 gives no source rather than ProductSource's Name fallback, so
                        // the command fails.
                        object source = p2.Trim().Length == 0 ? null : ProductSource(doc, p2, "Name");
                        if (table == null || source == null || letters < 2 || letters - 2 >= table.DocumentColumns.Count)
                            return false;
                        TableColumnObj column = table.DocumentColumns[(int)letters - 2];
                        System.Reflection.PropertyInfo property = source as System.Reflection.PropertyInfo;
                        int index = source is int i ? i : -1;
                        // Every product in every row gets an entry with its old value and the
                        // row's cell text; a classification past the end of a product's list gives
                        // null and is dropped, as is any value already equal.
                        List<Tuple<ProductObj, string, string>> values = table.Rows.SelectMany(row => row.records.OfType<ProductObj>().Select(pr => new Tuple<ProductObj, string, string>(pr,
                                property != null ? property.GetValue(pr) as string ?? string.Empty : index < pr.Classifications.Count ? pr.Classifications[index] : null, row.CellOf(column)?.Text ?? string.Empty)))
                            .Where(t => t.Item2 != null && t.Item2 != t.Item3).ToList();
                        // One step covers every change; with none, no step is added and the
                        // command still succeeds.
                        if (values.Count > 0)
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "Copy Table Column to Product Property", index1 = index, referenceObject1 = property, referenceObject2 = values });
                        return true;
                    }
                case "Delete Products":
                case "Code Products":
                    {
                        // Delete Products: Parameter1 the criterion, Parameter2 its condition. Code Products: Parameter1 Classification=Value,
                        // Parameter2 the criterion and condition joined by |.
                        bool delete = action.String1 == "Delete Products";
                        // Delete Products takes the criterion and condition as the two parameters;
                        // Code Products splits p2 at its first '|'.
                        string[] criterion = delete ? new[] { p1, p2 } : p2.Split('|', 2);
                        // "Brand=Acme" gives the heading Brand and the value Acme; only the first
                        // '=' splits.
                        string[] coding = p1.Split('=', 2);
                        int index = delete ? -1 : NamedIndex(doc.ClassificationHeadings, coding[0]);
                        // For Code Products, an unknown heading or a missing '=' fails before
                        // ProductsMeeting runs; a criterion ProductsMeeting can't read also fails.
                        List<ProductObj> products = criterion.Length < 2 || (!delete && (index < 0 || coding.Length < 2)) ? null : ProductsMeeting(app, doc, criterion[0].Trim(), criterion[1].Trim());
                        if (products == null)
                            return false;
                        if (delete && products.Count > 0)
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "Delete Products", targetObject = products.Select(pr => new DoingObj(doc) { doingAction = "Delete Product", targetObject = pr }).ToList() });
                        // Only products whose value differs from the new one are coded, each with
                        // its old value kept.
                        List<(ProductObj, string)> coded = delete ? new List<(ProductObj, string)>() : products.Where(pr => index < pr.Classifications.Count && pr.Classifications[index] != coding[1].Trim()).Select(pr => (pr, pr.Classifications[index])).ToList();
                        if (coded.Count > 0)
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "Code Products", targetObject = coded, index1 = index, doingReference = coding[1].Trim() });
                        return true;
                    }
                case "Load Sales Data":
                    {
                        // Parameter2 the interface's automation parameters, separated by backslashes (e.g. Tesco»Tesco).
                        SalesDataInterfaceObj sdi = app.SalesDataInterfaces.FirstOrDefault(i => i.Name == p1.Trim())
                            ?? app.SalesDataInterfaces.FirstOrDefault(i => string.Equals(i.Name, p1.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (sdi == null)
                            return false;
                        // p2 "A\B \ C" gives [A, B, C]; empty pieces are dropped.
                        sdi.automationParameters = p2.Split('\\').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                        // The parameters are cleared after loading, even when LoadData throws.
                        try { return sdi.LoadData(); }
                        finally { sdi.automationParameters = null; }
                    }
                case "Open PLNX":
                    {
                        string file = SpannerFunctions.FilePathSubstitutions(p1.Trim());
                        return File.Exists(file) && app.OpenDocument(file) != null;
                    }
                case "Check Digit":
                case "Clean Web Text":
                case "IRI2UPC":
                case "Remove Characters":
                    {
                        // Parameter1 a product property, or a classification's name or index; blank the command's own default.
                        object source = ProductSource(doc, p1, action.String1 == "Clean Web Text" ? "Name" : "UPC");
                        if (source == null)
                            return false;
                        DoingObj doing = new DoingObj(doc) { doingAction = action.String1, referenceObject1 = source };
                        if (action.String1 == "Check Digit")
                        {
                            // Parameter2 the lengths (7, 12 ...) that get a check digit; blank for all.
                            doing.referenceObject3 = p2.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(x => int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : -1).Where(n => n > 0).ToList();
                        }
                        else if (action.String1 == "Remove Characters")
                        {
                            // Parameter2 how many, then Start (the default) or End.
                            string[] parts = p2.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            // A missing, unreadable or negative count fails.
                            if (parts.Length == 0 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) || count < 0)
                                return false;
                            doing.index1 = count;
                            // Only a second word of End, in any case, gives End; anything else is
                            // Start.
                            doing.doingReference = parts.Length > 1 && parts[1].Equals("End", StringComparison.OrdinalIgnoreCase) ? "End" : "Start";
                        }
                        doc.AddAndDo(doing);
                        return true;
                    }
                case "Remove Empty Classifications":
                case "Refresh Navigator Sales Data":
                    // For Remove Empty Classifications, a heading counts as empty when every
                    // product's value is blank or missing. Each deletion captures the products'
                    // values, and all of them go into one step.
                    if (action.String1 == "Refresh Navigator Sales Data")
                        doc.RefreshNavigatorSalesData();
                    else
                    {
                        // One deletion for each classification that no product has a value of.
                        List<DoingObj> deletions = Enumerable.Range(0, doc.ClassificationHeadings.Count)
                            .Where(i => doc.Products.All(pr => i >= pr.Classifications.Count || string.IsNullOrWhiteSpace(pr.Classifications[i])))
                            .Select(i => new DoingObj(doc) { doingAction = "Delete Classification", index1 = i, doingReference = doc.ClassificationHeadings[i],
                                referenceObject1 = doc.Products.Select(pr => new Tuple<ProductObj, string>(pr, i < pr.Classifications.Count ? pr.Classifications[i] : string.Empty)).ToList() }).ToList();
                        if (deletions.Count > 0)
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "Remove Empty Classifications", referenceObject1 = deletions });
                    }
                    return true;
                case "Move Classification To":
                    {
                        // Parameter2 the index to move to, or End; done as moves of one place each.
                        int index = NamedIndex(doc.ClassificationHeadings, p1);
                        // End is the last index; a number is used as given and checked against the
                        // list's range below.
                        int target = p2.Trim().Equals("End", StringComparison.OrdinalIgnoreCase) ? doc.ClassificationHeadings.Count - 1
                            : int.TryParse(p2.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int given) ? given : -1;
                        if (index < 0 || target < 0 || target >= doc.ClassificationHeadings.Count)
                            return false;
                        // Moving from 1 to 3 gives Down(1, 2) then Down(2, 3); moving from 3 to 1
                        // gives Up(3, 2) then Up(2, 1).
                        for (; index < target; index++)
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "Move Classification Down", index1 = index, index2 = index + 1 });
                        for (; index > target; index--)
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "Move Classification Up", index1 = index, index2 = index - 1 });
                        return true;
                    }
                case "Visual Render":
                    {
                        // Hardware or Software; with Hardware, Parameter2 seconds after which it goes back to Software.
                        bool software = p1.Trim().Equals("Software", StringComparison.OrdinalIgnoreCase);
                        if (!software && !p1.Trim().Equals("Hardware", StringComparison.OrdinalIgnoreCase))
                            return false;
                        // Software forces software rendering; Hardware restores the default mode.
                        System.Windows.Media.RenderOptions.ProcessRenderMode = software ? System.Windows.Interop.RenderMode.SoftwareOnly : System.Windows.Interop.RenderMode.Default;
                        if (!software && double.TryParse(p2.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) && seconds > 0)
                        {
                            // The timer fires once: it stops itself, forces software rendering and
                            // tells bindings the graphics mode changed.
                            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
                            timer.Tick += (sender, e) =>
                            {
                                timer.Stop();
                                System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                                app.CallPropertyChanged(nameof(app.GraphicsMode));
                                app.CallPropertyChanged(nameof(app.GraphicsModeIndex));
                            };
                            timer.Start();
                        }
                        // Bindings are told at once as well, for both Hardware and Software.
                        app.CallPropertyChanged(nameof(app.GraphicsMode));
                        app.CallPropertyChanged(nameof(app.GraphicsModeIndex));
                        return true;
                    }
                case "Delete Measure":
                    {
                        // The measure is found by code, exactly and then ignoring case, or by
                        // short description.
                        int index = MeasureIndex(doc, p1);
                        if (index < 0)
                            return false;
                        doc.AddAndDo(new DoingObj(doc) { doingAction = "Delete Measure", targetObject = doc.Measures[index], index1 = index });
                        return true;
                    }
                case "Delete Outlet":
                    {
                        int index = NamedIndex(doc.Outlets, p1);
                        if (index < 0)
                            return false;
                        // Each product's sales of the outlet (four for each measure) are kept for undo.
                        int block = 4 * doc.Measures.Count;
                        doc.AddAndDo(new DoingObj(doc) { doingAction = "Delete Outlet", index1 = index, doingReference = doc.Outlets[index],
                            referenceObject1 = doc.Products.Select(pr => new Tuple<ProductObj, List<double>>(pr, pr.Sales.Skip(index * block).Take(block).ToList())).ToList() });
                        return true;
                    }
                case "Move Outlet To":
                case "Move Measure To":
                    {
                        // Parameter2 the index to move to, or End; done as swaps with the neighbour above.
                        bool outlet = action.String1 == "Move Outlet To";
                        int count = outlet ? doc.Outlets.Count : doc.Measures.Count;
                        int index = outlet ? NamedIndex(doc.Outlets, p1) : MeasureIndex(doc, p1);
                        int target = p2.Trim().Equals("End", StringComparison.OrdinalIgnoreCase) ? count - 1
                            : int.TryParse(p2.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int given) ? given : -1;
                        if (index < 0 || target < 0 || target >= count)
                            return false;
                        // Each move swaps a neighbour pair with the Up action. Moving from 3 to 1
                        // swaps (3, 2) then (2, 1). Moving from 1 to 3 swaps (2, 1) then (3, 2),
                        // lifting each following item over the moved one.
                        string swap = outlet ? "Move Outlet Up" : "Move Measure Up";
                        for (int k = index; k > target; k--)
                            doc.AddAndDo(new DoingObj(doc) { doingAction = swap, index1 = k, index2 = k - 1 });
                        for (int k = index + 1; k <= target; k++)
                            doc.AddAndDo(new DoingObj(doc) { doingAction = swap, index1 = k, index2 = k - 1 });
                        return true;
                    }
                case "Merge Products":
                    {
                        // Parameter1 the master product, Parameter2 the product merged into it, each by ID, UPC or name; as the merge window does it.
                        ProductObj Find(string which) => doc.Products.FirstOrDefault(pr => pr.ID == which.Trim()) ?? doc.Products.FirstOrDefault(pr => pr.UPC == which.Trim()) ?? doc.Products.FirstOrDefault(pr => pr.Name == which.Trim());
                        ProductObj master = Find(p1), merged = Find(p2);
                        // Merging a product into itself fails.
                        if (master == null || merged == null || master == merged)
                            return false;
                        doc.AddAndDo(new DoingObj(doc) { doingAction = "Merge Products", targetObject = master,
                            referenceObject1 = new List<Tuple<ProductObj, List<PositionObj>>> { new Tuple<ProductObj, List<PositionObj>>(merged, merged.Positions.ToList()) },
                            referenceObject2 = doc.Products.SelectMany(pr => pr.Substitutes).SelectMany(sb => sb.Substitutes).Where(sv => sv.Product == master).Select(sv => new Tuple<SubstitutionObj.SubstitutionValueObj, double>(sv, sv.transferredDemand)).ToList(),
                            referenceObject3 = new List<Tuple<SubstitutionObj, SubstitutionObj.SubstitutionValueObj, ProductObj>>() });
                        return true;
                    }
                case "Scale Measure":
                    {
                        // Parameter1 a measure (all its sales) or one sales code MEASURE_OUTLET_DURATION_YEAR (duration 1 or 2, year TY or LY).
                        string[] bits = p1.Trim().Split('_');
                        // The first part must name a measure, the code must have one part or four,
                        // and the factor must parse.
                        int measure = MeasureIndex(doc, bits[0]);
                        if (measure < 0 || (bits.Length != 1 && bits.Length != 4) || !double.TryParse(p2.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double factor))
                            return false;
                        // A single measure covers every outlet with both durations and both years;
                        // a full code picks one of each.
                        List<int> outlets = bits.Length == 1 ? Enumerable.Range(0, doc.Outlets.Count).ToList() : new List<int> { NamedIndex(doc.Outlets, bits[1]) };
                        List<int> durations = bits.Length == 1 ? new List<int> { 0, 1 } : new List<int> { bits[2] == "1" ? 0 : bits[2] == "2" ? 1 : -1 };
                        // LY and YA both mean year index 0, TY index 1; any other text fails
                        // below.
                        List<int> years = bits.Length == 1 ? new List<int> { 0, 1 } : new List<int> { bits[3] is "LY" or "YA" ? 0 : bits[3] == "TY" ? 1 : -1 };
                        if (outlets.Contains(-1) || durations.Contains(-1) || years.Contains(-1))
                            return false;
                        // The index is Measures.Count × (outlet × 4 + duration × 2 + year) +
                        // measure: with three measures, measure 1, outlet 2, duration 2 and TY
                        // give 3 × (8 + 2 + 1) + 1 = 34.
                        List<int> indices = (from o in outlets from d in durations from y in years select doc.Measures.Count * (o * 4 + d * 2 + y) + measure).ToList();
                        doc.AddAndDo(new DoingObj(doc) { doingAction = "Scale Measure", referenceObject1 = indices, referenceObject2 = factor });
                        return true;
                    }
                case "Trim":
                case "Left":
                case "Right":
                case "Mid":
                case "Set Text":
                    {
                        // Parameter1 a product property, or a classification's name or index; Parameter2 as each command takes it.
                        object source = p1.Trim().Length == 0 ? null : ProductSource(doc, p1, "Name");
                        if (source == null)
                            return false;
                        string[] numbers = p2.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // A negative number is raised to 0; a missing or unreadable number gives
                        // -1.
                        int first = numbers.Length > 0 && int.TryParse(numbers[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int a) ? Math.Max(0, a) : -1;
                        int second = numbers.Length > 1 && int.TryParse(numbers[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int b) ? Math.Max(0, b) : -1;
                        // Left and Right need one number and Mid needs two; Trim and Set Text need
                        // none.
                        if ((action.String1 is "Left" or "Right" or "Mid" && first < 0) || (action.String1 == "Mid" && second < 0))
                            return false;
                        // On "ABCDEF": Left 2 gives "AB", Right 2 gives "EF", Mid 2 3 gives "CDE",
                        // and Mid 9 1 gives empty. Set Text writes all of p2, spaces included,
                        // whatever the old value was.
                        Func<string, string> change = action.String1 switch
                        {
                            "Trim" => v => v.Trim(),
                            "Left" => v => v[..Math.Min(first, v.Length)],
                            "Right" => v => v[(v.Length - Math.Min(first, v.Length))..],
                            "Mid" => v => first >= v.Length ? string.Empty : v.Substring(first, Math.Min(second, v.Length - first)),
                            _ => v => p2
                        };
                        StringChanges(doc, source, change);
                        return true;
                    }
                case "UPC Length":
                    {
                        // Leading zeros added or taken off to the length; blank for 8 (codes of 8 digits or fewer) or 13.
                        int length = int.TryParse(p1.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0 ? n : 0;
                        // "12345" with a blank length becomes "00012345". A 15-digit code starting
                        // "00" loses those zeros to reach 13. Stripping stops at the first
                        // non-zero digit, so a longer code can stay longer, and a blank code stays
                        // blank.
                        string Fit(string upc)
                        {
                            string code = (upc ?? string.Empty).Trim();
                            int to = length > 0 ? length : code.Length <= 8 ? 8 : 13;
                            if (code.Length == 0) return code;
                            if (code.Length < to) return code.PadLeft(to, '0');
                            while (code.Length > to && code[0] == '0') code = code[1..];
                            return code;
                        }
                        // Only products whose UPC changes are kept, each with its old and new
                        // value.
                        List<Tuple<ProductObj, string, string>> upcs = doc.Products.Select(pr => new Tuple<ProductObj, string, string>(pr, pr.UPC, Fit(pr.UPC))).Where(t => t.Item2 != t.Item3).ToList();
                        if (upcs.Count > 0)
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "UPC Length", referenceObject1 = upcs });
                        return true;
                    }
                case "Copy Product Strings":
                    {
                        object source = ProductSource(doc, p1, "Name"), target = ProductSource(doc, p2, "Name");
                        // Both parameters must be non-blank, because ProductSource reads blank as
                        // Name.
                        if (source == null || target == null || p1.Trim().Length == 0 || p2.Trim().Length == 0)
                            return false;
                        doc.AddAndDo(new DoingObj(doc) { doingAction = "Copy Product Strings", referenceObject1 = source, referenceObject2 = target });
                        return true;
                    }
                case "Concatenate":
                    {
                        // Parameter1 the sources separated by spaces (names with spaces in quotes), Parameter2 the target.
                        List<string> sources = System.Text.RegularExpressions.Regex.Matches(p1, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
                        if (sources.Count == 0 || p2.Trim().Length == 0)
                            return false;
                        doc.AddAndDo(new DoingObj(doc) { doingAction = "Concatenate", referenceObject1 = sources, doingReference = p2.Trim() });
                        return true;
                    }
                case "Times":
                    {
                        // Both times must parse before either is set.
                        if (!int.TryParse(p1.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int time1) || !int.TryParse(p2.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int time2))
                            return false;
                        doc.Time1 = time1;
                        doc.Time2 = time2;
                        return true;
                    }
                case "Add Measure":
                    {
                        // Parameter1 Code \ Short Description \ Long Description \ Hide \ Calculation String \ Criteria \ Preset Value
                        // (<backSlash> for a backslash in a field); Parameter2 the number formats, Description \ Format \ Scale each, or a lone format such as N0.
                        string[] fields = Fields(p1);
                        // A code and a short description are required.
                        string code = fields.ElementAtOrDefault(0)?.Trim() ?? string.Empty;
                        if (code.Length == 0 || string.IsNullOrWhiteSpace(fields.ElementAtOrDefault(1)))
                            return false;
                        static string E(string x) => (x ?? string.Empty).Trim().Replace("|", "<pipe>");
                        string[] formats = Fields(p2);
                        if (formats.Length == 1 && formats[0].Trim().Length > 0)
                            formats = new[] { SpannerLanguage.Default, formats[0], "1" };
                        // Formats come in triples; leftover fields are ignored.
                        int formatCount = formats.Length / 3;
                        // The line holds code, short description, long description, Y or N for
                        // Hide (only "True" in any case gives Y), calculation (field 4), preset
                        // value (field 6), the format count, the formats, then "0".
                        List<string> settings = new List<string> { E(code), E(fields[1]), E(fields.ElementAtOrDefault(2)),
                            string.Equals(fields.ElementAtOrDefault(3)?.Trim(), "True", StringComparison.OrdinalIgnoreCase) ? "Y" : "N",
                            E(fields.ElementAtOrDefault(4)), E(fields.ElementAtOrDefault(6)), formatCount.ToString(CultureInfo.InvariantCulture) };
                        settings.AddRange(formats.Take(formatCount * 3).Select(E));
                        settings.Add("0");
                        string line = string.Join("|", settings);
                        // A measure with the same code is edited in place, with its old settings
                        // kept; otherwise the new one goes at the end.
                        int existing = doc.Measures.ToList().FindIndex(m => m.Code == code);
                        if (existing >= 0)
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "Edit Measure", index1 = existing, referenceObject1 = doc.Measures[existing].SettingsString(), referenceObject2 = line });
                        else
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "Add Measure", index1 = doc.Measures.Count, referenceObject1 = line });
                        return true;
                    }
                case "Add Default Classifications":
                    // Each default's heading is the text before its first '|'. Blank and repeated
                    // headings are skipped, and each missing one is added at the end as its own
                    // step.
                    foreach (string name in (Properties.Settings.Default.Classifications?.OfType<string>() ?? Enumerable.Empty<string>()).Select(c => c.Split('|')[0].Trim()).Where(c => c.Length > 0).Distinct().ToList())
                        if (!doc.ClassificationHeadings.Contains(name))
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "Add Classification", index1 = doc.ClassificationHeadings.Count, doingReference = name });
                    return true;
                case "Add Default Measures":
                    // Each setting is a measure's line, led by its code; a measure already in the document is left as it is.
                    foreach (string line in (Properties.Settings.Default.Measures?.OfType<string>() ?? Enumerable.Empty<string>()).Where(l => !string.IsNullOrWhiteSpace(l)).ToList())
                        if (!doc.Measures.Any(m => m.Code == line.Split('|')[0]))
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "Add Measure", index1 = doc.Measures.Count, referenceObject1 = line });
                    return true;
                case "Add Default Calculated Measures":
                    {
                        // Each setting is a calculated measure's line; one with the code of a document's calculated measure replaces it.
                        List<string> before = doc.CalculatedMeasures.Select(cm => cm.SettingsString()).ToList();
                        // All defaults are merged by code into a copy of the list, and one step
                        // swaps the whole list, even when nothing changed.
                        List<CalculatedMeasureObj> after = doc.CalculatedMeasures.ToList();
                        foreach (CalculatedMeasureObj given in (Properties.Settings.Default.CalculatedMeasures?.OfType<string>() ?? Enumerable.Empty<string>()).Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => new CalculatedMeasureObj(l) { Doc = doc }).ToList())
                        {
                            int at = after.FindIndex(cm => cm.Code == given.Code);
                            if (at >= 0) after[at] = given;
                            else after.Add(given);
                        }
                        doc.AddAndDo(new DoingObj(doc) { doingAction = "Edit Calculated Measures", targetObject = doc, referenceObject1 = before, referenceObject2 = after.Select(cm => cm.SettingsString()).ToList() });
                        return true;
                    }
                case "Add Default Movement":
                    {
                        // Each setting is a movement's line: measure code|outlet|duration|year; one whose measure the document lacks is left out.
                        List<Tuple<string, string, int, string>> movements = (Properties.Settings.Default.Movement?.OfType<string>() ?? Enumerable.Empty<string>())
                            .Select(l => l.Split('|')).Where(f => f.Length >= 4 && doc.Measures.Any(m => m.Code == f[0]))
                            .Select(f => new Tuple<string, string, int, string>(f[0], f[1], int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int t) ? t : 1, f[3])).ToList();
                        // A duration that doesn't parse is taken as 1; a line with fewer than four
                        // fields is dropped, as is one naming a measure the document lacks.
                        if (movements.Count > 0)
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "Add Movement Protocol", referenceObject1 = movements });
                        return true;
                    }
                case "Colour Products":
                    {
                        // A colour as WPF reads it (a name or #AARRGGBB), for every product; blank the average colour of each product's main image.
                        string colour = null;
                        if (p1.Trim().Length > 0)
                        {
                            // Text WPF can't read fails; a valid colour is stored in
                            // Color.ToString form, such as "#FFFF0000" for Red.
                            try { colour = ((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(p1.Trim())).ToString(); }
                            catch { return false; }
                        }
                        // Each product takes the given colour, else its main image's average, else
                        // keeps its own; unchanged products are left out.
                        List<Tuple<ProductObj, string, string>> colours = doc.Products.Select(pr => new Tuple<ProductObj, string, string>(pr, pr.Colour, colour ?? AverageColour(pr.MainImage) ?? pr.Colour)).Where(t => t.Item2 != t.Item3).ToList();
                        if (colours.Count > 0)
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "Colour Products", referenceObject1 = colours });
                        return true;
                    }
                case "Scale Document":
                    {
                        // The ratio must be a finite number above zero.
                        if (!double.TryParse(p1.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double ratio) || !double.IsFinite(ratio) || ratio <= 0)
                            return false;
                        doc.AddAndDo(new DoingObj(doc) { doingAction = "Scale Document", referenceObject1 = ratio });
                        return true;
                    }
                case "Target Capacity":
                    {
                        // Parameter1 "1.25 * CaseCount > 1": the stock is the number times the product's count (Units one), rounded up, for
                        // products whose count meets the comparison after it, as Delete Products reads one (none: every product).
                        string[] halves = p1.Split(" *");
                        // "1.25 * CaseCount > 1" splits into "1.25" and "CaseCount > 1", so rest
                        // is [CaseCount, >, 1].
                        string[] rest = halves.Length == 2 ? halves[1].Split(' ', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
                        // The count word is matched ignoring case; any other word leaves count
                        // null and the command fails.
                        string count = rest.Length == 0 ? null : new[] { "CaseCount", "TrayCount", "OtherCount", "Units" }.FirstOrDefault(c => string.Equals(c, rest[0], StringComparison.OrdinalIgnoreCase));
                        // A count word alone takes every product; otherwise the rest, here "> 1",
                        // goes to ProductsMeeting with the count as the property.
                        HashSet<ProductObj> meeting = count == null ? null : rest.Length == 1 ? doc.Products.ToHashSet() : ProductsMeeting(app, doc, count, string.Join(" ", rest.Skip(1)))?.ToHashSet();
                        string which = p2.Trim().Length == 0 ? "LinearFacings" : p2.Trim();
                        // Blank p2 means LinearFacings; only LinearFacings and MaxBack are
                        // accepted.
                        System.Reflection.PropertyInfo property = new[] { "LinearFacings", "MaxBack" }.Where(n => string.Equals(n, which, StringComparison.OrdinalIgnoreCase)).Select(n => typeof(PositionObj).GetProperty(n)).FirstOrDefault();
                        if (pln == null || meeting == null || property == null || !double.TryParse(halves[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double times))
                            return false;
                        var changes = new List<Tuple<PositionObj, int, int>>();
                        // Only positions of this planogram that already have facings and whose
                        // product qualifies are changed.
                        foreach (PositionObj psn in pln.Fittings.SelectMany(ft => ft.Positions).Where(psn => psn.LinearFacings > 0 && meeting.Contains(psn.Product)))
                        {
                            // With 1.25 and a case count of 12, the stock is Ceiling(15.0) = 15;
                            // Units multiplies by 1.
                            int stock = (int)Math.Ceiling(times * count switch { "CaseCount" => psn.Product.CaseCount, "TrayCount" => psn.Product.TrayCount, "OtherCount" => psn.Product.OtherCount, _ => 1 });
                            // The position works out the facings or depth needed for that stock; a
                            // position already there is left out.
                            int old = (int)property.GetValue(psn), now = property.Name == "MaxBack" ? psn.MinimumBack(stock) : psn.MinimumFacings(stock);
                            if (now != old)
                                changes.Add(new Tuple<PositionObj, int, int>(psn, old, now));
                        }
                        if (changes.Count > 0)
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "Target Capacity", targetObject = changes, referenceObject1 = property });
                        return true;
                    }
                case "Move Shelf":
                case "Move Fitting":
                    {
                        // Up or Down a notch, Lowest the lowest notch it can go to, or a physical measurement (e.g. 100mm) for its height.
                        List<FittingObj> fittings = selected.OfType<FittingObj>().Where(ft => action.String1 == "Move Fitting" || ft.FittingType == "Shelf").ToList();
                        string where = p1.Trim();
                        long height = app.PhysicalMeasurementToSpannerMeasurement(where);
                        // Up, Down and Lowest need no measurement; any other text must convert to
                        // a height above zero.
                        if (fittings.Count == 0 || (where is not ("Up" or "Down" or "Lowest") && height <= 0))
                            return false;
                        foreach (FittingObj ft in fittings)
                        {
                            // Up and Down move one notch directly on the fitting, with Down
                            // passing true.
                            if (where == "Up" || where == "Down")
                                ft.ChangeNotch(where == "Down");
                            else if (where == "Lowest")
                                for (long before = long.MinValue; before != ft.Y && ft.Y > 0; )
                                {
                                    // Lowest keeps moving down until Y stops changing or reaches
                                    // zero or below.
                                    before = ft.Y;
                                    ft.ChangeNotch(true);
                                }
                            else
                                doc.AddAndDo(new DoingObj(doc) { doingAction = "Change Position", doingReference = "Y", long1 = ft.Y, long2 = height, targetObject = ft });
                        }
                        return true;
                    }
                case "Other Merch Positions":
                    {
                        // The unit positions the 3D export would convert (Parameter1 text in their product name, blank all) of the planograms
                        // named in Parameter2 (separated by |, blank the selected one) take the style Other: one step for each planogram, in one step.
                        List<string> names = p2.Split('|').Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
                        // Blank p2 takes the selected planogram; names that match no planogram are
                        // ignored.
                        List<PlanogramObj> plans = names.Count > 0 ? doc.Planograms.Where(plan => names.Contains(plan.Name)).ToList() : pln == null ? new List<PlanogramObj>() : new List<PlanogramObj> { pln };
                        if (plans.Count == 0)
                            return false;
                        // Contains with an empty string is true, so blank p1 takes every unit
                        // position; planograms without matches get no step.
                        List<DoingObj> doings = plans.Select(plan => (plan, positions: Planogram3DModelExport.UnitPositions(plan).Where(psn => psn.Product.Name.Contains(p1.Trim(), StringComparison.OrdinalIgnoreCase)).ToList()))
                            .Where(pp => pp.positions.Count > 0).Select(pp => pp.plan.PositionsMerchStyleDoing(pp.positions, "Other")).ToList();
                        if (doings.Count > 0)
                            doc.AddAndDo(new DoingObj(doc) { doingAction = "Other Merch Positions", referenceObject1 = doings });
                        return true;
                    }
                case "Images":
                    {
                        // On, Off, or blank to toggle.
                        string state = p1.Trim();
                        if (state.Length > 0 && !state.Equals("On", StringComparison.OrdinalIgnoreCase) && !state.Equals("Off", StringComparison.OrdinalIgnoreCase))
                            return false;
                        // Blank flips the current state; On and Off, in any case, set it.
                        doc.ShowImages = state.Length == 0 ? !doc.ShowImages : state.Equals("On", StringComparison.OrdinalIgnoreCase);
                        return true;
                    }
                case "Remove Unused Products":
                    doc.RemoveUnusedProducts();
                    return true;
                case "Load Images":
                    // AutomationLoadImagesMode maps p1 to a mode; anything it returns outside
                    // these cases fails.
                    switch (AppObj.AutomationLoadImagesMode(p1))
                    {
                        case "Missing": doc.LoadMissingProductImages(); return true;
                        case "Positions Missing": doc.LoadImagesForPositionsOnly(true); return true;
                        case "Reload": doc.ReLoadProductImages(); return true;
                        case "Reload Positions": doc.LoadImagesForPositionsOnly(false); return true;
                        case "Product by Product": doc.ProductByProductSearch(false); return true;
                        case "Positions Product by Product": doc.ProductByProductSearch(true); return true;
                        case "Clear": doc.ClearAllImages(); return true;
                        default: return false;
                    }
                default:
                    return false;
            }
        }

        /// <summary>Selects a planogram, a product, or an object of a planogram (selecting its planogram first); false for nothing.</summary>
        private static bool Select(DocumentObj doc, object item)
        {
            // Null, or a physical object without a planogram, falls to the default case and
            // returns false.
            switch (item)
            {
                case PlanogramObj plan:
                    doc.SelectedPlanogram = plan;
                    return true;
                case ProductObj product:
                    doc.SelectProduct(product, false);
                    return true;
                case PhysicalObj obj when obj.Planogram != null:
                    // The planogram is selected and cleared before the object is selected, so it
                    // ends as the only selection.
                    doc.SelectedPlanogram = obj.Planogram;
                    obj.Planogram.DeSelectAll();
                    obj.Planogram.SelectObject(obj);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A filter's values (values separated by |, led by '≠' or '!' to leave them out, or '=' to keep them) that are among
        /// the values given, in their own spelling; leaveOut says which way.
        /// </summary>
        private static List<string> FilterValues(string parameter, IEnumerable<string> values, out bool leaveOut)
        {
            // Only ≠ or ! leaves values out; a leading = is dropped but keeps them in.
            string text = (parameter ?? string.Empty).Trim();
            leaveOut = text.StartsWith('≠') || text.StartsWith('!');
            List<string> known = values.Select(v => v ?? string.Empty).Distinct().ToList();
            // "≠red|Blue|red" with known ["Red", "Blue"] gives ["Red", "Blue"] and leaveOut true;
            // unknown values are dropped, and repeats removed.
            return text.TrimStart('≠', '!', '=').Split('|').Select(v => v.Trim()).Where(v => v.Length > 0)
                .Select(v => known.FirstOrDefault(k => k == v) ?? known.FirstOrDefault(k => string.Equals(k, v, StringComparison.OrdinalIgnoreCase)))
                .Where(v => v != null).Distinct().ToList();
        }

        /// <summary>
        /// What a product command works on: a product's text property (its name, spaces aside, ignoring case), else a
        /// classification by name or index (its index); blank gives the property named by fallback. Null for neither.
        /// </summary>
        private static object ProductSource(DocumentObj doc, string parameter, string fallback)
        {
            string text = (parameter ?? string.Empty).Trim();
            // Only writable string properties count, compared with spaces removed and case
            // ignored, so "Name" and "n a m e" match alike.
            System.Reflection.PropertyInfo property = typeof(ProductObj).GetProperties()
                .FirstOrDefault(pi => pi.PropertyType == typeof(string) && pi.CanWrite && string.Equals(pi.Name, text.Length == 0 ? fallback : text.Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase));
            if (property != null)
                return property;
            int index = NamedIndex(doc.ClassificationHeadings, text);
            // A classification comes back as its index boxed in an int, which callers tell apart
            // from a property with a type test.
            return index >= 0 ? index : null;
        }

        /// <summary>
        /// The products that meet a criterion and its condition, as Delete Products reads them: a classification (name or index) and its value;
        /// a product property and its value (True/False, text, or a number or dimension in the user's unit led by =, ≠, >, <, >=, <=); or a
        /// sales code MEASURE_OUTLET_DURATION_YEAR (outlet an index or name, OU or CH the selected planogram's, * every one, or several
        /// joined by +; duration 1, 2 or *; year TY, YA or *) and a comparison every value passes (led by any: one of them). Null for none of these.
        /// </summary>
        private static List<ProductObj> ProductsMeeting(AppObj app, DocumentObj doc, string criterion, string condition)
        {
            // A classification is tried first, so a heading named like a property wins over the
            // property.
            int classification = NamedIndex(doc.ClassificationHeadings, criterion);
            if (classification >= 0)
                return doc.Products.Where(pr => classification < pr.Classifications.Count && string.Equals(pr.Classifications[classification] ?? string.Empty, condition, StringComparison.OrdinalIgnoreCase)).ToList();
            // The "any" prefix counts only for four-part sales codes; "any > 5" leaves "> 5".
            bool any = criterion.Split('_').Length == 4 && condition.StartsWith("any", StringComparison.OrdinalIgnoreCase);
            string text = any ? condition[3..].Trim() : condition;
            // The operator is the run of leading =≠!<> characters: ">=10" gives ">=" and "10".
            // Compare reads any unknown operator, "=" or none included, as equality.
            string op = new string(text.TakeWhile(c => "=≠!<>".Contains(c)).ToArray());
            string value = text[op.Length..].Trim();
            static bool Compare(double a, string op, double b) => op switch { "<" => a < b, ">" => a > b, "<=" => a <= b, ">=" => a >= b, "≠" or "!=" => a != b, _ => a == b };
            // Any property without index parameters is a candidate, matched with spaces removed
            // and case ignored.
            System.Reflection.PropertyInfo property = typeof(ProductObj).GetProperties().FirstOrDefault(pi => pi.GetIndexParameters().Length == 0 && string.Equals(pi.Name, criterion.Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase));
            if (property != null)
            {
                bool not = op is "≠" or "!=";
                // A bool needs True or False as its value, else the result is null; ≠ or !=
                // inverts the test.
                if (property.PropertyType == typeof(bool))
                    return bool.TryParse(value, out bool b) ? doc.Products.Where(pr => ((bool)property.GetValue(pr) == b) != not).ToList() : null;
                // Text is compared ignoring case, and only ≠ or != inverts it; < or > behave as
                // equality here.
                if (property.PropertyType == typeof(string))
                    return doc.Products.Where(pr => string.Equals(property.GetValue(pr) as string ?? string.Empty, value, StringComparison.OrdinalIgnoreCase) != not).ToList();
                // A size's conversion gives 0 for text that isn't a number; a number, in any unit, gives a size other than 0 once its zeros are ones.
                double given = property.PropertyType == typeof(long) ? (app.PhysicalMeasurementToSpannerMeasurement(value.Replace('0', '1')) != 0 ? app.PhysicalMeasurementToSpannerMeasurement(value) : double.NaN) : double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : double.NaN;
                // Only long, int and double properties can be compared; other types, or a value
                // that didn't convert, give null.
                return double.IsNaN(given) || !(property.PropertyType == typeof(long) || property.PropertyType == typeof(int) || property.PropertyType == typeof(double)) ? null
                    : doc.Products.Where(pr => Compare(Convert.ToDouble(property.GetValue(pr), CultureInfo.InvariantCulture), op, given)).ToList();
            }
            // Any criterion that is neither a classification nor a property must be a four-part
            // sales code naming a known measure, and the value must parse.
            string[] bits = criterion.Split('_');
            int measure = bits.Length == 4 ? MeasureIndex(doc, bits[0]) : -1;
            if (measure < 0 || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double limit))
                return null;
            PlanogramObj pln = doc.SelectedPlanogram;
            // OU and CH use the selected planogram's index when it is 0 or more, else the
            // document's default; "0+North" gives outlet 0 and the outlet named North.
            List<int> outlets = bits[1] == "*" ? Enumerable.Range(0, doc.Outlets.Count).ToList()
                : bits[1] == "OU" ? new List<int> { pln != null && pln.SelectedOutletIndex >= 0 ? pln.SelectedOutletIndex : doc.DefaultSelectedOutletIndex }
                : bits[1] == "CH" ? new List<int> { pln != null && pln.SelectedChannelIndex >= 0 ? pln.SelectedChannelIndex : doc.DefaultSelectedChannelIndex }
                : bits[1].Split('+').Select(o => NamedIndex(doc.Outlets, o)).ToList();
            // * covers both durations and both years; anything but 1, 2, TY, YA or LY fails.
            List<int> durations = bits[2] == "*" ? new List<int> { 0, 1 } : new List<int> { bits[2] == "1" ? 0 : bits[2] == "2" ? 1 : -1 };
            List<int> years = bits[3] == "*" ? new List<int> { 0, 1 } : new List<int> { bits[3] is "LY" or "YA" ? 0 : bits[3] == "TY" ? 1 : -1 };
            if (outlets.Contains(-1) || durations.Contains(-1) || years.Contains(-1))
                return null;
            // The same index layout as Scale Measure: Measures.Count × (outlet × 4 + duration × 2
            // + year) + measure.
            List<int> indices = (from o in outlets from du in durations from y in years select doc.Measures.Count * (o * 4 + du * 2 + y) + measure).ToList();
            // Without any, every index must pass; with any, one is enough. An index beyond a
            // product's sales array fails that index.
            Func<ProductObj, bool> meets = pr => (any ? indices.Any(i => i < pr.Sales.Length && Compare(pr.Sales[i], op, limit)) : indices.All(i => i < pr.Sales.Length && Compare(pr.Sales[i], op, limit)));
            return doc.Products.Where(meets).ToList();
        }

        /// <summary>A parameter's fields, separated by backslashes, with "&lt;backSlash&gt;" for a backslash within a field.</summary>
        private static string[] Fields(string parameter) =>
            (parameter ?? string.Empty).Split('\\').Select(f => f.Replace("<backSlash>", "\\")).ToArray();

        /// <summary>Changes each product's value of a text property or classification as change says, as one undo step.</summary>
        private static void StringChanges(DocumentObj doc, object source, Func<string, string> change)
        {
            // Each change holds the product, property, classification index, old value and new
            // value.
            var changes = new List<Tuple<ProductObj, System.Reflection.PropertyInfo, int, string, string>>();
            foreach (ProductObj pr in doc.Products)
            {
                System.Reflection.PropertyInfo property = source as System.Reflection.PropertyInfo;
                int index = source is int i ? i : -1;
                // For a property the index is -1 and never skips; for a classification, products
                // whose list is too short are passed over.
                if (index >= pr.Classifications.Count)
                    continue;
                // A null value counts as empty, so Trim on a null property records no change.
                string old = property != null ? property.GetValue(pr) as string ?? string.Empty : pr.Classifications[index] ?? string.Empty;
                string now = change(old);
                if (now != old)
                    changes.Add(new Tuple<ProductObj, System.Reflection.PropertyInfo, int, string, string>(pr, property, index, old, now));
            }
            // All changes form one step under the Classifications Import action, with their count
            // in index1.
            if (changes.Count > 0)
                doc.AddAndDo(new DoingObj(doc) { doingAction = "Classifications Import", referenceObject1 = changes, index1 = changes.Count });
        }

        /// <summary>The average colour of an image's opaque pixels, as a colour string; null for no image.</summary>
        private static string AverageColour(System.Windows.Media.Imaging.BitmapSource image)
        {
            if (image == null)
                return null;
            // The image is converted to Bgra32 so each pixel is four bytes in blue, green, red,
            // alpha order.
            var bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            // The stride is the width times four, with no padding.
            byte[] pixels = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
            bgra.CopyPixels(pixels, bgra.PixelWidth * 4, 0);
            long b = 0, g = 0, r = 0, n = 0;
            // Only pixels with alpha above 127 count toward the average.
            for (int i = 0; i < pixels.Length; i += 4)
                if (pixels[i + 3] > 127) { b += pixels[i]; g += pixels[i + 1]; r += pixels[i + 2]; n++; }
            // Each channel is an integer average; an image with no such pixels gives null.
            return n == 0 ? null : System.Windows.Media.Color.FromRgb((byte)(r / n), (byte)(g / n), (byte)(b / n)).ToString();
        }

        /// <summary>Where a measure stands, by its code (exactly, else ignoring case) or its short description; -1 for neither.</summary>
        private static int MeasureIndex(DocumentObj doc, string parameter)
        {
            string text = (parameter ?? string.Empty).Trim();
            // An exact code match wins, then a code match ignoring case, then a short description
            // ignoring case.
            int index = doc.Measures.ToList().FindIndex(m => m.Code == text);
            if (index < 0)
                index = doc.Measures.ToList().FindIndex(m => string.Equals(m.Code, text, StringComparison.OrdinalIgnoreCase));
            return index >= 0 ? index : doc.Measures.ToList().FindIndex(m => string.Equals(m.ShortDescription, text, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Where a name (exactly, else ignoring case) or an index from 0 stands in a list; -1 for neither.</summary>
        private static int NamedIndex(IList<string> names, string parameter)
        {
            string text = (parameter ?? string.Empty).Trim();
            // An exact name wins, then a name ignoring case, and only then a number, so a heading
            // named "3" is found ahead of index 3.
            int index = names.IndexOf(text);
            if (index < 0)
                index = names.ToList().FindIndex(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
            // A number outside 0..Count-1 gives -1.
            if (index < 0 && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int at) && at >= 0 && at < names.Count)
                index = at;
            return index;
        }

        /// <summary>
        /// Adds the preset that Parameter1 names (an index or a name in the settings list, blank the first, -1 none)
        /// through the planogram's own Add method, which records the undo and selects what it added.
        /// </summary>
        private static bool Preset(PlanogramObj pln, System.Collections.Specialized.StringCollection presets, string parameter, Action<int> add)
        {
            if (pln == null || add == null)
                return false;
            string text = parameter.Trim();
            int index;
            // Blank means 0, the first preset.
            if (text.Length == 0)
                index = 0;
            else if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
            {
                // Each preset's name is the text before its first '|', matched ignoring case; an
                // unknown name fails.
                List<string> names = (presets?.OfType<string>() ?? Enumerable.Empty<string>()).Select(s => s.Split('|')[0]).ToList();
                index = names.FindIndex(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                    return false;
            }
            // A number is passed on as given, -1 included, with no range check.
            add(index);
            return true;
        }
    }
}
