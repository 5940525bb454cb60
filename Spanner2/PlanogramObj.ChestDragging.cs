/*
 * Tracks a dragged position over the 3D view of a chest fitting and shows a moving block where the
 * drop would land, writing the drop target into the drag's DataObject. DragPosition3DinChest turns
 * the current and starting mouse points into plan X/Z values, either from a mesh hit test or by
 * projecting the pixel onto the horizontal plane at the top of the dragged position through
 * SpannerXZForY and ViewPointSpannerXZForY. It then picks the chest under the cursor and,
 * depending on that chest's Flow, computes either an insertion index or manual row and column
 * targets. The DataObject carries state across successive drag calls: "MovingBlock" is created
 * once and reused, and "Target Fitting" lets the top texture be rebuilt only when the chest
 * changes. The movingBlockInserted and insertInserted flags record whether those models are in the
 * scene, so the branches that show no block remove them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.Win32;

namespace Spanner2
{
    public partial class PlanogramObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Runs on each drag step and does nothing unless this planogram is the selected one in the
        /// selected document and the first selected object is a position, so only the first
        /// selected position steers the block.
        /// </summary>
        public void DragPosition3DinChest(DataObject dataObject, Point viewPortXY, Size viewPortSize)
        {
            // Any insert model is removed first on every call, before the branch logic decides
            // whether to show the moving block.
            if (insertInserted)
            {
                RemoveInsert();
            }

            if (doc.App.SelectedDocument == doc && doc.SelectedPlanogram == this && SelectedObjects.Count > 0 && SelectedObjects[0].typeIndex == PhysicalObj.TypeIndexPosition)
            {
                // "DragStartPoint" is the viewport point where the drag began; without it no
                // cursor travel can be measured, so the last else branch removes the block.
                object startPointData = dataObject.GetData("DragStartPoint");
                
                    var position = SelectedObjects[0] as PositionObj;
                    if (startPointData != null && startPointData is Point)
                    {
                        Point viewPortStartXY = (Point)startPointData;
                        // The block is built only when the dragged position sits in a chest, the
                        // camera Y is above the position's Y minus its height, and lookY is
                        // negative, which keeps the division by lookY in ViewPointSpannerXZForY
                        // away from zero.
                        if (position.Fitting.FittingType == "Chest" && viewPointY > (position.Y - position.Height) && lookY < 0)
                        {
                            // calculate the spannerPoint for the level
                            long spannerLevelY = position.Y + position.Height;
                            // a point in the same plane as the image
                            Tuple<long, long> viewPtSpXZ_A = ViewPointSpannerXZForY(spannerLevelY);
                            // calculate the spanner point under the current mouse point
                            ModelUIElement3D? hitMdl;
                            // spannerXZ_B is the plan X/Z under the current cursor; every branch
                            // of the hit test below assigns it, falling back to the plane
                            // projection whenever no mesh point is available.
                            Tuple<long, long> spannerXZ_B;
                            FittingObj hitFitting = null;
                            // Hit-tests the 3D grid at the current cursor; the hit element is
                            // matched to a fitting either directly through the fitting's models or
                            // through a position's models.
                            HitTestResult hitTestResult_1 = VisualTreeHelper.HitTest(doc.App.Main.Grid_3DView, viewPortXY);
                            if (hitTestResult_1 != null)
                            {
                                if (hitTestResult_1.VisualHit != null)
                                {
                                    DependencyObject dep = hitTestResult_1.VisualHit;
                                    hitMdl = dep as ModelUIElement3D;
                                    if (hitMdl != null)
                                    {
                                        FittingObj fitting_1 = Fittings.FirstOrDefault(ft => ft.threeDModels.Any(mdl => mdl.ui3D == hitMdl));
                                        if (fitting_1 == null)
                                        {
                                            // A hit on a position's model resolves to the fitting
                                            // that holds that position, so hovering over an
                                            // existing position still targets the fitting it sits
                                            // in.
                                            PositionObj postion = Fittings.SelectMany(ft => ft.Positions).FirstOrDefault(psn => psn.threeDModels.Any(mdl => mdl.ui3D == hitMdl));
                                            if (postion != null)
                                            {
                                                hitFitting = postion.Fitting;
                                            }
                                        }
                                        else
                                        {
                                            hitFitting = fitting_1;
                                        }
                                        if (hitTestResult_1 is RayMeshGeometry3DHitTestResult hit1)
                                        {
                                            // A mesh hit gives the exact 3D point, scaled by 1000
                                            // into the long units used by fittings; for example, a
                                            // hit at X 1.25 becomes 1250.
                                            spannerXZ_B = new Tuple<long, long>(Convert.ToInt64(hit1.PointHit.X * 1000), Convert.ToInt64(hit1.PointHit.Z * 1000));
                                        }
                                        else
                                        {
                                            // Without a mesh hit point the cursor is projected
                                            // onto the horizontal plane at spannerLevelY instead.
                                            spannerXZ_B = SpannerXZForY(spannerLevelY, viewPortXY, viewPortSize);
                                        }
                                    }
                                    else
                                    {
                                        spannerXZ_B = SpannerXZForY(spannerLevelY, viewPortXY, viewPortSize);
                                    }
                                }
                                else
                                {
                                    spannerXZ_B = SpannerXZForY(spannerLevelY, viewPortXY, viewPortSize);
                                }
                            }
                            else
                            {
                                spannerXZ_B = SpannerXZForY(spannerLevelY, viewPortXY, viewPortSize);
                            }

                            // calculate the spanner point under the start mouse point
                            HitTestResult hitTestResult_2 = VisualTreeHelper.HitTest(doc.App.Main.Grid_3DView, viewPortStartXY);
                            // The start point gets the same treatment without the ownership
                            // lookup: a mesh hit gives its scaled point, and otherwise it is
                            // projected onto the same plane, so both points are measured in
                            // matching units.
                            Tuple<long, long> spannerXZ_A = (hitTestResult_2 != null && hitTestResult_2 is RayMeshGeometry3DHitTestResult) ? new Tuple<long, long>(Convert.ToInt64(((RayMeshGeometry3DHitTestResult)hitTestResult_2).PointHit.X * 1000), Convert.ToInt64(((RayMeshGeometry3DHitTestResult)hitTestResult_2).PointHit.Z * 1000)) : SpannerXZForY(spannerLevelY, viewPortStartXY, viewPortSize);
                            if (hitFitting == null)
                            {
                                // When the hit test found no fitting, the highest chest below the
                                // camera is chosen whose X range contains the cursor X and whose
                                // Depth exceeds the cursor Z; with none, hitFitting stays null and
                                // the block is removed below.
                                hitFitting = Fittings.Where(ft => ft.FittingType == "Chest" && ft.Y < viewPointY && ft.X <= spannerXZ_B.Item1 && ft.X2 >= spannerXZ_B.Item1 && ft.Depth > spannerXZ_B.Item2).OrderByDescending(ft => ft.Y).FirstOrDefault();
                            }

                                // make a moving block according to the offset
                                long movingBlockX = Math.Min(position.Width, Convert.ToInt64(6.0 * viewPtSpXZ_A.Item1 / viewPortSize.Width));

                                // spannerX is the dragged position's X moved by the cursor's X
                                // travel since the drag began; for example, start X 1000, current
                                // X 1250 and position.X 400 give 650. movingBlockX becomes the
                                // block's Height: with viewPtSpXZ_A.Item1 at 2000 and a 1200-wide
                                // viewport it is 10, capped at position.Width.
                                double spannerX = spannerXZ_B.Item1 - spannerXZ_A.Item1 + position.X;

                                if (hitFitting is not null)
                                {
                                    // Any Flow other than "Manual" uses an index-based target, a
                                    // slot in the chest's list of positions, which is stored as
                                    // "Target Index".
                                    if (hitFitting.Flow != "Manual")
                                    {
                                        // is there an existing moving block?
                                        object movingBlockData = dataObject.GetData("MovingBlock");
                                        PhysicalObj movingBlock = null;
                                        // The block is created on the first call of a drag and
                                        // stored in the DataObject so later calls reuse it; its
                                        // top face (side 3) gets a texture sized to the block, and
                                        // every other face is made transparent.
                                        if (movingBlockData == null)
                                        {
                                            movingBlock = new PhysicalObj
                                            {
                                                typeIndex = PhysicalObj.TypeIndexFitting,
                                                Height = movingBlockX,
                                                Width = position.Fitting.Width * 2
                                            };
                                            dataObject.SetData("MovingBlock", movingBlock);

                                            foreach (ThreeDFaceObj face in this.movingBlockFaces)
                                            {
                                                if (face.side == 3)
                                                {
                                                    face.faceGeometry.Material = new DiffuseMaterial(new ImageBrush(FaceBrusher.PositionInChestMovingTop(movingBlock.Width, movingBlockX)));
                                                }
                                                else
                                                {
                                                    face.ColourBrush = Brushes.Transparent;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            movingBlock = (PhysicalObj)movingBlockData;
                                        }

                                        // use a y coordinate at the top of the chest or the top of the tallest position in the path of the spanner
                                        long chestY;
                                        // chestY sets the block's height in the scene: the highest
                                        // top among the chest's positions, or the dragged
                                        // position's top when the chest is empty, so the block
                                        // rests above whatever is already there.
                                        if (hitFitting.Positions.Count > 0)
                                        {
                                            chestY = hitFitting.Positions.Max(psn => psn.Y + psn.Height);
                                        }
                                        else
                                        {
                                            chestY = position.Y + position.Height;
                                        }

                                        // Block depth is the chest's inner depth between front and
                                        // back walls; it is refreshed on every call because the
                                        // chest under the cursor can change.
                                        movingBlock.Depth = hitFitting.Depth - hitFitting.FrontWall - hitFitting.BackWall;

                                        object targetFittingData = dataObject.GetData("Target Fitting");
                                        // The stored target fitting is compared by reference, and
                                        // the block width is reset to twice the new chest's width
                                        // and the top texture rebuilt only when the chest changes,
                                        // so a new image brush is not built on every mouse move.
                                        if (targetFittingData == null || !(targetFittingData is FittingObj) || (FittingObj)targetFittingData != hitFitting)
                                        {
                                            dataObject.SetData("Target Fitting", hitFitting);
                                            movingBlock.Width = hitFitting.Width * 2;

                                            // response to a shift in the fitting height
                                            foreach (ThreeDFaceObj face in this.movingBlockFaces.Where(fc => fc.side == 3))
                                            {
                                                face.faceGeometry.Material = new DiffuseMaterial(new ImageBrush(FaceBrusher.PositionInChestMovingTop(movingBlock.Width, movingBlockX)));
                                            }
                                        }
                                        double spannerInsert;
                                        // spannerInsert is the X where the drop would go, and each
                                        // case below sets it together with "Target Index".
                                        if (hitFitting.Positions.Count == 0)
                                        {
                                            dataObject.SetData("Target Index", 0);
                                            switch (hitFitting.Flow)
                                            {
                                                case "Left to Right":
                                                    spannerInsert = hitFitting.X + hitFitting.LeftWall + hitFitting.EdgeSeparation;
                                                    break;

                                                case "Right to Left":
                                                    spannerInsert = hitFitting.X2 - hitFitting.RightWall - hitFitting.EdgeSeparation;
                                                    break;

                                                default:
                                                    // An empty chest with any other flow centres on the
                                                    // inner span: for X 0, X2 1000, LeftWall 20 and
                                                    // RightWall 40 it gives 500 + 10 - 20 = 490.
                                                    spannerInsert = hitFitting.X2 / 2 + hitFitting.X / 2 + hitFitting.LeftWall / 2 - hitFitting.RightWall / 2;
                                                    break;
                                            }
                                        }
                                        else if (spannerXZ_B.Item1 < hitFitting.Positions.First().MidX)
                                        {
                                            // Left of the first position's middle, the target is
                                            // index 0, and with a centred flow the block goes
                                            // midway between the inner left edge plus separation
                                            // and that position's X.
                                            dataObject.SetData("Target Index", 0);
                                            switch (hitFitting.Flow)
                                            {
                                                case "Left to Right":
                                                    spannerInsert = spannerInsert = hitFitting.X + hitFitting.LeftWall + hitFitting.EdgeSeparation;
                                                    break;

                                                case "Right to Left":
                                                    spannerInsert = hitFitting.X2 - hitFitting.RightWall - hitFitting.EdgeSeparation;
                                                    break;

                                                default:
                                                    spannerInsert = (hitFitting.X + hitFitting.LeftWall + hitFitting.EdgeSeparation) / 2 + hitFitting.Positions.First().X / 2;
                                                    break;
                                            }
                                        }
                                        else if (spannerXZ_B.Item1 > hitFitting.Positions.Last().MidX)
                                        {
                                            // Right of the last position's middle, the target is
                                            // index Count, after every position; for "Left to
                                            // Right" the block lands at the last position's X2.
                                            dataObject.SetData("Target Index", hitFitting.Positions.Count);
                                            switch (hitFitting.Flow)
                                            {
                                                case "Left to Right":
                                                    spannerInsert = spannerInsert = hitFitting.Positions.Last().X2;
                                                    break;

                                                case "Right to Left":
                                                    spannerInsert = hitFitting.X2 - hitFitting.RightWall - hitFitting.EdgeSeparation;
                                                    break;

                                                default:
                                                    spannerInsert = (hitFitting.X2 - hitFitting.RightWall - hitFitting.EdgeSeparation) / 2 + hitFitting.Positions.Last().X2 / 2;
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            // Between the first and last midpoints, the index is
                                            // the number of positions whose MidX lies left of the
                                            // cursor, which reads Positions as ordered by X; for
                                            // example, MidX values 100, 300 and 500 with cursor X
                                            // 350 give index 2, and the block goes midway between
                                            // Positions[1].X2 and Positions[2].X.
                                            int index = hitFitting.Positions.Where(psn => psn.MidX < spannerXZ_B.Item1).Count();
                                            dataObject.SetData("Target Index", index);
                                            if (index < hitFitting.Positions.Count && index > 0)
                                            {
                                                spannerInsert = hitFitting.Positions[index - 1].X2 / 2 + hitFitting.Positions[index].X / 2;
                                            }
                                            else if (index < 1)
                                            {
                                                // Index 0 here means no MidX is strictly below the
                                                // cursor, for example when the cursor is exactly on
                                                // the first position's MidX; the block then sits at
                                                // that position's X.
                                                spannerInsert = hitFitting.Positions[index].X;
                                            }
                                            else
                                            {
                                                spannerInsert = hitFitting.Positions[index].X2;
                                            }
                                        }

                                        // move the moving block
                                        foreach (ThreeDFaceObj face in this.movingBlockFaces)
                                        {
                                            // Each face is refreshed from movingBlock after its
                                            // Depth and Width were updated above, so size changes
                                            // reach the 3D model.
                                            movingBlock.UpdateMovingBlockFacePoints(face);
                                        }

                                        // The block model is added to the scene once per drag,
                                        // guarded by movingBlockInserted, so later mouse moves
                                        // only translate it.
                                        if (!this.movingBlockInserted)
                                        {
                                            doc.App.AddExisting3D(this.movingBlockModel);
                                            this.movingBlockInserted = true;
                                        }

                                        // Divides by 1000 into scene units and shifts X left by
                                        // one fitting width, half of the block's doubled width, so
                                        // the block's middle falls on spannerInsert if its faces
                                        // start at the translated origin; Y is chestY and Z is the
                                        // back wall thickness.
                                        TranslateMovingBlockXYZ((spannerInsert / 1000) - ((double)hitFitting.Width / 1000), (double)chestY / 1000, (double)hitFitting.BackWall / 1000);
                                    }
                                    else
                                    {
                                        // Manual chests do not use an index: "Target Index" -1
                                        // marks that, and "Target RowX Index", "Target RowY
                                        // Index", "Add Type" and "SpannerX" carry the target
                                        // instead.
                                        dataObject.SetData("Target Index", -1);
                                        // The block is created once per drag and reused, as above,
                                        // but no face texture is set when it is created.
                                        object movingBlockData = dataObject.GetData("MovingBlock");
                                        PhysicalObj movingBlock = null;
                                        if (movingBlockData == null)
                                        {
                                            movingBlock = new PhysicalObj
                                            {
                                                typeIndex = PhysicalObj.TypeIndexFitting,
                                                Height = movingBlockX,
                                                Width = position.Fitting.Width * 2
                                            };
                                            dataObject.SetData("MovingBlock", movingBlock);
                                        }
                                        else
                                        {
                                            movingBlock = (PhysicalObj)movingBlockData;
                                        }
                                        long chestY;
                                        if (hitFitting.Positions.Count > 0)
                                        {
                                            chestY = hitFitting.Positions.Max(psn => psn.Y + psn.Height);
                                        }
                                        else
                                        {
                                            chestY = position.Y + position.Height;
                                        }
                                        movingBlock.Depth = hitFitting.Depth - hitFitting.FrontWall - hitFitting.BackWall;
                                        movingBlock.Width = hitFitting.Width * 2;

                                        // Side faces are made transparent here on each call,
                                        // because the block may have been created in this branch
                                        // without the face setup of the other branch; the filter
                                        // skips faces that are already transparent.
                                        foreach (ThreeDFaceObj face in this.movingBlockFaces.Where(fc => fc.side != 3 && fc.ColourBrush != Brushes.Transparent))
                                        {
                                            face.ColourBrush = Brushes.Transparent;
                                        }

                                        object targetFittingData = dataObject.GetData("Target Fitting");
                                        if (targetFittingData == null || !(targetFittingData is FittingObj) || (FittingObj)targetFittingData != hitFitting)
                                        {
                                            dataObject.SetData("Target Fitting", hitFitting);
                                            movingBlock.Width = hitFitting.Width * 2;
                                        }
                                        // spannerInsert centres the block on the dragged position
                                        // at its moved X; for example, spannerX 650 and width 300
                                        // give 800.
                                        double spannerInsert = spannerX + (position.Width / 2);
                                        // An empty manual chest starts its first column: both row
                                        // indices are 0, "Add Type" is "Add RowX", and the moved X
                                        // is stored unchanged as "SpannerX".
                                        if (hitFitting.Positions.Count == 0)
                                        {
                                            dataObject.SetData("Target RowX Index", 0);
                                            dataObject.SetData("Target RowY Index", 0);
                                            dataObject.SetData("Add Type", "Add RowX");
                                            dataObject.SetData("SpannerX", spannerX);

                                            // response to a shift in the fitting height
                                            foreach (ThreeDFaceObj face in this.movingBlockFaces.Where(fc => fc.side == 3))
                                            {
                                                face.faceGeometry.Material = new DiffuseMaterial(new ImageBrush(FaceBrusher.ManualClearChestMovement(position, hitFitting)));
                                            }
                                            TranslateMovingBlockXYZ((spannerInsert / 1000) - ((double)hitFitting.Width / 1000), (double)chestY / 1000, (double)hitFitting.BackWall / 1000);
                                        }
                                        else if (!hitFitting.Positions.Any(psn => psn.X2 > spannerX && psn.X < spannerX + position.Width)) // space between cols
                                        {
                                            // Reached when no position overlaps the moved span
                                            // from spannerX to spannerX plus Width in X, so the
                                            // drop opens a new column in a gap and RowY starts at
                                            // 0.
                                            dataObject.SetData("Target RowY Index", 0);
                                            if (hitFitting.Positions.Any(psn => psn.X2 < spannerX))
                                            {
                                                // The new column's RowX is one past the largest RowX
                                                // among positions ending left of spannerX; for
                                                // example, such positions in RowX 0 and 1 give 2.
                                                dataObject.SetData("Target RowX Index", hitFitting.Positions.Where(psn => psn.X2 < spannerX).Max(psn => psn.RowX) + 1);
                                            }
                                            else
                                            {
                                                dataObject.SetData("Target RowX Index", 0);
                                            }
                                            // response to a shift in the fitting height
                                            foreach (ThreeDFaceObj face in this.movingBlockFaces.Where(fc => fc.side == 3))
                                            {
                                                face.faceGeometry.Material = new DiffuseMaterial(new ImageBrush(FaceBrusher.ManualClearChestMovement(position, hitFitting)));
                                            }
                                            dataObject.SetData("Add Type", "Insert RowX");
                                            dataObject.SetData("SpannerX", spannerX);
                                            TranslateMovingBlockXYZ((spannerInsert / 1000) - ((double)hitFitting.Width / 1000), (double)chestY / 1000, (double)hitFitting.BackWall / 1000);
                                        }
                                        else
                                        {
                                            // Otherwise the moved span overlaps existing
                                            // positions: the column nearest the cursor by MidX is
                                            // chosen, then within it the position whose Z centre
                                            // is nearest the cursor Z, which anchors every
                                            // placement below.
                                            List<PositionObj> rowCrossingXPositions = hitFitting.Positions.Where(psn => psn.X2 > spannerX && psn.X < spannerX + position.Width).ToList();
                                            int nearestRowX = rowCrossingXPositions.OrderBy(psn => Math.Abs(psn.MidX - spannerXZ_B.Item1)).First().RowX;

                                            PositionObj firstPosInThatRow = rowCrossingXPositions.Where(psn => psn.RowX == nearestRowX).OrderBy(psn => Math.Abs(psn.Z + psn.Depth / 2 - spannerXZ_B.Item2)).First();
                                            double spannerXFromRowCenter = spannerXZ_B.Item1 - firstPosInThatRow.MidX;
                                            double spannerZFromPosCenter = spannerXZ_B.Item2 - firstPosInThatRow.Z - firstPosInThatRow.Depth / 2;
                                            int opt;
                                            // The cursor's larger offset from the anchor's centre
                                            // decides the mode: a wider X offset inserts a new
                                            // column beside it, and a wider Z offset inserts into
                                            // its column; for example, 30 to the right and 10 in Z
                                            // give a column to its right.
                                            if (Math.Abs(spannerXFromRowCenter) > Math.Abs(spannerZFromPosCenter))
                                            {
                                                dataObject.SetData("Target RowY Index", 0);
                                                dataObject.SetData("Add Type", "Insert RowX");

                                                // insert to the left or right of the row
                                                if (spannerXFromRowCenter <= 0)
                                                {
                                                    opt = 0;
                                                    dataObject.SetData("Target RowX Index", nearestRowX);

                                                    // A left-hand column is kept inside the inner left
                                                    // wall and at least MinimumSeparation clear of the
                                                    // anchor; for example, inner edge 50, spannerX 400,
                                                    // anchor X 420, separation 10 and width 100 give
                                                    // max(50, min(400, 310)) = 310.
                                                    dataObject.SetData("SpannerX", Math.Max(hitFitting.X + hitFitting.LeftWall, Math.Min(spannerX, firstPosInThatRow.X - hitFitting.MinimumSeparation - position.Width)));
                                            }
                                                else
                                                {
                                                    opt = 2;
                                                    dataObject.SetData("Target RowX Index", nearestRowX + 1);

                                                    // A right-hand column starts no nearer than
                                                    // MinimumSeparation past the anchor's X2, or at
                                                    // spannerX if the cursor has dragged further right.
                                                    dataObject.SetData("SpannerX", Math.Max(spannerX, firstPosInThatRow.X2 + hitFitting.MinimumSeparation));
                                                }
                                            }
                                            else
                                            {
                                                dataObject.SetData("Target RowX Index", nearestRowX);
                                                dataObject.SetData("Add Type", "Insert RowY");
                                                // Inserting into an existing column aligns the
                                                // dropped position's centre with the anchor's MidX,
                                                // so "SpannerX" is that MidX minus half the
                                                // position's width.
                                                dataObject.SetData("SpannerX", firstPosInThatRow.MidX - position.Width / 2);

                                                // move as far in the z direction as possible
                                                if (spannerZFromPosCenter <= 0)
                                                {
                                                    // A Z offset at or below zero targets the RowY after
                                                    // the anchor's, and otherwise the anchor's own RowY;
                                                    // opt is passed to the top-face texture builder to
                                                    // pick among the four placements.
                                                    opt = 1;
                                                    dataObject.SetData("Target RowY Index", firstPosInThatRow.RowY + 1);
                                                }
                                                else
                                                {
                                                    opt = 3;
                                                    dataObject.SetData("Target RowY Index", firstPosInThatRow.RowY);
                                                }
                                            }
                                            // When the anchor is the dragged position itself, "Add
                                            // Type" becomes "No Move" and opt becomes -1; the row
                                            // indices and "SpannerX" written above stay as they
                                            // are.
                                            if(firstPosInThatRow == position)
                                            {
                                                dataObject.SetData("Add Type", "No Move");

                                                opt = -1;
                                            }
                                            // response to a shift in the fitting height
                                            foreach (ThreeDFaceObj face in this.movingBlockFaces.Where(fc => fc.side == 3))
                                            {
                                                face.faceGeometry.Material = new DiffuseMaterial(new ImageBrush(FaceBrusher.ManualInsertChestMovement(firstPosInThatRow, hitFitting, opt)));
                                            }
                                            // Here the block is centred on the anchor's MidX
                                            // rather than the cursor, so it snaps to the chosen
                                            // column.
                                            TranslateMovingBlockXYZ(((double)firstPosInThatRow.MidX / 1000) - ((double)hitFitting.Width / 1000), (double)chestY / 1000, (double)hitFitting.BackWall / 1000);
                                        }

                                        // move the moving block
                                        foreach (ThreeDFaceObj face in this.movingBlockFaces)
                                        {
                                            movingBlock.UpdateMovingBlockFacePoints(face);
                                        }

                                        // As in the other branch, the model is added to the scene
                                        // only once per drag.
                                        if (!this.movingBlockInserted)
                                        {
                                            doc.App.AddExisting3D(this.movingBlockModel);
                                            this.movingBlockInserted = true;
                                        }
                                    }
                                }
                                else // not in a chest do not insert a moving block
                                {
                                    // remove the moving block if it exists
                                    if (movingBlockInserted)
                                    {
                                        // With no chest under the cursor, any block and insert
                                        // models are taken out of the scene; the DataObject keys
                                        // from earlier calls are left as they were.
                                        RemoveMovingBlock();
                                    }
                                    if (insertInserted)
                                    {
                                        RemoveInsert();
                                    }
                                }
                        }
                        else // not over a chest so no moving block
                        {
                            // remove the moving block if it exists
                            if (movingBlockInserted)
                            {
                                // The same clean-up applies when the dragged position is not in a
                                // chest or the camera test fails.
                                RemoveMovingBlock();
                            }
                            if (insertInserted)
                            {
                                RemoveInsert();
                            }
                        }
                    }
                    else // no start point so no moving block
                    {
                        // remove the moving block if it exists
                        if (movingBlockInserted)
                        {
                            // The same clean-up applies when the drag carries no start point.
                            RemoveMovingBlock();
                        }
                        if (insertInserted)
                        {
                            RemoveInsert();
                        }
                    }
            }
        }

        /// <summary>
        /// Projects a viewport pixel onto the horizontal plane at yLevel and returns its X and Z in
        /// long units, using the camera point, AngleX, AngleY and fieldOfView; a pixel within 0.1
        /// of the viewport centre falls back to the look-ray crossing, which avoids dividing by a
        /// near-zero distance in Asin.
        /// </summary>
        public Tuple<long, long> SpannerXZForY(long yLevel, Point xy, Size viewPortSize)
        {
            // get x and z for the yLevel
            long aDistToPhoto = viewPointY - yLevel;
            // Gives the pixel relative to the viewport centre, with Y flipped to point up; for
            // example, (700, 300) in a 1200 by 800 viewport gives (100, 100).
            Point focalPlane = new Point(xy.X - (viewPortSize.Width / 2), (viewPortSize.Height / 2) - xy.Y);
            double distFromCenter = Math.Sqrt(focalPlane.X * focalPlane.X + focalPlane.Y * focalPlane.Y);
            if (distFromCenter < .1)
            {
                return ViewPointSpannerXZForY(yLevel);
            }
            // xRad is the pixel's angle around the centre, measured from the vertical axis with
            // its sign following X; adding AngleX splits the pixel's offset into a sideways part
            // (sine) and a depth part (cosine).
            double xRad = Math.Asin(focalPlane.X / distFromCenter);
            // Gives the view width at the plane's distance; fieldOfView is in degrees, and times
            // pi over 360 it is the half-angle in radians, so fieldOfView 60 and distance 1000
            // give 2 times 1000 times tan 30 degrees, about 1155.
            double widthDist = 2 * aDistToPhoto * Math.Tan((fieldOfView * Math.PI) / 360);
            double spanX = xRad + (AngleX * Math.PI / 180);
            // X starts where the look ray crosses the plane and adds the sideways share of the
            // pixel offset, scaled from pixels to plane units by widthDist over the viewport
            // width.
            double xDist = ViewPointSpannerXZForY(yLevel).Item1 + (widthDist * distFromCenter * Math.Sin(spanX)) / viewPortSize.Width;
            // The depth share becomes an extra angle proportional to the pixel distance, with
            // fieldOfView spread across the viewport width.
            double yRad = (fieldOfView * Math.PI * distFromCenter * Math.Cos(spanX)) / (viewPortSize.Width * 180);
            double angY = AngleY * Math.PI / 180;
            // The horizontal distance follows from the height difference and the total angle,
            // AngleY plus yRad, and is then subtracted from viewPointZ.
            double zDist = aDistToPhoto / Math.Tan(angY + yRad);
            return new Tuple<long, long>(Convert.ToInt64(xDist), viewPointZ - Convert.ToInt64(zDist));
        }


        /// <summary>
        /// Intersects the camera's look ray with the horizontal plane at yLevel, where planePath is
        /// the ray parameter; with lookY -2, lookX 1, lookZ -1 and the camera 1000 above the plane,
        /// it is -500 and the point is (viewPointX + 500, viewPointZ - 500). In this file it is
        /// reached only after the caller checks lookY &lt; 0, so the division never has a zero
        /// divisor.
        /// </summary>
        public Tuple<long, long> ViewPointSpannerXZForY(long yLevel)
        {
            // a point in the plain of the origin photo

            double planePath = (viewPointY - yLevel) / lookY;

            return new Tuple<long, long>(Convert.ToInt64(viewPointX - (planePath * lookX)), Convert.ToInt64(viewPointZ - (planePath * lookZ)));
        }
    }
}
