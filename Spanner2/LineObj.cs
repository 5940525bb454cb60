using System;
using System.Collections.Generic;
using System.Windows;

namespace Spanner2
{
    /// <summary>
    /// A straight edge from (x1, y1) to (x2, y2) of an object's side or plan outline, used by
    /// the clash tests.
    /// </summary>
    public class LineObj
    {
        public double x1;
        public double x2;
        public double y1;
        public double y2;
        public LineObj()
        {
        }
        public LineObj(Point a, Point b)
        {
            x1 = a.X; y1 = a.Y; x2 = b.X; y2 = b.Y;
        }
        public List<Point> LinePoints()
        {
            return new List<Point> { new Point(x1, y1), new Point(x2, y2) };
        }
        // Cross product of the line's direction with the direction to a point; its sign tells the side.
        private double Cross(double px, double py)
        {
            return (x2 - x1) * (py - y1) - (y2 - y1) * (px - x1);
        }
        /// <summary>
        /// 'L' when the point lies left of the line (at a smaller X than the line has at the
        /// point's Y), else 'R'. A level line counts a point above it as 'R'. The enclosure tests
        /// read the four edges of an outline as "RLLR" or "LLRR".
        /// </summary>
        public char LeftorRightSideOfLine(Point point)
        {
            if (y1 == y2)
            {
                return point.Y > y1 ? 'R' : 'L';
            }
            double lineX = x1 + (x2 - x1) * (point.Y - y1) / (y2 - y1);
            return point.X < lineX ? 'L' : 'R';
        }
        /// <summary>
        /// True when the two lines cross each other; lines that only touch at an end or run
        /// along each other do not count.
        /// </summary>
        public bool Intersects(LineObj other)
        {
            double d1 = Cross(other.x1, other.y1);
            double d2 = Cross(other.x2, other.y2);
            double d3 = other.Cross(x1, y1);
            double d4 = other.Cross(x2, y2);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }
    }
}
