/*
 * Gathers bulk operations on a planogram: exporting its front-on drawings as SVG text, mapping a
 * 3D viewport point to planogram coordinates, and placing the resize handle for a selected point
 * of sale. It also works out which shelves must be re-merchandised after a fitting or point of
 * sale changes, and records the positions' X values so they can be reverted. Most edits are built
 * as DoingObj steps and passed to doc.AddAndDo rather than applied directly. Other members save
 * the planogram's automation actions as a named preset or copy them to the clipboard.
 */
using LiveChartsCore.Kernel;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    public partial class PlanogramObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the SVG as a list of fragments: the opening svg tag first, then one element or
        /// text run per drawing, then the closing tag. With no drawings, width and height are 0 and
        /// only the two tags are returned.
        /// </summary>
        public List<string> SVG(bool hiRes)
        {
            double scale = this.PlanScale;

            // Width is the horizontal span of all drawings. Height is the highest top edge, so it
            // still includes any gap below the lowest drawing, which the header subtracts again.
            double width = FrontOnDrawings.Count > 0 ? FrontOnDrawings.Max(fod => fod.X + fod.Width) - FrontOnDrawings.Min(fod => fod.X) : 0;
            double height = FrontOnDrawings.Count > 0 ? FrontOnDrawings.Max(fod => fod.Y + fod.Height) : 0;

            List<string> outputs = [];
            // The svg height is measured from the lowest drawing to the highest top edge.
            // Invariant culture keeps decimal points as '.' whatever the user's locale.
            outputs.Insert(0, $"<svg width=\"{(width * scale).ToString(CultureInfo.InvariantCulture)}\" height=\"{((height - (FrontOnDrawings.Count > 0 ? FrontOnDrawings.Min(fod => fod.Y) : 0)) * scale).ToString(CultureInfo.InvariantCulture)}\" xmlns=\"http://www.w3.org/2000/svg\" >");

            if (FrontOnDrawings.Count > 0)
            {
                double minX = FrontOnDrawings.Min(fod => fod.X);

                // Drawings are written in ascending Z, so items further forward appear later in
                // the SVG and paint over those behind.
                foreach (FrontOnDrawingObj fod in FrontOnDrawings.OrderBy(fod => fod.Z))
                {
                    // X is shifted so the leftmost drawing starts at 0.
                    double x = scale * (fod.X - minX);
                    // Planogram Y grows upwards while SVG y grows downwards, so each box's top
                    // edge is flipped against the overall height.
                    double y = scale * (height - fod.Y - fod.Height);

                    // A facingType of -1 marks a label drawing, which produces only text. Other
                    // drawings are drawn only when side is 0 or more, and the rest are skipped.
                    if (fod.facingType == -1)
                    {
                        if (!String.IsNullOrEmpty(fod.Label) && fod.LabelVisibility == "Visible")
                        {

                            // The label is measured in WPF at a fixed size of 240 so its width and
                            // line height can be compared with LabelWidth.
                            FormattedText ftx = new(fod.Label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 240,
                                (fod.LabelColour == "Black" ? Brushes.Black : Brushes.White), VisualTreeHelper.GetDpi(doc.App.Main).PixelsPerDip);

                            // Factor that converts measured text units into output units, taken
                            // from how the drawing's scaled width compares with LabelWidth.
                            double fontHeight = scale * fod.Width / fod.LabelWidth;

                            if (ftx.Width > fod.LabelWidth)
                            {
                                // Wraps by character count rather than by words. For example, a
                                // 20-character label measuring 1000 against a LabelWidth of 500
                                // gives floor(20 * 500 / 1000) = 10 characters per line. The count
                                // is never less than 1.
                                int maxCharactersInLine = Math.Max(1, Convert.ToInt32(Math.Floor(fod.Label.Length * fod.LabelWidth / ftx.Width)));
                                List<List<char>> lines = [];
                                List<char> line = [];
                                foreach (char c in fod.Label)
                                {
                                    // Spaces are dropped only at the start of a line, so a wrapped
                                    // line never begins with the space at the break.
                                    if (line.Count > 0 || c != ' ') line.Add(c);
                                    if (line.Count == maxCharactersInLine)
                                    {
                                        lines.Add(line);
                                        line = [];
                                    }
                                }
                                // Adds the partly filled final line as the last entry.
                                if (!lines.Contains(line)) lines.Add(line);
                                List<string> linesList = [.. lines.Select(cl => new string(cl.ToArray()))];

                                // Lines are spaced at 0.8 of the measured line height. If the
                                // block is taller than the scaled box, the font factor is shrunk
                                // by the ratio so the block fits exactly. Otherwise the block is
                                // centred vertically by adding half the spare height.
                                if (linesList.Count * ftx.Height * fontHeight * 0.8 > scale * fod.Height)
                                {
                                    fontHeight *= scale * fod.Height / (linesList.Count * ftx.Height * fontHeight * 0.8);
                                }
                                else
                                {
                                    y += ((scale * fod.Height) - (linesList.Count * ftx.Height * fontHeight * 0.8)) / 2;
                                }


                                // Moves y from the top of the block down to the first line's
                                // baseline, 0.65 of a line height.
                                y += ftx.Height * fontHeight * 0.65;

                                foreach (string line1 in linesList)
                                {
                                    // Each line is centred using the average character width times
                                    // the characters per line. All wrapped lines therefore share
                                    // the same x, even a shorter last line. The font size is
                                    // fontHeight * 230 rounded down to one decimal place, e.g. 0.5
                                    // gives floor(1150) / 10 = 115.
                                    outputs.Add($"<text x=\"{(x + fontHeight * ((fod.LabelWidth - (maxCharactersInLine * ftx.Width / fod.Label.Length)) / 2)).ToString(CultureInfo.InvariantCulture)}\" " +
                                        $"y=\"{y.ToString(CultureInfo.InvariantCulture)}\" " +
                                        $"style=\"font-size:{(Math.Floor(fontHeight * 2300) / 10).ToString(CultureInfo.InvariantCulture)}\" " +
                                        $"fill=\"{fod.LabelColour}\" " +
                                        $">");
                                    // '&' is escaped first so the '&' in the entities added
                                    // afterwards is not escaped a second time.
                                    outputs.Add(line1.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&apos;").Replace("\"", "&quot;"));
                                    outputs.Add($"</text>");

                                    // Steps down one line spacing, matching the 0.8 factor used
                                    // when sizing the block.
                                    y += ftx.Height * fontHeight * 0.8;
                                }
                            }
                            else
                            {
                                // Unwrapped label: centred horizontally on the measured width and
                                // placed roughly at the vertical middle of the box, using the same
                                // font-size rounding as wrapped lines.
                                outputs.Add($"<text x=\"{(x + fontHeight * (fod.LabelWidth - ftx.Width) / 2).ToString(CultureInfo.InvariantCulture)}\" " +
                                    $"y=\"{(y + ((scale * fod.Height + (fontHeight * ftx.Height / 2)) / 2)).ToString(CultureInfo.InvariantCulture)}\" " +
                                    $"style=\"font-size:{(Math.Floor(fontHeight * 2300) / 10).ToString(CultureInfo.InvariantCulture)}\" " +
                                    $"fill=\"{fod.LabelColour}\" " +
                                    $">");
                                outputs.Add(fod.Label.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&apos;").Replace("\"", "&quot;"));
                                outputs.Add($"</text>");
                            }
                        }
                    }
                    else if (fod.side >= 0)
                    {
                        // Boxes showing an image embed it as a base64 href. Any other box becomes
                        // a coloured rectangle with a scaled border.
                        if (fod.ShowImage && fod.FillImageSource != null)
                        {
                            BitmapSource toUse;
                            // For low-resolution output of a position whose fill is one of its
                            // product's images, the highlight's small image under the same key is
                            // used when one exists. Otherwise the full fill image is embedded.
                            if (!hiRes && fod.ObjectOf.typeIndex == PhysicalObj.TypeIndexPosition &&
                                ((PositionObj)fod.ObjectOf).Product.Images.Any(kvp => kvp.Value == fod.FillImageSource))
                            {
                                ProductObj product = ((PositionObj)fod.ObjectOf).Product;
                                KeyValuePair<string, BitmapSource> imageKVP = product.Images.First(kvp => kvp.Value == fod.FillImageSource);
                                if (product.highlight != null && product.highlight.smallImages != null && product.highlight.smallImages.ContainsKey(imageKVP.Key)) toUse = product.highlight.smallImages[imageKVP.Key];
                                else toUse = fod.FillImageSource;
                            }
                            else
                            {
                                toUse = fod.FillImageSource;
                            }

                            // preserveAspectRatio none stretches the image to fill the box
                            // exactly, whatever its pixel proportions.
                            outputs.Add($"<image preserveAspectRatio=\"none\" x=\"{x.ToString(CultureInfo.InvariantCulture)}\" y=\"{y.ToString(CultureInfo.InvariantCulture)}\" height=\"{(scale * fod.Height).ToString(CultureInfo.InvariantCulture)}\" width=\"{(scale * fod.Width).ToString(CultureInfo.InvariantCulture)}\" href=\"{ImageManipulation.SVGBase64(toUse)}\" />");
                        }
                        else
                        {
                            outputs.Add($"<rect x=\"{x.ToString(CultureInfo.InvariantCulture)}\" " +
                                $"y=\"{y.ToString(CultureInfo.InvariantCulture)}\" " +
                                $"height=\"{(scale * fod.Height).ToString(CultureInfo.InvariantCulture)}\" " +
                                $"width=\"{(scale * fod.Width).ToString(CultureInfo.InvariantCulture)}\" " +
                                $"fill=\"{fod.SVGColour}\" " +
                                $"style=\"stroke:{fod.SVGBorderColour};stroke-width:{(fod.BorderThickness * scale).ToString(CultureInfo.InvariantCulture)}\" " +
                                $"/>");
                        }
                    }
                }
            }

            outputs.Add($"</svg>");

            return outputs;
        }

        #region Mouse3D
        /// <summary>
        /// Projects a viewport pixel onto the planogram plane at depth spannerZ, returning
        /// planogram X and Y.
        /// </summary>
        public Point ViewPortXY2SpannerXY(Point viewPortXY, Size viewPortSize, long spannerZ)
        {
            // Offsets from the viewport centre are divided by the larger dimension, so along that
            // axis they run from -0.5 to 0.5. Y is negated because screen y grows downwards.
            double maxSize = Math.Max(viewPortSize.Width, viewPortSize.Height);
            double screenProportionFromViewPortMidpointX = (viewPortXY.X - (viewPortSize.Width / 2)) / maxSize;
            double screenProportionFromViewPortMidpointY = ((viewPortSize.Height / 2) - viewPortXY.Y) / maxSize;

            // fieldOfView * PI / 360 is half the field of view in radians. For a square viewport,
            // a point at the right edge gives 2 * 0.5 * tan(half FOV), so its angle is exactly
            // half the field of view.
            double angleFromViewPointXOfViewPortXY = Math.Atan((2 * screenProportionFromViewPortMidpointX) * Math.Tan(fieldOfView * Math.PI / 360));
            double angleFromViewPointYOfViewPortXY = Math.Atan((2 * screenProportionFromViewPortMidpointY) * Math.Tan(fieldOfView * Math.PI / 360));

            // The look direction's tilt is turned into angles and combined with the pixel's angle.
            // X adds its tilt and Y subtracts its tilt because of the sign conventions of the two
            // axes.
            double anglePerpendicularToViewPortXX = -Math.Atan(lookX / lookZ);
            double anglePerpendicularToViewPortXY = Math.Atan(lookY / lookZ);

            double angleOfViewPortXYFromFileXZPlane = angleFromViewPointXOfViewPortXY + anglePerpendicularToViewPortXX;
            double angleOfViewPortXYFromFileYZPlane = angleFromViewPointYOfViewPortXY - anglePerpendicularToViewPortXY;

            double tanAngleOfViewPortXYFromFileXZPlane = Math.Tan(angleOfViewPortXYFromFileXZPlane);
            double tanAngleOfViewPortXYFromFileYZPlane = Math.Tan(angleOfViewPortXYFromFileYZPlane);

            // The distance from the viewpoint to the target depth, multiplied by the tangents,
            // gives the sideways offsets from the viewpoint's X and Y.
            double zAboveViewPoint = viewPointZ - spannerZ;

            double spannerX = viewPointX + zAboveViewPoint * tanAngleOfViewPortXYFromFileXZPlane;
            double spannerY = viewPointY + zAboveViewPoint * tanAngleOfViewPortXYFromFileYZPlane;

            return new Point(spannerX, spannerY);
        }

        /// <summary>
        /// Hides the resize handle unless the first selected object has typeIndex 4, the
        /// point-of-sale type cast below. Otherwise it sizes the handle over the front-on drawing
        /// that faces the viewer.
        /// </summary>
        public void FormatPointOfSaleResize()
        {
            if (this.doc != null)
            {
                if (this.SelectedObject.Count == 0 || this.SelectedObject[0].typeIndex != 4)
                {
                    this.doc.App.ReSizeVisibility = "Collapsed";
                }
                else
                {
                    PointOfSaleObj pointOfSale = this.SelectedObject[0] as PointOfSaleObj;
                    this.doc.App.ReSizeVisibility = "Visible";
                    FrontOnDrawingObj reSizeFrontOnDrawing;
                    // Angles within ±4500 on both axes use drawing 1. AngleDown is tested before
                    // AngleRight, so when both are beyond the limit the choice follows AngleDown
                    // (2 for down, 0 for up). Only then does AngleRight pick 4, and the remaining
                    // case picks 3.
                    if (pointOfSale.AngleDown >= -4500 && pointOfSale.AngleDown <= 4500 && pointOfSale.AngleRight >= -4500 && pointOfSale.AngleRight <= 4500)
                    {
                        reSizeFrontOnDrawing = pointOfSale.frontOnDrawings[1];
                    }
                    else if (pointOfSale.AngleDown > 4500)
                    {
                        reSizeFrontOnDrawing = pointOfSale.frontOnDrawings[2];
                    }
                    else if (pointOfSale.AngleDown < -4500)
                    {
                        reSizeFrontOnDrawing = pointOfSale.frontOnDrawings[0];
                    }
                    else if (pointOfSale.AngleRight > 4500)
                    {
                        reSizeFrontOnDrawing = pointOfSale.frontOnDrawings[4];
                    }
                    else
                    {
                        reSizeFrontOnDrawing = pointOfSale.frontOnDrawings[3];
                    }
                    // The planogram offsets are added before scaling. Left and bottom are moved by
                    // 4 so the handle sits slightly outside the drawing's edges.
                    this.doc.App.ReSizeLeft = (leftOffset + reSizeFrontOnDrawing.X) * this.PlanScale - 4;
                    this.doc.App.ReSizeWidth = reSizeFrontOnDrawing.Width * this.PlanScale;
                    this.doc.App.ReSizeBottom = (bottomOffset + reSizeFrontOnDrawing.Y) * this.PlanScale - 4;
                    this.doc.App.ReSizeHeight = reSizeFrontOnDrawing.Height * this.PlanScale;
                }
            }
        }

        /// <summary>
        /// Takes the moving-block model out of the 3D container if it is there. The flag is cleared
        /// in every case so the model is known to be absent afterwards.
        /// </summary>
        public void RemoveMovingBlock()
        {
            if (doc.App.Main.ContainerUIElement3D_Planogram.Children.Contains(movingBlockModel))
            {
                doc.App.Main.ContainerUIElement3D_Planogram.Children.Remove(movingBlockModel);
            }

            movingBlockInserted = false;
        }

        /// <summary>
        /// Same as RemoveMovingBlock, for the insert-marker model and its flag.
        /// </summary>
        public void RemoveInsert()
        {
            if (doc.App.Main.ContainerUIElement3D_Planogram.Children.Contains(insertModel))
            {
                doc.App.Main.ContainerUIElement3D_Planogram.Children.Remove(insertModel);
            }

            insertInserted = false;
        }
        #endregion

        public IEnumerable<FrontOnDrawingObj> NonNullDrawings() => FrontOnDrawings.Where(fn => fn != null);

        /// <summary>
        /// Re-merchandises every shelf whose usable space clashes with either fitting passed in,
        /// plus the changed fitting itself. Returns each position on those shelves with Manual
        /// flow, paired with its X before re-merchandising.
        /// </summary>
        public List<Tuple<PositionObj, long>> FittingChangeReMerch(FittingObj fittingClone, FittingObj fitting)
        {
            List<(FittingObj shelf, PhysicalObj obj)> shelfSpaces =
                [.. Fittings
                .Where(ft => ft.FittingType == "Shelf")
                .Select(ft => (shelf: ft, obj: ft.MerchandisableShelfSpaceObject()))];

            // Each shelf space gets a fresh EncapsulateObj before the clash tests, so the checks
            // use the shelves' current geometry.
            shelfSpaces.ForEach(fn => fn.obj.encapsulate = new EncapsulateObj(fn.obj));

            List<FittingObj> toBeReMerched =[.. shelfSpaces.Where(fn => PhysicalObjectsClash(fn.obj, fittingClone) || PhysicalObjectsClash(fn.obj, fitting)).Select(fn => fn.shelf)];

            // The changed fitting is always re-merchandised, even when nothing clashes with it.
            if (!toBeReMerched.Contains(fitting)) toBeReMerched.Add(fitting);

            // The list is built in full before ReMerchandiseMany runs, so the X values recorded
            // are the ones before re-merchandising.
            List<Tuple<PositionObj, long>> toRevert =
                [.. toBeReMerched.Where(ft => ft.Flow == "Manual")
                .SelectMany(ft => ft.Positions)
                .Select(psn => new Tuple<PositionObj, long>(psn, psn.X))];

            this.doc.App.ReMerchandiseMany(toBeReMerched);

            return toRevert;
        }

        /// <summary>
        /// Re-merchandising happens only when the point of sale obstructs. Otherwise nothing is
        /// changed and an empty list is returned.
        /// </summary>
        public List<Tuple<PositionObj, long>> PointOfSaleChangeReMerch(PointOfSaleObj pointOfSaleClone, PointOfSaleObj pointOfSale)
        {
            if (pointOfSale.Obstructs)
            {
                List<(FittingObj shelf, PhysicalObj obj)> shelfSpaces =
                    [.. Fittings
                    .Where(ft => ft.FittingType == "Shelf")
                    .Select(ft => (shelf: ft, obj: ft.MerchandisableShelfSpaceObject()))];

                shelfSpaces.ForEach(fn => fn.obj.encapsulate = new EncapsulateObj(fn.obj));

                // Objects whose encapsulation clashes with either point of sale are combined with
                // shelves whose usable space clashes with either one.
                List<PhysicalObj> toReMerch = this.EncapsulatesClash(pointOfSaleClone);
                toReMerch.AddRange(this.EncapsulatesClash(pointOfSale));
                toReMerch.AddRange(shelfSpaces.Where(fn => PhysicalObjectsClash(fn.obj, pointOfSaleClone) || PhysicalObjectsClash(fn.obj, pointOfSale))
                    .Select(fn => fn.shelf));
                List<FittingObj> toReMerchFittings = [.. toReMerch.OfType<FittingObj>()]; // ignore bays

                List<Tuple<PositionObj, long>> toRevert =
                    [.. toReMerchFittings.Where(ft => ft.Flow == "Manual")
                       .SelectMany(ft => ft.Positions)
                       .Select(psn => new Tuple<PositionObj, long>(psn, psn.X))];

                this.doc.App.ReMerchandiseMany(toReMerchFittings);

                return toRevert;
            }
            return [];
        }

        public void JoinShelfOnLeft(FittingObj shelf)
        {
            FittingObj leftShelf = Fittings.FirstOrDefault(ft => ft.FittingType == "Shelf" && ft.TopOfFitting == shelf.TopOfFitting &&
                ft.X + ft.Width == shelf.X && ft.AngleDown == shelf.AngleDown);
            if (leftShelf != null) JoinShelves(leftShelf, shelf);
        }

        /// <summary>
        /// Looks for a shelf at the same top height and angle whose left edge is exactly at this
        /// shelf's right edge. The first match is joined, keeping the left shelf as the first
        /// argument.
        /// </summary>
        public void JoinShelfOnRight(FittingObj shelf)
        {
            FittingObj rightShelf = Fittings.FirstOrDefault(ft => ft.FittingType == "Shelf" && ft.TopOfFitting == shelf.TopOfFitting &&
                ft.X == shelf.X + shelf.Width && ft.AngleDown == shelf.AngleDown);
            if (rightShelf != null) JoinShelves(shelf, rightShelf);
        }

        /// <summary>
        /// Records each fitting's current flow next to the new one so the step can be undone. Every
        /// fitting is included, even those already using the new flow.
        /// </summary>
        public void SetAllFittingsFlow(string newFlow)
        {
            doc.AddAndDo(new DoingObj(doc)
            {
                doingAction = "Set Fittings Flow",
                targetObject = this,
                referenceObject1 = Fittings.Select(ft => new Tuple<FittingObj, string>(ft, ft.Flow)).ToList(),
                referenceObject2 = Fittings.Select(ft => new Tuple<FittingObj, string>(ft, newFlow)).ToList()
            });
        }

        public void ChangeAllPositionsMerchStyle(string newStyle)
        {
            // A step is added only when at least one position differs from the new style.
            if (Fittings.SelectMany(ft => ft.Positions).Any(psn => psn.MerchStyle != newStyle))
            {
                doc.AddAndDo(PositionsMerchStyleDoing(Fittings.SelectMany(ft => ft.Positions), newStyle));
            }
        }

        /// <summary>The step that gives these positions of this planogram the style, not yet done.</summary>
        public DoingObj PositionsMerchStyleDoing(IEnumerable<PositionObj> positions, string newStyle)
        {
            // positionsDetails is a snapshot of every position on every fitting, not just the ones
            // passed in. Only positions whose style differs and whose product has dimensions for
            // the new style are changed. Each keeps its old style and LinearFacings for undo.
            return new DoingObj(doc)
            {
                doingAction = "Set Positions Merchandising Style",
                targetObject = this,
                positionsDetails = Fittings.SelectMany(ft => ft.PositionsDetails()).ToList(),
                referenceObject2 = positions
                    .Where(psn => psn.MerchStyle != newStyle && psn.Product.HasMerchStyleDimensions(newStyle))
                    .Select(psn => new Tuple<PositionObj, string, int>(psn, psn.MerchStyle, psn.LinearFacings))
                    .ToList(),
                doingReference = newStyle
            };
        }

        /// <summary>
        /// Collects a step for each position whose minimum facings differ from its current linear
        /// facings. A single step is added as it is. Zero or several steps are wrapped in one
        /// combined step, so they are added and undone together.
        /// </summary>
        public void AllPositionsMinimumFacings(bool asDesired)
        {
            List<DoingObj> doings = [];

            foreach (PositionObj psn in Fittings.SelectMany(ft => ft.Positions))
            {
                if (psn.MinimumFacings(asDesired) != psn.LinearFacings) doings.Add(psn.MinimumFacingsDoing(asDesired));
            }

            if (doings.Count == 1) doc.AddAndDo(doings[0]);
            else doc.AddAndDo(new DoingObj(doc)
            {
                doingAction = "Positions Minimum Facings",
                targetObject = this,
                referenceObject1 = doings
            });
        }

        /// <summary>
        /// Snapshots the positions of both shelves so the join can be undone. long1 keeps the first
        /// shelf's width and long2 the combined width, e.g. 900 and 1200 give 900 and 2100.
        /// </summary>
        public void JoinShelves(FittingObj shelf1, FittingObj shelf2)
        {
            List<Tuple<PositionObj, List<Tuple<System.Reflection.PropertyInfo, object>>>> toBeRestored = shelf1.PositionsDetails();
            toBeRestored.AddRange(shelf2.PositionsDetails());

            doc.AddAndDo(new DoingObj(doc)
            {
                doingAction = "Combine Shelves",
                referenceObject1 = shelf1,
                referenceObject2 = shelf2,
                positionsDetails = toBeRestored,
                long1 = shelf1.Width,
                long2 = shelf1.Width + shelf2.Width
            });
        }

        public void DeSelectRemoved()
        {
            // Loops over a copy because DeSelectObject changes SelectedObjects. The Contains check
            // skips objects already gone from the selection.
            foreach (PhysicalObj ph in SelectedObjects.ToList())
            {
                switch (ph.typeIndex)
                {
                    case PhysicalObj.TypeIndexBay:
                        if (!Bays.Contains((BayObj)ph) && SelectedObjects.Contains(ph)) DeSelectObject(ph, false);
                        break;
                    case PhysicalObj.TypeIndexFitting:
                        if (!Fittings.Contains((FittingObj)ph) && SelectedObjects.Contains(ph)) DeSelectObject(ph, false);
                        break;
                    // A position counts as removed when its own fitting no longer lists it.
                    case PhysicalObj.TypeIndexPosition:
                        if (!((PositionObj)ph).Fitting.Positions.Contains((PositionObj)ph) && SelectedObjects.Contains(ph)) DeSelectObject(ph, false);
                        break;
                    case 4:
                        if (!PointsOfSale.Contains((PointOfSaleObj)ph) && SelectedObjects.Contains(ph)) DeSelectObject(ph, false);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Asks for a preset name and does nothing if the dialog is cancelled or the name is empty.
        /// A name already used, ignoring case, gets the first free numeric suffix: if "Endcap" and
        /// "Endcap 1" exist, "Endcap 2" is used.
        /// </summary>
        public void CreatePlanogramPreset()
        {
            InputStringDialog inputStringDialog = new($"{SpannerLanguage.Create} {SpannerLanguage.Preset} {SpannerLanguage.Planogram} {SpannerLanguage.from} {this.name}",
                $"{SpannerLanguage.Enter} {SpannerLanguage.New} {SpannerLanguage.Preset} {SpannerLanguage.Name}", false);

            if (inputStringDialog.ShowDialog() == true)
            {
                if (!string.IsNullOrEmpty(inputStringDialog.InputtedText))
                {
                    string name = inputStringDialog.InputtedText;
                    if (doc.App.SettingsPlanograms.Any(tpl => string.Equals(tpl.Item1, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        int indx = 1;
                        while (doc.App.SettingsPlanograms.Any(tpl => string.Equals(tpl.Item1, name + " " + indx.ToString(), StringComparison.OrdinalIgnoreCase))) indx++;
                        name = name + " " + indx.ToString();
                    }

                    CreatePlanogramPreset(name);
                }
            }
        }

        /// <summary>
        /// Stores the preset as one '|'-separated string: the name, then String1, String2 and
        /// String3 of each automation action in order. SettingsPlanograms is then announced as
        /// changed so anything bound to it refreshes.
        /// </summary>
        public void CreatePlanogramPreset(string presetName)
        {
            AutomationObj automationObj = this.AutomationCodeAutomation();
            Spanner2.Properties.Settings.Default.PresetPlanograms.Add(presetName + "|"+ string.Join("|", automationObj.Actions.Select(a => a.String1 + "|" + a.String2 + "|" + a.String3)));
            doc.App.CallPropertyChanged("SettingsPlanograms");
        }

        /// <summary>
        /// Puts the planogram's automation actions on the clipboard as a settings string. Nothing
        /// is copied when no automation object is returned.
        /// </summary>
        public void AutomationCode()
        {
            AutomationObj automationObj = this.AutomationCodeAutomation();
            if (automationObj != null) Clipboard.SetText(automationObj.SettingsString());
        }
    }
}
