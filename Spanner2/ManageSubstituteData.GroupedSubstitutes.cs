/*
 * Lets the user extend substitute relations and keeps a virtualised product-by-product matrix in
 * step with scrolling. A button's Tag picks one of two directions. One copies a product's missing
 * links from products that already list it as a substitute; the other adds back-links from each
 * listed substitute to the product. Both directions grow the receiving product's total demand and
 * rescale its lost demand. Both record every edit in substituteValueChanges and
 * additionalSubstitutes for saving later. The scroll handler works out the visible window of the
 * matrix, loads only those records and header entries, and keeps the header viewers aligned with
 * the main one.
 */
using MathNet.Numerics.Distributions;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Dynamic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Xml.Linq;
using System.Reflection.Metadata.Ecma335;


namespace Spanner2
{
    public partial class ManageSubstituteData
    {
        /// <summary>
        /// Adds to the product in Item1 a substitute entry for each product in Item2 that is not
        /// yet listed but does list Item1 among its own substitutes. Each new entry reuses the
        /// transferred demand of that reverse link.
        /// </summary>
        private void CopySubstitutesOf(Tuple<ProductObj, List<ProductObj>, StringStringStringObj> productSubstitute) // Copy the correct substitutes to all products
        {
            // With no related products there is nothing to copy, so the product, its logs and its
            // colour are left untouched.
            if (productSubstitute.Item2.Count > 0) 
            {
                // Group join of Item2 against Item1's current substitute entries: a product whose
                // group is empty has no entry yet. Entries with a null Product are ignored.
                List<ProductObj> missingProductsFromAlternates = (from fn in (from pr in
                            productSubstitute.Item2
                        join sv in (from sv in productSubstitute.Item1.Substitutes[selectedSubstituteIndex].Substitutes where sv.Product != null select sv) on pr equals sv.Product into d
                        select new { product = pr, missing = d.Count() == 0}) where fn.missing == true select fn.product).ToList(); // Products that are missing in 
                                                                                // substitute of this product variable.

                if (missingProductsFromAlternates.Count > 0)                                   // Get corresponding actual substitutes and add them to productSubstitutes
                {
                    // Pairs each missing product with its own entry pointing back at Item1.
                    // Products without such a back-link are dropped, so toAdd can be empty even
                    // when products are missing.
                    var toAdd = (from fn in ((from pr in missingProductsFromAlternates
                            select new
                            {
                                product = pr,
                                backSubstitute = (from sv in pr.Substitutes[selectedSubstituteIndex].Substitutes where sv.Product == productSubstitute.Item1 select sv).FirstOrDefault()})) where fn.backSubstitute != null select fn).ToList();

                    // At most one pending change per product is kept in substituteValueChanges.
                    Tuple<ProductObj, SubstitutionObj, double, double, double, double> substituteValueChange = (from tpl in
                                                                                                                    this.substituteValueChanges where tpl.Item1 == productSubstitute.Item1 select tpl).FirstOrDefault();
                    // The old change is removed here and a fresh one is added at the end. Its
                    // Item3/Item5 hold the totals from before the first edit, so repeated copies
                    // keep scaling against the original figures rather than already changed ones.
                    if (substituteValueChange != null) this.substituteValueChanges.Remove(substituteValueChange);
                    // Example: original total 100 and lost 10, then an edit raised the total to
                    // 150; a second call still reads 100 and 10 here.
                    double dTotalDemand = substituteValueChange == null ? productSubstitute.Item1.Substitutes[selectedSubstituteIndex].totalDemand : substituteValueChange.Item3;
                    double dLostDemand = substituteValueChange == null ? productSubstitute.Item1.Substitutes[selectedSubstituteIndex].lostDemand : substituteValueChange.Item5;

                    Tuple<ProductObj, SubstitutionObj, List<SubstitutionObj.SubstitutionValueObj>> alreadyAdditionallyAdd = (from tpl in
                                                                                                    this.additionalSubstitutes where tpl.Item1 == productSubstitute.Item1 select tpl).FirstOrDefault();
                    // Created once per product and then reused. Item3 collects only the entries
                    // added in this dialog, so they can be saved when it closes.
                    if (alreadyAdditionallyAdd == null) this.additionalSubstitutes.Add(alreadyAdditionallyAdd = new Tuple<ProductObj, SubstitutionObj, List<SubstitutionObj.SubstitutionValueObj>>(productSubstitute.Item1, productSubstitute.Item1.Substitutes[selectedSubstituteIndex], new List<SubstitutionObj.SubstitutionValueObj>()));

                    // Each added entry raises the product's total demand by the transferred demand
                    // it carries, via the TotalDemand property.
                    toAdd.ForEach(fn =>
                    {
                        SubstitutionObj.SubstitutionValueObj svo = new SubstitutionObj.SubstitutionValueObj() { Product = fn.product, transferredDemand = fn.backSubstitute.transferredDemand };
                        alreadyAdditionallyAdd.Item2.Substitutes.Add(svo);         // Save this connection to additionalSubstitutes, for refreshing view and 
                        alreadyAdditionallyAdd.Item3.Add(svo);                     // Save changes after closing Manage Substitutes
                        productSubstitute.Item1.Substitutes[selectedSubstituteIndex].TotalDemand += svo.transferredDemand;
                    });
                    // Lost demand is rebuilt from scratch when it was zero; otherwise it is kept
                    // in proportion to total demand.
                    if (dLostDemand == 0)                                            // Original product substitute relation made the "lost sales" 0
                    {
                        double sum = productSubstitute.Item2.Sum(pr => pr.Substitutes[selectedSubstituteIndex].totalDemand);  // New relations to other substitutes of this demand

                        if (sum > 0)                                                 // Demand of substitutes > 0. If the demand is 0 then this substitute was the only one
                        {
                            // Example: Item2 totals 50 and 150 (sum 200) with lost 10 and 30 gives
                            // 40/200 = 0.2; a new total of 120 then gets lost demand 24.
                            double LostDemandFraction = productSubstitute.Item2.Sum(pr => pr.Substitutes[selectedSubstituteIndex].lostDemand) / sum;  // What percentage of their own demand was lost by other subs?

                            // Reads totalDemand from the stored SubstitutionObj, which now
                            // includes the increases made above.
                            productSubstitute.Item1.Substitutes[selectedSubstituteIndex].LostDemand = LostDemandFraction * alreadyAdditionallyAdd.Item2.totalDemand;  // Add "lost" demand
                        }
                    }
                    else                                                             // Lost demand expanded (proportional to total demand)
                    {
                        // Keeps the original lost-to-total ratio: lost 10 of 100, new total 150,
                        // gives lost 15. A zero original total leaves lost demand unchanged.
                        if (dTotalDemand > 0) productSubstitute.Item1.Substitutes[selectedSubstituteIndex].LostDemand = dLostDemand * alreadyAdditionallyAdd.Item2.totalDemand / dTotalDemand;
                    }
                    // Tuple layout: product, its substitution, original total, new total, original
                    // lost, new lost.
                    this.substituteValueChanges.Add(new Tuple<ProductObj, SubstitutionObj, double, double, double, double>(productSubstitute.Item1, productSubstitute.Item1.Substitutes[selectedSubstituteIndex], dTotalDemand, productSubstitute.Item1.Substitutes[selectedSubstituteIndex].totalDemand, dLostDemand, productSubstitute.Item1.Substitutes[selectedSubstituteIndex].lostDemand));  // Save changes after closing Manage Substitutes

                    // The sort index depends on the product and its related products, so it is
                    // recomputed after the links change and stored as text in the row's string
                    // object.
                    int colorIndex = this.ProductSort(productSubstitute.Item1, productSubstitute.Item2);            // Refresh background color
                    productSubstitute.Item3.String1 = this.ProductBackground(colorIndex);
                    productSubstitute.Item3.String2 = colorIndex.ToString();

                    // Raises the change notification for Substitutes so views bound to the product
                    // refresh.
                    productSubstitute.Item1.CallPropertyChanged("Substitutes");
                }
            }
        }

        /// <summary>
        /// The reverse of CopySubstitutesOf: each product listed among Item1's substitutes but
        /// absent from Item2 gets an entry pointing back at Item1 and is appended to Item2.
        /// </summary>
        private void CopySubstitutes(Tuple<ProductObj, List<ProductObj>, StringStringStringObj> productSubstitute) // Take over substitute from substitutes
        {
                // Group join of Item1's substitute entries against Item2; an empty group means
                // that substitute's product is not in Item2 yet.
                List<SubstitutionObj.SubstitutionValueObj> missingAlternatesFromProducts = (from fn in (from sv in
                         productSubstitute.Item1.Substitutes[selectedSubstituteIndex].Substitutes where sv.Product != null // For each substitute for which a product exists :
                                                                                join pr in productSubstitute.Item2 on sv.Product equals pr into d
                                                                                select new { substitute = sv, missing = d.Count() == 0}) where fn.missing == true select fn.substitute).ToList();

                foreach (SubstitutionObj.SubstitutionValueObj subsToAdd in missingAlternatesFromProducts)            // For each missing substitute
                {
                    // Same bookkeeping as in CopySubstitutesOf, but keyed on the substitute's
                    // product, because that product's demand changes here.
                    Tuple<ProductObj, SubstitutionObj, double, double, double, double> substituteValueChange = (from tpl in         // check substitute value change
                                                                                           this.substituteValueChanges where tpl.Item1 == subsToAdd.Product select tpl).FirstOrDefault();
                    if (substituteValueChange != null) this.substituteValueChanges.Remove(substituteValueChange);
                    double dTotalDemand = substituteValueChange == null ? subsToAdd.Product.Substitutes[selectedSubstituteIndex].totalDemand : substituteValueChange.Item3;
                    double dLostDemand = substituteValueChange == null ? subsToAdd.Product.Substitutes[selectedSubstituteIndex].lostDemand : substituteValueChange.Item5;

                    Tuple<ProductObj, SubstitutionObj, List<SubstitutionObj.SubstitutionValueObj>> alreadySubAdded = (from tpl in // check additional substitutes
                                                                                                         this.additionalSubstitutes where tpl.Item1 == subsToAdd.Product select tpl).FirstOrDefault();
                    // Found or created per substitute product, so several calls for different
                    // products each add their entries to the right list.
                    if (alreadySubAdded == null) this.additionalSubstitutes.Add(alreadySubAdded = new Tuple<ProductObj, SubstitutionObj, List<SubstitutionObj.SubstitutionValueObj>>(subsToAdd.Product,
                        subsToAdd.Product.Substitutes[selectedSubstituteIndex], new List<SubstitutionObj.SubstitutionValueObj>()));

                    // The back-link copies the transferred demand of Item1's forward entry.
                    SubstitutionObj.SubstitutionValueObj svo = new SubstitutionObj.SubstitutionValueObj() { Product = productSubstitute.Item1, transferredDemand = subsToAdd.transferredDemand };
                    alreadySubAdded.Item2.Substitutes.Add(svo);         // Save this connection to additionalSubstitutes, for refreshing view and 
                    alreadySubAdded.Item3.Add(svo);                      // Save changes after closing Manage Substitutes
                    // Adding the product to Item2 before the lost-demand step below means the
                    // fallback average includes this product and its just-raised total.
                    if (!productSubstitute.Item2.Contains(subsToAdd.Product)) productSubstitute.Item2.Add(subsToAdd.Product);
                    // Uses the forward entry's transferred demand, the same value stored in the
                    // new back-link.
                    subsToAdd.Product.Substitutes[selectedSubstituteIndex].TotalDemand += subsToAdd.transferredDemand;

                    // Example: original lost 10 of 100, new total 130, gives 13. If either
                    // original value is zero, the average-ratio fallback below is used instead.
                    if (dLostDemand > 0 && dTotalDemand > 0) subsToAdd.Product.Substitutes[selectedSubstituteIndex].LostDemand = dLostDemand * subsToAdd.Product.Substitutes[selectedSubstituteIndex].totalDemand / dTotalDemand;
                    else
                    {
                        double sum = productSubstitute.Item2.Sum(pr => pr.Substitutes[selectedSubstituteIndex].totalDemand);  // New relations to other substitutes of this demand

                        if (sum > 0)                                                 // Demand of substitutes > 0. If the demand is 0 then this substitute was the only one
                        {
                            double LostDemandFraction = productSubstitute.Item2.Sum(pr => pr.Substitutes[selectedSubstituteIndex].lostDemand) / sum;  // What percentage of their own demand was lost by other subs?

                            subsToAdd.Product.Substitutes[selectedSubstituteIndex].LostDemand = LostDemandFraction * subsToAdd.Product.Substitutes[selectedSubstituteIndex].totalDemand;  // Part of own demand is lost
                        }

                    }
                    // Same tuple layout as in CopySubstitutesOf: product, substitution, original
                    // total, new total, original lost, new lost.
                    this.substituteValueChanges.Add(new Tuple<ProductObj, SubstitutionObj, double, double, double, double>(subsToAdd.Product, subsToAdd.Product.Substitutes[selectedSubstituteIndex], dTotalDemand, subsToAdd.Product.Substitutes[selectedSubstituteIndex].totalDemand, dLostDemand, subsToAdd.Product.Substitutes[selectedSubstituteIndex].lostDemand));  // Save changes after closing Manage Substitutes

                    // Recomputed inside the loop because Item2 grows with each added product.
                    int colorIndex = this.ProductSort(productSubstitute.Item1, productSubstitute.Item2);            // Refresh background color
                    productSubstitute.Item3.String1 = this.ProductBackground(colorIndex);
                    productSubstitute.Item3.String2 = colorIndex.ToString();
                }
                // Removing the tuple and inserting it back at its old index keeps the list order
                // unchanged while the collection reports a change for this row.
                int index = this.ProductSubstitutes.IndexOf(productSubstitute);
                this.ProductSubstitutes.Remove(productSubstitute);
                this.ProductSubstitutes.Insert(index, productSubstitute);
        }

        /// <summary>
        /// Routes a button click to one of the copy methods. The button's DataContext must be the
        /// row tuple and its Tag names the direction; other tags do nothing.
        /// </summary>
        private void Button_OpenPop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.Button button && button.Tag is string selector)
                {
                    if (selector != null && button.DataContext is Tuple<ProductObj, List<ProductObj>, StringStringStringObj> productSubstitute)
                    {              // Everything needs to be filled
                        // The Tag "Substitutes" runs CopySubstitutesOf and "SubstitutesOf" runs
                        // CopySubstitutes.
                        switch (selector)
                        {
                            case "Substitutes": CopySubstitutesOf(productSubstitute); break;
                            case "SubstitutesOf": CopySubstitutes(productSubstitute); break;
                        }
                    }
                }
            }

            catch (Exception exc)
            {
                // Errors from either copy method are handed to the application's shared error
                // handler instead of escaping the event handler.
                MainWindow.SharedApp.ProcessError(exc);
            }
        }

        private void UpdateGroupSubstitutesCollection(int firstRow, int lastRow, int firstColumn, int lastColumn) // Get Product matrix based on first and last row and column
        {
            // Clips the requested window to the data. Example: firstRow 3, lastRow 10 with 8 data
            // rows gives min(8, 5) = 5 rows, that is rows 3 to 7.
            int rowCount = Math.Min(lastRow - firstRow + 1, this.productXRecords.Count - firstRow);
            // Column count is taken from the first row, so every row is expected to be at least
            // that long.
            int totalColumns = this.productXRecords.Count > 0 ? this.productXRecords[0].Count : 0;
            int columnCount = Math.Min(lastColumn - firstColumn + 1, totalColumns - firstColumn);
            List<ProductXRecord> productXRecordsToShow = new List<ProductXRecord>(rowCount * columnCount);             // Create a new list (View might be vaster than Data)
            // Exclusive loop bounds built from the clipped counts.
            int lastRowBorder = firstRow + rowCount, lastColumnBorder = firstColumn + columnCount;
            for (int i = firstRow; i < lastRowBorder; i++)
            {
                List<ProductXRecord> dataRow = this.productXRecords[i];
                for (int j = firstColumn; j < lastColumnBorder; j++)
                {
                    ProductXRecord dataRecord = dataRow[j];
                    // Null cells are empty positions in the matrix and are not shown.
                    if (dataRecord != null)
                    {
                        productXRecordsToShow.Add(dataRecord);
                    }
                }
            }

            // Updating ProductXRecords in place, rather than replacing it, keeps records that stay
            // visible in the collection. The hash sets make each membership test constant time.
            HashSet<ProductXRecord> setNewProductXRecords = new HashSet<ProductXRecord>(productXRecordsToShow);
            // Walks backwards so that RemoveAt does not shift the indices still to be visited.
            for (int i = this.ProductXRecords.Count - 1; i >= 0; i--)                                                   // Remove old records
            {
                if (!setNewProductXRecords.Contains(this.ProductXRecords[i]))
                    this.ProductXRecords.RemoveAt(i);
            }

            HashSet<ProductXRecord> setCurrentProductXRecords = new HashSet<ProductXRecord>(this.ProductXRecords);      // Add new records
            foreach (ProductXRecord record in productXRecordsToShow)
            {
                if (!setCurrentProductXRecords.Contains(record))
                    this.ProductXRecords.Add(record);
            }
        }

        /// <summary>
        /// Keeps GroupedProductsLeft equal to one header entry per row index from firstRow to
        /// lastRow. Each entry holds the product, its index and its vertical position, 16 units per
        /// row, matching the row height used in the scroll handler.
        /// </summary>
        private void UpdateGroupedProductsLeft(int firstRow, int lastRow)
        {
            // Clamps only the upper bound; firstRow comes from the scroll handler already limited
            // to zero or more.
            if (lastRow > this.ProductGrouping.Count - 1) lastRow = this.ProductGrouping.Count - 1;
            (from tpl in this.GroupedProductsLeft where tpl.Item2 < firstRow || tpl.Item2 > lastRow select tpl).ToList().ForEach(tpl => this.GroupedProductsLeft.Remove(tpl));

            // The query below keeps only the indices with no existing entry, so entries already
            // present are not added twice.
            List<int> countUp = new List<int>(lastRow - firstRow + 1);
            for (int r = firstRow; r <= lastRow; r++) countUp.Add(r);

            (from i in
              (from i in countUp
               join tpl in this.GroupedProductsLeft on i equals tpl.Item2 into d
               select d.Any() ? -1 : i)
             where i > -1 select i).ToList().ForEach(i => this.GroupedProductsLeft.Add(new Tuple<ProductObj, int, double>(this.ProductGrouping[i].product, i, 16d * i)));
        }

        /// <summary>
        /// Same as UpdateGroupedProductsLeft for the column headers, with positions 20 units apart
        /// to match the column width.
        /// </summary>
        private void UpdateGroupedProductsTop(int firstColumn, int lastColumn)
        {
            if (lastColumn > this.ProductGrouping.Count - 1) lastColumn = this.ProductGrouping.Count - 1;
            (from tpl in this.GroupedProductsTop where tpl.Item2 < firstColumn || tpl.Item2 > lastColumn select tpl).ToList().ForEach(tpl => this.GroupedProductsTop.Remove(tpl));

            // Indices already present in GroupedProductsTop are skipped by the query below.
            List<int> countUp = new List<int>(lastColumn - firstColumn + 1);
            for (int r = firstColumn; r <= lastColumn; r++) countUp.Add(r);

            (from i in
              (from i in countUp
               join tpl in this.GroupedProductsTop on i equals tpl.Item2 into d
               select d.Any() ? -1 : i)
             where i > -1 select i).ToList().ForEach(i => this.GroupedProductsTop.Add(new Tuple<ProductObj, int, double>(this.ProductGrouping[i].product, i, 20d * i)));
        }

        /// <summary>
        /// Turns the scroll position into row and column ranges, refreshes the matrix and both
        /// headers, and then mirrors the offsets onto the header viewers.
        /// </summary>
        private void ScrollViewer_GroupedSubstitutes_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                if (sender is ScrollViewer sv)
                {
                    // Calculate exact values (not rounded)
                    int firstRow = Convert.ToInt32(Math.Floor(sv.VerticalOffset / 16));  // Grid row height
                    // Example: VerticalOffset 40 and ViewportHeight 100 give firstRow floor(2.5) =
                    // 2 and lastRow ceil(8.75) = 9.
                    int lastRow = Convert.ToInt32(Math.Ceiling((sv.VerticalOffset + sv.ViewportHeight) / 16));
                    int firstColumn = Convert.ToInt32(Math.Floor(sv.HorizontalOffset / 20));  // column width
                    int lastColumn = Convert.ToInt32(Math.Ceiling((sv.HorizontalOffset + sv.ViewportWidth) / 20));

                    // Add buffer (1 row/column beyond visible area)
                    int buffer = 1;
                    // The buffer is applied on both sides for the matrix, but the headers get the
                    // buffered first index with the unbuffered last one.
                    firstRow = Math.Max(0, firstRow - buffer);
                    firstColumn = Math.Max(0, firstColumn - buffer);
                    // With the example above, matrix rows 1 to 10 are loaded while the left header
                    // covers rows 1 to 9.
                    this.UpdateGroupSubstitutesCollection(firstRow, lastRow + buffer, firstColumn, lastColumn + buffer);
                    this.UpdateGroupedProductsLeft(firstRow, lastRow);
                    this.UpdateGroupedProductsTop(firstColumn, lastColumn);

                    const double epsilon = 0.1;  // Threshold for ignoring minor floating-point differences

                    // The top header is given a right margin equal to the vertical scroll bar, so
                    // its columns stay aligned with the content above the bar. The epsilon check
                    // skips assigning the same margin again on every scroll.
                    if (sv.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                    {
                        // Adjust for vertical scrollbar width if present
                        if (Math.Abs(ScrollViewer_GroupedSubstitutes_Top.Margin.Right - SystemParameters.VerticalScrollBarWidth) > epsilon)
                        {
                            ScrollViewer_GroupedSubstitutes_Top.Margin = new Thickness(0, 0, SystemParameters.VerticalScrollBarWidth, 0);
                        }
                    }
                    else
                    {
                        // Reset margin if no scrollbar
                        if (Math.Abs(ScrollViewer_GroupedSubstitutes_Top.Margin.Right) > epsilon)
                        {
                            ScrollViewer_GroupedSubstitutes_Top.Margin = new Thickness(0, 0, 0, 0);
                        }
                    }

                    // Same logic for horizontal scrollbar
                    if (sv.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
                    {
                        // Likewise, the left header gets a bottom margin equal to the horizontal
                        // scroll bar height, so its rows line up with the content.
                        if (Math.Abs(ScrollViewer_GroupedSubstitutes_Left.Margin.Bottom - SystemParameters.HorizontalScrollBarHeight) > epsilon)
                        {
                            ScrollViewer_GroupedSubstitutes_Left.Margin = new Thickness(0, 0, 0, SystemParameters.HorizontalScrollBarHeight);
                        }
                    }
                    else
                    {
                        if (Math.Abs(ScrollViewer_GroupedSubstitutes_Left.Margin.Bottom) > epsilon)
                        {
                            ScrollViewer_GroupedSubstitutes_Left.Margin = new Thickness(0, 0, 0, 0);
                        }
                    }
                    // The headers follow the main viewer only along their own axis.
                    ScrollViewer_GroupedSubstitutes_Left.ScrollToVerticalOffset(sv.VerticalOffset);
                    ScrollViewer_GroupedSubstitutes_Top.ScrollToHorizontalOffset(sv.HorizontalOffset);
                }
            }
            catch { }
        }

        /// <summary>
        /// A wheel turn over the left header is cancelled there and re-raised as a MouseWheel event
        /// on the main viewer. The main viewer scrolls, and its ScrollChanged handler then moves
        /// the headers.
        /// </summary>
        private void ScrollViewer_GroupedSubstitutes_Left_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;       // Prevent default best behavior (ScrollViewer might capture it automatically)
            // A new args object is needed because the original has already been marked handled.
            MouseWheelEventArgs eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = MouseWheelEvent, Source = sender };
            ScrollViewer_GroupedSubstitutes.RaiseEvent(eventArg);
        }

        /// <summary>
        /// Same redirection for the top header, so all wheel scrolling goes through the main
        /// viewer.
        /// </summary>
        private void ScrollViewer_GroupedSubstitutes_Top_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;       // Prevent default best behavior (ScrollViewer might capture it automatically)
            MouseWheelEventArgs eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = MouseWheelEvent, Source = sender };
            ScrollViewer_GroupedSubstitutes.RaiseEvent(eventArg);
        }

        /// <summary>
        /// Takes pgr out of the matrix. If this leaves its group with a single product, that
        /// product is merged into the other group it is most substitutable with, or removed as well
        /// when no group scores above zero.
        /// </summary>
        private void ExcludeProductFromGrouping(ProductGroupingRecord pgr)
        {
            // Groups are identified by indices[0]; the list is taken before pgr is removed.
            List<ProductGroupingRecord> productGroupingRecords = (from rcd in ProductGrouping where rcd != pgr && rcd.indices[0] == pgr.indices[0] select rcd).ToList();     // Lists that need to be examined
            RemoveProductFromMatrix(pgr);
            // A group that still has two or more products after the removal, or one that held only
            // pgr, needs no further work.
            if (productGroupingRecords.Count == 1)                  // Was there a group of 2, after reducing with pgr, only one remains
            {
                List<ProductObj> reallocate = new List<ProductObj>() { productGroupingRecords[0].product };    // Product that needs reallocation
                // Scores every other group by MutualPercent between the remaining product and that
                // group's products and keeps the group with the highest score; FirstOrDefault
                // gives null when no other group exists.
                var index_score = (from g in from rcd in this.ProductGrouping
                                             where !(rcd.indices[0] == pgr.indices[0])                          // Only continue if this grouping has nothing to do with pgr
                                             group rcd by rcd.indices[0] into g                                 // If so, associate index of sublist with substitutability of record productGroupingRecord
                                             select new { index = g.Key, score = MutualPercent(reallocate, (from rcd in g select rcd.product).ToList()) } orderby g.score descending select g).FirstOrDefault();                 // Sort on substutuability, descending (just get highest one)

                if (index_score != null && index_score.score > 0)   // Some substitutability is found
                {
                    // The remaining product's group index and the best group's index are handed to
                    // MergeGrouping.
                    MergeGrouping(0, productGroupingRecords[0].indices[0], index_score.index);       // Merge groups
                }
                else RemoveProductFromMatrix(productGroupingRecords[0]);                                // Remove product from matrix, it has no usability
            }
        }





    }
}
