/*
 * Rebuilds the triangle mesh of one face of a box-shaped solid spanning X to X+Width, Y to
 * Y+Height and 0 to Depth, whose four corners in the x-z plane can be rounded. The four corner
 * radii are first clamped against Width and Depth. The face's side value then picks one of six
 * builders. The faces in the planes y = Y and y = Y+Height get an inner quad joining the arc
 * centres, border triangles and a full quarter-circle fan at each rounded corner. The four other
 * faces get a flat quad plus strips that follow each adjacent corner arc for its first 45 degrees,
 * so two neighbouring faces meet halfway round a corner. All lengths are divided by 1000.0 when
 * they become scene coordinates, and texture coordinates are fractions of Width or Depth.
 */
using Microsoft.Data.Sqlite;
using SkiaSharp;
using System;
using System.Linq;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    public partial class FittingObj : PhysicalObj, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Fills three fresh local collections for the given face and only afterwards assigns them
        /// to the face mesh's Positions, TriangleIndices and TextureCoordinates. A side value that
        /// matches none of the six cases leaves all three empty, and assigning them clears the
        /// mesh. The cast of face.faceGeometry.Geometry to MeshGeometry3D throws
        /// InvalidCastException if that geometry is of another type. The method reads X, Y, Width,
        /// Height, Depth and the four corner radius fields of this object.
        /// </summary>
        public void UpdateDisplayTableFacePoints(ThreeDFaceObj face)
        {

            // Every Add to lightPoints below is paired with exactly one Add to lightTextures, so
            // the two stay the same length and index i in one matches index i in the other.
            // lightTriangles holds indices into lightPoints, three per triangle.
            Point3DCollection lightPoints = new Point3DCollection();
            Int32Collection lightTriangles = new Int32Collection();
            PointCollection lightTextures = new PointCollection();

            // Called before any geometry is built. Nothing is taken from it here, so only its side
            // effects can matter to this method.
            ThreeDCube.CubeFaceTextures();

            // Corner roles as the switch uses them: leftCutRad rounds the corner at x = X, z =
            // Depth, and rightCutRad the corner at x = X+Width, z = Depth. bottomCutRad rounds the
            // corner at x = X, z = 0, and topCutRad the corner at x = X+Width, z = 0. They come
            // from frontLeftRadius, frontRightRadius, backLeftRadius and backRightRadius
            // respectively.
            long leftCutRad;
            long rightCutRad;
            long bottomCutRad;
            long topCutRad;
            // With both back radii zero, only the z = Depth corners can be rounded, so each front
            // radius may use up to the smaller of Depth and Width. Example: Width 1200, Depth 800
            // and frontLeftRadius 1000 give leftCutRad = min(min(800, 1200), 1000) = 800.
            if (backLeftRadius == 0 && backRightRadius == 0)
            {
                leftCutRad = Math.Min(Math.Min(Depth, Width), frontLeftRadius);
                rightCutRad = Math.Min(Math.Min(Depth, Width), frontRightRadius);
            }
            else
            {
                // Once either back radius is non-zero, each front radius is capped at half the
                // smaller dimension, so any two radii along one edge sum to at most that edge.
                // Depth and Width are long, so the halving truncates. Width 1200 and Depth 801
                // give a cap of min(400, 600) = 400, and frontLeftRadius 1000 then yields
                // leftCutRad 400.
                leftCutRad = Math.Min(Math.Min(Depth / 2, Width / 2), frontLeftRadius);
                rightCutRad = Math.Min(Math.Min(Depth / 2, Width / 2), frontRightRadius);
            }
            // The back radii use the half cap whatever the front radii are. A zero back radius
            // stays zero and skips every block below that tests it for > 0.
            bottomCutRad = Math.Min(Math.Min(Depth / 2, Width / 2), backLeftRadius);
            topCutRad = Math.Min(Math.Min(Depth / 2, Width / 2), backRightRadius);

            // face.side is compared with the Preferences.CubeFaces values cast to int, and each
            // case builds one plane of the solid. There is no default branch, so an unmatched
            // value leaves the collections empty.
            int kk = face.side;
            switch (kk)
            {
                // This case builds the face in the plane z = Depth: a flat quad between the two
                // corner cuts, then a strip following each corner on that edge. Vertices come in
                // pairs at y = Y+Height (texture v 0) and y = Y (v 1). u is the distance from x =
                // X as a fraction of Width.
                case (int)Preferences.CubeFaces.top:
                    // The flat quad exists only when the two cuts leave a gap along the edge.
                    // Width 1000 with radii 300 and 400 leaves 300 units of flat face. Radii 500
                    // and 500 make 1000 < 1000 false, so only the curved strips are drawn.
                    if (leftCutRad + rightCutRad < Width)
                    {
                        // Vertex order is upper at the left cut, upper at the right cut, lower at
                        // the left cut, lower at the right cut. The literal indices below rely on
                        // this order.
                        lightPoints.Add(new Point3D((X + leftCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, Depth / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)leftCutRad / (double)Width, 0.0));
                        lightPoints.Add(new Point3D(X / 1000.0 + Width / 1000.0 - rightCutRad / 1000.0, Y / 1000.0 + Height / 1000.0, Depth / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0-(double)rightCutRad / (double)Width, 0.0));
                        lightPoints.Add(new Point3D((X + leftCutRad) / 1000.0, Y / 1000.0, Depth / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)leftCutRad / (double)Width, 1.0));
                        lightPoints.Add(new Point3D(X / 1000.0 + Width / 1000.0 - rightCutRad / 1000.0, Y / 1000.0, Depth / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0-(double)rightCutRad / (double)Width, 1.0));
                        // Literal indices 0 to 3 work because the quad is the first thing added in
                        // its case. When the quad is skipped, these triangles are skipped with it.
                        lightTriangles.Add(0);
                        lightTriangles.Add(2);
                        lightTriangles.Add(3);
                        lightTriangles.Add(0);
                        lightTriangles.Add(3);
                        lightTriangles.Add(1);
                    }
                    // The arc is built for any radius above zero.
                    // Every non-zero radius gets a curved part on this face, so the face follows
                    // the rounded corner.
                    if (leftCutRad > 0)
                    {
                        // Nine steps of pi/32 take the angle from 0 to pi/4, so this strip covers
                        // only the first 45 degrees of the corner's quarter circle. The left case
                        // covers the rest of that corner from its side. For leftCutRad 400 at k =
                        // 8, offsetX = 400 * sin(pi/4) ≈ 282.8 and offsetZ = 400 - 400 * cos(pi/4)
                        // ≈ 117.2, which places the last pair at x = X + 117.2, z = Depth - 117.2.
                        for (int k = 0; k < 9; k++)
                        {
                            double offsetX = (double)leftCutRad * Math.Sin(Math.PI * (double)k / 32.0);
                            double offsetZ = (double)leftCutRad - (double)leftCutRad * Math.Cos(Math.PI * (double)k / 32.0);
                            // At k = 0 both offsets are zero, so the first pair lands on (X +
                            // leftCutRad, Depth). That is the x of the quad's left edge, and the
                            // strip joins the quad without a gap.
                            lightPoints.Add(new Point3D((X + leftCutRad - offsetX) / 1000.0, Y / 1000.0 + Height / 1000.0, ((double)Depth - offsetZ) / 1000.0));
                            lightTextures.Add(new System.Windows.Point(((double)leftCutRad - offsetX) / (double)Width, 0.0));
                            
                            lightPoints.Add(new Point3D((X + leftCutRad - offsetX) / 1000.0, Y / 1000.0, ((double)Depth - offsetZ) / 1000.0));
                            lightTextures.Add(new System.Windows.Point(((double)leftCutRad - offsetX) / (double)Width, 1.0));
                            // From the second step on, the four newest vertices are the previous
                            // upper (Count-4), previous lower (Count-3), new upper (Count-2) and
                            // new lower (Count-1). Two triangles join them into one band, so k =
                            // 1..8 adds eight bands.
                            if (k > 0) {
                                lightTriangles.Add(lightPoints.Count-2);
                                lightTriangles.Add(lightPoints.Count-1);
                                lightTriangles.Add(lightPoints.Count-3);
                                lightTriangles.Add(lightPoints.Count-2);
                                lightTriangles.Add(lightPoints.Count-3);
                                lightTriangles.Add(lightPoints.Count-4);
                            }
                        }
                    }
                    // Mirror of the left strip at the corner x = X+Width, z = Depth. It is also
                    // limited to the first 45 degrees and meets the right case's strip at that
                    // angle.
                    if (rightCutRad > 0)
                    {
                        for (int k = 0; k < 9; k++)
                        {
                            double offsetX = (double)rightCutRad * Math.Sin(Math.PI * (double)k / 32.0);
                            double offsetZ = (double)rightCutRad - (double)rightCutRad * Math.Cos(Math.PI * (double)k / 32.0);
                            // Here x grows with offsetX, moving from X + Width - rightCutRad
                            // toward the corner, while the left strip's x shrank. At k = 8 with
                            // rightCutRad 400 the pair sits at x = X + Width - 117.2, z = Depth -
                            // 117.2.
                            lightPoints.Add(new Point3D((X + Width - rightCutRad + offsetX) / 1000.0, Y / 1000.0 + Height / 1000.0, ((double)Depth - offsetZ) / 1000.0));
                            lightTextures.Add(new System.Windows.Point(1.0-((double)rightCutRad - offsetX) / (double)Width, 0.0));

                            lightPoints.Add(new Point3D((X + Width - rightCutRad + offsetX) / 1000.0, Y / 1000.0, ((double)Depth - offsetZ) / 1000.0));
                            lightTextures.Add(new System.Windows.Point(1.0-((double)rightCutRad - offsetX) / (double)Width, 1.0));
                            // This strip advances in the opposite x direction, so the index order
                            // differs from the left strip's. Traced on a flat band, both strips'
                            // triangles wind the same way seen from the same side.
                            if (k > 0)
                            {
                                lightTriangles.Add(lightPoints.Count - 4);
                                lightTriangles.Add(lightPoints.Count - 3);
                                lightTriangles.Add(lightPoints.Count - 1);
                                lightTriangles.Add(lightPoints.Count - 4);
                                lightTriangles.Add(lightPoints.Count - 1);
                                lightTriangles.Add(lightPoints.Count - 2);
                            }
                        }
                    }
                    if (leftCutRad > 1000)
                    {
                        lightPoints.Add(new Point3D(X / 1000.0, Y / 1000.0 + Height / 1000.0, Depth / 1000.0));
                        lightTextures.Add(new System.Windows.Point(0.0, 0.0));
                    }
                    if (rightCutRad > 1000)
                    {
                        lightPoints.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0, Depth / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0, 1.0));
                    }

                    break;
                // Builds the face in the plane x = X+Width. The flat quad runs from z = Depth -
                // rightCutRad (u = rightCutRad/Depth) to z = topCutRad (u = 1 - topCutRad/Depth),
                // so u grows as z falls. v is 0 at y = Y+Height and 1 at y = Y.
                case (int)Preferences.CubeFaces.right:
                    // Example: Depth 800 with rightCutRad 300 and topCutRad 200 leaves z from 500
                    // down to 200 flat. Radii 400 and 400 leave nothing, and the quad is skipped.
                    if (rightCutRad + topCutRad < Depth)
                    {
                        lightPoints.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0 + Height / 1000.0, (Depth - rightCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)rightCutRad / (double)Depth, 0.0));
                        lightPoints.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0 + Height / 1000.0, topCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)topCutRad / (double)Depth, 0.0));
                        lightPoints.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0, (Depth - rightCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)rightCutRad / (double)Depth, 1.0));
                        lightPoints.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0, topCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0-(double)topCutRad / (double)Depth, 1.0));
                        lightTriangles.Add(0);
                        lightTriangles.Add(2);
                        lightTriangles.Add(3);
                        lightTriangles.Add(0);
                        lightTriangles.Add(3);
                        lightTriangles.Add(1);
                    }
                    // Strip for the corner at z = Depth seen from this face. It starts at
                    // (X+Width, Depth - rightCutRad), the quad's edge, and at k = 8 reaches (X +
                    // Width - 0.293r, Depth - 0.293r). The strip from the previous case stops at
                    // that same point, so the two faces close the corner between them.
                    if (rightCutRad > 0)
                    {
                        for (int k = 0; k < 9; k++)
                        {
                            double offsetZ = (double)rightCutRad * Math.Sin(Math.PI * (double)k / 32.0);
                            double offsetX = (double)rightCutRad - (double)rightCutRad * Math.Cos(Math.PI * (double)k / 32.0);
                            // Example with rightCutRad 400 at k = 4 (angle pi/8): offsetZ ≈ 153.1
                            // and offsetX ≈ 30.4, giving x = X + Width - 30.4 and z = Depth -
                            // 246.9.
                            lightPoints.Add(new Point3D((X + Width - offsetX) / 1000.0, Y / 1000.0 + Height / 1000.0, ((double)Depth - rightCutRad + offsetZ) / 1000.0));
                            lightTextures.Add(new System.Windows.Point((rightCutRad-offsetZ) / (double)Depth, 0.0));

                            lightPoints.Add(new Point3D((X + Width - offsetX) / 1000.0, Y / 1000.0, ((double)Depth - rightCutRad + offsetZ) / 1000.0));
                            lightTextures.Add(new System.Windows.Point((rightCutRad - offsetZ) / (double)Depth, 1.0));
                            // Same band layout and index order as the leftCutRad strip of the z =
                            // Depth face: previous pair at Count-4 and Count-3, new pair at
                            // Count-2 and Count-1.
                            if (k > 0)
                            {
                                lightTriangles.Add(lightPoints.Count - 2);
                                lightTriangles.Add(lightPoints.Count - 1);
                                lightTriangles.Add(lightPoints.Count - 3);
                                lightTriangles.Add(lightPoints.Count - 2);
                                lightTriangles.Add(lightPoints.Count - 3);
                                lightTriangles.Add(lightPoints.Count - 4);
                            }
                        }
                    }
                    // Strip for the corner at z = 0. It starts at (X+Width, topCutRad) on the
                    // quad's other edge and moves toward z = 0 and inward. It ends at 45 degrees,
                    // on the point where the bottom case's strip for the same corner ends.
                    if (topCutRad > 0)
                    {
                        for (int k = 0; k < 9; k++)
                        {
                            double offsetZ = (double)topCutRad * Math.Sin(Math.PI * (double)k / 32.0);
                            double offsetX = (double)topCutRad - (double)topCutRad * Math.Cos(Math.PI * (double)k / 32.0);
                            // At k = 8 with topCutRad 200, offsetZ ≈ 141.4 and offsetX ≈ 58.6, so
                            // the pair sits at x = X + Width - 58.6, z = 58.6.
                            lightPoints.Add(new Point3D((X + Width - offsetX) / 1000.0, Y / 1000.0 + Height / 1000.0, ((double)topCutRad - offsetZ) / 1000.0));
                            lightTextures.Add(new System.Windows.Point(1.0 - ((double)topCutRad - offsetX) / (double)Depth, 0.0));

                            lightPoints.Add(new Point3D((X + Width - offsetX) / 1000.0, Y / 1000.0, ((double)topCutRad - offsetZ) / 1000.0));
                            lightTextures.Add(new System.Windows.Point(1.0 - ((double)topCutRad - offsetX) / (double)Depth, 1.0));
                            // This strip runs toward smaller z, opposite to the rightCutRad strip,
                            // so its index order is reversed to keep the same winding.
                            if (k > 0)
                            {
                                lightTriangles.Add(lightPoints.Count - 4);
                                lightTriangles.Add(lightPoints.Count - 3);
                                lightTriangles.Add(lightPoints.Count - 1);
                                lightTriangles.Add(lightPoints.Count - 4);
                                lightTriangles.Add(lightPoints.Count - 1);
                                lightTriangles.Add(lightPoints.Count - 2);
                            }
                        }
                    }
                    if (rightCutRad > 1000)
                    {
                        lightPoints.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0 + Height / 1000.0, Depth / 1000.0));
                        lightTextures.Add(new System.Windows.Point(0.0, 0.0));

                    }
                    if (rightCutRad > 1000)
                    {
                        lightPoints.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0, 0));
                        lightTextures.Add(new System.Windows.Point(1.0, 1.0));

                    }

                    break;

                // Builds the face in the plane y = Y+Height from separate triangles: an inner quad
                // whose corners are the four arc centres, border triangles between that quad and
                // the outer edges, and a 16-triangle fan at each rounded corner. Texture u follows
                // x over Width and v follows z over Depth.
                case (int)Preferences.CubeFaces.front:
                    // The inner quad is drawn only when at least one pair of corners along an x
                    // edge, and one pair along a z edge, leaves a gap. With all four radii zero
                    // its corners are the outer corners (X, 0), (X+Width, 0), (X, Depth) and
                    // (X+Width, Depth). No corner block runs in that case, so the quad is the
                    // whole face.
                    if (leftCutRad + rightCutRad < Width || bottomCutRad + topCutRad < Width)
                    {
                        if (rightCutRad + topCutRad < Depth || leftCutRad + bottomCutRad < Depth)
                        {
                            // Index 0 is the centre of the corner at (X, 0) and index 1 the centre
                            // of the corner at (X+Width, 0). Indices 2 and 3 are the centres of
                            // the corners at (X, Depth) and (X+Width, Depth).
                            lightPoints.Add(new Point3D((X + bottomCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, bottomCutRad / 1000.0));
                            lightTextures.Add(new System.Windows.Point((double)bottomCutRad / (double)Width, (double)bottomCutRad / (double)Depth));
                            lightPoints.Add(new Point3D((X + Width - topCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, topCutRad / 1000.0));
                            lightTextures.Add(new System.Windows.Point(1.0-(double)topCutRad / (double)Width,(double)topCutRad / (double)Depth));
                            lightPoints.Add(new Point3D((X + leftCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, (Depth - leftCutRad) / 1000.0));
                            lightTextures.Add(new System.Windows.Point((double)leftCutRad / (double)Width, 1.0- (double)leftCutRad / (double)Depth));
                            lightPoints.Add(new Point3D((X + Width - rightCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, (Depth - rightCutRad) / 1000.0));
                            lightTextures.Add(new System.Windows.Point(1.0-(double)rightCutRad / (double)Width, 1.0- (double)rightCutRad / (double)Depth));

                            // Triangles (0, 2, 3) and (0, 3, 1) split the quad along the diagonal
                            // from index 0 to index 3.
                            lightTriangles.Add(0);
                            lightTriangles.Add(2);
                            lightTriangles.Add(3);
                            lightTriangles.Add(0);
                            lightTriangles.Add(3);
                            lightTriangles.Add(1);
                        }
                    }

                    // Here any radius above zero adds corner geometry, as on the side faces.
                    if (leftCutRad > 0)
                    {
                        // Unlike the strips on the other faces, each corner block here adds one
                        // vertex and one index at a time, so every three consecutive single Adds
                        // form one triangle. This triangle joins the centre at (X + bottomCutRad,
                        // bottomCutRad), the edge x = X at z = Depth - leftCutRad, and this
                        // corner's centre. It fills half of the border strip along x = X, and the
                        // bottomCutRad block fills the other half.
                        lightPoints.Add(new Point3D((X + bottomCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, bottomCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)bottomCutRad / (double)Width, (double)bottomCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D(X / 1000.0, Y / 1000.0 + Height / 1000.0, (Depth - leftCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point(0.0, 1.0 - (double)leftCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + leftCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, (Depth - leftCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)leftCutRad / (double)Width, 1.0 - (double)leftCutRad / (double)Depth));
                        // Index of the arc centre (X + leftCutRad, Depth - leftCutRad) just added.
                        // Every fan triangle below starts from it.
                        int bugLeftCounter = lightPoints.Count - 1;
                        lightTriangles.Add(bugLeftCounter);

                        // Seventeen steps of pi/32 sweep the whole quarter circle, from (X, Depth
                        // - r) at k = 0 to (X + r, Depth) at k = 16. With r = 400 at k = 8, x = X
                        // + 400 - 282.8 = X + 117.2 and z = Depth - 400 + 282.8 = Depth - 117.2.
                        // This is the same 45-degree point where the strips of the two
                        // neighbouring faces meet.
                        for (int k = 0; k < 17; k++)
                        {
                            double angle = k * Math.PI / 32.0;
                            lightPoints.Add(new Point3D((X + leftCutRad - leftCutRad * Math.Cos(angle)) / 1000.0, Y / 1000.0 + Height / 1000.0, (Depth - leftCutRad + leftCutRad * Math.Sin(angle)) / 1000.0));
                            lightTextures.Add(new System.Windows.Point((leftCutRad - leftCutRad * Math.Cos(angle)) / Width, 1.0 - (leftCutRad - leftCutRad * Math.Sin(angle)) / Depth));
                            // Each step after the first adds triangle (centre, previous, current),
                            // giving 16 fan triangles. Three Adds per step keep the index count a
                            // multiple of three.
                            if (k > 0)
                            {
                                lightTriangles.Add(bugLeftCounter);
                                lightTriangles.Add(lightPoints.Count - 2);
                                lightTriangles.Add(lightPoints.Count - 1);
                            }
                        }

                        // The centre is added again as a fresh vertex. With (X + leftCutRad,
                        // Depth) and (X + Width - rightCutRad, Depth) it forms a triangle along
                        // the z = Depth edge. Together with the last triangle of the rightCutRad
                        // block, it covers the strip between the two z = Depth centres and that
                        // edge.
                        lightPoints.Add(new Point3D((X + leftCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, (Depth - leftCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)leftCutRad / (double)Width, 1.0 - (double)leftCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + leftCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, Depth / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)leftCutRad / (double)Width, 1.0));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width - rightCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, Depth / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)rightCutRad / (double)Width, 1.0));
                        lightTriangles.Add(lightPoints.Count - 1);
                    }

                    // Same pattern for the corner at (X, 0). The triangle (centre, (X,
                    // bottomCutRad), (X, Depth - leftCutRad)) fills the part of the x = X border
                    // strip that the leftCutRad block leaves.
                    if (bottomCutRad > 0)
                    {
                        lightPoints.Add(new Point3D((X + bottomCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, bottomCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)bottomCutRad / (double)Width, (double)bottomCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D(X / 1000.0, Y / 1000.0 + Height / 1000.0, bottomCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point(0.0, (double)bottomCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D(X / 1000.0, Y / 1000.0 + Height / 1000.0, (Depth - leftCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point(0.0, 1.0 - (double)leftCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        // Count - 3 points back to the first of the three vertices just added, the
                        // centre (X + bottomCutRad, bottomCutRad).
                        int bugLeftCounter = lightPoints.Count - 3;
                        // The arc runs from (X, bottomCutRad) at k = 0 to (X + bottomCutRad, 0) at
                        // k = 16. With bottomCutRad 200 at k = 8, x = X + 200 - 141.4 = X + 58.6
                        // and z = 200 - 141.4 = 58.6.
                        for (int k = 0; k < 17; k++)
                        {
                            double angle = k * Math.PI / 32.0;
                            lightPoints.Add(new Point3D((X + bottomCutRad - bottomCutRad * Math.Cos(angle)) / 1000.0, Y / 1000.0 + Height / 1000.0, (bottomCutRad - bottomCutRad * Math.Sin(angle)) / 1000.0));
                            lightTextures.Add(new System.Windows.Point((bottomCutRad - bottomCutRad * Math.Cos(angle)) / Width, (bottomCutRad - bottomCutRad * Math.Sin(angle)) / Depth));
                            // Around its centre, this arc turns the opposite way to the leftCutRad
                            // arc. The triangle is therefore written (centre, current, previous)
                            // to keep the same winding as the other fans on this face.
                            if (k > 0)
                            {
                                lightTriangles.Add(bugLeftCounter);
                                lightTriangles.Add(lightPoints.Count - 1);
                                lightTriangles.Add(lightPoints.Count - 2);
                            }
                        }

                        // Closing triangle: (X + bottomCutRad, 0), this centre, and the centre of
                        // the corner at (X + Width, 0). With the last triangle of the topCutRad
                        // block, it fills the border strip along z = 0.
                        lightPoints.Add(new Point3D((X + bottomCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, 0.0));
                        lightTextures.Add(new System.Windows.Point((double)bottomCutRad / (double)Width, 0.0));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + bottomCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, bottomCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)bottomCutRad / (double)Width, (double)bottomCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width - topCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, topCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)topCutRad / (double)Width, (double)topCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);
                    }

                    // Corner at (X + Width, Depth). The first triangle joins this centre with the
                    // edge x = X+Width at z = Depth - rightCutRad and z = topCutRad, half of the x
                    // = X+Width border strip. The topCutRad block supplies the other half.
                    if (rightCutRad > 0)
                    {
                        lightPoints.Add(new Point3D((X + Width - rightCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, (Depth - rightCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)rightCutRad / (double)Width, 1.0 - (double)rightCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0 + Height / 1000.0, (Depth - rightCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0, 1.0 - (double)rightCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0 + Height / 1000.0, topCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0, (double)topCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        // Count - 3 is the centre (X + Width - rightCutRad, Depth - rightCutRad),
                        // the first vertex of the triangle just added.
                        int bugLeftCounter = lightPoints.Count - 3;
                        // The arc runs from (X + Width - r, Depth) at k = 0 to (X + Width, Depth -
                        // r) at k = 16. It turns the same way as the leftCutRad arc, hence the
                        // same (centre, previous, current) order.
                        for (int k = 0; k < 17; k++)
                        {
                            double angle = k * Math.PI / 32.0;
                            lightPoints.Add(new Point3D((X + Width - rightCutRad + rightCutRad * Math.Sin(angle)) / 1000.0, Y / 1000.0 + Height / 1000.0, (Depth - rightCutRad + rightCutRad * Math.Cos(angle)) / 1000.0));
                            lightTextures.Add(new System.Windows.Point(1.0 - (rightCutRad - rightCutRad * Math.Sin(angle)) / Width, 1.0 - (rightCutRad - rightCutRad * Math.Cos(angle)) / Depth));
                            if (k > 0)
                            {
                                lightTriangles.Add(bugLeftCounter);
                                lightTriangles.Add(lightPoints.Count - 2);
                                lightTriangles.Add(lightPoints.Count - 1);
                            }
                        }

                        // Closing triangle: the leftCutRad centre, then (X + Width - rightCutRad,
                        // Depth) and this corner's centre. It completes the z = Depth border
                        // together with the leftCutRad block's last triangle.
                        lightPoints.Add(new Point3D((X + leftCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, (Depth - leftCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)leftCutRad / (double)Width, 1.0 - (double)leftCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width - rightCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, Depth / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)rightCutRad / (double)Width, 1.0));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width - rightCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, (Depth - rightCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)rightCutRad / (double)Width, 1.0 - (double)rightCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);
                    }

                    // Corner at (X + Width, 0). Its first triangle is the other half of the x =
                    // X+Width border strip started by the rightCutRad block.
                    if (topCutRad > 0)
                    {
                        lightPoints.Add(new Point3D((X + Width - topCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, topCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)topCutRad / (double)Width, (double)topCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width - rightCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, (Depth - rightCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)topCutRad / (double)Width, 1.0 - (double)rightCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0 + Height / 1000.0, topCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0, (double)topCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        // Count - 3 is the centre (X + Width - topCutRad, topCutRad), the first of
                        // the three vertices just added.
                        int bugLeftCounter = lightPoints.Count - 3;
                        // The arc runs from (X + Width - t, 0) at k = 0 to (X + Width, t) at k =
                        // 16. It turns like the bottomCutRad arc, so its triangles are (centre,
                        // current, previous).
                        for (int k = 0; k < 17; k++)
                        {
                            double angle = k * Math.PI / 32.0;
                            lightPoints.Add(new Point3D((X + Width - topCutRad + topCutRad * Math.Sin(angle)) / 1000.0, Y / 1000.0 + Height / 1000.0, (topCutRad - topCutRad * Math.Cos(angle)) / 1000.0));
                            lightTextures.Add(new System.Windows.Point(1.0 - (topCutRad - topCutRad * Math.Sin(angle)) / Width, (topCutRad - topCutRad * Math.Cos(angle)) / Depth));
                            if (k > 0)
                            {
                                lightTriangles.Add(bugLeftCounter);
                                lightTriangles.Add(lightPoints.Count - 1);
                                lightTriangles.Add(lightPoints.Count - 2);
                            }
                        }

                        // Last triangle: (X + bottomCutRad, 0), this centre and (X + Width -
                        // topCutRad, 0). It is the rest of the z = 0 border strip.
                        lightPoints.Add(new Point3D((X + bottomCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, 0.0));
                        lightTextures.Add(new System.Windows.Point((double)bottomCutRad / (double)Width, 0.0));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width - topCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, topCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)topCutRad / (double)Width, (double)topCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width - topCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, 0.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)topCutRad / (double)Width, 0.0));
                        lightTriangles.Add(lightPoints.Count - 1);
                    }

                    break;
                // Builds the face in the plane y = Y with the same layout as the previous case:
                // inner quad, border triangles and a quarter-circle fan per rounded corner. Within
                // each triangle the vertex or index order is reversed relative to that case. So
                // seen from one side, the triangles of this face wind opposite to those of the y =
                // Y+Height face.
                case (int)Preferences.CubeFaces.back:
                    // Same gap conditions as the previous case, so the inner quad appears on both
                    // faces or on neither.
                    if (leftCutRad + rightCutRad < Width || bottomCutRad + topCutRad < Width)
                    {
                        if (rightCutRad + topCutRad < Depth || leftCutRad + bottomCutRad < Depth)
                        {
                            // The two z = Depth centres come first here, then the two z = 0
                            // centres. The same literal indices (0, 2, 3) and (0, 3, 1) therefore
                            // produce the opposite winding.
                            lightPoints.Add(new Point3D((X + leftCutRad) / 1000.0, Y / 1000.0, (Depth - leftCutRad) / 1000.0));
                            lightTextures.Add(new System.Windows.Point((double)leftCutRad / (double)Width, (double)leftCutRad / (double)Depth));

                            lightPoints.Add(new Point3D((X + Width - rightCutRad) / 1000.0, Y / 1000.0, (Depth - rightCutRad) / 1000.0));
                            lightTextures.Add(new System.Windows.Point(1.0 - (double)rightCutRad / (double)Width, (double)rightCutRad / (double)Depth));

                            lightPoints.Add(new Point3D((X + bottomCutRad) / 1000.0, Y / 1000.0, bottomCutRad / 1000.0));
                            lightTextures.Add(new System.Windows.Point((double)bottomCutRad / (double)Width, 1.0 - (double)bottomCutRad / (double)Depth));

                            lightPoints.Add(new Point3D((X + Width - topCutRad) / 1000.0, Y / 1000.0, topCutRad / 1000.0));
                            lightTextures.Add(new System.Windows.Point(1.0 - (double)topCutRad / (double)Width, 1.0 - (double)topCutRad / (double)Depth));

                            // Indices 0 to 3 refer to the quad vertices above, which are the first
                            // four added in this case.
                            lightTriangles.Add(0);
                            lightTriangles.Add(2);
                            lightTriangles.Add(3);
                            lightTriangles.Add(0);
                            lightTriangles.Add(3);
                            lightTriangles.Add(1);
                        }
                    }

                    // Corner at (X, Depth). The first triangle lists this corner's centre second,
                    // which is why the fan centre below is taken as Count - 2.
                    if (leftCutRad > 0)
                    {
                        lightPoints.Add(new Point3D((X + bottomCutRad) / 1000.0, Y / 1000.0, bottomCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)bottomCutRad / (double)Width, (double)bottomCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + leftCutRad) / 1000.0, Y / 1000.0, (Depth - leftCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)leftCutRad / (double)Width, 1.0 - (double)leftCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D(X / 1000.0, Y / 1000.0, (Depth - leftCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point(0.0, 1.0 - (double)leftCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        // Count - 2 is the middle vertex of the three just added, the centre (X +
                        // leftCutRad, Depth - leftCutRad).
                        int bugLeftCounter = lightPoints.Count - 2;
                        for (int k = 0; k < 17; k++)
                        {
                            double angle = k * Math.PI / 32.0;
                            lightPoints.Add(new Point3D((X + leftCutRad - leftCutRad * Math.Cos(angle)) / 1000.0, Y / 1000.0, (Depth - leftCutRad + leftCutRad * Math.Sin(angle)) / 1000.0));
                            lightTextures.Add(new System.Windows.Point((leftCutRad - leftCutRad * Math.Cos(angle)) / Width, 1.0 - (leftCutRad - leftCutRad * Math.Sin(angle)) / Depth));
                            // Same arc points as the previous case's leftCutRad fan, with current
                            // and previous swapped to reverse the winding.
                            if (k > 0)
                            {
                                lightTriangles.Add(bugLeftCounter);
                                lightTriangles.Add(lightPoints.Count - 1);
                                lightTriangles.Add(lightPoints.Count - 2);
                            }
                        }

                        lightPoints.Add(new Point3D((X + leftCutRad) / 1000.0, Y / 1000.0, (Depth - leftCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)leftCutRad / (double)Width, 1.0 - (double)leftCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        // Triangle along z = Depth: the centre, (X + Width - rightCutRad, Depth)
                        // and (X + leftCutRad, Depth), the previous case's triangle with its last
                        // two vertices swapped.
                        lightPoints.Add(new Point3D((X + Width - rightCutRad) / 1000.0, Y / 1000.0, Depth / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)rightCutRad / (double)Width, 1.0));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + leftCutRad) / 1000.0, Y / 1000.0, Depth / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)leftCutRad / (double)Width, 1.0));
                        lightTriangles.Add(lightPoints.Count - 1);
                    }

                    // Corner at (X, 0). The border triangle (centre, (X, Depth - leftCutRad), (X,
                    // bottomCutRad)) is the matching triangle of the previous case with its last
                    // two vertices swapped.
                    if (bottomCutRad > 0)
                    {
                        lightPoints.Add(new Point3D((X + bottomCutRad) / 1000.0, Y / 1000.0, bottomCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)bottomCutRad / (double)Width, (double)bottomCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D(X / 1000.0, Y / 1000.0, (Depth - leftCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point(0.0, 1.0 - (double)leftCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D(X / 1000.0, Y / 1000.0, bottomCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point(0.0, (double)bottomCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        // Count - 3 is the centre (X + bottomCutRad, bottomCutRad), the first
                        // vertex of the triangle above.
                        int bugLeftCounter = lightPoints.Count - 3;
                        for (int k = 0; k < 17; k++)
                        {
                            double angle = k * Math.PI / 32.0;
                            lightPoints.Add(new Point3D((X + bottomCutRad - bottomCutRad * Math.Cos(angle)) / 1000.0, Y / 1000.0, (bottomCutRad - bottomCutRad * Math.Sin(angle)) / 1000.0));
                            lightTextures.Add(new System.Windows.Point((bottomCutRad - bottomCutRad * Math.Cos(angle)) / Width, (bottomCutRad - bottomCutRad * Math.Sin(angle)) / Depth));
                            // The arc points match the previous case's bottomCutRad fan. The order
                            // (centre, previous, current) is the swap of that case's order.
                            if (k > 0)
                            {
                                lightTriangles.Add(bugLeftCounter);
                                lightTriangles.Add(lightPoints.Count - 2);
                                lightTriangles.Add(lightPoints.Count - 1);
                            }
                        }

                        // Triangle along z = 0 from (X + bottomCutRad, 0) to the centre of the
                        // corner at (X + Width, 0), closed back at this corner's centre.
                        lightPoints.Add(new Point3D((X + bottomCutRad) / 1000.0, Y / 1000.0, 0.0));
                        lightTextures.Add(new System.Windows.Point((double)bottomCutRad / (double)Width, 0.0));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width - topCutRad) / 1000.0, Y / 1000.0, topCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)topCutRad / (double)Width, (double)topCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + bottomCutRad) / 1000.0, Y / 1000.0, bottomCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)bottomCutRad / (double)Width, (double)bottomCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);
                    }

                    // Corner at (X + Width, Depth). The border triangle lists (X + Width,
                    // topCutRad) before (X + Width, Depth - rightCutRad), the reverse of the
                    // previous case.
                    if (rightCutRad > 0)
                    {
                        lightPoints.Add(new Point3D((X + Width - rightCutRad) / 1000.0, Y / 1000.0, (Depth - rightCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)rightCutRad / (double)Width, 1.0 - (double)rightCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0, topCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0, (double)topCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0, (Depth - rightCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0, 1.0 - (double)rightCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        // Count - 3 is the centre (X + Width - rightCutRad, Depth - rightCutRad).
                        int bugLeftCounter = lightPoints.Count - 3;
                        for (int k = 0; k < 17; k++)
                        {
                            double angle = k * Math.PI / 32.0;
                            lightPoints.Add(new Point3D((X + Width - rightCutRad + rightCutRad * Math.Sin(angle)) / 1000.0, Y / 1000.0, (Depth - rightCutRad + rightCutRad * Math.Cos(angle)) / 1000.0));
                            lightTextures.Add(new System.Windows.Point(1.0 - (rightCutRad - rightCutRad * Math.Sin(angle)) / Width, 1.0 - (rightCutRad - rightCutRad * Math.Cos(angle)) / Depth));
                            // (centre, current, previous) reverses the previous case's rightCutRad
                            // fan, which used (centre, previous, current).
                            if (k > 0)
                            {
                                lightTriangles.Add(bugLeftCounter);
                                lightTriangles.Add(lightPoints.Count - 1);
                                lightTriangles.Add(lightPoints.Count - 2);
                            }
                        }

                        lightPoints.Add(new Point3D((X + leftCutRad) / 1000.0, Y / 1000.0, (Depth - leftCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)leftCutRad / (double)Width, 1.0 - (double)leftCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width - rightCutRad) / 1000.0, Y / 1000.0, (Depth - rightCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)rightCutRad / (double)Width, 1.0 - (double)rightCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width - rightCutRad) / 1000.0, Y / 1000.0, Depth / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)rightCutRad / (double)Width, 1.0));
                        lightTriangles.Add(lightPoints.Count - 1);
                    }

                    // Corner at (X + Width, 0). The border triangle is the previous case's with
                    // its last two vertices swapped.
                    if (topCutRad > 0)
                    {
                        lightPoints.Add(new Point3D((X + Width - topCutRad) / 1000.0, Y / 1000.0, topCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)topCutRad / (double)Width, (double)topCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0, topCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0, (double)topCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width - rightCutRad) / 1000.0, Y / 1000.0, (Depth - rightCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)rightCutRad / (double)Width, 1.0 - (double)rightCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);

                        // Count - 3 is the centre (X + Width - topCutRad, topCutRad).
                        int bugLeftCounter = lightPoints.Count - 3;
                        for (int k = 0; k < 17; k++)
                        {
                            double angle = k * Math.PI / 32.0;
                            lightPoints.Add(new Point3D((X + Width - topCutRad + topCutRad * Math.Sin(angle)) / 1000.0, Y / 1000.0, (topCutRad - topCutRad * Math.Cos(angle)) / 1000.0));
                            lightTextures.Add(new System.Windows.Point(1.0 - (topCutRad - topCutRad * Math.Sin(angle)) / Width, (topCutRad - topCutRad * Math.Cos(angle)) / Depth));
                            // (centre, previous, current) is the reverse of the previous case's
                            // topCutRad fan.
                            if (k > 0)
                            {
                                lightTriangles.Add(bugLeftCounter);
                                lightTriangles.Add(lightPoints.Count - 2);
                                lightTriangles.Add(lightPoints.Count - 1);
                            }
                        }

                        // Closing triangle along z = 0: (X + bottomCutRad, 0), (X + Width -
                        // topCutRad, 0) and this corner's centre.
                        lightPoints.Add(new Point3D((X + bottomCutRad) / 1000.0, Y / 1000.0, 0.0));
                        lightTextures.Add(new System.Windows.Point((double)bottomCutRad / (double)Width, 0.0));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width - topCutRad) / 1000.0, Y / 1000.0, 0.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)topCutRad / (double)Width, 0.0));
                        lightTriangles.Add(lightPoints.Count - 1);

                        lightPoints.Add(new Point3D((X + Width - topCutRad) / 1000.0, Y / 1000.0, topCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)topCutRad / (double)Width, (double)topCutRad / (double)Depth));
                        lightTriangles.Add(lightPoints.Count - 1);
                    }

                    break;
                // Builds the face in the plane x = X. u measures z as a fraction of Depth, from
                // bottomCutRad/Depth at the quad's z = 0 end to 1 - leftCutRad/Depth at its z =
                // Depth end. v is 0 at y = Y+Height and 1 at y = Y.
                case (int)Preferences.CubeFaces.left:
                    // The quad needs a gap between the two corners on this edge. Depth 800 with
                    // radii 300 and 200 leaves z from 300 to 500 flat.
                    if (leftCutRad + bottomCutRad < Depth)
                    {
                        lightPoints.Add(new Point3D(X / 1000.0, Y / 1000.0 + Height / 1000.0, bottomCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)bottomCutRad / (double)Depth, 0.0));
                        lightPoints.Add(new Point3D(X / 1000.0, Y / 1000.0 + Height / 1000.0, (Depth - leftCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)leftCutRad / (double)Depth, 0.0));
                        lightPoints.Add(new Point3D(X / 1000.0, Y / 1000.0, bottomCutRad / 1000.0));
                        lightTextures.Add(new System.Windows.Point((double)bottomCutRad / (double)Depth, 1.0));
                        lightPoints.Add(new Point3D(X / 1000.0, Y / 1000.0, (Depth - leftCutRad) / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)leftCutRad / (double)Depth, 1.0));
                        // Indices 0 to 3 are the quad vertices above, in the same upper/lower pair
                        // layout as the other side faces.
                        lightTriangles.Add(0);
                        lightTriangles.Add(2);
                        lightTriangles.Add(3);
                        lightTriangles.Add(0);
                        lightTriangles.Add(3);
                        lightTriangles.Add(1);
                    }
                    // This arc leaves the back-left corner at z = bottomCutRad and moves toward z
                    // = 0 while x moves inward. It is built for any radius above zero.
                    if (bottomCutRad > 0)
                    {
                        // At k = 8 the strip reaches (X + 0.293b, 0.293b), where the bottom case's
                        // strip for the same corner also ends, so the two faces together trace the
                        // corner's quarter circle. For bottomCutRad 200 that point is x = X +
                        // 58.6, z = 58.6.
                        for (int k = 0; k < 9; k++)
                        {
                            double offsetZ = (double)bottomCutRad * Math.Sin(Math.PI * (double)k / 32.0);
                            double offsetX = (double)bottomCutRad - (double)bottomCutRad * Math.Cos(Math.PI * (double)k / 32.0);
                            lightPoints.Add(new Point3D((X + offsetX) / 1000.0, Y / 1000.0 + Height / 1000.0, ((double)bottomCutRad - offsetZ) / 1000.0));
                            lightTextures.Add(new System.Windows.Point(((double)bottomCutRad - offsetZ) / (double)Depth, 0.0));

                            lightPoints.Add(new Point3D((X + offsetX) / 1000.0, Y / 1000.0, ((double)bottomCutRad - offsetZ) / 1000.0));
                            lightTextures.Add(new System.Windows.Point(((double)bottomCutRad - offsetZ) / (double)Depth, 1.0));
                            // Same band indices as the other strips: previous pair at Count-4 and
                            // Count-3, new pair at Count-2 and Count-1.
                            if (k > 0)
                            {
                                lightTriangles.Add(lightPoints.Count - 2);
                                lightTriangles.Add(lightPoints.Count - 1);
                                lightTriangles.Add(lightPoints.Count - 3);
                                lightTriangles.Add(lightPoints.Count - 2);
                                lightTriangles.Add(lightPoints.Count - 3);
                                lightTriangles.Add(lightPoints.Count - 4);
                            }
                        }
                    }
                    // Strip for the corner at (X, Depth). It starts on the quad's edge at z =
                    // Depth - leftCutRad and ends at 45 degrees, on the point the z = Depth face's
                    // leftCutRad strip also reaches.
                    if (leftCutRad > 0)
                    {
                        for (int k = 0; k < 9; k++)
                        {
                            double offsetZ = (double)leftCutRad * Math.Sin(Math.PI * (double)k / 32.0);
                            double offsetX = (double)leftCutRad - (double)leftCutRad * Math.Cos(Math.PI * (double)k / 32.0);
                            // With leftCutRad 400 at k = 8, offsetX ≈ 117.2 and offsetZ ≈ 282.8,
                            // so the pair sits at x = X + 117.2, z = Depth - 400 + 282.8 = Depth -
                            // 117.2.
                            lightPoints.Add(new Point3D((X + offsetX) / 1000.0, Y / 1000.0 + Height / 1000.0, ((double)Depth - leftCutRad + offsetZ) / 1000.0));
                            lightTextures.Add(new System.Windows.Point(1.0 - ((double)leftCutRad - offsetX) / (double)Depth, 0.0));

                            lightPoints.Add(new Point3D((X + offsetX) / 1000.0, Y / 1000.0, ((double)Depth - leftCutRad + offsetZ) / 1000.0));
                            lightTextures.Add(new System.Windows.Point(1.0 - ((double)leftCutRad - offsetX) / (double)Depth, 1.0));
                            // This strip moves toward larger z, opposite to the bottomCutRad
                            // strip, so the index order is reversed to keep one winding across the
                            // face.
                            if (k > 0)
                            {
                                lightTriangles.Add(lightPoints.Count - 4);
                                lightTriangles.Add(lightPoints.Count - 3);
                                lightTriangles.Add(lightPoints.Count - 1);
                                lightTriangles.Add(lightPoints.Count - 4);
                                lightTriangles.Add(lightPoints.Count - 1);
                                lightTriangles.Add(lightPoints.Count - 2);
                            }
                        }
                    }
                    if (bottomCutRad > 1000)
                    {
                        lightPoints.Add(new Point3D(X / 1000.0, Y / 1000.0 + Height / 1000.0, 0.0));
                        lightTextures.Add(new System.Windows.Point(0.0, 0.0));
                    }
                    if (leftCutRad > 1000)
                    {
                        lightPoints.Add(new Point3D(X / 1000.0, Y / 1000.0, Depth / 1000.0));
                        lightTextures.Add(new System.Windows.Point(1.0, 1.0));
                    }

                    break;
                // Builds the face in the plane z = 0. The quad lists its x = X + Width - topCutRad
                // end first, and u runs from topCutRad/Width there to 1 - bottomCutRad/Width at x
                // = X + bottomCutRad, so u grows as x falls.
                case (int)Preferences.CubeFaces.bottom:
                    // Example: Width 1000 with bottomCutRad 200 and topCutRad 300 leaves x from X
                    // + 200 to X + 700 flat. Equal sums such as 500 + 500 skip the quad.
                    if (bottomCutRad + topCutRad < Width)
                    {
                        lightPoints.Add(new Point3D(X / 1000.0 + Width / 1000.0 - topCutRad / 1000.0, Y / 1000.0 + Height / 1000.0, 0.0));
                        lightTextures.Add(new System.Windows.Point((double)topCutRad / (double)Width, 0.0));
                        lightPoints.Add(new Point3D((X + bottomCutRad) / 1000.0, Y / 1000.0 + Height / 1000.0, 0.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)bottomCutRad / (double)Width, 0.0));
                        lightPoints.Add(new Point3D(X / 1000.0 + Width / 1000.0 - topCutRad / 1000.0, Y / 1000.0, 0.0));
                        lightTextures.Add(new System.Windows.Point((double)topCutRad / (double)Width, 1.0));
                        lightPoints.Add(new Point3D((X + bottomCutRad) / 1000.0, Y / 1000.0, 0.0));
                        lightTextures.Add(new System.Windows.Point(1.0 - (double)bottomCutRad / (double)Width, 1.0));
                        // Indices 0 to 3 are the quad vertices above, which are the first added in
                        // this case.
                        lightTriangles.Add(0);
                        lightTriangles.Add(2);
                        lightTriangles.Add(3);
                        lightTriangles.Add(0);
                        lightTriangles.Add(3);
                        lightTriangles.Add(1);
                    }
                    // The strip starts at (X + bottomCutRad, 0) at k = 0 and moves toward the
                    // corner at x = X. At k = 8 it reaches (X + 0.293b, 0.293b), the point where
                    // the left case's strip for this corner ends.
                    if (bottomCutRad > 0)
                    {
                        for (int k = 0; k < 9; k++)
                        {
                            double offsetX = (double)bottomCutRad * Math.Sin(Math.PI * (double)k / 32.0);
                            double offsetZ = (double)bottomCutRad - (double)bottomCutRad * Math.Cos(Math.PI * (double)k / 32.0);
                            // With bottomCutRad 200 at k = 8, offsetX ≈ 141.4 and offsetZ ≈ 58.6,
                            // placing the pair at x = X + 58.6, z = 58.6.
                            lightPoints.Add(new Point3D((X + bottomCutRad - offsetX) / 1000.0, Y / 1000.0 + Height / 1000.0, offsetZ / 1000.0));
                            lightTextures.Add(new System.Windows.Point(((double)bottomCutRad - offsetX) / (double)Width, 0.0));

                            lightPoints.Add(new Point3D((X + bottomCutRad - offsetX) / 1000.0, Y / 1000.0, offsetZ / 1000.0));
                            lightTextures.Add(new System.Windows.Point(((double)bottomCutRad - offsetX) / (double)Width, 1.0));
                            // This face uses its own index order for each band: the previous pair
                            // is at Count-4 and Count-3, the new pair at Count-2 and Count-1.
                            if (k > 0)
                            {
                                lightTriangles.Add(lightPoints.Count - 2);
                                lightTriangles.Add(lightPoints.Count - 3);
                                lightTriangles.Add(lightPoints.Count - 1);
                                lightTriangles.Add(lightPoints.Count - 2);
                                lightTriangles.Add(lightPoints.Count - 4);
                                lightTriangles.Add(lightPoints.Count - 3);
                            }
                        }
                    }
                    // Mirror strip for the corner at (X + Width, 0). It starts at x = X + Width -
                    // topCutRad on the quad's edge and ends at 45 degrees, where the strip from
                    // the right case for this corner ends.
                    if (topCutRad > 0)
                    {
                        for (int k = 0; k < 9; k++)
                        {
                            double offsetX = (double)topCutRad * Math.Sin(Math.PI * (double)k / 32.0);
                            double offsetZ = (double)topCutRad - (double)topCutRad * Math.Cos(Math.PI * (double)k / 32.0);
                            // With topCutRad 200 at k = 8, offsetX ≈ 141.4 and offsetZ ≈ 58.6, so
                            // the pair sits at x = X + Width - 58.6, z = 58.6.
                            lightPoints.Add(new Point3D((X + Width - topCutRad + offsetX) / 1000.0, Y / 1000.0 + Height / 1000.0, offsetZ / 1000.0));
                            lightTextures.Add(new System.Windows.Point(1.0 - ((double)topCutRad - offsetX) / (double)Width, 0.0));

                            lightPoints.Add(new Point3D((X + Width - topCutRad + offsetX) / 1000.0, Y / 1000.0, offsetZ / 1000.0));
                            lightTextures.Add(new System.Windows.Point(1.0 - ((double)topCutRad - offsetX) / (double)Width, 1.0));
                            // This strip advances toward larger x, opposite to the bottomCutRad
                            // strip, so its two triangles list the band's vertices in a different
                            // order.
                            if (k > 0)
                            {
                                lightTriangles.Add(lightPoints.Count - 4);
                                lightTriangles.Add(lightPoints.Count - 1);
                                lightTriangles.Add(lightPoints.Count - 3);
                                lightTriangles.Add(lightPoints.Count - 4);
                                lightTriangles.Add(lightPoints.Count - 2);
                                lightTriangles.Add(lightPoints.Count - 1);
                            }
                        }
                    }
                    if (bottomCutRad > 1000)
                    {
                        lightPoints.Add(new Point3D(X / 1000.0, Y / 1000.0 + Height / 1000.0, 0.0));
                        lightTextures.Add(new System.Windows.Point(0.0, 0.0));
                    }
                    if (topCutRad > 1000)
                    {
                        lightPoints.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0, 0.0));
                        lightTextures.Add(new System.Windows.Point(1.0, 1.0));
                    }

                    break;
            }

            ((MeshGeometry3D)face.faceGeometry.Geometry).Positions = lightPoints;
            ((MeshGeometry3D)face.faceGeometry.Geometry).TriangleIndices = lightTriangles;

            ((MeshGeometry3D)face.faceGeometry.Geometry).TextureCoordinates = lightTextures;
        }
    }

}
