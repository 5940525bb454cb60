/*
 * Runs part of the sales data import window: it manages "Add Criteria" rows, keeps the product
 * header columns scaled, guesses drop-down choices for external measure and time labels, and keeps
 * classification headings assigned to one column each. It also changes the two time lengths
 * through undoable doings and moves focus between product name boxes. Last, it applies product
 * code pairs read from a spreadsheet. All handlers share state through DataInterface, Doc and the
 * observable collections declared below, and each one sends any exception to
 * MainWindow.SharedApp.ProcessError instead of letting it escape. Closing the window calls
 * DataInterface.UndoTempDoings.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace Spanner2
{
    public partial class SalesDataInterface : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared session object; this file uses its CustomCommands, ClassificationColumns,
        /// ImportedProducts, MatchToSpanner flag, ApplyCodePairs and UndoTempDoings.
        /// </summary>
        public SalesDataInterfaceObj DataInterface { get; set; }
        /// <summary>
        /// Measure choices; String1 is the key that match lists store, and String2 is the
        /// description compared against external labels when guessing.
        /// </summary>
        public ObservableCollection<StringStringObj> MeasuresDropDown { get; set; }
        /// <summary>
        /// Time choices keyed "1P", "1L", "2P" and "2L"; GuessMOTMatch's literal return values
        /// treat positions 0 to 3 in that order.
        /// </summary>
        public ObservableCollection<StringStringObj> TimesDropDown { get; set; }
        /// <summary>
        /// One entry per match group: Item1 is the group name (compared with "Time"), and Item3
        /// holds one line per external label, pairing the label with the drop-down keys already
        /// chosen for it.
        /// </summary>
        public ObservableCollection<Tuple<string, string, ObservableCollection<Tuple<string, List<string>>>>> MeasureOutletTime { get; set; }
        /// <summary>
        /// Rows pairing an imported product (ImportProduct) with a product (Product); a row counts
        /// as matched only when both are set.
        /// </summary>
        public ObservableCollection<MatchObj> ProductMatches { get; set; }
        public ObservableCollection<ImportProductObj> ImportedProducts { get; set; }
        public ObservableCollection<MatchObj> SpannerProductsMatch { get; set; }
        /// <summary>
        /// Classification rows; String2 is the import column and String3 is the heading assigned to
        /// it, or empty when none is assigned.
        /// </summary>
        public ObservableCollection<StringStringStringObj> ClassificationsUpdates { get; set; }
        /// <summary>
        /// Supplies Time1, Time2, Previous, Latest, ClassificationHeadings and AddAndDo, which
        /// records changes as undoable doings.
        /// </summary>
        public DocumentObj Doc { get; set; }

        private void Button_AddAddCriteria_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Appends a blank criterion, then assigns a fresh filtered query so the
                // ItemsControl enumerates again and shows it; only commands whose String1 is
                // exactly "Add Criteria" appear.
                DataInterface.CustomCommands.Add(new StringStringStringObj("Add Criteria", string.Empty, string.Empty));
                ItemsControl_AddCriteria.ItemsSource = DataInterface.CustomCommands.Where((StringStringStringObj cc) => !string.IsNullOrEmpty(cc.String1) && (cc.String1 == "Add Criteria"));
            }
            catch (Exception exc) { MainWindow.SharedApp.ProcessError(exc); }
        }

        private void Button_DeleteAddCriteria_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The delete button sits inside a criterion row, so its DataContext is that row's
                // command object.
                if (sender is Button button && button.DataContext is StringStringStringObj cnt)
                {
                    if (DataInterface.CustomCommands.Contains(cnt)) { DataInterface.CustomCommands.Remove(cnt); }
                    // Rebinds with the same filter so the removed row disappears from the list.
                    ItemsControl_AddCriteria.ItemsSource = DataInterface.CustomCommands.Where((StringStringStringObj cc) => !string.IsNullOrEmpty(cc.String1) && (cc.String1 == "Add Criteria"));
                }
                
            }
            catch (Exception exc) { MainWindow.SharedApp.ProcessError(exc); }
        }

        private void Grid_MatchProductsHeaders_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                // Scales the first six header columns in proportion to the new width. For example,
                // going from 600 to 900 gives factor 1.5, so a column 100 wide becomes 150; the
                // loop expects at least six column definitions.
                if (e.WidthChanged)
                {
                    // A zero previous width means the first layout pass; there is nothing to scale
                    // from, and dividing by it is avoided.
                    if (e.PreviousSize.Width > 0)
                    {
                        // Changes of one pixel or less fall through to a full reset instead of
                        // proportional scaling.
                        if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 1)
                        {
                            double factor = e.NewSize.Width / e.PreviousSize.Width;
                            for (int i = 0; i < 6; i++)
                            {
                                // Columns 10 or less wide are left as they are, so narrow or
                                // collapsed columns do not grow.
                                if (Grid_MatchProductsHeaders.ColumnDefinitions[i].ActualWidth > 10) { Grid_MatchProductsHeaders.ColumnDefinitions[i].Width = new GridLength(factor * Grid_MatchProductsHeaders.ColumnDefinitions[i].ActualWidth); }
                            }
                        }
                        else if (e.WidthChanged) { ResetMatchProductsColumnWidths(); }
                    }
                    else if (e.WidthChanged) { ResetMatchProductsColumnWidths(); }
                }
            }
            catch (Exception exc) { MainWindow.SharedApp.ProcessError(exc); }
        }

        private void MenuItem_GuessMatch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Climbs from the clicked menu item to its ContextMenu, then to the ComboBox it
                // opened on, then to the StackPanel in that box's Tag, whose DataContext is the
                // external label line to guess for; any other shape is ignored.
                if (sender is MenuItem menuItem)
                {
                    if (menuItem.Parent is ContextMenu contextMenu)
                    {
                        if (contextMenu.PlacementTarget is ComboBox comboBox)
                        {
                            if (comboBox.Tag is StackPanel stackPanel)
                            {
                                if (stackPanel.DataContext is Tuple<string, List<string>> matchTuple)
                                {
                                    // Finds the group whose lines contain this exact line object,
                                    // because GuessMOTMatch needs the group name.
                                    Tuple<string, string, ObservableCollection<Tuple<string, List<string>>>>? matchList = MeasureOutletTime.FirstOrDefault((mot) => mot.Item3.Contains(matchTuple));
                                    if (matchList != null)
                                    {
                                        int guess = GuessMOTMatch(matchList.Item1, matchTuple.Item1, 0.1);
                                        // A result of -1 means no guess, and the current selection
                                        // is left unchanged.
                                        if (guess > -1) { comboBox.SelectedIndex = guess; }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc) { MainWindow.SharedApp.ProcessError(exc); }
        }

        /// <summary>
        /// Returns an index into TimesDropDown for the "Time" group or into MeasuresDropDown for
        /// any other group, or -1 when nothing fits. The group and line are looked up by name and
        /// label, and a line is only considered when its match list is not empty.
        /// </summary>
        private int GuessMOTMatch(string matchGroup, string external, double scoreThreshold)
        {
            Tuple<string, string, ObservableCollection<Tuple<string, List<string>>>>? matchList = MeasureOutletTime.FirstOrDefault((mot) => mot.Item1 == matchGroup);
            if (matchList != null)
            {
                Tuple<string, List<string>>? matchLine = matchList.Item3.FirstOrDefault((tpl) => tpl.Item1 == external);
                if (matchLine != null)
                {
                    if (matchLine.Item2.Count > 0)
                    {
                        if (matchGroup == "Time")
                        {
                            // Parses the label into a tuple whose score list and derived key drive
                            // the rest of this branch; the key can be a full choice such as "1P"
                            // or a partial one such as "1", "2", "P" or "L".
                            Tuple<string, string, string, string, int, List<int>> tplTimeMatch = TimeExtPrefixDateSuffixYrScores(matchLine.Item1);
                            TimeMatchScoreUp(tplTimeMatch);
                            string timeMatched = TimeMatchScoreValue(tplTimeMatch);
                            // When the first two scores are both nonzero and TimeMatchedCount
                            // reports nothing for the key, the key is taken as a full choice and
                            // its own position is returned directly.
                            if (tplTimeMatch.Item6[0] != 0 && tplTimeMatch.Item6[1] != 0 && TimeMatchedCount(timeMatched) == 0) { return TimesDropDown.IndexOf(TimesDropDown.First((dd) => dd.String1 == timeMatched)); }
                            // Scores every other line in the group, leaving out the current one so
                            // its own guess is not counted as already used.
                            List<Tuple<string, string, string, string, int, List<int>>> timeScores = matchList.Item3.Where((i3) => i3 != matchLine).Select((i3) => TimeExtPrefixDateSuffixYrScores(i3.Item1)).ToList();
                            timeScores.ForEach((sl) => TimeMatchScoreUp(sl));
                            List<string> timeAlreadyMatched = timeScores.Select((sl) => TimeMatchScoreValue(sl)).ToList();
                            // A partial key picks whichever of its two candidates is still free.
                            // For example, key "1" with "1P" already used elsewhere and "1L"
                            // unused returns 1 (1L). If neither candidate is used, or both are,
                            // the result is -1 because there is no single answer.
                            switch (timeMatched)
                            {
                                case "1":
                                    if (TimeMatchedCount("1P") > 0 || timeAlreadyMatched.Contains("1P"))
                                    {
                                        if (TimeMatchedCount("1L") == 0 && !timeAlreadyMatched.Contains("1L")) { return 1; }
                                        else { return -1; }
                                    }
                                    else if (TimeMatchedCount("1L") > 0 || timeAlreadyMatched.Contains("1L"))
                                    {
                                        if (TimeMatchedCount("1P") == 0 && !timeAlreadyMatched.Contains("1P")) { return 0; }
                                    }
                                    else { return -1; }
                                    return -1;
                                // Same rule for the second length: "2P" used gives 3 (2L), and
                                // "2L" used gives 2 (2P).
                                case "2":
                                    if (TimeMatchedCount("2P") > 0 || timeAlreadyMatched.Contains("2P"))
                                    {
                                        if (TimeMatchedCount("2L") == 0 && !timeAlreadyMatched.Contains("2L")) { return 3; }
                                        else { return -1; }
                                    }
                                    else if (TimeMatchedCount("2L") > 0 || timeAlreadyMatched.Contains("2L"))
                                    {
                                        if (TimeMatchedCount("2P") == 0 && !timeAlreadyMatched.Contains("2P")) { return 2; }
                                    }
                                    else { return -1; }
                                    return -1;
                                // A "P" key chooses between the two lengths: "1P" used gives 2
                                // (2P), and "2P" used gives 0 (1P).
                                case "P":
                                    if (TimeMatchedCount("1P") > 0 || timeAlreadyMatched.Contains("1P"))
                                    {
                                        if (TimeMatchedCount("2P") == 0 && !timeAlreadyMatched.Contains("2P")) { return 2; }
                                        else { return -1; }
                                    }
                                    else if (TimeMatchedCount("2P") > 0 || timeAlreadyMatched.Contains("2P"))
                                    {
                                        if (TimeMatchedCount("1P") == 0 && !timeAlreadyMatched.Contains("1P")) { return 0; }
                                    }
                                    else { return -1; }
                                    return -1;
                                // An "L" key mirrors that: "1L" used gives 3 (2L), and "2L" used
                                // gives 1 (1L).
                                case "L":
                                    if (TimeMatchedCount("1L") > 0 || timeAlreadyMatched.Contains("1L"))
                                    {
                                        if (TimeMatchedCount("2L") == 0 && !timeAlreadyMatched.Contains("2L")) { return 3; }
                                        else { return -1; }
                                    }
                                    else if (TimeMatchedCount("2L") > 0 || timeAlreadyMatched.Contains("2L"))
                                    {
                                        if (TimeMatchedCount("1L") == 0 && !timeAlreadyMatched.Contains("1L")) { return 1; }
                                        else { return -1; }
                                    }
                                    else { return -1; }
                                default:
                                    break;
                            }
                        }
                        else
                        {
                            // Measure choices whose key is not yet listed on any line of this
                            // group are the only candidates, so one measure is not suggested
                            // twice.
                            List<StringStringObj> measuresDropDownNotUsed = MeasuresDropDown.Where((tpl) => !matchList.Item3.Any((m) => m.Item2.Contains(tpl.String1))).ToList();
                            if (measuresDropDownNotUsed.Count > 0)
                            {
                                // Takes the candidate whose description scores highest against the
                                // external label; because OrderByDescending is stable, a tie goes
                                // to the one earlier in MeasuresDropDown.
                                Tuple<string, string, double> newMatch = measuresDropDownNotUsed.Select((tpl) => new Tuple<string, string, double>(tpl.String1, tpl.String2, SpannerFunctions.SimilarDescriptionsPercent(external, tpl.String2))).OrderByDescending((tpl) => tpl.Item3).First();
                                return MeasuresDropDown.IndexOf(MeasuresDropDown.First((ss) => ss.String1 == newMatch.Item1));
                            }
                        }
                    }
                }
            }
            return -1;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // The null check covers a window closed before DataInterface was assigned.
                if (DataInterface != null) { DataInterface.UndoTempDoings(); }
            }
            catch (Exception exc) { MainWindow.SharedApp.ProcessError(exc); }
        }

        /// <summary>
        /// Keeps each classification heading (or "UPC") mapped to at most one import column in
        /// ClassificationColumns, and keeps the rows' String3 values in line with that mapping.
        /// </summary>
        private void ComboBox_ClassificationUpdate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox comboBox)
                {
                    if (comboBox.DataContext is StringStringStringObj sss)
                    {
                        // A null String3 marks a row that does not take part in heading
                        // assignment.
                        if (sss.String3 != null)
                        {
                            if (comboBox.SelectedValue is string cmbSelVal)
                            {
                                if (cmbSelVal != null)
                                {
                                    // Nothing to do when the combo already shows the heading
                                    // stored on the row.
                                    if (sss.String3 != cmbSelVal)
                                    {
                                        // Choosing the empty entry unassigns the row: every
                                        // mapping keyed by its old heading is removed, and String3
                                        // is cleared.
                                        if (cmbSelVal == String.Empty)
                                        {
                                            while (DataInterface.ClassificationColumns.Any((scpa) => scpa.String1 == sss.String3))
                                            {
                                                DataInterface.ClassificationColumns.Remove(DataInterface.ClassificationColumns.First((scpa) => scpa.String1 == sss.String3));
                                            }
                                            sss.String3 = string.Empty;
                                        }
                                        else if ((cmbSelVal == "UPC") || (Doc.ClassificationHeadings.Contains(cmbSelVal)))
                                        {
                                            // RemovedItems[0] is the heading this combo showed
                                            // before, so that heading's mapping is dropped and it
                                            // becomes free for other rows.
                                            if (e.RemovedItems.Count > 0)
                                            {
                                                if (e.RemovedItems[0] is string removedValue)
                                                {
                                                    if (removedValue != null)
                                                    {
                                                        while (DataInterface.ClassificationColumns.Any((scpa) => scpa.String1 == removedValue))
                                                        {
                                                            DataInterface.ClassificationColumns.Remove(DataInterface.ClassificationColumns.First((scpa) => scpa.String1 == removedValue));
                                                        }
                                                    }
                                                }
                                            }
                                            // Any existing mapping for the new heading is removed,
                                            // whichever column held it.
                                            while (DataInterface.ClassificationColumns.Any((scpa) => scpa.String1 == cmbSelVal))
                                            {
                                                DataInterface.ClassificationColumns.Remove(DataInterface.ClassificationColumns.First((scpa) => scpa.String1 == cmbSelVal));
                                            }
                                            // Clears the heading from every other row that held
                                            // it. For example, if row A had "Brand" and row B now
                                            // picks it, A's String3 becomes empty, and only B's
                                            // column maps to "Brand" after the Add below. Each
                                            // pass empties one match, so the loop ends.
                                            while (ClassificationsUpdates.Any((sss) => sss.String3 == cmbSelVal))
                                            {
                                                ClassificationsUpdates.First((sss) => sss.String3 == cmbSelVal).String3 = string.Empty;
                                            }
                                            // Records the new pair as heading to this row's import
                                            // column, String2.
                                            DataInterface.ClassificationColumns.Add(new StringStringObj(cmbSelVal, sss.String2));
                                            sss.String3 = cmbSelVal;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc) { MainWindow.SharedApp.ProcessError(exc); }
        }

        private void Button_ChangeTime_Click(object sender, RoutedEventArgs e)
        {
            try { Popup_ChangeTime.IsOpen = true; }
            catch (Exception exc) { MainWindow.SharedApp.ProcessError(exc); }
        }

        private void TextBox_ChangeTime_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox tbx)
                {
                    if (tbx.Tag is string tbxTag)
                    {
                        // Text that is not a whole number from 1 to 156 is thrown away:
                        // UpdateTarget reloads the bound source value, so "200" or "abc" snaps
                        // back to the last good length.
                        if ((!int.TryParse(tbx.Text, out int ntg)) || (ntg < 1) || (ntg > 156))
                        {
                            BindingExpression tbxBExp = tbx.GetBindingExpression(TextBox.TextProperty);
                            if (tbxBExp != null) { tbxBExp.UpdateTarget(); }
                            
                        }
                    }
                }
            }
            catch (Exception exc) { MainWindow.SharedApp.ProcessError(exc); }
        }

        private void JellyButton_ChangeTime_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's Tag, "Time1" or "Time2", chooses which text box and which current
                // length to use; any other tag leaves index1 at -1, and nothing happens.
                if (sender is JellyButton jb)
                {
                    if (jb.Tag is string jbTag)
                    {
                        int index2;
                        int index1 = -1;
                        string doingAction = string.Empty;
                        TextBox tbChangeTime = null;
                        if (jbTag == "Time1")
                        {
                            tbChangeTime = TextBox_ChangeTime1;
                            index1 = Doc.Time1;
                            doingAction = "Change Time 1";
                        }
                        else if (jbTag == "Time2")
                        {
                            tbChangeTime = TextBox_ChangeTime2;
                            index1 = Doc.Time2;
                            doingAction = "Change Time 2";
                        }
                        if ((tbChangeTime != null) && (index1 > -1))
                        {
                            // Applies the same 1 to 156 range as the LostFocus check before
                            // changing anything.
                            if (int.TryParse(tbChangeTime.Text, out index2) && (index2 > 0) && (index2 <= 156))
                            {
                                // Goes through AddAndDo so the change is undoable; index1 carries
                                // the current length and index2 the new one.
                                Doc.AddAndDo(new DoingObj(Doc) { doingAction = doingAction, targetObject = Doc, index1 = jbTag == "Time1" ? Doc.Time1 : Doc.Time2, index2 = index2 });
                                // The drop-down labels contain the lengths, so they are rebuilt
                                // after the change.
                                UpdateTimesDropDescriptions();
                            }
                            else
                            {
                                // On bad input the box is reset to its bound value rather than
                                // left showing text that was not applied.
                                BindingExpression tbBExp = tbChangeTime.GetBindingExpression(TextBox.TextProperty);
                                if (tbBExp != null) { tbBExp.UpdateTarget(); }
                            }
                        }
                    }
                }
            }
            catch (Exception exc) { MainWindow.SharedApp.ProcessError(exc); }
        }

        /// <summary>
        /// Rewrites each time choice's label from the current lengths; for example, with Time1 = 52
        /// the "1P" label becomes "52", a space, the localised weeks word, a space, and
        /// Doc.Previous. Entries with other keys are left as they are.
        /// </summary>
        private void UpdateTimesDropDescriptions()
        {
            foreach (StringStringObj tpl in TimesDropDown)
            {
                switch (tpl.String1)
                {
                    case "1P":
                        tpl.String2 = Doc.Time1.ToString() + " " + SpannerLanguage.Weeks + " " + Doc.Previous;
                        break;
                    case "1L":
                        tpl.String2 = Doc.Time1.ToString() + " " + SpannerLanguage.Weeks + " " + Doc.Latest;
                        break;
                    case "2P":
                        tpl.String2 = Doc.Time2.ToString() + " " + SpannerLanguage.Weeks + " " + Doc.Previous;
                        break;
                    case "2L":
                        tpl.String2 = Doc.Time2.ToString() + " " + SpannerLanguage.Weeks + " " + Doc.Latest;
                        break;
                    default:
                        break;
                }
            }
        }

        private void TextBox_ImportProductName_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                // Tab or Down in a product name box moves focus to the same box on the next row,
                // but only in MatchToSpanner mode and never from the last row.
                if ((e.Key == System.Windows.Input.Key.Tab) || (e.Key == System.Windows.Input.Key.Down))
                {
                    if (sender is TextBox tbx)
                    {
                        if (tbx.DataContext is MatchObj mob)
                        {
                            int index = ProductMatches.IndexOf(mob);
                            if (DataInterface.MatchToSpanner && index > -1 && index < ProductMatches.Count - 1)
                            {
                                // The next row's container is fetched by index; if none is
                                // returned or its root is not a StackPanel, the pattern checks
                                // fail and the key keeps its default behaviour.
                                if (ItemsControl_ProductMatches_MatchToSpanner.ItemContainerGenerator.ContainerFromIndex(index + 1) is ContentPresenter cpr)
                                {
                                    if (VisualTreeHelper.GetChildrenCount(cpr) > 0)
                                    {
                                        if (VisualTreeHelper.GetChild(cpr, 0) is StackPanel spl)
                                        {
                                            System.Collections.Generic.List<TextBox> tbxNameLst = spl.Children.OfType<TextBox>().Where(tbx => tbx.Name == "TextBox_ImportProductName").ToList();
                                            // The key is marked handled only when focus actually
                                            // moved, so otherwise Tab still moves focus normally.
                                            if (tbxNameLst.Count > 0) { tbxNameLst[0].Focus(); e.Handled = true; }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc) { MainWindow.SharedApp.ProcessError(exc); }
        }

        private void Button_MatchFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Does nothing without a session, a document or any rows to match into.
                if ((DataInterface == null) || (Doc == null) || (ProductMatches.Count == 0)) { return; }
                // Imports already paired with a product, kept in a set for quick lookups when
                // building the allowed list.
                HashSet<ImportProductObj> matchedImports = ProductMatches.Where(p => p.Product != null && p.ImportProduct != null).Select(pm => pm.ImportProduct).ToHashSet();
                // Only imports that are still unmatched and have a non-blank ID are offered to the
                // match file; if there are none, no dialog is shown.
                List<string> allowed = DataInterface.ImportedProducts.Where(ip => !matchedImports.Contains(ip) && !string.IsNullOrWhiteSpace(ip.ID)).Select(ip => ip.ID).ToList();
                if (allowed.Count == 0) { return; }
                OpenFileDialog newSpreadsheetDialog = new OpenFileDialog
                {
                    Title = SpannerLanguage.Open + " " + SpannerLanguage.Match + " " + SpannerLanguage.File,
                    AddExtension = true,
                    Filter = "Excel " + SpannerLanguage.Data + " " + SpannerLanguage.Files + "| *.xlsx;*.xlsm",
                    DefaultExt = "xlsx"
                };
                if (newSpreadsheetDialog.ShowDialog() == true)
                {
                    // The match file window receives the chosen path, the allowed IDs and the
                    // document, and returns its results through CodePairs.
                    ProductMatchFile pmf = new ProductMatchFile(newSpreadsheetDialog.FileName, allowed, Doc) { Owner = this };
                    bool? ok = pmf.ShowDialog();
                    // Pairs are applied only when the dialog returns true and produced pairs;
                    // cancelling changes nothing.
                    if (ok == true && pmf.CodePairs != null)
                    {
                        DataInterface.ApplyCodePairs(ProductMatches, pmf.CodePairs, Doc);
                        // Refreshes each product's AmMatched flag: it is true when any match row
                        // now points to the same product.
                        foreach (MatchObj spannerProduct in SpannerProductsMatch) { spannerProduct.AmMatched = ProductMatches.Any((pm) => pm.Product == spannerProduct.Product); }
                    }
                }
            }
            catch (Exception exc) { MainWindow.SharedApp.ProcessError(exc); }
        }
    }
}
