/*
 * Adds outlet-group entries to each imported data sheet of the selected document that has the
 * needed headers and indices, and fills them from the values of each group's member outlets. It
 * finds the header level whose dimension is "Outlets" on the axis chosen by outletRowCol and maps
 * group names from importHeaders to outlet indices. It then appends new index triples (plus, when
 * outlets are on rows, one row per triple and product) and records in poins which source positions
 * feed each new position. CustomCommands then run in three passes per sheet: "Aggregation Measure"
 * and "Aggregate" steps, then "Aggregate Calculation" steps, then the per-key reduction of
 * aggregation measures and the "Aggregated" steps. The fields lhs, rhs, rslt, vars and
 * aggregationMeasures are shared by these steps and keep their contents from one sheet to the next
 * and between calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Spanner2
{
	public partial class SalesDataInterfaceObj : INotifyPropertyChanged
	{
		/// <summary>
		/// Works in place: the sheets' columnIndices, rowIndices, rowProducts and Rows grow or
		/// change. Nothing happens when no document is selected or no header level is tagged
		/// "Outlets".
		/// </summary>
		public void AggregateOutlets()
		{
			if (MainWindow.SharedApp.SelectedDocument != null)
			{
				DocumentObj doc = MainWindow.SharedApp.SelectedDocument;

				int indx = -1;

				// With outletRowCol 0 the Outlets level is sought among column headers, and any
				// other value uses row headers; the same 0/other split decides which axis gains
				// new entries below.
				if (outletRowCol == 0)
				{
					if (dataSheets.Any(x => x != null && x.columnHeaders != null && x.columnHeaders.Count > 0))
					{
						// maxCount is the longest header list over the sheets that have column
						// headers, with null lists counted as 0, so every level used by any sheet
						// is tried.
						int maxCount = dataSheets.Where(x => x != null && x.columnHeaders != null && x.columnHeaders.Count > 0).Max(x => x.columnHeaders.Max(y => y == null ? 0 : y.Count));
						// The header level is found by mapping each position 0..maxCount-1 to the
						// dimensions heading it and taking the first one that yields "Outlets"; indx stays -1
						// when none does, and then nothing is aggregated.
						indx = Enumerable.Range(0, maxCount).Select(x => ColumnDimensions(x)).ToList().IndexOf("Outlets");
					}
				}
				else
				{
					if (dataSheets.Any(x => x != null && x.rowHeaders != null && x.rowHeaders.Count > 0))
					{
						int maxCount = dataSheets.Where(x => x != null && x.rowHeaders != null && x.rowHeaders.Count > 0).Max(x => x.rowHeaders.Max(y => y == null ? 0 : y.Count));
						// Same search over row header levels, using RowDimensions to name each
						// level.
						indx = Enumerable.Range(0, maxCount).Select(x => RowDimensions(x)).ToList().IndexOf("Outlets");
					}
				}

				if (indx > -1)
				{
					// ls is a starting offset for the loops below: it begins at productIDIndex
					// (columns case) or 0 (rows case) and is pushed past measureIndex and the
					// larger time index when those dimensions sit on the tested axis. Example:
					// productIDIndex 1, measureRowCol 1 with measureIndex 2, and timeRowCol 1 with
					// time indices 0 and 3 give ls 3, then 4.
					int ls = 0;

					if (outletRowCol == 0)
					{
						ls = productIDIndex;

						if (measureRowCol == 1 && measureIndex >= ls)
						{
							ls = measureIndex + 1;
						}
						if (timeRowCol == 1 && Math.Max(timeIndex, timeIndex2) >= ls)
						{
							ls = Math.Max(timeIndex, timeIndex2) + 1;
						}
					}
					else
					{
						if (measureRowCol == 0 && measureIndex >= ls)
						{
							ls = measureIndex + 1;
						}
						if (timeRowCol == 0 && Math.Max(timeIndex, timeIndex2) >= ls)
						{
							ls = Math.Max(timeIndex, timeIndex2) + 1;
						}
					}

					// Imported headers that name a dimension and have at least one match are
					// treated as outlet-group names; their member lists come from outletGroups
					// further down.
					List<string> iOuts = importHeaders.Where(x => !string.IsNullOrEmpty(x.excelColumnHeader) && !string.IsNullOrEmpty(x.dimension) && x.matches != null && x.matches.Count > 0).Select(x => x.excelColumnHeader).ToList();
					List<int> gIs = new List<int>();
					List<Tuple<string, int>> importedOutletAndIndex = new List<Tuple<string, int>>();

					// Loops over a copy so that unresolved names can be removed from iOuts
					// mid-loop. A name found in doc.Outlets keeps its position there, and one
					// found only in addedOutlets is numbered after all document outlets: for
					// example, 4 document outlets and addedOutlets ["G"] give G the index 4.
					foreach (string iOut in iOuts.ToList())
					{
						if (doc.Outlets.Contains(iOut))
						{
							int indx2 = doc.Outlets.IndexOf(iOut);
							gIs.Add(indx2);
							importedOutletAndIndex.Add(new Tuple<string, int>(iOut, indx2));
						}
						else if (addedOutlets.Contains(iOut))
						{
							int indx2 = addedOutlets.IndexOf(iOut) + doc.Outlets.Count;
							gIs.Add(indx2);
							importedOutletAndIndex.Add(new Tuple<string, int>(iOut, indx2));
						}
						else
						{
							// Dropping unresolved names keeps iOuts in step with
							// importedOutletAndIndex, so the First lookup in matchedOutletGroups
							// finds each remaining name.
							iOuts.Remove(iOut);
						}
					}

					// Only sheets with row and column index lists, row headers and a non-empty
					// column header list are processed; other sheets are left as they are.
					foreach (var ds in dataSheets.Where(x => x != null && x.columnIndices != null && x.rowIndices != null && x.rowHeaders != null && x.rowHeaders.Count > 0 &&
					x.columnHeaders != null && x.columnHeaders.Count > 0 && x.columnHeaders.Max(y => y == null ? 0 : y.Count) > 0))
					{
						List<string> pIDs = new List<string>();

						List<List<int>> cis = new List<List<int>>();

						if (outletRowCol == 0)
						{
							// Index lists are deduplicated by value through their comma-joined
							// text, then each distinct triple is repeated once per group index
							// with its middle entry replaced. Example: [1,0,2] and [3,0,2] with
							// gIs [4,5] give [1,4,2], [1,5,2], [3,4,2], [3,5,2]. Each index list
							// needs at least three entries.
							cis = ds
								.columnIndices.Select(x => string.Join(",", x))
								.Distinct().Select(x => x.Split(",").Select(int.Parse).ToList()).ToList()
								.SelectMany(x => gIs.Select(y => new List<int>() { x[0], y, x[2] })).ToList();
							// With measures on columns, triples whose first entry is negative are
							// dropped; with time on columns, triples whose third entry is negative
							// are dropped.
							foreach (var cI in cis.ToList())
							{
								if (measureRowCol == 0 && cI[0] < 0)
								{
									cis.Remove(cI);
								}
								else if (timeRowCol == 0 && cI[2] < 0)
								{
									cis.Remove(cI);
								}
							}
							// New column triples go after the existing ones, so the positions of
							// the original columns stay valid for the lookups below.
							ds.columnIndices.AddRange(cis);
						}
						else
						{
							// Same expansion for row triples; here measure and time count as on
							// rows for any positive measureRowCol or timeRowCol.
							cis = ds
								.rowIndices.Select(x => string.Join(",", x))
								.Distinct().Select(x => x.Split(",").Select(int.Parse).ToList()).ToList()
								.SelectMany(x => gIs.Select(y => new List<int>() { x[0], y, x[2] })).ToList();
							foreach (var cI in cis.ToList())
							{
								if (measureRowCol > 0 && cI[0] < 0)
								{
									cis.Remove(cI);
								}
								else if (timeRowCol > 0 && cI[2] < 0)
								{
									cis.Remove(cI);
								}
							}
							// Product IDs from row ls onward, deduplicated, are the products that
							// each new row triple is repeated for.
							for (int rI = ls; rI < ds.rowProducts.Count; rI++)
							{
								pIDs.Add(ds.rowProducts[rI]);
							}
							pIDs = pIDs.Distinct().ToList();
							// Each new triple is paired with each product (triples outer, products
							// inner), and rowIndices and rowProducts grow together so they stay
							// aligned by position. For example, 2 triples and 3 products add 6
							// rows.
							cis.SelectMany(x => pIDs.Select(y => new Tuple<List<int>, string>(x, y))).ToList().ForEach(x =>
							{
								ds.rowIndices.Add(x.Item1);
								ds.rowProducts.Add(x.Item2);
							});
						}

						// outgs holds each new triple once, so a repeated combination in cis is
						// looked up only once.
						List<List<int>> outgs = cis.Select(x => string.Join(",", x)).Distinct().Select(x => x.Split(",").Select(int.Parse).ToList()).ToList();

						// Each entry links sources to one new position: Item1 holds the member
						// positions to combine, Item2 the new column or row, Item3 the first
						// triple entry, Item4 the group index, Item5 the third triple entry and
						// Item6 the product (empty when outlets are on columns).
						List<Tuple<List<int>, int, int, int, int, string>> poins = new List<Tuple<List<int>, int, int, int, int, string>>();

						// Pairs each resolved group name with its index and its member outlet
						// names; groups with a null member list or an unresolved name are skipped.
						var matchedOutletGroups = outletGroups.Where(x => x != null && x.Item2 != null && iOuts.Contains(x.Item1))
							.Select(y => new { OL = y, Name = y.Item1 })
							.Select(x => new Tuple<string, int, List<string>>(x.Name, importedOutletAndIndex.First(y => y.Item1 == x.Name).Item2, x.OL.Item2)).ToList();

						List<Tuple<int, string, string>> pri = new List<Tuple<int, string, string>>();

						if (outletRowCol == 0)
						{
							// pri lists each position covered by the header list at the Outlets
							// level, with its "first|third" index text and its header there;
							// columns appended above are beyond that list.
							for (int c = 0; c < ds.columnHeaders[indx].Count; c++)
							{
								pri.Add(new Tuple<int, string, string>(c, ds.columnIndices[c][0] + "|" + ds.columnIndices[c][2], ds.columnHeaders[indx][c]));
							}

							foreach (var mog in matchedOutletGroups)
								foreach (var outg in outgs)
								{
									// Finds the appended column whose triple is this combination
									// with the group index in the middle; IndexOf on the returned
									// list object then gives its position.
									List<int> mI = ds.columnIndices.FirstOrDefault(y => y.Count > 2 && y[0] == outg[0] && y[1] == mog.Item2 && y[2] == outg[2]);
									if (mI != null)
									{
										int indx2 = ds.columnIndices.IndexOf(mI);

										// A member matches a source column when the member name,
										// the first entry and the third entry all agree. For
										// example, member "A" with outg [1,4,2] matches columns
										// headed "A" whose key text is "1|2". A group with no
										// matching column still gets an entry with an empty source
										// list.
										List<int> pris = mog.Item3
											.GroupJoin(pri, x => x + "|" + outg[0] + "|" + outg[2], y => y.Item3 + "|" + y.Item2, (n, ps) => new { N = n, P = ps.ToList() })
											.Where(x => x.P.Count > 0)
											.SelectMany(x => x.P)
											.Select(x => x.Item1).ToList();
										poins.Add(new Tuple<List<int>, int, int, int, int, string>(pris, indx2, outg[0], mog.Item2, outg[2], String.Empty));
									}
								}
						}
						else
						{
							// For rows, the key also carries the product, so members are matched
							// only within the same product.
							for (int r = 0; r < ds.rowHeaders.Count; r++)
							{
								pri.Add(new Tuple<int, string, string>(r, ds.rowIndices[r][0] + "|" + ds.rowIndices[r][2] + "|" + ds.rowProducts[r], ds.rowHeaders[r][indx]));
							}

							var bris = new List<Tuple<int, string, string, int>>();
							// bris describes the rows past rowHeaders.Count, which are the rows
							// appended above, with their "first|third" text, their product and
							// their group index.
							for (int r = ds.rowHeaders.Count; r < ds.rowIndices.Count; r++)
							{
								bris.Add(new Tuple<int, string, string, int>(r, ds.rowIndices[r][0] + "|" + ds.rowIndices[r][2], ds.rowProducts[r], ds.rowIndices[r][1]));
							}

							foreach (var mog in matchedOutletGroups)
							{
								// Member rows are grouped by "first|third|product", and each group
								// is joined to the appended row of this outlet group that has the
								// same text and product, giving one entry per target row.
								foreach (var b in mog.Item3
									.Join(pri, x => x, y => y.Item3, (x, y) => y)
									.GroupBy(x => x.Item2)
									.Select(x => new { Key = x.Key, Group = mog.Item2, itms = x.ToList() })
									.ToList()
									.Join(bris.Where(x => x.Item4 == mog.Item2), x => x.Key, y => y.Item2 + "|" + y.Item3, (g, pr) => new { G = g, P = pr }))
								{
									// The "first|third" text is parsed back into the two integers
									// stored in the entry.
									var pris = b.P.Item2.Split("|").Select(x => Convert.ToInt32(x)).ToList();
									poins.Add(new Tuple<List<int>, int, int, int, int, string>(b.G.itms.Select(x => x.Item1).ToList(), b.P.Item1, pris[0], mog.Item2, pris[1], b.P.Item3));
								}
							}
						}

						// First pass: "Aggregation Measure" registers named result holders and
						// "Aggregate" writes combined values into the new cells; other command
						// kinds pass through here untouched.
						foreach (StringStringStringObj custCmd in CustomCommands)
						{
							switch (custCmd.String1)
							{
								case "Aggregation Measure":
									if (!String.IsNullOrEmpty(custCmd.String2))
									{
										// The holder list is created on first use. An existing
										// entry's Item2 is emptied, which happens again for each
										// processed sheet, while Item3 is only rebuilt in the
										// reduction further down.
										if (aggregationMeasures == null)
										{
											aggregationMeasures = new List<Tuple<string, List<Tuple<string, int, int, double>>, List<Tuple<string, int, int, double>>>>();
										}
										if (aggregationMeasures.Any(x => x.Item1 == custCmd.String2))
										{
											aggregationMeasures.First(x => x.Item1 == custCmd.String2).Item2.Clear();
										}
										else
										{
											aggregationMeasures.Add(new Tuple<string, List<Tuple<string, int, int, double>>, List<Tuple<string, int, int, double>>>(custCmd.String2, new List<Tuple<string, int, int, double>>(), new List<Tuple<string, int, int, double>>()));
										}
									}
									break;

								case "Aggregate":
									// String2 names a document measure and String3 the method; an
									// unknown measure name skips the command.
									if (!String.IsNullOrEmpty(custCmd.String2) && !String.IsNullOrEmpty(custCmd.String3) && doc.Measures.Any(x => x != null && x.name != null && x.name == custCmd.String2))
									{
										// Each entry lists source cells as (column, row) pairs,
										// followed by the target column and the target row.
										List<Tuple<List<Tuple<int, int>>, int, int>> cmis = new List<Tuple<List<Tuple<int, int>>, int, int>>();
										int mIndx = doc.Measures.IndexOf(doc.Measures.First(x => x.name == custCmd.String2));

										if (outletRowCol == 0)
										{
											// With outlets on columns, the target column comes
											// from the poin, and each row whose first index entry
											// is the measure becomes a target row.
											if (measureRowCol == 1)
											{
												foreach (Tuple<List<int>, int, int, int, int, string> poin in poins)
												{
													for (int rI = 0; rI < ds.rowIndices.Count; rI++)
													{
														if (ds.rowIndices[rI][0] == mIndx)
														{
															cmis.Add(new Tuple<List<Tuple<int, int>>, int, int>(poin.Item1.Select(x => new Tuple<int, int>(x, rI)).ToList(), poin.Item2, rI));
														}
													}
												}
											}
											else
											{
												// With measures on columns, only poins for this
												// measure are used, and each row index from ls
												// onward is a target.
												foreach (Tuple<List<int>, int, int, int, int, string> poin in poins.Where(x => x.Item3 == mIndx))
												{
													for (int rI = ls; rI < ds.rowIndices.Count; rI++)
													{
														cmis.Add(new Tuple<List<Tuple<int, int>>, int, int>(poin.Item1.Select(x => new Tuple<int, int>(x, rI)).ToList(), poin.Item2, rI));
													}
												}
											}
										}
										else
										{
											if (measureRowCol == 1)
											{
												// ls is raised on the shared local, so the higher
												// value also applies to later commands and to indxs
												// below.
												if (measureIndex >= ls)
												{
													ls = measureIndex + 1;
												}
												foreach (Tuple<List<int>, int, int, int, int, string> poin in poins.Where(x => x.Item3 == mIndx).ToList())
												{
													for (int cI = ls; cI < ds.columnIndices.Count; cI++)
													{
														cmis.Add(new Tuple<List<Tuple<int, int>>, int, int>(poin.Item1.Select(y => new Tuple<int, int>(cI, y)).ToList(), cI, poin.Item2));
													}
												}
											}
											else if (ds.columnIndices.Any(x => x.Count > 0 && x[0] == mIndx))
											{
												// mCols are the positions of columns whose first
												// index entry is the measure; with outlets on rows,
												// each of these columns gets a value in each target
												// row.
												List<int> mCols = ds.columnIndices.Where(x => x.Count > 0 && x[0] == mIndx).ToList().Select(x => ds.columnIndices.IndexOf(x)).ToList();
												foreach (Tuple<List<int>, int, int, int, int, string> poin in poins)
												{
													foreach (int cI in mCols)
													{
														cmis.Add(new Tuple<List<Tuple<int, int>>, int, int>(poin.Item1.Select(y => new Tuple<int, int>(cI, y)).ToList(), cI, poin.Item2));
													}
												}
											}
										}

										foreach (Tuple<List<Tuple<int, int>>, int, int> cm in cmis)
										{
											double val = 0;
											int vC = 0;

											foreach (Tuple<int, int> vt in cm.Item1)
											{
												// Cells outside Rows, or whose text does not parse
												// as a number under the invariant culture, are
												// skipped and not counted.
												if (ds.Rows.Count > vt.Item2 && ds.Rows[vt.Item2].Count > vt.Item1 && double.TryParse(ds.Rows[vt.Item2][vt.Item1].ValueString, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out double v))
												{
													// Example for values 2, -1 and 5: Average gives 6/3
													// = 2, Average>0 gives 7/2 = 3.5, Count gives 3,
													// Count>0 gives 2, Sum>0 gives 7, and any other
													// method text sums to 6. Only the Average kinds
													// divide, since the others set vC to 1.
													switch (custCmd.String3)
													{
														case "Average":
															val += v;
															vC += 1;
															break;
														case "Average>0":
															if (v > 0)
															{
																val += v;
																vC += 1;
																break;
															}
															break;
														case "Count":
															val += 1;
															vC = 1;
															break;
														case "Count>0":
															if (v > 0)
															{
																val += 1;
																vC = 1;
															}
															break;
														case "Sum>0":
															if (v > 0)
															{
																val += v;
																vC = 1;
															}
															break;
														default:
															val += v;
															vC = 1;
															break;
													}
												}
											}

											// When no value qualified, the target cell is left as
											// it was rather than set to zero.
											if (vC > 0)
											{
												// Rows and cells are added as needed so that the
												// target exists; new cells get one-based row and
												// column numbers.
												while (cm.Item3 >= ds.Rows.Count)
												{
													ds.Rows.Add(new List<ImportCellObj>());
												}
												while (cm.Item2 >= ds.Rows[cm.Item3].Count)
												{
													ds.Rows[cm.Item3].Add(new ImportCellObj(cm.Item3 + 1, ds.Rows[cm.Item3].Count + 1));
												}
												// The result is stored as invariant-culture text,
												// the same form the parsing above reads.
												ds.Rows[cm.Item3][cm.Item2].ValueString = (val / vC).ToString(CultureInfo.InvariantCulture);
											}
										}
									}
									break;

								default:
									break;
							}
						}

						// Second pass: "Aggregate Calculation" steps build keyed value lists in
						// lhs, rhs and rslt and move them between vars slots and aggregation
						// measures.
						List<StringStringStringObj> aggregateCalculationCommands = CustomCommands.Where(x => x != null && x.String1 != null && x.String1.StartsWith("Aggregate Calculation")).ToList();

						List<int> indxs;

						// indxs are the positions these steps scan: rows from ls to the last row
						// when outlets are on columns, otherwise columns from ls up to the longest
						// column header list. In both cases ls is first pushed past outletIndex.
						if (outletRowCol == 0)
						{
							if (outletRowCol == 0 && outletIndex >= ls)
							{
								ls = outletIndex + 1;
							}
							// Math.Max keeps the count at zero instead of negative when ls is past
							// the end, since Enumerable.Range rejects a negative count.
							indxs = Enumerable.Range(ls, Math.Max(0, ds.Rows.Count - ls)).ToList();
						}
						else
						{
							if (outletRowCol == 1 && outletIndex >= ls)
							{
								ls = outletIndex + 1;
							}
							var oi = ds.columnHeaders.Max(x => x.Count);
							indxs = Enumerable.Range(ls, Math.Max(0, oi - ls)).ToList();
						}

						foreach (var aggregateCalculation in aggregateCalculationCommands)
						{
							switch (aggregateCalculation.String1)
							{
								case "Aggregate Calculation Get":
									if (!String.IsNullOrEmpty(aggregateCalculation.String2) && doc.Measures.Any(x => x != null && x.name != null && x.name == aggregateCalculation.String2))
									{
										List<Tuple<string, double>> target;
										// An empty String3 or LHS/lhs picks lhs, RHS/rhs picks
										// rhs, and any other text picks rslt. A fresh list is
										// created, so a list stored earlier in vars is not
										// altered.
										if (String.IsNullOrEmpty(aggregateCalculation.String3) || aggregateCalculation.String3 == "LHS" || (aggregateCalculation.String3) == "lhs")
										{
											lhs = new List<Tuple<string, double>>();
											target = lhs;
										}
										else if (aggregateCalculation.String3 == "RHS" || aggregateCalculation.String3 == "rhs")
										{
											rhs = new List<Tuple<string, double>>();
											target = rhs;
										}
										else
										{
											rslt = new List<Tuple<string, double>>();
											target = rslt;
										}
										int mI = doc.Measures.IndexOf(doc.Measures.First(x => x.name == aggregateCalculation.String2));
										// Each entry is (column, row, group index), built from
										// poins and indxs in the same four layouts as "Aggregate".
										List<Tuple<int, int, int>> vs = new List<Tuple<int, int, int>>();

										if (outletRowCol == 0)
										{
											if (measureRowCol == 1)
											{
												foreach (var poin in poins)
												{
													int ou = poin.Item4;
													foreach (int n in indxs.Where(x => ds.rowIndices.Count > x && ds.rowIndices[x].Count > 0 && ds.rowIndices[x][0] == mI))
													{
														vs.AddRange(poin.Item1.Select(x => new Tuple<int, int, int>(x, n, ou)));
													}
												}
											}
											else
											{
												foreach (var poin in poins.Where(x => x.Item3 == mI))
												{
													int ou = poin.Item4;
													foreach (int n in indxs)
													{
														vs.AddRange(poin.Item1.Select(x => new Tuple<int, int, int>(x, n, ou)));
													}
												}
											}
										}
										else
										{
											if (measureRowCol == 1)
											{
												foreach (var poin in poins.Where(x => x.Item3 == mI))
												{
													int ou = poin.Item4;
													foreach (int n in indxs)
													{
														vs.AddRange(poin.Item1.Select(x => new Tuple<int, int, int>(n, x, ou)));
													}
												}
											}
											else
											{
												List<int> mCols = indxs.Where(x => ds.columnIndices.Count > x && ds.columnIndices[x].Count > 0 && ds.columnIndices[x][0] == mI).ToList();
												foreach (var poin in poins)
												{
													int ou = poin.Item4;
													foreach (int cI in mCols)
													{
														vs.AddRange(poin.Item1.Select(y => new Tuple<int, int, int>(cI, y, ou)));
													}
												}
											}
										}

										foreach (Tuple<int, int, int> vt in vs)
										{
											// id is the larger of the row's and the column's third
											// index entries, or -1 when either index list is
											// missing or shorter than three.
											int id = ds.rowIndices != null && ds.rowIndices.Count > vt.Item2 && ds.rowIndices[vt.Item2].Count > 2 && ds.columnIndices != null && ds.columnIndices.Count > vt.Item1 && ds.columnIndices[vt.Item1].Count > 2
												? Math.Max(ds.rowIndices[vt.Item2][2], ds.columnIndices[vt.Item1][2])
												: -1;
											string prodId = ds.rowProducts != null && ds.rowProducts.Count > vt.Item2 ? ds.rowProducts[vt.Item2] : String.Empty;
											// For example, id 2, group 4 and product "P1" give the
											// key "2|4|P1"; the product part is empty when the row
											// has no product.
											string key = id + "|" + vt.Item3 + "|" + prodId;
											if (ds.Rows.Count > vt.Item2 && ds.Rows[vt.Item2].Count > vt.Item1 && ds.Rows[vt.Item2][vt.Item1].ValueString != null
												&& double.TryParse(ds.Rows[vt.Item2][vt.Item1].ValueString, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out double vl))
											{
												target.Add(new Tuple<string, double>(key, vl));
											}
											else
											{
												// An unreadable cell still adds an entry, with NaN,
												// so each (column, row, group) yields exactly one
												// entry; NaN values are skipped later by the
												// IsFinite check.
												target.Add(new Tuple<string, double>(key, double.NaN));
											}
										}
									}
									break;

								case "Aggregate Calculation Multiply":
									if (lhs != null && rhs != null)
									{
										// Lists of equal length are combined position by position,
										// taking keys from lhs without comparing them.
										if (lhs.Count == rhs.Count)
										{
											rslt = Enumerable.Range(0, lhs.Count).Select(i => new Tuple<string, double>(lhs[i].Item1, lhs[i].Item2 * rhs[i].Item2)).ToList();
										}
										else
										{
											rslt = new List<Tuple<string, double>>();
											// Otherwise entries are grouped by key and matched
											// across the two sides. A key is used only when both
											// sides hold the same number of entries for it, paired
											// in order; keys found on one side only are dropped.
											foreach (var jn in lhs.GroupBy(x => x.Item1).Join(rhs.GroupBy(x => x.Item1), x => x.Key, y => y.Key, (l, r) => new { l = l.ToList(), r = r.ToList() }))
											{
												if (jn.l.Count == jn.r.Count)
												{
													for (int i = 0; i < jn.l.Count; i++)
													{
														rslt.Add(new Tuple<string, double>(jn.l[i].Item1, jn.l[i].Item2 * jn.r[i].Item2));
													}
												}
											}
										}
									}
									break;

								case "Aggregate Calculation Divide":
									if (lhs != null && rhs != null)
									{
										if (lhs.Count == rhs.Count)
										{
											// Division follows double rules: a zero divisor gives
											// infinity or NaN rather than an exception.
											rslt = Enumerable.Range(0, lhs.Count).Select(i => new Tuple<string, double>(lhs[i].Item1, lhs[i].Item2 / rhs[i].Item2)).ToList();
										}
										else
										{
											rslt = new List<Tuple<string, double>>();
											foreach (var jn in lhs.GroupBy(x => x.Item1).Join(rhs.GroupBy(x => x.Item1), x => x.Key, y => y.Key, (l, r) => new { l = l.ToList(), r = r.ToList() }))
											{
												// Unlike multiply, unequal group sizes still pair up
												// to the shorter count.
												for (int i = 0; i < Math.Min(jn.l.Count, jn.r.Count); i++)
												{
													rslt.Add(new Tuple<string, double>(jn.l[i].Item1, jn.l[i].Item2 / jn.r[i].Item2));
												}
											}
										}
									}
									break;

								case "Aggregate Calculation Store":
									if (!String.IsNullOrEmpty(aggregateCalculation.String2))
									{
										// Only all-digit names are slots and other text is
										// ignored; a digit string too large for int makes
										// Convert.ToInt32 throw.
										if (aggregateCalculation.String2.All(char.IsDigit))
										{
											if (vars == null)
											{
												vars = new List<List<Tuple<string, double>>>();
											}
											int i = Convert.ToInt32(aggregateCalculation.String2);
											// vars is padded with nulls so that the slot exists;
											// gaps stay null until something is stored in them.
											while (vars.Count <= i)
											{
												vars.Add(default(List<Tuple<string, double>>));
											}
											// The slot holds the same list object as rslt, not a
											// copy.
											vars[i] = rslt;
										}
									}
									break;

								case "Aggregate Calculation Get Variable":
									if (vars != null && !String.IsNullOrEmpty(aggregateCalculation.String2))
									{
										if (aggregateCalculation.String2.All(char.IsDigit))
										{
											int i = Convert.ToInt32(aggregateCalculation.String2);
											// A missing or null slot leaves the current lists
											// unchanged.
											if (vars.Count > i && vars[i] != null)
											{
												if (String.IsNullOrEmpty(aggregateCalculation.String3) || aggregateCalculation.String3 == "LHS" || (aggregateCalculation.String3) == "lhs")
												{
													lhs = vars[i];
												}
												else if (aggregateCalculation.String3 == "RHS" || (aggregateCalculation.String3) == "rhs")
												{
													rhs = vars[i];
												}
												else
												{
													rslt = vars[i];
												}
											}
										}
									}
									break;

								case "Aggregate Calculation Put":
									// Needs rslt and an aggregation measure already registered
									// under String2; that measure's staged list Item2 is replaced.
									if (rslt != null && !String.IsNullOrEmpty(aggregateCalculation.String2) && aggregationMeasures.Any(x => x.Item1 == aggregateCalculation.String2))
									{
										var aggregationMeasure = aggregationMeasures.First(x => x.Item1 == aggregateCalculation.String2);
										aggregationMeasure.Item2.Clear();
										// Keys with at least three parts become (product, first
										// part, second part, value). Parts from the third onward
										// are rejoined, so "2|4|A|B" gives product "A|B". Keys
										// with fewer parts are dropped.
										rslt.Select(x => new { Parts = x.Item1.Split("|"), Value = x.Item2 })
											.Where(x => x.Parts.Length > 2)
											.Select(x => new { Outlet = Convert.ToInt32(x.Parts[0]), Time = Convert.ToInt32(x.Parts[1]), Product = String.Join("|", x.Parts.Skip(2)), x.Value })
											.ToList()
											.ForEach(x => aggregationMeasure.Item2.Add(new Tuple<string, int, int, double>(x.Product, x.Outlet, x.Time, x.Value)));
									}
									break;

								default:
									break;
							}
						}

						// Third pass: each registered aggregation measure's staged entries are
						// reduced per key into Item3, with the command's String3 choosing the
						// method.
						foreach (StringStringStringObj aggregationCommand in CustomCommands.Where(x => x != null && x.String1 == "Aggregation Measure" && !String.IsNullOrEmpty(x.String2)))
						{
							// aggregationMeasures is non-null here, because the first pass created
							// it for each command this loop selects.
							if (aggregationMeasures.Any(x => x.Item1 == aggregationCommand.String2))
							{
								var aggregationMeasure = aggregationMeasures.First(x => x.Item1 == aggregationCommand.String2);
								aggregationMeasure.Item3.Clear();

								// Entries are grouped by their two integers and the product; for
								// example, 4, 2 and "P1" share the key "4|2|P1".
								foreach (var grp in aggregationMeasure.Item2.GroupBy(x => x.Item2 + "|" + x.Item3 + "|" + x.Item1))
								{
									double val = 0;
									int vC = 0;

									foreach (var am in grp)
									{
										// NaN and infinite values, such as those from unreadable
										// cells or a zero divisor, are skipped; the methods act as
										// in the "Aggregate" step.
										if (double.IsFinite(am.Item4))
										{
											switch (aggregationCommand.String3)
											{
												case "Average":
													val += am.Item4;
													vC += 1;
													break;
												case "Average>0":
													if (am.Item4 > 0)
													{
														val += am.Item4;
														vC += 1;
													}
													break;
												case "Count":
													val += 1;
													vC = 1;
													break;
												case "Count>0":
													if (am.Item4 > 0)
													{
														val += 1;
														vC = 1;
													}
													break;
												case "Sum>0":
													if (am.Item4 > 0)
													{
														val += am.Item4;
														vC = 1;
													}
													break;
												default:
													val += am.Item4;
													vC = 1;
													break;
											}
										}
									}

									// A group with no qualifying value produces no entry.
									if (vC > 0)
									{
										string[] keyParts = grp.Key.Split("|");
										// Splitting the key also splits any product ID that
										// contains "|", so the parts from the third onward are
										// rejoined.
										string prodId = keyParts.Length == 3 ? keyParts[2] : String.Join("|", Enumerable.Range(2, keyParts.Length - 2).Select(y => keyParts[y]));
										aggregationMeasure.Item3.Add(new Tuple<string, int, int, double>(prodId, Convert.ToInt32(keyParts[0]), Convert.ToInt32(keyParts[1]), val / vC));
									}
								}
							}
						}

						// Last pass: "Aggregated" steps work on the reduced values and can write
						// results into the sheet; they start from lhs, rhs, rslt and vars as the
						// second pass left them.
						foreach (var aggregatedStep in CustomCommands.Where(x => x != null && x.String1 != null && x.String1.StartsWith("Aggregated")).ToList())
						{
							switch (aggregatedStep.String1)
							{
								case "Aggregated Value Get":
									if (!String.IsNullOrEmpty(aggregatedStep.String2) && doc.Measures.Any(x => x != null && x.name != null && x.name == aggregatedStep.String2))
									{
										int mI = doc.Measures.IndexOf(doc.Measures.First(x => x.name == aggregatedStep.String2));
										List<Tuple<string, double>> target;
										if (String.IsNullOrEmpty(aggregatedStep.String3) || aggregatedStep.String3 == "LHS" || (aggregatedStep.String3) == "lhs")
										{
											lhs = new List<Tuple<string, double>>();
											target = lhs;
										}
										else if (aggregatedStep.String3 == "RHS" || aggregatedStep.String3 == "rhs")
										{
											rhs = new List<Tuple<string, double>>();
											target = rhs;
										}
										else
										{
											rslt = new List<Tuple<string, double>>();
											target = rslt;
										}
										List<Tuple<int, int, int>> vs = new List<Tuple<int, int, int>>();

										// Here the layout is chosen by timeRowCol; each entry
										// holds the poin's target position and a scanned index, in
										// an order set by the layout, plus the poin's fifth item.
										if (timeRowCol == 0)
										{
											if (measureRowCol == 1)
											{
												foreach (var poin in poins)
												{
													int cd = poin.Item2;
													int inou = poin.Item5;
													foreach (int i1 in indxs.Where(x => ds.rowIndices.Count > x && ds.rowIndices[x].Count > 0 && ds.rowIndices[x][0] == mI))
													{
														vs.Add(new Tuple<int, int, int>(cd, i1, inou));
													}
												}
											}
											else
											{
												foreach (var poin in poins.Where(x => x.Item3 == mI))
												{
													int cd2 = poin.Item2;
													int inou2 = poin.Item5;
													foreach (int i2 in indxs)
													{
														vs.Add(new Tuple<int, int, int>(cd2, i2, inou2));
													}
												}
											}
										}
										else
										{
											if (measureRowCol == 1)
											{
												foreach (var poin in poins.Where(x => x.Item3 == mI))
												{
													int cd = poin.Item2;
													int inou = poin.Item5;
													foreach (int i1 in indxs)
													{
														vs.Add(new Tuple<int, int, int>(i1, cd, inou));
													}
												}
											}
											else
											{
												foreach (var poin in poins)
												{
													int cd = poin.Item2;
													int inou = poin.Item5;
													foreach (int i2 in indxs.Where(x => ds.columnIndices.Count > x && ds.columnIndices[x].Count > 0 && ds.columnIndices[x][0] == mI))
													{
														vs.Add(new Tuple<int, int, int>(i2, cd, inou));
													}
												}
											}
										}

										int dsRowsCount = ds.Rows.Count;

										// The first value indexes Rows, and the second indexes the
										// cell and rowProducts. Entries whose first value falls
										// outside Rows are skipped, and a product outside
										// rowProducts becomes empty.
										var ms = vs.Where(x => x.Item1 < dsRowsCount && x.Item1 >= 0).Select(x => new { ou = x.Item3, pr = (x.Item2 < ds.rowProducts.Count && x.Item2 >= 0 ? ds.rowProducts[x.Item2] : ""), t = x.Item1, val = ds.Rows[x.Item1][x.Item2].ValueString });
										foreach (var p in ms)
										{
											// Keys run fifth item, first value, product;
											// unreadable cells add NaN, as in the second pass.
											string key = p.ou + "|" + p.t + "|" + p.pr;
											if (double.TryParse(p.val, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out double vl))
											{
												target.Add(new Tuple<string, double>(key, vl));
											}
											else
											{
												target.Add(new Tuple<string, double>(key, double.NaN));
											}
										}
									}
									break;

								case "Aggregated Calculation Get":
									if (!String.IsNullOrEmpty(aggregatedStep.String2) && aggregationMeasures.Any(x => x.Item1 == aggregatedStep.String2))
									{
										List<Tuple<string, double>> target;
										if (String.IsNullOrEmpty(aggregatedStep.String3) || aggregatedStep.String3 == "LHS" || (aggregatedStep.String3) == "lhs")
										{
											lhs = new List<Tuple<string, double>>();
											target = lhs;
										}
										else if (aggregatedStep.String3 == "RHS" || aggregatedStep.String3 == "rhs")
										{
											rhs = new List<Tuple<string, double>>();
											target = rhs;
										}
										else
										{
											rslt = new List<Tuple<string, double>>();
											target = rslt;
										}
										// Loads the reduced Item3 values into the chosen list,
										// keyed by product only.
										aggregationMeasures.First(x => x.Item1 == aggregatedStep.String2).Item3.ForEach(x => target.Add(new Tuple<string, double>(x.Item1, x.Item4)));
									}
									break;

								case "Aggregated Get Variable":
									if (vars != null && !String.IsNullOrEmpty(aggregatedStep.String2))
									{
										if (aggregatedStep.String2.All(char.IsDigit))
										{
											int i = Convert.ToInt32(aggregatedStep.String2);
											if (vars.Count > i && vars[i] != null)
											{
												if (String.IsNullOrEmpty(aggregatedStep.String3) || aggregatedStep.String3 == "LHS" || (aggregatedStep.String3) == "lhs")
												{
													lhs = vars[i];
												}
												else if (aggregatedStep.String3 == "RHS" || (aggregatedStep.String3) == "rhs")
												{
													rhs = vars[i];
												}
												else
												{
													rslt = vars[i];
												}
											}
										}
									}
									break;

								case "Aggregated Multiply":
									if (lhs != null && rhs != null)
									{
										rslt = new List<Tuple<string, double>>();
										// Always matched by key, pairing entries in order up to
										// the shorter side for each key; keys found on one side
										// only are dropped.
										foreach (var jn in lhs.GroupBy(x => x.Item1).Join(rhs.GroupBy(x => x.Item1), x => x.Key, y => y.Key, (l, r) => new { l = l.ToList(), r = r.ToList() }))
										{
											for (int i = 0; i < Math.Min(jn.l.Count, jn.r.Count); i++)
											{
												rslt.Add(new Tuple<string, double>(jn.l[i].Item1, jn.l[i].Item2 * jn.r[i].Item2));
											}
										}
									}
									break;

								case "Aggregated Divide":
									if (lhs != null && rhs != null)
									{
										rslt = new List<Tuple<string, double>>();
										foreach (var jn in lhs.GroupBy(x => x.Item1).Join(rhs.GroupBy(x => x.Item1), x => x.Key, y => y.Key, (l, r) => new { l = l.ToList(), r = r.ToList() }))
										{
											for (int i = 0; i < Math.Min(jn.l.Count, jn.r.Count); i++)
											{
												rslt.Add(new Tuple<string, double>(jn.l[i].Item1, jn.l[i].Item2 / jn.r[i].Item2));
											}
										}
									}
									break;

								case "Aggregated Store":
									if (!String.IsNullOrEmpty(aggregatedStep.String2))
									{
										if (aggregatedStep.String2.All(char.IsDigit))
										{
											if (vars == null)
											{
												vars = new List<List<Tuple<string, double>>>();
											}
											int i = Convert.ToInt32(aggregatedStep.String2);
											while (vars.Count <= i)
											{
												vars.Add(default(List<Tuple<string, double>>));
											}
											// Uses the same slot storage as the second pass and
											// shares the vars list with it.
											vars[i] = rslt;
										}
									}
									break;

								case "Aggregated Put":
									// Writes rslt into existing cells of the measure named by
									// String2, at the positions tied to the outlet groups.
									if (rslt != null && !String.IsNullOrEmpty(aggregatedStep.String2) && doc.Measures.Any(x => x != null && x.name != null && x.name == aggregatedStep.String2))
									{
										int mI = doc.Measures.IndexOf(doc.Measures.First(x => x.name == aggregatedStep.String2));

										List<Tuple<int, int, int>> vs = new List<Tuple<int, int, int>>();

										if (outletRowCol == 0)
										{
											if (measureRowCol == 1)
											{
												foreach (var poin in poins)
												{
													int indx2 = poin.Item2;
													int outg = poin.Item4;
													foreach (int i2 in indxs.Where(x => ds.rowIndices.Count > x && ds.rowIndices[x].Count > 0 && ds.rowIndices[x][0] == mI))
													{
														vs.Add(new Tuple<int, int, int>(indx2, i2, outg));
													}
												}
											}
											else
											{
												foreach (Tuple<List<int>, int, int, int, int, string> poin in poins.Where(x => x.Item3 == mI))
												{
													int indx2 = poin.Item2;
													int outg = poin.Item4;
													foreach (int i2 in indxs)
													{
														vs.Add(new Tuple<int, int, int>(indx2, i2, outg));
													}
												}
											}
										}
										else
										{
											if (measureRowCol == 1)
											{
												foreach (var poin in poins.Where(x => x.Item3 == mI))
												{
													int indx2 = poin.Item2;
													int outg = poin.Item4;
													foreach (int cI in indxs)
													{
														vs.Add(new Tuple<int, int, int>(cI, indx2, outg));
													}
												}
											}
											else
											{
												List<int> cis2 = indxs.Where(x => ds.columnIndices.Count > x && ds.columnIndices[x].Count > 0 && ds.columnIndices[x][0] == mI).ToList();
												foreach (var poin in poins)
												{
													int indx2 = poin.Item2;
													int outg = poin.Item4;
													foreach (int cI in cis2)
													{
														vs.Add(new Tuple<int, int, int>(cI, indx2, outg));
													}
												}
											}
										}

										// Each target cell is keyed as group index, column, then
										// the product of its row (for example "4|7|P1"), and only
										// rslt entries with exactly that key are written there.
										var m0s = vs.Select(x => new
										{
											c = x.Item1,
											r = x.Item2,
											key = x.Item3 + "|" + x.Item1 + "|" + (x.Item2 < ds.rowProducts.Count && x.Item2 >= 0 ? ds.rowProducts[x.Item2] : "")
										}).ToList();

										// Cells are only overwritten, never added. When several
										// rslt entries share a key, the one latest in rslt is the
										// value that stays.
										rslt.Join(m0s, j => j.Item1, i => i.key, (r, m0) => new { m0.c, m0.r, val = r.Item2.ToString(CultureInfo.InvariantCulture) })
											.ToList()
											.ForEach(x =>
											{
												if (ds.Rows.Count > x.r && ds.Rows[x.r].Count > x.c)
												{
													ds.Rows[x.r][x.c].ValueString = x.val;
												}
											});
									}
									break;

								default:
									break;
							}
						}
					}
				}
			}
		}
	}
}
