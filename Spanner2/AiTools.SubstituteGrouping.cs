/*
 * Turns one demand collection's substitute grouping into lines of text, mostly tab-separated
 * tables. It produces a summary, the divisions that SubstituteGrouping.Describe reports, the
 * groups from the top level down, the products near a top-group boundary and, optionally, each
 * product's groups. Groups at each level are collected once from the per-product index rows. The
 * division table fills a lookup that the group table then uses to show each group's typical
 * classification value through SubsTypicalValue. All demand figures come from
 * SubBodyMath.ProductTotal, which turns missing, non-finite or non-positive totals into zero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;

namespace Spanner2
{
    public static partial class AiTools
    {
        /// <summary>
        /// The grouping a demand collection's own products fall into, described group by group
        /// from the top level down to the finest.
        /// </summary>
        private static List<string> SubsGroupingText(DocumentObj doc, int indx, SubstituteGrouping.Grouping grouping, bool listProducts, int maxRows, List<int> showColumns = null)
        {
            List<string> text = new List<string>();
            int top = grouping.Products.Count;
            // The level count is read from the first product's index row, so the grouping needs at
            // least one product and every other row is read with that many columns; column 0 is
            // the finest level and column levels - 1 the top.
            int levels = grouping.Indices[0].Count;
            // ProductTotal never returns a negative or non-finite value, so total is zero or more;
            // the zero case is guarded where shares divide by it.
            double total = grouping.Products.Sum(pr => SubBodyMath.ProductTotal(doc, indx, pr));
            // At each level, every group in order of its first product.
            List<List<(int Group, List<int> Positions)>> byLevel = new List<List<(int, List<int>)>>();
            for (int column = 0; column < levels; column++)
            {
                List<(int Group, List<int> Positions)> groups = new List<(int, List<int>)>();
                // Maps a group index to its slot in groups, so each group is added once, when its
                // first product is met, and later products only append their positions. Example:
                // indices 2, 0, 2 at one level give group 2 with positions 0 and 2, then group 0
                // with position 1.
                Dictionary<int, int> groupAt = new Dictionary<int, int>();
                for (int position = 0; position < top; position++)
                {
                    int g = grouping.Indices[position][column];
                    if (!groupAt.TryGetValue(g, out int slot))
                    {
                        groupAt[g] = slot = groups.Count;
                        groups.Add((g, new List<int>()));
                    }
                    groups[slot].Positions.Add(position);
                }
                byLevel.Add(groups);
            }
            text.Add($"{SubsCount(top, "product", null)} in {SubsCount(byLevel[levels - 1].Count, "top group", null)}; {SubsCount(levels, "level", null)}{(levels > 1 ? $", level {levels} the top and level 1 the finest" : string.Empty)}.");
            // Falls back to a numbered name when the names list has no entry for that level or
            // group, or the entry is blank; a single-level grouping leaves the level out of the
            // name. Group indices are shown one-based.
            string groupName(int column, int group) => column < grouping.GroupNames.Count
                && group < grouping.GroupNames[column].Count
                && !string.IsNullOrWhiteSpace(grouping.GroupNames[column][group])
                    ? grouping.GroupNames[column][group].Trim()
                    : (grouping.GroupNames.Count == 1 ? $"Group {group + 1}" : $"Level {column + 1} group {group + 1}");
            // The splits every group of two or more products makes, and which classification's
            // values tell each split's parts apart.
            SubstituteGrouping.ReadOuts divisions = SubstituteGrouping.Describe(grouping.Products, grouping.Indices, grouping.GroupNames, indx, doc.ClassificationHeadings);
            // Keyed by level and group index, with whole-collection divisions stored under group
            // 0; only divisions that found a matching classification are recorded.
            Dictionary<(int Level, int Group), string> dividedBy = new Dictionary<(int, int), string>();
            if (divisions != null && divisions.Divisions.Count > 0)
            {
                text.Add("Divisions: how cleanly each group splits into the groups beneath it. Split quality 100% = no demand transfers between the parts, 0% = as much crosses as the parts' sizes alone predict. Retained = the share of the group's transfer that stays inside its parts; By size = what that would be if transfer simply followed demand. Classification match = the classification whose values best tell the parts apart, and the share of products it places correctly.");
                text.Add("Divided group\tLevel\tProducts\tParts\tSplit quality\tRetained\tBy size\tClassification match\tPlaced correctly");
                // Coarsest divisions come first, and within a level they follow the order of each
                // group's first product.
                foreach (SubstituteGrouping.Division division in divisions.Divisions.OrderByDescending(d => d.Level).ThenBy(d => d.FirstPosition))
                {
                    string group = division.WholeCollection ? "(all products)" : groupName(division.Level, division.GroupIndex);
                    text.Add($"{group}\t{(division.WholeCollection ? string.Empty : (division.Level + 1).ToString(CultureInfo.InvariantCulture))}\t{division.ProductCount}\t{division.PartCount}\t{SubsPercent(division.Quality)}\t{SubsPercent(division.Retained)}\t{SubsPercent(division.FairShare)}\t{division.Classification ?? "none"}\t{(division.Classification == null ? string.Empty : SubsPercent(division.ClassificationAccuracy))}");
                    if (division.Classification != null)
                        dividedBy[(division.Level, division.WholeCollection ? 0 : division.GroupIndex)] = division.Classification;
                }
            }
            else
                text.Add("No divisions to describe: no demand transfers between the products of any group that is divided.");
            // Each group's typical value of the classification that splits the group above it,
            // so its position in that split is legible from here.
            string typical(int level, int under, List<int> positions)
            {
                // Looks up the division of the parent group, one level up at index under; when no
                // classification is recorded for it, the Typical cell stays empty.
                return dividedBy.TryGetValue((level + 1, under), out string classification)
                    ? SubsTypicalValue(doc, positions.Select(p => grouping.Products[p]).ToList(), classification)
                    : string.Empty;
            }
            text.Add("Groups, top level first. Typical = the group's most common value of the classification that matches the division it is part of.");
            text.Add("Level\tGroup\tInside\tProducts\tDemand\tShare of demand\tTypical\tLargest products");
            int listed = 0;
            int listable = byLevel.Sum(groups => groups.Count);
            // Walks the levels from the top down and stops once maxRows groups are listed, so the
            // finer levels are the ones cut off.
            for (int column = levels - 1; column >= 0 && listed < maxRows; column--)
                foreach ((int group, List<int> positions) in byLevel[column])
                {
                    if (listed >= maxRows) break;
                    // The parent group is read from the group's first product at the next level
                    // up; the top level has no parent and uses 0, the index under which
                    // whole-collection divisions are stored.
                    int under = column + 1 < levels ? grouping.Indices[positions[0]][column + 1] : 0;
                    double demand = positions.Sum(p => SubBodyMath.ProductTotal(doc, indx, grouping.Products[p]));
                    // Example: a demand of 30 out of a total of 120 gives a share of 0.25; with a
                    // total of 0 every share is 0.
                    string share = SubsPercent(total > 0 ? demand / total : 0);
                    // Largest products lists up to three products by demand, each as its ID and
                    // name.
                    text.Add($"{column + 1}\t{groupName(column, group)}\t{(column + 1 < levels ? groupName(column + 1, under) : string.Empty)}\t{positions.Count}\t{SubsAmount(demand)}\t{share}\t{typical(column, under, positions)}\t{string.Join("; ", positions.OrderByDescending(p => SubBodyMath.ProductTotal(doc, indx, grouping.Products[p])).Take(3).Select(p => grouping.Products[p].ID + " " + grouping.Products[p].Name))}");
                    listed++;
                }
            // listable counts the groups at every level, so the note reports how many the row
            // limit dropped.
            if (listable > listed)
                text.Add($"({listable - listed} more groups at the finer levels are not listed: raise MaxRows, or ask for Detail 'Products' to see each product's groups.)");
            // The products whose assignment is not clear-cut, nearest a boundary first.
            if (divisions != null)
            {
                // Only products whose margin is below 0.15 are kept, smallest first, so products
                // that fit another group better (negative margin) lead the list.
                List<SubstituteGrouping.Edge> edges = divisions.Edges.Where(edge => edge.Margin < 0.15).OrderBy(edge => edge.Margin).ToList();
                if (edges.Count > 0)
                {
                    // The heading says when the list is cut to ClashListLimit rows.
                    text.Add($"Edge products: {edges.Count} fit another top group nearly as well as their own (margin under {SubsPercent(0.15)} of their transfer; negative = they fit the other group better){(edges.Count > ClashListLimit ? $". The {ClashListLimit} nearest a boundary" : string.Empty)}:");
                    text.Add("ID\tName\tGroup\tNext best group\tMargin");
                    foreach (SubstituteGrouping.Edge edge in edges.Take(ClashListLimit))
                    {
                        // Edges compare top groups, so a missing next-group name is built from the
                        // top level's names.
                        string next = string.IsNullOrWhiteSpace(edge.NextGroup) ? groupName(levels - 1, edge.NextGroupIndex) : edge.NextGroup;
                        // The product's own group is its top-level index.
                        text.Add($"{edge.Product.ID}\t{edge.Product.Name}\t{groupName(levels - 1, grouping.Indices[edge.Position][levels - 1])}\t{next}\t{SubsPercent(edge.Margin)}");
                    }
                }
            }
            if (listProducts)
            {
                text.Add("Products in tree order" + (top > maxRows ? $" ({maxRows} of {top}; raise MaxRows for the rest)" : string.Empty) + ":");
                // Only the classifications the question mentions are listed, so answering
                // "by mix code" does not mean scrolling the demand collection's other thirty
                // columns; with none named, none are listed.
                if (showColumns == null)
                    showColumns = new List<int>();
                // Level columns run from the top level down, matching the rows below; a
                // classification column beyond the document's headings is titled by its index.
                text.Add("ID\tName\tDemand\t" + string.Join("\t", Enumerable.Range(0, levels).Reverse().Select(column => $"Level {column + 1}")) + string.Concat(showColumns.Select(column => "\t" + (column < doc.ClassificationHeadings.Count ? doc.ClassificationHeadings[column] : $"Classification {column}"))));
                for (int position = 0; position < top && position < maxRows; position++)
                {
                    ProductObj product = grouping.Products[position];
                    // Rows follow the grouping's own product order up to maxRows; a missing or
                    // short classification list gives an empty cell.
                    text.Add($"{product.ID}\t{product.Name}\t{SubsAmount(SubBodyMath.ProductTotal(doc, indx, product))}\t" + string.Join("\t", Enumerable.Range(0, levels).Reverse().Select(column => groupName(column, grouping.Indices[position][column]))) + string.Concat(showColumns.Select(column => "\t" + (product.Classifications != null && column < product.Classifications.Count ? product.Classifications[column] : string.Empty))));
                }
            }
            return text;
        }

        /// <summary>
        /// The value of a classification that most of a group's products have, and the share of
        /// the group that it covers.
        /// </summary>
        private static string SubsTypicalValue(DocumentObj doc, List<ProductObj> products, string classification)
        {
            if (string.IsNullOrEmpty(classification) || products.Count == 0)
                return string.Empty;
            // A classification may join several headings with " + "; each heading is mapped to its
            // column, and if any heading is not found in the document no value is given.
            List<int> columns = classification.Split(" + ", StringSplitOptions.None).Select(heading => doc.ClassificationHeadings.IndexOf(heading)).ToList();
            if (columns.Count == 0 || columns.Any(column => column < 0))
                return string.Empty;
            // Products are grouped by their joined values, with " / " between columns and
            // "(blank)" for empty or absent ones. The largest group wins, and since the ordering
            // is stable a tie goes to the value met first. Example: values A, A, B and blank give
            // A covering 2 of 4 products, a share of 0.5.
            var best = products.GroupBy(pr => string.Join(" / ", columns.Select(column => column < pr.Classifications.Count && !string.IsNullOrWhiteSpace(pr.Classifications[column]) ? pr.Classifications[column].Trim() : "(blank)"))).OrderByDescending(g => g.Count()).First();
            return $"{best.Key} {SubsPercent((double)best.Count() / products.Count)}";
        }
        /// <summary>Sums over a document's substitute data</summary>
        private static class SubBodyMath
        {
            /// <summary>A product's total demand in the substitute data set at index, 0 where it has none.</summary>
            public static double ProductTotal(DocumentObj doc, int index, ProductObj product)
            {
                // Returns 0 when there is no product, the index falls outside its substitute list,
                // or that entry is null.
                if (product == null || index < 0 || index >= product.Substitutes.Count || product.Substitutes[index] == null)
                    return 0d;
                double total = product.Substitutes[index].totalDemand;
                // NaN, infinities, zero and negative totals all count as 0, so the sums and shares
                // built on this stay finite and non-negative. Example: -5 gives 0, while 12.5
                // gives 12.5.
                return double.IsFinite(total) && total > 0 ? total : 0d;
            }
        }
    }
}
