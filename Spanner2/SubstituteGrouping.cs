/*
 * Groups products into nested levels by how much demand they pass to one another as substitutes,
 * using either of two searches. GroupFromBottom merges groups upward, scoring pairs of groups with
 * a pair matrix built from each product's substitute list. GroupFromTop bisects a transfer net
 * recursively, then cuts the resulting tree at a few strengths. Both return a Grouping whose
 * per-product indices run finest level first, with products ordered so that every group at every
 * level is contiguous. Describe takes such a grouping back and scores each division and each
 * product's hold on its top group, reusing the transfer net and partition scoring of the top down
 * search.
 */
namespace Spanner2
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class SubstituteGrouping
    {
        /*
            Partial permutations would not apply to the top down search, because each split simply
            partitions it's members into two parts.

            The top down search turns its threshold into a lower bound on split quality, so it can
            terminate at a natural boundary within a unimodal distribution of divergences.
        */
        /// <summary>Both sides of a proposed division need at least this many members to count as a level worth cutting, and each seed must seed a side of at least this size.</summary>
        public const int TopDownMinPartSize = 2;

        /// <summary>Number of extreme seed pairs taken from the suitable list before the splitter keeps whichever pair yields the tightest split.</summary>
        public const int TopDownSeedPairs = 6;

        /// <summary>Cut depths examined between the split threshold and a full split, specifying every way a tree with k splits can be read as a grouping with up to k + 1 groups.</summary>
        public const int TopDownBands = 3;

        /// <summary>Quality lead the affinity for each cutting to proceed must show over the cutting that stands without it, as a fraction of its flow, before the hinted cutting passes the same test as a randomly seeded one.</summary>
        public const double EdgeProductMargin = 0.15;

        /// <summary>Fraction of the conclusion the product's classification has to match the classification associated with the cutting the product is drawn toward for an edge product to be handed over, despite the ranking saying otherwise.</summary>
        public const double ClassificationMatchMinimum = 0.5;

        /// <summary>
        /// A grouping of products and their indices.
        /// </summary>
        public sealed class Grouping
        {
            /// <summary>All products picked for inclusion in the grouping.</summary>
            public List<ProductObj> Products { get; } = new List<ProductObj>();
            /// <summary>For each of the products, its group index on every level, the finest level first.</summary>
            public List<List<int>> Indices { get; } = new List<List<int>>();
            /// <summary>Names available for each group per level.</summary>
            public List<List<string>> GroupNames { get; } = new List<List<string>>();
        }

        /// <summary>
        /// Pairs a product with its group index at each level of the bottom up search.
        /// GroupFromBottom appends one index per level it creates, so the list ends with the
        /// coarsest level.
        /// </summary>
        private sealed class GroupedProduct
        {
            public ProductObj product;
            public List<int> indices;

            public GroupedProduct(ProductObj product, List<int> indices)
            {
                this.product = product;
                this.indices = indices;
            }
        }
        /// <summary>
        /// Probability of the product appearing in both substitutes combined relative to the sales of both products.
        /// </summary>
        public sealed class PairCell
        {
            public double Total { get; }
            public double Mutual { get; }
            /// <summary>
            /// Mutual divided by Total, clamped to the range 0 to 1, and 0 when Total is not
            /// positive.
            /// </summary>
            public double Percent =>
                Total <= 0 ? 0 : Math.Max(0, Math.Min(1, Mutual / Total));
            public PairCell(double total, double mutual)
            {
                Total = total;
                Mutual = mutual;
            }
        }
        

        /// <summary>
        /// Pairwise matrix of the probability of the product appearing in both substitutes combined relative to 
        /// the sales of both products.
        /// </summary>
        public sealed class PairMatrix
        {
            public List<ProductObj> Products { get; }
            /// <summary>
            /// Maps each product to its row and column in Cells; filled by MakePairMatrix.
            /// </summary>
            public Dictionary<ProductObj, int> Index { get; } = new ();

            /// <summary>Indexed by [i][j]; each row has a cell for every product.</summary>
            public List<List<PairCell>> Cells { get; } = new ();
            
            public PairMatrix(List<ProductObj> products)
            {
                Products = products;
            }
            public double MutualPercent(ProductObj prod1, ProductObj prod2)
            {
                return MutualPercent(new List<ProductObj> { prod1 }, new List<ProductObj> { prod2 });
            }
            /// <summary>
            /// Probability of the products in both substitutes combined relative to the sales of both products.
            /// </summary>
            public double MutualPercent(List<ProductObj> prods1, List<ProductObj> prods2)
            {
                // Sums the cells for every ordered pair from prods1 to prods2 and divides the
                // summed mutual demand by the summed total. Products missing from Index, and pairs
                // with no cell, add nothing. A row is filled only from its own product's
                // substitute list, so swapping the arguments can give a different result. Example:
                // cells of (150, 15) and (80, 4) give 19 / 230, about 0.083.
                double total = 0; double mut = 0;
                foreach (var a in prods1)
                {
                    if (!Index.TryGetValue(a, out int r))
                        continue;
                    foreach (var b in prods2)
                    {
                        if (!Index.TryGetValue(b, out int c))
                            continue;
                        var cell = Cells[r][c];
                        if (cell == null)
                            continue;
                        total += cell.Total;
                        mut += cell.Mutual;
                    }
                }
                // Returns 0 rather than dividing when no demand was found.
                if (mut <= 0 || total <= 0)
                    return 0;
                return mut / total;
            }
        }

        /// <summary>
        /// Keeps the products that meet every test: positive total demand and at least one
        /// substitute at substituteIndex, named as a substitute by some product in the same input,
        /// and not in excluded. A null excluded skips the last test.
        /// </summary>
        public static List<ProductObj> GroupableProducts(
            IEnumerable<ProductObj> products, int substituteIndex, ICollection<ProductObj> excluded)
        {
            var lst = products.ToList();
            // Every product that some input product lists as a substitute; a product reachable
            // only from outside the input is not counted.
            var substitutes = lst
                .SelectMany(pr => pr.Substitutes[substituteIndex].Substitutes)
                .Where(sv => sv.Product != null)
                .Select(sv => sv.Product)
                .ToHashSet();

            return lst
                .Where(pr => pr.Substitutes[substituteIndex].totalDemand > 0 &&
                             pr.Substitutes[substituteIndex].Substitutes.Count > 0)
                .Where(pr => substitutes.Contains(pr) && (excluded == null || !excluded.Contains(pr)))
                .ToList();
        }

        /// <summary>
        /// Fills Cells[i][j] only when product i lists product j as a substitute and j is in the
        /// list; all other cells stay null. Each cell holds the combined total demand of both
        /// products and the demand transferred in both directions. A pair with demands 100 and 50
        /// that pass 10 and 5 to each other gets Total 150 and Mutual 15.
        /// </summary>
        public static PairMatrix MakePairMatrix(List<ProductObj> products, int substituteIndex)
        {
            var mat = new PairMatrix(products);

            // Index and rows are all created first, so the second loop can look up any product's
            // position.
            for (int i = 0; i < products.Count; i++)
            {
                mat.Index.Add(products[i], i);
                mat.Cells.Add(Enumerable.Repeat<PairCell>(null, products.Count).ToList());
            }
            for (int i = 0; i < products.Count; i++)
            {
                foreach (var subst in products[i].Substitutes[substituteIndex].Substitutes)
                {
                    if (subst.Product is null)
                        continue;
                    // Any exception while building one cell is caught and leaves that cell null,
                    // which MutualPercent skips.
                    try
                    {
                        if (mat.Index.ContainsKey(subst.Product))
                        {
                            int otherProductIndex = mat.Index[subst.Product];
                            // The reverse transfer counts only if the substitute lists this
                            // product back; otherwise it adds 0.
                            var reverseSubst = subst.Product.Substitutes[substituteIndex].Substitutes
                                .FirstOrDefault(sv => sv.Product == products[i]);
                            double total = subst.Product.Substitutes[substituteIndex].totalDemand +
                                           products[i].Substitutes[substituteIndex].totalDemand;
                            double mutual = (reverseSubst == null ? 0 : reverseSubst.TransferredDemand) +
                                            subst.transferredDemand;
                            mat.Cells[i][otherProductIndex] = new PairCell(total, mutual);
                        }
                    }
                    catch { }
                }
            }
            return mat;
        }

        /// <summary>
        /// One split in a finished grouping: where it was made and how well it holds on to the demand of its parts.
        /// </summary>
        public sealed class Division
        {
            /// <summary>
            /// Level of the parts being compared, 1 being the finest. At the top level the parent
            /// is the whole collection and GroupIndex is 0.
            /// </summary>
            public int Level { get; set; }
            public bool WholeCollection { get; set; }
            public int GroupIndex { get; set; }
            /// <summary>
            /// Lowest position, in the product list given to Describe, among the parent's products.
            /// </summary>
            public int FirstPosition { get; set; }
            public int ProductCount { get; set; }
            public int PartCount { get; set; }
            /// <summary>
            /// Quality, Retained and FairShare come from the SplitScore of the parent divided into
            /// its parts.
            /// </summary>
            public double Quality { get; set; }
            public double Retained { get; set; }
            public double FairShare { get; set; }
            /// <summary>
            /// Heading, or two headings joined with " + ", whose values best match the parts. It is
            /// null when the gain is too small, while ClassificationAccuracy is still filled.
            /// </summary>
            public string Classification { get; set; }
            public double ClassificationAccuracy { get; set; }
        }
        /// <summary>
        /// A product together with the nearest top level group other than its own.
        /// </summary>
        public sealed class Edge
        {
            public ProductObj Product { get; set; }
            /// <summary>
            /// Position of the product in the list given to Describe.
            /// </summary>
            public int Position { get; set; }
            /// <summary>
            /// Affinity to its own group minus affinity to the group at NextGroupIndex, as a
            /// fraction of the product's flow. It is negative when another group attracts the
            /// product more.
            /// </summary>
            public double Margin { get; set; }
            public int NextGroupIndex { get; set; }
            /// <summary>
            /// Name of that group at the top level, or empty when groupNames has none for it.
            /// </summary>
            public string NextGroup { get; set; }
        }
        /// <summary>
        /// Things worth reading off a finished grouping, without repeating any of the measurement or naming work.
        /// </summary>
        public sealed class ReadOuts
        {
            /// <summary>Every split made along the way, where it was made and how well it holds on to the demand of both sides over what they would keep at random.</summary>
            public List<Division> Divisions { get; } = new List<Division>();
            /// <summary>For each product that exchanges demand, the nearest other group and the margin by which its own group holds it.</summary>
            public List<Edge> Edges { get; } = new List<Edge>();
        }

        /// <summary>
        /// Agglomerative search. Every product starts alone, and singletons are first attached to
        /// their strongest partners. Groups whose mutual percent exceeds minGroupThreshold divided
        /// by a growing step are then merged, and each pass that merges anything becomes a new
        /// level. Products that end the attachment stage alone and pass no demand to another group
        /// are left out of the result. progress, when given, receives the level being processed.
        /// </summary>
        public static SubstituteGrouping.Grouping GroupFromBottom(
            List<ProductObj> possibleProducts, int substituteIndex, double minGroupThreshold, Action<string> progress = null)
        {
            var structure = new SubstituteGrouping.Grouping();

            // One entry per product kept, collecting its index at each level.
            var grouped = new List<GroupedProduct>();

            var mat = MakePairMatrix(possibleProducts, substituteIndex);

            int lvl = 1;
            if (progress != null)
                progress($"{SpannerLanguage.Processing} {SpannerLanguage.Level} {lvl}");
            // Each product is its own group at this stage
            var productGroups = possibleProducts.Select(pr => new List<ProductObj> { pr }).ToList();

            // Every ordered pair of distinct current groups, with the mutual percent of the first
            // toward the second. It is re-evaluated on each call, so it reflects productGroups as
            // it stands at that moment.
            IEnumerable<(List<ProductObj> group1, List<ProductObj> group2, double percent)> PairsOf() =>
                productGroups.SelectMany(lst1 => productGroups
                    .Where(lst2 => lst2 != lst1)
                    .Select(lst2 => (group1: lst1, group2: lst2, percent: mat.MutualPercent(lst1, lst2))));

            // For each pair of groups, summarises the product-to-product mutual percents between
            // them. It records the maximum, the mean, the number above the threshold, the smaller
            // group's size and the root mean square.
            List<(double max, double average, int aboveThreshold, int count, double squaredAverage)> SpreadsOf(
                List<(List<ProductObj> group1, List<ProductObj> group2, double percent)> pairs) =>
                pairs.Select(x => (lst: x.group1.SelectMany(p1 => x.group2.Where(p2 => p2 != p1).Select(p2 => mat.MutualPercent(p1, p2))).ToList(),
                                   x.group1, x.group2))
                    .ToList()
                    .Select(fn => (max: fn.lst.Max(), average: fn.lst.Average(),
                                   aboveThreshold: fn.lst.Count(d => d > minGroupThreshold),
                                   count: Math.Min(fn.group1.Count, fn.group2.Count),
                                   squaredAverage: Math.Sqrt(fn.lst.Average(d => d * d))))
                    .ToList();

            // Ordering by the size of group1 first puts pairs led by a single product ahead of all
            // others. The loop therefore attaches singletons one at a time, each to the group it
            // has the highest percent toward, until no singleton has a positive percent to any
            // group.
            var priorityList = PairsOf().OrderBy(fn => fn.group1.Count).ThenByDescending(fn => fn.percent).ToList();
            while (priorityList.Count > 0 && priorityList[0].group1.Count == 1 && priorityList[0].percent > 0)
            {
                // group1 is folded into group2 and dropped. The whole list is rebuilt because
                // every percent involving group2 has changed.
                priorityList[0].group2.AddRange(priorityList[0].group1);
                productGroups.Remove(priorityList[0].group1);
                priorityList = PairsOf().OrderBy(fn => fn.group1.Count).ThenByDescending(fn => fn.percent).ToList();
            }

            // Products still on their own go to the group that takes most of their substitution.
            foreach (var productGroup in productGroups.Where(lst => lst.Count == 1).ToList())
            {
                // Counts only this product's outgoing transfers, summed per other group; a group
                // it sends nothing to gets 0.
                var substV = productGroup
                    .SelectMany(pr => pr.Substitutes[substituteIndex].Substitutes
                        .Where(sv => sv.Product != null && sv.Product != productGroup[0]))
                    .ToList();
                var groupBest = productGroups.Where(lst => lst != productGroup)
                    .SelectMany(lst => lst.Select(pr => new { group = lst, product = pr }))
                    .GroupJoin(substV, fn => fn.product, sv => sv.Product,
                        (fn, sv) => new { grpProd = fn, trans = sv.Sum(x => x.transferredDemand) })
                    .GroupBy(fn => fn.grpProd.group)
                    .Select(g => new { group = g.Key, trans = g.Sum(fn => fn.trans) })
                    .OrderByDescending(fn => fn.trans)
                    .ToList();
                // If no group receives any of its demand, the product is not added anywhere, and
                // the removal below drops it from the grouping.
                if (groupBest.Count > 0 && groupBest[0].trans > 0)
                    groupBest[0].group.AddRange(productGroup);
                productGroups.Remove(productGroup);
            }

            // Level 1 is the grouping after attachment; each product records its group's position
            // in productGroups.
            for (int i = 0; i < productGroups.Count; i++)
            {
                foreach (var prod in productGroups[i])
                {
                    grouped.Add(new GroupedProduct(prod, new List<int> { i }));
                }
            }

            priorityList = PairsOf().OrderByDescending(fn => fn.percent).ToList();
            var spreads = SpreadsOf(priorityList);

            int step = 1;
            // Another level is attempted while any of three tests holds: some pair of groups is
            // above the threshold, some pair's product-level root mean square is above it, or the
            // product pairs above it outnumber a third of the smaller group's size. Each pass
            // raises step, which lowers the merge bar to minGroupThreshold / step.
            while (priorityList.Any(fn => fn.percent > minGroupThreshold) ||
                   spreads.Any(sc => sc.squaredAverage > minGroupThreshold) ||
                   spreads.Any(sc => sc.aboveThreshold > 0.33 * sc.count))
            {
                step++;
                if (progress != null)
                    progress($"{SpannerLanguage.Processing} {SpannerLanguage.Level} {lvl + 1}");
                var groupedGroups = new List<List<ProductObj>>();
                // Within a pass, the strongest pair above the lowered bar is merged repeatedly.
                // Pairs whose two groups have both already received a merge in this pass are
                // skipped, so one pass can chain several merges into one new level.
                while (priorityList.Any(fn => fn.percent > minGroupThreshold / step &&
                                              (!groupedGroups.Contains(fn.group1) || !groupedGroups.Contains(fn.group2))))
                {
                    var set = priorityList.First(fn => fn.percent > minGroupThreshold / step &&
                                                       (!groupedGroups.Contains(fn.group1) || !groupedGroups.Contains(fn.group2)));
                    set.group2.AddRange(set.group1);
                    productGroups.Remove(set.group1);
                    groupedGroups.Add(set.group2);
                    priorityList = PairsOf().OrderByDescending(fn => fn.percent).ToList();
                    spreads = SpreadsOf(priorityList);
                }
                if (groupedGroups.Count == 0)
                {
                    /*
                        No new pair of groups was formed this pass, so the threshold is relaxed
                        far enough for the strongest remaining pair to be merged next time.
                    */
                    double maxPercent = priorityList.Count > 0 ? priorityList.Max(fn => fn.percent) : 0;
                    // With no positive percent left, no merge can happen, so the search ends here
                    // even if the spread tests still hold.
                    if (maxPercent <= 0)
                        break;
                    // Example: threshold 0.2 and a strongest pair at 0.03 give floor(6.67) = 6.
                    // The next pass raises step to 7, and 0.2 / 7 ≈ 0.029 lets that pair merge.
                    step = Math.Max(step, (int)Math.Floor(minGroupThreshold / maxPercent));
                }
                else
                {
                    // A pass that merged something becomes a new level, and every kept product
                    // appends its group's current position.
                    lvl++;
                    var positions = new List<Tuple<ProductObj, int>>();
                    for (int i = 0; i < productGroups.Count; i++)
                    {
                        foreach (var prod in productGroups[i])
                        {
                            positions.Add(new Tuple<ProductObj, int>(prod, i));
                        }
                    }
                    positions
                        .GroupJoin(grouped, tpl => tpl.Item1, pg => pg.product,
                            (tpl, pg) => new { indx = tpl.Item2, prod = pg.FirstOrDefault() })
                        .Where(fn => fn.prod != null)
                        .ToList()
                        .ForEach(fn => fn.prod.indices.Add(fn.indx));
                }
            }

            // Sorting by the coarsest level first, then each finer one, makes every group
            // contiguous at every level, since merges only ever join whole groups.
            var ordered = grouped.OrderBy(gProd => gProd.indices[lvl - 1]);
            for (int i = lvl - 2; i >= 0; i--)
            {
                int n = i;
                ordered = ordered.ThenBy(gProd => gProd.indices[n]);
            }

            foreach (var gProd in ordered)
            {
                structure.Products.Add(gProd.product);
                structure.Indices.Add(gProd.indices);
            }

            for (int lvls_i = 0; lvls_i < lvl; lvls_i++)
            {
                // Names are sized by the highest index at this level and handed out in the order
                // groups first appear among the sorted products. With no products the list is
                // empty.
                int groupCount = structure.Indices.Count > 0 ? structure.Indices.Max(ind => ind[lvls_i]) : -1;
                var grps = structure.Indices.GroupBy(ind => ind[lvls_i])
                    .Select(g => g.Key).ToList();
                structure.GroupNames.Add(Enumerable.Repeat(string.Empty, groupCount + 1).ToList());
                int n = 1;
                foreach (var grp in grps)
                    structure.GroupNames[lvls_i][grp] = $"{SpannerLanguage.Level} " +
                        $"{lvls_i + 1} {SpannerLanguage.Group} {n++}";
            }
            return structure;
        }

        /// <summary>
        /// Tries up to TopDownSeedPairs pairs of weakly linked seed products and grows a two-part
        /// partition from each, then refines it. It keeps the attempt with the highest Lift among
        /// those whose Quality reaches minQuality and whose two parts each have at least
        /// TopDownMinPartSize members. Returns false when the net is too small, when fewer than two
        /// products exchange any demand, or when no attempt qualifies.
        /// </summary>
        private static bool BestBisection(TransferNet net, double minQuality,
            out List<int> part1, out List<int> part2, out SplitScore score)
        {
            part1 = null;
            part2 = null;
            score = default;
            int count = net.Count;
            if (count < 2 * TopDownMinPartSize)
                return false;

            // flow is all demand a product sends to or receives from others in this net.
            var flow = new double[count];
            for (int i = 0; i < count; i++)
                flow[i] = net.Out[i].Sum(link => link.Item2) + net.In[i].Sum(link => link.Item2);

            // Demand exchanged between a and b in both directions.
            double Between(int a, int b) =>
                net.Out[a].Where(link => link.Item1 == b).Sum(link => link.Item2) +
                net.In[a].Where(link => link.Item1 == b).Sum(link => link.Item2);

            var byDemand = Enumerable.Range(0, count).OrderByDescending(i => net.Demand[i]).ToList();
            var byFlow = Enumerable.Range(0, count)
                .Where(i => flow[i] > 0)
                .OrderByDescending(i => flow[i])
                .ThenByDescending(i => net.Demand[i])
                .ToList();
            if (byFlow.Count < 2)
                return false;

            // Seeds come from the busiest half of the flowing products, with at least four taken.
            // Example: 10 flowing products give 5 candidates, and 3 give all 3.
            var candidates = byFlow.Take(Math.Max(4, (byFlow.Count + 1) / 2)).ToList();
            var tried = new HashSet<(int, int)>();
            double bestLift = 0;

            foreach (int seed1 in candidates.Take(TopDownSeedPairs))
            {
                // The second seed is the candidate exchanging least with the first, the busier one
                // on ties, so the two sides start from products with little to do with each other.
                int seed2 = candidates
                    .Where(i => i != seed1)
                    .OrderBy(i => Between(seed1, i))
                    .ThenByDescending(i => flow[i])
                    .First();
                // The pair is normalised, so the same two seeds found from either end are tried
                // once.
                if (!tried.Add((Math.Min(seed1, seed2), Math.Max(seed1, seed2))))
                    continue;

                var partition = new TransferPartition(net, 2);
                partition.Place(seed1, 0);
                partition.Place(seed2, 1);
                var rest = byDemand.Where(i => i != seed1 && i != seed2).ToList();

                // Before free placement, each side short of the minimum size takes the remaining
                // product with the highest affinity to it.
                while ((partition.SizeOf(0) < TopDownMinPartSize || partition.SizeOf(1) < TopDownMinPartSize) && rest.Count > 0)
                {
                    for (int side = 0; side < 2; side++)
                    {
                        if (partition.SizeOf(side) < TopDownMinPartSize && rest.Count != 0)
                        {
                            // rest is in demand order and the sort is stable, so ties go to the
                            // larger demand. Affinities returns a buffer that its next call
                            // overwrites, so only the indexed value is kept.
                            int best = rest.OrderByDescending(i => partition.Affinities(i, out _)[side]).First();
                            partition.Place(best, side);
                            rest.Remove(best);
                        }
                    }
                }

                foreach (int i in rest)
                {
                    double[] fit = partition.Affinities(i, out _);
                    // Each remaining product, largest demand first, joins the side it has more
                    // affinity for. An exact tie goes to the smaller side, or to side 0 when both
                    // sides are the same size.
                    partition.Place(i, fit[0] > fit[1] || fit[0] == fit[1] && partition.SizeOf(0) <= partition.SizeOf(1) ? 0 : 1);
                }

                // Refine never takes a product from a side that is at or below the minimum size.
                partition.Refine(byDemand, TopDownMinPartSize);
                if (partition.SizeOf(0) >= TopDownMinPartSize && partition.SizeOf(1) >= TopDownMinPartSize)
                {
                    var split = partition.Score();
                    // bestLift starts at 0, so a split must also keep more demand within its sides
                    // than chance would.
                    if (split.Quality >= minQuality && split.Lift > bestLift)
                    {
                        bestLift = split.Lift;
                        score = split;
                        part1 = partition.MembersOf(0);
                        part2 = partition.MembersOf(1);
                    }
                }
            }
            return part1 != null;
        }

        /// <summary>
        /// Builds the bisection tree. Each node that can be split records Strength as the lower of
        /// its split Quality and its parent's Strength, so strength never rises down the tree. A
        /// node that cannot be split is a leaf holding its subset of the net.
        /// </summary>
        private static TopDownNode SplitFromTop(TransferNet net, double minQuality, double strengthAbove)
        {
            var node = new TopDownNode { Net = net };
            if (BestBisection(net, minQuality, out var part1, out var part2, out var score))
            {
                node.Strength = Math.Min(strengthAbove, score.Quality);
                // The side with more demand becomes Child1, so it comes first in tree order.
                if (part2.Sum(i => net.Demand[i]) > part1.Sum(i => net.Demand[i]))
                {
                    var larger = part2;
                    part2 = part1;
                    part1 = larger;
                }
                node.Child1 = SplitFromTop(net.Subset(part1), minQuality, node.Strength);
                node.Child2 = SplitFromTop(net.Subset(part2), minQuality, node.Strength);
            }
            return node;
        }

        /// <summary>
        /// Walks down through splits whose Strength reaches the given strength, and turns each
        /// subtree where it stops into one group in tree order. Because strength never rises down
        /// the tree, a higher strength gives a coarser grouping whose groups are unions of a lower
        /// strength's groups.
        /// </summary>
        private static void CutTree(TopDownNode node, double strength, List<List<ProductObj>> groups)
        {
            if (node.IsSplit && node.Strength >= strength)
            {
                CutTree(node.Child1, strength, groups);
                CutTree(node.Child2, strength, groups);
                return;
            }
            var group = new List<ProductObj>();
            TreeOrder(node, group);
            groups.Add(group);
        }

        /// <summary>
        /// Lists a subtree's products leaf by leaf, Child1 before Child2, with each leaf ordered by
        /// descending demand. This order keeps every group of every cut contiguous.
        /// </summary>
        private static void TreeOrder(TopDownNode node, List<ProductObj> products)
        {
            if (node.IsSplit)
            {
                TreeOrder(node.Child1, products);
                TreeOrder(node.Child2, products);
                return;
            }
            products.AddRange(Enumerable.Range(0, node.Net.Count)
                .OrderByDescending(i => node.Net.Demand[i])
                .Select(i => node.Net.Products[i]));
        }

        /// <summary>
        /// Clamps the threshold to the range 0 to 0.99 and builds the split tree once. It then
        /// reads off up to TopDownBands levels by cutting the tree at evenly spaced strengths, and
        /// returns them finest first.
        /// </summary>
        public static SubstituteGrouping.Grouping GroupFromTop(List<ProductObj> products, int substituteIndex, double minSplitQuality)
        {
            double minQuality = Math.Max(0, Math.Min(0.99, minSplitQuality));
            var root = SplitFromTop(new TransferNet(products, substituteIndex), minQuality, 1);

            var levels = new List<List<List<ProductObj>>>();
            int groupCount = 1;
            for (int band = TopDownBands - 1; band >= 0; band--)
            {
                // With minQuality 0.4 the bands give strengths 0.8, 0.6 and 0.4, coarsest first.
                // Every split's strength is at least minQuality, so the last cut splits every node
                // and yields all the leaves.
                double strength = minQuality + (1 - minQuality) * band / (double)TopDownBands;
                var groups = new List<List<ProductObj>>();
                CutTree(root, strength, groups);
                // A cut is kept only if it has more groups than the last kept one, so a cut with a
                // single group or with no new groups is skipped. Inserting at the front leaves the
                // finest level first.
                if (groups.Count > groupCount)
                {
                    levels.Insert(0, groups);
                    groupCount = groups.Count;
                }
            }
            // With no split at all, the grouping is one level holding a single group.
            if (levels.Count == 0)
            {
                var all = new List<ProductObj>();
                TreeOrder(root, all);
                levels.Add(new List<List<ProductObj>> { all });
            }

            // Group position of each product, one map per level.
            var indexOfLevels = levels.Select(groups =>
            {
                var indexOf = new Dictionary<ProductObj, int>();
                for (int p = 0; p < groups.Count; p++)
                {
                    foreach (var prod in groups[p])
                        indexOf[prod] = p;
                }
                return indexOf;
            }).ToList();

            var structure = new SubstituteGrouping.Grouping();
            // Products follow the finest level's group order, which is tree order, so groups at
            // coarser levels stay contiguous too.
            foreach (var group in levels[0])
            {
                foreach (var product in group)
                {
                    structure.Products.Add(product);
                    structure.Indices.Add(indexOfLevels.Select(indexOf => indexOf[product]).ToList());
                }
            }

            for (int i = 0; i < levels.Count; i++)
            {
                int level = i;
                structure.GroupNames.Add(Enumerable.Range(1, levels[i].Count)
                    .Select(r => $"{SpannerLanguage.Level} {level + 1} {SpannerLanguage.Group} {r}")
                    .ToList());
            }
            return structure;
        }

        /// <summary>
        /// Finds the classification column, or pair of columns, whose values best tell the parts of
        /// a division apart, measured against always guessing the largest part. Returns the heading
        /// and its accuracy when the gain reaches ClassificationMatchMinimum, and a null name with
        /// the accuracy when it does not. Returns (null, 0) when there are fewer than two products
        /// or one part holds them all.
        /// </summary>
        private static (string, double) BestClassificationMatch(List<ProductObj> products, int[] childOf, int childCount,
            IList<string> classificationHeadings)
        {
            int count = products.Count;
            var sizes = new int[childCount];
            foreach (int child in childOf)
                sizes[child]++;
            double largest = (double)sizes.Max() / count;
            if (count < 2 || largest >= 1)
                return (null, 0);

            // Share of products whose classification, counted without themselves, points to their own part.
            double Accuracy(Func<ProductObj, string> key)
            {
                var keys = products.Select(key).ToArray();
                var counts = new Dictionary<string, int[]>();
                for (int i = 0; i < count; i++)
                {
                    if (!counts.TryGetValue(keys[i], out var perChild))
                        counts[keys[i]] = perChild = new int[childCount];
                    perChild[childOf[i]]++;
                }
                int hits = 0;
                for (int i = 0; i < count; i++)
                {
                    var perChild = counts[keys[i]];
                    // Example: a value held by 3 products in part 0 and 1 in part 1 scores for the
                    // three part-0 products, which each see 2 others against 1. It misses for the
                    // part-1 product, which sees no others in its own part.
                    int others = perChild[childOf[i]] - 1;
                    bool hit = others > 0;
                    for (int j = 0; j < childCount && hit; j++)
                    {
                        if (j != childOf[i] && perChild[j] >= others)
                            hit = false;
                    }
                    if (hit)
                        hits++;
                }
                return (double)hits / count;
            }

            // Improvement over always guessing the largest part, scaled so that 1 is perfect and 0
            // is no better. With the largest part at 0.6, an accuracy of 0.8 gives a gain of 0.5.
            // largest is below 1 here, so the division is defined.
            double Gain(double accuracy) => (accuracy - largest) / (1 - largest);

            // Only columns filled for at least 90% of the products and holding more than one
            // distinct value are tried.
            var columns = Enumerable.Range(0, classificationHeadings.Count)
                .Where(c => products.Count(pr => ClassificationOf(pr, c).Length > 0) >= 0.9 * count &&
                            products.Select(pr => ClassificationOf(pr, c)).Distinct().Count() > 1)
                .ToList();

            string bestName = null;
            double bestAccuracy = 0;
            double bestGain = double.NegativeInfinity;
            foreach (int c in columns)
            {
                double accuracy = Accuracy(pr => ClassificationOf(pr, c));
                if (Gain(accuracy) > bestGain)
                {
                    bestGain = Gain(accuracy);
                    bestAccuracy = accuracy;
                    bestName = classificationHeadings[c];
                }
            }

            // With at most 20 eligible columns, every pair is also tried, with the two values
            // joined by a separator character. A pair must beat the best single column's gain by
            // more than 0.1 to be chosen.
            if (columns.Count <= 20)
            {
                double singleGain = bestGain;
                for (int n = 0; n < columns.Count; n++)
                {
                    for (int o = n + 1; o < columns.Count; o++)
                    {
                        int c1 = columns[n];
                        int c2 = columns[o];
                        double accuracy = Accuracy(pr => ClassificationOf(pr, c1) + "\u001F" + ClassificationOf(pr, c2));
                        if (Gain(accuracy) > singleGain + 0.1 && Gain(accuracy) > bestGain)
                        {
                            bestGain = Gain(accuracy);
                            bestAccuracy = accuracy;
                            bestName = classificationHeadings[c1] + " + " + classificationHeadings[c2];
                        }
                    }
                }
            }

            // Written as a negation so that a NaN gain is also rejected. With no eligible column,
            // bestGain stays negative infinity and the name is null.
            if (!(bestGain >= ClassificationMatchMinimum))
                return (null, bestAccuracy);
            return (bestName, bestAccuracy);
        }

        /// <summary>
        /// For a finished grouping, recomputes each division's split score and best classification
        /// match, and each product's edge toward the nearest other top level group. indices must
        /// give every product the same number of levels, finest first, in the order of products.
        /// Otherwise it returns null, as it also does with fewer than two products or a negative
        /// substituteIndex.
        /// </summary>
        public static SubstituteGrouping.ReadOuts Describe(IList<ProductObj> products, IList<List<int>> indices,
            IList<List<string>> groupNames, int substituteIndex, IList<string> classificationHeadings)
        {
            if (products.Count < 2 || substituteIndex < 0)
                return null;
            int lvls = indices[0].Count;
            if (lvls == 0 || indices.Any(ind => ind.Count != lvls))
                return null;

            var readOuts = new SubstituteGrouping.ReadOuts();
            var net = new TransferNet(products.ToList(), substituteIndex);

            for (int level = 1; level <= lvls; level++)
            {
                // At each level the parents are the groups one level up, keyed by that level's
                // index; at the top, all products form one parent keyed 0.
                var parents = Enumerable.Range(0, products.Count)
                    .GroupBy(i => level < lvls ? indices[i][level] : 0)
                    .Select(g => new { index = g.Key, members = g.ToList() })
                    .ToList();
                foreach (var parentGroup in parents)
                {
                    var parent = parentGroup.members;
                    // Children are the parent's groups at this level, held as positions within
                    // parent so they index straight into the subset net.
                    var children = Enumerable.Range(0, parent.Count)
                        .GroupBy(k => indices[parent[k]][level - 1])
                        .Select(g => g.ToList())
                        .ToList();
                    // A parent with only one child was not divided at this level and gets no
                    // Division.
                    if (children.Count < 2)
                        continue;

                    var subNet = net.Subset(parent);
                    var partition = new TransferPartition(subNet, children.Count);
                    var childOf = new int[parent.Count];
                    for (int p = 0; p < children.Count; p++)
                    {
                        foreach (int member in children[p])
                        {
                            partition.Place(member, p);
                            childOf[member] = p;
                        }
                    }
                    var split = partition.Score();
                    // A parent whose products send no demand to each other has nothing to score
                    // and is skipped.
                    if (split.Total <= 0)
                        continue;

                    // subNet.Products is in parent order, so childOf lines up with it.
                    var match = BestClassificationMatch(subNet.Products, childOf, children.Count, classificationHeadings);
                    readOuts.Divisions.Add(new Division
                    {
                        Level = level,
                        WholeCollection = level == lvls,
                        GroupIndex = parentGroup.index,
                        FirstPosition = parent.Min(),
                        ProductCount = parent.Count,
                        PartCount = children.Count,
                        Quality = split.Quality,
                        Retained = split.Retained,
                        FairShare = split.FairShare,
                        Classification = match.Item1,
                        ClassificationAccuracy = match.Item2
                    });
                }
            }

            // The top level groups are placed as parts of one partition over the whole net, so
            // each product's affinity to every top group can be compared.
            var topGroups = Enumerable.Range(0, products.Count)
                .GroupBy(i => indices[i][lvls - 1])
                .Select(g => new { index = g.Key, members = g.ToList() })
                .ToList();
            if (topGroups.Count > 1)
            {
                var partition = new TransferPartition(net, topGroups.Count);
                for (int t = 0; t < topGroups.Count; t++)
                {
                    foreach (int member in topGroups[t].members)
                        partition.Place(member, t);
                }
                for (int v = 0; v < products.Count; v++)
                {
                    double[] fit = partition.Affinities(v, out double flow);
                    // A product with no flow to any other product has no nearest group and gets no
                    // Edge.
                    if (flow <= 0)
                        continue;
                    int own = partition.PartOf(v);
                    int next = -1;
                    for (int p = 0; p < fit.Length; p++)
                    {
                        if (p != own && (next < 0 || fit[p] > fit[next]))
                            next = p;
                    }
                    // Example: an affinity of 12 to its own group and 4 to the nearest other, with
                    // flow 20, gives a margin of 0.4.
                    double margin = (fit[own] - fit[next]) / flow;
                    // nextIndex is that group's index value at the top level, used to look up its
                    // name.
                    int nextIndex = topGroups[next].index;
                    string nextName = lvls - 1 < groupNames.Count && nextIndex >= 0 && nextIndex < groupNames[lvls - 1].Count
                        ? groupNames[lvls - 1][nextIndex]
                        : string.Empty;
                    readOuts.Edges.Add(new Edge
                    {
                        Product = products[v],
                        Position = v,
                        Margin = margin,
                        NextGroupIndex = nextIndex,
                        NextGroup = nextName
                    });
                }
            }
            return readOuts;
        }

        /// <summary>
        /// Returns an empty string for a column past the product's list or for a null entry.
        /// </summary>
        internal static string ClassificationOf(ProductObj product, int column)
        {
            if (column >= product.Classifications.Count || product.Classifications[column] == null)
                return string.Empty;
            return product.Classifications[column];
        }

        /// <summary>
        /// Demand of each product and the demand it passes to and receives from the others.
        /// </summary>
        private sealed class TransferNet
        {
            public readonly List<ProductObj> Products;
            /// <summary>
            /// Each product's total demand, with non-finite or non-positive values stored as 0.
            /// </summary>
            public readonly double[] Demand;
            /// <summary>
            /// Out[i] lists (receiver, amount) for each positive, finite transfer that i sends to
            /// another product in the net; In mirrors it as (sender, amount).
            /// </summary>
            public readonly List<(int, double)>[] Out;
            public readonly List<(int, double)>[] In;

            public int Count => Products.Count;

            /// <summary>
            /// Self transfers, transfers to products outside the list and null substitutes are left
            /// out. If a product appears twice in the list, indexOf keeps its last position, so
            /// transfers toward it all land there.
            /// </summary>
            public TransferNet(List<ProductObj> products, int substituteIndex)
            {
                Products = products;
                Demand = new double[products.Count];
                Out = new List<(int, double)>[products.Count];
                In = new List<(int, double)>[products.Count];
                var indexOf = new Dictionary<ProductObj, int>();
                for (int i = 0; i < products.Count; i++)
                {
                    indexOf[products[i]] = i;
                    Out[i] = new List<(int, double)>();
                    In[i] = new List<(int, double)>();
                    double demand = products[i].Substitutes[substituteIndex].totalDemand;
                    Demand[i] = double.IsFinite(demand) && demand > 0 ? demand : 0;
                }
                for (int i = 0; i < products.Count; i++)
                {
                    foreach (var sv in products[i].Substitutes[substituteIndex].Substitutes)
                    {
                        if (sv.Product != null && double.IsFinite(sv.transferredDemand) && sv.transferredDemand > 0 &&
                            indexOf.TryGetValue(sv.Product, out int other) && other != i)
                        {
                            Out[i].Add((other, sv.transferredDemand));
                            In[other].Add((i, sv.transferredDemand));
                        }
                    }
                }
            }

            /// <summary>
            /// Wraps already built arrays without copying; Subset is its caller.
            /// </summary>
            private TransferNet(List<ProductObj> products, double[] demand, List<(int, double)>[] outs, List<(int, double)>[] ins)
            {
                Products = products;
                Demand = demand;
                Out = outs;
                In = ins;
            }

            /// <summary>
            /// Builds a net of the listed members, renumbered by their order in members, keeping
            /// only links with both ends among the members. Example: members [4, 1] make product 4
            /// index 0 and product 1 index 1, so a link 4→1 becomes 0→1 and a link 4→7 is dropped.
            /// </summary>
            public TransferNet Subset(List<int> members)
            {
                // position holds each old index's new index, or -1 for products outside members.
                var position = new int[Count];
                Array.Fill(position, -1);
                for (int i = 0; i < members.Count; i++)
                    position[members[i]] = i;

                var demand = new double[members.Count];
                var outs = new List<(int, double)>[members.Count];
                var ins = new List<(int, double)>[members.Count];
                for (int i = 0; i < members.Count; i++)
                {
                    demand[i] = Demand[members[i]];
                    outs[i] = new List<(int, double)>();
                    ins[i] = new List<(int, double)>();
                    foreach (var link in Out[members[i]])
                    {
                        if (position[link.Item1] >= 0)
                            outs[i].Add((position[link.Item1], link.Item2));
                    }
                    foreach (var link in In[members[i]])
                    {
                        if (position[link.Item1] >= 0)
                            ins[i].Add((position[link.Item1], link.Item2));
                    }
                }
                return new TransferNet(members.Select(i => Products[i]).ToList(), demand, outs, ins);
            }
        }

        /// <summary>
        /// Total is all demand sent by placed products, and Within is the part of it sent to
        /// products in the same part. Expected is what would stay within parts if each product
        /// spread its sends over the others in proportion to their demand. Quality is (Within -
        /// Expected) / (Total - Expected). With Total 100, Within 70 and Expected 40: Retained 0.7,
        /// FairShare 0.4, Lift 0.3, Quality 0.5. Quality is 0 when Total - Expected is negligible.
        /// </summary>
        private readonly record struct SplitScore(double Total, double Within, double Expected)
        {
            public double Retained => Total > 0 ? Within / Total : 0;
            public double FairShare => Total > 0 ? Expected / Total : 0;
            public double Lift => Retained - FairShare;
            public double Quality =>
                Total > 0 && Total - Expected > 1e-12 * Total ? 1 - (Total - Within) / (Total - Expected) : 0;
        }

        /// <summary>
        /// Assignment of the products of a net to parts, with running totals for the affinity of a product to each part.
        /// </summary>
        private sealed class TransferPartition
        {
            private readonly TransferNet net;
            /// <summary>
            /// Part of each product, -1 until placed.
            /// </summary>
            private readonly int[] part;
            /// <summary>
            /// Total that each product sends to others in the net.
            /// </summary>
            private readonly double[] sent;
            /// <summary>
            /// sent divided by the demand of all other products in the net, placed or not. Example:
            /// sending 30 with 200 demand elsewhere gives 0.15.
            /// </summary>
            private readonly double[] rate;
            /// <summary>
            /// partDemand, partRate and partSize are running sums over each part's members, kept
            /// current by Place.
            /// </summary>
            private readonly double[] partDemand;
            private readonly double[] partRate;
            private readonly int[] partSize;
            /// <summary>
            /// Buffer returned by Affinities and overwritten by its next call.
            /// </summary>
            private readonly double[] fit;
            private readonly double totalSent;

            /// <summary>
            /// Every product starts unplaced, and partCount fixes the number of parts.
            /// </summary>
            public TransferPartition(TransferNet net, int partCount)
            {
                this.net = net;
                part = new int[net.Count];
                Array.Fill(part, -1);
                sent = new double[net.Count];
                rate = new double[net.Count];
                partDemand = new double[partCount];
                partRate = new double[partCount];
                partSize = new int[partCount];
                fit = new double[partCount];
                double totalDemand = net.Demand.Sum();
                for (int i = 0; i < net.Count; i++)
                {
                    foreach (var link in net.Out[i])
                        sent[i] += link.Item2;
                    double otherDemand = totalDemand - net.Demand[i];
                    // rate is 0 when no other demand exists, avoiding a division by zero.
                    rate[i] = otherDemand > 0 ? sent[i] / otherDemand : 0;
                    totalSent += sent[i];
                }
            }

            public int PartOf(int i) => part[i];

            public int SizeOf(int p) => partSize[p];

            public List<int> MembersOf(int p) => Enumerable.Range(0, net.Count).Where(i => part[i] == p).ToList();

            /// <summary>
            /// Moves product i to part p, taking it out of its previous part's sums first. Placing
            /// a product in the part it already occupies leaves the sums unchanged.
            /// </summary>
            public void Place(int i, int p)
            {
                if (part[i] >= 0)
                {
                    partDemand[part[i]] -= net.Demand[i];
                    partRate[part[i]] -= rate[i];
                    partSize[part[i]]--;
                }
                part[i] = p;
                partDemand[p] += net.Demand[i];
                partRate[p] += rate[i];
                partSize[p]++;
            }

            /// <summary>
            /// For each part, the demand i exchanges with that part's placed members in both
            /// directions, minus what would be exchanged at random. flow is the total exchanged
            /// with placed products.
            /// </summary>
            public double[] Affinities(int i, out double flow)
            {
                Array.Clear(fit);
                flow = 0;
                foreach (var link in net.Out[i])
                {
                    if (part[link.Item1] >= 0)
                    {
                        fit[part[link.Item1]] += link.Item2;
                        flow += link.Item2;
                    }
                }
                foreach (var link in net.In[i])
                {
                    if (part[link.Item1] >= 0)
                    {
                        fit[part[link.Item1]] += link.Item2;
                        flow += link.Item2;
                    }
                }
                // Expected exchange is i's rate times the part's demand plus i's demand times the
                // part's summed rates, leaving i itself out of its own part. Example: rate 0.1,
                // demand 50, a part with demand 200 and summed rate 0.2, and 40 exchanged give 40
                // - (20 + 10) = 10.
                for (int p = 0; p < fit.Length; p++)
                {
                    bool own = part[i] == p;
                    fit[p] -= rate[i] * (partDemand[p] - (own ? net.Demand[i] : 0)) +
                              net.Demand[i] * (partRate[p] - (own ? rate[i] : 0));
                }
                return fit;
            }

            /// <summary>
            /// Makes local moves for up to 100 passes over order, stopping after a pass with no
            /// move. A product moves to the non-empty part it has the most affinity for when that
            /// beats staying by more than a tolerance scaled to total sends. A product is never
            /// taken from a part of minPartSize members or fewer, nor moved into an empty part.
            /// </summary>
            public void Refine(List<int> order, int minPartSize)
            {
                // double.Epsilon keeps the tolerance positive when nothing is sent.
                double tolerance = 1e-9 * Math.Max(totalSent, double.Epsilon);
                for (int pass = 0; pass < 100; pass++)
                {
                    bool moved = false;
                    foreach (int i in order)
                    {
                        int current = part[i];
                        if (current < 0 || partSize[current] <= minPartSize)
                            continue;
                        double[] affinities = Affinities(i, out _);
                        int best = current;
                        for (int p = 0; p < affinities.Length; p++)
                        {
                            if (p != current && partSize[p] > 0 && affinities[p] > affinities[best])
                                best = p;
                        }
                        if (best != current && affinities[best] > affinities[current] + tolerance)
                        {
                            Place(i, best);
                            moved = true;
                        }
                    }
                    if (!moved)
                        break;
                }
            }

            /// <summary>
            /// Sums over placed products only. Unplaced products count neither as senders nor as
            /// part members, though rate still divides by their demand.
            /// </summary>
            public SplitScore Score()
            {
                double total = 0;
                double within = 0;
                double expected = 0;
                for (int i = 0; i < net.Count; i++)
                {
                    if (part[i] < 0)
                        continue;
                    total += sent[i];
                    foreach (var link in net.Out[i])
                    {
                        if (part[link.Item1] == part[i])
                            within += link.Item2;
                    }
                    expected += rate[i] * (partDemand[part[i]] - net.Demand[i]);
                }
                return new SplitScore(total, within, expected);
            }
        }

        /// <summary>
        /// One node of the bisection tree: Net holds the node's products, and Strength is set only
        /// on split nodes.
        /// </summary>
        private sealed class TopDownNode
        {
            public TransferNet Net;
            public TopDownNode Child1;
            public TopDownNode Child2;
            public double Strength;

            public bool IsSplit => Child1 != null;
        }
    }
}
