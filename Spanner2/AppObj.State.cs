using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Spanner2 {
    /// <summary>What the app loads from the settings once and keeps while it runs, and the state of the main window's panels.</summary>
    public partial class AppObj {

        #region lists loaded from the settings

        public ObservableCollection<ProductLibraryInterfaceObj> ProductLibraries { get; } = new ObservableCollection<ProductLibraryInterfaceObj>();
        public ObservableCollection<SalesDataInterfaceObj> SalesDataInterfaces { get; } = new ObservableCollection<SalesDataInterfaceObj>();
        public ObservableCollection<GraphDefinitionObj> Graphs { get; } = new ObservableCollection<GraphDefinitionObj>();
        public ObservableCollection<TableDefinitionObj> Tables { get; } = new ObservableCollection<TableDefinitionObj>();
        public ObservableCollection<string> TableGroups { get; } = new ObservableCollection<string>();
        public ObservableCollection<VisualExportObj> VisualExports { get; set; } = new ObservableCollection<VisualExportObj>();
        public ObservableCollection<AutomationObj> Automations { get; } = new ObservableCollection<AutomationObj>();
        public ObservableCollection<AssortmentProductListObj> AssortmentProductLists { get; } = new ObservableCollection<AssortmentProductListObj>();
        public ObservableCollection<ImageSearchMethodObj> ImageSearchMethods { get; } = new ObservableCollection<ImageSearchMethodObj>();
        public ObservableCollection<Tuple<string, BitmapSource>> PresetImages { get; } = new ObservableCollection<Tuple<string, BitmapSource>>();
        public ObservableCollection<Tuple<string, List<Tuple<double, Color>>>> ColourScales { get; } = new ObservableCollection<Tuple<string, List<Tuple<double, Color>>>>();
        public ObservableCollection<ProductNavigatorSalesDataObj> ProductNavigatorSalesData { get; } = new ObservableCollection<ProductNavigatorSalesDataObj>();
        public ObservableCollection<Tuple<string, string, List<StringStringObj>>> CustomClassificationHighlights { get; } = new ObservableCollection<Tuple<string, string, List<StringStringObj>>>();
        public ObservableCollection<StringStringObj> AIMerchandisingRules { get; } = new ObservableCollection<StringStringObj>();
        /// <summary>The preset fixtures of each kind by name, with their place in their setting, for the New menus.</summary>
        public ObservableCollection<Tuple<string, int>> SettingsBays => new ObservableCollection<Tuple<string, int>>(Presets(Properties.Settings.Default.Bays));
        public List<Tuple<string, int>> SettingsShelves => Presets(Properties.Settings.Default.Shelves);
        public List<Tuple<string, int>> SettingsBars => Presets(Properties.Settings.Default.Bars);
        public List<Tuple<string, int>> SettingsChests => Presets(Properties.Settings.Default.Chests);
        public List<Tuple<string, int>> SettingsCurvedShelves => Presets(Properties.Settings.Default.CurvedShelves);
        public List<Tuple<string, int>> SettingsPalletFittings => Presets(Properties.Settings.Default.PalletFittings);
        public List<Tuple<string, int>> SettingsPegboards => Presets(Properties.Settings.Default.Pegboards);
        public List<Tuple<string, int>> SettingsPointOfSale => Presets(Properties.Settings.Default.PointsOfSale);
        public List<Tuple<string, int>> SettingsTableFittings => Presets(Properties.Settings.Default.TableFittings);

        private static List<Tuple<string, int>> Presets(System.Collections.Specialized.StringCollection sc) {
            List<Tuple<string, int>> list = new List<Tuple<string, int>>();
            int i = 0;
            foreach (string s in sc?.OfType<string>() ?? Enumerable.Empty<string>()) {
                if (!string.IsNullOrEmpty(s)) list.Add(new Tuple<string, int>(s.Split('|')[0], i));
                i++;
            }
            return list;
        }

        /// <summary>The planogram automation files (the AutoPlanogramBuild setting's "name|file" entries), for the Planogram Automation menu.</summary>
        public List<string> PlanogramAutomation => Strings(Properties.Settings.Default.AutoPlanogramBuild).Select(s => { int bar = s.IndexOf('|'); return bar < 0 ? s : s[(bar + 1)..]; }).ToList();

        /// <summary>Shows over the document area while no document is open.</summary>
        public Visibility NoDocumentsVisibility => Documents.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>The MCP light: green while an assistant is paired or the cloud relay is connected, grey otherwise.</summary>
        public Brush McpColour => mcpSessions.Count > 0 || IsCloudMcpConnected ? Brushes.LimeGreen : Brushes.Gray;
        public List<string> ShapesPaths { get; } = new List<string>();
        public Dictionary<string, ShapeObj> shapes = new Dictionary<string, ShapeObj>();
        public ObservableCollection<ProductMatrixObj> ProductMatrices { get; } = new ObservableCollection<ProductMatrixObj>();
        public List<string> favouriteTables = new List<string>();

        private void LoadAppLists() {
            Try(LoadProductLibraries);
            Try(LoadSalesDataInterfaces);
            Try(LoadSettingsGraphs);
            Try(LoadSettingsTables);
            Try(LoadVisualExports);
            Try(LoadAutomations);
            Try(LoadAssortmentProductLists);
            Try(LoadImageSearchMethods);
            Try(LoadPresetImages);
            Try(LoadColourScales);
            Try(LoadProductNavigatorSalesData);
            Try(LoadCustomClassificationHighlights);
            Try(LoadAIRules);
            Try(LoadShapesPaths);
            Try(LoadSettingsShapes);
            Try(LoadProductMatrices);
        }

        private void Try(Action load) {
            try { load(); }
            catch (Exception ex) { try { File.AppendAllText(Path.Combine(SpannerFolder, "spanner error.log"), "Loading " + load.Method.Name + ": " + ex.Message + "\r\n"); } catch { } }
        }

        private static IEnumerable<string> Strings(System.Collections.Specialized.StringCollection sc) => sc?.OfType<string>().Where(s => !string.IsNullOrEmpty(s)) ?? Enumerable.Empty<string>();

        public void LoadProductLibraries() {
            ProductLibraries.Clear();
            foreach (string s in Strings(Properties.Settings.Default.ProductLibraries)) ProductLibraries.Add(new ProductLibraryInterfaceObj(s));
        }

        public void LoadSalesDataInterfaces() {
            SalesDataInterfaces.Clear();
            foreach (string s in Strings(Properties.Settings.Default.SalesDataInterfaces)) SalesDataInterfaces.Add(new SalesDataInterfaceObj(s));
        }

        public void LoadSettingsGraphs() {
            Graphs.Clear();
            foreach (string s in Strings(Properties.Settings.Default.Graphs)) Graphs.Add(new GraphDefinitionObj(s));
            if (SelectedGraph == null || !Graphs.Contains(SelectedGraph)) SelectedGraph = Graphs.FirstOrDefault();
        }

        public void LoadSettingsTables() {
            Tables.Clear();
            foreach (string s in Strings(Properties.Settings.Default.Tables)) Tables.Add(new TableDefinitionObj(s));
            TableGroups.Clear();
            TableGroups.Add(SpannerLanguage.All);
            TableGroups.Add("Favourites");
            foreach (string g in Tables.Select(t => t.TableMajorGroup).Where(g => !string.IsNullOrEmpty(g)).Distinct()) TableGroups.Add(g);
        }

        public void LoadVisualExports() {
            VisualExports.Clear();
            foreach (string s in Strings(Properties.Settings.Default.VisualExports)) VisualExports.Add(new VisualExportObj(s));
        }

        public void LoadAutomations() {
            Automations.Clear();
            foreach (string s in Strings(Properties.Settings.Default.Automations)) Automations.Add(new AutomationObj(s));
        }

        public void LoadAssortmentProductLists() {
            AssortmentProductLists.Clear();
            foreach (string s in Strings(Properties.Settings.Default.AssortmentProductList)) AssortmentProductLists.Add(new AssortmentProductListObj(s));
            SelectedAssortmentProductList = AssortmentProductLists.FirstOrDefault(apl => apl.Name == Properties.Settings.Default.SelectedAssortmentProductList) ?? AssortmentProductLists.FirstOrDefault();
        }

        /// <summary>Each method is kept as "folder|file key|orientation".</summary>
        public void LoadImageSearchMethods() {
            ImageSearchMethods.Clear();
            foreach (string s in Strings(Properties.Settings.Default.ImageSearchMethods)) {
                string[] p = s.Split('|');
                ImageSearchMethods.Add(new ImageSearchMethodObj() { Folder = p[0], FileKey = p.Length > 1 ? p[1] : string.Empty, Orientation = p.Length > 2 ? p[2] : string.Empty });
            }
        }

        /// <summary>Each preset image is kept as "name|image string" (ImageManipulation.ImageString) or "name|file path".</summary>
        public void LoadPresetImages() {
            PresetImages.Clear();
            foreach (string s in Strings(Properties.Settings.Default.PresetImages)) {
                int bar = s.IndexOf('|');
                if (bar < 0) continue;
                string name = s[..bar], image = s[(bar + 1)..];
                BitmapSource bms = null;
                try {
                    bms = File.Exists(image) ? new BitmapImage(new Uri(Path.GetFullPath(image))) : ImageManipulation.BitmapSourceFromImageString(image);
                }
                catch { }
                if (bms != null) PresetImages.Add(new Tuple<string, BitmapSource>(name, bms));
            }
        }

        /// <summary>Each scale is kept as "name|fraction|colour|fraction|colour...".</summary>
        public void LoadColourScales() {
            ColourScales.Clear();
            foreach (string s in Strings(Properties.Settings.Default.ScaleColours)) {
                string[] p = s.Split('|');
                var stops = new List<Tuple<double, Color>>();
                for (int i = 1; i + 1 < p.Length; i += 2) {
                    if (double.TryParse(p[i], NumberStyles.Float, CultureInfo.CurrentCulture, out double f) || double.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out f)) {
                        try { stops.Add(new Tuple<double, Color>(f, (Color)ColorConverter.ConvertFromString(p[i + 1]))); } catch { }
                    }
                }
                if (stops.Count > 1) ColourScales.Add(new Tuple<string, List<Tuple<double, Color>>>(p[0], stops));
            }
        }

        public void LoadProductNavigatorSalesData() {
            ProductNavigatorSalesData.Clear();
            foreach (string s in Strings(Properties.Settings.Default.ProdNavSalesData)) ProductNavigatorSalesData.Add(new ProductNavigatorSalesDataObj(s));
        }

        /// <summary>A new product navigator sales data column after the one at 'index' (or at the end), saved to the settings.</summary>
        public void AddProductNavigatorSalesDataItem(int index) {
            var item = new ProductNavigatorSalesDataObj { MeasureCode = SelectedDocument != null && SelectedDocument.Measures.Count > 0 ? SelectedDocument.Measures[0].Code : string.Empty };
            if (index < 0 || index >= ProductNavigatorSalesData.Count) ProductNavigatorSalesData.Add(item);
            else ProductNavigatorSalesData.Insert(index + 1, item);
            Properties.Settings.Default.ProdNavSalesData ??= new System.Collections.Specialized.StringCollection();
            Properties.Settings.Default.ProdNavSalesData.Clear();
            Properties.Settings.Default.ProdNavSalesData.AddRange(ProductNavigatorSalesData.Select(pn => pn.SettingsString()).ToArray());
            foreach (DocumentObj doc in Documents) doc.RefreshNavigatorSalesData();
        }

        /// <summary>Each highlight is kept as "name|classification|value|colour|value|colour...", a '|' inside a part written as "&lt;pipe&gt;".
        /// The list starts with the menu's entries ("+", no colours) to create one and ("_", no colours) to edit one.</summary>
        public void LoadCustomClassificationHighlights() {
            CustomClassificationHighlights.Clear();
            CustomClassificationHighlights.Add(new CustomClassificationHighlight(SpannerLanguage.New + " " + SpannerLanguage.Custom + " " + SpannerLanguage.Highlight, "+", null));
            CustomClassificationHighlights.Add(new CustomClassificationHighlight(SpannerLanguage.Edit + " " + SpannerLanguage.Custom + " " + SpannerLanguage.Highlight, "_", null));
            foreach (string s in Strings(Properties.Settings.Default.CustomClassificationHighlights)) {
                string[] p = s.Split('|').Select(x => x.Replace("<pipe>", "|")).ToArray();
                if (p.Length < 2) continue;
                var colours = new List<StringStringObj>();
                for (int i = 2; i + 1 < p.Length; i += 2) colours.Add(new StringStringObj(p[i], p[i + 1]));
                CustomClassificationHighlights.Add(new CustomClassificationHighlight(p[0], p[1], colours));
            }
        }

        /// <summary>Each AI merchandising rule is kept as "name|rule text", as the settings editor writes it: pipes as &lt;pipe&gt;,
        /// line breaks in the text as ¶ and a ¶ of its own as &lt;nl&gt;. The settings editor reloads them when it saves.</summary>
        public void LoadAIRules() {
            AIMerchandisingRules.Clear();
            foreach (string s in Strings(Properties.Settings.Default.AIMerchandisingRules)) {
                int bar = s.IndexOf('|');
                AIMerchandisingRules.Add(bar < 0 ? new StringStringObj(s, string.Empty) : new StringStringObj(s[..bar].Replace("<pipe>", "|"), s[(bar + 1)..].Replace("¶", "\r\n").Replace("<pipe>", "|").Replace("<nl>", "¶")));
            }
            if (SelectedAIRuleIndex >= AIMerchandisingRules.Count) SelectedAIRuleIndex = 0;
        }

        public void LoadShapesPaths() {
            ShapesPaths.Clear();
            ShapesPaths.AddRange(Strings(Properties.Settings.Default.ShapesPaths));
        }

        /// <summary>The shapes kept in the settings (each "id|shape string...") and the *.spanner-shape files in the shapes folders.</summary>
        public void LoadSettingsShapes() {
            shapes.Clear();
            foreach (string s in Strings(Properties.Settings.Default.Shapes)) {
                List<string> parts = s.Split('|').ToList();
                string id = parts[0];
                if (!string.IsNullOrEmpty(id) && !shapes.ContainsKey(id.ToLower())) shapes.Add(id.ToLower(), new ShapeObj(parts.Skip(1).ToList(), id));
            }
            LoadMissingShapes();
        }

        /// <summary>Reads the shapes in the shapes folders that aren't loaded yet.</summary>
        public void LoadMissingShapes() {
            foreach (string folder in ShapesPaths) {
                string path = SpannerFunctions.FilePathSubstitutions(folder);
                if (!Directory.Exists(path)) continue;
                foreach (string file in Directory.GetFiles(path, "*.spanner-shape")) {
                    string id = Path.GetFileNameWithoutExtension(file);
                    if (shapes.ContainsKey(id.ToLower())) continue;
                    try { shapes.Add(id.ToLower(), new ShapeObj(File.ReadAllLines(file).ToList(), id)); } catch { }
                }
            }
        }

        public void LoadProductMatrices() {
            ProductMatrices.Clear();
            foreach (string s in Strings(Properties.Settings.Default.ProductMatrices)) ProductMatrices.Add(new ProductMatrixObj(s));
            if (SelectedProductMatrix == null || !ProductMatrices.Contains(SelectedProductMatrix)) SelectedProductMatrix = ProductMatrices.FirstOrDefault();
        }

        #endregion

        #region selections and panel state

        private GraphDefinitionObj selectedGraph;
        public GraphDefinitionObj SelectedGraph { get => selectedGraph; set { selectedGraph = value; NotifyPropertyChanged(); } }

        private TableDefinitionObj selectedParentTable;
        public TableDefinitionObj SelectedParentTable { get => selectedParentTable; set { selectedParentTable = value; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(SelectedParentTableHeight)); } }

        private TableDefinitionObj selectedSubTable;
        public TableDefinitionObj SelectedSubTable { get => selectedSubTable; set { selectedSubTable = value; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(SelectedSubTableHeight)); NotifyPropertyChanged(nameof(SelectedParentTableHeight)); } }

        /// <summary>The table that last had the focus in the report tab.</summary>
        public TableDefinitionObj focusTable;

        /// <summary>The share of the report tab's height given to the parent table when a sub table shows (0 to 1).</summary>
        public double tableSplit = 0.6;

        public GridLength SelectedParentTableHeight => selectedSubTable == null ? new GridLength(1, GridUnitType.Star) : new GridLength(tableSplit, GridUnitType.Star);
        public GridLength SelectedSubTableHeight => selectedSubTable == null ? new GridLength(0) : new GridLength(1 - tableSplit, GridUnitType.Star);

        private ProductMatrixObj selectedProductMatrix;
        public ProductMatrixObj SelectedProductMatrix { get => selectedProductMatrix; set { selectedProductMatrix = value; NotifyPropertyChanged(); } }

        private AssortmentProductListObj selectedAssortmentProductList;
        public AssortmentProductListObj SelectedAssortmentProductList {
            get => selectedAssortmentProductList;
            set {
                selectedAssortmentProductList = value;
                if (value != null) Properties.Settings.Default.SelectedAssortmentProductList = value.Name;
                NotifyPropertyChanged();
            }
        }

        private AssortmentProductListObj selectedAssortmentGroupList;
        public AssortmentProductListObj SelectedAssortmentGroupList { get => selectedAssortmentGroupList; set { selectedAssortmentGroupList = value; NotifyPropertyChanged(); } }

        private int selectedAIRuleIndex;
        public int SelectedAIRuleIndex { get => selectedAIRuleIndex; set { selectedAIRuleIndex = value; NotifyPropertyChanged(); } }

        public string ActiveMainTab { get; set; } = string.Empty;
        public string ActiveNavigatorTab { get; set; } = string.Empty;

        private int navigatorSortIndex = -1;
        /// <summary>The sales data column the product navigator is sorted by (-1: by name).</summary>
        public int NavigatorSortIndex { get => navigatorSortIndex; set { navigatorSortIndex = value; NotifyPropertyChanged(); } }

        /// <summary>Which products the product list shows: 0 all, 1 with dimensions, 2 without, 3 placed.</summary>
        public int productsWithDimensions;

        /// <summary>The words typed in the product filter box.</summary>
        public string[] filterProducts;

        private int positionLabelDisplayIndex;
        public int PositionLabelDisplayIndex { get => positionLabelDisplayIndex; set { positionLabelDisplayIndex = value; NotifyPropertyChanged(); ReLabel(); } }

        private int positionLabelVisibilityIndex;
        public int PositionLabelVisibilityIndex { get => positionLabelVisibilityIndex; set { positionLabelVisibilityIndex = value; NotifyPropertyChanged(); ReLabel(); } }

        private int fittingLabelDisplayIndex;
        public int FittingLabelDisplayIndex { get => fittingLabelDisplayIndex; set { fittingLabelDisplayIndex = value; NotifyPropertyChanged(); ReLabel(); } }

        private int fittingBackgroundDisplayIndex;
        public int FittingBackgroundDisplayIndex { get => fittingBackgroundDisplayIndex; set { fittingBackgroundDisplayIndex = value; NotifyPropertyChanged(); ReLabel(); } }

        private int newDocumentShortCutsCount, menuAutomations;
        public int NewDocumentShortCutsCount { get => newDocumentShortCutsCount; set { newDocumentShortCutsCount = value; NotifyPropertyChanged(); } }
        public int MenuAutomations { get => menuAutomations; set { menuAutomations = value; NotifyPropertyChanged(); } }

        // Column widths of the product navigator, bound by its grid.
        private double predictedSalesWidth = 80, balanceWidth = 80, baseSalesWidth = 80, distributionWidth = 80, listingContributionWidth = 80;
        public double PredictedSalesWidth { get => predictedSalesWidth; set { predictedSalesWidth = value; NotifyPropertyChanged(); } }
        public double BalanceWidth { get => balanceWidth; set { balanceWidth = value; NotifyPropertyChanged(); } }
        public double BaseSalesWidth { get => baseSalesWidth; set { baseSalesWidth = value; NotifyPropertyChanged(); } }
        public double DistributionWidth { get => distributionWidth; set { distributionWidth = value; NotifyPropertyChanged(); } }
        public double ListingContributionWidth { get => listingContributionWidth; set { listingContributionWidth = value; NotifyPropertyChanged(); } }

        /// <summary>The quick edit panel's height, and whether it shows.</summary>
        public double quickEditHeight = 120;
        public bool quickEditVisible;
        public GridLength QuickEditHeight => quickEditVisible ? new GridLength(Math.Max(0, quickEditHeight)) : new GridLength(0);

        // Drag and insert markers over the planogram view, bound by MainWindow ("Visible" or "Collapsed").
        private string dragRectangleVisibility = "Collapsed", dragPlanogramVisibility = "Collapsed", insertVisibility = "Collapsed", reSizeVisibility = "Collapsed";
        public string DragRectangleVisibility { get => dragRectangleVisibility; set { dragRectangleVisibility = value; NotifyPropertyChanged(); } }
        public string DragPlanogramVisibility { get => dragPlanogramVisibility; set { dragPlanogramVisibility = value; NotifyPropertyChanged(); } }
        public string InsertVisibility { get => insertVisibility; set { insertVisibility = value; NotifyPropertyChanged(); } }
        public string ReSizeVisibility { get => reSizeVisibility; set { reSizeVisibility = value; NotifyPropertyChanged(); } }
        private double dragRectangleLeft, dragRectangleBottom, dragRectangleWidth, dragRectangleHeight, insertLeft, insertBottom, insertHeight, reSizeLeft, reSizeBottom, reSizeWidth, reSizeHeight, gridOffsetLeft, gridOffsetBottom;
        public double DragRectangleLeft { get => dragRectangleLeft; set { dragRectangleLeft = value; NotifyPropertyChanged(); } }
        public double DragRectangleBottom { get => dragRectangleBottom; set { dragRectangleBottom = value; NotifyPropertyChanged(); } }
        public double DragRectangleWidth { get => dragRectangleWidth; set { dragRectangleWidth = value; NotifyPropertyChanged(); } }
        public double DragRectangleHeight { get => dragRectangleHeight; set { dragRectangleHeight = value; NotifyPropertyChanged(); } }
        private string dragRectangleFill = "Transparent";
        public string DragRectangleFill { get => dragRectangleFill; set { dragRectangleFill = value; NotifyPropertyChanged(); } }
        public double InsertLeft { get => insertLeft; set { insertLeft = value; NotifyPropertyChanged(); } }
        public double InsertBottom { get => insertBottom; set { insertBottom = value; NotifyPropertyChanged(); } }
        public double InsertHeight { get => insertHeight; set { insertHeight = value; NotifyPropertyChanged(); } }
        public double ReSizeLeft { get => reSizeLeft; set { reSizeLeft = value; NotifyPropertyChanged(); } }
        public double ReSizeBottom { get => reSizeBottom; set { reSizeBottom = value; NotifyPropertyChanged(); } }
        public double ReSizeWidth { get => reSizeWidth; set { reSizeWidth = value; NotifyPropertyChanged(); } }
        public double ReSizeHeight { get => reSizeHeight; set { reSizeHeight = value; NotifyPropertyChanged(); } }
        public double GridOffsetLeft { get => gridOffsetLeft; set { gridOffsetLeft = value; NotifyPropertyChanged(); } }
        public double GridOffsetBottom { get => gridOffsetBottom; set { gridOffsetBottom = value; NotifyPropertyChanged(); } }

        private Thickness dragPlanogramMargin;
        public Thickness DragPlanogramMargin { get => dragPlanogramMargin; set { dragPlanogramMargin = value; NotifyPropertyChanged(); } }

        /// <summary>Places the planogram drop marker before the planogram at 'index' in the planogram list.</summary>
        public void SetDragPlanogramMargin(int index) {
            DragPlanogramMargin = new Thickness(0, Math.Max(0, index) * 24, 0, 0);
        }

        private Visibility fullImageLoad = Visibility.Collapsed;
        public Visibility FullImageLoad { get => fullImageLoad; set { fullImageLoad = value; NotifyPropertyChanged(); } }

        public Visibility DebugVisibility => Debugger.IsAttached ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>The background of the planogram panel, cropped off images copied from it.</summary>
        public Color PanelBackground { get; set; } = Colors.White;

        /// <summary>0 software only, 1 hardware rendering (the graphics combo's order).</summary>
        public int GraphicsModeIndex => System.Windows.Media.RenderOptions.ProcessRenderMode == System.Windows.Interop.RenderMode.SoftwareOnly ? 0 : 1;
        public string GraphicsMode => GraphicsModeIndex == 0 ? "Software" : "Hardware";

        public string HelpLink => string.IsNullOrEmpty(Properties.Settings.Default.Help) ? "https://www.google.com/search?q=Spanner+planogram+help" : Properties.Settings.Default.Help;

        /// <summary>Fittings a product edit queued to be re-merchandised: the selected document's queue, which its next edit's
        /// AfterDoing empties.</summary>
        public List<FittingObj> awaitingRemerch => SelectedDocument?.awaitingRemerch ?? new List<FittingObj>();

        /// <summary>True while many changes are made at once, so fittings don't re-merchandise after each.</summary>
        public bool suppress;

        /// <summary>The screen's scale against the printed size (MonitorAdjustment millionths), for the zoom percentages.</summary>
        public double montorAdjustment = Properties.Settings.Default.MonitorAdjustment > 0 ? Properties.Settings.Default.MonitorAdjustment / 1000000.0 : 1;

        /// <summary>The plain face brushes of 3D boxes, by side (front, back, left, right, top, bottom).</summary>
        public List<Brush> standardBrushes = new List<Brush> {
            new SolidColorBrush(Color.FromRgb(200, 200, 200)), new SolidColorBrush(Color.FromRgb(150, 150, 150)), new SolidColorBrush(Color.FromRgb(175, 175, 175)),
            new SolidColorBrush(Color.FromRgb(175, 175, 175)), new SolidColorBrush(Color.FromRgb(225, 225, 225)), new SolidColorBrush(Color.FromRgb(120, 120, 120))
        };

        /// <summary>The preset planograms (the PresetPlanograms setting): name and its index in the setting.</summary>
        public List<Tuple<string, int>> SettingsPlanograms => (Properties.Settings.Default.PresetPlanograms?.OfType<string>() ?? Enumerable.Empty<string>())
            .Select((s, i) => new Tuple<string, int>(s.Split('|')[0], i)).ToList();

        /// <summary>Layout fields the settings editor names.</summary>
        public class Layout {
            public string Dimension { get; set; }
        }

        /// <summary>The saved classification imports (the ClassificationsImport setting), each as its name and its whole settings line.</summary>
        public List<StringStringObj> ClassificationsImports => Strings(Properties.Settings.Default.ClassificationsImport).Select(s => new StringStringObj(s.Split('|')[0].Replace("<pipe>", "|"), s)).ToList();

        /// <summary>The inventory model's case rule, minimum and desired days cover from their setting ("rule|minimum|desired");
        /// 1, 3 and 7 where a value is missing.</summary>
        public List<double> DefaultInventoryValues(string inventoryModel) {
            List<double> values = new List<double> { 1, 3, 7 };
            string[] p = (inventoryModel ?? string.Empty).Split('|');
            for (int i = 0; i < 3 && i < p.Length; i++) {
                if (double.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) values[i] = v;
            }
            return values;
        }

        /// <summary>Which planograms and products the range tools read (0 the selected planogram ...).</summary>
        public int RangeToolsPlanogramScopeIndex { get; set; }
        public int RangeToolsScatterProductScopeIndex { get; set; }

        /// <summary>A shape from a .spanner-shape file (its lines), named by the file.</summary>
        public ShapeObj ShapeFromFile(string file) {
            try { return new ShapeObj(File.ReadAllLines(file).ToList(), Path.GetFileNameWithoutExtension(file)); }
            catch (Exception ex) { ProcessError(ex, file); return null; }
        }

        #region labels

        private List<string> LabelCodeStrings => Properties.Settings.Default.LabelCodes?.OfType<string>().ToList() ?? new List<string>();

        /// <summary>The position labels the user can choose (each label code's name).</summary>
        public List<string> LabelOptions => LabelCodeStrings.Select(c => c.Split('\\')[0]).ToList();

        /// <summary>The label code the positions are labelled with (-1: their own label).</summary>
        public int labelCodeIndex;

        /// <summary>A position's label: the chosen label code's template ("[ID] [Name]"), each [Name] a property of the position
        /// or its product, or one of the document's classification headings. A fitting's label is chosen by FittingLabelDisplayIndex
        /// (0 none, 1 description, 2 number, 3 notch, 4 height), a point of sale's is its text. Other objects keep their own label.</summary>
        public string Labeller(PhysicalObj obj) {
            if (obj is FittingObj ft) return fittingLabelDisplayIndex switch { 1 => ft.Description, 2 => ft.FittingIndex.ToString(), 3 => ft.NotchIndex < 0 ? string.Empty : ft.NotchIndex.ToString(), 4 => ft.YDESC, _ => string.Empty };
            if (obj is PointOfSaleObj pointOfSale) return pointOfSale.Txt;
            if (obj is not PositionObj psn || psn.Product == null) return obj?.Label ?? string.Empty;
            List<string> codes = LabelCodeStrings;
            if (labelCodeIndex < 0 || labelCodeIndex >= codes.Count) return psn.Product.Name ?? string.Empty;
            string[] parts = codes[labelCodeIndex].Split('\\');
            string template = parts.Length > 1 ? parts[1] : parts[0];
            return System.Text.RegularExpressions.Regex.Replace(template, @"\[([^\]]+)\]", m => {
                string name = m.Groups[1].Value;
                DocumentObj doc = psn.Product.Doc;
                int ci = doc?.ClassificationHeadings.IndexOf(name) ?? -1;
                if (ci >= 0) return ci < psn.Product.Classifications.Count ? psn.Product.Classifications[ci] : string.Empty;
                object owner = psn;
                var pi = typeof(PositionObj).GetProperty(name);
                if (pi == null) { pi = typeof(ProductObj).GetProperty(name); owner = psn.Product; }
                if (pi == null) return m.Value;
                object v = pi.GetValue(owner);
                return v is long l ? SpannerMeasurementToPhysicalMeasurement(l) : v?.ToString() ?? string.Empty;
            });
        }

        #endregion

        // Running ids of new bays and points of sale.
        public int bayID = 1, pointOfSaleID = 1;

        public int undoLimit = 50;
        public int largeImagePixels = 1000;
        public int highlightImagePixels = 100;

        // Running ids handed to new planograms, fittings and positions.
        public int planogramID = 1, fittingID = 1, positionID = 1;

        /// <summary>The file the last file prompt gave (empty when cancelled).</summary>
        public string filePromptResult = string.Empty;

        /// <summary>The keys typed quickly after each other, with their times, to tell a barcode scanner from typing.</summary>
        public List<Tuple<char, long>> barcodeScanner = new List<Tuple<char, long>>();

        private bool usingBarcodeScanner;
        public bool UsingBarcodeScanner { get => usingBarcodeScanner; set { usingBarcodeScanner = value; NotifyPropertyChanged(); } }

        // Templates the AI chat uses to show fittings, positions and other objects.
        public DataTemplate fittingLabelTemplate => Main?.TryFindResource("FittingFrontOnLabelTemplate") as DataTemplate;
        public DataTemplate positionLabelTemplate => Main?.TryFindResource("PositionFrontOnLabelTemplate") as DataTemplate;
        public DataTemplate rectangleTemplate => Main?.TryFindResource("FrontOnRectangleTemplate") as DataTemplate;

        #endregion
    }
}
