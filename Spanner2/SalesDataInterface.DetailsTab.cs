/*
 * Builds and maintains the details tab of the sales data interface window. It reconciles imported
 * and ignored sheet names, then rebuilds the Details*Match collections from
 * DataInterface.savedMatches plus the user's current MeasureOutletTime and MatchOutlets rows.
 * Combo selections are written into each row's list of targets, and completed rows are saved back
 * to savedMatches. MatchProducts runs the DataInterface matching pipeline, refreshes the product
 * lists and fills the Excel sales index combos. Most methods send exceptions to
 * MainWindow.SharedApp.ProcessError instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Linq;
using System.Text.RegularExpressions;

namespace Spanner2
{
	public partial class SalesDataInterface : Window, INotifyPropertyChanged{

		#region
		List<MatchObj> spannerProductsMatch;
		List<MatchObj> productMatches;
		List<ImportProductObj> importedProducts;
		#endregion

		/// <summary>
		/// Rebuilds the tab's state from scratch, so calling it again does not accumulate rows.
		/// Saved matches are loaded first, then current selections are added unless an identical
		/// row is already present.
		/// </summary>
		void MakeDetailsTab(){
			try{
				// First some housekeeping i.e. try to update the IgnoreSheetNames, if neccessary
				if(DataInterface.SheetNames.Count == 0 && DataInterface.IgnoreSheetNames.Count > 0){
					RadioButton_IgnoreSheets.IsChecked = true;
				
				} else{
					RadioButton_SelectSheets.IsChecked = true;
				}
				// Sheet lists change only when at least one sheet is excluded. If IgnoreSheetNames
				// has entries it takes precedence and gains the excluded names; otherwise
				// SheetNames gains the included names; if both are empty nothing is recorded.
				// Names already present are not added twice.
				if(!DataSheets.All(ds => ds.Import)){
					if(DataInterface.IgnoreSheetNames.Count > 0){
						foreach(ImportSheetObj dsx in DataSheets){
							if(!dsx.Import){
								if(!DataInterface.IgnoreSheetNames.Contains(dsx.SheetName)){
									DataInterface.IgnoreSheetNames.Add(dsx.SheetName);
								}
							}
						}
					} else if(DataInterface.SheetNames.Count > 0){
						foreach(ImportSheetObj dsx in DataSheets){
							if(dsx.Import){
								if(!DataInterface.SheetNames.Contains(dsx.SheetName)){
									DataInterface.SheetNames.Add(dsx.SheetName);
								}
							}
						}
					}
				}
				// get ready to refresh the Group_DataInterface ItemsControl to facilitate things like ItemsControl_DataInterfaceSheetNames
				ItemsControl_DataInterfaceSheetNames.Items.Refresh();
				ItemsControl_DataInterfaceIgnoreSheetNames.Items.Refresh();
				// OK, let's get ready to load up DataInterfaceMatches, the container for the operation of this tab.
				DetailsMeasuresMatch.Clear();
				DetailsOutletsMatch.Clear();
				DetailsTimesMatch.Clear();
				DetailsMeasuresOutletsMatch.Clear();
				DetailsMeasuresTimesMatch.Clear();
				DetailsOutletsTimesMatch.Clear();
				DetailsMeasuresOutletsTimesMatch.Clear();
				// Each saved entry is (dimension, source name, chosen targets). Single-dimension
				// kinds need a non-empty first target. Combined kinds need at least two (or three)
				// targets, every one of them non-empty. Saved entries are not checked against each
				// other here.
				foreach((string, string, List<string>) svm in DataInterface.savedMatches){
					switch(svm.Item1){
						case "Measures":
							if((!string.IsNullOrEmpty(svm.Item2)) && (svm.Item3.Count > 0) && (!string.IsNullOrEmpty(svm.Item3[0]))){
								DetailsMeasuresMatch.Add(new StringStringObj(svm.Item2, svm.Item3[0]));
							}
							break;
						case "Outlets":
							if((!string.IsNullOrEmpty(svm.Item2)) && (svm.Item3.Count > 0) && (!string.IsNullOrEmpty(svm.Item3[0]))){
								DetailsOutletsMatch.Add(new StringStringObj(svm.Item2, svm.Item3[0]));
							}
							break;
						case "Time":
							if((!string.IsNullOrEmpty(svm.Item2)) && (svm.Item3.Count > 0) && (!string.IsNullOrEmpty(svm.Item3[0]))){
								DetailsTimesMatch.Add(new StringStringObj(svm.Item2, svm.Item3[0]));
							}
							break;
						case "Measures Outlets":
							// All checks every element, so an empty third target rejects a
							// two-target entry even though only the first two are used.
							if((!string.IsNullOrEmpty(svm.Item2)) && (svm.Item3.Count > 1) && svm.Item3.All(sp => !string.IsNullOrEmpty(sp))){
								DetailsMeasuresOutletsMatch.Add(new StringStringStringObj(svm.Item2, svm.Item3[0], svm.Item3[1]));
							}
							break;
						case "Measures Time":
							if((!string.IsNullOrEmpty(svm.Item2)) && (svm.Item3.Count > 1) && svm.Item3.All(sp => !string.IsNullOrEmpty(sp))){
								DetailsMeasuresTimesMatch.Add(new StringStringStringObj(svm.Item2, svm.Item3[0], svm.Item3[1]));
							}
							break;
						case "Outlets Time":
							if((!string.IsNullOrEmpty(svm.Item2)) && (svm.Item3.Count > 1) && svm.Item3.All(sp => !string.IsNullOrEmpty(sp))){
								DetailsOutletsTimesMatch.Add(new StringStringStringObj(svm.Item2, svm.Item3[0], svm.Item3[1]));
							}
							break;
						case "Measures Outlets Time":
							if((!string.IsNullOrEmpty(svm.Item2)) && (svm.Item3.Count > 2) && svm.Item3.All(sp => !string.IsNullOrEmpty(sp))){
							    DetailsMeasuresOutletsTimesMatch.Add(new ObservableCollection<string>([svm.Item2, svm.Item3[0], svm.Item3[1], svm.Item3[2]]));
							}
							break;
					}
				}
				// Current selections are added after the saved ones. For example, saved
				// ("Measures", "Value", ["Sales"]) and a current row ("Value", ["Sales"]) give one
				// row, while a current ("Value", ["Units"]) adds a second. There is no "Outlets"
				// case here because outlets come from MatchOutlets below.
				foreach((string dimension, string attribute, ObservableCollection<Tuple<string, List<string>>> mots) in MeasureOutletTime){
					foreach(Tuple<string, List<string>> tpl in mots){
						switch(dimension){
							case "Measures":
								// Refactoring, need to ensure it's not just a duplicate
								// Correcting a previous match by the user will leave a duplicate
								if((!string.IsNullOrEmpty(tpl.Item1)) && (tpl.Item2.Count > 0) && (!string.IsNullOrEmpty(tpl.Item2[0])) && (!DetailsMeasuresMatch.Any(dmm => dmm.String1 == tpl.Item1 && dmm.String2 == tpl.Item2[0]))){
									DetailsMeasuresMatch.Add(new StringStringObj(tpl.Item1, tpl.Item2[0]));
								}
								break;
							case "Time":
								if((!string.IsNullOrEmpty(tpl.Item1)) && (tpl.Item2.Count > 0) && (!string.IsNullOrEmpty(tpl.Item2[0])) && (!DetailsTimesMatch.Any(dtm => dtm.String1 == tpl.Item1 && dtm.String2 == tpl.Item2[0]))){
									DetailsTimesMatch.Add(new StringStringObj(tpl.Item1, tpl.Item2[0]));
								}
								break;
							case "Measures Outlets":
								if((!string.IsNullOrEmpty(tpl.Item1)) && (tpl.Item2.Count > 1) && (!string.IsNullOrEmpty(tpl.Item2[0])) && (!string.IsNullOrEmpty(tpl.Item2[1])) && (!DetailsMeasuresOutletsMatch.Any(fn => fn.String1 == tpl.Item1 && fn.String2 == tpl.Item2[0] && fn.String3 == tpl.Item2[1]))){
									DetailsMeasuresOutletsMatch.Add(new StringStringStringObj(tpl.Item1, tpl.Item2[0], tpl.Item2[1]));
								}
								break;
							case "Measures Time":
								if((!string.IsNullOrEmpty(tpl.Item1)) && (tpl.Item2.Count > 1) && (!string.IsNullOrEmpty(tpl.Item2[0])) && (!string.IsNullOrEmpty(tpl.Item2[1])) && (!DetailsMeasuresTimesMatch.Any(fn => fn.String1 == tpl.Item1 && fn.String2 == tpl.Item2[0] && fn.String3 == tpl.Item2[1]))){
									DetailsMeasuresTimesMatch.Add(new StringStringStringObj(tpl.Item1, tpl.Item2[0], tpl.Item2[1]));
								}
								break;
							case "Outlets Time":
								if((!string.IsNullOrEmpty(tpl.Item1)) && (tpl.Item2.Count > 1) && (!string.IsNullOrEmpty(tpl.Item2[0])) && (!string.IsNullOrEmpty(tpl.Item2[1])) && (!DetailsOutletsTimesMatch.Any(fn => fn.String1 == tpl.Item1 && fn.String2 == tpl.Item2[0] && fn.String3 == tpl.Item2[1]))){
									DetailsOutletsTimesMatch.Add(new StringStringStringObj(tpl.Item1, tpl.Item2[0], tpl.Item2[1]));
								}
								break;
							case "Measures Outlets Time":
								// Here tpl.Item2[0], [1] and [2] must all have been selected
								if((!string.IsNullOrEmpty(tpl.Item1)) && (tpl.Item2.Count > 2) && (!string.IsNullOrEmpty(tpl.Item2[0])) && (!string.IsNullOrEmpty(tpl.Item2[1])) && (!string.IsNullOrEmpty(tpl.Item2[2])) && (!DetailsMeasuresOutletsTimesMatch.Any(fn => fn.Count > 3 && fn[0] == tpl.Item1 && fn[1] == tpl.Item2[0] && fn[2] == tpl.Item2[1] && fn[3] == tpl.Item2[2]))){
									DetailsMeasuresOutletsTimesMatch.Add(new ObservableCollection<string> { tpl.Item1, tpl.Item2[0], tpl.Item2[1], tpl.Item2[2] });
								}
								break;
						}
					}
				}
				foreach(Tuple<string, List<string>> tpl in MatchOutlets){
					// Outlets always appear: an unmatched outlet with a name is shown as "ignore".
					// A matched pair already present is not added again.
					if(!string.IsNullOrEmpty(tpl.Item1) && (tpl.Item2.Count > 0) && (!string.IsNullOrEmpty(tpl.Item2[0])) && (!DetailsOutletsMatch.Any(dom => dom.String1 == tpl.Item1 && dom.String2 == tpl.Item2[0]))){
						DetailsOutletsMatch.Add(new StringStringObj(tpl.Item1, tpl.Item2[0]));
					} else if(!string.IsNullOrEmpty(tpl.Item1) && !((tpl.Item2.Count > 0) && (!string.IsNullOrEmpty(tpl.Item2[0])))){
						DetailsOutletsMatch.Add(new StringStringObj(tpl.Item1, "ignore"));
					}
				}
			} catch(Exception e){
				MainWindow.SharedApp.ProcessError(e);
			}
		}

		/// <summary>
		/// Writes the combo's choice into its slot of the row's target list, or blanks that slot
		/// when clearBox is set. The slot index is the position, among the row panel's children, of
		/// the child whose first visual child is this combo.
		/// </summary>
		void ComboBoxMatchUpdate(ComboBox comboBox, bool clearBox){
			try{
				if(comboBox.Tag is StackPanel){
					// Nothing happens unless the combo currently has a StringStringObj selected,
					// so the SelectionChanged raised by setting SelectedIndex to -1 below does no
					// further work.
					if(comboBox.SelectedItem is StringStringObj sso){
						StackPanel sp_p = comboBox.Tag as StackPanel;
						int cmborIndx = 0;
						string dimension = DimensionFromItem(sso);
						// The group used is the one whose rows include this combo's row.
						if(sp_p.DataContext is Tuple<string, List<string>> && MeasureOutletTime.Any(fn => fn.Item3.Any(r => ReferenceEquals(r, sp_p.DataContext)))){
							Tuple<string, string, ObservableCollection<Tuple<string, List<string>>>> dimTuple = MeasureOutletTime.First(fn => fn.Item3.Any(r => ReferenceEquals(r, sp_p.DataContext)));
							// The group's container is expected to hold a Grid whose first
							// ItemsControl lists that group's rows; it is used to refresh rows
							// that lose a value.
							DependencyObject ItemsControl_ItemContainer = ItemsControl_MeasureOutletTime.ItemContainerGenerator.ContainerFromItem(dimTuple);
							if(sp_p.DataContext is Tuple<string, List<string>> tpl){
								if(clearBox){
									// Clearing blanks the slot of the combo that was cleared.
									foreach(object o in sp_p.Children){
										// If no child matches, cmborIndx ends at the child count
										// and the bounds check below skips the assignment.
										if(o is DependencyObject dob && VisualTreeHelper.GetChildrenCount(dob) > 0 && VisualTreeHelper.GetChild(dob, 0) == comboBox){
											break;
										}
										cmborIndx++;
									}
									if(tpl.Item2.Count > cmborIndx){
										tpl.Item2[cmborIndx] = string.Empty;
									}
									comboBox.SelectedIndex = -1;
								} else{
									if(VisualTreeHelper.GetChildrenCount(ItemsControl_ItemContainer) > 0){
										DependencyObject border = VisualTreeHelper.GetChild(ItemsControl_ItemContainer, 0);
										if(border is Grid){
											if(((Panel)(border as Grid)).Children.OfType<ItemsControl>().FirstOrDefault() is ItemsControl ic){
												foreach(object o in sp_p.Children){
													if(o is DependencyObject && VisualTreeHelper.GetChildrenCount((DependencyObject)o) > 0){
														DependencyObject combo = VisualTreeHelper.GetChild((DependencyObject)o, 0);
														if(combo is not null && combo == comboBox){
															if(tpl.Item2.Count > cmborIndx){
																tpl.Item2[cmborIndx] = sso.String1;
   																// Keeps one target combination on one row. For
   																// example, if row B already holds ["Sales", "North"]
   																// and row A is set to the same values, B's slot at
   																// cmborIndx is blanked and B's combos are redrawn.
   																// Rows with any empty slot are left alone.
   																foreach(Tuple<string, List<string>> tpl2 in dimTuple.Item3.Where(fn => fn != tpl)){
																	if(tpl2.Item2.All(f2 => !string.IsNullOrEmpty(f2))){
																		if(Enumerable.Range(0, tpl2.Item2.Count).All(f2 => tpl.Item2.Count > f2 ? tpl.Item2[f2] == tpl2.Item2[f2] : false)){
																			tpl2.Item2[cmborIndx] = string.Empty;
																			RefreshUnmatchedCombos(tpl2, ic);
																		}	
																	}
																}
															}
														}
													}
													cmborIndx++;
												}
											}
										}
									}
								}
							}
						}
					}
				}
			} catch(Exception e){
				MainWindow.SharedApp.ProcessError(e);
			}
		}

		private void ComboBox_MatchMeasureOutletTime_SelectionChanged(object sender, SelectionChangedEventArgs e){
			try{
				if(sender is ComboBox){
					ComboBox cmb = sender as ComboBox;
					ComboBoxMatchUpdate(cmb, false);
					// Lets bindings on JellyMatchProductVisibility re-evaluate after the row lists
					// change.
					NotifyPropertyChanged("JellyMatchProductVisibility");
				}
			} catch(Exception ex){
				MainWindow.SharedApp.ProcessError(ex);
			}
		}

		/// <summary>
		/// Redraws the combos of one row so a blanked slot shows as empty. It expects the row
		/// container's first visual child to be a StackPanel holding an ItemsControl. It does
		/// nothing if the container has not been generated.
		/// </summary>
		void RefreshUnmatchedCombos(Tuple<string, List<string>> previousMatch, ItemsControl itemsControl){
			try{
				DependencyObject itemContainer = itemsControl.ItemContainerGenerator.ContainerFromItem(previousMatch);
				if(itemContainer is not null && VisualTreeHelper.GetChildrenCount(itemContainer) > 0){
					DependencyObject border = VisualTreeHelper.GetChild(itemContainer, 0);
					if(border is StackPanel){
						if(((Panel)(border as StackPanel)).Children.OfType<ItemsControl>().FirstOrDefault() is ItemsControl ic){
							ic.Items.Refresh();
						}
					}
				}
			} catch(Exception e){
				MainWindow.SharedApp.ProcessError(e);
			}
		}

		/// <summary>
		/// Checks the lists in the order Time, Measures, Outlets, so an item found in several
		/// reports the first; an item in none gives an empty string.
		/// </summary>
		string DimensionFromItem(StringStringObj itm){
			if(TimesDropDown.Contains(itm)){
				return "Time";
			} else if(MeasuresDropDown.Contains(itm)){
				return "Measures";
			} else if(OutletsDropDown.Contains(itm)){
				return "Outlets";
			} else{
				return string.Empty;
			}
		}

		private void RemoveBadMatches(){
			// Drops saved entries that contain any null or empty target. ToList takes a copy first
			// so the collection is not changed while it is being enumerated; entries with no
			// targets at all are kept.
			DataInterface.savedMatches.Where(sm => sm.Item3.Any(sp => string.IsNullOrEmpty(sp))).ToList().ForEach(bm => DataInterface.savedMatches.Remove(bm));
		}

		/// <summary>
		/// In group mode, saved entries of the same dimension are replaced by every row whose
		/// targets are all filled and whose source is not the Ignore name. The new tuple holds the
		/// row's own List, so later edits to that row also change the saved entry.
		/// </summary>
		private void JellyButton_SaveInterfaceMatch_Click(object sender, RoutedEventArgs e){
			try{
				if(sender is JellyButton jb){
					RemoveBadMatches();
					if(jb.DataContext is Tuple<string, string, ObservableCollection<Tuple<string, List<string>>>> dimension){
						DataInterface.savedMatches.Where(sm => sm.Item1 == dimension.Item1 && dimension.Item3.Any(fn => fn.Item1 == sm.Item2 && fn.Item1 != SpannerLanguage.Ignore && fn.Item2.All(sp => !string.IsNullOrEmpty(sp)))).ToList().ForEach(sm => DataInterface.savedMatches.Remove(sm));
						foreach(Tuple<string, List<string>> tpl in dimension.Item3.Where(fn => fn.Item2.All(sp => !string.IsNullOrEmpty(sp))).Where(fn => fn.Item1 != SpannerLanguage.Ignore).ToList()){
							DataInterface.savedMatches.Add(new (dimension.Item1, tpl.Item1, tpl.Item2));
						}
					} else if(jb.Tag is string && (string)jb.Tag == "Outlets"){
						foreach(Tuple<string, List<string>> mtch in MatchOutlets){
							if(DataInterface.savedMatches.Any(fn => fn.Item2 == mtch.Item1)){
								(string, string, List<string>) mtchToRemove = DataInterface.savedMatches.First(fn => fn.Item2 == mtch.Item1);
								DataInterface.savedMatches.Remove(mtchToRemove);
							}
							if(mtch.Item2.Count > 0 && string.IsNullOrEmpty(mtch.Item2[0])){
								DataInterface.savedMatches.Add(new("Outlets", mtch.Item1, ["ignore"]));
							} else{
								DataInterface.savedMatches.Add(new("Outlets", mtch.Item1, mtch.Item2));
							}
						}
					}
				}
			} catch(Exception ex){
				MainWindow.SharedApp.ProcessError(ex);
			}
		}

		private void MenuItem_DeleteMatch_Click(object sender, RoutedEventArgs e){
			try{
				if(sender is MenuItem mi){
					if(mi.Parent is ContextMenu cm){
						if(cm.PlacementTarget is ComboBox cmb){
							// The context menu's PlacementTarget is the combo that was
							// right-clicked, so this clears that combo's slot.
							ComboBoxMatchUpdate(cmb, true);
							NotifyPropertyChanged("JellyMatchProductVisibility");
						}
					}
				}
			} catch(Exception ex){
				MainWindow.SharedApp.ProcessError(ex);
			}
		}

		/// <summary>
		/// Resets the search criteria, builds header indices, aggregates time and outlets only when
		/// groups are defined, builds the summary indices, then matches. Only after that are the
		/// displayed lists refilled from DataInterface.
		/// </summary>
		private void MatchProducts(){
			try{
				spannerProductsIDCriteria = string.Empty;
				spannerProductsNameCriteria = [];
				importProductsIDCriteria = string.Empty;
				importProductsNameCriteria = [];
				DataInterface.MakeHeaderIndices();
				if(DataInterface.timeGroups is not null && DataInterface.timeGroups.Count > 0){
					DataInterface.AggregateTime();
				}
				if(DataInterface.outletGroups is not null && DataInterface.outletGroups.Count > 0){
					DataInterface.AggregateOutlets();
				}
				DataInterface.MakeHeaderIndicesSummary();
				DataInterface.MatchProducts();
				// group_MatchProducts
				ProductMatches.Clear();
				DataInterface.matches.OrderBy(fn => fn.Match).ToList().ForEach(mtch => ProductMatches.Add(mtch));   // This sets the list to display, we're done (same as ItemsSource = DataInterface.matches)
				ImportedProducts.Clear();
				DataInterface.ImportedProducts.ForEach(imp => ImportedProducts.Add(imp));
				SpannerProductsMatch.Clear();
				// Lists every document product once, marking AmMatched when it appears in at least
				// one match. For example, products [A, B] with two matches for A give A true and B
				// false.
				Doc.Products.GroupJoin(ProductMatches, pr => pr, pm => pm.Product, (pr, pm) => new { pr, cnt = pm.Count() }).ToList().ForEach(fn => SpannerProductsMatch.Add(new MatchObj{ Product = fn.pr, AmMatched = fn.cnt > 0 }));
				MakeExcelSalesIndexCombos();
			} catch(Exception e){
				MainWindow.SharedApp.ProcessError(e);
			}
		}

		private void JellyButton_MatchProduct_Click(object sender, RoutedEventArgs e){
			try{
				TabItem_MatchProducts.IsSelected = true;
			} catch(Exception ex){
				MainWindow.SharedApp.ProcessError(ex);
			}
		}

		/// <summary>
		/// Fills the measure, outlet and time combos from the import indices, then recalculates the
		/// sales index for the default selections.
		/// </summary>
		private void MakeExcelSalesIndexCombos(){
			try{
				ObservableCollection<string> measuresDrop = [];
				DataInterface.importMeasuresIndices.ForEach(indx => measuresDrop.Add(Doc.Measures[indx].ShortDescription));
				ComboBox_ExcelMeasure.ItemsSource = measuresDrop;
				ComboBox_ExcelMeasure.SelectedIndex = 0;
				ObservableCollection<string> outlets = [];
				foreach(int indx in DataInterface.importOutletsIndices){
					// Indices past the document's outlets point into addedOutlets. For example,
					// with 5 document outlets, index 6 reads addedOutlets[1].
					if(indx >= Doc.Outlets.Count){
						outlets.Add(DataInterface.addedOutlets[indx - Doc.Outlets.Count]);
					} else{
						outlets.Add(Doc.Outlets[indx]);
					}
				}
				ComboBox_ExcelOutlet.ItemsSource = outlets;
				ComboBox_ExcelOutlet.SelectedIndex = 0;
				ObservableCollection<string> times = [];
				foreach(int indx in DataInterface.importTimeIndices){
					// Indices 0 to 3 stand for Time1 and Time2, each with Previous or Latest. Any
					// other index adds no entry, so times can be shorter than importTimeIndices.
					switch(indx){
						case 0:
							times.Add(Doc.Time1.ToString() + " " + SpannerLanguage.Weeks + " " + Doc.Previous);
							break;
						case 1:
							times.Add(Doc.Time1.ToString() + " " + SpannerLanguage.Weeks + " " + Doc.Latest);
							break;
						case 2:
							times.Add(Doc.Time2.ToString() + " " + SpannerLanguage.Weeks + " " + Doc.Previous);
							break;
						case 3:
							times.Add(Doc.Time2.ToString() + " " + SpannerLanguage.Weeks + " " + Doc.Latest);
							break;
					}
				}
				ComboBox_ExcelTime.ItemsSource = times;
				// Prefers index 3, then 1, but only when every index produced an entry, so that
				// IndexOf lines up with the combo. For example, [1, 3] selects position 1, while
				// [3, 7] gives one entry and falls back to the first.
				if(DataInterface.importTimeIndices.Contains(3) && times.Count == DataInterface.importTimeIndices.Count){
					ComboBox_ExcelTime.SelectedIndex = DataInterface.importTimeIndices.IndexOf(3);
				} else if(DataInterface.importTimeIndices.Contains(1) && times.Count == DataInterface.importTimeIndices.Count){
					ComboBox_ExcelTime.SelectedIndex = DataInterface.importTimeIndices.IndexOf(1);
				}else if(times.Count > 0){
					ComboBox_ExcelTime.SelectedIndex = 0;
				}
				CalculateExcelSalesIndex();
			} catch(Exception ex){
				MainWindow.SharedApp.ProcessError(ex);
			}
		}
	}// FIN SalesDataInterface btw
}// FIN Spanner2
