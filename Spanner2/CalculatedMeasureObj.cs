using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Spanner2 {
    /// <summary>A measure worked out from a formula over a product's or a position's values (its properties, by name). Its Type
    /// says what it is worked out for and what it gives: "Product Double", "Product String", "Position Double", "Position String".
    /// Calculate puts the result at the measure's index in the object's Calculations.</summary>
    public partial class CalculatedMeasureObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        public int index;
        private string code = string.Empty, description = string.Empty, type = "Product Double", group = string.Empty, formula = string.Empty;
        private ObservableCollection<NumberFormatObj> numberFormats = new ObservableCollection<NumberFormatObj>();
        private NumberFormatObj selectedNumberFormat;

        public DocumentObj Doc { get; set; }

        public string Code { get => code; set { code = value ?? string.Empty; NotifyPropertyChanged(); } }
        public string Description { get => description; set { description = value ?? string.Empty; NotifyPropertyChanged(); } }
        public string Type { get => type; set { type = value ?? "Product Double"; NotifyPropertyChanged(); } }
        public string Group { get => group; set { group = value ?? string.Empty; NotifyPropertyChanged(); } }
        /// <summary>
        /// Setting the formula drops the parsed steps, so the next Calculate parses the new formula
        /// again.
        /// </summary>
        public string Formula { get => formula; set { formula = value ?? string.Empty; calculation = null; NotifyPropertyChanged(); } }

        public ObservableCollection<NumberFormatObj> NumberFormats { get => numberFormats; set { numberFormats = value ?? new ObservableCollection<NumberFormatObj>(); NotifyPropertyChanged(); } }
        public NumberFormatObj SelectedNumberFormat {
            // The explicit choice comes first, then the first listed format. If there are neither,
            // a default is made and kept, so later reads return that same object.
            get => selectedNumberFormat ?? numberFormats.FirstOrDefault() ?? (selectedNumberFormat = new NumberFormatObj { Description = SpannerLanguage.Default, Format = "N2", Scale = 1 });
            set { selectedNumberFormat = value; NotifyPropertyChanged(); }
        }

        /// <summary>The parsed formula (SpannerFunctions.ParseCalculation): steps of operation, reference and constant.</summary>
        public List<(string, string, object)> calculation;
        public List<string> dependancies = new List<string>();
        public List<string> depandants = new List<string>();
        public int dependancyLevel;

        public CalculatedMeasureObj() { }

        /// <summary>A calculated measure from its SettingsString: code, description, type, group, formula, then its number formats.</summary>
        public CalculatedMeasureObj(string settings) {
            // The string is split before "<pipe>" is restored, so a pipe inside a value cannot
            // split it. Format i takes parts 6+3i, 7+3i and 8+3i; with a count of 2, that is parts
            // 6 to 11.
            string[] p = (settings ?? string.Empty).Split('|').Select(s => s.Replace("<pipe>", "|")).ToArray();
            Code = p.ElementAtOrDefault(0);
            Description = p.ElementAtOrDefault(1);
            Type = p.ElementAtOrDefault(2);
            Group = p.ElementAtOrDefault(3);
            Formula = p.ElementAtOrDefault(4);
            if (int.TryParse(p.ElementAtOrDefault(5), out int n)) {
                for (int i = 0; i < n && 8 + i * 3 < p.Length; i++) {
                    // A scale that fails to parse comes out as 0, and 0 is stored as 1.
                    double.TryParse(p[8 + i * 3], NumberStyles.Float, CultureInfo.InvariantCulture, out double scale);
                    numberFormats.Add(new NumberFormatObj { Description = p[6 + i * 3], Format = p[7 + i * 3], Scale = scale == 0 ? 1 : scale });
                }
            }
        }

        public string SettingsString() {
            // Pipes in values are escaped, so the constructor can split the string back into the
            // same parts.
            static string E(string s) => (s ?? string.Empty).Replace("|", "<pipe>");
            List<string> parts = new List<string> { E(Code), E(Description), E(Type), E(Group), E(Formula), numberFormats.Count.ToString(CultureInfo.InvariantCulture) };
            foreach (NumberFormatObj nf in numberFormats) { parts.Add(E(nf.Description)); parts.Add(E(nf.Format)); parts.Add(nf.Scale.ToString(CultureInfo.InvariantCulture)); }
            return string.Join("|", parts);
        }

        /// <summary>Parses the formula (once) and notes the other calculated measures it reads.</summary>
        public void CompileRoutine() {
            calculation = string.IsNullOrEmpty(formula) ? null : SpannerFunctions.ParseCalculation(formula);
            // Dependencies are the names the formula reads. Variable steps and quoted literals are
            // left out, and each name is listed once.
            dependancies = calculation == null ? new List<string>() : calculation.Where(c => !string.IsNullOrEmpty(c.Item2) && c.Item1 != "STORE" && c.Item1 != "GETVAR" && !c.Item1.EndsWith("VAR") && !c.Item2.StartsWith("\"")).Select(c => c.Item2).Distinct().ToList();
        }

        /// <summary>A value of the object by name: a property of it (or of its product, for a position), or another calculated measure's result.</summary>
        private object Read(object target, string reference) {
            if (reference == null) return null;
            // A quoted reference is a text literal and is returned without its quotes.
            if (reference.Length > 1 && reference[0] == '"' && reference[^1] == '"') return reference[1..^1];
            List<object> calcs = target is PositionObj po ? po.Calculations : (target as ProductObj)?.Calculations;
            CalculatedMeasureObj other = Doc?.CalculatedMeasures.FirstOrDefault(cm => cm.Code == reference);
            // A calculated measure with this code wins over a property of the same name. If its
            // slot is not filled yet, the lookup falls through to properties.
            if (other != null && calcs != null && other.index >= 0 && other.index < calcs.Count) return calcs[other.index];
            var pi = target.GetType().GetProperty(reference);
            if (pi != null) return pi.GetValue(target);
            if (target is PositionObj pos && pos.Product != null) {
                pi = typeof(ProductObj).GetProperty(reference);
                if (pi != null) return pi.GetValue(pos.Product);
            }
            return null;
        }

        private static double Num(object v) {
            // Null and text that is not a number give NaN, so the arithmetic gives NaN instead of
            // throwing.
            if (v == null) return double.NaN;
            if (v is double d) return d;
            if (v is string s) return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double ds) ? ds : double.NaN;
            if (v is bool b) return b ? 1 : 0;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return double.NaN; }
        }

        /// <summary>Works the formula out for a product or position, and puts the result at this measure's index in its Calculations.</summary>
        public void Calculate(object target) {
            if (target == null) return;
            if (calculation == null) CompileRoutine();
            // A missing Calculations list is created. Targets that are neither a position nor a
            // product are left as they are.
            List<object> calcs = target is PositionObj po ? (po.Calculations ??= new List<object>()) : target is ProductObj pr ? (pr.Calculations ??= new List<object>()) : null;
            if (calcs == null || index < 0) return;
            object result = null;
            if (calculation != null) {
                object acc = null;
                List<object> vars = new List<object>();
                foreach ((string op, string reference, object constant) in calculation) {
                    // With an empty reference the constant is used. A quoted reference uses the
                    // constant, or else the text without quotes. Any other reference is read from
                    // the target below.
                    object operand = string.IsNullOrEmpty(reference) ? constant : reference.Length > 1 && reference[0] == '"' ? constant ?? reference.Trim('"') : null;
                    switch (op) {
                        case "GET": acc = Read(target, reference); continue;
                        case "VALUE": acc = constant; continue;
                        // The variable list is padded with nulls up to the slot: STORE 2 on an
                        // empty list gives [null, null, acc].
                        case "STORE": int si = int.Parse(reference, CultureInfo.InvariantCulture); while (vars.Count <= si) vars.Add(null); vars[si] = acc; continue;
                        case "GETVAR": acc = vars.ElementAtOrDefault(int.Parse(reference, CultureInfo.InvariantCulture)); continue;
                    }
                    string o = op;
                    // A "VAR" suffix takes the operand from a stored variable: "+VAR" with
                    // reference "1" adds vars[1].
                    if (op.Length > 3 && op.EndsWith("VAR")) { o = op[..^3]; operand = vars.ElementAtOrDefault(int.Parse(reference, CultureInfo.InvariantCulture)); }
                    else if (operand == null) operand = Read(target, reference);
                    acc = o switch {
                        "+" => acc is string || operand is string && double.IsNaN(Num(operand)) ? (acc?.ToString() ?? string.Empty) + (operand?.ToString() ?? string.Empty) : Num(acc) + Num(operand),
                        "-" => Num(acc) - Num(operand),
                        "*" => Num(acc) * Num(operand),
                        "/" => Num(acc) / Num(operand),
                        "^" => Math.Pow(Num(acc), Num(operand)),
                        "<" => Num(acc) < Num(operand) ? 1.0 : 0.0,
                        ">" => Num(acc) > Num(operand) ? 1.0 : 0.0,
                        "≤" => Num(acc) <= Num(operand) ? 1.0 : 0.0,
                        "≥" => Num(acc) >= Num(operand) ? 1.0 : 0.0,
                        "=" => Equals(acc?.ToString(), operand?.ToString()) || Num(acc) == Num(operand) ? 1.0 : 0.0,
                        "≠" => Equals(acc?.ToString(), operand?.ToString()) || Num(acc) == Num(operand) ? 0.0 : 1.0,
                        // "a ? b : c" runs as (a ? b) : c: a true test gives b, a false one gives nothing for ":" to replace.
                        "?" => Num(acc) != 0 && !double.IsNaN(Num(acc)) ? operand : null,
                        ":" => acc ?? operand,
                        _ => acc
                    };
                }
                // String types give text, empty for null. Other types give a number, NaN when the
                // value is not numeric.
                result = type.EndsWith("String") ? acc?.ToString() ?? string.Empty : (object)Num(acc);
            }
            while (calcs.Count <= index) calcs.Add(null);
            calcs[index] = result;
        }

        public override string ToString() => Description;
    }
}
