/*
 * Handles the save side of the sales data interface window: choosing time codes in the match
 * grids, editing import calculations, and writing the edited interface back to the application
 * list and the user settings. The save button can first rebuild the interface's saved matches from
 * the detail grids that fit the way the measure, outlet and time codes coincide. SaveInterface
 * then names the interface, records which sheets to track or ignore, and merges dimension and
 * outlet matches. Finally it either overwrites the interface's settings entry or adds the
 * interface under a unique name. The update button reverts or saves, then applies the product
 * matches, refreshes the data and closes the window. Most handlers pass any exception to the
 * shared error handler instead of letting it leave the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Spanner2
{
    public partial class SalesDataInterface : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        // Events

        private void ComboBox_DetailsMatchTime_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Keeps time codes from clashing within a grid. The chosen code is written to the row
            // bound to this combo box, and other rows holding the same code, or the same keys with
            // that code, are cleared.
            try
            {
                // Requiring both removed and added items skips the first selection made when the
                // grid binds, so only a change from an earlier value rewrites the rows.
                if (sender is System.Windows.Controls.ComboBox && e.RemovedItems.Count > 0 && e.AddedItems.Count > 0)
                {
                    System.Windows.Controls.ComboBox comboBox = sender as System.Windows.Controls.ComboBox;
                    string timeCode = string.Empty;

                    // Index 0, and any index past 4, leaves timeCode empty, so picking that entry
                    // clears the row's code. For example, index 3 yields "2P".
                    switch (comboBox.SelectedIndex)
                    {
                        case 1:
                            timeCode = "1P";
                            break;
                        case 2:
                            timeCode = "1L";
                            break;
                        case 3:
                            timeCode = "2P";
                            break;
                        case 4:
                            timeCode = "2L";
                            break;
                    }

                    if (comboBox.DataContext is StringStringObj)
                    {
                        StringStringObj line = comboBox.DataContext as StringStringObj;

                        // Rows with no code are excluded, so an empty selection never clears other
                        // rows; only rows already holding the new code are emptied.
                        foreach (StringStringObj obj in DetailsTimesMatch.Where(tm => tm != line && !string.IsNullOrEmpty(tm.String2) && tm.String2 == timeCode))
                        {
                            obj.String2 = string.Empty;
                        }

                        line.String2 = timeCode;
                    }
                    else if (comboBox.DataContext is StringStringStringObj && comboBox.Tag is System.Collections.ObjectModel.ObservableCollection<StringStringStringObj>)
                    {
                        System.Collections.ObjectModel.ObservableCollection<StringStringStringObj> tagList = comboBox.Tag as System.Collections.ObjectModel.ObservableCollection<StringStringStringObj>;
                        StringStringStringObj line = comboBox.DataContext as StringStringStringObj;
                        line.String3 = timeCode;

                        // The clash test only runs once this row has all three values. Only rows
                        // that are also complete and share both String2 and the time code lose
                        // their code; String1 is not compared.
                        if (!string.IsNullOrEmpty(line.String1) && !string.IsNullOrEmpty(line.String2) && !string.IsNullOrEmpty(line.String3))
                        {
                            foreach (StringStringStringObj obj in tagList)
                            {
                                if (obj != line && !string.IsNullOrEmpty(obj.String1) && !string.IsNullOrEmpty(obj.String2) && !string.IsNullOrEmpty(obj.String3) && obj.String2 == line.String2 && obj.String3 == line.String3)
                                {
                                    obj.String3 = string.Empty;
                                }
                            }
                        }
                    }
                    else if (comboBox.DataContext is System.Collections.ObjectModel.ObservableCollection<string>)
                    {
                        System.Collections.ObjectModel.ObservableCollection<string> line = comboBox.DataContext as System.Collections.ObjectModel.ObservableCollection<string>;
                        // Position 3 holds the time code and positions 1 and 2 are the keys
                        // compared; position 0 is not compared. Lists of three or fewer entries
                        // are left untouched.
                        if (line.Count > 3)
                        {
                            line[3] = timeCode;
                        }

                        if (line.Count > 3 && line.All(fn => !string.IsNullOrEmpty(fn)))
                        {
                            foreach (System.Collections.ObjectModel.ObservableCollection<string> matchLine in DetailsMeasuresOutletsTimesMatch)
                            {
                                if (matchLine.Count == line.Count && matchLine != line)
                                {
                                    // Only complete rows of the same length clash. For example,
                                    // another row with the same values at positions 1 and 2 and
                                    // "1L" at position 3 has its position 3 emptied when this row
                                    // picks "1L".
                                    if (matchLine.All(fn => !string.IsNullOrEmpty(fn)) && line[1] == matchLine[1] && line[2] == matchLine[2] && line[3] == matchLine[3])
                                    {
                                        matchLine[3] = string.Empty;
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
        /// Stores the checked radio button's Tag string as the interface's Update value; a button
        /// without a string Tag changes nothing.
        /// </summary>
        private void RadioButton_Update_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.RadioButton)
                {
                    System.Windows.Controls.RadioButton button = sender as System.Windows.Controls.RadioButton;

                    if (button.Tag is string)
                    {
                        DataInterface.Update = (string)button.Tag;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }


        // Methods

        private void SaveInterface()
        {
            // Save the current connect Sales Data Interface and Save any Matches made
            try
            {
                // An unnamed interface prompts for a name. If the dialog is cancelled the name
                // stays empty and everything below is skipped, so nothing is saved.
                if (string.IsNullOrEmpty(DataInterface.Name))
                {
                    // Ask for Name
                    InputStringDialog nameInterface = new(SpannerLanguage.Interface + " " + SpannerLanguage.Name,
                        SpannerLanguage.Enter + " " + SpannerLanguage.Name + " " + SpannerLanguage._for + " " + SpannerLanguage.Interface, false);

                    if (nameInterface.ShowDialog() == true)
                    {
                        DataInterface.Name = nameInterface.InputtedText;
                    }
                }

                if (!string.IsNullOrEmpty(DataInterface.Name))
                {
                    // Add Sheets to Ignore
                    if (DataInterface.dataSheets.Count > 1)
                    {
                        // Sheet choices are only recorded when there is more than one sheet and at
                        // least one is excluded from import; otherwise both name lists keep their
                        // contents.
                        if (DataInterface.dataSheets.Any(ds => !ds.Import))
                        {
                            int ignoreSheets = DataInterface.dataSheets.Where(ds => ds.Import).Count();
                            int trackSheets = DataInterface.dataSheets.Where(ds => !ds.Import).Count();

                            // ignoreSheets counts the sheets marked for import and trackSheets
                            // those not marked. When imported sheets outnumber excluded ones,
                            // SheetNames is emptied and the excluded names are added to
                            // ignoreSheetNames; otherwise ignoreSheetNames is emptied and the
                            // imported names go to SheetNames. With 5 sheets and 1 excluded, 4 >
                            // 1, so only that one name is stored, as an ignore entry. Names are
                            // added without duplicates.
                            if (ignoreSheets > trackSheets)
                            {
                                // Ignore these Sheets
                                DataInterface.SheetNames.Clear();

                                foreach (ImportSheetObj dataSheet in DataInterface.dataSheets.Where(ds => !ds.Import))
                                {
                                    if (!DataInterface.ignoreSheetNames.Contains(dataSheet.SheetName))
                                    {
                                        DataInterface.ignoreSheetNames.Add(dataSheet.SheetName);
                                    }
                                }
                            }
                            else
                            {
                                // Track these Sheets
                                DataInterface.ignoreSheetNames.Clear();

                                foreach (ImportSheetObj dataSheet in DataInterface.dataSheets.Where(ds => ds.Import))
                                {
                                    if (!DataInterface.SheetNames.Contains(dataSheet.SheetName))
                                    {
                                        DataInterface.SheetNames.Add(dataSheet.SheetName);
                                    }
                                }
                            }
                        }
                    }

                    // Remove any Bad Matches
                    RemoveBadMatches();

                    // Add Matches First
                    foreach (System.Tuple<string, string, System.Collections.ObjectModel.ObservableCollection<System.Tuple<string, System.Collections.Generic.List<string>>>> dimension in MeasureOutletTime)
                    {
                        // Only matches whose values are all filled are saved, and the filtered set
                        // is copied to a list before the loop. For example, key "North" with
                        // values ["Store", "1P"] replaces an older "North" entry of the same
                        // dimension. It also replaces any entry whose values also join to "Store
                        // 1P".
                        foreach (System.Tuple<string, System.Collections.Generic.List<string>> mtch in dimension.Item3.Where(i3 => i3.Item2.All(i2 => !string.IsNullOrEmpty(i2))).ToList())
                        {
                            // The entries to remove are materialised first, so the removals do not
                            // change savedMatches while its own query is still enumerating it.
                            DataInterface.savedMatches.Where(sm => sm.Item1 == dimension.Item1 && (sm.Item2 == mtch.Item1 || string.Join(" ", sm.Item3.ToArray()) == string.Join(" ", mtch.Item2.ToArray()))).ToList().ForEach(em => DataInterface.savedMatches.Remove(em));
                            DataInterface.savedMatches.Add((dimension.Item1, mtch.Item1, mtch.Item2));
                        }
                    }

                    // Do for MatchOutlets
                    foreach (System.Tuple<string, System.Collections.Generic.List<string>> mtch in MatchOutlets.Where(mo => mo.Item2.All(i2 => !string.IsNullOrEmpty(i2))).ToList())
                    {
                        // Outlet matches follow the same replace-then-add rule under the fixed
                        // dimension name "Outlets".
                        DataInterface.savedMatches.Where(sm => sm.Item1 == "Outlets" && (sm.Item2 == mtch.Item1 || string.Join(" ", sm.Item3.ToArray()) == string.Join(" ", mtch.Item2.ToArray()))).ToList().ForEach(em => DataInterface.savedMatches.Remove(em));
                        DataInterface.savedMatches.Add(("Outlets", mtch.Item1, mtch.Item2));
                    }

                    // An interface already in the application list is saved in place. Its settings
                    // entry is found by the first pipe-separated field of originalInterface, with
                    // "<pipe>" turned back into "|". Each entry starting with that field plus "|"
                    // is overwritten. For example, an original beginning "Weekly<pipe>Sales|"
                    // matches entries beginning "Weekly|Sales|".
                    if (Doc.App.SalesDataInterfaces.Contains(DataInterface))
                    {
                        string findOriginalTerm = originalInterface.Split("|")[0].Replace("<pipe>", "|");

                        for (int i = 0; i < Spanner2.Properties.Settings.Default.SalesDataInterfaces.Count; i++)
                        {
                            if (Spanner2.Properties.Settings.Default.SalesDataInterfaces[i].StartsWith(findOriginalTerm + "|"))
                            {
                                Spanner2.Properties.Settings.Default.SalesDataInterfaces[i] = DataInterface.SettingsString();
                            }
                        }
                    }
                    else
                    {
                        // Check if Name already in Use

                        if (Doc.App.SalesDataInterfaces.Any(sdi => sdi != DataInterface && sdi.Name == DataInterface.Name))
                        {
                            // A new interface whose name is taken gets the lowest free numeric
                            // suffix. With "Sales" and "Sales_1" in use, it becomes "Sales_2".
                            // Interfaces already in the list keep their name.
                            int nextTry = 1;

                            while (Doc.App.SalesDataInterfaces.Any(sdi => sdi != DataInterface && sdi.Name == DataInterface.Name + "_" + nextTry.ToString()))
                            {
                                nextTry++;
                            }

                            DataInterface.Name = DataInterface.Name + "_" + nextTry.ToString();
                        }

                        // Add this SDI
                        Doc.App.SalesDataInterfaces.Add(DataInterface);
                        // Adding to both the app list and the settings strings means a later save
                        // of this same object takes the in-place branch above.
                        Spanner2.Properties.Settings.Default.SalesDataInterfaces.Add(DataInterface.SettingsString());
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }


        private void RevertInterface()
        {
            // Revert the Current Interface
            try
            {
                // Only a listed interface is reverted. It is rebuilt from the originalInterface
                // string and inserted at its old index, so the list order is kept.
                if (Doc.App.SalesDataInterfaces.Contains(DataInterface))
                {
                    int index = Doc.App.SalesDataInterfaces.IndexOf(DataInterface);
                    Doc.App.SalesDataInterfaces.Remove(DataInterface);

                    SalesDataInterfaceObj newInterface = new(originalInterface);
                    Doc.App.SalesDataInterfaces.Insert(index, newInterface);
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }


        private void JellyButton_SaveInterface_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Save Interface
            try
            {
                if (sender is System.Windows.FrameworkElement)
                {
                    System.Windows.FrameworkElement button = (System.Windows.FrameworkElement)sender;

                    // Only the SaveWithMatches button rebuilds savedMatches from the detail grids;
                    // any other sender goes straight to SaveInterface. The list is cleared first,
                    // so matches not present in the grids are dropped.
                    if (button.Tag != null && button.Tag is string && (string)button.Tag == "SaveWithMatches")
                    {
                        DataInterface.savedMatches.Clear();

                        // Add Measure Lookups - Measures
                        if (DataInterface.MeasureCode != DataInterface.OutletCode && DataInterface.TimeCode.Split(" ").All(fn => fn != DataInterface.MeasureCode))
                        {
                            foreach (StringStringObj ssObj in DetailsMeasuresMatch.Where(fn => !string.IsNullOrEmpty(fn.String1) && !string.IsNullOrEmpty(fn.String2)))
                            {
                                // Single-key grids store each complete row as one key with one
                                // value; half-filled rows are skipped.
                                DataInterface.savedMatches.Add(new() { Item1 = "Measures", Item2 = ssObj.String1, Item3 = [ssObj.String2] });
                            }
                        }

                        // Add Outlet Lookups - Outlets
                        if (DataInterface.MeasureCode != DataInterface.OutletCode && DataInterface.TimeCode.Split(" ").All(fn => fn != DataInterface.OutletCode))
                        {
                            foreach (StringStringObj ssObj in DetailsOutletsMatch.Where(fn => !string.IsNullOrEmpty(fn.String1) && !string.IsNullOrEmpty(fn.String2)))
                            {
                                DataInterface.savedMatches.Add(new() { Item1 = "Outlets", Item2 = ssObj.String1, Item3 = [ssObj.String2] });
                            }
                        }

                        // Add Time Lookups - Time
                        if (DataInterface.TimeCode.Split(" ").All(fn => fn != DataInterface.OutletCode && fn != DataInterface.MeasureCode))
                        {
                            foreach (StringStringObj ssObj in DetailsTimesMatch.Where(fn => !string.IsNullOrEmpty(fn.String1) && !string.IsNullOrEmpty(fn.String2)))
                            {
                                DataInterface.savedMatches.Add(new() { Item1 = "Time", Item2 = ssObj.String1, Item3 = [ssObj.String2] });
                            }
                        }

                        // Add Measure and Outlet Lookups - Measures Outlets
                        if (DataInterface.MeasureCode == DataInterface.OutletCode && DataInterface.TimeCode.Split(" ").All(fn => fn != DataInterface.OutletCode && fn != DataInterface.MeasureCode))
                        {
                            // When measure and outlet share a column but time is separate, each
                            // complete row stores a key with two values, String2 and String3.
                            foreach (StringStringStringObj ssObj in DetailsMeasuresOutletsMatch.Where(fn => !string.IsNullOrEmpty(fn.String1) && !string.IsNullOrEmpty(fn.String2) && !string.IsNullOrEmpty(fn.String3)))
                            {
                                DataInterface.savedMatches.Add(new() { Item1 = "Measures Outlets", Item2 = ssObj.String1, Item3 = [ssObj.String2, ssObj.String3] });
                            }
                        }

                        // Add Measure and Time Lookups - Measures Time
                        if (DataInterface.MeasureCode == DataInterface.TimeCode && DataInterface.MeasureCode != DataInterface.OutletCode)
                        {
                            // Here TimeCode is compared whole, not split, so these rows are only
                            // saved when MeasureCode equals the entire time code string.
                            foreach (StringStringStringObj ssObj in DetailsMeasuresTimesMatch.Where(fn => !string.IsNullOrEmpty(fn.String1) && !string.IsNullOrEmpty(fn.String2) && !string.IsNullOrEmpty(fn.String3)))
                            {
                                DataInterface.savedMatches.Add(new() { Item1 = "Measures Time", Item2 = ssObj.String1, Item3 = [ssObj.String2, ssObj.String3] });
                            }
                        }

                        // Add Outlet and Time Lookups - Outlets Time
                        if (DataInterface.OutletCode == DataInterface.TimeCode && DataInterface.OutletCode != DataInterface.MeasureCode)
                        {
                            foreach (StringStringStringObj ssObj in DetailsOutletsTimesMatch.Where(fn => !string.IsNullOrEmpty(fn.String1) && !string.IsNullOrEmpty(fn.String2) && !string.IsNullOrEmpty(fn.String3)))
                            {
                                DataInterface.savedMatches.Add(new() { Item1 = "Outlets Time", Item2 = ssObj.String1, Item3 = [ssObj.String2, ssObj.String3] });
                            }
                        }

                        // Add Measure, Outlet and Time Lookups - Measures Outlets Time
                        if (DataInterface.OutletCode == DataInterface.TimeCode && DataInterface.OutletCode == DataInterface.MeasureCode)
                        {
                            // The combined grid keeps four strings per row: position 0 is the key
                            // and positions 1 to 3 are the values. Rows of another length or with
                            // a blank are not saved.
                            foreach (System.Collections.ObjectModel.ObservableCollection<string> ssObj in DetailsMeasuresOutletsTimesMatch.Where(fn => fn.Count == 4 && fn.All(f2 => !string.IsNullOrEmpty(f2))))
                            {
                                DataInterface.savedMatches.Add(new() { Item1 = "Measures Outlets Time", Item2 = ssObj[0], Item3 = [ssObj[1], ssObj[2], ssObj[3]] });
                            }
                        }
                    }
                }

                // Runs for every sender after the optional rebuild, so any rebuilt savedMatches
                // are then merged with the dimension and outlet matches and stored.
                SaveInterface();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }


        private void JellyButton_Update_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Button Click Event
            try
            {
                if (sender is JellyButton)
                {
                    JellyButton button = sender as JellyButton;

                    if (button.Tag is string)
                    {
                        // Update reverts to the original interface and Save stores it. Any other
                        // tag does neither, but the matches below are still applied, the data
                        // refreshed and the window closed.
                        switch ((string)button.Tag)
                        {
                            case "Update":
                                RevertInterface();
                                break;
                            case "Save":
                                SaveInterface();
                                break;
                        }
                    }

                    // Only matches with both ImportProduct and Product set are handed to the
                    // interface before UpdateData runs.
                    DataInterface.matches = ProductMatches.Where(m => m.ImportProduct != null && m.Product != null).ToList();
                    DataInterface.UpdateData();

                    Close();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }


        private void Button_CopyTableToClipboard_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (DataInterface != null)
                {
                    System.Windows.Data.CollectionViewSource? matchView = null;

                    // The source view follows MatchToSpanner. Reading through View copies the rows
                    // in the view's current filtered and sorted order.
                    if (DataInterface.MatchToSpanner)
                    {
                        object productMatchesResource = Resources["ProductMatches"];
                        if (productMatchesResource != null && productMatchesResource is System.Windows.Data.CollectionViewSource)
                        {
                            matchView = (System.Windows.Data.CollectionViewSource)productMatchesResource;
                        }
                    }
                    else
                    {
                        object productMatchesResource = Resources["ProductMatches2"];
                        if (productMatchesResource != null && productMatchesResource is System.Windows.Data.CollectionViewSource)
                        {
                            matchView = (System.Windows.Data.CollectionViewSource)productMatchesResource;
                        }
                    }

                    if (matchView != null && matchView.View != null)
                    {
                        System.Collections.Generic.List<string> strings = [];

                        foreach (MatchObj matchObj in matchView.View.OfType<MatchObj>())
                        {
                            System.Collections.Generic.List<string> iStrings = [];

                            // Rows driven from the store's products always have a product; rows
                            // driven from the spreadsheet always have an imported product, and
                            // the product's fields are left empty when none is matched so the
                            // columns stay in line.
                            if (DataInterface.MatchToSpanner || matchObj.ImportProduct != null)
                            {
                                iStrings.Add(matchObj.Product?.ID ?? string.Empty);
                                iStrings.Add(matchObj.Product?.UPC ?? string.Empty);
                                iStrings.Add(matchObj.Product?.Name ?? string.Empty);

                                if (matchObj.ImportProduct != null)
                                {
                                    iStrings.Add(matchObj.ImportProduct.ID);
                                    iStrings.Add(matchObj.ImportProduct.Name);

                                    // The sales figure is only added when excelSalesDataIndex
                                    // points inside this product's Sales list, so rows can have
                                    // three, five or six columns.
                                    if (excelSalesDataIndex >= 0 && excelSalesDataIndex < matchObj.ImportProduct.Sales.Count)
                                    {
                                        iStrings.Add(matchObj.ImportProduct.Sales[excelSalesDataIndex].ToString());
                                    }
                                }
                            }

                            // Each row becomes tab-separated text and rows are joined with CRLF,
                            // so a row skipped above still gives an empty line. For example,
                            // "12\t5012\tMilk\tA7\tMilk 1L\t40" pastes as six spreadsheet cells.
                            strings.Add(string.Join("\t", iStrings));
                        }

                        System.Windows.Clipboard.SetText(string.Join("\r\n", strings));
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }


        private void Button_AddOutletMatch_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.Button button)
                {
                    if (button.DataContext is System.Tuple<string, System.Collections.Generic.List<string>> pair)
                    {
                        if (button.Parent is System.Windows.Controls.StackPanel panel)
                        {
                            if (panel.Children.OfType<System.Windows.Controls.ComboBox>().FirstOrDefault() is System.Windows.Controls.ComboBox comboBox)
                            {
                                // Matches the row's key to itself by writing Item1 into the first
                                // value slot, adding a slot when the list is empty.
                                if (pair.Item2.Count > 0)
                                {
                                    pair.Item2[0] = pair.Item1;
                                }
                                else
                                {
                                    pair.Item2.Add(pair.Item1);
                                }

                                // A List<string> raises no change notifications, so the combo
                                // box's Text binding is refreshed by hand to show the new value.
                                System.Windows.Data.BindingExpression? bindingExpression = comboBox.GetBindingExpression(System.Windows.Controls.ComboBox.TextProperty);
                                if (bindingExpression != null)
                                {
                                    bindingExpression.UpdateTarget();
                                }
                            }
                        }
                    }
                }

                // Raised even when no match was made, so JellyMatchProductVisibility is re-read
                // after every click.
                NotifyPropertyChanged("JellyMatchProductVisibility");
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }


        private void CollectionViewSource_ImportCalculations_Filter(object sender, System.Windows.Data.FilterEventArgs e)
        {
            if (e.Item is StringStringStringObj strStrStrObj)
            {
                // Accepts both the "Import Calculate" and "Import Calculation" spellings, the same
                // pair the move handler treats as import calculations; any other item type is
                // hidden.
                e.Accepted = strStrStrObj.String1 == "Import Calculate" || strStrStrObj.String1 == "Import Calculation";
            }
            else
            {
                e.Accepted = false;
            }
        }


        private void JellyButton_AddImportCalculation_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // New entries use the "Import Calculate" spelling with empty second and third
                // values.
                DataInterface.CustomCommands.Add(new("Import Calculate", string.Empty, string.Empty));
            }

            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }


        private void JellyButton_ShowMeasureCodes_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                Popup_MeasureCodes.IsOpen = true;
            }

            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }


        private void Button_MoveImportCalculation_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.Button button)
                {
                    if (button.DataContext is StringStringStringObj strStrStrObj)
                    {
                        if (button.Tag is string tag)
                        {
                            // Import calculations are interleaved with other custom commands, so
                            // moves step only between import calculation positions. indexes lists
                            // those positions in CustomCommands, and s and d are the first and
                            // last of them.
                            int i = DataInterface.CustomCommands.IndexOf(strStrStrObj);

                            if (i > -1)
                            {
                                StringStringStringObj start = DataInterface.CustomCommands.Where(cc => cc.String1 == "Import Calculate" || cc.String1 == "Import Calculation").First();
                                StringStringStringObj end = DataInterface.CustomCommands.Where(cc => cc.String1 == "Import Calculate" || cc.String1 == "Import Calculation").Last();

                                int s = DataInterface.CustomCommands.IndexOf(start);
                                int d = DataInterface.CustomCommands.IndexOf(end);

                                List<int> indexes = [.. DataInterface.CustomCommands.Where(cc => cc.String1 == "Import Calculate" || cc.String1 == "Import Calculation").Select(cc => DataInterface.CustomCommands.IndexOf(cc))];

                                switch (tag)
                                {
                                    case "Up":
                                        if (i > s)
                                        {
                                            // Up moves before the previous import calculation.
                                            // With indexes [2, 5, 7], the item at 5 is removed and
                                            // inserted at 2, pushing the former item at 2 to 3.
                                            int c = indexes.Where(ii => ii < i).Last();
                                            DataInterface.CustomCommands.Remove(strStrStrObj);
                                            DataInterface.CustomCommands.Insert(c, strStrStrObj);
                                        }
                                        break;
                                    case "Down":
                                        if (i < d)
                                        {
                                            // Down reuses the next position without adjusting for
                                            // the removal. With indexes [2, 5, 7], removing the
                                            // item at 5 shifts the one at 7 to 6, so inserting at
                                            // 7 lands just after it.
                                            int c = indexes.Where(ii => ii > i).First();
                                            DataInterface.CustomCommands.Remove(strStrStrObj);
                                            DataInterface.CustomCommands.Insert(c, strStrStrObj);
                                        }
                                        break;
                                    case "Delete":
                                        DataInterface.CustomCommands.Remove(strStrStrObj);
                                        break;
                                    case "Insert":
                                        // Insert adds a blank import calculation directly after
                                        // the clicked one, before whatever command followed it.
                                        DataInterface.CustomCommands.Insert(i + 1, new("Import Calculate", string.Empty, string.Empty));
                                        break;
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

        private void MenuItem_CriteriaPopup_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The ItemsSource is a deferred query over CustomCommands that shows only "Add
                // Criteria" entries. It is set on each click, so the popup is built from the
                // commands as they stand when it opens.
                ItemsControl_AddCriteria.ItemsSource = DataInterface.CustomCommands.Where(cc => !string.IsNullOrEmpty(cc.String1) && cc.String1 == "Add Criteria");
                Popup_AddCriteria.IsOpen = true;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
