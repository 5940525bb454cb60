using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Spanner2 {
  /// <summary>
  /// Displays product codes on the fitting designer window combined at the top.
  /// </summary>
  public class ProductMatrixDisplayCodes : IValueConverter {
    /// <summary>
    /// Display all codes with spaces between
    /// </summary>
    /// <param name="value"></param>
    /// <param name="targetType"></param>
    /// <param name="parameter"></param>
    /// <param name="culture"></param>
    /// <returns></returns>
    object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture) {
      if (value is ObservableCollection<StringStringObj>) {
        // Only String1 of each pair is shown; String2 is dropped, so a round trip through
        // ConvertBack loses it.
        return string.Join(" ", ((ObservableCollection<StringStringObj>)value).Select(ss => ss.String1));
      }
      return string.Empty;
    }

    /// <summary>
    /// Splits a space separated string back into a collection of codes.
    /// </summary>
    /// <param name="value"></param>
    /// <param name="targetType"></param>
    /// <param name="parameter"></param>
    /// <param name="culture"></param>
    /// <returns></returns>
    object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
      if (value is string) {
        // Splits on single spaces, so repeated spaces make empty codes, and each new pair gets an
        // empty String2.
        return new ObservableCollection<StringStringObj>((((string)value).Split(" ")).Select(s => new StringStringObj(s, string.Empty)).ToList());
      }
      // Non-string input returns null despite the non-nullable signature.
      return null!;
    }
  }
}
