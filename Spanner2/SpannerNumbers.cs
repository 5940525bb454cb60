using System.Globalization;

namespace Spanner2
{
    /// <summary>Number formatting for graph labels and tooltips.</summary>
    public static class SpannerNumbers
    {
        /// <summary>
        /// Formats a value with a custom format such as "0.## - " (literal text around the
        /// number is kept). A share of records is shown as a percentage. A value that is not a
        /// number gives emptyText.
        /// </summary>
        public static string FormattedString(GraphItemObj.ValueStyles style, double value, string format, string emptyText)
        {
            if (!double.IsFinite(value))
            {
                return emptyText;
            }
            if (style == GraphItemObj.ValueStyles.ShareOfRecords)
            {
                format = format.Replace("0.##", "0.#%");
            }
            return value.ToString(format, CultureInfo.CurrentCulture);
        }
    }
}
