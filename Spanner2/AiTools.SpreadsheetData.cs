/*
 * These are AI tool handlers on the partial AiTools class. Each takes JSON arguments and returns a
 * plain-text reply, and any exception comes back as its message. SuggestProductImages checks the
 * pack and face, removes duplicate candidate pictures and keeps up to 12 https ones, and asks for
 * web permission. It then finds the product on the UI dispatcher and opens the images window
 * there, waits up to 20 seconds for the loads, and summarises their outcome. GetSpreadsheetData
 * opens a CSV file or a read-only workbook and either lists its sheets or reads the chosen sheets
 * through a deferred reader. SheetData turns each sheet into tab-separated lines, and
 * SheetUniqueValues lists the distinct values in the rows and columns asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using DocumentFormat.OpenXml.Packaging;

namespace Spanner2 {
    public static partial class AiTools {
        // Opens the Product Images window for a product, with the pictures the web searches found,
        // for the user to choose from, and reports how those pictures loaded.
        public static string SuggestProductImages(JsonElement arguments) {
            // Any exception below, including one thrown inside the dispatcher calls, is returned
            // as its message instead of being thrown.
            try {
                // A null deserialised request is caught by the ?. check on the next line.
                AiDataTransferModels.SuggestProductImagesRequest request =
                    JsonSerializer.Deserialize<AiDataTransferModels.SuggestProductImagesRequest>(arguments,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (string.IsNullOrWhiteSpace(request?.ProductID))
                    return "Give the ProductID of a product in the selected document.";

                // A blank Pack or Face falls back to Unit and Front.
                string pack = string.IsNullOrWhiteSpace(request.Pack) ? "Unit" : request.Pack.Trim();
                string face = string.IsNullOrWhiteSpace(request.Face) ? "Front" : request.Face.Trim();
                // A null key is the only test of whether this pack and face pair is valid.
                if (ProductImageFunctions.ImageKey(pack, face) == null)
                    return "Not opened: Pack must be Unit, Tray, Case or Other, and Face Front, Left, Right, Top, Bottom or Back.";
                // Swaps the caller's casing for the entry as spelled in Packs and Faces, so "tray"
                // becomes whatever casing that list holds.
                pack = ProductImageFunctions.Packs.First(p => p.Equals(pack, StringComparison.OrdinalIgnoreCase));
                face = ProductImageFunctions.Faces.First(f => f.Equals(face, StringComparison.OrdinalIgnoreCase));

                var candidates = (request.Candidates ?? new List<AiDataTransferModels.ImageCandidateRequest>())
                                                    .Where(c => !string.IsNullOrWhiteSpace(c?.Url))
                                                    .GroupBy(c => c.Url.Trim())
                                                    .Select(g => g.First()).ToList();
                // Only https addresses are read: an http picture is skipped.
                var notHttps = candidates.Where(c => !c.Url.Trim().StartsWith("https://",
                            StringComparison.OrdinalIgnoreCase)).Select(c => c.Url).ToList();
                // Only https candidates are kept, and at most the first 12 of them.
                var usable = candidates.Except(candidates.Where(c => notHttps.Contains(c.Url)))
                                             .Take(12).ToList();
                // Counts https candidates past the cap: 15 candidates with 1 http leaves 14 https,
                // so over is 2.
                int over = Math.Max(0, candidates.Count - notHttps.Count - 12);
                // Permission is only checked when pictures would actually be fetched from the web.
                if (usable.Count > 0) {                // pass none and the user searches their own browser
                    string web = AiPermissionRefusal(AiPermission.WebSearch,
                        "Spanner reading pictures from web addresses",
                        " Call it again without Candidates to open the window for the user to search in their browser and paste or drop pictures in.");
                    if (web != null) return web;
                }

                // These are set inside the dispatcher lambda and read after Invoke returns, which
                // works because Invoke runs the lambda to completion first.
                string problem = null;
                ProductImageSuggestion suggestion = null;
                var loads = new List<Task>();
                Application.Current.Dispatcher.Invoke(() => {
                    DocumentObj document = AiDataTransferModels.SpannerApp.SelectedDocument;
                    if (document == null) { problem = "No open documents"; return; }
                    // The product ID is matched trimmed and case-insensitively.
                    ProductObj product = document.Products.FirstOrDefault(pr =>
                        string.Equals(pr.ID, request.ProductID.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (product == null) {
                        problem = "Not opened: " + request.ProductID + " isn't a product in the selected document.";
                        return;
                    }
                    // The window is refused for a pack that has no dimensions on this product.
                    if (!ProductImageFunctions.PacksWithDimensions(product).Contains(pack)) {
                        problem = $"Not opened: {product.ID} has no {pack} dimensions, so it can't show a {pack} image.";
                        return;
                    }
                    List<ImageCandidate> all = usable.Select(c => new ImageCandidate {
                        Url = c.Url.Trim(), PageUrl = c.PageUrl, Site = c.Site, Note = c.Note
                    }).ToList();
                    (suggestion, loads) = ProductImageSuggestionsWindow.Suggest(product, all, pack, face);
                });
                if (problem != null) return problem;
                // When this runs on the UI thread the loads are not waited for, so the summary may
                // report some as still loading.
                if (loads.Count > 0 && !Application.Current.Dispatcher.CheckAccess()) {
                    // Waits at most 20 seconds. A faulted load's AggregateException is ignored,
                    // because each candidate's Status and Problem report the failure.
                    try { Task.WaitAll(loads.ToArray(), TimeSpan.FromSeconds(20)); } catch (AggregateException) { }
                }
                // The summary is built back on the UI thread, where the suggestion's candidates
                // live.
                return Application.Current.Dispatcher.Invoke(() => {
                    ProductObj p = suggestion.Product;
                    var lines = new List<string> {
                        $"Opened Spanner's Product Images window for {p.ID} '{p.Name}', saving as {pack} {face}."
                    };
                    // Only candidates whose Url matches one passed in here are reported, even if
                    // suggestion.All holds others.
                    var all = suggestion.All.Where(c => usable.Any(u => u.Url.Trim() == c.Url)).ToList();
                    if (all.Count == 0)
                        lines.Add("No pictures were given: the user can search in their browser from the window" +
                                    " (Search Net) and paste or drop a picture in.");
                    else {
                        var loaded = all.Where(c => c.Status == "Loaded").ToList();
                        // A loaded picture with a PageTitle is counted as read from its product
                        // page.
                        int read = loaded.Count(c => c.PageTitle != null);
                        lines.Add($"{loaded.Count} of {all.Count} pictures loaded{(read > 0 ? $" ({read} read from product pages)" : string.Empty)}.");
                        int barcode = loaded.Count(c => c.BarcodeMatch);
                        if (barcode > 0) lines.Add($"{barcode} came from pages giving the product's barcode.");
                        // Only a ShapeMatch of false counts as a mismatch.
                        int odd = loaded.Count(c => c.ShapeMatch == false);
                        if (odd > 0) lines.Add($"{odd} don't fit the {face.ToLower()}'s shape, so may show another face, a multipack or a lifestyle shot.");
                        var failed = all.Where(c => c.Status == "Failed").ToList();
                        if (failed.Count > 0)
                            lines.Add("Not loaded: " + string.Join("; ", failed.Select(c => c.Url + " (" + c.Problem + ")")));
                        int stillLoading = all.Count(c => c.Status == "Loading");
                        if (stillLoading > 0) lines.Add($"{stillLoading} still loading.");
                    }
                    if (notHttps.Count > 0)
                        lines.Add("Skipped, as only https addresses are read: " + string.Join(", ", notHttps));
                    if (over > 0)
                        lines.Add($"Skipped {over} beyond the first 12.");
                    // Tells the caller that nothing is saved until the user acts in the window.
                    lines.Add("The user chooses in Spanner: Select uses a picture as it is, Select, Edit, Save clears its background, trims and resizes it, and both then offer the files the image search methods load. Nothing changes until they do; DiagnoseProductImages shows the result afterwards.");
                    return string.Join("\n", lines);
                });
            } catch (Exception e) {
                return e.Message;
            }
        }

        // A face ending in a number 1-6 is named by the face that number stands for: "Left2" -> "Left right".
        static string FaceName(string face) {
            int n;
            // The name comes back unchanged when it is one character long or its last character is
            // not a digit from 1 to 6, so "Top" and "Side7" stay as they are.
            if (face.Length <= 1 || !int.TryParse(face.Substring(face.Length - 1), out n) || n < 1 || n > 6)
                return face;
            // Digits 1 to 6 map to these faces in this order, so 3 gives "top".
            string[] order = { "front", "right", "top", "bottom", "left", "back" };
            return face.Substring(0, face.Length - 1) + " " + order[n - 1];
        }

        static bool IsImageFileName(string name) {
            // A name with no extension gives an empty ext and so fails both tests.
            string ext = Path.GetExtension(name).TrimStart('.');
            // An all-digit extension such as "photo.123" counts as an image. Otherwise the
            // extension is checked case-insensitively against the list.
            return (ext.Length > 0 && ext.All(char.IsDigit))
                || new[] { "jpg", "jpeg", "gif", "bmp", "tiff", "png", "webp", "avif", "jfif", "tif" }
                .Contains(ext.ToLowerInvariant());
        }

        [RequiresFileRead]
        public static string GetSpreadsheetData(JsonElement arguments) {
            // Declared outside the try so the finally block can dispose it on every path.
            SpreadsheetDocument workbook = null;
            try {
                AiDataTransferModels.GetSpreadsheetDataRequest request =
                    JsonSerializer.Deserialize<AiDataTransferModels.GetSpreadsheetDataRequest>(arguments,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                string fileName = request?.FilePath;
                if (string.IsNullOrEmpty(fileName)) return "FilePath not found";
                // '<prompt>' is the file PromptUserForFile last picked
                if (fileName.Equals("<prompt>", StringComparison.OrdinalIgnoreCase)
                        && string.IsNullOrEmpty(AiDataTransferModels.SpannerApp.filePromptResult)) return NoPromptedFile;
                // '<prompt>' becomes the last prompted path. Any other path goes through
                // FilePathSubstitutions before the existence check.
                if (fileName.Equals("<prompt>", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(AiDataTransferModels.SpannerApp.filePromptResult))
                    fileName = AiDataTransferModels.SpannerApp.filePromptResult;
                else fileName = SpannerFunctions.FilePathSubstitutions(fileName);
                if (!File.Exists(fileName)) return fileName + " does not exist/not found";
                // Spaces and case are ignored, so "Unique Values" becomes "uniquevalues". A
                // missing type means Data.
                string requestType = (request.RequestType ?? "Data").Replace(" ", string.Empty).ToLowerInvariant();
                if (requestType is not ("sheets" or "data" or "uniquevalues"))
                    return "RequestType '" + request.RequestType + "' not recognised; use Sheets, Data or UniqueValues";

                // a CSV file is read as one sheet named 'csv'
                bool csv = string.Equals(Path.GetExtension(fileName), ".csv", StringComparison.OrdinalIgnoreCase);
                // Row and column limits only apply to Data requests, and a negative or missing
                // limit becomes 0.
                int maxRows = requestType == "data" ? Math.Max(0, request.MaxRows ?? 0) : 0;   // 0 = read it all
                int maxCols = requestType == "data" ? Math.Max(0, request.MaxColumns ?? 0) : 0;
                // the chosen sheets are only read on demand, so a big workbook isn't loaded all at once
                List<(string Name, bool Hidden)> sheets;
                Func<string, ImportSheetObj> readSheet;
                if (csv) {
                    sheets = new List<(string, bool)> { ("csv", false) };
                    readSheet = _ => CsvSheet(fileName, maxRows, maxCols);
                } else {
                    workbook = SpreadsheetDocument.Open(fileName, false);   // read-only
                    // Item1 is the sheet name and Item2 whether it is hidden.
                    sheets = ExcelFunctions.SheetNamesWithHidden(workbook).Select(s => (s.Item1, s.Item2)).ToList();
                    readSheet = name => ExcelFunctions.ImportSheet(workbook, name, 0, maxRows, maxCols);
                }
                // A Sheets request returns here, before any sheet is read.
                if (requestType == "sheets")
                    return csv ? "A CSV file has one sheet, read as 'csv'."
                        : string.Join("\n", sheets.Select(s => s.Name + (s.Hidden ? " (hidden)" : string.Empty)));

                List<string> wanted = (request.SheetNames ?? new List<string>())
                    .Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
                List<string> sheetNames;
                // Every sheet is read for a CSV file, for "*", or for a Data request that names no
                // sheets.
                if (csv || wanted.Contains("*") || (wanted.Count == 0 && requestType == "data"))
                    sheetNames = sheets.Select(s => s.Name).ToList();
                else if (wanted.Count > 0)
                    sheetNames = wanted;                                      // may not all exist: handled below
                else {                                                        // [] for uniquevalues: first visible sheet
                    // On an empty list FirstOrDefault gives a default tuple whose Name is null, so
                    // the list below stays empty.
                    string first = sheets.FirstOrDefault(s => !s.Hidden).Name ?? sheets.FirstOrDefault().Name;
                    sheetNames = first != null ? new List<string> { first } : new List<string>();
                }
                if (sheetNames.Count == 0) return "No sheets found in file";
                // Fails only when none of the requested names exists. If some do, the missing ones
                // are reported one by one in the loop.
                if (!sheetNames.Intersect(sheets.Select(s => s.Name)).Any())
                    return "No matching sheet names found in file. Its sheets: " + string.Join(", ",
                        sheets.Select(s => s.Name + (s.Hidden ? " (hidden)" : string.Empty)));

                var blocks = new List<string>();
                foreach (string sheetName in sheetNames) {
                    // Two blank lines separate the output of one sheet from the next.
                    if (blocks.Count > 0) { blocks.Add(string.Empty); blocks.Add(string.Empty); }
                    if (!sheets.Any(s => s.Name == sheetName)) { blocks.Add(sheetName + " not found in file"); continue; }
                    ImportSheetObj sheet = readSheet(sheetName);
                    if (sheet?.Rows == null) { blocks.Add(sheetName + " could not be read"); continue; }
                    if (requestType == "data")
                        blocks.AddRange(SheetData(sheetName, sheet, request.Rounding ?? -1));
                    else blocks.AddRange(SheetUniqueValues(sheetName, sheet, request.RowOrColumnIDs ?? new List<string>()));
                }
                return string.Join("\n", blocks);
            } catch (Exception e) {
                return e.Message;
            } finally {
                // The workbook is null for a CSV file. A failure while disposing is ignored so it
                // can't replace the reply.
                try { workbook?.Dispose(); } catch { }
            }
        }

        static List<string> SheetData(string sheetName, ImportSheetObj sheet, int rounding) {
            // Rows that are all empty count as no data, and this check also makes the Max below
            // safe.
            if (!sheet.Rows.Any(r => r.Count > 0)) return new List<string> { sheetName + " has no data" };
            // The cells' ValueString values are changed in place. Parsing uses the invariant
            // culture without thousands separators, so "1,234" is left as text.
            if (rounding >= 0)                                            // values as shown, rounded for display
                foreach (ImportCellObj cell in sheet.Rows.SelectMany(r => r))
                    if (!string.IsNullOrEmpty(cell.ValueString)
                            && decimal.TryParse(cell.ValueString, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands,
                                System.Globalization.CultureInfo.InvariantCulture, out decimal n))
                        cell.ValueString = SpannerFunctions.RoundAndTrim(n, rounding);
            var data = new List<string> { sheetName };                    // first line is the sheet's name
            // The header is a tab and then one column letter per position up to the longest row's
            // cell count, so a 3-cell longest row gives A, B and C.
            data.Add("\t" + string.Join("\t", Enumerable.Range(1,
                                               sheet.Rows.Max(r => r.Count)).Select(i => ExcelFunctions.ColName(i))));
            // Empty rows are skipped. Each line begins with the row number taken from its first
            // cell, followed by the values in list order.
            data.AddRange(sheet.Rows.Where(r => r.Count > 0).Select(r =>
                r[0].Row + "\t" + string.Join("\t", r.Select(c => TsvCell(c.ValueString)))));
            return data;
        }

        // a cell value on one line: tabs and line breaks are flattened so the columns and rows line up
        static string TsvCell(string value) => string.IsNullOrEmpty(value) ? value
            : value.Replace("\t", " ").Replace("\r\n", "\\n").Replace("\r", "\\n").Replace("\n", "\\n");

        // values are listed in the order they first appear on the sheet
        static List<string> SheetUniqueValues(string sheetName, ImportSheetObj sheet, List<string> rowOrColumnIDs) {
            var data = new List<string> { "Unique values in " + sheetName };
            if (rowOrColumnIDs.Count == 0) {
                data.Add("No RowOrColumnIDs given: list row numbers and/or column letters.");
                return data;
            }
            // Empty cells are dropped first, so they never appear as a unique value.
            List<ImportCellObj> cells = sheet.Rows.SelectMany(r => r).Where(c => !string.IsNullOrEmpty(c.ValueString)).ToList();
            foreach (string id in rowOrColumnIDs.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.Trim())) {
                // An ID that parses as an integer is a row number. Anything else is read as column
                // letters.
                bool isRow = int.TryParse(id, out int row);
                int col = isRow ? 0 : ExcelFunctions.ColNo(id);
                // 16384 is Excel's column limit, so letters that map past it, or to nothing, are
                // rejected.
                if (!isRow && (col <= 0 || col > 16384)) { data.Add("Column " + id + " not possible."); continue; }
                // Values are flattened by TsvCell before Distinct, so a value with \r\n and one
                // with \n count as one.
                List<string> values = cells.Where(c => isRow ? c.Row == row : c.Col == col)
                    .Select(c => TsvCell(c.ValueString)).Distinct().ToList();
                string what = isRow ? "Row" : "Column";
                data.Add(values.Count == 0 ? what + " " + id + " has no data."
                    : what + " " + id + " Unique Values:\t" + string.Join("\t", values));
            }
            return data;
        }

        static ImportSheetObj CsvSheet(string fileName, int maxRows, int maxCols) {
            var sheet = new ImportSheetObj { SheetName = "csv", Rows = new List<List<ImportCellObj>>() };
            int rowNo = 0;
            // Lines are read lazily, so reading stops once maxRows lines are done.
            foreach (string line in File.ReadLines(fileName)) {     // maxRows, if given, stops it early
                if (maxRows > 0 && rowNo >= maxRows) break;
                rowNo++;
                var cells = new List<ImportCellObj>();
                bool quoted = false;
                int start = 0;
                // The loop runs one past the end so the last field is emitted, and an empty line
                // gives one empty cell.
                for (int i = 0; i <= line.Length; i++) {
                    // Every quote flips the state, so a doubled quote flips it twice and leaves it
                    // as it was.
                    if (i < line.Length && line[i] == '"') quoted = !quoted;
                    // For example, a,"b,c",d splits into a, b,c and d.
                    if (i < line.Length && (line[i] != ',' || quoted)) continue;   // a quoted comma is text
                    string value = line.Substring(start, i - start);
                    // Only a field that both starts and ends with a quote has the outer quotes
                    // removed.
                    if (value.Length > 1 && value[0] == '"' && value[^1] == '"')
                        value = value[1..^1];                                      // a quoted field is unquoted
                    // A doubled quote becomes a single quote. Each row keeps only as many cells as
                    // its line has.
                    cells.Add(new ImportCellObj(rowNo, cells.Count + 1, value.Replace("\"\"", "\"")));  // columns may be ragged
                    start = i + 1;
                }
                // maxCols trims each row after the whole line has been parsed.
                sheet.Rows.Add(maxCols > 0 ? cells.Take(maxCols).ToList() : cells);
            }
            return sheet;
        }
    }
}
