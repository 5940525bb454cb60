using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Spanner2
{
    /// <summary>
    /// One line of the sales data interface's match list: an imported product, the Spanner
    /// product it feeds, or both.
    /// </summary>
    public class MatchObj : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public MatchObj()
        {
        }

        /// <summary>
        /// Pairs an imported product that matched nothing with a new product made from the
        /// reference (default) product, carrying the imported ID and name.
        /// </summary>
        public MatchObj(ImportProductObj importProduct, ProductObj referenceProduct, int match, AddUnMatchedOperator addOperator)
        {
            ImportProduct = importProduct;
            if (referenceProduct != null)
            {
                ProductObj newProduct = referenceProduct.Clone(false);
                if (importProduct != null)
                {
                    newProduct.ID = importProduct.ID;
                    newProduct.Name = importProduct.Name;
                }
                Product = newProduct;
            }
            Match = match;
            Operator = addOperator;
        }

        private ImportProductObj importProduct;
        public ImportProductObj ImportProduct
        {
            get { return importProduct; }
            set
            {
                importProduct = value;
                NotifyPropertyChanged();
            }
        }

        private ProductObj product;
        public ProductObj Product
        {
            get { return product; }
            set
            {
                product = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(ReferenceProduct));
            }
        }

        /// <summary>
        /// The Spanner product that receives the imported data.
        /// </summary>
        public ProductObj ReferenceProduct
        {
            get { return Product; }
        }

        private bool amMatched;
        public bool AmMatched
        {
            get { return amMatched; }
            set
            {
                amMatched = value;
                NotifyPropertyChanged();
            }
        }

        private int? match;
        /// <summary>
        /// Sort order of the line: unless set, 0 for a complete match, 1 for an imported product
        /// alone and 2 for a Spanner product alone.
        /// </summary>
        public int Match
        {
            get
            {
                if (match.HasValue)
                {
                    return match.Value;
                }
                if (ImportProduct != null && Product != null)
                {
                    return 0;
                }
                return ImportProduct != null ? 1 : 2;
            }
            set
            {
                match = value;
                NotifyPropertyChanged();
            }
        }

        public AddUnMatchedOperator Operator { get; set; }

        /// <summary>
        /// The imported values of the line as (measure index, time index, outlet index, value).
        /// </summary>
        public List<Tuple<int, int, int, double>> Patterns
        {
            get
            {
                if (ImportProduct == null)
                {
                    return new List<Tuple<int, int, int, double>>();
                }
                return ImportProduct.importOperations.Select(op => new Tuple<int, int, int, double>(op.measureIndex, op.timeIndex, op.outletIndex, op.Value)).ToList();
            }
        }
    }
}
