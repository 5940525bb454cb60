/*
 * Fills gaps in a list of match rows by pairing products with import products, either through code
 * pairs or by replaying remembered manual choices. The matchToSpanner flag picks the direction:
 * when set, rows keyed by a product receive an unplaced import product; otherwise rows holding an
 * import product receive a document product. ApplyCodePairs finds candidates in one batch through
 * ProductMatching.MatchThroughCodePairs and then assigns them row by row. RememberAiManualMatch
 * records pairs that ReapplyAiManualMatches later writes back onto the matches field.
 */
using System.Collections.Generic;
using System.Linq;

namespace Spanner2;

public partial class SalesDataInterfaceObj : System.ComponentModel.INotifyPropertyChanged
{
    public int ApplyCodePairs(IList<MatchObj> rows, IEnumerable<ProductMatching.CodePair> codePairs, DocumentObj doc)
    {
        int matchedCount = 0;

        // Any null argument returns 0 and leaves every row untouched.
        if (rows == null || codePairs == null || doc == null)
            return matchedCount;

        List<ProductMatching.CodePair> pairs = codePairs.ToList();

        if (matchToSpanner)
        {
            //Only import products that are not yet placed on a row are candidates
            HashSet<ImportProductObj> onRows = rows
                .Where(m => m.ImportProduct != null)
                .Select(m => m.ImportProduct)
                .ToHashSet();

            // Imports with a blank ID are dropped here because the ID is the key looked up in the
            // found dictionary.
            List<ImportProductObj> unplaced = ImportedProducts
                .Where(ip => !onRows.Contains(ip) && !string.IsNullOrWhiteSpace(ip.ID))
                .ToList();

            Dictionary<string, ProductMatching.ProductMatch> found = ProductMatching.MatchThroughCodePairs(
                unplaced.Select(ip => ip.ID),
                doc.Products,
                pairs);

            foreach (ImportProductObj importProduct in unplaced)
            {
                if (found.TryGetValue(importProduct.ID, out ProductMatching.ProductMatch match))
                {
                    // Only the first row for that product that still lacks an import product is
                    // filled. If two unplaced imports map to the same product and only one such
                    // row exists, the import earlier in ImportedProducts wins and the other stays
                    // unplaced and uncounted.
                    MatchObj? row = rows.FirstOrDefault(m => ReferenceEquals(m.Product, match.Product) && m.ImportProduct == null);

                    if (row != null)
                    {
                        row.ImportProduct = importProduct;
                        importProduct.AmMatched = true;
                        matchedCount++;
                    }
                }
            }
        }
        else
        {
            //Products already paired on a row may not be used twice
            HashSet<ProductObj> usedProducts = rows
                .Where(m => m.Product != null && m.ImportProduct != null)
                .Select(m => m.Product)
                .ToHashSet();

            List<MatchObj> openRows = rows
                .Where(m => m.ImportProduct != null && m.Product == null && !string.IsNullOrWhiteSpace(m.ImportProduct.ID))
                .ToList();

            Dictionary<string, ProductMatching.ProductMatch> found = ProductMatching.MatchThroughCodePairs(
                openRows.Select(m => m.ImportProduct.ID),
                doc.Products,
                pairs);

            foreach (MatchObj row in openRows)
            {
                // usedProducts.Add returns false once a product is taken, so when two open rows
                // resolve to the same product, only the earlier row in list order gets it.
                if (found.TryGetValue(row.ImportProduct.ID, out ProductMatching.ProductMatch candidate) && usedProducts.Add(candidate.Product))
                {
                    row.Product = candidate.Product;
                    row.AmMatched = true;
                    matchedCount++;
                }
            }
        }

        return matchedCount;
    }

    public void RememberAiManualMatch(string spannerID, string importID)
    {
        // Drops any earlier record with the same key, the spanner ID in one direction and the
        // import ID in the other, so the latest choice replaces it.
        aiManualMatches.RemoveAll(m => matchToSpanner ? m.Item1 == spannerID : m.Item2 == importID);
        aiManualMatches.Add((spannerID, importID));
    }

    public int ReapplyAiManualMatches(DocumentObj doc)
    {
        int appliedCount = 0;

        if (matches == null)
            return appliedCount;

        foreach ((string, string) manual in aiManualMatches)
        {
            ImportProductObj? importProduct = ImportedProducts.FirstOrDefault(ip => ip.ID == manual.Item2);

            if (importProduct == null)
                continue;

            if (matchToSpanner)
            {
                // Overwrites any import product already on the row, and unlike ApplyCodePairs it
                // leaves AmMatched unchanged.
                MatchObj? row = matches.FirstOrDefault(m => m.Product != null && m.Product.ID == manual.Item1);

                if (row != null)
                {
                    row.ImportProduct = importProduct;
                    appliedCount++;
                }
            }
            else
            {
                MatchObj? match = matches.FirstOrDefault(m => m.ImportProduct != null && m.ImportProduct.ID == manual.Item2);
                ProductObj? product = doc.Products.FirstOrDefault(pr => pr.ID == manual.Item1);

                // Skips the pair when the product already sits on another row that has an import
                // product, so each product stays on at most one paired row.
                if (match != null && product != null &&
                    !matches.Any(m => !ReferenceEquals(m, match) && ReferenceEquals(m.Product, product) && m.ImportProduct != null))
                {
                    match.Product = product;
                    appliedCount++;
                }
            }
        }

        return appliedCount;
    }
}
