using System.Linq;

namespace Spanner2
{
    /// <summary>
    /// The overlap view of a product (ProductObj.ProductExtension): whether any of its
    /// positions runs into another position on its planogram.
    /// </summary>
    public class OverlapProduct
    {
        private readonly ProductObj product;

        public OverlapProduct(ProductObj product)
        {
            this.product = product;
        }
        public bool HasOverlaps()
        {
            if (product == null || product.Positions == null) { return false; }
            return product.Positions.Any(psn => psn.Planogram != null && psn.encapsulate != null
                && psn.Planogram.PhysicalObjectsClash(psn).Any(obj => obj != psn && obj.typeIndex == PhysicalObj.TypeIndexPosition));
        }
    }
}
