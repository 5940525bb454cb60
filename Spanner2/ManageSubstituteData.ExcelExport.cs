/*
 * Writes the substitution matrix to a spreadsheet file and defines the helper types the window
 * uses for substitution gaps and product groupings. ExportToExcel puts one shared string per
 * distinct product name, a header row of product names, and then one row per ProductGrouping
 * entry. That row has the product name in column A and the percent values from the matching
 * productXRecords row in the columns after it. Any exception is handed to
 * MainWindow.SharedApp.ProcessError instead of being rethrown. SubstitutionGapObj works out its
 * display values on demand from its public products and substitutionValues lists.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;


namespace Spanner2
{
    /// <summary>
    /// Interaction logic for ManageSubstituteData.xaml
    /// </summary>
    public partial class ManageSubstituteData : Window, INotifyPropertyChanged
    {
        #region CODE_CONTROL_FUNCTIONS

        /// <summary>
        /// Expects the file created by ExcelFunctions.CreateSpreadsheet to already contain a
        /// worksheet with SheetData and a shared string table part, because First() and the part
        /// lookup below depend on them.
        /// </summary>
        private void ExportToExcel(string filePath)
        {
            try
            {
                // Create a spreadsheet document by supplying the filepath.
                using (SpreadsheetDocument spreadsheet = ExcelFunctions.CreateSpreadsheet(filePath))
                {
                    // Get the WorkbookPart of the document and add the styles.
                    WorkbookPart workbookpart = spreadsheet.WorkbookPart;
                    ExcelFunctions.AddStyleToWorkbookPart(workbookpart);

                    // Get the 1st Sheet and Shared String Table
                    WorksheetPart worksheetpart = workbookpart.WorksheetParts.First();
                    SharedStringTable sst = workbookpart.SharedStringTablePart.SharedStringTable;
                    SheetData sd = worksheetpart.Worksheet.Elements<SheetData>().First();

                    // Maps each distinct product name to the number of names added before it,
                    // which is its position among the strings appended here; for example, names A,
                    // B, A give A→0 and B→1. Cells store this number as their shared string index.
                    Dictionary<string, int> dct = new Dictionary<string, int>();
                    foreach (ProductGroupingRecord pg in ProductGrouping)
                    {
                        if (!dct.ContainsKey(pg.product.Name))
                        {
                            sst.AppendChild(new SharedStringItem(new Text(pg.product.Name)));
                            dct.Add(pg.product.Name, dct.Count());
                        }
                    }

                    // Make the header row
                    Row nr = new Row { RowIndex = (uint)Convert.ToInt64(1) };
                    sd.Append(nr);

                    // Product ix goes in column number ix + 2, so the first product sits just
                    // after column A, which the body rows use for labels.
                    for (int ix = 0; ix < ProductGrouping.Count; ix++)
                    {
                        Cell nc = new Cell
                        {
                            DataType = CellValues.SharedString,
                            CellReference = $"{ExcelFunctions.ColName(ix + 2)}1",
                            CellValue = new CellValue(dct[ProductGrouping[ix].product.Name].ToString()),
                        };
                        nr.Append(nc);
                    }

                    // now all other rows
                    for (int rx = 0; rx < ProductGrouping.Count; rx++)
                    {
                        // Row indexes start at 2 because row 1 is the header, so rx = 0 writes row
                        // 2.
                        Row nr2 = new Row { RowIndex = (uint)Convert.ToInt64(rx + 2) };
                        sd.Append(nr2);

                        // ************* 1st column = the product header **************
                        Cell nc = new Cell
                        {
                            DataType = CellValues.SharedString,
                            CellReference = $"A{rx + 2}",
                            CellValue = new CellValue(dct[ProductGrouping[rx].product.Name].ToString()),
                        };
                        nr2.Append(nc);

                        // productXRecords may have fewer rows than ProductGrouping; a grouping
                        // with no matching record row gets only its label cell.
                        if (productXRecords.Count > rx)
                        {
                            for (int cx = 0; cx < productXRecords[rx].Count; cx++)
                            {
                                // Null entries are skipped, which leaves that cell blank instead
                                // of writing a zero.
                                if (productXRecords[rx][cx] != null)
                                {
                                    // and the row data, column by column
                                    Cell nc2 = new Cell
                                    {
                                        DataType = CellValues.Number,
                                        CellReference = $"{ExcelFunctions.ColName(cx + 2)}{rx + 2}",
                                        CellValue = new CellValue(productXRecords[rx][cx].percent.ToString(CultureInfo.InvariantCulture)),
                                        StyleIndex = 1
                                    };
                                    nr2.Append(nc2);
                                }
                            }
                        }
                    }

                    ApplyConditionalFormatting(worksheetpart);

                    // The worksheet, the shared string table and the workbook are each saved here
                    // before the using block disposes the document.
                    if (sd.Parent is Worksheet parent)
                    {
                        parent.Save();
                    }

                    sst.Save();
                    workbookpart.Workbook.Save();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        #endregion CODE_CONTROL_FUNCTIONS

        /// <summary>
        /// Gives a grid row for one substitution gap whose figures are aggregates over its products
        /// and substitutionValues lists. Those lists are plain public fields, so changing them
        /// raises no notification, and callers use CallPropertyChanged to refresh the bindings.
        /// </summary>
        public class SubstitutionGapObj : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            }
            public void CallPropertyChanged(string propertyName)
            {
                NotifyPropertyChanged(propertyName);
            }

            #region FIELDS

            /// <summary>
            /// Unlike Product, setting ID raises no PropertyChanged event.
            /// </summary>
            public string ID { get => id; set => id = value; }
            private string id;

            public ProductObj Product
            {
                get { return product; }
                set { product = value; NotifyPropertyChanged(); }
            }
            ProductObj product;

            public string Products
            {
                get
                {
                    if (products != null && products.Count != 0)
                    {
                        // Names of distinct products, sorted and joined by CRLF; for example,
                        // products B and A give "A\r\nB".
                        return string.Join("\r\n", from pr in products.Distinct().OrderBy(pr => pr.Name) select pr.Name);
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
            }
            public int ProductsCount
            {
                get
                {
                    if (products != null)
                    {
                        // Counts distinct products, so a product listed twice counts once; a null
                        // list gives 0.
                        return products.Distinct().Count();
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
            public int SalesIndex
            {
                get { return salesIndex; }
                set
                {
                    salesIndex = value;
                    // Only ProductsSales is notified, because the stored index changes nothing
                    // else that is shown.
                    NotifyPropertyChanged(nameof(ProductsSales));
                }
            }
            private int salesIndex;
            public double ProductsSales
            {
                get
                {
                    if (products != null && products.Count != 0)
                    {
                        // Adds up the sales figure at the current salesIndex for every entry in
                        // products; an index outside a product's Sales list throws.
                        return (from pr in products select pr.Sales[salesIndex]).Sum();
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
            public double TransferredDemand
            {
                get
                {
                    if (substitutionValues != null)
                    {
                        // Total transferred demand over all substitution values, or 0 when the
                        // list is null.
                        return (from sv in substitutionValues select sv.transferredDemand).Sum();
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
            public bool OnSelectedPlanogram
            {
                get
                {
                    if (products != null)
                    {
                        // True if at least one product is on the selected planogram; false for a
                        // null or empty list.
                        return products.Any(pr => pr.OnSelectedPlanogram);
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            public int PositionsCount
            {
                get
                {
                    if (products != null)
                    {
                        // Sum of position counts over every entry in products, with 0 for a null
                        // list.
                        return (from pr in products select pr.Positions.Count).Sum();
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
            public List<SubstitutionObj.SubstitutionValueObj> substitutionValues;
            public List<ProductObj> products;
            public int index;
            #endregion FIELDS

        }

        public record GroupOutlineRecord(double x, double y, double width, double height, double thickness);
        /// <summary>
        /// Links a product to its path of group indices, one index per grouping level.
        /// </summary>
        public record ProductGroupingRecord(ProductObj product, List<int> indices)
        {
            /// <summary>The top grouping level, and the product's group at that level.</summary>
            public int level => indices.Count - 1;
            /// <summary>
            /// Last index in the path, or -1 for an empty path; for example, indices [0, 3] give
            /// level 1 and index 3.
            /// </summary>
            public int index => indices.Count > 0 ? indices[^1] : -1;
        }
    }
}
