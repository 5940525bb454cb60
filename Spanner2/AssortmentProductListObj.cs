using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Spanner2
{
    /// <summary>
    /// A product list for the range tools: named columns (Line) that ComplileA turns into a
    /// routine, one step per column, which AssortmentCellObj runs over each product. Its
    /// settings string is Name|SortID|NameWidth|ScopeIndex|SortDesc, then each column's
    /// settings after a '¦'.
    /// </summary>
    public class AssortmentProductListObj : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// One compiled column. sourceType says where the value comes from: "Sales" (index1 is
        /// the flat sales index), "Property", "Method" (index1 is how many plan lists it takes),
        /// "Double" or "Int32" (a constant), "+", "-", "*", "/" (index1 and index2 are the
        /// columns it works on) or "CONVERT" (index1 is the column converted to dataType).
        /// </summary>
        public class RoutineObj
        {
            public string ID;
            public string Heading;
            public bool Rotate;
            public string sourceType;
            public string dataType;
            public string displayType;
            public string stringFormat;
            public double width;
            public int index1;
            public int index2;
            public double dbl;
            public int i;
            public MethodInfo methodInfo;
            public PropertyInfo propertyInfo;
        }

        private string name;
        private double nameWidth;
        private int scopeIndex;
        public string sortID;
        public bool sortDesc;
        public List<RoutineObj> routine;
        public bool isCompiled;
        public bool startCompile;
        public DocumentObj lastDoc;
        // The outlet and channel that "OU" and "CH" sales codes were compiled for.
        public int lastOutletIndex = -1;
        public int lastChannelIndex = -1;
        public AssortmentCellObj totalCell;
        public ObservableCollection<AssortmentDataItemsObj> Line { get; set; } = new ObservableCollection<AssortmentDataItemsObj>();
        public ObservableCollection<Tuple<string, string, double, bool>> HeadingsIDsWidthsRotates { get; set; } = new ObservableCollection<Tuple<string, string, double, bool>>();

        public AssortmentProductListObj(string definition)
        {
            string[] parts = (definition ?? string.Empty).Split('¦');
            string[] bits = parts[0].Split('|');
            name = bits[0];
            sortID = bits.Length > 1 ? bits[1] : string.Empty;
            nameWidth = bits.Length > 2 && double.TryParse(bits[2], NumberStyles.Any, CultureInfo.InvariantCulture, out double w) ? w : 300;
            scopeIndex = bits.Length > 3 && int.TryParse(bits[3], out int s) ? s : 0;
            sortDesc = bits.Length > 4 && bits[4] == "1";
            foreach (string line in parts.Skip(1).Where(p => !string.IsNullOrEmpty(p)))
            {
                Line.Add(new AssortmentDataItemsObj(line));
            }
            Line.CollectionChanged += (s2, e2) => { isCompiled = false; };
        }

        public string Name { get { return name; } set { name = value; NotifyPropertyChanged(); } }
        public double NameWidth { get { return nameWidth; } set { nameWidth = Math.Max(0, value); NotifyPropertyChanged(); } }
        /// <summary>
        /// Which products show: 0 all, 1 those on the main plans, 2 those not on them.
        /// </summary>
        public int ScopeIndex { get { return scopeIndex; } set { scopeIndex = value; NotifyPropertyChanged(); } }

        public string SettingsString()
        {
            return string.Join("|", name, sortID ?? string.Empty, nameWidth.ToString(CultureInfo.InvariantCulture), scopeIndex.ToString(CultureInfo.InvariantCulture), sortDesc ? "1" : "0")
                + string.Concat(Line.Select(ln => "¦" + ln.SettingsString()));
        }

        private static string TypeName(Type t)
        {
            return t == typeof(bool) ? "Boolean" : t == typeof(double) ? "Double" : t == typeof(int) ? "Int32" : t == typeof(long) ? "Int64" : null;
        }

        /// <summary>
        /// Compiles the columns against a document: each column whose code can be read becomes a
        /// routine step, and the totals over all the document's products are worked out.
        /// </summary>
        public void ComplileA(DocumentObj doc)
        {
            if (doc == null) { return; }
            startCompile = true;
            isCompiled = false;
            lastDoc = doc;
            // "OU" and "CH" mean the selected planogram's outlet and channel, else the document's.
            lastOutletIndex = doc.SelectedPlanogram != null && doc.SelectedPlanogram.SelectedOutletIndex >= 0 ? doc.SelectedPlanogram.SelectedOutletIndex : doc.DefaultSelectedOutletIndex;
            lastChannelIndex = doc.SelectedPlanogram != null && doc.SelectedPlanogram.SelectedChannelIndex >= 0 ? doc.SelectedPlanogram.SelectedChannelIndex : doc.DefaultSelectedChannelIndex;
            List<RoutineObj> compiled = new List<RoutineObj>();
            foreach (AssortmentDataItemsObj item in Line)
            {
                RoutineObj r = Compile(item, doc, compiled, lastOutletIndex, lastChannelIndex);
                if (r != null) { compiled.Add(r); }
            }
            routine = compiled;
            HeadingsIDsWidthsRotates.Clear();
            foreach (RoutineObj r in routine.Where(r => r.width > 0))
            {
                HeadingsIDsWidthsRotates.Add(new Tuple<string, string, double, bool>(r.Heading, r.ID, r.width, r.Rotate));
            }
            isCompiled = true;
            startCompile = false;
            totalCell = new AssortmentCellObj(this);
            totalCell.Update(doc.Products);
        }

        private static RoutineObj Compile(AssortmentDataItemsObj item, DocumentObj doc, List<RoutineObj> earlier, int outletIndex, int channelIndex)
        {
            RoutineObj r = new RoutineObj { ID = item.ID, Heading = item.Heading, Rotate = item.Rotate, displayType = item.DisplayType, stringFormat = item.StringFormat, width = item.width };
            string code = (item.Code ?? string.Empty).Trim();
            if (code.Length == 0) { return null; }

            // A sales code: measure_OU|CH|outlet_duration_year.
            string[] bits = code.Split('_');
            if (bits.Length == 4 && doc.Measures.Any(m => m.Code == bits[0]))
            {
                int ou = bits[1] == "OU" ? outletIndex : bits[1] == "CH" ? channelIndex : doc.Outlets.IndexOf(bits[1]);
                if (ou < 0) { ou = 0; }
                int du = bits[2] == "1" ? 0 : 1;
                int yr = bits[3] == "LY" || bits[3] == "YA" ? 0 : 1;
                int me = doc.Measures.IndexOf(doc.Measures.First(m => m.Code == bits[0]));
                r.sourceType = "Sales";
                r.dataType = "Double";
                r.index1 = doc.Measures.Count * (ou * 4 + du * 2 + yr) + me;
                return r;
            }
            // A conversion of another column: CONVERT:ID:type.
            if (code.StartsWith("CONVERT:", StringComparison.OrdinalIgnoreCase))
            {
                string[] cv = code.Split(':');
                int idx = cv.Length == 3 ? earlier.FindIndex(e => e.ID == cv[1]) : -1;
                if (idx < 0 || !new[] { "Boolean", "Double", "Int32", "Int64" }.Contains(cv[2])) { return null; }
                r.sourceType = "CONVERT";
                r.dataType = cv[2];
                r.index1 = idx;
                return r;
            }
            // Arithmetic on two earlier columns of one type: ID1 op ID2.
            foreach (string op in new[] { "+", "-", "*", "/" })
            {
                int at = code.IndexOf(op, 1, StringComparison.Ordinal);
                if (at > 0)
                {
                    int idx = earlier.FindIndex(e => e.ID == code.Substring(0, at).Trim());
                    int idx2 = earlier.FindIndex(e => e.ID == code.Substring(at + 1).Trim());
                    if (idx >= 0 && idx2 >= 0 && earlier[idx2].dataType == earlier[idx].dataType)
                    {
                        r.sourceType = op;
                        r.dataType = earlier[idx].dataType;
                        r.index1 = idx;
                        r.index2 = idx2;
                        return r;
                    }
                }
            }
            // A constant.
            if (int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out int iv))
            {
                r.sourceType = "Int32"; r.dataType = "Int32"; r.i = iv;
                return r;
            }
            if (double.TryParse(code, NumberStyles.Float, CultureInfo.InvariantCulture, out double dv))
            {
                r.sourceType = "Double"; r.dataType = "Double"; r.dbl = dv;
                return r;
            }
            // A product property, or a method taking none, one or two lists of plans.
            PropertyInfo pi = typeof(ProductObj).GetProperty(code);
            if (pi != null && pi.GetIndexParameters().Length == 0 && TypeName(pi.PropertyType) != null)
            {
                r.sourceType = "Property"; r.dataType = TypeName(pi.PropertyType); r.propertyInfo = pi;
                return r;
            }
            foreach (MethodInfo mi in typeof(ProductObj).GetMethods().Where(m => m.Name == code && TypeName(m.ReturnType) != null))
            {
                ParameterInfo[] ps = mi.GetParameters();
                if (ps.Length <= 2 && ps.All(p => p.ParameterType.IsAssignableFrom(typeof(List<PlanogramObj>))))
                {
                    r.sourceType = "Method"; r.dataType = TypeName(mi.ReturnType); r.methodInfo = mi; r.index1 = ps.Length;
                    return r;
                }
            }
            return null;
        }
    }
}
