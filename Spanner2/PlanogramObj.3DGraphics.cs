/*
 * Provides drag feedback in the 3D view and works out where a dragged position would land on the
 * planogram. DragMove3D checks the type of the first selected object and hands off to the fitting,
 * position or point-of-sale drag method; when nothing suitable is selected, it removes any insert
 * or moving-block preview. DragPointOfSale3D reads a start point from the drag data, measures the
 * cursor's offset in planogram coordinates, writes that offset back into the drag data, and moves
 * a translucent preview block that it adds to the scene once. DragPositionTargetFitting chooses a
 * fitting for a point through a chain of hit tests. DragPositionTargetLocation takes a fitting and
 * a point and returns an insertion index, an anchor X and Y, and a preview height, each worked out
 * according to fitting type and flow.
 */
using static Spanner2.DocumentObj;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows;
using System.Windows.Input;
using System.Numerics;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using Point3D = System.Windows.Media.Media3D.Point3D;

namespace Spanner2;

public partial class PlanogramObj : INotifyPropertyChanged
{
    /// <summary>
    /// Hands off only when the first selected object has a typeIndex above 1; otherwise clears any
    /// leftover previews.
    /// </summary>
    public void DragMove3D(DataObject dataObject, Point viewPortXY, Size viewPortSize)
    {
        if (SelectedObject.Count > 0 && SelectedObject[0].typeIndex > 1)
        {
            switch (SelectedObject[0].typeIndex)
            {
                case PhysicalObj.TypeIndexFitting:
                    DragFitting3D(dataObject, viewPortXY, viewPortSize);
                    break;
                case PhysicalObj.TypeIndexPosition:
                    DragPosition3D(dataObject, viewPortXY, viewPortSize);
                    break;
                case 4:
                    DragPointOfSale3D(dataObject, viewPortXY, viewPortSize);
                    break;
                // Other type indices above 1 get no preview update and no cleanup.
                default:
                    break;
            }
        }
        else
        {
            // The flags are checked first, so removal is only attempted for a preview that was
            // added.
            if (insertInserted) RemoveInsert();
            if (movingBlockInserted) RemoveMovingBlock();
        }
    }

    public void DragPointOfSale3D(DataObject dataObject, Point viewPortXY, Size viewPortSize)
    {
        // Nested guards: the drag is handled only when this planogram is the selected planogram of
        // the app's selected document and its first selected object has typeIndex 4; in any other
        // state the method does nothing.
        if (doc.App.SelectedDocument == doc)
            if (doc.SelectedPlanogram == this)
                if (doc.SelectedPlanogram.SelectedObject.Count > 0)
                    if (doc.SelectedPlanogram.SelectedObject[0].typeIndex == 4)
                    {
                        // The start point must already be in the drag data under "SpannerStartXY";
                        // without a Point there, nothing is moved and no deltas are written.
                        object data = dataObject.GetData("SpannerStartXY");
                        if (data is Point SpannerStartXY)
                        {
                            // The preview is sized, coloured and added to the scene only on the
                            // first call of a drag; movingBlockInserted stops AddExisting3D from
                            // running on every later move.
                            if (!movingBlockInserted)
                            {
                                foreach (ThreeDFaceObj tdf in movingBlockFaces)
                                {
                                    tdf.UpdateMovingBlockSize(SelectedObject[0]);
                                    // Alpha 128 makes the blue block half transparent.
                                    tdf.ColourBrush = new SolidColorBrush(new System.Windows.Media.Color { A = 128, R = 0, G = 0, B = 255 });
                                }

                                doc.App.AddExisting3D(movingBlockModel);
                                movingBlockInserted = true;
                            }

                            // The cursor is converted using the selected object's Z2 as the depth
                            // for the viewport-to-planogram mapping.
                            Point spannerXY = ViewPortXY2SpannerXY(viewPortXY, viewPortSize, SelectedObject[0].encapsulate.Z2);
                            double deltaX = spannerXY.X - SpannerStartXY.X;
                            double deltaY = spannerXY.Y - SpannerStartXY.Y;

                            // Shift locks the drag to one axis by zeroing the smaller delta:
                            // deltaX 30 and deltaY -80 gives |30| < |80|, so deltaX becomes 0.
                            // When the two are equal in size, deltaY is zeroed instead.
                            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                            {
                                if (Math.Abs(deltaX) < Math.Abs(deltaY))
                                {
                                    deltaX = 0;
                                }
                                else
                                {
                                    deltaY = 0;
                                }
                            }

                            // The constrained offsets are stored on the same DataObject, so other
                            // code holding it can read them.
                            dataObject.SetData("DeltaSpannerX", deltaX);
                            dataObject.SetData("DeltaSpannerY", deltaY);

                            // An existing Transform3DGroup and its first TranslateTransform3D are
                            // reused, so each move overwrites one offset instead of stacking new
                            // transforms. A transform of any other kind on the model is replaced
                            // by a new group.
                            if (movingBlockModel.Model is Model3DGroup m)
                            {
                                Transform3DGroup dragTransformGroup;
                                if (m.Transform is Transform3DGroup)
                                {
                                    dragTransformGroup = (Transform3DGroup)m.Transform;
                                }
                                else
                                {
                                    dragTransformGroup = new Transform3DGroup();
                                    m.Transform = dragTransformGroup;
                                }

                                TranslateTransform3D dragTranslate;
                                if (dragTransformGroup.Children.OfType<TranslateTransform3D>().Count() > 0)
                                {
                                    dragTranslate = dragTransformGroup.Children.OfType<TranslateTransform3D>().First();
                                }
                                else
                                {
                                    dragTranslate = new TranslateTransform3D();
                                    dragTransformGroup.Children.Add(dragTranslate);
                                }

                                // Z is held at 1 and the planogram deltas are divided by 1000 for
                                // the model's scale, e.g. deltaX 2500 gives OffsetX 2.5.
                                dragTranslate.OffsetZ = 1;
                                dragTranslate.OffsetX = deltaX / 1000;
                                dragTranslate.OffsetY = deltaY / 1000;
                            }
                        }
                    }
    }

    /// <summary>
    /// Returns (insertion index into Positions, anchor X, anchor Y, preview height). Fitting types
    /// not handled below fall back to the cursor point with index 0 and height 0.
    /// </summary>
    public (int, double, double, double) DragPositionTargetLocation(FittingObj targetFitting, double spannerX, double spannerY)
    {
        int targetIndex = 0;

        double targetX;
        double targetY;

        double dragHeight = 0;

        if (targetFitting.FittingType == "Shelf" || targetFitting.FittingType == "Bar" || targetFitting.FittingType == "Chest" || targetFitting.FittingType == "Curved Shelf")
        {
            // Preview height is the tallest existing position; with no positions, it is a default
            // that depends on the fitting type.
            if (targetFitting.Positions.Count > 0)
            {
                dragHeight = targetFitting.Positions.Max(fn => fn.Height);
            }
            else
            {
                if (targetFitting.FittingType == "Shelf" || targetFitting.FittingType == "Curved Shelf")
                {
                    dragHeight = targetFitting.FrontMerchandisableHeight;
                }
                else if (targetFitting.FittingType == "Chest")
                {
                    // A MaxMerchHeight of 0 means no cap, so the chest's inner depth above its
                    // floor is used as it is.
                    if (targetFitting.MaxMerchHeight == 0)
                    {
                        dragHeight = targetFitting.Height - targetFitting.FloorHeight;
                    }
                    else
                    {
                        dragHeight = Math.Min(targetFitting.Height - targetFitting.FloorHeight, targetFitting.MaxMerchHeight);
                    }
                }
                else
                {
                    // A Bar with no positions uses a fixed height of 200000.
                    dragHeight = 200000;
                }
            }

            // The anchor Y starts at the front top. A Bar moves it down by the fitting height plus
            // the preview height, and a Chest places it on its floor.
            targetY = targetFitting.FrontTopOfFittingY;
            if (targetFitting.FittingType == "Bar")
            {
                targetY -= targetFitting.Height + dragHeight;
            }
            else if (targetFitting.FittingType == "Chest")
            {
                targetY = targetFitting.Y + targetFitting.FloorHeight;
            }

            // targetIndex becomes one past the last position whose midpoint is left of spannerX.
            // With midpoints 100, 300 and 500 and spannerX 350, it is 2.
            for (int i = 0; i < targetFitting.Positions.Count; i++)
            {
                if (targetFitting.Positions[i].X + targetFitting.Positions[i].Width / 2 < spannerX)
                {
                    targetIndex = i + 1;
                }
            }

            switch (targetFitting.Flow)
            {
                case "Left to Right":
                    // Left to Right: anchor just past the right edge of the preceding position,
                    // plus half the minimum separation; at index 0, anchor at the inner left edge
                    // after edge separation and wall.
                    if (targetIndex == 0)
                    {
                        targetX = targetFitting.X + targetFitting.EdgeSeparation + targetFitting.LeftWall;
                    }
                    else
                    {
                        targetX = targetFitting.Positions[targetIndex - 1].X + targetFitting.Positions[targetIndex - 1].Width + targetFitting.MinimumSeparation / 2;
                    }
                    break;
                case "Right to Left":
                    // Right to Left: anchor just before the left edge of the following position,
                    // minus half the separation; at the end or on an empty fitting, anchor at the
                    // inner right edge.
                    if (targetFitting.Positions.Count == 0 || targetIndex >= targetFitting.Positions.Count)
                    {
                        targetX = targetFitting.X + targetFitting.Width - targetFitting.EdgeSeparation - targetFitting.RightWall;
                    }
                    else
                    {
                        targetX = targetFitting.Positions[targetIndex].X - targetFitting.MinimumSeparation / 2;
                    }
                    break;
                case "Spread Even":
                    // Spread Even puts the anchor in the middle of the gap before the following
                    // position or after the last one; an empty fitting centres it. Facings below
                    // does the same with its own gap.
                    if (targetFitting.Positions.Count != 0)
                    {
                        if (targetIndex < targetFitting.Positions.Count)
                        {
                            targetX = targetFitting.Positions[targetIndex].X - targetFitting.spreadEvenGapBetweenPositions / 2;
                        }
                        else
                        {
                            targetX = targetFitting.Positions.Last().X + targetFitting.Positions.Last().Width + targetFitting.spreadEvenGapBetweenPositions / 2;
                        }
                    }
                    else
                    {
                        targetX = targetFitting.X + targetFitting.Width / 2;
                    }
                    break;
                case "Facings":
                    if (targetFitting.Positions.Count != 0)
                    {
                        if (targetIndex < targetFitting.Positions.Count)
                        {
                            targetX = targetFitting.Positions[targetIndex].X - targetFitting.spreadFacingsGap / 2;
                        }
                        else
                        {
                            targetX = targetFitting.Positions.Last().X + targetFitting.Positions.Last().Width + targetFitting.spreadFacingsGap / 2;
                        }
                    }
                    else
                    {
                        targetX = targetFitting.X + targetFitting.Width / 2;
                    }
                    break;
                default:
                    // Unrecognised flows keep the cursor X.
                    targetX = spannerX;
                    break;
            }
        }
        else if (targetFitting.FittingType == "Pallet")
        {
            // Pallet index is the count of positions whose MidX is left of the cursor. With three
            // positions and two of them to the left, the index is 2 and X is the midpoint between
            // position 1's X2 and position 2's X.
            targetIndex = targetFitting.Positions.Where(psn => psn.MidX < spannerX).Count();
            if (targetFitting.Positions.Count > 0)
            {
                dragHeight = targetFitting.Positions.Max(fn => fn.Height);
                if (targetFitting.Positions.Count == targetIndex)
                {
                    // All positions are to the left, so the anchor is the last one's right edge; a
                    // count above zero means index - 1 is valid.
                    targetX = targetFitting.Positions[targetIndex - 1].X2;
                }
                else if (targetIndex == 0)
                {
                    targetX = targetFitting.Positions[0].X;
                }
                else
                {
                    targetX = targetFitting.Positions[targetIndex - 1].X2 / 2d + targetFitting.Positions[targetIndex].X / 2d;
                }
            }
            else
            {
                // An empty pallet centres the anchor and uses the front merchandisable height.
                dragHeight = targetFitting.FrontMerchandisableHeight;
                targetX = targetFitting.MidX;
            }
            targetY = targetFitting.FrontTopOfFittingY;
        }
        else if (targetFitting.FittingType == "Pegboard")
        {
            // Empty pegboard: X is one hole offset in from the side the flow starts at (centred
            // for other flows), Y is two hole separations plus the offset below the top, and the
            // height spans two hole separations.
            if (targetFitting.Positions.Count == 0)
            {
                switch (targetFitting.Flow)
                {
                    case "Left to Right":
                        targetX = targetFitting.X + targetFitting.xHoleOffset;
                        break;
                    case "Right to Left":
                        targetX = targetFitting.X2 - targetFitting.xHoleOffset;
                        break;
                    default:
                        targetX = targetFitting.MidX;
                        break;
                }
                targetIndex = 0;
                targetY = targetFitting.TopOfFitting - 2 * targetFitting.yHoleSeparation - targetFitting.yHoleOffset;
                dragHeight = 2 * targetFitting.yHoleSeparation;
            }
            else
            {
                // Positions are grouped into rows. Each row's top is the least PegboardFacingY at
                // full vertical facings, and its bottom is the greatest PegboardFacingY(1, 1) plus
                // FacingHeight(0). The row whose centre is nearest spannerY is chosen.
                List<(long tp, long bttm, List<PositionObj> psns)> plbs = targetFitting.PegboardPositionRows().Select(ln => (ln.Min(psn => psn.PegboardFacingY(psn.VerticalFacings, 1)), ln.Max(psn => psn.PegboardFacingY(1, 1) + psn.FacingHeight(0)), ln)).ToList();
                (long tp, long bttm, List<PositionObj> psns) = plbs.OrderBy(pbl => Math.Abs(0.5 * pbl.tp + 0.5 * pbl.bttm - spannerY)).First();
                dragHeight = tp - bttm;

                // If any row position lies left of the cursor, insert after the rightmost such
                // one, one full minimum separation past its right edge. Otherwise insert at the
                // leftmost position's X. The index is taken from the fitting's full Positions
                // list, not the row.
                if (psns.Any(psn => psn.MidX < spannerX))
                {
                    PositionObj neighbour = psns.Where(psn => psn.MidX < spannerX).OrderBy(psn => psn.MidX).Last();
                    targetIndex = targetFitting.Positions.IndexOf(neighbour) + 1;
                    targetX = neighbour.X2 + targetFitting.MinimumSeparation;
                }
                else
                {
                    PositionObj neighbour = psns.Where(psn => psn.MidX >= spannerX).OrderBy(psn => psn.MidX).First();
                    targetIndex = targetFitting.Positions.IndexOf(neighbour);
                    targetX = neighbour.X;
                }
                targetY = bttm;
            }
        }
        else
        {
            // Other fitting types take the cursor point unchanged.
            targetX = spannerX;
            targetY = spannerY;
        }

        return (targetIndex, targetX, targetY, dragHeight);
    }
   
    /// <summary>
    /// Returns null when there are no fittings. Otherwise each test below runs only if the earlier
    /// ones matched nothing, so a direct hit always wins over the looser ranges.
    /// </summary>
    public FittingObj DragPositionTargetFitting(double spannerX, double spannerY)
    {
            FittingObj targetFitting = null;
            if (Fittings.Count > 0)
            {
                // First choice: fittings whose front box contains the point, ranked by the
                // Manhattan distance from the point to their centre.
                if (Fittings.Any(fn => fn.X <= spannerX && fn.X + fn.Width >= spannerX
                    && fn.FrontBottomOfFittingY <= spannerY && fn.FrontTopOfFittingY >= spannerY))
                {
                    targetFitting = Fittings.Where(fn => fn.X <= spannerX && fn.X + fn.Width >= spannerX
                    && fn.FrontBottomOfFittingY <= spannerY && fn.FrontTopOfFittingY >= spannerY)
                    .OrderBy(fn => Math.Abs(fn.X + fn.Width / 2 - spannerX) + Math.Abs(fn.Y + fn.Height / 2 - spannerY)).First();
                }
                else if (Fittings.Any(ft => ft.FittingType == "Bar" && ft.X <= spannerX && ft.X + ft.Width >= spannerX
                    && ft.TopOfFitting >= spannerY && ft.Y - 100000 < spannerY))
                {
                    // Bars match from their top down to 100000 below their Y, across their width;
                    // the nearest Y wins.
                    targetFitting = Fittings.Where(ft => ft.FittingType == "Bar" && ft.X <= spannerX && ft.X + ft.Width >= spannerX
                    && ft.TopOfFitting >= spannerY && ft.Y - 100000 < spannerY).OrderBy(fn => Math.Abs(spannerY - fn.Y)).First();
                }
                else if (Fittings.Any(fn => (fn.FittingType == "Shelf" || fn.FittingType == "Curved Shelf") &&
                    fn.X <= spannerX && fn.X + fn.Width >= spannerX && fn.FrontTopMerchOfFittingY >= spannerY && fn.FrontBottomOfFittingY <= spannerY))
                {
                    // Shelves match when the point lies between their front bottom and front top
                    // merchandisable Y. Ranking by spannerY minus the bottom picks the shelf whose
                    // base is closest below the point.
                    targetFitting = Fittings.Where(fn => (fn.FittingType == "Shelf" || fn.FittingType == "Curved Shelf") &&
                        fn.X <= spannerX && fn.X + fn.Width >= spannerX && fn.FrontTopMerchOfFittingY >= spannerY && fn.FrontBottomOfFittingY <= spannerY)
                        .OrderBy(fn => spannerY - fn.FrontBottomOfFittingY).First();
                }
                else if (Fittings.Any(fn => fn.FittingType == "Chest" && fn.X <= spannerX && fn.X + fn.Width >= spannerX
                    && Math.Min(fn.TopOfFitting, fn.Y + fn.FloorHeight + fn.MaxMerchHeight) >= spannerY && fn.Y <= spannerY))
                {
                    // A chest's range runs from its Y up to the lower of its top and its floor
                    // plus MaxMerchHeight, and the nearest centre wins. With MaxMerchHeight 0,
                    // only points up to the floor match.
                    targetFitting = Fittings.Where(fn => fn.FittingType == "Chest" && fn.X <= spannerX && fn.X + fn.Width >= spannerX
                    && Math.Min(fn.TopOfFitting, fn.Y + fn.FloorHeight + fn.MaxMerchHeight) >= spannerY && fn.Y <= spannerY)
                    .OrderBy(fn => Math.Abs(spannerY - fn.MidY) + Math.Abs(spannerX - fn.MidX)).First();
                }
                else
                {
                    // Fallback is the nearest fitting. The X term, |X/2 + Width/4 - spannerX/2|,
                    // is half the horizontal distance to the centre, so horizontal distance counts
                    // half as much as vertical distance to the middle of the front merchandisable
                    // band.
                    targetFitting = Fittings.OrderBy(fn => Math.Abs(fn.X / 2 + fn.Width / 4 - spannerX / 2) + Math.Abs(fn.FrontTopMerchOfFittingY / 2d + fn.FrontBottomOfFittingY / 2d - spannerY)).First();
                }
            }
            return targetFitting;
    }
}
