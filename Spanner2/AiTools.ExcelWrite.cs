/*
 * Turns a JSON tool request into typed cell writes for an .xlsx sheet and returns a plain-text
 * report instead of throwing. Each cell update gets a kind (Text, Number, Boolean or Clear),
 * either from its Type or from the JSON kind of its Value, and updates that fail go into a list of
 * messages rather than ending the call. Only the valid writes are passed to ExcelWriter.Write in a
 * single call. Its result and the collected messages are then merged into the reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Spanner2
{
    public static partial class AiTools
    {
        // ---------------------------------------------------------
        // Write Excel (.xlsx)
        // ---------------------------------------------------------

		[RequiresFileWrite]
		public static string WriteToExcel(JsonElement arguments)
		{
			try
			{
				// Case-insensitive matching lets callers send "filePath" or "FilePath" alike.
				JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
				var request = JsonSerializer.Deserialize<AiDataTransferModels.WriteToExcelRequest>(arguments, options);
				if (request == null || string.IsNullOrWhiteSpace(request.FilePath))
				{
					return "No FilePath supplied.";
				}

				// Null entries in the Cells array are dropped silently, so [null] counts as no
				// cells.
				List<AiDataTransferModels.ExcelCellUpdate> updates = (request.Cells ?? new List<AiDataTransferModels.ExcelCellUpdate>()).Where(c => c != null).ToList();
				if (updates.Count == 0)
				{
					return "No Cells supplied: pass [{\"Address\":\"A1\",\"Value\":\"ID\"}, ...].";
				}
				// The cap is checked on the whole list, before any invalid entries are removed.
				if (updates.Count > 20000)
				{
					return $"{updates.Count} cells is more than one call writes ({20000}); split them over several calls.";
				}

				// Turn each update into a typed cell instruction.
				List<string> invalid = new List<string>();
				List<ExcelWriter.CellWrite> cellWrites = new List<ExcelWriter.CellWrite>(updates.Count);
				foreach (AiDataTransferModels.ExcelCellUpdate update in updates)
				{
					// Type is optional and matched case-insensitively, so " Number " becomes
					// "number".
					string type = string.IsNullOrWhiteSpace(update.Type) ? null : update.Type.Trim().ToLowerInvariant();
					JsonElement value = update.Value;

					// A JSON null clears the cell whatever Type says, and Type "clear" ignores the
					// Value.
					if (type == "clear" || value.ValueKind == JsonValueKind.Null)
					{
						cellWrites.Add(new ExcelWriter.CellWrite(update.Address, ExcelWriter.Kind.Clear, null, 0d, false));
						continue;
					}
					// Undefined means the Value property was left out, which is different from an
					// explicit null.
					if (value.ValueKind == JsonValueKind.Undefined)
					{
						invalid.Add(update.Address + ": no Value (use null to clear a cell).");
						continue;
					}
					// With no Type, 42 becomes a number, true becomes a boolean, and "42" or an
					// object stays text.
					type = type ?? (value.ValueKind == JsonValueKind.Number ? "number" : (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False) ? "boolean" : "text");

					switch (type)
					{
						case "text":
							// Under Type "text", true is written as "TRUE" and a number or object
							// keeps its raw JSON, so 1.50 stays "1.50".
							string text = value.ValueKind == JsonValueKind.String ? value.GetString() : value.ValueKind == JsonValueKind.True ? "TRUE" : value.ValueKind == JsonValueKind.False ? "FALSE" : value.GetRawText();
							cellWrites.Add(new ExcelWriter.CellWrite(update.Address, ExcelWriter.Kind.Text, text, 0d, false));
							break;
						case "number":
							// A numeric string such as "1e3" is parsed with the invariant culture
							// to 1000, but "NaN" and "Infinity" are rejected.
							if (value.ValueKind == JsonValueKind.Number)
							{
								cellWrites.Add(new ExcelWriter.CellWrite(update.Address, ExcelWriter.Kind.Number, null, value.GetDouble(), false));
							}
							else if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && double.IsFinite(number))
							{
								cellWrites.Add(new ExcelWriter.CellWrite(update.Address, ExcelWriter.Kind.Number, null, number, false));
							}
							else
							{
								invalid.Add(update.Address + ": " + value.GetRawText() + " isn't a number.");
							}
							break;
						case "boolean":
							if (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False)
							{
								cellWrites.Add(new ExcelWriter.CellWrite(update.Address, ExcelWriter.Kind.Boolean, null, 0d, value.GetBoolean()));
							}
							else if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out bool boolean))
							{
								cellWrites.Add(new ExcelWriter.CellWrite(update.Address, ExcelWriter.Kind.Boolean, null, 0d, boolean));
							}
							else
							{
								invalid.Add(update.Address + ": " + value.GetRawText() + " isn't true or false.");
							}
							break;
						default:
							invalid.Add(update.Address + ": Type '" + update.Type + "' isn't Text, Number, Boolean or Clear.");
							break;
					}
				}

				string resolvedPath = SpannerFunctions.FilePathSubstitutions(request.FilePath.Trim());

				ExcelWriter.Result writeResult;
				try
				{
					// If every update was invalid, the file is never opened and an empty result
					// stands in for the write.
					writeResult = cellWrites.Count == 0 ? new ExcelWriter.Result() : ExcelWriter.Write(resolvedPath, request.SheetName, cellWrites);
				}
				catch (IOException exception)
				{
					// Invalid-cell messages are still appended, so the caller learns about them
					// even when the file is locked.
					return $"Couldn't write '{resolvedPath}': {exception.Message} If it's open in Excel, close it there and call WriteToExcel again." + (invalid.Count > 0 ? "\n" + string.Join("\n", invalid) : string.Empty);
				}

				var results = new List<string>();
				// The header is left out when nothing reached the file, for example when every
				// update was invalid.
				if ((cellWrites.Count > 0 && writeResult.Errors.Count == 0) || (writeResult.Written + writeResult.Cleared) > 0)
				{
					results.Add(writeResult.FileCreated ? "Created '" + resolvedPath + "'." : $"Wrote to '{resolvedPath}'; the previous version is saved as '{writeResult.BackupPath}'.");
					results.Add($"Sheet '{writeResult.SheetName}'{(writeResult.SheetCreated ? " (added)" : string.Empty)}: {writeResult.Written} cells written, {writeResult.Cleared} cleared, {writeResult.StringsAdded} new text values.");
				}
				// Writer errors are listed before the local validation messages, and both are
				// counted in the closing total.
				results.AddRange(writeResult.Errors);
				results.AddRange(invalid);
				if (invalid.Count + writeResult.Errors.Count > 0)
				{
					results.Add($"{invalid.Count + writeResult.Errors.Count} cells not written.");
				}
				return string.Join("\n", results);
			}
			catch (Exception exception)
			{
				// Any other failure, such as malformed JSON, comes back as its message rather than
				// an exception.
				return exception.Message;
			}
		}
	}
}
