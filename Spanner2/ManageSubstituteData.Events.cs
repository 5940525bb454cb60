/*
 * Handles the context-menu actions and helpers behind the substitute-grouping matrix view. Each
 * product has a ProductGroupingRecord holding one group index per level, and its position in
 * ProductGrouping is also its row and column in the square productXRecords matrix. The merge,
 * move, split, remove and exclude actions therefore reorder records, matrix rows and matrix
 * columns together. After each change they re-stamp cell coordinates, rebuild the lookup, redraw
 * the outlines, empty the display collections and call the scroll handler. MutualPercent reads the
 * matrix through the productIndices lookup, WhiteYellowRed turns a percentage into a cell colour,
 * and MatrixSVG exports the whole grid to the clipboard. Editing a legend parameter also rebuilds
 * that group's fitted curve.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for ManageSubstituteData.xaml
    /// </summary>
    public partial class ManageSubstituteData : Window, INotifyPropertyChanged, IComponentConnector, IStyleConnector
    {
		/// <summary>
		/// Removes one product's record, matrix column and matrix row, so the matrix stays square
		/// and stays aligned with ProductGrouping; nothing happens if the record is not in the
		/// list.
		/// </summary>
		private void RemoveProductFromMatrix(ProductGroupingRecord pgr)
		{
			// The position is read before the record is removed, because that same position is the
			// row and column to delete.
			int indx = ProductGrouping.IndexOf(pgr);

            if (indx > -1)
            {
                // remove the product grouping record
                ProductGrouping.Remove(pgr);

                // remove the associated column from product X records
                productXRecords.ForEach(lst => lst.RemoveAt(indx));

                // remove the associated row from product X records
                productXRecords.RemoveAt(indx);

                // rebuild the indexing dictionary
                SyncProductIndices();

                // re-index the productXRecords members to faciliate the mutual percent calculations
                for (int r = 0; r < productXRecords.Count; r++)
                {
                    // Every shift leaves later cells holding stale row and col values, so every
                    // non-null cell is checked.
                    for (int c = 0; c < productXRecords[r].Count; c++)
                    {
                        if (productXRecords[r][c] != null)
                        {
                            if (productXRecords[r][c].row != r || productXRecords[r][c].col != c)
                            {
                                // The cell is replaced by a copy with new coordinates, 16 units
                                // per row and 20 per column. For example, after removing position
                                // 2, the cell formerly at row 3, column 4 becomes row 2, column 3,
                                // with top 32 and left 60.
                                productXRecords[r][c] = productXRecords[r][c] with { row = r, col = c, top = (double)r * 16, left = (double)c * 20 };
                            }
                        }
                    }
                }

                // re-draw the group outlines
                MakeGroupDrawings();
                // The displayed cell and header collections are emptied before the canvas size is
                // reset and the scroll-changed handler is called directly.
                ProductXRecords.Clear();
                GroupedProductsLeft.Clear();
                GroupedProductsTop.Clear();

                // The canvas size comes from the product count. For example, 10 products give a
                // height of 160 and a width of 200.
                GroupCanvasHeight = ProductGrouping.Count * 16;
                GroupCanvasWidth = ProductGrouping.Count * 20;
                ScrollViewer_GroupedSubstitutes_ScrollChanged(ScrollViewer_GroupedSubstitutes, null);
            }
		}
		
		/// <summary>
		/// Chooses an action from the clicked item's Tag string and the type of its DataContext.
		/// For the two-target actions, sender carries the source record, and e.OriginalSource, the
		/// item actually clicked, carries the target group.
		/// </summary>
		private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
			// Any exception raised by an action is handed to the shared error processor instead of
			// escaping the handler.
			try
			{
				MenuItem menuItem = sender as MenuItem;

                if (menuItem != null)
                {
                    string action = menuItem.Tag as string;

                    if (action != null)
                    {
                        if (menuItem.DataContext is TreeBoxRecord tbr)
                        {
                            switch (action)
                            {
                                // The source group at tbr.level joins the target group index at
                                // the same level.
                                case "Merge Group":
                                    {
                                        if (e.OriginalSource is MenuItem origMI)
                                        {
                                            if (origMI.DataContext is TreeBoxRecord tbr2)
                                            {
                                                MergeGrouping(tbr.level, tbr.groupIndex, tbr2.groupIndex);
                                            }
                                        }
                                    }
                                    break;

                                // Unlike a merge, a move keeps the group's own index at this level
                                // and places it under the target group at the next level up.
                                case "Move Group":
                                    {
                                        if (e.OriginalSource is MenuItem origMI)
                                        {
                                            if (origMI.DataContext is TreeBoxRecord tbr2)
                                            {
                                                MoveGrouping(tbr.level, tbr.groupIndex, tbr2.groupIndex);
                                            }
                                        }
                                    }
                                    break;

                                // Splits the group according to its members' distinct indices at
                                // the level below.
                                case "Split Group":
                                    SplitGrouping(tbr.level, tbr.groupIndex);
                                    break;

                                // Deletes this level from every record.
                                case "Remove Level":
                                    RemoveLevel(tbr.level);
                                    break;

                                default:
                                    break;
                            }
                        }
                        else if (menuItem.DataContext is ProductGroupingRecord pgr)
                        {
                            switch (action)
                            {
                                // The target's groupIndex is matched against level 0 of the
                                // records.
                                case "Move Product to Group":
                                    {
                                        if (e.OriginalSource is MenuItem origMI)
                                        {
                                            if (origMI.DataContext is TreeBoxRecord tbr2)
                                            {
                                                ProductMoveGrouping(pgr, tbr2.groupIndex);
                                            }
                                        }
                                    }
                                    break;

                                case "Exclude Product from Grouping":
                                    ExcludeProductFromGrouping(pgr);
                                    break;

                                // Excludes the product and reruns the full grouping, instead of
                                // editing the matrix in place.
                                case "Remove Re-Calculate":
                                    excludeFromGrouping.Add(pgr.product);
                                    GroupProducts();
                                    break;

                                default:
                                    break;
                            }
                        }
                        else if (menuItem.DataContext is Tuple<ProductObj, int, double> tpl)
                        {
                            switch (action)
                            {
                                case "Exclude Product from Grouping":
                                    // Does nothing when the product is not currently in the
                                    // grouping.
                                    if (ProductGrouping.Any(rcd => rcd.product == tpl.Item1))
                                    {
                                        ExcludeProductFromGrouping(ProductGrouping.First(rcd => rcd.product == tpl.Item1));
                                    }
                                    break;

                                case "Remove Re-Calculate":
                                    {
                                        excludeFromGrouping.Add(tpl.Item1);
                                        GroupProducts();
                                    }
                                    break;

                                default:
                                    break;
                            }
                        }
                        else if (menuItem.DataContext is Tuple<string, string> lgndLn)
                        {
                            int ln = LegendLines.IndexOf(lgndLn);

                            // Picks the first node, in GroupNodes order, whose group name is a
                            // prefix of the legend text.
                            GroupNode gn = GroupNodes.FirstOrDefault(gn => lgndLn.Item2.StartsWith(gn.GroupDefinition.GroupName));

                            // Requires the legend line, a matching node and at least two stored
                            // parameters.
                            if (ln > -1 && gn != null && gn.AB.Count > 1)
                            {
                                InputStringDialog isd = new(SpannerLanguage.Edit + " " + SpannerLanguage.Parameter, $"{SpannerLanguage.Enter} {SpannerLanguage.New} {SpannerLanguage.Parameter} {SpannerLanguage._for} {action}", false);

                                if (isd.ShowDialog().GetValueOrDefault())
                                {
                                    double A = gn.AB[0], B = gn.AB[1], p;

                                    // The entry must parse as a positive number under the current
                                    // culture; otherwise nothing changes.
                                    if (double.TryParse(isd.InputtedText, out p) && p > 0)
                                    {
                                        // Nothing is redrawn unless the edited parameter actually
                                        // changes.
                                        if ((action == "A" && A != p) || (action == "B" && B != p))
                                        {
                                            // The list is rebuilt as exactly [A, B], so any
                                            // entries beyond the first two are dropped.
                                            gn.AB.Clear();

                                            if (action == "A")
                                            {
                                                A = p;
                                            }
                                            else if (action == "B")
                                            {
                                                B = p;
                                            }

                                            gn.AB.Add(A);
                                            gn.AB.Add(B);

                                            // find LegendLines FitLines to remove

                                            // the fit lines to remove:
                                            List<Tuple<double, double, double, double, string, string>> fp = [.. FitLines.Where(fl => fl.Item6 == gn.GroupDefinition.GroupName)];

                                            // When the group has no existing fit lines, only the
                                            // parameters change; the legend and curve are left
                                            // alone.
                                            if (fp.Count > 0)
                                            {
                                                // The new curve reuses the colour of the removed
                                                // segments.
                                                string colour = fp[0].Item5;

                                                // remove the fit lines
                                                fp.ForEach(rmv => FitLines.Remove(rmv));

                                                // update the legend lines
                                                LegendLines.RemoveAt(ln);
                                                // The legend entry is replaced at the same position,
                                                // with both parameters to two decimals, for example
                                                // A=1.50, B=0.50.
                                                LegendLines.Insert(ln, new Tuple<string, string>(colour,
                                                    $"{gn.GroupDefinition.GroupName} A={gn.AB[0].ToString("N2")}, B={gn.AB[1].ToString("N2")}"));

                                                // x-range for the graph
                                                double X_Max = gn != null && gn.Xs.Count > 0 ? Math.Max(5, gn.Xs.Last()) : 5;


                                                // create an RSL power function for the graphs
                                                // y = A * x^B
                                                double nrm = Math.Abs(B - 1) < 0.001
                                                             ? A + (A * Math.Log(X_Max))
                                                             : (A + ((A / (1 - B)) * (Math.Pow(X_Max, 1 - B) - 1)));

                                                // the RSL power function is then normalized to have a range of 0 to 1
                                                // for the x and y axes

                                                for (int i = 1; i < 101; i += 1)
                                                {
                                                    // Draws 100 segments, each from the previous point
                                                    // xo to x, with x running from X_Max/100 up to
                                                    // X_Max. The curve is A + A/(1-B)·(x^(1-B) − 1),
                                                    // which becomes A + A·ln x when B is within 0.001 of
                                                    // 1; its value at x = 1 is A.
                                                    double x = (X_Max * i) / 100;
                                                    double xo = (X_Max * (i - 1)) / 100;
                                                    double y = Math.Abs(B - 1) < 0.001
                                                               ? A + (A * Math.Log(x))
                                                               : A + ((A / (1 - B)) * (Math.Pow(x, 1 - B) - 1));
                                                    // Dividing by nrm, the curve's value at X_Max, makes
                                                    // the last point equal 1. For example, with A=2,
                                                    // B=0.5 and X_Max=5, nrm is 2 + 4·(√5 − 1) ≈ 6.944.
                                                    y /= nrm;
                                                    double yo = Math.Abs(B - 1) < 0.001
                                                               ? A + (A * Math.Log(xo))
                                                               : A + ((A / (1 - B)) * (Math.Pow(xo, 1 - B) - 1));
                                                    yo /= nrm;

                                                    // add the fit lines
                                                    if (xo >= 1)
                                                    {
                                                        // Segments that start below x = 1 are skipped. With
                                                        // X_Max=5, i=20 gives xo=0.95 and is skipped, while
                                                        // i=21 gives xo=1.0 and is kept. Both coordinates
                                                        // are stored normalised to 0..1, with y stored as 1
                                                        // − y.
                                                        FitLines.Add(new Tuple<double, double, double, double, string, string>(x / X_Max, xo / X_Max, 1 - y, 1 - yo, colour, gn.GroupDefinition.GroupName));
                                                    }
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
			}
			catch (Exception ex)
			{
				// Reports the exception through the shared application error handler.
				MainWindow.SharedApp.ProcessError(ex);
			}
		}
		
		/// <summary>
		/// Move a Product from it's existing group into a new group
		/// </summary>
		/// <param name="pgr"></param>
		/// <param name="intoIndex"></param>
		private void ProductMoveGrouping(ProductGroupingRecord pgr, int intoIndex)
        {
            // The product's position is both its ProductGrouping index and its matrix row and
            // column.
            int lvl0 = ProductGrouping.IndexOf(pgr);
            if (lvl0 > -1)
            {
                // Collects the matrix positions to carry into the target group; the product's own
                // position always comes first.
                List<int> takeIndices = [lvl0];
                // The product's current group at level 0.
                int oldIndex = pgr.indices[0];

                // The other members of that level-0 group.
                List<ProductGroupingRecord> pgrs = [.. ProductGrouping.Where(pg => pg.indices[0] == oldIndex && pg != pgr)];

                // When exactly one sibling would remain behind, that sibling is carried along too.
                if (pgrs.Count == 1)
                {
                    int siblingIndx = ProductGrouping.IndexOf(pgrs[0]);

                    // Keeps the list in descending order, as MoveMerge requires. For example, a
                    // product at 3 with its sibling at 7 gives [7, 3].
                    if (siblingIndx > lvl0)
                    {
                        takeIndices.Insert(0, siblingIndx);
                    }
                    else
                    {
                        takeIndices.Add(siblingIndx);
                    }
                }

                try
                {
                    // The target is the first record already in level-0 group intoIndex. Passing
                    // level 0 makes the moved records copy all of its indices.
                    ProductGroupingRecord firstSibling = ProductGrouping.FirstOrDefault(rcd => rcd.indices[0] == intoIndex);

                    if (firstSibling != null)
                    {
                        // Any failure here is swallowed silently.
                        MoveMerge(takeIndices, firstSibling, 0);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Move a group from existing group levels to new group levels within another group
        /// </summary>
        /// <param name="takeIndices"></param>
        /// <param name="firstSibling"></param>
        /// <param name="level"></param>
        private void MoveMerge(List<int> takeIndices, ProductGroupingRecord firstSibling, int level)
        {
            // Expects takeIndices in descending order, so each RemoveAt leaves the remaining
            // indices valid. The block is re-inserted just before firstSibling, keeping its
            // members' original relative order.
            try
            {
                // The records are captured before removal, in the same descending order as
                // takeIndices.
                List<ProductGroupingRecord> pgrTakeRecords = [.. takeIndices.Select(i => ProductGrouping[i])];

                // the target group's position comes from firstSibling, so it must stay in place
                if (pgrTakeRecords.Contains(firstSibling))
                {
                    // Also returns when the target group is the same group being moved, since
                    // firstSibling would then be among the taken records.
                    return;
                }

                // For each taken position, xOutCols holds the extracted column and xOutRows holds
                // the row list.
                List<List<ProductXRecord>> xOutCols = [];
                List<List<ProductXRecord>> xOutRows = [];

                // remove all products in this group from the ProductGrouping list
                takeIndices.ForEach(i =>
                {
                    // Each pass removes a record, pulls its column out of every row, and notes its
                    // row; the rows themselves are detached later.
                    ProductGrouping.RemoveAt(i);

                    List<ProductXRecord> xOutCol = [];

                    productXRecords.ForEach(lst =>
                    {
                        // The extracted column still includes the taken rows' entries, so it has
                        // one entry per original row.
                        xOutCol.Add(lst[i]);
                        lst.RemoveAt(i);
                    });

                    xOutCols.Add(xOutCol);
                    // Row i still refers to the original row here, because rows are not detached
                    // from productXRecords until after this loop.
                    xOutRows.Add(productXRecords[i]);
                });

                // find the new position
                int putIndex = ProductGrouping.IndexOf(firstSibling);

                // remove the rows
                xOutRows.ForEach(lst => productXRecords.Remove(lst));

                // build the replacement columns
                List<List<ProductXRecord>> replaceXCols = [.. xOutCols.Select(lst => takeIndices.Select(i => lst[i]).ToList())];

                // remove the taken rows from the output columns
                for (int c = 0; c < xOutCols.Count; c++)
                {
                    // Removes the taken rows' entries from each extracted column, in descending
                    // order, so each column lines up with the remaining rows. The removed entries
                    // were first copied into replaceXCols.
                    takeIndices.ForEach(i => xOutCols[c].RemoveAt(i));
                }

                // add the replacement columns
                for (int c = 0; c < xOutCols.Count; c++)
                {
                    // Inserting each entry at the same position reverses the descending order, so
                    // the block's cells come back in ascending original order.
                    replaceXCols[c].ForEach(x => xOutCols[c].Insert(putIndex, x));
                }

                // put the products back from the matrix
                List<int> putIndices = [.. pgrTakeRecords.Select(rcd => putIndex)];

                // adjust the indices
                foreach (ProductGroupingRecord pgr in pgrTakeRecords)
                {
                    // Indices below `level` are kept, and those from `level` up are copied from
                    // firstSibling. For example, at level 1, [4,2,0] with a sibling of [1,5,3]
                    // becomes [4,5,3].
                    List<int> grpIndx = [.. pgr.indices];

                    pgr.indices.Clear();

                    for (int l = 0; l < firstSibling.indices.Count; l++)
                    {
                        pgr.indices.Add((l < level) ? grpIndx[l] : firstSibling.indices[l]);
                    }
                }

                // The rows go back at putIndex in the same reversing way. For example, with five
                // products, takeIndices [3,1] and the target at original position 4, the final
                // order is 0,2,1,3,4.
                xOutRows.ForEach(lst => productXRecords.Insert(putIndex, lst));

                // put the products into their new positions
                for (int i = 0; i < putIndices.Count; i++)
                {
                    // Records are inserted in descending order at one position, so they end up
                    // ascending, matching the rows and columns.
                    ProductGrouping.Insert(putIndices[i], pgrTakeRecords[i]);

                    // Each re-inserted column receives one entry per row, and every row now exists
                    // again.
                    for (int r = 0; r < productXRecords.Count; r++)
                    {
                        productXRecords[r].Insert(putIndex, xOutCols[i][r]);
                    }
                }

                // rebuild the indexing dictionary
                SyncProductIndices();

                // re-index the productXRecords members to faciliate the mutual percent calculations
                for (int r = 0; r < productXRecords.Count; r++)
                {
                    // Same coordinate re-stamp as after a removal, because every cell after the
                    // moved block has shifted.
                    for (int c = 0; c < productXRecords[r].Count; c++)
                    {
                        if (productXRecords[r][c] != null)
                        {
                            if (productXRecords[r][c].row != r || productXRecords[r][c].col != c)
                            {
                                productXRecords[r][c] = productXRecords[r][c] with { row = r, col = c, top = (double)r * 16, left = (double)c * 20};
                            }
                        }
                    }
                }

                // re-draw the group outlines
                MakeGroupDrawings();
                // The display collections are emptied and the scroll handler is called, as after
                // every matrix change.
                ProductXRecords.Clear();
                GroupedProductsLeft.Clear();
                GroupedProductsTop.Clear();
                ScrollViewer_GroupedSubstitutes_ScrollChanged(ScrollViewer_GroupedSubstitutes, null);
            }
            catch { }
        }

        /// <summary>
        /// Move groups from different existing groups into another existing group
        /// </summary>
        /// <param name="mergeLevel"></param>
        /// <param name="fromIndex"></param>
        /// <param name="intoIndex"></param>
        private void MoveGrouping(int mergeLevel, int fromIndex, int intoIndex)
        {
            // find the first element in the 'intoIndex' group:
            ProductGroupingRecord firstSibling = ProductGrouping.FirstOrDefault(

                rcd => rcd.indices[mergeLevel + 1] == intoIndex);

            // find the indices of the products that will be moved, start from the bottom:
            List<int> takeIndices = [.. ProductGrouping.Where(
                        rcd => rcd.indices[mergeLevel] == fromIndex)
                            .Select(rcd => ProductGrouping.IndexOf(rcd))
                                .OrderByDescending(i => i)];

            // Without a record already in the target group there is nowhere to move to, so nothing
            // happens.
            if (firstSibling != null)
            {
                MoveMerge(takeIndices, firstSibling, mergeLevel + 1);
            }
        }

        /// <summary>
        /// Merge groups from different existing groups into another existing group
        /// </summary>
        /// <param name="level"></param>
        /// <param name="startIndex"></param>
        /// <param name="intoIndex"></param>
        private void MergeGrouping(int level, int startIndex, int intoIndex)
        {
            // find the first element in the 'intoIndex' group:
            ProductGroupingRecord firstSibling = ProductGrouping.FirstOrDefault(
                
                rcd => rcd.indices[level] == intoIndex);

            // find the indices of the products that will be moved, start from the bottom:
            List<int> takeIndices = [.. ProductGrouping.Where(
                        rcd => rcd.indices[level] == startIndex)
                            .Select(rcd => ProductGrouping.IndexOf(rcd))
                                .OrderByDescending(i => i)];

            // Because MoveMerge copies indices from `level` upward, the source records take the
            // target's index at this level and join the target group.
            if (firstSibling != null)
            {
                MoveMerge(takeIndices, firstSibling, level);
            }
        }

        /// <summary>
        /// Remove all groups in a level
        /// </summary>
        /// <param name="level"></param>
        private void RemoveLevel(int level)
        {
            // The check reads only the first record's level count and requires more than one
            // level, so the last level is never removed.
            if (ProductGrouping.Count > 0 && ProductGrouping[0].indices.Count > 1)
            {
                foreach (var product in ProductGrouping)
                {
                    // Every later level shifts down one position.
                    product.indices.RemoveAt(level);
                }

                // groupNames holds one list of names per level, so the whole list for that level
                // is dropped.
                groupNames.RemoveAt(level);

                MakeGroupDrawings();
                ProductXRecords.Clear();
                GroupedProductsLeft.Clear();
                GroupedProductsTop.Clear();
                ScrollViewer_GroupedSubstitutes_ScrollChanged(ScrollViewer_GroupedSubstitutes, null);
            }
        }

        /// <summary>
        /// Split any group that contains the given index of a level into multiple groups
        /// </summary>
        /// <param name="level"></param>
        /// <param name="indx"></param>
        private void SplitGrouping(int level, int indx)
        {
            // Level 0 cannot be split, and at least two records are needed.
            if (level > 0 && ProductGrouping.Count > 1)
            {
                // New group numbers start after the highest index currently used at this level.
                int maxIndex = ProductGrouping.Max(rcd => rcd.indices[level]);

                // to split this level, the first previous level must have over 1 distinct possibilities
                if (ProductGrouping.Where(rcd => rcd.indices[level] == indx).Select(rcd => rcd.indices[level-1]).Distinct().ToList().Count > 1)
                {
                    // first organize the records the contain values distinguishing the new grouping previous level sub-groups
                    // from smallest to largest

                    var pgroups = (
                                    from rcd in ProductGrouping
                                    where rcd.indices[level] == indx
                                    group rcd by rcd.indices[level - 1] into g
                                    select new { key = g.Key, records = g.ToList() }).ToList();

                    // then, starting after the last current level group, add 1 to each product record
                    // for each previously distinguished previous level sub-group.
                    // Start at the first sub-group index

                    int newLevel = maxIndex;

                    // Sub-groups come in the order their lower-level keys first appear in
                    // ProductGrouping. Every one of them gets a new number, so the original index
                    // indx is left unused. For example, with maxIndex 4, two sub-groups become
                    // groups 5 and 6.
                    foreach (var pgroup in pgroups)
                    {
                        newLevel++;

                        // Names are one-based, so group 5 is named with 6.
                        groupNames[level].Add($"{SpannerLanguage.Level} {level + 1} {SpannerLanguage.Group} {newLevel + 1}");

                        // for each grouping record in the sub-group
                        pgroup.records.ForEach(rcd => rcd.indices[level] = newLevel);
                    }

                    // redraw
                    MakeGroupDrawings();
                    // The display is refreshed in the same way as after a move.
                    ProductXRecords.Clear();
                    GroupedProductsLeft.Clear();
                    GroupedProductsTop.Clear();
                    ScrollViewer_GroupedSubstitutes_ScrollChanged(ScrollViewer_GroupedSubstitutes, null);
                }
            }
        }

        /// <summary>
        /// Draws an SVG version of the product comparison matrix image and puts it on the clipboard.
        /// </summary>
        private void MatrixSVG()
        {
            // An empty matrix produces nothing.
            if (productXRecords.Count > 0)
            {
                // Leaves a 250-unit margin for labels, plus 20 per column and 16 per row. For
                // example, 10 products give an image 450 wide and 410 high.
                int width = 250 + (20 * productXRecords[0].Count);
                int height = 250 + (16 * productXRecords.Count);

                List<string> svgData =
                [
                    "<svg width=\"" + width.ToString() + "\" height=\"" + height.ToString() + "\" xmlns=\"http://www.w3.org/2000/svg\" >",
                ];

                // Each product gets a grey header band on the left and one on top, with its name
                // drawn in both.
                int dy = 250, dx = 250;
                foreach (ProductGroupingRecord rcd in ProductGrouping)
                {
                    svgData.Add($"<rect x=\"0\" y=\"{dy}\" width=\"250\" height=\"15.5\" fill=\"gainsboro\" />");
                    svgData.Add($"<rect x=\"{dx}\" y=\"0\" width=\"19.5\" height=\"250\" fill=\"gainsboro\" />");

                    // The name is HTML-encoded so characters such as & and < do not break the SVG
                    // text.
                    string val = WebUtility.HtmlEncode(rcd.product.Name);

                    // Row labels are right-aligned just inside the margin.
                    svgData.Add($"<text x=\"246\" y=\"{dy + 12}\" text-anchor=\"end\" fill=\"black\" font-family=\"sans-serif\" font-size=\"12\">{val}</text>");
                    dy += 16;
                    // Column labels are rotated −90 degrees about their own anchor, so they read
                    // upward.
                    svgData.Add($"<text x=\"{dx + 12}\" y=\"246\" transform=\"rotate(-90, {dx + 12}, 246)\" fill=\"black\" font-family=\"sans-serif\" font-size=\"12\">{val}</text>");
                    dx += 20;
                }

                for (int r = 0; r < productXRecords.Count; r++)
                {
                    for (int c = 0; c < productXRecords[r].Count; c++)
                    {
                        if (productXRecords[r][c] != null)
                        {
                            // A nine-character #AARRGGBB value from WhiteYellowRed loses its alpha
                            // byte, for example #FFFF8080 becomes #FF8080; named colours such as
                            // White pass through unchanged.
                            string color = productXRecords[r][c].colour.StartsWith("#") && productXRecords[r][c].colour.Length == 9
                                            ? "#" + productXRecords[r][c].colour[3..] : productXRecords[r][c].colour;

                            // The cell is filled with its colour and labelled with its percentage,
                            // with no decimals under the P0 format. For example, 0.256 shows as
                            // about 26 percent.
                            svgData.Add($"<rect x=\"{250 + (c * 20)}\" y=\"{250 + (r * 16)}\" width=\"20\" height=\"16\" fill=\"{color}\" />");
                            svgData.Add($"<text x=\"{260 + (c * 20)}\" y=\"{262 + (r * 16)}\" text-anchor=\"middle\" dominant-baseline=\"central\"" +
                                        $" fill=\"black\" font-family=\"sans-serif\" font-size=\"10\">{string.Format("{0:P0}", productXRecords[r][c].percent)}</text>");
                        }
                    }
                }

                // add lines to show the rows and columns
                int hx = 250 + (productXRecords.Count * 20);
                // The grid spans the row count in both directions, since the matrix is square.
                int hy = 250 + (productXRecords.Count * 16);

                // Thin rules are drawn along the bottom of each row and the right edge of each
                // column.
                for (int i = 0; i < productXRecords.Count; i++)
                {
                    svgData.Add($"<line x1=\"{250}\" y1=\"{266 + (i * 16)}\" x2=\"{hx}\" y2=\"{266 + (i * 16)}\" stroke=\"silver\" stroke-width=\"0.5\" />");
                    svgData.Add($"<line x1=\"{270 + (i * 20)}\" y1=\"{250}\" x2=\"{270 + (i * 20)}\" y2=\"{hy}\" stroke=\"silver\" stroke-width=\"0.5\" />");
                }

                // add product grouping records 
                foreach (GroupOutlineRecord rcd in GroupOutlines)
                {
                    // hardcoded the offsets
                    svgData.Add($"<rect x=\"{rcd.x + 250}\" y=\"{rcd.y + 250}\" width=\"{rcd.width}\" height=\"{rcd.height}\" fill=\"none\" stroke=\"black\" stroke-width=\"{rcd.thickness}\" />");
                }

                // The closing tag ends the document before the lines are passed on.
                svgData.Add("</svg>");

                // The collected lines are handed to the shared helper that places them on the
                // clipboard.
                SpannerFunctions.SVGToClipboard(svgData);
            }
        }

        /// <summary>
        /// Rebuild the lookup from product to its position in the matrix
        /// </summary>
        private void SyncProductIndices()
        {
            // Must run after any reorder of ProductGrouping, because MutualPercent finds matrix
            // rows and columns only through this lookup. If a product appears twice, its later
            // position wins.
            productIndices.Clear();
            for (int i = 0; i < ProductGrouping.Count; i++)
            {
                productIndices[ProductGrouping[i].product] = i;
            }
        }

        /// <summary>
        /// Calculate the mutual product percentage for 2 products
        /// </summary>
        /// <param name="prod1"></param>
        /// <param name="prod2"></param>
        /// <returns></returns>
        private double MutualPercent(ProductObj prod1, ProductObj prod2)
        {
            // Wraps each product in a one-item list.
            return MutualPercent([prod1], [prod2]);
        }

        /// <summary>
        /// Calculate the mutual product percentage for 2 lists of products (necessary for 2 temper parts with multiple products each)
        /// </summary>
        /// <param name="prods1"></param>
        /// <param name="prods2"></param>
        /// <returns></returns>
        private double MutualPercent(List<ProductObj> prods1, List<ProductObj> prods2)
        {
            // Sums mutual and total over every pair of cells, then takes the ratio of the sums
            // rather than averaging per-cell ratios. For example, cells (2 of 10) and (6 of 10)
            // give 8/20 = 0.4.
            double t = 0, m = 0;

            foreach (ProductObj prod1 in prods1)
            {
                try
                {
                    // A product missing from the lookup throws, and the catch simply skips it.
                    int indx1 = productIndices[prod1];

                    foreach (ProductObj prod2 in prods2)
                    {
                        try
                        {
                            int indx2 = productIndices[prod2];

                            try
                            {
                                // Null cells and positions outside the matrix contribute nothing.
                                ProductXRecord xRecord = productXRecords[indx1][indx2];

                                if (xRecord != null)
                                {
                                    t += xRecord.total;
                                    m += xRecord.mutual;
                                }
                            }
                            catch { }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Returns 0 whenever either sum is not positive, which includes the case where no cell
            // was found.
            if (m <= 0 || t <= 0)
            {
                return 0;
            }
            else
            {
                return m / t;
            }
        }

        /// <summary>
        /// produce a colour for a mutual percentage
        /// </summary>
        /// <param name="percent"></param>
        /// <returns></returns>
        private string WhiteYellowRed(double percent)
        {
            // NaN and infinite percentages are shown white.
            if (!double.IsFinite(percent))
            {
                return "White";
            }

            if (percent <= 0)
            {
                return "White";
            }

            // Any value from one third upward gets the same light red.
            if (percent >= 0.3333333333)
            {
                return "#FFFF8080";
            }

            // Below one sixth, only the blue byte of the #AARRGGBB value falls, from white toward
            // light yellow.
            if (percent < 0.1666666667)
            {
                // For example, 0.1 gives 76.2, which rounds to 76, so 255 − 76 = 179 = B3 and the
                // result is #FFFFFFB3.
                string inv = (255 - Convert.ToInt32(percent * 762)).ToString("X2");
                return "#FFFFFF" + inv;
            }

            {
                // From one sixth to one third, blue stays at 80 and green falls from FF toward 80,
                // reaching #FFFF8080 at the top, the same as the fixed colour above. For example,
                // 0.2 gives 25, so 255 − 25 = 230 = E6 and the result is #FFFFE680.
                string inv = (255 - Convert.ToInt32((percent - 0.1666666666) * 762)).ToString("X2");
                return "#FFFF" + inv + "80";
            }
        }

    }
}
