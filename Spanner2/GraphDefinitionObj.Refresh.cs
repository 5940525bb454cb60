/*
 * Rebuilds a LiveCharts cartesian chart from a document's products and planograms. Refresh first
 * clears the previous series, axes and sections. It then picks source records by DataType and the
 * Filters text and turns them into rows of (label, source objects, values), asking every
 * GraphItemObj for one value per row. Next it sorts the rows, normalises ShareOfRecords columns
 * and drops rows by the nonzero filter and the display criteria, before building axes, axis-line
 * sections and series from the surviving rows. In the two cross modes a row holds one value per
 * item per planogram or per classification group, stored at groupIndex * Items.Count + itemIndex,
 * and every later stage reads values by that layout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LiveChartsCore;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.VisualElements;
using LiveChartsCore.SkiaSharpView.WPF;
using SkiaSharp;

namespace Spanner2
{
public partial class GraphDefinitionObj : INotifyPropertyChanged
{
	/// <summary>
	/// The data field is rebuilt from scratch on every call and stays null when the chosen DataType
	/// yields no records. The chart collections are cleared before any data is read, so an early
	/// return or an exception leaves an empty or partly built chart.
	/// </summary>
	public void Refresh(DocumentObj document)
	{
		try
		{
			// Reset together with the chart collections below so a refresh never mixes old and new
			// state.
			this.rowViewIndex = null;
			// Filled only in "Classification x Planogram" mode with RowViewIndex >= 0. When
			// non-null and non-empty, it selects the per-planogram normalisation and series layout
			// further down.
			List<PlanogramObj>? planograms = null;
			// Filled only in "Planogram x Classification" mode with RowViewIndex >= 0. Each entry
			// is one classification value with the products carrying it, in the order later used
			// for the value columns.
			List<(string value, List<ProductObj> products)>? groupedProducts = null;
			this.Series.Clear();
			this.XAxes.Clear();
			this.YAxes.Clear();
			this.Sections.Clear();
			this.GetButtons();
			this.ChartTitle = this.MakeTitle(document.App.LanguageSubstitution(this.Title), this.TitleTextColour, this.titleTextSize, this.boldTitle, this.titlePaddingSize);
			// The plot area is filled with the panel colour. An outline is drawn only for a
			// positive thickness, and a null Stroke means no border.
			this.DrawMarginFrame = new LiveChartsCore.SkiaSharpView.DrawMarginFrame()
			{
				Fill = SKSolidColorPaint(this.panelColour),
				Stroke = ((this.panelOutlineThickness > 0) ? SKSolidColorPaint(this.panelOutlineColour, this.panelOutlineThickness) : null)
			};
			// Default is no panning; the axis setup below switches it on only when a scroll window
			// is needed.
			this.ZoomAndPan = ZoomAndPanMode.None;
			this.data = null;
			IEnumerable<object> records = null;
			string dataType = this.DataType;
			// DataType picks the record source: product-based modes use ProductRecords and
			// planogram modes use planograms. Any other DataType leaves records null, so the chart
			// ends with only its title and frame.
			switch (dataType)
			{
				case "Product":
				case "Classification":
				case "Classification x Planogram":
					records = this.ProductRecords(document);
					break;
				case "Planogram":
				case "Planogram x Classification":
					// The planogram filter wins over the selected planogram when Filters names
					// both. It counts as active only when the document's filter list has at least
					// one checked entry; with neither active, all planograms are used. Both
					// spellings, with and without a space, match case-insensitively.
					if ((this.Filters.Contains("planogram filter", StringComparison.OrdinalIgnoreCase) || this.Filters.Contains("planogramfilter", StringComparison.OrdinalIgnoreCase))
						&& document.PlanogramFilter.Count > 0
						&& document.PlanogramFilter.Any((PlanogramSelectionObj x) => x.Checked))
					{
						records = document.FilteredPlans();
					}
					else if ((this.Filters.Contains("selected planogram", StringComparison.OrdinalIgnoreCase) || this.Filters.Contains("selectedplanogram", StringComparison.OrdinalIgnoreCase))
						&& document.SelectedPlanogram != null)
					{
						// Wrapped as a one-element array so the selected planogram goes through
						// the same row-building code as a list.
						records = new object[]
						{
							document.SelectedPlanogram
						};
					}
					else
					{
						records = document.Planograms.AsEnumerable<PlanogramObj>();
					}
					break;
			}
			if (records != null)
			{
				// Classification mode groups products by their classification value at the
				// document's RowViewIndex: one row per value, whose source objects are that
				// value's products, with an empty value list filled later. For example, products
				// with values A, B, A give rows A (2 products) and B (1 product).
				if (this.DataType == "Classification")
				{
					int indx = document.RowViewIndex;
					this.data = ((IEnumerable<ProductObj>)records).GroupBy((ProductObj p) => p.ClassificationValues[indx])
						.Select(g => new ValueTuple<string, List<object>, List<double>>(g.Key, g.ToList<object>(), new List<double>())).ToList<ValueTuple<string, List<object>, List<double>>>();
				}
				else
				{
					// With a negative RowViewIndex this mode falls through to the generic branch
					// below, where each product becomes its own row.
					if (this.DataType == "Classification x Planogram" && document.RowViewIndex >= 0)
					{
						// Same planogram choice as for planogram records. Here the planograms
						// become the series dimension, one value set per planogram, while the rows
						// stay classification groups.
						if ((this.Filters.Contains("planogram filter", StringComparison.OrdinalIgnoreCase) || this.Filters.Contains("planogramfilter", StringComparison.OrdinalIgnoreCase))
							&& document.PlanogramFilter.Count > 0
							&& document.PlanogramFilter.Any((PlanogramSelectionObj x) => x.Checked))
						{
							planograms = document.FilteredPlans();
						}
						else if ((this.Filters.Contains("selected planogram", StringComparison.OrdinalIgnoreCase) || this.Filters.Contains("selectedplanogram", StringComparison.OrdinalIgnoreCase))
							&& document.SelectedPlanogram != null)
						{
							planograms = new List<PlanogramObj>
							{
								document.SelectedPlanogram
							};
						}
						else
						{
							planograms = document.Planograms.ToList<PlanogramObj>();
						}
						// The sort text may carry "Planogram=<code> [ascending]"; the 10 skipped
						// characters are the length of "Planogram=". "none" keeps document order,
						// "name" orders by DescriptorValue, and any other code is resolved as a
						// graph item and evaluated per planogram. A missing or different second
						// word means descending order.
						if (this.sort.Contains("Planogram=", StringComparison.OrdinalIgnoreCase))
						{
							int index = this.sort.IndexOf("Planogram=", StringComparison.OrdinalIgnoreCase);
							string[] parts = this.sort.Substring(index + 10).Split(" ", StringSplitOptions.None);
							if (!string.Equals(parts[0], "none", StringComparison.OrdinalIgnoreCase))
							{
								if (string.Equals(parts[0], "name", StringComparison.OrdinalIgnoreCase))
								{
									planograms = planograms.OrderBy((PlanogramObj p) => p.DescriptorValue).ToList<PlanogramObj>();
								}
								else
								{
									bool ascending = parts.Length > 1 && parts[1].Contains("ascending", StringComparison.OrdinalIgnoreCase);
									// A throwaway item whose Code names the sort measure; it has
									// to be resolved against the document before GetValue is
									// called on it.
									GraphItemObj sortItem = new GraphItemObj(this)
									{
										Code = parts[0]
									};
									sortItem.ResolveSource(document);
									if (ascending)
									{
										// Each planogram is measured with itself as both the
										// record and the single reference planogram, then ordered
										// by that value.
										planograms = planograms.Select((PlanogramObj p) => new
										{
											planogram = p,
											value = sortItem.GetValue(p, new PlanogramObj[] { p })
										}).OrderBy(v => v.value).Select(vv => vv.planogram).ToList<PlanogramObj>();
									}
									else
									{
										planograms = planograms.Select((PlanogramObj p) => new
										{
											planogram = p,
											value = sortItem.GetValue(p, new PlanogramObj[] { p })
										}).OrderByDescending(v => v.value).Select(vv => vv.planogram).ToList<PlanogramObj>();
									}
								}
							}
						}
						// Rows for this mode are built exactly as in Classification mode; the
						// planogram order fixed above decides the layout of each row's value list.
						int indx = document.RowViewIndex;
						this.data = ((IEnumerable<ProductObj>)records).GroupBy((ProductObj p) => p.ClassificationValues[indx])
							.Select(g => new ValueTuple<string, List<object>, List<double>>(g.Key, g.ToList<object>(), new List<double>())).ToList<ValueTuple<string, List<object>, List<double>>>();
					}
					else
					{
						// Planogram x Classification: rows are planograms, and the product groups
						// by classification value become the series dimension.
						if (this.DataType == "Planogram x Classification" && document.RowViewIndex >= 0)
						{
							// Products come from ProductRecords rather than from records, which
							// here holds planograms. OfType keeps only ProductObj items before
							// grouping by the value at RowViewIndex.
							groupedProducts = (from g in ((IEnumerable)this.ProductRecords(document)).OfType<ProductObj>().GroupBy((ProductObj p) => p.ClassificationValues[document.RowViewIndex])
											   select (value: g.Key, products: g.ToList<ProductObj>())).ToList();
							// "Classification=<code> [ascending]" orders the groups; 15 is the
							// length of "Classification=". "name" or "classification" sorts by the
							// group's value and "none" keeps grouping order. Any other code sorts
							// by that item's value for the group, descending unless the next word
							// contains "ascending".
							if (!string.IsNullOrEmpty(this.sort) && this.sort.Contains("Classification=", StringComparison.OrdinalIgnoreCase))
							{
								int index2 = this.sort.IndexOf("Classification=", StringComparison.OrdinalIgnoreCase);
								string[] parts2 = this.sort.Substring(index2 + 15).Split(" ", StringSplitOptions.None);
								if (!string.Equals(parts2[0], "none", StringComparison.OrdinalIgnoreCase))
								{
									if (string.Equals(parts2[0], "name", StringComparison.OrdinalIgnoreCase) || string.Equals(parts2[0], "classification", StringComparison.OrdinalIgnoreCase))
									{
										groupedProducts = groupedProducts.OrderBy(((string value, List<ProductObj> products) p) => p.value).ToList();
									}
									else
									{
										bool ascending2 = parts2.Length > 1 && parts2[1].Contains("ascending", StringComparison.OrdinalIgnoreCase);
										GraphItemObj sortItem2 = new GraphItemObj(this)
										{
											Code = parts2[0]
										};
										sortItem2.ResolveSource(document);
										if (ascending2)
										{
											// A group is measured through its first product only,
											// with that product's planogram as the reference, so
											// that one value stands for the whole group.
											groupedProducts = groupedProducts.Select(delegate ((string value, List<ProductObj> products) p)
											{
												ProductObj product2 = p.products.FirstOrDefault<ProductObj>();
												return new
												{
													grp = p,
													value = sortItem2.GetValue(product2, (product2 == null) ? null : new PlanogramObj[] { product2.Planogram })
												};
											}).OrderBy(v => v.value).Select(vv => vv.grp).ToList();
										}
										else
										{
											groupedProducts = groupedProducts.Select(delegate ((string value, List<ProductObj> products) p)
											{
												ProductObj product = p.products.FirstOrDefault<ProductObj>();
												return new
												{
													grp = p,
													value = sortItem2.GetValue(product, (product == null) ? null : new PlanogramObj[] { product.Planogram })
												};
											}).OrderByDescending(v => v.value).Select(vv => vv.grp).ToList();
										}
									}
								}
							}
							// Each group multiplies the values per row, so above 20 groups the
							// user is asked whether to continue. Answering No returns with the
							// chart already cleared and data still null.
							if (groupedProducts.Count > 20)
							{
								if (MessageBox.Show(string.Format("{0} {1} {2}\r\n{3}?", new object[]
								{
								groupedProducts.Count,
								SpannerLanguage.Graph,
								SpannerLanguage.Items,
								SpannerLanguage.Continue
								}), string.Format("{0} {1} {2}", SpannerLanguage.Long, SpannerLanguage.Time, SpannerLanguage.Render), MessageBoxButton.YesNo) == MessageBoxResult.No)
								{
									return;
								}
							}
							// Each record is cast to PlanogramObj, so this mode depends on records
							// coming from the planogram branch of the switch. Each row keeps the
							// planogram object itself as its only source, which the value loop
							// below reads back.
							this.data = (from p in records.Select((object p) => (PlanogramObj)p)
										 select new ValueTuple<string, List<object>, List<double>>(p.DescriptorValue, new List<object> { p }, new List<double>())).ToList<ValueTuple<string, List<object>, List<double>>>();
						}
						else
						{
							// Generic rows, one per record. A planogram row is labelled by
							// DescriptorValue but stores its ExportName as the source object; any
							// other record is labelled by ToString and stores itself.
							this.data = records.Select(delegate (object x)
							{
								PlanogramObj planogram = x as PlanogramObj;
								if (planogram != null)
								{
									return new ValueTuple<string, List<object>, List<double>>(planogram.DescriptorValue, new List<object> { planogram.ExportName }, new List<double>());
								}
								return new ValueTuple<string, List<object>, List<double>>(x.ToString(), new List<object> { x }, new List<double>());
							}).ToList<ValueTuple<string, List<object>, List<double>>>();
						}
					}
				}
				// With no rows nothing more is built, leaving the cleared chart with only its
				// title and frame.
				if (this.data.Count > 0)
				{
					// Every item is resolved before any GetValue call; the value loops and sort
					// items below depend on that.
					foreach (GraphItemObj mdl in this.Items)
					{
						mdl.ResolveSource(document);
					}
					// The loop order planogram, item, row appends values so that planogram p and
					// item i land at index p * Items.Count + i. With 3 items, planogram 2's second
					// item is at index 7.
					if (this.DataType == "Classification x Planogram" && planograms != null)
					{
						if (planograms != null)
						{
							foreach (PlanogramObj planogram in planograms)
							{
								IEnumerable<PlanogramObj> refPlanograms = new PlanogramObj[]
								{
								planogram
								};
								foreach (GraphItemObj graphItem in this.Items)
								{
									foreach (ValueTuple<string, List<object>, List<double>> dataLine in this.data)
									{
										// Each row's products are measured against a one-planogram
										// reference list, giving the value for that planogram
										// alone.
										dataLine.Item3.Add(graphItem.GetValue(dataLine.Item2, refPlanograms));
									}
								}
							}
						}
					}
					else
					{
						// The loop order group, row, item gives group g and item i the index g *
						// Items.Count + i in every planogram row.
						if (this.DataType == "Planogram x Classification" && groupedProducts != null)
						{
							if (groupedProducts != null)
							{
								foreach ((string value, List<ProductObj> products) grpProducts in groupedProducts)
								{
									foreach (ValueTuple<string, List<object>, List<double>> dataLine2 in this.data)
									{
										// Only rows whose first source object is a PlanogramObj
										// receive values. Such a row is measured on the current
										// group's products, with its own planogram as reference.
										if (dataLine2.Item2.Count > 0)
										{
											PlanogramObj planogram2 = dataLine2.Item2[0] as PlanogramObj;
											if (planogram2 != null)
											{
												IEnumerable<PlanogramObj> refPlanograms2 = new PlanogramObj[]
												{
												planogram2
												};
												foreach (GraphItemObj graphItem2 in this.Items)
												{
													dataLine2.Item3.Add(graphItem2.GetValue(grpProducts.products.Cast<object>().ToList<object>(), refPlanograms2));
												}
											}
										}
									}
								}
							}
						}
						else
						{
							// Generic layout: the value index equals the item index, and GetValue
							// receives no reference planograms.
							foreach (GraphItemObj graphItem3 in this.Items)
							{
								foreach (ValueTuple<string, List<object>, List<double>> dataLine3 in this.data)
								{
									dataLine3.Item3.Add(graphItem3.GetValue(dataLine3.Item2, null));
								}
							}
						}
					}
					// An empty sort text orders rows by label ascending; otherwise the sort forms
					// below are tried in turn.
					if (!string.IsNullOrEmpty(this.sort))
					{
						// In Planogram x Classification mode "Planogram=" orders the planogram
						// rows. With "none" the rows keep their order, reversed only when some
						// item uses ShareOfRecords.
						if (this.sort.Contains("Planogram=", StringComparison.OrdinalIgnoreCase) && this.DataType == "Planogram x Classification")
						{
							int index3 = this.sort.IndexOf("Planogram=", StringComparison.OrdinalIgnoreCase);
							string[] parts3 = this.sort.Substring(index3 + 10).Split(" ", StringSplitOptions.None);
							if (string.Equals(parts3[0], "none", StringComparison.OrdinalIgnoreCase))
							{
								if (this.Items.Any((GraphItemObj x) => x.ValueStyle == GraphItemObj.ValueStyles.ShareOfRecords))
								{
									this.data.Reverse();
								}
							}
							else
							{
								// Same ascending rule as above: only a second word containing
								// "ascending" gives ascending order.
								bool ascending3 = parts3.Length > 1 && parts3[1].Contains("ascending", StringComparison.OrdinalIgnoreCase);
								GraphItemObj sortItem3 = new GraphItemObj(this)
								{
									Code = parts3[0]
								};
								sortItem3.ResolveSource(document);
								// Rows are measured on all grouped products together, with the
								// row's own planogram as the reference list.
								List<ProductObj> allGroupedProducts = groupedProducts.SelectMany(((string value, List<ProductObj> products) p) => p.products).ToList<ProductObj>();
								if (ascending3)
								{
									this.data = (from d in (from d in this.data
															select new
															{
																dataLine = d,
																value = sortItem3.GetValue(allGroupedProducts, d.Item2.OfType<PlanogramObj>())
															}).OrderBy(v => v.value)
												 select d.dataLine).ToList<ValueTuple<string, List<object>, List<double>>>();
								}
								else
								{
									this.data = (from d in (from d in this.data
															select new
															{
																dataLine = d,
																value = sortItem3.GetValue(allGroupedProducts, d.Item2.OfType<PlanogramObj>())
															}).OrderByDescending(v => v.value)
												 select d.dataLine).ToList<ValueTuple<string, List<object>, List<double>>>();
								}
							}
						}
						else
						{
							// In Classification x Planogram mode "Classification=" orders the
							// classification rows by the sort item's value over each row's
							// products; "none" keeps grouping order.
							if (this.sort.Contains("Classification=", StringComparison.OrdinalIgnoreCase) && this.DataType == "Classification x Planogram")
							{
								int index4 = this.sort.IndexOf("Classification=", StringComparison.OrdinalIgnoreCase);
								string[] parts4 = this.sort.Substring(index4 + 15).Split(" ", StringSplitOptions.None);
								if (!string.Equals(parts4[0], "none", StringComparison.OrdinalIgnoreCase))
								{
									bool ascending4 = parts4.Length > 1 && parts4[1].Contains("ascending", StringComparison.OrdinalIgnoreCase);
									GraphItemObj sortItem4 = new GraphItemObj(this)
									{
										Code = parts4[0]
									};
									sortItem4.ResolveSource(document);
									if (ascending4)
									{
										this.data = (from d in this.data
													 select new
													 {
														 dataLine = d,
														 value = sortItem4.GetValue(d.Item2, null)
													 }).OrderBy(v => v.value).Select(vv => vv.dataLine).ToList<ValueTuple<string, List<object>, List<double>>>();
									}
									else
									{
										this.data = (from d in this.data
													 select new
													 {
														 dataLine = d,
														 value = sortItem4.GetValue(d.Item2, null)
													 }).OrderByDescending(v => v.value).Select(vv => vv.dataLine).ToList<ValueTuple<string, List<object>, List<double>>>();
									}
								}
							}
							else
							{
								// The plain word "descending" sorts rows by label in reverse, and
								// "none" leaves them as built.
								if (string.Equals(this.sort, "descending", StringComparison.OrdinalIgnoreCase))
								{
									this.data = this.data.OrderByDescending((ValueTuple<string, List<object>, List<double>> d) => d.Item1).ToList<ValueTuple<string, List<object>, List<double>>>();
								}
								else
								{
									if (!string.Equals(this.sort, "none", StringComparison.OrdinalIgnoreCase))
									{
										// Otherwise the text reads "<code>
										// [ascending|descending]", and 9 or 10 trailing characters
										// are the length of those words. "Sales descending" gives
										// code Sales sorted descending, and a bare "Sales" is also
										// descending. Only a trailing "ascending" switches the
										// order, since "descending" does not end with "ascending".
										bool ascending = this.sort.EndsWith("ascending", StringComparison.OrdinalIgnoreCase);
										string sortCode;
										if (this.sort.EndsWith("ascending", StringComparison.OrdinalIgnoreCase))
										{
											sortCode = this.sort.Substring(0, this.sort.Length - 9).Trim();
										}
										else
										{
											if (this.sort.EndsWith("descending", StringComparison.OrdinalIgnoreCase))
											{
												sortCode = this.sort.Substring(0, this.sort.Length - 10).Trim();
											}
											else
											{
												sortCode = this.sort;
											}
										}
										// Rows are measured with their own source objects and no
										// reference planograms, matching the generic value loop.
										GraphItemObj sortItem5 = new GraphItemObj(this)
										{
											Code = sortCode
										};
										sortItem5.ResolveSource(document);
										if (ascending)
										{
											this.data = (from d in (from d in this.data
																	select new
																	{
																		dataLine = d,
																		value = sortItem5.GetValue(d.Item2, null)
																	}).OrderBy(v => v.value)
														 select d.dataLine).ToList<ValueTuple<string, List<object>, List<double>>>();
										}
										else
										{
											this.data = (from d in (from d in this.data
																	select new
																	{
																		dataLine = d,
																		value = sortItem5.GetValue(d.Item2, null)
																	}).OrderByDescending(v => v.value)
														 select d.dataLine).ToList<ValueTuple<string, List<object>, List<double>>>();
										}
									}
								}
							}
						}
					}
					else
					{
						// No sort text: rows are ordered by label ascending.
						this.data = this.data.OrderBy((ValueTuple<string, List<object>, List<double>> d) => d.Item1).ToList<ValueTuple<string, List<object>, List<double>>>();
					}
					// ShareOfRecords turns raw values into fractions after sorting, so the sort
					// measures above see raw values. In Classification x Planogram mode each
					// planogram's column for the item is divided by its sum over all rows, so 2,
					// 3, 5 becomes 0.2, 0.3, 0.5.
					if (planograms != null && planograms.Count > 0)
					{
						for (int ix = 0; ix < this.Items.Count; ++ix)
						{
							if (this.Items[ix].ValueStyle == GraphItemObj.ValueStyles.ShareOfRecords)
							{
								for (int plan2 = 0; plan2 < planograms.Count; ++plan2)
								{
									// Index of this item for planogram plan2 in the shared layout;
									// with 4 items, item 1 for planogram 2 is at 2 * 4 + 1 = 9.
									int i = plan2 * this.Items.Count + ix;
									double sum = this.data.Sum((ValueTuple<string, List<object>, List<double>> dataLine) => dataLine.Item3[i]);
									// A zero column is left unscaled rather than divided by zero.
									// The tuple given to the delegate is a copy, but its Item3 is
									// the same List instance, so the division updates the stored
									// row.
									if (sum != 0.0)
									{
										this.data.ForEach(delegate(ValueTuple<string, List<object>, List<double>> dataLine)
										{
											dataLine.Item3[i] /= sum;
										});
									}
								}
							}
						}
					}
					else
					{
						// In Planogram x Classification mode the share is taken across
						// classification groups within each planogram row, so a row's groups sum
						// to 1 for the item. With 2 items and 3 groups, item 1 uses indices 1, 3
						// and 5.
						if (groupedProducts != null && groupedProducts.Count > 0)
						{
							for (int iix = 0; iix < this.Items.Count; ++iix)
							{
								if (this.Items[iix].ValueStyle == GraphItemObj.ValueStyles.ShareOfRecords)
								{
									List<int> indices = (from i in Enumerable.Range(0, groupedProducts.Count)
														 select i * this.Items.Count + iix).ToList<int>();
									foreach (ValueTuple<string, List<object>, List<double>> dataLine2 in this.data)
									{
										double sum2 = indices.Sum((int i) => dataLine2.Item3[i]);
										if (sum2 != 0.0)
										{
											indices.ForEach(delegate(int i)
											{
												dataLine2.Item3[i] /= sum2;
											});
										}
									}
								}
							}
						}
						else
						{
							// Generic mode: each ShareOfRecords item's column is scaled to sum to
							// 1 over all rows, skipping columns that sum to zero.
							for (int k = 0; k < this.Items.Count; k++)
							{
								if (this.Items[k].ValueStyle == GraphItemObj.ValueStyles.ShareOfRecords)
								{
									double sum3 = this.data.Sum((ValueTuple<string, List<object>, List<double>> dataLine) => dataLine.Item3[k]);
									if (sum3 != 0.0)
									{
										this.data.ForEach(delegate(ValueTuple<string, List<object>, List<double>> dataLine)
										{
											dataLine.Item3[k] /= sum3;
										});
									}
								}
							}
						}
					}
					// Rows whose values are all zero, or which have no values, are removed. The
					// matches are copied to a list first so the removal does not change the
					// sequence being enumerated.
					if (this.Filters.Contains("nonzero", StringComparison.OrdinalIgnoreCase))
					{
						this.data.Where((ValueTuple<string, List<object>, List<double>> d) => !d.Item3.Any((double v) => v != 0.0)).ToList<ValueTuple<string, List<object>, List<double>>>().ForEach(delegate(ValueTuple<string, List<object>, List<double>> x)
						{
							this.data.Remove(x);
						});
					}
					// Display criteria read as an optional "top N" or "bottom N" prefix followed
					// by word triples handed to RefineData. For example, "top 10 Sales > 100"
					// keeps the first 10 rows in the current order and then calls RefineData with
					// Sales, > and 100.
					if (!string.IsNullOrEmpty(this.displayCriteria))
					{
						List<string> parts5 = this.displayCriteria.Split(" ", StringSplitOptions.None).ToList<string>();
						if (this.displayCriteria.StartsWith("top ", StringComparison.OrdinalIgnoreCase))
						{
							int top;
							// A missing, non-numeric or non-positive N, or an N not below the row
							// count, keeps all rows. The two prefix words are dropped either way
							// when more words follow.
							if (parts5.Count > 1 && int.TryParse(parts5[1], out top) && top > 0 && this.data.Count > top)
							{
								this.data = this.data.Take(top).ToList<ValueTuple<string, List<object>, List<double>>>();
							}
							if (parts5.Count > 2)
							{
								parts5 = parts5.Skip(2).ToList<string>();
							}
						}
						else
						{
							if (this.displayCriteria.StartsWith("bottom ", StringComparison.OrdinalIgnoreCase))
							{
								int bottom;
								if (parts5.Count > 1 && int.TryParse(parts5[1], out bottom) && bottom > 0 && this.data.Count > bottom)
								{
									// bottom keeps the last N rows of the current order.
									this.data = this.data.TakeLast(bottom).ToList<ValueTuple<string, List<object>, List<double>>>();
								}
								if (parts5.Count > 2)
								{
									parts5 = parts5.Skip(2).ToList<string>();
								}
							}
						}
						// Words are taken three at a time, and an incomplete trailing triple is
						// ignored. In the first word of each triple, arithmetic signs get spaces
						// around them and '#' becomes a space, since the split on spaces above
						// leaves that word without spaces.
						for (int i = 2; i < parts5.Count; i += 3)
						{
							this.RefineData(parts5[i - 2].Replace("+", " + ").Replace("-", " - ").Replace("*", " * ").Replace("/", " / ").Replace("#", " "), parts5[i - 1], parts5[i]);
						}
					}
					// Each entry describes one series group: group key, planograms, a name suffix,
					// a colour string (empty means use the item's own colour) and the (item, value
					// index) pairs to plot.
					List<ValueTuple<int, List<PlanogramObj>, string, string, List<ValueTuple<GraphItemObj, int>>>> enumerableSeries;
					// Classification x Planogram makes one group per planogram, plotting the item
					// whose Code is "Planogram" at that planogram's value index. Each group is
					// named after its planogram and coloured from a palette sized to the planogram
					// count. Without such an item no groups and no series are made; with 3 items
					// and that item at position 1, planogram 2 reads index 7.
					if (this.DataType == "Classification x Planogram" && planograms != null)
					{
						GraphItemObj plotZ = this.Items.FirstOrDefault((GraphItemObj x) => x.Code == "Planogram");
						List<Color> colours = SpannerFunctions.GetColours(planograms.Count);
						List<ValueTuple<int, PlanogramObj, int>> plans = new List<ValueTuple<int, PlanogramObj, int>>();
						if (plotZ != null)
						{
							int column = this.Items.IndexOf(plotZ);
							for (int p = 0; p < planograms.Count; p++)
							{
								plans.Add(new ValueTuple<int, PlanogramObj, int>(p, planograms[p], p * this.Items.Count + column));
							}
						}
						// Grouping by the planogram position gives exactly one group per
						// planogram, in planogram order.
						enumerableSeries = plans.GroupBy((ValueTuple<int, PlanogramObj, int> p) => p.Item1)
							.Select(g => new ValueTuple<int, List<PlanogramObj>, string, string, List<ValueTuple<GraphItemObj, int>>>(
								g.Key,
								g.Select(p => p.Item2).ToList<PlanogramObj>(),
								" " + g.First().Item2.DescriptorValue,
								colours[g.Key].ToString(),
								g.Select(p => new ValueTuple<GraphItemObj, int>(plotZ, p.Item3)).ToList<ValueTuple<GraphItemObj, int>>()))
							.ToList<ValueTuple<int, List<PlanogramObj>, string, string, List<ValueTuple<GraphItemObj, int>>>>();
					}
					else
					{
						// Planogram x Classification mirrors this with the item whose Code is
						// "Classification", one group per classification value in group order.
						if (this.DataType == "Planogram x Classification" && groupedProducts != null)
						{
							GraphItemObj plotZ2 = this.Items.FirstOrDefault((GraphItemObj x) => x.Code == "Classification");
							List<Color> colours2 = SpannerFunctions.GetColours(groupedProducts.Count);
							List<ValueTuple<int, string, int>> grps = new List<ValueTuple<int, string, int>>();
							if (plotZ2 != null)
							{
								int column2 = this.Items.IndexOf(plotZ2);
								for (int j = 0; j < groupedProducts.Count; j++)
								{
									grps.Add(new ValueTuple<int, string, int>(j, groupedProducts[j].value, j * this.Items.Count + column2));
								}
							}
							enumerableSeries = grps.GroupBy((ValueTuple<int, string, int> g) => g.Item1)
								.Select(g => new ValueTuple<int, List<PlanogramObj>, string, string, List<ValueTuple<GraphItemObj, int>>>(
									g.Key,
									new List<PlanogramObj>(),
									" " + g.First().Item2,
									colours2[g.Key].ToString(),
									g.Select(p => new ValueTuple<GraphItemObj, int>(plotZ2, p.Item3)).ToList<ValueTuple<GraphItemObj, int>>()))
								.ToList<ValueTuple<int, List<PlanogramObj>, string, string, List<ValueTuple<GraphItemObj, int>>>>();
						}
						else
						{
							// Generic mode groups items by their Group value. Each item keeps its
							// own position as its value index, and the groups get no name suffix
							// or colour.
							enumerableSeries = Enumerable.Range(0, this.Items.Count).Select((int i) => new ValueTuple<GraphItemObj, int>(this.Items[i], i)).ToList<ValueTuple<GraphItemObj, int>>()
								.GroupBy((ValueTuple<GraphItemObj, int> g) => g.Item1.Group)
								.Select(g => new ValueTuple<int, List<PlanogramObj>, string, string, List<ValueTuple<GraphItemObj, int>>>(
									g.Key,
									new List<PlanogramObj>(),
									string.Empty,
									string.Empty,
									g.ToList<ValueTuple<GraphItemObj, int>>()))
								.ToList<ValueTuple<int, List<PlanogramObj>, string, string, List<ValueTuple<GraphItemObj, int>>>>();
						}
					}
					// Any item on the X axis makes X numeric, labelled with the first such item's
					// Formatter and bounded by xMin and xMax. Otherwise X is a category axis whose
					// labels are the row labels.
					if (this.Items.Any((GraphItemObj x) => x.Axis == GraphItemObj.AxisType.X))
					{
						this.XAxes.Add(new Axis
						{
							Name = document.App.LanguageSubstitution(this.XTitle),
							NameTextSize = this.xTitleTextSize,
							NamePaint = SKSolidColorPaint(this.XTitleTextColour, this.xBoldTitle),
							LabelsPaint = SKSolidColorPaint(this.XLabelTextColour, this.xBoldLabel),
							TextSize = this.xLabelTextSize,
							TicksPaint = ((this.xTickSize > 0) ? SKSolidColorPaint(this.xTickColour, this.xTickSize) : null),
							SeparatorsPaint = ((this.xGridSize > 0) ? SKSolidColorPaint(this.xGridColour, this.xGridSize) : null),
							TicksAtCenter = true,
							SeparatorsAtCenter = true,
							MinLimit = this.xMin,
							MaxLimit = this.xMax,
							MinStep = this.xStep ?? 0.0,
							ForceStepToMin = this.xStep.HasValue,
							Labeler = this.Items.First((GraphItemObj x) => x.Axis == GraphItemObj.AxisType.X).Formatter
						});
						this.ScrollVisibility = Visibility.Collapsed;
						this.ZoomAndPan = ZoomAndPanMode.None;
					}
					else
					{
						Axis xAxis = new Axis
						{
							Labels = this.data.Select((ValueTuple<string, List<object>, List<double>> d) => d.Item1).ToList<string>(),
							Name = document.App.LanguageSubstitution(this.XTitle),
							NameTextSize = this.xTitleTextSize,
							NamePaint = SKSolidColorPaint(this.XTitleTextColour, this.xBoldTitle),
							LabelsPaint = SKSolidColorPaint(this.XLabelTextColour, this.xBoldLabel),
							TextSize = this.xLabelTextSize,
							TicksPaint = ((this.xTickSize > 0) ? SKSolidColorPaint(this.xTickColour, this.xTickSize) : null),
							SeparatorsPaint = ((this.xGridSize > 0) ? SKSolidColorPaint(this.xGridColour, this.xGridSize) : null),
							TicksAtCenter = false,
							SeparatorsAtCenter = false,
							MinStep = this.xStep ?? 0.0,
							ForceStepToMin = this.xStep.HasValue
						};
						this.XAxes.Add(xAxis);
						// With only xMax set and fewer visible slots than rows, a scroll window
						// opens at the start. With xMax 10 and 25 rows, the axis shows -0.5 to 10,
						// the scroll width is 10.5 and scrolling starts at -0.5. The backing field
						// is set directly, so ScrollValue is raised by hand.
						if (this.xMax.HasValue && !this.xMin.HasValue && this.xMax < this.data.Count)
						{
							xAxis.MinLimit = -0.5;
							xAxis.MaxLimit = this.xMax;
							this.ZoomAndPan = ZoomAndPanMode.PanX;
							this.ScrollVisibility = Visibility.Visible;
							this.ScrollWidth = this.xMax.Value + 0.5;
							this.scrollValue = -0.5;
							this.NotifyPropertyChanged("ScrollValue");
						}
						else if (this.xMax.HasValue && this.xMin.HasValue && this.xMax - this.xMin < this.data.Count)
						{
							xAxis.MinLimit = this.xMin;
							xAxis.MaxLimit = this.xMax;
							this.ZoomAndPan = ZoomAndPanMode.PanX;
							this.ScrollVisibility = Visibility.Visible;
							this.ScrollWidth = this.xMax.Value - this.xMin.Value;
							this.scrollValue = this.xMin.Value;
							this.NotifyPropertyChanged("ScrollValue");
						}
						else
						{
							this.ZoomAndPan = ZoomAndPanMode.None;
							this.ScrollVisibility = Visibility.Collapsed;
						}
					}
					// A zero-height section at the X cross value draws the X axis line as a
					// horizontal stroke, tagged "X".
					if (this.XAxisSize > 0)
					{
						double crossAt = this.XCrossAtValue();
						this.Sections.Add(new RectangularSection
						{
							Yi = crossAt,
							Yj = crossAt,
							Stroke = SKSolidColorPaint(this.xAxisColour, this.xAxisSize),
							Tag = "X"
						});
					}
					// A numeric Y axis is used when any item sits on Y. Otherwise, for row series,
					// Y becomes the category axis carrying the row labels.
					if (this.Items.Any((GraphItemObj x) => x.Axis == GraphItemObj.AxisType.Y))
					{
						this.YAxes.Add(new Axis
						{
							Name = document.App.LanguageSubstitution(this.YTitle),
							NameTextSize = this.yTitleTextSize,
							NamePaint = SKSolidColorPaint(this.YTitleTextColour, this.yBoldTitle),
							LabelsPaint = SKSolidColorPaint(this.YLabelTextColour, this.yBoldLabel),
							TextSize = this.yLabelTextSize,
							TicksPaint = ((this.yTickSize > 0) ? SKSolidColorPaint(this.yTickColour, this.yTickSize) : null),
							SeparatorsPaint = ((this.yGridSize > 0) ? SKSolidColorPaint(this.yGridColour, this.yGridSize) : null),
							Position = AxisPosition.Start,
							MinLimit = this.yMin,
							MaxLimit = this.yMax,
							Labeler = this.Items.First((GraphItemObj x) => x.Axis == GraphItemObj.AxisType.Y).Formatter,
							MinStep = this.yStep ?? 0.0,
							ForceStepToMin = this.yStep.HasValue
						});
						this.YScrollVisibility = Visibility.Collapsed;
					}
					else if (this.Items.Any((GraphItemObj x) => x.SeriesType == GraphItemObj.SeriesTypes.Row || x.SeriesType == GraphItemObj.SeriesTypes.StackedRow))
					{
						this.YAxes.Add(new Axis
						{
							Name = document.App.LanguageSubstitution(this.YTitle),
							NameTextSize = this.yTitleTextSize,
							NamePaint = SKSolidColorPaint(this.YTitleTextColour, this.yBoldTitle),
							LabelsPaint = SKSolidColorPaint(this.YLabelTextColour, this.yBoldLabel),
							TextSize = this.yLabelTextSize,
							TicksPaint = ((this.yTickSize > 0) ? SKSolidColorPaint(this.yTickColour, this.yTickSize) : null),
							SeparatorsPaint = ((this.yGridSize > 0) ? SKSolidColorPaint(this.yGridColour, this.yGridSize) : null),
							Position = AxisPosition.Start,
							TicksAtCenter = true,
							SeparatorsAtCenter = false,
							Labels = this.data.Select((ValueTuple<string, List<object>, List<double>> d) => d.Item1).ToList<string>(),
							MinStep = this.yStep ?? 0.0,
							ForceStepToMin = this.yStep.HasValue
						});
						// With only yMax set, the window is anchored at the last categories: 30
						// rows and yMax 10 give limits 19.5 to 29.5, showing rows 20 to 29.
						if (this.yMax.HasValue && !this.yMin.HasValue && this.yMax < this.data.Count)
						{
							this.YScrollWidth = this.yMax.Value;
							this.YAxes.Last().MinLimit = this.data.Count - 0.5 - this.YScrollWidth;
							this.YAxes.Last().MaxLimit = this.data.Count - 0.5;
							this.yScrollValue = this.data.Count - 0.5 - this.YScrollWidth;
							this.ZoomAndPan = ZoomAndPanMode.ZoomX;
							this.YScrollVisibility = Visibility.Visible;
							this.NotifyPropertyChanged("YScrollValue");
						}
						else if (this.yMax.HasValue && this.yMin.HasValue && this.yMax - this.yMin < this.data.Count)
						{
							this.YScrollWidth = this.yMax.Value - this.yMin.Value;
							this.YAxes.Last().MinLimit = this.data.Count + 0.5 - this.YScrollWidth;
							this.YAxes.Last().MaxLimit = this.data.Count + 0.5;
							this.yScrollValue = this.data.Count + 0.5 - this.YScrollWidth;
							this.ZoomAndPan = ZoomAndPanMode.ZoomX;
							this.YScrollVisibility = Visibility.Visible;
							this.NotifyPropertyChanged("YScrollValue");
						}
						else
						{
							this.ZoomAndPan = ZoomAndPanMode.None;
							this.YScrollVisibility = Visibility.Collapsed;
						}
					}
					else
					{
						this.ZoomAndPan = ZoomAndPanMode.None;
						this.YScrollVisibility = Visibility.Collapsed;
					}
					// The Y axis line is drawn only when some Y axis exists, as a zero-width
					// section at the Y cross value.
					if (this.YAxes.Count > 0 && this.yAxisSize > 0)
					{
						double crossAt2 = this.YCrossAtValue();
						this.Sections.Add(new RectangularSection
						{
							Xi = crossAt2,
							Xj = crossAt2,
							Stroke = SKSolidColorPaint(this.yAxisColour, this.yAxisSize),
							Tag = "Y"
						});
					}
					// Y2 items get a secondary axis on the end side, named by joining their
					// translated headers. When a start-side axis exists and yMin is exactly 0, the
					// secondary axis also starts at 0.
					if (this.Items.Any((GraphItemObj x) => x.Axis == GraphItemObj.AxisType.Y2))
					{
						this.YAxes.Add(new Axis
						{
							Name = string.Join(", ", this.Items.Where((GraphItemObj x) => x.Axis == GraphItemObj.AxisType.Y2).Select((GraphItemObj x) => document.App.LanguageSubstitution(x.Header))),
							Position = AxisPosition.End,
							SeparatorsPaint = null,
							NameTextSize = this.yTitleTextSize,
							TicksPaint = ((this.yTickSize > 0) ? SKSolidColorPaint(this.yTickColour, this.yTickSize) : null),
							NamePaint = SKSolidColorPaint(this.YTitleTextColour, this.yBoldTitle),
							LabelsPaint = SKSolidColorPaint(this.YLabelTextColour, this.yBoldLabel)
						});
						if (this.YAxes.FirstOrDefault((ICartesianAxis a) => a.Position == AxisPosition.Start) != null && this.yMin.HasValue && this.yMin == 0.0)
						{
							this.YAxes.Last().MinLimit = 0.0;
						}
					}
					// Groups holding any stacked item are drawn only as stacked series: stacked
					// columns from their Y items and stacked rows from their X items, stacked by
					// each item's Group. Other items in such a group add nothing.
					foreach (ValueTuple<int, List<PlanogramObj>, string, string, List<ValueTuple<GraphItemObj, int>>> series in enumerableSeries)
					{
						if (series.Item5.Any((ValueTuple<GraphItemObj, int> p) => p.Item1.SeriesType == GraphItemObj.SeriesTypes.StackedColumn || p.Item1.SeriesType == GraphItemObj.SeriesTypes.StackedRow))
						{
							foreach (ValueTuple<GraphItemObj, int> plotY in series.Item5.Where((ValueTuple<GraphItemObj, int> p) => p.Item1.Axis == GraphItemObj.AxisType.Y))
							{
								if (plotY.Item1.SeriesType == GraphItemObj.SeriesTypes.StackedColumn)
								{
									// A group colour set by a cross mode overrides the item
									// colour, so each planogram or classification gets its own
									// fill.
									this.Series.Add(new StackedColumnSeries<double>
									{
										Values = this.data.Select((ValueTuple<string, List<object>, List<double>> dataLine) => dataLine.Item3[plotY.Item2]).ToList<double>(),
										Name = document.App.LanguageSubstitution(plotY.Item1.Header + series.Item3),
										Fill = SKSolidColorPaint(string.IsNullOrEmpty(series.Item4) ? plotY.Item1.Colour : series.Item4),
										Stroke = ((plotY.Item1.LineThickness > 0.0) ? SKSolidColorPaint(plotY.Item1.LineColour, plotY.Item1.LineThickness) : null),
										Tag = plotY.Item1,
										StackGroup = plotY.Item1.Group
									});
								}
							}
							foreach (ValueTuple<GraphItemObj, int> plotX in series.Item5.Where((ValueTuple<GraphItemObj, int> p) => p.Item1.Axis == GraphItemObj.AxisType.X))
							{
								if (plotX.Item1.SeriesType == GraphItemObj.SeriesTypes.StackedRow)
								{
									this.Series.Add(new StackedRowSeries<double>
									{
										Values = this.data.Select((ValueTuple<string, List<object>, List<double>> dataLine) => dataLine.Item3[plotX.Item2]).ToList<double>(),
										Name = document.App.LanguageSubstitution(plotX.Item1.Header + series.Item3),
										Fill = SKSolidColorPaint(string.IsNullOrEmpty(series.Item4) ? plotX.Item1.Colour : series.Item4),
										Stroke = ((plotX.Item1.LineThickness > 0.0) ? SKSolidColorPaint(plotX.Item1.LineColour, plotX.Item1.LineThickness) : null),
										Tag = plotX.Item1,
										StackGroup = plotX.Item1.Group
									});
								}
							}
							continue;
						}
						// FirstOrDefault on a tuple yields (null, 0) when nothing matches, so the
						// tests below treat a pair as present when its item is non-null or its
						// index is non-zero.
						ValueTuple<GraphItemObj, int> plotX2 = series.Item5.FirstOrDefault((ValueTuple<GraphItemObj, int> p) => p.Item1.Axis == GraphItemObj.AxisType.X);
						ValueTuple<GraphItemObj, int> plotY2 = series.Item5.FirstOrDefault((ValueTuple<GraphItemObj, int> p) => p.Item1.Axis == GraphItemObj.AxisType.Y);
						ValueTuple<GraphItemObj, int> plotY3 = series.Item5.FirstOrDefault((ValueTuple<GraphItemObj, int> p) => p.Item1.Axis == GraphItemObj.AxisType.Y2);
						ValueTuple<GraphItemObj, int> plotZ3 = series.Item5.FirstOrDefault((ValueTuple<GraphItemObj, int> p) => p.Item1.Axis == GraphItemObj.AxisType.Z);
						if (plotX2.Item1 != null || plotX2.Item2 != 0)
						{
							// An X item and a Y item together mean a scatter or bubble plot, with
							// every row's values mapped to coordinates by index.
							if (plotY2.Item1 != null || plotY2.Item2 != 0)
							{
								int plotXIndex = plotX2.Item2;
								int plotYIndex = plotY2.Item2;
								List<int> indices2 = new List<int>
								{
								plotXIndex,
								plotYIndex
								};
								// An optional Colour item splits the points into one series per
								// distinct colour value.
								ValueTuple<GraphItemObj, int> colourItem = series.Item5.FirstOrDefault((ValueTuple<GraphItemObj, int> p) => p.Item1.Axis == GraphItemObj.AxisType.Colour);
								if (colourItem.Item1 != null || colourItem.Item2 != 0)
								{
									indices2.Add(colourItem.Item2);
									// The "GraphRowViewIndex" colour code gives every row its own
									// colour. Its value column is overwritten with the row
									// position 0, 1, 2 and so on, and a palette colour with the
									// row label as legend is registered under "=" plus that
									// position.
									if (colourItem.Item1.Code == "GraphRowViewIndex" && this.data.Count > 0)
									{
										int c2 = 0;
										this.data.Select((ValueTuple<string, List<object>, List<double>> x) => new
										{
											dataLine = x,
											index = c2++
										}).ToList().ForEach(v => v.dataLine.Item3[colourItem.Item2] = v.index);
										List<Color> colours3 = SpannerFunctions.GetColours(this.data.Count);
										colourItem.Item1.stringColours = new List<StringStringStringObj>();
										for (int c = 0; c < this.data.Count; c++)
										{
											List<StringStringStringObj> stringColours = colourItem.Item1.stringColours;
											string str = "=" + c;
											Color color = colours3[c];
											stringColours.Add(new StringStringStringObj(str, color.ToString(), this.data[c].Item1));
										}
									}
								}
								// Only rows that have values at every used index are plotted, so
								// the index lookups in the mappings stay in range.
								List<ValueTuple<string, List<object>, List<double>>> plotData = this.data.Where((ValueTuple<string, List<object>, List<double>> w) => w.Item3.Count > Enumerable.Max(indices2)).ToList<ValueTuple<string, List<object>, List<double>>>();
								GraphItemObj.SeriesTypes seriesType = plotY2.Item1.SeriesType;
								// The first Y item's series type decides the plot; types other
								// than Scatter and Bubble draw nothing for an X-and-Y group.
								if (seriesType == GraphItemObj.SeriesTypes.Scatter)
								{
									// With no colour item, one series holds all rows and is named
									// "X vs. Y". Tooltips show the row label and both values, and
									// a units caption is added only for a value index of 0.
									if (colourItem.Item1 == null && colourItem.Item2 == 0)
									{
										this.Series.Add(new ScatterSeries<ValueTuple<string, List<object>, List<double>>>
										{
											Values = plotData,
											Name = document.App.LanguageSubstitution(plotX2.Item1.Header) + " vs. " + document.App.LanguageSubstitution(plotY2.Item1.Header),
											Fill = SKSolidColorPaint(plotY2.Item1.Colour),
											Stroke = ((plotY2.Item1.LineThickness > 0.0) ? SKSolidColorPaint(plotY2.Item1.LineColour, plotY2.Item1.LineThickness) : null),
											Tag = plotY2.Item1,
											GeometrySize = plotY2.Item1.PointSize,
											Mapping = (ValueTuple<string, List<object>, List<double>> p, int i) => new Coordinate(p.Item3[plotXIndex], p.Item3[plotYIndex]),
											XToolTipLabelFormatter = (cp => cp.Model.Item1),
											YToolTipLabelFormatter = (cp => SpannerNumbers.FormattedString(plotX2.Item1.ValueStyle, cp.Model.Item3[plotXIndex], "0.## - ", " ") + ((plotXIndex == 0) ? SpannerGraphs.GetUnitsCaption(plotX2.Item1) : string.Empty) + SpannerNumbers.FormattedString(plotY2.Item1.ValueStyle, cp.Model.Item3[plotYIndex], ": 0.## - ", " ") + ((plotYIndex == 0) ? SpannerGraphs.GetUnitsCaption(plotY2.Item1) : string.Empty))
										});
										continue;
									}
									// Rows are grouped by their colour value. Each group's fill
									// comes from StringColour with SlateGray as the fallback, and
									// its legend name from StringColourLegend.
									foreach (IGrouping<double, ValueTuple<string, List<object>, List<double>>> grp in plotData.GroupBy((ValueTuple<string, List<object>, List<double>> p) => p.Item3[colourItem.Item2]))
									{
										string key = colourItem.Item1.StringColour(grp.Key, "SlateGray");
										string key2 = colourItem.Item1.StringColourLegend(grp.Key);
										this.Series.Add(new ScatterSeries<ValueTuple<string, List<object>, List<double>>>
										{
											Values = grp.ToArray<ValueTuple<string, List<object>, List<double>>>(),
											Name = document.App.LanguageSubstitution(key2),
											Fill = SKSolidColorPaint(key),
											Stroke = ((plotY2.Item1.LineThickness > 0.0) ? SKSolidColorPaint(plotY2.Item1.LineColour, plotY2.Item1.LineThickness) : null),
											Tag = plotY2.Item1,
											GeometrySize = plotY2.Item1.PointSize,
											Mapping = (ValueTuple<string, List<object>, List<double>> p, int i) => new Coordinate(p.Item3[plotXIndex], p.Item3[plotYIndex]),
											XToolTipLabelFormatter = (cp => cp.Model.Item1),
											YToolTipLabelFormatter = (cp => SpannerNumbers.FormattedString(plotX2.Item1.ValueStyle, cp.Model.Item3[plotXIndex], "0.## - ", " ") + ((plotXIndex == 0) ? SpannerGraphs.GetUnitsCaption(plotX2.Item1) : string.Empty) + SpannerNumbers.FormattedString(plotY2.Item1.ValueStyle, cp.Model.Item3[plotYIndex], ": 0.## - ", " ") + ((plotYIndex == 0) ? SpannerGraphs.GetUnitsCaption(plotY2.Item1) : string.Empty))
										});
									}
									continue;
								}
								if (seriesType != GraphItemObj.SeriesTypes.Bubble)
								{
									continue;
								}
								// A bubble plot needs a Z item for size; without one the group is
								// skipped.
								if (plotZ3.Item1 == null && plotZ3.Item2 == 0)
								{
									continue;
								}
								int plotZIndex = plotZ3.Item2;
								// Without a colour item, the Z value is passed as each point's
								// weight, with bubbles drawn no smaller than 2.
								if (colourItem.Item1 == null && colourItem.Item2 == 0)
								{
									this.Series.Add(new ScatterSeries<ValueTuple<string, List<object>, List<double>>>
									{
										Values = plotData,
										Name = document.App.LanguageSubstitution(plotX2.Item1.Header) + " vs. " + document.App.LanguageSubstitution(plotY2.Item1.Header),
										Fill = SKSolidColorPaint(plotY2.Item1.Colour),
										Stroke = ((plotY2.Item1.LineThickness > 0.0) ? SKSolidColorPaint(plotY2.Item1.LineColour, plotY2.Item1.LineThickness) : null),
										Tag = plotY2.Item1,
										GeometrySize = plotY2.Item1.PointSize,
										Mapping = (ValueTuple<string, List<object>, List<double>> p, int i) => new Coordinate(p.Item3[plotXIndex], p.Item3[plotYIndex], p.Item3[plotZIndex]),
										XToolTipLabelFormatter = (cp => cp.Model.Item1),
										YToolTipLabelFormatter = (cp => SpannerNumbers.FormattedString(plotX2.Item1.ValueStyle, cp.Model.Item3[plotXIndex], "0.## - ", " ") + ((plotXIndex == 0) ? SpannerGraphs.GetUnitsCaption(plotX2.Item1) : string.Empty) + SpannerNumbers.FormattedString(plotY2.Item1.ValueStyle, cp.Model.Item3[plotYIndex], "0.## - ", " ") + ((plotYIndex == 0) ? SpannerGraphs.GetUnitsCaption(plotY2.Item1) : string.Empty) + SpannerGraphs.FormattedZValue(plotZ3.Item1, cp.Model.Item3[plotZIndex], "0.## (", ")")),
										MinGeometrySize = 2.0
									});
									continue;
								}
								// Skipping empty data keeps Max below from throwing on an empty
								// sequence.
								if (plotData.Count <= 0)
								{
									continue;
								}
								// With a colour item, every series gets one fixed size: the
								// group's largest Z divided by the overall largest Z, times
								// PointSize. With PointSize 30, an overall max of 200 and a group
								// max of 50, the group's points are 7.5.
								double mxbubble = plotData.Max((ValueTuple<string, List<object>, List<double>> m) => m.Item3[plotZIndex]);
								foreach (IGrouping<double, ValueTuple<string, List<object>, List<double>>> grp2 in plotData.GroupBy((ValueTuple<string, List<object>, List<double>> p) => p.Item3[colourItem.Item2]))
								{
									string key3 = colourItem.Item1.StringColour(grp2.Key, "SlateGray");
									string key4 = colourItem.Item1.StringColourLegend(grp2.Key);
									double mx = grp2.Max((ValueTuple<string, List<object>, List<double>> m) => m.Item3[plotZIndex]);
									this.Series.Add(new ScatterSeries<ValueTuple<string, List<object>, List<double>>>
									{
										Values = grp2.ToArray<ValueTuple<string, List<object>, List<double>>>(),
										Name = document.App.LanguageSubstitution(key4),
										Fill = SKSolidColorPaint(key3),
										Stroke = ((plotY2.Item1.LineThickness > 0.0) ? SKSolidColorPaint(plotY2.Item1.LineColour, plotY2.Item1.LineThickness) : null),
										Tag = plotY2.Item1,
										GeometrySize = mx * plotY2.Item1.PointSize / mxbubble,
										Mapping = (ValueTuple<string, List<object>, List<double>> p, int i) => new Coordinate(p.Item3[plotXIndex], p.Item3[plotYIndex]),
										XToolTipLabelFormatter = (cp => cp.Model.Item1),
										YToolTipLabelFormatter = (cp => SpannerNumbers.FormattedString(plotX2.Item1.ValueStyle, cp.Model.Item3[plotXIndex], "0.## - ", " ") + ((plotXIndex == 0) ? SpannerGraphs.GetUnitsCaption(plotX2.Item1) : string.Empty) + SpannerNumbers.FormattedString(plotY2.Item1.ValueStyle, cp.Model.Item3[plotYIndex], "0.## - ", " ") + ((plotYIndex == 0) ? SpannerGraphs.GetUnitsCaption(plotY2.Item1) : string.Empty) + SpannerGraphs.FormattedZValue(plotZ3.Item1, cp.Model.Item3[plotZIndex], "0.## (", ")")),
										MinGeometrySize = 2.0
									});
								}
								continue;
							}
						}
						// Without an X-and-Y pair, a Y item of Column type gives a column series;
						// other Y series types add nothing here.
						if (plotY2.Item1 != null || plotY2.Item2 != 0)
						{
							if (plotY2.Item1.SeriesType == GraphItemObj.SeriesTypes.Column)
							{
								this.Series.Add(new ColumnSeries<double>
								{
									Values = this.data.Select((ValueTuple<string, List<object>, List<double>> dataLine) => dataLine.Item3[plotY2.Item2]).ToList<double>(),
									Name = document.App.LanguageSubstitution(plotY2.Item1.Header + series.Item3),
									Fill = SKSolidColorPaint(string.IsNullOrEmpty(series.Item4) ? plotY2.Item1.Colour : series.Item4),
									Stroke = ((plotY2.Item1.LineThickness > 0.0) ? SKSolidColorPaint(plotY2.Item1.LineColour, plotY2.Item1.LineThickness) : null),
									Tag = plotY2.Item1
								});
							}
						}
						else
						{
							// Y2 column series scale against the second entry of YAxes, where the
							// Y2 axis sits when a primary Y axis was added before it.
							if (plotY3.Item1 != null || plotY3.Item2 != 0)
							{
								if (plotY3.Item1.SeriesType == GraphItemObj.SeriesTypes.Column)
								{
									this.Series.Add(new ColumnSeries<double>
									{
										Values = this.data.Select((ValueTuple<string, List<object>, List<double>> dataLine) => dataLine.Item3[plotY3.Item2]).ToList<double>(),
										Name = document.App.LanguageSubstitution(plotY3.Item1.Header + series.Item3),
										Fill = SKSolidColorPaint(string.IsNullOrEmpty(series.Item4) ? plotY3.Item1.Colour : series.Item4),
										Stroke = ((plotY3.Item1.LineThickness > 0.0) ? SKSolidColorPaint(plotY3.Item1.LineColour, plotY3.Item1.LineThickness) : null),
										Tag = plotY3.Item1,
										ScalesYAt = 1
									});
								}
							}
							else
							{
								// Only an X item of Row type gives a row series, read from that
								// item's value index.
								if (plotX2.Item1 != null || plotX2.Item2 != 0)
								{
									if (plotX2.Item1.SeriesType == GraphItemObj.SeriesTypes.Row)
									{
										this.Series.Add(new RowSeries<double>
										{
											Values = this.data.Select((ValueTuple<string, List<object>, List<double>> dataLine) => dataLine.Item3[plotX2.Item2]).ToList<double>(),
											Name = document.App.LanguageSubstitution(plotX2.Item1.Header + series.Item3),
											Fill = SKSolidColorPaint(string.IsNullOrEmpty(series.Item4) ? plotX2.Item1.Colour : series.Item4),
											Stroke = ((plotX2.Item1.LineThickness > 0.0) ? SKSolidColorPaint(plotX2.Item1.LineColour, plotX2.Item1.LineThickness) : null),
											Tag = plotX2.Item1
										});
									}
								}
							}
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Errors are reported through the document's application, and the chart keeps whatever
			// was built before the failure. With a null document the exception is swallowed here.
			if (document != null)
			{
				document.App.ProcessError(ex);
			}
		}
	}
}
}
