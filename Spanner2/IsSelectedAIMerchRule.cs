/*
 * Picks a background brush for context-menu items bound through a two-value multi-binding. It
 * returns Gold when the item's StringStringObj data context matches the shared app's selected AI
 * merchandising rule on both strings, and Gainsboro otherwise.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Spanner2
{
    public class IsSelectedAIMerchRule : IMultiValueConverter
    {
        object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length == 2)
            {
                if (values[0] is MenuItem) // context menu
                {
                    // The second value is only type-checked, and the comparison uses the first
                    // item's DataContext against the rule at the shared app's selected index.
                    if (values[1] is MenuItem && MainWindow.SharedApp != null)
                    {
                        int selIndex = MainWindow.SharedApp.SelectedAIRuleIndex;
                        var currSelectedAIRule = MainWindow.SharedApp.AIMerchandisingRules[selIndex];

                        var objectMenuItem = ((MenuItem)values[0]).DataContext as StringStringObj;
                        if (objectMenuItem != null)
                        {
                            if (currSelectedAIRule.String1 == objectMenuItem.String1 && currSelectedAIRule.String2 == objectMenuItem.String2)
                                return Brushes.Gold;
                            return Brushes.Gainsboro;
                        }
                    }
                }
            }
            // A wrong value count, non-MenuItem values, no shared app or any other data context
            // type all fall through to this default.
            return Brushes.Gainsboro;

        }

        object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // The binding is one-way, so converting a brush back is refused.
            throw new NotSupportedException();
        }
    }
}
