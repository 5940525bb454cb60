using System;
using System.Collections.Generic;
using System.Linq;

namespace Spanner2;

/// <summary>
/// The per-product substitution measures.
///
/// Impact Index - how much this product alone moves the rest of the range.
///          Impact(i) = (1 - min(1, Cover(i))) + StandInDemand(i)/Demand(i)
///   0      means i covers all its demand from within the range
///   1      means i covers none from within the range and has no stand-ins
///
/// Cover(i)          The share of i’s demand that its in-range substitutes meet.  Cover(i) = TransferToRange / Demand.
/// Contribution(i)   1 + (StandInDemand + Share×(TransferFromRange − TransferToRange)) / Demand, for a product in the range.
/// </summary>
public sealed class ProductSubstitutionMeasures
{
    public ProductObj Product { get; init; }

    /// <summary>
    /// In the range means it’s a product on the planogram(s), not just any product in the document.
    /// </summary>
    public bool InRange { get; init; }

    /// <summary>
    /// The per‑product measures reference the demand distribution of i.
    /// </summary>
    public double Demand { get; init; }

    /// <summary>
    /// Lost sales
    /// </summary>
    public double LostDemand { get; init; }
    
    /// <summary>
    /// Count of product i substitutes, 
    /// </summary>
    public int Substitutes { get; internal set; }
    /// <summary>
    /// How many of i’s substitutes are in the range.
    /// 
    /// A product with none has a Cover of zero and an Impact of one, plus
    /// however much of its demand is met outside the range
    /// </summary>
    public int SubstitutesInRange { get; internal set; }

    public int UnmatchedSubstitutes { get; internal set; }
    /// <summary>
    /// TransferToRange How much of i’s missing demand is transferred to in-range substitutes of i
    /// </summary>
    public double TransferToRange { get; internal set; }
    /// <summary>
    ///  TransferOutOfRange How much of i’s missing demand is actually served by substitutes of i that are outside the range.
    /// </summary>
    public double TransferOutOfRange { get; internal set; }
    /// <summary>
    ///  how much substitute demand goes upto a sentinel
    /// </summary>
    public double TransferToUnmatched { get; internal set; }

    public int SubstituteOf { get; internal set; }
    public int SubstituteOfInRange { get; internal set; }

    /// <summary>
    /// The demand of product j that yields demand to product i ensuring product i is a substitute of product j.
    /// </summary>
    public double StandInDemand { get; internal set; }

    public double TransferFromRange { get; internal set; }
    /// <summary>
    /// The substitute circle this product belongs to.
    /// </summary>
    public SubstitutionGroupMeasures Circle { get; internal set; }
    /// <summary>
    /// Whether the product has any demand to measure.
    /// </summary>
    public bool HasData => Demand > 0;

    /// <summary>
    /// The product's sales rate (its base sales, 0 where it has none), so that the share of a
    /// range's sales that has substitution data is Upt over Ups.
    /// </summary>
    public double Ups => Product != null && double.IsFinite(Product.baseSales) && Product.baseSales > 0 ? Product.baseSales : 0;

    /// <summary>The product's sales rate where it has substitution data, 0 where it has none.</summary>
    public double Upt => HasData ? Ups : 0;

    /// <summary>
    /// The share of the product's demand that is met by the substitutes which are in the range.
    /// </summary>
    public double Cover => !(Demand > 0) ? 0 : TransferToRange / Demand;

    /// <summary>
    /// The share of the product's demand transferred to no known substitute.
    /// </summary>
    public double UnknownShare => !(Demand > 0) ? 0 : TransferToUnmatched / Demand;

    /// <summary>
    /// The share of the substitution shared with the product being judged.
    /// </summary>
    public double Share { get; init; } = 0.5;

    /// <summary>
    /// The Impact Index: how much removing the product alone moves the rest of the range.
    /// </summary>
    public double ImpactIndex => !HasData ? 1 : 1 - Math.Min(1, Cover) + StandInDemand / Demand;

    /// <summary>
    /// The Contribution Index of a product in the range; a product outside the range has only its Impact Index.
    /// </summary>
    public double ContributionIndex => !HasData
                                           ? 1
                                           : !InRange
                                               ? ImpactIndex
                                               : 1 + (StandInDemand + Share * (TransferFromRange - TransferToRange)) / Demand;

    /// <summary>
    /// The Index - the Contribution Index of a product in the range, the Impact Index of any other.
    /// </summary>
    public double Index => !InRange ? ImpactIndex : ContributionIndex;

    /// <summary>
    /// Incremental demand
    /// </summary>
    public double IncrementalDemand => !HasData ? double.NaN : Demand * Index;

    /// <summary>
    /// A non-finite sales figure gives NaN rather than a scaled infinity.
    /// </summary>
    public double IncrementalSales(double sales) => !double.IsFinite(sales) ? double.NaN : sales * Index;

    public double ImpactSales(double sales) => !double.IsFinite(sales) ? double.NaN : sales * ImpactIndex;

    /// <summary>
    /// INT-2.  How many substitutes the range still holds on this product when judged without it.
    /// NaN for a product outside the range.
    /// </summary>
    public double Redundancy { get; internal set; } = double.NaN;

    /// <summary>
    /// INT-4.  How central the product is within its circle: the share of the other members' mass
    /// that reaches it once this product is removed and the rest renormalise.  NaN when the product
    /// has no circle.
    /// </summary>
    public double CircleMembership { get; internal set; } = double.NaN;

}


/// <summary>
/// One substitution circle of the range and the products it serves.
/// </summary>
public sealed class SubstitutionGroupMeasures
{
    /// <summary>
    /// A label that identifies the whole circle.
    /// </summary>                                                                                                  
    public string Name { get; init; }
    /// <summary>
    /// The products in the circle.
    /// </summary>
    public List<ProductObj> Products { get; init; }
    /// <summary>
    /// The number of member products that are in the product range.
    /// </summary>
    public int InRange { get; internal set; }
    /// <summary>
    /// The demand of the products in the circle.
    /// </summary>
    public double Demand { get; internal set; }
    /// <summary>
    /// The demand of the circle's products actually covered by the range,
    /// SatisfiedDemand(c) = Σ_i [ cover_c(i) × demand_i ].   
    /// </summary>
    public double SatisfiedDemand  { get; internal set; }
    /// <summary>
    /// The demand of product i supplied by other products within the range / circle
    /// </summary>
    public double SatisfiedWithinGroup { get; internal set; }
    /// <summary>
    /// How much demand this circle is accountable for, fraction of total demand on all measured products.,
    /// demand(c) / demand(all measured products).
    /// </summary>
    public double DemandShare { get; internal set; }

    /// <summary>
    /// this is the core circle calculation, is the amount of demand covered by the substitutes products within the range.
    /// </summary>
    public double Satisfaction => !(Demand > 0) ? 0 : SatisfiedDemand / Demand;

    /// <summary>
    /// The share of the circle's demand met within the circle.
    /// </summary>
    public double SatisfactionWithinGroup => !(Demand > 0) ? 0 : SatisfiedWithinGroup / Demand;

    /// <summary>
    /// The demand of the circle's products that the range does not meet.
    /// </summary>
    public double UnmetDemand => Math.Max(0, Demand - SatisfiedDemand);

    /// <summary>
    /// INT-3.  Independent coverage of this circle: the share of its mass reached when circles have
    /// no effect on one another.  NaN until the measures are computed.
    /// </summary>
    public double Redundancy { get; internal set; } = double.NaN;
}

/// <summary>
/// The result of measuring the substitution in one range of products.
/// </summary>
public sealed class SubstitutionMeasuresResult
{
    public RangeSignature Signature { get; init; }
    public Dictionary<ProductObj, ProductSubstitutionMeasures> Products { get; init; }
    public List<SubstitutionGroupMeasures> Groups { get; init; }
    public List<SubstitutionGroupMeasures> Circles{ get; init; }

    public ProductSubstitutionMeasures For(ProductObj product)
        => product != null && Products.TryGetValue(product, out var result) ? result : null;

    public SubstitutionGroupMeasures GroupOf(ProductObj product)
        => product == null ? null : Groups.FirstOrDefault(g => g.Products.Contains(product));

    /// <summary>
    /// Null when the product is unmeasured or has no circle.
    /// </summary>
    public SubstitutionGroupMeasures CircleOf(ProductObj product) => For(product)?.Circle;
}
