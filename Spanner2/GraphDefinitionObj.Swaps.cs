/*
 * Menu and toolbar actions that rewrite a graph definition in place, plus the serialization and
 * product query they depend on. The three Execute methods swap value and percent formatting, rows
 * and columns, or Linear and Area wording, then call Refresh so the selected document redraws. The
 * menu builders return pairs of display text and a command string such as "Swap Item 1 to 2" or
 * "Save Graph". SettingsString flattens the graph and its items into one pipe-separated record.
 * ProductRecords chains deferred LINQ filters over the document's products, chosen by keywords in
 * Filters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using SkiaSharp;

namespace Spanner2
{
    public partial class GraphDefinitionObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Toggles each item between Value and ShareOfRecords, and any other style becomes Value.
        /// swapFormat keeps the format of the mode not shown, so two calls restore the original: an
        /// item showing Value with "N0" and an empty swapFormat gets ShareOfRecords, swapFormat
        /// "N0" and NumberFormat "P1"; the next call gives Value, swapFormat "P1" and NumberFormat
        /// "N0".
        /// </summary>
        public void ExecuteSwapValuePercent()
        {
            foreach (GraphItemObj item in Items)
            {
                if (item.ValueStyle == GraphItemObj.ValueStyles.Value)
                {
                    item.ValueStyle = GraphItemObj.ValueStyles.ShareOfRecords;
                }
                else
                {
                    item.ValueStyle = GraphItemObj.ValueStyles.Value;
                }

                // The old NumberFormat must be stored before it is overwritten.
                string formatTemp = item.swapFormat;
                item.swapFormat = item.NumberFormat;

                // With no stored format, a default is chosen: "P1" for shares, then "Linear" or
                // "Area" for codes naming them but not Facings, else "N0". Linear is tested first,
                // so a code containing both words gets "Linear".
                if (string.IsNullOrEmpty(formatTemp))
                {
                    if (item.ValueStyle == GraphItemObj.ValueStyles.ShareOfRecords)
                    {
                        item.NumberFormat = "P1";
                    }
                    else if (item.Code.Contains("Linear") && !item.Code.Contains("Facings"))
                    {
                        item.NumberFormat = "Linear";
                    }
                    else if (item.Code.Contains("Area") && !item.Code.Contains("Facings"))
                    {
                        item.NumberFormat = "Area";
                    }
                    else
                    {
                        item.NumberFormat = "N0";
                    }
                }
                else
                {
                    item.NumberFormat = formatTemp;
                }
            }

            Refresh();
        }

        public void ExecuteSwapRowColumn()
        {
            // Copies the settings as they are before the swap, one setting per line, because "|"
            // becomes CRLF; escaped "<pipe>" text stays as it is.
            Clipboard.SetText(SettingsString().Replace("|", "\r\n"));
            // Switch all the items individually

            foreach (GraphItemObj item in Items)
            {
                // Only four pairings change: Column or StackedColumn on Y becomes the Row form on
                // X, and back. Any other type or axis pairing, such as Scatter, is left as it is.
                if (item.SeriesType == GraphItemObj.SeriesTypes.Column && item.Axis == GraphItemObj.AxisType.Y)
                {
                    item.SeriesType = GraphItemObj.SeriesTypes.Row;
                    item.Axis = GraphItemObj.AxisType.X;
                }
                else if (item.SeriesType == GraphItemObj.SeriesTypes.StackedColumn
                    && item.Axis == GraphItemObj.AxisType.Y)
                {
                    item.SeriesType = GraphItemObj.SeriesTypes.StackedRow;
                    item.Axis = GraphItemObj.AxisType.X;
                }
                else if (item.SeriesType == GraphItemObj.SeriesTypes.Row 
                    && item.Axis == GraphItemObj.AxisType.X)
                {
                    item.SeriesType = GraphItemObj.SeriesTypes.Column;
                    item.Axis = GraphItemObj.AxisType.Y;
                }
                else if (item.SeriesType == GraphItemObj.SeriesTypes.StackedRow 
                    && item.Axis == GraphItemObj.AxisType.X)
                {
                    item.SeriesType = GraphItemObj.SeriesTypes.StackedColumn;
                    item.Axis = GraphItemObj.AxisType.Y;
                }
            }

            // rows go to columns, columns to rows

            string xTitleTemp = XTitle;
            // Every X setting is copied into a local first, because the next block overwrites the
            // X fields with the Y values.
            float xTitleTextSizeTemp = XTitleTextSize;
            string xTitleTextColourTemp = XTitleTextColour;
            bool xBoldTitleTemp = XBoldTitle;
            float xLabelTextSizeTemp = XLabelTextSize;
            string xLabelTextColourTemp = XLabelTextColour;
            bool xBoldLabelTemp = XBoldLabel;
            string xTickColourTemp = XTickColour;
            float xTickSizeTemp = XTickSize;
            string xGridColourTemp = XGridColour;
            float xGridSizeTemp = XGridSize;
            string xAxisColourTemp = XAxisColour;
            float xAxisSizeTemp = XAxisSize;
            string xCrossAtTemp = XCrossAt;
            double? xMinTemp = xMin;
            double? xMaxTemp = xMax;
            double? xStepTemp = xStep;

            // Backing fields are assigned here instead of the properties; Refresh at the end of
            // the method redraws once.
            xTitle = YTitle;
            xTitleTextSize = YTitleTextSize;
            xTitleTextColour = YTitleTextColour;
            xBoldTitle = YBoldTitle;
            xLabelTextSize = YLabelTextSize;
            xLabelTextColour = YLabelTextColour;
            xBoldLabel = YBoldLabel;
            xTickColour = YTickColour;
            xTickSize = YTickSize;
            xGridColour = YGridColour;
            xGridSize = YGridSize;
            xAxisColour = YAxisColour;
            xAxisSize = YAxisSize;
            xCrossAt = YCrossAt;
            xMin = YMin;
            xStep = YStep;
            xMax = YMax;

            yTitle = xTitleTemp;
            yTitleTextSize = xTitleTextSizeTemp;
            yTitleTextColour = xTitleTextColourTemp;
            yBoldTitle = xBoldTitleTemp;
            yLabelTextSize = xLabelTextSizeTemp;
            yLabelTextColour = xLabelTextColourTemp;
            yBoldLabel = xBoldLabelTemp;
            yTickColour = xTickColourTemp;
            yTickSize = xTickSizeTemp;
            yGridColour = xGridColourTemp;
            yGridSize = xGridSizeTemp;
            yAxisColour = xAxisColourTemp;
            yAxisSize = xAxisSizeTemp;
            yCrossAt = xCrossAtTemp;
            yMin = xMinTemp;
            yStep = xStepTemp;
            yMax = xMaxTemp;

            // Reverses the sort direction after the swap. A bare "descending" or "ascending" is
            // left unchanged.
            if (!string.IsNullOrEmpty(sort) && !string.Equals("descending", sort, StringComparison.OrdinalIgnoreCase) && !string.Equals("ascending", sort, StringComparison.OrdinalIgnoreCase))
            {
                // " descending" is 11 characters, so "Product descending" becomes "Product
                // Ascending"; " ascending" is 10 characters for the reverse. Any other text, such
                // as "Sales", gets " Ascending" appended and becomes "Sales Ascending".
                if (sort.EndsWith(" descending", StringComparison.OrdinalIgnoreCase))
                {
                    sort = sort.Substring(0, sort.Length - 11) + " Ascending";
                }
                else if (sort.EndsWith(" ascending", StringComparison.OrdinalIgnoreCase))
                {
                    sort = sort.Substring(0, sort.Length - 10) + " Descending";
                }
                else
                {
                    sort += " Ascending";
                }
            }

            Refresh();
        }

        /// <summary>
        /// Trades the words Linear and Area in every item's header, code, number format and stored
        /// swap format, and in the graph's name, titles and sort. Matching is ordinal and
        /// case-sensitive. Linear is tested first, so a string holding both words only has Linear
        /// replaced: "Linear vs Area" becomes "Area vs Area".
        /// </summary>
        public void ExecuteSwapLinearArea()
        {
            foreach (GraphItemObj item in Items)
            {
                if (item.Header.Contains("Linear")) item.Header = item.Header.Replace("Linear", "Area");
                else if (item.Header.Contains("Area")) item.Header = item.Header.Replace("Area", "Linear");

                if (item.Code.Contains("Linear")) item.Code = item.Code.Replace("Linear", "Area");
                else if (item.Code.Contains("Area")) item.Code = item.Code.Replace("Area", "Linear");

                if (item.NumberFormat.Contains("Linear")) item.NumberFormat = item.NumberFormat.Replace("Linear", "Area");
                else if (item.NumberFormat.Contains("Area")) item.NumberFormat = item.NumberFormat.Replace("Area", "Linear");

                // swapFormat is empty until the first value/percent swap, so it is checked for
                // null or empty before searching it.
                if (!string.IsNullOrEmpty(item.swapFormat) && item.swapFormat.Contains("Linear")) item.swapFormat = item.swapFormat.Replace("Linear", "Area");
                else if (!string.IsNullOrEmpty(item.swapFormat) && item.swapFormat.Contains("Area")) item.swapFormat = item.swapFormat.Replace("Area", "Linear");
            }

            // Graph-level text is written to the backing fields; the single Refresh below redraws
            // the graph.
            if (Name.Contains("Linear")) name = Name.Replace("Linear", "Area");
            else if (Name.Contains("Area")) name = Name.Replace("Area", "Linear");

            if (Title.Contains("Linear")) title = Title.Replace("Linear", "Area");
            else if (Title.Contains("Area")) title = Title.Replace("Area", "Linear");

            if (XTitle.Contains("Linear")) xTitle = XTitle.Replace("Linear", "Area");
            else if (XTitle.Contains("Area")) xTitle = XTitle.Replace("Area", "Linear");

            if (YTitle.Contains("Linear")) yTitle = YTitle.Replace("Linear", "Area");
            else if (YTitle.Contains("Area")) yTitle = YTitle.Replace("Area", "Linear");

            if (Sort.Contains("Linear")) sort = Sort.Replace("Linear", "Area");
            else if (Sort.Contains("Area")) sort = Sort.Replace("Area", "Linear");

            Refresh();
        }

        /// <summary>
        /// Collects swap entries for each item bound to a series of the currently selected chart. A
        /// series counts when its Tag is that item. The result is empty when there is no shared app
        /// or selected graph.
        /// </summary>
        public List<Tuple<string, string>> GetSeriesSwapMenuItems()
        {
            List<Tuple<string, string>> retList = new List<Tuple<string, string>> { };
            if (MainWindow.SharedApp != null && MainWindow.SharedApp.SelectedGraph != null)
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    if (MainWindow.SharedApp.SelectedGraph.Series.Any(s =>
                    {
                        var graphItem = s.Tag as GraphItemObj;
                        return graphItem != null && graphItem == Items[i] ;
                    }))
                    {
                        // Passes the item's position in Items, which the index overload writes
                        // into its "Swap Item" commands.
                        retList.AddRange(GetSeriesSwapMenuItems(i));
                    }
                }                
            }
            return retList;
        }

        /// <summary>
        /// For the item at indx, offers a swap with each other item sharing its Group and
        /// AxisIndex. The command text carries both indexes from Items: with items 1 and 2 in one
        /// group on the same axis index, indx 1 yields "Swap Item 1 to 2". An index out of range
        /// returns an empty list.
        /// </summary>
        public List<Tuple<string, string>> GetSeriesSwapMenuItems(int indx)
        {
            List<Tuple<string, string>> retList = new List<Tuple<string, string>> { };

            if (indx >= 0 && indx < Items.Count)
            {
                GraphItemObj graphItem = Items[indx];

                string axis = graphItem.Axis.ToString() + " " + SpannerLanguage.Axis; // little hack to allow for German and Spanish

                // combine all swap to menu items into one list and add to retList

                List<GraphItemObj> swapTo = Items.Where(itm => itm != graphItem && itm.Group == graphItem.Group && itm.AxisIndex == graphItem.AxisIndex).ToList();
                for (int i = 0; i < swapTo.Count; i++)
                {
                    // The display text uses the localized headers joined by an arrow; the command
                    // part stays in English so callers can parse it.
                    retList.Add(new Tuple<string, string>
                    ($"{axis}: {SpannerLanguage.Swap} {MainWindow.SharedApp.LanguageSubstitution(graphItem.Header)} \u2192 {MainWindow.SharedApp.LanguageSubstitution(swapTo[i].Header)}",
                    "Swap Item " + indx.ToString() + " to " + Items.IndexOf(swapTo[i]).ToString()));
                }

                // Scatter and bubble charts also offer swaps for the X item of their group
                if ((graphItem.Axis == GraphItemObj.AxisType.Y && graphItem.SeriesType == GraphItemObj.SeriesTypes.Scatter)
                    || graphItem.SeriesType == GraphItemObj.SeriesTypes.Bubble)
                {
                    // The X item is the first item in the group whose Axis is X; with none, only
                    // the swaps above are offered.
                    GraphItemObj xItem = Items.FirstOrDefault(itm => itm.Group == graphItem.Group && itm.Axis == GraphItemObj.AxisType.X);
                    if (xItem != null)
                    {
                        int xIndex = Items.IndexOf(xItem);
                        List<GraphItemObj> xSwapTo = Items.Where(itm => itm != xItem && itm.Group == xItem.Group && itm.AxisIndex == xItem.AxisIndex).ToList();
                        for (int i = 0; i < xSwapTo.Count; i++)
                        {
                            retList.Add(new Tuple<string, string>
                            ($"X {SpannerLanguage.Axis}: {SpannerLanguage.Swap} {MainWindow.SharedApp.LanguageSubstitution(xItem.Header)} \u2192 {MainWindow.SharedApp.LanguageSubstitution(xSwapTo[i].Header)}",
                            "Swap Item " + xIndex.ToString() + " to " + Items.IndexOf(xSwapTo[i]).ToString()));
                        }
                    }
                }
            }
            return retList;
        }

        /// <summary>
        /// Builds the context menu for one series, in this order: an "Edit Series n" entry, its
        /// swap entries, then "Save Graph". Save Graph is added even when indx is out of range, so
        /// the list always has at least one entry.
        /// </summary>
        public List<Tuple<string, string>> GetSeriesMenuItems(int indx)
        {
            List<Tuple<string, string>> retList = new List<Tuple<string, string>> { };

            if (indx >= 0 && indx < Items.Count)
            {
                GraphItemObj graphItem = Items[indx];

                // Edit menu items
                retList.Add(new Tuple<string, string>
                ($"{SpannerLanguage.Edit} {SpannerLanguage.Series}: {MainWindow.SharedApp.LanguageSubstitution(graphItem.Header)}", "Edit Series " + indx.ToString()));

                // Swap menu items
                retList.AddRange(GetSeriesSwapMenuItems(indx));
            }

            // Save the graph at the end of the list, this is a common menu item for all series
            retList.Add(new Tuple<string, string>(SpannerLanguage.Save +  " "+ SpannerLanguage.Graph, "Save Graph"));

            return retList;
        }

        /// <summary>
        /// The chart panel menu; a null Edit label becomes an empty string instead of a null tuple
        /// item.
        /// </summary>
        public List<Tuple<string, string>> GetChartPanelMenuItems()
        {
            return new List<Tuple<string, string>>
            {
                new Tuple<string, string>(SpannerLanguage.Edit ?? "", "Edit Chart"),
                new Tuple<string, string>(SpannerLanguage.Save +  " "+ SpannerLanguage.Graph, "Save Graph")
            };
        }

        /// <summary>
        /// Same pair of entries as the chart panel, but the edit command is "Edit X".
        /// </summary>
        public List<Tuple<string, string>> GetXAxisMenuItems()
        {
            return new List<Tuple<string, string>>
            {
                new Tuple<string, string>(SpannerLanguage.Edit ?? "", "Edit X"),
                new Tuple<string, string>(SpannerLanguage.Save +  " "+ SpannerLanguage.Graph, "Save Graph")
            };

        }

        /// <summary>
        /// Same pair of entries with the command "Edit Y".
        /// </summary>
        public List<Tuple<string, string>> GetYAxisMenuItems()
        {
            return new List<Tuple<string, string>>
            {
                new Tuple<string, string>(SpannerLanguage.Edit ?? "", "Edit Y"),
                new Tuple<string, string>(SpannerLanguage.Save +  " "+ SpannerLanguage.Graph, "Save Graph")
            };
        }

        /// <summary>
        /// The secondary Y axis has no menu entries, so callers get an empty list.
        /// </summary>
        public List<Tuple<string, string>> GetY2AxisMenuItems()
        {
            return new List<Tuple<string, string>>
            {

            };
        }

        /// <summary>
        /// The title menu reuses the chart panel's "Edit Chart" command.
        /// </summary>
        public List<Tuple<string, string>> GetTitleMenuItems()
        {
            return new List<Tuple<string, string>>
            {
                new Tuple<string, string>(SpannerLanguage.Edit ?? "", "Edit Chart"),
                new Tuple<string, string>(SpannerLanguage.Save +  " "+ SpannerLanguage.Graph, "Save Graph")
            };

        }

        /// <summary>
        /// Writes graph-level settings as Key=Value entries, then one entry per item, joined with
        /// "|". Free text (name, titles, sort, display criteria) has "|" replaced by "&lt;pipe&gt;"
        /// so it cannot split the record. Sizes and flags use the invariant culture, so 12.5 is
        /// written with a dot in any locale.
        /// </summary>
        public string SettingsString()
        {
            List<string> output = new List<string>
            {
                "Name=" + Name.Replace("|", "<pipe>"),
                "LegendPositionIndex=" + LegendPositionIndex.ToString(),

                "DataType=" + DataType,

                "Title=" + Title.Replace("|", "<pipe>"),
                "TitleTextSize=" + TitleTextSize.ToString(CultureInfo.InvariantCulture),
                "TitleTextColour=" + TitleTextColour,
                "BoldTitle=" + boldTitle.ToString(CultureInfo.InvariantCulture),

                "XTitle=" + XTitle.Replace("|", "<pipe>"),
                "XTitleTextSize=" + XTitleTextSize.ToString(CultureInfo.InvariantCulture),
                "XTitleTextColour=" + XTitleTextColour,
                "XBoldTitle=" + xBoldTitle.ToString(CultureInfo.InvariantCulture),
                "XLabelTextSize=" + XLabelTextSize.ToString(CultureInfo.InvariantCulture),
                "XLabelTextColour=" + XLabelTextColour,
                "XBoldLabel=" + xBoldLabel.ToString(CultureInfo.InvariantCulture),
                "XTickColour=" + XTickColour,
                "XTickSize=" + xTickSize.ToString(CultureInfo.InvariantCulture),
                "XGridColour=" + XGridColour,
                "XGridSize=" + xGridSize.ToString(CultureInfo.InvariantCulture),
                "XAxisColour=" + XAxisColour,
                "XAxisSize=" + xAxisSize.ToString(CultureInfo.InvariantCulture),
                "XCrossAt=" + XCrossAt,
                "XMinSetting=" + XMinSetting,
                "XStepSetting=" + XStepSetting,
                "XMaxSetting=" + XMaxSetting,

                "YTitle=" + YTitle.Replace("|", "<pipe>"),
                "YTitleTextSize=" + YTitleTextSize.ToString(CultureInfo.InvariantCulture),
                "YTitleTextColour=" + YTitleTextColour,
                "YBoldTitle=" + yBoldTitle.ToString(CultureInfo.InvariantCulture),
                "YLabelTextSize=" + YLabelTextSize.ToString(CultureInfo.InvariantCulture),
                "YLabelTextColour=" + YLabelTextColour,
                "YBoldLabel=" + yBoldLabel.ToString(CultureInfo.InvariantCulture),
                "YTickColour=" + YTickColour,
                "YTickSize=" + yTickSize.ToString(CultureInfo.InvariantCulture),
                "YGridColour=" + YGridColour,
                "YGridSize=" + yGridSize.ToString(CultureInfo.InvariantCulture),
                "YAxisColour=" + YAxisColour,
                "YAxisSize=" + yAxisSize.ToString(CultureInfo.InvariantCulture),
                "YCrossAt=" + YCrossAt,
                "YMinSetting=" + YMinSetting,
                "YStepSetting=" + YStepSetting,
                "YMaxSetting=" + YMaxSetting,

                "Sort=" + Sort.Replace("|", "<pipe>"),
                "Filters=" + Filters,
                "Buttons=" + Buttons,
                "DisplayCriteria=" + DisplayCriteria.Replace("|", "<pipe>"),

                "PanelColour=" + PanelColour.ToString(),
                "PanelOutlineColour=" + PanelOutlineColour.ToString(),
                "PanelOutlineThickness=" + panelOutlineThickness.ToString(CultureInfo.InvariantCulture)
            };

            // Item entries follow all graph settings, in the order of Items.
            foreach (GraphItemObj item in Items)
            {
                output.Add(item.SettingsString());
            }

            return string.Join("|", output);
        }

        /// <summary>
        /// Chooses a label by the object's runtime type; a position uses its product's name. A null
        /// or any other type gives an empty string.
        /// </summary>
        public string DefaultDescription(object obj)
        {
            if (obj is ProductObj) return ((ProductObj)obj).Name;
            else if (obj is PositionObj) return ((PositionObj)obj).Product.Name;
            else if (obj is PlanogramObj) return ((PlanogramObj)obj).Name;
            else if (obj is BayObj) return ((BayObj)obj).ShortDescription;
            else if (obj is FittingObj) return ((FittingObj)obj).ShortDescription;
            else if (obj is PointOfSaleObj) return ((PointOfSaleObj)obj).ShortDescription;
            else return string.Empty;
        }

        /// <summary>
        /// Redraws against the selected document through the overload that takes a DocumentObj, and
        /// does nothing when no document is selected. Exceptions are passed to ProcessError. When
        /// SharedApp is null, the property access throws, and the catch then has nowhere to report
        /// it, so the error is dropped.
        /// </summary>
        public void Refresh()
        {
            try
            {
                if (MainWindow.SharedApp.SelectedDocument != null)
                {
                    Refresh(MainWindow.SharedApp.SelectedDocument);
                }
            }
            catch (Exception ex)
            {
                if (MainWindow.SharedApp != null)
                {
                    MainWindow.SharedApp.ProcessError(ex);
                }
            }
        }

        /// <summary>
        /// Returns the document's products narrowed by filters named in Filters, each matched
        /// case-insensitively with or without its space. Every Where is deferred, so filters are
        /// applied in sequence and evaluated only when the caller enumerates the result.
        /// </summary>
        public IEnumerable<object> ProductRecords(DocumentObj document)
        {
            IEnumerable<object> productList = document.Products.AsEnumerable();

            if (Filters.Contains("product filter", StringComparison.OrdinalIgnoreCase) || Filters.Contains("productfilter", StringComparison.OrdinalIgnoreCase))
            {
                if (document.ProductFilter.Count > 0)
                {
                    if (document.ProductFilter.Any(pf => pf.Selections.Count > 0))
                    {
                        // Each filter with selections adds its own Where, so several filters
                        // combine as AND. InOut true keeps products whose classification at
                        // ClassificationIndex is one of the selections; false removes them.
                        for (int i = 0; i < document.ProductFilter.Count; i++)
                        {
                            int ii = i;
                            // filter is declared inside the loop, so each deferred lambda keeps
                            // its own filter rather than the last one.
                            SelectionObj filter = document.ProductFilter[ii];
                            if (filter.Selections.Count > 0)
                            {
                                if (document.ProductFilter[ii].InOut)
                                {
                                    productList = ((IEnumerable<ProductObj>)productList).Where(pr => filter.Selections.Contains(pr.Classifications[filter.ClassificationIndex]));
                                }
                                else
                                {
                                    productList = ((IEnumerable<ProductObj>)productList).Where(pr => !filter.Selections.Contains(pr.Classifications[filter.ClassificationIndex]));
                                }
                            }
                        }
                    }
                }
            }

            if (Filters.Contains("planogram filter", StringComparison.OrdinalIgnoreCase) || Filters.Contains("planogramfilter", StringComparison.OrdinalIgnoreCase))
            {
                if (document.PlanogramFilter.Count > 0)
                {
                    if (document.PlanogramFilter.Any(pf => pf.Selections.Count > 0))
                    {
                        // The filtered plans are computed once, at this call, and a product passes
                        // when any of its positions lies on one of them.
                        List<PlanogramObj> filteredPlans = document.FilteredPlans();
                        productList = ((IEnumerable<ProductObj>)productList).Where(pr => pr.Positions.Any(psn => filteredPlans.Contains(psn.Planogram)));
                    }
                }
            }

            if (Filters.Contains("selected planogram", StringComparison.OrdinalIgnoreCase) || Filters.Contains("selectedplanogram", StringComparison.OrdinalIgnoreCase))
            {
                document.FilteredPlans();
                // Keeps only products whose OnSelectedPlanogram flag is set when the result is
                // enumerated.
                productList = ((IEnumerable<ProductObj>)productList).Where(pr => pr.OnSelectedPlanogram);
            }

            return productList;
        }

    }
}
