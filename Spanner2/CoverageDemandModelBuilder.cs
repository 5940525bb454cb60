using System;
using System.Collections.Generic;

namespace Spanner2
{
    /// <summary>
    /// Everything the user supplies before we can grow segments.
    /// </summary>
    public sealed class CoverageBuildRequest
    {
        public int TimeIndex;
        public string Name = "Coverage model";

        /// <summary>
        /// Measure codes default to empty strings rather than null.
        /// </summary>
        public string DemandMeasureCode = string.Empty;

        public string DistributionMeasureCode = string.Empty;

        public string RateOfSaleMeasureCode = string.Empty;

        /// <summary>
        /// Each entry pairs a display caption with a code; the two are kept together so neither has
        /// to be looked up from the other.
        /// </summary>
        public List<(string Caption, string Code)> Segments = new List<(string Caption, string Code)>();

        /// <summary>
        /// Attribute name mapped to its list of values.
        /// </summary>
        public Dictionary<string, List<string>> Attributes = new Dictionary<string, List<string>>();

        public int MaxAttributes = 3;
        public int MaxValues = 12;
        public double MinGain = 0.02;

        public double MinCoverage = 0.80;

        public bool FitWeights = true;

        public double LostShareScale = 1.0;

        public double GiveUpScale = 1.0;

        public Dictionary<string, Dictionary<string, double>> Weights = new Dictionary<string, Dictionary<string, double>>();
    }

    /// <summary>
    /// What came back for one segment.
    /// </summary>
    public sealed class CoverageSegmentReport
    {
        public string Name;

        public int Products;
        public int ProductsWithData;

        public double Demand, LostShare, WithinShare, ToOtherSegmentsShare, Explained;

        public double Curve;

        /// <summary>
        /// Starts at TooLittleData, so a report that is never filled in already carries that
        /// source.
        /// </summary>
        public CurveSource CurveFrom = CurveSource.TooLittleData;

        public string Note;

        public CurveFit CurveFit;

        public CurveFit OverallFit;

        /// <summary>Attributes actually used, with how thoroughly each one split the demand.</summary>
        public List<(string Attribute, int Values, double Explained)> Used = new List<(string, int, double)>();

        /// <summary>Final importance weights.</summary>
        public List<(string Label, double Weight)> Weights = new List<(string, double)>();

        /// <summary>Attributes that were offered but didn't help — and why.</summary>
        public List<(string Attribute, string Reason)> NotUsed = new List<(string, string)>();

        public List<(string Segment, double Observed, double Model)> Checks = new List<(string, double, double)>();

        public List<(string Attribute, double Coverage)> Coverage = new List<(string, double)>();

        public double OutsideShare;
        public List<double> ChecksOutside = new List<double>();
    }

    /// <summary>
    /// Minimum conditions a segment's curve fit must meet, plus the fitted value and the gaps
    /// measured against it.
    /// </summary>
    public sealed class CurveFit
    {
        /// <summary>
        /// MinProducts and MinStaying are shared by every fit, so changing either one moves the
        /// threshold for all segments at once.
        /// </summary>
        public const int MinProducts = 8;
        public const double MinStaying = 0.6;

        public int Products;

        public double Staying;

        public bool Fitted;

        public double Curve;

        /// <summary>
        /// Gap and GapWithNone start as NaN, so a fit that never got that far reads as "not
        /// computed" rather than as zero.
        /// </summary>
        public double Gap = double.NaN;
        public double GapWithNone = double.NaN;
    }

    /// <summary>
    /// Everything a build produces: the model, what each segment looked like on the way there,
    /// the products left unallocated, and any error.
    /// </summary>
    public sealed class CoverageBuildResult
    {
        public CoverageDemandModel Model;
        public List<CoverageSegmentReport> Segments = new List<CoverageSegmentReport>();
        public List<ProductObj> Unallocated = new List<ProductObj>();

        public List<ProductObj> InSeveralSegments = new List<ProductObj>();

        public List<(string Segment, double Observed, double Model)> Checks = new List<(string, double, double)>();

        /// <summary>
        /// Share of demand carried by the products in Unallocated.
        /// </summary>
        public double UnallocatedDemandShare;
        public List<double> ChecksOutside = new List<double>();
        public string Error;
    }
}
