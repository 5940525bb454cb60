/*
 * Request records for cloning products, searching a product library and creating one, plus the
 * library definition they share. A library is picked by name or by an inline
 * ProductLibraryInterface that gives a source file, table and field maps. The records only carry
 * data.
 */
using System.Collections.Generic;

namespace Spanner2;

public static partial class AiDataTransferModels
{
    /// <summary>
    /// Either ProductLibraryName or LibraryDefinition may be given; both default to null, so a
    /// request with neither names no library. Unverified defaults to true as in AddProductsRequest.
    /// </summary>
    public partial record CloneProductsRequest(
        List<ProductClone> Clones,
        bool Unverified = true,
        string ProductLibraryName = null,
        ProductLibraryInterface LibraryDefinition = null
    );

    /// <summary>
    /// UPC and both dictionaries default to null and Predecessor to false, so a clone needs only
    /// SourceID, ID and Name.
    /// </summary>
    public record ProductClone(
        string SourceID,
        string ID,
        string Name,
        string UPC = null,
        Dictionary<string, object> Classifications = null,
        Dictionary<string, object> Properties = null,
        bool Predecessor = false
    );

    /// <summary>
    /// Picks a library the same two ways as CloneProductsRequest; MaxResults defaults to 10.
    /// </summary>
    public record SearchProductLibraryRequest(
        List<string> SearchTerms,
        string ProductLibraryName = null,
        ProductLibraryInterface LibraryDefinition = null,
        int MaxResults = 10
    );

    /// <summary>
    /// Only LibraryDefinition is required; save defaults to true.
    /// </summary>
    public record CreateProductLibraryRequest(
        ProductLibraryInterface LibraryDefinition,
        string Command = null,
        bool save = true,
        List<ClassificationFilter> ExportFilter = null
    );

    /// <summary>
    /// CustomCommands is the only optional member and defaults to null.
    /// </summary>
    public record ProductLibraryInterface(
        string InterfaceName,
        string FilePath,
        string FileType,
        string TableName,
        List<LibraryFieldMap> FieldMaps,
        List<string> CustomCommands=null
    );

    /// <summary>
    /// ScalingFactor has no default, so each map must supply one.
    /// </summary>
    public record LibraryFieldMap(
        string ExternalFieldName,
        string SpannerFieldName,
        double ScalingFactor
    );

}
