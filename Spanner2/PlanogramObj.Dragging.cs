/*
 * Drives the drag-and-drop feedback for planogram editing: moving a fitting in the 3D view or the
 * 2D plan, and placing a position or product onto a fitting in the 2D plan. Each handler runs on
 * every drag update and keeps its state in the WPF DataObject, such as the start point, the cached
 * minimum-vertical-facings object with its original X/Y, and the ignore list. It computes a move
 * in planogram units, snaps it to bays, notches or pegboard holes, and writes results such as
 * DeltaSpannerX/Y, ValidDrop and the target entries back for the drop code to read. Fitting drags
 * move the cached object to its original place plus the delta and test it with ValidFittingDrop,
 * colouring a 3D moving block or the app's drag rectangle green or red. The 2D handlers convert
 * using 25400 units per inch against WPF's 96 pixels per inch, scaled by PlanScale and offset by
 * left64, top64 and bottom64.
 */
using PdfSharp.Fonts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using static System.Net.Mime.MediaTypeNames;
using static System.Runtime.CompilerServices.RuntimeHelpers;

namespace Spanner2 {
    public partial class PlanogramObj : INotifyPropertyChanged {

        /// <summary>
        /// Updates the 3D preview of a dragged fitting. It caches the drag state on first use,
        /// shows a translucent moving block, snaps the move, and records the delta and validity in
        /// dataObject. It does nothing unless this document, this planogram and a fitting are the
        /// current selection.
        /// </summary>
        public void DragFitting3D(DataObject dataObject, Point viewPortXY, Size viewPortSize) {

            if (doc.App.SelectedDocument == doc && doc.SelectedPlanogram == this && doc.SelectedPlanogram.SelectedObject.Count > 0 && doc.SelectedPlanogram.SelectedObject[0].typeIndex == PhysicalObj.TypeIndexFitting) {
                // Without a Point under "SpannerStartXY" the method returns without touching the
                // moving block.
                object startPoint = dataObject.GetData("SpannerStartXY");
                if (startPoint is Point spannerStart) {
                    if (SelectedObject.Count > 0 && SelectedObject[0].typeIndex == PhysicalObj.TypeIndexFitting) {     // fitting

                        FittingObj draggedFitting = (FittingObj)SelectedObject[0];
                        long diffTollerance = 40000;   // max column x distance from mouse for alignment

                        // The minimum-vertical-facings object and its starting X/Y are cached on
                        // the first update, so later updates add the delta to the original
                        // location rather than to an already moved one.
                        object mvfPath = dataObject.GetData("MinimumVerticalFacingsObject");
                        if (mvfPath == null) {
                            PhysicalObj minimumVFobject = draggedFitting.MinimumVerticalFacingsObject();
                            mvfPath = minimumVFobject;
                            dataObject.SetData("MinimumVerticalFacingsObject", minimumVFobject);
                            dataObject.SetData("MinimumVerticalFacingsObjectX", minimumVFobject.encapsulate.X);
                            dataObject.SetData("MinimumVerticalFacingsObjectY", minimumVFobject.encapsulate.Y);
                        }

                        // The ignore list holds the dragged fitting and its own positions, so
                        // overlapping itself or its own merchandise does not make the drop
                        // invalid.
                        object ignoreObjects = dataObject.GetData("IgnoreObjects");
                        if (ignoreObjects == null) {
                            ignoreObjects = new List<PhysicalObj> { draggedFitting as PhysicalObj };
                            ((List<PhysicalObj>)ignoreObjects).AddRange(draggedFitting.Positions);
                            dataObject.SetData("IgnoreObjects", ignoreObjects);
                        }

                        object mvfPathX = dataObject.GetData("MinimumVerticalFacingsObjectX");
                        object mvfPathY = dataObject.GetData("MinimumVerticalFacingsObjectY");
                        // The cached X/Y must be boxed longs; anything else falls through to the
                        // no-valid-drop path below.
                        if (mvfPath is PhysicalObj minimumVFObject && mvfPathX != null && mvfPathX is long mvfobjX && mvfPathY != null && mvfPathY is long mvfobjY) {
                            // The block's face points are taken from the cached object and the
                            // block is added to the 3D scene once per drag; the flag stays set
                            // until RemoveMovingBlock.
                            if (!movingBlockInserted) {
                                foreach (ThreeDFaceObj fc in movingBlockFaces) {
                                    minimumVFObject.UpdateMovingBlockFacePoints(fc);
                                }
                                doc.App.AddExisting3D(movingBlockModel);
                                movingBlockInserted = true;
                            }

                            // The viewport point is projected at the fitting's front Z2, so the
                            // delta is measured at the fitting's depth.
                            Point currentPoint = ViewPortXY2SpannerXY(viewPortXY, viewPortSize, SelectedObject[0].encapsulate.Z2);
                            double deltaPX = currentPoint.X - spannerStart.X;
                            double deltaPY = currentPoint.Y - spannerStart.Y;
                            long deltaSpannerLong = Convert.ToInt64(deltaPX);
                            // Fittings wider than 80000 units (twice the tolerance) snap to bays;
                            // narrower ones can instead be axis-locked with Shift.
                            if (draggedFitting.Width > diffTollerance * 2) {
                                // Takes the first bay in Bays order that is at least as wide as
                                // the fitting and whose centre lies within 40000 of the fitting's
                                // moved centre. Example: fitting MidX 100000, delta 30000, bay
                                // MidX 150000 gives |150000 - 100000 - 30000| = 20000, which
                                // matches.
                                BayObj closestBay = Bays.FirstOrDefault(b => draggedFitting.Width <= b.Width && Math.Abs(b.MidX - draggedFitting.MidX - deltaSpannerLong) < diffTollerance);
                                if (closestBay != null) {
                                    deltaPX = closestBay.MidX - draggedFitting.MidX;
                                    // Puts the fitting's top on a notch. The moved top (Y + dY +
                                    // Height) goes to NearestNotch, and notch n lies at (n - 1) *
                                    // NotchSeparation + NotchOffset; subtracting Height and Y
                                    // turns that top back into a Y delta. Example: separation
                                    // 25000, offset 10000, notch 4 gives a top of 85000, so a
                                    // fitting at Y 20000 with height 30000 gets dY 35000.
                                    deltaPY = (double)((closestBay.NearestNotch(draggedFitting.Y + Convert.ToInt64(deltaPY) + draggedFitting.Height) - 1) * closestBay.NotchSeparation) + closestBay.NotchOffset - draggedFitting.Height - draggedFitting.Y;
                                }
                            }
                            else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) {
                                // Shift keeps only the larger axis of movement; equal magnitudes
                                // keep X.
                                if (Math.Abs(deltaPX) < Math.Abs(deltaPY)) {
                                    deltaPX = 0;
                                }
                                else {
                                    deltaPY = 0;
                                }
                            }

                            // Pallets only move sideways: the Y delta always brings the fitting's
                            // Y to 0.
                            if (draggedFitting.FittingType == "Pallet") {
                                deltaPY = -draggedFitting.Y;
                            }

                            // Placement is absolute from the cached start, so deltas never
                            // accumulate across updates.
                            minimumVFObject.X = mvfobjX + Convert.ToInt64(deltaPX);
                            minimumVFObject.Y = mvfobjY + Convert.ToInt64(deltaPY);

                            dataObject.SetData("DeltaSpannerX", deltaPX);
                            dataObject.SetData("DeltaSpannerY", deltaPY);

                            // The 3D model is in thousandths of planogram units. The translation
                            // replaces the previous one, so the full delta is passed each time.
                            TranslateMovingBlockXY(deltaPX / 1000, deltaPY / 1000);

                            // Valid drops turn the block translucent green and invalid ones red;
                            // only faces whose colour differs get a new brush.
                            if (ValidFittingDrop(minimumVFObject, ignoreObjects as List<PhysicalObj>)) {
                                foreach(ThreeDFaceObj fc in movingBlockFaces.Where(fc => fc.ColourBrush is null || fc.ColourBrush.Color is not { A: 192, R: 0, G: 128, B: 0 })) {
                                    fc.ColourBrush = new System.Windows.Media.SolidColorBrush { Color = new System.Windows.Media.Color {A = 192, R = 0, G = 128, B = 0 } };
                                }
                                dataObject.SetData("ValidDrop", true);
                            }
                            else {
                                foreach (ThreeDFaceObj fc in movingBlockFaces.Where(fc => fc.ColourBrush is null || fc.ColourBrush.Color is not { A: 192, R: 255, G: 0, B: 0 })) {
                                    fc.ColourBrush = new System.Windows.Media.SolidColorBrush { Color = new System.Windows.Media.Color { A = 192, R = 255, G = 0, B = 0 } };
                                }
                                dataObject.SetData("ValidDrop", false);
                            }

                            // Returning here leaves the moving block in the scene for the next
                            // update.
                            return;
                        }
                    }
                    // no valid drop
                    if (movingBlockInserted) {
                        RemoveMovingBlock();
                    }
                }
            }
        }
        /// <summary>
        /// Moves the block in X/Y with the Z offset fixed at 1.
        /// </summary>
        public void TranslateMovingBlockXY(double px, double py) {
            TranslateMovingBlockXYZ(px, py, 1);
        }
        /// <summary>
        /// Sets, rather than adds to, the moving block's translation. Only a Model3DGroup model is
        /// moved. The first TranslateTransform3D in its Transform3DGroup is reused, or one is
        /// appended, so repeated calls never stack offsets.
        /// </summary>
        public void TranslateMovingBlockXYZ(double px, double py, double pz) {
            if (movingBlockModel.Model is Model3DGroup) {
                Model3DGroup group = movingBlockModel.Model as Model3DGroup;
                Transform3DGroup group3DTransform;
                if (group.Transform is Transform3DGroup) {
                    group3DTransform = (group.Transform as Transform3DGroup);
                }
                else {
                    // A transform on the group that is not a Transform3DGroup is replaced here.
                    group3DTransform = new Transform3DGroup();
                    group.Transform = group3DTransform;
                }
                TranslateTransform3D existing3DTranslation;
                if (group3DTransform.Children.OfType<TranslateTransform3D>().Count() > 0) {
                    existing3DTranslation = group3DTransform.Children.OfType<TranslateTransform3D>().First();
                }
                else {
                    existing3DTranslation = new TranslateTransform3D();
                    group3DTransform.Children.Add(existing3DTranslation);
                }
                existing3DTranslation.OffsetZ = pz;
                existing3DTranslation.OffsetX = px;
                existing3DTranslation.OffsetY = py;
            }
        }

        /// <summary>
        /// 2D counterpart of DragFitting3D. It converts the mouse to planogram units, applies the
        /// same bay/notch, Shift and pallet rules, moves the cached object and drives the app's
        /// drag rectangle. All drag entries must already be in dataObject, and exactly one fitting
        /// must be selected.
        /// </summary>
        public void DragFitting2D(DataObject dataObject, Point mousePosition) {
            var gridOffsetX = dataObject.GetData("GridOffsetX");
            var gridOffsetY = dataObject.GetData("GridOffsetY");
            var startPointX = dataObject.GetData("SpannerStartX");
            var startPointY = dataObject.GetData("SpannerStartY");
            var mvfPath = dataObject.GetData("MinimumVerticalFacingsObject");
            var mvfPathX = dataObject.GetData("MinimumVerticalFacingsObjectX");
            var mvfPathY = dataObject.GetData("MinimumVerticalFacingsObjectY");
            var ignoreObjects = dataObject.GetData("IgnoreObjects");

            // Any missing or mistyped entry, or any other selection, hides the rectangle at the
            // end instead.
            if (ignoreObjects is List<PhysicalObj> && startPointX != null && startPointX is double && startPointY != null && startPointY is double && gridOffsetX != null && gridOffsetY != null && gridOffsetX is double && gridOffsetY is double && SelectedObject.Count == 1 && SelectedObject[0] is FittingObj && mvfPath is PhysicalObj && mvfPathX != null && mvfPathX is long mvfobjX && mvfPathY != null && mvfPathY is long mvfobjY) {

                // Screen Y grows downward, so it is subtracted from top64. Example: mouse (96, 48)
                // maps to (left64 + 25400, top64 - 12700).
                double spannerX = (25400 * mousePosition.X / 96) + left64;
                double spannerY = top64 - (25400 * mousePosition.Y / 96);

                FittingObj draggedFitting = (FittingObj)SelectedObject[0];
                PhysicalObj minimumVFobject = (PhysicalObj)mvfPath;

                double sp_x = (double)startPointX;
                double sp_y = (double)startPointY;

                long diffTollerance = 40000;   // max column x distance from mouse for alignment

                double deltaPX = spannerX - sp_x;
                double deltaPY = spannerY - sp_y;
                long deltaSpannerLong = Convert.ToInt64(deltaPX);
                // Same bay snapping as the 3D drag: a bay within 40000 of the moved centre aligns
                // the centres and puts the top on the nearest notch.
                if (draggedFitting.Width > diffTollerance * 2) {
                    BayObj closestBay = Bays.FirstOrDefault(b => draggedFitting.Width <= b.Width && Math.Abs(b.MidX - draggedFitting.MidX - deltaSpannerLong) < diffTollerance);
                    if (closestBay != null) {
                        deltaPX = closestBay.MidX - draggedFitting.MidX;
                        deltaPY = (double)((closestBay.NearestNotch(draggedFitting.Y + Convert.ToInt64(deltaPY) + draggedFitting.Height) - 1) * closestBay.NotchSeparation) + closestBay.NotchOffset - draggedFitting.Height - draggedFitting.Y;
                    }
                }
                else if(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) {
                    if (Math.Abs(deltaPX) < Math.Abs(deltaPY)) {
                        deltaPX = 0;
                    }
                    else {
                        deltaPY = 0;
                    }
                }

                
                if (draggedFitting.FittingType == "Pallet") {
                    deltaPY = -draggedFitting.Y;
                }

                minimumVFobject.X = mvfobjX + Convert.ToInt64(deltaPX);
                minimumVFobject.Y = mvfobjY + Convert.ToInt64(deltaPY);

                // Visibility and fill are assigned only when they differ from the current value.
                if (doc.App.DragRectangleVisibility != "Visible") {
                    doc.App.DragRectangleVisibility = "Visible";
                }

                // Units become pixels as PlanScale * 96 * value / 25400. Example: a width of
                // 254000 at PlanScale 0.5 is 480 pixels.
                doc.App.DragRectangleHeight = PlanScale * 96 * minimumVFobject.encapsulate.Height / 25400;
                doc.App.DragRectangleWidth = PlanScale * 96 * draggedFitting.Width / 25400;

                dataObject.SetData("DeltaSpannerX", deltaPX);
                dataObject.SetData("DeltaSpannerY", deltaPY);

                // Left and bottom are measured from the plan's left64 and bottom64, using the
                // cached start position plus the delta.
                doc.App.DragRectangleLeft = PlanScale * 96 * (mvfobjX + deltaPX - left64) / 25400;
                doc.App.DragRectangleBottom = PlanScale * 96 * (mvfobjY + deltaPY - bottom64) / 25400;

                if (ValidFittingDrop(minimumVFobject, ignoreObjects as List<PhysicalObj>)) {
                    if (doc.App.DragRectangleFill != "Green") {
                        doc.App.DragRectangleFill = "Green";
                    }
                    dataObject.SetData("ValidDrop", true);
                }
                else {
                    if (doc.App.DragRectangleFill != "Red") {
                        doc.App.DragRectangleFill = "Red";
                    }
                    dataObject.SetData("ValidDrop", false);
                }

                return;
            }

            // no valid drop
            if (doc.App.DragRectangleVisibility != "Collapsed") {
                doc.App.DragRectangleVisibility = "Collapsed";
            }
        }
        /// <summary>
        /// Tests merchObj at its moved location. No clashes, or clashes only with ignored objects,
        /// are valid. If every other clash is a position with more than one vertical facing, the
        /// drop is valid unless merchObj clashes with the single-facing object of any of them; any
        /// other clash is invalid.
        /// </summary>
        private bool ValidFittingDrop(PhysicalObj merchObj, List<PhysicalObj> ignoreObjects) {
            List<PhysicalObj> clashing = PhysicalObjectsClash(merchObj);
            if (clashing.Count == 0) {
                return true;
            }
            else {
                // GroupJoin pairs each clashing object with how many equal entries ignoreObjects
                // holds; a count of 0 means it is not ignored.
                List<(PhysicalObj clash, int ignore)> clashingPairs = clashing.GroupJoin(ignoreObjects, 
                                                                                cl => cl, 
                                                                                ig => ig, 
                                                                                (cl, ig) => (clash: cl, ignore: ig.Count())).ToList();

                if (clashingPairs.Any(fn => fn.ignore == 0)) {
                    List<PhysicalObj> notIgnored = clashingPairs.Where(fn => fn.ignore == 0).Select(fn => fn.clash).ToList();
                    // Example: a position stacked three high whose upper facings overlap the
                    // fitting, while its single-facing object does not, is allowed.
                    if (notIgnored.All(sc => sc.typeIndex == PhysicalObj.TypeIndexPosition && (sc as PositionObj).VerticalFacings > 1)) {    // Single item facing on shelf

                        // This two-argument overload compares one object against merchObj and
                        // yields a bool.
                        if (notIgnored.Select(obj => (obj as PositionObj).SingleVerticalFacingObject()).ToList().Any(obj => PhysicalObjectsClash(obj, merchObj))) // clash for single item facing in multi-item facing on shelf
                            return false;

                        return true;   // clashing shelf facings are not the selected objects and multi-item facings only
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Finds where an item lands on a manual pegboard for a point in planogram units. obj may
        /// be a PositionObj, a ProductObj or null; null gives one hole spacing high and two wide.
        /// It picks the nearest hole on the normal grid or, when a second grid applies, on
        /// whichever grid is nearer.
        /// </summary>
        public (double,double,double,double, int,int,bool) PositionManualPegboardLocation(FittingObj pegboard, double spannerX, double spannerY, object obj) {
            // Returns: Left, Vertical Base, Width, Height, Horizontal Slotted Move, Vertical Slotted Move, Normal Row

            double yAdjust;
            // yAdjust shifts the hook point for angled arms: YOffset less the arm length left in
            // front of the item (from ZOffset) times the sine of the angle.
            if (pegboard.ArmAngle == 0) {
                yAdjust = pegboard.YOffset;
            }
            else {
                // A position within the arm's horizontal reach uses its own depth, turned into
                // length along the arm by dividing by the cosine.
                if (obj is PositionObj position && position.Depth <= pegboard.ArmDepth * pegboard.cosArmAngle) {
                    double maxCosY = position.Depth / pegboard.cosArmAngle;
                    yAdjust = pegboard.YOffset - ((pegboard.ArmDepth - pegboard.ZOffset - maxCosY) * pegboard.sinArmAngle);
                }
                else {
                    // For a product, sets is the smallest count of units plus back separations
                    // that reaches the arm's reach. Example: reach 100, depth 30, separation 5
                    // gives totals of 30, 65 and 100, stopping at 3.
                    if (obj is ProductObj product && product.HasUnitDimensions) {
                        double maxBackDepth = (pegboard.ArmDepth - pegboard.ZOffset) * pegboard.cosArmAngle;
                        int sets = 1;
                        while(maxBackDepth > (sets - 1) * pegboard.BackSeparation + sets * product.Depth) {
                            sets++;
                        }
                        double maxCosY = ((sets - 1) * pegboard.BackSeparation + sets * product.Depth) / pegboard.cosArmAngle;
                        yAdjust = pegboard.YOffset - ((pegboard.ArmDepth - pegboard.ZOffset - maxCosY) * pegboard.sinArmAngle);
                    }
                    else {
                        // Without a usable depth, nothing is taken off the arm length beyond
                        // ZOffset.
                        yAdjust = pegboard.YOffset - ((pegboard.ArmDepth - pegboard.ZOffset) * pegboard.sinArmAngle);
                    }
                }
            }

            // Horizontal distance from the first hole column, less half a spacing. Example:
            // spacing 25400, zero offset, a point 30000 right of the board: 17300 / 25400 rounds
            // to column 1.
            double gridHorizontal = spannerX - pegboard.X - pegboard.xHoleOffset - (0.5 * pegboard.xHoleSeparation);
            // Vertical distance is measured downward from the top of the fitting.
            double gridVertical = pegboard.TopOfFitting - spannerY - pegboard.yHoleOffset + yAdjust;

            double defaultHeight;
            if (obj is PositionObj) {
                defaultHeight = (obj as PositionObj).Height;
            }
            else if (obj is ProductObj) {
                defaultHeight = (obj as ProductObj).NewPlacementDimensions().Item1;
            }
            else {
                defaultHeight = pegboard.yHoleSeparation;
            }

            int horizontalMove;
            int verticalMove;
            double x;
            double y;
            bool normalRow;
            // "Pegboard" fittings, and fittings whose second vertical spacing is under 5000, use
            // only the normal grid.
            if(pegboard.FittingType == "Pegboard" || pegboard.y2HoleSeparation < 5000) {
                normalRow = true;
                // A point left of or above the first hole clamps to index 0.
                horizontalMove = Math.Max(0, (int)Math.Round(gridHorizontal / pegboard.xHoleSeparation));
                verticalMove = Math.Max(0, (int)Math.Round(gridVertical / pegboard.yHoleSeparation));
                x = pegboard.PegboardHoleX(horizontalMove, true) + (0.5 * pegboard.xHoleSeparation);
                // y is the item's bottom: the hole Y plus yAdjust, less the item height.
                y = pegboard.PegboardHoleY(verticalMove, true) + yAdjust - defaultHeight;
            }
            else {
                // Distances on the second grid; the horizontal one includes the item's
                // hole-from-left.
                double gridVertical2 = pegboard.TopOfFitting - spannerY - pegboard.y2HoleOffset + yAdjust;
                double mouseHoleOffset = spannerX - pegboard.X - pegboard.x2HoleOffset;
                if (obj is PositionObj) {
                    mouseHoleOffset = mouseHoleOffset + (obj as PositionObj).Product.HoleFromLeft;
                }
                else if (obj is ProductObj) {
                    mouseHoleOffset = mouseHoleOffset + (obj as ProductObj).HoleFromLeft;
                }

                // IEEERemainder gives the signed distance to the nearest multiple of a spacing, at
                // most half of it. The grid whose nearest hole is closer by squared distance wins,
                // and ties go to the normal grid.
                double gridHorizontalSmall = Math.IEEERemainder(gridHorizontal, pegboard.xHoleSeparation);
                double gridHorizontalLarge = Math.IEEERemainder(gridHorizontal, pegboard.x2HoleSeparation);
                double gridVerticalSmall = Math.IEEERemainder(gridVertical, pegboard.yHoleSeparation);
                double gridVerticalLarge = Math.IEEERemainder(gridVertical2, pegboard.y2HoleSeparation);
                if(gridHorizontalSmall * gridHorizontalSmall + gridVerticalSmall * gridVerticalSmall <= gridHorizontalLarge * gridHorizontalLarge + gridVerticalLarge * gridVerticalLarge) {
                    normalRow = true;
                    horizontalMove = Math.Max(0, (int)Math.Round(gridHorizontal / pegboard.xHoleSeparation));
                    verticalMove = Math.Max(0, (int)Math.Round(gridVertical / pegboard.yHoleSeparation));
                    x = pegboard.PegboardHoleX(horizontalMove, true) + (0.5 * pegboard.xHoleSeparation);
                    y = pegboard.PegboardHoleY(verticalMove, true) + yAdjust - defaultHeight;
                }
                else {
                    normalRow = false;
                    // Column on the second grid, found from the offset of the item's hole less
                    // half the second spacing.
                    horizontalMove = Math.Max(0, (int)Math.Round((mouseHoleOffset - (0.5 * pegboard.x2HoleSeparation)) / pegboard.x2HoleSeparation));
                    verticalMove = Math.Max(0, (int)Math.Round(gridVertical2 / pegboard.y2HoleSeparation));
                    x = pegboard.PegboardHoleX(horizontalMove, false) + (0.5 * pegboard.x2HoleSeparation);
                    y = pegboard.PegboardHoleY(verticalMove, false) + yAdjust - defaultHeight;
                }
            }

            double defaultWidth;
            // x moves left by HoleFromLeft and y up by HoleFromTop, so the item's own hole hangs
            // on the chosen hole.
            if (obj is PositionObj) {
                defaultWidth = (obj as PositionObj).Width;
                gridHorizontal = gridHorizontal + (obj as PositionObj).Product.HoleFromLeft;
                x = x - (obj as PositionObj).Product.HoleFromLeft;
                y = y + (obj as PositionObj).Product.HoleFromTop;
            }
            else if (obj is ProductObj) {
                defaultWidth = (obj as ProductObj).NewPlacementDimensions().Item2;
                gridHorizontal = gridHorizontal + (obj as ProductObj).HoleFromLeft;
                x = x - (obj as ProductObj).HoleFromLeft;
                y = y + (obj as ProductObj).HoleFromTop;
            }
            else {
                defaultWidth = 2 * pegboard.xHoleSeparation;
            }

            return (x, y, defaultWidth, defaultHeight, horizontalMove, verticalMove, normalRow);
        }
        /// <summary>
        /// Updates drop feedback while a position or product is dragged in the 2D plan. It finds
        /// the fitting under the mouse and, by its kind, shows a drag rectangle (manual pegboards,
        /// tables) or an insert marker, and stores the target data for the drop. A "Target Index"
        /// of -1 marks no indexed slot.
        /// </summary>
        public void DragPosition2D(DataObject dataObject, Point mousePosition) {
            var gridOffsetX = dataObject.GetData("GridOffsetX");
            var gridOffsetY = dataObject.GetData("GridOffsetY");
            // Without both grid offsets as doubles, nothing is shown and the target index is -1.
            if (gridOffsetX != null && gridOffsetY != null && gridOffsetX is double && gridOffsetY is double) {
                double spannerX = (25400 * mousePosition.X / 96) + left64;
                double spannerY = top64 - (25400 * mousePosition.Y / 96);

                // No fitting under the mouse hides both the rectangle and the marker.
                FittingObj targetFitting = DragPositionTargetFitting(spannerX, spannerY);
                if(targetFitting == null) {
                    doc.App.DragRectangleVisibility = "Collapsed";
                    doc.App.InsertVisibility = "Collapsed";
                    dataObject.SetData("Target Index", -1);
                }
                else if (targetFitting.FittingType.StartsWith("Pegboard") && targetFitting.Flow == "Manual") {
                    doc.App.InsertVisibility = "Collapsed";

                    var startPointX = dataObject.GetData("SpannerStartX");
                    var startPointY = dataObject.GetData("SpannerStartY");

                    (double, double, double, double, int, int, bool) spannerLocations;
                    // A dragged position keeps its offset from the cursor: X/Y move by the mouse
                    // delta, and Height is added so the point passed is the position's top.
                    if (startPointX is double && startPointY is double && SelectedObject.Count > 0 && SelectedObject[0].typeIndex == PhysicalObj.TypeIndexPosition) { // position
                        double sp_x = (double)startPointX;
                        double sp_y = (double)startPointY;
                        spannerLocations = PositionManualPegboardLocation(targetFitting, SelectedObject[0].X + spannerX - sp_x, SelectedObject[0].Y + spannerY - sp_y + SelectedObject[0].Height, SelectedObject[0]);
                    }
                    else {
                        // A new product comes from the "Product" entry; without one, null gives
                        // the default size.
                        var dragProduct = dataObject.GetData("Product");
                        if(dragProduct != null && dragProduct is ProductObj dragProductObj) {
                            spannerLocations = PositionManualPegboardLocation(targetFitting, spannerX, spannerY, dragProductObj);
                        }
                        else {
                            spannerLocations = PositionManualPegboardLocation(targetFitting, spannerX, spannerY, null);
                        }
                    }

                    doc.App.DragRectangleVisibility = "Visible";
                    doc.App.DragRectangleFill = "#A0FFD700";
                    // The rectangle's left and bottom come from the hole position, and its size
                    // from the item's width and height.
                    doc.App.DragRectangleLeft = PlanScale * 96 * (spannerLocations.Item1 - left64) / 25400;
                    doc.App.DragRectangleWidth = PlanScale * 96 * spannerLocations.Item3 / 25400;
                    doc.App.DragRectangleBottom = PlanScale * 96 * (spannerLocations.Item2 - bottom64) / 25400;
                    doc.App.DragRectangleHeight = PlanScale * 96 * spannerLocations.Item4 / 25400;

                    // The drop reads the fitting, hole column, hole row and grid flag; the rounded
                    // mouse point is stored as well.
                    dataObject.SetData("Target Fitting", targetFitting);
                    dataObject.SetData("Target Index", -1);
                    dataObject.SetData("Target XIndex", spannerLocations.Item5);
                    dataObject.SetData("Target YIndex", spannerLocations.Item6);
                    dataObject.SetData("Normal Row", spannerLocations.Item7);
                    dataObject.SetData("SpannerX", Convert.ToInt64(spannerX));
                    dataObject.SetData("SpannerY", Convert.ToInt64(spannerY));
                }
                else if (targetFitting.FittingType == "Table") {    
                    doc.App.DragRectangleVisibility = "Visible";
                    doc.App.InsertVisibility = "Collapsed";

                    doc.App.DragRectangleFill = "#A0FFD700";
                    (int targetIndex, double position, double depthPos, double depth) targetInfo = DragPositionTargetLocation(targetFitting, spannerX, spannerY);

                    doc.App.DragRectangleLeft = PlanScale * 96 * (spannerX - left64) / 25400;
                    // The size comes from the selected position or from the product's
                    // new-placement dimensions. A product without dimensions hides the rectangle,
                    // and with neither the previous size is kept.
                    if (SelectedObject.Count > 0 && SelectedObject[0].typeIndex == PhysicalObj.TypeIndexPosition) { // position
                        doc.App.DragRectangleHeight = PlanScale * 96 * SelectedObject[0].Height / 25400; 
                        doc.App.DragRectangleWidth = PlanScale * 96 * SelectedObject[0].Width / 25400;
                    }
                    else {
                        var dragProduct = dataObject.GetData("Product");
                        if (dragProduct != null && dragProduct is ProductObj dragProductObj) {
                            if (dragProductObj.HasDimensions) {
                                var productDimensions = dragProductObj.NewPlacementDimensions();
                                doc.App.DragRectangleHeight = PlanScale * 96 * productDimensions.Item1 / 25400;
                                doc.App.DragRectangleWidth = PlanScale * 96 * productDimensions.Item2 / 25400;
                            }
                            else {
                                doc.App.DragRectangleVisibility = "Collapsed";
                            }
                        }
                    }
                    doc.App.DragRectangleBottom = PlanScale * 96 * (targetFitting.TopOfFitting - bottom64) / 25400;

                    dataObject.SetData("Target Fitting", targetFitting);
                    dataObject.SetData("Target Index", targetInfo.targetIndex);
                    dataObject.SetData("SpannerX", Convert.ToInt64(spannerX));
                    // Items dropped on a table get a Z of 0.
                    dataObject.SetData("SpannerZ", 0L);
                }
                else {
                    // Any other fitting shows the insert marker at the slot
                    // DragPositionTargetLocation returns, and the slot index becomes the target
                    // index.
                    doc.App.DragRectangleVisibility = "Collapsed";
                    doc.App.InsertVisibility = "Visible";

                    (int targetIndex, double position, double positionBottom, double positionTop) targetInfo = DragPositionTargetLocation(targetFitting, spannerX, spannerY);

                    doc.App.InsertBottom = PlanScale * 96 * (targetInfo.positionBottom - bottom64) / 25400;
                    doc.App.InsertLeft = PlanScale * 96 * (targetInfo.position - left64) / 25400;
                    doc.App.GridOffsetLeft = (double)gridOffsetX;
                    doc.App.GridOffsetBottom = (double)gridOffsetY;
                    // positionTop is scaled straight into the marker's height.
                    doc.App.InsertHeight = PlanScale * 96 * targetInfo.positionTop / 25400;

                    dataObject.SetData("Target Fitting", targetFitting);
                    dataObject.SetData("Target Index", targetInfo.targetIndex);
                    dataObject.SetData("SpannerX", Convert.ToInt64(spannerX));
                }
            }
            else {
                // Without grid offsets, both indicators are hidden.
                doc.App.DragRectangleVisibility = "Collapsed";
                doc.App.InsertVisibility = "Collapsed";
                dataObject.SetData("Target Index", -1);
            }
        }
    }
}
