/*
 * Handlers and helpers for a window that groups products into a multi-level tree, driven by
 * buttons, context menus and text edits. The shared state is as follows. ProductGrouping holds one
 * record per product with a list of group indices, one per level; level 0 is the finest and the
 * last entry is the top. groupNames holds each level's names by group index. CalculateFromTop
 * rebuilds both, and MakeTreeNotes derives TreeNotes and productEdges from them, which the
 * clipboard export then reads. CalculateTopCatRules builds rule nodes for the top-level groups,
 * and AssignABXsYsToNode fits a demand curve for one node.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;


namespace Spanner2 {
    public partial class ManageSubstituteData : Window, INotifyPropertyChanged {

        private void JellyButton_GroupProducts_Click(object? sender, RoutedEventArgs e) {
            try {
                // A fresh exclusion list means GroupProducts starts with no product held back;
                // CalculateFromTop also passes this list when it groups from scratch.
                excludeFromGrouping = new List<ProductObj>();
                GroupProducts();
            } catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void Button_ExportGroupingToExcel_Click(object? sender, RoutedEventArgs e) {
            try {
                // Exporting is skipped when there is no grouping to write.
                if (ProductGrouping.Count > 0) {
                    ExportToExcel();
                }
            } catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void TextBox_GroupDescription_LostFocus(object? sender, RoutedEventArgs e) {
            try {
                // Acts only when the trimmed text differs from the stored description, so leaving
                // the box unchanged does nothing.
                if (sender is TextBox tb && tb.DataContext is TreeBoxRecord tbr && tb.Text.Trim() != tbr.description.String1) {
                    string newDesc = tb.Text.Trim();
                    // A name already used by any group at any level is refused. The description
                    // keeps its old value and groupNames is left alone.
                    if (groupNames.SelectMany(lst => lst).Any(s => s == newDesc)) {
                        tbr.description.String1 = tbr.description.String1;
                        return;
                    }
                    tbr.description.String1 = newDesc;
                    // groupNames is indexed by level, then group index, and the clipboard export
                    // reads names from it, so it must match the description.
                    groupNames[tbr.level][tbr.groupIndex] = newDesc;
                }
            } catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void ContextMenu_TreeBox_Opened(object? sender, RoutedEventArgs e) {
            try {
                if (sender is ContextMenu cm && cm.DataContext is TreeBoxRecord tbr) {
                    // Merge targets are the other boxes on the same level; move targets are all
                    // boxes one level above (level + 1).
                    var moveGroups = TreeBoxes.Where(rcd => rcd.level == tbr.level && rcd != tbr).ToList();
                    var moveSubgroups = TreeBoxes.Where(rcd => rcd.level == tbr.level + 1).ToList();

                    foreach (MenuItem item in cm.Items.OfType<MenuItem>()) {
                        if (item.Tag is string tag) {
                            switch (tag) {
                                case "Merge Group":
                                    if (moveGroups.Count > 0) {
                                        item.Visibility = Visibility.Visible;
                                        item.ItemsSource = moveGroups;
                                    } else {
                                        item.Visibility = Visibility.Collapsed;
                                    }
                                    break;
                                case "Move Group":
                                    if (moveSubgroups.Count > 0) {
                                        item.Visibility = Visibility.Visible;
                                        item.ItemsSource = moveSubgroups;
                                    } else {
                                        item.Visibility = Visibility.Collapsed;
                                    }
                                    break;
                                case "Split Group":
                                    // Split is offered only above level 0, and only when the
                                    // group's products fall into at least two distinct groups one
                                    // level down. For example, lower indices {0, 0, 5} give two
                                    // groups and the item is shown, while {2, 2} give one and it
                                    // is collapsed.
                                    if (tbr.level == 0 || ProductGrouping.Where(rcd => rcd.indices[tbr.level] == tbr.groupIndex).GroupBy(rcd => rcd.indices[tbr.level - 1]).Count() < 2) {
                                        item.Visibility = Visibility.Collapsed;
                                    } else {
                                        item.Visibility = Visibility.Visible;
                                    }
                                    break;
                            }
                        }
                    }
                }
            } catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void ContextMenu_TreeProducts_Opened(object? sender, RoutedEventArgs e) {
            try {
                if (sender is ContextMenu cm && cm.DataContext is ProductGroupingRecord pgr) {
                    // A product may move to any level-0 group except the one in its indices[0].
                    var moveProducts = TreeBoxes.Where(rcd => rcd.level == 0 && rcd.groupIndex != pgr.indices[0]).ToList();
                    foreach (MenuItem item in cm.Items.OfType<MenuItem>()) {
                        if (item.Tag is string tag && tag == "Move Product to Group") {
                            if (moveProducts.Count > 0) {
                                item.ItemsSource = moveProducts;
                                item.Visibility = Visibility.Visible;
                            } else {
                                item.Visibility = Visibility.Collapsed;
                            }
                        }
                    }
                }
            } catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void Button_ExportGroupingToSVG_Click(object? sender, RoutedEventArgs e) {
            try {
                MatrixSVG();
            } catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void Button_CopyClipboard_GroupCoding(object? sender, RoutedEventArgs e) {
            try {
                if (ProductGrouping.Count > 0) {
                    // The header lists ID, UPC and product name, then one column per level, one
                    // per classification heading, and finally margin and next group.
                    var headerLine = new List<string> { SpannerLanguage.ID, SpannerLanguage.UPC, SpannerLanguage.Product + " " + SpannerLanguage.Name };
                    // Range(1, count) numbers the levels from 1; the level count is taken from the
                    // first record.
                    Enumerable.Range(1, ProductGrouping[0].indices.Count).ToList().ForEach(i => headerLine.Add($"{SpannerLanguage.Level} {i}"));
                    foreach (string classf in Document.ClassificationHeadings) {
                        headerLine.Add(classf);
                    }
                    headerLine.Add(SpannerLanguage.Margin);
                    headerLine.Add(SpannerLanguage.Next + " " + SpannerLanguage.Group);

                    List<List<string>> lines = new List<List<string>> { headerLine };
                    foreach (ProductGroupingRecord pgr in ProductGrouping) {
                        List<string> line = new List<string> { pgr.product.ID, pgr.product.UPC, pgr.product.Name };
                        for (int i = 0; i < pgr.indices.Count; i++) {
                            // Each level's index is turned into that level's group name.
                            line.Add(groupNames[i][pgr.indices[i]]);
                        }
                        foreach (string sh in pgr.product.Classifications) {
                            line.Add(sh);
                        }
                        // Margin and next group are added only when MakeTreeNotes recorded an edge
                        // for this product, so such rows can be two cells shorter. P0 renders 0.12
                        // as a whole percentage, 12.
                        if (productEdges.TryGetValue(pgr.product, out var edge)) {
                            line.Add(edge.Item1.ToString("P0"));
                            line.Add(edge.Item2);
                        }
                        lines.Add(line);
                    }
                    // Tab-separated cells and CRLF-separated rows paste into a spreadsheet as a
                    // grid.
                    Clipboard.SetText(string.Join("\r\n", lines.Select(lst => string.Join("\t", lst))));
                }
            } catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void Button_CopyMatrixToClipboad_Click(object? sender, RoutedEventArgs e) {
            try {
                if (ProductGrouping.Count > 0 && productXRecords.Count > 0) {
                    // The empty first cell keeps the product names across the top aligned over the
                    // matrix columns, past the row-label column.
                    List<string> topLine = new List<string> { string.Empty };
                    foreach (ProductGroupingRecord pgr in ProductGrouping) {
                        topLine.Add(pgr.product.Name);
                    }
                    List<List<string>> lines = new List<List<string>> { topLine };

                    for (int i = 0; i < ProductGrouping.Count; i++) {
                        List<string> line = new List<string> { ProductGrouping[i].product.Name };
                        // Row i reads productXRecords[i], relying on its order matching
                        // ProductGrouping, as CalculateFromTop builds it from that order. Null
                        // cells stay empty; P1 renders 0.2345 as 23.5 percent.
                        for (int j = 0; j < productXRecords[i].Count; j++) {
                            line.Add(productXRecords[i][j] == null ? string.Empty : productXRecords[i][j].percent.ToString("P1"));
                        }
                        lines.Add(line);
                    }
                    Clipboard.SetText(string.Join("\r\n", lines.Select(lst => string.Join("\t", lst))));
                }
            } catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void JellyButton_ReCalculateFrom_Top(object? sender, RoutedEventArgs e) {
            try {
                CalculateFromTop();
            } catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void CalculateFromTop() {
            // Nothing happens until a substitute set is selected.
            if (selectedSubstituteIndex < 0) return;

            // run from scratch if the user hasn't drag a group yet
            var products = ProductGrouping.Count > 0
                ? ProductGrouping.Select(rcd => rcd.product).ToList()
                : SubstituteGrouping.GroupableProducts(Document.Products, selectedSubstituteIndex, excludeFromGrouping);

            // With fewer than two products the existing grouping is left untouched.
            if (products.Count < 2) return;

            // Splits are judged against minSplitQuality, the same threshold MakeTreeNotes uses to
            // colour notes.
            var grouping = SubstituteGrouping.GroupFromTop(products, selectedSubstituteIndex, minSplitQuality);

            ProductGrouping.Clear();
            // Products[i] is paired with Indices[i], so both lists from the result must share one
            // order.
            for (int i = 0; i < grouping.Products.Count; i++) {
                ProductGrouping.Add(new ProductGroupingRecord(grouping.Products[i], grouping.Indices[i]));
            }
            groupNames.Clear();
            groupNames.AddRange(grouping.GroupNames);
            // Cross records are rebuilt from the new product order so matrix rows and columns line
            // up with ProductGrouping.
            MakeProductXRecords(ProductGrouping.Select(rcd => rcd.product).ToList());

            ProductXRecords.Clear();
            GroupedProductsLeft.Clear();
            GroupedProductsTop.Clear();
            // Each product takes 16 units of height and 20 of width; 30 products give a 480 by 600
            // canvas.
            GroupCanvasHeight = ProductGrouping.Count * 16d;
            GroupCanvasWidth = ProductGrouping.Count * 20;
            MakeGroupDrawings();
            // The scroll handler is run once directly, with no event argument, after the drawings
            // are rebuilt.
            ScrollViewer_GroupedSubstitutes_ScrollChanged(ScrollViewer_GroupedSubstitutes, null);
        }

        private void MakeTreeNotes() {
            TreeNotes.Clear();
            productEdges.Clear();
            // Both collections are cleared first, so an early return or an exception leaves no
            // stale notes or margins. The catch below swallows errors without reporting them.
            try {
                if (ProductGrouping.Count < 2 || selectedSubstituteIndex < 0) return;
                var groups = ProductGrouping.ToList();
                var ro = SubstituteGrouping.Describe(
                    groups.Select(rcd => rcd.product).ToList(),
                    groups.Select(rcd => rcd.indices).ToList(),
                    groupNames, selectedSubstituteIndex,
                    Document.ClassificationHeadings);
                if (ro == null) return;

                // The number of levels sets the x position of whole-collection notes, to the right
                // of the last level column.
                int topCount = groups[0].indices.Count;
                foreach (var div in ro.Divisions) {
                    string dc = div.Classification != null
                        ? $"{SpannerLanguage.Classification} {SpannerLanguage.Match}: {div.Classification} ({div.ClassificationAccuracy:P0})"
                        : $"{SpannerLanguage.No} {SpannerLanguage.Classification} {SpannerLanguage.Match}";
                    string detail = $"{SpannerLanguage.Split} {SpannerLanguage.Quality}: {div.Quality:P0}\r\n{SpannerLanguage.Retained} {SpannerLanguage.within} {SpannerLanguage.Group}: {div.Retained:P0} ({SpannerLanguage.Share} {SpannerLanguage.by} {SpannerLanguage.Size}: {div.FairShare:P0})"
                                  + $"\r\n{dc}";
                    // The badge shows split quality, plus the matched classification or "?" when
                    // there is none.
                    string badge = div.Quality.ToString("P0") + "  " + (div.Classification ?? "?");
                    // Splits below minSplitQuality are drawn in Firebrick to flag them.
                    string col = div.Quality >= minSplitQuality ? "Black" : "Firebrick";
                    // Rows are 20 units apart, so this is the vertical centre of the division's
                    // run. FirstPosition 4 with ProductCount 3 gives 80 + 30 = 110.
                    double pos = div.FirstPosition * 20d + div.ProductCount * 10d;
                    if (!div.WholeCollection) {
                        // Level notes sit at x = Level × 200 + 52; level 2 at pos 110 lands at
                        // (452, 89).
                        TreeNotes.Add(new TreeNoteRecord(badge, detail, col, div.Level * 200d + 52, pos - 21d));
                    } else {
                        TreeNotes.Add(new TreeNoteRecord(badge, detail, col, topCount * 200d + 6d, pos - 6d));
                    }
                }

                // per-product edge thinness on the product boxes
                foreach (var e in ro.Edges) {
                    // Every edge is recorded, whatever its margin, for the clipboard export.
                    productEdges[e.Product] = (e.Margin, e.NextGroup);
                    // Only margins below 0.15 get a marker: red when negative, dark orange
                    // otherwise. The x is fixed at 7 and y is position × 20 + 3, so position 5
                    // gives 103.
                    if (e.Margin < 0.15) {
                        TreeNotes.Add(new TreeNoteRecord("◆", $"{SpannerLanguage.Edge} {SpannerLanguage.Product}: {SpannerLanguage.Next} {SpannerLanguage.Group} {e.NextGroup} ({SpannerLanguage.Margin} {e.Margin:P0})",
                            e.Margin < 0 ? "Red" : "DarkOrange", 7.0, e.Position * 20d + 3d));
                    }
                }
            } catch { TreeNotes.Clear(); productEdges.Clear(); }
        }

        private void JellyButton_CalculateTopCatRules_Click(object? sender, RoutedEventArgs e) {
            try {
                // Rules need at least two products.
                if (ProductGrouping.Count > 1) {
                    CalculateTopCatRules();
                }
            } catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void CalculateTopCatRules() {
            // One entry per distinct top-level index, paired with its name from the last level's
            // name list.
            var nameIndices = ProductGrouping.GroupBy(rcd => rcd.indices.Last())
                .Select(g => new Tuple<int, string>(g.Key, groupNames.Last()[g.Key])).ToList();
            double classificationFillRate = 0.9;
            // A heading counts only if filled for at least 90% of products; the cast truncates, so
            // 25 products need 22.
            int minRequiredFillCount = (int)(classificationFillRate * ProductGrouping.Count);
            // Keeps the indices of headings meeting the fill count; later rule generation and
            // refinement see only these.
            List<int> classificationIndices = Enumerable.Range(0, Document.ClassificationHeadings.Count)
                .Where(i => ProductGrouping.Count(rcd => !string.IsNullOrEmpty(rcd.product.Classifications[i])) >= minRequiredFillCount)
                .ToList();

            GroupNodes.Clear();
            foreach (var item in nameIndices) {
                // The top level is passed as index count − 1, matching the groups chosen above.
                List<RuleCandidateRecord> candidates = GenerateRulecandidates(
                    item.Item2, ProductGrouping[0].indices.Count - 1, item.Item1, classificationIndices);
                // A group with no candidate rules gets no node.
                if (candidates.Count > 0) {
                    RefineRuleCandidates(candidates, classificationIndices);
                    List<GroupRule> grs = RankBestRules(candidates, 0);
                    grs.ForEach(r => r.SetIndex(Document));
                    GroupDefinition gd = new GroupDefinition() { GroupName = item.Item2, Level = 0 };
                    // The highest-ranked rule becomes the group's rule; all ranked rules are kept
                    // in the node's list below.
                    if (grs.Count > 0) gd.Rule = grs.First();
                    GroupNode gn = new GroupNode(gd, new ObservableCollection<GroupRule>(),
                        new ObservableCollection<ProductObj>(),
                        new ObservableCollection<double>(), new ObservableCollection<double>(),
                        new ObservableCollection<double>(), new ObservableCollection<double>());
                    grs.ForEach(r => gn.GroupRules.Add(r));
                    GroupNodes.Add(gn);
                }
            }
            // A default node at level −1 is always added last, after the rule nodes, before
            // products are assigned to nodes.
            GroupNode gndefault = new GroupNode(new GroupDefinition() { GroupName = SpannerLanguage.Default + " " + SpannerLanguage.Group, Level = -1 }, new ObservableCollection<GroupRule>(),
                        new ObservableCollection<ProductObj>(),
                        new ObservableCollection<double>(), new ObservableCollection<double>(),
                        new ObservableCollection<double>(), new ObservableCollection<double>());
            GroupNodes.Add(gndefault);
            AssignProductsToGroupNodes();
        }

        private void AssignABXsYsToNode(GroupNode node) {
            // All four series are cleared so a node with too few points ends up with empty lists
            // rather than stale ones.
            node.Xs.Clear();
            node.Ys.Clear();
            node.AB.Clear();
            node.FitYs.Clear();
            // sort the products by size
            var sortedproducts = node.Products.Where(pr => pr.Substitutes[selectedSubstituteIndex].totalDemand > 0).OrderByDescending(pr => pr.Substitutes[selectedSubstituteIndex].totalDemand).ToList();
            List<List<ProductObj>> productLists = new List<List<ProductObj>>();
            // Builds n nested prefixes: list i holds the i largest products. This is quadratic in
            // the product count.
            for (int i = 1; i <= sortedproducts.Count; i++) {
                List<ProductObj> lst = new List<ProductObj>();
                for (int j = 0; j < i; j++) {
                    lst.Add(sortedproducts[j]);
                }
                productLists.Add(lst);
            }
            List<double> sumNodeProductDemandLeft = new List<double>();
            foreach (var list in productLists) {
                // For each prefix, y is the own demand of the products inside it plus demand
                // transferred to them from products outside it. With A = 100, B = 50 and 20 of B's
                // demand transferring to A, the prefix {A} gives 120 and {A, B} gives 150.
                var nodeIsInList = sortedproducts.GroupJoin(list, p1 => p1, p2 => p2, (p1, p2) => new { product = p1, inlist = p2.Count() > 0 }).ToList();
                double ysum = nodeIsInList.Where(fn => fn.inlist).Sum(fn => fn.product.Substitutes[selectedSubstituteIndex].totalDemand);
                ysum += nodeIsInList.Where(fn => !fn.inlist).SelectMany(fn => fn.product.Substitutes[selectedSubstituteIndex].Substitutes).GroupJoin(list, sv => sv.Product, pr => pr, (sv, pr) => pr.Count() > 0 ? sv.transferredDemand : 0).Sum();
                sumNodeProductDemandLeft.Add(ysum);

            }
            List<double> accumulateDistribution = new List<double>();
            double accumulate = 0;
            // x is the running total of each product's sales value for the selected outlet,
            // divided by 100. Without a measure, planogram or outlet, or for a non-positive value,
            // the point is NaN and the total is not advanced. Values 80, 0, 60 give 0.8, NaN, 1.4.
            for (int i = 0; i < sumNodeProductDemandLeft.Count; i++) {
                if (distributionMeasure != null && Document.SelectedPlanogram != null && Document.SelectedPlanogram.SelectedOutletIndex > -1) {
                    double weeksOfSupply = sortedproducts[i].GetSalesValue(Document.SelectedPlanogram.SelectedOutletIndex, durationIndex, 1, distributionMeasure.index);
                    if (weeksOfSupply > 0) {
                        weeksOfSupply /= 100;
                        accumulate += weeksOfSupply;
                        accumulateDistribution.Add(accumulate);
                    } else {
                        accumulateDistribution.Add(double.NaN);
                    }
                } else {
                    accumulateDistribution.Add(double.NaN);
                }
            }

            // Walking backwards keeps indices valid while removing. Points with NaN x, or with
            // non-finite or zero y, are dropped from both lists so they stay aligned.
            for (int i = sumNodeProductDemandLeft.Count - 1; i >= 0; i--) {
                if (!double.IsFinite(accumulateDistribution[i]) || !double.IsFinite(sumNodeProductDemandLeft[i]) || sumNodeProductDemandLeft[i] == 0) {
                    sumNodeProductDemandLeft.RemoveAt(i);
                    accumulateDistribution.RemoveAt(i);
                }
            }
            accumulateDistribution.ForEach(x => node.Xs.Add(x));
            sumNodeProductDemandLeft.ForEach(y => node.Ys.Add(y));
            // A curve is fitted only with at least three points.
            if (accumulateDistribution.Count > 2 && sumNodeProductDemandLeft.Count > 2) {
                var (A, B) = SpannerFunctions.SpaceElasticityService.FitSpaceElasticity(accumulateDistribution.ToArray(), sumNodeProductDemandLeft.ToArray());
                // Dividing by A0 leaves A equal to the last x raised to B, so the fitted scale
                // cancels out. With last x = 2 and B = 0.5, A ≈ 1.414.
                double A0 = A * Math.Pow(accumulateDistribution.Last(), -1 * B);
                A /= A0;
                node.AB.Add(A);
                node.AB.Add(B);
                foreach (double x in accumulateDistribution) {
                    double y;
                    // Near B = 1 the log form replaces the power form, which would divide by zero.
                    // Both give y = A at x = 1. With A = 2, B = 0.5 and x = 4, y = 2 + 4 × (2 − 1)
                    // = 6.
                    if (Math.Abs(B - 1) < 0.001) {
                        y = A + A * Math.Log(x);
                    } else {
                        y = A + (A / (1 - B)) * (Math.Pow(x, 1 - B) - 1);
                    }
                    node.FitYs.Add(y);
                }
            }
        }
    }
}
