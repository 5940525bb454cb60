/*
 * Declares immutable positional records nested in a static partial class, used only as data
 * carriers; each record gets value-based equality and copying through with-expressions.
 */
using System;
using System.Collections.Generic;

namespace Spanner2
{
public static partial class AiDataTransferModels
{
    public record FittingPositionOrder (string FittingID, List<string> OrderedPositionIDs);
    public record IDValuePair (string ID, string Value);
    /// <summary>
    /// Options and OptionSettings default to null when omitted, so code that reads them must handle
    /// null rather than an empty value.
    /// </summary>
    public record BasicModelConfig (Int32 Index, string Route, string Region, string Model, string Description, string Options = null, List<StringStringStringObj> OptionSettings = null);
    public record BasicModelOptions (string Type, string Key, string Option, string Values);
    public record AllowedModelsSE8 (string Allowed);
    public record ReportMetricRequest(string MetricName, string OutputFormat);
    /// <summary>
    /// Record equality compares these List members by reference, so two requests holding lists with
    /// identical contents are still unequal.
    /// </summary>
    public record AnalyticsReportRequest(string Dimension, List<ReportMetricRequest> Metrics, List<ClassificationFilter> ProductScope, List<string> PlanogramScope);

    public partial record ShelvesFaceUpRequest(
        List<ShelFaceUp> TargetSpaceByShelf,
        string returnResults = null,
        string Method = null);
}
}
