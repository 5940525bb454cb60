using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Spanner2
{
    /// <summary>
    /// Highlights each product in the colour of the demand segment that covers it.
    /// </summary>
    public static class DemandSegmentHighlight
    {
        /// <summary>
        /// The highlight's type name, stored on the settings by Highlight so the highlight can be
        /// recognised as this one.
        /// </summary>
        public const string HighlightType = "Demand Segment";

        /// <summary>
        /// Colour for products no segment covers and for the extra legend row, so it must stay
        /// apart from the palette.
        /// </summary>
        static readonly Color noneColour = Colors.Silver;

        /// <summary>
        /// One row of the legend: a name, the colour for it, and how many products fall in it.
        /// </summary>
        public class LegendRow
        {
            public string Name;
            public Color Colour;
            public int Products;
        }

        /// <summary>
        /// The colour each matched product takes, and the legend that explains the colours - the count is
        /// how many products fall in that segment, and an extra row appears when some matched none.
        /// </summary>
        public class Result
        {
            public Dictionary<ProductObj, Color> Colours = new Dictionary<ProductObj, Color>();
            public List<LegendRow> Legend = new List<LegendRow>();
        }

        /// <summary>The colour a demand segment takes in the legend and on the products.</summary>
        public static Color SegmentColour(int segmentIndex)
        {
            // A negative index means no segment. Indices past the palette wrap round, so with a
            // palette of 8, segment 9 shares segment 1's colour.
            return segmentIndex < 0
                ? noneColour
                : SubstitutionHighlight.palette[segmentIndex % SubstitutionHighlight.palette.Length];
        }

        /// <summary>
        /// Every product is colour-coded by the first segment that covers it; a product matching none
        /// gets no colour of its own. The legend says how many products fall in each segment.
        /// </summary>
        public static Result Work(CoverageDemandModel model, IEnumerable<ProductObj> products)
        {
            var result = new Result();
            if (model == null)
                return result;

            var counts = new int[model.Segments.Count];
            int unmatched = 0;

            // Null products are skipped and duplicates counted once. Positions on a planogram can
            // repeat a product, and each product should add one to its segment's count.
            foreach (var product in (products ?? Enumerable.Empty<ProductObj>()).Where(pr => pr != null).Distinct())
            {
                // The first covering segment wins, so segment order decides overlaps.
                int segment = model.Segments.FindIndex(s => s.Covers(product));

                if (segment < 0)
                {
                    unmatched++;
                    continue;
                }

                counts[segment]++;
                result.Colours[product] = SegmentColour(segment);
            }

            // Every segment gets a row, even with a count of zero, so the legend colours line up
            // with segment order.
            for (int i = 0; i < model.Segments.Count; i++)
                result.Legend.Add(new LegendRow
                {
                    Name = model.Segments[i].Name,
                    Colour = SegmentColour(i),
                    Products = counts[i]
                });

            // The no-segment row is added only when something went unmatched, and always last.
            if (unmatched > 0)
                result.Legend.Add(new LegendRow
                {
                    Name = SpannerLanguage.No + " " + SpannerLanguage.Segment,
                    Colour = noneColour,
                    Products = unmatched
                });

            return result;
        }

        /// <summary>
        /// Sets up a Demand Segment highlight with the given scope on a document, returning false
        /// when the document has no coverage model.
        /// </summary>
        public static bool Highlight(DocumentObj doc, string scope = "Planogram")
        {
            // Nothing is set when there is no model, so an existing highlight stays as it was.
            if (doc?.CoverageModel == null)
                return false;

            var setup = new HighlightSettingsObj { Type = HighlightType };
            setup.SetScope(scope);
            doc.Highlight = setup;
            Set(setup, doc);
            return true;
        }

        /// <summary>The colour a product is to show in, or the silver it shows when the highlight takes no view of it.</summary>
        public static Color ColourOf(HighlightSettingsObj highlight, ProductObj product)
        {
            // Any product missing from the map, including an unmatched one, falls back to silver.
            return highlight?.substitutionColours != null
                   && product != null
                   && highlight.substitutionColours.TryGetValue(product, out Color colour)
                ? colour
                : noneColour;
        }

        /// <summary>Applies a Demand Segment highlight in full, clearing the highlight when there is no coverage model.</summary>
        public static void Set(HighlightSettingsObj highlight, DocumentObj doc)
        {
            var model = doc.CoverageModel;
            if (model == null) { doc.ClearHighlight(); return; }

            var planogram = doc.SelectedPlanogram;
            // Planogram scope only narrows to the selected planogram's positions when one is
            // selected; otherwise every product in the document is used.
            var useProducts = highlight.Scope == "Planogram" && planogram != null
                ? planogram.Positions().Select(psn => psn.Product)
                : doc.Products;

            var result = Work(model, useProducts);

            // The highlight's legend lines are "{name} ({count})" over a plain colour.
            highlight.Legend.Clear();
            // Colours and legend are rebuilt before ApplyHighlight, so it never sees the previous
            // run's rows.
            highlight.CalcColours.Clear();
            highlight.substitutionColours = result.Colours;
            foreach (var row in result.Legend)
                highlight.Legend.Add(new StringStringObj($"{row.Name} ({row.Products})", row.Colour.ToString()));
            highlight.LegendTitle = SpannerLanguage.Demand + " " + SpannerLanguage.Segment;

            highlight.ApplyHighlight(doc);
        }
    }
}
