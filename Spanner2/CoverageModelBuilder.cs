using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Spanner2
{
    /// <summary>
    /// Works a coverage demand model out from a document's recorded substitution: which segment
    /// each product is in, how much of a segment's demand is lost when a product goes, how alike
    /// the segment's attribute values are (from where the demand moved), how demand moves between
    /// segments, and how quickly shoppers give up when few alike products are left (the curve).
    /// </summary>
    public static class CoverageModelBuilder
    {
        /// <summary>One product's substitution: its demand, what it lost and where the rest went.</summary>
        private sealed class Leg
        {
            public ProductObj Product;
            public int Segment;
            public double Total, Lost;
            public List<(ProductObj To, double Demand)> Moves = new List<(ProductObj, double)>();
        }

        /// <summary>
        /// Non-finite shares, such as the NaN left for segments with no demand, print as "n/a".
        /// </summary>
        private static string Pct(double share) => double.IsFinite(share) ? share.ToString("P1", CultureInfo.InvariantCulture) : "n/a";

        /// <summary>A model with the request's name, measures, time and scales, on the named substitute set.</summary>
        private static CoverageDemandModel NewModel(CoverageBuildRequest request, string substituteSetName) => new CoverageDemandModel
        {
            Name = string.IsNullOrWhiteSpace(request.Name) ? "Coverage model" : request.Name.Trim(),
            DemandMeasureCode = request.DemandMeasureCode ?? string.Empty,
            DistributionMeasureCode = request.DistributionMeasureCode ?? string.Empty,
            RateOfSaleMeasureCode = request.RateOfSaleMeasureCode ?? string.Empty,
            SubstituteSetName = substituteSetName,
            TimeIndex = request.TimeIndex,
            LostShareScale = CoverageDemandModel.ScaleUsable(request.LostShareScale) ? request.LostShareScale : 1,
            GiveUpScale = CoverageDemandModel.ScaleUsable(request.GiveUpScale) ? request.GiveUpScale : 1,
        };

        public static CoverageBuildResult Build(DocumentObj document, int substituteIndex, CoverageBuildRequest request)
        {
            var result = new CoverageBuildResult();
            if (document == null || request == null)
            {
                result.Error = "There is no document to build from.";
                return result;
            }
            if (document.Substitutes == null || substituteIndex < 0 || substituteIndex >= document.Substitutes.Count)
            {
                result.Error = "The document has no substitute data at that index; import substitutes first.";
                return result;
            }
            if (request.Segments.Count == 0)
            {
                result.Error = "Give at least one segment.";
                return result;
            }

            var model = NewModel(request, document.Substitutes[substituteIndex]);

            // Segments in the order given: a product goes to the first one whose rule takes it.
            foreach (var (caption, code) in request.Segments)
            {
                var definition = new GroupDefinition { GroupName = caption, RuleDescription = code ?? string.Empty };
                if (!definition.RuleIsValid)
                {
                    result.Error = $"The rule of segment '{caption}' could not be read: '{code}'.";
                    return result;
                }
                definition.Rule?.SetIndex(document);
                model.Segments.Add(new CoverageSegment { Definition = definition });
            }

            // Allocation and substitution legs.
            var segmentOf = new Dictionary<ProductObj, int>();
            var legs = new List<Leg>();
            double allDemand = 0, unallocatedDemand = 0;
            foreach (ProductObj product in document.Products)
            {
                var covering = Enumerable.Range(0, model.Segments.Count).Where(s => model.Segments[s].Covers(product)).ToList();
                // With several covering segments, the first in request order wins. It is -1 when
                // none covers the product.
                int segment = covering.Count > 0 ? covering[0] : -1;
                segmentOf[product] = segment;
                if (covering.Count == 0) result.Unallocated.Add(product);
                if (covering.Count > 1) result.InSeveralSegments.Add(product);

                SubstitutionObj substitution = product.Substitutes != null && substituteIndex < product.Substitutes.Count ? product.Substitutes[substituteIndex] : null;
                // Products without positive, finite demand still keep their segment in segmentOf,
                // so moves to them count. They add nothing to the demand totals.
                if (substitution == null || !double.IsFinite(substitution.totalDemand) || substitution.totalDemand <= 0) continue;
                allDemand += substitution.totalDemand;
                if (segment < 0)
                {
                    unallocatedDemand += substitution.totalDemand;
                    continue;
                }
                var leg = new Leg { Product = product, Segment = segment, Total = substitution.totalDemand };
                // Lost is clamped to [0, Total], and a non-finite value counts as nothing lost, so
                // the staying share 1 − Lost/Total stays in [0, 1].
                leg.Lost = double.IsFinite(substitution.lostDemand) ? Math.Max(0, Math.Min(leg.Total, substitution.lostDemand)) : 0;
                foreach (var value in substitution.Substitutes)
                {
                    if (value.Product != null && value.Product != product && double.IsFinite(value.transferredDemand) && value.transferredDemand > 0)
                        leg.Moves.Add((value.Product, value.transferredDemand));
                }
                legs.Add(leg);
            }
            // Only demand with usable substitution data enters both the numerator and the
            // denominator.
            result.UnallocatedDemandShare = allDemand > 0 ? unallocatedDemand / allDemand : 0;
            // Allocation lists are already filled even when this returns with an error.
            if (legs.Count == 0)
            {
                result.Error = $"No product in the segments has substitution data in '{model.SubstituteSetName}'.";
                return result;
            }

            // Each segment's demand on the receiving side: the substitution totals of its products.
            var segmentDemand = new double[model.Segments.Count];
            foreach (var leg in legs) segmentDemand[leg.Segment] += leg.Total;

            // Moves between segments, per unit of the receiving segment's demand, against the
            // moves within the segment per unit of its own demand.
            var moved = new double[model.Segments.Count, model.Segments.Count];
            foreach (var leg in legs)
                foreach (var move in leg.Moves)
                    if (segmentOf.TryGetValue(move.To, out int to) && to >= 0)
                        moved[leg.Segment, to] += move.Demand;
            for (int s = 0; s < model.Segments.Count; s++)
            {
                // Within-segment moves per unit of the segment's own demand, which is the base for
                // every ratio in this row.
                double within = segmentDemand[s] > 0 ? moved[s, s] / segmentDemand[s] : 0;
                for (int t = 0; t < model.Segments.Count; t++)
                {
                    if (s == t || moved[s, t] <= 0 || segmentDemand[t] <= 0) continue;
                    double across = moved[s, t] / segmentDemand[t];
                    // Ratio of two rates, each per unit of the receiving segment's demand. For
                    // example, 30 of 100 moving within s gives 0.3; 6 moving to t, whose demand is
                    // 50, gives 0.12; so s→t is 0.4. The value is capped at 1, and is 1 when
                    // nothing moved within s.
                    model.CrossSegment[(model.Segments[s].Name, model.Segments[t].Name)] = within > 0 ? Math.Min(1, across / within) : 1;
                }
            }

            var pooled = new List<(double X, double Y, double W)>();
            var perSegmentPoints = new List<List<(double X, double Y, double W)>>();
            for (int s = 0; s < model.Segments.Count; s++)
            {
                CoverageSegment segment = model.Segments[s];
                var segmentLegs = legs.Where(leg => leg.Segment == s).ToList();
                var report = new CoverageSegmentReport
                {
                    Name = segment.Name,
                    Products = segmentOf.Count(kv => kv.Value == s),
                    ProductsWithData = segmentLegs.Count,
                    Demand = allDemand > 0 ? segmentDemand[s] / allDemand : 0,
                };
                double total = segmentLegs.Sum(leg => leg.Total);
                double lost = segmentLegs.Sum(leg => leg.Lost);
                double toKnown = segmentLegs.Sum(leg => leg.Moves.Sum(m => m.Demand));
                report.LostShare = total > 0 ? lost / total : double.NaN;
                report.WithinShare = total > 0 ? moved[s, s] / total : double.NaN;
                double toOthers = 0;
                for (int t = 0; t < model.Segments.Count; t++) if (t != s) toOthers += moved[s, t];
                report.ToOtherSegmentsShare = total > 0 ? toOthers / total : double.NaN;
                // The share of the demand that was not lost whose destination is a known product.
                report.Explained = total - lost > 0 ? Math.Min(1, toKnown / (total - lost)) : double.NaN;
                // A segment with no demand data falls back to a lost share of 0.5.
                segment.DefaultLostShare = double.IsFinite(report.LostShare) ? report.LostShare : 0.5;

                ChooseAttributes(document, request, segment, report, segmentLegs, segmentOf, s);

                // How much of the segment's demand is alike each product, and how much of its
                // demand stayed: the curve says how staying falls off as alike demand thins.
                var points = new List<(double X, double Y, double W)>();
                foreach (var leg in segmentLegs)
                {
                    double alike = 0, all = 0;
                    foreach (var other in segmentLegs)
                    {
                        if (other == leg) continue;
                        all += other.Total;
                        alike += other.Total * Similarity(segment, document, leg.Product, other.Product);
                    }
                    // A product alone in its segment gives no point.
                    if (all <= 0) continue;
                    // X is the share of the other products' demand that is alike this product; Y
                    // is the share of its own demand that was not lost. Total is always positive
                    // here, because of the filter when the legs were built.
                    points.Add((alike / all, 1 - leg.Lost / leg.Total, leg.Total));
                }
                perSegmentPoints.Add(points);
                pooled.AddRange(points);
                report.CurveFit = FitCurve(points);
                result.Segments.Add(report);
            }

            CurveFit overall = FitCurve(pooled);
            for (int s = 0; s < model.Segments.Count; s++)
            {
                CoverageSegmentReport report = result.Segments[s];
                report.OverallFit = overall;
                // Preference order: the segment's own curve, then the pooled curve, then 0.
                if (report.CurveFit.Fitted)
                {
                    report.CurveFrom = CurveSource.Segment;
                    report.Curve = report.CurveFit.Curve;
                }
                else if (overall.Fitted)
                {
                    report.CurveFrom = CurveSource.Overall;
                    report.Curve = overall.Curve;
                    report.Note = $"{report.CurveFit.Products} products with data, staying {Pct(report.CurveFit.Staying)}: the overall curve is used.";
                }
                else
                {
                    report.CurveFrom = CurveSource.TooLittleData;
                    report.Curve = 0;
                    report.Note = "Too little data for a curve: cover follows the share of alike demand left.";
                }
                model.Segments[s].Curve = report.Curve;

                // The check: observed staying against what the model's cover gives at each
                // product's alike share.
                var points = perSegmentPoints[s];
                double weight = points.Sum(p => p.W);
                if (weight > 0)
                {
                    double observed = points.Sum(p => p.Y * p.W) / weight;
                    // Modelled staying: the share not lost by default, times the demand-weighted
                    // mean cover at each product's alike share.
                    double modelled = (1 - model.Segments[s].DefaultLostShare) * points.Sum(p => model.Segments[s].Cover(p.X) * p.W) / weight;
                    report.Checks.Add((report.Name, observed, modelled));
                    result.Checks.Add((report.Name, observed, modelled));
                }
                report.OutsideShare = result.UnallocatedDemandShare;
            }
            // A single share for the whole build, the same value copied onto every segment report
            // above.
            result.ChecksOutside.Add(result.UnallocatedDemandShare);
            model.CarryCalculatedClassifications(document);
            result.Model = model;
            return result;
        }

        /// <summary>How alike two products are within a segment, by its attributes.</summary>
        private static double Similarity(CoverageSegment segment, DocumentObj document, ProductObj a, ProductObj b)
        {
            double similarity = 1;
            foreach (CoverageAttribute attribute in segment.Attributes)
            {
                int index = document.ClassificationHeadings.IndexOf(attribute.Name);
                // Written as !(Weight > 0) so that a NaN weight is skipped like a zero one.
                if (index < 0 || !(attribute.Weight > 0)) continue;
                double strength = attribute.Strength(Value(a, index), Value(b, index));
                // A zero or non-finite strength on any weighted attribute makes the pair wholly
                // unlike. A strength of 1 or more leaves the product unchanged, so a weight can
                // only lower similarity. For example, strength 0.5 at weight 2 gives 0.25.
                if (!double.IsFinite(strength) || strength <= 0) return 0;
                if (strength < 1) similarity *= Math.Pow(strength, attribute.Weight);
            }
            return similarity;
        }

        private static string Value(ProductObj product, int index) =>
            product.Classifications != null && index >= 0 && index < product.Classifications.Count ? product.Classifications[index] ?? string.Empty : string.Empty;

        /// <summary>
        /// Picks the segment's attributes: those asked for, or else the document's classifications
        /// that split the moving demand best. Each attribute's strengths are the rate at which
        /// demand moved from one value to another, against the rate at which it stayed on its own
        /// value, per unit of the receiving value's demand.
        /// </summary>
        private static void ChooseAttributes(DocumentObj document, CoverageBuildRequest request, CoverageSegment segment, CoverageSegmentReport report,
            List<Leg> segmentLegs, Dictionary<ProductObj, int> segmentOf, int s)
        {
            bool asked = request.Attributes.TryGetValue(segment.Name, out List<string> askedFor) && askedFor != null && askedFor.Count > 0;
            IEnumerable<string> candidates = asked ? askedFor : document.ClassificationHeadings;
            var members = segmentOf.Where(kv => kv.Value == s).Select(kv => kv.Key).ToList();
            var scored = new List<(CoverageAttribute Attribute, int Values, double Gain, double Coverage)>();

            // Distinct, so a heading listed twice is scored once.
            foreach (string heading in candidates.Distinct())
            {
                int index = document.ClassificationHeadings.IndexOf(heading);
                if (index < 0)
                {
                    report.NotUsed.Add((heading, "not a classification of the document"));
                    continue;
                }
                // Coverage counts every member of the segment, including those without
                // substitution data.
                int withValue = members.Count(pr => Value(pr, index).Length > 0);
                double coverage = members.Count > 0 ? (double)withValue / members.Count : 0;
                var values = members.Select(pr => Value(pr, index)).Where(v => v.Length > 0).Distinct().ToList();
                if (values.Count < 2)
                {
                    report.NotUsed.Add((heading, "the segment's products share one value"));
                    continue;
                }
                // Attributes the request asked for skip the value-count and gain limits, but not
                // the single-value and coverage checks.
                if (!asked && values.Count > request.MaxValues)
                {
                    report.NotUsed.Add((heading, $"{values.Count} values, more than {request.MaxValues}"));
                    continue;
                }
                if (coverage < request.MinCoverage)
                {
                    report.NotUsed.Add((heading, $"only {Pct(coverage)} of the products have a value"));
                    continue;
                }

                // Demand received by each value, and moves from value to value.
                var received = new Dictionary<string, double>();
                foreach (var leg in segmentLegs)
                {
                    string v = Value(leg.Product, index);
                    // Products with no value for the heading are pooled under the empty value.
                    received[v] = received.GetValueOrDefault(v) + leg.Total;
                }
                var moves = new Dictionary<(string, string), double>();
                var movedFrom = new Dictionary<string, double>();
                double allMoved = 0, sameMoved = 0;
                foreach (var leg in segmentLegs)
                {
                    string from = Value(leg.Product, index);
                    foreach (var move in leg.Moves)
                    {
                        // Only moves that land inside this segment count toward attribute
                        // statistics.
                        if (!segmentOf.TryGetValue(move.To, out int to) || to != s) continue;
                        string toValue = Value(move.To, index);
                        moves[(from, toValue)] = moves.GetValueOrDefault((from, toValue)) + move.Demand;
                        movedFrom[from] = movedFrom.GetValueOrDefault(from) + move.Demand;
                        allMoved += move.Demand;
                        if (from == toValue) sameMoved += move.Demand;
                    }
                }
                if (allMoved <= 0)
                {
                    report.NotUsed.Add((heading, "no demand moved between the segment's products"));
                    continue;
                }
                // The gain: how much more of the moving demand stayed on its own value than the
                // values' demand shares alone would send there.
                double segmentTotal = received.Values.Sum();
                // The same-value share expected if values did not matter: each origin value's
                // share of the moved demand times that value's share of the segment's demand. For
                // example, A received 60 and B 40, and 10 moved from each: expected is 0.5×0.6 +
                // 0.5×0.4 = 0.5. If 14 of the 20 stayed on their value, the gain is 0.7 − 0.5 =
                // 0.2.
                double expected = movedFrom.Sum(kv => kv.Value / allMoved * (segmentTotal > 0 ? received.GetValueOrDefault(kv.Key) / segmentTotal : 0));
                double gain = sameMoved / allMoved - expected;
                if (!asked && gain < request.MinGain)
                {
                    report.NotUsed.Add((heading, $"splits the moving demand little (gain {Pct(gain)})"));
                    continue;
                }

                var attribute = new CoverageAttribute { Name = heading, Weight = 1 };
                double offMoved = 0, offExpected = 0;
                foreach (var ((from, to), demand) in moves)
                {
                    if (from == to) continue;
                    double sameRate = received.GetValueOrDefault(from) > 0 ? moves.GetValueOrDefault((from, from)) / received[from] : 0;
                    double rate = received.GetValueOrDefault(to) > 0 ? demand / received[to] : 0;
                    // The rate of moving to another value against the rate of staying on one's
                    // own, capped at 1. It is 1 when nothing stayed on the origin value.
                    attribute.Strengths[(from, to)] = sameRate > 0 ? Math.Min(1, rate / sameRate) : 1;
                }
                // Pairs that never exchanged demand: what moved off-value overall, against what
                // would have if values did not matter.
                foreach (var kv in movedFrom)
                {
                    offMoved += kv.Value - moves.GetValueOrDefault((kv.Key, kv.Key));
                    offExpected += kv.Value * (segmentTotal > 0 ? 1 - received.GetValueOrDefault(kv.Key) / segmentTotal : 0);
                }
                // A pair with no observed move gets the overall off-value rate against the
                // expected off-value rate, clamped to [0, 1]. It is 1 when no off-value move was
                // expected.
                attribute.DefaultStrength = offExpected > 0 ? Math.Max(0, Math.Min(1, offMoved / offExpected)) : 1;
                scored.Add((attribute, values.Count, gain, coverage));
            }

            // Asked-for attributes are all kept. Otherwise the highest gains are kept, up to
            // MaxAttributes; the sort is stable, so ties keep candidate order.
            foreach (var pick in scored.OrderByDescending(sc => sc.Gain).Take(asked ? int.MaxValue : Math.Max(0, request.MaxAttributes)))
            {
                segment.Attributes.Add(pick.Attribute);
                report.Used.Add((pick.Attribute.Name, pick.Values, pick.Gain));
                report.Coverage.Add((pick.Attribute.Name, pick.Coverage));
            }
            // When attributes were asked for, Skip(int.MaxValue) leaves nothing here.
            foreach (var left in scored.OrderByDescending(sc => sc.Gain).Skip(asked ? int.MaxValue : Math.Max(0, request.MaxAttributes)))
                report.NotUsed.Add((left.Attribute.Name, $"more than {request.MaxAttributes} attributes"));

            // Weights: given ones are kept; otherwise each is fitted so that the model's
            // similarity sends demand where it was seen to go.
            request.Weights.TryGetValue(segment.Name, out Dictionary<string, double> given);
            foreach (CoverageAttribute attribute in segment.Attributes)
                if (given != null && given.TryGetValue(attribute.Name, out double w) && double.IsFinite(w) && w >= 0)
                    attribute.Weight = w;
            if (request.FitWeights && segment.Attributes.Count > 0)
                FitWeights(document, segment, segmentLegs, segmentOf, s, given);
            foreach (CoverageAttribute attribute in segment.Attributes)
                report.Weights.Add((attribute.Name, attribute.Weight));
        }

        /// <summary>
        /// Coordinate search over a grid of weights, minimising the squared gap between where each
        /// product's moving demand went and where the model's similarity, times the receiving
        /// products' demand, would send it.
        /// </summary>
        private static void FitWeights(DocumentObj document, CoverageSegment segment, List<Leg> segmentLegs, Dictionary<ProductObj, int> segmentOf, int s,
            Dictionary<string, double> given)
        {
            double[] grid = { 0.25, 0.5, 1, 1.5, 2, 3, 4 };
            // Each product's attribute values and the observed shares of its moving demand are
            // worked out once; only the similarities change with the weights.
            var attributes = segment.Attributes;
            int[] indices = attributes.Select(att => document.ClassificationHeadings.IndexOf(att.Name)).ToArray();
            var values = segmentLegs.Select(leg => indices.Select(i => Value(leg.Product, i)).ToArray()).ToList();
            var observed = segmentLegs.Select(leg =>
            {
                var inside = leg.Moves.Where(m => segmentOf.TryGetValue(m.To, out int to) && to == s).ToList();
                double movedTotal = inside.Sum(m => m.Demand);
                // Null when none of the product's demand moved to products in this segment. Such
                // products then add nothing to the error.
                return movedTotal <= 0 ? null : inside.GroupBy(m => m.To).ToDictionary(g => g.Key, g => g.Sum(m => m.Demand) / movedTotal);
            }).ToList();
            double Alike(int a, int b)
            {
                double similarity = 1;
                for (int k = 0; k < attributes.Count; k++)
                {
                    if (indices[k] < 0 || !(attributes[k].Weight > 0)) continue;
                    double strength = attributes[k].Strength(values[a][k], values[b][k]);
                    // Must follow the same rules as Similarity, so that the weights fitted here
                    // mean the same when the model is used.
                    if (!double.IsFinite(strength) || strength <= 0) return 0;
                    if (strength < 1) similarity *= Math.Pow(strength, attributes[k].Weight);
                }
                return similarity;
            }
            var pull = new double[segmentLegs.Count];
            double Error()
            {
                double error = 0;
                for (int a = 0; a < segmentLegs.Count; a++)
                {
                    if (observed[a] == null) continue;
                    double pullTotal = 0;
                    for (int b = 0; b < segmentLegs.Count; b++)
                    {
                        // The pull array is shared across calls and refilled for each a. Alike
                        // reads the attributes' current weights, so each Error call reflects the
                        // weight being tried.
                        pull[b] = a == b ? 0 : Alike(a, b) * segmentLegs[b].Total;
                        pullTotal += pull[b];
                    }
                    if (pullTotal <= 0) continue;
                    for (int b = 0; b < segmentLegs.Count; b++)
                    {
                        if (a == b) continue;
                        // A destination with no observed move counts as 0. Each product's squared
                        // gaps are weighted by its demand.
                        double d = observed[a].GetValueOrDefault(segmentLegs[b].Product) - pull[b] / pullTotal;
                        error += d * d * segmentLegs[a].Total;
                    }
                }
                return error;
            }
            // Two passes, because the best weight of one attribute depends on the weights of the
            // others.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (CoverageAttribute attribute in segment.Attributes)
                {
                    // Weights given in the request stay fixed and are not searched.
                    if (given != null && given.ContainsKey(attribute.Name)) continue;
                    // The current weight is the starting best, so a grid value replaces it only if
                    // it lowers the error by more than 1e-12. Ties keep the earlier weight.
                    double best = attribute.Weight, bestError = Error();
                    foreach (double w in grid)
                    {
                        attribute.Weight = w;
                        double e = Error();
                        if (e < bestError - 1e-12) { best = w; bestError = e; }
                    }
                    attribute.Weight = best;
                }
            }
        }

        /// <summary>
        /// Fits the curve by golden-section search: staying = staying at full cover × cover(alike
        /// share) / mean cover, weighted by demand.
        /// </summary>
        private static CurveFit FitCurve(List<(double X, double Y, double W)> points)
        {
            var fit = new CurveFit { Products = points.Count };
            double weight = points.Sum(p => p.W);
            fit.Staying = weight > 0 ? points.Sum(p => p.Y * p.W) / weight : double.NaN;
            // Written with !(>=) so that a NaN staying, from zero total weight, also leaves the
            // fit unfitted.
            if (points.Count < CurveFit.MinProducts || !(fit.Staying >= CurveFit.MinStaying))
                return fit;

            double Gap(double curve)
            {
                var segment = new CoverageSegment { Curve = curve };
                double meanCover = points.Sum(p => segment.Cover(p.X) * p.W) / weight;
                // A curve that gives no positive mean cover is scored worst, so the search moves
                // away from it.
                if (!(meanCover > 0)) return double.MaxValue;
                double error = points.Sum(p => Math.Pow(p.Y - fit.Staying * segment.Cover(p.X) / meanCover, 2) * p.W);
                return Math.Sqrt(error / weight);
            }
            // The baseline: every product predicted at the mean staying share.
            double noneGap = Math.Sqrt(points.Sum(p => Math.Pow(p.Y - fit.Staying, 2) * p.W) / weight);
            // Golden-section search over [0.001, 100] down to a width of 1e-4. Each step reuses
            // one earlier Gap, so only one new Gap is computed per step. It assumes Gap has a
            // single minimum in the range.
            double lo = 0.001, hi = 100, ratio = (Math.Sqrt(5) - 1) / 2;
            double c1 = hi - ratio * (hi - lo), c2 = lo + ratio * (hi - lo);
            double g1 = Gap(c1), g2 = Gap(c2);
            while (hi - lo > 1e-4)
            {
                if (g1 <= g2) { hi = c2; c2 = c1; g2 = g1; c1 = hi - ratio * (hi - lo); g1 = Gap(c1); }
                else { lo = c1; c1 = c2; g1 = g2; c2 = lo + ratio * (hi - lo); g2 = Gap(c2); }
            }
            fit.Curve = (lo + hi) / 2;
            fit.Gap = Gap(fit.Curve);
            fit.GapWithNone = noneGap;
            // A curve counts only where it explains the staying better than none at all.
            fit.Fitted = fit.Gap < fit.GapWithNone;
            return fit;
        }

        /// <summary>
        /// A model made by hand, for a document with no substitute data: the segments and attributes given, in order, and
        /// nothing worked out. A segment or attribute that the existing model also has keeps its numbers (a weight given
        /// replaces its weight); a new one starts with a weight of 1, a default lost share of 0, no cover curve and a
        /// strength of 1 for every pair of its values.
        /// </summary>
        public static CoverageBuildResult BuildWithoutData(DocumentObj document, CoverageBuildRequest request, CoverageDemandModel existing)
        {
            var result = new CoverageBuildResult();
            if (document == null || request == null)
            {
                result.Error = "There is no document to build from.";
                return result;
            }
            if (request.Segments.Count == 0)
            {
                result.Error = "Give at least one segment.";
                return result;
            }

            var model = NewModel(request, existing?.SubstituteSetName ?? string.Empty);

            foreach (var (caption, code) in request.Segments)
            {
                var definition = new GroupDefinition { GroupName = caption, RuleDescription = code ?? string.Empty };
                if (!definition.RuleIsValid)
                {
                    result.Error = $"The rule of segment '{caption}' could not be read: '{code}'.";
                    return result;
                }
                definition.Rule?.SetIndex(document);
                // Segments are matched to the existing model by name, so a renamed segment starts
                // fresh.
                CoverageSegment kept = existing?.Segments.FirstOrDefault(seg => seg.Name == caption);
                var segment = new CoverageSegment { Definition = definition, Curve = kept?.Curve ?? 0, DefaultLostShare = kept?.DefaultLostShare ?? 0 };
                var weights = request.Weights.GetValueOrDefault(caption);
                foreach (string heading in request.Attributes.GetValueOrDefault(caption) ?? new List<string>())
                {
                    CoverageAttribute keptAttribute = kept?.Attributes.FirstOrDefault(a => a.Name == heading);
                    var attribute = new CoverageAttribute { Name = heading, Weight = keptAttribute?.Weight ?? 1, DefaultStrength = keptAttribute?.DefaultStrength ?? 1 };
                    if (keptAttribute != null)
                        foreach (var pair in keptAttribute.Strengths)
                            attribute.Strengths[pair.Key] = pair.Value;
                    // A weight given in the request overrides both the kept weight and the default
                    // of 1.
                    if (weights != null && weights.TryGetValue(heading, out double weight))
                        attribute.Weight = weight;
                    segment.Attributes.Add(attribute);
                }
                model.Segments.Add(segment);
            }

            foreach (ProductObj product in document.Products)
            {
                // Only counts the covering segments; no allocation is stored here.
                int covering = model.Segments.Count(seg => seg.Covers(product));
                if (covering == 0) result.Unallocated.Add(product);
                if (covering > 1) result.InSeveralSegments.Add(product);
            }
            model.CarryCalculatedClassifications(document);
            result.Model = model;
            return result;
        }

        /// <summary>A readable account of a build, one line per finding.</summary>
        public static List<string> Describe(CoverageBuildResult result)
        {
            var lines = new List<string>();
            if (result == null) return lines;
            if (result.Error != null)
            {
                lines.Add("Not built: " + result.Error);
                return lines;
            }
            CoverageDemandModel model = result.Model;
            lines.Add($"Model '{model.Name}' from substitute set '{model.SubstituteSetName}', {model.Segments.Count} segment(s).");
            foreach (CoverageSegmentReport report in result.Segments)
            {
                lines.Add($"Segment '{report.Name}': {report.Products} products, {report.ProductsWithData} with substitution data, {Pct(report.Demand)} of demand; " +
                          $"lost {Pct(report.LostShare)}, moved within {Pct(report.WithinShare)}, to other segments {Pct(report.ToOtherSegmentsShare)}, destination known for {Pct(report.Explained)}.");
                string curve = report.CurveFrom switch
                {
                    CurveSource.Segment => $"curve {report.Curve.ToString("0.###", CultureInfo.InvariantCulture)} fitted on the segment (gap {Pct(report.CurveFit.Gap)} against {Pct(report.CurveFit.GapWithNone)} without a curve)",
                    CurveSource.Overall => $"curve {report.Curve.ToString("0.###", CultureInfo.InvariantCulture)} from all segments",
                    _ => "no curve (too little data)",
                };
                lines.Add($"  {curve}." + (string.IsNullOrEmpty(report.Note) ? string.Empty : " " + report.Note));
                if (report.Used.Count > 0)
                    lines.Add("  Attributes: " + string.Join("; ", report.Used.Select(u => $"{u.Attribute} ({u.Values} values, gain {Pct(u.Explained)}, weight {report.Weights.FirstOrDefault(w => w.Label == u.Attribute).Weight.ToString("0.##", CultureInfo.InvariantCulture)})")) + ".");
                if (report.NotUsed.Count > 0)
                    lines.Add("  Not used: " + string.Join("; ", report.NotUsed.Select(n => $"{n.Attribute} ({n.Reason})")) + ".");
                foreach (var check in report.Checks)
                    lines.Add($"  Check: demand kept {Pct(check.Observed)} observed, {Pct(check.Model)} by the model.");
            }
            if (result.Unallocated.Count > 0)
                lines.Add($"{result.Unallocated.Count} product(s) in no segment, {Pct(result.UnallocatedDemandShare)} of demand: nothing moves to or from them.");
            if (result.InSeveralSegments.Count > 0)
                lines.Add($"{result.InSeveralSegments.Count} product(s) in more than one segment: each goes to the first segment that takes it.");
            if (model.ScalesNote != null) lines.Add(model.ScalesNote);
            return lines;
        }
    }
}
