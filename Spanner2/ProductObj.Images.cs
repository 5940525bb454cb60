/*
 * Extends the product object with its packaging shapes, image lookups, match strings and values
 * computed for sorting and range charts. Setting the case or other shape removes that packaging
 * level's side geometries, faces and 3D models from every position. It then rebuilds the positions
 * that lost geometry and queues their fittings on the application's remerch list. The image and
 * has-image properties all go through two helpers that turn the calling property's name into a key
 * for the shared Images dictionary. AddMatch both serialises and parses the single Matches
 * collection, while the sort and range-tool values read indices and bounds held on the document
 * object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Spanner2
{

	public partial class ProductObj : INotifyPropertyChanged
	{
		/// <summary>
		/// A null value is never stored; the setter then skips all cleanup and only raises the
		/// change notification.
		/// </summary>
		public ShapeObj CaseShape
		{
			get => caseShape;
			set
			{
				if (value is not null)
				{
					List<PositionObj> updatePositions = [];
					foreach (PositionObj position in Positions)
					{
						// Remove any 3D models on the case **************************************************************************************
						List<KeyValuePair<string, MeshGeometry3D>> removeCaseSideGeometries = [.. position.SideGeometries.Where(fn => fn.Key.Contains('C'))];
						removeCaseSideGeometries.ForEach(fn => position.SideGeometries.Remove(fn.Key));
						// A face group is dropped whole if any one of its faces has the case merch
						// type.
						List<List<ThreeDFaceObj>> removeCaseFaces = [.. position.threeDFaces.Where(f1 => f1.Any(f2 => f2.merchType == (int)ThreeDMerchTypes.Case))];
						removeCaseFaces.ForEach(fn => position.threeDFaces.Remove(fn));
						// Only positions that lost geometry or faces are rebuilt below; a position
						// that only had 3D models removed is not added.
						if (removeCaseSideGeometries.Count > 0 || removeCaseFaces.Count > 0)
						{
							updatePositions.Add(position);
						}
						List<ThreeDModelObj> threeDModelsToRemove = [.. position.threeDModels.Where(td => td.merch == ThreeDMerchTypes.Case.ToString())];
						// Models are taken out of the live scene only when the position sits on
						// the selected planogram and its 3D view is initialised. Any exception
						// from that removal is swallowed, so the position's own model list is
						// still cleared on the next step.
						if (doc.SelectedPlanogram is not null && position.Planogram == doc.SelectedPlanogram && position.Planogram.Is3DInitialised)
						{
							try
							{
								threeDModelsToRemove.ForEach(td => doc.App.Remove3D(td));
							}
							catch { }
						}
						threeDModelsToRemove.ForEach(td => position.threeDModels.Remove(td));
					}
					// The new shape is stored after cleanup and before the rebuild is triggered,
					// so anything the rebuild reads from CaseShape sees the new value.
					this.caseShape = value;
					// Run through affected positions
					updatePositions.Distinct().ToList()
						.ForEach(psn => psn.Update3DModels(true, true));
					// Run through affected fittings
					updatePositions
						.Select(fn => fn.Fitting)
						.Distinct()
						.ToList()
						 .ForEach(fn =>
						 {
							 // A fitting is queued only if it is not already waiting, so repeated
							 // shape changes do not add duplicates.
							 if (!doc.App.awaitingRemerch.Contains(fn))
							 {
								 doc.App.awaitingRemerch.Add(fn);
							 }
						 });

				}
				NotifyPropertyChanged(nameof(CaseShape));
			}
		}
		/// <summary>
		/// Mirrors CaseShape for the other-packaging level: it matches geometry keys containing 'O'
		/// and faces and models of the Other merch type, with the same null handling and ordering.
		/// </summary>
		public ShapeObj OtherShape
		{
			get => otherShape;
			set
			{
				if (value is not null)
				{
					List<PositionObj> updatePositions = [];
					foreach (PositionObj position in Positions)
					{
						// Remove any 3D models on the other packaging ***************************************************************************
						List<KeyValuePair<string, MeshGeometry3D>> removeOtherSideGeometries = [.. position.SideGeometries.Where(fn => fn.Key.Contains('O'))];
						removeOtherSideGeometries.ForEach(fn => position.SideGeometries.Remove(fn.Key));
						List<List<ThreeDFaceObj>> removeOtherFaces = [.. position.threeDFaces.Where(f1 => f1.Any(f2 => f2.merchType == (int)ThreeDMerchTypes.Other))];
						removeOtherFaces.ForEach(fn => position.threeDFaces.Remove(fn));
						if (removeOtherSideGeometries.Count > 0 || removeOtherFaces.Count > 0)
						{
							updatePositions.Add(position);
						}
						List<ThreeDModelObj> threeDModelsToRemove = [.. position.threeDModels.Where(td => td.merch == ThreeDMerchTypes.Other.ToString())];
						if (doc.SelectedPlanogram is not null && position.Planogram == doc.SelectedPlanogram && position.Planogram.Is3DInitialised)
						{
							try
							{
								threeDModelsToRemove.ForEach(td => doc.App.Remove3D(td));
							}
							catch { }
						}
						threeDModelsToRemove.ForEach(td => position.threeDModels.Remove(td));
					}
					this.otherShape = value;
					// Run through affected positions
					updatePositions.Distinct().ToList()
						.ForEach(psn => psn.Update3DModels(true, true));
					// Run through affected fittings
					updatePositions
						.Select(fn => fn.Fitting)
						.Distinct()
						.ToList()
						 .ForEach(fn =>
						 {
							 if (!doc.App.awaitingRemerch.Contains(fn))
							 {
								 doc.App.awaitingRemerch.Add(fn);
							 }
						 });

				}
				NotifyPropertyChanged(nameof(OtherShape));
			}
		}
		/// <summary>
		/// A shape is included only when the loaded object is non-null, its stored ID is non-empty,
		/// and the two IDs match ignoring case, so a stale object left after an ID change is
		/// omitted. The result lists between zero and four shapes, in unit, tray, case, other
		/// order.
		/// </summary>
		public List<ShapeObj> ProductShapes
		{
			get
			{
				List<ShapeObj> shapes = [];
				if (shape is not null && !string.IsNullOrEmpty(this.shapeID) && string.Equals(shape.ID, this.shapeID, StringComparison.OrdinalIgnoreCase))
				{
					shapes.Add(shape);
				}
				if (trayShape is not null && !string.IsNullOrEmpty(this.trayShapeID) && string.Equals(trayShape.ID, this.trayShapeID, StringComparison.OrdinalIgnoreCase))
				{
					shapes.Add(trayShape);
				}
				if (caseShape is not null && !string.IsNullOrEmpty(this.caseShapeID) && string.Equals(caseShape.ID, this.caseShapeID, StringComparison.OrdinalIgnoreCase))
				{
					shapes.Add(caseShape);
				}
				if (otherShape is not null && !string.IsNullOrEmpty(this.otherShapeID) && string.Equals(otherShape.ID, this.otherShapeID, StringComparison.OrdinalIgnoreCase))
				{
					shapes.Add(otherShape);
				}
				return shapes;
			}
		}
		/// <summary>
		/// The face's merch type selects the shape, and the side whose sideIndex equals face.side
		/// is returned. The result is null for an unknown merch type or a missing side. A null
		/// shape property throws.
		/// </summary>
		public SideObj FaceSide(ThreeDFaceObj face)
		{
			switch (face.merchType)
			{
				case (int)ThreeDMerchTypes.Unit: return Shape.sides.FirstOrDefault(fn => fn.sideIndex == face.side);
				case (int)ThreeDMerchTypes.Tray: return TrayShape.sides.FirstOrDefault(fn => fn.sideIndex == face.side);
				case (int)ThreeDMerchTypes.Case: return CaseShape.sides.FirstOrDefault(fn => fn.sideIndex == face.side);
				case (int)ThreeDMerchTypes.Other: return OtherShape.sides.FirstOrDefault(fn => fn.sideIndex == face.side);
			}
			return null;
		}
		/// <summary>
		/// The main image is simply the "Unit1" entry, or null when it is absent.
		/// </summary>
		public BitmapSource MainImage
		{
			get
			{
				if (Images.ContainsKey("Unit1")) return Images["Unit1"];
				return null;
			}
		}
		/// <summary>
		/// Counts only the 24 fixed keys, Unit1 to Other6, so any other keys in Images are ignored
		/// and the result can differ from Images.Count.
		/// </summary>
		public int ImagesCount
		{
			get
			{
				int counter = 0;
				if (HasImageUnit1) counter++;
				if (HasImageUnit2) counter++;
				if (HasImageUnit3) counter++;
				if (HasImageUnit4) counter++;
				if (HasImageUnit5) counter++;
				if (HasImageUnit6) counter++;
				if (HasImageTray1) counter++;
				if (HasImageTray2) counter++;
				if (HasImageTray3) counter++;
				if (HasImageTray4) counter++;
				if (HasImageTray5) counter++;
				if (HasImageTray6) counter++;
				if (HasImageCase1) counter++;
				if (HasImageCase2) counter++;
				if (HasImageCase3) counter++;
				if (HasImageCase4) counter++;
				if (HasImageCase5) counter++;
				if (HasImageCase6) counter++;
				if (HasImageOther1) counter++;
				if (HasImageOther2) counter++;
				if (HasImageOther3) counter++;
				if (HasImageOther4) counter++;
				if (HasImageOther5) counter++;
				if (HasImageOther6) counter++;
				return counter;
			}
		}
		/// <summary>
		/// CallerMemberName supplies the calling property's name, and every "Image" substring is
		/// stripped to form the key, e.g. ImageCase3 becomes "Case3". Returns null when the key is
		/// missing.
		/// </summary>
		public BitmapSource KeyImage([CallerMemberName] string caller = "")
		{
			caller = caller.Replace("Image", string.Empty);
			if (Images.ContainsKey(caller)) return Images[caller];
			return null;
		}
		public BitmapSource ImageUnit1 => KeyImage();
		public BitmapSource ImageUnit2 => KeyImage();
		public BitmapSource ImageUnit3 => KeyImage();
		public BitmapSource ImageUnit4 => KeyImage();
		public BitmapSource ImageUnit5 => KeyImage();
		public BitmapSource ImageUnit6 => KeyImage();
		public BitmapSource ImageTray1 => KeyImage();
		public BitmapSource ImageTray2 => KeyImage();
		public BitmapSource ImageTray3 => KeyImage();
		public BitmapSource ImageTray4 => KeyImage();
		public BitmapSource ImageTray5 => KeyImage();
		public BitmapSource ImageTray6 => KeyImage();
		public BitmapSource ImageCase1 => KeyImage();
		public BitmapSource ImageCase2 => KeyImage();
		public BitmapSource ImageCase3 => KeyImage();
		public BitmapSource ImageCase4 => KeyImage();
		public BitmapSource ImageCase5 => KeyImage();
		public BitmapSource ImageCase6 => KeyImage();
		public BitmapSource ImageOther1 => KeyImage();
		public BitmapSource ImageOther2 => KeyImage();
		public BitmapSource ImageOther3 => KeyImage();
		public BitmapSource ImageOther4 => KeyImage();
		public BitmapSource ImageOther5 => KeyImage();
		public BitmapSource ImageOther6 => KeyImage();
		/// <summary>
		/// Strips "HasImage" from the caller's name, so HasImageTray2 looks up "Tray2" in the same
		/// dictionary KeyImage reads.
		/// </summary>
		public bool HasImage([CallerMemberName] string caller = "")
		{
			caller = caller.Replace("HasImage", string.Empty);
			return Images.ContainsKey(caller);
		}
		public bool HasImageUnit1 => HasImage();
		public bool HasImageUnit2 => HasImage();
		public bool HasImageUnit3 => HasImage();
		public bool HasImageUnit4 => HasImage();
		public bool HasImageUnit5 => HasImage();
		public bool HasImageUnit6 => HasImage();
		public bool HasImageTray1 => HasImage();
		public bool HasImageTray2 => HasImage();
		public bool HasImageTray3 => HasImage();
		public bool HasImageTray4 => HasImage();
		public bool HasImageTray5 => HasImage();
		public bool HasImageTray6 => HasImage();
		public bool HasImageCase1 => HasImage();
		public bool HasImageCase2 => HasImage();
		public bool HasImageCase3 => HasImage();
		public bool HasImageCase4 => HasImage();
		public bool HasImageCase5 => HasImage();
		public bool HasImageCase6 => HasImage();
		public bool HasImageOther1 => HasImage();
		public bool HasImageOther2 => HasImage();
		public bool HasImageOther3 => HasImage();
		public bool HasImageOther4 => HasImage();
		public bool HasImageOther5 => HasImage();
		public bool HasImageOther6 => HasImage();
		/// <summary>
		/// Keyed by packaging level and slot, such as "Unit1" or "Other6", which is the form the
		/// helpers above build.
		/// </summary>
		public Dictionary<string, BitmapSource> Images { get; set; } = new Dictionary<string, BitmapSource>();
		public Dictionary<string, BitmapSource> ImageRotations { get; set; } = new Dictionary<string, BitmapSource>();
		public ObservableCollection<string> Matches { get; set; } = [];
		/// <summary>
		/// Returns the first entry if it is non-empty, otherwise the first non-empty entry,
		/// otherwise an empty string. For example, ["", "B", "C"] gives "B".
		/// </summary>
		public string FirstMatch
		{
			get
			{
				if (Matches == null || Matches.Count < 1) return string.Empty;
				if (!string.IsNullOrEmpty(Matches[0])) return Matches[0];
				if (Matches.Any(m => !string.IsNullOrEmpty(m))) return Matches.First(m => !string.IsNullOrEmpty(m));
				return string.Empty;
			}
		}
		/// <summary>
		/// Same rule from the end: ["A", "B", ""] gives "B".
		/// </summary>
		public string LastMatch
		{
			get
			{
				if (Matches == null || Matches.Count < 1) return string.Empty;
				if (!string.IsNullOrEmpty(Matches[Matches.Count - 1])) return Matches[Matches.Count - 1];
				if (Matches.Any(m => !string.IsNullOrEmpty(m))) return Matches.Last(m => !string.IsNullOrEmpty(m));
				return string.Empty;
			}
		}
		/// <summary>
		/// A single entry is returned as is, even when it is empty. Longer lists are joined with
		/// 'º' and empty entries skipped, e.g. ["A", "", "B"] gives "AºB".
		/// </summary>
		public string DisplayMatches
		{
			get
			{
				if (Matches == null || Matches.Count == 0) return string.Empty;
				if (Matches.Count == 1) return Matches[0];
				return string.Join("º", Matches.Where(m => !string.IsNullOrEmpty(m)));
			}
		}
		/// <summary>
		/// The getter puts '⁂' after every entry, e.g. ["A", "B"] gives "A⁂B⁂", and gives a lone
		/// "⁂" when there are no non-empty entries. Empty entries survive the getter: ["A", ""]
		/// gives "A⁂⁂".
		/// </summary>
		public string AddMatch
		{
			get
			{
				if (Matches == null || Matches.Count == 0 || Matches.All(m => string.IsNullOrEmpty(m))) return "⁂";
				return string.Join("⁂", Matches) + "⁂";
			}
			set
			{
				if (Matches == null) Matches = [];
				if (!string.IsNullOrEmpty(value))
				{
					// A trailing '⁂' marks a full replacement. The collection is cleared and
					// refilled with the non-empty fragments, so "A⁂B⁂" becomes ["A", "B"], and a
					// bare "⁂" leaves it empty.
					if (value.EndsWith("⁂"))
					{
						Matches.Clear();
						foreach (string matchFragment in value.Split("⁂").Where(s => s.Length > 0))
						{
							Matches.Add(matchFragment);
						}
					}
					else
					{
						// Any other text is merged into the existing list. It is split on 'º' if
						// present, otherwise on newlines, otherwise kept whole, and empty or
						// already present fragments are skipped. A null or empty value changes
						// nothing.
						string[] fragments = null;
						if (value.Contains("º")) fragments = value.Split("º");
						else if (value.Contains('\n')) fragments = value.Split('\n');
						else fragments = [value];
						foreach (string matchFragment in fragments)
						{
							if (matchFragment.Length > 0) if (!Matches.Contains(matchFragment)) Matches.Add(matchFragment);
						}
					}
				}
			}
		}
		/// <summary>
		/// Without a selected planogram this is 0, not the total count.
		/// </summary>
		public int SelectedPlanogramPositionsCount => doc.SelectedPlanogram == null ? 0 : Positions.Where(psn => psn.Planogram == doc.SelectedPlanogram).Count();
		public int PositionsCount => Positions.Count;
		public int Facings => Positions.Sum(psn => psn.LinearFacings);
		/// <summary>
		/// Counts distinct planograms reached through each position's fitting.
		/// </summary>
		public int PlanogramsCount => Positions.Select(psn => psn.Fitting.Planogram).Distinct().Count();
		public ObservableCollection<PositionObj> Positions { get; set; } = [];
		public ObservableCollection<Tuple<double, string, double>> NavigatorSalesData { get; set; } = [];
		/// <summary>
		/// Returns the classification at the document's row-view index, or an empty string when
		/// that index is out of range.
		/// </summary>
		public string RowView => doc.RowViewIndex > -1 && doc.RowViewIndex < Classifications.Count ? Classifications[doc.RowViewIndex] : string.Empty;
		/// <summary>
		/// The absolute sort index minus 2 picks an entry in the navigator sales data, and the sign
		/// sets the direction. For example, an index of -4 gives entry 2 and a negated Sales value.
		/// Absolute indices 0 and 1, or an Item1 past the end of Sales, give 0.
		/// </summary>
		public double SalesSort
		{
			get
			{
				int relSortInt = Math.Abs(doc.App.NavigatorSortIndex) - 2;
				if (relSortInt < doc.NavigatorSalesData.Count)
				{
					double direction = doc.App.NavigatorSortIndex < 0 ? -1 : 1;
					if (relSortInt > -1 && Sales.Length > doc.NavigatorSalesData[relSortInt].Item1)
					{
						return direction * Sales[doc.NavigatorSalesData[relSortInt].Item1];
					}
					else
					{
						return 0;
					}
				}
				return 0;
			}
		}
		/// <summary>
		/// Unit dimensions take priority. Otherwise the first packaging level with dimensions and a
		/// positive count is divided by that count. Each dimension is scaled down by 100000, so
		/// 200000 × 100000 × 50000 gives 2 × 1 × 0.5 = 1.
		/// </summary>
		public double ProductVolume
		{
			get
			{
				if (HasUnitDimensions)
				{
					return height / 100000d * (width / 100000d) * (depth / 100000d);
				}
				else if (HasTrayDimensions && trayCount > 0)
				{
					return trayHeight / 100000d * (trayWidth / 100000d) * (trayDepth / 100000d) / trayCount;
				}
				else if (HasCaseDimensions && caseCount > 0)
				{
					return caseHeight / 100000d * (caseWidth / 100000d) * (caseDepth / 100000d) / caseCount;
				}
				else if (HasOtherDimensions && otherCount > 0)
				{
					return otherHeight / 100000d * (otherWidth / 100000d) * (otherDepth / 100000d) / otherCount;
				}
				return 0;
			}
		}
		public double RangeToolsPlanPositionValue(int sourceIndex)
		{
			//{ "Count Of Planograms", "Count Of Positions", "Stores" , "Weighted Stores" , "Facings" , "Linear Space" , "Area Space" , "Cubic Space" , "Movement"}
			switch (sourceIndex)
			{
				// Counts this product's distinct planograms that also appear in the main plans.
				// Cases 2 and 3 join the same way but sum each plan's Stores and Weighted values.
				case 0: return doc.RangeToolsMainPlans.Join(Positions.Select(psn => psn.Planogram).Distinct(), p1 => p1, p2 => p2, (pln, psn) => 1d).Sum();
				// Counts this product's positions whose planogram is among the main plans.
				case 1: return Positions.Join(doc.RangeToolsMainPlans, psn => psn.Planogram, pln => pln, (psn, pln) => 1d).Sum();
				case 2: return doc.RangeToolsMainPlans.Join(Positions.Select(psn => psn.Planogram).Distinct(), p1 => p1, p2 => p2, (pln, psn) => Convert.ToDouble(pln.Stores)).Sum();
				case 3: return doc.RangeToolsMainPlans.Join(Positions.Select(psn => psn.Planogram).Distinct(), p1 => p1, p2 => p2, (pln, psn) => pln.Weighted).Sum();
				case 4: return Convert.ToDouble(Planogram_Facings(doc.RangeToolsMainPlans));
				case 5: return doc.App.SpannerMeasurementToDouble(Planogram_LinearSpace(doc.RangeToolsMainPlans));
				case 6: return Planogram_AreaSpace(doc.RangeToolsMainPlans);
				case 7: return Planogram_CubicSpace(doc.RangeToolsMainPlans);
				case 8: return Planogram_MovementLitres(doc.RangeToolsMainPlans);
				default: return 0d;
			}
		}
		public double RangeToolsXValue
		{
			get
			{
				// Source 0 reads the Sales entry at the chosen index and returns 0 when that index
				// is out of range. Any other source is handed to RangeToolsPlanPositionValue.
				if (doc.RangeToolsXSource == 0) // sales
				{
					if (doc.rangeToolsXSalesIndex > -1 && doc.rangeToolsXSalesIndex < Sales.Length)
					{
						return Sales[doc.rangeToolsXSalesIndex];
					}
					return 0;
				}
				else // plan/position
				{
					return RangeToolsPlanPositionValue(doc.RangeToolsXPlanPositionSource);
				}
			}
		}
		/// <summary>
		/// Maps the X value linearly onto 0 to 1000 between the document's min and max and returns
		/// it with a '*' suffix. For example, min 0, max 200 and value 50 give "250*". At or below
		/// min, with an invalid range, or with a non-finite value, it returns "0" with no suffix,
		/// and at or above max it returns "1000*".
		/// </summary>
		public string RangeToolsLeftColumn
		{
			get
			{
				double salesXValue = RangeToolsXValue, xMaxValue = doc.rangeToolsXMax, xMinValue = doc.rangeToolsXMin;
				if (double.IsFinite(xMinValue) && double.IsFinite(xMaxValue) && xMinValue < xMaxValue && double.IsFinite(salesXValue))
				{
					if (salesXValue <= xMinValue) return "0";
					if (salesXValue >= xMaxValue) return "1000*";
					return ((int)Math.Max(0, Math.Round(1000.0 * (salesXValue - xMinValue) / (xMaxValue - xMinValue)))).ToString() + "*";
				}
				return "0";
			}
		}
	}
}
