/*
 * Picks default measures from the document's sales data, scores products for substitution review,
 * builds the substitution gap list, and drives a product-picker popup that filters by typed words.
 * SetMeasures chooses a sales block index, then picks distribution, rate-of-sale and demand
 * measures, preferring ones with positive values in that block, and may set DurationIndex.
 * ProductSort and ProductBackground feed RefreshProductProductCheck. The text and button handlers
 * set fltr and the popup's Tag, then refresh the products view so
 * CollectionViewSource_Products_Filter runs again with the new words.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace Spanner2
{

    public partial class ManageSubstituteData : Window, INotifyPropertyChanged, IComponentConnector, IStyleConnector
	{

        private void SetMeasures()
		{
			try
			{
				if (Document != null)
				{
					PlanogramObj selectedPlanogram = Document.SelectedPlanogram;
					// Uses the planogram's outlet index, then the document default, then the same
					// two steps for the channel index.
					int num = ((selectedPlanogram == null || selectedPlanogram.SelectedOutletIndex == -1) ? Document.DefaultSelectedOutletIndex : Document.SelectedPlanogram.SelectedOutletIndex);
					if (num == -1)
					{
						PlanogramObj planogramObj = Document.SelectedPlanogram;
						num = ((planogramObj == null || planogramObj.SelectedChannelIndex == -1) ? Document.DefaultSelectedChannelIndex : Document.SelectedPlanogram.SelectedChannelIndex);
					}
					// Each product's Sales holds one block of Measures.Count * 4 values per index,
					// so block i starts at count * i.
					int count = Document.Measures.Count * 4;
					if (num == -1)
					{
						// With no outlet or channel chosen, this totals every product's finite
						// sales per outlet block so the busiest outlet can be used.
						List<double> list = (from i in Enumerable.Range(0, Document.Outlets.Count)
									  select (from pr in Document.Products
											  select (from n in Enumerable.Range(0, count)
													  select pr.Sales[count * i + n]).Where<double>((double d) => double.IsFinite(d)).Sum())
												 .Sum()).ToList<double>();
						if (list.Any((double d) => double.IsFinite(d) && d > 0))
						{
							// IndexOf returns the first maximum, so ties go to the lowest outlet.
							num = list.IndexOf(list.Max());
						}
						else
						{
							num = 0;
						}
					}
					int count2 = Document.Measures.Count;
					// Example: with 3 measures, count is 12, so for num = 2 data1 reads Sales[24 +
					// 3 + index] and data2 reads Sales[24 + 9 + index]. Measures with no positive
					// finite value in either slice are dropped.
					var list2 = (from msr in Document.Measures
								 select new
								 {
									 measure = msr,
									 data1 = (from pr in Document.Products
											  select pr.Sales[num * count + count2 + msr.index]).Where<double>((double d) => double.IsFinite(d)).ToList<double>(),
									 data2 = (from pr in Document.Products
											  select pr.Sales[num * count + 3 * count2 + msr.index]).Where<double>((double d) => double.IsFinite(d)).ToList<double>()
								 })
								.Where(fn => fn.data1.Any((double d) => d > 0)
									|| fn.data2.Any((double d) => d > 0)
								).ToList();
					List<string> list3 = new List<string>
					{
						"WTD",
						"NUM",
						"DIST",
						"DST"
					};
					// Exact code matches win over case-insensitive ones, and measures with data
					// win over the rest of Document.Measures.
					var distribution = list2.FirstOrDefault(msr => list3.Contains(msr.measure.Code)) ??
											list2.FirstOrDefault(msr => list3.Any((string st) => string.Equals(st, msr.measure.Code, StringComparison.OrdinalIgnoreCase)));

					if (distribution != null) DistributionMeasure = distribution.measure;
					else DistributionMeasure = Document.Measures.FirstOrDefault((MeasureObj msr) => list3.Contains(msr.Code)) ??
											Document.Measures.FirstOrDefault((MeasureObj msr) => list3.Any((string s) => string.Equals(s, msr.Code, StringComparison.OrdinalIgnoreCase))) ??
											Document.Measures.FirstOrDefault<MeasureObj>();

					List<string> list4 = new List<string>
					{
						"VALROSW",
						"VALROSN",
						"VOLROSW",
						"VOLROSN",
						"UNTROSW",
						"UNTROSN",
						"ROS"
					};
					var rateOfSale = list2.FirstOrDefault(msr => list4.Contains(msr.measure.Code)) ??
											list2.FirstOrDefault(msr => list4.Any((string st) => string.Equals(st, msr.measure.Code, StringComparison.OrdinalIgnoreCase)));

					// The last fallback takes any measure other than the distribution measure, so
					// the two differ when possible.
					if (rateOfSale != null) RateOfSaleMeasure = rateOfSale.measure;
					else RateOfSaleMeasure = Document.Measures.FirstOrDefault((MeasureObj msr) => list4.Contains(msr.Code)) ??
											Document.Measures.FirstOrDefault((MeasureObj msr) => list4.Any((string s) => string.Equals(s, msr.Code, StringComparison.OrdinalIgnoreCase))) ??
											Document.Measures.FirstOrDefault((MeasureObj msr) => msr != distributionMeasure);

					List<string> list5 = new List<string>
					{
						"VALUE",
						"VAL",
						"VOLUME",
						"VOL",
						"UNITS",
						"UNT"
					};
					var demand = list2.FirstOrDefault(msr => list5.Contains(msr.measure.Code)) ??
											list2.FirstOrDefault(msr => list5.Any((string st) => string.Equals(st, msr.measure.Code, StringComparison.OrdinalIgnoreCase)));

					// The last fallback avoids both measures already chosen.
					if (demand != null) DemandMeasure = demand.measure;
					else DemandMeasure = Document.Measures.FirstOrDefault((MeasureObj msr) => list5.Contains(msr.Code)) ??
											Document.Measures.FirstOrDefault((MeasureObj msr) => list5.Any((string s) => string.Equals(s, msr.Code, StringComparison.OrdinalIgnoreCase))) ??
											Document.Measures.FirstOrDefault((MeasureObj msr) => msr != distributionMeasure && msr != rateOfSaleMeasure);

					if (distributionMeasure != null || rateOfSaleMeasure != null || demandMeasure != null)
					{
						var list6 = (from fn in list2
									 where fn.measure == distributionMeasure
									 || fn.measure == rateOfSaleMeasure
									 || fn.measure == demandMeasure
									 select fn).ToList();
						// Counts how many of the chosen measures have values in the first slice;
						// the next check compares this with the second slice.
						int v = (from fn in list6
								 where fn.data1.Count > 0
								 select fn).Count();
						// When no chosen measure has data, both counts are 0 and DurationIndex is
						// still set to 1; otherwise DurationIndex is left as it was.
						if ((from fn in list6
							 where fn.data2.Count > 0
							 select fn).Count() >= v)
						{
							DurationIndex = 1;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Errors are reported rather than thrown, so opening the window does not fail on
				// bad data.
				MainWindow.SharedApp.ProcessError(ex, null, false);
			}
		}

        /// <summary>
        /// Returns a score from 0 to 7. Three base points come from zero total demand, zero lost
        /// demand and no substitutes; being on the selected planogram, having positions and having
        /// sales add points only once a base point exists; subsOf being empty adds one more.
        /// Example: zero total demand, with positions, no sales, cited by others gives 2.
        /// </summary>
        private int ProductSort(ProductObj product, List<ProductObj> subsOf)
		{
			int num = 0;
			if (product.Substitutes[selectedSubstituteIndex].totalDemand <= 0)
			{
				num++;
			}
			if (product.Substitutes[selectedSubstituteIndex].lostDemand <= 0)
			{
				num++;
			}
			if (product.Substitutes[selectedSubstituteIndex].Substitutes.Count == 0)
			{
				num++;
			}
			if (num > 0 && Document.SelectedPlanogram != null && product.OnSelectedPlanogram)
			{
				num++;
			}
			if (num > 0 && product.Positions.Count > 0)
			{
				num++;
			}
			if (num > 0 && product.Sales[salesIndex] > 0)
			{
				num++;
			}
			if (subsOf.Count == 0)
			{
				num++;
			}
			return num;
		}

		/// <summary>
		/// Maps each score from ProductSort to a fixed colour string; scores outside 0 to 7 fall
		/// back to White, as 0 does.
		/// </summary>
		private string ProductBackground(int productSort)
		{
			switch (productSort)
			{
				case 0:
					return "White";
				case 1:
					return "#FFFFFFE0";
				case 2:
					return "#FFFFFFC0";
				case 3:
					return "#FFFFFFA0";
				case 4:
					return "#FFFFE0A0";
				case 5:
					return "#FFFFC0A0";
				case 6:
					return "#FFFFA0A0";
				case 7:
					return "#FFFF8080";
				default:
					return "White";
			}
		}

		public void RefreshProductSubstituteSummary()
		{
			try
			{
				// Clearing first keeps a bound list from holding gaps from an earlier substitute
				// index.
				SubstitutionGaps.Clear();
				(from sg in (from g 
							 in (from pr 
								 in Document.Products
								 from sv 
								 in pr.Substitutes[selectedSubstituteIndex].Substitutes
								 where sv.Product == null && !string.IsNullOrEmpty(sv.ID)
								 select new { product = pr, substitute = sv })
							 .GroupBy(fn => fn.substitute.ID)
				select new SubstitutionGapObj
				{
					ID = g.Key,
					index = selectedSubstituteIndex,
					products = g.Select(fn => fn.product).ToList<ProductObj>(),
					substitutionValues = g.Select(fn => fn.substitute).ToList<SubstitutionObj.SubstitutionValueObj>(),
					SalesIndex = salesIndex
				})
				orderby sg.TransferredDemand descending
				select sg).ToList<SubstitutionGapObj>().ForEach(delegate (SubstitutionGapObj sg)
				{
					SubstitutionGaps.Add(sg);
				});
			}
			catch (Exception ex)
			{
				MainWindow.SharedApp.ProcessError(ex, null, false);
			}
		}

		private void RefreshProductProductCheck()
		{
			try
			{
				ProductSubstitutes.Clear();
				// The group join gives each product the list of products whose substitutes point
				// to it; products nobody cites get an empty list.
				List<Tuple<ProductObj, List<ProductObj>, StringStringStringObj>> list =
					(from pr in Document.Products
					 join fn1 in (from prd in Document.Products
								  from sv in prd.Substitutes[selectedSubstituteIndex].Substitutes
								  where sv.Product != null
								  select new { product = prd, substitute = sv }) on pr equals fn1.substitute.Product into fn2
					 select new Tuple<ProductObj, List<ProductObj>, StringStringStringObj>(pr, fn2.Select(f => f.product).ToList<ProductObj>(), new StringStringStringObj()))
					.ToList();
				list.ForEach(delegate (Tuple<ProductObj, List<ProductObj>, StringStringStringObj> tpl)
				 {
					 int num = ProductSort(tpl.Item1, tpl.Item2);
					 // The score is kept as text and sorted as text below; with only the digits 0
					 // to 7 that order matches numeric order.
					 tpl.Item3.String2 = num.ToString();
					 tpl.Item3.String1 = ProductBackground(num);
					 // Sales are formatted with the currently selected measure's number format at
					 // the current sales index.
					 tpl.Item3.String3 = SelectedMeasure.SelectedNumberFormat.ValueString(tpl.Item1.Sales[salesIndex]);
				 });
				using (IEnumerator<Tuple<ProductObj, List<ProductObj>, StringStringStringObj>> enumerator = (from tpl 
																											 in list
																											 orderby tpl.Item3.String2 descending
																											 select tpl).GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						Tuple<ProductObj, List<ProductObj>, StringStringStringObj> tpl2 = enumerator.Current;
						Tuple<ProductObj, List<ProductObj>, StringStringStringObj> tpl = tpl2;
						ProductSubstitutes.Add(tpl);
					}
				}
			}
			catch (Exception ex)
			{
				MainWindow.SharedApp.ProcessError(ex, null, false);
			}
		}

		private void CollectionViewSource_Products_Filter(object sender, FilterEventArgs e)
		{
            // A product passes when there are no filter words or its name contains every word,
            // ignoring case; "cola diet" matches "Diet Cola".
            if (fltr == null || fltr.Length == 0 || fltr.All((string s) => ((ProductObj)e.Item).Name.Contains(s, StringComparison.OrdinalIgnoreCase))) e.Accepted = true;
            else e.Accepted = false;
        }

		private void TextBox_SubstituteGapProduct_TextChanged(object sender, TextChangedEventArgs e)
		{
			try
			{
				TextBox textBox = sender as TextBox;
				if (textBox != null)
				{
					SubstitutionGapObj substitutionGapObj = textBox.DataContext as SubstitutionGapObj;
					// Skips text equal to the gap's chosen product name, so filling in a name does
					// not reopen the popup; also waits for at least two non-space characters
					// unless text was deleted.
					if (substitutionGapObj != null && (substitutionGapObj.Product == null || textBox.Text != substitutionGapObj.Product.Name) 
						&& (textBox.Text.Replace(" ", string.Empty).Length > 1 || e.Changes.Any((TextChange ch) => ch.RemovedLength > 0)))
					{
						// Splitting on spaces and dropping empty parts means repeated spaces do
						// not add empty filter words.
						fltr = (from s in textBox.Text.Split(" ")
								where !string.IsNullOrEmpty(s)
								select s).ToArray<string>();
						// The popup's Tag carries the gap being edited.
						Popup_SubstituteGapProducts.Tag = substitutionGapObj;
						RefreshProductsCollectionViewSource();
						Popup_SubstituteGapProducts.PlacementTarget = textBox;
						Popup_SubstituteGapProducts.IsOpen = true;
					}
				}
			}
			catch (Exception ex)
			{
				MainWindow.SharedApp.ProcessError(ex, null, false);
			}
		}

		private void RefreshProductsCollectionViewSource()
		{
			try
			{
				CollectionViewSource collectionViewSource = base.Resources["CollectionViewSource_Products"] as CollectionViewSource;
				// View can be null until the source is in use, so the refresh is skipped then.
				if (collectionViewSource != null) collectionViewSource.View?.Refresh();
			}
			catch (Exception ex)
			{
				MainWindow.SharedApp.ProcessError(ex, null, false);
			}
		}

		private void Button_SubstituteGapProduct_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Button button = sender as Button;
				if (button != null)
				{
					SubstitutionGapObj substitutionGapObj = button.DataContext as SubstitutionGapObj;
					if (substitutionGapObj != null)
					{
						// Clearing the filter makes the popup list every product.
						fltr = null;
						Popup_SubstituteGapProducts.Tag = substitutionGapObj;
						RefreshProductsCollectionViewSource();
						Grid grid = button.Parent as Grid;
						if (grid != null)
						{
							List<TextBox> list = grid.Children.OfType<TextBox>().ToList<TextBox>();
							// The popup is placed under the first text box beside the button when
							// one exists, matching where typing opens it.
							if (list.Count > 0) Popup_SubstituteGapProducts.PlacementTarget = list[0]; else Popup_SubstituteGapProducts.PlacementTarget = button;
						}
						else Popup_SubstituteGapProducts.PlacementTarget = button;
						Popup_SubstituteGapProducts.IsOpen = true;
					}
				}
			}
			catch (Exception ex)
			{
				MainWindow.SharedApp.ProcessError(ex, null, false);
			}
		}

	}

}
