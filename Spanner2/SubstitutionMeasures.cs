#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Spanner2
{
    /// <summary>
    /// The data the Substitutions report needs: substitution rates per product, where unmatched
    /// substitute IDs went, the circles of the reciprocal-substitute network, and the redundancy
    /// penalty.
    ///
    /// Every input is <see cref="DocumentObj"/>'s own substitute data, so these measures are plain
    /// functions of the loaded document: open the same .spn and you get the same numbers. Circles
    /// are therefore a display grouping, not optimiser state, and are recomputed rather than stored.
    ///
    /// Everything is computed for exactly one scope: the selected planogram's range.
    ///
    /// Group demand:
    ///   an in-range member satisfies its own demand; an out-of-range member satisfies only what it
    ///   transfers into the range (within the group: what it transfers to in-range group members).
    ///
    /// Redundancy: the transfer matrix is normalized to at most 99.9% of a source's demand;
    /// unmatched substitutes stay out of the matrix.
    /// </summary>
    public static class SubstitutionMeasures
    {
        /// <summary>
        /// How many transitive substitution transfers are counted (r + r^2 + ...) when the circles
        /// are found.
        /// </summary>
        public const int CirclePathSteps = 4;

        /// <summary>
        /// The inverse matrix of the transfer network is only computed when the in-range products
        /// with demand do not exceed this many products.
        /// </summary>
        public const int MaxRedundancyProducts = 800;

        /// <summary>
        /// Fires on the document's dispatcher after a Spanner-side recalculation so an open
        /// Substitutions Analysis can redraw and refresh its validation.
        /// </summary>
        public static event Action<PlanogramObj>? Refreshed;

        /// <summary>
        /// Fires after a scheduled refresh has processed every planogram it covers.
        /// </summary>
        public static event Action<DocumentObj>? RefreshDone;

        /// <summary>
        /// The measures for the planogram's selected scope, recalculated when the range signature
        /// changed. Null when the document has no usable substitutions at all.
        /// </summary>
        public static SubstitutionMeasuresResult? For(PlanogramObj planogram)
        {
            if (planogram == null || planogram.Doc == null)
            {
                return null;
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                // Measures live on the planogram and are changed only on the dispatcher thread, so
                // calls from other threads wait for the result there.
                return dispatcher.Invoke(() => For(planogram));
            }

            Ensure(planogram);
            return planogram.substitutionMeasures;
        }

        private static Boolean Ensure(PlanogramObj planogram)
        {
            var doc = planogram.Doc!;
            // When the document has no substitutes the stored measures are cleared, so the report
            // sees null instead of figures left over from older data.
            if (doc.Substitutes == null || doc.Substitutes.Count == 0)
            {
                planogram.substitutionMeasures = null;
                planogram.substitutionMeasuresStale = false;
                return false;
            }

            if (!planogram.substitutionMeasuresStale && planogram.substitutionMeasures != null)
            {
                return false;
            }

            var signature = RangeSignature.Of(planogram);
            var changed = false;
            // A stale flag alone does not force a recalculation; only a different range signature
            // does, and in that case the method returns false so no Refreshed event fires.
            if (planogram.substitutionMeasures == null || !signature.SameAs(planogram.substitutionMeasures.Signature))
            {
                planogram.substitutionMeasures = Calculate(doc, signature);
                changed = true;
            }

            planogram.substitutionMeasuresStale = false;
            return changed;
        }

        /// <summary>
        /// Recalculate the selected and comparison planograms' stale measures on the dispatcher,
        /// coalesced, and notify listeners.
        /// </summary>
        public static void ScheduleRefresh(DocumentObj doc)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (doc == null || dispatcher == null || doc.substitutionRefreshScheduled)
            {
                return;
            }

            // This flag folds every request made before the callback runs into a single refresh.
            // It is cleared at the start of the callback, so a change that happens during the
            // refresh schedules another.
            doc.substitutionRefreshScheduled = true;
            dispatcher.BeginInvoke(new Action(() =>
            {
                doc.substitutionRefreshScheduled = false;
                try
                {
                    // Distinct keeps a planogram that is both selected and compared from being
                    // recalculated and announced twice.
                    foreach (var pln in new[] { doc.SelectedPlanogram, doc.ComparisonPlan }.Where(pln => pln != null).Distinct())
                    {
                        if (Ensure(pln))
                        {
                            Refreshed?.Invoke(pln);
                        }
                    }

                    RefreshDone?.Invoke(doc);
                }
                catch (Exception ex)
                {
                    MainWindow.SharedApp.ProcessError(ex);
                }
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>The display name of a classification heading (clusters keep their own name).</summary>
        public static string ScopeDisplay(RangeScope scope) => scope switch
        {
            RangeScope.Group => SpannerLanguage.Group,
            RangeScope.Department => SpannerLanguage.Department,
            RangeScope.Category => SpannerLanguage.Category,
            RangeScope.SubCategory => SpannerLanguage.Sub_Category,
            RangeScope.Cluster => SpannerLanguage.Cluster,
            RangeScope.Region => SpannerLanguage.Region,
            RangeScope.Status => SpannerLanguage.Status,
            RangeScope.Document => SpannerLanguage.Document,
            _ => SpannerLanguage.Planogram,
        };

        /// <summary>
        /// Every planogram sharing that classification value of the selected range (all planograms
        /// for scope Document, just the selected planogram for scope Planogram or when it has no
        /// value for the classification).
        /// </summary>
        public static IEnumerable<PlanogramObj> RangePlanograms(PlanogramObj planogram)
        {
            var doc = planogram.Doc!;
            var scope = doc.SubstitutionRangeScope;

            if (scope == RangeScope.Document)
            {
                return doc.Planograms;
            }

            if (scope == RangeScope.Planogram)
            {
                return new[] { planogram };
            }

            var key = scope.ToString();
            var value = planogram.Classification(key);
            // A planogram with no value for the classification is treated as a range of its own,
            // not grouped with others that also lack one.
            if (string.IsNullOrEmpty(value))
            {
                return new[] { planogram };
            }

            return doc.Planograms.Where(pln => pln == planogram
                || string.Equals(pln.Classification(key), value, StringComparison.Ordinal));
        }

        /// <summary>
        /// One group's share of THIS planogram's linear shelf space: the summed Width of this
        /// planogram's positions whose product belongs to the group, divided by the planogram's
        /// linear space. Positions whose product is null count as nothing.
        /// </summary>
        public static double SpaceShare(PlanogramObj planogram, SubstitutionGroupMeasures group)
        {
            if (planogram == null || group == null) return double.NaN;

            double spaceA = planogram.LinearSpace;
            if (spaceA <= 0) return double.NaN;

            double spaceL = planogram.Positions()
                .Where(psn => group.Products.Contains(psn.Product!))
                .Sum(psn => psn.Width);

            return spaceL / spaceA;
        }

        public const double CirclePathPrune = 0.0005;
        private const double MaxRowShare = 0.999;

        /// <summary>A demand or rate is usable when it is finite and positive.</summary>
        private static Boolean Usable(double d) => double.IsFinite(d) && d > 0;

        private static double Positive(double d) => Usable(d) ? d : 0;

        /// <summary>
        /// Everything the Substitutions report shows, for one range. Pure function of <paramref
        /// name="doc">document state</paramref> (the loaded .spn): same file, same numbers.
        /// </summary>
        public static SubstitutionMeasuresResult Calculate(DocumentObj doc, RangeSignature signature)
        {
            int index = signature.SubstituteIndex;
            var range = signature.Range;

            // The first pass creates every product's entry before any transfers are added, so the
            // second pass can credit a substitute that comes later in the list.
            var measures = new Dictionary<ProductObj, ProductSubstitutionMeasures>(doc.Products.Count);
            foreach (var pr in doc.Products)
            {
                var sub = SubstitutionOf(pr, index);
                measures[pr] = new ProductSubstitutionMeasures
                {
                    Product = pr,
                    InRange = range.Contains(pr),
                    Demand = sub == null ? 0 : Positive(sub.totalDemand),
                    LostDemand = sub == null ? 0 : Positive(sub.lostDemand),
                    Share = signature.Share,
                };
            }

            foreach (var pr in doc.Products)
            {
                var sub = SubstitutionOf(pr, index);
                if (sub == null) continue;

                var m = measures[pr];
                foreach (var sv in sub.Substitutes)
                {
                    double transfer = Positive(sv.transferredDemand);
                    if (sv.Product == null)
                    {
                        // A substitute with no product but a non-empty ID counts as unmatched; an
                        // entry with neither is ignored entirely.
                        if (!string.IsNullOrEmpty(sv.ID))
                        {
                            m.UnmatchedSubstitutes++;
                            m.TransferToUnmatched += transfer;
                        }
                        continue;
                    }

                    // A product listed as its own substitute is skipped here, and likewise in the
                    // group and redundancy sums.
                    if (sv.Product == pr)
                    {
                        continue;
                    }

                    m.Substitutes++;
                    if (range.Contains(sv.Product))
                    {
                        m.SubstitutesInRange++;
                        m.TransferToRange += transfer;
                    }
                    else
                    {
                        m.TransferOutOfRange += transfer;
                    }

                    if (measures.TryGetValue(sv.Product, out var other))
                    {
                        // SubstituteOf counts every referencing source. Transfers from in-range
                        // sources go to TransferFromRange; transfers from out-of-range sources go
                        // to StandInDemand, meaning demand this product picks up for products
                        // missing from the range.
                        other.SubstituteOf++;
                        if (m.InRange)
                        {
                            other.SubstituteOfInRange++;
                            other.TransferFromRange += transfer;
                        }
                        else
                        {
                            other.StandInDemand += transfer;
                        }
                    }
                }
            }

            CalculateRedundancy(doc, measures, range, index);

            // Groups and circles. The Groups KPI is the document's configured products classification
            // (doc.ClassificationHeadings, by heading NAME); it is not computed when that heading is missing.
            var groups = new List<SubstitutionGroupMeasures>();
            int headingIndex = string.IsNullOrEmpty(signature.GroupHeading) ? -1 : doc.ClassificationHeadings.IndexOf(signature.GroupHeading);

            if (headingIndex >= 0)
            {
                foreach (var g in doc.Products
                    .Where(pr => headingIndex < pr.Classifications.Count && measures[pr].Demand > 0)
                    .GroupBy(pr => pr.Classifications[headingIndex] ?? string.Empty))
                {
                    groups.Add(GroupMeasures(g.Key, g.ToList(), measures, range, index));
                }
            }

            SetDemandShares(groups);

            var circles = CirclesFor(doc, signature);
            var circleGroups = new List<SubstitutionGroupMeasures>();
            for (int c = 0; c < circles.Members.Count; c++)
            {
                var members = circles.Members[c];
                var name = $"{SpannerLanguage.Circle} {c + 1}: {members[0].Name}";
                var group = GroupMeasures(name, members, measures, range, index);
                circleGroups.Add(group);

                foreach (var pr in members)
                {
                    if (measures.TryGetValue(pr, out var m))
                    {
                        m.Circle = group;

                        // The share of the product's link weight that stays inside its own circle.
                        m.CircleMembership = circles.Membership.TryGetValue(pr, out var membership)
                            ? membership
                            : double.NaN;
                    }
                }
            }

            SetDemandShares(circleGroups);

            return new SubstitutionMeasuresResult
            {
                Signature = signature,
                Products = measures,
                Groups = groups.OrderByDescending(g => g.Demand).ToList(),
                Circles = circleGroups,
            };
        }

        private static SubstitutionGroupMeasures GroupMeasures(string name, List<ProductObj> members,
            Dictionary<ProductObj, ProductSubstitutionMeasures> measures, HashSet<ProductObj> range, int index)
        {
            var group = new SubstitutionGroupMeasures { Name = name, Products = members };

            var memberSet = new HashSet<ProductObj>(members);
            double redundancyNumerator = 0, redundancyDenominator = 0;

            foreach (var pr in members)
            {
                if (!measures.TryGetValue(pr, out var m)) continue;

                group.Demand += m.Demand;

                if (m.InRange)
                {
                    group.InRange++;
                    group.SatisfiedDemand += m.Demand;
                    group.SatisfiedWithinGroup += m.Demand;

                    // Group redundancy is the demand-weighted mean over in-range members with a
                    // finite score; if none have one, the group's value is left unset.
                    if (double.IsFinite(m.Redundancy) && m.Demand > 0)
                    {
                        redundancyNumerator += m.Redundancy * m.Demand;
                        redundancyDenominator += m.Demand;
                    }
                    continue;
                }

                // An out-of-range product satisfies only the demand it transfers into the range,
                // and within the group only what goes to in-range group members.
                group.SatisfiedDemand += Math.Min(m.Demand, m.TransferToRange);

                var sub = SubstitutionOf(pr, index);
                if (sub != null)
                {
                    double withinGroup = sub.Substitutes
                        .Where(sv => sv.Product != null && sv.Product != pr && memberSet.Contains(sv.Product) && range.Contains(sv.Product))
                        .Sum(sv => Positive(sv.transferredDemand));
                    group.SatisfiedWithinGroup += Math.Min(m.Demand, withinGroup);
                }
            }

            if (redundancyDenominator > 0)
            {
                group.Redundancy = redundancyNumerator / redundancyDenominator;
            }

            return group;
        }

        private static void SetDemandShares(List<SubstitutionGroupMeasures> groups)
        {
            double total = groups.Sum(g => g.Demand);
            // When the groups have no total demand, DemandShare stays unset rather than being
            // divided by zero.
            if (total <= 0) return;
            foreach (var g in groups)
            {
                g.DemandShare = g.Demand / total;
            }
        }

        private static void CalculateRedundancy(DocumentObj doc, Dictionary<ProductObj, ProductSubstitutionMeasures> measures, HashSet<ProductObj> range, int index)
        {
            // Only in-range products with positive demand become nodes. Beyond
            // MaxRedundancyProducts the dense inversion is skipped and every Redundancy keeps its
            // default value.
            var nodes = range.Where(pr => measures.TryGetValue(pr, out var m) && m.Demand > 0).ToList();
            int count = nodes.Count;
            if (count == 0 || count > MaxRedundancyProducts)
            {
                return;
            }

            var positionOf = new Dictionary<ProductObj, int>(count);
            for (int i = 0; i < count; i++)
            {
                positionOf[nodes[i]] = i;
            }

            // I - R: row i holds each in-range substitute's share of product i's demand.
            var matrix = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseIdentity(count);
            for (int i = 0; i < count; i++)
            {
                foreach (var (j, share) in TransferShares(nodes[i], measures[nodes[i]].Demand, index, positionOf))
                {
                    matrix[i, j] -= share;
                }
            }
            var inverse = matrix.Inverse();

            for (int i = 0; i < count; i++)
            {
                double diagonal = inverse[i, i];
                // The diagonal of (I − R)^-1 is 1 plus the expected demand that returns to product
                // i through chains of substitutes; 1 − 1/diagonal turns it into a 0..1 score.
                // Example: diagonal 1.25 gives 0.2, diagonal 1 (nothing returns) gives 0. Anything
                // non-finite or below 1 is reported as NaN rather than clamped.
                measures[nodes[i]].Redundancy = double.IsFinite(diagonal) && diagonal >= 1 ? Math.Max(0, 1 - 1 / diagonal) : double.NaN;
            }
        }

        /// <summary>
        /// The source's transferred-demand shares by product position: transferredDemand ÷
        /// <paramref name="demand"/>, scaled down so that together they never exceed 99.9% of it.
        /// </summary>
        private static List<(int Position, double Share)> TransferShares(ProductObj product, double demand, int index, Dictionary<ProductObj, int> positionOf)
        {
            var shares = new List<(int Position, double Share)>();
            var sub = SubstitutionOf(product, index);
            if (sub == null || demand <= 0)
            {
                return shares;
            }

            var byPosition = new Dictionary<int, double>();
            foreach (var sv in sub.Substitutes)
            {
                // Only products present in positionOf take part, so unmatched IDs, self-references
                // and products outside the node set never enter the matrix or the walk.
                if (sv.Product == null || sv.Product == product || !positionOf.TryGetValue(sv.Product, out var position))
                {
                    continue;
                }

                double d = Positive(sv.transferredDemand);
                if (d <= 0) continue;
                // Several substitute entries can point at the same product; their shares are added
                // into one position instead of the last one replacing the others.
                byPosition[position] = byPosition.TryGetValue(position, out var v) ? v + d / demand : d / demand;
            }

            double total = byPosition.Values.Sum();
            // Capping every row sum below 1 keeps I − R strictly diagonally dominant, so it can be
            // inverted and the walk series r + r^2 + ... converges. Example: shares 0.6 and 0.6
            // sum to 1.2, so both are scaled by 0.999/1.2 and become 0.4995 each.
            double factor = total >= MaxRowShare ? MaxRowShare / total : 1.0;

            foreach (var pair in byPosition)
            {
                shares.Add((pair.Key, pair.Value * factor));
            }
            return shares;
        }

        /// <summary>
        /// Reciprocal-substitutability circles, cached on the document while the substitute index,
        /// data version and product count are unchanged. Each product's transfer shares are walked
        /// up to <see cref="CirclePathSteps"/> steps (contributions below
        /// <see cref="CirclePathPrune"/> are pruned); two products are linked by the product of
        /// their mutual walk weights, and the linked graph is split into communities by Louvain.
        /// </summary>
        private static SubstitutionCircles CirclesFor(DocumentObj doc, RangeSignature signature)
        {
            var previous = doc.substitutionCircles;
            // The cache key has no range in it: circles are built over every product with demand,
            // not just the selected range, so a change of range alone reuses them.
            if (previous != null
                && previous.SubstituteIndex == signature.SubstituteIndex
                && previous.DataVersion == signature.DataVersion
                && previous.ProductCount == signature.ProductCount)
            {
                return previous;
            }

            previous = FindCircles(doc, signature);
            doc.substitutionCircles = previous;
            return previous;
        }

        private static SubstitutionCircles FindCircles(DocumentObj doc, RangeSignature signature)
        {
            // Nodes are ordered by descending demand, and Louvain visits nodes in index order, so
            // this ordering fixes how ties resolve and makes the circles reproducible.
            var nodes = doc.Products
                .Where(pr => SubstitutionOf(pr, signature.SubstituteIndex) is SubstitutionObj sub && Usable(sub.totalDemand))
                .OrderByDescending(pr => SubstitutionOf(pr, signature.SubstituteIndex)!.totalDemand)
                .ToList();
            int count = nodes.Count;
            var nodeIndex = new Dictionary<ProductObj, int>(count);
            for (int i = 0; i < count; i++)
            {
                nodeIndex[nodes[i]] = i;
            }

            var shares = new List<(int Position, double Share)>[count];
            for (int i = 0; i < count; i++)
            {
                shares[i] = TransferShares(nodes[i], Positive(SubstitutionOf(nodes[i], signature.SubstituteIndex)!.totalDemand), signature.SubstituteIndex, nodeIndex);
            }

            var walk = new Dictionary<int, double>[count];
            for (int source = 0; source < count; source++)
            {
                var accumulated = new Dictionary<int, double>();
                // The walk starts with weight 1 at the source, but the source's own weight is not
                // counted; only the later steps add into accumulated, so a path that returns to
                // the source ends up there.
                var front = new Dictionary<int, double> { [source] = 1 };
                for (int step = 0; step < SubstitutionMeasures.CirclePathSteps && front.Count > 0; step++)
                {
                    var next = new Dictionary<int, double>();
                    foreach (var (at, weight) in front)
                    {
                        foreach (var (to, share) in shares[at])
                        {
                            double distance = weight * share;
                            // Contributions below the prune value are dropped before they spread,
                            // which bounds the frontier size over the four steps.
                            if (distance < CirclePathPrune) continue;
                            next[to] = next.TryGetValue(to, out var v) ? v + distance : distance;
                        }
                    }
                    foreach (var (to, distance) in next)
                    {
                        accumulated[to] = accumulated.TryGetValue(to, out var v) ? v + distance : distance;
                    }
                    front = next;
                }
                walk[source] = accumulated;
            }

            var links = new Dictionary<int, double>[count];
            for (int i = 0; i < count; i++)
                links[i] = new Dictionary<int, double>();
            for (int i = 0; i < count; i++)
            {
                foreach (var (j, distance) in walk[i])
                {
                    // Only pairs that reach each other in both directions are linked, and each
                    // pair is handled once (j > i) and stored symmetrically, which makes the graph
                    // undirected as Louvain needs.
                    if (j <= i || !walk[j].TryGetValue(i, out var inverse)) continue;
                    double between = distance * inverse;
                    if (between <= 0) continue;
                    links[i][j] = between;
                    links[j][i] = between;
                }
            }

            var circleOf = Louvain(links, count);
            var members = circleOf.Select((c, i) => (Circle: c, Node: i))
                .GroupBy(t => t.Circle)
                .Select(g => g.Select(t => nodes[t.Node]).ToList())
                .OrderByDescending(c => c.Sum(pr => SubstitutionOf(pr, signature.SubstituteIndex)!.totalDemand))
                .ToList();

            var circleIndex = new Dictionary<ProductObj, int>(count);
            for (int c = 0; c < members.Count; c++)
            {
                foreach (var pr in members[c])
                {
                    circleIndex[pr] = c;
                }
            }

            var membership = new Dictionary<ProductObj, double>(count);
            for (int i = 0; i < count; i++)
            {
                double total = links[i].Values.Sum();
                if (total <= 0)
                {
                    membership[nodes[i]] = double.NaN;
                    continue;
                }

                double into = links[i].Where(kv => circleOf[kv.Key] == circleOf[i]).Sum(kv => kv.Value);
                membership[nodes[i]] = into / total;
            }

            return new SubstitutionCircles
            {
                SubstituteIndex = signature.SubstituteIndex,
                DataVersion = signature.DataVersion,
                ProductCount = signature.ProductCount,
                Members = members,
                CircleIndex = circleIndex,
                Membership = membership,
            };
        }

        /// <summary>
        /// The multi-level Louvain method on a weighted, undirected node/edge structure. Each pass
        /// runs the local-moves phase until no move improves modularity and then collapses every
        /// community into one super-node (self-loops carrying the internal weight), repeating until
        /// no level yields a move or no further collapse is possible.
        /// </summary>
        private static int[] Louvain(Dictionary<int, double>[] links, int n, double resolution = 1.0)
        {
            var node = Enumerable.Range(0, n).ToArray();
            var graph = links;
            // At most 20 levels, and a single remaining node ends the loop.
            for (int pass = 0, size = n; pass < 20 && size > 1; pass++)
            {
                var move = LouvainLevel(graph, size, resolution, out var moved);
                if (!moved) break; // no node changed community at this level — converged
                var renumber = new Dictionary<int, int>();
                for (int i = 0; i < size; i++)
                {
                    if (!renumber.ContainsKey(move[i]))
                        renumber[move[i]] = renumber.Count;
                }
                int next = renumber.Count;
                for (int i = 0; i < n; i++)
                {
                    // node[i] maps each original product to its community at the current level;
                    // composing it through every level's renumbering gives the final circle index.
                    node[i] = renumber[move[node[i]]];
                }
                // No communities merged at this level, so collapsing would rebuild the same graph;
                // the result is final.
                if (next == size) break;
                var contracted = new Dictionary<int, double>[next];
                for (int i = 0; i < next; i++)
                {
                    contracted[i] = new Dictionary<int, double>();
                }
                for (int i = 0; i < size; i++)
                {
                    int ci = renumber[move[i]];
                    foreach (var (j, weight) in graph[i])
                    {
                        int cj = renumber[move[j]];
                        // Edges between members of the same community add up into a self-loop on
                        // the super-node, which keeps each super-node's strength equal to the sum
                        // of its members' strengths.
                        contracted[ci][cj] = contracted[ci].TryGetValue(cj, out var v) ? v + weight : weight;
                    }
                }
                graph = contracted;
                size = next;
            }
            return node;
        }

        /// <summary>
        /// One level of Louvain: node strengths k_i (weighted degree), m = Σ k_i, Σ_tot per
        /// community. A move of node i from its community to community c is graded by
        /// k_{i,c} − γ · Σ_tot(c) · k_i / m; nodes are visited in index order and every accepted
        /// move updates the bookkeeping — deterministic given the input order. Nodes with
        /// k_i = 0 keep their own community.
        /// </summary>
        private static int[] LouvainLevel(Dictionary<int, double>[] graph, int size, double resolution, out bool movedAny)
        {
            var strength = new double[size];
            double total = 0;
            for (int i = 0; i < size; i++)
            {
                strength[i] = graph[i].Values.Sum();
                total += strength[i];
            }
            var community = Enumerable.Range(0, size).ToArray();
            var undividedEnergy = (double[])strength.Clone();
            movedAny = false;
            if (total <= 0)
                return community;
            bool moved = true;
            // At most 50 sweeps per level, so the loop ends even if moves keep happening.
            for (int pass = 0; moved && pass < 50; pass++)
            {
                moved = false;
                for (int i = 0; i < size; i++)
                {
                    // Nodes with no link weight stay alone; a singleton product forms its own
                    // circle.
                    if (strength[i] <= 0) continue;
                    int home = community[i];
                    var weight = new Dictionary<int, double>();
                    foreach (var (j, v) in graph[i])
                    {
                        // Self-loops of super-nodes are left out of the neighbour weights, because
                        // they do not change when the node moves.
                        if (j == i) continue;
                        weight[community[j]] = weight.TryGetValue(community[j], out var w) ? w + v : v;
                    }
                    // The node's strength is taken out of its home total here and added back to
                    // whichever community is chosen below, keeping the Σ_tot bookkeeping balanced
                    // after every visit.
                    undividedEnergy[home] -= strength[i];
                    // The home grade is taken after node i has been removed from its own
                    // community's total, so staying and moving are compared on the same footing.
                    double bestGrade = (weight.TryGetValue(home, out var homeWeight) ? homeWeight : 0) - resolution * undividedEnergy[home] * strength[i] / total;
                    int chosen = home;
                    foreach (var (candidate, w) in weight)
                    {
                        double grade = w - resolution * undividedEnergy[candidate] * strength[i] / total;
                        // The 1e-12 margin stops ties and rounding noise from moving a node back
                        // and forth between equal communities, which is what lets the pass loop
                        // end.
                        if (grade > bestGrade + 1e-12) // strict improvement only
                        {
                            bestGrade = grade;
                            chosen = candidate;
                        }
                    }
                    undividedEnergy[chosen] += strength[i];
                    if (chosen != home)
                    {
                        community[i] = chosen;
                        moved = true;
                        movedAny = true;
                    }
                }
            }
            return community;
        }

        internal static SubstitutionObj? SubstitutionOf(ProductObj product, int index)
        {
            return product.Substitutes != null && index >= 0 && index < product.Substitutes.Count ? product.Substitutes[index] : null;
        }

        /// <summary>
        /// The Change Log action names that describe a substitution DATA change.
        /// </summary>
        internal static readonly HashSet<string> DataActions = new HashSet<string>(StringComparer.Ordinal)
        {
            "Add Substitute Data",
            "Clear Substitute Data",
            "Delete Substitute Data",
            "Manage Substitute Data",
            "Add Substition Transfer Data",
            "Update Substition Transfer Data",
            "Overwrite Substition Transfer Data",
            "Move Substitutes Up",
            "Update Total Lost Demand",
            "Edit Product",
            "Change Product Data",
            "Merge Products",
            "Merge Many Products",
            "Change Product ID",
            "Add Product Match",
            "Change Product Matches",
        };
    }
}
