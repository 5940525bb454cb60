using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Spanner2
{
public partial class RangeTools : Window
    {
        /// <summary>
        /// Source of the selected document, assortment lists and product matrices, and the receiver
        /// of every caught exception; the constructor assumes it is not null.
        /// </summary>
        public AppObj SpannerApp { get; set; }
        /// <summary>
        /// Cell behind the product popup, created when a matrix cell or product group is clicked
        /// and refreshed by column edits while it exists. Closing the popup clears the item sources
        /// but keeps this object, so later column edits still call its Update.
        /// </summary>
        AssortmentCellObj popCell;
        /// <summary>
        /// Built from the window's font in the constructor and used in UpdateScatter to measure how
        /// wide each product name label is.
        /// </summary>
        Typeface typeface;
        /// <summary>
        /// Overlay mode for the scatter: 0 weighted means, 1 an exponential fit, 2 or more a
        /// three-parameter curve; a negative value hides the overlay. The constructor writes this
        /// field directly so that no Update runs before the window is shown.
        /// </summary>
        public int quadrantIndex;
        /// <summary>
        /// Product scope of the name-sorted product view: 0 shows every product passing the product
        /// and name filters, any other value also requires a position on a planogram that passes
        /// the planogram filter.
        /// </summary>
        int maxtrix1ProdScopeIndex;
        /// <summary>
        /// Words of the name filter; never null, starts as an empty array and is replaced whole by
        /// the ProductNameFilter setter.
        /// </summary>
        string[] productNameParts;
        /// <summary>
        /// Rebuilt from PlanogramPositionMeasureNames on every read, so each read returns a new
        /// list.
        /// </summary>
        public List<string> PlanogramPositionMeasures => PlanogramPositionMeasureNames();

        /// <summary>
        /// Builds nine localised labels by joining SpannerLanguage words with single spaces, always
        /// in the same order; each call returns a new list.
        /// </summary>
        public static List<string> PlanogramPositionMeasureNames()
        {
            {
                var output = new List<string>();
                output.Add(SpannerLanguage.Number + " " + SpannerLanguage.of + " " + SpannerLanguage.Planograms);
                output.Add(SpannerLanguage.Number + " " + SpannerLanguage.of + " " + SpannerLanguage.Positions);
                output.Add(SpannerLanguage.Sum + " " + SpannerLanguage.of + " " + SpannerLanguage.Planogram + " " + SpannerLanguage.Stores);
                output.Add(SpannerLanguage.Sum + " " + SpannerLanguage.of + " " + SpannerLanguage.Planogram + " " + SpannerLanguage.Weighting);
                output.Add(SpannerLanguage.Sum + " " + SpannerLanguage.of + " " + SpannerLanguage.Position + " " + SpannerLanguage.Facings);
                output.Add(SpannerLanguage.Sum + " " + SpannerLanguage.of + " " + SpannerLanguage.Linear + " " + SpannerLanguage.Space);
                output.Add(SpannerLanguage.Sum + " " + SpannerLanguage.of + " " + SpannerLanguage.Area + " " + SpannerLanguage.Space);
                output.Add(SpannerLanguage.Sum + " " + SpannerLanguage.of + " " + SpannerLanguage.Cubic + " " + SpannerLanguage.Space);
                output.Add(SpannerLanguage.Planogram + " " + SpannerLanguage.Litres + " " + SpannerLanguage.of + " " + SpannerLanguage.Movement);

                return output;
            }
        }
        /// <summary>
        /// Setting this re-runs Update, so the overlay is recomputed at once when the scatter tab
        /// is showing; the setter neither checks the range nor skips an unchanged value.
        /// </summary>
        public int QuadrantIndex
        {
            get
            {
                return quadrantIndex;

            }
            set
            {
                quadrantIndex = value;

                Update();
            }
        }
        /// <summary>
        /// The name-sorted view's filter reads the backing field, so the setter stores the value
        /// first and then refreshes that view. A missing resource or view is skipped, and any
        /// exception is swallowed without reporting.
        /// </summary>
        public int Maxtrix1ProdScopeIndex
        {
            get
            {
                return maxtrix1ProdScopeIndex;
            }
            set
            {
                maxtrix1ProdScopeIndex = value;
                try
                {
                    var rsrc = Resources["SelectedDocumentProductsSortedName"];
                    if (rsrc != null)
                    {
                        CollectionViewSource cvs = rsrc as CollectionViewSource;
                        if (cvs != null && cvs.View != null)
                        {
                            cvs.View.Refresh();
                        }
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Kept as words rather than as the typed text; the getter rejoins them with single spaces,
        /// so the text round-trips unchanged.
        /// </summary>
        public string ProductNameFilter
        {
            get
            {
                return string.Join(" ", productNameParts);
            }
            set
            {
                // Splits on single spaces, so repeated spaces give empty words, which
                // ProductNameFilterCheck ignores. Example: "red  wine" gives "red", "" and "wine",
                // and a product then needs both red and wine in its name, ignoring case.
                if (string.IsNullOrEmpty(value))
                {
                    productNameParts = new string[] { };
                }
                else
                {
                    productNameParts = value.Split(" ");
                }
                
                try
                {
                    // Pushes the rejoined text back into the text box, then refreshes the view
                    // whose filter calls ProductNameFilterCheck; failures here are swallowed.
                    var bindingExpression = TextBox_ProductNameFilter.GetBindingExpression(TextBox.TextProperty);
                    if (bindingExpression != null)
                    { bindingExpression.UpdateTarget(); }

                    var rsrc = Resources["SelectedDocumentProductsSortedName"];
                    if (rsrc != null)
                    {
                        CollectionViewSource cvs = rsrc as CollectionViewSource;
                        if (cvs != null && cvs.View != null)
                        {
                            cvs.View.Refresh();
                        }
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Needs a non-null app. Chooses default selections on the app and on the selected document
        /// before DataContext is set, so the first binding pass already sees them.
        /// </summary>
        public RangeTools(AppObj app)
        {
            InitializeComponent();
            // Set before anything can read it; the getter and ProductNameFilterCheck both assume a
            // non-null array.
            productNameParts = new string[] { };

            SpannerApp = app;
            // Backing field rather than the property, so no Update runs against controls that have
            // not rendered yet.
            quadrantIndex = 1;
            typeface = new Typeface(FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretch);
            
            // Restores the assortment list when none is selected or the selection is no longer in
            // the app's collection: first by the name saved in user settings, otherwise the first
            // list. With no lists the selection stays as it was.
            if (SpannerApp.SelectedAssortmentProductList == null || !SpannerApp.AssortmentProductLists.Contains(SpannerApp.SelectedAssortmentProductList))
            {
                if (SpannerApp.AssortmentProductLists.Count > 0)
                {
                    if (SpannerApp.AssortmentProductLists.Any(apl => apl.Name == Properties.Settings.Default.SelectedAssortmentProductList))
                    {
                        SpannerApp.SelectedAssortmentProductList = SpannerApp.AssortmentProductLists.First(apl => apl.Name == Properties.Settings.Default.SelectedAssortmentProductList);

                    }
                    else
                    {
                        SpannerApp.SelectedAssortmentProductList = SpannerApp.AssortmentProductLists.First();
                    }
                    
                }
            }

            // Axis defaults are picked only when the stored measure is null or no longer among the
            // document's measures, so a choice made earlier survives reopening the window.
            if(app.SelectedDocument != null)
            {
                if(app.SelectedDocument.rangeToolsXSalesMeasure == null || !app.SelectedDocument.Measures.Contains(app.SelectedDocument.rangeToolsXSalesMeasure))
                {
                    // X measure preference, comparing codes in lower case: an exact "wtd", else a
                    // code starting with "dst" or "dist", else the first measure, or null when the
                    // document has none. Example: codes WTD and DST1 give WTD.
                    if (app.SelectedDocument.Measures.Any(m => m.Code.ToLower() == "wtd")) { app.SelectedDocument.rangeToolsXSalesMeasure = app.SelectedDocument.Measures.First(m => m.Code.ToLower() == "wtd"); }
                    else if (app.SelectedDocument.Measures.Any(m => m.Code.ToLower().StartsWith("dst") || m.Code.ToLower().StartsWith("dist"))) { app.SelectedDocument.rangeToolsXSalesMeasure = app.SelectedDocument.Measures.First(m => m.Code.ToLower().StartsWith("dst") || m.Code.ToLower().StartsWith("dist")); }
                    else { app.SelectedDocument.rangeToolsXSalesMeasure = app.SelectedDocument.Measures.FirstOrDefault(); }

                    // A newly chosen X measure gets a fixed minimum of 0 and both sales indices
                    // reset to 1; the maximum and major step keep their earlier values and Set
                    // flags.
                    app.SelectedDocument.rangeToolsXMin = 0;
                    app.SelectedDocument.rangeToolsXMinSet = true;
                    app.SelectedDocument.rangeToolsXSalesDurationIndex = 1;
                    app.SelectedDocument.rangeToolsXSalesYearIndex = 1;
                }
                if(app.SelectedDocument.rangeToolsYSalesMeasure == null || !app.SelectedDocument.Measures.Contains(app.SelectedDocument.rangeToolsYSalesMeasure))
                {
                    // Y measure preference: a code starting with "valrosw"; else, among codes
                    // containing "ros", the first that also contains "val", or the first "ros"
                    // code; else the first measure. Example: codes ROSU and VALROS give VALROS.
                    if (app.SelectedDocument.Measures.Any(m => m.Code.ToLower().StartsWith("valrosw"))) { app.SelectedDocument.rangeToolsYSalesMeasure = app.SelectedDocument.Measures.First(m => m.Code.ToLower().StartsWith("valrosw")); }
                    else if (app.SelectedDocument.Measures.Any(m => m.Code.ToLower().Contains("ros")))
                    { 
                        var rosFilter = app.SelectedDocument.Measures.Where(m => m.Code.ToLower().Contains("ros"));
                        if (rosFilter.Any(m => m.Code.ToLower().Contains("val"))) { app.SelectedDocument.rangeToolsYSalesMeasure = rosFilter.First(m => m.Code.ToLower().Contains("val")); }
                        else { app.SelectedDocument.rangeToolsYSalesMeasure = rosFilter.First(); }
                    }
                    else { app.SelectedDocument.rangeToolsYSalesMeasure = app.SelectedDocument.Measures.FirstOrDefault(); }

                    // Same reset as the X axis: fixed minimum 0 and indices 1.
                    app.SelectedDocument.rangeToolsYMin = 0;
                    app.SelectedDocument.rangeToolsYMinSet = true;
                    app.SelectedDocument.rangeToolsYSalesDurationIndex = 1;
                    app.SelectedDocument.rangeToolsYSalesYearIndex = 1;
                }
            }
            // Set last; every binding in the window resolves against this instance.
            DataContext = this;
        }
        /// <summary>
        /// When the desktop is wider than the primary screen, moves the window's left edge off the
        /// primary before maximising: to the virtual screen's left when that is negative, meaning
        /// space lies left of the primary, otherwise to the primary's right edge. Maximising then
        /// fills the screen the window now sits on.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SystemParameters.VirtualScreenWidth > SystemParameters.PrimaryScreenWidth)
                {
                    if (SystemParameters.VirtualScreenLeft < 0)
                    {
                        Left = SystemParameters.VirtualScreenLeft;
                    }
                    else
                    {
                        Left = SystemParameters.PrimaryScreenWidth;
                    }
                }
                WindowState = WindowState.Maximized;
            }
            catch(Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// First Update runs only after the content has rendered, when tab selection and the DPI
        /// used for label widths are in place.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            try
            {
                Update();          
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Entry point for setters and handlers; does nothing without a selected document, and
        /// reports rather than throws.
        /// </summary>
        public void Update()
        {
            try
            {
                if (SpannerApp.SelectedDocument != null)
                {
                    Update(SpannerApp.SelectedDocument);
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Refreshes only the selected tab. The matrix is refreshed at once; the scatter and list
        /// are queued on the dispatcher at ContextIdle, so they run after pending input and
        /// rendering work, and this method returns before they do. Switching tabs calls Update
        /// again through TabControl_SelectionChanged.
        /// </summary>
        public void Update(DocumentObj doc)
        {
            try
            {
                if (TabItem_ProductClassificationMatrix.IsSelected)
                {
                    if (SpannerApp.SelectedProductMatrix != null)
                    {
                        SpannerApp.SelectedProductMatrix.Update(doc);
                    }
                    else
                    {
                        // Without a selected matrix, the first matrix is selected instead of
                        // refreshed; with no matrices, nothing happens.
                        if (SpannerApp.ProductMatrices.Count > 0)
                        {
                            SpannerApp.SelectedProductMatrix = SpannerApp.ProductMatrices[0];
                        }
                    }
                }
                else if (TabItem_RangeScatter.IsSelected)
                {
                    // The lambda captures doc, so the queued work uses the document passed in even
                    // if the selection changes before it runs. Exceptions thrown inside it are not
                    // caught by this try block.
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() => UpdateScatter(doc)));
                }
                else if (TabItem_ProductDataList.IsSelected)
                {
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() => UpdateClassificationList(doc)));
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }

        }

        /// <summary>
        /// Makes sure the selected assortment group list is compiled for the current outlet and
        /// channel, rebuilds its totals for the filtered products, then fills the grouped product
        /// list, ordered by the list's sort column when one applies and by group key otherwise.
        /// </summary>
        private void UpdateClassificationList(DocumentObj doc)
        {
            if (SpannerApp.SelectedAssortmentGroupList != null)
            {
                // A compiled list goes stale when it has columns whose code contains _OU_ and it
                // was compiled for a different outlet than the current one: the selected
                // planogram's outlet, or the document default when there is no planogram or its
                // index is negative.
                if (SpannerApp.SelectedAssortmentGroupList.isCompiled)
                {
                    if (SpannerApp.SelectedAssortmentGroupList.Line.Any(ln => ln.Code.Contains("_OU_")))
                    {
                        if (doc.SelectedPlanogram == null || doc.SelectedPlanogram.SelectedOutletIndex < 0)
                        {
                            SpannerApp.SelectedAssortmentGroupList.isCompiled = SpannerApp.SelectedAssortmentGroupList.lastOutletIndex == doc.DefaultSelectedOutletIndex;
                        }
                        else
                        {
                            SpannerApp.SelectedAssortmentGroupList.isCompiled = SpannerApp.SelectedAssortmentGroupList.lastOutletIndex == doc.SelectedPlanogram.SelectedOutletIndex;
                        }

                    }
                }

                // Same staleness rule for channel-dependent columns marked _CH_, checked only when
                // the outlet test left the list compiled.
                if (SpannerApp.SelectedAssortmentGroupList.isCompiled)
                {
                    if (SpannerApp.SelectedAssortmentGroupList.Line.Any(ln => ln.Code.Contains("_CH_")))
                    {
                        if (doc.SelectedPlanogram == null || doc.SelectedPlanogram.SelectedChannelIndex < 0)
                        {
                            SpannerApp.SelectedAssortmentGroupList.isCompiled = SpannerApp.SelectedAssortmentGroupList.lastChannelIndex == doc.DefaultSelectedChannelIndex;
                        }
                        else
                        {
                            SpannerApp.SelectedAssortmentGroupList.isCompiled = SpannerApp.SelectedAssortmentGroupList.lastChannelIndex == doc.SelectedPlanogram.SelectedChannelIndex;
                        }

                    }
                }
                // A stale list is compiled once; startCompile stops a second call from starting
                // another compile. A later call while compiling polls up to 50 times at 50 ms,
                // blocking this thread for at most 2.5 seconds, and then carries on whether or not
                // compiling finished.
                if (!SpannerApp.SelectedAssortmentGroupList.isCompiled)
                {
                    if (!SpannerApp.SelectedAssortmentGroupList.startCompile)
                    {
                        SpannerApp.SelectedAssortmentGroupList.startCompile = true;
                        SpannerApp.SelectedAssortmentGroupList.ComplileA(doc);
                    }
                    else
                    {
                        for (int i = 0; i < 50 && !SpannerApp.SelectedAssortmentGroupList.isCompiled; i++)
                        {
                            Thread.Sleep(50);
                        }

                    }
                }
                
                // Totals are rebuilt only when compiling has finished and a total cell exists, and
                // they cover only products passing the product filter.
                if (SpannerApp.SelectedAssortmentGroupList.isCompiled && SpannerApp.SelectedAssortmentGroupList.totalCell != null)
                {
                    SpannerApp.SelectedAssortmentGroupList.totalCell.GetData(doc.Products.Where(pr => FilterProduct(pr)));
                    SpannerApp.SelectedAssortmentGroupList.totalCell.MakeTotals();
                }
            }
            // The sorted path needs a compiled list whose sort ID is not empty and matches the ID
            // of one of its routine items.
            if (SpannerApp.SelectedAssortmentGroupList != null && !string.IsNullOrEmpty(SpannerApp.SelectedAssortmentGroupList.sortID) && SpannerApp.SelectedAssortmentGroupList.isCompiled && SpannerApp.SelectedAssortmentGroupList.routine != null && SpannerApp.SelectedAssortmentGroupList.routine.Any(r => r.ID == SpannerApp.SelectedAssortmentGroupList.sortID))
            {
                var srtItm = SpannerApp.SelectedAssortmentGroupList.routine.First(r => r.ID == SpannerApp.SelectedAssortmentGroupList.sortID);
                // Each filtered product is paired with an empty list that PopulateDataItem fills
                // for the sort item; the first value in that list is the product's sort key.
                var productlines = doc.Products.Where(pr => FilterProduct(pr)).Select(pr => new Tuple<ProductObj, List<object>>(pr, new List<object>())).ToList();
        
                productlines.ForEach(tpl =>
                {
                    SpannerFunctions.PopulateDataItem(tpl, srtItm, SpannerApp.SelectedAssortmentGroupList);
                });
                // Groups by each product's RowView text, the same key the unsorted path uses.
                var grouping = productlines.GroupBy(tpl => tpl.Item1.RowView);

                // Groups are ordered by the sum of their products' first values, or for Boolean by
                // whether any product is true, with false ordered before true; a product with no
                // value counts as 0 or false. Example: Double values 2.5 and 1.0 in group A and
                // 4.0 in group B give A 3.5 and B 4.0, so B comes first when sortDesc is set. An
                // unlisted data type leaves ItemsSource as it was.
                switch (srtItm.dataType)
                {
                    case "Double":
                        if (SpannerApp.SelectedAssortmentGroupList.sortDesc)
                        {
                            // Values are already filled, but the grouping, ordering and projection
                            // are lazy and run when the items control enumerates them.
                            ItemsControl_GroupedProducts.ItemsSource = grouping.OrderByDescending(g => g.Sum(fn => fn.Item2.Count > 0 ? (double)fn.Item2[0] : 0)).Select(g => new Tuple<string, IEnumerable<ProductObj>>(g.Key, g.Select(tpl => tpl.Item1).ToList()));
                        }
                        else { ItemsControl_GroupedProducts.ItemsSource = grouping.OrderBy(g => g.Sum(fn => fn.Item2.Count > 0 ? (double)fn.Item2[0] : 0)).Select(g => new Tuple<string, IEnumerable<ProductObj>>(g.Key, g.Select(tpl => tpl.Item1).ToList())); }
                        break;
                    case "Int32":
                        if (SpannerApp.SelectedAssortmentGroupList.sortDesc)
                        {
                            ItemsControl_GroupedProducts.ItemsSource = grouping.OrderByDescending(g => g.Sum(fn => fn.Item2.Count > 0 ? (int)fn.Item2[0] : 0)).Select(g => new Tuple<string, IEnumerable<ProductObj>>(g.Key, g.Select(tpl => tpl.Item1).ToList()));
                        }
                        else { ItemsControl_GroupedProducts.ItemsSource = grouping.OrderBy(g => g.Sum(fn => fn.Item2.Count > 0 ? (int)fn.Item2[0] : 0)).Select(g => new Tuple<string, IEnumerable<ProductObj>>(g.Key, g.Select(tpl => tpl.Item1).ToList())); }
                        break;
                    case "Int64":
                        if (SpannerApp.SelectedAssortmentGroupList.sortDesc)
                        {
                            ItemsControl_GroupedProducts.ItemsSource = grouping.OrderByDescending(g => g.Sum(fn => fn.Item2.Count > 0 ? (long)fn.Item2[0] : 0L)).Select(g => new Tuple<string, IEnumerable<ProductObj>>(g.Key, g.Select(tpl => tpl.Item1).ToList()));
                        }
                        else { ItemsControl_GroupedProducts.ItemsSource = grouping.OrderBy(g => g.Sum(fn => fn.Item2.Count > 0 ? (long)fn.Item2[0] : 0L)).Select(g => new Tuple<string, IEnumerable<ProductObj>>(g.Key, g.Select(tpl => tpl.Item1).ToList())); }
                        break;
                    case "Boolean":
                        if (SpannerApp.SelectedAssortmentGroupList.sortDesc)
                        {
                            ItemsControl_GroupedProducts.ItemsSource = grouping.OrderByDescending(g => g.Any(fn => fn.Item2.Count > 0 ? (bool)fn.Item2[0] : false)).Select(g => new Tuple<string, IEnumerable<ProductObj>>(g.Key, g.Select(tpl => tpl.Item1).ToList()));
                        }
                        else { ItemsControl_GroupedProducts.ItemsSource = grouping.OrderBy(g => g.Any(fn => fn.Item2.Count > 0 ? (bool)fn.Item2[0] : false)).Select(g => new Tuple<string, IEnumerable<ProductObj>>(g.Key, g.Select(tpl => tpl.Item1).ToList())); }
                        break;
                }
            }
            else
            {
                // Unsorted path: filtered products grouped by RowView in ascending key order, each
                // group given as its heading and a list of its products.
                ItemsControl_GroupedProducts.ItemsSource = doc.Products.Where(pr => FilterProduct(pr)).GroupBy(pr => pr.RowView).OrderBy(g => g.Key).Select(g => new Tuple<string, IEnumerable<ProductObj>>(g.Key, g.OfType<ProductObj>().ToList()));
            }
        }

        /// <summary>
        /// Collects the plotted points, settles axis bounds and major steps, computes the overlay
        /// chosen by quadrantIndex, stores all of it on the document and raises change
        /// notifications. Bounds marked Set belong to the user and are not replaced by data values,
        /// but a Set max can still be snapped to whole major steps and a Set major step cut to the
        /// range.
        /// </summary>
        public void UpdateScatter(DocumentObj doc)
        {
            // Recalculates each product's RangeToolsXValue and RangeToolsYValue before they are
            // read below.
            doc.CalculateRangeToolsXSalesIndex();
            doc.CalculateRangeToolsYSalesIndex();
            // A point is kept when the product passes the product filter and the planogram scope,
            // both values are finite, and each value lies inside any bound the user has set; unset
            // bounds do not filter.
            var dataPoints = doc.Products.Where(pr => FilterProduct(pr) && ProductOnPlan(pr)).Select(pr => new { pr = pr, x = pr.RangeToolsXValue, y = pr.RangeToolsYValue }).Where(fn => (double.IsFinite(fn.x) && double.IsFinite(fn.y) && (!doc.rangeToolsXMinSet || fn.x >= doc.rangeToolsXMin) && (!doc.rangeToolsXMaxSet || fn.x <= doc.rangeToolsXMax) && (!doc.rangeToolsYMinSet || fn.y >= doc.rangeToolsYMin) && (!doc.rangeToolsYMaxSet || fn.y <= doc.rangeToolsYMax))).ToList();
            if (dataPoints.Count > 0)
            {

                // Each unset bound falls back to the data's own extreme. Example: unset X bounds
                // with x values 3, 7 and 12 give 3 and 12 before MinMaxMajor processes them.
                double xMin = doc.rangeToolsXMinSet ? doc.rangeToolsXMin : dataPoints.Min(fn => fn.x);
                double xMax = doc.rangeToolsXMaxSet ? doc.rangeToolsXMax : dataPoints.Max(fn => fn.x);
                double yMin = doc.rangeToolsYMinSet ? doc.rangeToolsYMin : dataPoints.Min(fn => fn.y);
                double yMax = doc.rangeToolsYMaxSet ? doc.rangeToolsYMax : dataPoints.Max(fn => fn.y);
                // MinMaxMajor gets the data range plus NaN for each bound the user has not fixed.
                // The fifth argument is NaN when the major step is fixed by the user and 0 when it
                // is not. Below, Item1 is used as the min, Item2 as the max and Item3 as the major
                // step.
                var xRangeValues = SpannerFunctions.MinMaxMajor(xMin, xMax, doc.rangeToolsXMinSet ? doc.rangeToolsXMin : double.NaN, doc.rangeToolsXMaxSet ? doc.rangeToolsXMax : double.NaN, doc.rangeToolsXMajorSet ? double.NaN : 0, false);
                var yRangeValues = SpannerFunctions.MinMaxMajor(yMin, yMax, doc.rangeToolsYMinSet ? doc.rangeToolsYMin : double.NaN, doc.rangeToolsYMaxSet ? doc.rangeToolsYMax : double.NaN, doc.rangeToolsYMajorSet ? double.NaN : 0, false);
                // If any bound or step comes back NaN or infinite, all six values are zeroed
                // further down and the overlay is hidden.
                if (double.IsFinite(xRangeValues.Item1) && double.IsFinite(xRangeValues.Item3) && double.IsFinite(xRangeValues.Item2)
                    && double.IsFinite(yRangeValues.Item1) && double.IsFinite(yRangeValues.Item3) && double.IsFinite(yRangeValues.Item2))
                {
                    
                    
                    // Only unset values are written back. Their Set flags stay false, so every run
                    // recomputes them from the current data.
                    if (!doc.rangeToolsXMinSet) { doc.rangeToolsXMin = xRangeValues.Item1; }
                    if (!doc.rangeToolsXMajorSet) { doc.rangeToolsXMajor = xRangeValues.Item3; }
                    if (!doc.rangeToolsXMaxSet) { doc.rangeToolsXMax = xRangeValues.Item2; }
                    if (!doc.rangeToolsYMinSet) { doc.rangeToolsYMin = yRangeValues.Item1; }
                    if (!doc.rangeToolsYMajorSet) { doc.rangeToolsYMajor = yRangeValues.Item3; }
                    if (!doc.rangeToolsYMaxSet) { doc.rangeToolsYMax = yRangeValues.Item2; }
                    // Snaps the max so the range holds a whole number of major steps, rounding the
                    // count with Math.Round, which takes ties to the even number. Example: min 0,
                    // max 105, major 20 gives 5.25 steps, rounded to 5, so the max becomes 100.
                    if ((doc.rangeToolsXMax - doc.rangeToolsXMin) % doc.rangeToolsXMajor != 0) { doc.rangeToolsXMax = doc.rangeToolsXMin + doc.rangeToolsXMajor * Math.Round(((doc.rangeToolsXMax - doc.rangeToolsXMin) / doc.rangeToolsXMajor)); }
                    if ((doc.rangeToolsYMax - doc.rangeToolsYMin) % doc.rangeToolsYMajor != 0) { doc.rangeToolsYMax = doc.rangeToolsYMin + doc.rangeToolsYMajor * Math.Round(((doc.rangeToolsYMax - doc.rangeToolsYMin) / doc.rangeToolsYMajor)); }
                    // A major step larger than the whole range is cut down to the range. Example:
                    // min 0, max 10, major 25 gives a major step of 10.
                    if (doc.rangeToolsXMajor > doc.rangeToolsXMax - doc.rangeToolsXMin) { doc.rangeToolsXMajor = doc.rangeToolsXMax - doc.rangeToolsXMin; }
                    if (doc.rangeToolsYMajor > doc.rangeToolsYMax - doc.rangeToolsYMin) { doc.rangeToolsYMajor = doc.rangeToolsYMax - doc.rangeToolsYMin; }

                    // Each label spacer pairs the point's relative X position, 0 at the axis min
                    // and 1 at the max, with the width of its product name drawn at size 12 in the
                    // window's typeface. Example: x 30 on a 0 to 120 axis gives 0.25.
                    if (doc.RangeToolsShowLabels)
                    {

                        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
                        doc.RangeToolsLabelSpacer = dataPoints.Select(v => new Tuple<double, double>((v.x - doc.rangeToolsXMin) / (doc.rangeToolsXMax - doc.rangeToolsXMin), new FormattedText(v.pr.Name, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, 12, Brushes.Black).Width)).ToList();
                    }
                    else { doc.RangeToolsLabelSpacer = new List<Tuple<double, double>>(); }

                    // An overlay needs at least two points and positive sums of X and of Y; every
                    // other case hides it.
                    if (dataPoints.Count > 1)
                    {
                        if (dataPoints.Any(v => double.IsFinite(v.x) && double.IsFinite(v.y)))
                        {
                            // The three sums use the same finite points; the earlier filter has
                            // already removed non-finite ones.
                            double sumXY = dataPoints.Where(v => double.IsFinite(v.x) && double.IsFinite(v.y)).Sum(v => v.x * v.y);
                            double sumX = dataPoints.Where(v => double.IsFinite(v.x) && double.IsFinite(v.y)).Sum(v=>v.x);
                            double sumY = dataPoints.Where(v => double.IsFinite(v.x) && double.IsFinite(v.y)).Sum(v=>v.y);
                            if (sumY > 0 && sumX > 0)
                            {
                                if (quadrantIndex == 0)
                                {
                                    // Mode 0 puts the quadrant lines at the Y-weighted mean of X
                                    // and the X-weighted mean of Y. Example: points (1, 2) and (3,
                                    // 4) give sumXY 14, sumY 6 and sumX 4, so X is about 2.33 and
                                    // Y is 3.5.
                                    doc.RangeToolsQuadrantX = sumXY / sumY;
                                    doc.RangeToolsQuadrantY = sumXY / sumX;
                                    doc.rangeToolsQuadrantPossibleVisisble = true;
                                }
                                else if (quadrantIndex == 1)
                                {
                                    // Mode 1 uses the same Y-weighted mean for X and reads Y off
                                    // an exponential fit at that X. A non-finite fit or result, or
                                    // any exception, hides the overlay.
                                    doc.RangeToolsQuadrantX = sumXY / sumY;
                                    try
                                    {
                                        var xs = dataPoints.Where(v => double.IsFinite(v.x) && double.IsFinite(v.y)).Select(fn => fn.x).ToList();
                                        // Fitting against ln y turns an exponential relation into
                                        // a straight line; a y of 0 or below gives a non-finite
                                        // log.
                                        var lnys = dataPoints.Where(v => double.IsFinite(v.x) && double.IsFinite(v.y)).Select(fn => Math.Log(fn.y)).ToList();
                                        var fit = SpannerFunctions.LeastSquares(xs,lnys);
                                        if (double.IsFinite(fit.Item1) && double.IsFinite(fit.Item2))
                                        {
                                            // Evaluates e^(slope × X + intercept) at the quadrant
                                            // X, treating the fit's first item as the slope and
                                            // the second as the intercept.
                                            double yVal = Math.Exp((fit.Item1 * sumXY / sumY) + fit.Item2);
                                            if(double.IsFinite(yVal))
                                            {
                                                doc.RangeToolsQuadrantY = yVal;                                                
                                                doc.rangeToolsQuadrantPossibleVisisble = true;
                                                // The slope and intercept are stored as the first
                                                // two values of RangeToolsCurveFit for drawing the
                                                // fitted curve.
                                                doc.RangeToolsCurveFit = new Tuple<double, double, double>(fit.Item1, fit.Item2, -1.234);
                                            }
                                            
                                            else { doc.rangeToolsQuadrantPossibleVisisble = false; }
                                        }
                                        else { doc.rangeToolsQuadrantPossibleVisisble = false; }
                                    }
                                    catch { doc.rangeToolsQuadrantPossibleVisisble = false; }
                                }
                                else if (quadrantIndex >= 2)
                                {
                                    // Mode 2 and above estimates three values a, b and ab from the
                                    // points in stages and places the quadrant point from them;
                                    // any exception hides the overlay.
                                    var dataPointsWeird = dataPoints.Where(v => double.IsFinite(v.x) && double.IsFinite(v.y)).ToList();
                                    try
                                    {
                                        double xMx = doc.rangeToolsXMax;
                                        // wtPoint, the Y-weighted mean of X, splits the points:
                                        // those to its left estimate a and those to its right
                                        // estimate b.
                                        double wtPoint = sumXY / sumY;                                       
                                        // For each point with 0 < x < wtPoint and y > 0, the
                                        // estimate of a is y divided by x as a share of the axis
                                        // max, weighted by sin(π x / wtPoint), which is 0 at both
                                        // ends and 1 at half of wtPoint. Example: xMx 100, wtPoint
                                        // 40 and point (20, 10) give a = 10 / 0.2 = 50 with weight
                                        // 1.
                                        var findA = dataPointsWeird.Where(fn => fn.x < wtPoint && fn.x > 0 && fn.y > 0).Select(v => new { wt = Math.Sin(Math.PI * v.x / wtPoint), a = v.y / (v.x / xMx) }).ToList();
                                        // At least two estimates are needed before trimming and
                                        // averaging.
                                        if (findA.Count() > 1)
                                        {
                                            var avg = findA.Average(fn => fn.a);
                                            var sd = Math.Sqrt(findA.Average(fn => Math.Pow(fn.a - avg, 2)));
                                            // Trims outliers: drops every estimate more than two
                                            // standard deviations from the mean, recomputes, and
                                            // repeats until none is that far or fewer than two
                                            // remain. A standard deviation of 0 flags nothing, so
                                            // the loop ends.
                                            while (findA.Count > 1 && findA.Any(fn => Math.Abs(fn.a - avg) > 2 * sd))
                                            {
                                                // The matches are copied with ToList before removing
                                                // them, so findA is not changed while it is being
                                                // enumerated.
                                                findA.Where(fn => Math.Abs(fn.a - avg) > 2 * sd).ToList().ForEach(fn => findA.Remove(fn));

                                                if (findA.Count > 0)
                                                {
                                                    avg = findA.Average(fn => fn.a);
                                                    sd = Math.Sqrt(findA.Average(fn => Math.Pow(fn.a - avg, 2)));
                                                }
                                            }
                                            // Weighted mean of the kept estimates; the weights are
                                            // positive for these x values, so sumWts is 0 only
                                            // when nothing was kept.
                                            double sumWts = findA.Sum(fn => fn.wt);
                                            
                                            if (sumWts > 0)
                                            {
                                                double a = findA.Where(fn => fn.wt > 0).Sum(fn => fn.a * fn.wt) / sumWts;

                                                if (a > 0)
                                                {
                                                    // Points right of wtPoint that lie above the line a
                                                    // × x / xMax become log pairs: ln of x as a share of
                                                    // the max, and ln of the height above that line.
                                                    var findCInput = dataPointsWeird.Where(fn => fn.x > wtPoint && fn.x > 0 && fn.y > (a * fn.x / doc.rangeToolsXMax)).ToList();
                                                    var findC = findCInput.Select(fn => new Tuple<double, double>(Math.Log(fn.x / doc.rangeToolsXMax), Math.Log(fn.y - (a * fn.x / doc.rangeToolsXMax)))).ToList();
                                                    // b needs at least two log pairs; AA, the sum of
                                                    // squared log shares, is its denominator.
                                                    if (findC.Count() > 1)
                                                    {
                                                        double AA = findC.Sum(fn => Math.Pow(fn.Item1, 2));
                                                        double yMx;   
                                                        yMx = doc.rangeToolsYMax;
                                                        // The fixed intercept takes the log of (yMx − a) /
                                                        // 2, so yMax must exceed a.
                                                        if (yMx > a)
                                                        {
                                                            // b is the slope of a regression through the fixed
                                                            // intercept lnB, so only the slope is fitted.
                                                            // Example: yMax 200 and a 50 give lnB = ln 75.
                                                            double lnB = Math.Log((yMx - a) / 2);
                                                            double b = findC.Sum(fn => (fn.Item2 - lnB) * fn.Item1) / (AA);
                                                            // ab is the least-squares scale of (x / xMx)^b
                                                            // against y − a over all finite points: the sum of
                                                            // their products divided by the sum of squared
                                                            // powers.
                                                            var findD = dataPointsWeird.Select(fn => new Tuple<double, double>(fn.y - a, Math.Pow(fn.x / xMx, b))).ToList();
                                                            double ab = findD.Sum(fn => fn.Item1 * fn.Item2) / findD.Sum(fn => fn.Item2 * fn.Item2);                                                            
                                                            // xPeak is the share p at which ab × b × p^(b−1)
                                                            // equals yMx − a; it is only used when the check
                                                            // below passes.
                                                            double xPeak = Math.Pow((yMx - a) / (ab * b), 1.0 / (b - 1));
                                                            // Positive a and ab and a b above 1 are needed for
                                                            // the overlay to show; the curve is stored as (a,
                                                            // ab, b).
                                                            if (a > 0 && ab > 0 && b > 1)
                                                            {
                                                                doc.rangeToolsQuadrantPossibleVisisble = true;
                                                                doc.RangeToolsCurveFit = new Tuple<double, double, double>(a, ab, b);

                                                                // A non-finite peak keeps the overlay visible but
                                                                // leaves the previous quadrant X and Y in place.
                                                                if (double.IsFinite(xPeak)) { doc.RangeToolsQuadrantX = xPeak * xMx; doc.RangeToolsQuadrantY = a * xPeak + ab * Math.Pow(xPeak, b); }

                                                            }
                                                            else { doc.rangeToolsQuadrantPossibleVisisble = false; }
                                                        }
                                                        else
                                                        {
                                                            doc.rangeToolsQuadrantPossibleVisisble = false;
                                                        }
                                                    }
                                                    else { doc.rangeToolsQuadrantPossibleVisisble = false; }
                                                }
                                                else { doc.rangeToolsQuadrantPossibleVisisble = false; }
                                            }
                                            else { doc.rangeToolsQuadrantPossibleVisisble = false; }
                                        }
                                        else { doc.rangeToolsQuadrantPossibleVisisble = false; }
                                    }
                                    catch { doc.rangeToolsQuadrantPossibleVisisble = false; }
                                }
                                else { doc.rangeToolsQuadrantPossibleVisisble = false; }
                            }
                            else { doc.rangeToolsQuadrantPossibleVisisble = false; }
                        }
                        else { doc.rangeToolsQuadrantPossibleVisisble = false; }
                    }
                    else { doc.rangeToolsQuadrantPossibleVisisble = false; }

                }
                else
                {
                    // Non-finite range output zeroes every bound and step on the document, whether
                    // Set or not.
                    doc.rangeToolsXMin = 0;
                    doc.rangeToolsXMajor = 0;
                    doc.rangeToolsXMax = 0;
                    doc.rangeToolsYMin = 0;
                    doc.rangeToolsYMajor = 0;
                    doc.rangeToolsYMax = 0;
                    doc.rangeToolsQuadrantPossibleVisisble = false;
                }
                
                // Mode 0 draws no curve and a hidden overlay keeps none, so in both cases the
                // curve is cleared to NaN.
                if (!doc.rangeToolsQuadrantPossibleVisisble || quadrantIndex < 1) { doc.RangeToolsCurveFit = new Tuple<double, double, double>(double.NaN, double.NaN, double.NaN); }
                
                // The fields above were written directly, so notifications for the bound
                // properties are raised by hand.
                doc.CallPropertyChanged("RangeToolsXMin");
                doc.CallPropertyChanged("RangeToolsXMinDesc");
                doc.CallPropertyChanged("RangeToolsYMin");
                doc.CallPropertyChanged("RangeToolsXMajor");
                doc.CallPropertyChanged("RangeToolsYMajor");
                doc.CallPropertyChanged("RangeToolsXMax");
                doc.CallPropertyChanged("RangeToolsXMaxDesc");
                doc.CallPropertyChanged("RangeToolsYMax");
                doc.CallPropertyChanged("RangeToolsXAxis");
                doc.CallPropertyChanged("RangeToolsYAxis");
                doc.CallPropertyChanged("RangeToolsTitle");

            }
            else 
            {
                // With no points, the bounds keep their earlier values and only the overlay is
                // hidden.
                doc.rangeToolsQuadrantPossibleVisisble = false; 
            }
            
            // Raised on every path, so the overlay's visibility always follows
            // rangeToolsQuadrantPossibleVisisble.
            doc.CallPropertyChanged("RangeToolsQuadrantsVisibility");

            // The products view filters with DataInScope, which reads the bounds just stored, so
            // it is refreshed last.
            var rsrc = Resources["SelectedDocumentProducts"];
            if (rsrc != null)
            {
                CollectionViewSource cvs = rsrc as CollectionViewSource;
                if (cvs != null && cvs.View != null)
                {
                    cvs.View.Refresh();
                }
            }
        }
        /// <summary>
        /// Fits CurveError's two parameters by a multiplicative coordinate search: a is passed as
        /// the power and b as the scale, both starting at 10, with x scaled by the selected
        /// document's X max. Each round tries multiplying or dividing one parameter by 1 +
        /// incrementPer. If every try is worse, the step halves; otherwise the best try is taken,
        /// ties going to a up, a down, b up, then b down. Starting at 1, seven halvings take the
        /// step to about 0.0078, ending the loop.
        /// </summary>
        private void FitCurve(List<double> xs, List<double> ys)
        {
            if (xs.Count > 1 && xs.Count == ys.Count)
            {
                double a = 10;
                double b = 10;
                var xpers = xs.Select(x => x / SpannerApp.SelectedDocument.rangeToolsXMax).ToList();
                double incrementPer = 1;
                
                double curveError = CurveError(xpers, ys, a, b);                

                for (int cnt = 0; cnt < 10000 && incrementPer > 0.01; cnt++)
                {
                    // cnt is used for a safety trigger if increment doesn't fall below 0.01

                    double testACut = a / (1 + incrementPer);
                    double testAUp = a * (1 + incrementPer);
                    double testBCut = b / (1 + incrementPer);
                    double testBUp = b * (1 + incrementPer);
                    double curveErACut = CurveError(xpers, ys, testACut, b);
                    double curveErAUp = CurveError(xpers, ys, testAUp, b);
                    double curveErBCut = CurveError(xpers, ys, a, testBCut);
                    double curveErBUp = CurveError(xpers, ys, a, testBUp);

                    // A try whose error equals the current one is not greater, so it counts as a
                    // move and the step is not halved.
                    if (curveErACut > curveError && curveErAUp > curveError && curveErBCut > curveError && curveErBUp > curveError) { incrementPer *= 0.5; }
                    else
                    {
                        curveError = (new double[] { curveErAUp, curveErACut, curveErBUp, curveErBCut }).Min();
                        if (curveErAUp == curveError) { a *= (1 + incrementPer); }
                        else if (curveErACut == curveError) { a /= (1 + incrementPer); }
                        else if (curveErBUp == curveError) { b *= (1 + incrementPer); }
                        else { b /= (1 + incrementPer); }
                    }
                }
            }
        }
        /// <summary>
        /// Sum of squared residuals against scale × p × e^(p^pwr), skipping pairs with a non-finite
        /// value and reading only as far as the shorter list. Example: p 1, pwr 2 and scale 3
        /// predict about 8.15, so a y of 10 adds about 3.4.
        /// </summary>
        private double CurveError(List<double> xpers, List<double> ys, double pwr, double scale)
        {
            double output = 0;
            for (int cnt = 0; cnt < Math.Min(xpers.Count, ys.Count); cnt++)
            {
                if (double.IsFinite(xpers[cnt]) && double.IsFinite(ys[cnt]))
                {
                    output += Math.Pow(ys[cnt] - (scale * xpers[cnt] * Math.Exp(Math.Pow(xpers[cnt], pwr))), 2);
                }
            }
            return output;
        }
        
        /// <summary>
        /// SelectionChanged bubbles up from combo boxes and lists inside the tabs; requiring a
        /// TabControl as the original source keeps those from re-running Update here.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is TabControl && e.OriginalSource is TabControl)
                {
                    Update();
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        private void Button_ProductFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Popup_AddProductFilter.IsOpen = true;
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void Button_PlanogramFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Popup_AddPlanogramFilter.IsOpen = true;
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void MenuItem_ProductFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem && SpannerApp.SelectedDocument != null)
                {
                    MenuItem mi = sender as MenuItem;
                    // Only a menu item tagged "Clear" acts: it empties the document's product
                    // filter and lets the document pass the change on.
                    if (mi.Tag is string && (string)mi.Tag == "Clear")
                    {
                        SpannerApp.SelectedDocument.ProductFilter.Clear();
                        SpannerApp.SelectedDocument.ProductFilterChanged();
                    }
                }

            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void MenuItem_PlanogramFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem && SpannerApp.SelectedDocument != null)
                {
                    MenuItem mi = sender as MenuItem;
                    if (mi.Tag is string && (string)mi.Tag == "Clear")
                    {
                        SpannerApp.SelectedDocument.PlanogramFilter.Clear();
                        // Same as the product filter, for the planogram filter.
                        SpannerApp.SelectedDocument.PlanogramFilterChanged();
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// The clicked element's DataContext is a classification heading, and its position in
        /// ClassificationHeadings becomes the new filter's classification index. Headings not found
        /// are ignored, and the popup closes unless something throws.
        /// </summary>
        private void JellyButton_AddProductFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null && sender is FrameworkElement)
                {
                    FrameworkElement fm = sender as FrameworkElement;
                    if (fm.DataContext is string)
                    {
                        string selectedHeading = (string)fm.DataContext;
                        if (!string.IsNullOrEmpty(selectedHeading))
                        {
                            int index = SpannerApp.SelectedDocument.ClassificationHeadings.IndexOf(selectedHeading);
                            if (index > -1)
                            {
                                // The selection is added to the document's filter before its
                                // options are built.
                                SelectionObj newSelection = new SelectionObj(SpannerApp.SelectedDocument);
                                newSelection.ClassificationIndex = index;
                                SpannerApp.SelectedDocument.ProductFilter.Add(newSelection);
                                newSelection.UpdateOptions();
                            }
                        }
                    }
                }
                Popup_AddProductFilter.IsOpen = false;
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Planogram filters are keyed by the heading text from the element's Tag rather than by an
        /// index.
        /// </summary>
        private void JellyButtonMaroon_AddPlanogramFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null && sender is FrameworkElement)
                {
                    FrameworkElement fm = sender as FrameworkElement;
                    if (fm.Tag is string)
                    {
                        string selectedHeading = (string)fm.Tag;
                        if (!string.IsNullOrEmpty(selectedHeading))
                        {
                            PlanogramSelectionObj newSelection = new PlanogramSelectionObj(SpannerApp.SelectedDocument);
                            newSelection.Classification = selectedHeading;
                            SpannerApp.SelectedDocument.PlanogramFilter.Add(newSelection);
                            newSelection.UpdateOptions();

                        }
                    }
                }
                Popup_AddPlanogramFilter.IsOpen = false;
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        private void Button_RefreshProductMatrix_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Update();
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void ComboBox_RefreshView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                Update();
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Keeps the selected matrix's drawing size equal to the rectangle's rendered size.
        /// </summary>
        private void Rectangle_ProductMatrixSize_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedProductMatrix != null)
                {
                    SpannerApp.SelectedProductMatrix.YHeight = Rectangle_ProductMatrixSize.ActualHeight;
                    SpannerApp.SelectedProductMatrix.XWidth = Rectangle_ProductMatrixSize.ActualWidth;
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// For a cell that has data, builds popCell from the cell's products using the selected
        /// assortment list's columns, and opens the product popup with those rows and the column
        /// headings.
        /// </summary>
        private void Grid_ProductMatrixCell_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if(sender is Grid)
                {
                   Grid gd = sender as Grid;
                    if(gd.DataContext is ProductMatrixCellObj)
                    {
                        ProductMatrixCellObj pmc = gd.DataContext as ProductMatrixCellObj;
                        if (pmc.hasData && SpannerApp.SelectedAssortmentProductList != null)
                        {
                            popCell = new AssortmentCellObj(SpannerApp.SelectedAssortmentProductList);
                            popCell.Update(pmc.products.Select(tpl => tpl.Item1));
                            ItemsControl_ProductMatrixCellProducts.ItemsSource = popCell.ProductData;
                            ItemsControl_ProductMatrixCellProductsHeadings.ItemsSource = SpannerApp.SelectedAssortmentProductList.HeadingsIDsWidthsRotates;
                            Popup_ProductMatrixCellProducts.IsOpen = true;
                        }

                    }
                }


            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void Button_CloseProductMatrixPopup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Popup_ProductMatrixCellProducts.IsOpen = false;
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        private bool SelectedPlanogramNotNull()
        {
            return SelectedPlanogram() != null;
        }

        private PlanogramObj SelectedPlanogram()
        {
            if (SpannerApp.SelectedDocument == null) { return null; }
            return SpannerApp.SelectedDocument.SelectedPlanogram;
        }
        

        /// <summary>
        /// Handles both checking and unchecking a product in the popup, acting only when the new
        /// state differs from whether the product is on the selected planogram. A product with
        /// dimensions gets a position added or removed there as an undoable action, then Update
        /// runs; one without dimensions has its checkbox reset from the binding, so the click
        /// changes nothing.
        /// </summary>
        private void CheckBox_ProductMatrixCellProduct_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedPlanogramNotNull())
                {
                    var checkBox = sender as CheckBox;
                    if (checkBox != null)
                    {
                        var tpl = checkBox.DataContext as Tuple<ProductObj, ObservableCollection<StringStringStringObj>, List<object>>;
                        if (tpl != null && checkBox.IsChecked != tpl.Item1.OnSelectedPlanogram)
                        {
                            if (tpl.Item1.HasDimensions)
                            {
                                SpannerApp.SelectedDocument.AddAndDo(tpl.Item1.AddRemovePosition(SelectedPlanogram()));
                                Update();
                            }
                            else
                            {
                                var bindingExpression = checkBox.GetBindingExpression(CheckBox.IsCheckedProperty);
                                if (bindingExpression != null)
                                { bindingExpression.UpdateTarget(); }
                            }
                            // Marks the event handled whether or not a position changed.
                            e.Handled = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Clears both sources so the popup drops its rows; popCell itself stays set.
        /// </summary>
        private void Popup_ProductMatrixCellProducts_Closed(object sender, EventArgs e)
        {
            try
            {
                ItemsControl_ProductMatrixCellProducts.ItemsSource = null;
                ItemsControl_ProductMatrixCellProductsHeadings.ItemsSource = null;
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// A product already on the selected planogram has its position there selected in the
        /// planogram, replacing any earlier selection. Otherwise the main window switches to its
        /// Products tab, scrolls to the product and marks it as the only product selected in the
        /// list.
        /// </summary>
        private void Grid_ProductLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Grid)
                {
                    var gd = sender as Grid;
                    var docObj = gd.DataContext;
                    var tpl = docObj as Tuple<ProductObj, ObservableCollection<StringStringStringObj>, List<object>>;
                    if (tpl != null)
                    {
                        if (tpl.Item1.OnSelectedPlanogram)
                        {
                            tpl.Item1.Doc.SelectedPlanogram.DeSelectAll();
                            var psn = tpl.Item1.Positions.First(psn => psn.Planogram == tpl.Item1.Doc.SelectedPlanogram);
                            tpl.Item1.Doc.SelectedPlanogram.SelectObject(psn);
                        }
                        else
                        {
                            if (!MainWindow.SharedApp.Main.TabItem_Products.IsSelected) { MainWindow.SharedApp.Main.TabItem_Products.IsSelected = true; }
                            MainWindow.SharedApp.Main.ScrollToProductInList(tpl.Item1);
                            MainWindow.SharedApp.Main.ScrollToProductInList(tpl.Item1);
                            MainWindow.SharedApp.Main.ScrollToProductInList(tpl.Item1);
                            foreach (var prdct in tpl.Item1.Doc.Products)
                            {
                                prdct.SelectedInList = prdct == tpl.Item1;
                            }
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Stores the new scope on the selected list and refreshes the popup's rows only while the
        /// popup is open.
        /// </summary>
        private void ComboBox_ProductMatrixCellScopeChanged_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox cb = sender as ComboBox;
                if (cb != null && SpannerApp.SelectedAssortmentProductList != null)
                {
                    SpannerApp.SelectedAssortmentProductList.ScopeIndex = cb.SelectedIndex;
                    if(Popup_ProductMatrixCellProducts.IsOpen && popCell != null) { popCell.Update(); }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// A double-click on a popup column header sorts by that column: the current sort column
        /// flips direction, and any other column starts with true as the second argument, the same
        /// argument the flip derives from sortDesc.
        /// </summary>
        private void Grid_CellHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try            
            {
                if(e.ClickCount > 1)
                {                  
                    Grid gd = sender as Grid;
                    if (gd != null)
                    {
                        var tpl = gd.DataContext as Tuple<string, string, double, bool>;
                        if (tpl != null && SpannerApp.SelectedAssortmentProductList != null && popCell != null)
                        {
                            string colId = tpl.Item2;
                            if (SpannerApp.SelectedAssortmentProductList.sortID == colId) { popCell.SortData(colId, !SpannerApp.SelectedAssortmentProductList.sortDesc); }
                            else { popCell.SortData(colId, true); }

                        }

                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Shows or hides the column menu's items for the clicked column, whose ID is the header
        /// tuple's second item. Measure, outlet, duration and year items show only for a sales
        /// column, judged by the routine's sourceType, whose code splits on underscores into at
        /// least four parts. ChangeProperty shows when the routine has property or method info.
        /// </summary>
        private void ContextMenu_AssortmentColumn_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                var cm = sender as ContextMenu;
                if (cm != null && cm.DataContext is Tuple<string, string, double, bool>)
                {
                    var tpl = cm.DataContext as Tuple<string, string, double, bool>;
                    string id = tpl.Item2;	
                    bool allowsSingleOutlet = false;
                    bool showPropertySettnings = false;
                    // Stays empty unless the column is a sales column with a matching line, which
                    // keeps the four sales items hidden for every other column.
                    string code = string.Empty;
                    if (SpannerApp.SelectedAssortmentProductList != null || SpannerApp.SelectedAssortmentProductList.isCompiled)
                    {
                        var matchingRoutine = SpannerApp.SelectedAssortmentProductList.routine.FirstOrDefault(fn => fn.ID == id);
                        allowsSingleOutlet = matchingRoutine != null && matchingRoutine.sourceType == "Sales";
                        showPropertySettnings = matchingRoutine != null && (matchingRoutine.propertyInfo != null || matchingRoutine.methodInfo != null);

                        if (allowsSingleOutlet && SpannerApp.SelectedAssortmentProductList.Line.Any(fn => fn.ID == id)) 
                        { 
                            code = SpannerApp.SelectedAssortmentProductList.Line.First(fn => fn.ID == id).Code; 
                        }
                    }

                    // A sales code has the form measure_outlet_duration_year; AddSalesColumn
                    // builds one as a measure code followed by _OU_1_TY.
                    var cdSplt = code.Split("_");
                    
                    // Only items with a string tag are considered; tags not listed below keep
                    // their current visibility.
                    foreach(var mi in cm.Items.OfType<MenuItem>().Where(fn => fn.Tag is string))
                    {
                        var tag = (string)mi.Tag;
                        switch (tag)
                        {
                            case ("ChangeProperty"):
                                mi.Visibility = showPropertySettnings ? Visibility.Visible : Visibility.Collapsed;
                                break;
                            case ("Orientation"):
                                // Orientation shows for every column that is not a sales column.
                                mi.Visibility = allowsSingleOutlet ? Visibility.Collapsed : Visibility.Visible;
                                break;
                            case ("ChangeMeasure"):                               
                                {
                                    if (!allowsSingleOutlet || SpannerApp.SelectedDocument == null || cdSplt.Length < 4)
                                    {
                                        mi.Visibility = Visibility.Collapsed;
                                    }
                                    else
                                    {
                                        mi.Visibility = Visibility.Visible;
                                        // Submenus are rebuilt on each opening so they match the
                                        // document's current measures and outlets.
                                        mi.Items.Clear();
                                        foreach(var msr in SpannerApp.SelectedDocument.Measures)
                                        {
                                            // Every measure except the column's current one, each
                                            // tagged with its code for
                                            // MenuItem_AssortmentColumn_Click.
                                            if(msr.Code != cdSplt[0])
                                            { mi.Items.Add(new MenuItem() { Header = msr.ShortDescription, Tag = msr.Code }); }
                                        }
                                    }
                                }
                                break;
                            case ("ChangeOutlet"):  
                                {
                                    if (!allowsSingleOutlet || SpannerApp.SelectedDocument == null || cdSplt.Length < 4)
                                    {
                                        mi.Visibility = Visibility.Collapsed;
                                    }
                                    else
                                    {
                                        mi.Visibility = Visibility.Visible;
                                        mi.Items.Clear();
                                        // Offers the selected outlet (OU) and selected channel
                                        // (CH) unless the code already uses it, then a separator
                                        // and each document outlet not equal to the lowercased
                                        // current segment.
                                        if (cdSplt[1].ToLower() != "ou")
                                        {
                                            mi.Items.Add(new MenuItem() { Header = SpannerLanguage.Selected + " " + SpannerLanguage.Outlet, Tag = "OU" });
                                        }
                                        if (cdSplt[1].ToLower() != "ch")
                                        {
                                            mi.Items.Add(new MenuItem() { Header = SpannerLanguage.Selected + " " + SpannerLanguage.Channel, Tag = "CH" });
                                        }
                                        mi.Items.Add(new Separator());
                                        foreach (var otl in SpannerApp.SelectedDocument.Outlets)
                                        {
                                            if (cdSplt[1].ToLower() != otl)
                                            {
                                                mi.Items.Add(new MenuItem() { Header = otl, Tag = otl });
                                            }
                                        }
                                    }
                                }

                                break;
                            case ("ChangeDuration"):
                                {
                                    if (!allowsSingleOutlet || SpannerApp.SelectedDocument == null || cdSplt.Length < 4)
                                    {
                                        mi.Visibility = Visibility.Collapsed;
                                    }
                                    else
                                    {
                                        mi.Visibility = Visibility.Visible;
                                    }
                                }                               
                                break;
                            case ("ChangeYear"):   
                                {
                                    if (!allowsSingleOutlet || SpannerApp.SelectedDocument == null || cdSplt.Length < 4)
                                    {
                                        mi.Visibility = Visibility.Collapsed;
                                    }
                                    else
                                    {
                                        mi.Visibility = Visibility.Visible;
                                    }
                                }

                                break;
                        }
                    }
                    

                }


            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Handles the assortment table's menu by tag: rename the selected list, change its name
        /// column width, save its settings, or add a sales or property column.
        /// </summary>
        private void MenuItem_AssortmentTable_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem mi = sender as MenuItem;
                if(mi != null)
                {
                    string mtch = mi.Tag as string;
                    if (mtch != null)
                    {
                        switch (mtch)
                        {
                            case ("Rename"):
                                if(SpannerApp.SelectedAssortmentProductList != null)
                                {
                                    string originalName = SpannerApp.SelectedAssortmentProductList.Name;
                                    // Saved list definitions are strings starting with the list
                                    // name and a pipe; renaming needs that saved entry, otherwise
                                    // no dialog opens.
                                    var existingSettings = Properties.Settings.Default.AssortmentProductList.OfType<string>().ToList();
                                    
                                    var match = existingSettings.FirstOrDefault(fn => fn.StartsWith(originalName + "|"));
                                    if (match != null)
                                    {
                                        int index = existingSettings.IndexOf(match);
                                        InputStringDialog input = new InputStringDialog(SpannerLanguage.Assortment + " " + SpannerLanguage.View + " " + SpannerLanguage.Name, SpannerLanguage.Enter + " " + SpannerLanguage.New + " " + SpannerLanguage.Assortment + " " + SpannerLanguage.View + " " + SpannerLanguage.Name, false);
                                        input.InputtedText = originalName;

                                        // The first open RangeTools window becomes the dialog's
                                        // owner.
                                        if (Application.Current.Windows.OfType<RangeTools>().Count() > 0)
                                        {
                                            input.Owner = Application.Current.Windows.OfType<RangeTools>().First();
                                        }
                                        // The saved entry is replaced at the same index so the
                                        // saved order is kept; a cancelled or unchanged name
                                        // leaves the settings alone.
                                        if (input.ShowDialog() == true && input.InputtedText != originalName)
                                        {
                                            Properties.Settings.Default.AssortmentProductList.RemoveAt(index);
                                            SpannerApp.SelectedAssortmentProductList.Name = input.InputtedText;
                                            Properties.Settings.Default.AssortmentProductList.Insert(index, SpannerApp.SelectedAssortmentProductList.SettingsString());
                                        }

                                    }

                                }
                                break;
                            case ("ColumnWidth"):
                                if (SpannerApp.SelectedAssortmentProductList != null)
                                {
                                    InputStringDialog input = new InputStringDialog(SpannerLanguage.Column + " " + SpannerLanguage.Width, SpannerLanguage.Enter + " " + SpannerLanguage.Column + " " + SpannerLanguage.Width, false);
                                    input.InputtedText = SpannerApp.SelectedAssortmentProductList.NameWidth.ToString();

                                    if (Application.Current.Windows.OfType<RangeTools>().Count() > 0)
                                    {
                                        input.Owner = Application.Current.Windows.OfType<RangeTools>().First();
                                    }
                                    if (input.ShowDialog() == true)
                                    {
                                        double newValue;
                                        // Accepts 0 up to but not including 1000, parsed with the
                                        // current culture; other input is ignored without a
                                        // message. Only a changed width recompiles the list for
                                        // the selected document.
                                        if (double.TryParse(input.InputtedText, out newValue) && newValue >= 0 && newValue < 1000)
                                        {
                                            if (SpannerApp.SelectedAssortmentProductList.NameWidth != newValue)
                                            {
                                                SpannerApp.SelectedAssortmentProductList.NameWidth = newValue;
                                                SpannerApp.SelectedAssortmentProductList.ComplileA(SpannerApp.SelectedDocument);
                                            }
                                        }
                                    }
                              
                                }
                                break;
                            case ("Save"):
                                SaveAssortmentViewSettings();
                                break;
                            case ("AddSales"):
                                AddSalesColumn();
                                break; 
                            case ("AddProperty"):
                                AddPropertyColumn();
                                break;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Appends a sales column to the selected list and recompiles; needs a selected list, a
        /// selected document and at least one measure. The ID is SLS plus the lowest free number,
        /// so with SLS1 and SLS2 present the new one is SLS3. Its code uses the document's first
        /// measure, the OU outlet segment, duration 1 and year TY, the four parts the column menu
        /// edits.
        /// </summary>
        public void AddSalesColumn()
        {
            try
            {
                if (SpannerApp.SelectedAssortmentProductList != null && SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.Measures.Count > 0)
                {
                    int colNo = 1;
                    while (SpannerApp.SelectedAssortmentProductList.Line.Any(fn => fn.ID == "SLS" + colNo.ToString())) { colNo++; }
                   
                    // Pipe-separated definition read by AssortmentDataItemsObj: the ID, the code,
                    // 100, "#", then two empty fields.
                    string newProperty = "SLS" + colNo.ToString() + "|" + SpannerApp.SelectedDocument.Measures[0].Code + "_OU_1_TY|100|#||";
                    SpannerApp.SelectedAssortmentProductList.Line.Add(new AssortmentDataItemsObj(newProperty));
                    SpannerApp.SelectedAssortmentProductList.ComplileA(SpannerApp.SelectedDocument);
                    // Refreshes the popup's rows whenever a popup cell exists.
                    if (popCell != null) { popCell.Update(); }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Asks for a planogram property and appends a PRP column for it, numbered like
        /// AddSalesColumn. The code is the option text before the first hyphen with spaces removed
        /// and Planogram_ in front: "Listings Per Plan - …" gives Planogram_ListingsPerPlan.
        /// </summary>
        public void AddPropertyColumn()
        {
            try
            {
                ComboChoice comboChoice = new ComboChoice(SpannerLanguage.Select + " Spanner " + SpannerLanguage.Property, PropertyOptions());
                if (Application.Current.Windows.OfType<RangeTools>().Count() > 0)
                {
                    comboChoice.Owner = Application.Current.Windows.OfType<RangeTools>().First();
                }

                if (comboChoice.ShowDialog() == true)
                {
                    string property = "Planogram_" + comboChoice.ChoiceMade.Split("-")[0].Replace(" ", string.Empty);

                    int colNo = 1;
                    while (SpannerApp.SelectedAssortmentProductList.Line.Any(fn => fn.ID == "PRP" + colNo.ToString())) { colNo++; }

                    string newProperty = "PRP" + colNo.ToString() + "|" + property + "|100|#||";
                    SpannerApp.SelectedAssortmentProductList.Line.Add(new AssortmentDataItemsObj(newProperty));
                    SpannerApp.SelectedAssortmentProductList.ComplileA(SpannerApp.SelectedDocument);
                    if (popCell != null) { popCell.Update(); }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// The text before " - " in each option is the key used by AddPropertyColumn and the
        /// ChangeProperty menu; the rest is localised description.
        /// </summary>
        public List<string> PropertyOptions()
        {
            var output = new List<string>();
            output.Add("Listed - " + SpannerLanguage.On + " " + SpannerLanguage.Any + " " + SpannerLanguage.Planogram + " " + SpannerLanguage._in + " " + SpannerLanguage.Scope);
            output.Add("Listings - " + SpannerLanguage.Number + " " + SpannerLanguage.of + " " + SpannerLanguage.Planograms + " " + SpannerLanguage._in + " " + SpannerLanguage.Scope + " " + SpannerLanguage.with + " " + SpannerLanguage.Product);
            output.Add("Listings Per Plan - " + SpannerLanguage.Average + " " + SpannerLanguage.Number + " " + SpannerLanguage.of + " " + SpannerLanguage.Planogram + " " + SpannerLanguage._in + " " + SpannerLanguage.Scope + " " + SpannerLanguage.with + " " + SpannerLanguage.Product);
            output.Add("Positions - " + SpannerLanguage.Number + " " + SpannerLanguage.of + " " + SpannerLanguage.Positions + " " + SpannerLanguage._for + " " + SpannerLanguage.Product + " " + SpannerLanguage.On + " " + SpannerLanguage.Planograms + " " + SpannerLanguage._in + " " + SpannerLanguage.Scope);
            output.Add("Facings - " + SpannerLanguage.Number + " " + SpannerLanguage.of + " " + SpannerLanguage.Linear + " " + SpannerLanguage.Facings + " " + SpannerLanguage._for + " " + SpannerLanguage.Product + " " + SpannerLanguage.On + " " + SpannerLanguage.Planograms + " " + SpannerLanguage._in + " " + SpannerLanguage.Scope);
            output.Add("Linear Space - " + SpannerLanguage.Linear + " " + SpannerLanguage.Space + " " + SpannerLanguage._for + " " + SpannerLanguage.Product + " " + SpannerLanguage.On + " " + SpannerLanguage.Planograms + " " + SpannerLanguage._in + " " + SpannerLanguage.Scope);
            output.Add("Area Space - " + SpannerLanguage.Area + " " + SpannerLanguage.Space + " " + SpannerLanguage._for + " " + SpannerLanguage.Product + " " + SpannerLanguage.On + " " + SpannerLanguage.Planograms + " " + SpannerLanguage._in + " " + SpannerLanguage.Scope);
            output.Add("Units Stock - " + SpannerLanguage.Units + " " + SpannerLanguage.Stock + " " + SpannerLanguage._for + " " + SpannerLanguage.Product + " " + SpannerLanguage.On + " " + SpannerLanguage.Planograms + " " + SpannerLanguage._in + " " + SpannerLanguage.Scope);
            output.Add("Movement - " + SpannerLanguage.Movement + " " + SpannerLanguage._for + " " + SpannerLanguage.Product + " " + SpannerLanguage.On + " " + SpannerLanguage.Planograms + " " + SpannerLanguage._in + " " + SpannerLanguage.Scope);
            output.Add("Movement Litres - " + SpannerLanguage.Movement + " " + SpannerLanguage._in + " " + SpannerLanguage.Litres + " " + SpannerLanguage._for + " " + SpannerLanguage.Product + " " + SpannerLanguage.On + " " + SpannerLanguage.Planograms + " " + SpannerLanguage._in + " " + SpannerLanguage.Scope);
            return output;
        }
        /// <summary>
        /// Overwrites, at the same position, the saved definition whose text starts with the list
        /// name and a pipe, using the list's current SettingsString; a list with no saved entry is
        /// not added.
        /// </summary>
        public void SaveAssortmentViewSettings()
        {
            try
            {
                if (SpannerApp.SelectedAssortmentProductList != null)
                {
                    string id = SpannerApp.SelectedAssortmentProductList.Name;
                    var settings = Properties.Settings.Default.AssortmentProductList.OfType<string>().ToList();
                    var line = settings.FirstOrDefault(fn => fn.StartsWith(id + "|"));
                    if (line != null)
                    {
                        int index = settings.IndexOf(line);
                        Properties.Settings.Default.AssortmentProductList.RemoveAt(index);
                        Properties.Settings.Default.AssortmentProductList.Insert(index, SpannerApp.SelectedAssortmentProductList.SettingsString());
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Applies a column menu command to the column whose header tuple is the menu's
        /// DataContext. The tuple must still be among the list's headings and its ID must match a
        /// line; most commands then recompile the list and refresh the popup rows.
        /// </summary>
        private void MenuItem_AssortmentColumn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if(SpannerApp.SelectedAssortmentProductList != null && SpannerApp.SelectedDocument != null)
                {
                    MenuItem mi = sender as MenuItem;
                    if (mi != null)
                    {
                        string mtch = mi.Tag as string;
                        if (mtch != null)
                        {
                            // mi.Parent is the ContextMenu only for a top-level item; submenu
                            // choices reach this handler through the routed Click, with the chosen
                            // item in e.OriginalSource.
                            ContextMenu cm = mi.Parent as ContextMenu;
                            if (cm != null)
                            {
                                var tpl = cm.DataContext as Tuple<string, string, double, bool>;
                                if (tpl != null)
                                {
                                    if(SpannerApp.SelectedAssortmentProductList.HeadingsIDsWidthsRotates.Contains(tpl))
                                    {
                                        if(SpannerApp.SelectedAssortmentProductList.Line.Any(ln => ln.ID == tpl.Item2))
                                        {
                                            var lnItm = SpannerApp.SelectedAssortmentProductList.Line.First(ln => ln.ID == tpl.Item2);
                                            var tplIndex = SpannerApp.SelectedAssortmentProductList.HeadingsIDsWidthsRotates.IndexOf(tpl);
                                            switch (mtch)
                                            {
                                                case ("Left"):
                                                case ("Right"):
                                                    // Moves skip zero-width columns: each line is paired
                                                    // with its index in the full list, and the neighbour
                                                    // is the nearest non-zero-width line on the chosen
                                                    // side. Example: widths 100, 0 and 100 at indices 0,
                                                    // 1 and 2; moving index 2 left swaps it with index
                                                    // 0.
                                                    var nonZeroWidthItems = SpannerApp.SelectedAssortmentProductList.Line.Select((line, indx) => new { indx = indx, ln = line }).Where(fn => fn.ln.width > 0).ToList();
                                                    if (nonZeroWidthItems.Any(fn => fn.ln == lnItm))
                                                    {
                                                        int lnIndx = nonZeroWidthItems.First(fn => fn.ln == lnItm).indx;

                                                        int lnSwitchIndex = -1;
                                                        if (mtch == "Left" && nonZeroWidthItems.Any(fn => fn.indx < lnIndx)) { lnSwitchIndex = nonZeroWidthItems.Where(fn => fn.indx < lnIndx).Max(fn => fn.indx); }
                                                        if (mtch == "Right" && nonZeroWidthItems.Any(fn => fn.indx > lnIndx)) { lnSwitchIndex = nonZeroWidthItems.Where(fn => fn.indx > lnIndx).Min(fn => fn.indx); }
                                                        if (lnSwitchIndex > -1)
                                                        {
                                                            var lnSwitch = SpannerApp.SelectedAssortmentProductList.Line[lnSwitchIndex];
                                                            // Both lines are removed, then put back at each
                                                            // other's index with the lower index inserted first,
                                                            // so the second insert lands where intended.
                                                            // Example: moving A right in A, B, C leaves B after
                                                            // removal; C goes to 0 and A to 2, giving C, B, A.
                                                            SpannerApp.SelectedAssortmentProductList.Line.Remove(lnItm);
                                                            SpannerApp.SelectedAssortmentProductList.Line.Remove(lnSwitch);

                                                            if (mtch == "Left")
                                                            {
                                                                SpannerApp.SelectedAssortmentProductList.Line.Insert(lnSwitchIndex, lnItm);
                                                                SpannerApp.SelectedAssortmentProductList.Line.Insert(lnIndx, lnSwitch);
                                                            }
                                                            else
                                                            {
                                                                SpannerApp.SelectedAssortmentProductList.Line.Insert(lnIndx, lnSwitch);
                                                                SpannerApp.SelectedAssortmentProductList.Line.Insert(lnSwitchIndex, lnItm);
                                                            }
                                                            SpannerApp.SelectedAssortmentProductList.ComplileA(SpannerApp.SelectedDocument);
                                                            if (popCell != null) { popCell.Update(); }
                                                        }

                                                    }
                                                    break;
                                                case ("ColumnWidth"):
                                                    {
                                                        InputStringDialog input = new InputStringDialog(SpannerLanguage.Column + " " + SpannerLanguage.Width, SpannerLanguage.Enter + " " + SpannerLanguage.Column + " " + SpannerLanguage.Width, false);
                                                        input.InputtedText = lnItm.WidthString;

                                                        if (Application.Current.Windows.OfType<RangeTools>().Count() > 0)
                                                        {
                                                            input.Owner = Application.Current.Windows.OfType<RangeTools>().First();
                                                        }
                                                        if (input.ShowDialog() == true)
                                                        {
                                                            double newValue;
                                                            // Single column widths accept 0 up to but not
                                                            // including 400.
                                                            if (double.TryParse(input.InputtedText, out newValue) && newValue >= 0 && newValue < 400)
                                                            {
                                                                if (lnItm.Width != newValue)
                                                                {
                                                                    lnItm.Width = newValue;
                                                                    SpannerApp.SelectedAssortmentProductList.ComplileA(SpannerApp.SelectedDocument);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    break;
                                                case ("ChangeDuration"):
                                                    {
                                                        // Duration and year change only in four-part codes;
                                                        // the duration segment flips between 1 and 2, and
                                                        // any other value becomes 1.
                                                        if (lnItm.Code.Split("_").Length == 4)
                                                        {
                                                            var cdSplt = lnItm.Code.Split("_");
                                                            cdSplt[2] = cdSplt[2] == "1" ? "2" : "1";
                                                            lnItm.Code = string.Join("_", cdSplt);
                                                            SpannerApp.SelectedAssortmentProductList.ComplileA(SpannerApp.SelectedDocument);
                                                            if (popCell != null) { popCell.Update(); }
                                                        }
                                                    }
                                                    break;
                                                case ("ChangeYear"):
                                                    {
                                                        if (lnItm.Code.Split("_").Length == 4)
                                                        {
                                                            var cdSplt = lnItm.Code.Split("_");
                                                            // The year becomes TY when it is YA or LY in any
                                                            // case, and YA otherwise.
                                                            cdSplt[3] = cdSplt[3].ToLower() == "ya" || cdSplt[3].ToLower() == "ly" ? "TY" : "YA";
                                                            lnItm.Code = string.Join("_", cdSplt);
                                                            SpannerApp.SelectedAssortmentProductList.ComplileA(SpannerApp.SelectedDocument);
                                                            if (popCell != null) { popCell.Update(); }
                                                        }
                                                    }
                                                    break;
                                                case ("ChangeOutlet"):
                                                    {
                                                        if (lnItm.Code.Split("_").Length == 4)
                                                        {
                                                            // The chosen submenu item arrives as
                                                            // e.OriginalSource; its tag, OU, CH or an outlet
                                                            // name, becomes the outlet segment.
                                                            var outletMi = e.OriginalSource as MenuItem;
                                                            if (outletMi != null)
                                                            {
                                                                var outlet = outletMi.Tag as string;
                                                                if (outlet != null)
                                                                {
                                                                    var cdSplt = lnItm.Code.Split("_");
                                                                    cdSplt[1] = outlet;
                                                                    lnItm.Code = string.Join("_", cdSplt);
                                                                    SpannerApp.SelectedAssortmentProductList.ComplileA(SpannerApp.SelectedDocument);
                                                                    if (popCell != null) { popCell.Update(); }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    break;
                                                case ("ChangeMeasure"):
                                                    {
                                                        if (lnItm.Code.Split("_").Length == 4)
                                                        {
                                                            var measureMi = e.OriginalSource as MenuItem;
                                                            if (measureMi != null)
                                                            {
                                                                var measure = measureMi.Tag as string;
                                                                if (measure != null)
                                                                {
                                                                    var cdSplt = lnItm.Code.Split("_");
                                                                    cdSplt[0] = measure;
                                                                    lnItm.Code = string.Join("_", cdSplt);
                                                                    SpannerApp.SelectedAssortmentProductList.ComplileA(SpannerApp.SelectedDocument);
                                                                    if (popCell != null) { popCell.Update(); }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    break;
                                                case ("Heading"):
                                                    {
                                                        // The dialog edits the heading without the marker
                                                        // character that Orientation toggles, and the marker
                                                        // is added back if the heading had it.
                                                        InputStringDialog input = new InputStringDialog(SpannerLanguage.Column + " " + SpannerLanguage.Heading, SpannerLanguage.Enter + " " + SpannerLanguage.Custom + " " + SpannerLanguage.Heading + " " + SpannerLanguage.Codes, false);
                                                        Clipboard.SetText("¶");   
                                                        input.InputtedText = lnItm.Heading.Replace("⦜", string.Empty);

                                                        if (Application.Current.Windows.OfType<RangeTools>().Count() > 0)
                                                        {
                                                            input.Owner = Application.Current.Windows.OfType<RangeTools>().First();
                                                        }
                                                        if (input.ShowDialog() == true)
                                                        {
                                                            if (lnItm.Heading.Replace("⦜", string.Empty) != input.InputtedText)
                                                            {
                                                                lnItm.Heading = input.InputtedText + (lnItm.Heading.EndsWith("⦜") ? "⦜" : string.Empty);
                                                                SpannerApp.SelectedAssortmentProductList.ComplileA(SpannerApp.SelectedDocument);
                                                                if (popCell != null) { popCell.Update(); }
                                                            }
                                                        }
                                                    }
                                                    break;
                                                case ("Format"):
                                                    {
                                                        // Each option's key is its text before the first
                                                        // hyphen with spaces removed, so "N1 -…" gives N1
                                                        // and the first option gives an empty format; the
                                                        // document's measure codes are offered as well.
                                                        var formatting = new List<string>();
                                                        formatting.Add("   -" + SpannerLanguage.Default + ", " + SpannerLanguage._for + " " + SpannerLanguage.Data + " " + SpannerLanguage.Item);
                                                        formatting.Add("N0 -" + SpannerLanguage.Number + ", " + SpannerLanguage.No + " " + SpannerLanguage.Decimal + " " + SpannerLanguage.Places);
                                                        formatting.Add("N1 -" + SpannerLanguage.Number + ", 1 " + SpannerLanguage.Decimal + " " + SpannerLanguage.Place);
                                                        formatting.Add("N2 -" + SpannerLanguage.Number + ", 2 " + SpannerLanguage.Decimal + " " + SpannerLanguage.Places);
                                                        formatting.Add("P0 -" + SpannerLanguage.Percentage + ", " + SpannerLanguage.No + " " + SpannerLanguage.Decimal + " " + SpannerLanguage.Places);
                                                        formatting.Add("P1 -" + SpannerLanguage.Percentage + ", 1 " + SpannerLanguage.Decimal + " " + SpannerLanguage.Place);
                                                        formatting.Add("P2 -" + SpannerLanguage.Percentage + ", 2 " + SpannerLanguage.Decimal + " " + SpannerLanguage.Places);
                                                        formatting.Add("C0 -" + SpannerLanguage.Currency + ", " + SpannerLanguage.No + " " + SpannerLanguage.Decimal + " " + SpannerLanguage.Places);
                                                        formatting.Add("C1 -" + SpannerLanguage.Currency + ", 1 " + SpannerLanguage.Decimal + " " + SpannerLanguage.Place);
                                                        formatting.Add("C2 -" + SpannerLanguage.Currency + ", 2 " + SpannerLanguage.Decimal + " " + SpannerLanguage.Places);                                                      
                                                        formatting.Add("Linear -" + SpannerLanguage.Linear + " " + SpannerLanguage.Space + " (" + SpannerLanguage.Space + " " + SpannerLanguage.Measures + " " + SpannerLanguage.Only + ")");
                                                        formatting.Add("Area -" + SpannerLanguage.Area + " " + SpannerLanguage.Space + " (" + SpannerLanguage.Space + " " + SpannerLanguage.Measures + " " + SpannerLanguage.Only + ")");
                                                        formatting.Add("Cubic -" + SpannerLanguage.Cubic + " " + SpannerLanguage.Space + " (" + SpannerLanguage.Space + " " + SpannerLanguage.Measures + " " + SpannerLanguage.Only + ")");

                                                        foreach (var msr in SpannerApp.SelectedDocument.Measures)
                                                        {
                                                            formatting.Add(msr.Code + " - " + msr.LongDescription);
                                                        }
                                                        
                                                        ComboChoice comboChoice = new ComboChoice(SpannerLanguage.Select + " " + SpannerLanguage.Number + " " + SpannerLanguage.Format, formatting);
                                                        // Preselects the first option whose lower-case text
                                                        // starts with the current format; an empty format
                                                        // matches the first option.
                                                        if(formatting.Any(co => co.ToLower().StartsWith(lnItm.NumberFormat.ToLower())))
                                                        {
                                                            comboChoice.ChoiceMade = formatting.First(co => co.ToLower().StartsWith(lnItm.NumberFormat.ToLower()));
                                                        }else { comboChoice.ChoiceMade = formatting.First(); }
                                                        if (Application.Current.Windows.OfType<RangeTools>().Count() > 0)
                                                        {
                                                            comboChoice.Owner = Application.Current.Windows.OfType<RangeTools>().First();
                                                        }
                                                        if (comboChoice.ShowDialog() == true)
                                                        {
                                                            string newValue = comboChoice.ChoiceMade.Split("-")[0].Replace(" ", string.Empty);
                                                            if (newValue != lnItm.NumberFormat)
                                                            {
                                                                lnItm.NumberFormat = newValue;
                                                                SpannerApp.SelectedAssortmentProductList.ComplileA(SpannerApp.SelectedDocument);
                                                                if (popCell != null) { popCell.Update(); }
                                                            }
                                                        }
                                                    }
                                                    break;
                                                case ("DisplayType"):
                                                    var displayMi = e.OriginalSource as MenuItem;
                                                    if (displayMi != null)
                                                    {
                                                        string newValue = displayMi.Tag as string;
                                                        // Only the three display types the menu offers are
                                                        // accepted.
                                                        if (newValue != null && (newValue == "#" || newValue == "%" || newValue == "Σ"))
                                                        {
                                                            lnItm.DisplayType = newValue;
                                                            SpannerApp.SelectedAssortmentProductList.ComplileA(SpannerApp.SelectedDocument);
                                                            if (popCell != null) { popCell.Update(); }
                                                        }
                                                    }
                                                    break;
                                                case ("Remove"):
                                                    // Removes the line and recompiles, which rebuilds
                                                    // the headings from the remaining lines.
                                                    SpannerApp.SelectedAssortmentProductList.Line.Remove(lnItm);
                                                    SpannerApp.SelectedAssortmentProductList.ComplileA(SpannerApp.SelectedDocument);
                                                    if (popCell != null) { popCell.Update(); }
                                                    break;
                                                case ("ChangeProperty"):
                                                    {
                                                        ComboChoice comboChoice = new ComboChoice(SpannerLanguage.Select + " Spanner " + SpannerLanguage.Property, PropertyOptions());
                                                        // Preselects the option whose key, the text before "
                                                        // -" with spaces removed and Planogram_ in front,
                                                        // equals the column's current code.
                                                        if (comboChoice.Options.Any(fn => "Planogram_" + fn.Split(" -")[0].Replace(" ", string.Empty) == lnItm.Code))
                                                        {
                                                            comboChoice.ChoiceMade = comboChoice.Options.First(fn => "Planogram_" + fn.Split(" -")[0].Replace(" ", string.Empty) == lnItm.Code);
                                                        }
                                                        if (Application.Current.Windows.OfType<RangeTools>().Count() > 0)
                                                        {
                                                            comboChoice.Owner = Application.Current.Windows.OfType<RangeTools>().First();
                                                        }

                                                        if (comboChoice.ShowDialog() == true)
                                                        {
                                                            lnItm.Code = "Planogram_" + comboChoice.ChoiceMade.Split("-")[0].Replace(" ", string.Empty);
                                                            SpannerApp.SelectedAssortmentProductList.ComplileA(SpannerApp.SelectedDocument);
                                                            if (popCell != null) { popCell.Update(); }
                                                        }
                                                    }
                                                    break;
                                                case ("AddSales"):
                                                    AddSalesColumn();
                                                    break;
                                                case ("AddProperty"):
                                                    AddPropertyColumn();
                                                    break;
                                                case ("Save"):
                                                    SaveAssortmentViewSettings();
                                                    break;
                                                case ("Orientation"):
                                                    // Toggles the trailing marker character on the
                                                    // heading and recompiles.
                                                    if (lnItm.Heading.EndsWith("⦜"))
                                                    {
                                                        lnItm.Heading = lnItm.Heading.Replace("⦜", string.Empty);
                                                    }
                                                    else { lnItm.Heading = lnItm.Heading + "⦜"; }

                                                    SpannerApp.SelectedAssortmentProductList.ComplileA(SpannerApp.SelectedDocument);
                                                    if (popCell != null) { popCell.Update(); }
                                                    break;
                                            }
                                        }
                                    }
                                }

                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Hides the column width item when the menu opens on the selected planogram name and shows
        /// it everywhere else.
        /// </summary>
        private void ContextMenu_AssortmentTable_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                var cm = sender as ContextMenu;
                if (cm != null)
                {
                    foreach (var mi in cm.Items.OfType<MenuItem>().Where(m=>m.Tag is string))
                    {                        
                        if ((string)mi.Tag == "ColumnWidth")
                        {
                            if (cm.PlacementTarget is TextBlock)
                            {
                                if ((TextBlock)cm.PlacementTarget == TextBlock_SelectedPlanogramName) { mi.Visibility = Visibility.Collapsed; }
                                else { mi.Visibility = Visibility.Visible; }
                            }
                            else { mi.Visibility = Visibility.Visible; }
                        }
                    }

                }


            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }

        }
        /// <summary>
        /// A planogram passes when no document is selected, there are no planogram filters, or it
        /// passes every filter. A filter with no selections passes everything; an include filter
        /// (InOut true) needs the planogram's value for that classification among the selections,
        /// and an exclude filter needs it absent. Example: an include filter with selections A and
        /// B passes only planograms valued A or B.
        /// </summary>
        private void CollectionViewSource_SelectedDocumentPlanograms_Filter(object sender, FilterEventArgs e)
        {
            e.Accepted = SpannerApp.SelectedDocument == null || SpannerApp.SelectedDocument.PlanogramFilter.Count == 0 || SpannerApp.SelectedDocument.PlanogramFilter.All(s => s.Selections.Count == 0 || (s.InOut && s.Selections.Contains(((PlanogramObj)e.Item).Classification(s.Classification))) || (!s.InOut && !s.Selections.Contains(((PlanogramObj)e.Item).Classification(s.Classification))));
        }
        /// <summary>
        /// Same rule as the planogram filter, reading the product's classification at each filter's
        /// index; with no filters every product passes.
        /// </summary>
        private bool FilterProduct(ProductObj product)
        {
            return product.Doc.ProductFilter.Count == 0 || product.Doc.ProductFilter.All(s => s.Selections.Count == 0 || (s.InOut && s.Selections.Contains(product.Classifications[s.ClassificationIndex])) || (!s.InOut && !s.Selections.Contains(product.Classifications[s.ClassificationIndex])));

        }
        /// <summary>
        /// True when both scatter values are finite and inside the document's current bounds, as
        /// stored by UpdateScatter.
        /// </summary>
        private bool DataInScope(ProductObj product)
        {
            return double.IsFinite(product.RangeToolsXValue) && double.IsFinite(product.RangeToolsYValue) && product.RangeToolsXValue >= product.Doc.rangeToolsXMin && product.RangeToolsXValue <= product.Doc.rangeToolsXMax && product.RangeToolsYValue >= product.Doc.rangeToolsYMin && product.RangeToolsYValue <= product.Doc.rangeToolsYMax;
        }
        /// <summary>
        /// With no planogram filter, any position counts. Otherwise the planograms passing the
        /// filter are joined to the product's positions, and one match is enough.
        /// </summary>
        private bool ProductOnFilteredPlan(ProductObj product)
        {
            if (product.Doc.PlanogramFilter.Count == 0) { return product.Positions.Count > 0; }
            return product.Doc.Planograms.Where(pln => product.Doc.PlanogramFilter.All(s => s.Selections.Count == 0 || (s.InOut && s.Selections.Contains(pln.Classification(s.Classification))) || (!s.InOut && !s.Selections.Contains(pln.Classification(s.Classification))))).Join(product.Positions, pln => pln, psn => psn.Planogram, (pln, psn) => 1).Count() > 0;
        }
        /// <summary>
        /// Product scope 0 keeps every product. Otherwise the planogram scope decides: 0 any
        /// position, 1 a planogram passing the filter, 2 the selected planogram, 3 a filtered
        /// planogram whose status equals compareFrom or compareTo, 4 the selected or the comparison
        /// planogram. Any other value excludes the product.
        /// </summary>
        private bool ProductOnPlan(ProductObj product)
        {
            if (product.Doc.App.RangeToolsScatterProductScopeIndex == 0) { return true; }

            switch (product.Doc.App.RangeToolsPlanogramScopeIndex)
            {
                case (0):
                    return product.Positions.Count > 0;
                case (1):
                    return ProductOnFilteredPlan(product);
                case (2):
                    return product.Doc.SelectedPlanogram != null && product.Positions.Any(psn => psn.Planogram == product.Doc.SelectedPlanogram);
                case (3):
                    return product.Doc.Planograms.Where(pln => (pln.Status == product.Doc.compareFrom || pln.Status == product.Doc.compareTo) && product.Doc.PlanogramFilter.All(s => s.Selections.Count == 0 || (s.InOut && s.Selections.Contains(pln.Classification(s.Classification))) || (!s.InOut && !s.Selections.Contains(pln.Classification(s.Classification))))).Join(product.Positions, pln => pln, psn => psn.Planogram, (pln, psn) => 1).Count() > 0;
                case (4):
                    return product.Positions.Any(psn => (product.Doc.SelectedPlanogram != null && psn.Planogram == product.Doc.SelectedPlanogram) || (product.Doc.ComparisonPlan != null && psn.Planogram == product.Doc.ComparisonPlan));
                default:
                    return false;
            }
        }
        /// <summary>
        /// Scatter list filter: the product passes the product filter, lies inside the current
        /// bounds and meets the planogram scope.
        /// </summary>
        private void CollectionViewSource_SelectedDocumentProducts_Filter(object sender, FilterEventArgs e)
        {
            e.Accepted = FilterProduct((ProductObj)e.Item) && DataInScope((ProductObj)e.Item) && ProductOnPlan((ProductObj)e.Item);
        }
        private void CollectionViewSource_SelectedDocumentGroupedProducts_Filter(object sender, FilterEventArgs e)
        {
            e.Accepted = FilterProduct((ProductObj)e.Item);
        }
        /// <summary>
        /// Name-sorted list filter: the product filter, every name word, and the planogram filter
        /// unless the matrix scope index is 0.
        /// </summary>
        private void CollectionViewSource_SelectedDocumentProductsSortedName_Filter(object sender, FilterEventArgs e)
        {
            e.Accepted = FilterProduct((ProductObj)e.Item) && ProductNameFilterCheck((ProductObj)e.Item)  && (maxtrix1ProdScopeIndex == 0 || ProductOnFilteredPlan((ProductObj)e.Item));
        }
        /// <summary>
        /// Each non-empty word must occur in the name, ignoring case; an empty word list accepts
        /// every product.
        /// </summary>
        private bool ProductNameFilterCheck(ProductObj product)
        {
            if (productNameParts.Length == 0) { return true; }
            return productNameParts.All(s => s.Length == 0 || product.Name.Contains(s, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Refreshes the planogram, name-sorted and grouped views so their filters run again; a
        /// missing resource or view is skipped.
        /// </summary>
        public void PlanogramFilterChanged()
        {
            try
            {
                var rsrc = Resources["SelectedDocumentPlanograms"];
                if (rsrc != null)
                {
                    CollectionViewSource cvs = rsrc as CollectionViewSource;
                    if (cvs != null && cvs.View != null)
                    {
                        cvs.View.Refresh();
                    }
                }


                var rsrc2 = Resources["SelectedDocumentProductsSortedName"];
                if (rsrc2 != null)
                {
                    CollectionViewSource cvs = rsrc2 as CollectionViewSource;
                    if (cvs != null && cvs.View != null)
                    {
                        cvs.View.Refresh();
                    }
                }
                var rsrc3 = Resources["SelectedDocumentProductsGrouped"];
                if (rsrc3 != null)
                {
                    CollectionViewSource cvs = rsrc3 as CollectionViewSource;
                    if (cvs != null && cvs.View != null)
                    {
                        cvs.View.Refresh();
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Commits an edited planogram number when the text box loses focus, reading the bound
        /// property by reflection. Stores (int) and Weighted (double) change only through an
        /// undoable "Change Planogram Details" action holding the name, old and new value, and only
        /// for a non-negative, changed value. Unparsable text raises the property change so the box
        /// shows the stored value again; other property names are ignored.
        /// </summary>
        private void TextBox_PlanogramCoding_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                var txt = sender as TextBox;
                if (txt != null)
                {
                    var pln = txt.DataContext as PlanogramObj;
                    if (pln != null)
                    {
                        var bindingExpression = txt.GetBindingExpression(TextBox.TextProperty);
                        if (bindingExpression != null)
                        {
                            Type t = typeof(PlanogramObj);
                            PropertyInfo property = t.GetProperty(bindingExpression.ResolvedSourcePropertyName);
                            if (property != null)
                            {
                                var propertyValue = property.GetValue(pln);
                                switch (bindingExpression.ResolvedSourcePropertyName)
                                {
                                    case ("Stores"):                                        
                                        if (propertyValue is int)
                                        {
                                            int oldValue = (int)propertyValue;
                                            int newValue;
                                            if (int.TryParse(txt.Text, out newValue))
                                            {
                                                if (newValue >= 0 && newValue != oldValue) 
                                                {
                                                    var doneDifferences = new List<Tuple<string, object, object>>();
                                                    doneDifferences.Add(new Tuple<string, object, object>("Stores", oldValue, newValue));
                                                    pln.Doc.AddAndDo(new DoingObj(pln.Doc) { doingAction = "Change Planogram Details", targetObject = pln, referenceObject1 = doneDifferences });
                                                }
                                            }
                                            else{ pln.CallPropertyChanged("Stores"); }
                                        }
                                        break;
                                    case ("Weighted"):
                                        if(propertyValue is double)
                                        {
                                            double oldValue = (double)propertyValue;
                                            double newValue;
                                            if (double.TryParse(txt.Text, out newValue))
                                            {
                                                if (newValue >= 0 && newValue != oldValue)
                                                {
                                                    var doneDifferences = new List<Tuple<string, object, object>>();
                                                    doneDifferences.Add(new Tuple<string, object, object>("Weighted", oldValue, newValue));
                                                    pln.Doc.AddAndDo(new DoingObj(pln.Doc) { doingAction = "Change Planogram Details", targetObject = pln, referenceObject1 = doneDifferences });
                                                }
                                            }
                                            else { pln.CallPropertyChanged("Weighted"); }
                                        }
                                        break;

                                }
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Records a classification chosen from a list as an undoable action carrying the
        /// PropertyInfo, the old value and the new one. A null selection, or a value ObjectsEqual
        /// reports as equal, creates no action.
        /// </summary>
        private void ComboBox_PlanogramCoding_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var cmb = sender as ComboBox;
                if (cmb != null)
                {
                    var pln = cmb.DataContext as PlanogramObj;
                    if (pln != null)
                    {
                        var bindingExpression = cmb.GetBindingExpression(Selector.SelectedValueProperty);
                        if (bindingExpression != null)
                        {
                            Type t = typeof(PlanogramObj);
                            PropertyInfo property = t.GetProperty(bindingExpression.ResolvedSourcePropertyName);
                            if (property != null)
                            {
                                var propertyValue = property.GetValue(pln);
                                if (cmb.SelectedValue != null && !ObjectsEqual(propertyValue, cmb.SelectedValue))
                                {
                                    pln.Doc.AddAndDo(new DoingObj(pln.Doc) { doingAction = "Change Planogram Classification", targetObject = pln, doingReference = bindingExpression.ResolvedSourcePropertyName, referenceObject1 = property, referenceObject2 = propertyValue, referenceObject3 = cmb.SelectedValue });
                                }

                            }

                        }
                    }

                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Compares by value only for matching Boolean, Int32, Int64, Double or String types. A
        /// null on either side, differing types such as a boxed int and a boxed long, or any other
        /// type all give false, so callers treat them as changed; NaN doubles also compare unequal.
        /// </summary>
        private bool ObjectsEqual(object obj1, object obj2)
        {
            if (obj1 == null || obj2 == null) { return false; }

            Type obj1Type = obj1.GetType();
            Type obj2Type = obj2.GetType();
            if (obj1Type != obj2Type) { return false; }
            switch (obj1Type.Name)
            {
                case ("Boolean"):
                    return (bool)obj1 == (bool)obj2;
                case ("Int32"):
                    return (int)obj1 == (int)obj2;
                case ("Int64"):
                    return (long)obj1 == (long)obj2;
                case ("Double"):
                    return (double)obj1 == (double)obj2;
                case ("String"):
                    return (string)obj1 == (string)obj2;
                default:
                    return false;
            }
        }
        private void TextBlock_PlanogramCoding_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ClickCount > 1)
                {
                    var tb = sender as TextBlock;
                    if (tb != null)
                    {
                        var pln = tb.DataContext as PlanogramObj;
                    }
                }

            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Commits text typed into an editable classification combo when it loses focus: a string
        /// selection wins, otherwise the typed text is used. Only string properties are handled,
        /// and an unchanged value creates no action.
        /// </summary>
        private void ComboBox_PlanogramCoding_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                var cmb = sender as ComboBox;
                if (cmb != null)
                {
                    var pln = cmb.DataContext as PlanogramObj;
                    if (pln != null)
                    {
                        var bindingExpression = cmb.GetBindingExpression(Selector.SelectedValueProperty);
                        if (bindingExpression != null)
                        {
                            Type t = typeof(PlanogramObj);
                            PropertyInfo property = t.GetProperty(bindingExpression.ResolvedSourcePropertyName);
                            if (property != null)
                            {
                                var propertyValue = property.GetValue(pln);
                                var newValue = cmb.SelectedValue != null && cmb.SelectedValue is string ? (string)cmb.SelectedValue : cmb.Text;
                                if (propertyValue is string && (string)propertyValue != newValue)
                                {
                                    pln.Doc.AddAndDo(new DoingObj(pln.Doc) { doingAction = "Change Planogram Classification", targetObject = pln, doingReference = bindingExpression.ResolvedSourcePropertyName, referenceObject1 = property, referenceObject2 = propertyValue, referenceObject3 = newValue });
                                }

                            }

                        }
                    }

                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// On focus, raises a change on the document for the property that feeds the combo's items,
        /// so its list is rebuilt before the user picks.
        /// </summary>
        private void ComboBox_PlanogramCoding_GotFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                var cmb = sender as ComboBox;
                if (cmb != null)
                {
                    var pln = cmb.DataContext as PlanogramObj;
                    if (pln != null)
                    {
                        var bindingExpression = cmb.GetBindingExpression(ItemsControl.ItemsSourceProperty);
                        if (bindingExpression != null)
                        {
                            pln.Doc.CallPropertyChanged(bindingExpression.ResolvedSourcePropertyName);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Steps back one drill-down: removes the last product filter and shows its classification
        /// on the axis of the clicked cell. XIndex −1 marks a row header, so the row view changes;
        /// otherwise the column view does.
        /// </summary>
        private void MenuItem_DrillBack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem)
                {
                    var mi = sender as MenuItem;
                    var pmo = mi.DataContext as ProductMatrixCellObj;
                    if (pmo != null)
                    {
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.ProductFilter.Count > 0)
                        {
                            int index = SpannerApp.SelectedDocument.ProductFilter.Last().ClassificationIndex;
                            SpannerApp.SelectedDocument.ProductFilter.RemoveAt(SpannerApp.SelectedDocument.ProductFilter.Count - 1);
                            if (pmo.XIndex == -1) { SpannerApp.SelectedDocument.RowViewIndex = index; }
                            else { SpannerApp.SelectedDocument.ColumnViewIndex = index; }
                            SpannerApp.SelectedDocument.ProductFilterChanged();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Drills into a header: adds a product filter on the axis's current classification limited
        /// to the clicked header's text, then switches that axis to the classification picked in
        /// the submenu. Example: with rows by category, drilling into header X and picking brand
        /// filters to category X and shows brands as rows.
        /// </summary>
        private void MenuItem_DrillDown_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem)
                {
                    var mi = sender as MenuItem;
                    var pmo = mi.DataContext as ProductMatrixCellObj;
                    if (pmo != null)
                    {
                        if (SpannerApp.SelectedDocument != null)
                        {
                            string selectionString = pmo.XIndex == -1 ? pmo.YHeader : pmo.XHeader;
                            int classificationIndex = pmo.XIndex == -1 ? SpannerApp.SelectedDocument.RowViewIndex : SpannerApp.SelectedDocument.ColumnViewIndex;
                            MenuItem innerMenuItem = e.OriginalSource as MenuItem;
                            if (innerMenuItem != null)
                            {
                                var clssfctn = innerMenuItem.DataContext as string;
                                if (clssfctn != null)
                                {
                                    int index = SpannerApp.SelectedDocument.ClassificationHeadings.IndexOf(clssfctn);
                                    SelectionObj newSelection = new SelectionObj(SpannerApp.SelectedDocument);
                                    newSelection.ClassificationIndex = classificationIndex;
                                    newSelection.Selections.Add(selectionString);
                                    SpannerApp.SelectedDocument.ProductFilter.Add(newSelection);
                                    newSelection.UpdateOptions();
                                    if (pmo.XIndex == -1) { SpannerApp.SelectedDocument.RowViewIndex = index; }
                                    else { SpannerApp.SelectedDocument.ColumnViewIndex = index; }
                                    SpannerApp.SelectedDocument.ProductFilterChanged();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Keeps the two axes' outlet choices in step. When the combo whose bound property name
        /// contains X picks an outlet different from the Y axis's, the Y axis follows: with
        /// RangeToolsYSource 0 only if the user answers Yes, otherwise without asking. The other
        /// combo does the same for the X axis.
        /// </summary>
        private void ComboBox_ScatterOutlet_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var cmb = sender as ComboBox;
                if (cmb != null && SpannerApp.SelectedDocument != null)
                {
                    var bindingExp = cmb.GetBindingExpression(Selector.SelectedIndexProperty);
                    if(bindingExp != null)
                    {
                        if (bindingExp.ResolvedSourcePropertyName.Contains("X"))
                        {
                            if (SpannerApp.SelectedDocument.rangeToolsYSalesOutletSelectedIndex != cmb.SelectedIndex)
                            {
                                if (SpannerApp.SelectedDocument.RangeToolsYSource == 0)
                                {
                                    if (MessageBox.Show(SpannerLanguage.Also + " " + SpannerLanguage.Change + " Y-" + SpannerLanguage.Axis, SpannerLanguage.Change + " " + SpannerLanguage.Axis + "?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                    {
                                        SpannerApp.SelectedDocument.RangeToolsYSalesOutletSelectedIndex = cmb.SelectedIndex;
                                    }
                                }
                                else { SpannerApp.SelectedDocument.RangeToolsYSalesOutletSelectedIndex = cmb.SelectedIndex; }
                            }
                        }
                        else
                        {
                            if (SpannerApp.SelectedDocument.rangeToolsXSalesOutletSelectedIndex != cmb.SelectedIndex)
                            {
                                if (SpannerApp.SelectedDocument.RangeToolsXSource == 0)
                                {
                                    if (MessageBox.Show(SpannerLanguage.Also + " " + SpannerLanguage.Change + " X-" + SpannerLanguage.Axis, SpannerLanguage.Change + " " + SpannerLanguage.Axis + "?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                    {
                                        SpannerApp.SelectedDocument.RangeToolsXSalesOutletSelectedIndex = cmb.SelectedIndex;
                                    }
                                }
                                else { SpannerApp.SelectedDocument.RangeToolsXSalesOutletSelectedIndex = cmb.SelectedIndex; }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }


        /// <summary>
        /// Opens a popup listing the main and comparison planograms, with Union dropping
        /// duplicates, each flagged by whether the product has a position on it, and keeps the
        /// product in the popup's Tag for CheckBox_ProdPlan_Checked. If the product is on the
        /// selected planogram, all its positions there become that planogram's selection.
        /// </summary>
        private void Ellipse_ScatterPoint_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if(sender is Ellipse)
                {
                    var el = sender as Ellipse;
                    var product = el.DataContext as ProductObj;
                    if(product != null)
                    {
                        ItemsControl_ProductPlanograms.ItemsSource = product.Doc.RangeToolsMainPlans.Union(product.Doc.RangeToolsComparePlans).GroupJoin(product.Positions, pln => pln, psn => psn.Planogram, (pln, psn) => new BoolStringObj(psn.Count() > 0, pln.Name));
                        Popup_ProductPlanograms.Tag = product;
                        Popup_ProductPlanograms.IsOpen = true;

                        if(product.Doc.SelectedPlanogram != null && product.OnSelectedPlanogram)
                        {
                            product.Doc.SelectedPlanogram.DeSelectAll();
                            foreach (var psn in product.Positions.Where(psn => psn.Planogram == product.Doc.SelectedPlanogram))
                            {
                                product.Doc.SelectedPlanogram.SelectObject(psn);
                                
                            }
                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

       

        /// <summary>
        /// Adds or removes the product's position on the planogram named by the checkbox, matching
        /// by name and taking the first match. Acts only when the checkbox state differs from
        /// whether a position exists; a product without dimensions has the checkbox put back.
        /// </summary>
        private void CheckBox_ProdPlan_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                var cb = sender as CheckBox;
                if(cb != null)
                {
                    var checkDesc = cb.DataContext as BoolStringObj;
                    if(checkDesc != null)
                    {
                        var product = Popup_ProductPlanograms.Tag as ProductObj;
                        if(product != null)
                        {
                            var planogram = product.Doc.Planograms.FirstOrDefault(pln => pln.Name == checkDesc.Desc);
                            if (planogram != null)
                            {
                                bool og = product.Positions.Any(psn => psn.Planogram == planogram);
                                if (cb.IsChecked != og)
                                {
                                    if (product.HasDimensions)
                                    {
                                        SpannerApp.SelectedDocument.AddAndDo(product.AddRemovePosition(planogram));
                                        Update();
                                    }
                                    else
                                    {
                                        cb.IsChecked = og;
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Keeps the header strips aligned with the scrolled body: each blank corner rectangle
        /// shows when the matching scrollbar does, the product header follows the vertical offset
        /// and the planogram header the horizontal one. Each header is taken as the first visual
        /// child of its items control, expected to be a Border around a ScrollViewer; any other
        /// shape is skipped.
        /// </summary>
        private void ScrollViewer_ProductPlanogramPanelTemplate_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                var sv = sender as ScrollViewer;
                if(sv != null)
                {
                    Rectangle_BlankProductHeaders.Visibility = sv.ComputedHorizontalScrollBarVisibility;
                    Rectangle_BlankPlanHeaders.Visibility = sv.ComputedVerticalScrollBarVisibility;
                    var firstProduct = VisualTreeHelper.GetChild(ItemsControl_ProdXPlan_Prods, 0);
                    if (firstProduct != null)
                    {
                        var border = firstProduct as Border;
                        if (border != null)
                        {
                            var innerScrollViewer = border.Child as ScrollViewer;
                            if(innerScrollViewer != null)
                            {
                                innerScrollViewer.ScrollToVerticalOffset(sv.VerticalOffset);
                            }
                        }
                    }
                    var firstPlan = VisualTreeHelper.GetChild(ItemsControl_ProdXPlan_Plans, 0);                    
                    if(firstPlan != null)
                    {
                        var border = firstPlan as Border;
                        if(border != null)
                        {
                            var innerScrollViewer = border.Child as ScrollViewer;
                            if(innerScrollViewer != null)
                            {
                                innerScrollViewer.ScrollToHorizontalOffset(sv.HorizontalOffset);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Double-clicking a cell's dot toggles the product's position on that planogram as an
        /// undoable action. The product is found by walking up the visual tree through a Border and
        /// a ContentPresenter to the StackPanel whose DataContext is the product; any other
        /// structure does nothing.
        /// </summary>
        private void Ellipse_ProductPlanogramMatrix_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if(e.ClickCount > 1)
                {
                    var elps = sender as Ellipse;
                    if(elps != null)
                    {
                        var pln = elps.DataContext as PlanogramObj;
                        if(pln != null)
                        {
                            var border = elps.Parent as Border;
                            if(border != null)
                            {
                                var cPres = VisualTreeHelper.GetParent(border) as ContentPresenter;
                                if(cPres != null)
                                {
                                    var sPan = VisualTreeHelper.GetParent(cPres) as StackPanel;
                                    if(sPan != null)
                                    {
                                        var product = sPan.DataContext as ProductObj;
                                        if(product != null)
                                        {
                                            product.Doc.AddAndDo(product.AddRemovePosition(pln));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Double-clicking a planogram name makes it the selected planogram unless it already is.
        /// </summary>
        private void TextBlock_ProductPlanogramMatrix_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if(e.ClickCount > 1)
                {
                    var tb = sender as TextBlock;
                    if(tb != null)
                    {
                        var pln = tb.DataContext as PlanogramObj;
                        if(pln != null)
                        {
                            if(pln.Doc.SelectedPlanogram == null || pln.Doc.SelectedPlanogram != pln)
                            {pln.Doc.SelectedPlanogram = pln; }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Opens the same product popup as a matrix cell, filled with the products of the clicked
        /// group.
        /// </summary>
        private void StackPanel_GroupedProducts_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is StackPanel sPan)
                {
                    if (sPan.DataContext is Tuple<string, IEnumerable<ProductObj>> tpl)
                    {
                        if (SpannerApp.SelectedAssortmentProductList != null)
                        {
                            popCell = new AssortmentCellObj(SpannerApp.SelectedAssortmentProductList);
                            popCell.Update(tpl.Item2);
                            ItemsControl_ProductMatrixCellProducts.ItemsSource = popCell.ProductData;
                            ItemsControl_ProductMatrixCellProductsHeadings.ItemsSource = SpannerApp.SelectedAssortmentProductList.HeadingsIDsWidthsRotates;
                            Popup_ProductMatrixCellProducts.IsOpen = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Records an outlet or channel change as an undoable action with the old index in index1
        /// and the new one in index2; the bound property's name decides which of the two it is.
        /// </summary>
        private void ComboBox_Outlet_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if(sender is ComboBox)
                {
                    ComboBox cb = sender as ComboBox;
                    PlanogramObj pln = cb.DataContext as PlanogramObj;
                    if(pln != null)
                    {
                        var bindingExpression = cb.GetBindingExpression(Selector.SelectedIndexProperty);
                        if(bindingExpression != null)
                        {
                            var doing = new DoingObj(pln.Doc) { targetObject = pln, index2 = cb.SelectedIndex };
                            if(bindingExpression.ResolvedSourcePropertyName == "SelectedOutletIndex")
                            {
                                doing.doingAction = "Change Planogram Outlet";
                                doing.index1 = pln.SelectedOutletIndex;
                            }
                            else
                            {
                                doing.doingAction = "Change Planogram Channel";
                                doing.index1 = pln.SelectedChannelIndex;
                            }
                            pln.Doc.AddAndDo(doing);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
    }
    
    


}
