/*
 * Derives per-product space, facing, stock and listing figures from the product's Positions,
 * skipping positions whose Fitting has ExcludeProductReport set everywhere except the location
 * text and the add/retain/remove text. The first three methods total over a caller-supplied set of
 * planograms. The Planogram_Selected properties read doc.SelectedPlanogram, the
 * Planogram_Comparison properties read doc.ComparisonPlan, and the Planogram_ComparisonToSelected
 * properties subtract the comparison figure from the selected one. Nothing is cached, so each
 * getter rescans Positions on every read and follows the current selection. The non-unit area and
 * cubic figures convert each dimension through doc.App.SpannerMeasurementToDouble before
 * multiplying, while the plain linear figures sum raw Width values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Spanner2
{
    public partial class ProductObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Keeps reportable positions and inner-joins them to the given planograms by the
        /// planogram's default equality, so only positions on a listed plan count. A planogram
        /// repeated in the argument matches its positions once per repeat, which doubles their
        /// contribution. An empty sequence gives 0 because nothing joins.
        /// </summary>
        public Int64 Planogram_UnitLinearSpace(IEnumerable<PlanogramObj> planograms)
        {
            // A null set is treated as no planograms and returns 0, rather than letting Join throw
            // ArgumentNullException.
            if (planograms == null)
            {
                return 0;
            }
            return Enumerable.Sum(Positions.Where(psn => psn.Fitting.ExcludeProductReport == false).Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => psn.UnitLinearSpace));
        }
        public Int64 Planogram_StoresLinearSpace(IEnumerable<PlanogramObj> planograms)
        {
            if (planograms == null)
            {
                return 0;
            }
            // Scales each matched position's Width by the Stores count of its own plan. A width of
            // 300 on a plan with 4 stores adds 1200, and a second 200-wide position on a plan with
            // 2 stores brings the total to 1600.
            return Enumerable.Sum(Positions.Where(psn => psn.Fitting.ExcludeProductReport == false).Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => psn.Width * pln.Stores));
        }
        public Int64 Planogram_WeightedLinearSpace(IEnumerable<PlanogramObj> planograms)
        {
            if (planograms == null)
            {
                return 0;
            }
            // Each term is Width * Weighted / 100 in double arithmetic, so a 300 width at a
            // Weighted of 50 gives 150.0. Convert.ToInt64 rounds only the final total, to the
            // nearest whole number with halves going to the even neighbour: terms 0.75 and 1.75
            // sum to 2.5 and return 2.
            return Convert.ToInt64(Enumerable.Sum(Positions.Where(psn => psn.Fitting.ExcludeProductReport == false).Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => psn.Width * pln.Weighted / 100d)));
        }
        public Int64 Planogram_SelectedLinearSpace
        {
            get
            {
                if (doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                // Sums raw Width with no unit conversion for reportable positions on the selected
                // plan. It returns 0 both when no plan is selected and when the product has no
                // reportable position on that plan.
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.SelectedPlanogram && psn.Fitting.ExcludeProductReport == false), psn => psn.Width);
            }
        }
        public Int64 Planogram_SelectedUnitLinearSpace
        {
            get
            {
                if (doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.SelectedPlanogram && psn.Fitting.ExcludeProductReport == false), psn => psn.UnitLinearSpace);
            }
        }
        public double Planogram_SelectedAreaSpace
        {
            get
            {
                if (doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                // Width and height are converted to doubles separately before multiplying, so each
                // term is in the converted unit squared. Summing per position means positions of 2
                // by 3 and 1 by 4 give 10.
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.SelectedPlanogram && psn.Fitting.ExcludeProductReport == false), psn => doc.App.SpannerMeasurementToDouble(psn.Width) * doc.App.SpannerMeasurementToDouble(psn.Height));
            }
        }
        public double Planogram_SelectedUnitAreaSpace
        {
            get
            {
                if (doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                // Reads each position's own UnitAreaSpace instead of multiplying dimensions here,
                // so any unit handling lives in that property.
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.SelectedPlanogram && psn.Fitting.ExcludeProductReport == false), psn => psn.UnitAreaSpace);
            }
        }
        public double Planogram_SelectedCubicSpace
        {
            get
            {
                if (doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                // Same pattern as the area with depth added, so a 2 by 3 by 0.5 position
                // contributes 3.
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.SelectedPlanogram && psn.Fitting.ExcludeProductReport == false), psn => doc.App.SpannerMeasurementToDouble(psn.Width) * doc.App.SpannerMeasurementToDouble(psn.Height) * doc.App.SpannerMeasurementToDouble(psn.Depth));
            }
        }
        public double Planogram_SelectedUnitCubicSpace
        {
            get
            {
                if (doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.SelectedPlanogram && psn.Fitting.ExcludeProductReport == false), psn => psn.UnitCubicSpace);
            }
        }
        public bool Planogram_SelectedListed
        {
            get
            {
                if (doc.SelectedPlanogram == null)
                {
                    return false;
                }
                // True as soon as one reportable position sits on the selected plan; Any stops
                // scanning at that first match.
                return Positions.Any(psn => psn.Planogram == doc.SelectedPlanogram && psn.Fitting.ExcludeProductReport == false);
            }
        }
        public int Planogram_SelectedListings
        {
            get
            {
                if (doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                // Same test as Planogram_SelectedListed expressed as 0 or 1, never more, so the
                // product counts once however many positions it has on the plan. Adding this over
                // several products gives the number of those products listed.
                return Positions.Any(psn => psn.Planogram == doc.SelectedPlanogram && psn.Fitting.ExcludeProductReport == false) == true ? 1 : 0;
            }
        }
        public int Planogram_SelectedFacings
        {
            get
            {
                if (doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                // Sums LinearFacings of every reportable position on the selected plan, so two
                // positions with 3 and 2 facings give 5.
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.SelectedPlanogram && psn.Fitting.ExcludeProductReport == false), psn => psn.LinearFacings);
            }
        }
        public int Planogram_SelectedUnitLinearFacings
        {
            get
            {
                if (doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.SelectedPlanogram && psn.Fitting.ExcludeProductReport == false), psn => psn.UnitLinearFacings);
            }
        }
        public int Planogram_SelectedVerticalFacings
        {
            get
            {
                if (doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                // Vertical facings are totalled across positions the same way, with no
                // per-position weighting.
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.SelectedPlanogram && psn.Fitting.ExcludeProductReport == false), psn => psn.VerticalFacings);
            }
        }
        public int Planogram_SelectedUnitVerticalFacings
        {
            get
            {
                if (doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.SelectedPlanogram && psn.Fitting.ExcludeProductReport == false), psn => psn.UnitVerticalFacings);
            }
        }
        public int Planogram_SelectedPositions
        {
            get
            {
                if (doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                // Counts positions rather than facings, so the same two positions give 2.
                return Enumerable.Count(Positions.Where(psn => psn.Planogram == doc.SelectedPlanogram && psn.Fitting.ExcludeProductReport == false));
            }
        }
        public int Planogram_SelectedUnitsStock
        {
            get
            {
                if (doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                // UnitsStock is added across every reportable position on the plan, so stock held
                // in several places on one plan is combined.
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.SelectedPlanogram && psn.Fitting.ExcludeProductReport == false), psn => psn.UnitsStock);
            }
        }
        public double Planogram_SelectedMovement
        {
            get
            {
                if (doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                // Movement is not summed: only the first reportable position on the plan, in
                // Positions order, supplies the value, and any further positions are ignored.
                PositionObj position = Enumerable.FirstOrDefault(Positions, psn => psn.Planogram == doc.SelectedPlanogram && psn.Fitting.ExcludeProductReport == false);
                if (position == null)
                {
                    return 0;
                }
                return position.Movement;
            }
        }
        public string Planogram_SelectedLocation
        {
            get
            {
                // Unlike the other Selected getters, this neither checks for a missing selection
                // nor drops excluded fittings, so positions on excluded fittings still decide the
                // location text.
                List<PositionObj> selectedPositions = Enumerable.ToList(Positions.Where(psn => psn.Planogram == doc.SelectedPlanogram));
                // No positions give None. One position, or several that all share one Fitting,
                // return the first position's Location. Positions spread over two fittings give
                // Multiple.
                if(selectedPositions.Count == 0)
                {
                    return SpannerLanguage.None;
                }
                else if (selectedPositions.Count == 1 || Enumerable.All(selectedPositions, psn => psn.Fitting == selectedPositions[0].Fitting) == true)
                {
                    return selectedPositions[0].Location;
                }
                return SpannerLanguage.Multiple;
            }
        }
        /// <summary>
        /// Each Planogram_Comparison property repeats the matching Planogram_Selected calculation
        /// with doc.ComparisonPlan in place of the selected plan, and returns 0 or false when no
        /// comparison plan is set.
        /// </summary>
        public Int64 Planogram_ComparisonLinearSpace
        {
            get
            {
                if (doc.ComparisonPlan == null)
                {
                    return 0;
                }
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.ComparisonPlan && psn.Fitting.ExcludeProductReport == false), psn => psn.Width);
            }
        }
        public Int64 Planogram_ComparisonUnitLinearSpace
        {
            get
            {
                if (doc.ComparisonPlan == null)
                {
                    return 0;
                }
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.ComparisonPlan && psn.Fitting.ExcludeProductReport == false), psn => psn.UnitLinearSpace);
            }
        }
        public double Planogram_ComparisonAreaSpace
        {
            get
            {
                if (doc.ComparisonPlan == null)
                {
                    return 0;
                }
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.ComparisonPlan && psn.Fitting.ExcludeProductReport == false), psn => doc.App.SpannerMeasurementToDouble(psn.Width) * doc.App.SpannerMeasurementToDouble(psn.Height));
            }
        }
        public double Planogram_ComparisonUnitAreaSpace
        {
            get
            {
                if (doc.ComparisonPlan == null)
                {
                    return 0;
                }
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.ComparisonPlan && psn.Fitting.ExcludeProductReport == false), psn => psn.UnitAreaSpace);
            }
        }
        public double Planogram_ComparisonCubicSpace
        {
            get
            {
                if (doc.ComparisonPlan == null)
                {
                    return 0;
                }
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.ComparisonPlan && psn.Fitting.ExcludeProductReport == false), psn => doc.App.SpannerMeasurementToDouble(psn.Width) * doc.App.SpannerMeasurementToDouble(psn.Height) * doc.App.SpannerMeasurementToDouble(psn.Depth));
            }
        }
        public double Planogram_ComparisonUnitCubicSpace
        {
            get
            {
                if (doc.ComparisonPlan == null)
                {
                    return 0;
                }
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.ComparisonPlan && psn.Fitting.ExcludeProductReport == false), psn => psn.UnitCubicSpace);
            }
        }
        public bool Planogram_ComparisonListed
        {
            get
            {
                if (doc.ComparisonPlan == null)
                {
                    return false;
                }
                return Positions.Any(psn => psn.Planogram == doc.ComparisonPlan && psn.Fitting.ExcludeProductReport == false);
            }
        }
        public int Planogram_ComparisonListings
        {
            get
            {
                if (doc.ComparisonPlan == null)
                {
                    return 0;
                }
                return Positions.Any(psn => psn.Planogram == doc.ComparisonPlan && psn.Fitting.ExcludeProductReport == false) == true ? 1 : 0;
            }
        }
        public int Planogram_ComparisonFacings
        {
            get
            {
                if (doc.ComparisonPlan == null)
                {
                    return 0;
                }
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.ComparisonPlan && psn.Fitting.ExcludeProductReport == false), psn => psn.LinearFacings);
            }
        }
        public int Planogram_ComparisonUnitLinearFacings
        {
            get
            {
                if (doc.ComparisonPlan == null)
                {
                    return 0;
                }
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.ComparisonPlan && psn.Fitting.ExcludeProductReport == false), psn => psn.UnitLinearFacings);
            }
        }
        public int Planogram_ComparisonVerticalFacings
        {
            get
            {
                if (doc.ComparisonPlan == null)
                {
                    return 0;
                }
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.ComparisonPlan && psn.Fitting.ExcludeProductReport == false), psn => psn.VerticalFacings);
            }
        }
        public int Planogram_ComparisonUnitVerticalFacings
        {
            get
            {
                if (doc.ComparisonPlan == null)
                {
                    return 0;
                }
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.ComparisonPlan && psn.Fitting.ExcludeProductReport == false), psn => psn.UnitVerticalFacings);
            }
        }
        public int Planogram_ComparisonPositions
        {
            get
            {
                if (doc.ComparisonPlan == null)
                {
                    return 0;
                }
                return Enumerable.Count(Positions.Where(psn => psn.Planogram == doc.ComparisonPlan && psn.Fitting.ExcludeProductReport == false));
            }
        }
        public int Planogram_ComparisonUnitsStock
        {
            get
            {
                if (doc.ComparisonPlan == null)
                {
                    return 0;
                }
                return Enumerable.Sum(Positions.Where(psn => psn.Planogram == doc.ComparisonPlan && psn.Fitting.ExcludeProductReport == false), psn => psn.UnitsStock);
            }
        }
        public double Planogram_ComparisonMovement
        {
            get
            {
                if (doc.ComparisonPlan == null)
                {
                    return 0;
                }
                // As with the selected movement, only the first reportable position on the
                // comparison plan supplies the value.
                PositionObj position = Enumerable.FirstOrDefault(Positions, psn => psn.Planogram == doc.ComparisonPlan && psn.Fitting.ExcludeProductReport == false);
                if (position == null)
                {
                    return 0;
                }
                return position.Movement;
            }
        }
        /// <summary>
        /// Classifies the product's presence across the two plans as text. Both plans must be set,
        /// otherwise "-" is returned.
        /// </summary>
        public string Planogram_ComparisonToSelectedAddRetainRemove
        {
            get
            {
                if (doc.ComparisonPlan == null || doc.SelectedPlanogram == null)
                {
                    return "-";
                }
                // These tests count any position, including ones on fittings with
                // ExcludeProductReport, so the text can say Retain while the listing figures show
                // the product as unlisted.
                bool selected = Positions.Any(psn => psn.Planogram == doc.SelectedPlanogram);
                bool comparison = Positions.Any(psn => psn.Planogram == doc.ComparisonPlan);
                // Present on both plans gives Retain, only on the selected plan gives Add, only on
                // the comparison plan gives Remove, and on neither gives None.
                if(selected == true && comparison == true)
                {
                    return SpannerLanguage.Retain;
                }
                else if(selected == true && comparison == false)
                {
                    return SpannerLanguage.Add;
                }
                else if(selected == false && comparison == true)
                {
                    return SpannerLanguage.Remove;
                }
                return SpannerLanguage.None;
            }
        }
        /// <summary>
        /// Result is the selected plan's raw width total minus the comparison plan's, for
        /// reportable positions only.
        /// </summary>
        public Int64 Planogram_ComparisonToSelectedLinearSpaceChange
        {
            get
            {
                if (doc.ComparisonPlan == null || doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                // The ternary tests the comparison plan first, so comparison widths subtract,
                // selected widths add, and positions on any other plan add 0. Comparison widths
                // 100 and 200 against a selected width of 250 give -50. If both references point
                // to the same plan, every position takes the comparison branch and the result is
                // minus that plan's width.
                return Enumerable.Sum(Positions.Where(psn => psn.Fitting.ExcludeProductReport == false), psn => psn.Planogram == doc.ComparisonPlan ? 0 - psn.Width : psn.Planogram == doc.SelectedPlanogram ? psn.Width : 0);
            }
        }
        public Int64 Planogram_ComparisonToSelectedUnitLinearSpaceChange
        {
            get
            {
                if (doc.ComparisonPlan == null || doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                // Here the filter already limits positions to the two plans, so the else branch
                // only ever sees selected positions. The same comparison-first rule applies to
                // every Change property that follows.
                return Enumerable.Sum(Positions.Where(psn => (psn.Planogram == doc.ComparisonPlan || psn.Planogram == doc.SelectedPlanogram) && psn.Fitting.ExcludeProductReport == false), psn => psn.Planogram == doc.ComparisonPlan ? 0 - psn.UnitLinearSpace : psn.UnitLinearSpace);
            }
        }
        public double Planogram_ComparisonToSelectedAreaSpaceChange
        {
            get
            {
                if (doc.ComparisonPlan == null || doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                // Each side's area is converted per dimension before negating, so a 2 by 3
                // comparison position and a 2 by 4 selected position give 2.
                return Enumerable.Sum(Positions.Where(psn => (psn.Planogram == doc.ComparisonPlan || psn.Planogram == doc.SelectedPlanogram) && psn.Fitting.ExcludeProductReport == false), psn => psn.Planogram == doc.ComparisonPlan ? 0 - (doc.App.SpannerMeasurementToDouble(psn.Width) * doc.App.SpannerMeasurementToDouble(psn.Height)) : doc.App.SpannerMeasurementToDouble(psn.Width) * doc.App.SpannerMeasurementToDouble(psn.Height));
            }
        }
        public double Planogram_ComparisonToSelectedUnitAreaSpaceChange
        {
            get
            {
                if (doc.ComparisonPlan == null || doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                return Enumerable.Sum(Positions.Where(psn => (psn.Planogram == doc.ComparisonPlan || psn.Planogram == doc.SelectedPlanogram) && psn.Fitting.ExcludeProductReport == false), psn => psn.Planogram == doc.ComparisonPlan ? 0 - psn.UnitAreaSpace : psn.UnitAreaSpace);
            }
        }
        public double Planogram_ComparisonToSelectedCubicSpaceChange
        {
            get
            {
                if (doc.ComparisonPlan == null || doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                // A 1 by 1 by 2 comparison position against a 1 by 2 by 2 selected position gives
                // 2, each volume being built from converted dimensions before its sign is applied.
                return Enumerable.Sum(Positions.Where(psn => (psn.Planogram == doc.ComparisonPlan || psn.Planogram == doc.SelectedPlanogram) && psn.Fitting.ExcludeProductReport == false), psn => psn.Planogram == doc.ComparisonPlan ? 0 - (doc.App.SpannerMeasurementToDouble(psn.Width) * doc.App.SpannerMeasurementToDouble(psn.Height) * doc.App.SpannerMeasurementToDouble(psn.Depth)) : doc.App.SpannerMeasurementToDouble(psn.Width) * doc.App.SpannerMeasurementToDouble(psn.Height) * doc.App.SpannerMeasurementToDouble(psn.Depth));
            }
        }
        public double Planogram_ComparisonToSelectedUnitCubicSpaceChange
        {
            get
            {
                if (doc.ComparisonPlan == null || doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                return Enumerable.Sum(Positions.Where(psn => (psn.Planogram == doc.ComparisonPlan || psn.Planogram == doc.SelectedPlanogram) && psn.Fitting.ExcludeProductReport == false), psn => psn.Planogram == doc.ComparisonPlan ? 0 - psn.UnitCubicSpace : psn.UnitCubicSpace);
            }
        }
        public bool Planogram_ComparisonToSelectedListedChange
        {
            get
            {
                if (doc.ComparisonPlan == null || doc.SelectedPlanogram == null)
                {
                    return false;
                }
                // This is true when the product has reportable positions on only one of the two
                // plans. For example, 2 comparison positions and 1 selected position give false.
                return Positions.Any(psn => psn.Planogram == doc.ComparisonPlan && psn.Fitting.ExcludeProductReport == false) != Positions.Any(psn => psn.Planogram == doc.SelectedPlanogram && psn.Fitting.ExcludeProductReport == false);
            }
        }
        public int Planogram_ComparisonToSelectedListingsChange
        {
            get
            {
                if (doc.ComparisonPlan == null || doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                bool comparisonListed = Positions.Any(psn => psn.Planogram == doc.ComparisonPlan && psn.Fitting.ExcludeProductReport == false);
                bool selectedListed = Positions.Any(psn => psn.Planogram == doc.SelectedPlanogram && psn.Fitting.ExcludeProductReport == false);
                // The same listing state on both plans, whether listed on both or on neither,
                // gives no change.
                if (comparisonListed == true && selectedListed == true)
                {
                    return 0;
                }
                else if (comparisonListed == false && selectedListed == false)
                {
                    return 0;
                }
                // Only one side is listed at this point: listed only on the selected plan gives 1,
                // and listed only on the comparison plan gives -1.
                return comparisonListed == false ? 1 : -1;
            }
        }
        public int Planogram_ComparisonToSelectedFacingsChange
        {
            get
            {
                if (doc.ComparisonPlan == null || doc.SelectedPlanogram == null)
                {
                    return 0;
                }
                // Facings are summed as selected minus comparison, so 4 comparison facings and 6
                // selected facings give 2.
                return Enumerable.Sum(Positions.Where(psn => (psn.Planogram == doc.ComparisonPlan || psn.Planogram == doc.SelectedPlanogram) && psn.Fitting.ExcludeProductReport == false), psn => psn.Planogram == doc.ComparisonPlan ? -psn.LinearFacings : psn.LinearFacings);
            }
        }
    }
}
