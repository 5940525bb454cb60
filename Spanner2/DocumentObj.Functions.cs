using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Spanner2 {
    /// <summary>What the menus, editors and AI tools ask of a document: its planograms, products, images, models, highlights,
    /// filters, calculations and product libraries. Each change goes through a DoingObj so it can be undone.</summary>
    public partial class DocumentObj {

        #region planograms

        /// <summary>A new, empty planogram, selected.</summary>
        public void AddPlanogram() {
            PlanogramObj pln = new PlanogramObj(this) { Name = SpannerLanguage.Planogram + " " + (Planograms.Count + 1) };
            AddAndDo(new DoingObj(this) { doingAction = "Add Planogram", targetObject = pln, index1 = Planograms.Count });
            SelectedPlanogram = pln;
        }

        /// <summary>A planogram built by a preset (the preset's automation, "name|command|p1|p2...", adds and builds it).</summary>
        public void AddPresetPlanogram(int presetIndex) {
            var presets = Properties.Settings.Default.PresetPlanograms;
            if (presets == null || presetIndex < 0 || presetIndex >= presets.Count) { AddPlanogram(); return; }
            string[] preset = presets[presetIndex].Split('|', 2);
            AutomationObj automation = new AutomationObj(preset[0] + "|Document" + (preset.Length > 1 ? "|" + preset[1] : string.Empty));
            int count = Planograms.Count;
            App.RunAutomation(automation);
            if (Planograms.Count > count) SelectedPlanogram.Name = preset[0];
        }

        public void ClonePlanogram(PlanogramObj source) {
            if (source == null) return;
            PlanogramObj clone = ClonePlanogramObject(source);
            AddAndDo(new DoingObj(this) { doingAction = "Clone Planogram", targetObject = clone });
        }

        public void DeletePlanogram(PlanogramObj pln) {
            if (pln == null || !Planograms.Contains(pln)) return;
            if (MessageBox.Show(SpannerLanguage.Delete + " " + pln.Name + "?", "Spanner", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            AddAndDo(new DoingObj(this) { doingAction = "Delete Planogram", targetObject = pln, index1 = Planograms.IndexOf(pln) });
        }

        /// <summary>Deletes the planograms the planogram filter shows (all when nothing is filtered).</summary>
        public void DeletePlanograms() {
            List<PlanogramObj> plans = FilteredPlans();
            if (plans.Count == 0) return;
            if (MessageBox.Show(SpannerLanguage.Delete + " " + plans.Count + " " + SpannerLanguage.Planograms + "?", "Spanner", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            AddAndDo(new DoingObj(this) { doingAction = "Delete Planograms", targetObject = plans.Select(p => new Tuple<PlanogramObj, int>(p, Planograms.IndexOf(p))).ToList() });
        }

        public void EditPlanogram(PlanogramObj pln) {
            if (pln == null) return;
            new PlanogramEditor(pln) { Owner = App.Main }.ShowDialog();
        }

        /// <summary>Edits the details of the planograms together: the outlet and channel of each, chosen beside their sales
        /// (AssociateSalesData, one undoable "Planograms Details"). Without outlets or measures, the selected planogram's editor.</summary>
        public void EditPlanogramsDetails() {
            if (Outlets.Count > 0 && Measures.Count > 0) {
                AssociateSalesData asd = new AssociateSalesData(this) { Owner = App.Main };
                if (asd.ShowDialog() == true && asd.doing != null) AddAndDo(asd.doing);
                return;
            }
            if (SelectedPlanogram == null) return;
            new PlanogramEditor(SelectedPlanogram) { Owner = App.Main }.ShowDialog();
        }

        /// <summary>The planograms the planogram filter keeps.</summary>
        public List<PlanogramObj> FilteredPlans() => Planograms.Where(pln => PlanogramFilter.All(f => f.Passes(pln))).ToList();

        /// <summary>Rebuilds what depends on the planogram filter (the filters' options and the report).</summary>
        public void PlanogramFilterChanged() {
            foreach (PlanogramSelectionObj f in PlanogramFilter) f.CallPropertyChanged(nameof(PlanogramSelectionObj.Checked));
            NotifyPropertyChanged(nameof(PlanogramFilter));
            (App?.Main?.TryFindResource("SelectedDocumentPlanograms") as System.Windows.Data.CollectionViewSource)?.View?.Refresh();
        }

        /// <summary>The planograms of a .spanner file, without opening it.</summary>
        public static List<Tuple<string, int, int, int, int>> PlanogramSummaries(string file) {
            DocumentFile df = DocumentFile.Read(file);
            // Name, bays, fittings, positions and points of sale of each planogram.
            return df.Planograms.Select(p => new Tuple<string, int, int, int, int>(p.Values.TryGetValue("Name", out System.Text.Json.JsonElement n) ? n.ToString() : string.Empty,
                p.Bays.Count, p.Fittings.Count, p.Fittings.Sum(f => f.Positions.Count), p.PointsOfSale.Count)).ToList();
        }

        /// <summary>Reads planograms from other .spanner files into this document.</summary>
        public void ImportPlanograms() {
            OpenFileDialog ofd = new OpenFileDialog { Filter = "Spanner, PSA, PLNX|*.spanner;*.spnnr;*.psa;*.psd;*.plnx", Multiselect = true };
            if (ofd.ShowDialog() != true) return;
            foreach (string f in ofd.FileNames) {
                DocumentObj other = ReadAnyDocumentFile(App, f);
                if (other == null) continue;
                foreach (PlanogramObj pln in other.Planograms.ToList()) {
                    PlanogramObj clone = ClonePlanogramObject(pln);
                    List<ProductObj> products = new List<ProductObj>();
                    foreach (PositionObj psn in clone.Fittings.SelectMany(ft => ft.Positions)) {
                        ProductObj have = Products.FirstOrDefault(p => p.ID == psn.Product.ID) ?? products.FirstOrDefault(p => p.ID == psn.Product.ID);
                        if (have == null) { have = psn.Product.Clone(true); have.Classifications = psn.Product.ClassificationsFor(this); have.Doc = this; have.Positions.Clear(); products.Add(have); }
                        psn.Product.Positions.Remove(psn);
                        psn.Product = have;
                        if (!have.Positions.Contains(psn)) have.Positions.Add(psn);
                    }
                    AddAndDo(new DoingObj(this) { doingAction = "Import Planogram", targetObject = clone, referenceObject1 = products });
                }
            }
        }

        /// <summary>Reads a fixture template file (a .spanner file's first planogram) into the selected planogram.</summary>
        public void ImportFixtureTemplate(string file) {
            if (SelectedPlanogram == null || !File.Exists(file)) return;
            DocumentObj other = ReadAnyDocumentFile(App, file);
            PlanogramObj source = other?.Planograms.FirstOrDefault();
            if (source == null) return;
            App.SpannerClipboard.Clear();
            App.SpannerClipboard.AddRange(source.Fittings);
            App.ClipboardTypeIndex = 2;
            App.clipboardMode = "Copy";
            App.PasteSpannerClipboard();
        }

        /// <summary>Runs a planogram automation file (one "command|parameter|parameter" a line).</summary>
        public void ReadPlanogramAutomationFile(string file) {
            if (!File.Exists(file)) return;
            foreach (string line in File.ReadAllLines(file).Where(l => !string.IsNullOrWhiteSpace(l))) {
                string[] p = line.Split('|');
                if (!App.RunAutomationAction(new StringStringStringObj(p[0], p.ElementAtOrDefault(1) ?? string.Empty, p.ElementAtOrDefault(2) ?? string.Empty))) break;
            }
        }

        #endregion

        #region products

        /// <summary>A new product (its ID and name given, or asked for), added with undo.</summary>
        public ProductObj AddProduct(string id, string name) {
            if (id == null) {
                int n = Products.Count + 1;
                while (Products.Any(p => p.ID == "P" + n)) n++;
                id = "P" + n;
            }
            ProductObj pr = new ProductObj(this) { ID = id, Name = name ?? SpannerLanguage.New + " " + SpannerLanguage.Product };
            while (pr.Classifications.Count < ClassificationHeadings.Count) pr.Classifications.Add(string.Empty);
            AddAndDo(new DoingObj(this) { doingAction = "Add Product", targetObject = pr });
            return pr;
        }

        /// <summary>The product new positions use when none is chosen (the first product, made when there is none).</summary>
        public ProductObj DefaultProduct => Products.FirstOrDefault() ?? AddProduct(null, null);

        public void CloneProduct(ProductObj product) {
            if (product == null) return;
            ProductObj clone = product.Clone(true);
            clone.Positions.Clear();
            string id = product.ID;
            for (int n = 2; Products.Any(p => p.ID == id); n++) id = product.ID + " (" + n + ")";
            clone.ID = id;
            AddAndDo(new DoingObj(this) { doingAction = "Add Product", targetObject = clone });
        }

        public void CloneProduct(PositionObj position) => CloneProduct(position?.Product);

        /// <summary>Puts another product in every position of a product, as one undoable step.</summary>
        public void ChangePositionsProduct(ProductObj from, ProductObj to) {
            if (from == null || to == null || from == to) return;
            List<DoingObj> doings = from.Positions.ToList().Select(ps => ps.Planogram.ChangePositionProductDoing(ps, to)).Where(d => d != null).ToList();
            if (doings.Count == 0) return;
            List<PlanogramObj> plans = from.Positions.Select(ps => ps.Planogram).Distinct().ToList();
            AddAndDo(new DoingObj(this) { doingAction = "Change Positions Product", targetObject = from, referenceObject1 = doings });
            foreach (PlanogramObj pln in plans) pln.ReDraw();
        }

        public void DeleteProduct(ProductObj product) {
            if (product == null) return;
            AddAndDo(new DoingObj(this) { doingAction = "Delete Product", targetObject = product });
        }

        /// <summary>Deletes the products no planogram uses.</summary>
        public void RemoveUnusedProducts() {
            List<ProductObj> unused = Products.Where(p => p.Positions.Count == 0).ToList();
            if (unused.Count == 0) return;
            if (MessageBox.Show(SpannerLanguage.Delete + " " + unused.Count + " " + SpannerLanguage.Products + "?", "Spanner", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            AddAndDo(new DoingObj(this) { doingAction = "Delete Products", targetObject = unused.Select(p => new DoingObj(this) { doingAction = "Delete Product", targetObject = p }).ToList() });
        }

        public void EditProduct(ProductObj product) {
            if (product == null) return;
            SelectProduct(product, false);
            new ProductEditor(product) { Owner = App.Main }.ShowDialog();
        }

        public void SelectProduct(ProductObj product, bool add) {
            if (product == null) return;
            if (!add) foreach (ProductObj p in Products.Where(p => p != product && p.SelectedInList)) p.SelectedInList = false;
            product.SelectedInList = true;
            // A substitutes highlight follows the selected product.
            SubstitutionHighlight.SelectionChanged(product);
        }

        public void DeSelectProduct(ProductObj product) {
            if (product != null) product.SelectedInList = false;
        }

        public void SelectAllProducts() {
            foreach (ProductObj p in Products) p.SelectedInList = true;
        }

        /// <summary>Has each product (with 'positions', each product on a planogram) search for its own image files, one at a time when Spanner is idle, until ProductImageSearch is done or cleared (Cancel Product Image Search).</summary>
        public void ProductByProductSearch(bool positions) {
            ProductImageSearch.Clear();
            foreach (ProductObj p in Products.Where(p => !positions || p.Positions.Count > 0)) ProductImageSearch.Add(p);
            SearchNextProductImages();
        }

        private void SearchNextProductImages() {
            if (ProductImageSearch.Count == 0) return;
            ProductObj p = ProductImageSearch[0];
            ProductImageSearch.RemoveAt(0);
            ReloadImagesOf(p);
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(SearchNextProductImages), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>Records a product edit for the library export and re-merchandises what it changed.</summary>
        public void UpdateProductAfterChanges(ProductObj product, List<Tuple<string, string, object, object>> edits) {
            if (product == null) return;
            productEdits.Add(new Tuple<ProductObj, string, DateTime, string>(product, "Edit", DateTime.Now, string.Join(", ", (edits ?? new()).Select(e => e.Item1))));
            foreach (FittingObj ft in product.Positions.Select(p => p.Fitting).Distinct()) if (!awaitingRemerch.Contains(ft)) awaitingRemerch.Add(ft);
        }

        /// <summary>The products the product filter keeps.</summary>
        public List<ProductObj> ProductsInProductFilter() => Products.Where(pr => ProductFilter.All(f => f.Passes(pr))).ToList();

        public void ProductFilterChanged() {
            NotifyPropertyChanged(nameof(ProductFilter));
            App?.Main?.RefreshSelectedDocumentProductsFilter();
        }

        /// <summary>The products as CSV for the AI: ID, name and the classifications at the given places (and display values when asked).</summary>
        public string AiProductsCSV(bool includeDisplayInfo, int[] salesIndices, IEnumerable<ProductObj> products) {
            static string Q(string s) => s == null ? string.Empty : s.Contains(',') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
            List<string> head = new List<string> { "ID", "Name" };
            // Each sales index is Measures.Count * (outlet * 4 + time * 2 + latest) + measure, as the AI tools work it out.
            int[] columns = (salesIndices ?? Array.Empty<int>()).Where(i => i >= 0 && Measures.Count > 0 && i / Measures.Count / 4 < Outlets.Count).ToArray();
            head.AddRange(columns.Select(i => Measures[i % Measures.Count].ShortDescription + " " + Outlets[i / Measures.Count / 4] + " " + ((i / Measures.Count) % 2 == 0 ? Previous : Latest) + " " + ((i / Measures.Count) % 4 < 2 ? Time1 : Time2)));
            if (includeDisplayInfo) head.AddRange(new[] { "Height", "Width", "Depth", "Positions" });
            List<string> lines = new List<string> { string.Join(",", head.Select(Q)) };
            foreach (ProductObj p in products ?? Products) {
                List<string> row = new List<string> { p.ID, p.Name };
                row.AddRange(columns.Select(i => p.Sales != null && i < p.Sales.Length ? p.Sales[i].ToString(CultureInfo.InvariantCulture) : string.Empty));
                if (includeDisplayInfo) row.AddRange(new[] { App.SpannerMeasurementToPhysicalMeasurement(p.Height), App.SpannerMeasurementToPhysicalMeasurement(p.Width), App.SpannerMeasurementToPhysicalMeasurement(p.Depth), p.Positions.Count.ToString(CultureInfo.InvariantCulture) });
                lines.Add(string.Join(",", row.Select(Q)));
            }
            return string.Join("\n", lines);
        }

        #endregion

        #region classifications and calculations

        /// <summary>The heading that matches a name (case aside), or null.</summary>
        public string MatchHeading(string name) => ClassificationHeadings.FirstOrDefault(h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase));

        public CalculatedClassification CalculatedClassificationFor(string heading) => CalculatedClassifications?.FirstOrDefault(c => c.Name == heading);

        /// <summary>The calculated classification of a heading when it is one of the document's headings and its calculation works.</summary>
        public CalculatedClassification CalculatedClassificationInUse(string heading) {
            CalculatedClassification c = CalculatedClassificationFor(heading);
            return c != null && ClassificationHeadings.Contains(heading) && string.IsNullOrEmpty(c.Error) ? c : null;
        }

        public bool ClassificationIsCalculated(string heading) => CalculatedClassificationFor(heading) != null;

        public List<string> CalculatedClassificationStrings() => (CalculatedClassifications ?? new List<CalculatedClassification>()).Select(c => c.SettingsString).ToList();

        /// <summary>Replaces the calculated classifications with those the strings give, then recalculates.</summary>
        public void SetCalculatedClassifications(List<string> settings) {
            CalculatedClassifications = (settings ?? new List<string>()).Select(s => CalculatedClassification.FromSettingsString(s)).Where(c => c != null).ToList();
            Calculate();
        }

        /// <summary>The order the calculated measures are worked out in (those they read first).</summary>
        public List<CalculatedMeasureObj> calculatedMeasuresCalcOrder = new List<CalculatedMeasureObj>();

        /// <summary>The measure demand predictions are shown in: the coverage model's demand measure.</summary>
        public MeasureObj DemandPredictionMeasure => CoverageModel?.DemandMeasure(this);

        /// <summary>Goes up whenever the substitute data changes, so cached substitution results are worked out again.</summary>
        public int substitutionDataVersion;
        public bool substitutionHighlightQueued;

        /// <summary>The order the measures are worked out in (those they read first).</summary>
        public List<MeasureObj> measuresCalcOrder = new List<MeasureObj>();

        /// <summary>Works out the order of the measures and of the calculated measures, and compiles them.</summary>
        public void SetCalculations() {
            List<MeasureObj> measures = Measures.ToList();
            for (int i = 0; i < measures.Count; i++) measures[i].index = i;
            SpannerFunctions.MakeCalculationDependancies(measures);
            measuresCalcOrder = measures.Where(m => m.calculation != null && m.calculation.Count > 0).OrderBy(m => m.dependancyLevel).ToList();
            for (int i = 0; i < CalculatedMeasures.Count; i++) {
                CalculatedMeasures[i].index = i;
                CalculatedMeasures[i].Doc = this;
                CalculatedMeasures[i].CompileRoutine();
            }
            // A calculated measure comes after those it reads.
            List<CalculatedMeasureObj> order = new List<CalculatedMeasureObj>();
            List<CalculatedMeasureObj> left = CalculatedMeasures.ToList();
            while (left.Count > 0) {
                List<CalculatedMeasureObj> ready = left.Where(cm => cm.dependancies.All(d => !left.Any(o => o != cm && o.Code == d))).ToList();
                if (ready.Count == 0) ready = left.ToList(); // a loop: the rest in their own order
                order.AddRange(ready);
                left.RemoveAll(ready.Contains);
            }
            calculatedMeasuresCalcOrder = order;
        }

        /// <summary>Recalculates every product (its calculated classifications and measures) and every position's calculated measures.</summary>
        public void Calculate() {
            if (measuresCalcOrder.Count == 0 && Measures.Any(m => !string.IsNullOrEmpty(m.CalculationString))) SetCalculations();
            foreach (CalculatedMeasureObj cm in CalculatedMeasures) cm.Doc = this;
            if (calculatedMeasuresCalcOrder.Count != CalculatedMeasures.Count) SetCalculations();
            foreach (ProductObj pr in Products) {
                pr.Calculate();
                foreach (CalculatedMeasureObj cm in calculatedMeasuresCalcOrder.Where(c => !c.Type.StartsWith("Position"))) cm.Calculate(pr);
            }
            foreach (PositionObj psn in Planograms.SelectMany(p => p.Fittings).SelectMany(f => f.Positions)) psn.Calculate();
            RefreshNavigatorSalesData();
        }

        /// <summary>Sets the calculated classifications' values of a product.</summary>
        public void CalculateClassifications(ProductObj product) {
            if (CalculatedClassifications == null || CalculatedClassifications.Count == 0) return;
            foreach (CalculatedClassification c in CalculatedClassifications) {
                int i = ClassificationHeadings.IndexOf(c.Name);
                if (i < 0) continue;
                while (product.Classifications.Count <= i) product.Classifications.Add(string.Empty);
                string v = c.ValueFor(product);
                if (v != null && product.Classifications[i] != v) product.Classifications[i] = v;
            }
        }

        /// <summary>Rebuilds the product navigator's sales columns from the app's choice, and each product's values in them.</summary>
        public void RefreshNavigatorSalesData() {
            NavigatorSalesData.Clear();
            int measureCount = Measures.Count;
            foreach (ProductNavigatorSalesDataObj column in App?.ProductNavigatorSalesData ?? new ObservableCollection<ProductNavigatorSalesDataObj>()) {
                MeasureObj measure = Measures.FirstOrDefault(m => m.Code == column.MeasureCode);
                if (measure == null) continue;
                int outletIndex = SelectedPlanogram != null ? (column.isOutlet ? SelectedPlanogram.SelectedOutletIndex : SelectedPlanogram.SelectedChannelIndex) : (column.isOutlet ? DefaultSelectedOutletIndex : DefaultSelectedChannelIndex);
                if (outletIndex < 0) outletIndex = 0;
                int sales = outletIndex * measureCount * 4 + (column.isTime1 ? 0 : 2 * measureCount) + (column.isPrevious ? 0 : measureCount) + Measures.IndexOf(measure);
                NavigatorSalesData.Add(new Tuple<int, NumberFormatObj, double, string, ProductNavigatorSalesDataObj>(sales, measure.SelectedNumberFormat, column.Width,
                    measure.ShortDescription + "\r\n" + (column.isPrevious ? SpannerLanguage.Previous : SpannerLanguage.Latest) + "\r\n" + (column.isTime1 ? Time1 : Time2) + " " + SpannerLanguage.Weeks, column));
            }
            // Each product reads its values in these columns (a column past a product's sales is skipped).
            foreach (ProductObj pr in Products) {
                pr.NavigatorSalesData.Clear();
                foreach (var nd in NavigatorSalesData) {
                    double v = nd.Item1 < pr.Sales.Length ? pr.Sales[nd.Item1] : double.NaN;
                    pr.NavigatorSalesData.Add(new Tuple<double, string, double>(v, nd.Item2.ValueString(v), nd.Item3));
                }
            }
            NotifyPropertyChanged(nameof(NavigatorSalesData));
        }

        /// <summary>The indices of the outlets that have sales data in some product.</summary>
        public int[] OutletIndicesWithSales() {
            int block = Measures.Count * 4;
            return Enumerable.Range(0, Outlets.Count).Where(o => block > 0 && Products.Any(p => p.Sales.Skip(o * block).Take(block).Any(v => v != 0 && !double.IsNaN(v)))).ToArray();
        }

        /// <summary>The outlets the sales views show (all when none were chosen).</summary>
        public List<string> FilteredOutlets { get; set; } = new List<string>();

        /// <summary>Predicts each product's sales on the selected planogram with the document's demand model.</summary>
        public void PredictSales() {
            List<ProductObj> inRange = (SelectedPlanogram == null ? FilteredPlans() : new List<PlanogramObj> { SelectedPlanogram })
                .SelectMany(p => p.Fittings).SelectMany(f => f.Positions).Select(ps => ps.Product).Distinct().ToList();
            int outlet = SelectedPlanogram?.SelectedOutletIndex ?? DefaultSelectedOutletIndex, channel = SelectedPlanogram?.SelectedChannelIndex ?? DefaultSelectedChannelIndex;
            if (CoverageModel != null) CoverageModel.PredictSales(this, inRange, outlet, channel);
            else DemandModel?.PredictSales(this, inRange, outlet, channel);
            RefreshNavigatorSalesData();
            App?.RefreshReportIfShown();
        }

        /// <summary>The calculated measures and classifications that read a code.</summary>
        public List<CalculatedClassification> CrossReferences(string code, string except, bool measuresToo) =>
            (CalculatedClassifications ?? new List<CalculatedClassification>()).Where(c => c.Name != except && (c.Formula ?? string.Empty).Contains(code)).ToList();

        #endregion

        #region models

        public CoverageDemandModel NewCoverageModel() => new CoverageDemandModel();

        public void ChangeCoverageModel(CoverageDemandModel model, string callID = null) {
            AddAndDo(new DoingObj(this) { doingAction = "Change Coverage Demand Model", targetObject = this, referenceObject1 = CoverageModel, referenceObject2 = model, callID = callID });
        }

        public void ChangeDemandModel(DemandModelObj model) {
            AddAndDo(new DoingObj(this) { doingAction = "Change Demand Model", targetObject = this, referenceObject1 = DemandModel, referenceObject2 = model });
        }

        /// <summary>Opens the coverage model editor on the document's model (or a new one); 'substituteIndex' picks the substitute data.</summary>
        public void EditCoverageModel(int substituteIndex) {
            CoverageModelEditor editor = new CoverageModelEditor(CoverageModel ?? NewCoverageModel(), this, substituteIndex) { Owner = App.Main };
            if (editor.ShowDialog() == true && editor.Model != null) ChangeCoverageModel(editor.Model);
        }

        public void EditDemandModel(int substituteIndex) {
            DemandModelEditorX editor = new DemandModelEditorX(DemandModel ?? new DemandModelObj(), this, substituteIndex) { Owner = App.Main };
            editor.ShowDialog();
        }

        /// <summary>The classification headings a coverage model names that the document lacks, added as empty headings.</summary>
        public List<string> MissingCoverageModelClassifications(CoverageDemandModel model) {
            List<string> added = new List<string>();
            foreach (string h in model?.CalculatedClassifications.Select(c => c.Item1) ?? Enumerable.Empty<string>()) {
                if (string.IsNullOrEmpty(h) || ClassificationHeadings.Contains(h)) continue;
                ClassificationHeadings.Add(h);
                foreach (ProductObj p in Products) p.Classifications.Add(string.Empty);
                added.Add(h);
            }
            return added;
        }

        /// <summary>The demand model's stratifiers (its segments).</summary>
        public IEnumerable<CoverageSegment> Stratifiers => CoverageModel?.Segments ?? Enumerable.Empty<CoverageSegment>();

        /// <summary>The substitute data set the substitution measures use (-1: none).</summary>
        public int SubstitutionMeasuresIndex { get; set; }

        /// <summary>Refreshes the substitution measures after an edit that changes the products or their substitutes.</summary>
        public void SubstitutionMeasuresAfterEdit(string doingAction) {
            substitutionCircles = null;
            // Substitution measures taken before the edit are stale (RangeSignature compares it);
            // they are worked out again once, after the edits in hand, and the substitutes tab
            // is refreshed when they are (SubstitutionMeasures.RefreshDone).
            substitutionDataVersion++;
            foreach (PlanogramObj pln in Planograms) pln.substitutionMeasuresStale = true;
            SubstitutionMeasures.ScheduleRefresh(this);
        }

        /// <summary>Asks for a substitute data file and imports it.</summary>
        public void ImportSubstituteData() {
            OpenFileDialog ofd = new OpenFileDialog { Filter = "Excel|*.xlsx" };
            if (ofd.ShowDialog() != true) return;
            new ImportSubstituteData(ofd.FileName) { Owner = App.Main }.ShowDialog();
        }

        /// <summary>Product matches waiting to be removed by the sales data matching: product and match.</summary>
        public Dictionary<ProductObj, HashSet<string>> PendingMatchRemovals() {
            Dictionary<ProductObj, HashSet<string>> removed = new Dictionary<ProductObj, HashSet<string>>();
            foreach (var kv in openedMatches) {
                if (!Products.Contains(kv.Key)) continue;
                HashSet<string> gone = kv.Value.Where(m => !kv.Key.Matches.Contains(m)).ToHashSet();
                if (gone.Count > 0) removed[kv.Key] = gone;
            }
            return removed;
        }

        /// <summary>Each product's matches as the document was opened or last saved (PendingMatchRemovals compares against them).</summary>
        public Dictionary<ProductObj, HashSet<string>> openedMatches = new Dictionary<ProductObj, HashSet<string>>();

        public void NoteMatches() => openedMatches = Products.ToDictionary(p => p, p => p.Matches.ToHashSet());

        #endregion

        #region highlights

        private void SetHighlight(HighlightSettingsObj h) {
            Highlight = h;
            h.UpdateHighlight(this);
        }

        public void ClearHighlight() {
            Highlight = new HighlightSettingsObj() { Type = "None" };
            foreach (ProductObj p in Products) p.highlight?.ClearHighlight();
        }

        /// <summary>Colours the positions again with the highlight as it stands (after they moved or changed).</summary>
        public void UpdatePositionHighlight() {
            if (Highlight.Type != "None") Highlight.ApplyHighlight(this);
        }

        public void UpdateHighlight() {
            if (Highlight.Type != "None") Highlight.UpdateHighlight(this);
        }

        public void HighlightClassification(string heading, string scope) {
            int i = ClassificationHeadings.IndexOf(heading);
            if (i < 0) return;
            HighlightSettingsObj h = new HighlightSettingsObj { Type = "Classification", Tag = heading, classificationIndex = i };
            h.SetScope(scope);
            SetHighlight(h);
        }

        /// <summary>A custom classification highlight: its classification coloured with its own colours.</summary>
        public void CustomHighlightClassification(Tuple<string, string, List<StringStringObj>> custom, string scope) {
            int i = ClassificationHeadings.IndexOf(custom?.Item2);
            if (i < 0) return;
            HighlightSettingsObj h = new HighlightSettingsObj { Type = "Classification", Tag = custom.Item3, classificationIndex = i, LegendTitle = custom.Item1 };
            h.SetScope(scope);
            SetHighlight(h);
        }

        /// <summary>Sales of a measure for an outlet and time code (1YA, 1TY, 2YA or 2TY).</summary>
        public void HighlightSales(string measureCode, string outlet, string time, string scope) {
            int m = Measures.ToList().FindIndex(x => x.Code == measureCode);
            int o = Outlets.IndexOf(outlet);
            if (m < 0 || o < 0) return;
            int t = (time ?? "1TY") switch { "1YA" => 0, "1TY" => 1, "2YA" => 2, _ => 3 };
            HighlightSettingsObj h = new HighlightSettingsObj { Type = "Sales", SalesIndex = o * Measures.Count * 4 + t * Measures.Count + m, LegendTitle = Measures[m].ShortDescription + " " + outlet };
            h.SetScope(scope);
            SetHighlight(h);
        }

        public void HighlightCalculatedMeasure(CalculatedMeasureObj measure, string scope, List<StringStringObj> colours) {
            if (measure == null) return;
            HighlightSettingsObj h = new HighlightSettingsObj { Type = "Calculated Measure", Tag = measure };
            h.SetScope(scope);
            Highlight = h;
            h.UpdateHighlight(this);
            if (colours != null) {
                foreach (StringStringObj ss in colours) { try { h.CalcColours[ss.String1] = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ss.String2); } catch { } }
                h.ApplyHighlight(this);
            }
        }

        public void HighlightDaysCover(double min, double max, double step, string scope) {
            HighlightSettingsObj h = new HighlightSettingsObj { Type = "Days Cover", MinStrategy = (min, double.IsNaN(min) ? 1 : 0), MaxStrategy = (max, double.IsNaN(max) ? 1 : 0), MajorStrategy = (step, double.IsNaN(step) ? 1 : 0) };
            h.SetScope(scope);
            SetHighlight(h);
        }

        public void HighlightClashes(string scope) { HighlightSettingsObj h = new HighlightSettingsObj { Type = "Clashes" }; h.SetScope(scope); SetHighlight(h); }
        public void HighlightInventoryModel(string scope) { HighlightSettingsObj h = new HighlightSettingsObj { Type = "Inventory Model" }; h.SetScope(scope); SetHighlight(h); }
        public void HighlightMerchandisngStyle(string scope) { HighlightSettingsObj h = new HighlightSettingsObj { Type = "Merchandising Style" }; h.SetScope(scope); SetHighlight(h); }
        public void HighlightProductFilter(string scope) { HighlightSettingsObj h = new HighlightSettingsObj { Type = "ProductFilter" }; h.SetScope(scope); SetHighlight(h); }

        /// <summary>A numeric property of the positions or of what they sit on (owner: 0 position, 1 product, 2 fitting, 3 bay, 4 planogram).</summary>
        public void HighlightNumericProperty(PropertyInfo property, int owner, string scope) {
            if (property == null) return;
            HighlightSettingsObj h = new HighlightSettingsObj { Type = "NumericProperty", Property = property, classificationIndex = owner };
            h.SetScope(scope);
            SetHighlight(h);
        }

        /// <summary>Asks which numeric property to highlight.</summary>
        public void HighlightProperty() {
            PropertyHighlight ph = new PropertyHighlight() { Owner = App.Main };
            // The chosen property is listed with spaces between its words; Indx names its owner.
            if (ph.ShowDialog() == true && !string.IsNullOrEmpty(ph.PName)) {
                Type owner = ph.Indx switch { 0 => typeof(PositionObj), 1 => typeof(ProductObj), 2 => typeof(FittingObj), 3 => typeof(BayObj), _ => typeof(PlanogramObj) };
                HighlightNumericProperty(owner.GetProperty(ph.PName.Replace(" ", string.Empty)), ph.Indx, "Planogram");
            }
        }

        #endregion

        #region images

        public void AddImageResource(BitmapSource image) {
            if (image == null) return;
            AddAndDo(new DoingObj(this) { doingAction = "Add Image Resource", targetObject = image, index1 = ImageResources.Count });
        }

        public void OpenImageResource() => AddImageResource(App.OpenImage());

        public void PasteImageResource() {
            if (Clipboard.ContainsImage()) AddImageResource(Clipboard.GetImage());
        }

        public void DeleteImageResource(BitmapSource image) {
            if (image == null || !ImageResources.Contains(image)) return;
            AddAndDo(new DoingObj(this) { doingAction = "Delete Image Resource", targetObject = image, index1 = ImageResources.IndexOf(image) });
        }

        /// <summary>Replaces an image resource with one the user opens.</summary>
        public void EditImageResource(BitmapSource image) {
            BitmapSource replacement = App.OpenImage();
            if (image == null || replacement == null) return;
            AddAndDo(new DoingObj(this) { doingAction = "Edit Image Resource", referenceObject1 = image, referenceObject2 = replacement });
        }

        /// <summary>Copy, Delete or Edit of an image resource from its menu.</summary>
        public void ChangeImageResouce(BitmapSource image, string action) {
            switch (action) {
                case "Copy": Clipboard.SetImage(image); App.copyBitmapSource = image; break;
                case "Delete": DeleteImageResource(image); break;
                default: EditImageResource(image); break;
            }
        }

        /// <summary>Drops every product's images (they are loaded again when needed).</summary>
        public void ClearAllImages() {
            foreach (ProductObj p in Products) p.ClearImages();
            foreach (PlanogramObj pln in Planograms) pln.ReDraw();
        }

        /// <summary>Drops a product's images and searches the image folders for them again, then redraws its positions with them.</summary>
        public static void ReloadImagesOf(ProductObj p) {
            p.ClearImages();
            p.SearchForImages();
            foreach (PositionObj psn in p.Positions) {
                foreach (FrontOnDrawingObj fod in psn.NonNullDrawings) fod.UpdateImage();
                psn.UpdateFaceBrushes();
            }
        }

        public void ReLoadProductImages() {
            foreach (ProductObj p in Products) ReloadImagesOf(p);
            foreach (PlanogramObj pln in Planograms) pln.ReDraw();
        }

        public void LoadMissingProductImages() {
            foreach (ProductObj p in Products.Where(p => p.Images.Count == 0)) ReloadImagesOf(p);
            SelectedPlanogram?.ReDraw();
        }

        /// <summary>Loads the images of the products placed on planograms ('missing': only those with no image yet).</summary>
        public void LoadImagesForPositionsOnly(bool missing) {
            IEnumerable<PlanogramObj> plans = Planograms;
            foreach (ProductObj p in plans.SelectMany(pl => pl.Fittings).SelectMany(f => f.Positions).Select(ps => ps.Product).Distinct().Where(p => !missing || p.Images.Count == 0)) ReloadImagesOf(p);
            foreach (PlanogramObj pln in plans) pln.ReDraw();
        }

        /// <summary>The products still to search for their images in a Product Image Search; clearing it cancels the search.</summary>
        public ObservableCollection<ProductObj> ProductImageSearch { get; } = new ObservableCollection<ProductObj>();

        /// <summary>A product image file's parts for a search method: the product key, its merchandising style, its side and the image name.</summary>
        public (string fileName, string style, int side, string imageName) ProcessImageFilePath(string path, ImageSearchMethodObj method) {
            string fileName = Path.GetFileNameWithoutExtension(path);
            string[] parts = fileName.Split('_');
            int side = parts.Length > 1 && int.TryParse(parts[^1], out int s) ? s : 1;
            string style = parts.Length > 2 ? parts[^2] : string.Empty;
            return (parts[0], style, side, Path.GetFileName(path));
        }

        /// <summary>Writes the document's product images (as PNG files) into a zip file the user names.</summary>
        public void WriteOutImagesZipFile() {
            SaveFileDialog sfd = new SaveFileDialog { Filter = "Zip|*.zip", DefaultExt = "zip", AddExtension = true, FileName = Name + " images" };
            if (sfd.ShowDialog() != true) return;
            if (File.Exists(sfd.FileName)) File.Delete(sfd.FileName);
            using var zip = System.IO.Compression.ZipFile.Open(sfd.FileName, System.IO.Compression.ZipArchiveMode.Create);
            foreach (ProductObj p in Products) {
                foreach (var kv in p.Images.Where(kv => !kv.Key.StartsWith("mock"))) {
                    var entry = zip.CreateEntry(p.ID + "_" + kv.Key + ".png");
                    using Stream es = entry.Open();
                    PngBitmapEncoder enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(kv.Value));
                    enc.Save(es);
                }
            }
        }

        /// <summary>An image package is the same zip of product images, for UnPackImagesFile to read back.</summary>
        public void WriteOutImagePackageFile() => WriteOutImagesZipFile();

        #endregion

        #region comparison, range tools, labels, selection

        /// <summary>The rows the comparison tab shows.</summary>
        public ObservableCollection<CompareDisplayObj> ComparisonDisplay { get; } = new ObservableCollection<CompareDisplayObj>();

        public void RefreshComparisonDisplay() {
            ComparisonDisplay.Clear();
            if (SelectedPlanogram == null || ComparisonPlan == null) return;
            // The Comparison setting is a list of "key=value" entries: "Type" starts a display, "Property" a column of it, and the
            // other keys set the display's or the column's values (SettingsEditor.LoadCompareDisplaySettings lists them).
            CompareDisplayObj cd = null;
            CompareDisplayPropertyObj prop = null;
            foreach (string entry in Properties.Settings.Default.Comparison?.OfType<string>() ?? Enumerable.Empty<string>()) {
                int eq = entry.IndexOf('=');
                if (eq < 0) continue;
                string key = entry[..eq], value = entry[(eq + 1)..];
                if (key == "Type") { cd = new CompareDisplayObj { Document = this, Type = value, properties = new List<CompareDisplayPropertyObj>() }; ComparisonDisplay.Add(cd); prop = null; continue; }
                if (cd == null) continue;
                if (key == "Max Height") { if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double mh)) cd.MaxHeight = mh; continue; }
                if (key == "Product Filter") { if (bool.TryParse(value, out bool pf)) cd.FilterMe = pf; continue; }
                if (key == "Property") { prop = new CompareDisplayPropertyObj(); prop.ResolveSource(value, this); cd.properties.Add(prop); continue; }
                if (prop == null) continue;
                switch (key) {
                    case "Header": prop.header = value; break;
                    case "Width": if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double w)) prop.width = w; break;
                    case "Font Size": if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double fs)) prop.fontSize = fs; break;
                    case "Background": prop.background = value; break;
                    case "Foreground": prop.foreground = value; break;
                    case "Singular Prefix": prop.singularPrefix = value; break;
                    case "Plural Prefix": prop.pluralPrefix = value; break;
                    case "Singular Suffix": prop.singularSuffix = value; break;
                    case "Plural Suffix": prop.pluralSuffix = value; break;
                    // A measure's code as the number format shows the values in that measure's number format.
                    case "Number Format": prop.numberFormat = value; prop.numberFormatMeasure = Measures.FirstOrDefault(m => m.Code == value); break;
                    case "Text Alignment": prop.textAlignment = value; break;
                    // Each criteria starts a colour rule, and the value that follows gives its colour.
                    case "String Colour Criteria": (prop.stringColours ??= new List<StringStringObj>()).Add(new StringStringObj(value, prop.foreground)); break;
                    case "String Colour Value": if (prop.stringColours?.Count > 0) prop.stringColours[^1].String2 = value; break;
                    case "Sort": prop.sort = value; break;
                    case "Aggregate": prop.aggregate = value; break;
                    case "Display As": prop.displayAs = value; break;
                }
            }
            foreach (CompareDisplayObj display in ComparisonDisplay) display.Refresh(ComparisonPlan, SelectedPlanogram);
        }

        public int ColumnViewIndex { get; set; } = -1;

        // Range tools axes: what each axis shows (0 sales data, above 0 a planogram measure), and the sales data chosen.
        public int RangeToolsXSource { get; set; }
        public int RangeToolsYSource { get; set; }
        public int RangeToolsXPlanPositionSource { get; set; }
        public int RangeToolsYPlanPositionSource { get; set; }
        public MeasureObj rangeToolsXSalesMeasure, rangeToolsYSalesMeasure;
        public int rangeToolsXSalesOutletSelectedIndex, rangeToolsYSalesOutletSelectedIndex;
        public int rangeToolsXSalesDurationIndex, rangeToolsYSalesDurationIndex, rangeToolsXSalesYearIndex, rangeToolsYSalesYearIndex;
        public int RangeToolsXSalesOutletSelectedIndex { get => rangeToolsXSalesOutletSelectedIndex; set { rangeToolsXSalesOutletSelectedIndex = value; CalculateRangeToolsXSalesIndex(); } }
        public int RangeToolsYSalesOutletSelectedIndex { get => rangeToolsYSalesOutletSelectedIndex; set { rangeToolsYSalesOutletSelectedIndex = value; CalculateRangeToolsYSalesIndex(); } }
        /// <summary>The index into each product's Sales that each axis reads.</summary>
        public int rangeToolsXSalesIndex = -1, rangeToolsYSalesIndex = -1;
        public int RangeToolsXSalesIndex { get => rangeToolsXSalesIndex; private set => rangeToolsXSalesIndex = value; }
        public int RangeToolsYSalesIndex { get => rangeToolsYSalesIndex; private set => rangeToolsYSalesIndex = value; }

        public void CalculateRangeToolsXSalesIndex() => RangeToolsXSalesIndex = SalesIndexOf(rangeToolsXSalesMeasure, rangeToolsXSalesOutletSelectedIndex, rangeToolsXSalesDurationIndex, rangeToolsXSalesYearIndex);
        public void CalculateRangeToolsYSalesIndex() => RangeToolsYSalesIndex = SalesIndexOf(rangeToolsYSalesMeasure, rangeToolsYSalesOutletSelectedIndex, rangeToolsYSalesDurationIndex, rangeToolsYSalesYearIndex);

        private int SalesIndexOf(MeasureObj measure, int outlet, int duration, int year) {
            int m = measure == null ? 0 : Math.Max(0, Measures.IndexOf(measure));
            return Measures.Count * (4 * Math.Max(0, outlet) + 2 * duration + year) + m;
        }

        /// <summary>The planograms the range tools read: the filtered ones, and the comparison plans.</summary>
        public List<PlanogramObj> RangeToolsMainPlans => FilteredPlans();
        public List<PlanogramObj> RangeToolsComparePlans => ComparisonPlan == null ? new List<PlanogramObj>() : new List<PlanogramObj> { ComparisonPlan };

        /// <summary>Redraws the planograms' labels.</summary>
        public void ReLabel() {
            foreach (PlanogramObj pln in Planograms) { pln.ReLabel(); pln.ReDraw(); }
        }

        /// <summary>Deselects the objects that are no longer on their planograms, and the products no longer in the document.</summary>
        public void DeSelectRemoved() {
            foreach (PlanogramObj pln in Planograms) {
                foreach (PhysicalObj obj in pln.SelectedObjects.ToList()) {
                    bool present = obj switch {
                        BayObj b => pln.Bays.Contains(b),
                        FittingObj f => pln.Fittings.Contains(f),
                        PositionObj p => p.Fitting != null && pln.Fittings.Contains(p.Fitting) && p.Fitting.Positions.Contains(p),
                        PointOfSaleObj s => pln.PointsOfSale.Contains(s),
                        _ => true
                    };
                    if (!present) pln.DeSelectObject(obj, false);
                }
            }
        }

        #endregion

        #region product libraries

        /// <summary>Reads every product of the library into the document: those with a known key are updated, the others added.</summary>
        public void ProductLibraryGetAll(ProductLibraryInterfaceObj library) => ReadLibrary(library, null, true);

        /// <summary>Updates the document's products from the library (no new products are added).</summary>
        public void ProductLibraryUpdate(ProductLibraryInterfaceObj library) => ReadLibrary(library, null, false);

        /// <summary>The library's products with the given IDs, read into the document.</summary>
        public List<ProductObj> ProductLibraryGetProducts(ProductLibraryInterfaceObj library, IEnumerable<string> ids) => ReadLibrary(library, ids?.ToHashSet(), true);

        private List<ProductObj> ReadLibrary(ProductLibraryInterfaceObj library, HashSet<string> only, bool addNew) {
            List<ProductObj> touched = new List<ProductObj>();
            if (library == null) return touched;
            DataTable table = library.ProductTable();
            if (table == null) return touched;
            string key = library.KeyCode();
            int keyIndex = library.KeyColumnIndex(table);
            if (keyIndex < 0) return touched;
            // ID changes made in the library are offered first, so the rows then find their products under the new IDs.
            library.ManageIDChanges(Products);
            List<Tuple<PropertyInfo, string, int>> sequence = library.UpdateSequence(table);
            var actions = new List<Tuple<ProductObj, string, List<Tuple<PropertyInfo, string, int, object, object>>>>();
            foreach (DataRow row in table.Rows) {
                string id = row[keyIndex]?.ToString();
                if (string.IsNullOrEmpty(id) || (only != null && !only.Contains(id))) continue;
                ProductObj pr = Products.FirstOrDefault(p => library.KeyCodeValue(p, key) == id);
                bool isNew = pr == null;
                if (isNew) {
                    if (!addNew) continue;
                    pr = new ProductObj(this);
                    while (pr.Classifications.Count < ClassificationHeadings.Count) pr.Classifications.Add(string.Empty);
                }
                // The library's reader sets the row's values and gives each change: the property, its name, the classification's place, the old and the new value.
                List<Tuple<PropertyInfo, string, int, object, object>> edits = library.ReadDataRow(row, pr, sequence);
                if (isNew) actions.Add(new(pr, "Add Product", edits));
                else if (edits.Count > 0) actions.Add(new(pr, "Edit Product", edits));
                touched.Add(pr);
            }
            if (actions.Count > 0) AddAndDo(new DoingObj(this) { doingAction = "Product Library Import", referenceObject1 = actions });
            return touched;
        }

        /// <summary>Sends every product to the library.</summary>
        public void ProductLibrarySendAll(ProductLibraryInterfaceObj library) => ProductLibraryExportProducts(library, Products.ToList());

        /// <summary>Sends the given products to the library; the count sent.</summary>
        public int ProductLibraryExportProducts(ProductLibraryInterfaceObj library, List<ProductObj> products) {
            if (library == null || products == null || products.Count == 0) return 0;
            library.ExportToLibrary(library.ProductTable(), products, null);
            return products.Count;
        }

        private HashSet<string> LibraryKeys(ProductLibraryInterfaceObj library) {
            DataTable table = library.ProductTable();
            int keyIndex = library.KeyColumnIndex(table);
            if (keyIndex < 0) return new HashSet<string>();
            return table.Rows.Cast<DataRow>().Select(r => r[keyIndex]?.ToString()).Where(s => !string.IsNullOrEmpty(s)).ToHashSet();
        }

        /// <summary>Sends the products the library doesn't have; the count sent.</summary>
        public int ProductLibraryExportNew(ProductLibraryInterfaceObj library) {
            if (library == null) return 0;
            HashSet<string> keys = LibraryKeys(library);
            string key = library.KeyCode();
            return ProductLibraryExportProducts(library, Products.Where(p => !keys.Contains(library.KeyCodeValue(p, key))).ToList());
        }

        /// <summary>Sends the new products and those edited since they were read; the count sent.</summary>
        public int ProductLibraryExportNewEdit(ProductLibraryInterfaceObj library) {
            if (library == null) return 0;
            HashSet<string> keys = LibraryKeys(library);
            string key = library.KeyCode();
            HashSet<ProductObj> edited = productEdits.Where(e => e.Item2 == "Edit" && e.Item3 > e.Item1.libraryTime).Select(e => e.Item1).ToHashSet();
            return ProductLibraryExportProducts(library, Products.Where(p => !keys.Contains(library.KeyCodeValue(p, key)) || edited.Contains(p)).ToList());
        }

        /// <summary>Sends the products the library already has; the count sent.</summary>
        public int ProductLibraryExportCommon(ProductLibraryInterfaceObj library) {
            if (library == null) return 0;
            HashSet<string> keys = LibraryKeys(library);
            string key = library.KeyCode();
            return ProductLibraryExportProducts(library, Products.Where(p => keys.Contains(library.KeyCodeValue(p, key))).ToList());
        }

        #endregion

        /// <summary>Writes the document's planograms to PSA files, one per planogram, in a folder the user picks.</summary>
        public void ExportPSA() {
            SaveFileDialog sfd = new SaveFileDialog { Filter = "PSA|*.psa", DefaultExt = "psa", AddExtension = true, FileName = Name };
            if (sfd.ShowDialog() != true) return;
            string folder = Path.GetDirectoryName(sfd.FileName);
            // Each planogram through the PSA writer that the reader reads back.
            foreach (PlanogramObj pln in FilteredPlans())
                pln.ExportPSA(Path.Combine(folder, string.Concat((pln.Name ?? "Planogram").Split(Path.GetInvalidFileNameChars())) + ".psa"));
        }
    }
}
