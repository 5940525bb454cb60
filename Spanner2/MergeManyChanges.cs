using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Spanner2;

/// <summary>
/// The recorded product and position fields one Merge Many run changed, snapshot before and after so the whole run can be undone as a single entry.
/// </summary>
public class MergeManyChanges
{
    /// <summary>
    /// The order here fixes the index k used in every per-pack array below: 0 is Tray, 1 is Case, 2
    /// is Other.
    /// </summary>
    public static readonly string[] Packs = ["Tray", "Case", "Other"];

    /// <summary>
    /// The recorded pack data of one product: its matches plus, per pack type, the dimensions, the per-dimension counts, and the total count.
    /// </summary>
    public class ProductState
    {
        public string ID;
        public List<string> Matches;
        /// <summary>
        /// Each product has three slots, one per entry in Packs. The inner arrays are filled from
        /// RecordedPackValues and read by index 0-2 as height, width and depth for dimensions, and
        /// high, wide and deep for counts.
        /// </summary>
        public long[][] Dimensions = new long[3][];
        public int[][] Counts = new int[3][];
        public int[] Totals = new int[3];

        /// <summary>
        /// Snapshots the relevant fields of a product.
        /// </summary>
        /// <param name="product">The product.</param>
        /// <returns>The snapshot.</returns>
        public static ProductState Of(ProductObj product)
        {
            // A null Matches is recorded as an empty list, so Copy and SameAs never see null from
            // a snapshot taken here.
            ProductState s = new ProductState { ID = product.ID, Matches = product.Matches == null ? [] : [.. product.Matches] };
            for (int k = 0; k < 3; k++)
            {
                (long[] dimensions, int[] counts, int total) = DimensionMatch.RecordedPackValues(product, Packs[k]);
                s.Dimensions[k] = dimensions;
                s.Counts[k] = counts;
                s.Totals[k] = total;
            }
            return s;
        }

        /// <summary>
        /// A deep copy of the snapshot.
        /// </summary>
        public ProductState Copy()
        {
            // Arrays are copied element by element, so editing the copy never alters the recorded
            // snapshot.
            ProductState copy = new ProductState { ID = ID, Matches = [.. Matches], Totals = [.. Totals] };
            for (int k = 0; k < 3; k++)
            {
                copy.Dimensions[k] = [.. Dimensions[k]];
                copy.Counts[k] = [.. Counts[k]];
            }
            return copy;
        }

        /// <summary>
        /// Whether two snapshots record the same state.
        /// </summary>
        /// <param name="other">The other.</param>
        public bool SameAs(ProductState other)
        {
            // SameAs assumes both snapshots have non-null Matches and inner arrays, as produced by
            // Of or Copy.
            return ID == other.ID && Matches.SequenceEqual(other.Matches) && Enumerable.Range(0, 3).All(k =>
                Dimensions[k].SequenceEqual(other.Dimensions[k])
                && Counts[k].SequenceEqual(other.Counts[k])
                && Totals[k] == other.Totals[k]);
        }

        /// <summary>
        /// Applies the snapshot to a product, setting only the fields that differ.
        /// </summary>
        /// <param name="product">The product.</param>
        public void ApplyTo(ProductObj product)
        {
            if (product.ID != ID)
            {
                product.ID = ID;
            }
            // A new collection is assigned only when contents differ, which avoids needless change
            // notifications. After undo, a product that had null Matches ends up with an empty
            // collection.
            if (product.Matches == null || !product.Matches.SequenceEqual(Matches))
            {
                product.Matches = new ObservableCollection<string>(Matches);
            }
            for (int k = 0; k < 3; k++)
            {
                (long[] dimensions, int[] counts, int total) = DimensionMatch.RecordedPackValues(product, Packs[k]);
                // A pack is rewritten only when its recorded values differ. The Other case is the
                // default branch, so it must stay the last entry in Packs.
                if (!dimensions.SequenceEqual(Dimensions[k]) || !counts.SequenceEqual(Counts[k]) || total != Totals[k])
                {
                    long[] d = Dimensions[k];
                    int[] c = Counts[k];
                    switch (Packs[k])
                    {
                        case "Tray":
                            product.TrayHeight = d[0]; product.TrayWidth = d[1]; product.TrayDepth = d[2];
                            product.TrayHigh = c[0]; product.TrayWide = c[1]; product.TrayDeep = c[2]; product.TrayCount = Totals[k];
                            break;
                        case "Case":
                            product.CaseHeight = d[0]; product.CaseWidth = d[1]; product.CaseDepth = d[2];
                            product.CaseHigh = c[0]; product.CaseWide = c[1]; product.CaseDeep = c[2]; product.CaseCount = Totals[k];
                            break;
                        default:
                            product.OtherHeight = d[0]; product.OtherWidth = d[1]; product.OtherDepth = d[2];
                            product.OtherHigh = c[0]; product.OtherWide = c[1]; product.OtherDeep = c[2]; product.OtherCount = Totals[k];
                            break;
                    }
                }
            }
            // The derived flag is recomputed after every apply, even when nothing changed, so it
            // always reflects the restored dimensions.
            product.CalculateHasDimensions();
        }
    }

    /// <summary>
    /// The recorded merchandising style and orientation fields of one position.
    /// </summary>
    public class PositionState
    {
        public string MerchStyle;
        public string CapMerchStyle;
        public string SideCapMerchStyle;
        public int Orientation;
        public int CapOrientation;
        public int SideCapOrientation;

        /// <summary>
        /// Snapshots the relevant fields of a position.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <returns>The snapshot.</returns>
        public static PositionState Of(PositionObj position) => new PositionState
        {
            MerchStyle = position.MerchStyle,
            CapMerchStyle = position.CapMerchStyle,
            SideCapMerchStyle = position.SideCapMerchStyle,
            Orientation = position.Orientation,
            CapOrientation = position.CapOrientation,
            SideCapOrientation = position.SideCapOrientation
        };

        /// <summary>
        /// A deep copy of the snapshot.
        /// </summary>
        public PositionState Copy() => (PositionState)MemberwiseClone();

        /// <summary>
        /// Whether two snapshots record the same state.
        /// </summary>
        /// <param name="other">The other.</param>
        public bool SameAs(PositionState other) =>
            MerchStyle == other.MerchStyle && CapMerchStyle == other.CapMerchStyle && SideCapMerchStyle == other.SideCapMerchStyle
            && Orientation == other.Orientation && CapOrientation == other.CapOrientation && SideCapOrientation == other.SideCapOrientation;

        /// <summary>
        /// Applies the snapshot to a position.
        /// </summary>
        /// <param name="position">The position.</param>
        public void ApplyTo(PositionObj position)
        {
            // Merch styles go through ForceMerchStyle every time, with no difference check,
            // whereas orientations are set only when they differ.
            position.ForceMerchStyle(MerchStyle, nameof(PositionObj.MerchStyle));
            position.ForceMerchStyle(CapMerchStyle, nameof(PositionObj.CapMerchStyle));
            position.ForceMerchStyle(SideCapMerchStyle, nameof(PositionObj.SideCapMerchStyle));
            if (position.Orientation != Orientation)
            {
                position.Orientation = Orientation;
            }
            if (position.CapOrientation != CapOrientation)
            {
                position.CapOrientation = CapOrientation;
            }
            if (position.SideCapOrientation != SideCapOrientation)
            {
                position.SideCapOrientation = SideCapOrientation;
            }
        }
    }

    /// <summary>
    /// Each entry keeps the live object together with its before and after snapshots. Undo applies
    /// Before and redo applies After.
    /// </summary>
    public List<(ProductObj Product, ProductState Before, ProductState After)> Products = [];
    public List<(PositionObj Position, PositionState Before, PositionState After)> Positions = [];
}
