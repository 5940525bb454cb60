using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Spanner2 {
    /// <summary>A product matrix of the range tools, kept in the ProductMatrices setting (SettingsEditor.LoadProductMatrices reads the
    /// same format): name, width, height, node width, the row criteria, the column criteria and the filter criteria. Update lays
    /// a document's products out in its cells: a product goes in the row and column whose classification values it has.</summary>
    public class ProductMatrixObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Name { get; set; }
        public double Width { get; set; } = 120;
        public double Height { get; set; } = 180;
        public double NodeWidth { get; set; } = 20;
        /// <summary>The rows: String1 the classification heading, String2 its value.</summary>
        public List<StringStringObj> Rows { get; } = new List<StringStringObj>();
        public List<StringStringObj> Columns { get; } = new List<StringStringObj>();
        /// <summary>The filters: mode ("Include" or "Exclude"), classification heading and values.</summary>
        public List<Tuple<string, string, List<string>>> Criteria { get; } = new List<Tuple<string, string, List<string>>>();

        /// <summary>The size of the panel the matrix is drawn in.</summary>
        public double XWidth { get; set; }
        public double YHeight { get; set; }

        /// <summary>The cells row by row, each row led by its heading cell (XIndex -1) and the whole led by a row of column
        /// heading cells (YIndex -1); GridColumns cells make one row.</summary>
        public ObservableCollection<ProductMatrixCellObj> Cells { get; } = new ObservableCollection<ProductMatrixCellObj>();
        public int GridColumns => Math.Max(1, Columns.Count) + 1;

        public ProductMatrixObj(string settings) {
            string[] p = (settings ?? string.Empty).Split('|');
            Name = p[0];
            if (p.Length > 3
                && double.TryParse(p[1], NumberStyles.Any, CultureInfo.InvariantCulture, out double w)
                && double.TryParse(p[2], NumberStyles.Any, CultureInfo.InvariantCulture, out double h)
                && double.TryParse(p[3], NumberStyles.Any, CultureInfo.InvariantCulture, out double n)) {
                Width = w; Height = h; NodeWidth = n;
            }
            try {
                int x = 4;
                int c = Convert.ToInt32(p[x++]);
                for (int i = 0; i < c; i++) Rows.Add(new StringStringObj(p[x++], p[x++]));
                c = Convert.ToInt32(p[x++]);
                for (int i = 0; i < c; i++) Columns.Add(new StringStringObj(p[x++], p[x++]));
                c = Convert.ToInt32(p[x++]);
                for (int i = 0; i < c; i++) {
                    string mode = p[x++], key = p[x++];
                    int co = Convert.ToInt32(p[x++]);
                    List<string> values = new List<string>();
                    for (int j = 0; j < co; j++) values.Add(p[x++]);
                    Criteria.Add(new Tuple<string, string, List<string>>(mode, key, values));
                }
            }
            catch (Exception) { } // a short string keeps what it had
        }

        private static bool Has(DocumentObj doc, ProductObj pr, string heading, string value) {
            int i = doc.ClassificationHeadings.IndexOf(heading);
            return i >= 0 && i < pr.Classifications.Count && pr.Classifications[i] == value;
        }

        /// <summary>Lays the document's products out in the cells.</summary>
        public void Update(DocumentObj doc) {
            Cells.Clear();
            if (doc == null) return;
            IEnumerable<ProductObj> products = doc.Products.Where(pr => Criteria.All(cr => {
                int i = doc.ClassificationHeadings.IndexOf(cr.Item2);
                bool inList = i >= 0 && i < pr.Classifications.Count && cr.Item3.Contains(pr.Classifications[i]);
                return cr.Item1 == "Exclude" ? !inList : inList;
            })).ToList();
            string rowHeader(int r) => Rows.Count == 0 ? string.Empty : Rows[r].String2;
            string columnHeader(int c) => Columns.Count == 0 ? string.Empty : Columns[c].String2;
            Cells.Add(new ProductMatrixCellObj { XIndex = -1, YIndex = -1 });
            for (int c = 0; c < Math.Max(1, Columns.Count); c++) Cells.Add(new ProductMatrixCellObj { XIndex = c, YIndex = -1, XHeader = columnHeader(c) });
            for (int r = 0; r < Math.Max(1, Rows.Count); r++) {
                Cells.Add(new ProductMatrixCellObj { XIndex = -1, YIndex = r, YHeader = rowHeader(r) });
                for (int c = 0; c < Math.Max(1, Columns.Count); c++) {
                    List<ProductObj> inCell = products.Where(pr => (Rows.Count == 0 || Has(doc, pr, Rows[r].String1, Rows[r].String2)) && (Columns.Count == 0 || Has(doc, pr, Columns[c].String1, Columns[c].String2))).ToList();
                    var cell = new ProductMatrixCellObj { XIndex = c, YIndex = r, XHeader = columnHeader(c), YHeader = rowHeader(r) };
                    cell.products.AddRange(inCell.Select(pr => new Tuple<ProductObj, double>(pr, 1d)));
                    Cells.Add(cell);
                }
            }
            NotifyPropertyChanged(nameof(GridColumns));
            NotifyPropertyChanged(nameof(Cells));
        }

        public override string ToString() => Name;
    }
}
