using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Spanner2 {
    /// <summary>A sales data measure of a document (units, value, profit ...), with its number formats. A measure with a
    /// calculation is worked out from the others: its calculation string is parsed (SpannerFunctions.ParseCalculation) and
    /// compiled into the routine that ProductObj.Calculate runs.</summary>
    public partial class MeasureObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        /// <summary>The measure's place in its document's measures (and so in each product's Sales block).</summary>
        public int index;
        private string code = string.Empty, shortDescription = string.Empty, longDescription = string.Empty, calculationString = string.Empty;
        private bool hide;
        private ObservableCollection<NumberFormatObj> numberFormats = new ObservableCollection<NumberFormatObj>();
        private NumberFormatObj selectedNumberFormat;

        public string Code { get => code; set { code = value ?? string.Empty; NotifyPropertyChanged(); } }
        public string ShortDescription { get => shortDescription; set { shortDescription = value ?? string.Empty; NotifyPropertyChanged(); } }
        public string LongDescription { get => longDescription; set { longDescription = value ?? string.Empty; NotifyPropertyChanged(); } }
        public bool Hide { get => hide; set { hide = value; NotifyPropertyChanged(); } }

        // Other names the code reads the measure by.
        public string MeasureCode => code;
        public string measure => code;
        public string Caption => shortDescription;
        public string name => shortDescription;
        public string Description => shortDescription;

        /// <summary>The calculation, in the matrix notation ParseCalculation reads; empty for a measure that is imported.</summary>
        public string CalculationString {
            get => calculationString;
            set {
                calculationString = value ?? string.Empty;
                calculation = calculationString.Length == 0 ? new List<(string, string, object)>() : SpannerFunctions.ParseCalculation(calculationString);
                Parsed = calculationString.Length > 0 && calculation != null;
                routine = null;
                NotifyPropertyChanged();
            }
        }

        public bool Parsed { get; set; }
        /// <summary>True for the measure that gives the rate of sale the days cover and demand views format with.</summary>
        public bool wontMissMetric;
        public List<(string, string, object)> calculation = new List<(string, string, object)>();
        public List<(string, string, double)> criteria = new List<(string, string, double)>();
        /// <summary>The compiled calculation: opcode, operand (a measure's index or a variable), constant.</summary>
        public List<(int, int, double)> routine;
        public List<string> dependancies = new List<string>();
        public List<string> depandants = new List<string>();
        public int dependancyLevel;

        /// <summary>The value a product starts with before the sales data is read (NaN: none), or a custom command that gives it.</summary>
        public double initialValue = double.NaN;
        public string customInitialValue = string.Empty;
        public bool initialiseValue;
        public string InitialValue {
            get => !string.IsNullOrEmpty(customInitialValue) ? customInitialValue : double.IsNaN(initialValue) ? string.Empty : initialValue.ToString(CultureInfo.InvariantCulture);
            set {
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) { initialValue = d; customInitialValue = string.Empty; initialiseValue = true; }
                else { initialValue = double.NaN; customInitialValue = value ?? string.Empty; initialiseValue = !string.IsNullOrEmpty(value); }
                NotifyPropertyChanged();
            }
        }

        public ObservableCollection<NumberFormatObj> NumberFormats {
            get => numberFormats;
            set { numberFormats = value ?? new ObservableCollection<NumberFormatObj>(); if (selectedNumberFormat == null || !numberFormats.Contains(selectedNumberFormat)) selectedNumberFormat = numberFormats.FirstOrDefault(); NotifyPropertyChanged(); NotifyPropertyChanged(nameof(SelectedNumberFormat)); }
        }

        /// <summary>The format the measure's values show in (the first when none was chosen).</summary>
        public NumberFormatObj SelectedNumberFormat {
            get => selectedNumberFormat ?? numberFormats.FirstOrDefault() ?? (selectedNumberFormat = new NumberFormatObj { Description = SpannerLanguage.Default, Format = "N0", Scale = 1 });
            set { selectedNumberFormat = value; NotifyPropertyChanged(); }
        }

        public MeasureObj() { }

        /// <summary>A measure from its SettingsString.</summary>
        public MeasureObj(string settings) {
            string[] p = (settings ?? string.Empty).Split('|').Select(s => s.Replace("<pipe>", "|")).ToArray();
            Code = p.ElementAtOrDefault(0);
            ShortDescription = p.ElementAtOrDefault(1);
            LongDescription = p.ElementAtOrDefault(2);
            Hide = p.ElementAtOrDefault(3) == "Y";
            CalculationString = p.ElementAtOrDefault(4);
            InitialValue = p.ElementAtOrDefault(5);
            if (int.TryParse(p.ElementAtOrDefault(6), out int n)) {
                for (int i = 0; i < n && 9 + i * 3 < p.Length; i++) {
                    double.TryParse(p.ElementAtOrDefault(9 + i * 3), NumberStyles.Float, CultureInfo.InvariantCulture, out double scale);
                    numberFormats.Add(new NumberFormatObj { Description = p.ElementAtOrDefault(7 + i * 3), Format = p.ElementAtOrDefault(8 + i * 3), Scale = scale == 0 ? 1 : scale });
                }
                if (int.TryParse(p.ElementAtOrDefault(7 + n * 3), out int sel) && sel >= 0 && sel < numberFormats.Count) selectedNumberFormat = numberFormats[sel];
            }
            if (numberFormats.Count == 0) numberFormats.Add(new NumberFormatObj { Description = SpannerLanguage.Default, Format = "N0", Scale = 1 });
        }

        /// <summary>The measure as one '|' separated line: code, short and long descriptions, hidden (Y/N), calculation, initial value,
        /// the number formats (count, then description, format and scale of each) and the selected format's place.</summary>
        public string SettingsString() {
            static string E(string s) => (s ?? string.Empty).Replace("|", "<pipe>");
            List<string> parts = new List<string> { E(Code), E(ShortDescription), E(LongDescription), Hide ? "Y" : "N", E(CalculationString), E(InitialValue), numberFormats.Count.ToString(CultureInfo.InvariantCulture) };
            foreach (NumberFormatObj nf in numberFormats) { parts.Add(E(nf.Description)); parts.Add(E(nf.Format)); parts.Add(nf.Scale.ToString(CultureInfo.InvariantCulture)); }
            parts.Add(numberFormats.IndexOf(SelectedNumberFormat).ToString(CultureInfo.InvariantCulture));
            return string.Join("|", parts);
        }

        /// <summary>Compiles the parsed calculation into the routine ProductObj.Calculate runs, reading the other measures by their
        /// place in 'measures'. A step the routine can't run (a comparison or choice) leaves the routine null.</summary>
        public void CompileRoutine(List<MeasureObj> measures) {
            if (calculation == null || calculation.Count == 0) { routine = null; return; }
            List<(int, int, double)> r = new List<(int, int, double)>();
            string[] ops = { "+", "-", "*", "/", "^" };
            foreach ((string op, string reference, object constant) in calculation) {
                double k = constant is double d ? d : constant is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double ds) ? ds : 0;
                int measureIndex = string.IsNullOrEmpty(reference) ? -1 : measures.FindIndex(m => m.Code == reference);
                int opIndex = Array.IndexOf(ops, op.EndsWith("VAR") ? op[..^3] : op);
                switch (op) {
                    case "GET":
                        if (reference == "time") r.Add((14, 0, 0));
                        else if (measureIndex < 0) { routine = null; return; }
                        else r.Add((0, measureIndex, 0));
                        break;
                    case "VALUE": r.Add((3, 0, k)); break;
                    case "STORE": r.Add((2, int.Parse(reference, CultureInfo.InvariantCulture), 0)); break;
                    case "GETVAR": r.Add((1, int.Parse(reference, CultureInfo.InvariantCulture), 0)); break;
                    default:
                        if (opIndex < 0) { routine = null; return; }
                        if (op.EndsWith("VAR")) r.Add((9 + opIndex, int.Parse(reference, CultureInfo.InvariantCulture), 0));
                        else if (reference == "time") r.Add((15 + opIndex, 0, 0));
                        else if (string.IsNullOrEmpty(reference)) r.Add((4 + opIndex, -1, k));
                        else if (measureIndex < 0) { routine = null; return; }
                        else r.Add((4 + opIndex, measureIndex, 0));
                        break;
                }
            }
            routine = r;
        }

        public override string ToString() => ShortDescription;
    }
}
