using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Spanner2 {
    /// <summary>An open Spanner document: its planograms, products, measures, outlets, classifications, filters, highlights,
    /// undos and comparison state. It is saved to and opened from a .spanner file (DocumentObj.File.cs).</summary>
    public partial class DocumentObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        private static int nextID = 1;

        /// <summary>The document's number in this session.</summary>
        public int id;

        public AppObj App { get; set; }
        public AppObj SpannerApp { get => App; set => App = value; }

        public DocumentObj(AppObj app, string name) {
            id = nextID++;
            App = app;
            this.name = name;
            undoLimit = app?.undoLimit ?? 50;
            // A new document takes its sales periods, their names and its inventory model from the settings (an opened file's own
            // values then replace them).
            string[] times = Properties.Settings.Default.Time1Time2.Split('|'), names = Properties.Settings.Default.PreviousLatest.Split('|');
            if (int.TryParse(times[0], out int t1)) time1 = t1;
            if (times.Length > 1 && int.TryParse(times[1], out int t2)) time2 = t2;
            previous = names[0].Replace("<pipe>", "|");
            if (names.Length > 1) latest = names[1].Replace("<pipe>", "|");
            if (app != null) { List<double> inventory = app.DefaultInventoryValues(Properties.Settings.Default.InventoryModel); caseRule = inventory[0]; minimumDaysCover = inventory[1]; desiredDaysCover = inventory[2]; }
            Planograms.CollectionChanged += (s, e) => { IsChanged = true; NotifyPropertyChanged(nameof(Planograms)); };
            Products.CollectionChanged += (s, e) => { IsChanged = true; NotifyPropertyChanged(nameof(Products)); };
            Highlight = new HighlightSettingsObj() { Type = "None" };
        }

        #region identity and file

        private string name;
        public string Name { get => name; set { name = value; IsChanged = true; NotifyPropertyChanged(); } }

        private string comments = string.Empty;
        public string Comments { get => comments; set { comments = value; IsChanged = true; NotifyPropertyChanged(); } }

        /// <summary>The file the document was opened from or last saved to (null for a new document).</summary>
        public string filePath;
        public string FilePath => filePath;

        private bool isChanged;
        /// <summary>True when the document has changes that aren't saved.</summary>
        public bool IsChanged { get => isChanged; set { if (isChanged != value) { isChanged = value; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(Title)); } } }

        /// <summary>The name the document's tab shows: its name, starred while changed.</summary>
        public string Title => name + (isChanged ? " *" : string.Empty);

        /// <summary>True for the app's selected document.</summary>
        public bool Current => App != null && App.SelectedDocument == this;

        #endregion

        #region model

        public ObservableCollection<PlanogramObj> Planograms { get; } = new ObservableCollection<PlanogramObj>();
        public ObservableCollection<ProductObj> Products { get; } = new ObservableCollection<ProductObj>();
        public ObservableCollection<MeasureObj> Measures { get; } = new ObservableCollection<MeasureObj>();
        public ObservableCollection<CalculatedMeasureObj> CalculatedMeasures { get; } = new ObservableCollection<CalculatedMeasureObj>();
        public ObservableCollection<string> Outlets { get; } = new ObservableCollection<string>();
        /// <summary>The channels the outlets are grouped in.</summary>
        public ObservableCollection<string> Channels { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> ClassificationHeadings { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> PlanogramClassificationHeadings { get; } = new ObservableCollection<string>();
        public List<CalculatedClassification> CalculatedClassifications { get; set; } = new List<CalculatedClassification>();
        /// <summary>The names of the substitute data sets; each product's Substitutes hold one list per set, in this order.</summary>
        public ObservableCollection<string> Substitutes { get; } = new ObservableCollection<string>();
        /// <summary>Per substitute data set, the imported rows that matched no product.</summary>
        public List<List<List<string>>> unmatchedSubstitutes = new List<List<List<string>>>();
        public ObservableCollection<BitmapSource> ImageResources { get; } = new ObservableCollection<BitmapSource>();
        public ObservableCollection<AnimationObj> Animations { get; } = new ObservableCollection<AnimationObj>();
        /// <summary>How movement is worked out: the measure, the outlet, the time index and the time description.</summary>
        public List<Tuple<MeasureObj, string, int, string>> movementProtocol = new List<Tuple<MeasureObj, string, int, string>>();
        /// <summary>Edits of products to export to their library: the product, the action, its time and what changed.</summary>
        public List<Tuple<ProductObj, string, DateTime, string>> productEdits = new List<Tuple<ProductObj, string, DateTime, string>>();

        private PlanogramObj selectedPlanogram;
        public PlanogramObj SelectedPlanogram {
            get => selectedPlanogram;
            set {
                if (selectedPlanogram == value) return;
                selectedPlanogram = value;
                NotifyPropertyChanged();
                if (App?.Main != null && App.SelectedDocument == this) App.RefreshReportIfShown();
            }
        }

        // Sales data periods: how many weeks each of the two periods holds, and what the latest and previous data are called
        // (unless the settings give them: see the constructor).
        private int time1 = 52, time2 = 13;
        private string latest = string.Empty, previous = string.Empty;
        public int Time1 { get => time1; set { time1 = value; IsChanged = true; NotifyPropertyChanged(); } }
        public int Time2 { get => time2; set { time2 = value; IsChanged = true; NotifyPropertyChanged(); } }
        public string Latest { get => latest; set { latest = value; IsChanged = true; NotifyPropertyChanged(); } }
        public string Previous { get => previous; set { previous = value; IsChanged = true; NotifyPropertyChanged(); } }

        private int defaultSelectedOutletIndex, defaultSelectedChannelIndex = -1;
        public int DefaultSelectedOutletIndex { get => defaultSelectedOutletIndex; set { defaultSelectedOutletIndex = value; IsChanged = true; NotifyPropertyChanged(); } }
        public int DefaultSelectedChannelIndex { get => defaultSelectedChannelIndex; set { defaultSelectedChannelIndex = value; IsChanged = true; NotifyPropertyChanged(); } }

        /// <summary>The outlet at an index of Outlets (empty when out of range).</summary>
        public string OutletByIndex(int index) => index >= 0 && index < Outlets.Count ? Outlets[index] : string.Empty;
        public string ChannelByIndex(int index) => index >= 0 && index < Channels.Count ? Channels[index] : string.Empty;

        // Inventory model: minimum cases on shelf and the days of cover wanted (unless the settings give them).
        private double caseRule = 1, minimumDaysCover = 3, desiredDaysCover = 7;
        public double CaseRule { get => caseRule; set { caseRule = value; IsChanged = true; NotifyPropertyChanged(); } }
        public double MinimumDaysCover { get => minimumDaysCover; set { minimumDaysCover = value; IsChanged = true; NotifyPropertyChanged(); } }
        public double DesiredDaysCover { get => desiredDaysCover; set { desiredDaysCover = value; IsChanged = true; NotifyPropertyChanged(); } }

        private bool showImages = true;
        public bool ShowImages { get => showImages; set { showImages = value; NotifyPropertyChanged(); foreach (PlanogramObj pln in Planograms) pln.ReDraw(); } }

        /// <summary>The classification heading the views group products by (-1: none).</summary>
        private int rowViewIndex = -1;
        public int RowViewIndex { get => rowViewIndex; set { rowViewIndex = value; NotifyPropertyChanged(); } }

        // Models the document uses.
        private CoverageDemandModel coverageModel;
        public CoverageDemandModel CoverageModel { get => coverageModel; set { coverageModel = value; IsChanged = true; NotifyPropertyChanged(); } }
        private DemandModelObj demandModel;
        public DemandModelObj DemandModel { get => demandModel; set { demandModel = value; IsChanged = true; NotifyPropertyChanged(); } }
        private SpaceModelObj spaceModel;
        public SpaceModelObj SpaceModel { get => spaceModel; set { spaceModel = value; IsChanged = true; NotifyPropertyChanged(); } }

        // Substitution settings.
        private double substitutionShare = Properties.Settings.Default.SubstitutionShare;
        public double SubstitutionShare { get => substitutionShare; set { substitutionShare = value; IsChanged = true; NotifyPropertyChanged(); } }
        private RangeScope substitutionRangeScope;
        public RangeScope SubstitutionRangeScope { get => substitutionRangeScope; set { substitutionRangeScope = value; IsChanged = true; NotifyPropertyChanged(); } }
        public string SubstitutionGroupHeading { get; set; } = string.Empty;
        public SubstitutionCircles substitutionCircles;
        public Dictionary<ProductObj, int> substitutionCircleColours;
        public ProductObj substitutionHighlightAnchor;
        public bool substitutionRefreshScheduled;

        #endregion

        #region highlight, filters, comparison, range tools state

        private HighlightSettingsObj highlight;
        public HighlightSettingsObj Highlight { get => highlight; set { highlight = value ?? new HighlightSettingsObj() { Type = "None" }; NotifyPropertyChanged(); } }

        public ObservableCollection<PlanogramSelectionObj> PlanogramFilter { get; } = new ObservableCollection<PlanogramSelectionObj>();
        public ObservableCollection<SelectionObj> ProductFilter { get; } = new ObservableCollection<SelectionObj>();

        /// <summary>The sales data columns the product navigator shows: the index into each product's Sales, the header and the scale.</summary>
        public ObservableCollection<Tuple<int, NumberFormatObj, double, string, ProductNavigatorSalesDataObj>> NavigatorSalesData { get; } = new ObservableCollection<Tuple<int, NumberFormatObj, double, string, ProductNavigatorSalesDataObj>>();

        private PlanogramObj comparisonPlan;
        /// <summary>The planogram the selected one is compared with.</summary>
        public PlanogramObj ComparisonPlan { get => comparisonPlan; set { comparisonPlan = value; NotifyPropertyChanged(); } }

        /// <summary>The statuses a comparison goes from and to.</summary>
        public string compareFrom = string.Empty, compareTo = string.Empty;

        /// <summary>The fittings an edit queued to be re-merchandised (DoingObj.AfterDoing empties it).</summary>
        public List<FittingObj> awaitingRemerch = new List<FittingObj>();

        public bool hasBalance;

        // Range tools scatter state: axis limits, whether each was set by hand, and the fitted curve and labels.
        public double rangeToolsXMin, rangeToolsXMax, rangeToolsXMajor, rangeToolsYMin, rangeToolsYMax, rangeToolsYMajor;
        public bool rangeToolsXMinSet, rangeToolsXMaxSet, rangeToolsXMajorSet, rangeToolsYMinSet, rangeToolsYMaxSet, rangeToolsYMajorSet;
        public bool rangeToolsQuadrantPossibleVisisble;
        public double RangeToolsQuadrantX { get; set; }
        public double RangeToolsQuadrantY { get; set; }
        public bool RangeToolsShowLabels { get; set; } = true;
        public Tuple<double, double, double> RangeToolsCurveFit { get; set; }
        public List<Tuple<double, double>> RangeToolsLabelSpacer { get; set; } = new List<Tuple<double, double>>();

        #endregion

        #region undo and redo

        /// <summary>The edits done, newest first, and those undone, most recently undone first.</summary>
        public List<DoingObj> Undos { get; } = new List<DoingObj>();
        public List<DoingObj> Redos { get; } = new List<DoingObj>();

        private int undoLimit = 50;

        /// <summary>Records an edit that has been done, so it can be undone. A new edit drops what was undone.</summary>
        public void AddUndo(DoingObj doing) {
            if (doing == null) return;
            Undos.Insert(0, doing);
            Redos.Clear();
            int limit = App?.undoLimit > 0 ? App.undoLimit : undoLimit;
            while (Undos.Count > limit) Undos.RemoveAt(Undos.Count - 1);
            IsChanged = true;
            NotifyUndoState();
        }

        /// <summary>Does an edit and records it.</summary>
        public void AddAndDo(DoingObj doing) {
            if (doing == null) return;
            doing.DoingDo(false);
            AddUndo(doing);
        }

        /// <summary>Undoes the newest edit (and the rest of its run, when it was one of several made by one call).</summary>
        public void UndoOne() {
            if (Undos.Count == 0) return;
            DoingObj first = Undos[0];
            if (!string.IsNullOrEmpty(first.callID)) {
                DoingObj last = first;
                foreach (DoingObj d in Undos) { if (d.callID == first.callID) last = d; else break; }
                last.Undo();
            }
            else first.Undo();
            IsChanged = true;
            NotifyUndoState();
        }

        /// <summary>Redoes the edit undone last (and the rest of its run).</summary>
        public void RedoOne() {
            if (Redos.Count == 0) return;
            DoingObj first = Redos[0];
            if (!string.IsNullOrEmpty(first.callID)) {
                DoingObj last = first;
                foreach (DoingObj d in Redos) { if (d.callID == first.callID) last = d; else break; }
                last.Redo();
            }
            else first.Redo();
            IsChanged = true;
            NotifyUndoState();
        }

        private void NotifyUndoState() {
            NotifyPropertyChanged(nameof(Undos));
            NotifyPropertyChanged(nameof(Redos));
        }

        #endregion

        #region closing

        /// <summary>Closes the document, offering to save its changes first. False when the user cancelled.</summary>
        public bool CloseDocument() {
            if (IsChanged && (Planograms.Count > 0 || Products.Count > 0)) {
                MessageBoxResult r = MessageBox.Show(SpannerLanguage.Save + " " + Name + "?", "Spanner", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (r == MessageBoxResult.Cancel) return false;
                if (r == MessageBoxResult.Yes) {
                    if (string.IsNullOrEmpty(filePath)) {
                        Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog { Filter = "Spanner " + SpannerLanguage.Document + " " + SpannerLanguage.Files + "|*.spanner", DefaultExt = "spanner", AddExtension = true, FileName = Name };
                        if (sfd.ShowDialog() != true) return false;
                        WriteOutDocumentFile(sfd.FileName);
                    }
                    else WriteOutDocumentFile();
                    if (IsChanged) return false; // the save failed (and was reported): the document stays open
                }
            }
            // A document closed on purpose leaves no auto save behind.
            try { File.Delete(Path.Combine(AppObj.SpannerFolder, "AutoSave", "D" + id + ".spanner")); } catch { }
            int index = App.Documents.IndexOf(this);
            App.Documents.Remove(this);
            if (App.SelectedDocument == this) App.SelectedDocument = App.Documents.Count == 0 ? null : App.Documents[Math.Max(0, Math.Min(index, App.Documents.Count - 1))];
            return true;
        }

        #endregion
    }
}
