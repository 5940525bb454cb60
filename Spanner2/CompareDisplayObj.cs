/*
 * Builds table views comparing two planograms, a comparison plan and the selected one, and exposes
 * them to a WPF view through change notifications. Refresh picks a builder from the Type string.
 * Each builder clears and refills Cells, a list of rows of cell objects, and some also rebuild
 * Headers, using the properties list as column definitions. When FilterMe is set, the builders
 * also apply the document's product filter. SortByFirstText and SortBy reorder the rows already
 * built, switching direction when the rows are already in the order they would produce. The
 * properties list must be assigned before any builder runs, since each builder iterates it.
 */
using System.Windows;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Reflection.Emit;
using System;

namespace Spanner2
{
	public class CompareDisplayObj : INotifyPropertyChanged
	{
		private string type;
		/// <summary>
		/// Public field that nothing in this class reads or writes after initialisation.
		/// </summary>
		public double storeMaxHeight = 300;
		private double maxHeight = 300;
		private bool filterMe = true;
		/// <summary>
		/// Column definitions for every view; entries with a non-empty sort and a non-null property
		/// can also choose the product order.
		/// </summary>
		public List<CompareDisplayPropertyObj> properties;
		private DocumentObj document;
		public event PropertyChangedEventHandler? PropertyChanged;
		/// <summary>
		/// CallerMemberName fills in the calling property's name when no name is passed.
		/// </summary>
		private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
		{
			if(PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Lets outside code raise a change notification for any property name, including the
		/// derived ones such as Added or Removed.
		/// </summary>
		public void CallPropertyChanged(string propertyName)
		{
			NotifyPropertyChanged(propertyName);
		}
		public string Type
		{
			get
			{
				if(!String.IsNullOrEmpty(type))
				{
					return type;
				}
				else
				{
					return String.Empty;
				}
			}
			set
			{
				type = value;
				NotifyPropertyChanged("Type");
			}
		}

		public double MaxHeight
		{
			get
			{
				// NaN or non-positive heights are reported as 0 so bindings never receive an
				// unusable height.
				if(double.IsNaN(maxHeight) || maxHeight <= 0)
				{
					return 0.0;
				}
				return maxHeight;
			}
			// StarRow is derived from maxHeight, so its change must be announced here too.
			set
			{
				maxHeight = value;
				NotifyPropertyChanged("MaxHeight");
				NotifyPropertyChanged("StarRow");
			}
		}
		public GridLength StarRow
		{
			get
			{
				// This tests the raw field, so NaN or infinity gives an Auto row even though
				// MaxHeight reports 0 for NaN.
				if(!double.IsFinite(maxHeight))
				{
					return new GridLength(1, GridUnitType.Auto);
				}
				else
				{
					return new GridLength(1, GridUnitType.Star);
				}

			}
		}
		public bool FilterMe
		{
			get
			{
				return filterMe;
			}
			set
			{
				filterMe = value;
				NotifyPropertyChanged("FilterMe");
			}
		}
		public DocumentObj Document
		{
			get
			{
				return document;
			}
			set
			{
				document = value;
				NotifyPropertyChanged("Document");
			}
		}

		public ObservableCollection<ObservableCollection<CompareDisplayCellObj>> Cells { get; } = new ObservableCollection<ObservableCollection<CompareDisplayCellObj>>();

		// The Added and Removed lists are read from Cells, so they change with it.
		public CompareDisplayObj()
		{
			Cells.CollectionChanged += (s, e) => { NotifyPropertyChanged("Added"); NotifyPropertyChanged("Removed"); };
		}

		public ObservableCollection<CompareDisplayCellObj> Headers { get; } = new ObservableCollection<CompareDisplayCellObj>();

		public IEnumerable<IEnumerable<CompareDisplayCellObj>> Added
		{
			get
			{
				// A row counts as added when any of its cells carries a planogram that is its
				// document's selected planogram; SetProductsChanged sets that planogram on each
				// cell.
				return Cells.Where(rw => rw.Any(cll => cll.Planogram != null && cll.Planogram == cll.Planogram.Doc.SelectedPlanogram));
			}
		}
		public IEnumerable<IEnumerable<CompareDisplayCellObj>> Removed
		{
			get
			{
				// Same test as Added, but against the document's comparison plan.
				return Cells.Where(rw => rw.Any(cll => cll.Planogram != null && cll.Planogram == cll.Planogram.Doc.ComparisonPlan));
			}
		}

		public void Refresh()
		{
			// Both planograms and the document are needed; otherwise nothing is rebuilt and Cells
			// keeps its previous rows.
			if(document != null && document.ComparisonPlan != null && document.SelectedPlanogram != null)
			{
				Refresh(document.ComparisonPlan,document.SelectedPlanogram);
			}
		}

		public void Refresh(PlanogramObj compare, PlanogramObj selected)
		{
			// The checks are independent ifs on exact strings; an unrecognised Type leaves Cells
			// and Headers unchanged.
			if(Type == "Planogram Summary")
			{
				MakePlanogramSummary(compare, selected);
			}
			if (Type == "Products Changed")
			{
				SetProductsChanged(compare, selected);
			}
			if (Type == "Product Details")
			{
				MakeProductDetails(compare, selected);
			}
			if (Type == "Classification Summary")
			{
				MakeClassificationSummary(compare, selected);
			}

		}

		/// <summary>
		/// Produces one row per property that has a PropertyInfo, with the comparison plan's cell
		/// first and the selected plan's cell second; Headers is left as it was.
		/// </summary>
		public void MakePlanogramSummary(PlanogramObj compare, PlanogramObj selected)
		{
			Cells.Clear();
			foreach (CompareDisplayPropertyObj prop in properties)
			{
				ObservableCollection<CompareDisplayCellObj> rw = new ObservableCollection<CompareDisplayCellObj>();
				if(prop.property != null)
				{
					rw.Add(new CompareDisplayCellObj(prop, compare));
					rw.Add(new CompareDisplayCellObj(prop, selected));
					Cells.Add(rw);
				}
			}
		}

		/// <summary>
		/// Sorts by reading the property through reflection. Only string, int, long and double
		/// properties are handled, and only the direction "A" produces a sorted list. Any other
		/// type or direction returns the input list in its given order.
		/// </summary>
		List<ProductObj> SortProducts(List<ProductObj> products, PropertyInfo property, string direction)
		{
			if (property.PropertyType.Name == "String")
			{
				IEnumerable<(ProductObj pr, string sortBy)> sorter = products.Select(pr => (pr: pr, sortBy: (string)property.GetValue(pr)));
				if (direction == "A")
				{
					return sorter.OrderBy(fn => fn.sortBy).Select(fn => fn.pr).ToList();
				}
			}
			else if (property.PropertyType.Name == "Int32")
			{
				IEnumerable<(ProductObj pr, int sortBy)> sorter = products.Select(pr => (pr: pr, sortBy: (int)property.GetValue(pr)));
				if (direction == "A")
				{
					return sorter.OrderBy(fn => fn.sortBy).Select(fn => fn.pr).ToList();
				}
			}
			else if (property.PropertyType.Name == "Int64")
			{
				IEnumerable<(ProductObj pr, long sortBy)> sorter = products.Select(pr => (pr: pr, sortBy: (long)property.GetValue(pr)));
				if (direction == "A")
				{
					return sorter.OrderBy(fn => fn.sortBy).Select(fn => fn.pr).ToList();
				}
			}
			else if(property.PropertyType.Name == "Double")
			{
				IEnumerable<(ProductObj pr, double sortBy)> sorter = products.Select(pr => (pr: pr, sortBy: (double)property.GetValue(pr)));
				if (direction == "A")
				{
					return sorter.OrderBy(fn => fn.sortBy).Select(fn => fn.pr).ToList();
				}
			}
			return products;

		}

		public void SetProductsChanged(PlanogramObj compare, PlanogramObj selected)
		{
			Cells.Clear();
			// Added products are those placed in the selected plan but not in the comparison plan;
			// removed products are the reverse.
			List<ProductObj> added = selected.Positions().Select(psn => psn.Product).Except(compare.Positions().Select(psn => psn.Product)).Distinct().ToList();
			List<ProductObj> removed = compare.Positions().Select(psn => psn.Product).Except(selected.Positions().Select(psn => psn.Product)).Distinct().ToList();
			// The filter is applied only when FilterMe is on and the selected plan's document has
			// at least one filter entry.
			if (filterMe && selected.Doc.ProductFilter.Count > 0)
			{
				added = FilterProducts(added);
				removed = FilterProducts(removed);
			}
			// The first property with both a sort direction and a PropertyInfo sets the order;
			// without one, products are ordered by name.
			CompareDisplayPropertyObj? comparator = properties.FirstOrDefault(p => !string.IsNullOrEmpty(p.sort) && p.property != null);
			if(comparator != null)
			{
				added = SortProducts(added, comparator.property, comparator.sort);
				removed = SortProducts(removed, comparator.property, comparator.sort);
			}
			else
			{
				added = added.OrderBy(pr => pr.Name).ToList();
				removed = removed.OrderBy(pr => pr.Name).ToList();
			}
			// All added rows come before all removed rows, each group in the order chosen above.
			foreach (ProductObj product in added)
			{
				ObservableCollection<CompareDisplayCellObj> rw = new ObservableCollection<CompareDisplayCellObj>();
				foreach (CompareDisplayPropertyObj prop in properties)
				{
					// Setting Planogram on each cell is what lets the Added and Removed getters
					// tell the two groups apart.
					rw.Add(new CompareDisplayCellObj(prop, product) { Planogram = selected });
				}
				// With no properties defined, a single 200-wide cell showing the product name
				// keeps the row visible.
				if (rw.Count == 0)
				{
					rw.Add(new CompareDisplayCellObj(200, product.Name) { Product = product, Planogram = selected });
				}
				Cells.Add(rw);
			}

			foreach(ProductObj product in removed)
			{
				ObservableCollection<CompareDisplayCellObj> rw = new ObservableCollection<CompareDisplayCellObj>();
				foreach (CompareDisplayPropertyObj prop in properties)
				{
					rw.Add(new CompareDisplayCellObj(prop, product) { Planogram = compare });
				}
				if (rw.Count == 0)
				{
					rw.Add(new CompareDisplayCellObj(200, product.Name) { Product = product, Planogram = compare });
				}
				Cells.Add(rw);
			}
		}

		public void MakeProductDetails(PlanogramObj compare, PlanogramObj selected)
		{
			Cells.Clear();
			Headers.Clear();
			// Covers every product placed in either plan, each listed once.
			List<ProductObj> uProducts = compare.Positions().Select(psn => psn.Product).Union(selected.Positions().Select(psn => psn.Product)).Distinct().ToList();
			if(filterMe && uProducts.Count > 0 && selected.Doc.ProductFilter.Count > 0)
			{
				uProducts = FilterProducts(uProducts);
			}
			CompareDisplayPropertyObj? comparator = properties.FirstOrDefault(p => !string.IsNullOrEmpty(p.sort) && p.property != null);
			if (comparator != null)
			{
				uProducts = SortProducts(uProducts, comparator.property, comparator.sort);
			}
			else
			{
				uProducts = uProducts.OrderBy(pr => pr.Name).ToList();
			}
			// Headers carry their property so a header click can be passed to SortBy.
			foreach (CompareDisplayPropertyObj prop in properties)
			{
				Headers.Add(new CompareDisplayCellObj(prop.width, prop.Header) { prop = prop });
			}
			foreach (ProductObj product in uProducts)
			{
				ObservableCollection<CompareDisplayCellObj> rw = new ObservableCollection<CompareDisplayCellObj>();
				foreach (CompareDisplayPropertyObj prop in properties)
				{
					rw.Add(new CompareDisplayCellObj(prop, product));
				}
				Cells.Add(rw);
			}
		}

		/// <summary>
		/// Each filter entry with no selections passes every product. Otherwise a product's
		/// classification at the entry's index must be in its selections exactly when InOut is
		/// true. So InOut true keeps only the selected values and InOut false drops them, and all
		/// entries must pass.
		/// </summary>
		List<ProductObj> FilterProducts(List<ProductObj> products)
		{
			if(products.Count == 0)
			{
				return products;
			}
			return products.Where(pr => document.ProductFilter.All(pf => pf.Selections.Count == 0 || pf.Selections.Contains(pr.Classifications[pf.ClassificationIndex]) == pf.InOut)).ToList();
		}

		/// <summary>
		/// Turns a cell value into a number for percentage totals: bool becomes 1 or 0, and any
		/// other non-numeric value, including null or a string, becomes 0.
		/// </summary>
		double ObjectToDouble(object obj)
		{
			if (obj is double)
			{
				return (double) obj;
			}
			else if (obj is int)
			{
				return Convert.ToDouble((int)obj);
			}
			else if (obj is long)
			{
				return Convert.ToDouble((long)obj);
			}
			else if (obj is bool)
			{
				if ((bool)obj)
				{
					return 1;
				}
				return 0;
			}
			return 0;
		}

		public void MakeClassificationSummary(PlanogramObj compare, PlanogramObj selected)
		{
			Cells.Clear();
			Headers.Clear();
			// Unlike the other builders, the filter check here reads the document field directly.
			List<ProductObj> uProducts = compare.Positions().Select(psn => psn.Product).Union(selected.Positions().Select(psn => psn.Product)).Distinct().ToList();
			if(filterMe && document.ProductFilter.Count > 0)
			{
				uProducts = FilterProducts(uProducts);
			}
			CompareDisplayPropertyObj? comparator = properties.FirstOrDefault(p => !string.IsNullOrEmpty(p.sort) && p.property != null);

			// With an out-of-range RowViewIndex the view stays empty, because Cells and Headers
			// were already cleared.
			if (document.RowViewIndex >= 0 && document.RowViewIndex < document.ClassificationHeadings.Count)
			{
				// Groups keep the order in which each classification value first appears among the
				// products.
				List<(string classification, List<ProductObj> products)> groups = uProducts.GroupBy(pr => pr.Classifications[document.RowViewIndex]).Select(g => (classification: g.Key, products: g.ToList())).ToList();
				// The label column width blends two estimates. The mean is a root-mean-square of
				// name lengths plus 2, at 6.5 per character. The max is the longest name at 6.5
				// per character plus 10. For names of 20 and 10 characters, max = 140 and mean =
				// sqrt((484 + 144) / 2) × 6.5 ≈ 115.2.
				double meanWidth = (groups.Count == 0) ? 50 : (Math.Sqrt(groups.Average(g => (g.classification.Length + 2) * (g.classification.Length + 2))) * 6.5);
				double maxWidth = (groups.Count == 0) ? 50 : ((groups.Max(g => g.classification.Length) * 6.5) + 10);
				double width;
				if(maxWidth < 100)
				{
					width = maxWidth;
				}
				else if(maxWidth < 200)
				{
					// Linear blend from maxWidth at 100 to meanWidth at 200; for the example
					// above, 0.4 × 115.2 + 0.6 × 140 ≈ 130.1.
					width = ((maxWidth - 100) * meanWidth / 100) + ((200 - maxWidth) * maxWidth / 100);
				}
				else
				{
					width = meanWidth;
				}
				Headers.Add(new CompareDisplayCellObj(width, document.ClassificationHeadings[document.RowViewIndex]));
				foreach (CompareDisplayPropertyObj prop in properties)
				{
					Headers.Add(new CompareDisplayCellObj(prop.width, prop.Header) { prop = prop });
				}
				foreach ((string classification, List<ProductObj> products) group in groups)
				{
					ObservableCollection<CompareDisplayCellObj> rw = new ObservableCollection<CompareDisplayCellObj>();
					// Column 0 of every row is the classification label, so property columns start
					// at index 1.
					rw.Add(new CompareDisplayCellObj(width, group.classification) { Background="DimGray", Foreground="White"});
					foreach (CompareDisplayPropertyObj prop in properties)
					{
						rw.Add(new CompareDisplayCellObj(prop, group.products));
					}
					Cells.Add(rw);
				}
				// pI tracks the property's column index, offset by one for the label column.
				int pI=1;
				foreach (CompareDisplayPropertyObj prop in properties)
				{
					if(!string.IsNullOrEmpty(prop.displayAs))
					{
						// A column with displayAs set is shown as each row's share of the column
						// total. For example, values 3 and 1 give a sum of 4, shown as 0.75 and
						// 0.25 in percent format.
						double sum = Cells.Sum(rw => ObjectToDouble(rw[pI].val));
						if(sum != 0)
						{
							// "Percent" uses no decimals, "Percent 2DP" uses two, and any other
							// non-empty displayAs uses one.
							string maskFormat = (prop.displayAs == "Percent")? "P0" : ((prop.displayAs == "Percent 2DP")? "P2" : "P1");
							foreach(ObservableCollection<CompareDisplayCellObj> rw in Cells)
							{
								rw[pI].Text = (ObjectToDouble(rw[pI].val) / sum).ToString(maskFormat);
							}
						}
						else
						{
							// A zero total would make every share a division by zero, so each cell
							// shows "-" instead.
							foreach (ObservableCollection<CompareDisplayCellObj> rw in Cells)
							{
								rw[pI].Text = "-";
							}
						}
					}
					pI++;
				}
			}
		}

		/// <summary>
		/// Orders rows by the text of their first cell, with empty rows sorting as empty text. If
		/// the rows are already ascending they become descending; otherwise they become ascending.
		/// </summary>
		public void SortByFirstText()
		{
			if(Cells.Count > 0)
			{
				if(Cells.Any( rw => rw.Count > 0))
				{
					List<ObservableCollection<CompareDisplayCellObj>> asc = Cells.Select(rw => (row: rw, sortBy: (rw.Count > 0) ? rw[0].Text : string.Empty)).OrderBy(fn => fn.sortBy).Select(fn => fn.row).ToList();
					List<ObservableCollection<CompareDisplayCellObj>> desc = Cells.Select(rw => (row: rw, sortBy: (rw.Count > 0) ? rw[0].Text : string.Empty)).OrderByDescending(fn => fn.sortBy).Select(fn => fn.row).ToList();
					if(Cells.SequenceEqual(asc))
					{
						// Clearing and re-adding raises CollectionChanged, which also refreshes
						// Added and Removed.
						Cells.Clear();
						desc.ForEach(rw => { Cells.Add(rw);});
					}
					else
					{
						Cells.Clear();
						asc.ForEach(rw => { Cells.Add(rw); });
					}
				}
			}
		}

		public void SortBy(CompareDisplayPropertyObj property)
		{
			if(Cells.Count > 0)
			{
				// For each row, takes the value of the cell linked to the given property, plus
				// that value's runtime type; rows without such a cell get null for both.
				List<(ObservableCollection<CompareDisplayCellObj> row, object val, Type type)> withType = Cells.Select(rw => (row: rw, sortBy: rw.FirstOrDefault(cll => cll.prop == property))).Select(fn => (row: fn.row, val: (fn.sortBy == null)?null:fn.sortBy.val)).Select(fn => (row: fn.row, val: fn.val, type: (fn.val == null)?null:fn.val.GetType())).ToList();
				if (withType.Any(fn => fn.type != null))
				{
					// The most common runtime type among non-null values decides how to compare.
					// On a tie, the type met first in row order wins, because GroupBy keeps
					// first-appearance order and the sort is stable.
					var most = withType.Where(fn => fn.type != null).GroupBy(fn => fn.type).Select(g => new { type = g.Key, count = g.Count() }).OrderByDescending(fn => fn.count).FirstOrDefault();
					if(most != null)
					{
						List<ObservableCollection<CompareDisplayCellObj>>? ascOne = null;
						List<ObservableCollection<CompareDisplayCellObj>>? descOne = null;
						if (most.type.Name == "Int32")
						{
							// Values of any other type, and nulls, sort as 0 here.
							ascOne = withType.OrderBy(fn => (fn.val is int) ? (int)fn.val : 0).Select(fn => fn.row).ToList();
							descOne = withType.OrderByDescending(fn => (fn.val is int) ? (int)fn.val : 0).Select(fn => fn.row).ToList();
						}
						else if (most.type.Name == "Int64")
						{
							ascOne = withType.OrderBy(fn => (fn.val is long) ? (long)fn.val : 0).Select(fn => fn.row).ToList();
							descOne = withType.OrderByDescending(fn => (fn.val is long) ? (long)fn.val : 0).Select(fn => fn.row).ToList();
						}
						else if (most.type.Name == "Double")
						{
							ascOne = withType.OrderBy(fn => (fn.val is double) ? (double)fn.val : 0).Select(fn => fn.row).ToList();
							descOne = withType.OrderByDescending(fn => (fn.val is double) ? (double)fn.val : 0).Select(fn => fn.row).ToList();

						}
						// Strings go ascending first and switch to descending on a repeat click,
						// the reverse of the numeric types below.
						if(most.type.Name == "String")
						{
							ascOne = withType.OrderBy(fn => (fn.val is string) ? (string)fn.val : string.Empty).Select(fn => fn.row).ToList();
							descOne = withType.OrderByDescending(fn => (fn.val is string) ? (string)fn.val : string.Empty).Select(fn => fn.row).ToList();
							if (Cells.SequenceEqual(ascOne))
							{
								Cells.Clear();
								descOne.ForEach(rw => { Cells.Add(rw); });
							}
							else
							{
								Cells.Clear();
								ascOne.ForEach(rw => { Cells.Add(rw); });
							}
							return;
						}
						// Numeric columns go descending first and switch to ascending on a repeat
						// click. If the most common type is none of those handled, both lists stay
						// null and the rows keep their order.
						if(ascOne != null && descOne != null)
						{
							if (Cells.SequenceEqual(descOne))
							{
								Cells.Clear();
								ascOne.ForEach(rw => { Cells.Add(rw); });
							}
							else
							{
								Cells.Clear();
								descOne.ForEach(rw => { Cells.Add(rw); });
							}
						}
					}
				}
			}
		}

	}
}
