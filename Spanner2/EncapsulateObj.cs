using System;
using System.Linq;

namespace Spanner2
{
    /// <summary>
    /// The box that encloses a physical object once its tilt (AngleDown) and turn (AngleRight)
    /// are applied, in Spanner units. It reads the object live, so an object that moves or
    /// resizes after the box is made is still enclosed. Clash checks compare these boxes before
    /// the finer tests.
    /// </summary>
    public class EncapsulateObj
    {
        private readonly PhysicalObj obj;

        public EncapsulateObj(PhysicalObj physicalObj)
        {
            obj = physicalObj;
        }

        // The eight corners of the object after rotation: x, y, z.
        private double[][] Corners()
        {
            double w = obj.Width, h = obj.Height, d = obj.Depth;
            double down = obj.AngleDown * Math.PI / 18000.0;
            double right = obj.AngleRight * Math.PI / 18000.0;
            double cd = Math.Cos(down), sd = Math.Sin(down), cr = Math.Cos(right), sr = Math.Sin(right);
            double[][] corners = new double[8][];
            int n = 0;
            foreach (double px in new[] { 0.0, w })
                foreach (double py in new[] { 0.0, h })
                    foreach (double pz in new[] { 0.0, d })
                    {
                        double y, z;
                        if (obj.AngleDown >= 0)
                        {
                            // Tilted about the bottom-back edge, as fittings are drawn.
                            y = py * cd - pz * sd;
                            z = pz * cd + py * sd;
                        }
                        else
                        {
                            // Tilted about the top edge.
                            y = h - (h - py) * cd - pz * sd;
                            z = pz * cd - (h - py) * sd;
                        }
                        // Turned about the left-back vertical edge.
                        double x = px * cr - z * sr;
                        z = z * cr + px * sr;
                        corners[n++] = new[] { obj.X + x, obj.Y + y, obj.Z + z };
                    }
            return corners;
        }
        private long Min(int axis)
        {
            if (obj.AngleDown == 0 && obj.AngleRight == 0)
            {
                return axis == 0 ? obj.X : axis == 1 ? obj.Y : obj.Z;
            }
            return Convert.ToInt64(Math.Floor(Corners().Min(c => c[axis])));
        }
        private long Max(int axis)
        {
            if (obj.AngleDown == 0 && obj.AngleRight == 0)
            {
                return axis == 0 ? obj.X + obj.Width : axis == 1 ? obj.Y + obj.Height : obj.Z + obj.Depth;
            }
            return Convert.ToInt64(Math.Ceiling(Corners().Max(c => c[axis])));
        }

        public long X { get { return Min(0); } }
        public long Y { get { return Min(1); } }
        public long Z { get { return Min(2); } }
        public long X2 { get { return Max(0); } }
        public long Y2 { get { return Max(1); } }
        public long Z2 { get { return Max(2); } }
        public long Width { get { return X2 - X; } }
        public long Height { get { return Y2 - Y; } }
        public long Depth { get { return Z2 - Z; } }
    }
}
