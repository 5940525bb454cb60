using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

#nullable enable

namespace Spanner2
{
    public static class ProductMatching
    {
        // One cell of a workbook row, empty when the row is narrower than the column or the cell is null.
        private static string CellText(List<string?> row, int column) =>
            column >= 1 && column <= row.Count && row[column - 1] != null ? row[column - 1]! : string.Empty;

        // A product together with how the classifier matched the identifier to it.
        public sealed class ProductMatch
        {
            public ProductObj? Product { get; set; }
            public string? By { get; set; }
            public string? Via { get; set; }
        }

        // A file code paired with the Spanner code it stands for.
        public sealed class CodePair
        {
            public string FileCode { get; set; }
            public string SpannerCode { get; set; }
        }

        // An identifier on its way through the classifier.
        private sealed class PendingMatch
        {
            public string ID;
            public ProductObj? Product;
            public string? By;
        }

        // Classifies identifiers to products in memory: first by product ID, then by
        // UPC as written, then by the 14 digit UPC form, and finally by each product's
        // Matches aliases. Products with no UPC of their own are never matched through
        // the 14 digit form.
        public static Dictionary<string, ProductMatch> MatchCodes(IEnumerable<string> codes, IEnumerable<ProductObj> products)
        {
            var productList = products as List<ProductObj> ?? products.ToList();
            var pending = codes.Where(id => string.IsNullOrWhiteSpace(id) == false)
                .Distinct()
                .Select(id => new PendingMatch() { ID = id })
                .ToList();

            // Each stage takes the first product a key joins, so when two products share an ID or
            // UPC, the one earlier in the catalog order wins.
            pending
                .GroupJoin(productList,
                            m => m.ID,
                            pr => pr.ID,
                            (m, pr) => new { match = m, product = pr.FirstOrDefault() })
                .Where(fn => fn.product != null)
                .ToList()
                .ForEach(fn => { fn.match.Product = fn.product; fn.match.By = "ID"; });

            // Only identifiers the ID stage left unmatched reach the UPC stages, so an identifier
            // that is both an ID and another product's UPC resolves to the ID.
            pending
                .Where(sm => sm.Product == null)
                .GroupJoin(productList,
                            m => m.ID,
                            pr => pr.UPC,
                            (m, pr) => new { match = m, product = pr.FirstOrDefault() })
                .Where(fn => fn.product != null)
                .ToList()
                .ForEach(fn => { fn.match.Product = fn.product; fn.match.By = "UPC"; });

            // Blank UPCs are filtered out first; without that they would pad to one common key and
            // join any identifier whose 14 digit form matched it.
            pending
                .Where(sm => sm.Product == null)
                .GroupJoin(productList.Where(pr => string.IsNullOrWhiteSpace(pr.UPC) == false),
                            m => ProductCodes.Pad14(m.ID),
                            pr => ProductCodes.Pad14(pr.UPC),
                            (m, pr) => new { match = m, product = pr.FirstOrDefault() })
                .Where(fn => fn.product != null)
                .ToList()
                .ForEach(fn => { fn.match.Product = fn.product; fn.match.By = "UPC14"; });

            // Grouping by alias keeps the first product listing each alias, so one alias never
            // splits between two products; identifiers already matched by ID or UPC are excluded
            // from the join.
            productList
                .SelectMany(pr => pr.Matches.Where(s => string.IsNullOrEmpty(s) == false).Select(s => new { code = s, product = pr }))
                .GroupBy(fn => fn.code)
                .Select(g => new { code = g.Key, product = g.First().product })
                .GroupJoin(pending.Where(sm => sm.Product == null),
                            fn => fn.code,
                            sm => sm.ID,
                            (fn, sm) => new { product = fn.product, match = sm.FirstOrDefault() })
                .Where(fn => fn.match != null)
                .ToList()
                .ForEach(fn => { fn.match!.Product = fn.product; fn.match.By = "Matches"; });

            // Only identifiers that reached a product are returned, keyed by the identifier as
            // given, so a caller tells unmatched codes by their absence from the dictionary.
            return pending.Where(m => m.Product != null).ToDictionary(m => m.ID, m => new ProductMatch() { Product = m.Product, By = m.By });
        }

        // Resolves identifiers the file's code pair list connects to Spanner codes,
        // in both trimmed and 14 digit form. MatchCodes runs first, so only the
        // identifiers it left unmatched are passed here.
        public static Dictionary<string, ProductMatch> MatchThroughCodePairs(IEnumerable<string> codes, IEnumerable<ProductObj> products, IEnumerable<CodePair> codePairs)
        {
            var found = new Dictionary<string, ProductMatch>();

            if (codePairs == null)
            {
                return found;
            }

            var productList = products as List<ProductObj> ?? products.ToList();
            var pairList = codePairs.Where(pair => pair != null && string.IsNullOrWhiteSpace(pair.FileCode) == false && string.IsNullOrWhiteSpace(pair.SpannerCode) == false).ToList();

            var spannerSide = MatchCodes(pairList.Select(pair => pair.SpannerCode), productList);
            var pendingPairs = new Dictionary<string, CodePair>();
            var pendingPairs14 = new Dictionary<string, CodePair>();

            // Only pairs whose Spanner code reaches a product are indexed, so a pair pointing
            // nowhere never hides a later pair with the same file code.
            foreach (var pair in pairList.Where(p => spannerSide.ContainsKey(p.SpannerCode)))
            {
                // TryAdd keeps the first pair for a file code, so with duplicates the earliest row
                // in the list decides the product.
                pendingPairs.TryAdd(pair.FileCode.Trim(), pair);
                pendingPairs14.TryAdd(ProductCodes.Pad14(pair.FileCode), pair);
            }

            foreach (var id in codes.Where(id => string.IsNullOrWhiteSpace(id) == false).Distinct())
            {
                // The trimmed form is tried before the 14 digit form, so an exact file code wins
                // over one that only matches after padding.
                if (pendingPairs.TryGetValue(id.Trim(), out var pair) || pendingPairs14.TryGetValue(ProductCodes.Pad14(id), out pair))
                {
                    // The lookup cannot miss because every indexed pair passed the ContainsKey
                    // filter above.
                    found[id] = new ProductMatch() { Product = spannerSide[pair.SpannerCode].Product, By = "Match file", Via = pair.SpannerCode };
                }
            }

            return found;
        }

        // How many of the given code pairs the file's identifiers and the product catalog
        // each cover: the pairs whose file code is among the file's identifiers in either
        // trimmed or 14 digit form, the pairs whose Spanner code names a product the catalog
        // knows, and the pairs both cover. Null in any argument means none were given.
        public static (int FileCodeRows, int SpannerCodeRows, int BothRows) CodePairCoverage(IEnumerable<CodePair>? codePairs, IEnumerable<string>? fileCodes, IEnumerable<ProductObj>? products)
        {
            if (codePairs == null || fileCodes == null || products == null)
            {
                return (0, 0, 0);
            }

            var pairList = codePairs.Where(pair => pair != null && string.IsNullOrWhiteSpace(pair.FileCode) == false && string.IsNullOrWhiteSpace(pair.SpannerCode) == false).ToList();
            var asWritten = fileCodes.Where(code => string.IsNullOrWhiteSpace(code) == false).Select(code => code.Trim()).ToHashSet();
            var padded = asWritten.Select(code => ProductCodes.Pad14(code)).ToHashSet();
            var spannerMatched = MatchCodes(pairList.Select(pair => pair.SpannerCode), products);

            int fileCodeRows = 0;
            int spannerCodeRows = 0;
            int bothRows = 0;

            foreach (var pair in pairList)
            {
                // A pair counts once toward each total even if its file code appears in the file
                // in both forms, so no total exceeds the number of valid pairs.
                var fileCoverage = asWritten.Contains(pair.FileCode.Trim()) || padded.Contains(ProductCodes.Pad14(pair.FileCode));
                var spannerCoverage = spannerMatched.ContainsKey(pair.SpannerCode);

                if (fileCoverage)
                {
                    fileCodeRows++;
                }

                if (spannerCoverage)
                {
                    spannerCodeRows++;
                }

                // BothRows never exceeds either of the other two totals.
                if (fileCoverage && spannerCoverage)
                {
                    bothRows++;
                }
            }

            return (fileCodeRows, spannerCodeRows, bothRows);
        }

        // The file code and Spanner code columns a loaded workbook most plausibly holds, decided
        // on evidence: the column whose values name the most of the file's identifiers is the
        // file code column, and among the rest the column whose values name the most products is
        // the Spanner code column. Zero for a column means that role found none, which happens
        // when no identifiers were given or the workbook holds no pair of this kind.
        public static (int FileCodeColumn, int SpannerCodeColumn) SuggestCodePairColumns(
            IList<List<string?>>? rows,
            IEnumerable<string>? fileCodes,
            IEnumerable<ProductObj> products)
        {
            int width = rows is not { Count: > 0 } ? 0 : rows.Max(row => row.Count);

            if (width == 0)
            {
                return (0, 0);
            }

            var productList = products.ToList();
            // The null forgiving operator relies on callers passing file codes; a null here throws
            // rather than returning zeros.
            var asWritten = fileCodes!.Where(code => string.IsNullOrWhiteSpace(code) == false).Select(code => code.Trim()).ToHashSet();
            var padded = asWritten.Select(code => ProductCodes.Pad14(code)).ToHashSet();
            // Each column's values are trimmed, made distinct and stripped of blanks first, so a
            // code repeated on many rows counts once and a long column of one value cannot win on
            // volume.
            var columnValues = Enumerable.Range(1, width).Select(column => rows!.Select(row => CellText(row, column).Trim()).Where(value => value.Length > 0).Distinct().ToList()).ToList();

            int fileCodeColumn = 0;
            int bestFileCount = 0;

            // Ties go to the left most column, so iterate left to right and only accept a
            // strictly greater count.
            for (int index = 1; index <= width; index++)
            {
                int count = columnValues[index - 1].Count(value => asWritten.Contains(value) || padded.Contains(ProductCodes.Pad14(value)));

                if (count > bestFileCount)
                {
                    bestFileCount = count;
                    fileCodeColumn = index;
                }
            }

            int spannerCodeColumn = 0;
            int bestSpannerCount = 0;

            for (int index = 1; index <= width; index++)
            {
                // The file code column is skipped so one column never fills both roles, even when
                // it also names the most products.
                if (index == fileCodeColumn)
                {
                    continue;
                }

                // A column's score is how many of its distinct values reach a product by any
                // MatchCodes stage; for example, a column with values A, B, C where A and C are
                // product IDs scores 2.
                int count = MatchCodes(columnValues[index - 1], productList).Count;

                // As above, only a strictly greater count moves the choice, so ties go to the left
                // most column and a column with no matches leaves zero.
                if (count > bestSpannerCount)
                {
                    bestSpannerCount = count;
                    spannerCodeColumn = index;
                }
            }

            return (fileCodeColumn, spannerCodeColumn);
        }

        // The pairs of file code and Spanner code a loaded workbook holds, one per distinct pair of
        // non blank values. Rows where either column is blank read nothing. Column numbers count
        // from one and zero is no column at all.
        public static List<CodePair> ReadCodePairs(IList<List<string?>>? rows, int fileCodeColumn, int spannerCodeColumn)
        {
            var pairs = new List<CodePair>();

            if (rows == null || fileCodeColumn < 1 || spannerCodeColumn < 1)
            {
                return pairs;
            }

            var seen = new HashSet<(string FileCode, string SpannerCode)>();

            foreach (var row in rows)
            {
                var fileCode = CellText(row, fileCodeColumn).Trim();
                var spannerCode = CellText(row, spannerCodeColumn).Trim();

                // The seen set drops repeated pairs but keeps one file code paired with several
                // Spanner codes as separate entries.
                if (fileCode.Length > 0 && spannerCode.Length > 0 && seen.Add((fileCode, spannerCode)))
                {
                    pairs.Add(new CodePair() { FileCode = fileCode, SpannerCode = spannerCode });
                }
            }

            return pairs;
        }

        // Classifies identifiers the way MatchCodes does, then resolves the ones it
        // left unmatched through the code pair list: the Spanner identifier a file
        // code is paired with is classified in place of the file code itself. Pairs
        // are matched in either trimmed or 14 digit form, and Via names the Spanner
        // code the pair was resolved through.
        public static Dictionary<string, ProductMatch> MatchCodes(IEnumerable<string> codes, IEnumerable<ProductObj> products, IEnumerable<CodePair> codePairs)
        {
            var productList = products as List<ProductObj> ?? products.ToList();
            var codeList = codes.Where(id => string.IsNullOrWhiteSpace(id) == false).Distinct().ToList();
            var found = MatchCodes(codeList, productList);

            if (codePairs != null)
            {
                // Only identifiers with no direct match are passed on, so a code pair never
                // overrides a match by ID, UPC or alias.
                foreach (var pair in MatchThroughCodePairs(codeList.Where(id => found.ContainsKey(id) == false), productList, codePairs))
                {
                    found[pair.Key] = pair.Value;
                }
            }

            return found;
        }
    }
}
