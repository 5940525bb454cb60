/*
 * Per-product report queries over a caller-supplied set of planograms. Each query takes the
 * product's Positions, usually drops those whose fitting is flagged ExcludeProductReport, and
 * joins them to the planograms by the position's own Planogram reference. It then sums, counts or
 * tests the matches. Compare queries look only at plans whose Status equals the document's
 * compareFrom or compareTo value. A null planogram set gives 0, false, an empty list or an empty
 * string rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Spanner2
{
    public partial class ProductObj
    {
        /// <summary>
        /// Sums LinearFacings plus SideCapLinearFacings for each matching position in compareTo
        /// plans. Join emits one row per position-plan match, so a plan that appears twice in the
        /// input counts its positions twice.
        /// </summary>
        public int Planogram_CompareToFacings(IEnumerable<PlanogramObj>? planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms.Where(pln => pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => psn.LinearFacings + psn.SideCapLinearFacings).Sum();

        public int Planogram_CompareToUnitLinearFacings(IEnumerable<PlanogramObj>? planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms.Where(pln => pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => psn.UnitLinearFacings).Sum();

        /// <summary>
        /// Distinct collapses the many positions a product may have on one plan, so each plan
        /// counts once. For example, three positions on plan A and one on plan B give 2.
        /// </summary>
        public int Planogram_Listings(IEnumerable<PlanogramObj>? planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => pln).Distinct().Count();

        public int Planogram_StoresListings(IEnumerable<PlanogramObj>? planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => pln).Distinct().Sum(pln => pln.Stores);

        /// <summary>
        /// Weighted is divided by 100.0 before summing, so plans with Weighted values of 250 and 50
        /// give 3.0.
        /// </summary>
        public double Planogram_WeightedListings(IEnumerable<PlanogramObj>? planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => pln).Distinct().Sum(pln => pln.Weighted / 100.0);

        /// <summary>
        /// Each matched plan's Stores is added once, because of the Distinct.
        /// </summary>
        public int Planogram_Stores(IEnumerable<PlanogramObj>? planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => pln).Distinct().Sum(pln => pln.Stores);

        public bool Planogram_CompareFromListed(IEnumerable<PlanogramObj>? planograms) => planograms == null ? false : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom), psn => psn.Planogram, pln => pln, (psn, pln) => pln).Any();

        public bool Planogram_CompareToListed(IEnumerable<PlanogramObj>? planograms) => planograms == null ? false : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms.Where(pln => pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => pln).Any();

        /// <summary>
        /// Classifies the product's change between the compareFrom and compareTo plans. It takes
        /// the plan set from CompareFromCompareToPlans and returns a label.
        /// </summary>
        public string Planogram_CompareFromToChangeName(IEnumerable<PlanogramObj>? planograms)
        {
            if (planograms == null)
                return string.Empty;
            else
            {
                var pc = CompareFromCompareToPlans(planograms);
                var c = pc.Any(pln => pln.Status == pln.Doc.compareFrom);
                var d = pc.Any(pln => pln.Status == pln.Doc.compareTo);
                // A product on both sides is retained, on compareFrom only is removed, and on
                // compareTo only is added. With neither, the result is "-".
                return c && d ? SpannerLanguage.Retain : c ? SpannerLanguage.Remove : d ? SpannerLanguage.Add : "-";
            }
        }

        public int Planogram_CompareFromListings(IEnumerable<PlanogramObj>? planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom), psn => psn.Planogram, pln => pln, (psn, pln) => pln).Distinct().Count();

        public int Planogram_CompareToListings(IEnumerable<PlanogramObj> planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms.Where(pln => pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => pln).Distinct().Count();

        /// <summary>
        /// The net change in plan count: each distinct compareFrom plan counts -1 and each
        /// compareTo plan counts +1. A product on three compareFrom plans and one compareTo plan
        /// gives -2.
        /// </summary>
        public int Planogram_CompareFromToChangeListings(IEnumerable<PlanogramObj>? planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom || pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => pln).Distinct().Sum(pln => pln.Status == pln.Doc.compareFrom ? -1 : +1);

        /// <summary>
        /// Unlike the other queries, this one keeps positions flagged ExcludeProductReport. Such
        /// positions still decide the add, remove and retain results that use this list.
        /// </summary>
        public List<PlanogramObj> CompareFromCompareToPlans(IEnumerable<PlanogramObj>? planograms) => planograms == null ? [] : Positions.Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom || pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => pln).Distinct().ToList();

        /// <summary>
        /// True only when the product is on some compareTo plan and on no compareFrom plan. This
        /// matches the Add branch of Planogram_CompareFromToChangeName.
        /// </summary>
        public bool Planogram_CompareFromToAddListing(IEnumerable<PlanogramObj>? planograms) => planograms == null ? false : CompareFromCompareToPlans(planograms) is var pc && pc.Any(pln => pln.Status == pln.Doc.compareTo) && !pc.Any(pln => pln.Status == pln.Doc.compareFrom);

        public bool Planogram_CompareFromToRemoveListing(IEnumerable<PlanogramObj>? planograms) => planograms == null ? false : CompareFromCompareToPlans(planograms) is var pc && pc.Any(pln => pln.Status == pln.Doc.compareFrom) && !pc.Any(pln => pln.Status == pln.Doc.compareTo);

        public bool Planogram_CompareFromToRetainListing(IEnumerable<PlanogramObj>? planograms) => planograms == null ? false : CompareFromCompareToPlans(planograms) is var pc && pc.Any(pln => pln.Status == pln.Doc.compareFrom) && pc.Any(pln => pln.Status == pln.Doc.compareTo);

        /// <summary>
        /// The share of the given plans that list the product: the distinct matched plans divided
        /// by the total number of plans supplied. For example, 2 of 4 gives 0.5. An empty or null
        /// set returns 0 before the division. A List uses its Count directly instead of
        /// enumerating.
        /// </summary>
        public double Planogram_ListingsPerPlan(IEnumerable<PlanogramObj>? planograms) => planograms == null || (planograms is List<PlanogramObj> ? (planograms as List<PlanogramObj>).Count : planograms.Count()) == 0 ? 0 : Convert.ToDouble(Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => pln).Distinct().Count()) / Convert.ToDouble(planograms is List<PlanogramObj> ? (planograms as List<PlanogramObj>).Count : planograms.Count());

        /// <summary>
        /// Count() &gt; 0 enumerates every match, unlike Any(), but it gives the same true or false
        /// result.
        /// </summary>
        public bool Planogram_Listed(IEnumerable<PlanogramObj>? planograms) => planograms == null ? false : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => pln).Count() > 0;

        /// <summary>
        /// Sums the width of each matching position, with no Distinct, so every position on a
        /// compareFrom plan adds its Width.
        /// </summary>
        public long Planogram_CompareFromLinearSpace(IEnumerable<PlanogramObj>? planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom), psn => psn.Planogram, pln => pln, (psn, pln) => psn.Width).Sum();

        public long Planogram_CompareFromUnitLinearSpace(IEnumerable<PlanogramObj>? planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom), psn => psn.Planogram, pln => pln, (psn, pln) => psn.UnitLinearSpace).Sum();

        public long Planogram_CompareToLinearSpace(IEnumerable<PlanogramObj>? planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms.Where(pln => pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => psn.Width).Sum();

        public long Planogram_CompareToUnitLinearSpace(IEnumerable<PlanogramObj>? planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms.Where(pln => pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => psn.UnitLinearSpace).Sum();

        /// <summary>
        /// Sums over positions, not distinct plans, with widths on compareFrom plans made negative.
        /// For example, widths 10 and 20 on a compareFrom plan and 25 on a compareTo plan give -5.
        /// </summary>
        public long Planogram_CompareFromToChangeLinearSpace(IEnumerable<PlanogramObj>? planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom || pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => psn).Sum(psn => psn.Planogram.Status == psn.Planogram.Doc.compareFrom ? -psn.Width : psn.Width);

        public long Planogram_CompareFromToChangeUnitLinearSpace(IEnumerable<PlanogramObj>? planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom || pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => psn).Sum(psn => psn.Planogram.Status == psn.Planogram.Doc.compareFrom ? -psn.UnitLinearSpace : psn.UnitLinearSpace);

        /// <summary>
        /// Each position's area is its Width times its Height, both converted to double through
        /// doc.App.SpannerMeasurementToDouble before multiplying. Positions on compareFrom plans
        /// subtract their area and those on compareTo plans add it.
        /// </summary>
        public double Planogram_CompareFromToChangeAreaSpace(IEnumerable<PlanogramObj>? planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom || pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => psn).Sum(psn => psn.Planogram.Status == psn.Planogram.Doc.compareFrom ? -doc.App.SpannerMeasurementToDouble(psn.Width) * doc.App.SpannerMeasurementToDouble(psn.Height) : doc.App.SpannerMeasurementToDouble(psn.Width) * doc.App.SpannerMeasurementToDouble(psn.Height));

        /// <summary>
        /// Follows the same sign rule as the area change above, but uses UnitAreaSpace as it is,
        /// with no measurement conversion.
        /// </summary>
        public double Planogram_CompareFromToChangeUnitAreaSpace(IEnumerable<PlanogramObj>? planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom || pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => psn).Sum(psn => psn.Planogram.Status == psn.Planogram.Doc.compareFrom ? -psn.UnitAreaSpace : psn.UnitAreaSpace);

        /// <summary>
        /// Sums Width over positions on all the given plans, whatever their Status.
        /// </summary>
        public long Planogram_LinearSpace(IEnumerable<PlanogramObj>? planograms) => planograms == null ? 0 : Positions.Where(psn => !psn.Fitting.ExcludeProductReport).Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => psn.Width).Sum();
    }
}
