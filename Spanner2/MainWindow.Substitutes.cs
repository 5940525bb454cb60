using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using static Spanner2.MainWindow;

namespace Spanner2
{
    // "Substitutes" Tab -- What-If: If some products were not there, what would the value of other products be?
    public partial class MainWindow
    {
        private void SaveAndRefreshSubstitutes()
        {
            // The sales column is saved before the refresh so the rebuilt tab reads the edited
            // values.
            SaveSubstitutesSalesColumn();
            RefreshSubstitutesTab();
        }

        /// <summary>
        /// Tag and CommandParameter are only set when given, so null leaves the defaults untouched.
        /// </summary>
        internal static MenuItem CreateMenuItem(string header, string tag = null, object parameter = null)
        {
            MenuItem item = new MenuItem { Header = header, Foreground = Brushes.Black };
            if (tag != null)
                item.Tag = tag;
            if (parameter != null)
                item.CommandParameter = parameter;
            return item;
        }

        /// <summary>
        /// The sales column of the substitutes tab. Dimensions has one entry per sales index of the
        /// selected document (outlet, time and measure, as Product.Sales holds them), each giving
        /// a product's sales at that index; Value and Cost turn a product's sales into its value if
        /// listed (by its Index) and its cost if removed (by its Impact Index); Formatter shows a
        /// figure in the column's number format.
        /// </summary>
        private static class Columns
        {
            public static SalesDimensions Dimensions => new SalesDimensions(SharedApp?.SelectedDocument);

            public static double Value(ProductSubstitutionMeasures m, int salesIndex, NumberFormatObj? format) =>
                m.IncrementalSales(Dimensions.SalesOf(m.Product, salesIndex));

            public static double Cost(ProductSubstitutionMeasures m, int salesIndex, NumberFormatObj? format) =>
                m.ImpactSales(Dimensions.SalesOf(m.Product, salesIndex));

            public static Func<double, string> Formatter(NumberFormatObj? format) =>
                value => !double.IsFinite(value) ? string.Empty : format != null ? format.ValueString(value) : value.ToString("#,##0.##");
        }

        private sealed class SalesDimensions
        {
            private readonly DocumentObj? doc;

            public SalesDimensions(DocumentObj? doc) => this.doc = doc;

            public int Count => doc == null ? 0 : doc.Outlets.Count * doc.Measures.Count * 4;

            public KeyValuePair<int, SalesAt> this[int index] => new KeyValuePair<int, SalesAt>(index, new SalesAt(this, index));

            public double SalesOf(ProductObj product, int index) =>
                index >= 0 && index < Count && product.Sales != null && index < product.Sales.Length && double.IsFinite(product.Sales[index]) ? product.Sales[index] : 0d;

            public sealed class SalesAt
            {
                private readonly SalesDimensions dimensions;
                private readonly int index;

                public SalesAt(SalesDimensions dimensions, int index)
                {
                    this.dimensions = dimensions;
                    this.index = index;
                }

                public bool TryGetValue(ProductObj product, out double sales)
                {
                    sales = dimensions.SalesOf(product, index);
                    return product != null && ReferenceEquals(product.Doc, dimensions.doc);
                }
            }
        }

    }
}
