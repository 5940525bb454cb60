/*
 * Draws a range of a planogram's bays onto either a PowerPoint slide or a PDF page, together with
 * the fittings, positions and points of sale in front of them. AddBays gathers the front-on
 * drawings that fall within the chosen bays and clips those that cross the range's edges. It
 * filters them by the Specifications options, fits their bounding box into the export area and
 * draws each one as an image or a coloured rectangle in ascending Z. A second pass adds position
 * labels. A null pdfPage selects slide output; otherwise xGraphics draws on the PDF page.
 */
using System;
using DocumentFormat.OpenXml.Presentation;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using System.Windows;
using Color = System.Drawing.Color;

namespace Spanner2
{
    public partial class SegmentExportObj : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Draws baysCount bays, starting at startBayIndex, into the area bounded by the x, x2, y
        /// and y2 fields, which are used as percentages of visualExport.pageX and pageY. Nothing is
        /// drawn if startBayIndex is past the last bay, and baysCount is cut down to the bays that
        /// remain. Some Specification strings are matched after lowercasing and removing spaces:
        /// "noimagescale", "nobays", "nofittings", "nopositions" and
        /// "nopointofsale"/"nopointsofsale". The image and label options further down are matched
        /// exactly.
        /// </summary>
        private void AddBays(PdfPage pdfPage, XGraphics xGraphics, Slide slide, PlanogramObj planogram, int startBayIndex, int baysCount)
        {
            planogram.ReSize();
            // When "noimagescale" is present, each drawing's stored FillImageSource is drawn as it
            // is, instead of an image rendered for the export scale.
            bool includeImages = !Specifications.Any(sp => !string.IsNullOrEmpty(sp.String1) && sp.String1.ToLower().Replace(" ", string.Empty) == "noimagescale");
            // Available area size, e.g. x = 10 and x2 = 90 on a pageX of 800 give widthFirst = 80
            // * 800 / 100 = 640.
            double widthFirst = (x2 - x) * visualExport.pageX / 100;
            double heightFirst = (y2 - y) * visualExport.pageY / 100;

            double x1, y1, scale;
            if (planogram.Bays.Count > startBayIndex)
            {
                if (baysCount > planogram.Bays.Count - startBayIndex) { baysCount = planogram.Bays.Count - startBayIndex; }
                long startBayX = planogram.Bays[startBayIndex].X;
                // lastBayX2 is the right edge of the last bay in the range, in the same units as
                // bay X and Width.
                long lastBayX2 = planogram.Bays[startBayIndex + baysCount - 1].X + planogram.Bays[startBayIndex + baysCount - 1].Width;
                // The factor 96 / 25400 converts these edges into the units of the front-on
                // drawings' X values, which are compared against them below.
                double startBayFODX = 96.0 * (double)startBayX / 25400.0;
                double lastBayFODX2 = 96.0 * (double)lastBayX2 / 25400.0;

                // Bay drawings in the range are added whole. Each tuple holds the drawing and the
                // left and right X it will be drawn between, which the clipping below may narrow.
                // Drawings with a negative side or facingType are left out here; the label pass
                // looks up negative-facingType drawings separately.
                List<Tuple<FrontOnDrawingObj, double, double>> frontOnDisplay = Enumerable.Range(startBayIndex, baysCount).Select(indx => planogram.Bays[indx]).SelectMany(b => b.frontOnDrawings).Where(fn => fn != null && fn.side >= 0 && fn.facingType >= 0).Select(fn => new Tuple<FrontOnDrawingObj, double, double>(fn, fn.X, fn.X + fn.Width)).ToList();
                //        .............................................      FODs of fittings in the range .......................................................
                long fittingFitTollerance = (lastBayX2 - startBayX) / 20;
                // Positions of every fitting; each case below filters them by X.
                IEnumerable<PositionObj> positions = planogram.Fittings.SelectMany(ft => ft.Positions);

                // When every bay is exported, all fittings, positions and points of sale are added
                // at full width with no clipping.
                if (startBayIndex == 0 && baysCount == planogram.Bays.Count)
                {
                    frontOnDisplay.AddRange(planogram.Fittings.SelectMany(ft => ft.frontOnDrawings).Where(fn => fn != null && fn.side >= 0 && fn.facingType >= 0).Select(fn => new Tuple<FrontOnDrawingObj, double, double>(fn, fn.X, fn.X + fn.Width)));
                    frontOnDisplay.AddRange(positions.SelectMany(psn => psn.frontOnDrawings).Where(fn => fn != null && fn.side >= 0 && fn.facingType >= 0).Select(fn => new Tuple<FrontOnDrawingObj, double, double>(fn, fn.X, fn.X + fn.Width)));
                    frontOnDisplay.AddRange(planogram.PointsOfSale.SelectMany(ft => ft.frontOnDrawings).Where(fn => fn != null && fn.side >= 0 && fn.facingType >= 0).Select(fn => new Tuple<FrontOnDrawingObj, double, double>(fn, fn.X, fn.X + fn.Width)));
                }
                else if (startBayIndex == 0)
                {
                    // First range, so only the right edge is clipped. fittingFitTollerance is one
                    // twentieth of the range width (bays spanning 0 to 40000 give 2000). A fitting
                    // starting before lastBayX2 stays whole if its owner overhangs that edge by
                    // less than the tolerance; otherwise it is cut at lastBayFODX2.
                    frontOnDisplay.AddRange(planogram.Fittings.Where(ft => ft.X < lastBayX2).SelectMany(ft => ft.frontOnDrawings).Where(fn => fn != null && fn.side >= 0 && fn.facingType >= 0).Select(fn => new Tuple<FrontOnDrawingObj, double, double>(fn, fn.X, ((fn.ObjectOf.X + fn.ObjectOf.Width - fittingFitTollerance < lastBayX2) ? (fn.X + fn.Width) : (lastBayFODX2)))));
                    // A position or point of sale whose centre lies before the edge is drawn whole
                    // even if it overhangs. One whose centre is past the edge keeps only the part
                    // from its X up to the edge.
                    frontOnDisplay.AddRange(positions.SelectMany(psn => psn.frontOnDrawings).Where(fn => fn != null && fn.side >= 0 && fn.facingType >= 0 && fn.X < lastBayFODX2).Select(fn => new Tuple<FrontOnDrawingObj, double, double>(fn, fn.X, ((fn.X + fn.Width / 2 < lastBayFODX2) ? (fn.X + fn.Width) : (lastBayFODX2)))));
                    frontOnDisplay.AddRange(planogram.PointsOfSale.SelectMany(ft => ft.frontOnDrawings).Where(fn => fn != null && fn.side >= 0 && fn.facingType >= 0 && fn.X < lastBayFODX2).Select(fn => new Tuple<FrontOnDrawingObj, double, double>(fn, fn.X, ((fn.X + fn.Width / 2 < lastBayFODX2) ? (fn.X + fn.Width) : (lastBayFODX2)))));
                }
                else if (startBayIndex + baysCount == planogram.Bays.Count)
                {
                    // Last range mirrors the first on the left edge: fittings stay whole if their
                    // owner starts less than the tolerance before startBayX.
                    frontOnDisplay.AddRange(planogram.Fittings.Where(ft => ft.X + ft.Width > startBayX).SelectMany(ft => ft.frontOnDrawings).Where(fn => fn != null && fn.side >= 0 && fn.facingType >= 0).Select(fn => new Tuple<FrontOnDrawingObj, double, double>(fn, ((fn.ObjectOf.X + fittingFitTollerance > startBayX) ? (fn.X) : (startBayFODX)), (fn.X + fn.Width))));
                    // The centre test uses >=, so a drawing centred exactly on the left edge is
                    // kept whole.
                    frontOnDisplay.AddRange(positions.SelectMany(psn => psn.frontOnDrawings).Where(fn => fn != null && fn.side >= 0 && fn.facingType >= 0 && fn.X + fn.Width > startBayFODX).Select(fn => new Tuple<FrontOnDrawingObj, double, double>(fn, ((fn.X + fn.Width / 2 >= startBayFODX) ? (fn.X) : (startBayFODX)), (fn.X + fn.Width))));
                    frontOnDisplay.AddRange(planogram.PointsOfSale.SelectMany(ft => ft.frontOnDrawings).Where(fn => fn != null && fn.side >= 0 && fn.facingType >= 0 && fn.X + fn.Width > startBayFODX).Select(fn => new Tuple<FrontOnDrawingObj, double, double>(fn, ((fn.X + fn.Width / 2 >= startBayFODX) ? (fn.X) : (startBayFODX)), (fn.X + fn.Width))));
                }
                else
                {
                    // Middle range: both edges are clipped, with the same tolerance and centre
                    // rules as above.
                    frontOnDisplay.AddRange(planogram.Fittings.Where(ft => ft.X < lastBayX2 && ft.X + ft.Width > startBayX).SelectMany(ft => ft.frontOnDrawings).Where(fn => fn != null && fn.side >= 0 && fn.facingType >= 0).Select(fn => new Tuple<FrontOnDrawingObj, double, double>(fn, ((fn.ObjectOf.X + fittingFitTollerance > startBayX) ? (fn.X) : (startBayFODX)), ((fn.ObjectOf.X + fn.ObjectOf.Width - fittingFitTollerance < lastBayX2) ? (fn.X + fn.Width) : (lastBayFODX2)))));
                    frontOnDisplay.AddRange(positions.SelectMany(psn => psn.frontOnDrawings).Where(fn => fn != null && fn.side >= 0 && fn.facingType >= 0 && fn.X < lastBayFODX2 && fn.X + fn.Width > startBayFODX).Select(fn => new Tuple<FrontOnDrawingObj, double, double>(fn, ((fn.X + fn.Width / 2 >= startBayFODX) ? (fn.X) : (startBayFODX)), ((fn.X + fn.Width / 2 < lastBayFODX2) ? (fn.X + fn.Width) : (lastBayFODX2)))));
                    // Points of sale here are clipped by comparing their owner's own extents with
                    // the bay edges, with no tolerance and no centre test.
                    frontOnDisplay.AddRange(planogram.PointsOfSale.SelectMany(ft => ft.frontOnDrawings).Where(fn => fn != null && fn.side >= 0 && fn.facingType >= 0 && fn.X < lastBayFODX2 && fn.X + fn.Width > startBayFODX).Select(fn => new Tuple<FrontOnDrawingObj, double, double>(fn, ((fn.ObjectOf.X > startBayX) ? (fn.X) : (startBayFODX)), ((fn.ObjectOf.X + fn.ObjectOf.Width < lastBayX2) ? (fn.X + fn.Width) : (lastBayFODX2)))));
                }

                // Each "no..." option removes every drawing whose owner has that type index. This
                // happens after clipping, so the bounding box below ignores the removed drawings.
                if (Specifications.Any(sp => !string.IsNullOrEmpty(sp.String1) && (sp.String1.ToLower().Replace(" ", string.Empty) == "nobays")))
                {
                    frontOnDisplay = frontOnDisplay.Where(eo => eo.Item1.ObjectOf.typeIndex != PhysicalObj.TypeIndexBay).ToList();
                }

                if (Specifications.Any(sp => !string.IsNullOrEmpty(sp.String1) && (sp.String1.ToLower().Replace(" ", string.Empty) == "nofittings")))
                {
                    frontOnDisplay = frontOnDisplay.Where(eo => eo.Item1.ObjectOf.typeIndex != PhysicalObj.TypeIndexFitting).ToList();
                }

                if (Specifications.Any(sp => !string.IsNullOrEmpty(sp.String1) && (sp.String1.ToLower().Replace(" ", string.Empty) == "nopositions")))
                {
                    frontOnDisplay = frontOnDisplay.Where(eo => eo.Item1.ObjectOf.typeIndex != PhysicalObj.TypeIndexPosition).ToList();
                }

                if (Specifications.Any(sp => !string.IsNullOrEmpty(sp.String1) && (sp.String1.ToLower().Replace(" ", string.Empty) == "nopointofsale" || sp.String1.ToLower().Replace(" ", string.Empty) == "nopointsofsale")))
                {
                    // typeIndex 4 is the type that these point-of-sale options remove and that
                    // posOfSaleImages controls below.
                    frontOnDisplay = frontOnDisplay.Where(eo => eo.Item1.ObjectOf.typeIndex != 4).ToList();
                }

                // Sorted by Z so that shapes are emitted in ascending Z order.
                frontOnDisplay = frontOnDisplay.OrderBy(fn => fn.Item1.Z).ToList();

                if (frontOnDisplay.Count > 0)
                {
                    // The bounding box uses the clipped X limits but the full Y extent of each
                    // drawing.
                    double minx = frontOnDisplay.Min(exp => exp.Item2);
                    double maxx2 = frontOnDisplay.Max(exp => exp.Item3);

                    double miny = frontOnDisplay.Min(exp => exp.Item1.Y);
                    double maxy2 = frontOnDisplay.Max(exp => exp.Item1.Y + exp.Item1.Height);

                    double widthSecond = maxx2 - minx;
                    double heightSecond = maxy2 - miny;
                    // A set with no width or height draws nothing.
                    if (widthSecond > 0 && heightSecond > 0)
                    {
                        // Fit whichever dimension is tighter. E.g. with an area of 640 by 400 and
                        // content of 1000 by 300: 1000 / 640 = 1.56 beats 300 / 400 = 0.75. That
                        // gives scale = 0.64, content 192 high, and y1 = (400 - 192) / 2 = 104 to
                        // centre it vertically.
                        if ((widthSecond / widthFirst) > (heightSecond / heightFirst))
                        {
                            x1 = x * visualExport.pageX / 100;
                            scale = widthFirst / widthSecond;
                            y1 = (heightFirst - heightSecond * scale) / 2;
                        }
                        else
                        {

                            // Height-bound: the content fills the height and is centred
                            // horizontally.
                            y1 = 0;
                            scale = heightFirst / heightSecond;
                            x1 = x * visualExport.pageX / 100 + (widthFirst - widthSecond * scale) / 2;
                        }

                        // Page Y grows downward while drawing Y grows upward. originalY1 is
                        // therefore the page Y of drawing Y zero, measured up from the area's
                        // bottom edge y2. Subtracting (Y + Height) * scale from it later gives a
                        // shape's top.
                        double originalY1 = y2 * visualExport.pageY / 100 - y1 + miny * scale;
                        // Chosen so that minx lands on x1.
                        double originalX1 = x1 - minx * scale;

                        // These options are compared exactly, without the lowercasing and space
                        // removal used above.
                        bool posImages = !Specifications.Any(sp => sp.String1 == "NoPositionImages");
                        bool bayImages = !Specifications.Any(sp => sp.String1 == "NoBayImages");
                        bool fittingImages = !Specifications.Any(sp => sp.String1 == "NoFittingImages");
                        bool posOfSaleImages = !Specifications.Any(sp => sp.String1 == "NoPointOfSaleImages");

                        foreach (Tuple<FrontOnDrawingObj, double, double> ea in frontOnDisplay)
                        {
                            double xbegin = originalX1 + ea.Item2 * scale;
                            double width = (ea.Item3 - ea.Item2) * scale;
                            double ybegin = originalY1 - (ea.Item1.Y + ea.Item1.Height) * scale;
                            double height = (ea.Item1.Height) * scale;
                            if (width > 0 && height > 0)
                            {
                                double fracFromRight, fracFromLeft;
                                // fracFromRight is the share of the drawing cut off on its left,
                                // and fracFromLeft the share cut off on its right. E.g. X 100,
                                // Width 50, drawn from 120 gives (120 - 100) / 50 = 0.4. The
                                // equality tests give exactly zero for unclipped edges.
                                if (ea.Item2 == ea.Item1.X) { fracFromRight = 0; }
                                else { fracFromRight = Math.Max(0, (ea.Item2 - ea.Item1.X) / ea.Item1.Width); }
                                if (ea.Item3 == ea.Item1.X + ea.Item1.Width) { fracFromLeft = 0; }
                                else { fracFromLeft = Math.Max(0, (ea.Item1.X + ea.Item1.Width - ea.Item3) / ea.Item1.Width); }


                                // A drawing gets an image only if it has a fill image and its
                                // type's image option is on. All others, including types not in
                                // the switch, are drawn as plain rectangles.
                                bool includeFill = false;
                                if (ea.Item1.FillImageSource != null)
                                {
                                    switch (ea.Item1.ObjectOf.typeIndex)
                                    {
                                        case PhysicalObj.TypeIndexBay: includeFill = bayImages; break;
                                        case PhysicalObj.TypeIndexFitting: includeFill = fittingImages; break;
                                        case PhysicalObj.TypeIndexPosition: includeFill = posImages; break;
                                        case 4: includeFill = posOfSaleImages; break;
                                    }
                                }

                                if (includeFill)
                                {
                                    BitmapSource eaImage;
                                    if (includeImages)
                                    {
                                        // The resolution passed to FrontOnDrawingExportImage
                                        // differs between slide and PDF output and grows with
                                        // scale.
                                        double pixelsPerInch = pdfPage == null ? 1 : 13003;
                                        eaImage = FrontOnDrawingExportImage(ea.Item1, pixelsPerInch * scale);
                                    }
                                    else
                                    {
                                        eaImage = ea.Item1.FillImageSource;
                                    }
                                    if (eaImage != null)
                                    {
                                        // Position images are turned by Orientation modulo 4:
                                        // cases 1 to 3 rotate by 90, 180 and 270 degrees, and 0
                                        // leaves the image as it is.
                                        if (ea.Item1.ObjectOf.typeIndex == PhysicalObj.TypeIndexPosition && (((PositionObj)ea.Item1.ObjectOf).Orientation % 4 != 0))
                                        {
                                            switch(((PositionObj)ea.Item1.ObjectOf).Orientation % 4)
                                            {
                                                case 1: eaImage = ImageManipulation.Rotate90(eaImage); break;
                                                case 2: eaImage = ImageManipulation.Rotate180(eaImage); break;
                                                case 3: eaImage = ImageManipulation.Rotate270(eaImage); break;
                                            }
                                        }
                                    }
                                    // If no image could be had, the shape falls back to a
                                    // rectangle in its fill and border colours, with the border
                                    // width scaled.
                                    if (eaImage == null)
                                    {
                                        if (pdfPage == null)
                                        {
                                            // Convert.ToInt64 rounds slide coordinates to whole
                                            // numbers.
                                            AddRectangleToSlide(slide, Convert.ToInt64(xbegin), Convert.ToInt64(ybegin), Convert.ToInt64(width), Convert.ToInt64(height), ColorToPPTHex(ea.Item1.ColourColor), ColorToPPTHex(ea.Item1.BorderColourColor), Convert.ToInt32(ea.Item1.BorderThickness * scale));
                                        }
                                        else { AddRectangleToPage(pdfPage, xGraphics, xbegin, ybegin, width, height, ea.Item1.ColourColor, ea.Item1.BorderColourColor, true, ea.Item1.BorderThickness > 0, ea.Item1.BorderThickness * scale); }
                                    }
                                    else
                                    {
                                        // An unclipped drawing uses its image whole.
                                        if (fracFromLeft == 0 && fracFromRight == 0)
                                        {
                                            if (pdfPage == null) { AddImageToSlide(slide, eaImage, Convert.ToInt64(xbegin), Convert.ToInt64(ybegin), Convert.ToInt64(width), Convert.ToInt64(height)); }
                                            else { AddImageToPage(pdfPage, xGraphics, eaImage, xbegin, ybegin, width, height); }
                                        }
                                        else
                                        {
                                            // Pixels to crop follow the fractions, e.g. the 0.4
                                            // above on a 500-pixel-wide image gives fromLeft =
                                            // 200, and CropLeft removes 200 pixels. If both round
                                            // to zero, the image is placed uncropped into the
                                            // clipped box.
                                            int fromLeft = (int)Math.Round(eaImage.PixelWidth * fracFromRight);
                                            int fromRight = (int)Math.Round(eaImage.PixelWidth * fracFromLeft);
                                            if (fromLeft <= 0 && fromRight > 0)
                                            {
                                                eaImage = ImageManipulation.CropRight(eaImage, fromRight);
                                            }
                                            else if (fromRight <= 0 && fromLeft > 0)
                                            {
                                                eaImage = ImageManipulation.CropLeft(eaImage, fromLeft);
                                            }
                                            else if (fromLeft > 0 && fromRight > 0)
                                            {
                                                eaImage = ImageManipulation.CropLeft(eaImage, fromLeft);
                                                eaImage = ImageManipulation.CropRight(eaImage, fromRight);
                                            }
                                            // The cropped image is stretched to the clipped width
                                            // and height.
                                            if (pdfPage == null) { AddImageToSlide(slide, eaImage, Convert.ToInt64(xbegin), Convert.ToInt64(ybegin), Convert.ToInt64(width), Convert.ToInt64(height)); }
                                            else { AddImageToPage(pdfPage, xGraphics, eaImage, xbegin, ybegin, width, height); }
                                        }
                                    }
                                }
                                else
                                {
                                    // Drawings without an included fill image are drawn as
                                    // rectangles in their fill and border colours.
                                    if (pdfPage == null) { AddRectangleToSlide(slide, Convert.ToInt64(xbegin), Convert.ToInt64(ybegin), Convert.ToInt64(width), Convert.ToInt64(height), ColorToPPTHex(ea.Item1.ColourColor), ColorToPPTHex(ea.Item1.BorderColourColor), Convert.ToInt32(ea.Item1.BorderThickness * scale)); }
                                    else { AddRectangleToPage(pdfPage, xGraphics, xbegin, ybegin, width, height, ea.Item1.ColourColor, ea.Item1.BorderColourColor, true, ea.Item1.BorderThickness > 0, ea.Item1.BorderThickness * scale); }
                                }
                            }
                        }

                        // The first "PositionLabels" option with a non-empty String2 sets the
                        // mode, and without one the mode is "IfNoImage". "Never" skips labels;
                        // "Always" labels positions even when they have images.
                        string posLabels = Specifications.Any(sp => sp.String1 == "PositionLabels" && !string.IsNullOrEmpty(sp.String2)) ? Specifications.First(sp => sp.String1 == "PositionLabels" && !string.IsNullOrEmpty(sp.String2)).String2 : "IfNoImage";
                        if (posLabels != "Never")
                        {
                            // Each position's drawings are merged into one box: the owner,
                            // smallest left X, largest right X, lowest Y and highest top.
                            foreach (Tuple<PhysicalObj, double, double, double, double> exp in frontOnDisplay.Where(exp => exp.Item1.ObjectOf.typeIndex == PhysicalObj.TypeIndexPosition).GroupBy(exp => exp.Item1.ObjectOf).Select(fn => new Tuple<PhysicalObj, double, double, double, double>(fn.Key, fn.Min(exp => exp.Item2), fn.Max(exp => exp.Item3), fn.Min(exp => exp.Item1.Y), fn.Max(exp => exp.Item1.Y + exp.Item1.Height))).ToList())
                            {
                                double labelx = originalX1 + exp.Item2 * scale;
                                double labelWidth = (exp.Item3 - exp.Item2) * scale;
                                // labely is the box's top on the page, taken from its highest Y.
                                double labely = originalY1 - exp.Item5 * scale;
                                double labelHeight = (exp.Item5 - exp.Item4) * scale;
                                // Unless the mode is "Always", while position images are on, a
                                // position owning any drawing with a fill image gets no label.
                                if (posImages && posLabels != "Always")
                                {
                                    if (exp.Item1.frontOnDrawings.Any(fn => fn != null && fn.FillImageSource != null)) continue;
                                }
                                // The label comes from the owner's first drawing with a negative
                                // facingType. Its horizontal centre decides whether this range
                                // labels the position, so a position crossing the range edge is
                                // labelled only in the range holding that centre.
                                FrontOnDrawingObj fntObj = exp.Item1.frontOnDrawings.FirstOrDefault(fn => fn != null && fn.facingType < 0);
                                double fntNam = fntObj == null ? 0 : fntObj.X + fntObj.Width / 2;
                                if (fntObj != null && (fntNam >= startBayFODX) && (fntNam < lastBayFODX2))
                                {
                                    // Slide labels are passed a fixed 1200 size value, a flag for
                                    // black text and centre alignment.
                                    if (pdfPage == null) { AddStringToSlide(fntObj.Label, slide, Convert.ToInt64(labelx), Convert.ToInt64(labely), Convert.ToInt64(labelWidth), Convert.ToInt64(labelHeight), 1200, fntObj.LabelColour == "Black", true, "Center"); }
                                    else
                                    {
                                        // A PDF label needs non-blank text and a box wider than 4
                                        // and taller than 3, which leaves room for the 1-unit
                                        // inset on each side.
                                        if (!string.IsNullOrEmpty(fntObj.Label) && (fntObj.Label.Replace(" ", string.Empty).Length > 0) && (labelWidth > 4) && (labelHeight > 3))
                                        {
                                            // BestAspectTextWidth is given the height-to-width
                                            // ratio of the inset box.
                                            double textWidth = BestAspectTextWidth(xGraphics, fntObj.Label, (labelHeight - 3) / (labelWidth - 2));
                                            // Font size is 95% of inner width over the returned
                                            // text width, rounded down to one decimal and capped
                                            // at 18. E.g. inner width 50 and text width 100 give
                                            // floor(47.5) / 10 = 4.7. Sizes of 1 or less are
                                            // skipped.
                                            double fontSize = Math.Min(18, Math.Floor(95 * (labelWidth - 2) / textWidth)/10);
                                            if (fontSize > 1)
                                            {
                                                // The label is inset by 1 unit from the box on each
                                                // side.
                                                AddFormattedStringToPage(fntObj.Label, pdfPage, xGraphics, labelx + 1, labely -1, labelWidth - 2, labelHeight - 2, fontSize, fntObj.LabelColour == "Black");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
