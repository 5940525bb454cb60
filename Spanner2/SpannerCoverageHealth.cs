using System.Collections.Generic;
using System.Linq;

namespace Spanner2
{
    /// <summary>
    /// Where a DEMAND MODEL does not quite cover this document: segments with no
    /// products, products in no segment or in several, factors the model gives a
    /// weight to that the document has never heard of, values the model has no
    /// analogue of, and - the one that makes a range worthless - a substitute set
    /// that is not there at all, so nothing can move between products. A model from
    /// another market still gets built (nothing is thrown away, as with the other
    /// substitute sets); this is the list of what it had no answer for.
    /// </summary>
    public sealed class CoverageHealth
    {
        public List<ProductObj> Unallocated       = new List<ProductObj>();
        public List<ProductObj> InSeveralSegments = new List<ProductObj>();
        public List<string>     EmptySegments     = new List<string>();
        /// The model gives a weight to an attribute the document does not record.
        public List<(string SegmentName, string AttributeName)> MissingAttributes =
            new List<(string, string)>();
        /// The model has no strengths for any of these values: the attribute's
        /// default is used. Counts of the products that carry them are with them.
        public List<(string SegmentName, string AttributeName, string Value, int Products)> UnseenValues =
            new List<(string, string, string, int)>();
        /// No substitutes data set of the model's name on the document: the model
        /// is a range over nothing, and builds the same curve every time.
        public bool SubstituteSetMissing;
        public int  ProductsWithoutLostShare;
    }

    public static class CoverageModelHealth
    {
        public static CoverageHealth Check (DocumentObj document, CoverageDemandModel model)
        {
            CoverageHealth h = new CoverageHealth ();
            // An empty set name or a document with no substitutes both give -1, the same as a name
            // that is not found.
            int substituteSet = string.IsNullOrEmpty (model.SubstituteSetName) || document.Substitutes == null
                ? -1 : document.Substitutes.IndexOf (model.SubstituteSetName);
            h.SubstituteSetMissing = substituteSet < 0;
            // One list per segment, in the same order as model.Segments, so membership[i] holds
            // the products of segment i.
            List<ProductObj>[] membership = model.Segments.Select (_ => new List<ProductObj> ()).ToArray ();

            foreach (ProductObj product in document.Products) {
                // The first segment that covers a product is the one it counts in; later matches
                // only raise the several-segments count below.
                int found = model.Segments.FindIndex (seg => seg.Covers (product));
                if (found < 0) {
                    h.Unallocated.Add (product);
                    continue;
                }
                // Counts rule matches directly, so a product is flagged here only when two or more
                // segments have a rule that evaluates true for it; segments with no definition or
                // rule never add to the count.
                if (model.Segments.Count (seg => seg.Definition != null
                    && seg.Definition.Rule != null && seg.Definition.Rule.Evaluate (product)) > 1) {
                    h.InSeveralSegments.Add (product);
                }
                membership[found].Add (product);
                // Only products that found a segment are tested, so ProductsWithoutLostShare never
                // counts unallocated ones. substituteSet is -1 when the set is missing, and the
                // count is then not reported.
                if (!double.IsFinite (CoveragePrediction.LostShare (product, substituteSet))) {
                    h.ProductsWithoutLostShare++;
                }
            }

            for (int i = 0; i < model.Segments.Count; i++) {
                CoverageSegment segment = model.Segments[i];
                if (membership[i].Count == 0) { h.EmptySegments.Add (segment.Name); }
                foreach (CoverageAttribute attribute in segment.Attributes) {
                    int column = document.ClassificationHeadings.IndexOf (attribute.Name);
                    if (column < 0) { h.MissingAttributes.Add ((segment.Name, attribute.Name)); continue; }
                    // A value is known if it appears on either side of any strength pair.
                    HashSet<string> knows = attribute.Strengths.Keys.Select (key => key.Item1)
                        .Concat (attribute.Strengths.Keys.Select (key => key.Item2)).ToHashSet ();
                    // An attribute with no strengths knows nothing, so listing every value as
                    // unseen would say nothing new; it is skipped.
                    if (knows.Count == 0) { continue; }
                    // Products with too few classifications are left out rather than read past the
                    // end; a null value is grouped as the empty string.
                    foreach (var group in membership[i]
                        .Where (pr => pr.Classifications != null && column < pr.Classifications.Count)
                        .GroupBy (pr => pr.Classifications[column] ?? string.Empty)) {
                        if (!knows.Contains (group.Key)) {
                            h.UnseenValues.Add ((segment.Name, attribute.Name, group.Key, group.Count ()));
                        }
                    }
                }
            }
            return h;
        }

        /// <summary>
        /// One line per finding, for the dialog's list. Nothing here blocks the
        /// build: a model that "misses" something is doing exactly what its
        /// defaults say it should, and that is a judgement about the model's
        /// completeness which only the analyst can make.
        /// </summary>
        public static List<string> Describe (CoverageHealth health)
        {
            List<string> lines = new List<string> ();
            if (health.Unallocated.Count > 0) {
                lines.Add ($"{health.Unallocated.Count} products are in no segment: they keep their own rate of sale and nothing moves to or from them.");
            }
            if (health.InSeveralSegments.Count > 0) {
                // Matches the first-covering-segment choice made in Check.
                lines.Add ($"{health.InSeveralSegments.Count} products meet the rule of more than one segment: the first is used.");
            }
            if (health.EmptySegments.Count > 0) {
                lines.Add ("Segments with no products: " + string.Join (", ", health.EmptySegments) + ".");
            }
            if (health.MissingAttributes.Count > 0) {
                lines.Add ("Attributes that are not classifications of the document (they are ignored): "
                    + string.Join (", ", health.MissingAttributes.Select (m => m.AttributeName + " in " + m.SegmentName)) + ".");
            }
            if (health.UnseenValues.Count > 0) {
                // At most 12 values are listed; the rest are only counted, e.g. 15 values give 12
                // named and "and 3 more".
                lines.Add ("Values the model has no strengths for (the attribute's default is used; build again to work them out, or add them in the Demand Model editor): "
                    + string.Join (", ", health.UnseenValues.Take (12)
                        .Select (u => $"{u.AttributeName} '{u.Value}' in {u.SegmentName} ({u.Products} product{(u.Products == 1 ? string.Empty : "s")})"))
                    + (health.UnseenValues.Count > 12 ? $" and {health.UnseenValues.Count - 12} more" : string.Empty) + ".");
            }
            // A missing set outranks the per-product count, which is then not shown.
            if (health.SubstituteSetMissing) {
                lines.Add ("The document has no substitute data set of the model's name: every product takes its segment's default lost share.");
            } else if (health.ProductsWithoutLostShare > 0) {
                lines.Add ($"{health.ProductsWithoutLostShare} products in a segment have no lost share of their own: they take their segment's default.");
            }
            return lines;
        }
    }
}
