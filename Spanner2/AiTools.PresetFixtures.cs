using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace Spanner2 {
	public static partial class AiTools {
		/// <summary>Adds or replaces a preset fixture setting for a fixture type, validating each name-value pair. Returns a report
		/// of what was accepted or why a setting wasn't saved.</summary>
		private static string SavePresetFixture(AiDataTransferModels.SettingEntry request) {
			// Maps a planogram size to the object size it matches by name, e.g. "Plan Depth" gives
			// "Depth"; any other name, including the bay widths, gives "Width".
			static string SizeFor(string planSize) =>
				planSize == "Plan Height" ? "Height" :
				planSize == "Plan Depth" ? "Depth" : "Width";
			List<string> ResponseList = new List<string>();
			try {
				if (string.IsNullOrEmpty(request.Name)) {
					return "Preset name can not be empty";
				}
				if (string.IsNullOrEmpty(request.PresetType)) {
					return "Preset " + request.Name + ": PresetType is missing";
				}
				Type FixtureType = null;
				System.Collections.Specialized.StringCollection NewPreset = null;
				switch (request.PresetType.ToLowerInvariant().Replace(" ", string.Empty)) {
				case "bay":
					FixtureType = typeof(BayObj);
					NewPreset = Properties.Settings.Default.Bays;
					break;
				case "shelf":
					FixtureType = typeof(FittingObj);
					NewPreset = Properties.Settings.Default.Shelves;
					break;
				case "bar":
					FixtureType = typeof(FittingObj);
					NewPreset = Properties.Settings.Default.Bars;
					break;
				case "pegboard":
				case "pegboardmulti":
					FixtureType = typeof(FittingObj);
					NewPreset = Properties.Settings.Default.Pegboards;
					break;
				case "freezerchest":
					FixtureType = typeof(FittingObj);
					NewPreset = Properties.Settings.Default.Chests;
					break;
				case "curvedshelf":
					FixtureType = typeof(FittingObj);
					NewPreset = Properties.Settings.Default.CurvedShelves;
					break;
				case "displaytable":
					FixtureType = typeof(FittingObj);
					NewPreset = Properties.Settings.Default.TableFittings;
					break;
				case "pallet":
					FixtureType = typeof(FittingObj);
					NewPreset = Properties.Settings.Default.PalletFittings;
					break;
				case "pointofsale":
					FixtureType = typeof(PointOfSaleObj);
					NewPreset = Properties.Settings.Default.PointsOfSale;
					break;
				}
				if (FixtureType == null) {
					ResponseList.Add("PresetType " + request.PresetType + " not recognised");
				}
				else {
					List<string> NewValues = new List<string>();
					bool CheckPointOfSale = FixtureType == typeof(PointOfSaleObj);
					var planSizes = new[] { "Plan Height", "Plan Depth", "Plan Width", "Bay Width", "First Bay Width", "Last Bay Width" };
					var locations = new[] { "Middle X", "Middle Y", "Front", "Back", "Left", "Outside Left", "Right", "Outside Right",
							"Above", "Top", "Bottom", "Below" };

					// Compares the names through SquashedName on both sides, so a planogram size given in
					// another form still resolves to its listed name, which is the form that is
					// stored.
					string PlanSize(string s) => planSizes.FirstOrDefault(ps => SquashedName(ps) == SquashedName(s));
					string Location(string s) {
						string squashed = SquashedName(s);
						var known = locations.FirstOrDefault(cc => SquashedName(cc) == squashed);
						if (known != null) return known;
						// Centre and middle spellings are taken as the middle positions: a bare
						// "center", "centre" or "middle" with no axis is taken as Middle X, except
						// "middle", which is Y.
						if (squashed is "centerx" or "centrex" or "center" or "centre") return "Middle X";
						if (squashed is "centery" or "centrey" or "middle") return "Middle Y";
						// An axis with "=" or "+=" and a number, e.g. " x+= 100 " gives
						// "X+=100mm". The number is written back with the invariant culture, so
						// the stored text has one form whatever the culture. A value that ReadMillimetres
						// can't read gives null, the same as an unknown name.
						var m = Regex.Match(s ?? string.Empty, @"^\s*([XYZxyz]\+?)\s*=\s*(.+)$");
						return m.Success && ReadMillimetres(m.Groups[2].Value, out double mm) ? m.Groups[1].Value.ToUpperInvariant() + "=" + mm.ToString(CultureInfo.InvariantCulture) + "mm" : null;
					}

					//entries with a blank name are skipped
					foreach (var Property in request.Properties ?? new Dictionary<string, string>()) {
						string TempString = Property.Key?.Trim() ?? string.Empty;
						string TempValue = Property.Value?.Trim();
						if (TempString.Length == 0) {
							continue;
						}
						if (string.IsNullOrEmpty(TempValue)) {
							ResponseList.Add(TempString + ": no value, so it wasn't saved");
							continue;
						}
						//"Locate" and "Dimension" only apply to point of sale objects. Several values can be given, separated by | or semicolon. "Locate"
						//takes a planogram position name or a single axis position or offset in mm, e.g. "Locate=Middle X" or "Locate=X+=100",
						//and "Dimension" a size and a planogram size, e.g. "Dimension=Height=Plan Height"
						if (CheckPointOfSale && (SquashedName(TempString) == "locate" || SquashedName(TempString) == "dimension")) {
							// Each part is checked on its own, so one bad part is reported and the
							// others are still saved. Empty parts from doubled or trailing
							// separators are dropped.
							foreach (string item in TempValue.Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
								if (SquashedName(TempString) == "locate") {
									string Position = Location(item);
									if (Position == null) {
										ResponseList.Add($"Locate '{item}' not recognised; use {string.Join(", ", locations)}, or X=, X+=, Y=, Y+=, Z= or Z+= a number of mm");
									}
									else {
										NewValues.Add("Locate=" + Position);
										ResponseList.Add("Locate:" + Position + " validated");
									}
								}
								else {
									// Only the first "=" splits the item, so "Height=Plan Height"
									// gives two sides. An item with no "=" has one side and is
									// rejected.
									string[] Sides = item.Split('=', 2, StringSplitOptions.TrimEntries);
									string Size = Sides.Length == 2 ? new[] { "Height", "Width", "Depth" }.FirstOrDefault(d => string.Equals(d, Sides[0], StringComparison.OrdinalIgnoreCase)) : null;
									string PlanSizeName = Sides.Length == 2 ? PlanSize(Sides[1]) : null;
									if (Size == null || PlanSizeName == null) {
										ResponseList.Add($"Dimension '{item}' not recognised; write Height, Width or Depth = {string.Join(", ", planSizes)}, e.g. Height=Plan Height");
									}
									else {
										NewValues.Add("Dimension=" + Size + "=" + PlanSizeName);
										ResponseList.Add($"Dimension:{Size}={PlanSizeName} validated");
									}
								}
							}
							continue;
						}
						//a planogram size given directly as the setting name is a "Dimension", its value being the size of the object to match, or else
						//the size that goes with the planogram size, e.g. "Plan Height=Height" validates as "Dimension=Height=Plan Height"
						else if (CheckPointOfSale && PlanSize(TempString) != null) {
							string Size = PlanSize(TempString);
							// The value is used as the object size only when it is Height, Width
							// or Depth. Any other value falls back to the size matching the name,
							// e.g. "Bay Width=abc" gives "Dimension=Width=Bay Width".
							string Name = new[] { "Height", "Width", "Depth" }.FirstOrDefault(d => string.Equals(d, TempValue, StringComparison.OrdinalIgnoreCase)) ?? SizeFor(Size);
							NewValues.Add("Dimension=" + Name + "=" + Size);
							ResponseList.Add($"Dimension:{Name}={Size} validated");
						}
						//a size of an object, Height, Width or Depth, given directly with a planogram size value e.g. "Width=Plan Width", also validates as "Dimension"
						else if (CheckPointOfSale && SquashedName(TempString) is "height" or "width" or "depth" && PlanSize(TempValue) != null) {
							// Capitalises the squashed name, e.g. "width" gives "Width", to match
							// the sizes written by the other Dimension forms.
							string Size = char.ToUpperInvariant(SquashedName(TempString)[0]) + SquashedName(TempString)[1..];
							NewValues.Add("Dimension=" + Size + "=" + PlanSize(TempValue));
							ResponseList.Add($"Dimension:{Size}={PlanSize(TempValue)} validated");
						}
						//"XOffset" only applies to shelves, curved shelves, display tables and pallets, so it isn't written in other fixture presets
						else if (SquashedName(TempString) == "xoffset") {
							// The type is tested by substrings of the PresetType text as given, so
							// a type such as "Curved Shelf" matches through "helf" whatever its
							// case or spacing.
							if (FixtureType != typeof(FittingObj) || !request.PresetType.Contains("helf", StringComparison.OrdinalIgnoreCase) && !request.PresetType.Contains("able", StringComparison.OrdinalIgnoreCase) && !request.PresetType.Contains("allet", StringComparison.OrdinalIgnoreCase)) {
								ResponseList.Add("XOffset only applies to shelves, curved shelves, display tables and pallets, so it wasn't saved");
							}
							else if (!ReadMillimetres(TempValue, out double XOffset)) {
								ResponseList.Add($"Value format for pair {TempString}:{TempValue} not recognised; give a number of mm");
							}
							else {
								// Stored in thousandths of a mm, e.g. 12.5 gives 12500.
								// Convert.ToInt64 rounds to the nearest whole number, with ties
								// going to even, and throws on overflow; that error is caught
								// below and reported as its message.
								NewValues.Add("XOffset=" + Convert.ToInt64(XOffset * 1000).ToString(CultureInfo.InvariantCulture));
								ResponseList.Add("XOffset:" + TempValue + " validated");
							}
						}
						else {
							//match the setting name, spaces removed, against the property names of the preset's object type; for point of sale presets
							//"Text" is the property Txt, and "Color" is also matched as "Colour"
							string PropertyName = TempString.Replace(" ", string.Empty);
							if (CheckPointOfSale && string.Equals(PropertyName, "Text", StringComparison.OrdinalIgnoreCase)) {
								PropertyName = "Txt";
							}
							// An exact name match, ignoring case, is tried first. Only when that
							// fails is "Color" replaced by "Colour", so a property whose own name
							// contains Color is still found.
							PropertyInfo PropertyMatch = FixtureType.GetProperties().FirstOrDefault(p => string.Equals(p.Name, PropertyName, StringComparison.OrdinalIgnoreCase))
								?? FixtureType.GetProperties().FirstOrDefault(p => string.Equals(p.Name, PropertyName.Replace("Color", "Colour", StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase));
							// A property with no setter is rejected the same way as an unknown
							// name.
							if (PropertyMatch == null || !PropertyMatch.CanWrite) {
								ResponseList.Add($"{TempString} is not a {(CheckPointOfSale ? "point of sale" : FixtureType == typeof(BayObj) ? "bay" : "fitting")} property, so it wasn't saved (GetGuide '{(CheckPointOfSale ? "Point of Sale Data" : FixtureType == typeof(BayObj) ? "Bay Data" : "Fitting Data")}' lists them)");
								continue;
							}
							string TempPropertyName = PropertyMatch.Name;
							string WhatType = TempPropertyName == "Slope" ? "Int32" : PropertyMatch.PropertyType.Name;
							switch (WhatType) {
							case "Int64":
								//a measurement in mm, stored in thousandths; only the X, Y and Z positions can be negative
								if (!ReadMillimetres(TempValue, out double TempNumber)) {
									ResponseList.Add($"Value format for pair {TempString}:{TempValue} not recognised; give a number of mm");
								}
								else if (TempNumber < 0 && TempPropertyName != "X" && TempPropertyName != "Y" && TempPropertyName != "Z") {
									ResponseList.Add(TempString + ":" + TempValue + " can't be negative, so it wasn't saved");
								}
								else {
									// Thousandths again, e.g. 250 gives 250000. A negative X, Y or
									// Z is kept as given.
									NewValues.Add(TempPropertyName + "=" + Convert.ToInt64(TempNumber * 1000).ToString(CultureInfo.InvariantCulture));
									ResponseList.Add(TempPropertyName + ":" + TempValue + " validated");
								}
								break;
							case "Int32":
								// NumberStyles.Any lets through thousands separators, currency
								// signs and parentheses, read with the invariant culture. In
								// contrast, Int64 values go through ReadMillimetres.
								if (!double.TryParse(TempValue, NumberStyles.Any, CultureInfo.InvariantCulture, out double TempNumberDegrees)) {
									ResponseList.Add($"Value format for pair {TempString}:{TempValue} not recognised; give a number");
								}
								//angles, slope and position cover are stored in hundredths
								else if (TempPropertyName.Contains("Angle", StringComparison.OrdinalIgnoreCase) || TempPropertyName == "Slope" || TempPropertyName == "PositionCover") {
									// Hundredths, e.g. 12.345 gives 1235 after rounding. A value
									// out of the Int32 range throws and is reported through the
									// catch.
									NewValues.Add(TempPropertyName + "=" + Convert.ToInt32(TempNumberDegrees * 100).ToString(CultureInfo.InvariantCulture));
									ResponseList.Add(TempPropertyName + ":" + TempValue + " validated");
								}
								//any other integer property must be a whole number
								else if (TempNumberDegrees != Math.Floor(TempNumberDegrees)) {
									ResponseList.Add(TempString + ":" + TempValue + " must be a whole number, so it wasn't saved");
								}
								else {
									NewValues.Add(TempPropertyName + "=" + Convert.ToInt32(TempNumberDegrees).ToString(CultureInfo.InvariantCulture));
									ResponseList.Add(TempPropertyName + ":" + TempValue + " validated");
								}
								break;
							case "Boolean":
								if (!bool.TryParse(TempValue, out bool TempBoolean)) {
									ResponseList.Add(TempString + ":" + TempValue + " must be true or false, so it wasn't saved");
								}
								else {
									// bool.ToString writes "True" or "False", whatever case was
									// given.
									NewValues.Add(TempPropertyName + "=" + TempBoolean.ToString());
									ResponseList.Add(TempPropertyName + ":" + TempValue + " validated");
								}
								break;
							case "String":
								//a colour property must hold a value that converts to a colour
								if (TempPropertyName.Contains("Colour")) {
									try {
										// Used only as a check; the value is stored as given, not
										// in a converted form.
										ColorConverter.ConvertFromString(TempValue);
									}
									catch {
										ResponseList.Add(TempString + ":" + TempValue + " is not a colour (use #AARRGGBB or a colour name), so it wasn't saved");
										// Skips to the next setting, so a failed colour check
										// isn't also tested for "|".
										continue;
									}
								}
								//a "|" value cannot be saved in a preset, as the preset's pairs are joined with | so one would be read as the start of the next pair
								if (TempValue.Contains('|')) {
									ResponseList.Add(TempString + ": | can't be saved in a preset, so it wasn't saved");
								}
								else {
									NewValues.Add(TempPropertyName + "=" + TempValue);
									ResponseList.Add(TempPropertyName + ":" + TempValue + " validated");
								}
								break;
							default:
								//any other property type can't be saved in a preset
								ResponseList.Add($"{TempString} can't be set in a preset, so it wasn't saved");
								break;
							}
						}
					}
					// When nothing validated, the stored presets are left untouched and no
					// permission is asked for.
					if (NewValues.Count == 0) {
						ResponseList.Add("No validated property-value pairs, settings not added");
					}
					else {
						//the preset is saved as its name followed by its validated pairs, separated by |
						List<string> Details = new List<string>() { request.Name };
						Details.AddRange(NewValues);
						// Names are matched exactly, case included, up to the "|". A name that
						// itself contains "|" would split the stored entry.
						if (NewPreset.OfType<string>().Any(s => s.StartsWith(request.Name + "|"))) {
							// Replacing a preset needs the delete permission, while adding one
							// needs write. A refusal returns only the reason, dropping the report
							// built so far.
							string RefusalReason = AiPermissionRefusal(AiPermission.DeleteSettings, "replacing the " + request.PresetType + " preset " + request.Name, "");
							if (RefusalReason != null) { return RefusalReason; }
							// The first stored entry with that name is replaced. It keeps its
							// position, so an index used to add a preset still points to the same
							// preset.
							int Index = NewPreset.IndexOf(NewPreset.OfType<string>().First(s => s.StartsWith(request.Name + "|")));
							NewPreset.RemoveAt(Index);
							//reinsert the replaced preset at the index of the one it replaced
							NewPreset.Insert(Index, string.Join("|", Details));
							ResponseList.Add("Preset " + request.Name + " replaced");
						}
						else {
							string RefusalReason = AiPermissionRefusal(AiPermission.WriteSettings, "adding the " + request.PresetType + " preset " + request.Name, "");
							if (RefusalReason != null) { return RefusalReason; }
							NewPreset.Add(string.Join("|", Details));
							ResponseList.Add("Preset " + request.Name + " added");
						}
						// Raised with null so that every bound setting list is refreshed.
						AiDataTransferModels.SpannerApp.CallPropertyChanged(null);
					}
				}
			}
			catch (Exception ex) {
				// Any exception ends processing, but the lines already reported are kept and
				// returned with the message.
				ResponseList.Add(ex.Message);
			}
			return string.Join("\n", ResponseList);
		}

		/// <summary>Adds a preset fixture from the PresetFixtures settings to a planogram, given the PlanogramID, the PresetType and
		/// the PresetName. A bay preset adds a bay.</summary>
		[RequiresUIThread]
		public static string AddPresetFixture(JsonElement arguments, string CallID = "") {
			List<string> ResponseList = new List<string>();
			try {
				if (AiDataTransferModels.SpannerApp.SelectedDocument == null) {
					return "Can't add preset, there is no open document.";
				}
				var aiOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
				var request = JsonSerializer.Deserialize<AiDataTransferModels.AddPresetFixtureRequest>(arguments, aiOpts);
				if (request == null || string.IsNullOrWhiteSpace(request.PresetType) || string.IsNullOrWhiteSpace(request.PresetName)) {
					return "PlanogramID, PresetName and PresetType are needed; GetSettings 'PresetFixtures' lists the presets.";
				}
				//the planogram, and its document, is selected first, as it must be the active planogram to add a preset
				object FoundItem = GetItemFromID("Planogram", request.PlanogramID);
				if (FoundItem != null && FoundItem is PlanogramObj asPlanogram) {
					if (asPlanogram.Doc != AiDataTransferModels.SpannerApp.SelectedDocument) {
						AiDataTransferModels.SpannerApp.SelectedDocument = asPlanogram.Doc;
						ResponseList.Add($"Selected active document set to D{asPlanogram.Doc.id}/{asPlanogram.Doc.Name} as planogram {request.PlanogramID} is in this document and must be the active planogram to add a preset.");
					}
					if (AiDataTransferModels.SpannerApp.SelectedDocument.SelectedPlanogram != asPlanogram) {
						AiDataTransferModels.SpannerApp.SelectedDocument.SelectedPlanogram = asPlanogram;
						ResponseList.Add($"Selected active planogram set to {request.PlanogramID}, must be the active planogram to add a preset.");
					}
					//presets are each stored as "name|value|value..." in the settings collection for the fixture type,
					//and added by the planogram's add method for that type
					Type FixtureType = null;
					System.Collections.Specialized.StringCollection NewPreset = null;
					string MethodName = null;
					switch (request.PresetType.ToLowerInvariant().Replace(" ", string.Empty)) {
					case "bay":
						FixtureType = typeof(BayObj);
						NewPreset = Properties.Settings.Default.Bays;
						MethodName = "AddBay";
						break;
					case "shelf":
						FixtureType = typeof(FittingObj);
						NewPreset = Properties.Settings.Default.Shelves;
						MethodName = "AddShelf";
						break;
					case "bar":
						FixtureType = typeof(FittingObj);
						NewPreset = Properties.Settings.Default.Bars;
						MethodName = "AddBar";
						break;
					case "pegboard":
					case "pegboardmulti":
						FixtureType = typeof(FittingObj);
						NewPreset = Properties.Settings.Default.Pegboards;
						MethodName = "AddPegboard";
						break;
					case "freezerchest":
						FixtureType = typeof(FittingObj);
						NewPreset = Properties.Settings.Default.Chests;
						MethodName = "AddChest";
						break;
					case "curvedshelf":
						FixtureType = typeof(FittingObj);
						NewPreset = Properties.Settings.Default.CurvedShelves;
						MethodName = "AddCurvedShelf";
						break;
					case "displaytable":
						FixtureType = typeof(FittingObj);
						NewPreset = Properties.Settings.Default.TableFittings;
						MethodName = "AddDisplayTable";
						break;
					case "pallet":
						FixtureType = typeof(FittingObj);
						NewPreset = Properties.Settings.Default.PalletFittings;
						MethodName = "AddPallet";
						break;
					case "pointofsale":
						FixtureType = typeof(PointOfSaleObj);
						NewPreset = Properties.Settings.Default.PointsOfSale;
						MethodName = "AddPointOfSale";
						break;
					}
					if (FixtureType == null) {
						ResponseList.Add("PresetType " + request.PresetType + " not recognised");
					}
					else {
						// An exact, case-sensitive match is tried first. Then the trimmed name is
						// matched ignoring case, so "  my bay " can still find "My Bay|...".
						string Preset = NewPreset.OfType<string>().FirstOrDefault(s => s.StartsWith(request.PresetName + "|"))
							?? NewPreset.OfType<string>().FirstOrDefault(s => s.StartsWith(request.PresetName.Trim() + "|", StringComparison.OrdinalIgnoreCase));
						if (Preset == null) {
							ResponseList.Add($"Preset {request.PresetName} not found; the {request.PresetType} presets are: {string.Join(", ", NewPreset.OfType<string>().Select(s => s.Split('|')[0]))}");
						}
						else {
							// The add methods take the preset's index in its collection, not its
							// name, so the index must come from the same collection.
							int Index = NewPreset.IndexOf(Preset);
							object[] arguments1 = new object[1] { Index };
							// MethodName is always set when FixtureType is, so GetMethod is only
							// reached with a name.
							MethodInfo objMethod = typeof(PlanogramObj).GetMethod(MethodName);

							// The newest undo is taken before the call, so LatestUndo can find the
							// entry the call added, if any.
							DoingObj Last = AiDataTransferModels.SpannerApp.SelectedDocument.Undos.FirstOrDefault();
							objMethod.Invoke(asPlanogram, arguments1);
							DoingObj NewUndo = LatestUndo(Last, null);

							if (NewUndo != null) {
								NewUndo.callID = CallID;
								// An ID is reported only when the undo's target is a fixture
								// object.
								string AddedID = NewUndo.targetObject is BayObj || NewUndo.targetObject is FittingObj || NewUndo.targetObject is PointOfSaleObj ? ObjectID(NewUndo.targetObject) : null;
								ResponseList.Add("Preset added to planogram " + request.PlanogramID + " with undo " + NewUndo.doingAction + (string.IsNullOrEmpty(AddedID) ? string.Empty : "; its ID is " + AddedID));
							}
							else ResponseList.Add("Preset added to planogram " + request.PlanogramID);
						}
					}
				}
				else ResponseList.Add("Planogram " + request.PlanogramID + " not found");
			}
			catch (Exception ex) {
				ResponseList.Add(ex.Message);
			}
			return string.Join("\n", ResponseList);
		}

		/// <summary>Clones planograms and sets the clone name. Argument takes one or more planograms to identify, by ID or existing name, as
		/// keys, with the clone's new name as the value.</summary>
		[RequiresUIThread]
		public static string ClonePlanograms(JsonElement arguments, string CallID = "") {
			List<string> ResponseList = new List<string>();
			try {
				if (AiDataTransferModels.SpannerApp.SelectedDocument == null) {
					return "Can't clone planograms, there is no open document.";
				}
				var aiOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
				var request = JsonSerializer.Deserialize<AiDataTransferModels.ClonePlanogramRequest>(arguments, aiOpts);
				if (request?.IDNamePairs == null || request.IDNamePairs.Count == 0) {
					return "No IDNamePairs supplied: pass {\"IDNamePairs\":{\"<planogram ID or name>\":\"<new planogram name>\"}}.";
				}
				foreach (var kvp in request.IDNamePairs) {
					PlanogramObj Plan;
					//the key is accepted as a planogram ID first, then as an existing planogram name, searching the open document, then any open document
					object FoundItem = GetItemFromID("Planogram", kvp.Key);
					if (FoundItem != null && FoundItem is PlanogramObj asPlanogram) Plan = asPlanogram;
					else {
						Plan = AiDataTransferModels.SpannerApp.SelectedDocument.Planograms.FirstOrDefault(p => p.Name == kvp.Key)
							?? AiDataTransferModels.SpannerApp.Documents.SelectMany(d => d.Planograms).FirstOrDefault(p => p.Name == kvp.Key);
					}
					if (Plan == null) ResponseList.Add("Planogram " + kvp.Key + " not found");
					else {
						// The clone is always made in the selected document, even when the source
						// was found in another document.
						DocumentObj Doc = AiDataTransferModels.SpannerApp.SelectedDocument;
						DoingObj Last = Doc.Undos.FirstOrDefault();
						Doc.ClonePlanogram(Plan);
						DoingObj NewUndo = LatestUndo(Last, Doc);
						// When no new undo targeting a planogram is found, the clone is treated as
						// failed, and that pair gets no name set.
						if (NewUndo == null || !(NewUndo.targetObject is PlanogramObj Clone)) {
							ResponseList.Add($"Clone Planogram {kvp.Key} to {kvp.Value} failed");
						}
						else {
							NewUndo.callID = CallID;
							// A blank value keeps the name the clone was given.
							string NewName = string.IsNullOrWhiteSpace(kvp.Value) ? Clone.Name : kvp.Value.Trim();
							//ensure the clone has a unique name in the document
							if (Clone.Doc.Planograms.Any(p => p != Clone && p.Name == NewName)) {
								// Suffixes count up from 1 until free, e.g. with "Aisle" and
								// "Aisle 1" taken the clone becomes "Aisle 2". The suffixed name
								// itself isn't checked against an existing "Aisle" without a
								// suffix.
								int Num = 1;
								while (Clone.Doc.Planograms.Any(p => p != Clone && p.Name == NewName + " " + Num)) Num++;
								NewName = NewName + " " + Num;
							}
							Clone.Name = NewName;
							ResponseList.Add($"Planogram {kvp.Key} cloned to new planogram {NewName} in document D{Clone.Doc.id}/{Clone.Doc.Name} with planogram ID:{Clone.ID}");
							//report the products that were added to the document by the clone
							if (NewUndo.referenceObject1 is List<ProductObj> AddedProducts && AddedProducts.Count > 0) {
								ResponseList.Add($"{AddedProducts.Count} {(AddedProducts.Count == 1 ? "product" : "products")} added to document D{Clone.Doc.id}/{Clone.Doc.Name} as they existed as positions in planogram {kvp.Key}");
							}
						}
					}
				}
			}
			catch (Exception ex) {
				ResponseList.Add(ex.Message);
			}
			return string.Join("\n", ResponseList);
		}
		/// <summary>A name squashed for matching: lower case, with spaces, hyphens, underscores and dots left out ("Middle X" gives "middlex").</summary>
		private static string SquashedName(string s) => new string((s ?? string.Empty).Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '_' && c != '.').ToArray()).ToLowerInvariant();

		/// <summary>Reads a length in mm, written with the invariant culture and an optional "mm" after it.</summary>
		private static bool ReadMillimetres(string s, out double mm)
		{
			string text = (s ?? string.Empty).Trim();
			if (text.EndsWith("mm", StringComparison.OrdinalIgnoreCase))
				text = text[..^2].TrimEnd();
			return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out mm) && double.IsFinite(mm);
		}
	}
}
