/*
 * Drives the product-matching panel of the sales data window, where rows pair Doc.Products entries
 * with imported products. Typing in a row's ID or UPC box sets a search criterion field, refreshes
 * the matching CollectionViewSource and opens a dropdown popup anchored to the row, with the row's
 * MatchObj in the popup's Tag. The guess methods fill suggestion lists by description similarity,
 * and the mode radio buttons rebuild ProductMatches around either Spanner or imported products. A
 * StackPanel Tag starting with "Del" makes the text handlers skip a set number of text changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for SalesDataInterface.xaml
    /// </summary>
    public partial class SalesDataInterface : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Reacts to edits of an import product ID box inside a match row; the box's StackPanel
        /// parent and MatchObj DataContext are both required, otherwise nothing happens.
        /// </summary>
        private void TextBox_ImportProductID_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (sender is TextBox tb && tb.DataContext is MatchObj match)
                {
                    if (tb.Parent is StackPanel sp)
                    {
                        // A "Del…" tag counts down the text changes to ignore: "Delete" becomes
                        // "Del", then null, so two changes pass without filtering or opening the
                        // popup.
                        if (sp.Tag != null && sp.Tag is string tagstr && tagstr.StartsWith("Del"))
                        {
                            if ((string)sp.Tag == "Delete")
                            {
                                sp.Tag = "Del";
                            }
                            else
                            {
                                sp.Tag = null;
                            }
                        }
                        else
                        {
                            // When the text already equals the matched import product's ID, no
                            // search is run and the popup stays closed.
                            if (match.ImportProduct is null || match.ImportProduct.ID != tb.Text)
                            {
                                // An ID search replaces any name search, so the name terms are
                                // cleared and the filter tests the ID alone.
                                if (importProductsNameCriteria.Length > 0)
                                {
                                    importProductsNameCriteria = new string[0];
                                }
                                // The view is refreshed only when the ID criterion actually
                                // changes, which re-runs the Filter handler on every imported
                                // product.
                                if (importProductsIDCriteria != tb.Text)
                                {
                                    importProductsIDCriteria = tb.Text;
                                    object rsrc = Resources["ImportedProducts"];
                                    if (rsrc is CollectionViewSource cvs && cvs.View is not null)
                                    {
                                        cvs.View.Refresh();
                                    }
                                }
                                Popup_ProductNameDrop.PlacementTarget = tb;
                                // The popup's Tag carries the row's MatchObj, so whatever the
                                // popup selects can be tied back to this row.
                                Popup_ProductNameDrop.Tag = match;
                                Popup_ProductNameDrop.IsOpen = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Ranks imported products by how closely their Name resembles spannerName and keeps the
        /// best 100 in GuessedImportedProducts; the list is cleared first, so an empty name leaves
        /// it empty.
        /// </summary>
        private void ImportProductGuess(string spannerName)
        {
            try
            {
                GuessedImportedProducts.Clear();
                if (!string.IsNullOrEmpty(spannerName))
                {
                    // Products with no name are skipped, and each remaining one is paired with its
                    // SimilarDescriptionsPercent score against spannerName.
                    List<(ImportProductObj imp, double score)> guesses = DataInterface.ImportedProducts
                        .Where(fn => !string.IsNullOrEmpty(fn.Name))
                        .Select(imp => (imp, score: SpannerFunctions.SimilarDescriptionsPercent(imp.Name, spannerName))).ToList();
                    // OrderByDescending is a stable sort, so products with equal scores keep their
                    // source order.
                    guesses = guesses.OrderByDescending(fn => fn.score).ToList();
                    // Caps the suggestions: 250 candidates give m = 100, while 30 candidates give
                    // m = 30.
                    int m = Math.Min(guesses.Count, 100);
                    for (int i = 0; i < m; i++)
                    {
                        GuessedImportedProducts.Add(guesses[i].imp);
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Ranks every named Doc.Products entry against importName with no cap, wrapping each in a
        /// new MatchObj whose AmMatched is true when at least one ProductMatches row already uses
        /// that product.
        /// </summary>
        private void SpannerProductGuess(string importName)
        {
            try
            {
                GuessedSpannerProducts.Clear();
                if (!string.IsNullOrEmpty(importName))
                {
                    // GroupJoin keeps every scored product, even one without matches, and counts
                    // the ProductMatches rows whose Product is that same object.
                    Doc.Products.Where(fn => !string.IsNullOrEmpty(fn.Name))
                        .Select(pr => ( pr, score: SpannerFunctions.SimilarDescriptionsPercent(pr.Name, importName))).ToList().GroupJoin(
                        ProductMatches.Where(fn => fn.Product != null),
                        sc => sc.pr,
                        pm => pm.Product,
                        (sc, pm) => (sc, cnt: pm.Count()))
                        .OrderByDescending(fn => fn.sc.score)
                        .ToList().ForEach(sm => GuessedSpannerProducts.Add(new MatchObj() { Product = sm.sc.pr, AmMatched = (sm.cnt > 0) }));
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Suggests imported products for a row's Spanner product, anchoring the popup to the
        /// sibling box tagged "ImportProductID"; with no guesses or no such box the popup is not
        /// opened.
        /// </summary>
        private void Button_ImportProductGuess_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn && btn.DataContext is MatchObj match && match.Product != null)
                {
                    ImportProductGuess(match.Product.Name);
                    if (GuessedImportedProducts.Count > 0 && btn.Parent is StackPanel sp)
                    {
                        var impProdID = sp.Children.OfType<TextBox>().FirstOrDefault(fn => fn.Tag != null && fn.Tag is string && (string)fn.Tag == "ImportProductID");
                        if (impProdID is not null)
                        {
                            Popup_GuessImportDrop.PlacementTarget = impProdID;
                            Popup_GuessImportDrop.Tag = match;
                            Popup_GuessImportDrop.IsOpen = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Flattens the time, outlet and measure combo selections into one sales index, with time
        /// varying fastest, then outlet, then measure.
        /// </summary>
        private void CalculateExcelSalesIndex()
        {
            try
            {
                // For example, with 12 times and 3 outlets, time 2, outlet 1 and measure 2 give 2
                // + 1*12 + 2*3*12 = 86.
                ExcelSalesDataIndex = ComboBox_ExcelTime.SelectedIndex + ComboBox_ExcelOutlet.SelectedIndex * DataInterface.importedTimeCount + ComboBox_ExcelMeasure.SelectedIndex * DataInterface.importedOutletCount * DataInterface.importedTimeCount;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Any change to the three Excel combo boxes recomputes the sales index.
        /// </summary>
        private void ComboBox_ExcelSalesIndex_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                CalculateExcelSalesIndex();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Maps the checked radio button's Tag to positionsFilterIndex: "Any" gives 0, "Plan" 1 and
        /// "Doc" 2.
        /// </summary>
        private void RadioButton_PositionsFilter_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is RadioButton rdb)
                {
                    if (rdb.Tag is string tag)
                    {
                        // An unknown or missing Tag leaves positionsFilterIndex unchanged, but the
                        // filter is still recalculated below.
                        switch (tag)
                        {
                            case "Any":
                                positionsFilterIndex = 0;
                                break;
                            case "Plan":
                                positionsFilterIndex = 1;
                                break;
                            case "Doc":
                                positionsFilterIndex = 2;
                                break;
                        }
                    }
                }
                CalculateSpannerProductsFilter();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void RadioButton_MatchToSpanner_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Acts only for a real Checked event once the window is loaded, so checks raised
                // while the window initialises do not rebuild the rows.
                if (sender == RadioButton_MatchToSpanner && e.RoutedEvent.Name == "Checked" && IsLoaded)
                {
                    // In Spanner mode the Spanner search criteria are reset, and the other radio
                    // button is unchecked by hand.
                    spannerProductsIDCriteria = string.Empty;
                    spannerProductsNameCriteria = new string[0];
                    RadioButton_MatchToExcel.IsChecked = false;
                    DataInterface.MatchToSpanner = true;
                    // Every row needs a Spanner product in this mode, so rows without one are
                    // dropped.
                    ProductMatches.Where(fn => fn.Product == null).ToList().ForEach(fn => ProductMatches.Remove(fn));
                    // Within each product's group of rows, a row is removed when a later row in
                    // the group has the same import product ID, so the last row for each ID
                    // survives. For rows A(ID 5), B(ID 7), C(ID 5), only A is removed.
                    ProductMatches.Where(fn => fn.Product != null)
                        .GroupBy(fn => fn.Product)
                        .Select(fn => new { Product = fn.Key, Matches = fn.ToList() })
                        .Where(fn => fn.Matches.Count > 1)
                        .ToList()
                        .ForEach(grp =>
                        {
                            // The range stops one short of the last index because the last row has
                            // no later rows to compare with; grp.Matches is a snapshot, so
                            // removing from ProductMatches does not shift its indexes.
                            Enumerable.Range(0, grp.Matches.Count - 1)
                                .ToList()
                                .ForEach(i =>
                                {
                                    if (grp.Matches.Where((fn, ind) => ind > i && fn.ImportProduct.ID == grp.Matches[i].ImportProduct.ID).ToList().Count > 0)
                                    {
                                        ProductMatches.Remove(grp.Matches[i]);
                                    }
                                });
                        });
                    // Adds an empty row for each Doc product that no row references, so every
                    // Spanner product appears once or more.
                    Doc.Products
                        .GroupJoin(ProductMatches, pr => pr, pm => pm.Product, (pr, pm) => new { Product = pr, Count = pm.Count() })
                        .Where(fn => fn.Count == 0)
                        .ToList()
                        .ForEach(pr => ProductMatches.Add(new MatchObj() { Product = pr.Product }));
                    // The sorted order (Match, then product name) is captured before clearing,
                    // then written back, so the bound collection shows rows in the new order.
                    var pmObs = ProductMatches.OrderBy(fn => fn.Match).ThenBy(fn => fn.Product.Name).ToList();
                    // Sets each ImportedProducts entry's AmMatched to whether any row now
                    // references it.
                    ImportedProducts.GroupJoin(ProductMatches, imp => imp, pm => pm.ImportProduct, (imp, pm) => new { Product = imp, matches = pm.Count() }).ToList().ForEach(fn => fn.Product.AmMatched = (fn.matches > 0));
                    ProductMatches.Clear();
                    pmObs.ForEach(pm => ProductMatches.Add(pm));
                }
                else if (sender == RadioButton_MatchToExcel && e.RoutedEvent.Name == "Checked" && IsLoaded)
                {
                    // Excel mode mirrors Spanner mode: rows need an import product, and duplicates
                    // per import product are detected by Product.UPC.
                    importProductsIDCriteria = string.Empty;
                    importProductsNameCriteria = new string[0];
                    RadioButton_MatchToSpanner.IsChecked = false;
                    DataInterface.MatchToSpanner = false;
                    ProductMatches.Where(fn => fn.ImportProduct == null).ToList().ForEach(fn => ProductMatches.Remove(fn));
                    ProductMatches.Where(fn => fn.ImportProduct != null)
                        .GroupBy(fn => fn.ImportProduct)
                        .Select(fn => new { ImportProduct = fn.Key, Matches = fn.ToList() })
                        .Where(fn => fn.Matches.Count > 1)
                        .ToList()
                        .ForEach(grp =>
                        {
                            Enumerable.Range(0, grp.Matches.Count - 1)
                                .ToList()
                                .ForEach(i =>
                                {
                                    if (grp.Matches.Where((fn, ind) => ind > i && fn.Product.UPC == grp.Matches[i].Product.UPC).ToList().Count > 0)
                                    {
                                        ProductMatches.Remove(grp.Matches[i]);
                                    }
                                });
                        });
                    // Adds an empty row for each DataInterface.ImportedProducts entry that no row
                    // references.
                    DataInterface.ImportedProducts.GroupJoin(ProductMatches, imp => imp, pm => pm.ImportProduct, (imp, pm) => new { imp = imp, cnt = pm.Count() })
                        .Where(fn => fn.cnt == 0)
                        .ToList()
                        .ForEach(imp => ProductMatches.Add(new MatchObj() { ImportProduct = imp.imp }));
                    var pmObs = ProductMatches.OrderBy(fn => fn.Match).ThenBy(fn => fn.ImportProduct.Name).ToList();
                    ProductMatches.Clear();
                    pmObs.ForEach(pm => ProductMatches.Add(pm));
                    // SpannerProductsMatch is rebuilt with one entry per Doc product, flagged
                    // AmMatched when any row uses it.
                    SpannerProductsMatch.Clear();
                    Doc.Products.GroupJoin(ProductMatches, pr => pr, pm => pm.Product, (pr, pm) => new { pr = pr, cnt = pm.Count() })
                        .ToList()
                        .ForEach(fn => SpannerProductsMatch.Add(new MatchObj() { Product = fn.pr, AmMatched = (fn.cnt > 0)}));
                }
                // The event is marked handled, and the column widths are reset even when neither
                // mode branch ran.
                e.Handled = true;
                ResetMatchProductsColumnWidths();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Shows a row only if it passes all four active criteria; when a criterion is active, an
        /// item that is not a MatchObj or has no import product fails it.
        /// </summary>
        private void CollectionViewSource_ProductMatches2_Filter(object sender, FilterEventArgs e)
        {
            try
            {
                var rslt = e;
                // Name terms combine with AND, each matched case-insensitively anywhere in the
                // name: the terms "cola" and "diet" accept "Diet Cola 2L" but reject "Cola 2L".
                rslt.Accepted = (importProductsNameCriteria.Length == 0 || importProductsNameCriteria
                        .All(fn => e.Item is MatchObj && ((MatchObj)e.Item).ImportProduct != null && ((MatchObj)e.Item).ImportProduct.Name.IndexOf(fn, StringComparison.OrdinalIgnoreCase) > -1))
                    && (importProductsIDCriteria.Length == 0 || e.Item is MatchObj && ((MatchObj)e.Item).ImportProduct != null && ((MatchObj)e.Item).ImportProduct.ID.IndexOf(importProductsIDCriteria, StringComparison.OrdinalIgnoreCase) > -1)
                    && (double.IsNaN(excelSalesDataMin) || e.Item is MatchObj && ((MatchObj)e.Item).ImportProduct != null && ((MatchObj)e.Item).ImportProduct.Sales[excelSalesDataIndex] > excelSalesDataMin)
                    && (double.IsNaN(excelSalesDataMax) || (e.Item is MatchObj && ((MatchObj)e.Item).ImportProduct != null && ((MatchObj)e.Item).ImportProduct.Sales[excelSalesDataIndex] < excelSalesDataMax));
            }
            catch
            {
                // Any error while testing, for example an index outside the Sales array, shows the
                // row rather than hiding it.
                e.Accepted = true;
            }
        }

        /// <summary>
        /// Reacts to edits of a Spanner product ID box; the popup is anchored to the sibling box
        /// tagged "ProductID", which must exist for the search to run.
        /// </summary>
        private void TextBox_ProductID_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (sender is TextBox tbx && tbx.DataContext is MatchObj match && tbx.Parent is StackPanel sp)
                {
                    var txtx = sp.Children.OfType<TextBox>().FirstOrDefault(tbx => tbx.Tag != null && tbx.Tag is string && (string)tbx.Tag == "ProductID");
                    // This countdown has three steps: "Delete" becomes "Dele", then "Del", then
                    // null, so three text changes pass without a search.
                    if (sp.Tag != null && sp.Tag is string tagstr && tagstr.StartsWith("Del"))
                    {
                        if ((string)sp.Tag == "Delete")
                        {
                            sp.Tag = "Dele";
                        }
                        else if ((string)sp.Tag == "Dele")
                        {
                            sp.Tag = "Del";
                        }
                        else
                        {
                            sp.Tag = null;
                        }
                    }
                    else if (txtx is not null)
                    {
                        // Only one Spanner criterion is active at a time, so an ID search clears
                        // the UPC and name criteria.
                        if (!string.IsNullOrEmpty(spannerProductsUPCCriteria)) { spannerProductsUPCCriteria = string.Empty; }
                        if (spannerProductsNameCriteria.Length != 0) { spannerProductsNameCriteria = new string[0]; }
                        if (spannerProductsIDCriteria != tbx.Text) { spannerProductsIDCriteria = tbx.Text; }
                        // Refreshing the SpannerProducts view re-applies its filter with the new
                        // ID before the popup opens.
                        object rsrc = Resources["SpannerProducts"];
                        if (rsrc is CollectionViewSource cvs && cvs.View is not null)
                        {
                            cvs.View.Refresh();
                        }
                        Popup_SpannerProductDrop.PlacementTarget = txtx;
                        Popup_SpannerProductDrop.Tag = match;
                        Popup_SpannerProductDrop.IsOpen = true;
                    }
                }
            }
            catch (Exception ex)
            { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Handles a Spanner UPC box the same way as the ID box, but sets the UPC criterion and
        /// clears the ID and name criteria.
        /// </summary>
        private void TextBox_ProductUPC_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (sender is TextBox tbx && tbx.DataContext is MatchObj match && tbx.Parent is StackPanel sp)
                {
                    // The popup is still anchored to the "ProductID" box, so the UPC search is
                    // skipped when that box is missing.
                    var txtx = sp.Children.OfType<TextBox>().FirstOrDefault(tbx => tbx.Tag != null && tbx.Tag is string && (string)tbx.Tag == "ProductID");
                    if (sp.Tag != null && sp.Tag is string tagstr && tagstr.StartsWith("Del"))
                    {
                        if ((string)sp.Tag == "Delete")
                        {
                            sp.Tag = "Dele";
                        }
                        else if ((string)sp.Tag == "Dele")
                        {
                            sp.Tag = "Del";
                        }
                        else
                        {
                            sp.Tag = null;
                        }
                    }
                    else
                    {
                        if (txtx is not null)
                        {
                            if (!string.IsNullOrEmpty(spannerProductsIDCriteria)) { spannerProductsIDCriteria = string.Empty; }
                            if (spannerProductsNameCriteria.Length != 0) { spannerProductsNameCriteria = new string[0]; }
                            // The criterion is reassigned only when the text differs, but the view
                            // is refreshed and the popup opened either way.
                            if (spannerProductsUPCCriteria != tbx.Text) { spannerProductsUPCCriteria = tbx.Text; }
                            object rsrc = Resources["SpannerProducts"];
                            if (rsrc is CollectionViewSource cvs && cvs.View is not null)
                            {
                                cvs.View.Refresh();
                            }
                            Popup_SpannerProductDrop.PlacementTarget = txtx;
                            Popup_SpannerProductDrop.Tag = match;
                            Popup_SpannerProductDrop.IsOpen = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            { MainWindow.SharedApp.ProcessError(ex); }
        }
    }
}
