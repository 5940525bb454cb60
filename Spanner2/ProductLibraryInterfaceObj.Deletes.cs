/*
 * Deletes product rows from an Excel library sheet, and turns a product into the text lines of a
 * folder library record. DeleteInExcel opens the workbook and picks a sheet: the one named
 * tableID, the only sheet, or one the user chooses. It reads the header row from a "headerrow="
 * custom command, finds the key column by its heading, and removes rows whose key matches a
 * requested ID. It then shifts row numbers, cell references and formula ranges for the remaining
 * rows, and drops the calculation chain. FolderLibraryProductStrings does not use DeleteInExcel:
 * it writes one Name=value line per property, one C.-prefixed line per classification, and a final
 * pipe-joined line of distinct library matches.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using DocumentFormat.OpenXml.Drawing;
using CellValues = DocumentFormat.OpenXml.Spreadsheet.CellValues;
using CellFormula = DocumentFormat.OpenXml.Spreadsheet.CellFormula;

namespace Spanner2
{
    /// <summary>
    /// These functions implement an interface to a Product Library object
    // A Product Library interface object is a Library (not a ProductLibrary, because it has no Products) plus:
    // - temp file associated with the Product Library (if there is one)
    // - table ID of the table (or sheet) in the library
    // - custom commands associated with the product library
    // - a boolean saying whether the library is to be cached as a function, calculated once, or recalculated on each use
    // This class enables Spanner to create a product library without having a file of its own, from a library within a Spanner 2 function.
    // It also enables a function library to call a custom command for a specific product type (like other library types).
    // It also allows the ability to cache a library as a hidden file and retrieve it again.
    /// </summary>
    public partial class ProductLibraryInterfaceObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns true once the key column is found, even if no row matched. It returns false if
        /// no sheet is chosen, the sheet has no data, the key heading is missing, or any exception
        /// is thrown.
        /// </summary>
        public bool DeleteInExcel(List<string> IDs)
        {
            SpreadsheetDocument wbPart = null;
            try
            {
                string filePath = ReplacedFilePath;
                // The temp file is used only when the replaced path is missing and the temp file
                // exists; otherwise the replaced path is opened even if it does not exist, and the
                // resulting exception yields false.
                if (!File.Exists(ReplacedFilePath) && !String.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath))
                {
                    filePath = tempFilePath;
                }
                // The workbook is kept in wbPart so the finally block can dispose it on every exit
                // path, including early returns and exceptions.
                wbPart = SpreadsheetFromFilePath(filePath, true);
                var sheetNames = ExcelFunctions.SheetNames(wbPart);
                string choice = String.Empty;
                if (sheetNames.Contains(tableID))
                {
                    choice = tableID;
                }
                else if (sheetNames.Count == 1)
                {
                    choice = sheetNames[0];
                }
                else
                {
                    // Put up a dialog box to let the user choose a sheet containing library information for products
                    ComboChoice comboChoice = new ComboChoice(SpannerLanguage.Select + " " + SpannerLanguage.Sheet, sheetNames);
                    // If the dialog is cancelled, choice stays empty and the method returns false
                    // without touching the sheet.
                    var result = comboChoice.ShowDialog();
                    if (result == true)
                    {
                        choice = comboChoice.ChoiceMade;
                    }
                }
                if (!String.IsNullOrEmpty(choice))
                {
                    var sheetData = ExcelFunctions.SpreadsheetSheetData(wbPart, choice);
                    if (sheetData != null)
                    {
                        // Defaults to row 1 and keeps that value when the command's number is
                        // missing or does not parse.
                        int headerRow = 1;
                        if (customCommands.Any(cc => cc.Replace(" ", string.Empty).ToLower().StartsWith("headerrow=")))
                        {
                            // Spaces are stripped but case is kept, which is harmless because only
                            // the fixed-length prefix is skipped. For example, "HeaderRow = 3"
                            // becomes "HeaderRow=3", and Substring(10) gives "3".
                            var headerRowString = customCommands.First(cc => cc.Replace(" ", string.Empty).ToLower().StartsWith("headerrow=")).Replace(" ", string.Empty);
                            if (headerRowString.Length > 10)
                            {
                                if (int.TryParse(headerRowString.Substring(10), out int rg))
                                {
                                    headerRow = rg;
                                }
                            }
                        }
                        // Each entry pairs a heading (Item1) with its column index (Item2), as
                        // read from the header row.
                        var foundColumnNames = ExcelFunctions.ColumnHeadingsAndIndices(wbPart, choice, headerRow);

                        // The heading is compared using the current culture, ignoring case, so
                        // "code" and "Code" both match.
                        string excelKeyHeading = this.KeyCodeLibraryName();
                        if (!string.IsNullOrEmpty(excelKeyHeading) && foundColumnNames.Any(fn => string.Equals(excelKeyHeading, fn.Item1, StringComparison.CurrentCultureIgnoreCase)) == true)
                        {
                            // Text cells usually store an index into the shared string table
                            // rather than the text itself, so the table is loaded once for
                            // lookups. It can be absent, in which case shared-string cells are
                            // skipped.
                            var sharedStringTablePart = wbPart.WorkbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
                            var sharedStringItems = sharedStringTablePart?.SharedStringTable.Elements<DocumentFormat.OpenXml.Spreadsheet.SharedStringItem>().ToArray();
                            int excelKeyColumnIndex = foundColumnNames.First(fn => string.Equals(excelKeyHeading, fn.Item1, StringComparison.CurrentCultureIgnoreCase)).Item2;
                            // Each tuple holds the key text, the row number and the row element,
                            // so a match can be both deleted and located for renumbering.
                            var foundRowIDs = new List<(string, uint, DocumentFormat.OpenXml.Spreadsheet.Row)>();
                            foreach (var row in sheetData.Elements<DocumentFormat.OpenXml.Spreadsheet.Row>())
                            {
                                if (row.RowIndex != null)
                                {
                                    // The key cell is found by converting its reference, such as
                                    // "C7", to a column number rather than by its position among
                                    // the row's cells, because empty cells may be left out of a
                                    // row.
                                    var cell = row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>().FirstOrDefault(cll => cll.CellReference != null && ExcelFunctions.ColNo(cll.CellReference.Value) == excelKeyColumnIndex);
                                    if (cell != null)
                                    {
                                        // Shared-string cells hold a table index, so "4" resolves
                                        // to the fifth shared string. Other cells use their stored
                                        // text as it stands, so numeric keys compare in their
                                        // stored form.
                                        if (cell.DataType == CellValues.SharedString)
                                        {
                                            if (cell.CellValue != null && cell.CellValue.InnerText != null)
                                            {
                                                int cellIndex;
                                                if (sharedStringItems != null && int.TryParse(cell.CellValue.InnerText, out cellIndex))
                                                {
                                                    foundRowIDs.Add((sharedStringItems[cellIndex].InnerText, row.RowIndex.Value, row));
                                                }
                                            }
                                        }
                                        else if (cell.CellValue != null && cell.CellValue.InnerText != null)
                                        {
                                            foundRowIDs.Add((cell.CellValue.InnerText, row.RowIndex.Value, row));
                                        }
                                    }
                                }
                            }
                            // The GroupJoin keeps each found row whose key equals some requested
                            // ID, using ordinal, case-sensitive comparison. Duplicate IDs do not
                            // duplicate rows, because each row appears at most once. Sorting by
                            // row number lets the renumbering walk deleted rows in ascending
                            // order.
                            var deleteMe = foundRowIDs.GroupJoin(IDs, i => i.Item1, id => id, (i, id) => new { i, id }).Where(fn => fn.id.Any()).Select(fn => fn.i).OrderBy(tpl => tpl.Item2).ToList();
                            // Removing the row elements leaves gaps in the numbering, so the rows
                            // that follow must be renumbered.
                            deleteMe.ForEach(tpl => tpl.Item3.Remove());
                            // Need to renumber the remaining rows, starting from the first one deleted
                            if (deleteMe.Count > 0)
                            {
                                // j counts the deleted rows whose numbers are below the current
                                // row. It only grows, because rows in sheet data are in ascending
                                // order.
                                int j = 0;
                                foreach (var row in sheetData.Elements<DocumentFormat.OpenXml.Spreadsheet.Row>())
                                {
                                    if (row.RowIndex != null)
                                    {
                                        // For example, with rows 3 and 5 deleted, row 4 gets j=1
                                        // and becomes 3, and row 6 gets j=2 and becomes 4. Rows
                                        // above the first deletion keep j=0 and are left
                                        // unchanged.
                                        while (j < deleteMe.Count && row.RowIndex.Value > deleteMe[j].Item2)
                                        {
                                            ++j;
                                        }
                                        if (j > 0)
                                        {
                                            // j never exceeds the number of deleted rows below
                                            // this row, so the subtraction stays at 1 or more.
                                            uint newRowNumber = row.RowIndex.Value - Convert.ToUInt32(j);
                                            row.RowIndex.Value = newRowNumber;
                                            foreach (var cell in row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>())
                                            {
                                                if (cell.CellReference != null && cell.CellReference.HasValue)
                                                {
                                                    // The digits are dropped and the column letters
                                                    // kept, so "B6" becomes "B" and is rebuilt as "B4"
                                                    // from the new row number.
                                                    var cellName = new string(cell.CellReference.Value.Where(c => (c >= 'a' && c <= 'z')  || (c >= 'A' && c <= 'Z')).ToArray());
                                                    cell.CellReference.Value = cellName + newRowNumber.ToString();
                                                }
                                            }
                                        }                                       
                                    }
                                }
                                // Only the formula's Reference attribute, the range covered by a
                                // shared or array formula, is adjusted here. The formula text
                                // itself is left as it is.
                                foreach (var cellForm in sheetData.Descendants<CellFormula>())
                                {
                                    if (cellForm.Reference != null && cellForm.Reference.HasValue)
                                    {
                                        // Regex to replace digits but not letters
                                        cellForm.Reference.Value = Regex.Replace(cellForm.Reference.Value, @"\d+", (match) =>
                                        {
                                            // For example, with rows 3 and 5 deleted, "A4:A10"
                                            // becomes "A3:A8", because 4 has one deleted row below
                                            // it and 10 has two.
                                            if (uint.TryParse(match.Value, out uint refRow))
                                            {
                                                // Only adjust if referring to a row greater than deleted rows
                                                var reduce = Convert.ToUInt32(deleteMe.Count(d => d.Item2 < refRow));
                                                if (reduce > 0)
                                                {
                                                    // Clamps at row 1, so a reference can never turn
                                                    // into row 0 or wrap around below zero as an
                                                    // unsigned value.
                                                    if (refRow <= reduce)
                                                    {
                                                        return "1"; // don't let our changes make rows less than 1 appear
                                                    }
                                                    else
                                                    {
                                                        var newRow = refRow - reduce;
                                                        return newRow.ToString();
                                                    }
                                                }                                                
                                            }
                                            return match.Value;
                                        });
                                    }
                                }
                                // The calculation chain lists formula cells by position and would
                                // now point at moved cells. Excel rebuilds the chain when the part
                                // is missing.
                                var calcPart = wbPart.WorkbookPart.CalculationChainPart;
                                if (calcPart != null)
                                {
                                    wbPart.WorkbookPart.DeletePart(calcPart);
                                }
                            }
                            return true;
                        }
                    }
                }
                // Reached when no sheet is chosen, the sheet has no data, or the key heading is
                // not found.
                return false;
            }
            catch
            {
                // Any failure, such as an unreadable file or a bad shared string index, is
                // reported only as false.
                return false;
            }
            finally
            {
                // Close the spreadsheet
                if (wbPart != null) wbPart.Dispose();
            }
        }

        /// <summary>
        /// Returns an array laid out as: one line per property, then one line per classification,
        /// then one line of matches. For example, with 2 properties and 3 usable classifications,
        /// indices 0–1 hold properties, 2–4 hold classifications and 5 holds matches.
        /// </summary>
        public string[] FolderLibraryProductStrings(ProductObj product, List<PropertyInfo> properties, string folderPath, 
                List<string> libraryClassificationNames, List<int> libraryClassificatonProductIndices,
                List<string> defaults, string keptLibraryMatches = null)
        {
            // Get the classification names and store them with the matches in the first record
            int libraryClassificationLength = product.Classifications.Count;
            // The number of classification lines is the smallest of the product's, the names' and
            // the index list's counts, so every loop below stays in range.
            if (libraryClassificationNames.Count < libraryClassificationLength)
            {
                libraryClassificationLength = libraryClassificationNames.Count;
            }
            if (libraryClassificatonProductIndices.Count < libraryClassificationLength)
            {
                libraryClassificationLength = libraryClassificatonProductIndices.Count;
            }
            // The extra slot holds the matches line. Slots are left null for properties with no
            // default whose value is not an int, string, bool or long, or is null.
            string[] saveLines = new string[libraryClassificationLength + properties.Count + 1];
            for (int i = 0; i < properties.Count; i++)
            {
                // defaults is indexed in step with properties, so it needs at least as many
                // entries. A non-null default replaces the product's own value.
                if (defaults[i] != null)
                {
                    saveLines[i] = properties[i].Name + "=" + defaults[i];
                }
                else
                {
                    // Ints, bools and longs are written with the invariant culture, so the text
                    // does not depend on the machine's regional settings.
                    var value = properties[i].GetValue(product);
                    if (value is int intValue)
                    {
                        saveLines[i] = properties[i].Name + "=" + intValue.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (value is string stringValue)
                    {
                        saveLines[i] = properties[i].Name + "=" + stringValue;
                    }
                    else if (value is bool boolValue)
                    {
                        saveLines[i] = properties[i].Name + "=" + boolValue.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (value is long longValue)
                    {
                        saveLines[i] = properties[i].Name + "=" + longValue.ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
            // Each line takes its name from libraryClassificationNames and its value from the
            // product classification that the matching index points to. An out-of-range index
            // writes an empty value.
            for (int i = 0; i < libraryClassificationLength; i++)
            {
                saveLines[i + properties.Count] = "C." + libraryClassificationNames[i] + "=" +
                    (libraryClassificatonProductIndices[i] < product.Classifications.Count ? product.Classifications[libraryClassificatonProductIndices[i]] : String.Empty);
            }
            // Previously kept matches are split on newlines or 'º'. Otherwise the product's
            // matches are exported fresh.
            var libraryMatches = keptLibraryMatches == null ? ExportMatchesFor(product).ToArray() : Regex.Split(keptLibraryMatches, @"[\nº]");
            // Matches are trimmed, and blank entries are dropped. Any literal "|" becomes "<pipe>"
            // so that the "|" separator stays unambiguous. Duplicates are removed after trimming,
            // so " X" and "X" count as one.
            saveLines[saveLines.Length - 1] = String.Join("|", (from s in libraryMatches where !string.IsNullOrEmpty(s) && s.Trim().Length > 0 
                                                                     select s.Trim().Replace("|", "<pipe>")).Distinct());
            return saveLines;
        }
    }
}
