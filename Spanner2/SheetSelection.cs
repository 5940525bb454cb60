/*
 * Converts between two string lists and a selection index from 0 to 2, and back again. Convert
 * gives 2 when the first list has entries, 1 when only the second does, and 0 otherwise.
 * ConvertBack builds two lists that hold one localized label in the list that index needs, so
 * converting the result again gives the same index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Data;
using static System.Net.Mime.MediaTypeNames;



namespace Spanner2
{
    public class SheetSelection : IMultiValueConverter
    {
        object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length == 2 && values[0] is List<string> && values[1] is List<string>)
            {

                if (((List<string>)values[0]).Count > 0) return 2;  // 2 names or one name
                if (((List<string>)values[1]).Count > 0) return 1;  // no names but a blank name
                return 0;   // no names no blank names
            }
            return 0; 

        }

        object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is int) // match is the index
            {
                int intIn = (int)value;
                // Both slots start as separate empty lists, so an index of 0 or any other value
                // returns two empty lists.
                List<string>[] lsVal = Enumerable.Range(0, 2).Select(fn => new List<string>()).ToArray();
                if (intIn == 2) // two names
                    lsVal[0] = new List<string>() { SpannerLanguage.Ignore + " " + SpannerLanguage.Sheet + " " + SpannerLanguage.Name };
                else if (intIn == 1)
                    lsVal[1] = new List<string>() { SpannerLanguage.Sheet + " " + SpannerLanguage.Name };

                return lsVal;
            }
            // A value that is not an int gives the same pair of empty lists as index 0.
            return Enumerable.Range(0, 2).Select(fn => new List<string>()).ToArray();
        }
    }
}
