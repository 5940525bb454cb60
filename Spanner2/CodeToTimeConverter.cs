using System;
using System.Globalization;
using System.Windows.Data;

namespace Spanner2 {
  /// <summary>
  /// Takes a panel's code and turns it into a time description.
  /// </summary>
  public class CodeToTimeConverter : IValueConverter {
    /// <summary>
    /// Turns a Time code to a time string.
    /// </summary>
    /// <param name="value"></param>
    /// <param name="targetType"></param>
    /// <param name="parameter"></param>
    /// <param name="culture"></param>
    /// <returns></returns>
    object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture) {
      //
      //  Turn the time code into a time string
      //
      if (value is string && MainWindow.SharedApp.SelectedDocument != null) {
        // Codes "1YA"/"1TY" take their week count from Time1 and "2YA"/"2TY" from Time2, so "1YA"
        // with Time1 of 13 reads as 13 plus the Weeks text and the year-ago text.
        switch ((string)value) {
          case "1YA":
            return MainWindow.SharedApp.SelectedDocument.Time1.ToString() + SpannerLanguage.Weeks + " " + SpannerLanguage.Year_Ago;
          case "1TY":
            return MainWindow.SharedApp.SelectedDocument.Time1.ToString() + SpannerLanguage.Weeks + " " + SpannerLanguage.Latest + " " + SpannerLanguage.Year;
          case "2YA":
            return MainWindow.SharedApp.SelectedDocument.Time2.ToString() + SpannerLanguage.Weeks + " " + SpannerLanguage.Year_Ago;
          case "2TY":
            return MainWindow.SharedApp.SelectedDocument.Time2.ToString() + SpannerLanguage.Weeks + " " + SpannerLanguage.Latest + " " + SpannerLanguage.Year;
          // Any other code is shown unchanged rather than blanked, so unknown codes stay visible.
          default:
            return (string)value;
        }
      }
      // A non-string value, or no selected document, gives an empty label instead of throwing.
      return string.Empty;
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
      throw new NotImplementedException();
    }
  }
}
