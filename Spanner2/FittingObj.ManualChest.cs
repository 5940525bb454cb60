/*
 * Lays out the products of a chest fitting in three stages: widths first, then columns, then depth
 * and height. It sizes every position across the fitting's width, squeezing facings when they
 * overflow. It then places positions in columns keyed by RowX and fills each column's depth with
 * rear facings according to the zFlow mode. Finally it stacks facings vertically up to the
 * available height and refreshes the drawings. All results are written back onto the PositionObj
 * instances in Positions, so each stage relies on values the previous stage set. A separate helper
 * splits the position list into rows wherever X wraps back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using static System.Math;
using SharpGLTF.Scenes;
using LiveChartsCore.SkiaSharpView.Extensions;
using DocumentFormat.OpenXml.Vml.Office;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Spanner2
{
    public partial class FittingObj : PhysicalObj, INotifyPropertyChanged
    {
        /// <summary>
        /// Walks Positions in list order and starts a new row whenever a position begins left of
        /// the previous one's X2. An empty Positions list yields no rows.
        /// </summary>
        public List<List<PositionObj>> PegboardPositionRows()
        {
            List<List<PositionObj>> rows = new List<List<PositionObj>>();
            List<PositionObj> positions = new List<PositionObj>();
            for (int i = 0; i < this.Positions.Count; i++)
            {
                // Example: X2 values 100, 200 followed by a position at X 0 means the third
                // position wraps, so it opens the second row.
                if (i > 0 && this.Positions[i - 1].X2 > this.Positions[i].X)
                {
                    rows.Add(positions);
                    positions = new List<PositionObj>();
                }
                positions.Add(this.Positions[i]);
            }
            // The last row is never added inside the loop, so it is appended here.
            if (positions.Count > 0 && !rows.Contains(positions))
            {
                rows.Add(positions);
            }
            return rows;
        }

        public void MerchandiseManualChest()
        {
            // Nothing is laid out while the application's suppress flag is set or the fitting
            // holds no positions.
            if (!this.Planogram.Doc.App.suppress && this.Positions.Count > 0)
            {
                List<(PositionObj, long, long)> pList = new List<(PositionObj, long, long)>();
                foreach (PositionObj p in this.Positions)
                {
                    // Preferred width is the facings plus the gaps between them, plus any side cap
                    // block. Example: facing 100, 3 facings, separation 5 gives 300 + 10 = 310
                    // before the side cap.
                    long w = p.FacingWidth() * p.LinearFacings + (p.LinearFacings - 1) * this.minimumSeparation
                        + (p.SideCapLinearFacings == 0 ? 0
                            : (p.SideCapLinearFacings * p.FacingWidth(2) + (p.SideCapLinearFacings - 1) * this.minimumSeparation));
                    pList.Add((p, w, p.TotalPossibleSqueeze()));
                }
                // One minimumSeparation is reserved per position, on top of the walls and the edge
                // separation at both sides.
                long fittingWidthAvailable = this.Width - this.leftWall - this.rightWall - this.edgeSeparation * 2
                    - this.Positions.Count * this.minimumSeparation;
                // Set each position to its preferred width.
                if (pList.Sum(fn => fn.Item2) > fittingWidthAvailable)
                {
                    // Need to squeeze.
                    if (pList.Sum(fn => fn.Item3) > 0)
                    {
                        long totalMaxSqueeze = pList.Sum(fn => fn.Item3);
                        // The fraction is the overflow divided by the total squeeze all positions
                        // can give, capped at 1. Example: preferred 1000, available 900 and total
                        // squeeze 200 give 100 / 200 = 0.5. If squeezing cannot cover the
                        // overflow, everything is squeezed to its maximum and still overflows.
                        double squeezeFraction = Min(
                            Convert.ToDouble(pList.Sum(fn => fn.Item2) - fittingWidthAvailable) / totalMaxSqueeze, 1);
                        foreach (PositionObj p in this.Positions)
                        {
                            p.SqueezeFractionOfMax(squeezeFraction);
                        }
                    }
                    else
                    {
                        // Will not fit - keep normal sizes.
                        foreach (PositionObj p in this.Positions)
                        {
                            p.SqueezeFractionOfMax(0);
                        }
                    }
                }
                else
                {
                    // There is spare width at the front of the merchandise area. Keep normal sizes.
                    foreach (PositionObj p in this.Positions)
                    {
                        p.SqueezeFractionOfMax(0);
                    }
                }

                // Update width of each position.
                foreach (PositionObj p in this.Positions)
                {
                    // Same formula as the preferred width, but using the squeezed facing widths
                    // set just above, so X placement below uses the post-squeeze widths.
                    p.Width = p.SqueezedFacingWidth(0) * p.LinearFacings + (p.LinearFacings - 1) * this.minimumSeparation
                        + (p.SideCapLinearFacings == 0 ? 0
                            : (p.SideCapLinearFacings * p.SqueezedFacingWidth(2) + (p.SideCapLinearFacings - 1) * this.minimumSeparation));
                }

                // Group positions by row, ordering each group by descending row position.
                List<(int x, List<PositionObj> positions)> positionLines = this.Positions
                    .GroupBy(psn => psn.RowX).Select(g => (x: g.Key, positions: g.OrderByDescending(psn => psn.RowY).ToList())).OrderBy(fn => fn.x).ToList();

                // Allocate x coords.
                long xMin = this.X + this.leftWall + this.edgeSeparation;
                // Usable depth between the front and back walls, shared by all positions in a
                // column.
                long fittingDepth = this.Depth - this.frontWall - this.backWall;
                // Go through each group in order.
                foreach ((int x, List<PositionObj> positions) positionGroup in positionLines)
                {
                    // Renumber row positions within the group.
                    int m = positionGroup.positions.Count;
                    // Compacts RowY to 0..m-1 while keeping relative order. Example: RowY 7, 5, 2
                    // (already sorted descending) become 2, 1, 0.
                    positionGroup.positions.ForEach(psn => psn.RowY = --m);
                    // Set consistent x within group.
                    long groupWidth = Max(positionGroup.positions.Max(psn => psn.Width), this.minimumFacingWidth);
                    // A column never moves left of its leftmost current X, nor overlaps the
                    // previous column.
                    xMin = Max(xMin, positionGroup.positions.Min(psn => psn.X));
                    // Each position is centred within the column width using integer halves.
                    positionGroup.positions.ForEach(psn => psn.X = xMin + groupWidth / 2 - psn.Width / 2);
                    // The cursor advances past this column plus one separation, ready for the next
                    // group.
                    xMin += groupWidth + this.minimumSeparation;

                    // Add rear facings to fill the depth, starting with one facing each.
                    List<(PositionObj position, List<int> rear, long facingDepth, List<long> depth)> positionInfoGroup
                        = positionGroup.positions.Select(psn => (position: psn, rear: new List<int>() { 1 }, facingDepth: psn.FacingDepth(), depth: new List<long>() { psn.FacingDepth() })).ToList();
                    // The counts and depths sit in one-element lists because value tuples are
                    // copied when enumerated. The lists let the loop below mutate shared state
                    // through those copies.
                    long spareSpace = fittingDepth - positionInfoGroup.Sum(fn => fn.depth[0]);
                    // Greedily adds a facing to the shallowest eligible position, one that is
                    // under MaxBack (0 means unlimited) and whose next facing plus separation
                    // still fits. Example: depth 1000, facings 200 and 300, separation 10 leave
                    // spare 500. A grows to 410 with spare 290; B's 310 no longer fits; A grows to
                    // 620 with spare 80, and the loop stops.
                    while (positionInfoGroup.Any(fn => (fn.position.MaxBack == 0 || fn.rear[0] < fn.position.MaxBack)
                        && !(fn.facingDepth + this.backSeparation > spareSpace)))
                    {
                        (PositionObj position, List<int> rear, long facingDepth, List<long> depth) fn = positionInfoGroup
                            .Where(fn => (fn.position.MaxBack == 0 || fn.rear[0] < fn.position.MaxBack)
                            && !(fn.facingDepth + this.backSeparation > spareSpace)).OrderBy(fn => fn.depth[0]).First();
                        fn.rear[0]++;
                        fn.depth[0] += fn.facingDepth + this.backSeparation;
                        spareSpace -= fn.facingDepth + this.backSeparation;
                    }
                    positionInfoGroup.ForEach(fn => fn.position.RearFacings = fn.rear[0]);

                    int rearFacingCount = positionGroup.positions.Sum(psn => psn.RearFacings);
                    long facingsDepth = positionGroup.positions.Sum(psn => psn.FacingDepth() * psn.RearFacings);
                    
                    // Leftover depth after all facings and the separations between them, never
                    // negative.
                    spareSpace = Max(0, fittingDepth - facingsDepth - (rearFacingCount - 1) * this.backSeparation);
                    // "Facings" spreads the leftover over one gap more than the total rear
                    // facings, so there are gaps before, between and after them.
                    long frontSparePerFacing = zFlow == "Facings" ? spareSpace / (rearFacingCount + 1) : 0;
                    // "Spread Even" spreads the leftover over one gap more than the number of
                    // positions instead.
                    long frontSpareSpread = zFlow == "Spread Even" ? spareSpace / (positionGroup.positions.Count + 1) : 0;

                    long frontCursorZ = this.backWall + frontSparePerFacing + frontSpareSpread;
                    if (zFlow == "Front to Back")
                    {
                        // "Front to Back" starts the cursor forward from the back wall by the
                        // leftover, pushing the stack towards the front wall.
                        frontCursorZ = this.Depth - this.frontWall - facingsDepth - (rearFacingCount - 1) * this.backSeparation;
                    }
                    // Allocate facings.
                    long heightAvailable = this.Height - this.floorHeight;
                    // A positive MaxMerchHeight lowers the usable height; zero leaves it alone.
                    if (this.MaxMerchHeight > 0 && this.MaxMerchHeight < heightAvailable)
                    {
                        heightAvailable = this.MaxMerchHeight;
                    }
                    foreach (PositionObj p in positionGroup.positions)
                    {
                        long posDepth = p.FacingDepth();
                        long posHeight = p.FacingHeight();
                        // Each extra layer adds its height minus the nest amount. Example:
                        // available 1000, height 300, nest 50 give 1 + 700 / 250 = 3 layers.
                        // Integer division floors the result, and negative results become 1 layer.
                        int noOfVert = 1 + Convert.ToInt32(Max(0, (heightAvailable - posHeight)
                            / (posHeight - p.FacingTypeNest(0))));
                        if (p.MaxStack > 0 && p.MaxStack < noOfVert)
                        {
                            noOfVert = p.MaxStack;
                        }
                        p.VerticalFacings = noOfVert;
                        // Use RearFacings rather than Facings.
                        p.Depth = posDepth * p.RearFacings + (p.RearFacings - 1) * (this.backSeparation + frontSparePerFacing);
                        // Positions are placed one after another along Z from the cursor, with the
                        // mode's gaps between them.
                        p.Z = frontCursorZ;
                        frontCursorZ += p.Depth + frontSparePerFacing + frontSpareSpread;
                        p.Y = this.Y + floorHeight;
                        if (p.SideCapLinearFacings > 0)
                        {
                            // Set side cap rear facings.
                            long sideCapDepth = p.FacingDepth(2);
                            long sideCapHeight = p.FacingHeight(2);
                            // Extra side cap rear facings are only added when at least two cap
                            // depths plus a separation fit. Example: depth 620, cap 200,
                            // separation 10 give 1 + 420 / 210 = 3.
                            if (p.Depth >= sideCapDepth * 2 + this.backSeparation)
                            {
                                int noOfSideCapRear = 1 + Convert.ToInt32((p.Depth - sideCapDepth)
                                    / (sideCapDepth + this.backSeparation));
                                if (p.MaxBack > 0 && p.MaxBack < noOfSideCapRear)
                                {
                                    noOfSideCapRear = p.MaxBack;
                                }
                                p.SideCapRearFacings = noOfSideCapRear;
                            }
                            else
                            {
                                p.SideCapRearFacings = 1;
                            }

                            // Same stacking rule as the main facings, using the side cap's height
                            // and nest.
                            int noOfSideCapVert = 1 + Convert.ToInt32(Max(0, (heightAvailable - sideCapHeight)
                            / (sideCapHeight - p.FacingTypeNest(2))));
                            if (p.MaxStack > 0 && p.MaxStack < noOfSideCapVert)
                            {
                                noOfSideCapVert = p.MaxStack;
                            }
                            p.SideCapVerticalFacings = noOfSideCapVert;
                        }
                        // Height is computed after all facing counts are set.
                        p.Height = p.CalcHeight();
                    }
                }
                // Update product drawings.
                foreach (PositionObj p in this.Positions)
                {
                    // Drawings are refreshed only after every column has its final size and
                    // coordinates.
                    p.UpdateDrawingsMerch();
                }
            }
        }
    }
}
