/*
 * Builds the window's application object, opens any files passed at start-up, and drives a
 * substitutes tab with three bound collections: product rows, group or circle rows, and detail
 * rows for one selected product. RefreshSubstitutesTab rebuilds the product or group list from
 * SubstitutionMeasures.For on the selected planogram, sorts product rows by the clicked header
 * key, and subscribes to each shown product's PropertyChanged. RefreshSubstitutesDetails fills the
 * details panel with the product's outgoing substitutes and the products that list it. Selection
 * changes on watched products are merged into one background dispatcher pass. The sort key and
 * direction, the remembered selected product, the watched-product list and two guard flags are
 * shared across these handlers.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using TextBox = System.Windows.Controls.TextBox;
using Wpc = System.Windows.Controls;
using LiveChartsCore.SkiaSharpView.WPF;
using SkiaSharp;
using System.Diagnostics;
using Microsoft.Graph;
using Microsoft.Data.Sqlite;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {


        /// <summary>
        /// The window's application object; it is also the DataContext, so XAML bindings resolve
        /// against it.
        /// </summary>
        public AppObj SpannerApp { get; set; }
        /// <summary>
        /// Static copy of the same object, set in the constructor; each new window overwrites it.
        /// </summary>
        public static AppObj SharedApp { get; set; }

        /// <summary>
        /// Builds the app object before opening files, because OpenDocument is called on it. Any
        /// exception, including one from a single file, stops the remaining files, writes a log and
        /// closes the window.
        /// </summary>
        public MainWindow(string[] files)
        {

            InitializeComponent();

            try
            {
                // The MSIX settings bridge runs before the upgrade check below.
                if (AppEnvironment.IsRunningAsMsix)
                {
                    MsixSettingsMigrator.BridgeMsiToMsix();
                }
                // ApplicationSettingsBase.Upgrade copies values from a previous settings version.
                // The flag is cleared and saved so later starts skip the copy.
                if (Spanner2.Properties.Settings.Default.UpgradeRequired)
                {
                    Spanner2.Properties.Settings.Default.Upgrade();
                    Spanner2.Properties.Settings.Default.UpgradeRequired = false;
                    Spanner2.Properties.Settings.Default.Save();
                }
                SpannerApp = new(this);
                SharedApp = SpannerApp;
                DataContext = SpannerApp;
                dragable = false;
                suspend = false;

                foreach (var file in files)
                {
                    SpannerApp.OpenDocument(file);
                };
            }
            catch (Exception e1)
            {
                // The log is overwritten on each failure and holds only the message and stack
                // trace of the caught exception.
                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Spanner\spanner error.log", e1.Message + "\r\n" + e1.StackTrace);
                Close();
            }

        }


        /// <summary>
        /// Source for the product list; it is cleared and refilled on every RefreshSubstitutesTab.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<SubstituteProductRow> SubstituteProductRows { get; } = new System.Collections.ObjectModel.ObservableCollection<SubstituteProductRow>();
        /// <summary>
        /// Source for the group or circle list; it is filled only when the view is not the product
        /// view.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<SubstituteGroupRow> SubstituteGroupRows { get; } = new System.Collections.ObjectModel.ObservableCollection<SubstituteGroupRow>();
        /// <summary>
        /// Source for the details panel; RefreshSubstitutesDetails clears it and refills it.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<SubstituteDetailRow> SubstituteDetailRows { get; } = new System.Collections.ObjectModel.ObservableCollection<SubstituteDetailRow>();

        /// <summary>
        /// Matches the Tag of a sort header; "Sales" has no case of its own in the switch and falls
        /// through to the default sales ordering.
        /// </summary>
        private string substitutesSort = "Sales";
        private bool substitutesSortDescending = true;

        /// <summary>
        /// Handlers from the previous fill are detached before the rows are cleared, so products
        /// that drop out of the list stop triggering detail refreshes. With no document, the lists
        /// stay empty and the coverage text and details are left unchanged.
        /// </summary>
        public void RefreshSubstitutesTab()
        {
            try
            {
                UnwatchSubstitutesProducts();
                SubstituteProductRows.Clear();
                SubstituteGroupRows.Clear();

                var doc = SpannerApp.SelectedDocument;
                if (doc == null) return;

                // SelectedIndex is set inside this flag so
                // ComboBox_SubstitutesScope_SelectionChanged ignores the change and records no
                // scope action.
                substitutesSuppressScope = true;
                if (ComboBox_SubstitutesScope!.ItemsSource == null)
                {
                    // The items are built once, in enum value order, so casting the scope to int
                    // gives the matching SelectedIndex. This holds only while RangeScope values
                    // run from 0 without gaps.
                    ComboBox_SubstitutesScope.ItemsSource = Enum.GetValues<RangeScope>()
                        .Select(scope => new StringStringObj(SubstitutionMeasures.ScopeDisplay(scope), scope.ToString()))
                        .ToList();
                }
                ComboBox_SubstitutesScope.SelectedIndex = (int)doc.SubstitutionRangeScope;
                substitutesSuppressScope = false;

                var planogram = doc.SelectedPlanogram;
                // A null result covers two cases: there is no planogram, or For returned null.
                var result = planogram == null ? null : SubstitutionMeasures.For(planogram);

                // salesIndex is not range-checked here; the tooltip code checks it against
                // Columns.Dimensions before use.
                var (salesIndex, format, salesHeader) = SubstitutesSalesColumn(doc);
                TextBlock_SubstitutesSalesHeader.Text = salesHeader;
                TextBlock_SubstitutesGroupSalesHeader.Text = salesHeader;

                // The "No Planogram" text is shown only when the planogram is missing; a null
                // result with a planogram clears the text. Passing null hides the details panel.
                if (result == null)
                {
                    TextBlock_SubstitutesCoverage.Text =
                    planogram == null ? SpannerLanguage.No + " " + SpannerLanguage.Planogram : string.Empty;
                    RefreshSubstitutesDetails(doc, null);
                    return;
                }

                string scope = SubstitutionMeasures.ScopeDisplay(doc.SubstitutionRangeScope);

                // Out-of-range products appear only if they have data. Coverage counts in-range
                // products only.
                var shown = result.Products.Values.Where(m => m.InRange || m.HasData).ToList();
                var inRange = shown.Where(m => m.InRange).ToList();
                // Worked example: 4 in-range products, 3 with data, Ups summing to 200 and Upt
                // summing to 150 gives "3 / 4 … (75%)". The percentage is omitted when the Ups
                // total is zero.
                int inRangeWithData = inRange.Count(m => m.HasData);
                double totalUps = inRange.Sum(m => m.Ups);
                double totalUpt = inRange.Where(m => m.HasData).Sum(m => m.Upt);
                int index = result.Signature.SubstituteIndex;
                // Counts distinct non-empty IDs, at the signature's substitute index, that matched
                // no product across every document product. A product whose substitute list is
                // shorter than the index contributes nothing.
                int unmatched = doc.Products.SelectMany(pr => pr.Substitutes != null && index >= 0 && index < pr.Substitutes.Count ? pr.Substitutes[index].Substitutes : Enumerable.Empty<SubstitutionObj.SubstitutionValueObj>()).Where(sv => sv.Product == null && !string.IsNullOrEmpty(sv.ID)).Select(sv => sv.ID).Distinct().Count();

                // fr: Couverture des données + substituts non appariés. ar: تغطية البيانات + البدائل غير المطابقة.
                TextBlock_SubstitutesCoverage.Text =
                $"{SpannerLanguage.Substitution} {SpannerLanguage.Data} : {inRangeWithData} / {inRange.Count} {SpannerLanguage.Products} {SpannerLanguage.On} {scope}" +
                (totalUps > 0 ? $" ({totalUpt / totalUps:P0})" : string.Empty) +
                (unmatched > 0 ? $"  ·  {SpannerLanguage.Unmatched} {SpannerLanguage.Substitutes} : {unmatched}" : string.Empty);

                // fr: Vue produits | groupes | cercles — ar: عرض منتجات | مجموعات | دوائر.
                bool products = SubstitutesView == 0;
                // View 0 shows the product header and list; any other view shows the group header
                // and list instead.
                Grid_SubstitutesProductHeader.Visibility = products ? Visibility.Visible : Visibility.Collapsed;
                ItemsControl_SubstitutesProducts.Visibility = products ? Visibility.Visible : Visibility.Collapsed;
                Grid_SubstitutesGroupHeader.Visibility = products ? Visibility.Collapsed : Visibility.Visible;
                ItemsControl_SubstitutesGroups.Visibility = products ? Visibility.Collapsed : Visibility.Visible;

                if (products)
                {
                    // The Select is lazy, so the rows are built when the ordering is enumerated.
                    // CostIfRemoved is NaN for out-of-range products and Cover is NaN without
                    // data, so those cells stay distinguishable.
                    var productRows = shown.Select(m => new SubstituteProductRow
                    {
                        Product = m.Product,
                        Measures = m,
                        Name = m.Product.Name,
                        Sales = SalesOf(m.Product, salesIndex),
                        CircleText = m.Circle?.Name ?? string.Empty,
                        SalesPlanogramText = m.HasData ? m.Upt.ToString("#,##0.##") : SpannerLanguage.No,
                        DemandText = m.Demand.ToString("#,##0.##"),
                        SubstitutesText =
                            m.InRange ? $"{m.SubstitutesInRange} / {m.Substitutes}" + (m.UnmatchedSubstitutes > 0 ? $" ({SpannerLanguage.Unmatched} {m.UnmatchedSubstitutes})" : string.Empty) : $"{m.Substitutes}",
                        SubstituteOfText =
                            m.InRange ? $"{m.SubstituteOfInRange} / {m.SubstituteOf}" : $"{m.SubstituteOf}",
                        ValueIfListed =
                            Columns.Value(m, salesIndex, format),
                        CostIfRemoved =
                            m.InRange ? Columns.Cost(m, salesIndex, format) : double.NaN,
                        Index = double.IsFinite(m.Index) ? m.Index.ToString("N2") : string.Empty,
                        ImpactIndex = m.InRange ? $"{SpannerLanguage.Contribution} {m.ContributionIndex:N2}" : $"{SpannerLanguage.Impact} {m.ImpactIndex:N2}",
                        Cover = m.HasData ? m.Cover : double.NaN,
                        Redundancy = m.Redundancy,
                        ToolTipText = ProductToolTip(m, salesIndex >= 0 && salesIndex < Columns.Dimensions.Count ? Columns.Dimensions[salesIndex].Value.TryGetValue(m.Product, out var s) ? s : 0 : 0, Columns.Formatter(format))
                    });
                    // fr: Tri par la clé choisie (Name / Substitutes / SubstituteOf / ValueIfListed / CostIfRemoved / Index / Impact / Cover / Redundancy / Sales). Desc par défaut; Name ascendant. ar: فرز حسب المفتاح المختار
                    IEnumerable<SubstituteProductRow> ordered = substitutesSort switch
                    {
                        "Name" => Order(productRows, r => r.Name),
                        "Substitutes" => Order(productRows, r => r.Measures.SubstitutesInRange * 100000d + r.Measures.Substitutes),
                        "SubstituteOf" => Order(productRows, r => r.Measures.SubstituteOfInRange * 100000d + r.Measures.SubstituteOf),
                        "ValueIfListed" => Order(productRows, r => r.ValueIfListed),
                        "CostIfRemoved" => Order(productRows, r => double.IsFinite(r.CostIfRemoved) ? r.CostIfRemoved : double.MinValue),
                        "Index" => Order(productRows, r => r.Measures.Index),
                        "Impact" => Order(productRows, r => r.Measures.ImpactIndex),
                        "Cover" => Order(productRows, r => r.Measures.HasData ? r.Measures.Cover : -1),
                        "Redundancy" => Order(productRows, r => double.IsFinite(r.Measures.Redundancy) ? r.Measures.Redundancy : -1),
                        _ => Order(productRows, r => r.Sales),
                    };
                    // The ordering runs once here. The rows are then added and their products
                    // watched in that same order.
                    productRows = ordered;
                    foreach (var row in productRows) SubstituteProductRows.Add(row);
                    // Only products that are shown get a handler, so selection changes elsewhere
                    // do not queue detail refreshes.
                    WatchSubstitutesProducts(SubstituteProductRows.Select(r => r.Product));
                }
                else
                {
                    // View 1 lists result.Groups; any other non-zero view lists result.Circles.
                    var groups = SubstitutesView == 1 ? result.Groups : result.Circles;
                    // The share denominator includes shown out-of-range products. Example: a group
                    // with Upt 40 out of 160 reads "25%". Products that For does not find count as
                    // 0.
                    double productsUpt = shown.Sum(m => m.Upt);
                    foreach (var g in groups)
                    {
                        double gUpt = g.Products.Sum(pr => result.For(pr)?.Upt ?? 0);
                        // A non-finite space share leaves the cell blank instead of showing NaN.
                        double space = SubstitutionMeasures.SpaceShare(planogram, g);
                        SubstituteGroupRows.Add(new SubstituteGroupRow
                        {
                            Name = g.Name,
                            InRangeText = $"{g.InRange}/{g.Products.Count}",
                            SalesShareText = productsUpt > 0 ? (gUpt / productsUpt).ToString("P0") : string.Empty,
                            SpaceShareText = double.IsFinite(space) ? space.ToString("P0") : string.Empty,
                            CoverText = $"{g.SatisfactionWithinGroup:P0} ({g.Satisfaction:P0})",
                            RedundancyText = double.IsFinite(g.Redundancy) ? g.Redundancy.ToString("P0") : string.Empty,
                            ToolTipText = string.Join("\n", g.Products.Take(25).Select(pr => pr.Name)) + (g.Products.Count > 25 ? $"\n… +{g.Products.Count - 25}" : string.Empty),
                        });
                    }
                }

                // Picks the selection before the details refresh, so the panel follows the current
                // selection after a rebuild.
                substitutesSelectedProduct = SelectedListedProduct(doc);
                RefreshSubstitutesDetails(doc, result);
            }
            catch (Exception e)
            {
                SpannerApp.ProcessError(e);
            }
        }

        /// <summary>
        /// Direction comes from the shared flag, so one header click sets the order for every key.
        /// </summary>
        private IEnumerable<SubstituteProductRow> Order<T>(IEnumerable<SubstituteProductRow> rows, Func<SubstituteProductRow, T> key) =>
            substitutesSortDescending ? rows.OrderByDescending(key) : rows.OrderBy(key);

        /// <summary>
        /// A product without data gets one line stating that its contribution index is 1. Otherwise
        /// `sales` is turned into incremental or impact sales by the measures and formatted with
        /// the column formatter.
        /// </summary>
        private static string ProductToolTip(ProductSubstitutionMeasures m, double sales, Func<double, string> value)
        {
            if (!m.HasData) return $"{SpannerLanguage.No} {SpannerLanguage.Substitution} {SpannerLanguage.Data} : {SpannerLanguage.Contribution} {SpannerLanguage.Index} = 1";
            var lines = new List<string>();
            lines.Add($"{SpannerLanguage.Substitutes} = {m.SubstitutesInRange} / {m.Substitutes}" + (m.UnmatchedSubstitutes > 0 ? $"  ({SpannerLanguage.Unmatched} {m.UnmatchedSubstitutes})" : string.Empty));
            lines.Add($"{SpannerLanguage.Substitute} {SpannerLanguage.of} {SpannerLanguage.Products} = {m.SubstituteOfInRange} / {m.SubstituteOf}");
            // In-range products show what they contribute; out-of-range products show the impact
            // if added. A removal-impact line is added only for in-range products.
            lines.Add(m.InRange ? $"{SpannerLanguage.Contribution} {SpannerLanguage.Index} = {m.ContributionIndex:N2} ({value(m.IncrementalSales(sales))})" : $"{SpannerLanguage.Impact} {SpannerLanguage._if} {SpannerLanguage.Added} = {m.ImpactIndex:N2} ({value(m.ImpactSales(sales))})");
            if (m.InRange) lines.Add($"{SpannerLanguage.Removal} {SpannerLanguage.Impact} = {m.ImpactIndex:N2} ({value(m.ImpactSales(sales))})");
            lines.Add($"{SpannerLanguage.Removal} {SpannerLanguage.Cover} = {m.Cover:P1}");
            if (m.Circle != null) lines.Add(m.Circle.Name + (double.IsFinite(m.CircleMembership) ? $" ({m.CircleMembership:P0})" : string.Empty));
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Keeps the remembered product while it is still selected and belongs to this document.
        /// Otherwise it takes the first selected product in row order, or null if none is selected.
        /// </summary>
        private ProductObj? SelectedListedProduct(DocumentObj doc)
        {
            if (substitutesSelectedProduct is { SelectedInList: true } && ReferenceEquals(substitutesSelectedProduct.Doc, doc)) return substitutesSelectedProduct;
            return SubstituteProductRows.Select(r => r.Product).FirstOrDefault(pr => pr.SelectedInList);
        }

        /// <summary>
        /// Holds every product that has the handler attached, so UnwatchSubstitutesProducts can
        /// detach exactly those products.
        /// </summary>
        private readonly List<ProductObj> substitutesWatchedProducts = new();

        private void WatchSubstitutesProducts(IEnumerable<ProductObj> products)
        {
            foreach (var pr in products)
            {
                pr.PropertyChanged += SubstitutesProduct_PropertyChanged;
                substitutesWatchedProducts.Add(pr);
            }
        }

        private void UnwatchSubstitutesProducts()
        {
            // Every handler is removed before the list is cleared; clearing first would leave the
            // handlers attached.
            foreach (var pr in substitutesWatchedProducts) pr.PropertyChanged -= SubstitutesProduct_PropertyChanged;
            substitutesWatchedProducts.Clear();
        }

        private void SubstitutesProduct_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Reacts only to SelectedInList changes while the tab is visible. The queued flag
            // keeps a burst of changes from scheduling more than one dispatcher pass.
            if (e.PropertyName != nameof(ProductObj.SelectedInList) || substitutesDetailsQueued || !Grid_Substitutes.IsVisible) return;
            substitutesDetailsQueued = true;
            // fr: Déselection en rafale : on rafraîchit la sélection une fois, pas pour chacune. ar: إلغاء التحديد دفعة واحدة، نُنعش التحديد مرة واحدة وليس لكل واحدة.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is reset before the work runs, so a selection change made during this
                // pass can queue another one.
                substitutesDetailsQueued = false;
                try
                {
                    var doc = SpannerApp.SelectedDocument;
                    if (doc == null) return;
                    var product = SelectedListedProduct(doc);
                    // Skips the rebuild when the selection is unchanged and the panel is already
                    // showing.
                    if (ReferenceEquals(product, substitutesSelectedProduct) && Border_SubstitutesDetails.Visibility == Visibility.Visible) return;
                    substitutesSelectedProduct = product;
                    var planogram = doc.SelectedPlanogram;
                    RefreshSubstitutesDetails(doc, planogram == null ? null : SubstitutionMeasures.For(planogram));
                }
                catch (Exception ex)
                {
                    SpannerApp.ProcessError(ex);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// The panel is hidden when there is no result or the remembered product is not among the
        /// result's products.
        /// </summary>
        private void RefreshSubstitutesDetails(DocumentObj doc, SubstitutionMeasuresResult? result)
        {
            SubstituteDetailRows.Clear();
            var m = result?.For(substitutesSelectedProduct);
            if (m == null) { Border_SubstitutesDetails.Visibility = Visibility.Collapsed; return; }
            Border_SubstitutesDetails.Visibility = Visibility.Visible;
TextBlock_SubstitutesDetailsTitle.Text = m.Product.Name + (m.Circle != null ? "  ·  " + m.Circle.Name + (double.IsFinite(m.CircleMembership) ? $" ({m.CircleMembership:P0})" : string.Empty) : string.Empty);
            // The substitute index and range both come from the result's signature, so the details
            // use the same data slice as the list.
            int index = result!.Signature.SubstituteIndex;
            var range = result.Signature.Range;
            // Null when the product has no substitute list or the list is shorter than the index;
            // the outgoing section is then skipped.
            var subsValue = m.Product.Substitutes != null && index >= 0 && index < m.Product.Substitutes.Count ? m.Product.Substitutes[index] : null;

            // Colours encode range membership: null (unmatched or lost) is grey on transparent,
            // true is mint, false is rose.
            SubstituteDetailRow Row(string name, double share, bool? inRange) => new()
            {
                Name = name,
                ShareText = share.ToString("P1"),
                Foreground = inRange == null ? "Gray" : "Black",
                Background = inRange == null ? "Transparent" : inRange == true ? "MintCream" : "MistyRose",
            };

            // Requiring positive demand keeps the share division from dividing by zero.
            if (subsValue != null && m.Demand > 0)
            {
                // fr: Substitutes classés par demande transférée (transferredDemand) ; dans la gamme si son produit y est. ar: مرتبة حسب الطلب المحوّل
                SubstituteDetailRows.Add(new SubstituteDetailRow { Name = "→ " + SpannerLanguage.Substitutes, Foreground = "White", Background = "#102030" });
                // Only finite, positive transfers are listed, largest first. Example: a transfer
                // of 30 against a demand of 120 shows as 25.0%.
                foreach (var sv in subsValue.Substitutes.Where(sv => double.IsFinite(sv.transferredDemand) && sv.transferredDemand > 0).OrderByDescending(sv => sv.transferredDemand))
                {
                    // A product that lists itself as a substitute is skipped.
                    if (ReferenceEquals(sv.Product, m.Product)) continue;
                    SubstituteDetailRows.Add(sv.Product == null ? Row(sv.ID + " (" + SpannerLanguage.Unmatched + ")", sv.transferredDemand / m.Demand, null) : Row(sv.Product.Name, sv.transferredDemand / m.Demand, range.Contains(sv.Product)));
                    // fr: Unmatched substitutes — id recognised by no product (ar: غير مرتبطين)
                }
                // Lost demand is shown as its own share of the same demand total.
                if (m.LostDemand > 0) SubstituteDetailRows.Add(Row(SpannerLanguage.Lost + " " + SpannerLanguage.Demand, m.LostDemand / m.Demand, null));
            }

            // Incoming shares: for each other product with a finite, positive total demand, the
            // transfers to this product are summed and divided by that total. Example: 12 of 48
            // gives 25%.
            var substituteOf = doc.Products
                .Select(pr => (Product: pr, Subs: pr.Substitutes != null && index >= 0 && index < pr.Substitutes.Count ? pr.Substitutes[index] : null))
                .Where(t => !ReferenceEquals(t.Product, m.Product) && t.Subs != null && double.IsFinite(t.Subs.totalDemand) && t.Subs.totalDemand > 0)
                .Select(t => (t.Product, Share: t.Subs.Substitutes.Where(sv => ReferenceEquals(sv.Product, m.Product) && double.IsFinite(sv.transferredDemand) && sv.transferredDemand > 0).Sum(sv => sv.transferredDemand) / t.Subs.totalDemand))
                .Where(t => t.Share > 0).OrderByDescending(t => t.Share).ToList();
            if (substituteOf.Count > 0)
            {
                SubstituteDetailRows.Add(new SubstituteDetailRow { Name = "← " + SpannerLanguage.Substitute + " " + SpannerLanguage.of, Foreground = "White", Background = "#102030" });
                foreach (var (product, share) in substituteOf) SubstituteDetailRows.Add(Row(product.Name, share, range.Contains(product)));
            }
        }

        /// <summary>
        /// Ctrl-click on a selected row deselects it. Any other click calls SelectProduct, with the
        /// second argument true when Ctrl is not held. A double click also opens the product
        /// editor.
        /// </summary>
        private void Grid_SubstitutesProduct_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var doc = SpannerApp.SelectedDocument;
                if (doc == null) return;
                if (sender is not FrameworkElement fe || fe.DataContext is not SubstituteProductRow row) return;
                bool withKey = Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl);
                if (withKey && row.Product.SelectedInList) doc.DeSelectProduct(row.Product);
                else doc.SelectProduct(row.Product, !withKey);
                // After a deselect, the details fall back to another selected shown product, if
                // there is one.
                substitutesSelectedProduct = row.Product.SelectedInList ? row.Product : SelectedListedProduct(doc);
                var planogram = doc.SelectedPlanogram;
                RefreshSubstitutesDetails(doc, planogram == null ? null : SubstitutionMeasures.For(planogram));
                if (e.ClickCount > 1) doc.EditProduct(row.Product);
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Only left clicks count. Clicking the current key flips the direction; a new key starts
        /// descending, except Name, which starts ascending.
        /// </summary>
        private void TextBlock_SubstitutesSort_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton != MouseButton.Left) return;
                if (sender is not FrameworkElement fe || fe.Tag is not string key) return;
                if (substitutesSort == key) substitutesSortDescending ^= true;
                else { substitutesSort = key; substitutesSortDescending = key != "Name"; }
                RefreshSubstitutesTab();
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// A change to the same scope records nothing. Otherwise a DoingObj with the old scope in
        /// index1 and the new scope in index2 is passed to AddAndDo.
        /// </summary>
        private void ComboBox_SubstitutesScope_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                var doc = SpannerApp?.SelectedDocument;
                if (substitutesSuppressScope || doc == null || ComboBox_SubstitutesScope.SelectedIndex < 0) return;
                // Casting the index back to RangeScope relies on the same contiguous enum order
                // used when the items were built.
                var scope = (RangeScope)ComboBox_SubstitutesScope.SelectedIndex;
                if (scope != doc.SubstitutionRangeScope) doc.AddAndDo(new DoingObj(doc) { doingAction = "Change Substitution Range Scope", targetObject = doc, index1 = (int)doc.SubstitutionRangeScope, index2 = (int)scope });
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// The Grid_Substitutes null check matters because WPF can raise SelectionChanged while
        /// InitializeComponent is still assigning fields.
        /// </summary>
        private void ComboBox_SubstitutesView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try { if (Grid_Substitutes != null && Grid_Substitutes.IsVisible) RefreshSubstitutesTab(); }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }
    }
}
