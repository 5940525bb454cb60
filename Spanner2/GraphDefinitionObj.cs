/*
 * Holds one chart's display settings and raises a change notification from its setters. When this
 * object is the application's selected graph, the setters also push the new value onto the live
 * chart: the title visual, the first X axis, the Y axis placed at Start, and two rectangular
 * sections tagged "X" and "Y" that draw the axis lines. Negative sizes are clamped or ignored, and
 * a size of zero removes the matching paint or section. The cross-at setters normalise free text
 * that XCrossAtValue later resolves against the data rows, and both the axis-size and cross-at
 * setters use that value to place the X line.
 */
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

using SKPoint = SkiaSharp.SKPoint;
using SKColor = SkiaSharp.SKColor;
using LiveChartsCore.Drawing;
using LiveChartsCore.Geo;
using SkiaSharp;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.VisualElements;
using static Spanner2.MainWindow;
using Microsoft.VisualBasic;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.Drawing;

namespace Spanner2
{
    public partial class GraphDefinitionObj : INotifyPropertyChanged
    {
        private string name;

        private string title, xTitle, yTitle;

        private float xGridSize;

        private bool xBoldLabel, yBoldLabel;
        /// <summary>
        /// Title visual whose padding the TitlePaddingSize setter changes in place instead of
        /// rebuilding it.
        /// </summary>
        private LiveChartsCore.SkiaSharpView.VisualElements.LabelVisual chartTitle;
        private string filters, buttons, sort, displayCriteria;
        private ZoomAndPanMode zoomAndPan;
        private DrawMarginFrame drawMarginFrame;
        private double? xMin, xStep, xMax, yMin, yStep, yMax;
        private double leftMargin, chartWidth, topMargin, chartHeight;
        private double scrollMin, scrollMax, scrollWidth, scrollValue;
        private Visibility scrollVisibility;
        private double yScrollMin, yScrollMax, yScrollWidth, yScrollValue;
        private Visibility yScrollVisibility;
        /// <summary>
        /// Chart rows. XCrossAtValue reads each row's Item3 as numbers indexed by item position, so
        /// column i holds the value for Items[i].
        /// </summary>
        public List<(string, List<object>, List<double>)> data;
        private GraphItemObj selectedItem;
        public Dictionary<string, int> rowViewIndex;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged when a handler is attached and does nothing otherwise. Called
        /// without an argument, it receives the calling member's name from the compiler, though the
        /// setters here pass their names explicitly.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Lets code outside the class raise the notification for any named property.
        /// </summary>
        public void CallPropertyChanged(string propertyName) { NotifyPropertyChanged(propertyName); }

        public string Name
        {
            // A null or empty name reads back as an empty string, so callers and bindings never
            // get null.
            get { if (!string.IsNullOrEmpty(name)) return name; else return string.Empty; }
            set { name = value; NotifyPropertyChanged("Name"); }
        }
        public string Title
        {
            get { if (!string.IsNullOrEmpty(title)) return title; else return string.Empty; }
            set
            {
                 title = value;
                NotifyPropertyChanged("Title");
                // The title visual is rebuilt only while this graph is the selected one, and the
                // text goes through LanguageSubstitution first. For any other graph only the
                // stored text changes.
                if (SharedApp != null && SharedApp.SelectedGraph != null && SharedApp.SelectedGraph == this)
                    ChartTitle = MakeTitle(SharedApp.LanguageSubstitution(Title), TitleTextColour, titleTextSize, boldTitle, titlePaddingSize); 
            }
        }
        public string XTitle
        {
            get { if (!string.IsNullOrEmpty(xTitle)) return xTitle; else return string.Empty; }
            set
            {
                xTitle = value; 
                NotifyPropertyChanged("XTitle");
                // Only the first X axis receives the translated title.
                if (SharedApp != null && SharedApp.SelectedGraph != null && SharedApp.SelectedGraph == this &&
                        SharedApp.SelectedGraph.XAxes.Count > 0)
                    SharedApp.SelectedGraph.XAxes[0].Name = SharedApp.LanguageSubstitution(xTitle);
            }
        }
        public string YTitle
        {
            get { if (!string.IsNullOrEmpty(yTitle)) return yTitle; else return string.Empty; }
            set
            {
                yTitle = value;
                NotifyPropertyChanged("YTitle");
                if (SharedApp != null && SharedApp.SelectedGraph != null && SharedApp.SelectedGraph == this &&
                    SharedApp.SelectedGraph.YAxes.Count > 0)
                {
                    // The Y title goes to the first Y axis positioned at Start rather than
                    // YAxes[0], so an axis placed at End keeps its own name. If no axis is at
                    // Start, nothing on the chart changes.
                    ICartesianAxis firstAxis = SharedApp.SelectedGraph.YAxes.FirstOrDefault(y => y.Position == AxisPosition.Start);
                    if (firstAxis != null)
                        firstAxis.Name = SharedApp.LanguageSubstitution(yTitle);
                }
            }
        }

        public double TitlePaddingSize
        {
            get { return titlePaddingSize; }
            set
            {
                // Negative padding becomes 0. The existing title visual is adjusted in place, and
                // only if one has already been made. Unlike the other setters, no notification is
                // raised here.
                titlePaddingSize = Math.Max(0, value);
                if (SharedApp != null && SharedApp.SelectedGraph != null && SharedApp.SelectedGraph == this && chartTitle != null)
                {
                    chartTitle.Padding = new LiveChartsCore.Drawing.Padding(titlePaddingSize);
                }
            }
        }

        public float TitleTextSize
        {
            get { return titleTextSize; }
            set
            {
                // A negative size is ignored and the previous size kept. Setting -3 when the size
                // is 14 leaves 14, and the notification and title rebuild still run. The X sizes
                // instead clamp -3 to 0.
                if (value >= 0)
                    titleTextSize = value;
                NotifyPropertyChanged("TitleTextSize");
                if (SharedApp != null && SharedApp.SelectedGraph != null && SharedApp.SelectedGraph == this)
                    ChartTitle = MakeTitle(SharedApp.LanguageSubstitution(Title), TitleTextColour, titleTextSize, boldTitle, titlePaddingSize);
            }
        }
        public float XTitleTextSize
        {
            get { return xTitleTextSize; }
            set
            {
                // Negative input is clamped, so -3 is stored as 0 and pushed to the first X axis
                // as its name size.
                xTitleTextSize = Math.Max(0, value);
                NotifyPropertyChanged("XTitleTextSize");
                if (SharedApp != null && SharedApp.SelectedGraph != null && SharedApp.SelectedGraph == this &&
                        SharedApp.SelectedGraph.XAxes.Count > 0)
                    SharedApp.SelectedGraph.XAxes[0].NameTextSize = xTitleTextSize;
            }
        }
        public float XLabelTextSize
        {
            get { return xLabelTextSize; }
            set
            {
                xLabelTextSize = Math.Max(0, value);
                NotifyPropertyChanged("XLabelTextSize");
                if (SharedApp != null && SharedApp.SelectedGraph != null && SharedApp.SelectedGraph == this &&
                        SharedApp.SelectedGraph.XAxes.Count > 0)
                    SharedApp.SelectedGraph.XAxes[0].TextSize = xLabelTextSize;
            }
        }
        public float XTickSize
        {
            get { return xTickSize; }
            set
            {
                // A tick size of 0 sets TicksPaint to null, hiding the ticks, instead of building
                // a zero-width paint. Any positive size builds a new paint from the stored tick
                // colour.
                xTickSize = Math.Max(0, value);
                NotifyPropertyChanged("XTickSize");
                if (SharedApp != null && SharedApp.SelectedGraph != null && SharedApp.SelectedGraph == this &&
                        SharedApp.SelectedGraph.XAxes.Count > 0)
                    SharedApp.SelectedGraph.XAxes[0].TicksPaint = xTickSize <= 0 ? null : SKSolidColorPaint(xTickColour, xTickSize);
            }
        }
        public float YTickSize
        {
            get { return yTickSize; }
            set
            {
                yTickSize = Math.Max(0, value);
                NotifyPropertyChanged("YTickSize");
                if (SharedApp != null && SharedApp.SelectedGraph != null && SharedApp.SelectedGraph == this &&
                    SharedApp.SelectedGraph.YAxes.Count > 0)
                {
                    // Same axis choice as the Y title: the first Y axis at Start, or none.
                    ICartesianAxis firstAxis = SharedApp.SelectedGraph.YAxes.FirstOrDefault(y => y.Position == AxisPosition.Start);
                    if (firstAxis != null)
                        firstAxis.TicksPaint = yTickSize <= 0 ? null : SKSolidColorPaint(yTickColour, yTickSize);
                }
            }
        }
        public float XGridSize
        {
            get { return xGridSize; }
            set
            {
                xGridSize = Math.Max(0, value);
                NotifyPropertyChanged("XGridSize");
                if (SharedApp != null && SharedApp.SelectedGraph != null && SharedApp.SelectedGraph == this &&
                                                                    SharedApp.SelectedGraph.XAxes.Count > 0)
                    SharedApp.SelectedGraph.XAxes[0].SeparatorsPaint = xGridSize <= 0 ? null : SKSolidColorPaint(xGridColour, xGridSize);
            }
        }
        public float YGridSize
        {
            get { return yGridSize; }
            set
            {
                yGridSize = Math.Max(0, value);
                NotifyPropertyChanged("YGridSize");
                if (SharedApp != null && SharedApp.SelectedGraph != null && SharedApp.SelectedGraph == this &&
                    SharedApp.SelectedGraph.YAxes.Count > 0)
                {
                    ICartesianAxis firstAxis = SharedApp.SelectedGraph.YAxes.FirstOrDefault(y => y.Position == AxisPosition.Start);
                    if (firstAxis != null)
                        firstAxis.SeparatorsPaint = yGridSize <= 0 ? null : SKSolidColorPaint(yGridColour, yGridSize);
                }
            }
        }

        public float XAxisSize
        {
            get { return xAxisSize; }
            set
            {
                // The X axis line is a horizontal rectangular section whose Yi and Yj both equal
                // XCrossAtValue. It is found again by its string tag "X", which the XCrossAt
                // setter also uses to move it.
                xAxisSize = Math.Max(0, value);
                NotifyPropertyChanged("XAxisSize");
                if (SharedApp != null && SharedApp.SelectedGraph != null && SharedApp.SelectedGraph == this)
                {
                    // Only the first section tagged "X" is managed, and sections with a non-string
                    // tag are skipped by the type test before the cast.
                    RectangularSection rs = SharedApp.SelectedGraph.Sections.FirstOrDefault(rs => rs.Tag is string && (string)rs.Tag == "X");
                    // Three cases. With no section, a positive size adds one. With a section and
                    // size 0, the section is removed. Otherwise only the stroke thickness changes,
                    // keeping the colour chosen when the section was made.
                    if (rs == null)
                    {
                        if (xAxisSize>0)
                            SharedApp.SelectedGraph.Sections.Add(
                                new RectangularSection() { Yi = XCrossAtValue(), Yj = XCrossAtValue(), 
                                    Stroke = SKSolidColorPaint(xAxisColour, xAxisSize), Tag = "X"});
                    }
                    else
                    {
                        if (xAxisSize == 0)
                            SharedApp.SelectedGraph.Sections.Remove(rs);
                        else
                            if (rs.Stroke != null)
                                rs.Stroke.StrokeThickness = xAxisSize;
                    }
                }
            }
        }
        public float YAxisSize
        {
            get { return yAxisSize; }
            set
            {
                // Same rules as XAxisSize, but the line is vertical: Xi and Xj both equal
                // YCrossAtValue, under the tag "Y".
                yAxisSize = Math.Max(0, value);
                NotifyPropertyChanged("YAxisSize");
                if (SharedApp != null && SharedApp.SelectedGraph != null && SharedApp.SelectedGraph == this)
                {
                    RectangularSection rs = SharedApp.SelectedGraph.Sections.FirstOrDefault(rs => rs.Tag is string && (string)rs.Tag == "Y");
                    if (rs == null)
                    {
                        // Size 0 with no section adds nothing, so zero always means no Y axis
                        // line.
                        if (yAxisSize > 0)
                            SharedApp.SelectedGraph.Sections.Add(
                                new RectangularSection()
                                {
                                    Xi = YCrossAtValue(),
                                    Xj = YCrossAtValue(),
                                    Stroke = SKSolidColorPaint(yAxisColour, yAxisSize),
                                    Tag = "Y"
                                });
                    }
                    else
                    {
                        // An existing line with no stroke paint keeps its section but gets no
                        // thickness change.
                        if (yAxisSize == 0)
                            SharedApp.SelectedGraph.Sections.Remove(rs);
                        else
                            if (rs.Stroke != null)
                            rs.Stroke.StrokeThickness = yAxisSize;
                    }
                }
            }
        }
        public float YTitleTextSize
        {
            get { return yTitleTextSize; }
            set
            {
                // Negative values are ignored rather than clamped, as with TitleTextSize, while
                // the notification still fires.
                if (value >= 0)
                    yTitleTextSize = value;
                NotifyPropertyChanged("YTitleTextSize");
                if (SharedApp != null && SharedApp.SelectedGraph != null && SharedApp.SelectedGraph == this &&
                    SharedApp.SelectedGraph.YAxes.Count > 0)
                {
                    ICartesianAxis firstAxis = SharedApp.SelectedGraph.YAxes.FirstOrDefault(y => y.Position == AxisPosition.Start);
                    if (firstAxis != null)
                        firstAxis.NameTextSize = yTitleTextSize;
                }
            }
        }
        public float YLabelTextSize
        {
            get { return yLabelTextSize; }
            set
            {
                // Same negative-value rule. The new size reaches only the Start-positioned Y axis.
                if (value >= 0)
                    yLabelTextSize = value;
                NotifyPropertyChanged("YLabelTextSize");
                if (SharedApp != null && SharedApp.SelectedGraph != null  && SharedApp.SelectedGraph == this &&
                    SharedApp.SelectedGraph.YAxes.Count > 0)
                {
                    ICartesianAxis firstAxis = SharedApp.SelectedGraph.YAxes.FirstOrDefault(y => y.Position == AxisPosition.Start);
                    if (firstAxis != null)
                        firstAxis.TextSize = yLabelTextSize;
                }
            }
        }

        public string XCrossAt
        {
            get { return xCrossAt; }
            set
            {
                // Keywords are matched by prefix, ignoring case. "maximum 2" is stored as "Max 2"
                // and "AVE" as "Ave". "sum x" becomes "Sum" because the index does not parse, and
                // "min -1" becomes "Min" because negative indices are dropped. Any other text has
                // its "=" signs removed and is parsed as an invariant number, so " =1e3" becomes
                // "=1000". Unparsable text, including leading spaces before a keyword, becomes
                // "Zero".
                if (value.StartsWith("min", StringComparison.OrdinalIgnoreCase) ||
                    value.StartsWith("max", StringComparison.OrdinalIgnoreCase) ||
                    value.StartsWith("ave", StringComparison.OrdinalIgnoreCase) ||
                    value.StartsWith("sum", StringComparison.OrdinalIgnoreCase))
                {
                    // Empty entries are dropped so that repeated spaces still leave the index in
                    // parts[1]. For example, "Max  2" splits to Max, empty, 2 and filters to Max,
                    // 2.
                    List<string> parts = value.Split(" ").Where(s => !string.IsNullOrEmpty(s)).ToList();
                    // I want to save the values with controlled capitlaization
                    if (parts[0].StartsWith("min", StringComparison.OrdinalIgnoreCase))
                        parts[0] = "Min";
                    // The checks run in sequence, but once parts[0] holds a canonical keyword it
                    // matches no other prefix, so only one rewrite takes effect.
                    if (parts[0].StartsWith("max", StringComparison.OrdinalIgnoreCase))
                        parts[0] = "Max";
                    if (parts[0].StartsWith("ave", StringComparison.OrdinalIgnoreCase))
                        parts[0] = "Ave";
                    if (parts[0].StartsWith("sum", StringComparison.OrdinalIgnoreCase))
                        parts[0] = "Sum";
                    // -1 stands for no column index and survives when the second word is missing,
                    // not an integer, or negative.
                    int indx = -1;
                    if (parts.Count > 1 && int.TryParse(parts[1], out int parsed))
                        indx = parsed;
                    if (indx < 0)
                        xCrossAt = parts[0];
                    else
                        xCrossAt = parts[0] + " " + indx.ToString();
                }
                else
                    if (double.TryParse(value.Replace("=", string.Empty), System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double atValue))
                        xCrossAt = "=" + atValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    else
                        xCrossAt = "Zero";
                // After normalising, an existing X axis line is moved to the newly resolved value.
                // The notification is raised only after the chart has been updated.
                if (SharedApp != null && SharedApp.SelectedGraph != null && SharedApp.SelectedGraph == this)
                {
                    RectangularSection rs = SharedApp.SelectedGraph.Sections.FirstOrDefault(rs => rs.Tag is string && (string)rs.Tag == "X");
                    if (rs != null)
                    {
                        double val = XCrossAtValue();
                        rs.Yi = rs.Yj = val;
                    }
                }
                NotifyPropertyChanged("XCrossAt");
            }
        }

        public string YCrossAt
        {
            get { return yCrossAt; }
            set
            {
                // Parsing matches XCrossAt exactly and yields the same canonical forms: keyword,
                // keyword plus index, "=" number, or "Zero".
                if (value.StartsWith("min", StringComparison.OrdinalIgnoreCase) ||
                    value.StartsWith("max", StringComparison.OrdinalIgnoreCase) ||
                    value.StartsWith("ave", StringComparison.OrdinalIgnoreCase) ||
                    value.StartsWith("sum", StringComparison.OrdinalIgnoreCase))
                {
                    List<string> parts = value.Split(" ").Where(s => !string.IsNullOrEmpty(s)).ToList();
                    // I want to save the values with controlled capitlaization
                    if (parts[0].StartsWith("min", StringComparison.OrdinalIgnoreCase))
                        parts[0] = "Min";
                    if (parts[0].StartsWith("max", StringComparison.OrdinalIgnoreCase))
                        parts[0] = "Max";
                    if (parts[0].StartsWith("ave", StringComparison.OrdinalIgnoreCase))
                        parts[0] = "Ave";
                    if (parts[0].StartsWith("sum", StringComparison.OrdinalIgnoreCase))
                        parts[0] = "Sum";
                    int indx = -1;
                    if (parts.Count > 1 && int.TryParse(parts[1], out int parsed))
                        indx = parsed;
                    if (indx < 0)
                        yCrossAt = parts[0];
                    else
                        yCrossAt = parts[0] + " " + indx.ToString();
                }
                else
                    if (double.TryParse(value.Replace("=", string.Empty), System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double atValue))
                    yCrossAt = "=" + atValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                else
                    yCrossAt = "Zero";
                // An existing vertical "Y" section is shifted so that both its Xi and Xj sit at
                // the resolved YCrossAt value.
                if (SharedApp != null && SharedApp.SelectedGraph != null && SharedApp.SelectedGraph == this)
                {
                    RectangularSection rs = SharedApp.SelectedGraph.Sections.FirstOrDefault(rs => rs.Tag is string && (string)rs.Tag == "Y");
                    if (rs != null)
                    {
                        double val = YCrossAtValue();
                        rs.Xi = rs.Xj = val;
                    }
                }
                NotifyPropertyChanged("YCrossAt");
            }
        }

        /// <summary>
        /// Turns the stored XCrossAt text into the Y coordinate where the horizontal X axis line is
        /// drawn.
        /// </summary>
        public double XCrossAtValue()
        {
            // The "=" form was written with invariant formatting by the setter, so it is read back
            // with the same culture.
            if (xCrossAt.StartsWith("="))
            {
                return Convert.ToDouble(xCrossAt.Substring(1), System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (xCrossAt == "Zero" || data == null || data.Count == 0)
            {
                // For "Zero", or when there are no rows, the result is 0 if any item is on the Y
                // axis, and -0.5 otherwise.
                if (Items.Any(itm => itm.Axis == GraphItemObj.AxisType.Y))
                    return 0;
                return -0.5;
            }
            else
            {
                double[] dts;
                if (xCrossAt.Contains(" "))
                {
                    // For "Max 2" only column 2 of each row is used. An index outside the first
                    // row's column count returns 0 without aggregating.
                    int indx = Convert.ToInt32(xCrossAt.Split(" ")[1]);
                    if (indx < 0 || indx >= data[0].Item3.Count)
                        return 0;
                    // Non-finite entries such as NaN or infinity are skipped before aggregating.
                    dts = data.Select(d => d.Item3[indx]).Where(d => double.IsFinite(d)).ToArray();
                }
                else
                {   // Get all of the Y-axis columns
                    // Without an index, every column whose item sits on the Y axis is pooled. Rows
                    // [1, NaN] and [4, 2], with both items on Y, give 1, 4 and 2, so Min is 1, Max
                    // is 4, Ave is 7/3 and Sum is 7.
                    int[] indices = Items.Where(itm => itm.Axis == GraphItemObj.AxisType.Y).Select(itm=>Items.IndexOf(itm)).ToArray();
                    dts = data.SelectMany(d => indices.Select(i => d.Item3[i])).Where(d => double.IsFinite(d)).ToArray();
                }
                // An empty pool returns 0, which also keeps Min, Max and Average from throwing on
                // an empty sequence.
                if (dts.Count() == 0)
                    return 0;
                // The comparison here is case-sensitive, so it depends on the setter having stored
                // the keyword with its canonical capitalisation.
                if (xCrossAt.StartsWith("Min"))
                    return dts.Min();
                else if (xCrossAt.StartsWith("Max"))
                    return dts.Max();
                else if (xCrossAt.StartsWith("Ave"))
                    return dts.Average();
                else if (xCrossAt.StartsWith("Sum"))
                    return dts.Sum();
                else
                    return 0;
            }
        }
    }
}
