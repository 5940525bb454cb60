/*
 * Puts edge pixels of a partly transparent image into a traced order. BoundaryAngleMagnitude
 * samples opacity in a disk around one pixel and returns how strongly the transparent side stands
 * out and which way it lies. ConnectOpacityBoundaryPoints scores each given point that way and
 * drops points whose neighbourhood is not mixed. It starts at the strongest point and chains
 * points through NextBoundaryPoint, then through a nearest-neighbour walk limited to one side of
 * each point's direction. Both methods read one Bgra32 byte buffer and stride, built once by
 * ConnectOpacityBoundaryPoints, and Tools.Distance ranks the walk's candidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DocumentFormat.OpenXml.Drawing;

namespace Spanner2
{
    public static partial class SpannerFunctions
    {
        /// <summary>
        /// Returns the input points in traced order, or an empty list when fewer than three have a
        /// positive magnitude. Points left over when the walk stops are not returned.
        /// </summary>
        public static List<Tuple<int, int>> ConnectOpacityBoundaryPoints(BitmapSource bms, List<Tuple<int, int>> points)
        {
            List<Tuple<int, int>> tpls = new List<Tuple<int, int>>();

            // Converting first gives every pixel four bytes with alpha, which the stride formula
            // and BoundaryAngleMagnitude's width recovery depend on.
            if(bms.Format != PixelFormats.Bgra32)
            {
                bms = new FormatConvertedBitmap(bms, PixelFormats.Bgra32, null, 0);
            }

            // At 32 bits per pixel this is exactly PixelWidth * 4. For example, width 10 gives
            // (320 + 31) / 32 * 4 = 10 * 4 = 40.
            int stride = (bms.PixelWidth * 32 + 31) / 32 * 4;
            byte[] bytes = new byte[bms.PixelHeight * stride];
            bms.CopyPixels(bytes, stride, 0);
            // Pairs each point with its magnitude and angle and keeps only points with magnitude
            // above zero, in input order. Points whose whole neighbourhood is solid or whose whole
            // neighbourhood is clear get magnitude 0 and drop out here.
            List<(int x, int y, double mag, double angle, Tuple<int, int> pnt)> plots = (from fn in (from tpl in points
                                                                                                     select (pnt: tpl, ma: BoundaryAngleMagnitude(bytes, stride, tpl)))
                                                                                         select (x: fn.pnt.Item1, y: fn.pnt.Item2, mag: fn.ma.magnitude, angle: fn.ma.angle, pnt: fn.pnt)).Where(fn => fn.mag > 0).ToList();

            // With two or fewer scored points nothing is traced and the empty list is returned.
            if (plots.Count > 2)
            {
                (int x, int y, double mag, double angle, Tuple<int, int> pnt) focusPoint = (from fn in plots orderby fn.mag descending select fn).First();

                // The strongest point starts the trace. OrderByDescending is stable, so on a tie
                // the earliest input point wins.
                tpls.Add(focusPoint.pnt);
                plots.Remove(focusPoint);

                int escape = 0;
                Tuple<int, int> nextPoint = NextBoundaryPoint(bytes, stride, focusPoint.pnt, (from fn in plots select fn.pnt).ToList());

                // Tuple<int, int> does not overload !=, so this compares references. The loop runs
                // until NextBoundaryPoint hands back the same instance as the current focus point.
                while (nextPoint != focusPoint.pnt)
                {
                    tpls.Add(nextPoint);
                    // This lookup also matches by reference, and First throws if the returned
                    // tuple is not one of the remaining instances.
                    focusPoint = (from fn in plots where fn.pnt == nextPoint select fn).First();
                    plots.Remove(focusPoint);
                    nextPoint = NextBoundaryPoint(bytes, stride, focusPoint.pnt, (from fn in plots select fn.pnt).ToList());

                    escape++;

                    // Stops this first phase once every point is used or after 1000 steps.
                    if (plots.Count == 0 || escape >= 1000)
                    {
                        break;
                    }
                }

                // The second phase continues from the last focus point. It repeatedly adds the
                // nearest remaining point on one side of a line through the focus point.
                while (plots.Count > 0 && escape < 3000)
                {
                    double angle = focusPoint.angle;
                    double sin = Math.Sin(angle);
                    double cos = Math.Cos(angle);
                    // The line runs through the focus point in the direction of its angle, in
                    // image coordinates with y pointing down. For angle π/4 at (10, 10): m = -1
                    // and c = 20, so the line is x + y = 20.
                    double m = (-cos) / sin;
                    double c = focusPoint.y - (m * focusPoint.x);

                    // Builds an empty list of the same tuple type. Every branch below replaces it.
                    List<(int x, int y, double mag, double angle, Tuple<int, int> pnt)> candidates = (from n in Enumerable.Range(0, 0) select (x: 0, y: 0, mag: 0.0, angle: 0.0, pnt: new Tuple<int, int>(0,0))).ToList();

                    // Near the four axis angles (within 0.005 rad) a half-plane in image
                    // coordinates is used instead of the line, keeping the same side as the line
                    // does next to that angle. Angle 0 points up, so only points with a smaller x
                    // are kept.
                    if (Math.Abs(angle) < 0.005)
                    {
                        candidates = (from fn in plots where fn.x < focusPoint.x select fn).ToList();
                    }
                    else if (Math.Abs(angle - (Math.PI / 2.0)) < 0.005)
                    {
                        candidates = (from fn in plots where fn.y < focusPoint.y select fn).ToList();
                    }
                    else if (Math.Abs(angle - Math.PI) < 0.005)
                    {
                        candidates = (from fn in plots where fn.x > focusPoint.x select fn).ToList();
                    }
                    else if (Math.Abs(angle - (Math.PI * 3.0 / 2.0)) < 0.005)
                    {
                        candidates = (from fn in plots where fn.y > focusPoint.y select fn).ToList();
                    }
                    else
                    {
                        // Atan2 gives angles in (-π, π], so this moves negative angles into [0,
                        // 2π).
                        while (angle < 0)
                        {
                            angle += 2.0 * Math.PI;
                        }

                        // Gives the quadrant of the angle, 0 to 3. For example, π/4 gives 0 and
                        // 5π/4 gives 2.
                        int side = Convert.ToInt32(Math.Floor(angle / (Math.PI / 2.0)));

                        // Looking from the focus point toward its transparent side, both
                        // inequalities keep the half-plane on the left, points on the line
                        // included. The comparison flips for quadrants 2 and 3 because sin is
                        // negative there. At π/4 from (10, 10), (5, 5) is kept because 10 ≤ 20,
                        // and (15, 15) is dropped.
                        if (side < 2)
                        {
                            candidates = (from fn in plots where (fn.y - (m * fn.x)) <= c select fn).ToList();
                        }
                        else
                        {
                            candidates = (from fn in plots where (fn.y - (m * fn.x)) >= c select fn).ToList();
                        }
                    }

                    if (candidates.Count > 0)
                    {
                        // Takes the candidate closest to the focus point. On a tie the stable sort
                        // keeps the one that comes first in plots.
                        focusPoint = (from fn in (from fn in candidates orderby Tools.Distance(focusPoint.x, focusPoint.y, fn.x, fn.y) select fn) select fn).First();
                        // The added tuple is a new instance, unlike the entries added in the first
                        // phase.
                        tpls.Add(new Tuple<int, int>(focusPoint.x, focusPoint.y));
                        plots.Remove(focusPoint);
                        // A successful step resets the counter, so the 3000 cap counts steps since
                        // the last point was added.
                        escape = 0;
                    }
                    else
                    {
                        // With no candidate on the kept side the walk ends, and any remaining
                        // points are left out.
                        break;
                    }

                    escape++;
                }
            }

            return tpls;
        }

        /// <summary>
        /// Gives a direction toward the transparent side of the pixel and a strength for it. The
        /// angle is measured clockwise from straight up, because Atan2 is called as (x, y) with y
        /// flipped.
        /// </summary>
        public static (double magnitude, double angle) BoundaryAngleMagnitude(byte[] bytes, int stride, Tuple<int, int> point)
        {
            // Recovers the width from the stride, which is valid only because each row is exactly
            // four bytes per pixel.
            int w = stride / 4;
            int h = bytes.Length / stride;

            List<Tuple<int, int>> footprint = new List<Tuple<int, int>>();

            // 72 offsets reaching up to 5 pixels from the centre, symmetric about both axes and
            // without the centre itself, so a uniform neighbourhood balances out.
            footprint.Add(new Tuple<int, int>(0, -5));
            footprint.Add(new Tuple<int, int>(-2, -4));
            footprint.Add(new Tuple<int, int>(-1, -4));
            footprint.Add(new Tuple<int, int>(0, -4));
            footprint.Add(new Tuple<int, int>(1, -4));
            footprint.Add(new Tuple<int, int>(2, -4));
            footprint.Add(new Tuple<int, int>(-3, -3));
            footprint.Add(new Tuple<int, int>(-2, -3));
            footprint.Add(new Tuple<int, int>(-1, -3));
            footprint.Add(new Tuple<int, int>(0, -3));
            footprint.Add(new Tuple<int, int>(1, -3));
            footprint.Add(new Tuple<int, int>(2, -3));
            footprint.Add(new Tuple<int, int>(3, -3));
            footprint.Add(new Tuple<int, int>(-4, -2));
            footprint.Add(new Tuple<int, int>(-3, -2));
            footprint.Add(new Tuple<int, int>(-2, -2));
            footprint.Add(new Tuple<int, int>(-1, -2));
            footprint.Add(new Tuple<int, int>(0, -2));
            footprint.Add(new Tuple<int, int>(1, -2));
            footprint.Add(new Tuple<int, int>(2, -2));
            footprint.Add(new Tuple<int, int>(3, -2));
            footprint.Add(new Tuple<int, int>(4, -2));
            footprint.Add(new Tuple<int, int>(-4, -1));
            footprint.Add(new Tuple<int, int>(-3, -1));
            footprint.Add(new Tuple<int, int>(-2, -1));
            footprint.Add(new Tuple<int, int>(-1, -1));
            footprint.Add(new Tuple<int, int>(0, -1));
            footprint.Add(new Tuple<int, int>(1, -1));
            footprint.Add(new Tuple<int, int>(2, -1));
            footprint.Add(new Tuple<int, int>(3, -1));
            footprint.Add(new Tuple<int, int>(4, -1));
            footprint.Add(new Tuple<int, int>(-5, 0));
            footprint.Add(new Tuple<int, int>(-4, 0));
            footprint.Add(new Tuple<int, int>(-3, 0));
            footprint.Add(new Tuple<int, int>(-2, 0));
            footprint.Add(new Tuple<int, int>(-1, 0));
            footprint.Add(new Tuple<int, int>(1, 0));
            footprint.Add(new Tuple<int, int>(2, 0));
            footprint.Add(new Tuple<int, int>(3, 0));
            footprint.Add(new Tuple<int, int>(4, 0));
            footprint.Add(new Tuple<int, int>(5, 0));
            footprint.Add(new Tuple<int, int>(-4, 1));
            footprint.Add(new Tuple<int, int>(-3, 1));
            footprint.Add(new Tuple<int, int>(-2, 1));
            footprint.Add(new Tuple<int, int>(-1, 1));
            footprint.Add(new Tuple<int, int>(0, 1));
            footprint.Add(new Tuple<int, int>(1, 1));
            footprint.Add(new Tuple<int, int>(2, 1));
            footprint.Add(new Tuple<int, int>(3, 1));
            footprint.Add(new Tuple<int, int>(4, 1));
            footprint.Add(new Tuple<int, int>(-4, 2));
            footprint.Add(new Tuple<int, int>(-3, 2));
            footprint.Add(new Tuple<int, int>(-2, 2));
            footprint.Add(new Tuple<int, int>(-1, 2));
            footprint.Add(new Tuple<int, int>(0, 2));
            footprint.Add(new Tuple<int, int>(1, 2));
            footprint.Add(new Tuple<int, int>(2, 2));
            footprint.Add(new Tuple<int, int>(3, 2));
            footprint.Add(new Tuple<int, int>(4, 2));
            footprint.Add(new Tuple<int, int>(-3, 3));
            footprint.Add(new Tuple<int, int>(-2, 3));
            footprint.Add(new Tuple<int, int>(-1, 3));
            footprint.Add(new Tuple<int, int>(0, 3));
            footprint.Add(new Tuple<int, int>(1, 3));
            footprint.Add(new Tuple<int, int>(2, 3));
            footprint.Add(new Tuple<int, int>(3, 3));
            footprint.Add(new Tuple<int, int>(-2, 4));
            footprint.Add(new Tuple<int, int>(-1, 4));
            footprint.Add(new Tuple<int, int>(0, 4));
            footprint.Add(new Tuple<int, int>(1, 4));
            footprint.Add(new Tuple<int, int>(2, 4));
            footprint.Add(new Tuple<int, int>(0, 5));

            List<(int offsetX, int offsetY, double opacity, double multiplier)> samples = new List<(int offsetX, int offsetY, double opacity, double multiplier)>();

            foreach (Tuple<int, int> pnt in footprint)
            {
                // Weights fall off with distance, e.g. 1 - 1/6 ≈ 0.83 at one pixel and 1 - 5/6 ≈
                // 0.17 at five pixels. They stay positive across the footprint.
                double multiplier = 1 - ((Math.Sqrt(Math.Pow(pnt.Item1, 2) + Math.Pow(pnt.Item2, 2))) / 6);

                int checkX = point.Item1 + pnt.Item1;
                double opacity;

                // Samples outside the image count as fully transparent, so the image border
                // behaves like a transparent edge.
                if (checkX < 0 || checkX >= w)
                {
                    opacity = 0;
                }
                else
                {
                    int checkY = point.Item2 + pnt.Item2;

                    if (checkY < 0 || checkY >= h)
                    {
                        opacity = 0;
                    }
                    else
                    {
                        opacity = BGRAOpacity(bytes, checkX, checkY, stride);
                    }
                }

                samples.Add((pnt.Item1, pnt.Item2, opacity, multiplier));
            }

            // A sample with opacity at or above 0.5 counts as solid, and one below counts as a
            // gap.
            List<(int offsetX, int offsetY, double opacity, double multiplier)> solids = (from fn in samples where fn.opacity >= 0.5 select fn).ToList();
            List<(int offsetX, int offsetY, double opacity, double multiplier)> gaps = (from fn in samples where fn.opacity < 0.5 select fn).ToList();

            if (solids.Count > 0 && gaps.Count > 0)
            {
                double sumSolidsMultiplier = solids.Sum(fn => fn.multiplier);
                double sumGapsMultiplier = gaps.Sum(fn => fn.multiplier);

                // Weighted centroids of the solid offsets and of the gap offsets.
                double weightedSolidsX = solids.Sum(fn => fn.offsetX * fn.multiplier) / sumSolidsMultiplier;
                double weightedSolidsY = solids.Sum(fn => fn.offsetY * fn.multiplier) / sumSolidsMultiplier;
                double weightedGapsX = gaps.Sum(fn => fn.offsetX * fn.multiplier) / sumGapsMultiplier;
                double weightedGapsY = gaps.Sum(fn => fn.offsetY * fn.multiplier) / sumGapsMultiplier;

                double deltaX = weightedGapsX - weightedSolidsX;
                // The y difference is taken solids minus gaps so that positive deltaY points up on
                // screen. With solid pixels below and clear pixels above, deltaY > 0 and deltaX ≈
                // 0, giving angle 0.
                double deltaY = weightedSolidsY - weightedGapsY;

                // The magnitude is the distance between the two centroids, so a sharper split
                // between solid and gap gives a larger value.
                double mag = Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));

                if (mag > 0)
                {
                    double angle = Math.Atan2(deltaX, deltaY);

                    return (mag, angle);
                }
            }
            else if (solids.Count > 0)
            {
                // Only solid samples. The angle points away from the solid centroid, but the
                // magnitude returned is 0, so ConnectOpacityBoundaryPoints discards such points.
                double sumSolidsMultiplier = solids.Sum(fn => fn.multiplier);

                double weightedSolidsX = solids.Sum(fn => fn.offsetX * fn.multiplier) / sumSolidsMultiplier;
                double weightedSolidsY = solids.Sum(fn => fn.offsetY * fn.multiplier) / sumSolidsMultiplier;

                double avgVectorX = -weightedSolidsX;
                double avgVectorY = weightedSolidsY;

                double magnitude = Math.Sqrt((avgVectorX * avgVectorX) + (avgVectorY * avgVectorY));

                if (magnitude > 0)
                {
                    double angle = Math.Atan2(avgVectorX, avgVectorY);

                    return (0, angle);
                }
            }
            else if (gaps.Count > 0)
            {
                // Only gap samples. The angle points toward the gap centroid, and the magnitude is
                // again 0.
                double sumGapsMultiplier = gaps.Sum(fn => fn.multiplier);

                double weightedGapsX = gaps.Sum(fn => fn.offsetX * fn.multiplier) / sumGapsMultiplier;
                double weightedGapsY = gaps.Sum(fn => fn.offsetY * fn.multiplier) / sumGapsMultiplier;

                double avgVectorX = weightedGapsX;
                double avgVectorY = -weightedGapsY;

                double magnitude = Math.Sqrt((avgVectorX * avgVectorX) + (avgVectorY * avgVectorY));

                if (magnitude > 0)
                {
                    double angle = Math.Atan2(avgVectorX, avgVectorY);

                    return (0, angle);
                }
            }

            // Reached when the centroid vector has zero length.
            return (0, 0);
        }
    }

    /// <summary>Plain geometry the image tracing uses.</summary>
    internal static class Tools
    {
        /// <summary>
        /// Plain Euclidean distance. ConnectOpacityBoundaryPoints uses it only to order candidates,
        /// nearest first.
        /// </summary>
        public static double Distance(double x1, double y1, double x2, double y2) => Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
    }
}
