/*
 * Event handlers for the plan comparison tab, the product sales tooltips, the comparison tables
 * and the graph context menu, all on the main window. Clicking a product row copies that product's
 * selection into the selected planogram and clears the list selection of every other product. Each
 * tooltip handler rebuilds its panel from the product's stored sales fields every time it opens.
 * The comparison table handlers resize, filter, sort and set column widths on CompareDisplayObj
 * tables, and keep a companion ScrollViewer in step with the table body. The graph menu handler
 * reads its action from the words of the clicked item's Tag. Every handler hands exceptions to
 * SpannerApp.ProcessError so they do not escape the WPF event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LiveChartsCore.Measure;
using Microsoft.Win32;

namespace Spanner2
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a one-line summary for a substitution group: products in range over total
        /// products, cover within the group with overall satisfaction in brackets, then redundancy,
        /// demand share and space share. Values use the P1 format, so a SatisfactionWithinGroup of
        /// 0.8123 prints as 81.2% in the current culture. For example, 3 of 5 products in range
        /// starts the text with "3 / 5".
        /// </summary>
        private static string GroupMeasureText(DocumentObj doc, SubstitutionGroupMeasures group)
        {
            // Space share is measured against the document's selected planogram. When it is not
            // finite (NaN or infinity), its segment is dropped instead of printing a meaningless
            // percentage; redundancy is treated the same way.
            double spaceShare = SubstitutionMeasures.SpaceShare(doc.SelectedPlanogram, group);
            return $"{group.InRange} / {group.Products.Count}, {SpannerLanguage.Cover} {group.SatisfactionWithinGroup:P1} ({group.Satisfaction:P1})" +
                (double.IsFinite(group.Redundancy) ? $", {SpannerLanguage.Redundancy} {group.Redundancy:P1}" : string.Empty) +
                $", {SpannerLanguage.Demand} {group.DemandShare:P1}" +
                (double.IsFinite(spaceShare) ? $", {SpannerLanguage.Space} {spaceShare:P1}" : string.Empty);
        }

        /// <summary>
        /// Thin wrapper so the window's bindings and helpers get the scope label from
        /// SubstitutionMeasures.ScopeDisplay.
        /// </summary>
        private static string RangeScopeDisplay(RangeScope scope)
        {
            return SubstitutionMeasures.ScopeDisplay(scope);
        }

        /// <summary>
        /// Runs when a product row in the predicted sales list is clicked. It marks that product as
        /// the list selection and mirrors it onto the selected planogram's positions. A double
        /// click then also opens the product editor.
        /// </summary>
        private void Grid_PredictedSales_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Grid? g = sender as Grid;
                if (g != null)
                {
                    ProductObj? pr = g.DataContext as ProductObj;
                    if (pr != null)
                    {
                        pr.SelectedInList = true;
                        // The planogram selection only moves to this product when the product has
                        // at least one position on the selected planogram. Otherwise the planogram
                        // is just cleared, so no positions from an earlier click stay highlighted.
                        if (SelectedPlanogramNotNull &&
                            pr.Positions.Any(psn => psn.Planogram == SelectedPlanogram))
                        {
                            // Clearing first leaves the planogram selection as exactly this
                            // product's positions, and every position the product has on that
                            // planogram gets selected.
                            SelectedPlanogram!.DeSelectAll();
                            foreach (PositionObj psn in pr.Positions.Where(psn => psn.Planogram == SelectedPlanogram))
                            {
                                SelectedPlanogram.SelectObject(psn);
                            }
                        }
                        else
                        {
                            SelectedPlanogram?.DeSelectAll();
                        }
                        // Keeps a single selection in the list: every other product flagged
                        // SelectedInList is cleared. The clicked product keeps its flag because it
                        // was set above.
                        foreach (ProductObj p in pr.Doc!.Products)
                        {
                            if (p.SelectedInList && p != pr)
                            {
                                p.SelectedInList = false;
                            }
                        }
                        // ClickCount above one means a double click. The editor opens after the
                        // selection has already been updated.
                        if (e.ClickCount > 1)
                        {
                            pr.Doc.EditProduct(pr);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors go to the application's error handler instead of propagating out of the
                // event; the other handlers below follow the same pattern.
                SpannerApp!.ProcessError(ex);
            }
        }
        /// <summary>
        /// Switches from the comparison tab to the front view when a comparison has nothing to
        /// show. That is the case when there is no document, no selected planogram or no comparison
        /// plan, or when the comparison plan is the selected planogram itself. It does nothing
        /// while another tab is selected.
        /// </summary>
        public void SelectFrontIfComparisonShownandCollapsed()
        {
            try
            {
                if (TabItem_ComparePlans.IsSelected)
                {
                    if (SpannerApp!.SelectedDocument == null || SpannerApp.SelectedDocument.SelectedPlanogram == null ||
                        SpannerApp.SelectedDocument.ComparisonPlan == null ||
                        SpannerApp.SelectedDocument.SelectedPlanogram == SpannerApp.SelectedDocument.ComparisonPlan)
                    {
                        TabItem_FrontView.IsSelected = true;
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp!.ProcessError(ex);
            }
        }

        private void MenuItem_ClearComparisonPlan_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The null checks make this a no-op when there is no document or no comparison
                // plan to clear.
                if (SpannerApp!.SelectedDocument != null && SpannerApp.SelectedDocument.ComparisonPlan != null)
                {
                    SpannerApp.SelectedDocument.ComparisonPlan = null;
                }
            }
            catch (Exception ex)
            {
                SpannerApp!.ProcessError(ex);
            }
        }

        /// <summary>
        /// Rebuilds the base sales tooltip each time it opens. The tooltip's StackPanel is reused,
        /// so it is cleared first to stop lines from earlier openings piling up. The name and base
        /// sales lines always appear.
        /// </summary>
        private void ToolTip_BaseSales_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ToolTip tp && tp.DataContext is ProductObj prod)
                {
                    if (tp.Content is StackPanel sp)
                    {
                        sp.Children.Clear();
                        sp.Children.Add(new TextBlock() { Text = prod.Name, FontWeight = FontWeights.Bold });
                        sp.Children.Add(new TextBlock() { Text = $"{SpannerLanguage.Base} {SpannerLanguage.Sales} = {prod.BaseSalesDisplay}" });
                        // A detailed breakdown is added only when the product's base sales came
                        // from a coverage source and the document has a coverage model.
                        if (prod.baseSalesSource is CoverageBaseSalesSource src && prod.Doc.CoverageModel != null)
                        {
                            // Values are formatted with the first measure flagged wontMissMetric,
                            // falling back to the demand prediction measure. If both are null, the
                            // lambda falls back to the value's own ToString.
                            MeasureObj? rateOfSale = prod.Doc.Measures.FirstOrDefault(msr => msr.wontMissMetric) ??
                                prod.Doc.DemandPredictionMeasure;
                            // Describe receives the formatter delegate and returns ready-made
                            // lines. Each line is wrapped at 420 pixels so long explanations do
                            // not stretch the tooltip.
                            foreach (string ln in src.Describe(mo => rateOfSale?.SelectedNumberFormat.ValueString(mo) ?? mo.ToString()))
                            {
                                sp.Children.Add(new TextBlock() { Text = ln, MaxWidth = 420, TextWrapping = TextWrapping.Wrap });
                            }
                            // Any warning from the source goes last, in bold and a fixed
                            // orange-brown colour, so it stands apart from the breakdown.
                            if (src.Warning != null)
                            {
                                sp.Children.Add(new TextBlock() { Text = src.Warning, Foreground = new SolidColorBrush(Color.FromRgb(180, 95, 6)), FontWeight = FontWeights.Bold, MaxWidth = 420, TextWrapping = TextWrapping.Wrap });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp!.ProcessError(ex);
            }
        }

        private void ToolTip_Balance_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ToolTip tp)
                {
                    ProductObj? prod = tp.DataContext as ProductObj;
                    if (prod != null)
                    {
                        if (tp.Content is StackPanel sp)
                        {
                            sp.Children.Clear();
                            sp.Children.Add(new TextBlock() { Text = prod.Name, FontWeight = FontWeights.Bold });
                            // With no balance data the tooltip shows only the product name and
                            // stops here.
                            if (prod.balance == null)
                            {
                                return;
                            }
                            // When BalanceIndexDisplay is empty, only the label is shown, without
                            // " = ".
                            sp.Children.Add(new TextBlock() { Text = "Balance Index" + (prod.BalanceIndexDisplay.Length > 0 ? " = " + prod.BalanceIndexDisplay : string.Empty) });
                            foreach (string ln in prod.balance.Describe())
                            {
                                sp.Children.Add(new TextBlock() { Text = ln, MaxWidth = 420, TextWrapping = TextWrapping.Wrap });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp!.ProcessError(ex);
            }
        }

        /// <summary>
        /// Builds the predicted sales tooltip from the first model that applies, in this order: a
        /// coverage model with a demand prediction measure, then a demand model with a demand
        /// measure, then a space model on its own. The substitution measure lines are appended
        /// whatever branch ran. Lines are collected first and turned into TextBlocks at the end.
        /// </summary>
        private void ToolTip_PredictedSales_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ToolTip tp && tp.DataContext is ProductObj prod)
                {
                    if (tp.Content is StackPanel sp)
                    {
                        sp.Children.Clear();
                        List<string> lines = new List<string>() { prod.Name };
                        if (prod.Doc.CoverageModel != null && prod.Doc.DemandPredictionMeasure != null)
                        {
                            // The first coverage segment that covers the product is reported. If
                            // none covers it, the tooltip says there is no demand segment.
                            CoverageSegment? seg = prod.Doc.CoverageModel.Segments.FirstOrDefault(seg => seg.Covers(prod));
                            lines.Add(seg == null ? $"{SpannerLanguage.No} {SpannerLanguage.Demand} {SpannerLanguage.Segment}" : $"{SpannerLanguage.Demand} {SpannerLanguage.Segment} : {seg.Name}");
                            MeasureObj measure = prod.Doc.DemandPredictionMeasure;
                            lines.Add($"{SpannerLanguage.Base} {SpannerLanguage.Sales} = {measure.SelectedNumberFormat.ValueString(prod.baseSales)}");
                            // The label reads "Removed" for a product on the selected planogram
                            // and "Added" for one that is not, since incrementalSales describes
                            // the effect of changing its presence.
                            lines.Add($"{SpannerLanguage.Impact} {SpannerLanguage.On} {SpannerLanguage.Assortment} {SpannerLanguage._if} {(prod.OnSelectedPlanogram ? SpannerLanguage.Removed : SpannerLanguage.Added)} = {measure.SelectedNumberFormat.ValueString(prod.incrementalSales)}");
                            // The merchandising breakdown needs a space model and a finite,
                            // positive merchandising index. The positive index keeps the division
                            // below well defined.
                            if (prod.Doc.SpaceModel != null && double.IsFinite(prod.merchandisingIndex) && prod.merchandisingIndex > 0)
                            {
                                // Splits predicted sales into parts that add back up: base, plus
                                // substitution (assigned minus base), plus own merchandising
                                // impact (full minus assigned), plus other products' impact
                                // (merchAdjustment). For example, predicted 120, merchAdjustment
                                // 10 and index 1.1 give full 110 and assigned 100. With base 80
                                // the parts are 20 + 10 + 10, and 80 + 20 + 10 + 10 = 120.
                                double fullShare = prod.predictedSales - prod.merchAdjustment;
                                double assignedShare = fullShare / prod.merchandisingIndex;
                                lines.Add($"{SpannerLanguage.Substitution} {SpannerLanguage.into} {SpannerLanguage.Product} = {measure.SelectedNumberFormat.ValueString(assignedShare - prod.baseSales)}");
                                lines.Add($"{SpannerLanguage.Merchandising} {SpannerLanguage.Index} = {prod.merchandisingIndex.ToString("P1")}");
                                lines.Add($"{SpannerLanguage.Merchandising} {SpannerLanguage.Impact} = {measure.SelectedNumberFormat.ValueString(fullShare - assignedShare)}");
                                lines.Add($"{SpannerLanguage.Other} {SpannerLanguage.Products} {SpannerLanguage.Merchandising} {SpannerLanguage.Impact} = {measure.SelectedNumberFormat.ValueString(prod.merchAdjustment)}");
                            }
                            else if (prod.OnSelectedPlanogram)
                            {
                                lines.Add($"{SpannerLanguage.Substitution} {SpannerLanguage.into} {SpannerLanguage.Product} = {measure.SelectedNumberFormat.ValueString(prod.predictedSales - prod.baseSales)}");
                            }
                            lines.Add($"{SpannerLanguage.Predicted} {SpannerLanguage.Sales} = {measure.SelectedNumberFormat.ValueString(prod.predictedSales)}");
                        }
                        else if (prod.Doc.DemandModel != null && prod.Doc.DemandModel.DemandMeasure(prod.Doc) != null)
                        {
                            // A segment matches when its group definition has a rule and that rule
                            // evaluates true for the product. No match, one match and several
                            // matches each get their own wording, with several names joined by
                            // commas.
                            List<DemandSegmentObj> segments = prod.Doc.DemandModel.DemandSegments.Where(ds => ds.GroupDefinition != null && ds.GroupDefinition.Rule != null && ds.GroupDefinition.Rule.Evaluate(prod)).ToList();
                            if (segments.Count == 0)
                            {
                                lines.Add($"{SpannerLanguage.No} {SpannerLanguage.Demand} {SpannerLanguage.Segment}");
                            }
                            else if (segments.Count == 1)
                            {
                                lines.Add($"{SpannerLanguage.Demand} {SpannerLanguage.Segment} : {segments[0].GroupDefinition.GroupName}");
                            }
                            else
                            {
                                lines.Add($"{SpannerLanguage.Demand} {SpannerLanguage.Segments} : {string.Join(", ", segments.Select(ds => ds.GroupDefinition.GroupName))}");
                            }
                            MeasureObj? gtmBase = prod.Doc.DemandModel.DemandMeasure(prod.Doc);
                            lines.Add($"{SpannerLanguage.Base} {SpannerLanguage.Sales} = {gtmBase!.SelectedNumberFormat.ValueString(prod.baseSales)}");
                            // In this branch the impact label always says "Removed", whether or
                            // not the product is on the planogram.
                            lines.Add($"{SpannerLanguage.Impact} {SpannerLanguage.On} {SpannerLanguage.Assortment} {SpannerLanguage._if} {SpannerLanguage.Removed} = {gtmBase.SelectedNumberFormat.ValueString(prod.incrementalSales)}");
                            // Uses the same four-part split as the coverage branch, so base plus
                            // the three impacts again adds up to predicted sales.
                            if (prod.Doc.SpaceModel != null)
                            {
                                double fullShareGtm = prod.predictedSales - prod.merchAdjustment;
                                double assignedShareGtm = fullShareGtm / prod.merchandisingIndex;
                                lines.Add($"{SpannerLanguage.Substitution} {SpannerLanguage.into} {SpannerLanguage.Product} = {gtmBase.SelectedNumberFormat.ValueString(assignedShareGtm - prod.baseSales)}");
                                lines.Add($"{SpannerLanguage.Merchandising} {SpannerLanguage.Index} = {prod.merchandisingIndex.ToString("P1")}");
                                lines.Add($"{SpannerLanguage.Merchandising} {SpannerLanguage.Impact} = {gtmBase.SelectedNumberFormat.ValueString(fullShareGtm - assignedShareGtm)}");
                                lines.Add($"{SpannerLanguage.Other} {SpannerLanguage.Products} {SpannerLanguage.Merchandising} {SpannerLanguage.Impact} = {gtmBase.SelectedNumberFormat.ValueString(prod.merchAdjustment)}");
                            }
                            lines.Add($"{SpannerLanguage.Predicted} {SpannerLanguage.Sales} = {gtmBase.SelectedNumberFormat.ValueString(prod.predictedSales)}");
                        }
                        else if (prod.Doc.SpaceModel != null)
                        {
                            // The measure is the document measure whose Code equals the space
                            // model's measure code. If none matches, the tooltip shows only the
                            // name and the substitution lines.
                            MeasureObj? measure = prod.Doc.Measures.FirstOrDefault(msr => msr.Code == prod.Doc.SpaceModel.MeasureCode);
                            if (measure != null)
                            {
                                lines.Add($"{SpannerLanguage.Base} {SpannerLanguage.Sales} = {measure.SelectedNumberFormat.ValueString(prod.baseSales)}");
                                lines.Add($"{SpannerLanguage.Merchandising} {SpannerLanguage.Index} = {prod.merchandisingIndex.ToString("P1")}");
                                // Merchandising impact is base × (index − 1), and other products'
                                // impact is whatever remains of the prediction. For example, base
                                // 80, index 1.25 and predicted 105 give 20 and 105 − 100 = 5, and
                                // 80 + 20 + 5 = 105.
                                lines.Add($"{SpannerLanguage.Merchandising} {SpannerLanguage.Impact} = {measure.SelectedNumberFormat.ValueString(prod.baseSales * (prod.merchandisingIndex - 1))}");
                                lines.Add($"{SpannerLanguage.Other} {SpannerLanguage.Products} {SpannerLanguage.Merchandising} {SpannerLanguage.Impact} = {measure.SelectedNumberFormat.ValueString(prod.predictedSales - prod.baseSales * prod.merchandisingIndex)}");
                                lines.Add($"{SpannerLanguage.Predicted} {SpannerLanguage.Sales} = {measure.SelectedNumberFormat.ValueString(prod.predictedSales)}");
                            }
                        }
                        // Added in every case, including when none of the model branches applied.
                        lines.AddRange(SubstitutionMeasureLines(prod));
                        foreach (string ln in lines)
                        {
                            sp.Children.Add(new TextBlock() { Text = ln });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp!.ProcessError(ex);
            }
        }

        /// <summary>
        /// The button's Tag picks the table height. "min" caps it at 20 pixels, "mid" restores the
        /// stored height, and "max" or "mix" remove the cap with infinity. Any other tag leaves the
        /// height unchanged.
        /// </summary>
        private void Button_CompareDisplayResize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button bn && bn.Tag is string s)
                {
                    if (bn.DataContext is CompareDisplayObj cd)
                    {
                        switch (s)
                        {
                            case "min":
                                cd.MaxHeight = 20;
                                break;
                            case "mid":
                                cd.MaxHeight = cd.storeMaxHeight;
                                break;
                            case "max":
                            case "mix":
                                cd.MaxHeight = double.PositiveInfinity;
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp!.ProcessError(ex);
            }
        }

        /// <summary>
        /// Keeps a companion ScrollViewer in step with the table body as the body scrolls. It walks
        /// from the body's visual parent (the ItemsControl) to that control's parent Grid, then
        /// takes the first ScrollViewer among the grid's children. If any step of that walk fails,
        /// nothing happens.
        /// </summary>
        private void ScrollViewer_CompareTable_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                if (sender is ScrollViewer sv)
                {
                    DependencyObject? listBox = VisualTreeHelper.GetParent(sv);
                    if (listBox != null)
                    {
                        ItemsControl? itc = listBox as ItemsControl;
                        if (itc != null)
                        {
                            Grid? grid = itc.Parent as Grid;
                            if (grid != null)
                            {
                                ScrollViewer? scrollViewer = grid.Children.OfType<ScrollViewer>().FirstOrDefault();
                                if (scrollViewer != null)
                                {
                                    // While the body shows a vertical scrollbar, the companion
                                    // gets a 16-pixel right margin so its columns stay aligned
                                    // with the narrowed body; otherwise the margin goes back to 0.
                                    // The tolerance checks avoid reassigning an unchanged margin
                                    // on every scroll event.
                                    if (sv.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                                    {
                                        if (scrollViewer.Margin.Right < 15.99)
                                        {
                                            scrollViewer.Margin = new Thickness(5, 5, 16, 0);
                                        }
                                    }
                                    else if (scrollViewer.Margin.Right > 0.01)
                                    {
                                        scrollViewer.Margin = new Thickness(5, 5, 0, 0);
                                    }
                                    // The companion follows the body's horizontal offset only when
                                    // the two differ by more than 0.01, so scrolling does not keep
                                    // re-triggering itself.
                                    if (Math.Abs(scrollViewer.HorizontalOffset - sv.HorizontalOffset) > 0.01)
                                    {
                                        scrollViewer.ScrollToHorizontalOffset(sv.HorizontalOffset);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp!.ProcessError(ex);
            }
        }

        /// <summary>
        /// Toggles a comparison table's filter flag and refreshes it against the comparison plan
        /// and the selected planogram. It does nothing unless both exist.
        /// </summary>
        private void Button_CompareFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button bn)
                {
                    CompareDisplayObj? cd = bn.DataContext as CompareDisplayObj;
                    if (cd != null && SelectedPlanogramNotNull && SpannerApp!.SelectedDocument!.ComparisonPlan != null)
                    {
                        // The flag is captured before anything changes, so the all-tables path can
                        // use this table's previous state. With a single table no prompt appears,
                        // change stays false and only this table toggles.
                        bool filterMe = cd.FilterMe;
                        bool change = false;
                        // The prompt to apply the toggle to all tables only appears when there is
                        // more than one table. Answering yes sets every table's flag to the
                        // opposite of this table's, so all tables end up on or off together.
                        if (SpannerApp.SelectedDocument.ComparisonDisplay.Count > 1)
                        {
                            // The question and its title are built by joining localized words with
                            // spaces, ending in Off or On depending on the table's current flag.
                            change = MessageBox.Show(string.Join(" ", SpannerLanguage.Set, SpannerLanguage.Each, SpannerLanguage.Comparison, SpannerLanguage.Filter, SpannerLanguage.to, filterMe ? SpannerLanguage.Off : SpannerLanguage.On), SpannerLanguage.All + " " + (filterMe ? SpannerLanguage.Off : SpannerLanguage.On), MessageBoxButton.YesNo) == MessageBoxResult.Yes;
                        }
                        if (change)
                        {
                            foreach (CompareDisplayObj cd1 in SpannerApp.SelectedDocument.ComparisonDisplay)
                            {
                                cd1.FilterMe = !filterMe;
                                // Each table is rebuilt right after its flag changes so the
                                // displayed rows match the new filter state.
                                cd1.Refresh(SpannerApp.SelectedDocument.ComparisonPlan, SelectedPlanogram!);
                            }
                        }
                        else
                        {
                            cd.FilterMe = !cd.FilterMe;
                            cd.Refresh(SpannerApp.SelectedDocument.ComparisonPlan, SelectedPlanogram!);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp!.ProcessError(ex);
            }
        }
        /// <summary>
        /// Double-clicking a product cell sorts its table by that cell's property; single clicks
        /// are ignored. The table is the first one in ComparisonDisplay whose properties include
        /// the cell's property.
        /// </summary>
        private void TextBlock_CompareProducts_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is TextBlock tb)
                {
                    CompareDisplayCellObj? cll = tb.DataContext as CompareDisplayCellObj;
                    if (cll != null && cll.prop != null && e.ClickCount > 1 && SpannerApp!.SelectedDocument != null)
                    {
                        CompareDisplayObj? cd = SpannerApp.SelectedDocument.ComparisonDisplay.FirstOrDefault(cd => cd.properties.Contains(cll.prop));
                        if (cd != null)
                        {
                            cd.SortBy(cll.prop);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp!.ProcessError(ex);
            }
        }
        /// <summary>
        /// Double-clicking a classification cell sorts the same way when the cell has a property. A
        /// cell without one is treated as a header: its table is found by header membership and
        /// sorted with SortByFirstText.
        /// </summary>
        private void TextBlock_CompareClassifications_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is TextBlock tb)
                {
                    CompareDisplayCellObj? cll = tb.DataContext as CompareDisplayCellObj;
                    if (cll != null && e.ClickCount > 1 && SpannerApp!.SelectedDocument != null)
                    {
                        if (cll.prop != null)
                        {
                            CompareDisplayObj? cd = SpannerApp.SelectedDocument.ComparisonDisplay.FirstOrDefault(cd => cd.properties.Contains(cll.prop));
                            if (cd != null)
                            {
                                cd.SortBy(cll.prop);
                            }
                        }
                        else
                        {
                            CompareDisplayObj? cd = SpannerApp.SelectedDocument.ComparisonDisplay.FirstOrDefault(cd => cd.Headers.Contains(cll));
                            if (cd != null)
                            {
                                cd.SortByFirstText();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp!.ProcessError(ex);
            }
        }

        /// <summary>
        /// Sets a column's width from a dialog prefilled with the current width. Both display and
        /// parsing use the invariant culture, so the decimal separator is '.' on every locale.
        /// Unparsable or negative input is ignored without a message.
        /// </summary>
        private void MenuItem_CompareDisplayHeader_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem mnu)
                {
                    CompareDisplayCellObj? cll = mnu.DataContext as CompareDisplayCellObj;
                    if (cll != null)
                    {
                        CompareDisplayObj? cd = SpannerApp!.SelectedDocument!.ComparisonDisplay.FirstOrDefault(cd => cd.Headers.Contains(cll));
                        if (cd != null)
                        {
                            InputStringDialog isd = new InputStringDialog(SpannerLanguage.Column + " " + SpannerLanguage.Width, $"{SpannerLanguage.Enter} {SpannerLanguage.New} {SpannerLanguage.Column} {SpannerLanguage.Width}", false)
                            {
                                InputtedText = cll.Width.ToString(CultureInfo.InvariantCulture)
                            };
                            if (isd.ShowDialog() == true)
                            {
                                // The header was found in Headers just above, so the index is
                                // valid. Each row is expected to have a cell at that index.
                                int colIndex = cd.Headers.IndexOf(cll);
                                if (double.TryParse(isd.InputtedText, NumberStyles.Any, CultureInfo.InvariantCulture, out double newWidth) && newWidth >= 0)
                                {
                                    // Every row's cell in the column gets the new width first,
                                    // then the header cell, so the whole column shares one width.
                                    foreach (ObservableCollection<CompareDisplayCellObj> row in cd.Cells)
                                    {
                                        row[colIndex].Width = newWidth;
                                    }
                                    cll.Width = newWidth;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp!.ProcessError(ex);
            }
        }

        /// <summary>
        /// Handles the graph context menu by reading the clicked item's Tag. "Save Graph" stores
        /// the graph's settings. A tag ending in "Legend" sets the legend position from its first
        /// word. "Edit …" opens a popup. A five-word "Swap Item" tag, whose third and fifth words
        /// are item indices, moves one series item. Nothing happens without a tag or a selected
        /// graph.
        /// </summary>
        private void MenuItem_Graph_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem mnu)
                {
                    string? tag = mnu.Tag as string;
                    if (tag != null && SpannerApp!.SelectedGraph != null)
                    {
                        string[] s = tag.Split(" ");
                        if (tag == "Save Graph")
                        {
                            // Saving only replaces an existing entry: the graph's position in
                            // SpannerApp.Graphs must fall inside the saved settings list. RemoveAt
                            // followed by Insert swaps the entry in place.
                            int i = SpannerApp.Graphs.IndexOf(SpannerApp.SelectedGraph);
                            if (i > -1 && i < Spanner2.Properties.Settings.Default.Graphs.Count)
                            {
                                Spanner2.Properties.Settings.Default.Graphs.RemoveAt(i);
                                Spanner2.Properties.Settings.Default.Graphs.Insert(i, SpannerApp.SelectedGraph.SettingsString());
                            }
                        }
                        else
                        {
                            if (tag.EndsWith("Legend"))
                            {
                                // The first word picks the position. An unrecognised word leaves
                                // the legend unchanged.
                                switch (s[0])
                                {
                                    case "Hide":
                                        SpannerApp.SelectedGraph.LegendPosition = LegendPosition.Hidden;
                                        break;
                                    case "Top":
                                        SpannerApp.SelectedGraph.LegendPosition = LegendPosition.Top;
                                        break;
                                    case "Left":
                                        SpannerApp.SelectedGraph.LegendPosition = LegendPosition.Left;
                                        break;
                                    case "Right":
                                        SpannerApp.SelectedGraph.LegendPosition = LegendPosition.Right;
                                        break;
                                    case "Bottom":
                                        SpannerApp.SelectedGraph.LegendPosition = LegendPosition.Bottom;
                                        break;
                                }
                            }
                            else if (tag.StartsWith("Edit") && s.Length > 1)
                            {
                                // "Edit Chart" and "Edit Panel" both open the chart popup. "Edit
                                // Series n" (case-insensitive, n zero-based) selects item n before
                                // opening the series popup; an index out of range is ignored.
                                switch (s[1])
                                {
                                    case "Chart":
                                    case "Panel":
                                        Popup_Chart.IsOpen = true;
                                        break;
                                    case "X":
                                        Popup_X.IsOpen = true;
                                        break;
                                    case "Y":
                                        Popup_Y.IsOpen = true;
                                        break;
                                    default:
                                        if (string.Equals(s[1], "Series", StringComparison.OrdinalIgnoreCase) && s.Length > 2 && int.TryParse(s[2], out int itemIndex) &&
                                            SpannerApp.SelectedGraph != null && itemIndex >= 0 && itemIndex < SpannerApp.SelectedGraph.Items.Count)
                                        {
                                            SpannerApp.SelectedGraph.SelectedItem = SpannerApp.SelectedGraph.Items[itemIndex];
                                            Popup_Series.IsOpen = true;
                                        }
                                        break;
                                }
                            }
                            else if (tag.StartsWith("Swap Item ") && s.Length > 4 && int.TryParse(s[2], out int i1) && int.TryParse(s[4], out int i2) && i1 >= 0 && i2 >= 0 && i1 < SpannerApp.SelectedGraph.Items.Count && i2 < SpannerApp.SelectedGraph.Items.Count && i1 < i2)
                            {
                                GraphItemObj temp = SpannerApp.SelectedGraph.Items[i2];
                                string s1 = SpannerApp.SelectedGraph.Items[i1].Header;
                                string s2 = temp.Header;
                                if (s1.Length > 0 && s2.Length > 0)
                                {
                                    // Headers are compared word by word, and only when the word
                                    // counts match. Positions where both words are angle-bracketed
                                    // placeholders and differ become swap pairs; for example,
                                    // "Sales <A>" against "Sales <B>" gives (<A>, <B>). If the
                                    // counts differ, TitleSwaps is still called, with an empty
                                    // list.
                                    string[] part1 = s1.Split(" ");
                                    string[] part2 = s2.Split(" ");
                                    List<StringStringObj> swaps = new List<StringStringObj>();
                                    if (part1.Length == part2.Length)
                                    {
                                        for (int n = 0; n < part1.Length; n++)
                                        {
                                            if (part1[n] != part2[n] && part1[n].StartsWith("<") && part1[n].EndsWith(">") && part2[n].StartsWith("<") && part2[n].EndsWith(">"))
                                            {
                                                swaps.Add(new StringStringObj(part1[n], part2[n]));
                                            }
                                        }
                                    }
                                    SpannerApp.SelectedGraph.TitleSwaps(swaps);
                                }

                                string c1 = SpannerApp.SelectedGraph.Items[i1].Code;
                                string c2 = SpannerApp.SelectedGraph.Items[i2].Code;
                                if (c1.Length > 0 && c2.Length > 0)
                                {
                                    // Codes split on both spaces and underscores, and every
                                    // differing token pair is recorded, placeholder or not. For
                                    // example, "SLS_P1" against "SLS_P2" gives (P1, P2). Nothing
                                    // is passed when the token counts differ.
                                    string[] part1 = Regex.Split(c1, @"[ _]");
                                    string[] part2 = Regex.Split(c2, @"[ _]");
                                    if (part1.Length == part2.Length)
                                    {
                                        List<StringStringObj> swaps = new List<StringStringObj>();
                                        for (int n = 0; n < part1.Length; n++)
                                        {
                                            if (part1[n] != part2[n])
                                            {
                                                swaps.Add(new StringStringObj(part1[n], part2[n]));
                                            }
                                        }
                                        SpannerApp.SelectedGraph.SortAndCriteriaSwaps(swaps);
                                    }
                                }

                                // This moves the item rather than exchanging two: the item at i2
                                // is removed and reinserted at i1, and the items between shift
                                // down one. Because i1 is below i2, the removal does not disturb
                                // i1. For example, [A, B, C] with i1 = 0 and i2 = 2 becomes [C, A,
                                // B].
                                SpannerApp.SelectedGraph.Items.Remove(temp);
                                SpannerApp.SelectedGraph.Items.Insert(i1, temp);
                                SpannerApp.SelectedGraph.Refresh();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp!.ProcessError(ex);
            }
        }
    }
}
