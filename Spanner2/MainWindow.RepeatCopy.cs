/*
 * Provides the main window's CollectionViewSource filter handlers and its context-menu Opened and
 * Click handlers. Each filter sets e.Accepted for one item. Most filters reject items of the wrong
 * type or with a missing link, then defer to a flag or query on the item, such as whether its
 * owning document is current. The Opened handlers first reset the menu's items, then hide, check
 * or disable them by their Header or Tag text according to the current selection. The planogram,
 * displayed-object, product-list and image Click handlers forward to MenuItem_MainMenu_Click,
 * while two other Click handlers act directly on sales column widths and comparison plans.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.RightsManagement;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using System.Windows.Resources;
using System.Windows.Threading;

namespace Spanner2
{
    public partial class MainWindow : Window
    {
        #region //

        #region // Special Query

        /// <summary>
        /// Accepts a product row only when it can reach its planogram and that planogram's
        /// document, and that document is marked Current. Each missing link rejects the row early,
        /// so the final line can dereference the chain without null checks.
        /// </summary>
        void CollectionViewSource_SelectedDocumentProducts_Filter(object sender, FilterEventArgs e)
        {
            if (e.Item is not SelectedDocumentProduct selectedDocumentProduct)
            {
                e.Accepted = false;
                return;
            }
            if (selectedDocumentProduct.SelectedDocumentPlanogram == null)
            {
                e.Accepted = false;
                return;
            }
            if (selectedDocumentProduct.SelectedDocumentPlanogram.SelectedDocument == null)
            {
                e.Accepted = false;
                return;
            }
            e.Accepted = selectedDocumentProduct.SelectedDocumentPlanogram.SelectedDocument.Current;
        }

        /// <summary>
        /// Accepts a planogram only when its document is Current and it has a Fixture with a
        /// non-null Bays collection. The document, Fixture and Bays checks run first so that a
        /// half-built planogram never reaches the Current test.
        /// </summary>
        void CollectionViewSource_SelectedDocumentPlanograms_Filter(object sender, FilterEventArgs e)
        {
            if (e.Item is not SelectedDocumentPlanogram Item)
            {
                e.Accepted = false;
                return;
            }
            if (Item.SelectedDocument == null)
            {
                e.Accepted = false;
                return;
            }
            if (Item.Fixture == null)
            {
                e.Accepted = false;
                return;
            }
            if (Item.Fixture.Bays == null)
            {
                e.Accepted = false;
                return;
            }
            e.Accepted = Item.SelectedDocument.Current;
        }

        /// <summary>
        /// Accepts every CustomClassificationHighlight and rejects any other item type, so the view
        /// works purely as a type filter.
        /// </summary>
        void CollectionViewSource_CustomClassificationHighlights_Filter(object sender, FilterEventArgs e)
        {
            if (e.Item is not CustomClassificationHighlight Item)
            {
                e.Accepted = false;
                return;
            }
            else
            {
                e.Accepted = Item is not null;
            }

        }

        /// <summary>
        /// When the sender is not a CollectionViewSource, or its view already has sort
        /// descriptions, the handler returns without assigning e.Accepted. The item then keeps
        /// whatever value the event arrived with, so the Data-only restriction applies only while
        /// the view is unsorted.
        /// </summary>
        void CollectionViewSource_Tables_Filter(object sender, FilterEventArgs e)
        {
            if (sender is not CollectionViewSource cvs)
            {
                return;
            }
            if (cvs.View.SortDescriptions.Count > 0)
            {
                return;
            }
            if (e.Item is not ReportTable reportTable)
            {
                e.Accepted = false;
                return;
            }
            // Of the ReportTable items, only those whose ReportTableType is Data stay in the view.
            e.Accepted = reportTable.ReportTableType == ReportTableTypes.Data;
        }

        /// <summary>
        /// Offers the PowerPoint export entries only when the user settings list the "Office"
        /// software. The check runs again for every string item, and any item that is not a string
        /// is rejected.
        /// </summary>
        void CollectionViewSource_ExportPPT_Filter(object sender, FilterEventArgs e)
        {
            if (e.Item is not string)
            {
                e.Accepted = false;
                return;
            }
            e.Accepted = UserSettingsHaveSoftware("Office");
        }

        /// <summary>
        /// Every string entry is offered for PDF export, with no software condition, unlike the
        /// PowerPoint filter above.
        /// </summary>
        void CollectionViewSource_ExportPDF_Filter(object sender, FilterEventArgs e)
        {
            if (e.Item is not string)
            {
                e.Accepted = false;
                return;
            }
            e.Accepted = true;
        }

        /// <summary>
        /// Hides a recent file that has no location, and also one whose FileLocation matches a
        /// document returned by SelectedDocuments(). The lambda also skips open documents with a
        /// null location, so a null never counts as a match. For example, if "a.psa" is in the
        /// recent list and a document with that location is open, that entry is filtered out.
        /// </summary>
        void CollectionViewSource_RecentFiles_Filter(object sender, FilterEventArgs e)
        {
            if (e.Item is not SelectedDocument Item)
            {
                e.Accepted = false;
                return;
            }
            if (Item.FileLocation == null)
            {
                e.Accepted = false;
                return;
            }
            e.Accepted = SelectedDocuments().Any(X => X.FileLocation != null && X.FileLocation == Item.FileLocation) == false;
        }

        /// <summary>
        /// Visibility is decided by the shortcut's own Visible() method, and items that are not
        /// NewDocumentShortCut are rejected.
        /// </summary>
        void CollectionViewSource_NewDocumentShortCuts_Filter(object sender, FilterEventArgs e)
        {
            if (e.Item is not NewDocumentShortCut newDocumentShortCut)
            {
                e.Accepted = false;
                return;
            }
            e.Accepted = newDocumentShortCut.Visible();
        }

        /// <summary>
        /// The Visible property of each Automation decides whether it appears in the menu.
        /// </summary>
        void CollectionViewSource_MenuAutomations_Filter(object sender, FilterEventArgs e)
        {
            if (e.Item is not Automation automation)
            {
                e.Accepted = false;
                return;
            }
            e.Accepted = automation.Visible;
        }

        /// <summary>
        /// Only PointOfSale items whose DisAppears() returns true are kept.
        /// </summary>
        void CollectionViewSource_PointOfSaleDisAppear_Filter(object sender, FilterEventArgs e)
        {
            if (e.Item is not PointOfSale pointOfSale)
            {
                e.Accepted = false;
                return;
            }
            e.Accepted = pointOfSale.DisAppears();
        }
        #endregion // Special Query

        #endregion //


        #region // Planogram ContextMenu

        /// <summary>
        /// Rebuilds the planogram context menu's state on each opening in two passes. The first
        /// pass resets every item and applies the Tag-based visibility rules, and the second pass
        /// disables items according to the document type, the sales-data mode and the product's
        /// overlap and squeeze state. Nothing happens unless a document and a position are both
        /// selected.
        /// </summary>
        void ContextMenu_PlanogramContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu contextMenu)
            {
                return;
            }
            // In dev builds, logs a dump of the menu under this handler's name.
            DevOnly(contextMenu.Dump("sender"), nameof(ContextMenu_PlanogramContextMenu_Opened));
            if (SelectedDocument() == null)
            {
                return;
            }
            PositionDetails? PositionDetails = SelectedPosition();
            if (PositionDetails == null)
            {
                return;
            }
            // Checks the position's Product with a message naming the member, since the second
            // pass dereferences Product for several tags.
            PositionDetails.Product.NotNull($"{nameof(PositionDetails)}.{nameof(Spanner.PositionDetails.Product)} is null");
            #region // Reset and Change MenuItem Properties and Graphics
            // Items keep their state between openings, so each one is first set back to enabled,
            // unchecked and visible, and any earlier " (disabled)" suffix is stripped before the
            // rules are reapplied.
            foreach (MenuItem MenuItem in contextMenu.Items.OfType<MenuItem>())
            {
                MenuItem.IsEnabled = true;
                MenuItem.IsChecked = false;
                MenuItem.Visibility = Visibility.Visible;
                // Renames a "Selected Objects" header to "Selected Position". The displayed-object
                // menu performs the opposite replacement, so the wording follows whichever menu
                // opened.
                MenuItem.Header = MenuItem.Header.ToString()?.Replace("Selected Objects", "Selected Position").Replace(" (disabled)", "");
                // After the rename, an item whose header is exactly "Selected Position" is hidden.
                if (MenuItem.Header.ToString() == "Selected Position")
                {
                    MenuItem.Visibility = Visibility.Collapsed;
                }
                if (MenuItem.Tag != null)
                {
                    // With a position selected, items tagged "IsChecked" are shown checked, while
                    // the "IsVisible" and "Highlight" items below are collapsed.
                    if (MenuItem.Tag.ToString() == "IsChecked")
                    {
                        if (PositionDetails != null)
                        {
                            MenuItem.IsChecked = true;
                        }
                    }
                    if (MenuItem.Tag.ToString() == "IsVisible")
                    {
                        if (PositionDetails != null)
                        {
                            MenuItem.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            MenuItem.Visibility = Visibility.Visible;
                        }
                    }
                    if (MenuItem.Tag.ToString() == "Highlight")
                    {
                        if (PositionDetails != null)
                        {
                            MenuItem.Visibility = Visibility.Collapsed;
                        }
                        else if (SelectedPlanogram() == null || PositionDetails != null)
                        {
                            MenuItem.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            MenuItem.Visibility = Visibility.Visible;
                        }
                    }
                    // With a position selected, the "Mix Match" item is both disabled and
                    // collapsed.
                    if (MenuItem.Tag.ToString() == "Mix Match")
                    {
                        if (PositionDetails != null)
                        {
                            MenuItem.IsEnabled = false;
                            MenuItem.Visibility = Visibility.Collapsed;
                        }
                        else if (App.IsSecondPC())
                        {
                            CloudErrorLabel = "Mix Match is not currently available on 'Full' Software";
                            MenuItem.IsEnabled = false;
                            MenuItem.Visibility = Visibility.Visible;
                        }
                    }
                }
            }
            #endregion // Reset and Change MenuItem Properties and Graphics
            #region // Enable and Disable MenuItems
            // This second pass runs after the reset, so it only ever turns items off and never
            // undoes a rule from the first pass.
            foreach (MenuItem MenuItem in contextMenu.Items.OfType<MenuItem>())
            {
                // "Number Format" is matched by header rather than by Tag, and is always disabled
                // here.
                if (MenuItem.Header.ToString() == "Number Format")
                {
                    MenuItem.IsEnabled = false;
                }
                if (MenuItem.Tag != null)
                {
                    // Applies only when the selected document is a virtual-reality planogram. The
                    // item is enabled for the user whose UserUniqueRefId owns the session, and
                    // disabled with the suffix for anyone else. For other document types, the item
                    // stays as the reset left it.
                    if (MenuItem.Tag.ToString() == "VR_Save_Delete")
                    {
                        if (SelectedDocument() is ProductLibrary.VirtualReality.VirtualReality.Planogram VirtualRealityPlanogram)
                        {
                            if (VirtualRealityPlanogram.Session.UserUniqueRefId == UserSettingsGroup.UserSettings.UserUniqueRefId)
                            {
                                MenuItem.IsEnabled = true;
                                MenuItem.Header = MenuItem.Header.ToString()?.Replace(" (disabled)", "");
                            }
                            else
                            {

                                MenuItem.IsEnabled = false;
                                MenuItem.Header = MenuItem.Header.ToString()?.Replace(" (disabled)", "") + " (disabled)";
                            }
                        }

                    }
                    // Blocks deleting a position when the navigator's selected sales-data
                    // interface is day-based for this fixture's product library and the position's
                    // sequence splits days. All four conditions must hold, so with a week-based
                    // interface the item stays enabled.
                    if (MenuItem.Tag.ToString() == "DeletePosition")
                    {
                        ProductLibrary productLibrary = ProductLibrary.FindOrCreateProductLibrary(PositionDetails.Fixture);
                        if (PositionDetails.Position != null
                            && ComboBox_NavigatorShowSalesDataIndex.SelectedItem is SalesDataInterface SDI_Day
                            && productLibrary.SalesDataInterfaceIsDayBased(SDI_Day)
                            && PositionDetails.Position.SequenceSplitDays())
                        {
                            MenuItem.IsEnabled = false;
                            // This line strips the suffix before appending it, so the marker
                            // appears once even if several rules disable the same item. For
                            // example, a squeezed Merge item with overlaps becomes "Merge
                            // (disabled)" after the first rule and is still "Merge (disabled)"
                            // after the second.
                            MenuItem.Header = MenuItem.Header.ToString()?.Replace(" (disabled)", "") + " (disabled)";
                        }
                    }
                    // Adding a comparison planogram and clearing one are mutually exclusive.
                    // Adding is disabled while the document already is a ComparisonPlanogram, and
                    // clearing is disabled while it is not.
                    if (MenuItem.Tag.ToString() == "AddComparisonPlanogram")
                    {
                        if (SelectedDocument() is ComparisonPlanogram)
                        {
                            MenuItem.IsEnabled = false;
                            MenuItem.Header = MenuItem.Header.ToString()?.Replace(" (disabled)", "") + " (disabled)";
                        }
                    }
                    if (MenuItem.Tag.ToString() == "ClearComparePlanogram")
                    {
                        if (SelectedDocument() is not ComparisonPlanogram)
                        {
                            MenuItem.IsEnabled = false;
                            MenuItem.Header = MenuItem.Header.ToString()?.Replace(" (disabled)", "") + " (disabled)";
                        }
                    }
                    // Disabled when no document is selected.
                    if (MenuItem.Tag.ToString() == "DeletePlanogram")
                    {
                        if (SelectedDocument() == null)
                        {
                            MenuItem.IsEnabled = false;
                            MenuItem.Header = MenuItem.Header.ToString()?.Replace(" (disabled)", "") + " (disabled)";
                        }
                    }
                    // Moving all objects is disabled when the product's OverlapProduct extension
                    // reports overlaps.
                    if (MenuItem.Tag.ToString() == "MoveAllObjects")
                    {
                        if (PositionDetails.Product.ProductExtension<OverlapProduct>().HasOverlaps())
                        {
                            MenuItem.IsEnabled = false;
                            MenuItem.Header = MenuItem.Header.ToString()?.Replace(" (disabled)", "") + " (disabled)";
                        }
                    }
                    // Merge, and likewise DistributePositions below, is disabled by either
                    // overlaps or a squeezed product.
                    if (MenuItem.Tag.ToString() == "Merge")
                    {
                        if (PositionDetails.Product.ProductExtension<OverlapProduct>().HasOverlaps())
                        {
                            MenuItem.IsEnabled = false;
                            MenuItem.Header = MenuItem.Header.ToString()?.Replace(" (disabled)", "") + " (disabled)";
                        }
                        if (PositionDetails.Product.IsSqueezed())
                        {
                            MenuItem.IsEnabled = false;
                            MenuItem.Header = MenuItem.Header.ToString()?.Replace(" (disabled)", "") + " (disabled)";
                        }
                    }
                    if (MenuItem.Tag.ToString() == "DistributePositions")
                    {
                        if (PositionDetails.Product.ProductExtension<OverlapProduct>().HasOverlaps())
                        {
                            MenuItem.IsEnabled = false;
                            MenuItem.Header = MenuItem.Header.ToString()?.Replace(" (disabled)", "") + " (disabled)";
                        }
                        if (PositionDetails.Product.IsSqueezed())
                        {
                            MenuItem.IsEnabled = false;
                            MenuItem.Header = MenuItem.Header.ToString()?.Replace(" (disabled)", "") + " (disabled)";
                        }
                    }
                    // DisMerge, ManageSubstitutes, ManageImages and Calculate are disabled on
                    // every opening, whatever the selection.
                    if (MenuItem.Tag.ToString() == "DisMerge")
                    {
                        MenuItem.IsEnabled = false;
                        MenuItem.Header = MenuItem.Header.ToString()?.Replace(" (disabled)", "") + " (disabled)";
                    }
                    // Squeeze is disabled only by overlaps. A product that is already squeezed
                    // does not disable it.
                    if (MenuItem.Tag.ToString() == "Squeeze")
                    {
                        if (PositionDetails.Product.ProductExtension<OverlapProduct>().HasOverlaps())
                        {
                            MenuItem.IsEnabled = false;
                            MenuItem.Header = MenuItem.Header.ToString()?.Replace(" (disabled)", "") + " (disabled)";
                        }
                    }
                    if (MenuItem.Tag.ToString() == "ManageSubstitutes")
                    {
                        MenuItem.IsEnabled = false;
                        MenuItem.Header = MenuItem.Header.ToString()?.Replace(" (disabled)", "") + " (disabled)";
                    }
                    if (MenuItem.Tag.ToString() == "ManageImages")
                    {
                        MenuItem.IsEnabled = false;
                        MenuItem.Header = MenuItem.Header.ToString()?.Replace(" (disabled)", "") + " (disabled)";
                    }
                    if (MenuItem.Tag.ToString() == "Calculate")
                    {
                        MenuItem.IsEnabled = false;
                        MenuItem.Header = MenuItem.Header.ToString()?.Replace(" (disabled)", "") + " (disabled)";
                    }
                }
            }
            #endregion // Enable and Disable MenuItems
        }

        /// <summary>
        /// Forwards the click, with the clicked MenuItem as sender, to the main menu handler, which
        /// carries out the command.
        /// </summary>
        void MenuItem_PlanogramContextMenu_Click(object sender, RoutedEventArgs e)
        {
            MenuItem_MainMenu_Click(sender, e);
        }

        #endregion // Planogram ContextMenu
        #region // Displayed Object ContextMenu

        /// <summary>
        /// The direct cast requires this handler to be attached only to a ContextMenu. Every item
        /// is reset to enabled, unchecked and visible, and "Selected Position" headers are renamed
        /// to "Selected Objects".
        /// </summary>
        void ContextMenu_DisplayedObject_Opened(object sender, RoutedEventArgs e)
        {
            DevOnly(((ContextMenu)sender).Dump(), nameof(ContextMenu_DisplayedObject_Opened));
            foreach (MenuItem MenuItem in ((ContextMenu)sender).Items.OfType<MenuItem>())
            {
                MenuItem.IsEnabled = true;
                MenuItem.IsChecked = false;
                MenuItem.Visibility = Visibility.Visible;
                MenuItem.Header = MenuItem.Header.ToString()?.Replace("Selected Position", "Selected Objects");
                // An item whose header is exactly "Selected Objects" is hidden, mirroring the rule
                // in the planogram menu.
                if (MenuItem.Header.ToString() == "Selected Objects")
                {
                    MenuItem.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Forwards to the main menu handler, so displayed-object commands share its dispatch.
        /// </summary>
        void MenuItem_DisplayedObject_Click(object sender, RoutedEventArgs e)
        {
            MenuItem_MainMenu_Click(sender, e);
        }

        #endregion // Displayed Object ContextMenu

        #region // ContextMenu Product List

        /// <summary>
        /// Works only when the menu was opened on a TextBlock whose DataContext is a Product, and
        /// otherwise leaves the items untouched. Items with no Tag are never changed.
        /// </summary>
        void ContextMenu_ProductList_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu contextMenu)
            {
                return;
            }
            if (contextMenu.PlacementTarget is not TextBlock textBlock)
            {
                return;
            }
            if (textBlock.DataContext is not Product product)
            {
                return;
            }
            foreach (MenuItem menuItem in contextMenu.Items.OfType<MenuItem>())
            {
                if (menuItem.Tag == null)
                {
                    continue;
                }
                // This is the default for every tagged item: enabled unless the product is
                // ReadOnly. SelectAll below overrides it and is always enabled.
                menuItem.IsEnabled = !product.ReadOnly;
                if (menuItem.Tag.ToString() == "Include")
                {
                    // Include is shown only for a product that is not Visible. Exclude, AddTo and
                    // RemoveFrom are shown only when the product is Visible.
                    menuItem.Visibility = product.Visible == true ? Visibility.Collapsed : Visibility.Visible;
                    menuItem.IsEnabled = product.ReadOnly == false;
                }
                if (menuItem.Tag.ToString() == "Exclude")
                {
                    menuItem.Visibility = product.Visible == false ? Visibility.Collapsed : Visibility.Visible;
                    menuItem.IsEnabled = product.ReadOnly == false;
                }
                if (menuItem.Tag.ToString() == "AddTo")
                {
                    menuItem.Visibility = product.Visible == false ? Visibility.Collapsed : Visibility.Visible;
                    menuItem.IsEnabled = product.ReadOnly == false;
                }
                if (menuItem.Tag.ToString() == "RemoveFrom")
                {
                    menuItem.Visibility = product.Visible == false ? Visibility.Collapsed : Visibility.Visible;
                    menuItem.IsEnabled = product.ReadOnly == false;
                }
                if (menuItem.Tag.ToString() == "Delete")
                {
                    menuItem.Visibility = Visibility.Visible;
                    menuItem.IsEnabled = product.ReadOnly == false;
                }
                if (menuItem.Tag.ToString() == "Select")
                {
                    // Select appears only when another product in the same document chain is
                    // selected and this one is not. For example, with A selected and B not,
                    // right-clicking B shows Select and right-clicking A hides it. With nothing
                    // selected, the item is hidden everywhere.
                    menuItem.Visibility = product.HasSelection() == true ||
                        (product.ProductDocumentChain.Products.Any(X => X.HasSelection() == true) == false) ? Visibility.Collapsed : Visibility.Visible;
                    menuItem.IsEnabled = product.ReadOnly == false;
                }
                if (menuItem.Tag.ToString() == "Deselect")
                {
                    // Deselect is the mirror of Select. It shows only for a selected product, and
                    // only while at least one product in the chain has a selection.
                    menuItem.Visibility = product.HasSelection() == false ||
                        (product.ProductDocumentChain.Products.Any(X => X.HasSelection() == true) == false) ? Visibility.Collapsed : Visibility.Visible;
                    menuItem.IsEnabled = product.ReadOnly == false;
                }
                if (menuItem.Tag.ToString() == "SelectAll")
                {
                    menuItem.Visibility = Visibility.Visible;
                    menuItem.IsEnabled = true;
                }
                if (menuItem.Tag.ToString() == "DeselectAll")
                {
                    // DeselectAll is shown whenever any product in the chain has a selection,
                    // whichever product was right-clicked.
                    menuItem.Visibility = product.ProductDocumentChain.Products.Any(X => X.HasSelection() == true) == true ? Visibility.Visible : Visibility.Collapsed;
                    menuItem.IsEnabled = product.ReadOnly == false;
                }
            }
        }

        /// <summary>
        /// Forwards product-list commands to the main menu handler.
        /// </summary>
        void MenuItem_ContextMenu_ProductList_Click(object sender, RoutedEventArgs e)
        {
            MenuItem_MainMenu_Click(sender, e);
        }
        #endregion // ContextMenu Product List

        #region // ContextMenu Image
        /// <summary>
        /// Resets every item in the image menu to enabled, unchecked and visible, with no per-item
        /// rules. The direct cast requires the sender to be a ContextMenu.
        /// </summary>
        void ContextMenu_Image_Opened(object sender, RoutedEventArgs e)
        {
            DevOnly(((ContextMenu)sender).Dump(), nameof(ContextMenu_Image_Opened));
            foreach (MenuItem MenuItem in ((ContextMenu)sender).Items.OfType<MenuItem>())
            {
                MenuItem.IsEnabled = true;
                MenuItem.IsChecked = false;
                MenuItem.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Forwards image commands to the main menu handler.
        /// </summary>
        void MenuItem_Image_Click(object sender, RoutedEventArgs e)
        {
            MenuItem_MainMenu_Click(sender, e);
        }
        #endregion // ContextMenu Image

        #region // ContextMenu Sales

        /// <summary>
        /// Makes both total columns at least as wide as the four weekly columns together. For
        /// example, weekly widths of 60, 55, 58 and 62 give a MinWidth of 235. ActualWidth reflects
        /// the last layout pass, so columns that have not been rendered yet contribute 0.
        /// </summary>
        void MenuItem_PredictedSalesColumnWidth_Click(object sender, RoutedEventArgs e)
        {
            double Width = TextBlock_Predicted_Quantity_Week_1.ActualWidth +
                TextBlock_Predicted_Quantity_Week_2.ActualWidth +
                TextBlock_Predicted_Quantity_Week_3.ActualWidth +
                TextBlock_Predicted_Quantity_Week_4.ActualWidth;
            // Both totals get the same MinWidth, so they line up under the weekly block. The value
            // is reassigned on each click, so it can also shrink.
            TextBlock_Predicted_Product_Cases_Total.MinWidth = Width;
            TextBlock_Predicted_Product_Quantity_Total.MinWidth = Width;
        }

        #endregion // ContextMenu Sales

        #region // ContextMenu Sub-Range

        /// <summary>
        /// Hides the ToolTip_MCP element, then asks the view model of every workspace returned by
        /// SpannerPages() to clear its comparison plan, so no page keeps a comparison.
        /// </summary>
        private void MenuItem_ClearComparisonPlan_Click(object sender, RoutedEventArgs e)
        {
            ToolTip_MCP.Visibility = Visibility.Collapsed;
            foreach (PlanogramWorkspace Page in SpannerPages())
            {
                Page.PlanogramWorkspaceViewModel.ClearComparisonPlan();
            }
        }
        #endregion // ContextMenu Sub-Range
    }
}
