/*
 * Carries out assistant tool requests that change or report saved settings: removing named saved
 * settings, choosing the position label style, visibility and option, checking label content
 * expressions, listing recent files, and reporting fixtures as a JSON tree. Each tool answers in
 * plain text, and the ones that take JSON arguments return an exception's message instead of
 * letting it escape. When removing, a name is matched exactly first and then ignoring case. A
 * 'Type: Name' prefix settles a name that more than one store could own. Settings are saved and
 * in-memory copies reloaded only after something has actually been removed.
 */
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using static Spanner2.AiDataTransferModels;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DataTable = System.Data.DataTable;
using MessageBox = System.Windows.MessageBox;

namespace Spanner2
{
public static partial class AiTools
    {
    /// <summary>
    /// The setting argument picks the store, and only the keys in the switch below are recognised;
    /// any other value is treated as a fitting, point of sale or furniture preset. The result
    /// reads, for example, "Removed: A, B" followed by "Not found: C" on a new line.
    /// </summary>
    private static string RemoveNamedSettings(string setting, List<string> names)
        {
        //Removes each of the named settings (matched on name exactly, or else ignoring case).
        //Returns a sentence saying what was removed and what wasn't found

        bool RemoveFrom(StringCollection stored, Func<string, string> nameOf, string name)
            {
            //Removes the setting with this name from the collection, returning true if one was removed

            List<string> items = stored.OfType<string>().ToList();
            // nameOf pulls the name out of a stored line, and lines that can't be read give null,
            // which matches nothing. An exact match is preferred, so with "Main" and "main" both
            // stored, asking for "main" removes that one and not the first case-insensitive match.
            int i = items.FindIndex(s => nameOf(s) == name);

            if (i < 0)
                i = items.FindIndex(s => string.Equals(nameOf(s), name, StringComparison.OrdinalIgnoreCase));

            if (i < 0)
                return false;

            // Only the first matching entry is removed, so removing a name that is stored twice
            // leaves the other copy in place.
            stored.RemoveAt(i);

            return true;
            }

        // A non-null refusal means the permission is not granted, and nothing is looked up or
        // changed in that case.
        string refusal = AiPermissionRefusal(AiPermission.DeleteSettings, "removing saved settings");

        if (refusal != null)
            return refusal;

        (string typeName, StringCollection collection)[] pairs =
        [
            ("Bay", Spanner2.Properties.Settings.Default.Bays),
            ("Shelf", Spanner2.Properties.Settings.Default.Shelves),
            ("Bar", Spanner2.Properties.Settings.Default.Bars),
            ("Pegboard", Spanner2.Properties.Settings.Default.Pegboards),
            ("Freezer Chest", Spanner2.Properties.Settings.Default.Chests),
            ("Curved Shelf", Spanner2.Properties.Settings.Default.CurvedShelves),
            ("Display Table", Spanner2.Properties.Settings.Default.TableFittings),
            ("Pallet", Spanner2.Properties.Settings.Default.PalletFittings),
            ("Point of Sale", Spanner2.Properties.Settings.Default.PointsOfSale)
        ];

        // Both lists keep the names as they were requested, not as they are stored.
        List<string> removed = [], notFound = [];

        foreach (string name in names)
            {
            // null here means the name was ambiguous and the helper has already added it to
            // notFound with a hint, so it must not be counted again.
            bool? present = setting switch
                {
                "automations" => RemoveFrom(Spanner2.Properties.Settings.Default.Automations, s => TryOrDefault(() => new AutomationObj(s).Name), name),
                "productlibraries" => RemoveFrom(Spanner2.Properties.Settings.Default.ProductLibraries, s => TryOrDefault(() => new ProductLibraryInterfaceObj(s).Name), name),
                "salesdataimporttemplates" => RemoveFrom(Spanner2.Properties.Settings.Default.SalesDataInterfaces, s => TryOrDefault(() => new SalesDataInterfaceObj(s).Name), name),
                "excelclassificationimporttemplates" => RemoveFrom(Spanner2.Properties.Settings.Default.ClassificationsImport, s => s.Split("|")[0].Replace("<pipe>", "|"), name),

                "savedhighlights" => RemoveHighlight(name),

                "exporttemplates" => RemoveVisualExport(name),

                "demandmodels" => RemoveDemandModel(name),

                _ => RemovePreset(pairs, name)
                };

            //An ambiguous name has already been reported with a hint

            if (present != null)
                (present.Value ? removed : notFound).Add(name);
            }

        // Saving and reloading only when something was removed leaves the settings file untouched
        // for a request that removes nothing.
        if (removed.Count > 0)
            {
            Spanner2.Properties.Settings.Default.Save();

            //Reload the in-memory copies, and refresh the menu automations

            if (setting == "productlibraries")
                SpannerApp.LoadProductLibraries();
            else if (setting == "automations")
                {
                // The automations are reloaded before the menu is rebuilt so that the menu is
                // built from the shortened list.
                SpannerApp.LoadAutomations();
                SpannerApp.Main.RefreshMenuAutomations();
                }
            else if (setting == "salesdataimporttemplates")
                SpannerApp.LoadSalesDataInterfaces();
            else if (setting == "excelclassificationimporttemplates")
                SpannerApp.CallPropertyChanged(nameof(SpannerApp.ClassificationsImports));
            }

        // For example, removing "A" and "X" when only "A" exists gives "Removed: A" and then "Not
        // found: X" on the next line.
        return (removed.Count > 0 ? "Removed: " + string.Join(", ", removed) : "Nothing removed") + (notFound.Count > 0 ? "\nNot found: " + string.Join(", ", notFound) : string.Empty);

        //Removes a saved highlight by name, along with its loaded copy if there is one

        bool RemoveHighlight(string name)
            {
            // A highlight is named by the text before the first pipe, and a "<pipe>" inside that
            // name stands for a literal pipe character.
            if (!RemoveFrom(Spanner2.Properties.Settings.Default.CustomClassificationHighlights, s => s.Split("|")[0].Replace("<pipe>", "|"), name))
                return false;

            // The loaded copy is looked up ignoring case, so it is found even when the request
            // used different letter case than the stored name.
            if (SpannerApp.CustomClassificationHighlights?.FirstOrDefault(h => string.Equals(h.Item1, name, StringComparison.OrdinalIgnoreCase)) is { } highlight)
                SpannerApp.CustomClassificationHighlights.Remove(highlight);

            return true;
            }

        //Removes a visual export by name, supplying the name is enough so long as it isn't the
        //name of both a PPT and a PDF template

        bool? RemoveVisualExport(string name)
            {
            // A name such as "PDF: Summary" is split into a template type and a template name. Any
            // other text before a colon is kept as part of the name.
            string[] split = name.Split(':', 2);

            // When no type is given, templateType stays null, and the match below then accepts
            // either type.
            string templateType = split.Length == 2 && split[0].Trim() is "PPT" or "PDF" ? split[0].Trim() : null;
            string templateName = templateType != null ? split[1].Trim() : name;

            StringCollection stored = Spanner2.Properties.Settings.Default.VisualExports;

            List<string[]> matches = (stored?.OfType<string>() ?? []).Select(s => s.Split("|"))
                .Where(p => string.Equals(p[0], templateName, StringComparison.OrdinalIgnoreCase)
                    && (templateType == null || string.Equals(p[1], templateType, StringComparison.OrdinalIgnoreCase))).ToList();

            // A name alone matches two entries only when both a PPT and a PDF template carry it.
            // That is reported as ambiguous instead of removing one of them at random.
            if (matches.Count > 1)
                {
                notFound.Add(name + " (both a PPT and a PDF template; write 'PPT: " + templateName + "' or 'PDF: " + templateName + "')");

                return null;
                }

            if (matches.Count == 0)
                return false;

            // Joining the split parts with pipes rebuilds the stored line exactly, so the
            // collection removes the very entry that matched.
            stored.Remove(string.Join("|", matches[0]));

            if (SpannerApp.VisualExports?.FirstOrDefault(v => string.Equals(v.Name, matches[0][0], StringComparison.OrdinalIgnoreCase)
                && string.Equals(v.Type, matches[0][1], StringComparison.OrdinalIgnoreCase)) is { } loaded)
                SpannerApp.VisualExports.Remove(loaded);

            return true;
            }

        //Removes a coverage demand model by name, adjusting the remembered default so it keeps pointing at
        //the same model or is cleared if that is the one removed

        bool RemoveDemandModel(string name)
            {
            StringCollection stored = Spanner2.Properties.Settings.Default.CoverageDemandModels;

            List<string> names = stored?.OfType<string>().Select(CoverageDemandModel.NameOf).ToList() ?? [];

            // Demand models are found by their position in the list, because the default model is
            // remembered as an index and not as a name.
            int position = names.IndexOf(name);

            if (position < 0)
                position = names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

            if (position < 0)
                return false;

            // For example, if the default index is 3 and the model at position 1 is removed, the
            // default becomes 2. If the model at position 3 itself is removed, the default is
            // cleared to -1.
            stored.RemoveAt(position);

            int defaultIndex = Spanner2.Properties.Settings.Default.DefaultCoverageDemandModel;

            if (defaultIndex == position)
                Spanner2.Properties.Settings.Default.DefaultCoverageDemandModel = -1;
            else if (defaultIndex > position)
                Spanner2.Properties.Settings.Default.DefaultCoverageDemandModel = defaultIndex - 1;

            return true;
            }

        //Removes a fitting, point of sale or furniture preset by name, supplying the name is enough so long
        //as it isn't also the name of another preset, in which case the type is needed ('Type: Name')

        bool? RemovePreset((string typeName, StringCollection collection)[] allPairs, string name)
            {
            // The type prefix is compared with spaces removed and ignoring case, so "freezerchest:
            // Big" selects the "Freezer Chest" store. A prefix that names no store leaves the
            // whole text, colon included, as the preset name.
            string[] typeAndName = name.Split(':', 2);

            List<(string typeName, StringCollection collection)> named =
                typeAndName.Length == 2 ? allPairs.Where(p => string.Equals(p.typeName.Replace(" ", string.Empty), typeAndName[0].Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase)).ToList() : [];

            string presetName = named.Count == 1 ? typeAndName[1].Trim() : name;
            // Without a usable type, every store that holds a preset of that name, ignoring case,
            // is an owner. If there are none, the result is false and the name is reported as not
            // found.
            var owners = named.Count == 1 ? named : allPairs.Where(p => p.collection.OfType<string>().Any(s => string.Equals(s.Split("|")[0], presetName, StringComparison.OrdinalIgnoreCase))).ToList();

            if (owners.Count > 1)
                {
                notFound.Add(name + " (used by " + string.Join(" and ", owners.Select(o => o.typeName)) + "; write 'Type: Name')");

                return null;
                }

            // When the type was given, its store is searched even if it has no such preset.
            // RemoveFrom then returns false and the name is reported as not found.
            return owners.Count == 1 && RemoveFrom(owners[0].collection, s => s.Split("|")[0], presetName);
            }
        }

        /// <summary>
        /// Style and Visibility are both optional, and each is matched as a short word or as the
        /// full menu wording, ignoring spaces and letter case.
        /// </summary>
        [RequiresUIThread]
        public static string SetPositionLabels(JsonElement arguments, string callID = "")
        {
            //Normalises a value for matching, ignoring spaces and upper/lower case

            string Key(string s) => (s ?? string.Empty).Replace(" ", string.Empty).ToLowerInvariant();

            // If the arguments can't be deserialised, or request comes back null, the exception's
            // message is returned as the answer.
            try
            {
                AiDataTransferModels.SetPositionLabelsRequest? request = System.Text.Json.JsonSerializer.Deserialize<AiDataTransferModels.SetPositionLabelsRequest>(arguments, new System.Text.Json.JsonSerializerOptions() { PropertyNameCaseInsensitive = true });

                //Each setting is worked out and validated in full before anything is changed, so an invalid value part way
                //through a request can't leave only part of it changed

                int? displayIndex = null, visibilityIndex = null;

                if (!string.IsNullOrWhiteSpace(request.Style))
                {
                    // The style indices run from 0 to 3 in the order that GetPositionLabelSettings
                    // lists them. -1 marks a style that wasn't recognised.
                    displayIndex = Key(request.Style) switch
                    {
                        "contrast" or "blackorwhitetocontrastpositioncolour" => 0,
                        "blackonwhite" or "blackonwhitebackground" => 1,
                        "whiteonblack" or "whiteonblackbackground" => 2,
                        "blackonhalftransparentwhite" or "blackonhalftransparentwhitebackground" => 3,
                        _ => -1
                    };

                    if (displayIndex == -1)
                        return "Not set: Style must be Contrast, BlackOnWhite, WhiteOnBlack or BlackOnHalfTransparentWhite";
                }

                if (!string.IsNullOrWhiteSpace(request.Visibility))
                {
                    // Visibility uses -1 to 1 as real values, so -2 is the marker for a value that
                    // wasn't recognised.
                    visibilityIndex = Key(request.Visibility) switch
                    {
                        "hide" or "hidepositionlabels" => -1,
                        "hideonimages" or "hidepositionlabelsonimages" => 0,
                        "show" or "alwaysshow" or "alwaysshowpositionlabels" => 1,
                        _ => -2
                    };

                    if (visibilityIndex == -2)
                        return "Not set: Visibility must be Hide, HideOnImages or Show";
                }

                //Defining a new label is left to ChangeSettings 'PositionLabels'

                if (!string.IsNullOrWhiteSpace(request.Content))
                    return "Not set: add or change label options with ChangeSettings 'PositionLabels', then choose one here";

                // The option is applied before the style and visibility, but only after both have
                // been checked, so an invalid value never leaves a half-applied change.
                string? option = request.Option?.Trim();

                if (!string.IsNullOrEmpty(option))
                {
                    // The option is looked up ignoring case, and the stored spelling of its name
                    // is the one passed on.
                    string? name = SpannerApp.LabelOptions.FirstOrDefault(n => string.Equals(n, option, StringComparison.OrdinalIgnoreCase));

                    if (name == null)
                        return $"Not set: no label option '{option}'; the options are {string.Join(", ", SpannerApp.LabelOptions)}. Add one with ChangeSettings 'PositionLabels'.";

                    SpannerApp.ChangePositionLabelling(name);
                }
                else if (displayIndex == null && visibilityIndex == null)
                    return "Nothing to set: pass Option, Style or Visibility";

                // Style and visibility are written only when they were supplied, so a request that
                // passes just Option leaves both as they were.
                if (displayIndex != null)
                    SpannerApp.PositionLabelDisplayIndex = displayIndex.Value;

                if (visibilityIndex != null)
                    SpannerApp.PositionLabelVisibilityIndex = visibilityIndex.Value;

                // The answer describes the settings as they stand after the changes, not an echo
                // of the request.
                return GetPositionLabelSettings();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Only words of the form Prefix.Member are checked. Plain words, and prefixes not handled
        /// in the switch, raise no problem. Passing a null doc skips every check that needs a
        /// document.
        /// </summary>
        private static List<string> LabelContentProblems(string content, DocumentObj doc)
        {
            //Lists the parts of the label content that can't be resolved

            string[] numbers = ["System.String", "System.Int32", "System.Int64", "System.Double"];

            // A member counts as known if the type has a property with that name, or with that
            // name after "custom" or "Custom".
            bool IsKnown(Type t, string name) =>
                t.GetProperty(name) != null || t.GetProperty("custom" + name) != null || t.GetProperty("Custom" + name) != null;

            List<string> problems = [];

            // Splitting on spaces and then on double quotes lets a quoted token such as
            // "Product.Name" be checked as Product.Name.
            foreach (string word in content.Split(' ', StringSplitOptions.RemoveEmptyEntries).SelectMany(w => w.Split('"', StringSplitOptions.RemoveEmptyEntries)))
            {
                string[] parts = word.Split('.');

                if (parts.Length < 2)
                    continue;

                switch (parts[0])
                    {
                    case "Product":
                    case "product":
                        // Accepts Classification[Brand], Classification(Brand) and
                        // classification[Brand]. The text inside the brackets becomes the key.
                        Match classification = Regex.Match(parts[1], @"^(?:Classification[\[(]|classification\[)(.+)[\])]$");

                        if (classification.Success)
                            {
                            string key = classification.Groups[1].Value;

                            //Only checked when there is a document; a number in the brackets is taken as an index

                            if (doc != null && !key.All(char.IsNumber) && !doc.ClassificationHeadings.Contains(key))
                                problems.Add(word + ": no classification '" + key + "' in this document");
                            }
                        else if (!IsKnown(typeof(ProductObj), parts[1]))
                            problems.Add(word + ": not a product property");
                        // Any other product member is checked against the product type's
                        // properties instead.
                        break;

                    case "Position":
                    case "position":
                        if (!IsKnown(typeof(PositionObj), parts[1]))
                            problems.Add(word + ": not a position property");
                        break;

                    case "Sales":
                    case "sales":
                        // For example, Sales.VALUE_OU_1_TY gives the measure code VALUE, which
                        // must belong to a measure in the document, ignoring case. The other three
                        // parts are only checked for their allowed values.
                        Match sales = Regex.Match(parts[1], @"^([A-Za-z0-9]+)_(OU|CH)_([12])_(TY|YA)$", RegexOptions.IgnoreCase);

                        if (!sales.Success)
                            problems.Add(word + ": write Sales.<measure code>_<OU or CH>_<1 or 2>_<TY or YA>, e.g. Sales.VALUE_OU_1_TY");
                        else if (doc != null && !doc.Measures.Any(m => string.Equals(m.Code, sales.Groups[1].Value, StringComparison.OrdinalIgnoreCase)))
                            problems.Add(word + ": no measure code '" + sales.Groups[1].Value + "' in this document");
                        break;

                    // An empty code after "Calc." can never match, so it is reported whenever a
                    // document is given.
                    case "Calc":
                    case "calc":
                        //Codes are case-sensitive

                        if (doc != null && !doc.CalculatedMeasures.Any(cm => cm.Code == parts[1]))
                            problems.Add(word + ": no calculated measure code '" + parts[1] + "' in this document (codes are case-sensitive)");
                        break;

                    // Fitting, document and planogram values are rejected whether or not a
                    // document is given.
                    case "Fitting": case "fitting":
                        problems.Add(word + ": labels can't show " + parts[0].ToLowerInvariant() + " values");
                        break;

                    case "Document": case "document":
                        problems.Add(word + ": labels can't show " + parts[0].ToLowerInvariant() + " values");
                        break;

                    case "Planogram": case "planogram":
                        problems.Add(word + ": labels can't show " + parts[0].ToLowerInvariant() + " values");
                        break;
                    }

            }

            return problems;
        }

        /// <summary>
        /// Each line holds a name and its path separated by a tab, under a header line, in the
        /// order they are stored in RecentFiles.
        /// </summary>
        [RequiresLocalDirectorySearch]
        public static string GetRecentFiles(JsonElement arguments = default)
        {
            //Returns the most recently used files as Name then path pairs

            try
            {
                if (SpannerApp.RecentFiles == null || SpannerApp.RecentFiles.Count == 0)
                    return "No recent files";

                // The list is copied before it is joined, so the answer is built from that copy.
                return "Name\tPath\n" + string.Join("\n", SpannerApp.RecentFiles.ToList().Select(rf => rf.Item1 + "\t" + rf.Item2));
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// A request can name items by their ID codes, or leave the codes out to report the
        /// selected planogram.
        /// </summary>
        private static string GetFixtureLogicalTree(JsonElement arguments)
        {
            //Reports on the fixtures and their loaded products as a nested JSON tree

            try
            {
                if (SpannerApp.SelectedDocument == null)
                    return "No active document";

                // The check covers planograms in every open document, not only the selected one.
                if (!SpannerApp.Documents.SelectMany(d => d.Planograms).Any())
                    return "No active planograms";

                JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                AiDataTransferModels.GetLogicalTree request = System.Text.Json.JsonSerializer.Deserialize<AiDataTransferModels.GetLogicalTree>(arguments, options);
                // Leaving the classifications out includes none, and an empty list includes them
                // all. Headings that are named are turned into indices, and unknown ones are
                // dropped. For example, with headings [Brand, Size], asking for ["Size", "Colour"]
                // gives [1].
                List<int> classifications = request.includeProductClassifications != null
                ? (request.includeProductClassifications.Count == 0
                    ? Enumerable.Range(0, SpannerApp.SelectedDocument.ClassificationHeadings.Count).ToList()
                    : request.includeProductClassifications.Select(s => SpannerApp.SelectedDocument.ClassificationHeadings.IndexOf(s)).Where(i => i >= 0).ToList())
                : new List<int>();

                List<object> objs = [];

                // IDs that resolve to nothing, to a document or to a product are left out, so a
                // request made up only of those ends with the "Could not find" message.
                if (request.idCodes == null || request.idCodes.Count == 0) //Use the current selected planogram
                {
                    if (SpannerApp.SelectedDocument.SelectedPlanogram == null)
                        return "Current document has no active planogram";

                    objs.Add(SpannerApp.SelectedDocument.SelectedPlanogram);
                }
                else //Get by given id codes
                    objs.AddRange(request.idCodes.Select(id => GetItemFromID(string.Empty, id)).Where(obj => obj != null && obj is not DocumentObj && obj is not ProductObj)); //Ignore documents & products

                if (objs.Count == 0)
                    return "Could not find planograms, bays, fittings, positions or point of sale objects.";

                //Collects the logical fixture data of each object

                List<object> data = [];

                // Bays and points of sale are reported without classifications. An object of any
                // type not listed here adds nothing to the tree.
                foreach (object obj in objs)
                    {
                    if (obj is PlanogramObj p)
                        data.Add(p.LogicalFixtureData(classifications));
                    else if (obj is BayObj b)
                        data.Add(b.LogicalFixtureData());
                    else if (obj is FittingObj f)
                        data.Add(f.LogicalFixtureData(classifications));
                    else if (obj is PositionObj ps)
                        data.Add(ps.LogicalFixtureData(classifications));
                    else if (obj is PointOfSaleObj pos)
                        data.Add(pos.LogicalFixtureData());
                    }

                // The case-insensitive option only matters when reading JSON, so it has no effect
                // on this output.
                JsonElement json = System.Text.Json.JsonSerializer.SerializeToElement(data, options);

                return json.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>The value f gives, or the type's default where it throws (a settings line that can't be read).</summary>
        private static T TryOrDefault<T>(Func<T> f)
        {
            // The bare catch turns any exception into the default value, which is null for a name,
            // so an unreadable stored line never matches a requested name.
            try { return f(); }
            catch { return default; }
        }

        /// <summary>The position labels as they now stand: style, visibility and the label options to choose from.</summary>
        private static string GetPositionLabelSettings()
        {
            // The order must match the indices chosen in SetPositionLabels, so that index 2 reads
            // as WhiteOnBlack.
            string[] styles = { "Contrast", "BlackOnWhite", "WhiteOnBlack", "BlackOnHalfTransparentWhite" };
            int display = SpannerApp.PositionLabelDisplayIndex, visibility = SpannerApp.PositionLabelVisibilityIndex;
            // An index outside the list is shown as its number, and any visibility other than -1
            // or 0 is reported as Show.
            return "Position labels: Style " + (display >= 0 && display < styles.Length ? styles[display] : display.ToString())
                + ", Visibility " + (visibility == -1 ? "Hide" : visibility == 0 ? "HideOnImages" : "Show")
                + ". Label options: " + (SpannerApp.LabelOptions == null || !SpannerApp.LabelOptions.Any() ? "none" : string.Join(", ", SpannerApp.LabelOptions)) + ".";
        }
        }
}
