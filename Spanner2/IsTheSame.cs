using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Spanner2 {
  /// <summary>
  /// Determines if all the objects are equal to the first one.
  /// </summary>
  public class IsTheSame : IMultiValueConverter {
    /// <summary>
    /// Converts multiple values into one.
    /// </summary>
    /// <param name="values"></param>
    /// <param name="targetType"></param>
    /// <param name="parameter"></param>
    /// <param name="culture"></param>
    /// <returns></returns>
    object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
      //
      //  Check if we have provided a single parameter
      //
      if (0 == values.Length) {
        // No values is false and a single value is always true.
        return false;
      } else if (1 == values.Length) { 
        return true;
      }
      //
      //  Check if the items are strings
      //
      else if (values[0] is string) {
        foreach (var v in values) {
          // A string first value needs every value to be a string with equal text; ordinal
          // comparison, culture ignored.
          if (!(v is string) || (string)v != (string)values[0]) {
            return false;
          }
        }
        return true;
      }
      //
      //  See if the items are null, which counts as equal
      //
      else if (values[0] == null) {
        return values.All(v => v == null);
      }
      //
      //  Check if the type is the same across all of the entries.
      //
      else {
        // Values must share the exact runtime type, so int 5 and long 5 differ even though they
        // look equal.
        Type typ0 = values[0].GetType();
        if (values.Any(v => v == null || v.GetType() != typ0)) {
          return false;
        }
      }
      //
      //  Check that the rest of the values are the same
      //
      for (int i = 1; i < values.Length; i++) {
        // From here every value is non-null and of the first value's type, so Equals decides.
        if (!values[0].Equals(values[i])) {
          return false;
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
    /// <exception cref="NotImplementedException"></exception>
    object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
      throw new NotImplementedException();
    }
  }
}
