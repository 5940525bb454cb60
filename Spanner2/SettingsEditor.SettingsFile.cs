/*
 * Saves and loads the editor's settings as a line-based text file, and reorders two lists shown in
 * the editor. Saving takes the lines returned by SettingsLines and writes them to a file chosen in
 * a save dialog. Loading reads a chosen file and passes its lines to LoadSettings, which checks a
 * header line and then walks the rest as named entries; each entry is either a single value line
 * or a counted block of lines handed to a section loader. AiPermissions packs the AI permission
 * flags into one pipe-separated string, and SetAiPermissions unpacks it when an "AI Permissions"
 * entry is loaded. Failures are shown as a localized message box or passed to
 * MainWindow.SharedApp.ProcessError.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace Spanner2
{
    public partial class SettingsEditor : Window
    {
        #region AI Permissions
        /// <summary>
        /// Builds a text form of the AI permission flags, with one "Name Y" or "Name N" pair per
        /// flag joined by "|". If AiReadSettings is true, AiAddSettings is false and no other
        /// listed property exists, the result is "AiReadSettings Y|AiAddSettings N".
        /// </summary>
        public string AiPermissions()
        {
            // These names must match public property names on SettingsEditor exactly, because they
            // are looked up by reflection. Renaming a property silently drops it from the string.
            var properties = new[]
            {
                "AiReadSettings",
                "AiAddSettings",
                "AiDeleteSettings",
                "AiReadFile",
                "AiWriteFile",
                "AiDeleteFile",
                "AiDirLocal",
                "AiDirNetwork",
                "AiWebSearch"
            };

            var permissions = new List<string>();

            foreach (var property in properties)
            {
                // GetProperty finds only public properties, and a name with no such property is
                // skipped without error.
                var propertyInfo = typeof(SettingsEditor).GetProperty(property);
                if (propertyInfo != null)
                {
                    var value = propertyInfo.GetValue(this);
                    // Only bool values are written. A property of another type, or one returning
                    // null, is left out entirely, so the output can hold fewer than nine pairs.
                    if (value != null && value is bool)
                    {
                        var boolValue = (bool)value;
                        // The single space is the separator SetAiPermissions splits on, so a
                        // property name here must not contain a space.
                        permissions.Add(property + " " + (boolValue ? "Y" : "N"));
                    }
                }
            }

            // An empty list gives an empty string, which SetAiPermissions reads as containing no
            // pairs.
            return string.Join("|", permissions);
        }

        /// <summary>
        /// Applies a string in the form AiPermissions produces, setting each named property to true
        /// for "Y" and to false for any other value. The name is looked up directly on
        /// SettingsEditor rather than checked against the list in AiPermissions. A null argument
        /// throws on Split; LoadSettings passes its nextLine, which starts as an empty string.
        /// </summary>
        public void SetAiPermissions(string permissions)
        {
            var pairs = permissions.Split("|");
            foreach (var pair in pairs)
            {
                // A pair with extra spaces, or with no space, splits into something other than two
                // parts. Such a pair is ignored and that flag keeps its current value.
                var keyValue = pair.Split(" ");
                if (keyValue.Length == 2)
                {
                    // Unknown names are skipped, so a string with extra or renamed flags still
                    // applies the rest.
                    var propertyInfo = typeof(SettingsEditor).GetProperty(keyValue[0]);
                    if (propertyInfo != null)
                    {
                        // Only an exact uppercase "Y" sets true; "y", "Yes" or an empty value all
                        // set false.
                        propertyInfo.SetValue(this, keyValue[1] == "Y");
                    }
                }
            }
        }
        #endregion

        #region Save/Load Settings

        /// <summary>
        /// Save button handler. It asks SettingsLines for the full settings text and, if there is
        /// any, writes it to a file the user picks.
        /// </summary>
        private void JellyButton_SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The handler acts only when raised by a JellyButton; any other sender does
                // nothing.
                if (sender is JellyButton)
                {
                    // A null or empty list shows no dialog, so nothing is saved and no message is
                    // given.
                    List<string> settings = SettingsLines();

                    if (settings != null && settings.Count > 0)
                    {
                        SaveFileDialog SFDialog = new SaveFileDialog();
                        // With AddExtension and DefaultExt set, a name typed without an extension
                        // is saved with ".spanner-settings", the same extension
                        // LoadSettingsFromFile filters on.
                        SFDialog.AddExtension = true;
                        SFDialog.DefaultExt = "spanner-settings";

                        SFDialog.Title = SpannerLanguage.Save + " " + SpannerLanguage.Settings;
                        // The text before "|" is the localized label shown in the dialog, and the
                        // text after it is the file pattern.
                        SFDialog.Filter = "Spanner " + SpannerLanguage.Settings + " " + SpannerLanguage.Files + "| *.spanner-settings";

                        // ShowDialog returns a nullable bool, so comparing with true treats both
                        // Cancel (false) and null as no save.
                        if (SFDialog.ShowDialog() == true)
                        {
                            try
                            {
                                // WriteAllLines replaces any existing file. Write failures, such
                                // as a locked file or a denied folder, are caught just below and
                                // shown as a message rather than sent to ProcessError.
                                System.IO.File.WriteAllLines(SFDialog.FileName, settings);
                            }
                            catch
                            {
                                System.Windows.MessageBox.Show(SpannerLanguage.Error + " " + SpannerLanguage.with + " " + SpannerLanguage.Settings + " " + SpannerLanguage.File);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions outside the file write, including any thrown by SettingsLines, go to
                // the shared error handler.
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Lets the user pick a settings file and passes its lines to LoadSettings with the given
        /// overwrite flag. Cancelling the dialog changes nothing.
        /// </summary>
        private void LoadSettingsFromFile(bool overwrite)
        {
            OpenFileDialog OFDialog = new OpenFileDialog();
            OFDialog.AddExtension = true;
            OFDialog.DefaultExt = "spanner-settings";

            OFDialog.Title = SpannerLanguage.Load + " " + SpannerLanguage.Settings;
            OFDialog.Filter = "Spanner " + SpannerLanguage.Settings + " " + SpannerLanguage.Files + "| *.spanner-settings";

            if (OFDialog.ShowDialog() == true)
            {
                try
                {
                    // ReadAllLines reads the whole file before LoadSettings starts, so a read
                    // error leaves the settings untouched. Errors raised while applying entries
                    // are caught inside LoadSettings and never reach the catch here.
                    LoadSettings(System.IO.File.ReadAllLines(OFDialog.FileName), overwrite);
                }
                catch (Exception)
                {
                    // This uses the same localized wording as the save handler, so read and write
                    // failures look alike to the user.
                    System.Windows.MessageBox.Show(SpannerLanguage.Error + " " + SpannerLanguage.with + " " + SpannerLanguage.Settings + " " + SpannerLanguage.File);
                }
            }
        }

        /// <summary>
        /// Load button handler. It loads with overwrite set to true, though an "Overwrite" entry
        /// inside the file can change that for the entries after it.
        /// </summary>
        private void JellyButton_LoadSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is JellyButton)
                {
                    LoadSettingsFromFile(true);
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Applies the lines of a settings file to this editor. The first line must be exactly
        /// "Spanner2 Settings File"; otherwise, or for an empty array, nothing happens. Each later
        /// entry starts with a header line. A header without a colon takes the following line as
        /// its value (nextLine). A header of the form "Name:N" carries a number N, used either as
        /// the value itself or as the count of block lines that follow. Reading stops after an
        /// "END" header or at the end of the array.
        /// </summary>
        public void LoadSettings(string[] settingsLines, bool overwrite)
        {
            try
            {
                if (settingsLines.Length > 0)
                {
                    // The match is exact and case-sensitive, so a different title or trailing
                    // spaces cause the whole file to be ignored silently.
                    if (settingsLines[0] == "Spanner2 Settings File")
                    {
                        // i indexes the next unread line and advances on every read, both in the
                        // loop and inside the block cases. Each case must therefore consume
                        // exactly the lines its entry owns, or every later header is misread.
                        int i = 1;
                        // Both of these live across iterations. A header with a colon sets only
                        // numSettingsLines and a colon-less header sets only nextLine, so each
                        // case must read the variable its header form sets.
                        int numSettingsLines = 0;
                        string line = "";
                        string nextLine = "";

                        // The "END" test checks the line just processed, so the END header itself
                        // passes through the switch and then stops the loop; lines after it are
                        // never read.
                        while (i < settingsLines.Length && line != "END")
                        {
                            line = settingsLines[i++];

                            // A header such as "Measures:12" gives ["Measures", "12"]. A header
                            // containing a further colon gives more parts, and only the second
                            // part is used.
                            var items = line.Split(":");
                            // For a colon-less header the value sits on the next line, which is
                            // consumed here so it is not mistaken for a header.
                            if (items.Length == 1)
                            {
                                // A header starting with "ExportID=" stands alone with no value
                                // line. On the last line there is nothing left to take, so
                                // nextLine keeps its earlier value.
                                if (i < settingsLines.Length && !items[0].StartsWith("ExportID="))
                                    nextLine = settingsLines[i++];
                            }
                            else if (!Int32.TryParse(items[1], out numSettingsLines))
                                numSettingsLines = 0;

                            // Headers are matched exactly and case-sensitively; "AI Permissions"
                            // and "Ai Permissions Visible" are distinct entries with different
                            // capitalisation.
                            switch (items[0])
                            {
                                case "AI Central Log":
                                    // The value line is stored as written; an empty line sets
                                    // AiMasterLog to an empty string.
                                    AiMasterLog = nextLine;
                                    break;

                                case "AI Retain Local Logs":
                                    // Inside the switch, continue jumps to the next while
                                    // iteration, so an unparsable value is ignored and AiLogDays
                                    // keeps its current value. It has the same effect as break
                                    // here, because nothing follows the switch in the loop body.
                                    if (!Int32.TryParse(nextLine, CultureInfo.InvariantCulture, out var aiLogDays))
                                        continue;
                                    AiLogDays = aiLogDays;
                                    break;

                                case "AI Cloud Time Mins Out":
                                    // Unlike its neighbours, a value that does not parse here
                                    // resets the timeout to 120 instead of keeping the current
                                    // one.
                                    AiCloudTimeMinsOut = Int32.TryParse(nextLine, CultureInfo.InvariantCulture, out var aiCloudTimeMinsOut) ? aiCloudTimeMinsOut : 120;
                                    break;

                                case "AI Consolidate Mins":
                                    // Same rule as "AI Retain Local Logs": an unparsable value
                                    // keeps the current AiLogMins.
                                    if (!Int32.TryParse(nextLine, CultureInfo.InvariantCulture, out var aiLogMins))
                                        continue;
                                    AiLogMins = aiLogMins;
                                    break;

                                // Block entries copy the next numSettingsLines lines into a list
                                // and hand it to a section loader. With "AI Merchandising
                                // Rules:3", the three lines after the header go to LoadAIRules and
                                // i ends past them. If the file ends before the count is reached,
                                // settingsLines[i++] throws and the outer catch reports it, so
                                // later entries are not loaded.
                                case "AI Merchandising Rules":
                                    {
                                        List<string> aiMerchandisingRules = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            aiMerchandisingRules.Add(settingsLines[i++]);
                                        LoadAIRules(aiMerchandisingRules, overwrite);
                                    }
                                    break;

                                case "AI Permissions":
                                    // The value line is passed whole and must be in the "Name
                                    // Y|Name N" form that AiPermissions produces.
                                    SetAiPermissions(nextLine);
                                    break;

                                case "Ai Permissions Visible":
                                    // Only the exact text "Yes" counts as true; "yes", "True" or
                                    // anything else sets false.
                                    AiPermissionsVisible = nextLine == "Yes";
                                    break;

                                case "Animation Hardware Image Adjustment":
                                    TextBox_HardwareAdjustment.Text = nextLine;
                                    break;

                                case "Assortment Views":
                                    {
                                        List<string> assortmentProductLists = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            assortmentProductLists.Add(settingsLines[i++]);
                                        LoadAssortmentProductLists(assortmentProductLists, overwrite);
                                    }
                                    break;

                                case "Auto Image Load":
                                    CheckBox_AutoImageLoad.IsChecked = nextLine == "Yes";
                                    break;

                                case "Automation":
                                    {
                                        List<string> automations = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            automations.Add(settingsLines[i++]);
                                        LoadAutomations(automations, overwrite);
                                    }
                                    break;

                                // This entry uses the colon form, "Autosave Mins:5", so the value
                                // comes from items[1]. A bad number leaves AutoSaveMins unchanged.
                                case "Autosave Mins":
                                    if (items.Length > 1)
                                        if (Int32.TryParse(items[1], out int k))
                                        {
                                            AutoSaveMins = k;
                                        }
                                    break;

                                case "Auto Update Settings":
                                    AutoUpdateSettings = nextLine;
                                    break;

                                case "Barcode Scanner Latency":
                                    if (Int64.TryParse(nextLine, out long barcodeLatency))
                                    {
                                        // Values below 1000 are ignored and the text box keeps its
                                        // current text. An accepted value is shown as the original
                                        // line text rather than the parsed number.
                                        if (barcodeLatency >= 1000)
                                            TextBox_BarcodeScannerLatency.Text = nextLine;
                                    }
                                    break;

                                case "Calculated Classifications":
                                    {
                                        List<string> calculatedClassifications = new List<string>();
                                        // This block also stops at the end of the array, so a
                                        // short file yields fewer lines instead of throwing.
                                        for (int j = 0; j < numSettingsLines && i < settingsLines.Length; j++)
                                        {
                                            var classificationLine = settingsLines[i++];
                                            // Lines that start with
                                            // CalculatedClassificationLinePrefix (ordinal match)
                                            // have it removed before loading; other lines pass
                                            // through unchanged.
                                            calculatedClassifications.Add(classificationLine.StartsWith(CalculatedClassificationLinePrefix, StringComparison.Ordinal) ? classificationLine.Substring(CalculatedClassificationLinePrefix.Length) : classificationLine);
                                        }
                                        LoadCalculatedClassifications(calculatedClassifications, overwrite);
                                    }
                                    break;

                                case "Calculated Measures":
                                    {
                                        List<string> calculatedMeasures = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            calculatedMeasures.Add(settingsLines[i++]);
                                        LoadCalculatedMeasures(calculatedMeasures, overwrite);
                                    }
                                    break;

                                case "Coverage Demand Models":
                                    {
                                        List<string> demandModels = new List<string>();
                                        for (int j = 0; j < numSettingsLines && i < settingsLines.Length; j++)
                                        {
                                            var coverageLine = settingsLines[i++];
                                            // Same prefix stripping as the calculated
                                            // classifications block, using
                                            // CoverageModelLinePrefix.
                                            demandModels.Add(coverageLine.StartsWith(CoverageModelLinePrefix, StringComparison.Ordinal) ? coverageLine.Substring(CoverageModelLinePrefix.Length) : coverageLine);
                                        }
                                        LoadCoverageModels(demandModels, overwrite);
                                    }
                                    break;

                                case "Custom Classification Highlight":
                                    {
                                        List<string> customClassificationHighlights = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            customClassificationHighlights.Add(settingsLines[i++]);
                                        LoadCustomClassificationHighlight(customClassificationHighlights, overwrite);
                                    }
                                    break;

                                case "Custom Colour Scales":
                                    {
                                        List<string> customColourScales = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            customColourScales.Add(settingsLines[i++]);
                                        LoadCustomColourScales(customColourScales, overwrite);
                                    }
                                    break;

                                case "Default Classifications":
                                    {
                                        List<string> defaultClassifications = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            defaultClassifications.Add(settingsLines[i++]);
                                        // This loader and a few others below take no overwrite
                                        // flag, so how they treat existing data is up to the
                                        // loader alone.
                                        LoadClassifications(defaultClassifications);
                                    }
                                    break;

                                case "Default Coverage Demand Model":
                                    // The index is checked against CoverageModels.Count as it
                                    // stands at this point, so this entry only works if it comes
                                    // after "Coverage Demand Models" in the file. With three
                                    // models, "Default Coverage Demand Model:1" flags the second
                                    // as "Y" and the rest "N", while ":3" is ignored.
                                    if (items.Length <= 1 || !Int32.TryParse(items[1], out int defaultCoverageDemandModel) || defaultCoverageDemandModel < 0 || defaultCoverageDemandModel >= CoverageModels.Count)
                                        continue;
                                    // Clearing every String3 first leaves exactly one model
                                    // flagged as the default.
                                    foreach (var item in CoverageModels)
                                        item.String3 = "N";
                                    CoverageModels[defaultCoverageDemandModel].String3 = "Y";
                                    break;

                                case "Default Demand Model":
                                    // Read from the value line rather than the colon form, and
                                    // checked against DemandModels as loaded so far, so the
                                    // "Demand Models" block must come earlier in the file.
                                    if (!Int32.TryParse(nextLine, out int defaultDemandModel) || defaultDemandModel < 0 || defaultDemandModel >= DemandModels.Count)
                                        continue;
                                    foreach (var item in DemandModels)
                                        item.String3 = "N";
                                    DemandModels[defaultDemandModel].String3 = "Y";
                                    break;

                                case "Default Space Model":
                                    // Same single-default rule applied to SpaceModels; an
                                    // out-of-range index leaves the current default untouched.
                                    if (!Int32.TryParse(nextLine, out int defaultSpaceModel) || defaultSpaceModel < 0 || defaultSpaceModel >= SpaceModels.Count)
                                        continue;
                                    foreach (var item in SpaceModels)
                                        item.String3 = "N";
                                    SpaceModels[defaultSpaceModel].String3 = "Y";
                                    break;

                                case "Default Visual Render":
                                    // Anything other than "Software", including an empty line,
                                    // selects hardware rendering.
                                    if (nextLine == "Software")
                                        RadioButton_DefaultSofware.IsChecked = true;
                                    else
                                        RadioButton_DefaultHardware.IsChecked = true;
                                    break;

                                case "Demand Models":
                                    {
                                        List<string> demandModels = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            demandModels.Add(settingsLines[i++]);
                                        LoadDemandModels(demandModels, overwrite);
                                    }
                                    break;

                                case "Facade Pixels Per Metre":
                                    // Colon form, "Facade Pixels Per Metre:N"; FacadePPM stays
                                    // unchanged if N is missing or not a whole number.
                                    if (items.Length <= 1 || !Int32.TryParse(items[1], out int fppm))
                                        continue;
                                    FacadePPM = fppm;
                                    break;

                                case "Favourite Tables":
                                    {
                                        // FavouriteTables is cleared whatever overwrite is, so the
                                        // file's list replaces the current one; a count of zero
                                        // empties it.
                                        FavouriteTables.Clear();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            FavouriteTables.Add(settingsLines[i++]);

                                        // Raising a change for "ID" on every table definition
                                        // makes bindings on that property re-evaluate after the
                                        // favourites list is replaced.
                                        foreach (var tableDefinition in TableDefinitions)
                                            tableDefinition.CallPropertyChanged("ID");
                                    }
                                    break;

                                case "Fittings Numbering":
                                    // The raw value line is handed to the loader, which does its
                                    // own parsing.
                                    LoadCountFittings(nextLine);
                                    break;

                                case "Folder Path Substitutions":
                                    {
                                        List<string> paths = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            paths.Add(settingsLines[i++]);
                                        LoadFolderPaths(paths, overwrite);
                                    }
                                    break;

                                case "Graphs":
                                    {
                                        List<string> graphs = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            graphs.Add(settingsLines[i++]);
                                        LoadGraphs(graphs, overwrite);
                                    }
                                    break;

                                case "GUID":
                                    Guid = nextLine;
                                    break;

                                case "Highlight Image Pixels":
                                    // Colon form, as with the other pixel and limit entries; a
                                    // missing or non-numeric value is skipped.
                                    if (items.Length <= 1 || !Int32.TryParse(items[1], out int highlightPixels))
                                        continue;
                                    HighlightImagePixels = highlightPixels;
                                    break;

                                case "Help Link":
                                    TextBox_HelpLink.Text = nextLine;
                                    break;

                                case "Image Search Methods":
                                    {
                                        List<string> imageMethods = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            imageMethods.Add(settingsLines[i++]);
                                        LoadImageMethods(imageMethods, overwrite);
                                    }
                                    break;

                                case "Inventory Model":
                                    LoadInventoryModel(nextLine);
                                    break;

                                case "Substitution Share":
                                    // NumberStyles.Any with the invariant culture accepts "0.25"
                                    // or "1,000.5" whatever the user's locale is. An unparsable
                                    // value leaves SubstitutionShare unchanged.
                                    if (!double.TryParse(nextLine, NumberStyles.Any, CultureInfo.InvariantCulture, out var substitutionShare))
                                        continue;
                                    SubstitutionShare = substitutionShare;
                                    break;

                                case "Large Image Pixels":
                                    if (items.Length <= 1 || !Int32.TryParse(items[1], out int largePixels))
                                        continue;
                                    LargeImagePixels = largePixels;
                                    break;

                                case "LicenceKeyFile":
                                    TextBox_LicenceKeyFile.Text = nextLine;
                                    // An empty key-file path switches licencing off only when it
                                    // was 1, and any other value is left as is. A non-empty path
                                    // always sets it to 1.
                                    if (string.IsNullOrEmpty(nextLine))
                                    {
                                        if (Properties.Settings.Default.licencing == 1)
                                            Properties.Settings.Default.licencing = 0;
                                    }
                                    else
                                        Properties.Settings.Default.licencing = 1;
                                    break;

                                case "Licencing":
                                    // "Licencing:N" sets the editor's Licencing property from the
                                    // header, separately from the application setting changed by
                                    // "LicenceKeyFile".
                                    if (items.Length <= 1 || !Int32.TryParse(items[1], out int licencing))
                                        continue;
                                    Licencing = licencing;
                                    break;

                                case "Measurement":
                                    LoadMeasurementOptions(nextLine);
                                    break;

                                case "Measures":
                                    // With overwrite, existing measures are removed before the
                                    // block is read; without it, the loaded measures are added to
                                    // those already present.
                                    if (overwrite)
                                        DefaultMeasures.Clear();
                                    for (int j = 0; j < numSettingsLines; j++)
                                        LoadMeasure(settingsLines[i++]);
                                    // Dependencies are rebuilt over all measures after the block,
                                    // using a copy made by ToList, and the result is stored in
                                    // CalculationsConsistent.
                                    CalculationsConsistent = SpannerFunctions.MakeCalculationDependancies(DefaultMeasures.ToList());
                                    break;

                                case "Movements":
                                    {
                                        List<string> movements = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            movements.Add(settingsLines[i++]);
                                        LoadDefaultMovement(movements);
                                    }
                                    break;

                                case "Overwrite":
                                    // This changes overwrite for every entry after this one
                                    // (compared case-insensitively); entries already applied keep
                                    // the mode they were loaded with. To affect every block, put
                                    // "Overwrite" early in the file.
                                    overwrite = string.Equals(nextLine, "True", StringComparison.OrdinalIgnoreCase);
                                    break;

                                case "Planogram Automation Routines":
                                    {
                                        List<string> automationRoutines = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            automationRoutines.Add(settingsLines[i++]);
                                        LoadPlanogramAutomationRoutines(automationRoutines, overwrite);
                                    }
                                    break;

                                case "Planogram Comparison Display":
                                    {
                                        List<string> comparisonDisplays = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            comparisonDisplays.Add(settingsLines[i++]);
                                        LoadCompareDisplaySettings(comparisonDisplays);
                                    }
                                    break;

                                case "Points Of Sale":
                                    {
                                        List<string> posLines = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            posLines.Add(settingsLines[i++]);
                                        LoadPresetPointsOfSale(posLines, overwrite);
                                    }
                                    break;

                                case "Position Labels":
                                    {
                                        List<string> positionLabels = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            positionLabels.Add(settingsLines[i++]);
                                        LoadPositionLabels(positionLabels, overwrite);
                                    }
                                    break;

                                case "Position Display Index":
                                    if (!Int32.TryParse(nextLine, out int positionLabelDisplayIndex))
                                        continue;
                                    // The index is capped at the last item, so with three items a
                                    // stored 7 selects index 2.
                                    ComboBox_PositionLabelDisplayIndex.SelectedIndex = Math.Min(ComboBox_PositionLabelDisplayIndex.Items.Count - 1, positionLabelDisplayIndex);

                                    break;

                                case "Preset Bays":
                                    {
                                        List<string> bayLines = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            bayLines.Add(settingsLines[i++]);
                                        LoadPresetBays(bayLines, overwrite);
                                    }
                                    break;

                                case "Preset Bars":
                                    {
                                        List<string> barLines = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            barLines.Add(settingsLines[i++]);
                                        LoadPresetBars(barLines, overwrite);
                                    }
                                    break;

                                case "Preset Chest":
                                    {
                                        List<string> chestLines = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            chestLines.Add(settingsLines[i++]);
                                        LoadPresetChests(chestLines, overwrite);
                                    }
                                    break;

                                case "Preset Curved Shelves":
                                    {
                                        List<string> curvedShelfLines = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            curvedShelfLines.Add(settingsLines[i++]);
                                        LoadPresetCurvedShelves(curvedShelfLines, overwrite);
                                    }
                                    break;

                                case "Preset Display Tables":
                                    {
                                        List<string> tableLines = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            tableLines.Add(settingsLines[i++]);
                                        LoadPresetDisplayTables(tableLines, overwrite);
                                    }
                                    break;

                                case "Preset Images":
                                    {
                                        List<string> images = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            images.Add(settingsLines[i++]);
                                        LoadPresetImages(images, overwrite);
                                    }
                                    break;

                                case "Preset Pallets":
                                    {
                                        List<string> palletLines = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            palletLines.Add(settingsLines[i++]);
                                        LoadPresetPallets(palletLines, overwrite);
                                    }
                                    break;

                                case "Preset Pegboard":
                                    {
                                        List<string> pegboardLines = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            pegboardLines.Add(settingsLines[i++]);
                                        LoadPresetPegboards(pegboardLines, overwrite);
                                    }
                                    break;

                                case "Preset Planograms":
                                    {
                                        List<string> presetPlanograms = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            presetPlanograms.Add(settingsLines[i++]);
                                        LoadPresetPlanograms(presetPlanograms, overwrite);
                                    }
                                    break;

                                case "Preset Shapes":
                                    {
                                        List<string> shapeLines = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            shapeLines.Add(settingsLines[i++]);
                                        LoadSettingsShapes(shapeLines, overwrite);
                                    }
                                    break;

                                case "Preset Shelves":
                                    {
                                        List<string> shelfLines = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            shelfLines.Add(settingsLines[i++]);
                                        LoadPresetShelves(shelfLines, overwrite);
                                    }
                                    break;

                                case "PreviousLatest":
                                    LoadLatestPrevious(nextLine);
                                    break;

                                case "Product Library Interfaces":
                                    {
                                        List<string> productLibraryInterfaces = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            productLibraryInterfaces.Add(settingsLines[i++]);
                                        LoadProductLibraryInterfaces(productLibraryInterfaces, overwrite);
                                    }
                                    break;

                                case "Product Classification Matrices":
                                    {
                                        List<string> productMatrices = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            productMatrices.Add(settingsLines[i++]);
                                        LoadProductMatrices(productMatrices, overwrite);
                                    }
                                    break;

                                case "Product Navigator Data":
                                    {
                                        List<string> productNavigatorData = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            productNavigatorData.Add(settingsLines[i++]);
                                        LoadProductNavigatorSalesData(productNavigatorData, overwrite);
                                    }
                                    break;

                                case "Prompt Product Library Export":
                                    if (items.Length <= 1)
                                        continue;
                                    // Colon form: "Prompt Product Library Export:1" checks the box
                                    // and any other number unchecks it; a header with no colon is
                                    // skipped.
                                    CheckBox_PromptProductLibraryExport.IsChecked = items[1] == "1";
                                    break;

                                case "PSA Case Unit Cost":
                                    // Only "1" gives 1; any other value, including an empty line,
                                    // gives 0.
                                    PSACaseUnitCost = nextLine == "1" ? 1 : 0;
                                    break;

                                // These five headers share one loader, which learns which header
                                // it is handling through items[0].
                                case "PSA Price":
                                case "PSA Share":
                                case "PSA Tax Out":
                                case "PSA Cost":
                                case "PSA Movement":
                                    LoadPSAExport(items[0], nextLine);
                                    break;

                                case "PSA Tax":
                                    // The tax value is a single line of "|"-separated parts.
                                    LoadPSATax(nextLine.Split("|"));
                                    break;

                                case "Sales Data Interfaces":
                                    {
                                        List<string> salesDataInterfaces = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            salesDataInterfaces.Add(settingsLines[i++]);
                                        LoadSalesDataInterfaces(salesDataInterfaces, overwrite);
                                    }
                                    break;

                                case "Saved Classifications Imports":
                                    {
                                        List<string> savedClassificationsImports = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            savedClassificationsImports.Add(settingsLines[i++]);
                                        LoadSavedClassificationsImports(savedClassificationsImports, overwrite);
                                    }
                                    break;

                                case "Shapes Search Paths":
                                    {
                                        List<string> shapesSearch = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            shapesSearch.Add(settingsLines[i++]);
                                        LoadShapesSearch(shapesSearch, overwrite);
                                    }
                                    break;

                                case "ASP Site":
                                    ASPSite = nextLine;
                                    break;

                                case "Synchronisation":
                                    {
                                        List<string> connections = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            connections.Add(settingsLines[i++]);
                                        LoadSync(connections, overwrite);
                                    }
                                    break;

                                case "Synchronise on Startup":
                                    // This uses the count from a "Synchronise on Startup:N"
                                    // header: any N above zero turns it on, and zero or an
                                    // unparsable N turns it off. No further lines are consumed.
                                    CheckBox_SynchroniseOnStart.IsChecked = numSettingsLines > 0;
                                    break;

                                case "SharePoint Synchronisation":
                                    {
                                        List<string> connections = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            connections.Add(settingsLines[i++]);
                                        LoadSharePointSync(connections, overwrite);
                                    }
                                    break;

                                case "Space Models":
                                    {
                                        List<string> spaceModelLines = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            spaceModelLines.Add(settingsLines[i++]);
                                        LoadSpaceModels(spaceModelLines, overwrite);
                                    }
                                    break;

                                case "Support Email":
                                    TextBox_SupportEmail.Text = nextLine;
                                    break;

                                case "Tables":
                                    {
                                        List<string> tableDefinitionLines = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            tableDefinitionLines.Add(settingsLines[i++]);
                                        LoadTableDefinitions(tableDefinitionLines, overwrite);
                                    }
                                    break;

                                case "Undo Limit":
                                    if (items.Length <= 1 || !Int32.TryParse(items[1], out int undoLimit))
                                        continue;
                                    UndoLimit = undoLimit;
                                    break;

                                case "Time1Time2":
                                    LoadTime1Time2(nextLine);
                                    break;

                                case "Visual Exports":
                                    {
                                        List<string> visualExports = new List<string>();
                                        for (int j = 0; j < numSettingsLines; j++)
                                            visualExports.Add(settingsLines[i++]);
                                        LoadVisualExports(visualExports, overwrite);
                                    }
                                    break;

                                case "VRPlanograms":
                                    Properties.Settings.Default.vrPlanograms = nextLine;
                                    // The application setting is written directly, then SpannerApp
                                    // is told that VRPlanogramsVisibility changed so anything
                                    // bound to it refreshes.
                                    SpannerApp.CallPropertyChanged("VRPlanogramsVisibility");
                                    break;

                                // Version is accepted but not used; in the colon-less form its
                                // value line has already been consumed.
                                case "Version":
                                    break;

                                case "END":
                                    break;

                                // Unrecognised headers are ignored. For a counted header "Name:N",
                                // its N lines are not skipped here, so they are read next as
                                // headers themselves and usually land in this default too.
                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while applying, such as a block running past the end of the file or
                // a loader throwing, stops the load and is reported here. Entries applied before
                // it stay applied.
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        #endregion

        #region Image Methods

        /// <summary>
        /// Moves an image method one place up or down, according to the button's Tag ("Up" or
        /// "Down"). The row to move is the button's DataContext, which must be one of the
        /// ObservableCollection&lt;String&gt; rows in ImageMethods.
        /// </summary>
        private void Button_ImageMethodMove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button button = sender as Button;
                    if (button.DataContext is ObservableCollection<String> && button.Tag is String)
                    {
                        ObservableCollection<String> item = button.DataContext as ObservableCollection<String>;
                        // ObservableCollection does not override Equals, so IndexOf finds the row
                        // by object identity. A row that is not in the list gives -1, which the Up
                        // test rejects.
                        int i = ImageMethods.IndexOf(item);
                        string tag = (string)button.Tag;

                        //Move item UP
                        if (i >= 1 && tag == "Up")
                        {
                            //Remove item from list and reinsert in the list before the previous item
                            ImageMethods.RemoveAt(i);
                            // In [A, B, C], moving B up removes it to give [A, C], then inserts it
                            // at 0 to give [B, A, C]. The first row cannot move up.
                            ImageMethods.Insert(i - 1, item);
                        }

                        //Move item DOWN
                        else if (i < ImageMethods.Count - 1 && tag == "Down")
                        {
                            //Remove item from list and reinsert in the list after the next item
                            ImageMethods.RemoveAt(i);
                            // In [A, B, C], moving B down removes it to give [A, C], then inserts
                            // it at 2 to give [A, C, B]. The Count - 1 test refuses to move the
                            // last row.
                            ImageMethods.Insert(i + 1, item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the move go to the shared error handler, and the list keeps
                // whatever order it has reached.
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        #endregion

        #region Position Label Methods

        /// <summary>
        /// Same move logic as the image method handler, applied to the rows of PositionLabels and
        /// driven by the same "Up" and "Down" tags.
        /// </summary>
        private void Button_PositionLabelMove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button button = sender as Button;
                    if (button.DataContext is ObservableCollection<String> && button.Tag is String)
                    {
                        ObservableCollection<String> item = button.DataContext as ObservableCollection<String>;
                        // The row is found by object identity, as in the image method handler.
                        int i = PositionLabels.IndexOf(item);
                        string tag = (string)button.Tag;

                        //Move item UP
                        if (i >= 1 && tag == "Up")
                        {
                            //Remove item from list and reinsert in the list before the previous item
                            PositionLabels.RemoveAt(i);
                            PositionLabels.Insert(i - 1, item);
                        }

                        //Move item DOWN
                        else if (i < PositionLabels.Count - 1 && tag == "Down")
                        {
                            //Remove item from list and reinsert in the list after the next item
                            PositionLabels.RemoveAt(i);
                            // After RemoveAt the list is one shorter, so i + 1 is at most the new
                            // Count and Insert stays in range.
                            PositionLabels.Insert(i + 1, item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are passed to the shared error handler, as in the other handlers.
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        #endregion
    }
}
