/*
 * Adds new objects to a planogram and copies existing ones: positions on fittings, points of sale
 * and bays. Each method builds or clones the object and puts it into the planogram's lists. For
 * positions that means both the fitting's and the product's position lists. It then initialises
 * drawings or re-merchandises the affected fitting, and only after that records an undo entry
 * through doc.AddUndo; several methods finish by selecting the new object. Bays and points of sale
 * can be preset from pipe-separated strings in the application settings, whose name=value entries
 * are applied in string order. The barcode overload of AddPosition resolves a product, possibly
 * copying or creating it, and hands it to the overloads that pick a fitting and build the
 * position.
 */
#pragma warning disable S1541 // Methods and properties should not be too complex
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Spanner2
{
    public partial class PlanogramObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Copies a position and places the copy straight after the original in the same fitting,
        /// so the copy is merchandised next to its source. The copy is also registered in the
        /// product's position list, keeping the product-to-position and fitting-to-position links
        /// consistent.
        /// </summary>
        public void ClonePosition(PositionObj position)
        {
            // The source is taken out of the selection first so that only the copy ends up
            // selected once SelectObject runs at the end.
            if (SelectedObjects.Contains(position))
                DeSelectObject(position, false);

            PositionObj newPosition = position.Clone();
            // If the position were not in its fitting's list, IndexOf gives -1 and the insert
            // below would put the copy at index 0.
            int index = position.Fitting.Positions.IndexOf(position);

            // The layout is captured before the insert and Merchandise, so the undo entry keeps
            // the fitting's state as it was before the copy existed.
            var details = position.Fitting.PositionsDetails();

            // Example: with positions [A, B, C] and B cloned, index is 1 and the copy B' goes in
            // at 2, giving [A, B, B', C].
            position.Fitting.Positions.Insert(index + 1, newPosition);
            position.Product.Positions.Add(newPosition);

            // Re-merchandising after the insert lets the fitting lay out the extra position
            // together with the others.
            position.Fitting.Merchandise(true);

            // index1 records where the copy was inserted, and referenceObject1 holds the pre-clone
            // layout taken above.
            doc.AddUndo(new DoingObj(doc)
            {
                doingAction = "Clone Position",
                targetObject = newPosition,
                index1 = index + 1,
                referenceObject1 = details
            });

            SelectObject(newPosition);
        }

        /// <summary>
        /// Copies one point of sale, offsets the copy on all three axes, adds it to this planogram
        /// and the 3D view, and then lets the planogram re-merchandise fittings the copy clashes
        /// with. The details returned by that step go into the undo entry's positionsDetails.
        /// </summary>
        public void ClonePointofSale(PointOfSaleObj pointOfSale)
        {
            PointOfSaleObj newSale = pointOfSale.Clone();

            // The copy is moved by 50000 on X, Y and Z; the batch version below moves copies on X
            // and Y only.
            newSale.X += 50000;
            newSale.Y += 50000;
            newSale.Z += 50000;

            // The copy is added to PointsOfSale and given drawings before the clash check runs, so
            // the check sees it in place.
            PointsOfSale.Add(newSale);
            newSale.InitialiseDrawings();

            doc.App.AddExisting3D(newSale);

            DoingObj doing = new DoingObj(doc)
            {
                doingAction = "Clone Point_of_Sale",
                targetObject = newSale,
                positionsDetails = newSale.Planogram.ReMerchandiseClashingFittings(newSale)
            };

            doc.AddUndo(doing);
        }

        /// <summary>
        /// Batch form of ClonePointofSale: each copy is cloned, moved by 50000 on X and Y, added
        /// and drawn. Clashes are resolved only after the whole batch exists, and one undo entry
        /// covers every copy.
        /// </summary>
        public void ClonePointsofSale(List<PointOfSaleObj> pointsOfSale)
        {
            List<PointOfSaleObj> newSales = new List<PointOfSaleObj>();

            foreach (PointOfSaleObj pointOfSale in pointsOfSale)
            {
                PointOfSaleObj newSale = pointOfSale.Clone();

                newSale.X += 50000;
                newSale.Y += 50000;

                PointsOfSale.Add(newSale);
                newSale.InitialiseDrawings();

                doc.App.AddExisting3D(newSale);

                // The copies are gathered so the single undo entry can hold the whole list in
                // referenceObject1, where the single version uses targetObject.
                newSales.Add(newSale);
            }

            // Collected from the copies once they all exist, and only once for the whole
            // batch. An empty input list gives an empty list here and an undo entry with no
            // copies.
            List<Tuple<PositionObj, List<Tuple<PropertyInfo, object>>>> details = newSales
                    .SelectMany(ps => ps.Planogram.ReMerchandiseClashingFittings(ps)).ToList();

            doc.AddUndo(new DoingObj(doc)
            {
                doingAction = "Clone Points_of_Sale",
                referenceObject1 = newSales,
                positionsDetails = details
            });
        }

        /// <summary>
        /// Creates a bay, optionally preset from the settings string at settingsIndex, adds it to
        /// the 3D view and the Bays list, records an undo entry and makes it the only selected
        /// object. An index outside the settings list, including any negative value, leaves the bay
        /// with its constructor defaults.
        /// </summary>
        public void AddBay(int settingsIndex)
        {
            BayObj bay = new BayObj(this);

            if (settingsIndex >= 0 && settingsIndex < Properties.Settings.Default.Bays.Count)
            {
                // The settings entry is pipe-separated. Its first field is dropped and every
                // remaining field is read as a name=value pair.
                List<String> bp = Properties.Settings.Default.Bays[settingsIndex].Split('|').ToList();
                bp.RemoveAt(0);

                foreach (String p in bp)
                {
                    String[] sp = p.Split('=');
                    // A field with no '=' or with more than one '=' is skipped silently. Example:
                    // "Width=1200" is applied, while "Width" or "a=b=c" are not.
                    if (sp.Length == 2)
                    {
                        // UpdateObjectValue receives the raw name and value strings, so conversion
                        // of the value is left to it.
                        Doc.App.UpdateObjectValue(bay, sp[0], sp[1]);
                    }
                }
            }

            bay.InitialiseDrawings();
            doc.App.AddExisting3D(bay);

            Bays.Add(bay);

            // While doc.App.suppress is set, the planogram's right and top extents are not
            // recomputed for the new bay.
            if (!doc.App.suppress)
            {
                Right64 = GetRightmost();
                Top64 = GetTopmost();
            }

            doc.AddUndo(new DoingObj(doc) { doingAction = "Add Bay", targetObject = bay });

            // Clearing the selection first leaves the new bay as the only selected object.
            DeSelectAll();

            SelectObject(bay);
        }

        /// <summary>
        /// Creates a point of sale from the settings string at settingsIndex, sizes and places it
        /// from that string's entries, then draws it, adds it, resizes the planogram and selects
        /// it. Entries are applied in their order in the string. Because of that, a Locate entry
        /// uses whatever Width, Height and X the earlier entries left, and a relative X+, Y+ or Z+
        /// adds to the position reached so far.
        /// </summary>
        public void AddPointOfSale(int settingsIndex)
        {
            PointOfSaleObj pointOfSale = new PointOfSaleObj(this);

            if (settingsIndex >= 0 && settingsIndex < Properties.Settings.Default.PointsOfSale.Count)
            {
                List<String> bp = Properties.Settings.Default.PointsOfSale[settingsIndex].Split('|').ToList();
                bp.RemoveAt(0);

                // The defaults for Width, Height and Depth are applied only when the string has no
                // plain "Width=", "Height=" or "Depth=" entry. They are set before the loop, so
                // any Dimension entry later in the string overwrites them.
                if (!bp.Any(psp => psp.StartsWith("Width=")))
                {
                    if (Bays.Count > 0)
                        pointOfSale.Width = Convert.ToInt64(Bays.Average(b => b.Width));
                    else
                        pointOfSale.Width = 1000000L;
                }

                if (!bp.Any(psp => psp.StartsWith("Height=")))
                {
                    pointOfSale.Height = 100 * 1000L;
                }

                if (!bp.Any(psp => psp.StartsWith("Depth=")))
                {
                    pointOfSale.Depth = 1000;
                }

                foreach (String p in bp)
                {
                    String[] sp = p.Split('=');

                    // Only the exact field names "Dimension" and "Locate" get special handling;
                    // every other field goes to the default branch as a name=value pair.
                    switch (sp[0])
                    {
                        case "Dimension":

                            // A Dimension entry has the form Dimension=target=source, for example
                            // "Dimension=Height=Plan Height". Entries with fewer than three parts
                            // are ignored.
                            if (sp.Length > 2)
                            {
                                // This value is kept when the source is not one of the known
                                // names.
                                long val = 100 * 1000;

                                // The source name is lowercased and has its spaces removed, so
                                // "Plan Height", "planheight" and "PLAN HEIGHT" all match
                                // "planheight".
                                switch (sp[2].ToLower().Replace(" ", String.Empty))
                                {
                                    case "planheight":

                                        if (Bays.Count > 0)
                                        {
                                            val = Bays.Max(b => b.Height);
                                        }
                                        else
                                            val = 1000 * 1000;

                                        break;

                                    case "plandepth":

                                        if (Bays.Count > 0)
                                        {
                                            val = Bays.Max(b => b.Depth);
                                        }
                                        else
                                            val = 500 * 1000;

                                        break;

                                    case "planwidth":

                                        if (Bays.Count > 0)
                                        {
                                            // Plan width is the sum of all bay widths, not the
                                            // distance from the leftmost to the rightmost bay.
                                            val = Bays.Sum(b => b.Width);
                                        }
                                        else
                                            val = 1000 * 1000;

                                        break;

                                    case "baywidth":

                                        if (Bays.Count > 0)
                                        {
                                            // Integer division truncates. Example: bay widths
                                            // 1000, 1000 and 1001 give 3001 / 3 = 1000.
                                            val = Bays.Sum(b => b.Width) / Bays.Count;
                                        }
                                        else
                                            val = 1000 * 1000;

                                        break;

                                    case "firstbaywidth":

                                        if (Bays.Count > 0)
                                        {
                                            val = Bays.First().Width;
                                        }
                                        else
                                            val = 1000 * 1000;

                                        break;

                                    case "lastbaywidth":

                                        if (Bays.Count > 0)
                                        {
                                            val = Bays.Last().Width;
                                        }
                                        else
                                            val = 1000 * 1000;

                                        break;
                                }

                                // The target is lowercased, so "Width" and "width" both work; any
                                // other target drops the computed value.
                                switch (sp[1].ToLower())
                                {
                                    case "height":
                                        pointOfSale.Height = val;
                                        break;

                                    case "width":
                                        pointOfSale.Width = val;
                                        break;

                                    case "depth":
                                        pointOfSale.Depth = val;
                                        break;
                                }
                            }

                            break;

                        case "Locate":

                            // A Locate entry is Locate=where, or Locate=axis=measurement for the
                            // X, X+, Y, Y+, Z and Z+ forms. The where part must match one of the
                            // listed spellings exactly.
                            if (sp.Length > 1)
                            {
                                // Locate entries are matched case by case against the spellings
                                // below, with no lowercasing like the Dimension branch uses.
                                switch (sp[1])
                                {
                                    case "Middle X":
                                    case "Middle x":
                                    case "middle X":
                                    case "middle x":
                                    case "Center X":
                                    case "Center x":
                                    case "center X":
                                    case "center x":
                                    case "center":

                                        // Centring on X follows what the user is looking at. In
                                        // the front view it uses the visible part of the drawing,
                                        // in the 3D view it uses where the camera's line of sight
                                        // meets the front plane, and otherwise it uses the middle
                                        // of the bays.
                                        if (doc.App.Main.TabItem_FrontView.IsSelected)
                                        {
                                            if (doc.App.Main.ScrollViewer_FrontOnDrawings.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
                                            {
                                                // The centre of the visible viewport in pixels is
                                                // scaled by 25400 / 96. Example: HorizontalOffset
                                                // 480 and ViewportWidth 960 give (480 + 480) * 25400
                                                // / 96 = 254000, so a width of 100000 puts X at
                                                // 204000.
                                                double offsetX = ((doc.App.Main.ScrollViewer_FrontOnDrawings.HorizontalOffset + doc.App.Main.ScrollViewer_FrontOnDrawings.ViewportWidth / 2) * 25400 / 96);

                                                pointOfSale.X = Convert.ToInt64(offsetX) - pointOfSale.Width / 2;
                                            }
                                            else
                                            {
                                                // Without a horizontal scroll bar the whole width is
                                                // visible, so the point of sale is centred halfway
                                                // between 0 and the last bay's right edge. Example:
                                                // X2 of 2000000 and a width of 1000000 give X =
                                                // 500000.
                                                if (Bays.Count > 0)
                                                    pointOfSale.X = Bays.Last().X2 / 2 - pointOfSale.Width / 2;
                                                else
                                                    pointOfSale.X = right64 / 2 + left64 / 2 - pointOfSale.Width / 2;
                                            }
                                        }
                                        else if (doc.App.Main.TabItem_3DView.IsSelected)
                                        {
                                            // The ray intersection is used only when the camera is
                                            // roughly facing forward, sits in front of front64 and
                                            // looks toward decreasing Z. The lookZ < 0 test also
                                            // rules out dividing by zero below.
                                            if (AngleX >= -45 && AngleX <= 45 && viewPointZ > front64 && lookZ < 0)
                                            {
                                                // This is the X where the line of sight crosses the
                                                // plane Z = front64. Example: viewPointX 1000, lookX
                                                // 1, viewPointZ 3000, front64 1000 and lookZ -2 give
                                                // 1000 - (1 * 2000 / -2) = 2000.
                                                double midWayX = viewPointX - (lookX * (viewPointZ - front64) / lookZ);

                                                // A crossing point close to the left edge pins X to
                                                // 0. A crossing point beyond right64 sets X to
                                                // right64 minus half the width.
                                                if (midWayX > pointOfSale.Width / 2 && midWayX <= right64)
                                                    pointOfSale.X = Convert.ToInt64(midWayX) - pointOfSale.Width / 2;
                                                else if (midWayX <= pointOfSale.Width / 2)
                                                    pointOfSale.X = 0;
                                                else
                                                    pointOfSale.X = right64 - pointOfSale.Width / 2;
                                            }
                                            else
                                            {
                                                if (Bays.Count > 0)
                                                    pointOfSale.X = Bays.Last().X2 / 2 - pointOfSale.Width / 2;
                                                else
                                                    pointOfSale.X = right64 / 2 + left64 / 2 - pointOfSale.Width / 2;
                                            }
                                        }
                                        else
                                        {
                                            if (Bays.Count > 0)
                                                pointOfSale.X = Bays.Last().X2 / 2 - pointOfSale.Width / 2;
                                            else
                                                pointOfSale.X = right64 / 2 + left64 / 2 - pointOfSale.Width / 2;
                                        }

                                        break;

                                    case "Middle Y":
                                    case "Middle y":
                                    case "middle Y":
                                    case "middle y":
                                    case "Center Y":
                                    case "Center y":
                                    case "center Y":
                                    case "center y":
                                    case "middle":

                                        if (doc.App.Main.TabItem_FrontView.IsSelected)
                                        {
                                            if (doc.App.Main.ScrollViewer_FrontOnDrawings.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                                            {
                                                // Screen offsets count downward from the top, so the
                                                // centre of the viewport is subtracted from top64 to
                                                // get a plan Y.
                                                double offsetY = top64 - ((doc.App.Main.ScrollViewer_FrontOnDrawings.VerticalOffset + doc.App.Main.ScrollViewer_FrontOnDrawings.ViewportHeight / 2) * 25400 / 96);

                                                pointOfSale.Y = Convert.ToInt64(offsetY) - pointOfSale.Height / 2;
                                            }
                                            else
                                            {
                                                // Without a vertical scroll bar the point of sale is
                                                // centred on half the tallest bay's height; with no
                                                // bays it is centred on Y = 0.
                                                if (Bays.Count > 0)
                                                    pointOfSale.Y = Bays.Max(fn => fn.Height) / 2 - pointOfSale.Height / 2;
                                                else
                                                    pointOfSale.Y = -pointOfSale.Height / 2;
                                            }
                                        }
                                        else if (doc.App.Main.TabItem_3DView.IsSelected)
                                        {
                                            // Same ray test as the X case, this time using AngleY
                                            // and the Y components of the viewpoint and look
                                            // direction.
                                            if (AngleY >= -45 && AngleY <= 45 && viewPointZ > front64 && lookZ < 0)
                                            {
                                                double midWayY = viewPointY - (lookY * (viewPointZ - front64) / lookZ);

                                                if (midWayY > pointOfSale.Height / 2 && midWayY <= top64)
                                                    pointOfSale.Y = Convert.ToInt64(midWayY) - pointOfSale.Height / 2;
                                                else if (midWayY <= pointOfSale.Height / 2)
                                                    pointOfSale.Y = 0;
                                                else
                                                    pointOfSale.Y = top64 - pointOfSale.Height / 2;
                                            }
                                            else
                                            {
                                                if (Bays.Count > 0)
                                                    pointOfSale.Y = Bays.Max(fn => fn.Height) / 2 - pointOfSale.Height / 2;
                                                else
                                                    pointOfSale.Y = -pointOfSale.Height / 2;
                                            }
                                        }
                                        else
                                        {
                                            if (Bays.Count > 0)
                                                pointOfSale.Y = Bays.Max(fn => fn.Height) / 2 - pointOfSale.Height / 2;
                                            else
                                                pointOfSale.Y = -pointOfSale.Height / 2;
                                        }

                                        break;

                                    case "Front":
                                    case "front":

                                        // A bay counts as in front of the point of sale when its X
                                        // span strictly overlaps the point of sale's X to X2 span.
                                        // This means the current X and Width, set by earlier
                                        // entries, decide which bays count.
                                        if (Bays.Any(b => b.X2 > pointOfSale.X && b.X < pointOfSale.X2))
                                        {
                                            // The Z starts from the deepest overlapping bay and is
                                            // pushed out further when any overlapping fitting's
                                            // encapsulate reaches past it. Example: bay depth
                                            // 600000 and a fitting Z2 of 650000 give Z = 651000.
                                            long pos = Bays.Where(b => b.X2 > pointOfSale.X && b.X < pointOfSale.X2).Max(b => b.Depth);
                                            List<FittingObj> fittings = Bays.Where(b => b.X2 > pointOfSale.X && b.X < pointOfSale.X2)
                                                                                .SelectMany(b => b.OverlappingFittings()).ToList();

                                            if (fittings.Count > 0)
                                            {
                                                long pos2 = fittings.Max(ft => ft.encapsulate.Z2);
                                                if (pos2 > pos)
                                                    pos = pos2;
                                            }

                                            pointOfSale.Z = pos + 1000;
                                        }
                                        else
                                            pointOfSale.Z = Front64 + 1000;

                                        break;

                                    case "Back":
                                    case "back":

                                        pointOfSale.Z = 0;

                                        break;

                                    case "Left":
                                    case "left":

                                        pointOfSale.X = 0;

                                        break;

                                    case "Outside Left":
                                    case "outside left":
                                    case "Outside-Left":
                                    case "outSide-left":
                                    case "OutsideLeft":
                                    case "outsideLeft":

                                        // The point of sale sits entirely left of X = 0, with its
                                        // right edge on 0.
                                        pointOfSale.X = (0 - pointOfSale.Width);

                                        break;

                                    case "Right":
                                    case "right":

                                        if (Bays.Count > 0)
                                            pointOfSale.X = (Bays.Sum(fn => fn.Width) - pointOfSale.Width);

                                        break;

                                    case "Outside Right":
                                    case "outside right":
                                    case "Outside-Right":
                                    case "outSide-right":
                                    case "OutsideRight":
                                    case "outsideRight":

                                        if (Bays.Count > 0)
                                            pointOfSale.X = (Bays.Sum(fn => fn.Width));

                                        break;

                                    case "Above":
                                    case "above":

                                        if (Bays.Count > 0)
                                            pointOfSale.Y = Bays.Max(fn => fn.Height);

                                        break;

                                    case "Top":
                                    case "top":

                                        if (Bays.Count > 0)
                                            pointOfSale.Y = (Bays.Max(fn => fn.Height) - pointOfSale.Height);


                                        break;

                                    case "Bottom":
                                    case "bottom":

                                        pointOfSale.Y = 0;

                                        break;

                                    case "Below":
                                    case "below":

                                        // The point of sale sits entirely below Y = 0, with its
                                        // top on 0.
                                        pointOfSale.Y = (0 - pointOfSale.Height);

                                        break;

                                    case "X":
                                    case "x":

                                        if (sp.Length > 2)
                                        {
                                            // The measurement text is converted by
                                            // PhysicalMeasurementToSpannerMeasurement. X replaces
                                            // the coordinate, while X+ further down adds to the
                                            // current one.
                                            long x = doc.App.PhysicalMeasurementToSpannerMeasurement(sp[2]);
                                            pointOfSale.X = x;
                                        }
                                        break;

                                    case "X+":
                                    case "x+":

                                        if (sp.Length > 2)
                                        {
                                            long x = doc.App.PhysicalMeasurementToSpannerMeasurement(sp[2]);
                                            pointOfSale.X += x;
                                        }
                                        break;

                                    case "Y":
                                    case "y":

                                        if (sp.Length > 2)
                                        {
                                            long y = doc.App.PhysicalMeasurementToSpannerMeasurement(sp[2]);
                                            pointOfSale.Y = y;
                                        }
                                        break;

                                    case "Y+":
                                    case "y+":

                                        if (sp.Length > 2)
                                        {
                                            long y = doc.App.PhysicalMeasurementToSpannerMeasurement(sp[2]);
                                            pointOfSale.Y += y;
                                        }
                                        break;

                                    case "Z":
                                    case "z":

                                        if (sp.Length > 2)
                                        {
                                            long z = doc.App.PhysicalMeasurementToSpannerMeasurement(sp[2]);
                                            pointOfSale.Z = z;
                                        }
                                        break;

                                    case "Z+":
                                    case "z+":

                                        if (sp.Length > 2)
                                        {
                                            long z = doc.App.PhysicalMeasurementToSpannerMeasurement(sp[2]);
                                            pointOfSale.Z += z;
                                        }
                                        break;
                                }
                            }

                            break;

                        default:

                            // Any other field is applied as a name=value pair only when it has
                            // exactly one '='.
                            if (sp.Length == 2)
                            {
                                Doc.App.UpdateObjectValue(pointOfSale, sp[0], sp[1]);
                            }

                            break;
                    }
                }
            }

            // Drawings are created for the point of sale in every case, but it is added to the 3D
            // view only when this planogram is the selected one of the selected document and its
            // 3D view has been initialised.
            pointOfSale.InitialiseDrawings();

            if (this == doc.App.SelectedDocument.SelectedPlanogram)
                if (is3DInitialised)
                    doc.App.AddExisting3D(pointOfSale);

            PointsOfSale.Add(pointOfSale);

            // ReSize runs after the point of sale is in PointsOfSale, so the planogram's size can
            // take it into account.
            ReSize();

            doc.AddUndo(new DoingObj(doc) { doingAction = "Add Point_of_Sale", targetObject = pointOfSale });

            DeSelectAll();

            SelectObject(pointOfSale);
        }

        /// <summary>
        /// Resolves a typed or scanned code to a product and adds a position for it. Lookup runs in
        /// this order in this document: exact UPC, then ID, then the code zero-padded to 13
        /// characters against UPC13. The same three steps then run across all open documents. Only
        /// when every step fails is a new product created.
        /// </summary>
        public void AddPosition(String barcode)
        {
            ProductObj product = doc.Products.FirstOrDefault(pr => pr.UPC == barcode);

            if (product == null)
                product = doc.Products.FirstOrDefault(pr => pr.ID == barcode);

            if (product == null && barcode.Length <= 13)
            {
                // Left-pads the code to 13 characters. Example: "12345" takes
                // "0000000000000".Substring(5), which is eight zeros, giving "0000000012345". A
                // 13-character code gets no padding, and longer codes skip this step.
                String upctmp = ("0000000000000".Substring(barcode.Length)) + barcode;
                product = doc.Products.FirstOrDefault(pr => pr.UPC13 == upctmp);
            }

            if (product == null)
            {
                // The search across documents runs only when more than one document is open. It
                // searches every document, including this one.
                if (doc.App.Documents.Count > 1)
                {
                    ProductObj otherDocProduct = null;

                    otherDocProduct = doc.App.Documents.SelectMany(dc => dc.Products).FirstOrDefault(pr => pr.UPC == barcode);

                    if (otherDocProduct == null)
                        otherDocProduct = doc.App.Documents.SelectMany(dc => dc.Products).FirstOrDefault(pr => pr.ID == barcode);

                    if (otherDocProduct == null && barcode.Length <= 13)
                    {
                        String upctmp = ("0000000000000".Substring(barcode.Length)) + barcode;
                        otherDocProduct = doc.App.Documents.SelectMany(dc => dc.Products).FirstOrDefault(pr => pr.UPC13 == upctmp);
                    }

                    if (otherDocProduct != null)
                    {
                        // A product found in another document is copied into this one and then
                        // looked up again here by the ID it had in the other document.
                        doc.App.PasteProducts(new List<ProductObj> { otherDocProduct }, "Copy");
                        product = doc.Products.FirstOrDefault(pr => pr.ID == otherDocProduct.ID);
                    }
                }
            }

            if (product == null)
            {
                // The new product gets the code as both of the first two arguments passed to
                // AddProduct.
                doc.AddProduct(barcode, barcode);
                if (doc.Undos.Count > 0)
                {
                    // The product is taken from the first undo entry, and only when that entry is
                    // an "Add Product" one, which ties this step to AddProduct recording that
                    // entry first. Otherwise no position is added.
                    if (doc.Undos.First().doingAction == "Add Product")
                    {
                        product = (ProductObj)doc.Undos.First().targetObject;
                        AddPosition(product);
                    }
                }
            }
            else
            {
                AddPosition(product);
                if (doc.Undos.Count > 0)
                {
                    // After adding, the position is taken from the first undo entry. It is
                    // selected only when that entry's target is a PositionObj on this planogram.
                    PositionObj po = doc.Undos.First().targetObject as PositionObj;
                    if (po != null)
                    {
                        if (po.Planogram == this)
                        {
                            DeSelectAll();
                            SelectObject(po);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picks a fitting for the product and adds a position there; nothing happens when the
        /// planogram has no fittings or the product has no dimensions. The fitting comes from the
        /// first fitting in SelectedObject, then from the first selected position's fitting in
        /// SelectedObjects, then from the first "Add ..." undo entry whose target is a fitting on
        /// this planogram, and finally from the fitting with the most free width.
        /// </summary>
        public void AddPosition(ProductObj product)
        {
            if (Fittings.Count > 0 && product.HasDimensions)
            {
                if (SelectedObject.Any(fn => fn.typeIndex == PhysicalObj.TypeIndexFitting))
                {
                    AddPosition(product, (FittingObj)SelectedObject.First(fn => fn.typeIndex == PhysicalObj.TypeIndexFitting));
                }
                else if (SelectedObjects.Any(fn => fn.typeIndex == PhysicalObj.TypeIndexPosition))
                {
                    AddPosition(product, ((PositionObj)SelectedObjects.First(fn => fn.typeIndex == PhysicalObj.TypeIndexPosition)).Fitting);
                }
                else if (doc.Undos.Where(u => u.doingAction.StartsWith("Add ") && u.targetObject is FittingObj
                && ((FittingObj)u.targetObject).Planogram == this).Count() > 0)
                {
                    FittingObj fitting = (FittingObj)doc.Undos.First(u => u.doingAction.StartsWith("Add ") && u.targetObject is FittingObj
                    && ((FittingObj)u.targetObject).Planogram == this).targetObject;

                    AddPosition(product, fitting);
                }
                else
                {
                    // Free width is the fitting's width minus the widths of its positions.
                    // Example: A (1000, positions 400 and 300) has 300 free and B (1200, positions
                    // 1000) has 200, so A wins. OrderByDescending is stable, so on a tie the
                    // earlier fitting in Fittings is chosen.
                    FittingObj fitting = Fittings.OrderByDescending(fn => fn.Width - fn.Positions.Sum(Po => Po.Width)).First();
                    AddPosition(product, fitting);
                }
            }
        }

        /// <summary>
        /// Multi-product form: it runs only when there are fittings and at least one product has
        /// dimensions. The target is the first fitting in SelectedObject, then the first fitting in
        /// SelectedObjects, and otherwise the fitting with the most free width. Unlike the
        /// single-product form, it does not look at selected positions or undo entries.
        /// </summary>
        public void AddPositions(IEnumerable<ProductObj> products)
        {
            if (Fittings.Count > 0)
            {
                if (products.Any(pr => pr.HasDimensions))
                {
                    if (SelectedObject.Any(fn => fn.typeIndex == PhysicalObj.TypeIndexFitting))
                    {
                        AddPositions(products, (FittingObj)(SelectedObject.First(fn => fn.typeIndex == PhysicalObj.TypeIndexFitting)));
                    }
                    else if (SelectedObjects.Any(fn => fn.typeIndex == PhysicalObj.TypeIndexFitting))
                    {
                        AddPositions(products, ((FittingObj)SelectedObjects.First(fn => fn.typeIndex == PhysicalObj.TypeIndexFitting)));
                    }
                    else
                    {
                        FittingObj fitting = Fittings.OrderByDescending(fn => fn.Width - fn.Positions.Sum(Po => Po.Width)).First();
                        AddPositions(products, fitting);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a single-facing position for the product at the end of the given fitting, lays
        /// the fitting out again, and records the undo entry. Products without dimensions are
        /// ignored and no undo entry is added.
        /// </summary>
        public void AddPosition(ProductObj product, FittingObj fitting)
        {
            if (product.HasDimensions)
            {
                PositionObj position = new PositionObj(fitting, product);
                position.LinearFacings = 1;
                position.VerticalFacings = 1;
                position.RearFacings = 1;
                // The position is added to both the product's and the fitting's lists, matching
                // how ClonePosition links a copy.
                product.Positions.Add(position);
                product.CallPropertyChanged("OnSelectedPlanogram");
                fitting.Positions.Add(position);

                // Merchandise runs before the undo entry is built, so PositionsDetails there
                // captures the layout that includes the new position.
                fitting.Merchandise(true);

                // index1 is the new position's index, since it was appended last. Example: a
                // fitting that held 3 positions now has 4, so index1 is 3.
                doc.AddUndo(new DoingObj(doc) { doingAction = "Add Position", targetObject = position, index1 = fitting.Positions.Count - 1, positionsDetails = fitting.PositionsDetails() });

                // The highlight is refreshed unless its Type is "None", so it can reflect the new
                // position.
                if (doc.Highlight.Type != "None")
                {
                    doc.Highlight.UpdateHighlight(doc);
                }
            }
        }
    }
}
