/*
 * Replaces one of the application's saved string lists (image search methods, default
 * classifications, measures, calculated measures or label options) with rows sent as tab-separated
 * text. Every row is checked and converted to the list's stored form, joined with pipes or a
 * backslash and keyed by ListKey. Any bad row or duplicate key rejects the whole request, as does,
 * for measures, a calculation that names a code missing from the list. Accepted rows are then
 * compared with the old list to count what was added, changed, removed or reordered. Permission
 * checks run on those counts, and only then is the collection replaced, dependent app state
 * reloaded and the settings saved, with each outcome reported as a returned message.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Spanner2;
public static partial class AiTools
{
    #region The settings lists

    /// <summary>
    /// The rows are the whole new list, not a patch, so any old key missing from them counts as
    /// removed. A setting other than the four named ones, "positionlabels" included, works on
    /// LabelCodes.
    /// </summary>
    static string ChangeListSetting(string setting, List<string> rows)
    {
        // Pipes separate the stored fields, so free-text cells turn | into <pipe>. Codes, type and
        // calculation cells are not passed through this.
        string Escape(string s) => s.Replace("|", "<pipe>");

        StringCollection settingList = setting switch
        {
            "imagesearchmethods" => Properties.Settings.Default.ImageSearchMethods,
            "defaultclassifications" => Properties.Settings.Default.Classifications,
            "defaultmeasures" => Properties.Settings.Default.Measures,
            "defaultcalculatedmeasures" => Properties.Settings.Default.CalculatedMeasures,
            _ => Properties.Settings.Default.LabelCodes
        };
        string title = setting switch
        {
            "imagesearchmethods" => "image search methods",
            "defaultclassifications" => "default classifications",
            "defaultmeasures" => "default measures",
            "defaultcalculatedmeasures" => "default calculated measures",
            _ => "label options"
        };
        // A row that equals one of these header lines, after trimming and ignoring case, is
        // skipped. A listing can therefore be sent back with its header row still in it.
        string[] headers =
        {
            "Folder\tFileKey\tOrientation",
            "Heading",
            "Code\tShort description\tLong description\tHidden\tCalculation\tCriteria\tInitial value",
            "Code\tDescription\tType\tGroup\tFormula",
            "Selected\tName\tContent",
            "Name\tContent"
        };
        // This snapshot of the old list is used later for the added, changed, removed and order
        // comparison and to find the previously selected label.
        List<string> before = settingList.OfType<string>().ToList();
        DocumentObj? doc = AiDataTransferModels.SpannerApp?.SelectedDocument;
        // A FileKey may name any default classification or any classification heading of the
        // selected document. With no document open, only the defaults count.
        List<string> properties = Properties.Settings.Default.Classifications.OfType<string>()
                                  .Concat(doc?.ClassificationHeadings ?? Enumerable.Empty<string>()).ToList();
        List<(string key, string value)> written = new();     // the freshly written value beside each row's own key
        List<string> problems = new();
        string? label = null;   // the name marked as selected, if any
        foreach (string raw in rows.Where(r => r != null && !headers.Any(h => string.Equals(h, r.Trim(), StringComparison.OrdinalIgnoreCase))))
        {
            // Cells are trimmed, so "a\t b " gives ["a", "b"].
            string[] cols = raw.Split('\t').Select(c => c.Trim()).ToArray();
            string? why = null;
            string? value = null;
            switch (setting)
            {
                case "imagesearchmethods":
                    {
                        if (cols.Length != 3) { why = "write Folder, FileKey and Orientation, separated by tabs"; break; }
                        string? orientation = ImageOrientations.FirstOrDefault(o => string.Equals(o, cols[2], StringComparison.OrdinalIgnoreCase));
                        // Names match ignoring case, but the stored spelling is the property's own
                        // or the classification's own.
                        string? fileKey = typeof(ProductObj).GetProperties().FirstOrDefault(p => string.Equals(p.Name, cols[1], StringComparison.OrdinalIgnoreCase))?.Name
                                          ?? properties.FirstOrDefault(c => string.Equals(c, cols[1], StringComparison.OrdinalIgnoreCase));
                        if (cols[0].Length == 0 || cols[0].Contains('|')) why = "Folder is empty or contains |";
                        else if (orientation is null) why = "Orientation must be Traditional, Dice, -side or T_Code";
                        else if (fileKey is null) why = "FileKey '" + cols[1] + "' is not a product property or classification";
                        else
                        {
                            // When the app already has an equivalent method, matched on its folder
                            // or parsed folder, its stored spelling is reused. An unchanged row
                            // then compares equal to the old entry instead of showing as changed.
                            ImageSearchMethodObj? found = AiDataTransferModels.SpannerApp?.ImageSearchMethods?.FirstOrDefault(m => (string.Equals(m.Folder, cols[0], StringComparison.OrdinalIgnoreCase) || string.Equals(m.ParsedFolder, cols[0], StringComparison.OrdinalIgnoreCase))
                                && string.Equals(m.FileKey, fileKey, StringComparison.OrdinalIgnoreCase) && m.Orientation == orientation);
                            value = found is not null ? $"{found.Folder}|{found.FileKey}|{found.Orientation}" : $"{cols[0]}|{fileKey}|{orientation}";
                        }
                    }
                    break;
                case "defaultclassifications":
                    if (cols.Length != 1 || cols[0].Length == 0) why = "write one heading per row";
                    else value = cols[0];
                    break;
                case "defaultmeasures":
                    if (cols.Length > 7) why = "write at most Code, Short description, Long description, Hidden, Calculation, Criteria and Initial value";
                    else
                    {
                        // Short rows are padded to seven cells. For example, "abc\tSales" becomes
                        // ["abc","Sales","","","","",""] and is stored as "ABC|Sales||False|||":
                        // an empty Hidden stays false, and bool.ToString writes False.
                        string[] vals = (cols.Concat(Enumerable.Repeat(string.Empty, 7)).Take(7)).ToArray();
                        bool hidden = false;
                        if (!Regex.IsMatch(vals[0], @"^[A-Za-z][A-Za-z0-9]*$")) why = "Code must be letters and digits, starting with a letter";
                        else if (vals[1].Length == 0) why = "Short description is empty";
                        else if (vals[3].Length > 0 && !bool.TryParse(vals[3], out hidden)) why = "Hidden must be True or False";
                        else
                        {
                            // "time" stays lower case, every other letter is made upper case
                            string calculation = vals[4].Length == 0 ? string.Empty : vals[4].Replace("time", "¿§©¥").ToUpper().Replace("¿§©¥", "time");
                            // This checks only that the calculation parses. Whether its codes
                            // exist is checked after all rows are read.
                            if (calculation.Length > 0 && SpannerFunctions.ParseCalculation(calculation) is null) why = "Calculation '" + vals[4] + "' doesn't parse; bracket it so each operator joins two single codes, numbers or bracketed groups";
                            else
                            {
                                string code = vals[0].ToUpperInvariant();
                                // The old row is found by key ignoring case. Its fields after the
                                // seventh are appended unchanged, so extra stored data survives an
                                // edit.
                                string? existing = settingList.OfType<string>().FirstOrDefault(s => string.Equals(ListKey(setting, s), code, StringComparison.OrdinalIgnoreCase));
                                IEnumerable<string> kept = existing is null ? Enumerable.Empty<string>() : existing.Split("|").Skip(7);   // whatever was appended after the seven columns
                                value = string.Join("|", new[] { code, Escape(vals[1]), Escape(vals[2]), hidden.ToString(), calculation, Escape(vals[5]), Escape(vals[6]) }.Concat(kept));
                            }
                        }
                    }
                    break;
                case "defaultcalculatedmeasures":
                    if (cols.Length is < 5 or > 5) why = "write Code, Description, Type, Group and Formula, separated by tabs";
                    else
                    {
                        // The type cell is matched ignoring spaces and case, so "productdouble"
                        // matches an entry spelled with a space and is stored in the list's own
                        // spelling.
                        string? source = CalculatedMeasureTypes.FirstOrDefault(t => string.Equals(t.Replace(" ", string.Empty), cols[2].Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase));
                        if (!Regex.IsMatch(cols[0], @"^c[A-Z][A-Z0-9]*$")) why = "Code must be c then capitals and digits, e.g. cMARGIN";
                        else if (cols[1].Length == 0) why = "Description is empty";
                        else if (source is null) why = "Type must be Product Double, Product String, Position Double or Position String";
                        else if (cols[4].Length == 0 || SpannerFunctions.ParseCalculation(cols[4]) is null) why = "Formula '" + cols[4] + "' doesn't parse; bracket it so each operator joins two single codes, numbers or bracketed groups";
                        else
                        {
                            // This key match is case-sensitive. The code pattern already forces
                            // capitals after the leading c.
                            string? existing = settingList.OfType<string>().FirstOrDefault(s => ListKey(setting, s) == cols[0]);
                            IEnumerable<string> kept = existing is null ? Enumerable.Empty<string>() : existing.Split("|").Skip(5);   // whatever was appended after the five columns
                            // The stored field order differs from the typed order: code, group,
                            // description, type, formula, then any kept trailing fields.
                            value = string.Join("|", new[] { cols[0], Escape(cols[3]), Escape(cols[1]), source, cols[4] }.Concat(kept));
                        }
                    }
                    break;
                default:    // LabelCodes / PositionLabels
                    {
                        if (cols.Length < 2 || cols.Length > 3) why = "write Name and Content (or Selected, Name and Content), separated by tabs";
                        else
                        {
                            // The last two cells are always name and content, so an optional
                            // leading Selected cell never shifts them.
                            string[] ends = cols[^2..];
                            string caption = ends[0], content = ends[1];
                            if (caption.Length == 0 || caption.Contains('\\') || content.Contains('\\')) why = "Name is empty, or Name or Content contains \\";
                            else
                            {
                                List<string> bad = LabelContentProblems(content, doc);
                                if (bad.Count > 0) why = "these words wouldn't show: " + string.Join("; ", bad);
                                else
                                {
                                    // A row counts as selected only when it has three cells and
                                    // Selected is yes, y or true in any case. If several rows are
                                    // marked, the last one wins.
                                    bool chosen = cols.Length == 3 && cols[0].ToLowerInvariant() is "yes" or "y" or "true";
                                    if (chosen) label = caption;
                                    // The backslash separates name from content, which is why it
                                    // is rejected in either cell.
                                    value = caption + @"\" + content;
                                }
                            }
                        }
                    }
                    break;
            }
            // Errors are collected rather than stopping the loop, so one reply lists every bad
            // row.
            if (why is not null) problems.Add(raw + ": " + why);
            else
            {
                string key = ListKey(setting, value!);
                // Keys are compared ignoring case. The first row with a key is kept and each later
                // one is reported.
                if (written.Any(f => string.Equals(f.key, key, StringComparison.OrdinalIgnoreCase))) problems.Add(raw + ": " + key + " appears more than once");
                else written.Add((key, value!));
            }
        }
        // This runs after every row is known, so a calculation may use a code defined on a later
        // row.
        if (setting == "defaultmeasures")      // every code a calculation uses must be in the list
        {
            HashSet<string> codes = written.Select(f => f.key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach ((string key, string value) in written)
            {
                string[] part = value.Split("|");
                // Every identifier-like token except lower-case "time" must be a code in the new
                // list. For example, "(A+B)" with only A listed reports B.
                List<string> unknown = Regex.Matches(part[4], @"[A-Za-z][A-Za-z0-9_]*").Select(m => m.Value)
                                       .Where(t => t != "time" && !codes.Contains(t)).Distinct().ToList();
                if (unknown.Count > 0) problems.Add(key + ": its Calculation uses " + string.Join(", ", unknown) + ", which aren't in the list");
            }
        }
        // A single problem leaves the whole list untouched.
        if (problems.Count > 0) return "Not changed, fix these and send the whole list again:\n" + string.Join("\n", problems);
        // Only label options may be emptied; any other list must keep at least one row.
        if (setting != "positionlabels" && written.Count == 0) return "Not changed: the list would be empty; send the " + title + " to keep";
        // an existing row keeps its text when its value doesn't change
        Dictionary<string, string> lookup = before.GroupBy(s => ListKey(setting, s), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        List<string> added = new(), changed = new(), final = new();
        foreach ((string key, string value) in written)
        {
            // Each new row is looked up among the old keys, where the first old entry per key is
            // used. An unchanged row keeps its old text, except that position labels keep only its
            // ListValue; a differing row counts as changed.
            if (!lookup.TryGetValue(key, out string? earlier)) { added.Add(key); final.Add(value); }
            else if (ListValue(setting, earlier) == ListValue(setting, value)) final.Add(setting == "positionlabels" ? ListValue(setting, earlier) : earlier);
            else { changed.Add(key); final.Add(value); }
        }
        HashSet<string> freshKeys = written.Select(f => f.key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Old keys absent from the new rows are the removals.
        List<string> removed = lookup.Keys.Where(k => !freshKeys.Contains(k)).ToList();
        // the surviving keys in their old order
        List<string> survived = before.Select(s => ListKey(setting, s)).Where(freshKeys.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        List<string> inOrder = written.Select(f => f.key).Where(lookup.ContainsKey).ToList();
        // Reordering is judged only on keys present in both lists. For example, old A,B,C and new
        // C,A give survived A,C against inOrder C,A, so moved is true.
        bool moved = !survived.SequenceEqual(inOrder, StringComparer.OrdinalIgnoreCase);
        // the name that was marked selected before
        string? selectedBefore = before.FirstOrDefault(s => s.Split(@"\").Length > 2)?.Split(@"\")[0];
        // At most 20 keys are named, followed by ", ..." when there are more.
        string List(List<string> keys) => keys.Count == 0 ? string.Empty : " (" + string.Join(", ", keys.Take(20)) + (keys.Count > 20 ? ", ..." : string.Empty) + ")";
        // Choosing a different selected label counts as a change even when nothing else differs.
        bool selectedMoved = setting == "positionlabels" && label is not null && !string.Equals(label, selectedBefore, StringComparison.OrdinalIgnoreCase);
        if (added.Count + changed.Count + removed.Count == 0 && !moved && !selectedMoved) return "No change: the " + title + " are already like that";
        // Changes or removals need DeleteSettings, while additions or reordering need
        // WriteSettings. The first refusal found is returned and nothing is written.
        string? refusal = removed.Count + changed.Count > 0
            ? AiPermissionRefusal(AiTools.AiPermission.DeleteSettings, "changing or removing " + title, string.Empty)
            : null;
        refusal ??= added.Count > 0 || moved ? AiPermissionRefusal(AiTools.AiPermission.WriteSettings, "adding to or reordering the " + title, string.Empty) : null;
        if (refusal is not null) return refusal;
        // The collection is replaced only after every check has passed, and the new entries follow
        // the order of the sent rows.
        settingList.Clear();
        settingList.AddRange(final.ToArray());
        string usedFor;
        switch (setting)
        {
            case "imagesearchmethods":
                AiDataTransferModels.SpannerApp!.LoadImageSearchMethods();
                usedFor = "Image searches use them from now on; DiagnoseProductImages checks products.";
                break;
            case "positionlabels":
                // The label to show is the marked row, else the previous selection if it is still
                // listed, else the first row. When the list is empty, the default tuple's key is
                // null, so nothing is selected.
                string? select = label
                    ?? (written.Any(f => string.Equals(f.key, selectedBefore, StringComparison.OrdinalIgnoreCase)) ? selectedBefore : written.FirstOrDefault().key);
                // The key is passed in its spelling from the new list, not as typed in the
                // selection.
                if (select is not null)
                    AiDataTransferModels.SpannerApp!.ChangePositionLabelling(written.First(f => string.Equals(f.key, select, StringComparison.OrdinalIgnoreCase)).key);
                usedFor = select is null ? "No label options are left." : "Labels show '" + select + "'.";
                break;
            default:
                usedFor = "New documents start with these; open documents keep their own.";
                break;
        }
        // Up to here the changes live only in the in-memory settings object; Save persists them.
        Properties.Settings.Default.Save();
        return "Changed the " + title + ": " + added.Count + " added" + List(added) + ", " + changed.Count + " changed" + List(changed) + ", " + removed.Count + " removed" + List(removed) + (moved ? ", order changed" : string.Empty) + ". " + usedFor;
    }
    #endregion

}
