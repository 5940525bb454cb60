/*
 * Lays out product positions on a fitting in three ways: as a bar, as a manually placed pegboard
 * and as a flowing pegboard. MerchandiseBar sums the width the positions need, adding any
 * obstructing points of sale in front. It squeezes the positions if they don't fit, walks them
 * along X by flow while jumping past obstructions, and then counts rear facings by depth and clash
 * tests. The pegboard merchandisers snap positions to a hole grid set by offset and separation
 * fields. The flowing one fills rows in list order and calls SpreadPegboardLine on each finished
 * row, while the manual one searches hole by hole for a free spot, calling
 * ReOrderManualPegboardPositions before and after.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Spanner2
{
    /// <summary>
    /// Represents a POS fitting (shelf, rail, panel, display bay) in the planogram.
    /// </summary>
    public partial class FittingObj : PhysicalObj, INotifyPropertyChanged
    {
        #region Standard Merchandisers

        /// <summary>
        /// Returns without change when the app's suppress flag is set or there are no positions.
        /// Otherwise it rewrites X, Width, Y, Z, Height, Depth and the facing counts of every
        /// position, and it also sets the shared spreadEvenGapBetweenPositions and spreadFacingsGap
        /// fields that the placement loop reads.
        /// </summary>
        public void MerchandiseBar()
        {
            if (Planogram.Doc.App.suppress || Positions.Count <= 0) return;
            // Squeeze factors are reset to 1 before any width is measured, so the sums below start
            // at squeeze 1 and the squeeze branch decides afresh.
            foreach (var position in Positions)
            {
                position.SqueezeFacing = 1;
                position.SqueezeCap = 1;
                position.SqueezeSideCap = 1;
            }

            //lets deal with bar facings first nice and easy
            var merchandisableBarSpaceObject = MerchandisableBarSpaceObject();

            // Objects clashing with the merchandisable space are gathered once here. The depth
            // step later checks them only for anything that isn't a position of this fitting, to
            // choose between a clash-tested and a plain rear facing count.
            List<PhysicalObj> merchandisableBarSpaceObjectClashingPosObj = Planogram.EncapsulatesClash(merchandisableBarSpaceObject)
                .Where(fn => Planogram.PhysicalObjectsClash(merchandisableBarSpaceObject, fn)).ToList();


            // A box in front of the bar gets its own encapsulation so it can be clash-tested
            // against points of sale; only those marked Obstructs that touch it count.
            var frontOfBarObject = FrontOfBarObject();
            frontOfBarObject.encapsulate = new EncapsulateObj(frontOfBarObject);
            List<PointOfSaleObj> frontOfBarPOSCreaters = Planogram.PointsOfSale
                .Where(fn => fn.Obstructs && Planogram.PhysicalObjectsClash(frontOfBarObject, fn)).ToList();
            // Their summed X extents are added to the needed width, so the span behind an
            // obstruction is treated as unusable.
            long totalFrontOfBarPOSCreatersWidth = frontOfBarPOSCreaters.Sum(fn => fn.encapsulate.X2 - fn.encapsulate.X);

            // Obstruction spans sorted by left edge; the placement loop reads these to move the
            // cursor past a blocked span.
            List<(long X, long x2)> frontOfBarPOSCreatersClashCoords = frontOfBarPOSCreaters
                .OrderBy(fn => fn.encapsulate.X)
                .Select(fn => (X: fn.encapsulate.X, x2: fn.encapsulate.X2)).ToList();

            //there will need to be an end one and even number of spaces if we are spreading positions across width
            long sepLength = minimumSeparation > 0 ? (Positions.Sum(fn => fn.LinearFacings) - 1) * minimumSeparation : 0;
            // Each position takes its linear facings at the larger of its facing width and
            // minimumFacingWidth, plus its side-cap facings; then the separations and obstructions
            // are added. Example: two positions of 3 facings at width 50, with minimumFacingWidth
            // 60, no caps and minimumSeparation 5, give 360 plus (6-1)*5 = 385 before
            // obstructions.
            long barMerchWidth = Positions.Sum(fn => fn.LinearFacings * Math.Max(minimumFacingWidth, fn.FacingWidth()) + (fn.SideCapLinearFacings > 0 ? fn.SideCapLinearFacings * fn.SideCapFacingWidth() : 0)) + sepLength + totalFrontOfBarPOSCreatersWidth;

            long startX = 0;
            // flippedRunningX stays -1 unless the flow is Right to Left, where it becomes the
            // right inner edge the walk starts from.
            long flippedRunningX = -1;

            // Squeezing is tried only when the needed width exceeds the width inside the two edge
            // separations.
            if (barMerchWidth > Width - 2 * edgeSeparation)
            {
                //looks like squeeezing unavoidable
                //assume at first you squeeze to first posible thing. i.e. max goods but no caps.
                long totalPossibleSqueeze = Positions.Sum(fn => fn.TotalPossibleSqueeze());
                // Example: a needed width of 1100 with Width 1000 and edgeSeparation 20 gives
                // requiredSqueeze 1100-1000+40 = 140.
                long requiredSqueeze = barMerchWidth - Width + 2 * edgeSeparation;
                // If the full squeeze of all positions can't recover the shortfall, every position
                // is squeezed to its maximum and the remaining overflow is kept in barMerchWidth.
                if (requiredSqueeze >= totalPossibleSqueeze)
                {
                    foreach (var position in Positions)
                    {
                        position.SqueezeToMax();
                    }
                    barMerchWidth -= totalPossibleSqueeze;
                }
                else
                {
                    // Otherwise each position is squeezed by the same fraction of its own maximum.
                    // Example: 140 required of a possible 400 gives 0.35. barMerchWidth is then
                    // cut by the required amount rather than re-measured.
                    double fractionOfMax = requiredSqueeze / (double)totalPossibleSqueeze;
                    foreach (var position in Positions)
                    {
                        position.SqueezeFractionOfMax(fractionOfMax);
                    }
                    barMerchWidth -= requiredSqueeze;
                }
            }
            else
            {
                foreach (var position in Positions)
                {
                    if (position.SqueezeFacing != 1)
                    {
                        position.SqueezeFacing = 1;
                    }
                    if (position.SqueezeSideCap != 1)
                    {
                        position.SqueezeSideCap = 1;
                    }
                }
            }

            // Copy of the positions, so Right to Left can reverse the walking order without
            // reordering Positions itself.
            List<PositionObj> positionsList = Positions.ToList();
            bool flipXAxisLeftToRightRightToLeft = false;
            // Flow picks the start X and the two spread gaps. A flow not listed leaves startX at 0
            // and both gap fields at their earlier values.
            switch (flow)
            {
                case "Left to Right":
                    {
                        startX = X + edgeSeparation;
                        spreadEvenGapBetweenPositions = 0;
                        spreadFacingsGap = 0;
                    }
                    break;
                case "Right to Left":
                    {
                        // Right to Left still computes startX, but the walk starts from
                        // flippedRunningX at the right inner edge and subtracts widths, so the
                        // last entry of Positions is placed first.
                        startX = X + Width - edgeSeparation - barMerchWidth;
                        flippedRunningX = X + Width - edgeSeparation;
                        flipXAxisLeftToRightRightToLeft = true;
                        spreadEvenGapBetweenPositions = 0;
                        spreadFacingsGap = 0;
                        positionsList.Reverse();
                    }
                    break;
                case "Spread Even":
                    {
                        // Spread Even gives each position an equal share of the free width, with
                        // half a share before the first. Example: Width 1000, barMerchWidth 700
                        // and 3 positions give a gap of 100 and a start at X+50. If the free width
                        // is no more than twice edgeSeparation per position, the edges are kept
                        // first and the rest is shared. With no room at all, the group is centred
                        // with no gap.
                        if (Width - barMerchWidth > 2 * edgeSeparation * Positions.Count)
                        {
                            spreadEvenGapBetweenPositions = (Width - barMerchWidth) / Positions.Count;
                            startX = X + spreadEvenGapBetweenPositions / 2;
                        }
                        else if (Width - barMerchWidth > 2 * edgeSeparation)
                        {
                            spreadEvenGapBetweenPositions = (Width - barMerchWidth - 2 * edgeSeparation) / Positions.Count;
                            startX = X + edgeSeparation + spreadEvenGapBetweenPositions / 2;
                        }
                        else
                        {
                            spreadEvenGapBetweenPositions = 0;
                            startX = X + (Width - barMerchWidth) / 2;
                        }
                        spreadFacingsGap = 0;
                    }
                    break;
                case "Facings":
                    {
                        // Facings divides the free width among all linear and side-cap facings.
                        // The gap then goes between facings inside a position (see Width below) as
                        // well as between positions.
                        if (Width - barMerchWidth > edgeSeparation * 2 * Positions.Sum(fn => fn.LinearFacings))
                        {
                            spreadFacingsGap = (Width - barMerchWidth) / Positions.Sum(fn => fn.LinearFacings + fn.SideCapLinearFacings);
                            startX = X + spreadFacingsGap / 2;
                        }
                        else if (Width - barMerchWidth > 2 * edgeSeparation)
                        {
                            spreadFacingsGap = (Width - barMerchWidth - 2 * edgeSeparation) / Positions.Sum(fn => fn.LinearFacings + fn.SideCapLinearFacings);
                            startX = X + edgeSeparation + spreadFacingsGap / 2;
                        }
                        else
                        {
                            spreadFacingsGap = 0;
                            startX = X + (Width - barMerchWidth) / 2;
                        }
                        spreadEvenGapBetweenPositions = 0;

                    }
                    break;
                case "Manual":
                    // Manual keeps the first position's current X as the start; later positions
                    // move only if they would overlap the one before.
                    startX = Positions[0].X;
                    spreadEvenGapBetweenPositions = 0;
                    spreadFacingsGap = 0;
                    break;
            }

            // The walk cursor is the left edge for left-based flows and the right edge for Right
            // to Left.
            long runningX = flipXAxisLeftToRightRightToLeft ? flippedRunningX : startX;

            foreach (var position in positionsList)
            {
                {
                    // Each position is claimed by this fitting before its width is worked out.
                    if (position.Fitting != this)
                    {
                        position.Fitting = this;
                    }
                    long facingWidth = position.FacingWidth();
                    // When a facing is narrower than minimumFacingWidth, half the difference
                    // becomes a margin on each side of the position. Example: facing 40 with
                    // minimum 60 gives 10.
                    long minFacingXAdjustment = Math.Max(0, (minimumFacingWidth - facingWidth) / 2);
                    long minFacingXAdjustmentRight = minFacingXAdjustment;
                    long minFacingXAdjustmentMerchWidth = Math.Max(0, (MinimumFacingWidth - facingWidth) / 2);
                    // Width covers the facings plus one minimumSeparation and spreadFacingsGap
                    // between each pair of facings, side caps counted. Example: 3 facings of 50,
                    // minimum 40, separation 5, no gap and no side caps give 2*5 + max(150, 120) =
                    // 160.
                    position.Width = ((minimumSeparation + spreadFacingsGap) * (position.LinearFacings + position.SideCapLinearFacings - 1)) + Math.Max((position.LinearFacings * facingWidth), (position.LinearFacings * minimumFacingWidth) - (2 * minFacingXAdjustmentMerchWidth));
                    if (flipXAxisLeftToRightRightToLeft)
                    {
                        // Going leftwards, if any obstruction overlaps the span ending at the
                        // cursor, the cursor moves to the lowest left edge among the overlapping
                        // ones, so the position lands wholly to their left.
                        if (frontOfBarPOSCreatersClashCoords.Any(obs => runningX - position.Width - minFacingXAdjustmentRight < obs.x2 && runningX - minFacingXAdjustmentRight > obs.X))
                        {
                            runningX = frontOfBarPOSCreatersClashCoords.Where(obs => runningX - position.Width - minFacingXAdjustmentRight < obs.x2 && runningX - minFacingXAdjustmentRight > obs.X).Min(obs => obs.X);
                        }
                    }
                    else
                    {
                        // Going rightwards, the cursor jumps to the furthest right edge of the
                        // overlapping obstructions, while clashX keeps their nearest left edge for
                        // the respread below.
                        if (frontOfBarPOSCreatersClashCoords.Any(obs => runningX + position.Width + minFacingXAdjustment > obs.X && runningX + minFacingXAdjustment < obs.x2))
                        {
                            long clashX = frontOfBarPOSCreatersClashCoords.Where(obs => runningX + position.Width + minFacingXAdjustment > obs.X && runningX + minFacingXAdjustment < obs.x2).Min(obs => obs.X);
                            runningX = frontOfBarPOSCreatersClashCoords.Where(obs => runningX + position.Width + minFacingXAdjustment > obs.X && runningX + minFacingXAdjustment < obs.x2).Max(obs => obs.x2);
                            int posIndex = positionsList.IndexOf(position);
                            // In Spread Even, and in Facings after the first position, positions
                            // already placed before this obstruction are shifted right. This
                            // shares out the space left in front of clashX instead of leaving it
                            // all as one gap at the obstruction.
                            if (flow == "Spread Even" || (flow == "Facings" && posIndex > 0))
                            {
                                // clashLeftX is the largest obstruction right edge below the new
                                // cursor, or startX when there is none.
                                long clashLeftX = frontOfBarPOSCreatersClashCoords.Any(obs => obs.x2 < runningX) ? frontOfBarPOSCreatersClashCoords.Where(obs => obs.x2 < runningX).Max(obs => obs.x2) : startX; // state at which left clash edge set when initial -1 position being spread is set. 
                                // Only earlier positions in the walk whose X is at or past
                                // clashLeftX are moved.
                                List<PositionObj> spreadFutureList = Enumerable.Range(0, posIndex).Select(en => positionsList[en]).Where(pp => pp.X >= clashLeftX).ToList();
                                if (spreadFutureList.Count > 0 && spreadFutureList.Last().X2 < clashX)
                                {
                                    // overHang is the free space between the last of those
                                    // positions and the obstruction's left edge.
                                    long overHang = clashX - spreadFutureList.Last().X2;
                                    // Example: overHang 100, clashLeftX 0, edgeSeparation 20 and 2
                                    // positions give containerXAdj 20 and spreadSep 80/2 = 40. The
                                    // two positions move 60 and 100, so the last one ends at
                                    // clashX. If overHang is smaller than containerXAdj, every
                                    // position just moves by overHang.
                                    if (clashLeftX < edgeSeparation)
                                    {
                                        if (overHang >= edgeSeparation - clashLeftX)
                                        {
                                            long containerXAdj = edgeSeparation - clashLeftX;
                                            long spreadSep = (overHang - containerXAdj) / spreadFutureList.Count;
                                            for (int i = 0; i < spreadFutureList.Count; i++)
                                            {
                                                spreadFutureList[i].X = spreadFutureList[i].X + ((i + 1) * spreadSep) + containerXAdj;
                                            }
                                        }
                                        else
                                        {
                                            for (int i = 0; i < spreadFutureList.Count; i++)
                                            {
                                                spreadFutureList[i].X = spreadFutureList[i].X + overHang;
                                            }
                                        }

                                    }
                                    else
                                    {
                                        // The gap already applied is taken off overHang, and the
                                        // i-th position moves by i+1 shares. Example: overHang 90,
                                        // gap 30 and 2 positions give shares of 30, so moves of 30
                                        // and 60.
                                        long spreadSep = overHang - spreadEvenGapBetweenPositions - spreadFacingsGap;
                                        spreadSep = spreadSep / spreadFutureList.Count;

                                        for (int i = 0; i < spreadFutureList.Count; i++)
                                        {
                                            spreadFutureList[i].X = spreadFutureList[i].X + ((i + 1) * spreadSep);
                                        }
                                    }
                                }
                                // Shifted positions had their final redraw in earlier passes of
                                // this loop, so they are redrawn here after moving.
                                spreadFutureList.ForEach(pp => pp.UpdateDrawingsMerch());
                            }
                        }
                    }
                    // Every flow but Manual puts the position at the cursor; Manual moves a
                    // position only when it starts left of the cursor, meaning it would overlap
                    // the previous one.
                    if ((flow != "Manual") || position.X < runningX + minFacingXAdjustment)
                    {
                        if (flipXAxisLeftToRightRightToLeft)
                        {
                            position.X = runningX - position.Width - minFacingXAdjustmentRight;
                        }
                        else
                        {
                            position.X = runningX + minFacingXAdjustment;
                        }
                    }
                    // The cursor advances by the width, separation, both spread gaps and both side
                    // margins. Example: width 160, separation 5, no gaps and margins of 10 give an
                    // advance of 190.
                    long runningXAdjustment = position.Width + minimumSeparation + spreadEvenGapBetweenPositions + spreadFacingsGap + minFacingXAdjustment + minFacingXAdjustmentRight;
                    runningX += flipXAxisLeftToRightRightToLeft ? -runningXAdjustment : runningXAdjustment;

                    // In Manual, a position left further right pulls the cursor past its right
                    // edge plus separation, so the next position can't overlap it.
                    if ((flow == "Manual") && (runningX < position.X + position.Width + minimumSeparation + minFacingXAdjustmentRight))
                    {
                        runningX = position.X + position.Width + minimumSeparation + minFacingXAdjustmentRight; // make best efforts.
                    }
                }
                // Usable depth is maxMerchDepth when it is set and the arm is level, or armDepth
                // when it is level and no maximum is set. On an angled arm it is armDepth times
                // cosArmAngle, and maxMerchDepth is not consulted.
                long usedDepth = armAngle == 0 ? maxMerchDepth == 0 ? armDepth : maxMerchDepth : (long)(cosArmAngle * armDepth);
                long facingDepth = position.FacingDepth();
                long remainingDepth = usedDepth - facingDepth;
                // Extra rear facings are counted only when the remaining depth exceeds one more
                // facing plus backSeparation and MaxBack is not 1; otherwise one rear facing is
                // kept.
                if (remainingDepth > facingDepth + backSeparation && position.MaxBack != 1)
                {
                    // Example: usable 500, facing 100 and separation 10 leave 400, and 400/110 =
                    // 3, so 4 rear facings, capped by MaxBack when it is positive.
                    int backPositions = 1 + Math.Max(0, (int)(remainingDepth / (facingDepth + backSeparation)));
                    if (backPositions > position.MaxBack && position.MaxBack > 0) backPositions = position.MaxBack;
                    // When something other than this fitting's own positions sits in the
                    // merchandisable space, a probe facing is stepped back one slot at a time. The
                    // count stops at the first slot that touches an object the front slot did not
                    // already touch.
                    if (merchandisableBarSpaceObjectClashingPosObj.Any(fn => fn.typeIndex != TypeIndexPosition || ((PositionObj)fn).Fitting != this))
                    {
                        PhysicalObj frontFacingObj = new PhysicalObj
                        {
                            typeIndex = TypeIndexPosition,
                            X = position.X,
                            Width = position.Width,
                            Depth = facingDepth,
                            Height = position.FacingHeight(),
                            Y = position.BarFacingY(1),
                            Z = position.BarFacingZ(1)
                        };

                        frontFacingObj.encapsulate = new EncapsulateObj(frontFacingObj);
                        // The front slot's clashes form the baseline. This position, the fitting
                        // itself and the fitting's other positions are left out, so only other
                        // objects can stop the walk.
                        List<PhysicalObj> frontFacingClashingObjects = Planogram.PhysicalObjectsClash(frontFacingObj)
                            .Where(co => co != position && co != this && (co.typeIndex != TypeIndexPosition || ((PositionObj)co).Fitting != this)).ToList();
                        bool backStopHit = false;
                        int backFacingDepthSpreader = 1;
                        while (backFacingDepthSpreader < backPositions && !backStopHit)
                        {
                            frontFacingObj.Z = position.BarFacingZ(backFacingDepthSpreader + 1);
                            frontFacingObj.Y = position.BarFacingY(backFacingDepthSpreader + 1);
                            if (Planogram.PhysicalObjectsClash(frontFacingObj).Where(co => co != position && co != this && (co.typeIndex != TypeIndexPosition || ((PositionObj)co).Fitting != this)).ToList().Any(co => !frontFacingClashingObjects.Contains(co)))
                            {
                                backStopHit = true;
                            }
                            else
                            {
                                backFacingDepthSpreader += 1;
                            }
                        }
                        // The count ends at the deepest clear slot and never exceeds
                        // backPositions.
                        position.RearFacings = backFacingDepthSpreader;
                    }
                    else
                    {
                        position.RearFacings = backPositions;
                    }
                }
                else
                {
                    position.RearFacings = 1;
                }

                // Vertical facings are forced to 1 and all cap counts below are cleared.
                if (position.VerticalFacings != 1)
                {
                    position.VerticalFacings = 1;
                }
                // Y and Z come from the deepest rear facing.
                position.Y = position.BarFacingY(position.RearFacings);
                position.Z = position.BarFacingZ(position.RearFacings);
                position.Height = position.FacingHeight();
                // Depth covers all rear facings with backSeparation between them. Example: 4
                // facings of 100 with separation 10 give 430.
                position.Depth = (position.RearFacings * facingDepth) + ((position.RearFacings - 1) * backSeparation);
                position.CapLinearFacings = 0;
                position.CapRearFacings = 0;
                position.SideCapVerticalFacings = 0;
                position.SideCapRearFacings = 0;
                position.UpdateDrawingsMerch();
            }
        }
        /// <summary>
        /// Shifts one finished row of pegboard positions right by whole hole steps into the unused
        /// holes at its right end. Nothing happens if there is no hole separation, the flow is Left
        /// to Right, the row is empty or the board has 2 hole steps or fewer.
        /// </summary>
        public void SpreadPegboardLine(List<PositionObj> positionsLine)
        {
            if (xHoleSeparation <= 0) return;

            // Counts the hole steps after the offset across the width. Example: Width 100000,
            // offset 2000 and separation 10000 give 9.
            int xHoleMax = Convert.ToInt32((Width - xHoleOffset) / xHoleSeparation);

            if (positionsLine.Count <= 0 || flow == "Left to Right" || xHoleMax <= 2) return;

            PositionObj lastPosition = positionsLine.Last();
            // xHoleNext is the hole index nearest the last position's hanging hole, taken from its
            // X plus its product's HoleFromLeft relative to the fitting.
            int xHoleNext = (int)Math.Round((double)(lastPosition.X + lastPosition.Product.HoleFromLeft - xHoleOffset - xHoleSeparation / 2 - X) / (double)xHoleSeparation);
            // overhanging is where the last position's right edge would fall, relative to the
            // fitting, with its hole on index xHoleMax-2. If that passes Width, the available
            // steps are cut by enough holes to bring it back inside.
            long overhanging = xHoleOffset + (xHoleMax - 2) * xHoleSeparation + xHoleSeparation / 2 - lastPosition.Product.HoleFromLeft + lastPosition.Width;

            // Example: xHoleMax 9 with xHoleNext 4 leaves 3 steps; an overhang of 15000 past Width
            // with separation 10000 removes 2 of them, leaving 1.
            int availablePegs = overhanging < Width
                    ? xHoleMax - 2 - xHoleNext
                    : xHoleMax - 2 - xHoleNext - (int)Math.Ceiling((double)(overhanging - Width) / (double)xHoleSeparation);

            if (availablePegs <= 0) return;
            if (positionsLine.Count == 1)
            {
                // A single position moves by all the steps, or by half of them rounded down for
                // Spread Even.
                positionsLine[0].X += availablePegs / (flow == "Spread Even" ? 2 : 1) * xHoleSeparation;
            }
            else if (flow == "Right to Left")
            {
                // Right to Left moves the whole row by every available step; other flows not
                // handled here leave a multi-position row where it is.
                positionsLine.ForEach(psn => psn.X += availablePegs * xHoleSeparation);
            }
            else if (flow == "Spread Even")
            {
                // Spread Even splits the steps into count+1 shares and moves the i-th position by
                // the floor of i+1 shares. Example: 5 steps over 2 positions give 1.67 per share,
                // so moves of 1 and 3 steps.
                double tot = availablePegs / (positionsLine.Count + 1.0);
                for (int i = 0; i < positionsLine.Count; i++)
                {
                    int spreader = (int)Math.Floor(tot * (i + 1));
                    positionsLine[i].X += spreader * xHoleSeparation;
                }
            }
        }

        /// <summary>
        /// Rebuilds Positions into reading order. Starting from the untaken position nearest the
        /// corner (X, TopOfFitting), it adds that position and then every untaken position whose
        /// vertical span overlaps it, nearest first, and repeats. Each position appears exactly
        /// once.
        /// </summary>
        public void ReOrderManualPegboardPositions()
        {
            List<PositionObj> rePositioned = new List<PositionObj>();
            // Squared distance orders the same as distance, so no square root is taken; the outer
            // order is fixed once, before any position is taken.
            foreach (PositionObj position in Positions.OrderBy(psn => (psn.MidX - X) * (psn.MidX - X) + (psn.MidY - TopOfFitting) * (psn.MidY - TopOfFitting)))
            {
                if (rePositioned.Contains(position)) continue;
                rePositioned.Add(position);
                foreach (PositionObj y in Positions
                    .Where(psn => psn != position && psn.Y + psn.Height > position.Y && psn.Y < position.Y + position.Height && !rePositioned.Contains(psn))
                    .OrderBy(psn => (psn.MidX - position.MidX) * (psn.MidX - position.MidX) + (psn.MidY - position.MidY) * (psn.MidY - position.MidY)))
                {
                    rePositioned.Add(y);
                }
            }

            // Positions is cleared and refilled in place rather than replaced.
            Positions.Clear();
            rePositioned.ForEach(psn => Positions.Add(psn));
        }

        /// <summary>
        /// Puts each position on the hole grid at its recorded RowX and RowY, then steps hole by
        /// hole until it overlaps no earlier position and lies within the fitting. Returns early
        /// when suppressed, when there are no positions or when xHoleSeparation is below 1000.
        /// </summary>
        public void MerchandiseManualPegboard()
        {
            if (Planogram.Doc.App.suppress || Positions.Count <= 0 || xHoleSeparation < 1000) return;
            if (Positions.Count > 1)
            {
                // Ordering first means positions earlier in reading order keep their spot and
                // later ones are the ones moved.
                ReOrderManualPegboardPositions();
            }

            for (int i = 0; i < Positions.Count; i++)
            {
                PositionObj position = Positions[i];
                position.SqueezeFacing = 1;
                position.SqueezeCap = 1;
                position.SqueezeSideCap = 1;

                long facingWidth = position.FacingWidth();
                long facingDepth = position.FacingDepth();
                long facingHeight = position.FacingHeight();

                // NormalRow picks the primary hole set (x/y fields) or the secondary one (x2/y2
                // fields). A zero separation on the chosen set is replaced with 10000 and stored
                // on the fitting.
                if (position.NormalRow)
                {
                    if (xHoleSeparation == 0) xHoleSeparation = 10000;
                    if (yHoleSeparation == 0) yHoleSeparation = 10000;
                }
                else
                {
                    if (x2HoleSeparation == 0) x2HoleSeparation = 10000;
                    if (y2HoleSeparation == 0) y2HoleSeparation = 10000;
                }

                // xHoleStart is the first hole index at which the product's left edge stays inside
                // the board. Example: HoleFromLeft 25000, offset 2000 and separation 10000 give
                // (25000-2000-5000)/10000 = 1.8, rounded up to 2.
                int xHoleMax = Convert.ToInt32((Width - (position.NormalRow ? xHoleOffset : x2HoleOffset)) / (position.NormalRow ? xHoleSeparation : x2HoleSeparation));
                int xHoleStart = position.NormalRow
                    ? position.Product.HoleFromLeft > xHoleOffset + xHoleSeparation / 2
                        ? (int)Math.Ceiling((position.Product.HoleFromLeft - xHoleOffset - xHoleSeparation / 2) / (double)xHoleSeparation)
                        : 0
                    : position.Product.HoleFromLeft > x2HoleOffset + x2HoleSeparation / 2
                        ? (int)Math.Ceiling((position.Product.HoleFromLeft - x2HoleOffset - x2HoleSeparation / 2) / (double)x2HoleSeparation)
                        : 0;

                // A facing takes its width or height plus minimumSeparation, rounded up to whole
                // holes. Example: width 23000 with separation 2000 on 10000 holes takes 3.
                int xHoleFacingSpacing = (int)Math.Ceiling((facingWidth + minimumSeparation) / (double)(position.NormalRow ? xHoleSeparation : x2HoleSeparation));
                int yHoleFacingSpacing = (int)Math.Ceiling((facingHeight + minimumSeparation) / (double)(position.NormalRow ? yHoleSeparation : y2HoleSeparation));

                if (position.LinearFacings > 1)
                {
                    // Width is the hole stride times (facings-1) plus one facing. Example: 4
                    // facings at a stride of 3 holes of 10000 and facing 23000 give 113000. With
                    // xHoleMax 9 and xHoleStart 2 the limit is 63000, so the facings drop to
                    // max(1, 5/3) = 1 and the width to 23000.
                    long testWidth = (position.LinearFacings - 1) * xHoleFacingSpacing * (position.NormalRow ? xHoleSeparation : x2HoleSeparation) + facingWidth;
                    long maxWidth = (xHoleMax - 2 * xHoleStart - 1) * (position.NormalRow ? xHoleSeparation : x2HoleSeparation) + facingWidth;
                    if (testWidth > maxWidth)
                    {
                        position.LinearFacings = Math.Max(1, (xHoleMax - 2 * xHoleStart) / xHoleFacingSpacing);
                        testWidth = (position.LinearFacings - 1) * xHoleFacingSpacing * (position.NormalRow ? xHoleSeparation : x2HoleSeparation) + facingWidth;
                    }
                    position.Width = testWidth;
                }
                else
                {
                    position.Width = facingWidth;
                }

                if (position.VerticalFacings < 1)
                {
                    position.VerticalFacings = 1;
                }
                if (position.VerticalFacings > 1)
                {
                    // Vertical facings stack on the same kind of hole stride in Y.
                    position.Height = (position.VerticalFacings - 1) * yHoleFacingSpacing * (position.NormalRow ? yHoleSeparation : y2HoleSeparation) + facingHeight;
                }
                else
                {
                    position.Height = facingHeight;
                }

                // The top comes from the recorded hole row plus yOffset and the product's
                // HoleFromTop, and pY is the bottom.
                long topOfPosition = PegboardHoleY(position.RowY, position.NormalRow) + yOffset + position.Product.HoleFromTop;
                long pX = position.PegboardPositionX(position.RowX, position.NormalRow);
                long pY = topOfPosition - position.Height;

                // Only positions earlier in the list act as obstacles, so each placement is final
                // once made.
                List<PositionObj> precedingPositions = i == 0
                    ? new List<PositionObj>()
                    : Enumerable.Range(0, i).Select(p2 => Positions[p2]).ToList();

                // Tries up to 5000 holes. While the spot overlaps an earlier position (with
                // minimumSeparation) or lies outside X..X2, it steps one hole right. If the right
                // edge is past X2, it instead goes to hole 0 of the next row index, which
                // PegboardHoleY puts lower. After 5000 tries the last spot is kept.
                for (int lineFindAttempt = 0; (precedingPositions.Any(psn => psn.X2 + minimumSeparation > pX && psn.X < pX + position.Width + minimumSeparation && psn.Y + psn.Height + minimumSeparation > pY && psn.Y < topOfPosition + minimumSeparation) || pX < X || pX + position.Width > X2) && lineFindAttempt < 5000; lineFindAttempt++)
                {
                    if (pX + position.Width > X2)
                    {
                        position.RowX = 0;
                        position.RowY += 1;
                    }
                    else
                    {
                        position.RowX += 1;
                    }
                    topOfPosition = PegboardHoleY(position.RowY, position.NormalRow) + yOffset + position.Product.HoleFromTop;
                    pX = position.PegboardPositionX(position.RowX, position.NormalRow);
                    pY = topOfPosition - position.Height;
                }
                position.X = pX;

                // On an angled arm, Y is lowered by sinArmAngle times the distance back from the
                // arm front. That distance uses position.Depth as it stands before the rear
                // facings below are recomputed.
                if (ArmAngle == 0)
                {
                    position.Y = pY;
                }
                else
                {
                    double depthFromFront = armDepth - zOffset - (position.Depth / cosArmAngle);
                    position.Y = pY - Convert.ToInt64(depthFromFront * sinArmAngle);
                }

                // Rear facings fit the usable depth, capped by maxMerchDepth. Integer division
                // gives 0 when a single facing won't fit.
                int backPositions = Convert.ToInt32(
                    ((maxMerchDepth == 0
                        ? armAngle == 0 ? armDepth : Convert.ToInt64(armDepth * cosArmAngle)
                        : Math.Min(maxMerchDepth, armAngle == 0 ? armDepth : Convert.ToInt64(armDepth * cosArmAngle))) + backSeparation)
                    / (facingDepth + backSeparation));
                // MaxBack caps the count only when it is positive. Example: usable 500, facing 100
                // and separation 10 give (500+10)/110 = 4 rear facings and a depth of 430.
                if (position.MaxBack > 0 && position.MaxBack < backPositions)
                {
                    backPositions = position.MaxBack;
                }
                position.RearFacings = backPositions;
                position.Depth = (backPositions * facingDepth) + ((backPositions - 1) * backSeparation);
                position.Z = position.BarFacingZ(backPositions);
            }
            // Reordering again puts the placed positions back into reading order of where they
            // ended up.
            if (Positions.Count > 1)
            {
                ReOrderManualPegboardPositions();
            }
            foreach (PositionObj position in Positions)
            {
                position.UpdateDrawingsMerch();
            }
        }

        /// <summary>
        /// Flows positions along hole rows in list order, each at the first hole clear of the
        /// previous right edge plus minimumSeparation. When a position would pass the width or the
        /// last usable hole, the row so far goes to SpreadPegboardLine and a new row starts below
        /// that row's lowest facing. It has the same early returns as the manual version.
        /// </summary>
        public void MerchandiseFlowingPegboard()
        {
            if (Planogram.Doc.App.suppress || Positions.Count <= 0 || xHoleSeparation < 1000) return;

            long lastPositionX2 = 0;
            long lastRowTopY = 0;
            // Hole steps across the width after the offset, shared by every row.
            int xHoles = Convert.ToInt32((Width - xHoleOffset) / xHoleSeparation);

            // lastLine holds the positions of the current row so they can be spread together.
            List<PositionObj> lastLine = [];

            foreach (PositionObj position in Positions)
            {
                position.SqueezeFacing = 1;
                position.SqueezeCap = 1;
                position.SqueezeSideCap = 1;

                long facingWidth = position.FacingWidth();
                long facingDepth = position.FacingDepth();
                long facingHeight = position.FacingHeight();

                int xHoleStart = position.Product.HoleFromLeft > xHoleOffset + xHoleSeparation / 2
                    ? (int)Math.Ceiling((position.Product.HoleFromLeft - xHoleOffset - xHoleSeparation / 2) / (double)xHoleSeparation)
                    : 0;

                // The next hole keeps the left edge at least minimumSeparation past lastPositionX2
                // and is never before xHoleStart. Example: lastPositionX2 30000, separation 2000,
                // HoleFromLeft 25000, offset 2000 and holes 10000 give hole 5 and testPX 32000.
                int xHoleNext = Math.Max(xHoleStart, (int)Math.Ceiling((lastPositionX2 + minimumSeparation + position.Product.HoleFromLeft - xHoleOffset - xHoleSeparation / 2) / (double)xHoleSeparation));
                long testPX = xHoleNext * xHoleSeparation + xHoleOffset - position.Product.HoleFromLeft + xHoleSeparation / 2;

                if (position.VerticalFacings < 1)
                {
                    position.VerticalFacings = 1;
                }
                if (position.VerticalFacings > 1)
                {
                    // The vertical stride is counted in yHoleSeparation steps.
                    int xHoleFacingSpacing = (int)Math.Ceiling((facingHeight + minimumSeparation) / (double)yHoleSeparation);
                    position.Height = (position.VerticalFacings - 1) * xHoleFacingSpacing * yHoleSeparation + facingHeight;
                }
                else
                {
                    position.Height = facingHeight;
                }

                if (position.LinearFacings > 1)
                {
                    // Linear facings are capped as in the manual pegboard, but always on the
                    // primary hole set.
                    int xHoleFacingSpacing = (int)Math.Ceiling((double)(facingWidth + minimumSeparation) / xHoleSeparation);
                    long testWidth = (position.LinearFacings - 1) * xHoleFacingSpacing * xHoleSeparation + facingWidth;
                    long maxWidth = (xHoles - 2 * xHoleStart - 1) * xHoleSeparation + facingWidth;
                    if (testWidth > maxWidth)
                    {
                        position.LinearFacings = Math.Max(1, (xHoles - 2 * xHoleStart) / xHoleFacingSpacing);
                        testWidth = (position.LinearFacings - 1) * xHoleFacingSpacing * xHoleSeparation + facingWidth;
                    }
                    position.Width = testWidth;
                }
                else
                {
                    position.Width = facingWidth;
                }

                // A new row starts when the position would pass Width or its hole index reaches
                // xHoles-1. If lastLine is empty, the position is the first one and stays on the
                // current row even if it doesn't fit.
                if ((testPX + position.Width > Width || xHoleNext >= xHoles - 1) && lastLine.Count > 0)
                {
                    SpreadPegboardLine(lastLine);

                    position.RowX = xHoleStart;
                    // The new row starts at xHoleStart, and lastPositionX2 stays relative to the
                    // fitting's X, matching testPX.
                    position.X = X + xHoleStart * xHoleSeparation + xHoleOffset - position.Product.HoleFromLeft + xHoleSeparation / 2;
                    lastPositionX2 = position.X2 - X;

                    // lastRowTopY becomes the distance from TopOfFitting down to the finished
                    // row's lowest facing; it must be read before lastLine is cleared.
                    lastRowTopY = TopOfFitting - lastLine.Min(psn => psn.PegboardFacingY(psn.VerticalFacings, 1));
                    lastLine.Clear();
                }
                else
                {
                    position.RowX = xHoleNext;
                    position.X = X + testPX;
                    lastPositionX2 = testPX + position.Width;
                }
                lastLine.Add(position);

                // Row index is the first hole row that hangs the product at least
                // minimumSeparation below the previous row. Example: lastRowTopY 40000, separation
                // 2000, HoleFromTop 3000, offset 2000 and holes 10000 give 43000/10000, rounded up
                // to 5.
                int testPY = (int)Math.Ceiling((lastRowTopY + minimumSeparation + position.Product.HoleFromTop - yHoleOffset) / (double)yHoleSeparation);
                // Rear facings are the usable depth plus one backSeparation, divided by a facing's
                // depth plus separation, as in the manual pegboard.
                int backPositions = Convert.ToInt32(((maxMerchDepth == 0 ? armAngle == 0 ? armDepth : Convert.ToInt64(armDepth * cosArmAngle) : Math.Min(maxMerchDepth, armAngle == 0 ? armDepth : Convert.ToInt64(armDepth * cosArmAngle))) + backSeparation) / (facingDepth + backSeparation));
                if (position.MaxBack > 0 && position.MaxBack < backPositions)
                {
                    backPositions = position.MaxBack;
                }
                position.RearFacings = backPositions;
                position.Depth = (backPositions * facingDepth) + ((backPositions - 1) * backSeparation);

                position.RowY = testPY;
                position.Y = position.PegboardFacingY(position.VerticalFacings, backPositions, testPY, true);
                // Every flowing position is marked as on the primary hole set.
                position.NormalRow = true;
                position.Z = position.BarFacingZ(position.RearFacings);
            }
            // The last row has no break after it, so it is spread here.
            SpreadPegboardLine(lastLine);
            foreach (PositionObj position in Positions)
            {
                position.UpdateDrawingsMerch();
                // RowX and RowY are refreshed from the placed positions after drawing, replacing
                // the indices used during layout.
                position.RowX = position.PegboardNormalRowX();
                position.RowY = position.PegboardNormalRowY();
            }
        }

        /// <summary>
        /// Absolute X of a hole on the primary or secondary set. Example: X 0, offset 2000,
        /// separation 10000 and index 3 give 32000.
        /// </summary>
        public long PegboardHoleX(int xIndex, bool asNormal)
        {
            if (!asNormal)
                return X + x2HoleOffset + (xIndex * x2HoleSeparation);
            return X + xHoleOffset + (xIndex * xHoleSeparation);
        }

        /// <summary>
        /// Hole rows count down from TopOfFitting, so a larger yIndex gives a smaller Y.
        /// </summary>
        public long PegboardHoleY(int yIndex, bool asNormal)
        {
            if (!asNormal)
                return TopOfFitting - y2HoleOffset - (yIndex * y2HoleSeparation);
            return TopOfFitting - yHoleOffset - (yIndex * yHoleSeparation);
        }
        #endregion
    }
}
