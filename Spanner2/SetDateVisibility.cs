/*
 * Multi-value converter that returns Hidden when it gets exactly three strings and the first two
 * are equal. Any other input, including a null or a non-string value, returns Visible. Converting
 * back always throws.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Data;

namespace Spanner2
{
    public class SetDateVisibility : IMultiValueConverter
    {
        object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 3)
                if (values.All(v=> v != null && v is string))
                {
                    var strings = values.OfType<string>().ToList();
                    // For ("A","A","B") this returns Hidden, and for ("A","B","A") Visible,
                    // because the third value is never compared.
                    if (strings.Count == 3 && strings[0] == strings[1]) // 0 -- 1 -- 2 general--top--bottom
                        return Visibility.Hidden; // Same as default
                }
            return Visibility.Visible;
        }

        object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
