/*
 * Turns colour strings into SkiaSharp paints and applies graph styling changes to the live chart.
 * It also works out where the Y axis line crosses, maps data-type names to list indices and builds
 * the custom button list. Most setters follow the same order. They store the raw backing field,
 * raise a property-changed notification, and then rebuild a paint only when
 * `MainWindow.SharedApp.SelectedGraph` is this object. X-axis paints go to `XAxes[0]`, and Y-axis
 * paints go to the first Y axis positioned at Start. Axis lines are separate `RectangularSection`
 * entries tagged "X" or "Y" in `Sections`. They are added, restyled or removed as the colour and
 * size settings change.
 */
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.VisualElements;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;

namespace Spanner2
{
    public partial class GraphDefinitionObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the data value where the Y axis line is drawn, based on the `yCrossAt` text.
        /// "=n" gives a literal, "Zero" or missing data gives a fixed value, and "Min", "Max",
        /// "Ave" or "Sum" aggregates finite values. An optional second token selects a single
        /// column. For example, "Max 2" with rows whose `Item3[2]` values are 3, NaN and 7 keeps 3
        /// and 7 and returns 7. A plain "Ave" averages every Y-axis item column across all rows.
        /// </summary>
        public double YCrossAtValue()
        {
            if (yCrossAt.StartsWith("="))
            {
                return Convert.ToDouble(yCrossAt[1..], System.Globalization.CultureInfo.InvariantCulture);
            }
            // This check must come before any indexing into `data[0]`, because with no rows there
            // is nothing to aggregate.
            if (yCrossAt == "Zero" || data == null || data.Count == 0)
            {
                // Returns 0.0 when any item sits on the X axis, and -0.5 otherwise.
                if (Items.Any(itm => itm.Axis == GraphItemObj.AxisType.X)) { return 0.0; }
                else { return -0.5; }
            }
            double[] doubles;
            if (yCrossAt.Contains(' '))
            {
                // Takes the second space-separated token as a column index into each row's
                // `Item3`. For "Sum 1" the index is 1. A non-integer token makes `Convert.ToInt32`
                // throw.
                int index = Convert.ToInt32(yCrossAt.Split(' ')[1]);
                // The index is checked against the first row only. Out-of-range indexes give 0.0
                // instead of an exception.
                if (index < 0 || index >= data[0].Item3.Count) { return 0.0; }
                // NaN and infinite values are dropped so they cannot poison `Min`, `Max`,
                // `Average` or `Sum`.
                doubles = [.. data.Select(d => d.Item3[index]).Where(d => double.IsFinite(d))];
            }
            else
            {
                // Collects the positions within `Items` of all Y-axis items. These positions are
                // used directly as column indexes into each row's `Item3`, so the columns are
                // taken to follow `Items` order.
                int[] indices = [.. Items.Where(itm => itm.Axis == GraphItemObj.AxisType.Y).Select(itm => Items.IndexOf(itm))];
                doubles = [.. data.SelectMany(d => indices.Select(i => d.Item3[i])).Where(d => double.IsFinite(d))];
            }
            // `Min`, `Max` and `Average` throw on an empty sequence. When nothing finite remains,
            // or no item is on the Y axis, this returns 0.0 instead.
            if (doubles.Length == 0) { return 0.0; }
            if (yCrossAt.StartsWith("Min")) { return doubles.Min(); }
            if (yCrossAt.StartsWith("Max")) { return doubles.Max(); }
            if (yCrossAt.StartsWith("Ave")) { return doubles.Average(); }
            if (yCrossAt.StartsWith("Sum")) { return doubles.Sum(); }
            // A prefix other than Min, Max, Ave or Sum, with no "=" form, falls through to 0.0.
            return 0.0;
        }
        /// <summary>
        /// Normalises a colour name or hex string through the WPF `ColorConverter` into
        /// `Color.ToString()` form. For example, "Red" becomes "#FFFF0000". Null, empty or
        /// unparsable input gives "Black", so getters never hand out an invalid colour.
        /// </summary>
        public string ColourOrBlack(string colour)
        {
            if (string.IsNullOrEmpty(colour)) { return "Black"; }
            try
            {
                Color color = (Color)ColorConverter.ConvertFromString(colour);
                return color.ToString();
            }
            catch
            {
                return "Black";
            }
        }
        /// <summary>
        /// The getter returns the normalised colour, while the setter keeps the raw text so the
        /// user's input is stored unchanged.
        /// </summary>
        public string TitleTextColour
        {
            get { return ColourOrBlack(titleTextColour); }
            set
            {
                titleTextColour = value;
                NotifyPropertyChanged("TitleTextColour");
                // Rebuilds the chart title only for a non-empty value and only when this graph is
                // the one on screen. Passing `TitleTextColour` rather than `value` hands
                // `MakeTitle` the normalised form.
                if (!string.IsNullOrEmpty(value) && MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null && MainWindow.SharedApp.SelectedGraph == this)
                {
                    ChartTitle = MakeTitle(MainWindow.SharedApp.LanguageSubstitution(Title), TitleTextColour, titleTextSize, boldTitle, titlePaddingSize);
                }
            }
        }
        public string XTitleTextColour
        {
            get { return ColourOrBlack(xTitleTextColour); }
            set
            {
                xTitleTextColour = value;
                NotifyPropertyChanged("XTitleTextColour");
                if (!string.IsNullOrEmpty(value) && MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null && MainWindow.SharedApp.SelectedGraph == this && MainWindow.SharedApp.SelectedGraph.XAxes.Count > 0)
                {
                    // Only the first X axis is restyled. The bold flag is kept, so a colour change
                    // does not drop bold.
                    MainWindow.SharedApp.SelectedGraph.XAxes[0].NamePaint = SKSolidColorPaint(value, xBoldTitle);
                }
            }
        }
        public string XLabelTextColour
        {
            get { return ColourOrBlack(xLabelTextColour); }
            set
            {
                xLabelTextColour = value;
                NotifyPropertyChanged("XLabelTextColour");
                if (!string.IsNullOrEmpty(value) && MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null && MainWindow.SharedApp.SelectedGraph == this && MainWindow.SharedApp.SelectedGraph.XAxes.Count > 0)
                {
                    // Rebuilds the label paint from the new colour and the current `xBoldLabel`
                    // flag.
                    MainWindow.SharedApp.SelectedGraph.XAxes[0].LabelsPaint = SKSolidColorPaint(value, xBoldLabel);
                }
            }
        }
        public string XTickColour
        {
            get { return ColourOrBlack(xTickColour); }
            set
            {
                xTickColour = value;
                NotifyPropertyChanged("XTickColour");
                if (!string.IsNullOrEmpty(value) && MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null && MainWindow.SharedApp.SelectedGraph == this && MainWindow.SharedApp.SelectedGraph.XAxes.Count > 0)
                {
                    // A tick size of zero or less sets the paint to null, which hides the ticks.
                    // Otherwise the size becomes the stroke thickness.
                    MainWindow.SharedApp.SelectedGraph.XAxes[0].TicksPaint = xTickSize <= 0 ? null : SKSolidColorPaint(value, xTickSize);
                }
            }
        }
        public string YTickColour
        {
            get { return ColourOrBlack(yTickColour); }
            set
            {
                yTickColour = value;
                NotifyPropertyChanged("YTickColour");
                if (!string.IsNullOrEmpty(value) && MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null && MainWindow.SharedApp.SelectedGraph == this && MainWindow.SharedApp.SelectedGraph.YAxes.Count > 0)
                {
                    // Y-axis styling targets the first axis at the Start position. If there is no
                    // such axis, nothing on the chart changes even though the field is stored.
                    var axis = MainWindow.SharedApp.SelectedGraph.YAxes.FirstOrDefault(y => y.Position == LiveChartsCore.Measure.AxisPosition.Start);
                    if (axis != null)
                    {
                        // `yTickColour` already holds `value` here, so this matches the X-axis
                        // case.
                        axis.TicksPaint = yTickSize <= 0 ? null : SKSolidColorPaint(yTickColour, yTickSize);
                    }
                }
            }
        }
        public string XGridColour
        {
            get { return ColourOrBlack(xGridColour); }
            set
            {
                xGridColour = value;
                NotifyPropertyChanged("XGridColour");
                if (!string.IsNullOrEmpty(value) && MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null && MainWindow.SharedApp.SelectedGraph == this && MainWindow.SharedApp.SelectedGraph.XAxes.Count > 0)
                {
                    // A grid size of zero or less removes the separator lines. Otherwise the size
                    // is their thickness.
                    MainWindow.SharedApp.SelectedGraph.XAxes[0].SeparatorsPaint = xGridSize <= 0 ? null : SKSolidColorPaint(value, xGridSize);
                }
            }
        }
        public string YGridColour
        {
            get { return ColourOrBlack(yGridColour); }
            set
            {
                yGridColour = value;
                NotifyPropertyChanged("YGridColour");
                if (!string.IsNullOrEmpty(value) && MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null && MainWindow.SharedApp.SelectedGraph == this && MainWindow.SharedApp.SelectedGraph.YAxes.Count > 0)
                {
                    var axis = MainWindow.SharedApp.SelectedGraph.YAxes.FirstOrDefault(y => y.Position == LiveChartsCore.Measure.AxisPosition.Start);
                    if (axis != null)
                    {
                        // Mirrors the X grid case for the Start-positioned Y axis.
                        axis.SeparatorsPaint = yGridSize <= 0 ? null : SKSolidColorPaint(yGridColour, yGridSize);
                    }
                }
            }
        }
        /// <summary>
        /// The X axis line is not an axis paint. It is a zero-height section tagged "X", found
        /// again later by that tag.
        /// </summary>
        public string XAxisColour
        {
            get { return ColourOrBlack(xAxisColour); }
            set
            {
                xAxisColour = value;
                NotifyPropertyChanged("XAxisColour");
                if (!string.IsNullOrEmpty(value) && MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null && MainWindow.SharedApp.SelectedGraph == this && MainWindow.SharedApp.SelectedGraph.XAxes.Count > 0)
                {
                    // Finds the existing X axis line by its "X" tag so it is updated in place
                    // rather than duplicated.
                    var rSection = MainWindow.SharedApp.SelectedGraph.Sections.FirstOrDefault(rs => rs.Tag is string && (string)rs.Tag == "X");
                    if (rSection == null)
                    {
                        // A missing line is created only when the size is positive. Setting `Yi`
                        // and `Yj` to the same `XCrossAtValue()` gives a horizontal line at that
                        // data value.
                        if (xAxisSize > 0)
                        { MainWindow.SharedApp.SelectedGraph.Sections.Add(new RectangularSection { Yi = XCrossAtValue(), Yj = XCrossAtValue(), Stroke = SKSolidColorPaint(xAxisColour, xAxisSize), Tag = "X" }); }
                    }
                    else
                    {
                        // A size of exactly zero deletes the line. Any other size restyles the
                        // existing stroke.
                        if(xAxisSize == 0) 
                        { MainWindow.SharedApp.SelectedGraph.Sections.Remove(rSection); }
                        else { rSection.Stroke = SKSolidColorPaint(xAxisColour, xAxisSize); }
                    }
                }
            }
        }
        /// <summary>
        /// Same pattern as `XAxisColour`, but with a zero-width section tagged "Y".
        /// </summary>
        public string YAxisColour
        {
            get { return ColourOrBlack(yAxisColour); }
            set
            {
                yAxisColour = value;
                NotifyPropertyChanged("YAxisColour");
                if (!string.IsNullOrEmpty(value) && MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null && MainWindow.SharedApp.SelectedGraph == this && MainWindow.SharedApp.SelectedGraph.YAxes.Count > 0)
                {
                    var rSection = MainWindow.SharedApp.SelectedGraph.Sections.FirstOrDefault(rs => rs.Tag is string && (string)rs.Tag == "Y");
                    if (rSection == null)
                    {
                        // `Xi` and `Xj` both take `YCrossAtValue()`, so the line is vertical at
                        // the computed crossing point.
                        if (yAxisSize > 0)
                        { MainWindow.SharedApp.SelectedGraph.Sections.Add(new RectangularSection { Xi = YCrossAtValue(), Xj = YCrossAtValue(), Stroke = SKSolidColorPaint(yAxisColour, yAxisSize), Tag = "Y" }); }
                    }
                    else
                    {
                        if(yAxisSize == 0)
                        { MainWindow.SharedApp.SelectedGraph.Sections.Remove(rSection); }
                        else { rSection.Stroke = SKSolidColorPaint(yAxisColour, yAxisSize); }
                    }
                }
            }
        }
        public string YTitleTextColour
        {
            get { return ColourOrBlack(yTitleTextColour); }
            set
            {
                yTitleTextColour = value;
                NotifyPropertyChanged("YTitleTextColour");
                if (!string.IsNullOrEmpty(value) && MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null && MainWindow.SharedApp.SelectedGraph == this && MainWindow.SharedApp.SelectedGraph.YAxes.Count > 0)
                {
                    var axis = MainWindow.SharedApp.SelectedGraph.YAxes.FirstOrDefault(y => y.Position == LiveChartsCore.Measure.AxisPosition.Start);
                    if (axis != null)
                    {
                        // A Y title size of zero or less hides the axis name by nulling its paint.
                        // Otherwise the bold overload keeps `yBoldTitle`.
                        axis.NamePaint = yTitleTextSize <= 0 ? null : SKSolidColorPaint(yTitleTextColour, yBoldTitle);
                    }
                }
            }
        }
        public string YLabelTextColour
        {
            get { return ColourOrBlack(yLabelTextColour); }
            set
            {
                yLabelTextColour = value;
                NotifyPropertyChanged("YLabelTextColour");
                // Unlike the other colour setters, there is no empty-value check here, so the
                // label paint is rebuilt for any value while this graph is selected.
                if (MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null && MainWindow.SharedApp.SelectedGraph == this && MainWindow.SharedApp.SelectedGraph.YAxes.Count > 0)
                {
                    var axis = MainWindow.SharedApp.SelectedGraph.YAxes.FirstOrDefault(y => y.Position == LiveChartsCore.Measure.AxisPosition.Start);
                    if (axis != null)
                    {
                        axis.LabelsPaint = SKSolidColorPaint(yLabelTextColour, yBoldLabel);
                    }
                }
            }
        }
        /// <summary>
        /// Toggling bold rebuilds the whole title visual, because the typeface lives on its paint.
        /// </summary>
        public bool BoldTitle
        {
            get { return boldTitle; }
            set
            {
                boldTitle = value;
                NotifyPropertyChanged("BoldTitle");
                if (MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null && MainWindow.SharedApp.SelectedGraph == this)
                {
                    ChartTitle = MakeTitle(MainWindow.SharedApp.LanguageSubstitution(Title), TitleTextColour, titleTextSize, boldTitle, titlePaddingSize);
                }
            }
        }
        public bool XBoldTitle
        {
            get { return xBoldTitle; }
            set
            {
                xBoldTitle = value;
                NotifyPropertyChanged("XBoldTitle");
                if (MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null && MainWindow.SharedApp.SelectedGraph == this && MainWindow.SharedApp.SelectedGraph.XAxes.Count > 0)
                {
                    // Uses the stored raw `xTitleTextColour`. `SKSolidColorPaint` falls back to
                    // black if it does not parse.
                    MainWindow.SharedApp.SelectedGraph.XAxes[0].NamePaint = SKSolidColorPaint(xTitleTextColour, value);
                }
            }
        }
        public bool XBoldLabel
        {
            get { return xBoldLabel; }
            set
            {
                xBoldLabel = value;
                NotifyPropertyChanged("XBoldLabel");
                if (MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null && MainWindow.SharedApp.SelectedGraph == this && MainWindow.SharedApp.SelectedGraph.XAxes.Count > 0)
                {
                    MainWindow.SharedApp.SelectedGraph.XAxes[0].LabelsPaint = SKSolidColorPaint(xLabelTextColour, value);
                }
            }
        }
        /// <summary>
        /// Only stores and notifies. The chart picks up this flag the next time the Y name paint is
        /// rebuilt, for example through `YTitleTextColour`.
        /// </summary>
        public bool YBoldTitle
        {
            get { return yBoldTitle; }
            set
            {
                yBoldTitle = value;
                NotifyPropertyChanged("YBoldTitle");
            }
        }
        /// <summary>
        /// Rebuilds the Y label paint so the chart shows the new weight straight away.
        /// </summary>
        public bool YBoldLabel
        {
            get { return yBoldLabel; }
            set
            {
                yBoldLabel = value;
                NotifyPropertyChanged("YBoldLabel");
                if (MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null && MainWindow.SharedApp.SelectedGraph == this && MainWindow.SharedApp.SelectedGraph.YAxes.Count > 0)
                {
                    var axis = MainWindow.SharedApp.SelectedGraph.YAxes.FirstOrDefault(y => y.Position == LiveChartsCore.Measure.AxisPosition.Start);
                    if (axis != null)
                    {
                        axis.LabelsPaint = SKSolidColorPaint(yLabelTextColour, yBoldLabel);
                    }
                }
            }
        }
        /// <summary>
        /// Converts through the WPF `Color` to an `SKColor`, keeping the alpha channel. Any
        /// conversion failure, including null or unparsable text, yields a black paint instead of
        /// an exception.
        /// </summary>
        public SolidColorPaint SKSolidColorPaint(string colour)
        {
            try
            {
                Color netColor = (Color)ColorConverter.ConvertFromString(colour);
                var color = new SKColor(netColor.R, netColor.G, netColor.B, netColor.A);
                return new SolidColorPaint(color);
            }
            catch
            {
                return new SolidColorPaint(SKColors.Black);
            }
        }
        /// <summary>
        /// Same conversion as the single-argument overload, with an optional bold typeface applied
        /// after the colour is chosen.
        /// </summary>
        public SolidColorPaint SKSolidColorPaint(string colour, bool bold)
        {
            SolidColorPaint paint;
            try
            {
                Color netColor = (Color)ColorConverter.ConvertFromString(colour);
                var color = new SKColor(netColor.R, netColor.G, netColor.B, netColor.A);
                paint = new SolidColorPaint(color);
            }
            catch
            {
                paint = new SolidColorPaint(SKColors.Black);
            }
            // A null family name asks SkiaSharp for its default font family, here in a bold,
            // normal-width, upright style.
            if (bold) { paint.SKTypeface = SKTypeface.FromFamilyName(null, SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright); }
            return paint;
        }
        /// <summary>
        /// Overload for lines such as ticks, grids and axis lines, where the number is the stroke
        /// thickness.
        /// </summary>
        public SolidColorPaint SKSolidColorPaint(string colour, float thickness)
        {
            SKColor color;
            try
            {
                Color netColor = (Color)ColorConverter.ConvertFromString(colour);
                color = new SKColor(netColor.R, netColor.G, netColor.B, netColor.A);
            }
            catch
            {
                color = SKColors.Black;
            }
            return new SolidColorPaint(color) { StrokeThickness = thickness };
        }
        /// <summary>
        /// Applies the same bold default-family typeface to an existing paint in place.
        /// </summary>
        private void EnBoldenSKSolidColorPaint(SolidColorPaint sKSolidColorPaint)
        {
            sKSolidColorPaint.SKTypeface = SKTypeface.FromFamilyName(null, SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
        }
        /// <summary>
        /// Builds a chart title visual. The padding is applied equally on all sides and defaults to
        /// 0.
        /// </summary>
        public LabelVisual MakeTitle(string text, string colour, float size, bool isBold, double padding = 0)
        {
            // An invalid colour yields a black paint, so a bad colour never blocks the title.
            var paint = SKSolidColorPaint(colour);
            if (isBold) { paint.SKTypeface = SKTypeface.FromFamilyName(null, SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright); }
            return new LabelVisual
            {
                Paint = paint,
                TextSize = size,
                Text = text,
                Padding = new LiveChartsCore.Drawing.Padding(padding)
            };
        }
        public LabelVisual ChartTitle
        {
            get { return chartTitle; }
            set { chartTitle = value; NotifyPropertyChanged("ChartTitle"); }
        }
        /// <summary>
        /// Maps `dataType` names to list positions 1–8. Empty or unknown names map to 0, for
        /// example "Bay" gives 3. The setter reverses the mapping.
        /// </summary>
        public int DataTypeIndex
        {
            get
            {
                if (string.IsNullOrEmpty(dataType)) { return 0; } // default to first item
                switch (dataType)
                {
                    case "Classification":
                        return 1;
                    case "Planogram":
                        return 2;
                    case "Bay":
                        return 3;
                    case "Fitting":
                        return 4;
                    case "Position":
                        return 5;
                    case "Point of Sale":
                        return 6;
                    case "Classification x Planogram":
                        return 7;
                    case "Planogram x Classification":
                        return 8;
                    default:
                        return 0; // default to first item
                }
            }
            set
            {
                // Index 0 and any out-of-range value store "Product", so -1 or 9 both end up as
                // the first entry.
                if (value <= 0 || value > 8) // default to first item if value is invalid
                    { dataType = "Product"; }
                else
                {
                    switch (value)
                    {
                        case 1:
                            dataType = "Classification";
                            break;
                        case 2:
                            dataType = "Planogram";
                            break;
                        case 3:
                            dataType = "Bay";
                            break;
                        case 4:
                            dataType = "Fitting";
                            break;
                        case 5:
                            dataType = "Position";
                            break;
                        case 6:
                            dataType = "Point of Sale";
                            break;
                        case 7:
                            dataType = "Classification x Planogram";
                            break;
                        case 8:
                            dataType = "Planogram x Classification";
                            break;
                    }
                }
                // Only "DataTypeIndex" is raised here, not "DataType", even though `dataType`
                // changes.
                NotifyPropertyChanged("DataTypeIndex");
            }
        }
        public string DataType
        {
            // A null backing field is reported as an empty string, so bindings never see null.
            get { if (!string.IsNullOrEmpty(dataType)) { return dataType; } return string.Empty; }
            set { dataType = value; NotifyPropertyChanged("DataType"); }
        }
        public string Filters
        {
            get { if (!string.IsNullOrEmpty(filters)) { return filters; } return string.Empty; }
            set { filters = value; NotifyPropertyChanged("Filters"); }
        }
        public string Buttons
        {
            get { if (!string.IsNullOrEmpty(buttons)) { return buttons; } return string.Empty; }
            set { buttons = value; NotifyPropertyChanged("Buttons"); }
        }
        /// <summary>
        /// Rebuilds `CustomButtons` from the space-separated codes in `Buttons`. Each entry pairs a
        /// localised caption with its code. The result follows this list's order, not the order in
        /// `Buttons`. Unknown codes are ignored, and a repeated code adds its button once. For
        /// example, "Value-% Linear-Area" yields Linear-Area, then Value-%.
        /// </summary>
        public void GetButtons()
        {
            CustomButtons.Clear();
            var CBs = new List<Tuple<string, string>>
            {
                new Tuple<string, string>($"{SpannerLanguage.Swap} {SpannerLanguage.Linear} & {SpannerLanguage.Area}", "Linear-Area"),
                new Tuple<string, string>($"{SpannerLanguage.Swap} {SpannerLanguage.Row} & {SpannerLanguage.Column}", "Row-Column"),
                new Tuple<string, string>($"{SpannerLanguage.Swap} {SpannerLanguage.Values} & {SpannerLanguage.Percentage}", "Value-%"),
                new Tuple<string, string>(MainWindow.SharedApp.SelectedDocument == null ? $"{SpannerLanguage.Swap} {SpannerLanguage.Time} 1 & {SpannerLanguage.Time} 2" : $"{SpannerLanguage.Swap} {MainWindow.SharedApp.SelectedDocument.Time1} {SpannerLanguage.Weeks} & {MainWindow.SharedApp.SelectedDocument.Time2} {SpannerLanguage.Weeks}", "Time1-Time2"),
                new Tuple<string, string>($"{SpannerLanguage.Change} {SpannerLanguage.Items}", "ChangeItems")
            };
            // `CustomButtons` is cleared first, so calling this repeatedly never accumulates stale
            // buttons.
            CBs.Where(pb => Buttons.Split(' ').Any(b => b == pb.Item2)).ToList().ForEach(pb => CustomButtons.Add(pb));
        }
        public string Sort
        {
            get { if (!string.IsNullOrEmpty(sort)) { return sort; } return string.Empty; }
            set
            {
                // Reads the getter rather than the field, so null and empty compare equal and
                // switching between them does not trigger a refresh.
                string oldSort = Sort;
                sort = value;
                // Refreshes only a visible graph and only when the sort really changed, because a
                // refresh rebuilds the chart.
                if (MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null && MainWindow.SharedApp.SelectedGraph == this && oldSort != Sort)
                {
                    MainWindow.SharedApp.SelectedGraph.Refresh();
                }
                // Notification comes after the refresh, so listeners see the refreshed graph.
                NotifyPropertyChanged("Sort");
            }
        }
        public string DisplayCriteria
        {
            get { if (!string.IsNullOrEmpty(displayCriteria)) { return displayCriteria; } return string.Empty; }
            set
            {
                // Uses the same normalised old-versus-new comparison as `Sort`, so unchanged
                // criteria cost no refresh.
                string oldCriteria = DisplayCriteria;
                displayCriteria = value;
                if (MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null && MainWindow.SharedApp.SelectedGraph == this && oldCriteria != DisplayCriteria)
                {
                    MainWindow.SharedApp.SelectedGraph.Refresh();
                }
                NotifyPropertyChanged("DisplayCriteria");
            }
        }
        /// <summary>
        /// Raises "LegendPosition" too, so bindings to that property update when the index changes.
        /// </summary>
        public int LegendPositionIndex
        {
            get { return legendPosition; }
            set
            {
                legendPosition = value;
                NotifyPropertyChanged("LegendPositionIndex");
                NotifyPropertyChanged("LegendPosition");
            }
        }
    }
}
