using System;
using System.Collections.Generic;
using System.Linq;

namespace Spanner2
{
    public partial class FittingObj : PhysicalObj, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Lays out every position in this chest fitting: squeezes or restores facing widths,
        /// places positions along X for the current flow while stepping past obstructing
        /// point-of-sale obstacles, then works out rear and vertical facing counts and each
        /// position's size and origin.
        /// </summary>
        public void MerchandiseFlowingChest()
        {
            // Nothing is laid out while the application-wide suppress flag is set or the fitting
            // has no positions, so every position keeps its previous geometry.
            if (!Planogram.Doc.App.suppress && Positions.Count > 0)
            {
                // for each FittingItem in Fitting.Position
                // Expand Fitting so that it's backwalls, sidewalls, height don't clash with other Fittings
                PhysicalObj internalSpacechecker = new PhysicalObj()
                {
                    X = X + leftWall,
                    Y = Y + floorHeight,
                    Z = Z + backWall,
                    Height = MaxMerchHeight == 0 ? Height - floorHeight : Math.Min(Height - floorHeight, MaxMerchHeight),
                    Width = Width - leftWall - rightWall,
                    Depth = Depth - backWall - frontWall,
                };
                // The probe box needs its own encapsulate before the planogram clash queries below
                // can test it.
                internalSpacechecker.encapsulate = new EncapsulateObj(internalSpacechecker);
                // objectChildren = (frame of references encapsulates overlapping PhysicalObj which don't belong to the Fitting)


                List<PhysicalObj> physicalObjects = Planogram.EncapsulatesClash(internalSpacechecker).Where(fn => Planogram.PhysicalObjectsClash(internalSpacechecker, fn)).ToList();
                // Subtract from Fitting Width those objectChildren are in PointOfSaleObj
                List<PointOfSaleObj> pointOfSalesObjs = physicalObjects.OfType<PointOfSaleObj>().Where(fn => fn.Obstructs && Planogram.PhysicalObjectsClash(internalSpacechecker, fn)).ToList();
                // Only obstructing point-of-sale objects that clash with the merchandisable space
                // count here, and their full X extent is charged against the usable width even if
                // part of it lies outside the fitting.
                long fixedObstacleSum = pointOfSalesObjs.Sum(fn => fn.encapsulate.X2 - fn.encapsulate.X);

                // Get obstacle gaps
                // Firstly, foreach obstacle in selectPointofSale create a pair (X, x2) of X co-ords

                List<(long X, long x2)> obstacleGaps = pointOfSalesObjs.OrderBy(fn => fn.encapsulate.X).Select(fn => (X: fn.encapsulate.X, x2: fn.encapsulate.X2)).ToList();



                // Separation is charged between facings, not between positions, so the count is
                // total linear facings minus one; for example 5 facings with a minimum separation
                // of 10 give 40.
                long positionsSeperationSum;
                if (minimumSeparation > 0)
                {
                    positionsSeperationSum = (Positions.Sum(fn => fn.LinearFacings) - 1) * minimumSeparation;
                }
                else
                {
                    positionsSeperationSum = 0;
                }


                // Each front facing is widened to at least minimumFacingWidth; side-cap facings
                // are counted at their plain cap width.
                long sumChestFacings = Positions.Sum(fn => (fn.LinearFacings * Math.Max(minimumFacingWidth, fn.FacingWidth())) + (fn.SideCapLinearFacings > 0 ? fn.SideCapLinearFacings * fn.SideCapFacingWidth() : 0));
                // The obstacle widths are added so that the fit test below sees the space the
                // obstacles take from the run.
                long positionsWidthSum = sumChestFacings + positionsSeperationSum + fixedObstacleSum;

                long totalGapWidth = 0;
                long spaceIfLeft = -1;


                // The usable run is the interior width less an edge separation at each end. For
                // example, Width 1000 with walls of 20 and an edgeSeparation of 10 leaves 940.
                if (positionsWidthSum > Width - (2 * edgeSeparation) - leftWall - rightWall)
                {
                    // too long to fit, so we'll squeeze the Positions down
                    // 1. Get the sum allowable squeeze down to each positionItems minimums
                    long totalSqueeze = Positions.Sum(fn => fn.TotalPossibleSqueeze());

                    // 2. Get the amount we have to squeeze,   overallWidthOfPositions - width of Fitting (PositionHeight - MinimumSeparation) - floorHeight
                    long squeezeAmount = positionsWidthSum - Width + (2 * edgeSeparation) + leftWall + rightWall;

                    // 3. if 2 >= 1    then go ahead and do it, but first calculate the total allowable squeeze down to the minimums; and
                    // then squeeze back each positionItem propotionally to the gap * that ratio
                    // But beware of positionItems which aren't squeezable because they are single Facings
                    // Our calculation of ratioAdjust,  is this (1 - gap/potAchSqz)


                    if (squeezeAmount >= totalSqueeze)
                    {
                        // we are forced to squeeze to minimum, do it , then subtract the total gap from  positionsWidth
                        foreach (var item in Positions)
                        {
                            // When the shortfall is at least everything that can be squeezed,
                            // every position goes to its minimum and the run may still overflow
                            // the fitting.
                            item.SqueezeToMax();
                        }
                        // positionsWidthSum stays an estimate after this, because the squeeze is
                        // taken from the recorded total, not remeasured.
                        positionsWidthSum = positionsWidthSum - totalSqueeze;
                    }
                    else
                    {
                        // We aren't forced yet, a proportional squeeze may work out anyway

                        double proportionOfMax = squeezeAmount / (double)totalSqueeze;

                        // Every position gets the same fraction of its own possible squeeze. For
                        // example, a shortfall of 30 against 120 possible gives 0.25, so positions
                        // that can squeeze more lose more width.
                        foreach (var item in Positions)
                        {
                            item.SqueezeFractionOfMax(proportionOfMax);
                        }
                        // totalSqueeze is above zero on this branch, because squeezeAmount is
                        // positive and smaller than it, so the division above cannot be by zero.
                        positionsWidthSum = positionsWidthSum - squeezeAmount;
                    }

                }
                else
                {
                    // We squeeze down to maximum, because we have enough space,  if we nuke the beggining squeezes
                    foreach (var item in Positions)
                    {
                        // When everything fits, squeeze factors go back to 1 so that an earlier
                        // squeeze does not leave facings narrow; the checks only avoid writing
                        // values that are already 1.
                        if (item.SqueezeFacing != 1)
                        {
                            item.SqueezeFacing = 1;
                        }

                        if (item.SqueezeSideCap != 1)
                        {
                            item.SqueezeSideCap = 1;
                        }
                    }
                }

                
                // Calculate initial runningX and if Right to Left, write Positions in Reverse order
                List<PositionObj> positionsList = Positions.ToList();
                // Right to Left places positions from the right edge leftwards, in reversed order,
                // with runningX starting at the right end of the run.
                bool rightToLeft = false;

                // A flow that matches none of the cases leaves totalGapWidth at 0, so placement
                // starts at absolute X 0 and not at this fitting's X.
                switch (flow)
                {
                    case "Left to Right":
                        // The Left to Right and Right to Left cases clear both spread gaps,
                        // because those values feed the width and step calculations further down.
                        totalGapWidth = X + edgeSeparation + leftWall;
                        // also set these to zero just for safety
                        spreadEvenGapBetweenPositions = 0;
                        spreadFacingsGap = 0;
                        break;

                    case "Right to Left":
                        // from the right, starts at Xco-ord + (Fitting Width - positionWidth - rightEdge - rightWall)
                        totalGapWidth = X + Width - edgeSeparation - rightWall - positionsWidthSum;
                        // The right edge of the run, where Right to Left placement begins.
                        spaceIfLeft = X + Width - edgeSeparation - rightWall;
                        rightToLeft = true;

                        // also set these to zero just for safety
                        spreadEvenGapBetweenPositions = 0;
                        spreadFacingsGap = 0;
                        // The list is reversed only as a copy; the order of Positions itself is
                        // left alone.
                        positionsList.Reverse();
                        break;

                    case "Spread Even":
                        // Spread Even has three tiers: an equal gap per position if each can also
                        // keep an edge separation on both sides, otherwise an equal share after
                        // one edge separation at each end of the fitting, otherwise the block is
                        // only centred.
                        if (Width - leftWall - rightWall - positionsWidthSum > (2 * edgeSeparation * Positions.Count))
                        {
                            // there's enough room to allow the edgeSeperation on both sides of each item
                            spreadEvenGapBetweenPositions = (Width - leftWall - rightWall - positionsWidthSum) / Positions.Count;
                            // Half a gap goes before the first position so that the spacing is
                            // symmetric; for example 60 spare across 3 positions gives a gap of
                            // 20, with 10 at each end.
                            totalGapWidth = X + leftWall + (spreadEvenGapBetweenPositions / 2);
                            // also set to zero just for safety
                            spreadFacingsGap = 0;
                        }
                        else if (Width - leftWall - rightWall - positionsWidthSum > 2 * edgeSeparation)
                        {
                            // there's enough room to allow the edgeSeperation on both sides of the fitting
                            spreadEvenGapBetweenPositions = (Width - leftWall - rightWall - positionsWidthSum - (2 * edgeSeparation)) / Positions.Count;
                            totalGapWidth = X + leftWall + edgeSeparation + (spreadEvenGapBetweenPositions / 2);
                            // also set to zero just for safety
                            spreadFacingsGap = 0;
                        }
                        else
                        {
                            // we've only got enough to center position in the fitting
                            spreadEvenGapBetweenPositions = 0;
                            // If there is no spare room this term is negative, so the block is
                            // centred and overhangs both walls by the same amount.
                            totalGapWidth = X + leftWall + ((Width - leftWall - rightWall - positionsWidthSum) / 2);
                            // also set to zero just for safety
                            spreadFacingsGap = 0;
                        }

                        break;
                    // Facings spreads the spare room per facing, counting side-cap facings in the
                    // divisor, whereas the threshold test counts only front linear facings.
                    case "Facings":

                        // The second tier takes off the walls, as the matching Spread Even tier
                        // does.
                        if (Width - leftWall - rightWall - positionsWidthSum > ((edgeSeparation * 2 * Positions.Sum(fn => fn.LinearFacings))))
                        {
                            // there's enough room to allow the edgeSeperation between each facing of the fitting
                            spreadFacingsGap = (Width - leftWall - rightWall - positionsWidthSum) / Positions.Sum(fn => fn.LinearFacings + fn.SideCapLinearFacings);
                            totalGapWidth = X + leftWall + (spreadFacingsGap / 2);
                        }
                        else if (Width - leftWall - rightWall - positionsWidthSum > (2 * edgeSeparation))
                        {
                            // there's enough room to allow the edgeSeperation on both sides of the fitting
                            spreadFacingsGap = (Width - leftWall - rightWall - positionsWidthSum - (2 * edgeSeparation)) / Positions.Sum(fn => fn.LinearFacings + fn.SideCapLinearFacings);
                            totalGapWidth = X + leftWall + edgeSeparation + (spreadFacingsGap / 2);
                        }
                        else
                        {
                            // we've only got enough to center position in the fitting
                            spreadFacingsGap = 0;
                            totalGapWidth = X + leftWall + ((Width - leftWall - rightWall - positionsWidthSum) / 2);
                        }

                        // In this mode any gap between positions comes from spreadFacingsGap
                        // alone.
                        spreadEvenGapBetweenPositions = 0;
                        break;
                    default:
                        break;
                }


                // Right to Left starts from the right edge (spaceIfLeft); totalGapWidth is kept,
                // because previousX2 falls back to it later.
                long runningX = rightToLeft ? spaceIfLeft : totalGapWidth;

                // Max Depth of PositionItems is the minimum of Fitting Depth and MaxMerchDepth


                long maxDepth = maxMerchDepth > 0 ? Math.Min(Depth - frontWall - backWall, maxMerchDepth) : Depth - frontWall - backWall;

                foreach (PositionObj position in positionsList)
                {
                    // The back-reference is written only when it differs, which avoids an extra
                    // property change.
                    if (position.Fitting != this)
                    {
                        position.Fitting = this;
                    }

                    // Both widths are the squeezed widths, so the squeeze applied above affects
                    // the padding and widths worked out below.
                    long faceWidth = position.SqueezedFacingWidth();
                    long sideFaceWidth = position.SideCapLinearFacings > 0 ? position.SqueezedFacingWidth(Position.FaceChestSide.CapFace) : 0;
                    // Narrow facings are centred inside minimumFacingWidth. These are the
                    // half-differences added on the left and the right of the position, and which
                    // face sits on which side depends on SideCapToRight.
                    long minFacingXAdjustment;
                    long minFacingXAdjustmentRight;

                    if (position.SideCapLinearFacings > 0 && position.SideCapToRight)
                    {
                        // Integer halving drops odd units; for example a minimum of 50 against a
                        // face of 37 gives an adjustment of 6, not 6.5.
                        minFacingXAdjustment = Math.Max(0, (minimumFacingWidth - faceWidth) / 2);
                        minFacingXAdjustmentRight = Math.Max(0, (minimumFacingWidth - sideFaceWidth) / 2);
                    }
                    else if  (position.SideCapLinearFacings > 0)
                    {
                        minFacingXAdjustment = Math.Max(0, (minimumFacingWidth - sideFaceWidth) / 2);
                        minFacingXAdjustmentRight = Math.Max(0, (minimumFacingWidth - faceWidth) / 2);
                    }
                    else
                    {
                        minFacingXAdjustment = Math.Max(0, (minimumFacingWidth - faceWidth) / 2);
                        minFacingXAdjustmentRight = minFacingXAdjustment;
                    }

                    // MinimumFacingWidth fixing adjustments
                    long faceWidthAdjust = Math.Max(0, (MinimumFacingWidth - faceWidth) / 2);
                    long sideCapWidthAdjust = Math.Max(0, (MinimumFacingWidth - sideFaceWidth) / 2);

                    // The width is the gaps between all facings (front and cap), plus the front
                    // facings, plus the cap facings, with each group at least its count times
                    // minimumFacingWidth less the padding.
                    position.Width = ((minimumSeparation + spreadFacingsGap) *
                        (position.LinearFacings + position.SideCapLinearFacings - 1)) +
                        (Math.Max(position.LinearFacings * position.SqueezedFacingWidth(),
                        (position.LinearFacings * minimumFacingWidth) - 2 * faceWidthAdjust)) +
                        (position.SideCapLinearFacings > 0 ? Math.Max(position.SideCapLinearFacings * sideFaceWidth,
                        (position.SideCapLinearFacings * minimumFacingWidth) - 2 * sideCapWidthAdjust) : 0);

                    // obstacleGaps is an Ordered List
                    // Firstly we  check if the item width + 2 * minfacingadjust > any obstacleGap width, if it is it will update runningX
                    // Check no items could fit into a preceding gap,  runningX = gap.x, running X changes and either Merch goes right from runningX or left from runningX - itemWidth or 
                    if (rightToLeft) // Right to left list needs reversing first
                    {
                        // the running X is the topLeft, so check where it is right to left, not where it is left to right - so does it fall into a gap
                        if (obstacleGaps.Any(obs => runningX - position.Width - minFacingXAdjustmentRight < obs.x2 && runningX - minFacingXAdjustmentRight > obs.X))
                        {
                            // In Right to Left, a clash with an obstacle moves runningX to the
                            // left edge of the leftmost obstacle it hits, so the position is
                            // placed entirely to the left of the obstacle.
                            runningX = obstacleGaps.Where(obs => runningX - position.Width - minFacingXAdjustmentRight < obs.x2 && runningX - minFacingXAdjustmentRight > obs.X).Min(obs => obs.X);
                        }
                    }
                    else
                    {
                        // An obstacle is hit when the padded span [runningX, runningX + Width]
                        // overlaps the open interval (X, x2).
                        if (obstacleGaps.Any(obs => runningX + position.Width + minFacingXAdjustment > obs.X && runningX + minFacingXAdjustment < obs.x2))
                        {
                            // so it doesn't fit in where it would be going left to right,  it may fit in a previous gap, so check what we need to fit in, and the previous gap's X2
                            long previousGap = obstacleGaps.Where(obs => runningX + position.Width + minFacingXAdjustment > obs.X && runningX + minFacingXAdjustment < obs.x2).Min(obs => obs.X);
                            // The position jumps to the right edge of the rightmost obstacle it
                            // hits. The left edge of the leftmost obstacle it hits is kept in
                            // previousGap for closing up what was already placed.
                            runningX = obstacleGaps.Where(obs => runningX + position.Width + minFacingXAdjustment > obs.X && runningX + minFacingXAdjustment < obs.x2).Max(obs => obs.x2);


                            // so we need to squeeze down everything before it,  if there is something to squeeze - basically from itemIndex 0 to the current itemIndex
                            int positionIndex = positionsList.IndexOf(position);
                            // The earlier positions are pushed right only in the spread flows,
                            // because those flows leave slack that can be given back in front of
                            // the obstacle; Left to Right packing has no such slack.
                            if ((flow == "Spread Even") || (flow == "Facings" && positionIndex > 0))
                            {
                                // get the previous obstacle gap or if none the totalGapWidth (left indent or even spread)
                                long previousX2;

                                // The nearest obstacle edge to the left of the new runningX, or
                                // otherwise the start of the run, acts as the left boundary of the
                                // group that is moved.
                                if (obstacleGaps.Any(obs => obs.x2 < runningX))
                                {
                                    previousX2 = obstacleGaps.Where(obs => obs.x2 < runningX).Max(obs => obs.x2);
                                }
                                else
                                {
                                    previousX2 = totalGapWidth;
                                }

                                // get list of Positions prior to current PositionObj
                                List<PositionObj> previousPositions = Enumerable.Range(0, positionIndex).Select(en => positionsList[en]).ToList();


                                // is there space between the last picked Position's X2 and the gap's X
                                if (previousPositions.Count > 0 && previousPositions.Last().X2 < previousGap)
                                {
                                    // This is the free space between the last placed position and
                                    // the obstacle it now sits before.
                                    long spaceToSqueeze = previousGap - previousPositions.Last().X2;

                                    //if there is space, 1 do we have more than the total - the edge gap width?,  if we do, do it
                                    if (previousX2 < edgeSeparation)
                                    {
                                        // if there is, fit that up, equal spaces (and also neglect any gaps because  the space between is more than the facings gap*2 or the position gap)
                                        if (spaceToSqueeze >= (edgeSeparation - previousX2))
                                        {
                                            long remainingGapToShare = edgeSeparation - previousX2;
                                            // Integer division can leave up to Count - 1 units of
                                            // the space unused.
                                            long sqeezeToShare = (spaceToSqueeze - remainingGapToShare) / previousPositions.Count;
                                            for (int en = 0; en < previousPositions.Count; en++)
                                            {
                                                // Later positions move further, so each gap grows by
                                                // one share; the edge part is added to every
                                                // position.
                                                previousPositions[en].X = previousPositions[en].X + (((en + 1) * sqeezeToShare) + remainingGapToShare);
                                            }
                                        }
                                        else
                                        {
                                            for (int en = 0; en < previousPositions.Count; en++)
                                            {
                                                previousPositions[en].X = previousPositions[en].X + (spaceToSqueeze);
                                            }
                                            // we gave it all to the edge separation
                                        }
                                    }
                                    else
                                    {
                                        // if there is, fit that up, equal spaces (and also neglect any gaps because  the space between is more than the facings gap*2 or the position gap)
                                        long spaceToShare = spaceToSqueeze - spreadEvenGapBetweenPositions - spreadFacingsGap;

                                        // This is zero for a single previous position only if the
                                        // space is smaller than one share, and negative shares
                                        // move positions left.
                                        spaceToShare = spaceToShare / previousPositions.Count;

                                        for (int en = 0; en < previousPositions.Count; en++)
                                        {
                                            // Position en moves by (en + 1) shares, so the last
                                            // one closes up to previousGap.
                                            previousPositions[en].X = previousPositions[en].X + ((en + 1) * spaceToShare);
                                        }

                                    }
                                }
                                // Positions that have moved are redrawn now, because their own
                                // loop pass has already finished.
                                previousPositions.ForEach(pp => { pp.UpdateDrawingsMerch(); });
                            }
                        }
                    }
                    // set position.X to runningX, depending on if flow is LR or RL


                    if (rightToLeft)
                    {
                        // Right to Left: the right padding separates the position from the running
                        // edge, and X is its left side.
                        position.X = runningX - position.Width - minFacingXAdjustmentRight;
                    }
                    else
                    {
                        position.X = runningX + minFacingXAdjustment;
                    }

                    // The step covers the width, both paddings and every active gap. Only one of
                    // the two spread gaps is non-zero for a given flow.
                    long adjustedWidth = position.Width + minimumSeparation + spreadEvenGapBetweenPositions + (spreadFacingsGap) + minFacingXAdjustment + minFacingXAdjustmentRight;
                    // increment runningX for next loop
                    runningX += rightToLeft ? -adjustedWidth : adjustedWidth;

                    // Back and Vertical Facing Allocations
                    // check of maxDepth is greater than FacingDepth,  if it is,  - subtract the facing depth from the Max Depth,  then subtract off the backSeparation, leftover / (facingdepth + backSeparation) = int back facings of facingdepth + backseparation
                    double facingDepth = Convert.ToDouble(position.FacingDepth());
                    int rearFacings;
                    int sideCapRearFacings;
                    int verticalFacings;
                    int sideCapVerticalFacings;


                    // The first facing always counts. Further facings each need their depth plus
                    // backSeparation; for example maxDepth 500, depth 100 and separation 10 give 1
                    // + floor(400/110) = 4.
                    if (maxDepth > facingDepth && facingDepth > 0)
                    {
                        // Plus one because the first is for free
                        rearFacings = 1 + Math.Max(0, (int)Math.Floor((maxDepth - facingDepth) / (facingDepth + backSeparation)));

                        // A MaxBack of 0 means no limit.
                        if (position.MaxBack > 0 && rearFacings > position.MaxBack)
                        {
                            rearFacings = position.MaxBack;
                        }
                    }
                    else
                    {
                        rearFacings = 1;
                    }

                    if (position.SideCapLinearFacings == 0)
                    {
                        sideCapRearFacings = 0;
                    }
                    else if (maxDepth > position.FacingDepth(Position.FaceChestSide.CapFace) && position.FacingDepth(Position.FaceChestSide.CapFace) > 0)
                    {
                        if (position.MaxBack == 0)
                        {
                            // Convert.ToInt32 on this long quotient is integer division, so it
                            // floors like the front calculation does. BackSeparation is the
                            // member, not the backSeparation field.
                            sideCapRearFacings = 1 + Convert.ToInt32((maxDepth - position.FacingDepth(Position.FaceChestSide.CapFace)) / (position.FacingDepth(Position.FaceChestSide.CapFace) + BackSeparation));
                        }
                        else
                        {
                            sideCapRearFacings = Math.Min(position.MaxBack, 1 + Convert.ToInt32((maxDepth - position.FacingDepth(Position.FaceChestSide.CapFace)) / (position.FacingDepth(Position.FaceChestSide.CapFace) + BackSeparation)));
                        }
                    }
                    else
                    {
                        sideCapRearFacings = 1;
                    }

                    long facingHeight = position.FacingHeight();

                    // The facing count rounds down by integer division of the height by the nested
                    // step height (facing height less nest). A nest equal to the facing height
                    // would divide by zero.
                    if (internalSpacechecker.Height > facingHeight && facingHeight > 0)
                    {
                        if (position.MaxStack == 0)
                        {
                            verticalFacings = Convert.ToInt32(internalSpacechecker.Height / (facingHeight - position.FacingTypeNest()));
                        }
                        else
                        {
                            verticalFacings = Math.Min(position.MaxStack, Convert.ToInt32(internalSpacechecker.Height / (facingHeight - position.FacingTypeNest())));
                        }

                        // The product's limit for this merch style applies as well as the
                        // position's MaxStack; 0 means no limit.
                        if (position.Product.MerchMaxStack(position.MerchStyle) > 0 && position.Product.MerchMaxStack(position.MerchStyle) < verticalFacings)
                        {
                            verticalFacings = position.Product.MerchMaxStack(position.MerchStyle);
                        }
                    }
                    else
                    {
                        verticalFacings = 1;
                    }

                    if (position.SideCapLinearFacings == 0)
                    {
                        sideCapVerticalFacings = 0;
                    }
                    else if (internalSpacechecker.Height > position.FacingHeight(Position.FaceChestSide.CapFace) && position.FacingHeight(Position.FaceChestSide.CapFace) > 0)
                    {
                        if (position.MaxStack == 0)
                        {
                            sideCapVerticalFacings = Convert.ToInt32(internalSpacechecker.Height / (position.FacingHeight(Position.FaceChestSide.CapFace) - position.FacingTypeNest(Position.FaceChestSide.CapFace)));
                        }
                        else
                        {
                            sideCapVerticalFacings = Math.Min(position.MaxStack, Convert.ToInt32(internalSpacechecker.Height / (position.FacingHeight(Position.FaceChestSide.CapFace) - position.FacingTypeNest(Position.FaceChestSide.CapFace))));
                        }

                        if (position.Product.MerchMaxStack(position.SideCapMerchStyle) > 0 && position.Product.MerchMaxStack(position.SideCapMerchStyle) < sideCapVerticalFacings)
                        {
                            sideCapVerticalFacings = position.Product.MerchMaxStack(position.SideCapMerchStyle);
                        }
                    }
                    else
                    {
                        sideCapVerticalFacings = 1;
                    }

                    // Counting starts from one facing in each direction. The cap counts start at 0
                    // when there is no side cap, and the cap vertical count starts at 1 but is
                    // ignored when there is no side cap.
                    int calcVFs = 1;
                    int calcSVFs = 1;
                    int calcRFs = 1;
                    int calcSRFs = position.SideCapLinearFacings != 0 ? 1 : 0;



                    // Reset up the square again
                    if (merchandiseAngle != 9000 || AngleDown != 0 || physicalObjects.Any(fn =>
                    fn.typeIndex != TypeIndexPosition || ((PositionObj)fn).Fitting != this // it's not empty
                    ))
                    {

                        // A probe shaped like the position's first front facing, tilted to match
                        // the merchandise angle, and grown one facing at a time.
                        PhysicalObj encapsulateOnlyTopFirstFacings = new PhysicalObj()
                        {
                            typeIndex = TypeIndexPosition,
                            X = position.X,
                            Width = position.Width,
                            AngleDown = AngleDown + 9000 - merchandiseAngle,
                            Depth = position.FacingDepth(),
                            Height = facingHeight,
                            Y = position.ChestFacingY(Position.FaceChestSide.Front)
                        };
                        encapsulateOnlyTopFirstFacings.encapsulate = new EncapsulateObj(encapsulateOnlyTopFirstFacings);

                        // Whatever already clashes with the first facing is recorded so that the
                        // rear probe ignores it; only new clashes stop rear growth. The side-cap
                        // and vertical probes have no such exclusion.
                        List<PhysicalObj> frontFacingClashingObjects = Planogram.PhysicalObjectsClash(encapsulateOnlyTopFirstFacings).Where(co =>
                        co != position && co != this && (co.typeIndex != TypeIndexPosition || ((PositionObj)co).Fitting != this)).ToList();

                        bool stacked = false;

                        while (calcRFs < rearFacings && !(stacked))
                        {
                            // check if adding 1 to the Vertical Facing clashes with anything, 
                            encapsulateOnlyTopFirstFacings.Z = position.ChestFacingZ(Position.FaceChestSide.Front, calcRFs + 1, calcRFs + 1);
                            // Each trial covers the whole block out to calcRFs + 1 facings deep,
                            // not just the added facing.
                            encapsulateOnlyTopFirstFacings.Depth = position.ChestFacingsDepth(Position.FaceChestSide.Front, calcRFs + 1);

                            if (Planogram.PhysicalObjectsClash(encapsulateOnlyTopFirstFacings).ToList().Where(co => co != position && co != this && (co.typeIndex != TypeIndexPosition || ((PositionObj)co).Fitting != this)).ToList().Where(co => !(frontFacingClashingObjects.Contains(co))).Any())
                            {
                                // if it does, break
                                stacked = true;
                            }
                            else
                            {
                                // if it doesn't it's okay, so increment capRearFacings
                                calcRFs = calcRFs + 1;
                            }
                        }

                        position.RearFacings = calcRFs;

                        // Same for side caps:
                        stacked = false;
                        // The cap probe reuses the front probe's X and Width, so the cap rear
                        // count is checked over the front facing footprint.
                        encapsulateOnlyTopFirstFacings.Height = position.FacingHeight(Position.FaceChestSide.CapFace);
                        encapsulateOnlyTopFirstFacings.Depth = position.FacingDepth(Position.FaceChestSide.CapFace);

                        while ((position.SideCapLinearFacings > 0) && (calcSRFs < sideCapRearFacings && !(stacked)))
                        {
                            // check if adding 1 to the Vertical Facing clashes with anything, 
                            encapsulateOnlyTopFirstFacings.Z = position.ChestFacingZ(Position.FaceChestSide.CapFace, calcSRFs + 1, calcSRFs + 1);
                            encapsulateOnlyTopFirstFacings.Depth = position.ChestFacingsDepth(Position.FaceChestSide.CapFace, calcSRFs + 1);

                            if (Planogram.PhysicalObjectsClash(encapsulateOnlyTopFirstFacings).ToList().Where(co => co != position && co != this && (co.typeIndex != TypeIndexPosition || ((PositionObj)co).Fitting != this)).ToList().Any())
                            {
                                // if it does, break
                                stacked = true;
                            }
                            else
                            {
                                // if it doesn't it's okay, so increment capRearFacings
                                calcSRFs = calcSRFs + 1;
                            }
                        }

                        position.SideCapRearFacings = calcSRFs;



                        // The vertical probe spans the full chosen depth, so each added layer is
                        // checked across every rear facing.
                        if (position.SideCapLinearFacings == 0)
                        {
                            encapsulateOnlyTopFirstFacings.Depth = position.ChestFacingsDepth(Position.FaceChestSide.Front, position.RearFacings);
                        }
                        else
                        {
                            encapsulateOnlyTopFirstFacings.Depth = Math.Max(position.ChestFacingsDepth(Position.FaceChestSide.Front, position.RearFacings),
                                position.ChestFacingsDepth(Position.FaceChestSide.CapFace, position.SideCapRearFacings));
                        }

                        stacked = false;
                        encapsulateOnlyTopFirstFacings.Height = facingHeight;

                        while (calcVFs < verticalFacings && !(stacked))
                        {
                            // check if adding 1 to the Vertical Facing clashes with anything, 
                            encapsulateOnlyTopFirstFacings.Y = position.ChestFacingY(Position.FaceChestSide.Front, calcVFs + 1);

                            if (Planogram.PhysicalObjectsClash(encapsulateOnlyTopFirstFacings).ToList().Where(co => co != position && co != this && (co.typeIndex != TypeIndexPosition || ((PositionObj)co).Fitting != this)).ToList().Any())
                            {
                                // if it does, break
                                stacked = true;
                            }

                            // if it doesn't it's okay, so increment capVerticalFacings
                            if (!stacked)
                            {
                                calcVFs = calcVFs + 1;
                            }
                        }

                        position.VerticalFacings = calcVFs;


                        stacked = false;
                        encapsulateOnlyTopFirstFacings.Height = position.FacingHeight(Position.FaceChestSide.CapFace);
                        encapsulateOnlyTopFirstFacings.Depth = position.FacingDepth(Position.FaceChestSide.CapFace);
                        // The side-cap vertical probe is finally moved onto the cap's own X and
                        // width and set at its chosen depth.
                        encapsulateOnlyTopFirstFacings.Width = position.FacingWidth(Position.FaceChestSide.CapFace) * position.SideCapLinearFacings;
                        encapsulateOnlyTopFirstFacings.X = position.FacingX(Position.FaceChestSide.CapFace);
                        encapsulateOnlyTopFirstFacings.Z = position.ChestFacingZ(Position.FaceChestSide.CapFace, position.SideCapRearFacings, position.SideCapRearFacings);


                        while ((position.SideCapLinearFacings > 0) && (calcSVFs < sideCapVerticalFacings && !(stacked)))
                        {
                            // check if adding 1 to the Vertical Facing clashes with anything, 
                            encapsulateOnlyTopFirstFacings.Y = position.ChestFacingY(Position.FaceChestSide.CapFace, calcSVFs + 1);

                            if (Planogram.PhysicalObjectsClash(encapsulateOnlyTopFirstFacings).ToList().Where(co => co != position && co != this && (co.typeIndex != TypeIndexPosition || ((PositionObj)co).Fitting != this)).ToList().Any())
                            {
                                // if it does, break
                                stacked = true;
                            }

                            // if it doesn't it's okay, so increment capVerticalFacings
                            if (!stacked)
                            {
                                calcSVFs = calcSVFs + 1;
                            }
                        }

                        position.SideCapVerticalFacings = calcSVFs;
                    }
                    else
                    {
                        // Without obstructions the geometric maxima are used directly, with no
                        // clash probing.
                        position.RearFacings = rearFacings;
                        position.SideCapRearFacings = sideCapRearFacings;
                        position.VerticalFacings = verticalFacings;
                        position.SideCapVerticalFacings = sideCapVerticalFacings;
                    }


                    // this nonsense to account for 0 value no item facings in some positions

                    if (position.SideCapLinearFacings == 0)
                    {
                        // Stacked height subtracts the nest once per extra layer; for example 3
                        // layers of 100 with a nest of 20 give 260.
                        position.Height = (facingHeight * position.VerticalFacings) - ((position.VerticalFacings - 1) * position.FacingTypeNest());
                        position.Depth = position.ChestFacingsDepth(Position.FaceChestSide.Front, position.RearFacings);
                    }
                    else
                    {
                        position.Height = Math.Max(facingHeight * position.VerticalFacings - (position.VerticalFacings - 1) * position.FacingTypeNest(),
                           position.FacingHeight(Position.FaceChestSide.CapFace) * position.SideCapVerticalFacings - (position.SideCapVerticalFacings - 1) * position.FacingTypeNest(Position.FaceChestSide.CapFace));

                        position.Depth = Math.Max(position.ChestFacingsDepth(Position.FaceChestSide.Front, position.RearFacings),
                           position.ChestFacingsDepth(Position.FaceChestSide.CapFace, position.SideCapRearFacings));
                    }


                    // Positions always stand on the fitting floor.
                    position.Y = Y + floorHeight;

                    if (position.SideCapLinearFacings == 0)
                    {
                        position.Z = position.ChestFacingZ(Position.FaceChestSide.Front, position.RearFacings, position.RearFacings);
                    }
                    else
                    {
                        // The smaller Z of the front block and the cap block becomes the origin,
                        // so a single box covers both.
                        position.Z = Math.Min(position.ChestFacingZ(Position.FaceChestSide.Front, position.RearFacings, position.RearFacings),
                            position.ChestFacingZ(Position.FaceChestSide.CapFace, position.SideCapRearFacings, position.SideCapRearFacings));
                    }


                    // Chest layout never uses top caps, so any caps left from another layout are
                    // cleared.
                    position.CapVerticalFacings = 0;
                    position.CapLinearFacings = 0;
                    position.CapRearFacings = 0;

                    position.UpdateDrawingsMerch();
                }
            }
        }

        /// <summary>
        /// The first call measures spare room; a negative value is the overflow.
        /// </summary>
        public void SpreadFacingsEven()
        {

            spreadEvenGapBetweenPositions = 0;
            spreadFacingsGap = 0;
            long evenSpreadBy = SpreadPositionsLeftToRight(0, 0);
            if (evenSpreadBy < 0)
            {
                long maxEvenSpread = Positions.Sum(psn => psn.TotalPossibleSqueeze());
                // When the overflow is beyond the total squeeze, everything is squeezed to the
                // maximum and the remainder is split as a negative half-gap offset, so the block
                // hangs over both sides evenly.
                if (-evenSpreadBy > maxEvenSpread)
                {
                    SpreadPositionsLeftToRight(maxEvenSpread, (maxEvenSpread + evenSpreadBy) / 2);
                }
                else
                {
                    SpreadPositionsLeftToRight(-evenSpreadBy, 0); // keep squeezing to keep all the facings size the same
                }
            }
            else if (evenSpreadBy > 0)
            {
                // Integer division loses the remainder, and no linear facings would mean dividing
                // by zero.
                spreadFacingsGap = evenSpreadBy / Positions.Sum(psn => psn.LinearFacings); // divide by total facing size
                SpreadPositionsLeftToRight(0, spreadFacingsGap / 2);
            }
        }

        /// <summary>
        /// The same as SpreadFacingsEven, except that the spare room is shared per position instead
        /// of per facing.
        /// </summary>
        public void SpreadPositionsEven()
        {
            spreadEvenGapBetweenPositions = 0;
            spreadFacingsGap = 0;
            long evenSpreadBy = SpreadPositionsLeftToRight(0, 0);

            if (evenSpreadBy < 0)
            {
                long maxEvenSpread = Positions.Sum(psn => psn.TotalPossibleSqueeze());
                if (-evenSpreadBy > maxEvenSpread)
                {
                    SpreadPositionsLeftToRight(maxEvenSpread, (maxEvenSpread + evenSpreadBy) / 2);
                }
                else
                {
                    SpreadPositionsLeftToRight(-evenSpreadBy, 0); // keep squeezing to keep all the facings size the same
                }
            }
            else if (evenSpreadBy > 0)
            {
                // The remainder of this division stays unused at the right end.
                spreadEvenGapBetweenPositions = evenSpreadBy / Positions.Count;
                SpreadPositionsLeftToRight(0, spreadEvenGapBetweenPositions / 2);
            }
        }

        /// <summary>
        /// Measures first and squeezes only on overflow; spare room stays on the right.
        /// </summary>
        public void SpreadPositionsLeftToRight()
        {
            // compress everything left to right
            spreadEvenGapBetweenPositions = 0;
            spreadFacingsGap = 0;
            long compressBy = SpreadPositionsLeftToRight(0, 0);
            if (compressBy < 0)
            {
                SpreadPositionsLeftToRight(-compressBy, 0);
            }
        }

        /// <summary>
        /// The spread gaps are not reset here, unlike the other spread methods, so earlier values
        /// may carry into the result.
        /// </summary>
        public void SpreadPositionsRightToLeft()
        {
            // compress everything left to right so that  the Edges are the same
            long squeezeBy = SpreadPositionsRightToLeft(0);
            if (squeezeBy < 0)
            {
                SpreadPositionsRightToLeft(-squeezeBy);
            }
        }

        /// <summary>
        /// Shares a squeeze across positions in proportion to each one's maximum squeeze, through
        /// SetSqueezeFacingTo factors where 1 means unsqueezed and 0 means fully squeezed.
        /// </summary>
        public void SqueezePositions(long squeeze)
        {

            List<(PositionObj position, long width, long squeeze)> positionSqueeze = Positions.Select(psn => (position: psn, width: psn.CalcWidth(), squeeze: (psn.LinearFacings * psn.MaxSqueeze()) + (psn.SideCapLinearFacings * psn.MaxSqueeze(Position.FaceChestSide.CapFace)))).ToList();

            // Total Squeeze possible
            long totalSqueeze = positionSqueeze.Sum(fn => fn.squeeze);

            // Total width of all items
            double totalItemWidth = positionSqueeze.Sum(fn => fn.width);

            // Asking for at least the total possible squeeze pins every position at factor 0.
            if (squeeze >= totalSqueeze)
            {
                foreach (var psn in Positions)
                {
                    psn.SetSqueezeFacingTo(0);
                }

            }
            else if (totalItemWidth > 0)
            {

                // The ratios reduce to squeeze / totalSqueeze. Each factor is then 1 minus that
                // share times the position's squeeze over its width; for example a 50% share of a
                // possible 20 on a width of 100 gives 0.9.
                double proportionOfSqueeze = squeeze / totalItemWidth;
                double proportionOfTotal = totalSqueeze / totalItemWidth;
                double proportionOfMax = proportionOfSqueeze / proportionOfTotal;

                // A position of zero width would divide by zero here and yield a non-finite
                // factor.
                positionSqueeze.ForEach(fn => { fn.position.SetSqueezeFacingTo(1 - (proportionOfMax * fn.squeeze / fn.width)); });
            }
            else
            {
                // With zero total width nothing is squeezed.
                positionSqueeze.ForEach(fn => { fn.position.SetSqueezeFacingTo(1); });
            }
        }
    }

}
