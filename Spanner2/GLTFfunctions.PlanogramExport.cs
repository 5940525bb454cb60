using LiveChartsCore;
using MathNet.Numerics.Statistics;
using MathNet.Numerics.Statistics.Mcmc;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Win32;
using SharpGLTF.Materials;
using SharpGLTF.Schema2;
using SharpGLTF.Transforms;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Baml2006;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Xaml;
using Point = System.Windows.Point;
using Quaternion = System.Numerics.Quaternion;


namespace Spanner2
{
    /// <summary>
    /// Provides helper methods for exporting Spanner planogram data as glTF/GLB files,
    /// including geometry adjustment, transformations, material/tint, and overlay logic.
    /// </summary>
    public static partial class GLTFfunctions
    {
        /// <summary>
        /// Adjusts a planogram area's geometry and texture coordinates for display/export,
        /// supporting FSDU attachment effects by positioning the area in accurate 3D space and scaling the texture accordingly.
        /// </summary>
        /// <param name="positions">List of 3D vertex points (modified in place).</param>
        /// <param name="textures">Texture coordinates matching vertex points (modified in place).</param>
        /// <param name="adjustment">Ratio of adjustment to height (proportion moved along face).</param>
        /// <param name="sideIndex">Which side of a 3Dcube the area faces (1–6).</param>
        /// <param name="bounds">3D bounding rectangle for positioning.</param>
        public static void AdjustFSDUPositionsAndTextures(List<Point3D> positions, List<Point> textures, double adjustment, int sideIndex, Rect3D bounds)
        {
            // Only the six cube sides are handled; any other index returns with positions and
            // textures left untouched.
            if (sideIndex < 1 || sideIndex > 6) return;

            // 1. Adjust positions for FSDU attachments
            List<Point3D> adjustedPositions = new List<Point3D>();
            // Each returned proportion is a unit-cube corner; below 0.5 on an axis maps to the
            // lower bound, otherwise to the upper bound.
            List<Point3D> normalCubeProportions = ThreeDCube.CubeProportions(sideIndex).ToList();

            foreach (var point in normalCubeProportions)
            {
                double x = point.X < 0.5 ? bounds.X : bounds.X + bounds.SizeX;
                double z = point.Z < 0.5 ? bounds.Z : bounds.Z + bounds.SizeZ;
                double y;

                // Only corners that are high on both Y and Z drop; the other corners keep their
                // full box position, so the face tilts back from the front-top edge.
                if (point.Z < 0.5 || point.Y < 0.5)
                {
                    // Points at base of the cube stay at the base
                    y = point.Y < 0.5 ? bounds.Y : bounds.Y + bounds.SizeY;
                }
                else
                {
                    // Adjustment is length moved ALONG the face, so must project on Y
                    y = bounds.Y + (1 - adjustment) * bounds.SizeY;
                }

                // Positions come out in the same order as the corners from CubeProportions, which
                // the texture coordinates below rely on.
                adjustedPositions.Add(new Point3D(x, y, z));
            }

            // Replace positions in place
            positions.Clear();
            // The caller's list is replaced, so any index buffer built for the old vertex count
            // must still match the count returned by CubeProportions.
            positions.AddRange(adjustedPositions);

            // 2. Adjust textures for each relevant side for FSDU attachments
            if (sideIndex == 2)
            {
                textures.Clear();
                // The first vertex's V starts at the adjustment ratio, so only the visible part of
                // the image is mapped onto the lowered face instead of being squashed.
                textures.Add(new Point(0, adjustment));
                textures.Add(new Point(1, 0));
                textures.Add(new Point(0, 1));
                textures.Add(new Point(1, 1));
            }
            else if (sideIndex == 5)
            {
                textures.Clear();
                // On side 5 the second vertex takes the adjustment instead of the first.
                textures.Add(new Point(0, 0));
                textures.Add(new Point(1, adjustment));
                textures.Add(new Point(0, 1));
                textures.Add(new Point(1, 1));
            }
        }

        /// <summary>
        /// Infers which 3D side of the bounding box a set of positions corresponds to,
        /// and returns its index for texture/adjustment use.
        /// </summary>
        /// <param name="positions">List of 3D points (as in a glTF mesh vertex list).</param>
        /// <param name="bounds">Bounding box of the 3D planogram object.</param>
        /// <returns>Index between 1 and 6.</returns>
        public static int InferSideIndexFromPositions(List<Point3D> positions, Rect3D bounds)
        {
            // Identify which axis/face all points are constant along
            if (positions.All(p3d => Math.Abs(p3d.X - positions[0].X) < 0.0001))
            {
                // If X matches leftmost or rightmost bound
                return (Math.Abs(positions[0].X - bounds.X) < 0.0001) ? 5 : 2;
            }
            else if (positions.All(p3d => Math.Abs(p3d.Y - positions[0].Y) < 0.0001))
            {
                // If Y matches bottom or top bound
                return (Math.Abs(positions[0].Y - bounds.Y) < 0.0001) ? 4 : 3;
            }
            else if (Math.Abs(positions[0].Z - bounds.Z) < 0.0001)
            {
                // Reached when the points are constant on neither X nor Y; only the first point's
                // Z is tested here, not all of them.
                return 6;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Infers the side of a cube that a set of points belongs to, based on the axis along which all points are constant.
        /// </summary>
        /// <param name="positions">List of mesh vertex points.</param>
        /// <returns>Side index (1-6) according to cube mapping.</returns>
        private static int InferSideIndexFromPositions(List<Point3D> positions)
        {
            // Check if all X are the same
            if (positions.All(p3d => Math.Abs(p3d.X - positions[0].X) < 0.0001))
                return positions[0].X > 0.0001 ? 2 : 5;

            // Check if all Y are the same
            if (positions.All(p3d => Math.Abs(p3d.Y - positions[0].Y) < 0.0001))
                return positions[0].Y > 0.0001 ? 3 : 4;

            // If not, likely Z
            return positions[0].Z > 0.0001 ? 1 : 6;
        }

        /// <summary>
        /// Detects the likely location of a triangular transparent (alpha) side corner on a BitmapSource image.
        /// Returns x=percentage along top, y=percentage along side.
        /// </summary>
        /// <param name="bitmapSource">A WPF BitmapSource (32bpp or higher with alpha channel).</param>
        /// <returns>A tuple (top, side) with floating-point percentages in [0,1], or (0,0) if not detected.</returns>
        public static (double top, double side) TopTransparencyTriangleGradientIntercept(System.Windows.Media.Imaging.BitmapSource bitmapSource)
        {
            // Null check
            if (bitmapSource == null) return (0, 0);

            // Only support 32-bit images
            if (bitmapSource.Format.BitsPerPixel < 32) return (0, 0);

            // Convert to BGRA32 if not already
            if (bitmapSource.Format != System.Windows.Media.PixelFormats.Bgra32)
                bitmapSource = new FormatConvertedBitmap(bitmapSource, System.Windows.Media.PixelFormats.Bgra32, null, 0);

            // Exit if the image set is too small to measure
            if (bitmapSource.PixelHeight < 20 || bitmapSource.PixelWidth < 20) return (0, 0);

            //First find the point along the top that is the inversion of the gradient between the side and top edges
            //To do this we use the y value of the first transparent pixel down from the top, and identify a gradient
            //The gradient is determined from multiple points to smooth it out and find the intercept

            // Sample x positions along the top row (every 1/10 of width, plus the last pixel)
            List<int> pixelXList = Enumerable.Range(0, 10).Select(i => System.Convert.ToInt32(Math.Round(bitmapSource.PixelWidth * (i / 10.0)))).ToList();
            // The last column is added because the tenth step stops at 90% of the width, so the
            // right edge would otherwise never be sampled.
            pixelXList.Add(bitmapSource.PixelWidth - 1);

            // Each entry holds the first row, scanning down, whose alpha reaches 128; an
            // all-transparent column records the bottom row.
            List<int> firstTransparentPixels = new List<int>();  // y for first transparent pixel in each column

            // Four bytes per pixel for Bgra32; the rounding keeps each row a multiple of four
            // bytes, which CopyPixels needs.
            int stride = ((bitmapSource.PixelWidth * 32 + 31) / 32) * 4; // 32bpp, rounded up to next 4 bytes
            byte[] pixelData = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(pixelData, stride, 0);

            //build a datapoint to find the transparency gradient on the y axis
            foreach (int x in pixelXList)
            {
                // The loop increments y before it reads, so starting at -1 makes the first sample
                // row 0.
                int y = -1;
                byte alpha = 0;
                // Scan from top, but exit if over full height
                while (y < bitmapSource.PixelHeight - 1 && alpha < 128) //using 50% as a threshold to define a transparent pixel
                {
                    y++;
                    // Alpha is byte 3 of each pixel in BGRA order.
                    alpha = pixelData[y * stride + x * 4 + 3];
                }

                // Columns without any opaque pixel count as reaching the bottom, which pulls the
                // fitted line down.
                firstTransparentPixels.Add(y); //note that where there is no transparent pixel, y = PixelHeight-1
            }

            //Convert to normalised proportion format

            // Convert to proportion at each position
            double unproportionedX = Convert.ToDouble(bitmapSource.PixelWidth - 1);
            // Dividing by size minus one maps the first and last pixel to exactly 0 and 1; for
            // example, x = 199 in a 200-wide image gives 1.0.
            double unproportionedY = Convert.ToDouble(bitmapSource.PixelHeight - 1);

            // X values are proportions of width and Y values proportions of height, so the slope
            // is in face units and does not depend on image size.
            List<double> xList = pixelXList.Select(x => x / unproportionedX).ToList();
            List<double> yList = firstTransparentPixels.Select(y => y / unproportionedY).ToList();

            // Both lists have one entry per sampled column (eleven), so n is 11 unless the
            // sampling changes.
            int n = Math.Min(xList.Count, yList.Count);

            // For n < 2, no regression possible
            if (n < 2) return (0, 0);

            // Linear regression (ordinary least squares) formulae
            double sumX = 0, sumY = 0, sumXY = 0, sumXX = 0, sumYY = 0;
            // These are the running sums for ordinary least squares and Pearson r in one pass.
            for (int i = 0; i < n; i++)
            {
                sumX += xList[i];
                sumY += yList[i];
                sumXY += xList[i] * yList[i];
                sumXX += xList[i] * xList[i];
                sumYY += yList[i] * yList[i];
            }

            // Zero only when all sampled x are equal, which cannot happen with the spread used
            // here; the guard still protects the division.
            double denom = n * sumXX - sumX * sumX;

            // Avoid dividing by zero/unstable result
            if (Math.Abs(denom) < 1e-9) return (0, 0);

            // The fitted line is y = slope * x + intercept, with x and y both as proportions.
            double slope = (n * sumXY - sumX * sumY) / denom;
            // The intercept is the fitted y proportion at the left edge, x = 0.
            double intercept = (sumY - slope * sumX) / n;

            // Calculate correlation coefficient (r)
            double numerator = (n * sumXY - sumX * sumY);
            // When every column hits the same row, the Y variance is zero and this becomes zero.
            double label = Math.Sqrt((n * sumXX - sumX * sumX) * (n * sumYY - sumY * sumY));
            double r = 0;
            if (Math.Abs(label) > 1e-9)
            {
                // r_val squared gives r², which lies in [0, 1] whatever the sign of the slope.
                double r_val = numerator / label;
                r = r_val * r_val;  // r^2
            }
            else
            {
                // A flat line, meaning every column hits the same row, is accepted as a perfect
                // fit instead of being rejected.
                r = 1; // Fully correlated by default
            }

            // Don't accept models with low correlation
            if (r < 0.8) return (0, 0);

            // Don't accept models with slopes outside of plausible bounds.
            if (slope > 1.05 || slope < -1.05) return (0, 0);

            // Don't accept intercepts with a larger magnitude than pretty-much one axis
            double label2 = slope + intercept;
            // slope + intercept is the fitted y at the right edge, x = 1. Both ends may stray 2%
            // outside the image before the fit is rejected.
            if (intercept < -0.02 || intercept > 1.02 || label2 < -0.02 || label2 > 1.02) return (0, 0);

            // When both ends fall inside the image the raw fit is returned. Note that the first
            // value is the slope, not a top proportion.
            if (intercept >= 0 && label2 >= 0 && intercept <= 1 && label2 <= 1)
            {
                // This returns slope then left-edge y, matching the clamped branch below: (right
                // minus left, left).
                return (slope, intercept);
            }

            // Now a trap - sometimes the model intercept is outside of the pixels used
            // This doesn't matter- just normalise and/or invert

            // Clamp values to the range [0,1]
            if (intercept < 0) intercept = 0;
            // Clamping happens only within the 2% margin allowed above. For example, an intercept
            // of -0.01 becomes 0.
            if (intercept > 1) intercept = 1;

            // The right end is clamped on its own, so the returned slope is recomputed from the
            // two clamped ends.
            if (label2 < 0) label2 = 0;
            if (label2 > 1) label2 = 1;

            // This gives the same (slope, intercept) shape as the unclamped return, using right
            // minus left as the slope.
            return (label2 - intercept, intercept);
        }

        /// <summary>
        /// Generates a 4x4 matrix for placing and orienting an identical unit object (box, etc.)
        /// in a glTF scene replicating Spanner's world-coordinates system.
        /// </summary>
        /// <param name="height">Unit height in glTF units (meters).</param>
        /// <param name="width">Unit width in glTF (meters).</param>
        /// <param name="depth">Unit depth in glTF (meters).</param>
        /// <param name="orientation">Spanner orientation code for unit rotation.</param>
        /// <param name="x">X world position (meters) of unit (before placement offset).</param>
        /// <param name="y">Y world position (meters) of unit (before placement offset).</param>
        /// <param name="z">Z world position (meters) of unit (before placement offset).</param>
        /// <param name="angleDown">Forward tilt/angle (hundredths of a degree) of the unit.</param>
        /// <returns>A 4x4 matrix applying orientation and translation.</returns>
        public static Matrix4x4 ArrayMatrix(float height, float width, float depth, int orientation, float x, float y, float z, int angleDown)
        {
            // Helper for pivoted rotation
            Matrix4x4 RotateAroundPoint(Vector3 axis, float angleDegrees, Vector3 pivot)
            {
                // Translate, rotate, translate back. System.Numerics uses row vectors, so the left
                // matrix is applied first.
                Matrix4x4 toOrigin = Matrix4x4.CreateTranslation(-pivot);
                // System.Numerics takes radians, so the degrees are converted here.
                float radians = angleDegrees * (float)(Math.PI / 180);
                Matrix4x4 rotation = Matrix4x4.CreateFromAxisAngle(axis, radians);
                Matrix4x4 backToPivot = Matrix4x4.CreateTranslation(pivot);
                return toOrigin * rotation * backToPivot;
            }

            // Orientations below 5, and any unknown code, leave the unit unrotated before the tilt
            // and translation.
            Matrix4x4 matrix = Matrix4x4.Identity;

            float halfWidth = width / 2f;
            float halfHeight = height / 2f;
            float halfDepth = depth / 2f;

            //Switch statement for pivots and rotation axes (9 in total) and 4x directions for each of these
            switch (orientation)
            {
                // Each pivot uses half-extents so the rotated box sits back in the same
                // positive-octant footprint. This is why the pivot mixes width, height and depth
                // for each case.
                case 5:
                    matrix *= RotateAroundPoint(Vector3.UnitZ, -90, new Vector3(halfWidth, halfWidth, 0));
                    break;
                case 6:
                    matrix *= RotateAroundPoint(Vector3.UnitZ, 180, new Vector3(halfWidth, halfHeight, 0));
                    break;
                case 7:
                    matrix *= RotateAroundPoint(Vector3.UnitZ, 90, new Vector3(halfHeight, halfHeight, 0));
                    break;
                case 8:
                    // Cases 8 to 11 share this Y turn and then add a Z turn; the Y step must come
                    // first because the product multiplies left to right.
                    matrix *= RotateAroundPoint(Vector3.UnitY, -90, new Vector3(halfDepth, 0, halfDepth));
                    break;
                case 9:
                    matrix *= RotateAroundPoint(Vector3.UnitY, -90, new Vector3(halfDepth, 0, halfDepth));
                    matrix *= RotateAroundPoint(Vector3.UnitZ, -90, new Vector3(halfDepth, halfDepth, 0));
                    break;
                case 10:
                    matrix *= RotateAroundPoint(Vector3.UnitY, -90, new Vector3(halfDepth, 0, halfDepth));
                    matrix *= RotateAroundPoint(Vector3.UnitZ, 180, new Vector3(halfDepth, halfHeight, 0));
                    break;
                case 11:
                    matrix *= RotateAroundPoint(Vector3.UnitY, -90, new Vector3(halfDepth, 0, halfDepth));
                    matrix *= RotateAroundPoint(Vector3.UnitZ, 90, new Vector3(halfHeight, halfHeight, 0));
                    break;
                case 12:
                    // Cases 12 to 15 share this X turn.
                    matrix *= RotateAroundPoint(Vector3.UnitX, 90, new Vector3(0, halfDepth, halfDepth));
                    break;
                case 13:
                    matrix *= RotateAroundPoint(Vector3.UnitX, 90, new Vector3(0, halfDepth, halfDepth));
                    matrix *= RotateAroundPoint(Vector3.UnitZ, -90, new Vector3(halfWidth, halfWidth, 0));
                    break;
                case 14:
                    matrix *= RotateAroundPoint(Vector3.UnitX, 90, new Vector3(0, halfDepth, halfDepth));
                    matrix *= RotateAroundPoint(Vector3.UnitZ, 180, new Vector3(halfWidth, halfDepth, 0));
                    break;
                case 15:
                    matrix *= RotateAroundPoint(Vector3.UnitX, 90, new Vector3(0, halfDepth, halfDepth));
                    matrix *= RotateAroundPoint(Vector3.UnitZ, 90, new Vector3(halfDepth, halfDepth, 0));
                    break;
                case 16:
                    matrix *= RotateAroundPoint(Vector3.UnitX, -90, new Vector3(0, halfHeight, halfHeight));
                    break;
                case 17:
                    matrix *= RotateAroundPoint(Vector3.UnitX, -90, new Vector3(0, halfHeight, halfHeight));
                    matrix *= RotateAroundPoint(Vector3.UnitZ, -90, new Vector3(halfWidth, halfWidth, 0));
                    break;
                case 18:
                    matrix *= RotateAroundPoint(Vector3.UnitX, -90, new Vector3(0, halfHeight, halfHeight));
                    matrix *= RotateAroundPoint(Vector3.UnitZ, 180, new Vector3(halfWidth, halfDepth, 0));
                    break;
                case 19:
                    matrix *= RotateAroundPoint(Vector3.UnitX, -90, new Vector3(0, halfHeight, halfHeight));
                    matrix *= RotateAroundPoint(Vector3.UnitZ, 90, new Vector3(halfDepth, halfDepth, 0));
                    break;
                case 20:
                    matrix *= RotateAroundPoint(Vector3.UnitY, 90, new Vector3(halfWidth, 0, halfWidth));
                    break;
                case 21:
                    matrix *= RotateAroundPoint(Vector3.UnitY, 90, new Vector3(halfWidth, 0, halfWidth));
                    matrix *= RotateAroundPoint(Vector3.UnitZ, -90, new Vector3(halfDepth, halfDepth, 0));
                    break;
                case 22:
                    matrix *= RotateAroundPoint(Vector3.UnitY, 90, new Vector3(halfWidth, 0, halfWidth));
                    matrix *= RotateAroundPoint(Vector3.UnitZ, 180, new Vector3(halfDepth, halfHeight, 0));
                    break;
                case 23:
                    matrix *= RotateAroundPoint(Vector3.UnitY, 90, new Vector3(halfWidth, 0, halfWidth));
                    matrix *= RotateAroundPoint(Vector3.UnitZ, 90, new Vector3(halfHeight, halfHeight, 0));
                    break;
                case 24:
                    matrix *= RotateAroundPoint(Vector3.UnitY, 180, new Vector3(halfWidth, 0, halfDepth));
                    break;
                case 25:
                    matrix *= RotateAroundPoint(Vector3.UnitY, 180, new Vector3(halfWidth, 0, halfDepth));
                    matrix *= RotateAroundPoint(Vector3.UnitZ, -90, new Vector3(halfWidth, halfWidth, 0));
                    break;
                case 26:
                     // This is the only case that turns 180 degrees about X.
                     matrix *= RotateAroundPoint(Vector3.UnitX, 180, new Vector3(0, halfHeight, halfDepth));
                    break;
                case 27:
                    matrix *= RotateAroundPoint(Vector3.UnitY, 180, new Vector3(halfWidth, 0, halfDepth));
                    matrix *= RotateAroundPoint(Vector3.UnitZ, 90, new Vector3(halfHeight, halfHeight, 0));
                    break;
                default:
                    // No change: matrix stays as Identity
                    break;
            }

            //apply rotation for chest freezers/coolers too
            if (angleDown != 0)
            {
                // 0.00017453294 is π/18000, so 4500 hundredths of a degree gives about 0.785 rad,
                // or 45°.
                float angleInRadians = angleDown * 0.00017453294f; // hundredths of a degree to radians
                Matrix4x4 rotationAroundX = Matrix4x4.CreateRotationX(angleInRadians);
                // Applied after the orientation and before the translation, so the tilt is about
                // the world X axis through the unit's local origin, not its placed position.
                matrix *= rotationAroundX; // rotation around global X (world coordinates)
            }

            //never forget you have to translate (after rotating as above)
            matrix *= Matrix4x4.CreateTranslation(x, y, z);

            return matrix;
        }

        /// <summary>
        /// Returns a set of 4x4 transformation matrices needed to replicate a unit-packed pallet or box into the
        /// appropriate ~n x ~n x ~n local grid for export, respecting orientation and spacing.
        /// </summary>
        /// <param name="merchMatrix">Matrix for the spanning merch (pallet/box) as a whole (Spanner 2D -> world coords).</param>
        /// <param name="countX">Number of units (boxes/cases) across width.</param>
        /// <param name="countY">Number of units (boxes/cases) across height.</param>
        /// <param name="countZ">Number of units (boxes/cases) across depth.</param>
        /// <param name="unitWidthL">Individual unit width (Spanner world units, not meters).</param>
        /// <param name="unitHeightL">Individual unit height.</param>
        /// <param name="unitDepthL">Individual unit depth.</param>
        /// <param name="merchWidthL">Spanning merch width.</param>
        /// <param name="merchHeightL">Spanning merch height.</param>
        /// <param name="merchDepthL">Spanning merch depth.</param>
        /// <returns>List of 4x4 matrices for each unit in the grid.</returns>
        private static List<System.Numerics.Matrix4x4> MatricesForUnits(System.Numerics.Matrix4x4 merchMatrix, int countX, int countY, int countZ, long unitWidthL, long unitHeightL, long unitDepthL, long merchWidthL, long merchHeightL, long merchDepthL)
        {
            // Convert units to meters for glTF
            float unitWidth = unitWidthL / 1000000f;
            // Spanner lengths are in millionths of a metre; 1,000,000 becomes 1 m.
            float unitHeight = unitHeightL / 1000000f;
            float unitDepth = unitDepthL / 1000000f;
            float merchWidth = merchWidthL / 1000000f;
            float merchHeight = merchHeightL / 1000000f;
            float merchDepth = merchDepthL / 1000000f;

            // This can go negative if the units overfill the merch, which then makes the units
            // overlap evenly.
            float totalSpacingX = merchWidth - unitWidth * countX;
            float totalSpacingY = merchHeight - unitHeight * countY;
            float totalSpacingZ = merchDepth - unitDepth * countZ;

            // Each spacing region will end up between units: number of gaps is (count + 1)
            float spacingX = totalSpacingX / (countX + 1);
            float spacingY = totalSpacingY / (countY + 1);
            float spacingZ = totalSpacingZ / (countZ + 1);

            List<Matrix4x4> matrices = new List<Matrix4x4>();

            // Nested loops emit units in X, then Y, then Z order, giving countX*countY*countZ
            // matrices. A zero count on any axis returns an empty list.
            for (int x = 0; x < countX; x++)
            {
                for (int y = 0; y < countY; y++)
                {
                    for (int z = 0; z < countZ; z++)
                    {
                        // Each subsequent unit is shifted by unit size + spacing
                        float translateX = x * unitWidth + (x + 1) * spacingX;
                        float translateY = y * unitHeight + (y + 1) * spacingY;
                        float translateZ = z * unitDepth + (z + 1) * spacingZ;

                        Matrix4x4 localTranslation = Matrix4x4.CreateTranslation(translateX, translateY, translateZ);

                        // Apply local translation then parent merch matrix
                        Matrix4x4 combinedMatrix = localTranslation * merchMatrix;

                        matrices.Add(combinedMatrix);
                    }
                }
            }

            return matrices;
        }

        /// <summary>
        /// Converts a WPF Matrix3D (Media3D) into a Numerics.Matrix4x4 (for SharpGLTF/OpenGL import).
        /// </summary>
        /// <param name="matrix3D">WPF 3D transform matrix object.</param>
        /// <returns>SharpGLTF/Numerics equivalent 4x4 matrix.</returns>
        private static Matrix4x4 Matrix4x4FromTransform3DGroup(Matrix3D matrix3D)
        {
            // Only the offset row is divided by 1000; the rotation and scale terms are copied
            // unchanged. This converts WPF millimetre offsets to glTF metres.
            return new Matrix4x4((float)matrix3D.M11, (float)matrix3D.M12, (float)matrix3D.M13, (float)matrix3D.M14, (float)matrix3D.M21, (float)matrix3D.M22, (float)matrix3D.M23, (float)matrix3D.M24, (float)matrix3D.M31, (float)matrix3D.M32, (float)matrix3D.M33, (float)matrix3D.M34, (float)(matrix3D.OffsetX / 1000.0), (float)(matrix3D.OffsetY / 1000.0), (float)(matrix3D.OffsetZ / 1000.0), (float)matrix3D.M44);
        }

        /// <summary>
        /// Assembles a human-readable list of product/position information for export.
        /// </summary>
        /// <param name="psn">The PositionObj.</param>
        /// <returns>List of strings for logging (position, product code, stock, etc.).</returns>
        private static List<string> PositionInfo(PositionObj psn)
        {
            // The first line is a localised heading, so the exported text follows the current UI
            // language.
            List<string> prodInfo = new List<string>
            {
                $"{SpannerLanguage.Position} {SpannerLanguage._for} {SpannerLanguage.Product}:"
            };

            // Format and split product name for export.
            string[] PNSplit = psn.Product.Name.Split(" ");
            // This throws if the product name is null. An empty name gives one indented empty
            // line.
            List<string> PrinterProdName = new List<string> { "   " + PNSplit[0] };

            for (int s = 1; s < PNSplit.Length; s++)
            {
                // Split at reasonable lengths for readability.
                if (PrinterProdName[PrinterProdName.Count - 1].Length + PNSplit[s].Length <= 29)
                {
                    PrinterProdName[PrinterProdName.Count - 1] = PrinterProdName[PrinterProdName.Count - 1] + " " + PNSplit[s];
                }
                else
                {
                    PrinterProdName.Add("   " + PNSplit[s]);
                }
            }
            prodInfo.AddRange(PrinterProdName);

            // Add classification or measure details according to config string.
            if (!string.IsNullOrEmpty(psn.Planogram.gltfExport))
            {
                // The config is a comma list. "#n" adds classification column n, and "_a_b_c_d"
                // adds a sales measure.
                foreach (string cmd in psn.Planogram.gltfExport.Split(",", StringSplitOptions.None))
                {
                    if (cmd.StartsWith("#"))
                    {
                        // Classification (product attribute).
                        int si = Convert.ToInt32(cmd.Substring(1));
                        prodInfo.Add(psn.Planogram.Doc.ClassificationHeadings[si] + ": " + psn.Product.Classifications[si]);
                    }
                    if (cmd.StartsWith("_"))
                    {
                        // Sales value from measures (format: _store_period_dataModel_measure_)
                        try
                        {
                            // This needs at least four numbers. A malformed entry throws inside
                            // the try and is silently skipped.
                            List<int> si = cmd.Substring(1).Split("_", StringSplitOptions.None).Select(static s => Convert.ToInt32(s)).ToList();
                            // The fourth number selects both the measure object and the measure
                            // argument passed to GetSalesValue.
                            MeasureObj m = psn.Planogram.Doc.Measures[si[3]];
                            prodInfo.Add(m.ShortDescription + ": " + m.SelectedNumberFormat.ValueString(psn.Product.GetSalesValue(si[0], si[1], si[2], si[3])));
                        }
                        catch { }
                    }
                }
            }

            // Add stock and movement after measures.
            prodInfo.Add($"{SpannerLanguage.Stock}: {psn.UnitsStock}");
            // Days cover is only listed when there is movement, since with zero movement cover has
            // no meaning.
            if (psn.Movement > 0)
            {
                prodInfo.Add(SpannerLanguage.Movement + ": " + psn.Movement.ToString("N1"));
                prodInfo.Add($"{SpannerLanguage.Days} {SpannerLanguage.Cover}: {psn.DaysCover1DP}");
            }

            return prodInfo;
        }

        /// <summary>
        /// Applies a pseudo-lighting or material scheme onto a SharpGLTF MaterialBuilder, providing a little variety
        /// in how objects appear in glTF exports.
        /// </summary>
        /// <param name="material">Base SharpGLTF material to decorate.</param>
        /// <param name="materialStyle">Current style index: 0=matte, 1=standard, 2=unlit.</param>
        /// <returns>The MaterialBuilder with a stylistic scheme applied.</returns>
        public static MaterialBuilder ApplyMaterialStyle(MaterialBuilder material, int materialStyle)
        {
            // Style 1 and any unknown value return the material unchanged.
            switch (materialStyle)
            {
                case 0:
                    // Matte: no metallic, full roughness.
                    return material.WithMetallicRoughness(0.0f, 1);
                case 2:
                    // Untextured: simulate unshaded color
                    return material.WithUnlitShader();
                default:
                    return material;
            }
        }

        /// <summary>
        /// Applies rotation offsets to a node so that it faces the correct direction in meters for glTF.
        /// Use this method to address any rotations (particularly for the highlighting) that may have been added to an object.
        /// </summary>
        /// <param name="obj">The planogram object whose localized rotation(s) are described).</param>
        /// <param name="node">The output glTF scene node.</param>
        /// <param name="rotations">Observable list of rotation steps for the object (X, Z, angle, x/z deltas).</param>
        public static void ApplyRotations(PhysicalObj obj, Node node, System.Collections.ObjectModel.ObservableCollection<List<long>> rotations)
        {
            // Only rotation rows with at least five values whose start X is at or before the
            // object are used. Rows are assumed to be in ascending X order.
            if (rotations.Any(r => r.Count > 4 && r[0] <= obj.X))
            {
                List<List<long>> includedRotations = rotations.Where(r => r.Count > 4 && r[0] <= obj.X).ToList();

                double angle = 0;
                double x = 0;
                double z = 0;

                // Loop through each applicable rotation
                for (int i = 0; i < includedRotations.Count; i++)
                {
                    List<long> rotation = includedRotations[i];
                    // Each segment is measured from the previous rotation's start, and the first
                    // one from zero.
                    long previousx = (i == 0) ? 0 : includedRotations[i - 1][0];

                    // Offsets in local x and z axes
                    long xSegment = rotation[0] - previousx;
                    long zRemainder = obj.X - rotation[0];

                    // Add offsets calculated for current angle
                    x += xSegment * Math.Cos(angle) / 1000000;
                    z -= xSegment * Math.Sin(angle) / 1000000;

                    // Next angle step
                    angle += Math.PI * rotation[2] / 18000.0;

                    // If last rotation, apply final adjustments
                    if (i == includedRotations.Count - 1)
                    {
                        // After the last bend, the object's remaining X offset and its own Z are
                        // rotated into the final heading.
                        x += zRemainder * Math.Cos(angle) / 1000000 + obj.Z * Math.Sin(angle) / 1000000;
                        z += obj.Z * Math.Cos(angle) / 1000000 - zRemainder * Math.Sin(angle) / 1000000;
                    }

                    // Add user-defined delta offsets
                    x += rotation[3] / 1000000.0;
                    // Each row's delta, in millionths of a metre, is added after its own segment.
                    z += rotation[4] / 1000000.0;
                }

                // Recompute position using final angle/rotation/deltas
                double xn = obj.X * Math.Cos(angle) + obj.Z * Math.Sin(angle);
                double zn = obj.Z * Math.Cos(angle) - obj.X * Math.Sin(angle);

                double translationX = x - xn / 1000000;
                double translationZ = z - zn / 1000000;

                Vector3 translation = new Vector3(Convert.ToSingle(translationX), 0, Convert.ToSingle(translationZ));

                // Compute (local) rotating matrix and assign it to node as a local transform.
                if (Matrix4x4.Decompose(Matrix4x4.CreateFromQuaternion(Quaternion.CreateFromAxisAngle(Vector3.UnitY, Convert.ToSingle(angle))) * Matrix4x4.CreateTranslation(translation), out _, out Quaternion localRotation, out Vector3 localTranslation))
                {
                    // Decompose failing leaves the node unchanged; it should not fail for a pure
                    // rotation plus translation.
                    node.WithLocalTranslation(localTranslation).WithLocalRotation(localRotation);
                }
            }
        }

        /// <summary>
        /// Exports the current planogram to a GLB (Binary glTF) file with progress updates and optional export settings such as material style and image scaling.
        /// </summary>
        /// <param name="planogram">Spanner Planogram to export.</param>
        /// <param name="file">File path, or null to return the GLB bytes.</param>
        /// <param name="maxImageDimension">Downscale images to this max size (0 = none).</param>
        /// <param name="cutOutTransparency">Transparency (0-100%) for semi-transparent items.</param>
        /// <param name="materialStyle">Use style for exported materials (0=matte, 1=standard, 2=unlit).</param>
        /// <param name="progressBar">Viewmodel progress bar.</param>
        /// <param name="glbBytes">If buffer export, the output binary.</param>
        public static void ExportPlanogramGLB(PlanogramObj planogram, Object file, int maxImageDimension, string exportType, int cutOutTransparency, int materialStyle, ProgressBar progressBar, bool convertToUnits, out byte[] glbBytes)
        {
            // Any failure shows the message, copies the stack trace to the clipboard and returns
            // null bytes. Nothing is rethrown.
            try
            {
                //start by doing the on-UI-thread tasks
                //Set export progress bar back to nothing
                progressBar.Dispatcher.Invoke(() => { progressBar.Value = 0.05; }, DispatcherPriority.Background);

                //create a GLTF Model
                ModelRoot model = ModelRoot.CreateModel();
                // The file metadata records which tool produced the file.
                model.Asset.Generator = "Spanner the Space Planner (using SharpGLTF)";

                //Create a 3D Scene
                Scene scene = model.UseScene(planogram.Name);

                //Add all of the planogram's physical objects
                double pogPODs = Math.Max(1, Convert.ToDouble(planogram.PlanogramPhysicalObjects().Count));
                AddPlanogramObjectsToExport(planogram, model, scene, 0, pogPODs, maxImageDimension, cutOutTransparency, materialStyle, progressBar, convertToUnits);

                //Get AABB (axis aligned bounded box) values
                (Vector3 aabbMin, Vector3 aabbMax) = MeshDecoder.EvaluateBoundingBox(model.DefaultScene, 1);

                // Add metadata to the model

                JsonObject json = new JsonObject()
                {
                    ["Date"] = DateTime.Now.ToLongTimeString(),
                    ["n16"] = ToolkitFunctions.SE16(planogram.Name, true),
                    ["min x"] = aabbMin.X.ToString(CultureInfo.InvariantCulture),
                    ["min y"] = aabbMin.Y.ToString(CultureInfo.InvariantCulture),
                    ["min z"] = aabbMin.Z.ToString(CultureInfo.InvariantCulture),
                    ["max x"] = aabbMax.X.ToString(CultureInfo.InvariantCulture),
                    ["max y"] = aabbMax.Y.ToString(CultureInfo.InvariantCulture),
                    ["max z"] = aabbMax.Z.ToString(CultureInfo.InvariantCulture)
                };
                // Parsing the serialised string gives an unattached node copy, because a JsonNode
                // cannot belong to two parents.
                model.Asset.Extras = JsonNode.Parse(json.ToJsonString());

                //And highlighting legend settings etc to the Scene (so highlighting can be recreated if required or bring active when imported back into Spanner)
                JsonObject jsonHL = new JsonObject { ["HighlightType"] = planogram.Doc.Highlight.Type };
                // Only a highlight type other than "None" embeds the legend image.
                if (planogram.Doc.Highlight.Type != "None")
                {
                    BitmapSource bmp = planogram.Doc.Highlight.LegendImage();
                    byte[] jpg = ImageManipulation.ConvertBitmapSourceToJpgBytes(bmp);
                    // These bytes come from a JPEG encoder but are labelled image/png in the data
                    // URL.
                    string dataUrl = "data:image/png;base64," + Convert.ToBase64String(jpg);
                    jsonHL["Highlight"] = dataUrl;
                    jsonHL["HighlightPixelWidth"] = bmp.PixelWidth;
                    jsonHL["HighlightPixelHeight"] = bmp.PixelHeight;
                }
                // The legend is stored on the scene rather than the asset, as the comment above it
                // states.
                scene.Extras = JsonNode.Parse(jsonHL.ToJsonString());

                //Finally write to the desired dat type
                if (exportType.Contains("glb", StringComparison.OrdinalIgnoreCase))
                {
                    // A format is only written to disk when the file argument is a string path; a
                    // non-string object writes nothing.
                    if (file is string)
                    {
                        model.SaveGLB((string)file);
                    }
                }
                // Both checks run independently, so an export type naming both formats writes both
                // to the same path.
                if (exportType.Contains("gltf", StringComparison.OrdinalIgnoreCase))
                {
                    if (file is string)
                    {
                        model.SaveGLTF((string)file);
                    }
                }
                // A null file gives the GLB in memory whatever the export type; any other value
                // leaves the bytes null.
                if (file == null)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        model.WriteGLB(ms);
                        glbBytes = ms.ToArray();
                    }
                }
                else
                {
                    glbBytes = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Clipboard.SetText(ex.StackTrace);
                glbBytes = null;
            }

            //Set export progress bar back to nothing
            progressBar.Value = 0;
        }
    }
}
