/*
 * Drives a WPF dialog for editing a demand model: its demand segments, the substitution scores
 * between segments and inside each segment's subgroups, and the A and B curve parameters fitted
 * for each segment. Changing the substitution index, a segment rule or the segment list reruns
 * CalculateAll. That call redraws the LiveCharts series, rebuilds the product overlap and
 * missing-classification lists, regenerates the segment cross-tab DataView and recomputes each
 * segment's subgroups. Both DataViews are rebuilt from model lists and carry ColumnChanging
 * handlers that check each edit and write it back to those lists. A fitting loop nudges the
 * selected segment's subgroup weights and coefficients to lower a weighted sales error, and
 * GreenTick_Click saves the model to the document, the application settings, or both.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using LiveChartsCore;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using Spanner2.Properties;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for DemandModelEditorX.xaml
    /// </summary>
    public partial class DemandModelEditorX : Window, INotifyPropertyChanged
    {
        private DocumentObj document;
        private DemandModelObj demandModel;
        /// <summary>
        /// Index into Document.Substitutes and into each product's Substitutes list; -1 means no
        /// substitution set is chosen, which makes InitialPlotAB leave both charts empty.
        /// </summary>
        private int selectedSubstitutionIndex;
        /// <summary>
        /// Holds 18 while the demand-segment ScrollViewer shows its vertical scroll bar and 0
        /// otherwise; set by ScrollViewer_ScrollChanged and published through PropertyChanged.
        /// </summary>
        private double demandSegmentsScrollAdjustment;
        private DemandSegmentObj selectedDemandSegment;
        private SubGroupTransferObj selectedSubGroup;
        private DataView segmentsCrossSubstitution;
        private DataView subGroupPairs;
        private string errorTxt;
        private string improvementTxt;
        private string loopTime;
        /// <summary>
        /// Number of fitting rounds ParameterLoop has finished; pushing it past loopMax ends the
        /// loop early.
        /// </summary>
        private int loopNo;
        /// <summary>
        /// Stores one less than the round count exposed through LoopMax, so the default of 0 means
        /// a single round.
        /// </summary>
        private int loopMax;
        /// <summary>
        /// Compared with DemandModel.SettingsString in GreenTick_Click; when the two are equal the
        /// dialog closes with a false result.
        /// </summary>
        public string previousSettingsString;
        /// <summary>
        /// When it equals "Document Editor", GreenTick_Click closes with a true result without
        /// asking where to save.
        /// </summary>
        public string calledBy;

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Lets code outside the window raise PropertyChanged for a named property, for example
        /// after it has changed the model directly.
        /// </summary>
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }
        public DocumentObj Document
        {
            get { return document; }
            set
            {
                document = value;
                NotifyPropertyChanged("Document");
            }
        }
        public DemandModelObj DemandModel
        {
            get { return demandModel; }
            set
            {
                demandModel = value;
                NotifyPropertyChanged("DemandModel");
            }
        }
        /// <summary>
        /// Every assignment, even of the same value, reruns CalculateAll, which also refits A and B
        /// for every segment; the three-argument constructor writes the field directly to avoid
        /// that cost.
        /// </summary>
        public int SelectedSubstitutionIndex 
        { 
            get { return selectedSubstitutionIndex; }
            set
            {
                selectedSubstitutionIndex = value;
                NotifyPropertyChanged("SelectedSubstitutionIndex");
                CalculateAll();
            }
        }
        public double DemandSegmentsScrollAdjustment
        {
            get { return demandSegmentsScrollAdjustment; }
            set
            {
                demandSegmentsScrollAdjustment = value;
                NotifyPropertyChanged("DemandSegmentsScrollAdjustment");
            }
        }
        /// <summary>
        /// Selecting a segment also selects its first subgroup, or clears the subgroup selection
        /// when the segment is null or has none, so SubGroupPairs is rebuilt for the new segment.
        /// </summary>
        public DemandSegmentObj SelectedDemandSegment
        {
            get { return selectedDemandSegment; }
            set
            {
                selectedDemandSegment = value;
                NotifyPropertyChanged("SelectedDemandSegment");
                if (selectedDemandSegment != null && selectedDemandSegment.SubGroups.Count > 0)
                {
                    SelectedSubGroup = selectedDemandSegment.SubGroups[0];
                }
                else
                {
                    SelectedSubGroup = null;
                }
            }
        }
        /// <summary>
        /// Setting a subgroup rebuilds SubGroupPairs as a pivot of its SubstitutionScores: one row
        /// per Classification1 value and one double column per Classification2 value, both sorted.
        /// For scores a→b 0.2 and b→a 0.3 the table gets the label column plus "to a" and "to b",
        /// with rows [a, null, 0.2] and [b, 0.3, null]; pairs with no score stay DBNull.
        /// </summary>
        public SubGroupTransferObj SelectedSubGroup
        {
            get { return selectedSubGroup; }
            set
            {
                selectedSubGroup = value;
                NotifyPropertyChanged("SelectedSubGroup");
                if (value == null)
                {
                    SubGroupPairs = null;
                    if (SubGroupPairs != null)
                    {
                        var cloneTable = SubGroupPairs.Table.Clone();
                        SubGroupPairs = cloneTable.DefaultView;
                    }
                }
                else
                {
                    // Maps each distinct Classification2 value, in sorted order, to its DataTable
                    // column position starting at 1, because column 0 holds the row label; the
                    // counter advances inside the ToDictionary lambda.
                    int indx = 1;
                    var tposCols = selectedSubGroup.SubstitutionScores
                        .Select(ss => ss.Classification2)
                        .Distinct()
                        .OrderBy(s => s)
                        .ToDictionary(s => s, s => indx++);
                    DataTable dt = new DataTable();
                    // The label column is a string column, which
                    // DataGrid_SubGroupPairs_AutoGeneratingColumn turns read-only, while the
                    // double columns stay editable.
                    DataColumn dc = new DataColumn(SpannerLanguage.from, typeof(string));
                    dt.Columns.Add(dc);
                    foreach (var kv in tposCols)
                    {
                        // The raw Classification2 value is kept in ExtendedProperties because the
                        // column name carries the localized "to" prefix;
                        // SubGroupPairs_ColumnChanging reads it back to find the score to update.
                        dc = new DataColumn(SpannerLanguage.to + " " + kv.Key, typeof(double))
                        {
                            ExtendedProperties = { { "Classification", kv.Key } }
                        };
                        dt.Columns.Add(dc);
                    }
                    foreach (var group in selectedSubGroup.SubstitutionScores.GroupBy(ss => ss.Classification1).OrderBy(g => g.Key))
                    {
                        DataRow dr = dt.NewRow();
                        dr[0] = group.Key;
                        foreach (var subPair in group)
                        {
                            // Every Classification2 value was added to tposCols above, so the
                            // lookup finds a column; when several scores share one cell, the last
                            // Substitution seen is kept.
                            if (tposCols.TryGetValue(subPair.Classification2, out int indexPos))
                            {
                                dr[indexPos] = subPair.Substitution;
                            }
                        }
                        dt.Rows.Add(dr);
                    }
                    // The handler is attached only after the rows are filled, so loading bypasses
                    // validation; from here on each cell edit is checked and written back to the
                    // subgroup's scores.
                    dt.ColumnChanging += SubGroupPairs_ColumnChanging;
                    SubGroupPairs = dt.DefaultView;
                }
            }
        }
        public DataView SegmentsCrossSubstitution
        {
            get { return segmentsCrossSubstitution; }
            set
            {
                segmentsCrossSubstitution = value;
                NotifyPropertyChanged("SegmentsCrossSubstitution");
            }
        }
        public DataView SubGroupPairs
        {
            get { return subGroupPairs; }
            set
            {
                subGroupPairs = value;
                NotifyPropertyChanged("SubGroupPairs");
            }
        }
        public string ErrorTxt
        {
            get
            {
                // A null backing text is returned as an empty string so bindings do not receive
                // null.
                if (errorTxt != null)
                {
                    return errorTxt;
                }
                return string.Empty;
            }
            set
            {
                errorTxt = value;
                // Raises the change through the application dispatcher at Render priority, so it
                // can be set from any thread and the bound text has a chance to refresh while
                // ParameterLoop holds the UI thread.
                Application.Current.Dispatcher.Invoke(
                    () =>
                    {
                        NotifyPropertyChanged("ErrorTxt");
                    }, DispatcherPriority.Render);
            }
        }
        public string ImprovementTxt
        {
            get
            {
                if (improvementTxt != null)
                {
                    return improvementTxt;
                }
                return string.Empty;
            }
            set
            {
                // Set after each ParameterLoop round with the error change formatted as a
                // percentage with three decimals.
                improvementTxt = value;
                Application.Current.Dispatcher.Invoke(
                    () =>
                    {
                        NotifyPropertyChanged("ImprovementTxt");
                    }, DispatcherPriority.Render);
            }
        }
        public string LoopTime
        {
            get
            {
                if (loopTime != null)
                {
                    return loopTime;
                }
                return string.Empty;
            }
            set
            {
                // Set after each ParameterLoop round with that round's duration in seconds.
                loopTime = value;
                Application.Current.Dispatcher.Invoke(
                    () =>
                    {
                        NotifyPropertyChanged("LoopTime");
                    }, DispatcherPriority.Render);
            }
        }
        /// <summary>
        /// The round count is stored off by one: setting 5 stores 4 and reads back 5. Zero or
        /// negative values are ignored but still raise the notification, so a bound box snaps back
        /// to the kept value.
        /// </summary>
        public int LoopMax
        {
            get { return loopMax + 1; }
            set
            {
                if (value > 0)
                {
                    loopMax = value - 1;
                }
                NotifyPropertyChanged("LoopMax");
            }
        }

        public string LoopProgress
        {
            get 
            {
                // Empty when only one round is configured or the counter has reached loopMax;
                // otherwise shows the one-based round, for example loopNo 0 with loopMax 4 gives
                // "1 of 5".
                if (loopMax == 0 || loopNo >= loopMax)
                {
                    return string.Empty;
                }
                return $"{loopNo + 1} {SpannerLanguage.of} {loopMax + 1}"; 
            }
        }
        /// <summary>
        /// Square grid filled by CalculateProductCrossTab: row 0 is the header, and each cell tuple
        /// holds display text, background colour name, foreground colour name and the products
        /// behind the cell.
        /// </summary>
        public ObservableCollection<ObservableCollection<Tuple<string, string, string, List<ProductObj>>>> ProductCrossTab { get; } = new ObservableCollection<ObservableCollection<Tuple<string, string, string, List<ProductObj>>>>();
        /// <summary>
        /// Products that no rule-bearing segment matches.
        /// </summary>
        public ObservableCollection<ProductObj> UnallocatedProducts { get; } = new ObservableCollection<ProductObj>();
        /// <summary>
        /// Products matched by more than one rule-bearing segment.
        /// </summary>
        public ObservableCollection<ProductObj> ProductsInMultipleGroups { get; } = new ObservableCollection<ProductObj>();
        /// <summary>
        /// Each tuple holds segment name, classification heading, classification value, the
        /// products with that value, those of them with positions, and those whose substitutes
        /// include a product of the same segment.
        /// </summary>
        public ObservableCollection<Tuple<string, string, string, List<ProductObj>, List<ProductObj>, List<ProductObj>>> MissingClassifications
        {
            get;
        } = new ObservableCollection<Tuple<string, string, string, List<ProductObj>, List<ProductObj>, List<ProductObj>>>();
        /// <summary>
        /// Scatter and line series for the cumulative demand chart; each series' Tag is its
        /// DemandSegmentObj, which the A/B and rename handlers use to find the series of a segment.
        /// </summary>
        public ObservableCollection<ISeries> DemandCurves { get; } = new ObservableCollection<ISeries>();
        /// <summary>
        /// Same layout as DemandCurves, for the demand change chart built from slopes and
        /// differences.
        /// </summary>
        public ObservableCollection<ISeries> DemandChanges { get; } = new ObservableCollection<ISeries>();
        /// <summary>
        /// When the document has substitutes, or is null, the index stays at 0 and nothing is
        /// calculated; with no substitutes, -1 is set through the property, running CalculateAll
        /// once so InitialPlotAB draws nothing.
        /// </summary>
        public DemandModelEditorX(DemandModelObj _demandModel, DocumentObj _document)
        {
            InitializeComponent();
            DemandModel = _demandModel;
            Document = _document;
            if (_document != null)
            {
                if (_document.Substitutes == null || _document.Substitutes.Count == 0)
                {
                    SelectedSubstitutionIndex = -1;
                }
            }
        }
        /// <summary>
        /// Writes the given index to the field and raises the notification by hand, so CalculateAll
        /// runs only if the document has no substitutes and the index is reset to -1 through the
        /// property.
        /// </summary>
        public DemandModelEditorX(DemandModelObj _demandModel, DocumentObj _document, int subIndex)
        {
            InitializeComponent();
            DemandModel = _demandModel;
            Document = _document;
            selectedSubstitutionIndex = subIndex;
            NotifyPropertyChanged("SelectedSubstitutionIndex");
            if (_document != null)
            {
                if (_document.Substitutes == null || _document.Substitutes.Count == 0)
                {
                    SelectedSubstitutionIndex = -1;
                }
            }
        }
        /// <summary>
        /// The steps run in order inside one try block, so an exception in an early step skips the
        /// later ones and goes to ProcessError. InitialPlotAB(true) refits A and B before plotting,
        /// and the subgroups are recomputed last for the current substitution index.
        /// </summary>
        public void CalculateAll()
        {
            try
            {
                InitialPlotAB(true);
                CalculateProductCrossTab();
                CalculateMissingClassifications();
                MakeSegmentsCrossTabDataView();
                foreach (var seg in demandModel.DemandSegments)
                {
                    seg.CalculateSubGroups(document, seg, selectedSubstitutionIndex);
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Checks an edit to a SubGroupPairs cell before it is stored. The diagonal cell, where the
        /// row position equals the column position minus one, is forced to null; this lines up with
        /// the pivot when Classification1 and Classification2 cover the same values, since both are
        /// sorted the same way.
        /// </summary>
        private void SubGroupPairs_ColumnChanging(object sender, DataColumnChangeEventArgs e)
        {
            try
            {
                if (e.Row.Table.Rows.IndexOf(e.Row) == e.Column.Table.Columns.IndexOf(e.Column) - 1)
                {
                    e.ProposedValue = null;
                }
                else
                {
                    // Non-double input, including a cleared cell that arrives as DBNull, keeps the
                    // cell's current value.
                    if (e.ProposedValue is double)
                    {
                        var value = (double)e.ProposedValue;
                        if (value >= 0 && value <= 100)
                        {
                            // Values above 1 are read as percentages: typing 25 stores 0.25 and
                            // 100 stores 1, while 0.4 stays 0.4 and 1 stays 1, meaning 100
                            // percent. Values below 0 or above 100 keep the old value.
                            if (value > 1)
                            {
                                value = value / 100;
                            }
                            // Writes the scaled value to the SubstitutionScores pair matching the
                            // row label and the classification kept in ExtendedProperties; if no
                            // such pair exists the cell still changes but nothing is stored in the
                            // model.
                            if (e.Column.ExtendedProperties.Count > 0)
                            {
                                var classificationObj = e.Column.ExtendedProperties["Classification"];
                                if (classificationObj is string classificationValue && e.Row[0] is string)
                                {
                                    var subPair = selectedSubGroup.SubstitutionScores.FirstOrDefault(ss => ss.Classification1 == (string)e.Row[0] && ss.Classification2 == classificationValue);
                                    if (subPair != null)
                                    {
                                        subPair.Substitution = value;
                                    }
                                }
                            }
                            // ProposedValue is replaced only when the value was scaled, so the
                            // table and the model end up holding the same fraction.
                            if ((double)e.ProposedValue != value)
                            {
                                e.ProposedValue = value;
                            }
                        }
                        else
                        {
                            e.ProposedValue = e.Row[e.Column];
                        }
                    }
                    else
                    {
                        e.ProposedValue = e.Row[e.Column];
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Checks edits to the segment cross-tab. The cell whose column name equals the row's
        /// segment name is forced to null; finite values from 0 to 1 are copied into the
        /// SegmentCrossTab pair whose Classification1 is the row segment and Classification2 the
        /// column segment, and values outside that range revert. There is no percentage scaling
        /// here, so typing 25 reverts.
        /// </summary>
        private void SegmentsCrossTab_ColumnChanging(object sender, DataColumnChangeEventArgs e)
        {
            try
            {
                if (e.Row[0] is string && (string)e.Row[0] == e.Column.ColumnName)
                {
                    e.ProposedValue = null;
                }
                else
                {
                    if (e.ProposedValue is double)
                    {
                        var value = (double)e.ProposedValue;
                        if (double.IsFinite(value))
                        {
                            if (value < 0 || value > 1)
                            {
                                e.ProposedValue = e.Row[e.Column];
                            }
                            else if (e.Row[0] is string classification2)
                            {
                                var subPair1 = demandModel.SegmentCrossTab.FirstOrDefault(fn => fn.Classification1 == classification2 && fn.Classification2 == e.Column.ColumnName);
                                var subPair2 = demandModel.SegmentCrossTab.FirstOrDefault(fn => fn.Classification2 == classification2 && fn.Classification1 == e.Column.ColumnName);
                                if (subPair1 != null)
                                {
                                    subPair1.Substitution = value;
                                }
                            }
                        }
                    }
                    else
                    {
                        e.ProposedValue = e.Row[e.Column];
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Builds a square DataView of segment-to-segment substitution: one double column per
        /// segment in DemandSegments order, one row per segment sorted by name, and each cell the
        /// Substitution of the SegmentCrossTab pair from the row segment to the column segment.
        /// </summary>
        public void MakeSegmentsCrossTabDataView()
        {
            try
            {
                DataTable dt = new DataTable();
                DataColumn col = new DataColumn(SpannerLanguage.Segment, typeof(string));
                dt.Columns.Add(col);
                // Column position for each segment name; Dictionary.Add throws on a duplicate
                // name, which aborts the rebuild through the catch below and leaves the previous
                // view in place.
                Dictionary<string, int> indexStr = new Dictionary<string, int>();
                int indx = 1;
                foreach (var seg in DemandModel.DemandSegments)
                {
                    indexStr.Add(seg.GroupDefinition.GroupName, indx++);
                    col = new DataColumn(seg.GroupDefinition.GroupName, typeof(double));
                    dt.Columns.Add(col);
                }
                var ix = 1;
                // GroupJoin keeps every segment as a row even when it has no SegmentCrossTab
                // entries, in which case columns is null and the row ends up with zeros and one
                // blank; entries whose Classification1 names no current segment are dropped.
                foreach (var row in demandModel.DemandSegments.GroupJoin(
                    demandModel.SegmentCrossTab.GroupBy(xt => xt.Classification1)
                    .Select(g => new { row = g.Key, columns = g.ToList() }), ds => ds.GroupDefinition.GroupName, xtg => xtg.row, (ds, xtg) => new { row = ds.GroupDefinition.GroupName, columns = xtg.FirstOrDefault() }).OrderBy(fn => fn.row))
                {
                    DataRow dr = dt.NewRow();
                    dr[0] = row.row;
                    if (row.columns != null)
                    {
                        // Pairs each segment column with this row's entries by Classification2;
                        // when several entries share one pair, the first wins, and entries naming
                        // no current segment are ignored.
                        foreach (var col1 in
                            demandModel.DemandSegments.GroupJoin(row.columns.columns, ds => ds.GroupDefinition.GroupName, rc => rc.Classification2, (ds, rc) => new
                            {
                                col = ds.GroupDefinition.GroupName,
                                val = rc.FirstOrDefault()
                            }))
                        {
                            if (col1.val != null)
                            {
                                dr[indexStr[col1.col]] = col1.val.Substitution;
                            }
                        }
                    }
                    // Fills missing cells with 0.0 except at column ix, where ix counts rows in
                    // their sorted order; with segments already listed by name this leaves each
                    // row's self-substitution cell blank.
                    for (int i = 1; i < dr.ItemArray.Length; i++)
                    {
                        if (dr.IsNull(i) && ix != i)
                        {
                            dr[i] = 0.0;
                        }
                    }
                    dt.Rows.Add(dr);
                    ix++;
                }
                // The handler is attached after loading and the new view replaces the old one, so
                // only edits already written into SegmentCrossTab survive a rebuild.
                dt.ColumnChanging += SegmentsCrossTab_ColumnChanging;
                SegmentsCrossSubstitution = dt.DefaultView;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Rebuilds both chart collections for the selected substitution. For each segment it
        /// optionally refits A and B from DemandDist, plots the observed data as scatter series
        /// when data exists and both A and B are positive, and adds the fitted cumulative line and
        /// its derivative line for every segment.
        /// </summary>
        public void InitialPlotAB(bool calculate)
        {
            try
            {
                // Cleared first, so a -1 or out-of-range index leaves both charts empty.
                DemandCurves.Clear();
                DemandChanges.Clear();
                if (selectedSubstitutionIndex > -1 && Document != null && Document.Substitutes != null && selectedSubstitutionIndex < Document.Substitutes.Count)
                {
                    var sub = document.Substitutes[selectedSubstitutionIndex];
                    // One colour per segment, indexed by i in segment order, so a segment's
                    // scatter and line series share a colour in both charts.
                    var colours = SpannerFunctions.GetColours(DemandModel.DemandSegments.Count);
                    int i = 0;
                    foreach (var ds in DemandModel.DemandSegments)
                    {
                        SKColor sKColor = new SKColor(colours[i].R, colours[i].G, colours[i].B, 255);
                        var xys = ds.DemandDist(DemandModel, Document, selectedSubstitutionIndex);
                        if (calculate)
                        {
                            ds.CalculateAB(xys);
                        }
                        /******* Demand Curves *******/
                        if (xys.Count > 0 && ds.A > 0 && ds.B > 0)
                        {
                            var maxX = xys.Max(tpl => tpl.Item1);
                            var maxY = xys.Max(tpl => tpl.Item2);
                            // Value of the fitted cumulative curve at the largest Item1 divided by
                            // 100. The curve is y = A + A/(1-B)·(x^(1-B) - 1), switching to y = A
                            // + A·ln x when B is within 0.001 of 1, and at x = 1 it equals A.
                            // Example: A = 2, B = 0.5 and a largest Item1 of 400 give x = 4 and y
                            // = 2 + 4·(2 - 1) = 6.
                            var predictedAtCollection = (Math.Abs(ds.B - 1) < 0.001) ? ds.A + ds.A * Math.Log(maxX / 100) : ds.A + ds.A / (1 - ds.B) * (Math.Pow(maxX / 100, 1 - ds.B) - 1);
                            ObservableCollection<LiveChartsCore.Defaults.ObservablePoint> points = new ObservableCollection<LiveChartsCore.Defaults.ObservablePoint>();
                            xys.ForEach(tpl =>
                            {
                                if (double.IsFinite(tpl.Item1) && double.IsFinite(tpl.Item2) && double.IsFinite(tpl.Item3))
                                {
                                    // Observed points are scaled so the largest Item2 lands on the
                                    // fitted value at the largest x; tuples with any non-finite
                                    // element are skipped. In the example above, a point whose
                                    // Item2 is half the largest plots at y = 3.
                                    points.Add(new LiveChartsCore.Defaults.ObservablePoint(tpl.Item1 / 100, predictedAtCollection * tpl.Item2 / maxY));
                                }
                            });
                            LiveChartsCore.SkiaSharpView.ScatterSeries<LiveChartsCore.Defaults.ObservablePoint> scatterSeries = new LiveChartsCore.SkiaSharpView.ScatterSeries<LiveChartsCore.Defaults.ObservablePoint>
                            {
                                Name = ds.GroupDefinition.GroupName,
                                Values = points,
                                Fill = new SolidColorPaint(sKColor),
                                GeometrySize = 10,
                                Tag = ds
                            };
                            DemandCurves.Add(scatterSeries);
                            /************ Demand Change **************/
                            ObservableCollection<LiveChartsCore.Defaults.ObservablePoint> pointsDifArea = new ObservableCollection<LiveChartsCore.Defaults.ObservablePoint>();
                            // Change points are differences between consecutive observations,
                            // scaled like the curve points and placed at the midpoint x: Item1
                            // values 200 and 300 give x = 2.5. A pair with a non-finite value is
                            // skipped, so one bad observation removes the two differences it takes
                            // part in.
                            for (int ix = 1; ix < xys.Count; ix++)
                            {
                                if (double.IsFinite(xys[ix].Item1) && double.IsFinite(xys[ix].Item2) && double.IsFinite(xys[ix - 1].Item1) && double.IsFinite(xys[ix - 1].Item2))
                                {
                                    var y = predictedAtCollection * (xys[ix].Item2 - xys[ix - 1].Item2) / maxY;
                                    var x = (xys[ix].Item1 + xys[ix - 1].Item1) / 200.0;
                                    pointsDifArea.Add(new LiveChartsCore.Defaults.ObservablePoint(x, y));
                                }
                            }
                            LiveChartsCore.SkiaSharpView.ScatterSeries<LiveChartsCore.Defaults.ObservablePoint> scatterSeriesDif = new LiveChartsCore.SkiaSharpView.ScatterSeries<LiveChartsCore.Defaults.ObservablePoint>
                            {
                                Name = ds.GroupDefinition.GroupName,
                                Values = pointsDifArea,
                                Fill = new SolidColorPaint(sKColor),
                                GeometrySize = 10,
                                Tag = ds
                            };
                            DemandChanges.Add(scatterSeriesDif);
                        }
                        /******* Fitted Curves *******/
                        var pointsFit = new ObservableCollection<LiveChartsCore.Defaults.ObservablePoint>();
                        var pointsChanges = new ObservableCollection<LiveChartsCore.Defaults.ObservablePoint>();
                        for (int ix = 0; ix <= 100; ix++)
                        {
                            // x runs from 0 to a span in 101 steps, where the span is the last
                            // Item1 divided by 100 but at least 5, and only x of 1 or more is
                            // drawn. A last Item1 of 800 gives a span of 8, so points start at x =
                            // 1.04 (ix 13); with no data the span is 5 and points start at exactly
                            // 1.
                            var x = (((xys.Count > 0) ? Math.Max(xys.Last().Item1 / 100, 5) : 5) * ix) / 100;
                            if (x >= 1)
                            {
                                var y = (Math.Abs(ds.B - 1) < 0.001) ? ds.A + ds.A * Math.Log(x) : ds.A + ds.A / (1 - ds.B) * (Math.Pow(x, 1 - ds.B) - 1);
                                pointsFit.Add(new LiveChartsCore.Defaults.ObservablePoint(x, y));
                                // The change line is the derivative of the cumulative curve,
                                // A·x^(-B); with A = 2 and B = 0.5 at x = 4 it gives 1.
                                var change = ds.A * Math.Pow(x, -1 * ds.B);
                                pointsChanges.Add(new LiveChartsCore.Defaults.ObservablePoint(x, change));
                            }
                        }
                        // Line series names are the group name followed by the fit parameters to
                        // two decimals; TextBox_GroupName_LostFocus relies on the group name being
                        // this prefix when it renames.
                        LiveChartsCore.SkiaSharpView.LineSeries<LiveChartsCore.Defaults.ObservablePoint> lineSeriesFit = new LiveChartsCore.SkiaSharpView.LineSeries<LiveChartsCore.Defaults.ObservablePoint>
                        {
                            Name = ds.GroupDefinition.GroupName + $" {SpannerLanguage.Fit}: A={ds.A:F2}, B={ds.B:F2}",
                            Values = pointsFit,
                            Fill = null,
                            Stroke = new SolidColorPaint(sKColor),
                            GeometrySize = 0,
                            Tag = ds
                        };
                        DemandCurves.Add(lineSeriesFit);
                        LiveChartsCore.SkiaSharpView.LineSeries<LiveChartsCore.Defaults.ObservablePoint> lineSeriesChanges = new LiveChartsCore.SkiaSharpView.LineSeries<LiveChartsCore.Defaults.ObservablePoint>
                        {
                            Name = ds.GroupDefinition.GroupName + $" {SpannerLanguage.Fit}: A={ds.A:F2}, B={ds.B:F2}",
                            Values = pointsChanges,
                            Fill = null,
                            Stroke = new SolidColorPaint(sKColor),
                            GeometrySize = 0,
                            Tag = ds
                        };
                        DemandChanges.Add(lineSeriesChanges);
                        i++;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Lists, for each segment with a rule, classification values that its products carry but
        /// for which the matching subgroup has no substitution scores. A subgroup matches a
        /// classification when its Name equals a heading in Document.ClassificationHeadings, and
        /// that heading's position selects the value from each product's Classifications.
        /// </summary>
        public void CalculateMissingClassifications()
        { 
            try
            { 
                MissingClassifications.Clear();
                if (Document != null && DemandModel != null)
                {
                    // Pairs each heading with its position; if a heading appears twice,
                    // FirstOrDefault in the join below takes the first position.
                    var indexClass = Enumerable.Range(0, document.ClassificationHeadings.Count)
                        .Select(i => Tuple.Create(i, document.ClassificationHeadings[i])).ToList();
                    foreach (var seg in demandModel.DemandSegments.Where(seg => seg.GroupDefinition.Rule != null))
                    {
                        // Rule.Evaluate runs once per product here, and the resulting list is
                        // reused for every subgroup of the segment.
                        var productsInSegment = Document.Products.Where(pr => seg.GroupDefinition.Rule.Evaluate(pr)).ToList();
                        // Groups the segment's products by their value for the matched heading and
                        // keeps only values with no SubstitutionScores entry whose Classification1
                        // equals the value; subgroups left with no such value are dropped.
                        // Example: products valued red and blue with scores only for red yield one
                        // entry, for blue.
                        foreach (var productValues in seg.SubGroups.GroupJoin(indexClass, sg => sg.Name, ic => ic.Item2,
                            (sg, ic) => new { SubGroup = sg, Classification = ic.FirstOrDefault() })
                            .Where(fn => fn.Classification != null).Select(fn => new
                            {
                                classification = fn.Classification.Item2,
                                productValues =
                                productsInSegment.GroupBy(pr => pr.Classifications[fn.Classification.Item1])
                                .Select(g => new { value = g.Key, products = g.ToList() })
                                .GroupJoin(fn.SubGroup.SubstitutionScores, pv => pv.value,
                                ss => ss.Classification1,
                                (pv, ss) => new { pv.value, pv.products, substitutionScores = ss.ToList() })
                                .Where(b => b.substitutionScores.Count == 0).ToList()
                            }).Where(fn => fn.productValues.Count > 0).ToList())
                        {
                            foreach (var productValue in productValues.productValues)
                            {
                                // Products of this value that have at least one position.
                                var missingChannel = productValue.products.Where(pr => pr.Positions.Count > 0).ToList();
                                // Products whose substitute list at the selected index names at
                                // least one product that is also in this segment; products with a
                                // null Substitutes list are skipped, and for the rest the selected
                                // index must be within their list.
                                var notallocatedInChannel = productValue.products.Where(pr => pr.Substitutes != null)
                                .Where(pr => pr.Substitutes[selectedSubstitutionIndex].Substitutes.Where(sv => sv.Product != null).Select(sv => sv.Product)
                                    .GroupJoin(productsInSegment, p1 => p1, p2 => p2, (p1, p2) => p2.Count()).Any(n => n > 0)).ToList();
                                MissingClassifications.Add(Tuple.Create(seg.GroupDefinition.GroupName, productValues.classification,
                                    productValue.value, productValue.products, missingChannel, notallocatedInChannel));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Finds products matched by more than one rule-bearing segment, builds a
        /// segment-by-segment grid of the products each pair of segments shares, and lists products
        /// no segment matches. Segments without a rule take no part; when none has a rule both
        /// product lists stay empty and the grid holds only its corner cell.
        /// </summary>
        public void CalculateProductCrossTab()
        {
            try
            {
                ProductCrossTab.Clear();
                if (Document != null && DemandModel != null)
                {
                    // Evaluates every rule against every product, groups the results by product
                    // and keeps products whose matching-segment count is not exactly 1: zero means
                    // unallocated, two or more means overlapping.
                    var productSegments = DemandModel.DemandSegments.Where(ds => ds.GroupDefinition.Rule != null)
                        .SelectMany(ds => Document.Products.Select(pr => new { demandSegment = ds, product = pr, member = ds.GroupDefinition.Rule.Evaluate(pr) }))
                        .GroupBy(fn => fn.product).Select(g => new { product = g.Key, segments = g.Where(fn => fn.member).Select(fn => fn.demandSegment).ToList() })
                        .Where(g => g.segments.Count != 1).ToList();
                    ProductsInMultipleGroups.Clear();
                    foreach (var prod in productSegments.Where(ps => ps.segments.Count > 1).Select(ps => ps.product))
                    {
                        ProductsInMultipleGroups.Add(prod);
                    }
                    // Inverts the overlaps into per-segment product lists. Only segments sharing
                    // at least one product appear, in the order first met, and this list fixes
                    // both the header order and the row order of the grid.
                    var productsGroupName = productSegments.Where(ps => ps.segments.Count > 1).SelectMany(ps => ps.segments.Select(s => new { product = ps.product, segment = s })).ToList().GroupBy(fn => fn.segment)
                        .Select(g => new { segment = g.Key, products = g.Select(fn => fn.product).ToList() }).ToList();
                    UnallocatedProducts.Clear();
                    productSegments.Where(ps => ps.segments.Count == 0).Select(fn => fn.product).ToList().ForEach(pr => UnallocatedProducts.Add(pr));
                    // Header row: a blank corner cell, then one dark cell per overlapping segment
                    // name.
                    ProductCrossTab.Add(new ObservableCollection<Tuple<string, string, string, List<ProductObj>>>());
                    ProductCrossTab[0].Add(Tuple.Create(string.Empty, "White", "Black", new List<ProductObj>()));
                    foreach (var seg in productsGroupName)
                    {
                        ProductCrossTab[0].Add(Tuple.Create(seg.segment.GroupDefinition.GroupName, "DimGray", "White", new List<ProductObj>()));
                    }
                    foreach (var row in productsGroupName)
                    {
                        ObservableCollection<Tuple<string, string, string, List<ProductObj>>> newrow = new ObservableCollection<Tuple<string, string, string, List<ProductObj>>>();
                        newrow.Add(Tuple.Create(row.segment.GroupDefinition.GroupName, "DimGray", "White", new List<ProductObj>()));
                        foreach (var col in productsGroupName)
                        {
                            // Diagonal cells are blank; other cells list the products both
                            // segments share, one name per line on a highlighted background, or
                            // stay blank on grey when the pair shares none. Example: a product in
                            // segments S1 and S2 shows up in both cell S1,S2 and cell S2,S1.
                            if (row.segment == col.segment)
                            {
                                newrow.Add(Tuple.Create(string.Empty, "White", "Black", new List<ProductObj>()));
                            }
                            else
                            {
                                var intersect = row.products.Intersect(col.products).ToList();
                                if (intersect.Count == 0)
                                {
                                    newrow.Add(Tuple.Create(string.Empty, "Gainsboro", "Black", intersect));
                                }
                                else
                                {
                                    newrow.Add(Tuple.Create(string.Join("\r\n", intersect.Select(pr => pr.Name)), "MistyRose", "Black", intersect));
                                }
                            }
                        }
                        ProductCrossTab.Add(newrow);
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Writes the typed weight to the subgroup only when it parses in the current culture and
        /// lies between 0 and 1; otherwise re-raising Weight makes the box show the stored value
        /// again.
        /// </summary>
        private void TextBox_SubGroupWeight_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox tbox && tbox.DataContext is SubGroupTransferObj sg)
                {
                    if (double.TryParse(tbox.Text, out double value) && value >= 0 && value <= 1)
                    {
                        sg.Weight = value;
                    }
                    else
                    {
                        sg.CallPropertyChanged("Weight");
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Same pattern for the coefficient, with the range 1.1 to 10, the same bounds
        /// RefineSubGroupParameters keeps its probes in.
        /// </summary>
        private void TextBox_SubGroupTransferCoefficient_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox tbox && tbox.DataContext is SubGroupTransferObj sg)
                {
                    if (double.TryParse(tbox.Text, out double value) && value >= 1.1 && value <= 10)
                    {
                        sg.Coefficient = value;
                    }
                    else
                    {
                        sg.CallPropertyChanged("Coefficient");
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Clicking a subgroup row selects it, which rebuilds SubGroupPairs for that subgroup.
        /// </summary>
        private void Grid_SubGroup_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Grid grid && grid.DataContext is SubGroupTransferObj sg)
                {
                    SelectedSubGroup = sg;
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// An empty or blank box clears the rule, and changed text is stored trimmed in
        /// RuleDescription. Recalculation runs only when RuleDescription differs afterwards, so
        /// entering the same text again triggers nothing.
        /// </summary>
        private void TextBox_GroupRule_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox tbox && tbox.DataContext is DemandSegmentObj ds)
                {
                    string oldRuleText = ds.GroupDefinition.RuleDescription;
                    if (string.IsNullOrEmpty(tbox.Text) || tbox.Text.Trim().Length == 0)
                    {
                        ds.GroupDefinition.Rule = null;
                    }
                    else if (tbox.Text.Trim() != oldRuleText)
                    {
                        ds.GroupDefinition.RuleDescription = tbox.Text.Trim();
                    }
                    if (oldRuleText != ds.GroupDefinition.RuleDescription)
                    {
                        ds.GroupDefinition.CallPropertyChanged("RuleDescription");
                        CalculateAll();
                        // After the recalculation, each TextBlock in the box's parent Grid is made
                        // to re-read its bound value.
                        if (tbox.Parent is Grid gridParent)
                        {
                            foreach (var tb in gridParent.Children.OfType<TextBlock>().ToList())
                            {
                                tb.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
                            }
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Renames a segment when the trimmed text is not already used by another segment, carrying
        /// the new name into SegmentCrossTab pairs, the cross-tab view and the DemandCurves series.
        /// A taken name leaves the model unchanged and the closing notification puts the stored
        /// name back in the box; empty text changes nothing.
        /// </summary>
        private void TextBox_GroupName_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox tbox)
                {
                    object tbNotNull = tbox.DataContext;
                    if (tbNotNull is DemandSegmentObj ds && !string.IsNullOrEmpty(tbox.Text))
                    {
                        var newName = tbox.Text.Trim();
                        if (!DemandModel.DemandSegments.Any(ds1 => ds1 != ds && ds1.GroupDefinition.GroupName == newName))
                        {
                            var oldName = ds.GroupDefinition.GroupName;
                            ds.GroupDefinition.GroupName = newName;
                            // Both sides of each pair are renamed, because SegmentCrossTab matches
                            // segments by name in MakeSegmentsCrossTabDataView and
                            // SegmentsCrossTab_ColumnChanging.
                            foreach (var sct in demandModel.SegmentCrossTab)
                            {
                                if (sct.Classification1 == oldName)
                                {
                                    sct.Classification1 = newName;
                                }
                                if (sct.Classification2 == oldName)
                                {
                                    sct.Classification2 = newName;
                                }
                            }
                            MakeSegmentsCrossTabDataView();
                            // Scatter series are named exactly after the group, so they take the
                            // new name; fitted line series keep the text after the old name, so
                            // "Old Fit: A=1.00, B=0.50" becomes "New Fit: A=1.00, B=0.50".
                            foreach (var dc in DemandCurves.Where(dc => dc.Tag != null && dc.Tag == ds).ToList())
                            {
                                if (dc.GetType().Name.StartsWith("Scatter"))
                                {
                                    dc.Name = newName;
                                } 
                                else if (dc.Name.Length > oldName.Length)
                                {
                                    dc.Name = newName + dc.Name.Substring(oldName.Length);
                                }
                            }
                        }
                        ds.GroupDefinition.CallPropertyChanged("GroupName");
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Clicking a segment row selects it and, through SelectedDemandSegment, its first
        /// subgroup.
        /// </summary>
        private void Grid_DemandSegment_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Grid grid && grid.DataContext is DemandSegmentObj ds)
                {
                    SelectedDemandSegment = ds;
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                if (sender is ScrollViewer sv)
                {
                    if (sv.Tag is string svTag && svTag == "DemandSegment")
                    {
                        // Only the ScrollViewer tagged "DemandSegment" drives this value.
                        DemandSegmentsScrollAdjustment = (sv.ComputedVerticalScrollBarVisibility == Visibility.Visible) ? 18 : 0;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Adds a segment with a unique default name, A = 1 and B = 0.5. If the base name is taken
        /// a counter is appended: with "New Group" and "New Group 1" present the result is "New
        /// Group 2", using the words SpannerLanguage supplies.
        /// </summary>
        private void Button_AddDemandSegment_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var newName = SpannerLanguage.New + " " + SpannerLanguage.Group;
                if (demandModel.DemandSegments.Any(ds => ds.GroupDefinition.GroupName == newName))
                {
                    var indx = 1;
                    while (demandModel.DemandSegments.Any(ds => ds.GroupDefinition.GroupName == newName + " " + indx.ToString()))
                    {
                        indx++;
                    }
                    newName = newName + " " + indx.ToString();
                }
                var grpDef = new GroupDefinition { GroupName = newName };
                var ds = new DemandSegmentObj { GroupDefinition = grpDef, A = 1, B = 0.5 };
                // Gives every existing row segment a pair pointing at the new segment, then gives
                // the new segment a pair to every existing column segment. The second list is read
                // after the first loop, so it already holds the new name and a pair from the new
                // segment to itself is added too; with an empty SegmentCrossTab no pairs are
                // added.
                foreach (var str in demandModel.SegmentCrossTab.GroupBy(sct => sct.Classification1).Select(g => g.Key).ToList())
                {
                    demandModel.SegmentCrossTab.Add(new SubGroupTransferObj.SubstitutionPairObj(str, newName));
                }
                foreach (var str in demandModel.SegmentCrossTab.GroupBy(sct => sct.Classification2).Select(g => g.Key).ToList())
                {
                    demandModel.SegmentCrossTab.Add(new SubGroupTransferObj.SubstitutionPairObj(newName, str));
                }
                // The segment is added after its pairs and only the cross-tab view is rebuilt;
                // charts and product lists wait for the next CalculateAll, for example when a rule
                // is entered.
                demandModel.DemandSegments.Add(ds);
                MakeSegmentsCrossTabDataView();
            }
            catch(Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        private void Button_DeleteDemandSegment_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn && btn.DataContext is DemandSegmentObj ds)
                {
                    // Removes the segment, clears the selection if it was selected, then drops
                    // every SegmentCrossTab pair that names it on either side before
                    // recalculating.
                    demandModel.DemandSegments.Remove(ds);
                    if (selectedDemandSegment != null && selectedDemandSegment == ds)
                    {
                        SelectedDemandSegment = null;
                    }
                    demandModel.SegmentCrossTab.Where(sct => sct.Classification1 == ds.GroupDefinition.GroupName || sct.Classification2 == ds.GroupDefinition.GroupName)
                        .ToList().ForEach(sct => demandModel.SegmentCrossTab.Remove(sct));
                    CalculateAll();
                    MakeSegmentsCrossTabDataView();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Moves a segment one place up or down, as the button's Tag says, by removing and
        /// reinserting it; moves past either end are ignored. Order matters because
        /// MakeSegmentsCrossTabDataView lays out columns and InitialPlotAB assigns colours in this
        /// order.
        /// </summary>
        private void Button_MoveSegment_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn && btn.Tag is string direction)
                {
                    if (btn.DataContext is DemandSegmentObj ds)
                    {
                        var index = DemandModel.DemandSegments.IndexOf(ds);
                        switch (direction)
                        {
                            case "Up":
                                if (index > 0)
                                {
                                    demandModel.DemandSegments.Remove(ds);
                                    demandModel.DemandSegments.Insert(index - 1, ds);
                                }
                            break;
                            case "Down":
                                if (index > -1 && index < (demandModel.DemandSegments.Count - 1)) 
                                {
                                    demandModel.DemandSegments.Remove(ds);
                                    demandModel.DemandSegments.Insert(index + 1, ds);
                                }
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        private void DataGrid_SubGroupPairs_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            try
            {
                // Double columns update their source on every text change, so
                // SubGroupPairs_ColumnChanging sees each keystroke, and they display as
                // percentages with one decimal: a stored 0.25 reads as 25.0 percent in the current
                // culture's format.
                if (e.PropertyType == typeof(double))
                {
                    if (e.Column is DataGridTextColumn col)
                    {
                        if (col.Binding is Binding bind)
                        {
                            bind.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                            bind.StringFormat = "P1";
                        }
                        Style elementStyle = new Style(typeof(TextBlock));
                        elementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
                        elementStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(4, 0, 4, 0)));
                        col.ElementStyle = elementStyle;
                        Style EditingElementStyle = new Style(typeof(TextBox));
                        EditingElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
                        col.EditingElementStyle = EditingElementStyle;
                    }
                }
                else
                {
                    // The string label column turns read-only and is styled from the
                    // FirstColumnHeaderStyle resource, unfocusable and not hit-testable, so it
                    // acts as a row header; FindResource throws when the key is missing, which the
                    // catch reports.
                    e.Column.IsReadOnly = true;
                    if (FindResource("FirstColumnHeaderStyle") is Style headerStyle)
                    {
                        Style dataGridCellStyle = new Style(typeof(DataGridCell), headerStyle);
                        dataGridCellStyle.Setters.Add(new Setter(UIElement.FocusableProperty, false));
                        dataGridCellStyle.Setters.Add(new Setter(UIElement.IsHitTestVisibleProperty, false));
                        e.Column.CellStyle = dataGridCellStyle;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        private void DataGrid_SegmentCrossTab_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            try
            {
                if (e.PropertyType == typeof(double))
                {
                    if (e.Column is DataGridTextColumn col)
                    {

                        if (col.Binding is Binding bind)
                        {
                            bind.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                            // Cross-tab values show with two decimals because they are edited as
                            // fractions from 0 to 1.
                            bind.StringFormat = "N2";
                        }
                        Style elementStyle = new Style(typeof(TextBlock));
                        elementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
                        elementStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(4, 0, 4, 0)));
                        col.ElementStyle = elementStyle;
                        Style EditingElementStyle = new Style(typeof(TextBox));
                        EditingElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
                        col.EditingElementStyle = EditingElementStyle;
                    }
                }
                else
                {
                    e.Column.IsReadOnly = true;
                    if (FindResource("FirstColumnHeaderStyle") is Style headerStyle)
                    {
                        Style dataGridCellStyle = new Style(typeof(DataGridCell), headerStyle);
                        dataGridCellStyle.Setters.Add(new Setter(UIElement.FocusableProperty, false));
                        dataGridCellStyle.Setters.Add(new Setter(UIElement.IsHitTestVisibleProperty, false));
                        e.Column.CellStyle = dataGridCellStyle;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        private void CollectionViewSource_Curves_Filter(object sender, FilterEventArgs e)
        {
            try
            {
                if (e.Item is ISeries series)
                {
                    var type = series.GetType().Name;
                    // Passes only series whose type name starts with Line, that is the fitted and
                    // derivative lines; scatter series and items that are not series are filtered
                    // out.
                    e.Accepted = type.StartsWith("Line"); 
                }
                else
                {
                    e.Accepted = false;
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Applies an A or B typed into a box whose DataContext is a series tagged with a segment;
        /// the binding's resolved property name decides which parameter changes. Accepted values
        /// are finite and strictly between 0 and 100, and anything else re-raises the property so
        /// the box shows the stored value.
        /// </summary>
        private void TextBox_AB_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox txtBox)
                {
                    if (txtBox.DataContext is ISeries series)
                    {
                        if (series.Tag is DemandSegmentObj ds)
                        {
                            if (txtBox.GetBindingExpression(TextBox.TextProperty) is BindingExpression expression)
                            {
                                if (double.TryParse(txtBox.Text, out double value) && double.IsFinite(value) && value > 0 && value < 100)
                                {
                                    // The old parameters are kept because the change scatter is
                                    // rescaled by the ratio of the new to the old fitted value.
                                    var oldA = ds.A;
                                    var oldB = ds.B;
                                    switch(expression.ResolvedSourcePropertyName)
                                    {
                                        case "A":
                                            ds.A = value;
                                            break;
                                        case "B":
                                            ds.B = value;
                                            break;
                                    }
                                    // Redraws in place: the edited line, the segment's scatter in
                                    // DemandCurves, and both of the segment's series in
                                    // DemandChanges.
                                    if (series is LiveChartsCore.SkiaSharpView.LineSeries<LiveChartsCore.Defaults.ObservablePoint> lineSeries)
                                    {
                                        ReLineSeriesAB(ds, lineSeries);
                                    }
                                    foreach (var dc in DemandCurves)
                                    {
                                        if (dc is LiveChartsCore.SkiaSharpView.ScatterSeries<LiveChartsCore.Defaults.ObservablePoint> scatterSeries &&
                                            scatterSeries.Tag is DemandSegmentObj dsScatter && dsScatter == ds)
                                        {
                                            ReScatterSeriesAB(ds, scatterSeries);
                                        }
                                    }
                                    foreach (var dc in DemandChanges.Where(dc => dc.Tag is DemandSegmentObj dsChanges && dsChanges == ds))
                                    {
                                        if (dc is LiveChartsCore.SkiaSharpView.LineSeries<LiveChartsCore.Defaults.ObservablePoint> lineSeriesChanges)
                                        {
                                            ReLineChangeSeriesAB(ds, lineSeriesChanges);
                                        }
                                        else if (dc is LiveChartsCore.SkiaSharpView.ScatterSeries<LiveChartsCore.Defaults.ObservablePoint> scatterSeriesChanges)
                                        {
                                            ReScatterChangeSeriesAB(ds, oldA, oldB, scatterSeriesChanges);
                                        }
                                    }
                                }
                                else
                                {
                                    ds.CallPropertyChanged(expression.ResolvedSourcePropertyName);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Rescales the change scatter by the ratio of the new to the old cumulative fitted value
        /// at the last point's x. Example: old A = 2 and B = 0.5 give 6 at x = 4, new A = 3 gives
        /// 9, so every Y is multiplied by 1.5. Nothing changes when the series is empty or the last
        /// x is not positive.
        /// </summary>
        private void ReScatterChangeSeriesAB(DemandSegmentObj demandSegment, double oldA, double oldB, LiveChartsCore.SkiaSharpView.ScatterSeries<LiveChartsCore.Defaults.ObservablePoint> scatterSeries)
        {
            if (scatterSeries.Values is ObservableCollection<LiveChartsCore.Defaults.ObservablePoint> collScatter)
            {
                if (collScatter.Count > 0)
                {
                    // X is nullable on ObservablePoint; OfType<double> drops null values before
                    // the last one is taken.
                    var xColDbl = collScatter.Select(pnt => pnt.X).OfType<double>().ToList();
                    if (xColDbl.Count > 0)
                    {
                        if (xColDbl.Last() > 0)
                        {
                            var x = xColDbl.Last();
                            var oldY = (Math.Abs(oldB - 1) < 0.001) ? oldA + oldA * Math.Log(x) : oldA + oldA / (1 - oldB) * (Math.Pow(x, 1 - oldB) - 1);
                            var newY = (Math.Abs(demandSegment.B - 1) < 0.001) ? demandSegment.A + demandSegment.A * Math.Log(x) : demandSegment.A + demandSegment.A / (1 - demandSegment.B) * (Math.Pow(x, 1 - demandSegment.B) - 1);
                            foreach (var pt in collScatter)
                            {
                                pt.Y = pt.Y * newY / oldY;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Recomputes each derivative point as A·x^(-B) at its existing x; points with a null X
        /// keep their Y.
        /// </summary>
        private void ReLineChangeSeriesAB(DemandSegmentObj demandSegment, LiveChartsCore.SkiaSharpView.LineSeries<LiveChartsCore.Defaults.ObservablePoint> lineSeries)
        {
            if (lineSeries.Values is ObservableCollection<LiveChartsCore.Defaults.ObservablePoint> collLine)
            {
                foreach (var pt in collLine)
                {
                    if (pt.X is double)
                    {
                        pt.Y = demandSegment.A * Math.Pow((double)pt.X, -1 * demandSegment.B);
                    }
                }
            }
        }
        /// <summary>
        /// Rescales the observed scatter so its current largest Y lands on the new fitted value at
        /// the last point's x, matching how InitialPlotAB first scaled it. Example: a largest Y of
        /// 6 and a new fitted value of 9 multiply every Y by 1.5.
        /// </summary>
        private void ReScatterSeriesAB(DemandSegmentObj demandSegment, LiveChartsCore.SkiaSharpView.ScatterSeries<LiveChartsCore.Defaults.ObservablePoint> scatterSeries)
        {
            if (scatterSeries.Values is ObservableCollection<LiveChartsCore.Defaults.ObservablePoint> collScatter)
            {
                var xColDbl = collScatter.Select(pnt => pnt.X).OfType<double>().ToList();
                var yColDbl = collScatter.Select(pnt => pnt.Y).OfType<double>().ToList();
                if (xColDbl.Count > 0 && yColDbl.Count > 0)
                {
                    var x = xColDbl.Last();
                    var maxY = yColDbl.Max();
                    var newY = (Math.Abs(demandSegment.B - 1) < 0.001) ? demandSegment.A + demandSegment.A * Math.Log(x) : demandSegment.A + demandSegment.A / (1 - demandSegment.B) * (Math.Pow(x, 1 - demandSegment.B) - 1);
                    foreach (var pt in collScatter)
                    {
                        pt.Y = pt.Y * newY / maxY;
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds the fitted line at its existing x values with the current A and B. The points
        /// are replaced with new objects rather than updated, and any point with a null X is
        /// dropped.
        /// </summary>
        private void ReLineSeriesAB(DemandSegmentObj demandSegment, LiveChartsCore.SkiaSharpView.LineSeries<LiveChartsCore.Defaults.ObservablePoint> lineSeries)
        { 
            if (lineSeries.Values is ObservableCollection<LiveChartsCore.Defaults.ObservablePoint> collLine)
            {
                var xcollLine = collLine.Select(pnt => pnt.X).OfType<double>().ToList();
                collLine.Clear();
                foreach (var d in xcollLine)
                {
                    var y = (Math.Abs(demandSegment.B - 1) < 0.001) ? demandSegment.A + demandSegment.A * Math.Log(d) : demandSegment.A + demandSegment.A / (1 - demandSegment.B) * (Math.Pow(d, 1 - demandSegment.B) - 1);
                    collLine.Add(new LiveChartsCore.Defaults.ObservablePoint(d, y));
                }
            }
        }
        /// <summary>
        /// Refits A and B from the segment's demand data and redraws only the clicked line; the
        /// scatter and change series keep their points until the next InitialPlotAB.
        /// </summary>
        private void Button_FitAB_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn)
                {
                    if (btn.DataContext is LiveChartsCore.ISeries series)
                    {
                        if (series.Tag is DemandSegmentObj ds)
                        {
                            var xys = ds.DemandDist(DemandModel, Document, selectedSubstitutionIndex);
                            ds.CalculateAB(xys);
                            if (series is LiveChartsCore.SkiaSharpView.LineSeries<LiveChartsCore.Defaults.ObservablePoint> lineSeries)
                            {
                                ReLineSeriesAB(ds, lineSeries);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Root-mean-square gap between the selected segment's actual sales per key and the first
        /// element of the model's predicted values for that key. Keys without a prediction add
        /// nothing to the sum but still count in the divisor. Example: actual 10 and 4 against
        /// predicted 8 and 5 give sqrt((4 + 1) / 2) ≈ 1.58; an empty actualData gives 0/0, which is
        /// NaN.
        /// </summary>
        private double CalculateError(List<ProductObj> orderedProducts, List<ProductObj> inRange)
        {
            var actualData = selectedDemandSegment.ProductsEachSales(orderedProducts, inRange, selectedSubstitutionIndex);
            var calculatedData = demandModel.PredictedSales(document, inRange, SelectedSubstitutionIndex);
            double error = 0;
            foreach(var kv in actualData)
            {
                if (calculatedData.TryGetValue(kv.Key, out double[] values))
                {
                    error += (values[0] - kv.Value) * (values[0] - kv.Value);
                }
            }
            return Math.Sqrt(error / actualData.Count);
        }
        /// <summary>
        /// Scale used to normalise the error: the largest finite absolute Item2 in the segment's
        /// demand data, never below 1, and 1 when there is no data.
        /// </summary>
        private double ErrorSizeScope()
        {
            var data = selectedDemandSegment.DemandDist(DemandModel, Document, selectedSubstitutionIndex);
            if (data.Count == 0)
            {
                return 1;
            }
            return Math.Max(1, data.Max(tpl => double.IsFinite(tpl.Item2) ? Math.Abs(tpl.Item2) : 0));
        }
        /// <summary>
        /// Weighted average of the RMS error over growing ranges of the segment's products, sorted
        /// by descending total demand at the selected substitution index. The range of the first i
        /// products weighs 1/i, so smaller ranges count more, and the result is divided by the
        /// weight sum and errorSizeScope. Example: errors 3, 6 and 9 give (3 + 3 + 3) / (1 + 0.5 +
        /// 0.333) ≈ 4.91 before scaling.
        /// </summary>
        private double CalculateError(double errorSizeScope)
        {
            // Needs a selected segment with a rule, and every product's Substitutes list must be
            // valid at the selected index; only products with positive demand take part.
            var orderedProducts = document.Products.Where(pr => pr.Substitutes[selectedSubstitutionIndex].totalDemand > 0 && selectedDemandSegment.GroupDefinition.Rule.Evaluate(pr)).OrderByDescending(pr => pr.Substitutes[selectedSubstitutionIndex].totalDemand).ToList();
            double result = 0;
            double sum = 0;
            for (int i = 1; i <= orderedProducts.Count; i++)
            {
                var inRange = orderedProducts.Take(i).ToList();
                // Prepares the model for this range before predicting, so n products cost n
                // predictions per error value.
                demandModel.SetupInRangeCount(document, inRange, selectedSubstitutionIndex);
                var weight = 1.0 / i;
                sum += weight;
                result += weight * CalculateError(orderedProducts, inRange);
            }
            // With no qualifying products the sum stays 0 and the result is 0/0, which is NaN.
            return result / (errorSizeScope * sum);
        }
        private double CalculateError()
        {
            var errorSizeScope = ErrorSizeScope();
            return CalculateError(errorSizeScope);
        }
        /// <summary>
        /// One round of coordinate search over the selected segment's subgroups. Each weight and
        /// coefficient is probed 0.01 below and above, one parameter at a time with all others at
        /// their start values, and the gain initialError minus the probe's error is recorded,
        /// positive meaning better. Afterwards every parameter moves at once based on its own
        /// probes, and the new error is computed, shown and returned.
        /// </summary>
        private double RefineSubGroupParameters(double initialError, double errorSizeScope)
        {
            var parameters = selectedDemandSegment.SubGroups.Select(sg => new { subgroup = sg, weight = sg.Weight, coefficient = sg.Coefficient, weightTests = new List<double>(), weightResults = new List<double>(), coeffTests = new List<double>(), coefftResults = new List<double>() }).ToList();
            foreach (var param in parameters)
            {
                var swapWeightLow = param.subgroup.Weight - 0.01;
                var swapWeightHigh = param.subgroup.Weight + 0.01;
                // Weight probes stay within 0 to 1: a weight of 0.005 gives probes 0 and 0.015,
                // and a weight of 1 gives 0.99 and 1.
                if (swapWeightLow < 0)
                {
                    swapWeightHigh = Math.Max(0.01, swapWeightHigh);
                    swapWeightLow = 0;
                }
                if (swapWeightHigh > 1)
                {
                    swapWeightLow = Math.Min(0.99, swapWeightLow);
                    swapWeightHigh = 1;
                }
                param.weightTests.Add(swapWeightLow);
                // A probe equal to the current value, as happens at a bound, is not evaluated and
                // records a gain of 0.
                if (swapWeightLow == param.subgroup.Weight)
                {
                    param.weightResults.Add(0);
                }
                else
                {
                    // Each probe sets the parameter, measures, then restores it before the next
                    // probe, so probes do not affect one another.
                    param.subgroup.Weight = swapWeightLow;
                    param.weightResults.Add(initialError - CalculateError(errorSizeScope));
                    param.subgroup.Weight = param.weight;
                }
                param.weightTests.Add(swapWeightHigh);
                if (swapWeightHigh == param.subgroup.Weight)
                {
                    param.weightResults.Add(0);
                }
                else
                {
                    param.subgroup.Weight = swapWeightHigh;
                    param.weightResults.Add(initialError - CalculateError(errorSizeScope));
                    param.subgroup.Weight = param.weight;
                }
                var swapCoef10Low = param.subgroup.Coefficient - 0.01;
                var swapCoef10High = param.subgroup.Coefficient + 0.01;
                // Coefficient probes stay within 1.1 to 10 the same way: 1.1 gives 1.1 and 1.11,
                // and 10 gives 9.99 and 10.
                if (swapCoef10Low < 1.1)
                {
                    swapCoef10High = Math.Max(1.11, swapCoef10High);
                    swapCoef10Low = 1.1;
                }
                if (swapCoef10High > 10)
                {
                    swapCoef10Low = Math.Min(9.99, swapCoef10Low);
                    swapCoef10High = 10;
                }
                param.coeffTests.Add(swapCoef10Low);
                // Coefficient probes are skipped, recording a gain of 0, when the weight is 0 or
                // below.
                if (swapCoef10Low == param.subgroup.Coefficient || param.subgroup.Weight <= 0)
                {
                    param.coefftResults.Add(0);
                }
                else
                {
                    param.subgroup.Coefficient = swapCoef10Low;
                    param.coefftResults.Add(initialError - CalculateError(errorSizeScope));
                    param.subgroup.Coefficient = param.coefficient;
                }
                param.coeffTests.Add(swapCoef10High);
                if (swapCoef10High == param.subgroup.Coefficient || param.subgroup.Weight <= 0)
                {
                    param.coefftResults.Add(0);
                }
                else
                {
                    param.subgroup.Coefficient = swapCoef10High;
                    param.coefftResults.Add(initialError - CalculateError(errorSizeScope));
                    param.subgroup.Coefficient = param.coefficient;
                }
            }
            // Update rule per parameter: if either probe helped, move halfway toward the probe
            // with the larger gain; if both hurt, move a tenth of the way toward the less harmful
            // one; a zero with a negative leaves it as is. Example: weight 0.5 with gains -0.001
            // at 0.49 and 0.002 at 0.51 becomes 0.505, and with gains -0.003 and -0.001 it becomes
            // (4.5 + 0.51) / 10 = 0.501.
            foreach (var param in parameters)
            {
                if (param.weightResults[1] > 0 || param.weightResults[0] > 0)
                {
                    if (param.weightResults[1] > param.weightResults[0])
                    {
                        param.subgroup.Weight = (param.subgroup.Weight + param.weightTests[1]) / 2;
                    }
                    else
                    {
                        param.subgroup.Weight = (param.subgroup.Weight + param.weightTests[0]) / 2;
                    }
                }
                else if (param.weightResults[1] < 0 && param.weightResults[0] < 0)
                {
                    if (param.weightResults[1] > param.weightResults[0])
                    {
                        param.subgroup.Weight = (9 * param.subgroup.Weight + param.weightTests[1]) / 10;
                    }
                    else
                    {
                        param.subgroup.Weight = (9 * param.subgroup.Weight + param.weightTests[0]) / 10;
                    }
                }
                if (param.coefftResults[1] > 0 || param.coefftResults[0] > 0)
                {
                    if (param.coefftResults[1] > param.coefftResults[0])
                    {
                        param.subgroup.Coefficient = (param.subgroup.Coefficient + param.coeffTests[1]) / 2;
                    }
                    else
                    {
                        param.subgroup.Coefficient = (param.subgroup.Coefficient + param.coeffTests[0]) / 2;
                    }
                }
                else if (param.coefftResults[1] < 0 && param.coefftResults[0] < 0)
                {
                    if (param.coefftResults[1] > param.coefftResults[0])
                    {
                        param.subgroup.Coefficient = (9 * param.subgroup.Coefficient + param.coeffTests[1]) / 10;
                    }
                    else
                    {
                        param.subgroup.Coefficient = (9 * param.subgroup.Coefficient + param.coeffTests[0]) / 10;
                    }
                }
                // When all four probes record exactly 0, the weight drops by 0.005 but not below
                // 0, and the coefficient moves 1 percent of the way toward 2: 3 becomes 2.99 and
                // 1.5 becomes 1.505.
                if (param.weightResults[1] == 0 && param.weightResults[0] == 0 && param.coefftResults[1] == 0 && param.coefftResults[0] == 0)
                {
                    param.subgroup.Weight = Math.Max(0, param.subgroup.Weight - 0.005);
                    param.subgroup.Coefficient = (99 * param.subgroup.Coefficient + 2) / 100;
                }
            }
            //Calculate Error
            var error = CalculateError(errorSizeScope);
            // ErrorTxt is refreshed every round, so the latest error stays visible while
            // ParameterLoop runs.
            ErrorTxt = SpannerLanguage.Error + " " + $"{error:P1}";
            return error;
        }
        /// <summary>
        /// Runs up to LoopMax rounds of RefineSubGroupParameters on the selected segment, each
        /// measured against the previous round's error. It stops early when the parameters repeat
        /// those of one of the two previous rounds, or when the cancel button pushes loopNo past
        /// loopMax.
        /// </summary>
        private void ParameterLoop()
        {
            if (loopMax >= 0)
            {
                loopNo = 0;
                var errorSizeScope = ErrorSizeScope();
                var initialError = CalculateError(errorSizeScope);
                // The histories start empty, so the first round cannot match them because of the
                // length check in AreEffectivelyEqual; a segment with no subgroups gives empty
                // parameters, matches at once and stops after one round.
                var previousParams1 = new double[0];
                var previousParams2 = new double[0];
                // This runs on the calling thread. The progress update is pushed at Background
                // priority so pending input is handled between passes; cancel sets loopNo past the end.
                while (loopNo <= loopMax)
                {
                    Application.Current.Dispatcher.Invoke(
                        () =>
                        {
                            NotifyPropertyChanged("LoopProgress");
                        }, DispatcherPriority.Background);
                    Stopwatch sw = Stopwatch.StartNew();
                    var error = RefineSubGroupParameters(initialError, errorSizeScope);
                    // A positive change means this round lowered the error.
                    var change = initialError - error;
                    sw.Stop();
                    var duration = sw.Elapsed.TotalSeconds;
                    LoopTime = SpannerLanguage.Calculation + " " + SpannerLanguage.Time + ": " + $"{duration:N1}s";
                    ImprovementTxt = SpannerLanguage.Error + " " + SpannerLanguage.Change + ": " + $"{change:P3}";
                    loopNo++;
                    // Weights first, then coefficients, both in subgroup order; the restore below
                    // depends on this layout.
                    var currentParams = selectedDemandSegment.SubGroups.Select(sg => sg.Weight).Concat(selectedDemandSegment.SubGroups.Select(sg => sg.Coefficient)).ToArray();
                    //Check if parameters are the same as previous iteration.  If the same as two previous iterations, the minimum has been found.
                    if (AreEffectivelyEqual(currentParams, previousParams1) || (AreEffectivelyEqual(currentParams, previousParams2)))
                    {
                        // If this round raised the error and two full previous sets exist, the
                        // previous round's parameters are written back, weights from the first
                        // half and coefficients from the second.
                        if (initialError < error && previousParams2.Length == selectedDemandSegment.SubGroups.Count * 2)
                        {
                            //When there are two previous iterations, the substitution scan be exhaustively split into two 
                            //parameter sets giving identical results area fits.
                            for (int i = 0; i < selectedDemandSegment.SubGroups.Count; i++)
                            {
                                selectedDemandSegment.SubGroups[i].Weight = previousParams1[i];
                                selectedDemandSegment.SubGroups[i].Coefficient = previousParams1[i + selectedDemandSegment.SubGroups.Count];
                            }
                        }
                        // LoopMax returns loopMax + 1, so loopNo becomes loopMax + 2 and the while
                        // condition ends the loop after this round.
                        loopNo = LoopMax + 1;
                        MessageBox.Show(SpannerLanguage.Minimum + " " + SpannerLanguage.Found);
                    }
                    else
                    {
                        //Update previous iteration parameters
                        previousParams2 = previousParams1;
                        previousParams1 = currentParams;
                    }
                    // The next round measures its gain against this round's error.
                    initialError = error;
                }
                NotifyPropertyChanged("LoopProgress");
            }
        }
        /// <summary>
        /// Compares two arrays element by element within an absolute tolerance: [0.5, 2.0] and
        /// [0.5000001, 2.0] are equal at the default 1e-6, while [0.5, 2.0] and [0.501, 2.0] are
        /// not. Different lengths or a single null give false.
        /// </summary>
        public static bool AreEffectivelyEqual(double[] a, double[] b, double tolerance = 1e-6)
        {
            if (a == b) return true; // Same reference
            if (a == null || b == null || a.Length != b.Length)
                return false;

            for (int i = 0; i < a.Length; i++)
            {
                if (Math.Abs(a[i] - b[i]) >= tolerance)
                    return false;
            }
            return true;
        }

        private void JellyButton_ParameterLoop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The loop runs inside the click handler; an exception in any round ends it and
                // goes to ProcessError.
                ParameterLoop();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void JellyButton_CalculateError_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Computes and shows the selected segment's error once; it needs a segment with a
                // rule and non-negative outlet and channel indexes.
                if (demandModel != null && document != null && selectedDemandSegment != null && selectedDemandSegment.GroupDefinition != null && selectedDemandSegment.GroupDefinition.Rule != null)
                {
                    // Takes the selected planogram's outlet and channel when they are 0 or more,
                    // and otherwise the document defaults.
                    var outletIndex = (document.SelectedPlanogram == null || document.SelectedPlanogram.SelectedOutletIndex < 0) ? document.DefaultSelectedOutletIndex : document.SelectedPlanogram.SelectedOutletIndex;
                    var channelIndex = (document.SelectedPlanogram == null || document.SelectedPlanogram.SelectedChannelIndex < 0) ? document.DefaultSelectedChannelIndex : document.SelectedPlanogram.SelectedChannelIndex;
                    if (outletIndex >= 0 && channelIndex >= 0)
                    {
                        // Prepares the model's estimation sales for that outlet, channel and
                        // substitution before the error is computed.
                        demandModel.SetupEstimationMapSales(document, outletIndex, channelIndex, selectedSubstitutionIndex);
                        var error = CalculateError();
                        ErrorTxt = SpannerLanguage.Error + " " + $"{error:P1}";
                    }
                    else
                    {
                        // The message names whichever of outlet and channel is missing, or both.
                        if (outletIndex < 0)
                        {
                            if (channelIndex < 0)
                            {
                                MessageBox.Show($"{SpannerLanguage.No} {SpannerLanguage.Outlet} & {SpannerLanguage.No} {SpannerLanguage.Channel} {SpannerLanguage.Set}");
                            }
                            else
                            {
                                MessageBox.Show($"{SpannerLanguage.No} {SpannerLanguage.Outlet} {SpannerLanguage.Set}");
                            }
                        }
                        else
                        {
                            MessageBox.Show($"{SpannerLanguage.No} {SpannerLanguage.Channel} {SpannerLanguage.Set}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Removes a subgroup from the selected segment; if it was the selected subgroup, the first
        /// remaining subgroup, or none, becomes selected so SubGroupPairs follows.
        /// </summary>
        private void JellyButtonMaroon_DeleteSubGroup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is JellyButtonMaroon btn && btn.DataContext is SubGroupTransferObj sg && 
                    selectedDemandSegment != null && selectedDemandSegment.SubGroups.Contains(sg))
                {
                    selectedDemandSegment.SubGroups.Remove(sg);
                    if (selectedSubGroup == sg)
                    {
                        if (SelectedDemandSegment != null && SelectedDemandSegment.SubGroups.Count > 0)
                        {
                            SelectedSubGroup = SelectedDemandSegment.SubGroups[0];
                        }
                        else
                        {
                            SelectedSubGroup = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }    
        private void JellyButtonMaroon_CancelLoopCalc_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only moves the counter; a round already under way finishes, and the loop exits
                // at its next condition check.
                loopNo = loopMax + 1;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Closes the editor and decides where the model goes. An unchanged SettingsString gives a
        /// false result and a call from the Document Editor gives true without asking; otherwise a
        /// dialog offers document, settings, both or cancel, and Cancel or an unmatched answer
        /// leaves the window open.
        /// </summary>
        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (previousSettingsString != null && previousSettingsString == demandModel.SettingsString)
                {
                    //No change made
                    DialogResult = false;
                    Close();
                }
                else if (!string.IsNullOrEmpty(calledBy) && calledBy == "Document Editor")
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    // Keys are the labels shown to the user and values are fixed choice codes, so
                    // the label the dialog returns is mapped back to a code.
                    var options = new Dictionary<string, string>
                    {
                        { $"{SpannerLanguage.Save} {SpannerLanguage.to} {SpannerLanguage.Document}", "Document" },
                        { $"{SpannerLanguage.Save} {SpannerLanguage.to} {SpannerLanguage.Settings}", "Settings" },
                        { $"{SpannerLanguage.Save} {SpannerLanguage.to} {SpannerLanguage.Document} & {SpannerLanguage.Settings}", "Both" },
                        { SpannerLanguage.Cancel ?? string.Empty, "Cancel" }
                    };
                    if (options.TryGetValue(DynamicOptionsDialog.Show(this, SpannerLanguage.Save, string.Empty, options.Select(kvp => kvp.Key).ToArray()), out var choice) && choice != "Cancel")
                    {
                        DialogResult = true;
                        if (choice == "Both" || choice == "Document")
                        {
                            // Passes this editor's model object to the document.
                            document.ChangeDemandModel(demandModel);
                        }
                        if (choice == "Settings" || choice == "Both")
                        {
                            // Settings entries begin with the model name, ended by the first "|",
                            // with "<pipe>" standing for a literal "|". A matching name is
                            // replaced in place, otherwise the settings string is appended; an
                            // entry starting "Main|" matches a model named Main.
                            var dmNames = Settings.Default.DemandModels.OfType<string>().Select(s => s.Split("|")[0].Replace("<pipe>", "|")).ToList();
                            if (dmNames.Contains(demandModel.Name))
                            {
                                var indx = dmNames.IndexOf(demandModel.Name);
                                Properties.Settings.Default.DemandModels[indx] = demandModel.SettingsString;
                            }
                            else
                            {
                                Properties.Settings.Default.DemandModels.Add(demandModel.SettingsString);
                            }
                        }
                        Close();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
