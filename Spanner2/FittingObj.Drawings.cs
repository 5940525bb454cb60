/*
 * Builds and refreshes a fitting's drawings: 3D mesh positions, triangles and texture coordinates
 * for each cube face, the image or generated bitmap brush painted on each face, and the flat
 * front-on drawings. Stored sizes and positions are divided by 1000 to get scene coordinates. Face
 * sides are numbered 1 front, 2 right, 3 top, 4 bottom, 5 left and 6 back, with yIndex 0 for the
 * shelf body and 1 for a riser above it. InitialiseDrawings creates the front-on drawing slots and
 * then the 3D face sets; UpdateFacePoints re-positions a face according to the fitting type, and
 * the riser colour setters refresh brushes through UpdateFaceBrushes. Those setters read
 * Planogram.editting to decide whether to record an undo step, and they clear it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml.Linq;

namespace Spanner2
{
   public partial class FittingObj : PhysicalObj, INotifyPropertyChanged
   {
        #region ThreeDObjects
        /// <summary>
        /// Rebuilds the whole mesh of one chest face, treating the chest as an open box whose walls
        /// have thicknesses leftWall, rightWall, frontWall and backWall, with the floor's top at
        /// floorHeight. Most sides get an outer quad on the box surface plus an inner quad on the
        /// inside of that wall; the top gets only the rim over the wall tops, leaving the opening
        /// uncovered. Positions, triangle indices and texture coordinates are all replaced, so the
        /// face's Geometry must be a MeshGeometry3D.
        /// </summary>
        public void UpdateChestFacePoints(ThreeDFaceObj face)
        {
            Point3DCollection p3c = new Point3DCollection();
            Int32Collection tris = new Int32Collection();
            PointCollection texts = new PointCollection();
            // The cube texture and triangle patterns describe one quad of four vertices; they are
            // reused for each quad below by appending the coordinates again and offsetting the
            // indices.
            PointCollection textLine = ThreeDCube.CubeFaceTextures();
            Int32Collection faceTris = ThreeDCube.CubeFaceTriangles();
            switch (face.side)
            {
                case 1: // front
                    // Outer quad on the front plane Z = Depth, in the order top-left, top-right,
                    // bottom-left, bottom-right.
                    p3c.Add(new Point3D { X = X / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = Depth / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = Depth / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0, Y = Y / 1000.0, Z = Depth / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0, Y = Y / 1000.0, Z = Depth / 1000.0 });
                    // Inner quad on the inside of the front wall, from floorHeight up to Height
                    // and between the side walls. It is listed mirrored left-to-right against the
                    // outer quad, so the same triangle pattern gives it the opposite winding and
                    // it faces the other way, into the chest.
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0 - rightWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = Depth / 1000.0 - frontWall / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + leftWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = Depth / 1000.0 - frontWall / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0 - rightWall / 1000.0, Y = Y / 1000.0 + floorHeight / 1000.0, Z = Depth / 1000.0 - frontWall / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + leftWall / 1000.0, Y = Y / 1000.0 + floorHeight / 1000.0, Z = Depth / 1000.0 - frontWall / 1000.0 });
                    // Each quad gets the full texture set, so an image covers the outer and the
                    // inner quad alike; the two passes match the eight vertices.
                    foreach (Point pp in textLine) texts.Add(pp);
                    foreach (Point pp in textLine) texts.Add(pp);
                    // With eight points this runs for i = 0 and i = 4, placing the pattern on the
                    // outer quad and then the inner one; the guard skips any trailing group of
                    // fewer than four points.
                    for (int i = 0; i < p3c.Count; i += 4)
                    {
                        if (i + 3 < p3c.Count)
                        {
                            foreach (int ti in faceTris) tris.Add(ti + i);
                        }
                    }
                    break;
                case 2: // right
                    // Outer quad on the right plane X + Width, running from the front (Z = Depth)
                    // to the back (Z = 0).
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = Depth / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = 0.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0, Y = Y / 1000.0, Z = Depth / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0, Y = Y / 1000.0, Z = 0.0 });
                    // Inner face of the right wall at X + Width - rightWall, spanning backWall to
                    // Depth - frontWall in Z and mirrored in Z against the outer quad, so its
                    // winding is reversed.
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0 - rightWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = backWall / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0 - rightWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = Depth / 1000.0 - frontWall / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0 - rightWall / 1000.0, Y = Y / 1000.0 + floorHeight / 1000.0, Z = backWall / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0 - rightWall / 1000.0, Y = Y / 1000.0 + floorHeight / 1000.0, Z = Depth / 1000.0 - frontWall / 1000.0 });
                    foreach (Point pp in textLine) texts.Add(pp);
                    foreach (Point pp in textLine) texts.Add(pp);
                    for (int i = 0; i < p3c.Count; i += 4)
                    {
                        if (i + 3 < p3c.Count)
                        {
                            foreach (int ti in faceTris) tris.Add(ti + i);
                        }
                    }
                    break;
                case 3: // top
                    // Twelve points on the top plane: four along the back edge at Z = 0 (outer
                    // left, inner left, inner right, outer right), the inner back corners at Z =
                    // backWall (4, 5), the inner front corners at Z = Depth - frontWall (6, 7),
                    // and four along the front edge at Z = Depth (8 to 11).
                    p3c.Add(new Point3D { X = X / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = 0.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + leftWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = 0.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0 - rightWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = 0.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = 0.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + leftWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = backWall / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0 - rightWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = backWall / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + leftWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = Depth / 1000.0 - frontWall / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0 - rightWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = Depth / 1000.0 - frontWall / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = Depth / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + leftWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = Depth / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0 - rightWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = Depth / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = Depth / 1000.0 });
                    // Triangles cover only the wall tops: 0-8-9 and 0-9-1 form the left rim over
                    // the full depth, 6-10-7 and 6-9-10 the front rim, and 2-10-11 and 2-11-3 the
                    // right rim; the area inside is left open.
                    tris = new Int32Collection { 0, 8, 9, 0, 9, 1, 6, 10, 7, 6, 9, 10, 2, 10, 11, 2, 11, 3 };
                    // With backWall 0, points 4 and 5 coincide with points 1 and 2, so the back
                    // rim triangles would have no area; they are added only when there is a back
                    // wall.
                    if (backWall > 0L)
                    {
                        tris.Add(1);
                        tris.Add(4);
                        tris.Add(5);
                        tris.Add(1);
                        tris.Add(5);
                        tris.Add(2);
                    }
                    // Texture coordinates are the point's X as a fraction of Width and its Z as a
                    // fraction of Depth, clamped to 0..1. For example, Width 600000 and leftWall
                    // 20000 give point 1 u = 20 / 600 ≈ 0.033, and point 8 at Z = Depth gets v =
                    // 1.
                    foreach (Point3D pp in p3c)
                    { texts.Add(new Point(Math.Min(1.0, Math.Max(0.0, (pp.X - X / 1000.0) / (Width / 1000.0))), Math.Min(1.0, Math.Max(0.0, pp.Z / (Depth / 1000.0))))); }
                    break;
                case 4: // bottom
                    // Outer bottom quad at Y covering the whole footprint, listed front row then
                    // back row.
                    p3c.Add(new Point3D { X = X / 1000.0, Y = Y / 1000.0, Z = Depth / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0, Y = Y / 1000.0, Z = Depth / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0, Y = Y / 1000.0, Z = 0.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0, Y = Y / 1000.0, Z = 0.0 });
                    // Inner quad on the floor's top surface Y + floorHeight inside the four walls,
                    // listed back row then front row so its winding is reversed against the outer
                    // quad.
                    p3c.Add(new Point3D { X = X / 1000.0 + leftWall / 1000.0, Y = Y / 1000.0 + floorHeight / 1000.0, Z = backWall / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0 - rightWall / 1000.0, Y = Y / 1000.0 + floorHeight / 1000.0, Z = backWall / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + leftWall / 1000.0, Y = Y / 1000.0 + floorHeight / 1000.0, Z = Depth / 1000.0 - frontWall / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0 - rightWall / 1000.0, Y = Y / 1000.0 + floorHeight / 1000.0, Z = Depth / 1000.0 - frontWall / 1000.0 });
                    foreach (Point pp in textLine) texts.Add(pp);
                    foreach (Point pp in textLine) texts.Add(pp);
                    for (int i = 0; i < p3c.Count; i += 4)
                    {
                        if (i + 3 < p3c.Count)
                        {
                            foreach (int ti in faceTris) tris.Add(ti + i);
                        }
                    }
                    break;
                case 5: // left
                    // Outer quad on the left plane X, listed back to front, which is the reverse
                    // of the right side.
                    p3c.Add(new Point3D { X = X / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = 0.0 });
                    p3c.Add(new Point3D { X = X / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = Depth / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0, Y = Y / 1000.0, Z = 0.0 });
                    p3c.Add(new Point3D { X = X / 1000.0, Y = Y / 1000.0, Z = Depth / 1000.0 });
                    // Inner face of the left wall at X + leftWall, mirrored in Z against the outer
                    // quad.
                    p3c.Add(new Point3D { X = X / 1000.0 + leftWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = Depth / 1000.0 - frontWall / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + leftWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = backWall / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + leftWall / 1000.0, Y = Y / 1000.0 + floorHeight / 1000.0, Z = Depth / 1000.0 - frontWall / 1000.0 });
                    p3c.Add(new Point3D { X = X / 1000.0 + leftWall / 1000.0, Y = Y / 1000.0 + floorHeight / 1000.0, Z = backWall / 1000.0 });
                    foreach (Point pp in textLine) texts.Add(pp);
                    foreach (Point pp in textLine) texts.Add(pp);
                    for (int i = 0; i < p3c.Count; i += 4)
                    {
                        if (i + 3 < p3c.Count)
                        {
                            foreach (int ti in faceTris) tris.Add(ti + i);
                        }
                    }
                    break;
                case 6: // back
                    // With a back wall, the back is drawn like the other sides: an outer quad at Z
                    // = 0 and the inner face of the wall at Z = backWall. Without one, the back is
                    // open.
                    if (backWall > 0L)
                    {
                        p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = 0.0 });
                        p3c.Add(new Point3D { X = X / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = 0.0 });
                        p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0, Y = Y / 1000.0, Z = 0.0 });
                        p3c.Add(new Point3D { X = X / 1000.0, Y = Y / 1000.0, Z = 0.0 });
                        p3c.Add(new Point3D { X = X / 1000.0 + leftWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = backWall / 1000.0 });
                        p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0 - rightWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = backWall / 1000.0 });
                        p3c.Add(new Point3D { X = X / 1000.0 + leftWall / 1000.0, Y = Y / 1000.0 + floorHeight / 1000.0, Z = backWall / 1000.0 });
                        p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0 - rightWall / 1000.0, Y = Y / 1000.0 + floorHeight / 1000.0, Z = backWall / 1000.0 });
                        foreach (Point pp in textLine) texts.Add(pp);
                        foreach (Point pp in textLine) texts.Add(pp);
                        for (int i = 0; i < p3c.Count; i += 4)
                        {
                            if (i + 3 < p3c.Count)
                            {
                                foreach (int ti in faceTris) tris.Add(ti + i);
                            }
                        }
                    }
                    else
                    {
                        // Open back: ten points at Z = 0, with the top row at Height (0 to 3), the
                        // inner floor corners at floorHeight (4, 5) and the bottom row at Y (6 to
                        // 9).
                        p3c.Add(new Point3D { X = X / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = 0.0 });
                        p3c.Add(new Point3D { X = X / 1000.0 + leftWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = 0.0 });
                        p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0 - rightWall / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = 0.0 });
                        p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0, Y = Y / 1000.0 + Height / 1000.0, Z = 0.0 });
                        p3c.Add(new Point3D { X = X / 1000.0 + leftWall / 1000.0, Y = Y / 1000.0 + floorHeight / 1000.0, Z = 0.0 });
                        p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0 - rightWall / 1000.0, Y = Y / 1000.0 + floorHeight / 1000.0, Z = 0.0 });
                        p3c.Add(new Point3D { X = X / 1000.0, Y = Y / 1000.0, Z = 0.0 });
                        p3c.Add(new Point3D { X = X / 1000.0 + leftWall / 1000.0, Y = Y / 1000.0, Z = 0.0 });
                        p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0 - rightWall / 1000.0, Y = Y / 1000.0, Z = 0.0 });
                        p3c.Add(new Point3D { X = X / 1000.0 + Width / 1000.0, Y = Y / 1000.0, Z = 0.0 });
                        // Triangles draw only the cut ends seen from behind: 0-1-7 and 0-7-6 form
                        // the left wall, 4-5-7 and 5-8-7 the floor band below floorHeight, and
                        // 2-3-9 and 2-9-8 the right wall.
                        tris = new Int32Collection { 0, 1, 7, 0, 7, 6, 4, 5, 7, 5, 8, 7, 2, 3, 9, 2, 9, 8 };
                        // Texture coordinates are X as a fraction of Width and the height above Y
                        // as a fraction of Height, clamped to 0..1.
                        foreach (Point3D pp in p3c)
                        { texts.Add(new Point(Math.Min(1.0, Math.Max(0.0, (pp.X - X / 1000.0) / (Width / 1000.0))), Math.Min(1.0, Math.Max(0.0, (pp.Y - Y / 1000.0) / (Height / 1000.0))))); }
                    }
                    break;

            }
            ((MeshGeometry3D)face.faceGeometry.Geometry).Positions = p3c;
            ((MeshGeometry3D)face.faceGeometry.Geometry).TriangleIndices = tris;
            ((MeshGeometry3D)face.faceGeometry.Geometry).TextureCoordinates = texts;
        }

        /// <summary>
        /// Recomputes a face's positions from its proportions, each a fraction of Width, Height and
        /// Depth. Only Positions is replaced, so the triangles and texture coordinates set when the
        /// face was built stay as they are. Chests, curved shelves and tables use their own
        /// builders and return early.
        /// </summary>
        public void UpdateFacePoints(ThreeDFaceObj face)
        {
            if (fittingType == "Chest")
            {
                UpdateChestFacePoints(face);
                return;
            }
            if (fittingType == "Curved Shelf" || fittingType == "Table")
            {
                UpdateCurvedFittingFacePoints(face);
                return;
            }
            Point3DCollection p3c = new Point3DCollection();
            foreach (Point3D pp in face.proportions)
            {
                if(face.yIndex == 0) // if shelf not riser
                {
                    // Level shelf: X and Y are offset by the fitting's position and Z starts at 0.
                    // For example, Depth 400000 with proportion Z 0.5 gives Z = 200.
                    if (AngleDown == 0)
                    {
                        p3c.Add(new Point3D
                        {
                            X = X / 1000.0 + pp.X * Width / 1000.0,
                            Y = Y / 1000.0 + (pp.Y * Height) / 1000.0,
                            Z = (pp.Z * Depth) / 1000.0
                        });
                    }
                    else if (AngleDown > 0.0)
                    {
                        // Tilted forward: the point is rotated about the X axis around the
                        // bottom-back edge (Y, Z = 0), so y' = h cos - d sin and z' = d cos + h
                        // sin, where h and d are the point's height and depth offsets.
                        p3c.Add(new Point3D
                        {
                            X = X / 1000.0 + pp.X * Width / 1000.0,
                            Y = Y / 1000.0 + (pp.Y * Height) * cosAngleDown / 1000.0 - (pp.Z * Depth) * sinAngleDown / 1000.0,
                            Z = (pp.Z * Depth) * cosAngleDown / 1000.0 + (pp.Y * Height) * sinAngleDown / 1000.0,
                        });
                    }
                    else
                    {
                        // Negative angle: the same rotation, but around the top-back edge (Y +
                        // Height, Z = 0), using the height offset measured down from the top,
                        // (pp.Y - 1) * Height.
                        p3c.Add(new Point3D
                        {
                            X = X / 1000.0 + pp.X * Width / 1000.0,
                            Y = (Y + Height) / 1000.0 - (1.0 - pp.Y) * Height * cosAngleDown / 1000.0 - (pp.Z * Depth) * sinAngleDown / 1000.0,
                            Z = (pp.Z * Depth) * cosAngleDown / 1000.0 + (pp.Y - 1.0) * Height * sinAngleDown / 1000.0,
                        });
                    }

                }
                else // face is riser
                {
                    // The riser stands on top of the shelf body. riserDepth is added to Z
                    // directly, without the division by 1000 applied to the stored sizes.
                    double riserDepth = 1.5;
                    if (AngleDown == 0)
                    {
                        // Z scales the proportion by Depth plus 1000 before dividing. For example,
                        // Depth 400000 and proportion Z 1 give 401000 / 1000 = 401, plus 1.5, for
                        // 402.5.
                        p3c.Add(new Point3D
                        {
                            X = X / 1000.0 + pp.X * Width / 1000.0,
                            Y = (Y + Height) / 1000.0 + (pp.Y * riser) / 1000.0,
                            Z = ((1000L + Depth) * pp.Z) / 1000L + riserDepth,
                        });
                    }
                    else
                    if (AngleDown > 0)
                    {
                        // A forward-tilted riser follows the shelf's rotation about the
                        // bottom-back edge, starting from the rotated shelf top at Height cos,
                        // Height sin.
                        p3c.Add(new Point3D
                        {
                            X = X / 1000.0 + pp.X * Width / 1000.0,
                            Y = Y / 1000.0 + Height * cosAngleDown / 1000.0 + (pp.Y * riser) * cosAngleDown / 1000.0 - (pp.Z * Depth) * sinAngleDown / 1000.0,
                            Z = (1000L + Depth) * pp.Z * cosAngleDown / 1000.0 + Height * sinAngleDown / 1000.0  + (pp.Y * riser) * sinAngleDown / 1000 + riserDepth,
                        });
                    }
                    else
                    {
                        // For a negative angle the riser's base is the top-back edge itself, which
                        // is the pivot of the shelf rotation, so only the riser's own height and
                        // the depth are rotated.
                        p3c.Add(new Point3D
                        {
                            X = X / 1000.0 + pp.X * Width / 1000.0,
                            Y = (Y + Height) / 1000.0 + (pp.Y * riser ) * cosAngleDown / 1000.0 - (pp.Z * Depth) * sinAngleDown / 1000.0,
                            Z = (1000L + Depth) * pp.Z * cosAngleDown / 1000.0 + (pp.Y * riser) * sinAngleDown / 1000.0 + riserDepth,
                        });
                    }


                }
            }

            ((MeshGeometry3D)face.faceGeometry.Geometry).Positions = p3c;
        }

        /// <summary>
        /// Picks the face image: riser faces use the image stored under key 0, and other faces the
        /// one under their side number. If no image exists for that key, the source is cleared.
        /// ShowImage follows the document-wide setting.
        /// </summary>
        public void UpdateFaceImageSource(ThreeDFaceObj face)
        {
            int facingIndex = -1;
            if(face.yIndex == 1) facingIndex = 0;
            else facingIndex = face.side;
            if(Images.ContainsKey(facingIndex))
                face.FaceImageSource = Images[facingIndex];
            else
                face.FaceImageSource = null;
            face.ShowImage = Planogram.Doc.ShowImages;
        }

        /// <summary>
        /// Refreshes the image source of every face with a side of zero or more, across all face
        /// sets. Does nothing when there are no face sets.
        /// </summary>
        public void UpdateFaceImageSources()
        {
            if (threeDFaces != null)
                foreach (List<ThreeDFaceObj> ff in threeDFaces)
                    foreach (ThreeDFaceObj f in ff.Where(fn => fn.side >= 0))
                        UpdateFaceImageSource(f);
        }
        /// <summary>
        /// Rebuilds the brush of every face in any face set that contains at least one face with
        /// the given yIndex, so other faces in those sets are refreshed too.
        /// </summary>
        public void UpdateFaceBrushes(int yIndex)
        {

            foreach (List<ThreeDFaceObj> fl in threeDFaces.Where(fn => fn.Any(f2 => f2.yIndex == yIndex)))
                foreach (ThreeDFaceObj f in fl)
                    UpdateFaceBrush(f);
        }

        /// <summary>
        /// Chooses how a face is painted, using the first case that matches. A pegboard front uses
        /// the pegboard image, and a chest top uses the generated chest-top bitmap. A table bottom
        /// without a shown bottom image gets a plain ColourBrush. Any other side from 1 to 6 gets a
        /// generated bitmap of its colour with a border. Faces with any other side are left
        /// untouched.
        /// </summary>
        public void UpdateFaceBrush(ThreeDFaceObj face)
        {
            if (face.objectOf.typeIndex == TypeIndexFitting && face.side == 1 && ((FittingObj)face.objectOf).pegboardImage != null && !string.IsNullOrEmpty(((FittingObj)face.objectOf).FittingType)
            && ((FittingObj)face.objectOf).FittingType.StartsWith("Pegboard"))
            {
                // The brush is built from this fitting's own pegboardImage.
                face.FaceBrush = new ImageBrush(pegboardImage);
            }
            else
            if (face.objectOf.typeIndex == TypeIndexFitting && face.side == 3 && !string.IsNullOrEmpty(((FittingObj)face.objectOf).FittingType)
            && ((FittingObj)face.objectOf).FittingType == "Chest")
            {
                face.FaceBrush = new ImageBrush(FaceBrusher.ChestTopFaceBitmapSource(this));
            }
            // This is an else-if, so a pegboard front or chest top that got its image above
            // keeps that brush and does not fall into the generic bitmap branch below.
            else
            if (face.objectOf.typeIndex == TypeIndexFitting && face.side == 4 && !string.IsNullOrEmpty(((FittingObj)face.objectOf).FittingType) 
            && ((FittingObj)face.objectOf).FittingType == "Table" && (((FittingObj)face.objectOf).BottomSideImage == null || !face.ShowImage))
            {
                // Only ColourBrush is set here, and FaceBrush is left as it was. A colour string
                // that cannot be converted falls back to dim grey.
                try
                {
                    Color baseColour = (Color)ColorConverter.ConvertFromString(face.objectOf.Colour);
                    face.ColourBrush = new SolidColorBrush(baseColour);
                }
                catch
                {
                    face.ColourBrush = Brushes.DimGray;
                }
            }
            else
            if (face.side > 0 && face.side < 7)
            {
                // Riser faces (yIndex 1) take the riser colours and other faces take the fitting's
                // own. These conversions are not wrapped in a try, so an unparsable colour string
                // throws to the caller.
                Color faceColour;

                if (face.yIndex == 1)
                    faceColour = (Color)ColorConverter.ConvertFromString(riserColour);
                else
                    faceColour = (Color)ColorConverter.ConvertFromString(Colour);

                Color borderColour;
                if (face.yIndex == 1)
                    borderColour = (Color)ColorConverter.ConvertFromString(riserBorderColour);
                else
                    borderColour = (Color)ColorConverter.ConvertFromString(BorderColour);
                // Border thickness and bitmap sizes are the stored values divided by 1000 and
                // capped at int.MaxValue, so the cast cannot overflow.
                int faceBorderThickness = (int)Math.Min(2147483647L,BorderThickness / 1000L);
                int bmpHeight = 0;
                int bmpWidth = 0;
                // A riser bitmap is at least one pixel high, even for a riser under 1000; the
                // shelf height has no such floor.
                long bmpActualHeight = face.yIndex == 1 ? Math.Max(1L, riser / 1000L) : Height / 1000L;
   
                // The bitmap matches the face's two visible dimensions: front and back use Width
                // by height, the sides Depth by height, and top and bottom Width by Depth. For
                // example, Width 1200000 and Height 30000 give a 1200 by 30 front bitmap.
                switch (face.side)
                {
                    case 1:
                    case 6:
                        bmpWidth = (int)Math.Min(2147483647L, Width / 1000L);
                        bmpHeight = (int)Math.Min(2147483647L,bmpActualHeight);
                        break;
                    case 2:
                    case 5:
                        bmpWidth = (int)Math.Min(2147483647L,Depth / 1000L);
                        bmpHeight = (int)Math.Min(2147483647L, bmpActualHeight);
                        break;
                    case 3:
                    case 4:
                        bmpWidth = (int)Math.Min(2147483647L,Width / 1000L);
                        bmpHeight = (int)Math.Min(2147483647L,Depth / 1000L);
                        break;
                }
                face.FaceBrush = new ImageBrush(FaceBrusher.FaceBitmapSource(faceColour, borderColour, faceBorderThickness, bmpWidth, bmpHeight));
            
                // Freezing makes the brush read-only; each call builds a new brush rather than
                // changing a frozen one.
                face.FaceBrush.Freeze();
            }
        }

        /// <summary>
        /// The new value is stored first, so the brush rebuild below already reads it. Only a real
        /// change updates the riser front-on drawings (side 3) and the riser faces, and, when the
        /// edit came from the colour picker, records the old and new strings as an undo step.
        /// </summary>
        public string RiserColour
        {
            get => riserColour;
            set
            {
                string oldVal = riserColour;
                riserColour = value;
                if (value != oldVal)
                {
                    foreach(FrontOnDrawingObj fd in frontOnDrawings.Where(fn => fn != null && fn.side == 3))
                        fd.Colour = value;
                    UpdateFaceBrushes(1);
                    // Planogram.editting must be set to "ColourPicker" before the assignment for
                    // an undo entry to be recorded.
                    if (!String.IsNullOrEmpty(Planogram.editting) && Planogram.editting == "ColourPicker")
                        Planogram.Doc.AddUndo(new DoingObj(Planogram.Doc)
                        {
                            doingAction = "Change Colour",
                            referenceObject1 = oldVal,
                            referenceObject2 = value,
                            targetObject = this,
                            doingReference = "Riser Colour"
                        });
                }
                // The editing marker is cleared and the change notification raised even when the
                // value did not change, so each assignment consumes the marker.
                Planogram.editting = string.Empty;
                NotifyPropertyChanged("RiserColour");
            }
        }

        /// <summary>
        /// Follows the same sequence as RiserColour, but for the border colour. It applies to the
        /// side-3 drawings that NonNullDrawings yields and is recorded as "Riser Border Colour".
        /// </summary>
        public string RiserBorderColour
        {
            get => riserBorderColour;
            set
            {
                string oldVal = riserBorderColour;
                riserBorderColour = value;
                if (value != oldVal)
                {
                    foreach (FrontOnDrawingObj fd in NonNullDrawings.Where(fn => fn.side == 3))
                        fd.BorderColour = value;
                    UpdateFaceBrushes(1);
                    if (!String.IsNullOrEmpty(Planogram.editting) && Planogram.editting == "ColourPicker")
                        Planogram.Doc.AddUndo(new DoingObj(Planogram.Doc)
                        {
                            doingAction = "Change Colour",
                            referenceObject1 = oldVal,
                            referenceObject2 = value,
                            targetObject = this,
                            doingReference = "Riser Border Colour"
                        });
                }
                Planogram.editting = string.Empty;
                NotifyPropertyChanged("RiserBorderColour");
            }
        }
        #endregion

        public void SetLabel()
        {
            // The label text comes from the application's Labeller for this fitting.
            Label = Planogram.Doc.App.Labeller(this);
        }

        /// <summary>
        /// Front-on drawings are set up before the 3D faces.
        /// </summary>
        public void InitialiseDrawings()
        {
            InitialiseFrontOnDrawings();
            Initialise3DDrawings();
        }
        /// <summary>
        /// Nothing happens until the planogram's 3D view is initialised. It then creates the shelf
        /// face set when Height is positive and the riser face set when riser is positive, skipping
        /// any set already present so repeated calls add no duplicates. Finally it hands the
        /// fitting to Make3D.
        /// </summary>
        public void Initialise3DDrawings()
        {
            if (Planogram != null && Planogram.Is3DInitialised)
            {
                if (Height > 0L)
                {
                    if (!threeDFaces.Any(fcs => fcs.Any(fc => fc.facingType == 0 && fc.yIndex == 0)))
                        threeDFaces.Add(ThreeDCube.ShelfFaces(this, 0));
                }
                if (riser > 0L)
                {
                    if (!threeDFaces.Any(fcs => fcs.Any(fc => fc.facingType == 0 && fc.yIndex == 1)))
                        threeDFaces.Add(ThreeDCube.ShelfFaces(this, 1));
                }
                Planogram.Doc.App.Make3D(this);
            }
        }
        /// <summary>
        /// Fills the frontOnDrawings slots 0 to 4 that the fitting's shape needs, creating each
        /// object once and adding it to the planogram. Slots 1 and 4 are for a body with height, 2
        /// for a forward tilt, 0 for a backward tilt, 0, 2 and 3 for a riser or chest, and 0 and 2
        /// for table legs.
        /// </summary>
        public void InitialiseFrontOnDrawings()
        {
            if (Height > 0L)
            {
                // Slot 1 is read before the list is padded to five entries, so the list must
                // already hold at least two. When Height is 0 no padding happens here, and the
                // later slot accesses rely on the list's existing length.
                if (frontOnDrawings[1] == null)
                    frontOnDrawings[1] = new FrontOnDrawingObj(this, 1);
                frontOnDrawings[1].AddToPlanogram();
                while (frontOnDrawings.Count < 5) frontOnDrawings.Add(null);
                // Slot 4 uses the constructor without a side argument.
                if (frontOnDrawings[4] == null)
                    frontOnDrawings[4] = new FrontOnDrawingObj(this);
                frontOnDrawings[4].AddToPlanogram();
            }

            if(AngleDown > 0)
            {
                if (frontOnDrawings[2] == null)
                    frontOnDrawings[2] = new FrontOnDrawingObj(this, 2);
                frontOnDrawings[2].AddToPlanogram();
            }
            else
            {
                if (AngleDown < 0)
                {
                    if (frontOnDrawings[0] == null)
                        frontOnDrawings[0] = new FrontOnDrawingObj(this, 0);
                    frontOnDrawings[0].AddToPlanogram();
                }
            }
            // This can reach slots 0 and 2 already handled for a tilted fitting. The null checks
            // keep the existing objects, and AddToPlanogram is then called on them again.
            if (riser > 0 || fittingType == "Chest")
            {
                if (frontOnDrawings[2] == null)
                    frontOnDrawings[2] = new FrontOnDrawingObj(this, 2);
                frontOnDrawings[2].AddToPlanogram();
                if (frontOnDrawings[3] == null)
                    frontOnDrawings[3] = new FrontOnDrawingObj(this, 3);
                frontOnDrawings[3].AddToPlanogram();
                if (frontOnDrawings[0] == null)
                    frontOnDrawings[0] = new FrontOnDrawingObj(this, 0);
                frontOnDrawings[0].AddToPlanogram();
            }
            // Table leg drawings are created whenever the table is raised above 0. Slot 0 is shown
            // only when LegDisplay is set to something other than "None", and slot 2 additionally
            // not when it is "Block".
            if (fittingType == "Table" && Y > 0)
            {
                if (frontOnDrawings[0] == null)
                    frontOnDrawings[0] = new FrontOnDrawingObj(this, 0);
                if (!String.IsNullOrEmpty(LegDisplay) && LegDisplay != "None")
                    frontOnDrawings[0].AddToPlanogram();
                if (frontOnDrawings[2] == null)
                    frontOnDrawings[2] = new FrontOnDrawingObj(this, 2);
                if (!String.IsNullOrEmpty(LegDisplay) && LegDisplay != "None" && LegDisplay != "Block")
                    frontOnDrawings[2].AddToPlanogram();
            }
            // Pegboard fittings also need their pegboard image built; fittingType must not be null
            // here.
            if (fittingType.StartsWith("Pegboard"))
                CreatePegboardImage();
        }
    }
}
