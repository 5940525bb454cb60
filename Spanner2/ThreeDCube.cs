using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    /// <summary>
    /// Unit-cube geometry that the 3-D faces of bays, fittings, points of sale and positions are
    /// scaled from. Sides follow the image keys: 1 front (z = 1), 2 right (x = 1), 3 top (y = 1),
    /// 4 bottom, 5 left, 6 back. Each side's four corners run top-left, top-right, bottom-left,
    /// bottom-right as seen from outside, which CubeFaceTriangles and CubeFaceTextures follow.
    /// </summary>
    public static class ThreeDCube
    {
        private static readonly double[][][] sides =
        {
            null,
            new[] { new double[] { 0, 1, 1 }, new double[] { 1, 1, 1 }, new double[] { 0, 0, 1 }, new double[] { 1, 0, 1 } },
            new[] { new double[] { 1, 1, 1 }, new double[] { 1, 1, 0 }, new double[] { 1, 0, 1 }, new double[] { 1, 0, 0 } },
            new[] { new double[] { 0, 1, 0 }, new double[] { 1, 1, 0 }, new double[] { 0, 1, 1 }, new double[] { 1, 1, 1 } },
            new[] { new double[] { 0, 0, 1 }, new double[] { 1, 0, 1 }, new double[] { 0, 0, 0 }, new double[] { 1, 0, 0 } },
            new[] { new double[] { 0, 1, 0 }, new double[] { 0, 1, 1 }, new double[] { 0, 0, 0 }, new double[] { 0, 0, 1 } },
            new[] { new double[] { 1, 1, 0 }, new double[] { 0, 1, 0 }, new double[] { 1, 0, 0 }, new double[] { 0, 0, 0 } },
        };

        /// <summary>
        /// The four corners of one side of the unit cube; an unknown side gives the front.
        /// </summary>
        public static Point3DCollection CubeProportions(int sideIndex)
        {
            double[][] corners = sideIndex >= 1 && sideIndex <= 6 ? sides[sideIndex] : sides[1];
            Point3DCollection points = new Point3DCollection();
            foreach (double[] c in corners)
            {
                points.Add(new Point3D(c[0], c[1], c[2]));
            }
            return points;
        }
        public static Int32Collection CubeFaceTriangles()
        {
            return new Int32Collection { 0, 2, 1, 1, 2, 3 };
        }
        public static PointCollection CubeFaceTextures()
        {
            return new PointCollection { new Point(0, 0), new Point(1, 0), new Point(0, 1), new Point(1, 1) };
        }

        // A selector marks each of the cube's eight corners with three small triangles, one on
        // each face that meets there. Proportions between 0 and 0.5 (or 0.5 and 1) are the
        // inner ends of the marks, which UpdateSelectorFacePoints sizes from the object.
        private const double mark = 0.1;
        public static Point3DCollection SelectorProportions(int sideIndex)
        {
            Point3DCollection points = new Point3DCollection();
            foreach (double x in new double[] { 0, 1 })
                foreach (double y in new double[] { 0, 1 })
                    foreach (double z in new double[] { 0, 1 })
                    {
                        points.Add(new Point3D(x, y, z));
                        points.Add(new Point3D(x == 0 ? mark : 1 - mark, y, z));
                        points.Add(new Point3D(x, y == 0 ? mark : 1 - mark, z));
                        points.Add(new Point3D(x, y, z == 0 ? mark : 1 - mark));
                    }
            return points;
        }
        public static Int32Collection SelectorTriangles()
        {
            Int32Collection triangles = new Int32Collection();
            for (int b = 0; b < 32; b += 4)
            {
                // Both windings, so each mark shows from either side.
                foreach (int[] t in new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 }, new[] { 0, 3, 1 } })
                {
                    triangles.Add(b + t[0]); triangles.Add(b + t[1]); triangles.Add(b + t[2]);
                    triangles.Add(b + t[0]); triangles.Add(b + t[2]); triangles.Add(b + t[1]);
                }
            }
            return triangles;
        }

        /// <summary>
        /// The six sides of a bay, fitting or point of sale block; yIndex tells a fitting's body
        /// (0) from its riser (1), and a bay's upright (0) from its base (1).
        /// </summary>
        public static List<ThreeDFaceObj> ShelfFaces(PhysicalObj obj, int yIndex)
        {
            List<ThreeDFaceObj> faces = new List<ThreeDFaceObj>();
            for (int side = 1; side < 7; side++)
            {
                faces.Add(new ThreeDFaceObj(obj, side, 0, yIndex, 0));
            }
            return faces;
        }
        public static List<ThreeDFaceObj> CubeFaces(PhysicalObj obj)
        {
            return ShelfFaces(obj, 0);
        }
        /// <summary>
        /// The gold corner marks that show an object is selected.
        /// </summary>
        public static List<ThreeDFaceObj> SelectorFaces(PhysicalObj obj)
        {
            return new List<ThreeDFaceObj> { new ThreeDFaceObj(obj, -1, 0, 0, 0) };
        }
    }

    /// <summary>
    /// The I-shaped marker that shows where a dragged product will be inserted on a fitting.
    /// X is in screen pixels from the insert point; Y 0 pins to the top of the slot and 1 to
    /// its bottom, values below 0 reach above the top and above 1 below the bottom, in pixels.
    /// </summary>
    public static class ThreeDInsert
    {
        private static Point3DCollection Bars(double stem, double serif, double top, double bottom)
        {
            Point3DCollection points = new Point3DCollection();
            // Top serif, stem, bottom serif, each as top-left, top-right, bottom-left,
            // bottom-right.
            foreach (double[] r in new[] { new[] { -serif, serif, top, 0 }, new[] { -stem, stem, 0, 1 }, new[] { -serif, serif, 1, bottom } })
            {
                points.Add(new Point3D(r[0], r[2], 0));
                points.Add(new Point3D(r[1], r[2], 0));
                points.Add(new Point3D(r[0], r[3], 0));
                points.Add(new Point3D(r[1], r[3], 0));
            }
            return points;
        }
        private static Int32Collection BarTriangles()
        {
            Int32Collection triangles = new Int32Collection();
            for (int b = 0; b < 12; b += 4)
            {
                foreach (int t in ThreeDCube.CubeFaceTriangles()) { triangles.Add(b + t); }
            }
            return triangles;
        }
        public static Point3DCollection OuterProportions()
        {
            return Bars(3, 8, -4, 5);
        }
        public static Int32Collection OuterTriangles()
        {
            return BarTriangles();
        }
        public static Point3DCollection InnerProportions()
        {
            return Bars(1, 6, -2, 3);
        }
        public static Int32Collection InnerTriangles()
        {
            return BarTriangles();
        }
    }

    /// <summary>
    /// Sides of a display table's top as the plan view names them, looking down with the front
    /// at the top: top is the front strip, front the table top, back its underside, bottom the
    /// back strip. The values are the image keys of those sides.
    /// </summary>
    public static class Preferences
    {
        public enum CubeFaces { top = 1, right = 2, front = 3, back = 4, left = 5, bottom = 6 }
    }
}
