using System;
using System.Collections.Generic;
using System.Linq;

namespace Spanner2
{
    /// <summary>
    /// What one range comes to in one segment: its products, how many are in the range, and their
    /// sales split by where they go.
    /// </summary>
    public sealed class CoverageSegmentTotals {
        public string Name;
        public int Products;
        public int InRange;
        public double AllSales, InRangeSales, PickedUp;
        /// <summary>
        /// Floored at 0 for when moved sales are more than base sales outside the range.
        /// </summary>
        public double Lost => Math.Max( 0, AllSales - InRangeSales - PickedUp );
        public double RangeSales => InRangeSales + PickedUp;
    }

    /// <summary>
    /// A product that could come into or go out of the range: what it is, its segment, and what it
    /// sells.
    /// </summary>
    public sealed class CoverageCandidate {
        public ProductObj Product;
        public string Segment;
        public double RateOfSale;
        public double Predicted;
        /// <summary>
        /// What the product adds to the range, with everything else in it left as it is. See
        /// CoveragePredictionResult.Incremental.
        /// </summary>
        public double Change;
    }

    public static class CoverageRanging {
        /// <summary>
        /// Same rule as the layout: the first covering segment's name, or null.
        /// </summary>
        private static string SegmentName( CoverageDemandModel model, ProductObj product ) => model.Segments.FirstOrDefault( seg => seg.Covers( product ) )?.Name;

        /// <summary>
        /// Each segment's products, their base sales split by where they are. Products in no
        /// segment come back in a row of their own, and only if there are any.
        /// </summary>
        public static List<CoverageSegmentTotals> SegmentTotals( CoverageDemandModel model, DocumentObj document, CoveragePredictionResult result, IEnumerable<ProductObj> range ) {
            var rangeSet = new HashSet<ProductObj>( range ?? Enumerable.Empty<ProductObj>() );
            var totals = model.Segments.Select( seg => new CoverageSegmentTotals { Name = seg.Name } ).ToList();
            var unallocated = new CoverageSegmentTotals();
            foreach ( var product in document.Products ) {
                var index = model.Segments.FindIndex( seg => seg.Covers( product ) );
                var total = index < 0 ? unallocated : totals[ index ];
                // A product the prediction has not scored adds to the count but not to sales.
                var sales = result.BaseSales.TryGetValue( product, out var v ) ? v : 0;
                total.Products++;
                total.AllSales += sales;
                if ( rangeSet.Contains( product ) ) {
                    total.InRange++;
                    total.InRangeSales += sales;
                }
                else if ( result.Moved.TryGetValue( product, out var m ) ) {
                    total.PickedUp += m;
                }
            }
            // The unallocated row has no name and is added last.
            if ( unallocated.Products > 0 ) totals.Add( unallocated );
            return totals;
        }

        /// <summary>
        /// The range's own products, poorest Change first. A product the prediction did not score
        /// does not come into it.
        /// </summary>
        public static List<CoverageCandidate> Removals( CoverageDemandModel model, CoveragePredictionResult result, IEnumerable<ProductObj> range ) =>
            ( range ?? Enumerable.Empty<ProductObj>() ).Distinct().Where( pr => result.Incremental.ContainsKey( pr ) )
                .Select( pr => new CoverageCandidate { Product = pr, Segment = SegmentName( model, pr ), RateOfSale = result.BaseSales[ pr ], Predicted = result.Predicted[ pr ], Change = result.Incremental[ pr ] } )
                .OrderBy( c => c.Change ).ThenBy( c => c.Product.Name ).ToList();

        /// <summary>
        /// What could come into the range: every product with base sales that is not in it, best
        /// Change ( what it would add, against the range as it stands ) first.
        /// </summary>
        public static List<CoverageCandidate> Additions( CoverageDemandModel model, DocumentObj document, CoveragePredictionResult result, IEnumerable<ProductObj> range ) {
            var rangeSet = new HashSet<ProductObj>( range ?? Enumerable.Empty<ProductObj>() );
            // Products with no base sales are never offered, whatever their Change.
            return document.Products.Where( pr => !rangeSet.Contains( pr ) && result.Incremental.ContainsKey( pr ) && result.BaseSales[ pr ] > 0 )
                .Select( pr => new CoverageCandidate { Product = pr, Segment = SegmentName( model, pr ), RateOfSale = result.BaseSales[ pr ], Predicted = 0, Change = result.Incremental[ pr ] } )
                .OrderByDescending( c => c.Change ).ThenBy( c => c.Product.Name ).ToList();
        }

        /// <summary>
        /// The range's balance, row by row: by segment, or by the given group. Products in no segment
        /// or whose base sales rest on low distribution are left out of the gain and loss figures.
        /// </summary>
        public static CoverageBalance Balance( CoverageDemandModel model, DocumentObj document, CoveragePredictionResult result, IEnumerable<ProductObj> range, Func<ProductObj, string> group = null ) {
            var balance = new CoverageBalance { Result = result, Range = new HashSet<ProductObj>( range ?? Enumerable.Empty<ProductObj>() ) };
            // Left-out products still add to counts, AllSales and RangeSales, but not to the gain
            // and loss sums.
            foreach ( var product in result.Unallocated ) balance.LeftOut.Add( product );
            foreach ( var source in result.BaseSalesSources )
                if ( source.Value != null && source.Value.IsLowDistribution ) balance.LeftOut.Add( source.Key );
            var rows = new Dictionary<string, CoverageBalanceRow>();
            foreach ( var product in document.Products ) {
                // Unscored products are skipped completely, including from the total.
                if ( !result.BaseSales.TryGetValue( product, out var sales ) ) continue;
                // Null names go into one row with an empty name.
                var name = ( group != null ? group( product ) : SegmentName( model, product ) ) ?? string.Empty;
                if ( !rows.TryGetValue( name, out var row ) ) {
                    row = new CoverageBalanceRow { Name = name };
                    rows[ name ] = row;
                    balance.Rows.Add( row );
                }
                var inRange = balance.Range.Contains( product );
                var change = result.Incremental.TryGetValue( product, out var delta ) ? delta : 0;
                // The same figures go into the row and into the total, so the total is the sum of
                // the rows.
                foreach ( var target in new[] { row, balance.Total } ) {
                    target.Products++;
                    target.AllSales += sales;
                    if ( inRange ) {
                        target.InRange++;
                        target.RangeSales += sales;
                    }
                    else if ( result.Moved.TryGetValue( product, out var m ) ) {
                        target.RangeSales += m;
                    }
                    if ( balance.LeftOut.Contains( product ) ) {
                        target.LeftOut++;
                    }
                    else if ( inRange ) {
                        target.InSales += sales;
                        target.Loss += change;
                    }
                    else {
                        target.OutSales += sales;
                        target.Gain += change;
                    }
                }
            }
            foreach ( var row in balance.Rows ) {
                // Indices are NaN where the row or the total has no sales on that side, and
                // infinite where the total ratio is 0.
                row.GainIndex = row.GainRatio / balance.Total.GainRatio;
                row.LossIndex = row.LossRatio / balance.Total.LossRatio;
            }
            balance.Rows = group == null
                ? balance.Rows.OrderBy( row => {
                    // Segment rows keep the model's order; rows whose name matches no segment (the
                    // empty name, for instance) go last.
                    var index = model.Segments.FindIndex( seg => seg.Name == row.Name );
                    return index >= 0 ? index : int.MaxValue;
                } ).ToList()
                : balance.Rows.OrderByDescending( row => row.AllSales ).ThenBy( row => row.Name, StringComparer.OrdinalIgnoreCase ).ToList();
            return balance;
        }
    }
}
