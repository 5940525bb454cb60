/*
 * Copies a product's dimension fields to the application's shared clipboard as name/value pairs,
 * builds an edit record that pastes them back onto a product, and turns a 13-digit code into a
 * list of bar flags. CopyDimensions fills doc.App.SpannerClipboard and sets ClipboardTypeIndex to
 * 7. PasteDimensions checks that same index before calling PasteDimensionsDoing, which matches
 * each pair by name to a property of ProductObj through reflection. The copy and paste methods
 * share state only through doc.App, while EAN13ToBarcodeBin stands on its own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Spanner2
{
	public partial class ProductObj : INotifyPropertyChanged
	{
		/// <summary>
		/// Entries are collected only when doc, doc.App and hasDimensions are all present;
		/// otherwise nothing happens and the clipboard keeps its old content.
		/// </summary>
		public void CopyDimensions() {
			if (doc != null && doc.App != null && hasDimensions) {
                List<Tuple<string, long>> dims = [];
				
				// Unit Dimensions
				if (height > 0) {
                    // Height, width and depth are copied only when above zero, so a paste leaves
                    // the target's own value for a zero field; e.g. height 100, width 0 and depth
                    // 50 with no group flag set yields just two entries, Height and Depth.
                    dims.Add(new Tuple<string, long>("Height", height));
                }
				if (width > 0) {
                    dims.Add(new Tuple<string, long>("Width", width));
                }
				if (depth > 0) {
                    dims.Add(new Tuple<string, long>("Depth", depth));
                }

				// Once the unit flag is set, every field of the group is copied, even when it is
				// zero or negative.
				if (HasUnitDimensions) {
					// Unit Dimensions
					dims.Add(new Tuple<string, long>("MaxStack", MaxStack));
					dims.Add(new Tuple<string, long>("SqueezeHeight", SqueezeHeight));
					dims.Add(new Tuple<string, long>("SqueezeWidth", SqueezeWidth));
					dims.Add(new Tuple<string, long>("SqueezeDepth", SqueezeDepth));
					dims.Add(new Tuple<string, long>("NestHeight", NestHeight));
					dims.Add(new Tuple<string, long>("NestWidth", NestWidth));
					dims.Add(new Tuple<string, long>("NestDepth", NestDepth));
					dims.Add(new Tuple<string, long>("HoleFromTop", HoleFromTop));
					dims.Add(new Tuple<string, long>("HoleFromLeft", HoleFromLeft));
					// ProductSize and UnitOfMeasurement are not stored as longs, so their value
					// travels in the name after the colon and the number is a fixed -7993 that the
					// paste never reads; invariant culture keeps the decimal separator the same
					// for the parse on paste.
					dims.Add(new Tuple<string, long>("ProductSize:" + ProductSize.ToString(CultureInfo.InvariantCulture), -7993));
					dims.Add(new Tuple<string, long>("UnitOfMeasurement:" + UnitOfMeasurement, -7993));
				}

				// Tray Dimensions
				if (TrayHeight > 0) {
                    // The tray, case and other groups repeat the unit pattern: sizes only when
                    // positive, counts and stacks whenever the group's flag is set.
                    dims.Add(new Tuple<string, long>("TrayHeight", TrayHeight));
                }
				if (TrayWidth > 0) {
                    dims.Add(new Tuple<string, long>("TrayWidth", TrayWidth));
                }
				if (TrayDepth > 0) {
                    dims.Add(new Tuple<string, long>("TrayDepth", TrayDepth));
                }

				if (HasTrayDimensions) {
					dims.Add(new Tuple<string, long>("MaxTrayStack", MaxTrayStack));
					dims.Add(new Tuple<string, long>("TrayHigh", TrayHigh));
					dims.Add(new Tuple<string, long>("TrayWide", TrayWide));
					dims.Add(new Tuple<string, long>("TrayDeep", TrayDeep));
					dims.Add(new Tuple<string, long>("TrayCount", TrayCount));
				}

				// Case Dimensions
				if (CaseHeight > 0) {
                    dims.Add(new Tuple<string, long>("CaseHeight", CaseHeight));
                }
				if (CaseWidth > 0) {
                    dims.Add(new Tuple<string, long>("CaseWidth", CaseWidth));
                }
				if (CaseDepth > 0) {
                    dims.Add(new Tuple<string, long>("CaseDepth", CaseDepth));
                }

				if (HasCaseDimensions) {
					dims.Add(new Tuple<string, long>("MaxCaseStack", MaxCaseStack));
					dims.Add(new Tuple<string, long>("CaseHigh", CaseHigh));
					dims.Add(new Tuple<string, long>("CaseWide", CaseWide));
					dims.Add(new Tuple<string, long>("CaseDeep", CaseDeep));
					dims.Add(new Tuple<string, long>("CaseCount", CaseCount));
				}

				// Other Dimensions
				if (OtherHeight > 0) {
                    dims.Add(new Tuple<string, long>("OtherHeight", OtherHeight));
                }
				if (OtherWidth > 0) {
                    dims.Add(new Tuple<string, long>("OtherWidth", OtherWidth));
                }
				if (OtherDepth > 0) {
                    dims.Add(new Tuple<string, long>("OtherDepth", OtherDepth));
                }

				if (HasOtherDimensions) {
					dims.Add(new Tuple<string, long>("MaxOtherStack", MaxOtherStack));
					dims.Add(new Tuple<string, long>("OtherHigh", OtherHigh));
					dims.Add(new Tuple<string, long>("OtherWide", OtherWide));
					dims.Add(new Tuple<string, long>("OtherDeep", OtherDeep));
					dims.Add(new Tuple<string, long>("OtherCount", OtherCount));
				}

				// Copy data to Clipboard
				if (dims.Count > 0) {
					// The clipboard is cleared and replaced only when at least one entry was
					// collected, so an empty copy does not wipe an earlier one.
					doc.App.SpannerClipboard.Clear();
					dims.ForEach(d => doc.App.SpannerClipboard.Add(d));
					// PasteDimensions accepts the clipboard only while this index is 7, so any
					// later copy that changes the index blocks a dimension paste.
					doc.App.ClipboardTypeIndex = 7;
				}
			}
		}

		public void PasteDimensions() {
			// Nothing is pasted unless the clipboard has entries and still carries the index set
			// by CopyDimensions.
			if (doc.App.SpannerClipboard.Count > 0 && doc.App.ClipboardTypeIndex == 7) {
				doc.AddAndDo(PasteDimensionsDoing());
			}
		}

		public DoingObj PasteDimensionsDoing() {
            // Each entry is (property name, empty string, current value, new value), so the edit
            // record holds both the old and the pasted value of every field.
            List<Tuple<string, string, object, object>> dims = [];
			foreach (var iDim in doc.App.SpannerClipboard) {
				// Clipboard items of any other type are skipped.
				if (iDim is Tuple<string, long> i) {
					if(i.Item1.StartsWith("ProductSize:")) {
						// Substring(12) drops the 12-character "ProductSize:" prefix; text that
						// fails to parse adds no entry.
						if (double.TryParse(i.Item1.Substring(12), NumberStyles.Any, CultureInfo.InvariantCulture, out var nValue)) {
							dims.Add(new Tuple<string, string, object, object>("ProductSize", string.Empty, ProductSize, nValue));
						}
                    } else if(i.Item1.StartsWith("UnitOfMeasurement:")) {
                        // Substring(18) drops the 18-character prefix and the remainder is used
                        // unchanged.
                        dims.Add(new Tuple<string, string, object, object>("UnitOfMeasurement", string.Empty, UnitOfMeasurement, i.Item1.Substring(18)));
                    } else {
						// Any other name is looked up as a public property of ProductObj; names
						// with no matching property are skipped without error.
						PropertyInfo? p = typeof(ProductObj).GetProperty(i.Item1);
						if (p != null) {
							object? pValue = p.GetValue(this);

							// Int32 properties get the long narrowed by Convert.ToInt32, which
							// throws OverflowException outside the int range; other properties
							// receive the long as is.
							if(p.PropertyType.FullName == "System.Int32") {
								dims.Add(new Tuple<string, string, object, object>(i.Item1, string.Empty, pValue, Convert.ToInt32(i.Item2)));
							} else {
								dims.Add(new Tuple<string, string, object, object>(i.Item1, string.Empty, pValue, i.Item2));
							}
						}
					}
				}
			}

			// The record is returned without being applied; PasteDimensions hands it to
			// doc.AddAndDo.
			return new DoingObj(doc) {
				doingAction = "Edit Product",
				targetObject = this,
				referenceObject1 = dims
			};
		}

		/// <summary>
		/// Returns an empty list unless txt has exactly 13 characters and all are numeric;
		/// otherwise it returns 95 flags, built as 3 + 7 + 5×7 + 5 + 6×7 + 3.
		/// </summary>
		public List<bool> EAN13ToBarcodeBin(string txt) {
			List<bool> result = [];
			if (txt.Length == 13) {
                var chars = txt.ToCharArray();

				// Check if txt is valid
                if (chars.All(fn => char.IsNumber(fn))) {
                    // digits[0] gets no pattern of its own; it only picks the row of code below
                    // that decides which table encodes digits 2 to 6.
                    List<int> digits = chars.Select(fn => Convert.ToInt32(fn.ToString())).ToList();

					// First and Second digit
					result.AddRange(new bool[] { true, false, true });
                    List<List<bool>> fs = [
                        [false, false, false, true, true, false, true],
                        [false, false, true, true, false, false, true],
                        [false, false, true, false, false, true, true],
                        [false, true, true, true, true, false, true],
                        [false, true, false, false, false, true, true],
                        [false, true, true, false, false, false, true],
                        [false, true, false, true, true, true, true],
                        [false, true, true, true, false, true, true],
                        [false, true, true, false, true, true, true],
                        [false, false, false, true, false, true, true]
                    ];

                    List<List<bool>> sec = [
                        [false, true, false, false, true, true, true],
                        [false, true, true, false, false, true, true],
                        [false, false, true, true, false, true, true],
                        [false, true, false, false, false, false, true],
                        [false, false, true, true, true, false, true],
                        [false, true, true, true, false, false, true],
                        [false, false, false, false, true, false, true],
                        [false, false, true, false, false, false, true],
                        [false, false, false, true, false, false, true],
                        [false, false, true, false, true, true, true]
                    ];
					// digits[1] is always taken from fs, whatever digits[0] is.
					result.AddRange(fs[digits[1]]);

					// Middle Sequence
                    List<bool> code = new List<List<bool>> {
                        new() { true, true, true, true, true }, // 0
                        new() { true, false, true, false, false }, // 1
                        new() { true, false, false, true, false }, // 2
						new() { true, false, false, false, true }, // 3
                        new() { false, true, true, false, false }, //4
                        new() { false, false, true, true, false }, // 5
						new() { false, false, false, true, true }, // 6
                        new() { false, true, false, true, false }, // 7
                        new() { false, true, false, false, true }, // 8
                        new() { false, false, true, false, true }  // 9
                    }[digits[0]];

					// A true flag in the chosen row selects fs, false selects sec; e.g. digits[0]
					// = 1 picks {true, false, true, false, false}, so digits 2 and 4 use fs and
					// digits 3, 5 and 6 use sec.
					for (int i = 2; i <= 6; i++) {
						if (code[i - 2]) {
							result.AddRange(fs[digits[i]]);
						} else {
							result.AddRange(sec[digits[i]]);
						}
					}

					// Ending
					result.AddRange([false, true, false, true, false]);
                    List<List<bool>> tws = [
                        [true, true, true, false, false, true, false],
                        [true, true, false, false, true, true, false],
                        [true, true, false, true, true, false, false],
                        [true, false, false, false, false, true, false],
                        [true, false, true, true, true, false, false],
                        [true, false, false, true, true, true, false],
                        [true, false, true, false, false, false, false],
                        [true, false, false, false, true, false, false],
                        [true, false, false, true, false, false, false],
                        [true, true, true, false, true, false, false],
                    ];
                    // Digits 7 to 12 are all encoded from tws, with no dependence on digits[0].
                    for (int i = 7; i <= 12; i++) {
                        result.AddRange(tws[digits[i]]);
                    }

                    result.AddRange([true, false, true]);
                }
			}
			
			// Invalid input falls through to here with the empty list, so callers must check Count
			// rather than expect an exception.
			return result;
		}
	}
}
