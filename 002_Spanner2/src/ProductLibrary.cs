using System.Data;
using System.Windows;

namespace Spanner2
{
    public class ProductLibrary : Window
    {
        public DataView ProductView { get; set; }
    }
}
