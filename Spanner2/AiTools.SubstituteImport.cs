/*
 * Imports substitute data from a spreadsheet, or only applies product matches to a substitute data
 * set the document already holds, and returns a report. Each call builds a newline-joined report,
 * except that bad arguments end it early with a single message. The request is checked first, then
 * each area is read once per file and sheet, and the product codes found are matched in one pass:
 * product ID, UPC, match codes and match-file pairs come first, then the ProductMatches overwrite
 * them. The transfers, total/lost and match updates are applied in that order as undoable doings
 * through AddAndDo, unless Preview is set. The later steps use the set's index, which is refreshed
 * after the transfers create the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Spanner2;

public static partial class AiTools
{
    /// <summary>
    /// Brings substitute data into a substitute data set of the document: a transfers file (one row
    /// for each product and substitute), a file of total and lost demand per product, or both. The
    /// product codes are matched to the document's products by product ID, UPC or the products' match
    /// codes, with a product match file filling in codes, and the ProductMatches list, which wins.
    /// </summary>
    [RequiresUIThread]
    public static string ImportSubstituteData(JsonElement arguments, string callID = "")
    {
        // Report lines gather here and are joined at the end, so lines added before an exception
        // stay in front of the error line.
        var result = new List<string>();

        // Doings already passed to AddAndDo stay applied when a later step throws; the catch below
        // only adds the message to the report.
        try
        {
            var doc = AiDataTransferModels.SpannerApp.SelectedDocument;
            if (doc == null) return "Can't import substitute data, there is no open document.";

            // Property names bind whatever their case. A JSON value of the wrong shape throws and
            // ends in the catch below.
            var request = JsonSerializer.Deserialize<AiDataTransferModels.ImportSubstituteDataRequest>(arguments, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (request == null) return "No parameters supplied.";

            bool hasFile = !string.IsNullOrWhiteSpace(request.FilePath);
            bool preview = request.Preview;

            // A file with no column description has nothing to read.
            if (hasFile && request.Transfers is null && request.TotalLost is null)
                return "FilePath is given, but neither Transfers nor TotalLost says which columns to read. Look at the file with GetSpreadsheetData and read GetGuide 'Substitute Data' first.";
            // Column descriptions without a file are refused. With none of the three given, the
            // call runs in matches-only mode.
            if (!hasFile && (request.Transfers is not null || request.TotalLost is not null))
                return "Transfers and TotalLost are read from a file: give its FilePath. Leave all three out to only apply matches to what the data set already holds.";

            // A missing or blank Mode means Update, and the case is ignored. The name is
            // normalised to its exact spelling because later code compares it with "Overwrite" and
            // passes it on.
            string mode = (request.Mode ?? "Update").Trim();
            if (mode.Length == 0 || mode.Equals("Update", StringComparison.OrdinalIgnoreCase))
                mode = "Update";
            else if (mode.Equals("Overwrite", StringComparison.OrdinalIgnoreCase))
                mode = "Overwrite";
            else
                return $"Mode '{request.Mode}' is not 'Update' or 'Overwrite'.";

            // This gives the set's canonical name and its index in doc.Substitutes. An index below
            // zero is used as "no such set yet", and the set is then created.
            string? setError = SubstituteDataSet(doc, request.DataSetName, out string canonical, out int existing);
            if (setError is not null)
                return hasFile && doc.Substitutes.Count == 0 ? "Give the new substitute data set a name in DataSetName." : setError;
            // Matches-only work needs a set that already exists.
            if (existing < 0 && !hasFile)
                return $"The document has no substitute data set '{canonical}', so there is nothing to match. {SubsSets(doc)}";
            // A new set can only be created by a Transfers import. TotalLost alone is refused for
            // a name that has no set.
            if (existing < 0 && request.Transfers is null)
                return $"TotalLost goes into a data set that already has substitutes, and the document has no set '{canonical}': import Transfers first, or in the same call. {SubsSets(doc)}";

            // This is kept now because existing is reassigned once the transfers import adds the
            // set.
            bool creating = existing < 0;
            // Permission is asked only when some file will be read. A non-null refusal message is
            // returned as it stands.
            if ((hasFile || request.ProductMatchFile is not null) && AiPermissionRefusal(AiPermission.ReadFiles, "importing substitute data from a file", "") is { } fileRefusal)
                return fileRefusal;

            // The same pattern reads the codes of every file and every code a product is matched by.
            Regex? codePattern = null;
            if (!string.IsNullOrWhiteSpace(request.CodePattern))
            {
                // Each match with this pattern is limited to 200 ms. An invalid pattern raises
                // ArgumentException and is reported here, before any file is opened.
                try { codePattern = new Regex(request.CodePattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)); }
                catch (ArgumentException ex) { return $"CodePattern is not a valid regular expression: {ex.Message}"; }
            }

            // The key is compared without regard to case, so Transfers and TotalLost on the same
            // sheet share one read and one rows list.
            var sheetsRead = new Dictionary<string, (List<List<string>> rows, string resolved)>(StringComparer.OrdinalIgnoreCase); // the file is read once, whatever number of areas come out of it

            // Reads the sheet an area is on from the request's file, once for each path and sheet; null, or why it can't be read.
            string? ReadArea(string what, string? sheetName, out List<List<string>> rows, out string resolved)
            {
                // For example, the path "data.xlsx" and the sheet "Sheet1" give the key
                // "data.xlsx|Sheet1". A null, empty or blank sheet name gives a key ending in "|".
                string key = request.FilePath!.Trim() + "|" + (sheetName ?? string.Empty).Trim();
                if (sheetsRead.TryGetValue(key, out var read))
                {
                    (rows, resolved) = read;
                    return null;
                }
                // Only a successful read is cached. A failure is returned, and the caller stops
                // the whole import with it.
                string? why = ReadSheetRows(what, request.FilePath, sheetName, out rows, out resolved);
                if (why is null)
                    sheetsRead[key] = (rows, resolved);
                return why;
            }

            // The transfers area (transfers between the single products in it, one row for each product
            // and substitute).
            List<SubstituteImport.TransferRow>? transfers = null;
            string? transfersFile = null;

            if (request.Transfers is not null)
            {
                AiDataTransferModels.SubstituteTransferColumns transferCols = request.Transfers;
                // ColumnNumber gives 0 for text that is not a column letter, and 0 is treated as
                // invalid throughout.
                int productCode = ColumnNumber(transferCols.ProductCodeColumn);
                if (productCode == 0)
                    return $"Transfers.ProductCodeColumn '{transferCols.ProductCodeColumn}' is not an Excel column letter such as 'A'.";
                // A description column is optional. Zero stands for not given.
                int productDescription = 0;
                if (!string.IsNullOrWhiteSpace(transferCols.ProductDescriptionColumn))
                    if ((productDescription = ColumnNumber(transferCols.ProductDescriptionColumn)) == 0)
                        return $"Transfers.ProductDescriptionColumn '{transferCols.ProductDescriptionColumn}' is not an Excel column letter.";
                // At least one substitute group is needed. A file with one row per product and
                // substitute has exactly one group.
                if (transferCols.Substitutes is null || transferCols.Substitutes.Count == 0)
                    return "Transfers.Substitutes is empty: list each substitute's CodeColumn and AmountColumns (one entry for a file with one row for each product and substitute).";

                var substitutes = new List<SubstituteImport.SubstituteColumns>();
                // Groups are checked in order, and the first bad one stops the call with its index
                // in the message, e.g. "Transfers.Substitutes[1].CodeColumn".
                for (int group = 0; group < transferCols.Substitutes.Count; group++)
                {
                    AiDataTransferModels.SubstituteColumnGroup g = transferCols.Substitutes[group];
                    string where = $"Transfers.Substitutes[{group}]";
                    if (g is null) return $"{where} is empty.";

                    var cols = new SubstituteImport.SubstituteColumns { CodeColumn = ColumnNumber(g.CodeColumn) };
                    if (cols.CodeColumn == 0)
                        return $"{where}.CodeColumn '{g.CodeColumn}' is not an Excel column letter.";
                    // A group needs at least one amount column. Each one is checked and kept in
                    // the order given.
                    if (g.AmountColumns is null || g.AmountColumns.Count == 0)
                        return $"{where}.AmountColumns is empty: give the column that holds the amount, or the columns to multiply together.";
                    foreach (string amountColumn in g.AmountColumns)
                    {
                        int column = ColumnNumber(amountColumn);
                        if (column == 0) return $"{where}.AmountColumns: '{amountColumn}' is not an Excel column letter.";
                        cols.AmountColumns.Add(column);
                    }
                    // The description column of a group is optional and is checked only when
                    // given.
                    if (!string.IsNullOrWhiteSpace(g.DescriptionColumn))
                        if ((cols.DescriptionColumn = ColumnNumber(g.DescriptionColumn)) == 0)
                            return $"{where}.DescriptionColumn '{g.DescriptionColumn}' is not an Excel column letter.";

                    substitutes.Add(cols);
                }

                // The file is read only after every column of the area has been checked.
                string? why = ReadArea("Transfers", transferCols.SheetName, out List<List<string>> rows, out transfersFile);
                if (why is not null) return why;

                // The rows are parsed with the columns checked above and with the optional
                // CodePattern.
                transfers = SubstituteImport.ReadTransferRows(rows, productCode, productDescription, substitutes, codePattern);
                // An empty result means the columns or the sheet were wrong, and nothing is
                // changed.
                if (transfers.Count == 0) return $"Transfers: no row of {transfersFile} has a product code in column {ExcelFunctions.ColName(productCode)} with a substitute code and amounts above zero in the columns given. Check them with GetSpreadsheetData.";
            }

            // The lost demand area (each product's total sales and/or its lost demand).
            List<SubstituteImport.TotalLostRow>? totalLost = null;
            string? lostFile = null;
            bool isTotal = false, isLost = false;

            if (request.TotalLost is not null)
            {
                AiDataTransferModels.SubstituteTotalLostColumns demandCols = request.TotalLost;
                int productCode = ColumnNumber(demandCols.ProductCodeColumn);
                if (productCode == 0)
                    return $"TotalLost.ProductCodeColumn '{demandCols.ProductCodeColumn}' is not an Excel column letter such as 'A'.";
                // The increment is the total column and the decrement the lost column. Zero means
                // the column was not given.
                int increment = 0, decrement = 0, productDescription = 0;
                if (!string.IsNullOrWhiteSpace(demandCols.TotalColumn))
                    if ((increment = ColumnNumber(demandCols.TotalColumn)) == 0)
                        return $"TotalLost.TotalColumn '{demandCols.TotalColumn}' is not an Excel column letter.";
                if (!string.IsNullOrWhiteSpace(demandCols.LostColumn))
                    if ((decrement = ColumnNumber(demandCols.LostColumn)) == 0)
                        return $"TotalLost.LostColumn '{demandCols.LostColumn}' is not an Excel column letter.";
                if (!string.IsNullOrWhiteSpace(demandCols.ProductDescriptionColumn))
                    if ((productDescription = ColumnNumber(demandCols.ProductDescriptionColumn)) == 0)
                        return $"TotalLost.ProductDescriptionColumn '{demandCols.ProductDescriptionColumn}' is not an Excel column letter.";
                // These flags choose which demand is imported and which is worked out from the
                // transfers; see the text built for the report below.
                isTotal = increment > 0;
                isLost = decrement > 0;
                if (!isTotal && !isLost) return "TotalLost needs TotalColumn, LostColumn or both.";

                // When this is the same file and sheet as Transfers, the cached rows are used.
                string? why = ReadArea("TotalLost", demandCols.SheetName, out List<List<string>> rows, out lostFile);
                if (why is not null) return why;

                totalLost = SubstituteImport.ReadTotalLostRows(rows, productCode, productDescription, increment, decrement, codePattern);
                // The message uses "columns" only when both columns were given.
                if (totalLost.Count == 0) return $"TotalLost: no row of {lostFile} has a product code in column {ExcelFunctions.ColName(productCode)} with a number in the column{(isTotal & isLost ? "s" : string.Empty)} given (a product on more than one row is left out). Check them with GetSpreadsheetData.";
            }

            // The matches: a match file, then the model's own.
            List<List<string>>? matchFileRows = null;
            string? matchFile = null;
            // A zero column means the match file named none. Pairs are read only with an import
            // column, and otherwise columns are suggested in the report.
            int matchImportCode = 0, matchSpannerCode = 0;
            if (request.ProductMatchFile is not null)
            {
                // Any error returned from reading the match file stops the call before anything is
                // applied.
                string? why = ReadMatchFile(request.ProductMatchFile, out matchFileRows, out matchFile, out matchImportCode, out matchSpannerCode);
                if (why is not null) return why;
            }

            // The product codes the files hold.
            List<SubstituteImport.ExternalProduct> external = transfers is null ? new() : SubstituteImport.ExternalProducts(transfers);

            if (totalLost is not null)
            {
                // HashSet.Add returns false for a code already listed, so each total/lost product
                // is appended once and only when the transfers did not already list it.
                var listed = external.Select(p => p.ID).ToHashSet();
                external.AddRange(totalLost.Where(row => listed.Add(row.ProductID)).Select(row => new SubstituteImport.ExternalProduct { ID = row.ProductID, Description = row.Description }));
            }

            // fileCodes keeps the order of external, which decides the order of the lists in the
            // report.
            var fileCodes = external.Select(p => p.ID).ToList();
            // For a new set there are no held codes. For an existing one, its codes without a
            // product are searched too, so the same pass can point them at products.
            var setCodes = existing >= 0 ? SubstituteImport.UnmatchedCodes(doc, existing).Select(unmatched => unmatched.Code).ToList() : new List<string>();
            // Distinct keeps one copy of a code that is both in the file and held by the set.
            var searched = fileCodes.Concat(setCodes).Distinct().ToList();

            // Whose code they are: the product's own ID, UPC or match code, then the codes the match
            // file gave.
            List<ProductMatching.CodePair>? matchPairs = null;
            if (matchFileRows is not null && matchImportCode > 0)
                matchPairs = ProductMatching.ReadCodePairs(matchFileRows, matchImportCode, matchSpannerCode);

            // found maps each matched code to its product, with By telling how it was matched.
            // Unmatched codes are absent.
            var found = ProductMatching.MatchCodes(searched, doc.Products, matchPairs);

            // The ProductMatches are direct: the product code of the substitute data to the Spanner
            // product code it is that product by. Nothing is kept for a code it names that the
            // data has no row for.
            var unknownProducts = new List<string>();
            var unknownCodes = new List<string>();
            int directMatches = 0;

            if (request.ProductMatches is not null && request.ProductMatches.Count > 0)
            {
                // All Spanner codes are resolved in one call. The lookup below uses the same
                // trimmed text, and null or blank entries are left out.
                Dictionary<string, ProductMatching.ProductMatch> direct = ProductMatching.MatchCodes(request.ProductMatches.Where(m => !string.IsNullOrWhiteSpace(m?.SpannerCode)).Select(m => m.SpannerCode.Trim()), doc.Products);
                var theirs = searched.ToHashSet();
                // This maps each Pad14 form to the first searched code with that form, so an
                // import code that differs from the file's code only in padding still finds it.
                var theirsPadded = new Dictionary<string, string>();
                foreach (string code in searched) theirsPadded.TryAdd(ProductCodes.Pad14(code), code);

                foreach (AiDataTransferModels.SubstituteProductMatch given in request.ProductMatches)
                {
                    string? fileCode = given?.ImportCode?.Trim();
                    string? productCode = given?.SpannerCode?.Trim();
                    // An entry with a blank side is skipped without a note, but it still counts in
                    // the total shown in the report.
                    if (string.IsNullOrEmpty(fileCode) || string.IsNullOrEmpty(productCode)) continue;
                    if (!direct.TryGetValue(productCode, out ProductMatching.ProductMatch match))
                    {
                        unknownProducts.Add(productCode);
                        continue;
                    }
                    // An exact code is tried first, then the padded form.
                    string? hit = theirs.Contains(fileCode) ? fileCode : theirsPadded.TryGetValue(ProductCodes.Pad14(fileCode), out string original) ? original : null;
                    if (hit is null)
                    {
                        unknownCodes.Add(fileCode);
                        continue;
                    }
                    // A given match overwrites whatever the automatic matching found. When two
                    // entries name the same code, the later one wins, and both count in
                    // directMatches.
                    found[hit] = new ProductMatching.ProductMatch { Product = match.Product, By = "Given", Via = productCode };
                    directMatches++;
                }
            }

            // The report: what was read, what each set of them matched to, and what is still not.
            string destination = creating ? "new" : !hasFile ? "matches only" : mode == "Overwrite" ? "overwrite" : "update";
            result.Add($"{(preview ? "Preview: nothing has been changed. " : string.Empty)}Substitute data set '{canonical}' ({destination}).");
            if (transfers is not null)
                result.Add($"Transfers read from {transfersFile}: {SubsCount(transfers.Count, "product and substitute pair")} for {SubsCount(transfers.Select(row => row.ProductID).Distinct().Count(), "product")}.");
            if (totalLost is not null)
                result.Add($"{(isTotal & isLost ? "Total and lost" : isTotal ? "Total" : "Lost")} demand read from {lostFile}: {SubsCount(totalLost.Count, "product")}.");

            if (hasFile)
            {
                // Only file codes are counted here, grouped by how they matched. Held set codes
                // are reported further down.
                var sent = fileCodes.Where(found.ContainsKey).GroupBy(code => found[code].By).ToDictionary(g => g.Key, g => g.Count());
                var ways = new List<string>();
                // The methods are listed in this fixed order. A By value not in the list still
                // counts in matched.
                foreach ((string by, string name) in new (string by, string name)[] { ("ID", "by product ID"), ("UPC", "by UPC"), ("UPC14", "by UPC padded to 14 digits"), ("Matches", "by stored match codes"), ("Match file", "through the match file"), ("Given", "from ProductMatches") })
                    if (sent.TryGetValue(by, out int n)) ways.Add($"{n} {name}");
                int matched = fileCodes.Count(found.ContainsKey);
                result.Add($"{matched} of the file's {SubsCount(fileCodes.Count, "product code")} matched to products in the document{(ways.Count > 0 ? " (" + string.Join(", ", ways) + ")" : string.Empty)}; {fileCodes.Count - matched} not matched.");
            }

            if (matchFileRows is not null)
            {
                // Without columns, nothing went through the match file. Columns are suggested
                // instead, and 0 from the suggestion means none was found.
                if (matchPairs is null)
                {
                    (int importColumn, int spannerColumn) = ProductMatching.SuggestCodePairColumns(matchFileRows, searched, doc.Products);
                    if (importColumn == 0)
                        result.Add($"Match file {matchFile}: no columns were given and no column holds a product code of the substitute data, so it can't be used as it stands.");
                    else if (spannerColumn == 0)
                        result.Add($"Match file {matchFile}: no columns were given. Column {ExcelFunctions.ColName(importColumn)} holds product codes of the substitute data, but no other column holds a product ID, UPC or match code of a product in the document, so it can't be used as it stands.");
                    else
                    {
                        (int fileHits, int productHits, int both) = ProductMatching.CodePairCoverage(ProductMatching.ReadCodePairs(matchFileRows, importColumn, spannerColumn), searched, doc.Products);
                        // Only the count of rows that name both sides backs the suggestion.
                        result.Add($"Match file {matchFile}: no columns were given, so nothing was matched through it. Suggested: ImportCodeColumn '{ExcelFunctions.ColName(importColumn)}' and SpannerCodeColumn '{ExcelFunctions.ColName(spannerColumn)}' ({both} of its rows pair a product code of the substitute data with a product in the document). Check them against the sheet, then call again with both.");
                    }
                }
                else
                {
                    (int fileHits, int productHits, int both) = ProductMatching.CodePairCoverage(matchPairs, searched, doc.Products);
                    // fileHits counts pairs whose import code is a searched code, productHits
                    // pairs whose Spanner code names a document product, and both counts pairs
                    // that do both.
                    result.Add($"Match file {matchFile}, import codes in column {ExcelFunctions.ColName(matchImportCode)}, Spanner codes in column {ExcelFunctions.ColName(matchSpannerCode)}: {SubsCount(matchPairs.Count, "code pair")}; {fileHits} name a product code of the substitute data, {productHits} name a product in the document, {both} both. It fills in only the codes Spanner could not match itself.");
                    // Each warning is shown only when the file has pairs but none of them reach
                    // that side.
                    if (matchPairs.Count > 0 && fileHits == 0) result.Add("None of its import codes is a product code of the substitute data as Spanner reads it (after CodePattern): check ImportCodeColumn.");
                    if (matchPairs.Count > 0 && productHits == 0) result.Add("None of its Spanner codes is the ID, UPC or a match code of a product in the document: check SpannerCodeColumn.");
                }
            }

            // Each list of unknown codes shows at most 20, followed by ", ...".
            if (request.ProductMatches is not null && request.ProductMatches.Count > 0)
                result.Add($"ProductMatches: {directMatches} of {request.ProductMatches.Count} applied.{(unknownCodes.Count > 0 ? " Not a code of the substitute data: " + string.Join(", ", unknownCodes.Take(20)) + (unknownCodes.Count > 20 ? ", ..." : string.Empty) + "." : string.Empty)}{(unknownProducts.Count > 0 ? " Not the ID, UPC or a match code of a product in the document: " + string.Join(", ", unknownProducts.Take(20)) + (unknownProducts.Count > 20 ? ", ..." : string.Empty) + "." : string.Empty)}");

            // Apply.
            var matchedTo = external
                .Select(open => found.TryGetValue(open.ID, out ProductMatching.ProductMatch match) ? (open.ID, match.Product) : (open.ID, (ProductObj)null))
                .ToList();

            // matchedTo pairs each file product code with its matched product, or with null where
            // none matched, so the imports can keep unmatched rows by code.
            if (transfers is not null)
            {
                // A null doing means no product code matched. The out value took is the number of
                // products given substitutes.
                DoingObj transfersDoing = SubstituteImport.TransferImport(doc, canonical, mode, matchedTo, transfers, out int took);
                if (transfersDoing is null)
                    result.Add("Transfers: nothing to import, as no product in the product code column is matched to a product in the document. Match some with ProductMatchFile or ProductMatches.");
                else
                {
                    // These count distinct unmatched product codes and the rows whose substitute
                    // code has no product; the lambda's parameter is a product code.
                    int unmatched = transfers.Select(row => row.ProductID).Distinct().Count(column => !found.ContainsKey(column));
                    int notInDoc = transfers.Count(row => !found.ContainsKey(row.SubstituteID));
                    // Outside a preview the set now exists, so its index is looked up again by
                    // name for the TotalLost and matching steps. In a preview of a new set,
                    // existing stays below zero.
                    if (!preview) { transfersDoing.callID = callID; doc.AddAndDo(transfersDoing); existing = doc.Substitutes.IndexOf(canonical); }
                    result.Add($"Transfers: {(preview ? "would give" : "gave")} {SubsCount(took, "product")} {(took == 1 ? "its" : "their")} substitutes{(notInDoc > 0 ? $"; {SubsCount(notInDoc, "link")} to substitutes not in the document {(preview ? "would be" : "are")} kept by code" : string.Empty)}{(unmatched > 0 ? $"; the rows of {SubsCount(unmatched, "unmatched product")} {(preview ? "would be" : "are")} kept on the document to be matched later" : string.Empty)}.");
                }
            }

            if (totalLost is not null)
            {
                // This says which demand comes from the file and which is worked out from the
                // transfers.
                string get = isTotal & isLost ? "total and lost demand" : isTotal ? "total demand, with lost demand worked out as the total less what transfers" : "lost demand, with total demand worked out as lost plus what transfers";
                // The set exists here when it was there before or the transfers import just added
                // it.
                if (existing >= 0)
                {
                    // A null doing means none of the total/lost products matched.
                    DoingObj lostDoing = SubstituteImport.TotalLostImport(doc, existing, mode, matchedTo, totalLost, isTotal, isLost, out int tookLost);
                    if (lostDoing is null) result.Add("TotalLost: nothing to import, as none of its products is matched to a product in the document.");
                    else
                    {
                        if (!preview) { lostDoing.callID = callID; doc.AddAndDo(lostDoing); }
                        result.Add($"TotalLost: {(preview ? "would give" : "gave")} {SubsCount(tookLost, "product")} {get}.");
                    }
                }
                else if (preview) result.Add($"TotalLost: would give {SubsCount(totalLost.Count(row => found.ContainsKey(row.ProductID)), "product")} {get}.");
                else result.Add("TotalLost: not imported, as the data set was not added (see Transfers).");
            }

            // Codes the data set holds without a product are pointed at the products they now match.
            if (existing >= 0)
            {
                // This reads the set as it is now, after any import above; in a preview it is the
                // set before the import. Only held codes that found a product are kept, mapped to
                // that product.
                Dictionary<string, ProductObj> direct = SubstituteImport.UnmatchedCodes(doc, existing).Where(unmatched => found.ContainsKey(unmatched.Code)).ToDictionary(unmatched => unmatched.Code, unmatched => found[unmatched.Code].Product);
                SubstituteImport.MatchUpdateCounts counts = null;
                // counts stays null when nothing matched. MatchUpdate can return a null doing
                // after filling counts, for instance when every kept row has to be left.
                DoingObj doing = direct.Count == 0 ? null : SubstituteImport.MatchUpdate(doc, existing, direct, out counts);

                if (doing is not null)
                {
                    // Outside a preview the doing is applied. The counts are reported the same way
                    // in both cases.
                    if (!preview) { doing.callID = callID; doc.AddAndDo(doing); }
                    var changed = new List<string>();
                    if (counts.SubstitutesLinked > 0) changed.Add($"{SubsCount(counts.SubstitutesLinked, "substitute link")} pointed at {(counts.SubstitutesLinked == 1 ? "its" : "their")} product");
                    if (counts.SubstitutesMerged > 0) changed.Add($"{SubsCount(counts.SubstitutesMerged, "substitute link")} added to a link the product already had to the same substitute");
                    if (counts.ProductsGivenSubstitutes > 0) changed.Add($"{SubsCount(counts.ProductsGivenSubstitutes, "product")} given the substitutes kept for {(counts.ProductsGivenSubstitutes == 1 ? "it" : "them")}");
                    if (counts.ProductsGivenTotals > 0) changed.Add($"{SubsCount(counts.ProductsGivenTotals, "product")} given the total and lost demand kept for {(counts.ProductsGivenTotals == 1 ? "it" : "them")}");
                    // A row is left where the product already has that data, and the message
                    // explains why.
                    result.Add($"{(hasFile ? "Codes the set held from earlier imports" : "Codes the set holds without a product")}: {SubsCount(counts.CodesMatched, "code")} {(preview ? "would be" : "now")} matched; {string.Join("; ", changed)}.{(counts.RowsLeft > 0 ? $" {SubsCount(counts.RowsLeft, "kept row")} left as {(counts.RowsLeft == 1 ? "it is" : "they are")}, because the product already has that data." : string.Empty)}");
                }
                else if (!hasFile)
                    result.Add(setCodes.Count == 0 ? "The set holds no codes without a product, so there is nothing to match." : counts is not null && counts.RowsLeft > 0 ? $"Nothing changed: the {SubsCount(counts.RowsLeft, "kept row")} of the codes matched belong to products that already have that data." : "None of the codes the set holds without a product could be matched. Give them in ProductMatches or a ProductMatchFile.");
            }

            // What is still unmatched: the file's codes on a file import, else the codes the set holds.
            if (hasFile)
            {
                // On a file import the list shows the file's unmatched codes, not the set's held
                // codes.
                List<SubstituteImport.ExternalProduct> unmatched = external.Where(p => !found.ContainsKey(p.ID)).ToList();
                if (unmatched.Count > 0)
                {
                    // Amounts are summed per product sending and per substitute receiving. A code
                    // found only in TotalLost gets 0 for both and sorts last.
                    Dictionary<string, double> sentBy = transfers is null ? new() : transfers.GroupBy(row => row.ProductID).ToDictionary(g => g.Key, g => g.Sum(row => row.Amount));
                    Dictionary<string, double> receivedBy = transfers is null ? new() : transfers.GroupBy(row => row.SubstituteID).ToDictionary(g => g.Key, g => g.Sum(row => row.Amount));
                    // The sort is by sent plus received, largest first, and ties keep their order
                    // in external. For example, 40 sent and 15 received sorts before 50 sent and 0
                    // received.
                    var ordered = unmatched.Select(p => new { p.ID, Name = p.Description, sent = sentBy.TryGetValue(p.ID, out double s0) ? s0 : 0, received = receivedBy.TryGetValue(p.ID, out double s1) ? s1 : 0 })
                        .OrderByDescending(p => p.sent + p.received).ToList();

                    // At most 50 codes are listed, and the heading shows how many there are in
                    // all.
                    result.Add("Product codes of the file with no product in the document, most demand first" + (ordered.Count > 50 ? $" ({50} of {ordered.Count})" : string.Empty) + ":");
                    result.Add("Code\tDescription\tTransfers from it\tTransfers to it");
                    // A description equal to the code is left blank.
                    foreach (var p in ordered.Take(50)) result.Add($"{p.ID}\t{(p.Name == p.ID ? string.Empty : p.Name)}\t{SubsAmount(p.sent)}\t{SubsAmount(p.received)}");
                }
            }
            else if (existing >= 0)
            {
                // After a real apply the set already reflects the new matches. In a preview, the
                // codes just found are removed so the list shows what would remain.
                List<SubstituteImport.UnmatchedCode> left = SubstituteImport.UnmatchedCodes(doc, existing);
                if (preview) left = left.Where(unmatched => !found.ContainsKey(unmatched.Code)).ToList();
                if (left.Count > 0)
                {
                    result.Add($"Codes the set {(preview ? "would still hold" : "still holds")} without a product, most demand first{(left.Count > 50 ? $" ({50} of {left.Count}; GetSubstituteData Content 'Unmatched' lists more)" : string.Empty)}:");
                    result.Add("Code\tDescription\tTransfers from it\tTransfers to it");
                    foreach (SubstituteImport.UnmatchedCode unmatched in left.Take(50))
                        result.Add($"{unmatched.Code}\t{unmatched.Description}\t{SubsAmount(unmatched.TransferFrom)}\t{SubsAmount(unmatched.TransferTo)}");
                }
            }

            // The summary describes the set as changed, so it is skipped in a preview and when no
            // set exists.
            if (existing >= 0 && !preview)
            {
                SubstituteImport.DataSetSummary summary = SubstituteImport.Summarise(doc, existing);
                // The share to codes is TransferredToCodes divided by Transferred, or 0 when
                // nothing transfers, which avoids dividing by zero. For example, 30 of 120 gives
                // 0.25.
                result.Add($"The set now: {SubsCount(summary.ProductsWithSubstitutes, "product")} with substitutes, {summary.ProductsWithDemand} with total demand, {SubsCount(summary.Links, "substitute link")}{(summary.LinksToCodes > 0 ? $" ({summary.LinksToCodes} to {SubsCount(summary.UnlinkedCodes, "code")} with no product, carrying {SubsPercent(summary.Transferred > 0 ? summary.TransferredToCodes / summary.Transferred : 0)} of what transfers)" : string.Empty)}{(summary.KeptProductCodes > 0 ? $"; rows kept for {SubsCount(summary.KeptProductCodes, "unmatched product")}" : string.Empty)}.");
                // This hint is given when products have substitutes but none has total demand yet.
                if (summary.ProductsWithSubstitutes > 0 && summary.ProductsWithDemand == 0)
                    result.Add("No product has total demand yet: import it with TotalLost (each product's total sales or demand, its lost demand, or both). The groupings and substitution measures need it.");
            }
        }
        catch (Exception ex)
        {
            // Only the message is reported, after the lines already gathered.
            result.Add($"Error: {ex.Message}");
        }

        // Every path that reaches here, error or not, returns the lines joined by "\n".
        return string.Join("\n", result);
    }
}
