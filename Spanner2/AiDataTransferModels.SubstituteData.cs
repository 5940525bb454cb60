/*
 * Declares immutable records that carry request parameters and column mappings as plain values.
 * The positional records rely on constructor defaults, so callers and JSON input only need to
 * supply the fields they change.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Spanner2;

public static partial class AiDataTransferModels
{
    public partial record SubstituteTotalLostColumns
    {
        /// <summary>
        /// Copies the five properties out in this parameter order, so `var (code, total, lost,
        /// desc, sheet) = cols;` works; reordering these parameters silently swaps values at every
        /// such call site.
        /// </summary>
        public void Deconstruct(out string? ProductCodeColumn, out string? TotalColumn, out string? LostColumn, out string? ProductDescriptionColumn, out string? SheetName)
        {
            ProductCodeColumn = this.ProductCodeColumn;
            TotalColumn = this.TotalColumn;
            LostColumn = this.LostColumn;
            ProductDescriptionColumn = this.ProductDescriptionColumn;
            SheetName = this.SheetName;
        }
    }

    /// <summary>
    /// Both codes are nullable, so a match can hold one code while the other is null.
    /// </summary>
    public record SubstituteProductMatch(string? ImportCode, string? SpannerCode);

    /// <summary>
    /// Omitted arguments take these defaults, so a bare request asks for "Summary" content at
    /// "Groups" detail, capped at 200 rows.
    /// </summary>
    public record GetSubstituteDataRequest(
        string Content = "Summary",
        string? DataSetName = null,
        List<string>? ProductIDs = null,
        List<string>? Classifications = null,
        List<SubstituteGroupRequest>? Groups = null,
        double? Threshold = null,
        string Detail = "Groups",
        int MaxRows = 200);

    /// <summary>
    /// Only the name is required; the product list may be null.
    /// </summary>
    public record SubstituteGroupRequest(string Name, List<string>? ProductIDs);

    public partial record DemandModelRequest(
        string Action = "Get",
        string? Content = null,
        string? Name = null,
        string? DataSetName = null,
        List<DemandModelSegmentRequest>? Segments = null,
        bool? FitWeights = null,
        int? MaxAttributes = null,
        bool Preview = false,
        bool SaveToSettings = false,
        bool AsDefault = false,
        string? DemandMeasure = null,
        string? DistributionMeasure = null,
        string? RateOfSaleMeasure = null,
        string? Time = null,
        string? Segment = null,
        string? Attribute = null,
        string? Range = null,
        string? Planogram = null,
        List<string>? ProductIDs = null,
        List<string>? Add = null,
        List<string>? Remove = null,
        string? CompareWith = null,
        int MaxRows = 50,
        List<string>? Classifications = null,
        double? LostShareScale = null,
        double? GiveUpScale = null);
}
