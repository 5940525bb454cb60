/*
 * Declares immutable positional records nested in a static partial class; each only carries values
 * and gets value-based equality, with no other behavior.
 */
using System.Collections.Generic;

namespace Spanner2
{
    public static partial class AiDataTransferModels
    {
        /// <summary>
        /// Record equality compares the list by reference, so copies holding equal descriptions in
        /// different lists are unequal.
        /// </summary>
        public record SalesDataDimensionMatch(string Dimensions, string ExternalDescription, List<string> SpannerDescriptions);
        public record SalesDataCalculation(string TargetMeasure, string Formula);
        public record SalesDataClassificationUpdate(string ClassificationName, string ColumnCode);
        public record SalesDataCustomCommand(string Command, string? Parameter1 = null, string? Parameter2 = null);
        public record SalesDataProductMatch(string SpannerProductID, string ExcelProductID);
        public record PlanogramOutletAssignment(string PlanogramIDOrName, string? SelectedOutlet = null, string? SelectedChannel = null);
        /// <summary>
        /// Every field is optional and defaults to null.
        /// </summary>
        public record DocumentTimePeriodUpdate(int? Time1 = null, int? Time2 = null, string? Latest = null, string? Previous = null);
    }
}
