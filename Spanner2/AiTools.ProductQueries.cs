/*
 * Answers product questions about the selected document and formats object properties as text.
 * GetSelectedDocumentProducts reads JSON arguments and narrows the document's products in a fixed
 * order: classification filters, then position filters, then sales filters. It then renders the
 * result as CSV data, a match-code table or pack dimension comparisons. The filters build deferred
 * LINQ queries, and the sales filter also collects the sales indices that the CSV output uses. All
 * methods read shared state through AiDataTransferModels.SpannerApp.SelectedDocument. Both JSON
 * entry points catch exceptions and return the message as their result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Globalization;
using System.Text.Json;

namespace Spanner2
{
    public static partial class AiTools
    {

        /// <summary>
        /// Reads the property by reflection and returns it as invariant-culture text, converting
        /// stored integer units on the way. A null object, property or value gives "NULL". Special
        /// cases are tried first, then name-based angle and orientation rules, then a fallback by
        /// property type; any other type gives "ERROR-UNKNOWN".
        /// </summary>
        public static string PropertyString(object obj, System.Reflection.PropertyInfo p)
        {
            if (obj == null || p == null)
            {
                return "NULL";
            }

            object o = p.GetValue(obj);
            if (o == null)
            {
                return "NULL";
            }

            // The key uses the declaring type, so a property inherited from a base class is
            // matched under the base class's name.
            string typename = p.DeclaringType.Name + "." + p.Name;


            // Special cases
            switch (typename)
            {
                // Need to convert to degree-based trig
                case "PlanogramObj.Rotations":
                    if (obj is PlanogramObj && o is ObservableCollection<List<long>>)
                    {
                        // Only 5-element entries are kept and each value is divided by 1000. The
                        // third value is then scaled by 10 and the second removed. For example,
                        // [1000, 2000, 4500, 0, 0] becomes [1, 2, 4.5, 0, 0], then [1, 2, 45, 0,
                        // 0], then [1, 45, 0, 0].
                        List<List<double>> rotations = (o as ObservableCollection<List<long>>).Where(lngs => lngs.Count == 5).Select(lngs => lngs.Select(lng => lng / 1000.0).ToList()).ToList();
                        rotations.ForEach(ds =>
                        {
                            // The scaling must come before RemoveAt(1); after the removal the
                            // element at index 2 would be a different value.
                            ds[2] *= 10.0;
                            ds.RemoveAt(1);
                        });
                        // Produces nested bracket lists such as "[[1, 45, 0, 0], [2, 90, 0, 0]]",
                        // with invariant decimals so the output is the same in any culture.
                        return "[" + string.Join(", ", rotations.Select(ds => "[" + string.Join(", ", ds.Select(d => d.ToString(CultureInfo.InvariantCulture))) + "]")) + "]";
                    }
                    return "NULL";
                // Need to convert to degree-based trig
                case "PlanogramObj.ViewPoints":
                    if (obj is PlanogramObj && o is ObservableCollection<List<long>>)
                    {
                        // Only 7-element entries are kept. All values become thousandths, and the
                        // seventh is then multiplied by 10, so a stored 9000 prints as 90.
                        List<List<double>> viewPoints = (o as ObservableCollection<List<long>>).Where(lngs => lngs.Count == 7).Select(lngs => lngs.Select(lng => lng / 1000.0).ToList()).ToList();
                        viewPoints.ForEach(ds =>
                        {
                            ds[6] *= 10.0;
                        });
                        return "[" + string.Join(", ", viewPoints.Select(ds => "[" + string.Join(", ", ds.Select(d => d.ToString(CultureInfo.InvariantCulture))) + "]")) + "]";
                    }
                    return "NULL";

                // These cases come before the generic angle rule below, so they bypass its
                // division by 100. Angle and the AngleX/AngleY values are printed as stored.
                case "FittingObj.Angle":
                    return (obj as FittingObj).Angle.ToString(CultureInfo.InvariantCulture);
                case "FittingObj.MerchandiseAngle":
                    // Divides by -100, which also flips the sign: a stored 4500 prints as "-45".
                    return ((obj as FittingObj).MerchandiseAngle / -100.0).ToString(CultureInfo.InvariantCulture);
                case "PointOfSaleObj.AngleX":
                    return (obj as PointOfSaleObj).AngleX.ToString(CultureInfo.InvariantCulture);
                case "PointOfSaleObj.AngleY":
                    return (obj as PointOfSaleObj).AngleY.ToString(CultureInfo.InvariantCulture);
                default:
                    break;
            }

            // Degree-based angles:
            if (p.Name.Contains("Angle") && o is int)
            {
                // Any other int property whose name contains "Angle" is taken as hundredths: 4500
                // prints as "45", 1250 as "12.5".
                return ((int)o / 100.0).ToString(CultureInfo.InvariantCulture);
            }

            // Orientation:
            if (p.Name.Contains("Orientation") && o is int)
            {
                // Valid codes are 4 to 27. The code divided by 4, minus 1, picks the face label,
                // and the remainder times 90 gives the turn. For example, 13 gives 13/4 = 3, label
                // index 2 "Top", and 13 % 4 = 1 gives 90, so the result is "Top90"; 27 gives
                // "Back270".
                if ((int)o < 4 || (int)o > 27)
                {
                    return "ERROR";
                }
                string[] Labels = { "Front", "Right", "Top", "Bottom", "Left", "Back" };
                return Labels[((int)o) / 4 - 1] + (((int)o) % 4 * 90).ToString(CultureInfo.InvariantCulture);
            }

            // Falls back on the property's type. Int64 values are thousandths, so 2500 prints as
            // "2.5". Int32 and Double print as they are, Boolean as "True"/"False", and strings
            // unchanged.
            switch (p.PropertyType.Name)
            {
                case "Int64":
                    return ((long)o / 1000.0).ToString(CultureInfo.InvariantCulture);
                case "Int32":
                    return ((int)o).ToString(CultureInfo.InvariantCulture);
                case "Double":
                    return ((double)o).ToString(CultureInfo.InvariantCulture);
                case "Boolean":
                    return ((bool)o).ToString(CultureInfo.InvariantCulture);
                case "String":
                    return o as string;
                default:
                    break;
            }
            return "ERROR-UNKNOWN";
        }

        /// <summary>
        /// Expects a JSON object with a ClassificationHeaders string array. For each header it
        /// returns one line: the heading, a tab, then that classification's distinct values across
        /// all products, tab-separated and sorted. EnumerateObject throws if arguments is not an
        /// object, and the catch turns that into the returned message.
        /// </summary>
        public static string GetDistinctClassificationValues(System.Text.Json.JsonElement arguments)
        {
            try
            {
                if (AiDataTransferModels.SpannerApp.SelectedDocument == null) return "No document open";
                DocumentObj doc = AiDataTransferModels.SpannerApp.SelectedDocument;
                // Despite the name, this holds the output lines, one per requested header, joined
                // with newlines at the end.
                var sb = new List<string>(doc.ClassificationHeadings.Count);

                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

                // Find the headers property case-insensitively
                JsonElement? headersEl = null;
                // The property name is matched ignoring case, so "classificationHeaders" is
                // accepted as well.
                foreach (var p in arguments.EnumerateObject())
                {
                    if (String.Equals(p.Name, "ClassificationHeaders", StringComparison.OrdinalIgnoreCase))
                    {
                        headersEl = p.Value;
                        break;
                    }
                }
                if (headersEl != null)
                {
                    List<string> headers = JsonSerializer.Deserialize<List<string>>(headersEl.Value);
                    foreach (var header in headers)
                    {
                        // An exact match is tried first. Only if that fails is the first heading
                        // equal ignoring case looked up and its index taken.
                        int indx = doc.ClassificationHeadings.IndexOf(header);
                        // case-insensitive fallback
                        if (indx == -1 && header != null)
                        {
                            indx = doc.ClassificationHeadings.IndexOf(doc.ClassificationHeadings.FirstOrDefault(h => String.Equals(h, header, StringComparison.OrdinalIgnoreCase)));
                        }
                        if (indx == -1)
                        {
                            // An unknown header adds an error line listing the available headings.
                            // The loop continues, so the other headers are still answered.
                            sb.Add($"Classification header '{header}' not found in document (headers: {string.Join(", ", doc.ClassificationHeadings)}).");
                            continue;
                        }
                        // A product with fewer classifications than the index, or with a null or
                        // empty value, counts as "(blank)". Values "A", "", null and "A" therefore
                        // give just "A" and "(blank)", sorted with the default string comparer.
                        var values = doc.Products.Select(p => (indx < p.Classifications.Count) ? p.Classifications[indx] : string.Empty).Select(v => string.IsNullOrEmpty(v) ? "(blank)" : v).Distinct().OrderBy(v => v).ToList();
                        // The line shows the document's spelling of the heading, not the
                        // request's, which matters when it was found by the case-insensitive
                        // fallback.
                        sb.Add(doc.ClassificationHeadings[indx] + ":\t" + string.Join("\t", values));
                    }
                    return string.Join("\n", sb);
                }
                else
                {
                    return "ClassificationHeaders property not found in arguments";
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a ClassificationHeaders value that isn't a string array, is
                // returned as its message instead of being thrown.
                return ex.Message;
            }
        }

        /// <summary>
        /// Lists, tab-separated, each product that has at least one non-blank match code. The
        /// columns are ID, UPC, name and all match codes. The header row is added only when there
        /// is at least one row; otherwise a single explanatory line is returned.
        /// </summary>
        private static string ProductMatches(IEnumerable<ProductObj> products)
        {
            List<string> ls = new List<string>();
            foreach (ProductObj p in products)
            {
                if (p.Matches.Any(s => !string.IsNullOrEmpty(s) && !string.IsNullOrWhiteSpace(s)))
                {
                    ls.Add(p.ID + "\t" + p.UPC + "\t" + p.Name + "\t" + string.Join("\t", p.Matches));
                }
            }
            if (ls.Count == 0)
            {
                ls.Add("No products matching filter with any matche codes");
            }
            else
            {
                ls.Insert(0, "Product ID\tUPC\tProduct Name\tMatches");
            }
            return string.Join("\n", ls);
        }

        // For each pair of products that link (ID, UPC or match code in common), reports for each pack
        // recorded on both products whether the two packs have the same size, or are about the same
        // with the dimensions rotated.
        // If the match codes on each product identify pairs of matched products, then these reports of
        // matched products allow deductions about pairs of products that don't match.
        private static string ProductDimensionComparisons(IEnumerable<ProductObj> products)
        {
            // Every code is reduced to its ProductCodes.GroupKey form before comparison, and codes
            // whose key is null are dropped.
            string CodeKey(string code) => ProductCodes.GroupKey(code, true);

            // Building the set enumerates the filtered products once, which runs any deferred
            // filters. A pair qualifies if either member is in this set.
            var matchRequest = new HashSet<ProductObj>(products);

            // All the products' ID, UPC and match codes, with the products that carry each ...
            var codeProducts = new Dictionary<string, List<ProductObj>>();
            // The index covers every product in the document, not just the filtered ones, so a
            // filtered product can link to a product that the filters excluded.
            foreach (ProductObj p in AiDataTransferModels.SpannerApp.SelectedDocument.Products)
            {
                // Distinct stops one product's repeated codes from being handled twice, and a null
                // Matches list counts as empty. The Contains check also keeps each product at most
                // once per key.
                foreach (string key in new[] { p.ID, p.UPC }.Concat(p.Matches ?? Enumerable.Empty<string>())
                                                            .Select(CodeKey)
                                                            .Where(k => k != null)
                                                            .Distinct())
                {
                    if (!codeProducts.TryGetValue(key, out var list))
                    {
                        codeProducts[key] = list = new List<ProductObj>();
                    }
                    if (!list.Contains(p))
                    {
                        list.Add(p);
                    }
                }
            }
            // Each pair of linked products, by what links them ...
            var linkPairs = new Dictionary<(ProductObj, ProductObj), string>();
            // Only keys carried by two or more products can link anything. Each unordered pair is
            // stored once, under the first key that links it here. Checking both (p1, p2) and (p2,
            // p1) stops a pair that shares several keys from being added again in reverse order.
            foreach (var lnk in codeProducts.Where(k => k.Value.Count > 1))
            {
                for (int i = 0; i < lnk.Value.Count; i++)
                {
                    for (int j = i + 1; j < lnk.Value.Count; j++)
                    {
                        ProductObj p1 = lnk.Value[i], p2 = lnk.Value[j];
                        if ((matchRequest.Contains(p1) || matchRequest.Contains(p2)) &&
                            !linkPairs.ContainsKey((p1, p2)) && !linkPairs.ContainsKey((p2, p1)))
                        {
                            linkPairs[(p1, p2)] = lnk.Key;
                        }
                    }
                }
            }
            if (linkPairs.Count == 0) return "No linked products: no two products share a UPC, or have one's ID, UPC or match code in the other's ID, UPC or Matches.";

            // The pack comparisons of each pair
            var rows = new List<string>();
            int sameCount = 0, rotCount = 0, diffCount = 0;
            foreach (var pr in linkPairs)
            {
                // CompareAll yields one result per pack compared between the two products.
                foreach (DimensionMatch.Result r in DimensionMatch.CompareAll(pr.Key.Item1, pr.Key.Item2))
                {
                    // All three outcomes are counted. Same packs are listed only when their counts
                    // are inconsistent, and Rotated and Different packs are always listed. Any
                    // other outcome is neither counted nor listed.
                    switch (r.Outcome)
                    {
                        case DimensionMatch.Outcome.Same:
                            sameCount++;
                            // Same packs are only listed when their counts are inconsistent
                            if (!r.CountsInconsistent) continue;
                            break;
                        case DimensionMatch.Outcome.Rotated: rotCount++; break;
                        case DimensionMatch.Outcome.Different: diffCount++; break;
                        default: continue;
                    }
                    rows.Add($"{pr.Key.Item1.ID}\t{pr.Key.Item2.ID}\t{pr.Value}\t{r.Pack}\t{DimensionMatch.Describe(r)}");
                }
            }

            // The summary covers every pair and pack, even when rows are cut below. The tolerance
            // figures are fixed text in this format string, and P0 formats 0.03 as a whole
            // percentage in the current culture.
            var sections = new List<string>
            {
                $"{linkPairs.Count} linked product {(linkPairs.Count == 1 ? "pair" : "pairs")}; packs recorded on both: {sameCount} same, {rotCount} rotated, {diffCount} different " +
                $"(agreeing within ±{3L} mm or ±{0.03:P0}, whichever is looser)."
            };
            if (rows.Count > 0)
            {
                sections.Add("Product A\tProduct B\tLinked by\tPack\tResult");
                // At most DimensionComparisonRowLimit rows are output, followed by a line giving
                // how many were left out.
                sections.AddRange(rows.Take(DimensionComparisonRowLimit));
                if (rows.Count > DimensionComparisonRowLimit)
                {
                    sections.Add($"... and {rows.Count - DimensionComparisonRowLimit} more rows; narrow the products with classificationFilters or positionFilter.");
                }
            }
            return string.Join("\n", sections);
        }


        // position filter ...
        // May contain PlanogramObj name, or "selected planogram" or "any planogram"
        public static IEnumerable<ProductObj> ApplyPositionFilters(IEnumerable<ProductObj> products, List<string> positionFilter)
        {
            // A null filter returns the products unchanged. "selected planogram" anywhere in the
            // list takes priority over "any". Without either, each entry is looked up as a
            // planogram ID. An entry that doesn't resolve is ignored, and if none resolve, no
            // filtering happens.
            if (positionFilter != null)
            {
                if (positionFilter.Any(s => string.Equals(s, "selected planogram", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "selectedplanogram", StringComparison.OrdinalIgnoreCase)))
                {
                    // With no selected planogram this mode applies no filter at all.
                    if (AiDataTransferModels.SpannerApp.SelectedDocument.SelectedPlanogram != null)
                    {
                        // Compares references through object casts. The query is deferred, so
                        // SelectedPlanogram is read when the result is enumerated, not now.
                        products = products.Where(pr => pr.Positions.Any(psn => (object)psn.Planogram == (object)AiDataTransferModels.SpannerApp.SelectedDocument.SelectedPlanogram));
                    }
                }
                else if (positionFilter.Any(s => string.Equals(s, "any planogram", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "any", StringComparison.OrdinalIgnoreCase)))
                {
                    products = products.Where(pr => pr.Positions.Count > 0);
                }
                else
                {
                    List<PlanogramObj> pgrms = new List<PlanogramObj>();
                    for (int i = 0; i < positionFilter.Count; i ++)
                    {
                        // Only lookups that return a PlanogramObj are kept; anything else is
                        // skipped.
                        var Itm = GetItemFromID("Planogram", positionFilter[i], null);
                        if (Itm != null)
                        {
                            PlanogramObj pgm = Itm as PlanogramObj;
                            if (pgm != null) pgrms.Add(pgm);
                        }
                    }
                    if (pgrms.Count > 0)
                    {
                        products = products.Where(pr => pr.Positions.Any(psn => pgrms.Contains(psn.Planogram)));
                    }
                }
            }
            return products;
        }

        // A measures, outlets and times filter!
        // Salesindices is output - you can pass null
        public static IEnumerable<ProductObj> ApplyMeasuresOutletsTimesFilter(IEnumerable<ProductObj> products, List<AiDataTransferModels.SalesDataRequest> measuresOutletsTimes, List<int> salesIndices)
        {
            // For each request it resolves the measure, the outlet and the two time choices into
            // one index in ProductObj.Sales, records the index, and stacks that request's filters.
            // Every filter adds another Where clause, so the filters combine with AND. A measure
            // or outlet that can't be found skips the request silently, and an exception inside
            // one request is swallowed so the later requests still apply.
            if (measuresOutletsTimes != null)
            {
                // Filter by measures and outlets and times
                foreach (AiDataTransferModels.SalesDataRequest arg in measuresOutletsTimes)
                {
                    try
                    {
                        // Find the index of the measure in the measures list
                        var measure = AiDataTransferModels.SpannerApp.SelectedDocument.Measures.FirstOrDefault(m => m.ShortDescription == arg.Measure);
                        if (measure == null)
                        {
                            measure = AiDataTransferModels.SpannerApp.SelectedDocument.Measures.FirstOrDefault(m => string.Equals(m.ShortDescription, arg.Measure, StringComparison.OrdinalIgnoreCase));
                        }
                        if (measure != null)
                        {
                            // Find the index of the outlet in the outlets list
                            int outlet = AiDataTransferModels.SpannerApp.SelectedDocument.Outlets.IndexOf(arg.OutletOrChannel);
                            if (outlet == -1 && AiDataTransferModels.SpannerApp.SelectedDocument.Outlets.Any(o => string.Equals(o, arg.OutletOrChannel, StringComparison.OrdinalIgnoreCase)))
                            {
                                outlet = AiDataTransferModels.SpannerApp.SelectedDocument.Outlets.IndexOf(AiDataTransferModels.SpannerApp.SelectedDocument.Outlets.First(o => string.Equals(o, arg.OutletOrChannel, StringComparison.OrdinalIgnoreCase)));
                            }
                            if (outlet > -1)
                            {
                                // Previous or latest period, and which of the two durations
                                int time2 = String.Equals(arg.PreviousOrLatest, AiDataTransferModels.SpannerApp.SelectedDocument.Previous, System.StringComparison.OrdinalIgnoreCase) || String.Equals(arg.PreviousOrLatest, "previous", System.StringComparison.OrdinalIgnoreCase) ? 0 : 1;
                                // Any duration other than Time1, including one that matches
                                // nothing, selects the second duration.
                                int time1 = arg.WeeksDuration == AiDataTransferModels.SpannerApp.SelectedDocument.Time1 ? 0 : 1;
                                //Get the index in ProductObj.Sales for the required measure, outlet and time - hardcoded to correct shape!
                                int indx = AiDataTransferModels.SpannerApp.SelectedDocument.Measures.Count * (outlet * 4 + time1 * 2 + time2) + measure.index;

                                if (salesIndices != null)
                                {
                                    // The index is recorded whether or not the request has
                                    // filters, so a request with no filters still adds a sales
                                    // column to the output.
                                    salesIndices.Add(indx);
                                }

                                // Now filter product requests
                                if (arg.Filters != null)
                                {
                                    if (indx > -1)
                                    {
                                        // I'm going to apply sales filters!
                                        // Note - they may not be sensible, but AI is allowed to ask for silly filters if it finds them in
                                        // the chat history
                                        foreach (AiDataTransferModels.SalesDataFilter f in arg.Filters)
                                        {
                                            if (!string.IsNullOrEmpty(f.Operator))
                                            {
                                                double d = f.Value;
                                                switch (f.Operator)
                                                {
                                                    case "==":
                                                    case "=":
                                                        // Products whose Sales array is too short for the
                                                        // index are excluded by every comparison. Equality
                                                        // is exact double comparison.
                                                        products = products.Where(pr => (pr.Sales.Length > indx) && pr.Sales[indx] == d);
                                                        break;
                                                    case ">=":
                                                        products = products.Where(pr => (pr.Sales.Length > indx) && pr.Sales[indx] >= d);
                                                        break;
                                                    case "<=":
                                                        products = products.Where(pr => (pr.Sales.Length > indx) && pr.Sales[indx] <= d);
                                                        break;
                                                    case ">":
                                                        products = products.Where(pr => (pr.Sales.Length > indx) && pr.Sales[indx] > d);
                                                        break;
                                                    case "<":
                                                        products = products.Where(pr => (pr.Sales.Length > indx) && pr.Sales[indx] < d);
                                                        break;
                                                    case "<>":
                                                    case "!=":
                                                        products = products.Where(pr => (pr.Sales.Length > indx) && pr.Sales[indx] != d);
                                                        break;
                                                    case "top":
                                                    case "Top":
                                                    case "TOP":
                                                        // Convert.ToInt32 rounds to the nearest integer,
                                                        // with halves going to the even number. A value that
                                                        // rounds to 0 or below applies no filter.
                                                        int top = Convert.ToInt32(d);
                                                        if (top > 0)
                                                        {
                                                            // ToList evaluates all filters stacked so far. A
                                                            // product with a too-short Sales array ranks as 0.
                                                            List<ProductObj> topList = products.OrderByDescending(pr => pr.Sales.Length > indx ? pr.Sales[indx] : 0.0).ToList();
                                                            // The filter applies only when there are more
                                                            // products than the requested number; otherwise
                                                            // every product stays.
                                                            if (topList.Count > d)
                                                            {
                                                                double nthValue = topList[top - 1].Sales[indx];
                                                                // Ties on the nth value are all included; zero sales are never counted as top
                                                                if (nthValue == 0)
                                                                {
                                                                    products = products.Where(pr => (pr.Sales.Length > indx) && pr.Sales[indx] > nthValue);
                                                                }
                                                                else
                                                                {
                                                                    products = products.Where(pr => (pr.Sales.Length > indx) && pr.Sales[indx] >= nthValue);
                                                                }
                                                            }
                                                        }
                                                        break;
                                                    case "bottom":
                                                    case "Bottom":
                                                    case "BOTTOM":
                                                        int bottom = Convert.ToInt32(d);
                                                        if (bottom > 0)
                                                        {
                                                            // This mirrors top but sorts ascending. Ties on the
                                                            // nth value are kept, and zero sales are not
                                                            // excluded, though products with too-short Sales
                                                            // arrays still drop out.
                                                            List<ProductObj> bottomList = products.OrderBy(pr => pr.Sales.Length > indx ? pr.Sales[indx] : 0.0).ToList();
                                                            if (bottomList.Count > d)
                                                            {
                                                                double nthValue = bottomList[Convert.ToInt32(d) - 1].Sales[indx];
                                                                products = products.Where(pr => (pr.Sales.Length > indx) && pr.Sales[indx] <= nthValue);
                                                            }
                                                        }
                                                        break;
                                                    default:
                                                        break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            // The result may still be a deferred query, so the filters run when the caller
            // enumerates it.
            return products;
        }

        /// <summary>
        /// Arguments are deserialized ignoring property-name case. With no document open it returns
        /// an empty string instead of a message.
        /// </summary>
        public static string GetSelectedDocumentProducts(System.Text.Json.JsonElement arguments)
        {
            try
            {
                if (AiDataTransferModels.SpannerApp.SelectedDocument == null) return String.Empty;
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var p = JsonSerializer.Deserialize<AiDataTransferModels.GetSelectedDocumentProductsArgument>(arguments, opts);

                IEnumerable<ProductObj> products = AiDataTransferModels.SpannerApp.SelectedDocument.Products.AsEnumerable();
                List<int> indxs = new List<int>();

                products = FilteredProducts(p.classificationFilters, products);
                products = ApplyPositionFilters(products, p.positionFilter);
                products = ApplyMeasuresOutletsTimesFilter(products, p.measuresOutletsTimes, indxs);

                // Content specified by the request
                var content = string.IsNullOrWhiteSpace(p.Content) ? "data" : p.Content.Trim().ToLowerInvariant();
                if (content == "matches") return ProductMatches(products);
                if (content == "dimensions") return ProductDimensionComparisons(products);
                if (content != "data") return $"Content '{p.Content}' isn't available in this version of Spanner; use Data, Matches or Dimensions.";

                // The sales indices collected by the sales filter are passed with the products,
                // together with the includeDisplayInfo flag.
                return AiDataTransferModels.SpannerApp.SelectedDocument.AiProductsCSV(p.includeDisplayInfo, indxs.ToArray(), products);
            }
            catch (Exception e)
            {
                // Deserialization and filter errors are returned as the reply text instead of
                // being thrown.
                return e.Message;
            }
        }

    }
}
