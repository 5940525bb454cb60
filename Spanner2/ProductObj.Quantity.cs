using System;

namespace Spanner2
{
    public partial class ProductObj
    {
        /// <summary>
        /// How much the product weighs when substitute groups count classification values: the
        /// number of positions it has on the planograms, at least 1 so that a product not yet
        /// ranged still counts.
        /// </summary>
        public int Quantity => Math.Max(1, Positions.Count);
    }
}
