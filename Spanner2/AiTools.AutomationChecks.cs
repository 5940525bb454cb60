/*
 * Decides, before an AI-proposed automation command runs, whether to refuse it, returning a reason
 * the AI can act on or null to let it through. AutomationCommandRefusal applies general checks
 * first: Undo and Redo, whether the name is known, whether the AI may use it, read-only mode and
 * permissions. It then applies per-command checks against SpannerApp's selected document, its open
 * documents, its export templates and the disk. The helpers below resolve outlet and measure
 * names, match filter values and map planogram filter levels. Nothing is changed here; every check
 * only reads state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.Tracing;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using static Spanner2.AiDataTransferModels;
using static Spanner2.AppObj;

namespace Spanner2
{
    public static partial class AiTools
    {
		/// <summary>The reason the automation command 'command' can't run from the AI, or null when it can. A name that isn't an automation command is only refused
		/// when 'readOnly'; otherwise it is left to the handler. Undo and Redo are refused outright: the AI's own changes are undone with UndoLast. What the command
		/// names - outlet, measure, file, folder, planogram, classification or template - is checked against the selected document and the disk, so the reason is
		/// one the caller can act on without reading the command list. When 'readOnly', a command that changes the document, files or settings is refused. The
		/// command's Permissions must also be granted, and 'commandInfos' (name - command) is what they are read from.</summary>
		private static string AutomationCommandRefusal(AutomationCommand command, bool readOnly, Dictionary<string, AutomationCommandInfo> commandInfos)
		{
			// The command name is wrapped once in 'named' so each message reads alike; 'refusal'
			// holds the first permission refusal found in the loop below.
			string named = "the automation command '" + command.CommandName + "'", refusal;
			// This is tested before the lookup, so Undo and Redo are refused even though they are
			// automation commands.
			if (command.CommandName == "Undo" || command.CommandName == "Redo") return "Refused: " + named + " isn't available to the AI. Use UndoLast to undo the AI's own changes; the user can undo or redo anything in Spanner.";
			// An unknown name passes as null when not read-only; the handler then deals with it.
			if (!commandInfos.TryGetValue(command.CommandName, out var commandInfo)) return readOnly ? "Not run: " + named + " isn't an automation command (names are case-sensitive; GetAutomationCommands lists them)." : null;
			// A command with no AI description is hidden from the AI, just as an interactive one
			// is, so both get the same refusal.
			if (commandInfo.AiDescription == null || commandInfo.Effect == AutomationEffect.Interactive) return "Refused: " + named + " isn't available to the AI; GetAutomationCommands lists the ones that are.";
			// This relies on the enum's order: every effect above Query is taken to change
			// something. The message names files or settings for those effects and the document
			// for any other.
			if (readOnly && commandInfo.Effect > AutomationEffect.Query) return "Not run without the user confirming: " + named + " changes " + (commandInfo.Effect == AutomationEffect.Files ? "files" : commandInfo.Effect == AutomationEffect.Settings ? "Spanner settings" : "the document") + ". Run the batch with execute_spanner_command or execute_spanner_commands instead.";
			// Permissions are checked in their listed order, and the first one refused ends the
			// check. A null Permissions list counts as no permissions needed.
			foreach (AiPermission needed in commandInfo.Permissions ?? Array.Empty<AiPermission>()) if ((refusal = AiPermissionRefusal(needed, named)) != null) return refusal;
			switch (command.CommandName) {
				case "Delete Outlet" or "Move Outlet To" or "Set Default Outlet" or "Set Default Channel":
					// With no selected document there is nothing to check names against, so the
					// command is left to its handler.
					if (SpannerApp.SelectedDocument is not { } outletDocument) return null;
					// The lookup also accepts a channel name or a plain index, so only a name
					// matching none of these is refused.
					if (AutomationOutletIndex(outletDocument, command.Parameter1) < 0) return $"Not run: {named} names no outlet or channel '{command.Parameter1}' in this document; GetRefreshedDocumentContext with Full true lists them.";
					// The bound in the message follows the outlet count; with 5 outlets it reads
					// "from 0 to 4".
					if (command.CommandName == "Move Outlet To" && !ValidAutomationTarget(command.Parameter2, outletDocument.Outlets.Count)) return $"Not run: {named} needs Parameter2 to be End or an index from 0 to {outletDocument.Outlets.Count - 1}.";
					return null;
				case "Delete Measure" or "Move Measure To":
					if (SpannerApp.SelectedDocument is not { } measureDocument) return null;
					int measureIndex = AutomationMeasureIndex(measureDocument, command.Parameter1);
					if (measureIndex < 0) return $"Not run: {named} names no measure '{command.Parameter1}' in this document; GetRefreshedDocumentContext with Full true lists the codes.";
					if (command.CommandName == "Move Measure To" && !ValidAutomationTarget(command.Parameter2, measureDocument.Measures.Count)) return $"Not run: {named} needs Parameter2 to be End or an index from 0 to {measureDocument.Measures.Count - 1}.";
					if (command.CommandName == "Delete Measure") {
						// The code is read from the matched measure, so a match made by
						// case-insensitive code or short description still searches calculations
						// for the measure's real code.
						string code = measureDocument.Measures[measureIndex].Code;
						// A measure depends on this one when its own calculation reads this code.
						// The measure being deleted is skipped by index, so it never counts as its
						// own dependent. Measures with a blank code are skipped too.
						List<string> dependent = measureDocument.Measures.Where((m, n) => n != measureIndex && !string.IsNullOrWhiteSpace(m.Code) && m.calculation != null && m.calculation.Any(c => c.Item2 == code && c.Item1 != "STORE" && !c.Item1.EndsWith("VAR"))).Select(m => m.Code).ToList();
						// Calculation steps whose first item is STORE or ends in VAR don't count
						// as reading the code, so they never block a delete. Every blocking
						// measure is named at once.
						if (dependent.Count > 0) return $"Not run: measure {code} is used in the calculations of {string.Join(", ", dependent)}; change or delete those first.";
					}
					return null;
				case "Import Fixture":
					// Path substitutions are applied before the existence check; a null parameter
					// becomes an empty path, which never exists.
					if (!File.Exists(SpannerFunctions.FilePathSubstitutions(command.Parameter1 ?? string.Empty))) return $"Not run: {named} names no file '{command.Parameter1}'.";
					return null;
				case "Open Document" or "Import Planograms":
					string file = SpannerFunctions.FilePathSubstitutions(command.Parameter1 ?? string.Empty), source;
					if (!File.Exists(file)) return $"Not run: {named} names no file '{command.Parameter1}'.";
					// An open document is matched by the file name without its extension, so
					// "C:\Shops\Dairy.spanner" clashes with an open document named "Dairy".
					source = Path.GetFileNameWithoutExtension(file);
					if (SpannerApp.Documents.FirstOrDefault(d => d.Name == source) is { } already)
						return command.CommandName == "Open Document" ? $"Not run: '{source}' is already open (D{already.id})." : $"Not run: '{source}' is open (D{already.id}), so copy its planograms with ClonePlanograms instead.";
					// Open Document needs only an existing, unopened file; the remaining checks
					// apply to Import Planograms.
					if (command.CommandName == "Open Document") return null;
					if (SpannerApp.SelectedDocument == null) return "Not run: " + named + " imports into the selected document, and none is open.";
					List<Tuple<string, int, int, int, int>> plans;
					// Any exception while reading summaries is taken to mean the file isn't a
					// Spanner document.
					try { plans = DocumentObj.PlanogramSummaries(file); }
					catch { return "Not run: '" + command.Parameter1 + "' isn't a Spanner document. For a PSA, open it with Open Document and copy planograms with ClonePlanograms."; }
					if (plans.Count == 0) return "Not run: '" + command.Parameter1 + "' has no planograms.";
					// The names in Parameter2 are trimmed and empty ones dropped, so "A | B||"
					// names A and B.
					List<string> named1 = (command.Parameter2 ?? string.Empty).Split('|').Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
					List<string> unfound = named1.Where(n => !plans.Any(p => p.Item1 == n)).ToList();
					// The import passes only when at least one planogram is named and every named
					// one is found, matched case-sensitively.
					if (named1.Count > 0 && unfound.Count == 0) return null;
					// Either failure lists all the file's planograms with their bay, fitting,
					// position and point-of-sale counts, so the AI can choose names without
					// another call.
					return "Not run: " + (named1.Count == 0 ? "name the planograms to import in Parameter2, separated by |" : "the file has no planogram " + string.Join(", ", unfound.Select(u => "'" + u + "'")) + " (names are case-sensitive)") + ". Its planograms: " + string.Join("; ", plans.Select(p => p.Item1 + " (" + p.Item2 + " bays, " + p.Item3 + " fittings, " + p.Item4 + " positions, " + p.Item5 + " point of sale)"));
				case "Load Images":
					if (SpannerApp.SelectedDocument == null) return "Not run: " + named + " loads the selected document's images, and none is open.";
					if (AutomationLoadImagesMode(command.Parameter1) == null) return "Not run: Parameter1 must be one of " + string.Join(", ", AutomationLoadImagesModes) + ".";
					return null;
				case "Set Comparison Planogram":
					// A missing document or a blank name is left to the handler.
					if (SpannerApp.SelectedDocument is not { } compareDocument || string.IsNullOrWhiteSpace(command.Parameter1)) return null;
					// Parameter1 is trimmed, but the name still has to match exactly.
					PlanogramObj named0 = compareDocument.Planograms.FirstOrDefault(pln => pln.Name == command.Parameter1.Trim());
					if (named0 == null) return $"Not run: no planogram '{command.Parameter1}' (names are case-sensitive). The planograms: {string.Join("; ", compareDocument.Planograms.Select(pln => pln.Name))}.";
					// Identity is compared, so a different planogram with the same name as the
					// selected one still passes.
					return ReferenceEquals(named0, compareDocument.SelectedPlanogram) ? "Not run: '" + command.Parameter1 + "' is the selected planogram; compare it with another, or select another first with Select Planogram." : null;
				case "Set Product Filter":
					if (SpannerApp.SelectedDocument is not { } filterDocument) return "Not run: " + named + " needs an open document.";
					// The classification heading must match exactly once trimmed.
					int index = filterDocument.ClassificationHeadings.IndexOf((command.Parameter1 ?? string.Empty).Trim());
					if (index < 0) return $"Not run: no classification '{command.Parameter1}'. The classifications: {string.Join(", ", filterDocument.ClassificationHeadings)}.";
					// Nothing is left after stripping the leading markers, so there are no values
					// to check and the command passes.
					if (string.IsNullOrWhiteSpace((command.Parameter2 ?? string.Empty).TrimStart('≠', '!', '='))) return null;
					// The filter passes when at least one listed value exists; for example
					// "≠Milk|Nope" passes if Milk does.
					return AutomationFilterValues(command.Parameter2, filterDocument.Products.Select(p => ClassValue(p, index))).Item2.Count > 0 ? null : $"Not run: none of '{command.Parameter2}' is a {command.Parameter1} value in this document; GetDistinctClassificationValues lists them.";
				case "Set Planogram Filter":
					if (SpannerApp.SelectedDocument is not { } planogramDocument) return "Not run: " + named + " needs an open document.";
					var planogramFilterLevel = AutomationPlanogramFilterLevel(command.Parameter1);
					if (planogramFilterLevel == null) return "Not run: Parameter1 must be Group, Department, Category, Sub-Category, Cluster, Region, Status or Planogram.";
					if (string.IsNullOrWhiteSpace((command.Parameter2 ?? string.Empty).TrimStart('≠', '!', '='))) return null;
					// Values come from the chosen level of each planogram. Empty ones are dropped
					// and duplicates removed by exact text.
					List<string> planogramValues = planogramDocument.Planograms.Select(pln => planogramFilterLevel(pln)).Where(v => !string.IsNullOrEmpty(v)).Distinct().ToList();
					// The listed values in the message are cut to ClashListLimit.
					return AutomationFilterValues(command.Parameter2, planogramValues).Item2.Count > 0 ? null : $"Not run: none of '{command.Parameter2}' is a {command.Parameter1} value. The values: {string.Join("; ", planogramValues.Take(ClashListLimit))}.";
				case "Save Image":
					if (SpannerApp.SelectedDocument?.SelectedPlanogram == null) return "Not run: " + named + " pictures the selected planogram, and none is selected.";
					if (string.IsNullOrWhiteSpace(command.Parameter1)) return "Not run: give the full path of the .png file in Parameter1.";
					// A null image path is reported as a missing folder.
					string imagePath = AutomationImagePath(command.Parameter1);
					if (imagePath == null) return "Not run: the folder for '" + command.Parameter1 + "' doesn't exist.";
					// An existing file is never replaced without the user; the AI is told to ask
					// first.
					return File.Exists(imagePath) ? "Not run: '" + imagePath + "' already exists. Ask the user before replacing it, and choose another name unless they say to." : null;
				case "Export PSAs":
					return Directory.Exists(SpannerFunctions.FilePathSubstitutions(command.Parameter1 ?? string.Empty)) ? null : $"Not run: {named} names no folder '{command.Parameter1}'.";
				case "Open PLNX":
					string plnx = SpannerFunctions.FilePathSubstitutions(command.Parameter1 ?? string.Empty);
					// The file must exist and end in .plnx, ignoring case; other files are pointed
					// to Open Document.
					return !File.Exists(plnx) ? $"Not run: {named} names no file '{command.Parameter1}'." : plnx.EndsWith(".plnx", StringComparison.OrdinalIgnoreCase) ? null : "Not run: '" + command.Parameter1 + "' isn't a Spaceman .plnx file; open Spanner documents and PSAs with Open Document.";
				case "Save Document":
					if (SpannerApp.SelectedDocument is not { } saveDocument) return "Not run: " + named + " saves the selected document, and none is open.";
					// A null result has two causes: with a blank parameter, the document has no
					// file of its own; otherwise the folder is missing.
					string saveTo = AutomationSavePath(saveDocument, command.Parameter1);
					if (saveTo == null) return string.IsNullOrWhiteSpace(command.Parameter1) ? "Not run: '" + saveDocument.Name + "' has no Spanner file of its own yet (it is new, or was opened from a PSA or Spaceman file), so give the full path of a .spanner file in Parameter1." : "Not run: the folder for '" + command.Parameter1 + "' doesn't exist.";
					// Saving over the document's own file is allowed; any other existing file is
					// refused. Paths are compared ignoring case.
					if (!string.Equals(saveTo, saveDocument.filePath, StringComparison.OrdinalIgnoreCase) && File.Exists(saveTo)) return "Not run: '" + saveTo + "' already exists. Ask the user before replacing it, and choose another name unless they say to.";
					// Two open documents may not share one save path.
					return SpannerApp.Documents.Any(d => !ReferenceEquals(d, saveDocument) && string.Equals(d.filePath, saveTo, StringComparison.OrdinalIgnoreCase)) ? "Not run: another open document is saved as '" + saveTo + "'." : null;
				case "Export PPT" or "Export PDF":
					if (SpannerApp.SelectedDocument is not { } exportDocument || exportDocument.Planograms.Count == 0) return "Not run: " + named + " exports the selected document's planograms, and it has none.";
					string type = command.CommandName == "Export PPT" ? "PPT" : "PDF";
					// Parameter1 is the template name, then optional planogram names, all
					// separated by |. Split always yields at least one piece, so pieces[0] exists.
					List<string> pieces = (command.Parameter1 ?? string.Empty).Split('|').Select(p => p.Trim()).ToList();
					// A null template collection is treated as empty, and only templates of this
					// export's type count.
					List<string> templates = (SpannerApp.VisualExports ?? new System.Collections.ObjectModel.ObservableCollection<VisualExportObj>()).Where(ve => ve.Type == type).Select(ve => ve.Name).ToList();
					// The template name must match exactly; the message lists this type's
					// templates, or says where to set them up.
					if (!templates.Contains(pieces[0])) return $"Not run: no {type} export template '{pieces[0]}'. Its templates: {(templates.Count == 0 ? "none (set up in Settings, Export Templates)" : string.Join("; ", templates))}.";
					List<string> unfoundPlanograms = pieces.Skip(1).Where(n => exportDocument.Planograms.All(pln => pln.Name != n)).ToList();
					if (unfoundPlanograms.Count > 0) return $"Not run: no planogram {string.Join(", ", unfoundPlanograms.Select(u => "'" + u + "'"))} (names are case-sensitive). The planograms: {string.Join("; ", exportDocument.Planograms.Select(pln => pln.Name))}.";
					if (string.IsNullOrWhiteSpace(command.Parameter2)) return "Not run: give the full path of the file to write in Parameter2.";
					// When the result doesn't match the three-part pattern, the folder is taken as
					// missing. Otherwise its third part is the file whose existence is checked
					// next.
					if (SpannerApp.AutomationExportTarget(new StringStringStringObj(command.CommandName, command.Parameter1, command.Parameter2)) is not (_, _, var target)) return "Not run: the folder for '" + command.Parameter2 + "' doesn't exist.";
					return File.Exists(target) ? "Not run: '" + target + "' already exists. Ask the user before replacing it, and choose another name unless they say to." : null;
				case "Product Library":
					// Only a Parameter2 starting with Export or Send, ignoring case, writes files
					// and so needs that permission.
					return (command.Parameter2 ?? string.Empty).StartsWith("Export", StringComparison.OrdinalIgnoreCase) || (command.Parameter2 ?? string.Empty).StartsWith("Send", StringComparison.OrdinalIgnoreCase) ? AiPermissionRefusal(AiPermission.WriteFiles, named) : null;
				case "Load Settings":
					// Only "Add", ignoring case, avoids the DeleteSettings permission; the refusal
					// suggests it.
					return string.Equals(command.Parameter2, "Add", StringComparison.OrdinalIgnoreCase) ? null : AiPermissionRefusal(AiPermission.DeleteSettings, named, " Pass 'Add' as Parameter2 to add to the settings instead.");
				// Commands with no particular check pass once the general checks above have
				// passed.
				default:
					return null;
			}
		}
		/// <summary>The ways 'Load Images' loads a document's images (its Parameter1).</summary>
		private static readonly string[] AutomationLoadImagesModes = { "Missing", "Positions Missing", "Reload", "Reload Positions", "Product by Product", "Positions Product by Product", "Clear" };

		/// <summary>Where an outlet (or else a channel) of the document stands in its list, by name (exactly, else ignoring case) or an index from 0; -1 when it has neither.</summary>
		private static int AutomationOutletIndex(DocumentObj document, string name)
		{
			// A null name becomes empty and is trimmed before each attempt below.
			string wanted = (name ?? string.Empty).Trim();
			int index = document.Outlets.IndexOf(wanted);
			// The exact outlet match is tried first; case is ignored only when that fails.
			if (index < 0) index = document.Outlets.ToList().FindIndex(o => string.Equals(o, wanted, StringComparison.OrdinalIgnoreCase));
			// A channel match returns its position in Channels, not Outlets; callers here only
			// test whether it is below 0.
			if (index < 0) index = document.Channels.ToList().FindIndex(c => string.Equals(c, wanted, StringComparison.OrdinalIgnoreCase));
			// A number is read as an index only when no name matched and it lies within the
			// outlets. With 5 outlets "2" gives 2 and "7" gives -1.
			if (index < 0 && int.TryParse(wanted, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int at) && at >= 0 && at < document.Outlets.Count) index = at;
			return index;
		}

		/// <summary>Where a measure of the document stands in its list, by code (exactly, else ignoring case) or short description; -1 when it has none.</summary>
		private static int AutomationMeasureIndex(DocumentObj document, string code)
		{
			string wanted = (code ?? string.Empty).Trim();
			// The order is exact code, then code ignoring case, then short description ignoring
			// case; the first found wins.
			int index = document.Measures.ToList().FindIndex(m => m.Code == wanted);
			if (index < 0) index = document.Measures.ToList().FindIndex(m => string.Equals(m.Code, wanted, StringComparison.OrdinalIgnoreCase));
			return index >= 0 ? index : document.Measures.ToList().FindIndex(m => string.Equals(m.ShortDescription, wanted, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// A filter's values (Parameter2: values separated by |, led by '≠' or '!' to leave them out, or '=' to keep them):
		/// whether they are left out, and those of them that are among the values given (ignoring case).
		/// </summary>
		private static Tuple<bool, List<string>> AutomationFilterValues(string parameter, IEnumerable<string> values)
		{
			string text = (parameter ?? string.Empty).Trim();
			// Only '≠' or '!' leaves values out; '=' or no marker keeps them.
			bool leftOut = text.StartsWith('≠') || text.StartsWith('!');
			// Known values are compared ignoring case, and nulls are dropped.
			HashSet<string> known = new HashSet<string>(values.Where(v => v != null), StringComparer.OrdinalIgnoreCase);
			// Values not in the document are dropped silently, and repeats ignoring case are kept
			// once, as first written. With values Milk and Bread, "≠milk|Bread|xyz" gives (true,
			// [milk, Bread]).
			List<string> found = text.TrimStart('≠', '!', '=').Split('|').Select(v => v.Trim()).Where(v => v.Length > 0 && known.Contains(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			return new Tuple<bool, List<string>>(leftOut, found);
		}

		/// <summary>What a planogram filter level reads from a planogram (Group, Department, Category, Sub-Category, Cluster, Region, Status or Planogram, ignoring case and spaces); null for any other.</summary>
		private static Func<PlanogramObj, string> AutomationPlanogramFilterLevel(string level)
		{
			// Spaces and hyphens are removed and the rest is lower-cased, so "Sub-Category" and
			// "sub category" both become "subcategory".
			return (level ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty).ToLowerInvariant() switch
			{
				"group" => pln => pln.Group,
				"department" => pln => pln.Department,
				"category" => pln => pln.Category,
				"subcategory" => pln => pln.SubCategory,
				"cluster" => pln => pln.Cluster,
				"region" => pln => pln.Region,
				"status" => pln => pln.Status,
				"planogram" => pln => pln.Name,
				_ => null
			};
		}
	}
}
