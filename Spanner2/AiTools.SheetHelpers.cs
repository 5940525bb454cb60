using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;//To read Excel
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows;
using System.Data.Common;
using System.Windows.Controls;

namespace Spanner2
{
    public static partial class AiTools
    {
        //======================================================================================
        // ReadSheetRows: a sheet of an .xlsx (FilePath as the script commands spell it, or the
        // <prompt> placeholder for the file picked with PromptUserForFile), or a .csv
        //
        // returns null with the rows (one list of cell texts a sheet row) and source set,
        // or a message saying why the sheet could not be read
        //======================================================================================
        private static string ReadSheetRows(string what, string filePath, string sheetName, out List<List<string>> rows, out string source)
        {
            rows = null;
            source = null;
            string filePathX = filePath?.Trim();
            if (String.IsNullOrEmpty(filePathX)) return what + " has no FilePath.";
            if (filePathX.Equals("<prompt>", StringComparison.OrdinalIgnoreCase))
            {
                // The placeholder stands for the last file picked with PromptUserForFile. An empty
                // result means nothing was picked or the pick was cancelled.
                if (String.IsNullOrEmpty(AiDataTransferModels.SpannerApp.filePromptResult))
                    return what + ": No file has been picked with PromptUserForFile (or the user cancelled it), so '<prompt>' can't be used: call "
                         + "PromptUserForFile first, or give the file's path.";
                filePathX = AiDataTransferModels.SpannerApp.filePromptResult;
            }
            else filePathX = SpannerFunctions.FilePathSubstitutions(filePathX);
            if (!File.Exists(filePathX)) return what + ": " + filePathX + " does not exist/not found";
            ImportSheetObj sheet;
            try
            {
                if (String.Equals(Path.GetExtension(filePathX), ".csv", StringComparison.OrdinalIgnoreCase))
                {
                    sheet = CsvSheet(filePathX, 0, 0);
                    source = Path.GetFileName(filePathX);
                }
                else
                {
                    // FileShare.ReadWrite lets the file open while another process still has it
                    // open for writing.
                    using (FileStream fileStream = new FileStream(filePathX, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (DocumentFormat.OpenXml.Packaging.SpreadsheetDocument wbDoc = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(fileStream, false))
                    {
                        List<(string name, bool hidden)> names = ExcelFunctions.SheetNamesWithHidden(wbDoc);
                        string list = String.Join(", ", from s in names select s.name + (s.hidden ? " (hidden)" : String.Empty));
                        string sheetNameX;
                        if (String.IsNullOrWhiteSpace(sheetName))
                        {
                            List<(string name, bool hidden)> visible = names.Where(s => !s.hidden).ToList();
                            // Without a sheet name, the only visible sheet is used even if hidden
                            // ones exist. A workbook with a single sheet uses it even if hidden.
                            // Any other case asks for a name and lists the sheets.
                            if (visible.Count == 1) sheetNameX = visible[0].name;
                            else if (names.Count == 1) sheetNameX = names[0].name;
                            else return what + ": name the sheet in SheetName. Its sheets: " + list;
                        }
                        else
                        {
                            string asked = sheetName.Trim();
                            // An exact match is tried first, so two sheets differing only in case
                            // resolve to the one spelt as asked. Otherwise the first
                            // case-insensitive match is used. If none matches, FirstOrDefault
                            // yields a default tuple whose name is null, which the next line turns
                            // into the not-found message.
                            sheetNameX = names.Any(s => s.name == asked) ? asked : names.FirstOrDefault(s => s.name.Equals(asked, StringComparison.OrdinalIgnoreCase)).name;
                            if (sheetNameX == null) return what + $": sheet '{sheetName}' not found. Its sheets: {list}";
                        }
                        sheet = ExcelFunctions.ImportSheet(wbDoc, sheetNameX, 0);
                        source = Path.GetFileName(filePathX) + " sheet '" + sheetNameX + "'";
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                || e is DocumentFormat.OpenXml.Packaging.OpenXmlPackageException
                || e is InvalidDataException || e is FormatException)
            {
                // Only these read and format errors become a message; any other exception goes on
                // to the caller.
                return $"{what}: {Path.GetFileName(filePathX)} could not be read as an .xlsx or .csv file ({e.Message})";
            }
            // Only reached with source set, because both branches above set it together with the
            // sheet.
            if (sheet?.Rows == null) return what + ": " + source + " could not be read";
            rows = new List<List<string>>();
            foreach (List<ImportCellObj> rowCells in sheet.Rows)
            {
                List<string> row = new List<string>();
                foreach (ImportCellObj cell in rowCells.Where(c => c.Col >= 1))
                {
                    while (row.Count < cell.Col) row.Add(String.Empty);
                    row[cell.Col - 1] = cell.ValueString ?? String.Empty;
                }
                rows.Add(row);
            }
            // A sheet whose cells are all empty counts as unreadable, so callers never get rows
            // with no text in them.
            if (!rows.Any(row => row.Any(cell => cell.Length > 0))) return what + ": " + source + " has no data";
            return null;
        }

        // What the spreadsheet calls a column: "A".."XFD", 0 if it is not one (ExcelFunctions.ColName's inverse)
        private static int ColumnNumber(string letters)
        {
            string s = letters?.Trim().ToUpperInvariant();
            // Letters only, at most three, so ColNo never sees text beyond column XFD's width.
            if (String.IsNullOrEmpty(s) || s.Length > 3 || !s.All(c => c >= 'A' && c <= 'Z')) return 0;
            int col = ExcelFunctions.ColNo(s);
            // 16384 is the column number of XFD, the last column a sheet has.
            return col >= 1 && col <= 16384 ? col : 0;
        }
        //======================================================================================
        // ApplySalesMatchFile: match the document's unmatched products through the code pairs
        // of a match file; without columns, suggest columns and match nothing through it
        //
        // IN
        // sdi: the session's sales data: its matches are added to
        // doc: the document matched to
        // rows: the file, read: one inner list a sheet row
        // source: the file as it is spelt back to the AI
        // importCodeColumn: the column of the sales file's code of a product, a column number, 0 when not given
        // spannerCodeColumn: the column of the product's product ID, UPC or match code in the document
        // automaticMatchingHappened: true when the matching was rebuilt this call: then pairs kept from an
        // earlier call are applied again
        //
        // OUT
        // the result's lines
        //======================================================================================
        private static List<string> ApplySalesMatchFile(SalesDataInterfaceObj sdi, DocumentObj doc,
            List<List<string>> rows, string source, int importCodeColumn, int spannerCodeColumn, bool automaticMatchingHappened)
        {
            List<string> lines = new List<string>();
            if (sdi?.matches == null || doc == null) return lines;
            // Null imported products are skipped, so the codes compared are only those of real
            // products.
            List<string> importIDs = sdi.ImportedProducts.Where(ip => ip != null).Select(ip => ip.ID).ToList();
            // Pairs are read only when both columns are given. Rows with a missing column only get
            // a suggestion, and nothing is matched through them.
            bool pairsGiven = rows != null && importCodeColumn > 0 && spannerCodeColumn > 0;
            if (rows != null && !pairsGiven)
            {
                ValueTuple<int, int> columns = ProductMatching.SuggestCodePairColumns(rows, importIDs, doc.Products);
                if (columns.Item1 == 0) lines.Add($"Match file {source}: no columns were given and no column holds a product code of the sales file as Spanner "
                    + "reads it (after any Check Digit, UPC13 or IRI2UPC command), so it can't be used as it stands.");
                else if (columns.Item2 == 0) lines.Add($"Match file {source}: no columns were given. Column {ExcelFunctions.ColName(columns.Item1)} holds product codes "
                    + "of the sales file, but no other column holds a product ID, UPC or match code of a product in the document, so it can't be used as it stands.");
                else
                {
                    ValueTuple<int, int, int> suggested = ProductMatching.CodePairCoverage(ProductMatching.ReadCodePairs(rows, columns.Item1, columns.Item2),
                        importIDs, doc.Products);
                    lines.Add($"Match file {source}: no columns were given, so nothing was matched through it. Suggested: ImportCodeColumn "
                        + $"'{ExcelFunctions.ColName(columns.Item1)}' and SpannerCodeColumn '{ExcelFunctions.ColName(columns.Item2)}' "
                        + $"({suggested.Item3} of its rows pair a product code of the sales file with a product in the document). Check them against the sheet, "
                        + "then call Step3_MatchProducts with both to apply.");
                }
            }
            bool pairsApplied = false;
            if (pairsGiven)
            {
                // The pairs are kept on the session so a later call that rebuilds the matching
                // applies them again without the file.
                sdi.aiMatchFilePairs = ProductMatching.ReadCodePairs(rows, importCodeColumn, spannerCodeColumn);
                sdi.aiMatchFileSource = $"{source}, import codes in column {ExcelFunctions.ColName(importCodeColumn)}, "
                    + $"Spanner codes in column {ExcelFunctions.ColName(spannerCodeColumn)}";
            }
            else if (automaticMatchingHappened && sdi.aiMatchFilePairs != null) pairsApplied = true;
            else return lines;
            ValueTuple<int, int, int> coverage = ProductMatching.CodePairCoverage(sdi.aiMatchFilePairs, importIDs, doc.Products);
            // Only unmatched products are matched here; matches made before are left as they are.
            int matched = sdi.ApplyCodePairs(sdi.matches, sdi.aiMatchFilePairs, doc);
            lines.Add($"Match file {sdi.aiMatchFileSource}{(pairsApplied ? " (from an earlier call, applied again)" : String.Empty)}: "
                + $"{sdi.aiMatchFilePairs.Count} code pair{(sdi.aiMatchFilePairs.Count == 1 ? String.Empty : "s")}; {coverage.Item1} name a product code of the sales file, "
                + $"{coverage.Item2} name a product in the document, {coverage.Item3} both. {matched} unmatched product{(matched == 1 ? String.Empty : "s")} matched "
                + "through it; products Spanner had already matched were left as they were.");
            // Only warns when there are pairs. An empty pair list already shows as 0 code pairs
            // above.
            if (sdi.aiMatchFilePairs.Count > 0 && coverage.Item1 == 0) lines.Add("None of its import codes is a product code of the sales file as Spanner reads it "
                + "(after any Check Digit, UPC13 or IRI2UPC command): check ImportCodeColumn.");
            if (sdi.aiMatchFilePairs.Count > 0 && coverage.Item2 == 0) lines.Add("None of its Spanner codes is the ID, UPC or a match code of a product in the "
                + "document: check SpannerCodeColumn.");
            return lines;
        }
        // An amount as spelt out to the AI, "" when it is not a finite number
        private static string SubsAmount(double value) => double.IsFinite(value)
            ? (Math.Abs(value) >= 100 ? value.ToString("0", CultureInfo.InvariantCulture) : value.ToString("0.###", CultureInfo.InvariantCulture))
            : String.Empty;
        // share (0..1) as spelt out to the AI: "54%" - "" when it is not to be had
        private static string SubsPercent(double share) => double.IsFinite(share) ? (share * 100d).ToString("0", CultureInfo.InvariantCulture) + "%" : String.Empty;
        // "1 pack" / "14 packs"
        private static string SubsCount(int count, string one, string many = null) => $"{count} {(count == 1 ? one : many ?? one + "s")}";
        // What the document's substitute data sets are called, as the answer of an error says
        private static string SubsSets(DocumentObj doc) => doc.Substitutes.Count == 0 ? "The document has no substitute data sets yet." :
            "The document's substitute data sets: " + String.Join(", ", from s in doc.Substitutes select "'" + s + "'") + ".";
        //======================================================================================
        // SubstituteDataSet: the data set asked for; none asked picks the only one, a name
        // differing only in case picks the document's spelling
        //
        // OUT
        // name: the data set to work on as the document spells it
        // indx: its index into doc.Substitutes, -1 if there is none of that name
        // returns a message when no name was given and there is not exactly one data set, else null
        //======================================================================================
        private static string SubstituteDataSet(DocumentObj doc, string asked, out string name, out int indx)
        {
            name = asked?.Trim();
            indx = -1;
            if (String.IsNullOrEmpty(name))
            {
                // Zero or several data sets cannot be chosen between, so the caller is told which
                // exist.
                if (doc.Substitutes.Count != 1) return "Name the substitute data set in DataSetName. " + SubsSets(doc);
                name = doc.Substitutes[0]; indx = 0;
                return null;
            }
            // An exact spelling wins over a case-insensitive one when both exist.
            indx = doc.Substitutes.IndexOf(name);
            if (indx < 0)
            {
                string spelt = name;
                string other = doc.Substitutes.FirstOrDefault(s => s.Equals(spelt, StringComparison.OrdinalIgnoreCase));
                // The document's spelling replaces the asked one, so later lookups by name find
                // it.
                if (other != null) { name = other; indx = doc.Substitutes.IndexOf(other); }
            }
            // A name not in the document still returns null, with indx -1 and name as asked
            // (trimmed). Callers tell a new data set from an existing one by indx.
            return null;
        }
    }
}
