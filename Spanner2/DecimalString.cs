using System;
using System.Globalization;
using System.Windows.Data;

namespace Spanner2
{
    /// <summary>
    /// Shows a number in a text box as a decimal (one place unless the parameter gives a format,
    /// e.g. "0.00"), and reads the typed text back as a number. Text that is not a number leaves
    /// the source unchanged.
    /// </summary>
    public class DecimalString : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string format = parameter as string ?? "0.0";
            return value switch
            {
                double d => d.ToString(format, culture),
                float f => f.ToString(format, culture),
                decimal m => m.ToString(format, culture),
                int i => i.ToString(culture),
                long l => l.ToString(culture),
                _ => value?.ToString() ?? string.Empty
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string text && double.TryParse(text, NumberStyles.Float, culture, out double number))
            {
                Type target = Nullable.GetUnderlyingType(targetType) ?? targetType;
                if (target == typeof(int)) return (int)Math.Round(number);
                if (target == typeof(long)) return (long)Math.Round(number);
                if (target == typeof(float)) return (float)number;
                if (target == typeof(decimal)) return (decimal)number;
                return number;
            }
            return Binding.DoNothing;
        }
    }
}
