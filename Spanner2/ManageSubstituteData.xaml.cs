/*
 * Backs a window for managing one substitute of the app's selected document, exposing selections,
 * thresholds and display collections to bindings through INotifyPropertyChanged. The measure,
 * year, duration and outlet selections combine into one flat SalesIndex. Setting SalesIndex passes
 * the new index to every substitution gap, and it re-ranks, recolours and reorders the product
 * substitute rows. The constructor binds the product list and sets the default grouping threshold.
 * It may then preselect the four selections from the document's movement protocol, and finally
 * sets the substitute index before calling SetMeasures. Each percentage text property shares a
 * backing field with its numeric twin, so editing either one notifies both.
 */
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for ManageSubstituteData.xaml
    /// </summary>
    public partial class ManageSubstituteData : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies the property changed.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // With no subscribers the event is null and nothing is raised; the property name
            // defaults to the calling member through CallerMemberName.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Calls the property changed.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        public void CallPropertyChanged(string propertyName)
        {
            // Public entry point so other code, and the constructor below, can raise notifications
            // for named properties, such as those whose backing fields were written directly.
            this.NotifyPropertyChanged(propertyName);
        }
        /// <summary>
        /// The initializer runs once when the window is built, so the window keeps the document
        /// that was selected at that moment even if the app's selection changes later.
        /// </summary>
        public DocumentObj Document { get; } = MainWindow.SharedApp.SelectedDocument;

        int selectedSubstituteIndex;
        /// <summary>
        /// Setting the index calls RefreshProductSubstituteSummary before notifying, so bindings to
        /// the index and to the derived SelectedSubstitute string read data that has already been
        /// refreshed.
        /// </summary>
        public int SelectedSubstituteIndex
        {
            get
            {
                return selectedSubstituteIndex;
            }
            set
            {
                selectedSubstituteIndex = value;
                RefreshProductSubstituteSummary();
                NotifyPropertyChanged("SelectedSubstitute");
                NotifyPropertyChanged("SelectedSubstituteIndex");
            }
        }

        int selectedMeasureIndex;
        /// <summary>
        /// Each of the four selection setters (measure, outlet, duration, year) recomputes
        /// SalesIndex before raising its notifications, so rows tied to SalesIndex are already
        /// updated when the change is announced.
        /// </summary>
        public int SelectedMeasureIndex
        {
            get
            {
                return selectedMeasureIndex;
            }
            set
            {
                selectedMeasureIndex = value;
                CalculateSalesIndex();
                NotifyPropertyChanged("SelectedMeasureIndex");
                NotifyPropertyChanged("SelectedMeasure");
            }
        }
        /// <summary>
        /// Looks up the measure at the stored index in the document; it is re-announced whenever
        /// SelectedMeasureIndex changes.
        /// </summary>
        public MeasureObj SelectedMeasure
        {
            get
            {
                return Document.Measures[selectedMeasureIndex];
            }
        }
        int selectedOutletIndex;
        public int SelectedOutletIndex
        {
            get
            {
                return selectedOutletIndex;
            }
            set
            {
                selectedOutletIndex = value;
                CalculateSalesIndex();
                NotifyPropertyChanged("SelectedOutletIndex");
            }
        }
        int selectedDurationIndex;
        public int SelectedDurationIndex
        {
            get
            {
                return selectedDurationIndex;
            }
            set
            {
                selectedDurationIndex = value;
                CalculateSalesIndex();
                NotifyPropertyChanged("SelectedDurationIndex");
            }
        }
        /// <summary>
        /// Starts at 1; the constructor sets it to 0 only for movement entries marked YA or LY.
        /// </summary>
        int selectedYearIndex = 1;
        public int SelectedYearIndex
        {
            get
            {
                return selectedYearIndex;
            }
            set
            {
                selectedYearIndex = value;
                CalculateSalesIndex();
                NotifyPropertyChanged("SelectedYearIndex");
            }
        }

        /// <summary>
        /// Maps the four selections to one position in each product's Sales array: measure varies
        /// fastest, then year (two values), then duration (two values), then outlet. With 3
        /// measures, measure 1, year 1, duration 0 and outlet 2 give 1 + 3 + 0 + 24 = 28. The
        /// result goes through the SalesIndex setter, so the dependent rows are recomputed.
        /// </summary>
        public void CalculateSalesIndex()
        {
            SalesIndex = selectedMeasureIndex + Document.Measures.Count * selectedYearIndex + Document.Measures.Count * 2 * selectedDurationIndex + Document.Measures.Count * 4 * selectedOutletIndex;
        }
        /// <summary>
        /// Assigning SalesIndex always rebuilds the dependent rows, even when the value has not
        /// changed.
        /// </summary>
        int salesIndex;
        public int SalesIndex
        {
            get
            {
                return salesIndex;
            }
            set
            {
                salesIndex = value;
                // Each gap receives the new index and is told that ProductsSales changed, so its
                // bound sales figures are read again.
                foreach (var substitutionGap in SubstitutionGaps)
                {
                    substitutionGap.SalesIndex = value;
                    substitutionGap.CallPropertyChanged("ProductsSales");
                }
                // Item1 and Item2 of each row go to ProductSort to get a rank. The rank sets the
                // background text (String1) and the rank text (String2). String3 gets the
                // product's sales at the new index, formatted with the selected measure's number
                // format.
                foreach (var productSubstitute in ProductSubstitutes)
                {
                    var rank = ProductSort(productSubstitute.Item1, productSubstitute.Item2);
                    productSubstitute.Item3.String1 = ProductBackground(rank);
                    productSubstitute.Item3.String2 = rank.ToString();
                    productSubstitute.Item3.String3 = SelectedMeasure.SelectedNumberFormat.ValueString(productSubstitute.Item1.Sales[salesIndex]);
                }
                // Rows are ordered by their rank text in descending order, compared as strings.
                // The collection is cleared and refilled rather than replaced because the property
                // is get-only and bound views observe this same instance.
                List<Tuple<ProductObj, List<ProductObj>, StringStringStringObj>> temp = ProductSubstitutes.OrderByDescending(tpl => tpl.Item3.String2).ToList();
                ProductSubstitutes.Clear();
                temp.ForEach(tpl => ProductSubstitutes.Add(tpl));
            }
        }

        /// <summary>
        /// Get-only so bindings keep one instance; the SalesIndex setter updates its items in
        /// place.
        /// </summary>
        public ObservableCollection<SubstitutionGapObj> SubstitutionGaps { get; } = new ObservableCollection<SubstitutionGapObj>();
        string[] fltr;

        public List<Tuple<SubstitutionObj.SubstitutionValueObj, ProductObj, ProductObj>> productAsignments = new();
        public List<Tuple<SubstitutionObj.SubstitutionValueObj, double, double, SubstitutionObj, List<SubstitutionObj.SubstitutionValueObj>>> consolidations = new();
        public List<Tuple<ProductObj, SubstitutionObj, double, double, double, double>> substituteValueChanges = new();
        public List<Tuple<ProductObj, SubstitutionObj, List<SubstitutionObj.SubstitutionValueObj>>> additionalSubstitutes = new();
        /// <summary>
        /// Name of the substitute at the selected index, read from the document's substitute list.
        /// </summary>
        public string SelectedSubstitute
        {
            get
            {
                return Document.Substitutes[selectedSubstituteIndex];
            }
        }

        /// <summary>
        /// Each row holds a product, a list of products passed with it to ProductSort, and three
        /// display strings filled by the SalesIndex setter.
        /// </summary>
        public ObservableCollection<Tuple<ProductObj, List<ProductObj>, StringStringStringObj>> ProductSubstitutes { get; } = new ObservableCollection<Tuple<ProductObj, List<ProductObj>, StringStringStringObj>>();

        private double minGroupThreshold;
        /// <summary>
        /// Values outside 0 (inclusive) to 1 (exclusive) are ignored, but both notifications still
        /// fire so a bound control shows the stored value again.
        /// </summary>
        public double MinGroupThreshold
        {
            get
            {
                return minGroupThreshold;
            }
            set
            {
                if (value >= 0 && value < 1)
                {
                    minGroupThreshold = value;
                }
                NotifyPropertyChanged("MinGroupThreshold");
                NotifyPropertyChanged("MinGroupThresholdPercent");
            }
        }
        /// <summary>
        /// Formats the threshold as a percentage with one decimal, so 0.1 displays as 10.0 % in the
        /// current culture's style.
        /// </summary>
        public string MinGroupThresholdPercent
        {
            get
            {
                return string.Format("{0:P1}", minGroupThreshold);
            }
            set
            {
                // Removes the culture's percent symbol, parses the rest in the current culture and
                // divides by 100, so "12.5 %" stores 0.125; text that fails to parse leaves the
                // value unchanged.
                if (!string.IsNullOrEmpty(value) && double.TryParse(value.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, "").Trim(), out double pct))

                    minGroupThreshold = pct / 100;

                NotifyPropertyChanged("MinGroupThresholdPercent");
                NotifyPropertyChanged("MinGroupThreshold");

            }
        }

        /// <summary>
        /// Defaults to 0.5, which MinSplitQualityPercent shows as 50 %.
        /// </summary>
        double minSplitQuality = 0.5;
        /// <summary>
        /// Same guard as MinGroupThreshold: out-of-range values are dropped, and the notifications
        /// still fire so the view reverts to the stored value.
        /// </summary>
        public double MinSplitQuality
        {
            get
            {
                return minSplitQuality;
            }
            set
            {
                if (value >= 0 && value < 1)
                {
                    minSplitQuality = value;
                }
                NotifyPropertyChanged("MinSplitQuality");
                NotifyPropertyChanged("MinSplitQualityPercent");
            }
        }
        public string MinSplitQualityPercent
        {
            get
            {
                return string.Format("{0:P0}", minSplitQuality);
            }
            set
            {
                // Accepts only parsed values from 0 up to but not including 100, so "75" stores
                // 0.75, while "100" or unparsable text keeps the old value. Notifications fire
                // either way, so the bound text is reformatted with no decimals.
                if (!string.IsNullOrEmpty(value) && double.TryParse(value.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, "").Trim(), out double pct) && pct >=0 && pct < 100)

                    minSplitQuality = pct / 100;

                NotifyPropertyChanged("MinSplitQualityPercent");
                NotifyPropertyChanged("MinSplitQuality");

            }
        }

        public List<List<string>> unmatchedRemoved = new();
        public List<List<ProductXRecord>> productXRecords = new();
        public Dictionary<ProductObj, int> productIndices = new();
        public List<List<string>> groupNames = new();

        public ObservableCollection<ProductGroupingRecord> ProductGrouping { get; } = new ObservableCollection<ProductGroupingRecord>();
        public ObservableCollection<GroupOutlineRecord> GroupOutlines { get; } = new ObservableCollection<GroupOutlineRecord>();
        private List<ProductObj> excludeFromGrouping = new();

        /// <summary>
        /// The canvas size properties only store the value and announce it; they trigger no layout
        /// work themselves.
        /// </summary>
        double groupCanvasWidth;
        public double GroupCanvasWidth
        {
            get
            {
                return groupCanvasWidth;
            }
            set
            {
                groupCanvasWidth = value;
                NotifyPropertyChanged("GroupCanvasWidth");
            }
        }
        double groupCanvasHeight;
        public double GroupCanvasHeight
        {
            get
            {
                return groupCanvasHeight;
            }
            set
            {
                groupCanvasHeight = value;
                NotifyPropertyChanged("GroupCanvasHeight");
            }
        }

        double treeCanvasWidth;
        public double TreeCanvasWidth
        {
            get
            {
                return treeCanvasWidth;
            }
            set
            {
                treeCanvasWidth = value;
                NotifyPropertyChanged("TreeCanvasWidth");
            }
        }
        double treeCanvasHeight;
        public double TreeCanvasHeight
        {
            get
            {
                return treeCanvasHeight;
            }
            set
            {
                treeCanvasHeight = value;
                NotifyPropertyChanged("TreeCanvasHeight");
            }
        }

        public ObservableCollection<ProductXRecord> ProductXRecords { get; } = new ObservableCollection<ProductXRecord>();
        public ObservableCollection<Tuple<ProductObj, int, double>> GroupedProductsLeft { get; } = new ObservableCollection<Tuple<ProductObj, int, double>>();
        public ObservableCollection<Tuple<ProductObj, int, double>> GroupedProductsTop { get; } = new ObservableCollection<Tuple<ProductObj, int, double>>();
        public ObservableCollection<TreeLineRecord> TreeLines { get; } = new ObservableCollection<TreeLineRecord>();
        public ObservableCollection<TreeBoxRecord> TreeBoxes { get; } = new ObservableCollection<TreeBoxRecord>();
        public ObservableCollection<TreeNoteRecord> TreeNotes { get; } = new ObservableCollection<TreeNoteRecord>();
        private Dictionary<ProductObj, (double width, string color)> productEdges = new();
        public ObservableCollection<GroupNode> GroupNodes { get; } = new ObservableCollection<GroupNode>();
        public ObservableCollection<Tuple<GroupNode, GroupNode, double, double, List<ProductObj>>> Incoherence { get; } = new ObservableCollection<Tuple<GroupNode, GroupNode, double, double, List<ProductObj>>>();
        public ObservableCollection<GroupNode> IncoherentGroupNodes { get; } = new ObservableCollection<GroupNode>();

        int incoherentProducts;
        public int IncoherentProducts
        {
            get
            {
                return incoherentProducts;
            }
            set
            {
                incoherentProducts = value;
                NotifyPropertyChanged("IncoherentProducts");
            }
        }

        public ObservableCollection<Tuple<double, double, string, string>> FitPoints { get; } = new ObservableCollection<Tuple<double, double, string, string>>();
        public ObservableCollection<Tuple<string, string>> LegendPoints { get; } = new ObservableCollection<Tuple<string, string>>();
        public ObservableCollection<Tuple<double, double, double, double, string, string>> FitLines { get; } = new ObservableCollection<Tuple<double, double, double, double, string, string>>();
        public ObservableCollection<Tuple<string, string>> LegendLines { get; } = new ObservableCollection<Tuple<string, string>>();

        /// <summary>
        /// The three measure properties have no side effect beyond their notification.
        /// </summary>
        MeasureObj demandMeasure;
        public MeasureObj DemandMeasure
        {
            get
            {
                return demandMeasure;
            }
            set
            {
                demandMeasure = value;
                NotifyPropertyChanged("DemandMeasure");
            }
        }

        MeasureObj distributionMeasure;
        public MeasureObj DistributionMeasure
        {
            get
            {
                return distributionMeasure;
            }
            set
            {
                distributionMeasure = value;
                NotifyPropertyChanged("DistributionMeasure");
            }
        }
        MeasureObj rateOfSaleMeasure;
        public MeasureObj RateOfSaleMeasure
        {
            get
            {
                return rateOfSaleMeasure;
            }
            set
            {
                rateOfSaleMeasure = value;
                NotifyPropertyChanged("RateOfSaleMeasure");
            }
        }
        /// <summary>
        /// Separate from SelectedDurationIndex; setting it does not recompute SalesIndex.
        /// </summary>
        int durationIndex;
        public int DurationIndex
        {
            get
            {
                return durationIndex;
            }
            set
            {
                durationIndex = value;
                NotifyPropertyChanged("DurationIndex");
            }
        }

        /// <summary>
        /// InitializeComponent runs first so the Resources dictionary exists. Any exception in the
        /// setup goes to the app's error handler, and the constructor returns normally with
        /// whatever state was set before the failure.
        /// </summary>
        public ManageSubstituteData(int subsIndex)
        {
            this.InitializeComponent();
            try
            {
                // The product picker of the unmatched tab lists the document's products.
                if (Resources["CollectionViewSource_Products"] is System.Windows.Data.CollectionViewSource cvs) cvs.Source = Document.Products;
                // Set through the property so its range check and notifications apply; 0.1 passes
                // the check.
                MinGroupThreshold = 0.1;

                // Preselection from the movement protocol happens only when at least one sales
                // slot has a positive total over all products, counting non-finite values as 0.
                // The range is measures × outlets × 4, the span CalculateSalesIndex addresses with
                // its two year and two duration values; 3 measures and 2 outlets give 24 slots.
                if (Enumerable.Range(0, Document.Measures.Count * Document.Outlets.Count * 4)
                              .Select(i => (index: i, sum: Document.Products.Sum(pr => double.IsFinite(pr.Sales[i])
                                                                                               ? pr.Sales[i]
                                                                                               : 0)))
                              .Where(fn => fn.sum > 0).ToList().Count > 0)
                {
                    if (Document.SelectedPlanogram != null)
                    {
                        // The planogram qualifies when it has either an outlet or a channel
                        // selected.
                        if (Document.SelectedPlanogram.SelectedOutletIndex > -1 || Document.SelectedPlanogram.SelectedChannelIndex > -1)
                        {
                            // The first protocol entry whose measure exists in the document and
                            // whose outlet or channel index is valid is used; the break skips all
                            // later entries.
                            foreach (var mv in Document.movementProtocol)
                            {
                                int measureInx = Document.Measures.IndexOf(mv.Item1);
                                if (measureInx > -1)
                                {
                                    // An Item2 of "Outlet" takes the planogram's outlet index, and
                                    // any other value takes its channel index; -1 means none is
                                    // selected, and the entry is passed over.
                                    int outletInd = mv.Item2 == "Outlet" ? Document.SelectedPlanogram.SelectedOutletIndex : Document.SelectedPlanogram.SelectedChannelIndex;
                                    if (outletInd > -1)
                                    {
                                        // Backing fields are written directly so the four setters,
                                        // each of which would call CalculateSalesIndex, do not run
                                        // here; the notifications below announce the new values
                                        // instead.
                                        selectedMeasureIndex = measureInx;
                                        selectedOutletIndex = outletInd;
                                        // A duration of 1 maps to index 0 and anything else maps
                                        // to 1; a year of "YA" or "LY" maps to 0 and anything else
                                        // maps to 1.
                                        selectedDurationIndex = mv.Item3 == 1 ? 0 : 1;
                                        selectedYearIndex = ((mv.Item4 == "YA") || (mv.Item4 == "LY")) ? 0 : 1;

                                        CallPropertyChanged("SelectedMeasureIndex");
                                        CallPropertyChanged("SelectedOutletIndex");
                                        CallPropertyChanged("SelectedDurationIndex");
                                        CallPropertyChanged("SelectedYearIndex");

                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                // Set through the property after any preselection, so
                // RefreshProductSubstituteSummary runs and SelectedSubstitute is announced. The
                // SelectedSubstitute getter needs subsIndex to be a valid position in
                // Document.Substitutes.
                SelectedSubstituteIndex = subsIndex;
                // Called last, once the substitute and selection indices are in place.
                SetMeasures();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
