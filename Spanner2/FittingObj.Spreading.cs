/*
 * Places a fitting's positions along its width and then fills each one back and up with as many
 * facings as fit. The manual, left-to-right and right-to-left passes share one pattern for each
 * position: set its angle, work out a depth range and vertical band from AngleDown, set its box,
 * then push it sideways past any obstructing point of sale that overlaps that box and that
 * PhysicalObjectsClash confirms. MerchandiseCurvedShelf picks a pass from the flow string, then
 * runs SpreadShelfPositionsBackandUp, then recomputes curved facings and drawings. The horizontal
 * pass must come first because the back-and-up step tests clashes at each position's new X and
 * width.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;

namespace Spanner2
{
    public partial class FittingObj : PhysicalObj, INotifyPropertyChanged
    {
        /// <summary>
        /// Keeps each position's current X except for pushes to the right, handling positions in
        /// list order so each check uses the already adjusted position before it. The spread gap
        /// fields are zeroed so that no even spacing is applied.
        /// </summary>
        public void SpreadPositionsManual()
        {
            spreadEvenGapBetweenPositions = 0;
            spreadFacingsGap = 0;
            // Only points of sale that have an encapsulate box and that obstruct are considered,
            // and the list is built once per call.
            List<PointOfSaleObj> obstacles = Planogram.PointsOfSale.Where(ps => ps.encapsulate != null && ps.Obstructs).ToList();
            // Left to Right (Manual)------------------------------------------------------------------------------------------------
            for (int p = 0; p < Positions.Count(); p++)
            {
                // The position's angle is the fitting's AngleDown minus MerchandiseAngle, offset
                // by 9000, and it is written only when it differs.
                if (Positions[p].AngleDown != AngleDown - MerchandiseAngle + 9000)
                {
                    Positions[p].AngleDown = AngleDown - MerchandiseAngle + 9000;
                }
                Positions[p].SetSqueezeFacingTo(1);
                // Two lower bounds on X come from the previous position and are applied in turn:
                // its right edge plus minimumSeparation, then its centre plus half of
                // minimumFacingWidth. The first position is never moved by them. Example: previous
                // X2 120, MidX 70, minimumSeparation 5 and minimumFacingWidth 40 require X of at
                // least 125, and 125 already meets the 90 from the centre rule.
                if (p>0 && Positions[p].X < Positions[p - 1].X2 + minimumSeparation)
                {
                    Positions[p].Set_x(Positions[p - 1].X2 + minimumSeparation);
                }
                if (p > 0 && Positions[p].X < Positions[p - 1].MidX + minimumFacingWidth / 2)
                {
                    Positions[p].Set_x(Positions[p - 1].MidX + minimumFacingWidth / 2);
                }

                long d = Positions[p].FacingDepth();
                long h = Positions[p].FacingHeight();
                long lowY;
                long pZ2, pZ;
                // fittingType has only a default branch, so every fitting type uses the same
                // geometry.
                switch (fittingType)
                {
                    default:
                        // lowY, pZ2 and pZ are the bottom of the vertical band and the back and
                        // front Z of the facing, used for the obstacle test. On a flat fitting the
                        // band starts at TopOfFitting and the facing's back sits at Depth -
                        // zOffset. On a tilted fitting these values are projected through
                        // sinAngleDown and cosAngleDown.
                        if (AngleDown == 0)
                        {
                            lowY = TopOfFitting;
                            pZ2 = Depth - zOffset;
                            pZ = pZ2 - d;
                        }
                        else if (AngleDown > 0)
                        {
                            lowY = Y - Convert.ToInt64(sinAngleDown * (Depth - zOffset) - cosAngleDown * Height);
                            pZ2 = Convert.ToInt64((Depth - zOffset) * cosAngleDown + h * sinAngleDown);
                            pZ = pZ2 - Convert.ToInt64(d * cosAngleDown + h * sinAngleDown);
                        }
                        else
                        {
                            lowY = TopOfFitting - Convert.ToInt64(sinAngleDown * (Depth - zOffset));
                            pZ2 = Convert.ToInt64((Depth - zOffset) * cosAngleDown + Height * sinAngleDown);
                            pZ = pZ2 - Convert.ToInt64(d * cosAngleDown + h * sinAngleDown);
                        }
                        // With a positive angle the band grows taller by the sine term across the
                        // facing depth. With a negative angle the bottom of the band is shifted by
                        // that term instead.
                        if (AngleDown > 0)
                        {
                            h = h + Convert.ToInt64(sinAngleDown * d);
                        }
                        else if (AngleDown < 0)
                        {
                            lowY = lowY + Convert.ToInt64(sinAngleDown * d);
                        }
                        // Y and Z come from the position's one-facing helpers, not from lowY or
                        // pZ.
                        Positions[p].Set_y(Positions[p].ShelfFacingYBack(0,1,1));
                        Positions[p].Set_z(Positions[p].FacingZ(0, 1, 1));
                        Positions[p].Set_height(h);
                        Positions[p].Set_width(Positions[p].CalcWidth());
                        Positions[p].Set_depth(d);
                        // pHlf is the midpoint of the band, so an obstacle counts only if it
                        // reaches into the lower half of the band.
                        long pHlf = lowY + h / 2;                     

                        // This is a deferred LINQ query, so each Count or Min reruns it against
                        // the current Positions[p].X and X2. That lets the loop see the moved
                        // position. A box overlap on all three axes must pass before
                        // PhysicalObjectsClash is called.
                        IEnumerable<PointOfSaleObj> obsts = obstacles.Where(ps => ps.encapsulate.X < Positions[p].X2 && ps.encapsulate.X2 > Positions[p].X && ps.encapsulate.Y < pHlf && ps.encapsulate.Y2 > lowY
                           && ps.encapsulate.Z < pZ2 && ps.encapsulate.Z2 > pZ && Planogram.PhysicalObjectsClash(Positions[p], ps));
                        // Each pass moves the position to the smallest X2 among the obstacles it
                        // still clashes with, stepping right past them one at a time. After 100
                        // moves the loop stops even if a clash remains.
                        for(int i=0; obsts.Count()>0 && i < 100; i++)
                        {
                            Positions[p].Set_x(obsts.Min(obj => obj.X2));
                        }
                        break;
                }                                                             
            }
        }

        /// <summary>
        /// Applies the squeeze and packs positions from the left edge plus edgeSeparation and
        /// xOffset. It returns the space left before X2 - edgeSeparation, which is negative if the
        /// positions overrun. Example: X 0, X2 300, edgeSeparation 10, two positions 100 wide,
        /// minimumSeparation 5 and no gaps move runningX from 10 to 115 to 220, so the method
        /// returns 70. The spread gap fields are read but not reset here.
        /// </summary>
        public long SpreadPositionsLeftToRight(long squeeze, long xOffset)
        {
            // runningX is the left edge where the next position will be placed.
            long runningX = X + edgeSeparation + xOffset;
            long lowY;
            List<PointOfSaleObj> obstacles = Planogram.PointsOfSale.Where(ps => ps.encapsulate != null && ps.Obstructs).ToList();
            // Left to Right------------------------------------------------------------------------------------------------
            SqueezePositions(squeeze);
            foreach (PositionObj position in Positions)
            {
                if (position.AngleDown != AngleDown - MerchandiseAngle + 9000)
                {
                    position.AngleDown = AngleDown - MerchandiseAngle + 9000;
                }
                // w uses the side-cap facing width (type 2) when the position has side caps and
                // SideCapToRight is false; otherwise it uses the main facing width. wTotal is the
                // full width of the position.
                long w = position.SideCapLinearFacings > 0 && !position.SideCapToRight ? position.FacingWidth(2) : position.FacingWidth();
                long wTotal = position.CalcWidth();
                long d = position.FacingDepth();
                long h = position.FacingHeight();
                long pZ2, pZ;
                switch (fittingType)
                {
                    default:
                         if (AngleDown == 0)
                        {
                            lowY = TopOfFitting;
                            pZ2 = Depth - zOffset;
                            pZ = pZ2 - d;
                        }
                        else if (AngleDown > 0)
                        {
                            lowY = Y - Convert.ToInt64(sinAngleDown * (Depth - zOffset) - cosAngleDown * Height);
                            pZ2 = Convert.ToInt64((Depth - zOffset) * cosAngleDown + h * sinAngleDown);
                            pZ = pZ2 - Convert.ToInt64(d * cosAngleDown + h * sinAngleDown);
                        }
                        else
                        {
                            lowY = TopOfFitting - Convert.ToInt64(sinAngleDown * (Depth - zOffset));
                            pZ2 = Convert.ToInt64((Depth - zOffset) * cosAngleDown + Height * sinAngleDown);
                            pZ = pZ2 - Convert.ToInt64(d * cosAngleDown + h * sinAngleDown);
                        }
                        if (AngleDown > 0)
                        {
                            h = h + Convert.ToInt64(sinAngleDown * d);
                        }
                        else if (AngleDown < 0)
                        {
                            lowY = lowY + Convert.ToInt64(sinAngleDown * d);
                        }
                        // A facing narrower than minimumFacingWidth shifts the position right by
                        // the shortfall. Example: w 30 with a minimum of 40 adds 10.
                        if (w < minimumFacingWidth) runningX += minimumFacingWidth - w;
                        long pX2 = runningX + wTotal;
                        long pHlf = lowY + h / 2;
                        position.Set_x(runningX);
                        position.Set_y(position.ShelfFacingYBack(0, 1, 1));
                        position.Set_z(position.FacingZ(0, 1, 1));
                        // Height and depth are set from the facing values. The angle-adjusted h
                        // only sizes the obstacle band.
                        position.Set_height(position.FacingHeight());
                        position.Set_width(wTotal);
                        position.Set_depth(position.FacingDepth());
                        // The query captures runningX and pX2, and the loop below updates both, so
                        // each re-evaluation tests the new span. Each clash moves the position to
                        // the smallest obstacle X2, up to 100 times.
                        IEnumerable<PointOfSaleObj> obsts = obstacles.Where(ps => ps.encapsulate.X < pX2 && ps.encapsulate.X2 > runningX && ps.encapsulate.Y < pHlf && ps.encapsulate.Y2 > lowY
                           && ps.encapsulate.Z < pZ2 && ps.encapsulate.Z2 > pZ && Planogram.PhysicalObjectsClash(position, ps));
                        for (int i = 0; obsts.Count() > 0 && i < 100; i++)
                        {
                            runningX = obsts.Min(obj => obj.X2);
                            pX2 = runningX + wTotal;
                            position.Set_x(runningX);
                        }
                        // The advance is at least minimumFacingWidth for each main and side-cap
                        // linear facing, even when wTotal is smaller, plus the separation and both
                        // spread gaps. Example: wTotal 70 with 2 facings and a minimum of 40
                        // advances 80 before gaps.
                        runningX = runningX + Math.Max(wTotal,(position.LinearFacings + position.SideCapLinearFacings) * minimumFacingWidth) + minimumSeparation + spreadEvenGapBetweenPositions + spreadFacingsGap;
                        break;
                }
            }
            return (X2 - edgeSeparation - runningX);
        }

        /// <summary>
        /// Mirrors the left-to-right pass from the right edge minus edgeSeparation. runningX is the
        /// right edge for the next position, obstacles push a position left, and the spread gaps
        /// are cleared and never added.
        /// </summary>
        public long SpreadPositionsRightToLeft(long squeeze) // Right to Left
        {
            long runningX = X + Width- edgeSeparation;
            long lowY;
            spreadEvenGapBetweenPositions = 0;
            spreadFacingsGap = 0;
            List<PointOfSaleObj> obstacles = Planogram.PointsOfSale.Where(ps => ps.encapsulate != null && ps.Obstructs).ToList();
            SqueezePositions(squeeze);
            // Reversing a copy processes the rightmost position first and leaves the Positions
            // order unchanged.
            List <PositionObj> positions = Positions.ToList();
            positions.Reverse();
            foreach (PositionObj position in positions)
            {
                if (position.AngleDown != AngleDown - MerchandiseAngle + 9000)
                {
                    position.AngleDown = AngleDown - MerchandiseAngle + 9000;
                }
                // Here the side-cap width is used when SideCapToRight is true, and a narrow facing
                // shifts runningX left by the shortfall.
                long w = position.SideCapLinearFacings > 0 && position.SideCapToRight ? position.FacingWidth(2) : position.FacingWidth();
                long wTotal = position.CalcWidth();
                long d = position.FacingDepth();
                long h = position.FacingHeight();
                long pZ2, pZ;
                switch (fittingType)
                {
                    default:
                        if (AngleDown == 0)
                        {
                            lowY = TopOfFitting;
                            pZ2 = Depth - zOffset; 
                            pZ = pZ2 - d;
                        }
                        else if (AngleDown > 0)
                        {
                            lowY = Y - Convert.ToInt64(sinAngleDown * (Depth - zOffset) - cosAngleDown * Height);
                            pZ2 = Convert.ToInt64((Depth - zOffset) * cosAngleDown + h * sinAngleDown);
                            pZ = pZ2 - Convert.ToInt64(d * cosAngleDown + h * sinAngleDown);
                        }
                        else
                        {
                           lowY = TopOfFitting - Convert.ToInt64(sinAngleDown * (Depth - zOffset));
                            pZ2 = Convert.ToInt64((Depth - zOffset) * cosAngleDown + Height * sinAngleDown);
                            pZ = pZ2 - Convert.ToInt64(d * cosAngleDown + h * sinAngleDown);
                        }
                        if (AngleDown > 0)
                        {
                            h = h + Convert.ToInt64(sinAngleDown * d);
                        }
                        else if (AngleDown < 0)
                        {
                            lowY = lowY + Convert.ToInt64(sinAngleDown * d);
                        }
                        if (w < minimumFacingWidth) runningX -= minimumFacingWidth- w;
                        long pX = runningX - wTotal;
                        long pHlf = lowY + h / 2;
                        position.Set_x(pX);
                        position.Set_y(position.ShelfFacingYBack(0, 1, 1));
                        position.Set_z(position.FacingZ(0, 1, 1));
                        position.Set_height(position.FacingHeight());
                        position.Set_width(wTotal);
                        position.Set_depth(position.FacingDepth());

                        IEnumerable<PointOfSaleObj> obsts = obstacles.Where(ps => ps.encapsulate.X < runningX && ps.encapsulate.X2 > pX && ps.encapsulate.Y < pHlf && ps.encapsulate.Y2 > lowY
                           && ps.encapsulate.Z < pZ2 && ps.encapsulate.Z2 > pZ && Planogram.PhysicalObjectsClash(position, ps));
                        // Each clash moves the position so its right edge meets the largest
                        // obstacle X, up to 100 times.
                        for (int i = 0; obsts.Count() > 0 && i < 100; i++)
                        {
                            runningX = obsts.Max(obj => obj.X);
                            pX = runningX - wTotal;
                            position.Set_x(pX);
                        }
                        // Steps left by the same minimum-width rule as the left pass, adding only
                        // minimumSeparation.
                        runningX = runningX - Math.Max(wTotal, (position.LinearFacings + position.SideCapLinearFacings) * minimumFacingWidth) - minimumSeparation;
                        break;
                }
            }
            return (X2 - edgeSeparation- runningX);
        }

        /// <summary>
        /// Does nothing while App.suppress is set or when there are no positions. A flow value not
        /// listed here leaves X unchanged but still runs the back-and-up fill. The closing loop
        /// recomputes curved-shelf facings and refreshes the drawings for every position.
        /// </summary>
        public void MerchandiseCurvedShelf()
        {
            if (!Planogram.Doc.App.suppress && Positions.Count > 0)
            {
                switch (flow)
                {
                    case "Left to Right":
                        SpreadPositionsLeftToRight();
                        break;
                    case "Right to Left":
                        SpreadPositionsRightToLeft();
                        break;                    
                    case "Spread Even":
                        SpreadPositionsEven();
                        break;
                    case "Facings":
                        SpreadFacingsEven();
                        break;
                    case "Manual":
                        SpreadPositionsManual();
                        break;
                }
                SpreadShelfPositionsBackandUp();
                foreach (PositionObj position in this.Positions) {
                    position.CalculateCurvedShelfFacings();
                    position.UpdateDrawingsMerch();
                }
            }
        }

        /// <summary>
        /// For each position, resets the stacked and side-cap counts, then grows rear, side-cap
        /// rear, vertical, side-cap vertical and cap facings one step at a time. Rear growth is
        /// tested against bays overlapping the position's X range and obstructing points of sale
        /// that straddle its right edge. Other fittings are added only before the height searches.
        /// </summary>
        public void SpreadShelfPositionsBackandUp() // Back and Up
        {
            foreach (PositionObj position in this.Positions)
            {
                position.CallPropertyChanged("X");
                position.CallPropertyChanged("Width");
                position.Set_verticalFacings(1);
                position.Set_sideCapRearFacings(0);
                position.Set_sideCapVerticalFacings(0);
                int r = 1;
                List<PhysicalObj> wallsAndFittings = Planogram.Bays.Where(b => b.X2 > position.X && b.X < position.X2).Select(b => (PhysicalObj)b).ToList();
                wallsAndFittings.AddRange(Planogram.PointsOfSale.Where(ps => ps.Obstructs && ps.X2 > position.X2 && ps.X < position.X2));
                long d = position.FacingDepth(0);
                bool clash = false;
                // Tries r+1 rows, whose depth d + r*(d + backSeparation) must respect MaxBack and
                // maxMerchDepth (0 means no limit for both) and stay strictly under Depth -
                // zOffset. Example: d 100, backSeparation 10, usable depth 400 and no limits test
                // 210, then 320, then 430, so the search stops at 3 rows.
                while ((r + 1 <= position.MaxBack || position.MaxBack == 0) && ((d + r * (d + backSeparation) <= maxMerchDepth || maxMerchDepth == 0) && (d + r * (d + backSeparation) < (Depth - zOffset)) && !clash))
                {
                    position.Set_rearFacings(r + 1);
                    position.Set_depth(position.CalcDepth());
                    clash = wallsAndFittings.Any(obj => Planogram.PhysicalObjectsClash(obj, position));
                    if (!clash) r++;
                }
                // A clash leaves rear facings set to the rejected r+1, so r is written back here.
                position.RearFacings = r;
                if (position.SideCapLinearFacings > 0)
                {
                    clash = false;
                    // Side caps repeat the rear search with the type-2 depth, and the trial depth
                    // is set directly rather than through CalcDepth.
                    d = position.FacingDepth(2);
                    r = 1;
                    while ((r + 1 <= position.MaxBack || position.MaxBack == 0) && ((d + r * (d + backSeparation) <= maxMerchDepth || maxMerchDepth == 0) && (d + r * (d + backSeparation) < (Depth - zOffset)) && !clash))
                    {
                        position.Set_sideCapRearFacings(r + 1);
                        position.Set_depth(d + r * (d + backSeparation));
                        clash = wallsAndFittings.Any(obj => Planogram.PhysicalObjectsClash(obj, position));
                        if (!clash) r++;
                    }
                    position.SideCapRearFacings = r;
                    // A flat fitting puts the position at TopOfFitting plus YOffset. A tilted one
                    // takes the lower of the main and side-cap back Y. Z takes the lower of the
                    // two in both cases.
                    if (AngleDown == 0)
                    {
                        position.Y = TopOfFitting + YOffset; 
                    }
                    else position.Y = Math.Min(position.ShelfFacingYBack(0, 1, position.RearFacings), position.ShelfFacingYBack(2, 1, position.SideCapRearFacings));
                    position.Z = Math.Min(position.ShelfFacingZ(0, 1, position.RearFacings), position.ShelfFacingZ(2, 1, position.SideCapRearFacings));                  
                    
                }
                else
                {
                    if (AngleDown == 0)
                    {
                        position.Y = TopOfFitting + YOffset;
                    }
                    else position.Y = position.ShelfFacingYBack(0, 1, position.RearFacings);
                    position.Z = position.ShelfFacingZ(0, 1, position.RearFacings);
                }
                // Depth is recomputed from the final rear counts, replacing the trial depths.
                position.Depth = position.CalcDepth();

                // From here on, other fittings whose span crosses this position's right edge also
                // count as clashes.
                wallsAndFittings.AddRange(Planogram.Fittings.Where(ft => ft != this && ft.X2 > position.X2 && ft.X < position.X2));
                clash = false;
                int u = 1;
                long h = position.FacingHeight(0);
                // Stacks while both the position's and the product's MaxStack allow u+1 (0 means
                // no limit) and the height of u+1 facings less one nest amount fits
                // maxMerchHeight, which has no zero exemption. Example: h 50, nest 5 and a limit
                // of 200 test 195 at u=3 and pass, then 245 at u=4 and stop.
                while ((u + 1 <= position.MaxStack || position.MaxStack == 0) && ((u + 1 <= position.Product.MaxStack || position.Product.MaxStack == 0) && (h + u * h - position.FacingTypeNest(0) <= maxMerchHeight) && !clash))
                {
                    position.Set_height(h + u * h - position.FacingTypeNest(0));
                    clash = wallsAndFittings.Any(obj => Planogram.PhysicalObjectsClash(obj, position));
                    if (!clash) u++;
                }
                position.VerticalFacings = u;
                position.Set_height(h + u * h - position.FacingTypeNest(0));
             
                if (position.SideCapLinearFacings > 0)
                {
                    u = 1;
                    h = position.FacingHeight(2);
                    // Side-cap stacking has no clash test and is bounded by the smaller of
                    // position.Height and maxMerchHeight.
                    while ((u + 1 <= position.MaxStack || position.MaxStack == 0) && ((u + 1 <= position.Product.MaxStack || position.Product.MaxStack == 0) && (h + u * h - position.FacingTypeNest(2) <= Math.Min(position.Height, maxMerchHeight))))
                    {
                        u++;
                    }
                    position.Set_sideCapVerticalFacings(u);
                }

                // Caps are tried only when MaxCaps is positive, merchandiseAngle is exactly 9000
                // and one type-1 cap facing fits within the position's width and depth. Otherwise
                // every cap count is cleared.
                if (position.MaxCaps > 0 && this.merchandiseAngle == 9000 && (position.FacingWidth(1) <= position.Width && position.FacingDepth(1) <= position.Depth))
                {
                    clash = false;
                    h = position.FacingHeight(0);
                    u = position.VerticalFacings;
                    long w = position.FacingWidth(1);
                    long d2 = position.FacingDepth(1);
                    long h2 = position.FacingHeight(1);
                    // Integer division counts the caps that fit across. Example: Width 300, cap
                    // width 60 and minimumSeparation 5 give (300-60)/65 = 3, plus 1 makes 4 caps
                    // using 255. The rear count works the same way with backSeparation.
                    position.CapLinearFacings = Convert.ToInt32((position.Width - w) / (w + minimumSeparation)) + 1;
                    position.CapRearFacings = Convert.ToInt32((position.Depth - d2) / (d2 + backSeparation)) + 1;
                    int c = 0;
                    // Adds cap layers on top of the u vertical facings, subtracting the main nest
                    // once when u > 1 and the cap nest once when c > 0. c stops at MaxCaps, at the
                    // height limit or at the first clash.
                    while ((c + 1 <= position.MaxCaps) && (h * u - (u>1 ? position.FacingTypeNest():0) + (c + 1) * h2 - (c > 0 ? position.FacingTypeNest(1) : 0) <= maxMerchHeight) && !clash)
                    {
                        position.Set_height(h * u - (u > 1 ? position.FacingTypeNest() : 0) + (c + 1) * h2 - (c > 0 ? position.FacingTypeNest(1) : 0));
                        clash = wallsAndFittings.Any(obj => Planogram.PhysicalObjectsClash(obj, position));
                        if (!clash) c++;
                    }
                    position.CapVerticalFacings = c;
                }
                else {
                    position.CapVerticalFacings = 0;
                    position.CapLinearFacings = 0;
                    position.CapRearFacings = 0;
                }
                // Height is recomputed from the final counts, replacing the trial heights set
                // during the searches.
                position.Height = position.CalcHeight();                
            }        
        }       
    }
}
