/*
 * Applies a change_settings request to the stored application settings. ChangeSettings normalises
 * the setting name and the Rows, Remove and Add arguments, then sends each list to
 * ChangeListSetting, RemoveNamedSettings or AddNamedSettings, depending on the kind of change that
 * list accepts. AddNamedSettings runs SaveAutomation or SavePresetFixture for each entry, saves
 * the settings once, and for automations reloads them and refreshes the menu. ListKey and
 * ListValue turn a stored row into the name that identifies it and the form GetSettings shows.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using static Spanner2.AiDataTransferModels;
using static Spanner2.AiTools.AiPermission;

namespace Spanner2;

public static partial class AiTools
{
    // The named lists in a change_settings call: the plain lists take Rows, the whole new
    //  list, one row per line; automations and preset fixtures take Add, entry objects that
    //  add or replace the entries they name, and Remove, names to remove; the other lists
    //  take only Remove, the names to remove
    [RequiresUIThread]
    public static string ChangeSettings(JsonElement arguments, string callID = "")
    {
        try
        {
            var request = JsonSerializer.Deserialize<ChangeSettingsRequest>(
                arguments, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Removing spaces and lowering case makes "Image Search Methods" match
            // "imagesearchmethods". A missing name becomes empty and falls to the default case.
            var setting = (request?.SettingName ?? string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
            // Null rows, trailing CR/LF and rows that are blank after trimming are dropped. Rows
            // stays null only when the argument was omitted, so an explicit empty list still
            // reaches ChangeListSetting, while an omitted one is refused below.
            var rows = request?.Rows?.Where(r => r != null).Select(r => r.TrimEnd('\r', '\n'))
                .Where(r => r.Trim().Length > 0).ToList();
            // Blank names are dropped and the rest trimmed, so " Weekly " removes "Weekly".
            var remove = request?.Remove?.Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()).ToList();
            var add = request?.Add?.Where(a => a != null).ToList();

            switch (setting)
            {
                case "imagesearchmethods":
                case "defaultclassifications":
                case "defaultmeasures":
                case "defaultcalculatedmeasures":
                case "positionlabels":
                    if (rows == null)
                        return "Not changed: " + request!.SettingName +
                            " takes Rows, the whole new list in the columns GetSettings shows";
                    return ChangeListSetting(setting, rows);
                case "presetfixtures":
                case "automations":
                    // Removals run before additions, so one call can remove some entries and add
                    // others. The two reports are joined by a newline.
                    if (add?.Count > 0)
                        return (remove?.Count > 0 ? RemoveNamedSettings(setting, remove) + "\n" : string.Empty) +
                            AddNamedSettings(setting, add);
                    if (remove == null || remove.Count == 0)
                        return "Not changed: " + request!.SettingName + " takes Add, the entries to add or " +
                            "replace, or Remove, the names to remove";
                    return RemoveNamedSettings(setting, remove);
                case "savedhighlights":
                case "exporttemplates":
                case "productlibraries":
                case "excelclassificationimporttemplates":
                case "salesdataimporttemplates":
                    if (remove == null || remove.Count == 0)
                        return "Not changed: " + request!.SettingName + " takes Remove, the names to remove; " +
                            "add or change them with their Create tool (export templates in Settings, " +
                            "Export Templates)";
                    return RemoveNamedSettings(setting, remove);
                case "demandmodels":
                    if (remove == null || remove.Count == 0)
                        return "Not changed: " + request!.SettingName + " takes Remove, the names to remove; " +
                            "the DemandModel tool saves a document's model to settings";
                    return RemoveNamedSettings(setting, remove);
                default:
                    return "Not changed: SettingName must be ImageSearchMethods, DefaultClassifications, DefaultMeasures, " +
                        "DefaultCalculatedMeasures or PositionLabels (with Rows), Automations or PresetFixtures " +
                        "(with Add or Remove), or ProductLibraries, ExcelClassificationImportTemplates, " +
                        "SalesDataImportTemplates, SavedHighlights, ExportTemplates or DemandModels (with Remove)";
            }
        }
        catch (Exception ex)
        {
            // Any exception, including a deserialisation failure on malformed arguments, is
            // returned as its message instead of reaching the caller.
            return ex.Message;
        }
    }

    // Saves each automation or preset fixture entry, with Names trimmed and a saved
    //  automation matched by name case-insensitively — 'replaced' in place when the
    //  automation already exists. The result reports each entry's outcome, one per line
    static string AddNamedSettings(string setting, List<SettingEntry> entries)
    {
        // Chooses the saver for every entry in this call; each saver returns its own one-line
        // outcome.
        var add = setting == "automations" ? (Func<SettingEntry, string>)SaveAutomation : SavePresetFixture;
        var names = entries.Select(add).ToList();
        // Saves once after all entries are handled, so entries that did save are kept even when
        // others report "Not saved".
        Properties.Settings.Default.Save();
        if (setting == "automations")
        {
            // Reloads the saved automations so the running app and its Automation menu reflect the
            // new list.
            SpannerApp.LoadAutomations();
            SpannerApp.Main.RefreshMenuAutomations();
        }
        return string.Join("\n", names);
    }

    static string SaveAutomation(SettingEntry entry)
    {
        var name = entry.Name?.Trim() ?? string.Empty;
        if (name.Length == 0) return "Not saved: an automation needs a Name";

        // Criteria is matched ignoring case and replaced by its listed spelling, so "document" is
        // stored as "Document". A missing Criteria counts as "None".
        var criteria = new[] { "None", "Document", "Planogram" }
            .FirstOrDefault(c => string.Equals(c, entry.Criteria?.Trim() ?? "None", StringComparison.OrdinalIgnoreCase));
        if (criteria == null) return "Not saved: " + name + "'s Criteria must be None, Document or Planogram";

        // Commands with a blank or missing CommandName are skipped rather than refused.
        var commands = (entry.Commands ?? new()).Where(c => !string.IsNullOrWhiteSpace(c?.CommandName)).ToList();
        if (commands.Count == 0) return "Not saved: " + name + " has no Commands";

        // Known names are the first element of each AutomationCommands entry plus the control
        // words. The HashSet uses the default comparer, so matching is case-sensitive.
        var known = SpannerFunctions.AutomationCommands().Select(c => c[0])
            .Concat(new[] { "Skip", "If", "If Not" })
            .ToHashSet();
        var unknown = commands.Select(c => c.CommandName).Distinct().Where(n => !known.Contains(n)).ToList();
        if (unknown.Count > 0)
            return $"Not saved: {name} uses {string.Join(", ", unknown.Select(u => "'" + u + "'"))}, which " +
                "aren't automation commands (GetAutomationCommands lists them; names are case-sensitive)";

        var automation = new AutomationObj { Name = name, Criteria = criteria };
        foreach (var command in commands)
            automation.Actions.Add(new(command.CommandName, command.Parameter1, command.Parameter2));
        var saved = Properties.Settings.Default.Automations;
        // Each stored string is parsed to read its Name, and names are compared ignoring case, so
        // an entry named "daily" replaces a saved "Daily".
        var index = saved.OfType<string>().ToList().FindIndex(
            s => string.Equals(new AutomationObj(s).Name, name, StringComparison.OrdinalIgnoreCase));
        // Replacing needs DeleteSettings permission and adding needs WriteSettings. A refusal
        // message is returned before anything is written.
        var refused = index >= 0
            ? AiPermissionRefusal(DeleteSettings, "replacing the automation " + name)
            : AiPermissionRefusal(WriteSettings, "adding the automation " + name);
        if (refused != null) return refused;
        // Replacing in place keeps the automation's position in the stored list.
        if (index >= 0) saved[index] = automation.SettingsString();
        else saved.Add(automation.SettingsString());
        var placement = criteria switch { "None" => "always", "Document" => "when a document is open",
                                          _ => "when a planogram is selected" };
        // Pluralises the count: 1 gives "1 command", 3 gives "3 commands".
        return $"Automation {name} {(index >= 0 ? "replaced" : "added")}: {commands.Count} command" +
            $"{(commands.Count == 1 ? string.Empty : "s")}, in the Automation menu {placement}";
    }

    // Indexing key of a stored row — custom measures are stored as |-separated fields led
    //  by the name, and position labels as backslash-separated fields led by the name
    static string ListKey(string setting, string stored) =>
        setting is "defaultmeasures" or "defaultcalculatedmeasures" ? stored.Split("|")[0] :
        setting == "positionlabels" ? stored.Split("\\")[0] : stored;

    // What GetSettings shows for a row: bare names for the plain lists, the measure fields
    //  down to the last non-empty one (a default measure's editable flag normalised) and the
    //  label pairs with any further fields dropped
    static string ListValue(string setting, string stored)
    {
        // Keeps only the first two label fields, so "A\B\C" is shown as "A\B".
        if (setting == "positionlabels") return string.Join("\\", stored.Split("\\").Take(2));
        if (setting is not ("defaultmeasures" or "defaultcalculatedmeasures")) return stored;

        var fields = stored.Split("|").ToList();
        // The fourth field of a default measure is rewritten through bool, so "true" shows as
        // "True". A value that doesn't parse is left unchanged.
        if (setting == "defaultmeasures" && fields.Count > 3 && bool.TryParse(fields[3], out var editable))
            fields[3] = editable.ToString();
        while (fields.Count > 0 && fields[^1].Length == 0) fields.RemoveAt(fields.Count - 1);
        return string.Join("|", fields);
    }
}
