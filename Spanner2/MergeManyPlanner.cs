/*
 * Plans a merge of products that share a key value. KeyAccessor turns the key name into a function
 * on a product, and the products are bucketed by ProductCodes.GroupKey in file order. For each
 * group ChooseMaster picks the master, the Agree scoring picks each pack, the removed members'
 * codes become matches, and with the ID option the master is re-IDed through Suffixed. A later
 * pass then runs every member's positions through MapFacing against the master's after-state. The
 * file order, the groupIDs and reserved sets and the notFound counter are shared across these
 * steps, and Build returns them as a Plan of groups, before/after states and a summary.
 */
using System.Reflection;

namespace Spanner2;

/// <summary>
/// How merging products is planned.  Products are grouped by a product property or classification, and each
/// group keeps one master: the one with the most positions, then the one whose unit agrees with the most
/// others, then the first in the file.  The other members are removed, and their IDs and matches are recorded
/// on the master.
///
/// For each pack the master takes the candidate of the group that agrees with the most others, ties going to
/// the master and then to the file order.  Where no member has an "Other" pack, the first tray, else case,
/// that disagrees with the chosen one stands in for it.  With the "ID" option the master is re-IDed from the
/// key, suffixing IDs that clash.  The positions of every member are turned onto the master's packs.
/// </summary>
public static class MergeManyPlanner
{
    /// <summary>
    /// One member's pack of one style, arranged to lie like the master's unit. Dimensions, Counts
    /// and Total come from the recorded values and become the master's values if this candidate
    /// wins; CompareCounts and CompareTotal come from PackValues and are used only in agreement
    /// tests.
    /// </summary>
    private record PackCandidate(ProductObj Product, long[] Dimensions, int[] Counts, int Total,
                                 int[] CompareCounts, int CompareTotal)
    {
        /// <summary>
        /// Set only after every candidate of the style is collected, because it counts agreements
        /// with the others.
        /// </summary>
        public int Score { get; set; }
    }

    /// <summary>
    /// The arrangement used for the master, and for any member whose unit disagrees with the
    /// master's, so their numbers stay in the recorded order.
    /// </summary>
    private static readonly int[] AsRecorded = [ 0, 1, 2 ];

    public class Plan
    {
        /// <summary>
        /// Listed in the order each group's first member appears, and groups of one are included
        /// with an empty Removed list, which is why HasChanges checks Removed.Count.
        /// </summary>
        public List<(ProductObj Master, List<ProductObj> Removed)> Groups = new();

        /// <summary>What is changed on a product that stays, and on a position.</summary>
        public MergeManyChanges Changes = new();

        /// <summary>
        /// Filled at the end of Build as one parenthesised line.
        /// </summary>
        public string Summary = string.Empty;

        public bool HasChanges
            => Groups.Any(g => g.Removed.Count > 0)
            || Changes.Products.Count > 0
            || Changes.Positions.Count > 0;
    }

    /// <summary>
    /// Returns null with an error only when the key can't be resolved; otherwise it returns a plan,
    /// even when nothing merges. Option words are split on commas, semicolons, spaces and tabs,
    /// matched case-insensitively, and unknown words are ignored.
    /// </summary>
    public static Plan? Build(DocumentObj doc, string keyName, string options, out string? error)
    {
        error = null;
        var key = KeyAccessor(doc, keyName);
        if (key == null)
        {
            error = "'" + keyName + "' isn't a product property, classification name or classification number";
            return null;
        }

        var words = (options ?? String.Empty).Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        var pad14 = words.Any(w => w.Equals("Pad14", StringComparison.OrdinalIgnoreCase));
        var renameIDs = words.Any(w => w.Equals("ID", StringComparison.OrdinalIgnoreCase));

        var products = doc.Products.ToList();
        // Each product's index in the file, used as the last tie-break everywhere.
        var order = products.Select((p, i) => (p, i)).ToDictionary(t => t.p, t => t.i);

        // map finds a label's group, compared ordinally, while list keeps the groups in
        // first-appearance order; a product whose label is null joins no group and is left alone.
        var map = new Dictionary<string, List<ProductObj>>(StringComparer.Ordinal);
        var list = new List<List<ProductObj>>();
        foreach (var product in products)
        {
            string? label = ProductCodes.GroupKey(key(product), pad14);
            if (label == null)
                continue;

            if (!map.TryGetValue(label, out List<ProductObj>? members))
            {
                map[label] = members = new List<ProductObj>();
                list.Add(members);
            }
            members.Add(product);
        }

        // Every product that got a label, groups of one included.
        var grouped = list.SelectMany(g => g).ToHashSet();
        var plan = new Plan();
        int removedCount = 0;
        int packsTaken = 0;
        int takenFromTrayOrCase = 0;
        int renamed = 0;
        int positionsChanged = 0;
        int notFound = 0;
        var suffixed = new List<string>();
        var masterAfter = new Dictionary<ProductObj, MergeManyChanges.ProductState>();
        var masterBefore = new Dictionary<ProductObj, MergeManyChanges.ProductState>();
        // IDs of the products outside all groups, compared case-insensitively, so a suffixed ID
        // never lands on one of them.
        var reserved = new HashSet<string>(products.Where(p => !grouped.Contains(p)).Select(p => p.ID), StringComparer.OrdinalIgnoreCase);
        // IDs given to masters so far; filled only with the ID option.
        var groupIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var members in list)
        {
            var master = ChooseMaster(members, order);
            var removed = members.Where(p => p != master).ToList();
            plan.Groups.Add((master, removed));
            removedCount += removed.Count;

            var masterState = MergeManyChanges.ProductState.Of(master);
            var after = masterState.Copy();
            masterBefore[master] = masterState;
            masterAfter[master] = after;

            // Each member's numbers are arranged the way its unit lies against the master's unit, where they
            // agree, and as recorded otherwise.
            var masterUnit = DimensionMatch.RecordedPackValues(master, "Unit").Item1;
            // For each member, the arrangement that turns its numbers to lie like the master's
            // unit.
            var match = members.ToDictionary(p => p, p =>
            {
                if (p == master)
                    return AsRecorded;
                var result = DimensionMatch.Compare(masterUnit, DimensionMatch.RecordedPackValues(p, "Unit").Item1, null, null, 0, 0);
                return DimensionMatch.Agrees(result.Outcome) ? result.Arrangement : AsRecorded;
            });

            // A group of one keeps its packs exactly as they are.
            if (removed.Count > 0)
            {
                var chosen = new Dictionary<string, PackCandidate>();
                var others = new Dictionary<string, List<PackCandidate>>();
                foreach (string style in MergeManyChanges.Packs)
                {
                    var candidates = new List<PackCandidate>();
                    foreach (var p in members)
                    {
                        (long[] dimensions, int[] counts, int total) = DimensionMatch.RecordedPackValues(p, style);
                        // A pack with any dimension of zero or less isn't recorded, so it never
                        // competes.
                        if (dimensions.Any(d => d <= 0))
                            continue;

                        var (_, compareCounts, compareTotal) = DimensionMatch.PackValues(p, style);
                        int[] arrangement = match[p];
                        candidates.Add(new PackCandidate(p, DimensionMatch.Arrange(dimensions, arrangement),
                            DimensionMatch.Arrange(counts, arrangement), total,
                            DimensionMatch.Arrange(compareCounts, arrangement), compareTotal));
                    }

                    // A candidate scores the number of others it agrees with; ties go to the master, then to
                    // the file order.
                    foreach (var candidate in candidates)
                        candidate.Score = candidates.Count(other => other != candidate && Agree(candidate, other));

                    // The winner is null only when no member has a usable pack of this style, and
                    // then the master's values for that style are left unchanged.
                    var winner = candidates.OrderByDescending(c => c.Score).ThenBy(c => c.Product == master ? 0 : 1).ThenBy(c => order[c.Product]).FirstOrDefault();
                    if (winner == null)
                        continue;

                    chosen[style] = winner;
                    others[style] = candidates.Where(c => !Agree(c, winner)).OrderByDescending(c => c.Score).ThenBy(c => order[c.Product]).ToList();
                }

                // Where no member has an "Other" pack, a tray, else a case, that disagrees with the chosen
                // one stands in for it.
                if (!chosen.ContainsKey("Other"))
                {
                    // A tray is tried first, and a case only when no tray disagrees with the
                    // chosen tray.
                    var stepLast = (others.TryGetValue("Tray", out List<PackCandidate>? _t) ? _t.FirstOrDefault() : null)
                                ?? (others.TryGetValue("Case", out List<PackCandidate>? _c) ? _c.FirstOrDefault() : null);
                    if (stepLast != null)
                    {
                        chosen["Other"] = stepLast;
                        takenFromTrayOrCase++;
                    }
                }

                foreach (var pair in chosen)
                {
                    int index = Array.IndexOf(MergeManyChanges.Packs, pair.Key);
                    if (pair.Value.Product != master || pair.Key == "Other" && masterState.Dimensions[index].Any(d => d <= 0))
                        packsTaken++;

                    // Copies, so the after-state shares no arrays with the candidate.
                    after.Dimensions[index] = pair.Value.Dimensions.ToArray();
                    after.Counts[index] = pair.Value.Counts.ToArray();
                    after.Totals[index] = pair.Value.Total;
                }
            }

            foreach (var product in removed)
            {
                // The removed member's ID and then its matches are added; AddCode skips blanks and
                // exact repeats.
                AddCode(after.Matches, product.ID);
                foreach (string code in product.Matches ?? Enumerable.Empty<string>())
                    AddCode(after.Matches, code);
            }

            if (renameIDs)
            {
                // A null or empty ID from the key keeps the current ID, but that ID is still
                // registered below, so later masters can clash with it.
                string? newID = ProductCodes.IDFromKey(key(master), pad14);
                if (string.IsNullOrEmpty(newID))
                    newID = master.ID;

                // The clash test ignores case. If two masters both derive "X", the first keeps "X"
                // and the second gets "X_1", or "X_2" when "X_1" is already taken.
                if (groupIDs.Contains(newID))
                {
                    string clash = newID;
                    newID = Suffixed(newID, groupIDs, reserved);
                    suffixed.Add(clash + " -> " + newID);
                }
                groupIDs.Add(newID);

                // Compared ordinally, so a change of case alone counts as a re-ID, and the old ID
                // is then kept as a match.
                if (!string.Equals(newID, master.ID, StringComparison.Ordinal))
                {
                    AddCode(after.Matches, master.ID);
                    after.ID = newID;
                    renamed++;
                }
            }

            // Ignores case, so the master's final ID never stays among its own matches.
            after.Matches.RemoveAll(code => string.Equals(code, after.ID, StringComparison.OrdinalIgnoreCase));
        }

        // Products outside the groups whose ID a master has taken are suffixed.
        if (renameIDs)
        {
            // Runs only after every master's final ID is known. Adding each new ID to reserved
            // keeps two outside products from getting the same suffix.
            foreach (var product in products.Where(p => !grouped.Contains(p) && groupIDs.Contains(p.ID)))
            {
                var state = MergeManyChanges.ProductState.Of(product);
                var suffixedState = state.Copy();
                suffixedState.ID = Suffixed(product.ID, groupIDs, reserved);
                reserved.Add(suffixedState.ID);
                suffixed.Add(product.ID + " -> " + suffixedState.ID);
                plan.Changes.Products.Add((product, state, suffixedState));
            }
        }

        // Only masters whose state really changed are recorded, after any suffixed outside
        // products.
        foreach (var changed in masterAfter.Keys.Where(m => !masterAfter[m].SameAs(masterBefore[m])))
            plan.Changes.Products.Add((changed, masterBefore[changed], masterAfter[changed]));

        foreach (var (groupMaster, groupRemoved) in plan.Groups)
        {
            var groupAfter = masterAfter[groupMaster];
            // The master's own positions are mapped as well, because its packs may have been
            // replaced by those of a removed member.
            foreach (var product in groupRemoved.Prepend(groupMaster))
            {
                // Works on a snapshot of the product's positions.
                foreach (PositionObj position in product.Positions.ToList())
                {
                    var positionBefore = MergeManyChanges.PositionState.Of(position);
                    var positionAfter = positionBefore.Copy();
                    (positionAfter.MerchStyle, positionAfter.Orientation)
                        = MapFacing(product, groupMaster, groupAfter, positionBefore.MerchStyle, positionBefore.Orientation, ref notFound);
                    (positionAfter.CapMerchStyle, positionAfter.CapOrientation)
                        = MapFacing(product, groupMaster, groupAfter, positionBefore.CapMerchStyle, positionBefore.CapOrientation, ref notFound);
                    (positionAfter.SideCapMerchStyle, positionAfter.SideCapOrientation)
                        = MapFacing(product, groupMaster, groupAfter, positionBefore.SideCapMerchStyle, positionBefore.SideCapOrientation, ref notFound);

                    // Positions that come out unchanged aren't recorded.
                    if (!positionAfter.SameAs(positionBefore))
                    {
                        plan.Changes.Positions.Add((position, positionBefore, positionAfter));
                        positionsChanged++;
                    }
                }
            }
        }

        // The first line is always present, even when it reads 0.
        var lines = new List<string>
        {
            $"{plan.Groups.Count(g => g.Removed.Count > 0)} groups merged, {removedCount} products merged in"
        };
        if (renamed > 0)
            lines.Add($"{renamed} re-IDed from '{keyName}'");
        if (suffixed.Count > 0)
            lines.Add($"{suffixed.Count} IDs suffixed ({string.Join(", ", suffixed.Take(5))}{(suffixed.Count > 5 ? ", ..." : string.Empty)})");
        if (packsTaken > 0)
            lines.Add($"{packsTaken} tray/case/other packs taken from merged products");
        if (takenFromTrayOrCase > 0)
            lines.Add($"{takenFromTrayOrCase} Other packs from a disagreeing tray or case");
        if (positionsChanged > 0)
            lines.Add($"{positionsChanged} positions turned or changed pack");
        if (notFound > 0)
            lines.Add($"{notFound} position packs not matched on the master, so their footprint may change");

        plan.Summary = "(" + string.Join("; ", lines) + ")";
        return plan;
    }

    /// <summary>
    /// Tries, in order: an exact property name, the same name with spaces removed and any case, an
    /// exact classification heading, a trimmed heading in any case, and finally a whole number used
    /// as a zero-based heading index. For example, "2" with no such property or heading, and at
    /// least three headings, selects the third classification.
    /// </summary>
    private static Func<ProductObj, string?>? KeyAccessor(DocumentObj doc, string keyName)
    {
        if (string.IsNullOrWhiteSpace(keyName))
            return null;

        PropertyInfo? property = typeof(ProductObj).GetProperty(keyName)
            ?? typeof(ProductObj).GetProperties().FirstOrDefault(p => string.Equals(p.Name, keyName.Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase));
        if (property != null && property.CanRead && property.GetIndexParameters().Length == 0)
            return p => property.GetValue(p)?.ToString();

        int index = doc.ClassificationHeadings.IndexOf(keyName);
        if (index < 0)
            index = doc.ClassificationHeadings.ToList().FindIndex(h => string.Equals(h, keyName.Trim(), StringComparison.OrdinalIgnoreCase));
        if (index < 0 && int.TryParse(keyName.Trim(), out int number) && number >= 0 && number < doc.ClassificationHeadings.Count)
            index = number;
        if (index < 0)
            return null;

        // A product with fewer classifications than the index gives a null key.
        return p => index >= p.Classifications.Count ? null : p.Classifications[index];
    }

    /// <summary>
    /// For example, with A at 3 positions and B and C at 5 each, B and C tie on positions. The one
    /// whose unit agrees with more members then wins, and the file order settles any remaining tie.
    /// </summary>
    private static ProductObj ChooseMaster(List<ProductObj> group, Dictionary<ProductObj, int> order)
    {
        if (group.Count == 1)
            return group[0];

        var units = group.ToDictionary(p => p, p => DimensionMatch.RecordedPackValues(p, "Unit").Item1);
        return group.OrderByDescending(p => p.Positions.Count)
            .ThenByDescending(p => group.Count(q => q != p && DimensionMatch.Agrees(DimensionMatch.Compare(units[p], units[q], null, null, 0, 0).Outcome)))
            .ThenBy(p => order[p])
            .First();
    }

    /// <summary>
    /// Tests the arranged dimensions together with the counts and totals taken for comparison.
    /// </summary>
    private static bool Agree(PackCandidate a, PackCandidate b)
        => DimensionMatch.Agrees(DimensionMatch.Compare(a.Dimensions, b.Dimensions, a.CompareCounts, b.CompareCounts, a.CompareTotal, b.CompareTotal).Outcome);

    /// <summary>
    /// The pack and orientation of the master that a facing of the owner's pack lands on: its own pack, else
    /// the "Other" pack, turned to agree with the master's numbers.  Where neither agrees the facing stays as
    /// it was and is counted as not found.
    /// </summary>
    private static (string? Style, int Orientation) MapFacing(ProductObj owner, ProductObj master,
        MergeManyChanges.ProductState masterAfter, string? style, int orientation, ref int notFound)
    {
        // A unit facing, or one with no style, stays on the unit. On a removed member it is turned
        // from that member's unit to the master's recorded unit, whether or not they agree, and it
        // never counts as not found.
        if (string.IsNullOrEmpty(style) || style == "Unit")
        {
            if (owner == master)
                return (style, orientation);

            var (reoriented, _) = DimensionMatch.Reorient(DimensionMatch.RecordedPackValues(owner, "Unit").Item1,
                DimensionMatch.RecordedPackValues(master, "Unit").Item1, orientation, null, null);
            return (style, reoriented);
        }

        int index = Array.IndexOf(MergeManyChanges.Packs, style);
        // A style that isn't one of the packs is kept as it is.
        if (index < 0)
            return (style, orientation);

        var (dimensions, counts, _) = DimensionMatch.PackValues(owner, style);
        // If the owner has no usable pack of this style, the facing is kept and isn't counted.
        if (dimensions.Any(d => d <= 0))
            return (style, orientation);

        // Index 2 is the "Other" pack, so other packs try their own pack first and then "Other",
        // while "Other" facings try only "Other".
        foreach (int target in index == 2 ? new[] { 2 } : new[] { index, 2 })
        {
            long[] masterDimensions = masterAfter.Dimensions[target];
            if (masterDimensions.Any(d => d <= 0))
                continue;

            // A master pack recorded with every count at 1 and a total of at most 1 is compared
            // against three zero counts in place of its own counts.
            int[] masterCounts = masterAfter.Counts[target].All(c => c == 1) && masterAfter.Totals[target] <= 1
                ? new int[3] : masterAfter.Counts[target];
            var (turned, outcome) = DimensionMatch.Reorient(dimensions, masterDimensions, orientation, counts, masterCounts);
            if (DimensionMatch.Agrees(outcome))
                return (MergeManyChanges.Packs[target], turned);
        }

        // Incremented once for each facing that no target accepts.
        notFound++;
        return (style, orientation);
    }

    private static void AddCode(List<string> codes, string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return;

        // Case-sensitive, unlike the match removal in Build, so codes that differ only in case can
        // both be added.
        if (!codes.Contains(code))
            codes.Add(code);
    }

    /// <summary>
    /// Returns the first "_n" form, counting up from 1, that is in neither set, compared without
    /// case. It adds nothing to either set, so the caller must record the result.
    /// </summary>
    private static string Suffixed(string id, HashSet<string> groupIDs, HashSet<string> reserved)
    {
        int n = 1;
        while (true)
        {
            string candidate = $"{id}_{n}";
            if (!groupIDs.Contains(candidate) && !reserved.Contains(candidate))
                return candidate;
            n++;
        }
    }
}
