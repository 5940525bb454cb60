/*
 * Builds the triangle mesh for one face of a box-shaped fitting whose four vertical corners may be
 * rounded, and writes the positions, triangle indices and texture coordinates into that face's
 * MeshGeometry3D. The face's side number picks the geometry. The front, right, left and back walls
 * each get a flat rectangle, plus an arc strip for each adjacent corner above 1000. The top and
 * bottom each get a central quad, flat edge strips and a full quarter-circle fan for each corner
 * above zero. Every face shares the same four clamped corner sizes, so the flat parts end where
 * the arcs begin. For a "Table" fitting the bottom face also carries leg boxes built by
 * CubePositionsTrianglesTextures.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Linq;
using System.Windows.Media.Media3D;
using System.Windows.Controls;

namespace Spanner2;

public partial class FittingObj : PhysicalObj, INotifyPropertyChanged
{
    /// <summary>
    /// Replaces the mesh of the given face with freshly built collections, choosing the shape by
    /// face.side (1 front at Z+Depth, 2 right at X+Width, 3 top, 4 bottom, 5 left at X, 6 back at
    /// Z). Scene coordinates are X, Y, Z, Width, Height and Depth divided by 1000, and texture
    /// coordinates are offsets divided by Width or Depth. Any side value outside 1–6 matches no
    /// case, so the face ends up with empty collections. The final cast requires
    /// face.faceGeometry.Geometry to be a MeshGeometry3D, otherwise it throws.
    /// </summary>
    public void UpdateCurvedFittingFacePoints(ThreeDFaceObj face)
    {
        // Every pnts.Add in this method is paired with a pc.Add, so position i and texture point i
        // describe the same vertex, and every entry in i32c is an index into pnts; keep the three
        // in step when adding geometry.
        var pnts = new Point3DCollection();
        var i32c = new Int32Collection();
        var pc = new System.Windows.Media.PointCollection();
        ThreeDCube.CubeFaceTextures();
        // "Smaller" corners lie at the X edge and "Larger" corners at the X+Width edge; "front"
        // corners lie at Z+Depth and "back" corners at Z. Each size is the radius used for that
        // corner, clamped by the fitting's plan size.
        long frontSmallerCornerSize;
        long frontLargerCornerSize;
        // With no rounded back corners, a front corner may use the whole of the smaller of Depth
        // and Width. Otherwise it is capped at half, so a front and a back arc on the same side
        // cannot overlap. Example: Width 800, Depth 600, frontLeftRadius 500 gives 500 when both
        // back radii are 0, but min(300, 400, 500) = 300 when backLeftRadius is 100.
        if (backLeftRadius == 0 && backRightRadius == 0)
        {
            frontSmallerCornerSize = Math.Min(Math.Min(Depth, Width), frontLeftRadius);
            frontLargerCornerSize = Math.Min(Math.Min(Depth, Width), frontRightRadius);
        }
        else
        {
            frontSmallerCornerSize = Math.Min(Math.Min(Depth / 2, Width / 2), frontLeftRadius);
            frontLargerCornerSize = Math.Min(Math.Min(Depth / 2, Width / 2), frontRightRadius);
        }
        // Back corners are always capped at half the smaller plan dimension. Because every size is
        // clamped by Width and Depth, a size above 1000 implies both Width and Depth exceed 1000,
        // so the texture divisions below never divide by zero on those paths.
        var backSmallerCornerSize = Math.Min(Math.Min(Depth / 2, Width / 2), backLeftRadius);
        var backLargerCornerSize = Math.Min(Math.Min(Depth / 2, Width / 2), backRightRadius);
        var side = face.side;
        switch (side)
        {
            // Front wall, lying in the plane z = Z+Depth and running from Y to Y+Height. The flat
            // part runs between the two front arcs' tangent points, X+frontSmaller and
            // X+Width-frontLarger.
            case 1:
                // The flat rectangle is emitted only when a straight stretch remains between the
                // arcs. Example: Width 3000 with sizes 1200 and 1800 gives 3000 < 3000, which is
                // false, so the wall consists of its two arc strips alone.
                if (frontSmallerCornerSize + frontLargerCornerSize < Width)
                {
                    // Points go top-left, top-right, bottom-left, bottom-right. The texture u is
                    // the point's x offset over Width, so the quad's u runs from
                    // frontSmaller/Width to 1-frontLarger/Width; v is 0 at the top edge and 1 at
                    // the bottom.
                    pnts.Add(new Point3D((X + frontSmallerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth) / 1000.0));
                    pc.Add(new System.Windows.Point((double)frontSmallerCornerSize / Width, 0));
                    pnts.Add(new Point3D(X / 1000.0 + Width / 1000.0 - (double)frontLargerCornerSize / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)frontLargerCornerSize / Width, 0));
                    pnts.Add(new Point3D((X + frontSmallerCornerSize) / 1000.0, Y / 1000.0, (Z + Depth) / 1000.0));
                    pc.Add(new System.Windows.Point((double)frontSmallerCornerSize / Width, 1));
                    pnts.Add(new Point3D(X / 1000.0 + Width / 1000.0 - (double)frontLargerCornerSize / 1000.0, Y / 1000.0, (Z + Depth) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)frontLargerCornerSize / Width, 1));
                    // The fixed indices 0–3 are valid only because this quad is the first geometry
                    // added to the mesh. The triangles are top-left, bottom-left, bottom-right and
                    // top-left, bottom-right, top-right.
                    i32c.Add(0);
                    i32c.Add(2);
                    i32c.Add(3);
                    i32c.Add(0);
                    i32c.Add(3);
                    i32c.Add(1);
                }
                // Corners of 1000 or less get no curved strip on the walls, so the flat quad
                // simply ends short of the corner.
                if (frontSmallerCornerSize > 1000)
                {
                    // The nine steps sweep θ = πi/32 from 0 to π/4, which is only half of the
                    // quarter circle. The left wall (side 5) draws the other half of this same
                    // corner, and both halves meet at the 45° point.
                    for (int i = 0; i < 9; i++)
                    {
                        // The arc centre is (X+size, Z+Depth-size). sideX moves the point toward
                        // X, and frontX moves it back from the front plane. Example with size 2000
                        // at i = 8: sin and cos are 0.7071, so sideX = 1414.2 and frontX = 585.8,
                        // placing the point at X+585.8, Z+Depth-585.8.
                        double sideX = frontSmallerCornerSize * Math.Sin(Math.PI * i / 32.0);
                        double frontX = (frontSmallerCornerSize - frontSmallerCornerSize * Math.Cos(Math.PI * i / 32.0));


                        // Each step adds a top vertex and then a bottom vertex at the same plan
                        // position. At i = 0 the u value equals the quad's left edge u,
                        // frontSmaller/Width, so the strip continues the texture toward 0.
                        pnts.Add(new Point3D((X + frontSmallerCornerSize - sideX) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth - frontX) / 1000.0));
                        pc.Add(new System.Windows.Point((frontSmallerCornerSize - sideX) / Width, 0));
                        pnts.Add(new Point3D((X + frontSmallerCornerSize - sideX) / 1000.0, Y / 1000.0, (Z + Depth - frontX) / 1000.0));
                        pc.Add(new System.Windows.Point((frontSmallerCornerSize - sideX) / Width, 1));
                        // After the second pair is added, pnts.Count-4 through -1 are the previous
                        // top, previous bottom, current top and current bottom. The two triangles
                        // fill the band between them. Indices are taken relative to pnts.Count, so
                        // this works whether or not the quad was emitted.
                        if (i > 0)
                        {
                            i32c.Add(pnts.Count - 2);
                            i32c.Add(pnts.Count - 1);
                            i32c.Add(pnts.Count - 3);
                            i32c.Add(pnts.Count - 2);
                            i32c.Add(pnts.Count - 3);
                            i32c.Add(pnts.Count - 4);
                        }
                    }
                }
                // Mirror of the left arc for the corner at X+Width. The centre is at
                // (X+Width-size, Z+Depth-size), and the points move toward +x as θ grows, ending
                // at the same 45° point that the right wall (side 2) reaches.
                if (frontLargerCornerSize > 1000)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        double sideX = frontLargerCornerSize * Math.Sin(Math.PI * i / 32.0);
                        double frontX = (frontLargerCornerSize - frontLargerCornerSize * Math.Cos(Math.PI * i / 32.0));

                        pnts.Add(new Point3D((X + Width - frontLargerCornerSize + sideX) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth - frontX) / 1000.0));
                        // The u value starts at the quad's right-edge value, 1-frontLarger/Width,
                        // and climbs toward 1 as the arc approaches the side.
                        pc.Add(new System.Windows.Point(1 - (frontLargerCornerSize - sideX) / Width, 0));
                        pnts.Add(new Point3D((X + Width - frontLargerCornerSize + sideX) / 1000.0, Y / 1000.0, (Z + Depth - frontX) / 1000.0));
                        pc.Add(new System.Windows.Point(1 - (frontLargerCornerSize - sideX) / Width, 1));
                        // This strip advances in +x, the opposite way from the left strip. The
                        // vertices are therefore listed as previous top, previous bottom, current
                        // bottom and previous top, current bottom, current top, which keeps the
                        // triangles' winding, and so their facing, the same as the quad's.
                        if (i > 0)
                        {
                            i32c.Add(pnts.Count - 4);
                            i32c.Add(pnts.Count - 3);
                            i32c.Add(pnts.Count - 1);
                            i32c.Add(pnts.Count - 4);
                            i32c.Add(pnts.Count - 1);
                            i32c.Add(pnts.Count - 2);
                        }
                    }
                }
                if (frontSmallerCornerSize > 1000)
                {
                    pnts.Add(new Point3D(X / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth) / 1000.0));
                    pc.Add(new System.Windows.Point(0, 0));
                }
                if (frontLargerCornerSize > 1000)
                {
                    pnts.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0, (Z + Depth) / 1000.0));
                    pc.Add(new System.Windows.Point(1, 1));
                }
                break;
            // Right wall, lying in the plane x = X+Width. The texture u measures distance back
            // from the front edge over Depth, so u is 0 at Z+Depth and rises toward 1 at Z.
            case 2:
                // The flat quad spans from the front-right tangent point at Z+Depth-frontLarger to
                // the back-right one at Z+backLarger, only if some straight length remains between
                // them. It uses the same point order and fixed 0–3 indices as the front wall.
                if (frontLargerCornerSize + backLargerCornerSize < Depth)
                {
                    pnts.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth - frontLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point((double)frontLargerCornerSize / Depth, 0));
                    pnts.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + backLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)backLargerCornerSize / Depth, 0));
                    pnts.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0, (Z + Depth - frontLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point((double)frontLargerCornerSize / Depth, 1));
                    pnts.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0, (Z + backLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)backLargerCornerSize / Depth, 1));
                    i32c.Add(0);
                    i32c.Add(2);
                    i32c.Add(3);
                    i32c.Add(0);
                    i32c.Add(3);
                    i32c.Add(1);
                }
                // Second half of the front-right corner. At i = 0 the point is the quad's front
                // edge (X+Width, Z+Depth-frontLarger), and at i = 8 it reaches the 45° point that
                // the front wall's strip ends on.
                if (frontLargerCornerSize > 1000)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        double sideX = frontLargerCornerSize * Math.Sin(Math.PI * i / 32.0);
                        double frontX = (frontLargerCornerSize - frontLargerCornerSize * Math.Cos(Math.PI * i / 32.0));


                        // Here the roles swap compared with the front wall: frontX pulls the point
                        // inward from X+Width, and sideX pushes it toward the front. The u value
                        // shrinks from frontLarger/Depth as the arc nears the front.
                        pnts.Add(new Point3D((X + Width - frontX) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth - frontLargerCornerSize + sideX) / 1000.0));
                        pc.Add(new System.Windows.Point((frontLargerCornerSize - sideX) / Depth, 0));
                        pnts.Add(new Point3D((X + Width - frontX) / 1000.0, Y / 1000.0, (Z + Depth - frontLargerCornerSize + sideX) / 1000.0));
                        pc.Add(new System.Windows.Point((frontLargerCornerSize - sideX) / Depth, 1));
                        if (i > 0)
                        {
                            i32c.Add(pnts.Count - 2);
                            i32c.Add(pnts.Count - 1);
                            i32c.Add(pnts.Count - 3);
                            i32c.Add(pnts.Count - 2);
                            i32c.Add(pnts.Count - 3);
                            i32c.Add(pnts.Count - 4);
                        }
                    }
                }
                // Back-right corner half. Its centre is at (X+Width-size, Z+size), and the arc
                // bends toward the back plane z = Z.
                if (backLargerCornerSize > 1000)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        // At i = 0 the point coincides with the quad's back edge (X+Width,
                        // Z+backLarger), so the strip joins the flat part without a gap. Because
                        // it advances toward Z, its triangles use the reversed vertex order.
                        double sideX = backLargerCornerSize * Math.Sin(Math.PI * i / 32.0);
                        double frontX = (backLargerCornerSize - backLargerCornerSize * Math.Cos(Math.PI * i / 32.0));
                        pnts.Add(new Point3D((X + Width - frontX) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + backLargerCornerSize - sideX) / 1000.0));
                        pc.Add(new System.Windows.Point(1 - (backLargerCornerSize - frontX) / Depth, 0));
                        pnts.Add(new Point3D((X + Width - frontX) / 1000.0, Y / 1000.0, (Z + backLargerCornerSize - sideX) / 1000.0));
                        pc.Add(new System.Windows.Point(1 - (backLargerCornerSize - frontX) / Depth, 1));
                        if (i > 0)
                        {
                            i32c.Add(pnts.Count - 4);
                            i32c.Add(pnts.Count - 3);
                            i32c.Add(pnts.Count - 1);
                            i32c.Add(pnts.Count - 4);
                            i32c.Add(pnts.Count - 1);
                            i32c.Add(pnts.Count - 2);
                        }
                    }
                }
                if (frontLargerCornerSize > 1000)
                {
                    pnts.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth) / 1000.0));
                    pc.Add(new System.Windows.Point(0, 0));
                }
                if (frontLargerCornerSize > 1000)
                {
                    pnts.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0, Z / 1000.0));
                    pc.Add(new System.Windows.Point(1, 1));
                }
                break;
            // Top face in the plane y = Y+Height. It is tiled by a central quad joining the four
            // arc centres, then one block per corner. Each block contributes a quarter-circle fan
            // and one triangle of each of its two adjacent edge strips. Texture u is the x offset
            // over Width, and v is the z offset over Depth, so v is 0 at the back and 1 at the
            // front.
            case 3:
                // The central quad is drawn only if at least one pair of opposite corners leaves a
                // gap across the width, and one pair leaves a gap across the depth. Its corners
                // are the arc centres, such as (X+backSmaller, Z+backSmaller).
                if (frontSmallerCornerSize + frontLargerCornerSize < Width || backSmallerCornerSize + backLargerCornerSize < Width)
                {
                    if (frontLargerCornerSize + backLargerCornerSize < Depth || frontSmallerCornerSize + backSmallerCornerSize < Depth)
                    {
                        pnts.Add(new Point3D((X + backSmallerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + backSmallerCornerSize) / 1000.0));
                        pc.Add(new System.Windows.Point((double)backSmallerCornerSize / Width, (double)backSmallerCornerSize / Depth));
                        pnts.Add(new Point3D((X + Width - backLargerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + backLargerCornerSize) / 1000.0));
                        pc.Add(new System.Windows.Point(1 - (double)backLargerCornerSize / Width, (double)backLargerCornerSize / Depth));
                        pnts.Add(new Point3D((X + frontSmallerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth - frontSmallerCornerSize) / 1000.0));
                        pc.Add(new System.Windows.Point((double)frontSmallerCornerSize / Width, 1 - (double)frontSmallerCornerSize / Depth));
                        pnts.Add(new Point3D((X + Width - frontLargerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth - frontLargerCornerSize) / 1000.0));
                        pc.Add(new System.Windows.Point(1 - (double)frontLargerCornerSize / Width, 1 - (double)frontLargerCornerSize / Depth));
                        {
                            // The fixed indices assume these four are the first points in the
                            // mesh. The triangles are back-left centre, front-left centre,
                            // front-right centre and back-left centre, front-right centre,
                            // back-right centre.
                            i32c.Add(0);
                            i32c.Add(2);
                            i32c.Add(3);
                            i32c.Add(0);
                            i32c.Add(3);
                            i32c.Add(1);

                        }
                    }
                }
                // On the top and bottom every corner above zero is rounded. This differs from the
                // walls' threshold of 1000. If a size is zero, this whole block is skipped,
                // including the strip triangles it carries.
                if(frontSmallerCornerSize>0)
                {                  
                    // The first three points (the back-left centre, the left-edge point at
                    // Z+Depth-frontSmaller, and the front-left centre) form one triangle of the
                    // left edge strip. The back-left block supplies the other half of that strip.
                    pnts.Add(new Point3D((X + backSmallerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + backSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point((double)backSmallerCornerSize / Width, (double)backSmallerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D(X / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth - frontSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(0, 1- (double)frontSmallerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + frontSmallerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth - frontSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point((double)frontSmallerCornerSize / Width, 1 - (double)frontSmallerCornerSize / Depth));

                    var pntsCnt = pnts.Count - 1;
                    i32c.Add(pntsCnt);
                    // Seventeen steps sweep θ from 0 to π/2, a full quarter circle from (X,
                    // Z+Depth-size) to (X+size, Z+Depth). Example with size 400 at i = 8: the
                    // point is X+400-282.8 = X+117.2 and Z+Depth-400+282.8 = Z+Depth-117.2.
                    for (int i = 0; i < 17; i++)
                    {
                        pnts.Add(new Point3D((X + frontSmallerCornerSize - frontSmallerCornerSize * Math.Cos(i * Math.PI / 32)) / 1000.0, Y / 1000.0 + Height / 1000.0,
                            (Z + Depth - frontSmallerCornerSize + frontSmallerCornerSize * Math.Sin(i * Math.PI / 32)) / 1000.0));
                        // The texture coordinates are the same x and z offsets divided by Width
                        // and Depth, so the fan's texture lines up with the central quad's
                        // mapping.
                        pc.Add(new System.Windows.Point((frontSmallerCornerSize - frontSmallerCornerSize * Math.Cos(i * Math.PI / 32)) / Width,
                            1 - (frontSmallerCornerSize - frontSmallerCornerSize * Math.Sin(i * Math.PI / 32)) / Depth));
                        // Each step after the first adds the triangle hub, previous arc point,
                        // current arc point. That gives 16 triangles, which together cover the
                        // quarter disc.
                        if (i > 0)
                        {
                            i32c.Add(pntsCnt);
                            i32c.Add(pnts.Count - 2);
                            i32c.Add(pnts.Count - 1);
                        }
                    }

                    // The front-left centre, (X+frontSmaller, Z+Depth) and (X+Width-frontLarger,
                    // Z+Depth) form one half of the front edge strip. The front-right block adds
                    // the other half. The centre is appended again here instead of reusing an
                    // earlier index, so each block depends only on pnts.Count.
                    pnts.Add(new Point3D((X + frontSmallerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth - frontSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point((double)frontSmallerCornerSize / Width, 1 - (double)frontSmallerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + frontSmallerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth) / 1000.0));
                    pc.Add(new System.Windows.Point((double)frontSmallerCornerSize / Width, 1));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width - frontLargerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)frontLargerCornerSize / Width, 1));
                    i32c.Add(pnts.Count - 1);
                }
                // Back-left corner. Its first triangle, made of the back-left centre, (X,
                // Z+backSmaller) and (X, Z+Depth-frontSmaller), is the other half of the left edge
                // strip. The hub is pnts.Count-3, which is that centre.
                if (backSmallerCornerSize>0)
                {
                    pnts.Add(new Point3D((X + backSmallerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + backSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point((double)backSmallerCornerSize / Width, (double)backSmallerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D(X / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + backSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(0,(double)backSmallerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D(X / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth - frontSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(0, 1 - (double)frontSmallerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    var pntsCnt = pnts.Count - 3;
                    // This arc runs from (X, Z+backSmaller) at θ = 0 to (X+backSmaller, Z) at θ =
                    // π/2. It turns in the opposite rotational sense to the front fans, so each
                    // triangle lists the current point before the previous one to keep the same
                    // winding.
                    for (int i = 0; i < 17; i++)
                    {
                        pnts.Add(new Point3D((X + backSmallerCornerSize - backSmallerCornerSize * Math.Cos(i * Math.PI / 32)) / 1000.0, Y / 1000.0 + Height / 1000.0,
                            (Z + backSmallerCornerSize - backSmallerCornerSize * Math.Sin(i * Math.PI / 32)) / 1000.0));
                        pc.Add(new System.Windows.Point((backSmallerCornerSize - backSmallerCornerSize * Math.Cos(i * Math.PI/32)) / Width,
                            (backSmallerCornerSize - backSmallerCornerSize * Math.Sin(i * Math.PI / 32)) / Depth));
                        if (i > 0)
                        {
                            i32c.Add(pntsCnt);
                            i32c.Add(pnts.Count - 1);
                            i32c.Add(pnts.Count - 2);
                        }
                    }

                    // (X+backSmaller, Z), the back-left centre and the back-right centre form one
                    // half of the back edge strip. The back-right block supplies the other half.
                    pnts.Add(new Point3D((X + backSmallerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, Z / 1000.0));
                    pc.Add(new System.Windows.Point((double)backSmallerCornerSize / Width, 0));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + backSmallerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + backSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point((double)backSmallerCornerSize / Width, (double)backSmallerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width - backLargerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + backLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)backLargerCornerSize / Width, (double)backLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);
                }
                // Front-right corner. Its first triangle, made of the front-right centre,
                // (X+Width, Z+Depth-frontLarger) and (X+Width, Z+backLarger), is one half of the
                // right edge strip. The hub is pnts.Count-3, which is the front-right centre.
                if (frontLargerCornerSize > 0)
                {                    
                    pnts.Add(new Point3D((X + Width - frontLargerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth - frontLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)frontLargerCornerSize / Width, 1- (double)frontLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth - frontLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1, 1 - (double)frontLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + backLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1, (double)backLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    var pntsCnt = pnts.Count - 3;
                    // The arc runs from (X+Width-frontLarger, Z+Depth) at θ = 0 to (X+Width,
                    // Z+Depth-frontLarger) at θ = π/2. It turns the same way as the front-left
                    // fan, so it uses the same hub, previous, current order.
                    for (int i = 0; i < 17; i++)
                    {
                        pnts.Add(new Point3D((X + Width - frontLargerCornerSize + frontLargerCornerSize * Math.Sin(i * Math.PI / 32)) / 1000.0, Y / 1000.0 + Height / 1000.0,
                            (Z + Depth - frontLargerCornerSize + frontLargerCornerSize * Math.Cos(i * Math.PI / 32)) / 1000.0));
                        pc.Add(new System.Windows.Point(1 - (frontLargerCornerSize - frontLargerCornerSize * Math.Sin(i * Math.PI / 32)) / Width,
                            1 - (frontLargerCornerSize - frontLargerCornerSize * Math.Cos(i * Math.PI / 32)) / Depth));
                        if (i > 0)
                        {
                            i32c.Add(pntsCnt);
                            i32c.Add(pnts.Count - 2);
                            i32c.Add(pnts.Count - 1);
                        }
                    }

                    // The front-left centre, (X+Width-frontLarger, Z+Depth) and the front-right
                    // centre complete the front edge strip begun by the front-left block.
                    pnts.Add(new Point3D((X + frontSmallerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth - frontSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point((double)frontSmallerCornerSize / Width, 1 - (double)frontSmallerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width - frontLargerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)frontLargerCornerSize / Width, 1));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width - frontLargerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth - frontLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)frontLargerCornerSize / Width, 1 - (double)frontLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);
                }
                // Back-right corner. Its first triangle, made of the back-right centre, the
                // front-right centre and (X+Width, Z+backLarger), completes the right edge strip.
                // The hub is pnts.Count-3, which is the back-right centre.
                if (backLargerCornerSize > 0)
                {
                    pnts.Add(new Point3D((X + Width - backLargerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + backLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)backLargerCornerSize / Width, (double)backLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width - frontLargerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth - frontLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)backLargerCornerSize / Width, 1 - (double)frontLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + backLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1, (double)backLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    var pntsCnt = pnts.Count - 3;
                    // The arc runs from (X+Width-backLarger, Z) to (X+Width, Z+backLarger). Like
                    // the back-left fan, it lists the current point before the previous one.
                    for (int i = 0; i < 17; i++)
                    {
                        pnts.Add(new Point3D((X + Width - backLargerCornerSize + backLargerCornerSize * Math.Sin(i * Math.PI / 32)) / 1000.0, Y / 1000.0 + Height / 1000.0,
                            (Z + backLargerCornerSize - backLargerCornerSize * Math.Cos(i * Math.PI / 32)) / 1000.0));
                        pc.Add(new System.Windows.Point(1 - (backLargerCornerSize - backLargerCornerSize * Math.Sin(i * Math.PI / 32)) / Width,
                            (backLargerCornerSize - backLargerCornerSize * Math.Cos(i * Math.PI / 32)) / Depth));
                        if (i > 0)
                        {
                            i32c.Add(pntsCnt);
                            i32c.Add(pnts.Count - 1);
                            i32c.Add(pnts.Count - 2);
                        }
                    }

                    // (X+backSmaller, Z), the back-right centre and (X+Width-backLarger, Z)
                    // complete the back edge strip.
                    pnts.Add(new Point3D((X + backSmallerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, Z / 1000.0));
                    pc.Add(new System.Windows.Point((double)backSmallerCornerSize / Width, 0));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width - backLargerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + backLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)backLargerCornerSize / Width, (double)backLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width - backLargerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, Z / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)backLargerCornerSize / Width, 0));
                    i32c.Add(pnts.Count - 1);
                }
                break;
            // Bottom face in the plane y = Y. It uses the same tiling as the top face, but every
            // triangle's vertex order is reversed, so the bottom's triangles wind the opposite way
            // and face downward.
            case 4:
                if (frontSmallerCornerSize + frontLargerCornerSize < Width || backSmallerCornerSize + backLargerCornerSize < Width)
                {
                    if (frontLargerCornerSize + backLargerCornerSize < Depth || frontSmallerCornerSize + backSmallerCornerSize < Depth)
                    {
                        // Here the quad points go front-left, front-right, back-left, back-right.
                        // With the same fixed 0, 2, 3 / 0, 3, 1 indices, this ordering produces
                        // the opposite winding to the top quad.
                        pnts.Add(new Point3D((X + frontSmallerCornerSize) / 1000.0, Y / 1000.0, (Z + Depth - frontSmallerCornerSize) / 1000.0));
                        pc.Add(new System.Windows.Point((double)frontSmallerCornerSize / Width, (double)(Depth - frontSmallerCornerSize) / Depth));
                        pnts.Add(new Point3D((X + Width - frontLargerCornerSize) / 1000.0, Y / 1000.0, (Z + Depth - frontLargerCornerSize) / 1000.0));
                        pc.Add(new System.Windows.Point(1 - (double)frontLargerCornerSize / Width, (double)(Depth - frontLargerCornerSize) / Depth));
                        pnts.Add(new Point3D((X + backSmallerCornerSize) / 1000.0, Y / 1000.0, (Z + backSmallerCornerSize) / 1000.0));
                        pc.Add(new System.Windows.Point((double)backSmallerCornerSize / Width, (double)backSmallerCornerSize / Depth));
                        pnts.Add(new Point3D((X + Width - backLargerCornerSize) / 1000.0, Y / 1000.0, (Z + backLargerCornerSize) / 1000.0));
                        pc.Add(new System.Windows.Point(1 - (double)backLargerCornerSize / Width, (double)backLargerCornerSize / Depth));
                        {
                            i32c.Add(0);
                            i32c.Add(2);
                            i32c.Add(3);
                            i32c.Add(0);
                            i32c.Add(3);
                            i32c.Add(1);

                        }
                    }
                }
                // In this block the front-left centre is the second of the three points, so the
                // hub is pnts.Count-2 rather than -3. The strip triangle lists back-left centre,
                // front-left centre, left-edge point, which is the reverse of the top face's.
                if (frontSmallerCornerSize > 0)
                {
                    pnts.Add(new Point3D((X + backSmallerCornerSize) / 1000.0, Y / 1000.0, (Z + backSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point((double)backSmallerCornerSize / Width, (double)backSmallerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + frontSmallerCornerSize) / 1000.0, Y / 1000.0, (Z + Depth - frontSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point((double)frontSmallerCornerSize / Width, 1-(double)frontSmallerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D(X / 1000.0, Y / 1000.0, (Z + Depth - frontSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(0, 1 - (double)frontSmallerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    var pntsCnt = pnts.Count - 2;
                    // The fan covers the same quarter circle as the top's front-left fan, but with
                    // the order hub, current, previous, so the triangles face down.
                    for (int i = 0; i < 17; i++)
                    {
                        pnts.Add(new Point3D((X + frontSmallerCornerSize - frontSmallerCornerSize * Math.Cos(i * Math.PI / 32)) / 1000.0, Y / 1000.0,
                            (Z + Depth - frontSmallerCornerSize + frontSmallerCornerSize * Math.Sin(i * Math.PI / 32)) / 1000.0));
                        pc.Add(new System.Windows.Point((frontSmallerCornerSize - frontSmallerCornerSize * Math.Cos(i * Math.PI / 32)) / Width,
                            1- (frontSmallerCornerSize - frontSmallerCornerSize * Math.Sin(i * Math.PI / 32)) / Depth));
                        if (i > 0)
                        {
                            i32c.Add(pntsCnt);
                            i32c.Add(pnts.Count - 1);
                            i32c.Add(pnts.Count - 2);
                        }
                    }

                    // The front-left centre, (X+Width-frontLarger, Z+Depth) and (X+frontSmaller,
                    // Z+Depth) form the front strip half, in reversed order relative to the top.
                    pnts.Add(new Point3D((X + frontSmallerCornerSize) / 1000.0, Y / 1000.0, (Z + Depth - frontSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point((double)frontSmallerCornerSize / Width, 1 - (double)frontSmallerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width - frontLargerCornerSize) / 1000.0, Y / 1000.0, (Z + Depth) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)frontLargerCornerSize / Width, 1));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + frontSmallerCornerSize) / 1000.0, Y / 1000.0, (Z + Depth) / 1000.0));
                    pc.Add(new System.Windows.Point((double)frontSmallerCornerSize / Width, 1));
                    i32c.Add(pnts.Count - 1);
                }
                // Back-left corner. The hub is pnts.Count-3, which is the back-left centre. The
                // strip triangle and the fan order (hub, previous, current) are reversed from the
                // top face's back-left block.
                if (backSmallerCornerSize > 0)
                {
                    pnts.Add(new Point3D((X + backSmallerCornerSize) / 1000.0, Y / 1000.0, (Z + backSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point((double)backSmallerCornerSize / Width, (double)backSmallerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D(X / 1000.0, Y / 1000.0, (Z + Depth - frontSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(0, 1 - (double)frontSmallerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D(X / 1000.0, Y / 1000.0, (Z + backSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(0, (double)backSmallerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    var pntsCnt = pnts.Count - 3;
                    for (int i = 0; i < 17; i++)
                    {
                        pnts.Add(new Point3D((X + backSmallerCornerSize - backSmallerCornerSize * Math.Cos(i * Math.PI / 32)) / 1000.0, Y / 1000.0,
                            (Z + backSmallerCornerSize - backSmallerCornerSize * Math.Sin(i * Math.PI / 32)) / 1000.0));
                        pc.Add(new System.Windows.Point((backSmallerCornerSize - backSmallerCornerSize * Math.Cos(i * Math.PI / 32)) / Width,
                            (backSmallerCornerSize - backSmallerCornerSize * Math.Sin(i * Math.PI / 32)) / Depth));
                        if (i > 0)
                        {
                            i32c.Add(pntsCnt);
                            i32c.Add(pnts.Count - 2);
                            i32c.Add(pnts.Count - 1);
                        }
                    }

                    // (X+backSmaller, Z), the back-right centre and the back-left centre form one
                    // half of the back edge strip.
                    pnts.Add(new Point3D((X + backSmallerCornerSize) / 1000.0, Y / 1000.0, Z / 1000.0));
                    pc.Add(new System.Windows.Point((double)backSmallerCornerSize / Width, 0));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width - backLargerCornerSize) / 1000.0, Y / 1000.0, (Z + backLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)backLargerCornerSize / Width, (double)backLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + backSmallerCornerSize) / 1000.0, Y / 1000.0, (Z + backSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point((double)backSmallerCornerSize / Width, (double)backSmallerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);
                }
                // Front-right corner. The hub is pnts.Count-3, which is the front-right centre.
                // Its right-strip triangle lists the back end before the front end, which reverses
                // the top's order.
                if (frontLargerCornerSize > 0)
                {
                    pnts.Add(new Point3D((X + Width - frontLargerCornerSize) / 1000.0, Y / 1000.0, (Z + Depth - frontLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)frontLargerCornerSize / Width, 1 - (double)frontLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0, (Z + backLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1, (double)backLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0, (Z + Depth - frontLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1, 1 - (double)frontLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    var pntsCnt = pnts.Count - 3;
                    for (int i = 0; i < 17; i++)
                    {
                        pnts.Add(new Point3D((X + Width - frontLargerCornerSize + frontLargerCornerSize * Math.Sin(i * Math.PI / 32)) / 1000.0, Y / 1000.0,
                            (Z + Depth - frontLargerCornerSize + frontLargerCornerSize * Math.Cos(i * Math.PI / 32)) / 1000.0));
                        pc.Add(new System.Windows.Point(1 - (frontLargerCornerSize - frontLargerCornerSize * Math.Sin(i * Math.PI / 32)) / Width,
                            1 - (frontLargerCornerSize - frontLargerCornerSize * Math.Cos(i * Math.PI / 32)) / Depth));
                        if (i > 0)
                        {
                            i32c.Add(pntsCnt);
                            i32c.Add(pnts.Count - 1);
                            i32c.Add(pnts.Count - 2);
                        }
                    }

                    // The front-left centre, the front-right centre and (X+Width-frontLarger,
                    // Z+Depth) complete the front edge strip from below.
                    pnts.Add(new Point3D((X + frontSmallerCornerSize) / 1000.0, Y / 1000.0, (Z + Depth - frontSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point((double)frontSmallerCornerSize / Width, 1 - (double)frontSmallerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width - frontLargerCornerSize) / 1000.0, Y / 1000.0, (Z + Depth - frontLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)frontLargerCornerSize / Width, 1 - (double)frontLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width - frontLargerCornerSize) / 1000.0, Y / 1000.0, (Z + Depth) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)frontLargerCornerSize / Width, 1));
                    i32c.Add(pnts.Count - 1);
                }
                // Back-right corner. The hub is pnts.Count-3, which is the back-right centre. Its
                // fan uses hub, previous, current, the reverse of the top's back-right fan.
                if (backLargerCornerSize > 0)
                {
                    pnts.Add(new Point3D((X + Width - backLargerCornerSize) / 1000.0, Y / 1000.0, (Z + backLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)backLargerCornerSize / Width, (double)backLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0, (Z + backLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1, (double)backLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width - frontLargerCornerSize) / 1000.0, Y / 1000.0, (Z + Depth - frontLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)backLargerCornerSize / Width, 1 - (double)frontLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);

                    var pntsCnt = pnts.Count - 3;
                    for (int i = 0; i < 17; i++)
                    {
                        pnts.Add(new Point3D((X + Width - backLargerCornerSize + backLargerCornerSize * Math.Sin(i * Math.PI / 32)) / 1000.0, Y / 1000.0,
                            (Z + backLargerCornerSize - backLargerCornerSize * Math.Cos(i * Math.PI / 32)) / 1000.0));
                        pc.Add(new System.Windows.Point(1 - (backLargerCornerSize - backLargerCornerSize * Math.Sin(i * Math.PI / 32)) / Width,
                            (backLargerCornerSize - backLargerCornerSize * Math.Cos(i * Math.PI / 32)) / Depth));
                        if (i > 0)
                        {
                            i32c.Add(pntsCnt);
                            i32c.Add(pnts.Count - 2);
                            i32c.Add(pnts.Count - 1);
                        }
                    }

                    // (X+backSmaller, Z), (X+Width-backLarger, Z) and the back-right centre
                    // complete the back edge strip.
                    pnts.Add(new Point3D((X + backSmallerCornerSize) / 1000.0, Y / 1000.0, Z / 1000.0));
                    pc.Add(new System.Windows.Point((double)backSmallerCornerSize / Width, 0));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width - backLargerCornerSize) / 1000.0, Y / 1000.0, Z / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)backLargerCornerSize / Width, 0));
                    i32c.Add(pnts.Count - 1);

                    pnts.Add(new Point3D((X + Width - backLargerCornerSize) / 1000.0, Y / 1000.0, (Z + backLargerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)backLargerCornerSize / Width, (double)backLargerCornerSize / Depth));
                    i32c.Add(pnts.Count - 1);
                }
                // For a fitting whose fittingType is exactly "Table", leg boxes hanging below the
                // bottom face are appended to the same mesh. They therefore share this face's
                // material and texture.
                if(fittingType == "Table")
                {
                    // The leg cross-section is one tenth of the smaller plan dimension, in scene
                    // units, capped at 50. Example: Width 1200, Depth 600 gives 600/10000 = 0.06.
                    var parallelLegSize = Math.Min(Math.Min(Width, Depth) / 10000.0, 50.0);
                    // The inset comes from legOffset but may be at most half the smaller plan
                    // dimension minus the leg size, so opposite legs cannot cross. It is never
                    // below zero. Example: legOffset 50 with the sizes above gives min(0.05,
                    // max(0, 0.3-0.06)) = 0.05.
                    double legOffX = Math.Min(legOffset / 1000.0, Math.Max(0.0, Math.Min(Width, Depth) / 2000.0 - parallelLegSize));
                    // r(1-1/√2), about 0.2929r, is how far the 45° point of an arc of radius r
                    // sits in from each edge. Raising the inset to at least that keeps the leg's
                    // outer corner on or inside a corner rounded by CornerRadii. Example:
                    // CornerRadii 200 gives a minimum of 0.0586.
                    if (legOffX < ((1.0 - 1.0 / Math.Sqrt(2)) * (double)CornerRadii / 1000.0))
                    {
                        legOffX = (1.0 - 1.0 / Math.Sqrt(2)) * (double)CornerRadii / 1000.0;
                    }
                    // legOffZ places the legs near Z+Depth. It starts from legOffX but is raised
                    // separately against FrontCornerRadii, so the two pairs of legs can sit at
                    // different insets.
                    double legOffZ = legOffX;
                    if (legOffZ < ((1.0 - 1.0 / Math.Sqrt(2)) * (double)FrontCornerRadii / 1000.0))
                    {
                        legOffZ = (1.0 - 1.0 / Math.Sqrt(2)) * (double)FrontCornerRadii / 1000.0;
                    }
                    // By default the legs run from the bay's base height up to Y. When Bay()
                    // returns null, they run all the way down to y = 0.
                    var height = Y / 1000.0;
                    if(Bay() != null)
                    {
                        height -= Bay().BaseHeight / 1000.0;
                    }
                    // Other fittings count as being under the table when their top is below Y,
                    // their X range overlaps this one's, and their Z range overlaps this fitting's
                    // depth short of LegOffset.
                    var shelvesUnderTable = Planogram.Fittings.Where(ft =>
                    ft.TopOfFitting < Y &&
                    ft.X < X2 &&
                    ft.X2 > X &&
                    ft.encapsulate.Z2 > Z &&
                    ft.Z < encapsulate.Z2 - LegOffset).ToList();
                    // If any fitting is found, the legs stop on the highest of them instead of the
                    // bay base. Example: Y 900 with fitting tops at 300 and 400 gives
                    // (900-400)/1000 = 0.5.
                    if(shelvesUnderTable.Count > 0)
                    {
                        height = (Y - shelvesUnderTable.Max(ft => ft.TopOfFitting)) / 1000.0;
                    }
                    // LegDisplay picks the leg style. "Legs" gives four square posts, "Block"
                    // gives one solid box, and "Sides" gives two full-depth panels. Any other
                    // value adds no legs.
                    switch(LegDisplay)
                    {
                        case "Legs":
                            // Arguments are x-min, x-max, y-min, y-max, z-min, z-max, then the
                            // current point count. The count is read after the previous box was
                            // appended, so each box's indices can start past the existing points.
                            // These two posts sit near Z+Depth and use legOffZ.
                            var newParallelLegs = CubePositionsTrianglesTextures(X / 1000.0 + legOffZ, X / 1000.0 + legOffZ + parallelLegSize, Y / 1000.0 - height, Y / 1000.0, (Z + Depth)/1000.0 - legOffZ - parallelLegSize, (Z + Depth) / 1000.0 - legOffZ, pnts.Count);
                            // Positions, indices and texture points from the returned tuple are
                            // appended in that order. Appending Item1 before the next call is what
                            // advances pnts.Count for the next box.
                            newParallelLegs.Item1.ForEach(pnt => pnts.Add(pnt));
                            newParallelLegs.Item2.ForEach(ti => i32c.Add(ti));
                            newParallelLegs.Item3.ForEach(txt => pc.Add(txt));
                            var newParallelLegs2 = CubePositionsTrianglesTextures((X + Width) / 1000.0 - legOffZ - parallelLegSize, (X + Width) / 1000.0 - legOffZ, Y / 1000.0 - height, Y / 1000.0, (Z + Depth) / 1000.0 - legOffZ - parallelLegSize, (Z + Depth) / 1000.0 - legOffZ, pnts.Count);
                            newParallelLegs2.Item1.ForEach(pnt => pnts.Add(pnt));
                            newParallelLegs2.Item2.ForEach(ti => i32c.Add(ti));
                            newParallelLegs2.Item3.ForEach(txt => pc.Add(txt));
                            // These two posts sit near Z and use legOffX. The x inset for these
                            // two is also legOffX, while the posts near Z+Depth use legOffZ for
                            // both x and z.
                            var newFrontLegs = CubePositionsTrianglesTextures(X / 1000.0 + legOffX, X / 1000.0 + legOffX + parallelLegSize, Y / 1000.0 - height, Y / 1000.0, Z / 1000.0 + legOffX, Z / 1000.0 + legOffX + parallelLegSize, pnts.Count);
                            newFrontLegs.Item1.ForEach(pnt => pnts.Add(pnt));
                            newFrontLegs.Item2.ForEach(ti => i32c.Add(ti));
                            newFrontLegs.Item3.ForEach(txt => pc.Add(txt));
                            var newBackLegs = CubePositionsTrianglesTextures((X + Width) / 1000.0 - legOffX - parallelLegSize, (X + Width) / 1000.0 - legOffX, Y / 1000.0 - height, Y / 1000.0, Z / 1000.0 + legOffX, Z / 1000.0 + legOffX + parallelLegSize, pnts.Count);
                            newBackLegs.Item1.ForEach(pnt => pnts.Add(pnt));
                            newBackLegs.Item2.ForEach(ti => i32c.Add(ti));
                            newBackLegs.Item3.ForEach(txt => pc.Add(txt));
                            break;
                        case "Block":
                            // A single box spans the whole footprint inset by legOffX on every
                            // side, from y = Y/1000 - height up to Y/1000.
                            var newLargeLegs = CubePositionsTrianglesTextures(X / 1000.0 + legOffX, (X + Width) / 1000.0 - legOffX, Y / 1000.0 - height, Y / 1000.0, Z / 1000.0 + legOffX, (Z + Depth) / 1000.0 - legOffX, pnts.Count);
                            newLargeLegs.Item1.ForEach(pnt => pnts.Add(pnt));
                            newLargeLegs.Item2.ForEach(ti => i32c.Add(ti));
                            newLargeLegs.Item3.ForEach(txt => pc.Add(txt));
                            break;
                        case "Sides":
                            // Two panels, each parallelLegSize thick in x, one near X and one near
                            // X+Width. Each runs the inset depth from Z+legOffX to
                            // Z+Depth-legOffX.
                            var newFrontLegsPair = CubePositionsTrianglesTextures(X / 1000.0 + legOffX, X / 1000.0 + legOffX + parallelLegSize, Y / 1000.0 - height, Y / 1000.0, Z / 1000.0 + legOffX, (Z + Depth) / 1000.0 - legOffX, pnts.Count);
                            newFrontLegsPair.Item1.ForEach(pnt => pnts.Add(pnt));
                            newFrontLegsPair.Item2.ForEach(ti => i32c.Add(ti));
                            newFrontLegsPair.Item3.ForEach(txt => pc.Add(txt));
                            var newBackLegsPair = CubePositionsTrianglesTextures((X + Width) / 1000.0 - legOffX - parallelLegSize, (X + Width) / 1000.0 - legOffX, Y / 1000.0 - height, Y / 1000.0, Z / 1000.0 + legOffX, (Z + Depth) / 1000.0 - legOffX, pnts.Count);
                            newBackLegsPair.Item1.ForEach(pnt => pnts.Add(pnt));
                            newBackLegsPair.Item2.ForEach(ti => i32c.Add(ti));
                            newBackLegsPair.Item3.ForEach(txt => pc.Add(txt));
                            break;
                        default:
                            break;
                    }
                }
                break;
            // Left wall, lying in the plane x = X. The texture u is the distance forward from Z
            // over Depth, so it runs from backSmaller/Depth at the quad's back edge to
            // 1-frontSmaller/Depth at its front edge.
            case 5:
                // The flat quad spans between the back-left and front-left tangent points, only
                // while some straight length remains. It uses the same fixed 0–3 indices as the
                // other walls.
                if (frontSmallerCornerSize + backSmallerCornerSize < Depth)
                {
                    pnts.Add(new Point3D(X / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + backSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point((double)backSmallerCornerSize / Depth, 0));
                    pnts.Add(new Point3D(X / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth - frontSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)frontSmallerCornerSize / Depth, 0));
                    pnts.Add(new Point3D(X / 1000.0, Y / 1000.0, (Z + backSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point((double)backSmallerCornerSize / Depth, 1));
                    pnts.Add(new Point3D(X / 1000.0, Y / 1000.0, (Z + Depth - frontSmallerCornerSize) / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)frontSmallerCornerSize / Depth, 1));
                    i32c.Add(0);
                    i32c.Add(2);
                    i32c.Add(3);
                    i32c.Add(0);
                    i32c.Add(3);
                    i32c.Add(1);
                }
                // Half of the back-left corner. The points start at (X, Z+backSmaller) and move
                // inward by frontY and toward Z by sideZ, reaching the 45° point that the back
                // wall's strip also ends on.
                if (backSmallerCornerSize > 1000)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        double sideZ = backSmallerCornerSize * Math.Sin(Math.PI * i / 32.0);
                        double frontY = (backSmallerCornerSize - backSmallerCornerSize * Math.Cos(Math.PI * i / 32.0));


                        pnts.Add(new Point3D((X + frontY) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + backSmallerCornerSize - sideZ) / 1000.0));
                        pc.Add(new System.Windows.Point((backSmallerCornerSize - sideZ) / Depth, 0));
                        pnts.Add(new Point3D((X + frontY) / 1000.0, Y / 1000.0, (Z + backSmallerCornerSize - sideZ) / 1000.0));
                        pc.Add(new System.Windows.Point((backSmallerCornerSize - sideZ) / Depth, 1));
                        // The band triangles use the same relative index pattern as the front
                        // wall's left strip: current top, current bottom, previous bottom, then
                        // current top, previous bottom, previous top.
                        if (i > 0)
                        {
                            i32c.Add(pnts.Count - 2);
                            i32c.Add(pnts.Count - 1);
                            i32c.Add(pnts.Count - 3);
                            i32c.Add(pnts.Count - 2);
                            i32c.Add(pnts.Count - 3);
                            i32c.Add(pnts.Count - 4);
                        }
                    }
                }
                // Half of the front-left corner, starting at (X, Z+Depth-frontSmaller) and meeting
                // the front wall's left strip at the 45° point. It advances toward +z, so its
                // triangles use the reversed vertex order.
                if (frontSmallerCornerSize > 1000)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        double sideZ = frontSmallerCornerSize * Math.Sin(Math.PI * i / 32.0);
                        double frontY = (frontSmallerCornerSize - frontSmallerCornerSize * Math.Cos(Math.PI * i / 32.0));

                        pnts.Add(new Point3D((X + frontY) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + Depth - frontSmallerCornerSize + sideZ) / 1000.0));
                        pc.Add(new System.Windows.Point(1 - (frontSmallerCornerSize - frontY) / Depth, 0));
                        pnts.Add(new Point3D((X + frontY) / 1000.0, Y / 1000.0, (Z + Depth - frontSmallerCornerSize + sideZ) / 1000.0));
                        pc.Add(new System.Windows.Point(1 - (frontSmallerCornerSize - frontY) / Depth, 1));
                        if (i > 0)
                        {
                            i32c.Add(pnts.Count - 4);
                            i32c.Add(pnts.Count - 3);
                            i32c.Add(pnts.Count - 1);
                            i32c.Add(pnts.Count - 4);
                            i32c.Add(pnts.Count - 1);
                            i32c.Add(pnts.Count - 2);
                        }
                    }
                }
                if (backSmallerCornerSize > 1000)
                {
                    pnts.Add(new Point3D(X / 1000.0, Y / 1000.0 + Height / 1000.0, Z / 1000.0));
                    pc.Add(new System.Windows.Point(0, 0));
                }
                if (frontSmallerCornerSize > 1000)
                {
                    pnts.Add(new Point3D(X / 1000.0, Y / 1000.0, (Z + Depth) / 1000.0));
                    pc.Add(new System.Windows.Point(1, 1));
                }
                break;
            // Back wall, lying in the plane z = Z. The texture u runs the other way from the front
            // wall: it is 0 at X+Width and 1 at X, matching the wall as seen from behind.
            case 6:
                // The quad spans between the back-right and back-left tangent points, listed right
                // before left. This keeps the fixed 0, 2, 3 / 0, 3, 1 triangles facing away from
                // the front.
                if (backSmallerCornerSize + backLargerCornerSize < Width)
                {
                    pnts.Add(new Point3D(X / 1000.0 + Width / 1000.0 - (double)backLargerCornerSize / 1000.0, Y / 1000.0 + Height / 1000.0, Z / 1000.0));
                    pc.Add(new System.Windows.Point((double)backLargerCornerSize / Width, 0));
                    pnts.Add(new Point3D((X + backSmallerCornerSize) / 1000.0, Y / 1000.0 + Height / 1000.0, Z / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)backSmallerCornerSize / Width, 0));
                    pnts.Add(new Point3D(X / 1000.0 + Width / 1000.0 - (double)backLargerCornerSize / 1000.0, Y / 1000.0, Z / 1000.0));
                    pc.Add(new System.Windows.Point((double)backLargerCornerSize / Width, 1));
                    pnts.Add(new Point3D((X + backSmallerCornerSize) / 1000.0, Y / 1000.0, Z / 1000.0));
                    pc.Add(new System.Windows.Point(1 - (double)backSmallerCornerSize / Width, 1));
                    i32c.Add(0);
                    i32c.Add(2);
                    i32c.Add(3);
                    i32c.Add(0);
                    i32c.Add(3);
                    i32c.Add(1);
                }
                // Half of the back-left corner. The centre is at (X+backSmaller, Z+backSmaller),
                // and the points move toward X while frontZ moves them forward from z = Z.
                if (backSmallerCornerSize > 1000)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        double sideX = backSmallerCornerSize * Math.Sin(Math.PI * i / 32.0);
                        double frontZ = (backSmallerCornerSize - backSmallerCornerSize * Math.Cos(Math.PI * i / 32.0));


                        pnts.Add(new Point3D((X + backSmallerCornerSize - sideX) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + frontZ) / 1000.0));
                        pc.Add(new System.Windows.Point((backSmallerCornerSize - sideX) / Width, 0));
                        pnts.Add(new Point3D((X + backSmallerCornerSize - sideX) / 1000.0, Y / 1000.0, (Z + frontZ) / 1000.0));
                        pc.Add(new System.Windows.Point((backSmallerCornerSize - sideX) / Width, 1));
                        if (i > 0)
                        {
                            // The triangles are current top, previous bottom, current bottom and
                            // current top, previous top, previous bottom. This is the reverse of
                            // the front wall's left strip, because this wall faces the opposite
                            // direction.
                            i32c.Add(pnts.Count - 2);
                            i32c.Add(pnts.Count - 3);
                            i32c.Add(pnts.Count - 1);
                            i32c.Add(pnts.Count - 2);
                            i32c.Add(pnts.Count - 4);
                            i32c.Add(pnts.Count - 3);
                        }
                    }
                }
                // Half of the back-right corner, moving toward X+Width. Its band triangles use the
                // mirror-image order of the back-left strip, so both keep the back wall's facing.
                if (backLargerCornerSize > 1000)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        double sideX = backLargerCornerSize * Math.Sin(Math.PI * i / 32.0);
                        double frontZ = (backLargerCornerSize - backLargerCornerSize * Math.Cos(Math.PI * i / 32.0));

                        pnts.Add(new Point3D((X + Width - backLargerCornerSize + sideX) / 1000.0, Y / 1000.0 + Height / 1000.0, (Z + frontZ) / 1000.0));
                        pc.Add(new System.Windows.Point(1 - (backLargerCornerSize - sideX) / Width, 0));
                        pnts.Add(new Point3D((X + Width - backLargerCornerSize + sideX) / 1000.0, Y / 1000.0, (Z + frontZ) / 1000.0));
                        pc.Add(new System.Windows.Point(1 - (backLargerCornerSize - sideX) / Width, 1));                 
                        if (i > 0)
                        {
                            i32c.Add(pnts.Count - 4);
                            i32c.Add(pnts.Count - 1);
                            i32c.Add(pnts.Count - 3);
                            i32c.Add(pnts.Count - 4);
                            i32c.Add(pnts.Count - 2);
                            i32c.Add(pnts.Count - 1);
                        }
                    }
                }
                if (backSmallerCornerSize > 1000)
                {
                    pnts.Add(new Point3D(X / 1000.0, Y / 1000.0 + Height / 1000.0, Z / 1000.0));
                    pc.Add(new System.Windows.Point(0, 0));
                }
                if (backLargerCornerSize > 1000)
                {
                    pnts.Add(new Point3D((X + Width) / 1000.0, Y / 1000.0, Z / 1000.0));
                    pc.Add(new System.Windows.Point(1, 1));
                }
                break;
        }
        ((MeshGeometry3D)(face.faceGeometry).Geometry).Positions = pnts;
        ((MeshGeometry3D)(face.faceGeometry).Geometry).TriangleIndices = i32c;
        ((MeshGeometry3D)(face.faceGeometry).Geometry).TextureCoordinates = pc;
    }
}
