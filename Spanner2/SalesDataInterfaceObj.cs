/*
 * Turns the imported products, their matches to document products and the CustomCommands rows into
 * one undoable sales import step on the selected document. Each CustomCommands row is read as a
 * command name in String1 with arguments in String2 and String3. UpdateData first fills the
 * measureScaling, timeScaling and measureTimeScaling tables, widens and filters the match list,
 * builds per-outlet aggregations and compiles calculation commands, all held in fields. Only then
 * does it build the lists that StructuredMatchSales and StructuredMatchProperties return. The
 * finished DoingObj goes to AddAndDo, and "post:" period commands, an optional write-back to
 * product libraries and any "auto_" commands follow in that order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using static SkiaSharp.HarfBuzz.SKShaper;

namespace Spanner2
{
    public partial class SalesDataInterfaceObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Rebuilds every scaling table, aggregation list and compiled calculation from scratch on
        /// each call, so nothing from an earlier import is kept in these fields. The steps run in a
        /// fixed order. The tables and compiled calculations are stored before the DoingObj is
        /// built, because its reference lists are produced while they are in place. The library
        /// write-back reads referenceObject4 from that DoingObj, so it must come after the DoingObj
        /// is built.
        /// </summary>
        public void UpdateData()
        {
            // With no selected document the method does nothing and leaves every field as it was.
            if (MainWindow.SharedApp.SelectedDocument != null)
            {
                var doc = MainWindow.SharedApp.SelectedDocument;

                // measure scaling
                measureScaling = Enumerable.Repeat(1.0, doc.Measures.Count).ToList();
                // One factor per measure, defaulting to 1.0. Rows named measureScaling give a
                // measure in String2 and the factor in String3, and rows with an empty String3 are
                // skipped. For example, with five measures, String2 "2" and String3 "1.5" set
                // measureScaling[2] to 1.5. A later row for the same measure overwrites an earlier
                // one.
                foreach (var custCmd in CustomCommands.Where(lq => lq.String1 == "measureScaling" && !string.IsNullOrEmpty(lq.String3)))
                {
                    int am = -1;
                    // A caption match wins over reading String2 as an index, so a measure
                    // captioned "3" is chosen by its caption even when index 3 names another
                    // measure.
                    if (doc.Measures.Any(k => k.Caption == custCmd.String2))
                    {
                        am = doc.Measures.IndexOf(doc.Measures.First(k => k.Caption == custCmd.String2));
                    }
                    else
                    {
                        // TryParse sets am to 0 when it fails, so am is reset to -1; otherwise a
                        // bad String2 would scale the first measure.
                        if (!int.TryParse(custCmd.String2, out am))
                        {
                            am = -1;
                        }
                    }
                    // The range check drops negative or too-large indexes. The factor is parsed
                    // with the invariant culture, so "1.5" reads the same on every locale, and an
                    // unparsable factor leaves the default 1.0.
                    if (am > -1 && am < doc.Measures.Count && double.TryParse(custCmd.String3, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double scale))
                    {
                        measureScaling[am] = scale;
                    }
                }

                // time scaling
                timeScaling = Enumerable.Repeat(1.0, 4).ToList();
                // timeScaling has four slots: 0 and 1 for Time 1 previous and latest, 2 and 3 for
                // Time 2 previous and latest, as the single-slot keys below show. Rows named
                // timeScaling or timeInterval both feed it. Group keys set two slots at once and
                // rows apply in order, so "Time1" with 2 followed by "1L" with 3 leaves slot 0 at
                // 2 and slot 1 at 3.
                foreach (var custCmd in CustomCommands.Where(lq => (lq.String1 == "timeScaling" || lq.String1 == "timeInterval") && !string.IsNullOrEmpty(lq.String3)))
                {
                    if (double.TryParse(custCmd.String3, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double timeFactor))
                    {
                        // A String2 that matches no case changes nothing, and the row is passed
                        // over.
                        switch (custCmd.String2)
                        {
                            case "Time1": case "time1": case "Time 1": case "time 1": case "2":
                                {
                                    timeScaling[0] = timeFactor;
                                    timeScaling[1] = timeFactor;
                                }
                                break;
                            case "Time2": case "time2": case "Time 2": case "time 2":
                                {
                                    timeScaling[2] = timeFactor;
                                    timeScaling[3] = timeFactor;
                                }
                                break;
                            case "latest": case "Latest": case "TY": case "ty":
                                {
                                    timeScaling[1] = timeFactor;
                                    timeScaling[3] = timeFactor;
                                }
                                break;
                            case "LY": case "ly": case "ya": case "YA": case "previous": case "Previous":
                                {
                                    timeScaling[0] = timeFactor;
                                    timeScaling[2] = timeFactor;
                                }
                                break;
                            case "1L": case "Time 1 Latest":
                                {
                                    timeScaling[1] = timeFactor;
                                }
                                break;
                            case "1P": case "Time 1 Previous":
                                {
                                    timeScaling[0] = timeFactor;
                                }
                                break;
                            case "2L": case "Time 2 Latest":
                                {
                                    timeScaling[3] = timeFactor;
                                }
                                break;
                            case "2P": case "Time 2 Previous":
                                {
                                    timeScaling[2] = timeFactor;
                                }
                                break;
                        }
                    }
                }

                // measure timeScaling
                measureTimeScaling = Enumerable.Range(0, doc.Measures.Count).Select(m => Enumerable.Repeat(1.0, 4).ToList()).ToList();
                // One four-slot list per measure, all starting at 1.0. String2 must be a caption
                // and a period code split by one space, such as "Sales 2TY"; with String3 "0.9"
                // that row sets slot 3 of that measure to 0.9. A caption that contains a space
                // splits into more than two parts, and its row is ignored.
                foreach (var custCmd in CustomCommands.Where(lq => lq.String1 == "measureTimeScaling" && !string.IsNullOrEmpty(lq.String2) && !string.IsNullOrEmpty(lq.String3)))
                {
                    var measureTime = custCmd.String2.Split(" ");
                    if (measureTime.Length == 2)
                    {
                        var measure = doc.Measures.FirstOrDefault(k => k.Caption == measureTime[0]);
                        if (measure != null)
                        {
                            // message is the measure's position and serves as the first index into
                            // measureTimeScaling.
                            int message = doc.Measures.IndexOf(measure);
                            int timeIndex = -1;
                            // Period codes follow the timeScaling slot order: LY or Prev picks the
                            // previous slot and TY or Lat the latest, for Time 1 or Time 2. An
                            // unknown code leaves timeIndex at -1, and the row is skipped.
                            switch (measureTime[1])
                            {
                                case "1LY": case "1ly": case "Time1LY": case "time1LY": case "time1ly": case "Time1ly": case "1Prev": case "1prev":
                                    timeIndex = 0;
                                    break;
                                case "1TY": case "1ty": case "Time1TY": case "time1TY": case "time1ty": case "Time1ty": case "1Lat": case "1lat":
                                    timeIndex = 1;
                                    break;
                                case "2LY": case "2ly": case "Time2LY": case "time2LY": case "time2ly": case "Time2ly": case "2Prev": case "2prev":
                                    timeIndex = 2;
                                    break;
                                case "2TY": case "2ty": case "Time2TY": case "time2TY": case "time2ty": case "Time2ty": case "2Lat": case "2lat":
                                    timeIndex = 3;
                                    break;
                            }
                            if (timeIndex > -1 && double.TryParse(custCmd.String3, NumberStyles.Any, CultureInfo.InvariantCulture, out double scale))
                            {
                                measureTimeScaling[message][timeIndex] = scale;
                            }
                        }
                    }
                }

                // import matches
                List<MatchObj> initialMatches = matches.Where(k => k != null && k.ImportProduct != null && k.ReferenceProduct != null).ToList();
                // additionalMatches stays null unless unmatched products are added, and later
                // steps test for null to tell whether that branch ran.
                List<MatchObj> additionalMatches = null;
                // Unmatched imported products are all added, or those the window's "Add imported products" marks AddMe.
                bool addAllUnMatched = addUnMatched || (automationParameters != null && automationParameters.Any(x => !string.IsNullOrEmpty(x) && x.ToLower().StartsWith("addunmatched")));
                if (addAllUnMatched || ImportedProducts.Any(ip => ip.AddMe))
                {
                    // GroupJoin pairs each imported product with the matches whose ImportProduct
                    // is that product, and those with none are unmatched. Each unmatched product
                    // that qualifies becomes a new MatchObj tied to doc.DefaultProduct.
                    additionalMatches = ImportedProducts.GroupJoin(matches, x => x, y => y.ImportProduct, (a, b) => new { outer = a, inner = b }).Where(x2 => (x2.inner == null || x2.inner.Count() == 0) && (addAllUnMatched || x2.outer.AddMe)).Select(x3 => new MatchObj(x3.outer, doc.DefaultProduct, 1, AddUnMatchedOperator.MatchAnyAndAll)).ToList();
                    // Rows whose String1 starts with "addUnMatchedLq" filter the new matches.
                    // String2 holds measure caption, outlet, duration and year joined by
                    // underscores, such as "Sales_*_2_TY". String3 holds space-separated
                    // comparisons that must all hold. The length test before Substring keeps
                    // shorter names from throwing.
                    foreach (var custCmd in CustomCommands.Where(lq => lq.String1 != null && lq.String1.Length > 13 && lq.String1.Substring(0, 14) == "addUnMatchedLq" && !string.IsNullOrEmpty(lq.String2) && !string.IsNullOrEmpty(lq.String3)))
                    {
                        var parts = custCmd.String2.Split("_");
                        // A row with the wrong part count or an unknown caption is ignored whole.
                        // So is a row whose duration is not *, 1 or 2, or whose year is not *, TY
                        // or YA.
                        if (parts.Length == 4 && doc.Measures.Any(m => m.Caption == parts[0]) && (parts[2] == "*" || parts[2] == "1" || parts[2] == "2") && (parts[3] == "*" || parts[3] == "TY" || parts[3] == "YA"))
                        {
                            int outputMeasureIndex = doc.Measures.IndexOf(doc.Measures.First(m => m.Caption == parts[0]));
                            // outputTimes narrows the four period slots. Duration 1 keeps 0 and 1,
                            // duration 2 keeps 2 and 3, TY drops the previous slots and YA drops
                            // the latest ones. For example, "2" and "TY" go from {0,1,2,3} to
                            // {2,3} to {3}. Every path leaves at least one slot, and only
                            // outputTimes[0] is tested below, so "*" and "*" test slot 0.
                            List<int> outputTimes = new List<int>() { 0, 1, 2, 3 };
                            if (parts[2] == "1")
                            {
                                outputTimes.Remove(2);
                                outputTimes.Remove(3);
                            }
                            else if (parts[2] == "2")
                            {
                                outputTimes.Remove(0);
                                outputTimes.Remove(1);
                            }
                            if (parts[3] == "TY")
                            {
                                if (outputTimes.Contains(0)) { outputTimes.Remove(0); }
                                if (outputTimes.Contains(2)) { outputTimes.Remove(2); }
                            }
                            else if (parts[3] == "YA")
                            {
                                if (outputTimes.Contains(1)) { outputTimes.Remove(1); }
                                if (outputTimes.Contains(3)) { outputTimes.Remove(3); }
                            }
                            List<int> filterOutletIndices = new List<int>();
                            if (parts[1] == "*")
                            {
                                filterOutletIndices.AddRange(additionalMatches.SelectMany(x => x.Patterns).Select(x => x.Item1).Distinct());
                            }
                            else if (parts[1] == "OU")
                            {
                                if (doc.SelectedPlanogram != null) { filterOutletIndices.Add(doc.SelectedPlanogram.SelectedOutletIndex); }
                            }
                            else if (parts[1] == "CH")
                            {
                                if (doc.SelectedPlanogram != null) { filterOutletIndices.Add(doc.SelectedPlanogram.SelectedChannelIndex); }
                            }
                            else if (parts[1] == "OUCH")
                            {
                                if (doc.SelectedPlanogram != null) { filterOutletIndices.Add(doc.SelectedPlanogram.SelectedOutletIndex); }
                                if (doc.SelectedPlanogram != null) { filterOutletIndices.Add(doc.SelectedPlanogram.SelectedChannelIndex); }
                            }
                            else if (parts[1].All(char.IsDigit))
                            {
                                if (int.TryParse(parts[1], out int defaultIndex))
                                {
                                    filterOutletIndices.Add(defaultIndex);
                                }
                            }
                            else
                            {
                                filterOutletIndices.Add(doc.Outlets.IndexOf(parts[1]));
                            }
                            // Each comparison narrows additionalMatches further. So ">=10 <100"
                            // keeps matches that have a pattern for this measure and slot whose
                            // value lies in that range. The number is taken by keeping only
                            // digits, dots and minus signs, so ">=10" gives 10. A token with no
                            // number fails TryParse and is skipped, and so is a token that starts
                            // with no known operator.
                            var comparisons = custCmd.String3.Split(" ");
                            foreach (var comparison in comparisons)
                            {
                                double criteriaValue;
                                if (double.TryParse(new string(comparison.Where(x => char.IsDigit(x) || x == '.' || x == '-').ToArray()), NumberStyles.Any, CultureInfo.InvariantCulture, out criteriaValue))
                                {
                                    // ">=" and "<=" are tested before ">" and "<" because
                                    // StartsWith(">") is also true for ">=". Reversing that order
                                    // would treat every ">=" token as a strict ">".
                                    if (comparison.StartsWith("="))
                                    {
                                        additionalMatches = additionalMatches.Where(k => k.Patterns.Any(kq => kq.Item1 == outputMeasureIndex && kq.Item2 == outputTimes[0] && kq.Item4 == criteriaValue)).ToList();
                                    }
                                    else if (comparison.StartsWith(">="))
                                    {
                                        additionalMatches = additionalMatches.Where(k => k.Patterns.Any(kq => kq.Item1 == outputMeasureIndex && kq.Item2 == outputTimes[0] && kq.Item4 >= criteriaValue)).ToList();
                                    }
                                    else if (comparison.StartsWith("<="))
                                    {
                                        additionalMatches = additionalMatches.Where(k => k.Patterns.Any(kq => kq.Item1 == outputMeasureIndex && kq.Item2 == outputTimes[0] && kq.Item4 <= criteriaValue)).ToList();
                                    }
                                    else if (comparison.StartsWith(">"))
                                    {
                                        additionalMatches = additionalMatches.Where(k => k.Patterns.Any(kq => kq.Item1 == outputMeasureIndex && kq.Item2 == outputTimes[0] && kq.Item4 > criteriaValue)).ToList();
                                    }
                                    else if (comparison.StartsWith("<"))
                                    {
                                        additionalMatches = additionalMatches.Where(k => k.Patterns.Any(kq => kq.Item1 == outputMeasureIndex && kq.Item2 == outputTimes[0] && kq.Item4 < criteriaValue)).ToList();
                                    }
                                }
                            }
                        }
                    }
                    // The filtered unmatched matches join the real ones, and from here on both are
                    // treated alike.
                    initialMatches.AddRange(additionalMatches);
                }

                // Rows whose String1 starts with "salesImportCal" carry a formula in String3. They
                // are kept in importCalculateCommands for both the aggregation pass and the
                // compiling pass below.
                importCalculateCommands = CustomCommands.Where(u => u.String1 != null && u.String1.Length > 13 && u.String1.Substring(0, 14) == "salesImportCal" && !string.IsNullOrEmpty(u.String3)).ToList();
                productAggregations = new List<Tuple<string, List<double>>>();
                foreach (var command in importCalculateCommands)
                {
                    // Splitting on + - * / ( ) leaves the operands. Those that begin with sum,
                    // max, min, ave or count followed by a measure code ask for an aggregate
                    // across all imported products; for example, "sumSLS/countSLS" yields "sumSLS"
                    // and "countSLS". A minus sign inside a measure code also splits it.
                    Regex splitter = new Regex(@"[\+\-\*/\(\)]");
                    string[] importedMeasures = splitter.Split(command.String3);
                    var validAggregationFunctions = new List<string> { "sum", "max", "min", "ave", "count" };
                    foreach (var part in importedMeasures.Select(im => im.Trim()).Distinct())
                    {
                        var validAggregationFunction = validAggregationFunctions.FirstOrDefault(lq => part.StartsWith(lq));
                        // No aggregates are built when importOutletsIndices is empty, since Max
                        // below would throw on an empty list.
                        if (validAggregationFunction != null && importOutletsIndices.Count > 0)
                        {
                            var measureCode = part.Substring(validAggregationFunction.Length);
                            // There is one slot per outlet and period, at slot = outlet * 4 +
                            // time. For example, with outlet indices up to 2 there are 12 slots,
                            // and outlet 2, time 3 lands in slot 11.
                            var totalGroups = importOutletsIndices.Max() * 4 + 4;
                            // Only operand codes that name a document measure are aggregated;
                            // others are left to the compiled calculation.
                            if (doc.Measures.Any(k => k.MeasureCode == measureCode) && !productAggregations.Any(k => k.Item1 == measureCode))
                            {
                                int aggregateMeasureIndex = doc.Measures.IndexOf(doc.Measures.First(k => k.MeasureCode == measureCode));
                                var newAggregationTuple = new Tuple<string, List<double>>(part, Enumerable.Repeat(0.0, totalGroups).ToList());
                                // For each imported product, the metrics of this measure are
                                // picked by position, four per measure, so measure 2 takes metrics
                                // 8 to 11. They are keyed by the outlet and time of their first
                                // importOutletTimes entry, as "outlet time". Only values with
                                // StoreSales set are kept, and all products' values are then
                                // pooled under each key.
                                var groupedActiveValues = ImportedProducts.SelectMany(introduced =>
                                {
                                    return introduced.Metrics.Where((m, im) => aggregateMeasureIndex == (im / 4)).GroupBy(k => k.importOutletTimes[0].Item2 + " " + k.importOutletTimes[0].Item3).ToList().SelectMany(metr =>
                                    {
                                        return metr.Where(k2 => k2.StoreSales.HasValue).Select(k2 => new { id = metr.Key, val = k2.StoreSales.Value });
                                    });
                                }).GroupBy(k => k.id).Select(k => new { id = k.Key, vals = k.Select(y => y.val).ToList() }).ToList();
                                foreach (var groupActive in groupedActiveValues)
                                {
                                    // The key is split back into outlet and time indexes. Slots
                                    // whose key never appears stay at 0.0.
                                    var outletAndTimeIndices = groupActive.id.Split(" ").Select(int.Parse).ToList();
                                    var outletIndex = outletAndTimeIndices[0];
                                    var timeIndex = outletAndTimeIndices[1];
                                    var groupingIndex = outletIndex * 4 + timeIndex;
                                    // count counts the products with a StoreSales value in that
                                    // slot, not all products.
                                    switch (validAggregationFunction)
                                    {
                                        case "sum":
                                            newAggregationTuple.Item2[groupingIndex] = groupActive.vals.Sum();
                                            break;
                                        case "max":
                                            newAggregationTuple.Item2[groupingIndex] = groupActive.vals.Max();
                                            break;
                                        case "min":
                                            newAggregationTuple.Item2[groupingIndex] = groupActive.vals.Min();
                                            break;
                                        case "ave":
                                            newAggregationTuple.Item2[groupingIndex] = groupActive.vals.Average();
                                            break;
                                        case "count":
                                            newAggregationTuple.Item2[groupingIndex] = groupActive.vals.Count();
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                // Aggregates are listed in the order their operands are first
                                // seen.
                                productAggregations.Add(newAggregationTuple);
                            }
                        }
                    }
                }

                // Each formula is compiled against the document with String2 as a further
                // argument, and sdi is set before Compile runs. Formulas that are not Valid or
                // that fail to compile are dropped without notice.
                compiledSalesImportCalculations = new List<SalesImportCalcObj>();
                foreach (var command in importCalculateCommands)
                {
                    var salesImportCalculation = new SalesImportCalcObj(command.String3) { sdi = this };
                    if (salesImportCalculation.Valid && salesImportCalculation.Compile(doc, command.String2))
                    {
                        compiledSalesImportCalculations.Add(salesImportCalculation);
                    }
                }

                // The whole import is one DoingObj, so it is undone and redone as a unit. index1
                // and index2 hold measures × outlets × 4, without and with the added outlets; for
                // example, 5 measures, 3 outlets and 1 added outlet give 60 and 80.
                // referenceObject2 and referenceObject3 gather the sales and property entries of
                // every match, and referenceObject4 pairs each reference product with its imported
                // UPC.
                var doing = new DoingObj(doc)
                {
                    doingAction = "Sales Data Import",
                    doingReference = update,
                    index1 = doc.Measures.Count * doc.Outlets.Count * 4,
                    index2 = doc.Measures.Count * (doc.Outlets.Count + addedOutlets.Count) * 4,
                    referenceObject1 = addedOutlets.ToList(),
                    referenceObject2 = initialMatches.SelectMany(x9 => StructuredMatchSales(x9)).ToList(),
                    referenceObject3 = initialMatches.SelectMany(x9 => StructuredMatchProperties(x9)).ToList(),
                    referenceObject4 = initialMatches.Where(x4 => x4 != null && x4.ImportProduct != null && x4.ReferenceProduct != null).Select(x5 => new Tuple<ProductObj, string>(x5.ReferenceProduct, x5.ImportProduct.UPC)).ToList()
                };
                // With a productPatterns row, the sales list is emptied in place, so the step
                // carries no sales entries, though the list object stays in referenceObject2. If
                // the cast fails, nothing is cleared.
                if (CustomCommands.Any(p => p.String1 == "productPatterns"))
                {
                    var referenceObject2 = doing.referenceObject2 as List<Tuple<ProductObj, int, double, double>>;
                    if (referenceObject2 != null)
                    {
                        referenceObject2.Clear();
                    }
                }
                // When unmatched products were added, referenceObject5 first lists their reference
                // products.
                if (additionalMatches != null)
                {
                    doing.referenceObject5 = additionalMatches.Select(k => k.ReferenceProduct).ToList();
                }
                // The clear options overwrite referenceObject5 with a snapshot of the sales values.
                // Each array is cloned, so the stored values keep their state from before the import.
                if (update == "Clear All")
                {
                    doing.referenceObject5 = doc.Products.Select(k => new Tuple<ProductObj, double[]>(k, (double[])k.Sales.Clone())).ToList();
                }
                else if (update == "Clear Matched")
                {
                    // Clear Matched snapshots only the distinct reference products of the matches,
                    // so a product matched twice is stored once.
                    doing.referenceObject5 = initialMatches.Select(x8 => x8.ReferenceProduct).Distinct().Select(x2 => new Tuple<ProductObj, double[]>(x2, (double[])x2.Sales.Clone())).ToList();
                }
                // The pending doings are copied into the step before the shared list is cleared.
                // They are then undone and redone with it, and the next import does not pick them
                // up again.
                if (tempDoings != null && tempDoings.Count > 0)
                {
                    doing.referenceObject6 = tempDoings.ToList();
                    tempDoings.Clear();
                }
                // transformCopy rows copy metric values. String2 and String3 give the source and
                // target as measure code, outlet, duration and year joined by underscores, such as
                // "SLS_ou_1_ty". Each valid row overwrites referenceObject7, so only the last
                // valid row takes effect.
                if (CustomCommands.Any(lq => lq.String1 == "transformCopy"))
                {
                    foreach (var custCmd in CustomCommands.Where(lq => lq.String1 == "transformCopy"))
                    {
                        var partsFrom = custCmd.String2.Split("_");
                        var partsTo = custCmd.String3.Split("_");
                        if (partsFrom.Length == 4 && partsTo.Length == 4 && doc.Measures.Any(k => k.MeasureCode == partsFrom[0]) && doc.Measures.Any(k => k.MeasureCode == partsTo[0]))
                        {
                            int measureFromIndex = doc.Measures.IndexOf(doc.Measures.First(k => k.MeasureCode == partsFrom[0]));
                            int measureToIndex = doc.Measures.IndexOf(doc.Measures.First(k => k.MeasureCode == partsTo[0]));
                            List<int> outletIndicesFrom;
                            // "ou" and "ch" take the selected planogram's outlet or channel index,
                            // or the document default when no planogram is selected. A document
                            // outlet name gives its own index, and an added outlet name gives an
                            // index after all document outlets. Anything else means every outlet,
                            // added ones included.
                            if (partsFrom[1].ToLower() == "ou")
                            {
                                outletIndicesFrom = new List<int>() { doc.SelectedPlanogram != null ? doc.SelectedPlanogram.SelectedOutletIndex : doc.DefaultSelectedOutletIndex };
                            }
                            else if (partsFrom[1].ToLower() == "ch")
                            {
                                outletIndicesFrom = new List<int>() { doc.SelectedPlanogram != null ? doc.SelectedPlanogram.SelectedChannelIndex : doc.DefaultSelectedChannelIndex };
                            }
                            else if (doc.Outlets.Contains(partsFrom[1]))
                            {
                                outletIndicesFrom = new List<int>() { doc.Outlets.IndexOf(partsFrom[1]) };
                            }
                            else if (addedOutlets.Contains(partsFrom[1]))
                            {
                                // Added outlets follow the document's own outlets: with 3 document
                                // outlets, the second added outlet is index 4.
                                outletIndicesFrom = new List<int>() { doc.Outlets.Count + addedOutlets.IndexOf(partsFrom[1]) };
                            }
                            else
                            {
                                outletIndicesFrom = Enumerable.Range(0, doc.Outlets.Count + addedOutlets.Count).ToList();
                            }
                            List<int> outletIndicesTo;
                            if (partsTo[1].ToLower() == "ou")
                            {
                                outletIndicesTo = new List<int>() { doc.SelectedPlanogram != null ? doc.SelectedPlanogram.SelectedOutletIndex : doc.DefaultSelectedOutletIndex };
                            }
                            else if (partsTo[1].ToLower() == "ch")
                            {
                                outletIndicesTo = new List<int>() { doc.SelectedPlanogram != null ? doc.SelectedPlanogram.SelectedChannelIndex : doc.DefaultSelectedChannelIndex };
                            }
                            else if (doc.Outlets.Contains(partsTo[1]))
                            {
                                outletIndicesTo = new List<int>() { doc.Outlets.IndexOf(partsTo[1]) };
                            }
                            else if (addedOutlets.Contains(partsTo[1]))
                            {
                                outletIndicesTo = new List<int>() { doc.Outlets.Count + addedOutlets.IndexOf(partsTo[1]) };
                            }
                            else
                            {
                                outletIndicesTo = Enumerable.Range(0, doc.Outlets.Count + addedOutlets.Count).ToList();
                            }
                            // Source and target must have the same number of outlets, since values
                            // are paired in order; a mismatch skips the row.
                            if (outletIndicesFrom.Count == outletIndicesTo.Count)
                            {
                                // A selected or default index of -1 would give negative metric
                                // indexes, so such rows are dropped here.
                                if (outletIndicesFrom.All(x99 => 0 <= x99) && outletIndicesTo.All(x99 => 0 <= x99))
                                {
                                    List<int> durationFromIndices;
                                    // Duration "1" is 0, "2" is 1 and anything else is both. Year
                                    // "ty" is 1, "ya" or "ly" is 0 and anything else is both. So
                                    // duration * 2 + year gives the same slot order as
                                    // timeScaling.
                                    if (partsFrom[2] == "1")
                                    {
                                        durationFromIndices = new List<int>() { 0 };
                                    }
                                    else if (partsFrom[2] == "2")
                                    {
                                        durationFromIndices = new List<int>() { 1 };
                                    }
                                    else
                                    {
                                        durationFromIndices = new List<int>() { 0, 1 };
                                    }
                                    List<int> durationToIndices;
                                    if (partsTo[2] == "1")
                                    {
                                        durationToIndices = new List<int>() { 0 };
                                    }
                                    else if (partsTo[2] == "2")
                                    {
                                        durationToIndices = new List<int>() { 1 };
                                    }
                                    else
                                    {
                                        durationToIndices = new List<int>() { 0, 1 };
                                    }
                                    List<int> yearFromIndices;
                                    if (partsFrom[3].ToLower() == "ty")
                                    {
                                        yearFromIndices = new List<int>() { 1 };
                                    }
                                    else if (partsFrom[3].ToLower() == "ya" || partsFrom[3].ToLower() == "ly")
                                    {
                                        yearFromIndices = new List<int>() { 0 };
                                    }
                                    else
                                    {
                                        yearFromIndices = new List<int>() { 0, 1 };
                                    }
                                    List<int> yearToIndices;
                                    if (partsTo[3].ToLower() == "ty")
                                    {
                                        yearToIndices = new List<int>() { 1 };
                                    }
                                    else if (partsTo[3].ToLower() == "ya" || partsTo[3].ToLower() == "ly")
                                    {
                                        yearToIndices = new List<int>() { 0 };
                                    }
                                    else
                                    {
                                        yearToIndices = new List<int>() { 0, 1 };
                                    }
                                    // The duration and year lists must also match in length on
                                    // both sides, so that fromVals and toVals line up one to one.
                                    if (yearFromIndices.Count == yearToIndices.Count && durationFromIndices.Count == durationToIndices.Count)
                                    {
                                        var measureCount = doc.Measures.Count;
                                        // Flat metric index is outlet * measureCount * 4 +
                                        // duration * measureCount * 2 + year * measureCount +
                                        // measure. For example, with 5 measures, outlet 3,
                                        // duration 1, year 1 and measure 2: 60 + 10 + 5 + 2 = 77.
                                        var fromVals = outletIndicesFrom.SelectMany(ol => durationFromIndices.SelectMany(d => yearFromIndices.Select(yr => ol * measureCount * 4 + d * measureCount * 2 + yr * measureCount + measureFromIndex))).ToList();
                                        // Both lists are built in the same outlet, duration, year
                                        // order, so the nth source index pairs with the nth target
                                        // index.
                                        var toVals = outletIndicesTo.SelectMany(ol => durationToIndices.SelectMany(d => yearToIndices.Select(yr => ol * measureCount * 4 + d * measureCount * 2 + yr * measureCount + measureToIndex))).ToList();
                                        if (fromVals.Count == toVals.Count && fromVals.All(x99 => 0 <= x99) && toVals.All(x99 => 0 <= x99))
                                        {
                                            // The paired indexes are stored on the step as a tuple
                                            // of source and target lists.
                                            doing.referenceObject7 = new Tuple<List<int>, List<int>>(fromVals, toVals);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // AddAndDo is handed the finished step, and the "post:" commands below run only
                // after it.
                doc.AddAndDo(doing);
                // The "post:" time-period commands are kept: they run once the step has reversed
                // the "pre:" ones, nested in it so that its undo and redo take them too.
                List<DoingObj> postDoings = DoPeriodCommands(doc, "post:");
                // The nested step is attached only when at least one post command produced a
                // doing.
                if (postDoings.Count > 0) doing.referenceObject9 = new DoingObj(doc) { doingAction = "Document Edit", referenceObject1 = postDoings };
                // A saveUpdatedProductsToLibrary row writes the matched reference products back to
                // their product libraries.
                if (CustomCommands.Any(k => k.String1 == "saveUpdatedProductsToLibrary"))
                {
                    var doubleRef = doing.referenceObject4 as List<Tuple<ProductObj, string>>;
                    if (doubleRef != null)
                    {
                        // Pairs with an empty match are skipped. The rest are grouped by the ID of
                        // the library named by the product's Library, and each group key is looked
                        // up as a library ID.
                        foreach (var libUpdate in doubleRef.Where(k => k.Item2 != string.Empty).GroupBy(k => doc.App.ProductLibraries.FirstOrDefault(l => l.Name == k.Item1.Library)?.LibraryID).Select(k => new { filepath = k.Key, updates = k.ToList() }).ToList())
                        {
                            // libUpdate.filepath holds the library ID from the grouping. Products
                            // whose library is not found group under null and find no library
                            // here.
                            var prodLib = doc.App.ProductLibraries.FirstOrDefault(k => k.LibraryID == libUpdate.filepath);
                            if (prodLib != null && !string.IsNullOrEmpty(prodLib.FilePath))
                            {
                                // The library needs a field map for its key code or for UPC, and
                                // its file must exist after path substitution.
                                if (prodLib.FieldMaps.Any(k2 => k2.SpannerName == prodLib.KeyCode() || k2.SpannerName == "UPC") && File.Exists(SpannerFunctions.FilePathSubstitutions(prodLib.FilePath)))
                                {
                                    var storedTable = prodLib.ProductTable();
                                    var keyCode = prodLib.KeyCode();
                                    int fieldIndex = -1;
                                    int keyIndex;
                                    // A key code with this prefix carries an index after the
                                    // underscore into doc.ClassificationHeadings, and the column
                                    // with that heading is the key. Any other key code uses the
                                    // UPC column. A bad index or a missing column leaves keyIndex
                                    // at -1, and the library is skipped.
                                    if (keyCode.StartsWith("C!4551f1ct10n_"))
                                    {
                                        if (int.TryParse(keyCode.Split("_")[1], out fieldIndex) && fieldIndex > -1 && fieldIndex < doc.ClassificationHeadings.Count && storedTable.Columns.OfType<DataColumn>().Any(x => x.ColumnName == doc.ClassificationHeadings[fieldIndex]))
                                        {
                                            keyIndex = storedTable.Columns.OfType<DataColumn>().ToList().IndexOf(storedTable.Columns.OfType<DataColumn>().First(kf => kf.ColumnName == doc.ClassificationHeadings[fieldIndex]));
                                        }
                                        else
                                        {
                                            keyIndex = -1;
                                        }
                                    }
                                    else if (storedTable.Columns.OfType<DataColumn>().Any(k => k.ColumnName == "UPC"))
                                    {
                                        keyIndex = storedTable.Columns.OfType<DataColumn>().ToList().IndexOf(storedTable.Columns.OfType<DataColumn>().First(kf => kf.ColumnName == "UPC"));
                                    }
                                    else
                                    {
                                        keyIndex = -1;
                                    }
                                    if (keyIndex > -1)
                                    {
                                        // These are the non-null key values of every stored row,
                                        // read from the key column.
                                        var allLibValues = storedTable.Rows.OfType<DataRow>().ToList().Select(x => x[keyIndex]).Where(k => k != null && k != DBNull.Value).ToList();
                                        List<ProductObj> prodUpdates = null;
                                        // A product is kept only when the chosen property equals
                                        // at least one library key value, so only products already
                                        // in the library are updated. For a prefixed key code, the
                                        // property is Classifications[fieldIndex].
                                        switch (keyCode)
                                        {
                                            case "ID":
                                                prodUpdates = libUpdate.updates.Select(x => x.Item1).GroupJoin(allLibValues, x => x.ID, y => y, (a, b) => new { outer = a, inner = b }).Where(x => x.inner.Count() > 0).Select(x => x.outer).ToList();
                                                break;
                                            case "UPC":
                                                prodUpdates = libUpdate.updates.Select(x => x.Item1).GroupJoin(allLibValues, x => x.UPC, y => y, (a, b) => new { outer = a, inner = b }).Where(x => x.inner.Count() > 0).Select(x => x.outer).ToList();
                                                break;
                                            case "Name":
                                                prodUpdates = libUpdate.updates.Select(x => x.Item1).GroupJoin(allLibValues, x => x.Name, y => y, (a, b) => new { outer = a, inner = b }).Where(x => x.inner.Count() > 0).Select(x => x.outer).ToList();
                                                break;
                                            case "ImageOverride":
                                                prodUpdates = libUpdate.updates.Select(x => x.Item1).GroupJoin(allLibValues, x => x.ImageOverride, y => y, (a, b) => new { outer = a, inner = b }).Where(x => x.inner.Count() > 0).Select(x => x.outer).ToList();
                                                break;
                                            default:
                                                if (keyCode.StartsWith("C!4551f1ct10n_") && fieldIndex > -1 && fieldIndex < doc.ClassificationHeadings.Count)
                                                {
                                                    prodUpdates = libUpdate.updates.Select(x => x.Item1).GroupJoin(allLibValues, x => x.Classifications[fieldIndex], x2 => x2, (a, b) => new { outer = a, inner = b }).Where(x => x.inner.Count() > 0).Select(x => x.outer).ToList();
                                                }
                                                break;
                                        }
                                        if (prodUpdates.Count > 0)
                                        {
                                            var idField = storedTable.Columns.OfType<DataColumn>().FirstOrDefault(k => k.ColumnName == "Planogram_App_Product_ID");
                                            if (idField != null)
                                            {
                                                int idFieldIndex = storedTable.Columns.IndexOf(idField);
                                                // Columns are removed from the end backwards, so
                                                // each RemoveAt leaves the lower indexes, keyIndex
                                                // and idFieldIndex among them, unchanged. Only the
                                                // key column and Planogram_App_Product_ID remain
                                                // when the table is exported with the products.
                                                for (int c = storedTable.Columns.Count - 1; c >= 0; c--)
                                                {
                                                    if (c != keyIndex && c != idFieldIndex)
                                                    {
                                                        storedTable.Columns.RemoveAt(c);
                                                    }
                                                }
                                                prodLib.ExportToLibrary(storedTable, prodUpdates, doc.App.Main.ProgressBar_Main);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Rows whose String1 starts with "auto_" run as automation actions in list order.
                // The prefix is stripped and null arguments become empty strings; for example,
                // "auto_save" runs as "save". A bare "auto_" is skipped by the length test.
                foreach (var automationCommand in CustomCommands.Where(laq => laq.String1 != null && laq.String1.Length > 5 && laq.String1.Substring(0, 5) == "auto_"))
                {
                    var castCustCom = new StringStringStringObj(automationCommand.String1.Substring(5), string.IsNullOrEmpty(automationCommand.String2) ? string.Empty : automationCommand.String2, string.IsNullOrEmpty(automationCommand.String3) ? string.Empty : automationCommand.String3);
                    MainWindow.SharedApp.RunAutomationAction(castCustCom);
                }
            }
        }
    }
}
