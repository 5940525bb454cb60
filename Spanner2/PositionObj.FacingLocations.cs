/*
 * Computes the size and placement of a position's facings. The dimension lookups turn an
 * orientation code and a merch style into a product width or depth. The X, Y and Z methods build
 * facing coordinates from those sizes, the fitting's separations and the facing counts. FacingX,
 * FacingY and FacingZ pick a routine by fitting.FittingType, while pallets go through
 * PalletFacingX, PalletFacingZ and CalcDepth instead. Facing type 0 means regular facings, 1 cap
 * and 2 side cap, and x, y and z indices count from 1. The code shown only reads fields, and the
 * dimension lookups and the three dispatchers return 0 for an unrecognised string.
 */
using System.ComponentModel;
using System.Windows.Documents;
using System.Linq;


namespace Spanner2
{
    public partial class PositionObj : PhysicalObj, INotifyPropertyChanged
    {    
        /// <summary>
        /// Unoriented product width for regular facings
        /// </summary>
        /// <returns></returns>
        public long FacingWidth(int facingOrientation, string facingMerchStyle)
        {
            // The merch style picks which set of product dimensions is used: unit, tray, case or
            // other. The orientation code then picks width, depth or height from that set, and an
            // unrecognised style breaks out to the final return of 0.
            switch (facingMerchStyle)
            {
                case "Unit":
                    // Orientations 0, 4, 6, 12, 14, 16, 18, 24 and 26 keep the product width.
                    // Orientations 8, 10, 13, 15, 17, 19, 20 and 22 use the depth, and 5, 7, 9,
                    // 11, 21, 23, 25 and 27 use the height. Codes 1, 2 and 3, negatives and
                    // anything above 27 match no case and return 0.
                    switch (facingOrientation)
                    {
                        case 0:
                        case 4:
                        case 6:
                        case 12:
                        case 14:
                        case 16:
                        case 18:
                        case 24:
                        case 26:
                            return product.Width;
                        case 8:
                        case 10:
                        case 13:
                        case 15:
                        case 17:
                        case 19:
                        case 20:
                        case 22:
                            return product.Depth;
                        case 5:
                        case 7:
                        case 9:
                        case 11:
                        case 21:
                        case 23:
                        case 25:
                        case 27:
                            return product.Height;
                    }
                    break;
                case "Tray":
                    // The grouping is the same as in the unit case, applied to the tray
                    // dimensions.
                    switch (facingOrientation)
                    {
                        case 0:
                        case 4:
                        case 6:
                        case 12:
                        case 14:
                        case 16:
                        case 18:
                        case 24:
                        case 26:
                            return product.TrayWidth;
                        case 8:
                        case 10:
                        case 13:
                        case 15:
                        case 17:
                        case 19:
                        case 20:
                        case 22:
                            return product.TrayDepth;
                        case 5:
                        case 7:
                        case 9:
                        case 11:
                        case 21:
                        case 23:
                        case 25:
                        case 27:
                            return product.TrayHeight;
                    }
                    break;
                case "Case":
                    // The grouping is the same as in the unit case, applied to the case
                    // dimensions.
                    switch (facingOrientation)
                    {
                        case 0:
                        case 4:
                        case 6:
                        case 12:
                        case 14:
                        case 16:
                        case 18:
                        case 24:
                        case 26:
                            return product.CaseWidth;
                        case 8:
                        case 10:
                        case 13:
                        case 15:
                        case 17:
                        case 19:
                        case 20:
                        case 22:
                            return product.CaseDepth;
                        case 5:
                        case 7:
                        case 9:
                        case 11:
                        case 21:
                        case 23:
                        case 25:
                        case 27:
                            return product.CaseHeight;
                    }
                    break;
                case "Other":
                    // The grouping is the same as in the unit case, applied to the "Other"
                    // dimensions.
                    switch (facingOrientation)
                    {
                        case 0:
                        case 4:
                        case 6:
                        case 12:
                        case 14:
                        case 16:
                        case 18:
                        case 24:
                        case 26:
                            return product.OtherWidth;
                        case 8:
                        case 10:
                        case 13:
                        case 15:
                        case 17:
                        case 19:
                        case 20:
                        case 22:
                            return product.OtherDepth;
                        case 5:
                        case 7:
                        case 9:
                        case 11:
                        case 21:
                        case 23:
                        case 25:
                        case 27:
                            return product.OtherHeight;
                    }
                    break;

            }
            // Reached for an unrecognised merch style or an orientation outside the listed codes,
            // so callers get a width of zero rather than an exception.
            return 0;
        }

        /// <summary>
        /// proxy to FacingDepth with selection for each Facing Type (cap orientation if indicated)
        /// </summary>
        /// <returns></returns>
        public long CalcDepth()
        {
            // Pallet depth has its own routine and returns before any merchandise-angle handling.
            if (fitting.FittingType == "Pallet")
            {
                return CalcPalletDepth();
            }
            // gondola and pegboard
            // left and lower rear spread, or rear only (gondola can't have two fronts)
            if (fitting.MerchandiseAngle == 9000)
            {
                // The else below binds to the capRearFacings test. With side caps absent (either
                // count zero), depth is the regular rear stack: one facing depth plus (RearFacings
                // - 1) steps of depth plus back separation. Depth 100, separation 5 and 3 rear
                // facings give 100 + 2 × 105 = 310. With cap rear facings, the deeper of the
                // regular and cap stacks is returned. When side caps exist, this block returns
                // nothing and control falls to the next test.
                if (SideCapLinearFacings == 0 || sideCapRearFacings == 0)
                    if (capRearFacings == 0)
                        return FacingDepth() + (RearFacings - 1) * (FacingDepth() + fitting.BackSeparation);
                    else
                        return System.Math.Max(FacingDepth() + (RearFacings - 1) * (FacingDepth() + fitting.BackSeparation),
                            FacingDepth(1) + (CapRearFacings - 1) * (FacingDepth(1) + fitting.BackSeparation));
            }
            // Reached at this angle only when both side cap counts are non-zero, so the deeper of
            // the regular stack and the side cap stack (FacingDepth(2), SideCapRearFacings) is
            // returned.
            if (fitting.MerchandiseAngle == 9000)
            {
                return System.Math.Max(FacingDepth() + (RearFacings - 1) * (FacingDepth() + fitting.BackSeparation),
                            FacingDepth(2) + (SideCapRearFacings - 1) * (FacingDepth(2) + fitting.BackSeparation));
            }
            // back spread, left, or lower (and right) rear spread
            if (SideCapLinearFacings == 0 || sideCapRearFacings == 0)
                return System.Convert.ToInt64((RearFacings - 1) * FacingDepth() / fitting.cosMerchandiseAngle
                + FacingDepth() * fitting.cosMerchandiseAngle) + (RearFacings - 1) * fitting.BackSeparation
                + System.Convert.ToInt64(CalcHeight() * System.Math.Abs(fitting.sinMerchandiseAngle));
            else
            {
                // At other angles each stack is projected: the first facing contributes depth ×
                // cos, and each further facing contributes depth / cos plus back separation.
                // Convert.ToInt64 rounds the trigonometric part to the nearest whole value before
                // the separations are added.
                long s_c = System.Convert.ToInt64((RearFacings - 1) * FacingDepth() / fitting.cosMerchandiseAngle
                + FacingDepth() * fitting.cosMerchandiseAngle) + (RearFacings - 1) * fitting.BackSeparation;
                // The side cap stack is built the same way from FacingDepth(2) and
                // SideCapRearFacings.
                long sc_s = System.Convert.ToInt64((SideCapRearFacings - 1) * FacingDepth(2) / fitting.cosMerchandiseAngle
                + FacingDepth(2) * fitting.cosMerchandiseAngle) + (SideCapRearFacings - 1) * fitting.BackSeparation;
                // The deeper stack gets the same height term as the no-side-cap branch:
                // CalcHeight() times the absolute sine of the merchandise angle, rounded on its
                // own.
                return System.Math.Max(s_c, sc_s) + System.Convert.ToInt64(CalcHeight() * System.Math.Abs(fitting.sinMerchandiseAngle));
            }
        }


        /// <summary>
        /// facing depth when sitting on a gondola shelf only; rear facings
        /// </summary>
        /// <returns></returns>
        public long FacingDepth()
        {
            // Uses the regular orientation and merch style, so it gives the same value as
            // FacingDepth(0).
            return FacingDepth(orientation, merchStyle);
        }

        /// <summary>
        /// facingDepth for specific facing orientation
        /// </summary>
        /// <returns></returns>
        public long FacingDepth(int facingTypeIndex)
        {
            // Index 1 selects the cap settings and 2 the side cap settings. Any other value,
            // including 0 and -1, falls back to the regular orientation and merch style.
            switch (facingTypeIndex)
            {
                case 1:
                    return FacingDepth(capOrientation, capMerchStyle);
                case 2:
                    return FacingDepth(sideCapOrientation, sideCapMerchStyle);
                default:
                    return FacingDepth(orientation, merchStyle);
            }
        }

        /// <summary>
        /// unOriented product depth for specific facing type
        /// </summary>
        /// <returns></returns>
        public long UnOrientedFacingDepth(int facingTypeIndex)
        {
            // Orientation code 4 is passed because in the depth table 4 / 4 = 1 selects the
            // style's plain depth. The result therefore ignores the facing type's actual
            // orientation and keeps only its merch style.
            switch (facingTypeIndex)
            {
                case 1:
                    return FacingDepth(4, capMerchStyle);
                case 2:
                    return FacingDepth(4, sideCapMerchStyle);
                default:
                    return FacingDepth(4, merchStyle);
            }
        }

        /// <summary>
        /// cap facing depth calc 
        /// assume same merch style as regular facings at HFC
        /// </summary>
        /// <returns></returns>
        public long CapFacingDepth()
        {
            // Gives the same value as FacingDepth(1).
            return FacingDepth(capOrientation, capMerchStyle);
        }

        /// <summary>
        /// sideCap facing depth calc 
        /// </summary>
        /// <returns></returns>
        public long SideCapFacingDepth()
        {
            // Gives the same value as FacingDepth(2).
            return FacingDepth(sideCapOrientation, sideCapMerchStyle);
        }

        /// <summary>
        /// facing depth calc - unoriented merchandise depth or height
        /// </summary>
        /// <returns></returns>
        public long FacingDepth(
            int facingOrientation,
            string facingMerchStyle)
        {
            // An unrecognised merch style breaks out and returns 0.
            switch (facingMerchStyle)
            {
                case "Unit":
                    // Codes are grouped in blocks of four by integer division. Groups 0, 1 and 6
                    // (codes 0-7 and 24-27) give depth, groups 2 and 5 (codes 8-11 and 20-23) give
                    // width, and groups 3 and 4 (codes 12-19) give height. Codes from 28 up match
                    // no group, while -1 to -3 truncate to group 0 and give depth.
                    switch (facingOrientation / 4)
                    {
                        case 0:
                        case 1:
                        case 6:
                            return product.Depth;
                        case 2:
                        case 5:
                            return product.Width;
                        case 3:
                        case 4:
                            return product.Height;
                    }
                    break;
                case "Tray":
                    // The grouping is the same as in the unit case, applied to the tray
                    // dimensions.
                    switch (facingOrientation / 4)
                    {
                        case 0:
                        case 1:
                        case 6:
                            return product.TrayDepth;
                        case 2:
                        case 5:
                            return product.TrayWidth;
                        case 3:
                        case 4:
                            return product.TrayHeight;
                    }
                    break;
                case "Case":
                    // The grouping is the same as in the unit case, applied to the case
                    // dimensions.
                    switch (facingOrientation / 4)
                    {
                        case 0:
                        case 1:
                        case 6:
                            return product.CaseDepth;
                        case 2:
                        case 5:
                            return product.CaseWidth;
                        case 3:
                        case 4:
                            return product.CaseHeight;
                    }
                    break;
                case "Other":
                    // The grouping is the same as in the unit case, applied to the "Other"
                    // dimensions.
                    switch (facingOrientation / 4)
                    {
                        case 0:
                        case 1:
                        case 6:
                            return product.OtherDepth;
                        case 2:
                        case 5:
                            return product.OtherWidth;
                        case 3:
                        case 4:
                            return product.OtherHeight;
                    }
                    break;

            }
            // Reached for an unknown style or for a code whose group is not listed.
            return 0;
        }

        /// <summary>
        /// generic facing x value
        /// </summary>
        /// <returns></returns>
        public long FacingX(
            int facingTypeIndex,
            int xIndex)
        {
            // Pallets and unknown fitting types get 0 here, and pallet X comes from PalletFacingX.
            // Shelf-like types pass the facing type on, while bars and both pegboard types place
            // every facing type with the same routine, ignoring facingTypeIndex.
            switch (fitting.FittingType)
            {
                case "Shelf":
                case "Chest":
                case "Table":
                case "Curved Shelf":
                    return ShelfFacingX(facingTypeIndex, xIndex);
                case "Bar":
                    return this.BarFacingX(xIndex);
                case "Pegboard":
                case "Pegboard Multi":
                    return this.PegboardFacingX(xIndex);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// normalRow calc
        /// </summary>
        /// <returns></returns>
        public int PegboardNormalRowX()
        {
            // A hole spacing of zero or less cannot define columns, so -1 is returned before the
            // division below.
            if(fitting.xHoleSeparation <= 0)
                return -1;
            // x0 is the X at which the product hole sits over column 0 of the primary grid:
            // fitting.X plus the hole offset plus half a spacing, minus the product's
            // HoleFromLeft.
            long x0 = fitting.X
                + fitting.xHoleOffset + fitting.xHoleSeparation / 2
                - product.HoleFromLeft;
            // Integer division truncates toward zero. For example, fitting.X 0, offset 10, spacing
            // 25 and HoleFromLeft 20 give x0 = 2, and X = 52 then gives column 2.
            return System.Convert.ToInt32((X - x0) / fitting.xHoleSeparation);
        }

        /// <summary>
        /// if product is moved to any pegboard hole position and the product's hole from left aligned with that hole
        /// </summary>
        /// <returns></returns>
        public long PegboardPositionX(int rowX, bool asNormal)
        {
            // Inverse of PegboardNormalRowX. asNormal picks the primary grid (xHoleOffset,
            // xHoleSeparation) or the second grid (x2HoleOffset, x2HoleSeparation). The result is
            // that grid's x0 plus rowX spacings; with the numbers above, rowX 2 on the primary
            // grid gives 52.
            return (asNormal ? fitting.X + fitting.xHoleOffset + fitting.xHoleSeparation / 2
                        - product.HoleFromLeft : fitting.X + fitting.x2HoleOffset + fitting.x2HoleSeparation / 2
                        - product.HoleFromLeft) + rowX * (asNormal ? fitting.xHoleSeparation : fitting.x2HoleSeparation);
        }

        /// <summary>
        /// based upon minimum width and spacing requirement
        //  does not account for multiple facings per hole
        /// </summary>
        /// <returns></returns>
        public long PegboardFacingX(int xIndex)
        {
            // The first facing, and any index below 1, sits at the position's own X.
            if (xIndex <= 1)
                return X;
            int xPosOffset;
            // On a single-grid pegboard, facings step by whole hole spacings: enough holes to
            // clear FacingWidth(0) plus minimum separation, rounded up. Width 30, separation 5 and
            // spacing 25 give Ceiling(35 / 25) = 2 holes, so facing 3 lands at X + 2 × 2 × 25 = X
            // + 100.
            if (fitting.FittingType == "Pegboard")
            {
                xPosOffset = (int)System.Math.Ceiling((double)(FacingWidth(0) + fitting.MinimumSeparation) / (double)fitting.xHoleSeparation);
                return X + (xIndex - 1) * xPosOffset * fitting.xHoleSeparation;
            }
            // Other pegboard types first choose the grid whose hole rows lie nearer the position,
            // then step by that grid's horizontal spacing.
            if (this.PegboardNormalRow())
            {
                xPosOffset = (int)System.Math.Ceiling((double)(FacingWidth(0) + fitting.MinimumSeparation) / (double)fitting.xHoleSeparation);
                return X + (xIndex - 1) * xPosOffset * fitting.xHoleSeparation;
            }
            else
            {
                // On the second grid, both the hole count and the step use x2HoleSeparation.
                xPosOffset = (int)System.Math.Ceiling((double)(FacingWidth(0) + fitting.MinimumSeparation) / (double)fitting.x2HoleSeparation);
                return X + (xIndex - 1) * xPosOffset * fitting.x2HoleSeparation;
            }
        }

        /// <summary>
        /// determines whether position is in a normal row above/below pegboard's top
        /// must be greater (as inset from top) than the y2 hole offset so that product only covers two holes
        /// not completely obstructs a third 
        /// </summary>
        /// <returns></returns>
        public bool PegboardNormalRow()
        {
            double distFromTop = this.PegboardHoleY();//discretized distance from top removes horizontal overall spread offset
            // Each remainder is the distance to the nearest hole row of that grid, above or below.
            double overlapY0 = System.Math.Abs(System.Math.IEEERemainder(fitting.TopOfFitting - fitting.yHoleOffset - distFromTop,
                fitting.yHoleSeparation));
            // The second grid's row offset is tested against yHoleSeparation as well, so both
            // remainders share the primary vertical spacing.
            double overlapY1 = System.Math.Abs(System.Math.IEEERemainder(fitting.TopOfFitting - fitting.y2HoleOffset - distFromTop,
                fitting.yHoleSeparation));
            // Ties go to the primary grid.
            return overlapY0 <= overlapY1;
        }

        /// <summary>
        /// assumes evenly spread
        /// </summary>
        /// <returns></returns>
        public long BarFacingX(int xIndex)
        {
            long facingWidth = this.FacingWidth(0);
            // A facing narrower than MinimumFacingWidth is padded by half the shortfall on each
            // side, and integer division drops an odd unit. Wider facings get no padding because
            // of the Max with 0.
            long gap = System.Math.Max(0,(fitting.MinimumFacingWidth - facingWidth) / 2);
            // Each step past the first adds width, minimum separation, spread gap and two
            // paddings. Width 40, minimum facing width 50, separation 2 and no spread gap give
            // padding 5, which puts facing 3 at X + 2 × 42 + 4 × 5 = X + 104. Facing 1 is not
            // shifted by its own padding.
            return X
                + (xIndex > 1 ? (xIndex - 1) * (facingWidth + fitting.MinimumSeparation + fitting.spreadFacingsGap) : 0)
                + (2 * xIndex - 2) * gap;
        }

        /// <summary>
        /// place Z position of facings on pallets (palletType: Pallet or PalletPosition)
        /// </summary>
        /// <returns></returns>
        public long PalletFacingZ(
            int facingTypeIndex,
            int xIndex,
            int yIndex,
            int zIndex)
        {
            // A zIndex of 0 or below returns Z + Depth, using the position's own depth.
            if (zIndex <= 0)
                return Z + this.Depth;
            // Cap facings (index 1) take their stack count from sideCapRearFacings, like side
            // caps; only index 0 uses rearFacings. unitDepth follows FacingDepth's index mapping.
            long unitDepth = FacingDepth(facingTypeIndex),
                zCount = (facingTypeIndex == 0 ? rearFacings : sideCapRearFacings);
            // In the Row/Column, Split Column, Split Row and default flows, zIndex equal to the
            // count lands at Z (plus any spread), and zIndex 1 lies farthest from it.
            switch (fitting.Flow)
            {
                case "Row/Column":
                case "Split Column":
                    // The spread applies only when the stack is strictly shorter than Depth.
                    if (zCount * unitDepth + (zCount - 1) * fitting.BackSeparation < Depth)
                    {
                        // The stacked depth and the separations are both taken from Depth to give
                        // the leftover.
                        long  diff = (Depth - zCount * unitDepth - (zCount - 1) * fitting.BackSeparation) / zCount;
                        // Half of one share goes before the nearest facing, and each step adds a
                        // full share. Depth 1000, three facings of 300 and separation 10 leave 80,
                        // which gives a share of 26: zIndex 3 sits at Z + 13 and zIndex 1 at Z +
                        // 685.
                        return Z + (diff / 2 + (zCount - zIndex) * (unitDepth + fitting.BackSeparation + diff));
                    }
                    else
                        return Z + (zCount - zIndex) * (unitDepth + fitting.BackSeparation);
                // Split Row alternates rows. Regular facings on odd yIndex and side caps on even
                // yIndex are pushed back by the other type's full stack depth, so in each row one
                // type starts at Z and the other sits behind it.
                case "Split Row":
                    if (facingTypeIndex == 0)
                    {
                        if (yIndex % 2 == 1)
                        {
                            long offset = sideCapRearFacings * (FacingDepth(2) + fitting.BackSeparation);
                            return Z + offset + (zCount - zIndex) * (unitDepth + fitting.BackSeparation);
                        }
                        else
                            return Z + (zCount - zIndex) * (unitDepth + fitting.BackSeparation);
                    }
                    else
                    {
                        if (yIndex % 2 == 0)
                        {
                            long offset = rearFacings * (FacingDepth(0) + fitting.BackSeparation);
                            return Z + offset + (zCount - zIndex) * (unitDepth + fitting.BackSeparation);
                        }
                        else
                            return Z + (zCount - zIndex) * (unitDepth + fitting.BackSeparation);
                    }
                // Brick flow uses BrickUnit as the cell size. Regular facings are centred in one
                // cell per zIndex, stepping back from Z + Depth: cell 120 and depth 100 give a
                // centring gap of 10, which puts zIndex 2 at Z + Depth - 230.
                case "Brick":
                    if (facingTypeIndex == 0)
                    {
                        long brickHeight = this.BrickUnit;
                        long heightDepth = FacingDepth(0);
                        long facingGap = (brickHeight - heightDepth) / 2;
                        return this.Z + Depth - zIndex * brickHeight + facingGap;
                    }
                    else
                    {
                        // Side caps step two cells per zIndex and a further cell per xIndex.
                        // rowShift adds one cell on even rows when sideCapLinearFacings is 0. With
                        // one side cap linear facing, it adds a cell up to linearFacings and
                        // subtracts a cell beyond linearFacings + 1.
                        long brickWidth = this.BrickUnit;
                        long sideCapDepth = FacingDepth(2);
                        long sideCapGap = (brickWidth - sideCapDepth) / 2;
                        long rowShift = 0;
                        if (yIndex % 2 == 0 && sideCapLinearFacings == 0)
                            rowShift = brickWidth;
                        else if (yIndex % 2 == 0 && sideCapLinearFacings == 1)
                        {
                            if (xIndex <= linearFacings)
                                rowShift = brickWidth;
                            else if (xIndex > linearFacings + 1)
                                rowShift = -brickWidth;
                        }
                        // Two slots skip both the per-xIndex offset and rowShift: the last slot of
                        // odd rows (xIndex 2 × linearFacings + 1) and the first slot of even rows
                        // when side caps exist.
                        if ((xIndex == linearFacings * 2 + 1 && yIndex % 2 == 1)
                            || (yIndex % 2 == 0 && xIndex == 1 && sideCapLinearFacings > 0))
                            return this.Z + Depth - zIndex * 2 * brickWidth + sideCapGap;
                        // Slots past linearFacings count back down, mirroring the first half. With
                        // linearFacings 2, xIndex 3 is offset by 2 cells like xIndex 2, and xIndex
                        // 4 by 1 cell like xIndex 1.
                        if (xIndex > linearFacings)
                            return this.Z + Depth - zIndex * 2 * brickWidth
                                - (linearFacings * 2 - xIndex + 1) * brickWidth + sideCapGap + rowShift;
                        return this.Z + Depth - 2 * brickWidth * zIndex - xIndex * brickWidth + sideCapGap + rowShift;
                    }
                // Pinwheel: zIndex 1 up to the count fills back from Z + Depth. Higher indices
                // restart at Z and pack toward Z + Depth, so one stack can use both ends.
                case "Pinwheel":
                    if (zIndex > zCount)
                        return this.Z + (zIndex - zCount - 1) * (unitDepth + fitting.BackSeparation);
                    else
                        return this.Z + Depth - zIndex * unitDepth - (zIndex - 1) * fitting.BackSeparation;
                default:
                    // Other flows pack from Z with no spread.
                    return Z + (zCount - zIndex) * (unitDepth + fitting.BackSeparation);
            }
        }

        /// <summary>
        /// place X position of facings on pallets
        /// </summary>
        /// <returns></returns>
        public long PalletFacingX(
            int facingTypeIndex,
            int xIndex,
            int yIndex,
            int zIndex)
        {
            // A negative facing type or an xIndex below 1 returns X unchanged.
            if (facingTypeIndex < 0 || xIndex < 1)
                return this.X;
            long facingWidth = this.FacingWidth(facingTypeIndex);
            long cushion;
            long horizontalSpanned;
            long brickHeight, heightDepth, facingGap;
            switch (fitting.Flow)
            {
                case "Block":
                    if (xIndex <= 1)
                        return this.X;
                    // Block flow packs facings from X at width plus minimum separation.
                    return X + (xIndex - 1) * (facingWidth + fitting.MinimumSeparation);
                case "Row/Column":
                case "Split Row":
                    // The row spreads across Width only when its packed length, with separations
                    // between facings only, is strictly less than Width.
                    horizontalSpanned = facingWidth + fitting.MinimumSeparation;
                    int xCount = facingTypeIndex == 0 ? this.linearFacings : sideCapLinearFacings;
                    if (xCount > 0 && horizontalSpanned * xCount - fitting.MinimumSeparation < this.Width)
                    {
                        // A zero facing count would make the division below throw, so the guard is
                        // only met when the count is positive.
                        int count = facingTypeIndex == 0 ? this.linearFacings : sideCapLinearFacings;
                        // Each facing gets an equal share of Width, and the share minus the width
                        // is the cushion, with half of it placed before the first facing. Width
                        // 1000 and four facings of 200 give a cushion of 50, so facing 1 sits at X
                        // + 25 and facing 4 at X + 775.
                        cushion = this.Width / count - facingWidth;
                        return this.X + cushion / 2 + (xIndex - 1) * facingWidth + (xIndex - 1) * cushion;
                    }
                    // Rows that do not fit are packed with minimum separation and can extend past
                    // Width.
                    return X + (xIndex - 1) * (facingWidth + fitting.MinimumSeparation);
                case "Split Column":
                    // Split Column swaps sides row by row. On rows with yIndex not equal to 1 mod
                    // 2, regular facings start after the side cap span; on odd rows, side caps
                    // start after the regular span.
                    if (facingTypeIndex == 0)
                    {
                        if (yIndex % 2 != 1)
                        {
                            long offset = sideCapLinearFacings * (FacingWidth(2) + fitting.MinimumSeparation);
                            // This early return gives the same value as the general formula below
                            // it.
                            if (xIndex <= 1)
                                return this.X +  offset;
                            return this.X + offset + (xIndex - 1) * (facingWidth + fitting.MinimumSeparation);
                        }
                        else
                            return this.X + (xIndex - 1) * (facingWidth + fitting.MinimumSeparation);
                    }
                    else
                    {
                        if (yIndex % 2 == 0)
                            return this.X + (xIndex - 1) * (facingWidth + fitting.MinimumSeparation);
                        long offset = linearFacings * (FacingWidth(0) + fitting.MinimumSeparation);
                        return this.X + offset + (xIndex - 1) * (facingWidth + fitting.MinimumSeparation);
                    }
                case "Brick":
                    if (facingTypeIndex == 0)
                    {
                        // Each regular column occupies two cells in X and is centred in its cell
                        // by facingGap. zIndexAdj then moves the facing by that many further
                        // cells.
                        brickHeight = this.BrickUnit;
                        heightDepth = FacingWidth(0);
                        facingGap = (brickHeight - heightDepth) / 2;
                        // if odd  #,  then first at bottom row and last on top row of each set, all facings in even side cap slots
                        // if even  #,  then none on bottom row in each set, and no sidecap in bottom row
                        // and no sidecap in odd numbered facings
                        //    zIndexAdj is how many positions to shift toward top on left or bottom to right
                        //    these end at bottom row.
                        long zIndexAdj;
                        // The first half of the rear facings (rearFacings / 2 rounded away from
                        // zero) count up from 0, and the rest count down from the end. Three rear
                        // facings on an odd row give offsets 0, 1 and 1 cells for zIndex 1, 2 and
                        // 3.
                        if (zIndex <= (int)(System.Math.Round((double)rearFacings /2, System.MidpointRounding.AwayFromZero)))
                        {
                            zIndexAdj = zIndex - 1;
                            // Even rows move the offset by one cell. The direction depends on
                            // whether side caps are present and whether rearFacings is exactly
                            // twice linearFacings.
                            if (yIndex % 2 == 0 && sideCapLinearFacings == 0
                                && rearFacings != linearFacings * 2 && zIndex != linearFacings)
                                zIndexAdj = zIndexAdj + 1;
                            else if (yIndex % 2 == 0 && sideCapLinearFacings == 0
                                && rearFacings == linearFacings * 2)
                                zIndexAdj = zIndexAdj + 1;
                            else if (yIndex % 2 == 0 && sideCapLinearFacings == 1)
                                zIndexAdj = zIndexAdj - 1;
                        }
                        else
                        {
                            if (rearFacings % 2 == 0)
                                zIndexAdj = rearFacings - zIndex;
                            else
                                zIndexAdj = rearFacings - zIndex + 1;
                            if (yIndex % 2 == 0 && sideCapLinearFacings == 0)
                            {
                                if (rearFacings == linearFacings * 2)
                                    zIndexAdj = zIndexAdj + 1;
                                else
                                    zIndexAdj = zIndexAdj - 1;
                            }
                            else if (yIndex % 2 == 0 && sideCapLinearFacings == 1)
                            {
                                zIndexAdj = zIndexAdj - 1;
                            }
                        }
                        // With a cell of 100, width 80, xIndex 2 and offset 1, the facing sits at
                        // X + 200 + 10 + 100 = X + 310.
                        return this.X + brickHeight * 2 * (xIndex - 1) + facingGap + zIndexAdj * brickHeight;
                    }
                    else
                    {
                        // for alternating sidecap here x is 1,2,3,4,...2n+1, to account for
                        //  sizes of sidecap and separation between them (and gap if gap is equally spread)
                        long brickWidth = this.BrickUnit;
                        long sideCapHeight = this.FacingWidth(2);//height or width of tray depending upon tray configuration
                        // Side caps advance one cell per xIndex and are centred by half of the
                        // cell's spare width.
                        long sideCapGap = (brickWidth - sideCapHeight) / 2;
                        return this.X + brickWidth * (xIndex-1) + sideCapGap;
                    }
                case "Pinwheel":
                    if (yIndex % 2 == facingTypeIndex / 2)//even matches regular and capFacings, odd matches sideCap
                    {
                        // In a row that matches the type, indices up to the count run leftward
                        // from X2, and later indices run rightward from X.
                        int xCountt = facingTypeIndex == 0 ? this.linearFacings : sideCapLinearFacings;
                        if (xIndex > xCountt)
                        {
                            return X + (xIndex - xCountt - 1) * (facingWidth + fitting.MinimumSeparation);
                        }
                        else
                        {
                            // With width 50 and separation 5, xIndex 2 sits at X2 - 100 - 5 = X2 -
                            // 105.
                            return X2 - xIndex * facingWidth - (xIndex - 1) * fitting.MinimumSeparation;
                        }
                    }
                    else
                    {
                        // In a non-matching row the two ends swap: indices up to the count run
                        // from X, and later ones run leftward from X2.
                        int xCountt = facingTypeIndex == 0 ? this.linearFacings : sideCapLinearFacings;
                        if (xIndex > xCountt)
                            return this.X2 - (xIndex - xCountt) * facingWidth -
                                (xIndex - xCountt - 1) * fitting.MinimumSeparation;
                        else
                            return this.X + (xIndex - 1) * (facingWidth + fitting.MinimumSeparation);
                    }
                default:
                    // Unknown flows leave every facing at X.
                    return this.X;
            }
        }

        /// <summary>
        /// determines X coordinate for shelf facings both left and right sidecaps
        /// </summary>
        /// <returns></returns>
        public long ShelfFacingX(
            int facingTypeIndex,
            int xIndex)
        {
            if (facingTypeIndex == 0)
            {//linear facings
                // Regular facings use SqueezedFacingWidth(0) with the same padding and step rule
                // as BarFacingX.
                long         facingWidth = this.SqueezedFacingWidth(0);
                long         gap = System.Math.Max(0, (fitting.MinimumFacingWidth - facingWidth) / 2);
                if (sideCapLinearFacings > 0 && !sideCapToRight)
                {// as without sideCaps, except linear facings start to right of sideCap facings
                    // Side caps on the left push the regular facings right by the side cap block.
                    // The block is the larger of its packed width and sideCapLinearFacings ×
                    // MinimumFacingWidth; two side caps of 30 with separation 4 and minimum width
                    // 40 span Max(64, 80) = 80.
                    long widthSideCaps = sideCapLinearFacings * SqueezedFacingWidth(2)
                        + (sideCapLinearFacings - 1) * (fitting.MinimumSeparation
                        + fitting.spreadFacingsGap);
                    long minWidthSideCaps = sideCapLinearFacings * fitting.MinimumFacingWidth;
                    long spanned = System.Math.Max(widthSideCaps, minWidthSideCaps);
                    return X + spanned + (xIndex > 1 ? (xIndex - 1) * (facingWidth + fitting.MinimumSeparation + fitting.spreadFacingsGap) : 0)
                    + (2 * xIndex - 2) * gap;
                }
                else
                {// as without sideCap facings
                    return X + (xIndex > 1 ? (xIndex - 1) * (facingWidth + fitting.MinimumSeparation + fitting.spreadFacingsGap) : 0)
                    + (2 * xIndex - 2) * gap;
                }
            }
            else
            {// in shelf situation linear sideCap facings have xPosition relative to regular facings (since there are no orientation changes, there is no rear peg or rear depth difference between them)
                if (facingTypeIndex == 2)
                {
                    long         facingWidth = this.SqueezedFacingWidth(2);
                    long        gap = System.Math.Max(0, (fitting.MinimumFacingWidth - facingWidth) / 2);
                    // Side caps to the right start after the regular block, which is measured the
                    // same way from linearFacings and SqueezedFacingWidth(0). Otherwise they start
                    // at X.
                    if (sideCapToRight)
                    {
                        long widthRegularCaps = linearFacings * SqueezedFacingWidth(0)
                            + (linearFacings - 1) * (fitting.MinimumSeparation
                            + fitting.spreadFacingsGap);
                        long minWidthLinearCaps = linearFacings * fitting.MinimumFacingWidth;
                        long spanned = System.Math.Max(widthRegularCaps, minWidthLinearCaps);
                        return X + spanned + (xIndex > 1 ? (xIndex - 1) * (SqueezedFacingWidth(2) + fitting.MinimumSeparation + fitting.spreadFacingsGap) : 0)
                    + (2 * xIndex - 2) * gap;
                    }
                    else
                    {
                        return X + (xIndex > 1 ? (xIndex - 1) * (SqueezedFacingWidth(2) + fitting.MinimumSeparation + fitting.spreadFacingsGap) : 0)
                        + (2 * xIndex - 2) * gap;
                    }
                }
                else
                // capFacingFacings for xIndex and yIndex are counted in despite no X placement
                {
                    // Cap facings always start at X and step by the cap's squeezed width.
                    long         facingWidth = this.SqueezedFacingWidth(1);
                    long        gap = System.Math.Max(0, (fitting.MinimumFacingWidth - facingWidth) / 2);
                    return this.X + (xIndex > 1 ? (xIndex - 1) * (SqueezedFacingWidth(1) + fitting.MinimumSeparation + fitting.spreadFacingsGap) : 0)
                    + (2 * xIndex - 2) * gap;
                }
            }

        }

        /// <summary>
        /// bottom Y value of facing
        /// </summary>
        /// <returns></returns>
        public long FacingY(
            int facingTypeIndex,
            int yIndex)
        {
            // Defaults to zIndex 0 and front placement.
            return FacingY(facingTypeIndex, yIndex, 0,true);
        }

        /// <summary>
        /// bottom Y value of facing
        /// with asFront - does toTopYOffset if chest is in back to back mode
        /// also can produce bottom of back fitting false for asFrontFacing
        /// </summary>
        /// <returns></returns>
        public long FacingY(
            int facingTypeIndex,
            int yIndex,
            int zIndex,
            bool asFrontFacing)
        {
            // Only shelf, table and curved shelf use asFrontFacing. Chests use the facing type and
            // row only, bars use zIndex only, and pegboards send a negative facing type to
            // PegboardLabelY.
            switch (fitting.FittingType)
            {
                case "Shelf":
                case "Table":
                case "Curved Shelf":
                    if (!asFrontFacing)
                        return ShelfFacingYBack(facingTypeIndex, yIndex, zIndex);
                    else
                        return ShelfFacingYFront(facingTypeIndex, yIndex, zIndex);
                case "Chest":
                    return ChestFacingY(facingTypeIndex, yIndex);
                case "Bar":
                    return this.BarFacingY(zIndex);
                case "Pegboard":
                case "Pegboard Multi":
                    if (facingTypeIndex < 0)
                        return PegboardLabelY();
                    return PegboardFacingY(yIndex, zIndex);
                case "Pallet":
                    return PalletFacingY(facingTypeIndex, yIndex);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// generic facing z value for left end peg on back of true gondola
        /// </summary>
        /// <returns></returns>
        public long FacingZ(
            int facingTypeIndex,
            int yIndex,
            int zIndex)
        {
            // Pallets and unknown types give 0; pallet Z comes from PalletFacingZ.
            switch (fitting.FittingType)
            {
                case "Shelf":
                case "Curved Shelf":
                    return this.ShelfFacingZ(facingTypeIndex, yIndex, zIndex);
                case "Chest":
                    // Chests pass the stack count belonging to the facing type, so ChestFacingZ
                    // can order or centre that stack. Type -1 returns Z.
                    switch (facingTypeIndex)
                    {
                        case -1:
                            return this.Z;
                        case 1:
                            return this.ChestFacingZ(facingTypeIndex, zIndex, capRearFacings);
                        case 2:
                            return this.ChestFacingZ(facingTypeIndex, zIndex, sideCapRearFacings);
                        default:
                            return this.ChestFacingZ(facingTypeIndex, zIndex, rearFacings);
                    }
                case "Table":
                    return this.TableFacingZ(facingTypeIndex, zIndex);
                case "Bar":
                case "Pegboard":
                case "Pegboard Multi":
                    // Bars and both pegboard types ignore the facing type and yIndex, and
                    // BarFacingZ always uses the regular facing depth.
                    return this.BarFacingZ(zIndex);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// regular facing for left peg on rear depth for right peg on true gondola, sidecap facing for sideCapTo Right
        /// </summary>
        /// <returns></returns>
        public long TableFacingZ(int facingTypeIndex, int zIndex)
        {
            // Uses the position's own Z and Depth, not the fitting's dimensions.
            long         maxZ = this.Z + this.Depth;
            long        facingDepth = this.FacingDepth(facingTypeIndex);
            // Facings fill backward from the front of the position. Separation is subtracted, so
            // facings step by depth plus separation; for example depth 40 and separation 5 puts
            // facing 3 at maxZ - 130.
            return maxZ - facingDepth * zIndex - (zIndex - 1) * fitting.BackSeparation;
        }

        /// <summary>
        /// for pegboard or bar, bar may be angled
        /// </summary>
        /// <returns></returns>
        public long BarFacingZ(int zIndex)
        {
            long         maxZ;
            long         facingDepth = this.FacingDepth(0);
            // Unangled arms add the full arm depth, less ZOffset, to fitting.Depth. Angled arms
            // project that length by cosArmAngle, and the long cast truncates the result.
            if (fitting.ArmAngle == 0)
                maxZ = fitting.Depth + fitting.ArmDepth - fitting.ZOffset;
            else
                maxZ = fitting.Depth + (long)((fitting.ArmDepth - fitting.ZOffset) * fitting.cosArmAngle);
            // Facings stack back from maxZ. Fitting depth 0, arm 300, offset 20, facing depth 50
            // and separation 5 give maxZ 280, zIndex 1 at 230 and zIndex 2 at 175.
            return maxZ - facingDepth - (zIndex - 1) * (facingDepth + fitting.BackSeparation);
        }

        /// <summary>
        /// z depth of chest facing class
        /// </summary>
        /// <returns></returns>
        public long ChestFacingsDepth(int facingTypeIndex, int zIndex)
        {
            // Returns the depth spanned by zIndex facings of one type, using the same spacing
            // rules as ChestFacingZ.
            long         facingDepth = this.FacingDepth(facingTypeIndex);
            // One facing, or a zIndex below 2, spans a single facing depth.
            if (zIndex < 2)
                return facingDepth;
            if (fitting.ZFlow == "Facings" && fitting.Flow != "Manual")
            {
                // The leftover inside the walls is split into zIndex + 1 equal gaps and clamped at
                // 0. Depth 600, walls of 50 each, three facings of 100 and separation 10 leave
                // 180, which gives a gap of 45 and a total of 100 + 2 × 155 = 410.
                long gap = System.Math.Max(0 ,(fitting.Depth - fitting.BackWall - fitting.FrontWall
                    - zIndex * facingDepth - (zIndex - 1) * fitting.BackSeparation) / (zIndex + 1));
                return facingDepth + (zIndex - 1) * (facingDepth + fitting.BackSeparation + gap);
            }
            else if (fitting.ZFlow == "Facings")
            {
                // Manual flow with Facings spacing fills the whole position Depth.
                return Depth;
            }
            return facingDepth + (zIndex - 1) * (facingDepth + fitting.BackSeparation);
        }

        /// <summary>
        /// origin Z of chest facings
        /// </summary>
        /// <returns></returns>
        public long ChestFacingZ(int facingTypeIndex, int zIndex, int zCount)
        {
                
            long         facingDepth = this.FacingDepth(facingTypeIndex),
                gap;
            // Manual flow measures from the position's Z; the other ZFlow values below measure
            // from fitting.Depth and the wall values instead.
            if (fitting.Flow == "Manual")// manual
            {
                if (fitting.ZFlow == "Facings")
                {
                    // A single facing has no gap, which also keeps the division below from
                    // dividing by zero. Otherwise the Depth left over after the facings is split
                    // between them, so the last facing ends at Z + Depth.
                    if (zCount == 1)
                        gap = 0;
                    else gap = (Depth - facingDepth * zCount) / (zCount - 1);
                    return Z + (zIndex - 1) * (facingDepth + gap);
                }
                else return Z + (zIndex - 1) * (facingDepth + fitting.BackSeparation);
            }
            switch (fitting.ZFlow)
            {
                case "Front to Back":
                    // zIndex 1 ends at fitting.Depth - FrontWall, and later facings step back by
                    // depth plus separation.
                    return fitting.Depth - fitting.FrontWall
                       - facingDepth * zIndex - fitting.BackSeparation * (zIndex - 1);
                case "Back to Front":
                    // zIndex equal to the count sits on BackWall, and lower indices step away from
                    // it.
                    return fitting.BackWall + (facingDepth + fitting.BackSeparation) * (zCount - zIndex);
                case "Spread Even":
                    // The block is centred between BackWall and fitting.Depth - FrontWall, and
                    // each half is truncated by its own integer division. Walls of 50, depth 600,
                    // three facings of 100 and separation 10 give a centre of 300, with zIndex 1
                    // at 360 and zIndex 3 at 140.
                    return fitting.BackWall / 2 + fitting.Depth / 2 - fitting.FrontWall / 2
                        + zCount * facingDepth / 2 + (zCount - 1) * fitting.BackSeparation / 2
                        - zIndex * facingDepth - (zIndex - 1) * fitting.BackSeparation;
                case "Facings":
                    // A single facing is centred between the walls.
                    if (zCount < 2)
                        return fitting.BackWall / 2 + fitting.Depth / 2 - fitting.FrontWall / 2 - facingDepth / 2;
                    // The gap is the same as in ChestFacingsDepth; it is added to every separation
                    // while the block stays centred.
                    gap = System.Math.Max(0, (fitting.Depth - fitting.BackWall - fitting.FrontWall
                        - zCount * facingDepth - (zCount - 1) * fitting.BackSeparation) / (zCount + 1));
                    return fitting.BackWall / 2 + fitting.Depth / 2 - fitting.FrontWall / 2
                        + zCount * facingDepth / 2 + (zCount - 1) * (fitting.BackSeparation + gap) / 2
                        - zIndex * facingDepth - (zIndex - 1) * (fitting.BackSeparation + gap);
                default:
                    // Unrecognised ZFlow values behave like Front to Back.
                    return fitting.Depth - fitting.FrontWall
                        - facingDepth * zIndex - fitting.BackSeparation * (zIndex - 1);
            }
        }

        /// <summary>
        /// total facings Depth is project in plane orthogonal to shelf swept depth
        /// Z of facingTypeIndex != 0 does account for rear facings element (regular facings), z of satellites is z of dominant anchor device
        /// </summary>
        /// <returns></returns>
        public long ShelfFacingZ(
            int facingTypeIndex,
            int yIndex,
            int zIndex)
        {
            // special case where plane of back is normal to shelf (e.g. wire baskets)
            if (fitting.AngleDown == 0 && fitting.MerchandiseAngle == 9000)
                return System.Math.Max(0, fitting.Depth - fitting.ZOffset 
                    - zIndex * this.FacingDepth(facingTypeIndex)
                    - (zIndex - 1) * fitting.BackSeparation);

            if (fitting.AngleDown == 0)// horizontal shelves
            {
                // On horizontal shelves, type -1 returns fitting.Depth - ZOffset with no stack
                // subtracted.
                if (facingTypeIndex == -1)
                    return fitting.Depth - fitting.ZOffset;
                long
                        facingDepth = this.FacingDepth(facingTypeIndex);
                // Depth is projected by cos of the fitting's merchandise angle, as in the row
                // offset below.
                double
                        zDist = facingDepth * fitting.cosMerchandiseAngle + (zIndex - 1) * (facingDepth / fitting.cosMerchandiseAngle + fitting.BackSeparation);
                // Row 1 subtracts only the projected stack depth. Higher rows also subtract sin ×
                // (the rows below scaled by 1/cos, less FacingTypeNest). Both clamp at 0, and
                // Convert.ToInt64 rounds to the nearest value.
                if (yIndex == 1)
                    return System.Math.Max(0, fitting.Depth - fitting.ZOffset - System.Convert.ToInt64(zDist));
                else
                {
                    double yOffset = fitting.sinMerchandiseAngle
                        * ((yIndex - 1) * this.FacingHeight(facingTypeIndex) / fitting.cosMerchandiseAngle - this.FacingTypeNest(facingTypeIndex));
                    return System.Math.Max(0, fitting.Depth - fitting.ZOffset - System.Convert.ToInt64(zDist + yOffset));
                }
            }
            else if (fitting.MerchandiseAngle == 9000 && fitting.AngleDown > 0)// merchandise normal to angled shelf case
            {
                double yOffset;
                // Cap rows sit on top of the full regular stack. Their height offset starts with
                // verticalFacings regular heights, less one nest when more than one is stacked.
                if (facingTypeIndex == 1)
                {
                    yOffset = verticalFacings * FacingHeight(0) - (verticalFacings > 1 ? FacingTypeNest(0) : 0)
                        + FacingHeight(1) * (yIndex - 1) - (yIndex > 1 ? FacingTypeNest(1) : 0);
                }
                else
                {
                    yOffset = FacingHeight(facingTypeIndex) * (yIndex - 1) - (yIndex > 1 ? FacingTypeNest(facingTypeIndex) : 0);
                }
                // The flat remaining depth is rotated by the down angle: cos × depth plus sin ×
                // (fitting.Height + YOffset + row offset), clamped at 0.
                double tempDepth = (fitting.Depth - fitting.ZOffset - zIndex * FacingDepth(facingTypeIndex) - (zIndex - 1) * fitting.BackSeparation)
                        * fitting.cosAngleDown + fitting.sinAngleDown * (fitting.Height + fitting.YOffset + yOffset);
                return System.Math.Max(0, System.Convert.ToInt64(tempDepth));
            }
            else if (fitting.MerchandiseAngle == 9000 && fitting.AngleDown < 0)// merchandise normal to angled shelf case
            {
                double yOffset;
                if (facingTypeIndex == 1)
                {
                    yOffset = verticalFacings * FacingHeight(0) - (verticalFacings > 1 ? FacingTypeNest(0) : 0)
                        + FacingHeight(1) * (yIndex - 1) - (yIndex > 1 ? FacingTypeNest(1) : 0);
                }
                else
                {
                    yOffset = FacingHeight(facingTypeIndex) * (yIndex - 1) - (yIndex > 1 ? FacingTypeNest(facingTypeIndex) : 0);
                }
                // Same as the positive-angle case, except fitting.Height is left out of the sine
                // term.
                double tempDepth = (fitting.Depth - fitting.ZOffset - zIndex * FacingDepth(facingTypeIndex) - (zIndex - 1) * fitting.BackSeparation)
                        * fitting.cosAngleDown + fitting.sinAngleDown * (fitting.YOffset + yOffset);
                return System.Math.Max(0, System.Convert.ToInt64(tempDepth));
            }
            else// general merchandiseAngle/shelfAngle case
            {
                double zDist, yOffset;
                long facingDepth = this.FacingDepth(facingTypeIndex);
                // Type -1 uses ZOffset alone, reduced by the tilted facing's footprint when
                // MerchandiseAngle is above 9000.
                if (facingTypeIndex == -1)
                {
                    if (fitting.MerchandiseAngle > 9000)
                        zDist = fitting.ZOffset - facingDepth * fitting.sinMerchandiseAngle * fitting.sinAngleDown / fitting.cosAngleDown;
                    else
                        zDist = fitting.ZOffset;
                }
                else
                {
                    // The stack depth is built as on horizontal shelves, plus the same footprint
                    // term when MerchandiseAngle is below 9000.
                    zDist = fitting.ZOffset + fitting.cosMerchandiseAngle * facingDepth + (zIndex > 1 ? (zIndex - 1) * (facingDepth / fitting.cosMerchandiseAngle + fitting.BackSeparation) : 0);
                    if (fitting.MerchandiseAngle < 9000)
                        zDist += facingDepth * fitting.sinMerchandiseAngle * fitting.sinAngleDown / fitting.cosAngleDown;
                }
                double tempDepth;
                // zDist is measured from fitting.Depth and then rotated as in the 9000 cases. Only
                // rows above 1 are clamped at 0.
                if (fitting.AngleDown > 0)
                {
                    if (yIndex <= 1)
                    {
                        tempDepth = fitting.cosAngleDown * (fitting.Depth - zDist) + fitting.sinAngleDown * (fitting.Height + fitting.YOffset);
                        return System.Convert.ToInt64(tempDepth);
                    }
                    else
                    {
                        yOffset = (yIndex - 1) * FacingHeight(facingTypeIndex) / fitting.cosMerchandiseAngle - FacingTypeNest(facingTypeIndex);
                        tempDepth = fitting.cosAngleDown * (fitting.Depth - zDist) + fitting.sinAngleDown * (fitting.Height + fitting.YOffset)
                            + sinAngleDown * yOffset;
                        return System.Math.Max(0, System.Convert.ToInt64(tempDepth));
                    }
                }
                else// negative angle down
                {
                    if (yIndex <= 1)
                    {
                        // With a negative down angle, fitting.Height is left out of the sine term,
                        // as in the earlier negative case.
                        tempDepth = fitting.cosAngleDown * (fitting.Depth - zDist) + fitting.sinAngleDown * fitting.YOffset;
                        return System.Convert.ToInt64(tempDepth);
                    }
                    else
                    {
                        yOffset = (yIndex - 1) * FacingHeight(facingTypeIndex) / fitting.cosMerchandiseAngle - FacingTypeNest(facingTypeIndex);
                        tempDepth = fitting.cosAngleDown * (fitting.Depth - zDist) + fitting.sinAngleDown * fitting.YOffset
                            + sinAngleDown * yOffset;
                        return System.Math.Max(0, System.Convert.ToInt64(tempDepth));
                    }


                }
            }
        }


    }


}
