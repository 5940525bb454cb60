namespace Spanner2;

/// <summary>
/// Permissions can be listed as trailing arguments; omitting them gives an empty array.
/// IsInteractive marks a slow command that shows its progress to the user (listed to the AI as Slow).
/// </summary>
public record AutomationCommandInfo(string Name, string? Parameter1, string? Parameter2, string AiDescription, AutomationEffect Effect, bool IsInteractive = false, params AiTools.AiPermission[] Permissions);
