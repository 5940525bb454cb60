/*
 * Reads a product table from an Access database file and rebuilds it as a new DataTable whose
 * columns are named and typed after the program's own product fields. The source columns are
 * joined to fieldMaps by name, and the column mapped to KeyCode() must exist and hold strings, or
 * the result is null. Source rows are grouped by key value, and the last row of each group is
 * converted value by value from its source type to its target column type, with doubles scaled by
 * the map's ScaleBy. The main window's progress bar moves from 0.1 towards 1 during conversion and
 * is set back to 0 before every return, including when an exception is swallowed and null is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Spanner2
{
    public partial class ProductLibraryInterfaceObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Declared to satisfy INotifyPropertyChanged; nothing in this method raises it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Passes toOpen and tableID to AccessFunctions.ReadAll and returns null when that read
        /// yields nothing, when the key field is unmapped or not a string column, or when any step
        /// throws.
        /// </summary>
        public DataTable ProductTableFromMDB(string toOpen)
        {
            try
            {
                MainWindow.SharedApp.Main.UpdateProgressBar(0.1);
                var prdTable = AccessFunctions.ReadAll(toOpen, tableID);
                if (prdTable == null)
                {
                    MainWindow.SharedApp.Main.UpdateProgressBar(0);
                    return null;
                }

                // Left outer join of source columns with fieldMaps by column name: unmapped
                // columns get a null fm, and if several maps share a LibraryName only the first is
                // used. indx is the column's position in prdTable, used later to read row values.
                var qs = (from clm in prdTable.Columns.OfType<DataColumn>()
                          join fm in fieldMaps on clm.ColumnName equals fm.LibraryName into JT
                          select new
                          {
                              clm,
                              indx = prdTable.Columns.IndexOf(clm),
                              fm = JT.FirstOrDefault()
                          }).ToList();

                string keyCode = KeyCode();
                // Each tuple is (source column index, target column index, scale factor); the
                // conversion loop walks this list to copy each row.
                List<Tuple<int, int, double>> fromTo = new List<Tuple<int, int, double>>();
                // Target column 0 is reserved for the key, so mapped fields are numbered from 1.
                int clmN = 1;

                // The key field must be mapped to some source column, otherwise nothing is read.
                if (qs.Any(mu => (mu.fm != null) && mu.fm.SpannerName == keyCode))
                {
                    var Sel = qs.First(mu => (mu.fm != null) && mu.fm.SpannerName == keyCode);
                    // Only string keys are accepted; any other key type falls through to the null
                    // return below.
                    if (Sel.clm.DataType.Name == "String")
                    {
                        var productTable = new DataTable();
                        productTable.Columns.Add(new DataColumn(keyCode, typeof(string))
                        { Caption = MainWindow.SharedApp.LanguageSubstitution(MainWindow.SharedApp.SpacedName(keyCode)) });
                        // The key is always fromTo[0], which the grouping step relies on to find
                        // the key column.
                        fromTo.Add(new Tuple<int, int, double>(Sel.indx, 0, 1));

                        foreach (var row in qs.Where(mu => (mu.fm != null) && mu.fm.SpannerName != keyCode))
                        {
                            // The target column type comes from the ProductObj property of the
                            // same name, found by reflection.
                            var prd = typeof(ProductObj).GetProperty(row.fm.SpannerName);
                            if (prd != null)
                            {
                                switch (prd.PropertyType.Name)
                                {
                                    case "Int32":
                                        productTable.Columns.Add(new DataColumn(row.fm.SpannerName, typeof(int)) { Caption = MainWindow.SharedApp.LanguageSubstitution(MainWindow.SharedApp.SpacedName(row.fm.SpannerName)) });
                                        break;
                                    // Int64 properties are stored as double columns, so the
                                    // conversion switch below never sees an Int64 target.
                                    case "Int64":
                                    case "Double":
                                        productTable.Columns.Add(new DataColumn(row.fm.SpannerName, typeof(double)) { Caption = MainWindow.SharedApp.LanguageSubstitution(MainWindow.SharedApp.SpacedName(row.fm.SpannerName)) });
                                        break;
                                    case "Boolean":
                                        productTable.Columns.Add(new DataColumn(row.fm.SpannerName, typeof(bool)) { Caption = MainWindow.SharedApp.LanguageSubstitution(MainWindow.SharedApp.SpacedName(row.fm.SpannerName)) });
                                        break;
                                    case "String":
                                    default:
                                        productTable.Columns.Add(new DataColumn(row.fm.SpannerName, typeof(string)) { Caption = MainWindow.SharedApp.LanguageSubstitution(MainWindow.SharedApp.SpacedName(row.fm.SpannerName)) });
                                        break;
                                }
                                // clmN only advances when a column is added, keeping Item2 equal
                                // to the new column's index in productTable.
                                fromTo.Add(new Tuple<int, int, double>(row.indx, clmN++, row.fm.ScaleBy));
                            }
                            else if (MainWindow.SharedApp.SelectedDocument != null && MainWindow.SharedApp.SelectedDocument.ClassificationHeadings.Contains(row.fm.SpannerName))
                            {
                                // Names that are not ProductObj properties but are classification
                                // headings of the selected document become string columns; mapped
                                // columns matching neither are dropped.
                                productTable.Columns.Add(new DataColumn(row.fm.SpannerName, typeof(string)) { Caption = MainWindow.SharedApp.LanguageSubstitution(MainWindow.SharedApp.SpacedName(row.fm.SpannerName)) });
                                fromTo.Add(new Tuple<int, int, double>(row.indx, clmN++, row.fm.ScaleBy));
                            }
                        }

                        int i;
                        double d;
                        bool b;
                        // Rows whose key is null or empty are skipped, and the remaining rows are
                        // grouped by key so duplicate keys collapse to one output row.
                        var allRows = prdTable.Rows.OfType<DataRow>().Where(r => !r.IsNull(fromTo[0].Item1) && !string.IsNullOrEmpty((string)r[fromTo[0].Item1])).GroupBy(r => r[fromTo[0].Item1]).ToList();
                        // Number of distinct keys, used as the denominator for progress.
                        double rt = Convert.ToDouble(allRows.Count());
                        int j = 0;

                        foreach (var group in allRows)
                        {
                            // Within each group rows keep source order, so the last row read for a
                            // key supplies all of its values.
                            var row = group.LastOrDefault();
                            if (row != null)
                            {
                                var dr = productTable.NewRow();
                                foreach (var tt in fromTo)
                                {
                                    // A null source value leaves the target cell as DBNull.
                                    if (!row.IsNull(tt.Item1))
                                    {
                                        // Outer switch on the source column type, inner switch on
                                        // the target column type; any other source type leaves the
                                        // cell empty.
                                        switch (prdTable.Columns[tt.Item1].DataType.Name) //string, double, boolean, Int32
                                        {
                                            case "String":
                                                switch (productTable.Columns[tt.Item2].DataType.Name)
                                                {
                                                    case "String":
                                                        dr[tt.Item2] = row[tt.Item1];
                                                        break;
                                                    case "Int32":
                                                        // A string that cannot be parsed leaves the cell
                                                        // empty instead of failing the row.
                                                        if (!int.TryParse((string)row[tt.Item1], out i))
                                                        {
                                                            break;
                                                        }
                                                        dr[tt.Item2] = i;
                                                        break;
                                                    case "Double":
                                                        if (!double.TryParse((string)row[tt.Item1], out d))
                                                        {
                                                            break;
                                                        }
                                                        // Scaling applies only to double targets, e.g. "2.5"
                                                        // with ScaleBy 1000 stores 2500.
                                                        dr[tt.Item2] = d * tt.Item3;
                                                        break;
                                                    case "Boolean":
                                                        if (!bool.TryParse((string)row[tt.Item1], out b))
                                                        {
                                                            break;
                                                        }
                                                        dr[tt.Item2] = b;
                                                        break;
                                                }
                                                break;
                                            case "Int32":
                                                switch (productTable.Columns[tt.Item2].DataType.Name)
                                                {
                                                    case "String":
                                                        if (productTable.Columns[tt.Item2].ColumnName.Contains("Colour"))
                                                        {
                                                            // For colour fields the integer is unpacked with red
                                                            // in the lowest byte, then green, then blue, e.g.
                                                            // 65280 gives red 0, green 255, blue 0, stored as
                                                            // the opaque colour string "#FF00FF00".
                                                            byte red = Convert.ToByte((int)row[tt.Item1] % 256);
                                                            byte green = Convert.ToByte((int)row[tt.Item1] / 256 % 256);
                                                            byte blue = Convert.ToByte((int)row[tt.Item1] / 65536 % 256);
                                                            dr[tt.Item2] = new System.Windows.Media.Color() { A = 255, R = red, G = green, B = blue }.ToString();
                                                        }
                                                        else
                                                        {
                                                            dr[tt.Item2] = row[tt.Item1].ToString();
                                                        }
                                                        break;
                                                    case "Int32":
                                                        dr[tt.Item2] = row[tt.Item1];
                                                        break;
                                                    case "Double":
                                                        // Integer values are widened and scaled, e.g. 3 with
                                                        // ScaleBy 0.5 stores 1.5.
                                                        dr[tt.Item2] = (int)row[tt.Item1] * tt.Item3;
                                                        break;
                                                    case "Boolean":
                                                        // Any nonzero integer becomes true.
                                                        dr[tt.Item2] = ((int)row[tt.Item1]) != 0;
                                                        break;
                                                }
                                                break;
                                            case "Double":
                                                switch (productTable.Columns[tt.Item2].DataType.Name)
                                                {
                                                    case "String":
                                                        dr[tt.Item2] = row[tt.Item1].ToString();
                                                        break;
                                                    case "Int32":
                                                        // Convert.ToInt32 rounds to the nearest integer,
                                                        // with halves going to the even value, so 2.5 stores
                                                        // 2 and 3.5 stores 4; it does not apply ScaleBy.
                                                        dr[tt.Item2] = Convert.ToInt32((double)row[tt.Item1]);
                                                        break;
                                                    case "Double":
                                                        dr[tt.Item2] = (double)row[tt.Item1] * tt.Item3;
                                                        break;
                                                    case "Boolean":
                                                        // Any nonzero double becomes true.
                                                        dr[tt.Item2] = ((double)row[tt.Item1]) != 0;
                                                        break;
                                                }
                                                break;
                                            case "Boolean":
                                                switch (productTable.Columns[tt.Item2].DataType.Name)
                                                {
                                                    case "String":
                                                        dr[tt.Item2] = row[tt.Item1].ToString();
                                                        break;
                                                    case "Int32":
                                                        // true stores 1 and false stores 0.
                                                        dr[tt.Item2] = Convert.ToInt32((bool)row[tt.Item1]);
                                                        break;
                                                    case "Double":
                                                        // true stores the scale factor itself and false
                                                        // stores 0.
                                                        dr[tt.Item2] = ((bool)row[tt.Item1]) ? tt.Item3 : 0;
                                                        break;
                                                    case "Boolean":
                                                        dr[tt.Item2] = row[tt.Item1];
                                                        break;
                                                }
                                                break;
                                        }
                                    }
                                }
                                // The row is added even when only the key cell was filled.
                                productTable.Rows.Add(dr);
                            }
                            j++;
                            // Progress is reported every 20 keys, e.g. with 200 keys, after 100
                            // the bar shows 0.1 + 0.9 * 100 / 200 = 0.55.
                            if (j % 20 == 0)
                            {
                                MainWindow.SharedApp.Main.UpdateProgressBar(0.1 + 0.9 * j / rt);
                            }
                        }

                        // The bar is reset to 0 once the table is complete.
                        MainWindow.SharedApp.Main.UpdateProgressBar(0);
                        return productTable;
                    }
                    MainWindow.SharedApp.Main.UpdateProgressBar(0);
                    return null;
                }
                MainWindow.SharedApp.Main.UpdateProgressBar(0);
                return null;
            }
            catch
            {
                // Any exception, whether from reading the file, reflection or a failed cast, is
                // swallowed, and the caller only sees null.
                MainWindow.SharedApp.Main.UpdateProgressBar(0);
                return null;
            }
        }
    }

}
