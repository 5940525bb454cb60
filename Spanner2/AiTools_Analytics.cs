/*
 * Builds a tab-separated analytics table for the open document from a JSON request. It picks
 * planograms by scope and rows by a dimension, which is either a built-in object kind or a product
 * classification heading. Each requested metric is resolved to a property, method or sales column
 * of that dimension's type. Columns are filled row by row, percentage columns are rescaled to
 * shares of their total, and warnings are placed above the header and rows. The column list and
 * the row list are built first and then filled in column order, so each row's values stay aligned
 * with the header.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Spanner2
{
    public static partial class AiTools
    {
        /// <summary>
        /// Always returns text: a refusal message, the report, or the message of any exception
        /// thrown along the way.
        /// </summary>
        public static string GetAnalyticsReport(System.Text.Json.JsonElement arguments)
        {
            try
            {
                if (AiDataTransferModels.SpannerApp.SelectedDocument == null) return "No document open";
                var doc = AiDataTransferModels.SpannerApp.SelectedDocument;

                // Deserialize reportRequest
                var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // The request may arrive wrapped in a "reportRequest" property or as the argument
                // object itself; property names match case-insensitively.
                var reportReqJson = arguments.TryGetProperty("reportRequest", out var r) ? r : arguments;
                var reportRequest = System.Text.Json.JsonSerializer.Deserialize<AiDataTransferModels.AnalyticsReportRequest>(reportReqJson, options);
                // Only a missing request or blank dimension is refused here; metrics are checked
                // after the dimension is resolved.
                if (reportRequest == null || string.IsNullOrWhiteSpace(reportRequest.Dimension)) return "Invalid json specified";

                List<PlanogramObj>? planList = null;
                // Scope precedence: an "Any" entry (any case) takes every planogram, else a
                // "Selected" entry takes the selected one, else entries are matched as text
                // against each planogram id.
                if (reportRequest.PlanogramScope != null)
                {
                    if (reportRequest.PlanogramScope.Any(item => item.ToUpperInvariant() == "ANY"))
                    {
                        planList = doc.Planograms.ToList();
                    }
                    else if (reportRequest.PlanogramScope.Any(item => item.ToUpperInvariant() == "SELECTED"))
                    {
                        // With "Selected" but nothing selected, planList stays null and becomes
                        // empty below.
                        if (doc.SelectedPlanogram != null) planList = new List<PlanogramObj> { doc.SelectedPlanogram };
                    }
                    else
                    {
                        planList = doc.Planograms.Where(item => reportRequest.PlanogramScope.Contains(item.id.ToString())).ToList();
                    }
                }
                else
                {
                    // No scope at all means the selected planogram only.
                    if (doc.SelectedPlanogram != null) planList = new List<PlanogramObj> { doc.SelectedPlanogram };
                }
                if (planList == null) planList = new List<PlanogramObj>();
                // Planogram scope IDs that do not resolve to any planogram in the document, so the report
                // can tell the caller why a planogram (or all of them) is missing.
                var missingPlanograms = reportRequest.PlanogramScope == null ? new List<string>() : reportRequest.PlanogramScope
                    .Where(item => item.ToUpperInvariant() != "ANY" && item.ToUpperInvariant() != "SELECTED" && (!int.TryParse(item, out var pid) || !doc.Planograms.Any(planogram => planogram.id == pid)))
                    .ToList();
                // An empty planogram set ends the report, naming unresolved IDs and the document's
                // actual IDs where some were given, otherwise explaining how to pass a scope.
                if (planList.Count == 0)
                {
                    if (missingPlanograms.Count > 0)
                    {
                        return $"No planograms in the report: {string.Join(", ", missingPlanograms)} not found in document D{doc.id} " +
                               $"(planogram IDs: {string.Join(", ", doc.Planograms.Select(planogram => planogram.id.ToString()))}).";
                    }
                    return "No planograms in the report: the document has no selected planogram; pass planogram IDs or 'Any' in planogramScope.";
                }
                // Products are narrowed by the request's product scope; only positions of these
                // products on the chosen planograms feed the position, product and classification
                // rows.
                var filteredProducts = FilteredProducts(reportRequest.ProductScope, doc.Products);
                // Positions on the fittings of the chosen planograms that belong to one of the filtered products.
                var positions =
                    (from position in planList.SelectMany(planogram => planogram.Fittings).SelectMany(fitting => fitting.Positions)
                        join mrhs in filteredProducts.SelectMany(product => product.GetPositions())
                            on position equals mrhs into matched
                        select new { position, hasMatch = matched.Any() } into joined
                        where joined.hasMatch
                        select joined.position);

                System.Type? dimensionType = null;
                var indx = -1;
                // Built-in dimensions match only the listed spellings; any other text is looked up
                // as a classification heading, exact match first, then the first case-insensitive
                // match, and rows then group products. E.g. "brand" with heading "Brand" at index
                // 2 gives indx 2.
                switch (reportRequest.Dimension)
                {
                    case "Planogram":
                    case "planogram":
                    case "Planograms":
                    case "planograms":
                        dimensionType = typeof(PlanogramObj);
                        break;
                    case "Bays":
                    case "bays":
                    case "Bay":
                    case "bay":
                        dimensionType = typeof(BayObj);
                        break;
                    case "Fitting":
                    case "fitting":
                    case "Fittings":
                    case "fittings":
                        dimensionType = typeof(FittingObj);
                        break;
                    case "Positions":
                    case "positions":
                    case "Position":
                    case "position":
                        dimensionType = typeof(PositionObj);
                        break;
                    case "Product":
                    case "product":
                    case "Products":
                    case "products":
                        dimensionType = typeof(ProductObj);
                        break;
                    case "PointOfSale":
                    case "Point Of Sale":
                    case "Point of Sale":
                    case "point of sale":
                    case "Points of Sale":
                    case "points of sale":
                        dimensionType = typeof(PointOfSaleObj);
                        break;
                    default:
                        indx = doc.ClassificationHeadings.IndexOf(reportRequest.Dimension);
                        if (indx < 0 && doc.ClassificationHeadings.Any(item => string.Equals(item, reportRequest.Dimension, StringComparison.OrdinalIgnoreCase)))
                        {
                            indx = doc.ClassificationHeadings.IndexOf(doc.ClassificationHeadings.First(item => string.Equals(item, reportRequest.Dimension, StringComparison.OrdinalIgnoreCase)));
                        }
                        if (indx >= 0)
                        {
                            dimensionType = typeof(ProductObj);
                        }
                        break;
                }
                // Reached when the text is neither a built-in name nor any heading.
                if (dimensionType == null) return "Invalid dimension specified";
                var invalidMetrics = new List<string>();
                // One entry per report column: header, the property or method read from each row
                // object, a sales index (negative when unused), a multiplier for numeric values,
                // and whether the column becomes percentages.
                var output = new List<(string Header, System.Reflection.PropertyInfo? Property, System.Reflection.MethodInfo? Method, int SaleIndex, double Factor, bool IsPercentage)>();
                if (reportRequest.Metrics != null)
                {
                    for (var i = 0; i < reportRequest.Metrics.Count; i++)
                    {
                        var resultString = reportRequest.Metrics[i];
                        if (string.IsNullOrWhiteSpace(resultString.MetricName)) continue;
                        // A metric counts as unrecognised only when it resolves to no property, no
                        // method and no sales index; it is then listed in a warning line instead
                        // of failing the report.
                        var info = ReportPropertyOrMethod(dimensionType, resultString.MetricName);
                        if (info.Property == null && info.Method == null && info.SaleIndex < 0)
                        {
                            invalidMetrics.Add(resultString.MetricName);
                            continue;
                        }
                        // "Percentage" in any case, or "%", after trimming, marks the column; its
                        // header gets a " %" suffix.
                        var isPercentage = string.Equals(resultString.OutputFormat?.Trim(), "Percentage", StringComparison.OrdinalIgnoreCase) || resultString.OutputFormat?.Trim() == "%";
                        var header = isPercentage ? info.Header + " %" : info.Header;
                        output.Add((header, info.Property, info.Method, info.SaleIndex, info.Factor, isPercentage));
                    }
                }
                // Reached when no metrics were given or every one was blank or unrecognised.
                if (output.Count == 0) return "No valid metrics specified";
                // The first header is the dimension text exactly as requested, above the row
                // titles.
                var headings = new List<string> { reportRequest.Dimension };

                List<(List<object?> Objects, string Title, List<object?> Values)> rowsData;
                // Every method metric is invoked with the chosen planogram list as its one
                // argument.
                var invokeArgs = new object[] { planList };
                // Each row holds the objects it aggregates, a title for the first column, and a
                // value list filled below in column order.
                switch (reportRequest.Dimension)
                {
                    case "Planogram":
                    case "planogram":
                    case "Planograms":
                    case "planograms":
                        rowsData = planList.Select(plan => (new List<object?> { plan }, plan.Name, new List<object?>())).ToList();
                        // An identifying leading column is added only when no sales metric was
                        // requested; its property is set, so the property branch fills it and its
                        // sales index is not read.
                        if (!output.Any(item => item.SaleIndex >= 0)) output.Insert(0, ("Name", typeof(PlanogramObj).GetProperty("Name"), null, 0, 1, false));
                        break;
                    case "Bays":
                    case "bays":
                    case "Bay":
                    case "bay":
                        rowsData = planList.SelectMany(item => item.Bays).Select(bay => (new List<object?> { bay }, bay.Name, new List<object?>())).ToList();
                        if (!output.Any(item => item.SaleIndex >= 0)) output.Insert(0, ("PlanogramID", typeof(BayObj).GetProperty("PlanogramID"), null, 0, 1, false));
                        break;
                    case "Fitting":
                    case "fitting":
                    case "Fittings":
                    case "fittings":
                        rowsData = planList.SelectMany(item => item.Fittings).Select(fitting => (new List<object?> { fitting }, fitting.Name, new List<object?>())).ToList();
                        if (!output.Any(item => item.SaleIndex >= 0)) output.Insert(0, ("PlanogramID", typeof(FittingObj).GetProperty("PlanogramID"), null, 0, 1, false));
                        break;
                    case "Positions":
                    case "positions":
                    case "Position":
                    case "position":
                        // Position rows have empty titles; the positions query is evaluated here,
                        // at use.
                        rowsData = positions.Select(item => (new List<object?> { item }, "", new List<object?>())).ToList();
                        if (!output.Any(item => item.SaleIndex >= 0)) output.Insert(0, ("FittingID", typeof(PositionObj).GetProperty("FittingID"), null, 0, 1, false));
                        if (!output.Any(item => item.SaleIndex >= 0)) output.Insert(0, ("ProductID", typeof(PositionObj).GetProperty("ProductID"), null, 0, 1, false));
                        break;
                    case "Product":
                    case "product":
                    case "Products":
                    case "products":
                        rowsData = new List<(List<object?> Objects, string Title, List<object?> Values)>();
                        // One row per distinct product among the matched positions, in order of
                        // first appearance.
                        positions.GroupBy(positionObj => positionObj.Product).Select(item => item.Key).ToList().ForEach(product => rowsData.Add((new List<object?> { product }, product.Name, new List<object?>())));
                        if (!output.Any(item => item.SaleIndex >= 0)) output.Insert(0, ("Name", typeof(ProductObj).GetProperty("Name"), null, 0, 1, false));
                        break;
                    case "PointOfSale":
                    case "Point Of Sale":
                    case "Point of Sale":
                    case "point of sale":
                    case "Points of Sale":
                    case "points of sale":
                        // Points of sale get no added identifying column.
                        rowsData = planList.SelectMany(item => item.PointsOfSale).Select(pos => (new List<object?> { pos }, pos.Name, new List<object?>())).ToList();
                        break;
                    default:
                        // Distinct products are grouped by their value of the chosen heading, so
                        // one row can hold many products: numeric metrics sum over them, text
                        // metrics read only the first.
                        rowsData = positions.GroupBy(item => item.Product).Select(item => item.Key).ToList()
                            .GroupBy(product => GroupingBy(indx, product)).Select(group => (group.Cast<object?>().ToList(), group.Key, new List<object?>())).ToList();
                        break;
                }
                // Columns are filled in the order of output, so position col in every row's values
                // matches output[col], which the percentage pass relies on.
                foreach (var (_, property, method, saleIndex, factor, _) in output)
                {
                    if (property != null)
                    {
                        foreach (var rowData in rowsData)
                        {
                            // Text properties read only the row's first object; a null or
                            // non-string result becomes an empty cell.
                            if (property.PropertyType.Name == "String")
                            {
                                if (rowData.Objects.Any())
                                {
                                    var val = property.GetValue(rowData.Objects[0]);
                                    if (val is string) rowData.Values.Add(val);
                                    else rowData.Values.Add(string.Empty);
                                }
                                else rowData.Values.Add(string.Empty);
                            }
                            else
                            {
                                if (rowData.Objects.Any())
                                {
                                    var addToTotal = 0.0;
                                    foreach (var rowObject in rowData.Objects)
                                    {
                                        var val = property.GetValue(rowObject);
                                        // Numbers are summed times the factor; a bool adds 1 or 0
                                        // without the factor; other types add nothing. E.g. values
                                        // 3 and 5 with factor 0.5 give 4. A non-finite total
                                        // prints as "-".
                                        if (val is int valAsInt) addToTotal += valAsInt * factor;
                                        else if (val is long valAsLong) addToTotal += valAsLong * factor;
                                        else if (val is double valAsDouble) addToTotal += valAsDouble * factor;
                                        else if (val is bool valAsBool) addToTotal += valAsBool ? 1 : 0;
                                    }
                                    rowData.Values.Add(double.IsFinite(addToTotal) ? addToTotal : "-");
                                }
                                else rowData.Values.Add(string.Empty);
                            }
                        }
                    }
                    else if (method != null)
                    {
                        foreach (var rowData in rowsData)
                        {
                            if (method.ReturnType.Name == "String")
                            {
                                if (rowData.Objects.Any())
                                {
                                    var val = method.Invoke(rowData.Objects[0], invokeArgs);
                                    if (val is string) rowData.Values.Add(val);
                                    else rowData.Values.Add(string.Empty);
                                }
                                else rowData.Values.Add(string.Empty);
                            }
                            else
                            {
                                // Unlike the property branch, a row with no objects gets 0 here
                                // rather than an empty cell.
                                var addToTotal = 0.0;
                                foreach (var rowObject in rowData.Objects)
                                {
                                    // Called once per object in the row, each time with the same
                                    // planogram list.
                                    var val = method.Invoke(rowObject, invokeArgs);
                                    if (val is int valAsInt) addToTotal += valAsInt * factor;
                                    else if (val is long valAsLong) addToTotal += valAsLong * factor;
                                    else if (val is double valAsDouble) addToTotal += valAsDouble * factor;
                                    else if (val is bool valAsBool) addToTotal += valAsBool ? 1 : 0;
                                }
                                rowData.Values.Add(double.IsFinite(addToTotal) ? addToTotal : "-");
                            }
                        }
                    }
                    else if (saleIndex >= 0)
                    {
                        foreach (var rowData in rowsData)
                        {
                            var addToTotal = 0.0;
                            foreach (var rowObject in rowData.Objects)
                            {
                                // The product comes from the row object itself or from a
                                // position's product; sales entries past the end of the array are
                                // skipped and no factor is applied. E.g. two products with sales
                                // 10 and 15 at the index give 25.
                                var rowProduct = rowObject as ProductObj; if (rowObject is not ProductObj) rowProduct = (rowObject as PositionObj)?.Product;
                                if (rowProduct != null && rowProduct.Sales.Length > saleIndex)
                                {
                                    addToTotal += rowProduct.Sales[saleIndex];
                                }
                            }
                            rowData.Values.Add(addToTotal);
                        }
                    }
                    else
                    {
                        // Keeps each row's value count equal to the column count.
                        foreach (var rowData in rowsData)
                        {
                            rowData.Values.Add(string.Empty);
                        }
                    }
                }

                for (var col = 0; col < output.Count; col++)
                {
                    if (output[col].IsPercentage)
                    {
                        // Each cell becomes its share of the column total; text such as "-" or
                        // empty counts as 0. E.g. 20 and 30 give 40 and 60. A zero total sets
                        // every cell to 0 rather than dividing by zero.
                        var total = rowsData.Sum(item => ReportNumericValue(item.Values[col]));
                        if (total == 0) rowsData.ForEach(item => item.Values[col] = 0.0);
                        else rowsData.ForEach(item => item.Values[col] = ReportNumericValue(item.Values[col]) * 100 / total);
                    }
                }

                var lines = new List<string>();
                // Warnings come before the header so the caller sees why metrics or planograms are
                // absent.
                if (invalidMetrics.Count > 0) lines.Add("Unrecognised metrics: " + string.Join(", ", invalidMetrics));
                if (missingPlanograms.Count > 0) lines.Add("Planograms not found, so not in the report: " + string.Join(", ", missingPlanograms));
                // Header line: dimension name, then one header per column, tab-separated.
                lines.Add(string.Join("\t", headings.Concat(output.Select(item => item.Header))));
                foreach (var rowData in rowsData)
                {
                    // Cells are formatted with the current culture through string interpolation.
                    lines.Add(rowData.Title + "\t" + string.Join("\t", rowData.Values.Select(item => $"{item}")));
                }

                // Lines are joined with a bare newline.
                return string.Join("\n", lines);
            }
            catch (Exception exception)
            {
                // Exceptions are not rethrown; the caller receives the message as the result.
                return exception.Message;
            }
        }
        /// <summary>The row a product falls in for a classification dimension: its value of the heading at indx, empty where it has none.</summary>
        private static string GroupingBy(int indx, ProductObj product) => product == null ? string.Empty : ClassValue(product, indx);

        /// <summary>A report cell as a number: numbers as they are, number text read with the invariant culture, anything else 0.</summary>
        private static double ReportNumericValue(object? value) => value switch
        {
            null => 0d,
            double d => double.IsFinite(d) ? d : 0d,
            string s => double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed) ? parsed : 0d,
            IConvertible c => Convert.ToDouble(c, System.Globalization.CultureInfo.InvariantCulture),
            _ => 0d
        };
    }
}
