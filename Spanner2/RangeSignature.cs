using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Spanner2;

/// <summary>
/// Identifies a measured range of products: the products on the planograms under consideration together with
/// the document settings the substitution measures depend on.  Two signatures that are the same give the same measures.
/// </summary>
public sealed class RangeSignature
{
   /// <summary>The products on the planograms under consideration.</summary>
    public HashSet<ProductObj> Range { get; private init; }

    public int ProductCount { get; private init; }

    /// <summary>
    /// The substitute field we’re using
    /// </summary>
    public int SubstituteIndex { get; private init; }
    /// <summary>
    /// Compared in SameAs so an edit to the substitution data invalidates a result taken on the
    /// same range.
    /// </summary>
    public long DataVersion { get; private init; }
    public RangeScope Scope { get; private init; }
    public string GroupHeading { get; private init; }
    public double Share { get; private init; }

    /// <summary>
    /// The signature captures every input the measures depend on, so a changed setting or data
    /// version makes the cached measures stale.
    /// </summary>
    public static RangeSignature Of(PlanogramObj planogram)
    {
        var doc = planogram.Doc;
        return new RangeSignature
        {
            Range = new HashSet<ProductObj>(SubstitutionMeasures.RangePlanograms(planogram)
                                          .SelectMany(pln => pln.Positions())
                                          .Select(psn => psn.Product).Where(pr => pr != null)),
            ProductCount = doc.Products.Count,
            SubstituteIndex = doc.SubstitutionMeasuresIndex,
            DataVersion = doc.substitutionDataVersion,
            Scope = doc.SubstitutionRangeScope,
            GroupHeading = doc.SubstitutionGroupHeading,
            Share = doc.SubstitutionShare
        };
    }

    /// <summary>
    /// Counts are compared before the full set comparison so the costly check runs only when sizes
    /// match.
    /// </summary>
    public bool SameAs(RangeSignature other)
    {
        return other != null
            && ProductCount == other.ProductCount
            && SubstituteIndex == other.SubstituteIndex
            && DataVersion == other.DataVersion
            && Scope == other.Scope
            && Share == other.Share
            && string.Equals(GroupHeading, other.GroupHeading, StringComparison.Ordinal)
            && Range.Count == other.Range.Count && Range.SetEquals(other.Range);
    }
}
