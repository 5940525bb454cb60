using System.Windows.Media.Imaging;

namespace Spanner2
{
    /// <summary>
    /// An image file found for one side of one packing of a product, waiting to be loaded:
    /// merchStyle and side make its image key (e.g. "Unit1").
    /// </summary>
    public class ProductImageFileMatchObj
    {
        public ProductObj product;
        public string merchStyle;
        public int side;
        public string filePath;
        public BitmapSource productImage;
    }
}
