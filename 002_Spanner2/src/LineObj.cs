using System;
using System.Windows;

namespace Spanner2
{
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
    }
}
