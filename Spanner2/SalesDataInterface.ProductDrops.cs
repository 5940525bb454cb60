/*
 * Handles the row-level controls of this sales-data window: the product-picking drop-downs, the
 * filter behind them, the import-product add flags, sheet-name list editing and the outlet mapping
 * menu. The product drops share three criteria fields (ID, UPC and name terms). Each drop clears
 * the other two criteria, sets its own and refreshes the "SpannerProducts" CollectionViewSource so
 * that CollectionViewSource_SpannerProducts_Filter re-runs. It then opens
 * Popup_SpannerProductDrop, anchored to the row's ProductID box, with the row's MatchObj in its
 * Tag; Popup_Drop_Closed clears that Tag again. Every event handler here catches its exceptions
 * and passes them to MainWindow.SharedApp.ProcessError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Interop;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using System.Threading;
using System.Threading.Tasks;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for SalesDataInterface.xaml
    /// </summary>
    public partial class SalesDataInterface : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Reacts to edits in a row's product-name box and, unless suppressed, schedules the
        /// name-filtered product popup. The row is the StackPanel parent, and its sibling TextBox
        /// tagged "ProductID" becomes the popup anchor; without that sibling nothing opens.
        /// </summary>
        private void TextBox_ProductName_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (sender is TextBox)
                {
                    TextBox txtBox = sender as TextBox;
                    if (txtBox.DataContext is MatchObj && txtBox.Parent is StackPanel)
                    {
                        StackPanel parent = txtBox.Parent as StackPanel;
                        MatchObj thisMatch = txtBox.DataContext as MatchObj;
                        TextBox idTextBox = parent.Children.OfType<TextBox>().FirstOrDefault(tbx => tbx.Tag != null && tbx.Tag is string && (string)tbx.Tag == "ProductID");
                        // While the row's Tag starts with "Del", each text change only steps it
                        // down: "Delete" becomes "Dele", then "Del", then null. So a Tag of
                        // "Delete" skips the popup for the next three text changes. Any other
                        // "Del…" value is cleared after one change.
                        if (parent.Tag != null && parent.Tag is string && ((string)parent.Tag).StartsWith("Del"))
                        {
                            if ((string)parent.Tag == "Delete") parent.Tag = "Dele";
                            else if ((string)parent.Tag == "Dele") parent.Tag = "Del";
                            else parent.Tag = null;
                        }
                        else if (idTextBox != null)
                        {
                            // Only the name criteria may filter on this path, so ID and UPC
                            // criteria left over from the other drop buttons are emptied.
                            if (!string.IsNullOrEmpty(spannerProductsIDCriteria)) spannerProductsIDCriteria = string.Empty;
                            if (!string.IsNullOrEmpty(spannerProductsUPCCriteria)) spannerProductsUPCCriteria = string.Empty;

                            Popup_SpannerProductDrop.PlacementTarget = idTextBox;
                            // Queued at ApplicationIdle rather than called directly, so it runs
                            // after pending input and layout. One call is queued per text change,
                            // and each performs its own 200 ms stability check.
                            Application.Current.Dispatcher.BeginInvoke(() => ShowSpannerProductDrop(txtBox, thisMatch), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Runs on the UI thread. The 200 ms wait does not block the window, and the text is compared
        /// before and after it, so a change made meanwhile (for example by further typing) stops the
        /// popup from opening.
        /// </summary>
        private async void ShowSpannerProductDrop(TextBox txtBox, MatchObj thisMatch)
        {
            string initialTextBoxText = txtBox.Text;
            await Task.Delay(200);
            if (initialTextBoxText == txtBox.Text)
            {
                // Opens when the text has at least two characters, or when the current name terms
                // total more than one character. For example, with terms ["ab"], deleting down to
                // "a" still proceeds and widens the list to terms ["a"]. From "a" down to "" it no
                // longer proceeds.
                if (initialTextBoxText.Length > 1 || (spannerProductsNameCriteria != null && spannerProductsNameCriteria.Sum(s => s.Length) > 1))
                {
                    // Skips reopening when the row already has a product whose name matches the
                    // text exactly and the popup is closed; otherwise the row's match is stored in
                    // the popup Tag.
                    if (thisMatch.Product == null || Popup_SpannerProductDrop.IsOpen || initialTextBoxText != thisMatch.Product.Name)
                    {
                        Popup_SpannerProductDrop.Tag = thisMatch;

                        // Terms are split on single spaces and must all occur in a product name.
                        // "red  apple" gives ["red", "", "apple"], and the empty term matches
                        // every name, because IndexOf("") returns 0.
                        if (string.Join(" ", spannerProductsNameCriteria) != txtBox.Text) spannerProductsNameCriteria = txtBox.Text.Split(" ");

                        // Refreshing the view re-runs the filter with the new terms before the
                        // popup is shown.
                        object obj = Resources[@"SpannerProducts"];
                        if (obj is CollectionViewSource && ((CollectionViewSource)obj).View != null)
                        {
                            ((CollectionViewSource)obj).View.Refresh();
                        }

                        Popup_SpannerProductDrop.IsOpen = true;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the product popup filtered by the row's ProductID text alone; name terms and UPC
        /// are cleared first. An empty ID text leaves the ID criteria empty, so only the planogram
        /// and classification tests narrow the list.
        /// </summary>
        private void Button_ProductIDDrop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    object obj = Resources[@"SpannerProducts"];
                    Button btn = sender as Button;
                    if (btn.Parent is StackPanel && obj is CollectionViewSource && btn.DataContext is MatchObj)
                    {
                        MatchObj thisMatch = btn.DataContext as MatchObj;
                        CollectionViewSource cvs = obj as CollectionViewSource;
                        TextBox thisTextBox = (btn.Parent as StackPanel).Children.OfType<TextBox>().FirstOrDefault(fn => fn.Tag != null && fn.Tag is string && (string)fn.Tag == "ProductID");
                        if (thisTextBox != null)
                        {
                            // `[]` is an empty string array; the filter treats a zero-length array
                            // as "no name restriction".
                            if (spannerProductsNameCriteria.Length > 0) spannerProductsNameCriteria = [];
                            if (spannerProductsUPCCriteria.Length > 0) spannerProductsUPCCriteria = string.Empty;
                            if (spannerProductsIDCriteria != thisTextBox.Text) spannerProductsIDCriteria = thisTextBox.Text;
                            // Refreshing before IsOpen ensures the popup shows the list already
                            // filtered by the new ID.
                            if (cvs.View != null) cvs.View.Refresh();

                            Popup_SpannerProductDrop.PlacementTarget = thisTextBox;
                            Popup_SpannerProductDrop.Tag = thisMatch;
                            Popup_SpannerProductDrop.IsOpen = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Opens the product popup filtered by the row's UPC text alone. It requires both the ID
        /// and UPC boxes, because the popup is anchored to the ID box, like the other drops, while
        /// the text comes from the UPC box.
        /// </summary>
        private void Button_ProductUPCDrop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    object obj = Resources[@"SpannerProducts"];
                    Button btn = sender as Button;
                    if (btn.Parent is StackPanel && obj is CollectionViewSource && btn.DataContext is MatchObj)
                    {
                        MatchObj thisMatch = btn.DataContext as MatchObj;
                        CollectionViewSource cvs = obj as CollectionViewSource;
                        StackPanel parent = btn.Parent as StackPanel;
                        TextBox idTextBox = parent.Children.OfType<TextBox>().FirstOrDefault(fn => fn.Tag != null && fn.Tag is string && (string)fn.Tag == "ProductID");
                        TextBox upcTextBox = parent.Children.OfType<TextBox>().FirstOrDefault(fn => fn.Tag != null && fn.Tag is string && (string)fn.Tag == "ProductUPC");
                        if (idTextBox != null && upcTextBox != null)
                        {
                            if (spannerProductsNameCriteria.Length > 0) spannerProductsNameCriteria = [];
                            if (spannerProductsIDCriteria.Length > 0) spannerProductsIDCriteria = string.Empty;
                            if (spannerProductsUPCCriteria != upcTextBox.Text) spannerProductsUPCCriteria = upcTextBox.Text;
                            if (cvs.View != null) cvs.View.Refresh();

                            Popup_SpannerProductDrop.PlacementTarget = idTextBox;
                            Popup_SpannerProductDrop.Tag = thisMatch;
                            Popup_SpannerProductDrop.IsOpen = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Accepts or rejects one MatchObj for the "SpannerProducts" view; items with no Product
        /// are always shown. Rejection order: the ID criteria not contained in the ID, then the UPC
        /// criteria not contained in the UPC, then any name term missing from the name, all
        /// case-insensitive. Only after those are planogram and classifications checked. Example:
        /// ID criteria "12", product ID "A123" (match at 1), no UPC or name terms,
        /// positionsFilterIndex 0, no classification filters, so the item is accepted.
        /// </summary>
        private void CollectionViewSource_SpannerProducts_Filter(object sender, FilterEventArgs e)
        {
            try
            {
                if (e.Item is MatchObj && ((MatchObj)e.Item).Product != null)
                {
                    ProductObj product = ((MatchObj)e.Item).Product;
                    // positionsFilterIndex 0 disables the planogram test; any other value requires
                    // OnSelectedPlanogram. Each spannerProductsFilter pair requires
                    // Classifications[Item1] to equal Item2.
                    e.Accepted = !string.IsNullOrEmpty(spannerProductsIDCriteria) && product.ID.IndexOf(spannerProductsIDCriteria, StringComparison.OrdinalIgnoreCase) <= -1
                        ? false
                        : !string.IsNullOrEmpty(spannerProductsUPCCriteria) && product.UPC.IndexOf(spannerProductsUPCCriteria, StringComparison.OrdinalIgnoreCase) <= -1
                        ? false
                        : spannerProductsNameCriteria.Length != 0 && !spannerProductsNameCriteria.All(nm => product.Name.IndexOf(nm, StringComparison.OrdinalIgnoreCase) > -1)
                        ? false
                        : (positionsFilterIndex == 0 || product.OnSelectedPlanogram) && (spannerProductsFilter.Length == 0 || spannerProductsFilter.All(fn => product.Classifications[fn.Item1] == fn.Item2));
                }
                else
                {
                    e.Accepted = true;
                }
            }
            catch (Exception ex)
            {
                // If an exception is thrown before assignment, e.Accepted keeps its default of
                // true, so the item stays visible.
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Opens the product popup filtered by the row's name text, clearing UPC and ID criteria.
        /// Unlike the text-change path, it opens at once, with no 200 ms delay and no
        /// minimum-length or already-matched checks.
        /// </summary>
        private void Button_ProductNameDrop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    object obj = Resources[@"SpannerProducts"];
                    Button btn = sender as Button;
                    if (btn.Parent is StackPanel && obj is CollectionViewSource && btn.DataContext is MatchObj)
                    {
                        MatchObj thisMatch = btn.DataContext as MatchObj;
                        CollectionViewSource cvs = obj as CollectionViewSource;
                        StackPanel parent = btn.Parent as StackPanel;
                        TextBox idTextBox = parent.Children.OfType<TextBox>().FirstOrDefault(fn => fn.Tag != null && fn.Tag is string && (string)fn.Tag == "ProductID");
                        TextBox nmeTextBox = parent.Children.OfType<TextBox>().FirstOrDefault(fn => fn.Tag != null && fn.Tag is string && (string)fn.Tag == "ProductName");
                        if (idTextBox != null && nmeTextBox != null)
                        {
                            if (spannerProductsUPCCriteria.Length > 0) spannerProductsUPCCriteria = string.Empty;
                            if (spannerProductsIDCriteria.Length > 0) spannerProductsIDCriteria = string.Empty;
                            // The terms are re-split only when they differ from the box text
                            // joined with single spaces, so unchanged text keeps the existing
                            // array.
                            if (string.Join(" ", spannerProductsNameCriteria) != nmeTextBox.Text) spannerProductsNameCriteria = nmeTextBox.Text.Split(" ");
                            if (cvs.View != null) cvs.View.Refresh();

                            Popup_SpannerProductDrop.PlacementTarget = idTextBox;
                            Popup_SpannerProductDrop.Tag = thisMatch;
                            Popup_SpannerProductDrop.IsOpen = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Asks SpannerProductGuess about the row's import product name and opens the separate
        /// guess popup, anchored to the ProductID box, only when GuessedSpannerProducts has items
        /// after that call. Rows with no ImportProduct do nothing.
        /// </summary>
        private void Button_ProductGuess_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button btn = sender as Button;
                    if (btn.DataContext is MatchObj)
                    {
                        MatchObj thisMatch = btn.DataContext as MatchObj;
                        if (thisMatch.ImportProduct != null)
                        {
                            SpannerProductGuess(thisMatch.ImportProduct.Name);
                            if (GuessedSpannerProducts.Count > 0 && btn.Parent is StackPanel)
                            {
                                TextBox thisTextBox = (btn.Parent as StackPanel).Children.OfType<TextBox>().FirstOrDefault(fn => fn.Tag != null && fn.Tag is string && (string)fn.Tag == "ProductID");
                                if (thisTextBox != null)
                                {
                                    Popup_GuessSpannerProductDrop.PlacementTarget = thisTextBox;
                                    Popup_GuessSpannerProductDrop.Tag = thisMatch;
                                    Popup_GuessSpannerProductDrop.IsOpen = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Shared Closed handler for the drop popups. It clears a MatchObj left in Tag, so each
        /// opening has to set the target row again and a closed popup keeps no row reference.
        /// </summary>
        private void Popup_Drop_Closed(object sender, EventArgs e)
        {
            try
            {
                if (sender is Popup)
                {
                    Popup popup = sender as Popup;
                    if (popup.Tag != null && popup.Tag is MatchObj) popup.Tag = null;
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Tests an import product against the import filters. Every name term must appear in the
        /// name and the ID criteria must appear in the ID, case-insensitively, and empty criteria
        /// pass. Sales at excelSalesDataIndex must lie strictly between min and max, with NaN
        /// switching that bound off. Example: min 10, max NaN; sales 10 fails, sales 10.5 passes.
        /// </summary>
        private bool InImportProductFilter(ImportProductObj importProduct)
        {
            return (importProductsNameCriteria.Length == 0 || importProductsNameCriteria.All(fn => importProduct.Name.IndexOf(fn, StringComparison.OrdinalIgnoreCase) > -1)) &&
                  (importProductsIDCriteria.Length == 0 || importProduct.ID.IndexOf(importProductsIDCriteria, StringComparison.OrdinalIgnoreCase) > -1) &&
                  (double.IsNaN(excelSalesDataMin) || importProduct.Sales[excelSalesDataIndex] > excelSalesDataMin) &&
                  (double.IsNaN(excelSalesDataMax) || importProduct.Sales[excelSalesDataIndex] < excelSalesDataMax);
        }

        /// <summary>
        /// Sets or clears AddMe on import products according to the menu item's Tag. "Clear" and
        /// "Add" touch only products passing InImportProductFilter; "ClearAll" and "AddAll" touch
        /// every one. Rows without an ImportProduct are skipped, and other tags do nothing.
        /// </summary>
        private void MenuItem_ImportProductsAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem)
                {
                    MenuItem mi = sender as MenuItem;
                    if (mi.Tag is string)
                    {
                        string tag = (string)mi.Tag;
                        if (tag == "Clear")
                        {
                            foreach (MatchObj match in ProductMatches) if (match.ImportProduct != null && InImportProductFilter(match.ImportProduct)) match.ImportProduct.AddMe = false;
                        }
                        else if (tag == "ClearAll")
                        {
                            foreach (MatchObj match in ProductMatches) if (match.ImportProduct != null) match.ImportProduct.AddMe = false;
                        }
                        else if (tag == "Add")
                        {
                            foreach (MatchObj match in ProductMatches) if (match.ImportProduct != null && InImportProductFilter(match.ImportProduct)) match.ImportProduct.AddMe = true;
                        }
                        else if (tag == "AddAll")
                        {
                            foreach (MatchObj match in ProductMatches) if (match.ImportProduct != null) match.ImportProduct.AddMe = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Marks the interface name box red when it is empty or exactly equal, case-sensitively, to
        /// the name of another interface in Doc.App.SalesDataInterfaces; otherwise it is shown in
        /// MintCream.
        /// </summary>
        private void TextBox_DataInterfaceName_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (sender is TextBox && (((TextBox)sender).Text.Length == 0 || Doc.App.SalesDataInterfaces.Any(sdi => sdi != DataInterface && sdi.Name != null && sdi.Name == ((TextBox)sender).Text))) ((TextBox)sender).Background = Brushes.Red;
                else ((TextBox)sender).Background = Brushes.MintCream;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Adds one blank entry to whichever list the radio buttons select, for the user to fill
        /// in. A blank is added only if none exists, so repeated clicks leave at most one. The list
        /// raises no change notifications, so the ItemsControl is refreshed by hand.
        /// </summary>
        private void JellyButton_AddSheetName_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (RadioButton_IgnoreSheets.IsChecked == true)
                {
                    if (!DataInterface.IgnoreSheetNames.Any(ig => ig == string.Empty)) DataInterface.IgnoreSheetNames.Add(string.Empty);
                    ItemsControl_DataInterfaceIgnoreSheetNames.Items.Refresh();
                }
                else if (RadioButton_SelectSheets.IsChecked == true)
                {
                    if (!DataInterface.SheetNames.Any(sn => sn == string.Empty)) DataInterface.SheetNames.Add(string.Empty);
                    ItemsControl_DataInterfaceSheetNames.Items.Refresh();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Writes an edited sheet name back into DataInterface.SheetNames at the row's position,
        /// then removes duplicate names.
        /// </summary>
        private void TextBox_SheetNames_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox)
                {
                    TextBox tb = sender as TextBox;
                    if (tb.Parent != null && tb.Parent is StackPanel)
                    {
                        StackPanel parent = tb.Parent as StackPanel;
                        if (parent.TemplatedParent != null && parent.TemplatedParent is ContentPresenter)
                        {
                            // The row's position comes from the ContentPresenter that the
                            // ItemsControl generated for it. IndexFromContainer gives -1 for an
                            // unknown container, and the range check then skips the write.
                            int index = ItemsControl_DataInterfaceSheetNames.ItemContainerGenerator.IndexFromContainer(parent.TemplatedParent);
                            if (DataInterface.SheetNames.Count > index && index > -1) DataInterface.SheetNames[index] = tb.Text;
                        }
                    }

                    // Removing duplicates also collapses several blanks into one. Clear plus
                    // AddRange keeps the same list instance that DataInterface holds, and this
                    // step runs even when the index lookup failed.
                    List<string> tempList = DataInterface.SheetNames.Distinct().ToList();
                    DataInterface.SheetNames.Clear();
                    DataInterface.SheetNames.AddRange(tempList);
                    ItemsControl_DataInterfaceSheetNames.Items.Refresh();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Same write-back and duplicate removal as the SheetNames handler, applied to
        /// IgnoreSheetNames and its ItemsControl.
        /// </summary>
        private void TextBox_IgnoreSheetNames_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox)
                {
                    TextBox tb = sender as TextBox;
                    if (tb.Parent != null && tb.Parent is StackPanel)
                    {
                        StackPanel parent = tb.Parent as StackPanel;
                        if (parent.TemplatedParent != null && parent.TemplatedParent is ContentPresenter)
                        {
                            int index = ItemsControl_DataInterfaceIgnoreSheetNames.ItemContainerGenerator.IndexFromContainer(parent.TemplatedParent);
                            if (DataInterface.IgnoreSheetNames.Count > index && index > -1) DataInterface.IgnoreSheetNames[index] = tb.Text;
                        }
                    }

                    List<string> tempList = DataInterface.IgnoreSheetNames.Distinct().ToList();
                    DataInterface.IgnoreSheetNames.Clear();
                    DataInterface.IgnoreSheetNames.AddRange(tempList);
                    ItemsControl_DataInterfaceIgnoreSheetNames.Items.Refresh();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Removes the row's entry from one of the two sheet-name lists. The target is found by the
        /// ContentPresenter index, the same way as in the LostFocus handlers.
        /// </summary>
        private void Button_DeleteSheetName_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button btn = sender as Button;
                    if (btn.Parent is StackPanel && btn.Tag is string)
                    {
                        StackPanel parent = btn.Parent as StackPanel;
                        if (parent.TemplatedParent is ContentPresenter)
                        {
                            ContentPresenter container = parent.TemplatedParent as ContentPresenter;
                            ItemsControl parentItemsControl;
                            List<string> listToDelete;
                            // A Tag of "SheetNames" selects the sheet list; any other string Tag
                            // selects the ignore list.
                            if ((string)btn.Tag is "SheetNames")
                            {
                                parentItemsControl = ItemsControl_DataInterfaceSheetNames;
                                listToDelete = DataInterface.SheetNames;
                            }
                            else
                            {
                                parentItemsControl = ItemsControl_DataInterfaceIgnoreSheetNames;
                                listToDelete = DataInterface.IgnoreSheetNames;
                            }

                            int index = parentItemsControl.ItemContainerGenerator.IndexFromContainer(container);
                            if (index > -1 && index < listToDelete.Count)
                            {
                                listToDelete.RemoveAt(index);
                                parentItemsControl.Items.Refresh();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Tag-driven version of the blank-entry add: "SheetNames" or "IgnoreSheetNames" picks the
        /// list, a blank is added only when none exists, and other tags do nothing.
        /// </summary>
        private void Button_AddSheetName_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button btn = sender as Button;
                    if (btn.Tag is string)
                    {
                        string tag = (string)btn.Tag;
                        if (tag == "SheetNames")
                        {
                            if (!DataInterface.SheetNames.Contains(string.Empty))
                            {
                                DataInterface.SheetNames.Add(string.Empty);
                                ItemsControl_DataInterfaceSheetNames.Items.Refresh();
                            }
                        }
                        else if (tag == "IgnoreSheetNames")
                        {
                            if (!DataInterface.IgnoreSheetNames.Contains(string.Empty))
                            {
                                DataInterface.IgnoreSheetNames.Add(string.Empty);
                                ItemsControl_DataInterfaceIgnoreSheetNames.Items.Refresh();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Removes outlet match rows whose String1 equals String2. The loop runs backwards so
        /// RemoveAt does not shift rows not yet visited. A forward loop over two equal rows at 0
        /// and 1 would skip the second one.
        /// </summary>
        private void CheckBox_AddUnmatchedOutlets_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                for (int i = DetailsOutletsMatch.Count - 1; i >= 0; i--) if (DetailsOutletsMatch[i].String1 == DetailsOutletsMatch[i].String2) DetailsOutletsMatch.RemoveAt(i);
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Edits one outlet mapping from its context menu. A menu item with a string Tag acts on
        /// its own row: "Ignore" maps it to "ignore", and "Add" maps it to a new outlet name. A
        /// parent item without a string Tag instead takes the outlet name from the clicked submenu
        /// item's Tag.
        /// </summary>
        private void MenuItem_DetailsOutletsMatch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem)
                {
                    MenuItem mi = sender as MenuItem;
                    if (mi.Tag is string && mi.DataContext is StringStringObj)
                    {
                        int index = DetailsOutletsMatch.IndexOf((StringStringObj)mi.DataContext);
                        if (index > -1 && index < DetailsOutletsMatch.Count)
                        {
                            string tag = (string)mi.Tag;
                            if (tag == "Ignore")
                            {
                                DetailsOutletsMatch[index].String2 = "ignore";
                            }
                            else if (tag == "Add")
                            {
                                // "Add" renames only when the row is blank, "ignore" in any case,
                                // or points at an existing outlet. A String2 that is not an
                                // existing outlet is left as it is.
                                if (DetailsOutletsMatch[index].String2.Length == 0 || DetailsOutletsMatch[index].String2.ToLower() == "ignore")
                                {
                                    if (Doc.Outlets.Contains(DetailsOutletsMatch[index].String1))
                                    {
                                        int count = 1;
                                        // Counts up from 1 to the first free suffix. Example: with
                                        // outlets "North" and "North_1", String1 "North" becomes
                                        // "North_2".
                                        for (; Doc.Outlets.Contains(DetailsOutletsMatch[index].String1 + "_" + count.ToString()); count++) { }
                                        DetailsOutletsMatch[index].String2 = DetailsOutletsMatch[index].String1 + "_" + count.ToString();
                                    }
                                    else
                                    {
                                        DetailsOutletsMatch[index].String2 = DetailsOutletsMatch[index].String1;
                                    }
                                }
                                else if (Doc.Outlets.Contains(DetailsOutletsMatch[index].String2))
                                {
                                    if (Doc.Outlets.Contains(DetailsOutletsMatch[index].String1))
                                    {
                                        int count = 1;
                                        for (; Doc.Outlets.Contains(DetailsOutletsMatch[index].String1 + "_" + count.ToString()); count++) { }
                                        DetailsOutletsMatch[index].String2 = DetailsOutletsMatch[index].String1 + "_" + count.ToString();
                                    }
                                    else
                                    {
                                        DetailsOutletsMatch[index].String2 = DetailsOutletsMatch[index].String1;
                                    }
                                }
                            }
                        }
                    }
                    else if (mi.DataContext is StringStringObj && e.OriginalSource is MenuItem && ((MenuItem)e.OriginalSource).Tag is string)
                    {
                        // The submenu item's Tag is the outlet name to assign.
                        string toSet = (string)((MenuItem)e.OriginalSource).Tag;
                        StringStringObj toUpdate = mi.DataContext as StringStringObj;
                        // Any row already mapped to that outlet is switched to "ignore" before
                        // this row takes it, so after this step only this row holds that outlet
                        // name.
                        foreach (StringStringObj sso in DetailsOutletsMatch) if (sso.String2 == toSet) sso.String2 = "ignore";
                        toUpdate.String2 = toSet;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
