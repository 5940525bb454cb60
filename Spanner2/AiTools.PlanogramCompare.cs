/*
 * Builds plain-text reports for planogram tools that take JSON arguments and return tab-separated
 * text. CompareTwoPlanograms matches the products of two planograms and reports which were added,
 * removed or kept, with optional classification filters and a per-category space breakdown.
 * ClashList reports clashes and overhangs for the planograms named by ID. The small static helpers
 * at the end format facings, locations, one-decimal numbers and percentages for the report rows.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Spanner2;

public static partial class AiTools
{
    /// <summary>
    /// Reads the request, finds both planograms by ID and appends report lines to one list. The
    /// lines are joined with newlines at the end. Any exception adds its message to whatever lines
    /// were already written, so the caller always gets a string back.
    /// </summary>
    public static string CompareTwoPlanograms(JsonElement arguments)
    {
        PlanogramObj toPlan;
        PlanogramObj fromPlan;
        List<ProductObj> fromProducts;
        List<PlanogramObj> toInList;
        List<PlanogramObj> fromInList;

        var results = new List<string>();
        try
        {
            // Matching is case-insensitive, so argument names such as "fromid" still bind to the
            // request properties.
            var options = new JsonSerializerOptions() { PropertyNameCaseInsensitive = true };
            var request = JsonSerializer.Deserialize<AiDataTransferModels.CompareTwoPlanogramsRequest>(arguments, options);

            fromPlan = (GetItemFromID("Planogram", request.FromID, null) is PlanogramObj fPln) ? fPln : null;
            toPlan = (GetItemFromID("Planogram", request.ToID, null) is PlanogramObj tPln) ? tPln : null;

            // Both not-found messages can appear together, and the comparison below runs only when
            // both planograms resolve.
            if (fromPlan == null) results.Add($"From planogram {request.FromID} not found");
            if (toPlan == null) results.Add($"To planogram {request.ToID} not found");

            if ((fromPlan != null) && (toPlan != null))
            {
                // Distinct lists each product once, however many positions it has, so the Products
                // column counts products and not positions.
                fromProducts = fromPlan.Positions().Select(psn => psn.Product).Distinct().ToList();
                var toProducts = toPlan.Positions().Select(psn => psn.Product).Distinct().ToList();

                results.Add($"Planogram ID\tName\tBays\tFittings\tPoints of Sale\tPositions\tProducts");

                results.Add($"{fromPlan.ID}\t{fromPlan.Name}\t{fromPlan.Bays.Count}\t{fromPlan.FittingsCount}\t{fromPlan.PointsOfSale.Count}\t{fromPlan.PositionsCount}\t{fromProducts.Count()}");
                results.Add($"{toPlan.ID}\t{toPlan.Name}\t{toPlan.Bays.Count}\t{toPlan.FittingsCount}\t{toPlan.PointsOfSale.Count}\t{toPlan.PositionsCount}\t{toProducts.Count()}");
                results.Add(string.Empty);

                if (request.ReportFilter != null)
                {
                    foreach (var filter in request.ReportFilter)
                    {
                        // A heading is looked up by its index separately in each planogram's
                        // document, because the two documents may order their classification
                        // headings differently.
                        var fromIndex = fromPlan.Doc.ClassificationHeadings.IndexOf(filter.ClassificationName);
                        var toIndex = toPlan.Doc.ClassificationHeadings.IndexOf(filter.ClassificationName);

                        if ((fromIndex >= 0) && (toIndex >= 0))
                        {
                            // Each filter narrows the lists left by the previous one, so filters
                            // combine as AND, while the values inside one filter combine as OR. A
                            // product with too few classification entries is dropped.
                            fromProducts = fromProducts.Where(pr => (pr.Classifications.Count > fromIndex) && filter.ClassificationValues.Contains(pr.Classifications[fromIndex])).ToList();
                            toProducts = toProducts.Where(pr => (pr.Classifications.Count > toIndex) && filter.ClassificationValues.Contains(pr.Classifications[toIndex])).ToList();
                        }
                        else
                            results.Add($"Could not filter on {filter.ClassificationName}");
                    }
                    results.Add($"Filtered to {fromProducts.Count} {(fromProducts.Count == 1 ? "product" : "products")} in {fromPlan.ID} and {toProducts.Count} in {toPlan.ID}");
                }

                // The Planogram_LinearSpace and Planogram_AreaSpaceCM2 calls take a list of
                // planograms, so each side is wrapped in a one-element list to measure space on
                // that planogram alone.
                fromInList = [fromPlan];
                toInList = [toPlan];

                // Pair products with retained-but-different IDs via the Matches property (either direction)
                var retainedPairs = new List<(ProductObj FromPr, ProductObj ToPr)>();
                // A to-product leaves this set once it is paired, so no to-product is paired with
                // two from-products. Whatever is left after both passes counts as added.
                var availableToProducts = new HashSet<ProductObj>(toProducts);
                var removedProducts = new List<ProductObj>();
                var unpairedFromProducts = new List<ProductObj>();

                foreach (var pr in fromProducts)
                {
                    // The first pass pairs products that have the same ID on both sides. Only the
                    // products left unpaired go on to the Matches pass, so a matching ID always
                    // wins over a Matches link.
                    var sameID = availableToProducts.FirstOrDefault(t => t.ID == pr.ID);
                    if (sameID == null)
                        unpairedFromProducts.Add(pr);
                    else
                    {
                        retainedPairs.Add((pr, sameID));
                        availableToProducts.Remove(sameID);
                    }
                }

                foreach (var pr in unpairedFromProducts)
                {
                    // The link is accepted in either direction: the to-product lists the old ID in
                    // its Matches, or the from-product lists the new ID. The first available
                    // candidate found is taken.
                    var matched = availableToProducts.FirstOrDefault(t => (t.Matches != null && t.Matches.Contains(pr.ID)) || (pr.Matches != null && pr.Matches.Contains(t.ID)));
                    if (matched == null)
                        removedProducts.Add(pr);
                    else
                    {
                        retainedPairs.Add((pr, matched));
                        availableToProducts.Remove(matched);
                    }
                }

                // The Matches pass appends its pairs after the ID pairs, so the list is sorted
                // back into from-planogram product order. Every FromPr comes from fromProducts, so
                // IndexOf always finds it.
                retainedPairs = retainedPairs.OrderBy(pair => fromProducts.IndexOf(pair.FromPr)).ToList();

                // Added products keep their order from the to-planogram.
                var addedProducts = toProducts.Where(availableToProducts.Contains).ToList();

                results.Add($"{addedProducts.Count} {(addedProducts.Count == 1 ? "product" : "products")} have been added from {fromPlan.ID} to {toPlan.ID}");
                if (request.ListAddedProducts && addedProducts.Count > 0)
                {
                    results.Add("Added products:");
                    results.Add($"ID\tUPC\tName\tFacings\tLinear Space (mm)\tLocation (Bay/Shelf Y mm)");
                    // Added products are measured on the to-planogram and removed products on the
                    // from-planogram, since each exists on only one side.
                    addedProducts.ForEach(pr => results.Add($"{pr.ID}\t{pr.UPC}\t{pr.Name}\t{Facings(pr, toPlan)}\t{OneDecimal(pr.Planogram_LinearSpace(toInList) / 1000d)}\t{Locations(pr, toPlan)}"));
                    results.Add(string.Empty);
                }

                results.Add($"{removedProducts.Count} {(removedProducts.Count == 1 ? "product" : "products")} have been removed from {fromPlan.ID} to {toPlan.ID}");
                if (request.ListRemovedProducts && removedProducts.Count > 0)
                {
                    results.Add("Removed products:");
                    results.Add($"ID\tUPC\tName\tFacings\tLinear Space (mm)\tLocation (Bay/Shelf Y mm)");
                    removedProducts.ForEach(pr => results.Add($"{pr.ID}\t{pr.UPC}\t{pr.Name}\t{Facings(pr, fromPlan)}\t{OneDecimal(pr.Planogram_LinearSpace(fromInList) / 1000d)}\t{Locations(pr, fromPlan)}"));
                    results.Add(string.Empty);
                }

                // A retained pair whose IDs differ can only have come from the Matches pass.
                var recodedCount = retainedPairs.Count(pair => pair.FromPr.ID != pair.ToPr.ID);
                results.Add($"{retainedPairs.Count} {(retainedPairs.Count == 1 ? "product" : "products")} have been retained from {fromPlan.ID} to {toPlan.ID}" + (recodedCount > 0 ? $", {recodedCount} of them under a different ID paired through Matches" : string.Empty));
                if (request.ListRetainedProducts && retainedPairs.Count > 0)
                {
                    results.Add("Retained products:");
                    results.Add($"ID\tUPC\tName\tFrom ID (if re-coded)\tFrom Facings\tTo Facings\tFrom Linear Space (mm)\tTo Linear Space (mm)\t% Change Linear Space\tFrom Location (Bay/Shelf Y mm)\tTo Location (Bay/Shelf Y mm)");
                    retainedPairs.ForEach(pair =>
                    {
                        var fromLinear = (pair.FromPr.Planogram_LinearSpace(fromInList) / 1000d);
                        var toLinear = (pair.ToPr.Planogram_LinearSpace(toInList) / 1000d);
                        // The row shows the new ID, UPC and name. The From ID column is filled
                        // only when the product was re-coded, and each side's facings, space and
                        // location are read from its own planogram.
                        results.Add($"{pair.ToPr.ID}\t{pair.ToPr.UPC}\t{pair.ToPr.Name}\t{(pair.FromPr.ID == pair.ToPr.ID ? string.Empty : pair.FromPr.ID)}\t{Facings(pair.FromPr, fromPlan)}\t{Facings(pair.ToPr, toPlan)}\t{OneDecimal(fromLinear)}\t{OneDecimal(toLinear)}\t{VarDesc(fromLinear, toLinear)}\t{Locations(pair.FromPr, fromPlan)}\t{Locations(pair.ToPr, toPlan)}");
                    });
                    results.Add(string.Empty);
                }

                if (!string.IsNullOrEmpty(request.Classification))
                {
                    var fromIndex = fromPlan.Doc.ClassificationHeadings.IndexOf(request.Classification);
                    var toIndex = toPlan.Doc.ClassificationHeadings.IndexOf(request.Classification);
                    if (fromIndex < 0) results.Add($"{request.Classification} not found in document D{fromPlan.Doc.id}, its classifications are: {string.Join(", ", fromPlan.Doc.ClassificationHeadings)}");
                    // If both planograms share a document, the from check has already reported it,
                    // so the message is not repeated.
                    if ((toIndex < 0) && (toPlan.Doc != fromPlan.Doc))
                        results.Add($"{request.Classification} not found in document D{toPlan.Doc.id}, its classifications are: {string.Join(", ", toPlan.Doc.ClassificationHeadings)}");

                    if ((fromIndex >= 0) && (toIndex >= 0))
                    {
                        // Products are grouped by their value for the heading. A product with no
                        // value goes into the empty-string category, which sorts first.
                        var fromLookup = fromProducts.ToLookup(pr => ClassValue(pr, fromIndex));
                        var toLookup = toProducts.ToLookup(pr => ClassValue(pr, toIndex));
                        // The categories are the union of both sides. Indexing a lookup with a key
                        // it lacks gives an empty group that sums to 0, so a category found on one
                        // side only shows 0 on the other, and VarDesc gives "new" or "na".
                        var categories = fromLookup.Select(g => g.Key).Union(toLookup.Select(g => g.Key)).OrderBy(s => s).ToList();

                        // The totals are taken over the filtered lists, so the shares describe the
                        // filtered products only.
                        var fromLinearTotal = fromProducts.Sum(pr => pr.Planogram_LinearSpace(fromInList)) / 1000d;
                        var toLinearTotal = toProducts.Sum(pr => pr.Planogram_LinearSpace(toInList)) / 1000d;

                        var fromAreaTotal = fromProducts.Sum(pr => pr.Planogram_AreaSpaceCM2(fromInList));
                        var toAreaTotal = toProducts.Sum(pr => pr.Planogram_AreaSpaceCM2(toInList));

                        results.Add(request.Classification + "\tFrom (pre) Linear Space (mm)\tTo (post) Linear Space (mm)\t% Change Linear Space\tFrom (pre) Linear Space Share\tTo (post) Linear Space Share\tFrom (pre) Area Space (cm²)\tTo (post) Area Space (cm²)\t" + "% Change Area Space\tFrom (pre) Area Space Share\tTo (post) Area Space Share");
                        foreach (var category in categories)
                        {
                            var fromLinear = fromLookup[category].Sum(pr => pr.Planogram_LinearSpace(fromInList)) / 1000d;
                            var toLinear = toLookup[category].Sum(pr => pr.Planogram_LinearSpace(toInList)) / 1000d;
                            var fromArea = fromLookup[category].Sum(pr => pr.Planogram_AreaSpaceCM2(fromInList));
                            var toArea = toLookup[category].Sum(pr => pr.Planogram_AreaSpaceCM2(toInList));
                            results.Add($"{category}\t{OneDecimal(fromLinear)}\t{OneDecimal(toLinear)}\t{VarDesc(fromLinear, toLinear)}\t{Share(fromLinear, fromLinearTotal)}\t{Share(toLinear, toLinearTotal)}\t{OneDecimal(fromArea)}\t{OneDecimal(toArea)}\t{VarDesc(fromArea, toArea)}\t{Share(fromArea, fromAreaTotal)}\t{Share(toArea, toAreaTotal)}");
                        }
                        // The Total row shares its own total, giving 100.0%, or "na" when the
                        // total is 0.
                        results.Add($"Total\t{OneDecimal(fromLinearTotal)}\t{OneDecimal(toLinearTotal)}\t{VarDesc(fromLinearTotal, toLinearTotal)}\t{Share(fromLinearTotal, fromLinearTotal)}\t{Share(toLinearTotal, toLinearTotal)}\t{OneDecimal(fromAreaTotal)}\t{OneDecimal(toAreaTotal)}\t{VarDesc(fromAreaTotal, toAreaTotal)}\t{Share(fromAreaTotal, fromAreaTotal)}\t{Share(toAreaTotal, toAreaTotal)}");
                    }
                }
            }

            // A local function can be called before the line that declares it, so Share is
            // available to the rows above. For example, a part of 30 in a total of 120 gives
            // 25.0%.
            string Share(double part, double total) => (total > 0) ? Percent(part / total) : "na";
        }
        catch (Exception ex)
        {
            results.Add(ex.Message);
        }
        return string.Join("\n", results);
    }


    /// <summary>
    /// Duplicate IDs are checked once, and an ID that matches no planogram is skipped without a
    /// message. The result is an empty list when nothing clashes or overhangs.
    /// </summary>
    public static List<string> ClashList(List<string> eddittedPlansIDs)
    {
        var lines = new List<string>();
        foreach (var plnID in eddittedPlansIDs.Distinct())
        {
            // The search covers the planograms of every open document and takes the first one with
            // the ID.
            var pln = AiDataTransferModels.SpannerApp.Documents.SelectMany(d => d.Planograms).FirstOrDefault(pln => pln.ID == plnID);

            if (pln != null)
            {
                // The flag is set and the update started before Clashes is read, so the count
                // reflects the update.
                pln.updateClashes = true;
                pln.BeginUpdateClashes();
                var count = pln.Clashes.Count;
                if (count > 0)
                {
                    // At most ClashListLimit pairs are written out, as "A with B".
                    var pairs = string.Join(", ", pln.Clashes.Take(ClashListLimit).Select(clash => $"{clash.Item1.ID} with {clash.Item2.ID}"));
                    if (count <= ClashListLimit)
                        lines.Add($"Planogram {plnID} has {count} {(count == 1 ? "clash" : "clashes")}: {pairs}");
                    else
                    {
                        // Each clash counts once for each of its two objects. The 10 IDs that take
                        // part in the most clashes are listed with their counts, for example "B3
                        // (42)".
                        var worst = string.Join(", ", pln.Clashes.SelectMany(clash => new[] { clash.Item1.ID, clash.Item2.ID }).GroupBy(id => id).OrderByDescending(g => g.Count()).Take(10).Select(g => $"{g.Key} ({g.Count()})"));
                        lines.Add($"Planogram {plnID} has {count} clashes. Objects in the most clashes: {worst}. " + "So many clashes usually mean bays or fittings share the same coordinates or have the wrong size; check them with GetFixtureData. " + $"First {ClashListLimit}: " + pairs);
                    }
                }

                var overhangs = pln.Overhangs.Count;
                if (overhangs > 0)
                    lines.Add($"Planogram {plnID} has {overhangs} {(overhangs == 1 ? "overhang" : "overhangs")}: {string.Join(", ", pln.Overhangs.Take(ClashListLimit).Select(phy => phy.ID))}{(overhangs > ClashListLimit ? $" and {overhangs - ClashListLimit} more" : string.Empty)}");
            }
        }
        // A leading blank line is added only when there is something to report.
        if (lines.Count > 0)
            lines.Insert(0, string.Empty);
        return lines;
    }

    /// <summary>
    /// Turns a JsonElement into a plain value. Strings become string, every number becomes double,
    /// booleans become bool, and null or undefined become null. Arrays become object?[] with each
    /// item converted the same way, and objects are returned unchanged as JsonElement. Any value
    /// that is not a JsonElement gives null.
    /// </summary>
    public static object? ExtractJsonElement(object? value)
    {
        if (value is JsonElement il)
        {
            switch (il.ValueKind)
            {
                case JsonValueKind.String: return il.GetString();
                case JsonValueKind.Number: return il.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Null: case JsonValueKind.Undefined: return null;
                case JsonValueKind.Array: return (il.EnumerateArray().Select(x => ExtractJsonElement(x)).ToArray());
                case JsonValueKind.Object: return il;
            }
        }
        return null;
    }
    /// <summary>The facings a product has on a planogram, over all its positions there.</summary>
    static int Facings(ProductObj pr, PlanogramObj plan) => plan.Positions().Where(psn => psn.Product == pr).Sum(psn => psn.Facings);

    /// <summary>Where a product stands on a planogram: the bay number and the Y of the shelf (mm) of each position, e.g. "2/1200".</summary>
    static string Locations(ProductObj pr, PlanogramObj plan) => string.Join(", ", plan.Positions().Where(psn => psn.Product == pr)
        .Select(psn => $"{plan.Bays.IndexOf(psn.Bay) + 1}/{OneDecimal((psn.Fitting?.Y ?? 0) / 1000d)}").Distinct());

    /// <summary>A number with one decimal, e.g. 12.5.</summary>
    static string OneDecimal(double value) => value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The change from one value to another as a percentage, e.g. +25.0%; "new" where there was nothing before.</summary>
    static string VarDesc(double from, double to) => from > 0 ? ((to - from) / from).ToString("+0.0%;-0.0%;0.0%", System.Globalization.CultureInfo.InvariantCulture) : to > 0 ? "new" : "na";

    /// <summary>A product's value of the classification at index, empty where it has none.</summary>
    static string ClassValue(ProductObj pr, int index) => index >= 0 && index < pr.Classifications.Count ? pr.Classifications[index] ?? string.Empty : string.Empty;

    /// <summary>A share as a percentage with one decimal, e.g. 0.25 gives 25.0%.</summary>
    static string Percent(double share) => double.IsFinite(share) ? share.ToString("0.0%", System.Globalization.CultureInfo.InvariantCulture) : "na";
}
