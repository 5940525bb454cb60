/*
 * Turns a bound PhysicalObj into a label for a one-way WPF binding, choosing the text by the
 * object's typeIndex: bay number, product name, or description. A fitting instead reads as an
 * edit-shelf label while it is the first selected object of the application's selected planogram,
 * so the label follows the current selection.
 */
using System;
using System.Text;
namespace Spanner2;

public class ClashConverter : System.Windows.Data.IValueConverter
{
    object System.Windows.Data.IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value != null && value is PhysicalObj)
        {
            PhysicalObj obj1 = (PhysicalObj)value;
            if (obj1.typeIndex == PhysicalObj.TypeIndexFitting)
            {
                // The edit label needs a selected document, a selected planogram and at least one
                // selected object, and the fitting must be the first of them; failing any check
                // falls back to its description.
                if (MainWindow.SharedApp.SelectedDocument != null && MainWindow.SharedApp.SelectedDocument.SelectedPlanogram != null && MainWindow.SharedApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Count > 0 && obj1 == MainWindow.SharedApp.SelectedDocument.SelectedPlanogram.SelectedObjects[0])
                {
                    return SpannerLanguage.Edit + " " + SpannerLanguage.Shelf;
                }
                else
                {
                    return obj1.ObjectDescription;
                }
            }
            else if (obj1.typeIndex == PhysicalObj.TypeIndexBay)
            {
                return SpannerLanguage.Bay + " " + ((BayObj)obj1).BayIndex;
            }
            else if (obj1.typeIndex == PhysicalObj.TypeIndexPosition)
            {
                return ((PositionObj)obj1).Product.Name;
            }
            else if (obj1.typeIndex == 4)
            {
                return obj1.ObjectDescription;
            }
            else
            {
                // Other type indices, like null or non-PhysicalObj values below, yield an empty
                // string rather than null.
                return string.Empty;
            }
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Display only: converting back is not supported and throws.
    /// </summary>
    object System.Windows.Data.IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
