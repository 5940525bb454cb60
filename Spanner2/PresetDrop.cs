/*
 * Formats a preset property's raw text for display, given the preset object, the property name and
 * the text. A few names are handled first: Slope and Angle values are stored as hundredths of a
 * degree, Flow, Locate and Dimension are translated word by word, and XOffset is converted from
 * internal measurement units. Any other name is resolved by reflection on the preset's type. A
 * failed parse, an unknown property or input of the wrong shape gives an empty string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Data;
using static System.Net.Mime.MediaTypeNames;

namespace Spanner2
{
    public class PresetDrop : IMultiValueConverter
    {
        object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 3 && values[0] is SettingsEditor.PresetObj && values[1] is string && values[2] is string) //zero length is ok = return empty string
            {
                if (string.IsNullOrEmpty((string)values[2])) return string.Empty;
                var pps = ((SettingsEditor.PresetObj)values[0]).PresetType.GetProperties();
                string propName = (string)values[1];
                if (propName == "Slope" || propName.Contains("Angle"))
                {
                    int w;
                    // Text "4500°" loses the degree sign, parses to 4500 and shows "45°"; "45.5"
                    // fails the integer parse and shows blank.
                    if (int.TryParse(((string)values[2]).Replace("°", string.Empty), out w)) return (w/100.0).ToString() + "°";
                    return string.Empty;
                }


                if (propName == "Flow" || propName == "Locate" || propName == "Dimension")
                {
                    // Each space-separated word goes through the shared app's language
                    // substitution, and the results are rejoined with single spaces.
                    var words = ((string)values[2]).Split(" ");
                    return string.Join(" ", words.Select(fn => MainWindow.SharedApp.LanguageSubstitution(fn)));
                }
                // XOffset is matched before reflection, so it is converted even when the preset
                // type has no property of that name.
                if (propName == "XOffset")
                {
                    long w;
                    if (long.TryParse((string)values[2], out w))
                        return MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement(w);
                    return string.Empty;
                }

                // Properties are matched by exact, case-sensitive name; the first match decides
                // how the value is formatted.
                if (pps.Any(fn => fn.Name == propName))
                {
                    var sp = pps.First(fn => fn.Name == propName);
                    // Int64 properties hold internal measurement units, which are converted for
                    // display. String, Int32 and Boolean values pass through unchanged, and any other
                    // type shows blank.
                    if (sp.PropertyType.FullName == "System.Int64")
                    {
                        long w;
                        if (long.TryParse((string)values[2], out w))
                            return MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement(w);
                        return string.Empty;
                    }
                    if (sp.PropertyType.FullName == "System.String" || sp.PropertyType.FullName == "System.Int32")
                    {
                        return (string)values[2];
                    }
                    if (sp.PropertyType.FullName == "System.Boolean")
                    {
                        return (string)values[2];
                    }
                    return string.Empty;
                }
                return string.Empty;
            }

            // Any other value count or value type, including a null text, also displays as blank.
            return string.Empty;
        }

        object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
