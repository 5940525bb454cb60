/*
 * Moves product data between spreadsheet rows and ProductObj instances in both directions.
 * ReadDataRow walks a DataRow column by column against an update sequence, cleans each value,
 * writes changed values into the product by reflection and returns a change log. UpdateDataRow and
 * AddDataRow do the reverse into a DataTable, while UpdateExcelRow and UpdateExcelCell write
 * product values into Open XML rows and create missing cells in column order. Int64 properties
 * hold the sheet number times 10000. PrepareExportMatches fills the shared exportMatches field
 * that ExportMatchesFor reads, so it must run before rows and cells are written if they are to get
 * the merged match lists.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

using DocumentFormat.OpenXml.Packaging;
using System.Linq;
using System.Windows.Media;

namespace Spanner2
{
    public partial class ProductLibraryInterfaceObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Column i of dataRow is read against entry i of updateSequence, so both must share the
        /// same column order. Each returned tuple holds the property, its name, a classification
        /// index, the old value and the new value. Failures on a single column are swallowed and
        /// that column is skipped, so a bad cell never stops the rest of the row.
        /// </summary>
        public List<Tuple<PropertyInfo, string, int, object, object>> ReadDataRow(DataRow dataRow, ProductObj product, List<Tuple<PropertyInfo, string, int>> updateSequence, Dictionary<ProductObj, HashSet<string>> pendingMatchRemovals = null)
        {
            var logChanges = new List<Tuple<PropertyInfo, string, int, object, object>>();
            // Looping runs to updateSequence.Count, so dataRow must have at least that many
            // columns.
            for (int i = 0; i < updateSequence.Count; i++)
            {
                // Empty cells come back as DBNull and leave the product property untouched rather
                // than clearing it.
                if (!Convert.IsDBNull(dataRow[i]))
                {
                    if (updateSequence[i].Item1 != null)
                    {
                        try
                        {
                            // Matches are only ever added from the sheet, never removed. Existing
                            // product matches are kept and new ones are appended after them.
                            if (updateSequence[i].Item2 == "Matches")
                            {
                                var xlsxValue = dataRow[i] as string;
                                if (xlsxValue != null)
                                {
                                    // Matches queued for removal on this product are not re-added
                                    // from the sheet, even when the sheet still lists them.
                                    HashSet<string> pendingRemovals = pendingMatchRemovals != null && pendingMatchRemovals.TryGetValue(product, out var pr) ? pr : null;
                                    // Starts from the product's current matches with blank entries
                                    // and duplicates dropped. A null collection counts as empty.
                                    var currentMatches = product.Matches == null ? new List<string>() : product.Matches.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
                                    // A cell may separate matches with either line feeds or the º
                                    // character. For example, "A\nBºA" yields A, B and A, and the
                                    // second A is skipped as already present.
                                    foreach (var m in Regex.Split(xlsxValue, @"[\n" + "º" + "]"))
                                    { if (!string.IsNullOrWhiteSpace(m) && !currentMatches.Contains(m) && (pendingRemovals == null || !pendingRemovals.Contains(m))) { currentMatches.Add(m); } }
                                    // Replaces the collection only when the merged list differs in
                                    // content or order, so an unchanged cell adds no log entry.
                                    if (product.Matches == null || !currentMatches.SequenceEqual(product.Matches))
                                    {
                                        var newObservableMatches = new System.Collections.ObjectModel.ObservableCollection<string>(currentMatches);
                                        logChanges.Add(new Tuple<PropertyInfo, string, int, object, object>(updateSequence[i].Item1, updateSequence[i].Item1.Name, 0, product.Matches, newObservableMatches));
                                        product.Matches = newObservableMatches;
                                    }
                                }
                                // Skips the generic property handling below, which would otherwise
                                // try to set the raw cell string onto Matches.
                                continue;
                            }
                            if(updateSequence[i].Item1.PropertyType.FullName == "System.Int64")//this is only used for hub, but we need to deal with 64bit ints correctly
                            {
                                // Only finite doubles are taken. Properties whose names contain
                                // Height, Width or Depth must also be greater than zero, so a 0 or
                                // negative dimension in the sheet is ignored while other Int64
                                // fields accept it.
                                if (dataRow[i] is double && double.IsFinite((double)dataRow[i]) && ((((double)dataRow[i]) > 0)|| (!(updateSequence[i].Item1.Name.Contains("Height") || updateSequence[i].Item1.Name.Contains("Width") || updateSequence[i].Item1.Name.Contains("Depth")))))
                                {
                                    var oldLongValue = updateSequence[i].Item1.GetValue(product);
                                    // For example, 1.25 becomes 12500, and 0.00004 rounds to 0.
                                    long newLongValue = (long)Math.Round(((double)dataRow[i]) * 10000);//when we read an excel double into an int64, we need to multiply by 10000.
                                    // The value is written and logged only when the current value
                                    // is a long that differs from the new one.
                                    if (oldLongValue is long olidLongValue && olidLongValue != newLongValue)
                                    {
                                        logChanges.Add(new Tuple<PropertyInfo, string, int, object, object>(updateSequence[i].Item1, updateSequence[i].Item1.Name, 0, olidLongValue, newLongValue));
                                        updateSequence[i].Item1.SetValue(product, newLongValue);
                                    }
                                }
                            }
                            else
                            {
                                var newValue = dataRow[i];
                                // oldValue is what the change log and the equality check below
                                // compare against.
                                var oldValue = updateSequence[i].Item1.GetValue(product);//do this before we do any value processing as the string conversion below will interefere with the dictionary id in classifications.
                                switch (updateSequence[i].Item1.Name)
                                {//check for logical values that are obviously wrong, and replace with ones that are plausible.
                                    // Accepts the codes 0 to 3 or any text starting with unit,
                                    // tray, case or othe in any case, and maps them to Unit, Tray,
                                    // Case or Other. Anything else becomes null and leaves the
                                    // property unchanged.
                                    case "DefaultMerchandisingStyle":
                                        if (newValue != null && newValue is string nString && !string.IsNullOrEmpty(nString))
                                        {
                                            // break here leaves the whole switch, so the prefix
                                            // checks below only run when the text is not one of
                                            // the digit codes.
                                            if (nString == "0") { newValue = "Unit"; break; } else if (nString == "1") { newValue = "Tray"; break; } else if (nString == "2") { newValue = "Case"; break; } else if (nString == "3") { newValue = "Other"; break; }
                                            if (nString.ToLower().StartsWith("unit")) { newValue = "Unit"; break; } else if (nString.ToLower().StartsWith("tray")) { newValue = "Tray"; break; } else if (nString.ToLower().StartsWith("case")) { newValue = "Case"; break; } else if (nString.ToLower().StartsWith("othe")) { newValue = "Other"; break; }
                                            newValue = null; break;
                                        }
                                        newValue = null;
                                        break;
                                    case "Colour":
                                    case "BorderColour":
                                        //sniff out the formatting where we have all numbers, and derive hex format from the rgb(a) values
                                        if (newValue != null && newValue is string cString && !string.IsNullOrEmpty(cString))
                                        {
                                            // An all-digit value is read as a packed number with
                                            // red in the lowest byte and turned into an #AARRGGBB
                                            // string with full alpha. For example, 255 gives hex
                                            // 0000FF, which is reordered to #FFFF0000. Values
                                            // above 0xFFFFFF are used as given as eight hex
                                            // digits, and text that does not parse becomes null.
                                            if (cString.All(fn => char.IsNumber(fn))) { if((int.TryParse(cString, out var col)) && col >= 0 && col <= 0xFFFFFFFF) { if (col <= 0xFFFFFF) { var hex = col.ToString("X6"); newValue = "#FF" + hex.Substring(4, 2) + hex.Substring(2, 2) + hex.Substring(0, 2); } else { var hex = col.ToString("X8"); newValue = "#" + hex; } } else { newValue = null; } break; }
                                            // A string the WPF ColorConverter already accepts is
                                            // kept as it is. Otherwise an alphanumeric ASCII
                                            // string of up to 8 characters is retried with a
                                            // leading #, and it is kept with that # only if the
                                            // retry parses.
                                            try { _ = (System.Windows.Media.Color)ColorConverter.ConvertFromString(cString); } catch { if (cString.Length <= 8 && Array.TrueForAll(cString.Select(fn => ((int)fn)).ToArray(), fn => fn >= 48 && fn <= 57 || fn >= 65 && fn <= 90 || fn >= 97 && fn <= 122)) { try { _ = (System.Windows.Media.Color)ColorConverter.ConvertFromString("#" + cString); newValue = "#" + cString; } catch { newValue = null; } } else { newValue = null; } }
                                            break;
                                        }
                                        newValue = null;
                                        break;
                                    // These counts and pack dimensions must be positive ints. Any
                                    // other type or value leaves the property unchanged.
                                    case "TrayHigh":
                                    case "CaseHigh":
                                    case "TrayWide":
                                    case "CaseWide":
                                    case "TrayDeep":
                                    case "CaseDeep":
                                    case "TrayCount":
                                    case "CaseCount":
                                    case "OtherHigh":
                                    case "OtherWide":
                                    case "OtherDeep":
                                    case "OtherCount":
                                        if (newValue != null && newValue is int nInt && nInt > 0) { break; }
                                        newValue = null;
                                        break;
                                    // Stack limits may be zero but not negative.
                                    case "MaxTrayStack":
                                    case "MaxCaseStack":
                                    case "MaxStack":
                                        if (newValue != null && newValue is int cInt && cInt >= 0) { break; }
                                        newValue = null;
                                        break;
                                    case "ShapeID":
                                        if (newValue != null && newValue is string sString && !string.IsNullOrEmpty(sString)) 
                                        { 
                                            // Transparency maps to Box. The next check still tests
                                            // the original text, so Transparency does not go on to
                                            // become Box-Solid.
                                            if(sString.Equals("Transparency", StringComparison.InvariantCultureIgnoreCase)) { newValue = "Box"; } 
                                            // A plain Box in the sheet is stored as Box-Solid. Any
                                            // other non-empty shape name passes through unchanged.
                                            if (sString.Equals("Box", StringComparison.InvariantCultureIgnoreCase)) { newValue = "Box-Solid"; } 
                                            break; }
                                        newValue = null;
                                        break;
                                    case "ProductSize":
                                        // ProductSize must arrive as a non-negative double.
                                        // Otherwise it becomes null and is skipped.
                                        if (!(newValue is double d) || d < 0) newValue = null;
                                        break;
                                }
                                // Equals compares boxed values. An int 3 equals an old int 3, but
                                // an int 3 does not equal an old long 3, so a type mismatch counts
                                // as a change.
                                if (newValue != null && !Equals(oldValue, newValue))
                                {//overwrite the product property only if its defined or needs updating
                                    try
                                    {
                                        // The change is logged only after SetValue succeeds. A
                                        // type the property rejects throws, the catch swallows it
                                        // and nothing is logged.
                                        updateSequence[i].Item1.SetValue(product, newValue);                                        
                                        logChanges.Add(new Tuple<PropertyInfo, string, int, object, object>(updateSequence[i].Item1, updateSequence[i].Item1.Name, 0, oldValue, newValue));
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                    }
                    else
                    {//currently, only classifications has a dictionary, we'll update this if needed in the future.
                        // Entries without a PropertyInfo are only acted on for Classifications.
                        // Item3 is the slot in product.Classifications, and -1 means no slot.
                        if (updateSequence[i].Item2 == "Classifications" && updateSequence[i].Item3 > -1 && dataRow[i] is string && product.Classifications[updateSequence[i].Item3] != (string)dataRow[i])
                        {
                            // These log entries have a null PropertyInfo and carry the slot index
                            // in the third field.
                            logChanges.Add(new Tuple<PropertyInfo, string, int, object, object>(null, "Classifications", updateSequence[i].Item3, product.Classifications[updateSequence[i].Item3], (string)dataRow[i]));
                            product.Classifications[updateSequence[i].Item3] = (string)dataRow[i];
                        }
                    }
                }
            }
            // Stamping happens only when something changed, so an unchanged row leaves Library and
            // the time untouched.
            if(logChanges.Count > 0){
                var oldLibCode = product.LibraryCode;
                // LibraryCode is read before and after setting Library, so its change is logged
                // too. The closing entry has an empty name and uses the LibraryCode property info.
                product.Library = Name;
                // The libraryTime field is written directly, so PropertyChanged for LibraryTime is
                // raised by hand on the next line.
                product.libraryTime = DateTime.Now;
                product.CallPropertyChanged("LibraryTime");
                var newLibCode = product.LibraryCode;
                logChanges.Add(new Tuple<PropertyInfo, string, int, object, object>(typeof(ProductObj).GetProperty("LibraryCode"), string.Empty, 0, oldLibCode, newLibCode));
            }
            return logChanges;
        }

        /// <summary>
        /// Returns null when the user cancels the dialog or the file cannot be opened. The
        /// SpreadsheetDocument returned is disposable, and the caller must dispose of it.
        /// </summary>
        public SpreadsheetDocument SpreadsheetFromFilePath(string pathToOpen, bool isEditable)
        {            
            // A missing or empty path falls back to an open dialog filtered to fileType. For
            // example, .xlsx gives a filter like "xlsx Files|*.xlsx;".
            if (string.IsNullOrEmpty(pathToOpen) || !File.Exists(pathToOpen))
            {
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Title = SpannerLanguage.Open + " " + SpannerLanguage.Product + " " + SpannerLanguage.Library,
                    AddExtension = true,
                    DefaultExt = fileType.Replace(".", string.Empty),
                    Filter = fileType.Replace(".", string.Empty) + " " + SpannerLanguage.Files + "|*" + fileType + ";"
                };
                if (openFileDialog.ShowDialog() == true) { pathToOpen = openFileDialog.FileName; } else { return null; }
            }
            // Any open failure, such as a locked or invalid file, is turned into a null return.
            try{ return SpreadsheetDocument.Open(pathToOpen, isEditable);}
            catch { return null; }
        }
        /// <summary>
        /// Most of the time, updating excel cells will involve writing the passed property value into the cell. However, for matches, we need to write all matches out as a new line seperated string
        /// Also, if there are no matches to write, we just remove the cell contents altogether to save space.
        /// </summary>
        public void UpdateExcelCell(Cell cell, PropertyInfo propertyInfo, string propertyName, int propertyIndex, double sclaeBy, ProductObj product, Dictionary<string, int> stringMapDictionary)
        {
            try
            {
                // ExportMatchesFor prefers the merged list from PrepareExportMatches and falls
                // back to the product's own matches.
                var matches = propertyName == "Matches" ? ExportMatchesFor(product) : null;
                if (matches != null && matches.Count == 0)
                {
                    // Clearing both the children and the type leaves an empty cell instead of an
                    // empty string.
                    cell.RemoveAllChildren();
                    cell.DataType = null;
                }
                else if (matches != null)
                {
                    dynamic dn = string.Join('\n', matches);
                    // A null map writes text inline in the cell. Otherwise the cell holds the
                    // index of that text in the shared string table.
                    if (stringMapDictionary == null)
                    {
                        if (cell.DataType == null || cell.DataType.Value != CellValues.InlineString) { cell.DataType = new EnumValue<CellValues>(CellValues.InlineString); }
                        cell.CellValue = new CellValue(dn);
                    }                    
                    else
                    {
                        if (cell.DataType == null || cell.DataType.Value != CellValues.SharedString) { cell.DataType = new EnumValue<CellValues>(CellValues.SharedString); }
                        // The joined text must already be a key in stringMapDictionary. A missing
                        // key throws, and the catch at the end quietly stops the update.
                        cell.CellValue = new CellValue(stringMapDictionary[dn] + string.Empty);
                    }
                }
                else if (propertyName == "Classifications") {
                    if (stringMapDictionary == null)
                    {
                        if (cell.DataType == null || cell.DataType.Value != CellValues.InlineString) { cell.DataType = new EnumValue<CellValues>(CellValues.InlineString); }
                        // propertyIndex selects the classification slot, as Item3 does in
                        // ReadDataRow.
                        cell.CellValue = new CellValue(product.Classifications[propertyIndex]);
                    }
                    else
                    {
                        if (cell.DataType == null || cell.DataType.Value != CellValues.SharedString) { cell.DataType = new EnumValue<CellValues>(CellValues.SharedString); }
                        cell.CellValue = new CellValue(stringMapDictionary[product.Classifications[propertyIndex]] + string.Empty);
                    }
                }
                else if(propertyInfo != null)
                {
                    // The value is read as dynamic so the type cases below can pattern-match it
                    // without casts.
                    dynamic dn = propertyInfo.GetValue(product);
                    switch (propertyInfo.PropertyType.FullName)
                    {
                        case "System.String":
                            // Null or empty strings leave the cell as it was rather than blanking
                            // it.
                            if (stringMapDictionary == null && dn is string dsn && !string.IsNullOrEmpty(dsn))
                            {
                                if (cell.DataType == null || cell.DataType.Value != CellValues.InlineString) { cell.DataType = new EnumValue<CellValues>(CellValues.InlineString); }
                                cell.CellValue = new CellValue(dsn);
                            }                        
                            else if (dn is string && !string.IsNullOrEmpty(dn))
                            {
                                if (cell.DataType == null || cell.DataType.Value != CellValues.SharedString) { cell.DataType = new EnumValue<CellValues>(CellValues.SharedString); }
                                cell.CellValue = new CellValue(stringMapDictionary[dn] + string.Empty);
                            }
                            break;
                        case "System.Int64":
                            if (dn is long dnL && sclaeBy != 0)
                            {
                                // Reverses the times-10000 storage and then divides by the column
                                // scale. For example, 12500 with scale 2 writes 0.625. A scale of
                                // 0 writes nothing.
                                double writeDouble = dnL/(10000.0000*sclaeBy);
                                cell.DataType = new EnumValue<CellValues>(CellValues.Number);
                                // The invariant culture keeps a dot as the decimal separator
                                // whatever the machine locale is.
                                cell.CellValue = new CellValue(writeDouble.ToString(CultureInfo.InvariantCulture));
                            }
                            break;
                        case "System.Boolean":                            
                            if (dn is bool dnB)
                            {
                                cell.DataType = new EnumValue<CellValues>(CellValues.Boolean);
                                // Boolean cells store 1 or 0.
                                cell.CellValue = new CellValue(dnB ? "1" : "0");
                            }
                            break;
                        case "System.Int32":                            
                            if (dn is int dnI)
                            {
                                cell.DataType = new EnumValue<CellValues>(CellValues.Number);
                                cell.CellValue = new CellValue(dnI.ToString());
                            }
                            break;
                        case "System.Double":                            
                            if (dn is double dnD)
                            {
                                cell.DataType = new EnumValue<CellValues>(CellValues.Number);
                                cell.CellValue = new CellValue(dnD.ToString(CultureInfo.InvariantCulture));
                            }
                            break;
                        // Other property types leave the cell untouched.
                        default:
                            break;
                    }
                }                
            }
            catch { }
        }

        /// <summary>
        /// Each tuple gives the property, its name, the classification index, the column number,
        /// the column letters and the scale. Rows without a RowIndex are skipped, because cell
        /// references cannot be built for them.
        /// </summary>
        public void UpdateExcelRow(Row xlRow, List<Tuple<PropertyInfo, string, int, int, string, double>> propinfPropnamePropindexXlindexXlColnameScale, ProductObj product, Dictionary<string, int> stringMapDictionary)
        {
            if (xlRow.RowIndex != null)
            {
                // orderedCells is a snapshot of the existing cells sorted by column number. Cells
                // inserted during the loop are not added to it.
                var orderedCells = xlRow.Elements<Cell>().Where(fj => fj.CellReference != null).Select(fj => new { i = ExcelFunctions.ColNo(fj.CellReference), cell = fj }).OrderBy(gf => gf.i).ToList();
                // Each requested column is paired with the existing cell whose reference is the
                // column letters plus the row number, for example C plus 5 giving C5. It is also
                // paired with the first existing cell to its right, which serves as the insertion
                // anchor.
                foreach (var cellToUpdate in propinfPropnamePropindexXlindexXlColnameScale.GroupJoin(xlRow.Elements<Cell>().Where(fj => fj.CellReference != null), fj => fj.Item5 + xlRow.RowIndex.InnerText, gf => gf.CellReference.Value, (s, f) => new { propInfo = s.Item1, propName = s.Item2, propIndex = s.Item3, xlIndex = s.Item4, xlColName = s.Item5, scale = s.Item6, cell = f.FirstOrDefault(), nextCell = orderedCells.FirstOrDefault(oc => oc.i > s.Item4) }).ToList())
                {
                    if (cellToUpdate.cell == null)
                    {
                        var newCell = new Cell() { CellReference = cellToUpdate.xlColName + xlRow.RowIndex.InnerText };
                        // Inserting before the next cell to the right, or at the end when there is
                        // none, keeps cells in column order as the sheet format needs. This holds
                        // as long as the tuple list is in ascending column order.
                        xlRow.InsertBefore(newCell, cellToUpdate.nextCell == null ? null as OpenXmlElement : cellToUpdate.nextCell.cell);
                        UpdateExcelCell(newCell, cellToUpdate.propInfo, cellToUpdate.propName, cellToUpdate.propIndex, cellToUpdate.scale, product, stringMapDictionary);
                    }
                    else
                    {
                        UpdateExcelCell(cellToUpdate.cell, cellToUpdate.propInfo, cellToUpdate.propName, cellToUpdate.propIndex, cellToUpdate.scale, product, stringMapDictionary);
                    }
                }
            }
        }

        /// <summary>
        /// For each saved product, we ensure its matches are visible in the xlsx/dgv, leaving out any matches that are pending removal.
        /// </summary>
        private void PrepareExportMatches(DataTable dataTable, List<Tuple<ProductObj, string, DataRow>> productsKeysDataRows, DocumentObj doc)
        {
            // Matches queued for removal in the document are left out of the export.
            var pendingRemovals = doc.PendingMatchRemovals();
            int matchesColumnIndex = dataTable.Columns.IndexOf("Matches");
            // The flag is false when the table has no Matches column or that column is hidden, and
            // MarkMatchesExported checks it later.
            exportWritesMatches = matchesColumnIndex > -1 && !HiddenColumns().Contains("Matches");
            var map = new Dictionary<ProductObj, List<string>>();
            foreach (var rowEntry in productsKeysDataRows)
            {
                var product = rowEntry.Item1;
                // A product on several rows is merged only once, using the first row seen.
                if (!map.ContainsKey(product))
                {
                    var combined = new List<string>();
                    // Matches from the sheet row come first, split on line feeds or º, and the
                    // product's own matches follow. Distinct then keeps the first occurrence of
                    // each.
                    if (matchesColumnIndex > -1 && rowEntry.Item3 != null && rowEntry.Item3[matchesColumnIndex] is string xlsxValue) { combined.AddRange(Regex.Split(xlsxValue, @"[\n" + "º" + "]").Where(s => !string.IsNullOrWhiteSpace(s))); }
                    if (product.Matches != null) { combined.AddRange(product.Matches.Where(s => !string.IsNullOrWhiteSpace(s))); }
                    combined = combined.Distinct().ToList();
                    // Pending removals are taken out after the merge, so a match present in both
                    // the sheet and the product is still dropped.
                    if (pendingRemovals.TryGetValue(product, out var removedKeys)) { combined.RemoveAll(removedKeys.Contains); }
                    map[product] = combined;
                }
            }
            // The whole field is replaced each time, so data from an earlier export never leaks
            // into this one.
            exportMatches = map;
        }

        public List<string> ExportMatchesFor(ProductObj product) => ExportMatchesFor(product, exportMatches);
        /// <summary>
        /// The precomputed list is returned as the same instance held in the dictionary, so
        /// changing it changes the cached export.
        /// </summary>
        public static List<string> ExportMatchesFor(ProductObj product, Dictionary<ProductObj, List<string>> matches)
        {
            if (matches != null && matches.TryGetValue(product, out var precomputed)) return precomputed;
            // Without a precomputed entry, the product's matches are returned with blank entries
            // and duplicates dropped, and a null collection gives an empty list.
            if (product.Matches != null) return product.Matches.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
            return new List<string>();
        }

        /// <summary>
        /// Only bump the exported watermark on a successful export with a Matches column (Hidden columns can't be exported)
        /// </summary>
        private void MarkMatchesExported(ProductObj product)
        {
            // exportWritesMatches comes from the latest PrepareExportMatches call, so that method
            // must run first.
            if (exportWritesMatches) product.matchesExportTime = DateTime.Now;
        }

        /// <summary>
        /// Column i is written from entry i of updateSequence, the same order ReadDataRow reads. A
        /// failure stops the remaining columns, because the catch sits outside the loop.
        /// </summary>
        public void UpdateDataRow(DataRow dataRow, List<Tuple<PropertyInfo, string, int>> updateSequence, ProductObj product)
        {
            try
            {
                int i = 0;
                foreach (var propertyInfoPropertyIndex in updateSequence)
                {
                    if(propertyInfoPropertyIndex.Item2 == "Classifications")
                    {
                        // Classifications are matched on the name alone, so they are written even
                        // when the entry has no PropertyInfo.
                        dataRow[i] = product.Classifications[propertyInfoPropertyIndex.Item3];
                    }
                    else if(propertyInfoPropertyIndex.Item2 == "Matches")
                    {
                        // Matches are written as one line-feed-separated string, which ReadDataRow
                        // can split again.
                        dataRow[i] = string.Join('\n', ExportMatchesFor(product));
                    }
                    else if (propertyInfoPropertyIndex.Item1 != null)
                    {
                        var currentValue = propertyInfoPropertyIndex.Item1.GetValue(product);
                        if(propertyInfoPropertyIndex.Item1.PropertyType.FullName == "System.Int64" && currentValue is long cl)
                        {
                            // This is the inverse of ReadDataRow. For example, 12500 becomes 1.25,
                            // with no column scale applied here.
                            dataRow[i] = System.Convert.ToDouble(cl) / 10000;
                        }
                        else
                        {
                            dataRow[i] = currentValue;
                        }
                    }
                    // The index also advances for entries that write nothing, so columns stay
                    // aligned with the sequence.
                    i++;
                }
            }
            catch { }
        }

        /// <summary>
        /// The row is added even if UpdateDataRow stopped partway, because that method swallows its
        /// own errors. Only a failure in NewRow or Rows.Add keeps the row out of the table.
        /// </summary>
        public void AddDataRow(DataTable dataTable, List<Tuple<PropertyInfo, string, int>> updateSequence, ProductObj product)
        {
            try
            {
                DataRow dataRow = dataTable.NewRow();
                UpdateDataRow(dataRow, updateSequence, product);
                dataTable.Rows.Add(dataRow);
            }
            catch { }
        }
    }
}
