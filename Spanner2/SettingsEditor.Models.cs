/*
 * Event handlers for the settings window that edit the observable collections behind its lists,
 * plus a download of settings from a web site. Those lists are import definitions with their
 * column maps, folder paths, custom colour scales, space, demand and coverage models, favourite
 * tables and compare display settings. Most handlers read the clicked Button's Tag to choose an
 * action and its DataContext to find the row item. They locate that item in its collection and
 * add, delete or reorder it in place, so bound lists update through collection change
 * notifications. The online path asks the site for a list of available setting sets, drops those
 * already loaded, lets the user pick one, downloads and decodes it, and passes the parts to
 * LoadSettings. Every handler sends any exception to MainWindow.SharedApp.ProcessError instead of
 * letting it escape the UI event.
 */
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Shapes;


using Azure.Core;

using static Spanner2.MainWindow;

namespace Spanner2
{
    public partial class SettingsEditor : Window, INotifyPropertyChanged
    {

        /// <summary>
        /// Handles the Add, Up, Down, Insert and Delete buttons for import definitions. Each
        /// definition is a tuple: Item1 is a list of seven strings and Item2 is its collection of
        /// column mappings. Add works without a row item, while the other actions need the row's
        /// tuple found in SavedClassificationsImports.
        /// </summary>
        private void Button_MoveClassImport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.Tag is string actionTag)
                    {
                        if (actionTag == "Add")
                        {
                            // A new definition starts with seven localized default strings and an
                            // empty mapping collection. The Insert case below builds the same
                            // defaults.
                            List<string> toAdd = [SpannerLanguage.Settings + " " + SpannerLanguage.Name, SpannerLanguage.File + " " + SpannerLanguage.Name, SpannerLanguage.Sheet + "1", "1", "Excel " + SpannerLanguage.Match, "0", "ID"];
                            SavedClassificationsImports.Add(new Tuple<List<string>, ObservableCollection<StringStringObj>>(toAdd, []));
                        }
                        else
                        {
                            if (button.DataContext is Tuple<List<string>, ObservableCollection<StringStringObj>> splo)
                            {
                                // The tuple is found by IndexOf. If the DataContext is no longer
                                // in the list, index is -1 and no action is taken.
                                int index = SavedClassificationsImports.IndexOf(splo);

                                if (index > -1)
                                {
                                    switch (actionTag)
                                    {
                                        case "Up":
                                            if (index > 0)
                                            {
                                                // Moving up removes the item and reinserts it one
                                                // slot earlier. For example, index 3 in [a,b,c,d]
                                                // puts d at 2, giving [a,b,d,c]. The index > 0 guard
                                                // leaves the first item where it is.
                                                SavedClassificationsImports.Remove(splo);
                                                SavedClassificationsImports.Insert(index - 1, splo);
                                            }

                                            break;
                                        case "Down":
                                            if (index < SavedClassificationsImports.Count - 1)
                                            {
                                                // Removing first shifts later items left by one, so
                                                // inserting at index + 1 lands after the former next
                                                // item. Moving b at index 1 in [a,b,c,d] gives [a,c]
                                                // then [a,c,b,d]. The guard keeps the last item in
                                                // place.
                                                SavedClassificationsImports.Remove(splo);
                                                SavedClassificationsImports.Insert(index + 1, splo);
                                            }

                                            break;
                                        case "Insert":
                                            List<string> listX = [SpannerLanguage.Settings + " " + SpannerLanguage.Name, SpannerLanguage.File + " " + SpannerLanguage.Name, SpannerLanguage.Sheet + "1", "1", "Excel " + SpannerLanguage.Match, "0", "ID"];
                                            // Insert places a fresh default definition directly
                                            // after the clicked one, unlike Add, which appends at
                                            // the end.
                                            SavedClassificationsImports.Insert(index + 1, new Tuple<List<string>, ObservableCollection<StringStringObj>>(listX, []));
                                            break;
                                        case "Delete":
                                            SavedClassificationsImports.Remove(splo);
                                            break;
                                        default:
                                            break;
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
        /// Handles Add and Delete for column mappings within an import definition. For Add the
        /// button's DataContext is the parent tuple. For Delete it is the mapping itself.
        /// </summary>
        private void Button_MoveClassImportMap_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.Tag is string actionTag)
                    {
                        if (actionTag == "Add")
                        {
                            if (button.DataContext is Tuple<List<string>, ObservableCollection<StringStringObj>> splo)
                            {
                                // A new mapping is a pair of localized placeholder texts for the
                                // Excel header and the Spanner code.
                                splo.Item2.Add(new StringStringObj("Excel " + SpannerLanguage.Header, "Spanner " + SpannerLanguage.Code));
                            }
                        }
                        else if (actionTag == "Delete")
                        {
                            if (button.DataContext is StringStringObj ss)
                            {
                                // A mapping row does not reference its parent definition. The loop
                                // therefore checks every definition's mapping collection and
                                // removes the item from each one that holds it.
                                foreach (Tuple<List<string>, ObservableCollection<StringStringObj>> itx in SavedClassificationsImports)
                                {
                                    if (itx.Item2.Contains(ss))
                                    {
                                        itx.Item2.Remove(ss);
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
        /// Toggles a table's ID in FavouriteTables. A second click on the same table removes it
        /// again.
        /// </summary>
        private void Button_FavouriteTable_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.DataContext is TableDefinitionObj tdo)
                    {
                        if (FavouriteTables.Contains(tdo.ID))
                        {
                            FavouriteTables.Remove(tdo.ID);
                        }
                        else
                        {
                            FavouriteTables.Add(tdo.ID);
                        }

                        // The favourite set is not a property of the table item. Raising a change
                        // for ID makes bindings on that item re-evaluate, so the row can show its
                        // new favourite state.
                        tdo.CallPropertyChanged("ID");
                    }

                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Syncs Licencing with whether the licence key file box holds text when it loses focus.
        /// </summary>
        private void TextBox_LicenceKeyFile_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox tb)
                {
                    if (string.IsNullOrEmpty(tb.Text))
                    {
                        // Clearing the box only drops Licencing from 1 to 0. Any other value, such
                        // as 2, is left as it is when the box is emptied.
                        if (Licencing == 1)
                        {
                            Licencing = 0;
                        }
                    }
                    else
                    {
                        // Any non-empty text sets Licencing to 1, whatever value it had before.
                        Licencing = 1;
                    }

                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Checks that both Guid and ASPSite are set before fetching. If either is empty, it shows
        /// a localized "missing" message and makes no request.
        /// </summary>
        private void JellyButton_SettingsOnline_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(Guid))
                {
                    MessageBox.Show("GUID " + SpannerLanguage.Missing);
                }
                else if (string.IsNullOrEmpty(ASPSite))
                {
                    MessageBox.Show($"{SpannerLanguage.Site} {SpannerLanguage.Details} {SpannerLanguage.Missing}");
                }
                else
                {
                    // The returned Task is not awaited, so the click handler returns while the
                    // download runs. GetSettingsFromOnline catches its own exceptions.
                    GetSettingsFromOnline();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }


        }

        /// <summary>
        /// Fetches setting sets from ASPSite in two requests: /sets lists what is available and
        /// /set returns one chosen set. Nothing is loaded unless both responses are 200 OK with
        /// non-empty bodies and a set is chosen.
        /// </summary>
        public async Task GetSettingsFromOnline()
        {
            try
            {
                // Builds the h query value from the repeatable hash of the guid field, passed
                // through SE8.
                string check = ToolkitFunctions.SE8(ToolkitFunctions.GetRepeatableHashCode(guid).ToString(), true);

                HttpResponseMessage responseSets = await App.WebClient.GetAsync(ASPSite + "/sets?h=" + check);

                if (responseSets.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    string sex1 = await responseSets.Content.ReadAsStringAsync();

                    if (!string.IsNullOrEmpty(sex1))
                    {
                        // The list body has its double quotes stripped and is split on single
                        // spaces. Each token is expected in the form code.part.
                        List<string> lse = sex1.Replace('"'.ToString(), string.Empty).Split(" ").ToList();

                        // With Guid empty, both tuple items are the code. Otherwise Item2 is the
                        // second dot-separated part decoded with Guid, and it is shown to the user
                        // as the description. A token with no dot would throw here and go to
                        // ProcessError.
                        List<Tuple<string, string>> codeDesc = string.IsNullOrEmpty(Guid) ? lse.Select(s => new Tuple<string, string>(s.Split(".")[0], s.Split(".")[0])).ToList() : lse.Select(s => new Tuple<string, string>(s.Split(".")[0], ToolkitFunctions.De(s.Split(".")[1], Guid))).ToList();

                        // Codes already fetched are kept in the AutoUpdatesLoaded user setting.
                        // These are used to hide sets that were loaded before.
                        List<string> alreadyLoaded = Spanner2.Properties.Settings.Default.AutoUpdatesLoaded.OfType<string>().ToList();

                        string export = string.Empty;

                        // If every offered code was loaded already, the user is asked whether to
                        // reload. Cancelling empties the list, so nothing is downloaded. An empty
                        // list skips this prompt because of the Count check.
                        if (codeDesc.Count > 0 && codeDesc.All(tpl => alreadyLoaded.Contains(tpl.Item1)))
                        {
                            if (MessageBox.Show($"{SpannerLanguage.All} {SpannerLanguage.Settings} {SpannerLanguage.Already} {SpannerLanguage.Loaded}\r\n{SpannerLanguage.Reload}?", SpannerLanguage.Reload, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                            {
                                codeDesc.Clear();
                            }
                        }
                        else
                        {
                            // Otherwise only codes not yet loaded stay on offer. For example,
                            // codes A, B and C with A and B loaded leave only C.
                            alreadyLoaded.ForEach(s =>
                            {
                                codeDesc.Where(tpl => tpl.Item1 == s).ToList().ForEach(tpl =>
                                {
                                    codeDesc.Remove(tpl);
                                });
                            });
                        }

                        // A single remaining code is used directly without a prompt. Two or more
                        // open a ComboChoice dialog listing the descriptions.
                        if (codeDesc.Count == 1)
                        {
                            export = codeDesc[0].Item1;
                        }
                        else if (codeDesc.Count > 1)
                        {
                            ComboChoice dig = new(SpannerLanguage.Select + " " + SpannerLanguage.Settings, codeDesc.Select(tpl => tpl.Item2).ToList());

                            if ((bool)dig.ShowDialog() && dig.ComboBox_Choice.SelectedIndex >= 0)
                            {
                                // The dialog's index maps back to codeDesc because the choices
                                // were built from codeDesc in the same order.
                                export = codeDesc[dig.ComboBox_Choice.SelectedIndex].Item1;
                            }
                        }

                        if (!string.IsNullOrEmpty(export))
                        {
                            // Requests the chosen set by code.
                            var responseSet = await App.WebClient.GetAsync(ASPSite + "/set?e=" + export);

                            if (responseSet.StatusCode == System.Net.HttpStatusCode.OK)
                            {
                                string sex2 = await responseSet.Content.ReadAsStringAsync();

                                if (!string.IsNullOrEmpty(sex2))
                                {
                                    string[] decParts;

                                    // A body wrapped in double quotes, as a JSON string would be,
                                    // has its outer quotes removed. Each space-separated part is
                                    // then decoded with Guid. An unquoted body is split and
                                    // decoded the same way.
                                    if (sex2.StartsWith('"') && sex2.EndsWith('"'))
                                    {
                                        decParts = sex2.Substring(1, sex2.Length - 2).Split(" ").Select(s => ToolkitFunctions.De(s, Guid)).ToArray();
                                    }
                                    else
                                    {
                                        decParts = sex2.Split(" ").Select(s => ToolkitFunctions.De(s, Guid)).ToArray();
                                    }

                                    // The decoded parts go to LoadSettings with its second
                                    // argument set to true.
                                    LoadSettings(decParts, true);

                                    // Records the code after loading, so the next fetch treats
                                    // this set as already loaded. Contains keeps the code from
                                    // being added twice on a reload.
                                    if (!Spanner2.Properties.Settings.Default.AutoUpdatesLoaded.Contains(export))
                                    {
                                        Spanner2.Properties.Settings.Default.AutoUpdatesLoaded.Add(export);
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
        /// Runs the filter selection logic when the combo box loses focus, so typed filter text
        /// applies even without a new selection. The null event args mean the called handler must
        /// not rely on them.
        /// </summary>
        private void ComboBox_TableDefinitionFilter_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                ComboBox_TableDefinitionFilter_SelectionChanged(sender, null);
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void JellyButton_AddFolderPath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Appends a placeholder folder path entry: a localized code label paired with a
                // path under C:\.
                FolderPaths.Add(new StringStringObj(SpannerLanguage.Code, @"C:\" + SpannerLanguage.Path));
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Reorders or deletes folder path entries. It uses the same remove-then-insert approach as
        /// the import definitions, with the same first and last item guards.
        /// </summary>
        private void Button_MoveFolderPath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.Tag is string move)
                    {
                        if (button.DataContext is StringStringObj ssq)
                        {
                            int index = FolderPaths.IndexOf(ssq);

                            if (index > -1)
                            {
                                switch (move)
                                {
                                    case "Up":
                                        if (index > 0)
                                        {
                                            FolderPaths.Remove(ssq);
                                            FolderPaths.Insert(index - 1, ssq);
                                        }
                                        break;
                                    case "Down":
                                        if (index < FolderPaths.Count - 1)
                                        {
                                            FolderPaths.Remove(ssq);
                                            FolderPaths.Insert(index + 1, ssq);
                                        }
                                        break;
                                    case "Delete":
                                        FolderPaths.Remove(ssq);
                                        break;
                                    default:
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

        /// <summary>
        /// One handler serves both custom colour scales and their stops, and the DataContext type
        /// decides which. A StringStringObj is a stop inside a scale. A StringStringObsStringString
        /// is a whole scale. Anything else is treated as the Add button for a new scale.
        /// </summary>
        private void Buttun_CustomColourScaleItemMove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button b)
                {
                    if (((FrameworkElement)sender).Tag is string s)
                    {
                        object d = ((FrameworkElement)sender).DataContext;

                        if (d is StringStringObj ss)
                        {
                            // A stop does not reference its scale, so the owning scale is found as
                            // the first one whose StringStrings contains this stop.
                            StringStringObsStringString? ccs = CustomColourScales.FirstOrDefault(ccs => ccs.StringStrings.Contains(ss));

                            if (ccs != null)
                            {
                                int iss = ccs.StringStrings.IndexOf(ss);

                                switch (s)
                                {
                                    case "Left":

                                        // Left and Right move a stop within its scale by removing
                                        // it and reinserting it one slot over. The guards stop the
                                        // first stop going left and the last going right.
                                        if (iss > 0)
                                        {
                                            ccs.StringStrings.Remove(ss);
                                            ccs.StringStrings.Insert(iss - 1, ss);
                                        }
                                        break;

                                    case "Right":

                                        if (iss < ccs.StringStrings.Count - 1)
                                        {
                                            ccs.StringStrings.Remove(ss);
                                            ccs.StringStrings.Insert(iss + 1, ss);
                                        }
                                        break;

                                    case "Delete":

                                        // Deleting is refused while the scale has only one stop,
                                        // so every scale keeps at least one.
                                        if (ccs.StringStrings.Count > 1)
                                        {
                                            ccs.StringStrings.Remove(ss);
                                        }

                                        break;

                                    case "Insert":

                                        // Insert adds a stop at 100% with a fixed colour right
                                        // after the clicked stop. Its value can then be edited in
                                        // the text box handler below.
                                        ccs.StringStrings.Insert(iss + 1, new StringStringObj("100%", "#FF102030"));

                                        break;

                                    default:
                                        break;
                                }
                            }
                        }
                        else
                        {

                            StringStringObsStringString? ccs = ((FrameworkElement)sender).DataContext as StringStringObsStringString;

                            if (ccs != null)
                            {
                                // Up, Down and Delete act on the scale's position in
                                // CustomColourScales. A scale not found gives index -1, so Up does
                                // nothing and Down would remove it and insert it at 0.
                                int i = CustomColourScales.IndexOf(ccs);

                                switch (s)
                                {
                                    case "Up":
                                        if (i > 0)
                                        {
                                            CustomColourScales.Remove(ccs);
                                            CustomColourScales.Insert(i - 1, ccs);
                                        }
                                        break;

                                    case "Down":
                                        if (i < CustomColourScales.Count - 1)
                                        {
                                            CustomColourScales.Remove(ccs);
                                            CustomColourScales.Insert(i + 1, ccs);
                                        }
                                        break;

                                    case "Delete":

                                        CustomColourScales.Remove(ccs);

                                        break;

                                    default:
                                        break;
                                }
                            }
                            else
                            {
                                // Only an Add tag creates a new scale. It starts with a localized
                                // name and two stops, 0% Blue and 100% Red.
                                if (s == "Add")
                                {
                                    StringStringObsStringString ccsx = new()
                                    {
                                        S1 = SpannerLanguage.New + " " + SpannerLanguage.Custom + " " + SpannerLanguage.Colour + " " + SpannerLanguage.Scale,
                                        StringStrings = []

                                    };

                                    ccsx.StringStrings.Add(new StringStringObj("0%", "Blue"));
                                    ccsx.StringStrings.Add(new StringStringObj("100%", "Red"));

                                    CustomColourScales.Add(ccsx);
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
        /// Checks edits to colour scale text boxes when they lose focus. It uses the binding's
        /// resolved source property to tell a stop's percentage (String1) from a scale's name (S1).
        /// </summary>
        private void TextBox_CustomColourScaleItem_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox tb)
                {
                    if (tb.DataContext is StringStringObj ss)
                    {
                        BindingExpression? be = tb.GetBindingExpression(TextBox.TextProperty);

                        if (be != null && be.ResolvedSourcePropertyName == "String1")
                        {
                            // A "%" sign is dropped and the number must lie between 0 and 100
                            // inclusive. It is then stored as a fraction formatted with P0. For
                            // example, "45.6%" becomes 45.6, then 0.456, then about 46 percent in
                            // the current culture's percent format.
                            if (double.TryParse(tb.Text.Trim().Replace("%", string.Empty), out double nd) && nd >= 0 && nd <= 100)
                            {
                                nd /= 100;
                                ss.String1 = nd.ToString("P0");
                            }
                            else
                            {
                                // Unparsable or out-of-range input, such as "150" or "abc", is not
                                // stored. The existing String1 is assigned back to itself instead
                                // of taking the typed text.
                                ss.String1 = ss.String1;
                            }
                        }
                    }
                    else
                    {
                        if (tb.DataContext is StringStringObsStringString ccs)
                        {
                            BindingExpression be = tb.GetBindingExpression(TextBox.TextProperty);

                            if (be != null && be.ResolvedSourcePropertyName == "S1")
                            {
                                // A scale name changes only when the trimmed text is non-empty and
                                // differs from the current name. Otherwise the current name is
                                // assigned back to itself.
                                if (ccs.S1 != tb.Text.Trim() && tb.Text.Trim().Length > 0)
                                {
                                    ccs.S1 = tb.Text.Trim();
                                }
                                else
                                {
                                    ccs.S1 = ccs.S1;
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
        /// Adds a demand model entry with a unique default name. The entry's fields are the name,
        /// the new model's SettingsString and "N", so the new model is never the default.
        /// </summary>
        private void Button_AddDemandModel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string newName = SpannerLanguage.New + " " + SpannerLanguage.Demand + " " + SpannerLanguage.Model;

                // If the base name is taken, numbered suffixes are tried from 2 upward. With "New
                // Demand Model" and "New Demand Model 2" present, the result is "New Demand Model
                // 3". The base name alone is used when it is free.
                if (DemandModels.Any(sm => sm.String1 == newName))
                {
                    int i = 2;
                    while (DemandModels.Any(sm => sm.String1 == newName + " " + i.ToString()))
                    {
                        i++;
                    }
                    newName = newName + " " + i;
                }

                DemandModelObj dmx = new DemandModelObj() { Name = newName };

                DemandModels.Add(new StringStringStringObj(newName, dmx.SettingsString, "N"));
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Adds a space model entry in the same way as a demand model, with a unique name, its
        /// serialized settings and an "N" flag. SettingsString is a method call on SpaceModelObj.
        /// </summary>
        private void Button_AddSpaceModel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string newName = SpannerLanguage.New + " " + SpannerLanguage.Space + " " + SpannerLanguage.Model;

                if (SpaceModels.Any(sm => sm.String1 == newName))
                {
                    int i = 2;
                    while (SpaceModels.Any(sm => sm.String1 == newName + " " + i.ToString()))
                    {
                        i++;
                    }
                    newName = newName + " " + i;
                }

                SpaceModelObj smo = new SpaceModelObj() { Name = newName };

                SpaceModels.Add(new StringStringStringObj(newName, smo.SettingsString(), "N"));
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Handles Up, Down, Delete, Edit, Copy and Paste for space models. The model is stored in
        /// String2 as a settings string and rebuilt into a SpaceModelObj when it needs editing or
        /// parsing.
        /// </summary>
        private void Button_AffectSpaceModel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.DataContext is StringStringStringObj ssso)
                    {
                        int index = SpaceModels.IndexOf(ssso);

                        if (index > -1)
                        {
                            switch (button.Tag)
                            {
                                case "Up":
                                    if (index > 0)
                                    {
                                        SpaceModels.Remove(ssso);
                                        SpaceModels.Insert(index - 1, ssso);
                                    }
                                    break;
                                case "Down":
                                    if (index < SpaceModels.Count - 1)
                                    {
                                        SpaceModels.Remove(ssso);
                                        SpaceModels.Insert(index + 1, ssso);
                                    }
                                    break;
                                case "Delete":
                                    SpaceModels.Remove(ssso);
                                    break;
                                case "Edit":
                                    // Edit rebuilds the model from its settings string and opens
                                    // SpaceModelEditorX as a modal dialog owned by this window.
                                    // The row takes the edited name and settings only if the
                                    // dialog returns true.
                                    SpaceModelObj smod = new SpaceModelObj(ssso.String2);

                                    SpaceModelEditorX sme = new SpaceModelEditorX(smod)
                                    {
                                        Owner = this
                                    };

                                    if ((bool)sme.ShowDialog())
                                    {
                                        ssso.String1 = smod.Name;
                                        ssso.String2 = smod.SettingsString();
                                    }
                                    break;

                                case "Copy":

                                    // Copy puts the stored settings string on the clipboard, in
                                    // the same text form that Paste parses.
                                    Clipboard.SetText(ssso.String2);

                                    break;

                                case "Paste":

                                    if (Clipboard.ContainsText())
                                    {
                                        try
                                        {
                                            // Paste parses clipboard text into a SpaceModelObj and
                                            // inserts it after the clicked row, flagged "N". If
                                            // parsing throws, the inner catch ignores the error,
                                            // so bad clipboard text adds nothing. The pasted name
                                            // is used as it is.
                                            SpaceModelObj smopaste = new SpaceModelObj(Clipboard.GetText());

                                            SpaceModels.Insert(index + 1, new StringStringStringObj(smopaste.Name, smopaste.SettingsString(), "N"));
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    break;

                                default:
                                    break;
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
        /// Handles Up, Down, Delete, Copy and Paste for coverage models. Reordering uses
        /// ObservableCollection.Move, which raises one move change instead of a remove and an
        /// insert.
        /// </summary>
        private void Button_AffectCoverageModel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.DataContext is StringStringStringObj ssso)
                    {
                        int index = CoverageModels.IndexOf(ssso);

                        if (index < 0)
                        {
                            // A row not in CoverageModels ends the handler before any action.
                            return;
                        }

                        switch (button.Tag)
                        {
                            case "Up":
                                if (index > 0)
                                {
                                    CoverageModels.Move(index, index - 1);
                                }
                                break;

                            case "Down":
                                if (index < CoverageModels.Count - 1)
                                {
                                    CoverageModels.Move(index, index + 1);
                                }
                                break;

                            case "Delete":
                                CoverageModels.Remove(ssso);
                                break;

                            case "Copy":

                                Clipboard.SetText(ssso.String2);

                                break;

                            case "Paste":

                                if (Clipboard.ContainsText())
                                {
                                    // The trimmed clipboard text is parsed by FromSettingsString.
                                    // A null result means the text was not accepted, and nothing
                                    // is inserted.
                                    var pasted = CoverageDemandModel.FromSettingsString(Clipboard.GetText().Trim());
                                    if (pasted != null)
                                    {
                                        string initialName = pasted.Name;
                                        int i = 2;

                                        // Numbered suffixes are added until the name is unique. A
                                        // pasted "Base" with "Base" and "Base 2" present becomes
                                        // "Base 3". Each try uses the original name, so suffixes
                                        // never pile up.
                                        while (CoverageModels.Any(c => c.String1 == pasted.Name))
                                        {
                                            pasted.Name = initialName + " " + i.ToString();
                                            i++;
                                        }

                                        // The pasted model goes after the clicked row, flagged "N"
                                        // so it does not take over the default.
                                        CoverageModels.Insert(index + 1, new StringStringStringObj() { String1 = pasted.Name, String2 = pasted.SettingsString, String3 = "N" });
                                    }
                                }

                                break;

                            default:
                                break;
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
        /// Makes the clicked coverage model the only default, or clears the default when it is
        /// clicked again. At most one item ends with String3 "Y".
        /// </summary>
        private void Button_DefaultCoverageModel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button b)
                {
                    if (b.DataContext is StringStringStringObj ssso && CoverageModels.Contains(ssso))
                    {
                        // The current flag is read before the loop because the loop also resets
                        // this item to "N". Without this, a second click could not switch the
                        // default off.
                        bool current = ssso.String3 == "Y";
                        foreach (StringStringStringObj item in CoverageModels)
                        {
                            item.String3 = "N";
                        }
                        ssso.String3 = current ? "N" : "Y";
                    }
                }
                
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Handles Up, Down, Delete, Edit, Copy and Paste for demand models. It follows the same
        /// pattern as the space model handler, with demand model types.
        /// </summary>
        private void Button_AffectDemandModel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.DataContext is StringStringStringObj ssso)
                    {
                        int index = DemandModels.IndexOf(ssso);

                        if (index > -1)
                        {
                            switch (button.Tag)
                            {
                                case "Up":
                                    if (index > 0)
                                    {
                                        DemandModels.Remove(ssso);
                                        DemandModels.Insert(index - 1, ssso);
                                    }
                                    break;
                                case "Down":
                                    if (index < DemandModels.Count - 1)
                                    {
                                        DemandModels.Remove(ssso);
                                        DemandModels.Insert(index + 1, ssso);
                                    }
                                    break;
                                case "Delete":
                                    DemandModels.Remove(ssso);
                                    break;
                                case "Edit":

                                    // The editor is built straight from the stored settings
                                    // string. On OK, the row takes the name and SettingsString of
                                    // the editor's DemandModel.
                                    DemandModelIndicesEditorX dmie = new(ssso.String2)
                                    {
                                        Owner = this
                                    };

                                    if ((bool)dmie.ShowDialog())
                                    {
                                        ssso.String1 = dmie.DemandModel.Name;
                                        ssso.String2 = dmie.DemandModel.SettingsString;
                                    }

                                    break;

                                case "Copy":

                                    Clipboard.SetText(ssso.String2);

                                    break;

                                case "Paste":

                                    if (Clipboard.ContainsText())
                                    {
                                        try
                                        {
                                            // A parse failure on the clipboard text is ignored by
                                            // the empty catch, and no row is added. A valid model
                                            // is inserted after the clicked row flagged "N", with
                                            // its pasted name unchanged.
                                            DemandModelObj dmopaste = new DemandModelObj(Clipboard.GetText());

                                            DemandModels.Insert(index + 1, new StringStringStringObj(dmopaste.Name, dmopaste.SettingsString, "N"));
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    break;

                                default:
                                    break;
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
        /// Toggles the default space model, so at most one entry has "Y". The flag is captured
        /// before every entry is reset to "N". Clicking the current default leaves no default at
        /// all.
        /// </summary>
        private void Button_DefaultSpaceModel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.DataContext is StringStringStringObj ssso)
                    {
                        int index = SpaceModels.IndexOf(ssso);
                        bool current = ssso.String3 == "Y";

                        if (index > -1)
                        {
                            // ToList copies the items into a list so that List.ForEach can be
                            // used. The items themselves are shared, so the assignments change the
                            // entries in SpaceModels.
                            SpaceModels.ToList().ForEach(ss =>
                            {
                                ss.String3 = "N";
                            });

                            ssso.String3 = current ? "N" : "Y";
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
        /// Toggles the default demand model with the same rule as space models. Exactly one entry,
        /// or none, ends with "Y", and the current flag is read before the reset.
        /// </summary>
        private void Button_DefaultDemandModel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.DataContext is StringStringStringObj ssso)
                    {
                        int index = DemandModels.IndexOf(ssso);
                        bool current = ssso.String3 == "Y";

                        if (index > -1)
                        {
                            DemandModels.ToList().ForEach(ss =>
                            {
                                ss.String3 = "N";
                            });

                            ssso.String3 = current ? "N" : "Y";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void Button_AddCompareDisplaySetting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Appends a compare display setting that starts as the pair "Type" and "Planogram
                // Summary".
                CompareDisplaySettings.Add(new StringStringObj("Type", "Planogram Summary"));
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
