/*
 * Answers a request for the selected document's substitute data with text, most of it
 * tab-separated rows. GetSubstituteData turns the JSON arguments into a request, settles which of
 * six contents to give and which data set to read, then takes one branch: a summary of sets, the
 * codes with no product, the links of named products, or a grouping of the groupable products that
 * SubsGroupingText turns into rows. Every branch adds lines to one notes list, which is joined
 * with newlines into the reply. Invalid requests and exceptions come back as text.
 */
using System.ComponentModel;
using System.Text.Json;
using Spanner2;

namespace Spanner2
{
	public static partial class AiTools
	{
		#region GetSubstituteData

		/// <summary>
		/// Reads the document's substitute data: a summary of every data set, the codes
		/// that never matched a product when their file was imported, products' links to
		/// their substitutes and the products that list them as a substitute, or a grouping
		/// of the products, worked out from the top or the bottom or given by classifications
		/// or named groups, and how well the substitution data supports it. A proposed
		/// grouping is tested without changing the document.
		/// </summary>
		[RequiresUIThread]
		public static string GetSubstituteData(JsonElement arguments)
		{
			// Any exception ends here and becomes the reply text, so a failure reaches the model
			// as a message.
			try
			{
				// Without a selected document nothing else can be read, so this is checked before
				// the arguments are parsed.
				var doc = AiDataTransferModels.SpannerApp.SelectedDocument;
				if (doc == null)
					return "There is no open document.";

				// Property names match in any case. Arguments that are not a JSON object, or that
				// deserialize to null, fall back to the default request built on the next line.
				var request = arguments.ValueKind == JsonValueKind.Object
					? JsonSerializer.Deserialize<AiDataTransferModels.GetSubstituteDataRequest>(
						arguments,
						new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
					: null;
				request = request ?? new AiDataTransferModels.GetSubstituteDataRequest(
					"Summary", null, null, null, null, null, "Groups", 200);

				// This is checked after parsing, so a document with no sets gets this answer
				// whatever the request asked for.
				if (doc.Substitutes == null || doc.Substitutes.Count == 0)
					return "The document has no substitute data. ImportSubstituteData imports it from a file.";

				// --- What to read -----------------------------------------------

				string[] contents = ["Summary", "Unmatched", "Products", "GroupFromTop", "GroupFromBottom",
					"TestGrouping"];
				// The match is taken from the array, so mode holds its canonical spelling and the
				// exact == tests below still work when the caller writes " groupfromtop". A null
				// Content reads as Summary, and an unknown one gives no match.
				var mode = contents.FirstOrDefault(c =>
					c.Equals((request.Content ?? "Summary").Trim(), StringComparison.OrdinalIgnoreCase));
				if (mode == null)
					return $"Content '{request.Content}' is not one of: {string.Join(", ", contents)}.";
				// A value of zero or below becomes 200, and the cap is 2000: 5000 gives 2000, -3
				// gives 200.
				int maxRows = Math.Max(1, Math.Min(2000, request.MaxRows <= 0 ? 200 : request.MaxRows));
				// Explanations, headers and rows all collect here in reply order, and each return
				// joins them with newlines.
				var notes = new List<string>();

				// With more than one set and none named, the set the
				// substitution measures use, except for the summary of all sets.
				int index;
				string dataSetName;
				// This branch runs only with no name and two or more sets; with one set, the else
				// branch resolves the empty name.
				if (string.IsNullOrWhiteSpace(request.DataSetName) && doc.Substitutes.Count > 1)
				{
					// The summary with no name covers all sets, marked by -1; other contents take
					// the set the measures use, and a negative measures index becomes the first
					// set.
					index = mode == "Summary" ? -1 : Math.Max(0, doc.SubstitutionMeasuresIndex);
					dataSetName = index < 0 ? null : doc.Substitutes[index];
					if (index >= 0)
						notes.Add("No DataSetName given: using '" + dataSetName
							+ "', the set the substitution measures use. " + SubsSets(doc));
				}
				else
				{
					// SubstituteDataSet returns an error text or null, and gives the set's name
					// and index; an index below zero means the name matched no set.
					var error = SubstituteDataSet(doc, request.DataSetName, out dataSetName, out index);
					if (error != null)
						return error;
					if (index < 0)
						return "The document has no substitute data set '" + dataSetName + "'. " + SubsSets(doc);
				}

				// --- Summary ------------------------------------------------------

				if (mode == "Summary")
				{
					// The header row matches the order of the fields written for each set below.
					notes.Add(
						"Substitute data sets. Links = a product's substitutes; a link 'to a code' leads to "
						+ "a substitute that is not a product in the document. Kept rows belong to products "
						+ "that were not matched when their file was imported. Groupable = products the "
						+ "groupings can use: they have total demand, a substitute in the document, and are "
						+ "a substitute of another product.");
					notes.Add("Set\tProducts with total demand\tProducts with substitutes\tProducts without data\tGroupable\tLinks\tLinks to a code\tCodes with no product\tTotal demand\tLost demand\tTransfers\tTransfers to a code\tUnmatched products with kept rows\tKept rows");
					// A named set is summarised on its own, otherwise every set is, in order.
					var sets = index >= 0 ? new[] { index } : Enumerable.Range(0, doc.Substitutes.Count).ToArray();
					foreach (int set in sets)
					{
						var s = SubstituteImport.Summarise(doc, set);
						// Groupable products are counted with the same test
						// the groupings use.
						int groupableCount = SubstituteGrouping.GroupableProducts(
							doc.Products.Where(pr => pr.Substitutes.Count > set), set, null).Count;
						// Each percentage is computed only when its base is positive, and NaN is
						// passed otherwise. Lost demand is shown as a share of total demand, and
						// transfers to codes as a share of all transfers. Kept rows add the
						// transfer rows to the total-lost rows.
						notes.Add($"{s.Name}\t{s.ProductsWithDemand}\t{s.ProductsWithSubstitutes}\t{s.ProductsWithoutData}\t{groupableCount}\t{s.Links}\t{s.LinksToCodes}\t{s.UnlinkedCodes}\t{SubsAmount(s.TotalDemand)}\t{SubsAmount(s.LostDemand)} ({SubsPercent(s.TotalDemand > 0 ? s.LostDemand / s.TotalDemand : double.NaN)})\t{SubsAmount(s.Transferred)}\t{SubsAmount(s.TransferredToCodes)} ({SubsPercent(s.Transferred > 0 ? s.TransferredToCodes / s.Transferred : double.NaN)})\t{s.KeptProductCodes}\t{s.KeptTransferRows + s.KeptTotalLostRows}");
					}
					// With more than one set, the reply also names the set the measures use, with
					// the same clamping as above.
					if (doc.Substitutes.Count > 1)
						notes.Add("The substitution measures use '"
							+ doc.Substitutes[Math.Max(0, doc.SubstitutionMeasuresIndex)] + "'.");
					return string.Join("\n", notes);
				}

				// --- Codes that never matched -------------------------------------

				if (mode == "Unmatched")
				{
					// The rows keep the order UnmatchedCodes gives them.
					var codes = SubstituteImport.UnmatchedCodes(doc, index);
					// The reply still carries any note already added, such as the one on the
					// default set.
					if (codes.Count == 0)
						return string.Join("\n", notes.Append(
							"Substitute data set '" + dataSetName + "' holds no codes without a product."));
					// The count shown is of all codes, and the note on MaxRows appears only when
					// rows are left out.
					notes.Add($"Substitute data set '{dataSetName}': {SubsCount(codes.Count, "code", null)} with no product "
						+ $"in the document, most demand first{(codes.Count > maxRows ? $" ({maxRows} listed; raise MaxRows for more)" : string.Empty)}. "
						+ "Listed by = products that have it as a substitute, Transfers to it = the demand "
						+ "they pass to it. Kept rows = rows of the code as a product, kept from an import "
						+ "that could not match it, Transfers from it = the demand those rows pass to its "
						+ "substitutes. Match them with ImportSubstituteData (ProductMatches or "
						+ "ProductMatchFile, no FilePath). A description is only known for codes that kept rows name.");
					notes.Add("Code\tDescription\tListed by\tTransfers to it\tKept rows\tTransfers from it\tTotal demand\tLost demand");
					// The fields follow the header row above.
					foreach (var code in codes.Take(maxRows))
						notes.Add($"{code.Code}\t{code.Description}\t{code.ListedBy}\t{SubsAmount(code.TransferTo)}\t{code.KeptRows}\t{SubsAmount(code.TransferFrom)}\t{SubsAmount(code.Total)}\t{SubsAmount(code.Lost)}");
					return string.Join("\n", notes);
				}

				// --- Products -----------------------------------------------------

				if (mode == "Products")
				{
					// A request with no IDs returns here before any matching is done.
					if (request.ProductIDs == null || request.ProductIDs.Count == 0)
						return "Content 'Products' needs ProductIDs, the products whose substitutes to list.";
					// Blank IDs are dropped and the rest trimmed, then exact duplicates are
					// removed, so " A1" and "A1" are looked up once.
					var ids = request.ProductIDs.Where(id => !string.IsNullOrWhiteSpace(id))
						.Select(id => id.Trim()).Distinct().ToList();
					// Matching happens once for all IDs, giving a map from each requested code to
					// its match.
					var byCode = ProductMatching.MatchCodes(ids, doc.Products);
					// A reverse index built once for all the requested IDs: every link from a
					// product that points to a product in the document yields a pair keyed by the
					// substitute, so customers[p] lists who names p. A missing key gives an empty
					// sequence, not an exception.
					var customers = doc.Products.Where(pr => pr.Substitutes.Count > index)
						.SelectMany(pr => pr.Substitutes[index].Substitutes.Where(sv => sv.Product != null)
							.Select(sv => (product: pr, link: sv))).ToLookup(fn => fn.link.Product);
					// Only the first 25 distinct IDs are reported, and the note says so when more
					// were asked for.
					notes.Add($"Substitute data set '{dataSetName}'{(ids.Count > 25 ? $" (the first {25} of {ids.Count} products asked for)" : string.Empty)}. Share = of the product's total demand.");
					foreach (string code in ids.Take(25))
					{
						ProductMatching.ProductMatch match;
						// A code with no match gets one line, and the loop moves on to the next
						// ID.
						if (!byCode.TryGetValue(code, out match))
						{
							notes.Add(code + ": not a product in the document.");
							continue;
						}
						var product = match.Product;
						// A product with no entry for this set has no node.
						var node = product.Substitutes.Count > index ? product.Substitutes[index] : null;
						// Since && binds tighter than ||, a product has no data when it has no
						// node, or when it has no total demand, no substitutes and nobody lists it
						// as one.
						if (node == null || node.totalDemand <= 0 && node.Substitutes.Count == 0 && !customers[product].Any())
						{
							notes.Add(product.ID + " " + product.Name + ": no substitute data.");
							continue;
						}
						// The sum covers all outgoing links, including those to codes, though only
						// the largest are listed.
						double transferred = node.Substitutes.Sum(sv => sv.TransferredDemand);
						// Shares are shown only when total demand is positive, which avoids
						// dividing by zero.
						notes.Add($"{product.ID} {product.Name}: total demand {SubsAmount(node.totalDemand)}, lost demand {SubsAmount(node.lostDemand)}{(node.totalDemand > 0 ? " (" + SubsPercent(node.lostDemand / node.totalDemand) + ")" : string.Empty)}, "
							+ $"transfers {SubsAmount(transferred)}{(node.totalDemand > 0 ? " (" + SubsPercent(transferred / node.totalDemand) + ")" : string.Empty)} to {SubsCount(node.Substitutes.Count, "substitute", null)}"
							+ $"{(node.Substitutes.Count > ClashListLimit ? $", the largest {ClashListLimit} listed" : string.Empty)}.");
						if (node.Substitutes.Count > 0)
						{
							notes.Add("  Substitute ID\tName\tTransfers\tShare");
							// Links are listed largest transfer first. A link with no Product
							// leads to a code, and its share is left blank when total demand is
							// zero.
							foreach (var link in node.Substitutes.OrderByDescending(sv => sv.TransferredDemand).Take(ClashListLimit))
								notes.Add($"  {link.ID}\t{(link.Product == null ? "(not in the document)" : link.Product.Name)}\t{SubsAmount(link.TransferredDemand)}\t{(node.totalDemand > 0 ? SubsPercent(link.TransferredDemand / node.totalDemand) : string.Empty)}");
						}
						// Products that pass demand to this one are listed largest first; the
						// total covers all of them, the list only the top 10.
						var inbound = customers[product].OrderByDescending(fn => fn.link.TransferredDemand).ToList();
						if (inbound.Count > 0)
						{
							notes.Add($"  A substitute of {SubsCount(inbound.Count, "product", null)}, receiving {SubsAmount(inbound.Sum(fn => fn.link.TransferredDemand))}{(inbound.Count > 10 ? "; the largest 10" : string.Empty)}:");
							notes.Add("  Product ID\tName\tTransfers to this product");
							foreach (var fn in inbound.Take(10))
								notes.Add($"  {fn.product.ID}\t{fn.product.Name}\t{SubsAmount(fn.link.TransferredDemand)}");
						}
					}
					return string.Join("\n", notes);
				}

				// --- Groupings ----------------------------------------------------

				var groupable = SubstituteGrouping.GroupableProducts(
					doc.Products.Where(pr => pr.Substitutes.Count > index), index, null);
				// One groupable set serves all three grouping contents; below two products no
				// grouping is possible.
				if (groupable.Count < 2)
					return string.Join("\n", notes.Append(
						$"Substitute data set '{dataSetName}' has {SubsCount(groupable.Count, "product", null)} that can be grouped; a grouping needs at least two. A product can be grouped when it has total demand, a substitute that is a product in the document, and is itself a substitute of another product. Content 'Summary' shows what the set holds."));

				// Detail 'Products' asks for product names alongside the groups.
				bool showProductNames = string.Equals(request.Detail?.Trim(), "Products", StringComparison.OrdinalIgnoreCase);

				// Classifications to show with a worked-out grouping; naming
				// any of them lists the products too.
				var hierarchyColumns = new List<int>();
				// For worked-out groupings, Classifications only add columns to the output; in
				// TestGrouping they define the groups and are read further down.
				if (mode != "TestGrouping" && request.Classifications != null)
				{
					foreach (string heading in request.Classifications.Where(h => !string.IsNullOrWhiteSpace(h)))
					{
						// An exact heading match wins, and only when there is none is a match
						// sought in any case.
						int column = doc.ClassificationHeadings.IndexOf(heading.Trim());
						if (column < 0)
							column = doc.ClassificationHeadings.ToList().FindIndex(
								h => h.Equals(heading.Trim(), StringComparison.OrdinalIgnoreCase));
						if (column < 0)
							return $"'{heading}' is not a classification of the document. Its classifications: {string.Join(", ", doc.ClassificationHeadings)}.";
						// A heading named twice is shown once here, whereas TestGrouping rejects
						// it.
						if (!hierarchyColumns.Contains(column))
							hierarchyColumns.Add(column);
					}
					// Classification columns are shown per product, so naming any of them also
					// lists the products.
					if (hierarchyColumns.Count > 0)
						showProductNames = true;
				}

				// The grouping to work out.
				SubstituteGrouping.Grouping grouping;
				if (mode == "GroupFromTop")
				{
					// A null Threshold, or one outside [0, 1), falls back to 0.5: 0.3 stays 0.3,
					// while 1 or -0.2 gives 0.5.
					double threshold = request.Threshold is >= 0 and < 1 ? request.Threshold.Value : 0.5;
					grouping = SubstituteGrouping.GroupFromTop(groupable, index, threshold);
					notes.Add($"Substitute data set '{dataSetName}', grouped from the top: all the products start as one group, which is split wherever a split reaches a quality of {SubsPercent(threshold)} (Threshold), then each part likewise. The levels are bands of split strength: the top level shows only the strongest divides.");
				}
				else if (mode == "GroupFromBottom")
				{
					// More than 400 groupable products is refused before any work is done, and the
					// reply points to the quicker contents.
					if (groupable.Count > 400)
						return string.Join("\n", notes.Append(
							$"Substitute data set '{dataSetName}' has {groupable.Count} products that can be grouped, and grouping from the bottom is only worked out here for up to {400} (it takes minutes beyond that, with Spanner waiting). Use Content 'GroupFromTop', which is quick for any number, or test a grouping of your own with 'TestGrouping'. The user can still group from the bottom in Spanner's Substitution Data Manager."));
					// The same range check applies, but the default here is 0.1.
					double threshold = request.Threshold is >= 0 and < 1 ? request.Threshold.Value : 0.1;
					grouping = SubstituteGrouping.GroupFromBottom(groupable, index, threshold, null);
					notes.Add($"Substitute data set '{dataSetName}', grouped from the bottom: each product is joined to its closest substitute, then groups are merged level by level as the bar for merging (Threshold {SubsPercent(threshold)}, of the demand two groups share) is lowered.");
				}
				else
				{
					// Equal flags catch both being given and neither being given.
					bool byClassifications = request.Classifications != null && request.Classifications.Count > 0;
					bool byGroups = request.Groups != null && request.Groups.Count > 0;
					if (byClassifications == byGroups)
						return "Content 'TestGrouping' needs either Classifications (the headings to group by, the top level first) or Groups (named lists of product IDs), not both.";
					// The grouping is built by hand: GroupNames holds one list of names per level,
					// and Products and Indices are parallel lists, with Indices[i][level] being
					// the group of Products[i] at that level.
					grouping = new SubstituteGrouping.Grouping();
					if (byClassifications)
					{
						var columns = new List<int>();
						foreach (string heading in request.Classifications)
						{
							// A null heading becomes empty, which matches no heading and returns
							// the error below.
							string wanted = heading?.Trim() ?? string.Empty;
							int column = doc.ClassificationHeadings.IndexOf(wanted);
							if (column < 0)
								column = doc.ClassificationHeadings.ToList().FindIndex(
									h => h.Equals(wanted, StringComparison.OrdinalIgnoreCase));
							if (column < 0)
								return "Classifications: the document has no classification '" + heading + "'. DocumentContext lists them.";
							if (columns.Contains(column))
								return "Classifications: '" + heading + "' is listed twice.";
							columns.Add(column);
						}
						// Level 0 joins every column and is the finest; each higher level drops
						// the last column. With columns Dept then Class, a product's keys are
						// "Food / Dairy" then "Food".
						int levels = columns.Count;
						var ordered = groupable
							.Select(product => new
							{
								product,
								// The group of each level, from the smallest up.
								keys = Enumerable.Range(0, levels)
									.Select(level => string.Join(" / ",
										columns.Take(levels - level).Select(column => ClassValue(product, column))))
									.ToList()
							})
							.OrderBy(fn => fn.keys[0], StringComparer.OrdinalIgnoreCase)
							.ToList();
						// Each level has its own map from key to group number, and the keys are
						// compared exactly.
						var groupIndex = Enumerable.Range(0, levels)
							.Select(level => new Dictionary<string, int>()).ToList();
						for (int level = 0; level < levels; level++)
							grouping.GroupNames.Add(new List<string>());
						foreach (var fn in ordered)
						{
							// The chain holds the product's group at each level, finest first,
							// matching the layout of Indices.
							var chain = new List<int>();
							for (int level = 0; level < levels; level++)
							{
								int g;
								if (!groupIndex[level].TryGetValue(fn.keys[level], out g))
								{
									// A new key takes the next number, the current count of names,
									// so GroupNames[level][g] is always the key of group g.
									groupIndex[level][fn.keys[level]] = g = grouping.GroupNames[level].Count;
									grouping.GroupNames[level].Add(fn.keys[level]);
								}
								chain.Add(g);
							}
							// Products and Indices grow together, which keeps them aligned.
							grouping.Products.Add(fn.product);
							grouping.Indices.Add(chain);
						}
						notes.Add($"Substitute data set '{dataSetName}', the {SubsCount(groupable.Count, "groupable product", null)} grouped by {string.Join(", then ", columns.Select(column => doc.ClassificationHeadings[column]))}, tested against how demand transfers between them. A division with a high split quality is one the substitution data supports.");
					}
					else
					{
						// Products outside the groupable set are reported rather than placed.
						var known = groupable.ToHashSet();
						// The IDs of all groups are matched in one call.
						var match = ProductMatching.MatchCodes(request.Groups
							.Where(g => g?.ProductIDs != null)
							.SelectMany(g => g.ProductIDs)
							.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()), doc.Products);
						// This set tracks products already placed, so a product named in two
						// groups stays in the first.
						var placed = new HashSet<ProductObj>();
						var notFound = new List<string>();
						var notGroupable = new List<string>();
						var repeated = new List<string>();
						// Named groups make a single level.
						grouping.GroupNames.Add(new List<string>());
						foreach (var g in request.Groups)
						{
							if (g?.ProductIDs == null)
								continue;
							// A group gets a number and a name only when it places a product, so
							// numbers stay in step with name positions. If the first group places
							// nothing and the second is unnamed, the second becomes group 0 and is
							// called "Group 1".
							int group = grouping.GroupNames[0].Count;
							bool any = false;
							// Duplicates within one group are removed first, so only repeats
							// across groups count as repeated.
							foreach (string id in g.ProductIDs.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.Trim()).Distinct())
							{
								ProductMatching.ProductMatch pm;
								// Each ID falls into exactly one outcome: not found, not
								// groupable, already placed, or placed.
								if (!match.TryGetValue(id, out pm))
									notFound.Add(id);
								else if (!known.Contains(pm.Product))
									notGroupable.Add(id);
								else if (!placed.Add(pm.Product))
									repeated.Add(id);
								else
								{
									grouping.Products.Add(pm.Product);
									grouping.Indices.Add(new List<int> { group });
									any = true;
								}
							}
							if (any)
								grouping.GroupNames[0].Add(string.IsNullOrWhiteSpace(g.Name) ? $"Group {group + 1}" : g.Name.Trim());
						}
						// Both conditions are needed: two products in one group, or one product in
						// two groups, leave nothing to test.
						if (grouping.Products.Count < 2 || grouping.GroupNames[0].Count < 2)
							return string.Join("\n", notes.Append(
								$"Groups: fewer than two groups hold products that can be grouped ({SubsCount(grouping.Products.Count, "product", null)} placed in {SubsCount(grouping.GroupNames[0].Count, "group", null)}), so there is nothing to test."
								+ (notFound.Count > 0 ? " Not products in the document: " + string.Join(", ", notFound.Take(20)) + "." : string.Empty)
								+ (notGroupable.Count > 0 ? " Without the substitute data a grouping needs: " + string.Join(", ", notGroupable.Take(20)) + "." : string.Empty)));
						// The count of groupable products in no group tells how much of the data
						// the test leaves out.
						notes.Add(
							$"Substitute data set '{dataSetName}', {SubsCount(grouping.Products.Count, "product", null)} in the "
							+ $"{grouping.GroupNames[0].Count} groups given, tested against how demand transfers between them. "
							+ $"{groupable.Count - grouping.Products.Count} other groupable products are in no group and are left out."
							+ (notFound.Count > 0 ? " Not products in the document: " + string.Join(", ", notFound.Take(20)) + (notFound.Count > 20 ? ", ..." : string.Empty) + "." : string.Empty)
							+ (notGroupable.Count > 0 ? " Left out, without the substitute data a grouping needs: " + string.Join(", ", notGroupable.Take(20)) + (notGroupable.Count > 20 ? ", ..." : string.Empty) + "." : string.Empty)
							+ (repeated.Count > 0 ? " In more than one group, kept in the first: " + string.Join(", ", repeated.Take(20)) + (repeated.Count > 20 ? ", ..." : string.Empty) + "." : string.Empty));
					}
				}
				// This last guard covers whichever grouping was built above before it is turned
				// into rows.
				if (grouping.Products.Count < 2)
					return string.Join("\n", notes.Append("The grouping holds fewer than two products."));

				// SubsGroupingText turns the grouping into rows, honouring the product names, the
				// row limit and the classification columns chosen above.
				notes.AddRange(SubsGroupingText(doc, index, grouping,
					showProductNames, maxRows, hierarchyColumns));
				return string.Join("\n", notes);
			}
			catch (Exception ex)
			{
				// The model reads the tool's result as the question's answer.
				return "Error: " + ex.Message;
			}
		}

		#endregion
	}
}
