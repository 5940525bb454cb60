using System.Data;
using System.Windows;

namespace Spanner2
{
    /// <summary>
    /// A window that shows a product library's products as a table. While one is open, exports
    /// leave out the columns hidden in its view.
    /// </summary>
    public class ProductLibrary : Window
    {
        public DataView ProductView { get; set; }
    }
}
