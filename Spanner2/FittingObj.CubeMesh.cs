/*
 * Builds mesh data for an axis-aligned box. For each of six faces it scales ThreeDCube proportions
 * into the bounds, shifts the face's triangle indices and copies its texture points. It returns
 * positions, indices and textures together.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Collections.Generic;
using System.ComponentModel;
namespace Spanner2
{

    public partial class FittingObj : PhysicalObj, INotifyPropertyChanged
    {
        #region methods
        /// <summary>
        /// pointsCount is the index the first new vertex takes, so the results can be appended to a
        /// mesh already holding that many positions.
        /// </summary>
        public Tuple<List<Point3D>, List<int>, List<Point>> CubePositionsTrianglesTextures(double x1, double x2, double y1, double y2, double z1, double z2, int pointsCount)
        {
            List<Point3D> positions = new List<Point3D>();
            List<int> triangles = new List<int>();
            List<Point> textures = new List<Point>();
            double width = x2 - x1;
            double breadth = y2 - y1;
            double height = z2 - z1;
            for (int i = 1; i < 7; i++)// faces
            {
                foreach (Point3D location in ThreeDCube.CubeProportions(i))
                {
                    // Proportions are fractions of the box size: x1=2, x2=6, X=0.5 gives 4.
                    positions.Add(new Point3D(x1 + width * location.X, y1 + breadth * location.Y, z1 + height * location.Z));
                }
                foreach (int t in ThreeDCube.CubeFaceTriangles())
                {
                    triangles.Add(pointsCount + t);
                }
                // Indices stay aligned only while each face yields four positions.
                pointsCount += 4;
                foreach (Point p in ThreeDCube.CubeFaceTextures())
                {
                    textures.Add(p);
                }
            }
            return new Tuple<List<Point3D>, List<int>, List<Point>>(positions, triangles, textures);
        }

        #endregion
    }
}
