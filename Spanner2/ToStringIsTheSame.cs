using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Spanner2 {
  /// <summary>
  /// Determines if all the objects have the same ToString value
  /// </summary>
  public class ToStringIsTheSame : IMultiValueConverter {
    /// <summary>
    /// Converts values into a single boolean.
    /// </summary>
    /// <param name="values"></param>
    /// <param name="targetType"></param>
    /// <param name="parameter"></param>
    /// <param name="culture"></param>
    /// <returns></returns>
    object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
      // No values counts as not the same, while a single value counts as the same.
      if (values.Length == 0) {
        return false;
      } else if (values.Length > 1) {
        //
        //  All null values are equal
        //
        if (values.All(v => v == null)) {
          // All nulls count as matching; a mix of null and non-null never does.
          return true;
        } else if (values.Any(v => v == null)) {
          return false;
        } else {
          //
          //  Check that the string value is the same
          //
          string? v0AsString = values[0].ToString();
          // Compares ToString text, so different types with the same text, such as int 5 and
          // string "5", are treated as the same.
          return values.All(v => v.ToString() == v0AsString);
        }
      }
      return true;
    }

    /// <summary>
    /// Throws a not implemented exception.
    /// </summary>
    /// <param name="value"></param>
    /// <param name="targetType"></param>
    /// <param name="parameter"></param>
    /// <param name="culture"></param>
    /// <returns></returns>
    /// <exception cref="System.NotImplementedException"></exception>
    object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
      throw new NotImplementedException();
    }
  }
}
