/*
 * Reads a product catalogue worksheet from an Excel workbook into a DataTable whose columns are
 * product properties. The workbook is copied into memory and opened from there, and a sheet is
 * chosen by matching tableID, by being the only sheet, or by asking the user. Headings in the
 * heading row are matched through fieldMaps to ProductObj properties or classification headings,
 * which fixes each column's type, scale and position; a sheet with no column for the key code
 * gives null. Each later row is parsed cell by cell according to its column's type, optionally
 * passed through a SpannerFunctions method named in customCommands, and kept only when its key
 * cell has a value. When key cells report a change, the in-memory copy is saved and written back
 * over the file.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml;

namespace Spanner2
{
    public partial class ProductLibraryInterfaceObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the filled table, or null when no sheet is chosen, when no mapped column matches
        /// KeyCode(), or when any exception escapes the body. Reads the fields tableID,
        /// customCommands, fieldMaps and iDChangeTable, and calls KeyCode and CellExtensionList on
        /// this object.
        /// </summary>
        public DataTable ProductTableFromExcel(string toOpen)
        {
            // Declared outside the try so that the catch block can still dispose the document.
            SpreadsheetDocument spreadsheets = null;
            // Holds the whole workbook in memory. All edits go to this copy, and its bytes reach
            // the original file only when a change is reported.
            MemoryStream copystream = null;

            // Shared string part of the workbook, or null when there is none. Cells typed as
            // SharedString store an index into this table rather than their text.
            SharedStringTablePart stringTable = null;
            List<string> sheetNames;
            string sheetToOpen = string.Empty;
            Random random;
            bool change = false;
            int i;
            double vDbl;
            // Holds a number parsed from shared string text, not a string.
            double vString;
            // Reused first as the cell's style index and then as the fill index that style points
            // to.
            int cellRef;

            try
            {

                // Copy workbook so that modifying a file will only write the copy
                copystream = new MemoryStream();
                // FileShare.ReadWrite lets the workbook be read while another program still has it
                // open for writing.
                using (FileStream fileStream = new FileStream(toOpen, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fileStream.CopyTo(copystream);
                }
                // Rewinds the copy so that SpreadsheetDocument.Open reads it from the first byte.
                copystream.Position = 0;

                // AutoSave disabled
                spreadsheets = SpreadsheetDocument.Open(copystream, true, new OpenSettings { AutoSave = false });
                // FirstOrDefault gives null for a workbook without shared strings. The Double and
                // Int32 branches check for that before use.
                stringTable = spreadsheets.WorkbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();

                // Detect if worksheet indicated is there or there is only one sheet
                sheetNames = ExcelFunctions.SheetNames(spreadsheets);
                // One Random instance is created per read and handed to every CellExtensionList
                // call.
                random = new Random();

                // iDChangeTable is reset to empty at the start of every read, so entries from an
                // earlier workbook do not carry over into this one.
                if (iDChangeTable == null)
                {
                    iDChangeTable = new List<Tuple<string, string>>();
                }
                else
                {
                    iDChangeTable.Clear();
                }
                change = false;

                // A sheet named exactly tableID wins. A workbook with only one sheet uses that
                // sheet whatever its name. Otherwise the user is asked to pick one.
                if (sheetNames.Contains(tableID))
                {
                    sheetToOpen = tableID;
                }
                else if (sheetNames.Count == 1)
                {
                    sheetToOpen = sheetNames.First();
                }
                else
                {
                    ComboChoice secondchoice = new ComboChoice(SpannerLanguage.Select + " " + SpannerLanguage.Sheet, sheetNames);
                    var gotit2 = secondchoice.ShowDialog();
                    // A cancelled or closed dialog leaves sheetToOpen empty, which leads to the
                    // else branch below: dispose and return null.
                    if (gotit2 == true)
                    {
                        sheetToOpen = secondchoice.ChoiceMade;
                    }
                }

                // cheadingIndex is a 1-based row number that is compared with Row.RowIndex further
                // down, so rows up to and including it are never read as data.
                if (!string.IsNullOrEmpty(sheetToOpen))
                {
                    int cheadingIndex = 1;
                    // A command such as "heading index 3" has its spaces removed, giving
                    // "headingindex3". Everything after the first twelve characters is parsed as the
                    // heading row, so this gives 3. If it does not parse, row 1 is kept.
                    if (customCommands.Any(c => c.Replace(" ", string.Empty).StartsWith("headingindex")))
                    {
                        string hIndex = customCommands.First(c => c.Replace(" ", string.Empty).StartsWith("headingindex")).Replace(" ", string.Empty);
                        if (hIndex.Length > 12 && int.TryParse(hIndex.Substring(12), out i))
                        {
                            cheadingIndex = i;
                        }
                    }

                    // Each entry pairs a heading text with its column number. That number later
                    // indexes dTypeByIndx and setMethods, so it must use the same numbering as
                    // ExcelFunctions.ColNo.
                    List<Tuple<string, int>> colNameNo = ExcelFunctions.ColumnHeadingsAndIndices(spreadsheets, sheetToOpen, cheadingIndex);

                    // remove any fields mapped to duplicate columns.

                    foreach (var multi in colNameNo.GroupBy(y => y.Item1).Where(c => c.Count() > 1).Select(x => new { letter = x.Key, first = x.First(), all = x.ToList() }).ToList())
                    {
                        // Only the first entry for a repeated heading survives. For example,
                        // "Price" in columns 2 and 5 keeps (Price, 2) and drops (Price, 5).
                        foreach (var indofsame in multi.all.Where(x => x != multi.first).ToList())
                        {
                            if (colNameNo.Contains(indofsame))
                            {
                                colNameNo.Remove(indofsame);
                            }
                        }
                    }

                    // i numbers the surviving columns in the Select further down. The query only
                    // runs at its ToList, after the OrderBy, so the numbers follow the sorted
                    // order.
                    i = 0;
                    // Only headings with a match in fieldMaps are kept. The first map per heading
                    // supplies the product property and its ScaleBy the factor applied to numeric
                    // values (the export divides by it, and ReadDataRow takes longs by 10000).
                    var libcltyp = colNameNo
                    .GroupJoin(fieldMaps, md => md.Item1, ch => ch.LibraryName, (md, ch) => new { MdRN = md, MfldsA = ch }).Where(j => j.MfldsA.Any())
                    .Select(k =>
                        new
                        {
                            n = k.MdRN.Item1,
                            libIndx = k.MdRN.Item2,
                            spnnr = k.MfldsA.First().SpannerName,
                            scale = k.MfldsA.First().ScaleBy
                        });

                    // Candidate targets are each ProductObj property name, paired with its type's
                    // full name, such as "System.Double".
                    var spnnrExtras = typeof(ProductObj).GetProperties().Select(item => new { letter = item.Name, no = item.PropertyType.FullName }).ToList();
                    if (MainWindow.SharedApp.SelectedDocument != null)
                    {
                        // this enables Hdings to be numerated in docx files
                        var newExtras = MainWindow.SharedApp.SelectedDocument.ClassificationHeadings.Select(x => new { letter = x, no = "System.String" });
                        // Classification headings of the selected document become extra string
                        // targets. This allows a heading mapped to one of them to act as a column
                        // as well.
                        spnnrExtras.AddRange(newExtras);
                    }
                    // A mapping is kept only when its SpannerName is a known target, and the first
                    // match supplies the type. Columns are ordered by the position of their
                    // SpannerName in fieldMaps. For example, with fieldMaps ordered ID, Name,
                    // Price and a sheet mapping Price and ID, ID gets sppnrIndx 0 and Price gets
                    // 1. A name absent from fieldMaps sorts last, since TakeWhile counts the whole
                    // list.
                    var libSppnrTyps = libcltyp
                    .GroupJoin(spnnrExtras, gi => gi.spnnr, h => h.letter, (a, b) => new { MdRN = a, MfldsB = b })
                    .Where(x => x.MfldsB.Any())
                    .Select(d => new { MdRN = d.MdRN, typ = d.MfldsB.First().no })
                    .OrderBy(z => fieldMaps.TakeWhile(f => f.SpannerName != z.MdRN.spnnr).Count())
                    .Select(t2 => new { n = t2.MdRN.n, spnnr = t2.MdRN.spnnr, scale = t2.MdRN.scale, libIndx = t2.MdRN.libIndx, typ = t2.typ, sppnrIndx = i++ }).ToList();
                    // The key column must be present for the sheet to be usable. Its sppnrIndx
                    // decides which rows are kept.
                    string keyCode = KeyCode();

                    var kcidx = libSppnrTyps.FirstOrDefault(x => x.spnnr == keyCode);
                    // When the key code does not name a mapped column directly and starts with
                    // this fixed prefix, the text after the first underscore is read as an index
                    // into ClassificationHeadings. The heading at that index is then looked up
                    // among the mapped columns.
                    if (kcidx == null && keyCode.StartsWith("C!4551f1ct10n_"))
                    {
                        int classIndx;
                        if (int.TryParse(keyCode.Split("_")[1], out classIndx))
                        {
                            // The bounds check rejects negative or too-large indices before the
                            // list is indexed.
                            if (classIndx > -1 && classIndx < MainWindow.SharedApp.SelectedDocument.ClassificationHeadings.Count)
                            {
                                kcidx = libSppnrTyps.FirstOrDefault(x => x.spnnr == MainWindow.SharedApp.SelectedDocument.ClassificationHeadings[classIndx]);
                            }
                        }
                    }

                    // if ID is not in the mapped columns then not a useable product catalogue worksheet
                    if (kcidx == null)
                    {
                        try
                        {
                            if (spreadsheets != null)
                            {
                                spreadsheets.Dispose();
                            }
                        }
                        catch
                        {
                        }

                        // exit without completing operation
                        return null;
                    }

                    // Column position of the key in the DataTable. A row reaches the table only
                    // when this cell is non-null.
                    int scKeyIndx = kcidx.sppnrIndx;

                    // get all fields at indexes detected in first row
                    DataTable t = new DataTable();

                    // Columns are added in sppnrIndx order, so sppnrIndx is the DataTable column
                    // index for each mapping.
                    foreach (var t3 in libSppnrTyps)
                    {
                        var cols = new DataColumn();
                        cols.ColumnName = t3.spnnr;
                        cols.Caption = MainWindow.SharedApp.LanguageSubstitution(MainWindow.SharedApp.SpacedName(t3.spnnr));
                        // Int64 and Double both become double columns so that scaled values with
                        // fractions can be stored. Unknown types, collections among them, become
                        // string columns.
                        switch (t3.typ)
                        {
                            case "System.String":
                            case "System.Int32":
                                cols.DataType = Type.GetType(t3.typ);
                                break;
                            case "System.Int64":
                            case "System.Double":
                                cols.DataType = typeof(double);
                                break;
                            case "System.Boolean":
                                cols.DataType = typeof(bool);
                                break;
                            default:
                                cols.DataType = typeof(string);
                                break;
                        }
                        t.Columns.Add(cols);
                    }

                    // From here on the mappings are handled in spreadsheet column order, which the
                    // gap filling below relies on.
                    libSppnrTyps = libSppnrTyps.OrderBy(u => u.libIndx).ToList();
                    int maxSIndx = libSppnrTyps.Max(s => s.libIndx);
                    // One entry per spreadsheet column from 0 up to maxSIndx, each holding the
                    // type name, the DataTable column and the scale. Unmapped columns are filled
                    // as ("", -1, 0.0). For example, mapped columns 1 and 3 give [gap, col1, gap,
                    // col3], so a cell's column number indexes the list directly.
                    var dTypeByIndx = new List<Tuple<string, int, double>> { };
                    foreach (var v in libSppnrTyps)
                    {
                        i = dTypeByIndx.Count;
                        while (i < v.libIndx)
                        {
                            dTypeByIndx.Add(new Tuple<string, int, double>(string.Empty, -1, 0.0));
                            i++;
                        }
                        dTypeByIndx.Add(new Tuple<string, int, double>(v.typ, v.sppnrIndx, v.scale));
                    }

                    // One slot per spreadsheet column, also indexed by column number. An empty
                    // type name in a slot means no conversion method is applied to that column.
                    var setMethods = Enumerable.Range(0, maxSIndx + 1).Select(v => new Tuple<string, MethodInfo>(string.Empty, default(MethodInfo))).ToList();

                    // Only commands with at least three colon-separated parts are used. The first
                    // part must equal a kept heading, and the third part names a public
                    // SpannerFunctions method.
                    var custCmds = customCommands.Where(c => c.Contains(":") && c.Split(":").Length > 2).Select(c => c.Split(":")).Where(x => libSppnrTyps.Any(b => x[0] == b.n));

                    foreach (var custCmd in custCmds)
                    {
                        var mapped = libSppnrTyps.First(d => custCmd[0] == d.n);
                        MethodInfo m = typeof(SpannerFunctions).GetMethod(custCmd[2]);
                        // A method is installed only when it exists, returns exactly the column's
                        // property type and its column has a slot. Any other command is silently
                        // ignored.
                        if (m != default(MethodInfo) && m.ReturnType.FullName == mapped.typ && setMethods.Count > mapped.libIndx)
                        {
                            setMethods[mapped.libIndx] = new Tuple<string, MethodInfo>(m.ReturnType.FullName, m);
                        }
                    }

                    // Converted once so it can be compared with the unsigned Row.RowIndex values.
                    uint rowcheadingIndex = Convert.ToUInt32(cheadingIndex);

                    CellFormats cellFormats = null;
                    Fills fillsCell = null;
                    // The style lookups are guarded so that a workbook without a stylesheet,
                    // formats or fills leaves them null. The colour branch then simply does not
                    // fire.
                    if (
                        spreadsheets.WorkbookPart != null &&
                        spreadsheets.WorkbookPart.WorkbookStylesPart != null &&
                        spreadsheets.WorkbookPart.WorkbookStylesPart.Stylesheet != null
                    )
                    {
                        if (spreadsheets.WorkbookPart.WorkbookStylesPart.Stylesheet.CellFormats != null)
                        {
                            cellFormats = spreadsheets.WorkbookPart.WorkbookStylesPart.Stylesheet.CellFormats;
                        }

                        if (spreadsheets.WorkbookPart.WorkbookStylesPart.Stylesheet.Fills != null)
                        {
                            fillsCell = spreadsheets.WorkbookPart.WorkbookStylesPart.Stylesheet.Fills;
                        }
                    }

                    foreach (Row r in ExcelFunctions.SpreadsheetSheetData(spreadsheets, sheetToOpen))
                    {
                        // Only rows below the heading row are read. A row with no RowIndex is also
                        // read.
                        if (r.RowIndex == null || r.RowIndex == null || r.RowIndex.Value > rowcheadingIndex)
                        {
                            // Fields not filled by a cell stay DBNull. This includes cells in
                            // unmapped or out-of-range columns and values that fail to parse.
                            DataRow drow = t.NewRow();

                            foreach (Cell excelcells in r.Elements<Cell>())
                            {
                                if (excelcells.CellReference != null)
                                {
                                    // Cells past the last mapped column are skipped before
                                    // dTypeByIndx is indexed, which keeps the lookup within range.
                                    int newindex = ExcelFunctions.ColNo(excelcells.CellReference.Value);
                                    if (newindex <= maxSIndx)
                                    {
                                        switch (dTypeByIndx[newindex].Item1)
                                        {
                                            case "System.String":
                                                if (excelcells.CellValue != null)
                                                {
                                                    // A cell that is not a shared string holds its own
                                                    // text, although Excel may write a long number in
                                                    // scientific notation.
                                                    if (excelcells.DataType == null || excelcells.DataType.Value != CellValues.SharedString)
                                                    {
                                                        string cellstring = excelcells.CellValue.InnerText;
                                                        // Reverses scientific notation on 12- or 13-digit
                                                        // codes. "5.01234567890E12" gives "501234567890",
                                                        // which is padded with trailing zeros to 13 digits
                                                        // as "5012345678900". With E11, a leading "0" is
                                                        // added instead, so "1.23456789012E11" becomes
                                                        // "0123456789012". The rebuilt text replaces the
                                                        // cell text only when the mantissa before the E has
                                                        // more than seven characters, consists only of
                                                        // digits and dots, and its 13th digit equals
                                                        // SpannerFunctions.CheckDigit of the first twelve;
                                                        // otherwise the original text is kept.
                                                        if (cellstring.EndsWith("E12") || cellstring.EndsWith("E11"))
                                                        {
                                                            int indic = cellstring.EndsWith("E12") ? cellstring.IndexOf("E12") : cellstring.IndexOf("E11");
                                                            if (indic > 7)
                                                            {
                                                                string gtinz = cellstring.Substring(0, indic);
                                                                if (cellstring.EndsWith("E11"))
                                                                {
                                                                    gtinz = "0" + gtinz;
                                                                }
                                                                if (gtinz.All(ch => char.IsDigit(ch) || ch == '.'))
                                                                {
                                                                    gtinz = gtinz.Replace(".", string.Empty);
                                                                    while (gtinz.Length < 13)
                                                                    {
                                                                        gtinz = gtinz + "0";
                                                                    }
                                                                    int checkDigit = SpannerFunctions.CheckDigit(gtinz.Substring(0, 12));
                                                                    if (checkDigit.ToString() == gtinz.Substring(12))
                                                                    {
                                                                        cellstring = gtinz;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        // The raw or rebuilt text is stored, whichever
                                                        // applies.
                                                        drow[dTypeByIndx[newindex].Item2] = cellstring;
                                                        // Only the key column, and only when the key is
                                                        // mapped to ID, passes the cell, its text and the
                                                        // shared Random to CellExtensionList. A true result
                                                        // marks the in-memory workbook as changed so that it
                                                        // is saved and written back at the end.
                                                        if (dTypeByIndx[newindex].Item2 == scKeyIndx && kcidx.spnnr == "ID" && CellExtensionList(excelcells, excelcells.CellValue.InnerText, random))
                                                        {
                                                            change = true;
                                                        }
                                                    }
                                                    else if (int.TryParse(excelcells.CellValue.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out i))
                                                    {
                                                        // The value is a shared string index. InnerText of
                                                        // the referenced item joins the text of all its
                                                        // runs.
                                                        drow[dTypeByIndx[newindex].Item2] = stringTable.SharedStringTable.ElementAt(i).InnerText;
                                                        if (dTypeByIndx[newindex].Item2 == scKeyIndx && kcidx.spnnr == "ID" && CellExtensionList(excelcells, stringTable.SharedStringTable.ElementAt(i).InnerText, random))
                                                        {
                                                            change = true;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // An empty cell under a heading whose property name
                                                    // contains "Colour" takes its value from the cell
                                                    // fill. The chain runs StyleIndex, then the
                                                    // CellFormat at that index, then its FillId, then
                                                    // that Fill's pattern foreground RGB. For example,
                                                    // style 4 whose format has FillId 2 and a fill
                                                    // colour of "FFFF0000" stores "#FFFF0000". A missing
                                                    // or out-of-range link at any step leaves the field
                                                    // DBNull.
                                                    if (
                                                        libSppnrTyps.Count > dTypeByIndx[newindex].Item2 &&
                                                        libSppnrTyps[dTypeByIndx[newindex].Item2].spnnr.Contains("Colour") &&
                                                        excelcells.StyleIndex != null &&
                                                        fillsCell != null &&
                                                        cellFormats != null &&
                                                        int.TryParse(excelcells.StyleIndex.InnerText, out cellRef) &&
                                                        cellRef < cellFormats.Count &&
                                                        cellFormats.ElementAt(cellRef) is CellFormat && (cellFormats.ElementAt(cellRef) as CellFormat).FillId != null &&
                                                        int.TryParse((cellFormats.ElementAt(cellRef) as CellFormat).FillId.InnerText, out cellRef) &&
                                                        cellRef < fillsCell.Count &&
                                                        fillsCell.ElementAt(cellRef) is Fill &&
                                                        (fillsCell.ElementAt(cellRef) as Fill).PatternFill != null &&
                                                        (fillsCell.ElementAt(cellRef) as Fill).PatternFill.ForegroundColor != null && (fillsCell.ElementAt(cellRef) as Fill).PatternFill.ForegroundColor.Rgb != null)
                                                    {
                                                        drow[dTypeByIndx[newindex].Item2] = "#" + (fillsCell.ElementAt(cellRef) as Fill).PatternFill.ForegroundColor.Rgb.Value;
                                                    }
                                                }
                                                break;
                                            case "System.Double":
                                            case "System.Int64":
                                                // Numeric values are multiplied by the column's
                                                // ScaleBy. With a scale of 0.01, a cell "1250" is
                                                // stored as 12.5. Text that does not parse as a
                                                // number leaves the field empty.
                                                if (excelcells.CellValue != null && double.TryParse(excelcells.CellValue.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out vDbl))
                                                {
                                                    if (excelcells.DataType != null)
                                                    {
                                                        // For a shared string, the parsed number is the
                                                        // string index. The referenced text is then parsed
                                                        // and scaled in its place.
                                                        if (excelcells.DataType.Value == CellValues.SharedString && vDbl >= 0)
                                                        {
                                                            i = Convert.ToInt32(vDbl);
                                                            if (i >= 0 && stringTable != null)
                                                            {
                                                                if (double.TryParse(stringTable.SharedStringTable.ElementAt(i).InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out vString))
                                                                {
                                                                    drow[dTypeByIndx[newindex].Item2] = vString * dTypeByIndx[newindex].Item3;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Any other declared type, such as a plain number
                                                            // cell, uses the number already parsed from the
                                                            // cell.
                                                            drow[dTypeByIndx[newindex].Item2] = vDbl * dTypeByIndx[newindex].Item3;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        drow[dTypeByIndx[newindex].Item2] = vDbl * dTypeByIndx[newindex].Item3;
                                                    }
                                                }
                                                break;
                                            case "System.Int32":
                                                // Int32 values are stored without scaling. Text with
                                                // a fraction, such as "2.5", fails int.TryParse and
                                                // leaves the field empty.
                                                if (excelcells.CellValue != null && int.TryParse(excelcells.CellValue.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out i))
                                                {
                                                    if (excelcells.DataType != null)
                                                    {
                                                        if (excelcells.DataType.Value == CellValues.SharedString && i >= 0)
                                                        {
                                                            if (stringTable != null)
                                                            {
                                                                // i is reused. It first holds the shared string
                                                                // index and is then overwritten with the number
                                                                // parsed from that string.
                                                                if (int.TryParse(stringTable.SharedStringTable.ElementAt(i).InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out i))
                                                                {
                                                                    drow[dTypeByIndx[newindex].Item2] = i;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            drow[dTypeByIndx[newindex].Item2] = i;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        drow[dTypeByIndx[newindex].Item2] = i;
                                                    }
                                                }
                                                break;
                                            case "System.Boolean":
                                                if (excelcells.CellValue != null && excelcells.CellValue.InnerText != null)
                                                {
                                                    string st;
                                                    // Excel stores boolean cells as "1" or "0". Shared
                                                    // and other string cells are resolved to their text
                                                    // first.
                                                    if (excelcells.DataType != null && excelcells.DataType.Value == CellValues.SharedString)
                                                    {
                                                        if (int.TryParse(excelcells.CellValue.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out i))
                                                        {
                                                            st = stringTable.SharedStringTable.ElementAt(i).InnerText;
                                                        }
                                                        else
                                                        {
                                                            st = excelcells.CellValue.InnerText;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        st = excelcells.CellValue.InnerText;
                                                    }

                                                    if (st == null)
                                                    {
                                                        break;
                                                    }
                                                    // Accepted as true: "1", "true", "True", "Yes" and
                                                    // "yes". Accepted as false: "0", "false", "False",
                                                    // "No" and "no". Any other text, such as "TRUE" or
                                                    // "Y", leaves the field DBNull. The outer switch on
                                                    // length lets each candidate be compared only with
                                                    // strings of the same length.
                                                    switch (st.Length)
                                                    {
                                                        case 1:
                                                            switch (st[0])
                                                            {
                                                                case '1':
                                                                    drow[dTypeByIndx[newindex].Item2] = true;
                                                                    break;
                                                                case '0':
                                                                    drow[dTypeByIndx[newindex].Item2] = false;
                                                                    break;
                                                            }
                                                            break;
                                                        case 4:
                                                            switch (st[0])
                                                            {
                                                                case 't':
                                                                    switch (st)
                                                                    {
                                                                        case "true":
                                                                            drow[dTypeByIndx[newindex].Item2] = true;
                                                                            break;
                                                                    }
                                                                    break;
                                                                case 'T':
                                                                    switch (st)
                                                                    {
                                                                        case "True":
                                                                            drow[dTypeByIndx[newindex].Item2] = true;
                                                                            break;
                                                                    }
                                                                    break;
                                                            }
                                                            break;
                                                        case 3:
                                                            switch (st[0])
                                                            {
                                                                case 'Y':
                                                                    switch (st)
                                                                    {
                                                                        case "Yes":
                                                                            drow[dTypeByIndx[newindex].Item2] = true;
                                                                            break;
                                                                    }
                                                                    break;
                                                                case 'y':
                                                                    switch (st)
                                                                    {
                                                                        case "yes":
                                                                            drow[dTypeByIndx[newindex].Item2] = true;
                                                                            break;
                                                                    }
                                                                    break;
                                                            }
                                                            break;
                                                        case 5:
                                                            switch (st[0])
                                                            {
                                                                case 'f':
                                                                    switch (st)
                                                                    {
                                                                        case "false":
                                                                            drow[dTypeByIndx[newindex].Item2] = false;
                                                                            break;
                                                                    }
                                                                    break;
                                                                case 'F':
                                                                    switch (st)
                                                                    {
                                                                        case "False":
                                                                            drow[dTypeByIndx[newindex].Item2] = false;
                                                                            break;
                                                                    }
                                                                    break;
                                                            }
                                                            break;
                                                        case 2:
                                                            switch (st[0])
                                                            {
                                                                case 'N':
                                                                    switch (st)
                                                                    {
                                                                        case "No":
                                                                            drow[dTypeByIndx[newindex].Item2] = false;
                                                                            break;
                                                                    }
                                                                    break;
                                                                case 'n':
                                                                    switch (st)
                                                                    {
                                                                        case "no":
                                                                            drow[dTypeByIndx[newindex].Item2] = false;
                                                                            break;
                                                                    }
                                                                    break;
                                                            }
                                                            break;
                                                    }
                                                }
                                                break;
                                            // An empty type name marks a gap column that has no
                                            // mapping, so its cells are skipped.
                                            case "":
                                                break;
                                            default:
                                                // Collection-typed properties receive the cell's raw
                                                // or shared-string text in their string column.
                                                // Other unhandled types are left unset.
                                                if (excelcells.CellValue != null && dTypeByIndx[newindex].Item1.StartsWith("System.Collections"))
                                                {
                                                    if (excelcells.DataType != null && excelcells.DataType.Value == CellValues.SharedString)
                                                    {
                                                        if (int.TryParse(excelcells.CellValue.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out i))
                                                        {
                                                            drow[dTypeByIndx[newindex].Item2] = stringTable.SharedStringTable.ElementAt(i).InnerText;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        drow[dTypeByIndx[newindex].Item2] = excelcells.CellValue.InnerText;
                                                    }
                                                }
                                                break;
                                        }
                                        // The conversion runs only for mapped columns that have an
                                        // installed method and a non-null parsed value. The static
                                        // method receives the parsed value and its return replaces
                                        // it. If it throws, the parsed value is kept.
                                        if (dTypeByIndx[newindex].Item2 > -1 && !string.IsNullOrEmpty(setMethods[newindex].Item1) && !Convert.IsDBNull(drow[dTypeByIndx[newindex].Item2]))
                                        {
                                            try
                                            {
                                                drow[dTypeByIndx[newindex].Item2] = setMethods[newindex].Item2.Invoke(null, new object[] { drow[dTypeByIndx[newindex].Item2] });
                                            }
                                            catch { }
                                        }
                                    }
                                }
                            }
                            // Rows without a key value are dropped, which skips blank rows as well
                            // as rows whose key cell failed to parse.
                            if (!Convert.IsDBNull(drow[scKeyIndx]))
                            {
                                t.Rows.Add(drow);
                            }
                        }
                    }

                    // Save is needed because AutoSave is off, so disposing alone would not write
                    // the edits into copystream. Save must also come before Dispose.
                    if (change)
                    {
                        spreadsheets.Save();
                    }
                    spreadsheets.Dispose();
                    // ToArray reads the MemoryStream's contents after the document has been
                    // disposed, and the bytes replace the original file. A failed write is
                    // ignored, and the table is still returned.
                    if (change)
                    {
                        try
                        {
                            File.WriteAllBytes(toOpen, copystream.ToArray());
                        }
                        catch { }
                    }
                    return t;
                }
                else
                {
                    spreadsheets.Dispose();
                    // Reached when no sheet was chosen, for example when the user cancels the
                    // sheet dialog.
                    return null; // exit without completing operation
                }
            }
            catch
            {
                // Any failure while reading or parsing ends here. The document is disposed if it
                // was opened, and null is returned as in the other unusable cases.
                try
                {
                    if (spreadsheets != null)
                    {
                        spreadsheets.Dispose();
                    }
                }
                catch
                {

                }
                return null;
            }
        }
    }
}
