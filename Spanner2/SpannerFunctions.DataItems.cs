/*
 * Static helpers of several unrelated kinds share this partial class and keep no state between
 * calls. Image outlines come from walking inward from 24 points on a bitmap's edges across pixels
 * with alpha below one half. The hits are thinned so no two lie within about two pixels, then
 * passed through connection and simplification steps and scaled to 0 to 1 texture coordinates.
 * Data item rows are built by running routines in turn, each appending a value to a product's list
 * that later routines read by index. Label words are measured and rebroken into ever narrower line
 * layouts, and one near a wanted aspect ratio is picked. Path tokens are replaced from settings
 * and the environment, and bytes are split into, and rebuilt from, groups of 2, 3 and 3 bits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    public static partial class SpannerFunctions
    {
        public static List<Tuple<int, int>> BMSOpacityBoundaryPoints(BitmapSource bms) 
        {
            // Converting to Bgra32 puts the alpha in every fourth byte, at the offset that
            // BGRAOpacity reads.
            if (bms.Format != PixelFormats.Bgra32) 
            {
                bms = new FormatConvertedBitmap(bms, PixelFormats.Bgra32, null, 0);
            }
            // At 32 bits per pixel this is always PixelWidth * 4 with no padding, for example 4 *
            // 601 = 2404 bytes. OpacityBoundaryPoints relies on that when it derives the width as
            // stride / 4.
            int stride = ((bms.PixelWidth * 32 + 31) / 32) * 4;
            byte[] bytes = new byte[bms.PixelHeight * stride];
            bms.CopyPixels(bytes, stride, 0);

            List<Tuple<int, int>> bdryPts = new List<Tuple<int, int>>();
            // Start points lie on all four edges at sixths of the width and height, corners
            // included, 24 in all.
            foreach (Tuple<double, double> tpl in 
                new List<Tuple<double, double>> 
                {
                    new Tuple<double, double>(0, 0),
                    new Tuple<double, double>(0, 1d / 6),
                    new Tuple<double, double>(0, 1d / 3),
                    new Tuple<double, double>(0, 0.5),
                    new Tuple<double, double>(0, 2d / 3),
                    new Tuple<double, double>(0, 5d / 6),
                    new Tuple<double, double>(0, 1),
                    new Tuple<double, double>(1, 0),
                    new Tuple<double, double>(1, 1d / 6),
                    new Tuple<double, double>(1, 1d / 3),
                    new Tuple<double, double>(1, 0.5),
                    new Tuple<double, double>(1, 2d / 3),
                    new Tuple<double, double>(1, 5d / 6),
                    new Tuple<double, double>(1, 1),
                    new Tuple<double, double>(1d / 6, 0),
                    new Tuple<double, double>(1d / 3, 0),
                    new Tuple<double, double>(0.5, 0),
                    new Tuple<double, double>(2d / 3, 0),
                    new Tuple<double, double>(5d / 6, 0),
                    new Tuple<double, double>(1d / 6, 1),
                    new Tuple<double, double>(1d / 3, 1),
                    new Tuple<double, double>(0.5, 1),
                    new Tuple<double, double>(2d / 3, 1),
                    new Tuple<double, double>(5d / 6, 1)
                }) 
            {
                // Fractions become pixel indices by scaling the width or height minus one and
                // rounding. On a 601 pixel wide image, 1/6 gives x = 100 and 1 gives the last
                // column, 600.
                Tuple<int, int> startPoint = 
                    new Tuple<int, int>(
                        Convert.ToInt32(tpl.Item1 * (bms.PixelWidth - 1)), 
                        Convert.ToInt32(tpl.Item2 * (bms.PixelHeight - 1)));
                bdryPts.AddRange(OpacityBoundaryPoints(bytes, stride, startPoint));
            }
            if (bdryPts.Count > 0)
            {
                // Removes by value the duplicates that neighbouring start points produce, using an
                // "x|y" string key. Afterwards no two tuples share a value, so the reference test
                // t2 != tpl below excludes only the point itself.
                bdryPts = (
                    from s in bdryPts.Select(tpl => tpl.Item1 + "|" + tpl.Item2).Distinct().Select(s => s.Split("|")).Select(
                        ss => new Tuple<int, int>(Convert.ToInt32(ss[0]), Convert.ToInt32(ss[1]))) select s).ToList();
            }
            // Pairs each point with the others whose squared distance is below 5, which covers
            // offsets up to (2,1). Points two pixels apart in a row or column therefore still
            // count as adjacent.
            List<(Tuple<int, int> point, List<Tuple<int, int>> adjacent)> vdtL =
                (from tpl in bdryPts select (point: tpl, adjacent:
                    (from t2 in bdryPts where t2 != tpl && (Math.Pow(t2.Item1 - tpl.Item1, 2) + Math.Pow(tpl.Item2 - t2.Item2, 2)) < 5 select t2).ToList() )).ToList();
            // Each pass removes one neighbour of the first crowded point and rebuilds the whole
            // table by comparing every pair. It ends when no two points are that close: with
            // (10,10), (11,10) and (12,10) it drops (11,10), then (12,10), leaving (10,10).
            while (vdtL.Any(fn => fn.adjacent.Count > 0)) 
            {
                bdryPts.Remove((from fn in vdtL where fn.adjacent.Count > 0 select fn).First().adjacent.First());
                vdtL = (from tpl in bdryPts select (point: tpl, adjacent:
                    (from t2 in bdryPts where t2 != tpl && (Math.Pow(t2.Item1 - tpl.Item1, 2) + Math.Pow(tpl.Item2 - t2.Item2, 2)) < 5 select t2).ToList() )).ToList();
            }

            return bdryPts;
        }

        /// <summary>
        /// Runs the boundary stages in order and returns null as soon as any stage gives null or
        /// fewer than three points. The surviving pixel points are divided by width and height
        /// minus one and clamped to 0 to 1, so x = 300 on a 601 pixel wide image becomes 0.5.
        /// </summary>
        public static List<Tuple<double, double>> BMSOpacityBoundaryTextures(BitmapSource bms) 
        {
            List<Tuple<int, int>> pts = BMSOpacityBoundaryPoints(bms);
            if (pts == null || pts.Count < 3) 
            {
                return null;
            }
            List<Tuple<int, int>> cnnctdPts = ConnectOpacityBoundaryPoints(bms, pts);
            if (cnnctdPts == null || cnnctdPts.Count < 3) 
            {
                return null;
            }
            List<Tuple<int, int>> trngblSmplfdPts = SimplyfyOpacityBoundaryPoints(bms, cnnctdPts);
            if (trngblSmplfdPts == null || trngblSmplfdPts.Count < 3) 
            {
                return null;
            }
            double w = Convert.ToDouble(bms.PixelWidth - 1);
            double h = Convert.ToDouble(bms.PixelHeight - 1);
            return (
                from tpl in trngblSmplfdPts 
                select 
                    new Tuple<double, double> (
                        Math.Max(0, Math.Min(1, tpl.Item1 / w)), 
                        Math.Max(0, Math.Min(1, tpl.Item2 / h)))).ToList();
        }

        /// <summary>
        /// Walks from the start point in each of eight directions across pixels with alpha below
        /// 0.5. When the next step would land on a pixel with alpha 0.5 or more, it records the
        /// last transparent position reached, giving up to eight points. The start pixel's own
        /// alpha is never tested, so if its neighbour is already opaque the start point itself is
        /// recorded.
        /// </summary>
        public static List<Tuple<int, int>> OpacityBoundaryPoints(byte[] bytes, int stride, Tuple<int, int> startPoint) {
            List<Tuple<int, int>> boundaryPts = new List<Tuple<int, int>>();
            // Width comes from the stride, so it equals the pixel width only when rows carry no
            // padding, as in the 32 bit buffers built by BMSOpacityBoundaryPoints.
            int w = stride / 4;
            int h = bytes.Length / stride;
            List<Tuple<int, int>> points = 
                new List<Tuple<int, int>> {
                    new Tuple<int, int>(0, 1), 
                    new Tuple<int, int>(0, -1), 
                    new Tuple<int, int>(1, 0),
                    new Tuple<int, int>(1, 1),
                    new Tuple<int, int>(1, -1), 
                    new Tuple<int, int>(-1, 0),
                    new Tuple<int, int>(-1, 1),
                    new Tuple<int, int>(-1, -1)};
            foreach (Tuple<int, int> t in points) 
            {
                int x = startPoint.Item1;
                int y = startPoint.Item2;
                // Confines the walk to the half-width, half-height quadrant holding the start
                // point, with exclusive upper limits. For w = 600, a start at x = 100 allows 0 to
                // 299, while a start at x = 599 lies outside its own range of 300 to 598, so only
                // directions that move left can take a step.
                int x0 = startPoint.Item1 < w / 2 ? 0 : w / 2;
                int x1 = startPoint.Item1 < w / 2 ? w / 2 : w - 1;
                int y0 = startPoint.Item2 < h / 2 ? 0 : h / 2;
                int y1 = startPoint.Item2 < h / 2 ? h / 2 : h - 1;
                while (x + t.Item1 >= x0 && x + t.Item1 < x1 && y + t.Item2 >= y0 && y + t.Item2 < y1 && BGRAOpacity(bytes, x + t.Item1, y + t.Item2, stride) < 0.5) 
                {
                    x += t.Item1;
                    y += t.Item2;
                }
                // Re-tests the pixel that stopped the loop, so a point is recorded only when the
                // walk halts at an opaque pixel inside the box. A walk that reaches the box limit
                // adds nothing.
                if (x + t.Item1 >= x0 && x + t.Item1 < x1 && y + t.Item2 >= y0 && y + t.Item2 < y1 && BGRAOpacity(bytes, x + t.Item1, y + t.Item2, stride) >= 0.5) 
                { 
                    boundaryPts.Add(new Tuple<int, int> (x, y));
                }
            }
            if (boundaryPts.Count > 0) 
            {
                // Removes value duplicates, which arise when several directions stop at the same
                // place, most often when the start point itself is recorded.
                boundaryPts = (
                    from s in boundaryPts.Select(tpl => tpl.Item1 + "|" + tpl.Item2).Distinct().Select(s => s.Split("|")).Select(
                        ss => new Tuple<int, int>(Convert.ToInt32(ss[0]), Convert.ToInt32(ss[1]))) select s).ToList();
            }
            return boundaryPts;
        }

        /// <summary>
        /// Reads the alpha byte, the fourth of each BGRA pixel, as a fraction. 128 gives 0.502 and
        /// counts as opaque at the 0.5 threshold, while 127 gives 0.498 and does not. The shown
        /// caller keeps x and y inside the image.
        /// </summary>
        private static double BGRAOpacity(byte[] bytes, int x, int y, int stride) 
        {
            return bytes[y * stride + 4 * x + 3] / 255.0;
        }

        /// <summary>
        /// A trailing '?' or '*' (both treated alike) asks for the folder plus its subfolders.
        /// Without one, the result is the folder alone if it exists, else an empty list. A lone "*"
        /// is taken as a plain path, since the length must exceed one.
        /// </summary>
        public static List<string> SubFolders(string parentFolder, bool recurse) 
        {
            List<string> folders = new List<string>();
            if (string.IsNullOrEmpty(parentFolder)) 
            {
                return folders;
            }
            if (parentFolder.Length > 1 && (parentFolder.Last() == '?' || parentFolder.Last() == '*')) 
            {
                parentFolder = parentFolder.Substring(0, parentFolder.Length - 1);
            }
            else 
            {
                if (Directory.Exists(parentFolder)) 
                {
                    folders.Add(parentFolder);
                }
                return folders;
            }
            if (Directory.Exists(parentFolder)) 
            {
                folders.Add(parentFolder);
                foreach (string d in Directory.GetDirectories(parentFolder)) 
                {
                    folders.Add(d);
                    if (recurse) 
                    {
                        // The recursive call lists d again along with its descendants. Distinct
                        // below removes that repeat and keeps first-seen order: parent, child, the
                        // child's descendants, then the next child.
                        folders.AddRange(SubFolders(d + "*", true));
                    }
                }
            }
            return folders.Distinct().ToList();
        }

        /// <summary>
        /// Returns only the direct visual children, not deeper descendants. A failure while getting
        /// the count leaves the list empty, and a failure on one child skips it. Callers therefore
        /// get no exception and cannot tell a failure from an element without children.
        /// </summary>
        public static List<DependencyObject> VisualChildren(DependencyObject visualParent) 
        {
            List<DependencyObject> visuals = new List<DependencyObject>();
            try 
            {
                int childrenCount = VisualTreeHelper.GetChildrenCount(visualParent);
                for (int i = 0; i < childrenCount; i++) 
                {
                    try
                    {
                        visuals.Add(VisualTreeHelper.GetChild(visualParent, i));
                    }
                    catch { }
                }
            }
            catch
            { }
            return visuals;
        }

        /// <summary>
        /// Judges strings starting with '#' by shape alone, without the converter. Any other string
        /// is valid when ColorConverter turns it into a Color, as with named colours such as "Red".
        /// </summary>
        public static bool IsColorString(string colorString)
        {
            if (string.IsNullOrEmpty(colorString))
            {
                return false;
            }
            if (colorString.StartsWith("#") && colorString.Length > 1)
            {
                // '#rgb','#argb','#rrggbb','#aarrggbb' with all chars being digits or upper-case letters A to F are valid.
                if (colorString.Substring(1).All(c => (c > 47 && c < 58) || (c > 64 && c < 71)))
                {
                    // Length counts the '#', so 4, 5, 7 and 9 mean 3, 4, 6 and 8 hex digits.
                    // Lower-case digits such as "#ff0000" fail the check above and return false
                    // without reaching the converter.
                    switch (colorString.Length)
                    {
                        case 4:
                        case 5:
                        case 7:
                        case 9:
                            {
                                return true;
                            }
                        default:
                            {
                                return false;
                            }
                    }
                }
                else
                {
                    return false;
                }
            }
            try
            {
                return ColorConverter.ConvertFromString(colorString) is Color;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends every non-blank string, '#' forms included, straight to ColorConverter and returns
        /// the parsed Color. On any failure, result stays the default Color, whose four channels
        /// are zero.
        /// </summary>
        public static bool ColorTryParse(string colorString, out Color result)
        {
            result = new Color();
            if (string.IsNullOrWhiteSpace(colorString))
            {
                return false;
            }
            try
            {
                var cnvrt = ColorConverter.ConvertFromString(colorString);
                if (cnvrt is Color color)
                {
                    result = color;
                    return true;
                }
            }
            catch
            { }
            return false;
        }

        /// <summary>
        /// Sums the absolute red, green and blue differences and divides by 765, the largest
        /// possible sum (3 x 255), giving 0 to 1; alpha is ignored. "#FF0000" against "#00FF00"
        /// gives 510 / 765 = 0.667. A string that fails to parse also gives 0, the same result as
        /// identical colours.
        /// </summary>
        public static double ColourDifference(string colour1, string colour2)
        {
            try
            {
                var c1 = (Color)ColorConverter.ConvertFromString(colour1);
                var c2 = (Color)ColorConverter.ConvertFromString(colour2);
                return (Math.Abs(c1.R - c2.R) + Math.Abs(c1.G - c2.G) + Math.Abs(c1.B - c2.B)) / 765d;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Runs one routine for one product and appends its result to tpl.Item2, the product's
        /// value list. Operators read earlier entries at r.index1 and r.index2, and CONVERT looks
        /// up the source type in assortmentProductList.routine at the same index. So list positions
        /// must line up with the routine list, and routines must run in order with operands first.
        /// A type or operator not matched below appends nothing, which shifts every later position.
        /// </summary>
        public static void PopulateDataItem(Tuple<ProductObj, List<object>> tpl, AssortmentProductListObj.RoutineObj r, AssortmentProductListObj assortmentProductList)
        {
            switch (r.sourceType)
            {
                case "+":
                    // Unboxing needs the exact stored type, so an Int32 entry read as Double
                    // throws InvalidCastException.
                    switch (r.dataType)
                    {
                        // For Boolean, + is logical OR. Int32 and Int64 sums wrap on overflow in
                        // the default unchecked context.
                        case "Boolean":
                            {
                                tpl.Item2.Add((bool)tpl.Item2[r.index1] || (bool)tpl.Item2[r.index2]);
                                break;
                            }
                        case "Double":
                            {
                                tpl.Item2.Add((double)tpl.Item2[r.index1] + (double)tpl.Item2[r.index2]);
                                break;
                            }
                        case "Int32":
                            {
                                tpl.Item2.Add((int)tpl.Item2[r.index1] + (int)tpl.Item2[r.index2]);
                                break;
                            }
                        case "Int64":
                            {
                                tpl.Item2.Add((long)tpl.Item2[r.index1] + (long)tpl.Item2[r.index2]);
                                break;
                            }
                    }
                    break;
                case "-":
                    switch (r.dataType)
                    {
                        // For Boolean, - is exclusive OR, true when the two operands differ.
                        case "Boolean":
                            {
                                tpl.Item2.Add((bool)tpl.Item2[r.index1] ^ (bool)tpl.Item2[r.index2]);
                                break;
                            }
                        case "Double":
                            {
                                tpl.Item2.Add((double)tpl.Item2[r.index1] - (double)tpl.Item2[r.index2]);
                                break;
                            }
                        case "Int32":
                            {
                                tpl.Item2.Add((int)tpl.Item2[r.index1] - (int)tpl.Item2[r.index2]);
                                break;
                            }
                        case "Int64":
                            {
                                tpl.Item2.Add((long)tpl.Item2[r.index1] - (long)tpl.Item2[r.index2]);
                                break;
                            }
                    }
                    break;
                case "*":
                    switch (r.dataType)
                    {
                        // For Boolean, * is logical AND.
                        case "Boolean":
                            {
                                tpl.Item2.Add((bool)tpl.Item2[r.index1] && (bool)tpl.Item2[r.index2]);
                                break;
                            }
                        case "Double":
                            {
                                tpl.Item2.Add((double)tpl.Item2[r.index1] * (double)tpl.Item2[r.index2]);
                                break;
                            }
                        case "Int32":
                            {
                                tpl.Item2.Add((int)tpl.Item2[r.index1] * (int)tpl.Item2[r.index2]);
                                break;
                            }
                        case "Int64":
                            {
                                tpl.Item2.Add((long)tpl.Item2[r.index1] * (long)tpl.Item2[r.index2]);
                                break;
                            }
                    }
                    break;
                case "/":
                    switch (r.dataType)
                    {
                        // For Boolean, / is exclusive OR, the same as -.
                        case "Boolean":
                            {
                                tpl.Item2.Add((bool)tpl.Item2[r.index1] ^ (bool)tpl.Item2[r.index2]);
                                break;
                            }
                        case "Double":
                            {
                                tpl.Item2.Add((double)tpl.Item2[r.index1] / (double)tpl.Item2[r.index2]);
                                break;
                            }
                        // Integer division truncates toward zero, so 7 / 2 gives 3 and -7 / 2
                        // gives -3. A zero divisor throws DivideByZeroException, whereas the
                        // Double case gives infinity or NaN.
                        case "Int32":
                            {
                                tpl.Item2.Add((int)tpl.Item2[r.index1] / (int)tpl.Item2[r.index2]);
                                break;
                            }
                        case "Int64":
                            {
                                tpl.Item2.Add((long)tpl.Item2[r.index1] / (long)tpl.Item2[r.index2]);
                                break;
                            }
                    }
                    break;
                // The source type is the declared type of the routine that produced the entry at
                // r.index1, and r.dataType is the target. Converting to the same type has no case
                // here and appends nothing.
                case "CONVERT":
                    switch (assortmentProductList.routine[r.index1].dataType)
                    {
                        case "Boolean":
                            {
                                switch (r.dataType)
                                {
                                    case "Double":
                                        {
                                            tpl.Item2.Add((bool)tpl.Item2[r.index1] ? 1d : 0d);
                                            break;
                                        }
                                    case "Int32":
                                        {
                                            tpl.Item2.Add((bool)tpl.Item2[r.index1] ? 1 : 0);
                                            break;
                                        }
                                    case "Int64":
                                        {
                                            tpl.Item2.Add((bool)tpl.Item2[r.index1] ? 1L : 0L);
                                            break;
                                        }
                                }
                                break;
                            }
                        case "Double":
                            {
                                // Numbers become true only when strictly positive, so zero and
                                // negatives give false.
                                switch (r.dataType)
                                {
                                    case "Boolean":
                                        {
                                            tpl.Item2.Add((double)tpl.Item2[r.index1] > 0);
                                            break;
                                        }
                                    case "Int32":
                                        {
                                            // Math.Round rounds halves to even, so 2.5 gives 2 and
                                            // 3.5 gives 4.
                                            tpl.Item2.Add((int)Math.Round((double)tpl.Item2[r.index1]));
                                            break;
                                        }
                                    case "Int64":
                                        {
                                            tpl.Item2.Add((long)Math.Round((double)tpl.Item2[r.index1]));
                                            break;
                                        }
                                }
                                break;
                            }
                        case "Int32":
                            {
                                switch (r.dataType)
                                {
                                    case "Boolean":
                                        {
                                            tpl.Item2.Add((int)tpl.Item2[r.index1] > 0);
                                            break;
                                        }
                                    case "Double":
                                        {
                                            tpl.Item2.Add(Convert.ToDouble((int)tpl.Item2[r.index1]));
                                            break;
                                        }
                                    case "Int64":
                                        {
                                            tpl.Item2.Add(Convert.ToInt64((int)tpl.Item2[r.index1]));
                                            break;
                                        }
                                }
                                break;
                            }
                        case "Int64":
                            {
                                switch (r.dataType)
                                {
                                    case "Boolean":
                                        {
                                            tpl.Item2.Add((long)tpl.Item2[r.index1] > 0);
                                            break;
                                        }
                                    case "Double":
                                        {
                                            tpl.Item2.Add(Convert.ToDouble((long)tpl.Item2[r.index1]));
                                            break;
                                        }
                                    case "Int32":
                                        {
                                            // Convert.ToInt32 throws OverflowException for values
                                            // outside the Int32 range rather than wrapping.
                                            tpl.Item2.Add(Convert.ToInt32((long)tpl.Item2[r.index1]));
                                            break;
                                        }
                                }
                                break;
                            }
                    }
                    break;
                case "Double":
                    {
                        // Constant routines append the stored r.dbl or r.i and read no earlier
                        // entries.
                        tpl.Item2.Add(r.dbl);
                        break;
                    }
                case "Int32":
                    {
                        tpl.Item2.Add(r.i);
                        break;
                    }
                case "Method":
                    // Here r.index1 selects the argument list. It is empty, or
                    // lastDoc.RangeToolsMainPlans alone, or that plus RangeToolsComparePlans. Any
                    // other value appends nothing.
                    switch (r.index1)
                    {
                        case 0:
                            {
                                // Invoke returns the method's result boxed, and a void method
                                // yields null, which is still appended.
                                tpl.Item2.Add(r.methodInfo.Invoke(tpl.Item1, new object[] { }));
                                break;
                            }
                        case 1:
                            {
                                tpl.Item2.Add(r.methodInfo.Invoke(tpl.Item1, new object[] { assortmentProductList.lastDoc.RangeToolsMainPlans }));
                                break;
                            }
                        case 2:
                            {
                                tpl.Item2.Add(r.methodInfo.Invoke(tpl.Item1, new object[] { assortmentProductList.lastDoc.RangeToolsMainPlans, assortmentProductList.lastDoc.RangeToolsComparePlans }));
                                break;
                            }
                    }
                    break;
                case "Property":
                    tpl.Item2.Add(r.propertyInfo.GetValue(tpl.Item1));
                    break;
                case "Sales":
                    {
                        // Here r.index1 indexes tpl.Item1.Sales rather than the value list.
                        tpl.Item2.Add(tpl.Item1.Sales[r.index1]);
                        break;
                    }
            }
        }

        /// <summary>
        /// Each layout is a list of lines, and each line a list of word widths. A layout's ratio is
        /// its widest line, with 2.74 added for each gap between neighbouring widths, divided by
        /// the line count times 13.3. For widths 20 and 30, one line gives 52.74 / 13.3 = 3.97 and
        /// two lines give 30 / 26.6 = 1.13, so a wanted ratio of 1.5 picks the second. On ties the
        /// earlier layout wins.
        /// </summary>
        public static List<List<double>> ClosestAspectList(List<List<List<double>>> labelLists, double aspct) 
        {
            //Closest aspect ratio
            if (labelLists.Count == 0) 
            {
                return new List<List<double>>();
            }
            List<double> aspctRats = labelLists.Select(
                ll => ll.Max(lst => lst.Sum() + (lst.Count - 1) * 2.74 ) / (ll.Count * 13.3)).ToList();
            double d = aspctRats.OrderBy(a => Math.Abs(aspct - a)).First();
            int idx = aspctRats.IndexOf(d);
            return labelLists[idx]; 
        }

        /// <summary>
        /// Measures each space-separated word in Segoe UI at size 10. Builds layouts from a single
        /// line down to the widest word's width, each narrower than the last. A label with no words
        /// gives an empty list.
        /// </summary>
        public static List<List<List<double>>> LabelLister(string lbl) 
        {
            List<List<List<double>>> labelLists = new List<List<List<double>>>();
            Typeface typeface = new Typeface("Segoe UI");
            List<string> lbllist = lbl.Split(" ").Where(s => s.Length > 0).ToList();
            if (lbllist.Count > 0) 
            {
                List<double> widths = lbllist.Select(
                    s => new FormattedText(
                         s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 10, Brushes.Black).Width).ToList();
                // This holds the widest word, the narrowest any layout can get. The loop ends once
                // the widest line is within 0.01 of it.
                double lengthMinWidth = widths.Max();
                labelLists.Add(new List<List<double>> { widths });
                double totalLengths = widths.Sum() + (widths.Count - 1) * 2.74;
                // Each pass packs words greedily in order. A word joins the current line only
                // while the line stays more than 0.1 below the previous layout's widest line, so
                // every layout is strictly narrower than the one before. Widths 20, 30 and 10
                // start at 65.48, give [20,30][10] at 52.74, then [20][30,10] at 42.74, then
                // [20][30][10] at 30, where the loop stops.
                while (totalLengths - lengthMinWidth > 0.01) 
                {
                    List<List<double>> newLabelSets = new List<List<double>>();
                    List<double> set = new List<double>() { widths[0] };
                    double set0Width = widths[0];
                    for (int i = 1; i < widths.Count; i++) 
                    {
                        if (totalLengths - set0Width - widths[i] - 2.74 > 0.1)
                        {
                            set.Add(widths[i]);
                            set0Width += 2.74 + widths[i];
                        }
                        else 
                        {
                            newLabelSets.Add(set);
                            set = new List<double> { widths[i] };
                            set0Width = widths[i];
                        }
                    }
                    newLabelSets.Add(set);
                    labelLists.Add(newLabelSets);
                    totalLengths = newLabelSets.Max(lst => lst.Sum() + 2.74 * (lst.Count - 1));
                }
            }
            return labelLists;
        }

        /// <summary>
        /// When %userprofile% appears in any case, everything before it is dropped. The rest is
        /// joined to the profile folder with one backslash, 13 being the token's length, so
        /// "%UserProfile%Docs\a.txt" becomes the profile path plus "\Docs\a.txt". That branch skips
        /// the other tokens and the folder substitution.
        /// </summary>
        public static string FilePathSubstitutions(string filePath) 
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return string.Empty;
            }
            if (filePath.Contains("%userprofile%", StringComparison.OrdinalIgnoreCase))
            {
                int i = filePath.IndexOf("%userprofile%", StringComparison.OrdinalIgnoreCase);
                string u = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string s = filePath.Substring(i + 13);
                string b = s.StartsWith("\\") ? string.Empty : "\\";
                return u + b + s;
            }
            else 
            {
                // Otherwise folder tokens are expanded first, then %localAppData%, %myDocuments%
                // and %user%, each matched by string.Replace in exact case.
                return FolderPathSubstitution(filePath)
                    .Replace("%localAppData%", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
                    .Replace("%myDocuments%", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments))
                    .Replace("%user%", Environment.UserName);
            }
        }

        /// <summary>
        /// Each setting entry has the form name|path. Entries with fewer than two parts or any
        /// empty part are skipped, and parts after the second are ignored. Every "[name]" is
        /// replaced by its path in exact case, in settings order, so a path holding a later
        /// "[name]" gets expanded again. With entry "data|D:\Files", "[data]\x.txt" becomes
        /// "D:\Files\x.txt".
        /// </summary>
        public static string FolderPathSubstitution(string inputPath)
        {
            if (string.IsNullOrEmpty(inputPath)) 
            {
                return string.Empty;
            }
            if (Spanner2.Properties.Settings.Default.folderPaths.Count == 0) 
            {
                return inputPath;
            }
            List<StringStringObj> folderPathList =
                (from s in Spanner2.Properties.Settings.Default.folderPaths.OfType<string>().Select(s => s.Split("|")).Where(
                    ss => ss.Length > 1 && ss.All(s => !string.IsNullOrEmpty(s)))
                    select new StringStringObj("[" + s[0] + "]", s[1])).ToList();

            StringBuilder sb = new StringBuilder(inputPath);
            folderPathList.ForEach(ss =>
            {
                sb.Replace(ss.String1, ss.String2);
            });
            return sb.ToString();
        }

        // Bit Manipulation
        public static List<int> ByteBits(IEnumerable<byte> bytes)
        {
            // Each byte yields three values, so the output is three times as long. 181 (binary
            // 10110101) gives 2, 6 and 5.
            List<int> bits = new List<int>();
            foreach (byte b in bytes)
            {
                // The first two bits represent 0 to 3
                // The third, fourth and fifth bits represent 0 to 7
                // The sixth, seventh and eighth bits represent 0 to 7
                // Arranges these bits into a sequence of integers
                bits.Add(b / 0x40);  
                bits.Add((b % 0x40) / 8);
                bits.Add(b % 8);
            }
            return bits;
        }

        /// <summary>
        /// Reverses ByteBits by reading each triple as first * 64 + second * 8 + third, so 2, 6 and
        /// 5 give 181 again. A trailing group of one or two values is ignored. A triple with a
        /// negative value or a first value above 3 is skipped, so later bytes shift position.
        /// </summary>
        public static List<byte> BitBytes(IEnumerable<int> intBits)
        {
            List<byte> bytes = new List<byte>();
            var bitList = intBits.ToList();
            for (int i = 0; i < bitList.Count - 2; i += 3)
            {
                if (bitList[i] < 4 && bitList[i] > -1 && bitList[i + 1] > -1 && bitList[i + 2] > -1 && bitList[i + 1] < 9 && bitList[i + 2] < 9)
                {
                    bytes.Add(Convert.ToByte((bitList[i] * 0x40) + (bitList[i + 1] * 8) + (bitList[i + 2])));
                }
            }
            return bytes;
        }

        /// <summary>
        /// Builds a new list of the same 24 values on each call, so a caller may change its copy
        /// without affecting other callers.
        /// </summary>
        public static List<int> OrientationsByPSA() 
        { 
            return new List<int> { 4, 5, 20, 21, 12, 13, 24, 25, 8, 9, 16, 17, 6, 7, 22, 23, 14, 15, 26, 27, 10, 11, 18, 19 }; 
        }

    }
}
