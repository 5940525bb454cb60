/*
 * WPF converters for the sales data window: they turn match codes into combo indices and back,
 * test whether a tagged match is the one being edited, pick which dropdown list a combobox shows,
 * label what an outlet row will do, and format one imported sales value with its matched measure's
 * number format. Each converter keeps no fields and reads its inputs by position from the
 * binding's value or values array. When the count or types don't fit, each returns a neutral
 * value: 0, an empty string, false or null.
 */
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Vml.Office;
using DocumentFormat.OpenXml.VariantTypes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    /// <summary>
    /// Maps the time match codes to combo positions 1 to 4 and back, so "2P" becomes 3 and 3
    /// becomes "2P" again.
    /// </summary>
    public class DetailsTimesMatchConvert : System.Windows.Data.IValueConverter
    {
        object System.Windows.Data.IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            ///  1P for first partial, 1L for first last, 2P for second partial, 2L for second last, 0 for blank
            if (value is String)
            {
                // Any other string, and any non-string value, maps to 0, the blank position.
                switch ((String)value)
                {
                    case "1P":
                        return 1;
                    case "1L":
                        return 2;
                    case "2P":
                        return 3;
                    case "2L":
                        return 4;
                    default:
                        return 0;
                }
            }
            return 0;
        }
        object System.Windows.Data.IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a boxed int is accepted. Position 0, or any number outside 1 to 4, becomes an
            // empty string, so a blank or unknown code becomes an empty string after a round trip.
            if (value is int)
            {
                switch ((int)value)
                {
                    case 1:
                        return "1P";
                    case 2:
                        return "1L";
                    case 3:
                        return "2P";
                    case 4:
                        return "2L";
                    default:
                        return string.Empty;
                }
            }
            return string.Empty;
        }
    }
    /// <summary>
    /// Returns true when the tag's match is the match now being edited. This lets a template mark
    /// the row that belongs to the active measures match or outlet match.
    /// </summary>
    public class TagDataContext : System.Windows.Data.IMultiValueConverter
    {
        object System.Windows.Data.IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length == 3 && values[2] != null && values[2] is MatchObj) //values[0] = match to measures, values[1] = match to outlets, values[2] = tag with match
            {
                // Nothing is compared unless at least one of the two edited matches is present.
                if ((values[0] != null && values[0] is MatchObj) || (values[1] != null && values[1] is MatchObj))
                {
                    // The measures match takes precedence: when values[0] holds a MatchObj,
                    // values[1] is never looked at.
                    if (values[0] != null && values[0] is MatchObj) //editing measures match
                    {
                        // Uses the == operator that applies to MatchObj operands.
                        return ((MatchObj)values[0]) == ((MatchObj)values[2]);
                    }
                    else //editing time, outlet match
                    {
                        return ((MatchObj)values[1]) == ((MatchObj)values[2]);
                    }
                }
            }
            return false;
        }
        object[] System.Windows.Data.IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // ConvertBack throws, so this converter is only usable in one-way bindings.
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// Chooses the list a match combobox is filled from. The list is picked by the match kind in
    /// Item1 of the possible-match tuple: "Measures", "Outlets" or "Time".
    /// </summary>
    public class MatchDropDown : System.Windows.Data.IMultiValueConverter
    {
        object System.Windows.Data.IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length == 4 && values[0] is System.Tuple<string, string, ObservableCollection<System.Tuple<string, List<string>>>> &&
                values[1] is SalesDataInterface && values[2] is ComboBox)
            //0 = possible matches tuple, 1 = SalesDataInterface, 2 = combobox, 3 = stackpanel holder with dataTemplate
            {
                SalesDataInterface SDI = values[1] as SalesDataInterface;
                Tuple<string, string, ObservableCollection<Tuple<string, List<string>>>> posMatch = values[0] as Tuple<string, string, ObservableCollection<Tuple<string, List<string>>>>;
                // A kind that is not one of the three names falls to the default branch. That
                // branch treats Item1 as several kinds in parallel, separated by spaces.
                switch (posMatch.Item1)
                {
                    case "Measures":
                        return SDI.MeasuresDropDown;
                    case "Outlets":
                        return SDI.OutletsDropDown;
                    case "Time":
                        return SDI.TimesDropDown;
                    default:
                        ///check if tuple is parallel
                        ///check if combobox is already in stackpanel
                        if (values[3] is StackPanel)
                        {
                            // For example, Item1 "Measures Time" gives IDs ["Measures", "Time"].
                            String[] IDs = posMatch.Item1.Split(" "); //detect paralellism with whitespace
                            int count = 0; //current location in parallel array
                            // Finds the position of this combobox among the panel's children. A
                            // combobox in the second child gives count 1, so IDs[1] is "Time" and
                            // TimesDropDown is returned.
                            foreach (var child in (values[3] as StackPanel).Children)
                            {
                                // Only the first visual child of each panel element is checked, so
                                // the combobox must be the root of that element's template.
                                if (child is DependencyObject && VisualTreeHelper.GetChildrenCount(child as DependencyObject) > 0) //check if sp element is there
                                {
                                    var currCB = VisualTreeHelper.GetChild(child as DependencyObject, 0); //current Combobox in stackpanel
                                    if (currCB != null && currCB == values[2] && IDs.Length > count) //compares references
                                    {
                                        // A name at this position that matches none of the cases
                                        // does not return; the loop goes on and ends with null.
                                        switch (IDs[count])
                                        {
                                            case "Measures":
                                                return SDI.MeasuresDropDown;
                                            case "Outlets":
                                                return SDI.OutletsDropDown;
                                            case "Time":
                                                return SDI.TimesDropDown;
                                        }
                                    }
                                }
                                // Increments for every child, including ones with no visual
                                // children yet, so count tracks the child's index in the panel.
                                count += 1;
                            }
                                
                        }
                        // Null when values[3] isn't a StackPanel or no child holds this combobox.
                        return null;
                }
                
            }
            return null;
        }
        object[] System.Windows.Data.IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// Labels the action for an outlet row from values[1] and the string in values[2]. A negative
    /// values[1] with an empty or null string gives "Ignore". A negative values[1] with any other
    /// string gives "Add". Zero or more gives "Overwrite".
    /// </summary>
    public class MatchOutletIcon : System.Windows.Data.IMultiValueConverter
    {
        object System.Windows.Data.IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if ((values.Length == 4) && values[0] is String && values[1] is int)
            {
                if ((int)values[1] < 0 && values[2] is String && string.IsNullOrEmpty((String)values[2]))
                    return "Ignore";
                // A negative values[1] with a values[2] that is not a string matches no rule and
                // gives an empty string.
                if ((int)values[1] < 0 && values[2] is String)
                    return "Add";
                if ((int)values[1] >= 0)
                    return "Overwrite";
            }
            return string.Empty;
        }

        object[] System.Windows.Data.IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// Shows one cell of imported sales data as text, using the number format of the measure that
    /// cell's block is matched to.
    /// </summary>
    public class ExcelSalesData : System.Windows.Data.IMultiValueConverter
    {
        object System.Windows.Data.IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length == 4 && values[0] is List<double> && values[1] is int && values[2] is DocumentObj && values[3] is SalesDataInterfaceObj)
            //0 = List of doubles, 1 = index of double, 2 = DocumentObj the Sales view is based off, 3 = the SalesDataInterfaceObj
            {
                int index = (int)values[1];
                List<double> salesData = (List<double>)values[0];
                // Indexes past either end show as blank, not as an error.
                if (index >= salesData.Count || index < 0)
                    return string.Empty;
                double dbl = salesData[index];
                SalesDataInterfaceObj SDI = values[3] as SalesDataInterfaceObj;
                DocumentObj DO = values[2] as DocumentObj;
                ///imported time (index 0) * import outlet (index 0) * importMeasureIndex (index 0) = double[0] (which is just index 0) since
                ///index 0 for measure i.e. "measure 1" has value x because it is matched with import product time index i and outlet index
                ///j, both which are 0, so its value is given by [i,j] = [0,0]
                int importMeasureIndex = index / (SDI.importedTimeCount * SDI.importedOutletCount); //measures, for index value, corresponds to y, both are the "general" measure index
                // When no mapping exists for that measure slot, the raw value is shown with
                // default double formatting.
                if (importMeasureIndex >= SDI.importMeasuresIndices.Count)
                    return dbl.ToString();
                // The mapping points past the document's measure list, so there is no number
                // format to apply.
                if (SDI.importMeasuresIndices[importMeasureIndex] >= DO.Measures.Count) //mapping not matched to measure (in measure list i.e. not in import file head)
                    return dbl.ToString();
                // Looks up the matched measure through importMeasuresIndices and formats the value
                // with that measure's SelectedNumberFormat.
                return string.Format(DO.Measures[SDI.importMeasuresIndices[importMeasureIndex]].SelectedNumberFormat.ValueString(dbl));
            }
            return string.Empty;
        }
        object[] System.Windows.Data.IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    public partial class SalesDataInterface : Window, System.ComponentModel.INotifyPropertyChanged
    {
    }

}
