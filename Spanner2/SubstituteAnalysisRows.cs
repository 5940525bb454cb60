/*
 * Init-only row types that carry precomputed values and display strings for the substitute
 * analysis tables: one row type per product, one per group and one per detail entry. Only the
 * product row derives anything itself, working from its Product and Measures.
 */
using System.Windows;
using System.Windows.Controls;

namespace Spanner2;

public sealed class SubstituteProductRow
{
    public ProductObj Product { get; init; } = null!;
    public ProductSubstitutionMeasures Measures { get; init; } = null!;

    /// <summary>
    /// An explicitly initialized name wins. Otherwise Product.Name is read on each access, so
    /// Product must be set.
    /// </summary>
    public string Name { get => name ?? Product.Name; init => name = value; }
    private readonly string? name;
    public double Sales { get; init; }
    public string SalesText { get; init; } = null!;
    public double ValueIfListed { get; init; }
    public string ValueIfListedText { get; init; } = null!;
    public double CostIfRemoved { get; init; }
    public string CostIfRemovedText { get; init; } = null!;
    public string SubstitutesText { get; init; } = null!;
    public string SubstituteOfText { get; init; } = null!;
    public string IndexText { get; init; } = null!;
    public string ImpactText { get; init; } = null!;
    public string CoverText { get; init; } = null!;
    public string RedundancyText { get; init; } = null!;

    // The main window's substitutes tab fills these.
    public string CircleText { get; init; } = null!;
    public string SalesPlanogramText { get; init; } = null!;
    public string DemandText { get; init; } = null!;
    public string Index { get; init; } = null!;
    public string ImpactIndex { get; init; } = null!;
    public double Cover { get; init; }
    public double Redundancy { get; init; }

    /// <summary>
    /// These return colour and style names for binding. Measures must be set, because they read it
    /// on every access. Out-of-range products get a MistyRose background, and products without data
    /// get grey italic text.
    /// </summary>
    public string Background => !Measures.InRange ? "MistyRose" : "MintCream";
    public string Foreground => !Measures.HasData ? "Gray" : "Black";
    public string FontStyle => !Measures.HasData ? "Italic" : "Normal";
    public string? ToolTipText { get; init; }
}

public sealed class SubstituteGroupRow
{
    public string Name { get; init; } = null!;
    public string InRangeText { get; init; } = null!;
    public string SalesShareText { get; init; } = null!;
    public string SpaceShareText { get; init; } = null!;
    public string CoverText { get; init; } = null!;
    public string RedundancyText { get; init; } = null!;
    public string? ToolTipText { get; init; }
}

public sealed class SubstituteDetailRow
{
    public string Name { get; init; } = null!;
    public string ShareText { get; init; } = null!;
    /// <summary>
    /// The colours arrive as names chosen by whoever builds the row.
    /// </summary>
    public string Foreground { get; init; } = null!;
    public string Background { get; init; } = null!;
}
