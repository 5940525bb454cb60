/*
 * Rebuilds menu contents just before they appear, from the selected document, planogram and
 * selection. When the View menu opens, it regenerates the calculated-measure highlight and
 * number-format submenus, refreshes the custom highlight view, and sets the label and visibility
 * of the high-resolution save item from the first selected object. When an object context menu
 * opens, it works out which physical object the menu is for and shows or hides each tagged item to
 * suit that object. The find-in-list and swap-product items are finished later at idle priority by
 * helper methods. A number-format click writes the choice back to its measure and refreshes the
 * report and product matrix.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Data;
using System.Xml.Serialization;
using System.Windows.Threading;
using System.Text.Json;
using System;

namespace Spanner2
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		private void MenuItem_ViewSubmenuOpened(object sender, RoutedEventArgs e)
		{
			try {
				// Cleared before any check, so this runs on every submenu opening that reaches
				// this handler, nested ones included.
				dragable = false;
				// SubmenuOpened also arrives from nested submenus; comparing OriginalSource with
				// MenuItem_View limits the rebuild to the top-level View menu opening.
				if (SpannerApp.SelectedDocument != null && e.OriginalSource is MenuItem && (MenuItem)e.OriginalSource == MenuItem_View)
				{
					MenuItem_ClearTransparent3D.Visibility = SelectedPlanogramNotNull && SelectedPlanogram.Is3DInitialised ? Visibility.Visible : Visibility.Collapsed;

					// The submenu is rebuilt from scratch on every opening, so clearing first
					// stops entries from being duplicated.
					MenuItem_HighlightCalculatedMeasures.Items.Clear();

					// One parent item per distinct Group value, in the order GroupBy first meets
					// each group, with that group's measures as children.
					foreach (IGrouping<string, CalculatedMeasureObj> grp in SpannerApp.SelectedDocument.CalculatedMeasures.GroupBy(cm => cm.Group))
					{
						MenuItem mnu = new MenuItem() {
							Header = grp.Key,
						};
						foreach (CalculatedMeasureObj cm in grp)
						{
							// The shared MenuItem_MainMenu_Click handler gets the tag string and,
							// through DataContext, the measure the item stands for.
							MenuItem mnuDet = new MenuItem() {
								Tag = "HighlightCalculatedMeasure",
								Header = SpannerApp.VariableSubstitution(cm.Description),
								DataContext = cm
							};
							mnuDet.Click += MenuItem_MainMenu_Click;
							mnu.Items.Add(mnuDet);
						}

						MenuItem_HighlightCalculatedMeasures.Items.Add(mnu);
					}

					// Refresh product custom highlighting collection
					var colVuCustomClass = Resources["CollectionViewSource_CustomClassificationHighlight"];
					// View can be null before the source has been bound; refreshing re-applies its
					// sort and filter so entries match the current state.
					if (colVuCustomClass is CollectionViewSource && ((CollectionViewSource)colVuCustomClass).View != null)
					{
						((CollectionViewSource)colVuCustomClass).View.Refresh();
					}

					// The item is found by its tag; if no item has that tag, the whole resolution
					// block is skipped.
					MenuItem mnItemResolution = MenuItem_View.Items.OfType<MenuItem>().FirstOrDefault(itm => itm.Tag != null && itm.Tag is string && (string)itm.Tag == "HiResPositionsSelected");

					if (mnItemResolution != null)
					{
						if (SelectedPlanogramNotNull && SelectedPlanogram.Fittings.Count > 0)
						{
							// Needs at least one position somewhere on the planogram and a
							// non-empty selection; only the first selected object's type picks the
							// case below.
							if (SelectedPlanogram.Fittings.SelectMany(ft => ft.Positions).Count() > 0 && SelectedPlanogram.SelectedObjects.Count > 0)
							{
								var positions = SelectedPlanogram.Fittings.SelectMany(ft => ft.Positions);

								// Shared localized prefix; each case appends the words for what
								// will be saved.
								string header = SpannerLanguage.Save + " " + SpannerLanguage.High + " " + SpannerLanguage.Resolution + " " + SpannerLanguage.Image + " " + SpannerLanguage._for + " ";

								switch (SelectedPlanogram.SelectedObjects[0].typeIndex)
								{
									// Plural or singular wording depends on the selection count.
									// Visibility depends on whether any position's MidX falls
									// within the selected bays' span, taken over all selected
									// objects.
									case PhysicalObj.TypeIndexBay:
										if (SelectedPlanogram.SelectedObjects.Count > 1)
										{
											mnItemResolution.Header = header + SpannerLanguage.Positions + " " + SpannerLanguage.On + " " + SpannerLanguage.Selected + " " + SpannerLanguage.Bays;
										}
										else
										{
											mnItemResolution.Header = header + SpannerLanguage.Positions + " " + SpannerLanguage.On + " " + SpannerLanguage.Selected + " " + SpannerLanguage.Bay;
										}
										var selectedBay = (BayObj)SelectedPlanogram.SelectedObjects[0];

										// BayIndex 1 is treated as the first bay and Bays.Count as
										// the last; a lone bay is always shown because positions
										// were already found to exist.
										if (selectedBay.BayIndex == 1 && SelectedPlanogram.Bays.Count == 1)
										{
											mnItemResolution.Visibility = Visibility.Visible;
										}
										else if (selectedBay.BayIndex == 1)
										{
											// The first bay has no lower bound, so any position
											// left of its right edge counts. Example: selected bay
											// X2 = 100, a position with MidX 40 shows the item.
											var bayMaxX = SelectedPlanogram.SelectedObjects.Max(obj => obj.X2);
											mnItemResolution.Visibility = positions.Any(psn => psn.MidX < bayMaxX) ? Visibility.Visible : Visibility.Collapsed;
										}
										else if (selectedBay.BayIndex == SelectedPlanogram.Bays.Count)
										{
											// The last bay has no upper bound, so positions past
											// its right edge still count.
											var bayMinX = SelectedPlanogram.SelectedObjects.Min(obj => obj.X);
											mnItemResolution.Visibility = positions.Any(psn => psn.MidX >= bayMinX) ? Visibility.Visible : Visibility.Collapsed;
										}
										else
										{
											var bayMinX = SelectedPlanogram.SelectedObjects.Min(obj => obj.X);
											var bayMaxX = SelectedPlanogram.SelectedObjects.Max(obj => obj.X2);
											// Half-open range [min, max): with bays at 100–200 and
											// 200–300, a position with MidX 200 belongs to the
											// second bay only.
											mnItemResolution.Visibility = positions.Any(psn => psn.MidX >= bayMinX && psn.MidX < bayMaxX) ? Visibility.Visible : Visibility.Collapsed;
										}
										break;
									case PhysicalObj.TypeIndexFitting:
										// A fitting without positions has nothing to render, so
										// the item is hidden; otherwise the label ends with the
										// fitting's type text.
										if (((FittingObj)SelectedPlanogram.SelectedObjects[0]).Positions.Count > 0)
										{
											mnItemResolution.Visibility = Visibility.Visible;
											mnItemResolution.Header = header
												+ SpannerLanguage.Positions + " "
												+ SpannerLanguage.On + " "
												+ SpannerLanguage.Selected + " "
												+ ((FittingObj)SelectedPlanogram.SelectedObjects[0]).FittingType;
										}
										else
										{
											mnItemResolution.Visibility = Visibility.Collapsed;
										}
										break;
									case PhysicalObj.TypeIndexPosition:
										mnItemResolution.Visibility = Visibility.Visible;
										mnItemResolution.Header = header + SpannerLanguage.Selected + " " + SpannerLanguage.Position;
										break;
									default:
										mnItemResolution.Visibility = Visibility.Collapsed;
										break;
								}
							}
							else
							{
								mnItemResolution.Visibility = Visibility.Collapsed;
							}
						}
						else
						{
							mnItemResolution.Visibility = Visibility.Collapsed;
						}
					}

					// Only measures offering more than one format get a submenu; if none do, the
					// whole item is hidden.
					if (SpannerApp.SelectedDocument.Measures.Any(msr => msr.NumberFormats != null && msr.NumberFormats.Count > 1))
					{
						MenuItem_NumberFormat.Visibility = Visibility.Visible;
						MenuItem_NumberFormat.Items.Clear();
						foreach (MeasureObj msr in SpannerApp.SelectedDocument.Measures.Where(msr => msr.NumberFormats != null && msr.NumberFormats.Count > 1))
						{
							MenuItem mnu = new MenuItem() { Header = msr.ShortDescription, ToolTip = msr.LongDescription };
							foreach (NumberFormatObj nf in msr.NumberFormats)
							{
								// The tuple tag is what MenuItem_NumberFormat_Click reads back to
								// know which measure and format were picked.
								MenuItem mnuSet = new MenuItem() { Header = nf.Description, Tag = new Tuple<MeasureObj, NumberFormatObj>(msr, nf) };
								mnuSet.Click += MenuItem_NumberFormat_Click;
								// The measure's current format is marked with a green path icon.
								if (msr.SelectedNumberFormat != null && nf == msr.SelectedNumberFormat)
								{
									mnuSet.Icon = new System.Windows.Shapes.Path() { Data = Geometry.Parse("M0,7.5 L0.5,6.5 L1.5,6 L3.5,7.5 L4.5,8.5 L6.5,5.5 L8.5,3 L10.5,1 L12,0 L14,1 L11,4.5 L8,9 L7,11.5 L5,12 L3.5,11.5 L2.5,9.5"), Fill = Brushes.Green };
								}
								mnu.Items.Add(mnuSet);
							}
							MenuItem_NumberFormat.Items.Add(mnu);
						}
					}
					else
					{
						MenuItem_NumberFormat.Visibility = Visibility.Collapsed;
					}
				}
			}
			catch (System.Exception err)
			{
				// Exceptions go to SpannerApp.ProcessError rather than escaping the event handler.
				SpannerApp.ProcessError(err);
			}
		}

		private void MenuItem_NumberFormat_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is MenuItem)
				{
					MenuItem mnu = sender as MenuItem;
					if (mnu.Tag is Tuple<MeasureObj, NumberFormatObj>)
					{
						Tuple<MeasureObj, NumberFormatObj> tNfCol = mnu.Tag as Tuple<MeasureObj, NumberFormatObj>;
						// Clicking the format already selected does nothing, which avoids needless
						// refreshes.
						if (tNfCol.Item1.SelectedNumberFormat == null || tNfCol.Item1.SelectedNumberFormat != tNfCol.Item2)
						{
							tNfCol.Item1.SelectedNumberFormat = tNfCol.Item2;
							// Both views are refreshed so values shown there pick up the new
							// format.
							SpannerApp.RefreshReportIfShown();
							SpannerApp.RefeshProductMatrixIfShown();
						}
					}
				}
			}
			catch (Exception err)
			{
				SpannerApp.ProcessError(err);
			}
		}
		private void ContextMenu_DisplayedObject_Opened(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is ContextMenu)
				{
					ContextMenu contextMenu = sender as ContextMenu;

					// The object is found in this order: a FrontOnDrawingObj's ObjectOf, a
					// PhysicalObj DataContext, then the planogram's first selected object. It may
					// stay null, and then every object-specific item below collapses.
					PhysicalObj obj = null;
					if (contextMenu.DataContext is FrontOnDrawingObj)
					{
						FrontOnDrawingObj sd = contextMenu.DataContext as FrontOnDrawingObj;
						// If ObjectOf is not a PhysicalObj the cast throws and the catch below
						// reports it.
						obj = (PhysicalObj)sd.ObjectOf;
					}
					else if (contextMenu.DataContext is PhysicalObj)
					{
						obj = contextMenu.DataContext as PhysicalObj;
					}
					else if(SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null && SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Count > 0)
					{
						obj = SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects[0];
					}
					if (obj != null)
					{
						MenuItem mnuItemEditObj = contextMenu.Items.OfType<MenuItem>().FirstOrDefault(mI => mI.Tag is string && (string)mI.Tag == "EditObject");
						if (mnuItemEditObj != null)
						{
							mnuItemEditObj.Header = SpannerLanguage.Edit + " " + obj.SimpleTypeDescription;
						}
					}
					// Items without a string tag, or with a tag not handled below, keep whatever
					// visibility they had.
					foreach (MenuItem menuItem in contextMenu.Items.OfType<MenuItem>())
					{
						if (menuItem.Tag is string)
						{
							switch ((string)menuItem.Tag)
							{
								case "FindInList":
									if (obj != null && obj.typeIndex == PhysicalObj.TypeIndexPosition)
									{
										// Considered only when the Products tab is showing and the
										// product is not fully in view in the list. The final
										// decision is deferred, so until it runs the item keeps
										// its previous visibility.
										if (TabItem_Products.IsSelected && ProductListScrollBarShown(((PositionObj)obj).Product))
										{
											// ApplicationIdle priority lets the menu open first;
											// the check then runs once pending work on the current
											// dispatcher is done.
											Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
											{
												ShowHideFindInListMenuItem(menuItem, ((PositionObj)obj).Product);
											}), DispatcherPriority.ApplicationIdle);
										}
										else
										{
											menuItem.Visibility = Visibility.Collapsed;
										}
									}
									else
									{
										menuItem.Visibility = Visibility.Collapsed;
									}
									break;
								case "EditProduct":
								case "CloneProduct":
									if (obj != null && obj.typeIndex == PhysicalObj.TypeIndexPosition)
									{
										menuItem.Visibility = Visibility.Visible;
									}
									else
									{
										menuItem.Visibility = Visibility.Collapsed;
									}
									break;
								case "CloneFittingPositions":
									if (obj != null && obj.typeIndex == PhysicalObj.TypeIndexFitting)
									{
										menuItem.Visibility = Visibility.Visible;
									}
									else
									{
										menuItem.Visibility = Visibility.Collapsed;
									}
									break;
								case "CloneBayFittings":
								case "CloneBayFittingsPositions":
									if (obj != null && obj.typeIndex == PhysicalObj.TypeIndexBay)
									{
										menuItem.Visibility = Visibility.Visible;
									}
									else
									{
										menuItem.Visibility = Visibility.Collapsed;
									}
									break;
								case "JoinLeft":
									if (obj != null && obj.typeIndex == PhysicalObj.TypeIndexFitting)
									{
										FittingObj objF = (FittingObj)obj;
										// Needs another shelf whose right edge (X + Width) equals
										// this shelf's X, at the same top and angle. Example: this
										// shelf at X = 120 and a neighbour at X = 0 with Width 120
										// qualify. The doubles are compared for exact equality.
										if (objF.FittingType == "Shelf" && objF.Planogram.Fittings.Any(ft => ft.FittingType == "Shelf" && ft.TopOfFitting == objF.TopOfFitting && ft.X + ft.Width == objF.X && ft.AngleDown == objF.AngleDown))
										{
											menuItem.Visibility = Visibility.Visible;
										}
										else
										{
											menuItem.Visibility = Visibility.Collapsed;
										}
									}
									else
									{
										menuItem.Visibility = Visibility.Collapsed;
									}
									break;
								case "JoinRight":
									if (obj != null && obj.typeIndex == PhysicalObj.TypeIndexFitting)
									{
										FittingObj objF = (FittingObj)obj;
										// Mirror of JoinLeft: a shelf must start exactly at this
										// shelf's right edge.
										if (objF.FittingType == "Shelf" && objF.Planogram.Fittings.Any(ft => ft.FittingType == "Shelf" && ft.TopOfFitting == objF.TopOfFitting && ft.X == objF.X + objF.Width && ft.AngleDown == objF.AngleDown))
										{
											menuItem.Visibility = Visibility.Visible;
										}
										else
										{
											menuItem.Visibility = Visibility.Collapsed;
										}
									}
									else
									{
										menuItem.Visibility = Visibility.Collapsed;
									}
									break;
								case "SplitFittings":
									if (obj != null && obj.typeIndex == PhysicalObj.TypeIndexFitting)
									{
										FittingObj objF = (FittingObj)obj;
										// Counts bays that overlap the fitting's span. With strict
										// comparisons, a fitting from 80 to 150 overlaps bays
										// 0–100 and 100–200, so the item shows; a fitting from 0
										// to 100 only touches the second bay and does not.
										List<BayObj> bays = objF.Planogram.Bays.Where(b => b.X2 > objF.X && b.X < objF.X2).ToList();
										menuItem.Visibility = bays.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
									}
									else
									{
										menuItem.Visibility = Visibility.Collapsed;
									}
									break;
								case "FindPosition":
									// Finding another position only makes sense when the product
									// is placed more than once.
									if (obj != null && obj.typeIndex == PhysicalObj.TypeIndexPosition && ((PositionObj)obj).Product.Positions.Count > 1)
									{
										menuItem.Visibility = Visibility.Visible;
									}
									else
									{
										menuItem.Visibility = Visibility.Collapsed;
									}
									break;
								case "SwapProduct":
									if (SelectedPlanogramNotNull && obj != null && obj.typeIndex == PhysicalObj.TypeIndexPosition)
									{
										// Needs at least one other product with dimensions to swap
										// to, and a non-empty name on this product to score
										// against.
										if (SpannerApp.SelectedDocument.Products.Any(pr => pr != ((PositionObj)obj).Product && pr.HasDimensions) &&
											((PositionObj)obj).Product.Name.Length > 0)
										{
											menuItem.Visibility = Visibility.Visible;
											if (menuItem.Items.Count > 0)
											{
												// Old entries from a previous opening are cleared;
												// the new list is built at idle priority so scoring
												// every product does not hold up the menu.
												menuItem.Items.Clear();
											}
											{
												Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
												{
													AddSwapProductMenuItems(menuItem, ((PositionObj)obj).Product.Name);
												}), DispatcherPriority.ApplicationIdle);
											}
										}
										else
										{
											menuItem.Visibility = Visibility.Collapsed;
										}
									}
									else
									{
										menuItem.Visibility = Visibility.Collapsed;
									}
									break;
								case "TopView":
									// Shown only in the 3D tab, and only for Chest or Table
									// fittings.
									menuItem.Visibility = TabItem_3DView.IsSelected && obj != null && obj.typeIndex == PhysicalObj.TypeIndexFitting &&
										(((FittingObj)obj).FittingType == "Chest" || ((FittingObj)obj).FittingType == "Table") ? Visibility.Visible : Visibility.Collapsed;
									break;
								case "Temporary Position Image":
									// Offered only when images are shown and no highlight is
									// active, that is when the highlight type is "None".
									menuItem.Visibility = SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.ShowImages &&
										obj != null && obj.typeIndex == PhysicalObj.TypeIndexPosition &&
										obj.Planogram.Doc.Highlight.Type == "None" ? Visibility.Visible : Visibility.Collapsed;
									break;
								case "Copy Movement":
									// Only a finite, positive movement value can be copied.
									menuItem.Visibility = obj != null && obj.typeIndex == PhysicalObj.TypeIndexPosition && double.IsFinite(((PositionObj)obj).Movement) && ((PositionObj)obj).Movement > 0 ? Visibility.Visible : Visibility.Collapsed;
									break;
								case "Paste Movement":
									// Visible only if the clipboard text parses as a finite,
									// positive double; the parse uses the current culture.
									if (obj != null && obj.typeIndex == PhysicalObj.TypeIndexPosition && Clipboard.ContainsText() &&
										Double.TryParse(Clipboard.GetText(), out double cp) && Double.IsFinite(cp) && cp > 0)
									{
										menuItem.Visibility = Visibility.Visible;
									}
									else
									{
										menuItem.Visibility = Visibility.Collapsed;
									}
									break;
							}
						}
					}
				}
			}
			catch (System.Exception err)
			{
				SpannerApp.ProcessError(err);
			}
		}
		/// <summary>
		/// Scores every other named, dimensioned product by how similar its name is to productName,
		/// orders them best first, and adds up to 31 of them as child items. Each child's tag holds
		/// the ProductObj it stands for.
		/// </summary>
		private void AddSwapProductMenuItems(MenuItem menuItem, string productName)
		{
			List<(ProductObj pr, double score)> orderedScores = SpannerApp.SelectedDocument.Products.Where(pr => !String.IsNullOrEmpty(pr.Name) && pr.HasDimensions && pr.Name != productName).
							Select(pr => (pr, score: SpannerFunctions.SimilarDescriptionsScore(pr.Name, productName)))
							.OrderByDescending(fn => fn.score).ToList();

			// Capped at 31 entries; fewer when there are fewer candidates.
			for (int c = 0; c < Math.Min(31, orderedScores.Count); c++)
			{
				Image image = new Image() { Source = orderedScores[c].pr.MainImage, MaxHeight = 16, MaxWidth = 16 };
				RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
				MenuItem itm = new MenuItem();
				// Name, UPC and ID together tell apart products whose names score alike.
				itm.Header = orderedScores[c].pr.Name + ", " + orderedScores[c].pr.UPC + ", " + orderedScores[c].pr.ID;
				itm.Tag = orderedScores[c].pr;
				itm.Icon = image;
				if (orderedScores[c].pr.MainImage != null)
				{
					itm.Icon = new Image() { Source = orderedScores[c].pr.MainImage, MaxHeight = 16, MaxWidth = 16 };
				}
				menuItem.Items.Add(itm);
			}
		}
		/// <summary>
		/// Walks the list's visual tree (Border, ScrollViewer, ItemsPresenter,
		/// VirtualizingStackPanel) to decide whether the product's row is not fully in view. It
		/// returns false when there is no vertical scrollbar or the tree has a different shape.
		/// Example: panel height 400, row at Y = 380 with height 30, and 410 &gt; 400 gives true.
		/// </summary>
		private bool ProductListScrollBarShown(ProductObj product)
		{
			if (VisualTreeHelper.GetChildrenCount(ItemsControl_ProductList) >= 1)
			{
				DependencyObject decorator = VisualTreeHelper.GetChild(ItemsControl_ProductList, 0);
				if (decorator != null && decorator is Border)
				{
					ScrollViewer scrollViewer = ((Border)decorator).Child as ScrollViewer;
					if (scrollViewer != null && scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
					{
						ItemsPresenter itmPresenter = scrollViewer.Content as ItemsPresenter;
						if (itmPresenter != null)
						{
							var panelChild = VisualTreeHelper.GetChild(itmPresenter, 0);
							if (panelChild != null)
							{
								var stackPanel = panelChild as VirtualizingStackPanel;
								if (stackPanel != null)
								{

									var conprs = stackPanel.Children.OfType<ContentPresenter>().ToList();
									// A virtualizing panel only creates containers for rows near
									// the viewport, so a missing container means the row is
									// scrolled away and the result is true.
									if (conprs.Any(cp => cp.Content is ProductObj && (ProductObj)cp.Content == product))
									{
										ContentPresenter cp = conprs.First(cp => cp.Content is ProductObj && (ProductObj)cp.Content == product);
										Point point = cp.TransformToAncestor(stackPanel).Transform(new Point(0, 0));

										if (cp.ActualHeight + point.Y > stackPanel.ActualHeight)
										{
											return true;
										}
										else if (point.Y < 0.1)
										{
											return true;
										}
									}
									else
									{
										return true;
									}
								}
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Shows the item only if the product is in the source collection behind the
		/// SelectedDocumentProducts view. If the resource, its view or the source collection is
		/// missing, the item is collapsed.
		/// </summary>
		private void ShowHideFindInListMenuItem(MenuItem menuItem, ProductObj product)
		{
			var prds = Resources["SelectedDocumentProducts"];
			if (prds != null)
			{
				CollectionViewSource prdDataView = prds as CollectionViewSource;
				if (prdDataView != null && prdDataView.View != null && prdDataView.View.SourceCollection != null)
				{

					// SourceCollection is the view's underlying collection, so the check ignores
					// the view's filtering.
					List<ProductObj> prdsList = prdDataView.View.SourceCollection.OfType<ProductObj>().ToList();

					if (prdsList.Contains(product))
					{
						menuItem.Visibility = Visibility.Visible;
					}
					else
					{
						menuItem.Visibility = Visibility.Collapsed;
					}
				}
				else
				{
					menuItem.Visibility = Visibility.Collapsed;
				}
			}
			else
			{
				menuItem.Visibility = Visibility.Collapsed;
			}
		}
	}
}
