/*
 * Static helpers shared across the app: number and colour formatting for export strings, colour
 * palettes and HSL conversion, chart axis scaling, a least-squares line fit, string utilities, WPF
 * tree searches, SVG clipboard export, pipe-delimited property serialisation, and edits to product
 * fields. GetColours hands small counts to fixed palettes and larger ones to MultiColours, which
 * builds its grid through HSL2Color; DeGray goes to HSL with HSLFromColour and back with
 * HSL2Color. PropertiesString and UpdatePropertyfromString use the same '|' separator and the same
 * <pipe> and <return> escapes, so text written by one can be read back by the other.
 * IndexedPropertyUpdateTuple and UpdateIndexedProperty share one index code set: -2 for UPC, -3
 * for Matches, and zero or above for Classifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace Spanner2
{
    public static partial class SpannerFunctions
    {
        /// <summary>
        /// Converts inches to a value in PSA Units
        /// </summary>
        /// <param name="dim">In CM or Inches</param>
        /// <returns></returns>
        public static string PSADimension(long dim)
        {
            // The stored value is scaled down by 10,000, so 254000 becomes 25.4. When IsDecimal is
            // false, that figure is then divided by 2.54, giving 10.
            double inh = dim / 10000d;
            if (!MainWindow.SharedApp.IsDecimal)
            {
                inh = inh / 2.54d;
            }

            // The invariant culture keeps '.' as the decimal mark whatever the user's locale is.
            return inh.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Parses any colour text that ColorConverter accepts, such as a name or a #hex value, and
        /// packs it as B*65536 + G*256 + R, so red sits in the low byte. For example, "#FF0000"
        /// gives "255" and "#0000FF" gives "16711680". Alpha is ignored. Text that fails to parse
        /// throws, and the catch returns white, 16777215; a parse result that is not a Color also
        /// gives white.
        /// </summary>
        public static string PSAColour(string spannerColour)
        {
            try
            {
                object spannerColourRGB = ColorConverter.ConvertFromString(spannerColour);
                
                if(spannerColourRGB is Color colour)
                {

                    int colourInt = colour.B * 65536 + colour.G * 256 + colour.R; ;

                    return colourInt.ToString();
                }
                return "16777215"; // White!
            }
            catch { return "16777215"; }
        }

        /// <summary>
        /// Builds a map from class names to numeric indices. Five names have fixed indices, and the
        /// keys "1" to "50" map to i + 113, so "1" gives 114 and "50" gives 163. A new dictionary
        /// is built on each call, so callers may change it freely.
        /// </summary>
        public static Dictionary<string, int> PSAClassNameToIndices()
        {
            Dictionary<string, int> output = new Dictionary<string, int>
            {
                { "psa-Manufacturer", 12 },
                { "psa-Category", 13 },
                { "psa-Supplier", 14 },
                { "psa-Brand", 232 },
                { "psa-Sub-Category", 233 }
            };
            for (int i = 1; i < 51; i++)
            {
                output.Add(i.ToString(), i + 113);
            }

            return output;
        }

        /// <summary>
        /// Keeps hue and lightness and moves saturation halfway toward 1: 0 becomes 0.5, 0.4
        /// becomes 0.7 and 1 stays 1. A pure grey comes back from HSLFromColour with hue 0, so it
        /// turns into a half-saturated colour at hue 0.
        /// </summary>
        public static Color DeGray(Color color)
        {
            List<double> hsl = HSLFromColour(color);
            return HSL2Color(hsl[0], Math.Min(1, (hsl[1] / 2) + 0.5), hsl[2]);
        }

        public static string RandAlphNumString(int len)
        {
            Random random = new Random();

            // Next(48, 110) gives 62 values, one for each output character. Values 48-57 are kept
            // as '0'-'9'. Values 58-83 get +7 and become 65-90, 'A'-'Z'. Values 84-109 get +13 and
            // become 97-122, 'a'-'z'.
            return new string(Enumerable.Range(0, len).Select(i => random.Next(48, 110)).Select(i => (char)(i < 58 ? i : (i > 83 ? i + 13 : i + 7))).ToArray()); // (0-9, A-Z, a-z)
        }
        
        /// <summary>
        /// A random string using upper-case characters only. (A-Z)
        /// </summary>
        /// <param name="stringLength"></param>
        /// <returns></returns>
        public static string RandomUpperString(int stringLength)
        {
            Random rand = new Random();
            // The upper bound of Next is exclusive, so codes run from 65 to 90, 'A' to 'Z'. A new
            // Random is made on each call.
            return new String(Enumerable.Range(0, stringLength).Select(i => (char)rand.Next(65, 91)).ToArray());
        }

        /// <summary>
        /// Generating a list of Tuples for how to compare all the string parameters
        /// </summary>
        /// <param name="indicesCount">The number of string parameters in the List to be compared to each other.  The length of the list that will be returned will be (Sum([1:indicesCount-1])).</param>
        /// <returns></returns>
        public static List<Tuple<int, int>> ComparisonIndices(int indicesCount)
        {
            // A count of zero is handled here because Enumerable.Range(0, -1) below would throw. A
            // count of 1 gives an empty range and so an empty list.
            if (indicesCount == 0) return new List<Tuple<int, int>>();
            // Produces each pair (i1, i2) with i1 < i2 exactly once. For a count of 4 this gives
            // (0,1), (0,2), (0,3), (1,2), (1,3), (2,3): six pairs, which is 3+2+1. A negative
            // count makes Enumerable.Range throw.
            return Enumerable.Range(0, indicesCount - 1).SelectMany(i1 => Enumerable.Range(i1 + 1, indicesCount - i1 - 1).Select(i2 => new Tuple<int, int>(i1, i2))).ToList();
        }

        public static string InventoryModelString(int inventoryModelIndex)
        {
            // Turns an inventory model index into a localised phrase built from SpannerLanguage
            // words joined with spaces. Cases 4 and 5 join two conditions with " & ". Any index
            // outside 0-5 gives an empty string.
            switch (inventoryModelIndex)
            {
                case 0:
                    return SpannerLanguage.Pass;
                case 1:
                    return SpannerLanguage.Less_Than + " " + SpannerLanguage.Desired + " " + SpannerLanguage.Days + " " + SpannerLanguage.Cover;
                case 2:
                    return SpannerLanguage.Fails + " " + SpannerLanguage.Minimum + " " + SpannerLanguage.Days + " " + SpannerLanguage.Cover;
                case 3:
                    return SpannerLanguage.Fails + " " + SpannerLanguage.Minimum + " " + SpannerLanguage.Cases;
                case 4:
                    return SpannerLanguage.Fails + " " + SpannerLanguage.Minimum + " " + SpannerLanguage.Cases + " & " + SpannerLanguage.Less_Than + " " + SpannerLanguage.Desired + " " + SpannerLanguage.Days + " " + SpannerLanguage.Cover;
                case 5:
                    return SpannerLanguage.Fails + " " + SpannerLanguage.Minimum + " " + SpannerLanguage.Cases + " & " + SpannerLanguage.Minimum + " " + SpannerLanguage.Days + " " + SpannerLanguage.Cover;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Copies an SVG string to a clipboard ready to be Pasted into Illustrator or Inkscape.  1 input parameter = 1 line of SVG data.
        /// </summary>
        /// <param name="svgLines">List of SVG lines</param>
        public static void SVGToClipboard(List<string> svgLines)
        {
            // string.Concat adds no separator between lines, so each line must carry its own line
            // break if one is wanted.
            SVGToClipboard(string.Concat(svgLines));
        }

        /// <summary>
        /// Copies an SVG string to a clipboard ready to be Pasted into Illustrator or Inkscape.
        /// </summary>
        /// <param name="svg">String where lines are seperated by ProductUpdates.CRLF.</param>
        public static void SVGToClipboard(string svg)
        {
            // A null or empty string leaves the clipboard unchanged.
            if (!string.IsNullOrEmpty(svg))
            {
                MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(svg));
                // The UTF-8 bytes go on the clipboard under the MIME format name "image/svg+xml",
                // wrapped in a MemoryStream, because a stream is how other applications read that
                // format.
                Clipboard.SetData("image/svg+xml", stream);
            }
        }

        /// <summary>
        /// Returns a parent item controller (for instance a ListBox) from an element.  Returns null if no parent
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static ItemsControl GetParentItemsControl(FrameworkElement element)
        {
            // Climbs through logical parents while Parent is a FrameworkElement, and checks the
            // visual parent only when it is not. Only an ItemsControl found as a visual parent is
            // returned; one reached through Parent is climbed past. The search returns null when
            // the visual parent is null or is not a FrameworkElement, and also when element is
            // null.
            while (element != null)
            {
                if (element.Parent != null && element.Parent is FrameworkElement)
                {
                    element = (FrameworkElement)element.Parent;
                }
                else
                {
                    DependencyObject visualParentObj = VisualTreeHelper.GetParent(element);

                    if (visualParentObj is ItemsControl itemsControl)
                    {
                        return itemsControl;
                    }
                    else if (visualParentObj is FrameworkElement visualParentFrameworkElement)
                    {
                        element = visualParentFrameworkElement;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a parent ContentPresenter from an element.  Returns null if no parent
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static ContentPresenter GetParentContentPresenter(FrameworkElement element)
        {
            // Uses the same climb as GetParentItemsControl but stops at the first ContentPresenter
            // found as a visual parent.
            while (element != null)
            {
                if (element.Parent != null && element.Parent is FrameworkElement)
                {
                    element = (FrameworkElement)element.Parent;
                }
                else
                {
                    DependencyObject visualParentObj = VisualTreeHelper.GetParent(element);

                    if (visualParentObj is ContentPresenter contentPresenter)
                    {
                        return contentPresenter;
                    }
                    else if (visualParentObj is FrameworkElement visualParentFrameworkElement)
                    {
                        element = visualParentFrameworkElement;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Strips all characters except digits and the currency decimal separator.  i.g. £1,234.56 becomes 1234.56.
        /// </summary>
        /// <param name="inText"></param>
        /// <returns></returns>
        public static string NumericString(string inText)
        {
            if (string.IsNullOrEmpty(inText)) return string.Empty;
            // Keeps digits and any character of the current culture's currency decimal separator.
            // Under a culture whose separator is '.', "£1,234.56" gives "1234.56". Under one that
            // uses ',', "1.234,56" gives "1234,56".
            return new string(inText.Where(ch => char.IsDigit(ch) || CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator.Contains(ch) || CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator.Contains(ch)).ToArray());
        }

        /// <summary>
        /// takes string like 'ThisConvertedToString' and returns 'This Converted To String'
        /// </summary>
        /// <param name="inText"></param>
        /// <returns></returns>
        public static string SpaceByCapitals(string inText)
        {
            if (string.IsNullOrEmpty(inText)) return string.Empty;
            List<char> chars = inText.ToList();
            // The loop walks backwards so that each inserted space only shifts positions already
            // visited. It stops at i > 0, so a leading capital gets no space. "ThisIsIt" becomes
            // "This Is It", and runs of capitals are split too, so "ABC" becomes "A B C".
            for (int i = chars.Count - 1; i > 0; i--)
            {
                if (char.IsUpper(chars[i])) chars.Insert(i, ' ');
            }
            return new string(chars.ToArray());
        }

        /// <summary>
        /// Fits y = m*x + c by ordinary least squares. It returns (NaN, NaN) for null lists, fewer
        /// than two values, lists of different lengths, fewer than two pairs left after dropping
        /// those with a NaN or infinite member, or all x values equal. For (0,1), (1,3), (2,5):
        /// n=3, sumX=3, sumY=9, sumXY=13, sumXX=5. So m = (39-27)/(15-9) = 2 and c = (9-6)/3 = 1.
        /// </summary>
        public static (double slope, double constant) LeastSquares(List<double> xs, List<double> ys)
        {
            if ((xs is null || ys is null) || (xs.Count < 2 || ys.Count < 2) || (xs.Count != ys.Count) ) return (double.NaN, double.NaN);
            List<(double x, double y)> points = Enumerable.Range(0, xs.Count).Select(i => (xs[i], ys[i])).Where(fn => double.IsFinite(fn.Item1) && double.IsFinite(fn.Item2)).ToList();
            if (points.Count < 2) return (double.NaN, double.NaN);
            double sumXY = points.Sum(fn => (fn.x * fn.y));
            double sumX = points.Sum(fn => fn.x);
            double sumY = points.Sum(fn => fn.y);
            double sumXX = points.Sum(fn => Math.Pow(fn.x, 2));
            double size = Convert.ToDouble(points.Count);

            // This is the zero-denominator case, which happens when every x is the same. For x =
            // 2, 2, 2: n*sumXX = 3*12 = 36, which equals sumX² = 6² = 36.
            if (size * sumXX == Math.Pow(sumX, 2)) return (double.NaN, double.NaN);

            double m = (size * sumXY - sumX * sumY) / (size * sumXX - Math.Pow(sumX, 2));
            double c = (sumY - m * sumX) / size;

            return (m, c);
        }

        /// <summary>
        /// Chooses axis bounds and a major step. A NaN for setMin, setMax or setMajor means that
        /// value is not set. The first branch picks the step itself; the later branches keep
        /// setMajor and snap the ends to whole steps. In the automatic case with data from 3 to 87
        /// and nothing set, the range is 84, giving r=10 and 9 sections, so the result is (0, 90,
        /// 10). With data from 0 to 30 there are only 3 sections, so r is halved to 5 and the
        /// result is (0, 30, 5).
        /// </summary>
        public static (double min, double max, double major) MinMaxMajor(double smallestValue, double largestValue, double setMin, double setMax, double setMajor, bool symetrical)
        {
            double r, range;
            range = (double.IsNaN(setMax) ? largestValue : setMax) - (double.IsNaN(setMin) ? smallestValue : setMin);

            // The step is worked out here when setMajor is not set, is not positive, or would give
            // more than 100 steps across the range.
            if (double.IsNaN(setMajor) || setMajor <= 0 || ((range / setMajor) > 100))
            {
                double o, sections;
                // Symmetric mode applies only when neither bound is set. It widens the smaller
                // side to mirror the larger: 3 to 87 becomes -87 to 87, and -50 to 20 becomes -50
                // to 50.
                if (double.IsNaN(setMin) && double.IsNaN(setMax) && symetrical)
                {
                    if (smallestValue > -largestValue) smallestValue = -largestValue;
                    else if (largestValue < -smallestValue) largestValue = -smallestValue;
                    range = largestValue - smallestValue;
                }

                o = Math.Log10(range);
                // An exact power of ten drops one order, so a range of 100 starts from a step of
                // 10 rather than 100. Otherwise the order is the floor of the log, so 84 gives 10.
                if (o % 1 == 0) o--;
                else o = Math.Floor(o);

                r = Math.Pow(10, o);
                if (double.IsNaN(setMin))
                {
                    if (double.IsNaN(setMax))
                        sections = Math.Ceiling(largestValue / r) - Math.Floor(smallestValue / r);
                    else
                        sections = (setMax / r) - Math.Floor(smallestValue / r);
                }
                else if (double.IsNaN(setMax))
                    sections = Math.Ceiling(largestValue / r) - (setMin / r);
                else sections = (setMax - setMin) / r;

                // Refines the step by section count: fewer than 2 sections divides it by 10,
                // exactly 2 divides it by 5, and 3 or 4 divide it by 2. With five or more sections
                // the step is kept.
                if (sections < 2) r /= 10d;
                else if (sections == 2) r /= 5d;
                else if (sections < 5) r /= 2d;

                // Ends that are not set are snapped outward to multiples of r; set ends are used
                // as given.
                var minimum = double.IsNaN(setMin) ? Math.Floor(smallestValue / r) * r : setMin;
                var maximum = double.IsNaN(setMax) ? Math.Ceiling(largestValue / r) * r : setMax;

                return (minimum, maximum, r);
            }
            else if (double.IsNaN(setMin))
            {
                // setMajor is used here, and setMin is not set. With neither bound set, both ends
                // snap outward to multiples of the step. With only setMax set, the minimum steps
                // down from it in whole steps: setMax 100, smallest 13 and step 25 give
                // ceil(87/25) = 4 steps, so the minimum is 0.
                if (double.IsNaN(setMax))
                    return
                        (Math.Floor(smallestValue / setMajor) * setMajor, 
                        Math.Ceiling(largestValue / setMajor) * setMajor, 
                        setMajor);
                else
                    return (setMax - Math.Ceiling((setMax - smallestValue) / setMajor) * setMajor, setMax, setMajor);
            }
            else
            {
                double maximum;
                // setMin is kept exactly, and the maximum is setMin plus enough whole steps to
                // reach setMax, or the data maximum when setMax is unset or not above setMin.
                // setMin 0, setMax 95 and step 20 give 0 + ceil(4.75)*20 = 100, so setMax can be
                // rounded up.
                if (double.IsNaN(setMax) || setMax <= setMin)
                    maximum = setMin + Math.Ceiling((largestValue - setMin) / setMajor) * setMajor;
                else
                    maximum = setMin + Math.Ceiling((setMax - setMin) / setMajor) * setMajor;

                return (setMin, maximum, setMajor);
            }
        }

        public static string LabelColour(this Color backgroundColour)
        {
            // Weights the channels 0.299, 0.587 and 0.114 to estimate brightness on a 0-255 scale.
            // Black text is chosen above 70. Pure red scores 76.2 and gets "Black"; pure blue
            // scores 29.1 and gets "White". Alpha is ignored.
            return 0.299 * backgroundColour.R + 0.587 * backgroundColour.G + 0.114 * backgroundColour.B > 70 ? "Black" : "White";
        }

        public static string LabelColour(this string backgroundColour)
        {
            try
            {
                // A string that does not parse, or does not convert to a Color, throws here and
                // falls to the catch, which returns "Black".
                return LabelColour((Color)ColorConverter.ConvertFromString(backgroundColour));
            }
            catch
            {
                return "Black";
            }
        }

        /// <summary>
        /// Returns [h, s, l], each between 0 and 1. Black (l = 0) and any grey (max == min) return
        /// early with hue and saturation 0. For (0,255,0): max=1, min=0, l=0.5, s=1, and green is
        /// the maximum with blue the minimum, so h = 1 + rDel = 2, which becomes 2/6 ≈ 0.333.
        /// </summary>
        public static List<double> HSLFromColour(Color colour)
        {
            double red, green, blue, max, min;
            double h = 0, s = 0, l = 0, del, rDel, gDel, bDel;

            red = (double)colour.R / 255d;
            green = (double)colour.G / 255d;
            blue = (double)colour.B / 255d;

            max = Math.Max(red, green);
            max = Math.Max(max, blue);
            min = Math.Min(red, green);
            min = Math.Min(min, blue);


            l = (min + max) / 2;

            if (l <= 0) return new List<double> { h, s, l };

            del = max - min;
            s = del;

            if (s > 0)
            {
                // Saturation divides the channel spread by max+min when lightness is at most 0.5,
                // and by 2-max-min otherwise.
                s /= l <= 0.5 ? max + min : 2 - max - min;
            }
            else
            {
                return new List<double> { h, s, l };
            }

            rDel = (max - red) / del;
            gDel = (max - green) / del;
            bDel = (max - blue) / del;

            // Hue is found in sixths from which channel is the maximum and which is the minimum.
            // Pure red takes 5 + bDel = 6 here.
            if (red == max) h = green == min ? 5 + bDel : 1 - gDel;
            else if (green == max) h = blue == min ? 1 + rDel : 3 - bDel;
            else h = red == min ? 3 + gDel : 5 - rDel;

            // A value of 6 wraps to 0, so pure red ends with hue 0.
            if (h >= 6) h = 0;

            h /= 6;

            return new List<double> { h, s, l };
        }

        /// <summary>
        /// Turns hue, saturation and lightness, each from 0 to 1, into an opaque Color. Used by
        /// DeGray and MultiColours.
        /// </summary>
        public static Color HSL2Color(double h, double sl, double l)
        {
            Color hsl = new Color();
            double red, green, blue, minVal, maxVal, sat;
            // Every channel starts at l. When maxVal is not positive the conversion is skipped,
            // and the result is that grey, which is black.
            red = green = blue = l;
            minVal = green = blue = l;
            sat = green = blue = l;

            // maxVal is the brightest channel and minVal (2l - maxVal) the darkest. For h=0, sl=1,
            // l=0.5: maxVal=1, minVal=0, sat=1, hi=0 and F=0, so m=0, which gives (255, 0, 0).
            maxVal = l > 0.5 ? l + sl - l * sl : l * (1 + sl);

            if (maxVal > 0)
            {
                minVal = l + l - maxVal;
                sat = (maxVal - minVal) / maxVal;
                h = h * 6;
                // hi picks one of six hue sectors, and F is the position within it. m rises from
                // minVal toward maxVal across the sector, and n falls from maxVal toward minVal.
                // An hi outside 0-5 hits the default and leaves every channel at l.
                int hi = (int)h;
                double F = h - hi;
                double v = maxVal * sat * F;
                double m = minVal + v;
                double n = maxVal - v;

                switch (hi)
                {
                    case 0:
                        red = maxVal;
                        green = m;
                        blue = minVal;
                        break;
                    case 1:
                        red = n;
                        green = maxVal;
                        blue = minVal;
                        break;
                    case 2:
                        red = minVal;
                        green = maxVal;
                        blue = m;
                        break;
                    case 3:
                        red = minVal;
                        green = n;
                        blue = maxVal;
                        break;
                    case 4:
                        red = m;
                        green = minVal;
                        blue = maxVal;
                        break;
                    case 5:
                        red = maxVal;
                        green = minVal;
                        blue = n;
                        break;
                    default:
                        break;
                }
            }


            // Convert.ToByte rounds to the nearest whole number and throws OverflowException for
            // results outside 0-255, so each channel must stay between 0 and 1.
            hsl.R = Convert.ToByte(red * 255);
            hsl.G = Convert.ToByte(green * 255);
            hsl.B = Convert.ToByte(blue * 255);
            hsl.A = Convert.ToByte(255f);
            return hsl;
        }

        /// <summary>
        /// returns either pre-selected plus
        /// HSL generated ones
        /// </summary>
        /// <param name="colourCount"></param>
        /// <returns></returns>
        public static List<Color> GetColours(int colourCount)
        {
            // Splits requests by size: up to 3, up to 9, up to 12, and 13 or more. The fixed
            // palettes have a minimum size, so a request for 0 still gets 1 colour, 4 gets 5, and
            // 10 to 12 start from 10.
            if (colourCount < 4) return UpTo3Colours(colourCount);
            if (colourCount < 10) return UpTo9Colours(colourCount);
            if (colourCount < 13) return UpTo12Colours(colourCount);
            else return MultiColours(colourCount);
        }

        //----------------------------------------------------
        public static List<Color> MultiColours(int colourCount)
        {
            //h = hue, s = saturation, l = luminosity 
            //hues, ssl, ll = count of colours per grouping dim.

            int hues = (int)Math.Round(Math.Pow(colourCount, 0.75));
            // Splits the count into a grid. hues is about count^0.75, sl is the count divided by
            // hues and rounded up, and sl is then split the same way into ll lightness levels and
            // ssl saturation levels. For 20: hues = round(9.46) = 9, sl = 3, ll = round(2.28) = 2
            // and ssl = 2. The result is 9*2*2 = 36 colours, so the list can be longer than
            // requested.
            int sl = colourCount % hues == 0 ? colourCount / hues : (colourCount / hues) + 1;

            int ll = (int)Math.Round(Math.Pow(sl, 0.75));
            int ssl = sl % ll == 0 ? sl / ll : (sl / ll) + 1;



            List<Color> colours = new List<Color>();
            // With ssl = 2, saturations are 0.5 and 1.0. With ll = 2, lightnesses are 1/3 and 1/3
            // + 1/2 ≈ 0.83. Hue runs h/hues, so it never reaches 1.
            double slIncremenet = 1d / (double)ssl;
            double llIncrement = 1d / ((double)ll + 1d);
            for (int h = 0; h < hues; h++)
            {
                for (int s = 0; s < ssl; s++)
                {
                    for (int l = 0; l < ll; l++)
                    {
                        // Hue is the outermost loop, so neighbouring colours in the list share a
                        // hue and differ in saturation and lightness.
                        colours.Add(HSL2Color(h / (double)hues, slIncremenet + ((double)s/(double)ssl), llIncrement + ((double)l / (double)ll)));
                    }
                }

            }

            return colours;

        }



        /// <summary>
        /// Always holds the first 10 fixed colours; the 11th and 12th are added only for counts
        /// above 10 and 11.
        /// </summary>
        public static List<Color> UpTo12Colours(int colourCount)
        {                        //https://github.com/d3/d3-scale-chromatic/blob/master/src/categorical/ - 12
            List<Color> output = new List<Color>();
            output.Add(new Color { A = 255, R = 166, G = 206, B = 227 });
            output.Add(new Color { A = 255, R = 31, G = 120, B = 180 });
            output.Add(new Color { A = 255, R = 178, G = 223, B = 138 });
            output.Add(new Color { A = 255, R = 51, G = 160, B = 44 });
            output.Add(new Color { A = 255, R = 251, G = 154, B = 153 });
            output.Add(new Color { A = 255, R = 227, G = 26, B = 28 });
            output.Add(new Color { A = 255, R = 253, G = 191, B = 111 });
            output.Add(new Color { A = 255, R = 255, G = 127, B = 0 });
            output.Add(new Color { A = 255, R = 202, G = 178, B = 214 });
            output.Add(new Color { A = 255, R = 106, G = 61, B = 154 });


            if (colourCount > 10)
            {
                output.Add(new Color { A = 255, R = 255, G = 255, B = 153 });
            }

            if (colourCount > 11)
            {
                output.Add(new Color { A = 255, R = 177, G = 89, B = 40 });
            }



            return output;

        }

        /// <summary>
        /// Always holds 5 fixed colours and adds one more for each count above 5, up to 9.
        /// </summary>
        public static List<Color> UpTo9Colours(int colourCount)
        {
            //https://github.com/d3/d3-scale-chromatic/blob/master/src/categorical/ - 9 variant
            List<Color> output = new List<Color>();
            output.Add(new Color { A = 255, R = 228, G = 26, B = 28 });
            output.Add(new Color { A = 255, R = 55, G = 126, B = 184 });
            output.Add(new Color { A = 255, R = 77, G = 175, B = 74 });
            output.Add(new Color { A = 255, R = 152, G = 78, B = 163 });
            output.Add(new Color { A = 255, R = 255, G = 127, B = 0 });

            if (colourCount > 5)
            {
                output.Add(new Color { A = 255, R = 255, G = 255, B = 51 });
            }

            if (colourCount > 6)
            {
                output.Add(new Color { A = 255, R = 166, G = 86, B = 40 });
            }

            if (colourCount > 7)
            {
                output.Add(new Color { A = 255, R = 247, G = 129, B = 191 });
            }

            if (colourCount > 8)
            {
                output.Add(new Color { A = 255, R = 153, G = 153, B = 153 });
            }

            return output;
        }

        /// <summary>
        /// The first colour is always present; a second and third are added for counts above 1 and
        /// 2.
        /// </summary>
        public static List<Color> UpTo3Colours(int colourCount)
        {
            // https://github.com/d3/d3-scale-chromatic/blob/master/src/categorical/ - 3 variant
            List<Color> output = new List<Color>();
            output.Add(new Color { A = 255, R = 28, G = 160, B = 120 });

            if (colourCount > 1) output.Add(new Color { A = 255, R = 216, G = 96, B = 8 });
            if (colourCount > 2) output.Add(new Color { A = 255, R = 120, G = 112, B = 180 });

            return output;
        }


        /// <summary>
        /// Updates the property from a string.  Handles the conversion of the text to the appropriate type from the bool, double, int and string options.
        /// </summary>
        /// <param name="property">The property to update</param>
        /// <param name="val">The string value</param>
        /// <param name="obj">The object to set its property</param>
        public static void UpdatePropertyfromString(PropertyInfo property, String val, object obj)
        {
            // Reads back text written by PropertiesString, choosing the conversion from the
            // property type's full name. Int32 and Int64 use Convert with the current culture and
            // throw FormatException on text that is not a number. Boolean is true only for the
            // exact text "True". Double is parsed with the invariant culture, as it is written.
            // Types other than these five are skipped.
            switch (property.PropertyType.FullName)
            {
                case "System.String":
                    // A null or empty value leaves a string property untouched. Otherwise the
                    // escapes are undone: "<pipe>" becomes '|' and "<return>" becomes CRLF.
                    if (!string.IsNullOrEmpty(val)) property.SetValue(obj, val.Replace("<pipe>", "|").Replace("<return>", "\r\n"));
                    break;
                case "System.Int32":
                    property.SetValue(obj, Convert.ToInt32(val));
                    break;
                case "System.Int64":
                    property.SetValue(obj, Convert.ToInt64(val));
                    break;
                case "System.Boolean":
                    property.SetValue(obj, val == "True");
                    break;
                case "System.Double":
                    property.SetValue(obj, Convert.ToDouble(val, System.Globalization.CultureInfo.InvariantCulture));
                    break;
                default:

                    break;
            }
        }

        /// <summary>
        /// Compiles a string of properties from an object.
        /// </summary>
        /// <returns></returns>
        public static string PropertiesString(List<PropertyInfo> properties, object obj)
        {
            // Writes each property in list order and joins them with '|'. A property of any type
            // other than string, int, long, bool or double adds no entry, so it takes no slot in
            // the output.
            List<string> values = new List<string>();
            foreach (PropertyInfo prop in properties)
            {
                // Strings are escaped so that they cannot break the '|' split: '|' becomes
                // "<pipe>", CR (13) is dropped and LF (10) becomes "<return>". So "a|b\r\nc" is
                // written as "a<pipe>b<return>c", and UpdatePropertyfromString turns it back into
                // "a|b\r\nc". A null string is written as empty.
                if(prop.PropertyType.FullName == "System.String")
                {
                    var propType = prop.GetValue(obj);
                    if (propType is null)
                    {
                        values.Add(string.Empty);
                        continue;
                    }
                    else values.Add(((string)propType).Replace("|", "<pipe>").Replace(Convert.ToChar(13).ToString(), string.Empty).Replace(Convert.ToChar(10).ToString(), "<return>"));
                    continue;
                }

                switch (prop.PropertyType.FullName)
                {
                    case "System.Int32":
                        values.Add(((int)(prop.GetValue(obj))).ToString());
                        break;
                    case "System.Int64":
                        values.Add(((long)(prop.GetValue(obj))).ToString());
                        break;
                    case "System.Boolean":
                        values.Add((bool)prop.GetValue(obj) ? "True" : "False");
                        break;
                    case "System.Double":
                        // Doubles use the invariant culture to match the parse in
                        // UpdatePropertyfromString; ints and longs use the current culture.
                        values.Add(((double)(prop.GetValue(obj))).ToString(System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    default:

                        break;
                }
            }


            return String.Join("|", values);
        }

        /// <summary>
        /// Copies the pixels of any BitmapSource as 32-bit BGRA, converting the format first if
        /// needed. It returns height, width, stride and bytes, in that order, with height before
        /// width.
        /// </summary>
        public static Tuple<int, int, int, byte[]> BitmapSourceElements(BitmapSource bitmapSource)
        {
            if(bitmapSource.Format != PixelFormats.Bgra32)
            {
                bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
            }

            // For 32 bits per pixel this works out to width*4. A width of 10 gives (320+31)/32 =
            // 10, times 4, so 40 bytes per row.
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4; //32bit to make the PixelFormat = Bgra32.
            
            // The buffer holds one stride per row, with each pixel stored as B, G, R, A.
            byte[] array = new byte[stride * bitmapSource.PixelHeight];
            
            bitmapSource.CopyPixels(array, stride, 0);

            return new Tuple<int, int, int, byte[]>(bitmapSource.PixelHeight, bitmapSource.PixelWidth, stride, array);
        }

        /// <summary>
        /// Builds a (product, code, old value, new value) record for an edit. Passing Item4 to
        /// UpdateIndexedProperty applies the edit, and passing Item3 undoes it. For -3, the old
        /// value is "remove:" plus newVal, which UpdateIndexedProperty reads as a removal. A match
        /// already present gets code -4 with empty strings, which UpdateIndexedProperty ignores. An
        /// index outside Classifications keeps its code with an empty old value.
        /// </summary>
        public static Tuple<ProductObj, int, string, string> IndexedPropertyUpdateTuple(ProductObj product, int indx, string newVal)
        {
            if(indx == -2) //UPC
            {
                return new Tuple<ProductObj, int, string, string>(product, -2, product.UPC, newVal);
            }else if(indx == -3 && product.Matches is not null && newVal != null && product.Matches.Contains(newVal))
            {
                return new Tuple<ProductObj, int, string, string>(product, -4, "", "");
            }
            else if (indx == -3)
            {
                return new Tuple<ProductObj, int, string, string>(product, -3, $"remove:{newVal}", newVal);
            }
            else if (indx >=0 && indx < product.Classifications.Count)
            {
                return new Tuple<ProductObj, int, string, string>(product, indx, product.Classifications[indx], newVal);
            }
            else
            {
                return new Tuple<ProductObj, int, string, string>(product, indx, string.Empty, newVal);
            }
        }

        /// <summary>
        /// Applies an edit by index code: -2 sets UPC, -3 changes Matches, and a valid
        /// Classifications index sets that slot. Any other index does nothing.
        /// </summary>
        public static void UpdateIndexedProperty(ProductObj product, int indx, string val)
        {
            if (indx == -2) //UPC
            {
                product.UPC = val;
            }
            else if(indx == -3)
            {
                if(product.Matches is null)
                {
                    // Matches is created even when val is null, so after any -3 call it is never
                    // null.
                    product.Matches = new ObservableCollection<string>();
                }
                if (val is null)
                {
                    return;
                }
                else if (val.StartsWith("remove:") && product.Matches.Contains(val.Substring(7)))
                {
                    product.Matches.Remove(val.Substring(7));
                }
                else
                {
                    product.Matches.Add(val);
                }
            }
            else if (indx >= 0 && indx < product.Classifications.Count)
            {
                product.Classifications[indx] = val;
            }
        }


        /// <summary>
        /// Scores how alike two strings are, from 0 to 1, and is case-sensitive. Two empty strings
        /// score 0. For "MARTHA" and "MARHTA": the match window is 2, all 6 characters match, and 1
        /// transposition gives a Jaro score of (1 + 1 + 5/6)/3 ≈ 0.944. The 3-character prefix
        /// "MAR" lifts this to ≈ 0.961.
        /// </summary>
        public static double CalculateJaroWinklerSimilarity(string s1, string s2)
        {
            int matchingCharacters = 0;
            // Two characters can match only if their positions differ by at most half the longer
            // length minus 1, and never less than 0.
            int maxDist = Math.Max(0, Math.Max(s1.Length, s2.Length) / 2 - 1);
            bool[] s1Matched = new bool[s1.Length];
            bool[] s2Matched = new bool[s2.Length];

            for (int i = 0; i < s1.Length; i++)
            {
                for (int j = Math.Max(0, i - maxDist); j < Math.Min(s2.Length, i + maxDist + 1); j++)
                {
                    // Each s1 character takes the first unmatched equal character of s2 inside the
                    // window, and every match marks one position in each string.
                    if (!s1Matched[i] && !s2Matched[j] && s1[i] == s2[j])
                    {
                        s1Matched[i] = true;
                        s2Matched[j] = true;
                        matchingCharacters++;
                        break;
                    }
                }
            }

            if (matchingCharacters == 0)
                return 0.0;

            int transpositions = 0;
            int k = 0;

            // Both strings have the same number of marked positions, so k walks s2's matches in
            // step with s1's. A pair that differs counts as half a transposition.
            for (int i = 0; i < s1.Length; i++)
            {
                if (s1Matched[i])
                {
                    while (!s2Matched[k]) k++;
                    if (s1[i] != s2[k]) transpositions++;
                    k++;
                }
            }

            // Each swapped pair is counted twice in the walk above, once from each side, so
            // halving gives whole transpositions.
            transpositions /= 2;

            double jaro = ((matchingCharacters / (double)s1.Length) +
                           (matchingCharacters / (double)s2.Length) +
                           ((matchingCharacters - transpositions) / (double)matchingCharacters)) / 3.0;

            // Jaro-Winkler: Boost if prefix matches
            double p = 0.1; // Scaling factor
            int prefixLength = 0;

            // Counts matching leading characters, at most 4.
            for (int i = 0; i < Math.Min(4, Math.Min(s1.Length, s2.Length)); i++)
            {
                if (s1[i] == s2[i])
                    prefixLength++;
                else
                    break;
            }

            // Adds prefixLength * 0.1 of the gap to 1, so four matching leading characters close
            // at most 40% of the gap.
            return jaro + (prefixLength * p * (1 - jaro));
        }
    }
}
