/*
 * Holds the display settings of one graph and keeps them in step with its LiveCharts chart
 * objects. Settings arrive as a pipe-separated list of Name=value pairs, which ProcessSettings
 * applies by reflection to this object or to the most recent GraphItemObj, so each property
 * setter's side effects run. Axis bounds and steps are nullable doubles exposed three ways: typed,
 * as editable text where empty or unparsable means automatic, and as a Base64 form with NULL for
 * unset. When this object is the application's selected graph, the View and scroll setters push
 * changes onto its first X axis or its first start-positioned Y axis. ExecuteSwapTime1Time2
 * exchanges time markers in codes, sort, criteria and titles and then calls Refresh.
 */
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.WPF;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Spanner2
{
    public partial class GraphDefinitionObj : INotifyPropertyChanged
	{
        // --------------------------------------------------------------------

        // Fields
        ObservableCollection<Tuple<string, string>> customButtons = [];
        /// <summary>
        /// Stored as the integer value of the LegendPosition enum and cast back by the
        /// LegendPosition property; these initial values are the defaults that any key missing from
        /// a settings string keeps.
        /// </summary>
        int legendPosition = 3;
        string panelColour = "Transparent";
        string panelOutlineColour = "Gainsboro";
        /// <summary>
        /// Starting outline width; the PanelOutlineThickness setter clamps later values to zero or
        /// more.
        /// </summary>
        float panelOutlineThickness = 0.5F;
        double titlePaddingSize = 20;
        float titleTextSize = 16;
        float xTitleTextSize = 12;
        float xLabelTextSize = 12;
        float xTickSize = 0.5F;
        float yTickSize = 0.5F;
        float yGridSize = 0.5F;
        float xAxisSize = 1F;
        float yAxisSize = 1F;
        string xCrossAt = "Zero";
        string yCrossAt = "Zero";
        string titleTextColour = "Black";
        string xTitleTextColour = "Black";
        string xLabelTextColour = "Black";
        string xTickColour = "Black";
        string yTickColour = "Black";
        string xGridColour = "Gainsboro";
        string yGridColour = "Gainsboro";
        string xAxisColour = "Black";
        string yAxisColour = "Black";
        bool boldTitle = true;
        bool xBoldTitle = true;
        bool yBoldTitle = true;
        string dataType = "Product";
        float yTitleTextSize = 12;
        float yLabelTextSize = 12;
        string yTitleTextColour = "Black";
        string yLabelTextColour = "Black";


        // --------------------------------------------------------------------

        // Properties

        // . . .
        public ObservableCollection<ISeries> Series { get; } = [];
        /// <summary>
        /// Get-only, so bindings hold the same collection instances for the object's lifetime;
        /// callers change the contents, never the reference.
        /// </summary>
        public ObservableCollection<ICartesianAxis> XAxes { get; } = [];
        public ObservableCollection<ICartesianAxis> YAxes { get; } = [];
        public ObservableCollection<RectangularSection> Sections { get; } = [];
        public ObservableCollection<GraphItemObj> Items { get; } = [];

        // . . .
        public LegendPosition LegendPosition {
            // ProcessSettings never sets this property, because its type name matches none of the
            // types it handles.
            get { return (LegendPosition)legendPosition; }
            set { legendPosition = (int)value;  NotifyPropertyChanged("LegendPosition"); }
        }

        // . . .
        public ZoomAndPanMode ZoomAndPan {
            get { return zoomAndPan; }
            set { zoomAndPan = value; NotifyPropertyChanged("ZoomAndPan"); }
        }

        // . . .
        public string PanelColour {
            // Reads go through ColourOrBlack, while the setter stores the raw text, even when it
            // is empty.
            get { return ColourOrBlack(panelColour); }
            set {
                panelColour = value;
                NotifyPropertyChanged("PanelColour");
                // The frame only gets a new fill when it exists and the value is non-empty;
                // otherwise only the stored text changes and the frame keeps its previous paint.
                if (drawMarginFrame != null && !string.IsNullOrEmpty(value))
                    drawMarginFrame.Fill = SKSolidColorPaint(value);
            }
        }

        // . . .
        public string PanelOutlineColour {
            get { return ColourOrBlack(panelOutlineColour); }
            set {
                panelOutlineColour = value;
                NotifyPropertyChanged("PanelOutlineColour");
                // Replacing the stroke reuses panelOutlineThickness, so a thickness set earlier
                // survives a colour change.
                if (drawMarginFrame != null && !string.IsNullOrEmpty(value))
                    drawMarginFrame.Stroke = SKSolidColorPaint(value, panelOutlineThickness);
            }
        }

        // . . .
        public float PanelOutlineThickness {
            get { return panelOutlineThickness; }
            set {
                // A negative thickness is clamped to zero: -2 is stored as 0.
                panelOutlineThickness = Math.Max(0, value);
                NotifyPropertyChanged("PanelOutlineThickness");
                if (drawMarginFrame != null) {
                    // With no stroke yet, a new one is built from the stored colour and thickness;
                    // otherwise only the existing stroke's width changes in place, and its colour
                    // stays.
                    if (drawMarginFrame.Stroke == null)
                        drawMarginFrame.Stroke = SKSolidColorPaint(panelOutlineColour, panelOutlineThickness);
                    else 
                        drawMarginFrame.Stroke.StrokeThickness = Math.Max(0, value);
                }
            }
        }

        // . . .
        public LiveChartsCore.SkiaSharpView.DrawMarginFrame? DrawMarginFrame {
            get { return drawMarginFrame; }
            set { drawMarginFrame = value; NotifyPropertyChanged("DrawMarginFrame"); }
        }

        // . . .
        public double? XMin {
            get {
                return xMin;
            }
            set {
                // Infinite or NaN values are ignored and the previous bound is kept, but the
                // change notification is still raised; null clears the bound.
                if (!value.HasValue || double.IsFinite(value.Value))
                    xMin = value;
                NotifyPropertyChanged("XMin");
            }
        }

        // . . .
        public string XMinView {
            // Shows the number or the localized Auto word. Auto does not parse as a double, so
            // writing it back through the setter clears the bound, and the text round-trips.
            get { 
                if (xMin.HasValue)
                    return xMin.ToString();
                else
                    return SpannerLanguage.Auto;
            }
            set { 
                if (string.IsNullOrEmpty(value))
                    xMin = null;
                else {
                    double x;
                    // Parsing uses the current culture, whereas ProcessSettings parses numeric
                    // properties invariantly; empty or unparsable text, such as the Auto word,
                    // means no fixed minimum.
                    if (double.TryParse(value, out x))
                        xMin = x;
                    else
                        xMin = null;
                }
                NotifyPropertyChanged("XMinView");

                // The chart is rebuilt through Refresh only when this definition is the selected
                // graph and has at least one X axis, so edits to other graphs change only stored
                // values.
                if (MainWindow.SharedApp != null
                    && MainWindow.SharedApp.SelectedGraph != null
                    && MainWindow.SharedApp.SelectedGraph == this
                    && MainWindow.SharedApp.SelectedGraph.XAxes.Count > 0)
                    MainWindow.SharedApp.SelectedGraph.Refresh();
            }
        }

        // . . .
        public string XMinSetting {
            // Encodes the eight bytes of the double in Base64, so the exact bits survive save and
            // reload whatever the culture; NULL marks an unset bound.
            get {
                if (xMin.HasValue)
                    return Convert.ToBase64String(BitConverter.GetBytes(xMin.Value));
                else
                    return "NULL";
            }
            set {
                // Expects the getter's output: any string other than NULL is Base64-decoded and
                // read as a double, so malformed text throws instead of being skipped. It raises
                // no change notification and does no finiteness check.
                if (value == "NULL")
                    xMin = null;
                else
                    xMin = BitConverter.ToDouble(Convert.FromBase64String(value));
            }
        }

        // . . .
        public double? XStep {
            get { return xStep; }
            set {
                // Same finite-or-null rule as XMin.
                if (!value.HasValue || double.IsFinite(value.Value))
                    xStep = value;
                NotifyPropertyChanged("XStep");
            }
        }

        // . . .
        public string XStepView {
            get {
                if (xStep.HasValue)
                    return xStep.ToString();
                else
                    return SpannerLanguage.Auto;
            }
            set {
                if (string.IsNullOrEmpty(value))
                    xStep = null;
                else {
                    double x;
                    // Unlike the bounds, a step must be positive: 0, -1 or text that does not
                    // parse all become null, which means automatic spacing.
                    if (double.TryParse(value, out x) && x > 0)
                        xStep = x;
                    else
                        xStep = null;
                }

                NotifyPropertyChanged("XStepView");

                // The first X axis is updated in place here instead of through Refresh.
                if (MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null
                    && MainWindow.SharedApp.SelectedGraph == this
                    && MainWindow.SharedApp.SelectedGraph.XAxes.Count > 0) {
                    // Null resets the axis to a zero minimum step without forcing it, which lets
                    // the chart choose its own spacing; a value such as 2.5 becomes the minimum
                    // step and is forced, so the step is exactly 2.5.
                    if (!xStep.HasValue) {
                        MainWindow.SharedApp.SelectedGraph.XAxes[0].MinStep = 0;
                        MainWindow.SharedApp.SelectedGraph.XAxes[0].ForceStepToMin = false;
                    } else {
                        MainWindow.SharedApp.SelectedGraph.XAxes[0].MinStep = xStep.Value;
                        MainWindow.SharedApp.SelectedGraph.XAxes[0].ForceStepToMin = true;
                    }
                }
            }
        }

        // . . .
        public string XStepSetting {
            // Same Base64 and NULL scheme as XMinSetting.
            get {
                if (xStep.HasValue)
                    return Convert.ToBase64String(BitConverter.GetBytes(xStep.Value));
                else
                    return "NULL";
            }
            set {
                if (value == "NULL")
                    xStep = null;
                else
                    xStep = BitConverter.ToDouble(Convert.FromBase64String(value));
            }
        }

        // . . .
        public double? XMax {
            get {
                return xMax;
            }
            set {
                if (!value.HasValue || double.IsFinite(value.Value))
                    xMax = value;
                NotifyPropertyChanged("XMax");
            }
        }

        // . . .
        public string XMaxView {
            // Same text rules and refresh condition as XMinView.
            get {
                if (xMax.HasValue)
                    return xMax.ToString();
                else
                    return SpannerLanguage.Auto;
            }
            set {
                if (string.IsNullOrEmpty(value))
                    xMax = null;
                else {
                    double x;
                    if (double.TryParse(value, out x))
                        xMax = x;
                    else
                        xMax = null;
                }
                NotifyPropertyChanged("XMaxView");

                if (MainWindow.SharedApp != null
                    && MainWindow.SharedApp.SelectedGraph != null
                    && MainWindow.SharedApp.SelectedGraph == this
                    && MainWindow.SharedApp.SelectedGraph.XAxes.Count > 0)
                    MainWindow.SharedApp.SelectedGraph.Refresh();
            }
        }

        // . . .
        public string XMaxSetting {
            get {
                if (xMax.HasValue)
                    return Convert.ToBase64String(BitConverter.GetBytes(xMax.Value));
                else
                    return "NULL";
            }
            set {
                if (value == "NULL")
                    xMax = null;
                else
                    xMax = BitConverter.ToDouble(Convert.FromBase64String(value));
            }
        }

        // . . .
        public ObservableCollection<Tuple<string, string>> CustomButtons {
            // Only a getter, so ProcessSettings cannot assign it; callers add or remove button
            // entries on the returned collection.
            get { return customButtons; }
        }

        // . . .
        public double? YMin {
            get { return yMin; }
            set {
                if (!value.HasValue || double.IsFinite(value.Value))
                    yMin = value;
                NotifyPropertyChanged("YMin");
            }
        }

        // . . .
        public string YMinView {
            get {
                if (yMin.HasValue)
                    return yMin.ToString();
                else
                    return SpannerLanguage.Auto;
            }
            set {
                if (string.IsNullOrEmpty(value))
                    yMin = null;
                else {
                    double y;
                    // Same parse rules as XMinView.
                    if (double.TryParse(value, out y))
                        yMin = y;
                    else
                        yMin = null;
                }
                NotifyPropertyChanged("YMinView");

                // The refresh also needs a Y axis positioned at Start, the axis that every Y
                // bound, step and scroll edit here targets; a graph whose Y axes all sit elsewhere
                // is not refreshed.
                if (MainWindow.SharedApp != null
                    && MainWindow.SharedApp.SelectedGraph != null
                    && MainWindow.SharedApp.SelectedGraph == this
                    && MainWindow.SharedApp.SelectedGraph.YAxes.Count > 0
                    && MainWindow.SharedApp.SelectedGraph.YAxes.FirstOrDefault(y => y.Position == AxisPosition.Start) is not null)
                    MainWindow.SharedApp.SelectedGraph.Refresh();
            }
        }

        // . . .
        public string YMinSetting {
            get {
                if (yMin.HasValue)
                    return Convert.ToBase64String(BitConverter.GetBytes(yMin.Value));
                else
                    return "NULL";
            }
            set {
                if (value == "NULL")
                    yMin = null;
                else
                    yMin = BitConverter.ToDouble(Convert.FromBase64String(value));
            }
        }

        // . . .
        public double? YStep {
            get { return yStep; }
            set {
                if (!value.HasValue || double.IsFinite(value.Value))
                    yStep = value;
                NotifyPropertyChanged("YStep");
            }
        }

        // . . .
        public string YStepView {
            get {
                if (yStep.HasValue)
                    return yStep.ToString();
                else
                    return SpannerLanguage.Auto;
            }
            set {
                if (string.IsNullOrEmpty(value))
                    yStep = null;
                else {
                    double y;
                    // Same positive-only rule as XStepView.
                    if (double.TryParse(value, out y) && y > 0)
                        yStep = y;
                    else
                        yStep = null;
                }

                NotifyPropertyChanged("YStepView");

                // The final pattern match both tests for and captures the first Start-positioned Y
                // axis, which then gets the same min-step rule as the X axis.
                if (MainWindow.SharedApp != null 
                    && MainWindow.SharedApp.SelectedGraph != null
                    && MainWindow.SharedApp.SelectedGraph == this
                    && MainWindow.SharedApp.SelectedGraph.YAxes.Count > 0
                    && MainWindow.SharedApp.SelectedGraph.YAxes.FirstOrDefault(y => y.Position == AxisPosition.Start) is ICartesianAxis axis) {
                    if (!yStep.HasValue) {
                        axis.MinStep = 0;
                        axis.ForceStepToMin = false;
                    } else {
                        axis.MinStep = yStep.Value;
                        axis.ForceStepToMin = true;
                    }
                }
            }
        }

        // . . .
        public string YStepSetting {
            get {
                if (yStep.HasValue)
                    return Convert.ToBase64String(BitConverter.GetBytes(yStep.Value));
                else
                    return "NULL";
            }
            set {
                if (value == "NULL")
                    yStep = null;
                else
                    yStep = BitConverter.ToDouble(Convert.FromBase64String(value));
            }
        }

        // . . .
        public double? YMax {
            get { return yMax; }
            set {
                if (!value.HasValue || double.IsFinite(value.Value))
                    yMax = value;
                NotifyPropertyChanged("YMax");
            }
        }

        // . . .
        public string YMaxView {
            get {
                if (yMax.HasValue)
                    return yMax.ToString();
                else
                    return SpannerLanguage.Auto;
            }
            set {
                if (string.IsNullOrEmpty(value))
                    yMax = null;
                else {
                    double y;
                    if (double.TryParse(value, out y))
                        yMax = y;
                    else
                        yMax = null;
                }
                NotifyPropertyChanged("YMaxView");

                // Same refresh condition as YMinView.
                if (MainWindow.SharedApp != null
                    && MainWindow.SharedApp.SelectedGraph != null
                    && MainWindow.SharedApp.SelectedGraph == this
                    && MainWindow.SharedApp.SelectedGraph.YAxes.Count > 0
                    && MainWindow.SharedApp.SelectedGraph.YAxes.FirstOrDefault(y => y.Position == AxisPosition.Start) is not null)
                    MainWindow.SharedApp.SelectedGraph.Refresh();
            }
        }

        // . . .
        public string YMaxSetting {
            get {
                if (yMax.HasValue)
                    return Convert.ToBase64String(BitConverter.GetBytes(yMax.Value));
                else
                    return "NULL";
            }
            set {
                if (value == "NULL")
                    yMax = null;
                else
                    yMax = BitConverter.ToDouble(Convert.FromBase64String(value));
            }
        }
        // . . .
        public double LeftMargin {
            // The layout and scroll range values are stored without checks and only raise change
            // notifications.
            get { return leftMargin; }
            set { leftMargin = value; NotifyPropertyChanged("LeftMargin"); }
        }

        // . . .
        public double ChartWidth {
            get { return chartWidth; }
            set { chartWidth = value; NotifyPropertyChanged("ChartWidth"); }
        }

        // . . .
        public double TopMargin {
            get { return topMargin; }
            set { topMargin = value; NotifyPropertyChanged("TopMargin"); }
        }

        // . . .
        public double ChartHeight {
            get { return chartHeight; }
            set { chartHeight = value; NotifyPropertyChanged("ChartHeight"); }
        }

        // . . .
        public double ScrollMin {
            get { return scrollMin; }
            set { scrollMin = value; NotifyPropertyChanged("ScrollMin"); }
        }

        // . . .
        public double ScrollMax {
            get { return scrollMax; }
            set { scrollMax = value; NotifyPropertyChanged("ScrollMax"); }
        }

        // . . .
        public double ScrollWidth {
            get { return scrollWidth; }
            set { scrollWidth = value; NotifyPropertyChanged("ScrollWidth"); }
        }

        // . . .
        public double ScrollValue {
            get { return scrollValue; }
            set { 
                scrollValue = value;
                NotifyPropertyChanged("ScrollValue");
                // Moves the visible X window so it starts at the scroll value and spans
                // scrollWidth: with ScrollValue 10 and ScrollWidth 5 the first X axis shows 10 to
                // 15. Setting ScrollWidth alone does not move the axis; the next ScrollValue write
                // applies it.
                if (MainWindow.SharedApp != null &&
                    MainWindow.SharedApp.SelectedGraph != null &&
                    MainWindow.SharedApp.SelectedGraph == this &&
                    MainWindow.SharedApp.SelectedGraph.XAxes.Count > 0) {
                    MainWindow.SharedApp.SelectedGraph.XAxes[0].MinLimit = scrollValue;
                    MainWindow.SharedApp.SelectedGraph.XAxes[0].MaxLimit = scrollValue + scrollWidth;
                }
            }
        }

        // . . .
        public Visibility ScrollVisibility {
            get { return scrollVisibility; }
            set { scrollVisibility = value; NotifyPropertyChanged("ScrollVisibility"); }
        }

        // . . .
        public double YScrollMin {
            get { return yScrollMin; }
            set { yScrollMin = value; NotifyPropertyChanged("YScrollMin"); }
        }

        // . . .
        public double YScrollMax {
            get { return yScrollMax; }
            set { yScrollMax = value; NotifyPropertyChanged("YScrollMax"); }
        }

        // . . .
        public double YScrollWidth {
            get { return yScrollWidth; }
            set { yScrollWidth = value; NotifyPropertyChanged("YScrollWidth"); }
        }

        // . . .
        public double YScrollValue {
            get { return yScrollValue; }
            set {
                yScrollValue = value;
                NotifyPropertyChanged("YScrollValue");
                if (MainWindow.SharedApp != null &&
                    MainWindow.SharedApp.SelectedGraph != null &&
                    MainWindow.SharedApp.SelectedGraph == this &&
                    MainWindow.SharedApp.SelectedGraph.YAxes.Count > 0) {
                    // Targets the first Start-positioned Y axis, as the Y bound and step setters
                    // do; if there is none, nothing moves.
                    var axis = MainWindow.SharedApp.SelectedGraph.YAxes.FirstOrDefault(y => y.Position == AxisPosition.Start);
                    if (axis is not null) {
                        axis.MinLimit = yScrollValue;
                        axis.MaxLimit = yScrollValue + yScrollWidth;
                    }
                }
            }
        }

        // . . .
        public Visibility YScrollVisibility {
            get { return yScrollVisibility; }
            set { yScrollVisibility = value; NotifyPropertyChanged("YScrollVisibility"); }
        }

        // . . .
        public GraphItemObj SelectedItem {
            get { return selectedItem; }
            set { selectedItem = value; NotifyPropertyChanged("SelectedItem"); }
        }


        // --------------------------------------------------------------------

        // Construction
        public GraphDefinitionObj() { }
        /// <summary>
        /// Field initializers run before this body, so any key the string omits keeps its default.
        /// </summary>
        public GraphDefinitionObj(string settingsString)
        {
            ProcessSettings(settingsString);
        }

        /// <summary>
        /// Can also run on an existing object: it appends items and overwrites only the keys
        /// present.
        /// </summary>
        public void ProcessSettings(string settingsString)
        {
            // Splits on the pipe first and only then turns each <pipe> escape back into a literal
            // pipe, so values may contain pipes: A=x<pipe>y|B=1 sets A to x|y and B to 1.
            List<string> items = settingsString.Split("|").Select(s => s.Replace("<pipe>", "|")).ToList();
            foreach (string item in items) {
                // A bare GraphItem token starts a new item, and later dotted keys apply to it
                // until the next such token.
                if (item == "GraphItem") {
                    Items.Add(new GraphItemObj(this));
                }
                else if (item.Contains("=")) {
                    // Only the first equals sign splits name from value, so the pair a=b=c sets a
                    // to b=c.
                    int x = item.IndexOf("=");
                    string property = item.Substring(0, x);
                    string val = item.Substring(x + 1);
                    string name;
                    object? myObj = null;
                    Type t;
                    // Everything before the first dot is ignored, so Item.Code=X and Foo.Code=X
                    // both set Code on the most recent GraphItemObj. Before any GraphItem token
                    // there is no target, and the pair is dropped.
                    if (property.Contains(".")) {
                        x = property.IndexOf(".");
                        name = property.Substring(x + 1);
                        myObj = Items.Any() ? Items.Last() : null;
                        t = typeof(GraphItemObj);
                    }
                    else {
                        name = property;
                        myObj = this;
                        t = typeof(GraphDefinitionObj);
                    }

                    if (myObj != null) {
                        // Unknown names are skipped. Matching is on PropertyType.Name, so nullable
                        // properties such as XMin, whose type name is Nullable`1, and enum
                        // properties are never set here; string properties such as XMinSetting can
                        // carry them.
                        var pInfo = t.GetProperty(name);
                        if (pInfo != null) {
                            if (pInfo.PropertyType.Name == "String") {
                                // Strings go through the property setter unchanged, so setter side
                                // effects such as frame paints or refreshes run here too.
                                pInfo.SetValue(myObj, val);
                            }
                            else if (pInfo.PropertyType.Name == "Int32") {
                                // Integers parse in the current culture, while doubles and floats
                                // use the invariant culture with NumberStyles.Any; a value that
                                // fails to parse leaves the property as it was.
                                if (int.TryParse(val, out int i))
                                    pInfo.SetValue(myObj, i);
                            }
                            else if (pInfo.PropertyType.Name == "Double") { 
                                if (double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out double d))
                                    pInfo.SetValue(myObj, d);
                            }
                            else if (pInfo.PropertyType.Name == "Single") {
                                if (float.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out float f))
                                    pInfo.SetValue(myObj, f);
                            }
                            else if (pInfo.PropertyType.Name == "Boolean") {
                                // bool.TryParse accepts true or false in any letter case; any
                                // other text is ignored.
                                if (bool.TryParse(val, out bool b))
                                    pInfo.SetValue(myObj, b);
                            }
                        }
                    }
                }
            }
        }

        // . . .
        public void SortAndCriteriaSwaps(List<StringStringObj> swaps)
        {
            // Each swap runs on the output of the ones before it, so pairs chain: A to B, then B
            // to C, turns A into C. The fields are written directly, so no change notification is
            // raised.
            foreach (var swap in swaps) {
                sort = Sort.Replace(swap.String1, swap.String2);
                displayCriteria = DisplayCriteria.Replace(swap.String1, swap.String2);
            }
        }

        // . . .
        public void TitleSwaps(List<StringStringObj> swaps)
        {
            // Same sequential replacement for the three titles, also without notification.
            foreach (var swap in swaps) {
                title = Title.Replace(swap.String1, swap.String2);
                xTitle = XTitle.Replace(swap.String1, swap.String2);
                yTitle = YTitle.Replace(swap.String1, swap.String2);
            }
        }

        // . . .
        public List<Tuple<string, string>> GetLegendMenuItems()
        {
            // The menu offers every placement except the current one, so four entries are added
            // when the position is one of the five checked. Item1 is the localized label and Item2
            // a fixed key such as Hide Legend or Top Legend.
            var tuples = new List<Tuple<string, string>>(4);
            if (LegendPosition != LegendPosition.Hidden)
                tuples.Add(new Tuple<string, string>($"{SpannerLanguage.Hide} {SpannerLanguage.Legend}", "Hide Legend"));
            if (LegendPosition != LegendPosition.Top)
                tuples.Add(new Tuple<string, string>($"{SpannerLanguage.Set} {SpannerLanguage.Legend} {SpannerLanguage.to} {SpannerLanguage.Top}", "Top Legend"));
            if (LegendPosition != LegendPosition.Left)
                tuples.Add(new Tuple<string, string>($"{SpannerLanguage.Set} {SpannerLanguage.Legend} {SpannerLanguage.to} {SpannerLanguage.Left}", "Left Legend"));
            if (LegendPosition != LegendPosition.Right)
                tuples.Add(new Tuple<string, string>($"{SpannerLanguage.Set} {SpannerLanguage.Legend} {SpannerLanguage.to} {SpannerLanguage.Right}", "Right Legend"));
            if (LegendPosition != LegendPosition.Bottom)
                tuples.Add(new Tuple<string, string>($"{SpannerLanguage.Set} {SpannerLanguage.Legend} {SpannerLanguage.to} {SpannerLanguage.Bottom}", "Bottom Legend"));

            return tuples;
        }

        // . . .
        public void ExecuteCustomCommand(string cmd)
        {
            // Maps a command key to its swap; an unknown key does nothing.
            if (cmd == "Linear-Area") 
                this.ExecuteSwapLinearArea();
            else if (cmd == "Row-Column")
                this.ExecuteSwapRowColumn();
            else if (cmd == "Value-%")
                this.ExecuteSwapValuePercent();
            else if (cmd == "Time1-Time2")
                this.ExecuteSwapTime1Time2();
        }

        // . . .
        public void ExecuteSwapTime1Time2()
        {
            // Only the space-separated tokens of an item code that have exactly three underscores
            // are touched: A_1_B_C becomes A_2_B_C, while X_1_Y, which has two, is left alone.
            foreach (var item in Items) {
                string[] parts = item.Code.Split(" ");
                for (int i = 0; i < parts.Length; i++) {
                    // Counts underscores as the length lost when they are removed: A_1_B_C is 7
                    // characters long and 4 without them, which gives 3.
                    if (parts[i].Contains("_") && parts[i].Length - parts[i].Replace("_", string.Empty).Length == 3) {
                        // _1_ is checked first, so in a token that holds both markers only the _1_
                        // parts are turned into _2_.
                        if (parts[i].Contains("_1_"))
                            parts[i] = parts[i].Replace("_1_", "_2_");
                        else if (parts[i].Contains("_2_"))
                            parts[i] = parts[i].Replace("_2_", "_1_");
                    }
                }
                // The backing fields code and header are written, so the item properties raise no
                // notifications; the Refresh at the end follows all the changes.
                item.code = String.Join(" ", parts);

                // A header swaps one way per call: if it holds <TIME1>, only that marker is
                // replaced, even when <TIME2> is also present.
                if (item.Header.Contains("<TIME1>")) 
                    item.header = item.Header.Replace("<TIME1>", "<TIME2>");
                else if (item.Header.Contains("<TIME2>"))
                    item.header = item.Header.Replace("<TIME2>", "<TIME1>");  
            }

            // Sort and criteria swap every _1_ or _2_ without the three-underscore test used on
            // codes. Notifications are raised by hand because the fields are set directly.
            if (this.Sort.Contains("_1_")) {
                sort = this.Sort.Replace("_1_", "_2_");
                NotifyPropertyChanged("Sort");
            }
            else if (this.Sort.Contains("_2_")) {
                sort = this.Sort.Replace("_2_", "_1_");
                NotifyPropertyChanged("Sort");
            }

            if (this.DisplayCriteria.Contains("_1_")) {
                displayCriteria = this.DisplayCriteria.Replace("_1_", "_2_");
                NotifyPropertyChanged("DisplayCriteria");
            }
            else if (this.DisplayCriteria.Contains("_2_")) {
                displayCriteria = this.DisplayCriteria.Replace("_2_", "_1_");
                NotifyPropertyChanged("DisplayCriteria");
            }

            // Titles follow the same one-direction rule as headers.
            if (this.Title.Contains("<TIME1>")) {
                title = this.Title.Replace("<TIME1>", "<TIME2>");
                NotifyPropertyChanged("Title");
            }
            else if (this.Title.Contains("<TIME2>")) {
                title = this.Title.Replace("<TIME2>", "<TIME1>");
                NotifyPropertyChanged("Title");
            }

            if (this.XTitle.Contains("<TIME1>")) {
                xTitle = this.XTitle.Replace("<TIME1>", "<TIME2>");
                NotifyPropertyChanged("XTitle");
            }
            else if (this.XTitle.Contains("<TIME2>")) {
                xTitle = this.XTitle.Replace("<TIME2>", "<TIME1>");
                NotifyPropertyChanged("XTitle");
            }

            if (this.YTitle.Contains("<TIME1>")) {
                yTitle = this.YTitle.Replace("<TIME1>", "<TIME2>");
                NotifyPropertyChanged("YTitle");
            }
            else if (this.YTitle.Contains("<TIME2>")) {
                yTitle = this.YTitle.Replace("<TIME2>", "<TIME1>");
                NotifyPropertyChanged("YTitle");
            }

            this.Refresh();
        }

        // . . .
        public void MakeRowViewIndex()
        {
            // Without loaded data there is nothing to index, and any earlier rowViewIndex is left
            // as is.
            if (data == null) return;

            // Flattens the second element of every data entry and keeps only the products; the
            // first product's Doc decides which classification position is used for all of them.
            var prods = data.SelectMany(d => d.Item2).OfType<ProductObj>().ToList();
            if (prods.Count > 0) {
                var doc = prods[0].Doc;
                // A negative RowViewIndex leaves rowViewIndex unchanged.
                if (doc.RowViewIndex >= 0) {
                    int index = 0;
                    // Products with too few classifications are skipped. The rest are grouped by
                    // that classification and numbered in first-seen order: values North, South,
                    // North at that position give North 0 and South 1. The counter inside Select
                    // runs once, when ToDictionary enumerates the groups.
                    rowViewIndex = prods.Where(pr => pr.Classifications.Count > doc.RowViewIndex)
                        .GroupBy(pr => pr.Classifications[doc.RowViewIndex]).Select(g => new KeyValuePair<string, int>(g.Key, index++)).ToDictionary();
                }
            }
        }
    }      
}
