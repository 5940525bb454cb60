/*
 * Creates, reads and imports Open XML spreadsheets. Sheets are located by name through SheetIndex,
 * which gives the position of a sheet's worksheet part in WorkbookPart.WorksheetParts. That index
 * then feeds SpreadsheetSheetData, SheetDataRows and the heading readers. ImportSheet and
 * ImportRow turn rows into lists of ImportCellObj, padding skipped row and column numbers with
 * empty placeholders so positions stay contiguous. ColName, ColNo and RowNo convert between
 * 1-based column numbers, column letters and A1-style references. Most public methods catch every
 * exception and return null, -1 or a partial result instead of throwing.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Spanner2
{
    public static class ExcelFunctions
    {
        /// <summary>
        /// Builds a new workbook file at filePath with one empty worksheet named "Sheet 1" (SheetId
        /// 1) and an empty shared string table; the caller owns the returned document and must save
        /// or dispose it.
        /// </summary>
        public static SpreadsheetDocument CreateSpreadsheet(string filePath)
        {
            SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook);
            WorkbookPart workbookpart = spreadsheetDocument.AddWorkbookPart();
            workbookpart.Workbook = new Workbook();
            WorksheetPart worksheetPart = workbookpart.AddNewPart<WorksheetPart>();
            worksheetPart.Worksheet = new Worksheet(new SheetData());
            Sheets sheets = workbookpart.Workbook.AppendChild<Sheets>(new Sheets());
            // The sheet's Id is the relationship id of the worksheet part, which is how the
            // readers below map a Sheet entry back to its part.
            Sheet sheet = new Sheet() { Id = workbookpart.GetIdOfPart(worksheetPart), SheetId = 1U, Name = "Sheet 1" };
            sheets.Append(sheet);
            workbookpart.AddNewPart<SharedStringTablePart>().SharedStringTable = new SharedStringTable();
            return spreadsheetDocument;
        }
        public static void AddStyleToWorkbookPart(WorkbookPart workbookPart)
        {
            // Adds a stylesheet only when the workbook has none; an existing stylesheet is left
            // untouched, so the CellFormats positions below hold only for workbooks styled here.
            WorkbookStylesPart stylePart = workbookPart.GetPartsOfType<WorkbookStylesPart>().FirstOrDefault();
            if (stylePart == null)
            {
                stylePart = workbookPart.AddNewPart<WorkbookStylesPart>();
                // A cell's StyleIndex points at a position in CellFormats, so these entries must
                // keep their order; each shares the single default font, fill and border at index
                // 0.
                Stylesheet stylesheet = new Stylesheet(
                    new Fonts(
                        new Font()                                              // Index 0 - default
                    ),
                    new Fills(
                        new Fill(
                            new PatternFill() { PatternType = PatternValues.None }) // Index 0 - default
                    ),
                    new Borders(
                        new Border()                                            // Index 0 - default
                    ),
                    new CellFormats(
                        new CellFormat() { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0 }, // Index 0 - default
                        new CellFormat() { NumberFormatId = 9, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0, ApplyNumberFormat = true }, // Index 1 - Percent
                        new CellFormat() { NumberFormatId = 10, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0, ApplyNumberFormat = true }, // Index 2 - Percent Double
                        new CellFormat() { NumberFormatId = 2, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0, ApplyNumberFormat = true },  // Index 3 - Number Double
                        new CellFormat() { NumberFormatId = 14, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0, ApplyNumberFormat = true },  // Index 4 - Date
                        new CellFormat() { NumberFormatId = 49, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0, ApplyNumberFormat = true }   // Index 5 - Text
                    )
                );
                stylePart.Stylesheet = stylesheet;
                stylePart.Stylesheet.Save();
            }
        }

        /// <summary>
        /// Returns sheet names in workbook Sheet order, each paired with a flag that is true for
        /// Hidden or VeryHidden state; any exception yields null.
        /// </summary>
        public static List<(string name, bool isHidden)> SheetNamesWithHidden(SpreadsheetDocument spreadsheet)
        {
            try
            {
                List<(string name, bool isHidden)> ret = new();

                foreach (Sheet sheet in spreadsheet.WorkbookPart.Workbook.Descendants<Sheet>())
                {
                    ret.Add((name: sheet.Name,
                        isHidden: sheet.State != null && sheet.State.HasValue &&
                        (sheet.State.Value == SheetStateValues.Hidden || sheet.State.Value == SheetStateValues.VeryHidden)));
                }

                return ret;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Lists sheet names by the position of each sheet's part in WorksheetParts, not by the
        /// workbook's Sheet order. Positions with no Sheet entry become empty strings. Example:
        /// parts [P0, P1, P2], with "A" pointing at P2 and "B" at P0, gives ["B", "", "A"].
        /// </summary>
        public static List<string> SheetNames(SpreadsheetDocument spreadsheet)
        {
            try
            {
                // A missing document or workbook part gives null rather than an empty list.
                if (spreadsheet == null || spreadsheet.WorkbookPart == null)
                    return null;

                List<(int sheetNo, string name)> namesAndSheetNumbers = new();

                WorkbookPart workbookPart = spreadsheet.WorkbookPart;
                int sheetCount = workbookPart.WorksheetParts.Count();
         
                foreach (Sheet sheet in workbookPart.Workbook.Descendants<Sheet>())
                {
                    string name = sheet.Name!;
                    // GetPartById resolves the sheet's relationship id to its worksheet part,
                    // which is then found by reference comparison in WorksheetParts.
                    OpenXmlPart sheetPart = workbookPart.GetPartById(sheet.Id!);

                    for (int j = 0; j < sheetCount; j++)
                    {
                        if (workbookPart.WorksheetParts.ElementAt(j) == sheetPart)
                        {
                            namesAndSheetNumbers.Add((j, name));
                        }
                    }
                }

                // Sorting by position lets Max and the gap-filling loop below build a list whose
                // index equals the part position.
                namesAndSheetNumbers = namesAndSheetNumbers.OrderBy(fn => fn.sheetNo).ToList();

                // No Sheet entry matched any worksheet part, so there is nothing to index and null
                // is returned.
                if (namesAndSheetNumbers.Count == 0)
                    return null;

                int maxSheetNo = namesAndSheetNumbers.Max(fn => fn.sheetNo);
                if (maxSheetNo < 0) return null;

                List<string> sheetNames = new();
                for (int i = 0; i <= maxSheetNo; i++)
                {
                    if (namesAndSheetNumbers.Any(fn => fn.sheetNo == i))
                        sheetNames.Add(namesAndSheetNumbers.First(fn => fn.sheetNo == i).name);
                    else
                        sheetNames.Add(string.Empty);
                }

                return sheetNames;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Resolves the sheet name to a part index, then reads the headings from that index; an
        /// unknown name or any error gives null.
        /// </summary>
        public static List<Tuple<string, int>>? ColumnHeadingsAndIndices(SpreadsheetDocument spreadsheet,
            string sheetName, int rowIndex)
        {
            try
            {
                int sheetIndex = SheetIndex(spreadsheet, sheetName);

                if (sheetIndex > -1)
                    return ColumnHeadingsAndIndices(spreadsheet, sheetIndex, rowIndex);
                else
                    return null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the WorksheetParts position of the part that the named Sheet points to, or -1
        /// when no sheet has that name or an error occurs.
        /// </summary>
        public static int SheetIndex(SpreadsheetDocument spreadsheet, string sheetName)
        {
            try
            {
                if (spreadsheet.WorkbookPart == null)
                    return -1;

                WorkbookPart workbookPart = spreadsheet.WorkbookPart;

                int sheetIndex = -1;
                int sheetCount = workbookPart.WorksheetParts.Count();

                // The outer loop keeps scanning after a match (the break only leaves the inner
                // loop), so a later Sheet with the same name would overwrite the index.
                foreach (Sheet sheet in workbookPart.Workbook.Descendants<Sheet>())
                {
                    if (sheet.Name == sheetName)
                    {
                        OpenXmlPart sheetPart = workbookPart.GetPartById(sheet.Id!);

                        for (int j = 0; j < sheetCount; j++)
                        {
                            if (workbookPart.WorksheetParts.ElementAt(j) == sheetPart)
                            {
                                sheetIndex = j;
                                break;
                            }
                        }
                    }
                }

                return sheetIndex;
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Name-based wrapper: an unknown sheet name gives null, and any exception thrown by the
        /// index overload is caught here.
        /// </summary>
        public static List<string> ColumnHeadings(SpreadsheetDocument spreadsheet, string sheetName, int rowIndex)
        {
            try
            {
                int index = SheetIndex(spreadsheet, sheetName);
                if (index == -1)
                    return null;

                return ColumnHeadings(spreadsheet, index, rowIndex);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Turns heading/column pairs into a list indexed by column number, with empty strings for
        /// columns that have no heading. Because ColNo counts from 1, slot 0 is always empty.
        /// Example: headings "Name" at column 1 and "Date" at column 3 give ["", "Name", "",
        /// "Date"].
        /// </summary>
        public static List<string> ColumnHeadings(SpreadsheetDocument spreadsheet, int sheetIndex, int rowIndex)
        {
            List<Tuple<string, int>> headingsAndIndices = ColumnHeadingsAndIndices(spreadsheet, sheetIndex, rowIndex);
            int maxCol = headingsAndIndices.Max(fn => fn.Item2);

            List<string> headings = new();
            for (int i = 0; i <= maxCol; i++)
            {
                if (headingsAndIndices.Any(fn => fn.Item2 == i))
                    headings.Add(headingsAndIndices.First(fn => fn.Item2 == i).Item1);
                else
                    headings.Add(string.Empty);
            }

            return headings;
        }

        /// <summary>
        /// Reads every row of the named sheet into ImportCellObj lists, keeping the sheet's row
        /// numbering by inserting placeholder rows for skipped row numbers. When rowLimit or
        /// colLimit is positive, it caps the rows or cells read. Any exception, including an
        /// unknown sheet name that leaves sheetRows null, returns null.
        /// </summary>
        public static ImportSheetObj? ImportSheet(SpreadsheetDocument spreadsheet, string sheetName, double progressParts,
            int rowLimit = 0, int colLimit = 0)
        {
            try
            {
                Row[] sheetRows = SheetDataRows(spreadsheet, sheetName);
                int rowCount = sheetRows.Length;

                ImportSheetObj retSheet = new() { SheetName = sheetName };

                // The shared string table may be absent; ImportRow then reads shared-string cells
                // as their raw index text.
                SharedStringTablePart shareStringsPart = spreadsheet.WorkbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
                retSheet.Rows = new List<List<ImportCellObj>>();

                int prevRowNo = 0;
                int loopCount = 0;
                foreach (Row row in sheetRows)
                {
                    int thisRowNo;
                    // Without a RowIndex, the row number is one past the first cell's row number
                    // in the last non-empty imported row, or Rows.Count + 1 when no such row
                    // exists.
                    if (row.RowIndex == null)
                    {
                        thisRowNo = retSheet.Rows.Count + 1;
                        List<ImportCellObj> prevRow = retSheet.Rows.LastOrDefault(rw => rw.Count > 0);
                        if (prevRow != null)
                            thisRowNo = prevRow[0].Row + 1;
                    }
                    else
                        thisRowNo = Convert.ToInt32((uint)row.RowIndex);

                    if (rowLimit > 0 && loopCount > rowLimit)
                        break;

                    // Fills the gap from the previous row with one-cell placeholder rows. Example:
                    // previous row 3 followed by row 6 inserts rows 4 and 5, each holding a single
                    // empty cell at column 1.
                    if (thisRowNo > prevRowNo + 1)
                    {
                        for (int emptyRowNo = prevRowNo + 1; emptyRowNo < thisRowNo; emptyRowNo++)
                            retSheet.Rows.Add(new List<ImportCellObj>() { new ImportCellObj(emptyRowNo, 1) });
                    }

                    retSheet.Rows.Add(ImportRow(row, shareStringsPart, thisRowNo, colLimit));
                    prevRowNo = thisRowNo;
                    loopCount++;

                    // Every 50 rows the progress bar is advanced by 45 / (rowCount *
                    // progressParts). Example: 1000 rows with progressParts 2 add 0.0225 per call.
                    if (progressParts > 0 && loopCount % 50 == 0)
                    {
                        MainWindow.SharedApp.Main.IncrementProgressBar(45.0 / (rowCount * progressParts));
                    }

                    // Together with the check above, this stops once rowLimit rows have been
                    // added, not counting gap placeholders.
                    if (rowLimit > 0 && loopCount >= rowLimit)
                        break;
                }

                return retSheet;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Converts one row's cells into ImportCellObj values in column order, adding empty cells
        /// for skipped columns. An exception stops the loop and returns the cells collected so far.
        /// </summary>
        public static List<ImportCellObj> ImportRow(Row row, SharedStringTablePart? stringTable, int rowNo, int colLimit = 0)
        {
            List<ImportCellObj> retRow = new();
            try
            {
                int prevCellNo = 0;
                foreach (Cell cell in row.Elements<Cell>())
                {
                    if (cell is not null)
                    {
                        int thisCellNo;
                        // Cells without a reference are assumed to sit in the column right after
                        // the previous cell.
                        if (cell.CellReference != null && cell.CellReference.HasValue)
                            thisCellNo = ColNo(cell.CellReference.Value!);
                        else
                            thisCellNo = prevCellNo + 1;

                        // A cell beyond colLimit is dropped before any gap filling, so the row
                        // never extends past the limit.
                        if (colLimit > 0 && thisCellNo > colLimit)
                            break;

                        if (thisCellNo - prevCellNo > 1)
                        {
                            for (int emptyCellNo = prevCellNo + 1; emptyCellNo < thisCellNo; emptyCellNo++)
                                retRow.Add(new ImportCellObj(rowNo, emptyCellNo));
                        }

                        if (cell.InnerText != null)
                        {
                            // For shared-string cells the value is an index into the shared string
                            // table. Otherwise the CellValue text is used, falling back to the
                            // cell's full inner text, for example for inline strings.
                            if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString && stringTable != null)
                                retRow.Add(new ImportCellObj(rowNo, thisCellNo, stringTable.SharedStringTable.ElementAt(Convert.ToInt32(cell.InnerText, CultureInfo.InvariantCulture)).InnerText));
                            else if (cell.CellValue != null && cell.CellValue.InnerText != null)
                                retRow.Add(new ImportCellObj(rowNo, thisCellNo, cell.CellValue.InnerText));
                            else
                                retRow.Add(new ImportCellObj(rowNo, thisCellNo, cell.InnerText));
                        }
                        else
                        {
                            retRow.Add(new ImportCellObj(rowNo, thisCellNo));
                        }

                        prevCellNo = thisCellNo;

                        // Stops right after the cell at colLimit so that later cells are not
                        // enumerated.
                        if (colLimit > 0 && thisCellNo >= colLimit)
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }

            return retRow;
        }
        /// <summary>
        /// Returns the Row elements of the named sheet, or null when the name is unknown or an
        /// error occurs.
        /// </summary>
        public static Row[] SheetDataRows(SpreadsheetDocument spreadsheet, string sheetName)
        {
            try
            {
                int sheetIndex = SheetIndex(spreadsheet, sheetName);
                if (sheetIndex == -1)
                    return null;

                return SheetDataRows(spreadsheet, sheetIndex);
            }
            catch
            {
                return null;
            }
        }
        public static Row[] SheetDataRows(SpreadsheetDocument spreadsheet, int sheetIndex)
        {
            try
            {
                // A null SheetData from an out-of-range index throws here and is turned into null
                // by the catch.
                return SpreadsheetSheetData(spreadsheet, sheetIndex).Elements<Row>().ToArray();
            }
            catch
            {
                return null;
            }
        }
        public static SheetData? SpreadsheetSheetData(SpreadsheetDocument spreadsheet, string sheetName)
        {
            try
            {
                int sheetIndex = SheetIndex(spreadsheet, sheetName);
                if (sheetIndex == -1)
                    return null;

                return SpreadsheetSheetData(spreadsheet, sheetIndex);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Fetches the first SheetData of the worksheet part at sheetIndex in WorksheetParts; an
        /// out-of-range index or a worksheet without SheetData gives null.
        /// </summary>
        public static SheetData? SpreadsheetSheetData(SpreadsheetDocument spreadsheet, int sheetIndex)
        {
            try
            {
                if (spreadsheet.WorkbookPart == null)
                    return null;

                WorkbookPart workbookPart = spreadsheet.WorkbookPart;

                return workbookPart.WorksheetParts.ElementAt(sheetIndex).Worksheet.Elements<SheetData>().First();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Reads the header row as (text, column number) pairs, skipping cells that lack a value or
        /// a reference; the pairs follow the row's cell order.
        /// </summary>
        public static List<Tuple<string, int>>? ColumnHeadingsAndIndices(SpreadsheetDocument spreadsheet, int sheetIndex,
            int rowIndex)
        {
            try
            {
                SharedStringTablePart shareStringPart = spreadsheet.WorkbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();

                SheetData sheetData = SpreadsheetSheetData(spreadsheet, sheetIndex);
                if (sheetData == null)
                    return null;

                Row headerRow;

                // For row 1 the row is first matched by RowIndex 1; if none has it, the first Row
                // element is used. A sheet with no rows throws and yields null.
                if (rowIndex == 1)
                {
                    headerRow = sheetData.Elements<Row>().FirstOrDefault(rw => rw != null
                        && rw.RowIndex != null
                        && rw.RowIndex.Value == 1);

                    if (headerRow == null)
                        headerRow = sheetData.Elements<Row>().ElementAt(0);
                }
                else
                {
                    // Other rows must match RowIndex exactly; a negative rowIndex makes
                    // Convert.ToUInt32 throw, which also yields null.
                    UInt32 uRowIndx = Convert.ToUInt32(rowIndex);
                    headerRow = sheetData.Elements<Row>().FirstOrDefault(rw => rw != null
                        && rw.RowIndex != null
                        && rw.RowIndex.Value == uRowIndx);
                }

                if (headerRow == null)
                    return null;

                List<Tuple<string, int>> headersAndIndices = new();
                foreach (Cell cell in headerRow.Elements<Cell>())
                {
                    if (cell.CellValue != null && cell.CellReference != null)
                    {
                        // A cell with no DataType, or a type other than a parsable shared string,
                        // yields its CellValue text as stored, such as a number in invariant form.
                        if (cell.DataType == null)
                        {
                            headersAndIndices.Add(new Tuple<string, int>(cell.CellValue.Text, ColNo(cell.CellReference)));
                        }
                        else if (cell.DataType.Value == CellValues.SharedString && int.TryParse(cell.CellValue.Text, out int cellValue))
                        {
                            headersAndIndices.Add(new Tuple<string, int>(shareStringPart.SharedStringTable.ElementAt(cellValue).InnerText, ColNo(cell.CellReference)));
                        }
                        else
                        {
                            headersAndIndices.Add(new Tuple<string, int>(cell.CellValue.Text, ColNo(cell.CellReference)));
                        }
                    }
                }

                return headersAndIndices;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Collects the name and inner text of each custom document property; when the part is
        /// missing, an empty list is returned, and an exception returns the pairs gathered so far.
        /// </summary>
        public static List<Tuple<string, string>> CustomFileProperties(SpreadsheetDocument spreadsheet)
        {
            List<Tuple<string, string>> properties = new List<Tuple<string, string>>();

            try
            {
                if (spreadsheet.CustomFilePropertiesPart != null && spreadsheet.CustomFilePropertiesPart.Properties != null)
                {
                    foreach (CustomDocumentProperty item in spreadsheet.CustomFilePropertiesPart.Properties.Elements<CustomDocumentProperty>())
                    {
                        if (item != null && item.Name != null && item.Name.Value != null && item.InnerText != null)
                            properties.Add(new Tuple<string, string>(item.Name.Value, item.InnerText));
                    }
                }

                return properties;
            }
            catch
            {
                return properties;
            }
        }

        /// <summary>
        /// Turns a 1-based column number into letters. Example: 1 gives "A" (64 + 1).
        /// </summary>
        public static string ColName(int columnIndex)
        {
            if (columnIndex <= 26)
                return ((char)(64 + columnIndex)).ToString();
            else if (columnIndex <= 702)
            {
                // Two letters cover 27 to 702. Example: 28 becomes 27, 27 / 26 = 1 gives 'A' and
                // 27 % 26 = 1 gives 'B', so "AB"; 702 gives "ZZ".
                columnIndex -= 1;
                return new string(new char[] { (char)(columnIndex / 26 + 64), (char)((columnIndex) % 26 + 65) });
            }
            else
            {
                // Three letters start at 703. Example: 703 - 27 = 676, so X = 1, Y = 0 and Z = 0,
                // giving "AAA"; 728 gives X = 1, Y = 0, Z = 25, so "AAZ".
                columnIndex -= 27;
                int X = columnIndex / (26 * 26);
                int Y = ((columnIndex) - X * 676) / 26;
                int Z = (columnIndex - X * 676) - Y * 26;

                return new string(new char[] { (char)(X + 64), (char)(Y + 65), (char)(Z + 65) });
            }
        }
        /// <summary>
        /// Reads the leading letters of a reference as a 1-based column number; a reference without
        /// leading letters returns -1.
        /// </summary>
        public static int ColNo(string cellReference)
        {
            int colIndex = 0;
            // Letters are mapped with 'A' as 1 and reversed so that index 0 is the rightmost
            // letter. Example: "AB12" gives [2, 1], so 2 + 1 * 26 = 28.
            int[] indices = cellReference.TakeWhile(char.IsLetter).Select(fn => (int)fn - 64).Reverse().ToArray();
            if (indices.Length == 1)
                return indices[0];
            else if (indices.Length == 0)
                return -1;
            else
            {
                // Only the last three letters are weighted (1, 26, 676), matching the three-letter
                // range of ColName.
                for (int i = 0; i < indices.Length; i++)
                {
                    if (i == 0)
                        colIndex += indices[i];
                    else if (i == 1)
                        colIndex += indices[i] * 26;
                    else if (i == 2)
                        colIndex += indices[i] * 676;
                }

                return colIndex;
            }
        }
        /// <summary>
        /// Extracts the digits after the leading letters. Example: "AB12" gives 12. A null or empty
        /// reference, or one with no digits after the letters such as "AB", returns -1.
        /// </summary>
        public static int RowNo(string cellReference)
        {
            if (string.IsNullOrEmpty(cellReference))
            {
                return -1;
            }

            string string_rowno = new string(cellReference.SkipWhile(char.IsLetter).TakeWhile(char.IsNumber).ToArray());

            if (int.TryParse(string_rowno, NumberStyles.Any, CultureInfo.InvariantCulture, out int result))
                return result;
            else
                return -1;
        }
    }
}
