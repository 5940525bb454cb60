using System;
using System.Globalization;
using System.Windows.Data;

namespace Spanner2
{
    /// <summary>
    /// Shows a value held in hundredths (a long, e.g. an angle of 90 degrees held as 9000) as the
    /// number it stands for. The boxes that use it bind one way: their lost-focus code stores the value.
    /// </summary>
    public class Hundredths : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is long l ? (l / 100m).ToString(CultureInfo.CurrentCulture) : value?.ToString() ?? string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
