/*
 * Manages which planogram objects are selected and keeps the related views in step: the drawn
 * highlights, the 3D selectors, the primary selection in SelectedObject and the product list's
 * SelectedInList flags. Selecting and deselecting are the core steps; delete, shift-select and
 * select-all are built on them. The file also turns the plan into pipe-delimited property and
 * summary strings and counts how many products have sales data. It also places the camera over
 * chest and table fittings, and clears or rebuilds 3D content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using SharpGLTF.Schema2;

namespace Spanner2
{
    public partial class PlanogramObj: INotifyPropertyChanged
    {
        #region Actions on Objects

        /// <summary>
        /// Acts only when exactly one object is selected. It picks a neighbour to select next,
        /// records the delete as a DoingObj passed to the document, resizes the plan and then
        /// selects that neighbour.
        /// </summary>
        public void DeleteSelectedObject()
        {
            if (SelectedObjects.Count == 1)
            {
                PhysicalObj obj = SelectedObjects[0];
                PhysicalObj? makeSelected = null;

                // Deselecting first removes the object's highlight drawings and 3D selectors
                // before it is deleted. The false flag does nothing here, because no other
                // selected object is left to promote.
                DeSelectObject(obj, false);

                string objTypeLabel;
                int objIndex;
                switch (obj.typeIndex)
                {
                    case PhysicalObj.TypeIndexBay:
                        objTypeLabel = "Bay";
                        objIndex = (obj as BayObj)!.Planogram!.Bays.IndexOf((obj as BayObj)!);
                        if (Bays.Count > 1)
                        {
                            // The bay before the deleted one is chosen, or the next bay when the
                            // first bay is deleted.
                            if (objIndex > 0) makeSelected = Bays[objIndex - 1];
                            else makeSelected = Bays[objIndex + 1];
                        }
                        break;
                    case PhysicalObj.TypeIndexFitting:
                        objTypeLabel = (obj as FittingObj).FittingType;
                        objIndex = (obj as FittingObj)!.Planogram!.Fittings.IndexOf((obj as FittingObj)!);

                        if (Fittings.Count > 1)
                        {
                            List<FittingObj> includeShelves = Fittings.Where(ft => ft != (obj as FittingObj)).ToList();
                            // Fittings with the same X and Width are treated as one column.
                            if (includeShelves.Any(ft => ft.X == obj.X && ft.Width == obj.Width))
                            {
                                IEnumerable<FittingObj> directlyAffected = includeShelves.Where(ft => ft.X == obj.X && ft.Width == obj.Width);
                                // In a column, the nearest fitting below is preferred, and
                                // otherwise the nearest above. For example, deleting a shelf at
                                // Y=100 with column neighbours at Y=40 and Y=160 picks Y=40, a gap
                                // of 60.
                                if (directlyAffected.Any(ft => ft.Y < obj.Y)) makeSelected = directlyAffected.Where(ft => ft.Y < obj.Y).OrderBy(ft => obj.Y - ft.Y).First();
                                else makeSelected = directlyAffected.OrderBy(ft => ft.Y - obj.Y).First();
                            }
                            else
                            {
                                // When no fitting shares the column, the other fitting with the
                                // smallest summed X and Y distance is chosen.
                                makeSelected = includeShelves.OrderBy(ft => Math.Abs(ft.Y - obj.Y) + Math.Abs(ft.X - obj.X)).First();
                            }
                        }
                        break;
                    case PhysicalObj.TypeIndexPosition:
                        objTypeLabel = "Position";
                        objIndex = (obj as PositionObj)!.Fitting!.Positions.IndexOf((obj as PositionObj)!);
                        if ((obj as PositionObj)!.Fitting!.Positions.Count > 1)
                        {
                            List<PositionObj> includePositions = (obj as PositionObj)!.Fitting!.Positions.Where(psn => psn != (obj as PositionObj)).ToList();
                            // Only positions on the same fitting are considered. The nearest one
                            // to the left by MidX is preferred, and otherwise the nearest one to
                            // the right.
                            if (includePositions.Any(psn => psn.MidX < obj.MidX)) makeSelected = includePositions.Where(psn => psn.MidX < obj.MidX).OrderBy(psn => obj.MidX - psn.MidX).First();
                            else makeSelected = includePositions.OrderBy(psn => psn.MidX - obj.MidX).First();
                        }
                        break;
                    case 4:
                        objTypeLabel = "Point_of_Sale";
                        objIndex = (obj as PointOfSaleObj)!.Planogram!.PointsOfSale.IndexOf((obj as PointOfSaleObj)!);
                        if (PointsOfSale.Count > 1)
                        {
                            // The nearest other point of sale is chosen by the summed distance
                            // between centres on all three axes. The Z centre is Z plus half of
                            // Depth.
                            makeSelected = PointsOfSale.Where(ps => ps != (obj as PointOfSaleObj)).OrderBy(ps => Math.Abs(ps.MidX - obj.MidX) + Math.Abs(ps.MidY - obj.MidY) + Math.Abs(ps.Z + ps.Depth / 2 - obj.Z - obj.Depth / 2)).First();
                        }
                        break;
                    default:
                        objTypeLabel = string.Empty;
                        objIndex = 0;
                        break;
                }

                // index1 keeps the object's position in its owning list before removal.
                DoingObj dngObj = new DoingObj(Doc)
                {
                    doingAction = "Delete " + objTypeLabel,
                    targetObject = obj,
                    index1 = objIndex,
                    doingReference = Doc.App!.DescribeObject(obj),
                };
                doc.AddAndDo(dngObj);

                ReSize();

                // The replacement is selected only after the delete and the resize.
                if (makeSelected != null) SelectObject(makeSelected);
            }
        }

        /// <summary>
        /// Extends the selection from the first selected object, the anchor, to obj. When both are
        /// the same type, every object of that type overlapping their combined bounding box is
        /// selected. When the types differ, only the anchor and obj end up selected.
        /// </summary>
        public void ShiftSelect(PhysicalObj obj)
        {
            if (SelectedObjects.Count == 0)
            {
                SelectObject(obj);
                return;
            }
            List<PhysicalObj> newSelection = new List<PhysicalObj>();
            if (SelectedObjects[0].typeIndex == obj.typeIndex)
            {
                // The box is built from the encapsulate rectangles of the anchor and the clicked
                // object.
                double lowY = Math.Min(SelectedObjects[0].encapsulate!.Y, obj.encapsulate!.Y);
                double hiY = Math.Max(SelectedObjects[0].encapsulate!.Y2, obj.encapsulate!.Y2);
                double leftX = Math.Min(SelectedObjects[0].encapsulate!.X, obj.encapsulate!.X);
                double rightX = Math.Max(SelectedObjects[0].encapsulate!.X2, obj.encapsulate!.X2);

                switch (obj.typeIndex)
                {
                    case PhysicalObj.TypeIndexBay:
                        newSelection.AddRange(Bays.Where(b => b.Y + b.Height >= lowY && b.Y <= hiY && b.encapsulate!.X2 >= leftX && b.encapsulate!.X <= rightX));
                        break;
                    case PhysicalObj.TypeIndexFitting:
                        newSelection.AddRange(Fittings.Where(ft => ft.Y + ft.Height >= lowY && ft.Y <= hiY && ft.encapsulate!.X2 >= leftX && ft.encapsulate!.X <= rightX));
                        break;
                    case PhysicalObj.TypeIndexPosition:
                        // Positions are matched by whether their vertical midpoint lies in the
                        // box, not by vertical overlap. They are gathered across all fittings.
                        newSelection.AddRange(Fittings.SelectMany(ft => ft.Positions).Where(psn => psn.MidY >= lowY && psn.MidY <= hiY && psn.encapsulate!.X2 >= leftX && psn.encapsulate!.X <= rightX));
                        break;
                    case 4:
                        newSelection.AddRange(PointsOfSale.Where(ps => ps.Y + ps.Height >= lowY && ps.Y <= hiY && ps.encapsulate!.X2 >= leftX && ps.encapsulate!.X <= rightX));
                        break;
                }
            }
            // The anchor and obj are always kept, even if they fall outside the box test.
            if (!newSelection.Contains(SelectedObjects[0])) newSelection.Add(SelectedObjects[0]);
            if (!newSelection.Contains(obj)) newSelection.Add(obj);
            // Objects outside the new range are removed before new ones are added. The anchor is
            // never removed, so it stays the reference for the next shift-click.
            foreach (PhysicalObj unsel in SelectedObjects.Where(obj => !newSelection.Contains(obj)).ToList()) DeSelectObject(unsel, false);
            foreach (PhysicalObj nusel in newSelection.Where(obj => !SelectedObjects.Contains(obj)).ToList()) SelectObject(nusel);
        }

        /// <summary>
        /// Does nothing for an object that is already selected, so repeated calls add no duplicate
        /// drawings.
        /// </summary>
        public void SelectObject(PhysicalObj obj)
        {
            if (!SelectedObjects.Contains(obj))
            {
                // Adds eight front-on highlight drawings for the object, with indices -1 down to
                // -8. DeSelectObject removes them all by matching the object.
                for (int i = -1; i > -9; i--) FrontOnDrawings.Add(new FrontOnDrawingObj(obj, i));

                // The first object selected into an empty selection becomes the primary selection.
                if (SelectedObjects.Count == 0) SelectedObject.Add(obj);

                SelectedObjects.Add(obj);

                // The 3D selector is built only once 3D is initialised. Clear3D resets that state.
                if (is3DInitialised) Selector3D(obj);

                FormatPointOfSaleResize();

                ProductsSelectedConsistentWithPositions();

                obj.PhysicalObjectCallPropertyChanged("IsSelectedObject");
                CallPropertyChanged("SelectionDescription");

                // A substitutes highlight follows the selected product.
                if (obj is PositionObj selectedPosition && selectedPosition.Product != null) SubstitutionHighlight.SelectionChanged(selectedPosition.Product);
            }
        }

        /// <summary>
        /// Extends the selection to every object of the primary selection's type. It does nothing
        /// when nothing is selected.
        /// </summary>
        public void SelectAll()
        {
            if (SelectedObject.Count > 0)
            {
                int currentTypeIndex = SelectedObject[0].typeIndex;
                switch (currentTypeIndex)
                {
                    case PhysicalObj.TypeIndexBay: // Bays
                        foreach (BayObj b in Bays.Where(b => !SelectedObjects.Contains(b))) { SelectObject(b); }
                        break;
                    case PhysicalObj.TypeIndexFitting: // Fittings
                        foreach (FittingObj ft in Fittings.Where(ft => !SelectedObjects.Contains(ft))) { SelectObject(ft); }
                        break;
                    case PhysicalObj.TypeIndexPosition: // Positions
                        // For positions, those on every fitting are selected, not just the fitting
                        // of the current selection.
                        foreach (PositionObj psn in (from ft in Fittings from psn in ft.Positions where !SelectedObjects.Contains(psn) select psn)) { SelectObject(psn); }
                        break;
                    case 4: // PointOfSales
                        foreach (PointOfSaleObj ps in PointsOfSale.Where(ps => !SelectedObjects.Contains(ps))) { SelectObject(ps); }
                        break;
                }

            }
        }
        

        /// <summary>
        /// Sets each document product's SelectedInList to whether any selected position uses it.
        /// When no position is selected, the product flags are left as they are.
        /// </summary>
        public void ProductsSelectedConsistentWithPositions()
        {
            if (SelectedObjects.Count > 0)
            {
                if (SelectedObjects.Any(obj => obj.typeIndex == PhysicalObj.TypeIndexPosition))
                {
                    // Distinct means a product shared by several selected positions is counted
                    // once.
                    List<ProductObj?> selectedPositionsProducts = SelectedObjects.OfType<PositionObj>().Select(psn => psn.Product).Distinct().ToList();

                    // The GroupJoin pairs every document product with its matches among the
                    // selected products. For example, selected positions using P, P and Q give
                    // (P,true), (Q,true), and false for all other products.
                    List<(ProductObj prod, bool shouldSelect)> productSelections = Doc!.Products.GroupJoin(selectedPositionsProducts,
                                                                        p1 => p1, p2 => p2, (p1, p2) => (p1, p2.Count() > 0)).ToList();

                    foreach ((ProductObj prod, bool shouldSelect) in productSelections)
                    {
                        // The flag is written only when it differs from the target value.
                        if(prod.SelectedInList != shouldSelect) prod.SelectedInList = shouldSelect;
                    }
                }
            }
        }

        /// <summary>
        /// Adds selector faces to the object's 3D face list. It then has the application make the
        /// selector and add it, in that order.
        /// </summary>
        public void Selector3D(PhysicalObj obj)
        {
            obj.threeDFaces.Add(ThreeDCube.SelectorFaces(obj));
            Doc!.App.MakeSelector3D(obj);
            Doc!.App.AddSelector3D(obj);
        }


        /// <summary>
        /// Removes obj from the selection along with its highlight drawings and 3D selectors. When
        /// obj was the primary selection, the first remaining selected object takes its place.
        /// Passing stepInDeselectAll=true skips that promotion, so a bulk deselect does not keep
        /// reassigning the primary.
        /// </summary>
        public void DeSelectObject(PhysicalObj obj, bool stepInDeselectAll)
        {
            // When a single object was selected, it is remembered as previousSelectedObject before
            // it is removed.
            if (SelectedObjects.Count == 1) { previousSelectedObject = SelectedObjects[0]; }

            RemoveNullDrawings();

            // Predicates for LINQ
            static bool isDeselectObject(FrontOnDrawingObj fOD, PhysicalObj deselect) { return (fOD.obj == deselect); }

            // ToList copies the matches first, so FrontOnDrawings is not changed while it is being
            // enumerated.
            foreach (FrontOnDrawingObj fOD in FrontOnDrawings.Where(fOD => isDeselectObject(fOD, obj)).ToList())
            {
                FrontOnDrawings.Remove(fOD);
            }
            Doc.App.Remove3DSelectors(obj);
            if (SelectedObjects.Contains(obj)) SelectedObjects.Remove(obj);
            if (SelectedObject.Count > 0 && SelectedObject[0] == obj) 
            { 
                SelectedObject.Remove(obj);
                if(obj.typeIndex == 4)
                {
                    // Deselecting a primary object of type 4 collapses the resize control.
                    Doc!.App.ReSizeVisibility = "Collapsed";
                }
                if (!stepInDeselectAll && SelectedObjects.Count > 0) SelectedObject.Add(SelectedObjects.First());
            }

            obj.PhysicalObjectCallPropertyChanged("IsSelectedObject");
            CallPropertyChanged("SelectionDescription");
        }
        #endregion

        #region Save and Describe

        /// <summary>
        /// Reads each listed property from this object and joins the values with '|'. Only string,
        /// int and double properties are written, and properties of any other type are skipped
        /// without a placeholder. Pipes inside strings become "&lt;pipe&gt;", so the delimiter
        /// stays unambiguous. Doubles use the invariant culture, so for example Name "A|B", Width
        /// 120, Depth 45.5 gives "A&lt;pipe&gt;B|120|45.5".
        /// </summary>
        public string PropertiesString(List<PropertyInfo> properties)
        {
            List<string> retVals = new List<string>();

            foreach (PropertyInfo prop in properties)
            {
                switch (prop.PropertyType.FullName)
                {
                    case "System.String":
                        retVals.Add(((string)prop.GetValue(this)!).Replace("|", "<pipe>"));
                        break;
                    case "System.Int32":
                        retVals.Add(((int)prop.GetValue(this)!).ToString());
                        break;
                    case "System.Double":
                        retVals.Add(((double)prop.GetValue(this)!).ToString(System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    default:
                        break;
                }
            }

            return string.Join("|", retVals);
        }



        /// <summary>
        /// Builds a nested dictionary with "Selected Outlet" and "Selected Channel" entries, each
        /// null when its index is -1. For each measure, both week counts (Time1, Time2) and both
        /// labels (Previous, Latest) give one key. The value is the number of products with a
        /// non-zero, finite sales value, so two measures give eight keys per section.
        /// </summary>
        public object SalesDataAvailability()
        {
            var retVal = new Dictionary<string, object>();

            if (selectedOutletIndex > -1)
            {
                var metrics = new Dictionary<string, int>();

                foreach (var measure in Doc!.Measures)
                {
                    var description = measure.ShortDescription;

                    for (int timeIdx = 0; timeIdx < 2; timeIdx++)
                    {
                        int week = timeIdx == 0 ? Doc.Time1 : Doc.Time2;

                        for (int maxMinIdx = 0; maxMinIdx < 2; maxMinIdx++)
                        {
                            string maxMin = maxMinIdx == 0 ? Doc.Previous : Doc.Latest;

                            int count = Doc.Products.Count(pr =>
                            {
                                var sales = pr.GetSalesValue(selectedOutletIndex!, timeIdx, maxMinIdx, measure.index);
                                return sales != 0 && double.IsFinite(sales);
                            });

                            try
                            {
                                // The dictionary indexer overwrites, so when two measures share a
                                // ShortDescription, the later count replaces the earlier one.
                                metrics[$"{description} {week} weeks {maxMin}"] = count;
                            }
                            catch { }
                        }
                    }
                }

                retVal["Selected Outlet"] = new Dictionary<string, object>
                {
                    [SelectedOutlet] = SalesDataCounts(metrics)
                };
            }
            else retVal["Selected Outlet"] = null;

            if (selectedChannelIndex > -1)
            {
                var metrics = new Dictionary<string, int>();

                foreach (var measure in Doc!.Measures)
                {
                    var description = measure.ShortDescription;

                    for (int timeIdx = 0; timeIdx < 2; timeIdx++)
                    {
                        int week = timeIdx == 0 ? Doc.Time1 : Doc.Time2;

                        for (int maxMinIdx = 0; maxMinIdx < 2; maxMinIdx++)
                        {
                            string maxMin = maxMinIdx == 0 ? Doc.Previous : Doc.Latest;

                            int count = Doc.Products.Count(pr =>
                            {
                                var sales = pr.GetSalesValue(selectedChannelIndex!, timeIdx, maxMinIdx, measure.index);
                                return sales != 0 && double.IsFinite(sales);
                            });

                            try
                            {
                                metrics[$"{description} {week} weeks {maxMin}"] = count;
                            }
                            catch { }
                        }
                    }
                }

                retVal["Selected Channel"] = new Dictionary<string, object>
                {
                    [SelectedChannel] = SalesDataCounts(metrics)
                };
            }
            else retVal["Selected Channel"] = null;

            return retVal;
        }

        /// <summary>
        /// Keeps only the keys with a count above zero. It returns the text "No sales data" instead
        /// of a dictionary when none remain.
        /// </summary>
        private static object SalesDataCounts(Dictionary<string, int> metrics)
        {
            var filtered = metrics.Where(kvp => kvp.Value > 0).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            if (filtered.Count == 0) return "No sales data";

            return new Dictionary<string, object>
            {
                ["Number of products with non-zero sales data"] = filtered

            };
        }

        /// <summary>
        /// Assembles JSON-style text line by line for the same outlet and channel counts. Here
        /// every key is kept, zero counts included, and a product counts whenever its sales value
        /// is not equal to zero. A missing section is written as the literal NULL.
        /// </summary>
        public string SalesDataAvailabilityOLD()
        {
            var retVals = new List<string>
            {
                "{",
                "   \"Selected Outlet\":  " + (selectedOutletIndex == -1 ? "NULL," : "{ \"" + SelectedOutlet + "\": {")
            };
            if (selectedOutletIndex > -1)
            {
                retVals.Add("      \"Number of products with non-zero sales data\": {");
                foreach (var measure in Doc!.Measures)
                {
                    var description = measure.ShortDescription;

                    for (int timeIdx = 0; timeIdx < 2; timeIdx++)
                    {
                        int week = timeIdx == 0 ? Doc.Time1 : Doc.Time2;

                        for (int maxMinIdx = 0; maxMinIdx < 2; maxMinIdx++)
                        {
                            string maxMin = maxMinIdx == 0 ? Doc.Previous : Doc.Latest;

                            retVals.Add($"         \"{description} {week} weeks {maxMin}\": {Doc.Products.Where(pr => pr.GetSalesValue(selectedOutletIndex!, timeIdx, maxMinIdx, measure.index) != 0).Count()},");
                        }
                    }
                }

                // The comma after the last metric line is stripped, so the object closes without a
                // trailing separator.
                if (retVals.Last().EndsWith(","))
                {
                    retVals[^1] = retVals.Last().Substring(0, retVals.Last().Length - 1);
                }
                retVals.Add("      }");
                retVals.Add("   }");
                retVals.Add("},");
            }
            retVals.Add("   \"Selected Channel\": " + (selectedChannelIndex == -1 ? "NULL" : "{ \"" + SelectedChannel + "\": {"));
            if (selectedChannelIndex > -1)
            {
                retVals.Add("   \"Number of products with non-zero sales data\": {");
                foreach (var measure in Doc!.Measures)
                {
                    var description = measure.ShortDescription;

                    for (int timeIdx = 0; timeIdx < 2; timeIdx++)
                    {
                        int week = timeIdx == 0 ? Doc.Time1 : Doc.Time2;

                        for (int maxMinIdx = 0; maxMinIdx < 2; maxMinIdx++)
                        {
                            string maxMin = maxMinIdx == 0 ? Doc.Previous : Doc.Latest;

                            retVals.Add($"         \"{description} {week} weeks {maxMin}\": {Doc.Products.Where(pr => pr.GetSalesValue(selectedChannelIndex!, timeIdx, maxMinIdx, measure.index) != 0).Count()},");
                        }
                    }
                }
                if (retVals.Last().EndsWith(","))
                {
                    retVals[^1] = retVals.Last().Substring(0, retVals.Last().Length - 1);
                }
                retVals.Add("      }");
                retVals.Add("   }");
                retVals.Add("}");

            }
            retVals.Add("}");

            return string.Join("\r\n", retVals);
        }
        /// <summary>
        /// Gives the plan name, with pipes escaped, followed by the bay, fitting, position and
        /// point-of-sale counts, joined with '|'. Positions are counted across all fittings.
        /// </summary>
        public string SummaryString()
        {
            var retVals = new List<string>
            {
                name.Replace("|", "<pipe>"),
                "Bays:" + Bays.Count.ToString(),
                "Fittings:" + Fittings.Count.ToString(),
                "Positions:" + Fittings.SelectMany(ft => ft.Positions).Count().ToString(),
                "PointsOfSale:" + PointsOfSale.Count.ToString()
            };
            return string.Join("|", retVals);
        }
        #endregion

        #region 3D
        /// <summary>
        /// Only "Chest" and "Table" fittings have a top view. Any other fitting type leaves the
        /// camera unchanged.
        /// </summary>
        public void TopView(FittingObj fitting)
        {
            switch(fitting.FittingType)
            {
                case "Chest": ChestTopView(fitting); break;
                case "Table": TableTopView(fitting); break;
            }
        }

        /// <summary>
        /// Places the camera above and in front of a table, looking down toward its middle depth.
        /// </summary>
        public void TableTopView(FittingObj displayTable)
        {
            // The current X is kept while it lies over the table, and otherwise it is centred.
            if(viewPointX > displayTable.X2 || viewPointX < displayTable.X) viewPointX = displayTable.MidX;
            // For example, a table with Z=0, Depth=60, TopOfFitting=80 and MaxMerchHeight=30 gives
            // viewPointY=2*60+80=200 and viewPointZ=90.
            viewPointY = 2 * Math.Max(displayTable.MaxMerchHeight, displayTable.Depth) + displayTable.TopOfFitting;
            viewPointZ = displayTable.Z + displayTable.Depth * 3 / 2;
            LookX = 0;
            LookY = -1;
            // LookZ is the forward slope per unit of drop toward the table's mid depth. For the
            // example above, (30-90)/(200-80) gives -0.5.
            LookZ = Convert.ToDouble((displayTable.Z + displayTable.Depth / 2) - viewPointZ) / Convert.ToDouble(viewPointY - displayTable.TopOfFitting);
            try 
            { 
                // For the example, 175*atan(60/120) is about 81.
                FieldOfView = 175 * Math.Atan(Convert.ToDouble(displayTable.Depth) / Convert.ToDouble(viewPointY - displayTable.TopOfFitting));
            }
            catch { }
        }

        /// <summary>
        /// Places the camera over a chest at three times its inner height, adjusts Z so fittings
        /// overhead do not block the view, and widens the field of view for wide 3D panels.
        /// </summary>
        public void ChestTopView(FittingObj chest)
        {
            // X must lie between the inner walls. Otherwise the camera is centred on the chest.
            if (viewPointX > chest.X2 - chest.RightWall || viewPointX < chest.X + chest.LeftWall) viewPointX = chest.MidX;
            // The height here runs from the chest floor to its full height, and it scales both the
            // camera height and the field of view.
            long height = chest.Height - chest.FloorHeight;
            viewPointY = 3 * height + chest.TopOfFitting;
            viewPointZ = chest.Depth - chest.FrontWall;
            // Only fittings above the chest top, below the camera and spanning the camera's X are
            // tested.
            foreach (FittingObj fitting in Fittings.Where(ft => ft.encapsulate != null && ft.encapsulate.Y > chest.TopOfFitting && ft.Y < viewPointY && ft.X < viewPointX && ft.X2 > viewPointX))
            {
                double onTopHeight = fitting.encapsulate.Y - chest.TopOfFitting;
                // When a fitting's depth-to-height ratio is steeper than the camera's Z-to-height
                // ratio, viewPointZ is raised to match that ratio.
                if (viewPointZ / (3 * height) < fitting.encapsulate.Depth / onTopHeight) viewPointZ = Convert.ToInt64(3 * height * fitting.encapsulate.Depth / onTopHeight);
            }
            // This caps the forward offset from mid depth at the camera's height above the chest
            // top. For example, Depth 80 with viewPointY 220 and top 100 allows viewPointZ up to
            // 160.
            if (viewPointZ - chest.Depth / 2 > viewPointY - chest.TopOfFitting) viewPointZ = chest.Depth / 2 + viewPointY - chest.TopOfFitting;
            LookX = 0;
            LookY = -1;
            LookZ = Convert.ToDouble((chest.Depth / 2) - viewPointZ) / Convert.ToDouble(viewPointY - chest.TopOfFitting);
            double ratio = 1;
            // Only a panel wider than it is tall changes the ratio, and a zero height leaves the
            // ratio at 1.
            if (Doc.App.Main.Grid_3DView.ActualHeight > 0 && Doc.App.Main.Grid_3DView.ActualWidth > Doc.App.Main.Grid_3DView.ActualHeight) ratio = Doc.App.Main.Grid_3DView.ActualWidth / Doc.App.Main.Grid_3DView.ActualHeight;
            // The field of view works out as twice an arctangent, converted to degrees. For
            // example, Depth 60, height 40 and ratio 1.5 give 360*atan(0.375)/π, about 41.
            FieldOfView = 360 * Math.Atan(0.1667 * ratio * chest.Depth / height) / Math.PI;
        }

        /// <summary>
        /// Does nothing unless 3D is initialised. Afterwards SelectObject stops building 3D
        /// selectors until 3D is set up again.
        /// </summary>
        public void Clear3D()
        {
            if (is3DInitialised)
            {
                // The front view tab is selected first when the 3D tab is showing.
                if (Doc.App.Main.TabItem_3DView.IsSelected)
                {
                    Doc.App.Main.TabItem_FrontView.IsSelected = true;
                }

                Doc.App.Clear3D();

                // Every object's cached faces and models are emptied, so the next 3D build starts
                // from nothing.
                foreach (PhysicalObj obj in PlanogramPhysicalObjects())
                {
                    obj.threeDFaces.Clear();
                    obj.threeDModels.Clear();
                }

                Is3DInitialised = false;
            }
        }
        #endregion

        #region Plan sizing and colouring (?)
        public void ReDraw()
        {
            // Any bay with a positive Y is moved back to 0 before the plan is resized and the
            // merchandise is rearranged.
            foreach (BayObj bay in Bays) { if (bay.Y > 0) bay.Y = 0; }
            ReSize();
            ReMerch();
            // 3D content is re-added only for the selected plan of the selected document, and only
            // once its 3D is initialised.
            if(Doc.App.SelectedDocument != null && Doc.App.SelectedDocument == Doc && Doc.SelectedPlanogram != null && Doc.SelectedPlanogram == this && Doc.SelectedPlanogram.is3DInitialised) Doc.App.AddExisting3D(this);
        }

        /// <summary>
        /// True only when this plan is the selected plan of the application's selected document and
        /// the 3D tab is showing.
        /// </summary>
        public bool Is3DPlan()
        {
            return Doc.SelectedPlanogram != null && Doc.SelectedPlanogram == this && Doc.App.SelectedDocument != null && Doc.App.SelectedDocument == Doc && Doc.App.Main.TabItem_3DView.IsSelected;
        }
        #endregion
    }
}
