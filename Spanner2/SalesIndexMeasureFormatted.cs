/*
 * Picks a display value for a WPF binding in one of three ways, chosen by how many bound values
 * arrive and what types they are. Two values (a SubstitutionObj collection and an int index) plus
 * a string parameter select a field of the item at that index. Three values (a double array, an
 * index and a MeasureObj) format one array entry. Otherwise a lone collection with
 * "SubstituteCollection" uses the index selected in an open ManageSubstituteData window, and every
 * other case yields an empty string.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Data;

namespace Spanner2
{
    public class SalesIndexMeasureFormatted:IMultiValueConverter
    {

        object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // An index outside the collection throws here instead of falling through to the later
            // checks.
            if (values.Length == 2 && values[0] is ObservableCollection<SubstitutionObj> results && values[1] is int index && parameter is string which)
            {
                // A parameter string not listed below leaves the switch and ends at the
                // empty-string fallback.
                switch (which)
                {
                    case "Total Demand":
                        return results[index].totalDemand.ToString();
                    case "Lost Demand":
                        return results[index].lostDemand.ToString();
                    case "Substitutes":
                        return results[index].Substitutes.Count.ToString();
                    case "SubstituteCollection":
                        // Returns the collection itself rather than text, so the target can bind
                        // it as an item source.
                        return results[index].Substitutes;
                }
            }

            if(values.Length == 3 && values[0] is double[] indexResults
                && values[1] is int indexx && values[2] is MeasureObj measure)
            {
                var result = indexResults[indexx];

                // Without a selected format, ToString uses the current thread culture, not the
                // culture argument.
                if (measure.SelectedNumberFormat == null) return result.ToString();

                else return measure.SelectedNumberFormat.ValueString(result);
            }


            // without an index, use the substitute index selected in the manage window
            if (values.Length > 0 && values[0] is ObservableCollection<SubstitutionObj> results2)
            {
                // check parameter
                if (parameter is string which2 && which2 == "SubstituteCollection")
                {
                    // find manage window
                    var manage = Application.Current.Windows.OfType<ManageSubstituteData>().FirstOrDefault();
                    if (manage != null)
                    {
                        // The index comes from the first ManageSubstituteData window found among
                        // the open windows.
                        return results2[manage.SelectedSubstituteIndex].Substitutes;
                    }
                }
            }


            return string.Empty;

        }

        object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only.
            throw new NotImplementedException();
        }
    }
}
