using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Spanner2;

/// <summary>
/// Writes cells in an .xlsx or .xlsm workbook in place: plain text, numbers and the built-in
/// TRUE/FALSE, each by its A1 address on one sheet, or clears them. A workbook that doesn't
/// exist yet is created; one that does is copied beside itself first.
///
/// It works on the OOXML directly (<see cref="SpreadsheetDocument"/> and <see cref="SheetData"/>),
/// because all it ever writes into is sheet data cells. Text goes into the shared string table,
/// as Excel stores it, and a cell that is written keeps its style attribute; a formula or an
/// inline string it held is removed.
/// </summary>
public static class ExcelWriter
{
    /// <summary>
    /// Case-insensitive letters and a row without a leading zero; "A0" and "A01" do not match. The
    /// range limits are applied after parsing, not here.
    /// </summary>
    private static readonly Regex AddressPattern = new("^([A-Za-z]{1,3})([1-9][0-9]{0,6})$",
                                                       RegexOptions.Compiled);

    /// <summary>Excel's own sheet-name rules.</summary>
    private static readonly char[] SheetNameForbidden = ['[', ']', ':', '*', '?', '/', '\\'];

    /// <summary>Cells in one call.</summary>
    public const int MaxCells = 20000;

    /// <summary>
    /// Reads an A1 address into a 1-based column and row, or null when it isn't one. Up to
    /// three letters and seven digits are read; anything past column XFD or row 1048576 is
    /// rejected.
    /// </summary>
    public static (uint Column, uint Row)? ParseAddress(string address)
    {
        var match = AddressPattern.Match((address ?? string.Empty).Trim());
        if (!match.Success) return null;
        uint column = 0;
        foreach (var c in match.Groups[1].Value.ToUpperInvariant())
            column = column * 26 + (uint)(c - 'A' + 1);
        var row = uint.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        // Three letters can reach 18278 (ZZZ) and seven digits 9999999, so both bounds are needed
        // to reject what the pattern lets through.
        return column is > 16_384 || row is > 1_048_576 ? ((uint, uint)?)null : (column, row);
    }

    /// <summary>1 -> A, 27 -> AA. The reverse of the parsing above.</summary>
    public static string ColumnLetters(uint column)
    {
        var result = string.Empty;
        while (column > 0)
        {
            // The decrement makes the digits run 1 to 26 rather than 0 to 25: 26 gives Z, and 27
            // gives AA. Zero gives an empty string.
            column--;
            result = (char)('A' + column % 26) + result;
            column /= 26;
        }
        return result;
    }

    /// <summary>
    /// Why a sheet name Excel would refuse, or null when it's a valid one. <see cref="Write"/>
    /// checks a given name with this before it changes anything.
    /// </summary>
    public static string? SheetNameProblem(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "a sheet name can't be blank";
        if (name.Length > 31) return "a sheet name can be at most 31 characters";
        if (name.IndexOfAny(SheetNameForbidden) >= 0) return "a sheet name can't contain [ ] : * ? / or \\";
        if (name.StartsWith('\'') || name.EndsWith('\'')) return "a sheet name can't start or end with an apostrophe";
        return null;
    }

    /// <summary>
    /// One cell to write. <c>Clear</c> removes the cell.
    /// </summary>
    public enum Kind { Text, Number, Boolean, Clear }

    public record CellWrite(string Address, Kind Kind, string? Text = null, double Number = 0, bool Boolean = false);

    public class Result
    {
        /// <summary>True when the workbook itself was created rather than written into.</summary>
        public bool FileCreated;

        /// <summary>True when a sheet was added to the workbook.</summary>
        public bool SheetCreated;

        /// <summary>The sheet written to, by its own name (the actual one when nothing was asked for).</summary>
        public string? SheetName;

        /// <summary>Where the workbook was copied to before changing, when one existed.</summary>
        public string? BackupPath;

        public int Written, Cleared, StringsAdded;
        public List<string> Errors = [];
    }

    /// <summary>
    /// Writes each cell, adding the sheet and the workbook when they're missing. Addresses that
    /// can't be read are reported in the errors and skipped; the rest are written.
    /// </summary>
    public static Result Write(string filePath, string? sheetName, IList<CellWrite> cells)
    {
        var result = new Result();
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension is not (".xlsx" or ".xlsm"))
        {
            result.Errors.Add("Only .xlsx and .xlsm workbooks can be written.");
            return result;
        }
        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath))!;
        if (!Directory.Exists(directory))
        {
            result.Errors.Add($"The folder '{directory}' doesn't exist.");
            return result;
        }
        // A chosen name is checked before anything is created or copied.
        if (!string.IsNullOrWhiteSpace(sheetName))
        {
            var problem = SheetNameProblem(sheetName.Trim());
            if (problem != null) { result.Errors.Add($"Sheet '{sheetName}': {problem}."); return result; }
        }
        // From here sheetName is either null or the trimmed name that was validated above.
        sheetName = string.IsNullOrWhiteSpace(sheetName) ? null : sheetName.Trim();

        // Every address is parsed first; the bad ones are reported, and when none is left
        // the file is not touched.
        var parsed = new List<(CellWrite Cell, uint Column, uint Row)>();
        foreach (var cell in cells)
        {
            var address = ParseAddress(cell.Address);
            if (address == null)
                result.Errors.Add($"'{cell.Address}' isn't a cell address such as A1.");
            else
                parsed.Add((cell, address.Value.Column, address.Value.Row));
        }
        // When every address is bad, no backup is made and no workbook is created.
        if (parsed.Count == 0) return result;
        result.FileCreated = !File.Exists(filePath);
        if (!result.FileCreated)
        {
            // The workbook as it was, copied beside it before anything is changed.
            result.BackupPath = Path.Combine(directory,
                $"{Path.GetFileNameWithoutExtension(filePath)}.backup{extension}");
            // The backup name is fixed per workbook, so each write replaces the previous backup.
            File.Copy(filePath, result.BackupPath, overwrite: true);
        }
        SpreadsheetDocument? document = null;
        try
        {
            document = result.FileCreated ? Create(filePath, sheetName ?? DefaultSheetName) : SpreadsheetDocument.Open(filePath, isEditable: true);
            var workbookPart = document.WorkbookPart!;
            var worksheetPart = FindOrAddSheet(workbookPart, sheetName, result);
            // A worksheet that lacks SheetData gets one, since every write below goes through it.
            var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>() ?? worksheetPart.Worksheet.AppendChild(new SheetData());

            // The shared strings, loaded once: a workbook written elsewhere may lack the part
            // and gets one rather than failing.
            var stringsPart = workbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault()
                              ?? workbookPart.AddNewPart<SharedStringTablePart>();
            // A part that exists but has no table gets an empty one, so the lookups below always
            // have a table to read.
            stringsPart.SharedStringTable ??= new SharedStringTable();
            var strings = new Dictionary<string, int>();
            var count = 0;
            foreach (var item in stringsPart.SharedStringTable.Elements<SharedStringItem>())
                strings.TryAdd(item.InnerText, count++);

            var rows = new SortedDictionary<uint, Row>();
            uint lastRow = 0;
            foreach (var existing in sheetData.Elements<Row>().ToList())
            {
                // A row written without an r is numbered from the address of its first cell,
                // or else taken to follow the row before it.
                if (existing.RowIndex != null) lastRow = existing.RowIndex.Value;
                else
                {
                    var first = existing.Elements<Cell>().FirstOrDefault(c => c.CellReference != null
                                                                              && ParseAddress(c.CellReference.Value!) != null);
                    // A row with no r and no readable cell address takes the number after the
                    // previous row; with none before it, that is 1. A row whose first readable
                    // cell is C7 becomes row 7.
                    lastRow = first == null ? lastRow + 1 : ParseAddress(first.CellReference!.Value!)!.Value.Row;
                    existing.RowIndex = lastRow;
                }
                // When two rows end up with the same number, only the first is written to; later
                // duplicates are left in the sheet untouched.
                rows.TryAdd(lastRow, existing);
            }

            foreach (var (write, column, rowIndex) in parsed)
            {
                var address = $"{ColumnLetters(column)}{rowIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                if (!rows.TryGetValue(rowIndex, out var row))
                {
                    // Clearing a cell in a row that was never there changes nothing, and
                    // creating an empty row to record it would change something.
                    if (write.Kind == Kind.Clear) { result.Cleared++; continue; }
                    row = new Row { RowIndex = rowIndex };
                    // Rows are kept in ascending order in the sheet data, so a new row goes before
                    // the first existing row with a higher number.
                    var following = rows.Where(r => r.Key > rowIndex).Select(r => r.Value).FirstOrDefault();
                    if (following != null) sheetData.InsertBefore(row, following); else sheetData.Append(row);
                    rows.Add(rowIndex, row);
                }
                Cell? cell = null, following2 = null;
                foreach (var existing in row.Elements<Cell>())
                {
                    // A cell without a readable reference is treated as column 0, so it never
                    // matches and never counts as following.
                    var existingColumn = existing.CellReference != null && ParseAddress(existing.CellReference.Value!) is var parsed2 && parsed2 != null
                                            ? parsed2.Value.Column : 0;
                    if (existingColumn == column) { cell = existing; break; }
                    // Cells are assumed to be in column order, so the search stops at the first
                    // higher column and the new cell is inserted before it.
                    if (existingColumn > column) { following2 = existing; break; }
                }
                // The calculation chain would still list a formula that is removed or replaced, so
                // it goes and Excel rebuilds it.
                if (cell?.CellFormula != null && workbookPart.CalculationChainPart != null)
                    workbookPart.DeletePart(workbookPart.CalculationChainPart);
                if (write.Kind == Kind.Clear)
                {
                    // Only the target cell is removed; its row stays even when it becomes empty.
                    cell?.Remove();
                    result.Cleared++;
                    continue;
                }
                if (cell == null)
                {
                    cell = new Cell { CellReference = address };
                    if (following2 != null) row.InsertBefore(cell, following2); else row.Append(cell);
                }
                // A cell that already holds something gets it replaced entirely, formula and
                // inline string included.
                cell.CellFormula?.Remove();
                cell.InlineString?.Remove();
                switch (write.Kind)
                {
                    case Kind.Text:
                        // A shared string, exactly as Excel stores ordinary text.
                        cell.DataType = new EnumValue<CellValues>(CellValues.SharedString);
                        // The dictionary, counter and part are shared across every cell in the
                        // call, so repeated text reuses one table entry.
                        cell.CellValue = new CellValue(StringIndex(write.Text ?? string.Empty, ref result, ref stringsPart, ref strings, ref count).ToString(System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    case Kind.Number:
                        // Removing the type attribute matters when the cell held text or a boolean
                        // before.
                        cell.DataType = null; // a number is the default type, so the attribute simply goes
                        // The round-trip format keeps the double's exact value when it is read
                        // back, with a dot as decimal separator whatever the culture.
                        cell.CellValue = new CellValue(write.Number.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    case Kind.Boolean:
                        cell.DataType = new EnumValue<CellValues>(CellValues.Boolean);
                        cell.CellValue = new CellValue(write.Boolean ? "1" : "0");
                        break;
                }
                result.Written++;
            }

            // The sheet, string table and workbook are each saved before the document is disposed,
            // so new rows, strings and sheet entries are all written.
            worksheetPart.Worksheet.Save();
            stringsPart.SharedStringTable!.Save();
            workbookPart.Workbook.Save();
        }
        finally
        {
            document?.Dispose();
        }
        return result;
    }

    /// <summary>The name a sheet gets when the caller has no preference for one.</summary>
    private const string DefaultSheetName = "Sheet1";

    /// <summary>A new workbook with one empty sheet and an empty shared string table.</summary>
    private static SpreadsheetDocument Create(string filePath, string sheetName)
    {
        var document = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook);
        var workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();
        var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        worksheetPart.Worksheet = new Worksheet(new SheetData());
        var sheets = workbookPart.Workbook.AppendChild(new Sheets());
        // The first sheet of a new workbook always has SheetId 1.
        sheets.Append(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = sheetName });
        workbookPart.AddNewPart<SharedStringTablePart>().SharedStringTable = new SharedStringTable();
        return document;
    }

    /// <summary>
    /// The sheet with this name when one exists (matched exactly first, then ignoring case),
    /// otherwise one added with it - so a <i>different</i> name always means a different sheet,
    /// rather than silently writing over one that already exists. With no name asked for, the
    /// first visible sheet is used, else the first sheet, and a new one only when there is none.
    /// </summary>
    private static WorksheetPart FindOrAddSheet(WorkbookPart workbookPart, string? sheetName, Result result)
    {
        var sheets = workbookPart.Workbook.GetFirstChild<Sheets>()
                     ?? workbookPart.Workbook.AppendChild(new Sheets());
        var all = sheets.Elements<Sheet>().ToList();
        // Without a name, the first sheet that isn't hidden is taken, since a missing state means
        // visible. A hidden-only workbook falls back to its first sheet.
        var sheet = sheetName == null
            ? all.FirstOrDefault(s => s.State == null || s.State.Value == SheetStateValues.Visible)
              ?? all.FirstOrDefault()
            : all.FirstOrDefault(s => s.Name?.Value == sheetName)
              ?? all.FirstOrDefault(s => string.Equals(s.Name?.Value, sheetName, StringComparison.OrdinalIgnoreCase));
        // A sheet entry pointing at a part that isn't a worksheet, such as a chart sheet, is
        // passed over and a new sheet is added; when it was asked for by name, it is refused.
        if (sheet != null && workbookPart.GetPartById(sheet.Id?.Value!) is WorksheetPart existing)
        {
            result.SheetName = sheet.Name?.Value;
            return existing;
        }
        if (sheet != null && sheetName != null)
            throw new InvalidOperationException($"Sheet '{sheet.Name?.Value}' isn't a worksheet, so its cells can't be written.");

        var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        worksheetPart.Worksheet = new Worksheet(new SheetData());
        worksheetPart.Worksheet.Save();
        // The new SheetId is one past the highest in use, so it never repeats an existing one even
        // when there are gaps. In an empty workbook it is 1.
        var used = all.Select(s => s.SheetId?.Value ?? 0).DefaultIfEmpty(0u).Max() + 1;
        // A default name built from the id could still match an existing sheet name.
        var name = sheetName ?? $"Sheet{used.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        sheets.Append(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = used, Name = name });
        result.SheetName = name;
        result.SheetCreated = true;
        return worksheetPart;
    }

    /// <summary>An existing entry, or a new one appended to the table for the first use of the
    /// text - the cell then references the entry's index, exactly as Excel's own writing does.</summary>
    private static int StringIndex(string text, ref Result result, ref SharedStringTablePart part, ref Dictionary<string, int> strings, ref int count)
    {
        if (strings.TryGetValue(text, out var index)) return index;
        // Preserve keeps leading and trailing spaces, which Excel would otherwise drop.
        part.SharedStringTable!.AppendChild(new SharedStringItem(new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
        strings.Add(text, count);
        result.StringsAdded++;
        // The new entry's index is the old count, since it was appended at the end of the table.
        return count++;
    }
}
