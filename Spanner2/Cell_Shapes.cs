/*
 * Holds a 3D shape as a list of faces, converts it to and from a pipe-separated text form, and
 * rotates it about one axis. ShapeObj keeps the shape's ID, description and example dimensions,
 * plus an ordered list of SideObj faces. Its second constructor reads fields in the same order
 * that ShapeStrings writes them, with the ID passed separately, so the two must change together.
 * Rotate turns every face's proportion points about the centre of the unit box and rescales them
 * to fill 0 to 1 again. On quarter turns it also relabels face indices, then recomputes the
 * example dimensions. Each SideObj turns its space-separated number lists into WPF collections and
 * writes them back in the same five-field layout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    /// <summary>
    /// Raises PropertyChanged for its properties so bound views refresh. The public example fields
    /// and the sides list raise nothing when they are changed directly.
    /// </summary>
    public class ShapeObj : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the property name when no argument is given. All setters here
        /// pass the name explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private string id;
        private string src;
        private string description;

        /// <summary>
        /// Lets outside code raise a notification after changing state that does not notify, such
        /// as the sides list or the public dimension fields.
        /// </summary>
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        public string ID
        {
            // Returns an empty string instead of null, so the Replace calls in ShapeString never
            // run on null.
            get { return id == null ? string.Empty : id; }
            set { id = value; NotifyPropertyChanged("ID"); }
        }

        public string Source
        {
            get { return src == null ? string.Empty : src; }
            set { src = value; NotifyPropertyChanged("Source"); }
        }

        public string Description
        {
            get { return description == null ? string.Empty : description; }
            set { description = value; NotifyPropertyChanged("Description"); }
        }

        /// <summary>
        /// These fields are public, so writing them directly skips both the positive-value check
        /// and the notification. The constructor and Rotate read and write them this way.
        /// </summary>
        public double exampleHeight = 0.0;
        public double exampleWidth = 0.0;
        public double exampleDepth = 0.0;

        /// <summary>
        /// The list order is the order in which sides are serialized and read back.
        /// </summary>
        public List<SideObj> sides;

        public double ExampleHeight
        {
            get { return exampleHeight; }
            // Zero or negative values are ignored and the old value stays, but PropertyChanged is
            // still raised. For example, setting -2 on a height of 5 leaves 5.
            set { if (value > 0) { exampleHeight = value; } NotifyPropertyChanged("ExampleHeight"); }
        }

        public double ExampleWidth
        {
            get { return exampleWidth; }
            set { if (value > 0) { exampleWidth = value; } NotifyPropertyChanged("ExampleWidth"); }
        }

        public double ExampleDepth
        {
            get { return exampleDepth; }
            set { if (value > 0) { exampleDepth = value; } NotifyPropertyChanged("ExampleDepth"); }
        }

        public int SidesCount
        {
            get { return sides.Count; }
        }

        public ShapeObj()
        {
            sides = new List<SideObj>();
        }

        /// <summary>
        /// Expects this layout: [0] description, [1..3] height, width, depth, [4] side count, then
        /// five strings per side. For a count of 2 this needs 15 entries. A null list leaves an
        /// empty shape with only the ID set.
        /// </summary>
        public ShapeObj(List<string> shapeStrings, string idCode)
        {
            sides = new List<SideObj>();
            // Reverses the "<pipe>" escaping that ShapeString applies, so an ID may contain "|".
            ID = idCode.Replace("<pipe>", "|");

            if (shapeStrings != null)
            {
                if (shapeStrings.Count > 0) { Description = shapeStrings[0].Replace("<pipe>", "|"); }
                if (shapeStrings.Count > 1)
                {
                    double newDouble = 0.0;
                    // Unparsable text leaves the dimension at 0.0. Because the field is written
                    // directly, zero or negative numbers are kept here, unlike in the property
                    // setter.
                    if (double.TryParse(shapeStrings[1], NumberStyles.Any, CultureInfo.InvariantCulture, out newDouble)) { exampleHeight = newDouble; }
                }
                if (shapeStrings.Count > 2)
                {
                    double newDouble = 0.0;
                    if (double.TryParse(shapeStrings[2], NumberStyles.Any, CultureInfo.InvariantCulture, out newDouble)) { exampleWidth = newDouble; }
                }
                if (shapeStrings.Count > 3)
                {
                    double newDouble = 0.0;
                    if (double.TryParse(shapeStrings[3], NumberStyles.Any, CultureInfo.InvariantCulture, out newDouble)) { exampleDepth = newDouble; }
                }

                if (shapeStrings.Count > 4)
                {
                    int newInt = 0;
                    // If the count is not an integer, no sides are loaded.
                    if (int.TryParse(shapeStrings[4],  out newInt))
                    {
                        int startIndex = 5;
                        for (int t=0; t<newInt; t++)
                        {
                            // Stops at the first side whose five strings are not all present. For
                            // example, a count of 3 with 13 entries loads one side, from entries 5
                            // to 9, because the second side would need 15.
                            if (shapeStrings.Count >= startIndex + 5)
                            {
                                sides.Add(new SideObj(shapeStrings[startIndex], shapeStrings[startIndex + 1], shapeStrings[startIndex + 2], shapeStrings[startIndex + 3], shapeStrings[startIndex + 4]));
                                startIndex += 5;
                            }
                            else { break; }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Points turn by the exact angle, but face relabelling uses the nearest quarter turn. The
        /// coordinate along the chosen axis never changes. Any axis other than "X", "Y" or "Z" does
        /// nothing. There must be at least one proportion point across all sides, because Min on an
        /// empty list throws.
        /// </summary>
        public void Rotate(string axis, double degrees)
        {
            // clockwise rotation
            // to ensure that it is between 0 and 2Pi
            double radians = ((degrees * Math.PI) / 180.0);
            // Brings the angle into [0, 2π). For example, -90 degrees becomes -π/2 and then 3π/2.
            while (radians < 0.0) { radians += (Math.PI * 2.0); }
            while (radians >= (Math.PI * 2.0)) { radians -= (Math.PI * 2.0); }
            // Rounds the angle to the nearest count of quarter turns. For example, 90 degrees
            // gives floor(1 + 0.5) = 1, and 45 degrees gives floor(0.5 + 0.5) = 1. At 350 degrees
            // the result is floor(3.89 + 0.5) = 4, which is outside 1 to 3, so no relabelling
            // happens.
            int fullTurns = (int)Math.Floor( (2.0 * radians / Math.PI) + 0.5);

            // Rotated points are collected beside each side and are not written back yet, because
            // the rescaling below needs the minimum and maximum over every side first.
            List<Tuple<SideObj, List<Point3D>>> newSides = sides.Select(sd => new Tuple<SideObj, List<Point3D>>(sd, new List<Point3D>())).ToList();
            // Snapshots each side's index and a copy of its image indices before any index is
            // changed, so later lookups see the original labels.
            List<Tuple<int, List<int>>> imgSideTpl = sides.Select(sd => new Tuple<int, List<int>>(sd.sideIndex, sd.imageIndices.ToList())).ToList();

            if (axis == "X")
            {
                foreach (var sidePoints in newSides)
                {
                    if (sidePoints.Item1.proportions.Count > 0)
                    {
                        for (int i = 0; i < sidePoints.Item1.proportions.Count; i++)
                        {
                            double yProp = sidePoints.Item1.proportions[i].Y - 0.5;
                            double zProp = sidePoints.Item1.proportions[i].Z - 0.5;
                            double xProp = sidePoints.Item1.proportions[i].X;
                            double radius = Math.Sqrt(yProp * yProp + zProp * zProp);

                            // Asin only covers -π/2 to π/2, so points with negative Y are mirrored
                            // into the left half-plane to get the full angle. For example, yProp
                            // -0.3 and zProp 0 gives an angle of π.
                            double origAngle = radius > 0 ? Math.Asin(zProp / radius) : 0.0;
                            if (yProp < 0)
                            {
                                if (zProp >= 0) { origAngle = Math.PI - origAngle; }
                                else { origAngle = -Math.PI - origAngle; }
                            }

                            // Moves the point around the circle of the same radius by the added
                            // angle, then shifts it back by 0.5 so it is centred in the box again.
                            double newZProp = radius * Math.Sin(origAngle + radians);
                            double newYProp = radius * Math.Cos(origAngle + radians);
                            sidePoints.Item2.Add(new Point3D(xProp, newYProp + 0.5, newZProp + 0.5));
                        }

                        // The switch key is sideIndex*10 plus the number of turns. For example,
                        // side 3 with one turn gives key 31 and becomes side 1. Indices 2 and 5
                        // are not in this table, so they keep their index.
                        if (fullTurns > 0 && fullTurns < 4)
                        {
                            int sideIndex = sidePoints.Item1.sideIndex;
                            switch ((sidePoints.Item1.sideIndex * 10) + fullTurns)
                            {
                                case 31: sidePoints.Item1.sideIndex = 1; break;
                                case 32: sidePoints.Item1.sideIndex = 4; break;
                                case 33: sidePoints.Item1.sideIndex = 6; break;
                                case 61: sidePoints.Item1.sideIndex = 3; break;
                                case 62: sidePoints.Item1.sideIndex = 1; break;
                                case 63: sidePoints.Item1.sideIndex = 4; break;
                                case 41: sidePoints.Item1.sideIndex = 6; break;
                                case 42: sidePoints.Item1.sideIndex = 3; break;
                                case 43: sidePoints.Item1.sideIndex = 1; break;
                                case 11: sidePoints.Item1.sideIndex = 4; break;
                                case 12: sidePoints.Item1.sideIndex = 6; break;
                                case 13: sidePoints.Item1.sideIndex = 3; break;
                            }
                            // After relabelling, the side takes a copy of the image indices that
                            // the snapshot holds for its new index, if any side originally had
                            // that index.
                            if (imgSideTpl.Any(ii => ii.Item1 == sidePoints.Item1.sideIndex))
                            { sidePoints.Item1.imageIndices = imgSideTpl.First(ii => ii.Item1 == sidePoints.Item1.sideIndex).Item2.ToList(); }
                        }
                    }
                }

                // Builds a bounding box of all rotated points on the two turned axes. A 45-degree
                // turn moves the corners of a unit square to 0.5 ± 0.707, a span of 1.414, and the
                // division below scales this back to 0 to 1.
                List<Point3D> allPoints = newSides.SelectMany(tpl => tpl.Item2).ToList();
                List<double> yPoints = allPoints.Select(p3d => p3d.Y).ToList();
                List<double> zPoints = allPoints.Select(p3d => p3d.Z).ToList();

                double minZ = zPoints.Min();
                double minY = yPoints.Min();
                double maxZ = zPoints.Max();
                double maxY = yPoints.Max();
                double totalZ = maxZ - minZ;
                double totalY = maxY - minY;
                foreach (var nSide in newSides)
                {
                    nSide.Item1.proportions.Clear();
                    foreach (var pp in nSide.Item2)
                    {
                        nSide.Item1.proportions.Add(new Point3D(pp.X, (pp.Y - minY) / totalY, (pp.Z - minZ) / totalZ));
                    }
                }

                // The new height is computed before ExampleDepth changes, because both formulas
                // read the old values. For example, at 90 degrees with height 2 and depth 3,
                // height becomes about 3 and depth about 2. At 180 degrees the height result is
                // about -2, which the setter ignores, so the height stays 2.
                double newHeight = (exampleHeight * Math.Cos(radians)) + (exampleDepth * Math.Sin(radians));
                ExampleDepth = (exampleDepth * Math.Cos(radians)) + (exampleHeight * Math.Sin(radians));
                ExampleHeight = newHeight;
            }
            else if (axis == "Y")
            {
                foreach (var sidePoints in newSides)
                {
                    if (sidePoints.Item1.proportions.Count > 0)
                    {
                        for (int i = 0; i < sidePoints.Item1.proportions.Count; i++)
                        {
                            double xProp = sidePoints.Item1.proportions[i].X - 0.5;
                            double zProp = sidePoints.Item1.proportions[i].Z - 0.5;
                            double yProp = sidePoints.Item1.proportions[i].Y;
                            double radius = Math.Sqrt(xProp * xProp + zProp * zProp);

                            // The same angle recovery as for the X axis, with X as the horizontal
                            // coordinate.
                            double origAngle = radius > 0 ? Math.Asin(zProp / radius) : 0.0;
                            if (xProp < 0)
                            {
                                if (zProp >= 0) { origAngle = Math.PI - origAngle; }
                                else { origAngle = -Math.PI - origAngle; }
                            }

                            double newZProp = radius * Math.Sin(origAngle + radians);
                            double newXProp = radius * Math.Cos(origAngle + radians);
                            sidePoints.Item2.Add(new Point3D(newXProp + 0.5, yProp, newZProp + 0.5));
                        }

                        if (fullTurns > 0 && fullTurns < 4)
                        {
                            // Faces 3 and 4 are not in this table and keep their index. This
                            // branch does not reassign image indices.
                            switch ((sidePoints.Item1.sideIndex * 10) + fullTurns)
                            {
                                case 21: sidePoints.Item1.sideIndex = 1; break;
                                case 22: sidePoints.Item1.sideIndex = 5; break;
                                case 23: sidePoints.Item1.sideIndex = 6; break;
                                case 61: sidePoints.Item1.sideIndex = 2; break;
                                case 62: sidePoints.Item1.sideIndex = 1; break;
                                case 63: sidePoints.Item1.sideIndex = 5; break;
                                case 51: sidePoints.Item1.sideIndex = 6; break;
                                case 52: sidePoints.Item1.sideIndex = 2; break;
                                case 53: sidePoints.Item1.sideIndex = 1; break;
                                case 11: sidePoints.Item1.sideIndex = 5; break;
                                case 12: sidePoints.Item1.sideIndex = 6; break;
                                case 13: sidePoints.Item1.sideIndex = 2; break;
                            }
                        }
                    }
                }

                // Only X and Z are rescaled here, and Y passes through unchanged.
                List<Point3D> allPoints = newSides.SelectMany(tpl => tpl.Item2).ToList();
                List<double> xPoints = allPoints.Select(p3d => p3d.X).ToList();
                List<double> zPoints = allPoints.Select(p3d => p3d.Z).ToList();

                double minX = xPoints.Min();
                double minZ = zPoints.Min();
                double maxX = xPoints.Max();
                double maxZ = zPoints.Max();
                double totalX = maxX - minX;
                double totalZ = maxZ - minZ;
                foreach (var nSide in newSides)
                {
                    nSide.Item1.proportions.Clear();
                    foreach (var pp in nSide.Item2)
                    {
                        nSide.Item1.proportions.Add(new Point3D((pp.X - minX) / totalX, pp.Y, (pp.Z - minZ) / totalZ));
                    }
                }

                // Width and depth are updated in the same way as height and depth for the X axis.
                // Results at or below zero are ignored by the setters.
                double newWidth = (exampleWidth * Math.Cos(radians)) + (exampleDepth * Math.Sin(radians));
                ExampleDepth = (exampleDepth * Math.Cos(radians)) + (exampleWidth * Math.Sin(radians));
                ExampleWidth = newWidth;
            }
            else if (axis == "Z")
            {
                foreach (var sidePoints in newSides)
                {
                    if (sidePoints.Item1.proportions.Count > 0)
                    {
                        for (int i = 0; i < sidePoints.Item1.proportions.Count; i++)
                        {
                            double xProp = sidePoints.Item1.proportions[i].X - 0.5;
                            double yProp = sidePoints.Item1.proportions[i].Y - 0.5;
                            double zProp = sidePoints.Item1.proportions[i].Z;
                            double radius = Math.Sqrt(xProp * xProp + yProp * yProp);

                            // The angle here is measured from the Y axis: sin gives the new X and
                            // cos gives the new Y, the reverse of the other two branches.
                            double origAngle = radius > 0 ? Math.Asin(xProp / radius) : 0.0;
                            if (yProp < 0)
                            {
                                if (xProp >= 0) { origAngle = Math.PI - origAngle; }
                                else { origAngle = -Math.PI - origAngle; }
                            }

                            double newXProp = radius * Math.Sin(origAngle + radians);
                            double newYProp = radius * Math.Cos(origAngle + radians);
                            sidePoints.Item2.Add(new Point3D(newXProp + 0.5, newYProp + 0.5, zProp));
                        }

                        if (fullTurns > 0 && fullTurns < 4)
                        {
                            // Faces 1 and 6 are not in this table and keep their index.
                            switch ((sidePoints.Item1.sideIndex * 10) + fullTurns)
                            {
                                case 31: sidePoints.Item1.sideIndex = 2; break;
                                case 32: sidePoints.Item1.sideIndex = 4; break;
                                case 33: sidePoints.Item1.sideIndex = 5; break;
                                case 21: sidePoints.Item1.sideIndex = 4; break;
                                case 22: sidePoints.Item1.sideIndex = 5; break;
                                case 23: sidePoints.Item1.sideIndex = 3; break;
                                case 41: sidePoints.Item1.sideIndex = 5; break;
                                case 42: sidePoints.Item1.sideIndex = 3; break;
                                case 43: sidePoints.Item1.sideIndex = 2; break;
                                case 51: sidePoints.Item1.sideIndex = 3; break;
                                case 52: sidePoints.Item1.sideIndex = 2; break;
                                case 53: sidePoints.Item1.sideIndex = 4; break;
                            }
                        }
                    }
                }

                List<Point3D> allPoints = newSides.SelectMany(tpl => tpl.Item2).ToList();
                List<double> xPoints = allPoints.Select(p3d => p3d.X).ToList();
                List<double> yPoints = allPoints.Select(p3d => p3d.Y).ToList();

                double minX = xPoints.Min();
                double minY = yPoints.Min();
                double maxX = xPoints.Max();
                double maxY = yPoints.Max();
                double totalX = maxX - minX;
                double totalY = maxY - minY;
                foreach (var nSide in newSides)
                {
                    nSide.Item1.proportions.Clear();
                    foreach (var pp in nSide.Item2)
                    {
                        nSide.Item1.proportions.Add(new Point3D( (pp.X - minX) / totalX, (pp.Y - minY) / totalY, pp.Z));
                    }
                }

                // Height and width swap roles through the same formula. A result at or below zero
                // leaves the old value in place.
                double newHeight = (exampleHeight * Math.Cos(radians)) + (exampleWidth * Math.Sin(radians));
                ExampleWidth = (exampleWidth * Math.Cos(radians)) + (exampleHeight * Math.Sin(radians));
                ExampleHeight = newHeight;
            }
        }

        /// <summary>
        /// Produces the ID followed by the ShapeStrings fields, all joined by "|". Escaping "|" in
        /// the ID and description keeps the field count fixed, so positional parsing lines up on
        /// reload.
        /// </summary>
        public string ShapeString()
        {
            return
                ID.Replace("|", "<pipe>") + "|" +
                string.Join("|", ShapeStrings());
        }

        public List<string> ShapeStrings()
        {
            // Uses the invariant culture so decimals are written with "." and match the invariant
            // parse in the constructor. The side count tells the reader how many five-field groups
            // follow.
            List<string> shpStr = new List<string>() { Description.Replace("|", "<pipe>"),
                exampleHeight.ToString(CultureInfo.InvariantCulture),
                exampleWidth.ToString(CultureInfo.InvariantCulture),
                exampleDepth.ToString(CultureInfo.InvariantCulture),
                sides.Count.ToString() };

            // Each side adds exactly five strings, in the order the constructor reads them.
            foreach (var s in sides) { shpStr.AddRange(s.SideStrings()); }
            return shpStr;
        }
    }

    /// <summary>
    /// One face of a shape. Proportions are 3D points that Rotate keeps inside the shape's 0 to 1
    /// box, textures are 2D points, triangles are integer indices, and imageIndices are integers.
    /// </summary>
    public class SideObj
    {
        public Point3DCollection proportions;
        public int sideIndex;

        /// <summary>
        /// Maps opposite face pairs to one group: 1 and 6 give 1, 2 and 5 give 2, 3 and 4 give 3.
        /// Any other index, including 0 from a failed parse, gives -1.
        /// </summary>
        public int TriSideIndex
        {
            get
            {
                //front/back
                if (sideIndex == 1 || sideIndex == 6) { return 1; }

                //sides
                if (sideIndex == 2 || sideIndex == 5) { return 2; }

                //roof/floor
                if (sideIndex == 3 || sideIndex == 4) { return 3; }

                return -1;
            }
        }

        public PointCollection textures;

        public Int32Collection triangles;

        /// <summary>
        /// Rotating about the X axis can replace this list with a copy taken from another side.
        /// </summary>
        public List<int> imageIndices;

        /// <summary>
        /// Starts with empty collections so callers can fill them in directly.
        /// </summary>
        public SideObj()
        {
            proportions = new Point3DCollection();
            textures = new PointCollection();
            triangles = new Int32Collection();
            imageIndices = new List<int>();
        }

        /// <summary>
        /// Every numeric list must be single-space separated. A malformed entry throws a
        /// FormatException; an empty list loads as an empty list.
        /// </summary>
        public SideObj(string sideIndexString, string proportionsString, string texturesString, string traianglesString, string imagesString)
        {
            // A non-numeric index leaves sideIndex at 0, which none of the Rotate tables match.
            int.TryParse(sideIndexString, out sideIndex);

            // Numbers are grouped in threes into points, and leftover numbers are dropped. For
            // example, 7 numbers give 2 points and the last number is ignored.
            List<double> props = proportionsString.Split(" ", StringSplitOptions.RemoveEmptyEntries).Select(fn => Convert.ToDouble(fn, CultureInfo.InvariantCulture)).ToList();
            proportions = new Point3DCollection();
            for (int t = 0; t < props.Count; t += 3)
            {
                if (t + 2 < props.Count)
                {
                    proportions.Add(new Point3D(props[t], props[t + 1], props[t + 2]));
                }
            }

            List<double> texts = texturesString.Split(" ", StringSplitOptions.RemoveEmptyEntries).Select(fn => Convert.ToDouble(fn, CultureInfo.InvariantCulture)).ToList();
            textures = new PointCollection();
            // Numbers are taken in pairs, and an odd trailing number is dropped.
            for (int t = 0; t < texts.Count; t+=2)
            {
                if (t + 1 < texts.Count)
                {
                    textures.Add(new Point(texts[t], texts[t + 1]));
                }
            }

            triangles = new Int32Collection();
            // Triangle indices are stored as they appear, with no grouping into threes and no
            // range check against the points.
            Array.ForEach(traianglesString.Split(" ", StringSplitOptions.RemoveEmptyEntries), (fn => triangles.Add( Convert.ToInt32(fn))));

            imageIndices = new List<int>();
            Array.ForEach(imagesString.Split(" ", StringSplitOptions.RemoveEmptyEntries), (fn => imageIndices.Add(Convert.ToInt32(fn))));
        }

        /// <summary>
        /// Writes the five fields that the five-string constructor reads, in the same order and
        /// with the invariant culture for doubles, so a side survives a save and reload.
        /// </summary>
        public List<string> SideStrings()
        {
            return new List<string>() {
                sideIndex.ToString(),
                string.Join(" ", proportions.Select(fn => fn.X.ToString(CultureInfo.InvariantCulture) + " " + fn.Y.ToString(CultureInfo.InvariantCulture) + " " + fn.Z.ToString(CultureInfo.InvariantCulture))),
                string.Join(" ", textures.Select(fn => fn.X.ToString(CultureInfo.InvariantCulture) + " " + fn.Y.ToString(CultureInfo.InvariantCulture))),
                string.Join(" ", triangles.Select(fn => fn.ToString())),
                string.Join(" ", imageIndices.Select(fn => fn.ToString()))
            };
        }
    }
}
