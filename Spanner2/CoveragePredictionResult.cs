namespace Spanner2;

using System;
using System.Collections.Generic;

public sealed class CoveragePredictionResult
{
    public Dictionary<ProductObj, double> BaseSales = new ();
    public Dictionary<ProductObj, double> Predicted = new ();
    public Dictionary<ProductObj, double> Incremental = new ();

    public double RangeSales;
    public double InRangeSales;
    public double PickedUp;

    public Dictionary<ProductObj, double> Share = new ();
    public Dictionary<ProductObj, double> Moved = new ();

    public CoverageLayout Layout;

    public List<ProductObj> Unallocated = new ();
    public Dictionary<ProductObj, CoverageBaseSalesSource> BaseSalesSources = new ();
}

// Where a product's base sales came from.
public enum CoverageBaseSalesKind
{
    None,               // no figure: the product's base sales are 0
    Outlet,             // the outlet's rate, at 30% distribution or more
    OutletBlend,        // outlet and channel blended by distribution, the outlet at 10% or more
    Channel,            // the channel's rate, at 30% distribution or more
    ChannelBlend,       // outlet and channel blended by distribution, the channel at 10% or more
    Estimated,          // estimated from similar products
    OutletOnly,         // only the outlet has a rate of sale figure
    ChannelOnly,        // only the channel has a rate of sale figure
    OutletAsItIs,       // no measure of distribution: the outlet's sales used as it is
    ChannelAsItIs,      // no measure of distribution: the channel's sales used as it is
    SubstituteDemand,   // no rate of sale measure: the total demand in the substitute data
}

// The figures behind a product's base sales, for the screens' hovers.
public sealed class CoverageBaseSalesSource
{
    public const double LowDistribution = 10;
    public const double MidDistribution = 30;
    public CoverageBaseSalesKind Kind;
    public double Sales;                       // the base sales rate
    public double RateOutlet = double.NaN, RateChannel = double.NaN;    // NaN when the product has none
    public double DistOutlet = double.NaN, DistChannel = double.NaN;
    public double Ratio = 1;                    // the factor the channel's rate was scaled by
    public double Estimate;                     // the similar products' figure
    public bool HasDistribution;                // whether the model carries a distribution measure at all
    public string OutletName = string.Empty, ChannelName = string.Empty;
    /// <summary>
    /// Products that only have a channel or only an outlet figure are also flagged when that single
    /// figure's distribution is under 10%.
    /// </summary>
    public bool IsLowDistribution =>
        Kind == CoverageBaseSalesKind.Estimated
     || Kind == CoverageBaseSalesKind.ChannelOnly && double.IsFinite ( DistChannel ) && DistChannel < LowDistribution
     || Kind == CoverageBaseSalesKind.OutletOnly && double.IsFinite ( DistOutlet ) && DistOutlet < LowDistribution;

    // "Low" below 10%, "Mid" below 30%, else empty.
    public static string Band ( double distribution ) => double.IsFinite ( distribution )
        ? distribution < LowDistribution ? "Low" : distribution < MidDistribution ? "Mid" : string.Empty
        : string.Empty;
    // One decimal below 10%, whole percent otherwise.
    public static string Percent ( double distribution ) => !double.IsFinite ( distribution ) ? string.Empty
        : distribution.ToString ( distribution > 0 && distribution < LowDistribution ? "0.#" : "0",
                                  System.Globalization.CultureInfo.CurrentCulture ) + "%";
    // The note under the chart, null where the distribution is ample.
    public string Warning => Kind == CoverageBaseSalesKind.Estimated
        ? "Low distribution: this figure is an estimate."
        : IsLowDistribution ? "Low distribution: this figure rests on under 10% of stores." : null;

    // The derivation as lines of text; `money` formats an amount.
    public List<string> Describe ( Func<double, string> money )
    {
        string At ( double distribution ) => double.IsFinite ( distribution ) ? " at " + Percent ( distribution ) + " distribution" : string.Empty;
        string Has ( double distribution ) => double.IsFinite ( distribution ) ? Percent ( distribution ) + " distribution" : "no distribution figure";
        string outletName = string.IsNullOrEmpty ( OutletName ) ? "Outlet" : OutletName;
        string channelName = string.IsNullOrEmpty ( ChannelName ) ? "Channel" : ChannelName;
        // The scaling note is shown only when the ratio differs from 1 by more than 0.005. It
        // shows the channel's unscaled rate, found by undoing the ratio.
        string note = double.IsFinite ( Ratio ) && Ratio > 0 && Math.Abs ( Ratio - 1 ) > 0.005
            ? $" ({money ( RateChannel / Ratio )} scaled by {Ratio.ToString ( "0.00", System.Globalization.CultureInfo.CurrentCulture )} to the outlet's level)"
            : string.Empty;

        var lines = new List<string> ();
        switch ( Kind )
        {
            case CoverageBaseSalesKind.Outlet:
                lines.Add ( $"{outletName}: {money ( RateOutlet )}{At ( DistOutlet )}, used as it is." );
                break;
            case CoverageBaseSalesKind.OutletBlend:
                lines.Add ( $"{outletName}: {money ( RateOutlet )}{At ( DistOutlet )}." );
                lines.Add ( $"{channelName}: {money ( RateChannel )}{note}{At ( DistChannel )}." );
                lines.Add ( $"Blended by distribution: {money ( Sales )}." );
                break;
            case CoverageBaseSalesKind.Channel:
                lines.Add ( $"{outletName}: {Has ( DistOutlet )}, under {LowDistribution:0}%." );
                lines.Add ( $"{channelName}: {money ( RateChannel )}{note}{At ( DistChannel )}, used as it is." );
                break;
            case CoverageBaseSalesKind.ChannelBlend:
                lines.Add ( $"{outletName}: {money ( RateOutlet )}{At ( DistOutlet )}, under {LowDistribution:0}%." );
                lines.Add ( $"{channelName}: {money ( RateChannel )}{note}{At ( DistChannel )}." );
                lines.Add ( $"Blended by distribution: {money ( Sales )}." );
                break;
            case CoverageBaseSalesKind.Estimated:
                lines.Add ( $"{outletName}: {Has ( DistOutlet )}. {channelName}: {Has ( DistChannel )}. Both are under {LowDistribution:0}%." );
                lines.Add ( $"Estimated from similar products at {money ( Estimate )}, with its own figures counted by their distribution: {money ( Sales )}." );
                break;
            case CoverageBaseSalesKind.OutletOnly:
                lines.Add ( $"{outletName}: {money ( RateOutlet )}{At ( DistOutlet )}, used as it is." );
                lines.Add ( $"{channelName}: no rate of sale figure." );
                break;
            case CoverageBaseSalesKind.ChannelOnly:
                lines.Add ( $"{outletName}: no rate of sale figure." );
                lines.Add ( $"{channelName}: {money ( RateChannel )}{note}{At ( DistChannel )}, used as it is." );
                break;
            case CoverageBaseSalesKind.OutletAsItIs:
                lines.Add ( $"{outletName}: {money ( RateOutlet )}, used as it is. The model has no distribution measure." );
                break;
            case CoverageBaseSalesKind.ChannelAsItIs:
                lines.Add ( $"{outletName}: no rate of sale figure." );
                lines.Add ( $"{channelName}: {money ( RateChannel )}{note}, used as it is. The model has no distribution measure." );
                break;
            case CoverageBaseSalesKind.SubstituteDemand:
                lines.Add ( "The model has no rate of sale measure: this is the product's total demand in the substitute data." );
                break;
            default:
                lines.Add ( "No rate of sale figure for this outlet, channel and period." );
                break;
        }

        return lines;
    }
}

public sealed class CoverageLayout
{
    public int[] Segment;
    /// <summary>
    /// Signature holds an index into Similarity and into the per-signature arrays, one entry per
    /// product in Products.
    /// </summary>
    public int[] Signature;
    public int[] SignatureSegment;
    public int SignatureCount;
    public double[,] Similarity;
    public List<ProductObj> Products = new ();
}
