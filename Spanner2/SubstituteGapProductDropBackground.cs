/*
 * Chooses a background brush for a product shown against a substitution gap. Red means the gap's
 * products include it. Orange means one of those products lists it among its substitutes at the
 * gap's index. Pale green covers every other case, including a gap with no products. White means
 * the bound values were not a product and a gap.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Data;
using System.Windows.Media;
using Spanner2;

namespace Spanner2
{
    public class SubstituteGapProductDropBackground:IMultiValueConverter
    {
        object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(values.Length==2 && values[0] is ProductObj product && values[1] is ManageSubstituteData.SubstitutionGapObj gap)
            {
                if (gap.products == null) return Brushes.PaleGreen;

                if (gap.products.Contains(product)) return Brushes.Red;
                
                // check other substitution results if other desired products want to substitute this product at that index
                else if (gap.products.SelectMany(pr => pr.Substitutes[gap.index].Substitutes).Any(sv => sv.Product == product)) return Brushes.Orange;

                else return Brushes.PaleGreen;

            }

            return Brushes.White;

        }

        object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only.
            throw new NotImplementedException();
        }
    }
}
