/*
 * Event handlers and mapping logic for a WPF window that shows imported sheets and maps their
 * columns to measures, outlets, time and classifications. Choosing a sheet tab builds that sheet's
 * data view the first time it is needed and refreshes the DataGrid inside the tab. Edits to the
 * code text boxes, combo box changes and the first render all end by recolouring the grid through
 * ColourSalesGrid. MapMeasureOutletTime rebuilds MatchOutlets and MeasureOutletTime from
 * DataInterface.importHeaders, guesses measure and time matches by scoring when none are set, and
 * then calls MapClassificationUpdateOptions. Exceptions in the handlers are passed to
 * MainWindow.SharedApp.ProcessError.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Spanner2
{
    public partial class SalesDataInterface : Window
    {
        /// <summary>
        /// Builds a sheet's table on demand when its tab is selected while its DV is null. It then
        /// walks the TabControl's template (first child Grid, that Grid's first Border, the
        /// Border's ContentPresenter, and the presenter's first child DataGrid) to reach the grid.
        /// If any step of that shape differs, the refresh and recolouring are skipped without any
        /// error.
        /// </summary>
        private void TabControl_ViewData_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // AddedItems is empty when a selection is only cleared, so there is nothing to
                // load.
                if (e.AddedItems.Count > 0 && sender is TabControl)
                {
                    TabControl tabControl = sender as TabControl;
                    if (e.AddedItems[0] is ImportSheetObj)
                    {
                        ImportSheetObj sheetObj = (ImportSheetObj)e.AddedItems[0];
                        if (sheetObj.DV == null)
                        {
                            sheetObj.MakeDataTable();
                            if (VisualTreeHelper.GetChildrenCount(tabControl) > 0)
                            {
                                var child = VisualTreeHelper.GetChild(tabControl, 0);
                                if (child is Grid)
                                {
                                    Grid grid = child as Grid;
                                    if (grid.Children.OfType<Border>().Count() > 0)
                                    {
                                        Border border = grid.Children.OfType<Border>().First();
                                        if (border.Child is ContentPresenter)
                                        {
                                            ContentPresenter contentPresenter = border.Child as ContentPresenter;
                                            if (VisualTreeHelper.GetChildrenCount(contentPresenter) > 0)
                                            {
                                                var dataGrid = VisualTreeHelper.GetChild(contentPresenter, 0);
                                                if (dataGrid is DataGrid)
                                                {
                                                    var be = ((DataGrid)dataGrid).GetBindingExpression(ItemsControl.ItemsSourceProperty);
                                                    if (be != null)
                                                    {
                                                        // Re-reading the ItemsSource binding makes the grid
                                                        // show the table that MakeDataTable just built,
                                                        // instead of the state it had before the build.
                                                        be.UpdateTarget();
                                                        ColourSalesGrid();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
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
        /// Runs once the window has drawn, so the grid cells exist to be coloured before the first
        /// visible sheet is selected.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            try
            {
                ColourSalesGrid();
                SelectFirstUnhiddenSheet();
                // When OutletRowCol is 2 and the selected document's outlets do not include
                // FixedOutlet, the value is written straight into the combo box text so the stored
                // fixed outlet is still shown.
                if (DataInterface.OutletRowCol == 2 && MainWindow.SharedApp.SelectedDocument != null && !MainWindow.SharedApp.SelectedDocument.Outlets.Contains(DataInterface.FixedOutlet))
                {
                    ComboBox_FixedOutlet.Text = DataInterface.FixedOutlet;
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void ComboBox_ViewData_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ColourSalesGrid();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Copies the edited text into the DataInterface property whose name matches the binding's
        /// resolved source property. It also pushes the binding with UpdateSource, then recolours
        /// the grid to reflect the new codes. Any other property name skips the copy but still
        /// updates the source. A TextBox with no Text binding makes be null, and the resulting
        /// exception goes to ProcessError.
        /// </summary>
        private void TextBox_ViewData_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox)
                {
                    TextBox textBox = sender as TextBox;
                    var be = textBox.GetBindingExpression(TextBox.TextProperty);
                    switch (be.ResolvedSourcePropertyName)
                    {
                        case "MeasureCode":
                            DataInterface.MeasureCode = textBox.Text;
                            break;
                        case "OutletCode":
                            DataInterface.OutletCode = textBox.Text;
                            break;
                        case "TimeCode":
                            DataInterface.TimeCode = textBox.Text;
                            break;
                        case "ProductIDCode":
                            DataInterface.ProductIDCode = textBox.Text;
                            break;
                        case "ProductDescriptionCodes":
                            DataInterface.ProductDescriptionCodes = textBox.Text;
                            break;
                    }
                    be.UpdateSource();
                    ColourSalesGrid();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Offers a column as a classification update only when every imported sheet agrees on it.
        /// The importing sheets must all have the same number of header rows, each header row must
        /// hold the same text at that column, and exactly one header row must be non-empty there.
        /// Example with two sheets, each with two header rows: column index 2 reads "" and "Brand"
        /// in both, so it yields ("Brand", ColName(3), mapped field). If row 0 also read "Group",
        /// two rows would be non-empty and the column would be skipped.
        /// </summary>
        private void MapClassificationUpdateOptions()
        {
            ClassificationsUpdates.Clear();
            List<ImportSheetObj> importSheets = DataInterface.dataSheets.Where(ds => ds.Import && ds.columnHeaders != null && ds.columnHeaders.Count > 0).ToList(); // 20260414 Bug when a selected sheet had no headers
            if (importSheets.Count > 0 && importSheets.All(ds => ds.columnHeaders.Count == importSheets[0].columnHeaders.Count))
            {
                // Uses the shortest header row across all sheets, so index c is valid in every row
                // of every sheet checked below.
                int minCols = importSheets.Min(ds => ds.columnHeaders.Min(ch => ch.Count));
                List<int> chIs = Enumerable.Range(0, importSheets[0].columnHeaders.Count).ToList();
                for (int c = 0; c < minCols; c++)
                {
                    if (importSheets.All(ds => chIs.All(chI => ds.columnHeaders[chI][c] == importSheets[0].columnHeaders[chI][c])))
                    {
                        if (chIs.Where(chI => !String.IsNullOrEmpty(importSheets[0].columnHeaders[chI][c])).Count() == 1)
                        {
                            int chI = chIs.First(chI => !String.IsNullOrEmpty(importSheets[0].columnHeaders[chI][c]));
                            string colHdr = importSheets[0].columnHeaders[chI][c];
                            // c is zero-based while ColName is given a one-based column number,
                            // hence c + 1.
                            string colNm = ExcelFunctions.ColName(c + 1);
                            // The third value is the String1 of the first classification column
                            // whose String2 is this column name, counting only entries with both
                            // strings non-empty. If there is no such entry, it is empty.
                            string fieldNm = DataInterface.ClassificationColumns.Any(cc => !String.IsNullOrEmpty(cc.String1) && !String.IsNullOrEmpty(cc.String2) && cc.String2 == colNm)
                                ? DataInterface.ClassificationColumns.First(cc => !String.IsNullOrEmpty(cc.String1) && !String.IsNullOrEmpty(cc.String2) && cc.String2 == colNm).String1
                                : String.Empty;
                            // Entries are keyed by header text, so when two columns share a header
                            // only the leftmost one is offered.
                            if (!ClassificationsUpdates.Any(cu => cu.String1 == colHdr))
                            {
                                ClassificationsUpdates.Add(new StringStringStringObj(colHdr, colNm, fieldNm));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the dimension mappings after DataInterface.MapMeasureOutletTime runs. Each
        /// tuple stores the header's own matches list, not a copy, so writing Item2[0] here changes
        /// the import header's match directly.
        /// </summary>
        private void MapMeasureOutletTime()
        {
            try
            {
                MeasureOutletTime.Clear();
                MatchOutlets.Clear();
                DataInterface.MapMeasureOutletTime();

                // For outlet columns, a single empty match becomes the column header itself when
                // AddOutlets is set, and a single "ignore" (any case) is cleared to empty.
                foreach (var importHeader in DataInterface.importHeaders.Where(fn => fn.dimension == "Outlets"))
                {
                    if (importHeader.matches.Count == 1 && importHeader.matches[0] == String.Empty && DataInterface.AddOutlets)
                    {
                        importHeader.matches[0] = importHeader.excelColumnHeader;
                    }
                    else if (importHeader.matches.Count == 1 && importHeader.matches[0].ToLower() == "ignore")
                    {
                        importHeader.matches[0] = String.Empty;
                    }
                    MatchOutlets.Add(new Tuple<string, List<string>>(importHeader.excelColumnHeader, importHeader.matches));
                }
                // Groups the remaining headers by dimension, one tuple per dimension. Item1 is the
                // raw name, Item2 is a display name with each space-separated word passed through
                // LanguageSubstitution, and Item3 holds the column and match pairs.
                foreach (var importHeader in DataInterface.importHeaders.Where(fn => fn.dimension != "Outlets"))
                {
                    Tuple<string, string, ObservableCollection<Tuple<string, List<string>>>> mot;
                    if (MeasureOutletTime.Any(mot => mot.Item1 == importHeader.dimension))
                    {
                        mot = MeasureOutletTime.First(mot => mot.Item1 == importHeader.dimension);
                    }
                    else
                    {
                        mot = new Tuple<string, string, ObservableCollection<Tuple<string, List<string>>>>(importHeader.dimension,
                            String.Join(" ", importHeader.dimension.Split(" ").Select(d => MainWindow.SharedApp.LanguageSubstitution(d))),
                            new ObservableCollection<Tuple<string, List<string>>>());
                        MeasureOutletTime.Add(mot);
                    }
                    mot.Item3.Add(new Tuple<string, List<string>>(importHeader.excelColumnHeader, importHeader.matches));
                }
                Tuple<string, string, ObservableCollection<Tuple<string, List<string>>>>? measuresMot = MeasureOutletTime.FirstOrDefault(mot => mot.Item1 == "Measures");
                if (measuresMot != null)
                {
                    // Guessing runs only when every measure column has a single empty match, so
                    // any existing mapping is left alone.
                    if (measuresMot.Item3.All(i3 => i3.Item2.Count == 1 && String.IsNullOrEmpty(i3.Item2[0])))
                    {
                        double threshold = 0.5;
                        double score = 1;
                        // The empty-bodied loop calls GuessAMeasureMatch at least once. It stops
                        // as soon as the returned score is 0.5 or lower, or after 100 calls.
                        for (int i = 0; score > threshold && i < 100; score = GuessAMeasureMatch(threshold), i++) ;
                    }
                }
                Tuple<string, string, ObservableCollection<Tuple<string, List<string>>>>? timeMot = MeasureOutletTime.FirstOrDefault(mot => mot.Item1 == "Time");
                if (timeMot != null)
                {
                    // As with measures, time columns are guessed only when none has a match yet.
                    if (timeMot.Item3.All(i3 => i3.Item2.Count == 1 && String.IsNullOrEmpty(i3.Item2[0])))
                    {
                        // The empty catch means a failure during time guessing keeps whatever
                        // matches were already written and carries on to the classification
                        // mapping.
                        try
                        {
                            // One score tuple per time column: Item1 is the column header used to
                            // find the column again, Item5 is an integer where -1 is excluded from
                            // comparison, and Item6 holds at least two counters.
                            List<Tuple<string, string, string, string, int, List<int>>> timeScores = timeMot.Item3.Select(i3 => TimeExtPrefixDateSuffixYrScores(i3.Item1)).ToList();
                            timeScores.ForEach(mu => TimeMatchScoreUp(mu));
                            // With exactly two distinct valid Item5 values, columns at the lower
                            // value lose one from Item6[1] and those at the higher value gain one.
                            // Example: values 3, 5 and -1 give the 3-column -1 and the 5-column
                            // +1, and leave the -1 column unchanged. Item6 is a List, so these
                            // changes persist inside the otherwise fixed tuples.
                            if (timeScores.Select(mu => mu.Item5).Distinct().Where(i => i > -1).Count() == 2)
                            {
                                int lowest = timeScores.Select(mu => mu.Item5).Where(i => i > -1).Min();
                                int highest = timeScores.Select(mu => mu.Item5).Where(i => i > -1).Max();
                                foreach (var mu in timeScores)
                                {
                                    if (mu.Item5 == lowest)
                                    {
                                        mu.Item6[1]--;
                                    }
                                    else if (mu.Item5 == highest)
                                    {
                                        mu.Item6[1]++;
                                    }
                                }
                            }
                            // Only columns with both counters non-zero are ranked, by the sum of
                            // their squares. For example, (2, 1) scores 5 and ranks above (1, -1),
                            // which scores 2.
                            if (timeScores.Any(mu => mu.Item6[0] != 0 && mu.Item6[1] != 0))
                            {
                                List<Tuple<string, string, string, string, int, List<int>>> bothScored = timeScores.Where(mu => mu.Item6[0] != 0 && mu.Item6[1] != 0)
                                    .OrderByDescending(mu => mu.Item6[0] * mu.Item6[0] + mu.Item6[1] * mu.Item6[1]).ToList();
                                Tuple<string, string, string, string, int, List<int>> bestScored = bothScored.First();
                                Tuple<string, List<string>> bestMatch = timeMot.Item3.First(tpl => tpl.Item1 == bestScored.Item1);
                                List<string> matchedValues = [];
                                bestMatch.Item2[0] = TimeMatchScoreValue(bestScored);
                                matchedValues.Add(bestMatch.Item2[0]);
                                // Lower-ranked columns take their value only if no higher-ranked
                                // column already has it, so each value is assigned at most once in
                                // this pass and later duplicates stay empty.
                                for (int i = 1; i < bothScored.Count; i++)
                                {
                                    string scoreValue = TimeMatchScoreValue(bothScored[i]);
                                    if (!matchedValues.Contains(scoreValue))
                                    {
                                        timeMot.Item3.First(tpl => tpl.Item1 == bothScored[i].Item1).Item2[0] = scoreValue;
                                        matchedValues.Add(scoreValue);
                                    }
                                }
                                // When fewer than four time matches are set, the still-empty
                                // columns are rescored to fill the gaps.
                                if (TimeMatchedAlready().Count < 4)
                                {
                                    timeScores = timeMot.Item3.Where(i3 => String.IsNullOrEmpty(i3.Item2[0])).Select(i3 => TimeExtPrefixDateSuffixYrScores(i3.Item1)).ToList();
                                    timeScores.ForEach(mu => TimeMatchScoreUp(mu));
                                    foreach (var matchUp in timeScores)
                                    {
                                        string scoreValue = TimeMatchScoreValue(matchUp);
                                        // A two-character value is used only if no column has it
                                        // yet. A one-character value "1", "2", "P" or "L"
                                        // completes a pair when exactly one member of the pair is
                                        // taken. For example, "1" with "1L" used once and "1P"
                                        // unused becomes "1P".
                                        switch (scoreValue.Length)
                                        {
                                            case 2:
                                                if (TimeMatchedCount(scoreValue) == 0)
                                                {
                                                    timeMot.Item3.First(tpl => tpl.Item1 == matchUp.Item1).Item2[0] = scoreValue;
                                                }
                                                break;
                                            default:
                                                if (scoreValue == "1" && TimeMatchedCount("1P") == 0 && TimeMatchedCount("1L") == 1)
                                                {
                                                    timeMot.Item3.First(tpl => tpl.Item1 == matchUp.Item1).Item2[0] = "1P";
                                                }
                                                else if (scoreValue == "1" && TimeMatchedCount("1P") == 1 && TimeMatchedCount("1L") == 0)
                                                {
                                                    timeMot.Item3.First(tpl => tpl.Item1 == matchUp.Item1).Item2[0] = "1L";
                                                }
                                                else if (scoreValue == "2" && TimeMatchedCount("2P") == 0 && TimeMatchedCount("2L") == 1)
                                                {
                                                    timeMot.Item3.First(tpl => tpl.Item1 == matchUp.Item1).Item2[0] = "2P";
                                                }
                                                else if (scoreValue == "2" && TimeMatchedCount("2P") == 1 && TimeMatchedCount("2L") == 0)
                                                {
                                                    timeMot.Item3.First(tpl => tpl.Item1 == matchUp.Item1).Item2[0] = "2L";
                                                }
                                                else if (scoreValue == "P" && TimeMatchedCount("1P") == 0 && TimeMatchedCount("2P") == 1)
                                                {
                                                    timeMot.Item3.First(tpl => tpl.Item1 == matchUp.Item1).Item2[0] = "1P";
                                                }
                                                else if (scoreValue == "P" && TimeMatchedCount("1P") == 1 && TimeMatchedCount("2P") == 0)
                                                {
                                                    timeMot.Item3.First(tpl => tpl.Item1 == matchUp.Item1).Item2[0] = "2P";
                                                }
                                                else if (scoreValue == "L" && TimeMatchedCount("1L") == 0 && TimeMatchedCount("2L") == 1)
                                                {
                                                    timeMot.Item3.First(tpl => tpl.Item1 == matchUp.Item1).Item2[0] = "1L";
                                                }
                                                else if (scoreValue == "L" && TimeMatchedCount("1L") == 1 && TimeMatchedCount("2L") == 0)
                                                {
                                                    timeMot.Item3.First(tpl => tpl.Item1 == matchUp.Item1).Item2[0] = "2L";
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        { }
                    }
                }
                // Runs after the dimension mapping, so classification options are rebuilt on every
                // remap, and the visibility notification lets bound controls re-read
                // JellyMatchProductVisibility.
                MapClassificationUpdateOptions();
                NotifyPropertyChanged("JellyMatchProductVisibility");
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
