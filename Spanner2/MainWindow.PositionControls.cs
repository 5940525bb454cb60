/*
 * Drives the main window's editing panel for the object selected on the current planogram: an
 * image context menu for the surfaces of bays, fittings and point-of-sale objects, and
 * merchandising style, facing, orientation and side-cap controls for positions. Nearly every
 * action reads SpannerApp.SelectedDocument.SelectedPlanogram and acts on the first entry of its
 * SelectedObject list, so each handler first checks that the document, the planogram and a
 * selection exist. The image menu works in two steps: the Opened handler shows, hides and rebuilds
 * items for the surface under the mouse, then the Click handler dispatches on the chosen item's
 * Tag. Every event handler catches its own exceptions and passes them to SpannerApp.ProcessError
 * instead of letting them reach WPF.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Linq;
using System.Windows.Input;
using Shapes = System.Windows.Shapes;

namespace Spanner2
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs each time the image context menu opens and sets up its items for the surface
        /// rectangle it was opened over. Item Tags choose the rule: Paste follows the clipboard,
        /// Delete/Copy/Edit/Save follow whether that surface already has an image, and the two
        /// image submenus are rebuilt from the document's resources and the preset list. Because it
        /// runs on every opening, the menu always reflects the current clipboard, selection and
        /// resource list.
        /// </summary>
        private void ContextMenu_Image_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ContextMenu)
                {
                    ContextMenu contextMenu = sender as ContextMenu;
                    // Only menus placed over a Rectangle are adjusted; that rectangle's string Tag
                    // names the surface, such as "Base Left".
                    if (contextMenu.PlacementTarget is Shapes.Rectangle)
                    {
                        Shapes.Rectangle targetRectangle = contextMenu.PlacementTarget as Shapes.Rectangle;
                        // Items that are not MenuItems, or that have no string Tag, keep whatever
                        // visibility they already had.
                        foreach (object item in contextMenu.Items)
                        {
                            if (item is MenuItem)
                            {
                                MenuItem menuItem = item as MenuItem;
                                if (menuItem.Tag is string)
                                {
                                    switch ((string)menuItem.Tag)
                                    {
                                        case "Paste":
                                            // Paste is offered only while the clipboard holds an
                                            // image at the moment the menu opens.
                                            if (Clipboard.ContainsImage())
                                            {
                                                menuItem.Visibility = Visibility.Visible;
                                            }
                                            else
                                            {
                                                menuItem.Visibility = Visibility.Collapsed;
                                            }
                                            break;
                                        case "Delete":
                                        case "Copy":
                                        case "Edit":
                                        case "Save":
                                            // If there is no document, planogram or selection, or
                                            // the rectangle has no string Tag, these items keep
                                            // their visibility from the previous opening.
                                            if (targetRectangle.Tag is string &&
                                                SpannerApp.SelectedDocument != null &&
                                                SpannerApp.SelectedDocument.SelectedPlanogram != null &&
                                                SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject.Count > 0)
                                            {
                                                PhysicalObj selectedPhysObj = SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0];
                                                // Each object kind maps surface names to keys of its
                                                // Images dictionary; for example "Base Left" gives 5
                                                // and "Bay Back" gives 0. A name not in the switch
                                                // leaves -1, and the item is then shown only if
                                                // Images has a key of -1.
                                                if (selectedPhysObj.typeIndex == PhysicalObj.TypeIndexBay)
                                                {
                                                    BayObj selectedBayObj = selectedPhysObj as BayObj;
                                                    int imageIndex = -1;
                                                    switch ((string)targetRectangle.Tag)
                                                    {
                                                        case "Base Left": imageIndex = 5; break;
                                                        case "Base Right": imageIndex = 2; break;
                                                        case "Base Top": imageIndex = 3; break;
                                                        case "Base Bottom": imageIndex = 4; break;
                                                        case "Base Front": imageIndex = 1; break;
                                                        case "Bay Back": imageIndex = 0; break;
                                                    }
                                                    if (selectedBayObj.Images.ContainsKey(imageIndex))
                                                    {
                                                        menuItem.Visibility = Visibility.Visible;
                                                    }
                                                    else
                                                    {
                                                        menuItem.Visibility = Visibility.Collapsed;
                                                    }
                                                }
                                                else if (selectedPhysObj.typeIndex == PhysicalObj.TypeIndexFitting)
                                                {
                                                    // Fittings use the same keys 1 to 5 for the sides
                                                    // and front, with "Shelf Riser" taking key 0.
                                                    FittingObj selectedFittingObj = selectedPhysObj as FittingObj;
                                                    int imageIndex = -1;
                                                    switch ((string)targetRectangle.Tag)
                                                    {
                                                        case "Fitting Left": imageIndex = 5; break;
                                                        case "Fitting Right": imageIndex = 2; break;
                                                        case "Fitting Top": imageIndex = 3; break;
                                                        case "Fitting Bottom": imageIndex = 4; break;
                                                        case "Fitting Front": imageIndex = 1; break;
                                                        case "Shelf Riser": imageIndex = 0; break;
                                                    }
                                                    if (selectedFittingObj.Images.ContainsKey(imageIndex))
                                                    {
                                                        menuItem.Visibility = Visibility.Visible;
                                                    }
                                                    else
                                                    {
                                                        menuItem.Visibility = Visibility.Collapsed;
                                                    }
                                                }
                                                else if (selectedPhysObj.typeIndex == 4)
                                                {
                                                    PointOfSaleObj selectedPointOfSaleObj = selectedPhysObj as PointOfSaleObj;
                                                    int imageIndex = -1;
                                                    switch ((string)targetRectangle.Tag)
                                                    {
                                                        case "Point_of_Sale Left": imageIndex = 5; break;
                                                        case "Point_of_Sale Right": imageIndex = 2; break;
                                                        case "Point_of_Sale Top": imageIndex = 3; break;
                                                        case "Point_of_Sale Bottom": imageIndex = 4; break;
                                                        case "Point_of_Sale Front": imageIndex = 1; break;
                                                        case "Point_of_Sale Back": imageIndex = 6; break;
                                                    }
                                                    if (selectedPointOfSaleObj.Images.ContainsKey(imageIndex))
                                                    {
                                                        menuItem.Visibility = Visibility.Visible;
                                                    }
                                                    else
                                                    {
                                                        menuItem.Visibility = Visibility.Collapsed;
                                                    }
                                                }
                                            }
                                            break;
                                        case "ImageResources":
                                            // The resources submenu is hidden when no document is
                                            // open or the document has no image resources;
                                            // otherwise it is rebuilt.
                                            if (SpannerApp.SelectedDocument == null ||
                                                SpannerApp.SelectedDocument.ImageResources.Count == 0)
                                            {
                                                menuItem.Visibility = Visibility.Collapsed;
                                            }
                                            else
                                            {
                                                menuItem.Visibility = Visibility.Visible;
                                                // The old thumbnails are cleared first, since this
                                                // runs on every opening and would otherwise add
                                                // duplicates.
                                                menuItem.Items.Clear();
                                                int iCounter = 1;
                                                foreach (BitmapSource imageSource in SpannerApp.SelectedDocument.ImageResources)
                                                {
                                                    MenuItem thumbNailMenuItem = new MenuItem();
                                                    // The Tag holds the zero-based position in
                                                    // ImageResources, which MenuItem_Image_Click uses as
                                                    // an index, while the visible label is one-based.
                                                    // For example, the third resource gets Tag 2 and the
                                                    // label "3".
                                                    thumbNailMenuItem.Tag = iCounter - 1;

                                                    // Thumbnails are limited to 32 units high and 200
                                                    // wide, and high-quality scaling keeps large bitmaps
                                                    // readable at that size.
                                                    Image image = new Image
                                                    {
                                                        Source = imageSource,
                                                        MaxHeight = 32,
                                                        MaxWidth = 200
                                                    };
                                                    RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                                                    thumbNailMenuItem.Header = image;

                                                    TextBlock resourceNumber = new TextBlock
                                                    {
                                                        Text = iCounter.ToString(),
                                                        Margin = new Thickness(2, 0, 0, 0),
                                                        Width = 20,
                                                        HorizontalAlignment = HorizontalAlignment.Right,
                                                        TextAlignment = TextAlignment.Center
                                                    };

                                                    // The number badge is highlighted in green when the
                                                    // image stored for this surface on the selected
                                                    // object equals this resource, marking the one
                                                    // currently in use.
                                                    if (targetRectangle.Tag is string && AnObjectIsSelected)
                                                    {
                                                        // ImagesDictionaryIndex turns the rectangle's
                                                        // surface name into the key used by
                                                        // ImagesDictionary.
                                                        int imageIndex = SelectedObject.ImagesDictionaryIndex((string)targetRectangle.Tag);
                                                        if (SelectedObject.ImagesDictionary().ContainsKey(imageIndex) &&
                                                            SelectedObject.ImagesDictionary()[imageIndex] == imageSource)
                                                        {
                                                            resourceNumber.FontWeight = FontWeights.Bold;
                                                            resourceNumber.Foreground = Brushes.MintCream;
                                                            resourceNumber.Background = Brushes.Green;
                                                        }
                                                    }

                                                    // The font shrinks as the number gets wider so it
                                                    // fits the 20-unit badge: 1 to 9 use the default
                                                    // size, 10 to 99 use size 10, and 100 or more use
                                                    // size 8.
                                                    if (iCounter >= 100)
                                                    {
                                                        resourceNumber.FontSize = 8;
                                                    }
                                                    else if (iCounter >= 10)
                                                    {
                                                        resourceNumber.FontSize = 10;
                                                    }

                                                    thumbNailMenuItem.Icon = resourceNumber;

                                                    iCounter++;
                                                    menuItem.Items.Add(thumbNailMenuItem);
                                                }
                                            }
                                            break;
                                        case "Preset Images":
                                            // The preset submenu needs an open document even
                                            // though the preset list belongs to the app, because a
                                            // pick is applied to an object in that document.
                                            if (SpannerApp.SelectedDocument == null ||
                                                SpannerApp.PresetImages.Count == 0)
                                            {
                                                menuItem.Visibility = Visibility.Collapsed;
                                            }
                                            else
                                            {
                                                menuItem.Visibility = Visibility.Visible;
                                                menuItem.Items.Clear();
                                                int iCounter = 1;

                                                // Each preset is a tuple whose Item2 is the bitmap
                                                // shown; these thumbnails have no number badge.
                                                foreach (Tuple<string, BitmapSource> imageSource in SpannerApp.PresetImages)
                                                {
                                                    MenuItem thumbNailMenuItem = new MenuItem();
                                                    // Zero-based index into SpannerApp.PresetImages,
                                                    // read back when the thumbnail is clicked.
                                                    thumbNailMenuItem.Tag = iCounter - 1;

                                                    Image image = new Image
                                                    {
                                                        Source = imageSource.Item2,
                                                        MaxHeight = 32,
                                                        MaxWidth = 200
                                                    };
                                                    RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                                                    thumbNailMenuItem.Header = image;

                                                    iCounter++;
                                                    menuItem.Items.Add(thumbNailMenuItem);
                                                }
                                            }
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// Carries out the image action chosen from the surface context menu on the first selected
        /// object, passing the rectangle's surface name to that object's image method. The menu
        /// item's Tag names the action and matches the tags used by ContextMenu_Image_Opened.
        /// </summary>
        private void MenuItem_Image_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem &&
                    SpannerApp.SelectedDocument != null &&
                    SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    MenuItem menuItem = sender as MenuItem;

                    // Requiring a ContextMenu parent limits this to top-level items. Click
                    // bubbles, so a click on a thumbnail inside a submenu still arrives here with
                    // the submenu's item as sender, while the thumbnail itself is in
                    // e.OriginalSource.
                    if (menuItem.Parent is ContextMenu && menuItem.Tag is string &&
                        SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject.Count > 0)
                    {
                        ContextMenu contextMenu = menuItem.Parent as ContextMenu;

                        string strAction = (string)menuItem.Tag;

                        if (contextMenu.PlacementTarget is Shapes.Rectangle)
                        {
                            // The surface name is read from the rectangle's Tag; if that Tag is
                            // null, null is passed to the object's methods.
                            string? strSurface = (string?)((Shapes.Rectangle)contextMenu.PlacementTarget).Tag;

                            // Each simple action calls the method of the same name on the first
                            // selected object; an unknown Tag does nothing.
                            switch (strAction)
                            {
                                case "Open":
                                    SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0].OpenImageFromFile(strSurface);
                                    break;
                                case "Paste":
                                    SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0].PasteBitmapSource(strSurface);
                                    break;
                                case "Delete":
                                    SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0].DeleteImage(strSurface);
                                    break;
                                case "Copy":
                                    SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0].CopyImage(strSurface);
                                    break;
                                case "Save":
                                    SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0].SaveImage(strSurface);
                                    break;
                                case "Edit":
                                    SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0].EditImage(strSurface);
                                    break;
                                case "ImageResources":
                                    // The thumbnail that was clicked comes from OriginalSource; a
                                    // click on the submenu header has no int Tag and is ignored.
                                    if (e.OriginalSource is MenuItem thumbnailItem && thumbnailItem.Tag is int)
                                    {
                                        int imageTag = (int)thumbnailItem.Tag;
                                        // The index is checked against the current list, so a
                                        // thumbnail built when the menu opened cannot index past
                                        // the end if the list has since shrunk.
                                        if (imageTag > -1 && imageTag < SpannerApp.SelectedDocument.ImageResources.Count)
                                        {
                                            SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0].AddImage(SpannerApp.SelectedDocument.ImageResources[imageTag], strSurface);
                                        }
                                    }
                                    break;
                                case "Preset Images":
                                    if (e.OriginalSource is MenuItem preset && preset.Tag is int)
                                    {
                                        int imageTag = (int)preset.Tag;
                                        // Same bounds check against PresetImages, whose tuples
                                        // supply the bitmap through Item2.
                                        if (imageTag > -1 && imageTag < SpannerApp.PresetImages.Count)
                                        {
                                            SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0].AddImage(SpannerApp.PresetImages[imageTag].Item2, strSurface);
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// Before the merchandising style list drops down, each style item is shown only if the
        /// bound position's product has dimensions of that kind. For example, the "Tray" item is
        /// collapsed for a product without tray dimensions. Checking on every opening keeps the
        /// list in step with the current product.
        /// </summary>
        private void ComboBox_MerchandisingStyle_DropDownOpened(object sender, EventArgs e)
        {
            try
            {
                if (sender is ComboBox)
                {
                    ComboBox comboBox = sender as ComboBox;
                    // The position is taken from the SelectedValue binding's data item, not from
                    // the planogram selection, so the list matches the object this combo box is
                    // bound to.
                    BindingExpression bindingExpression = comboBox.GetBindingExpression(ComboBox.SelectedValueProperty);

                    if (bindingExpression.DataItem is PositionObj)
                    {
                        PositionObj selectedPositionObj = bindingExpression.DataItem as PositionObj;

                        foreach (object item in comboBox.Items)
                        {
                            if (item is ComboBoxItem)
                            {
                                ComboBoxItem comboBoxItem = item as ComboBoxItem;
                                if (comboBoxItem.Tag is string)
                                {
                                    // Items with any other Tag keep their current visibility.
                                    switch ((string)comboBoxItem.Tag)
                                    {
                                        case "Unit":
                                            if (selectedPositionObj.Product.HasUnitDimensions)
                                            {
                                                comboBoxItem.Visibility = Visibility.Visible;
                                            }
                                            else
                                            {
                                                comboBoxItem.Visibility = Visibility.Collapsed;
                                            }
                                            break;
                                        case "Tray":
                                            if (selectedPositionObj.Product.HasTrayDimensions)
                                            {
                                                comboBoxItem.Visibility = Visibility.Visible;
                                            }
                                            else
                                            {
                                                comboBoxItem.Visibility = Visibility.Collapsed;
                                            }
                                            break;
                                        case "Case":
                                            if (selectedPositionObj.Product.HasCaseDimensions)
                                            {
                                                comboBoxItem.Visibility = Visibility.Visible;
                                            }
                                            else
                                            {
                                                comboBoxItem.Visibility = Visibility.Collapsed;
                                            }
                                            break;
                                        case "Other":
                                            if (selectedPositionObj.Product.HasOtherDimensions)
                                            {
                                                comboBoxItem.Visibility = Visibility.Visible;
                                            }
                                            else
                                            {
                                                comboBoxItem.Visibility = Visibility.Collapsed;
                                            }
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// Makes the merchandising style combo box whose Tag equals merchStyle reread its
        /// SelectedValue from the bound source, so the panel shows a value that was changed in the
        /// model. It finds the combo box by walking the visual tree of the item generated for the
        /// first selected object.
        /// </summary>
        public void UpdateMerchandisingStyleComboBox(string merchStyle)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null)
                {
                    if(SpannerApp.SelectedDocument.SelectedPlanogram != null && SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject.Count > 0)
                    {
                        // Returns null if no container has been generated for the selected object
                        // yet; the type test below then skips the update.
                        DependencyObject itemsControlSelectedObjectContentPresenter = ItemsControl_SelectedObject.ItemContainerGenerator.ContainerFromItem(SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0]);
                        
                        // The search expects this layout: the container's first visual child is a
                        // Grid, and the combo box sits inside the first Grid among that Grid's
                        // children. If the template differs, nothing is updated.
                        if (itemsControlSelectedObjectContentPresenter is ContentPresenter && VisualTreeHelper.GetChildrenCount(itemsControlSelectedObjectContentPresenter) > 0)
                        {
                            DependencyObject itemsControlSelectedObjectGrid = VisualTreeHelper.GetChild(itemsControlSelectedObjectContentPresenter, 0);
                            if (itemsControlSelectedObjectGrid is Grid)
                            {
                                Grid itemsControlSelectedObjectStackPanel = (Grid)itemsControlSelectedObjectGrid;
                                if (itemsControlSelectedObjectStackPanel.Children.OfType<Grid>().Count() > 0)
                                {
                                    ComboBox comboBoxMerchandisingStyle = itemsControlSelectedObjectStackPanel.Children.OfType<Grid>().First().Children.OfType<ComboBox>().FirstOrDefault(fn => fn.Tag is string && (string)fn.Tag == merchStyle);
                                    if (comboBoxMerchandisingStyle != null)
                                    {
                                        // UpdateTarget copies the source property into the combo
                                        // box without writing anything back to the model.
                                        comboBoxMerchandisingStyle.GetBindingExpression(ComboBox.SelectedValueProperty).UpdateTarget();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// Commits a typed facing count when the text box loses focus; Enter in
        /// TextBox_ChangeFacings_KeyDown does the same through the shared method.
        /// </summary>
        private void TextBox_ChangeFacings_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox)
                {
                    TextBox_ChangeFacings((TextBox)sender);
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// Applies the number typed in a facings text box to a position. The binding's resolved
        /// source property name chooses which count changes, so one method serves all five facing
        /// boxes. Text that is not a whole number above zero is rejected, and the box is reset to
        /// the value in the model.
        /// </summary>
        private void TextBox_ChangeFacings(TextBox textBox)
        {
            try
            {
                BindingExpression bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);

                PositionObj selectedPositionObj = null;
                // The binding's data item is used first. If it is not a PositionObj, the
                // planogram's previously selected object is used instead, provided it is a
                // position.
                if (bindingExpression.DataItem is PositionObj)
                {
                    selectedPositionObj = bindingExpression.DataItem as PositionObj;
                }
                else if (PreviousSelectedObject() != null && PreviousSelectedObject() is PositionObj)
                {
                    selectedPositionObj = (PositionObj)PreviousSelectedObject();
                }

                if (selectedPositionObj != null)
                {
                    bool bParseSuccess;
                    int iValue;
                    bParseSuccess = Int32.TryParse(textBox.Text, out iValue);
                    // Only positive integers are accepted; for example "3" sets three facings,
                    // while "0", "-2" or "abc" reset the text.
                    if (bParseSuccess && iValue > 0)
                    {
                        // Linear, vertical and rear counts go through the Set methods with true as
                        // the second argument; the two side-cap counts go through their AddUndo
                        // methods. Any other bound property changes nothing.
                        switch (bindingExpression.ResolvedSourcePropertyName)
                        {
                            case "LinearFacings":
                                selectedPositionObj.SetFacings(iValue, true);
                                break;
                            case "VerticalFacings":
                                selectedPositionObj.SetVFacings(iValue, true);
                                break;
                            case "RearFacings":
                                selectedPositionObj.SetRFacings(iValue, true);
                                break;
                            case "SideCapLinearFacings":
                                selectedPositionObj.ChangeSideCapLinearFacingsAddUndo(iValue);
                                break;
                            case "SideCapRearFacings":
                                selectedPositionObj.ChangeSideCapRearFacingsAddUndo(iValue);
                                break;
                        }
                    }
                    else
                    {
                        // UpdateTarget writes the model's current value back into the text box,
                        // discarding the rejected text.
                        bindingExpression.UpdateTarget();
                    }
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// Pressing Enter commits the text immediately, without waiting for the box to lose focus.
        /// </summary>
        private void TextBox_ChangeFacings_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter && sender is TextBox)
                {
                    TextBox_ChangeFacings((TextBox)sender);
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// Steps one facing count of the selected position up or down by one, chosen by the
        /// button's Tag. Only a PositionObj that is first in the selection is changed, and an
        /// unknown Tag does nothing.
        /// </summary>
        private void Button_ChangeFacing_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.Button &&
                    SpannerApp.SelectedDocument != null &&
                    SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    System.Windows.Controls.Button button = sender as System.Windows.Controls.Button;
                    if (button.Tag is string && SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject.Count > 0)
                    {
                        if (SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0] is PositionObj)
                        {
                            PositionObj selectedPositionObj = SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0] as PositionObj;
                            // No bound is checked here; for example, with LinearFacings at 1 the
                            // "-1" button passes 0 to SetFacings.
                            switch ((string)button.Tag)
                            {
                                case "-1":
                                    selectedPositionObj.SetFacings(selectedPositionObj.LinearFacings - 1, true);
                                    break;
                                case "+1":
                                    selectedPositionObj.SetFacings(selectedPositionObj.LinearFacings + 1, true);
                                    break;
                                case "-V":
                                    selectedPositionObj.SetVFacings(selectedPositionObj.VerticalFacings - 1, true);
                                    break;
                                case "+V":
                                    selectedPositionObj.SetVFacings(selectedPositionObj.VerticalFacings + 1, true);
                                    break;
                                case "-R":
                                    selectedPositionObj.SetRFacings(selectedPositionObj.RearFacings - 1, true);
                                    break;
                                case "+R":
                                    selectedPositionObj.SetRFacings(selectedPositionObj.RearFacings + 1, true);
                                    break;
                                case "+SCL":
                                    selectedPositionObj.ChangeSideCapLinearFacingsAddUndo(selectedPositionObj.SideCapLinearFacings + 1);
                                    break;
                                case "-SCL":
                                    selectedPositionObj.ChangeSideCapLinearFacingsAddUndo(selectedPositionObj.SideCapLinearFacings - 1);
                                    break;
                                case "+SCR":
                                    selectedPositionObj.ChangeSideCapRearFacingsAddUndo(selectedPositionObj.SideCapRearFacings + 1);
                                    break;
                                case "-SCR":
                                    selectedPositionObj.ChangeSideCapRearFacingsAddUndo(selectedPositionObj.SideCapRearFacings - 1);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// One handler serves both MouseEnter and MouseLeave on a 3D rotation handle and tells them
        /// apart by the routed event's name. On enter, the diffuse brush of each geometry in the
        /// handle's model group becomes blue; on leave it returns to slate gray.
        /// </summary>
        private void ModelUIElement3D_Rotate_MouseEnterOrLeave(object sender, MouseEventArgs e)
        {
            try
            {
                if (sender is ModelUIElement3D)
                {
                    ModelUIElement3D modelElement = sender as ModelUIElement3D;
                    if (modelElement.Model is Model3DGroup)
                    {
                        Model3DGroup modelGroup = modelElement.Model as Model3DGroup;
                        // Only GeometryModel3D children with a DiffuseMaterial are recoloured;
                        // other children and materials are left as they are.
                        foreach (GeometryModel3D geometryModel in modelGroup.Children.OfType<GeometryModel3D>())
                        {
                            if (geometryModel.Material is DiffuseMaterial)
                            {
                                (geometryModel.Material as DiffuseMaterial).Brush = (e.RoutedEvent.Name == "MouseEnter") ? Brushes.Blue : Brushes.SlateGray;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// Passes a named orientation change to the first selected object when it is a PositionObj;
        /// the six rotation handles below call it with fixed codes.
        /// </summary>
        private void SelectedPositionRotate(string orientationChange)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null &&
                    SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject.Count > 0)
                {
                    if (SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0] is PositionObj)
                    {
                        PositionObj selectedPositionObj = SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0] as PositionObj;
                        selectedPositionObj.ChangeOrientation(orientationChange);
                    }
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// Clicking this handle rotates the selected position with the "Z+" code.
        /// </summary>
        private void ModelUIElement3D_Rotate_ZClockwise_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is ModelUIElement3D)
                {
                    SelectedPositionRotate("Z+");
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// Clicking this handle passes "YLeftToRight" to the selected position.
        /// </summary>
        private void ModelUIElement3D_Rotate_YLeftToRight_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is ModelUIElement3D)
                {
                    SelectedPositionRotate("YLeftToRight");
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// Clicking this handle passes "YRightToLeft" to the selected position.
        /// </summary>
        private void ModelUIElement3D_Rotate_YRightToLeft_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is ModelUIElement3D)
                {
                    SelectedPositionRotate("YRightToLeft");
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// Clicking this handle rotates the selected position with the "Z-" code.
        /// </summary>
        private void ModelUIElement3D_Rotate_ZAntiClockwise_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is ModelUIElement3D)
                {
                    SelectedPositionRotate("Z-");
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// Clicking this handle passes "XBottomToTop" to the selected position.
        /// </summary>
        private void ModelUIElement3D_Rotate_XBottomToTop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is ModelUIElement3D)
                {
                    SelectedPositionRotate("XBottomToTop");
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// Clicking this handle passes "XTopToBottom" to the selected position.
        /// </summary>
        private void ModelUIElement3D_Rotate_XTopToBottom_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is ModelUIElement3D)
                {
                    SelectedPositionRotate("XTopToBottom");
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// Turns a pick in the top-face orientation combo box into an orientation value through a
        /// fixed lookup table and applies it to the selected position. Nothing happens when the
        /// table gives the orientation the position already has.
        /// </summary>
        private void ComboBox_TopFaceOrientation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox comboBoxSender = sender as ComboBox;
                if (comboBoxSender != null)
                {
                    // A change must both remove and add an item, so a selection that replaces
                    // nothing, such as the first value set on the control, does not alter the
                    // model.
                    if (e.RemovedItems.Count > 0 && e.AddedItems.Count > 0)
                    {
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null && SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject.Count > 0)
                        {
                            PositionObj selectedPositionObj = SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0] as PositionObj;
                            if (selectedPositionObj != null)
                            {
                                ComboBoxItem comboBoxItem = e.AddedItems[0] as ComboBoxItem;
                                if (comboBoxItem != null)
                                {
                                    // The item's position in the combo box indexes the table; for
                                    // example, index 4 gives 16 and index 5 gives 9.
                                    int iSelectedIndex = comboBoxSender.Items.IndexOf(comboBoxItem);
                                    List<int> OrientationChoice = [0, 1, 2, 3, 16, 9, 14, 23, 19, 25, 15, 7, 4, 8, 24, 20, 26, 10, 6, 22, 17, 5, 13, 27, 18, 21, 12, 11];

                                    // Only indices 4 to 27 are applied, so the first four entries
                                    // of the table are never used from here.
                                    if (iSelectedIndex >= 4 && iSelectedIndex <= 27)
                                    {
                                        int newOrientation = OrientationChoice[iSelectedIndex];
                                        if (newOrientation != selectedPositionObj.Orientation)
                                        {
                                            selectedPositionObj.ChangeOrientation(newOrientation, "Orientation");
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// Applies a pick in an orientation combo box to the selected position. The item's index is
        /// passed directly with the combo box's Tag, which tells ChangeOrientation which setting
        /// the box controls; without a string Tag nothing happens.
        /// </summary>
        private void ComboBox_Orientation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // As with the top-face box, both removed and added items are required, so a first
                // selection that replaces nothing is ignored.
                if (sender is ComboBox &&
                    e.RemovedItems.Count > 0 && e.AddedItems.Count > 0 &&
                    SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null &&
                    SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject.Count > 0)
                {
                    if (SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0] is PositionObj)
                    {
                        PositionObj selectedPositionObj = SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0] as PositionObj;
                        object item = e.AddedItems[0];
                        if (item is ComboBoxItem)
                        {
                            ComboBoxItem comboBoxItem = item as ComboBoxItem;
                            ComboBox comboBoxSender = sender as ComboBox;
                            int selectedIndex = comboBoxSender.Items.IndexOf(comboBoxItem);
                            if (comboBoxSender.Tag is string)
                            {
                                selectedPositionObj.ChangeOrientation(selectedIndex, (string)comboBoxSender.Tag);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        /// <summary>
        /// Type index of the first selected object, or -1 when nothing is selected, so callers can
        /// compare it without a null check.
        /// </summary>
        private int SelectedObjectType
        {
            get 
            {
                if (AnObjectIsSelected) return SelectedObject.typeIndex;
                return -1;
            }            
        }
        /// <summary>
        /// True only when a document and planogram exist and the planogram's SelectedObject list is
        /// not empty; SelectedObject and SelectedObjectType depend on it.
        /// </summary>
        private bool AnObjectIsSelected
        {
            get
            {
                return SelectedPlanogramNotNull && SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject.Count > 0;
            }
        }
        /// <summary>
        /// Returns null when no document or planogram is selected.
        /// </summary>
        private PlanogramObj? SelectedPlanogram
        {
            get
            {
                if (SelectedPlanogramNotNull) return SpannerApp.SelectedDocument.SelectedPlanogram;
                return null;
            }
        }
        private bool SelectedPlanogramNotNull
        {
            get
            {
                return SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null;
            }
        }
        /// <summary>
        /// First entry of the planogram's SelectedObject list, or null when there is no selection.
        /// </summary>
        private PhysicalObj? SelectedObject
        {
            get
            {
                if (AnObjectIsSelected) return SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0];
                return null;
            }
        }
        /// <summary>
        /// The planogram's previousSelectedObject, or null when no planogram is selected;
        /// TextBox_ChangeFacings falls back on it.
        /// </summary>
        private PhysicalObj? PreviousSelectedObject()
        {
            if (SelectedPlanogramNotNull) return SelectedPlanogram!.previousSelectedObject;
            
            return null;
        }
        /// <summary>
        /// Reads the planogram's SelectedObjects list rather than SelectedObject, and returns its
        /// entry only when exactly one object is in it.
        /// </summary>
        private PhysicalObj? SingleSelectedObject()
        {
            if (SelectedPlanogramNotNull && SelectedPlanogram!.SelectedObjects.Count == 1) return SelectedPlanogram.SelectedObjects[0];
            return null;
        }
        /// <summary>
        /// For a selected object of type index 3, cast to PositionObj, sets orientation 4 through
        /// the same "Orientation" path the orientation combo boxes use. Other selections are
        /// ignored.
        /// </summary>
        private void JellyButton_ResetToFront_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JellyButton jellyButton = sender as JellyButton;
                if(jellyButton != null)
                {
                    if(SelectedObjectType == 3)
                    {
                        ((PositionObj)SelectedObject!).ChangeOrientation(4, "Orientation");
                    }
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
        private void ComboBox_SideCapPlacement_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // A change that removes no item, such as the first one set on the control, is
                // ignored, and the selected object must be of type index 3, which is handled as a
                // PositionObj.
                if(sender is ComboBox && SelectedObjectType == 3 && e.RemovedItems.Count > 0)
                {
                    ComboBox comboBox = sender as ComboBox;

                    // Index 1 stands for the right side. ChangeSideCaptoRightAddUndo takes no
                    // value, so this comparison keeps it from running when the model already
                    // matches the combo box. For example, with SideCapToRight false, picking index
                    // 1 calls it, while picking index 0 does not.
                    if (((PositionObj)SelectedObject!).SideCapToRight != (comboBox.SelectedIndex == 1))
                    {
                        ((PositionObj)SelectedObject!).ChangeSideCaptoRightAddUndo();
                    }
                }
            }
            catch (Exception exception)
            {
                SpannerApp.ProcessError(exception);
            }
        }
    }
}
