/*
 * Binding converters that turn range-tools chart state into values the view can draw or display.
 * They produce axis tick labels and margins, quadrant line offsets, scatter legend entries and
 * label spacing, a sampled fitted curve as line segments, a product-on-planogram flag, and grouped
 * product summary rows. Several converters read the selected document through MainWindow.SharedApp
 * each time they run, so their output depends on that document's source settings as well as on the
 * bound values. When the bound values have the wrong count or type, each converter returns an
 * empty or neutral value (an empty list or string, zero thickness, -1, 20 or false) instead of
 * throwing, and every ConvertBack throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Win32;
using SkiaSharp;
using Colors = System.Windows.Media.Colors;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Rectangle = System.Windows.Shapes.Rectangle;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DialogResult = System.Windows.Forms.DialogResult;
using Interaction = Microsoft.VisualBasic.Interaction;
using System.Reflection.Emit;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using LiveChartsCore.Defaults;
using System.Collections.ObjectModel;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using System.Windows.Automation;
using MathNet.Numerics.Distributions;
using System.Windows.Forms;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace Spanner2
{
    /// <summary>
    /// Builds the X axis tick labels from [min, step, max], with one label per step from min up to
    /// max inclusive. Each label is formatted according to the selected document's X source
    /// settings.
    /// </summary>
    public class RangeToolsXAxisItems : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 3)
            {
                // All three values must be finite doubles and the step must be positive, because a
                // zero or negative step would make the count below infinite or negative.
                if (values.All(v => v is double && double.IsFinite((double)v)) && (double)values[1] > 0)
                {
                    var Mn = (double)values[0];
                    var Mj = (double)values[1];
                    // Rounding absorbs floating-point drift in (max - min) / step, and the range
                    // then yields cnt + 1 labels. Example: min 0, step 2.5, max 10 gives cnt 4 and
                    // the values 0, 2.5, 5, 7.5 and 10.
                    var cnt = (int)Math.Round(((double)values[2] - Mn) / Mj);
                    var Lb = Enumerable.Range(0, cnt + 1).Select(i => Mn + i * Mj);
                    
                    // With no selected document, the raw values are shown with default double
                    // formatting.
                    if (MainWindow.SharedApp.SelectedDocument == null)
                        return Lb.Select(v => v.ToString()).ToList();
                    else if (MainWindow.SharedApp.SelectedDocument.RangeToolsXSource > 0)
                    {
                        // A positive X source formats each value by its plan position code. Codes
                        // 0–4 give a plain number, 5–7 go through
                        // DoubleMeasurementToPhysicalMeasurement with 1, 2 or 3, 8 gives a number
                        // with an " L" suffix, and any other code gives an empty label.
                        return Lb.Select(v =>
                        {
                            switch (MainWindow.SharedApp.SelectedDocument.RangeToolsXPlanPositionSource)
                            {
                                case 0:
                                case 1:
                                case 2:
                                case 3:
                                case 4:
                                    // Whole-number steps use N0 and fractional steps use N1, so a
                                    // step of 0.5 shows 0.5, 1.0 and 1.5 instead of whole numbers.
                                    // Both formats add culture group separators.
                                    return v.ToString(Mj % 1 == 0 ? "N0" : "N1");
                                case 5:
                                    return MainWindow.SharedApp.DoubleMeasurementToPhysicalMeasurement(v, 1);
                                case 6:
                                    return MainWindow.SharedApp.DoubleMeasurementToPhysicalMeasurement(v, 2);
                                case 7:
                                    return MainWindow.SharedApp.DoubleMeasurementToPhysicalMeasurement(v, 3);
                                case 8:
                                    return v.ToString(Mj % 1 == 0 ? "N0" : "N1") + " L";
                                default:
                                    return string.Empty;
                            }
                        }).ToList();
                    }
                    else
                    {
                        // A zero or negative X source uses the sales measure's selected number
                        // format when a measure is set, and otherwise default double formatting.
                        return MainWindow.SharedApp.SelectedDocument.rangeToolsXSalesMeasure == null ? Lb.Select(v => v.ToString()).ToList() : Lb.Select(v => MainWindow.SharedApp.SelectedDocument.rangeToolsXSalesMeasure.SelectedNumberFormat.ValueString(v)).ToList();
                    }
                }
            }

            return new List<string>();
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// Formats the Y axis maximum. The sales measure's number format is used only when a document
    /// is selected, its Y source is 0 and a Y sales measure is set; any other double gets its plain
    /// ToString, and a non-double gives an empty string.
    /// </summary>
    public class RangeToolsYMaxDescription : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double)
            {
                if (MainWindow.SharedApp.SelectedDocument != null)
                    if (MainWindow.SharedApp.SelectedDocument.RangeToolsYSource == 0)
                        if (MainWindow.SharedApp.SelectedDocument.rangeToolsYSalesMeasure != null)
                            return MainWindow.SharedApp.SelectedDocument.rangeToolsYSalesMeasure.SelectedNumberFormat.ValueString((double)value);

                return ((double)value).ToString();
            }
            else
                return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// Builds the Y axis tick labels top-down from [min, step, max]. The labels start one step
    /// below max and run down to min, so max itself gets no label here. Example: min 0, step 25,
    /// max 100 gives cnt 4 and the labels 75, 50, 25 and 0.
    /// </summary>
    public class RangeToolsYAxisItems : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 3)
            {
                if (values.All(v => v is double && double.IsFinite((double)v)) && (double)values[1] > 0)
                {
                    var Mn = (double)values[0];
                    var Mj = (double)values[1];
                    var Mx = (double)values[2];
                    var cnt = (int)Math.Round((Mx - Mn) / Mj);
                    // The range starts at 1, which skips max and produces exactly cnt values,
                    // ending at min when the span divides evenly.
                    var Lb = Enumerable.Range(1, cnt).Select(i => Mx - i * Mj);

                    if (MainWindow.SharedApp.SelectedDocument == null)
                        return Lb.Select(v => v.ToString()).ToList();
                    else if (MainWindow.SharedApp.SelectedDocument.RangeToolsYSource > 0)
                    {
                        return Lb.Select(v =>
                        {
                            // Uses the same code table as the X axis, read from the Y plan
                            // position source.
                            switch (MainWindow.SharedApp.SelectedDocument.RangeToolsYPlanPositionSource)
                            {
                                case 0:
                                case 1:
                                case 2:
                                case 3:
                                case 4:
                                    return v.ToString(Mj % 1 == 0 ? "N0" : "N1");
                                case 5:
                                    return MainWindow.SharedApp.DoubleMeasurementToPhysicalMeasurement(v, 1);
                                case 6:
                                    return MainWindow.SharedApp.DoubleMeasurementToPhysicalMeasurement(v, 2);
                                case 7:
                                    return MainWindow.SharedApp.DoubleMeasurementToPhysicalMeasurement(v, 3);
                                case 8:
                                    return v.ToString(Mj % 1 == 0 ? "N0" : "N1") + " L";
                                default:
                                    return string.Empty;
                            }
                        }).ToList();
                    }
                    else
                    {
                        // A zero or negative Y source uses the Y sales measure's number format
                        // when one is set.
                        return MainWindow.SharedApp.SelectedDocument.rangeToolsYSalesMeasure == null ? Lb.Select(v => v.ToString()).ToList() : Lb.Select(v => MainWindow.SharedApp.SelectedDocument.rangeToolsYSalesMeasure.SelectedNumberFormat.ValueString(v)).ToList();
                    }
                }
            }

            return new List<string>();
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// From [min, step, max, width], gives equal negative left and right margins of half a tick
    /// interval, which widens the element by one interval in total. Example: width 400, min 0, step
    /// 10, max 40 gives cnt 4 and margins of -50 on each side.
    /// </summary>
    public class RangeToolsXAxisMargin : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 4)
            {
                if (values.All(v => v is double && double.IsFinite((double)v)) && (double)values[1] > 0)
                {
                    double Mn = (double)values[0];
                    double Mj = (double)values[1];
                    double Mx = (double)values[2];
                    double X = (double)values[3];
                    // cnt stays a double because it is used only as the divisor for the interval
                    // width.
                    var cnt = Math.Round((Mx - Mn) / Mj);
                    var Lr = -0.5 * X / cnt;
                    return new Thickness(Lr, 0, Lr, 0);
                }
            }

            return new Thickness(0);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// Places a quadrant line: [value, min, max, panel size] gives the value's offset across the
    /// panel. With the parameter "Y" the offset runs up from the bottom.
    /// </summary>
    public class RangeToolsQuadrantPosition : System.Windows.Data.IMultiValueConverter
    {
        /// <summary>
        /// share is the value's fraction of the min–max span. For "Y" the share is flipped because
        /// screen coordinates grow downward. Example: value 25, min 0, max 100 and size 200 give
        /// 50, or 150 with "Y". The result is -1 when max is not above min or when any value is
        /// non-finite.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 4 && values.All(v => v is double && double.IsFinite((double)v)) && (double)values[2] > (double)values[1])
            {
                double share = ((double)values[0] - (double)values[1]) / ((double)values[2] - (double)values[1]);
                return (parameter as string == "Y" ? 1 - share : share) * (double)values[3];
            }
            return -1d;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// From [collection, index], returns the string at that index of an
    /// ObservableCollection&lt;string&gt;, or an empty string for any other pair of types. The
    /// index must lie inside the collection, because the indexer is called without a range check.
    /// </summary>
    public class CollectionIndex : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 2)
                if ((values[0] is ObservableCollection<string>) && values[1] is int)
                    return ((ObservableCollection<string>)values[0])[(int)values[1]];
                else
                    return string.Empty;
            else
                return string.Empty;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// From [list of tuples, panelWidth], returns 20 plus the largest panelWidth - (panelWidth -
    /// Item2) / Item1 over the tuples, never less than 20. An empty list gives 20. Example: width
    /// 300 and the tuple (1.5, 0) give 300 - 200 = 100, so the result is 120.
    /// </summary>
    public class RangeToolsScatterLabelSpacer : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The nested pattern matches fall through to the fallback of 20 when either value has
            // the wrong type.
            if (values.Length == 2)
                if (values[0] is List<Tuple<double, double>> tpls)
                    if (values[1] is double panelWidth)
                        return tpls.Count == 0 ? 20 : Math.Max(20, 20 + tpls.Max(tpl => panelWidth - ((panelWidth - tpl.Item2) / tpl.Item1)));

            return 20d;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// Builds legend entries of colour name and caption from [dop, dcc]. Note that dop is values[0]
    /// and dcc is values[1].
    /// </summary>
    public class RangeToolsScatterLegend : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 2 && values[0] is int && values[1] is int)
            {
                int dcc = (int)values[1];
                int dop = (int)values[0];

                // When dop is below 3, the legend has two entries (Red/None and Green/Some) but
                // only when dcc is 0; otherwise it is empty. When dop is 3 or more, the legend
                // always has Red/Fewer, Orange/Same and Green/More, and adds Silver "No
                // Planograms" when dcc is 0.
                if (dop < 3)
                    return dcc == 0 ?
                        new List<StringStringObj>()
                        {
                        new StringStringObj("Red", SpannerLanguage.None),
                        new StringStringObj("Green", SpannerLanguage.Some),
                        } :
                        new List<StringStringObj>();
                else
                    return dcc == 0 ?
                        new List<StringStringObj>()
                        {
                        new StringStringObj("Red", SpannerLanguage.Fewer),
                        new StringStringObj("Orange", SpannerLanguage.Same),
                        new StringStringObj("Green", SpannerLanguage.More),
                        new StringStringObj("Silver", SpannerLanguage.No + " " + SpannerLanguage.Planograms)
                        } :
                        new List<StringStringObj>()
                        {
                        new StringStringObj("Red", SpannerLanguage.Fewer),
                        new StringStringObj("Orange", SpannerLanguage.Same),
                        new StringStringObj("Green", SpannerLanguage.More)
                        };

            }
            return new List<StringStringObj>();
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// Samples a fitted curve from [(a, b, c), width, height] into 100 line segments, each given as
    /// (x1, y1, x2, y2) in panel pixels. The X and Y ranges come from the selected document.
    /// </summary>
    public class RangeToolsCurveFit : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (MainWindow.SharedApp.SelectedDocument != null)
                if (values.Length == 3)
                    if (values[0] is Tuple<double, double, double> abc)
                        if (values[1] is double panelWidth)
                            if (values[2] is double panelHeight)
                            {
                                // Min divided by max puts the start of each axis in units of that
                                // axis's maximum. xmx and ymx keep the raw maxima for scaling the
                                // curve.
                                var xmn = MainWindow.SharedApp.SelectedDocument.rangeToolsXMin / MainWindow.SharedApp.SelectedDocument.rangeToolsXMax;
                                var xmx = MainWindow.SharedApp.SelectedDocument.rangeToolsXMax;

                                var ymn = MainWindow.SharedApp.SelectedDocument.rangeToolsYMin / MainWindow.SharedApp.SelectedDocument.rangeToolsYMax;
                                var ymx = MainWindow.SharedApp.SelectedDocument.rangeToolsYMax;

                                // When a, b and c are all positive, y(t) = ymn + (a·t + b·t^c) /
                                // ymx for t = i/100, and each segment runs from t to t + 0.01 with
                                // x = xmn + t. Pixel Y is (1 - y)·height, so higher values draw
                                // higher on screen. Example: (0.5, 0.5, 2), ymx 1, ymn 0, xmn 0
                                // and a 100×100 panel give, at i = 50, y = 0.375 and the point
                                // (50, 62.5).
                                if (double.IsFinite(abc.Item1) && double.IsFinite(abc.Item2) && double.IsFinite(abc.Item3) && (abc.Item1 > 0) && (abc.Item2 > 0) && (abc.Item3 > 0))
                                    return Enumerable.Range(0, 100).Select(i => new Tuple<double, double, double, double>(xmn + i / 100.0, ymn + ((abc.Item1) * i / 100.0 + (abc.Item2) * Math.Pow(i / 100.0, abc.Item3)) / ymx, xmn + 0.01 + i / 100.0, ymn + ((abc.Item1) * (i + 1) / 100.0 + (abc.Item2) * Math.Pow((i + 1) / 100.0, abc.Item3)) / ymx)).Select(fn => new Tuple<double, double, double, double>(fn.Item1 * panelWidth, (1 - fn.Item2) * panelHeight, fn.Item3 * panelWidth, (1 - fn.Item4) * panelHeight)).ToList();
                                else if (double.IsFinite(abc.Item1) && double.IsFinite(abc.Item2) && double.IsFinite(abc.Item3) && (abc.Item1 > 0) && (abc.Item2 > 0) && (abc.Item3 == -1.234))
                                    return Enumerable.Range(0, 100).Select(i => new Tuple<double, double, double, double>(xmn + i / 100.0, ymn + (Math.Exp(xmx * (abc.Item1) * i / 100.0 + (abc.Item2))) / ymx, xmn + 0.01 + i / 100.0, ymn + (Math.Exp(xmx * (abc.Item1) * (i + 1) / 100.0 + (abc.Item2))) / ymx)).Select(fn => new Tuple<double, double, double, double>(fn.Item1 * panelWidth, (1 - fn.Item2) * panelHeight, fn.Item3 * panelWidth, (1 - fn.Item4) * panelHeight)).ToList();
                            }

            return new List<Tuple<double, double, double, double>>();
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// True when any of the product's positions lies on the given planogram, compared with ==.
    /// Three values are required, but only the first two are read.
    /// </summary>
    public class RangeToolsProductOnPlan : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 3)
                if (values[0] is PlanogramObj planogram)
                    if (values[1] is ProductObj product)
                        return product.Positions.Any(psn => psn.Planogram == planogram);

            return false;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// Turns a group of products into summary rows of three strings. Each row pairs a routine entry
    /// with this group's total and the overall list total at the same index.
    /// </summary>
    public class RangeToolsGroupedProductsItems : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is IEnumerable<ProductObj> vlu)
            {
                var product = vlu.FirstOrDefault();
                // The assortment group list is reached through the first product's Doc.App. An
                // empty group, or a missing list, total cell or totals, gives an empty typed list.
                if (product == null)
                    return Enumerable.Range(0, 0).Select(i => new StringStringStringObj(string.Empty, string.Empty, string.Empty)).ToList();
                else if (product.Doc.App.SelectedAssortmentGroupList == null || product.Doc.App.SelectedAssortmentGroupList.totalCell == null || product.Doc.App.SelectedAssortmentGroupList.totalCell.totals == null)
                    return Enumerable.Range(0, 0).Select(i => new StringStringStringObj(string.Empty, string.Empty, string.Empty)).ToList();
                else
                {
                    // GetData loads the given products into a new cell for the selected group
                    // list, and MakeTotals then runs to fill the cell's totals that are read
                    // below.
                    AssortmentCellObj assortmentCell = new AssortmentCellObj(product.Doc.App.SelectedAssortmentGroupList);
                    assortmentCell.GetData(vlu);
                    assortmentCell.MakeTotals();
                    var lst = new List<StringStringStringObj>();
                    // Stopping at the shortest of the three lists keeps every index valid when
                    // their lengths differ.
                    for (int i = 0; i < Math.Min(Math.Min(assortmentCell.AssortmentProductList.totalCell.totals.Count, assortmentCell.totals.Count), assortmentCell.AssortmentProductList.routine.Count); i++)
                        lst.Add(assortmentCell.DisplayItem(assortmentCell.AssortmentProductList.routine[i], assortmentCell.totals[i], assortmentCell.AssortmentProductList.totalCell.totals[i]));
                    return lst;
                }
            }

            return Enumerable.Range(0, 0).Select(i => new StringStringStringObj(string.Empty, string.Empty, string.Empty)).ToList();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
