/*
 * Holds the SettingsEditor window's save and load logic, which moves values between the window's
 * bound collections and controls and the application's user settings in
 * Properties.Settings.Default. Most Save methods clear one settings list, rebuild it as
 * pipe-delimited strings from an editor collection, then ask SpannerApp to reload that area or
 * raise a property change so the rest of the app sees the new values. Load methods run the other
 * way, filling editor collections from settings or from passed-in lines. An overwrite flag decides
 * whether existing entries are cleared first or new ones are appended. Many methods pass caught
 * exceptions to MainWindow.SharedApp.ProcessError, so a failure is reported instead of escaping.
 */
using Spanner2.Properties;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for SettingsEditor.xaml
    /// </summary>
    public partial class SettingsEditor : Window, INotifyPropertyChanged
    {
        private void SaveCustomColourScales()
        {
            // The list is cleared first, so scales that fail the filter below are dropped from
            // settings, not kept.
            Spanner2.Properties.Settings.Default.ScaleColours.Clear();

            CustomColourScales.Where(fn => !string.IsNullOrEmpty(fn.S1)
                            && fn.StringStrings.Count > 1)
                .Select(fn => fn.S1 + "|" + string.Join("|", fn.StringStrings.Select(ss =>
                (Convert.ToDouble(ss.String1.Replace("%", string.Empty)) / 100.0).ToString() + "|"
                + ss.String2))).ToList().ForEach(s =>
                {
                    Spanner2.Properties.Settings.Default.ScaleColours.Add(s);
                });

            // Reloads the scales from the settings just written, so the app works from the saved
            // form and not from the editor objects.
            SpannerApp.LoadColourScales();
        }

        /// <summary>
        /// Stores each navigator's SettingsString, reloads the navigators in SpannerApp, and then
        /// has every open document refresh its navigator sales data.
        /// </summary>
        private void SaveProductNavigatorSalesData()
        {
            Spanner2.Properties.Settings.Default.ProdNavSalesData.Clear();
            Spanner2.Properties.Settings.Default.ProdNavSalesData.AddRange(ProductSalesDataNavigators.Select(fn =>
                fn.SettingsString()).ToArray());

            SpannerApp.LoadProductNavigatorSalesData();

            // The refresh must come after LoadProductNavigatorSalesData so the documents see the
            // reloaded navigators.
            foreach (DocumentObj dcmt in SpannerApp.Documents)
            {
                dcmt.RefreshNavigatorSalesData();
            }
        }

        private void SaveProductMatrices()
        {
            Spanner2.Properties.Settings.Default.ProductMatrices.Clear();

            foreach (var pm in ProductMatrices)
            {
                Spanner2.Properties.Settings.Default.ProductMatrices.Add(ProductMatrixSettingsString(pm));
            }

            SpannerApp.LoadProductMatrices();
        }

        /// <summary>
        /// Flattens each tuple into one line: the Item1 strings first, then each Item2 pair as two
        /// fields, with any pipe inside a value escaped as "&lt;pipe&gt;". For example, Item1
        /// ["A|B","C"] with Item2 [("x","y")] gives "A&lt;pipe&gt;B|C|x|y". The line holds no count
        /// or marker showing where the Item1 values end.
        /// </summary>
        private void SaveSavedClassificationsImports()
        {
            Spanner2.Properties.Settings.Default.ClassificationsImport.Clear();

            foreach (var scis in SavedClassificationsImports)
            {
                Spanner2.Properties.Settings.Default.ClassificationsImport.Add(string.Join("|", scis.Item1.Select(s => s.Replace("|", "<pipe>"))) + "|" +
                    string.Join("|", scis.Item2.Select(ss => ss.String1.Replace("|", "<pipe>") + "|"
                        + ss.String2.Replace("|", "<pipe>"))));
            }

            // No reload happens here; only a property-change notification is raised for the
            // imports.
            SpannerApp.CallPropertyChanged("ClassificationsImports");
        }

        /// <summary>
        /// Gives duplicate names a numeric suffix before saving, and renames the editor object
        /// itself. For three lists named "Core", the first is saved as is. The second finds "Core|"
        /// already present, tries "Core1|", and becomes "Core1". The third finds both and becomes
        /// "Core2".
        /// </summary>
        private void SaveAssortmentProductLists()
        {
            Spanner2.Properties.Settings.Default.AssortmentProductList.Clear();

            foreach (var assrt in AssortmentProductLists)
            {
                // The test matches saved lines that begin with the name and a pipe, so it only
                // finds duplicates if SettingsString writes the name first.
                if (Spanner2.Properties.Settings.Default.AssortmentProductList.OfType<string>().Any(s => s.StartsWith(assrt.Name + "|")))
                {
                    int dupNo = 1;

                    while (Spanner2.Properties.Settings.Default.AssortmentProductList.OfType<string>().Any(s => s.StartsWith(assrt.Name + dupNo.ToString() + "|")))
                    {
                        dupNo++;
                    }

                    assrt.Name += dupNo.ToString();
                }

                // SettingsString is called after any rename, so the suffixed name is the one
                // stored.
                Spanner2.Properties.Settings.Default.AssortmentProductList.Add(assrt.SettingsString());
            }

            SpannerApp.LoadAssortmentProductLists();
        }

        /// <summary>
        /// Builds the editor's list from SpannerApp's current interfaces by turning each into its
        /// settings string and constructing a new SalesDataInterfaceObj from it. The editor
        /// therefore edits new instances, not the app's objects.
        /// </summary>
        private void LoadSalesDataInterfaces()
        {
            LoadSalesDataInterfaces(SpannerApp.SalesDataInterfaces.Select(fn => fn.SettingsString()), true);
        }

        /// <summary>
        /// Creates the collection when it is null. Otherwise it clears the collection only when
        /// overwrite is true; with overwrite false, the parsed interfaces are appended after the
        /// existing ones.
        /// </summary>
        private void LoadSalesDataInterfaces(IEnumerable<string> salesDataSettings, bool overwrite)
        {
            if (SalesDataInterfaces == null)
            {
                SalesDataInterfaces = new ObservableCollection<SalesDataInterfaceObj>();
            }
            else if (overwrite)
            {
                SalesDataInterfaces.Clear();
            }

            foreach (string sds in salesDataSettings)
            {
                SalesDataInterfaces.Add(new SalesDataInterfaceObj(sds));
            }
        }

        private void SaveSalesDataInterfaces()
        {
            Spanner2.Properties.Settings.Default.SalesDataInterfaces.Clear();
            Spanner2.Properties.Settings.Default.SalesDataInterfaces.AddRange(SalesDataInterfaces.Select(sdi =>
                sdi.SettingsString()).ToArray());

            SpannerApp.LoadSalesDataInterfaces();
        }

        private void LoadCustomClassificationHighlight()
        {
            LoadCustomClassificationHighlight(Spanner2.Properties.Settings.Default.CustomClassificationHighlights.OfType<string>(), true);
        }

        /// <summary>
        /// Parses lines of the form "S1|S2|a|b|c|d...", where fields from index 2 onward form
        /// (String1, String2) pairs. Lines with three or fewer fields are skipped, so a highlight
        /// needs at least one pair.
        /// </summary>
        private void LoadCustomClassificationHighlight(IEnumerable<string> cCHSettings, bool overwrite)
        {
            if (CustomClassificationsHighlight == null)
            {
                CustomClassificationsHighlight = [];
            }
            else if (overwrite)
            {
                CustomClassificationsHighlight.Clear();
            }

            foreach (string ccs in cCHSettings)
            {
                string[] ccss = ccs.Split("|");

                if (ccss.Length > 3)
                {
                    StringStringObsStringString stringStringObsStringString = new StringStringObsStringString
                    {
                        S1 = ccss[0],
                        S2 = ccss[1],
                        StringStrings = []
                    };

                    // Stopping at Length - 1 drops an unpaired last field. "Cat|Red|x|1|y" has
                    // five fields: s = 2 adds (x, 1), and s = 4 fails the test, so "y" is ignored.
                    for (int s = 2; s < ccss.Length - 1; s += 2)
                    {
                        stringStringObsStringString.StringStrings.Add(new StringStringObj(ccss[s], ccss[s + 1]));
                    }

                    CustomClassificationsHighlight.Add(stringStringObsStringString);
                }
            }
        }

        /// <summary>
        /// Writes the format that LoadCustomClassificationHighlight reads back, with no escaping. A
        /// highlight with no pairs becomes "S1|S2|", which splits into three fields, so the loader
        /// skips it.
        /// </summary>
        private string CustomClassificationHighlightSettingsString(StringStringObsStringString cCH)
        {
            return cCH.S1 + "|" + cCH.S2 + "|" + string.Join("|", cCH.StringStrings.Select(vc => vc.String1 + "|" + vc.String2));
        }

        /// <summary>
        /// Each sync line needs at least three pipe-separated fields. The first three become one
        /// entry, and any further fields are ignored.
        /// </summary>
        private void LoadSync(IEnumerable<string> syncLines, bool overwrite)
        {
            if (SyncSettings == null)
            {
                SyncSettings = [];
            }
            else if (overwrite)
            {
                SyncSettings.Clear();
            }

            foreach (string sL in syncLines)
            {
                string[] twoStrings = sL.Split("|");

                if (twoStrings.Length > 2)
                {
                    SyncSettings.Add(new StringStringStringObj(twoStrings[0], twoStrings[1], twoStrings[2]));
                }
            }
        }

        /// <summary>
        /// Reads tagged lines into single values and untagged piped lines into site-path pairs. The
        /// tag tests run first, so a tagged line that contains a pipe is read as a value, not as a
        /// pair.
        /// </summary>
        private void LoadSharePointSync(IEnumerable<string> syncLines, bool overwrite)
        {
            if (SitePathsOneDrivePaths == null)
            {
                SitePathsOneDrivePaths = new ObservableCollection<StringStringObj>();
            }
            else if (overwrite)
            {
                SitePathsOneDrivePaths.Clear();
            }

            foreach (string sL in syncLines)
            {
                // AutoSync is true only for the exact text "AutoSync:Y"; any other AutoSync line
                // sets it to false. These single values are assigned even when overwrite is false,
                // and a later tagged line replaces an earlier one.
                if (sL.StartsWith("AutoSync:"))
                {
                    SharePointSiteAutoSync = sL == "AutoSync:Y";
                }
                else if (sL.StartsWith("SiteId:"))
                {
                    // Substring(7) skips "SiteId:", which is seven characters long. The
                    // Substring(9) calls below skip the nine-character "ClientId:" and "TenantId:"
                    // prefixes.
                    SharePointSiteId = sL.Substring(7);
                }
                else if (sL.StartsWith("ClientId:"))
                {
                    SharePointClientId = sL.Substring(9);
                }
                else if (sL.StartsWith("TenantId:"))
                {
                    SharePointTenantId = sL.Substring(9);
                }
                else if (sL.Contains("|"))
                {
                    // Only the first two fields are used; text after a second pipe is dropped.
                    // Lines matching none of the cases are ignored.
                    string[] twoStrings = sL.Split("|");

                    SitePathsOneDrivePaths.Add(new StringStringObj(twoStrings[0], twoStrings[1]));
                }
            }
        }

        /// <summary>
        /// Rebuilds the highlight settings in collection order, then has SpannerApp reload them.
        /// </summary>
        private void SaveCustomClassificationHighlight()
        {
            Spanner2.Properties.Settings.Default.CustomClassificationHighlights.Clear();

            foreach (StringStringObsStringString cass in CustomClassificationsHighlight)
            {
                Spanner2.Properties.Settings.Default.CustomClassificationHighlights.Add(CustomClassificationHighlightSettingsString(cass));
            }

            SpannerApp.LoadCustomClassificationHighlights();
        }

        /// <summary>
        /// Reloads the sync entries from settings, replacing the editor's entries. The start-up
        /// checkbox is ticked only when SyncOnStart is 1, and any other value leaves it unticked.
        /// </summary>
        private void LoadSync()
        {
            List<string> sync = Spanner2.Properties.Settings.Default.Sync.OfType<string>().ToList();

            LoadSync(sync, true);

            CheckBox_SynchroniseOnStart.IsChecked = Spanner2.Properties.Settings.Default.SyncOnStart == 1 ? true : false;
        }

        private void LoadSharePointSync()
        {
            List<string> spSync = Spanner2.Properties.Settings.Default.SharePointSync.OfType<string>().ToList();

            LoadSharePointSync(spSync, true);
        }

        /// <summary>
        /// Replaces the editor's visual exports with those in settings. Failures are reported here
        /// and also inside the overload.
        /// </summary>
        private void LoadVisualExports()
        {
            try
            {
                LoadVisualExports(Spanner2.Properties.Settings.Default.VisualExports.OfType<string>().ToList(), true);
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void LoadVisualExports(List<string> visualExports, bool overwrite)
        {
            try
            {
                if (VisualExports == null)
                {
                    VisualExports = [];
                }
                else if (overwrite)
                {
                    VisualExports.Clear();
                }

                // If a VisualExportObj constructor throws partway through, the entries already
                // added stay, the rest are skipped, and the error goes to ProcessError.
                visualExports.ForEach(ve => VisualExports.Add(new VisualExportObj(ve)));
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Replaces the table definitions from settings. A constructor that throws stops the fill
        /// at that entry, as with visual exports.
        /// </summary>
        private void LoadTableDefinitions()
        {
            try
            {
                LoadTableDefinitions(Spanner2.Properties.Settings.Default.Tables.OfType<string>().ToList(), true);
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void LoadTableDefinitions(List<string> tableDefinitions, bool overwrite)
        {
            try
            {
                if (TableDefinitions == null)
                {
                    TableDefinitions = new ObservableCollection<TableDefinitionObj>();
                }
                else if (overwrite)
                {
                    TableDefinitions.Clear();
                }

                tableDefinitions.ForEach(td => TableDefinitions.Add(new TableDefinitionObj(td)));
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void LoadTime1Time2()
        {
            try
            {
                LoadTime1Time2(Spanner2.Properties.Settings.Default.Time1Time2);
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Expects "time1|time2" and falls back to 52 and 12 when a part is missing or not an
        /// integer. "26|x" gives 26 and 12, and an empty string gives 52 and 12. A null string
        /// throws on Split and is passed to ProcessError.
        /// </summary>
        private void LoadTime1Time2(string timesString)
        {
            try
            {
                string[] times = timesString.Split("|");

                if (int.TryParse(times[0], out _))
                {
                    TextBox_Time1.Text = times[0];
                }
                else
                {
                    TextBox_Time1.Text = "52";
                }

                if (times.Length > 1 && int.TryParse(times[1], out _))
                {
                    TextBox_Time2.Text = times[1];
                }
                else
                {
                    TextBox_Time2.Text = "12";
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void LoadLatestPrevious()
        {
            try
            {
                LoadLatestPrevious(Spanner2.Properties.Settings.Default.PreviousLatest);
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Splits "previous|latest" and turns "&lt;pipe&gt;" back into a pipe in each part. When
        /// there is no second part, the latest textbox keeps whatever text it already had.
        /// </summary>
        private void LoadLatestPrevious(string previousLatest)
        {
            try
            {
                string[] prevLates = previousLatest.Split("|");

                TextBox_TimePrevious.Text = prevLates[0].Replace("<pipe>", "|");

                if (prevLates.Length > 1)
                {
                    TextBox_TimeLatest.Text = prevLates[1].Replace("<pipe>", "|");
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Always starts a new measures collection, with no overwrite option. Each measure is
        /// loaded on its own, and then the calculation dependencies are built over all of them.
        /// Their result is stored in CalculationsConsistent.
        /// </summary>
        private void LoadMeasures()
        {
            try
            {
                DefaultMeasures = new ObservableCollection<MeasureObj>();

                foreach (string mS in Spanner2.Properties.Settings.Default.Measures)
                {
                    LoadMeasure(mS);
                }

                CalculationsConsistent = SpannerFunctions
                    .MakeCalculationDependancies(DefaultMeasures.ToList());
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Catches per measure, so one bad settings string is reported and skipped while the rest
        /// still load.
        /// </summary>
        private void LoadMeasure(string settingsMeasure)
        {
            try
            {
                DefaultMeasures.Add(new MeasureObj(settingsMeasure));
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Only closes the window; nothing is saved on this path.
        /// </summary>
        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Both combo boxes store their value in the selected ComboBoxItem's Tag. Each setting is
        /// written only when an item is selected and its Tag is a string.
        /// </summary>
        private void SaveMeasurementOptions()
        {
            try
            {
                //--- measurementSystem -------

                if (ComboBox_MeasurementOptions.SelectedIndex > -1
                    && ComboBox_MeasurementOptions.SelectedItem is ComboBoxItem
                    && ((ComboBoxItem)ComboBox_MeasurementOptions.SelectedItem).Tag is string
                    && (string)((ComboBoxItem)ComboBox_MeasurementOptions.SelectedItem).Tag
                        != SpannerApp.measurementSystem)
                {
                    // The measurement system is updated in both the running app and the settings,
                    // but only when the chosen value differs from the current one. The fittings
                    // numbering below is written whenever it is valid, even if unchanged.
                    SpannerApp.measurementSystem = (string)((ComboBoxItem)ComboBox_MeasurementOptions.SelectedItem).Tag;
                    Spanner2.Properties.Settings.Default.Measurement = SpannerApp.measurementSystem;
                }

                //--- countFittings -------

                if (ComboBox_CountFittings.SelectedIndex > -1
                    && ComboBox_CountFittings.SelectedItem is ComboBoxItem
                    && ((ComboBoxItem)ComboBox_CountFittings.SelectedItem).Tag is string)
                {
                    Spanner2.Properties.Settings.Default.FittingsNumbering
                        = (string)((ComboBoxItem)ComboBox_CountFittings.SelectedItem).Tag;
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Saves only the String1 of each shapes-search entry, then reloads the shape paths.
        /// </summary>
        private void SaveShapesSearch()
        {
            try
            {
                Spanner2.Properties.Settings.Default.ShapesPaths.Clear();

                foreach (StringStringObj shapeFolder in ShapesSearch)
                {
                    Spanner2.Properties.Settings.Default.ShapesPaths.Add(shapeFolder.String1);
                }

                SpannerApp.LoadShapesPaths();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Rebuilds the shapes list from each ShapeObj's ShapeString, then reloads the shapes into
        /// SpannerApp.
        /// </summary>
        private void SaveSettingsShapes()
        {
            try
            {
                Spanner2.Properties.Settings.Default.Shapes.Clear();

                foreach (ShapeObj so in SettingsShapes)
                {
                    Spanner2.Properties.Settings.Default.Shapes.Add(so.ShapeString());
                }

                SpannerApp.LoadSettingsShapes();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void SaveImageMethods()
        {
            try
            {
                // Each method is stored from its elements 0, 1 and 3; element 2 is not saved.
                string[] imgMthds = ImageMethods.Select(fn => fn[0] + "|" + fn[1] + "|" + fn[3]).ToArray();

                // Settings are rewritten and reloaded only when the count differs or an entry
                // changed. The count test comes first, so the indexed comparison never reads past
                // the end of the settings list.
                if (imgMthds.Length != Spanner2.Properties.Settings.Default.ImageSearchMethods.Count
                    || Enumerable.Range(0, imgMthds.Length).Any(fn => imgMthds[fn] != Spanner2.Properties.Settings.Default.ImageSearchMethods[fn]))
                {
                    Spanner2.Properties.Settings.Default.ImageSearchMethods.Clear();
                    Spanner2.Properties.Settings.Default.ImageSearchMethods.AddRange(imgMthds);
                    SpannerApp.LoadImageSearchMethods();
                }

                // A null (indeterminate) checkbox state saves 0, as unchecked does.
                if(CheckBox_AutoImageLoad.IsChecked == true)
                {
                    Spanner2.Properties.Settings.Default.AutoImageLoad = 1;
                }
                else
                {
                    Spanner2.Properties.Settings.Default.AutoImageLoad = 0;
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Only String1 has its pipes escaped; String2 is written unescaped after the separator.
        /// </summary>
        private void SavePlanogramAutomationRoutines()
        {
            try
            {
                Spanner2.Properties.Settings.Default.AutoPlanogramBuild.Clear();

                foreach (StringStringObj pAR in PlanogramAutomationRoutines)
                {
                    Spanner2.Properties.Settings.Default.AutoPlanogramBuild.Add(
                        pAR.String1.Replace("|", "<pipe>") + "|" + pAR.String2);
                }

                SpannerApp.CallPropertyChanged("PlanogramAutomation");
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Saves each model's String2 and records, as the default, the index of the first model
        /// whose String3 is "Y", or -1 if none is. Every model is added in order, so the index
        /// matches the settings list. With flags [N, Y, Y], the default is 1.
        /// </summary>
        private void SaveDemandModels()
        {
            try
            {
                Spanner2.Properties.Settings.Default.DemandModels.Clear();

                foreach (string ddtMdl in DemandModels.Select(ss => ss.String2))
                {
                    Spanner2.Properties.Settings.Default.DemandModels.Add(ddtMdl);
                }

                if (DemandModels.Any(sm => sm.String3 == "Y"))
                {
                    Spanner2.Properties.Settings.Default.DefaultDemandModel =
                        DemandModels.IndexOf(DemandModels.First(sm => sm.String3 == "Y"));
                }
                else
                {
                    Spanner2.Properties.Settings.Default.DefaultDemandModel = -1;
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Same scheme as the demand models: String2 is stored, and the first "Y" in String3 sets
        /// the default index, or -1.
        /// </summary>
        private void SaveSpaceModels()
        {
            try
            {
                Spanner2.Properties.Settings.Default.SpaceModels.Clear();

                foreach (string spcMdl in SpaceModels.Select(ss => ss.String2))
                {
                    Spanner2.Properties.Settings.Default.SpaceModels.Add(spcMdl);
                }

                if (SpaceModels.Any(sm => sm.String3 == "Y"))
                {
                    Spanner2.Properties.Settings.Default.DefaultSpaceModel =
                        SpaceModels.IndexOf(SpaceModels.First(sm => sm.String3 == "Y"));
                }
                else
                {
                    Spanner2.Properties.Settings.Default.DefaultSpaceModel = -1;
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void SaveLabelCodes()
        {
            try
            {
                const string bkslsh = "\\";

                // Each label is "field1\field2", with a trailing backslash when element 0 is "Y".
                // ["Y","A","B"] gives "A\B\", and ["N","A","B"] gives "A\B".
                string[] posnLabels = PositionLabels.Select(fn => fn[1] + bkslsh + fn[2]
                                        + (fn[0] == "Y" ? bkslsh : string.Empty)).ToArray();

                // Labelling is reloaded, positions relabelled and LabelOptions notified only when
                // the codes actually changed, using the same count-then-entry comparison as the
                // image methods.
                if (posnLabels.Length != Spanner2.Properties.Settings.Default.LabelCodes.Count
                    || Enumerable.Range(0, posnLabels.Length).Any(fn => posnLabels[fn]
                        != Spanner2.Properties.Settings.Default.LabelCodes[fn]))
                {
                    Spanner2.Properties.Settings.Default.LabelCodes.Clear();
                    Spanner2.Properties.Settings.Default.LabelCodes.AddRange(posnLabels);
                    SpannerApp.LoadLabelling();
                    SpannerApp.ReLabel();
                    SpannerApp.CallPropertyChanged("LabelOptions");
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Settings are replaced only when at least one preset bay has a non-empty preset string.
        /// If every string is empty, the saved bays stay as they were. PresetString is called twice
        /// per bay, once to test and once to save.
        /// </summary>
        private void SavePresetBays()
        {
            try
            {
                // The empty strings of the other bays are filtered out when the list is rebuilt
                // below.
                if (PresetBays.Any(fn => !string.IsNullOrEmpty(fn.PresetString())))
                {
                    Spanner2.Properties.Settings.Default.Bays.Clear();

                    Spanner2.Properties.Settings.Default.Bays.AddRange(PresetBays.Select(fn =>
                        fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).ToArray());

                    SpannerApp.CallPropertyChanged("SettingsBays");
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Same rule as the bays: the saved shelves change only when at least one preset string is
        /// non-empty, and empty ones are left out.
        /// </summary>
        private void SavePresetShelves()
        {
            try
            {
                if (PresetShelves.Any(fn => !string.IsNullOrEmpty(fn.PresetString())))
                {
                    Spanner2.Properties.Settings.Default.Shelves.Clear();

                    Spanner2.Properties.Settings.Default.Shelves.AddRange(PresetShelves.Select(fn =>
                        fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).ToArray());

                    SpannerApp.CallPropertyChanged("SettingsShelves");
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Unlike bays and shelves, this list is always cleared. Any planogram with an empty name
        /// or value is dropped, so emptying the editor empties the setting.
        /// </summary>
        private void SavePresetPlanograms()
        {
            try
            {
                Spanner2.Properties.Settings.Default.PresetPlanograms.Clear();

                foreach (StringStringObj pp in PresetPlanograms)
                {
                    if (!string.IsNullOrEmpty(pp.String1) && !string.IsNullOrEmpty(pp.String2))
                    {
                        Spanner2.Properties.Settings.Default.PresetPlanograms.Add(pp.String1 + "|" + pp.String2);
                    }
                }

                SpannerApp.CallPropertyChanged("SettingsPlanograms");
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Same rule as the bays: the saved bars are kept when every preset string is empty.
        /// </summary>
        private void SavePresetBars()
        {
            try
            {
                if (PresetBars.Any(fn => !string.IsNullOrEmpty(fn.PresetString())))
                {
                    Spanner2.Properties.Settings.Default.Bars.Clear();

                    Spanner2.Properties.Settings.Default.Bars.AddRange(PresetBars.Select(fn =>
                        fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).ToArray());

                    SpannerApp.CallPropertyChanged("SettingsBars");
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// A folder whose path is "?" prompts the user for a path. If the user cancels, the path
        /// stays "?", is non-empty, and is saved as "name|?".
        /// </summary>
        private void SaveFolderPaths()
        {
            try
            {
                Spanner2.Properties.Settings.Default.folderPaths.Clear();

                foreach (StringStringObj ssfld in FolderPaths)
                {
                    if (string.Equals(ssfld.String2, "?", StringComparison.OrdinalIgnoreCase))
                    {
                        InputStringDialog isd = new InputStringDialog(SpannerLanguage.Folder + " "
                        + SpannerLanguage.Folder, $"{SpannerLanguage.Enter} {SpannerLanguage.Folder} "
                        + $"{SpannerLanguage.Path} {SpannerLanguage._for} {ssfld.String1}", false);

                        if (isd.ShowDialog() == true)
                        {
                            // The entered path is written into the editor's own entry, so the
                            // collection shows it after saving.
                            ssfld.String2 = isd.InputtedText;
                        }
                    }
                }

                // Entries with an empty name or path are left out of the saved list.
                FolderPaths.Where(ss => !string.IsNullOrEmpty(ss.String1) &&
                    !string.IsNullOrEmpty(ss.String2)).Select(ss => ss.String1 + "|" + ss.String2).ToList().ForEach(s =>
                {
                    Spanner2.Properties.Settings.Default.folderPaths.Add(s);
                });
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Same rule as the bays: the saved pegboards change only when at least one preset string
        /// is non-empty.
        /// </summary>
        private void SavePresetPegboards()
        {
            try
            {
                if (PresetPegboards.Any(fn => !string.IsNullOrEmpty(fn.PresetString())))
                {
                    Spanner2.Properties.Settings.Default.Pegboards.Clear();

                    Spanner2.Properties.Settings.Default.Pegboards.AddRange(PresetPegboards.Select(fn =>
                        fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).ToArray());

                    SpannerApp.CallPropertyChanged("SettingsPegboards");
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
