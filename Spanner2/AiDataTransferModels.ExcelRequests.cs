using System.Text.Json;

namespace Spanner2;

public static partial class AiDataTransferModels
{
    // --- MCP Faces ---

    /// <summary>
    /// Optional parameters to filter the unmatched items returned by GetSalesDataUnmatchedToLookupsSummary.
    /// </summary>
    /// <param name="SpannerPositionFilter">Optional list of positions to limit results to. Null returns all positions.</param>
    /// <param name="SpannerClassificationFilters">Prioritised list of classification filters. Use position filter (column "*") for products matching positions not yet in a planogram. Use the result column (column "~") to match on match status — e.g. "No OTC Product Match" finds products still waiting for auto-match, "No OTS Product Match" excludes already-matched exclusions and concessions. Targeting co-ordinates with classifications outside the spanner position list (e.g. EntityName) — remaining sales are allocated to co-ordinates sharing the same classification, split proportionally by quantity. Leave null to return all unmatched products.</param>
    /// <param name="FilterByMeasure">Optional measure column name to filter results to (e.g. "Value Sales", "Retail Sales", "DeadWeight"). Always provide this when you need sales values — without a measure filter quantity (GrossVolume) and pack size (UOM) are also returned, which users do not need to see. Provide this when a specific measure is required.</param>
    /// <param name="FilterByOutlet">Optional outlet class/channel name to filter results to (e.g. "Discounter", "Major Grocery").</param>
    /// <param name="FilterByTime">Optional time period to filter results to (e.g. "2026-01").</param>
    /// <param name="MinSalesValue">Optional minimum sales value threshold. Items with TotalSalesValue below this are excluded.</param>
    /// <param name="MaxSalesValue">Optional maximum sales value threshold. Items with TotalSalesValue above this are excluded.</param>
    /// <param name="UnmatchedToReturn">Required. "OTC" for conversion (OTS/Other Spanner) and bridge unmatched sheets; "OTS" for exclusion and concession unmatched sheets. Prevents showing products that are already allocated elsewhere or already in the lookup sheet.</param>
    /// <remarks>Every member has a default, so an empty filter is valid; UnmatchedToReturn alone
    /// defaults to the text "0 to 99" rather than null.</remarks>
    public partial record SalesDataUnmatchedFilter(
        List<string>? SpannerPositionFilter = null,
        List<ClassificationFilter>? SpannerClassificationFilters = null,
        string? FilterByMeasure = null,
        string? FilterByOutlet = null,
        string? FilterByTime = null,
        double? MinSalesValue = null,
        double? MaxSalesValue = null,
        string? UnmatchedToReturn = "0 to 99");


    /// <summary>
    /// Parameters for cloning a planogram by writing new name and supplier code fields to Excel.
    /// IDNamePairs maps new Supplier Code IDs to their corresponding Planogram Name, e.g. {"999882":"Store A - Category > Subcategory - Range - Bay"}.
    /// </summary>
    /// <param name="IDNamePairs">Dictionary of new IDs to names for cloning the planogram.</param>
    public record ClonePlanogramRequest(Dictionary<string, string> IDNamePairs);

    /// <summary>
    /// Compares two planogram datasets and reports on product additions, removals, and changes.
    /// </summary>
    /// <param name="FromID">The source manufacturer + supplier code, e.g. "SPAN123456".</param>
    /// <param name="ToID">The target manufacturer + supplier code, e.g. "SPAN654321".</param>
    /// <param name="ListAddedProducts">Whether to include products added to the planogram.</param>
    /// <param name="ListRemovedProducts">Whether to include products removed from the planogram.</param>
    /// <param name="ListRetainedProducts">Whether to include products retained in both versions.</param>
    /// <param name="Classification">Groups results by an optional classification, e.g. "SupplierCode", "ItemCode", "PlanogramName". Leave empty to skip grouping.</param>
    /// <param name="ReportFilter">Optional classification filters to narrow results. Leave empty for no filtering.</param>
    public record CompareTwoPlanogramsRequest(
        string FromID,
        string ToID,
        bool ListAddedProducts,
        bool ListRemovedProducts,
        bool ListRetainedProducts,
        string Classification,
        List<ClassificationFilter>? ReportFilter = null);

    /// <summary>
    /// Replaces the entire contents of a sheet in an Excel lookup file with a new set of key→value pairs.
    /// Used to update match codes, e.g. replacing SPAN! TESTING 2 SECONDARYPLCODES to SPAN! TESTING 2 CODES with updated 16-digit planogram IDs.
    /// </summary>
    /// <param name="FilePath">Full path to the .xlsx file.</param>
    /// <param name="SheetName">Name of the sheet to replace contents in.</param>
    /// <param name="KeyColumn">Name of the column containing the lookup key, e.g. "SALES CODE".</param>
    /// <param name="SpannerKey">Name of the column containing the spanner code, e.g. "SPANNER KEY".</param>
    /// <param name="MatchColumn">Name of the column containing the match value, e.g. "PLANOGRAM CODE".</param>
    /// <param name="KeysCodes">Dictionary of key→code pairs to write to the sheet.</param>
    public record UpdateExcelMatchesRequest(
        string FilePath,
        string SheetName,
        string KeyColumn,
        string SpannerKey,
        string MatchColumn,
        Dictionary<string, string> KeysCodes);


    /// <summary>
    /// A single cell update with address, value, and optional type.
    /// </summary>
    /// <param name="Address">Excel cell address, e.g. "A1", "B3".</param>
    /// <param name="Value">The cell value to write.</param>
    /// <param name="Type">Cell type: "string" (default), "number", or "formula".</param>
    public record ExcelCellUpdate(string Address, JsonElement Value, string? Type = null);

    /// <summary>
    /// Multi-cell Excel write request with column address support.
    /// </summary>
    /// <param name="FilePath">Full path to the .xlsx file.</param>
    /// <param name="SheetName">Name of the sheet to update. Uses first sheet if not specified.</param>
    /// <param name="Cells">List of cell updates with address, value, and optional type.</param>
    public record WriteToExcelRequest(
        string FilePath,
        string? SheetName = null,
        List<ExcelCellUpdate>? Cells = null);


    /// <summary>
    /// Request to search for files in a directory, optionally recursive.
    /// </summary>
    /// <param name="Folder">The directory path to search.</param>
    /// <param name="Pattern">Optional glob pattern to filter files, e.g. "*.xlsx".</param>
    /// <param name="Subfolders">Whether to search subdirectories recursively.</param>
    public partial record SearchDirectoryRequest(
        string Folder,
        string? Pattern = null,
        bool Subfolders = false);
}
