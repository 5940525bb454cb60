namespace Spanner2;

/// <summary>
/// What an automation command touches. The order matters: everything after Query changes
/// something, so a read-only batch may hold only View and Query commands; Interactive
/// commands need the user and are never offered to the AI.
/// </summary>
public enum AutomationEffect
{
    /// <summary>Changes only what is shown (selection, zoom, tabs)</summary>
    View,
    /// <summary>Reads data and reports it</summary>
    Query,
    /// <summary>Opens or creates a document</summary>
    Open,
    /// <summary>Changes the selected document</summary>
    Document,
    /// <summary>Writes files</summary>
    Files,
    /// <summary>Changes Spanner's settings</summary>
    Settings,
    /// <summary>Needs the user at a dialog</summary>
    Interactive
}
