using System;
using System.Collections.Generic;
using System.Linq;

namespace Spanner2
{
    /// <summary>
    /// One cell of the range tools' product matrix: the products whose row and column
    /// classification values are YHeader and XHeader. A row heading cell has XIndex -1, a column
    /// heading cell YIndex -1.
    /// </summary>
    public class ProductMatrixCellObj
    {
        public int XIndex;
        public int YIndex;
        public string XHeader;
        public string YHeader;
        public List<Tuple<ProductObj, double>> products = new List<Tuple<ProductObj, double>>();
        public bool hasData => products.Count > 0;
        /// <summary>What the cell shows: its heading, or the count of its products.</summary>
        public string Text => XIndex == -1 ? YHeader ?? string.Empty : YIndex == -1 ? XHeader ?? string.Empty : products.Count.ToString();
        public bool IsHeading => XIndex == -1 || YIndex == -1;
    }
}
