/*
 * Runs the main window's commands and context-menu actions for a planogram document. The
 * context-menu handler picks a target object, either the object behind the clicked drawing or the
 * first selected object, and uses the menu item's Tag string to choose an editor, clone, join,
 * clipboard or dimension action. Routed command handlers for cut, copy, paste, undo, redo, delete,
 * select all, new and save are enabled only when a document is open, and save and new also need a
 * positive licence value. DocumentFocus and FocusScope turn the current focus into a string that
 * picks what those commands act on. A scroll helper moves the product list one step at a time
 * until a product's row is fully visible. Further handlers repeat a 3D move while the mouse is
 * held and send point-of-sale checkbox and text edits through methods that record undo.
 */
#pragma warning disable CA1416 // Validate platform compatibility
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using Microsoft.Win32;
using IOPath = System.IO.Path;
using System.Windows.Threading;

namespace Spanner2
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Handles all actions on the planogram context menu. The target is worked out once and
        /// then shared by every case, so a new action only needs a new case whose label matches the
        /// item's Tag.
        /// </summary>
        private void MenuItem_DisplayedObject_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing happens without a selected planogram, so each case below can use
                // `planogram` without a null check.
                if (sender is MenuItem && SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    PlanogramObj planogram = SpannerApp.SelectedDocument.SelectedPlanogram;
                    MenuItem mnuItem = sender as MenuItem;
                    // Stays null when the menu did not come from a drawing and nothing is
                    // selected. Cases that need a target test for this, while Delete, Cut, Copy
                    // and Paste do not use it.
                    PhysicalObj ? selected = null;
                    // Only items placed directly in a ContextMenu with a string Tag are handled.
                    // The Tag is the action key, and the menu's DataContext tells which drawing
                    // was clicked.
                    if (mnuItem.Parent is ContextMenu && mnuItem.Tag is string)
                    {
                        string menuName = (string)mnuItem.Tag;
                        ContextMenu cm = mnuItem.Parent as ContextMenu;
                        // A right-click on a front-on drawing makes that drawing's object the
                        // target, even when other objects are selected. Otherwise the target is
                        // the first object of the current selection.
                        if (cm.DataContext is FrontOnDrawingObj)
                        {
                            // If the drawing's ObjectOf is not a PhysicalObj, the `as` cast leaves
                            // the target null, and the target-based cases do nothing.
                            selected = (cm.DataContext as FrontOnDrawingObj).ObjectOf as PhysicalObj;
                        }
                        else
                        {
                            if (SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Count > 0)
                                selected = SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects[0];
                        }

                        // Tag strings must match these labels exactly, including their spaces and
                        // capitals, as in "Copy Dimensions" and "Temporary Position Image".
                        switch (menuName)
                        {
                            case "FindInList":
                                // Only a position can be found in the list. Its product is handed
                                // to ScrollToProductInList, which scrolls the product list until
                                // that row is in view.
                                if (selected != null && selected.typeIndex == PhysicalObj.TypeIndexPosition)
                                {
                                    ScrollToProductInList((selected as PositionObj).Product);
                                }
                                break;
                            case "Delete":
                                // Delete ignores the target and removes the whole current
                                // selection of the planogram.
                                planogram.DeleteSelectedObjects();
                                break;
                            case "EditProduct":
                                if (selected != null)
                                {
                                    // Opens the document's product editor for the product of the
                                    // target position.
                                    SpannerApp.SelectedDocument.EditProduct((selected as PositionObj).Product);
                                }
                                break;
                            case "EditObject":
                                if (selected != null)
                                {
                                    // The editor is chosen first by type index and then, for
                                    // fittings, by the FittingType string. The first matching
                                    // branch wins. Each editor is a modal dialog owned by this
                                    // window, so ShowDialog returns only after the editor closes.
                                    if (selected.typeIndex == PhysicalObj.TypeIndexBay)
                                    {
                                        // Setting Owner keeps the dialog above the main window
                                        // while it is open.
                                        BayEditor bayEditor = new((BayObj)selected) { Owner = this };
                                        bayEditor.ShowDialog();
                                    }
                                    else if (selected.typeIndex == PhysicalObj.TypeIndexFitting && (selected as FittingObj).FittingType == "Shelf")
                                    {
                                        ShelfEditor shelfEditor = new((FittingObj)selected) { Owner = this };
                                        shelfEditor.ShowDialog();
                                    }
                                    else if (selected.typeIndex == PhysicalObj.TypeIndexFitting && (selected as FittingObj).FittingType == "Curved Shelf")
                                    {
                                        CurvedShelfEditor curvedShelfEditor = new((FittingObj)selected) { Owner = this };
                                        curvedShelfEditor.ShowDialog();
                                    }
                                    else if (selected.typeIndex == PhysicalObj.TypeIndexFitting && (selected as FittingObj).FittingType == "Chest")
                                    {
                                        ChestEditor chestEditor = new((FittingObj)selected) { Owner = this };
                                        chestEditor.ShowDialog();
                                    }
                                    else if (selected.typeIndex == PhysicalObj.TypeIndexFitting && (selected as FittingObj).FittingType == "Table")
                                    {
                                        DisplayTableEditor displayTableEditor = new((FittingObj)selected) { Owner = this };
                                        displayTableEditor.ShowDialog();
                                    }
                                    else if (selected.typeIndex == PhysicalObj.TypeIndexFitting && (selected as FittingObj).FittingType == "Pallet")
                                    {
                                        PalletEditor palletEditor = new((FittingObj)selected) { Owner = this };
                                        palletEditor.ShowDialog();
                                    }
                                    else if (selected.typeIndex == PhysicalObj.TypeIndexFitting && (selected as FittingObj).FittingType == "Bar")
                                    {
                                        BarEditor barEditor = new((FittingObj)selected) { Owner = this };
                                        barEditor.ShowDialog();
                                    }
                                    else if (selected.typeIndex == PhysicalObj.TypeIndexFitting && (selected as FittingObj).FittingType.StartsWith("Pegboard"))
                                    {
                                        PegboardEditor pegboardEditor = new((FittingObj)selected) { Owner = this };
                                        pegboardEditor.ShowDialog();
                                    }
                                    else if (selected.typeIndex == PhysicalObj.TypeIndexPosition)
                                    {
                                        // For a position, the editor depends on the type of the
                                        // fitting it sits on. For example, a position on a "Curved
                                        // Shelf" uses the same PositionEditor as one on a "Shelf".
                                        // Fitting types not listed here open no editor.
                                        PositionObj positionObj = (PositionObj)selected;
                                        if (positionObj.Fitting.FittingType == "Shelf" || positionObj.Fitting.FittingType == "Curved Shelf")
                                        {
                                            PositionEditor positionEditor = new(positionObj) { Owner = this };
                                            positionEditor.ShowDialog();
                                        }
                                        else if (positionObj.Fitting.FittingType == "Bar")
                                        {
                                            PositionEditorBar positionEditorBar = new(positionObj) { Owner = this };
                                            positionEditorBar.ShowDialog();
                                        }
                                        else if (positionObj.Fitting.FittingType == "Table")
                                        {
                                            PositionEditorTable positionEditorTable = new(positionObj) { Owner = this };
                                            positionEditorTable.ShowDialog();
                                        }
                                        else if (positionObj.Fitting.FittingType.StartsWith("Pegboard"))
                                        {
                                            PositionEditorPegboard positionEditorPegboard = new(positionObj) { Owner = this };
                                            positionEditorPegboard.ShowDialog();
                                        }
                                        else if (positionObj.Fitting.FittingType == "Chest")
                                        {
                                            PositionEditorChest positionEditorChest = new(positionObj) { Owner = this };
                                            positionEditorChest.ShowDialog();
                                        }
                                        else if (positionObj.Fitting.FittingType == "Pallet")
                                        {
                                            PositionEditorPallet positionEditorPallet = new(positionObj) { Owner = this };
                                            positionEditorPallet.ShowDialog();
                                        }
                                    }
                                    else if (selected.typeIndex == 4)
                                    {
                                        // An object whose typeIndex is 4 is opened in the
                                        // point-of-sale editor through a direct cast to
                                        // PointOfSaleObj.
                                        PointOfSaleEditor pos = new((PointOfSaleObj)selected) { Owner = this };
                                        pos.ShowDialog();
                                    }

                                }
                                break;
                            case "TopView":
                                if (SelectedPlanogramNotNull)
                                {
                                    // Hands the target, cast to a fitting, to the top view of the
                                    // window's selected planogram rather than the local
                                    // `planogram`.
                                    SelectedPlanogram.TopView((FittingObj)selected);
                                }
                                break;
                            case "Clone":
                                if (selected != null)
                                {
                                    // Clone takes the target as it is, whatever its type, and
                                    // leaves the details to the planogram.
                                    planogram.Clone(selected);
                                }
                                break;
                            case "CloneProduct":
                                if (selected != null && selected is PositionObj)
                                {
                                    // Product cloning goes through the document, not the
                                    // planogram, and is offered only for a position target.
                                    SpannerApp.SelectedDocument.CloneProduct((PositionObj)selected);
                                }
                                break;
                            case "CloneFittingPositions":
                                if (selected != null)
                                {
                                    // The clone variants cast the target to FittingObj or BayObj.
                                    // A target of another type makes the cast throw, and the catch
                                    // at the end passes the error to ProcessError.
                                    planogram.CloneFittingAndPositions((FittingObj)selected);
                                }
                                break;
                            case "CloneBayFittings":
                                if (selected != null)
                                {
                                    planogram.CloneBayAndFittings((BayObj)selected);
                                }
                                break;
                            case "CloneBayFittingsPositions":
                                if (selected != null)
                                {
                                    planogram.CloneBayFittingsAndPositions((BayObj)selected);
                                }
                                break;
                            case "Copy Dimensions":
                                if (selected != null && selected.typeIndex == PhysicalObj.TypeIndexPosition)
                                {
                                    ((PositionObj)selected).Product.CopyDimensions();
                                }
                                break;
                            // The Cut mode must be set before copying, because it is read when the
                            // clipboard is filled or pasted. Copy sets the mode back to Copy.
                            case "Cut":
                                SpannerApp.clipboardMode = "Cut";
                                // CopySelectedObjects copies the planogram's whole selection, not
                                // only the target the menu was opened on.
                                SpannerApp.CopySelectedObjects();
                                break;
                            case "Copy":
                                SpannerApp.clipboardMode = "Copy";
                                SpannerApp.CopySelectedObjects();
                                break;
                            case "JoinLeft":
                                if (selected != null)
                                {
                                    // The join actions hand the target shelf to the planogram,
                                    // which joins it to its neighbour on the named side.
                                    planogram.JoinShelfOnLeft((FittingObj)selected);
                                }
                                break;
                            case "JoinRight":
                                if (selected != null)
                                {
                                    planogram.JoinShelfOnRight((FittingObj)selected);
                                }
                                break;
                            case "Paste":
                                // Paste uses whatever is on the application's own clipboard,
                                // whatever the target.
                                SpannerApp.PasteSpannerClipboard();
                                break;
                            case "Paste Dimensions":
                                // Pasting dimensions needs a position target and an application
                                // clipboard type index of 7. In any other case the item does
                                // nothing.
                                if (selected != null && selected.typeIndex == PhysicalObj.TypeIndexPosition && selected.Planogram.Doc.App.ClipboardTypeIndex == 7)
                                {
                                    ((PositionObj)selected).Product.PasteDimensions();
                                }
                                break;
                            case "FindPosition":
                                // FindPosition and SwapProduct read the clicked item from
                                // e.OriginalSource, because sender's Tag holds the action string.
                                // When the original source is the same item, its Tag is that
                                // string, the casts below give null and nothing happens.
                                MenuItem menuItem = e.OriginalSource as MenuItem;
                                if (menuItem != null)
                                {
                                    PositionObj? positionObj = menuItem.Tag as PositionObj;
                                    if (positionObj != null)
                                    {
                                        // The position's planogram becomes the selected one first.
                                        // Clearing its selection before selecting the position
                                        // leaves that position as the only selected object.
                                        positionObj.Planogram.Doc.SelectedPlanogram = positionObj.Planogram;
                                        positionObj.Planogram.DeSelectAll();
                                        positionObj.Planogram.SelectObject(positionObj);
                                    }
                                }
                                break;
                            case "SwapProduct":
                                MenuItem ProdMenuItem = e.OriginalSource as MenuItem;
                                if (ProdMenuItem != null)
                                {
                                    ProductObj? product = ProdMenuItem.Tag as ProductObj;
                                    if (product != null && selected != null && selected.typeIndex == PhysicalObj.TypeIndexPosition)
                                    {
                                        // Replaces the product of the target position with the
                                        // product carried by the clicked sub-item.
                                        SelectedPlanogram.ChangePositionProduct((PositionObj)selected, product);
                                    }
                                }
                                break;
                            case "SplitFittings":
                                if (selected != null && selected.typeIndex == PhysicalObj.TypeIndexFitting)
                                {
                                    ((FittingObj)selected).SplitFitting();
                                }
                                break;
                            case "Temporary Position Image":
                                // This case uses the window's SelectedObjectType and
                                // SelectedObject rather than the menu target, so it acts on the
                                // current selection even when the menu was opened on a drawing.
                                if (SelectedObjectType == 3)
                                {
                                    TemporaryPositionImage tmpPosImg = new(((PositionObj)SelectedObject)) { Owner = this };
                                    tmpPosImg.ShowDialog();
                                }
                                break;
                            case "Copy Movement":
                                // Only a finite, positive movement is copied. NaN, infinity, zero
                                // and negative values put nothing on the system clipboard. For
                                // example, 12.5 is written as text by ToString in the current
                                // culture.
                                if (selected != null && selected.typeIndex == PhysicalObj.TypeIndexPosition && double.IsFinite(((PositionObj)selected).Movement) && ((PositionObj)selected).Movement > 0.0)
                                {
                                    Clipboard.SetText(((PositionObj)selected).Movement.ToString());
                                }
                                break;
                            case "Paste Movement":
                                if (selected != null && selected.typeIndex == PhysicalObj.TypeIndexPosition)
                                {
                                    ((PositionObj)selected).Product.PasteMovement();
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from an editor or action ends up here, so a failed action is
                // reported and the menu click does not crash the window.
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Tells which way the list must scroll for the product to be fully visible: -1 means its
        /// row is above the visible area, 1 means below, and 0 means fully visible or no direction
        /// can be found. ScrollToProductInList calls it in a loop.
        /// </summary>
        private int ProductVisibilityIndexInList(ScrollViewer scrollViewer, VirtualizingStackPanel vsp, ProductObj product)
        {
            // Only rows the virtualizing panel has realized are children. A row scrolled far out
            // of view has no ContentPresenter, so it cannot be found here.
            ContentPresenter cp = vsp.Children.OfType<ContentPresenter>().FirstOrDefault(cp => cp.Content is ProductObj && (ProductObj)cp.Content == product);
            if (cp == null)
            {
                // When the product's row is not realized, its place in Items is compared with the
                // first realized product. For example, a first realized index of 20 and a product
                // index of 50 gives 1, so the list scrolls down.
                ContentPresenter Firstcp = vsp.Children.OfType<ContentPresenter>().FirstOrDefault(cp => cp.Content is ProductObj);
                // With no realized product rows there is nothing to compare, and 0 stops the
                // caller's scroll loop.
                if (Firstcp == null) return 0;
                ProductObj firstProduct = Firstcp.Content as ProductObj;
                int firstIndex = ItemsControl_ProductList.Items.IndexOf(firstProduct);
                int testIndex = ItemsControl_ProductList.Items.IndexOf(product);
                if (firstIndex == testIndex) return 0;
                if (firstIndex < testIndex) return 1;
                return -1;
            }
            // Finds where the row's top-left corner lies inside the panel.
            Point relativePosition = cp.TransformToAncestor(vsp).Transform(new Point(0, 0));
            // A row whose top is at the panel's top edge or above (Y below 0.1) counts as before
            // the visible area, so the caller keeps scrolling up.
            if (relativePosition.Y < 0.1) // position before fully visible area
            {
                return -1;
            }
            // A row whose bottom runs past the panel's height is cut off, so it counts as after
            // the visible area.
            if (relativePosition.Y + cp.ActualHeight > vsp.ActualHeight) // position after fully visible area
            {
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Walks the list's template from the ItemsControl through Border, ScrollViewer and
        /// ItemsPresenter to the VirtualizingStackPanel. Then it scrolls one offset unit at a time
        /// toward the product until its row is fully visible. If any step of the template is
        /// missing or has another type, nothing happens.
        /// </summary>
        public void ScrollToProductInList(ProductObj product)
        {
            // A product that is not among the list's current items is ignored, so the loop never
            // searches for a row that cannot appear.
            if (ItemsControl_ProductList.Items.OfType<ProductObj>().Contains(product))
            {
                if (System.Windows.Media.VisualTreeHelper.GetChildrenCount(ItemsControl_ProductList) > 0)
                {
                    var border = System.Windows.Media.VisualTreeHelper.GetChild(ItemsControl_ProductList, 0);
                    if (border != null)
                    {
                        if (border is Border)
                        {
                            ScrollViewer scrollViewer = ((Border)border).Child as ScrollViewer;
                            if (scrollViewer != null)
                            {
                                ItemsPresenter itemsPresenter = scrollViewer.Content as ItemsPresenter;
                                if (itemsPresenter != null)
                                {
                                    var vsp = System.Windows.Media.VisualTreeHelper.GetChild(itemsPresenter, 0);
                                    if (vsp != null)
                                    {
                                        if (vsp is VirtualizingStackPanel)
                                        {
                                            int visIdx = ProductVisibilityIndexInList(scrollViewer, (VirtualizingStackPanel)vsp, product);
                                            // Holds the last scroll direction and is 0 before the
                                            // first step. The loop condition uses it to stop when
                                            // no more room is left that way.
                                            int lastvisIdx = 0;
                                            // The loop stops after 5000 steps, once the row is
                                            // fully visible, or when the last direction has
                                            // reached the top (offset 0) or the bottom (offset
                                            // plus viewport reaching extent). The first pass
                                            // always runs when the row is not yet visible.
                                            for (int i = 0; i < 5000 && visIdx != 0 &&
                                                (lastvisIdx == 0 || (lastvisIdx == -1 && scrollViewer.VerticalOffset > 0) || (lastvisIdx == 1 && (scrollViewer.VerticalOffset + scrollViewer.ViewportHeight < scrollViewer.ExtentHeight))); i++)
                                            {
                                                lastvisIdx = visIdx < 0 ? -1 : 1;
                                                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + lastvisIdx);
                                                // UpdateLayout makes the panel arrange and realize
                                                // its rows right away. Without it the next
                                                // visibility check would read the old positions and
                                                // the loop would overshoot.
                                                scrollViewer.UpdateLayout();
                                                visIdx = ProductVisibilityIndexInList(scrollViewer, (VirtualizingStackPanel)vsp, product);
                                            }
                                            // After scrolling down, the row sits on the last
                                            // visible line. Three more units when the viewport is
                                            // over 6, or one more when it is over 3, move it off
                                            // the bottom edge.
                                            if (lastvisIdx > 0)
                                            {
                                                if (scrollViewer.ViewportHeight > 6)
                                                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + 3);
                                                else if (scrollViewer.ViewportHeight > 3)
                                                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + 1);
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Copy is enabled whenever a document is open and selected. Whether anything is copied
        /// depends on DocumentFocus when it runs.
        /// </summary>
        private void Copy_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = SpannerApp.Documents.Count > 0 && SpannerApp.SelectedDocument != null;
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Returns one of the fixed strings that CutCopy and the select-all handlers compare
        /// against, so any change must be made in both places. The order of the tests sets the
        /// priority. IsFocused is true only for the list control itself, so focus on an element
        /// inside a list falls through to the tab checks.
        /// </summary>
        private string DocumentFocus()
        {
            if (SpannerApp.Documents.Count == 0 || SpannerApp.SelectedDocument == null)
            {
                return "None";
            }
            if (ItemsControl_ProductList.IsFocused)
            {
                return "Product List";
            }
            if (ItemsControl_Planograms.IsFocused)
            {
                return "Planogram List";
            }
            // The front or 3D tab counts only while it is both selected and visible. Without a
            // selected planogram the result is "None", so no planogram copy is tried.
            if ((TabItem_FrontView.IsSelected && TabItem_FrontView.IsVisible) || (TabItem_3DView.IsSelected && TabItem_3DView.IsVisible))
            {
                if (SpannerApp.SelectedDocument.SelectedPlanogram==null)
                {
                    return "None";
                }
                return "Selected Planogram";
            }
            if (TabItem_Report.IsSelected && TabItem_Report.IsVisible)
            {
                return "Report";
            }
            return "None"; // failsafe
        }
        private void Copy_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // CutCopy does not set the mode itself, so each caller must set it first.
                SpannerApp.clipboardMode = "Copy";
                CutCopy();
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Shared by Cut and Copy. The two differ only in the clipboard mode set before the call.
        /// </summary>
        private void CutCopy()
        {
            try
            {
                // The application clipboard is cleared first, so a focus of "None" still leaves it
                // empty.
                SpannerApp.SpannerClipboard.Clear();
                switch (DocumentFocus())
                {
                    case "Product List":
                        // Only products marked SelectedInList are passed. The Where is run lazily
                        // when CopyProducts goes through it, and an empty selection passes an
                        // empty sequence.
                        SpannerApp.CopyProducts(SpannerApp.SelectedDocument.Products.Where(fn => fn.SelectedInList));
                        break;
                    case "Planogram List":
                        if (SpannerApp.SelectedDocument.SelectedPlanogram != null)
                        {
                            SpannerApp.CopyPlanogram(SpannerApp.SelectedDocument.SelectedPlanogram);
                        }
                        break;
                    case "Selected Planogram":
                        if (SpannerApp.SelectedDocument.SelectedPlanogram != null)
                        {
                            SpannerApp.CopySelectedObjects();
                        }
                        break;
                    case "Report":
                        SpannerApp.CopyReportText();
                        break;
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void Paste_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Paste is enabled on the same condition as copy, whatever the clipboard holds.
                e.CanExecute = SpannerApp.Documents.Count > 0 && SpannerApp.SelectedDocument != null;
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void Paste_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Checks the open-document condition again before pasting, as the command can also
                // be run without CanExecute.
                if (SpannerApp.Documents.Count > 0 && SpannerApp.SelectedDocument != null)
                {
                    SpannerApp.PasteSpannerClipboard();
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void Cut_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = SpannerApp.Documents.Count > 0 && SpannerApp.SelectedDocument != null;
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void Cut_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Cut sets its mode flag and then goes through the same focus-based path as copy.
                SpannerApp.clipboardMode = "Cut";
                CutCopy();

            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void Undo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Undo and redo are enabled whenever a document is selected. Each run moves the
                // selected document back or forward by one step.
                e.CanExecute = SpannerApp.Documents.Count > 0 && SpannerApp.SelectedDocument != null;
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void Undo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null)
                {
                    SpannerApp.SelectedDocument.UndoOne();
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void Redo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = SpannerApp.Documents.Count > 0 && SpannerApp.SelectedDocument != null;
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void Redo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null)
                {
                    SpannerApp.SelectedDocument.RedoOne();
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void Delete_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Delete is always enabled, but Delete_Executed acts only in the front or 3D view.
                e.CanExecute = true;
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void Delete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // FocusScope gives the name of the selected tab around the keyboard focus. Delete
                // with focus in a list or the report does nothing here.
                string focus = FocusScope();
                if (!string.IsNullOrEmpty(focus))
                {
                    if (focus == "FrontView" || focus == "3DView")
                    {
                        // Deletes the planogram's selection only when an object is selected.
                        if (AnObjectIsSelected)
                        {
                            SelectedPlanogram.DeleteSelectedObjects();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void SelectAll_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                string focus = DocumentFocus();
                // Select all is enabled only for the report and the planogram views. The
                // product-list branch below runs only when the command runs without this check.
                e.CanExecute = focus == "Report" || focus == "Selected Planogram";
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void SelectAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                string focus = DocumentFocus();
                switch (focus)
                {
                    case "Report":
                        if (SpannerApp.focusTable != null)
                        {
                            // Selects every cell of the table held in focusTable, if one is set.
                            SpannerApp.focusTable.SelectAllCells();
                        }
                        break;
                    case "Selected Planogram":
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                        {
                            // Selects every object in the selected planogram.
                            SpannerApp.SelectedDocument.SelectedPlanogram.SelectAll();
                        }
                        break;
                    case "Product List":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.SelectAllProducts();
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Walks up the visual tree from the keyboard-focused element to the nearest TabControl
        /// whose selected item is a TabItem. It returns that tab's name without the "TabItem_"
        /// prefix, so focus inside the content of TabItem_FrontView gives "FrontView".
        /// </summary>
        private string FocusScope()
        {
            object? focusScope = Keyboard.FocusedElement;
            while (focusScope != null && focusScope is DependencyObject)
            {
                // The walk starts at the focused element's parent and ends when GetParent returns
                // null at the root of the tree.
                focusScope = VisualTreeHelper.GetParent((DependencyObject)focusScope);
                if (focusScope is TabControl)
                {
                    TabControl tabCtrl = focusScope as TabControl;
                    if (tabCtrl.SelectedItem != null && tabCtrl.SelectedItem is TabItem)
                    {
                        TabItem? tabItem = tabCtrl.SelectedItem as TabItem;
                        if (tabItem.Name != null)
                        {
                            // An unnamed tab gives an empty name, which the caller cannot tell
                            // apart from no tab found.
                            return tabItem.Name.Replace("TabItem_", string.Empty);
                        }
                    }
                }
            }
            // An empty string means no tab control encloses the focus, and Delete_Executed then
            // does nothing.
            return string.Empty;
        }
        private void NewDocument_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // New documents need only a positive licence value, not an open document.
            e.CanExecute = SpannerApp.Licence > 0;
        }
        private void NewDocument_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                SpannerApp.AddNewDocument();
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void SaveDocument_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Saving needs a selected document and a positive licence value.
                e.CanExecute = SpannerApp.Documents.Count > 0 && SpannerApp.SelectedDocument != null && SpannerApp.Licence > 0;
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void SaveDocument_Executed(object sender, ExecutedRoutedEventArgs e)
        {

            try
            {
                if (SpannerApp.SelectedDocument != null)
                {
                    // Writes the selected document out through its own file routine.
                    SpannerApp.SelectedDocument.WriteOutDocumentFile();
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// While the left button is held over the arrow path, this keeps moving the selected
        /// planogram's 3D view in the direction named by the path's string Tag.
        /// </summary>
        private void Path_Translate3D_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Shapes.Path && SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    System.Windows.Shapes.Path path = sender as System.Windows.Shapes.Path;
                    if (path.Tag is string)
                    {
                        string displayedDirection = (string)path.Tag;
                        // The loop runs on the UI thread and re-reads the pointer and button state
                        // on each pass, so it ends when the pointer leaves the path or the button
                        // is released.
                        while (path.IsMouseOver && Mouse.LeftButton == MouseButtonState.Pressed)
                        {
                            SpannerApp.SelectedDocument.SelectedPlanogram.Translate3D(displayedDirection);
                            // Invoke from the UI thread at Background priority waits in a nested
                            // dispatcher loop, which lets queued input and rendering work run
                            // first. This lets the viewport redraw after each step and keeps the
                            // window responding to input.
                            Dispatcher.Invoke(new Action(() => {
                                Viewport3D_SelectedPlanogram.UpdateLayout();
                            }), System.Windows.Threading.DispatcherPriority.Background);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void Ellipse_Resizer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only a left-button press records the start point, in Grid_FrontOnDrawings
                // coordinates, and sets dragable. Other buttons leave both fields as they are.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    dragStartPoint = e.GetPosition(Grid_FrontOnDrawings);
                    dragable = true;
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Finds the point-of-sale object bound to the checkbox's IsChecked. It records a change
        /// only when the object's Obstructs differs from the new state, so a Checked or Unchecked
        /// event raised when the binding pushes the same value adds no undo entry.
        /// </summary>
        private void CheckBox_Obstructs(CheckBox chkBx, bool newVal)
        {
            if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
            {
                BindingExpression setBindingExpression = chkBx.GetBindingExpression(CheckBox.IsCheckedProperty);
                if (setBindingExpression != null && setBindingExpression.ResolvedSource != null)
                {
                    PointOfSaleObj? posObj = setBindingExpression.ResolvedSource as PointOfSaleObj;
                    if (posObj != null && posObj.Obstructs != newVal)
                    {
                        // The change method takes no value, so the state test above is what
                        // decides whether to call it.
                        posObj.ChangeObstructusAddUndo();
                    }
                }
            }
        }
        private void CheckBox_Obstructs_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is CheckBox)
                {
                    // Checked and Unchecked share one routine and pass the state the checkbox has
                    // just taken.
                    CheckBox_Obstructs((CheckBox)sender, true);
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        private void CheckBox_Obstructs_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is CheckBox)
                {
                    CheckBox_Obstructs((CheckBox)sender, false);
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Losing keyboard focus commits the text box edit, so clicking elsewhere also records the
        /// change.
        /// </summary>
        private void TextBox_PointOfSale_Text_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    if (sender is TextBox)
                    {
                        TextBox textBox = sender as TextBox;
                        TextBox_PointOfSale_Text(textBox);
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Commits a text box edit to its PointOfSaleObj. The box needs a Text binding with a
        /// resolved property name and a PointOfSaleObj DataContext.
        /// </summary>
        private void TextBox_PointOfSale_Text(TextBox textBox)
        {
            BindingExpression setBindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
            if (setBindingExpression != null && setBindingExpression.ResolvedSourcePropertyName != null)
            {
                if (textBox.DataContext is PointOfSaleObj)
                {
                    PointOfSaleObj posObj = textBox.DataContext as PointOfSaleObj;
                    // A change is recorded when the text differs or the stored Txt is null or
                    // empty. So an empty Txt with an empty box still records one change, while a
                    // matching non-empty text records none.
                    if (string.IsNullOrEmpty(posObj.Txt) || posObj.Txt != textBox.Text)
                    {
                        posObj.ChangeTxtAddUndo(textBox.Text);
                    }
                }
            }
        }
        private void TextBox_PointOfSale_Text_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Key.Enter and Key.Return are the same enum value, so one key commits. After
                // Enter, the later focus loss finds the text unchanged and records nothing more,
                // unless the text is empty.
                if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                    {
                        if (sender is TextBox)
                        {
                            TextBox textBox = sender as TextBox;
                            TextBox_PointOfSale_Text(textBox);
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
#pragma warning restore CA1416 // Validate platform compatibility
