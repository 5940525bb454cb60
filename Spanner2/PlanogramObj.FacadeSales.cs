/*
 * Builds a flat facade model of the planogram from its bays, fittings, product positions and
 * points of sale, each turned into a box with images. It also orbits and zooms the 3D view, edits
 * the plan scale, and gives report totals such as sales per linear or per area. Facade adds bay
 * boxes, then fitting boxes, then shelf slices and point-of-sale copies sorted together by X. The
 * report members share Positions(), which skips fittings flagged ExcludeProductReport, and the
 * sales sums count each distinct product's finite value once. Setting DisplayPlanScale parses a
 * percentage into the log-scale ZoomCoefficient, whose setter raises change notices and refreshes
 * drawing selectors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace Spanner2
{
    public partial class PlanogramObj : INotifyPropertyChanged
    {
        #region Planograms

        /// <summary>
        /// Returns a FacadeObj at X 0, Z 0 with no rotation. Each entry is keyed by a letter plus
        /// SpannerFunctions.RandomUpperString(4): A is a bay front, B is a bay base, C is a
        /// fitting, and D is a shelf slice or a point-of-sale copy.
        /// </summary>
        public FacadeObj Facade()
        {
            ObservableCollection<Tuple<String, PointOfSaleObj>> facades = new ObservableCollection<Tuple<string, PointOfSaleObj>>();
            // Dividing a model length by this gives facade pixels. For example, 500 pixels per
            // metre gives 2000, so a length of 600000 becomes 300 pixels.
            double distributedScale = 1000000 / Properties.Settings.Default.FacadePixelsPerMetre;


            foreach (BayObj bay in Bays)
            {
                // A base box is made only when BaseHeight is positive. It gets every bay image
                // except key 0, which goes to the bay front instead.
                if (bay.BaseHeight > 0)
                {
                    PointOfSaleObj newPoint = new PointOfSaleObj(
                        bay.X, 0, 0,
                        bay.BaseHeight, bay.Width, bay.Depth,
                        bay.BaseColour, bay.BaseBorderColour, bay.BorderThickness);

                    foreach (KeyValuePair<int, BitmapSource> image in bay.ImagesDictionary().Where(img => img.Key != 0))
                    {
                        newPoint.ImagesDictionary().Add(image.Key, image.Value);
                    }

                    facades.Add(new Tuple<String, PointOfSaleObj>("B" + SpannerFunctions.RandomUpperString(4), newPoint));
                }

                // The front sits in front of Z 0 by the bay's thickness and spans the bay's full
                // height.
                PointOfSaleObj newBayFrontPoint = new PointOfSaleObj(
                    bay.X, 0, -bay.Thickness,
                    bay.Height, bay.Width, bay.Thickness,
                    bay.Colour, bay.BorderColour, bay.BorderThickness);

                // The bay's key-0 image is stored under key 1 on the front box.
                if(bay.ImagesDictionary().ContainsKey(0)) {
                    newBayFrontPoint.ImagesDictionary().Add(1, bay.ImagesDictionary()[0]);
                }


                facades.Add(new Tuple<String, PointOfSaleObj>("A" + SpannerFunctions.RandomUpperString(4), newBayFrontPoint));
            }

            foreach (FittingObj fitting in Fittings)
            {
                PointOfSaleObj newPoint;

                // A fitting with a negative AngleDown is re-anchored from its top. With Height
                // 100, cosAngleDown 0.8 and sinAngleDown -0.6, Y becomes TopOfFitting - 80 and Z
                // becomes 60.
                if (fitting.AngleDown >= 0)
                {
                    newPoint = new PointOfSaleObj(
                        fitting.X, fitting.Y, 0,
                        fitting.Height, fitting.Width, fitting.Depth,
                        fitting.Colour, fitting.BorderColour, fitting.BorderThickness);
                }
                else
                {
                    newPoint = new PointOfSaleObj(
                        fitting.X, fitting.TopOfFitting - Convert.ToInt64(fitting.cosAngleDown * fitting.Height), -Convert.ToInt64(fitting.sinAngleDown * fitting.Height),
                        fitting.Height, fitting.Width, fitting.Depth,
                        fitting.Colour, fitting.BorderColour, fitting.BorderThickness);
                }


                newPoint.AngleDown = fitting.AngleDown;

                // Every fitting image except key 1 is copied.
                foreach (KeyValuePair<int, BitmapSource> image in fitting.ImagesDictionary().Where(img => img.Key != 1))
                {
                    newPoint.ImagesDictionary().Add(image.Key, image.Value);
                }

                facades.Add(new Tuple<String, PointOfSaleObj>("C" + SpannerFunctions.RandomUpperString(4), newPoint));
            }

            // Slices and point-of-sale copies are gathered apart so they can be sorted by X before
            // being appended after the bay and fitting boxes.
            var shelfPoints = new List<Tuple<String, PointOfSaleObj>>();

            foreach (FittingObj fitting in Fittings)
            {
                // A fitting with no positions produces no slices.
                if (fitting.Positions.Count > 0)
                {
                    // These four edges give the bounding box of the fitting's positions, kept both
                    // in model units and in pixels.
                    long fittingLeftEdge = fitting.Positions.Min(pos => pos.X);
                    double fittingLeftEdgeBoundary = fittingLeftEdge / distributedScale;

                    long fittingRightEdge = fitting.Positions.Max(pos => pos.X2);
                    double fittingRightEdgeBoundary = fittingRightEdge / distributedScale;

                    long fittingBottomEdge = fitting.Positions.Min(pos => pos.Y);
                    double fittingBottomEdgeBoundary = fittingBottomEdge / distributedScale;

                    long fittingTopEdge = fitting.Positions.Max(pos => pos.Y2);
                    double fittingTopEdgeBoundary = fittingTopEdge / distributedScale;

                    // The slice count is the average position Height, rounded. Math.Round rounds
                    // halves to even, so 2.5 gives 2.
                    int numberOfSlices = Convert.ToInt32(Math.Round(fitting.Positions.Average(pos => pos.Height)));

                    // The slice spacing spreads the depth behind ZOffset evenly, capped at the
                    // average position depth. Depth 400, ZOffset 0, 4 slices and average depth 80
                    // give min(100, 80) = 80.
                    double sliceWidth = Math.Min((fitting.Depth - fitting.ZOffset) / numberOfSlices, fitting.Positions.Average(pos => pos.Depth));

                    // imageWidth holds the vertical pixel extent and imageHeight the horizontal
                    // one. The bitmap created below is imageHeight pixels wide and imageWidth
                    // pixels tall.
                    double imageWidth = fittingTopEdgeBoundary - fittingBottomEdgeBoundary;
                    double imageHeight = fittingRightEdgeBoundary - fittingLeftEdgeBoundary;

                    DrawingVisual drawingVisual = new DrawingVisual();

                    using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                    {
                        foreach (PositionObj posn in fitting.Positions)
                        {
                            foreach (FrontOnDrawingObj drawing in posn.NonNullDrawings)
                            {
                                // Multiplying by 25400/96 and dividing by distributedScale puts
                                // drawing coordinates into the same pixel space as the boundaries
                                // above.
                                double drawPlaceX = 25400 * drawing.X / (96 * distributedScale);
                                double drawPlaceY = 25400 * drawing.Y / (96 * distributedScale);
                                double drawPlaceWidth = 25400 * drawing.Width / (96 * distributedScale);
                                double drawPlaceHeight = 25400 * drawing.Height / (96 * distributedScale);

                                // Positions and sizes become fractions of the bitmap clamped to
                                // 0..1. Y is flipped because drawing Y rises from the bottom while
                                // the bitmap counts from the top. With a 200-pixel-tall image, a
                                // drawing 40 tall at 50 above the bottom gives height 0.2 and top
                                // 1 - 0.2 - 0.25 = 0.55.
                                double relativePlaceX = Math.Min(1, Math.Max(0, (drawPlaceX - fittingLeftEdgeBoundary) / imageHeight));
                                double relativeDrawWidth = Math.Min(1, Math.Max(0, (drawPlaceWidth / imageHeight)));

                                double relativeDrawHeight = Math.Min(1, Math.Max(0, (drawPlaceHeight / imageWidth)));
                                double relativePlaceBelowTop = Math.Min(1, Math.Max(0, 1 - relativeDrawHeight - (drawPlaceY - fittingBottomEdgeBoundary) / imageWidth));

                                // Offsets scale by size minus one, while sizes scale by the full
                                // size.
                                drawingContext.DrawImage(drawing.FillImageSource, new Rect(
                                    relativePlaceX * (imageHeight - 1),
                                    relativePlaceBelowTop * (imageWidth - 1),
                                    relativeDrawWidth * imageHeight,
                                    relativeDrawHeight * imageWidth));
                            }
                        }
                    }

                    // 96 DPI matches the 96 used in the conversion above, so one drawing unit maps
                    // to one bitmap pixel.
                    RenderTargetBitmap renderBitmap = new RenderTargetBitmap((int)Math.Round(imageHeight), (int)Math.Round(imageWidth), 96, 96, PixelFormats.Pbgra32);
                    renderBitmap.Render(drawingVisual);

                    // The one rendered image is shared by every slice of this fitting.
                    BitmapSource imageSource = ImageManipulation.RenderToBitmapSource(renderBitmap);

                    long shelfDeltaY = 0;
                    long shelfDeltaZ = 0;

                    // An angled fitting raises each successive slice by sinAngleDown times the
                    // slice spacing. A Shelf is also moved in Z by sinAngleDown times its height.
                    // With AngleDown 0, every slice shares the bottom edge.
                    if (fitting.AngleDown != 0)
                    {
                        shelfDeltaY = Convert.ToInt64(fitting.sinAngleDown * sliceWidth);

                        if (fitting.FittingType == "Shelf")
                        {
                            shelfDeltaZ = Convert.ToInt64(fitting.sinAngleDown * fitting.Height);
                        }
                    }

                    // Slices are built from the highest index down. Slice k sits at Z = Depth -
                    // ZOffset - sliceWidth*k - shelfDeltaZ. With Depth 400, ZOffset 0, spacing 80
                    // and 3 slices, that gives Z 240, then 320, then 400.
                    for (int slice = numberOfSlices - 1; slice >= 0; slice--)
                    {
                        // Each slice is a borderless transparent box with a fixed depth of 1000,
                        // carrying the rendered image under key 1.
                        PointOfSaleObj newPoint = new PointOfSaleObj(
                            fittingLeftEdge, fittingBottomEdge + (slice * shelfDeltaY), fitting.Depth - fitting.ZOffset - Convert.ToInt64(sliceWidth * slice) - shelfDeltaZ,
                            fittingTopEdge - fittingBottomEdge, fittingRightEdge - fittingLeftEdge, 1000,
                            "Transparent",
                            "Transparent",
                            0);

                        newPoint.Images.Add(1, imageSource);

                        shelfPoints.Add(new Tuple<String, PointOfSaleObj>("D" + SpannerFunctions.RandomUpperString(4), newPoint));
                    }
                }


            }

            // Points of sale are copied with their angles and images and join the shelf slices, so
            // they sort among them by X.
            foreach (PointOfSaleObj pointForMeasurement in PointsOfSale)
            {
                PointOfSaleObj newPoint = new PointOfSaleObj(
                    pointForMeasurement.X, pointForMeasurement.Y, pointForMeasurement.Z,
                    pointForMeasurement.Height, pointForMeasurement.Width, pointForMeasurement.Depth,
                    pointForMeasurement.Colour, pointForMeasurement.BorderColour, pointForMeasurement.BorderThickness)
                { AngleDown = pointForMeasurement.AngleDown, AngleRight = pointForMeasurement.AngleRight };

                foreach (KeyValuePair<int, BitmapSource> image in pointForMeasurement.Images)
                {
                    newPoint.Images.Add(image.Key, image.Value);
                }

                shelfPoints.Add(new Tuple<String, PointOfSaleObj>("D" + SpannerFunctions.RandomUpperString(4), newPoint));
            }

            // OrderBy is stable, so slices of one fitting, which share X, keep their build order.
            shelfPoints.OrderBy(sp => sp.Item2.X).ToList().ForEach(facades.Add);

            return new FacadeObj()
            {
                X = 0,
                Z = 0,
                rotation = 0,
                Facades = facades
        };

        }


        #endregion

        #region Display

        /// <summary>
        /// Orbits the viewpoint around the plan's midpoint at its current distance. newAngle is an
        /// absolute angle, since the result depends only on the radius and newAngle. For example,
        /// deltaX 300 and deltaZ 400 give a radius of 500. Horizontal at 90 degrees puts X at
        /// centre - 500 and Z at front64/2. Afterwards LookToMidPoint3D re-aims the view.
        /// </summary>
        public void Rotate3D(string direction, double newAngle)
        {
            double deltaX;
            double deltaZ;

            double diagonal;


            if (direction == "Horizontal")
            {
                deltaX = ViewPointX - (width64 / 2) - (left64 / 2);
                deltaZ = ViewPointZ - (front64 / 2d);

                diagonal = Math.Sqrt((deltaX * deltaX) + (deltaZ * deltaZ));

                ViewPointX = (width64 / 2) + (left64 / 2)
                    + Convert.ToInt64(diagonal * Math.Sin(-newAngle * Math.PI / 180));

                ViewPointZ = Convert.ToInt64(diagonal * Math.Cos(-newAngle * Math.PI / 180))
                    + (front64 / 2);


                LookToMidPoint3D();
            }
            else
            {
                // Any direction other than "Horizontal" orbits in the Y-Z plane. Here Y uses the
                // sine of +newAngle.
                double deltaY = ViewPointY - (height64 / 2) - (bottom64 / 2);
                deltaZ = ViewPointZ - (front64 / 2d);

                diagonal = Math.Sqrt((deltaY * deltaY) + (deltaZ * deltaZ));

                ViewPointY = (height64 / 2) + (bottom64 / 2)
                    + Convert.ToInt64(diagonal * Math.Sin(newAngle * Math.PI / 180));

                ViewPointZ = Convert.ToInt64(diagonal * Math.Cos(-newAngle * Math.PI / 180))
                    + (front64 / 2);


                LookToMidPoint3D();
            }
        }

        /// <summary>
        /// Steps the field of view through multiples of 5, clamped to 5..175. Any value other than
        /// "In" zooms out. From 42, In gives floor(8.4) - 1 = 7, so 35; Out gives ceil(8.4) + 1 =
        /// 10, so 50.
        /// </summary>
        public void Zoom3D(string inOut)
        {
            double currentFactor;

            if (inOut == "In")
            {
                currentFactor = Math.Floor(fieldOfView / 5d) - 1;

                if (currentFactor < 1)
                {
                    currentFactor = 1;
                }

                FieldOfView = 5 * currentFactor;
                return;
            }
            else {
                currentFactor = Math.Ceiling(fieldOfView / 5d) + 1;

                if (currentFactor > 35)
                {
                    currentFactor = 35;
                }

                FieldOfView = 5 * currentFactor;
                return;
            }
        }

        public int ZoomCoefficient
        {
            get { return zoomCoefficient; }
            // Changing the coefficient invalidates both scale properties. It refreshes the
            // selectors of drawings whose side is negative, after null drawings are removed, and
            // then reformats resized points of sale.
            set
            {
                zoomCoefficient = value;
                NotifyPropertyChanged("ZoomCoefficient");
                CallPropertyChanged("PlanScale");
                CallPropertyChanged("DisplayPlanScale");

                RemoveNullDrawings();
                foreach (FrontOnDrawingObj drawing in NonNullDrawings().Where(fn => fn.side < 0))
                {
                    drawing.UpdateSelector();
                }

                FormatPointOfSaleResize();
            }
        }

        /// <summary>
        /// The scale is 10 raised to coefficient / 1,000,000. A coefficient of 0 gives 1,
        /// -1,000,000 gives 0.1, and -3,000,000 gives 0.001.
        /// </summary>
        public double PlanScale
        {
            get
            {
                return Math.Pow(10, zoomCoefficient * 0.000001);
            }
        }

        public string DisplayPlanScale
        {
            get
            {
                // The P format multiplies by 100. Smaller scales get more decimals: 0.015 shows as
                // 1.50% and 0.5 as 50%, each after montorAdjustment is applied.
                if (PlanScale < 0.02)
                {
                    return string.Format("{0:P2}", doc.App.montorAdjustment * PlanScale);
                }
                else if (PlanScale < 0.2)
                {
                    return string.Format("{0:P1}", doc.App.montorAdjustment * PlanScale);
                }
                else
                {
                    return string.Format("{0:P0}", doc.App.montorAdjustment * PlanScale);
                }
            }
            set 
            {
                double newDisplayPlanScale;

                // A trailing % is stripped and commas become dots before an invariant-culture
                // parse. With montorAdjustment 1, "50%" gives 0.5, whose log10 times 1,000,000 is
                // about -301030.
                if (double.TryParse((value.EndsWith("%") ? value.Substring(0, value.Length - 1) : value).Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out newDisplayPlanScale))
                {
                    newDisplayPlanScale /= 100 * doc.App.montorAdjustment;

                    // Only scales from 0.001 to 1 are accepted, which keeps the coefficient within
                    // -3,000,000..0. The clamps below guard against rounding at those ends.
                    if (newDisplayPlanScale >= 0.001 && newDisplayPlanScale <= 1)
                    {
                        newDisplayPlanScale = Math.Log10(newDisplayPlanScale);

                        newDisplayPlanScale *= 1000000;

                        int newPlanScale = Convert.ToInt32(newDisplayPlanScale);

                        if (newPlanScale < -3000000)
                        {
                            newPlanScale = -3000000;
                        }

                        if (newPlanScale > 0)
                        {
                            newPlanScale = 0;
                        }

                        ZoomCoefficient = newPlanScale;
                    }
                }

                // The notice is raised even when parsing fails or the value is out of range, so
                // bound views re-read the current scale.
                NotifyPropertyChanged("DisplayPlanScale");
            }
        }

        /// <summary>
        /// A negative value is ignored, but the notice still fires. Reads never return below 0.
        /// </summary>
        public double CaseRule
        {
            get { return Math.Max(0, caseRule); }
            set
            {
                if (value >= 0)
                {
                    caseRule = value;
                }

                NotifyPropertyChanged("CaseRule");
            }
        }

        /// <summary>
        /// Reads never fall below MinimumDaysCover, but the stored value is kept. If the minimum is
        /// raised and later lowered, the earlier desired value shows again.
        /// </summary>
        public double DesiredDaysCover
        {
            get
            {
                return Math.Max(MinimumDaysCover, desiredDaysCover);
            }
            set
            {
                if (value >= 0)
                {
                    desiredDaysCover = value;
                }
                NotifyPropertyChanged("DesiredDaysCover");
            }
        }

        public double MinimumDaysCover
        {
            get
            {
                return Math.Max(0, minimumDaysCover);
            }
            // DesiredDaysCover is also notified because its read depends on the minimum.
            set
            {
                if (value >= 0)
                {
                    minimumDaysCover = value;
                }
                NotifyPropertyChanged("MinimumDaysCover");
                NotifyPropertyChanged("DesiredDaysCover");
            }
        }

        #endregion

        #region Reports

        public int PlanogramsCount
        {
            get { return 1; }
        }

        /// <summary>
        /// Returns a lazy query over positions on fittings not flagged ExcludeProductReport. It is
        /// re-evaluated on every enumeration.
        /// </summary>
        public IEnumerable<PositionObj> Positions()
        {
            return Fittings.Where(ft => !ft.ExcludeProductReport).SelectMany(ft => ft.Positions);
        }

        public double GetSales(MeasureObj measure, int outletIndex, int durationIndex, int yearIndex)
        {
            return GetSales(measure.index, outletIndex, durationIndex, yearIndex);
        }

        /// <summary>
        /// A product with several positions is counted once. NaN and infinite sales values are
        /// dropped before summing.
        /// </summary>
        public double GetSales(int measureIndex, int outletIndex, int durationIndex, int yearIndex)
        {
            List<PositionObj> reportPositions = Positions().ToList();
            if (reportPositions.Count == 0)
            {
                return 0;
            }

            return reportPositions.Select(psn => psn.Product).Distinct().Select(pr => pr.GetSalesValue(outletIndex, durationIndex, yearIndex, measureIndex)).Where(dbl => double.IsFinite(dbl)).Sum();
        }

        /// <summary>
        /// A multiplier of zero or less falls back to Doc.App.LinearMultiplier. Width is the sum of
        /// bay widths or, without bays, the fittings' X span. For example, sales 1200 over two
        /// 1000-wide bays with multiplier 0.001 give 1200 / 2 = 600.
        /// </summary>
        public double SalesPerLinear(MeasureObj measure, int outletIndex, int durationIndex, int yearIndex, double linearMultiplier = 0)
        {
            if (linearMultiplier <= 0)
            {
                linearMultiplier = Doc.App.LinearMultiplier;
            }

            List<PositionObj> reportPositions = Positions().ToList();

            long width = Bays.Count > 0 ? Bays.Sum(b => b.Width) :
                Fittings.Count > 0 ? Fittings.Max(ft => ft.X2) - Fittings.Min(ft => ft.X) : 0;

            if (reportPositions.Count == 0)
            {
                return 0;
            }
            else if (width > 0)
            {
                return reportPositions.Select(psn => psn.Product)
                    .Distinct().Select(pr => pr.GetSalesValue(outletIndex, durationIndex, yearIndex, measure.index)).Where(dbl => double.IsFinite(dbl)).Sum()
                    / (width * linearMultiplier);
            }
            else
            {
                return 0;
            }
        }


        /// <summary>
        /// Height is the tallest bay or, without bays, the vertical span of the fittings'
        /// encapsulate boxes. The distinct-product sales are divided by scaled width times scaled
        /// height. Width 2000, height 2000 and multiplier 0.001 give an area of 4, so sales 1200
        /// give 300.
        /// </summary>
        public double SalesPerArea(MeasureObj measure, int outletIndex, int durationIndex, int yearIndex, double linearMultiplier = 0)
        {
            if (linearMultiplier <= 0)
            {
                linearMultiplier = Doc.App.LinearMultiplier;
            }

            List<PositionObj> reportPositions = Positions().ToList();

            long width = Bays.Count > 0 ? Bays.Sum(b => b.Width) :
                Fittings.Count > 0 ? Fittings.Max(ft => ft.X2) - Fittings.Min(ft => ft.X) : 0;

            long height = Bays.Count > 0 ? Bays.Max(b => b.Height) :
                Fittings.Count > 0 ? Fittings.Max(ft => ft.encapsulate.Y2) - Fittings.Min(ft => ft.encapsulate.Y) : 0;

            if (reportPositions.Count == 0)
            {
                return 0;
            }
            else if (width > 0 && height > 0)
            {
                return reportPositions.Select(psn => psn.Product)
                    .Distinct().Select(pr => pr.GetSalesValue(outletIndex, durationIndex, yearIndex, measure.index)).Where(dbl => double.IsFinite(dbl)).Sum()
                    / (width * linearMultiplier * height * linearMultiplier);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Same calculation as the MeasureObj overload, but taking the measure index directly.
        /// </summary>
        public double SalesPerLinear(int measureIndex, int outletIndex, int durationIndex, int yearIndex, double linearMultiplier = 0)
        {
            if (linearMultiplier <= 0)
            {
                linearMultiplier = Doc.App.LinearMultiplier;
            }

            List<PositionObj> reportPositions = Positions().ToList();

            long width = Bays.Count > 0 ? Bays.Sum(b => b.Width) :
                Fittings.Count > 0 ? Fittings.Max(ft => ft.X2) - Fittings.Min(ft => ft.X) : 0;

            if (reportPositions.Count == 0)
            {
                return 0;
            }
            else if (width > 0)
            {
                return reportPositions.Select(psn => psn.Product)
                    .Distinct().Select(pr => pr.GetSalesValue(outletIndex, durationIndex, yearIndex, measureIndex)).Where(dbl => double.IsFinite(dbl)).Sum()
                    / (width * linearMultiplier);
            }
            else
            {
                return 0;
            }
        }


        /// <summary>
        /// Same calculation as the MeasureObj area overload, but taking the measure index directly.
        /// </summary>
        public double SalesPerArea(int measureIndex, int outletIndex, int durationIndex, int yearIndex, double linearMultiplier = 0)
        {
            if (linearMultiplier <= 0)
            {
                linearMultiplier = Doc.App.LinearMultiplier;
            }

            List<PositionObj> reportPositions = Positions().ToList();

            long width = Bays.Count > 0 ? Bays.Sum(b => b.Width) :
                Fittings.Count > 0 ? Fittings.Max(ft => ft.X2) - Fittings.Min(ft => ft.X) : 0;

            long height = Bays.Count > 0 ? Bays.Max(b => b.Height) :
                Fittings.Count > 0 ? Fittings.Max(ft => ft.encapsulate.Y2) - Fittings.Min(ft => ft.encapsulate.Y) : 0;

            if (reportPositions.Count == 0)
            {
                return 0;
            }
            else if (width > 0 && height > 0)
            {
                return reportPositions.Select(psn => psn.Product)
                    .Distinct().Select(pr => pr.GetSalesValue(outletIndex, durationIndex, yearIndex, measureIndex)).Where(dbl => double.IsFinite(dbl)).Sum()
                    / (width * linearMultiplier * height * linearMultiplier);
            }
            else
            {
                return 0;
            }

        }

        public int PositionsCount
        {
            get { return Positions().Count(); }
        }

        public int FacingsCount
        {
            // Sums LinearFacings over the reported positions.
            get { return Positions().Sum(psn => psn.LinearFacings); }
        }

        public int ProductsCount
        {            
            // Counts distinct products over the reported positions.
            get { return Positions().Select(psn => psn.Product).Distinct().Count(); }
        }

        #endregion

        #region Properties

        public ObservableCollection<PointOfSaleObj> PointsOfSale { get; set; } = new ObservableCollection<PointOfSaleObj>();

        public IEnumerable<PointOfSaleObj> OrderedPointsOfSale
        {
            get
            {
                // Sorts by X, then Y, then Z.
                return PointsOfSale.OrderBy(ps => ps.X).ThenBy(ps => ps.Y).ThenBy(ps => ps.Z);
            }
        }

        public ObservableCollection<BayObj> Bays { get; set; } = new ObservableCollection<BayObj>();

        public ObservableCollection<FittingObj> Fittings { get; set; } = new ObservableCollection<FittingObj>();

        public int FittingsCount
        {
            get { return Fittings.Where(ft => !ft.ExcludeProductReport).Count(); }
        }

        public long LinearSpace
        {
            // Sums the widths of all reported positions, so overlapping positions each add their
            // full width.
            get { return Fittings.Where(ft => !ft.ExcludeProductReport).SelectMany(ft => ft.Positions).Sum(psn => psn.Width); }
        }

        public long AvailableSpace
        {
            get
            {
                return Fittings.Where(ft => !ft.ExcludeProductReport).Sum(ft => ft.AvailableSpace);
            }
        }

        public double AreaSpace
        {
            // Each position's width and height are converted by SpannerMeasurementToDouble before
            // being multiplied. The areas are then summed.
            get { return Fittings.Where(ft => !ft.ExcludeProductReport).SelectMany(ft => ft.Positions).Sum(psn => doc.App.SpannerMeasurementToDouble(psn.Width) * doc.App.SpannerMeasurementToDouble(psn.Height)); }
        }

        /// <summary>
        /// Keeps the first position of each product in fitting order, which gives one position per
        /// product.
        /// </summary>
        public IEnumerable<PositionObj> FirstPositionForProductsOnPlan
        {
            get
            {
                return Fittings.Where(ft => !ft.ExcludeProductReport).SelectMany(ft => ft.Positions)
                    .GroupBy(psn => psn.Product).Select(g => g.FirstOrDefault()).Where(psn => psn != null);
            }
        }

        public double Movement
        {
            // Because only one position per product is used, a product's movement is counted once;
            // non-finite values are skipped.
            get { return FirstPositionForProductsOnPlan.Select(psn => psn.Movement).Where(dbl => double.IsFinite(dbl)).Sum(); }
        }
 
        #endregion
    }
}
