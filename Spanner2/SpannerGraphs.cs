namespace Spanner2
{
    /// <summary>Captions for graph tooltips.</summary>
    public static class SpannerGraphs
    {
        /// <summary>
        /// The unit of an item's values: the measurement unit for a "linear" number format, its
        /// square for "area", and nothing otherwise.
        /// </summary>
        public static string GetUnitsCaption(GraphItemObj item)
        {
            if (item == null || MainWindow.SharedApp == null)
            {
                return string.Empty;
            }
            string unit = MainWindow.SharedApp.measurementSystem switch
            {
                "mm" => "mm",
                "cm" or "mcm" => "cm",
                _ => "in",
            };
            if (string.Equals(item.NumberFormat, "linear", System.StringComparison.OrdinalIgnoreCase))
            {
                return unit;
            }
            if (string.Equals(item.NumberFormat, "area", System.StringComparison.OrdinalIgnoreCase))
            {
                return unit + "²";
            }
            return string.Empty;
        }

        /// <summary>
        /// A bubble's size value: the value in the given format (for example "0.## (") followed
        /// by the item's heading, its unit and the closing text.
        /// </summary>
        public static string FormattedZValue(GraphItemObj item, double value, string format, string closing)
        {
            if (item == null)
            {
                return string.Empty;
            }
            string header = MainWindow.SharedApp == null ? item.Header : MainWindow.SharedApp.LanguageSubstitution(item.Header);
            string units = GetUnitsCaption(item);
            return SpannerNumbers.FormattedString(item.ValueStyle, value, format, string.Empty) + header + (units.Length > 0 ? " " + units : string.Empty) + closing;
        }
    }
}
