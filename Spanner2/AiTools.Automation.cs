namespace Spanner2
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.IO;
	using System.Linq;
	using System.Net.Http;
	using System.Runtime.CompilerServices;
	using System.Runtime.Serialization.Json;
	using System.Runtime.Versioning;
	using System.Text.Json;
	using System.Text.Json.Serialization;
	using System.Timers;
	using System.Windows;
	using System.Windows.Input;
	using SkiaSharp;
	using static Spanner2.AiDataTransferModels;


	public static partial class AiTools
	{
		#region Functions for AI use

		[RequiresUIThread]
		public static string FaceUpPositions(JsonElement arguments, string callID = "")
		{
			List<string> docOut = new List<string>();

			try
			{
				var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
				var fup = JsonSerializer.Deserialize<AiDataTransferModels.ShelvesFaceUpRequest>(arguments, options);
				if (fup?.TargetSpaceByShelf == null || fup.TargetSpaceByShelf.Count == 0)
				{
					return "No TargetSpaceByShelf supplied: list the shelves to face up, e.g. [{\"fittingID\":\"F1\",\"positionsSpace\":null}].";
				}
				string methodLocal = (fup.Method ?? "Share").Replace(" ", "");
				bool? desiredDaysCover = methodLocal.Equals("DesiredDaysCover", StringComparison.OrdinalIgnoreCase) ? true :
										 methodLocal.Equals("MinimumDaysCover", StringComparison.OrdinalIgnoreCase) ? false :
										 null;
				if (desiredDaysCover == null && !methodLocal.Equals("Share", StringComparison.OrdinalIgnoreCase))
				{
					return $"Unknown Method '{fup.Method}'. Use Share, DesiredDaysCover or MinimumDaysCover.";
				}

				// Every move on every shelf can be undone with one UndoLast per document;
				// clashes are listed once at the end.
				var doings = new List<DoingObj>();
				var planogramIDs = new List<string>();
				int faceUpChanges = 0;

				foreach (var sh in fup.TargetSpaceByShelf)
				{
					if (sh == null) { continue; }
					var fitting = GetItemFromID("Fitting", sh.FittingID);
					if (fitting == null || !(fitting is FittingObj))
					{
						docOut.Add($"Fitting {sh.FittingID} not found.");
						continue;
					}
					if (((FittingObj)fitting).FittingType != "Shelf")
					{
						docOut.Add($"Fitting {sh.FittingID} is not a shelf.");
						continue;
					}
					if (((FittingObj)fitting).Flow == "Manual")
					{
						docOut.Add($"Shelf {sh.FittingID} has Manual flow, so it was not faced up: set its facings with EditDocument, or change its Flow (e.g. 'Left to Right') first.");
						continue;
					}
					if (((FittingObj)fitting).Positions.Count == 0)
					{
						docOut.Add($"Fitting {sh.FittingID} has no positions.");
						continue;
					}

					var shelf = fitting as FittingObj;
					planogramIDs.Add(shelf.PlanogramID);

					if (desiredDaysCover != null)
					{
						// Move 'till days cover is reached, within whole linear units
						foreach (var position in shelf.Positions.ToList())
						{
							// MinimumFacings is asked for the same cover rule the request chose,
							// true for desired cover and false for minimum cover; a change is made
							// only when the result differs from the current facings, so unchanged
							// positions add nothing to undo.
							if (position.MinimumFacings((bool)desiredDaysCover) != position.LinearFacings)
							{
								var doingL = position.MinimumFacingsDoing((bool)desiredDaysCover);
								// DoingDo(false) applies the change without recording its own undo
								// entry; the collected doings are added as one undo step per
								// document further down.
								doingL.DoingDo(false);
								doings.Add(doingL);
								faceUpChanges++;
							}
						}
						// How much of the shelf the moves leave spare; this can be negative
						long spareAfterMoves = ShelfSpareSpace(shelf);
						// Counts the positions with a product but no sales movement, because days of
						// cover cannot be worked out for them.
						int unfaceableCount = shelf.Positions.Count(fp => fp.Product != null && !(fp.Movement > 0d));
						docOut.Add($"Shelf {sh.FittingID}: {(spareAfterMoves >= 0 ? $"{Mm(spareAfterMoves)} mm spare of {Mm(shelf.Width)} mm" : $"needs {Mm(-spareAfterMoves)} mm more than its {Mm(shelf.Width)} mm")}{(unfaceableCount > 0 ? $"; {unfaceableCount} position{(unfaceableCount == 1 ? " has" : "s have")} no sales movement, so only the case rule sets {(unfaceableCount == 1 ? "its" : "their")} facings" : "")}.");
					}
					else
					{
						// Work out the positions' shares of the shelf (proportions of 1)
						var shares = new List<(PositionObj Position, double Share)>();
						if (sh.PositionsSpace == null)
						{
							// Even shares
							double even = Convert.ToDouble(shelf.Positions.Count);
							foreach (var position in shelf.Positions)
							{
								shares.Add((position, 1.0 / even));
							}
						}
						else
						{
							foreach (var ps in sh.PositionsSpace)
							{
								var fp = GetItemFromID("Position", ps.PositionID);
								if (fp == null || !(fp is PositionObj))
								{
									docOut.Add($"Position {ps.PositionID} not found");
									continue;
								}
								if (((PositionObj)fp).Fitting != shelf)
								{
									docOut.Add($"Position {ps.PositionID} is not on shelf {sh.FittingID}");
									continue;
								}
								if (ps.LinearSpaceShare <= 0)
								{
									docOut.Add($"Position {ps.PositionID} has invalid LinearSpaceShare");
									continue;
								}
								var fittingPlanogram = fp as PositionObj;
								shares.Add((fittingPlanogram, ps.LinearSpaceShare));
							}
							if (shares.Count == 0)
							{
								docOut.Add($"No valid positions found for shelf {sh.FittingID}");
								continue;
							}
							// Normalise the supplied shares to proportions of 1
							double totalShare = shares.Sum(s => s.Share);
							// Shares at or below zero were already skipped, so this branch only
							// keeps the shares unnormalised as a guard.
							if (totalShare <= 0)
							{
								docOut.Add($"Total LinearSpaceShare for shelf {sh.FittingID} is zero or negative");
							}
							else
							{
								shares = shares.Select(s => (s.Position, s.Share / totalShare)).ToList();
							}
						}

						if (shares.Count == 0) { continue; }

						// Share mode: each turn gives one more facing to the position left furthest
						// below its target share by that facing, as long as the shelf has room for it.
						// The pool is what the positions can grow to occupy: their current space plus the
						// shelf's spare space, when there is any.
						var shelfContext = (shelf, spare: ShelfSpareSpace(shelf));
						// The pool is the denominator for every share figure; when the positions
						// occupy nothing and the shelf has no spare space it falls back to the
						// shelf width, so no division by zero reaches the turn loop.
						double pool = shares.Sum(s => s.Position.RequiredLinearSpace) + Math.Max(0, shelfContext.spare);
						if (pool <= 0) { pool = shelf.Width; }
						var workingFaceUp = shares.Select(s => (s.Position, s.Share, s.Position.MinimumLinearSpacePerFacing, s.Position.LinearFacings, s.Position.RequiredLinearSpace, ShareDivBySpace: s.Position.RequiredLinearSpace / pool)).ToList();

						// At most 1000 turns; stop when no affordable, worthwhile turn is left.
						int turns = 0;
						const int maximumTotalMoves = 1000;
						while (turns < maximumTotalMoves)
						{
							// Only positions whose one extra facing still fits in the remaining
							// spare space and whose new share stays within its target are candidates.
							// The one left furthest below its target wins. Example: with a 1000 mm
							// pool, a target of 0.3 and 250 mm used, a 40 mm facing leaves 0.01 below.
							var candidates = workingFaceUp
								.Where(w => shelfContext.spare >= w.MinimumLinearSpacePerFacing)
								.Select(w => new
								{
									possible = w,
									newShare = (w.RequiredLinearSpace + w.MinimumLinearSpacePerFacing) / pool,
									increment = w.Share - (w.RequiredLinearSpace + w.MinimumLinearSpacePerFacing) / pool
								})
								.Where(c => c.increment >= 0)
								.OrderByDescending(c => c.increment);
							var winner = candidates.FirstOrDefault();
							// The loop also stops when spare space starts negative, because then
							// no facing fits at all and zero turns are reported.
							if (winner == null) { break; } // no space left; or over 100% so stop

							// Spare space only shrinks by whole facing widths, so it never drops
							// below zero once it started at zero or above.
							shelfContext.spare -= (long)Math.Round(winner.possible.MinimumLinearSpacePerFacing); // decrement shelf space by width of facing added
							// The tuple is replaced rather than changed in place, because tuples
							// in a list are copies; the removed entry equals the one chosen, so
							// the right element goes.
							workingFaceUp.Remove(winner.possible);
							workingFaceUp.Add((winner.possible.Position, winner.possible.Share, winner.possible.MinimumLinearSpacePerFacing, winner.possible.LinearFacings + 1, winner.possible.RequiredLinearSpace + winner.possible.MinimumLinearSpacePerFacing, (winner.possible.RequiredLinearSpace + winner.possible.MinimumLinearSpacePerFacing) / pool));
							turns++;
						}

						docOut.Add($"Shelf {sh.FittingID}: {turns} facing{(turns == 1 ? "" : "s")} added, {Mm(Math.Max(0, shelfContext.spare))} mm spare of {Mm(shelfContext.shelf.Width)} mm{(shelfContext.spare < 0 ? $" (it already needs {Mm(-shelfContext.spare)} mm more than it has, so none were added)" : "")}.");

						// Apply the facings for this shelf, the positions taking the most space first
						foreach (var w in workingFaceUp.OrderByDescending(w => w.RequiredLinearSpace))
						{
							// Only positions whose facing count changed during the turns produce a
							// doing.
							if (w.LinearFacings != w.Position.LinearFacings)
							{
								var doingF = w.Position.LinearFacingsDoing(w.LinearFacings);
								doingF.DoingDo(false);
								doings.Add(doingF);
								faceUpChanges++;
							}
						}
					}
				} // each target shelf

				// One undo step per document, however many position changes there were
				foreach (var group in doings.GroupBy(d => d.doc))
				{
					group.Key.AddUndo(new DoingObj(group.Key) { doingAction = "AI Face Up Positions", referenceObject1 = group.ToList(), callID = callID });
				}

				// Now update all clashes & overhangs
				planogramIDs = planogramIDs.Distinct().ToList();
				docOut.Add($"Changes: {faceUpChanges}");
				docOut.AddRange(ClashList(planogramIDs));

				// Send back requested returnResults
				if (string.IsNullOrEmpty(fup.returnResults))
				{
					return string.Join("\n", docOut);
				}

				// Any returnResults value other than FixtureData, or FixtureData with no planogram
				// touched, falls through to the logical tree.
				if (string.Equals(fup.returnResults.Replace(" ", ""), "FixtureData", StringComparison.OrdinalIgnoreCase) && planogramIDs.Count > 0)
				{
					var getFD = new AiDataTransferModels.GetFixtureData(planogramIDs.Distinct().ToList(), true, null, "Full");
					var args1 = JsonSerializer.SerializeToElement(getFD, options);
					string toolresult1 = GetFixtureData(args1);
					return string.Join("\n", docOut) + "\n\n" + toolresult1;
				}

				// ShelfLogicalTree
				{
					var getLT = new AiDataTransferModels.GetLogicalTree(planogramIDs.Distinct().ToList(), null);
					var args2 = JsonSerializer.SerializeToElement(getLT, options);
					string toolresult2 = GetFixtureLogicalTree(args2);
					return string.Join("\n", docOut) + "\n\n" + toolresult2;
				}
			}
			catch (Exception ex)
			{
				// Messages gathered before the failure are kept, so partial results are still
				// reported along with the error.
				docOut.Add(ex.Message);
				return string.Join("\n", docOut);
			}
		}

		/// <summary>
		/// Runs the app's automation commands. The arguments carry a JSON array (or a commands
		/// property holding one) of objects with commandName, parameter1 and parameter2.
		/// With ReadOnly true, AutomationCommandRefusal may refuse commands; if any command is
		/// refused, none are run.
		/// </summary>
		[RequiresUIThread]
		public static string RunAutomationCommands(JsonElement arguments, string callID = "")
		{
			var docOut = new List<string>();
			int commandsRun = 0;

			try
			{
				var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
				JsonElement commandsElement = arguments;
				if (arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty("commands", out JsonElement commandsProperty))
				{
					commandsElement = commandsProperty;
				}
				else if (arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty("Commands", out JsonElement commandsProperty2))
				{
					commandsElement = commandsProperty2;
				}

				var automationCommands = JsonSerializer.Deserialize<List<AutomationCommand>>(commandsElement, options);
				// Null entries and entries with no name are dropped before the empty check, so a
				// batch made only of those gets the no-commands reply.
				int discardedEntries = automationCommands?.RemoveAll(c => c == null || string.IsNullOrWhiteSpace(c.CommandName)) ?? 0;
				if (automationCommands == null || automationCommands.Count == 0)
				{
					return "No commands supplied: pass {\"commands\":[{\"commandName\":...,\"parameter1\":...,\"parameter2\":...}]}; GetAutomationCommands lists them.";
				}
				if (discardedEntries > 0)
				{
					docOut.Add($"Skipped {discardedEntries} {(discardedEntries == 1 ? "entry" : "entries")} without a commandName.");
				}

				// ReadOnly counts only when it is the JSON value true
				bool readOnly = arguments.ValueKind == JsonValueKind.Object
								&& arguments.EnumerateObject().Any(p => p.Name.Equals("ReadOnly", StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.True);
				var commandInfos = AutomationCommandLookup();
				// Each command is checked against the lookup first. Duplicate refusal texts are
				// reported once, and one refusal stops the whole batch.
				var refusals = automationCommands
								.Select(c => AutomationCommandRefusal(c, readOnly, commandInfos))
								.Where(r => r != null)
								.Distinct()
								.ToList();
				if (refusals.Count > 0)
				{
					// Validate the whole batch up front rather than doing half of it
					return "No commands were run.\n" + string.Join("\n", refusals);
				}

				// Changes to documents already open must not be counted as made by this batch
				var undosBefore = SpannerApp.Documents.ToDictionary(d => d, d => d.Undos.Concat(d.Redos).ToHashSet());
				var documentsBefore = SpannerApp.Documents.ToList();

				var messages = new List<string>();
				var doneButNoEffect = new List<string>();

				foreach (var ac in automationCommands!)
				{
					var command = new StringStringStringObj(ac.CommandName, ac.Parameter1, ac.Parameter2);
					// Commands that export or save write a file, so report where it went
					string? filePath = ac.CommandName switch
					{
						"Save Document" => AppObj.AutomationSavePath(SpannerApp.SelectedDocument, ac.Parameter1),
						"Export PPT" or "Export PDF" => SpannerApp.AutomationExportTarget(command)?.exportFilePath,
						"Save Image" => AppObj.AutomationImagePath(ac.Parameter1),
						_ => null,
					};
					// The file counts as written only when its last write time falls after this
					// moment. The two seconds of slack allow for clock and file-time granularity.
					var startedAt = DateTime.Now.AddSeconds(-2); // so that a file written a moment earlier is included
					// Counts are only taken for Load Images, so that the loaded-face change can be
					// reported.
					var loadedBefore = ac.CommandName == "Load Images" ? LoadedImageCounts(SpannerApp.SelectedDocument) : (faces: 0, products: 0, withUnit: 0);
					bool understood = SpannerApp.RunAutomationAction(command);
					if (!understood)
					{
						// RunAutomationAction returns false for an unrecognised name; the command
						// still counts as issued.
						doneButNoEffect.Add(ac.CommandName);
					}
					if (filePath != null)
					{
						messages.Add(File.Exists(filePath) && File.GetLastWriteTime(filePath) >= startedAt
													? $"{ac.CommandName} wrote '{filePath}'."
													: $"{ac.CommandName} didn't write '{filePath}'.");
					}
					if (ac.CommandName == "Load Images")
					{
						// Report how many images have loaded
						string mode = AppObj.AutomationLoadImagesMode(ac.Parameter1);
						var loadedAfter = LoadedImageCounts(SpannerApp.SelectedDocument);
						messages.Add($"Load Images {mode}: {loadedAfter.faces} faces loaded (was {loadedBefore.faces}); {loadedAfter.withUnit} of {loadedAfter.products} products on a planogram have a Unit front image" + (mode.EndsWith("Product by Product") ? "; it carries on loading product by product in the background, so check again shortly." : "."));
					}
					commandsRun++;
				}
				docOut.Add("Commands issued: " + commandsRun.ToString());
				docOut.AddRange(messages);
				if (doneButNoEffect.Count > 0)
				{
					docOut.Add("Not commands, so nothing was done: " + string.Join(", ", doneButNoEffect.Select(u => $"'{u}'")) + ". GetAutomationCommands lists them; names are case sensitive.");
				}
				// Documents not present before the batch count as opened by it.
				var opened = SpannerApp.Documents.Where(d => !documentsBefore.Contains(d)).ToList();
				if (opened.Count > 0)
				{
					docOut.Add("Opened: " + string.Join(", ", opened.Select(d => $"{d.Name} (D{d.id})")) + "; the selected document is " + SpannerApp.SelectedDocument?.Name + ".");
				}
				if (SpannerApp.SelectedDocument == null)
				{
					docOut.Add("No document is open, so commands that need one did nothing.");
				}

				// Report the changes this batch made to each document
				int recorded = 0;
				foreach (var document in SpannerApp.Documents)
				{
					// A document missing from the snapshot was opened by the batch, so every undo
					// entry it has counts as a change.
					var changes = document.Undos
									.Where(u => !undosBefore.TryGetValue(document, out var before) || !before.Contains(u))
									.ToList();
					if (changes.Count == 0)
					{
						continue;
					}
					// Tag the changes with this call's ID
					changes.ForEach(u => u.callID = callID);
					recorded += changes.Count;
					// Reversed so the most recent change, the first one UndoLast would undo, is
					// listed first.
					changes.Reverse();
					docOut.Add($"Changes to {document.Name} that UndoLast can undo: " + string.Join("; ", changes.Select(u => u.DoingDescription)));
				}
				if (recorded == 0)
				{
					docOut.Add("No document changes were recorded.");
				}

				return string.Join("\n", docOut);
			}
			catch (Exception ex)
			{
				docOut.Add(ex.Message);
				return string.Join("\n", docOut);
			}
		}

		// How many images have loaded: (all loaded images, products placed on a planogram,
		// those of them with the Unit front image).
		private static (int faces, int products, int withUnit) LoadedImageCounts(DocumentObj? doc)
		{
			if (doc == null) { return (0, 0, 0); }
			var onPlanogram = doc.Products.Where(pr => pr.Positions.Count > 0).ToList();
			return (doc.Products.Sum(pr => pr.Images?.Count ?? 0),
					onPlanogram.Count,
					onPlanogram.Count(pr => pr.Images?.TryGetValue("Unit1", out var img) == true && img != null));
		}

		// Whether target is "End" or a frame index below count
		private static bool ValidAutomationTarget(string target, int count)
		{
			return string.Equals(target, "End", StringComparison.OrdinalIgnoreCase) || (int.TryParse(target, out int frameIndex) && frameIndex >= 0 && frameIndex < count);
		}

		// The automation commands, keyed by name; the first entry wins where the list repeats one
		private static Dictionary<string, AutomationCommandInfo> AutomationCommandLookup()
		{
			// Grouping by name keeps the first entry for each name, so a repeated name cannot make
			// ToDictionary throw.
			return SpannerFunctions.AutomationCommandInfos()
									.GroupBy(c => c.Name)
									.ToDictionary(g => g.Key, g => g.First());
		}
		#endregion Functions for AI use

	}
}
