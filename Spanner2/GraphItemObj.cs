/*
 * Holds the settings of one chart series and turns its Code into numbers. ResolveSource parses
 * Code against a document and the graph's data type into one of two forms: a single property,
 * method or sales column, or a list of step commands. GetValue then reads those sources from one
 * object or from a list of them, folding lists through AggregateValues and step lists through
 * CalcValue. Formatter, LinearFormatter and AreaFormatter turn values into axis text, while
 * StringColour and StringColourLegend map values to colours and labels using the rules parsed from
 * ColourOverride. Setters that affect the chart raise PropertyChanged and, when the owning graph
 * is the one selected in the shared app, refresh it or patch the tagged series in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace Spanner2
{
    /// <summary>
    /// Implements INotifyPropertyChanged so bound editors see changes; setters notify before
    /// touching the chart, so listeners are told even when no graph is selected.
    /// </summary>
    public class GraphItemObj : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Single-source result of ResolveSource for a Code without spaces. At most one of property
        /// or method is set, and salesIndex stays -1 unless neither resolved; GetValue(object)
        /// checks them in that order.
        /// </summary>
        public PropertyInfo property;
        public MethodInfo method;
        public int salesIndex;

        /// <summary>
        /// Parallel lists filled by ResolveSource for a Code with spaces, one entry per step at the
        /// same index. commands holds the operator word, and the operand goes in one of the other
        /// lists (a property, a method, a sales index or store slot in salesIndices, or a constant
        /// in doubles), with the rest holding null, -1 or 0.
        /// </summary>
        public List<PropertyInfo> properties;
        public List<MethodInfo> methods;
        public List<int> salesIndices;
        public List<string> commands;
        public List<double> doubles;
        public MeasureObj numberFormatMeasure;


        /// <summary>
        /// Rules parsed by ColourOverride, or null when no override is set; StringColour and
        /// StringColourLegend read them in list order, so the first matching rule wins.
        /// </summary>
        public List<StringStringStringObj> stringColours;

        /// <summary>
        /// CallerMemberName fills in the caller's name when none is passed, but every setter here
        /// passes nameof explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // The null-conditional invoke makes raising the event with no subscribers a no-op.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // backwards compatible method of referencing PropertyChanged from interface methods
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        private GraphDefinitionObj graph;
        public GraphDefinitionObj Graph
        {
            get { return graph; }
            set
            {
                // The other setters find their series through this graph, so changing it redirects
                // later chart updates.
                graph = value;
                NotifyPropertyChanged(nameof(Graph));
            }
        }

        public string header;
        public string Header
        {
            // Null reads as empty, so SettingsString and bindings never see null.
            get { return (string.IsNullOrEmpty(header) ? string.Empty : header); }
            set
            {
                header = value;
                NotifyPropertyChanged(nameof(Header));

                // The chart is patched only when this item's graph is the one selected in the
                // shared app and a document is open; otherwise only the stored value and the
                // notification change.
                if (graph != null
                    && MainWindow.SharedApp != null
                    && MainWindow.SharedApp.SelectedGraph != null
                    && MainWindow.SharedApp.SelectedDocument != null
                    && MainWindow.SharedApp.SelectedGraph == graph)
                {
                    // Series are matched to items by a Tag holding this object, so a series built
                    // for another item is never renamed.
                    var series = graph.Series.FirstOrDefault(s => s.Tag == this);
                    if (series != null)
                    {
                        // The displayed name goes through LanguageSubstitution, while the raw
                        // header is what is stored and saved.
                        series.Name = MainWindow.SharedApp.LanguageSubstitution(header);
                    }
                }
            }
        }

        public string code;
        public string Code
        {
            // Null reads as empty, so the Contains and Split calls in ResolveSource always get a
            // string.
            get { return (string.IsNullOrEmpty(code) ? string.Empty : code); }
            set
            {
                code = value;
                // This setter does not call ResolveSource itself; until something does, GetValue
                // keeps using the previous resolution.
                NotifyPropertyChanged(nameof(Code));
                
                // Header and Colour patch the series directly, but a Code change needs the data
                // re-read, so the whole graph is refreshed, and only while a series tagged with
                // this item is shown.
                if (graph != null
                    && MainWindow.SharedApp != null
                    && MainWindow.SharedApp.SelectedGraph != null
                    && MainWindow.SharedApp.SelectedDocument != null
                    && MainWindow.SharedApp.SelectedGraph == graph
                    && graph.Series.FirstOrDefault(s => s.Tag == this) != null)
                {
                    graph.Refresh();
                }
            }
        }


        /// <summary>
        /// Index read by Aggregate: 0 Sum, 1 Average, 2 Count, 3 First, 4 Last. Any other number
        /// behaves as Sum.
        /// </summary>
        private int aggregateIndex;
        public int AggregateIndex
        {
            get { return aggregateIndex; }
            set
            {
                aggregateIndex = value;
                NotifyPropertyChanged(nameof(AggregateIndex));

                // Same selected-graph guard as Code, so a redraw happens only when this item's
                // series is on screen.
                if (graph != null
                    && MainWindow.SharedApp != null
                    && MainWindow.SharedApp.SelectedGraph != null
                    && MainWindow.SharedApp.SelectedDocument != null
                    && MainWindow.SharedApp.SelectedGraph == graph
                    && graph.Series.FirstOrDefault(s => s.Tag == this) != null)
                {
                    graph.Refresh();
                }
            }
        }

        /// <summary>
        /// Name view of aggregateIndex, used by AggregateValues and SettingsString. The five names
        /// survive a round trip through the setter, and anything else comes back as Sum.
        /// </summary>
        public string Aggregate
        {
            get
            {
                switch (aggregateIndex)
                {
                    case 1:
                        return "Average";
                    case 2:
                        return "Count";
                    case 3:
                        return "First";
                    case 4:
                        return "Last";
                    default:
                        return "Sum";
                }
            }
            set
            {
                // Matching is case-sensitive, so null, empty, unknown names and spellings such as
                // "average" all fall back to index 0, Sum.
                if (string.IsNullOrEmpty(value))
                {
                    aggregateIndex = 0;
                }
                else
                {
                    switch (value)
                    {
                        case "Average":
                            aggregateIndex = 1;
                            break;
                        case "Count":
                            aggregateIndex = 2;
                            break;
                        case "First":
                            aggregateIndex = 3;
                            break;
                        case "Last":
                            aggregateIndex = 4;
                            break;
                        default:
                            aggregateIndex = 0;
                            break;
                    }
                }
                // Only Aggregate is notified and no graph refresh happens here, unlike the
                // AggregateIndex setter.
                NotifyPropertyChanged(nameof(Aggregate));
            }
        }

        private int axisIndex;
        public int AxisIndex
        {
            get { return axisIndex; }
            set
            {
                axisIndex = value;
                NotifyPropertyChanged(nameof(AxisIndex));

                if (graph != null
                    && MainWindow.SharedApp != null
                    && MainWindow.SharedApp.SelectedGraph != null
                    && MainWindow.SharedApp.SelectedDocument != null
                    && MainWindow.SharedApp.SelectedGraph == graph
                    && graph.Series.FirstOrDefault(s => s.Tag == this) != null)
                {
                    graph.Refresh();
                }
            }
        }

        /// <summary>
        /// Enum view over axisIndex by declaration order (0 X, 1 Y, 2 Y2, 3 Z, 4 Colour, 5 None).
        /// Setting it writes the field directly, without notifying or refreshing.
        /// </summary>
        public AxisType Axis
        {
            get { return (AxisType)axisIndex; }
            set { axisIndex = (int)value; }
        }

        private int group;
        /// <summary>
        /// 0 means ungrouped, which GroupDisplay shows as blank. This setter accepts any value and
        /// does not refresh the graph.
        /// </summary>
        public int Group
        {
            get { return group; }
            set
            {
                group = value;
                NotifyPropertyChanged(nameof(Group));
            }
        }
        public string GroupDisplay
        {
            // Example: group 3 shows "3", while group 0 or a negative group shows an empty box.
            get { return (group > 0 ? group.ToString() : string.Empty); }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    group = 0;
                }
                else
                {
                    // Only positive whole numbers are kept: "2" gives 2, while "0", "-1" or "two"
                    // all reset to 0, ungrouped. Parsing uses the current culture.
                    if (int.TryParse(value, out int i) && i > 0)
                    {
                        group = i;
                    }
                    else
                    {
                        group = 0;
                    }
                }
                // Only GroupDisplay is notified here, although the group field changes as well.
                NotifyPropertyChanged(nameof(GroupDisplay));

                if (graph != null
                    && MainWindow.SharedApp != null
                    && MainWindow.SharedApp.SelectedGraph != null
                    && MainWindow.SharedApp.SelectedDocument != null
                    && MainWindow.SharedApp.SelectedGraph == graph
                    && graph.Series.FirstOrDefault(s => s.Tag == this) != null)
                {
                    graph.Refresh();
                }
            }
        }

        /// <summary>
        /// Stored as valueStyleIndex by declaration order, so inserting a member changes what saved
        /// ValueStyleIndex numbers mean.
        /// </summary>
        public enum ValueStyles
        {
            Value,
            ShareOfRecords
        }

        private int valueStyleIndex;
        public int ValueStyleIndex
        {
            get { return valueStyleIndex; }
            set
            {
                valueStyleIndex = value;
                NotifyPropertyChanged(nameof(ValueStyleIndex));

                if (graph != null
                    && MainWindow.SharedApp != null
                    && MainWindow.SharedApp.SelectedGraph != null
                    && MainWindow.SharedApp.SelectedDocument != null
                    && MainWindow.SharedApp.SelectedGraph == graph
                    && graph.Series.FirstOrDefault(s => s.Tag == this) != null)
                {
                    graph.Refresh();
                }
            }
        }

        /// <summary>
        /// Writes the index field directly, without the notification or refresh that
        /// ValueStyleIndex raises.
        /// </summary>
        public ValueStyles ValueStyle
        {
            get { return (ValueStyles)valueStyleIndex; }
            set { valueStyleIndex = (int)value; }
        }

        private int type;
        /// <summary>
        /// Series type held as an int matching SeriesTypes by declaration order; SettingsString
        /// saves this number.
        /// </summary>
        public int Type
        {
            get { return type; }
            set
            {
                type = value;
                NotifyPropertyChanged(nameof(Type));

                if (graph != null
                    && MainWindow.SharedApp != null
                    && MainWindow.SharedApp.SelectedGraph != null
                    && MainWindow.SharedApp.SelectedDocument != null
                    && MainWindow.SharedApp.SelectedGraph == graph
                    && graph.Series.FirstOrDefault(s => s.Tag == this) != null)
                {
                    graph.Refresh();
                }
            }
        }

        /// <summary>
        /// Writes the type field directly, without the notification or refresh that Type raises.
        /// </summary>
        public SeriesTypes SeriesType
        {
            get { return (SeriesTypes)type; }
            set { type = (int)value; }
        }


        /// <summary>
        /// SettingsString persists Type as a member's position, so the members must keep their
        /// order: 0 Column through 7 StackedLine.
        /// </summary>
        public enum SeriesTypes
        {
            Column,
            Row,
            Line,
            Scatter,
            Bubble,
            StackedColumn,
            StackedRow,
            StackedLine
        }

        /// <summary>
        /// AxisIndex is saved as a number, so these positions are what settings strings hold.
        /// </summary>
        public enum AxisType
        {
            X,
            Y,
            Y2,
            Z,
            Colour,
            None
        }

        public string swapFormat;

        // format should be a string such as "N1"
        // it can alternatively be a general string starting with a colon to denote a specific purpose
        // the following custom formats apply
        //      area - for an area measure (not displayed in text axes)
        private string numberFormat = "N0";
        /// <summary>
        /// Besides .NET numeric format strings, Formatter treats the words linear and area (in any
        /// case) specially. ResolveSource also treats a value equal to a document measure's Code as
        /// a pointer to that measure's format.
        /// </summary>
        public string NumberFormat
        {
            // Null reads as empty. The field starts as N0, so a new item shows whole numbers with
            // group separators.
            get { return (string.IsNullOrEmpty(numberFormat) ? string.Empty : numberFormat); }
            set
            {
                // Setting this does not update formatMeasure; that needs ResolveSource to run
                // again.
                numberFormat = value;
                NotifyPropertyChanged(nameof(NumberFormat));

                if (graph != null
                    && MainWindow.SharedApp != null
                    && MainWindow.SharedApp.SelectedGraph != null
                    && MainWindow.SharedApp.SelectedDocument != null
                    && MainWindow.SharedApp.SelectedGraph == graph
                    && graph.Series.FirstOrDefault(s => s.Tag == this) != null)
                {
                    graph.Refresh();
                }
            }
        }

        /// <summary>
        /// Shows an area with a unit chosen by the shared app's measurement system string. Whole
        /// values print every digit with no grouping, and fractional ones are rounded: 12.6 becomes
        /// "13mm²" in mm and "12.6cm²" in cm.
        /// </summary>
        public string AreaFormatter(double value)
        {
            if (MainWindow.SharedApp.measurementSystem == "mm")
            {
                if (value % 1 == 0)
                {
                    return value.ToString() + "mm²";
                }
                else
                {
                    return value.ToString("N0") + "mm²";
                }
            }
            else if (MainWindow.SharedApp.measurementSystem == "cm" || MainWindow.SharedApp.measurementSystem == "mcm")
            {
                if (value % 1 == 0)
                {
                    return value.ToString() + "cm²";
                }
                else
                {
                    return value.ToString("N1") + "cm²";
                }
            }
            else
            {
                if (value % 1 == 0)
                {
                    return value.ToString() + "in²";
                }
                else
                {
                    return value.ToString("N1") + "in²";
                }
            }
        }
        /// <summary>
        /// Turns a length into text in the measurement system's unit. The mcm case mixes metres and
        /// centimetres, and the default case writes inches with a fraction in sixteenths.
        /// </summary>
        public string LinearFormatter(double value)
        {
            switch (MainWindow.SharedApp.measurementSystem)
            {
                // From 100 up, whole metres come from truncating value/100 and the remainder is
                // shown as positive cm: 250 gives "2m 50cm", -250 gives "-2m 50cm", and 300 gives
                // "3m" with no cm part.
                case "mcm":
                    // Values strictly between -100 and 100 stay in centimetres, so 42.36 gives
                    // "42.4cm".
                    if (!(value >= 100 || value <= -100)) //show as cm
                    {
                        return Math.Round(value,1).ToString() + "cm";  
                    }
                    //show as metres and cm
                    return Math.Truncate(value / 100).ToString() + "m" + (value % 100 == 0 ? string.Empty : " " + Math.Round(Math.Abs(value % 100), 1).ToString() + "cm");
                case "cm":
                    // cm rounds to one decimal and mm to a whole number. Math.Round rounds halves
                    // to even by default, so 2.5 mm shows as "2mm".
                    return Math.Round(value, 1).ToString() + "cm";
                case "mm":
                    return Math.Round(value).ToString() + "mm";
                default:
                    // In inches, whole values print as they are, and a fractional part of 0.96875
                    // (31/32) or more is rounded to the nearest inch, so 2.98 gives "3in".
                    if (!(value % 1 == 0))
                    {
                        if (!(Math.Abs(value % 1) >= 0.96875)) //not grossly a 1 to make 'in'
                        {
                            // Otherwise the whole inches are truncated toward zero and the
                            // absolute fraction is shown in sixteenths: 3.3 gives "3in ⁵⁄₁₆",
                            // because 0.3 lies between 9/32 and 11/32.
                            return Math.Truncate(value/1).ToString() + "in" + Sixteenth(Math.Abs(value % 1));
                        }
                        else
                        {
                            return Math.Round(value).ToString() + "in";
                        }
                    }
                    else //clean number
                    {
                        return value.ToString() + "in";
                    }
                }
        }

        /// <summary>
        /// Rounds a fraction in [0, 1) to the nearest sixteenth, using odd 32nds as the cut points,
        /// and returns the glyph in lowest terms with a leading space (8/16 shows as ½). Below 1/32
        /// it returns empty, so 3.02 inches prints as "3in".
        /// </summary>
        public string Sixteenth(double fraction)
        {
            if (fraction < 1.0 / 32) return string.Empty;
            else if (fraction < 3.0 / 32) return " ¹⁄₁₆";
            else if (fraction < 5.0 / 32) return " ⅛";
            else if (fraction < 7.0 / 32) return " ³⁄₁₆";
            else if (fraction < 9.0 / 32) return " ¼";
            else if (fraction < 11.0 / 32) return " ⁵⁄₁₆";
            else if (fraction < 13.0 / 32) return " ⅜";
            else if (fraction < 15.0 / 32) return " ⁷⁄₁₆";
            else if (fraction < 17.0 / 32) return " ½";
            else if (fraction < 19.0 / 32) return " ⁹⁄₁₆";
            else if (fraction < 21.0 / 32) return " ⅝";
            else if (fraction < 23.0 / 32) return " ¹¹⁄₁₆";
            else if (fraction < 25.0 / 32) return " ¾";
            else if (fraction < 27.0 / 32) return " ¹³⁄₁₆";
            else if (fraction < 29.0 / 32) return " ⅞";
            else return " ¹⁵⁄₁₆";
        }

        /// <summary>
        /// Measure whose number format overrides NumberFormat. ResolveSource sets it when
        /// NumberFormat equals a document measure's Code and leaves it null otherwise.
        /// </summary>
        private MeasureObj formatMeasure;
        /// <summary>
        /// Picks one formatter, in this order: the resolved measure's own format, the linear or
        /// area unit formatters, a .NET format string applied with the current culture, or plain
        /// ToString when the format is empty. An invalid format string makes double.ToString throw
        /// FormatException.
        /// </summary>
        public string Formatter(double value)
        {
            if (formatMeasure != null)
            {
                return formatMeasure.SelectedNumberFormat.ValueString(value);
            }
            else if(string.Equals(@"linear", NumberFormat, StringComparison.OrdinalIgnoreCase))
            {
                return LinearFormatter(value);
            }
            else if (string.Equals("area", NumberFormat, StringComparison.OrdinalIgnoreCase))
            {
                return AreaFormatter(value);
            }
            else if (!string.IsNullOrEmpty(numberFormat))
            {
                return value.ToString(numberFormat);
            }
            else
            {
                return value.ToString();
            }
        }

        /// <summary>
        /// Fill colour name. The getter substitutes Red for null or empty, so saved settings always
        /// carry a colour.
        /// </summary>
        private string colour = "Red";
        public string Colour
        {
            get { return (string.IsNullOrEmpty(colour) ? "Red" : colour); }
            set
            {
                colour = value;
                NotifyPropertyChanged(nameof(Colour));
                if (graph != null
                    && MainWindow.SharedApp != null
                    && MainWindow.SharedApp.SelectedGraph != null
                    && MainWindow.SharedApp.SelectedDocument != null
                    && MainWindow.SharedApp.SelectedGraph == graph)
                {
                    var series = graph.Series.FirstOrDefault(s => s.Tag == this);
                    if (series != null)
                    {
                        // The Fill property is looked up by reflection and the step is skipped for
                        // any series that has no Fill.
                        var prop = series.GetType().GetProperty("Fill");
                        if (prop != null)
                        {
                            // The paint is built by the graph from the colour string.
                            prop.SetValue(series, graph.SKSolidColorPaint(colour));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stroke colour, used together with LineThickness; Black replaces null or empty on read.
        /// </summary>
        private string lineColour = "Black";
        public string LineColour
        {
            get { return (string.IsNullOrEmpty(lineColour) ? "Black" : lineColour); }
            set
            {
                lineColour = value;
                NotifyPropertyChanged(nameof(LineColour));

                if (graph != null
                    && MainWindow.SharedApp != null
                    && MainWindow.SharedApp.SelectedGraph != null
                    && MainWindow.SharedApp.SelectedDocument != null
                    && MainWindow.SharedApp.SelectedGraph == graph)
                {
                    var series = graph.Series.FirstOrDefault(s => s.Tag == this);
                    if (series != null)
                    {
                        // Stroke is found the same reflective way as Fill and also uses the
                        // current lineThickness, so colour and thickness are applied together.
                        var prop = series.GetType().GetProperty("Stroke");
                        if (prop != null)
                        {
                            //We don't want a coloured stroke around the graph's tap indication circle unless there is actually meant to be a line
                            //so we need to replace it with null if zero thickness
                            prop.SetValue(series, (lineThickness <= 0 ? null : graph.SKSolidColorPaint(lineColour,lineThickness)));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Negative sizes are ignored, but PropertyChanged is still raised so a bound editor
        /// re-reads and shows the kept value.
        /// </summary>
        private double pointSize = 10d;
        public double PointSize
        {
            get { return pointSize; }
            set
            {
                if (value >= 0d)
                {
                    pointSize = value;
                }
                NotifyPropertyChanged(nameof(PointSize));
            }
        }
        /// <summary>
        /// Defaults to 0.5. Zero is allowed and means no stroke, and negative values are dropped
        /// while the property is still notified.
        /// </summary>
        private float lineThickness = 0.5f;
        public float LineThickness
        {
            get { return lineThickness; }
            set
            {
                if (value >= 0f)
                {
                    lineThickness = value;
                }
                NotifyPropertyChanged(nameof(LineThickness));
            }
        }
        /// <summary>
        /// Text-editor view of lineThickness. Empty text means 0 (no line), a non-negative number
        /// is taken as is, and anything else, negatives included, resets to 0.5. Parsing uses the
        /// current culture, while SettingsString writes the invariant form.
        /// </summary>
        public string LineThicknessDisplay
        {
            get { return lineThickness.ToString(); }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    lineThickness = 0f;
                }
                else
                {
                    if (float.TryParse(value, out float i) && i >= 0f)
                    {
                        lineThickness = i;
                    }
                    else
                    {
                        lineThickness = 0.5f;
                    }
                }
                // The series Stroke is updated here without the selected-graph check the colour
                // setters use, so graph must be set before this setter runs.
                var series = graph.Series.FirstOrDefault(s => s.Tag == this);
                if (series != null)
                {
                    var prop = series.GetType().GetProperty("Stroke");
                    if (prop != null)
                    {
                        //We don't want a coloured stroke around the graph's tap indication circle unless there is actually meant to be a line
                        //so we need to replace it with null if zero thickness
                        prop.SetValue(series, (lineThickness <= 0 ? null : graph.SKSolidColorPaint(lineColour, lineThickness)));
                    }
                }
                NotifyPropertyChanged(nameof(LineThicknessDisplay));
            }
        }

        /// <summary>
        /// Ten slots for the store, recall and storevalue step commands. They belong to this item
        /// and keep their values between CalcValue calls, so a recall before any store in the same
        /// Code reads whatever the last evaluation left (0 at first).
        /// </summary>
        double[] stores = new double[10];
        string colourOverride;
        /// <summary>
        /// Colour rules written as space-separated triples, each passed in order to
        /// StringStringStringObj, with &lt;sp&gt; in the third word standing for a space. For
        /// example, "&lt;10 Red Low &gt;=10 Green High&lt;sp&gt;stock" gives two rules.
        /// </summary>
        public string ColourOverride
        {
            get { return (string.IsNullOrEmpty(colourOverride) ? string.Empty : colourOverride); }
            set
            {
                colourOverride = value;
                if (string.IsNullOrEmpty(colourOverride))
                {
                    stringColours = null;
                }
                else
                {
                    // The text is split on single spaces, so no word in a triple can hold a space;
                    // that is why the third word encodes spaces as <sp>.
                    var parts = colourOverride.Split(" ");
                    if (parts.Length >= 3)
                    {
                        stringColours = new List<StringStringStringObj>();
                        // i walks the last word of each complete triple, so trailing words that do
                        // not finish a triple are ignored: 7 words give 2 rules.
                        for (int i = 2; i < parts.Length; i += 3)
                        {
                            stringColours.Add(new StringStringStringObj(parts[i-2],parts[i - 1], parts[i].Replace("<sp>"," ")));
                        }
                    }
                    else
                    {
                        // Fewer than three words yields no rules at all.
                        stringColours = null;
                    }
                }
                NotifyPropertyChanged(nameof(ColourOverride));
            }
        }

        /// <summary>
        /// Graph is set through its property, so a change notification fires; nothing is resolved
        /// until ResolveSource is called.
        /// </summary>
        public GraphItemObj(GraphDefinitionObj graphDefinition)
        {
            Graph = graphDefinition;
        }

        /// <summary>
        /// Serialises the saved settings as one pipe-separated line that starts with the tag
        /// GraphItem, with each entry written as Item.Name=value.
        /// </summary>
        public string SettingsString()
        {
            // Pipes in Header, Code and Aggregate are escaped as <pipe> so they cannot split the
            // line. PointSize and LineThickness use the invariant culture so the decimal separator
            // is always a dot, and axis, value style and type are written as index numbers.
            var list = new List<string> {
                "GraphItem"
                , "Item.Header=" + Header.Replace("|","<pipe>")
                , "Item.Code=" + Code.Replace("|", "<pipe>")
                , "Item.Aggregate=" + Aggregate.Replace("|", "<pipe>")
                , "Item.AxisIndex=" + AxisIndex.ToString()
                , "Item.GroupDisplay=" + GroupDisplay
                , "Item.NumberFormat=" + NumberFormat
                , "Item.Colour=" + Colour
                , "Item.ColourOverride=" + ColourOverride
                , "Item.PointSize=" + PointSize.ToString(System.Globalization.CultureInfo.InvariantCulture)
                , "Item.LineColour=" + LineColour
                , "Item.LineThickness=" + LineThickness.ToString(System.Globalization.CultureInfo.InvariantCulture)
                , "Item.ValueStyleIndex=" + ValueStyleIndex.ToString()
                , "Item.Type=" + Type.ToString()
            };

            return string.Join("|", list);
        }

        /// <summary>
        /// Returns the String3 label of the first rule whose comparison holds for d, matching the
        /// same way as the double StringColour overload. Non-finite values, and values that match
        /// nothing, give the SpannerLanguage Not and Found words. The loop reads stringColours
        /// directly, so rules must be set.
        /// </summary>
        public string StringColourLegend(double d)
        {
            if (!double.IsFinite(d))
            {
                return $@"{SpannerLanguage.Not} {SpannerLanguage.Found}";
            }
            else
            {
                foreach (var arr in stringColours)
                {
                    // Keeps only '.' and the digits 0 to 9 from the rule text, so "<=12.5" yields
                    // "12.5"; the operator prefix is checked separately below.
                    var dig = new string(arr.String1.Where(c => c > 45 && c < 58 && c != 47).ToArray());
                    if (dig.Length > 0)
                    {
                        try
                        {
                            // Text with more than one dot makes this throw, and the empty catch
                            // then skips the rule and moves on to the next.
                            double dArr = Convert.ToDouble(dig, System.Globalization.CultureInfo.InvariantCulture);
                            // "<=" is tested before "<" and ">=" before ">", so the two-character
                            // operators take effect; a rule with no operator can only match
                            // through the exact text comparison.
                            if (arr.String1.StartsWith(@"<=") && d <= dArr)
                            {
                                return arr.String3;
                            }
                            if (arr.String1.StartsWith(@"<") && d < dArr)
                            {
                                return arr.String3;
                            }
                            if (arr.String1.StartsWith(@">=") && d >= dArr)
                            {
                                return arr.String3;
                            }
                            if (arr.String1.StartsWith(@">") && d > dArr)
                            {
                                return arr.String3;
                            }
                            if (arr.String1.StartsWith(@"=") && d == dArr)
                            {
                                return arr.String3;
                            }
                            // Exact match against the invariant text of d, so d = 5 matches the
                            // rule "5".
                            if (d.ToString(System.Globalization.CultureInfo.InvariantCulture) == arr.String1)
                            {
                                return arr.String3;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                return SpannerLanguage.Not + " " + SpannerLanguage.Found;
            }
        }

        /// <summary>
        /// Picks a colour for a boxed value by dispatching to the overload for its runtime type.
        /// With no rules, or for any other type such as float or decimal, fallBackColour is
        /// returned unchanged.
        /// </summary>
        public string StringColour(object val, string fallBackColour)
        {
            if (stringColours != null && stringColours.Count > 0)
            {
                if (val is int)
                {
                    return StringColour((int)val, fallBackColour);
                }
                else if (val is string)
                {
                    return StringColour((string)val, fallBackColour);
                }
                else if (val is double)
                {
                    return StringColour((double)val, fallBackColour);
                }
                else if (val is Int64)
                {
                    return StringColour((Int64)val, fallBackColour);
                }
                else if (val is bool)
                {
                    return StringColour((bool)val, fallBackColour);
                }
            }
            return fallBackColour;
        }

        /// <summary>
        /// Compares the text with String1 exactly and case-sensitively, and returns String2 on a
        /// match; null text never matches.
        /// </summary>
        private string StringColour(string s, string fallBackColour)
        {
            if (s == null)
            {
                return fallBackColour;
            }
            foreach (var arr in stringColours)
            {
                if (arr.String1 == s)
                {
                    return arr.String2;
                }
            }
            return fallBackColour;
        }

        /// <summary>
        /// Only rules whose String1 parses as a boolean are compared with b (bool.TryParse accepts
        /// true or false in any case); other rules are skipped.
        /// </summary>
        private string StringColour(bool b ,string fallBackColour)
        {
            foreach (var arr in stringColours)
            {
                if (bool.TryParse(arr.String1, out bool conv1))
                {
                    if (conv1 == b)
                    {
                        return arr.String2;
                    }
                }
            }
            return fallBackColour;
        }

        /// <summary>
        /// Integer matching keeps only the digits of String1, so "&gt;=20" compares against 20.
        /// Unlike the double overload, a rule without an operator never matches here.
        /// </summary>
        private string StringColour(int i, string fallBackColour)
        {
            foreach (var arr in stringColours)
            {
                var dig = new string(arr.String1.Where(c => c > 47 && c < 58).ToArray());
                if (dig.Length > 0)
                {
                    try
                    {
                        // Digit strings too long for Int32 throw OverflowException, and the empty
                        // catch turns that into skipping the rule.
                        int dArr = Convert.ToInt32(dig);
                        // Operators are tested longest first, so "<=" and ">=" are not read as "<"
                        // and ">".
                        if (arr.String1.StartsWith(@"<=") && i <= dArr)
                        {
                            return arr.String2;
                        }
                        if (arr.String1.StartsWith(@"<") && i < dArr)
                        {
                            return arr.String2;
                        }
                        if (arr.String1.StartsWith(@">=") && i >= dArr)
                        {
                            return arr.String2;
                        }
                        if (arr.String1.StartsWith(@">") && i > dArr)
                        {
                            return arr.String2;
                        }
                        if (arr.String1.StartsWith(@"=") && i == dArr)
                        {
                            return arr.String2;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return fallBackColour;
        }

        /// <summary>
        /// Same rules as the int overload, read as 64-bit numbers.
        /// </summary>
        private string StringColour(Int64 l, string fallBackColour)
        {
            foreach (var arr in stringColours)
            {
                var dig = new string(arr.String1.Where(c => c > 47 && c < 58).ToArray());
                if (dig.Length > 0)
                {
                    try
                    {
                        Int64 dArr = Convert.ToInt64(dig);
                        if (arr.String1.StartsWith(@"<=") && l <= dArr)
                        {
                            return arr.String2;
                        }
                        if (arr.String1.StartsWith(@"<") && l < dArr)
                        {
                            return arr.String2;
                        }
                        if (arr.String1.StartsWith(@">=") && l >= dArr)
                        {
                            return arr.String2;
                        }
                        if (arr.String1.StartsWith(@">") && l > dArr)
                        {
                            return arr.String2;
                        }
                        if (arr.String1.StartsWith(@"=") && l == dArr)
                        {
                            return arr.String2;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return fallBackColour;
        }

        /// <summary>
        /// Double matching also keeps '.' in the extracted number and adds an exact text match. NaN
        /// and infinities skip every rule and get fallBackColour.
        /// </summary>
        private string StringColour(double d, string fallBackColour)
        {
            if (!double.IsFinite(d))
            {
                return fallBackColour;
            }
            else
            {
                foreach (var arr in stringColours)
                {
                    var dig = new string(arr.String1.Where(c => c > 45 && c < 58 && c != 47).ToArray());
                    if (dig.Length > 0)
                    {
                        try
                        {
                            double dArr = Convert.ToDouble(dig, System.Globalization.CultureInfo.InvariantCulture);
                            if (arr.String1.StartsWith(@"<=") && d <= dArr)
                            {
                                return arr.String2;
                            }
                            if (arr.String1.StartsWith(@"<") && d < dArr)
                            {
                                return arr.String2;
                            }
                            if (arr.String1.StartsWith(@">=") && d >= dArr)
                            {
                                return arr.String2;
                            }
                            if (arr.String1.StartsWith(@">") && d > dArr)
                            {
                                return arr.String2;
                            }
                            if (arr.String1.StartsWith(@"=") && d == dArr)
                            {
                                return arr.String2;
                            }
                            if (d.ToString(System.Globalization.CultureInfo.InvariantCulture) == arr.String1)
                            {
                                return arr.String2;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                return fallBackColour;
            }
        }

        /// <summary>
        /// Reduces a sequence of raw property or sales values to one number according to Aggregate;
        /// an empty sequence gives 0.
        /// </summary>
        public double AggregateValues(IEnumerable<object> vals)
        {

            if (vals.Any())
            {
                // First, Last and Count replace the sequence with a single element, so the sum
                // below returns that element or the count. Five values with Count, nulls included,
                // become the single int 5, which sums to 5.0.
                switch (Aggregate)
                {
                    case "Last":
                        vals = new List<object> { vals.Last() };
                        break;
                    case "First":
                        vals = new List<object> { vals.First() };
                        break;
                    case "Count":
                        vals = new List<object> { vals.Count() };
                        break;
                    default:
                        break;
                }

                // Finds the most common runtime type among the non-null values, with ties going to
                // the type seen first. Only values of that type are summed or averaged, so [1.5,
                // 2.5, 3] with Sum gives 4.0 and the int is left out. A null First or Last leaves
                // no type, and the result is 0.
                var testObject = vals
                    .Where(obj => obj != null)
                    .Select(obj => obj.GetType())
                    .GroupBy(t => t)
                    .Select(g => new { type = g.Key, count = g.Count() })
                    .OrderByDescending(fn => fn.count)
                    .FirstOrDefault();

                if (testObject != null)
                {
                    if (Aggregate == "Average")
                    {
                        if (testObject.type.Name == "Double")
                        {
                            return vals.OfType<double>().Average();
                        }
                        else if (testObject.type.Name == "Int32")
                        {
                            return vals.OfType<int>().Average(i => Convert.ToDouble(i));
                        }
                        else if (testObject.type.Name == "Int64")
                        {
                            // Int64 values are scaled before averaging by a divisor chosen from
                            // the measurement system: 1000 for mm, 10000 when the system contains
                            // cm, and 25400 otherwise. For example, 50000 in mm counts as 50.
                            double denom = (MainWindow.SharedApp.measurementSystem == "mm" ? 1000 : (MainWindow.SharedApp.measurementSystem.Contains("cm") ? 10000 : 25400));
                            return vals.OfType<long>().Average(l => l / denom);
                        }
                        else if (testObject.type.Name == "Boolean")
                        {
                            // Booleans count as 1 or 0, so Average gives the share that are true:
                            // three trues out of four give 0.75.
                            return vals.OfType<bool>().Average(b => b ? 1.0 : 0.0);
                        }
                        // Any other most common type, such as string, yields 0.
                        return 0;
                    }
                    else
                    {
                        // This branch serves Sum and also First, Last and Count, which were
                        // already reduced to one element above.
                        if (testObject.type.Name == "Double")
                        {
                            return vals.OfType<double>().Sum();
                        }
                        else if (testObject.type.Name == "Int32")
                        {
                            return vals.OfType<int>().Sum(i => Convert.ToDouble(i));
                        }
                        else if (testObject.type.Name == "Int64")
                        {
                            double denom = (MainWindow.SharedApp.measurementSystem == "mm" ? 1000 : (MainWindow.SharedApp.measurementSystem.Contains("cm") ? 10000 : 25400));
                            return vals.OfType<long>().Sum(l => l / denom);
                        }
                        else if (testObject.type.Name == "Boolean")
                        {
                            return vals.OfType<bool>().Sum(b => b ? 1.0 : 0.0);
                        }
                        return 0;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Resolves against the document selected in the shared app. It does nothing when no app or
        /// document is available, leaving the previous resolution in place.
        /// </summary>
        public void ResolveSource()
        {
            if(MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedDocument != null)
            {
                ResolveSource(MainWindow.SharedApp.SelectedDocument);
            }
        }

        /// <summary>
        /// Parses Code into the fields GetValue reads. A Code with spaces becomes a list of step
        /// commands, a Code with a dot is read as Type.Member, and any other Code names a member of
        /// the type matching the graph's data type. In each mode, a name that is neither a property
        /// nor a method is tried as a sales code.
        /// </summary>
        public void ResolveSource(DocumentObj document)
        {
            // formatMeasure is re-read on every call, so Formatter follows a changed NumberFormat
            // only after this runs.
            formatMeasure = document.Measures.FirstOrDefault(m => m.Code == NumberFormat);

            // Reset before resolving so a sales index, property or method from an earlier Code never survives.
            salesIndex = -1;
            property = null;
            method = null;
            // In step mode the object type comes from the graph's data type, several spellings of
            // Point of Sale are accepted, and every unlisted type, Classification included, is
            // read as products.
            if (Code.Contains(@" "))
            {
                Type type;
                switch (graph.DataType)
                {
                    case "Planogram":
                    case "Planogram x Classification":
                        type = typeof(PlanogramObj);
                        break;
                    case "Bay":
                        type = typeof(BayObj);
                        break;
                    case "Fitting":
                        type = typeof(FittingObj);
                        break;
                    case "Position":
                        type = typeof(PositionObj);
                        break;
                    case "Point of Sale":
                    case "Point Of Sale":
                    case "PointOfSale":
                    case "PointofSale":
                        type = typeof(PointOfSaleObj);
                        break;
                    default:
                        type = typeof(ProductObj);
                        break;
                }

                // Only readable properties returning int, long, double or bool can serve as
                // operands, since AggregateValues converts only those types.
                var props = type.GetProperties()
                    .Where(prp => prp.CanRead && (prp.PropertyType.Name == "Int32" || prp.PropertyType.Name == "Int64" || prp.PropertyType.Name == "Double" || prp.PropertyType.Name == "Boolean"))
                    .Select(prp => new KeyValuePair<string, PropertyInfo>(prp.Name,prp)).ToDictionary();

                // GetMethods lists every overload, so methods are grouped by name and the first is
                // kept; otherwise ToDictionary would throw on duplicate keys.
                var methds = type.GetMethods()
                    .Where(m => m.ReturnType.Name == "Int32" || m.ReturnType.Name == "Int64" || m.ReturnType.Name == "Double" || m.ReturnType.Name == "Boolean")
                    .GroupBy(m => m.Name)
                    .Select(g => new KeyValuePair<string, MethodInfo>(g.Key, g.First())).ToDictionary();

                //Start by breaking the Code down
                var parts = Code.Split(" ", StringSplitOptions.None).Where(s => !string.IsNullOrEmpty(s)).ToArray();

                
                //Is the first parameter a property, method or sales measure
                //if so, it is the initial value rather than a command
                int e = (props.Any(kvp => kvp.Key == parts[0]) || methds.Any(kvp => kvp.Key == parts[0]) || parts[0].Length - parts[0].Replace("_", string.Empty).Length == 3 ? 0 : 1);

                //resolve the source for a series of data sources and instructions
                commands = new List<string>();
                salesIndices = new List<int>();
                properties = new List<PropertyInfo>();
                methods = new List<MethodInfo>();
                doubles = new List<double>();
                // e starts at 0 when the first word is itself an operand (a property, a method, or
                // a sales code with exactly three underscores), which is then read as an implicit
                // Get; otherwise e starts at 1. Each pass pairs the command word parts[e-1] with
                // the operand parts[e]. "Height times Width" gives Get Height, times Width, and
                // "value 2 times Width" gives value 2, times Width. A trailing command with no
                // operand is dropped.
                for (; e < parts.Length; e += 2)
                {
                    string part;
                    if (e == 0)
                    {
                        // The implicit first step is named Get so that CalcValue starts its total
                        // from this operand.
                        part = "Get";
                    }
                    else
                    {
                        part = parts[e - 1];
                    }
                    commands.Add(part);
                    // store, recall and any command ending in storevalue take a slot number as
                    // their operand. The slot is kept in salesIndices, and anything that is not a
                    // whole number from 0 to 9 becomes slot 0.
                    if (string.Equals(part, "store", StringComparison.OrdinalIgnoreCase) || string.Equals(part, "recall", StringComparison.OrdinalIgnoreCase) || part.EndsWith("storevalue", StringComparison.OrdinalIgnoreCase))
                    {
                        //must be an integer
                        int storeIndex = (int.TryParse(parts[e], out storeIndex) && storeIndex >= 0 && storeIndex < stores.Length ? storeIndex : 0);
                        salesIndices.Add(storeIndex);
                        properties.Add(null); 
                        methods.Add(null);
                        doubles.Add(0d);
                    }
                    else if (string.Equals(part, "value", StringComparison.OrdinalIgnoreCase))
                    {
                        salesIndices.Add(-1);
                        properties.Add(null);
                        methods.Add(null);
                        // Constants are parsed with the invariant culture and any number style, so
                        // "2.5" always means two and a half; an unreadable constant becomes 0.
                        if (double.TryParse(parts[e],System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture, out double d))
                        {
                            doubles.Add(d); 
                        }
                        else
                        {
                            doubles.Add(0d);
                        }
                    }
                    else
                    {
                        // Operands are tried as a property first, then as a method, and only then
                        // as a sales code; GetSalesIndex gives -1 for names it cannot resolve.
                        if (props.TryGetValue(parts[e], out PropertyInfo propInfo))
                        {
                            salesIndices.Add(-1);
                            properties.Add(propInfo);
                            methods.Add(null);
                            doubles.Add(0d);
                        }
                        else if (methds.TryGetValue(parts[e], out MethodInfo methodInfo))
                        {
                            salesIndices.Add(-1);
                            properties.Add(null);
                            methods.Add(methodInfo);
                            doubles.Add(0d);
                        }
                        else
                        {
                            salesIndices.Add(GetSalesIndex(parts[e], document));
                            properties.Add(null);
                            methods.Add(null);
                            doubles.Add(0d);
                        }
                    }
                }


            }
            else
            {
                // Single-source mode clears the step lists so that GetValue does not take the step
                // path.
                commands = null;
                salesIndices = null;
                properties = null;
                doubles = null;
                methods = null;
                if (Code.Contains(@"."))
                {
                    // Only the text before the first dot picks the type and only the text after it
                    // names the member; further dot segments are not read.
                    var codeParts = Code.Split(@".", StringSplitOptions.None);

                    Type type = null;
                    // Unknown prefixes fall back to ProductObj, so type is always set in this
                    // branch.
                    switch (codeParts[0])
                    {
                        case "Planogram":
                            type = typeof(PlanogramObj);
                            break;
                        case "Fitting":
                            type = typeof(FittingObj);
                            break;
                        case "Bay":
                            type = typeof(BayObj);
                            break;
                        case "Position":
                            type = typeof(PositionObj);
                            break;
                        case "Point of Sale":
                        case "Point Of Sale":
                        case "PointOfSale":
                        case "PointofSale":
                            type = typeof(PointOfSaleObj);
                            break;
                        default:
                            type = typeof(ProductObj);
                            break;
                    }

                    if (type != null)
                    {
                        // Reflection looks members up by exact, case-sensitive name, and a
                        // property wins over a method of the same name.
                        property = type.GetProperty(codeParts[1]);
                    }
                    if (type != null && property == null)
                    {
                        method = type.GetMethod(codeParts[1]);
                    }
                    if (property == null && method == null)
                    {
                        // When neither is found, the member part is read as a sales code, so
                        // "Product.M_ou_1_ty" looks up measure M.
                        salesIndex = GetSalesIndex(codeParts[1], document);
                    }
                }
                else
                {
                    Type type = null;
                    // In plain mode only the listed data types pick a type; for any other, type
                    // stays null and Code goes straight to the sales-code lookup.
                    switch (graph.DataType)
                    {
                        case "Product":
                            type = typeof(ProductObj);
                            break;
                        case "Classification":
                            type = typeof(ProductObj);
                            break;
                        case "Planogram":
                            type = typeof(PlanogramObj);
                            break;
                        case "Bay":
                            type = typeof(BayObj);
                            break;
                        case "Fitting":
                            type = typeof(FittingObj);
                            break;
                        case "Position":
                            type = typeof(PositionObj);
                            break;
                        case "Point of Sale":
                            type = typeof(PointOfSaleObj);
                            break;
                        case "Classification x Planogram":
                            type = typeof(ProductObj);
                            break;
                        case "Planogram x Classification":
                            type = typeof(ProductObj);
                            break;
                    }

                    if (type != null)
                    {
                        property = type.GetProperty(Code);
                    }
                    if (type != null && property == null)
                    {
                        method = type.GetMethod(Code);
                    }
                    if (property == null && method == null)
                    {
                        salesIndex = GetSalesIndex(Code, document);
                    }
                }
            }

        }

        /// <summary>
        /// Runs the step list over a set of objects. The total starts as NaN, each command updates
        /// it in order, and unknown command words are skipped. Arithmetic on NaN stays NaN, so a
        /// program must begin with Get, value or recall to give a number. For one product of height
        /// 2 and width 3, "Height times Width store 0" gives 6 and leaves 6 in slot 0.
        /// </summary>
        private double CalcValue(List<object> objects)
        {
            double total = double.NaN;
            for (int i = 0; i < commands.Count; i++)
            {
                switch (commands[i].ToLower())
                {
                    case "value": //constant value
                        total = doubles[i];
                        break;
                    case "get": //should be first command, but sets the initial value
                        total = GetValue(i, objects);
                        break;
                    case "add":
                    case "+":
                        // Each operand is aggregated over all objects separately. With Sum,
                        // "Height times Width" over two products gives (h1+h2)*(w1+w2), not the
                        // sum of each product's area.
                        total += GetValue(i, objects);
                        break;
                    case "minus":
                    case "subtract":
                    case "-":
                        total = total - GetValue(i, objects);
                        break;
                    case "div":
                    case "divide":
                    case "/":
                        // Dividing by a zero operand gives infinity or NaN, following double
                        // arithmetic, rather than throwing.
                        total = total / GetValue(i, objects);
                        break;
                    case "times":
                    case "multiply":
                    case "mult":
                    case "*":
                        total = total * GetValue(i, objects);
                        break;
                    case "store":
                        // For these commands salesIndices holds the slot number, already limited
                        // to 0 to 9 by ResolveSource.
                        stores[salesIndices[i]] = total;
                        break;
                    case "recall":
                        total = stores[salesIndices[i]];
                        break;
                    case "addstorevalue":
                        total += stores[salesIndices[i]];
                        break;
                    case "subtractstorevalue":
                        total -= stores[salesIndices[i]];
                        break;
                    case "multiplystorevalue":
                        total *= stores[salesIndices[i]];
                        break;
                    case "dividestorevalue":
                        total /= stores[salesIndices[i]];
                        break;
                }
            }
            return total;
        }

        /// <summary>
        /// Evaluates one step's operand over all objects. An empty list gives 0, a property step
        /// aggregates that property over every object, a sales step aggregates the products with
        /// enough sales entries, and any other step, a method step included, gives NaN.
        /// </summary>
        private double GetValue(int step, List<object> objects)
        {
            if (objects.Count == 0)
            {
                return 0;
            }
            else if(properties[step] != null)
            {
                return AggregateValues(objects.Select(obj => properties[step].GetValue(obj)));
            }
            else if (salesIndices[step] > -1)
            {
                // Non-product objects, and products whose Sales array is too short for the index,
                // are left out before aggregating.
                return AggregateValues(objects.OfType<ProductObj>().Where(pr => pr.Sales.Length > salesIndices[step]).Select(pr => (object)pr.Sales[salesIndices[step]]));
            }
            else
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Returns the value for a list of objects, a list of products or a single object, using
        /// what ResolveSource stored. When a method is invoked, planograms is passed as its only
        /// argument, and method sources are skipped when planograms is null. Null input, empty
        /// lists and sources that resolve to nothing give 0.
        /// </summary>
        public double GetValue(object obj, IEnumerable<PlanogramObj> planograms = null)
        {
            if (obj == null)
            {
                return 0;
            }
            else if (obj is List<object> objects)
            {
                if (objects.Count == 0)
                {
                    return 0;
                }

                IEnumerable<object> returnObjects = null;

                if (property != null)
                {
                    returnObjects = objects.Select(o => property.GetValue(o));
                }
                // A resolved method replaces the property values only when planograms is given;
                // the later checks apply only when the earlier sources are absent.
                if (method != null && planograms != null)
                {
                    returnObjects = objects.Select(o => method.Invoke(o, new object[] { planograms }));
                }
                else if(salesIndex > -1)
                {
                    // ToList reads the sales values at once, and only ProductObj items with a long
                    // enough Sales array contribute.
                    returnObjects = objects.OfType<ProductObj>().Where(pr => pr.Sales.Length > salesIndex).Select(pr => (object)pr.Sales[salesIndex]).ToList();
                }
                else if(properties != null && salesIndices != null)
                {
                    // Step mode is recognised by the step lists being set, which ResolveSource
                    // does only for a Code with spaces.
                    return CalcValue(objects);
                }

                if (returnObjects != null)
                {
                    return AggregateValues(returnObjects);
                }

            }
            else if (obj is List<ProductObj> products)
            {
                if (products.Count == 0)
                {
                    return 0;
                }
                IEnumerable<object> returnObjects = null;
                if (property != null)
                {
                    returnObjects = products.Select(pr => property.GetValue(pr));
                }
                if (method != null && planograms != null)
                {
                    returnObjects = products.Select(pr => method.Invoke(pr, new object[] { planograms }));
                }
                else if(salesIndex > -1)
                {
                    returnObjects = products.Where(pr => pr.Sales.Length > salesIndex).Select(pr => (object)pr.Sales[salesIndex]).ToList();
                }
                else if (properties != null && salesIndices != null)
                {
                    return CalcValue(products.Cast<object>().ToList());
                }

                if (returnObjects != null)
                {
                    return AggregateValues(returnObjects);
                }
            }
            else
            {
                // For a single object, property, method and sales values are read directly,
                // without AggregateValues, so Aggregate has no effect on them.
                if (property != null)
                {
                    var val = property.GetValue(obj);
                    if (val is double)
                    {
                        return (double)val;
                    }

                    if (val is int)
                    {
                        return Convert.ToDouble((int)val);
                    }

                    if (val is Boolean)
                    {
                        return (bool)val ? 1 : 0;
                    }

                    // Int64 values get the same measurement-system divisor as in AggregateValues;
                    // for example, 25400 in inches gives 1.
                    if (val is Int64)
                    {
                        double denom = (MainWindow.SharedApp.measurementSystem == "mm" ? 1000 : (MainWindow.SharedApp.measurementSystem.Contains("cm") ? 10000 : 25400));
                        return (Int64)val / denom;
                    }

                    // Any other value type, or a null value, gives 0.
                    return 0;
                }

                if (method != null && planograms != null)
                {
                    var val = method.Invoke(obj, new object[] { planograms });
                    if (val is double)
                    {
                        return (double)val;
                    }
                    if (val is int)
                    {
                        return Convert.ToDouble((int)val);
                    }
                    if (val is Boolean)
                    {
                        return (bool)val ? 1 : 0;
                    }
                    if (val is Int64)
                    {
                        double denom = (MainWindow.SharedApp.measurementSystem == "mm" ? 1000 : (MainWindow.SharedApp.measurementSystem.Contains("cm") ? 10000 : 25400));
                        return (Int64)val / denom;
                    }

                    return 0;
                }

                // Sales lookup and step evaluation apply only to a ProductObj; any other object
                // falls through to 0.
                if (salesIndex > -1 && obj is ProductObj product)
                {
                    if (salesIndex < product.Sales.Length)
                    {
                        return product.Sales[salesIndex];
                    }
                }

                if(properties != null && salesIndices != null)
                {
                    if(obj is ProductObj)
                    {
                        return CalcValue(new List<object> { obj });
                    }
                }
            }

            return 0;
        }

        // this is used to resolve a salesIndex for each product
        public int GetSalesIndex(string parameter, DocumentObj document)
        {
            // Turns a sales code of four underscore-separated parts (measure code, outlet or
            // channel, date basis, period) into a flat index into a product's Sales array;
            // anything else gives -1.
            if(string.IsNullOrEmpty(parameter))
            {
                return -1;
            }
            else
            {
                // Exactly four parts are required, so a code with an extra underscore gives -1.
                var parts = parameter.Split("_", StringSplitOptions.None);
                if (parts.Length == 4)
                {
                    //measure, outletIndex, dateBasisIndex, and periodIndex 
                    var measure = document.Measures.FirstOrDefault(m => m.Code == parts[0]);
                    if (measure != null)
                    {
                        var displayIndex = -1;
                        //first check if we had _ou or _cou as part of the parameter
                        //_ou indicates whatever outlet index the user has selected, otherwise an outlet name is looked up
                        if (string.Equals(parts[1], "ou", StringComparison.OrdinalIgnoreCase))
                        {
                            // ou and ch use the selected planogram's outlet or channel index, and
                            // cou and cch use the comparison plan's. Each falls back to the
                            // document default when the selection is -1, and each needs
                            // SelectedPlanogram or ComparisonPlan to be set.
                            displayIndex = document.SelectedPlanogram.SelectedOutletIndex > -1 ? document.SelectedPlanogram.SelectedOutletIndex : document.DefaultSelectedOutletIndex;
                        }
                        else if (string.Equals(parts[1], "cou", StringComparison.OrdinalIgnoreCase))
                        {
                            displayIndex = document.ComparisonPlan.SelectedOutletIndex > -1 ? document.ComparisonPlan.SelectedOutletIndex : document.DefaultSelectedOutletIndex;
                        }
                        else if (string.Equals(parts[1], "ch", StringComparison.OrdinalIgnoreCase))
                        {
                            displayIndex = document.SelectedPlanogram.SelectedChannelIndex > -1 ? document.SelectedPlanogram.SelectedChannelIndex : document.DefaultSelectedChannelIndex;
                        }
                        else if (string.Equals(parts[1], "cch", StringComparison.OrdinalIgnoreCase))
                        {
                            displayIndex = document.ComparisonPlan.SelectedChannelIndex > -1 ? document.ComparisonPlan.SelectedChannelIndex : document.DefaultSelectedChannelIndex;
                        }
                        else
                        {
                            // Any other text is an outlet name, with <us> standing for underscores
                            // it contains; an unknown name gives -1.
                            displayIndex = document.Outlets.IndexOf(parts[1].Replace(@"<us>", "_"));
                        }

                        if (displayIndex > -1)
                        {
                            // A date basis of "1" maps to 0 and anything else to 1. A period of ly
                            // or ya, in any case, maps to 0 and anything else to 1.
                            var dateIndex = (parts[2] == "1" ? 0 : 1);
                            var periodIndex = (string.Equals(parts[3], "ly", StringComparison.OrdinalIgnoreCase) || string.Equals(parts[3], "ya", StringComparison.OrdinalIgnoreCase) ? 0 : 1);

                            // Each outlet or channel block holds four groups (two date bases by
                            // two periods) of Measures.Count entries, and measure.index picks the
                            // entry within its group. With 5 measures, display index 2, date index
                            // 1, period index 0 and measure index 3, the result is 5 * (8 + 2 + 0)
                            // + 3 = 53.
                            return (document.Measures.Count * (displayIndex * 4 + dateIndex * 2 + periodIndex)) + measure.index;
                        }
                    }
                }
            }
            return -1;
        }
    }
}
