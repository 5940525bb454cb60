using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace Spanner2
{
    /// <summary>
    /// Takes a list of strings and a string. With no string (null) it is true when the list's
    /// first entry is set; with a string it is true when the first entry is that string.
    /// </summary>
    public class ListCountStringConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length > 0 && values[0] is IList<string> list && list.Count > 0)
            {
                string match = values.Length > 1 ? values[1] as string : null;
                return match == null ? !string.IsNullOrEmpty(list[0]) : list[0] == match;
            }
            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
