/*
 * Declares immutable records, nested in a static partial class, that carry spreadsheet read
 * requests and Excel import template definitions; a template record nests inside its create
 * request.
 */
using System.Collections.Generic;

namespace Spanner2
{
	public static partial class AiDataTransferModels
	{
		/// <summary>
		/// Only FilePath is required; RequestType defaults to "Data" and the limit and filter
		/// parameters default to null, so callers may omit them.
		/// </summary>
		public record GetSpreadsheetDataRequest(
			string FilePath,
			string RequestType = "Data",
			List<string>? SheetNames = null,
			int? MaxRows = null,
			int? MaxColumns = null,
			int? Rounding = null,
			List<string>? RowOrColumnIDs = null);

		/// <summary>
		/// Omitting executeNow and save leaves both true.
		/// </summary>
		public record CreateExcelClassificationsImportTemplateRequest(
			ExcelClassificationsImportTemplate TemplateDefinition,
			bool executeNow = true,
			bool save = true);

		/// <summary>
		/// TemplateName and FieldMaps are nullable, so a template can be built without either.
		/// </summary>
		public record ExcelClassificationsImportTemplate(
			string? TemplateName,
			string FilePath,
			string SheetName,
			int HeaderRow,
			string ExcelKeyHeader,
			string ExcelIDTransform,
			string SpannerKey,
			List<ExcelClassificationsImportFieldMap>? FieldMaps);

		/// <summary>
		/// One entry per mapped column: an Excel heading paired with a Spanner code.
		/// </summary>
		public record ExcelClassificationsImportFieldMap(
			string ExcelHeading,
			string SpannerCode);

		public partial record CreateSalesDataImportTemplateRequest(
			SalesDataImportTemplate TemplateDefinition,
			List<string>? ExecutionStages,
			SalesDataUnmatchedFilter? UnmatchedFilter,
			List<SalesDataProductMatch>? ManualProductMatches,
			List<PlanogramOutletAssignment>? PlanogramOutletAssignments,
			bool save,
			ProductMatchFileSource? ProductMatchFile = null);
	}
}
