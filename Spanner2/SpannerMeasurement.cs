using System;
using System.Globalization;
using System.Windows.Data;

namespace Spanner2
{
    /// <summary>
    /// Shows a size held in Spanner units (a long) in the user's unit, and reads the typed text back
    /// as Spanner units, both through AppObj's own conversions.
    /// </summary>
    public class SpannerMeasurement : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is long l ? MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement(l) : value?.ToString() ?? string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is string text ? MainWindow.SharedApp.PhysicalMeasurementToSpannerMeasurement(text) : Binding.DoNothing;
        }
    }
}
