using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace Spanner2
{
    /// <summary>
    /// A product library opened on its own: the library's products as a table. While it is open,
    /// exports leave out the columns hidden in it.
    /// </summary>
    public class ProductLibrary : Window
    {
        public ProductLibrary()
        {
        }

        public ProductLibrary(ProductLibraryInterfaceObj library)
        {
            Library = library;
            Title = library.Name;
            Width = 1000;
            Height = 600;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            DataTable table = library.ProductTable();
            ProductView = table == null ? null : table.DefaultView;
            DataGrid grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true, ItemsSource = ProductView };
            // A column's header menu hides or shows it; a hidden column is left out of exports.
            grid.AutoGeneratingColumn += (s, e) =>
            {
                if (ProductView == null) return;
                DataColumn column = ProductView.Table.Columns[e.PropertyName];
                CheckBox hide = new CheckBox { Content = e.PropertyName, IsChecked = column.ColumnMapping == MappingType.Hidden, ToolTip = "Hidden" };
                hide.Checked += (s2, e2) => column.ColumnMapping = MappingType.Hidden;
                hide.Unchecked += (s2, e2) => column.ColumnMapping = MappingType.Element;
                e.Column.Header = hide;
            };
            Content = grid;
        }

        public ProductLibraryInterfaceObj Library { get; }

        public DataView ProductView { get; set; }
    }
}
