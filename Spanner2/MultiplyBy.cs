/*
 * Scales a bound number by the converter parameter. Convert accepts a double or int value and a
 * double, int or numeric string parameter. The result's type follows the operands: int times int
 * stays an int, while any double operand or parsed string gives a double.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Spanner2 {
  /// <summary>
  /// Multiplies a number by a value.
  /// </summary>
  public class MultiplyBy : IValueConverter {
    /// <summary>
    /// Multiply value by parameter.
    /// </summary>
    /// <param name="value"></param>
    /// <param name="targetType"></param>
    /// <param name="parameter"></param>
    /// <param name="culture"></param>
    /// <returns></returns>
    object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture) {
      //
      //  Check if the value is a double
      //
      if (value is double) {
        double valueAsDouble = (double)value;
        if (parameter is double) {
          double parameterAsDouble = (double)parameter;
          return valueAsDouble * parameterAsDouble;
        } else if (parameter is int) {
          int parameterAsInt = (int)parameter;
          return valueAsDouble * parameterAsInt;
        } else {
          string? parameterAsString;
          if (parameter == null) {
            parameterAsString = null;
          } else {
            parameterAsString = parameter as string;
          }
          double parameterAsDouble;
          // Strings parse with the invariant culture, so "1.5" means one and a half under any UI
          // culture; value 2.0 with "1.5" gives 3.0.
          if (parameterAsString != null && double.TryParse(parameterAsString, NumberStyles.Any, CultureInfo.InvariantCulture, out parameterAsDouble)) {
            return parameterAsDouble * valueAsDouble;
          } else {
            // A missing, non-numeric or other-typed parameter, such as a float, leaves the value
            // unchanged rather than failing.
            return valueAsDouble;
          }
        }
      } else if (value is int) {
        int valueAsInt = (int)value;
        if (parameter is double) {
          double parameterAsDouble = (double)parameter;
          return valueAsInt * parameterAsDouble;
        } else if (parameter is int) {
          int parameterAsInt = (int)parameter;
          // Only this path keeps an int; value 3 with parameter "2" instead reaches the string
          // branch and yields 6.0 as a double.
          return valueAsInt * parameterAsInt;
        } else {
          string? parameterAsString;
          if (parameter == null) {
            parameterAsString = null;
          } else {
            parameterAsString = parameter as string;
          }
          double parameterAsDouble;
          if (parameterAsString != null && double.TryParse(parameterAsString, NumberStyles.Any, CultureInfo.InvariantCulture, out parameterAsDouble)) {
            return parameterAsDouble * valueAsInt;
          } else {
            return valueAsInt;
          }
        }
      }
      // Values that are neither double nor int, including null, become 0.0.
      return 0.0;
    }

    /// <summary>
    /// Throws a not implemented exception.
    /// </summary>
    /// <param name="value"></param>
    /// <param name="targetType"></param>
    /// <param name="parameter"></param>
    /// <param name="culture"></param>
    /// <returns></returns>
    object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
      // No inverse is provided, so a binding that writes back through this converter throws.
      throw new NotImplementedException();
    }
  }
}
