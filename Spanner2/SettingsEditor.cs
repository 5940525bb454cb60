/*
 * Moves editable configuration between the application's saved settings and the observable
 * collections this settings window binds to. Most areas come in pairs: a parameterless loader
 * reads from Properties.Settings.Default or from SpannerApp's live objects, then passes the
 * strings to an overload. That overload creates the target collection if it is null, otherwise
 * clears it or appends to it, and parses each string into row objects. Save methods do the
 * reverse: they clear the settings entry, write the rows back, and for several areas ask
 * SpannerApp to reload. Fields inside a string are separated by '|', and a literal pipe inside a
 * field is stored as "<pipe>".
 */
using MathNet.Numerics.LinearAlgebra.Factorization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using SkiaSharp;

namespace Spanner2 {
    /// <summary>
    /// Interaction logic for SettingsEditor.xaml
    /// </summary>
    public partial class SettingsEditor : Window, INotifyPropertyChanged {
        /// <summary>
        /// Rebuilds the coverage model list from settings, then flags the saved default row with
        /// "Y". An index outside the list, such as the -1 written when no default was chosen,
        /// leaves every row at "N".
        /// </summary>
        private void LoadCoverageModels() {
            LoadCoverageModels(Spanner2.Properties.Settings.Default.CoverageDemandModels.OfType<string>(), true);

            int defaultModel = Spanner2.Properties.Settings.Default.DefaultCoverageDemandModel;
            if (defaultModel >= 0 && defaultModel < CoverageModels.Count)
                CoverageModels[defaultModel].String3 = "Y";
        }

        /// <summary>
        /// Entries for which FromSettingsString returns null are skipped. If a row with the same
        /// name already exists, only its settings string is replaced, so appending with clearFirst
        /// false updates that row instead of adding a duplicate, and its default flag is kept.
        /// </summary>
        private void LoadCoverageModels(IEnumerable<string> settingsStrings, bool clearFirst) {
            if (CoverageModels == null)
                CoverageModels = new ObservableCollection<StringStringStringObj>();
            else if (clearFirst)
                CoverageModels.Clear();

            foreach (string s in settingsStrings) {
                CoverageDemandModel? spm = CoverageDemandModel.FromSettingsString(s);
                if (spm != null) {
                    StringStringStringObj? spmf = CoverageModels.FirstOrDefault(cm => cm.String1 == spm.Name);
                    if (spmf != null)
                        spmf.String2 = s;
                    else
                        CoverageModels.Add(new StringStringStringObj() { String1 = spm.Name, String2 = s, String3 = "N" });
                }
            }
        }

        /// <summary>
        /// Rows are saved in list order, so the stored default is a position: the index of the
        /// first row flagged "Y", or -1 if none is. Exceptions go to the application's error
        /// handler rather than propagating.
        /// </summary>
        private void SaveCoverageModels() {
            try {
                Spanner2.Properties.Settings.Default.CoverageDemandModels.Clear();
                foreach (string ss in CoverageModels.Select(cm => cm.String2))
                    Spanner2.Properties.Settings.Default.CoverageDemandModels.Add(ss);
                StringStringStringObj? def = CoverageModels.FirstOrDefault(cm => cm.String3 == "Y");
                Spanner2.Properties.Settings.Default.DefaultCoverageDemandModel = (def == null ? -1 : CoverageModels.IndexOf(def));
            } catch (Exception ex) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Same default-flag step as the coverage models, using the index stored in
        /// DefaultSpaceModel.
        /// </summary>
        private void LoadSpaceModels() {
            LoadSpaceModels(Spanner2.Properties.Settings.Default.SpaceModels.OfType<string>(), true);

            if (Spanner2.Properties.Settings.Default.DefaultSpaceModel >= 0 && Spanner2.Properties.Settings.Default.DefaultSpaceModel < SpaceModels.Count())
                SpaceModels[Spanner2.Properties.Settings.Default.DefaultSpaceModel].String3 = "Y";
        }

        /// <summary>
        /// The display name is the first pipe-separated field with "&lt;pipe&gt;" decoded, and the
        /// whole string is kept as String2. For example "My&lt;pipe&gt;Model|..." is shown as
        /// "My|Model". Unlike coverage models, entries are not validated and names are not merged,
        /// so duplicates are added as they come.
        /// </summary>
        private void LoadSpaceModels(IEnumerable<string> settingsStrings, bool clearFirst) {
            if (SpaceModels == null)
                SpaceModels = new ObservableCollection<StringStringStringObj>();
            else if (clearFirst)
                SpaceModels.Clear();

            foreach (string s in settingsStrings) {
                string n = s.Split("|")[0].Replace("<pipe>", "|");
                SpaceModels.Add(new StringStringStringObj(n, s, "N"));
            }
        }

        /// <summary>
        /// Uses the same layout as space models: the name is the decoded first field, the full
        /// string is kept, and every row starts unflagged.
        /// </summary>
        private void LoadDemandModels(IEnumerable<string> settingsStrings, bool clearFirst) {
            if (DemandModels == null)
                DemandModels = new ObservableCollection<StringStringStringObj>();
            else if (clearFirst)
                DemandModels.Clear();

            foreach (string s in settingsStrings) {
                string n = s.Split("|")[0].Replace("<pipe>", "|");
                DemandModels.Add(new StringStringStringObj(n, s, "N"));
            }
        }

        private void LoadSavedClassificationsImports() {
            LoadSavedClassificationsImports(Spanner2.Properties.Settings.Default.ClassificationsImport.OfType<string>(), true);
        }

        /// <summary>
        /// Each string is split on '|' and every field is decoded. The first seven fields become
        /// the import's settings list, and fields from index 7 onward are read in pairs as class
        /// links. With 12 fields, pairs (7,8) and (9,10) become links, field 11 is ignored, and the
        /// list is cut back to seven fields. A string with seven or fewer fields gives no links.
        /// </summary>
        private void LoadSavedClassificationsImports(IEnumerable<string> settingsStrings, bool clearFirst) {
            if (SavedClassificationsImports == null)
                SavedClassificationsImports = new ObservableCollection<Tuple<List<string>, ObservableCollection<StringStringObj>>>();
            else if (clearFirst)
                SavedClassificationsImports.Clear();

            foreach (string s in settingsStrings) {
                List<string> elements = s.Split('|').Select(e => e.Replace("<pipe>", "|")).ToList();
                ObservableCollection<StringStringObj> classLinks = new ObservableCollection<StringStringObj>();
                // The bound Count - 1 keeps i + 1 inside the list, so an unpaired last field is
                // never read.
                for (int i = 7; i < elements.Count - 1; i += 2) {
                    classLinks.Add(new StringStringObj(elements[i], elements[i + 1]));
                }
                // Trimming must follow the link loop, because both steps use the same list.
                while (elements.Count > 7) {
                    elements.RemoveAt(7);
                }
                SavedClassificationsImports.Add(new Tuple<List<string>, ObservableCollection<StringStringObj>>(elements, classLinks));
            }
        }

        private void LoadGraphs() {
            LoadGraphs(Spanner2.Properties.Settings.Default.Graphs.OfType<string>(), true);
        }

        /// <summary>
        /// Each string is handed to the GraphDefinitionObj constructor. With overwrite false the
        /// new graphs are appended to the existing ones.
        /// </summary>
        private void LoadGraphs(IEnumerable<string> settingsStrings, bool overwrite) {
            if (Graphs == null)
                Graphs = new ObservableCollection<GraphDefinitionObj>();
            else if (overwrite)
                Graphs.Clear();

            foreach (string s in settingsStrings) {
                Graphs.Add(new GraphDefinitionObj(s));
            }
        }

        /// <summary>
        /// Builds the catalogue of comparison columns. Each entry is split on ':'. S1 keeps the
        /// untranslated name, S2 holds its LanguageSubstitution text, and any ';'-separated choices
        /// become raw/translated pairs. For example "Sort:Ascending;Descending" gives S1 "Sort"
        /// with two choices, while entries without a colon get an empty choice list. The saved
        /// values are loaded afterwards.
        /// </summary>
        private void LoadCompareDisplaySettings() {
            CompareDisplayOptions = new ObservableCollection<StringStringObsStringString>();
            List<string> ss = new List<string>() { "Type:Planogram Summary;Products Changed;Product Details;Classification Summary", "Max Height",
                    "Product Filter", "Property", "Header", "Width", "Font Size", "Background", "Foreground", "Singular Prefix", "Plural Prefix",
                    "Singular Suffix", "Plural Suffix", "String Colour Criteria", "String Colour Value", "Number Format", "Text Alignment",
                    "Sort:Ascending;Descending", "Aggregate:Sum;Average;First;Last;Count", "Display As:Percent;Percent 1DP;Percent 2DP" };
            foreach (string s in ss) {
                string[] col = s.Split(':');
                string colS = MainWindow.SharedApp.LanguageSubstitution(col[0]);
                ObservableCollection<StringStringObj> subList = new ObservableCollection<StringStringObj>();
                if (col.Length > 1 && col[1].Length > 0) {
                    foreach (string subS in col[1].Split(";")) {
                        string subSs = MainWindow.SharedApp.LanguageSubstitution(subS);
                        subList.Add(new StringStringObj(subS, subSs));
                    }
                }
                CompareDisplayOptions.Add(new StringStringObsStringString() { S1 = col[0], S2 = colS, StringStrings = subList });
            }
            LoadCompareDisplaySettings(Spanner2.Properties.Settings.Default.Comparison.OfType<string>());
        }

        /// <summary>
        /// Unlike the other loaders, this one always clears the list. Strings without '=' are
        /// dropped, and the split happens at the first '=', so "Header=a=b" gives the key "Header"
        /// and the value "a=b".
        /// </summary>
        private void LoadCompareDisplaySettings(IEnumerable<string> settings) {
            if (CompareDisplaySettings == null)
                CompareDisplaySettings = new ObservableCollection<StringStringObj>();
            else
                CompareDisplaySettings.Clear();

            foreach (string cdss in settings) {
                if (cdss.Contains("=")) {
                    int ei = cdss.IndexOf("=");
                    string s1 = cdss.Substring(0, ei);
                    string comparison = cdss.Substring(ei + 1);
                    CompareDisplaySettings.Add(new StringStringObj(s1, comparison));
                }
            }
        }

        private void LoadPSATax() {
            LoadPSATax(Spanner2.Properties.Settings.Default.PSATax.OfType<string>());
        }

        /// <summary>
        /// The case unit cost is a single value copied directly. The other five exports each come
        /// from one delimited string and are parsed by LoadPSAExport.
        /// </summary>
        private void LoadPSAExports() {
            LoadPSAExport("PSA Price", Spanner2.Properties.Settings.Default.PSAPrice);
            LoadPSAExport("PSA Cost", Spanner2.Properties.Settings.Default.PSACost);
            PSACaseUnitCost = Spanner2.Properties.Settings.Default.PSACaseUnitCost;
            LoadPSAExport("PSA Tax Out", Spanner2.Properties.Settings.Default.PSATaxOut);
            LoadPSAExport("PSA Movement", Spanner2.Properties.Settings.Default.PSAMovement);
            LoadPSAExport("PSA Share", Spanner2.Properties.Settings.Default.PSAShare);
        }

        /// <summary>
        /// The map is loaded first, then the choices for it are built. There are five fixed
        /// classification names with translated labels, followed by keys "1" to "50", each labelled
        /// with SpannerLanguage.Description and its number. String1 is the key stored in the map.
        /// </summary>
        private void LoadPSAClassificationsMap() {
            LoadPSAClassificationsMap(Spanner2.Properties.Settings.Default.PSAClassificationExportMap.OfType<string>().ToList());
            PSAClassificationsOptions = new ObservableCollection<StringStringObj>();
            new List<string>() { "Category", "Sub-Category", "Manufacturer", "Supplier", "Brand" }.ForEach(s => {
                PSAClassificationsOptions.Add(new StringStringObj(s, SpannerApp.LanguageSubstitution(s)));
            });
            string classification = SpannerLanguage.Description;
            for (int n = 1; n < 51; n++) {
                PSAClassificationsOptions.Add(new StringStringObj(n.ToString(), classification + " " + n.ToString()));
            }
        }

        /// <summary>
        /// Reads a flat list as repeated records: two strings, a count c, then c assignment strings
        /// of the form "a|b". A record starts only while at least three strings remain. If the
        /// count does not parse, those three strings are used up and the record is dropped.
        /// Assignments with fewer than two fields are used up but not added. For
        /// ["X","Y","2","a|b","c"] this gives one record X/Y with the single link a to b.
        /// </summary>
        private void LoadPSAClassificationsMap(List<string> settingsStrings) {
            if (PSAExportClassificationsMap == null)
                PSAExportClassificationsMap = new ObservableCollection<StringStringObsStringString>();
            else
                PSAExportClassificationsMap.Clear();

            int i = 0;
            while (settingsStrings.Count > i + 2) {
                string s1 = settingsStrings[i++];
                string s2 = settingsStrings[i++];
                // Get class assignments count, parse ...
                if (Int32.TryParse(settingsStrings[i++], out int c)) {
                    StringStringObsStringString classAssignmentObj = new StringStringObsStringString() { S1 = s1, S2 = s2, StringStrings = new ObservableCollection<StringStringObj>() };
                    for (int j = 0; j < c; j++) {
                        // If the list ends before c assignments are read, the remaining iterations
                        // do nothing instead of reading past the end.
                        if (i < settingsStrings.Count) {
                            List<string> assignmentStrings = settingsStrings[i++].Split("|").Select(s => s.Replace("<pipe>", "|")).ToList();
                            if (assignmentStrings.Count > 1)
                                classAssignmentObj.StringStrings.Add(new StringStringObj(assignmentStrings[0], assignmentStrings[1]));
                        }
                    }
                    PSAExportClassificationsMap.Add(classAssignmentObj);
                }
            }
        }

        /// <summary>
        /// Each known export name gets its collection created or cleared before it is filled. An
        /// unknown name does nothing.
        /// </summary>
        private void LoadPSAExport(string exportName, string settingsString) {
            switch (exportName) {
                case "PSA Price":
                    if (PSAPriceData == null)
                        PSAPriceData = new ObservableCollection<StringStringStringObj>();
                    else 
                        PSAPriceData.Clear();
                    LoadPSAData(PSAPriceData, settingsString);
                    break;
                case "PSA Cost":
                    if (PSACostData == null)
                        PSACostData = new ObservableCollection<StringStringStringObj>();
                    else
                        PSACostData.Clear();
                    LoadPSAData(PSACostData, settingsString);
                    break;
                case "PSA Tax Out":
                    if (PSATaxData == null)
                        PSATaxData = new ObservableCollection<StringStringStringObj>();
                    else
                        PSATaxData.Clear();
                    LoadPSAData(PSATaxData, settingsString);
                    break;
                case "PSA Movement":
                    if (PSAMovementData == null)
                        PSAMovementData = new ObservableCollection<StringStringStringObj>();
                    else
                        PSAMovementData.Clear();
                    LoadPSAData(PSAMovementData, settingsString);
                    break;
                case "PSA Share":
                    if (PSAShareData == null)
                        PSAShareData = new ObservableCollection<StringStringStringObj>();
                    else
                        PSAShareData.Clear();
                    LoadPSAData(PSAShareData, settingsString);
                    break;
            }
        }

        /// <summary>
        /// Writes all five collections and the case unit cost back in the same format that
        /// LoadPSAData reads.
        /// </summary>
        private void SavePSAData() {
            // Save each collection
            Spanner2.Properties.Settings.Default.PSAPrice = PSADataString(PSAPriceData);
            Spanner2.Properties.Settings.Default.PSACost = PSADataString(PSACostData);
            Spanner2.Properties.Settings.Default.PSATaxOut = PSADataString(PSATaxData);
            Spanner2.Properties.Settings.Default.PSAMovement = PSADataString(PSAMovementData);
            Spanner2.Properties.Settings.Default.PSAShare = PSADataString(PSAShareData);
            Spanner2.Properties.Settings.Default.PSACaseUnitCost = PSACaseUnitCost;
        }

        /// <summary>
        /// Uses the same export names as LoadPSAExport. Any other name returns an empty string.
        /// </summary>
        private string PSADataString(string settingName) {
            switch (settingName) {
                case "PSA Price":
                    return PSADataString(PSAPriceData);
                case "PSA Cost":
                    return PSADataString(PSACostData);
                case "PSA Tax Out":
                    return PSADataString(PSATaxData);
                case "PSA Movement":
                    return PSADataString(PSAMovementData);
                case "PSA Share":
                    return PSADataString(PSAShareData);
            }
            return string.Empty;
        }

        /// <summary>
        /// Each row is written as three space-separated fields, and rows are joined with '|'. Rows
        /// (A,1,2) and (B,3,4) give "A 1 2|B 3 4", and an empty collection gives an empty string.
        /// </summary>
        private string PSADataString(ObservableCollection<StringStringStringObj> psaData) {
            List<string> ss = new List<string>();
            foreach (StringStringStringObj s in psaData) {
                ss.Add(s.String1 + " " + s.String2 + " " + s.String3);
            }
            return string.Join("|", ss);
        }

        /// <summary>
        /// Reverses PSADataString. Missing second and third fields default to "0", and fields after
        /// the third are ignored. "A 1" gives the row (A,1,0). An empty setting still yields one
        /// row ("", "0", "0") because splitting an empty string returns one element.
        /// </summary>
        private void LoadPSAData(ObservableCollection<StringStringStringObj> psaData, string settingsString) {
            var elements = settingsString.Split("|");
            foreach (var e in elements) {
                var s = e.Split(" ");
                if (s.Length > 2)
                    psaData.Add(new StringStringStringObj(s[0], s[1], s[2]));
                else if (s.Length > 1)
                    psaData.Add(new StringStringStringObj(s[0], s[1], "0"));
                else
                    psaData.Add(new StringStringStringObj(s[0], "0", "0"));
            }
        }

        /// <summary>
        /// Always ends with exactly ten rows. Values are parsed with the invariant culture but
        /// shown with the current culture's formatting. Unparsable entries become blank rows so
        /// later values keep their positions, and short lists are padded with blanks. ["5","x"]
        /// gives "5", one blank row, then eight more blanks.
        /// </summary>
        private void LoadPSATax(IEnumerable<string> strings) {
            if (PSATax == null)
                PSATax = new ObservableCollection<StringStringObj>();
            else
                PSATax.Clear();

            int i = 0;
            foreach (string s in strings) {
                if (i < 10) {
                    if (Double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double d)) {
                        PSATax.Add(new StringStringObj(d.ToString(), string.Empty));
                    } else {
                        PSATax.Add(new StringStringObj(string.Empty, string.Empty));
                    }
                }
                // The counter advances for every string, so entries after the tenth are read but
                // not kept.
                i++;
            }
            while (PSATax.Count < 10) {
                PSATax.Add(new StringStringObj(string.Empty, string.Empty));
            }
        }

        private void LoadPresetImages() {
            LoadPresetImages(Spanner2.Properties.Settings.Default.PresetImages.OfType<string>(), true);
        }

        /// <summary>
        /// Each entry must split into exactly two fields, name and image string. It is kept only
        /// when ImageManipulation.BitmapSourceFromImageString returns a non-null result for the
        /// image part. All other entries are dropped.
        /// </summary>
        private void LoadPresetImages(IEnumerable<string> presetImageStrings, bool clearFirst) {
            if (PresetImages == null)
                PresetImages = new ObservableCollection<StringStringObj>();
            else if (clearFirst)
                PresetImages.Clear();

            foreach (string pis in presetImageStrings) {
                string[] pisElements = pis.Split("|");
                if (pisElements.Length == 2 && ImageManipulation.BitmapSourceFromImageString(pisElements[1]) != null) {
                    PresetImages.Add(new StringStringObj(pisElements[0], pisElements[1]));
                }
            }
        }

        /// <summary>
        /// Serializes SpannerApp's current libraries and builds new editor objects from those
        /// strings. The editor therefore edits its own objects until SaveProductLibraryInterfaces
        /// runs.
        /// </summary>
        private void LoadProductLibraryInterfaces() {
            LoadProductLibraryInterfaces(SpannerApp.ProductLibraries.Select(fn => fn.SettingsString()), true);
        }

        private void LoadProductLibraryInterfaces(IEnumerable<string> settingsStrings, bool overwrite) {
            if (ProductLibraryInterfaces == null) 
                ProductLibraryInterfaces = new ObservableCollection<ProductLibraryInterfaceObj>();
            else if (overwrite) 
                ProductLibraryInterfaces.Clear();

            foreach (string s in settingsStrings) {
                ProductLibraryInterfaces.Add(new ProductLibraryInterfaceObj(s));
            }
        }

        /// <summary>
        /// Replaces the stored list, then has SpannerApp reload its libraries so the application
        /// uses the saved version.
        /// </summary>
        private void SaveProductLibraryInterfaces() {
            Spanner2.Properties.Settings.Default.ProductLibraries.Clear();
            Spanner2.Properties.Settings.Default.ProductLibraries.AddRange(ProductLibraryInterfaces.Select(fn => fn.SettingsString()).ToArray());
            SpannerApp.LoadProductLibraries(); 
        }

        /// <summary>
        /// Automations are copied the same way: the app's live objects are turned into strings and
        /// rebuilt as editor objects.
        /// </summary>
        private void LoadAutomations() {
            LoadAutomations(SpannerApp.Automations.Select(fn => fn.SettingsString()), true);
        }

        private void LoadAutomations(IEnumerable<string> settingsStrings, bool overwrite) {
            if (Automations == null)
                Automations = new ObservableCollection<AutomationObj>();
            else if (overwrite)
                Automations.Clear();

            foreach (string s in settingsStrings) {
                Automations.Add(new AutomationObj(s));
            }
        }

        /// <summary>
        /// Sales data navigators are likewise rebuilt from the strings of SpannerApp's current
        /// objects.
        /// </summary>
        private void LoadProductNavigatorSalesData() {
            LoadProductNavigatorSalesData(SpannerApp.ProductNavigatorSalesData.Select(fn => fn.SettingsString()), true);
        }

        private void LoadProductNavigatorSalesData(IEnumerable<string> salesDataSettings, bool overwrite) {
            if (ProductSalesDataNavigators == null)
                ProductSalesDataNavigators = new ObservableCollection<ProductNavigatorSalesDataObj>();
            else if (overwrite) 
                ProductSalesDataNavigators.Clear();

            foreach (string s in salesDataSettings) {
                ProductSalesDataNavigators.Add(new ProductNavigatorSalesDataObj(s));
            }
        }
        private void LoadAssortmentProductLists() {
            LoadAssortmentProductLists(Spanner2.Properties.Settings.Default.AssortmentProductList.OfType<string>(), true);
        }

        private void LoadAssortmentProductLists(IEnumerable<string> settingsStrings, bool overwrite) {
            if (AssortmentProductLists == null)
                AssortmentProductLists = new ObservableCollection<AssortmentProductListObj>();
            else if (overwrite)
                AssortmentProductLists.Clear();

            foreach (string s in settingsStrings) {
                AssortmentProductLists.Add(new AssortmentProductListObj(s));
            }
        }

        private void LoadProductMatrices() {
            LoadProductMatrices(Spanner2.Properties.Settings.Default.ProductMatrices.OfType<string>(), true);
        }

        /// <summary>
        /// Each string becomes one matrix as a list of entries. Entry 0 holds the name in S1 and an
        /// optional trailing field in S2. Entry 1 holds three size numbers, using the defaults 120,
        /// 180 and 20 if any fails to parse. Entry 2 holds row divider pairs, entry 3 column
        /// divider pairs, and entries 4 onward hold criteria (mode, key, values). Counts use
        /// Convert.ToInt32 and fields are read by index, so a malformed string throws instead of
        /// being skipped.
        /// </summary>
        private void LoadProductMatrices(IEnumerable<string> salesDataSettings, bool overwrite) {
            if (ProductMatrices == null)
                ProductMatrices = new ObservableCollection<ObservableCollection<StringStringObsStringString>>();
            else if (overwrite)
                ProductMatrices.Clear();

            foreach (string s in salesDataSettings) {
                ObservableCollection<StringStringObsStringString> mi = new ObservableCollection<StringStringObsStringString>();
                var p = s.Split('|');
                mi.Add(new StringStringObsStringString() { S1 = p[0] }); // Name
                if (double.TryParse(p[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double x) &&
                    double.TryParse(p[2], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double h) &&
                    double.TryParse(p[3], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double nodeW)) {
                    mi.Add(new StringStringObsStringString() { S1 = x.ToString(), S2 = h.ToString(), StringStrings = new ObservableCollection<StringStringObj>() { new StringStringObj(nodeW.ToString(), string.Empty) } }); // Size
                } else {
                    mi.Add(new StringStringObsStringString() { S1 = "120", S2 = "180", StringStrings = new ObservableCollection<StringStringObj>() { new StringStringObj("20", string.Empty) } }); // Size
                } 
                // Example: "M|100|150|10|1|a|b|0|1|k|key|2|v1|v2|T" gives one row divider (a,b),
                // no column dividers, one criterion k/key with values v1 and v2, and the trailing
                // field "T".
                int c = Convert.ToInt32(p[4]);
                ObservableCollection<StringStringObj> divRows = new ObservableCollection<StringStringObj>();
                for (int i = 0; i < c; i++) {
                    divRows.Add(new StringStringObj(p[5 + i * 2], p[6 + i * 2]));
                }
                mi.Add(new StringStringObsStringString() { S1 = string.Empty, S2 = string.Empty, StringStrings = divRows }); // Row Heights
                // x0 now points just past the row divider pairs, at the column divider count.
                int x0 = 5 + c * 2;
                c = Convert.ToInt32(p[x0++]);
                ObservableCollection<StringStringObj> divColumns = new ObservableCollection<StringStringObj>();
                for (int i = 0; i < c; i++) {
                    divColumns.Add(new StringStringObj(p[x0++], p[x0++]));
                }
                mi.Add(new StringStringObsStringString() { S1 = string.Empty, S2 = string.Empty, StringStrings = divColumns }); // Column Widths
                c = Convert.ToInt32(p[x0++]);
                for (int i = 0; i < c; i++) {
                    string mode = p[x0++];
                    string key = p[x0++];
                    int co = Convert.ToInt32(p[x0++]);
                    ObservableCollection<StringStringObj> values = new ObservableCollection<StringStringObj>();
                    for (int j = 0; j < co; j++) {
                        values.Add(new StringStringObj(p[x0++], string.Empty));
                    }
                    mi.Add(new StringStringObsStringString() { S1 = mode, S2 = key, StringStrings = values }); // Criterion
                }
                // The trailing field is optional; older strings without it leave S2 unset.
                if (x0 < p.Length) {
                    mi[0].S2 = p[x0];
                }
                ProductMatrices.Add(mi);
            }
        }

        /// <summary>
        /// The three log values are copied directly, and the rule list is rebuilt from settings.
        /// </summary>
        private void LoadAISettings() {
            AiLogDays = Spanner2.Properties.Settings.Default.AILogDays;
            AiMasterLog = Spanner2.Properties.Settings.Default.AICentralLog;
            AiLogMins = Spanner2.Properties.Settings.Default.HoldLocalAILogs;
            LoadAIRules(Spanner2.Properties.Settings.Default.AIMerchandisingRules.OfType<string>(), true);
        }

        /// <summary>
        /// Each rule is "name|content", split at the first pipe, and strings without a pipe are
        /// dropped. Decoding order matters: stored ¶ becomes a line break first, then "&lt;nl&gt;"
        /// becomes a literal ¶, so a real ¶ is not turned into a line break. Stored "a¶b&lt;nl&gt;"
        /// decodes to "a", a line break, then "b¶".
        /// </summary>
        private void LoadAIRules(IEnumerable<string> rules, bool clearFirst) {
            if (AIMerchandisingRules == null)
                AIMerchandisingRules = new ObservableCollection<StringStringObj>();
            else if (clearFirst)
                AIMerchandisingRules.Clear();

            foreach (string r in rules) {
                int ip = r.IndexOf("|");
                if (ip > -1) {
                    string n = r.Substring(0, ip).Replace("<pipe>", "|");
                    string rc = r.Substring(ip + 1).Replace("¶", "\r\n").Replace("<pipe>", "|").Replace("<nl>", "¶"); ;
                    AIMerchandisingRules.Add(new StringStringObj(n, rc));
                }
            }
        }

        /// <summary>
        /// Reverses LoadAIRules in mirrored order. Carriage returns are removed and any literal ¶
        /// becomes "&lt;nl&gt;" before newlines become ¶. So "a\r\nb¶" is stored as
        /// "a¶b&lt;nl&gt;". Pipes in both the name and the content are escaped.
        /// </summary>
        private List<string> AIMerchandisingRulesSettings() {        // Write out to list
            List<string> ss = new List<string>(AIMerchandisingRules.Count);
            foreach (var aiRule in AIMerchandisingRules) {
                string n = aiRule.String1.Replace("|", "<pipe>");
                string rc = aiRule.String2.Replace("|", "<pipe>").Replace("\r", string.Empty).Replace("¶", "<nl>").Replace("\n", "¶");
                ss.Add(n + "|" + rc);
            }
            return ss;
        }

        /// <summary>
        /// After writing, SpannerApp reloads the rules and raises change notifications for the
        /// selected rule index and the rule list, so views bound to them refresh.
        /// </summary>
        private void SaveAISettings() {
            Spanner2.Properties.Settings.Default.AILogDays = AiLogDays;
            Spanner2.Properties.Settings.Default.AICentralLog = AiMasterLog;
            Spanner2.Properties.Settings.Default.HoldLocalAILogs = AiLogMins;
            Spanner2.Properties.Settings.Default.AIMerchandisingRules.Clear();
            AIMerchandisingRulesSettings().ForEach(s => Spanner2.Properties.Settings.Default.AIMerchandisingRules.Add(s));
            SpannerApp.LoadAIRules();
            SpannerApp.CallPropertyChanged("SelectedAIRuleIndex");
            SpannerApp.CallPropertyChanged(nameof(AIMerchandisingRules));
        }

        /// <summary>
        /// Reverses LoadProductMatrices. It expects at least four entries, with entry 1 holding at
        /// least one item. Size values are parsed with the current culture and written with the
        /// invariant one, and unparsable values fall back to 120, 180 and 20. Each divider is
        /// written as "a|b", so after the join it takes up two fields, as the loader expects.
        /// </summary>
        private string ProductMatrixSettingsString(ObservableCollection<StringStringObsStringString> matrixCollection) {
            List<string> cs = new List<string>() { matrixCollection[0].S1 };    //  Name
            if (double.TryParse(matrixCollection[1].S1, out double dx)) {
                cs.Add(dx.ToString(System.Globalization.CultureInfo.InvariantCulture));
            } else {
                cs.Add("120");
            }
            if (double.TryParse(matrixCollection[1].S2, out dx)) {
                cs.Add(dx.ToString(System.Globalization.CultureInfo.InvariantCulture));
            } else {
                cs.Add("180");
            }
            if (double.TryParse(matrixCollection[1].StringStrings[0].String1, out dx)) {
                cs.Add(dx.ToString(System.Globalization.CultureInfo.InvariantCulture));
            } else {
                cs.Add("20");
            }
            cs.Add(matrixCollection[2].StringStrings.Count.ToString()); // # Divider Rows
            cs.AddRange(matrixCollection[2].StringStrings.Select(ss => ss.String1 + "|" + ss.String2));
            cs.Add(matrixCollection[3].StringStrings.Count.ToString()); // # Divider Columns
            cs.AddRange(matrixCollection[3].StringStrings.Select(ss => ss.String1 + "|" + ss.String2));
            // Everything after the first four entries is a criterion, so the count is the total
            // minus four.
            cs.Add((matrixCollection.Count - 4).ToString()); // # Criterion
            for (int i = 4; i < matrixCollection.Count; i++) {
                cs.Add(matrixCollection[i].S1);
                cs.Add(matrixCollection[i].S2);
                cs.Add(matrixCollection[i].StringStrings.Count.ToString());
                cs.AddRange(matrixCollection[i].StringStrings.Select(ss => ss.String1));
            }
            // Always written last, matching the optional trailing field that the loader puts back
            // into entry 0's S2.
            cs.Add(matrixCollection[0].S2);
            return string.Join("|", cs);
        }

        /// <summary>
        /// Writes "name|image" pairs in the two-field form that LoadPresetImages accepts, then has
        /// SpannerApp reload them.
        /// </summary>
        private void SavePresetImages() {
            Spanner2.Properties.Settings.Default.PresetImages.Clear();
            Spanner2.Properties.Settings.Default.PresetImages.AddRange(PresetImages.Select(ss => ss.String1 + "|" + ss.String2).ToArray());
            SpannerApp.LoadPresetImages();
        }

        /// <summary>
        /// Stores each automation's SettingsString, then SpannerApp reloads its automations from
        /// settings.
        /// </summary>
        private void SaveAutomations() {
            Spanner2.Properties.Settings.Default.Automations.Clear();
            Spanner2.Properties.Settings.Default.Automations.AddRange(Automations.Select(fn => fn.SettingsString()).ToArray());
            SpannerApp.LoadAutomations();
        }

        /// <summary>
        /// Writes "key=value" lines; LoadCompareDisplaySettings splits them at the first '=', so
        /// values may themselves contain '='.
        /// </summary>
        private void SaveComparisonDisplay() {
            Spanner2.Properties.Settings.Default.Comparison.Clear();
            foreach (StringStringObj ss in CompareDisplaySettings) {
                Spanner2.Properties.Settings.Default.Comparison.Add(ss.String1 + "=" + ss.String2);
            }
        }

        /// <summary>
        /// Graphs are stored through their own SettingsString, and SpannerApp then reloads its
        /// graphs from settings.
        /// </summary>
        private void SaveGraphs() {
            Spanner2.Properties.Settings.Default.Graphs.Clear();
            foreach (var gd in Graphs) { Spanner2.Properties.Settings.Default.Graphs.Add(gd.SettingsString()); }
            SpannerApp.LoadSettingsGraphs();
        }
    }
}
