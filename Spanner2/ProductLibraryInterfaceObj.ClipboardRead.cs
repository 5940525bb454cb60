/*
 * Builds DataTables of product rows from two sources and makes dated zip backups of a library
 * folder. Clipboard text is read as tab-separated lines whose first line holds library headings;
 * the headings are matched through fieldMaps to ProductObj property names, or to classification
 * headings of the selected document, and typed columns are built in field-map order. Lists of JSON
 * update strings are deserialised into ProductUpdateObj values and laid out as ProductObj columns,
 * then one string column per field map, then the remaining property columns. The backup zips the
 * top-level .txt files of ReplacedFilePath and then deletes this library's backups that are older
 * than 30 days.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace Spanner2
{
    public partial class ProductLibraryInterfaceObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns null when the clipboard has no text, holds fewer than two lines, lacks a heading
        /// for the key field, or when the key field has no mapped column; otherwise returns one row
        /// per later line whose key cell is a non-empty string.
        /// </summary>
        public DataTable? ProductTableFromClipboard()
        {
            if (!Clipboard.ContainsText()) return null;
            var tabDelimData = Clipboard.GetText();

            // Lines split on CRLF and cells on tabs with empty entries kept, so a cell's list
            // position is its clipboard column index.
            var clipData = tabDelimData.Split(new string[] { "\r\n" }, System.StringSplitOptions.None).Select(ln => ln.Split(new string[] { "\t" }, System.StringSplitOptions.None).ToList()).ToList();
            if (clipData.Count < 2) return null; // need at least column header and column type line
            var keyCode = KeyCode();
            if (!this.fieldMaps.Any(fm => fm.SpannerName == keyCode)) return null;
            // The key's library heading comes from the first field map whose SpannerName equals
            // the key code, and the heading test ignores case.
            var clipKeyCode = this.fieldMaps.First(fm => fm.SpannerName == keyCode).LibraryName;
            if (!clipData[0].Any(s => !string.IsNullOrEmpty(s) && string.Equals(s, clipKeyCode, StringComparison.OrdinalIgnoreCase))) return null; // should have the key column

            // Each heading is paired with its column index; Tuple equality compares both items, so
            // a duplicate such as ("Code", 2) differs from the kept ("Code", 0) and only the later
            // copies are removed.
            var allItems = clipData[0].Select((chi, n) => new Tuple<string, int>(chi, n)).ToList(); // want to know the column index
            // if several columns in the copied data have the same heading, keep the first and discard the rest

            foreach (var multi in allItems.GroupBy(chi => chi.Item1).Where(grp => grp.Count() > 1).Select(grp => new { key = grp.Key, first = grp.First(), all = grp.ToList() }).ToList())
            {
                foreach (var item in multi.all.Where(w => !w.Equals(multi.first)))
                    if (allItems.Contains(item)) allItems.Remove(item);
            }

            int i = 0;
            // Headings are matched to LibraryName with ordinary case-sensitive string equality,
            // and headings with no map are dropped; when several maps share a library name, only
            // the first supplies SpannerName and ScaleBy.
            var kvps = allItems.GroupJoin(fieldMaps, chi => chi.Item1, fm => fm.LibraryName, (chi, fm) => new { chi, fm }).Where(fn => fn.fm.Count() > 0).Select(fn => new { spnnr = fn.fm.First().SpannerName, libIndx = fn.chi.Item2, map = fn.chi.Item1, scale = fn.fm.First().ScaleBy });

            var propValues = typeof(ProductObj).GetProperties().Select(fn => new { name = fn.Name, typ = fn.PropertyType.FullName ?? string.Empty }).ToList();
            // If it is an import file add in its classification heading names
            if (MainWindow.SharedApp.SelectedDocument != null)
            {
                // Classification headings take part as string columns alongside the ProductObj
                // properties.
                var classHeads = MainWindow.SharedApp.SelectedDocument.ClassificationHeadings.Select(fn => new { name = fn, typ = "System.String" });
                propValues.AddRange(classHeads);
            }

            // the following outputs list the properties in the order of the field mappings,
            // containing both 'SpannerName' and 'Type' for each column
            var orderedProperties = kvps.GroupJoin(propValues, ls => ls.spnnr, pp => pp.name, (ls, pp) => new { ls, pp }).Where(fn => fn.pp.Count() > 0)
                         .Select(fn => new { map = fn.ls, typ = fn.pp.First().typ }).OrderBy(fn => fieldMaps.IndexOf(fieldMaps.First(fm => fm.SpannerName == fn.map.spnnr && fm.LibraryName == fn.map.map && fm.ScaleBy == fn.map.scale))).
                         Select(fn => new { fn.map.spnnr, fn.map.map, fn.map.scale, fn.map.libIndx, fn.typ, outIndx = i++ }).ToList();

            // The key column is found case-insensitively among the kept columns.
            var basisProperty = orderedProperties.FirstOrDefault(fn => string.Equals(fn.spnnr, keyCode, StringComparison.InvariantCultureIgnoreCase));

            // A key code starting with the literal prefix shown carries a classification index
            // after the first underscore; the key column is then the classification heading at
            // that index, and an index that does not parse or is out of range gives null.
            if (basisProperty == null && keyCode.StartsWith("C!4551f1ct10n_"))
                if (int.TryParse(keyCode.Split("_")[1], out var classIndx))
                    if (classIndx > -1 && classIndx < MainWindow.SharedApp.SelectedDocument.ClassificationHeadings.Count) // no error trapping, normally work, so slow slow
                        basisProperty = orderedProperties.FirstOrDefault(fn => string.Equals(fn.spnnr, MainWindow.SharedApp.SelectedDocument.ClassificationHeadings[classIndx], StringComparison.InvariantCultureIgnoreCase));
                    else return null; // ignore selection invalid classification has invalid index
                else return null; // ignore selection invalid classification has invalid index

            if (basisProperty == null) return null; // our work here is done

            // basisOut is the table column that must hold a value for a row to be kept.
            var basisOut = basisProperty.outIndx;

            var colHeadings = new DataTable();

            foreach (var ppt in orderedProperties)
            {
                // ColumnName stays the Spanner name, and only Caption gets spacing and language
                // substitution.
                var col = new DataColumn() { ColumnName = ppt.spnnr, Caption = MainWindow.SharedApp.LanguageSubstitution(MainWindow.SharedApp.SpacedName(ppt.spnnr)) };
                switch (ppt.typ)
                {
                    case "System.String": col.DataType = Type.GetType(ppt.typ) ?? typeof(string); break;
                    case "System.Int32": col.DataType = Type.GetType(ppt.typ) ?? typeof(int); break;
                    // Int64 properties fall through to a double column, so scaled values keep
                    // their fractions.
                    case "System.Int64":
                    case "System.Double": col.DataType = typeof(double); break;
                    case "System.Boolean": col.DataType = typeof(bool); break;
                    default: col.DataType = typeof(System.String); break;
                }
                // The heading, clipboard index and scale are kept on the column for later reading
                // of the table.
                col.ExtendedProperties.Add("LibraryHeading", ppt.map); // don't need the library name, still there in old style default class names. etc.
                col.ExtendedProperties.Add("LibraryIndex", ppt.libIndx);
                col.ExtendedProperties.Add("Scale", ppt.scale);
                colHeadings.Columns.Add(col);
            }

            // Sorting by clipboard index lets the lookup below be filled in a single ascending
            // pass.
            var ordProps = orderedProperties.OrderBy(fn => fn.libIndx).ToList();

            // Each entry holds the type name, the output column index and the scale, and its
            // position equals the clipboard column; unmapped positions are padded with ("", -1,
            // 0).
            var libValues = new List<Tuple<string, int, double>>(); // indexed on the library index and have an entry for all library columns, rmaining entries will be err empty

            foreach (var prop in ordProps) // assume sorted into library order
            {
                i = libValues.Count;
                // For example, mapped clipboard columns 1 and 3 give entries [pad, col1, pad,
                // col3]; each prop fills the gap up to its libIndx and then adds itself.
                while (i < prop.libIndx) { libValues.Add(new Tuple<string, int, double>(string.Empty, -1, 0)); i++; }
                libValues.Add(new Tuple<string, int, double>(prop.typ, prop.outIndx, prop.scale));
            }

            // Row 0 holds the headings, so data starts at row 1.
            for (var row = 1; row < clipData.Count; row++)
            {
                var tabLine = clipData[row];
                var tValue = colHeadings.NewRow();
                // Cells beyond the last mapped clipboard column have no entry and are skipped.
                for (var col = 0; col < tabLine.Count; col++)
                {
                    var value = tabLine[col];
                    if (col < libValues.Count && value != null) // array element exists and there is something in it
                    {
                        // thankfully in the export i wrote the value out as the same type of the column, so don't have to parse the vaue into the appropriate type
                        switch (libValues[col].Item1)
                        {
                            // Padding entries have an empty type name, so unmapped cells are
                            // dropped here before their -1 index is ever used.
                            case "": break; // ignore empty colums
                            case "System.String": tValue[libValues[col].Item2] = value; break;
                            case "System.Int64":
                            // Doubles are parsed with the current culture and multiplied by the
                            // map's scale; for example, "2.5" with scale 1000 stores 2500. Text
                            // that fails to parse leaves the cell DBNull.
                            case "System.Double": if (double.TryParse(value, out double dd)) tValue[libValues[col].Item2] = (dd * libValues[col].Item3); break;
                            // Integers are parsed with any number style under the invariant
                            // culture.
                            case "System.Int32": if (int.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out int ii)) tValue[libValues[col].Item2] = ii; break;
                            // Only "True", in any letter case, gives true; every other text gives
                            // false.
                            case "System.Boolean": tValue[libValues[col].Item2] = string.Equals(System.Boolean.TrueString, value, StringComparison.OrdinalIgnoreCase); break;
                            default:
                                if (libValues[col].Item1.StartsWith("System.Collections")) // used for spreadsheet export as text - can't rememebr why this was useful
                                    tValue[libValues[col].Item2] = value;
                                break; // ignore other types
                        }
                    }
                }
                // A row is kept only when its key cell holds a non-empty string; rows whose key is
                // missing or not a string are discarded.
                if (!Convert.IsDBNull(tValue[basisOut]) && tValue[basisOut] is string && !string.IsNullOrEmpty((string?)tValue[basisOut])) colHeadings.Rows.Add(tValue); // if we have a valid key column add the row
            }
            return colHeadings;
        }
        /// <summary>
        /// Does nothing when the library name is empty or whitespace, or when the safe file name
        /// built from it is empty.
        /// </summary>
        public async Task BackupFolderLibrary()
        {
            if (!string.IsNullOrEmpty(name) && name.Trim().Length > 0)
            {
                var libName = FileHelpers.GetSafeFilename(name.Trim(), '_');
                if (libName.Length > 0)
                {
                    // The timestamp has second resolution, and FileMode.Create below overwrites a
                    // backup made in the same second.
                    var zipName = $"Backup-{libName}-{DateTime.Now:yyyyMMdd_HHmmss}.zip";

                    var backupPath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Spanner\\" + zipName;

                    using (var fileStream = new FileStream(backupPath, FileMode.Create))
                    using (var archive = new System.IO.Compression.ZipArchive(fileStream, System.IO.Compression.ZipArchiveMode.Create))
                    {
                        var opts = new EnumerationOptions
                        {
                            IgnoreInaccessible = true,
                            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint | FileAttributes.Offline
                        };
                        // Without RecurseSubdirectories the search covers only the top level, and
                        // entries are stored flat under their bare file names.
                        var files = Directory.EnumerateFiles(this.ReplacedFilePath, "*.txt", opts);
                        foreach (var file in files)
                        {
                            var fileName = Path.GetFileName(file);

                            var entry = archive.CreateEntry(fileName, System.IO.Compression.CompressionLevel.Fastest);

                            using (FileStream sourceStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                            using (var entryStream = entry.Open())
                            {
                                // Each file is opened with read sharing so that other readers are
                                // not blocked while it is copied.
                                await sourceStream.CopyToAsync(entryStream);
                            }
                        }
                    }
                    // remove any backups of this library move than 30 days old
                    var searchPath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Spanner\\";
                    // The wildcard can also match other libraries whose names begin with this one
                    // followed by a hyphen, so the name is split and checked below.
                    var searchTerm = "Backup-" + libName + "-*.zip";
                    var opts2 = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint | FileAttributes.Offline };
                    foreach (var file in Directory.EnumerateFiles(searchPath, searchTerm, opts2))
                    {
                        var nameParts = Path.GetFileNameWithoutExtension(file).Split("-");
                        // Only names that split on hyphens into exactly three parts, with a
                        // parsable timestamp last, are considered; a name that splits into more
                        // parts is never deleted.
                        if (nameParts.Length == 3 // should include both library and date time, so three
                            && DateTime.TryParseExact(nameParts[2], "yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var backupTime))
                            if ((DateTime.Now - backupTime).TotalDays > 30) try { File.Delete(file); } catch { }
                    }
                }
            }
        }
        /// <summary>
        /// Column order is fixed: first-property columns, then one string column per field map
        /// named by SpannerName, then the remaining property columns. indx counts across all three
        /// groups, so the dictionary indices match the table positions.
        /// </summary>
        public DataTable? ProductTableFromOnline(List<string> productInfos)
        {
            // Mirror the ProductObj columns first because they are expected to be the first columns in the dataTable
            var productObjColumns = FirstPropertyColumns();
            var remainingObjColumns = RemainingPropertyColumns();
            var indx = 0;
            var columnIndices = productObjColumns.Select(s => new KeyValuePair<string, int>(s, indx++)).ToDictionary();

            var dataTable = new DataTable();
            productObjColumns.ForEach(s => { dataTable.Columns.Add(this.ColumnFromPropertyName(s)); });
            var classificationIndices = this.fieldMaps.Select(fm => new KeyValuePair<string, int>("C_" + fm.LibraryName.Replace(" ", string.Empty), indx++)).ToDictionary();

            foreach (var fn in this.fieldMaps)
            {
                dataTable.Columns.Add(new DataColumn(fn.SpannerName, typeof(string)) { Caption = fn.SpannerName });
            }
            remainingObjColumns.ForEach(s => { dataTable.Columns.Add(this.ColumnFromPropertyName(s)); });
            remainingObjColumns.ForEach(s => columnIndices.Add(s, indx++)); // name, index into new data structure
            var propertyFromName = productObjColumns.Union(remainingObjColumns).Select(s => new KeyValuePair<string, PropertyInfo?>(s, typeof(ProductObj).GetProperty(s))).ToDictionary(); // name, information from ProductObj class

            // Each string is deserialised as one JSON ProductUpdateObj, and each yields one row.
            var productUpdates = productInfos.Select(s => JsonSerializer.Deserialize<ProductUpdateObj>(s)).ToList();

            if (productUpdates.Count > 0)
            {
                // CL and MA need special parsing and are handled separately; every other property
                // must have a key in the two-letter map and a column of that name, or First
                // throws.
                var processProperties = typeof(ProductUpdateObj).GetProperties().Where(prp => prp.Name != "CL" && prp.Name != "MA").ToList();

                var props = TwoLetterProperties();
                var columnCollection = dataTable.Columns.OfType<DataColumn>().ToList();

                var columnIndexFromProduct = processProperties.Select(prp => new { property = prp, twoLetter = props[prp.Name] })
                                                              .Select(fn => new { fn.property, index = columnCollection.IndexOf(columnCollection.First(dc => dc.ColumnName == fn.twoLetter)) }).ToList();

                // Library names have their spaces removed so that they match the keys in the CL
                // text.
                var columnIndexFromClassifications = this.fieldMaps.Select(fm => new KeyValuePair<string, int>(fm.LibraryName.Replace(" ", string.Empty), columnCollection.IndexOf(columnCollection.First(dc => dc.ColumnName == fm.SpannerName)))).ToDictionary();

                var productMatchesIndex = columnCollection.IndexOf(columnCollection.First(dc => dc.ColumnName == "Matches"));

                // Int64 values are divided by 1000 for "mm", by 10000 for any system containing
                // "cm", and by 25400 otherwise; for example, 50800 becomes 2 in the last case.
                var denom = MainWindow.SharedApp.measurementSystem == "mm" ? 1000d : (MainWindow.SharedApp.measurementSystem.Contains("cm") ? 10000d : 25400d); // always picomms

                foreach (var productUpdate in productUpdates)
                {
                    var row = dataTable.NewRow();

                    columnIndexFromProduct.ForEach(fn => row[fn.index] = fn.property.PropertyType.Name == "Int64" ? ((long)(fn.property.GetValue(productUpdate) ?? 0L) / denom) : fn.property.GetValue(productUpdate));

                    // Pairs whose key has no field map are skipped below.
                    var classifications = this.ClassificationKeyValues(productUpdate.CL);

                    foreach (var (key, val) in classifications)
                        if (columnIndexFromClassifications.TryGetValue(key, out var colIndx) && colIndx >= 0) row[colIndx] = val;

                    // For example, " a | b<pipe>c | " gives "aºb|c": the items are split on pipes,
                    // trimmed, have escaped pipes restored and are joined with º, with empty items
                    // removed.
                    row[productMatchesIndex] = string.Join("º", productUpdate.MA.Split("|").Select(s => s.Trim().Replace("<pipe>", "|")).Where(s => !string.IsNullOrEmpty(s))); // back to proper matches object till the next update
                    dataTable.Rows.Add(row);
                }
            }
            // AcceptChanges marks the new rows Unchanged, so later edits are the only pending
            // changes.
            dataTable.AcceptChanges();
            return dataTable;
        }
        /// <summary>
        /// Splits the text on pipes and then each part at its first colon, so "Colour:Red|Size:a:b"
        /// gives ("Colour", "Red") and ("Size", "a:b"). Parts with no colon are dropped, and
        /// "&lt;pipe&gt;" in a value becomes "|".
        /// </summary>
        public List<(string, string)> ClassificationKeyValues(string productUpdateLine)
        {
            var toReturn = new List<(string, string)>();
            foreach (var fn in productUpdateLine.Split("|"))
            {
                var indx = fn.IndexOf(":");
                if (indx > -1) toReturn.Add((fn.Substring(0, indx), fn.Substring(indx + 1).Replace("<pipe>", "|")));
            }
            return toReturn;
        }
    }
}
