using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Spanner2;

/// <summary>
/// The substitute circles of one range: the maximal sets of in-range products that fall with one another.
/// </summary>
public sealed class SubstitutionCircles
{
    /// <summary>
    /// The substitute set the circles were taken on.
    /// </summary>
    public int SubstituteIndex { get; init; }
    /// <summary>
    /// Kept with the product count so the circles can be recognised as stale when the data or the
    /// products change.
    /// </summary>
    public long DataVersion { get; init; }
    public int ProductCount { get; init; }

    /// <summary>
    /// The circles, each one set of mutually interchanging products.
    /// </summary>
    public List<List<ProductObj>> Members { get; init; }

    /// <summary>
    /// Dictionary - key = product, value = index  of circle.
    /// </summary>
    public Dictionary<ProductObj, int> CircleIndex { get; init; }

    /// <summary>
    /// The product's standing in its own circle.  INT-4.
    /// </summary>
    public Dictionary<ProductObj, double> Membership { get; init; }
}
