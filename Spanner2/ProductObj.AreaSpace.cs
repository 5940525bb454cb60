/*
 * Computes per-product report figures from the product's Positions and shared document state
 * reached through doc. These are signed differences between the comparison plan and the selected
 * plan, area and cubic space totals over a caller-supplied planogram set (optionally filtered by
 * compare-from or compare-to status, or scaled by store count or weighting), and sales per unit of
 * width or area. Almost every figure skips positions whose fitting has ExcludeProductReport set.
 * The rest clears image entries whose keys start with "mock" and converts the Sales array to and
 * from base64 as raw bytes, eight per element.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Spanner2
{
    public partial class ProductObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Comparison-plan positions add negatively and selected-plan positions positively, so the
        /// sum is the selected total minus the comparison total. Example: comparison positions with
        /// 3 and 2 unit linear facings and one selected position with 4 give 4 − 5 = −1.
        /// </summary>
        public int Planogram_ComparisonToSelectedUnitLinearFacingsChange
        {
            get
            {
                // When either plan is unset the result is 0, so no one-sided total is ever
                // reported as a change.
                if (doc.ComparisonPlan == null || doc.SelectedPlanogram == null)
                    return 0;

                return (from psn in Positions
                        where (psn.Planogram == doc.ComparisonPlan || psn.Planogram == doc.SelectedPlanogram) && !psn.Fitting.ExcludeProductReport
                        select psn).Sum(psn =>
                            (psn.Planogram == doc.ComparisonPlan ? -psn.UnitLinearFacings : psn.UnitLinearFacings));
            }
        }

        /// <summary>
        /// Same signed sum as the unit linear change, applied to VerticalFacings.
        /// </summary>
        public int Planogram_ComparisonToSelectedVerticalFacingsChange
        {
            get
            {
                if (doc.ComparisonPlan == null || doc.SelectedPlanogram == null)
                    return 0;
                return (from psn in Positions
                        where (psn.Planogram == doc.ComparisonPlan || psn.Planogram == doc.SelectedPlanogram) && !psn.Fitting.ExcludeProductReport
                        select psn).Sum(psn =>
                            (psn.Planogram == doc.ComparisonPlan ? -psn.VerticalFacings : psn.VerticalFacings));
            }
        }

        /// <summary>
        /// Same signed sum, applied to UnitVerticalFacings.
        /// </summary>
        public int Planogram_ComparisonToSelectedUnitVerticalFacingsChange
        {
            get
            {
                if (doc.ComparisonPlan == null || doc.SelectedPlanogram == null)
                    return 0;
                return (from psn in Positions
                        where (psn.Planogram == doc.ComparisonPlan || psn.Planogram == doc.SelectedPlanogram) && !psn.Fitting.ExcludeProductReport
                        select psn).Sum(psn =>
                            (psn.Planogram == doc.ComparisonPlan ? -psn.UnitVerticalFacings : psn.UnitVerticalFacings));
            }
        }

        /// <summary>
        /// Each position counts as ±1, so this is the change in the number of positions. Example:
        /// three comparison positions and one selected position give −2.
        /// </summary>
        public int Planogram_ComparisonToSelectedPositionsChange
        {
            get
            {
                if (doc.ComparisonPlan == null || doc.SelectedPlanogram == null)
                    return 0;
                return (from psn in Positions
                        where (psn.Planogram == doc.ComparisonPlan || psn.Planogram == doc.SelectedPlanogram) && !psn.Fitting.ExcludeProductReport
                        select psn).Sum(psn =>
                            (psn.Planogram == doc.ComparisonPlan ? -1 : 1));
            }
        }

        /// <summary>
        /// Same signed sum, applied to UnitsStock.
        /// </summary>
        public int Planogram_ComparisonToSelectedUnitsStockChange
        {
            get
            {
                if (doc.ComparisonPlan == null || doc.SelectedPlanogram == null)
                    return 0;
                return (from psn in Positions
                        where (psn.Planogram == doc.ComparisonPlan || psn.Planogram == doc.SelectedPlanogram) && !psn.Fitting.ExcludeProductReport
                        select psn).Sum(psn =>
                            (psn.Planogram == doc.ComparisonPlan ? -psn.UnitsStock : psn.UnitsStock));
            }
        }
        
        /// <summary>
        /// Unlike the change figures, this does not filter on ExcludeProductReport, so excluded
        /// fittings still decide the location text.
        /// </summary>
        public string Planogram_ComparisonLocation
        {
            get
            {
                var comparisonPositions = (from psn in Positions
                                           where psn.Planogram == doc.ComparisonPlan
                                           select psn).ToList();

                if (comparisonPositions.Count == 0) return SpannerLanguage.None;

                // Positions that all share one fitting count as a single location and are reported
                // through the first position's Location. Positions spread over different fittings
                // give the Multiple text.
                if ((comparisonPositions.Count == 1)||(comparisonPositions.All(psn => psn.Fitting == comparisonPositions[0].Fitting))) 
                    return comparisonPositions[0].Location;

                return SpannerLanguage.Multiple;
            }
        }

        /// <summary>
        /// The join matches on planogram equality, so a position is counted once for each matching
        /// entry in planograms. A planogram listed twice doubles its positions. Only planograms
        /// whose Status equals their document's compareFrom value contribute. Width and height go
        /// through SpannerMeasurementToDouble before they are multiplied.
        /// </summary>
        public double Planogram_CompareFromAreaSpace(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null) return 0;

            return   (from psn in Positions
                      where !psn.Fitting.ExcludeProductReport
                      join pln in planograms on psn.Planogram equals pln
                      where pln.Status == pln.Doc.compareFrom
                      select doc.App.SpannerMeasurementToDouble(psn.Width) *
                             doc.App.SpannerMeasurementToDouble(psn.Height)).Sum();          
        }

        /// <summary>
        /// Same filtering as the compare-from area, but it sums each position's own UnitAreaSpace
        /// instead of width times height.
        /// </summary>
        public double Planogram_CompareFromUnitAreaSpace(IEnumerable<PlanogramObj> planograms)
        {
            if (planograms == null) return 0;

            return   (from psn in Positions
                      where !psn.Fitting.ExcludeProductReport
                      join pln in planograms on psn.Planogram equals pln
                      where pln.Status == pln.Doc.compareFrom
                      select psn.UnitAreaSpace).Sum();
        }

        /// <summary>
        /// Mirror of the compare-from area, keeping only planograms whose Status equals compareTo.
        /// </summary>
        public double Planogram_CompareToAreaSpace(IEnumerable<PlanogramObj> planograms)
        {
            if (planograms == null) return 0;

            return   (from psn in Positions
                       where !psn.Fitting.ExcludeProductReport
                       join pln in planograms on psn.Planogram equals pln
                       where pln.Status == pln.Doc.compareTo
                       select doc.App.SpannerMeasurementToDouble(psn.Width) * 
                              doc.App.SpannerMeasurementToDouble(psn.Height)).Sum();                 
        }

        /// <summary>
        /// Mirror of the compare-from unit area, keeping only compareTo planograms.
        /// </summary>
        public double Planogram_CompareToUnitAreaSpace(IEnumerable<PlanogramObj> planograms)
        {
            if (planograms == null) return 0;

            return   (from psn in Positions
                       where !psn.Fitting.ExcludeProductReport
                       join pln in planograms on psn.Planogram equals pln
                       where pln.Status == pln.Doc.compareTo
                       select psn.UnitAreaSpace).Sum();                  
        }

        /// <summary>
        /// Divides the raw Width and Height by 10000.0 each instead of converting through
        /// SpannerMeasurementToDouble. Example: width 300000 and height 200000 give 30 × 20 = 600.
        /// </summary>
        public double Planogram_AreaSpaceCM2(IEnumerable<PlanogramObj> planograms)
        {
            if (planograms == null) return 0;

            return   (from psn in Positions
                      where !psn.Fitting.ExcludeProductReport
                      join pln in planograms on psn.Planogram equals pln                      
                      select (psn.Width / 10000.0) * (psn.Height / 10000.0)).Sum();
        }

        /// <summary>
        /// Unfiltered by status: every listed planogram's non-excluded positions contribute their
        /// converted width times height.
        /// </summary>
        public double Planogram_AreaSpace(IEnumerable<PlanogramObj> planograms)
        {
            if (planograms == null) return 0;

            return   (from psn in Positions
                      where !psn.Fitting.ExcludeProductReport
                      join pln in planograms on psn.Planogram equals pln
                      select doc.App.SpannerMeasurementToDouble(psn.Width) * 
                             doc.App.SpannerMeasurementToDouble(psn.Height)).Sum();
        }

        /// <summary>
        /// Sums UnitAreaSpace over every listed planogram's non-excluded positions.
        /// </summary>
        public double Planogram_UnitAreaSpace(IEnumerable<PlanogramObj> planograms)
        {
            if (planograms == null) return 0;

            return   (from psn in Positions
                      where !psn.Fitting.ExcludeProductReport
                      join pln in planograms on psn.Planogram equals pln
                      select psn.UnitAreaSpace).Sum();
        }

        /// <summary>
        /// Each position's converted area is multiplied by its planogram's Stores. Example: area
        /// 0.5 in a planogram with 12 stores adds 6.
        /// </summary>
        public double Planogram_StoresAreaSpace(IEnumerable<PlanogramObj> planograms)
        {
            if (planograms == null) return 0;

            return   (from psn in Positions
                      where !psn.Fitting.ExcludeProductReport
                      join pln in planograms on psn.Planogram equals pln
                      select doc.App.SpannerMeasurementToDouble(psn.Width) *
                             doc.App.SpannerMeasurementToDouble(psn.Height) * pln.Stores).Sum();
        }

        /// <summary>
        /// UnitAreaSpace scaled by the planogram's Stores, as in the stores area total.
        /// </summary>
        public double Planogram_StoresUnitAreaSpace(IEnumerable<PlanogramObj> planograms)
        {
            if (planograms == null) return 0;

            return   (from psn in Positions
                      where !psn.Fitting.ExcludeProductReport
                      join pln in planograms on psn.Planogram equals pln
                      select psn.UnitAreaSpace * pln.Stores).Sum();
        }

        /// <summary>
        /// Weighted is treated as a percentage. Example: converted area 2.0 with Weighted 25 adds
        /// 2.0 × 25 / 100 = 0.5.
        /// </summary>
        public double Planogram_WeightedAreaSpace(IEnumerable<PlanogramObj> planograms)
        {
            if (planograms == null) return 0;

            return   (from psn in Positions
                      where !psn.Fitting.ExcludeProductReport
                      join pln in planograms on psn.Planogram equals pln
                      select doc.App.SpannerMeasurementToDouble(psn.Width) *
                             doc.App.SpannerMeasurementToDouble(psn.Height) * pln.Weighted / 100.0).Sum();
        }

        /// <summary>
        /// UnitAreaSpace scaled by Weighted / 100, as in the weighted area total.
        /// </summary>
        public double Planogram_WeightedUnitAreaSpace(IEnumerable<PlanogramObj> planograms)
        {
            if (planograms == null) return 0;

            return   (from psn in Positions
                      where !psn.Fitting.ExcludeProductReport
                      join pln in planograms on psn.Planogram equals pln
                      select psn.UnitAreaSpace * pln.Weighted / 100.0).Sum();
        }

        /// <summary>
        /// Multiplies the converted width, height and depth of each non-excluded position in the
        /// listed planograms.
        /// </summary>
        public double Planogram_CubicSpace(IEnumerable<PlanogramObj> planograms)
        {
            if (planograms == null) return 0;

            return   (from psn in Positions
                      where !psn.Fitting.ExcludeProductReport
                      join pln in planograms on psn.Planogram equals pln
                      select doc.App.SpannerMeasurementToDouble(psn.Width) *
                             doc.App.SpannerMeasurementToDouble(psn.Height) *
                             doc.App.SpannerMeasurementToDouble(psn.Depth)).Sum();
        }

        /// <summary>
        /// Sums each position's precomputed UnitCubicSpace over the same positions.
        /// </summary>
        public double Planogram_UnitCubicSpace(IEnumerable<PlanogramObj> planograms)
        {
            if (planograms == null) return 0;

            return   (from psn in Positions
                      where !psn.Fitting.ExcludeProductReport
                      join pln in planograms on psn.Planogram equals pln
                      select psn.UnitCubicSpace).Sum();
        }

        /// <summary>
        /// The planogram only gates the result: if the product has a non-excluded position in it,
        /// the product's stored sales value is returned unchanged. GetSalesValue takes outlet,
        /// duration, year and then measure, which differs from this method's parameter order. NaN
        /// or infinite values become 0.
        /// </summary>
        public double Planogram_Sales(PlanogramObj planogram, int measureIndex, int outletIndex,int durationIndex,int yearIndex)
        {
            if ((from psn in Positions where psn.Planogram == planogram && !psn.Fitting.ExcludeProductReport select psn).Any())
            {
                var val = GetSalesValue(outletIndex, durationIndex, yearIndex, measureIndex);

                if (double.IsFinite(val)) return val;

                return 0;
            }

            return 0;
        }

        /// <summary>
        /// Resolves the measure to its index and defers to the index overload, so both share the
        /// same gating and finiteness rule.
        /// </summary>
        public double Planogram_Sales(PlanogramObj planogram, MeasureObj measure, int outletIndex, int durationIndex, int yearIndex)
        {
            return Planogram_Sales(planogram, measure.index, outletIndex, durationIndex, yearIndex);
        }

        /// <summary>
        /// A multiplier of zero or less falls back to the application's LinearMultiplier. The sales
        /// value is divided by the summed width × multiplier of the non-excluded positions in the
        /// planogram. Example: sales 120, widths 2 and 4, multiplier 10 give 120 / 60 = 2. Zero
        /// total width leaves an infinite or NaN quotient, because the finiteness check covers only
        /// the sales value.
        /// </summary>
        public double Planogram_SalesPerLinear(PlanogramObj planogram, int measureIndex, int outletIndex, int durationIndex, int yearIndex, double linearMultiplier = 0)
        {
            if (linearMultiplier <= 0)
                linearMultiplier = doc.App.LinearMultiplier;

            var positions = (from psn in Positions
                             where psn.Planogram == planogram && !psn.Fitting.ExcludeProductReport
                             select psn).ToList();

            if (positions.Count == 0) return 0;

            var val = GetSalesValue(outletIndex, durationIndex, yearIndex, measureIndex);

            if (double.IsFinite(val))
                return val / positions.Sum(psn => psn.Width * linearMultiplier);

            return 0;
        }

        /// <summary>
        /// Repeats the index overload's logic inline with measure.index rather than delegating, so
        /// any change to one overload must be copied to the other.
        /// </summary>
        public double Planogram_SalesPerLinear(PlanogramObj planogram, MeasureObj measure, int outletIndex, int durationIndex, int yearIndex, double linearMultiplier = 0)
        {
            if (linearMultiplier <= 0)
                linearMultiplier = doc.App.LinearMultiplier;

            var positions = (from psn in Positions
                             where psn.Planogram == planogram && !psn.Fitting.ExcludeProductReport
                             select psn).ToList();

            if (positions.Count == 0) return 0;

            var val = GetSalesValue(outletIndex, durationIndex, yearIndex, measure.index);

            if (double.IsFinite(val))
                return val / positions.Sum(psn => psn.Width * linearMultiplier);

            return 0;
        }

        /// <summary>
        /// The divisor is the sum of each position's scaled width times scaled height, so the
        /// multiplier is applied twice per position. Example: sales 90 with one position of width 3
        /// and height 1 at multiplier 1 gives 90 / 3 = 30.
        /// </summary>
        public double Planogram_SalesPerArea(PlanogramObj planogram, int measureIndex, int outletIndex, int durationIndex, int yearIndex, double linearMultiplier = 0)
        {
            if (linearMultiplier <= 0)
                linearMultiplier = doc.App.LinearMultiplier;

            var positions = (from psn in Positions
                             where psn.Planogram == planogram && !psn.Fitting.ExcludeProductReport
                             select psn).ToList();

            if (positions.Count == 0) return 0;

            var val = GetSalesValue(outletIndex, durationIndex, yearIndex, measureIndex);

            if (double.IsFinite(val))
                return val / positions.Sum(psn => (psn.Width * linearMultiplier) * (psn.Height * linearMultiplier));

            return 0;
        }

        /// <summary>
        /// Inline copy of the index overload with measure.index; keep the two in step.
        /// </summary>
        public double Planogram_SalesPerArea(PlanogramObj planogram, MeasureObj measure, int outletIndex, int durationIndex, int yearIndex, double linearMultiplier = 0)
        {
            if (linearMultiplier <= 0)
                linearMultiplier = doc.App.LinearMultiplier;

            var positions = (from psn in Positions
                             where psn.Planogram == planogram && !psn.Fitting.ExcludeProductReport
                             select psn).ToList();

            if (positions.Count == 0) return 0;

            var val = GetSalesValue(outletIndex, durationIndex, yearIndex, measure.index);

            if (double.IsFinite(val))
                return val / positions.Sum(psn => (psn.Width * linearMultiplier) * (psn.Height * linearMultiplier));

            return 0;
        }

        /// <summary>
        /// Nothing at all, the highlights included, is cleared unless Images exists and has
        /// entries.
        /// </summary>
        public void ClearMockImages()
        {
            if (Images != null && Images.Count > 0)
            {
                // Keys are gathered first so that Images is not modified while it is being
                // enumerated.
                List<string> toDelete = new List<string>();
                foreach (var img in Images)
                {
                    if (img.Key.StartsWith("mock"))
                        toDelete.Add(img.Key);
                }

                toDelete.ForEach(mk => Images.Remove(mk));

                // Mock entries are also stripped from the product's own highlight and from every
                // position highlight that exists.
                if (highlight != null) highlight.RemoveMocks();

                foreach (var plm in from plm in Positions where plm.highlight != null select plm)
                    plm.highlight.RemoveMocks();
            }
        }

        /// <summary>
        /// Convert.FromBase64String throws a FormatException on malformed input. Decoded bytes
        /// overwrite Sales from the start, so shorter content replaces only the leading elements
        /// and leaves the rest as they were. Content longer than Sales is silently ignored. A
        /// length that is not a multiple of eight overwrites part of the last element it reaches.
        /// </summary>
        public void SalesFromBase64(string base64)
        {
            byte[] content = Convert.FromBase64String(base64);

            if (content.Length <= 8 * Sales.Length)
                Buffer.BlockCopy(content, 0, Sales, 0, content.Length);
        }

        /// <summary>
        /// Copies every element of Sales, eight bytes each, so the string round-trips through
        /// SalesFromBase64 into a Sales array of the same length.
        /// </summary>
        public string SalesBase64()
        {
            byte[] arr1 = new byte[Sales.Length * 8];
            Buffer.BlockCopy(Sales, 0, arr1, 0, arr1.Length);

            return Convert.ToBase64String(arr1);
        }
    }
}
