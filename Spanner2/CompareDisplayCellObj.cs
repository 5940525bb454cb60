/*
 * Turns one column descriptor and one source object into a formatted, styled grid cell for a
 * comparison view. CompareDisplayPropertyObj describes a column. ResolveSource turns its parameter
 * string into one of three sources: a reflected property, a sales index, or a step sequence that
 * CalcValue evaluates. Its GetValue reads that source from a product, a planogram or a list of
 * products, using Aggregate for lists. The CompareDisplayCellObj constructor calls GetValue and
 * then StringColour on the raw value, and formats the value as text. ResolveSource must run before
 * GetValue, or no source is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Spanner2
{
    /// <summary>
    /// One cell of the comparison grid, holding display text and styling as strings and numbers,
    /// and raising PropertyChanged from every setter so that bound views refresh.
    /// </summary>
    public class CompareDisplayCellObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Raw value returned by the descriptor's GetValue before formatting; it stays null for
        /// header cells and can be null when no source matched.
        /// </summary>
        public object val;
        /// <summary>
        /// Both constructors overwrite this, so the 100 only applies until construction finishes.
        /// </summary>
        double width = 100;
        private string text;
        private string background;
        private string foreground;
        private string textAlignment;
        private double fontSize;
        private ProductObj product;
        private PlanogramObj planogram;
        /// <summary>
        /// Descriptor the cell was built from; header cells leave it null.
        /// </summary>
        public CompareDisplayPropertyObj prop;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each setter raises the event
        /// for itself without naming it.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") 
        {
            if (PropertyChanged is not null) 
            { 
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); 
            }
        }
        /// <summary>
        /// Lets outside code raise a change notification for any property name, for example after
        /// changing state that no setter covers.
        /// </summary>
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName); 
        }

        public string Text
        {
            get
            {
                // Null and empty both read as empty, so bindings never receive null even though
                // the setter accepts null.
                if (!string.IsNullOrEmpty(text))
                {
                    return text;
                }
                return string.Empty;
            }
            set
            {
                text = value;
                NotifyPropertyChanged();
            }
        }

        public double Width
        {
            get
            {
                // NaN, infinity, zero and negative widths all read as 0 (a stored -5 returns 0);
                // the setter stores whatever it is given.
                if (!double.IsFinite(width) || width <= 0)
                {
                    return 0;
                }
                return width;
            }
            set
            {
                width = value;
                NotifyPropertyChanged();
            }
        }

        public string Background
        {
            get
            {
                if(!string.IsNullOrEmpty(background))
                {
                    return background;
                }
                return string.Empty;
            }
            set 
            { 
                background = value; 
                NotifyPropertyChanged();
            }
        }
        public string Foreground
        {
            get
            {
                if (!string.IsNullOrEmpty(foreground))
                {
                    return foreground;
                }
                return string.Empty;
            }
            set
            {
                foreground = value;
                NotifyPropertyChanged();
            }
        }
        public string TextAlignment
        {
            get
            {
                if (!string.IsNullOrEmpty(textAlignment))
                {
                    return textAlignment;
                }
                return string.Empty;
            }
            set
            {
                textAlignment = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// No guard here: the header constructor never sets fontSize, so header cells report 0.
        /// </summary>
        public double FontSize
        {
            get
            {
                return fontSize;
            }
            set
            {
                fontSize = value;
                NotifyPropertyChanged();
            }
        }

        public ProductObj Product
        {
            get => product;
            set
            {
                product = value;
                NotifyPropertyChanged();
            }
        }

        public PlanogramObj Planogram
        {
            get => planogram;
            set
            {
                planogram = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Header cell: only width and text are set, so colours and alignment read as empty,
        /// FontSize is 0, and prop, Product and Planogram stay null.
        /// </summary>
        public CompareDisplayCellObj(double w, string header)
        {
            width = w;
            text = header;
        }

        /// <summary>
        /// Data cell: copies styling from the descriptor, picks an alignment, reads the value
        /// through the descriptor and formats it. obj may be a ProductObj, a PlanogramObj or a list
        /// of products.
        /// </summary>
        public CompareDisplayCellObj(CompareDisplayPropertyObj property, object obj)
        {
            width = property.width;
            background = property.background;
            foreground = property.foreground;
            fontSize = property.fontSize;
            prop = property;
            // Alignment is chosen in this order: an explicit descriptor alignment wins. Otherwise
            // a reflected property aligns Int64 and Double right, Int32 and Boolean centre, and
            // anything else left. Sales-index and step-sequence sources align right, and
            // everything else aligns left.
            if (property.textAlignment != null)
            { 
                textAlignment = property.textAlignment; 
            }
            else if (property.property is not null)
            {
                if (property.property.PropertyType.Name == "Int64" ||
                    property.property.PropertyType.Name == "Double")
                {
                    textAlignment = "Right";
                }
                else if (property.property.PropertyType.Name == "Int32" ||
                    property.property.PropertyType.Name == "Boolean")
                {
                    textAlignment = "Center";
                }
                else
                {
                    textAlignment = "Left";
                }
            }
            else if (property.salesIndex > -1)
            {
                textAlignment = "Right";
            }
            else if (property.commands is not null)
            {
                textAlignment = "Right";
            }
            else
            {
                textAlignment = "Left";
            }
            // A list of products leaves both Product and Planogram null; only a single object is
            // kept for later use.
            if (obj is ProductObj)
            {
                product = (ProductObj)obj;
            }
            else if (obj is PlanogramObj)
            {
                planogram = (PlanogramObj)obj;
            }
            // The colour depends on the raw value, so StringColour must run after GetValue and
            // before the value is turned into text.
            val = property.GetValue(obj);
            foreground = property.StringColour(val);
            // Formatting is chosen by the runtime type of the value, not by the declared type of
            // the source property.
            if (val == null)
            {
                text = string.Empty;
            }
            else if (val is int)
            {
                text = ((int)val).ToString();
                // Exactly 1 takes the singular words and anything above 1 takes the plural; 0 and
                // negatives get neither. Prefix and suffix can both apply: with singularPrefix
                // "only" and singularSuffix "unit", a value of 1 gives "only 1 unit".
                if ((int)val == 1 && !string.IsNullOrEmpty(property.singularPrefix))
                {
                    text = property.singularPrefix + " " + text;
                }
                else if ((int)val > 1 && !string.IsNullOrEmpty(property.pluralPrefix))
                {
                    text = property.pluralPrefix + " " + text;
                }
                if ((int)val == 1 && !string.IsNullOrEmpty(property.singularSuffix))
                {
                    text = text + " " + property.singularSuffix;
                }
                else if ((int)val > 1 && !string.IsNullOrEmpty(property.pluralSuffix))
                {
                    text = text + " " + property.pluralSuffix;
                }
            }
            else if (val is bool)
            {
                text = ((bool)val).ToString();
            }
            else if (val is string)
            {
                text = (string)val;
            }
            else if (val is long)
            {
                // Long values are shown as measurements. A numberFormat of exactly "2" or "3" is
                // passed as the second argument, the same argument the area and cubic branches
                // below pass. Any other format, such as "23" or "1", uses the one-argument call.
                if (string.IsNullOrEmpty(property.numberFormat) ||
                    property.numberFormat.Length != 1 ||
                    property.numberFormat[0] < '2' ||
                    property.numberFormat[0] > '3')
                {
                    text = MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement((long)val);
                }
                else
                {
                    text = MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement((long)val, Convert.ToInt32(property.numberFormat));
                }
                // Singular or plural is chosen from the raw long, not from the converted text, so
                // a raw 1 gets singular words whatever measurement it shows as.
                if ((long)val == 1 && !string.IsNullOrEmpty(property.singularPrefix))
                {
                    text = property.singularPrefix + " " + text;
                }
                else if ((long)val > 1 && !string.IsNullOrEmpty(property.pluralPrefix))
                {
                    text = property.pluralPrefix + " " + text;
                }
                if ((long)val == 1 && !string.IsNullOrEmpty(property.singularSuffix))
                {
                    text = text + " " + property.singularSuffix;
                }
                else if ((long)val > 1 && !string.IsNullOrEmpty(property.pluralSuffix))
                {
                    text = text + " " + property.pluralSuffix;
                }
            }
            else if (val is double)
            {
                double v;
                // NaN, which CalcValue returns when a step cannot be read, shows as an empty cell
                // rather than "NaN".
                if (double.IsNaN(v = (double)val))
                {
                    text = string.Empty;
                }
                else if (string.IsNullOrEmpty(property.numberFormat))
                {
                    // With no format, the default ToString is used, which follows the current
                    // culture.
                    text = v.ToString();
                }
                else if (property.numberFormatMeasure is not null)
                {
                    text = property.numberFormatMeasure.SelectedNumberFormat.ValueString(v);
                }
                else if (string.Equals(property.numberFormat, "linear", StringComparison.OrdinalIgnoreCase))
                {
                    long i = Convert.ToInt64(v);
                    text = MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement(i);
                }
                else if (string.Equals(property.numberFormat, "spanner area", StringComparison.OrdinalIgnoreCase))
                {
                    long i = Convert.ToInt64(v);
                    text = MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement(i, 2);
                }
                else if (string.Equals(property.numberFormat, "area", StringComparison.OrdinalIgnoreCase))
                {
                    long i = Convert.ToInt64(v);
                    text = MainWindow.SharedApp.DoubleMeasurementToPhysicalMeasurement(i, 2);
                }
                else if (string.Equals(property.numberFormat, "spanner cubic", StringComparison.OrdinalIgnoreCase))
                {
                    long i = Convert.ToInt64(v);
                    text = MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement(i, 3);
                }
                else if (string.Equals(property.numberFormat, "cubic", StringComparison.OrdinalIgnoreCase))
                {
                    long i = Convert.ToInt64(v);
                    text = MainWindow.SharedApp.DoubleMeasurementToPhysicalMeasurement(i, 3);
                }
                else
                {
                    // Any other text is used as a .NET numeric format string; for example "F2"
                    // shows 1.5 as 1.50, with the culture's decimal separator.
                    text = v.ToString(property.numberFormat);
                }
            }
            else
            {
                // Other types, such as enums or dates, fall back to their own ToString.
                text = val.ToString();
            }
        }
    }
    /// <summary>
    /// Column descriptor: its public fields are filled by outside code, and ResolveSource fills the
    /// source fields that GetValue, Aggregate and the colour rules read.
    /// </summary>
    public class CompareDisplayPropertyObj
    {
        public double width = 100;
        public double fontSize = 12;
        public string singularSuffix = string.Empty;
        public string pluralSuffix = string.Empty;
        public string singularPrefix = string.Empty;
        public string pluralPrefix = string.Empty;
        public string header = string.Empty;
        /// <summary>
        /// Aggregate treats "Last", "First", "Count" and "Average" specially; any other text,
        /// including this default, sums.
        /// </summary>
        public string aggregate = "Sum";
        public string displayAs = string.Empty;
        public string background = "GhostWhite";
        /// <summary>
        /// Fallback colour for every StringColour path when no rule matches.
        /// </summary>
        public string foreground = "Black";
        public string numberFormat = string.Empty;
        public string sort = string.Empty;

        public PropertyInfo? property;
        /// <summary>
        /// If an object is a list of sales values, each value is extracted form a product
        /// via the salesIndices array
        /// These define the sequence of operations required to calc the value 
        /// from the product list.
        /// The sequence is homogenous i.e. all operations are either
        /// addition or subtraction, or multiplication or division
        /// For example
        /// Retail Gain = Planogram sales * product price - Product Cost * Product sales
        /// Will result in a property
        /// with salesIndices[0] holding the index of planogram sales
        /// commands[0] = "get"
        /// salesIndices[1] = -1 (not a product sales)
        /// properies[1] = the property of the product price
        /// commands[1] = "multiply"
        /// salesIndices[2] = -1 (not a product sales)
        /// properies[2] = the property of the product cost
        /// commands[2] = "subtract"
        /// salesIndices[3] = index of product sales
        /// commands[3] = "multiply"
        /// </summary>
        public int salesIndex;
        /// <summary>
        /// properties, salesIndices and commands are parallel lists with one entry per step.
        /// ResolveSource assigns all three together and sets all three to null for single-source
        /// columns.
        /// </summary>
        public List<PropertyInfo?>  properties;
        public List<int>            salesIndices;
        public List<string?>        commands;
        public MeasureObj?          numberFormatMeasure;
        public string?              textAlignment;
        /// <summary>
        /// String1 holds the match text or a comparison such as "&gt;=10", and String2 holds the
        /// colour returned for a match.
        /// </summary>
        public List<StringStringObj>? stringColours;//list comparison name value pairs
        /// <summary>
        /// Falls back to the reflected property's name, then to empty, when no header text was
        /// given.
        /// </summary>
        public string Header => !string.IsNullOrEmpty(header) ? header : (property != null ? property.Name : string.Empty);
        /// <summary>
        /// Dispatches on the runtime type of the value. With no rules, or with null or any other
        /// type, the default foreground is returned. In every typed overload, the first matching
        /// rule in list order wins.
        /// </summary>
        public string StringColour(object? val)
        {
            if (stringColours is not null && stringColours.Count > 0)
            {
                if (val is int)
                {
                    return StringColour((int)val);
                }
                if (val is string)
                {
                    return StringColour((string)val);
                }
                if (val is double)
                {
                    return StringColour((double)val);
                }
                if (val is long)
                {
                    return StringColour((long)val);
                }
                if (val is bool)
                {
                    return StringColour((bool)val);
                }
            }
            return foreground;
        }
        private string StringColour(string s)
        {
            if (s is null) 
            { 
                return foreground; 
            }
            // Strings match String1 exactly and case-sensitively; no comparison operators apply.
            foreach (StringStringObj obj in stringColours)
            {
                if (obj.String1 == s)
                {
                    return obj.String2;
                }
            }
            return foreground;
        }
        /// <summary>
        /// Only rules whose String1 parses as a boolean take part ("True" or "false" in any case);
        /// all other rules are skipped.
        /// </summary>
        private string StringColour(bool b)
        {
            foreach (StringStringObj obj in stringColours)
            {
                if (bool.TryParse(obj.String1, out bool v))
                {
                    if (v == b)
                        return obj.String2;
                }
            }
            return foreground;
        }
        private string StringColour(int i)
        {
            foreach (StringStringObj obj in stringColours)
            {
                // Keeps only the characters '0' to '9', so "<=10" yields "10"; a sign or decimal
                // point in the rule is dropped. Rules with no digits are skipped.
                string num = new string(obj.String1.Where(c => c > '/' && c < ':').ToArray());
                if (num.Length > 0)
                {
                    try
                    {
                        // "<=" is tested before "<" and ">=" before ">", so a value of 10 matches
                        // "<=10" at the first test. A rule without an operator never matches.
                        // Digit runs too long for an int throw inside the try, and that rule is
                        // skipped.
                        int nume = Convert.ToInt32(num);
                        if (obj.String1.StartsWith("<=") && i <= nume)
                            return obj.String2;
                        if (obj.String1.StartsWith("<") && i < nume)
                            return obj.String2;
                        if (obj.String1.StartsWith(">=") && i >= nume)
                            return obj.String2;
                        if (obj.String1.StartsWith(">") && i > nume)
                            return obj.String2;
                        if (obj.String1.StartsWith("=") && i == nume)
                            return obj.String2;
                    }
                    catch { }
                }
            }
            return foreground;
        }
        private string StringColour(long l)
        {
            foreach (StringStringObj obj in stringColours)
            {
                // Same rule parsing as the int overload, but with long limits, so longer digit
                // runs still parse.
                string num = new string(obj.String1.Where(c => c > '/' && c < ':').ToArray());
                if (num.Length > 0)
                {
                    try
                    {
                        long nume = Convert.ToInt64(num);
                        if (obj.String1.StartsWith("<=") && l <= nume)
                            return obj.String2;
                        if (obj.String1.StartsWith("<") && l < nume)
                            return obj.String2;
                        if (obj.String1.StartsWith(">=") && l >= nume)
                            return obj.String2;
                        if (obj.String1.StartsWith(">") && l > nume)
                            return obj.String2;
                        if (obj.String1.StartsWith("=") && l == nume)
                            return obj.String2;
                    }
                    catch { }
                }
            }
            return foreground;
        }
        private string StringColour(double d)
        {
            // NaN and infinities never match a rule and get the default colour.
            if (!double.IsFinite(d))
            {
                return foreground;
            }
            foreach (StringStringObj obj in stringColours)
            {
                // Keeps digits and '.', excluding '-' and '/', so "<=2.5" yields "2.5", which is
                // parsed with the invariant culture. Text with two dots fails to parse, and that
                // rule is skipped.
                string num = new string(obj.String1.Where(c => c > '-' && c < ':' && c != '/').ToArray());
                if (num.Length > 0)
                {
                    try
                    {
                        double nume = Convert.ToDouble(num, CultureInfo.InvariantCulture);
                        if (obj.String1.StartsWith("<=") && d <= nume)
                            return obj.String2;
                        if (obj.String1.StartsWith("<") && d < nume)
                            return obj.String2;
                        if (obj.String1.StartsWith(">=") && d >= nume)
                            return obj.String2;
                        if (obj.String1.StartsWith(">") && d > nume)
                            return obj.String2;
                        if (obj.String1.StartsWith("=") && d == nume)
                            return obj.String2;
                    }
                    catch { }
                }
            }
            return foreground;
        }

        /// <summary>
        /// salesIndex is reset first. A parameter containing a space becomes a step sequence;
        /// otherwise it names one property or one sales value.
        /// </summary>
        public void ResolveSource(string parameter, DocumentObj document)
        {
            salesIndex = -1;
            if (parameter.Contains(" "))
            {
                // Only readable Int32, Int64 and Double properties of ProductObj can be sequence
                // operands, looked up by exact, case-sensitive name; planogram properties are
                // never used here.
                Dictionary<string, PropertyInfo>? productProps = typeof(ProductObj).GetProperties().
                    Where(prp => prp.CanRead && (prp.PropertyType.Name == "Int32" ||
                    prp.PropertyType.Name == "Int64" || prp.PropertyType.Name == "Double")).
                    Select(prp => new KeyValuePair<string, PropertyInfo>(prp.Name, prp)).
                    ToDictionary();

                // Splitting drops empty tokens, so repeated spaces between tokens are harmless.
                string[] parts = parameter.Split(" ").Where(s => !string.IsNullOrEmpty(s)).ToArray();
                // Parsing starts at 0 when the first token is an operand: a numeric product
                // property or a four-part sales name (exactly three underscores removed). Otherwise
                // it starts at 1, so the first token is taken as a command. Operands then sit at
                // every second token, each preceded by its command.
                int index = productProps.Any(kvp => kvp.Key == parts[0]) || ((parts[0].Length - parts[0].Replace("_", string.Empty).Length == 3)) ? 0 : 1;
                commands = new List<string?>();
                properties = new List<PropertyInfo?>();
                salesIndices = new List<int>();
                // Example: "recall 0 multiply Price" starts at 1. The first step is command
                // "recall" with slot "0", and the next step is "multiply" with the Price property.
                // A command left over at the end with no operand is dropped by the loop bound.
                while (index < parts.Length)
                {
                    // The first step of a sequence that starts with an operand gets the command
                    // "Get"; commands are kept as typed and lowercased only in CalcValue.
                    string prreviousCommand = index == 0 ? "Get" : parts[index - 1];
                    commands.Add(prreviousCommand);
                    // Any command ending in "storevalue", such as "addStoreValue", takes a slot
                    // number as its operand, like store and recall. Its property entry is null, so
                    // GetValue never reads a product for it.
                    if (string.Equals(prreviousCommand, "store", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(prreviousCommand, "recall", StringComparison.OrdinalIgnoreCase) ||
                        prreviousCommand.EndsWith("storevalue", StringComparison.OrdinalIgnoreCase))
                    {
                        int storeIndex = int.TryParse(parts[index], out int i) && i >= 0 && i < 4 ? i : 0;
                        salesIndices.Add(storeIndex);
                        this.properties.Add(null);
                    }
                    else
                    {
                        // Any other operand is a product property, with -1 as its sales index, or
                        // else a sales name. A name that resolves to neither gives -1 and null,
                        // and that step evaluates to NaN.
                        if (productProps.TryGetValue(parts[index], out PropertyInfo? prop))
                        {
                            salesIndices.Add(-1);
                            properties.Add(prop);
                        }
                        else
                        {
                            salesIndices.Add(GetSalesIndex(parts[index], document));
                            properties.Add(null);
                        }
                    }
                    // Commands and operands alternate, so the next operand is two tokens on.
                    index += 2;
                }
            }
            else
            {
                // Clearing the lists makes GetValue use property or salesIndex rather than a
                // sequence built by an earlier call.
                commands = null;
                properties = null;
                salesIndices = null;
                // "Planogram.X" and "Product.X" pick the type; the name after the first dot is
                // looked up case-sensitively, and any later dotted parts are ignored.
                if (parameter.Contains("."))
                {
                    string[] split = parameter.Split(".");
                    Type? type = null;
                    switch (split[0])
                    {
                        case "Planogram":
                            type = typeof(PlanogramObj);
                            break;
                        case "Product":
                            type = typeof(ProductObj);
                            break;
                    }
                    if (type is not null)
                    {
                        property = type.GetProperty(split[1]);
                    }
                }
                else
                {
                    // A bare name is tried on ProductObj first, so a name present on both types
                    // resolves to the product property. Only when both lookups fail is it read as
                    // a sales name.
                    property = typeof(ProductObj).GetProperty(parameter);
                    if (property == null)
                    {
                        property = typeof(PlanogramObj).GetProperty(parameter);
                    }
                    if (property is null)
                    {
                        salesIndex = GetSalesIndex(parameter, document);
                    }
                }
            }
        }
        /// <summary>
        /// Maps a four-part, underscore-separated name to a flat sales index. The parts are a
        /// measure code, an outlet selector, a flag compared with "1", and a flag compared with
        /// "ly" or "ya". Any other shape, an unknown measure or an unknown outlet gives -1.
        /// </summary>
        public int GetSalesIndex(string parameter, DocumentObj document)
        { 
            if(string.IsNullOrEmpty(parameter)) { return -1; }
            string[] parts = parameter.Split("_");
            if(parts.Length == 4)
            {
                MeasureObj? measure = document.Measures.FirstOrDefault(m => m.Code == parts[0]);
                if(measure is not null)
                {
                    int outletIndex = -1;
                    // "ou" and "ch" use the selected planogram's outlet or channel, and "cou" and
                    // "cch" use the comparison plan's. Each falls back to the document default
                    // when the selection is -1. Channel indices fill the same slot as outlet
                    // indices in the formula below.
                    if (string.Equals(parts[1], "ou", StringComparison.OrdinalIgnoreCase))
                    {
                        outletIndex = document.SelectedPlanogram.SelectedOutletIndex > -1 ? document.SelectedPlanogram.SelectedOutletIndex : document.DefaultSelectedOutletIndex;
                    }
                    else if (string.Equals(parts[1], "cou", StringComparison.OrdinalIgnoreCase))
                    {
                        outletIndex = document.ComparisonPlan.SelectedOutletIndex > -1 ? document.ComparisonPlan.SelectedOutletIndex : document.DefaultSelectedOutletIndex;
                    }
                    else if (string.Equals(parts[1], "ch", StringComparison.OrdinalIgnoreCase))
                    {
                        outletIndex = document.SelectedPlanogram.SelectedChannelIndex > -1 ? document.SelectedPlanogram.SelectedChannelIndex : document.DefaultSelectedChannelIndex;
                    }
                    else if (string.Equals(parts[1], "cch", StringComparison.OrdinalIgnoreCase))
                    {
                        outletIndex = document.ComparisonPlan.SelectedChannelIndex > -1 ? document.ComparisonPlan.SelectedChannelIndex : document.DefaultSelectedChannelIndex;
                    }
                    else
                    {
                        // Outlet names are written with "<us>" for underscores, since a literal
                        // underscore would split the name into more parts.
                        outletIndex = document.Outlets.IndexOf(parts[1].Replace("<us>", "_"));
                    }
                    if(outletIndex > -1)
                    {
                        // parts[2] gives 0 only for exactly "1"; parts[3] gives 0 for "ly" or "ya"
                        // in any case, and 1 otherwise.
                        int rtmsIndex = parts[2] == "1" ? 0 : 1;
                        int lyaIndex = string.Equals(parts[3], "ly", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(parts[3], "ya", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
                        // Each outlet owns a block of 4 × Measures.Count values. With 3 measures,
                        // outlet 2, parts[2] "1", parts[3] "ty" and measure.index 1, the result is
                        // 3 × ((2×2+0)×2+1) + 1 = 28.
                        return document.Measures.Count * ((outletIndex * 2 + rtmsIndex) * 2 + lyaIndex) + measure.index;
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Reduces per-product values to one. An empty input gives null. "Last", "First" and
        /// "Count" work on the raw sequence, nulls included, so Count of [5, null] is 2.
        /// </summary>
        public object? Aggregate(IEnumerable<object?> vals)
        {
            if (!vals.Any())
            {
                return null;
            }
            if (aggregate == "Last")
            {
                return vals.Last();
            }
            if (aggregate == "First")
            {
                return vals.First();
            }
            if (aggregate == "Count")
            {
                return vals.Count();
            }
            // Finds the most common runtime type among non-null values; on a tie, the type that
            // appears first wins. Values of other types are ignored by the OfType calls below.
            var type = vals.Where(obj => obj is not null).Select(obj => obj.GetType()).GroupBy(t => t).Select(g => new { type = g.Key, count = g.Count() }).OrderByDescending(fn => fn.count).FirstOrDefault();
            if (type is null)
            {
                // Every value was null, so there is nothing to sum or average.
                return null;
            }
            if (aggregate == "Average")
            {
                if (type.type.Name == "Double")
                {
                    // Averages of ints and longs come back as double.
                    return vals.OfType<double>().Average();
                }
                if (type.type.Name == "Int32")
                {
                    return vals.OfType<int>().Average();
                }
                if (type.type.Name == "Int64")
                {
                    return vals.OfType<long>().Average();
                }
                if (type.type.Name == "Boolean")
                {
                    // Majority vote over all values, nulls included: 2 trues out of 4 values gives
                    // 2 >= 2.0, so true.
                    return vals.OfType<bool>().Sum(b => b ? 1 : 0) >= (double)vals.Count() / 2.0;
                }
            }
            else
            {
                if (type.type.Name == "Double")
                {
                    // Int and long sums use checked arithmetic in Enumerable.Sum and throw
                    // OverflowException if the total overflows. Boolean values sum as the count of
                    // trues. A dominant type other than these four gives null.
                    return vals.OfType<double>().Sum();
                }
                if (type.type.Name == "Int32")
                {
                    return vals.OfType<int>().Sum();
                }
                if (type.type.Name == "Int64")
                {
                    return vals.OfType<long>().Sum();
                }
                if (type.type.Name == "Boolean")
                {
                    return vals.OfType<bool>().Sum(b => b ? 1 : 0);
                }
            }
            return null;
        }
        /// <summary>
        /// Called when a property is stored as a combination
        /// of multiple product values eg sales * price
        /// </summary>
        /// <param name="products"></param>
        /// <returns>
        /// double.NaN can denote an error eq divide by zero
        /// </returns>
        private double CalcValue(List<ProductObj> products)
        {
            // The result starts as NaN, so a sequence whose first step is arithmetic rather than
            // "Get" or "recall" stays NaN. Dividing by zero gives infinity or NaN rather than an
            // exception.
            double dres = double.NaN;
            // Four store slots. A store, recall or storevalue slot number outside 0..3 is read
            // as slot 0 by ResolveSource.
            double[] results= new double[4];
            // Each step combines the operand summed over all products. For two products with sales
            // 2 and 3 and prices 1 and 4, "sales multiply price" gives 5 × 5 = 25, not 2 + 12 =
            // 14.
            for (int index = 0; index < commands.Count; index++)
            {
                switch (commands[index].ToLower())
                {
                    case "get":
                        dres = GetValue(index, products);
                        break;
                    case "add":
                    case "+":
                        dres += GetValue(index, products);
                        break;
                    case "minus":
                    case "subtract":
                    case "-":
                        dres -= GetValue(index, products);
                        break;
                    case "div":
                    case "divide":
                    case "/":
                        dres /= GetValue(index, products);
                        break;
                    case "times":
                    case "multiply":
                    case "mult":
                    case "*":
                        dres *= GetValue(index, products);
                        break;
                    case "store":
                        // store copies the running result into a slot without changing it; recall
                        // replaces the running result with the slot. Slots never stored read as 0.
                        results[salesIndices[index]] = dres;
                        break;
                    case "recall":
                        dres = results[salesIndices[index]];
                        break;
                    case "addstorevalue":
                        {
                            dres += results[salesIndices[index]];
                            break;
                        }
                    case "subtractstorevalue":
                        {
                            dres -= results[salesIndices[index]];
                            break;
                        }
                    case "multiplystorevalue":
                        {
                            dres *= results[salesIndices[index]];
                            break;
                        }
                    case "dividestorevalue":
                        {
                            dres /= results[salesIndices[index]];
                            break;
                        }
                }
            }
            return dres;
        }
        /// <summary>
        /// Reads one step's operand summed over the products. Property values that are not double,
        /// int or long count as 0. Products whose Sales array is too short are skipped, and a step
        /// with no source gives NaN.
        /// </summary>
        private double GetValue(int step, List<ProductObj> products)
        {
            if(products.Count == 0)
            {
                return double.NaN;
            }
            if(properties[step] is not null)
            {
                return products.Select(pr => properties[step].GetValue(pr)).Select(obj => obj is double ? (double)obj : (obj is int ? Convert.ToDouble((int)obj) : (obj is long ? Convert.ToDouble((long)obj) : 0.0))).Sum();
            }
            if (salesIndices[step] > -1)
            {
                return products.Where(pr => pr.Sales.Length > salesIndices[step]).Select(pr => pr.Sales[salesIndices[step]]).Sum();
            }
            return double.NaN;
            
        }
        /// <summary>
        /// Reads this column's value from one object or a list of products. The source is chosen in
        /// this order: a reflected property, then a sales index, then a step sequence. null comes
        /// back when the input is null or nothing applies.
        /// </summary>
        public object? GetValue(object? obj)
        {
            if(obj is null)
            {
                return null;
            }
            if (obj is List<ProductObj> products)
            {
                if(products.Count == 0)
                {
                    // An empty product list gives empty text, so the cell shows blank rather than
                    // an aggregate of nothing.
                    return string.Empty;
                }
                IEnumerable<object?> vals = null;
                if(property is not null)
                {
                    vals = products.Select(pr => property.GetValue(pr));
                }
                else if (salesIndex > -1)
                {
                    // Products whose Sales array does not reach the index are left out before
                    // aggregating, and ToList runs the read once.
                    vals = products.Where(pr => pr.Sales.Length > salesIndex).
                     Select(pr => (object?)pr.Sales[salesIndex]).ToList();
                }
                else if(properties is not null && salesIndices is not null)
                {
                    return CalcValue(products);
                }
                if(vals is not null)
                    return Aggregate(vals);
            }
            else
            {
                if(property is not null)
                {
                    return property.GetValue(obj);
                }
                if (salesIndex > -1)
                {
                    // A single object uses a sales index only when it is a product whose Sales
                    // array is long enough; otherwise control falls through to the sequence check
                    // and then to null.
                    if (obj is ProductObj pro && salesIndex < pro.Sales.Length)
                        return pro.Sales[salesIndex];
                }
                if (properties is not null && salesIndices is not null)
                {
                    if (obj is ProductObj product)
                    {
                        // A single product is wrapped in a one-item list, so the same step
                        // arithmetic applies without summing across products.
                        return CalcValue(new List<ProductObj>() { product });
                    }
                }
            }
            return null;
        }
    }
}
