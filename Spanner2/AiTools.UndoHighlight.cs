/*
 * Gives an AI tool layer read and write access to the open documents in the app. GetItemFromID
 * resolves product IDs or prefixed numeric IDs to live objects, and LatestUndo and
 * GetAvailableUndos read each document's undo list, treating index 0 as the newest entry.
 * SetHighlight checks a request, runs one of the document's highlight methods for the chosen
 * scope, then adjusts range and colour scale and reports the legend as text. It can save a custom
 * classification highlight to both the app's list and the user settings, after permission checks.
 * Most methods return text rather than throwing: either a refusal starting "Not set", or an
 * exception's message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;
using static Spanner2.AiDataTransferModels;

namespace Spanner2;

public static partial class AiTools
{
	//Finds a product, document, planogram, bay, fitting, point of sale or position by its ID; IDs added earlier in the same call are looked up first.
	public static object GetItemFromID(string EntityType, string id, Dictionary<string, object> tempIDAdditions = null)
	{
		// An empty id or a null type gives null at once.
		if (string.IsNullOrEmpty(id) || EntityType == null) { return null; }
		// This lookup happens before the type is checked, so an ID added earlier wins for any
		// EntityType.
		if (tempIDAdditions != null && tempIDAdditions.ContainsKey(id)) { return tempIDAdditions[id]; }
		// EntityType matters only for products, matched by full ID string; every other kind is
		// picked by the ID's prefix.
		if (EntityType.StartsWith("product", System.StringComparison.OrdinalIgnoreCase))
		{
			// The selected document is tried first, so a product ID used in several documents
			// resolves to the selected document's copy.
			if (AiDataTransferModels.SpannerApp.SelectedDocument != null)
			{
				ProductObj product = AiDataTransferModels.SpannerApp.SelectedDocument.Products.FirstOrDefault(pr => pr.ID == id);
				if (product != null) { return product; }
			}
			return AiDataTransferModels.SpannerApp.Documents.SelectMany(d => d.Products).FirstOrDefault(pr => pr.ID == id);
		}
		// The prefix tests are case-sensitive and ordered: "PLN" must come before "P", or "PLN12"
		// would go to the position branch, fail to parse "LN12" and return null.
		if (id.StartsWith("D"))
		{
			// For example "D3" parses to 3 and returns the document whose id is 3; a non-numeric
			// rest falls through to the null at the end.
			if (int.TryParse(id.Substring(1), out int number))
			{
				return AiDataTransferModels.SpannerApp.Documents.FirstOrDefault(d => d.id == number);
			}
		}
		else if (id.StartsWith("PLN"))
		{
			if (int.TryParse(id.Substring(3), out int number))
			{
				return AiDataTransferModels.SpannerApp.Documents.SelectMany(d => d.Planograms).FirstOrDefault(pln => pln.id == number);
			}
		}
		else if (id.StartsWith("B"))
		{
			if (int.TryParse(id.Substring(1), out int number))
			{
				// Bays are searched across every planogram of every document in order, so the
				// first match in Documents order is returned.
				return AiDataTransferModels.SpannerApp.Documents.SelectMany(d => d.Planograms).SelectMany(pln => pln.Bays).FirstOrDefault(b => b.id == number);
			}
		}
		else if (id.StartsWith("F"))
		{
			if (int.TryParse(id.Substring(1), out int number))
			{
				return AiDataTransferModels.SpannerApp.Documents.SelectMany(d => d.Planograms).SelectMany(pln => pln.Fittings).FirstOrDefault(f => f.id == number);
			}
		}
		else if (id.StartsWith("S"))
		{
			if (int.TryParse(id.Substring(1), out int number))
			{
				return AiDataTransferModels.SpannerApp.Documents.SelectMany(d => d.Planograms).SelectMany(pln => pln.PointsOfSale).FirstOrDefault(s => s.id == number);
			}
		}
		else if (id.StartsWith("P"))
		{
			if (int.TryParse(id.Substring(1), out int number))
			{
				// Positions are reached through fittings, so a position appears only when its
				// fitting is in a planogram's Fittings.
				return AiDataTransferModels.SpannerApp.Documents.SelectMany(d => d.Planograms).SelectMany(pln => pln.Fittings).SelectMany(f => f.Positions).FirstOrDefault(p => p.id == number);
			}
		}
		// Reached for an unknown prefix or a number that would not parse.
		return null;
	}

	//The most recent undo of the document (the selected one by default), or null when there is none or it is still the previous one.
	public static DoingObj LatestUndo(DoingObj previous, DocumentObj document = null)
	{
		if (document == null) { document = AiDataTransferModels.SpannerApp.SelectedDocument; }
		if (document == null || document.Undos.Count == 0) { return null; }
		// Index 0 is taken as the newest undo, the same order GetAvailableUndos uses.
		DoingObj latest = document.Undos.First();
		// Comparing by reference lets a caller store the result before an action and call again
		// afterwards; null then means the action added no undo.
		if (!ReferenceEquals(latest, previous)) { return latest; }
		return null;
	}

	//Lists the undos made by AI calls since the chat started, grouped by call ID, most recent first; it stops at the first undo a user made.
	public static string GetAvailableUndos(JsonElement arguments, object preChatLastUndo = null)
	{
		try
		{
			if (AiDataTransferModels.SpannerApp.SelectedDocument == null) { return "No available document"; }
			if (AiDataTransferModels.SpannerApp.SelectedDocument.Undos.Count == 0) { return "No available undos"; }
			// A copy is taken so the trimming below never changes the document's own list.
			List<DoingObj> undos = AiDataTransferModels.SpannerApp.SelectedDocument.Undos.ToList();
			// Everything from the pre-chat undo onwards is older than the chat; with undos
			// [a,b,c,d] and preChat c at index 2, only [a,b] remain.
			if (preChatLastUndo is DoingObj preChat && undos.Contains(preChat))
			{
				int preChatIndex = undos.IndexOf(preChat);
				if (preChatIndex == 0) { return "No available undos"; }
				undos = undos.Take(preChatIndex).ToList();
			}
			// An undo with no callID was made by the user; the scan runs newest to oldest and
			// stops there.
			int firstUserUndo = -1;
			for (int index = 0; index < undos.Count; index++)
			{
				if (string.IsNullOrEmpty(undos[index].callID))
				{
					firstUserUndo = index;
					break;
				}
			}
			if (firstUserUndo == 0) { return "No available undos"; }
			if (firstUserUndo > 0) { undos = undos.Take(firstUserUndo).ToList(); }
			if (undos.Count == 0) { return "No available undos"; }
			List<(string, int)> groups = new List<(string, int)>();
			foreach (DoingObj undo in undos)
			{
				// Only neighbouring undos with the same callID merge, so callIDs [x,x,y,x] give
				// the groups (x,2), (y,1), (x,1).
				if (groups.Count > 0 && groups[groups.Count - 1].Item1 == undo.callID)
				{
					groups[groups.Count - 1] = (groups[groups.Count - 1].Item1, groups[groups.Count - 1].Item2 + 1);
				}
				else
				{
					groups.Add((undo.callID, 1));
				}
			}
			if (groups.Count == 1) { return "1 available undo with CallID: " + FormatUndoGroup(groups[0]); }
			return $"{groups.Count} undos available, most recent first, with callIDs: " + string.Join(", ", groups.Select(FormatUndoGroup));
		}
		catch (System.Exception ex)
		{
			// Errors come back as text for the AI rather than being thrown.
			return ex.Message;
		}
	}

	//The selected document's context as JSON; the full context when Full is true.
	public static string GetRefreshedDocumentContext(JsonElement arguments = default)
	{
		if (AiDataTransferModels.SpannerApp.SelectedDocument == null) { return "No active document"; }
		bool full = false;
		// Only "Full" or "full" is read; either JSON true or the string "true" in any case turns
		// the full context on.
		if (arguments.ValueKind == JsonValueKind.Object && (arguments.TryGetProperty("Full", out JsonElement fullValue) || arguments.TryGetProperty("full", out fullValue)))
		{
			full = fullValue.ValueKind == JsonValueKind.True || (fullValue.ValueKind == JsonValueKind.String && string.Equals(fullValue.GetString(), "true", System.StringComparison.OrdinalIgnoreCase));
		}
		if (!full) { return JsonSerializer.Serialize(new DocumentContext()); }
		return JsonSerializer.Serialize(new FullDocumentContext());
	}

	/// <summary>
	/// The arguments are not read; it returns a new ApplicationContext as JSON.
	/// </summary>
	public static string GetApplicationContext(JsonElement arguments = default)
	{
		return JsonSerializer.Serialize(new ApplicationContext());
	}

	//This one sets the appearance of the UI, so it's tied to the UI thread.
	[RequiresUIThread]
	public static string SetHighlight(JsonElement arguments, string callID = "")
	{
		try
		{
			DocumentObj document = AiDataTransferModels.SpannerApp.SelectedDocument;
			if (document is null) { return "No open document"; }
			// Case-insensitive names let the AI send "type" or "TYPE" for Type.
			JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions
			{
				PropertyNameCaseInsensitive = true,
				NumberHandling = JsonNumberHandling.AllowReadingFromString  // also accepts numbers sent as strings, e.g. "Step": "0.2"
			};
			SetHighlightRequest request = JsonSerializer.Deserialize<SetHighlightRequest>(arguments, jsonSerializerOptions);

			// Spaces are removed and the text lowered, so "Days Cover" becomes "dayscover" for the
			// switch below.
			string type = (request?.Type ?? string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
			// With no selected planogram the scope is always Document; with one, any Scope other
			// than "Document" means the selected planogram.
			string scope = document.SelectedPlanogram is null || string.Equals(request.Scope?.Trim(), "Document", System.StringComparison.OrdinalIgnoreCase) ? "Document" : "Planogram";
			string scopeName = scope == "Planogram" ? "selected planogram" : "document";

			List<System.Tuple<string, System.Windows.Media.Color>> suppliedColours = new List<System.Tuple<string, System.Windows.Media.Color>>();
			List<string> badColours = new List<string>();
			// Each colour is parsed by WPF's ColorConverter; failures are gathered so all the bad
			// entries are reported together.
			foreach (KeyValuePair<string, string> pair in request.Colours ?? new Dictionary<string, string>())
			{
				try
				{
					suppliedColours.Add(new System.Tuple<string, System.Windows.Media.Color>(pair.Key, (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(pair.Value)));
				}
				catch
				{
					badColours.Add(pair.Key + ": " + pair.Value);
				}
			}
			// These checks run before the type is looked at, so a bad colour or range refuses even
			// a type that never uses them.
			if (badColours.Count > 0) { return "Not set: use #AARRGGBB or a colour name for " + string.Join(", ", badColours); }
			// Equal values are refused too: Min 5 with Max 5 fails.
			if (request.Min.HasValue && request.Max.HasValue && request.Min.Value >= request.Max.Value)
			{
				return "Not set: Min must be less than Max";
			}
			if (request.Step.HasValue && request.Step.Value <= 0)
			{
				return "Not set: Step must be more than 0";
			}
			bool sizeScale = false;

			switch (type)
			{
				// Clearing returns at once, with no legend.
				case "none":
					document.ClearHighlight();
					return "Highlight cleared";
				case "classification":
					// The classification must match a heading exactly.
					if (!document.ClassificationHeadings.Contains(request.Classification ?? string.Empty))
					{
						return "Not set: '" + request.Classification + "' is not a classification in this document; use one of DocumentContext.ClassificationHeaders";
					}
					if (suppliedColours.Count == 0)
					{
						// Without Colours there are no values to save under a name.
						if (!string.IsNullOrWhiteSpace(request.SaveAs)) { return "Not set: SaveAs needs Colours"; }
						document.HighlightClassification(request.Classification, scope);
					}
					else
					{
						// The tuple holds the name (SaveAs trimmed, else the classification), the
						// classification, and each value with its colour as text, which for a WPF
						// Color is #AARRGGBB.
						var custom = new System.Tuple<string, string, List<StringStringObj>>(request.SaveAs?.Trim() ?? request.Classification, request.Classification, suppliedColours.Select(c => new StringStringObj(c.Item1, c.Item2.ToString())).ToList());
						if (!string.IsNullOrWhiteSpace(request.SaveAs))
						{
							// Saving comes first, so a refused save also stops the highlight from
							// being applied.
							string saveRefusal = SaveCustomClassificationHighlight(custom);
							if (saveRefusal != null) { return saveRefusal; }
						}
						document.CustomHighlightClassification(custom, scope);
					}
					break;
				case "sales":
					// The code is matched exactly first; only then is the description tried,
					// ignoring case.
					MeasureObj measure = document.Measures.FirstOrDefault(m => m.Code == request.Measure) ?? document.Measures.FirstOrDefault(m => string.Equals(m.Description, request.Measure, System.StringComparison.OrdinalIgnoreCase));
					if (measure is null)
					{
						return "Not set: no measure '" + request.Measure + "'; the codes are in GetRefreshedDocumentContext with Full true";
					}
					string outlet = document.Outlets.FirstOrDefault(o => o == request.Outlet);
					if (outlet is null)
					{
						return "Not set: no outlet or channel '" + request.Outlet + "'; use one of DocumentContext.Outlets";
					}
					// Time is trimmed and upper-cased, so " 1ty" is accepted as "1TY".
					string time = (request.Time ?? string.Empty).Trim().ToUpperInvariant();
					if (time is not ("1TY" or "1YA" or "2TY" or "2YA"))
					{
						return "Not set: Time must be 1TY, 1YA, 2TY or 2YA";
					}
					document.HighlightSales(measure.Code, outlet, time, scope);
					break;
				case "calculatedmeasure":
					CalculatedMeasureObj calculated = document.CalculatedMeasures.FirstOrDefault(m => m.Code == request.CalculatedMeasure) ?? document.CalculatedMeasures.FirstOrDefault(m => string.Equals(m.Description, request.CalculatedMeasure, System.StringComparison.OrdinalIgnoreCase));
					if (calculated is null)
					{
						return "Not set: no calculated measure '" + request.CalculatedMeasure + "'; the codes are in GetRefreshedDocumentContext with Full true";
					}
					// Colours go through only when some were given; otherwise null is passed.
					document.HighlightCalculatedMeasure(calculated, scope, suppliedColours.Count > 0 ? suppliedColours.Select(c => new StringStringObj(c.Item1, c.Item2.ToString())).ToList() : null);
					break;
				case "property":
					//Property is the level (Position, Product, Fitting, Bay or Planogram), a dot, then one of that level's number properties.
					string[] parts = (request.Property ?? string.Empty).Split('.', 2);
					// The level's number, 0 for Position to 4 for Planogram, is what
					// HighlightNumericProperty receives as owner.
					int owner = parts[0].Trim().ToLowerInvariant() switch { "position" => 0, "product" => 1, "fitting" => 2, "bay" => 3, "planogram" => 4, _ => -1 };
					System.Type ownerType = owner switch { 0 => typeof(PositionObj), 1 => typeof(ProductObj), 2 => typeof(FittingObj), 3 => typeof(BayObj), 4 => typeof(PlanogramObj), _ => null };
					// The name matches ignoring case and spaces, and only readable Int32, Int64 or
					// Double properties count, so "position.facings" finds PositionObj.Facings if
					// it is one of these.
					PropertyInfo info = ownerType is null || parts.Length < 2 ? null : ownerType.GetProperties().FirstOrDefault(p => p.CanRead && string.Equals(p.Name, parts[1].Replace(" ", string.Empty), System.StringComparison.OrdinalIgnoreCase) && p.PropertyType.Name is "Int32" or "Int64" or "Double");
					if (info is null)
					{
						return "Not set: Property must be Position, Product, Fitting, Bay or Planogram, a dot, then one of its number properties, e.g. Position.Facings or Product.Height";
					}
					sizeScale = info.PropertyType.Name == "Int64";
					document.HighlightNumericProperty(info, owner, scope);
					break;
				case "dayscover":
					// Min, Max or Step that were not sent are passed as NaN.
					document.HighlightDaysCover(request.Min ?? double.NaN, request.Max ?? double.NaN, request.Step ?? double.NaN, scope);
					break;
				case "merchandisingstyle":
					document.HighlightMerchandisngStyle(scope);
					break;
				case "inventorymodel":
					document.HighlightInventoryModel(scope);
					break;
				case "clashes":
					document.HighlightClashes(scope);
					break;
				case "productfilter":
					document.HighlightProductFilter(scope);
					break;
				case "demandsegment":
					// False from Highlight is taken as the document having no demand model.
					if (!DemandSegmentHighlight.Highlight(document, scope))
					{
						return "Not set: the document has no demand model, so it has no segments to colour by; the DemandModel tool builds one";
					}
					break;
				default:
					return "Not set: Type must be None, Classification, Sales, CalculatedMeasure, Property, DaysCover, MerchandisingStyle, InventoryModel, Clashes, ProductFilter or DemandSegment";
			}

			// The highlight is read after the chosen method has built it.
			var model = document.Highlight;

			//For Sales, CalculatedMeasure or Property, only the Min, Max and Step asked for are overwritten, then the highlight is built again.
			if ((type is "sales" or "calculatedmeasure" or "property") && model is not null && model.Type != "None" && (request.Min.HasValue || request.Max.HasValue || request.Step.HasValue))
			{
				if (request.Min.HasValue) { model.MinStrategy = ReferenceStrategy(request.Min.Value, 0); }
				if (request.Max.HasValue) { model.MaxStrategy = ReferenceStrategy(request.Max.Value, 0); }
				if (request.Step.HasValue) { model.MajorStrategy = ReferenceStrategy(request.Step.Value, 0); }
				// After the strategies change the highlight is rebuilt and read again, so the
				// legend below reflects the new range.
				document.UpdateHighlight();
				model = document.Highlight;
			}

			string note = null;
			if ((!string.IsNullOrWhiteSpace(request.ColourScale) || request.OutsideRange.HasValue) && model is not null && model.Type != "None")
			{
				// A visible Min/Max/Major control is used as the sign of a numeric highlight; for
				// others the settings are skipped and a note is returned.
				if (model.ShowMinMaxMajor != System.Windows.Visibility.Visible)
				{
					note = "ColourScale and OutsideRange apply only to Sales, numeric CalculatedMeasure, Property and DaysCover highlights, so they were ignored.";
				}
				else
				{
					if (!string.IsNullOrWhiteSpace(request.ColourScale))
					{
						// The scale is found by name, trimmed and ignoring case; a null
						// ColourScales list gives no match.
						System.Tuple<string, List<System.Tuple<double, System.Windows.Media.Color>>> colourScale = AiDataTransferModels.SpannerApp.ColourScales?.FirstOrDefault(cs => string.Equals(cs.Item1, request.ColourScale.Trim(), System.StringComparison.OrdinalIgnoreCase));
						if (colourScale != null)
						{
							model.SelectedColourScale = colourScale;
						}
						else
						{
							// An unknown name leaves the current scale and lists every available
							// name.
							note = $"No colour scale '{request.ColourScale}', so the scale wasn't changed. The scales: " + string.Join(", ", (AiDataTransferModels.SpannerApp.ColourScales ?? new System.Collections.ObjectModel.ObservableCollection<System.Tuple<string, System.Collections.Generic.List<System.Tuple<double, System.Windows.Media.Color>>>>()).Select(cs => cs.Item1)) + ".";
						}
					}
					if (request.OutsideRange.HasValue)
					{
						model.ColourScaleScope = request.OutsideRange.Value;
					}
					// Read again so the check and legend below use the highlight after these
					// changes.
					model = document.Highlight;
				}
			}

			// A type of "None" after building means nothing in scope had a value, for example a
			// measure with no data there.
			if (model is null || model.Type == "None")
			{
				return "Not set: nothing on the " + scopeName + " has a value to colour by, so the highlight is cleared";
			}

			//The legend is listed as value and colour, up to 50 rows.
			List<StringStringObj> legend = model.Legend.ToList();
			// The first line gives the scope and legend title; any note comes next, then the table
			// header.
			List<string> lines = new List<string> { "Highlight set on the " + scopeName + ": " + model.LegendTitle };
			if (note != null)
			{
				lines.Add(note);
			}
			lines.Add("Value\tColour");
			// With 120 legend rows, 50 are listed and "... and 70 more" follows.
			lines.AddRange(legend.Take(50).Select(l => l.String1 + "\t" + l.String2));
			if (legend.Count > 50)
			{
				lines.Add($"... and {legend.Count - 50} more");
			}
			if (legend.Count == 0)
			{
				lines.Add("(no legend yet)");
			}
			return string.Join("\n", lines);
		}
		catch (System.Exception es)
		{
			// Any exception, including one from the highlight methods, comes back as its message.
			return es.Message;
		}
	}

	//Saves a user defined classification highlight's values and colours to the user's settings, by name; one with the same name is replaced. Returns an error message when not done, else null.
	private static string SaveCustomClassificationHighlight(System.Tuple<string, string, List<StringStringObj>> highlight)
	{
		// Only entries with a value list are custom ones; they are matched by name.
		int already = AiDataTransferModels.SpannerApp.CustomClassificationHighlights.ToList().FindIndex(h => h.Item3 != null && h.Item1 == highlight.Item1);
		// Replacing needs DeleteSettings and a new save needs WriteSettings; a refusal returns
		// before anything changes.
		string refused = already > -1 ? AiPermissionRefusal(AiPermission.DeleteSettings, "replacing a saved highlight", "") : AiPermissionRefusal(AiPermission.WriteSettings, "saving a highlight", "");
		if (refused != null) { return refused; }
		// The text is name|classification|value|colour|..., with "|" in the name, classification
		// and values written as "<pipe>"; name "A|B", classification "Brand" and one pair ("X",
		// "#FFFF0000") give "A<pipe>B|Brand|X|#FFFF0000".
		string serialised = highlight.Item1.Replace("|", "<pipe>") + "|" + highlight.Item2.Replace("|", "<pipe>") + (highlight.Item3.Count > 0 ? "|" + string.Join("|", highlight.Item3.Select(vc => vc.String1.Replace("|", "<pipe>") + "|" + vc.String2)) : string.Empty);
		// The trailing "|" in the prefix stops "Red" from matching a saved "Redder".
		int saved = Spanner2.Properties.Settings.Default.CustomClassificationHighlights.OfType<string>().ToList().FindIndex(s => s.StartsWith(highlight.Item1.Replace("|", "<pipe>") + "|"));
		// The app's list and the settings are searched separately, so the two indexes can differ.
		if (already > -1)
		{
			AiDataTransferModels.SpannerApp.CustomClassificationHighlights[already] = highlight;
		}
		else
		{
			AiDataTransferModels.SpannerApp.CustomClassificationHighlights.Add(highlight);
		}
		if (saved > -1)
		{
			Spanner2.Properties.Settings.Default.CustomClassificationHighlights[saved] = serialised;
		}
		else
		{
			Spanner2.Properties.Settings.Default.CustomClassificationHighlights.Add(serialised);
		}
		// Without Save the change would last only while the app runs.
		Spanner2.Properties.Settings.Default.Save();
		return null;
	}
	/// <summary>
	/// A highlight's Min, Max or Step as the model holds it: the value with its reference (0 = the value as given, rather
	/// than one worked out from the data).
	/// </summary>
	private static (double Value, int Reference) ReferenceStrategy(double value, int reference) => (value, reference);

	/// <summary>An undo group as the AI sees it: its call ID and how many changes it holds.</summary>
	private static string FormatUndoGroup((string callID, int count) group) => $"{group.callID} ({group.count} {(group.count == 1 ? "change" : "changes")})";
}
