using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Spanner2 {
  /// <summary>
  /// Determines where to display the selected sort icon on the Sales line.
  /// </summary>
  public class SalesSortIconVisibility : IMultiValueConverter {
    /// <summary>
    /// Show icon on the selected TextBox.
    /// </summary>
    /// <param name="values"></param>
    /// <param name="targetType"></param>
    /// <param name="parameter"></param>
    /// <param name="culture"></param>
    /// <returns></returns>
    object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
      //
      //  Check the parameters
      //
      if (values.Length == 4 && values[0] is DocumentObj && values[1] is int && values[2] is Tuple<int,NumberFormatObj,double,string,ProductNavigatorSalesDataObj> && values[3] is string) {
        // The sort column is signed: 2 or more means descending on entry column-2, -2 or less
        // means ascending on entry -column-2; -1 to 1 match no entry.
        int columnToDisplay = (int)values[1];
        DocumentObj selectedDocument = (DocumentObj)values[0];
        Tuple<int,NumberFormatObj,double,string,ProductNavigatorSalesDataObj> salesDataObj = (Tuple<int,NumberFormatObj,double,string,ProductNavigatorSalesDataObj>)values[2];
        // Any sort text other than "Descending" is treated as ascending.
        if ((string)values[3] is "Descending") {
          if (columnToDisplay >= 2) {
            columnToDisplay -= 2;
            // Reference equality, not Equals, so only the very tuple instance held in
            // NavigatorSalesData shows the icon; an equal copy stays hidden.
            if (columnToDisplay < selectedDocument.NavigatorSalesData.Count && (object)selectedDocument.NavigatorSalesData[columnToDisplay] == (object)salesDataObj) {
              return Visibility.Visible;
            } else {
              return Visibility.Hidden;
            }
          } else {
            return Visibility.Hidden;
          }
        } else {
          // Example: column -3 becomes 3, then index 1.
          if (columnToDisplay <= -2) {
            columnToDisplay *= -1;
            columnToDisplay -= 2;
            if (columnToDisplay < selectedDocument.NavigatorSalesData.Count && (object)selectedDocument.NavigatorSalesData[columnToDisplay] == (object)salesDataObj) {
              return Visibility.Visible;
            } else {
              return Visibility.Hidden;
            }
          } else {
            return Visibility.Hidden;
          }
        }
      } else {
        // Hidden rather than Collapsed keeps the icon's space reserved so the line does not shift.
        return Visibility.Hidden;
      }
    }

    /// <summary>
    /// Throws a not implemented exception.
    /// </summary>
    /// <param name="value"></param>
    /// <param name="targetType"></param>
    /// <param name="parameter"></param>
    /// <param name="culture"></param>
    /// <returns></returns>
    object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
      throw new NotImplementedException();
    }
  }
}
