/*
 * Shows one icon for a set of attachments. AttachmentIconCode reduces the list and its count to a
 * single label, and AttachmentIconTemplate picks the DataTemplate for that label.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Spanner2
{
    public class AttachmentIconTemplate : DataTemplateSelector
    {
        public DataTemplate ExcelTemplate { get; set; }
        public DataTemplate CSVTemplate { get; set; }
        public DataTemplate PDFTemplate { get; set; }
        public DataTemplate ImageTemplate { get; set; }
        public DataTemplate MixedTemplate { get; set; }
        public DataTemplate BlankTemplate { get; set; }

        /// <summary>
        /// Labels with no matching case, including the converter's "None" and empty string, and any
        /// non-string item all get BlankTemplate.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is string label)
            {
                return label switch
                {
                    "Excel" => ExcelTemplate,
                    "CSV" => CSVTemplate,
                    "PDF" => PDFTemplate,
                    "Image" => ImageTemplate,
                    "Mixed" => MixedTemplate,
                    _ => BlankTemplate,
                };
            }
            return BlankTemplate;
        }
    }

    public class AttachmentIconCode : IMultiValueConverter
    {
        object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Expects exactly the collection and an int count; any other input yields an empty
            // string.
            if (values.Length == 2)
                if (values[0] is System.Collections.ObjectModel.ObservableCollection<StringStringObj> list)
                    if (values[1] is int count)
                    {
                        // A count of zero or below gives "None" without looking at the list.
                        if (count <= 0)
                            return "None";

                        // Collects the distinct type labels: two images give "Image", while an
                        // image and a PDF give "Mixed".
                        List<string> distinctLabels = list.GroupBy(c => c.String2).Select(g => g.Key).ToList();

                        return distinctLabels.Count == 1 ? distinctLabels[0] : "Mixed";
                    }

            return string.Empty;
        }

        /// <summary>
        /// The conversion works one way only.
        /// </summary>
        object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
