/*
 * Predicts what a product range sells under a demand model. Each product gets a signature, built
 * from its first covering segment and that segment's attribute values, and similar signatures let
 * sales move between each other. Layout builds the product order, the signatures and a
 * signature-by-signature similarity matrix. Predict weights base sales by that matrix and works
 * out how much of each outside product's kept demand reaches the range. It then spreads that
 * demand over the range products. With incremental set, it reruns the movement for each product to
 * price adding it to the range or taking it out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Spanner2
{
    /// <summary>
    /// What each product sells if the demand model is believed. Plain arithmetic against numbers that
    /// are already in the project file ( product sales, substitution ), so the page's numbers are
    /// easy to take by hand.
    /// </summary>
    public static class CoveragePrediction
    {
        /// <summary>
        /// The share of the case's demand that goes when its substitution is not offered: the lost
        /// customer over the total. Products whose substitution is not measured this way ( NaN ) take
        /// the segment's default instead.
        /// </summary>
        public static double LostShare( ProductObj product, int substituteIndex )
        {
            // Any absent or out-of-bounds substitution gives NaN, which Predict reads as no
            // measured share and replaces with the segment default.
            if ( substituteIndex < 0 || product.Substitutes == null || substituteIndex >= product.Substitutes.Count ) return double.NaN;
            var substitution = product.Substitutes[ substituteIndex ];
            // A zero, negative or non-finite total would make the division meaningless, so those
            // cases give NaN as well.
            if ( substitution == null || !double.IsFinite( substitution.totalDemand ) || substitution.totalDemand <= 0 || !double.IsFinite( substitution.lostDemand ) )
                return double.NaN;
            // Clamped to [0,1]: a lost demand of 30 out of 120 gives 0.25, and 150 out of 100
            // gives 1.
            return Math.Max( 0, Math.Min( 1, substitution.lostDemand / substitution.totalDemand ) );
        }

        /// <summary>
        /// Indexes every attribute of every segment against the document's headings, and puts the
        /// products in the same order as document.Products.
        /// </summary>
        public static CoverageLayout Layout( CoverageDemandModel model, DocumentObj document )
        {
            // The heading position is written into the model's own attribute objects, so they
            // reflect the document laid out last. A negative index is read below as an empty value
            // and is skipped when working out similarity.
            foreach ( var segment in model.Segments )
                foreach ( var attribute in segment.Attributes ) attribute.index = document.ClassificationHeadings.IndexOf( attribute.Name );

            // The products are copied to a list so that position i indexes every parallel array
            // here and in Predict.
            var layout = new CoverageLayout { Products = document.Products.ToList() };
            var count = layout.Products.Count;
            layout.Segment = new int[ count ];
            layout.Signature = new int[ count ];
            var signatures = new Dictionary<string, int>( StringComparer.Ordinal );
            var segmentForSignature = new List<(int segment, string[] values)>();
            for ( var i = 0; i < count; i++ ) {
                var product = layout.Products[ i ];
                // The first covering segment wins, and -1 marks a product that is in no segment.
                var segment = model.Segments.FindIndex( seg => seg.Covers( product ) );
                layout.Segment[ i ] = segment;
                // A bad index, null or short classifications, or a null entry all read as the
                // empty string.
                var values = segment < 0
                    ? Array.Empty<string>()
                    : model.Segments[ segment ].Attributes
                        .Select( att => att.index < 0 || product.Classifications is null || att.index >= product.Classifications.Count
                            ? string.Empty : product.Classifications[ att.index ] ?? string.Empty ).ToArray();
                // Equal keys share one signature, for example segment 2 with values Red and Large.
                // Every segmentless product keys as -1 with no values, so they all share a single
                // signature.
                var key = segment.ToString( System.Globalization.CultureInfo.InvariantCulture ) + "\u001f" + string.Join( "\u001f", values );
                if ( !signatures.TryGetValue( key, out var signature ) ) {
                    // Signatures are numbered from 0, in the order they are first seen in
                    // document.Products.
                    signature = segmentForSignature.Count;
                    signatures[ key ] = signature;
                    segmentForSignature.Add( (segment, values) );
                }
                layout.Signature[ i ] = signature;
            }

            var signatureCount = segmentForSignature.Count;
            layout.SignatureCount = signatureCount;
            // SignatureSegment maps each signature number back to its segment, or to -1.
            layout.SignatureSegment = segmentForSignature.Select( sig => sig.segment ).ToArray();
            layout.Similarity = new double[ signatureCount, signatureCount ];
            for ( var a = 0; a < signatureCount; a++ ) {
                var sigA = segmentForSignature[ a ];
                // The rows and columns of the segmentless signature stay 0, so those products add
                // nothing to any weighted total in Predict.
                if ( sigA.segment < 0 ) continue;
                var segment = model.Segments[ sigA.segment ];
                for ( var b = 0; b < signatureCount; b++ ) {
                    var sigB = segmentForSignature[ b ];
                    if ( sigB.segment < 0 ) continue;
                    if ( sigB.segment != sigA.segment ) {
                        // Across segments, similarity comes only from CrossSegment, keyed by (row
                        // name, column name) in that order, so the matrix need not be symmetric.
                        // Missing, non-finite or negative entries give 0.
                        layout.Similarity[ a, b ] = model.CrossSegment.TryGetValue(
                            ( segment.Name, model.Segments[ sigB.segment ].Name ), out var cross ) && double.IsFinite( cross ) ? Math.Max( 0, cross ) : 0;
                        continue;
                    }
                    // Within a segment, similarity is the product of each attribute's strength
                    // raised to its weight. Strengths 0.5 at weight 2 and 0.8 at weight 1 give
                    // 0.25 × 0.8 = 0.2.
                    var similarity = 1.0;
                    for ( var k = 0; k < segment.Attributes.Count && similarity > 0; k++ ) {
                        var attribute = segment.Attributes[ k ];
                        // Unindexed attributes and attributes with a zero, negative or NaN weight
                        // take no part.
                        if ( attribute.index < 0 || !( attribute.Weight > 0 ) ) continue;
                        var strength = attribute.Strength( sigA.values[ k ], sigB.values[ k ] );
                        // One non-positive or non-finite strength zeroes the pair, and the loop
                        // condition then ends the loop.
                        if ( !double.IsFinite( strength ) || strength <= 0 ) {
                            similarity = 0;
                            continue;
                        }
                        // Strengths of 1 or more leave the running product unchanged, so
                        // similarity within a segment stays between 0 and 1.
                        if ( strength < 1 ) similarity *= attribute.Weight == 1 ? strength : Math.Pow( strength, attribute.Weight );
                    }
                    layout.Similarity[ a, b ] = similarity;
                }
            }
            return layout;
        }

        /// <summary>
        /// For every product: base sales, what the range is predicted to sell, and what the products
        /// outside it move to it, by signature. With incremental, also what each product would add
        /// to the range or take from it.
        /// </summary>
        public static CoveragePredictionResult Predict( CoverageDemandModel model, DocumentObj document,
            IEnumerable<ProductObj> range, Func<ProductObj, double> baseSales, Func<ProductObj, double> lostShare, bool incremental = true )
        {
            // The layout is rebuilt on every call, which also rewrites the attribute indexes on
            // the model.
            var layout = Layout( model, document );
            var result = new CoveragePredictionResult { Layout = layout };
            var count = layout.Products.Count;
            var signatures = layout.SignatureCount;
            // Membership is tested through a set, so a product listed twice in range counts once.
            var rangeSet = new HashSet<ProductObj>( range ?? Enumerable.Empty<ProductObj>() );
            var sales = new double[ count ];
            var lost = new double[ count ];
            var moved = new double[ count ];
            var inRange = new bool[ count ];
            var signatureSales = new double[ signatures ];
            var inRangeSales = new double[ signatures ];
            var members = new List<int>[ signatures ];
            for ( var g = 0; g < signatures; g++ ) members[ g ] = new List<int>();
            for ( var i = 0; i < count; i++ ) {
                var product = layout.Products[ i ];
                var s = baseSales( product );
                // Negative, NaN or infinite base sales count as 0.
                sales[ i ] = double.IsFinite( s ) && s > 0 ? s : 0;
                var l = lostShare is not null ? lostShare( product ) : double.NaN;
                // A finite supplied share is clamped. Without one, a segmentless product loses all
                // its demand, and any other product takes its segment's DefaultLostShare, clamped.
                lost[ i ] = double.IsFinite( l ) ? Math.Max( 0, Math.Min( 1, l ) ) : layout.Segment[ i ] < 0 ? 1 : Math.Max( 0, Math.Min( 1, model.Segments[ layout.Segment[ i ] ].DefaultLostShare ) );
                // The scale applies only to products in a segment and is capped only at 1. For
                // example, 0.4 scaled by 1.5 gives 0.6, and 0.8 scaled by 1.5 gives 1.
                if ( layout.Segment[ i ] >= 0 && model.LostShareScale != 1 && CoverageDemandModel.ScaleUsable( model.LostShareScale ) )
                    lost[ i ] = Math.Min( 1, lost[ i ] * model.LostShareScale );
                inRange[ i ] = rangeSet.Contains( product );
                signatureSales[ layout.Signature[ i ] ] += sales[ i ];
                // Range products add to their signature's range sales, while outside products
                // become members whose demand can move.
                if ( inRange[ i ] ) {
                    inRangeSales[ layout.Signature[ i ] ] += sales[ i ];
                }
                else {
                    members[ layout.Signature[ i ] ].Add( i );
                }
                // Products in no segment are still predicted, but they are also listed as
                // unallocated.
                if ( layout.Segment[ i ] < 0 ) result.Unallocated.Add( product );
            }
            var all = new double[ signatures ];
            // The range's weight over the demand pulling towards the product's signature, the
            // product's own left out.
            double ShareOf( int product, double rangeWeight ) {
                var group = layout.Signature[ product ];
                // For example, all = 100, own sales 20 and self-similarity 1 leave others = 80. A
                // range weight of 40 then gives a share of 0.5.
                var others = all[ group ] - sales[ product ] * layout.Similarity[ group, group ];
                // The negated comparisons also reject NaN, and a near-zero denominator returns 0
                // instead of dividing.
                if ( !( others > 1e-12 ) || !( rangeWeight > 0 ) ) return 0;
                return Math.Min( 1, rangeWeight / others );
            }
            double MovedAt( int product, double rangeWeight ) {
                // Otherwise the amount moved is the sales not lost, scaled by the segment's Cover
                // of the share.
                if ( layout.Segment[ product ] < 0 || sales[ product ] <= 0 ) return 0;
                var coverage = model.Segments[ layout.Segment[ product ] ].Cover( ShareOf( product, rangeWeight ), model.GiveUpScale );
                return sales[ product ] * ( 1 - lost[ product ] ) * coverage;
            }
            // All sales and the range's sales, each weighted by how alike the signatures are.
            var inRangeWeight = new double[ signatures ];
            // Row g of Similarity is the pull of each source signature's sales towards g, for both
            // all sales and range sales.
            for ( var ownedBy = 0; ownedBy < signatures; ownedBy++ )
                for ( var source = 0; source < signatures; source++ ) {
                    all[ ownedBy ] += layout.Similarity[ ownedBy, source ] * signatureSales[ source ];
                    inRangeWeight[ ownedBy ] += layout.Similarity[ ownedBy, source ] * inRangeSales[ source ];
                }

            // What each product outside the range moves to it, the total by signature, and that total
            // over the range's weight on the signature.
            var falling = new double[ signatures ];
            var movedOff = new double[ signatures ];
            for ( var group = 0; group < signatures; group++ ) {
                foreach ( var product in members[ group ] ) {
                    // Each outside product is scored against the range weight on its own
                    // signature.
                    moved[ product ] = MovedAt( product, inRangeWeight[ group ] );
                    falling[ group ] += moved[ product ];
                }
                // movedOff is the moved demand per unit of range weight. Without range weight it
                // is 0, and none of that signature's moved demand is added to any range product's
                // Predicted.
                movedOff[ group ] = inRangeWeight[ group ] > 0 ? falling[ group ] / inRangeWeight[ group ] : 0;
            }

            for ( var i = 0; i < count; i++ ) {
                var product = layout.Products[ i ];
                var group = layout.Signature[ i ];
                result.BaseSales[ product ] = sales[ i ];
                if ( inRange[ i ] ) {
                    var extra = 0.0;
                    for ( var source = 0; source < signatures; source++ )
                        if ( movedOff[ source ] > 0 ) extra += layout.Similarity[ source, group ] * movedOff[ source ];
                    result.Predicted[ product ] = sales[ i ] * ( 1 + extra );
                    result.InRangeSales += sales[ i ];
                    // A range product's share leaves out its own weight, which compares the rest
                    // of the range with the rest of the demand.
                    result.Share[ product ] = ShareOf( i, inRangeWeight[ group ] - sales[ i ] * layout.Similarity[ group, group ] );
                }
                else {
                    result.Predicted[ product ] = 0;
                    result.Moved[ product ] = moved[ i ];
                    result.PickedUp += moved[ i ];
                    result.Share[ product ] = ShareOf( i, inRangeWeight[ group ] );
                }
            }
            // RangeSales is the range's own base sales plus the demand moved to it.
            result.RangeSales = result.InRangeSales + result.PickedUp;
            if ( !incremental ) return result;
            // What each product adds, with every other product in the range left as it is.
            for ( var i = 0; i < count; i++ ) {
                var product = layout.Products[ i ];
                // A product with no sales scores 0 without entering the loop.
                if ( sales[ i ] <= 0 ) {
                    result.Incremental[ product ] = 0;
                    continue;
                }
                var group = layout.Signature[ i ];
                // Taking a range product out subtracts its weighted sales from each similar
                // signature's range weight, and bringing an outside product in adds them.
                var otherWeight = inRange[ i ] ? -1.0 : 1.0;
                var effect = 0.0;
                for ( var affected = 0; affected < signatures; affected++ ) {
                    var similar = layout.Similarity[ affected, group ];
                    // Only signatures it pulls on that still have outside products can change. The
                    // totals in all are not recomputed, so shares shift only through the range
                    // weight.
                    if ( similar <= 0 || members[ affected ].Count == 0 ) continue;
                    var rangeWeight = inRangeWeight[ affected ] + otherWeight * similar * sales[ i ];
                    var signatureMoved = 0.0;
                    // removed is the signature's current moved total less the product's own
                    // amount, so effect is the change in what the other outside products move.
                    var removed = falling[ affected ];
                    foreach ( var other in members[ affected ] )
                        if ( other == i ) removed -= moved[ other ];
                        else signatureMoved += MovedAt( other, rangeWeight );
                    // An outside product with sales 10 that already moves 4 to the range, while
                    // the others move 1 more, adds 10 − 4 + 1 = 7. A range product with sales 10
                    // that would move 6 to the rest, while the others move 2 less, costs 10 − 6 +
                    // 2 = 6.
                    effect += signatureMoved - removed;
                }
                // In the range: what taking it out would lose. Out of it: what bringing it in would add.
                result.Incremental[ product ] = inRange[ i ]
                    ? sales[ i ] - MovedAt( i, inRangeWeight[ group ] - sales[ i ] * layout.Similarity[ group, group ] ) - effect
                    : sales[ i ] - moved[ i ] + effect;
            }
            return result;
        }
    }
}
