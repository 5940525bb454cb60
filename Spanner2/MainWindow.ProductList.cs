/*
 * Drives MainWindow's product list and the keyboard and mouse handling around the selected
 * planogram, using state shared on SpannerApp. The filter text, view mode and classification
 * filters are stored on SpannerApp and the document, and the CollectionViewSource filter callbacks
 * read them each time their view is refreshed. Context-menu and mouse handlers act on the clicked
 * product or on every product flagged SelectedInList. For keys, the PreviewKeyDown handler records
 * digit keys with tick timestamps in SpannerApp.barcodeScanner so that an 8- or 13-digit scan can
 * be rebuilt on Enter. The KeyDown handler reads the same buffer to decide whether a digit was
 * typed by hand, and if so passes it to AddIfNotScanned as a facings count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
namespace Spanner2
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Applies a rotation slider's value to the selected planogram's 3D view. The slider's Tag
        /// picks the axis: "Horizontal" is compared with AngleX and any other string with AngleY.
        /// Rotate3D is called only when the slider value differs from the angle the planogram
        /// already holds, so a slider that already matches the model re-applies nothing. Nothing
        /// happens when no document or planogram is selected or when the Tag is not a string.
        /// </summary>
        private void Slider_Rotate3D_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (sender is Slider && SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    Slider slider = sender as Slider;
                    if (slider!.Tag is string)
                    {
                        string axis = slider!.Tag as string;
                        if (axis == "Horizontal")
                        {
                            if (slider.Value != SpannerApp.SelectedDocument.SelectedPlanogram.AngleX)
                            {
                                SpannerApp.SelectedDocument.SelectedPlanogram.Rotate3D(axis!, slider.Value);
                            }
                        }
                        else
                        {
                            if (slider.Value != SpannerApp.SelectedDocument.SelectedPlanogram.AngleY)
                            {
                                SpannerApp.SelectedDocument.SelectedPlanogram.Rotate3D(axis!, slider.Value);
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Filter callback for the planogram view. A planogram is accepted by default, and when the
        /// document has filter entries it must pass all of them. An entry with no selections
        /// passes. With InOut true, the planogram's value for that classification must be among the
        /// selections; with InOut false, it must not be. Example: an entry with InOut false and
        /// Selections {"A"} hides every planogram whose value is "A".
        /// </summary>
        private void CollectionViewSource_SelectedDocumentPlanograms_Filter(object sender, FilterEventArgs e)
        {
            e.Accepted = true;

            if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.PlanogramFilter.Count > 0)
            {
                e.Accepted = SpannerApp.SelectedDocument.PlanogramFilter.All(s => s.Selections.Count == 0 || ((s.InOut) ? s.Selections.Contains(((PlanogramObj)e.Item).Classification(s.Classification)) : !s.Selections.Contains(((PlanogramObj)e.Item).Classification(s.Classification))));
            }
        }

        /// <summary>
        /// Re-runs the filter of the "SelectedDocumentProducts" CollectionViewSource, so
        /// CollectionViewSource_SelectedDocumentProducts_Filter is applied again to every product
        /// after filter state has changed. If the resource is not a CollectionViewSource or has no
        /// View yet, nothing happens. Any exception is discarded here instead of going to
        /// ProcessError.
        /// </summary>
        public void RefreshSelectedDocumentProductsFilter()
        {
            try
            {
                var selectedDocumentPlanograms = Resources["SelectedDocumentProducts"];
                if (selectedDocumentPlanograms != null && selectedDocumentPlanograms is CollectionViewSource)
                {
                    CollectionViewSource? cv = selectedDocumentPlanograms as CollectionViewSource;
                    if (cv!.View != null)
                    {
                        cv!.View.Refresh();
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Filter callback for the product view. A product is shown only if it passes three
        /// independent tests: the text terms, the classification filters and the view mode in
        /// productsWithDimensions.
        /// </summary>
        private void CollectionViewSource_SelectedDocumentProducts_Filter(object sender, FilterEventArgs e)
        {
            bool textAccepted = true;
            // The text test applies only when the product has a name and filter terms exist, so a
            // product with a null or empty name passes the text test whatever was typed.
            if (!string.IsNullOrEmpty(((ProductObj)e.Item).Name) && SpannerApp.filterProducts != null)
            {
                // Every term must occur in the name, the UPC or the ID, compared
                // case-insensitively in the current culture, and different terms may match
                // different fields. Empty terms, which repeated spaces produce, are ignored.
                // Example: terms ["cola","330"] accept a product named "Cola Can" whose ID
                // contains "330" but reject one that matches "cola" only.
                textAccepted = SpannerApp.filterProducts.All(fn => string.IsNullOrEmpty(fn) || ((ProductObj)e.Item).Name.Contains(fn, StringComparison.CurrentCultureIgnoreCase) || ((ProductObj)e.Item).UPC.Contains(fn, StringComparison.CurrentCultureIgnoreCase) || ((ProductObj)e.Item).ID.Contains(fn, StringComparison.CurrentCultureIgnoreCase));
            }

            // Works like the planogram filter but reads the product's Classifications list at each
            // entry's ClassificationIndex. With no document or no entries, every product passes.
            bool classificationAccepted = SpannerApp.SelectedDocument == null || SpannerApp.SelectedDocument.ProductFilter.Count == 0 || SpannerApp.SelectedDocument.ProductFilter.All(s => s.Selections.Count == 0 || ((s.InOut) ? s.Selections.Contains(((ProductObj)e.Item).Classifications[s.ClassificationIndex]) : !s.Selections.Contains(((ProductObj)e.Item).Classifications[s.ClassificationIndex])));
            
            bool viewWithAcceptable;
            // View modes: 0 shows all products, 1 only those with dimensions, 2 only those with a
            // position on the document's selected planogram, and 3 only those with any position.
            // Any other value shows all.
            switch (SpannerApp.productsWithDimensions)
            {
                case 0:
                    viewWithAcceptable = true;
                    break;

                case 1:
                    viewWithAcceptable = ((ProductObj)e.Item).HasDimensions;
                    break;

                case 2:
                    // With no planogram selected, mode 2 accepts every product instead of hiding
                    // them all.
                    viewWithAcceptable = ((ProductObj)e.Item).Doc.SelectedPlanogram == null || ((ProductObj)e.Item).Positions.Any(psn => psn.Planogram == ((ProductObj)e.Item).Doc.SelectedPlanogram);
                    break;

                case 3:
                    // Likewise, a document with no planograms shows every product in mode 3
                    // instead of an empty list.
                    viewWithAcceptable = ((ProductObj)e.Item).Doc.Planograms.Count == 0 || ((ProductObj)e.Item).Positions.Count > 0;
                    break;

                default:
                    viewWithAcceptable = true;
                    break;
            }
            e.Accepted = textAccepted && classificationAccepted && viewWithAcceptable;
        }

        /// <summary>
        /// Splits the filter text on single spaces into SpannerApp.filterProducts and refreshes the
        /// product view so the filter callback re-evaluates each product. Example: "red  tin" gives
        /// ["red", "", "tin"], and the filter skips the empty middle term. The refresh matches
        /// RefreshSelectedDocumentProductsFilter, except that exceptions here reach ProcessError.
        /// </summary>
        private void TextBox_ProductFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                SpannerApp.filterProducts = TextBox_ProductFilter.Text.Split(" ");
                var selectedDocumentProducts = Resources["SelectedDocumentProducts"];
                if (selectedDocumentProducts is CollectionViewSource)
                {
                    CollectionViewSource? cv = selectedDocumentProducts as CollectionViewSource;
                    if (cv!.View != null)
                    {
                        cv!.View.Refresh();
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Menu command that chooses which classification heading the comparison displays use. The
        /// menu item's DataContext holds the heading text. Its index in ClassificationHeadings
        /// becomes RowViewIndex, and every CompareDisplayObj is then refreshed. A non-string
        /// DataContext or a heading not in the list changes nothing.
        /// </summary>
        private void MenuItem_CompareDisplaySetClassification_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem menuItem = sender as MenuItem;
                if (menuItem != null)
                {
                    string? cn = menuItem.DataContext as string;
                    if (cn != null)
                    {
                        if(SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.ClassificationHeadings.Contains(cn))
                        {
                            // IndexOf returns the first match, so duplicate heading names resolve
                            // to the earliest one.
                            int i = SpannerApp.SelectedDocument.ClassificationHeadings.IndexOf(cn);
                            SpannerApp.SelectedDocument.RowViewIndex = i;
                            foreach (CompareDisplayObj cd in SpannerApp.SelectedDocument.ComparisonDisplay)
                            {
                                cd.Refresh();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// One handler serves the whole product context menu. The clicked item's Tag names the
        /// command, and its DataContext is the product the menu was opened on. Some commands act on
        /// that product alone, others on every product with SelectedInList set. A Tag matching no
        /// case does nothing.
        /// </summary>
        private void MenuItem_ContextMenu_ProductList_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem)
                {
                    MenuItem? menuItem = sender as MenuItem;
                    if (menuItem!.DataContext is ProductObj && menuItem!.Tag is string)
                    {
                        ProductObj product = menuItem!.DataContext as ProductObj;
                        string tag = menuItem!.Tag as string;
                        switch (tag)
                        {
                            case "Add":
                                if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                                    SpannerApp.SelectedDocument.SelectedPlanogram.AddPosition(product);
                                break;

                            case "Add Positions":
                                // Adds positions for every list-selected product that has case
                                // dimensions, not only the clicked product. Products without case
                                // dimensions are left out.
                                if (SelectedPlanogramNotNull)
                                    SelectedPlanogram.AddPositions((SpannerApp.SelectedDocument.Products.Where(pr => pr.SelectedInList && pr.HasCaseDimensions)));
                                break;

                            case "Clone":
                                if (SpannerApp.SelectedDocument != null)
                                    SpannerApp.SelectedDocument.CloneProduct(product);
                                break;

                            case "Copy":
                                if (SpannerApp.SelectedDocument != null)
                                {
                                    // Copy and Cut both place every list-selected product on the
                                    // app clipboard and differ only in the clipboardMode string
                                    // recorded afterwards.
                                    SpannerApp.CopyProducts(SpannerApp.SelectedDocument.Products.Where(fn => fn.SelectedInList));
                                    SpannerApp.clipboardMode = "Copy";
                                }
                                break;

                            case "Copy Dimensions":
                                product.CopyDimensions();
                                break;

                            case "Cut":
                                if (SpannerApp.SelectedDocument != null)
                                {
                                    SpannerApp.CopyProducts(SpannerApp.SelectedDocument.Products.Where(fn => fn.SelectedInList));
                                    SpannerApp.clipboardMode = "Cut";
                                }
                                break;

                            case "Edit":
                                if (SpannerApp.SelectedDocument != null)
                                    SpannerApp.SelectedDocument.EditProduct(product);
                                break;

                            case "DeletePositions":
                                if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                                    SpannerApp.SelectedDocument.SelectedPlanogram.DeletePositions(product.Positions);
                                break;

                            case "DeleteProduct":
                                if (SpannerApp.SelectedDocument != null)
                                    SpannerApp.SelectedDocument.DeleteProduct(product);
                                break;

                            case "Paste":
                                // Pasting needs ClipboardTypeIndex to equal 5, a non-empty
                                // clipboard and a first item that is a product from a different
                                // document. Products are not pasted back into the document they
                                // came from.
                                if (SpannerApp.SelectedDocument != null && SpannerApp.ClipboardTypeIndex == 5)
                                {
                                    if (SpannerApp.SpannerClipboard.Count > 0 && SpannerApp.SpannerClipboard.First() is ProductObj && ((ProductObj)SpannerApp.SpannerClipboard.First()).Doc != SpannerApp.SelectedDocument)
                                    {
                                        SpannerApp.PasteSpannerClipboard();
                                    }
                                }
                                break;

                            case "Paste Dimensions":
                                product.PasteDimensions();
                                break;

                            case "SelectPosition":
                                // Jumps to the product's first position. If another planogram
                                // holds it, that planogram is made the selected one; then its
                                // selection is cleared and only that position is selected. A
                                // planogram must already be selected for this to run.
                                if (product.Positions.Count > 0 && SelectedPlanogramNotNull)
                                {
                                    if (SelectedPlanogram != product.Positions[0].Planogram)
                                    {
                                        SpannerApp.SelectedDocument.SelectedPlanogram = product.Positions[0].Planogram;
                                    }
                                    product.Positions[0].Planogram.DeSelectAll();
                                    product.Positions[0].Planogram.SelectObject(product.Positions[0]);
                                }
                                break;

                            case "SelectPositions":
                                // OriginalSource is the submenu item actually clicked, whose
                                // DataContext is one of the product's positions. The sender is the
                                // item carrying this handler, which the Click event bubbled up to.
                                MenuItem? itemPickedFrom = e.OriginalSource as MenuItem;
                                if (itemPickedFrom != null)
                                {
                                    PositionObj positionPickedFrom = itemPickedFrom!.DataContext as PositionObj;
                                    if (positionPickedFrom != null && SelectedPlanogramNotNull)
                                    {
                                        if (SelectedPlanogram != positionPickedFrom.Planogram)
                                        {
                                            SpannerApp.SelectedDocument.SelectedPlanogram = positionPickedFrom.Planogram;
                                        }
                                        positionPickedFrom.Planogram.DeSelectAll();
                                        positionPickedFrom.Planogram.SelectObject(positionPickedFrom);

                                        // When neither the front view nor the 3D view tab is
                                        // showing, TabControl_Main moves to its first tab.
                                        if (!TabItem_FrontView.IsSelected && !TabItem_3DView.IsSelected)
                                        {
                                            TabControl_Main.SelectedIndex = 0;
                                        }
                                    }
                                }
                                break;

                            case "SwapPositionsProduct":
                                // Products without positions skip the dialog.
                                // ChangeProductForAllPositions opens modally, owned by this
                                // window, and only a DialogResult of true moves all of the
                                // product's positions to the dialog's changeTo product.
                                if (product.Positions.Count > 0)
                                {
                                    ChangeProductForAllPositions? changeProducts = new ChangeProductForAllPositions(product);
                                    changeProducts.Owner = this;
                                    changeProducts.ShowDialog();
                                    if (changeProducts.DialogResult == true)
                                    {
                                        product.Doc.ChangePositionsProduct(product, changeProducts.changeTo);
                                    }
                                }
                                break;

                            case "Copy Movement":
                                // The product's Movement goes to the system clipboard as plain
                                // text through its ToString.
                                System.Windows.Clipboard.SetText(product.Movement.ToString());
                                break;

                            case "Paste Movement":
                                product.PasteMovement();
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Keeps a sizer column beside the product list in step with the list's vertical scrollbar.
        /// The column is set to 20 when the scrollbar appears while the column is collapsed, and to
        /// 0 when the scrollbar disappears while it is open. The 1-unit thresholds on ActualWidth
        /// mean Width is set only when the state changes, not on every scroll event.
        /// </summary>
        private void ScrollViewer_ProductList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                if (sender is ScrollViewer)
                {
                    ScrollViewer? scrollViewer = sender as ScrollViewer;
                    if (scrollViewer!.ComputedVerticalScrollBarVisibility == Visibility.Visible && (ColumnDefinition_ProductListSizer.ActualWidth < 1))
                    {
                        ColumnDefinition_ProductListSizer.Width = new GridLength(20);
                    }
                    else if (scrollViewer.ComputedVerticalScrollBarVisibility != Visibility.Visible && ColumnDefinition_ProductListSizer.ActualWidth > 1)
                    {
                        ColumnDefinition_ProductListSizer.Width = new GridLength(0);
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Tunnelling key handler with two jobs. Arrow keys move the selection within the selected
        /// planogram, except while the report tab is shown. In barcode scanner mode, other keys
        /// feed SpannerApp.barcodeScanner, a list of (character, tick time) pairs headed by a '0'
        /// sentinel, and Enter turns the buffered digits into a new position.
        /// </summary>
        private void TabControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                if (e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down || e.Key == System.Windows.Input.Key.Right || e.Key == System.Windows.Input.Key.Left)
                {
                    if (SelectedPlanogram != null && SelectedPlanogram.SelectedObject.Count > 0 && !TabItem_Report.IsSelected)
                    {
                        // Each of the four arrow keys sets its own direction string, so arrow is
                        // never empty when NavitageSelectedObject is called.
                        string arrow = string.Empty;
                        switch (e.Key)
                        {
                            case System.Windows.Input.Key.Up:
                                arrow = "Up";
                                break;

                            case System.Windows.Input.Key.Down:
                                arrow = "Down";
                                break;

                            case System.Windows.Input.Key.Left:
                                arrow = "Left";
                                break;

                            case System.Windows.Input.Key.Right:
                                arrow = "Right";
                                break;
                        }
                        SelectedPlanogram.NavitageSelectedObject(arrow);
                    }
                }
                else
                {
                    if (SpannerApp.UsingBarcodeScanner)
                    {
                        // Only top-row digit keys are buffered, and only while a planogram with at
                        // least one fitting is selected.
                        if (e.Key >= System.Windows.Input.Key.D0 && e.Key <= System.Windows.Input.Key.D9 && SelectedPlanogramNotNull && SelectedPlanogram.Fittings.Count > 0)
                        {
                            long cutOff = Spanner2.Properties.Settings.Default.BarcodeScanner;
                            // Once more than 20 entries have built up, a gap longer than the
                            // cutoff since the last entry restarts the buffer from a fresh
                            // sentinel, so stale keystrokes are dropped instead of growing the
                            // list.
                            if (SpannerApp.barcodeScanner.Count > 20)
                            {
                                if (DateTime.Now.Ticks - SpannerApp.barcodeScanner.Last().Item2 > cutOff)
                                {
                                    SpannerApp.barcodeScanner.Clear();
                                    SpannerApp.barcodeScanner.Add(new Tuple<char, long>('0', DateTime.Now.Ticks));
                                }
                            }
                            // In the WPF Key enumeration, D0 to D9 are 34 to 43, so adding 14
                            // gives character codes 48 to 57, the characters '0' to '9'. Example:
                            // Key.D7 (41) becomes '7'.
                            SpannerApp.barcodeScanner.Add(new Tuple<char, long>((char)((int)e.Key +14), DateTime.Now.Ticks));
                        }
                        else if (SpannerApp.barcodeScanner.Count > 0)
                        {
                            // Enter completes a scan and is examined only when the buffer holds
                            // something.
                            if (e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Enter)
                            {
                                if (SelectedPlanogramNotNull && SelectedPlanogram.Fittings.Count > 0)
                                {
                                    // A buffer of exactly 14 entries is read as the sentinel plus
                                    // 13 digits, and one of 9 entries as the sentinel plus 8.
                                    // Reading starts at index 1, so the sentinel never becomes
                                    // part of the code.
                                    if (SpannerApp.barcodeScanner.Count == 14)
                                    {
                                        SelectedPlanogram.AddPosition(new string(Enumerable.Range(1, 13).Select(i => SpannerApp.barcodeScanner[i].Item1).ToArray()));
                                    }
                                    else if (SpannerApp.barcodeScanner.Count == 9)
                                    {
                                        SelectedPlanogram.AddPosition(new string(Enumerable.Range(1, 8).Select(i => SpannerApp.barcodeScanner[i].Item1).ToArray()));
                                    }
                                    else
                                    {
                                        // Otherwise the code is rebuilt from the end of the
                                        // buffer. Walking backwards, a digit is kept while it
                                        // arrived less than one cutoff before the digit kept after
                                        // it, and the walk stops at the first longer gap. Example:
                                        // if digits were typed slowly and then 13 digits arrived a
                                        // few ticks apart, only the 13 fast digits are collected.
                                        long cutOff = Spanner2.Properties.Settings.Default.BarcodeScanner;
                                        long lastTime = SpannerApp.barcodeScanner.Last().Item2;
                                        List<char> code = new List<char>();
                                        // The condition j > 0 keeps the sentinel at index 0 out of
                                        // the collected code.
                                        for (int j = SpannerApp.barcodeScanner.Count - 1; j > 0; j--)
                                        {
                                            if (lastTime - SpannerApp.barcodeScanner[j].Item2 < cutOff)
                                            {
                                                code.Add(SpannerApp.barcodeScanner[j].Item1);
                                                lastTime = SpannerApp.barcodeScanner[j].Item2;
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }
                                        // Only codes of 8 or 13 characters are used, and because
                                        // they were collected backwards they are reversed into
                                        // scan order first. Any other length adds nothing.
                                        if (code.Count == 8 || code.Count == 13)
                                        {
                                            code.Reverse();
                                            SelectedPlanogram.AddPosition(new string(code.ToArray()));
                                        }
                                    }
                                    // Whether or not a position was added, the buffer is reset to
                                    // a sentinel stamped with the current time, ready for the next
                                    // scan.
                                    SpannerApp.barcodeScanner.Clear();
                                    SpannerApp.barcodeScanner.Add(new Tuple<char, long>('0', DateTime.Now.Ticks));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// After a delay, decides whether the latest digit was typed by hand rather than scanned,
        /// and if so uses it as a facings count for the selected objects.
        /// TabControl_WorkArea_KeyDown queues it through the dispatcher at ApplicationIdle
        /// priority.
        /// </summary>
        private async void AddIfNotScanned()
        {
            long cutOff = Spanner2.Properties.Settings.Default.BarcodeScanner;
            // Waiting one cutoff period (ticks / 10,000 = milliseconds) without blocking the UI
            // thread lets any further scanner keys be recorded before the buffer is checked.
            await System.Threading.Tasks.Task.Delay(Convert.ToInt32(cutOff / 10000));
            // Hand typing is assumed when the buffer holds only the sentinel and one digit, or
            // when the last two entries are more than ten cutoffs apart. Example: with a cutoff of
            // 500,000 ticks (50 ms), a digit arriving 6,000,000 ticks (0.6 s) after the previous
            // entry qualifies.
            if (SpannerApp.barcodeScanner.Count == 2 || (SpannerApp.barcodeScanner.Count > 1 && (SpannerApp.barcodeScanner[SpannerApp.barcodeScanner.Count-1].Item2 - SpannerApp.barcodeScanner[SpannerApp.barcodeScanner.Count - 2].Item2 > cutOff*10)))
            {
                int i;
                // The buffer only ever holds digit characters, including the '0' sentinel, so a
                // successful parse gives i from 0 to 9.
                if(Int32.TryParse(SpannerApp.barcodeScanner[SpannerApp.barcodeScanner.Count - 1].Item1.ToString(),out i))
                {
                    // The last gap must also exceed one cutoff. In the two-entry case this holds
                    // only if the digit came more than a cutoff after the sentinel's stamp. The
                    // buffer is then reset so that this digit cannot join a later scan.
                    if (SpannerApp.barcodeScanner[SpannerApp.barcodeScanner.Count - 1].Item2 - SpannerApp.barcodeScanner[SpannerApp.barcodeScanner.Count - 2].Item2 > cutOff)
                    {
                        SpannerApp.SelectedDocument.SelectedPlanogram.SetSlectedObjectsFacings(i);
                        SpannerApp.barcodeScanner.Clear();
                        SpannerApp.barcodeScanner.Add(new Tuple<char, long>('0', DateTime.Now.Ticks));
                    }
                }
            }
        }
        /// <summary>
        /// Work-area shortcuts for the selected planogram. Ctrl with the keypad plus or minus keys
        /// zooms the view. Other keys, pressed without Ctrl and outside a TextBox, act on the
        /// selected objects according to the type of the first one. Positions take facings counts
        /// and letter commands, and fittings move by a notch.
        /// </summary>
        private void TabControl_WorkArea_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    if (e.Key == System.Windows.Input.Key.Add && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl)))
                    {
                        if (TabItem_FrontView.IsSelected)
                        {
                            // The front view zooms in steps of 50,000 on ZoomCoefficient. The 3D
                            // view divides its field of view by 1.25, for example from 60 to 48,
                            // and Ctrl with minus multiplies it back from 48 to 60.
                            SelectedPlanogram.ZoomCoefficient += 50000;
                        }
                        else if(TabItem_3DView.IsSelected)
                        {
                            SelectedPlanogram.FieldOfView /= 1.25;
                        }
                    }
                    else if(e.Key == System.Windows.Input.Key.Subtract && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl)))
                    {
                        if (TabItem_FrontView.IsSelected)
                        {
                            SelectedPlanogram.ZoomCoefficient -= 50000;
                        }
                        else if (TabItem_3DView.IsSelected)
                        {
                            SelectedPlanogram.FieldOfView *= 1.25;
                        }
                    }
                    // Keys typed while a TextBox has focus are left alone, so editing a text field
                    // does not also change the planogram.
                    IInputElement focused = System.Windows.Input.Keyboard.FocusedElement;
                    if (SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Count > 0)
                    {
                        if (focused == null || !(focused is TextBox))
                        {
                            int objctIndexType = SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.First().typeIndex;
                            // keyInt is the WPF Key value: 34 to 43 are the top-row digits D0 to
                            // D9, and 74 to 83 are NumPad0 to NumPad9.
                            int keyInt = Convert.ToInt32(e.Key);
                            if (!System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) && !System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
                            {
                                switch (objctIndexType)
                                {
                                    case PhysicalObj.TypeIndexPosition:
                                        switch (e.Key)
                                        {
                                            case System.Windows.Input.Key.Delete:
                                            // Delete and Backspace on positions are not acted on
                                            // here, and e.Handled stays false.
                                            case System.Windows.Input.Key.Back:
                                                break;

                                            default:

                                                if (keyInt >= 34 && keyInt <= 43)
                                                {
                                                    // In scanner mode a digit may be part of a scan, so
                                                    // it is not applied at once. Only when the last two
                                                    // buffered entries are more than a cutoff apart is
                                                    // AddIfNotScanned queued, and it makes the final
                                                    // decision after its own delay.
                                                    if (SpannerApp.UsingBarcodeScanner)
                                                    {
                                                        if (SpannerApp.barcodeScanner.Count > 1 && SpannerApp.barcodeScanner.Last().Item2 - SpannerApp.barcodeScanner[SpannerApp.barcodeScanner.Count - 2].Item2 > Spanner2.Properties.Settings.Default.BarcodeScanner)
                                                        {
                                                            Dispatcher.BeginInvoke(new Action(() => AddIfNotScanned()), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                                                        }
                                                    }
                                                    else
                                                    {

                                                        // Without a scanner, top-row digits set facings
                                                        // directly: D0 gives 0 and D5 gives 5.
                                                        SpannerApp.SelectedDocument.SelectedPlanogram.SetSlectedObjectsFacings(keyInt - 34);
                                                    }
                                                }
                                                else if (keyInt >= 74 && keyInt <= 83)
                                                {
                                                    // Keypad digits set facings the same way except
                                                    // NumPad0, which gives 10. For example, NumPad3 (77)
                                                    // gives 3.
                                                    SpannerApp.SelectedDocument.SelectedPlanogram.SetSlectedObjectsFacings((e.Key == System.Windows.Input.Key.NumPad0) ? 10 : keyInt - 74);
                                                }
                                                else
                                                {
                                                    switch(e.Key) 
                                                    {
                                                        // Letter shortcuts act on the first selected object
                                                        // cast to PositionObj. L, R, U and D move it; T, C,
                                                        // O and N set its merch style to Tray, Case, Other
                                                        // or Unit and raise a MerchStyle change. Each of
                                                        // these keys is marked handled even when nothing is
                                                        // selected.
                                                        case System.Windows.Input.Key.L:
                                                            if (SelectedPlanogram.SelectedObject.Count > 0)
                                                            {
                                                                SelectedPlanogram.MovePositionLeft((PositionObj)SelectedPlanogram.SelectedObject[0]);
                                                            }
                                                            e.Handled = true;
                                                            break;

                                                        case System.Windows.Input.Key.R:
                                                            if (SelectedPlanogram.SelectedObject.Count > 0)
                                                            {
                                                                SelectedPlanogram.MovePositionRight((PositionObj)SelectedPlanogram.SelectedObject[0]);
                                                            }
                                                            e.Handled = true;
                                                            break;

                                                        case System.Windows.Input.Key.U:
                                                            if (SelectedPlanogram.SelectedObject.Count > 0)
                                                            {
                                                                SelectedPlanogram.MovePositionUp((PositionObj)SelectedPlanogram.SelectedObject[0]);
                                                            }
                                                            e.Handled = true;
                                                            break;

                                                        case System.Windows.Input.Key.D:
                                                            if (SelectedPlanogram.SelectedObject.Count > 0)
                                                            {
                                                                SelectedPlanogram.MovePositionDown((PositionObj)SelectedPlanogram.SelectedObject[0]);
                                                            }
                                                            e.Handled = true;
                                                            break;

                                                        case System.Windows.Input.Key.T:
                                                            if (SelectedPlanogram.SelectedObject.Count > 0)
                                                            {
                                                                ((PositionObj)SelectedPlanogram.SelectedObject[0]).SetMerchStyle("Tray", true, "MerchStyle");
                                                                ((PositionObj)SelectedPlanogram.SelectedObject[0]).CallPropertyChanged("MerchStyle");
                                                            }
                                                            e.Handled = true;
                                                            break;

                                                        case System.Windows.Input.Key.C:
                                                            if (SelectedPlanogram.SelectedObject.Count > 0)
                                                            {
                                                                ((PositionObj)SelectedPlanogram.SelectedObject[0]).SetMerchStyle("Case", true, "MerchStyle");
                                                                ((PositionObj)SelectedPlanogram.SelectedObject[0]).CallPropertyChanged("MerchStyle");
                                                            }
                                                            e.Handled = true;
                                                            break;

                                                        case System.Windows.Input.Key.O:
                                                            if (SelectedPlanogram.SelectedObject.Count > 0)
                                                            {
                                                                ((PositionObj)SelectedPlanogram.SelectedObject[0]).SetMerchStyle("Other", true, "MerchStyle");
                                                                ((PositionObj)SelectedPlanogram.SelectedObject[0]).CallPropertyChanged("MerchStyle");
                                                            }
                                                            e.Handled = true;
                                                            break;

                                                        case System.Windows.Input.Key.N:
                                                            if (SelectedPlanogram.SelectedObject.Count > 0)
                                                            {
                                                                ((PositionObj)SelectedPlanogram.SelectedObject[0]).SetMerchStyle("Unit", true, "MerchStyle");
                                                                ((PositionObj)SelectedPlanogram.SelectedObject[0]).CallPropertyChanged("MerchStyle");
                                                            }
                                                            e.Handled = true;
                                                            break;
                                                    }
                                                }
                                                break;
                                        }
                                        break;

                                    case PhysicalObj.TypeIndexFitting:
                                        switch (e.Key)
                                        {
                                            case System.Windows.Input.Key.Delete:
                                                // Delete on a fitting is not acted on here.
                                                break;

                                            case System.Windows.Input.Key.U:
                                                {
                                                    // U handles the selected fittings in descending Y
                                                    // order with ChangeNotch(false), and D in ascending
                                                    // Y order with ChangeNotch(true), so the two keys
                                                    // work through the selection from opposite ends.
                                                    foreach (FittingObj fixt in SelectedPlanogram.SelectedObjects.OfType<FittingObj>().OrderByDescending(ft => ft.Y))
                                                    {
                                                        fixt.ChangeNotch(false);
                                                    }
                                                    e.Handled = true;
                                                }
                                                break;

                                            case System.Windows.Input.Key.D:
                                                {
                                                    foreach (FittingObj fixt in SelectedPlanogram.SelectedObjects.OfType<FittingObj>().OrderBy(ft => ft.Y))
                                                    {
                                                        fixt.ChangeNotch(true);
                                                    }
                                                    e.Handled = true;
                                                }
                                                break;
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Mouse selection on a product row, which also makes Products the active navigator tab. A
        /// double-click opens the product editor, Shift-click selects a range, Ctrl-click adds the
        /// product and a plain click selects it. Ctrl-click and plain click never deselect a
        /// product that is already selected.
        /// </summary>
        private void Grid_ProductFilter_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Grid && SpannerApp.SelectedDocument != null)
                {
                    Grid grid = sender as Grid;
                    if (grid!.DataContext is ProductObj)
                    {
                        ProductObj product = grid!.DataContext as ProductObj;
                        SpannerApp.ActiveNavigatorTab = SpannerLanguage.Products;
                        if (e.ClickCount > 1)
                        {
                            SpannerApp.SelectedDocument.EditProduct(product);
                        }
                        else if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift))
                        {
                            // Shift-click with nothing selected makes the same SelectProduct call
                            // as a plain click.
                            if (SpannerApp.SelectedDocument.Products.Where(pr => pr.SelectedInList).Count() == 0)
                            {
                                if (!product.SelectedInList)
                                {
                                    SpannerApp.SelectedDocument.SelectProduct(product, true);
                                }
                            }
                            else
                            {
                                // The range anchor is the product of the first selected planogram
                                // object when that object is a position. Otherwise it is the first
                                // list-selected product in list order, and failing that the
                                // clicked product itself, which gives a range of one.
                                ProductObj firstProduct = null;
                                if (SpannerApp.SelectedDocument.SelectedPlanogram != null && SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Count > 0 && SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.First().typeIndex == PhysicalObj.TypeIndexPosition)
                                {
                                    firstProduct = ((PositionObj)SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject.First()).Product;
                                }
                                else
                                {
                                    firstProduct = ItemsControl_ProductList.Items.OfType<ProductObj>().FirstOrDefault(pr => pr.SelectedInList);
                                }
                                if (firstProduct == null)
                                {
                                    firstProduct = product;
                                }

                                // The indexes are positions in ItemsControl_ProductList.Items in
                                // the order shown, so products the filter hides are never
                                // selected. If the anchor is filtered out, IndexOf returns -1 and
                                // the click changes nothing.
                                int indexOfFirst = ItemsControl_ProductList.Items.IndexOf(firstProduct);
                                int indexOfLast = ItemsControl_ProductList.Items.IndexOf(product);
                                if (indexOfLast > -1 && indexOfFirst > -1)
                                {
                                    // The two indexes are swapped so the range runs from low to
                                    // high. Example: anchor at 7 and click at 3 select items 3 to
                                    // 7 and clear every other item.
                                    if (indexOfFirst > indexOfLast)
                                    {
                                        int i = indexOfFirst;
                                        indexOfFirst = indexOfLast;
                                        indexOfLast = i;
                                    }
                                    for (int i = 0; i < ItemsControl_ProductList.Items.Count; i++)
                                    {
                                        if (ItemsControl_ProductList.Items[i] is ProductObj)
                                        {
                                            ProductObj listProduct = ItemsControl_ProductList.Items[i] as ProductObj;

                                            if (i >= indexOfFirst && i <= indexOfLast)
                                            {
                                                if (!listProduct.SelectedInList)
                                                {
                                                    listProduct.SelectedInList = true;
                                                }
                                            }
                                            else if (listProduct.SelectedInList)
                                            {
                                                listProduct.SelectedInList = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
                        {
                            if (!product.SelectedInList)
                            {
                                SpannerApp.SelectedDocument.SelectProduct(product, false);
                            }
                        }
                        else
                        {
                            if (!product.SelectedInList)
                            {
                                SpannerApp.SelectedDocument.SelectProduct(product, true);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

    }
}
