/*
 * Defines the request shapes for demand-model actions and sales-data import templates. A 26-value
 * deconstructor unpacks a DemandModelRequest into locals. That request's Segments list carries
 * DemandModelSegmentRequest items. SalesDataImportTemplate is a positional record whose trailing
 * parameters default to fixed strings, true/false flags or null lists.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Spanner2
{
    public static partial class AiDataTransferModels
    {
        public partial record DemandModelRequest
        {
            /// <summary>
            /// A positional pattern such as var (a, b, ...) = request must name all 26 variables in
            /// exactly this parameter order. The grouped tuple assignments copy each member
            /// straight across. The List outputs are the record's own list references, so changing
            /// them changes the request. Nullable values such as FitWeights or LostShareScale come
            /// out null when unset.
            /// </summary>
            public void Deconstruct(out string Action, out string Content, out string Name, out string DataSetName,
                out List<DemandModelSegmentRequest> Segments, out bool? FitWeights, out int? MaxAttributes,
                out bool Preview, out bool SaveToSettings, out bool AsDefault,
                out string DemandMeasure, out string DistributionMeasure, out string RateOfSaleMeasure,
                out string Time, out string Segment, out string Attribute, out string Range, out string Planogram,
                out List<string> ProductIDs, out List<string> Add, out List<string> Remove,
                out string CompareWith, out int MaxRows, out List<string> Classifications,
                out double? LostShareScale, out double? GiveUpScale)
            {
                (Action, Content, Name, DataSetName) = (this.Action, this.Content, this.Name, this.DataSetName);
                (Segments, FitWeights, MaxAttributes) = (this.Segments, this.FitWeights, this.MaxAttributes);
                (Preview, SaveToSettings, AsDefault) = (this.Preview, this.SaveToSettings, this.AsDefault);
                (DemandMeasure, DistributionMeasure, RateOfSaleMeasure) = (this.DemandMeasure, this.DistributionMeasure, this.RateOfSaleMeasure);
                (Time, Segment, Attribute, Range, Planogram) = (this.Time, this.Segment, this.Attribute, this.Range, this.Planogram);
                (ProductIDs, Add, Remove) = (this.ProductIDs, this.Add, this.Remove);
                (CompareWith, MaxRows, Classifications) = (this.CompareWith, this.MaxRows, this.Classifications);
                (LostShareScale, GiveUpScale) = (this.LostShareScale, this.GiveUpScale);
            }
        }

        /// <summary>
        /// Only Name is required. new DemandModelSegmentRequest("X") leaves Rule, NewName,
        /// Attributes, Curve and DefaultLostShare all null. Attributes holds raw JsonElement
        /// values, so each entry can be any JSON shape. Record equality compares the Attributes
        /// list by reference, not by contents.
        /// </summary>
        public record DemandModelSegmentRequest(
            string Name,
            string Rule = null,
            string NewName = null,
            List<JsonElement> Attributes = null,
            double? Curve = null,
            double? DefaultLostShare = null);

        public partial record SalesDataImportTemplate(
            string TemplateName,
            string FilePath,
            string ProductIDCode,
            string DescriptionCodes,
            string MeasureCode,
            string OutletCode,
            string TimeCodes,
            string SheetSelectionMode = "All",
            List<string> SheetNames = null,
            DocumentTimePeriodUpdate ChangeDocumentTimePeriods = null,
            List<SalesDataDimensionMatch> DimensionMatches = null,
            List<SalesDataCalculation> ImportCalculations = null,
            List<SalesDataClassificationUpdate> ClassificationUpdates = null,
            List<SalesDataCustomCommand> CustomCommands = null,
            string MatchDirection = "to Spanner",
            string DataUpdateMode = "UpdateOnly",
            bool UpdateProductMatches = true,
            bool AddUnmatchedProducts = false);
    }
}
