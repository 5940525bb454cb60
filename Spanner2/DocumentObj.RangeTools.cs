/*
 * Exposes the range tools scatter for the view: the distinct planogram clusters and regions, the
 * axis limits held in the document's fields with formatted end labels, the visibility of the
 * quadrant lines, and the axis and chart titles. Setting either sales measure stores it,
 * recalculates that axis's sales index and raises the change, in that order. Axis titles and
 * labels depend on the axis source: 0 is a sales measure, and any positive value is a planogram
 * position measure.
 */
namespace Spanner2
{
    public partial class DocumentObj
    {

        /// <summary>The clusters and regions the planograms have, for the range tools' planogram coding.</summary>
        public List<string> PlanogramClusters => Planograms.Select(pln => pln.Cluster ?? string.Empty).Distinct().OrderBy(c => c).ToList();
        /// <summary>
        /// A null region becomes an empty string, so all planograms without one share a single
        /// empty entry. Each read builds a new sorted list.
        /// </summary>
        public List<string> PlanogramRegions => Planograms.Select(pln => pln.Region ?? string.Empty).Distinct().OrderBy(r => r).ToList();

        // The range tools scatter's axes, as the view shows them; UpdateScatter works the values
        // out and raises their change.
        public double RangeToolsXMin => rangeToolsXMin;
        public double RangeToolsXMajor => rangeToolsXMajor;
        public double RangeToolsXMax => rangeToolsXMax;
        public double RangeToolsYMin => rangeToolsYMin;
        public double RangeToolsYMajor => rangeToolsYMajor;
        public double RangeToolsYMax => rangeToolsYMax;
        /// <summary>
        /// On a sales axis with a measure, the value uses that measure's number format; otherwise
        /// it has one decimal place in the current culture, so 1234.56 shows as "1,234.6" in
        /// English cultures.
        /// </summary>
        public string RangeToolsXMinDesc => RangeToolsAxisValue(rangeToolsXMin, RangeToolsXSource, rangeToolsXSalesMeasure);
        public string RangeToolsXMaxDesc => RangeToolsAxisValue(rangeToolsXMax, RangeToolsXSource, rangeToolsXSalesMeasure);

        /// <summary>
        /// Collapsed, rather than Hidden, takes up no layout space while the quadrants can't be
        /// shown.
        /// </summary>
        public System.Windows.Visibility RangeToolsQuadrantsVisibility => rangeToolsQuadrantPossibleVisisble ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        /// <summary>The sales measures the scatter plots; a change recalculates its sales index.</summary>
        public MeasureObj RangeToolsXSalesMeasure
        {
            get => rangeToolsXSalesMeasure;
            // The measure is stored before the recalculation so that the calculation uses the new
            // one; the change is raised only after both.
            set { rangeToolsXSalesMeasure = value; CalculateRangeToolsXSalesIndex(); NotifyPropertyChanged(); }
        }
        public MeasureObj RangeToolsYSalesMeasure
        {
            get => rangeToolsYSalesMeasure;
            set { rangeToolsYSalesMeasure = value; CalculateRangeToolsYSalesIndex(); NotifyPropertyChanged(); }
        }

        public string RangeToolsXAxis => RangeToolsAxisTitle(RangeToolsXSource, rangeToolsXSalesMeasure, rangeToolsXSalesOutletSelectedIndex, RangeToolsXPlanPositionSource);
        public string RangeToolsYAxis => RangeToolsAxisTitle(RangeToolsYSource, rangeToolsYSalesMeasure, rangeToolsYSalesOutletSelectedIndex, RangeToolsYPlanPositionSource);
        /// <summary>
        /// The Y title comes first, so a Y axis "B" and an X axis "A" give "B / A".
        /// </summary>
        public string RangeToolsTitle => RangeToolsYAxis + " / " + RangeToolsXAxis;

        /// <summary>A sales axis is named by its measure and outlet, a planogram axis by its position measure.</summary>
        private string RangeToolsAxisTitle(int source, MeasureObj measure, int outletIndex, int positionSource)
        {
            // A planogram axis is named from the position measure names; an index outside that
            // list gives an empty title.
            if (source > 0)
            {
                var names = RangeTools.PlanogramPositionMeasureNames();
                return positionSource >= 0 && positionSource < names.Count ? names[positionSource] : string.Empty;
            }
            if (measure == null) return string.Empty;
            // The outlet is added in brackets only when the index is within Outlets.
            string outlet = Outlets != null && outletIndex >= 0 && outletIndex < Outlets.Count ? " (" + Outlets[outletIndex] + ")" : string.Empty;
            return measure.ShortDescription + outlet;
        }

        private static string RangeToolsAxisValue(double value, int source, MeasureObj measure) =>
            source == 0 && measure != null ? measure.SelectedNumberFormat.ValueString(value) : value.ToString("N1", System.Globalization.CultureInfo.CurrentCulture);
    }
}
