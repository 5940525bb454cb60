using System;
using System.Globalization;
using System.Linq;

namespace Spanner2
{
    /// <summary>
    /// How the dimensions recorded for two records of the same product agree, for the product
    /// itself or at one pack level, allowing for the sides having been recorded in a different
    /// order. The pack counts (high, wide, deep) and totals are checked alongside.
    /// </summary>
    public static class DimensionMatch
    {
        /// <summary>A difference smaller than this is a measuring job, not a different product.</summary>
        public const long ToleranceMicrons = 3000;

        /// <summary>Or a difference smaller than this proportion of the larger dimension.</summary>
        public const double TolerancePercent = 0.03;

        /// <summary>
        /// Valid orientations run from 4 to 27. That is 24 orientations, four per front face, since
        /// FrontFace is orientation / 4.
        /// </summary>
        private const int FirstOrientation = 4;
        private const int LastOrientation = 27;

        private static readonly string[] DimensionNames = { "Height", "Width", "Depth" };

        /// <summary>
        /// The arrangements a product of one shape can turn up as: which of its three
        /// dimensions is which of the other's. Each row pairs every one of the first
        /// product's dimensions with one of the second's.
        /// </summary>
        private static readonly int[][] Arrangements =
        {
            new[] {0, 1, 2}, new[] {1, 0, 2}, new[] {0, 2, 1},
            new[] {2, 1, 0}, new[] {1, 2, 0}, new[] {2, 0, 1}
        };

        /// <summary>For each orientation, one whose front face is that orientation's top face.</summary>
        private static readonly int[] TopOrientations =
        {
            12, 12, 12, 12, 12, 21, 18, 11, 13, 5, 17, 27, 26, 22,
            6, 10, 4, 20, 24, 8, 15, 25, 19, 7, 14, 9, 16, 23
        };

        public record Result(string Pack, Outcome Outcome, int[] Arrangement,
            long LargestDifference, bool CountsDiffer, bool CountsInconsistent)
        {
            public string ArrangementText => DimensionMatch.ArrangementText(Arrangement);

            public double LargestDifferenceMm => LargestDifference / 1000d;
        }

        public enum Outcome
        {
            /// <summary>No dimensions to compare, so nothing shown.</summary>
            Missing,

            /// <summary>Recorded the same way up.</summary>
            Same,

            /// <summary>Recorded the same, with the sides in a different order.</summary>
            Rotated,

            /// <summary>The dimensions don't agree in any order.</summary>
            Different
        }

        /// <summary>The pack levels a product's dimensions can be taken for, in drill down order.</summary>
        public static readonly string[] Packs = { "Unit", "Tray", "Case", "Other" };

        /// <param name="a">The first product.</param>
        /// <param name="b">The product it is compared with.</param>
        /// <param name="pack">The pack level to take dimensions for, one of <see cref="Packs"/>.</param>
        public static Result Compare(ProductObj a, ProductObj b, string pack)
        {
            var (dimensionsA, countsA, totalA) = PackValues(a, pack);
            var (dimensionsB, countsB, totalB) = PackValues(b, pack);
            return Compare(dimensionsA, dimensionsB, countsA, countsB, totalA, totalB) with { Pack = pack };
        }

        /// <summary>Every pack level one pair of products can be compared at, in drill down order.</summary>
        public static System.Collections.Generic.List<Result> CompareAll(ProductObj a, ProductObj b)
        {
            return Packs.Select(pack => Compare(a, b, pack)).ToList();
        }

        /// <summary>
        /// Dimensions read against one another: a closest arrangement, whether that is a rotation
        /// and whether the counts say so. The counts are high, wide, deep - how many go that way
        /// up - so a rotation shows as a permutation and doesn't show as a wrong count.
        /// </summary>
        public static Result Compare(long[] dimensionsA, long[] dimensionsB,
            int[] countsA = null, int[] countsB = null, int totalA = 0, int totalB = 0)
        {
            // Any missing, short or non-positive dimension gives Missing, not Different, so an
            // unrecorded side never reads as a mismatch.
            if (dimensionsA == null || dimensionsB == null
                || dimensionsA.Length != 3 || dimensionsB.Length != 3
                || dimensionsA.Any(d => d <= 0) || dimensionsB.Any(d => d <= 0))
                return new Result(string.Empty, Outcome.Missing, null, 0, false, false);

            // Counts take part only when both sides have three positive counts. Cleared packs of
            // one (all zeros) and the unit level (null) drop out here.
            bool hasCounts = countsA != null && countsB != null
                             && countsA.Length == 3 && countsB.Length == 3
                             && countsA.All(c => c > 0) && countsB.All(c => c > 0);

            bool inconsistent = Inconsistent(countsA, totalA) || Inconsistent(countsB, totalB);
            // Totals are compared only when both are recorded, and as plain numbers, since a
            // rotation does not change a total.
            bool totalsDiffer = totalA > 0 && totalB > 0 && totalA != totalB;

            bool sameDimensions = false;

            foreach (var arrangement in Arrangements)
            {
                bool agrees = Enumerable.Range(0, 3).All(
                    i => Agree(dimensionsA[i], dimensionsB[arrangement[i]]));

                if (!agrees)
                    continue;

                sameDimensions = true;

                // Counts move with the dimensions, so high on A is matched against whichever count
                // sits on B's matching side.
                bool sameCounts = hasCounts
                                  && Enumerable.Range(0, 3).All(i => countsA[i] == countsB[arrangement[i]]);

                // An arrangement whose dimensions fit but whose counts or totals do not is
                // rejected, so a later arrangement can still be tried.
                if (totalsDiffer || (hasCounts && !sameCounts))
                    continue;

                long largest = Enumerable.Range(0, 3).Max(
                    i => Math.Abs(dimensionsA[i] - dimensionsB[arrangement[i]]));

                var outcome = arrangement[0] == 0 && arrangement[1] == 1 && arrangement[2] == 2
                    ? Outcome.Same
                    : Outcome.Rotated;

                // CountsDiffer is false here because counts are accepted when they fit.
                return new Result(string.Empty, outcome, arrangement, largest, false, inconsistent);
            }

            // Nothing agrees. Show the arrangement that comes closest, as far out as it has to be.
            var closest = Arrangements.OrderBy(arrangement => Enumerable.Range(0, 3).Max(
                i => RelativeDifference(dimensionsA[i], dimensionsB[arrangement[i]]))).First();

            long largestDifference = Enumerable.Range(0, 3).Max(
                i => Math.Abs(dimensionsA[i] - dimensionsB[closest[i]]));

            return new Result(string.Empty, Outcome.Different, closest, largestDifference,
                sameDimensions, inconsistent);
        }

        /// <summary>
        /// The dimensions and counts recorded for a product at one pack level. A pack of one,
        /// with every count one, has its counts cleared so they take no part in the comparison.
        /// </summary>
        public static (long[] Dimensions, int[] Counts, int Total) PackValues(ProductObj product, string pack)
        {
            if (product == null)
                return (null, null, 0);

            var recorded = RecordedPackValues(product, pack);

            // Example: a tray recorded 1 x 1 x 1 with total 1 becomes counts 0,0,0 and total 0.
            // Compare then ignores them, so empty count fields on the other record cannot cause a
            // mismatch.
            if (recorded.Counts != null && recorded.Counts.All(c => c == 1) && recorded.Total <= 1)
                return (recorded.Dimensions, new[] { 0, 0, 0 }, 0);

            return recorded;
        }

        /// <summary>The dimensions and counts exactly as recorded, unadjusted.</summary>
        public static (long[] Dimensions, int[] Counts, int Total) RecordedPackValues(ProductObj product, string pack)
        {
            if (product == null)
                return (null, null, 0);

            switch (pack)
            {
                case "Tray":
                    return (new[] { product.TrayHeight, product.TrayWidth, product.TrayDepth },
                        new[] { product.TrayHigh, product.TrayWide, product.TrayDeep }, product.TrayCount);
                case "Case":
                    return (new[] { product.CaseHeight, product.CaseWidth, product.CaseDepth },
                        new[] { product.CaseHigh, product.CaseWide, product.CaseDeep }, product.CaseCount);
                case "Other":
                    return (new[] { product.OtherHeight, product.OtherWidth, product.OtherDepth },
                        new[] { product.OtherHigh, product.OtherWide, product.OtherDeep }, product.OtherCount);
                default:
                    // "Unit" and any unknown pack name read the product's own dimensions, with no
                    // counts or total.
                    return (new[] { product.Height, product.Width, product.Depth }, null, 0);
            }
        }

        /// <summary>
        /// Reorders a triple by a closest arrangement, so the two sides are read in the same order.
        /// </summary>
        public static T[] Arrange<T>(T[] values, int[] arrangement)
        {
            if (values == null)
                return null;

            // With no arrangement, a copy is returned, so the caller can change it without
            // touching the input.
            return arrangement == null
                ? values.ToArray()
                : Enumerable.Range(0, 3).Select(i => values[arrangement[i]]).ToArray();
        }

        /// <summary>
        /// Whether a closest arrangement is to be offered as the operator's choice rather than
        /// shown as a mismatch.
        /// </summary>
        public static bool Agrees(Outcome outcome)
        {
            return outcome == Outcome.Same || outcome == Outcome.Rotated;
        }

        /// <summary>
        /// Whether the counts and the total contradict one another - for instance a case of
        /// eighteen recorded as high six, wide three, deep four - given counts are high * wide * deep.
        /// </summary>
        private static bool Inconsistent(int[] counts, int total)
        {
            // Example: counts 6, 3, 4 give 72, which contradicts a total of 18. Either side being
            // unrecorded (zero) skips the check.
            return counts != null && counts.Length == 3 && counts.All(c => c > 0) && total > 0
                   && counts[0] * counts[1] * counts[2] != total;
        }

        /// <summary>
        /// Two measurements within the allowance: the larger of an absolute floor and a
        /// proportion of the larger measurement.
        /// </summary>
        public static bool Agree(long a, long b)
        {
            long difference = Math.Abs(a - b);
            // Values are in microns. For 200000 vs 205000, 3% of 205000 is 6150, so a 5000 gap
            // agrees. For 50000 vs 52500, 3% of 52500 is 1575, below the 3000 floor, so the
            // allowance is 3000 and 2500 agrees.
            long allowance = Math.Max(ToleranceMicrons,
                (long)Math.Round(TolerancePercent * Math.Max(Math.Abs(a), Math.Abs(b))));

            return difference <= allowance;
        }

        private static double RelativeDifference(long a, long b)
        {
            // The floor of 1 keeps the division defined even when both values are zero.
            return Math.Abs(a - b) / (double)Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));
        }

        /// <summary>The unit direction a face points in, as width, height and depth.</summary>
        private static int[] FaceVector(int face)
        {
            switch (face)
            {
                case 1: return new[] { 0, 0, 1 };
                case 6: return new[] { 0, 0, -1 };
                case 3: return new[] { 1, 0, 0 };
                case 4: return new[] { -1, 0, 0 };
                case 2: return new[] { 0, 1, 0 };
                case 5: return new[] { 0, -1, 0 };
                // Any unknown face is treated as face 1.
                default: return new[] { 0, 0, 1 };
            }
        }

        /// <summary>The face a unit direction points out of.</summary>
        private static int FaceOf(int[] v)
        {
            if (v[2] == 1) return 1;
            if (v[2] == -1) return 6;
            if (v[0] == 1) return 3;
            if (v[0] == -1) return 4;
            // Expects a unit vector along one axis, as FaceVector and TurnFace produce.
            return v[1] == 1 ? 2 : 5;
        }

        /// <summary>An orientation's front face.</summary>
        public static int FrontFace(int orientation)
        {
            return ValidOrientation(orientation) / 4;
        }

        /// <summary>An orientation's top face.</summary>
        public static int TopFace(int orientation)
        {
            return TopOrientations[ValidOrientation(orientation)] / 4;
        }

        private static int ValidOrientation(int orientation)
        {
            // Out-of-range orientations, such as 0 or -1, are read as orientation 4, so the face
            // lookups never index outside the table.
            return orientation >= FirstOrientation && orientation <= LastOrientation ? orientation : FirstOrientation;
        }

        /// <summary>
        /// The first orientation whose front and top faces these are, or -1 when there is none.
        /// </summary>
        public static int OrientationShowing(int frontFace, int topFace)
        {
            for (int o = FirstOrientation; o <= LastOrientation; o++)
                if (FrontFace(o) == frontFace && TopFace(o) == topFace) return o;
            return -1;
        }

        /// <summary>
        /// Where a face's direction goes once the product has been turned by an arrangement.
        /// When the arrangement swaps two dimensions, the later of the pair is reversed, so the
        /// swap is a turn rather than a mirror.
        /// </summary>
        static int[] TurnFace(int[] currentFace, int[] arrangement)
        {
            var sign = new[] { 1, 1, 1 };

            // Only a two-side swap needs a reversal. A three-way cycle is already a turn, and the
            // identity changes nothing.
            if (Enumerable.Range(0, 3).Count(i => arrangement[i] != i) == 2)
            {
                int reversed = Enumerable.Range(0, 3).Where(i => arrangement[i] != i).Last();
                sign[reversed] = -1;
            }

            var turned = new int[3];
            for (int i = 0; i < 3; i++)
                turned[arrangement[i]] = sign[i] * currentFace[i];

            return turned;
        }

        /// <summary>
        /// The orientation a current record needs so its dimensions read in the consolidated
        /// record's order, with the outcome of the comparison. Without a rotation the current
        /// orientation is returned unchanged.
        /// </summary>
        public static (int Orientation, Outcome Outcome) Reorient(long[] currentDimensions,
            long[] consolidatedDimensions, int currentOrientation,
            int[] currentCounts = null, int[] consolidatedCounts = null)
        {
            // Totals are not passed, so only dimensions and counts decide whether a rotation is
            // found.
            var result = Compare(currentDimensions, consolidatedDimensions, currentCounts, consolidatedCounts);

            // Same, Missing and Different all leave the orientation as given. Only a rotation
            // gives a turn to apply.
            if (result.Outcome != Outcome.Rotated)
                return (currentOrientation, result.Outcome);

            int current = ValidOrientation(currentOrientation);
            int front = FaceOf(TurnFace(FaceVector(FrontFace(current)), result.Arrangement));
            int top = FaceOf(TurnFace(FaceVector(TopFace(current)), result.Arrangement));
            // If no orientation shows the turned front and top, the current orientation is kept.
            int target = OrientationShowing(front, top);

            return (target < 0 ? currentOrientation : target, result.Outcome);
        }

        /// <summary>
        /// The orientation a current record needs so its dimensions read in the consolidated
        /// record's order, taken at one pack level.
        /// </summary>
        public static (int Orientation, Outcome Outcome) Reorient(ProductObj current,
            ProductObj consolidated, string pack, int currentOrientation)
        {
            var (currentDimensions, currentCounts, _) = PackValues(current, pack);
            var (consolidatedDimensions, consolidatedCounts, _) = PackValues(consolidated, pack);

            return Reorient(currentDimensions, consolidatedDimensions, currentOrientation,
                currentCounts, consolidatedCounts);
        }

        /// <summary>How one comparison reads as text.</summary>
        public static string Describe(Result result)
        {
            string outcome;
            switch (result.Outcome)
            {
                case Outcome.Same:
                    outcome = "same";
                    break;
                case Outcome.Rotated:
                    outcome = "rotated: " + result.ArrangementText;
                    break;
                case Outcome.Different:
                    // CountsDiffer means the dimensions did fit in some order, so the text names
                    // the counts rather than a size gap.
                    outcome = result.CountsDiffer
                        ? "different counts (dimensions fit"
                            + (string.IsNullOrEmpty(result.ArrangementText) ? string.Empty : " when " + result.ArrangementText)
                            + ")"
                        : "different: largest difference "
                            + (result.LargestDifferenceMm).ToString("0.#", CultureInfo.InvariantCulture) + " mm"
                            + (string.IsNullOrEmpty(result.ArrangementText) ? string.Empty : " (closest when " + result.ArrangementText + ")");
                    break;
                default:
                    outcome = "not recorded";
                    break;
            }

            // The inconsistency note is added whatever the outcome, even to Same or Missing.
            return result.CountsInconsistent ? outcome + "; a total count isn't high x wide x deep" : outcome;
        }

        /// <summary>
        /// "B's Height is A's Width, B's Width is A's Height" for the rearrangement in force,
        /// and empty when there is none.
        /// </summary>
        public static string ArrangementText(int[] arrangement)
        {
            if (arrangement == null)
                return string.Empty;

            // Only sides that moved are listed, so the identity arrangement yields an empty
            // string.
            return string.Join(", ",
                Enumerable.Range(0, 3)
                    .Where(i => arrangement[i] != i)
                    .Select(i => $"B's {DimensionNames[arrangement[i]]} is A's {DimensionNames[i]}"));
        }
    }
}
