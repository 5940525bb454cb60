/*
 * Handles a fitting's positions and its place on the planogram. It applies saved property values
 * to positions, snapshots position coordinates when flow is "Manual", finds the bay that holds the
 * fitting, and measures the merchandise top and the furthest front depth. It also refreshes 3D
 * face groups for a given row index.
 */
using Math = System.Math;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;

namespace Spanner2
{
    ///////////////////////////////////////////////////////////////
    ///////////////////////  FITTINGS /////////////////////////////
    ///////////////////////////////////////////////////////////////

    public partial class FittingObj : PhysicalObj, System.ComponentModel.INotifyPropertyChanged
    {
        public void SetPositionsDetails(List<Tuple<PositionObj, List<Tuple<PropertyInfo, object>>>> positionsDetails)
        {
            try
            {
                // Tuples are applied in list order. An exception from any position ends the loop
                // and is swallowed, so later tuples are left unapplied.
                positionsDetails.ForEach(tpl => tpl.Item1.SetPositionDetails(tpl.Item2));

            }
            catch { }
        }

        public List<Tuple<PositionObj, long>> PositionX_Old()
        {
            // Outside "Manual" flow the result is an empty list, not null.
            if (flow == "Manual") return Positions.Select(psn => new Tuple<PositionObj, long>(psn, psn.X)).ToList();
            return new List<Tuple<PositionObj, long>>();
        }

        public List<Tuple<PositionObj, int, int, long, long>> PositionXY_Old()
        {
            // Pegboard types pair X with Y. The types on the next line put Z in the same tuple
            // slot, so callers must know which axis they hold.
            if (flow == "Manual" && fittingType.StartsWith("Pegboard")) return Positions.Select(psn => new Tuple<PositionObj, int, int, long, long>(psn, psn.RowX, psn.RowY, psn.X, psn.Y)).ToList();

            if (flow == "Manual" && (fittingType == "Chest" || fittingType == "Curved Shelf" || fittingType == "Table")) return Positions.Select(psn => new Tuple<PositionObj, int, int, long, long>(psn, psn.RowX, psn.RowY, psn.X, psn.Z)).ToList();

            return new List<Tuple<PositionObj, int, int, long, long>>();
        }

        ///////////////////////////////////////////////////////////////


        public int BayFittingsCount
        {
            get
            {
                // Guarded because Bay() returns null when there are no bays.
                if (Planogram.Bays.Count == 0) return 0;
                return Bay().EnclosedFittingsCount;
            }
        }

        public BayObj Bay()
        {
            if (Planogram.Bays.Count == 0) return null;

            // Takes the first bay spanning the fitting horizontally. If none does, it takes the
            // bay whose centre is nearest the fitting's centre. Example: bay X=0, Width=100 gives
            // centre 50; fitting X=120, Width=20 gives centre 130; distance 80.
            BayObj founded = Planogram.Bays.FirstOrDefault(b => b.X <= X && b.X2 >= X2);
            if (founded == null) return Planogram.Bays.OrderBy(b => Math.Abs((b.X + b.Width / 2) - X - ((Width / 2)))).First();
            return founded;
        }

        public long TopMerch() // Includes tallest position to know exactly when the merch top stops.
        {
            // Only Shelf, Curved Shelf and Pallet add MaxMerchHeight; other types return Top()
            // alone.
            return
            Top() +
            ((FittingType == "Shelf" ||
             FittingType == "Curved Shelf" ||
            FittingType == "Pallet") ? MaxMerchHeight : 0);
        }

        // Used for graphise or occupeid space calcs.
        public long FittingAndPositionsFrontZ()
        {
            if (Positions.Count == 0) return FrontZ();

            long z1 = FrontZ();

            // Takes the greater of the fitting front and the furthest position front.
            long z2 = Positions.Max(fn => fn.FrontZ());
            return Math.Max(z1, z2);
        }

        public void UpdateFacePoints(int yIndex)
        {
            // Every face in a group that has any face on yIndex is updated, not just the matching
            // ones.
            foreach (var pair in threeDFaces.Where(fn => fn.Any(f2 => f2.yIndex == yIndex)))
            {
                foreach (var E2 in pair)
                {
                    UpdateFacePoints(E2);
                }
            }
        }
    }

}
