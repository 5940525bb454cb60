/*
 * Gives live feedback while a product or a selected position is dragged over the 3D view of the
 * selected planogram. DragPosition3D finds the fitting under the pointer, first by 3D hit test and
 * then by planogram coordinates. It then shows a sized moving block for manual-flow pegboards and
 * tables, or an insert marker for other fittings, and writes the target fitting, index and
 * coordinates back into the drag's DataObject for whatever handles the drop. The insertInserted
 * and movingBlockInserted flags record which feedback model has been added to the scene, so each
 * is added once and removed when the other kind takes over. UpdateInsertFacePoints reshapes the
 * insert marker so it keeps a steady on-screen size, and SaveViewPoint appends the current camera
 * to the planogram's viewpoints through a DoingObj.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows.Media.Media3D;
using System.Windows.Media;
using System.Windows;
using System.Xml.Serialization;
using System.Globalization;

namespace Spanner2
{
    public partial class PlanogramObj : INotifyPropertyChanged
    {
        #region Events

        #region 3DView

        /// <summary>
        /// Does nothing unless this planogram is the selected planogram of the app's selected
        /// document. Every result is reported through keys set on dataObject, and the method
        /// returns early from the pegboard branch and from a successful table placement.
        /// </summary>
        public void DragPosition3D(System.Windows.DataObject dataObject, Point viewPortXY, Size viewPortSize)
        {
            if (doc.App.SelectedDocument == doc && doc.SelectedPlanogram == this)
            {
                // "DragStartZ" carries the front Z of the drag as an Int64. An "AddProduct" drag
                // without it is treated as starting at Z 0. Any other drag without an Int64 here
                // is ignored entirely.
                dynamic isStart = dataObject.GetData("DragStartZ");
                if (isStart == null)
                {
                    Object action = dataObject.GetData("Action");
                    if (action is string && (string)action == "AddProduct")
                    {
                        isStart = 0L;
                    }
                }
                if (isStart is Int64)
                {
                    long thisFrontZ = isStart;

                    // Converts the viewport pixel into planogram X/Y at the drag's front depth.
                    // This location is used both for the fallback target search and for placement.
                    Point thisLocation = ViewPortXY2SpannerXY(viewPortXY, viewPortSize, thisFrontZ);

                    FittingObj newTargetFitting = null;

                    // A hit on a fitting's own 3D model selects that fitting. A hit on a
                    // position's model selects the fitting that holds the position. Hits on
                    // anything that is not a ModelUIElement3D fall through to the coordinate
                    // search below.
                    HitTestResult hit = VisualTreeHelper.HitTest(doc.App.Main.Grid_3DView, viewPortXY);
                    if (hit != null && hit.VisualHit != null)
                    {
                        DependencyObject visualHit = hit.VisualHit;
                        ModelUIElement3D hitModel = visualHit as ModelUIElement3D;
                        if (hitModel != null)
                        {
                            FittingObj hitFitting = Fittings.FirstOrDefault(ft => ft.threeDModels.Any(mdl => mdl.ui3D == hitModel));
                            if (hitFitting == null)
                            {
                                PositionObj hitPositon = Fittings.SelectMany(ft => ft.Positions).FirstOrDefault(psn => psn.threeDModels.Any(mdl => mdl.ui3D == hitModel));
                                if (hitPositon != null)
                                {
                                    newTargetFitting = hitPositon.Fitting;
                                }
                            }
                            else
                            {
                                newTargetFitting = hitFitting;
                            }
                        }
                    }
                    // No usable 3D hit was found, so the target is chosen from the converted
                    // planogram coordinates instead.
                    if (newTargetFitting == null)
                    {
                        newTargetFitting = DragPositionTargetFitting(thisLocation.X, thisLocation.Y);
                    }

                    if (newTargetFitting != null)
                    {
                        // Manual-flow pegboards use the moving block as feedback, so any insert
                        // marker left over from another fitting is removed first.
                        if (newTargetFitting.FittingType.StartsWith("Pegboard") && newTargetFitting.Flow == "Manual")
                        {
                            if (insertInserted)
                            {
                                RemoveInsert();
                                insertInserted = false;
                            }

                            // The block is sized only when it is first inserted. A new product is
                            // measured through a temporary PositionObj built from its placement
                            // dimensions, and a move uses the first selected object.
                            if (!movingBlockInserted)
                            {
                                
                                dynamic action = dataObject.GetData("Action");
                                if (action is string && (string)action == "AddProduct")
                                {
                                    dynamic product = dataObject.GetData("Product");
                                    if (product != null)
                                    {
                                        ProductObj discreetProduct = product as ProductObj;
                                        if (discreetProduct != null)
                                        {
                                            Tuple<long, long, long> dimensions = discreetProduct.NewPlacementDimensions();                                            
                                            var newPositon = new PositionObj(newTargetFitting, discreetProduct) { typeIndex = PhysicalObj.TypeIndexPosition, Height = dimensions.Item1, Width = dimensions.Item2, Depth = dimensions.Item3 };
                                            foreach (var face in movingBlockFaces)
                                            {
                                                face.UpdateMovingBlockSize(newPositon);
                                            }
                                            doc.App.AddExisting3D(movingBlockModel);
                                            movingBlockInserted = true;
                                        }
                                    }
                                }
                                else if (SelectedObject.Count > 0)
                                {
                                    foreach (var face in movingBlockFaces)
                                    {
                                        face.UpdateMovingBlockSize(SelectedObject[0]);
                                    }
                                    doc.App.AddExisting3D(movingBlockModel);
                                    movingBlockInserted = true;
                                }

                                // Repaints only faces whose material is not already the standard
                                // brush for their side. side is 1-based, hence the -1 when
                                // indexing standardBrushes.
                                foreach (var face in movingBlockFaces.Where(fc => fc.faceGeometry.Material == null || !(fc.faceGeometry.Material is DiffuseMaterial) || ((DiffuseMaterial)fc.faceGeometry.Material).Brush != doc.App.standardBrushes[fc.side - 1]))
                                {
                                    face.faceGeometry.Material = new DiffuseMaterial(doc.App.standardBrushes[face.side - 1]);
                                }
                            }


                            // Pegboard drops are located by the X/Y index and row keys set below
                            // rather than by a list index, so "Target Index" is -1 here.
                            dataObject.SetData("Target Fitting", newTargetFitting);
                            dataObject.SetData("Target Index", -1);

                            dynamic startLocation = dataObject.GetData("SpannerStartXY");
                            // Moving an existing position applies the pointer's travel since the
                            // drag started to that position's X and top edge (Y + Height). For
                            // example, a position at X 100 with the drag starting at X 500 and the
                            // pointer now at X 620 is requested at X 220. The block is then
                            // shifted by the snapped location's difference from the position,
                            // scaled by 1/1000 into scene units.
                            if (startLocation is Point && SelectedObject.Count > 0 && SelectedObject[0].typeIndex == PhysicalObj.TypeIndexPosition)
                            {
                                Point dragStartLocation = (Point)startLocation;
                                double offsetX = thisLocation.X - dragStartLocation.X;
                                double offsetY = thisLocation.Y - dragStartLocation.Y;
                                var newLocation1 = PositionManualPegboardLocation(newTargetFitting, SelectedObject[0].X + offsetX, SelectedObject[0].Y + SelectedObject[0].Height + offsetY, SelectedObject[0]);
                                TranslateMovingBlockXY((newLocation1.Item1 - SelectedObject[0].X) / 1000, (newLocation1.Item2 - SelectedObject[0].Y) / 1000);
                                dataObject.SetData("Target XIndex", newLocation1.Item5);
                                dataObject.SetData("Target YIndex", newLocation1.Item6);
                                dataObject.SetData("Normal Row", newLocation1.Item7);
                            }
                            else
                            {
                                dynamic product = dataObject.GetData("Product");
                                if (product != null)
                                {
                                    ProductObj discreetProduct = product as ProductObj;
                                    if (discreetProduct != null)
                                    {
                                        // A new product has no existing location, so the pointer
                                        // location itself is snapped, and the block is translated
                                        // by the absolute result.
                                        var newLocation1 = PositionManualPegboardLocation(newTargetFitting, thisLocation.X, thisLocation.Y, discreetProduct);
                                        TranslateMovingBlockXY(newLocation1.Item1 / 1000, newLocation1.Item2 / 1000);
                                        dataObject.SetData("Target XIndex", newLocation1.Item5);
                                        dataObject.SetData("Target YIndex", newLocation1.Item6);
                                        dataObject.SetData("Normal Row", newLocation1.Item7);
                                        // Returns here so the fallback below, which passes no
                                        // object to the snapping call, is not also run.
                                        return;
                                    }
                                }
                                // Neither a selected position nor a product is available, so the
                                // location is snapped with no object.
                                var newLocation = PositionManualPegboardLocation(newTargetFitting, thisLocation.X, thisLocation.Y, null);
                                TranslateMovingBlockXY(newLocation.Item1 / 1000, newLocation.Item2 / 1000);
                                dataObject.SetData("Target XIndex", newLocation.Item5);
                                dataObject.SetData("Target YIndex", newLocation.Item6);
                                dataObject.SetData("Normal Row", newLocation.Item7);
                            }

                            return;
                        }
                        else if (newTargetFitting.FittingType == "Table")
                        {
                            // Tables also use the moving block, so any insert marker is removed
                            // before the block is placed.
                            if (insertInserted)
                            {
                                RemoveInsert();
                                insertInserted = false;
                            }

                            // These stay 0 when there is neither an "AddProduct" product nor a
                            // selected PositionObj. In that case the size check below fails and
                            // the block is removed at the end of the branch.
                            Int64 newHeight = 0;
                            Int64 newWidth = 0;
                            Int64 newDepth = 0;
                            // For a table, insetDepth is the depth used to inset the drop from the
                            // back edge. It is always set to the item's depth.
                            Int64 insetDepth = 0;

                            dynamic action = dataObject.GetData("Action");
                            ProductObj discreetProduct = null;
                            if (action is string && (string)action == "AddProduct")
                            {
                                dynamic product = dataObject.GetData("Product");
                                discreetProduct = product as ProductObj;
                            }
                            if (discreetProduct != null)
                            {
                                Tuple<long, long, long> newDimensions = discreetProduct.NewPlacementDimensions();
                                newHeight = newDimensions.Item1;
                                newWidth = newDimensions.Item2;
                                newDepth = newDimensions.Item3;
                                insetDepth = newDimensions.Item3;
                            }
                            else if (SelectedObject.Count > 0 && SelectedObject[0] is PositionObj)
                            {
                                newHeight = SelectedObject[0].Height;
                                newWidth = SelectedObject[0].Width;
                                newDepth = SelectedObject[0].Depth;
                                insetDepth = SelectedObject[0].Depth;
                            }
                            if (newHeight > 0 && newWidth > 0 && newDepth > 0)
                            {
                                // Placement needs the table to have a face with side 3 and a model
                                // with yIndex 0, because that model supplies the 3D-to-2D
                                // transform used below.
                                if (newTargetFitting.threeDFaces.Any(fcs => fcs.Any(fc => fc.side == 3)))
                                {
                                    if (newTargetFitting.threeDModels.Any(mdl => mdl.yIndex == 0))
                                    {
                                        // The PhysicalObj describing the block is created on the
                                        // first call of a drag and stored in the DataObject, so
                                        // later calls reuse the same object and its dimensions.
                                        dynamic movingBlock = dataObject.GetData("MovingBlock");
                                        PhysicalObj newMovingBlock = null;
                                        if (movingBlock == null)
                                        {
                                            newMovingBlock = new PhysicalObj() { typeIndex = PhysicalObj.TypeIndexPosition, Height = newHeight, Width = newWidth, Depth = newDepth };
                                            dataObject.SetData("MovingBlock", newMovingBlock);
                                        }
                                        else
                                        {
                                            newMovingBlock = (PhysicalObj)movingBlock;
                                        }

                                        foreach (var face in movingBlockFaces.Where(fc => fc.faceGeometry.Material == null || !(fc.faceGeometry.Material is DiffuseMaterial) || ((DiffuseMaterial)fc.faceGeometry.Material).Brush != doc.App.standardBrushes[fc.side - 1]))
                                        {
                                            face.faceGeometry.Material = new DiffuseMaterial(doc.App.standardBrushes[face.side - 1]);
                                        }
                                        // Reshapes every block face from the block's dimensions
                                        // after the materials have been reset.
                                        foreach (var face in movingBlockFaces)
                                        {
                                            newMovingBlock.UpdateMovingBlockFacePoints(face);
                                        }

                                        dataObject.SetData("Target Fitting", newTargetFitting);
                                        // A table drop always targets index 0 and sits on the
                                        // fitting's top surface, which is TopOfFitting plus
                                        // YOffset.
                                        dataObject.SetData("Target Index", 0);
                                        dataObject.SetData("SpannerY", newTargetFitting.TopOfFitting + newTargetFitting.YOffset);

                                        // Projects the corners of the table top into viewport
                                        // pixels. t1/t2 are the X and X2 corners at Z, and b1/b2
                                        // the same corners at Z + Depth.
                                        GeneralTransform3DTo2D trans = newTargetFitting.threeDModels.First(mdl => mdl.yIndex == 0).ui3D.TransformToAncestor(doc.App.Main.Viewport3D_SelectedPlanogram);

                                        Point t1 = trans.Transform(new Point3D((double)newTargetFitting.X / 1000, (double)newTargetFitting.TopOfFitting / 1000, (double)newTargetFitting.Z / 1000));
                                        Point b1 = trans.Transform(new Point3D((double)newTargetFitting.X / 1000, (double)newTargetFitting.TopOfFitting / 1000, (double)(newTargetFitting.Z + newTargetFitting.Depth) / 1000));
                                        Point t2 = trans.Transform(new Point3D((double)newTargetFitting.X2 / 1000, (double)newTargetFitting.TopOfFitting / 1000, (double)newTargetFitting.Z / 1000));
                                        Point b2 = trans.Transform(new Point3D((double)newTargetFitting.X2 / 1000, (double)newTargetFitting.TopOfFitting / 1000, (double)(newTargetFitting.Z + newTargetFitting.Depth) / 1000));
                                        // The allowed X and Z ranges are widened to cover existing
                                        // positions that overhang the fitting. maxZ keeps the
                                        // item's centre at least half its depth inside the Z +
                                        // Depth edge, unless a position already sits further out.
                                        double minX = newTargetFitting.Positions.Count > 0 ? Math.Min(newTargetFitting.Positions.Min(psn => psn.X), newTargetFitting.X) : newTargetFitting.X;
                                        double maxX = newTargetFitting.Positions.Count > 0 ? Math.Max(newTargetFitting.Positions.Max(psn => psn.X2), newTargetFitting.X2) : newTargetFitting.X2;
                                        double minZ = newTargetFitting.Positions.Count > 0 ? Math.Min(newTargetFitting.Positions.Min(psn => psn.Z), newTargetFitting.Z) : newTargetFitting.Z;
                                        double maxZ = newTargetFitting.Positions.Count > 0 ? Math.Max(newTargetFitting.Positions.Max(psn => psn.Z), newTargetFitting.Z + newTargetFitting.Depth - insetDepth / 2) : newTargetFitting.Z + newTargetFitting.Depth - insetDepth / 2;

                                        // When both side edges of the top span more than 10 pixels
                                        // on screen, the pointer is mapped to X and Z across the
                                        // surface. Otherwise the top is too edge-on and only X
                                        // along the Z + Depth edge is used.
                                        if (b1.Y - t1.Y > 10 && b2.Y - t2.Y > 10)
                                        {
                                            // centre is the average of the four corners, and the
                                            // other points are edge midpoints. right2 runs from
                                            // the Z-edge midpoint to the Z + Depth-edge midpoint,
                                            // and bottom2 from the X2-edge midpoint to the X-edge
                                            // midpoint. The pointer is solved as centre +
                                            // xProportion·bottom2 + yProportion·right2, so each
                                            // proportion spans -0.5 to 0.5 across the surface.
                                            Point centre = new Point((t1.X / 4) + (b2.X / 4) + (t2.X / 4) + (b1.X / 4), (t1.Y / 4) + (b2.Y / 4) + (t2.Y / 4) + (b1.Y / 4));
                                            Point top = new Point((t1.X / 2) + (b1.X / 2), (t1.Y / 2) + (b1.Y / 2));
                                            Point right = new Point((t2.X / 2) + (b2.X / 2), (t2.Y / 2) + (b2.Y / 2));
                                            Point bottom = new Point((b2.X / 2) + (b1.X / 2), (b2.Y / 2) + (b1.Y / 2));
                                            Point left = new Point((t1.X / 2) + (t2.X / 2), (t1.Y / 2) + (t2.Y / 2));
                                            Point right2 = new Point(bottom.X - left.X, bottom.Y - left.Y);
                                            Point bottom2 = new Point(top.X - right.X, top.Y - right.Y);
                                            double yProportion;
                                            double xProportion;

                                            // An X component under 0.1 pixel counts as vertical,
                                            // which avoids dividing by a near-zero value. When
                                            // both vectors are vertical the pointer maps to the
                                            // centre.
                                            if (Math.Abs(bottom2.X) < 0.1) // if the bottom is vertical
                                            {
                                                if (Math.Abs(right2.X) < 0.1) // and if the right is vertical
                                                {
                                                    yProportion = 0;
                                                    xProportion = 0;
                                                }
                                                else // and the right is not vertical
                                                {
                                                    yProportion = (viewPortXY.X - centre.X) / right2.X;
                                                    if (Math.Abs(bottom2.Y) < 0.1)
                                                    {
                                                        xProportion = 0;
                                                    }
                                                    else
                                                    {
                                                        xProportion = (viewPortXY.Y - centre.Y - yProportion * right2.Y) / bottom2.Y;
                                                    }
                                                }
                                            }
                                            else if (Math.Abs(right2.X) < 0.1) // if the right is vertical and the bottom is not
                                            {
                                                xProportion = (viewPortXY.X - centre.X) / bottom2.X;
                                                yProportion = (viewPortXY.Y - centre.Y - xProportion * bottom2.Y) / right2.Y;
                                            }
                                            else
                                            {
                                                // General case: yProportion is eliminated by
                                                // substituting the X equation into the Y equation.
                                                // This gives xProportion = (dx·r.Y/r.X − dy) /
                                                // (b.X·r.Y/r.X − b.Y), where dx and dy are the
                                                // pointer offsets from centre. yProportion then
                                                // follows from the X equation.
                                                double x = centre.Y + (viewPortXY.X - centre.X) * right2.Y / right2.X - viewPortXY.Y;
                                                double y = bottom2.X * right2.Y / right2.X - bottom2.Y;
                                                xProportion = x / y;
                                                yProportion = (viewPortXY.X - centre.X - xProportion * bottom2.X) / right2.X;
                                            }

                                            // bottom2 points toward the X edge, so a positive
                                            // xProportion moves left. The item's centre is clamped
                                            // so the item stays within minX..maxX. For example,
                                            // with X 0, Width 1200, xProportion -0.25 and an item
                                            // width of 400, x2 is 900, which is within the 1000
                                            // limit, and SpannerX becomes 700.
                                            double x2 = newTargetFitting.X + newTargetFitting.Width / 2.0 - xProportion * newTargetFitting.Width;
                                            if (x2 < minX + newWidth / 2.0)
                                            {
                                                x2 = minX + newWidth / 2.0;
                                            }
                                            if (x2 > maxX - newWidth / 2.0)
                                            {
                                                x2 = maxX - newWidth / 2.0;
                                            }
                                            dataObject.SetData("SpannerX", Convert.ToInt64(x2 - newWidth / 2.0));

                                            // Z follows right2, so a positive yProportion moves
                                            // toward Z + Depth. SpannerZ stores the item's low-Z
                                            // edge, which is its centre minus half the inset
                                            // depth.
                                            double z2 = newTargetFitting.Z + newTargetFitting.Depth / 2.0 + yProportion * newTargetFitting.Depth;
                                            if (z2 < minZ + insetDepth / 2.0)
                                            {
                                                z2 = minZ + insetDepth / 2.0;
                                            }
                                            if (z2 > maxZ)
                                            {
                                                z2 = maxZ;
                                            }
                                            dataObject.SetData("SpannerZ", Convert.ToInt64(z2) - insetDepth / 2);

                                            // Places the block by its low-X, low-Z corner on the
                                            // fitting's top, converted to scene units.
                                            TranslateMovingBlockXYZ(x2 / 1000 - newWidth / 2000.0, (newTargetFitting.TopOfFitting + newTargetFitting.YOffset) / 1000.0, z2 / 1000 - insetDepth / 2000.0);
                                        }
                                        else
                                        {
                                            // Edge-on view: the item is set against the Z + Depth
                                            // edge, and X is interpolated along the projected
                                            // b1–b2 edge. Here x2 is the item's low-X edge,
                                            // clamped without allowing for its width.
                                            dataObject.SetData("SpannerZ", newTargetFitting.Z + newTargetFitting.Depth - insetDepth);
                                            double xProportion = (viewPortXY.X - b1.X) / (b2.X - b1.X);
                                            double x2 = newTargetFitting.X * (1 - xProportion) + newTargetFitting.X2 * xProportion;
                                            if (x2 < minX)
                                            {
                                                x2 = minX;
                                            }
                                            if (x2 > maxX)
                                            {
                                                x2 = maxX;
                                            }
                                            dataObject.SetData("SpannerX", Convert.ToInt64(x2));
                                            TranslateMovingBlockXYZ(x2 / 1000, (newTargetFitting.TopOfFitting + newTargetFitting.YOffset) / 1000.0, (newTargetFitting.Z + newTargetFitting.Depth - insetDepth) / 1000.0);
                                        }

                                        // The block model is added to the scene only once per
                                        // insertion, however many drag-over calls follow.
                                        if (!movingBlockInserted)
                                        {
                                            doc.App.AddExisting3D(movingBlockModel);
                                            movingBlockInserted = true;
                                        }
                                        return;
                                    }
                                }
                            }
                            // No block could be placed on this table, for example because it has
                            // no size or the table lacks the needed face or model, so any visible
                            // block is removed.
                            if (movingBlockInserted)
                            {
                                RemoveMovingBlock();
                            }
                        }
                        else
                        {
                            // For all other fitting types the insert marker is shown. Item1 is the
                            // target index, Item2 the left edge, Item3 the bottom and Item4 the
                            // height, as passed in the lft, hght and bttm order below.
                            var newLocation = DragPositionTargetLocation(newTargetFitting, thisLocation.X, thisLocation.Y);

                            UpdateInsertFacePoints(newLocation.Item2, newLocation.Item4, newLocation.Item3, Math.Max(viewPortSize.Width, viewPortSize.Height), newTargetFitting.FittingAndPositionsFrontZ());

                            if (!insertInserted)
                            {
                                doc.App.AddExisting3D(insertModel);
                                insertInserted = true;
                            }

                            dataObject.SetData("Target Fitting", newTargetFitting);
                            dataObject.SetData("Target Index", newLocation.Item1);
                            // Unlike the table branch, SpannerX here is the raw pointer X, not
                            // clamped or snapped.
                            dataObject.SetData("SpannerX", Convert.ToInt64(thisLocation.X));

                            if (movingBlockInserted)
                            {
                                RemoveMovingBlock();
                            }
                        }
                    }
                    else
                    {
                        // No fitting is under the pointer, so both feedback models are cleared and
                        // the target is reported as null with index -1.
                        if (insertInserted)
                        {
                            RemoveInsert();
                            insertInserted = false;
                        }
                        if (movingBlockInserted)
                        {
                            RemoveMovingBlock();
                        }
                        dataObject.SetData("Target Fitting", null);
                        dataObject.SetData("Target Index", -1);
                    }
                }
            }
        }

        /// <summary>
        /// Each face's proportions encode pixel offsets. X is measured from the left edge, and Y is
        /// 0 for the top edge, 1 for the bottom, below 0 for above the top and above 1 for below
        /// the bottom. multiplier converts those pixels to scene units at the fitting's front
        /// depth.
        /// </summary>
        public void UpdateInsertFacePoints(double lft, double hght, double bttm, double viewPortMaxSize, Int64 frontZ)
        {
            Point3DCollection newPoints = new Point3DCollection();
            double offset = 2.0;
            // This is the visible extent at depth viewPointZ − frontZ: 2·d·tan(fov/2), with
            // fieldOfView in degrees, since PI/360 gives the half angle in radians. For example, d
            // 2000 at 60° gives about 2309. Over a 1000-pixel viewport that makes multiplier about
            // 0.0023 scene units per pixel.
            double hypLen = 2 * (viewPointZ - frontZ) * Math.Tan(fieldOfView * Math.PI / 360);
            double multiplier = 0.001 * hypLen / viewPortMaxSize;

            foreach (Point3D p in outerInsertFace.proportions)
            {
                // The outer face sits 2 scene units in front of the front Z. The inner face,
                // below, sits 4 units in front, so it is drawn ahead of the outer face.
                Point3D newPoint = new Point3D() { X = lft / 1000 + p.X * multiplier, Z = offset + frontZ / 1000.0 };

                if (p.Y == 0)
                {
                    newPoint.Y = (bttm + hght) / 1000;
                }
                else if (p.Y == 1)
                {
                    newPoint.Y = bttm / 1000;
                }
                else if (p.Y < 0)
                {
                    // p.Y is negative here, so subtracting it raises the point above the top edge
                    // by |p.Y| pixels' worth.
                    newPoint.Y = (bttm + hght) / 1000 - p.Y * multiplier;
                }
                else
                {
                    newPoint.Y = bttm / 1000 - (p.Y - 1) * multiplier;
                }
                newPoints.Add(newPoint);
            }

            (outerInsertFace.faceGeometry.Geometry as MeshGeometry3D).Positions = newPoints;

            // A fresh collection is needed because the previous one now belongs to the outer
            // face's mesh.
            newPoints = new Point3DCollection();

            foreach (Point3D p in innerInsertFace.proportions)
            {
                Point3D newPoint = new Point3D() { X = lft / 1000 + p.X * multiplier, Z = offset * 2 + frontZ / 1000.0 };

                if (p.Y == 0)
                {
                    newPoint.Y = (bttm + hght) / 1000;
                }
                else if (p.Y == 1)
                {
                    newPoint.Y = bttm / 1000;
                }
                else if (p.Y < 0)
                {
                    newPoint.Y = (bttm + hght) / 1000 - p.Y * multiplier;
                }
                else
                {
                    newPoint.Y = bttm / 1000 - (p.Y - 1) * multiplier;
                }

                newPoints.Add(newPoint);
            }

            (innerInsertFace.faceGeometry.Geometry as MeshGeometry3D).Positions = newPoints;
        }

        /// <summary>
        /// Captures the current camera as seven Int64 values. The look direction and field of view
        /// are scaled by 100 and rounded, so 45.5° is stored as 4550.
        /// </summary>
        public void SaveViewPoint()
        {
            var newViewPoint = new List<Int64>()
            {
                viewPointX, 
                viewPointY, 
                viewPointZ, 
                Convert.ToInt64(lookX * 100), 
                Convert.ToInt64(lookY * 100), 
                Convert.ToInt64(lookZ * 100), 
                Convert.ToInt64(fieldOfView * 100)
            };

            // Works on a copy, so ViewPoints itself is not changed here. The new list exists only
            // to build the serialized string.
            var newViewPoints = ViewPoints.ToList();
            newViewPoints.Add(newViewPoint);
            // Values within a viewpoint are joined by ':' and viewpoints by '.'. Invariant-culture
            // longs contain only digits and '-', so neither separator can collide with a value.
            string asString = String.Join(".", newViewPoints.Select(vp => String.Join(":", vp.Select(lng => lng.ToString(CultureInfo.InvariantCulture)))));

            // The tuple holds the property name, the current ViewPointsStrings value and the new
            // string. The change is applied through a "Change Planogram Details" DoingObj passed
            // to doc.AddAndDo rather than by setting the property directly.
            Tuple<string, object, object> property = new Tuple<string, object, object>("Viewpoints", ViewPointsStrings, asString);
            List<Tuple<string, object, object>> properties = new List<Tuple<string, object, object>>() { property };

            DoingObj newDo = new DoingObj(Doc)
            {
                targetObject = this,
                doingAction = "Change Planogram Details",
                doingReference = properties.Count.ToString(),
                referenceObject1 = properties
            };

            doc.AddAndDo(newDo);
        }

        #endregion

        #endregion
    }
}
