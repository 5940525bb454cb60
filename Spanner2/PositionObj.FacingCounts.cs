/*
 * Works out the vertical placement of a product position's facings on each kind of fitting: angled
 * or flat bars, pegboards, pallets, shelves measured from the front or the back, and chests. It
 * also normalises facing counts for pallet flows and converts facing counts into pack-based unit
 * counts. Every placement method reads the shared `fitting` and `product` state together with this
 * object's facing counters and the `FacingHeight`/`FacingDepth`/`FacingTypeNest` helpers. Heights
 * are taken as bottom edges, with Y + Height as the top. The `...Doing` methods build `DoingObj`
 * records that hold the old and new facing counts and the fitting's position details before a
 * count change is applied.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace Spanner2
{
    public partial class PositionObj : PhysicalObj, INotifyPropertyChanged
    {
        // Top of bar positioning, where peg settings are
        public long BarFacingYHang(int zIndex)
        {
            // The bar top is lowered by the full vertical drop of the arm (ArmDepth × sin), then
            // raised again by `heightToTop` for the facing being placed.
            double barTop = fitting.Height + fitting.Y - fitting.ArmDepth * fitting.sinArmAngle + fitting.YOffset;
            // Distance along the arm to the middle of facing zIndex is half a depth plus
            // (zIndex-1) whole depths and separators. Multiplying by sin/cos (the tangent) turns
            // that into height. Example: depth 100, separation 10, zIndex 2 gives 100×1.5 + 10×1 =
            // 160 before the tangent.
            double heightToTop = ((double)FacingDepth(0) * ((double)zIndex - 0.5d) + (double)fitting.BackSeparation * ((double)zIndex - 1d))
                                  / fitting.cosArmAngle * fitting.sinArmAngle;
            // The cast truncates toward zero rather than rounding.
            return (long)(barTop + heightToTop);
        }

        /// <summary>
        /// For a bar placed by hole number rather that by plugged position from a spanner, this is the top of the hook for the product at the front of the bar.
        /// Aggregated data formats will hang the merch using this and hole number rather than fixed positions in traditional spanner format
        /// </summary>
        /// <param name="zIndex"></param>
        /// <returns></returns>
        public long BarFacingY(int zIndex)
        {
            // On a flat arm every facing hangs at the same height, so zIndex is ignored.
            if (fitting.ArmAngle == 0)
            {
                // The hook sits HoleFromTop below the product's top, so hook + HoleFromTop −
                // FacingHeight gives the facing's bottom edge.
                return fitting.Y + fitting.Height + fitting.YOffset + product.HoleFromTop - FacingHeight(0);
            }
            else
            {
                // Same bottom-edge conversion as the flat case, applied to the hang height of the
                // zIndex-th facing on the sloped arm.
                return BarFacingYHang(zIndex) + product.HoleFromTop - FacingHeight(0);
            }
        }

        /// <summary>
        /// Returns the index of the normal-row hole nearest the product's hook, counted downward
        /// from the first row, or -1 when the fitting has no vertical hole pitch.
        /// </summary>
        public int PegboardNormalRowY()
        {
            // A zero or negative pitch would make the division below meaningless, so -1 is
            // returned instead.
            if (fitting.yHoleSeparation > 0)
            {
                long pegboardTop;
                if (fitting.ArmAngle == 0)
                {
                    // Flat arm: the only board adjustment is the fitting's YOffset.
                    pegboardTop = fitting.YOffset;
                }
                else
                {
                    // Angled arm: the offset is reduced by the drop over the part of the arm
                    // beyond ZOffset and the first facing's depth. Convert.ToInt64 rounds to
                    // nearest, with ties to even.
                    pegboardTop = fitting.YOffset - Convert.ToInt64(fitting.sinArmAngle * (fitting.ArmDepth - fitting.ZOffset - FacingDepth(0)));
                }
                // Half a hole separation is added to the face top. This moves the row boundaries
                // before the integer division below.
                long faceTop = fitting.TopOfFitting - fitting.yHoleOffset + fitting.yHoleSeparation / 2;
                // Height of the product's hook hole (top of product minus HoleFromTop), measured
                // relative to the board adjustment.
                long holeY = Y + Height - product.HoleFromTop - pegboardTop;
                
                // Long integer division truncates. Example: pitch 250, first row at 2000, hole at
                // 1800 gives (2000 + 125 − 1800) / 250 = 1, while a hole at 1900 gives 225 / 250 =
                // 0. Convert.ToInt32 throws if the quotient is outside int range.
                return Convert.ToInt32((faceTop - holeY) / fitting.yHoleSeparation);
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Gives the product's top edge when hooked in hole row yHoleIndex of either the normal
        /// hole set or the second (y2) hole set.
        /// </summary>
        public long PegboardTop(int yHoleIndex, bool normalRow)
        {
            // Rows step downward from the fitting top: first the selected row offset, then
            // yHoleIndex whole pitches of the same hole set.
            long rowTop = fitting.TopOfFitting - (normalRow ? fitting.yHoleOffset : fitting.y2HoleOffset) - yHoleIndex * (normalRow ? fitting.yHoleSeparation : fitting.y2HoleSeparation);
            long pegboardTop;
            if (fitting.ArmAngle == 0)
            {
                pegboardTop = rowTop + fitting.YOffset;
            }
            else
            {
                // Same angled-arm drop correction as in PegboardNormalRowY, so the row and the
                // row-index calculations agree.
                pegboardTop = rowTop + fitting.YOffset - Convert.ToInt64(fitting.sinArmAngle * (fitting.ArmDepth - fitting.ZOffset - FacingDepth(0)));
            }
            // Adding HoleFromTop turns the hook row height into the product's top edge. Callers
            // subtract the facing height to get the bottom.
            return pegboardTop + product.HoleFromTop;
        }

        /// <summary>
        /// Bottom edge of the facing at (yIndex, zIndex), both 1-based, hung from a given hole row.
        /// Higher yIndex values stack downward from the first facing.
        /// </summary>
        public long PegboardFacingY(int yIndex, int zIndex, int yHoleIndex, bool normalRow)
        {
            long facingHeight = FacingHeight(0);
            long faceTop = PegboardTop(yHoleIndex, normalRow);
            // The first facing sits directly under the hook row, so no hole skipping is needed.
            if (yIndex == 1 && zIndex == 1)
            {
                return faceTop - facingHeight;
            }

            // The number of hole pitches one facing plus MinimumSeparation needs, rounded up so
            // facings never overlap. Example: height 600, separation 50, pitch 250 gives ceil(2.6)
            // = 3 holes, that is 750 per step.
            int holeSkip = (int)Math.Ceiling(((double)facingHeight + fitting.MinimumSeparation) / (normalRow ? fitting.xHoleSeparation : fitting.x2HoleSeparation));
            if (zIndex == 1 || fitting.ArmAngle == 0)
            {
                // The first rear facing, or any facing on a flat arm, moves only vertically: down
                // one hole-skip step per extra yIndex.
                return (faceTop - facingHeight - (yIndex - 1) * holeSkip * (normalRow ? fitting.xHoleSeparation : fitting.x2HoleSeparation));
            }
            else
            {
                // Rise per rear facing along the angled arm: tangent × (facing depth + back
                // separation). It is added once for each facing behind the first.
                double holeSkipZChange = fitting.sinArmAngle * ((double)FacingDepth(0) + (double)fitting.BackSeparation) / fitting.cosArmAngle;
                return (faceTop - facingHeight - (yIndex - 1) * holeSkip * (normalRow ? fitting.xHoleSeparation : fitting.x2HoleSeparation)) + Convert.ToInt64((double)(zIndex - 1) * holeSkipZChange);
            }
        }

        /// <summary>
        /// Label height for a pegboard position. On an angled arm it is shifted from Y by the rear
        /// facings' slope offset, so it equals Y when rearFacings is 1.
        /// </summary>
        public long PegboardLabelY()
        {
            if (fitting.ArmAngle == 0)
            {
                return Y;
            }
            else
            {
                // Negative, because Y here refers to the rearmost facing and the label moves in
                // the opposite direction to the PegboardFacingY steps.
                double holeSkipZChange = -fitting.sinArmAngle * ((double)FacingDepth(0) + (double)fitting.BackSeparation) / fitting.cosArmAngle;
                return Y + Convert.ToInt64(holeSkipZChange*((double)rearFacings-1));
            }
        }

        /// <summary>
        /// Bottom edge of facing (yIndex, zIndex) relative to this position's own Y, which is taken
        /// to be the facing at (verticalFacings, rearFacings). Every other facing is offset from
        /// that one.
        /// </summary>
        public long PegboardFacingY(int yIndex, int zIndex)
        {
            // The reference facing is Y itself.
            if (zIndex == rearFacings && yIndex == verticalFacings)
            {
                return Y;
            }

            // The hole set (normal or second) decides which horizontal pitch sets the hole-skip
            // step.
            bool useNormalRow = PegboardNormalRow();
            int holeSkip = (int)Math.Ceiling(((double)FacingHeight(0) + (double)fitting.MinimumSeparation) / (useNormalRow ? fitting.xHoleSeparation : fitting.x2HoleSeparation));
            if (fitting.ArmAngle == 0 || zIndex == rearFacings)
            {
                // Lower yIndex values sit higher: (verticalFacings − yIndex) steps above Y.
                return Y + (verticalFacings - yIndex) * holeSkip * (useNormalRow ? fitting.xHoleSeparation : fitting.x2HoleSeparation);                
            }
            else
            {
                // Negative rise per rear facing, applied for each facing in front of the rearmost
                // one.
                double holeSkipZChange = -fitting.sinArmAngle * ((double)FacingDepth(0) + (double)fitting.BackSeparation) / fitting.cosArmAngle;
                return Y + Convert.ToInt64((double)(rearFacings - zIndex) * holeSkipZChange) + (verticalFacings - yIndex) * holeSkip * (useNormalRow ? fitting.xHoleSeparation : fitting.x2HoleSeparation);
            }
        }

        /// <summary>
        /// For units and pallets, built bottom to top with spaces appreciated according to separation if pallet box.  Otherwise the nest difference is used.
        /// </summary>
        /// <param name="yIndex"></param>
        /// <param name="facingTypeIndex">passes on the value passed established by 'LoopHelper' in 'Fitting-GenerateStructure'.  However that value may not have been directly passed in 2.3.1.3 so validity of using 'FacingTypeNest' may need checking</param>
        /// <returns></returns>
        public long PalletFacingY(int facingTypeIndex, int yIndex)
        {
            // Layer 1 and any non-positive index rest directly on the fitting top plus YOffset.
            if (yIndex <= 1)
            {
                return fitting.TopOfFitting + fitting.YOffset;
            }
            else
            {
                // Each further layer is one facing height of the chosen facing type above the one
                // below.
                long height = FacingHeight(facingTypeIndex);
                if (fitting.Flow == "Block" && fitting.EdgeSeparation <= 0)
                {
                    // Block flow with no edge gap nests layers. Here the nest depth is subtracted
                    // once, not once per layer. Example: height 200, nest 20, yIndex 3 gives 400 −
                    // 20 = 380 above the base.
                    return fitting.TopOfFitting + fitting.YOffset + height * (yIndex - 1) - FacingTypeNest(facingTypeIndex);
                }
                // Otherwise each layer adds its height plus EdgeSeparation. Example: height 200,
                // separation 10, yIndex 3 gives 420.
                return fitting.TopOfFitting + fitting.YOffset + (height + fitting.EdgeSeparation) * (yIndex - 1);
            }
        }

        /// <summary>
        /// Will work for bar and Pallet Box.
        /// </summary>
        /// <param name="facingTypeIndex"></param>
        /// <param name="yIndex"></param>
        /// <param name="zIndex"></param>
        /// <returns></returns>
        public long ShelfFacingYFront(int facingTypeIndex, int yIndex, int zIndex)
        {
            // `position` collects the length of the stack below this facing, measured along the
            // merchandise slope. It stays 0 for the first main facing and for facingTypeIndex -1.
            double position = 0;
            // Facing type 1 is stacked on top of the whole main block. That block is
            // verticalFacings heights divided by the merchandise cosine, less one nest when more
            // than one facing is stacked.
            if (facingTypeIndex == 1)
            {
                position = position + (verticalFacings * FacingHeight(0)) / fitting.cosMerchandiseAngle
                               - (verticalFacings > 1 ? FacingTypeNest(0) : 0);
            }

            // Additional facings of the same type add (yIndex−1) slope lengths less a single nest
            // depth.
            if (facingTypeIndex >= 0 && yIndex > 1)
            { 
                position = position + ((yIndex-1) * FacingHeight(facingTypeIndex)) / fitting.cosMerchandiseAngle
                               - FacingTypeNest(facingTypeIndex);
            }

            // A level fitting: only the merchandise angle changes how `position` becomes height.
            if (fitting.AngleDown == 0)
            {
                // At exactly 9000 the stack length is used unscaled.
                if (fitting.MerchandiseAngle == 9000)
                {
                    return fitting.TopOfFitting + fitting.YOffset + Convert.ToInt64(position);
                }
                else if (fitting.MerchandiseAngle > 9000)
                {
                    // Above 9000 the stack is projected by the cosine and lifted by the facing
                    // depth × sine.
                    return fitting.TopOfFitting + fitting.YOffset + Convert.ToInt64(position * fitting.cosMerchandiseAngle + FacingDepth(facingTypeIndex) * fitting.sinMerchandiseAngle);
                }
                else
                {
                    return fitting.TopOfFitting + fitting.YOffset + Convert.ToInt64(position * fitting.cosMerchandiseAngle);
                }
            }
            else
            {
                // Sloped fitting: the facing's position front to back (`zAccumulation`) decides
                // how much of the fitting's slope applies.
                double returnValue;
                double zAccumulation = fitting.ZOffset;
                double extraOffset = 0;
                // Above 9000 each rear step is the slanted depth plus separation, and
                // `extraOffset` adds the depth × sine lift, as on the level case.
                if (fitting.MerchandiseAngle > 9000)
                {
                    if (zIndex > 1)
                    {
                        zAccumulation = zAccumulation + (zIndex - 1) * (FacingDepth(facingTypeIndex) / fitting.cosMerchandiseAngle + fitting.BackSeparation);
                    }
                    extraOffset = FacingDepth(facingTypeIndex) * fitting.sinMerchandiseAngle;
                }
                else if (fitting.MerchandiseAngle < 9000 && zIndex > 1)
                {
                    zAccumulation = zAccumulation  + (zIndex - 1) * (FacingDepth(facingTypeIndex) / fitting.cosMerchandiseAngle + fitting.BackSeparation);
                }
                else if (fitting.MerchandiseAngle == 9000 && zIndex > 1)
                {
                    // At exactly 9000 the rear step uses the plain facing depth.
                    zAccumulation = zAccumulation + (zIndex - 1) * (FacingDepth(facingTypeIndex) + fitting.BackSeparation);
                }

                // A positive AngleDown measures from fitting.Y plus the full height. Otherwise
                // TopOfFitting is the base. Both then remove sin × the remaining depth in front of
                // the facing.
                if (fitting.AngleDown > 0)
                {
                    // `position` is scaled by this object's own cosAngleDown member, while the
                    // other terms use fitting.cosAngleDown.
                    returnValue = fitting.Y - fitting.sinAngleDown * (fitting.Depth - zAccumulation) + fitting.cosAngleDown * (fitting.Height + fitting.YOffset + extraOffset) + position * cosAngleDown;
                }
                else
                {
                    returnValue = fitting.TopOfFitting - fitting.sinAngleDown * (fitting.Depth - zAccumulation) + fitting.cosAngleDown * (fitting.YOffset + extraOffset) + position * cosAngleDown;
                }

                // Convert.ToInt64 rounds to nearest, with ties to even.
                return Convert.ToInt64(returnValue);
            }
        }

        /// <summary>
        /// Chests stack upward from the chest floor (fitting.Y + FloorHeight).
        /// </summary>
        public long ChestFacingY(int facingTypeIndex, int yIndex)
        {
            long toolY = fitting.Y + fitting.FloorHeight;
            // The first layer, or facingTypeIndex -1, sits on the floor.
            if (yIndex < 2 || facingTypeIndex == -1)
            {                
                return toolY;
            } else
            {
                long nestDiff = FacingTypeNest(facingTypeIndex);
                long height = FacingHeight(facingTypeIndex);
                // Each extra layer adds its height less the nest overlap. Example: height 300,
                // nest 40, yIndex 3 gives floor + 2 × 260 = floor + 520.
                return toolY + (yIndex - 1) * (height - nestDiff);
            }
        }

        /// <summary>
        /// Counterpart of ShelfFacingYFront that places a facing from the back of the fitting. It
        /// uses the same `position` stack length, and facingTypeIndex -1 gets its own base handling
        /// in every angle case.
        /// </summary>
        public long ShelfFacingYBack(int facingTypeIndex, int yIndex, int zIndex)
        {
            double position = 0;
            // Same stacking as the front version: type 1 sits on the whole main block, and later
            // layers add slope lengths less one nest.
            if (facingTypeIndex == 1)
            {
                position = (verticalFacings * FacingHeight(0)) / fitting.cosMerchandiseAngle
                               - (verticalFacings > 1 ? FacingTypeNest(0) : 0);
            }

            if (facingTypeIndex >= 0 && yIndex > 1)
            {
                position = position + ((yIndex - 1) * FacingHeight(facingTypeIndex)) / fitting.cosMerchandiseAngle
                               - FacingTypeNest(facingTypeIndex);
            }

            if (fitting.AngleDown == 0)
            {
                // facingTypeIndex -1 skips the stack and uses only the fitting base, lifted by
                // depth × sine when above 9000.
                if (facingTypeIndex == -1)
                {
                    if (fitting.MerchandiseAngle <= 9000)
                    {
                        return fitting.TopOfFitting + fitting.YOffset;
                    }
                    else
                    {
                        return fitting.TopOfFitting + fitting.YOffset + Convert.ToInt64(fitting.sinMerchandiseAngle * FacingDepth(facingTypeIndex));
                    }
                }
                else
                {
                    if (fitting.MerchandiseAngle == 9000)
                    {
                        return fitting.TopOfFitting + fitting.YOffset + Convert.ToInt64(position);
                    }
                    else if (fitting.MerchandiseAngle >= 9000)
                    {
                        return fitting.TopOfFitting + fitting.YOffset + Convert.ToInt64(cosAngleDown*position);
                    }
                    else
                    {
                        // Below 9000 the facing is lowered by its depth × merchandise sine.
                        return fitting.TopOfFitting + fitting.YOffset + Convert.ToInt64(cosAngleDown * position - fitting.sinMerchandiseAngle  * FacingDepth(facingTypeIndex));
                    }
                }
            }
            else
            {
                double returnValue;
                if (fitting.AngleDown > 0)
                {
                    if (facingTypeIndex == -1)
                    {
                        if (fitting.MerchandiseAngle > 9000)
                        {
                            // By the identity 2·cos(A − B/2)·sin(B/2) = sin A − sin(A − B), the
                            // last term equals depth × (sin angleDown − sin(angleDown −
                            // merchandiseAngle)).
                            returnValue = fitting.Y + 1000 - fitting.sinAngleDown * (fitting.Depth - fitting.ZOffset) + fitting.cosAngleDown * (fitting.Height + fitting.YOffset)
                                      + 2 * Math.Cos(fitting.angleDownRadians - fitting.merchandiseAngleRadians / 2) * Math.Sin(fitting.merchandiseAngleRadians / 2) * FacingDepth(facingTypeIndex);
                        } else
                        {
                            returnValue = fitting.Y - fitting.sinAngleDown * (fitting.Depth - fitting.ZOffset) + fitting.cosAngleDown * (fitting.Height + fitting.YOffset);
                        }
                        
                    }
                    else
                    {
                        if (fitting.MerchandiseAngle >= 9000)
                        {
                            // The depth inside the bracket shrinks by the facing's own projected
                            // depth and by (zIndex−1) rear steps, so facings further back take
                            // less of the slope drop.
                            returnValue = fitting.Y - fitting.sinAngleDown * (fitting.Depth - fitting.ZOffset - FacingDepth(facingTypeIndex) * fitting.cosMerchandiseAngle - (zIndex- 1) * (FacingDepth(facingTypeIndex) / fitting.cosMerchandiseAngle + fitting.BackSeparation))
                                                + fitting.cosAngleDown * (fitting.Height + fitting.YOffset);
                            // `position` can be non-zero only in these same cases, so the first
                            // main facing gets no stack offset.
                            if (yIndex > 1 || facingTypeIndex == 1)
                            {
                                returnValue += cosAngleDown * position;
                            }
                        } else
                        {
                            // Below 9000 the facing is additionally lowered by depth × merchandise
                            // sine, scaled by the fitting's cosAngleDown.
                            returnValue = fitting.Y - fitting.sinAngleDown * (fitting.Depth - fitting.ZOffset - FacingDepth(facingTypeIndex) * fitting.cosMerchandiseAngle - (zIndex - 1) * (fitting.BackSeparation + FacingDepth(facingTypeIndex) / fitting.cosMerchandiseAngle))
                              + fitting.cosAngleDown * (fitting.Height + fitting.YOffset) - FacingDepth(facingTypeIndex) * fitting.sinMerchandiseAngle * fitting.cosAngleDown;
                            if (yIndex > 1 || facingTypeIndex == 1)
                            {
                                returnValue += position * cosAngleDown;
                            }
                        }

                    }

                    return Convert.ToInt64(returnValue);
                }
                else
                {
                    if (facingTypeIndex ==-1)
                    {
                        // Negative AngleDown measures from TopOfFitting, and only YOffset is
                        // scaled by the slope cosine.
                        returnValue = fitting.TopOfFitting - fitting.sinAngleDown * (fitting.Depth - fitting.ZOffset) + fitting.cosAngleDown * fitting.YOffset;
                        if (fitting.MerchandiseAngle > 9000)
                        {
                            returnValue += FacingDepth(facingTypeIndex) * fitting.sinMerchandiseAngle * fitting.cosAngleDown;
                        }

                    } else
                    {
                        // Same rear-step depth reduction as the positive AngleDown case, measured
                        // from TopOfFitting.
                        returnValue = fitting.TopOfFitting - fitting.sinAngleDown * (fitting.Depth - fitting.ZOffset - FacingDepth(facingTypeIndex) * fitting.cosMerchandiseAngle - (zIndex - 1) * (FacingDepth(facingTypeIndex) / fitting.cosMerchandiseAngle + fitting.BackSeparation))
                              + fitting.cosAngleDown * fitting.YOffset;
                        if (yIndex > 1 || facingTypeIndex == 1)
                        {
                            returnValue += position * cosAngleDown;
                        }
                        // Below 9000 the facing is lowered by depth × sine projected through the
                        // slope, mirroring the positive branch.
                        if (fitting.MerchandiseAngle < 9000)
                        {
                            returnValue -= FacingDepth(facingTypeIndex) * fitting.sinMerchandiseAngle * fitting.cosAngleDown;
                        }
                    }

                    return Convert.ToInt64(returnValue);
                }
            }
        }

        /// <summary>
        /// Normalises facing counts for pallet display. The main block is forced to at least one
        /// facing in each direction and any top cap is removed. Each pallet flow then sets its
        /// side-cap counts, and sometimes the main counts, by its own rules.
        /// </summary>
        public void PalletFacings()
        {
            // These go through the properties, so their setters run, LinearFacings raising its
            // change notifications.
            if (linearFacings < 1) LinearFacings = 1;
            if (verticalFacings < 1) VerticalFacings = 1;
            if (rearFacings < 1) RearFacings = 1;
            if (capLinearFacings > 0) CapLinearFacings = 0;
            if (capVerticalFacings > 0) CapVerticalFacings = 0;
            if (capRearFacings > 0) CapRearFacings = 0;

            // Main facing width and depth; type index 2 is read as the side cap in the comparisons
            // below.
            long width = FacingWidth(0);
            long depth = FacingDepth(0);
            // Total width of the main front including the gaps between facings. Example: 3 facings
            // of 400 with a separation of 20 gives 1240.
            double linearSideSpace = linearFacings * width + (linearFacings - 1) * fitting.MinimumSeparation;
            double rearSideSpace = rearFacings * depth + (rearFacings - 1) * fitting.BackSeparation;

            switch (fitting.Flow)
            {
                case "Block":
                    {
                        // Block flow has no side cap, so all side-cap counts are cleared.
                        if (sideCapLinearFacings > 0) SideCapLinearFacings = 0;
                        if (sideCapVerticalFacings > 0) SideCapVerticalFacings = 0;
                        if (sideCapRearFacings > 0) SideCapRearFacings = 0;
                        break;
                    }

                case "Row/Column":  // if the depth needs to be changed, set these first so you are not left with a rear facing stock dimension wanting to increase
                    {
                        // Rear facings are raised to at least the rounded ratio of side-cap depth
                        // to main depth. This assigns the backing field, not the RearFacings
                        // property used elsewhere.
                        if (rearFacings < Math.Round(FacingDepth(2) / (double)FacingDepth(0), MidpointRounding.AwayFromZero))
                        {
                            rearFacings = Math.Max(1, (int)Math.Round(FacingDepth(2) / (double)FacingDepth(0), MidpointRounding.AwayFromZero));
                        }
                        // Adding one separation to both terms counts n facings with n−1 gaps.
                        // Example: space 1240, separation 20, side width 600 gives 1260 / 620 ≈
                        // 2.03, so 2 side-cap facings.
                        SideCapLinearFacings = Math.Max(1, (int)Math.Round((linearSideSpace + fitting.MinimumSeparation) / ((double)FacingWidth(2) + fitting.MinimumSeparation), MidpointRounding.AwayFromZero));
                        // Side-cap rear count fitted to the main rear depth in the same way, never
                        // below 1.
                        SideCapRearFacings = Math.Max(1, (int)Math.Round((rearSideSpace + fitting.BackSeparation) / ((double)FacingDepth(2) + fitting.BackSeparation), MidpointRounding.AwayFromZero));

                        break;
                    }

                case "Split Row":   // give a more square design - so widen front side cap if pallet is long narrow
                    {
                        // Same rear-facing floor as Row/Column, again written straight to the
                        // field.
                        if (rearFacings < Math.Round(FacingDepth(2) / (double)FacingDepth(0), MidpointRounding.AwayFromZero))
                        {
                            rearFacings = Math.Max(1, (int)Math.Round(FacingDepth(2) / (double)FacingDepth(0), MidpointRounding.AwayFromZero));
                        }
                        SideCapLinearFacings = Math.Max(1, (int)Math.Round((linearSideSpace + fitting.MinimumSeparation) / ((double)FacingWidth(2) + fitting.MinimumSeparation), MidpointRounding.AwayFromZero));
                        // Split Row keeps any existing side-cap rear count and only ensures at
                        // least one.
                        if (sideCapRearFacings < 1)
                        {
                            SideCapRearFacings = 1;
                        }

                        break;
                    }

                case "Split Column":  // give more vertical layers here.  so build the side cap configuratoin - narrower on front - or alter rear pallet height to sensible height
                    {

                        // Unlike the other flows, Math.Round here uses its default ties-to-even
                        // rounding, and the count goes through the RearFacings property.
                        if (Math.Round(FacingDepth(2) / (double)depth) > rearFacings)
                        {
                            RearFacings = Math.Max(1, (int)Math.Round((double)FacingDepth(2) / depth));
                        }
                        if (sideCapLinearFacings < 1)
                        {
                            SideCapLinearFacings = 1;
                        }

                        // Side-cap rear facings fill the main rear depth. The side-cap linear
                        // count is only floored at 1.
                        SideCapRearFacings = Math.Max(1, (int)Math.Round((rearSideSpace + fitting.BackSeparation) / ((double)FacingDepth(2) + fitting.BackSeparation), MidpointRounding.AwayFromZero));

                        break;
                    }

                case "Brick":  // make this one neat - which side cap to add?
                    {

                        // Brick allows at most one side-cap column.
                        if (sideCapLinearFacings > 1)
                        {
                            SideCapLinearFacings = 1;
                        }

                        // 4 gaps front and rear
                        if (linearFacings == 1 && sideCapLinearFacings < 1)
                        {
                            // A single main column with no side cap gets exactly two rear facings.
                            RearFacings = 2;
                        }
                        if (sideCapLinearFacings > 0 && rearFacings % 2 != 0)
                        {
                            // With a side cap the rear count must be even. An odd count becomes
                            // 2×linear when below 2×linear+2, otherwise 2×linear+2. Example with
                            // linear 2: rear 5 becomes 4, rear 7 becomes 6.
                            if (rearFacings < linearFacings * 2 + 2)
                            {
                                RearFacings = linearFacings * 2;
                            }
                            else
                            {
                                RearFacings = linearFacings * 2 + 2;
                            }
                        }

                        // keep backs the same size as well
                        if (sideCapLinearFacings > 0 && sideCapRearFacings != rearFacings/2)
                        {
                            // Side-cap rear facings are always half the main rear count (integer
                            // division).
                            SideCapRearFacings = rearFacings / 2;
                        }

                        // Without a side cap an even rear count other than 2×linear is moved one
                        // step toward 2×linear. Example with linear 2: rear 6 becomes 5.
                        if (sideCapLinearFacings < 1 && rearFacings % 2 != 1 && rearFacings != linearFacings * 2)
                        {
                            if (rearFacings > linearFacings * 2)
                            {
                                RearFacings--;
                            }
                            else
                            {
                                RearFacings++;
                            }
                        }
                        if (sideCapLinearFacings < 1 && rearFacings < linearFacings * 2 - 1)
                        {
                            // Without a side cap, rear facings are never fewer than 2×linear−1.
                            RearFacings = linearFacings * 2 - 1;
                        }
                        break;
                    }
                case "Pinwheel":
                    {
                        // Pinwheel always has at least one side-cap column.
                        if (sideCapLinearFacings < 1)
                        {
                            SideCapLinearFacings = 1;
                        }
                        if (sideCapLinearFacings == 1)
                        {
                            // With one side-cap column, main linear facings grow until the side
                            // cap is no more than 2000 wider than the main front. LinearFacings++
                            // updates the field that the condition reads.
                            while (FacingWidth(2) - linearFacings * width - (linearFacings - 1) * fitting.MinimumSeparation > 2000)
                            {
                                LinearFacings++;
                            }

                        }
                        // `linearSideSpace` still holds the width computed before the loop above.
                        while (sideCapLinearFacings > 1 && FacingWidth(2) * sideCapLinearFacings
                                                             + (sideCapLinearFacings - 1) * fitting.MinimumSeparation - linearSideSpace > 2000)
                        {
                            SideCapLinearFacings--;
                        }

                        // Default Math.Round with no floor of 1, so this can give 0 when the side
                        // cap is much deeper than the main block.
                        SideCapRearFacings = (int)Math.Round((rearSideSpace + fitting.BackSeparation) / ((double)FacingDepth(2) + (double)fitting.BackSeparation));
                        // Side-cap rear facings grow while their total depth falls more than 2000
                        // short of the main rear depth.
                        while (FacingDepth(2) * sideCapRearFacings + (sideCapRearFacings - 1) * fitting.BackSeparation - depth * RearFacings
                            - (rearFacings - 1) * fitting.BackSeparation < -2000)
                        {
                            SideCapRearFacings++;
                        }

                        break;
                    }
            }
            // Any side cap present takes on the main block's merchandising style.
            if (sideCapLinearFacings > 0 && sideCapMerchStyle != merchStyle)
            {
                SideCapMerchStyle = merchStyle;
            }
        }

        /// <summary>
        /// Actually used for main field as well - Side Cap but in pallete box mode it is the layers within the pallet.
        /// </summary>
        public int LinearFacings
        {
            get
            { return linearFacings; }
            // Every assignment raises notifications for itself and the stock figures derived from
            // it, even when the value is unchanged.
            set
            {
                linearFacings = value;
                NotifyPropertyChanged("LinearFacings");
                NotifyPropertyChanged("AllPositionsUnitsStock");
                NotifyPropertyChanged("DaysCover");
                NotifyPropertyChanged("UnitsStock");
                NotifyPropertyChanged("InventoryModel");
            }
        }

        public int Facings
        {
            get
            {
                // Front facings across the width: main plus side cap. Top caps are not counted.
                return linearFacings + sideCapLinearFacings;
            }
        }

        // Area about the face, facings x facings, not facings x layers.  Not used
        public double AreaCM2
        {
            // Each dimension is divided by 10000 before multiplying.
            get
            { return (Height / (double)10000) * (Width / (double)10000); }
        }

        // Not used
        public double CubicCM3
        {
            get
            { return Height / (double)10000 * (Width / (double)10000) * (Depth / (double)10000); }
        }

        public int AreaFacings
        {
            // Front area in facings: linear × vertical for the main block, side cap and top cap,
            // each added separately.
            get
            { return linearFacings * verticalFacings + sideCapLinearFacings * sideCapVerticalFacings + capLinearFacings * capVerticalFacings; }
        }

        public double UnitCubicSpace
        {
            get
            {
                // Stocked units multiplied by the product's three dimensions after conversion
                // through SpannerMeasurementToDouble.
                return UnitsStock * product.Doc.App.SpannerMeasurementToDouble(product.Height) * product.Doc.App.SpannerMeasurementToDouble(product.Width) * product.Doc.App.SpannerMeasurementToDouble(product.Depth);
            }
        }

        public double UnitAreaSpace
        {
            get
            {
                double totalArea = 0;
                // Main block front area: unit counts across and up, times the single-unit face
                // width and height in the main orientation.
                totalArea = UnitLinFacings(orientation, merchStyle, linearFacings) * UnitVFacings(orientation, merchStyle, verticalFacings)
                                * product.Doc.App.SpannerMeasurementToDouble(FacingWidth(orientation, "Unit")) * product.Doc.App.SpannerMeasurementToDouble(FacingHeight(orientation, "Unit"));
                // The side cap is included only when it has linear facings, and the top cap only
                // when it has vertical facings, each using its own orientation and style.
                if (sideCapLinearFacings > 0)
                {
                    totalArea += UnitLinFacings(sideCapOrientation, sideCapMerchStyle, sideCapLinearFacings) * UnitVFacings(sideCapOrientation, sideCapMerchStyle, sideCapVerticalFacings)
                        * product.Doc.App.SpannerMeasurementToDouble(FacingWidth(sideCapOrientation, "Unit")) * product.Doc.App.SpannerMeasurementToDouble(FacingHeight(sideCapOrientation, "Unit"));
                }
                if (capVerticalFacings > 0)
                {
                    totalArea += UnitLinFacings(capOrientation, capMerchStyle, capLinearFacings) * UnitVFacings(capOrientation, capMerchStyle, capVerticalFacings)
                        * product.Doc.App.SpannerMeasurementToDouble(FacingWidth(capOrientation, "Unit")) * product.Doc.App.SpannerMeasurementToDouble(FacingHeight(capOrientation, "Unit"));
                }
                return totalArea;
            }
        }

        public long UnitLinearSpace
        {
            get
            {
                // Width in raw measurement units: unit count across times unit face width, with
                // the side cap added when present.
                if (sideCapLinearFacings > 0)
                {
                    return UnitLinFacings(orientation, merchStyle, linearFacings) * FacingWidth(orientation, "Unit")
                       + UnitLinFacings(sideCapOrientation, sideCapMerchStyle, sideCapLinearFacings) * FacingWidth(sideCapOrientation, "Unit");
                }
                else
                {
                    return UnitLinFacings(orientation, merchStyle, linearFacings) * FacingWidth(orientation, "Unit");
                }
            }
        }

        public int UnitLinearFacings
        {
            get
            {
                // No guard is needed for an absent side cap, because every branch of
                // UnitLinFacings returns 0 when the count is 0.
                return (UnitLinFacings(orientation, merchStyle, linearFacings) + UnitLinFacings(sideCapOrientation, sideCapMerchStyle, sideCapLinearFacings));
            }
        }

        public int UnitVerticalFacings
        {
            get
            {
                // Main vertical unit count plus the top cap's.
                return (UnitVFacings(orientation, merchStyle, verticalFacings) + UnitVFacings(capOrientation, capMerchStyle, capVerticalFacings));
            }
        }

        public int UnitAreaFacings
        {
            get
            {
                // Each block's units across are multiplied by its own units up, then the three
                // products are summed.
                int lINFacings = UnitLinFacings(orientation, merchStyle, linearFacings);
                int capLINFacings = UnitLinFacings(capOrientation, capMerchStyle, capLinearFacings);
                int sideCapLINFacings = UnitLinFacings(sideCapOrientation, sideCapMerchStyle, sideCapLinearFacings);
                int viFacings = UnitVFacings(orientation, merchStyle, verticalFacings);
                int capViFacings = UnitVFacings(capOrientation, capMerchStyle, capVerticalFacings);
                int sideCapViFacings = UnitVFacings(sideCapOrientation, sideCapMerchStyle, sideCapVerticalFacings);
                return lINFacings * viFacings + capLINFacings * capViFacings + sideCapLINFacings * sideCapViFacings;
            }
        }

        /// <summary>
        /// Converts a count of facings across the front into single units. The orientation code
        /// selects which tray, case or other pack dimension lies across. Example: style "Tray",
        /// orientation 5, TrayHigh 3 and 2 facings gives 6.
        /// </summary>
        public int UnitLinFacings(int facingOrientation, string facingMerchStyle, int facingsCount)
        {
            switch (facingMerchStyle)
            {
                case "Unit":
                    {
                        return facingsCount;
                    }
                case "Tray":
                    // Orientation codes not listed here, such as 0–3, fall through to the final
                    // return of facingsCount.
                    switch (facingOrientation)
                    {
                        case 4:
                        case 6:
                        case 12:
                        case 14:
                        case 16:
                        case 18:
                        case 24:
                        case 26:
                            {
                                return product.TrayWide * facingsCount;
                            }
                        case 5:
                        case 7:
                        case 9:
                        case 11:
                        case 21:
                        case 23:
                        case 25:
                        case 27:
                            {
                                return product.TrayHigh * facingsCount;
                            }
                        case 8:
                        case 10:
                        case 13:
                        case 15:
                        case 17:
                        case 19:
                        case 20:
                        case 22:
                            {
                                return product.TrayDeep * facingsCount;
                            }
                    }
                    break;

                case "Case":
                    switch (facingOrientation)
                    {
                        case 4:
                        case 6:
                        case 12:
                        case 14:
                        case 16:
                        case 18:
                        case 24:
                        case 26:
                            {
                                return product.CaseWide * facingsCount;
                            }
                        case 5:
                        case 7:
                        case 9:
                        case 11:
                        case 21:
                        case 23:
                        case 25:
                        case 27:
                            {
                                return product.CaseHigh * facingsCount;
                            }
                        case 8:
                        case 10:
                        case 13:
                        case 15:
                        case 17:
                        case 19:
                        case 20:
                        case 22:
                            {
                                return product.CaseDeep * facingsCount;
                            }
                    }
                    break;

                case "Other":
                    switch (facingOrientation)
                    {
                        case 4:
                        case 6:
                        case 12:
                        case 14:
                        case 16:
                        case 18:
                        case 24:
                        case 26:
                            {
                                return product.OtherWide * facingsCount;
                            }
                        case 5:
                        case 7:
                        case 9:
                        case 11:
                        case 21:
                        case 23:
                        case 25:
                        case 27:
                            {
                                return product.OtherHigh * facingsCount;
                            }
                        case 8:
                        case 10:
                        case 13:
                        case 15:
                        case 17:
                        case 19:
                        case 20:
                        case 22:
                            {
                                return product.OtherDeep * facingsCount;
                            }
                    }
                    break;

                // Any style name other than Unit, Tray, Case or Other counts each facing as one
                // unit.
                default:
                    {
                        // Notch board
                        return facingsCount;
                    }
            }
            return facingsCount;
        }

        /// <summary>
        /// Converts a rear (front-to-back) facing count into units. Unlike the other two methods it
        /// groups orientations by integer division by 4. Example: 13 / 4 = 3 picks the High
        /// dimension, and codes 0–3 give 0, which falls to Wide.
        /// </summary>
        public int UnitRFacings(int facingOrientation, string facingMerchStyle, int facingsCount)
        {
            switch (facingMerchStyle)
            {
                case "Unit":
                    {
                        return facingsCount;
                    }
                case "Tray":
                    // Groups 1 (codes 4–7) and 6 (24–27) use Deep, groups 3 and 4 (12–19) use
                    // High, and every other code uses Wide.
                    switch (facingOrientation/4)
                    {
                        case 1:
                        case 6:
                            {
                                return product.TrayDeep * facingsCount;
                            }
                        case 3:
                        case 4:
                            {
                                return product.TrayHigh * facingsCount;
                            }
                        default:
                            {
                                return product.TrayWide* facingsCount;
                            }
                    }

                case "Case":
                    switch (facingOrientation / 4)
                    {
                        case 1:
                        case 6:
                            {
                                return product.CaseDeep * facingsCount;
                            }
                        case 3:
                        case 4:
                            {
                                return product.CaseHigh * facingsCount;
                            }
                        default:
                            {
                                return product.CaseWide * facingsCount;
                            }
                    }
                case "Other":
                    switch (facingOrientation / 4)
                    {
                        case 1:
                        case 6:
                            {
                                return product.OtherDeep * facingsCount;
                            }
                        case 3:
                        case 4:
                            {
                                return product.OtherHigh * facingsCount;
                            }
                        default:
                            {
                                return product.OtherWide * facingsCount;
                            }
                    }
                default:
                    {
                        // Notch board
                        return facingsCount;
                    }
            }
        }

        /// <summary>
        /// Converts a count of facings stacked upward into units, using a different
        /// orientation-to-dimension mapping from UnitLinFacings. Unlisted codes again return
        /// facingsCount unchanged.
        /// </summary>
        public int UnitVFacings(int facingOrientation, string facingMerchStyle, int facingsCount)
        {
            switch (facingMerchStyle)
            {
                case "Unit":
                    {
                        return facingsCount;
                    }
                case "Tray":
                    // Orientations 4/6/8/10/20/22/24/26 stack by pack height,
                    // 5/7/13/15/17/19/25/27 by width, and the rest listed by depth.
                    switch (facingOrientation)
                    {
                        case 4:
                        case 6:
                        case 8:
                        case 10:
                        case 20:
                        case 22:
                        case 24:
                        case 26:
                            {
                                return product.TrayHigh * facingsCount;
                            }
                        case 5:
                        case 7:
                        case 13:
                        case 15:
                        case 17:
                        case 19:
                        case 25:
                        case 27:
                            {
                                return product.TrayWide * facingsCount;
                            }
                        case 12:
                        case 14:
                        case 16:
                        case 18:
                        case 21:
                        case 23:
                        case 9:
                        case 11:
                            {
                                return product.TrayDeep * facingsCount;
                            }
                    }
                    break;

                case "Case":
                    switch (facingOrientation)
                    {
                        case 4:
                        case 6:
                        case 8:
                        case 10:
                        case 20:
                        case 22:
                        case 24:
                        case 26:
                            {
                                return product.CaseHigh * facingsCount;
                            }
                        case 5:
                        case 7:
                        case 13:
                        case 15:
                        case 17:
                        case 19:
                        case 25:
                        case 27:
                            {
                                return product.CaseWide * facingsCount;
                            }
                        case 12:
                        case 14:
                        case 16:
                        case 18:
                        case 21:
                        case 23:
                        case 9:
                        case 11:
                            {
                                return product.CaseDeep * facingsCount;
                            }
                    }
                    break;

                case "Other":
                    switch (facingOrientation)
                    {
                        case 4:
                        case 6:
                        case 8:
                        case 10:
                        case 20:
                        case 22:
                        case 24:
                        case 26:
                            {
                                return product.OtherHigh* facingsCount;
                            }
                        case 5:
                        case 7:
                        case 13:
                        case 15:
                        case 17:
                        case 19:
                        case 25:
                        case 27:
                            {
                                return product.OtherWide* facingsCount;
                            }
                        case 12:
                        case 14:
                        case 16:
                        case 18:
                        case 21:
                        case 23:
                        case 9:
                        case 11:
                            {
                                return product.OtherDeep * facingsCount;
                            }
                    }
                    break;

                default:
                    {
                        // Notch board
                        return facingsCount;
                    }
            }
            return facingsCount;
        }

        /// <summary>
        /// Builds a record of a change from the current linear count to numberOfFacings. Returns
        /// null when the value is unchanged or not positive, so callers must check for null.
        /// </summary>
        public DoingObj LinearFacingsDoing(int numberOfFacings)
        {
            if (numberOfFacings == linearFacings || numberOfFacings <= 0)
            {
                return null;
            }

            // referenceObject1 holds the old count and referenceObject2 the new one.
            DoingObj doing = new DoingObj(Planogram.Doc)
            {
                doingAction = "Change Facings",
                referenceObject1 = linearFacings,
                referenceObject2 = numberOfFacings,
                referenceObject3 = Fitting.Positions.Select(psn => new Tuple<PositionObj, long>(psn, psn.X)).Where(tpl => tpl.Item1.fitting.Flow == "Manual").ToList(),
                positionsDetails = fitting.PositionsDetails(),
                targetObject = this
            };

            return doing;
        }

        public DoingObj VerticalFacingsDoing(int numberOfFacings)
        {
            // Same null result for an unchanged or non-positive count as LinearFacingsDoing.
            if (numberOfFacings == verticalFacings || numberOfFacings <= 0)
            {
                return null;
            }

            // No X snapshot is taken for vertical changes. Only the counts and the fitting's
            // position details are kept.
            DoingObj doing = new DoingObj(Planogram.Doc)
            {
                doingAction = "Change Vertical Facings",
                referenceObject1 = verticalFacings,
                referenceObject2 = numberOfFacings,
                positionsDetails = fitting.PositionsDetails(),
                targetObject = this
            };

            return doing;
        }

        public DoingObj RearFacingsDoing(int numberOfFacings)
        {
            // Same null result for an unchanged or non-positive count.
            if (numberOfFacings == rearFacings || numberOfFacings <= 0)
            {
                return null;
            }

            // long1 holds the current Z and long2 the Z after the change. The position moves by
            // one facing depth plus back separation for each added rear facing. Example: Z 1000,
            // rear 2 → 4, depth 200, separation 10 gives 1000 − 2 × 210 = 580.
            DoingObj doing = new DoingObj(Planogram.Doc)
            {
                doingAction = "Change Rear Facings",
                referenceObject1 = rearFacings,
                referenceObject2 = numberOfFacings,
                positionsDetails = fitting.PositionsDetails(),
                long1 = Z,
                long2 = Z - ((long)numberOfFacings - rearFacings) * (FacingDepth(0) + fitting.BackSeparation),
                targetObject = this
            };

            return doing;
        }
    }
}
