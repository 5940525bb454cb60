using System.Collections.Generic;

namespace Spanner2
{
    public static partial class AiDataTransferModels
    {
        /// <summary>
        /// Records give value equality, so two templates with the same values compare equal even
        /// when held in different instances.
        /// </summary>
        public partial record SalesDataImportTemplate(
            string TemplateName,
            string FilePath,
            string ProductIDCode,
            string DescriptionCodes,
            string MeasureCode,
            string OutletCode,
            string TimeCodes,
            string SheetSelectionMode,
            List<string> SheetNames,
            DocumentTimePeriodUpdate ChangeDocumentTimePeriods,
            List<SalesDataDimensionMatch> DimensionMatches,
            List<SalesDataCalculation> ImportCalculations,
            List<SalesDataClassificationUpdate> ClassificationUpdates,
            List<SalesDataCustomCommand> CustomCommands,
            string MatchDirection,
            string DataUpdateMode,
            bool UpdateProductMatches,
            bool AddUnmatchedProducts);
        /// <summary>
        /// One external description can map to several Spanner descriptions, so the list may hold
        /// more than one entry.
        /// </summary>
        public record SalesDataDimensionMatch(string Dimensions, string ExternalDescription, List<string> SpannerDescriptions);
        public record SalesDataCalculation(string TargetMeasure, string Formula);
        public record SalesDataClassificationUpdate(string ClassificationName, string ColumnCode);
        /// <summary>
        /// Parameters default to null so commands that need fewer than two arguments can omit them.
        /// </summary>
        public record SalesDataCustomCommand(string Command, string? Parameter1 = null, string? Parameter2 = null);
        public record SalesDataProductMatch(string SpannerProductID, string ExcelProductID);
        public record PlanogramOutletAssignment(string PlanogramIDOrName, string? SelectedOutlet = null, string? SelectedChannel = null);
        /// <summary>
        /// All members are optional; null means the caller left that period unspecified, not zero.
        /// </summary>
        public record DocumentTimePeriodUpdate(int? Time1 = null, int? Time2 = null, string? Latest = null, string? Previous = null);
        /// <summary>
        /// Every member has a default, so an empty filter is valid; UnmatchedToReturn alone
        /// defaults to the text "0 to 99" rather than null.
        /// </summary>
        public partial record SalesDataUnmatchedFilter(List<string>? SpannerPositionFilter = null, List<ClassificationFilter>? SpannerClassificationFilters = null, string? FilterByMeasure = null, string? FilterByOutlet = null, string? FilterByTime = null, double? MinSalesValue = null, double? MaxSalesValue = null, string? UnmatchedToReturn = "0 to 99");
    }
}
