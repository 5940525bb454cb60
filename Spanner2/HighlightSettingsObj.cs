using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace Spanner2 {
    /// <summary>The highlight chosen for a document's planograms: its type, the option (tag) that goes with it, the scope it
    /// colours ("Planogram" for the selected planogram, else the document), and what it worked out: a colour per value
    /// (CalcColours) or a colour scale from Min to Max, and the legend. Each product's and position's HighlightValueObj reads it.</summary>
    public class HighlightSettingsObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        private string type = "None";
        private object tag;
        private string scope = "Planogram";

        /// <summary>None, Classification, Sales, Calculated Measure, ProductFilter, Merchandising Style, Days Cover, Inventory Model,
        /// Clashes, NumericProperty, Substitution or Demand Segment.</summary>
        public string Type { get => type; set { type = value ?? "None"; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(TypeGroup)); NotifyPropertyChanged(nameof(ShowMinMaxMajor)); } }
        public object Tag { get => tag; set { tag = value; NotifyPropertyChanged(); } }
        public string Scope { get => scope; set { scope = value; NotifyPropertyChanged(); } }

        public void SetScope(string newScope) => Scope = string.IsNullOrEmpty(newScope) ? "Planogram" : newScope;

        /// <summary>Whether the highlight colours products (and so all their positions) or single positions.</summary>
        public string TypeGroup => type switch {
            "Days Cover" or "Inventory Model" or "Clashes" or "Merchandising Style" or "NumericProperty" => "Position",
            "Calculated Measure" => tag is CalculatedMeasureObj cm && cm.Type.StartsWith("Position") ? "Position" : "Product",
            _ => "Product"
        };

        /// <summary>The classification heading's place for a Classification highlight; for a NumericProperty highlight, whose
        /// property it reads (0 the position, 1 its product, 2 its fitting, 3 the bay, 4 the planogram).</summary>
        public int classificationIndex;
        /// <summary>The index into each product's Sales for a Sales highlight.</summary>
        public int SalesIndex;
        /// <summary>The property a NumericProperty highlight reads.</summary>
        public PropertyInfo Property;

        /// <summary>The colour of each value (classification value, style, clash index ...).</summary>
        public Dictionary<string, Color> CalcColours { get; } = new Dictionary<string, Color>();
        /// <summary>The substitution highlight's colour of each product.</summary>
        public Dictionary<ProductObj, Color> substitutionColours;

        public ObservableCollection<StringStringObj> Legend { get; } = new ObservableCollection<StringStringObj>();
        private string legendTitle = string.Empty;
        public string LegendTitle { get => legendTitle; set { legendTitle = value ?? string.Empty; NotifyPropertyChanged(); } }

        // The numeric scale: how Min, Max and the step are chosen (Value, when Reference is 0, is used as it is; otherwise they
        // come from the data), the values worked out, and the colour scale.
        public (double Value, int Reference) MinStrategy { get; set; } = (double.NaN, 1);
        public (double Value, int Reference) MaxStrategy { get; set; } = (double.NaN, 1);
        public (double Value, int Reference) MajorStrategy { get; set; } = (double.NaN, 1);
        public double Min { get; private set; }
        public double Max { get; private set; } = 1;
        public double Major { get; private set; }
        /// <summary>The top of the scale, as the tool bar's scale box shows it; a typed value fixes Max (the box then works the highlight out again).</summary>
        public double Scale { get => Max; set => MaxStrategy = (value, 0); }
        public Tuple<string, List<Tuple<double, Color>>> SelectedColourScale { get; set; }
        /// <summary>True to colour values outside Min to Max with the scale's end colours, false to leave them silver.</summary>
        public bool ColourScaleScope { get; set; } = true;

        public Visibility ShowMinMaxMajor => type is "Sales" or "Days Cover" or "NumericProperty" || (type == "Calculated Measure" && tag is CalculatedMeasureObj cm && cm.Type.EndsWith("Double")) ? Visibility.Visible : Visibility.Collapsed;

        private static readonly Color[] palette = {
            Colors.SteelBlue, Colors.Orange, Colors.ForestGreen, Colors.Crimson, Colors.MediumPurple, Colors.SaddleBrown, Colors.HotPink,
            Colors.Gray, Colors.Olive, Colors.DarkCyan, Colors.Gold, Colors.Navy, Colors.LightGreen, Colors.Salmon, Colors.Teal, Colors.Plum
        };

        /// <summary>The colour of a value on the scale from Min to Max (blue to red unless a colour scale is chosen).</summary>
        public Color ValueColour(double value) {
            if (double.IsNaN(value) || double.IsInfinity(value)) return Colors.Silver;
            if (!ColourScaleScope && (value < Min || value > Max)) return Colors.Silver;
            double f = Max > Min ? Math.Max(0, Math.Min(1, (value - Min) / (Max - Min))) : 0.5;
            List<Tuple<double, Color>> stops = SelectedColourScale?.Item2 ?? new List<Tuple<double, Color>> { new(0, Colors.RoyalBlue), new(0.5, Colors.Gold), new(1, Colors.Crimson) };
            stops = stops.OrderBy(s => s.Item1).ToList();
            if (f <= stops[0].Item1) return stops[0].Item2;
            for (int i = 1; i < stops.Count; i++) {
                if (f <= stops[i].Item1) {
                    double t = (f - stops[i - 1].Item1) / Math.Max(1e-9, stops[i].Item1 - stops[i - 1].Item1);
                    Color a = stops[i - 1].Item2, b = stops[i].Item2;
                    return Color.FromArgb(255, (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
                }
            }
            return stops[^1].Item2;
        }

        private IEnumerable<ProductObj> ScopeProducts(DocumentObj doc) {
            if (scope == "Planogram" && doc.SelectedPlanogram != null) return doc.Products.Where(pr => pr.Positions.Any(p => p.Planogram == doc.SelectedPlanogram));
            return doc.Products;
        }

        private IEnumerable<PositionObj> ScopePositions(DocumentObj doc) {
            if (scope == "Planogram" && doc.SelectedPlanogram != null) return doc.SelectedPlanogram.Fittings.SelectMany(ft => ft.Positions);
            return doc.Planograms.SelectMany(pln => pln.Fittings).SelectMany(ft => ft.Positions);
        }

        private void SetScale(IEnumerable<double> values) {
            List<double> v = values.Where(d => !double.IsNaN(d) && !double.IsInfinity(d)).ToList();
            Min = MinStrategy.Reference == 0 && !double.IsNaN(MinStrategy.Value) ? MinStrategy.Value : (v.Count > 0 ? v.Min() : 0);
            Max = MaxStrategy.Reference == 0 && !double.IsNaN(MaxStrategy.Value) ? MaxStrategy.Value : (v.Count > 0 ? v.Max() : 1);
            Major = MajorStrategy.Reference == 0 && !double.IsNaN(MajorStrategy.Value) && MajorStrategy.Value > 0 ? MajorStrategy.Value : (Max > Min ? (Max - Min) / 5 : 1);
            Legend.Clear();
            for (double x = Min; x <= Max + Major / 2 && Legend.Count < 50; x += Major) Legend.Add(new StringStringObj(x.ToString("G4", CultureInfo.CurrentCulture), ValueColour(x).ToString()));
        }

        private void SetColours(IEnumerable<string> values) {
            CalcColours.Clear();
            Legend.Clear();
            int i = 0;
            foreach (string v in values.Where(v => v != null).Distinct().OrderBy(v => v)) {
                Color c = palette[i++ % palette.Length];
                CalcColours[v] = c;
                Legend.Add(new StringStringObj(v.Length == 0 ? "(" + SpannerLanguage.None + ")" : v, c.ToString()));
            }
        }

        /// <summary>The legend as a picture: its title, then a swatch and text a line, for exports.</summary>
        public System.Windows.Media.Imaging.BitmapSource LegendImage() {
            const double lineHeight = 20, width = 260;
            DrawingVisual dv = new DrawingVisual();
            Typeface face = new Typeface("Segoe UI");
            using (DrawingContext dc = dv.RenderOpen()) {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, lineHeight * (Legend.Count + 1)));
                dc.DrawText(new FormattedText(LegendTitle ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, 13, Brushes.Black, 1.0), new Point(4, 2));
                for (int i = 0; i < Legend.Count; i++) {
                    Brush b;
                    try { b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Legend[i].String2)); } catch { b = Brushes.Silver; }
                    dc.DrawRectangle(b, new Pen(Brushes.Gray, 0.5), new Rect(4, lineHeight * (i + 1) + 3, 14, 14));
                    dc.DrawText(new FormattedText(Legend[i].String1 ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, 12, Brushes.Black, 1.0), new Point(24, lineHeight * (i + 1) + 2));
                }
            }
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap((int)width, (int)(lineHeight * (Legend.Count + 1)), 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            bmp.Freeze();
            return bmp;
        }

        /// <summary>Works out the colours or scale for the document's current data, then colours its products and positions.</summary>
        public void UpdateHighlight(DocumentObj doc) {
            if (doc == null) return;
            switch (type) {
                case "Classification":
                    LegendTitle = classificationIndex >= 0 && classificationIndex < doc.ClassificationHeadings.Count ? doc.ClassificationHeadings[classificationIndex] : string.Empty;
                    SetColours(ScopeProducts(doc).Select(pr => classificationIndex < pr.Classifications.Count ? pr.Classifications[classificationIndex] : string.Empty));
                    if (tag is List<StringStringObj> custom) {
                        foreach (StringStringObj ss in custom) {
                            try { CalcColours[ss.String1] = (Color)ColorConverter.ConvertFromString(ss.String2); } catch { }
                        }
                        Legend.Clear();
                        foreach (var kv in CalcColours) Legend.Add(new StringStringObj(kv.Key, kv.Value.ToString()));
                    }
                    break;
                case "Sales":
                    SetScale(ScopeProducts(doc).Select(pr => SalesIndex >= 0 && SalesIndex < pr.Sales.Length ? pr.Sales[SalesIndex] : double.NaN));
                    break;
                case "Calculated Measure":
                    if (tag is CalculatedMeasureObj cm) {
                        LegendTitle = cm.Description;
                        IEnumerable<object> values = cm.Type.StartsWith("Position")
                            ? ScopePositions(doc).Select(p => p.Calculations != null && cm.index < p.Calculations.Count ? p.Calculations[cm.index] : null)
                            : ScopeProducts(doc).Select(p => p.Calculations != null && cm.index < p.Calculations.Count ? p.Calculations[cm.index] : null);
                        if (cm.Type.EndsWith("Double")) SetScale(values.OfType<double>());
                        else SetColours(values.OfType<string>());
                    }
                    break;
                case "Days Cover":
                    LegendTitle = SpannerLanguage.Days + " " + SpannerLanguage.Cover;
                    SetScale(ScopePositions(doc).Select(p => p.DaysCover));
                    break;
                case "NumericProperty":
                    if (Property != null) {
                        LegendTitle = doc.App.SpacedName(Property.Name);
                        SetScale(ScopePositions(doc).Select(p => {
                            object owner = classificationIndex switch { 0 => p, 1 => p.Product, 2 => p.Fitting, 3 => p.Fitting?.Bay(), _ => p.Planogram };
                            // A long is a length: the scale is in the user's unit, as HighlightValueObj colours each value.
                            try { return owner == null ? double.NaN : Property.GetValue(owner) is long l ? doc.App.SpannerMeasurementToDouble(l) : Convert.ToDouble(Property.GetValue(owner), CultureInfo.InvariantCulture); } catch { return double.NaN; }
                        }));
                    }
                    break;
                case "Merchandising Style":
                    LegendTitle = SpannerLanguage.Merchandising + " " + SpannerLanguage.Style;
                    SetColours(ScopePositions(doc).Select(p => p.MerchStyle));
                    break;
                case "Inventory Model":
                    LegendTitle = SpannerLanguage.Inventory_Model;
                    SetColours(ScopePositions(doc).Select(p => p.InventoryModelIndex.ToString(CultureInfo.InvariantCulture)));
                    break;
                case "Clashes":
                    LegendTitle = SpannerLanguage.Clashes;
                    // Each position takes the number of the first of its planogram's clashes it is in (0: none), so a clash's two sides share a colour.
                    foreach (PositionObj p in ScopePositions(doc)) p.clashIndex = p.Planogram.Clashes.ToList().FindIndex(c => c.Item1 == p || c.Item2 == p) + 1;
                    SetColours(ScopePositions(doc).Select(p => p.clashIndex.ToString(CultureInfo.InvariantCulture)));
                    break;
                case "ProductFilter":
                    CalcColours.Clear();
                    CalcColours["In"] = Colors.Green;
                    CalcColours["Out"] = Colors.Red;
                    Legend.Clear();
                    Legend.Add(new StringStringObj("In", Colors.Green.ToString()));
                    Legend.Add(new StringStringObj("Out", Colors.Red.ToString()));
                    break;
                // These work out their colours and colour the products themselves.
                case SubstitutionHighlight.HighlightType: SubstitutionHighlight.Set(this, doc); return;
                case DemandSegmentHighlight.HighlightType: DemandSegmentHighlight.Set(this, doc); return;
            }
            ApplyHighlight(doc);
            NotifyPropertyChanged(nameof(Legend));
            NotifyPropertyChanged(nameof(Scale));
        }

        /// <summary>Colours the document's products and positions with what the highlight worked out.</summary>
        public void ApplyHighlight(DocumentObj doc) {
            // A position whose value has no colour asks for the highlight again; while it is being applied, that ask is ignored.
            if (doc == null || type == "None" || applying) return;
            applying = true;
            try {
                if (type is "Clashes" or "Inventory Model") {
                    foreach (PositionObj p in doc.Planograms.SelectMany(pln => pln.Fittings).SelectMany(ft => ft.Positions)) {
                        string v = (type == "Clashes" ? p.clashIndex : p.InventoryModelIndex).ToString(CultureInfo.InvariantCulture);
                        if (!CalcColours.ContainsKey(v)) CalcColours[v] = palette[CalcColours.Count % palette.Length];
                    }
                }
                foreach (ProductObj pr in doc.Products) pr.highlight?.ApplyHighlight();
                if (TypeGroup == "Position") foreach (PositionObj p in ScopePositions(doc).ToList()) p.highlight?.ApplyHighlight();
            }
            finally { applying = false; }
        }

        private bool applying;

    }
}
