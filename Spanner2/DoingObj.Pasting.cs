/*
 * These methods apply or reverse recorded paste, cut and product edits on a planogram document.
 * Each one reads its payload from the shared fields targetObject, referenceObject1 to
 * referenceObject5 and index1, checks the runtime type, and skips any part whose payload has a
 * different type. With asUndo false a method performs the change; with asUndo true it inverts it,
 * usually by running mirrored steps in the opposite direction or order. Nested DoingObj instances
 * are replayed through DoingDo, so compound actions chain through the same dispatch. The affected
 * planograms or fittings are then redrawn, resized, remerchandised or queued in
 * doc.awaitingRemerch.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Spanner2
{
	public partial class DoingObj
	{
		/// <summary>
		/// Inserts or removes pasted bays, together with the fittings, positions and products that
		/// came with them. Neighbouring bays are shifted by the pasted bay's width so that their X
		/// values stay laid end to end.
		/// </summary>
		public void PasteBays(bool asUndo)
		{
			List<PlanogramObj> plans = new List<PlanogramObj>();

			if (referenceObject4 is List<ProductObj>)
			{
				List<ProductObj> products = referenceObject4 as List<ProductObj>;

				// Redo adds a product only if it is absent, so replaying the action twice does not
				// duplicate it.
				if (asUndo)
					products.ForEach(pr => { pr.Doc.Products.Remove(pr); });
				else
					foreach (ProductObj product in products)
						if (!product.Doc.Products.Contains(product))
							product.Doc.Products.Add(product);
			}

			// On undo, when referenceObject1 holds plain fittings, their current X values are
			// captured here and written back near the end, after the bays have moved.
			List<Tuple<FittingObj, long>> posWidthes = new List<Tuple<FittingObj, long>>();
			if (asUndo)
				if (referenceObject1 is List<FittingObj> fittingsList1)
					posWidthes.AddRange(fittingsList1.Select(ft => new Tuple<FittingObj, long>(ft, ft.X)));

			if (targetObject is List<(BayObj, BayObj, int)> pasteBays)
			{
				if (asUndo)
				{
					// Undo walks the bays in reverse so that each removal sees the layout its
					// insertion produced. The stored list is reversed back afterwards so a later
					// redo sees the original order.
					pasteBays.Reverse();
					foreach ((BayObj, BayObj, int) pasteBay in pasteBays)
					{
						// Every bay from the stored index onward, the pasted bay included, moves
						// left by the pasted bay's width. For example, with bays at X
						// 0, 1000 and 2000 and a pasted width of 1000 at index 1, the bays at 1000
						// and 2000 move to 0 and 1000 before the pasted one is removed.
						if (pasteBay.Item2.Planogram.Bays.Count > pasteBay.Item3)
							Enumerable.Range(pasteBay.Item3, pasteBay.Item2.Planogram.Bays.Count - pasteBay.Item3).Select(enm => pasteBay.Item2.Planogram.Bays[enm]).ToList().ForEach(b => { b.X -= pasteBay.Item2.Width; });
						pasteBay.Item2.Planogram.Bays.Remove(pasteBay.Item2);
						pasteBay.Item2.RemoveDrawings();
					}
					pasteBays.Reverse();
				}
				else
					foreach ((BayObj, BayObj, int) pasteBay in pasteBays)
					{
						if (pasteBay.Item2.Planogram.Bays.Count > pasteBay.Item3)
						{
							// Bays from the insertion index onward move right by the pasted width.
							// For example, with bays at X 0 and 1000, a width of 500 and index 1,
							// the bay at 1000 moves to 1500.
							List<BayObj> bays2Shift = Enumerable.Range(pasteBay.Item3, pasteBay.Item2.Planogram.Bays.Count - pasteBay.Item3).Select(enm => pasteBay.Item2.Planogram.Bays[enm]).ToList();
							bays2Shift.Reverse();
							bays2Shift.ForEach(b => { b.X += pasteBay.Item2.Width; });
						}
						if (pasteBay.Item2.Planogram.Bays.Count > 0 && pasteBay.Item3 > 0)
						{
							// The pasted bay's X becomes the sum of the widths before its index.
							// For example, widths 1000 and 800 before index 2 give X 1800. At
							// index 0 the stored X is kept.
							long bayX = Enumerable.Range(0, pasteBay.Item3).Sum(en => pasteBay.Item2.Planogram.Bays[en].Width);
							if (pasteBay.Item2.X != bayX)
								pasteBay.Item2.X = bayX;
						}
						// Insertion happens after the shift, so the bay's own X is not shifted.
						pasteBay.Item2.Planogram.Bays.Insert(pasteBay.Item3, pasteBay.Item2);
						pasteBay.Item2.AddDrawings();
					}
				// Only the planogram of the first entry is queued for redraw.
				plans.Add(pasteBays.First().Item2.Planogram);
			}
			// Item2 is the pasted fitting, Item4 its bay and Item5 its offset inside that bay. On
			// redo the fitting is placed relative to the bay's current X. For example, a bay at
			// 2000 with offset 150 gives X 2150. On undo the fitting is dropped and its positions
			// are unlinked from their products.
			if (referenceObject1 is List<(FittingObj, FittingObj, BayObj, BayObj, long)> fittings)
				foreach ((FittingObj, FittingObj, BayObj, BayObj, long) fitting in fittings)
				{
					if (asUndo)
					{
						if (fitting.Item2.Planogram.Fittings.Contains(fitting.Item2))
							fitting.Item2.Planogram.Fittings.Remove(fitting.Item2);
						fitting.Item2.RemoveDrawings();
						foreach (PositionObj position in fitting.Item2.Positions)
						{
							position.RemoveDrawings();
							if (position.Product.Positions.Contains(position))
								position.Product.Positions.Remove(position);
						}
					}
					else
					{
						if (!fitting.Item2.Planogram.Fittings.Contains(fitting.Item2))
							fitting.Item2.Planogram.Fittings.Add(fitting.Item2);
						fitting.Item2.AddDrawings();
						fitting.Item2.X = fitting.Item4.X + fitting.Item5;
					}
				}
			// Writes back the X values captured before the bays were removed.
			posWidthes.ForEach(tpl => { tpl.Item1.X = tpl.Item2; });

			// On redo only, each position is put back at its stored index, and its X is rebuilt
			// from the fitting's X plus the stored offset.
			if (!asUndo)
				if (referenceObject5 is List<Tuple<PositionObj, int, long>> positions)
					foreach (Tuple<PositionObj, int, long> positionDetails in positions)
					{
						positionDetails.Item1.PutBack(positionDetails.Item2);
						positionDetails.Item1.X = positionDetails.Item1.Fitting.X + positionDetails.Item3;
						positionDetails.Item1.Update3DModelPositions();
					}

			// A nested action in referenceObject2 runs in the same direction once bays and
			// fittings are in place.
			if (referenceObject2 is DoingObj)
				(referenceObject2 as DoingObj).DoingDo(asUndo);

			plans.ForEach(pln => { pln.ReDraw(); });
			plans.ForEach(pln => { pln.ReDraw(); });
		}
		/// <summary>
		/// targetObject holds the pasted fittings and referenceObject1 the source fittings. The two
		/// lists always move in opposite directions: redo adds the targets and removes the sources,
		/// and undo does the reverse. The Contains checks keep each step from adding or removing
		/// twice.
		/// </summary>
		public void PasteFittings(bool asUndo)
		{
			if (referenceObject2 is List<ProductObj>)
			{
				List<ProductObj> products = referenceObject2 as List<ProductObj>;

				if (asUndo)
					products.ForEach(pr => { pr.Doc.Products.Remove(pr); });
				else
					foreach (ProductObj product in products)
						if (!product.Doc.Products.Contains(product))
							product.Doc.Products.Add(product);
			}

			if (targetObject is List<FittingObj>)
			{
				List<FittingObj> targetFittings = targetObject as List<FittingObj>;
				foreach (FittingObj fitting in targetFittings)
				{
					if (asUndo)
					{
						fitting.RemoveDrawings();
						if (fitting.Planogram.Fittings.Contains(fitting))
							fitting.Planogram.Fittings.Remove(fitting);
						foreach (PositionObj psn in fitting.Positions)
						{
							psn.RemoveDrawings();
							if (psn.Product.Positions.Contains(psn))
								psn.Product.Positions.Remove(psn);
						}
					}
					else
					{
						fitting.AddDrawings();
						if (!fitting.Planogram.Fittings.Contains(fitting))
							fitting.Planogram.Fittings.Add(fitting);
						foreach (PositionObj psn in fitting.Positions)
						{
							psn.AddDrawings();
							if (!psn.Product.Positions.Contains(psn))
								psn.Product.Positions.Add(psn);
						}
					}
				}
				// Fittings are queued for remerchandising in both directions. Each distinct
				// planogram is then resized once.
				doc.awaitingRemerch.AddRange(targetFittings);

				foreach (PlanogramObj pln in targetFittings.Select(ft => ft.Planogram).Distinct())
					pln.ReSize();
			}
			// The sources are removed on redo, as in a cut, and restored on undo.
			if (referenceObject1 is List<FittingObj>)
			{
				List<FittingObj> srcFittings = referenceObject1 as List<FittingObj>;
				foreach (FittingObj fitting in srcFittings)
				{
					if (!asUndo)
					{
						fitting.RemoveDrawings();
						if (fitting.Planogram.Fittings.Contains(fitting))
							fitting.Planogram.Fittings.Remove(fitting);
						foreach (PositionObj psn in fitting.Positions)
						{
							psn.RemoveDrawings();
							if (psn.Product.Positions.Contains(psn))
								psn.Product.Positions.Remove(psn);
						}
					}
					else
					{
						fitting.AddDrawings();
						if (!fitting.Planogram.Fittings.Contains(fitting))
							fitting.Planogram.Fittings.Add(fitting);
						foreach (PositionObj psn in fitting.Positions)
						{
							psn.AddDrawings();
							if (!psn.Product.Positions.Contains(psn))
								psn.Product.Positions.Add(psn);
						}
					}
				}
				doc.awaitingRemerch.AddRange(srcFittings);

				foreach (PlanogramObj pln in srcFittings.Select(ft => ft.Planogram).Distinct())
					pln.ReSize();
			}
		}
		/// <summary>
		/// Target points of sale are put back on redo and removed on undo, while source points of
		/// sale do the opposite. Every touched planogram is collected and redrawn once through
		/// Distinct.
		/// </summary>
		public void PastePoinsOfSale(bool asUndo)
		{
			List<PlanogramObj> plans = new List<PlanogramObj>();
			if (targetObject is List<PointOfSaleObj> targetPoS)
				foreach (PointOfSaleObj PoSo in targetPoS)
				{
					if (asUndo)
						PoSo.Remove();
					else
						PoSo.PutBack();
					plans.Add(PoSo.Planogram);
				}
			if (referenceObject1 is List<PointOfSaleObj> srcPoS)
				foreach (PointOfSaleObj PoSo in srcPoS)
				{
					if (asUndo)
						PoSo.PutBack();
					else
						PoSo.Remove();
					plans.Add(PoSo.Planogram);
				}
			plans.Distinct().ToList().ForEach(pln => { pln.ReDraw(); });
		}
		public void PastePositions(bool asUndo)
		{
			// Acts only when all three payloads are present: the pasted fittings, the products
			// that came with the paste, and the pasted positions. referenceObject4 optionally
			// holds cut positions with their former indexes.
			if (targetObject is List<FittingObj> && referenceObject1 is List<ProductObj> &&  referenceObject3 is List<PositionObj>)
			{
				List<ProductObj> products = referenceObject1 as List<ProductObj>;
				List<PositionObj> positions = referenceObject3 as List<PositionObj>;
				if (asUndo)
				{
					// Undo first restores the saved positions details, then puts cut positions
					// back at their indexes, then removes and deselects the pasted positions, and
					// finally removes the pasted products.
					RevertPositionsDetails();
					if (referenceObject4 != null && referenceObject4 is List<Tuple<PositionObj, int>>)
						(referenceObject4 as List<Tuple<PositionObj, int>>).ForEach(tpl => { tpl.Item1.PutBack(tpl.Item2); });
					foreach (PositionObj position in positions)
					{
						position.Remove();
						if (position.Planogram.SelectedObjects.Contains(position))
							position.Planogram.DeSelectObject(position, false);
					}
					foreach (ProductObj product in products)
						product.Doc.Products.Remove(product);
				}
				else
				{
					// Redo inserts positions consecutively from index1, and posIndex advances
					// after each insert. For example, index1 2 with three positions gives indexes
					// 2, 3 and 4. An index outside 0..Count appends instead.
					int posIndex = index1;
					// Cut positions leave their fittings before the pasted ones are inserted.
					if (referenceObject4 != null && referenceObject4 is List<Tuple<PositionObj, int>>)
						(referenceObject4 as List<Tuple<PositionObj, int>>).ForEach(tpl => { tpl.Item1.Remove(); });
					foreach (ProductObj product in products)
						product.Doc.Products.Add(product);
					foreach (PositionObj position in positions)
					{
						if (posIndex >= 0 && posIndex <= position.Fitting.Positions.Count)
						{
							position.Fitting.Positions.Insert(posIndex, position);
							posIndex++;
						}
						else
							position.Fitting.Positions.Add(position);
						position.Product.Positions.Add(position);
						position.AddDrawings();
					}
				}
				// The selected planogram is only redrawn. Any other touched planogram is
				// remerchandised and resized.
				positions.Select(psn => psn.Planogram).Distinct().ToList().ForEach(pln =>
				{
					if (pln == pln.Doc.SelectedPlanogram)
						pln.ReDraw();
					else
					{
						pln.ReMerch();
						pln.ReSize();
					}
				});
				if (referenceObject4 != null)
					if (referenceObject4 is List<Tuple<PositionObj, int>> cutPositions)
						cutPositions.Select(tpl => tpl.Item1.Planogram).Distinct()
							.ToList().ForEach(pln =>
							{
								// For cut positions the comparison is against the application's
								// selected document, not the planogram's own document.
								if (pln == pln.Doc.App.SelectedDocument.SelectedPlanogram)
									pln.ReDraw();
								else
								{
									pln.ReMerch();
									pln.ReSize();
								}
							});
			}
		}
		/// <summary>
		/// referenceObject1 lists product, action name and data. Fittings that hold any position of
		/// these products are collected first.
		/// </summary>
		public void PasteProducts(bool asUndo)
		{
			if (referenceObject1 is List<Tuple<ProductObj, string, object>>)
			{
				List<Tuple<ProductObj, string, object>> actions = referenceObject1 as List<Tuple<ProductObj, string, object>>;
				List<FittingObj> fittings = actions.Select(tpl => tpl.Item1).SelectMany(pr => pr.Positions).Select(psn => psn.Fitting).Distinct().ToList();
				if (asUndo)
					RevertPositionsDetails();
				else if (fittings.Count > 0 && positionsDetails == null)
					positionsDetails = fittings.SelectMany(ft => ft.PositionsDetails()).ToList();
				foreach (Tuple<ProductObj, string, object> action in actions)
				{
					if (action.Item2 == "Add")
						if (asUndo)
							action.Item1.Doc.Products.Remove(action.Item1);
						else
							action.Item1.Doc.Products.Add(action.Item1);
					else if (action.Item2 == "Edit Classifications" && action.Item3 is Tuple<List<string>, List<string>>)
					{
						Tuple<List<string>, List<string>> classifications = action.Item3 as Tuple<List<string>, List<string>>;
						// Undo takes the old list (Item1) and redo the new one (Item2). Only slots
						// that exist in the heading count and in both lists change. For example,
						// with 3 headings and 2 new values, only the first two classifications are
						// replaced.
						List<string> updateClassifications = asUndo ? classifications.Item1 : classifications.Item2;
						for (int grpIndex = 0; grpIndex < doc.ClassificationHeadings.Count; grpIndex++)
							if (updateClassifications.Count > grpIndex && action.Item1.Classifications.Count > grpIndex)
								action.Item1.Classifications[grpIndex] = updateClassifications[grpIndex];
					}
					else if (action.Item2 == "Edit Sales" && action.Item3 is Tuple<List<double>, List<double>>)
					{
						Tuple<List<double>, List<double>> sales = action.Item3 as Tuple<List<double>, List<double>>;
						action.Item1.Sales = (asUndo ? sales.Item1 : sales.Item2).ToArray();
					}
					else if (action.Item2 == "Edit" && action.Item3 is List<Tuple<string, string, object, object>>)
					{
						// A generic edit is delegated to a fresh action of type Edit Product, run
						// in the same direction.
						DoingObj actionDoin = new DoingObj(doc) { doingAction = "Edit Product", targetObject = action.Item1, referenceObject1 = action.Item3 };
						actionDoin.DoingDo(asUndo);
					}
				}
			}
		}
		/// <summary>
		/// referenceObject2 pairs each cut position with its former index in its fitting.
		/// </summary>
		public void CutProducts(bool asUndo)
		{
			if (referenceObject1 is List<ProductObj> && referenceObject2 is List<Tuple<PositionObj, int>>)
			{
				List<ProductObj> products = referenceObject1 as List<ProductObj>;
				List<Tuple<PositionObj, int>> positions = referenceObject2 as List<Tuple<PositionObj, int>>;

				if (asUndo)
				{
					RevertPositionsDetails();

					foreach (ProductObj product in products)
						product.Doc.Products.Add(product);
					// Reinserting in ascending index order rebuilds the original sequence. For
					// example, with indexes 1 and 3 on one fitting, inserting at 1 first makes 3
					// valid again.
					foreach (Tuple<PositionObj, int> positionDetails in positions.OrderBy(tpl => tpl.Item2))
					{
						positionDetails.Item1.Fitting.Positions.Insert(positionDetails.Item2, positionDetails.Item1);
						positionDetails.Item1.AddDrawings();
					}
				}
				else
				{
					// The positions details are captured before the first removal, so undo can
					// revert to the layout as it was before the cut.
					if (positionsDetails == null)
						positionsDetails = positions.Select(tpl => tpl.Item1.Fitting).Distinct().SelectMany(ft => ft.PositionsDetails()).ToList();
					foreach (Tuple<PositionObj, int> positionDetails in positions)
					{
						positionDetails.Item1.Fitting.Positions.Remove(positionDetails.Item1);
						positionDetails.Item1.RemoveDrawings();
					}
					foreach (ProductObj product in products)
						product.Doc.Products.Remove(product);
				}
				// Every fitting involved is remerchandised in both directions.
				doc.App.ReMerchandiseMany(positions.Select(tpl => tpl.Item1.Fitting));
			}
		}
		public void ChangePositionsProduct(bool asUndo)
		{
			if (referenceObject1 is List<DoingObj> doings)
			{
				if (asUndo)
				{
					// Undo replays the nested actions last to first. The list is reversed back so
					// a later redo runs in the original order.
					doings.Reverse();
					doings.ForEach(d => { d.DoingDo(asUndo); });
					doings.Reverse();
				}
				else
					foreach (DoingObj doing in doings)
						doing.DoingDo(asUndo);
			}
		}
		public void ChangePositionProduct(bool asUndo)
		{
			if (referenceObject1 is DoingObj UpdateDoing)
				if (referenceObject2 is DoingObj ClearDoing)
				{
					// Undo mirrors the redo order: the clear is reversed first, then the update.
					if (asUndo)
					{
						ClearDoing.DoingDo(asUndo);
						UpdateDoing.DoingDo(asUndo);
					}
					else
					{
						UpdateDoing.DoingDo(asUndo);
						ClearDoing.DoingDo(asUndo);
					}
				}
		}

		public void ChangeProductMatches(bool asUndo)
		{
			if (targetObject is ProductObj)
				if (referenceObject1 is List<string>)
					if (referenceObject2 is List<string>)
					{
						ProductObj product = targetObject as ProductObj;
						List<string> oldMatches = referenceObject1 as List<string>;
						List<string> newMatches = referenceObject2 as List<string>;
						// Matches is made equal to the chosen list by removing extras and adding
						// what is missing. For example, {a,b} with target {b,c} removes a and adds
						// c. ToList snapshots each filter so the list is not changed while it is
						// being enumerated.
						List<string> updateMatches = asUndo ? oldMatches : newMatches;

						foreach (string match in product.Matches.Where(m => !updateMatches.Contains(m)).ToList())
							product.Matches.Remove(match);
						foreach (string match in updateMatches.Where(m => !product.Matches.Contains(m)).ToList())
							product.Matches.Add(match);
					}
		}
		public void ClearProductMatches(bool asUndo)
		{
			if (targetObject is ProductObj)
				if (referenceObject1 is List<string> oldMatches)
				{
					ProductObj product = targetObject as ProductObj;

					// Undo appends the stored matches to whatever is present, with no duplicate
					// check.
					if (asUndo)
						oldMatches.ForEach(m => { product.Matches.Add(m); });
					else
						product.Matches.Clear();
				}
		}
		public void ClearProductsMatches(bool asUndo)
		{
			if (targetObject is List<(ProductObj, List<string>)> products)
			{
				if (asUndo)
					products.ForEach(tpl =>
					{
						// Clearing before refilling makes undo reproduce the saved list exactly.
						tpl.Item1.Matches.Clear();
						tpl.Item2.ForEach(s => { tpl.Item1.Matches.Add(s); });
					});
				else
					products.ForEach(tpl => { tpl.Item1.Matches.Clear(); });
			}
		}
		public void AddProductMatch(bool asUndo)
		{
			if (targetObject is ProductObj)
				if (referenceObject1 is string match)
				{
					ProductObj product = targetObject as ProductObj;

					// The Contains checks make both directions leave at most one copy of the
					// match.
					if (asUndo)
					{
						if (product.Matches.Contains(match))
							product.Matches.Remove(match);
					}
					else
					{
						if (!product.Matches.Contains(match))
							product.Matches.Add(match);
					}
				}
		}
		/// <summary>
		/// Undo removes the product, its positions and its logged edits, and records where the
		/// positions sat. Redo re-adds the product and reinserts the recorded positions.
		/// </summary>
		public void AddProduct(bool asUndo)
		{
			if (targetObject is ProductObj)
			{
				ProductObj product = targetObject as ProductObj;
				if (asUndo)
				{
					// Each pass removes one productEdits entry for this product, action and time,
					// and the loop stops when none match.
					for (; doc.productEdits.Any(pe => pe.Item1 == product && pe.Item2 == doingAction && pe.Item3 == doingTime);)
						doc.productEdits.Remove(doc.productEdits.First(pe => pe.Item1 == product && pe.Item2 == doingAction && pe.Item3 == doingTime));

					List<Tuple<PositionObj, int>> posIndexes = new List<Tuple<PositionObj, int>>();
					List<FittingObj> fittings = product.Positions.Select(fn => fn.Fitting).Distinct().ToList();
					foreach (PositionObj pos in product.Positions)
						if (pos.Fitting.Positions.IndexOf(pos) > -1)
							posIndexes.Add(new Tuple<PositionObj, int>(pos, pos.Fitting.Positions.IndexOf(pos)));
					// Indexes are sorted ascending and stored in referenceObject2, so a redo
					// inserting in this order rebuilds the original sequence on each fitting.
					posIndexes = posIndexes.OrderBy(fn => fn.Item2).ToList();
					referenceObject2 = posIndexes;
					foreach (PositionObj pos in product.Positions)
					{
						pos.Fitting.Positions.Remove(pos);
						pos.RemoveDrawings();
						if (pos.Fitting.Planogram.SelectedObjects.Contains(pos))
							pos.Fitting.Planogram.DeSelectObject(pos, false);
					}
					doc.awaitingRemerch.AddRange(fittings);
					product.Doc.Products.Remove(product);
				}
				else
				{
					product.Doc.Products.Add(product);
					// Positions are restored only if an earlier undo recorded their indexes. Their
					// fittings are then queued for remerchandising.
					if (referenceObject2 != null && referenceObject2 is List<Tuple<PositionObj, int>>)
					{
						List<Tuple<PositionObj, int>> posIndexes = referenceObject2 as List<Tuple<PositionObj, int>>;
						foreach (Tuple<PositionObj, int> index in posIndexes)
						{
							index.Item1.Fitting.Positions.Insert(index.Item2, index.Item1);
							index.Item1.AddDrawings();
						}
						foreach (FittingObj fitting in posIndexes.Select(fn => fn.Item1.Fitting).Distinct())
							doc.awaitingRemerch.Add(fitting);
					}
				}
			}
		}
	}
}
