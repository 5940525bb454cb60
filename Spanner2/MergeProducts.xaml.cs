/*
 * Runs a WPF dialog for merging products: the user picks one master product and any number of
 * products to fold into it. The constructor fills DocumentProducts with the document's products
 * that pass every active classification filter. It also preselects a master from the products
 * already selected in the list. Row clicks toggle Master or Merge, and deferred dispatcher calls
 * then clear competing masters and rebuild ButtonMessage, whose emptiness drives ButtonVisibility.
 * The button records a "Merge Products" action on the document, drops the merged rows and closes
 * the window once fewer than two remain.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Spanner2
	{
	/// <summary>
	/// Interaction logic for MergeProducts.xaml
	/// </summary>
	public partial class MergeProducts : Window, INotifyPropertyChanged
		{
		public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
            if (PropertyChanged != null)
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
		public DocumentObj Doc { get; set; }
		public ObservableCollection<SelectProduct> DocumentProducts { get; set; }
		private string buttonMessage;
		/// <summary>
		/// Setting the message also derives the visibility string: null or empty gives "Hidden",
		/// anything else "Visible", so the merge button shows only while there is something to
		/// merge.
		/// </summary>
		public string ButtonMessage { get => buttonMessage; set { buttonMessage = value; ButtonVisibility = string.IsNullOrEmpty(buttonMessage) ? "Hidden" : "Visible"; NotifyPropertyChanged("ButtonMessage"); } }
		private string buttonVisibility;
		public string ButtonVisibility { get => buttonVisibility; set { buttonVisibility = value; NotifyPropertyChanged("ButtonVisibility"); } }
		
		/// <summary>
		/// Words from the two search boxes, split on single spaces. They stay null until the user
		/// first types, so both filters accept every row until then.
		/// </summary>
		private string[] search1;
        private string[] search2;

        public MergeProducts(DocumentObj doc)
			{
			InitializeComponent();
            Doc = doc;
            // Assigns the backing field, so no change notification is raised; bindings read the
            // value once DataContext is set at the end of the constructor.
            buttonVisibility = "Hidden";
            DocumentProducts = new ObservableCollection<SelectProduct>();
			if(doc.ProductFilter == null || doc.ProductFilter.Count == 0)
				{
				foreach(var product in Doc.Products)
					{
					DocumentProducts.Add(new SelectProduct() { Product = product });
					}
				}
			else
				{
				foreach(var product in Doc.Products)
					{
					// A product is kept only if it passes every filter that has selections;
					// filters with empty Selections are skipped. InOut true requires the product's
					// classification at ClassificationIndex to be among the selections, and false
					// requires it not to be. For example, InOut false with Selections {"A"} drops
					// any product whose classification there is "A".
					bool sel = true;
					foreach(var filter in doc.ProductFilter)
						{
						if(filter.Selections.Count > 0)
							{
							if(filter.InOut)
								{
								if(!filter.Selections.Contains(product.Classifications[filter.ClassificationIndex]))
									{
									sel = false;
									break;
									}
								}
							else
								{
								if(filter.Selections.Contains(product.Classifications[filter.ClassificationIndex]))
									{
									sel = false;
									break;
									}
								}
							}
						}
					if(sel)
						DocumentProducts.Add(new SelectProduct() { Product = product });
					}
				}
			// The join maps list-selected products onto their wrappers, so selected products
			// removed by the filter are ignored. The result follows the order of Doc.Products, and
			// only the first match becomes master.
			if(doc.Products.Any(pr => pr.SelectedInList))
				{
				var plist = doc.Products.Where(pr => pr.SelectedInList).ToList().Join(DocumentProducts,
					sp => sp,
					dp => dp.Product,
					(sp, dp) => dp).ToList();
				if(plist.Count > 0)
					plist.First().Master = true;
				}
            // Set last, so bindings see the fully built collection and the preselected master.
            DataContext = this;
            }

        #region Master Swap Management

        /// <summary>
        /// Keeps a single master: every other row that is flagged as master is unflagged, and
        /// newMaster's own row is left alone.
        /// </summary>
        private void ClearOtherMasters(ProductObj newMaster)
            {
            foreach(SelectProduct selp in DocumentProducts)
                {
                if(selp.Master && selp.Product != newMaster)
                    selp.Master = false;
                }
            }

        /// <summary>
        /// No merge rows gives an empty message, which hides the button. One row names both
        /// products, as in "Merge X into Y". Two or more show the count instead of names.
        /// </summary>
        private void MakeButtonMessage(ProductObj newMaster)
            {
			var plist = DocumentProducts.Where(dp => dp.Merge).Select(dp => dp.Product).ToList();
			if(plist.Count == 0)
				ButtonMessage = String.Empty;
			else if (plist.Count == 1)
				ButtonMessage = $"{SpannerLanguage.Merge} {plist[0].Name} {SpannerLanguage.into} {newMaster.Name}";
			else
				ButtonMessage = $"{SpannerLanguage.Merge} {plist.Count.ToString()} {SpannerLanguage.Products} {SpannerLanguage.into} {newMaster.Name}";
			}private void MakeButtonMessage()
            {
			// The first flagged row is used as master; with none, the message is cleared.
			var master = DocumentProducts.FirstOrDefault(dp=>dp.Master);
			if(master == null)
				ButtonMessage = String.Empty;
			else 
				MakeButtonMessage(master.Product);
			}

        #endregion

        #region Search Management

        /// <summary>
        /// A "P1" tag routes the text to search1 and the first view. Any other non-null tag goes to
        /// search2 and the second view. Refresh reruns the matching Filter handler over every item.
        /// </summary>
        private void TextBox_Search_TextChanged(object sender, TextChangedEventArgs e)
            {
            try
                {
                TextBox txtBox = sender as TextBox;
                if(txtBox != null)
                    {
                    string tag = txtBox.Tag as string;
                    if(tag != null)
                        {
                        if(tag == "P1")
                            {
                            search1 = txtBox.Text.Split(" ");
                            var csv = this.Resources["CollectionViewSource_Products1"];
							if(csv != null)
								{
								CollectionViewSource collectionViewSource = csv as CollectionViewSource;
								if(collectionViewSource != null && collectionViewSource.View != null)
									collectionViewSource.View.Refresh();
								}
                            }
                        else
                            {
                            search2 = txtBox.Text.Split(" ");
                            var csv = this.Resources["CollectionViewSource_Products2"];
							if(csv != null)
								{
								CollectionViewSource collectionViewSource = csv as CollectionViewSource;
								if(collectionViewSource != null && collectionViewSource.View != null)
									collectionViewSource.View.Refresh();
								}
                            }
                        }
                    }
                }
            catch(Exception ex)
                {
				Doc.App.ProcessError(ex);
                }
            }

        /// <summary>
        /// An item is accepted when every search word occurs in its Name, UPC or ID, ignoring case
        /// under the current culture. For example, "cola 12" accepts a product named "Diet Cola"
        /// whose UPC contains "12". An empty word from doubled spaces matches anything.
        /// </summary>
        private void CollectionViewSource_Products1_Filter(object sender, FilterEventArgs e)
            {
            // set accepted = true if the item meets the filter criterion
			e.Accepted = (search1 == null || search1.Length == 0) ? true : search1.All(s => ((SelectProduct)e.Item).Product.Name.Contains(s, StringComparison.CurrentCultureIgnoreCase) || ((SelectProduct)e.Item).Product.UPC.Contains(s, StringComparison.CurrentCultureIgnoreCase) || ((SelectProduct)e.Item).Product.ID.Contains(s, StringComparison.CurrentCultureIgnoreCase));
            }
        /// <summary>
        /// Same rule as the first list, driven by search2.
        /// </summary>
        private void CollectionViewSource_Products2_Filter(object sender, FilterEventArgs e)
            {
            // set accepted = true if the item meets the filter criterion
			e.Accepted = (search2 == null || search2.Length == 0) ? true : search2.All(s => ((SelectProduct)e.Item).Product.Name.Contains(s, StringComparison.CurrentCultureIgnoreCase) || ((SelectProduct)e.Item).Product.UPC.Contains(s, StringComparison.CurrentCultureIgnoreCase) || ((SelectProduct)e.Item).Product.ID.Contains(s, StringComparison.CurrentCultureIgnoreCase));
            }

        #endregion

        #region Class Members

        /// <summary>
        /// Nothing happens unless a master exists and at least one row is marked Merge.
        /// </summary>
        private void JellyButton_Click(object sender, RoutedEventArgs e)
			{
            try
				{
                    var masterProduct = DocumentProducts.FirstOrDefault(dp => dp.Master);
                    if(masterProduct != null)
					{
                    var mergeProducts = DocumentProducts.Where(dp => dp.Merge).ToList();
                    if(mergeProducts.Count > 0)
						{
                        // The reference lists are built before AddAndDo is called. They pair each
                        // merged product with a copy of its Positions list, and each substitution
                        // value that points at the master with its current transferredDemand. A
                        // third list starts empty.
                        Doc.AddAndDo(new DoingObj(Doc)
							{ 
							doingAction = "Merge Products",
							targetObject = masterProduct.Product,
							referenceObject1 = mergeProducts.Select(sp => new Tuple<ProductObj, List<PositionObj>>(sp.Product, sp.Product.Positions.ToList())).ToList(),
							referenceObject2 = Doc.Products.SelectMany(pr => pr.Substitutes).SelectMany(sb => sb.Substitutes).Where(sv => sv.Product == masterProduct.Product).Select(sv => new Tuple<SubstitutionObj.SubstitutionValueObj, double>(sv, sv.transferredDemand)).ToList(), 
							referenceObject3 = new List<Tuple<SubstitutionObj, SubstitutionObj.SubstitutionValueObj, ProductObj>>() 
							});
                                
						// Only the merged rows are removed; the master row stays available for
						// further merges.
						mergeProducts.ForEach(sp => DocumentProducts.Remove(sp));
						
						// if all offered merge products have been merged, close the window
						if(DocumentProducts.Count < 2) Close();
						}
					} 
				}
            catch(Exception ex)
				{
				Doc.App.ProcessError(ex);
				}
			}

        private void Grid_Products1_MouseDown(object sender, MouseButtonEventArgs e)
            {
			try
				{
				if((sender as Grid)?.DataContext is SelectProduct sp)
                    {
                    // The SelectProduct setter clears Merge on this row when it becomes master.
                    sp.Master = !sp.Master;

                    // async to give time for settling of binding values
                    if(sp.Master)
                        {
                        // ContextIdle defers the work until binding updates have settled. The two
                        // calls are queued at the same priority and run in queue order, so other
                        // masters are cleared before the message is built.
                        Dispatcher.CurrentDispatcher.BeginInvoke(() =>
                            {
                            ClearOtherMasters(sp.Product);
                            }, DispatcherPriority.ContextIdle);
                        Dispatcher.CurrentDispatcher.BeginInvoke(() =>
                            {
                            MakeButtonMessage(sp.Product);
                            }, DispatcherPriority.ContextIdle);
                        }
                    else
                        {
                        // Unflagging the master rebuilds the message from whichever master
                        // remains, or clears it if there is none.
                        Dispatcher.CurrentDispatcher.BeginInvoke(() =>
                            {
                            MakeButtonMessage();
                            }, DispatcherPriority.ContextIdle);
                        }
                    }
                }
            catch(Exception ex)
				{
				Doc.App.ProcessError(ex);
				}
            }

        private void Grid_Products2_MouseDown(object sender, MouseButtonEventArgs e)
            {
			try
				{
				if((sender as Grid)?.DataContext is SelectProduct sp)
                    {
                    // Flagging a row for merge clears its Master flag through the setter, so the
                    // message is recomputed afterwards to pick up the change.
                    sp.Merge = !sp.Merge;

                    Dispatcher.CurrentDispatcher.BeginInvoke(() =>
                        {
                        MakeButtonMessage();
                        }, DispatcherPriority.ContextIdle);
					}
                }
            catch(Exception ex)
				{
				Doc.App.ProcessError(ex);
				}
            }

		#endregion

        /// <summary>
        /// SelectProduct wraps a document product with the dialog's per-row flags. Master marks the
        /// merge target and Merge marks a product to fold into it. Setting either flag clears the
        /// other.
        /// </summary>
        public class SelectProduct : INotifyPropertyChanged
            {
            public event PropertyChangedEventHandler PropertyChanged;
            private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
                {
                if (PropertyChanged != null)
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            private bool master;
            /// <summary>
            /// Setting Master true on a Merge row sets Merge to false. That call passes false, so
            /// it does not set Master back, and the mutual exclusion cannot loop.
            /// </summary>
            public bool Master { get => master; set { master = value; if(value && merge) Merge = false; NotifyPropertyChanged("Master"); } }
            private bool merge;
            public bool Merge { get => merge; set { merge = value; if(value && master) Master = false; NotifyPropertyChanged("Merge"); } }
            /// <summary>
            /// The wrapped document product; it is the key for the constructor's join and for
            /// ClearOtherMasters.
            /// </summary>
            public ProductObj Product { get; set; }
            }
        }
	}
