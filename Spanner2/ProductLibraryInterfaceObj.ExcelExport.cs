/*
 * Writes a list of products into a chosen worksheet of an Excel workbook, then mirrors the same
 * products into a DataTable. The workbook path, sheet, header row and key column are resolved
 * first. Spreadsheet headings are then mapped through fieldMaps to ProductObj properties or to
 * document classification headings. String values are registered once in the shared string table
 * so UpdateExcelRow can refer to them by index. Each product is matched to a sheet row by its key
 * and either updates that row or gets a new row appended below the last one. Any error ends up in
 * a message box.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Spanner2
{
    public partial class ProductLibraryInterfaceObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Each tuple holds a product, the key text to look for in the sheet's key column, and its
        /// DataRow, where null means a new row must be added. progressBar may be null; when present
        /// it shows the fraction done from 0 to 1 and is reset to 0 at the end.
        /// </summary>
        public void ExportToExcel(System.Data.DataTable dataTable, System.Collections.Generic.List<System.Tuple<ProductObj, string, System.Data.DataRow>> productsKeysDataRows, System.Windows.Controls.ProgressBar progressBar)
        {
            try
            {
                // The replaced file is used unless it is missing while a temp file path is set and
                // that file exists.
                string filePath = ReplacedFilePath;
                if (!System.IO.File.Exists(ReplacedFilePath) && !string.IsNullOrEmpty(tempFilePath) && System.IO.File.Exists(tempFilePath))
                {
                    filePath = tempFilePath;
                }
                DocumentFormat.OpenXml.Packaging.SpreadsheetDocument document = SpreadsheetFromFilePath(filePath, true);
                // A cancelled file dialog or a file that cannot be opened gives null; nothing is written.
                if (document == null) { return; }
                try
                {
                    System.Collections.Generic.List<string> sheetNames = ExcelFunctions.SheetNames(document);
                    string sheetName = string.Empty;
                    // A sheet named tableID wins, and a workbook with one sheet uses that sheet.
                    // Otherwise the user picks one, and cancelling leaves sheetName empty. The
                    // block below is also skipped when no document is selected, though the
                    // workbook is still saved and disposed afterwards.
                    if (sheetNames.Contains(tableID)) { sheetName = tableID; }
                    else if (sheetNames.Count == 1) { sheetName = sheetNames[0]; }
                    else
                    {
                        ComboChoice comboChoice = new ComboChoice(SpannerLanguage.Select + " " + SpannerLanguage.Sheet, sheetNames);
                        if (comboChoice.ShowDialog().GetValueOrDefault()) { sheetName = comboChoice.ChoiceMade; }
                    }
                    if (!string.IsNullOrEmpty(sheetName) && (MainWindow.SharedApp.SelectedDocument != null))
                    {
                        DocumentObj doc = MainWindow.SharedApp.SelectedDocument;
                        DocumentFormat.OpenXml.Spreadsheet.SheetData? sheetData = ExcelFunctions.SpreadsheetSheetData(document, sheetName);
                        if (sheetData != null)
                        {

                            // indices describe the DataTable columns and are used only at the end,
                            // when DataRows are added or updated.
                            System.Collections.Generic.List<System.Tuple<System.Reflection.PropertyInfo, string, int>> indices = UpdateSequence(dataTable);

                            int headerRow = 1;
                            System.Collections.Generic.List<System.Tuple<string, int>> columnHeadingsAndIndices;
                            // The header row defaults to 1. A custom command such as "Header Row =
                            // 3" becomes "HeaderRow=3" once spaces are removed and matches
                            // case-insensitively; Substring(10) then skips the ten characters of
                            // "headerrow=" and parses 3. Only the first such command counts, and a
                            // missing or non-numeric number keeps 1.
                            if (customCommands.Any(cc => cc.Replace(" ", string.Empty).ToLower().StartsWith("headerrow=")))
                            {
                                string cmd = customCommands.First(cc => cc.Replace(" ", string.Empty).ToLower().StartsWith("headerrow=")).Replace(" ", string.Empty);
                                if (cmd.Length > 10 && int.TryParse(cmd.Substring(10), out int headerRowNo)) { headerRow = headerRowNo; }
                            }
                            columnHeadingsAndIndices = ExcelFunctions.ColumnHeadingsAndIndices(document, sheetName, headerRow);

                            // The key heading is compared case-insensitively using the current
                            // culture. Its first matching column becomes the key column, and
                            // xlColName is that column's letter form, used to build cell
                            // references.
                            string excelKeyHeading = KeyCodeLibraryName();
                            if (!string.IsNullOrEmpty(excelKeyHeading) && columnHeadingsAndIndices.Any(fn => string.Equals(excelKeyHeading, fn.Item1, System.StringComparison.CurrentCultureIgnoreCase)))
                            {
                                int excelKeyColumnIndex = columnHeadingsAndIndices.First(fn => string.Equals(excelKeyHeading, fn.Item1, System.StringComparison.CurrentCultureIgnoreCase)).Item2;
                                string xlColName = ExcelFunctions.ColName(excelKeyColumnIndex);

                                // Every sheet heading is joined to fieldMaps by exact LibraryName,
                                // and the first map supplies the product-side name and the scale.
                                // A heading with no map gets an empty name and scale 0.
                                System.Collections.Generic.List<System.Tuple<string, int, double>> indicesFromLibrary = columnHeadingsAndIndices.GroupJoin(fieldMaps, xl => xl.Item1, fm => fm.LibraryName,
                                    (xl, fm) => new System.Tuple<string, int, double>(fm.Count() > 0 ? fm.First().SpannerName : string.Empty, xl.Item2, fm.Count() > 0 ? fm.First().ScaleBy : 0)).ToList();

                                // Each entry holds the property (null for classifications), the
                                // property name or "Classifications", the index into
                                // Classifications (0 for properties), the spreadsheet column
                                // index, the column letters and the scale factor.
                                System.Collections.Generic.List<System.Tuple<System.Reflection.PropertyInfo?, string, int, int, string, double>> propinfPropnamePropindexXlindexXlColnameScale = new();
                                System.Collections.Generic.List<string> fieldNames = new();
                                // fieldNames lists names to leave out, and an empty list excludes
                                // nothing. With a ProductLibrary window open, the hidden columns
                                // of its product view are excluded. Otherwise, with a
                                // SalesDataInterface window open, mapped names are excluded except
                                // "Matches" and the one on the key column.
                                if (System.Windows.Application.Current.Windows.OfType<ProductLibrary>().Count() > 0)
                                {
                                    ProductLibrary prodLibrary = System.Windows.Application.Current.Windows.OfType<ProductLibrary>().First();
                                    if (prodLibrary.ProductView != null && prodLibrary.ProductView.Table != null)
                                    {
                                        System.Data.DataTable dt = prodLibrary.ProductView.Table;
                                        fieldNames.AddRange(dt.Columns.OfType<System.Data.DataColumn>().Where(clmn => clmn.ColumnMapping == System.Data.MappingType.Hidden).Select(clmn => clmn.ColumnName));
                                    }

                                }
                                else if (System.Windows.Application.Current.Windows.OfType<SalesDataInterface>().Count() > 0)
                                {
                                    fieldNames.AddRange(indicesFromLibrary.Where(fn => fn.Item1 != "Matches" && fn.Item2 != excelKeyColumnIndex).Select(fn => fn.Item1));
                                }
                                System.Reflection.PropertyInfo[] prodInfo = typeof(ProductObj).GetProperties();
                                foreach (System.Tuple<string, int, double> spannerNameExcelColIndexScaleByItem in indicesFromLibrary)
                                {
                                    if (fieldNames.Count == 0 || !fieldNames.Contains(spannerNameExcelColIndexScaleByItem.Item1))
                                    {
                                        // A heading mapped to a ProductObj property is written
                                        // from that property. Failing that, a heading that names a
                                        // document classification is written from Classifications
                                        // at the same position. Any other heading is not exported.
                                        if (prodInfo.Any(fn => fn.Name == spannerNameExcelColIndexScaleByItem.Item1)) { propinfPropnamePropindexXlindexXlColnameScale.Add(new System.Tuple<System.Reflection.PropertyInfo?, string, int, int, string, double>(prodInfo.First(fn => fn.Name == spannerNameExcelColIndexScaleByItem.Item1), spannerNameExcelColIndexScaleByItem.Item1, 0, spannerNameExcelColIndexScaleByItem.Item2, ExcelFunctions.ColName(spannerNameExcelColIndexScaleByItem.Item2), spannerNameExcelColIndexScaleByItem.Item3)); }
                                        else if (doc.ClassificationHeadings.Contains(spannerNameExcelColIndexScaleByItem.Item1)) { propinfPropnamePropindexXlindexXlColnameScale.Add(new System.Tuple<System.Reflection.PropertyInfo?, string, int, int, string, double>(null, "Classifications", doc.ClassificationHeadings.IndexOf(spannerNameExcelColIndexScaleByItem.Item1), spannerNameExcelColIndexScaleByItem.Item2, ExcelFunctions.ColName(spannerNameExcelColIndexScaleByItem.Item2), spannerNameExcelColIndexScaleByItem.Item3)); }
                                    }
                                }

                                // get the shared string table
                                DocumentFormat.OpenXml.Packaging.SharedStringTablePart? stringTable = document.WorkbookPart.GetPartsOfType<DocumentFormat.OpenXml.Packaging.SharedStringTablePart>().FirstOrDefault();
                                // stringDictionary stays null when the workbook has no shared
                                // string table.
                                System.Collections.Generic.Dictionary<string, int>? stringDictionary = null;
                                if (stringTable != null)
                                {
                                    stringDictionary = new System.Collections.Generic.Dictionary<string, int>();
                                    // Collects the distinct, non-empty text the export will write
                                    // for every product and mapped column: classification values,
                                    // the Matches list joined by newlines, and the values of
                                    // string-typed properties.
                                    System.Collections.Generic.List<string> productHeadings = productsKeysDataRows.SelectMany(f1 => propinfPropnamePropindexXlindexXlColnameScale.Select(f2 => (prod: f1.Item1, prpInf: f2.Item1, prpNm: f2.Item2, prpIndx: f2.Item3))).
                                        Where(fn => fn.prpNm == "Classifications" || fn.prpNm == "Matches" || (fn.prpInf != null && fn.prpInf.PropertyType.FullName == "System.String")).
                                        Select(fn => fn.prpNm == "Classifications" ? fn.prod!.Classifications[fn.prpIndx] : fn.prpNm == "Matches" ? string.Join('\n', ExportMatchesFor(fn.prod!)) : (string?)fn.prpInf!.GetValue(fn.prod))!.
                                        Where(fn => !string.IsNullOrEmpty(fn)).Distinct().ToList();
                                    int c = 0;
                                    // c is incremented inside the Select, and ToList runs it at
                                    // once. Afterwards c equals the number of existing shared
                                    // strings, which is the index the next appended item will get.
                                    List<(string stringItem, int indx)> stringItemsIdx = stringTable.SharedStringTable.Elements<DocumentFormat.OpenXml.Spreadsheet.SharedStringItem>().
                                        Select(fn => { string idx = fn.InnerText; int idxcounter = c++; return (stringItem: idx, indx: idxcounter); }).ToList();
                                    // Each value takes the index of the first equal shared string,
                                    // or -1 when there is none.
                                    List<(string stringItem, int indx)> productHeadingsIdx = productHeadings.
                                      GroupJoin(stringItemsIdx, ps => ps, st => st.stringItem, (ps, st) =>
                                        (stringItem: ps, indx: st.Count() == 0 ? -1 : st.First().indx)).ToList();
                                    foreach ((string stringItem, int indx) newHeading in productHeadingsIdx.ToList())
                                    {
                                        // New strings are appended and numbered from c in order;
                                        // for example, with 5 existing items (0 to 4), two new
                                        // values get 5 and 6. Because the values are distinct, Add
                                        // never meets a duplicate key.
                                        if (newHeading.indx == -1)
                                        {
                                            stringTable.SharedStringTable.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.SharedStringItem(new DocumentFormat.OpenXml.Spreadsheet.Text(newHeading.stringItem)));
                                            stringDictionary.Add(newHeading.stringItem, c++);
                                        }
                                        else { stringDictionary.Add(newHeading.stringItem, newHeading.indx); }
                                    }
                                    // The table is saved before any cell refers to the new
                                    // indices.
                                    stringTable.SharedStringTable.Save();
                                }

                                // rows with a value in the key column only
                                System.Collections.Generic.List<(DocumentFormat.OpenXml.Spreadsheet.Row row, DocumentFormat.OpenXml.Spreadsheet.Cell c, string key)> xlCells = sheetData.Elements<DocumentFormat.OpenXml.Spreadsheet.Row>().
                                    Select(rw => (r: rw, c: rw.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>().
                                     FirstOrDefault(cll => cll.CellReference != null && cll.CellReference == xlColName + rw.RowIndex.InnerText))).
                                    Where(fn => fn.c != null && fn.c.CellValue != null).
                                    Select(fn => (row: fn.r, c: fn.c, key: fn.c!.DataType != null && fn.c.DataType.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString ? stringTable!.SharedStringTable.ElementAt(System.Convert.ToInt32(fn.c.InnerText, System.Globalization.CultureInfo.InvariantCulture))!.InnerText : fn.c.InnerText)).
                                    Where(fn => !string.IsNullOrEmpty(fn.key)).ToList();

                                // list of products joined to spreadsheet cells in the target column and on the target sheet
                                System.Collections.Generic.List<(ProductObj prod, string key, DocumentFormat.OpenXml.Spreadsheet.Row? xlRow)> xlMapped = productsKeysDataRows.GroupJoin(xlCells, p => p.Item2, x => x.key,
                                    (p, x) => (prod: p.Item1, key: p.Item2, xlRow: x.Count() > 0 ? x.First().row : null)).ToList();

                                // highest row index so we know where to append new rows
                                System.Collections.Generic.IEnumerable<DocumentFormat.OpenXml.Spreadsheet.Row> existingRows = sheetData.Elements<DocumentFormat.OpenXml.Spreadsheet.Row>();
                                // Max throws on a sheet with no rows; that failure reaches the
                                // catch blocks and is reported.
                                DocumentFormat.OpenXml.UInt32Value lastRow = existingRows.Max(fn => fn.RowIndex!);
                                DocumentFormat.OpenXml.Spreadsheet.Row row;

                                // update the spreadsheet
                                int done = 0;
                                // Progress is reported about 30 times in all. With 300 products
                                // the divisor is 10, and fewer than 60 products gives 1, so every
                                // product updates the bar. Maximum 1 makes the value the fraction
                                // done.
                                int progressDivisor = System.Math.Max(1, xlMapped.Count / 30);
                                if (progressBar != null) { progressBar.Maximum = 1; }

                                foreach ((ProductObj prod, string key, DocumentFormat.OpenXml.Spreadsheet.Row? xlRow) productRowJoin in xlMapped)
                                {
                                    // xlRow is the first sheet row whose key-column cell holds the
                                    // product key, with shared strings resolved through the table;
                                    // the cell is found by reference, e.g. "B7" for column B, row
                                    // 7. When it is null, the product gets a new row at lastRow +
                                    // 1; after a last row of 12, successive new products take 13,
                                    // 14 and so on.
                                    if (productRowJoin.xlRow == null)
                                    {
                                        lastRow += 1;
                                        DocumentFormat.OpenXml.Spreadsheet.Row? newRow = new DocumentFormat.OpenXml.Spreadsheet.Row() { RowIndex = lastRow };
                                        sheetData.Append(newRow);
                                        row = newRow;
                                    }
                                    else { row = productRowJoin.xlRow; }

                                    // UpdateExcelRow receives the column plan built above and the
                                    // shared string indices, which are null when the workbook has
                                    // no table.
                                    UpdateExcelRow(row, propinfPropnamePropindexXlindexXlColnameScale, productRowJoin.prod, stringDictionary);

                                    done++;
                                    // The first three products, and every product whose count is a
                                    // multiple of progressDivisor, update the bar through its
                                    // dispatcher at Background priority.
                                    if (progressBar != null && (done < 4 || done % progressDivisor == 0)) { progressBar.Dispatcher.Invoke(() => progressBar.Value = (double)done / xlMapped.Count, System.Windows.Threading.DispatcherPriority.Background); }
                                }
                                // Only after the sheet is written does each product get its
                                // DataTable row added (when Item3 is null) or updated, using the
                                // indices from UpdateSequence. Each product is then stamped with
                                // this library's name and the current time.
                                foreach (System.Tuple<ProductObj, string, System.Data.DataRow> productKeyDataRowItem in productsKeysDataRows)
                                {
                                    if (productKeyDataRowItem.Item3 == null) { AddDataRow(dataTable, indices, productKeyDataRowItem.Item1); }
                                    else { UpdateDataRow(productKeyDataRowItem.Item3, indices, productKeyDataRowItem.Item1); }
                                    productKeyDataRowItem.Item1.Library = name;
                                    productKeyDataRowItem.Item1.libraryTime = System.DateTime.Now;
                                    MarkMatchesExported(productKeyDataRowItem.Item1);
                                }
                            }
                            else
                            {
                                // Shown when KeyCodeLibraryName gives no heading or the heading is
                                // not in the header row; the worksheet is still saved below.
                                System.Windows.MessageBox.Show("Excel " + SpannerLanguage.Key + " " + SpannerLanguage.Not + " " + SpannerLanguage.Found);
                            }
                            // Write Sheet data back to sheet.
                            if (sheetData.Parent is DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheetObj) { worksheetObj.Save(); }
                        }
                    }
                }
                catch
                {
                    // Any failure inside skips the explicit save. The document is disposed (its
                    // auto-save still keeps the edits made so far) and the failure is passed on to be
                    // reported.
                    if (progressBar != null) { progressBar.Value = 0; }
                    document.Dispose();
                    throw;
                }
                // Also reached when no sheet was chosen or no document was selected, so the
                // workbook is saved and closed in those cases too.
                document.Save();
                document.Dispose();
                if (progressBar != null) { progressBar.Value = 0; }
            }
            catch (System.Exception ex)
            {
                // Any failure, including one rethrown from the inner catch, resets the bar and
                // shows its message.
                if (progressBar != null) { progressBar.Value = 0; }
                System.Windows.MessageBox.Show(ex.Message);
            }
        }
    }
}
