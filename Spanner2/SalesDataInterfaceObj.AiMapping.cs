/*
 * Checks and builds the column mapping of a sales-data import configuration from AI-suggested
 * templates. UpdateFromAI copies a template into the configuration's fields, normalizes its
 * dimension matches into savedMatches and rebuilds the custom commands and classification columns.
 * The readiness checks and text reports read importHeaders, tuples of dimension, column header and
 * target values. AiMappingSummary tests each header against the currently selected document
 * through GoodMatch, while ExcelStructureMapped works mainly from the column codes and fixed
 * values.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace Spanner2;

public partial class SalesDataInterfaceObj  : INotifyPropertyChanged
{
    public bool ExcelStructureMapped()
    {
        // Each of measure, outlet and time counts as mapped when it has either a column code or a
        // fixed value. A fixed measure must also exist as a measure code in the selected document.
        // The product ID column is always required.
        if (MeasureCode.Length > 0 || (MainWindow.SharedApp.SelectedDocument != null && FixedMeasure != null && MainWindow.SharedApp.SelectedDocument.Measures.Any(msr => msr.Code == FixedMeasure)))
            if (OutletCode.Length > 0 || !string.IsNullOrEmpty(FixedOutlet))
                if (TimeCode.Length > 0 || !string.IsNullOrEmpty(FixedTime))
                    return ProductIDCode.Length > 0;

        // Reached as soon as measure, outlet or time has neither a column nor a usable fixed
        // value.
        return false;
    }

    public bool MeasureOutletTimeMapped()
    {
        // With no headers there is nothing mapped, so the result is false rather than vacuously
        // true.
        if (importHeaders == null || importHeaders.Count == 0) return false;

        // Groups headers by dimension so that each dimension needs only one fully mapped header,
        // not every header.
        var dimGroups = importHeaders.GroupBy(fn => fn.dimension).Select(fn => new {key = fn.Key, headers = fn.ToList()})
            .ToList();

        var result = true;

        // A header counts only if it has matches, none of them empty; for Outlets a match of
        // "ignore" in any letter case does not count.
        foreach (var fn in dimGroups)
            if (!fn.headers.Any(hdr => hdr.matches.Count > 0 && hdr.matches.All(mtch => !string.IsNullOrEmpty(mtch) && (hdr.dimension != "Outlets" || !string.Equals(mtch, "ignore", StringComparison.OrdinalIgnoreCase)))))
                result = false;

        return result;
    }

    /// <summary>
    /// Does a saved/AI-suggested spanner value for this kind of dimension column match the data in the open
    /// document?
    /// </summary>
    private bool GoodMatch(string dimensions, List<string> spanner)
    {
        // Values are validated against the selected document, so without one nothing can be a good
        // match.
        if (MainWindow.SharedApp.SelectedDocument == null) return false;

        var doc = MainWindow.SharedApp.SelectedDocument;

        // One value per space-separated dimension word, for example "Measures Time" needs exactly
        // two non-empty values.
        if (spanner == null || spanner.Count != dimensions.Split(" ").Length ||
            spanner.Any(fn => string.IsNullOrEmpty(fn))) return false;

        switch (dimensions)
        {
            case "Measures":
                return doc.Measures.Any(fn => fn.Code == spanner[0]);
            case "Outlets":
                return doc.Outlets.Any(fn => fn == spanner[0]);
            case "Time":
                // Time targets are a fixed set of period codes rather than document data.
                return spanner[0] is "1P" or "2P" or "1L" or "2L";
            default:
                // A compound key such as "Measures Time" with ["SALES", "1P"] is checked part by
                // part through recursion: "Measures" against ["SALES"], then "Time" against
                // ["1P"].
                var split = dimensions.Split(" ");

                // An unknown single word such as "Products" ends up here and is rejected.
                if (split.Length < 2) return false;

                for (var i = 0; i < split.Length; i++)
                    if (!GoodMatch(split[i], [spanner[i]])) return false;

                return true;
        }
    }

    /// <summary>
    /// Resolves a measure given by the AI (a code, or a short description) to the code of a measure in the
    /// document; returns the value unchanged if no measure matches.
    /// </summary>
    private static string AiMeasureCode(string measure, DocumentObj doc)
    {
        // Null, empty or blank input is handed back as is.
        if (string.IsNullOrWhiteSpace(measure)) return measure;

        var trimmed = measure.Trim();

        // Tries an exact code, then a case-insensitive code, then a case-insensitive short
        // description; if none match, the original untrimmed value is returned.
        return doc.Measures.FirstOrDefault(msr => msr.Code == trimmed)?.Code
               ?? doc.Measures.FirstOrDefault(msr =>
                   string.Equals(msr.Code, trimmed, StringComparison.OrdinalIgnoreCase))?.Code
               ?? doc.Measures.FirstOrDefault(msr =>
                   string.Equals(msr.ShortDescription, trimmed, StringComparison.OrdinalIgnoreCase))?.Code
               ?? measure;
    }

    /// <summary>
    /// Saved matches without a header of the same dimension and text in the file, or whose header has no usable
    /// match, are ignored. This returns a plain English description of each of those ignored matches.
    /// </summary>
    public List<string> AiIgnoredMatches()
    {
        var result = new List<string>();
        // Without headers or saved matches there is nothing to compare, so the list is empty.
        if (importHeaders == null || savedMatches == null) return result;

        foreach (var match in savedMatches)
        {
            // importHeaders holds value tuples, so no match yields a default tuple whose fields
            // are null rather than a null result.
            var hdr = importHeaders.FirstOrDefault(ih => ih.dimension == match.dimension &&
                                                         ih.excelColumnHeader == match.excelColumnHeader);

            // A null header text therefore means no header has this dimension and exact text.
            if (hdr.excelColumnHeader == null)
                result.Add($"Dimension match ignored: no {match.dimension} header in the file is exactly '{match.excelColumnHeader}'.");
            else if (hdr.matches.Count == 0 || hdr.matches.Any(string.IsNullOrEmpty))
                result.Add($"Dimension match ignored: '{string.Join("|", match.matches)}' isn't a {match.dimension} target in this document for '{match.excelColumnHeader}'.");
        }

        return result;
    }

    /// <summary>
    /// A human readable summary of which data columns were mapped to what.
    /// </summary>
    public List<string> AiMappingSummary(DocumentObj doc)
    {
        // Returns one line for mapped measures, one line per dimension with unmapped headers and,
        // if any measure header is unmapped, a list of the document's measures.
        var result = new List<string>();
        if (importHeaders == null) return result;

        // Local shorthand so every filter below judges a header the same way GoodMatch does,
        // against the selected document.
        bool gmf((string dimension, string excelColumnHeader, List<string> matches) ih) => GoodMatch(ih.dimension, ih.matches);

        // StartsWith also takes compound keys such as "Measures Time"; the first value is taken as
        // the measure code and shown by its short description where known.
        var mappedMeasures = importHeaders.Where(ih => ih.dimension.StartsWith("Measures") && gmf(ih))
            .Select(ih => (doc.Measures.FirstOrDefault(m => m.Code == ih.matches[0])?.ShortDescription ?? ih.matches[0]) + " from '" + ih.excelColumnHeader + "'")
            .Distinct().ToList();
        result.Add(mappedMeasures.Count == 0 ? "No measures are mapped." : "Measures mapped: " + string.Join(", ", mappedMeasures) + ".");

        var groups = importHeaders.Where(ih => !gmf(ih)).GroupBy(ih => ih.dimension);
        foreach (var fn in groups)
        {
            var headerList = fn.Select(ih => "'" + ih.excelColumnHeader + "'").Distinct().ToList();
            // At most 20 distinct headers are named per dimension; with 25 the line ends "and 5
            // more".
            result.Add($"{fn.Key} headers not mapped, so not imported: {string.Join(", ", headerList.Take(20))}{(headerList.Count > 20 ? $" and {headerList.Count - 20} more" : string.Empty)}.");
        }

        // Listing every description with its code helps correct measure headers that did not map.
        if (importHeaders.Any(ih => ih.dimension.StartsWith("Measures") && !gmf(ih)))
            result.Add("Measures in this document (description = code): " + string.Join(", ",
                doc.Measures.Select(m => m.ShortDescription + " = " + m.Code)) + ".");

        return result;
    }

    /// <summary>
    /// Update this configuration from a configuration built by the AI (and optionally confirmed by the user).
    /// </summary>
    public void UpdateFromAI(AiDataTransferModels.SalesDataImportTemplate aiTemplate, DocumentObj doc)
    {
        Name = aiTemplate.TemplateName;
        FilePath = aiTemplate.FilePath;
        ProductIDCode = aiTemplate.ProductIDCode;
        ProductDescriptionCodes = aiTemplate.DescriptionCodes;
        // The AI's measure is turned into a code only on an exact short-description match;
        // otherwise it is stored unchanged.
        MeasureCode = doc.Measures.Any(msr => msr.ShortDescription == aiTemplate.MeasureCode)
            ? doc.Measures.First(msr => msr.ShortDescription == aiTemplate.MeasureCode).Code
            : aiTemplate.MeasureCode;
        OutletCode = aiTemplate.OutletCode;
        TimeCode = aiTemplate.TimeCodes;

        // "All" imports every sheet, "ImportList" treats the names as the sheets to import, and
        // any other mode treats them as sheets to skip.
        switch (aiTemplate.SheetSelectionMode)
        {
            case "All":
                ignoreSheetNames = [];
                sheetNames = [];
                break;
            case "ImportList":
                sheetNames = aiTemplate.SheetNames;
                ignoreSheetNames = [];
                break;
            default:
                ignoreSheetNames = aiTemplate.SheetNames;
                sheetNames = [];
                break;
        }

        // Saved matches are replaced only when the template supplies some; a null list leaves the
        // existing ones.
        if (aiTemplate.DimensionMatches != null)
        {
            savedMatches = [];

            foreach (var match in aiTemplate.DimensionMatches.Where(d => d != null))
            {
                var matches = (match.SpannerDescriptions ?? []).ToList();
                // Dimension words are normalized, so "measure", "MEASURES" and "Measures" all
                // become "Measures"; unknown words pass through.
                var dimensions = (match.Dimensions ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(d => d.ToLowerInvariant() switch
                    {
                        "measure" or "measures" => "Measures",
                        "outlet" or "outlets" => "Outlets",
                        "time" => "Time",
                        _ => d
                    }).ToList();

                // Only fully recognized keys with one value per dimension are reordered; anything
                // else is stored raw.
                if (dimensions.Count > 0 && dimensions.Count == matches.Count && dimensions.All(d => d is "Measures" or "Outlets" or "Time"))
                {
                    // Sorting the pairs together keeps values aligned with their dimensions, so
                    // "Time Measures" with ["1P", "SALES"] is stored as "Measures Time" with
                    // ["SALES", "1P"].
                    var pairs = dimensions.Zip(matches, (dimension, spanner) => (dimension, spanner)).OrderBy(t => t.dimension, StringComparer.Ordinal).ToList();
                    savedMatches.Add((string.Join(" ", pairs.Select(t => t.dimension)), match.ExternalDescription, pairs.Select(t => t.spanner).ToList()));
                    continue;
                }

                savedMatches.Add((match.Dimensions, match.ExternalDescription, matches));
            }
        }

        // Custom commands are replaced wholesale rather than accumulated.
        if (CustomCommands == null) CustomCommands = [];
        else CustomCommands.Clear();

        if (aiTemplate.CustomCommands != null)
            aiTemplate.CustomCommands.Where(cc => cc != null).Select(cc => new StringStringStringObj(cc.Command, cc.Parameter1, cc.Parameter2)).ToList().ForEach(CustomCommands.Add);

        // These command names are rebuilt from the template fields below, so any copies that
        // arrived among the AI's custom commands are dropped first.
        var removeCommands = new[] { "pre:Time1", "post:Time1", "pre:Time2", "post:Time2", "pre:Times", "post:Times", "pre:Set Latest", "post:Set Latest", "pre:Set Previous", "post:Set Previous", "Import Calculate" };
        CustomCommands.Where(fn => removeCommands.Contains(fn.String1)).ToList().ForEach(fn => CustomCommands.Remove(fn));

        if (aiTemplate.ImportCalculations != null)
            foreach (var importCalculation in aiTemplate.ImportCalculations.Where(ic => ic != null && !string.IsNullOrEmpty(ic.Formula)))
            {
                var calcCc = new StringStringStringObj { String1 = "Import Calculate" };
                // The target is resolved from short description to code the same way as
                // MeasureCode above.
                calcCc.String2 = doc.Measures.Any(m => m.ShortDescription == importCalculation.TargetMeasure)
                    ? doc.Measures.First(m => m.ShortDescription == importCalculation.TargetMeasure).Code
                    : importCalculation.TargetMeasure;
                var formula = importCalculation.Formula;
                foreach (var msr in doc.Measures)
                {
                    var escaped = Regex.Escape(msr.ShortDescription);
                    // A description is replaced only where it is bounded by the string ends, a
                    // space, + - * / or a parenthesis, so with a measure "Units" coded U1,
                    // "Sales/Units" becomes "Sales/U1".
                    var pattern = @"(?<![^ +*/()-])" + escaped + @"(?![^ +*/()-])";
                    formula = Regex.Replace(formula, pattern, msr.Code);
                }

                calcCc.String3 = formula;
                CustomCommands.Add(calcCc);
            }

        // Classification columns are replaced by the template's list, or cleared when it has none.
        if (aiTemplate.ClassificationUpdates != null)
            ClassificationColumns = aiTemplate.ClassificationUpdates.Where(cu => cu != null).Select(cu => new StringStringObj(cu.ClassificationName, cu.ColumnCode)).ToList();
        else if (ClassificationColumns == null) ClassificationColumns = [];
        else ClassificationColumns.Clear();

        // These commands are added after the removal above so that they survive it.
        if (aiTemplate.ChangeDocumentTimePeriods != null)
        {
            if (aiTemplate.ChangeDocumentTimePeriods.Time1.HasValue) CustomCommands.Add(new StringStringStringObj("post:Time1", aiTemplate.ChangeDocumentTimePeriods.Time1.Value.ToString(), string.Empty));
            if (aiTemplate.ChangeDocumentTimePeriods.Time2.HasValue) CustomCommands.Add(new StringStringStringObj("post:Time2", aiTemplate.ChangeDocumentTimePeriods.Time2.Value.ToString(), string.Empty));
            if (aiTemplate.ChangeDocumentTimePeriods.Previous != null) CustomCommands.Add(new StringStringStringObj("post:Set Previous", aiTemplate.ChangeDocumentTimePeriods.Previous, string.Empty));
            if (aiTemplate.ChangeDocumentTimePeriods.Latest != null) CustomCommands.Add(new StringStringStringObj("post:Set Latest", aiTemplate.ChangeDocumentTimePeriods.Latest, string.Empty));
        }

        // Any direction other than exactly "to Excel", including null, matches to the document.
        MatchToSpanner = aiTemplate.MatchDirection != "to Excel";
        // Unknown or missing modes fall back to "Clear Matched".
        Update = aiTemplate.DataUpdateMode == "UpdateOnly" ? "Update" :
            aiTemplate.DataUpdateMode == "UpdateAndClearAll" ? "Clear All" : "Clear Matched";
        UpdateProductMatches = aiTemplate.UpdateProductMatches;
        AddUnMatched = aiTemplate.AddUnmatchedProducts;
    }
}
