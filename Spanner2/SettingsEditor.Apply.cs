/*
 * Copies the values edited in the settings window into the persisted application settings and the
 * live application state when the user confirms. The confirm button runs UpdateSpanner and then
 * closes the window. UpdateSpanner calls a fixed sequence of Save helpers, copies fields and
 * control values into Settings.Default and SpannerApp, saves, and refreshes main-window menus and
 * the visible comparison or graph view. It then writes a few validated values and saves again. The
 * preset savers here replace a stored string collection only when at least one preset yields a
 * non-empty string, so an all-empty list keeps the previous stored list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using FileIO = System.IO.File;
using Microsoft.Win32;
using Spanner2.Properties;

namespace Spanner2
{
    public partial class SettingsEditor : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Rebuilds the stored chest list from each preset's PresetString and drops empty strings.
        /// For example, presets yielding "A", "" and "B" store exactly "A" and "B". Its own catch
        /// hands any failure to the shared error handler, so UpdateSpanner continues with the next
        /// saver.
        /// </summary>
        private void SavePresetChests()
        {
            try
            {
                // If every preset yields an empty string, nothing is touched, so clearing all
                // presets never wipes the saved list.
                if (PresetChests.Any(fn => !string.IsNullOrEmpty(fn.PresetString())))
                {
                    // The collection is cleared first so that AddRange replaces the entries
                    // instead of appending them.
                    Settings.Default.Chests.Clear();
                    Settings.Default.Chests.AddRange(PresetChests.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).ToArray());
                    // Raises the change notification so that bindings on this settings name reread
                    // the new list.
                    SpannerApp.CallPropertyChanged("SettingsChests");
                }
            }
            catch (Exception ex)
            { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Uses the same replace-if-any-non-empty pattern as the chest saver, targeting the curved
        /// shelf collection and its notification name.
        /// </summary>
        private void SavePresetCurvedShelves()
        {
            try
            {
                if (PresetCurvedShelves.Any(fn => !string.IsNullOrEmpty(fn.PresetString())))
                {
                    Settings.Default.CurvedShelves.Clear();
                    Settings.Default.CurvedShelves.AddRange(PresetCurvedShelves.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).ToArray());
                    SpannerApp.CallPropertyChanged("SettingsCurvedShelves");
                }
            }
            catch (Exception ex)
            { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Uses the same pattern, but display table presets are stored in the TableFittings
        /// collection and announced as "SettingsTableFittings".
        /// </summary>
        private void SavePresetDisplayTables()
        {
            try
            {
                if (PresetDisplayTables.Any(fn => !string.IsNullOrEmpty(fn.PresetString())))
                {
                    Settings.Default.TableFittings.Clear();
                    Settings.Default.TableFittings.AddRange(PresetDisplayTables.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).ToArray());
                    SpannerApp.CallPropertyChanged("SettingsTableFittings");
                }
            }
            catch (Exception ex)
            { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Uses the same pattern for pallet presets, stored in PalletFittings.
        /// </summary>
        private void SavePresetPallets()
        {
            try
            {
                if (PresetPallets.Any(fn => !string.IsNullOrEmpty(fn.PresetString())))
                {
                    Settings.Default.PalletFittings.Clear();
                    Settings.Default.PalletFittings.AddRange(PresetPallets.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).ToArray());
                    SpannerApp.CallPropertyChanged("SettingsPalletFittings");
                }
            }
            catch (Exception ex)
            { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Writes the default measures only while calculationsConsistent is true, otherwise the
        /// stored measures stay unchanged. Unlike the preset savers, every measure's SettingsString
        /// is written with no empty filtering, and no change notification is raised.
        /// </summary>
        private void SaveMeasures()
        {
            try
            {
                if (calculationsConsistent)
                {
                    Settings.Default.Measures.Clear();
                    Settings.Default.Measures.AddRange(DefaultMeasures.Select(fn => fn.SettingsString()).ToArray());
                }
            }
            catch (Exception ex)
            { MainWindow.SharedApp.ProcessError(ex); }
        }
        /// <summary>
        /// Uses the same pattern for point-of-sale presets, stored in PointsOfSale.
        /// </summary>
        private void SavePresetPointsOfSale()
        {
            try
            {
                if (PresetPointsOfSale.Any(fn => !string.IsNullOrEmpty(fn.PresetString())))
                {
                    Settings.Default.PointsOfSale.Clear();
                    Settings.Default.PointsOfSale.AddRange(PresetPointsOfSale.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).ToArray());
                    SpannerApp.CallPropertyChanged("SettingsPointOfSale");
                }
            }
            catch (Exception ex)
            { MainWindow.SharedApp.ProcessError(ex); }
        }
        /// <summary>
        /// Saves only the first element of each classification option, plus the calculated
        /// classification strings.
        /// </summary>
        private void SaveClassifications()
        {
            try
            {
                // Proceeds only when every first element is unique. For example, "Brand", "Size",
                // "Brand" fails the check, and both stored collections are left as they were.
                if (DefaultClassifications.All(f1 => DefaultClassifications.Where(f2 => f1[0] == f2[0]).Count() == 1))
                {
                    Settings.Default.Classifications.Clear();
                    foreach (var options in DefaultClassifications)
                    {
                        Settings.Default.Classifications.Add(options[0]);
                    }
                    // The collection can be null on settings that have never held it, and Clear on
                    // null would throw.
                    if (Settings.Default.CalculatedClassifications == null) Settings.Default.CalculatedClassifications = new StringCollection();
                    Settings.Default.CalculatedClassifications.Clear();
                    Settings.Default.CalculatedClassifications.AddRange(CalculatedClassificationStrings().ToArray());
                }
            }
            catch (Exception ex)
            { MainWindow.SharedApp.ProcessError(ex); }
        }
        /// <summary>
        /// Closes the window even if saving failed, because UpdateSpanner reports its errors itself
        /// rather than rethrowing.
        /// </summary>
        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            UpdateSpanner();
            Close();
        }
        /// <summary>
        /// Public so that settings can be applied without closing the window. The helper savers
        /// shown here catch their own exceptions. An exception that reaches this method's catch
        /// skips every later step, including both Settings.Default.Save calls.
        /// </summary>
        public void UpdateSpanner()
        {
            try
            {
                SaveMeasurementOptions();
                SaveImageMethods();
                SaveShapesSearch();
                SaveSettingsShapes();

                SaveLabelCodes();

                SaveClassifications();
                SavePresetBays();
                SavePresetShelves();
                SavePresetBars();
                SavePresetPegboards();
                SavePresetChests();
                SavePresetCurvedShelves();
                SavePresetDisplayTables();
                SavePresetPallets();
                SavePresetPlanograms();
                SavePresetPointsOfSale();

                // Each of these values goes both to the running app, taking effect immediately,
                // and to settings, for the next start.
                SpannerApp.undoLimit = undoLimit;
                Settings.Default.Undos = undoLimit;
                SpannerApp.highlightImagePixels = highlightImagePixels;
                Settings.Default.HighlightImagesPixels = highlightImagePixels;
                SpannerApp.largeImagePixels = largeImagePixels;
                Settings.Default.LargeImagePixels = largeImagePixels;

                Settings.Default.Time1Time2 = Time1Time2();
                Settings.Default.PreviousLatest = PreviousLatest();
                // When a licence file was stored and the box is now empty or different, the stored
                // registry licence key value is blanked. The comparison has to run before the new
                // path overwrites LicenceFile below.
                if (!string.IsNullOrEmpty(Settings.Default.LicenceFile))
                {
                    if (string.IsNullOrEmpty(TextBox_LicenceKeyFile.Text) || TextBox_LicenceKeyFile.Text != Settings.Default.LicenceFile)
                    {
                        var key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Cat Man Toolkit\\Spanner");
                        key.SetValue("LicenceKey", string.Empty);
                    }
                }
                Settings.Default.LicenceFile = TextBox_LicenceKeyFile.Text;
                Settings.Default.licencing = Licencing;
                Settings.Default.Help = TextBox_HelpLink.Text;
                SpannerApp.CallPropertyChanged("HelpLinkVisibility");
                SpannerApp.CallPropertyChanged("HelpLink");
                Settings.Default.HardwareAdjustment = TextBox_HardwareAdjustment.Text;
                // Stored as 1 or 0, and an unchecked or indeterminate box gives 0.
                Settings.Default.SyncOnStart = CheckBox_SynchroniseOnStart.IsChecked == true ? 1 : 0;
                Settings.Default.AutoUpdateSettings = AutoUpdateSettings;

                // The app uses the value scaled down by a million, while settings keep the raw
                // number. For example, 2500000 becomes 2.5. The open planogram is then told to
                // recompute its DisplayPlanScale.
                SpannerApp.montorAdjustment = montorAdjustment / 1000000.0;
                Settings.Default.MonitorAdjustment = montorAdjustment;
                if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null) SpannerApp.SelectedDocument.SelectedPlanogram.CallPropertyChanged("DisplayPlanScale");
                // The auto-save timer is reset only when the minutes actually changed.
                if (Settings.Default.AutoSaveMins != AutoSaveMins)
                {
                    Settings.Default.AutoSaveMins = AutoSaveMins;
                    SpannerApp.SetAutoSaveTimer();
                }
                Settings.Default.FacadePixelsPerMetre = facadePPM;
                // The software radio button selects "Software", and any other state stores
                // "Hardware".
                Settings.Default.DefaultVisualRender = RadioButton_DefaultSofware.IsChecked == true ? "Software" : "Hardware";

                SaveMeasures();
                SaveDefaultMovementsToSettings();
                SaveDefaultInventoryModelToSettings();
                SaveCalculatedMeasuresToSettings();

                SaveTablesToSettingsAndApp();
                SaveVisualExportsToSettingsAndApp();
                SaveSync();
                SaveSharePointSync();
                SaveCustomClassificationHighlight();
                SaveSalesDataInterfaces();
                SaveProductLibraryInterfaces();
                SaveProductNavigatorSalesData();
                SaveProductMatrices();
                SaveAssortmentProductLists();
                SaveAutomations();
                SavePresetImages();
                SavePSAData();
                SaveSavedClassificationsImports();
                SaveFolderPaths();
                SaveCustomColourScales();
                SaveSpaceModels();
                SaveDemandModels();
                SaveCoverageModels();
                SaveComparisonDisplay();
                SaveGraphs();
                SavePlanogramAutomationRoutines();
                SaveAISettings();
                // Replaces the stored tax entries with the String1 of each PSATax row, in order.
                Settings.Default.PSATax.Clear();
                Settings.Default.PSATax.AddRange(PSATax.Select(fn => fn.String1).ToArray());

                // The main window refreshes below run after this save, so they see the newly
                // written values.
                Settings.Default.Save();

                SpannerApp.Main.RefreshRecentFiles();
                SpannerApp.Main.RefreshNewDocumentShortCuts();
                SpannerApp.Main.RefreshMenuAutomations();
                // The comparison and graph views are redrawn only when their tab is the one
                // currently showing.
                if (SpannerApp.SelectedDocument != null && SpannerApp.Main.TabItem_ComparePlans.IsSelected)
                {
                    SpannerApp.SelectedDocument.RefreshComparisonDisplay();
                }
                if (SpannerApp.SelectedDocument != null && SpannerApp.Main.TabItem_Graph.IsSelected && SpannerApp.SelectedGraph != null)
                {
                    SpannerApp.SelectedGraph.Refresh(SpannerApp.SelectedDocument);
                }

                Settings.Default.PositionLabelDisplayIndex = ComboBox_PositionLabelDisplayIndex.SelectedIndex;
                SpannerApp.PositionLabelDisplayIndex = ComboBox_PositionLabelDisplayIndex.SelectedIndex;
                // The support address is replaced only when it changed and passes the email check,
                // and invalid input is silently ignored.
                if (TextBox_SupportEmail.Text != Settings.Default.Support && SpannerFunctions.IsValidEmail(TextBox_SupportEmail.Text))
                {
                    Settings.Default.Support = TextBox_SupportEmail.Text;
                }
                // The latency must differ from the stored value, parse as a long and be at least
                // 1000. For example, "500" is ignored and "1500" is stored.
                if (TextBox_BarcodeScannerLatency.Text != Settings.Default.BarcodeScanner.ToString() && long.TryParse(TextBox_BarcodeScannerLatency.Text, out long ti) && ti >= 1000)
                {
                    Settings.Default.BarcodeScanner = ti;
                }
                if (CheckBox_PromptProductLibraryExport.IsChecked == true) Settings.Default.PromptProductLibraryExport = 1;
                else Settings.Default.PromptProductLibraryExport = 0;
                Settings.Default.Save();
                if (Guid != Settings.Default.guid) Settings.Default.guid = Guid;
                if (ASPSite != Settings.Default.aspSite) Settings.Default.aspSite = ASPSite;
            }
            catch (Exception ex)
            { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Merges the two time text boxes into the stored "a|b" pair. Stored parts that are missing
        /// or non-numeric fall back to 52 and 12, and any parts beyond the second are dropped. A
        /// box overrides its part only when it parses as an int, which also normalises "007" to
        /// "7". For example, stored "52" with boxes "26" and "x" gives "26|12".
        /// </summary>
        private string Time1Time2()
        {
            var existing = Settings.Default.Time1Time2.Split("|").ToList();
            if (existing.Count == 0)
            {
                existing.Add("52");
                existing.Add("12");
            }
            else if (existing.Count == 1) existing.Add("12");
            if (!int.TryParse(existing[0], out _)) existing[0] = "52";
            if (!int.TryParse(existing[1], out _)) existing[1] = "12";

            if (int.TryParse(TextBox_Time1.Text, out int i1)) existing[0] = i1.ToString();
            if (int.TryParse(TextBox_Time2.Text, out int i2)) existing[1] = i2.ToString();
            return existing[0] + "|" + existing[1];
        }

        /// <summary>
        /// Builds the "previous|latest" label pair. An empty box falls back to the localised
        /// year-ago or latest-year text.
        /// </summary>
        private string PreviousLatest()
        {
            var split = new List<string>();
            if (TextBox_TimePrevious.Text.Length > 0) split.Add(TextBox_TimePrevious.Text); else split.Add(SpannerLanguage.Year_Ago);
            if (TextBox_TimeLatest.Text.Length > 0) split.Add(TextBox_TimeLatest.Text); else split.Add(SpannerLanguage.Latest + " " + SpannerLanguage.Year);
            // Pipes inside a label become "<pipe>" so that the joined string always splits back
            // into exactly two parts. For example, "Q1|Q2" is stored as "Q1<pipe>Q2".
            for (int i = 0; i < 2; i++)
            {
                split[i] = split[i].Replace("|", "<pipe>");
            }
            return string.Join("|", split);
        }

        /// <summary>
        /// Maps internal orientation tokens to localised display text, and any unknown token is
        /// returned unchanged. For example, "T_Code" keeps its "T_" prefix followed by the
        /// localised word for code.
        /// </summary>
        private string TranslatedImageSearchOrientation(string SpannerText)
        {
            switch (SpannerText)
            {
                case "Traditional":
                    return SpannerLanguage.Traditional;
                case "T_Code":
                    return "T_" + SpannerLanguage.Code;
                case "Dice":
                    return SpannerLanguage.Dice;
                case "-side":
                    return "-" + SpannerLanguage.Side;
                default:
                    return SpannerText;
            }
        }
        /// <summary>
        /// Maps image search key tokens to localised labels, and unknown keys pass through
        /// unchanged. For example, "ID" becomes the localised ID and code words joined by a space.
        /// </summary>
        private string TranslatedImageSearchKey(string SpannerText)
        {
            switch (SpannerText)
            {
                case "ID":
                    return SpannerLanguage.ID + " " + SpannerLanguage.Code;
                case "UPC":
                    return SpannerLanguage.UPC;
                case "Name":
                    return SpannerLanguage.Product + " " + SpannerLanguage.Name;
                default:
                    return SpannerText;
            }
        }
    }
}
