/*
 * Holds static geometry, formatting and image-boundary helpers. Number helpers turn decimals and
 * doubles into invariant-culture strings. Angle helpers work on Math.Atan2 headings and feed the
 * ear-cut triangulation and the simplification of boundary point lists. The boundary walk reads a
 * Bgra32 byte array: NextBoundaryPoint steps pixel by pixel using offsets from
 * NextBoundaryLocation, which reads alpha through PixelOpacity, until it comes near a point of a
 * given list. A command list built from AutomationCommandInfos and a file-existence check with a
 * timeout complete the set.
 */
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using Microsoft.Win32;
using SkiaSharp;
using System.ComponentModel.Design;
using System.Globalization;
using System.IO;
using System.Runtime.Intrinsics.X86;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Spanner2
{
    public static partial class SpannerFunctions
    {
        public static List<List<string>> AutomationCommands()
        {
            // Each command becomes a three-string list of name and two parameters, or a
            // four-string list when it has an AI description, so callers must handle both lengths.
            return AutomationCommandInfos().Select(c => {
                if (c.AiDescription != null)
                    return (new List<string>() { c.Name, c.Parameter1, c.Parameter2, c.AiDescription });
                else
                    return (new List<string>() { c.Name, c.Parameter1, c.Parameter2 });
            }).ToList();
        }
        /// <summary>
        /// Returns true only if File.Exists finishes within the timeout and reports the file; a
        /// timeout, a missing file or an exception all give false.
        /// </summary>
        public static async Task<bool> CheckFileWithTimeoutAsync(string path, int timeoutMilliseconds = 5000)
        {
            try
            {
                // Wrap the synchronous check in a Task
                Task<bool> checkTask = Task.Run(() => File.Exists(path));

                // Race the check against a timeout
                return (await Task.WhenAny(checkTask, Task.Delay(timeoutMilliseconds)).ConfigureAwait(false) == checkTask)
                    && (await checkTask.ConfigureAwait(false)); // Return false if timeout occurs
            }
            catch
            {
                return false; // Handle exceptions gracefully
            }
        }
        /// <summary>
        /// Rounds half away from zero and drops trailing zeros, so 2.5049 with rounding 2 gives
        /// 2.50 and then "2.5".
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static string RoundAndTrim(decimal val, int rounding)
        {
            val = Math.Round(val, rounding, MidpointRounding.AwayFromZero);
            // Any value that rounds to zero, for example -0.004 with rounding 2, returns "0".
            if (val == decimal.Zero) return "0";
            // Dividing by one written with many trailing zeros is a known decimal trick that
            // lowers the scale to its minimum, which strips trailing zeros such as 2.50 to 2.5.
            val /= (1.000000000000000000000000000000000m);

            // Thirty-two characters hold a decimal's up to 29 digits plus sign and decimal point.
            Span<char> sp = stackalloc char[32];
            // The empty format gives general formatting, and the invariant culture always writes
            // '.' as the separator.
            val.TryFormat(sp, out int chars, $"", CultureInfo.InvariantCulture);
            return new string(sp[..chars]);
        }

        /// <summary>
        /// Formats with a fixed-point format built on the stack; for example, n = 2 builds "F2",
        /// and 3.14159 becomes "3.14".
        /// </summary>
        public static string FastDoubleRound(double val, int n)
        {
            Span<char> formatStr = stackalloc char[3]; // Reasonable for 0-99 precision
            formatStr[0] = 'F';
            // Writes the digits of n after the 'F', and numChars tells how much of the buffer to
            // pass as the format.
            n.TryFormat(formatStr[1..], out int numChars);

            // Buffer for output
            Span<char> span = stackalloc char[32];
            val.TryFormat(span, out int chars, formatStr[..(1 + numChars)], CultureInfo.InvariantCulture);

            return new string(span[..chars]);
        }
        /// <summary>
        /// Takes two headings from Math.Atan2 and decides whether moving from fromAngle to toAngle
        /// counts as a forward turn, by sorting each into a bin by its nearest multiple of pi.
        /// </summary>
        public static bool FormsAcuteAngle(double fromAngle, double toAngle)
        {
            // Negative headings are lifted into [0, 2*pi) by adding full turns; values that are
            // already non-negative are left as they are.
            double a = fromAngle, c=toAngle;
            while(a < 0)

                a += 2 * Math.PI;

            while (c < 0)

                c += 2 * Math.PI;
            // Convert.ToInt32 rounds to the nearest integer, so p and q are 0, 1 or 2 for headings
            // in [0, 2*pi).
            int p = Convert.ToInt32(a / Math.PI);
            int q = Convert.ToInt32(c / Math.PI);
            // Inside the same bin, the turn is forward when the target heading is larger.
            if (p == q) return c > a;
            // When the target lies near zero, a is moved below zero so that the turn across the
            // wrap is measured. For example, from -0.1 to 0.1 gives a = 2*pi - 0.1 with p = 2 and
            // c = 0.1 with q = 0; then d = -0.1 and c - d = 0.2 < pi, which gives true.
            if (q == 0)
            {
                double d = a;
                while (d > 0)
                    d -= 2 * Math.PI;
                return c - d < Math.PI;
            }
            return c - a < Math.PI;
        }

        /// <summary>
        /// Triangulates a polygon from the X and Y of its points, with Z ignored, and returns
        /// original indices in groups of three, each triangle listed in reverse order.
        /// </summary>
        public static List<int> TriangleIndicesEarCut(List<System.Windows.Media.Media3D.Point3D> points)
        {
            List<int> indices = new List<int>();

            int pindx = 0;
            // Each point is paired with its position in the input list; ToList runs the counter
            // once, so indices stay tied to the caller's list after points are removed.
            var points2 = points.Select(p3 => new { pnt = p3, indx = pindx++ }).ToList();

            // Each pass cuts at most one ear; the loop ends when two points remain or after 1000
            // passes. If a pass finds no ear, the list does not change, so later passes repeat the
            // same search.
            for (int a = 0; points2.Count > 2 && a < 1000; a++)
            {
                int p = 0;
                bool earFound = false;

                // Only consecutive triples are tried, with no wrap from the last points back to
                // the first.
                while (p < points2.Count - 2 && !earFound)
                {
                    var p1 = points2[p];
                    var p2 = points2[p + 1];
                    var p3 = points2[p + 2];

                    // The three edge headings go around the triangle p1 to p2, p2 to p3 and p3
                    // back to p1.
                    double AngleA = Math.Atan2(p2.pnt.Y - p1.pnt.Y, p2.pnt.X - p1.pnt.X);
                    double AngleB = Math.Atan2(p3.pnt.Y - p2.pnt.Y, p3.pnt.X - p2.pnt.X);
                    double AngleC = Math.Atan2(p1.pnt.Y - p3.pnt.Y, p1.pnt.X - p3.pnt.X);

                    // A triple is an ear when each turn from one edge heading to the next passes
                    // FormsAcuteAngle.
                    earFound = FormsAcuteAngle(AngleA, AngleB) &&
                               FormsAcuteAngle(AngleB, AngleC) &&
                               FormsAcuteAngle(AngleC, AngleA);

                    if (!earFound) p++;
                }

                if (earFound)
                {
                    indices.Add(points2[p + 2].indx);
                    indices.Add(points2[p + 1].indx);
                    indices.Add(points2[p    ].indx);
                    // Removing the middle vertex cuts the ear off while keeping its two neighbours
                    // for later triangles.
                    points2.RemoveAt(p + 1);
                }
            }

            return indices;
        }

        /// <summary>
        /// Checks whether the infinite line through (lineX1, lineY1) and (lineX2, lineY2) crosses
        /// strictly inside the segment from p1 to p2. Note the parameter order, with both line X
        /// values given before both line Y values.
        /// </summary>
        public static bool LineIntersectsLineBetweenTwoPoints(double lineX1, double lineX2, double lineY1, double lineY2, double p1X, double p1Y, double p2X, double p2Y)
        {
            // For a vertical line, this division gives infinity or NaN; vertical lines are handled
            // by their own branches before the slope is used.
            double gradient = (lineY2 - lineY1) / (lineX2 - lineX1);
            double yIntercept = lineY1 - gradient * lineX1;

            if (p1X == p2X)
            {
                // A vertical segment against a vertical line counts only when both share an x and
                // one line endpoint lies strictly inside the segment's y range.
                if (lineX1 == lineX2)
                    return p1X == lineX1 && ((lineY1 > Math.Min(p1Y, p2Y) && lineY1 < Math.Max(p1Y, p2Y)) || (lineY2 > Math.Min(p1Y, p2Y) && lineY2 < Math.Max(p1Y, p2Y)));
                else
                {
                    // Against a sloped line, the line's y at the segment's x must lie strictly
                    // between the segment's end y values.
                    double yF = gradient * p1X + yIntercept;
                    return (yF > Math.Min(p1Y, p2Y) && yF < Math.Max(p1Y, p2Y));
                }
            }
            else if (p1Y == p2Y)
            {
                // A horizontal segment mirrors the vertical case; if the line is neither
                // horizontal nor vertical, the code falls through to the general slope test below.
                if (lineY1 == lineY2)
                    return p1Y == lineY1 && ((lineX1 > Math.Min(p1X, p2X) && lineX1 < Math.Max(p1X, p2X)) || (lineX2 > Math.Min(p1X, p2X) && lineX2 < Math.Max(p1X, p2X)));
                else if (lineX1 == lineX2)
                    return lineX1 > Math.Min(p1X, p2X) && lineX1 < Math.Max(p1X, p2X) && Math.Min(lineY1, lineY2) < p1Y && Math.Max(lineY1, lineY2) > p1Y;
            }

            double gradient2 = (p2Y - p1Y) / (p2X - p1X);
            double yIntercept2 = p1Y - gradient2 * p1X;

            // Parallel lines count only when they are the same line and the line's X values fall
            // inside the segment's x range.
            if (gradient2 == gradient) // Parallel lines
                return yIntercept == yIntercept2 && lineX1 > Math.Min(p1X, p2X) && lineX2 < Math.Max(p1X, p2X);

            // A vertical line crosses a sloped segment when its x lies inside the segment's x
            // range, shrunk by 0.0001 at each end.
            if (lineX1 == lineX2)
                return (lineX1 > Math.Min(p1X, p2X) + 0.0001) && (lineX1 < Math.Max(p1X, p2X) - 0.0001);

            // Solving m1*x + b1 = m2*x + b2 gives x. For example, a line through (0,0) and (2,2)
            // has m = 1 and b = 0, and a segment from (0,2) to (2,0) has m = -1 and b = 2, so x =
            // (0 - 2) / (-1 - 1) = 1.
            double intersectX = (yIntercept - yIntercept2) / (gradient2 - gradient);

            // The 0.0001 margin means that touching at or very near a segment endpoint does not
            // count as crossing.
            return (intersectX > Math.Min(p1X, p2X) + 0.0001) && (intersectX < Math.Max(p1X, p2X) - 0.0001);
        }
        /// <summary>
        /// Gives the angle between two headings, ignoring direction, in [0, pi/2]; for example, 0.1
        /// and 3.0 give min(2.9, pi - 2.9), which is about 0.24.
        /// </summary>
        public static double AcuteAngleDifference(double angle1, double angle2)
        {
            double initialAngle = angle1;
            double finalAngle = angle2;
            while (initialAngle < 0)
                initialAngle += 2 * Math.PI;
            while (finalAngle < 0)
                finalAngle += 2 * Math.PI;
            // Differences are taken modulo pi and then the shorter way round. So headings that are
            // opposite (difference pi) count as zero apart, and both directions of a line match.
            double diff = Math.Abs(finalAngle - initialAngle) % Math.PI;
            return Math.Min(diff, Math.PI - diff);
        }
        /// <summary>
        /// Thins a boundary point list in place and returns the same list.
        /// </summary>
        public static List<Tuple<int, int>> SimplyfyOpacityBoundaryPoints(System.Windows.Media.Imaging.BitmapSource bms, List<Tuple<int, int>> points)
        {
            if (bms.Format != System.Windows.Media.PixelFormats.Bgra32)
                bms = new System.Windows.Media.Imaging.FormatConvertedBitmap(bms, System.Windows.Media.PixelFormats.Bgra32, null, 0);

            int stride = (bms.PixelWidth * 32 + 31) / 32 * 4;
            byte[] bytes = new byte[bms.PixelHeight * stride];
            bms.CopyPixels(bytes, stride, 0);

            // First pass: a point closer than 3 pixels to the last kept point is dropped. Because
            // p does not advance on removal, each point is measured against the last survivor; for
            // example, (0,0), (1,2), (3,0) drops (1,2), since its squared distance is 5, and keeps
            // (3,0), since its squared distance is 9.
            for (int p = 1; p < points.Count;)
            {
                int xDiff = points[p].Item1 - points[p - 1].Item1;
                int yDiff = points[p].Item2 - points[p - 1].Item2;
                int sqrDiff = xDiff * xDiff + yDiff * yDiff;
                if (sqrDiff < 9)
                    points.RemoveAt(p);
                else
                    p++;
            }
            // Second pass: the middle of three points is dropped when both the heading of its
            // incoming edge and the heading of the chord across it match the outgoing heading
            // within 0.05 radians. A removal rechecks the same p against the new neighbours.
            for (int p = 2; p < points.Count;)
            {
                int xDiff1 = points[p - 1].Item1 - points[p - 2].Item1;
                double angle1 = Math.Atan2(points[p - 1].Item2 - points[p - 2].Item2, xDiff1);
                int xDiff2 = points[p    ].Item1 - points[p - 1].Item1;
                double angle2 = Math.Atan2(points[p].Item2 - points[p - 1].Item2, xDiff2);
                int xDiffA = points[p    ].Item1 - points[p - 2].Item1;
                double angleA = Math.Atan2(points[p].Item2 - points[p - 2].Item2, xDiffA);
                const double angThresh = 0.05;
                // AcuteAngleDifference works modulo pi, so a point where the path doubles straight
                // back also counts as collinear and is removed.
                if (Math.Abs(AcuteAngleDifference(angle1, angle2)) < angThresh && Math.Abs(AcuteAngleDifference(angle1, angleA)) < angThresh)
                    points.RemoveAt(p - 1);
                else
                    p++;
            }
            return points;
        }
        /// <summary>
        /// Returns toAngle - fromAngle, adding a full turn when the heading crosses from
        /// non-negative to negative. For example, from 3.0 to -3.0 gives 2*pi - 6, about 0.28.
        /// </summary>
        public static double ClockwiseAngleChange(double fromAngle, double toAngle) =>
            toAngle < 0 && fromAngle >= 0 ? 2 * Math.PI + toAngle - fromAngle : toAngle - fromAngle;
        /// <summary>
        /// Returns the offset to the next pixel of the boundary walk from current, or the current
        /// tuple object itself when no candidate qualifies.
        /// </summary>
        public static Tuple<int, int> NextBoundaryLocation(byte[] bytes, int stride, Tuple<int, int> current, List<Tuple<int, int>> looked)
        {
            int pixelWidth = stride / 4;
            int pixelHeight = bytes.Length / stride;
            List<Tuple<int, int>> points = new();
            // The table lists 72 offsets: every offset with x squared plus y squared below 25,
            // plus the four axis offsets at distance 5, and never (0,0).
            points.Add(new(0, -5));
            points.Add(new(-2, -4));
            points.Add(new(-1, -4));
            points.Add(new(0, -4));
            points.Add(new(1, -4));
            points.Add(new(2, -4));
            points.Add(new(-3, -3));
            points.Add(new(-2, -3));
            points.Add(new(-1, -3));
            points.Add(new(0, -3));
            points.Add(new(1, -3));
            points.Add(new(2, -3));
            points.Add(new(3, -3));
            points.Add(new(-4, -2));
            points.Add(new(-3, -2));
            points.Add(new(-2, -2));
            points.Add(new(-1, -2));
            points.Add(new(0, -2));
            points.Add(new(1, -2));
            points.Add(new(2, -2));
            points.Add(new(3, -2));
            points.Add(new(4, -2));
            points.Add(new(-4, -1));
            points.Add(new(-3, -1));
            points.Add(new(-2, -1));
            points.Add(new(-1, -1));
            points.Add(new(0, -1));
            points.Add(new(1, -1));
            points.Add(new(2, -1));
            points.Add(new(3, -1));
            points.Add(new(4, -1));
            points.Add(new(-5, 0));
            points.Add(new(-4, 0));
            points.Add(new(-3, 0));
            points.Add(new(-2, 0));
            points.Add(new(-1, 0));
            points.Add(new(1, 0));
            points.Add(new(2, 0));
            points.Add(new(3, 0));
            points.Add(new(4, 0));
            points.Add(new(5, 0));
            points.Add(new(-4, 1));
            points.Add(new(-3, 1));
            points.Add(new(-2, 1));
            points.Add(new(-1, 1));
            points.Add(new(0, 1));
            points.Add(new(1, 1));
            points.Add(new(2, 1));
            points.Add(new(3, 1));
            points.Add(new(4, 1));
            points.Add(new(-4, 2));
            points.Add(new(-3, 2));
            points.Add(new(-2, 2));
            points.Add(new(-1, 2));
            points.Add(new(0, 2));
            points.Add(new(1, 2));
            points.Add(new(2, 2));
            points.Add(new(3, 2));
            points.Add(new(4, 2));
            points.Add(new(-3, 3));
            points.Add(new(-2, 3));
            points.Add(new(-1, 3));
            points.Add(new(0, 3));
            points.Add(new(1, 3));
            points.Add(new(2, 3));
            points.Add(new(3, 3));
            points.Add(new(-2, 4));
            points.Add(new(-1, 4));
            points.Add(new(0, 4));
            points.Add(new(1, 4));
            points.Add(new(2, 4));
            points.Add(new(0, 5));
            var magAngle = BoundaryAngleMagnitude(bytes, stride, current);
            double ba = magAngle.Item2 * 180 / Math.PI;

            // Candidates are offset pixels not yet visited. One qualifies only when the current
            // pixel has zero alpha, or lies outside the image, the candidate has some alpha, and
            // Item1 of its BoundaryAngleMagnitude exceeds 100.
            var differntialOpacities = points.Select(off => new Tuple<int, int>(current.Item1 + off.Item1, current.Item2 + off.Item2)).Where(pnt => !looked.Contains(pnt)).Select(pnt =>
            new
            {
                pnt,
                op = PixelOpacity(bytes, stride, pnt),
                mstOp = PixelOpacity(bytes, stride, current),
                ma = BoundaryAngleMagnitude(bytes, stride, pnt),
                diff = new Tuple<int, int>(pnt.Item1 - current.Item1, pnt.Item2 - current.Item2)
            })
            .Where(fn => fn.mstOp <= 0 && fn.mstOp < fn.op && fn.ma.Item1 > 100).ToList();

            // Among qualifying candidates, the fallback picks the offset with the smallest squared
            // length.
            if (differntialOpacities.Count > 0)
            {
                if (differntialOpacities.Any(fn => fn.op > 0 && fn.op < 1))
                    return differntialOpacities.Where(fn => fn.op > 0 && fn.op < 1).OrderByDescending(fn => fn.ma.Item1).First().diff; // who'd a guessed - trust the angles

                var adjacency = differntialOpacities.Select(pnts => new
                {
                    pnt = pnts,
                    adjacent = differntialOpacities.Where(pnt2 => pnt2.op > 0 && pnt2.op < 1 && pnt2.diff.Item1 == pnts.diff.Item1 && pnt2.diff.Item2 == pnts.diff.Item2).ToList()
                }).Where(fn => fn.adjacent.Count > 0).ToList();
                if (adjacency.Count > 0)
                {
                    return adjacency.Select(fn => fn.pnt.op != 0 ? fn.adjacent.OrderByDescending(f2 => f2.ma.Item1).First() : fn.pnt).OrderByDescending(fn => fn.ma.Item1).First().diff;
                }
                else
                    // We'll go with the smallest difference 
                    return differntialOpacities.OrderBy(fn => Math.Pow(fn.diff.Item1, 2) + Math.Pow(fn.diff.Item2, 2)).First().diff;
            }
            // Returning the same object as current lets the caller's reference comparison diff !=
            // current end its walk.
            return current; // We're in the middle of something
        }
        /// <summary>
        /// Walks pixel by pixel from current until it comes within reach of one of points, then
        /// returns the nearest such point.
        /// </summary>
        public static Tuple<int, int> NextBoundaryPoint(byte[] bytes, int stride, Tuple<int, int> current, List<Tuple<int, int>> points)
        {
            Tuple<int, int> startCurrent = current;
            int pixelWidth = stride / 4;
            int pixelHeight = bytes.Length / stride;
            List<Tuple<int, int>> looked = new();
            Tuple<int, int> diff = new(0, 0);
            // Tuple is a class, so != compares references; the walk stops when
            // NextBoundaryLocation hands back its current argument, when points is empty, or after
            // 1000 steps.
            for (int b = 0; diff != current && points.Count > 0 && b < 1000; b++)
            {
                // On the first step diff is (0,0), so the starting pixel itself is tested and
                // recorded in looked.
                current = new(current.Item1 + diff.Item1, current.Item2 + diff.Item2);
                looked.Add(current);
                // A squared distance below 51 means within about 7.1 pixels; for example, (5,5)
                // with 50 is accepted and (6,4) with 52 is not.
                var list = points.Select(tpl => new { pnt = tpl, sqDiff = (double)(Math.Pow(tpl.Item1 - current.Item1, 2) + Math.Pow(tpl.Item2 - current.Item2, 2)) }).Where(fn => fn.sqDiff < 51).ToList();
                if (list.Count > 0)
                {
                    looked.Clear();
                    return list.OrderBy(fn => fn.sqDiff).First().pnt;
                }
                // Visited pixels are passed in as looked, so the walk does not step back onto
                // them.
                diff = NextBoundaryLocation(bytes, stride, current, looked);
            }
            // Failing the walk, headings are measured around the image centre from the pixel the
            // walk ended on.
            double currentAngle = Math.Atan2(current.Item2 - pixelHeight / 2.0, current.Item1 - pixelWidth / 2.0);
            // Keeps points whose heading lies within a half turn ahead of the current heading,
            // with wrap. For example, with currentAngle = 1.0, a heading of 2.0 is kept, -1.0 is
            // dropped since 1.0 - pi is -2.14, and -3.0 is kept. The survivors are ordered by
            // distance from current.
            var variance = points.Select(tpl => new { pnt = tpl, angle = Math.Atan2(tpl.Item2 - pixelHeight / 2.0, tpl.Item1 - pixelWidth / 2.0) }).Where(fn =>
            (fn.angle >= 0 && currentAngle >= 0 || fn.angle < 0 && currentAngle < 0) ? fn.angle>currentAngle && currentAngle + Math.PI > fn.angle : currentAngle<0? currentAngle + Math.PI > fn.angle : currentAngle - Math.PI > fn.angle).OrderBy(fn => Math.Pow(fn.pnt.Item1 - current.Item1, 2) + Math.Pow(fn.pnt.Item2 - current.Item2, 2)).ToList();
            if (variance.Count > 0)
            {
                return variance.First().pnt;
            }
            // If no point lies ahead, the walk's starting tuple is returned unchanged.
            return startCurrent; // We're stuck - back to where we started
        }

        /// <summary>The alpha of a Bgra32 pixel (0 when the point is outside the image).</summary>
        public static int PixelOpacity(byte[] bytes, int stride, Tuple<int, int> point)
        {
            // The width is taken as stride / 4, so rows are assumed to hold exactly four bytes per
            // pixel with no padding.
            int w = stride / 4, h = bytes.Length / stride;
            if (point.Item1 < 0 || point.Item2 < 0 || point.Item1 >= w || point.Item2 >= h) return 0;
            // In Bgra32, each pixel is stored as blue, green, red, alpha, so offset 3 is the alpha
            // byte.
            return bytes[point.Item2 * stride + point.Item1 * 4 + 3];
        }

    }
}
