/*
 * Narrows the graph's aggregated data list to the entries whose named property compares true
 * against a number. The text value is parsed first, and the operator is checked against a fixed
 * set. A temporary GraphItemObj then reads each entry's property value from the tuple's Item2. The
 * data field is replaced by a new list of matching entries, kept in their original order. Input
 * that cannot be parsed, an unknown operator or an empty list leaves data untouched, and nothing
 * is reported.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Drawing;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Win32;

using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using Pen = System.Windows.Media.Pen;
using Stretch = System.Windows.Media.Stretch;

namespace Spanner2
{
    public partial class GraphDefinitionObj : INotifyPropertyChanged
    {
        #region Data Refinement

        /// <summary>
        /// Filters the aggregated data set based on a comparison defined by the properties name, a filter list item and a criteria.
        /// </summary>
        public void RefineData(string propertyname, string criteria, string valueAsString)
        {
            // Parsing uses the invariant culture with NumberStyles.Any, so "1,000" becomes 1000
            // and "2.5" becomes 2.5 whatever the machine locale is.
            if (double.TryParse(valueAsString, NumberStyles.Any, CultureInfo.InvariantCulture, out double value) == true)
            {
                // Any operator outside these eight spellings makes the call do nothing, so an
                // unrecognised operator goes unnoticed.
                if (criteria == "=" || criteria == "==" || criteria == ">" || criteria == "<" || criteria == "<=" || criteria == ">=" || criteria == "<>" || criteria == "!=")
                {
                    // With no data there is nothing to filter, so the reader item is never built.
                    if (data.Count > 0)
                    {
                        // The item exists only to read the property named by propertyname, and its
                        // source is resolved once before any value is read.
                        GraphItemObj testItem = new(this) { Code = propertyname };
                        testItem.ResolveSource();

                        switch (criteria)
                        {
                            case "==":
                            case "=":
                                // Each entry is paired with its value, kept when the two are
                                // equal, then unwrapped. If value is 3, only entries reading
                                // exactly 3 remain.
                                data = data.Select(d => new { d, value = testItem.GetValue(d.Item2, null) }).Where(fn => fn.value == value).Select(fn => fn.d).ToList();
                                break;
                            case "<":
                                data = data.Select(d => new { d, value = testItem.GetValue(d.Item2, null) }).Where(fn => fn.value < value).Select(fn => fn.d).ToList();
                                break;
                            case "<=":
                                data = data.Select(d => new { d, value = testItem.GetValue(d.Item2, null) }).Where(fn => fn.value <= value).Select(fn => fn.d).ToList();
                                break;
                            case ">":
                                data = data.Select(d => new { d, value = testItem.GetValue(d.Item2, null) }).Where(fn => fn.value > value).Select(fn => fn.d).ToList();
                                break;
                            case ">=":
                                data = data.Select(d => new { d, value = testItem.GetValue(d.Item2, null) }).Where(fn => fn.value >= value).Select(fn => fn.d).ToList();
                                break;
                            case "<>":
                            case "!=":
                                // The "<>" and "!=" spellings both drop the entries whose value
                                // equals the parsed number.
                                data = data.Select(d => new { d, value = testItem.GetValue(d.Item2, null) })
                                        .Where(fn => fn.value != value).Select(fn => fn.d).ToList();
                                break;
                        }
                    }
                }
            }
        }

        #endregion
    }





}
