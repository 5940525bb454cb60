/*
 * Lays out the products (positions) on a shelf fitting, left to right, right to left, spread or
 * manually, then works out how many facings each position holds deep, high, as side caps and as
 * top caps. It first finds what clashes with the shelf's merchandising space and which obstructing
 * point-of-sale objects sit at its front. It squeezes positions when they are too wide, then walks
 * a running X cursor across the shelf and jumps it past obstructions. The fields
 * spreadEvenGapBetweenPositions and spreadFacingsGap are set by the flow switch and read in the
 * loop. Each position's X, Width, Depth, Height, Y, Z and facing counts are written in that order,
 * and then the position is redrawn.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Spanner2
{
    public partial class FittingObj : PhysicalObj, INotifyPropertyChanged
    {
        /// <summary>
        /// Recomputes placement and facing counts for every position on this fitting from the
        /// fitting's current settings, writing the results straight into the PositionObj instances.
        /// </summary>
        public void MerchandiseShelf()
        {
            // Does nothing while the application's suppress flag is set or when the shelf is
            // empty. This guard also protects Positions[0] in the Manual case and the divisions by
            // Positions.Count and by facing totals further down.
            if (!Planogram.Doc.App.suppress && Positions.Count > 0)
            {
                // The candidates from EncapsulatesClash are narrowed with PhysicalObjectsClash to
                // the objects that clash with the merchandisable space. The list is used again
                // later: when it holds only positions of this fitting, the clash probing is
                // skipped.
                PhysicalObj merchandisableShelfSpaceObject = MerchandisableShelfSpaceObject();
                List<PhysicalObj> result = Planogram.EncapsulatesClash(merchandisableShelfSpaceObject).Where((fn) => Planogram.PhysicalObjectsClash(merchandisableShelfSpaceObject, fn)).ToList();

                // The front-of-shelf object gets an encapsulate built from itself before it is
                // clash-tested, as is done for the probe objects further down.
                PhysicalObj physicalObjObstructingFrontOfShelf = FrontOfShelfObject();
                physicalObjObstructingFrontOfShelf.encapsulate = new(physicalObjObstructingFrontOfShelf);

                // Only point-of-sale objects with Obstructs set that also clash with the front
                // strip count as obstructions that positions must flow around.
                List<PointOfSaleObj> listObstructingFrontOfShelf = result.OfType<PointOfSaleObj>().Where((fn) => fn.Obstructs && Planogram.PhysicalObjectsClash(physicalObjObstructingFrontOfShelf, fn)).ToList();

                // The widths of the obstructions are added to the required width below, so an
                // obstruction uses up shelf space just as a product does.
                long sumObjectsObstructingFrontOfShelf = listObstructingFrontOfShelf.Sum((fn) => fn.encapsulate.X2 - fn.encapsulate.X);
                // The obstruction spans are sorted by left edge. The loop tests each position's
                // span against them and moves the cursor past any it overlaps.
                List<(long X, long x2)> listOfIntervalsToExclude = listObstructingFrontOfShelf.OrderBy((fn) => fn.encapsulate.X).Select((fn) => (X: fn.encapsulate.X, x2: fn.encapsulate.X2)).ToList();

                // One minimumSeparation gap sits between each pair of adjacent facings across the
                // whole shelf. Example: positions with 2, 1 and 1 facings give 4 facings and 3
                // gaps; with minimumSeparation 5 that adds 15. Side-cap facings are not counted
                // here.
                long totalAvailableSpace = minimumSeparation <= 0 ? 0 : (Positions.Sum((fn) => fn.LinearFacings) - 1) * minimumSeparation;

                // Each facing counts at least minimumFacingWidth. Example: 3 facings of width 40
                // with minimumFacingWidth 50 need 150, and one side cap of 30 brings the position
                // to 180, before the gaps and obstructions are added.
                long totalPositionsWidth = Positions.Sum(fn => fn.LinearFacings * Math.Max(minimumFacingWidth, fn.FacingWidth()) + (fn.SideCapLinearFacings > 0 ?  fn.SideCapLinearFacings * fn.SideCapFacingWidth() : 0)) + totalAvailableSpace + sumObjectsObstructingFrontOfShelf;
                // This copy lets the Right to Left case reverse the placement order without
                // changing the order of Positions.
                List<PositionObj> positionsList = Positions.ToList();

                // runningX is the placement cursor. When moveRight is set, the cursor starts at
                // maxX2, the right limit, and moves leftward as each position is placed.
                long runningX = 0, maxX2 = -1;
                bool moveRight = false;

                // Squeezing happens only when the required width is more than the shelf width less
                // an edge separation on each side, and never in Manual flow. Example: Width 1000,
                // edgeSeparation 10 and a total of 1030 give an excess of 1030 - 1000 + 20 = 50.
                if (totalPositionsWidth > Width - 2 * edgeSeparation && flow != "Manual")
                {
                    long totalPossibleSqueeze = Positions.Sum(fn => fn.TotalPossibleSqueeze());
                    long excess = totalPositionsWidth - Width + 2 * edgeSeparation;
                    // If the excess is at least the total possible squeeze, every position is
                    // squeezed fully, and the total can still exceed the shelf; the Spread and
                    // Facings cases then centre it.
                    if (excess >= totalPossibleSqueeze)
                    {
                        foreach (PositionObj position in Positions)
                            position.SqueezeToMax();
                        totalPositionsWidth -= totalPossibleSqueeze;
                    }
                    else
                    {
                        // Every position gives up the same fraction of its own maximum squeeze.
                        // Example: excess 50 against 200 possible gives 0.25, which brings the
                        // total down to exactly Width - 2 * edgeSeparation.
                        double squeezeFraction = (double)excess / totalPossibleSqueeze;
                        foreach (PositionObj position in Positions)
                            position.SqueezeFractionOfMax(squeezeFraction);
                        totalPositionsWidth -= excess;
                    }
                }
                else
                {
                    // When the positions fit, any earlier squeeze is undone by resetting both
                    // factors to 1. A factor is written only when it differs.
                    foreach (PositionObj fn in Positions)
                    {
                        if (fn.SqueezeFacing != 1)
                            fn.SqueezeFacing = 1;
                        if (fn.SqueezeSideCap != 1)
                            fn.SqueezeSideCap = 1;
                    }
                }
                
                // Each flow sets the starting cursor and both spread gaps. A flow value not listed
                // leaves runningX at 0 and the gap fields as they were.
                switch (flow)
                {
                    case "Left to Right":
                        runningX = X + edgeSeparation;
                        spreadEvenGapBetweenPositions = 0;
                        spreadFacingsGap = 0;
                        break;
                    case "Right to Left":
                        // This start becomes startX. Because moveRight is set, the cursor itself
                        // is moved to the right limit maxX2 just below, and the reversed list
                        // places the rightmost position first.
                        runningX = X + Width - edgeSeparation - totalPositionsWidth;
                        maxX2 = X + Width - edgeSeparation;
                        moveRight = true;
                        spreadEvenGapBetweenPositions = 0;
                        spreadFacingsGap = 0;
                        positionsList.Reverse();
                        break;
                    case "Spread Even":
                        // Spread Even shares the leftover width equally, one gap per position,
                        // with half a gap at each end. Example: Width 1000, total 700, 3 positions
                        // and edgeSeparation 10: 300 > 60, so the gap is 100 and the first
                        // position starts at X + 50.
                        if (Width - totalPositionsWidth > 2 * edgeSeparation * Positions.Count)
                        {
                            spreadEvenGapBetweenPositions = (Width - totalPositionsWidth) / Positions.Count;
                            runningX = X + spreadEvenGapBetweenPositions / 2;
                        }
                        else
                        {
                            // With less room, the two edge separations are taken out before the
                            // leftover is shared. With no room even for those, the block is
                            // centred with no gap; the offset is negative when the total is wider
                            // than the shelf.
                            if (Width - totalPositionsWidth > 2 * edgeSeparation)
                            {
                                spreadEvenGapBetweenPositions = (Width - totalPositionsWidth - 2 * edgeSeparation) / Positions.Count;
                                runningX = X + edgeSeparation + spreadEvenGapBetweenPositions / 2;
                            }
                            else
                            {
                                spreadEvenGapBetweenPositions = 0;
                                runningX = X + (Width - totalPositionsWidth) / 2;
                            }
                        }
                        spreadFacingsGap = 0;
                        break;
                    case "Facings":
                        // Facings spreads the leftover per facing, side caps included, instead of
                        // per position. Example: leftover 300 with 5 facings and 1 side cap gives
                        // a gap of 50 and a start of X + 25. The two fallbacks match those of
                        // Spread Even.
                        if (Width - totalPositionsWidth > edgeSeparation * 2 * Positions.Sum(fn => fn.LinearFacings))
                        {
                            spreadFacingsGap = (Width - totalPositionsWidth) / Positions.Sum((fn) => fn.LinearFacings + fn.SideCapLinearFacings);
                            runningX = X + spreadFacingsGap / 2;
                        }
                        else
                        {
                            if (Width - totalPositionsWidth > 2 * edgeSeparation)
                            {
                                spreadFacingsGap = (Width - totalPositionsWidth - 2 * edgeSeparation) / Positions.Sum((fn) => fn.LinearFacings + fn.SideCapLinearFacings);
                                runningX = X + edgeSeparation + spreadFacingsGap / 2;
                            }
                            else
                            {
                                spreadFacingsGap = 0;
                                runningX = X + (Width - totalPositionsWidth) / 2;
                            }
                        }
                        spreadEvenGapBetweenPositions = 0;
                        break;
                    case "Manual":
                        // Manual starts the cursor at the first position's existing X. Positions
                        // keep their X unless the cursor has passed them.
                        runningX = Positions[0].X;
                        spreadEvenGapBetweenPositions = 0;
                        spreadFacingsGap = 0;
                        break;
                    default:
                        break;
                }

                // startX keeps the left start of the layout. It is the left boundary used when
                // earlier positions are spread up to an obstruction.
                long startX = runningX;
                runningX = moveRight ? maxX2 : runningX;

                // allowedFacingsHeight is actually the usable depth for rear facings: Depth -
                // zOffset, capped by maxMerchDepth only when that is positive.
                long allowedFacingsHeight = maxMerchDepth <= 0 ? Depth - zOffset : Math.Min(Depth - zOffset, maxMerchDepth);
                long minFacingXAdjustmentRight = 0;
                long minFacingXAdjustment = 0;

                // positionsList is in shelf order, or in reverse order for Right to Left, so the
                // cursor and the obstruction logic meet the positions in the direction they are
                // laid out.
                foreach (PositionObj position in positionsList)
                {
                    if (position.Fitting != this)
                        position.Fitting = this;

                    // ff is the squeezed width of a main facing. cc is the squeezed width of a
                    // side-cap facing (index 2), and it is 0 when the position has no side caps.
                    long ff = position.SqueezedFacingWidth();
                    long cc = position.SideCapLinearFacings > 0 ? position.SqueezedFacingWidth(2) : 0;

                    // Each adjustment is half of the amount by which a facing falls short of
                    // minimumFacingWidth, truncated and never negative. Example: minimum 50 and ff
                    // 41 give 4. The left side uses the main facing and the right side uses the
                    // side cap when the cap is on the right; otherwise the two swap.
                    if (position.SideCapLinearFacings > 0 && position.SideCapToRight)
                    {
                        minFacingXAdjustment = Math.Max(0, (int)Math.Truncate((decimal)(minimumFacingWidth - ff) / 2));
                        minFacingXAdjustmentRight = Math.Max(0, (int)Math.Truncate((decimal)(minimumFacingWidth - cc) / 2));
                    }
                    else if (position.SideCapLinearFacings > 0)
                    {
                        minFacingXAdjustment = Math.Max(0, (int)Math.Truncate((decimal)(minimumFacingWidth - cc) / 2));
                        minFacingXAdjustmentRight = Math.Max(0, (int)Math.Truncate((decimal)(minimumFacingWidth - ff) / 2));
                    }
                    else
                    {
                        minFacingXAdjustment = Math.Max(0, (int)Math.Truncate((decimal)(minimumFacingWidth - ff) / 2));
                        minFacingXAdjustmentRight = minFacingXAdjustment;
                    }

                    // These halved shortfalls use MinimumFacingWidth and are applied only inside
                    // the width formulas below. They reduce the minimum-width floor for the main
                    // facings and the side caps.
                    long minFacingXAdjustmentD = Math.Max(0, (int)Math.Truncate((decimal)(MinimumFacingWidth - ff) / 2));
                    long minFacingXAdjustmentSideCapD = Math.Max(0, (int)Math.Truncate((decimal)(MinimumFacingWidth - cc) / 2));

                    // Width is the gaps between all facings including side caps, plus the main
                    // facings, plus the side caps, each group taking the larger of its squeezed
                    // width and its reduced minimum. Example: 3 facings, ff 40, minimum 50,
                    // adjustment 5 and minimumSeparation 2 give 2 * 2 + max(120, 140) = 144.
                    position.Width = (minimumSeparation + spreadFacingsGap) * (position.LinearFacings + position.SideCapLinearFacings - 1) + Math.Max((position.LinearFacings * position.SqueezedFacingWidth(0)), (position.LinearFacings * minimumFacingWidth) - (2 * minFacingXAdjustmentD)) + (position.SideCapLinearFacings > 0 ? Math.Max(position.SideCapLinearFacings * cc, (position.SideCapLinearFacings * minimumFacingWidth) - (2 * minFacingXAdjustmentSideCapD)) : 0);

                    if (moveRight)
                    {
                        // Going leftward, a span from runningX - Width - adjustment to runningX -
                        // adjustment that overlaps an obstruction moves the cursor to the lowest
                        // left edge among the overlapping obstructions, so the position lands to
                        // the left of all of them.
                        if (listOfIntervalsToExclude.Any(obs => runningX - position.Width - minFacingXAdjustmentRight < obs.x2 && runningX - minFacingXAdjustmentRight > obs.X))
                            runningX = listOfIntervalsToExclude.Where(obs => (runningX - position.Width - minFacingXAdjustmentRight < obs.x2 && runningX - minFacingXAdjustmentRight > obs.X)).Min((obs) => obs.X);
                    }
                    else
                    {

                        // Going rightward, the cursor jumps to the furthest right edge among the
                        // obstructions this span overlaps. min keeps their leftmost edge, so the
                        // gap that opens before the obstruction can be shared out.
                        if (listOfIntervalsToExclude.Any(obs => runningX + position.Width + minFacingXAdjustment > obs.X && runningX + minFacingXAdjustment < obs.x2))
                        {
                            long min = listOfIntervalsToExclude.Where(obs => (runningX + position.Width + minFacingXAdjustment > obs.X && runningX + minFacingXAdjustment < obs.x2)).Min((obs) => obs.X);
                            runningX = listOfIntervalsToExclude.Where(obs => (runningX + position.Width + minFacingXAdjustment > obs.X && runningX + minFacingXAdjustment < obs.x2)).Max((obs) => obs.x2);

                            int index = positionsList.IndexOf(position);
                            // Only Spread Even, and Facings for any position after the first, pull
                            // the earlier positions rightward to use the space that the jump
                            // leaves before the obstruction.
                            if (flow == "Spread Even" || (flow == "Facings" && index > 0))
                            {
                                long maxRight;
                                // maxRight is the greatest right edge of any obstruction that ends
                                // before the new cursor. With none, it falls back to the layout's
                                // left start.
                                if (listOfIntervalsToExclude.Any(obs => obs.x2 < runningX))
                                    maxRight = listOfIntervalsToExclude.Where(obs => obs.x2 < runningX).Max(obs => obs.x2);
                                else
                                    maxRight = startX;

                                // These are the positions already placed in this pass, at indices
                                // 0 to index - 1 of positionsList.
                                List<PositionObj> adjacentPositionsList = Enumerable.Range(0, index).Select(fn => positionsList[fn]).ToList();
                                // Earlier positions move only when the last of them ends short of
                                // the obstruction. dif is that free space.
                                if (adjacentPositionsList.Count > 0 && adjacentPositionsList.Last().X2 < min)
                                {
                                    long dif = min - adjacentPositionsList.Last().X2;
                                    if (maxRight < edgeSeparation)
                                    {
                                        // Each earlier position moves by a fixed bonus plus a
                                        // growing share, so the last one moves by the whole dif.
                                        // Example: edgeSeparation 10, maxRight 4 and dif 30 over 2
                                        // positions give a bonus of 6 and an average of 12, so the
                                        // shifts are 18 and 30.
                                        if (dif >= edgeSeparation - maxRight)
                                        {
                                            long bonus = edgeSeparation - maxRight;
                                            long averageBonus = (dif - bonus) / adjacentPositionsList.Count;
                                            for (int en = 0; en < adjacentPositionsList.Count; en++)
                                                adjacentPositionsList[en].X += (en + 1) * averageBonus + bonus;
                                        }
                                        else
                                        {
                                            // When dif cannot cover the bonus, all earlier
                                            // positions move right by dif together.
                                            for (int en = 0; en < adjacentPositionsList.Count; en++)
                                                adjacentPositionsList[en].X += dif;
                                        }
                                    }
                                    else
                                    {
                                        // The spread gap is kept back from dif, and the rest grows
                                        // by one share per position. Example: dif 50, gaps 10 and
                                        // 2 positions give shifts of 20 and 40.
                                        long averageExtra = dif - spreadEvenGapBetweenPositions - spreadFacingsGap;
                                        averageExtra /= adjacentPositionsList.Count;
                                        for (int en = 0; en < adjacentPositionsList.Count; en++)
                                            adjacentPositionsList[en].X += (en + 1) * averageExtra;
                                    }
                                }

                                // These positions were already drawn at the end of their own
                                // iterations, so they are redrawn after being shifted.
                                adjacentPositionsList.ForEach((pp) =>
                                {
                                    pp.UpdateDrawingsMerch();
                                });
                            }
                        }
                    }

                    // In Manual flow, a position is moved only when it sits left of the cursor.
                    // This pushes overlapping positions right and leaves spaced ones where they
                    // are.
                    if (flow != "Manual" || position.X < runningX + minFacingXAdjustment)
                    {
                        if (moveRight)
                            position.X = runningX - position.Width - minFacingXAdjustmentRight;
                        else
                            position.X = runningX + minFacingXAdjustment;
                    }

                    int p;

                    // In Manual flow, a position that runs into the next one is squeezed by the
                    // overlap as a fraction of its possible squeeze. Its Width is then recomputed
                    // with the same formula as above.
                    if (flow == "Manual" && Positions.Count > (p = Positions.IndexOf(position) + 1))
                    {
                        PositionObj nextPosition = Positions[p];
                        if (position.X + position.Width + minFacingXAdjustment > nextPosition.X)
                        {
                            long change = (position.X + position.Width + minFacingXAdjustment) - nextPosition.X;
                            long available = position.TotalPossibleSqueeze();
                            // An overlap beyond the available squeeze takes the full squeeze. Zero
                            // available squeeze leaves the position as it is and avoids dividing
                            // by zero.
                            if (change > available)
                                position.SqueezeToMax();
                            else if (available > 0)
                                position.SqueezeFractionOfMax((double)change / available);
                            position.Width = (minimumSeparation + spreadFacingsGap) * (position.LinearFacings + position.SideCapLinearFacings - 1) + Math.Max((position.LinearFacings * position.SqueezedFacingWidth(0)), (position.LinearFacings * minimumFacingWidth) - (2 * minFacingXAdjustmentD)) + (position.SideCapLinearFacings > 0 ? Math.Max(position.SideCapLinearFacings * cc, (position.SideCapLinearFacings * minimumFacingWidth) - (2 * minFacingXAdjustmentSideCapD)) : 0);
                        }
                    }
                    else if (flow == "Manual" && Positions.Count == Positions.IndexOf(position) + 1 && position.X + position.Width > X2 - edgeSeparation)
                    {
                        // The last Manual position is squeezed in the same way when it runs past
                        // X2 less the edge separation.
                        long change = (position.X + position.Width) - X2 + edgeSeparation;
                        long available = position.TotalPossibleSqueeze();
                        if (change > available)
                            position.SqueezeToMax();
                        else if (available > 0)
                            position.SqueezeFractionOfMax((double)change / available);
                        position.Width = (minimumSeparation + spreadFacingsGap) * (position.LinearFacings + position.SideCapLinearFacings - 1) + Math.Max((position.LinearFacings * position.SqueezedFacingWidth(0)), (position.LinearFacings * minimumFacingWidth) - (2 * minFacingXAdjustmentD)) + (position.SideCapLinearFacings > 0 ? Math.Max(position.SideCapLinearFacings * cc, (position.SideCapLinearFacings * minimumFacingWidth) - (2 * minFacingXAdjustmentSideCapD)) : 0);
                    }

                    // The cursor moves past the position, its separation, the spread gap of the
                    // active flow and both side adjustments. Only one of the two spread gaps is
                    // nonzero for any flow, and the cursor moves back instead of forward when
                    // moveRight is set.
                    long change2 = position.Width + minimumSeparation + spreadEvenGapBetweenPositions + spreadFacingsGap + minFacingXAdjustment + minFacingXAdjustmentRight;
                    runningX += moveRight ? -change2 : change2;
                    // Because Manual can leave a position to the right of the cursor, the cursor
                    // is pulled up to that position's right edge plus separation so the next one
                    // cannot overlap it.
                    if (flow == "Manual" && runningX < position.X + position.Width + minimumSeparation + minFacingXAdjustmentRight)
                        runningX = position.X + position.Width + minimumSeparation + minFacingXAdjustmentRight;

                    int maxBack, maxStack;
                    long fDepth = position.FacingDepth();
                    // frontLengthMerch is the depth one facing takes along the shelf at the
                    // merchandise angle. With cos 1 and sin 0 it is simply fDepth.
                    double frontLengthMerch = fDepth * cosMerchandiseAngle + fDepth * sinMerchandiseAngle * sinMerchandiseAngle / cosMerchandiseAngle;
                    // maxBack is 1 plus the number of extra facings, each needing frontLengthMerch
                    // + BackSeparation, that fit in the usable depth. Example: depth 400, front 90
                    // and separation 10 give floor(310 / 100) = 3, so 4 deep. It is capped by
                    // MaxBack when that is positive and falls back to 1 when the depth is too
                    // small.
                    if (allowedFacingsHeight > frontLengthMerch && frontLengthMerch > 0)
                    {
                        if (merchandiseAngle <= 9000)
                            maxBack = Math.Max(1, 1 + Convert.ToInt32(Math.Floor((allowedFacingsHeight - frontLengthMerch) / (frontLengthMerch + BackSeparation))));
                        else
                        {
                            // Above angle 9000, the tilted facing height adds its z rise, times
                            // sinAngleDown, to the usable depth and subtracts its y offset.
                            long height = position.FacingHeight(0);
                            double yAddedByHeight = height * sinMerchandiseAngle;
                            double zAddedByHeight = height * cosMerchandiseAngle * sinAngleDown;
                            maxBack = 1 + Math.Max(0, (int)Math.Floor((allowedFacingsHeight + zAddedByHeight - yAddedByHeight - frontLengthMerch) / (frontLengthMerch + backSeparation)));
                        }
                        if (position.MaxBack > 0 && maxBack > position.MaxBack)
                            maxBack = position.MaxBack;
                    }
                    else
                        maxBack = 1;
                    
                    int rearCap;
                    // Rear side caps count the same way with the side-cap depth, using integer
                    // division. The count is 0 without side caps, capped by MaxBack unless that is
                    // 0, and 1 when the cap does not fit the depth.
                    if (position.SideCapLinearFacings == 0)
                        rearCap = 0;
                    else if (allowedFacingsHeight > position.FacingDepth(2) && position.FacingDepth(2) > 0)
                    {
                        if (position.MaxBack == 0)
                            rearCap = 1 + Convert.ToInt32((allowedFacingsHeight - position.FacingDepth(2)) / (position.FacingDepth(2) + BackSeparation));
                        else
                            rearCap = Math.Min(position.MaxBack, 1 + Convert.ToInt32((allowedFacingsHeight - position.FacingDepth(2)) / (position.FacingDepth(2) + BackSeparation)));
                    }
                    else
                        rearCap = 1;

                    // The facing height is divided by the angle's cosine and rounded to the
                    // nearest whole number. This is the height one facing takes at the merchandise
                    // angle.
                    long facingHeightMerchTop = Convert.ToInt64(position.FacingHeight() / cosMerchandiseAngle);
                    
                    // Each extra stacked facing adds its height less the nest amount. Example: max
                    // height 300, height 100 and nest 10 give 300 / 90 = 3. VerticalFacingsLimit
                    // records which cap decided the count: merchandising height, position
                    // MaxStack, or the product's stack limit for its merch style.
                    if (maxMerchHeight > facingHeightMerchTop && facingHeightMerchTop > 0)
                    {
                        if (position.MaxStack == 0)
                        {
                            maxStack = Convert.ToInt32(maxMerchHeight / (facingHeightMerchTop - position.FacingTypeNest(0)));
                            position.VerticalFacingsLimit = $"{maxStack} {SpannerLanguage.Vertical} {(maxStack == 1 ? SpannerLanguage.Facing : SpannerLanguage.Facings)} {SpannerLanguage._in} {SpannerLanguage.Maximum} {SpannerLanguage.Merchandising} {SpannerLanguage.Height}";
                        }
                        else
                        {
                            maxStack = Math.Min(position.MaxStack, Convert.ToInt32(maxMerchHeight / (facingHeightMerchTop - position.FacingTypeNest(0))));
                            if (position.MaxStack <= Convert.ToInt32(maxMerchHeight / (facingHeightMerchTop - position.FacingTypeNest(0))))
                                position.VerticalFacingsLimit = $"{SpannerLanguage.Position} {SpannerLanguage.Maximum} {SpannerLanguage.Stack} = {position.MaxStack}";
                            else
                                position.VerticalFacingsLimit = $"{maxStack} {SpannerLanguage.Vertical} {(maxStack == 1 ? SpannerLanguage.Facing : SpannerLanguage.Facings)} {SpannerLanguage._in} {SpannerLanguage.Maximum} {SpannerLanguage.Merchandising} {SpannerLanguage.Height}";
                        }

                        if (position.Product.MerchMaxStack(position.MerchStyle) > 0 && position.Product.MerchMaxStack(position.MerchStyle) < maxStack)
                        {
                            maxStack = position.Product.MerchMaxStack(position.MerchStyle);
                            position.VerticalFacingsLimit = $"{SpannerLanguage.Product} {SpannerLanguage.Maximum} {SpannerLanguage.Stack} = {position.Product.MaxStack}";
                        }
                    }
                    else
                    {
                        // A facing taller than the merchandising height, or of zero height, is
                        // allowed one high, and the reason is recorded.
                        maxStack = 1;
                        position.VerticalFacingsLimit = SpannerLanguage.Facing + " " + SpannerLanguage.Height + " > " + SpannerLanguage.Maximum + " " + SpannerLanguage.Merchandising + " " + SpannerLanguage.Height;
                    }

                    int maxCaps;
                    // Side-cap stacking is 0 without side caps and 1 at any angle other than 9000.
                    // Otherwise it follows the same height-and-nest division, capped by the
                    // position's and the product's MaxStack, and falls back to 1 when the cap does
                    // not fit.
                    if (position.SideCapLinearFacings == 0)
                        maxCaps = 0;
                    else if (maxMerchHeight > position.FacingHeight(2) && position.FacingHeight(2) > 0)
                    {
                        if (merchandiseAngle != 9000)
                            maxCaps = 1;
                        else if (position.MaxStack == 0)
                            maxCaps = Convert.ToInt32(maxMerchHeight / (position.FacingHeight(2) - position.FacingTypeNest(2)));
                        else
                            maxCaps = Math.Min(position.MaxStack, Convert.ToInt32(maxMerchHeight / (position.FacingHeight(2) - position.FacingTypeNest(2))));
                        if (position.Product.MaxStack > 0 && position.Product.MaxStack < maxCaps)
                            maxCaps = position.Product.MaxStack;
                    }
                    else
                        maxCaps = 1;
                    
                    // fHeight is the main stack height from the current VerticalFacings. When
                    // MaxCaps is set, the side-cap stack is trimmed so it is not taller. Example:
                    // fHeight 280 and cap height 100 cut 4 caps down to 2.
                    long fHeight = facingHeightMerchTop * position.VerticalFacings - (position.VerticalFacings > 1 ? position.FacingTypeNest() : 0);
                    if (position.MaxCaps > 0)
                    {
                        if ((maxCaps * position.FacingHeight(2) - (maxCaps > 1 ? position.FacingTypeNest(2) : 0)) > fHeight)
                            maxCaps = Convert.ToInt32((fHeight + (maxCaps > 1 ? position.FacingTypeNest(2) : 0)) / position.FacingHeight(2));
                    }

                    // The trim can go below zero when the nest is negative or the main stack is
                    // short, so the count is clamped.
                    if (maxCaps < 0)
                        maxCaps = 0;

                    // These counters start at one facing, and one side cap when side caps exist.
                    // The clash probing grows them toward the limits found above.
                    int vStack = 1;
                    int vCaps = position.SideCapLinearFacings != 0 ? 1 : 0;

                    int rearStack = 1;
                    int rearCaps = position.SideCapLinearFacings != 0 ? 1 : 0;

                    // With angle 9000, no AngleDown and nothing in the space except positions of
                    // this fitting, the limits are applied directly and no probing is done.
                    if (merchandiseAngle == 9000 && AngleDown == 0 && !result.Any((fn) => !(fn.typeIndex == TypeIndexPosition && ((PositionObj)fn).Fitting == this)))
                    {
                        position.RearFacings = maxBack;
                        position.SideCapRearFacings = rearCap;
                        position.VerticalFacings = maxStack;
                        position.SideCapVerticalFacings = maxCaps;
                    }
                    else
                    {

                        // This probe box has the position's footprint and one facing's depth and
                        // projected height. It is tilted by AngleDown + 9000 - merchandiseAngle
                        // and starts at the back of the first facing.
                        PhysicalObj po = new()
                        {
                            typeIndex = TypeIndexPosition,
                            X = position.X,
                            Width = position.Width,
                            AngleDown = AngleDown + 9000 - merchandiseAngle,
                            Depth = fDepth,
                            Height = facingHeightMerchTop,
                            Y = position.ShelfFacingYBack(0, 1, 1)
                        };

                        po.encapsulate = new(po);

                        // Objects that already touch the front facing are recorded. A rear slot
                        // then counts as blocked only by something that is not already in this
                        // list.
                        List<PhysicalObj> frontFacingClashingObjects = Planogram.PhysicalObjectsClash(po).Where(co => co != position && co != this && !(co.typeIndex == TypeIndexPosition && ((PositionObj)co).Fitting == this)).ToList();
                        bool skipAll = false;

                        // Rear facings are added one slot at a time by moving the probe to the
                        // next rear slot, and the first newly clashing slot stops them.
                        while (rearStack < maxBack && !skipAll)
                        {
                            po.Z = position.ShelfFacingZ(0, 1, rearStack + 1);
                            po.Y = position.ShelfFacingYBack(0, 1, rearStack + 1);
                            if (Planogram.PhysicalObjectsClash(po).Where(co => co != position && co != this && !(co.typeIndex == TypeIndexPosition && ((PositionObj)co).Fitting == this)).ToList().Where(co => !frontFacingClashingObjects.Contains(co)).Any())
                                skipAll = true; // if the space behind is newly occupied, stop increasing rear facings
                            else
                                rearStack++;
                        }

                        position.RearFacings = rearStack;
                        skipAll = false;

                        // The probe is resized to one side-cap facing. Any clash with another
                        // object stops rear caps, including objects that also touched the front.
                        po.Height = Convert.ToInt64(position.FacingHeight(2) / cosMerchandiseAngle);
                        po.Depth = position.FacingDepth(2);

                        while (position.SideCapLinearFacings > 0 && (rearCaps < rearCap && !skipAll))
                        {
                            po.Z = position.ShelfFacingZ(2, 1, rearCaps + 1);
                            po.Y = position.ShelfFacingYBack(2, 1, rearCaps + 1);
                            if (Planogram.PhysicalObjectsClash(po).Where(co => co != position && co != this && !(co.typeIndex == TypeIndexPosition && ((PositionObj)co).Fitting == this)).Any())
                                skipAll = true; // if the space is occupied, stop increasing rear caps
                            else
                                rearCaps++;
                        }

                        position.SideCapRearFacings = rearCaps;

                        // adjust depth to reflect actual number in rear
                        if (merchandiseAngle == 9000 && position.SideCapLinearFacings == 0)
                            po.Depth = fDepth + (position.RearFacings - 1) * (fDepth + backSeparation);
                        else if (merchandiseAngle == 9000)
                            po.Depth = Math.Max(fDepth + (position.RearFacings - 1) * (fDepth + backSeparation), position.FacingDepth(2) + (position.SideCapRearFacings - 1) * (position.FacingDepth(2) + backSeparation));
                        else if (position.SideCapLinearFacings == 0)
                            po.Depth = Convert.ToInt64(position.RearFacings * fDepth / cosMerchandiseAngle) + (position.RearFacings - 1) * backSeparation;
                        else
                            po.Depth = Math.Max(Convert.ToInt64(position.RearFacings * fDepth / cosMerchandiseAngle) + (position.RearFacings - 1) * backSeparation, Convert.ToInt64(position.SideCapRearFacings * position.FacingDepth(2) / cosMerchandiseAngle) + (position.SideCapRearFacings - 1) * backSeparation);

                        skipAll = false;

                        // The probe goes back to one main facing before the vertical search.
                        po.Height = facingHeightMerchTop;
                        po.Depth = fDepth;

                        // A new vertical level is added only if every rear slot at that level is
                        // clear. The first clash stops the search and lists the clashing objects
                        // in VerticalFacingsLimit.
                        while (vStack < maxStack && !skipAll)
                        {
                            for (int index = 1; !skipAll && index <= rearStack; index++)
                            {
                                po.Z = position.ShelfFacingZ(0, vStack + 1, index);
                                po.Y = position.ShelfFacingYBack(0, vStack + 1, index);

                                List<PhysicalObj> clashingObjects = Planogram.PhysicalObjectsClash(po).Where(co => co != position && co != this && !(co.typeIndex == TypeIndexPosition && ((PositionObj)co).Fitting == this)).ToList();
                                if (clashingObjects.Count > 0)
                                {
                                    position.VerticalFacingsLimit = $"{SpannerLanguage.Vertical} {SpannerLanguage.Facing} {vStack + 1} {SpannerLanguage.Clashes} {SpannerLanguage.with}: " +
                                                                    string.Join(", ", clashingObjects.Select(obj => obj.ShortDescription));
                                    skipAll = true; // if the space is occupied, stop increasing vertical facings
                                }
                            }
                            if (!skipAll)
                                vStack++;
                        }

                        position.VerticalFacings = vStack;
                        skipAll = false;

                        // For the vertical side-cap search, the probe spans all side-cap columns,
                        // starts at the first side-cap facing and uses the side-cap height and
                        // depth.
                        po.Height = Convert.ToInt64(position.FacingHeight(2) / cosMerchandiseAngle);
                        po.Depth = position.FacingDepth(2);
                        po.Width = position.FacingWidth(2) * position.SideCapLinearFacings;
                        po.X = position.FacingX(2, 1);

                        // Side-cap levels grow in the same way, testing every rear-cap slot at the
                        // next level.
                        while (position.SideCapLinearFacings > 0 && (vCaps < maxCaps && !skipAll))
                        {
                            for (int index = 1; !skipAll && index <= rearCaps; index++)
                            {
                                po.Z = position.ShelfFacingZ(2, vCaps + 1, index);
                                po.Y = position.ShelfFacingYBack(2, vCaps + 1, index);
                                if (Planogram.PhysicalObjectsClash(po).Where(co => co != position && co != this && !(co.typeIndex == TypeIndexPosition && ((PositionObj)co).Fitting == this)).Any())
                                {
                                    skipAll = true; // if the space is occupied, stop increasing vertical caps
                                }
                            }
                            if (!skipAll)
                                vCaps++;
                        }

                        position.SideCapVerticalFacings = vCaps;
                    }

                    // The final stack height is the taller of the main stack and the side-cap
                    // stack, each less its nest. Example: 3 × 100 with nest 10 gives 290, and 2 ×
                    // 120 gives 240, so fHeight is 290.
                    if (position.SideCapLinearFacings > 0)
                        fHeight = Math.Max(facingHeightMerchTop * position.VerticalFacings - (position.VerticalFacings > 1 ? position.FacingTypeNest(0) : 0), position.FacingHeight(2) * position.SideCapVerticalFacings - (position.SideCapVerticalFacings > 1 ? position.FacingTypeNest(2) : 0));
                    else
                        fHeight = facingHeightMerchTop * position.VerticalFacings - (position.VerticalFacings > 1 ? position.FacingTypeNest(0) : 0);
                    // Depth spans all rear facings. At angle 9000 it is fDepth + (n - 1)(fDepth +
                    // backSeparation): fDepth 90, 4 rear and separation 10 give 390. Otherwise,
                    // tilted rears are divided by the cosine and the front facing is multiplied by
                    // it. With side caps, the deeper stack wins.
                    if (merchandiseAngle == 9000 && position.SideCapLinearFacings == 0)
                        position.Depth = fDepth + (position.RearFacings - 1) * (fDepth + backSeparation);
                    else if (merchandiseAngle == 9000)
                        position.Depth = Math.Max(fDepth + (position.RearFacings - 1) * (fDepth + backSeparation), position.FacingDepth(2) + (position.SideCapRearFacings - 1) * (position.FacingDepth(2) + backSeparation));
                    else if (position.SideCapLinearFacings == 0)
                        position.Depth = Convert.ToInt64((position.RearFacings - 1) * fDepth / cosMerchandiseAngle + fDepth * cosMerchandiseAngle) + (position.RearFacings - 1) * backSeparation;
                    else
                        position.Depth = Math.Max(Convert.ToInt64((position.RearFacings - 1) * fDepth / cosMerchandiseAngle + fDepth * cosMerchandiseAngle) + (position.RearFacings - 1) * backSeparation, Convert.ToInt64((position.SideCapRearFacings - 1) * position.FacingDepth(2) / cosMerchandiseAngle + position.FacingDepth(2) * cosMerchandiseAngle) + (position.SideCapRearFacings - 1) * backSeparation);

                    // Y and Z are taken from the rearmost facing. With side caps, Z takes the
                    // lower of the main and side-cap values.
                    position.Y = position.ShelfFacingYBack(0, 1, position.RearFacings);
                    if (position.SideCapLinearFacings == 0)
                        position.Z = position.ShelfFacingZ(0, 1, position.RearFacings);
                    else
                        position.Z = Math.Min(position.ShelfFacingZ(0, 1, position.RearFacings), position.ShelfFacingZ(2, 1, position.SideCapRearFacings));

                    // Top caps (index 1) are tried only when MaxCaps is set, the angle is 9000,
                    // one cap fits in the height left above the stack and a squeezed cap fits
                    // within the position's width. The cap takes the facing's squeeze.
                    if (position.MaxCaps > 0 && merchandiseAngle == 9000 && (maxMerchHeight - fHeight) >= position.FacingHeight(1) && position.SqueezedFacingWidth(1) <= position.Width)
                    {
                        position.SqueezeCap = position.SqueezeFacing;
                        // Example: max height 500, fHeight 290 and cap height 60 give 210 / 60 = 3
                        // levels, limited to MaxCaps. A positive MaxMerchDepth smaller than the
                        // cap's depth removes the caps.
                        int vCapBonusStack = (int)Math.Min(position.MaxCaps, (maxMerchHeight - fHeight) / position.FacingHeight(1));

                        if (MaxMerchDepth > 0 && MaxMerchDepth < position.FacingDepth(1))
                            vCapBonusStack = 0;
                        int vCapBonusRear;
                        // The cap rear count follows the same rule as rear side caps. Here the
                        // depth may equal the cap depth exactly.
                        if (allowedFacingsHeight >= position.FacingDepth(1) && position.FacingDepth(1) > 0)
                        {
                            if (position.MaxBack == 0)
                                vCapBonusRear = 1 + Convert.ToInt32((allowedFacingsHeight - position.FacingDepth(1)) / (position.FacingDepth(1) + BackSeparation));
                            else
                                vCapBonusRear = Math.Min(position.MaxBack, 1 + Convert.ToInt32((allowedFacingsHeight - position.FacingDepth(1)) / (position.FacingDepth(1) + BackSeparation)));
                        }
                        else
                            vCapBonusRear = 1;
                        int vCapBonusHorizontal;
                        // Caps across is 1 plus however many more fit in the position's width.
                        // Example: Width 144 and a cap of 40 give 1 + 104 / 40 = 3.
                        if (position.Width >= 2 * position.SqueezedFacingWidth(1) && position.SqueezedFacingWidth(1) > 0)
                            vCapBonusHorizontal = 1 + Convert.ToInt32(((position.Width) - position.SqueezedFacingWidth(1)) / position.SqueezedFacingWidth(1));
                        else
                            vCapBonusHorizontal = 1;

                        // With other objects in the space, each cap level is probed in turn. ctr
                        // ends at the number of clear levels before the first clash, and no clear
                        // level removes the caps entirely.
                        if (result.Any((fn) => !(fn.typeIndex == TypeIndexPosition && ((PositionObj)fn).Fitting == this)))
                        {
                            PhysicalObj po = new()
                            {
                                typeIndex = TypeIndexPosition,
                                X = position.X,
                                Width = position.FacingWidth(1) * vCapBonusHorizontal,
                                AngleDown = AngleDown + 9000 - merchandiseAngle,
                                Depth = position.FacingDepth(1) * vCapBonusRear,
                                Height = Convert.ToInt64(position.FacingHeight(1) / cosMerchandiseAngle)
                            };

                            po.encapsulate = new(po);

                            bool found = false;
                            int ctr = 0;
                            while (ctr < vCapBonusStack && !found)
                            {
                                po.Y = position.ShelfFacingYBack(1, ctr + 1, vCapBonusRear);
                                po.Z = position.ShelfFacingZ(1, ctr + 1, vCapBonusRear);
                                if (Planogram.PhysicalObjectsClash(po).Where(co => co != position && co != this && !(co.typeIndex == TypeIndexPosition && ((PositionObj)co).Fitting == this)).Any())
                                    found = true;
                                else
                                    ctr++;
                            }
                            if (ctr == 0)
                            {
                                position.CapLinearFacings = 0;
                                position.CapRearFacings = 0;
                            }
                            else
                            {
                                position.CapLinearFacings = vCapBonusHorizontal;
                                position.CapRearFacings = vCapBonusRear;
                            }
                            position.CapVerticalFacings = ctr;
                        }
                        else
                        {
                            // With nothing else in the space, all the calculated cap levels are
                            // used.
                            position.CapVerticalFacings = vCapBonusStack;
                            if (vCapBonusStack == 0)
                            {
                                position.CapLinearFacings = 0;
                                position.CapRearFacings = 0;
                            }
                            else
                            {
                                position.CapLinearFacings = vCapBonusHorizontal;
                                position.CapRearFacings = vCapBonusRear;
                            }
                        }
                    }
                    else
                    {
                        // Positions that fail any top-cap condition have their caps cleared.
                        position.CapVerticalFacings = 0;
                        position.CapLinearFacings = 0;
                        position.CapRearFacings = 0;
                    }

                    // Caps wider than the main facings sit on top of the whole stack. Otherwise
                    // the height is the larger of the main stack, measured with the unprojected
                    // facing height, plus the caps and the side-cap stack.
                    if (position.CapVerticalFacings == 0)
                        position.Height = fHeight;
                    else if (position.CapLinearFacings * position.FacingWidth(1) > position.LinearFacings * position.FacingWidth(0))
                        position.Height = fHeight + position.CapVerticalFacings * position.FacingHeight(1);
                    else
                        position.Height = Math.Max((position.FacingHeight(0) * position.VerticalFacings - (position.VerticalFacings > 1 ? position.FacingTypeNest() : 0)) + position.CapVerticalFacings * position.FacingHeight(1), position.FacingHeight(2) * position.SideCapVerticalFacings - (position.SideCapVerticalFacings > 1 ? position.FacingTypeNest(2) : 0));

                    // For a tilted stack, depth grows by the height times |sin|, and height
                    // becomes height × cos + fDepth × |sin|. Example: height 200, fDepth 90, cos
                    // 0.8 and sin 0.6 give +120 depth and a height of 214.
                    if (merchandiseAngle != 9000)
                    {
                        position.Depth += Convert.ToInt64(position.Height * Math.Abs(sinMerchandiseAngle));
                        position.Height = Convert.ToInt64(position.Height * cosMerchandiseAngle + fDepth * Math.Abs(sinMerchandiseAngle));
                    }

                    // Each position is redrawn once its values are final. Earlier positions may be
                    // redrawn again if a later obstruction shifts them.
                    position.UpdateDrawingsMerch();
                }
            }
        }
    }
}
