/*
 * Writes match codes for products of the open Spanner document into a chosen sheet of an Excel
 * workbook on disk, and returns a newline-joined report of messages and a count of changed cells.
 * The request is checked, the sheet and the two columns are resolved, and each product ID is
 * turned into its key value: ID, a UPC field or a classification match. Key and code texts are
 * then found in, or appended to, the shared string table. Sheet rows are matched on the key
 * column: matching rows get their match cell set, and unmatched keys get new rows after the last
 * one. The workbook is saved whenever it was opened, even after an error.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using static Spanner2.AiDataTransferModels;

namespace Spanner2
{
    public static partial class AiTools
    {
        /// <summary>
        /// Writes spanner key-to-code matches into a sheet of a spreadsheet file.
        /// Each supplied key is a product ID in the open document. The product's SpannerKey value is
        /// looked up in the key column, and the code is written into the match column of every row
        /// holding that value, or into a new row appended when no row holds it.
        /// </summary>
        [RequiresFileWrite]
        public static string UpdateExcelMatches(JsonElement arguments)
        {
            // Opened only once the file is found, and saved and disposed at the end; while null,
            // nothing is saved.
            SpreadsheetDocument spreadsheet = null;
            // Collects every message for the returned report; the cell-count line is always added
            // last.
            var results = new List<string>();
            // Counts match and key cells that are created or whose value is replaced; cells
            // already holding the right index are not counted.
            int changes = 0;
            try
            {
                //document open?
                if (SpannerApp.SelectedDocument == null)
                    return "No document open";

                //read the request
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Case-insensitive binding, so JSON property names need not match the request's
                // property casing.
                var request = JsonSerializer.Deserialize<UpdateExcelMatchesRequest>(arguments, options);
                if (request == null || string.IsNullOrWhiteSpace(request.FilePath))
                {
                    return "No FilePath supplied";
                }

                //need some matches to write
                if (request.KeysCodes == null || request.KeysCodes.Count == 0)
                {
                    // These early returns happen before any file is opened, so their text is the
                    // whole reply and has no cell-count line.
                    return "No KeysCodes supplied: pass {\"<Spanner key value>\":\"<match code>\"} pairs";
                }

                //common file locations
                var filePath = SpannerFunctions.FilePathSubstitutions(request.FilePath);
                // The existence check uses the substituted path, but the not-found message reports
                // the path as supplied.
                if (System.IO.File.Exists(filePath))
                {
                    //find the requested sheet
                    spreadsheet = SpreadsheetDocument.Open(filePath, true);
                    // Each entry pairs a sheet name with its hidden flag, and hidden sheets are
                    // included.
                    var sheetNamesVisible = ExcelFunctions.SheetNamesWithHidden(spreadsheet);
                    bool SheetNameEquals((string name, bool isHidden) fn) => !string.IsNullOrEmpty(request.SheetName) && string.Equals(fn.name, request.SheetName, StringComparison.OrdinalIgnoreCase);
                    bool SheetNameStartsWith((string name, bool isHidden) fn) => !string.IsNullOrEmpty(request.SheetName) && fn.name.StartsWith(request.SheetName, StringComparison.OrdinalIgnoreCase);
                    // The sheet is picked in this order: an exact case-insensitive name match,
                    // then the first name starting with the requested text, then the only
                    // non-hidden sheet if exactly one exists. For example, with sheets "Data" and
                    // "Matches 2024" and SheetName "match", the prefix rule picks "Matches 2024".
                    // An empty SheetName skips both name rules.
                    var sheetName = sheetNamesVisible.Any(SheetNameEquals) ? sheetNamesVisible.First(SheetNameEquals).name
                                    : sheetNamesVisible.Any(SheetNameStartsWith) ? sheetNamesVisible.First(SheetNameStartsWith).name
                                    : sheetNamesVisible.Count(fn => !fn.isHidden) == 1 ? sheetNamesVisible.First(tpl => !tpl.isHidden).name : null;

                    //find spanner key and match column Excel indexes
                    int spannerColNo = ExcelFunctions.ColNo(request.KeyColumn);
                    // Column numbers come from the column letters and are used to validate the
                    // columns and to place new cells in column order.
                    int matchColNo = ExcelFunctions.ColNo(request.MatchColumn);

                    //single visible sheet is the default if the named sheet is not found
                    if (sheetName == null)
                    {
                        results.Add("Sheet " + request.SheetName + " not found");
                    }
                    else
                    {
                        // A non-positive number from ColNo is treated as an unusable column code.
                        if (spannerColNo <= 0 || matchColNo <= 0)
                        {
                            results.Add("Excel column code error");
                        }
                        else if (request.SpannerKey != "ID"
                                    && request.SpannerKey != "UPC"
                                    && request.SpannerKey != "UPC13"
                                    && request.SpannerKey != "UPC813"
                                    && !SpannerApp.SelectedDocument.ClassificationHeadings.Contains(request.SpannerKey))
                        {
                            // Only these four fixed names or an exact heading from the open
                            // document's classification headings are accepted.
                            results.Add("SpannerKey " + request.SpannerKey + " not valid: use ID, UPC, UPC13, UPC813 or a classification name");
                        }
                        else
                        {
                            // This is -1 for the four fixed keys; it is read only when the key is
                            // a classification heading.
                            var indx = SpannerApp.SelectedDocument.ClassificationHeadings.IndexOf(request.SpannerKey);

                            //pair each supplied product ID with its product in the spanner document
                            var entries = (from fn in request.KeysCodes
                                           group fn by fn.Key into fn
                                           select new
                                           {
                                               // Grouping by key keeps only the first code given
                                               // for a repeated product ID.
                                               Key = fn.Key,
                                               Value = fn.First().Value
                                           }
                                            into fn
                                           join pr in SpannerApp.SelectedDocument.Products on fn.Key equals pr.ID
                                               into prs
                                           select new
                                           {
                                               // The group join leaves product null when no
                                               // document product has this ID, so missing IDs are
                                               // reported instead of dropped.
                                               ID = fn.Key,
                                               Code = fn.Value,
                                               product = prs.FirstOrDefault()
                                           }).ToList();
                            // One message per product ID the document does not contain; these
                            // entries write nothing.
                            entries.Where(fn => fn.product == null).ToList().ForEach(fn => results.Add("Product ID: " + fn.ID + " not found"));

                            //only keep the products that were found
                            var writes = (from fn in entries
                                          where fn.product != null
                                          select new
                                          {
                                              // Picks the product value that identifies it in the
                                              // sheet. For a classification key it takes
                                              // ClassificationMatches at the heading's position,
                                              // or null if the array is too short.
                                              Spanner = request.SpannerKey == "ID" ? fn.product.ID : request.SpannerKey == "UPC" ? fn.product.UPC : request.SpannerKey == "UPC13" ? fn.product.UPC13 : request.SpannerKey == "UPC813" ? fn.product.UPC813 : fn.product.ClassificationMatches.Length > indx ? fn.product.ClassificationMatches[indx] : null,
                                              Code = fn.Code
                                          }
                                            into fn
                                          group fn by fn.Spanner into fn
                                          select new
                                          {
                                              // Products sharing one key value collapse to one
                                              // write, and the first code wins. For example, two
                                              // IDs with the same UPC and codes "A" and "B" write
                                              // "A" only. Empty or null key values are then
                                              // dropped.
                                              Spanner = fn.Key,
                                              Code = fn.First().Code
                                          }
                                            into fn
                                          where !string.IsNullOrEmpty(fn.Spanner)
                                          select fn).ToList();

                            //the shared string table (may be null)
                            var sharedStringTablePart = spreadsheet.WorkbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();

                            //ensure there is a shared string table with strings to search
                            if (sharedStringTablePart == null)
                            {
                                // A workbook without a shared string table gets one, since every
                                // written cell refers to a shared string index.
                                sharedStringTablePart = spreadsheet.WorkbookPart.AddNewPart<SharedStringTablePart>();
                            }
                            if (sharedStringTablePart.SharedStringTable == null)
                            {
                                sharedStringTablePart.SharedStringTable = new SharedStringTable();
                            }
                            // The existing items are taken once here. Later lookups of key cells
                            // index into this array, and strings appended during this run are not
                            // in it.
                            var sharedStringItems = sharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ToArray();

                            // n walks every existing item, including texts already seen, so a
                            // dictionary value is always the item's true position. After three
                            // items n is 3, and the next appended string gets index 3.
                            int n = 0;
                            var sharedStringsDic = new Dictionary<string, int>();
                            foreach (var item in sharedStringItems)
                            {
                                // TryAdd keeps the first position of a text that appears twice in
                                // the table.
                                sharedStringsDic.TryAdd(item.InnerText, n++);
                            }

                            //find the spanner codes and insert them in the shared string table where not found
                            var export = new List<(string Spanner, int SpannerIndx, string Code, int CodeIndx)>(request.KeysCodes.Count);
                            // Each write is resolved to shared string indexes for both its code
                            // and its key value, appending a text only when the table lacks it.
                            foreach (var fn in writes)
                            {
                                int indxCode;
                                if (!sharedStringsDic.TryGetValue(fn.Code, out indxCode))
                                {
                                    indxCode = AddSharedString(fn.Code);
                                }

                                int indxSpanner;
                                if (!sharedStringsDic.TryGetValue(fn.Spanner, out indxSpanner))
                                {
                                    indxSpanner = AddSharedString(fn.Spanner);
                                }
                                export.Add((Spanner: fn.Spanner, SpannerIndx: indxSpanner, Code: fn.Code, CodeIndx: indxCode));
                            }

                            //sheet data
                            var calcSheetData = ExcelFunctions.SpreadsheetSheetData(spreadsheet, sheetName);
                            // A null result means the chosen sheet's data could not be found; no
                            // cells are written, but the appended shared strings are still saved.
                            if (calcSheetData == null)
                            {
                                results.Add("Error finding sheet data in spreadsheet");
                            }
                            else
                            {
                                //key column value of each row
                                var rowIDs = new List<(Row row, string spannerCell, uint rowNo)>();
                                // Holds the number of the latest row read, and after the loop the
                                // last row's number, from which new rows are numbered.
                                uint rowNo = 0;

                                foreach (Row row in calcSheetData.Elements<Row>())
                                {
                                    // A row number comes from RowIndex, or else from the first
                                    // cell reference that has a row part, or else it is one more
                                    // than the previous row.
                                    if (row.RowIndex != null)
                                        rowNo = (uint)row.RowIndex;
                                    else if (row.Elements<Cell>().Any(cll => cll.CellReference != null))
                                        rowNo = Convert.ToUInt32(ExcelFunctions.RowNo(row.Elements<Cell>().First(cll => cll.CellReference != null).CellReference));
                                    else
                                        rowNo++;

                                    // The key cell is found by its full reference, built from the
                                    // column letters as given and the row number; for example, "B"
                                    // and row 5 give "B5".
                                    var cell = row.Elements<Cell>().FirstOrDefault(fn => fn.CellReference == request.KeyColumn + rowNo.ToString(CultureInfo.InvariantCulture));
                                    if (cell != null)
                                    {
                                        // A shared string cell stores an index, which is resolved
                                        // to text through the items read before this run's
                                        // additions.
                                        if (cell.DataType == CellValues.SharedString)
                                        {
                                            if (cell.CellValue != null && cell.CellValue.InnerText != null && sharedStringItems != null && int.TryParse(cell.CellValue.InnerText, out int stringIndx))
                                            {
                                                rowIDs.Add((row, sharedStringItems[stringIndx].InnerText, rowNo));
                                            }
                                        }
                                        else
                                        {
                                            // Other cell types are compared by their raw stored
                                            // text, so a numeric key matches only if its stored
                                            // text equals the product value exactly.
                                            if (cell.CellValue != null && cell.CellValue.InnerText != null)
                                            {
                                                rowIDs.Add((row, cell.CellValue.InnerText, rowNo));
                                            }
                                        }
                                    }
                                }

                                //UPDATE rows where they exist, or insert new rows
                                foreach (var fn in export.GroupJoin(rowIDs, e => e.Spanner, r => r.spannerCell, (e, r) => new { export = e, rowIDs = r.ToList() }).OrderByDescending(fn => fn.rowIDs.Count))
                                {
                                    // Each write is paired with every sheet row whose key text
                                    // equals its key value. Writes with matching rows come first,
                                    // and writes with none come last, where each one appends a row
                                    // numbered one past rowNo. For example, if the last row is 10,
                                    // two unmatched writes make rows 11 and 12.
                                    if (fn.rowIDs.Count == 0)
                                    {
                                        //insert a new row, with spanner and code entries
                                        var row = new Row { RowIndex = ++rowNo };
                                        calcSheetData.Append(row);

                                        // The key and match cells of a new row both refer to the
                                        // shared string indexes found or added above.
                                        var spannerCell = new Cell
                                        {
                                            CellReference = request.KeyColumn + rowNo.ToString(CultureInfo.InvariantCulture),
                                            DataType = new EnumValue<CellValues>(CellValues.SharedString),
                                            CellValue = new CellValue(sharedStringsDic[fn.export.Spanner].ToString())
                                        };

                                        var matchCell = new Cell
                                        {
                                            CellReference = request.MatchColumn + rowNo.ToString(CultureInfo.InvariantCulture),
                                            DataType = new EnumValue<CellValues>(CellValues.SharedString),
                                            CellValue = new CellValue(sharedStringsDic[fn.export.Code].ToString())
                                        };

                                        // Cells go into the new row in column order, key first
                                        // only when the key column lies left of the match column.
                                        if (ExcelFunctions.ColNo(request.KeyColumn) < ExcelFunctions.ColNo(request.MatchColumn))
                                        {
                                            row.InsertBefore(spannerCell, null);
                                            row.InsertBefore(matchCell, null);
                                        }
                                        else
                                        {
                                            row.InsertBefore(matchCell, null);
                                            row.InsertBefore(spannerCell, null);
                                        }
                                        // A new row adds two cells: the key and the code.
                                        changes += 2;
                                    }
                                    else
                                    {
                                        // Every row holding the key value is updated, so a key
                                        // repeated down the sheet gets the code in each of its
                                        // rows.
                                        foreach (var r in fn.rowIDs)
                                        {
                                            // The existing match cell is looked up by its full
                                            // reference, in the same way as the key cell.
                                            var cell = r.row.Elements<Cell>().FirstOrDefault(cl => cl.CellReference == request.MatchColumn + r.rowNo.ToString(CultureInfo.InvariantCulture));
                                            if (cell == null)
                                            {
                                                cell = new Cell
                                                {
                                                    CellReference = request.MatchColumn + r.rowNo.ToString(CultureInfo.InvariantCulture),
                                                    DataType = new EnumValue<CellValues>(CellValues.SharedString),
                                                    CellValue = new CellValue(sharedStringsDic[fn.export.Code].ToString())
                                                };
                                                // The new cell goes before the first cell whose
                                                // column lies right of the match column, keeping the
                                                // row in column order. If there is none, it goes at
                                                // the end.
                                                var col = r.row.Elements<Cell>().FirstOrDefault(cl => cl.CellReference != null && ExcelFunctions.ColNo(new string(cl.CellReference.Value.TakeWhile(char.IsLetter).ToArray())) > matchColNo);
                                                r.row.InsertBefore(cell, col);
                                                changes++;
                                            }
                                            else
                                            {
                                                //cell exists, might be an original or updated value
                                                if (cell.DataType == null || cell.DataType != CellValues.SharedString)
                                                {
                                                    // Any existing match cell is set to the shared
                                                    // string type, because its value will be a shared
                                                    // string index.
                                                    cell.DataType = new EnumValue<CellValues>(CellValues.SharedString);
                                                }
                                                if (cell.CellValue != null)
                                                {
                                                    // A cell already holding this index is left alone
                                                    // and not counted.
                                                    if (cell.CellValue.InnerText == sharedStringsDic[fn.export.Code].ToString())
                                                        continue;
                                                }
                                                // Replaces whatever value the cell held, text or
                                                // number, with the code's shared string index.
                                                cell.CellValue = new CellValue(sharedStringsDic[fn.export.Code].ToString());
                                                changes++;
                                            }
                                        }
                                    }
                                }
                            }

                            //add text to the shared string table, reusing the same index for duplicates in this run
                            int AddSharedString(string text)
                            {
                                // Appends the text as a new item and records it at position n, so
                                // later writes of the same text in this run reuse the index
                                // instead of adding another item.
                                sharedStringTablePart.SharedStringTable.AppendChild(new SharedStringItem(new Text(text)));
                                sharedStringsDic.TryAdd(text, n);
                                return n++;
                            }
                        }
                    }
                }
                else
                {
                    // The result reports the path as the caller sent it.
                    results.Add(request.FilePath + " not found");
                }
            }
            catch (Exception exc)
            {
                // Any exception becomes a message in the report, and the workbook, if open, is
                // still saved below, including edits made before the error.
                results.Add(exc.Message);
            }

            //save the edit
            if (spreadsheet != null)
            {
                // Errors raised while saving or disposing are ignored, so the report carries no
                // sign of them.
                try
                {
                    spreadsheet.Save();
                    spreadsheet.Dispose();
                }
                catch { }
            }

            // The change count is reported even when earlier messages show that nothing was
            // written.
            results.Add($"Cells changed or added: {changes}");
            return string.Join("\n", results);
        }
    }
}
