/*
 * Turns a request against the document's demand model into a tab-separated text report of
 * predicted sales, in one of several report kinds. DemandModelPredict checks the content and range
 * names and builds the start range from a planogram, all products, nothing or given IDs. It
 * applies Add and Remove to get the range it predicts, using the planogram's outlet and channel or
 * the document's defaults. When the range was changed, it also predicts the unchanged range so the
 * difference can be shown. The space model's figures are added only for an unchanged planogram
 * range, and the helpers below resolve IDs and format labels, indices and lost-demand shares for
 * the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Spanner2
{
	public static partial class AiTools
	{
		/// <summary>
		/// Every outcome, errors included, is returned as text rather than thrown. Each report kind
		/// builds its lines and returns from its own branch, and Candidates is the fall-through at
		/// the end.
		/// </summary>
		private static string DemandModelPredict(DocumentObj doc,
		                                         AiDataTransferModels.DemandModelRequest request)
		{
			// Share is empty rather than a percentage when the whole is zero or negative, so a
			// group with no rate of sale shows a blank cell instead of a division by zero.
			string Share(double part, double whole) => whole > 0d ? SubsPercent(part / whole) : string.Empty;
			CoverageDemandModel? model = doc.CoverageModel;
			if (model == null)
			{
				return "The document has no demand model to predict with. Build one with Action 'Build', or apply a saved one "
				       + "with Action 'UseFromSettings'. " + DemandModelsInSettings();
			}

			// Matching ignores case but returns the spelling from the array, so later tests can
			// compare with ==; for example 'balance' becomes "Balance".
			string? content = new[] { "Totals", "Products", "Candidates", "Balance", "Compare" }
								.FirstOrDefault(name => name.Equals(request.Content, StringComparison.OrdinalIgnoreCase));
			if (content == null)
			{
				return $"Content '{request.Content}' is not one of: Totals, Products, Candidates, Balance, Compare (with Action 'Predict').";
			}

			var balanceColumns = new List<int>();
			if (content == "Balance")
			{
				// Headings only matter for Balance. A null list counts as empty, which leaves the
				// balance grouped by segment.
				foreach (string heading in request.Classifications ?? new List<string>())
				{
					string wanted = heading?.Trim() ?? string.Empty;
					if (wanted.Length == 0)
					{
						continue;
					}

					// An exact match is tried first and a case-insensitive one only if that fails,
					// so a heading that differs from another only by case still finds its exact
					// column.
					int index = doc.ClassificationHeadings.IndexOf(wanted);
					if (index < 0)
					{
						index = doc.ClassificationHeadings.ToList().FindIndex(h => h.Equals(wanted, StringComparison.OrdinalIgnoreCase));
					}

					if (index < 0)
					{
						// One unknown heading rejects the whole request rather than being skipped.
						return $"Classifications: the document has no classification '{heading}'. DocumentContext lists them.";
					}

					// A repeated heading adds its column once, so the group labels don't repeat a
					// value.
					if (!balanceColumns.Contains(index))
					{
						balanceColumns.Add(index);
					}
				}
			}

			// Compare returns before Range, Planogram and MaxRows are read, so none of them is
			// checked for it here.
			if (content == "Compare")
			{
				return DemandModelCompare(doc, model, request);
			}

			// IDs given with a range other than Products don't change the range; they only choose
			// which products the Products report lists.
			bool idsGiven = request.ProductIDs != null && request.ProductIDs.Count > 0;
			string[] rangeNames = { "Planogram", "Comparison", "All", "None", "Products" };
			// As with Content, the canonical name is kept so the switch expressions below can
			// match it exactly.
			string? range = rangeNames.FirstOrDefault(name => name.Equals(request.Range, StringComparison.OrdinalIgnoreCase));
			if (range == null)
			{
				return $"Range '{request.Range}' is not one of: {string.Join(", ", rangeNames)}.";
			}

			if (range == "Products" && !idsGiven)
			{
				return "Range 'Products' needs the range's Product IDs in ProductIDs.";
			}

			// MaxRows of zero or less means the default of 50; any other value is held within 1 to
			// 2000, so 5000 gives 2000 and 7 gives 7.
			int limit = Math.Max(1, Math.Min(2000, request.MaxRows <= 0 ? 50 : request.MaxRows));

			// Which planogram's positions are the range, and at what outlet and channel.
			string? error = DemandPlanogram(doc, request.Planogram,
			                                range == "Comparison" ? doc.ComparisonPlan : doc.SelectedPlanogram, out PlanogramObj? planogram);
			// The planogram lookup's error text is passed straight back. The planogram it falls
			// back on depends on the range: the comparison plan for Comparison and the selected
			// planogram otherwise.
			if (error != null)
			{
				return error;
			}

			// A missing planogram is only an error for the two planogram ranges; All, None and
			// Products work without one and then use the document's default outlet and channel.
			if (planogram == null && range == "Comparison")
			{
				return "The document has no comparison planogram: name a planogram in Planogram.";
			}

			if (planogram == null && range == "Planogram")
			{
				return "No planogram is selected: name one in Planogram, or give the range with Range 'All' or 'None', or as ProductIDs.";
			}

			// Products with no ID can't be named. Where two IDs differ only by case, TryAdd keeps
			// the first in document order.
			var byID = new Dictionary<string, ProductObj>(StringComparer.OrdinalIgnoreCase);
			foreach (ProductObj current in doc.Products)
			{
				if (!string.IsNullOrEmpty(current.ID))
				{
					byID.TryAdd(current.ID, current);
				}
			}

			// Every unmatched ID from ProductIDs, Add and Remove collects here, repeats included,
			// for one message later.
			var notProducts = new List<string>();
			// Positions without a product are dropped, and a product placed more than once counts
			// once in the set.
			HashSet<ProductObj> start = range switch
			                            {
				                            "Planogram" or "Comparison" => new HashSet<ProductObj>(planogram!.Positions()
				                                .Select(psn => psn.Product)
				                                .Where(pr => pr != null)),
				                            "All"  => new HashSet<ProductObj>(doc.Products),
				                            "None" => new HashSet<ProductObj>(),
				                            _      => new HashSet<ProductObj>(AiRangeProducts(byID, request.ProductIDs, notProducts)),
			                            };
			// For range Products, the IDs were already resolved into start, so they are not
			// resolved again; resolving them twice would log each unknown ID twice.
			List<ProductObj>? idsProducts = range != "Products" && idsGiven
				                                ? AiRangeProducts(byID, request.ProductIDs, notProducts)
				                                : null;

			List<ProductObj> additions = AiRangeProducts(byID, request.Add, notProducts);
			List<ProductObj> removals = AiRangeProducts(byID, request.Remove, notProducts);
			// Only additions not already in start and removals that are in it take effect, so a
			// product named in both lists is either added or removed, never both.
			var added = additions.Distinct().Where(pr => !start.Contains(pr)).ToList();
			var removed = removals.Distinct().Where(start.Contains).ToList();
			// With no effective change, the baseline prediction is skipped and the space model may
			// still apply.
			bool requestChanges = added.Count > 0 || removed.Count > 0;
			// For example, start {A, B} with Add [B, C] and Remove [A, D] gives added [C], removed
			// [A] and range2 {B, C}; D has no effect and is reported only if it is no product.
			var range2 = new HashSet<ProductObj>(start);
			range2.UnionWith(added);
			range2.ExceptWith(removed);

			// A selected index of -1 means none, so the document's default is used; the channel
			// below follows the same rule.
			int outletIndex = planogram != null && planogram.SelectedOutletIndex > -1
				                  ? planogram.SelectedOutletIndex
				                  : doc.DefaultSelectedOutletIndex;
			int channelIndex = planogram != null && planogram.SelectedChannelIndex > -1
				                   ? planogram.SelectedChannelIndex
				                   : doc.DefaultSelectedChannelIndex;
			CoveragePredictionResult? result = model.Predict(doc, range2, outletIndex, channelIndex);
			// A null prediction ends the report with DemandCantPredict's text in place of any
			// figures.
			if (result == null)
			{
				return DemandCantPredict(doc, model);
			}

			// 'Estimate' or 'Low distribution' where a product's rate of sale is an estimate or rests on under 10% of stores.
			string aiRateOfSaleNote(ProductObj product) => result.BaseSalesSources != null && result.BaseSalesSources.TryGetValue(product, out CoverageBaseSalesSource? source) && source != null
				? source.Kind == CoverageBaseSalesKind.Estimated ? "Estimate" : source.IsLowDistribution ? "Low distribution" : string.Empty
				: string.Empty;

			// What the demand model alone says, when the request changes the range: the like-for-like of every figure.
			CoveragePredictionResult? baseline = requestChanges
				                                     ? model.Predict(doc, start, outletIndex, channelIndex)
				                                     : null;

			// The space model, tied to the demand model: its effect on predicted demand, from the products' planogram
			// positions (how much of each demand is new and how much taken from the products like it), only for the range
			// as it stands on a planogram. The range's sales above stay the demand model's.
			SpaceModelObj? spaceModel = doc.SpaceModel;
			// Merchandising indices come from positions, so only a planogram range left exactly as
			// it stands qualifies.
			bool spaceOnPositions = (range == "Planogram" || range == "Comparison") && !requestChanges;
			CoverageSpaceResult? space = null;
			if (spaceModel != null && spaceOnPositions)
			{
				// Products with no merchandising index get NaN from the lookup passed to
				// CoverageSpace.Apply.
				Dictionary<ProductObj, double> indices = spaceModel.MerchandisingIndices(planogram);
				space = CoverageSpace.Apply(model, result, range2, pr => indices.TryGetValue(pr, out double index) ? index : double.NaN,
				                            spaceModel.Incremental);
			}

			// One of three notes: the space model's effect applied, no space model at all, or a
			// space model that could not apply to this range.
			string spaceNote = space != null
				                   ? $"With the space model '{spaceModel!.Name}': a product's sales are its demand model sales x its merchandising index; of a product's lift from merchandising, {SubsPercent(spaceModel.Incremental)} is new sales and the rest is taken from the ranged products like it, as far as the range covers it."
				                   : spaceModel == null
					                   ? "These are the demand model's figures alone: the document has no space model."
					                   : "These are the demand model's figures alone: the space model's effect needs the products' positions, so it is given only for a planogram's range as it stands (no ProductIDs, Add or Remove).";

			string rangeWas = range switch
			                  {
				                  "Planogram" or "Comparison" => $"planogram '{planogram!.Name}' ({planogram.ID})",
				                  "All"  => "every product of the document",
				                  "None" => "an empty range",
				                  _      => "the products given",
			                  };
			// The first line is shared by the Totals, Balance, Products and Candidates reports;
			// each report's own lines follow the notes added next.
			var lines = new List<string>
			            {
				            $"Demand model '{model.Name}'. Range: {rangeWas}{(requestChanges ? " with the changes below" : string.Empty)}, {range2.Count} of the document's {SubsCount(doc.Products.Count, "product")}. "
				            + DemandSalesDataText(doc, model, outletIndex, channelIndex) + " " + spaceNote,
			            };
			if (model.ScalesNote != null)
			{
				lines.Add(model.ScalesNote);
			}

			if (notProducts.Count > 0)
			{
				// Distinct IDs are listed up to 20, with ", ..." when more than 20 differ; for
				// example, 23 unknown IDs show the first 20 and then the ellipsis.
				lines.Add("Not products of the document: " + string.Join(", ", notProducts.Distinct().Take(20))
				          + (notProducts.Distinct().Count() > 20 ? ", ..." : string.Empty) + ".");
			}

			// The difference counts given products that had no effect. For example, Add naming
			// three products, one already in range, leaves two in added and reports 1.
			if (additions.Count > added.Count)
			{
				lines.Add($"Add: {additions.Count - added.Count} of the products given are already in the range.");
			}

			if (removals.Count > removed.Count)
			{
				lines.Add($"Remove: {removals.Count - removed.Count} of the products given are not in the range.");
			}

			// All is also true for an empty BaseSales, so a prediction with no products gets this
			// warning as well.
			if (result.BaseSales.Values.All(sales => sales <= 0d))
			{
				lines.Add("No product has a rate of sale for this outlet, channel and period, so every figure is zero: check the model's measures and period, and the planogram's outlet.");
			}

			if (requestChanges)
			{
				// The effect of the changes: the range's sales after the changes against what the demand model gives for the
				// unchanged range, and nothing in the document is changed.
				double change = result.RangeSales - baseline!.RangeSales;
				// For example, a before of 200 and an after of 230 reads +30 (+15.0%). A plus sign
				// is added only for a change of zero or more, and with a before of zero the
				// percentage is left off rather than dividing by zero.
				lines.Add($"What-if: {(added.Count > 0 ? "added " + string.Join(", ", added.Select(pr => pr.ID)) : string.Empty)}"
				          + $"{(added.Count > 0 && removed.Count > 0 ? "; " : string.Empty)}{(removed.Count > 0 ? "removed " + string.Join(", ", removed.Select(pr => pr.ID)) : string.Empty)}. "
				          + $"Range sales {SubsAmount(baseline.RangeSales)} before, {SubsAmount(result.RangeSales)} after: "
				          + $"{(change >= 0 ? "+" : string.Empty)}{SubsAmount(change)}"
				          + $"{(baseline.RangeSales > 0 ? $" ({(change >= 0 ? "+" : string.Empty)}{(100 * change / baseline.RangeSales).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}%)" : string.Empty)}. "
				          + "Nothing in the document has changed; the figures below are for the range after the changes.");
			}

			// Totals, Balance and Products each return in their own branch, so the code after them
			// builds Candidates.
			if (content == "Totals")
			{
				lines.Add("Range sales = the rate of sale of the products in range + what they pick up from the products not in range. Lost = the rate of sale of products not in range that nothing in range picks up.");
				if (space != null)
				{
					lines.Add("Own merchandising = the ranged products' demand model sales x (merchandising index - 1). Other products' merchandising = what their lifts take from these products, and their losses give them. With space model = range sales with both.");
				}

				// The three space columns join the header only when the space result exists,
				// matching the cells RowText appends to each row.
				lines.Add("Segment\tProducts\tIn range\tRate of sale of all its products\tOf those in range\tPicked up\tLost\tRange sales\tRange sales as share of all" + (space != null ? "\tOwn merchandising\tOther products' merchandising\tWith space model" : string.Empty));
				List<CoverageSegmentTotals> rows = CoverageRanging.SegmentTotals(model, doc, result, range2);
				foreach (CoverageSegmentTotals row in rows)
				{
					// space?.RowText appends the space cells for the products this row's segment
					// covers, matched by segment name; with no space result nothing is appended.
					lines.Add($"{SegmentLabel(row.Name)}\t{row.Products}\t{row.InRange}\t{SubsAmount(row.AllSales)}\t{SubsAmount(row.InRangeSales)}\t{SubsAmount(row.PickedUp)}\t{SubsAmount(row.Lost)}\t{SubsAmount(row.RangeSales)}\t{Share(row.RangeSales, row.AllSales)}"
					          + space?.RowText(p => model.Segments.Any(seg => seg.Name == row.Name && seg.Covers(p))));
				}

				double allSales = rows.Sum(row => row.AllSales);
				// Products, in range, all sales and lost are sums of the segment rows, but
				// in-range sales, picked up and range sales come from the prediction's own totals.
				// The share is set against the summed all sales.
				lines.Add($"Total\t{rows.Sum(row => row.Products)}\t{rows.Sum(row => row.InRange)}\t{SubsAmount(allSales)}\t{SubsAmount(result.InRangeSales)}\t{SubsAmount(result.PickedUp)}\t{SubsAmount(rows.Sum(row => row.Lost))}\t{SubsAmount(result.RangeSales)}\t{Share(result.RangeSales, allSales)}"
				          + space?.RowText(_ => true));
				if (result.Unallocated.Count > 0)
				{
					lines.Add($"{SubsCount(result.Unallocated.Count, "product")} in no segment keep their own rate of sale in range and nothing moves to or from them.");
				}

				return string.Join("\n", lines);
			}

			// Formats one balance row. An empty group name shows as "(no segment)", and on the
			// Total row each balance index is 1 whenever its ratio is finite, since the other
			// rows' indices are set against the Total; otherwise it is blank.
			string Row(CoverageBalanceRow row, bool total)
			{
				return $"{(total ? "Total" : row.Name.Length == 0 ? "(no segment)" : row.Name)}\t{row.Products}\t{row.InRange}\t{SubsAmount(row.AllSales)}"
				       + $"\t{Share(row.RangeSales, row.AllSales)}\t{Share(row.Gain, row.OutSales)}\t{IndexText(total && double.IsFinite(row.GainRatio) ? 1d : row.GainIndex)}"
				       + $"\t{Share(row.Loss, row.InSales)}\t{IndexText(total && double.IsFinite(row.LossRatio) ? 1d : row.LossIndex)}\t{row.LeftOut}";
			}

			if (content == "Balance")
			{
				// With no classification columns, the grouping function is null and the balance
				// groups by segment; otherwise each product is grouped by its classification
				// values joined with " / ".
				CoverageBalance balance = CoverageRanging.Balance(model, doc, result, range2,
				                                                  balanceColumns.Count == 0 ? null : p => AiProductClassification(doc, p, balanceColumns));
				string groupHeadings = balanceColumns.Count == 0
					                       ? "Segment"
					                       : string.Join(" / ", balanceColumns.Select(index => doc.ClassificationHeadings[index]));
				lines.Add("The range's balance by " + (balanceColumns.Count == 0
					                                       ? "segment (give Classifications to group by their values instead)"
					                                       : groupHeadings)
				          + ". Served = the group's range sales (the rate of sale of its products in range and what the range picks up for the rest) as a share "
				          + "of the rate of sale of all its products. Range gains = what the range gains with each of the group's products not in range, added up, as a share of their "
				          + "rate of sale; range loses = the same for its products in range, each taken out on its own. Each is an average over single changes, not what adding or removing the whole "
				          + "group would do. Balance index = that share over the Total row's. Not in range: above 1 the range is short of products like these, below 1 it is well served. "
				          + "In range: below 1 the group's ranged products duplicate each other or others, above 1 they carry demand nothing else does. A product with a high lost share "
				          + "has a high share whatever the range holds: that is loyalty, not a gap.");
				if (balance.LeftOut.Count > 0)
				{
					lines.Add($"Left out of the gains and losses: {SubsCount(balance.LeftOut.Count, "product")} whose rate of sale is an estimate or rests on under 10% of stores, or that are in no segment. They still count in Served.");
				}

				lines.Add($"{groupHeadings}\tProducts\tIn range\tRate of sale of all its products\tServed\tNot in range: range gains\tBalance index\tIn range: range loses\tBalance index\tLeft out");
				// Inserted at Count - 1, the note goes just above the header line added last.
				if (balance.Rows.Count > limit)
				{
					lines.Insert(lines.Count - 1, $"{balance.Rows.Count} groups, the {limit} with the highest rate of sale listed (raise MaxRows).");
				}

				// Only the first limit groups are printed, in the order the balance returns them.
				foreach (CoverageBalanceRow row in balance.Rows.Take(limit))
				{
					lines.Add(Row(row, false));
				}

				// The Total row follows the listed groups whether or not the limit cut any.
				lines.Add(Row(balance.Total, true));
				return string.Join("\n", lines);
			}

			// A by-segment balance of the predicted range, used by Products and Candidates for
			// each product's balance index and, in Candidates, for the overall shares.
			var next = CoverageRanging.Balance(model, doc, result, range2, null);
			if (content == "Products")
			{
				// -1 marks no substitute data when the model names no substitute set or the
				// document has no substitute list.
				int substituteIndex = string.IsNullOrEmpty(model.SubstituteSetName) || doc.Substitutes == null
					                      ? -1 : doc.Substitutes.IndexOf(model.SubstituteSetName);
				// Only products with a prediction are listed, once each. Those in range come
				// first, by incremental sales. Those out of range follow, by the baseline's
				// incremental when the range was changed and by their finite balance index
				// otherwise; products with no index get -1, which puts them last.
				List<ProductObj> products = (idsProducts ?? doc.Products.ToList()).Distinct()
				                                                                  .Where(p => result.Predicted.ContainsKey(p))
				                                                                  .OrderByDescending(p => range2.Contains(p))
				                                                                  .ThenByDescending(p => range2.Contains(p)
					                                                                                         ? result.Incremental[p]
					                                                                                         : baseline != null ? baseline.Incremental[p] : double.IsFinite(next.Index(p)) ? next.Index(p) : -1)
				                                                                  .ToList();
				// The limit trims only the rows printed; the count at the start of the line is of
				// every product that qualifies.
				lines.Add(SubsCount(products.Count, "product") + (products.Count > limit ? $", {limit} listed (raise MaxRows, or name products in ProductIDs with a Range)" : string.Empty)
					          + ": those in range first, by predicted sales, then the rest by what the range would gain. "
					          + "Predicted = a product's rate of sale and what it picks up from products not in range. "
					          + $"Incremental = for a product in range, what the range loses without it; for one not in range, what the range gains with it. Both are the demand model's. Balance index = a product's incremental sales as a share of its rate of sale, over the same share for all products not in range (or all in range) taken together. "
					          + "Not in range: above 1 the range is short of products like it, below 1 it is well served. In range: below 1 other ranged products would pick up much of it, above 1 it carries demand nothing else does. "
					          + "Rate of sale note: 'Estimate' or 'Low distribution' marks a rate of sale that is an estimate or rests on under 10% of stores; those products are left out of the "
					          + "shares the index is set against."
					          + (space != null ? " Other products' merchandising = what their lifts take from the product, and their losses give it. With space model = predicted x merchandising index + other products' merchandising." : string.Empty));
				lines.Add("ID\tName\tSegment\tIn range\tRate of sale\tLost share\tPredicted\tIncremental\tBalance index\tRate of sale note"
				          + (space != null ? "\tMerchandising index\tOther products' merchandising\tWith space model" : string.Empty));
				foreach (ProductObj product in products.Take(limit))
				{
					// Predicted is blank for products out of range. Products the space result has
					// no prediction for get three empty cells, so the columns stay aligned.
					lines.Add($"{product.ID}\t{product.Name}\t{SegmentLabel(model.Segments.FirstOrDefault(seg => seg.Covers(product))?.Name)}\t{(range2.Contains(product) ? "Yes" : "No")}"
					          + $"\t{SubsAmount(result.BaseSales[product])}"
					          + $"\t{AiProductSubstitutes(doc, model, product, ref substituteIndex)}"
					          + $"\t{(range2.Contains(product) ? SubsAmount(result.Predicted[product]) : string.Empty)}\t{SubsAmount(result.Incremental[product])}"
					          + $"\t{IndexText(next.Index(product))}\t{aiRateOfSaleNote(product)}"
					          + (space != null
						             ? space.Predicted.ContainsKey(product)
							               ? $"\t{space.Index[product].ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}\t{SubsAmount(space.FromOthers[product])}\t{SubsAmount(space.Predicted[product])}"
							               : "\t\t\t"
						             : string.Empty));
				}

				return string.Join("\n", lines);
			}

			// Candidates: the range map's two lists.
			var removals2 = CoverageRanging.Removals(model, result, range2);
			// Each list holds single-product changes against range2 and is printed in the order
			// CoverageRanging returns it.
			var additions2 = CoverageRanging.Additions(model, doc, result, range2);
			lines.Add("Each figure is for that one change made on its own. After a change the others move, so predict again (Add and Remove "
			          + "try a change without touching the document) before choosing the next."
			          + (spaceModel != null ? " The figures are the demand model's: what the space a change frees or takes is worth depends on how the planogram is then laid out." : string.Empty));
			// The two shares quoted come from the Total row of next: losses over the sales of
			// products in range, and gains over the sales of products not in range.
			lines.Add("Balance index = a product's incremental sales as a share of its rate of sale, over the same share for all products not in range (or all in range) taken together. "
			          + "Not in range: above 1 the range is short of products like it, below 1 it is well served. In range: below 1 other ranged products would pick up much of it, above 1 it carries demand nothing else does."
			          + $" The share for all products in range is {Share(next.Total.Loss, next.Total.InSales)}, and for all not in range {Share(next.Total.Gain, next.Total.OutSales)}."
			          + " Rate of sale note: 'Estimate' or 'Low distribution' marks a rate of sale that is an estimate or rests on under 10% of stores: "
			          + "question such a product before ranging on its figure. Those products are left out of the shares the index is set against.");
			lines.Add($"In range, the least lost first{(removals2.Count > limit ? $" ({limit} of {removals2.Count})" : string.Empty)}. Range loses = the fall in range sales if the product is taken out:");
			lines.Add("ID\tName\tSegment\tRate of sale\tPredicted\tRange loses\tAs share of its rate of sale\tBalance index\tRate of sale note");
			foreach (CoverageCandidate candidate in removals2.Take(limit))
			{
				lines.Add($"{candidate.Product.ID}\t{candidate.Product.Name}\t{SegmentLabel(candidate.Segment)}\t{SubsAmount(candidate.RateOfSale)}\t{SubsAmount(candidate.Predicted)}\t{SubsAmount(candidate.Change)}\t{Share(candidate.Change, candidate.RateOfSale)}\t{IndexText(next.Index(candidate.Product))}\t{aiRateOfSaleNote(candidate.Product)}");
			}

			if (removals2.Count == 0)
			{
				lines.Add("(the range is empty)");
			}

			lines.Add($"Not in range, the most gained first{(additions2.Count > limit ? $" ({limit} of {additions2.Count})" : string.Empty)}. Range gains = the rise in range sales if the product is added:");
			lines.Add("ID\tName\tSegment\tRate of sale\tRange gains\tAs share of its rate of sale\tBalance index\tRate of sale note");
			foreach (CoverageCandidate candidate in additions2.Take(limit))
			{
				lines.Add($"{candidate.Product.ID}\t{candidate.Product.Name}\t{SegmentLabel(candidate.Segment)}\t{SubsAmount(candidate.RateOfSale)}\t{SubsAmount(candidate.Change)}\t{Share(candidate.Change, candidate.RateOfSale)}\t{IndexText(next.Index(candidate.Product))}\t{aiRateOfSaleNote(candidate.Product)}");
			}

			if (additions2.Count == 0)
			{
				lines.Add("(no product outside the range has a rate of sale)");
			}

			return string.Join("\n", lines);
		}
		/// <summary>
		/// The products of the document with the given IDs (matched by byID, which ignores case), in the order given;
		/// each ID that is no product of the document goes into notProducts. No IDs give an empty list.
		/// </summary>
		private static List<ProductObj> AiRangeProducts(Dictionary<string, ProductObj> byID, List<string>? ids, List<string> notProducts)
		{
			var products = new List<ProductObj>();
			// A null ID list adds nothing and leaves notProducts as it was.
			foreach (string id in ids ?? new List<string>())
			{
				// The lookup uses the trimmed ID, but an unmatched ID is reported as given,
				// untrimmed. Null or blank IDs are reported too.
				if (!string.IsNullOrWhiteSpace(id) && byID.TryGetValue(id.Trim(), out ProductObj? product))
				{
					products.Add(product);
				}
				else
				{
					notProducts.Add(id);
				}
			}

			return products;
		}

		/// <summary>The group a product falls in for a balance by classifications: its values of the columns, joined by " / ".</summary>
		private static string AiProductClassification(DocumentObj doc, ProductObj product, List<int> columns) => string.Join(" / ", columns.Select(column => ClassValue(product, column)));

		/// <summary>A segment's name for a row, "(no segment)" where there is none.</summary>
		private static string SegmentLabel(string? name) => string.IsNullOrEmpty(name) ? "(no segment)" : name;

		/// <summary>An index with two decimals, empty where there is none.</summary>
		private static string IndexText(double? index) => index.HasValue && double.IsFinite(index.Value) ? index.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;

		/// <summary>
		/// The share of a product's demand that the substitute data set at substituteIndex (the model's) says is lost when it
		/// is not in range; empty where the model has no substitute data or the product no demand in it. An index that the
		/// document's sets don't reach is set to -1, so the later rows skip it.
		/// </summary>
		private static string AiProductSubstitutes(DocumentObj doc, CoverageDemandModel model, ProductObj product, ref int substituteIndex)
		{
			// A negative index returns at once, so after one failed lookup the later rows do no
			// work.
			if (substituteIndex < 0)
			{
				return string.Empty;
			}

			// Setting the ref parameter to -1 also changes the caller's index, so every later row
			// of the Products report skips the lookup.
			if (doc.Substitutes == null || substituteIndex >= doc.Substitutes.Count)
			{
				substituteIndex = -1;
				return string.Empty;
			}

			// A product with fewer substitute entries than the index has no node and gets an empty
			// cell.
			var node = product.Substitutes.Count > substituteIndex ? product.Substitutes[substituteIndex] : null;
			// For example, lostDemand 30 of totalDemand 120 gives SubsPercent(0.25); a total of
			// zero or less gives an empty cell rather than a division by zero.
			return node != null && node.totalDemand > 0 ? SubsPercent(node.lostDemand / node.totalDemand) : string.Empty;
		}
	}
}
