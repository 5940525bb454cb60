using System.Collections.Generic;

namespace Spanner2
{
    public partial class ProductObj
    {
        // Working objects kept with the product for the 3D export: a dictionary, per face image, of
        // the outline traced round its opaque part (texture coordinates), so each image is traced once.
        public List<object> objects;
    }
}
