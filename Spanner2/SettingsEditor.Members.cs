/*
 * Holds the settings editor's bindable state and loads three of its lists from the application's
 * saved settings. Each list or value sits in a private field behind a property whose setter stores
 * the new value and then calls NotifyPropertyChanged, so only replacing a whole collection goes
 * through a setter, while adding, removing or clearing items raises the collection's own change
 * events instead. Three parameterless loaders read calculated measures, colour scales and folder
 * paths from Properties.Settings.Default and pass the lines, with overwrite true, to list-taking
 * overloads that parse them into the bound collections. Each wrapper hands any exception to
 * MainWindow.SharedApp.ProcessError, so a failing setting ends only that one list's load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Spanner2
{
    /// <summary>
    /// The values the settings editor shows and edits: each list and value is loaded from the
    /// settings when the editor opens, bound to its tab, and written back when it is saved.
    /// Each raises PropertyChanged when it is replaced, so a reload shows at once.
    /// </summary>
    public partial class SettingsEditor
    {
        /// <summary>Marks the classification lines of a settings file that are calculated classifications.</summary>
        private const string CalculatedClassificationLinePrefix = "Calculated:";
        /// <summary>Marks the demand model lines of a settings file that are coverage models.</summary>
        private const string CoverageModelLinePrefix = "Coverage:";

        /// <summary>The filters a table definition can pick from its list.</summary>
        public List<string> TableFilterPresetOptions { get; } = new List<string> { "ProductFilter", "PlanogramFilter", "ParentTable" };

        /// <summary>The monitor adjustment in millionths, as the setting keeps it.</summary>
        private int montorAdjustment;

        /// <summary>
        /// The setters here and below store whatever they are given, null included, and raise
        /// PropertyChanged even when the new value equals the old one.
        /// </summary>
        private ObservableCollection<StringStringObj> aIMerchandisingRules;
        public ObservableCollection<StringStringObj> AIMerchandisingRules { get => aIMerchandisingRules; set { aIMerchandisingRules = value; NotifyPropertyChanged(); } }

        private ObservableCollection<AssortmentProductListObj> assortmentProductLists;
        public ObservableCollection<AssortmentProductListObj> AssortmentProductLists { get => assortmentProductLists; set { assortmentProductLists = value; NotifyPropertyChanged(); } }

        private ObservableCollection<AutomationObj> automations;
        public ObservableCollection<AutomationObj> Automations { get => automations; set { automations = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Filled by LoadCalculatedMeasures, which builds one CalculatedMeasureObj from each
        /// non-empty settings line.
        /// </summary>
        private ObservableCollection<CalculatedMeasureObj> calculatedMeasures;
        public ObservableCollection<CalculatedMeasureObj> CalculatedMeasures { get => calculatedMeasures; set { calculatedMeasures = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Made non-null by LoadCalculatedMeasures just before it calls
        /// MakeCalculatedMeasuresGroups, so that call always runs after every measure of the load
        /// has been added.
        /// </summary>
        private ObservableCollection<string> calculatedMeasuresGroups;
        public ObservableCollection<string> CalculatedMeasuresGroups { get => calculatedMeasuresGroups; set { calculatedMeasuresGroups = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringObsStringString> compareDisplayOptions;
        public ObservableCollection<StringStringObsStringString> CompareDisplayOptions { get => compareDisplayOptions; set { compareDisplayOptions = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringObj> compareDisplaySettings;
        public ObservableCollection<StringStringObj> CompareDisplaySettings { get => compareDisplaySettings; set { compareDisplaySettings = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Uses the same three-string item type as DemandModels but is a separate collection, so an
        /// entry added to one does not appear in the other.
        /// </summary>
        private ObservableCollection<StringStringStringObj> coverageModels;
        public ObservableCollection<StringStringStringObj> CoverageModels { get => coverageModels; set { coverageModels = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringObsStringString> customClassificationsHighlight;
        public ObservableCollection<StringStringObsStringString> CustomClassificationsHighlight { get => customClassificationsHighlight; set { customClassificationsHighlight = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Filled by LoadCustomColourScales: each item's S1 is the scale name, S2 is left empty,
        /// and StringStrings holds the scale's steps as percentage and colour pairs.
        /// </summary>
        private ObservableCollection<StringStringObsStringString> customColourScales;
        public ObservableCollection<StringStringObsStringString> CustomColourScales { get => customColourScales; set { customColourScales = value; NotifyPropertyChanged(); } }

        private ObservableCollection<ObservableCollection<string>> defaultClassifications;
        /// <summary>
        /// Nested collections: a change inside one inner list raises that inner list's events, not
        /// this property's PropertyChanged and not the outer list's CollectionChanged.
        /// </summary>
        public ObservableCollection<ObservableCollection<string>> DefaultClassifications { get => defaultClassifications; set { defaultClassifications = value; NotifyPropertyChanged(); } }

        private ObservableCollection<MeasureObj> defaultMeasures;
        public ObservableCollection<MeasureObj> DefaultMeasures { get => defaultMeasures; set { defaultMeasures = value; NotifyPropertyChanged(); } }

        private ObservableCollection<ObservableCollection<string>> defaultMovements;
        public ObservableCollection<ObservableCollection<string>> DefaultMovements { get => defaultMovements; set { defaultMovements = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringStringObj> demandModels;
        public ObservableCollection<StringStringStringObj> DemandModels { get => demandModels; set { demandModels = value; NotifyPropertyChanged(); } }

        private ObservableCollection<string> favouriteTables;
        public ObservableCollection<string> FavouriteTables { get => favouriteTables; set { favouriteTables = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Filled by LoadFolderPaths, each item pairing a name with the text after the first bar of
        /// its settings line.
        /// </summary>
        private ObservableCollection<StringStringObj> folderPaths;
        public ObservableCollection<StringStringObj> FolderPaths { get => folderPaths; set { folderPaths = value; NotifyPropertyChanged(); } }

        private ObservableCollection<GraphDefinitionObj> graphs;
        public ObservableCollection<GraphDefinitionObj> Graphs { get => graphs; set { graphs = value; NotifyPropertyChanged(); } }

        private ObservableCollection<ObservableCollection<string>> imageMethods;
        public ObservableCollection<ObservableCollection<string>> ImageMethods { get => imageMethods; set { imageMethods = value; NotifyPropertyChanged(); } }

        private ObservableCollection<ObservableCollection<string>> positionLabels;
        public ObservableCollection<ObservableCollection<string>> PositionLabels { get => positionLabels; set { positionLabels = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// The nine lists from PresetBays to PresetPointsOfSale all hold PresetObj items, while
        /// PresetPlanograms below holds plain string pairs instead.
        /// </summary>
        private ObservableCollection<PresetObj> presetBays;
        public ObservableCollection<PresetObj> PresetBays { get => presetBays; set { presetBays = value; NotifyPropertyChanged(); } }

        private ObservableCollection<PresetObj> presetShelves;
        public ObservableCollection<PresetObj> PresetShelves { get => presetShelves; set { presetShelves = value; NotifyPropertyChanged(); } }

        private ObservableCollection<PresetObj> presetBars;
        public ObservableCollection<PresetObj> PresetBars { get => presetBars; set { presetBars = value; NotifyPropertyChanged(); } }

        private ObservableCollection<PresetObj> presetPegboards;
        public ObservableCollection<PresetObj> PresetPegboards { get => presetPegboards; set { presetPegboards = value; NotifyPropertyChanged(); } }

        private ObservableCollection<PresetObj> presetChests;
        public ObservableCollection<PresetObj> PresetChests { get => presetChests; set { presetChests = value; NotifyPropertyChanged(); } }

        private ObservableCollection<PresetObj> presetCurvedShelves;
        public ObservableCollection<PresetObj> PresetCurvedShelves { get => presetCurvedShelves; set { presetCurvedShelves = value; NotifyPropertyChanged(); } }

        private ObservableCollection<PresetObj> presetDisplayTables;
        public ObservableCollection<PresetObj> PresetDisplayTables { get => presetDisplayTables; set { presetDisplayTables = value; NotifyPropertyChanged(); } }

        private ObservableCollection<PresetObj> presetPallets;
        public ObservableCollection<PresetObj> PresetPallets { get => presetPallets; set { presetPallets = value; NotifyPropertyChanged(); } }

        private ObservableCollection<PresetObj> presetPointsOfSale;
        public ObservableCollection<PresetObj> PresetPointsOfSale { get => presetPointsOfSale; set { presetPointsOfSale = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringObj> presetPlanograms;
        public ObservableCollection<StringStringObj> PresetPlanograms { get => presetPlanograms; set { presetPlanograms = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// The nine drop lists from PresetBayDrop to PresetPointOfSaleDrop are nested string lists,
        /// so edits inside an inner list notify only through that inner list.
        /// </summary>
        private ObservableCollection<ObservableCollection<string>> presetBayDrop;
        public ObservableCollection<ObservableCollection<string>> PresetBayDrop { get => presetBayDrop; set { presetBayDrop = value; NotifyPropertyChanged(); } }

        private ObservableCollection<ObservableCollection<string>> presetShelfDrop;
        public ObservableCollection<ObservableCollection<string>> PresetShelfDrop { get => presetShelfDrop; set { presetShelfDrop = value; NotifyPropertyChanged(); } }

        private ObservableCollection<ObservableCollection<string>> presetBarDrop;
        public ObservableCollection<ObservableCollection<string>> PresetBarDrop { get => presetBarDrop; set { presetBarDrop = value; NotifyPropertyChanged(); } }

        private ObservableCollection<ObservableCollection<string>> presetPegboardDrop;
        public ObservableCollection<ObservableCollection<string>> PresetPegboardDrop { get => presetPegboardDrop; set { presetPegboardDrop = value; NotifyPropertyChanged(); } }

        private ObservableCollection<ObservableCollection<string>> presetChestDrop;
        public ObservableCollection<ObservableCollection<string>> PresetChestDrop { get => presetChestDrop; set { presetChestDrop = value; NotifyPropertyChanged(); } }

        private ObservableCollection<ObservableCollection<string>> presetCurvedShelvesDrop;
        public ObservableCollection<ObservableCollection<string>> PresetCurvedShelvesDrop { get => presetCurvedShelvesDrop; set { presetCurvedShelvesDrop = value; NotifyPropertyChanged(); } }

        private ObservableCollection<ObservableCollection<string>> presetDisplayTablesDrop;
        public ObservableCollection<ObservableCollection<string>> PresetDisplayTablesDrop { get => presetDisplayTablesDrop; set { presetDisplayTablesDrop = value; NotifyPropertyChanged(); } }

        private ObservableCollection<ObservableCollection<string>> presetPalletsDrop;
        public ObservableCollection<ObservableCollection<string>> PresetPalletsDrop { get => presetPalletsDrop; set { presetPalletsDrop = value; NotifyPropertyChanged(); } }

        private ObservableCollection<ObservableCollection<string>> presetPointOfSaleDrop;
        public ObservableCollection<ObservableCollection<string>> PresetPointOfSaleDrop { get => presetPointOfSaleDrop; set { presetPointOfSaleDrop = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringObj> presetImages;
        public ObservableCollection<StringStringObj> PresetImages { get => presetImages; set { presetImages = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Three levels deep: an edit to one matrix's StringStringObsStringString item reaches
        /// neither this property's PropertyChanged nor the outer collection's events.
        /// </summary>
        private ObservableCollection<ObservableCollection<StringStringObsStringString>> productMatrices;
        public ObservableCollection<ObservableCollection<StringStringObsStringString>> ProductMatrices { get => productMatrices; set { productMatrices = value; NotifyPropertyChanged(); } }

        private ObservableCollection<ProductNavigatorSalesDataObj> productSalesDataNavigators;
        public ObservableCollection<ProductNavigatorSalesDataObj> ProductSalesDataNavigators { get => productSalesDataNavigators; set { productSalesDataNavigators = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringObj> pSAClassificationsOptions;
        public ObservableCollection<StringStringObj> PSAClassificationsOptions { get => pSAClassificationsOptions; set { pSAClassificationsOptions = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringStringObj> pSACostData;
        public ObservableCollection<StringStringStringObj> PSACostData { get => pSACostData; set { pSACostData = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringStringObj> pSAMovementData;
        public ObservableCollection<StringStringStringObj> PSAMovementData { get => pSAMovementData; set { pSAMovementData = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringStringObj> pSAPriceData;
        public ObservableCollection<StringStringStringObj> PSAPriceData { get => pSAPriceData; set { pSAPriceData = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringStringObj> pSAShareData;
        public ObservableCollection<StringStringStringObj> PSAShareData { get => pSAShareData; set { pSAShareData = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringStringObj> pSATaxData;
        public ObservableCollection<StringStringStringObj> PSATaxData { get => pSATaxData; set { pSATaxData = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringObsStringString> pSAExportClassificationsMap;
        public ObservableCollection<StringStringObsStringString> PSAExportClassificationsMap { get => pSAExportClassificationsMap; set { pSAExportClassificationsMap = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringObj> pSATax;
        public ObservableCollection<StringStringObj> PSATax { get => pSATax; set { pSATax = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringObj> planogramAutomationRoutines;
        public ObservableCollection<StringStringObj> PlanogramAutomationRoutines { get => planogramAutomationRoutines; set { planogramAutomationRoutines = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Each entry pairs a plain List&lt;string&gt;, which raises no change events when edited,
        /// with an observable list of string pairs; only whole entries added or removed here are
        /// seen by bindings.
        /// </summary>
        private ObservableCollection<Tuple<List<string>, ObservableCollection<StringStringObj>>> savedClassificationsImports;
        public ObservableCollection<Tuple<List<string>, ObservableCollection<StringStringObj>>> SavedClassificationsImports { get => savedClassificationsImports; set { savedClassificationsImports = value; NotifyPropertyChanged(); } }

        private ObservableCollection<ShapeObj> settingsShapes;
        public ObservableCollection<ShapeObj> SettingsShapes { get => settingsShapes; set { settingsShapes = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringObj> shapesSearch;
        public ObservableCollection<StringStringObj> ShapesSearch { get => shapesSearch; set { shapesSearch = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringObj> sitePathsOneDrivePaths;
        public ObservableCollection<StringStringObj> SitePathsOneDrivePaths { get => sitePathsOneDrivePaths; set { sitePathsOneDrivePaths = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringStringObj> spaceModels;
        public ObservableCollection<StringStringStringObj> SpaceModels { get => spaceModels; set { spaceModels = value; NotifyPropertyChanged(); } }

        private ObservableCollection<StringStringStringObj> syncSettings;
        public ObservableCollection<StringStringStringObj> SyncSettings { get => syncSettings; set { syncSettings = value; NotifyPropertyChanged(); } }

        private ObservableCollection<TableDefinitionObj> tableDefinitions;
        public ObservableCollection<TableDefinitionObj> TableDefinitions { get => tableDefinitions; set { tableDefinitions = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Holds the editor's VisualExportObj instances, each of which its own segments point back
        /// to.
        /// </summary>
        private ObservableCollection<VisualExportObj> visualExports;
        public ObservableCollection<VisualExportObj> VisualExports { get => visualExports; set { visualExports = value; NotifyPropertyChanged(); } }

        private string aspSite;
        public string ASPSite { get => aspSite; set { aspSite = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Because this property is named Guid and has type string, the simple name Guid inside
        /// this class refers to the property, so the System.Guid type must be written with its
        /// namespace here.
        /// </summary>
        private string guid;
        public string Guid { get => guid; set { guid = value; NotifyPropertyChanged(); } }

        private int aiCloudTimeMinsOut;
        public int AiCloudTimeMinsOut { get => aiCloudTimeMinsOut; set { aiCloudTimeMinsOut = value; NotifyPropertyChanged(); } }

        private int aiLogDays;
        public int AiLogDays { get => aiLogDays; set { aiLogDays = value; NotifyPropertyChanged(); } }

        private int aiLogMins;
        public int AiLogMins { get => aiLogMins; set { aiLogMins = value; NotifyPropertyChanged(); } }

        private string aiMasterLog;
        public string AiMasterLog { get => aiMasterLog; set { aiMasterLog = value; NotifyPropertyChanged(); } }

        private bool aiPermissionsVisible;
        public bool AiPermissionsVisible { get => aiPermissionsVisible; set { aiPermissionsVisible = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Any int is stored, including zero or a negative number; no range is enforced in this
        /// setter.
        /// </summary>
        private int autoSaveMins;
        public int AutoSaveMins { get => autoSaveMins; set { autoSaveMins = value; NotifyPropertyChanged(); } }

        private string autoUpdateSettings;
        public string AutoUpdateSettings { get => autoUpdateSettings; set { autoUpdateSettings = value; NotifyPropertyChanged(); } }

        private double caseRule;
        public double CaseRule { get => caseRule; set { caseRule = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Stored independently of DesiredDaysCover; nothing in either setter compares the two
        /// values.
        /// </summary>
        private double minimumDaysCover;
        public double MinimumDaysCover { get => minimumDaysCover; set { minimumDaysCover = value; NotifyPropertyChanged(); } }

        private double desiredDaysCover;
        public double DesiredDaysCover { get => desiredDaysCover; set { desiredDaysCover = value; NotifyPropertyChanged(); } }

        private bool calculationsConsistent;
        public bool CalculationsConsistent { get => calculationsConsistent; set { calculationsConsistent = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Holds a single TableColumnObj reference rather than a list; assigning null is accepted
        /// and still notifies.
        /// </summary>
        private TableColumnObj editColumn;
        public TableColumnObj EditColumn { get => editColumn; set { editColumn = value; NotifyPropertyChanged(); } }

        private TableDefinitionObj editTable;
        public TableDefinitionObj EditTable { get => editTable; set { editTable = value; NotifyPropertyChanged(); } }

        private int facadePPM;
        public int FacadePPM { get => facadePPM; set { facadePPM = value; NotifyPropertyChanged(); } }

        private int highlightImagePixels;
        public int HighlightImagePixels { get => highlightImagePixels; set { highlightImagePixels = value; NotifyPropertyChanged(); } }

        private int largeImagePixels;
        public int LargeImagePixels { get => largeImagePixels; set { largeImagePixels = value; NotifyPropertyChanged(); } }

        private int licencing;
        public int Licencing { get => licencing; set { licencing = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// A single MeasureObj reference, replaced as a whole; changes inside the referenced
        /// measure do not go through this setter.
        /// </summary>
        private MeasureObj numberFormatMeasure;
        public MeasureObj NumberFormatMeasure { get => numberFormatMeasure; set { numberFormatMeasure = value; NotifyPropertyChanged(); } }

        private int pSACaseUnitCost;
        public int PSACaseUnitCost { get => pSACaseUnitCost; set { pSACaseUnitCost = value; NotifyPropertyChanged(); } }

        private string pSAExportClassificationsSelection;
        public string PSAExportClassificationsSelection { get => pSAExportClassificationsSelection; set { pSAExportClassificationsSelection = value; NotifyPropertyChanged(); } }

        private string sharePointClientId;
        public string SharePointClientId { get => sharePointClientId; set { sharePointClientId = value; NotifyPropertyChanged(); } }

        private string sharePointSiteId;
        public string SharePointSiteId { get => sharePointSiteId; set { sharePointSiteId = value; NotifyPropertyChanged(); } }

        private string sharePointTenantId;
        public string SharePointTenantId { get => sharePointTenantId; set { sharePointTenantId = value; NotifyPropertyChanged(); } }

        private bool sharePointSiteAutoSync;
        public bool SharePointSiteAutoSync { get => sharePointSiteAutoSync; set { sharePointSiteAutoSync = value; NotifyPropertyChanged(); } }

        private double substitutionShare;
        public double SubstitutionShare { get => substitutionShare; set { substitutionShare = value; NotifyPropertyChanged(); } }

        private int undoLimit;
        /// <summary>
        /// Like the other int settings, stored as given with no lower or upper bound checked here.
        /// </summary>
        public int UndoLimit { get => undoLimit; set { undoLimit = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Reloads the calculated measures from the saved settings, replacing the current ones
        /// because it passes overwrite true.
        /// </summary>
        private void LoadCalculatedMeasures()
        {
            try
            {
                // The settings collection is read afresh on each call; if it is null, OfType
                // throws ArgumentNullException, which the catch below receives.
                LoadCalculatedMeasures(Spanner2.Properties.Settings.Default.CalculatedMeasures.OfType<string>().ToList(), true);
            }
            catch (Exception e)
            {
                // The exception goes to the shared handler instead of leaving this method, so a
                // bad setting does not stop the caller from loading the editor's other lists.
                MainWindow.SharedApp.ProcessError(e);
            }
        }

        /// <summary>Each line is a calculated measure's settings string. With overwrite false they are added after the current ones.</summary>
        private void LoadCalculatedMeasures(List<string> calculatedMeasures, bool overwrite)
        {
            // A missing collection is created through the setter, which raises PropertyChanged; an
            // existing one is only cleared when overwrite is true, otherwise new measures are
            // appended after the current ones.
            if (CalculatedMeasures == null)
                CalculatedMeasures = new ObservableCollection<CalculatedMeasureObj>();
            else if (overwrite)
                CalculatedMeasures.Clear();
            // Null and empty lines are skipped, so a blank entry in the settings adds no measure;
            // a null list itself throws here and reaches the wrapper's catch.
            foreach (string cm in calculatedMeasures.Where(s => !string.IsNullOrEmpty(s)))
                CalculatedMeasures.Add(new CalculatedMeasureObj(cm));
            // The groups collection is created only when absent and otherwise kept as it is,
            // whatever overwrite says.
            if (CalculatedMeasuresGroups == null)
                CalculatedMeasuresGroups = new ObservableCollection<string>();
            // Runs once after the whole list has been added rather than once per measure.
            MakeCalculatedMeasuresGroups();
        }

        /// <summary>
        /// Reloads the custom colour scales from the ScaleColours setting, replacing the current
        /// scales.
        /// </summary>
        private void LoadCustomColourScales()
        {
            try
            {
                // A null ScaleColours collection or a null line makes a call here throw, and the
                // catch below receives it.
                LoadCustomColourScales(Spanner2.Properties.Settings.Default.ScaleColours.OfType<string>().ToList(), true);
            }
            catch (Exception e)
            {
                // Scales added before the failing line stay in the collection, because the catch
                // does not undo them.
                MainWindow.SharedApp.ProcessError(e);
            }
        }

        /// <summary>
        /// Each line is "name|fraction|colour|fraction|colour..", as SaveCustomColourScales writes it;
        /// the editor shows each fraction as a percentage.
        /// </summary>
        private void LoadCustomColourScales(List<string> scales, bool overwrite)
        {
            // Same rule as the other loaders: create through the setter when missing, otherwise
            // clear only when overwrite is true and append when it is false.
            if (CustomColourScales == null)
                CustomColourScales = new ObservableCollection<StringStringObsStringString>();
            else if (overwrite)
                CustomColourScales.Clear();
            // Each line yields at most one scale; lines are processed in order, so scales keep the
            // order the settings list them in.
            foreach (string scale in scales)
            {
                string[] parts = scale.Split('|');
                // A scale needs at least a name and one fraction and colour pair, so lines with
                // fewer than three fields are dropped without an error.
                if (parts.Length < 3) continue;
                // A fresh steps list per line keeps each scale's steps apart from the others.
                ObservableCollection<StringStringObj> steps = new ObservableCollection<StringStringObj>();
                // Walks the fields in pairs from index 1; with an odd count of fields after the
                // name the last one has no partner and is dropped, e.g. "Heat|0|Blue|0.5" gives 4
                // fields, one step (0, Blue), and 0.5 is ignored.
                for (int i = 1; i + 1 < parts.Length; i += 2)
                {
                    // The fraction is parsed with the current culture and shown times 100 with a
                    // percent sign, e.g. 0.5 becomes "50%"; text that does not parse is kept as it
                    // stands, with no percent sign added.
                    string percent = double.TryParse(parts[i], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out double fraction)
                        ? (fraction * 100).ToString() + "%" : parts[i];
                    // The colour field is kept as raw text; it is not checked or parsed here.
                    steps.Add(new StringStringObj(percent, parts[i + 1]));
                }
                // For "Heat|0|Blue|0.5|Green|1|Red" this adds a scale named Heat with steps
                // 0%/Blue, 50%/Green and 100%/Red.
                CustomColourScales.Add(new StringStringObsStringString() { S1 = parts[0], S2 = string.Empty, StringStrings = steps });
            }
        }

        /// <summary>
        /// Reloads the named folder paths from the folderPaths setting, replacing the current list.
        /// </summary>
        private void LoadFolderPaths()
        {
            try
            {
                // The setting is read at call time; a null collection or null line throws and is
                // passed to the handler below.
                LoadFolderPaths(Spanner2.Properties.Settings.Default.folderPaths.OfType<string>().ToList(), true);
            }
            catch (Exception e)
            {
                // Paths added before a failure remain, because nothing in the catch removes them.
                MainWindow.SharedApp.ProcessError(e);
            }
        }

        /// <summary>Each line is "name|path", as SaveFolderPaths writes it.</summary>
        private void LoadFolderPaths(List<string> paths, bool overwrite)
        {
            // Created through the setter when missing; otherwise cleared when overwrite is true,
            // or appended to when it is false.
            if (FolderPaths == null)
                FolderPaths = new ObservableCollection<StringStringObj>();
            else if (overwrite)
                FolderPaths.Clear();
            // Lines are taken in order and duplicates are not merged, so the same name can appear
            // more than once.
            foreach (string path in paths)
            {
                // Only the first bar splits a line, so "A|b|c" gives the name "A" and the path
                // "b|c".
                int bar = path.IndexOf('|');
                // A line with no bar (-1) or one that starts with a bar (0) has no name and is
                // skipped without an error.
                if (bar > 0)
                    FolderPaths.Add(new StringStringObj(path.Substring(0, bar), path.Substring(bar + 1)));
            }
        }
    }
}
