/*
 * Reacts to tab changes in the sales data interface window and keeps the saved interface details
 * in step with what the user entered. Leaving the details tab calls TidyDataInterfaceDetails,
 * which cleans the sheet lists and rebuilds DataInterface.savedMatches from the details grids.
 * Entering the mapping tab rebuilds the measure/outlet/time mapping. Entering the product-matching
 * tab first checks that structure and mapping are usable, retries the mapping once, and otherwise
 * sends the user back to the first tab. ResetMatchProductsColumnWidths sizes the product-matching
 * header columns in proportion to the available width.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for SalesDataInterface.xaml
    /// </summary>
    public partial class SalesDataInterface : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so property setters can call this
        /// with no argument; with no subscribers the null-conditional invoke does nothing.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Keeps only the sheet list for the checked radio button and clears the other; if neither
        /// button is checked, both lists are left unchanged. The saved matches are then rebuilt
        /// from scratch out of every details grid.
        /// </summary>
        private void TidyDataInterfaceDetails()
        {
            try
            {
                if (RadioButton_IgnoreSheets.IsChecked == true)
                {
                    // ToList materialises the filtered copy before Clear empties the source list;
                    // Distinct keeps first-seen order, so ["A", "", "A", "B"] becomes ["A", "B"].
                    List<string> ignoreSheets = DataInterface.IgnoreSheetNames.Where(ig => !string.IsNullOrEmpty(ig)).Distinct().ToList();
                    DataInterface.IgnoreSheetNames.Clear();
                    DataInterface.IgnoreSheetNames.AddRange(ignoreSheets);
                    DataInterface.SheetNames.Clear();
                }
                else if (RadioButton_SelectSheets.IsChecked == true)
                {
                    List<string> selectSheets = DataInterface.SheetNames.Where(sn => !string.IsNullOrEmpty(sn)).Distinct().ToList();
                    DataInterface.SheetNames.Clear();
                    DataInterface.SheetNames.AddRange(selectSheets);
                    DataInterface.IgnoreSheetNames.Clear();
                }
                // Clearing first makes each call replace the saved matches rather than append to
                // them. Rows with an empty side are dropped, and grouping by String1 keeps only
                // the first String2 for a repeated key, so rows (Sales, X) and (Sales, Y) save one
                // "Measures" match, Sales to X.
                DataInterface.savedMatches.Clear();
                DetailsMeasuresMatch.Where(dmm => !string.IsNullOrEmpty(dmm.String1) && !string.IsNullOrEmpty(dmm.String2))
                    .GroupBy(dmm => dmm.String1).Select(gr => new StringStringObj(gr.Key, gr.First().String2)).ToList().ForEach(ss => {
                        DataInterface.savedMatches.Add(new("Measures", ss.String1, new() { ss.String2 }));
                    });
                DetailsOutletsMatch.Where(dom => !string.IsNullOrEmpty(dom.String1) && !string.IsNullOrEmpty(dom.String2))
                    .GroupBy(dom => dom.String1).Select(gr => new StringStringObj(gr.Key, gr.First().String2)).ToList().ForEach(ss => {
                        DataInterface.savedMatches.Add(new("Outlets", ss.String1, new() { ss.String2 }));
                    });
                DetailsTimesMatch.Where(dtm => !string.IsNullOrEmpty(dtm.String1) && !string.IsNullOrEmpty(dtm.String2))
                    .GroupBy(dtm => dtm.String1).Select(gr => new StringStringObj(gr.Key, gr.First().String2)).ToList().ForEach(ss => {
                        DataInterface.savedMatches.Add(new("Time", ss.String1, new() { ss.String2 }));
                    });
                // Two-value grids follow the same rule: any row with an empty field is skipped,
                // and the first row per String1 supplies both String2 and String3.
                DetailsMeasuresOutletsMatch.Where(fn => !fn.AnyNullOrEmpty).GroupBy(fn => fn.String1)
                    .Select(fn => new { s1 = fn.Key, lst = fn.ToList() }).Where(fn => fn.lst.Count > 0).ToList().ForEach(fn => {
                        DataInterface.savedMatches.Add(new("Measures Outlets", fn.s1, new() { fn.lst.First().String2, fn.lst.First().String3 }));
                    });
                DetailsMeasuresTimesMatch.Where(fn => !fn.AnyNullOrEmpty).GroupBy(fn => fn.String1)
                    .Select(fn => new { s1 = fn.Key, lst = fn.ToList() }).Where(fn => fn.lst.Count > 0).ToList().ForEach(fn => {
                        DataInterface.savedMatches.Add(new("Measures Time", fn.s1, new() { fn.lst.First().String2, fn.lst.First().String3 }));
                    });
                DetailsOutletsTimesMatch.Where(fn => !fn.AnyNullOrEmpty).GroupBy(fn => fn.String1)
                    .Select(fn => new { s1 = fn.Key, lst = fn.ToList() }).Where(fn => fn.lst.Count > 0).ToList().ForEach(fn => {
                        DataInterface.savedMatches.Add(new("Outlets Time", fn.s1, new() { fn.lst.First().String2, fn.lst.First().String3 }));
                    });
                // These rows are plain string lists and must have more than three entries, none of
                // them empty. The first entry is the key, and entries 1 to 3 of the first row in
                // each group are saved; any entries past index 3 are ignored.
                DetailsMeasuresOutletsTimesMatch.Where(fn => fn.Count > 3 && !fn.Any(f2 => string.IsNullOrEmpty(f2))).GroupBy(fn => fn[0])
                    .Select(fn => new { ex = fn.Key, lst = fn.ToList() }).Where(fn => fn.lst.Count > 0).ToList().ForEach(fn => {
                        DataInterface.savedMatches.Add(new("Measures Outlets Time", fn.ex, new() { fn.lst.First()[1], fn.lst.First()[2], fn.lst.First()[3] }));
                    });
            }
            catch (Exception ex)
            {
                // Errors go to the shared application handler instead of escaping the event
                // handler.
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// SelectionChanged bubbles up from selectors nested inside the tabs, so checking
        /// OriginalSource limits this handler to changes of the main tab control itself.
        /// </summary>
        private void TabControl_Main_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (e.OriginalSource == TabControl_Main && e.AddedItems.Count > 0 && e.AddedItems[0] is TabItem)
                {
                    // Tidying runs before the handler for the newly selected tab, so that handler
                    // sees the rebuilt saved matches.
                    if (e.RemovedItems.Count > 0 && e.RemovedItems.Contains(TabItem_InterfaceDetails))
                    {
                        TidyDataInterfaceDetails();
                    }
                    if (e.AddedItems[0] == TabItem_MapMeasureOutletTime)
                    {
                        MapMeasureOutletTime();
                    }
                    else if (e.AddedItems[0] == TabItem_MatchProducts)
                    {
                        // Products can be matched only when all of these hold. The Excel structure
                        // is mapped. The mapping is complete. Measures and times come either from
                        // mapping rows or from both fixed values. Outlets come from MatchOutlets,
                        // a fixed outlet, or a mapping entry whose name contains "Outlets" and
                        // that has a non-empty Item1 with all Item2 entries non-empty.
                        if (DataInterface.ExcelStructureMapped())
                        {
                            if (DataInterface.MeasureOutletTimeMapped() &&
                                (MeasureOutletTime.Count > 0 || (!string.IsNullOrEmpty(DataInterface.FixedMeasure) && !string.IsNullOrEmpty(DataInterface.FixedTime))) &&
                                (MatchOutlets.Count > 0 || !string.IsNullOrEmpty(DataInterface.FixedOutlet) ||
                                MeasureOutletTime.Any(mot => mot.Item1.Contains("Outlets") && mot.Item3.Any(i3 => !string.IsNullOrEmpty(i3.Item1) && i3.Item2.All(i2 => !string.IsNullOrEmpty(i2)))))
                                )
                            {
                                MatchProducts();
                            }
                            else
                            {
                                // Rebuild the mapping and try once more with the same sources
                                // accepted as above.
                                MapMeasureOutletTime();
                                if (DataInterface.MeasureOutletTimeMapped() &&
                                    (MeasureOutletTime.Count > 0 || (!string.IsNullOrEmpty(DataInterface.FixedMeasure) && !string.IsNullOrEmpty(DataInterface.FixedTime))) &&
                                    (MatchOutlets.Count > 0 || !string.IsNullOrEmpty(DataInterface.FixedOutlet) ||
                                    MeasureOutletTime.Any(mot => mot.Item1.Contains("Outlets") && mot.Item3.Any(i3 => !string.IsNullOrEmpty(i3.Item1) && i3.Item2.All(i2 => !string.IsNullOrEmpty(i2)))))
                                    )
                                {
                                    MatchProducts();
                                }
                                else
                                {
                                    // When the mapping still falls short after being rebuilt,
                                    // selecting index 0 returns the user to the first tab.
                                    TabControl_Main.SelectedIndex = 0;
                                }
                            }
                        }
                        else
                        {
                            TabControl_Main.SelectedIndex = 0;
                        }
                    }
                    else if (e.AddedItems[0] == TabItem_InterfaceDetails)
                    {
                        MakeDetailsTab();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// After reserving a fixed-width column and a further 20.01 units, the remaining width is
        /// split into 16 shares. The Spanner layout uses 2+5+3+5+1 shares with the fixed 93 in
        /// column 1. Any other value of MatchToSpanner uses 3+5+1+2+5 shares with the fixed 105 in
        /// column 4.
        /// </summary>
        private void ResetMatchProductsColumnWidths()
        {
            double maxWidth = Grid_MatchProductsHeaders.ActualWidth;
            if (DataInterface.MatchToSpanner == true)
            {
                // Example: ActualWidth 1713 gives (1713 - 93 - 20 - 0.01) / 16 ≈ 99.999, so column
                // 0 is about 200 and column 2 about 500.
                double num = (maxWidth - 93 - 20 - 0.01) / 16;
                // A width of zero or less, such as ActualWidth 0 before layout, leaves the
                // existing column widths untouched.
                if (num > 0)
                {
                    Grid_MatchProductsHeaders.ColumnDefinitions[0].Width = new GridLength(2 * num);
                    Grid_MatchProductsHeaders.ColumnDefinitions[1].Width = new GridLength(93);
                    Grid_MatchProductsHeaders.ColumnDefinitions[2].Width = new GridLength(5 * num);
                    Grid_MatchProductsHeaders.ColumnDefinitions[3].Width = new GridLength(3 * num);
                    Grid_MatchProductsHeaders.ColumnDefinitions[4].Width = new GridLength(5 * num);
                    Grid_MatchProductsHeaders.ColumnDefinitions[5].Width = new GridLength(num);
                }
            }
            else
            {
                double num = (maxWidth - 105 - 20 - 0.01) / 16;
                if (num > 0)
                {
                    Grid_MatchProductsHeaders.ColumnDefinitions[0].Width = new GridLength(3 * num);
                    Grid_MatchProductsHeaders.ColumnDefinitions[1].Width = new GridLength(5 * num);
                    Grid_MatchProductsHeaders.ColumnDefinitions[2].Width = new GridLength(1 * num);
                    Grid_MatchProductsHeaders.ColumnDefinitions[3].Width = new GridLength(2 * num);
                    Grid_MatchProductsHeaders.ColumnDefinitions[4].Width = new GridLength(105);
                    Grid_MatchProductsHeaders.ColumnDefinitions[5].Width = new GridLength(5 * num);
                }
            }
        }
    }
}
