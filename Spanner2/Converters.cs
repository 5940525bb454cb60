/*
 * Two one-way WPF converters turn bound values into on-screen geometry and field visibility. The
 * multi-value converter picks a calculation from its string ConverterParameter. Most keys read a
 * scale factor from values[0], then bound positions, bounds or sizes, and a VRViewObj whose Width,
 * Height or Depth stands in when a bound value is not finite. Any mismatch in the parameter, the
 * value count or the value types ends in 0d. The single-value converter maps a primitive type name
 * and a property name to a Visibility.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using static Spanner2.VRPlanograms;

namespace Spanner2
{
    /// <summary>
    /// Each case checks the exact count and runtime types of the values array, so the order of the
    /// bindings in the MultiBinding must match the pattern of that case.
    /// </summary>
    public class ScaledViewElementDImensions :
        System.Windows.Data.IMultiValueConverter
    {
        object System.Windows.Data.IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-string parameter cannot select a case, so it yields 0d.
            if (parameter is not string axis) return 0d;
            switch (axis)
            {
                // For X, a finite position is scaled directly, and otherwise the left edge
                // -Width/2 is scaled. For example, s=2, Width=10 and rw=NaN give -10, while rw=3
                // gives 6.
                case "X":
                    if (values.Length == 3 &&
                        values[0] is double s &&
                        values[1] is double rw &&
                        values[2] is VRViewObj v1)
                    {
                        return double.IsFinite(rw) ? s * rw : -v1.Width * s / 2;
                    }
                    break;
                // Y accepts more than three values and always shifts by half the scaled Height
                // before adding the scaled position. For example, s2=2, Height=10 and rh=3 give
                // -10+6=-4.
                case "Y":
                    if (values.Length > 2 &&
                        values[0] is double s2 &&
                        values[1] is double rh &&
                        values[2] is VRViewObj v2)
                    {
                        return double.IsFinite(rh) ? -v2.Height * s2 / 2 + s2 * rh : -v2.Height * s2 / 2;
                    }
                    break;
                // Z is the same as X, but it falls back to the object's Depth.
                case "Z":
                    if (values.Length == 3 &&
                        values[0] is double s3 &&
                        values[1] is double rD &&
                        values[2] is VRViewObj v3)
                    {
                        return double.IsFinite(rD) ? s3 * rD : -v3.Depth * s3 / 2;
                    }
                    break;
                // Missing bounds default to the centred span ±Width/2, and Math.Max stops an
                // inverted span from going negative. For example, scale=2, min=NaN, max=1 and
                // Width=10 give min=-5, then (1+5)*2=12.
                case "Height":
                    if (values.Length == 4 &&
                        values[0] is double scale &&
                        values[1] is double min &&
                        values[2] is double max &&
                        values[3] is VRViewObj v4)
                    {
                        if (!double.IsFinite(min)) min = -v4.Width / 2;
                        if (!double.IsFinite(max)) max = v4.Width / 2;
                        return Math.Max(0, max - min) * scale;
                    }
                    break;
                // Wall bounds are not centred: they default to run from 0 up to the object's
                // Height.
                case "WallHeight":
                    if (values.Length == 4 &&
                       values[0] is double scale2 &&
                       values[1] is double wmin &&
                       values[2] is double wmax &&
                       values[3] is VRViewObj v5)
                    {
                        if (!double.IsFinite(wmin)) wmin = 0;
                        if (!double.IsFinite(wmax)) wmax = v5.Height;
                        return Math.Max(0, wmax - wmin) * scale2;
                    }
                    break;
                // The Width key measures along Depth, with default bounds of ±Depth/2.
                case "Width":
                    if (values.Length == 4 && values[0] is double s5 &&
                        values[1] is double w1 &&
                        values[2] is double w2 &&
                        values[3] is VRViewObj v6)
                    {
                        if (!double.IsFinite(w1)) w1 = -v6.Depth / 2;
                        if (!double.IsFinite(w2)) w2 = v6.Depth / 2;
                        return Math.Max(0, w2 - w1) * s5;
                    }
                    break;
                // FrontBackWidth measures along Width instead.
                case "FrontBackWidth":
                    if (values.Length == 4 && values[0] is double s5f &&
                        values[1] is double w1f &&
                        values[2] is double w2f &&
                        values[3] is VRViewObj v6f)
                    {
                        if (!double.IsFinite(w1f)) w1f = -v6f.Width / 2;
                        if (!double.IsFinite(w2f)) w2f = v6f.Width / 2;
                        return Math.Max(0, w2f - w1f) * s5f;
                    }
                    break;
                // The values are scale, height and width. A NaN height also reaches the 50×50
                // fallback, because NaN > 0 is false.
                case "ViewPort":
                    if (values.Length == 3 &&
                       values[0] is double vs &&
                       values[1] is double vh &&
                       values[2] is double vw)
                    {
                        // For example, vs=2, vh=10 and vw=20 give Rect(0,0,40,20).
                        var x = vw * vs;
                        var y = vh * vs;
                        if (!(double.IsFinite(vw) &&
                            vh > 0 &&
                            vw > 0))
                        {
                            return new Rect(0, 0, 50, 50);
                        }
                        return new Rect(0, 0, x, y);
                    }
                    break;
                // The value order is x-min, x-max, width, y-min, y-max, height, then the object.
                // The rect holds the ratio of each pixel size to its span.
                case "ViewPortRelative":
                    if (values.Length == 7 &&
                        values[0] is double vx &&
                        values[1] is double vX &&
                        values[2] is double vw2 &&
                        values[3] is double vy &&
                        values[4] is double vY &&
                        values[5] is double vh2 &&
                        values[6] is VRViewObj vr)
                    {
                        var o = vr;
                        // The `is double.NaN` pattern only matches NaN, so infinite bounds are not
                        // replaced here. The checks below catch them.
                        if (vx is double.NaN) vx = -o.Width / 2;
                        if (vX is double.NaN) vX = o.Width / 2;
                        if (vy is double.NaN) vy = -o.Depth / 2;
                        if (vY is double.NaN) vY = o.Depth / 2;
                        var vd = vX - vx;
                        var ph = vY - vy;
                        // A zero span divides to infinity here, but `vd <= 0` or `ph <= 0` sends
                        // that case to the fallback before the result is used.
                        var x = vw2 / vd;
                        var y = vh2 / ph;
                        // `<= 0` also covers negative infinity.
                        if (vd is double.NaN || vd is double.PositiveInfinity ||
                            ph is double.NaN || ph is double.PositiveInfinity ||
                            vw2 is double.NaN || vw2 is double.PositiveInfinity ||
                            vh2 is double.NaN || vh2 is double.PositiveInfinity ||
                            vd <= 0 ||
                            ph <= 0 ||
                            vw2 <= 0 ||
                            vh2 <= 0)
                        {
                            return new Rect(0, 0, .5, .5);
                        }
                        // For example, Width=10 and Depth=4 with all bounds NaN give spans of 10
                        // and 4. With vw2=50 and vh2=8, the result is Rect(0,0,5,2).
                        return new Rect(0, 0, x, y);
                    }
                    break;
                case "Yaxis":
                    if (values.Length == 4 && values[0] is double ys3 &&
                       values[1] is double yy &&
                       values[2] is double yh &&
                       values[3] is VRViewObj yd)
                    {
                        // This is half of the space left in yy after the scaled Depth, clamped at
                        // 0. For example, yy=100, ys3=2 and Depth=30 give (100-60)/2=20.
                        return Math.Max(0, (yy - (ys3 * yd.Depth)) / 2);
                    }
                    break;
                case "YaxisFrontBack":
                    if (values.Length == 4 && values[0] is double yf &&
                                       values[1] is double yyf &&
                                       values[2] is double yhf &&
                                       values[3] is VRViewObj ydf)
                    {
                        // Same centring, measured against the scaled Width.
                        return Math.Max(0, (yyf - (yf * ydf.Width)) / 2);
                    }
                    break;
                case "Xaxis":
                    if (values.Length == 4 && values[0] is double xs3 &&
                        values[1] is double xy &&
                        values[2] is double xw &&
                        values[3] is VRViewObj xv)
                    {
                        // The centring offset is negated and taken from values[2] against Width.
                        // For example, xw=100, xs3=2 and Width=30 give -20.
                        return -Math.Max(0, (xw - (xs3 * xv.Width)) / 2);
                    }
                    break;
                case "XaxisWalls":
                    if (values.Length == 4 && values[0] is double xs6 &&
                        values[1] is double xx &&
                        values[2] is double xh &&
                        values[3] is VRViewObj xvv)
                    {
                        // The wall variant measures values[2] against the scaled Height.
                        return -Math.Max(0, (xh - (xs6 * xvv.Height)) / 2);
                    }
                    break;
                // A '-' in the key puts a missing position at the near edge (-Depth/2), otherwise
                // at +Depth/2. A '|' subtracts 2.5 after scaling.
                case "DragZ-":
                case "DragZ|":
                case "DragZ":
                case "DragZ-|":
                    if (values.Length == 3 && values[0] is double s8 &&
                        values[1] is double dDi &&
                        values[2] is VRViewObj v7)
                    {
                        if (!double.IsFinite(dDi))
                        {
                            dDi = (parameter.ToString().Contains("-") ? -1 : 1) * v7.Depth / 2;
                        }
                        // Adding half the scaled Depth moves a centre-based position into the
                        // range 0 to scaled Depth. For example, "DragZ-|" with s8=2, Depth=10 and
                        // dDi=NaN gives 10-10-2.5=-2.5.
                        return ((s8 * v7.Depth) / 2) + (dDi * s8) - (parameter.ToString().Contains('|') ? 2.5 : 0);
                    }
                    break;
                case "DragY|":
                    if (values.Length == 3 && values[0] is double drys &&
                        values[1] is double drym &&
                        values[2] is VRViewObj drydd)
                    {
                        // A missing position defaults to 0, the bottom.
                        if (!double.IsFinite(drym))
                        {
                            drym = 0;
                        }
                        return (drym * drys) - 2.5;
                    }
                    break;
                case "DragY+|":
                    if (values.Length == 3 && values[0] is double dryps &&
                        values[1] is double drypm &&
                        values[2] is VRViewObj drypdd)
                    {
                        // Here a missing position defaults to the top, the object's Height.
                        if (!double.IsFinite(drypm))
                        {
                            drypm = drypdd.Height;
                        }
                        return (drypm * dryps) - 2.5;
                    }
                    break;
                case "DragY":
                    // Only two values are needed, and no object is read, so the fallback cannot
                    // use a size.
                    if (values.Length > 1 &&
                        values[0] is double drys2 &&
                        values[1] is double drym2)
                    {
                        if (!double.IsFinite(drym2))
                        {
                            drym2 = 0;
                        }
                        return drym2 * drys2;
                    }
                    break;
                case "DragX-":
                case "DragX|":
                case "DragX":
                case "DragX-|":
                    if (values.Length == 3 && values[0] is double s10 &&
                        values[1] is double dDw &&
                        values[2] is VRViewObj v8)
                    {
                        // These keys follow the DragZ rules, with Width in place of Depth.
                        if (!double.IsFinite(dDw))
                        {
                            dDw = (parameter.ToString().Contains("-") ? -1 : 1) * v8.Width / 2;
                        }
                        return ((s10 * v8.Width) / 2) + (dDw * s10) - (parameter.ToString().Contains('|') ? 2.5 : 0);
                    }
                    break;
                //DragX for side wall of a backbar, here the height of the backback is Depth, not height. Same for depth and width.
                case "SideWallDragX-":
                case "SideWallDragX|":
                case "SideWallDragX":
                case "SideWallDragX-|":
                    if (values.Length == 3 && values[0] is double s10s &&
                        values[1] is double dwd &&
                        values[2] is VRViewObj v8s)
                    {
                        if (!double.IsFinite(dwd))
                        {
                            dwd = (parameter.ToString().Contains("-") ? -1 : 1) * v8s.Depth / 2;
                        }
                        // For example, "SideWallDragX" with s10s=2, Depth=8 and dwd=1 gives
                        // 8+2=10.
                        return ((s10s * v8s.Depth) / 2) + (dwd * s10s) - (parameter.ToString().Contains('|') ? 2.5 : 0);
                    }
                    break;
                //drag x for a frontback wall, now depth instead of height
                case "FrontBackWallDragX":
                case "FrontBackWallDragX-":
                case "FrontBackWallDragX|":
                case "FrontBackWallDragX-|":
                    if (values.Length == 3 && values[0] is double dt &&
                        values[1] is double fbdw &&
                        values[2] is VRViewObj fbv8)
                    {
                        // Both the fallback and the half-extent use Width here, so these keys
                        // compute the same values as the DragX keys.
                        if (!double.IsFinite(fbdw))
                        {
                            fbdw = (parameter.ToString().Contains("-") ? -1 : 1) * fbv8.Width / 2;
                        }
                        return ((dt * fbv8.Width) / 2) + (fbdw * dt) - (parameter.ToString().Contains('|') ? 2.5 : 0);
                    }
                    break;
                case "TopViewText":
                    if (values.Length == 2 && values[0] is double wd &&
                        values[1] is double hg)
                    {
                        // When the width equals the height, the result is still -90.
                        if (wd > hg)
                        {
                            return 0d;
                        }
                        return -90d;
                    }
                    break;
                case "x3":
                    // All requires boxed doubles. A boxed int or another numeric type fails the
                    // test and yields 0d.
                    if (values.Length == 3 &&
                        values.All(x => x is double))
                    {
                        return (double)values[0] * (double)values[1] * (double)values[2];
                    }
                    break;
                case "RotatorRight":
                    if (values.Length == 4 &&
                        values.All(x => x is double))
                    {
                        // The values are scale, position, length and angle in degrees. The handle
                        // sits 20 units beyond the scaled length.
                        var num = (double)values[0];
                        var x = num * (double)values[1];
                        var p = num * (double)values[2] + 20;
                        // For example, num=1, position=10, length=30 and angle=90 give p=50 and
                        // offset=-50, so the result is 10-50-4=-44.
                        var offset = (-System.Math.Sin((double)values[3] * System.Math.PI / 180)) * p;
                        return x + offset - 4;
                    }
                    break;
                case "RotatorTop":
                    if (values.Length == 4 &&
                        values.All(x => x is double))
                    {
                        var num = (double)values[0];
                        var x = num * (double)values[1];
                        var p = num * (double)values[2] + 20;
                        // The cosine is used instead, so angle 0 puts the full distance p along
                        // this axis.
                        var offset = System.Math.Cos((double)values[3] * System.Math.PI / 180) * p;
                        return x + offset - 4;
                    }
                    break;
                default:
                    return 0d;
            }
            // Cases whose count or type checks fail break out to here.
            return 0d;
        }
        /// <summary>
        /// Only one-way bindings are supported, and writing back throws.
        /// </summary>
        object[] System.Windows.Data.IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// The bound value is a primitive type name such as "box", "plane", "image", "text", "cylinder"
    /// or "sphere", and the parameter names the property whose editor is being shown or hidden.
    /// </summary>
    public class PrimitivePropertyVisibility : System.Windows.Data.IValueConverter
    {
        object System.Windows.Data.IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-string value or parameter skips the switch and leaves the editor visible.
            if (value is not null &&
                value as string is string tx &&
                parameter as string is string tp)
            {
                switch (tp)
                {
                    case "Height":
                        return tx == "text" ? Visibility.Hidden : Visibility.Visible;
                    case "Depth":
                        // Hidden keeps the editor's layout space, so rows don't shift as the type
                        // changes.
                        return (tx == "plane" || tx == "image" || tx == "text" ? Visibility.Hidden : Visibility.Visible);
                    case "Radius":
                        return tx == "plane" || tx == "image" || tx == "text" || tx == "box" ? Visibility.Hidden : Visibility.Visible;
                    case "Radius2":
                        // Radius2 applies to fewer types than Radius: it is also hidden for
                        // "cylinder" and "sphere".
                        return tx == "plane" || tx == "image" || tx == "text" || tx == "box" || tx == "cylinder" || tx == "sphere" ? Visibility.Hidden : Visibility.Visible;
                    case "Img":
                        // Img and Src use Collapsed and are inverses, so for "text" the Src editor
                        // takes the place of the Img editor.
                        return tx == "text" ? Visibility.Collapsed : Visibility.Visible;
                    case "Src":
                        return tx == "text" ? Visibility.Visible : Visibility.Collapsed;
                    case "RepeatY":
                        return tx == "text" ? Visibility.Hidden : Visibility.Visible;

                }
            }
            // Property names that no case matches also end here as Visible.
            return Visibility.Visible;

        }

        /// <summary>
        /// Visibility cannot be mapped back to a type name, so this throws.
        /// </summary>
        object System.Windows.Data.IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
