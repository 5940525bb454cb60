/*
 * Computes a product's stock and facing figures over a given set of planograms, such as movement,
 * days of cover, units, cases, positions and facings, plus the change in these figures between the
 * planograms whose status matches their document's compareFrom and compareTo values. Every method
 * starts from the product's Positions, drops positions whose Fitting sets ExcludeProductReport,
 * and inner-joins the rest to the supplied planograms using PlanogramObj's default equality. If a
 * planogram appears twice in the argument, the join yields its positions twice, so sums and counts
 * double unless the method groups by planogram afterwards. A null argument returns 0, NaN or an
 * empty string rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Spanner2
{
    public partial class ProductObj : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Grouping by planogram and keeping only the first position means each planogram's
        /// movement is counted once, even when the product sits in several positions on it.
        /// Non-finite movements are skipped, and each remaining one is multiplied by ProductVolume.
        /// For example, with planogram A at movement 10 (two positions), planogram B at 4, and a
        /// volume of 0.5, the result is (10 + 4) × 0.5 = 7.
        /// </summary>
        public double Planogram_MovementLitres(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;

            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms
                , psn => psn.Planogram
                , pln => pln
                , (psn, pln) => psn)
                .GroupBy(psn => psn.Planogram)
                .Select(g => g.FirstOrDefault())
                .Where(psn => psn != null)
                .Select(psn => psn.Movement)
                .Where(dbl => double.IsFinite(dbl))
                .Sum(dbl => ProductVolume * dbl);
        }

        /// <summary>
        /// Returns days of cover as 7 × units in stock ÷ the summed movement, so movement is
        /// treated as a weekly figure. For example, 42 units and a movement of 21 give 14. Unlike
        /// Planogram_MovementLitres, this method does not group by planogram, so every joined
        /// position adds its own movement.
        /// </summary>
        public double Planogram_DaysCover(IEnumerable<PlanogramObj> planograms)
        {   
            if(planograms == null)
                return double.NaN;

            List<PositionObj> psns = Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms
                , psn => psn.Planogram
                , pln => pln
                , (psn, pln) => psn)
                .ToList();

            // Stock is summed over all joined positions, including those whose movement is
            // non-finite and is dropped below.
            int UnitsStock = psns.Sum(psn => psn.UnitsStock);

            double Movement = psns
                .Select(psn => psn.Movement)
                .ToList()
                .Where(dbl => double.IsFinite(dbl))
                .Sum();

            // With a movement of zero, the double division gives infinity, or NaN when stock is
            // also zero. It does not throw.
            return 7d * UnitsStock / Movement;
        }

        /// <summary>
        /// Takes the InventoryModelIndex of the first position on each joined planogram, picks the
        /// highest index, and formats it with SpannerFunctions.InventoryModelString.
        /// </summary>
        public string Planogram_InventoryModel(IEnumerable<PlanogramObj> planograms)
        {   
            if(planograms == null)
                return string.Empty;
            
            List<int> inventoryModelIndices = Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms
                , psn => psn.Planogram
                , pln => pln
                , (psn, pln) => psn)
                .GroupBy(psn => psn.Planogram)
                .Select(g => g.FirstOrDefault())
                .Where(psn => psn != null)
                .Select(psn => psn.InventoryModelIndex)
                .ToList();

            // Max() throws on an empty list, so this guard must stay ahead of it.
            if(inventoryModelIndices.Count == 0)
                return string.Empty;

            return SpannerFunctions.InventoryModelString(inventoryModelIndices.Max());
        }

        /// <summary>
        /// Same calculation as Planogram_DaysCover, restricted to planograms whose Status equals
        /// their own Doc's compareFrom. Each planogram is tested against its own document, not a
        /// shared value.
        /// </summary>
        public double Planogram_CompareFromDaysCover(IEnumerable<PlanogramObj> planograms)
        {   
            if(planograms == null)
                return double.NaN;

            List<PositionObj> psns = Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms
                .Where(pln => pln.Status == pln.Doc.compareFrom)
                , psn => psn.Planogram
                , pln => pln
                , (psn, pln) => psn)
                .ToList();

            int UnitsStock = psns.Sum(psn => psn.UnitsStock);

            double Movement = psns
                .Select(psn => psn.Movement)
                .ToList()
                .Where(dbl => double.IsFinite(dbl))
                .Sum();

            return 7d * UnitsStock / Movement;
        }

        /// <summary>
        /// Mirror of Planogram_CompareFromDaysCover for planograms whose Status equals their Doc's
        /// compareTo.
        /// </summary>
        public double Planogram_CompareToDaysCover(IEnumerable<PlanogramObj> planograms)
        {   
            if(planograms == null)
                return double.NaN;

            List<PositionObj> psns = Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms
                .Where(pln => pln.Status == pln.Doc.compareTo)
                , psn => psn.Planogram
                , pln => pln
                , (psn, pln) => psn)
                .ToList();

            int UnitsStock = psns.Sum(psn => psn.UnitsStock);

            double Movement = psns
                .Select(psn => psn.Movement)
                .ToList()
                .Where(dbl => double.IsFinite(dbl))
                .Sum();

            return 7d * UnitsStock / Movement;
        }

        /// <summary>
        /// Sums movement, skipping non-finite values, over every position on compareFrom
        /// planograms, with no grouping per planogram.
        /// </summary>
        public double Planogram_CompareFromMovement(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;

            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom), psn => psn.Planogram, pln => pln, (psn, pln) => psn.Movement)
                .Where(dbl => double.IsFinite(dbl))
                .Sum();
        }

        public double Planogram_CompareToMovement(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;
            
            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms.Where(pln => pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => psn.Movement)
                .Where(dbl => double.IsFinite(dbl))
                .Sum();
        }

        /// <summary>
        /// Plain sum of UnitsStock over joined positions. Integer addition can overflow on very
        /// large totals.
        /// </summary>
        public int Planogram_UnitsStock(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;

            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => psn.UnitsStock)
                .Sum();
        }

        /// <summary>
        /// Converts units to cases by dividing by the larger of CaseCount and TrayCount. For
        /// example, 48 units with a case of 12 and a tray of 24 give 2. If both counts are zero,
        /// the result is infinity or NaN.
        /// </summary>
        public double Planogram_CasesOnPlanogram(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;

            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => psn.UnitsStock)
                .Sum() / Math.Max((double)CaseCount, (double)TrayCount);
        }

        public int Planogram_CompareFromUnitsStock(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;

            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom), psn => psn.Planogram, pln => pln, (psn, pln) => psn.UnitsStock)
                .Sum();
        }

        public int Planogram_CompareToUnitsStock(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;

            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms.Where(pln => pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => psn.UnitsStock)
                .Sum();
        }

        /// <summary>
        /// Counts joined positions, so a product placed twice on one planogram counts 2.
        /// </summary>
        public int Planogram_Positions(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;

            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => psn)
                .Count();
        }

        public int Planogram_CompareFromPositions(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;

            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom), psn => psn.Planogram, pln => pln, (psn, pln) => psn)
                .Count();
        }

        public int Planogram_CompareToPositions(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;

            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms.Where(pln => pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => psn)
                .Count();
        }

        /// <summary>
        /// Each position on a compareTo planogram adds 1 and each on a compareFrom planogram
        /// subtracts 1, giving to minus from. For example, 3 positions before and 5 after give +2.
        /// If a document's compareFrom equals its compareTo, the ternary checks compareFrom first,
        /// so matching positions count as -1.
        /// </summary>
        public int Planogram_CompareFromToChangePositions(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;

            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom || pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => psn)
                .Sum(psn => psn.Planogram.Status == psn.Planogram.Doc.compareFrom ? -1 : 1);
        }

        /// <summary>
        /// Same signed difference as Planogram_CompareFromToChangePositions, but each position
        /// contributes its linear plus side-cap linear facings. For example, 4 + 1 on a from
        /// planogram and 6 + 0 on a to planogram give +1.
        /// </summary>
        public int Planogram_CompareFromToChangeFacings(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;

            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom || pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => psn)
                .Sum(psn => psn.Planogram.Status == psn.Planogram.Doc.compareFrom ? -psn.LinearFacings - psn.SideCapLinearFacings : psn.LinearFacings + psn.SideCapLinearFacings);
        }

        /// <summary>
        /// Signed to-minus-from difference of UnitLinearFacings, using the same compareFrom-first
        /// sign rule.
        /// </summary>
        public int Planogram_CompareFromToChangeUnitLinearFacings(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;

            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom || pln.Status == pln.Doc.compareTo), psn => psn.Planogram, pln => pln, (psn, pln) => psn)
                .Sum(psn => psn.Planogram.Status == psn.Planogram.Doc.compareFrom ? -psn.UnitLinearFacings : psn.UnitLinearFacings);
        }

        /// <summary>
        /// Facings here means linear plus side-cap linear facings. Cap facings are not included;
        /// only Planogram_AreaFacings uses them.
        /// </summary>
        public int Planogram_Facings(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;
            
            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => psn.LinearFacings + psn.SideCapLinearFacings)
                .Sum();
        }

        public int Planogram_LinearFacings(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;

            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => psn.LinearFacings)
                .Sum();
        }
        
        public int Planogram_UnitLinearFacings(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;

            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => psn.UnitLinearFacings)
                .Sum();
        }
        
        /// <summary>
        /// Area facings are each block's linear × vertical count, summed over the main, cap and
        /// side-cap blocks. For example, 3×2 + 3×1 + 1×2 = 11 for one position.
        /// </summary>
        public int Planogram_AreaFacings(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;
            
            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => psn.LinearFacings * psn.VerticalFacings + psn.CapLinearFacings * psn.CapVerticalFacings + psn.SideCapLinearFacings * psn.SideCapVerticalFacings)
                .Sum();
        }

        public int Planogram_UnitAreaFacings(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;
            
            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => psn.UnitAreaFacings)
                .Sum();
        }

        /// <summary>
        /// Uses the same facings definition as Planogram_Facings, limited to planograms whose
        /// Status equals their Doc's compareFrom.
        /// </summary>
        public int Planogram_CompareFromFacings(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;

            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom), psn => psn.Planogram, pln => pln, (psn, pln) => psn.LinearFacings + psn.SideCapLinearFacings)
                .Sum();
        }

        public int Planogram_CompareFromUnitLinearFacings(IEnumerable<PlanogramObj> planograms)
        {
            if(planograms == null)
                return 0;

            return Positions
                .Where(psn => psn.Fitting.ExcludeProductReport == false)
                .Join(planograms.Where(pln => pln.Status == pln.Doc.compareFrom), psn => psn.Planogram, pln => pln, (psn, pln) => psn.UnitLinearFacings)
                .Sum();
        }
    }
}
