/*
 * Holds a coverage demand model: segments of products, each with attributes that carry pairwise
 * strengths, a give-up curve and a default lost share, plus the measure codes, time period and
 * judgement scales used to predict. The model round-trips through a pipe-separated settings
 * string, written by SettingsString and read back by FromSettingsString. PredictSales is the entry
 * point. It caches the demand measure and calls Predict, which builds base sales either from the
 * substitute data or through BaseSales from outlet and channel rates of sale. Predict then hands
 * those base sales to CoveragePrediction. PredictSales writes the results, and a range balance
 * from CoverageRanging, onto the products.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Spanner2;

/// <summary>
/// An attribute of a segment, named like the classification it reads
/// (CarryCalculatedClassifications collects these names), with a weight and a strength between
/// pairs of its values.
/// </summary>
public class CoverageAttribute
{
    public string Name { get; set; } = string.Empty;
    public double Weight { get; set; } = 1;
    public double DefaultStrength { get; set; }
    /// <summary>
    /// Keyed by ordered pair, so (a, b) and (b, a) are separate entries; a pair without an entry
    /// falls back to DefaultStrength.
    /// </summary>
    public Dictionary<(string From, string To), double> Strengths { get; } = new();

    /// <summary>
    /// Equal values always give 1, whatever the table holds; otherwise the ordered pair's entry,
    /// else DefaultStrength. With only ("Small", "Large") = 0.4 stored, Strength("Large", "Small")
    /// returns DefaultStrength.
    /// </summary>
    public double Strength ( string from, string to )
    {
        if ( from == to )
            return 1;
        if ( Strengths.TryGetValue ( (from, to), out double strength ) )
            return strength;
        return DefaultStrength;
    }

    public int index = -1;
}

public class CoverageSegment
{
    public GroupDefinition Definition { get; set; } = new GroupDefinition();
    public string Name => Definition != null ? Definition.GroupName : string.Empty;
    public double Curve { get; set; }
    public double DefaultLostShare { get; set; }
    /// <summary>
    /// Agrees with Covers: a segment whose rule description is not blank but has no parsed Rule is
    /// invalid and covers nothing, while a blank description with no Rule covers every product.
    /// </summary>
    public bool IsValid => Definition != null && ( Definition.Rule != null || string.IsNullOrWhiteSpace ( Definition.RuleDescription ) );
    public List<CoverageAttribute> Attributes { get; } = new();

    public bool Covers ( ProductObj product )
    {
        if ( Definition == null )
            return false;
        if ( Definition.Rule != null )
            return Definition.Rule.Evaluate ( product );
        return string.IsNullOrWhiteSpace ( Definition.RuleDescription );
    }

    // The give-up ratio: Curve / (1 + Curve), or 1 where Curve is not a positive number.
    public double GiveUp => double.IsFinite ( Curve ) && Curve > 0 ? Curve / ( 1 + Curve ) : 1;

    // giveUpScale multiplies the give-up ratio, capped at 1; 1 leaves it as set.
    public double Cover ( double share, double giveUpScale = 1 )
    {
        // Shares outside the open range 0 to 1 are clamped: NaN, zero or negative cover nothing,
        // and 1 or more covers fully, so the formula below only sees 0 < share < 1.
        if ( !double.IsFinite ( share ) || share <= 0 )
            return 0;
        if ( share >= 1 )
            return 1;
        double giveUp = GiveUp;
        // A negative or non-finite scale is ignored and the ratio stays as set; a scale of 0 gives
        // a ratio of 0, and then any share in range covers fully.
        if ( double.IsFinite ( giveUpScale ) && giveUpScale >= 0 )
            giveUp = Math.Min ( 1, giveUp * giveUpScale );
        // Worked: Curve 1 gives a ratio of 0.5, so share 0.2 covers 0.2 / (0.2 + 0.5 × 0.8) =
        // 0.333. With the ratio at 1 the cover equals the share, and a ratio below 1 lifts it
        // above the share.
        return giveUp >= 1 ? share : share / ( share + giveUp * ( 1 - share ) );
    }
}

/// <summary>
/// Besides its settings, keeps the demand measure found by PredictSales in demandMeasure, which
/// DemandMeasure then returns.
/// </summary>
public class CoverageDemandModel
{
    // The second field of every settings string.
    public const string FormatMarker = "CDM1";

    public const string DocumentHeader = "Document Coverage Demand Model";

    // Set in the code rather than on the screens.
    public static readonly bool EarlierScreens = false;
    /// <summary>
    /// Each of these two is the other's opposite, so exactly one set of screens is visible for
    /// either value of EarlierScreens.
    /// </summary>
    public static Visibility EarlierScreensVisibility => EarlierScreens ? Visibility.Visible : Visibility.Collapsed;
    public static Visibility CoverageScreensVisibility => EarlierScreens ? Visibility.Collapsed : Visibility.Visible;

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Codes are matched against the document's MeasureObj.Code. An empty distribution code means
    /// no distribution measure. An empty rate of sale code together with a substitute set name
    /// switches demand to the substitute data.
    /// </summary>
    public string DemandMeasureCode { get; set; } = string.Empty;
    public string DistributionMeasureCode { get; set; } = string.Empty;
    public string RateOfSaleMeasureCode { get; set; } = string.Empty;
    public string SubstituteSetName { get; set; } = string.Empty;

    public List<CoverageSegment> Segments { get; } = new();

    // The model's single time period.
    public int TimeIndex { get; set; }

    /// <summary>
    /// Values keyed by ordered pairs of strings, saved in the settings string as a count followed
    /// by name, name, number triples.
    /// </summary>
    public Dictionary<(string, string), double> CrossSegment { get; } = new();

    // Judgemental multipliers, 1 by default.
    public double LostShareScale { get; set; } = 1;
    public double GiveUpScale { get; set; } = 1;

    // A usable scale: finite, 0 to 5.
    public static bool ScaleUsable ( double scale ) => double.IsFinite ( scale ) && scale >= 0 && scale <= 5;
    /// <summary>
    /// Equal to the upper bound ScaleUsable tests; loading discards any scale outside 0 to MaxScale
    /// and keeps 1.
    /// </summary>
    public const double MaxScale = 5;

    // A note on the scales at work, null while both are 1.
    public string ScalesNote
    {
        get
        {
            // Collects one clause per scale that differs from 1, formatted with up to three
            // decimals in the invariant culture. With only LostShareScale at 0.8, the note reads
            // "When predicting, lost shares are scaled by 0.8: the user's judgement, not worked
            // out from the data."
            var work = new List<string> ();
            if ( LostShareScale != 1 )
                work.Add ( $"lost shares are scaled by {LostShareScale.ToString ( "0.###", CultureInfo.InvariantCulture )}" );
            if ( GiveUpScale != 1 )
                work.Add ( $"give-up (the share of shoppers who stop looking when their substitute is missing) is scaled by {GiveUpScale.ToString ( "0.###", CultureInfo.InvariantCulture )}" );
            if ( work.Count == 0 )
                return null;

            string what = string.Join ( " and ", work );
            return $"When predicting, {what}: the user's judgement, not worked out from the data.";
        }
    }

    // Name and formula of the calculated classifications the model reads.
    public List<(string, string)> CalculatedClassifications { get; } = new();

    // A model without a rate of sale measure takes demand from the substitute data.
    public bool UsesSubstituteDemand => string.IsNullOrEmpty ( RateOfSaleMeasureCode ) && !string.IsNullOrEmpty ( SubstituteSetName );

    // Copies the document's calculated classifications that the segments' attributes and
    // rules need, with those they depend on, in calculation order.
    public void CarryCalculatedClassifications( DocumentObj document )
    {
        // Cleared first, so a null document, or one without classifications or headings, leaves
        // the model carrying none.
        CalculatedClassifications.Clear ();
        if ( document == null || document.CalculatedClassifications == null || document.ClassificationHeadings == null )
            return;

        // Seeded with every attribute name and every heading the segments' rules read; a name here
        // need not be a calculated classification.
        var needed = new HashSet<string> ( StringComparer.Ordinal );
        foreach ( CoverageSegment segment in Segments )
        {
            foreach ( CoverageAttribute attribute in segment.Attributes )
                needed.Add ( attribute.Name );
            if ( segment.Definition?.Rule != null )
                foreach ( var heading in segment.Definition.Rule.Headings () )
                    needed.Add ( heading );
        }

        // Dependencies, the document's own classifications only.
        var chosen = new List<CalculatedClassification> ();
        bool added = true;
        // Repeats whole passes until one adds nothing, because a chosen classification adds its
        // own headings to needed. One listed earlier in the document is then only picked up on a
        // later pass: if Tier reads Price and Price precedes Tier, the first pass takes Tier and
        // the second takes Price. Each pass adds an item from a finite list or ends the loop.
        while ( added )
        {
            added = false;
            foreach ( CalculatedClassification calculated in document.CalculatedClassifications )
            {
                if ( calculated == null || !calculated.IsValid || chosen.Contains ( calculated ) )
                    continue;
                // Skips names that are not needed or not among the document's classification
                // headings, so only the document's own classifications are carried.
                if ( !needed.Contains ( calculated.Name ) || !document.ClassificationHeadings.Contains ( calculated.Name ) )
                    continue;

                chosen.Add ( calculated );
                foreach ( var heading in calculated.Headings () )
                    needed.Add ( heading );
                added = true;
            }
        }

        // Classifications caught in a cycle are appended after the ordered ones rather than
        // dropped, so every chosen one is carried with its name and formula.
        var acyclic = CalculatedClassification.CalculationOrder ( chosen, out var cyclic );
        foreach ( CalculatedClassification calculated in acyclic.Concat ( cyclic ) )
            CalculatedClassifications.Add ( (calculated.Name, calculated.Formula) );
    }

    // The document's measure the model's demand is from, by its code.
    public MeasureObj DemandMeasure( DocumentObj document )
    {
        // Prefers the cached demandMeasure that PredictSales sets. That cache falls back to the
        // rate of sale measure, so after a prediction this can return that measure rather than the
        // one named by DemandMeasureCode. Without the cache, document must not be null.
        return demandMeasure ?? document.Measures.FirstOrDefault ( msr => msr.Code == DemandMeasureCode );
    }
    public MeasureObj demandMeasure;

    /// <summary>
    /// '|' separates the settings fields, so each free-text field passes through here; NextText
    /// restores the pipe, while a line break cannot be restored and loads as a space.
    /// </summary>
    static string Text ( string text )
    {
        // Holds back | as <pipe> and turns line breaks into spaces.
        return ( text ?? string.Empty ).Replace ( "|", "<pipe>" ).Replace ( "\r", " " ).Replace ( "\n", " " );
    }

    /// <summary>
    /// Base64 of the 8 raw bytes gives a 12-character field that round-trips the double exactly,
    /// NaN and infinities included, and its alphabet has no '|'. BitConverter writes and reads the
    /// bytes in the machine's order.
    /// </summary>
    static string Number ( double number )
    {
        // Numbers are saved as Base64 of their bytes.
        return Convert.ToBase64String ( BitConverter.GetBytes ( number ) );
    }

    public string SettingsString
    {
        get
        {
            // Seven fixed fields, then the cross-segment count and later the segment count, so an
            // empty model yields nine fields, the minimum FromSettingsString accepts.
            var parts = new List<string>
            {
                Text ( Name ), FormatMarker, Text ( DemandMeasureCode ), Text ( DistributionMeasureCode ), Text ( RateOfSaleMeasureCode ), TimeIndex.ToString ( CultureInfo.InvariantCulture ), Text ( SubstituteSetName ),
            };
            parts.Add ( CrossSegment.Count.ToString ( CultureInfo.InvariantCulture ) );
            // Entries follow dictionary enumeration order; loading puts them back by key, so that
            // order does not change the loaded values.
            foreach ( var excuse in CrossSegment )
            {
                parts.Add ( Text ( excuse.Key.Item1 ) );
                parts.Add ( Text ( excuse.Key.Item2 ) );
                parts.Add ( Number ( excuse.Value ) );
            }
            parts.Add ( Segments.Count.ToString ( CultureInfo.InvariantCulture ) );
            foreach ( CoverageSegment segment in Segments )
            {
                // Per segment: name, level, rule description, curve, default lost share and
                // attribute count. Only the rule's description is written, not the Rule object. A
                // null Definition writes level 0 and an empty description.
                parts.Add ( Text ( segment.Name ) );
                parts.Add ( ( segment.Definition == null ? 0 : segment.Definition.Level ).ToString ( CultureInfo.InvariantCulture ) );
                parts.Add ( Text ( segment.Definition == null ? string.Empty : segment.Definition.RuleDescription ) );
                parts.Add ( Number ( segment.Curve ) );
                parts.Add ( Number ( segment.DefaultLostShare ) );
                parts.Add ( segment.Attributes.Count.ToString ( CultureInfo.InvariantCulture ) );
                // Each attribute: name, weight, default strength, then a count and that many from,
                // to, strength triples.
                foreach ( CoverageAttribute attribute in segment.Attributes )
                {
                    parts.Add ( Text ( attribute.Name ) );
                    parts.Add ( Number ( attribute.Weight ) );
                    parts.Add ( Number ( attribute.DefaultStrength ) );
                    parts.Add ( attribute.Strengths.Count.ToString ( CultureInfo.InvariantCulture ) );
                    foreach ( var strength in attribute.Strengths )
                    {
                        parts.Add ( Text ( strength.Key.Item1 ) );
                        parts.Add ( Text ( strength.Key.Item2 ) );
                        parts.Add ( Number ( strength.Value ) );
                    }
                }
            }
            // The model's own classifications, count then name and formula: written when
            // there are any, or when the scales follow.
            bool scaled = LostShareScale != 1 || GiveUpScale != 1;
            // The count is written even when zero if scales follow. The reader takes the first
            // field after the segments as a count whenever any remain, so without it SCALES would
            // be parsed as a count and FromSettingsString would return null.
            if ( CalculatedClassifications.Count > 0 || scaled )
            {
                parts.Add ( CalculatedClassifications.Count.ToString ( CultureInfo.InvariantCulture ) );
                foreach ( var calculated in CalculatedClassifications )
                {
                    var (name, formula) = calculated;
                    parts.Add ( Text ( name ) );
                    parts.Add ( Text ( formula ) );
                }
            }
            // The judgemental scales, only when either is not 1.
            if ( scaled )
            {
                parts.Add ( ScalesMarker );
                parts.Add ( Number ( LostShareScale ) );
                parts.Add ( Number ( GiveUpScale ) );
            }
            // A scaled model with no classifications thus ends "...|0|SCALES|lost share|give-up",
            // the two numbers in Base64.
            return string.Join ( "|", parts );
        }
    }

    const string ScalesMarker = "SCALES";

    /// <summary>
    /// Reads only the first field and restores its pipes, without checking the format marker, so a
    /// name can be listed without loading the model; a null or empty string gives an empty name.
    /// </summary>
    public static string NameOf ( string settingsString )
    {
        if ( string.IsNullOrEmpty ( settingsString ) )
            return string.Empty;
        return settingsString.Split ( '|' )[ 0 ].Replace ( "<pipe>", "|" );
    }

    public static CoverageDemandModel FromSettingsString ( string settingsString )
    {
        if ( string.IsNullOrEmpty ( settingsString ) )
            return null;

        try
        {
            // Fewer than nine fields, or a second field other than the marker, is rejected before
            // parsing. A later failure throws and the catch returns null: a bad count, bad Base64,
            // too few bytes for a double, or a count running past the end.
            string[] parts = settingsString.Split ( '|' );
            if ( parts.Length < 9 || parts[ 1 ] != FormatMarker )
                return null;

            int at = 0;
            // The three readers share the cursor at and each consumes one field, so the reads
            // below must stay in the exact order SettingsString writes.
            string NextText () => parts[ at++ ].Replace ( "<pipe>", "|" );
            int NextCount () => int.Parse ( parts[ at++ ], CultureInfo.InvariantCulture );
            double NextNumber () => BitConverter.ToDouble ( Convert.FromBase64String ( parts[ at++ ] ), 0 );

            var model = new CoverageDemandModel
            {
                Name = NextText (),
            };
            at++; // the format marker, already tested above
            model.DemandMeasureCode = NextText ();
            model.DistributionMeasureCode = NextText ();
            model.RateOfSaleMeasureCode = NextText ();
            model.TimeIndex = NextCount ();
            model.SubstituteSetName = NextText ();

            int excuseCount = NextCount ();
            for ( int i = 0; i < excuseCount; i++ )
            {
                string first = NextText ();
                string second = NextText ();
                // A repeated pair overwrites the earlier value rather than throwing.
                model.CrossSegment[(first, second)] = NextNumber ();
            }

            int segmentCount = NextCount ();
            for ( int i = 0; i < segmentCount; i++ )
            {
                // A fresh segment comes with its own GroupDefinition, which is filled in here;
                // only the rule description is restored, not a Rule.
                var segment = new CoverageSegment ();
                segment.Definition.GroupName = NextText ();
                segment.Definition.Level = NextCount ();
                segment.Definition.RuleDescription = NextText ();
                segment.Curve = NextNumber ();
                segment.DefaultLostShare = NextNumber ();

                int attributeCount = NextCount ();
                for ( int j = 0; j < attributeCount; j++ )
                {
                    var attribute = new CoverageAttribute { Name = NextText () };
                    attribute.Weight = NextNumber ();
                    attribute.DefaultStrength = NextNumber ();
                    int strengthCount = NextCount ();
                    for ( int k = 0; k < strengthCount; k++ )
                    {
                        string from = NextText ();
                        string to = NextText ();
                        attribute.Strengths[(from, to)] = NextNumber ();
                    }
                    segment.Attributes.Add ( attribute );
                }

                model.Segments.Add ( segment );
            }

            // The model's own classifications, where the string goes on after the segments.
            if ( at < parts.Length )
            {
                int count = NextCount ();
                for ( int i = 0; i < count; i++ )
                {
                    string name = NextText ();
                    string formula = NextText ();
                    model.CalculatedClassifications.Add ( (name, formula) );
                }
            }

            // The judgemental scales: a string without them loads at 1.
            if ( at + 2 < parts.Length && parts[ at ] == ScalesMarker )
            {
                at++;
                double lostShareScale = NextNumber ();
                double giveUpScale = NextNumber ();
                if ( ScaleUsable ( lostShareScale ) )
                    model.LostShareScale = lostShareScale;
                if ( ScaleUsable ( giveUpScale ) )
                    model.GiveUpScale = giveUpScale;
            }

            return model;
        } catch
        {
            // Any exception from parsing yields null, the same as a rejected string.
            return null;
        }
    }

    // Predicts every product and writes the results, and the balance over the range, onto the products.
    public CoveragePredictionResult PredictSales( DocumentObj document,
                                                       List<ProductObj> inRange,
                                                       int selectedOutletIndex,
                                                       int selectedChannelIndex )
    {
        // Caches the demand measure for DemandMeasure, falling back to the rate of sale measure
        // when no measure has the demand code; it stays null when neither matches.
        demandMeasure = document.Measures.FirstOrDefault ( m => m.Code == DemandMeasureCode )
                     ?? document.Measures.FirstOrDefault ( m => m.Code == RateOfSaleMeasureCode );
        // Flags exactly the measure whose code is the rate of sale code. Every other measure is
        // cleared, and all of them are when that code is empty.
        foreach ( MeasureObj m in document.Measures )
            m.wontMissMetric = !string.IsNullOrEmpty ( RateOfSaleMeasureCode ) && m.Code == RateOfSaleMeasureCode;

        CoveragePredictionResult prediction = Predict ( document, inRange, selectedOutletIndex, selectedChannelIndex );
        // With no result every product's prediction, source and balance are reset, so figures from
        // an earlier run are not left behind; baseSales is left as it was.
        if ( prediction == null )
        {
            foreach ( ProductObj product in document.Products )
            {
                product.incrementalSales = 0;
                product.predictedSales = 0;
                product.baseSalesSource = null;
                product.balance = null;
            }

            document.hasBalance = false;
            return null;
        }

        // A balance needs a non-empty range; a null range counts as empty.
        document.hasBalance = inRange != null && inRange.Count > 0;

        if ( !document.hasBalance )
        {
            // No range to balance over: every product keeps its own prediction.
            foreach ( ProductObj product in document.Products )
            {
                // Every document product needs an entry in the prediction's dictionaries, as the
                // indexer throws for a missing key; a missing source is allowed and gives null.
                product.baseSales = prediction.BaseSales[product];
                product.predictedSales = prediction.Predicted[product];
                product.incrementalSales = prediction.Incremental[product];
                product.baseSalesSource = prediction.BaseSalesSources.TryGetValue ( product, out CoverageBaseSalesSource source ) ? source : null;
                product.balance = null;
            }

            return prediction;
        }

        CoverageBalance balance = CoverageRanging.Balance ( this, document, prediction, inRange, null );
        foreach ( ProductObj product in document.Products )
        {
            product.baseSales = prediction.BaseSales[product];
            product.predictedSales = prediction.Predicted[product];
            product.incrementalSales = prediction.Incremental[product];
            product.baseSalesSource = prediction.BaseSalesSources.TryGetValue ( product, out CoverageBaseSalesSource source ) ? source : null;

            // In-range products take the range's loss ratio as their average, the rest its gain
            // ratio; LeftOut marks products the balance lists as left out, in range or not.
            bool inRangeproduct = balance.Range.Contains ( product );
            product.balance = new CoverageProductBalance
            {
                Index = balance.Index ( product ),
                Ratio = balance.Ratio ( product ),
                Average = inRangeproduct ? balance.Total.LossRatio : balance.Total.GainRatio,
                InRange = inRangeproduct,
                LeftOut = balance.LeftOut.Contains ( product )
            };
        }

        return prediction;
    }

    // The prediction with each product's base sales source; null where the model's
    // measures or substitute set are missing.
    public CoveragePredictionResult Predict( DocumentObj document,
                                                  IEnumerable<ProductObj> inRange,
                                                  int selectedOutletIndex,
                                                  int selectedChannelIndex,
                                                  bool incremental = true )
    {
        // -1 when the model names no substitute set, the document has none, or the name is not
        // among them; the same index is passed on for the lost shares.
        int substituteIndex = string.IsNullOrEmpty ( SubstituteSetName ) || document.Substitutes == null
            ? -1 : document.Substitutes.IndexOf ( SubstituteSetName );

        var sources = new Dictionary<ProductObj, CoverageBaseSalesSource> ();

        Dictionary<ProductObj, double> baseSales;
        // Substitute demand needs the named set to exist; otherwise the prediction cannot start
        // and null is returned.
        if ( UsesSubstituteDemand )
        {
            if ( substituteIndex < 0 )
                return null;
            // Each product's total demand in the substitute data.
            baseSales = new Dictionary<ProductObj, double> ();
            foreach ( ProductObj product in document.Products )
            {
                // A product with too few substitute entries, or a null one, counts as NaN. NaN,
                // zero or negative demand becomes base sales of 0, still recorded with its source.
                double demand = product.Substitutes != null && substituteIndex < product.Substitutes.Count
                                && product.Substitutes[substituteIndex] != null
                    ? product.Substitutes[substituteIndex].totalDemand : double.NaN;
                baseSales[product] = double.IsFinite ( demand ) && demand > 0 ? demand : 0;
                sources[product] = new CoverageBaseSalesSource { Kind = CoverageBaseSalesKind.SubstituteDemand, Sales = baseSales[product] };
            }
        }
        else
        {
            MeasureObj msr = document.Measures.FirstOrDefault ( m => m.Code == RateOfSaleMeasureCode );
            MeasureObj dist = string.IsNullOrEmpty ( DistributionMeasureCode )
                ? null
                : document.Measures.FirstOrDefault ( m => m.Code == DistributionMeasureCode );

            // Both indices must be set and the rate of sale measure found; a missing distribution
            // measure is allowed and changes how BaseSales chooses figures.
            if ( selectedOutletIndex < 0 || selectedChannelIndex < 0 || msr == null )
                return null;

            baseSales = BaseSales ( document, selectedOutletIndex, selectedChannelIndex, msr, dist, sources );
        }

        // Both closures are handed to CoveragePrediction; baseSalesOf throws for a product with no
        // entry in the dictionary built above.
        Func<ProductObj, double> baseSalesOf = pr => baseSales[pr];
        Func<ProductObj, double> LostLegOf = pr => CoveragePrediction.LostShare ( pr, substituteIndex );

        CoveragePredictionResult result = CoveragePrediction.Predict ( this, document, inRange, baseSalesOf, LostLegOf, incremental );
        // Sources are attached only to a result. The substitute branch gives one to every document
        // product, the other branch one to every product in the layout.
        if ( result != null )
            result.BaseSalesSources = sources;
        return result;
    }

    // The base sales rate of each product, from the outlet's and the channel's rates of sale,
    // the channel's moved to the outlet's level, weighted by distribution where it is measured.
    public Dictionary<ProductObj, double> BaseSales( DocumentObj document, int selectedOutletIndex, int selectedChannelIndex, MeasureObj rateOfSale, MeasureObj distribution,
                                                     Dictionary<ProductObj, CoverageBaseSalesSource> sources = null)
    {
        int measureCount = document.Measures.Count;
        // NaN where the product has no figure at that position.
        static double Value ( ProductObj product, int block ) => product.Sales == null || block < 0 || block >= product.Sales.Length
            ? double.NaN : product.Sales[block];

        // Each product's Sales array holds blocks of measureCount per time slot, four time slots
        // per outlet. A position is measureCount × (outlet × 4 + TimeIndex) + measure index: with
        // 5 measures, outlet 2, TimeIndex 1 and measure index 3 that is 5 × 9 + 3 = 48.
        int outletBlockR = measureCount * selectedOutletIndex * 4 + measureCount * TimeIndex + rateOfSale.index;
        int channelBlockR = measureCount * selectedChannelIndex * 4 + measureCount * TimeIndex + rateOfSale.index;
        // Without a distribution measure both distribution positions are -1, so Value returns NaN
        // for them.
        int outletBlockD = distribution == null ? -1 : measureCount * selectedOutletIndex * 4 + measureCount * TimeIndex + distribution.index;
        int channelBlockD = distribution == null ? -1 : measureCount * selectedChannelIndex * 4 + measureCount * TimeIndex + distribution.index;

        // The ratio that moves the channel's rate of sale to the outlet's level.
        var model = new DemandModelObj { TimeIndex = TimeIndex };
        // The channel's rates are multiplied by this ratio before any comparison, so every later
        // use of the channel rate, the estimate's mix included, is at the outlet's level.
        double ratio = model.RateOfSaleRatio ( document, selectedOutletIndex, selectedChannelIndex, rateOfSale, distribution );

        var layout = CoveragePrediction.Layout ( this, document );
        // Products and their signature groups come from CoveragePrediction.Layout, so the result
        // holds an entry for each product in the layout.
        int productCount = layout.Products.Count;
        var own = new double[productCount];
        var missing = new bool[productCount];

        // Per signature: the sum and the count of the products' own positive figures.
        var share = new double[layout.SignatureCount];
        var count = new double[layout.SignatureCount];

        var rates = new (double OutletR, double ChannelR, double OutletD, double ChannelD)[productCount];

        // Without a distribution measure the outlet's rate is used where there is one,
        // else the moved channel's. With one, distribution of 30% or more uses a store's rate
        // as it is, 10% or more blends the two, below that the figure is estimated.
        var kind = new CoverageBaseSalesKind[productCount];
        var estimate = new double[productCount];
        for ( int p = 0; p < productCount; p++ )
        {
            ProductObj product = layout.Products[p];
            double rateO = Value ( product, outletBlockR );
            double rateC = Value ( product, channelBlockR ) * ratio;
            double distributionO = Value ( product, outletBlockD );
            double distributionC = Value ( product, channelBlockD );
            rates[p] = (rateO, rateC, distributionO, distributionC);

            if ( distribution == null )
            {
                bool realO = double.IsFinite ( rateO ) && rateO > 0;
                bool realC = double.IsFinite ( rateC ) && rateC > 0;
                own[p] = realO ? rateO : realC ? rateC : 0;
                kind[p] = realO ? CoverageBaseSalesKind.OutletAsItIs
                        : realC ? CoverageBaseSalesKind.ChannelAsItIs
                        : CoverageBaseSalesKind.None;
            }
            else if ( double.IsFinite ( rateO ) && double.IsFinite ( rateC )
                      && double.IsFinite ( distributionO ) && double.IsFinite ( distributionC ) )
            {
                // Distributions are percentages from 0 to 100, as the estimate below divides them
                // by 100. This branch needs all four figures finite. The outlet is tested first,
                // so an outlet at 30% wins even over a channel at 90%.
                if ( distributionO >= 30 )
                {
                    own[p] = rateO;
                    kind[p] = CoverageBaseSalesKind.Outlet;
                }
                else if ( distributionO >= 10 )
                {
                    // Distribution-weighted mean: outlet 4 at 20% and channel 6 at 40% give (4 ×
                    // 20 + 6 × 40) / 60 = 5.33; the outlet's 10% or more keeps the denominator
                    // above 0.
                    own[p] = ( rateO * distributionO + rateC * distributionC ) / ( distributionO + distributionC );
                    kind[p] = CoverageBaseSalesKind.OutletBlend;
                }
                else if ( distributionC >= 30 )
                {
                    own[p] = rateC;
                    kind[p] = CoverageBaseSalesKind.Channel;
                }
                else if ( distributionC >= 10 )
                {
                    own[p] = ( rateO * distributionO + rateC * distributionC ) / ( distributionO + distributionC );
                    kind[p] = CoverageBaseSalesKind.ChannelBlend;
                }
                else
                {
                    // Both under 10%: the figure is left for the second pass, and this product
                    // adds nothing to its signature's sum or count.
                    missing[p] = true;
                    kind[p] = CoverageBaseSalesKind.Estimated;
                }
            }
            else if ( double.IsFinite ( rateO ) && !double.IsFinite ( rateC ) )
            {
                // Only one rate is finite, and that rate is used whatever its distribution.
                own[p] = rateO;
                kind[p] = CoverageBaseSalesKind.OutletOnly;
            }
            else if ( !double.IsFinite ( rateO ) && double.IsFinite ( rateC ) )
            {
                own[p] = rateC;
                kind[p] = CoverageBaseSalesKind.ChannelOnly;
            }
            else
            {
                // Reached when neither rate is finite, or when both are but, under a distribution
                // measure, a distribution figure is NaN.
                own[p] = 0;
                kind[p] = CoverageBaseSalesKind.None;
            }

            // Only non-estimated, finite, positive figures feed the signature sums, so one
            // estimate never feeds another.
            if ( !missing[p] && double.IsFinite ( own[p] ) && own[p] > 0 )
            {
                share[layout.Signature[p]] += own[p];
                count[layout.Signature[p]]++;
            }
        }

        // Each estimated product: the similarity-weighted average of the other signatures'
        // figures, mixed with its own rates by their distribution.
        for ( int p = 0; p < productCount; p++ )
        {
            if ( !missing[p] )
                continue;
            int ownClass = layout.Signature[p];
            double total = 0;
            double alike = 0;
            for ( int q = 0; q < layout.SignatureCount; q++ )
            {
                total += layout.Similarity[ownClass, q] * share[q];
                alike += layout.Similarity[ownClass, q] * count[q];
            }

            // The similarity-weighted sum over the similarity-weighted count is a weighted mean of
            // the products' own figures; with no similar figures at all the average is 0.
            double average = alike > 0 ? total / alike : 0;
            estimate[p] = average;
            var (rateO, rateC, distributionO, distributionC) = rates[p];
            // The average fills the distribution neither store covers: average 10, outlet 4 at 5%
            // and channel 6 at 8% give 10 × 0.87 + 0.2 + 0.48 = 9.38. All four figures are finite
            // here, as the Estimated branch required.
            own[p] = average * ( 1 - distributionO / 100 - distributionC / 100 ) + rateO * distributionO / 100 + rateC * distributionC / 100;
        }

        var baseSalesRates = new Dictionary<ProductObj, double>();
        for ( int p = 0; p < productCount; p++ )
            baseSalesRates[layout.Products[p]] = double.IsFinite ( own[p] ) && own[p] > 0 ? own[p] : 0;

        // For the gauge's hover.
        if ( sources != null )
        {
            // Both names come from the Outlets list, the channel by its own index; an index past
            // the end gives an empty name, and Describe then shows a generic label.
            string outletName = document.Outlets != null && selectedOutletIndex < document.Outlets.Count ? document.Outlets[selectedOutletIndex] : string.Empty;
            string channelName = document.Outlets != null && selectedChannelIndex < document.Outlets.Count ? document.Outlets[selectedChannelIndex] : string.Empty;
            for ( int p = 0; p < productCount; p++ )
            {
                var (rateOutlet, rateChannel, distOutlet, distChannel) = rates[p];
                // Estimate is 0 for products that were not estimated; Sales is the clamped figure
                // actually returned.
                sources[layout.Products[p]] = new CoverageBaseSalesSource
                {
                    Kind = kind[p],
                    Sales = baseSalesRates[layout.Products[p]],
                    RateOutlet = rateOutlet, RateChannel = rateChannel, DistOutlet = distOutlet, DistChannel = distChannel,
                    Ratio = ratio, Estimate = estimate[p], HasDistribution = distribution != null,
                    OutletName = outletName, ChannelName = channelName,
                };
            }
        }

        return baseSalesRates;
    }
}
