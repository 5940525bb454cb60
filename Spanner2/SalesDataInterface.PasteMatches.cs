/*
 * Pairs catalogue products with imported products from tab-separated rows pasted from the
 * clipboard, then records those pairings on the existing ProductMatches entries. The pasted text
 * is split into a grid. Each column is scored by how many of its values hit a product ID, a
 * product UPC or an imported product ID. The column with the most imported-ID hits becomes the
 * import side. The best ID or UPC column among the rest becomes the product side. Rows where both
 * sides resolve are then applied according to DataInterface.MatchToSpanner.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for SalesDataInterface.xaml
    /// </summary>
    public partial class SalesDataInterface : Window, INotifyPropertyChanged
    {
        private void Button_PasteMatches_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    string clipboardText = Clipboard.GetText();
                    // Rows split on CRLF and cells on tab, so a trailing line break yields a final
                    // one-cell empty row.
                    List<String[]> clipData = clipboardText.Split("\r\n").Select(s => s.Split("\t"))
                            .ToList();
                    if (clipData.Count > 0)
                    {
                        // A paste where every row holds one cell gives no second column to pair
                        // against, so nothing happens.
                        if (clipData.Any(ss => ss.Length > 1))
                        {
                            int colCount = clipData.Max(ss => ss.Length);
                            // Column i keeps only the non-empty cells from rows long enough to
                            // have one, so ragged rows do not shift columns.
                            List<List<string>> clipColumns = Enumerable.Range(0, colCount).Select(i => clipData
                                .Where(ss => ss.Length > i).Select(ss => ss[i]).Where(s => !string.IsNullOrEmpty(s)).ToList())
                                .ToList();
                            // ID hits use exact string equality and sum every matching product. A
                            // value shared by two products therefore counts twice.
                            List<int> IDMatches = clipColumns.Select(col => col.GroupJoin(Doc.Products, c => c, pr => pr.ID,
                                    (c, pr) => pr.Count()).Sum()).ToList();
                            // UPC hits run both sides through ProductCodes.Pad14 and count each
                            // pasted value at most once. Products with blank UPCs are left out.
                            List<int> UPCMatches = clipColumns.Select(col => col.GroupJoin(Doc.Products.Where(pr =>
                                    !string.IsNullOrWhiteSpace(pr.UPC)), c => ProductCodes.Pad14(c),
                                    pr => ProductCodes.Pad14(pr.UPC), (c, pr) => pr.Count() > 0 ? 1 : 0).Sum()).ToList();
                            if ((IDMatches.Count > 0 && IDMatches.Any(i => i > 0)) ||
                                (UPCMatches.Count > 0 && UPCMatches.Any(u => u > 0)))
                            {
                                List<int> ExcludeMatches = clipColumns.Select(col => col
                                .GroupJoin(ImportedProducts, c => ProductCodes.Pad14(c),
                                ip => ProductCodes.Pad14(ip.ID), (c, ip) => ip.Count() > 0 ? 1 : 0).Sum()).ToList();
                                if (ExcludeMatches.Count > 0 && ExcludeMatches.Any(em => em > 0))
                                {
                                    // IndexOf picks the first column holding the maximum. If
                                    // columns 0 and 2 both have 3 imported-ID hits, column 0
                                    // becomes the import side.
                                    int xlIndx = ExcludeMatches.IndexOf(ExcludeMatches.Max());
                                    List<int> xlIndcs = Enumerable.Range(0, colCount).Where(c => c != xlIndx).ToList();
                                    // The import column is excluded so it cannot also serve as the
                                    // product side. With a single column the list is empty and
                                    // both bests are 0.
                                    int bestID = xlIndcs.Count == 0 ? 0 : xlIndcs.Max(c => IDMatches[c]);
                                    int bestUPC = xlIndcs.Count == 0 ? 0 : xlIndcs.Max(c => UPCMatches[c]);
                                    if (bestID == 0 && bestUPC == 0) { return; }
                                    // Ties go to ID. For example, bestID 2 and bestUPC 2 gives
                                    // isID true.
                                    bool isID = bestID >= bestUPC;
                                    // The first column reaching the winning score becomes the
                                    // product side.
                                    int spIndx = xlIndcs.First(c => (isID ? IDMatches[c] : UPCMatches[c]) == (isID ? bestID : bestUPC));
                                    List<Object> prodMatches;
                                    if (isID)
                                    {
                                        // GroupJoin yields one result per pasted row in row order,
                                        // either the first matching product or null. This keeps
                                        // row i aligned with excludeMatches[i].
                                        prodMatches = clipData.Select(ss => ss.Length > spIndx ? ss[spIndx] : string.Empty)
                                            .GroupJoin(Doc.Products, c => c, pr => pr.ID,
                                            (c, pr) => pr.FirstOrDefault()).ToList<Object>();
                                    } else
                                    {
                                        prodMatches = clipData.Select(ss => ss.Length > spIndx ? ss[spIndx] : string.Empty)
                                        .GroupJoin(Doc.Products.Where(pr => !string.IsNullOrWhiteSpace(pr.UPC)), c =>
                                        ProductCodes.Pad14(c), pr => ProductCodes.Pad14(pr.UPC), (c, pr) => pr.FirstOrDefault()).ToList<Object>();
                                    }
                                    // A row too short to reach the import column gets a random
                                    // 16-character value, which is unlikely to equal any padded
                                    // imported ID.
                                    string unlikelyMatch = ToolkitFunctions.RandAlphNumString(16);
                                    List<Object> excludeMatches = clipData.Select(ss => ss.Length > xlIndx ? ss[xlIndx] : unlikelyMatch)
                                        .GroupJoin(ImportedProducts.ToList(), c => ProductCodes.Pad14(c),
                                        ip => ProductCodes.Pad14(ip.ID), (c, ip) => ip.FirstOrDefault()).ToList<Object>();
                                    // Pairs are built only where the same row resolved to both a
                                    // product and an imported product.
                                    int useCount = Math.Min(prodMatches.Count, excludeMatches.Count);
                                    List<Tuple<ProductObj, ImportProductObj>> indxMatches = new List<Tuple<ProductObj, ImportProductObj>>();
                                    for (int i = 0; i < useCount; i++)
                                    {
                                        if (prodMatches[i] != null)
                                        {
                                            if (prodMatches[i] is ProductObj product)
                                            {
                                                if (excludeMatches[i] != null)
                                                {
                                                    if (excludeMatches[i] is ImportProductObj excMatch)
                                                    {
                                                        indxMatches.Add(new Tuple<ProductObj, ImportProductObj>(product, excMatch));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    if (DataInterface.MatchToSpanner)
                                    {
                                        // Only the first pairing per product is kept. It is
                                        // applied to the first ProductMatches entry holding that
                                        // product, and sets its ImportProduct.
                                        indxMatches.GroupBy(tpl => tpl.Item1).Select(g => g.First()).GroupJoin(ProductMatches
                                            .Where(pm => pm.Product != null), tpl => tpl.Item1, pm => pm.Product,
                                            (tpl, pm) => new { imported = tpl.Item2, prodMatch = pm.FirstOrDefault() })
                                            .Where(fn => fn.prodMatch != null).ToList().ForEach(fn => { fn.prodMatch.ImportProduct = fn.imported; });
                                    }
                                    else
                                    {
                                        // Only the first pairing per imported product is kept. It
                                        // sets Product on the first ProductMatches entry holding
                                        // that imported product.
                                        indxMatches.GroupBy(tpl => tpl.Item2).Select(g => g.First()).GroupJoin(ProductMatches
                                            .Where(pm => pm.ImportProduct != null), tpl => tpl.Item2, pm => pm.ImportProduct,
                                            (tpl, pm) => new { product = tpl.Item1, prodMatch = pm.FirstOrDefault() })
                                            .Where(fn => fn.prodMatch != null).ToList().ForEach(fn => { fn.prodMatch.Product = fn.product; });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including clipboard access, is passed to the shared error handler
                // rather than thrown out of the click handler.
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
