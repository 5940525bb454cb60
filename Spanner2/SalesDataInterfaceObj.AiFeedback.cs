/*
 * Builds a plain-text report, one line per list entry, that compares the products in a Spanner
 * document with the imported products after matching has run. It relies on state shared across
 * this partial class: `matches`, `matchToSpanner`, `ImportedProducts`, `addedOutlets` and the
 * imported measure, outlet and time index lists. The report states the matched and unmatched
 * counts on each side and then narrows the unmatched lists. Spanner products are narrowed by
 * classification and position filters, and import products by a sales value range. It then pages
 * both lists and prints them. Two private helpers compare row/column and index settings between
 * the measure, outlet and time dimensions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace Spanner2
{
    public partial class SalesDataInterfaceObj : INotifyPropertyChanged
    {
        // returns a list of strings with numbers of matched and unmatched products and failures
        public List<string> AiMatchFeedback(AiDataTransferModels.SalesDataUnmatchedFilter filter, DocumentObj doc)
        {
            // Every exit path returns this list, including the early guards and the catch, so
            // problems arrive as text lines rather than exceptions from inside the try.
            List<string> stats = new List<string>();

            try
            {
                // A null `matches` means matching has not run yet, and the report is then just
                // this one message.
                if (matches == null)
                {
                    stats.Add("Products have not been matched, step run out of sequence.");
                    return stats;
                }

                // Only matches that have a Product are checked, and any whose document differs by
                // `!=` from the one passed in stops the report.
                if (matches.Any(m => m.Product != null && m.Product.Doc != doc))
                {
                    stats.Add("Sales data interface products from the wrong document.");
                    return stats;
                }

                List<ProductObj> unmatchedProducts;
                List<ImportProductObj> unmatchedImportProducts;

                // `matchToSpanner` decides which side `matches` is built around. When it is true,
                // a match with no ImportProduct marks an unmatched Spanner product, and unmatched
                // imports are those in `ImportedProducts` that no match references. Otherwise the
                // roles swap.
                if (matchToSpanner)
                {

                    unmatchedProducts = matches.Where(m => m.ImportProduct == null).Select(m => m.Product).ToList();
                    unmatchedImportProducts = ImportedProducts.Except(matches.Where(m => m.ImportProduct != null).Select(m => m.ImportProduct)).ToList();
                }
                else
                {
                    unmatchedImportProducts = matches.Where(m => m.Product == null).Select(m => m.ImportProduct).ToList();
                    unmatchedProducts = doc.Products.Except(matches.Where(m => m.Product != null).Select(m => m.Product)).ToList();
                }

                // Matched is total minus unmatched. For example, 10 document products with 3
                // unmatched gives "There are 10 Spanner products in the active Spanner document, 7
                // are matched, 3 are unmatched".
                stats.Add("There " + (doc.Products.Count == 1 ? "is" : "are") + " " + doc.Products.Count +
                    " Spanner product" + (doc.Products.Count == 1 ? "" : "s") + " in the active Spanner document, " + (doc.Products.Count - unmatchedProducts.Count) + " " + ((doc.Products.Count - unmatchedProducts.Count == 1) ? "is" : "are") + " matched, " + unmatchedProducts.Count + " " + (unmatchedProducts.Count == 1 ? "is" : "are") + " unmatched");
                stats.Add("There " + (ImportedProducts.Count == 1 ? "is" : "are") + " " + ImportedProducts.Count +
                    " imported product" + (ImportedProducts.Count == 1 ? "" : "s") + ", " + (ImportedProducts.Count - unmatchedImportProducts.Count) + " " + ((ImportedProducts.Count - unmatchedImportProducts.Count == 1) ? "is" : "are") + " matched, " + unmatchedImportProducts.Count + " " + (unmatchedImportProducts.Count == 1 ? "is" : "are") + " unmatched");


                // Classification filters apply one after another, so together they act as an AND.
                // A heading missing from `doc.ClassificationHeadings` adds a message and that
                // filter is skipped.
                if (filter != null && filter.SpannerClassificationFilters != null)
                {

                    foreach (AiDataTransferModels.ClassificationFilter classificationFilter in filter.SpannerClassificationFilters)
                    {
                        // The heading's position picks the value out of each product's
                        // Classifications list. Products whose list is too short to have that
                        // position are dropped.
                        int indx = doc.ClassificationHeadings.IndexOf(classificationFilter.ClassificationName);
                        if (indx == -1)
                            stats.Add("ClassificationFilter " + classificationFilter.ClassificationName + " not found in " + doc.Name + " valid classification headings are: " + string.Join("|", doc.ClassificationHeadings));
                        else
                            unmatchedProducts = unmatchedProducts.Where(pr => pr.Classifications.Count > indx && classificationFilter.ClassificationValues.Contains(pr.Classifications[indx])).ToList();
                    }

                    // This count line is added whenever classification filters are present, even
                    // if every heading was unknown and nothing was filtered.
                    stats.Add("After classification filter there " + (unmatchedProducts.Count == 1 ? "is" : "are") + " " + unmatchedProducts.Count +
                    " unmatched Spanner product" + (unmatchedProducts.Count == 1 ? "" : "s"));

                }


                // Only the first entry is tested for the keywords "Any" or "Selected
                // Planogram"/"SelectedPlanogram", ignoring case. Any other first entry makes the
                // whole list a set of planogram IDs. For example, ["Any"] keeps products with at
                // least one position.
                if (filter != null && filter.SpannerPositionFilter != null && filter.SpannerPositionFilter.Count > 0)
                {
                    if (string.Equals(filter.SpannerPositionFilter[0], "Any", StringComparison.OrdinalIgnoreCase))
                        unmatchedProducts = unmatchedProducts.Where(pr => pr.Positions.Any()).ToList();
                    else if (string.Equals(filter.SpannerPositionFilter[0], "Selected Planogram", StringComparison.OrdinalIgnoreCase) || string.Equals(filter.SpannerPositionFilter[0], "SelectedPlanogram", StringComparison.OrdinalIgnoreCase))
                    {
                        // Without a selected planogram the list is left unfiltered, but the count
                        // line below is still added.
                        if (doc.SelectedPlanogram == null)
                        {
                            stats.Add("No selected planogram in document " + doc.Name);
                        }
                        else
                            unmatchedProducts = unmatchedProducts.Where(pr => pr.Positions.Any(psn => psn.Planogram == doc.SelectedPlanogram)).ToList();
                    }
                    else
                        unmatchedProducts = unmatchedProducts.Where(pr => pr.Positions.Any(psn => filter.SpannerPositionFilter.Contains(psn.Planogram.ID))).ToList();


                    stats.Add("After position filter there " + (unmatchedProducts.Count == 1 ? "is" : "are") + " " + unmatchedProducts.Count +
                    " unmatched Spanner product" + (unmatchedProducts.Count == 1 ? "" : "s"));


                }


                // These stay null unless a sales value filter is fully resolved. Later they both
                // filter import products and choose whether a value column is printed.
                List<int> measureFilterIndices = null;
                List<int> outletFilterIndices = null;
                List<int> timeFilterIndices = null;

                if (filter != null)
                {
                    // Sales filtering needs at least one of measure, outlet or time named, plus a
                    // minimum or a maximum. Otherwise unmatched import products pass through
                    // untouched.
                    if (filter.FilterByMeasure != null || filter.FilterByOutlet != null || filter.FilterByTime != null)
                    {
                        if (filter.MinSalesValue.HasValue || filter.MaxSalesValue.HasValue)
                        {

                            // A null measure means all imported measure indices. Otherwise the
                            // filter is matched against ShortDescription first and then Code, and
                            // the result is the position in `doc.Measures`.
                            if (filter.FilterByMeasure == null)
                                measureFilterIndices = importMeasuresIndices.ToList();
                            else if (doc.Measures.Any(m => m.ShortDescription == filter.FilterByMeasure))
                                measureFilterIndices = new List<int> { doc.Measures.IndexOf(doc.Measures.First(m => m.ShortDescription == filter.FilterByMeasure)) };
                            else if (doc.Measures.Any(m => m.Code == filter.FilterByMeasure))
                                measureFilterIndices = new List<int> { doc.Measures.IndexOf(doc.Measures.First(m => m.Code == filter.FilterByMeasure)) };
                            else
                                stats.Add("FilterByMeasure " + filter.FilterByMeasure + " not found on document " + doc.Name + ", available measures are: " + string.Join("|", doc.Measures.Select(m => m.ShortDescription)));


                            // Outlet indices place document outlets first and import-added outlets
                            // after them. With 5 document outlets, the second added outlet gets
                            // index 5 + 1 = 6.
                            if (filter.FilterByOutlet == null)
                                outletFilterIndices = importOutletsIndices.ToList();
                            else if (doc.Outlets.Any(o => o == filter.FilterByOutlet))
                                outletFilterIndices = new List<int> { doc.Outlets.IndexOf(doc.Outlets.First(o => o == filter.FilterByOutlet)) };
                            else if (addedOutlets.Any(o => o == filter.FilterByOutlet))
                                outletFilterIndices = new List<int> { doc.Outlets.Count + addedOutlets.IndexOf(addedOutlets.First(o => o == filter.FilterByOutlet)) };
                            else
                                stats.Add("FilterByOutlet " + filter.FilterByOutlet + " not found on document " + doc.Name + " or import added outlets, available outlets are: " + string.Join("|", doc.Outlets.Union(addedOutlets)));


                            // Time indices run 0 = Time1 Previous, 1 = Time1 Latest, 2 = Time2
                            // Previous, 3 = Time2 Latest. Free text is resolved by substring:
                            // Previous is checked before Latest, and Time1 before Time2.
                            if (filter.FilterByTime == null)
                                timeFilterIndices = importTimeIndices.ToList();
                            else if (filter.FilterByTime == "1P")
                                timeFilterIndices = new List<int> { 0 };
                            else if (filter.FilterByTime == "1L")
                                timeFilterIndices = new List<int> { 1 };
                            else if (filter.FilterByTime == "2P")
                                timeFilterIndices = new List<int> { 2 };
                            else if (filter.FilterByTime == "2L")
                                timeFilterIndices = new List<int> { 3 };
                            else if (filter.FilterByTime.Contains(doc.Previous))
                            {
                                // A text containing both the Time1 and the Time2 number as
                                // substrings resolves to Time1 here.
                                if (filter.FilterByTime.Contains(doc.Time1.ToString(CultureInfo.InvariantCulture)))
                                    timeFilterIndices = new List<int> { 0 };
                                else if (filter.FilterByTime.Contains(doc.Time2.ToString(CultureInfo.InvariantCulture)))
                                    timeFilterIndices = new List<int> { 2 };
                                else
                                {
                                    stats.Add("FilterByTime " + filter.FilterByTime + " not found on document " + doc.Name + ", available time codes are: 1P|1L|2P|2L or " + doc.Time1 + " Weeks " + doc.Previous + "|" + doc.Time1 + " Weeks " + doc.Latest + "|" + doc.Time2 + " Weeks " + doc.Previous + "|" + doc.Time2 + " Weeks " + doc.Latest);
                                    // Leaving this null blocks the sales filter further down, so
                                    // an unknown time never filters with a wrong period.
                                    timeFilterIndices = null;
                                }
                            }
                            else if (filter.FilterByTime.Contains(doc.Latest))
                            {
                                if (filter.FilterByTime.Contains(doc.Time1.ToString(CultureInfo.InvariantCulture)))
                                    timeFilterIndices = new List<int> { 1 };
                                else if (filter.FilterByTime.Contains(doc.Time2.ToString(CultureInfo.InvariantCulture)))
                                    timeFilterIndices = new List<int> { 3 };
                                else
                                {
                                    stats.Add("FilterByTime " + filter.FilterByTime + " not found on document " + doc.Name + ", available time codes are: 1P|1L|2P|2L or " + doc.Time1 + " Weeks " + doc.Previous + "|" + doc.Time1 + " Weeks " + doc.Latest + "|" + doc.Time2 + " Weeks " + doc.Previous + "|" + doc.Time2 + " Weeks " + doc.Latest);
                                    timeFilterIndices = null;
                                }
                            }
                            else
                            {
                                stats.Add("FilterByTime " + filter.FilterByTime + " not found on document " + doc.Name + ", available time codes are: 1P|1L|2P|2L or " + doc.Time1 + " Weeks " + doc.Previous + "|" + doc.Time1 + " Weeks " + doc.Latest + "|" + doc.Time2 + " Weeks " + doc.Previous + "|" + doc.Time2 + " Weeks " + doc.Latest);
                                timeFilterIndices = null;
                            }



                            // If any dimension failed to resolve, sales filtering is skipped
                            // entirely, and no "after sales data filter" line appears.
                            if (measureFilterIndices != null && outletFilterIndices != null && timeFilterIndices != null)
                            {

                                if (filter.MinSalesValue.HasValue && filter.MaxSalesValue.HasValue)
                                {
                                    // If the filter values carry a fraction, the int cast drops it
                                    // toward zero before comparing.
                                    int min = (int)filter.MinSalesValue.Value;
                                    int max = (int)filter.MaxSalesValue.Value;
                                    // A product is kept if any cell in the selected measures,
                                    // outlets and times has a finite value within range. It is
                                    // then ranked by its largest finite selected value, which is
                                    // not limited to the range. For example, values 50 and 500
                                    // with range 0–100 keep the product via 50 and rank it by 500.
                                    unmatchedImportProducts = unmatchedImportProducts.Where(ip => ip.importOperations.Any(op => measureFilterIndices.Contains(op.measureIndex) && outletFilterIndices.Contains(op.outletIndex) && timeFilterIndices.Contains(op.timeIndex) && double.IsFinite(op.Value) && op.Value >= min && op.Value <= max)).
                                    OrderByDescending(ip => ip.importOperations.Where(op => measureFilterIndices.Contains(op.measureIndex) && outletFilterIndices.Contains(op.outletIndex) && timeFilterIndices.Contains(op.timeIndex) && double.IsFinite(op.Value)).Max(op => op.Value)).ToList();

                                }
                                else if (filter.MinSalesValue.HasValue)
                                {
                                    // Same selection and ranking as above, but with only a lower
                                    // bound.
                                    int min = (int)filter.MinSalesValue.Value;
                                    unmatchedImportProducts = unmatchedImportProducts.Where(ip => ip.importOperations.Any(op => measureFilterIndices.Contains(op.measureIndex) && outletFilterIndices.Contains(op.outletIndex) && timeFilterIndices.Contains(op.timeIndex) && double.IsFinite(op.Value) && op.Value >= min)).
                                    OrderByDescending(ip => ip.importOperations.Where(op => measureFilterIndices.Contains(op.measureIndex) && outletFilterIndices.Contains(op.outletIndex) && timeFilterIndices.Contains(op.timeIndex) && double.IsFinite(op.Value)).Max(op => op.Value)).ToList();
                                }
                                else
                                {
                                    // Same selection and ranking, but with only an upper bound.
                                    int max = (int)filter.MaxSalesValue.Value;
                                    unmatchedImportProducts = unmatchedImportProducts.Where(ip => ip.importOperations.Any(op => measureFilterIndices.Contains(op.measureIndex) && outletFilterIndices.Contains(op.outletIndex) && timeFilterIndices.Contains(op.timeIndex) && double.IsFinite(op.Value) && op.Value <= max)).
                                    OrderByDescending(ip => ip.importOperations.Where(op => measureFilterIndices.Contains(op.measureIndex) && outletFilterIndices.Contains(op.outletIndex) && timeFilterIndices.Contains(op.timeIndex) && double.IsFinite(op.Value)).Max(op => op.Value)).ToList();
                                }


                                stats.Add("After sales data filter there " + (unmatchedImportProducts.Count == 1 ? "is" : "are") + " " + unmatchedImportProducts.Count +
                               " unmatched import product" + (unmatchedImportProducts.Count == 1 ? "" : "s"));
                            }
                        }
                    }
                }

                // Any value other than "all" is split on "to" after lowercasing. For example, "10
                // to 20" skips 10 and takes 10 from each list. Text that does not give two
                // integers leaves both lists whole.
                int start = 0;
                int end = Math.Max(unmatchedImportProducts.Count, unmatchedProducts.Count);
                if (filter != null && !filter.UnmatchedToReturn.Equals("all", StringComparison.OrdinalIgnoreCase))
                {
                    string[] parts = filter.UnmatchedToReturn.ToLower().Split("to").Select(s => s.Trim()).ToArray();
                    if (parts.Length == 2)
                    {
                        if (int.TryParse(parts[0], out start) && int.TryParse(parts[1], out end))
                        {
                            // The same range applies to both lists independently, so a shorter
                            // list can come back empty while the other still has rows.
                            unmatchedProducts = unmatchedProducts.Skip(start).Take(end - start).ToList();
                            unmatchedImportProducts = unmatchedImportProducts.Skip(start).Take(end - start).ToList();
                        }
                    }
                }
                // Rows are tab-separated so they can be read back as columns.
                if (unmatchedProducts.Count > 0)
                {
                    stats.Add(string.Empty);
                    stats.Add("Unmatched Spanner Products:");
                    stats.Add("ID\tUPC\tName");
                    stats.AddRange(unmatchedProducts.Select(pr => pr.ID + "\t" + pr.UPC + "\t" + pr.Name));
                }
                // Import products keep the descending sales order from the filter, if it ran.
                if (unmatchedImportProducts.Count > 0)
                {
                    stats.Add(string.Empty);
                    stats.Add("Unmatched Import Products:");

                    // A value column is printed only when exactly one measure, outlet and time
                    // were resolved. The measure index must also fall inside `doc.Measures`,
                    // because imported measure indices are not checked against it.
                    if (measureFilterIndices != null && measureFilterIndices.Count == 1 && measureFilterIndices[0] >= 0 && doc.Measures.Count > measureFilterIndices[0] && outletFilterIndices != null && outletFilterIndices.Count == 1 && timeFilterIndices != null && timeFilterIndices.Count == 1)
                    {
                        string measureDesc = doc.Measures[measureFilterIndices[0]].ShortDescription;
                        // This reverses the outlet offset used above: an index at or past
                        // `doc.Outlets.Count` maps back into `addedOutlets`.
                        string outlet = outletFilterIndices[0] >= doc.Outlets.Count ? addedOutlets[outletFilterIndices[0] - doc.Outlets.Count] : doc.Outlets[outletFilterIndices[0]];
                        // Integer division by 2 picks Time1 (0, 1) or Time2 (2, 3), and the
                        // remainder picks Previous (even) or Latest (odd). For example, index 3
                        // gives "Time2 Weeks Latest".
                        string time = (timeFilterIndices[0] / 2 == 0 ? doc.Time1 : doc.Time2) + " Weeks " + (timeFilterIndices[0] % 2 == 0 ? doc.Previous : doc.Latest);
                        stats.Add("ID\tDescription\t" + outlet + " " + measureDesc + " " + time);
                        // Several operations can hit the same cell, so their finite values are
                        // joined with spaces, and the cell is empty when none qualify.
                        stats.AddRange(unmatchedImportProducts.Select(ip => ip.ID + "\t" + ip.Name + "\t" + string.Join(" ", ip.importOperations.Where(op => op.measureIndex == measureFilterIndices[0] && op.outletIndex == outletFilterIndices[0] && op.timeIndex == timeFilterIndices[0] && double.IsFinite(op.Value)).Select(op => op.Value.ToString()))));
                    }
                    else
                    {
                        stats.Add("ID\tDescription");
                        stats.AddRange(unmatchedImportProducts.Select(ip => ip.ID + "\t" + ip.Name));
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message is added after whatever lines were already collected, so a
                // partial report is still returned.
                stats.Add(ex.Message);
            }

            return stats;
        }

        private bool OutletIndependent()
        {
            // Two dimensions count as distinct when either their row/column setting or their index
            // differs. Outlet-independent means outlet is distinct from time and from measure.
            var o1 = (outletRowCol != timeRowCol || outletIndex != timeIndex);
            var o2 = (measureRowCol != outletRowCol || measureIndex != outletIndex);

            return o1 && o2;
        }

        private bool TimeIndependent()
        {
            // Time-independent means time is distinct from outlet and from measure, using the same
            // pairwise test.
            var o1 = (outletRowCol != timeRowCol || outletIndex != timeIndex);
            var o2 = (measureRowCol != timeRowCol || measureIndex != timeIndex);
            return o1 && o2;

        }

    }
}
