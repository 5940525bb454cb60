/*
 * Three WPF value converters each supply one text fragment around a coefficient of a space-index
 * law, and a template selector picks the editor template for a law from its group's law type.
 * Every converter does the same lookup: the first open SpaceModelEditorX window, its selected
 * space group, and the first law whose Parameters contain the bound DoubleDoubleObj. The
 * coefficient's position in that list then decides the fragment. The lookup runs on every
 * conversion, so a missing window, missing group or unlisted coefficient gives an empty string.
 */
using System;
using System.Linq;
using System.Text;

namespace Spanner2;

public class PolyOrder : System.Windows.Data.IValueConverter
{
    object System.Windows.Data.IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        DoubleDoubleObj? dd = value as DoubleDoubleObj;
        if (dd != null)
        {
            SpaceModelEditorX? sme = System.Windows.Application.Current.Windows.OfType<SpaceModelEditorX>().FirstOrDefault();
            if (sme != null && sme.SelectedSpaceGroup != null)
            {
                // Contains and IndexOf locate the coefficient by equality within the list, so if
                // the same object sits in two laws, only the first law found is used.
                SpaceIndexLawObj? sil  = sme.SelectedSpaceGroup.SpaceIndices.FirstOrDefault(sil => sil.Parameters.Contains(dd));
                if (sil != null)
                {
                    int i = sil.Parameters.IndexOf(dd);
                    // Exponent text is shown only above one. With 4 parameters: i=0 gives "3", i=1
                    // gives "2", while i=2 (power one) and i=3 (constant) give nothing.
                    if(i < sil.Parameters.Count - 2)
                    {
                        return (sil.Parameters.Count - 1 - i).ToString();
                    }
                }
            }
        }

        return string.Empty;
    }

    object System.Windows.Data.IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public class PlusIfNotFirst : System.Windows.Data.IValueConverter
{
    object System.Windows.Data.IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        DoubleDoubleObj? dd = value as DoubleDoubleObj;
        if (dd != null)
        {
            SpaceModelEditorX? sme = System.Windows.Application.Current.Windows.OfType<SpaceModelEditorX>().FirstOrDefault();
            if (sme != null && sme.SelectedSpaceGroup != null)
            {
                SpaceIndexLawObj? sil = sme.SelectedSpaceGroup.SpaceIndices.FirstOrDefault(sil => sil.Parameters.Contains(dd));
                if (sil != null)
                {
                    int i = sil.Parameters.IndexOf(dd);
                    // Every coefficient except the first gets a leading "+", so a list of n terms
                    // carries n-1 plus signs.
                    if (i > 0)
                    {
                        return "+";
                    }
                }
            }
        }

        return string.Empty;
    }

    object System.Windows.Data.IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public class TimesXIfNotLast : System.Windows.Data.IValueConverter
{
    object System.Windows.Data.IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        DoubleDoubleObj? dd = value as DoubleDoubleObj;
        if (dd != null)
        {
            SpaceModelEditorX? sme = System.Windows.Application.Current.Windows.OfType<SpaceModelEditorX>().FirstOrDefault();
            if (sme != null && sme.SelectedSpaceGroup != null)
            {
                SpaceIndexLawObj? sil = sme.SelectedSpaceGroup.SpaceIndices.FirstOrDefault(sil => sil.Parameters.Contains(dd));
                if (sil != null)
                {
                    int i = sil.Parameters.IndexOf(dd);
                    // All but the last coefficient are followed by " * x"; the last, at index
                    // Count-1, is the constant term. With 3 parameters, indices 0 and 1 get " * x"
                    // and index 2 does not.
                    if (i < sil.Parameters.Count - 1)
                    {
                        return " * x";
                    }
                }
            }
        }

        return string.Empty;
    }

    object System.Windows.Data.IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public class SpaceIndexLawTemplateSelector : System.Windows.Controls.DataTemplateSelector
{
    /// <summary>
    /// FindResource searches from the container up through its resource scopes, so these template
    /// keys must be defined there.
    /// </summary>
    public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
    {
        System.Windows.FrameworkElement FE = container as System.Windows.FrameworkElement;
        SpaceIndexLawObj? geomIndex = item as SpaceIndexLawObj;
        // A law with no group, or a law type not listed in the switch, falls through to the blank
        // template.
        if (geomIndex != null && geomIndex.Group != null)
        {
            switch (geomIndex.Group.LawType)
            {
                case SpaceLawType.ValueIndexed:
                    return FE.FindResource("DataTemplate_ValuesIndices") as System.Windows.DataTemplate;
                case SpaceLawType.Log:
                    return FE.FindResource("DataTemplate_Log") as System.Windows.DataTemplate;
                case SpaceLawType.Exponential:
                    return FE.FindResource("DataTemplate_Exponential") as System.Windows.DataTemplate;
                case SpaceLawType.Power:
                    return FE.FindResource("DataTemplate_Power") as System.Windows.DataTemplate;
                case SpaceLawType.Polynomial:
                    return FE.FindResource("DataTemplate_Polynomial") as System.Windows.DataTemplate;
            }
        }
        return FE.FindResource("DataTemplate_BlankTemplate") as System.Windows.DataTemplate;
    }
}
