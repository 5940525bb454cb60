namespace Spanner2;

/// <summary>
/// Contains strongly-typed request models for JSON automation commands.
/// These models are used to deserialize the JSON commands sent by the AI into
/// typed C# objects before execution.
/// </summary>
public static partial class AiDataTransferModels
{
    /// <summary>
    /// Only Type is required; every other value stays null when the JSON omits it.
    /// </summary>
    public record SetHighlightRequest(
        string Type,
        string? Scope = null,
        string? Classification = null,
        string? Measure = null,
        string? Outlet = null,
        string? Time = null,
        string? CalculatedMeasure = null,
        string? Property = null,
        double? Min = null,
        double? Max = null,
        double? Step = null,
        Dictionary<string, string>? Colours = null,
        string? SaveAs = null,
        string? ColourScale = null,
        bool? OutsideRange = null);

    public record SetPositionLabelsRequest(
        string? Option = null,
        string? Content = null,
        string? Style = null,
        string? Visibility = null);

    /// <summary>
    /// ArchiveLibraryName stays null when no archive library is given.
    /// </summary>
    public record DeleteFromProductLibraryRequest(
        string ProductLibraryName,
        List<string> IDs,
        string? ArchiveLibraryName = null);

    /// <summary>
    /// A named setting is changed by adding or removing entries; Add and Remove stay null when a
    /// command leaves them out, so code reading them must handle null as well as an empty list.
    /// </summary>
    public record ChangeSettingsRequest(
        string SettingName,
        List<string>? Rows = null,
        List<SettingEntry>? Add = null,
        List<string>? Remove = null);

    /// <summary>
    /// Criteria, Commands, PresetType and Properties are optional, so one entry shape serves
    /// settings that need only some of them.
    /// </summary>
    public partial record SettingEntry(
        string Name,
        string? Criteria = null,
        List<AutomationCommand>? Commands = null,
        string? PresetType = null,
        Dictionary<string, string>? Properties = null);
}
