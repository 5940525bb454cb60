namespace Spanner2;

/// <summary>
/// Permissions can be listed as trailing arguments; omitting them gives an empty array.
/// </summary>
public record AutomationCommandInfo(string Name, string? Parameter1, string? Parameter2, string AiDescription, AutomationEffect Effect, bool Slow, params AiTools.AiPermission[] Permissions);
