using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Spanner2;

public static partial class AiDataTransferModels
{
    public partial record CreateSalesDataImportTemplateRequest
    {
    }

    /// <summary>
    /// Points to an Excel file containing product code mappings between coding systems.
    /// The sheet must contain a column with import supplier product codes and a column
    /// with Spanner internal MF codes.
    /// </summary>
    public record ProductMatchFileSource(
        [Description("Path to the Excel file containing product code mappings.")]
        string FilePath,
        [Description("Sheet name to read. If omitted, the first sheet is used.")]
        string? SheetName = null,
        [Description("Column header containing import supplier product codes.")]
        string? ImportCodeColumn = null,
        [Description("Column header containing Spanner internal MF codes.")]
        string? SpannerCodeColumn = null);

    /// <summary>Request model for import substitute data.</summary>
    public record ImportSubstituteDataRequest(
        [Description("Dataset name (e.g., '2026_supplier_substitutes_worcester'). Omit for default.")]
        string? DataSetName = null,
        [Description("'Update' metadata only, or 'UpdateSales' to also import sales data.")]
        string Mode = "Update",
        [Description("Path to the Excel file containing the substitute relationship data.")]
        string? FilePath = null,
        [Description("Column definitions for the primary substitute matrix (TOTAL SALES, TOTAL LOST, and product list).")]
        SubstituteTransferColumns? Transfers = null,
        [Description("Optional column definitions for the secondary TOTAL SALES / TOTAL LOST matrix.")]
        SubstituteTotalLostColumns? TotalLost = null,
        [Description("Optional regex pattern to filter code columns (e.g., '^(SP|SM|NP)'). Only matching columns become transfer targets.")]
        string? CodePattern = null,
        [Description("Optional external file mapping import supplier product codes to Spanner internal MF codes.")]
        ProductMatchFileSource? ProductMatchFile = null,
        [Description("Optional user-confirmed product codes when fuzzy matching is disabled.")]
        List<SubstituteProductMatch>? ProductMatches = null,
        [Description("When true, shows what would be written without committing. Default: false.")]
        bool Preview = false);

    /// <summary>Specifies the Excel columns that make up the substitute relationship matrix.</summary>
    public record SubstituteTransferColumns(
        [Description("Column header for the primary product code column.")]
        string ProductCodeColumn,
        [Description("One or more column groups for substitute product codes, counts, and optional alternative codes/descriptions.")]
        List<SubstituteColumnGroup> Substitutes,
        [Description("Column header for optional alternative product descriptions matching the code column.")]
        string? ProductDescriptionColumn = null,
        [Description("Optional sheet name. If omitted, the first sheet is used.")]
        string? SheetName = null);

    /// <summary>A group of columns defining one substitute relationship type.</summary>
    public record SubstituteColumnGroup(
        [Description("Column header containing substitute product codes.")]
        string CodeColumn,
        [Description("List of column headers containing count/amount values for each section.")]
        List<string> AmountColumns,
        [Description("Optional column header containing alternative descriptions for substitute codes.")]
        string? DescriptionColumn = null);

    /// <summary>Optional secondary substitute matrix with TOTAL SALES and TOTAL LOST columns.</summary>
    public partial record SubstituteTotalLostColumns(
        [Description("Column header for the product code column (may be the same as the primary).")]
        string ProductCodeColumn,
        [Description("Column header containing total sold count per product.")]
        string? TotalColumn = null,
        [Description("Column header containing total lost count per product.")]
        string? LostColumn = null,
        [Description("Optional column header containing product descriptions.")]
        string? ProductDescriptionColumn = null,
        [Description("Optional sheet name. If omitted, the first sheet is used.")]
        string? SheetName = null);
}
