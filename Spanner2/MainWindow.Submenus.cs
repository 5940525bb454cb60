/*
 * Builds, fills and shows or hides the main window's menus, and starts drag-and-drop from the
 * planogram navigator and the product filter list. MenuItem_SubmenuOpened reads the string Tag of
 * the menu being opened and then does one of four things: it refreshes the recent-files view,
 * rebuilds the product-library and sales-data submenus from the application's collections, sets
 * the visibility of Tools items, or sets the visibility of Automation items. DynamicSubMenu
 * supplies the standard product-library command items. Each PreviewMouseDown handler records the
 * shared dragStartPoint field and sets dragable to arm a drag. The matching MouseMove handler
 * reads both fields and passes a DataObject keyed by "Action" to DragDrop.DoDragDrop.
 * MenuItem_SubmenuOpened clears dragable every time it runs. The remaining handlers select a
 * document, open the filter popups or clear the product filter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using Drawing = System.Drawing;


namespace Spanner2
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Acts only for a JellyButton sender while SelectedObjectType is 3, and opens the selected
        /// position's product in the selected document's product editor. If SelectedObject is not a
        /// PositionObj, the 'as' cast yields null, and the resulting exception goes to
        /// SpannerApp.ProcessError like any other failure here.
        /// </summary>
        private void JellyButton_SelectedPosition_EditProduct_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is JellyButton && SelectedObjectType == 3)
                {
                    PositionObj JBSelectedPosition = SelectedObject as PositionObj;
                    SpannerApp.SelectedDocument.EditProduct(JBSelectedPosition.Product);
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }
        /// <summary>
        /// Returns a new MenuItem whose Tag is the given command string. Each known tag also gets a
        /// localized header, a vector icon and the shared MenuItem_MainMenu_Click handler. An
        /// unknown tag falls to default and comes back with only its Tag set, so it has no header,
        /// no icon and no click handler. A fresh item is created on every call, so the same command
        /// can be added under several parent menus at once.
        /// </summary>
        MenuItem DynamicSubMenu(string tag)
        {
            MenuItem MyMenuItem = new MenuItem { Tag = tag };
            switch (tag)
            {
                // The folder icon is two filled Paths stacked in one Grid and both aligned
                // top-left: the darker Goldenrod shape is the back of the folder and the Gold
                // shape drawn after it overlaps it as the front flap.
                case "OpenProductLibrary":
                    MyMenuItem.Header = SpannerLanguage.Open;
                    Grid MyFolderIconGrid = new Grid();
                    MyFolderIconGrid.Children.Add(
                        new System.Windows.Shapes.Path
                        {
                            HorizontalAlignment = HorizontalAlignment.Left,
                            VerticalAlignment = VerticalAlignment.Top,
                            Fill = Brushes.Goldenrod,
                            Data = Geometry.Parse("M0,1 L1,0 L5,0 L7,2 L12,2 L13,3 L13,11 L12,12 L0,12"),
                        }
                    );
                    MyFolderIconGrid.Children.Add(
                        new System.Windows.Shapes.Path
                        {
                            HorizontalAlignment = HorizontalAlignment.Left,
                            VerticalAlignment = VerticalAlignment.Top,
                            Fill = Brushes.Gold,
                            Data = Geometry.Parse("M0,12 L2,6 L3,5 L15,5 L16,6 L13,12 L12,13 L1,13"),
                        }
                    );
                    MyMenuItem.Icon = MyFolderIconGrid;
                    MyMenuItem.Click += MenuItem_MainMenu_Click;
                    break;
                case "ProductLibraryGetAll":
                    // Headers are built by joining localized words with single spaces; for example
                    // Get, All and Products give "Get All Products" in English.
                    MyMenuItem.Header = SpannerLanguage.Get + " " + SpannerLanguage.All + " " + SpannerLanguage.Products;
                    MyMenuItem.Icon = new System.Windows.Shapes.Path
                    {
                        Margin = new Thickness(2, 0, 0, 0),
                        Fill = Brushes.Green,
                        Data = Geometry.Parse("M0,8 L6,2 L6,5 L12,5 L12,11 L6,11 L6,14"),
                    };
                    MyMenuItem.Click += MenuItem_MainMenu_Click;
                    break;
                case "ProductLibraryUpdate":
                    // The final word " Spanner" is a literal and stays the same in every language,
                    // unlike the localized words before it.
                    MyMenuItem.Header = SpannerLanguage.Update + " " + SpannerLanguage.Existing + " " + SpannerLanguage.Products + " " + SpannerLanguage._in + " Spanner";
                    MyMenuItem.Icon = new System.Windows.Shapes.Path
                    {
                        Margin = new Thickness(1, 0, -2, 0),
                        Stroke = Brushes.Green,
                        StrokeThickness = 2,
                        Data = Geometry.Parse("M9,0 L11,0.5 L12.5,1 L13.5,2 L15,4 L15.5,6 L15,9 L14,11 L13,12 L11,13 L9,13.5 L6.5,13 L4.5,12 L3.5,11 L2.5,9 L2,7 L0,9 M2,7 L4.5,8"),
                    };
                    MyMenuItem.Click += MenuItem_MainMenu_Click;
                    break;
                case "ProductLibrarySendAll":
                    MyMenuItem.Header = SpannerLanguage.Export  + " " + SpannerLanguage.All + " " + SpannerLanguage.Products + " " + SpannerLanguage.to + " " + SpannerLanguage.Product + " " + SpannerLanguage.Library;
                    MyMenuItem.Icon = new System.Windows.Shapes.Path
                    {
                        Margin = new Thickness(2, 0, 0, 0),
                        Fill = Brushes.Navy,
                        Data = Geometry.Parse("M0,5 L8,5 L8,2 L14,8 L8,14 L8,11 L0,11"),
                    };
                    MyMenuItem.Click += MenuItem_MainMenu_Click;
                    break;
                case "ProductLibraryExportNewEdit":
                    MyMenuItem.Header = SpannerLanguage.Export + " " + SpannerLanguage.New + " & " + SpannerLanguage.Edited + " " + SpannerLanguage.Products + " " + SpannerLanguage.to + " " + SpannerLanguage.Product + " " + SpannerLanguage.Library;
                    MyMenuItem.Icon = new System.Windows.Shapes.Path
                    {
                        Margin = new Thickness(1, 0, -2, 0),
                        Fill = Brushes.Blue,
                        Data = Geometry.Parse("M4,0 L5,3 L8,3 L5.5,5 L6.5,8 L4,6 L1.5,8 L2.5,5 L0,3 L3,3 M7,16 L7.4,13.3 L9.3,15.3 L7,16 M8.1,12.6 L13.4,6.5 L15.5,8.5 L10.2,14.6 L8.1,12.6"),
                    };
                    MyMenuItem.Click += MenuItem_MainMenu_Click;
                    break;
                default:
                    break;
            }
            return MyMenuItem;
        }
        /// <summary>
        /// Looks up the CollectionViewSource resource, refreshes its view so that its filter and
        /// sort are applied again, and then stores the number of visible entries in
        /// SpannerApp.RecentFilesCount. If the resource is missing, is not a CollectionViewSource,
        /// or has no view yet, nothing is refreshed and the stored count keeps its old value.
        /// </summary>
        public void RefreshRecentFiles()
        {
            try
            {
                object res = this.Resources["CollectionViewSource_RecentFiles"];
                if (res != null && res is CollectionViewSource)
                {
                    var translateCVS = res as CollectionViewSource;
                    ICollectionView translateCV = translateCVS.View;
                    if (translateCV != null)
                    {
                        translateCV.Refresh();
                        // Enumerating an ICollectionView yields only the items that pass its
                        // filter, and OfType also skips entries of any other type, so the count
                        // covers only visible Tuple<string, string> entries.
                        SpannerApp.RecentFilesCount = translateCV.OfType<Tuple<string, string>>().Count();
                    }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }
        /// <summary>
        /// Dispatches on the sender's Tag, which may be "File", "Interface", "Tools" or
        /// "Automation". Any other tag, or a sender that is not a MenuItem, only clears dragable.
        /// Every branch runs when the menu opens, so the items always reflect the current
        /// clipboard, selection, settings and files at that moment.
        /// </summary>
        private void MenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disarms any drag armed by an earlier mouse press, so a later mouse move after
                // the menu closes cannot start a stale drag.
                dragable = false;
                if (sender is MenuItem && (((MenuItem)sender).Tag is string) && ((string)((MenuItem)sender).Tag == "File"))
                {
                    RefreshRecentFiles();
                }
                else if (sender is MenuItem && (((MenuItem)sender).Tag is string) && ((string)((MenuItem)sender).Tag == "Interface"))
                {
                    // SubmenuOpened bubbles, so opening a nested submenu also raises it on the
                    // Interface menu. Rebuilding is limited to the event raised by the Interface
                    // menu itself, because clearing Items would otherwise remove the child submenu
                    // that is just opening.
                    if (e.OriginalSource is MenuItem && (((MenuItem)e.OriginalSource).Tag is string) && ((string)((MenuItem)e.OriginalSource).Tag == "Interface"))
                    {
                        MenuItem_ProductLibraries.Items.Clear();
                        // Clipboard-type libraries count only while the clipboard holds text. For
                        // example, with one file library and one clipboard library and an empty
                        // clipboard, one library is viable.
                        List<ProductLibraryInterfaceObj> viableLibraries = SpannerApp.ProductLibraries.Where(pl => (pl.FileType != "clipboard" || Clipboard.ContainsText()) ).ToList();
                        // With exactly one viable library its commands go directly under the menu
                        // with a singular header. With zero or several, each library gets its own
                        // submenu under a plural header. With zero, the menu is left empty.
                        if (viableLibraries.Count == 1)
                        {
                            MenuItem_ProductLibraries.Header = SpannerLanguage.Product + " " + SpannerLanguage.Library;
                            MenuItem_ProductLibraries.Items.Add(DynamicSubMenu("OpenProductLibrary"));
                            MenuItem_ProductLibraries.Items.Add(DynamicSubMenu("ProductLibraryGetAll"));
                            MenuItem_ProductLibraries.Items.Add(DynamicSubMenu("ProductLibraryUpdate"));
                            // A clipboard library gets only Open, Get All and Update, because both
                            // export commands need a non-clipboard target. This single-library
                            // branch does not check the updateonly custom command.
                            if (viableLibraries[0].FileType != "clipboard")
                            {
                                MenuItem_ProductLibraries.Items.Add(DynamicSubMenu("ProductLibrarySendAll"));
                            }
                            if (viableLibraries[0].FileType != "clipboard")
                            {
                                MenuItem_ProductLibraries.Items.Add(DynamicSubMenu("ProductLibraryExportNewEdit"));
                            }
                        }
                        else
                        {
                            MenuItem_ProductLibraries.Header = SpannerLanguage.Product + " " + SpannerLanguage.Libraries;
                            foreach (ProductLibraryInterfaceObj plo in viableLibraries)
                            {
                                // updateOnly is true when any custom command matches "updateonly"
                                // after removing spaces and ignoring case; for example, "Update
                                // Only" becomes "UpdateOnly" and matches. Such a library is
                                // offered only Open and Update.
                                bool updateOnly = plo.CustomCommands.Any(cc => string.Equals(cc.Replace(" ", string.Empty), "updateonly", StringComparison.OrdinalIgnoreCase));
                                // The parent item's Tag holds the library object, while each child
                                // command item's Tag holds its command string.
                                MenuItem MyMenuItem = new MenuItem { Header = plo.Name, Tag = plo, Foreground = Brushes.Black, Icon = new Ellipse { Height = 6, Width =6, Fill = Brushes.Black } };
                                MyMenuItem.Items.Add(DynamicSubMenu("OpenProductLibrary"));
                                if (!updateOnly)
                                {
                                    MyMenuItem.Items.Add(DynamicSubMenu("ProductLibraryGetAll"));
                                }
                                MyMenuItem.Items.Add(DynamicSubMenu("ProductLibraryUpdate"));
                                if (!updateOnly && plo.FileType != "clipboard")
                                {
                                    MyMenuItem.Items.Add(DynamicSubMenu("ProductLibrarySendAll"));
                                }
                                if (!updateOnly && plo.FileType != "clipboard")
                                {
                                    MyMenuItem.Items.Add(DynamicSubMenu("ProductLibraryExportNewEdit"));
                                }
                                MenuItem_ProductLibraries.Items.Add(MyMenuItem);
                            }
                        }
                        // Sales-data interfaces are also rebuilt on every open. Each interface
                        // always gets an Open item, and gets a Load Data item only when
                        // MeasureCode, OutletCode and TimeCode are all non-empty.
                        MenuItem_SalesDataInterfaces.Items.Clear();
                        foreach (SalesDataInterfaceObj pdi in SharedApp.SalesDataInterfaces)
                        {
                            MenuItem MyMenuItem = new MenuItem { Header = pdi.Name, Tag = pdi, Foreground = Brushes.Black, Icon = new Ellipse { Height = 6, Width = 6, Fill = Brushes.Black } };

                            // This Open item is built inline instead of through DynamicSubMenu
                            // because it needs the Tag "OpenSalesDataInterface". It reuses the
                            // same two-part folder icon.
                            MenuItem MyOpenMenuItem = new MenuItem { Header = SpannerLanguage.Open, Tag = "OpenSalesDataInterface" };
                            Grid MyFolderIconGrid = new Grid();
                            MyFolderIconGrid.Children.Add(
                                new System.Windows.Shapes.Path
                                {
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                    VerticalAlignment = VerticalAlignment.Top,
                                    Fill = Brushes.Goldenrod,
                                    Data = Geometry.Parse("M0,1 L1,0 L5,0 L7,2 L12,2 L13,3 L13,11 L12,12 L0,12"),
                                }
                            );
                            MyFolderIconGrid.Children.Add(
                                new System.Windows.Shapes.Path
                                {
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                    VerticalAlignment = VerticalAlignment.Top,
                                    Fill = Brushes.Gold,
                                    Data = Geometry.Parse("M0,12 L2,6 L3,5 L15,5 L16,6 L13,12 L12,13 L1,13"),
                                }
                            );
                            MyOpenMenuItem.Icon = MyFolderIconGrid;
                            MyOpenMenuItem.Click += MenuItem_MainMenu_Click;
                            MyMenuItem.Items.Add(MyOpenMenuItem);
                            
                            if (!string.IsNullOrEmpty(pdi.MeasureCode) && !string.IsNullOrEmpty(pdi.OutletCode) && !string.IsNullOrEmpty(pdi.TimeCode))
                            {
                                MenuItem MyLoadMenuItem = new MenuItem { Header = SpannerLanguage.Load + " " + SpannerLanguage.Data, Tag = "SalesDataInterfaceLoad" };
                                MyLoadMenuItem.Icon = new System.Windows.Shapes.Path
                                {
                                    Margin = new Thickness(1, 0, -2, 0),
                                    Fill = Brushes.Blue,
                                    Data = Geometry.Parse("M0,6 L6,6 L6,3 L11,8 L6,13 L6,10 L0,10"),
                                };
                                MyLoadMenuItem.Click += MenuItem_MainMenu_Click;
                                MyMenuItem.Items.Add(MyLoadMenuItem);
                            }
                            MenuItem_SalesDataInterfaces.Items.Add(MyMenuItem);
                        }
                    }
                }
                else if (sender is MenuItem && (((MenuItem)sender).Tag is string) && ((string)((MenuItem)sender).Tag == "Tools"))
                {
                    // Entries that are not MenuItems, such as separators, are skipped by the 'as'
                    // cast, as are items without a string Tag.
                    foreach (object MyObject in ((MenuItem)sender).Items)
                    {
                        MenuItem MyMenuItem = MyObject as MenuItem;
                        if (MyMenuItem != null)
                        {
                            string TagString = (MyMenuItem).Tag as string;
                            if (TagString != null)
                            {
                                switch (TagString)
                                {
                                    case "ImageString":
                                        // ImageString is visible only when a planogram is
                                        // selected, it has at least one selected object, the first
                                        // selected object is not a position, and that object's
                                        // images dictionary has at least one entry. In every other
                                        // case it is collapsed.
                                        if (SelectedPlanogramNotNull && SelectedPlanogram.SelectedObject.Count > 0 && SelectedPlanogram.SelectedObject[0].typeIndex != PhysicalObj.TypeIndexPosition)
                                        {
                                            var MyImages = SelectedPlanogram.SelectedObject[0].ImagesDictionary();
                                            MyMenuItem.Visibility = MyImages.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                                        }
                                        else
                                            MyMenuItem.Visibility = Visibility.Collapsed;
                                        break;
                                    case "SupportEmail":
                                        // The support e-mail item is shown only when the Support
                                        // setting is non-empty and SpannerFunctions.IsValidEmail
                                        // accepts it.
                                        if (Spanner2.Properties.Settings.Default.Support.Length > 0 && SpannerFunctions.IsValidEmail(Spanner2.Properties.Settings.Default.Support))
                                            MyMenuItem.Visibility = Visibility.Visible;
                                        else
                                            MyMenuItem.Visibility = Visibility.Collapsed;
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                    // Join Images To Video is shown only when ffmpeg.exe and ffprobe.exe both sit
                    // in the entry assembly's folder. A missing directory, or any exception during
                    // the lookup, collapses the item instead of reaching ProcessError.
                    try
                    {
                        string exePath = Assembly.GetEntryAssembly().Location;
                        if (exePath != null)
                        {
                            string dir = System.IO.Path.GetDirectoryName(exePath);
                            if (!string.IsNullOrEmpty(dir))
                            {
                                string ffmpegPath = System.IO.Path.Combine(dir, "ffmpeg.exe");
                                string ffprobePath = System.IO.Path.Combine(dir, "ffprobe.exe");
                                if (File.Exists(ffmpegPath) && File.Exists(ffprobePath))
                                {
                                    MenuItem_JoinImagesToVideo.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    MenuItem_JoinImagesToVideo.Visibility = Visibility.Collapsed;
                                }
                            }
                            else
                            {
                                MenuItem_JoinImagesToVideo.Visibility = Visibility.Collapsed;
                            }
                        }
                        else
                        {
                            MenuItem_JoinImagesToVideo.Visibility = Visibility.Collapsed;
                        }
                    }
                    catch
                    {
                        MenuItem_JoinImagesToVideo.Visibility = Visibility.Collapsed;
                    }
                    // Clear3D depends only on the selected planogram. Clear3D_Doc is visible when
                    // at least one planogram in the selected document has its 3D view initialised.
                    MenuItem_Clear3D.Visibility = SelectedPlanogramNotNull && SelectedPlanogram.Is3DInitialised ? Visibility.Visible : Visibility.Collapsed;
                    if (SpannerApp.SelectedDocument == null || !SpannerApp.SelectedDocument.Planograms.Any(pln => pln.Is3DInitialised))
                    {
                        MenuItem_Clear3D_Doc.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        MenuItem_Clear3D_Doc.Visibility = Visibility.Visible;
                    }
                }
                else if (sender is MenuItem && (((MenuItem)sender).Tag is string) && ((string)((MenuItem)sender).Tag == "Automation"))
                {
                    // The clipboard automation script item is shown only while the clipboard holds
                    // text.
                    MenuItem_ClipboardAutomationScript.Visibility = Clipboard.ContainsText() ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }
        /// <summary>
        /// Arms a planogram drag: it records the press point relative to ItemsControl_Planograms
        /// and selects the pressed planogram in its own document. Nothing happens unless the left
        /// button is down, some planogram is already selected, and the row's DataContext is a
        /// PlanogramObj.
        /// </summary>
        private void Grid_NavigatorPlanograms_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Grid sendGrid = sender as Grid;
                if(sendGrid != null && e.LeftButton == MouseButtonState.Pressed && SelectedPlanogramNotNull)
                {
                    PlanogramObj toMovePlanogram = sendGrid.DataContext as PlanogramObj;
                    if (toMovePlanogram != null)
                    {
                        // The preview (tunnelling) event reaches this grid before its children
                        // handle the press, so the start point is recorded even when a child
                        // control handles the click itself.
                        dragStartPoint = e.GetPosition(ItemsControl_Planograms);
                        dragable = true;
                        // The planogram is assigned only when it differs by reference from the
                        // document's current selection, so the setter runs only on a real change.
                        if (SelectedPlanogramNotNull && (!Object.ReferenceEquals(toMovePlanogram.Doc.SelectedPlanogram, toMovePlanogram)))
                        {
                            toMovePlanogram.Doc.SelectedPlanogram = toMovePlanogram;
                        }
                    }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }
        /// <summary>
        /// Arms a product drag only when the selected planogram has at least one fitting, the front
        /// or 3D tab is showing, and the product has dimensions. The start point is measured
        /// against the drawing surface of whichever view is showing.
        /// </summary>
        private void Grid_ProductFilter_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Grid && e.LeftButton == MouseButtonState.Pressed && SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null && SpannerApp.SelectedDocument.SelectedPlanogram.Fittings.Count > 0)
                {
                    if (TabItem_FrontView.IsSelected || TabItem_3DView.IsSelected)
                    {
                        Grid sendGrid = sender as Grid;
                        if (sendGrid.DataContext is ProductObj && (sendGrid.DataContext as ProductObj).HasDimensions)
                        {
                            if (TabItem_FrontView.IsSelected)
                            {
                                dragStartPoint = e.GetPosition(Grid_FrontOnDrawings);
                            }
                            else if (TabItem_3DView.IsSelected)
                            {
                                dragStartPoint = e.GetPosition(ContainerUIElement3D_Planogram);
                            }
                            dragable = true;
                        }
                    }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }
        /// <summary>
        /// Starts the planogram move once a press has armed the drag and the left button is still
        /// held. The payload carries the action, type 6, the start point, the planogram and its
        /// index in its document's list.
        /// </summary>
        private void Grid_NavigatorPlanograms_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                Grid sendGrid = sender as Grid;
                if(sendGrid != null)
                {
                    PlanogramObj toDragPlanogram = sendGrid.DataContext as PlanogramObj;
                    if (toDragPlanogram != null && e.LeftButton == MouseButtonState.Pressed && dragable && SelectedPlanogramNotNull)
                    {
                        DataObject PlanogramData = new DataObject();
                        PlanogramData.SetData("Action", "MovePlanogram");
                        PlanogramData.SetData("SelectedObjectType", 6);
                        PlanogramData.SetData("DragStartPoint", dragStartPoint);
                        PlanogramData.SetData("Planogram", toDragPlanogram);
                        // The same index drives SpannerApp.SetDragPlanogramMargin, which is set up
                        // together with the drag indicator's visibility before the drag begins.
                        PlanogramData.SetData("Planogram Index", toDragPlanogram.Doc.Planograms.IndexOf(toDragPlanogram));
                        SpannerApp.DragPlanogramVisibility = "Visible";
                        SpannerApp.SetDragPlanogramMargin(toDragPlanogram.Doc.Planograms.IndexOf(toDragPlanogram));
                        // DoDragDrop runs a modal loop and returns only when the drop or cancel
                        // finishes. The source is a detached Rectangle. dragable is not cleared
                        // here.
                        DragDrop.DoDragDrop(new Rectangle(), PlanogramData, DragDropEffects.Move);
                    }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }
        private void Grid_ProductFilter_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // Requires the same conditions as Grid_ProductFilter_PreviewMouseDown, plus
                // dragable still being set from the press.
                if (sender is Grid && e.LeftButton == MouseButtonState.Pressed && dragable && SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null && SpannerApp.SelectedDocument.SelectedPlanogram.Fittings.Count > 0)
                {
                    if (TabItem_FrontView.IsSelected || TabItem_3DView.IsSelected)
                    {
                        Grid sendGrid = sender as Grid;
                        if (sendGrid.DataContext is ProductObj && (sendGrid.DataContext as ProductObj).HasDimensions)
                        {
                            DataObject ProductData = new DataObject();
                            ProductData.SetData("Action", "AddProduct");
                            ProductData.SetData("SelectedObjectType", 5);
                            ProductData.SetData("DragStartPoint", dragStartPoint);
                            if (TabItem_FrontView.IsSelected)
                            {
                                // GridPosition is the top-left corner of the drawing grid inside
                                // its parent. GridOffsetY measures the gap below the scaled grid
                                // instead; for example, a parent height of 800, a grid height of
                                // 600 at PlanScale 1 and a Y of 50 give 800 - 600 - 50 = 150.
                                Point GridPosition = Grid_FrontOnDrawings.TranslatePoint(new Point(0, 0), Grid_FrontOnDrawingsParent);
                                ProductData.SetData("GridOffsetX", GridPosition.X);
                                ProductData.SetData("GridOffsetY", Grid_FrontOnDrawingsParent.ActualHeight - Grid_FrontOnDrawings.ActualHeight * SpannerApp.SelectedDocument.SelectedPlanogram.PlanScale - GridPosition.Y);
                                // Converts the start point from device-independent pixels, where
                                // 96 equal one inch, to 25400 units per inch. For example, X = 48
                                // becomes 12700 plus Left64. Y is subtracted from Top64 because
                                // screen Y grows downward while this coordinate grows upward.
                                double spannerStartX = 25400 * dragStartPoint.X / 96 + SpannerApp.SelectedDocument.SelectedPlanogram.Left64;
                                double spannerStartY = SpannerApp.SelectedDocument.SelectedPlanogram.Top64 - 25400 * dragStartPoint.Y / 96;
                                ProductData.SetData("SpannerStartX", spannerStartX);
                                ProductData.SetData("SpannerStartY", spannerStartY);
                                ProductData.SetData("Product", sendGrid.DataContext);
                            }
                            else if (TabItem_3DView.IsSelected)
                            {
                                // The 3D view carries no offsets or converted start coordinates,
                                // only the start point and the product.
                                ProductData.SetData("Product", sendGrid.DataContext);
                            }

                            // The element under the mouse is used as the drag source when it is a
                            // DependencyObject; otherwise a detached Rectangle is used.
                            if (e.OriginalSource is DependencyObject)
                            {
                                DragDrop.DoDragDrop((DependencyObject)e.OriginalSource, ProductData, DragDropEffects.Move);
                            }
                            else
                            {
                                DragDrop.DoDragDrop(new Rectangle(), ProductData, DragDropEffects.Move);
                            }
                        }
                        else if (sendGrid.DataContext is ProductObj && !(sendGrid.DataContext as ProductObj).HasDimensions)
                        {
                            // A product without dimensions cannot be placed, so the user is shown
                            // which dimensions are missing instead of a drag starting.
                            MessageBox.Show(SpannerLanguage.Dimensions + " " + SpannerLanguage.Missing + " " + SpannerLanguage._for + " " + (sendGrid.DataContext as ProductObj).Name);
                        }
                    }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }
        /// <summary>
        /// Makes the clicked document current, assigning only when it differs by reference from the
        /// selected document so the setter runs only on a real change.
        /// </summary>
        private void Border_SelectDocument_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if(sender is Border)
                {
                    Border senderBorder = sender as Border;
                    if(senderBorder.DataContext is DocumentObj)
                    {
                        DocumentObj senderDocument = senderBorder.DataContext as DocumentObj;
                        if(!Object.ReferenceEquals(SpannerApp.SelectedDocument, senderDocument))
                        {
                            SpannerApp.SelectedDocument = senderDocument;
                        }
                    }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }
        private void Button_ProductFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Popup_AddProductFilter.IsOpen = true;
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }
        private void Button_PlanogramFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Popup_AddPlanogramFilter.IsOpen = true;
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }
        /// <summary>
        /// Handles only the Tag "Clear" while a document is selected. It empties the product filter
        /// first and then calls ProductFilterChanged, so listeners see the emptied filter; any
        /// other tag does nothing.
        /// </summary>
        private void MenuItem_ProductFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem && SpannerApp.SelectedDocument != null)
                {
                    var senderMenuItem = sender as MenuItem;
                    if (senderMenuItem.Tag is string && (senderMenuItem.Tag as string) == "Clear")
                    {
                        SpannerApp.SelectedDocument.ProductFilter.Clear();
                        SpannerApp.SelectedDocument.ProductFilterChanged();
                    }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }
    }
}
