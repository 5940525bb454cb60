/*
 * Classifies where a click lands on the main LiveCharts Cartesian chart, uses that to build
 * context menus and open popups, and keeps the selected graph's layout values in step with each
 * redraw. CartChartClickPoint turns the mouse position into a region string ("Legend", "Panel",
 * "Series n", "X", "Y", "Y2", "Title" or empty). The right-click menu builder and the double-click
 * popup handler both branch on that string. Every handler reads and writes
 * SpannerApp.SelectedGraph as shared state: draw-margin geometry, scroll limits, bar widths, item
 * order and selected item. The rest handles item swapping, SVG export, the AI tooltip timer and
 * starting or stopping the cloud MCP relay listener.
 */
using System.IO;
using System;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Data;
using System.Windows.Automation;
using System.Text.RegularExpressions;
using System.Windows.Markup;
using LiveChartsCore;
using LiveChartsCore.Drawing;
using LiveChartsCore.Measure;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.SKCharts;
using LiveChartsCore.SkiaSharpView.VisualElements;
using LiveChartsCore.SkiaSharpView.WPF;
using System.Xml.Linq;
using System.Linq;
using System.Windows.Documents;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;

namespace Spanner2
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Checks where the user has clicked on a chart i.e. title, chartpanel, series line etc.
        /// Ref: https://lvcharts.net/help/Axis-PolarAxisChartZoomPan/_readme-md
        /// </summary>
        /// <param name="cartesianChart"></param>
        /// <returns></returns>
        private string CartChartClickPoint(CartesianChart cartesianChart)
        {
            // The position is relative to the chart control, which is the same space as the legend
            // geometry and the draw margin, so the coordinates are compared directly below.
            Point clickPoint = Mouse.GetPosition(cartesianChart);
            // The legend test is skipped when no graph is selected or its legend is hidden, so
            // such clicks fall through to the draw-margin tests.
            if (SpannerApp.SelectedGraph != null && SpannerApp.SelectedGraph.LegendPosition != LegendPosition.Hidden)
            {
                // Bounds are inclusive on both edges. For example, a legend at X=600 with
                // Width=100 catches clicks from X=600 to X=700.
                if ((cartesianChart.Legend as SKDefaultLegend) is SKDefaultLegend sKDefaultLegend && sKDefaultLegend.Geometry.X <= clickPoint.X && sKDefaultLegend.Geometry.X + sKDefaultLegend.Geometry.Width >= clickPoint.X &&
                    sKDefaultLegend.Geometry.Y <= clickPoint.Y && sKDefaultLegend.Geometry.Y + sKDefaultLegend.Geometry.Height >= clickPoint.Y)
                {
                    return "Legend";
                }
            }

            // Hit points are looked up before the core-chart check, but they are only used when
            // the click lands inside the draw margin.
            LvcPointD mousePoint = new(clickPoint.X, clickPoint.Y);
            IEnumerable<ChartPoint> points = cartesianChart.GetPointsAt(mousePoint);

            Chart core = cartesianChart.CoreChart;
            // Without a core chart there is no draw margin to compare against. The empty string
            // matches no case in either caller, so no menu items or popup result.
            if (core == null)
            {
                return string.Empty;
            }

            LvcPoint drawMarginLocation = core.DrawMarginLocation;
            LvcSize drawMarginSize = core.DrawMarginSize;
            double curX = clickPoint.X;
            double curY = clickPoint.Y;
            // Inclusive test against the plot area. For example, a margin at (50,30) of size
            // 400x300 accepts X from 50 to 450 and Y from 30 to 330.
            if (curX >= drawMarginLocation.X && curX <= (drawMarginLocation.X + drawMarginSize.Width) && curY >= drawMarginLocation.Y && curY <= (drawMarginLocation.Y + drawMarginSize.Height))
            {
                // Only the first hit point is used, so where series overlap, the result depends on
                // the order GetPointsAt returns them in.
                if (points != null && points.Any())
                {
                    ChartPoint chartPoint = points.First();
                    // A series maps back to its graph item only through its Tag. IndexOf yields -1
                    // when the tagged item is not in Items, which gives "Series -1".
                    if (chartPoint.Context.Series.Tag is GraphItemObj gio)
                    {
                        int index = SpannerApp.SelectedGraph.Items.IndexOf(gio);
                        return $"Series {index}";
                    }
                }
                // Inside the plot, with no hit point or an untagged series, the click counts as a
                // click on the panel background.
                return "Panel";
            }
            else
            {
                // The order of tests settles the corners. With the margin (50,30) 400x300, a click
                // at (20,350) is "Y" because the left test runs first, (200,350) is "X", (500,10)
                // is "Title", and (500,100) falls through to "Y2".
                if (curX < drawMarginLocation.X)
                {
                    return "Y";
                }
                if (curY > (drawMarginLocation.Y + drawMarginSize.Height))
                {
                    return "X";
                }
                if (curY < drawMarginLocation.Y)
                {
                    return "Title";
                }
                // Only clicks to the right of the plot, between its top and bottom edges, reach
                // this point.
                return "Y2";
            }
        }

        /// <summary>
        /// Constructs the ContextMenu for a chart right-click i.e. replace the general ContextMenu_Chart component with the one from the particular GraphItemObj under the right-click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ContextMenu_Graph_Opened(object sender, RoutedEventArgs e)
        {
            // Any exception while building the menu is swallowed, and the menu keeps whatever
            // items it had at that moment.
            try
            {
                if (sender is ContextMenu itemContextMenu)
                {
                    if (itemContextMenu.PlacementTarget is CartesianChart cart && SpannerApp.SelectedGraph != null)
                    {
                        // The menu is rebuilt on every open, so items from the previous
                        // right-click must be removed first.
                        itemContextMenu.Items.Clear();
                        // Item1 of each tuple becomes the menu header, and Item2 is stored in Tag
                        // for MenuItem_Graph_Click to act on.
                        List<Tuple<string, string>>? menuItems = null;
                        string clickedAt = CartChartClickPoint(cart);
                        switch (clickedAt)
                        {
                            case "Legend": // click on Legend => common Legend Menu
                                menuItems = SpannerApp.SelectedGraph.GetLegendMenuItems();
                                break;
                            case "Panel": // click inside panel but away from series
                                menuItems = SpannerApp.SelectedGraph.GetChartPanelMenuItems();
                                break;
                            case "Y":
                                menuItems = SpannerApp.SelectedGraph.GetYAxisMenuItems();
                                break;
                            case "Y2":
                                menuItems = SpannerApp.SelectedGraph.GetY2AxisMenuItems();
                                break;
                            case "X":
                                menuItems = SpannerApp.SelectedGraph.GetXAxisMenuItems();
                                break;
                            case "Title":
                                menuItems = SpannerApp.SelectedGraph.GetTitleMenuItems();
                                break;
                            default: // click on a particular Series line
                                // Turns "Series 3" into index 3. The index is passed on without a
                                // range check, so GetSeriesMenuItems receives -1 when the series
                                // was not found in Items.
                                if (clickedAt.StartsWith("Series "))
                                {
                                    string[] clickedAtParts = clickedAt.Split(" ");
                                    if (clickedAtParts.Length > 1 && int.TryParse(clickedAtParts[1], out int itmIndex))
                                    {
                                        menuItems = SpannerApp.SelectedGraph.GetSeriesMenuItems(itmIndex);
                                    }
                                }
                                break;
                        }
                        // When the region gives no items (for example the empty string from a
                        // missing core chart), the menu is closed rather than shown empty.
                        if (menuItems != null && menuItems.Count > 0)
                        {
                            menuItems.ForEach(itm =>
                            {
                                MenuItem mi = new()
                                {
                                    Header = itm.Item1,
                                    Tag = itm.Item2
                                };
                                mi.Click += MenuItem_Graph_Click;
                                itemContextMenu.Items.Add(mi);
                            });
                        }
                        else
                        {
                            // Closing from inside the Opened handler cancels the pop-up that was
                            // about to appear.
                            itemContextMenu.IsOpen = false;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows an appropriate the Graph Marker-Flag (based on a background thread and delay) such that a marker click-menu can be opened
        /// </summary>
        /// <param name="clickedAt"></param>
        private async Task ShowClickedPopup(string clickedAt)
        {
            try
            {
                // Awaiting yields to the dispatcher, so the double-click event finishes before any
                // popup opens. The method is started from the UI thread, so the rest of it resumes
                // there.
                await Task.Delay(Convert.ToInt32(200));
                switch (clickedAt)
                {
                    // Title and Panel share the chart popup. Legend, Y2 and an empty region match
                    // no case here, so nothing opens for them.
                    case "Title":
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
                        // The split assumes a second token after "Series ". A failed parse or any
                        // exception simply means no popup.
                        if (clickedAt.StartsWith("Series "))
                        {
                            string[] clickedAtParts = clickedAt.Split(" ");
                            if (int.TryParse(clickedAtParts[1], out int itmIndex))
                            {
                                // The range check rejects -1, which CartChartClickPoint returns
                                // for a series whose tagged item is not in Items.
                                if (SpannerApp.SelectedGraph != null && itmIndex >= 0 && itmIndex < SpannerApp.SelectedGraph.Items.Count)
                                {
                                    // The clicked item becomes the graph's SelectedItem before its
                                    // popup opens.
                                    SpannerApp.SelectedGraph.SelectedItem = SpannerApp.SelectedGraph.Items[itmIndex];
                                    Popup_Series.IsOpen = true;
                                }
                            }
                        }
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Click handler on a chart that opens the appropriate Graph Marker-Flag (based on what was clicked on - e.g. chart panel or a particular series line)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CartesianChart_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Marked handled before classification, so the double-click does not route on to
                // parent elements.
                e.Handled = true;
                if (sender is CartesianChart cart)
                {
                    // Fire-and-forget. ShowClickedPopup catches its own exceptions, so failures
                    // after its delay never reach the catch below.
                    _ = ShowClickedPopup(CartChartClickPoint(cart));
                }
            }
            catch (Exception ex)
            {
                SpannerApp!.ProcessError(ex);
            }
        }

        /// <summary>
        /// This is the main event which re-draws all the charts because they need to resize as the window size changes.
        /// </summary>
        /// <param name="chart"></param>
        private void CartesianChart_UpdateFinished(IChartView chart)
        {
            try
            {
                // The main chart's core is read whatever chart raised the event, so the stored
                // layout always describes CartesianChart_Main.
                Chart? core = CartesianChart_Main.CoreChart;
                if (core != null && SpannerApp.SelectedGraph != null)
                {
                    // The updates are queued on the dispatcher rather than run inside the chart's
                    // update callback. They run after this handler returns.
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // The draw-margin size and offset are stored on the graph for other code
                        // to position elements against the plot area.
                        SpannerApp.SelectedGraph.ChartWidth = core.DrawMarginSize.Width;
                        SpannerApp.SelectedGraph.LeftMargin = core.DrawMarginLocation.X;
                        SpannerApp.SelectedGraph.ChartHeight = core.DrawMarginSize.Height;
                        SpannerApp.SelectedGraph.TopMargin = core.DrawMarginLocation.Y;

                        if (SpannerApp.SelectedGraph.XAxes.Count > 0 && SpannerApp.SelectedGraph.ScrollVisibility == Visibility.Visible)
                        {
                            // The scroll range is the data range minus the visible window. For
                            // example, data from 0 to 100 with ScrollWidth 20 gives ScrollMin 0
                            // and ScrollMax 80.
                            SpannerApp.SelectedGraph.ScrollMin = SpannerApp.SelectedGraph.XAxes[0].DataBounds.Min;
                            SpannerApp.SelectedGraph.ScrollMax = SpannerApp.SelectedGraph.XAxes[0].DataBounds.Max - SpannerApp.SelectedGraph.ScrollWidth; ;
                        }
                        if (SpannerApp.SelectedGraph.YAxes.Count > 0 && SpannerApp.SelectedGraph.YScrollVisibility == Visibility.Visible)
                        {
                            // The vertical scroll limits come from the first Y axis at the Start
                            // position. If no axis is at Start, the vertical scroll limits are
                            // left unchanged.
                            ICartesianAxis? yPanelAxis = SharedApp.SelectedGraph.YAxes.FirstOrDefault(y => y.Position == AxisPosition.Start);
                            if (yPanelAxis != null)
                            {
                                SpannerApp.SelectedGraph.YScrollMin = yPanelAxis.DataBounds.Min;
                                SpannerApp.SelectedGraph.YScrollMax = yPanelAxis.DataBounds.Max - SpannerApp.SelectedGraph.YScrollWidth;
                            }
                        }

                        // predict BarSeries width if they are all the same sort - this avoids the drawing algorithm wrongly estimating the width and needing 2 passes to look correct 
                        if (SpannerApp.SelectedGraph.Series.Count > 0)
                        {
                            // Bar widths are predicted only when every series has the same runtime
                            // type, so a mix of column and line series skips this step.
                            List<Type> types = SpannerApp.SelectedGraph.Series.Select(s => s.GetType()).ToList();
                            if (types.All(tn => tn == types[0]))
                            {
                                // A zero data range on the X axis would make the width calculation
                                // meaningless, so the positive Delta check guards it.
                                if (SpannerApp.SelectedGraph.Series[0] is ColumnSeries<double> &&
                                    SpannerApp.SelectedGraph.XAxes.Count > 0 && SpannerApp.SelectedGraph.XAxes[0].DataBounds.Delta > 0)
                                                                                                                                       // vertical stacked bars calcs
                                {
                                    // With no explicit XMin, the range starts half a category
                                    // before zero, and an explicit XMax is capped at the data
                                    // maximum.
                                    double minVal = SpannerApp.SelectedGraph.XMin != null ? (double)SpannerApp.SelectedGraph.XMin : -0.5;
                                    double maxVal = SpannerApp.SelectedGraph.XMax != null ? Math.Min((double)SpannerApp.SelectedGraph.XMax, SpannerApp.SelectedGraph.XAxes[0].DataBounds.Max) : SpannerApp.SelectedGraph.XAxes[0].DataBounds.Max;
                                    // Pixels per X unit, shared among all series. For example,
                                    // width 800 over -0.5 to 9.5 gives 80 px. With 4 series that
                                    // is 0.85*80/4 = 17 px per bar, and with 1 series 68 px is
                                    // capped to 50.
                                    double scaling = core.DrawMarginSize.Width / (maxVal - minVal);
                                    double newMaxBarWidth = Math.Min(50, 0.85 * scaling / SpannerApp.SelectedGraph.Series.Count);
                                    foreach (ColumnSeries<double> series in SpannerApp.SelectedGraph.Series.OfType<ColumnSeries<double>>())
                                    {
                                        // Widths are only reassigned when they differ by more than
                                        // one pixel, so sub-pixel differences leave the existing
                                        // value untouched.
                                        if (Math.Abs(newMaxBarWidth - series.MaxBarWidth) > 1.0)
                                        {
                                            series.MaxBarWidth = newMaxBarWidth;
                                        }
                                    }
                                }
                                else if (SpannerApp.SelectedGraph.Series[0] is RowSeries<double> &&
                                    SpannerApp.SelectedGraph.YAxes.Count > 0 && SpannerApp.SelectedGraph.YAxes[0].DataBounds.Delta > 0)
                                                                                                                                       // horizontal stacked bars calcs
                                {
                                    // The same calculation as the column case, applied to
                                    // horizontal bars using the Y range and the draw-margin
                                    // height.
                                    double minVal = SpannerApp.SelectedGraph.YMin != null ? (double)SpannerApp.SelectedGraph.YMin : -0.5;
                                    double maxVal = SpannerApp.SelectedGraph.YMax != null ? Math.Min((double)SpannerApp.SelectedGraph.YMax, SpannerApp.SelectedGraph.YAxes[0].DataBounds.Max) : SpannerApp.SelectedGraph.YAxes[0].DataBounds.Max;
                                    double scaling = core.DrawMarginSize.Height / (maxVal - minVal);
                                    // For example, height 300 over -0.5 to 4.5 gives 60 px per
                                    // unit, and 2 series get 0.85*60/2 = 25.5 px each.
                                    double newMaxBarWidth = Math.Min(50, 0.85 * scaling / SpannerApp.SelectedGraph.Series.Count);
                                    foreach (RowSeries<double> series in SpannerApp.SelectedGraph.Series.OfType<RowSeries<double>>())
                                    {
                                        if (Math.Abs(newMaxBarWidth - series.MaxBarWidth) > 1.0)
                                        {
                                            series.MaxBarWidth = newMaxBarWidth;
                                        }
                                    }
                                }
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                SpannerApp!.ProcessError(ex);
            }
        }

        /// <summary>
        /// ContextMenu & Click event on a chart menu for a custom menu item e.g. to run a data query 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void JellyButton_GraphCustomButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is JellyButton butn)
                {
                    // The button's DataContext is a (header, command) tuple, and only the command
                    // in Item2 is used here.
                    if ((butn.DataContext as Tuple<string, string>) is Tuple<string, string> itemDetl)
                    {
                        if (SpannerApp.SelectedGraph != null)
                        {
                            // The "ChangeItems" command opens the swap popup filled with candidate
                            // items, instead of running a command.
                            if (itemDetl.Item2 == "ChangeItems") // series item swaps menu special case
                            {
                                List<Tuple<string, string>> swapMenuItems = SpannerApp.SelectedGraph.GetSeriesSwapMenuItems();
                                // An empty swap list leaves the popup closed.
                                if (swapMenuItems.Count > 0)
                                {
                                    ItemsControl_ChangeItems.ItemsSource = swapMenuItems;
                                    Popup_ChangeItems.IsOpen = true;
                                }
                            }
                            else // custom query
                            {
                                // Every other command string goes to the graph unchanged.
                                SpannerApp.SelectedGraph.ExecuteCustomCommand(itemDetl.Item2);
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
        /// Click event on a chart that has the menu item for 'Item-Swapping a graph item'
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void JellyButton_ChangeItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is JellyButton butn)
                {
                    if ((butn.DataContext as Tuple<string, string>) is Tuple<string, string> itemDetl)
                    {
                        if (SpannerApp != null && SpannerApp.SelectedGraph != null && SpannerApp.SelectedDocument != null)
                        {
                            // The command is split on spaces, and tokens 2 and 4 are read as the
                            // current and replacement item indices.
                            string[] cmdParts = itemDetl.Item2.Split(" "); // ChangeItems Remove-Repeat E1 Remove-Repeat E2
                            // Both indices must parse as integers, lie inside Items, and the
                            // replacement must come strictly after the current item. For example,
                            // tokens "1" and "3" move item 3 into slot 1, while "3" and "1" are
                            // ignored.
                            if (cmdParts.Length > 4 && int.TryParse(cmdParts[2], out int currItem) && int.TryParse(cmdParts[4], out int newItem) &&
                                newItem > -1 && currItem > -1 && newItem > currItem && newItem < SpannerApp.SelectedGraph.Items.Count && currItem < SpannerApp.SelectedGraph.Items.Count)
                            {
                                GraphItemObj gio = SpannerApp.SelectedGraph.Items[newItem]; // new item that will replace the current item
                                string currItemTitle = SpannerApp.SelectedGraph.Items[currItem].Header; // current E1-E8 item e.g. Remove-Repeat E1
                                string newItemTitle = gio.Header; // replacement item e.g. Remove-Repeat E2

                                // llm context swaps for titles
                                if (currItemTitle.Length > 0 && newItemTitle.Length > 0)
                                {
                                    // Title swaps pair tokens by position, so they are only
                                    // gathered when both headers have the same number of
                                    // space-separated tokens.
                                    string[] currTitleParts = currItemTitle.Split(" ");
                                    string[] newTitleParts = newItemTitle.Split(" ");
                                    List<StringStringObj> titleSwaps = [];
                                    if (currTitleParts.Length == newTitleParts.Length)
                                    {
                                        for (int prtI = 0; prtI < currTitleParts.Length; prtI++)
                                        {
                                            // Only differing tokens wrapped in angle brackets
                                            // count. For example, "Count <A> by <B>" against
                                            // "Count <C> by <B>" yields the single swap <A> to
                                            // <C>.
                                            if (currTitleParts[prtI] != newTitleParts[prtI] && currTitleParts[prtI].StartsWith('<') && currTitleParts[prtI].EndsWith('>') &&
                                                newTitleParts[prtI].StartsWith('<') && newTitleParts[prtI].EndsWith('>'))
                                            {
                                                titleSwaps.Add(new StringStringObj(currTitleParts[prtI], newTitleParts[prtI]));
                                            }
                                        }
                                    }
                                    // TitleSwaps is called even when no pair qualified, and then
                                    // it receives an empty list.
                                    SpannerApp.SelectedGraph.TitleSwaps(titleSwaps);
                                }

                                // llm context swaps for criteria and sorting
                                string currSortText = SpannerApp.SelectedGraph.Items[currItem].Code;
                                // The Code texts are compared token by token after splitting on
                                // spaces and underscores.
                                string newSortText = SpannerApp.SelectedGraph.Items[newItem].Code;
                                if (currSortText.Length > 0 && newSortText.Length > 0)
                                {
                                    // Unlike titles, every differing token becomes a swap. For
                                    // example, "sort_by_name" against "sort_by_size" yields name
                                    // to size. If the token counts differ, no swaps are made.
                                    string[] currSortParts = Regex.Split(currSortText, "[ _]");
                                    string[] newSortParts = Regex.Split(newSortText, "[ _]");
                                    if (currSortParts.Length == newSortParts.Length)
                                    {
                                        List<StringStringObj> criteriaSwaps = [];
                                        for (int prtI = 0; prtI < currSortParts.Length; prtI++)
                                        {
                                            if (currSortParts[prtI] != newSortParts[prtI])
                                            {
                                                criteriaSwaps.Add(new StringStringObj(currSortParts[prtI], newSortParts[prtI]));
                                            }
                                        }
                                        SpannerApp.SelectedGraph.SortAndCriteriaSwaps(criteriaSwaps);
                                    }
                                }

                                // move the new item into the current item's position
                                SpannerApp.SelectedGraph.Items.Remove(gio);
                                // The replacement sits later in the list, so removing it does not
                                // shift currItem. For example, [A,B,C,D] with current 1 and new 3
                                // becomes [A,D,B,C], and the old item moves down one place.
                                SpannerApp.SelectedGraph.Items.Insert(currItem, gio);
                                // Refresh runs after the swaps and the reorder, so it sees the
                                // final item order.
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

        /// <summary>
        /// Converts the rendered LiveCharts graph into an editable SVG xml tag string
        /// </summary>
        /// <returns>string</returns>
		public string? GetChartAsSvg()
        {
            try
            {
                // Returns null when there is no app, selected graph or selected document, the same
                // result as a failed export.
                if(SpannerApp == null || SpannerApp.SelectedGraph == null || SpannerApp.SelectedDocument == null)
                {
                    return null;
                }
                // The export chart gets its own title visual built from the selected graph's
                // settings, with the title text passed through LanguageSubstitution first.
                LabelVisual title = SpannerApp.SelectedGraph.MakeTitle(SpannerApp.SelectedDocument.App.LanguageSubstitution(SpannerApp.SelectedGraph.Title), SpannerApp.SelectedGraph.TitleTextColour, SpannerApp.SelectedGraph.TitleTextSize, SpannerApp.SelectedGraph.BoldTitle, SpannerApp.SelectedGraph.TitlePaddingSize);
                // The off-screen chart takes the on-screen chart's current pixel size and reuses
                // the selected graph's series, axes and sections.
                SKCartesianChart inMemChart = new()
                {
                    Width = Convert.ToInt32(CartesianChart_Main.ActualWidth),
                    Height = Convert.ToInt32(CartesianChart_Main.ActualHeight),
                    Series = SpannerApp.SelectedGraph.Series,
                    XAxes = SpannerApp.SelectedGraph.XAxes,
                    YAxes = SpannerApp.SelectedGraph.YAxes,
                    Title = title,
                    Sections = SpannerApp.SelectedGraph.Sections,
                    LegendPosition = SpannerApp.SelectedGraph.LegendPosition,
                    DrawMarginFrame = SpannerApp.SelectedGraph.DrawMarginFrame,
                    ZoomMode = SpannerApp.SelectedGraph.ZoomAndPan,
                };
                using MemoryStream stream = new();
                // The SVG canvas must be disposed before the stream is read, because SkiaSharp
                // finishes writing the SVG document when the canvas is disposed.
                using (var canvas = SkiaSharp.SKSvgCanvas.Create(SkiaSharp.SKRect.Create(inMemChart.Width, inMemChart.Height), stream))
                {
                    inMemChart.DrawOnCanvas(canvas);
                }
                // Rewinds the stream the canvas wrote to, so the reader starts at the beginning of
                // the SVG text.
                stream.Position = 0;
                using StreamReader svgDetails = new(stream);
                return svgDetails.ReadToEnd();
            }
            catch
            {
                // Any rendering or stream failure is reported to the caller only as null.
                return null;
            }
        }

        /// <summary>
        /// When the formula-panel is collapsed/expanded, the 'Clear 3D' button needs to be resized
        /// </summary>
        public void RefreshStackPanelClear3DMargin()
        {
            try
            {
                // Returns null when the margin is not set by a MultiBinding, and then nothing is
                // refreshed.
                MultiBindingExpression? multiBnd = BindingOperations.GetMultiBindingExpression(StackPanel_Clear3D, StackPanel.MarginProperty);
                if (multiBnd != null)
                {
                    // Queued at ContextIdle so the binding is evaluated again only after pending
                    // higher-priority dispatcher work, such as layout, has run.
                    StackPanel_Clear3D.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        multiBnd.UpdateTarget();
                    }), DispatcherPriority.ContextIdle);
                }
            }
            catch { }
        }

        /// <summary>
        /// If there is no Ai Chat Window open, this will open one
        /// </summary>
        private void OpenAIChatWindow()
        {
            try
            {
                // At most one chat window is opened through this method. An existing one is
                // brought to the front instead.
                if (Application.Current.Windows.OfType<AiChatX>().Any())
                {
                    Application.Current.Windows.OfType<AiChatX>().First().Activate();
                }
                else
                {
                    AiChatX runWindow = new();
                    runWindow.Show();
                }
            }
            catch (Exception Ex)
            {
                SpannerApp!.ProcessError(Ex);
            }
        }

        /// <summary>
        /// On a Cloud MCP Connection, MCPs are running on the users machine as if they were running 'locally' but are being run remotely in the Cloud  
        /// </summary>
        private void ToggleCloudMcpConnection()
        {
            // The connected flag decides the direction, so each call flips between starting and
            // stopping the relay listener.
            if (SpannerApp.IsCloudMcpConnected)
            {
                // Stop and dispose the running listener
                SpannerApp.cloudMcpCts?.Cancel();
                // Cancel runs before Dispose so the listener sees cancellation. Clearing the
                // fields leaves nothing stale for the next start.
                SpannerApp.cloudMcpCts?.Dispose();
                SpannerApp.cloudMcpCts = null;
                SpannerApp.CloudKey = null;
                SpannerApp.cloudMcpTime = null;
                SpannerApp.CallPropertyChanged("IsCloudMcpConnected");
            }
            else
            {
                // Start a new listener and keep its CTS for later Cancel/Dispose
                SpannerApp.cloudMcpTime = DateTime.Now;
                // A fresh token source is created for each start, and its token lets a later call
                // cancel the listener. The session name is two random three-character segments
                // joined by a hyphen.
                SpannerApp.cloudMcpCts = new CancellationTokenSource();
                // The listener task is not awaited, so its errors are not observed here.
                _ = AIObjects.RunCloudMcpRelayListenerAsync(
                    $"{ToolkitFunctions.RandomLowerAlphaNumericSafeString(3)}-{ToolkitFunctions.RandomLowerAlphaNumericSafeString(3)}",
                    SpannerApp.cloudMcpCts.Token);
            }
            // Raised after either branch. The stop branch has already raised it once.
            SpannerApp.CallPropertyChanged("IsCloudMcpConnected");
        }
        /// <summary>
        /// Toggles with no confirmation, so it also starts a connection when none is running.
        /// QueryAICloudDisconnect is the confirming path.
        /// </summary>
        private void MenuItem_DicconectCloud_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ToggleCloudMcpConnection();
            }
            catch (Exception Ex)
            {
                SpannerApp!.ProcessError(Ex);
            }
        }

        /// <summary>
        /// Exclusively clears the AI ToolTip content when it closes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ToolTip_MCP_Closed(object sender, RoutedEventArgs e)
        {
            try
            {
                // The content is cleared only on Closed, so it stays in place while the tooltip is
                // showing.
                if (SpannerApp != null && SpannerApp.AiToolTip != null)
                {
                    SpannerApp.AiToolTip.Clear(); // only remove the tooltip content after its temporary life has completely expired
                }
            }
            catch (Exception ex)
            {
                if (SpannerApp != null)
                {
                    SpannerApp.ProcessError(ex);
                }
            }
        }

        /// <summary>
        /// Open the ToolTip anchored to the AI Rectangle (to its left)
        /// </summary>
        public void OpenAiTooltip()
        {
            try
            {
                // cancel any pending close / previous timers
                aiTooltipTimer?.Stop();

                // The tooltip binds to SpannerApp and opens to the left of the MCP rectangle each
                // time, whatever its earlier placement was.
                ToolTip_MCP.DataContext = SpannerApp;
                ToolTip_MCP.PlacementTarget = Rectangle_MCP;
                ToolTip_MCP.Placement = System.Windows.Controls.Primitives.PlacementMode.Left;
                ToolTip_MCP.IsOpen = true;
            }
            catch (Exception ex)
            {
                if (SpannerApp != null)
                {
                    SpannerApp.ProcessError(ex);
                }
            }
        }

        /// <summary>
        /// Close the ToolTip after a delay
        /// </summary>
        public void CloseAiTooltipLater()
        {
            try
            {
                // The timer and its Tick handler are created only once, so repeated calls do not
                // attach more handlers.
                if (aiTooltipTimer == null)
                {
                    aiTooltipTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(8)
                    };
                    // The handler stops the timer before closing, so each Start gives exactly one
                    // close after 8 seconds.
                    aiTooltipTimer.Tick += (s, e) =>
                    {
                        aiTooltipTimer.Stop();
                        ToolTip_MCP.IsOpen = false;
                    };
                }
                aiTooltipTimer.Stop(); // reset any previous countdown
                aiTooltipTimer.Start();
            }
            catch (Exception ex)
            {
                if (SpannerApp != null)
                {
                    SpannerApp.ProcessError(ex);
                }
            }
        }

        /// <summary>
        /// Standardised handler for a rounded jelly button click event that does determines the action it should have based on it's DataContext
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RoundedJellyButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (sender is RoundedJellyButton butn)
                {
                    // Only buttons whose DataContext is an AutomationObj run anything. All other
                    // clicks are ignored.
                    if (butn.DataContext is AutomationObj ao)
                    {
                        AutomationObj autObj = butn.DataContext as AutomationObj;
                        SpannerApp.RunAutomation(autObj);
                    }
                }
            }
            catch (Exception Ex)
            {
                SpannerApp!.ProcessError(Ex);
            }
        }

        /// <summary>
        /// Copies the MCP session code to the clipboard
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItem_CopySessionCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the current cloud session key, which the stop branch of
                // ToggleCloudMcpConnection clears to null.
                Clipboard.SetText(SpannerApp.CloudKey);
            }
            catch (Exception Ex)
            {
                SpannerApp!.ProcessError(Ex);
            }
        }

        /// <summary>
        /// Asks the user how they want to disconnect from an AI Cloud connection - so they don't accidentally disconnect
        /// </summary>
        private void QueryAICloudDisconnect()
        {
            try
            {

                // Asks nothing when there is no connection. Answering Yes calls the toggle while
                // connected, so it always disconnects.
                if (SpannerApp.IsCloudMcpConnected)
                {
                    if (MessageBox.Show(SpannerLanguage.Disconnect + $" {SpannerLanguage.from} {SpannerLanguage.Cloud} {SpannerLanguage.AI}", SpannerLanguage.Disconnect + "?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        ToggleCloudMcpConnection();
                    }
                }
            }
            catch (Exception Ex)
            {
                SpannerApp!.ProcessError(Ex);
            }
        }
    }
}
