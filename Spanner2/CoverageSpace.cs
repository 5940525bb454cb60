using System;
using System.Collections.Generic;
using System.Linq;

namespace Spanner2
{

    /// <summary>One row of a range's balance: a segment's or group's products, their sales, and
    /// what taking the range's products out or bringing the others in would change.</summary>
    public sealed class CoverageBalanceRow {
        public string Name;
        public int Products, InRange, LeftOut;
        public double AllSales;
        public double RangeSales, OutSales, Gain; // Out of the range: base sales and what bringing them in would add.
        public double InSales, Loss;               // In the range: base sales and what taking them out would cost.
        public double Served => AllSales > 0 ? RangeSales / AllSales : double.NaN;
        public double GainRatio => OutSales > 0 ? Gain / OutSales : double.NaN;
        public double LossRatio => InSales > 0 ? Loss / InSales : double.NaN;

        /// <summary>The row's gain and loss ratios over the total's.</summary>
        public double GainIndex = double.NaN, LossIndex = double.NaN;
    }

    public sealed class CoverageBalance {
        public CoveragePredictionResult Result;
        public HashSet<ProductObj> Range;
        /// <summary>What the product adds to the range, or takes from it, over its own base sales;
        /// NaN where it has no base sales or was not scored.</summary>
        public double Ratio( ProductObj product ) {
            if ( !Result.BaseSales.TryGetValue( product, out var sales ) || !( sales > 0 ) || !Result.Incremental.TryGetValue( product, out var delta ) )
                return double.NaN;
            return delta / sales;
        }

        /// <summary>The product's ratio over the total's for its side: the loss ratio for a range
        /// product, the gain ratio for one outside it.</summary>
        public double Index( ProductObj product ) => Ratio( product ) / ( Range.Contains( product ) ? Total.LossRatio : Total.GainRatio );

        public CoverageBalanceRow Total = new() { Name = "Total" };
        public List<CoverageBalanceRow> Rows = new();
        public HashSet<ProductObj> LeftOut = new();
    }

    /// <summary>
    /// Why a product reads what it reads: its index against the average of its side, the colour
    /// that gives, and what to say about it.
    /// </summary>
    public sealed class CoverageProductBalance {
        /// <summary>Whether the product is in the range it was compared against.</summary>
        public bool InRange;
        /// <summary>Left out of the averages and not coloured: in no segment, or its base sales is
        /// an estimate or rests on few stores.</summary>
        public bool LeftOut;

        /// <summary>Anyone within 5% of average reads as plain, shading transparent.</summary>
        public const double Plain = 0.05;
        /// <summary>Fully red, at or below 1/2.</summary>
        public const double FullRed = 0.5;
        /// <summary>Fully blue, at or above 2.</summary>
        public const double FullBlue = 2;

        /// <summary>The product's colour: transparent where it is left out, otherwise the
        /// <see cref="Shade"/> of its index.</summary>
        public string Colour => LeftOut ? "Transparent" : Shade( Index );

        /// <summary>The colour for an index: transparent where there is none or it is within
        /// <see cref="Plain"/> of 1, otherwise red below 1 and blue above it, deeper the further it
        /// is from 1, up to a factor of two.</summary>
        public static string Shade( double index ) {
            if ( !double.IsFinite( index ) || index < 0 ) return "Transparent";
            // Within 5% either side of 1, that is 0.95 to 1.05, is uncoloured.
            if ( index is >= 1 - Plain and <= 1 + Plain ) return "Transparent";
            // Distance in doublings from 1, capped at one: index 0.5 or 2 gives full strength, 0.7
            // about 0.51.
            var octaves = index <= 0 ? 1 : Math.Min( 1, Math.Abs( Math.Log( index, 2 ) ) );
            // Strength goes from 0.18 up to 0.78, so even the deepest shade is still mixed with
            // white.
            var strength = 0.18 + 0.6 * octaves;
            // Blends from white towards the colour: strength 0.78 on 214 gives 255 − 41 × 0.78 ≈
            // 223.
            int Mix( int colour ) => (int) Math.Round( 255 + ( colour - 255.0 ) * strength );
            var ( r, g, b ) = index < 1 ? ( 214, 69, 65 ) : ( 52, 120, 200 );
            return $"#{Mix( r ):X2}{Mix( g ):X2}{Mix( b ):X2}";
        }

        /// <summary>What to say of the product in a "Tell me more ..."</summary>
        public List<string> Describe() {
            string Percent( double share ) => ( 100 * share ).ToString( "0", System.Globalization.CultureInfo.CurrentCulture ) + "%";

            var statements = new List<string>();
            // Returns a single statement when the index is NaN or infinite.
            if ( !double.IsFinite( Index ) ) {
                statements.Add( "No balance index: the product has no base sales, or there is nothing to compare it with." );
                return statements;
            }
            statements.Add( InRange
                ? $"Taking it out of the range would lose {Percent( Ratio )} of its base sales. For all the products on the planogram together that figure is {Percent( Average )}."
                : $"Adding it to the range would gain {Percent( Ratio )} of its base sales. For all the products not on the planogram together that figure is {Percent( Average )}." );
            if ( Index < 1 - Plain )
                statements.Add( InRange
                    ? "Below 1 (red): other products in the range would pick up much of its sales. The range has plenty like it."
                    : "Below 1 (red): the range already picks up much of its sales. The range has plenty like it." );
            else if ( Index > 1 + Plain )
                statements.Add( InRange
                    ? "Above 1 (blue): it carries sales that little else in the range would pick up. The range is thin in products like it."
                    : "Above 1 (blue): little in the range picks up its sales. The range is short of products like it." );
            else statements.Add( "Close to 1: about average for this range." );
            if ( LeftOut ) statements.Add( "Not coloured, and not counted in the average: its base sales is an estimate or rests on few stores, or it is in no segment." );
            return statements;
        }

        public double Index = double.NaN;
        public double Ratio = double.NaN;
        public double Average = double.NaN;
    }

    /// <summary>
    /// The range's sales once space is taken into account: each product's predicted demand, its
    /// merchandising index, what that index does to its own sales and what it takes from the others.
    /// </summary>
    public sealed class CoverageSpaceResult {
        public double DemandSales;
        public double OwnEffectTotal;
        public double FromOthersTotal;
        public double RangeSales;
        public Dictionary<ProductObj, double> Demand = new();
        public Dictionary<ProductObj, double> Index = new();
        public Dictionary<ProductObj, double> OwnEffect = new();
        public Dictionary<ProductObj, double> FromOthers = new();
        public Dictionary<ProductObj, double> Predicted = new();
        // A report row's space-model columns, each after a tab: own merchandising, other products'
        // merchandising and the sales with the space model, summed over the products `of` picks.
        public string RowText( Func<ProductObj, bool> of ) {
            string Amount( double v ) => Math.Abs( v ) >= 100 ? v.ToString( "0", System.Globalization.CultureInfo.InvariantCulture ) : v.ToString( "0.###", System.Globalization.CultureInfo.InvariantCulture );
            var products = Predicted.Keys.Where( of ).ToList();
            return $"\t{Amount( products.Sum( p => OwnEffect[ p ] ) )}\t{Amount( products.Sum( p => FromOthers[ p ] ) )}\t{Amount( products.Sum( p => Predicted[ p ] ) )}";
        }
    }

    public static class CoverageSpace {
        /// <summary>
        /// Scales each range product's predicted demand by its merchandising index. The part of that
        /// change that is not incremental is taken from, or given back to, the other range products in
        /// proportion to how alike they are and what they sell.
        /// </summary>
        public static CoverageSpaceResult Apply( CoverageDemandModel model, CoveragePredictionResult demand, IEnumerable<ProductObj> range, Func<ProductObj, double> merchandisingIndex, double incrementalShare ) {
            var result = new CoverageSpaceResult();
            var layout = demand.Layout;
            var at = new Dictionary<ProductObj, int>();
            for ( var i = 0; i < layout.Products.Count; i++ ) at[ layout.Products[ i ] ] = i;
            // Duplicates and products not in the layout are dropped; positions here index members,
            // not the layout.
            var members = ( range ?? Enumerable.Empty<ProductObj>() ).Distinct().Where( at.ContainsKey ).Select( pr => at[ pr ] ).ToList();
            var count = members.Count;
            var baseDemand = new double[ count ];
            var index = new double[ count ];
            var fromOthers = new double[ count ];
            for ( var i = 0; i < count; i++ ) {
                var product = layout.Products[ members[ i ] ];
                baseDemand[ i ] = demand.Predicted.TryGetValue( product, out var predicted ) && double.IsFinite( predicted ) && predicted > 0 ? predicted : 0;
                var given = merchandisingIndex is null ? double.NaN : merchandisingIndex( product );
                // A missing or non-finite index counts as 1, meaning no space effect; negatives
                // become 0.
                index[ i ] = double.IsFinite( given ) ? Math.Max( 0, given ) : 1;
            }
            // A non-finite incrementalShare counts as fully incremental, so nothing moves between
            // range products.
            var transferred = 1 - ( double.IsFinite( incrementalShare ) ? Math.Max( 0, Math.Min( 1, incrementalShare ) ) : 1 );
            for ( var i = 0; i < count && transferred > 0; i++ ) {
                var segment = layout.Segment[ members[ i ] ];
                var own = baseDemand[ i ] * ( index[ i ] - 1 );
                if ( segment < 0 || own == 0 ) continue;
                var share = demand.Share.TryGetValue( layout.Products[ members[ i ] ], out var s ) ? s : 0;
                // The non-incremental part of a product's own change, scaled by how much of its
                // demand the range covers (the Share stored by Predict).
                var shifted = transferred * own * model.Segments[ segment ].Cover( share, model.GiveUpScale );
                if ( shifted == 0 ) continue;
                var signature = layout.Signature[ members[ i ] ];
                var pull = new double[ count ];
                var total = 0.0;
                for ( var j = 0; j < count; j++ ) {
                    if ( j == i ) continue;
                    var other = layout.Signature[ members[ j ] ];
                    // A gain pulls from products whose signature it is like; a loss goes back to
                    // those like it. The matrix is taken in opposite directions because it can be
                    // asymmetric.
                    pull[ j ] = ( own > 0 ? layout.Similarity[ other, signature ] : layout.Similarity[ signature, other ] ) * baseDemand[ j ];
                    total += pull[ j ];
                }
                // With no similar products, the change is not passed on, and the range total keeps
                // it as purely own effect.
                if ( total <= 0 ) continue;
                for ( var j = 0; j < count; j++ )
                    if ( pull[ j ] > 0 ) fromOthers[ j ] -= shifted * pull[ j ] / total;
            }
            for ( var i = 0; i < count; i++ ) {
                var product = layout.Products[ members[ i ] ];
                var own = baseDemand[ i ] * ( index[ i ] - 1 );
                // A product cannot lose more than it sells.
                if ( baseDemand[ i ] * index[ i ] + fromOthers[ i ] < 0 ) fromOthers[ i ] = -baseDemand[ i ] * index[ i ];
                result.Demand[ product ] = baseDemand[ i ];
                result.Index[ product ] = index[ i ];
                result.OwnEffect[ product ] = own;
                result.FromOthers[ product ] = fromOthers[ i ];
                result.Predicted[ product ] = baseDemand[ i ] * index[ i ] + fromOthers[ i ];
                result.DemandSales += baseDemand[ i ];
                result.OwnEffectTotal += own;
                result.FromOthersTotal += fromOthers[ i ];
            }
            // Equals the sum of Predicted, since Predicted is demand plus own effect plus
            // from-others.
            result.RangeSales = result.DemandSales + result.OwnEffectTotal + result.FromOthersTotal;
            return result;
        }
    }

    /// <summary>How one product's sales change from one range to another, and what of that is range
    /// and what is space.</summary>
    public sealed class CoverageSplitRow {
        public ProductObj Product;
        public string Segment;
        public bool InBefore;
        public bool InAfter;
        public double Before;
        public double After;
        public double RangeEffect;
        public double SpaceEffect;
        public double OthersSpaceEffect;
        public double Change => After - Before;
    }

    public static class CoverageSplit {
        /// <summary>
        /// Every product in either range. One in both has its change split into demand, its own
        /// index and the others' space; one in only one of them puts its whole change down to range.
        /// </summary>
        public static List<CoverageSplitRow> Compare( CoverageDemandModel model, CoverageSpaceResult before, CoverageSpaceResult after ) {
            var rows = new List<CoverageSplitRow>();
            // Products in before come first, in before's order; those only in after follow.
            foreach ( var product in before.Predicted.Keys.Concat( after.Predicted.Keys.Where( pr => !before.Predicted.ContainsKey( pr ) ) ) ) {
                var inBefore = before.Predicted.ContainsKey( product );
                var inAfter = after.Predicted.ContainsKey( product );
                var row = new CoverageSplitRow {
                    Product = product,
                    Segment = model.Segments.FirstOrDefault( seg => seg.Covers( product ) )?.Name,
                    InBefore = inBefore,
                    InAfter = inAfter,
                    Before = inBefore ? before.Predicted[ product ] : 0,
                    After = inAfter ? after.Predicted[ product ] : 0
                };
                if ( inBefore && inAfter ) {
                    // Averaging the other factor in each term makes the two add up exactly:
                    // ΔD·avg(I) + ΔI·avg(D) = D₁I₁ − D₀I₀. With the others' change added, they
                    // equal Change.
                    row.RangeEffect = ( after.Demand[ product ] - before.Demand[ product ] ) * ( after.Index[ product ] + before.Index[ product ] ) / 2;
                    row.SpaceEffect = ( after.Index[ product ] - before.Index[ product ] ) * ( after.Demand[ product ] + before.Demand[ product ] ) / 2;
                    row.OthersSpaceEffect = after.FromOthers[ product ] - before.FromOthers[ product ];
                }
                else {
                    // A product in only one range has its whole change set down as range effect,
                    // space effects 0.
                    row.RangeEffect = row.After - row.Before;
                }
                rows.Add( row );
            }
            return rows;
        }
    }
}
