using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Spanner2 {
  /// <summary>
  /// Determines if to display the forward or backward Chest Position buttons.
  /// </summary>
  public class DisplayChestPositionForwardBackward : IMultiValueConverter {
    /// <summary>
    /// Shows the forward and backward toggles.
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
      if (values.Length == 5) {
        // Expected order: mode, column, chest position, fitting, direction; wrong types at any
        // slot fall through to Hidden.
        string? modeVariableAsString;
        if (values[0] is string) {
          modeVariableAsString = (string)values[0];
        } else {
          modeVariableAsString = null;
        }
        int chestPosition;
        if (values[1] is int) {
          int columnX = (int)values[1];
          if (values[2] is int) {
            chestPosition = (int)values[2];
            if (values[3] is FittingObj) {
              FittingObj? fittingObj = (FittingObj)values[3];
              string? positionDirection;
              if (values[4] is string) {
                positionDirection = (string)values[4];
                // Buttons only show in "Manual" mode.
                if (!string.IsNullOrEmpty(modeVariableAsString) && modeVariableAsString == "Manual") {
                  //
                  //  Check that there are multiple items in the current selection column
                  //
                  if (fittingObj!.Positions.Where(psn => psn.RowX == columnX).Count() >= 2) {
                    //
                    //  Locate if the position is not at the maximum or minimum
                    //
                    if (!string.IsNullOrEmpty(positionDirection) && positionDirection == "Back") {
                      // "Back" shows while a position further back (larger RowY) exists in this
                      // column; e.g. RowY values 0,1,2 with position 2 hide it.
                      if (fittingObj!.Positions.Where(psn => psn.RowX == columnX).Max(psn => psn.RowY) > chestPosition) {
                        return Visibility.Visible;
                      } else {
                        return Visibility.Hidden;
                      }
                    } else {
                      // Any direction other than "Back" counts as forward, shown while the
                      // position is above 0, which this check assumes is the lowest RowY.
                      if (chestPosition > 0) {
                        return Visibility.Visible;
                      } else {
                        return Visibility.Hidden;
                      }
                    }
                  } else {
                    return Visibility.Hidden;
                  }
                } else {
                  return Visibility.Hidden;
                }
              }
            }
          }
        }
      }
      // Hidden keeps layout space, so the buttons do not move other controls when toggled.
      return Visibility.Hidden;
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
