/*
 * Handles the main window's panel events. Most handlers read the shared SpannerApp state, usually
 * its SelectedDocument, and either call into that document or refresh a CollectionViewSource from
 * the window's resources so its Filter handler runs again. The filter handlers further down decide
 * which items those views show: tables by group, export entries by type, custom highlight rows and
 * recent files. Splitter handlers store new sizes in SpannerApp fields, then rebind the row
 * heights and raise property changes so the layout reads them back. Nearly every handler catches
 * its own exceptions and passes them to SpannerApp.ProcessError instead of letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Interface Event Handlers

        /// <summary>
        /// Acts only when the menu item's Tag is the string "Clear" and a document is selected; any
        /// other tag does nothing. The filter list is emptied first, and then the document is told
        /// it changed, so the planogram list is recalculated against an empty filter.
        /// </summary>
        private void MenuItem_PlanogramFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem && SpannerApp.SelectedDocument != null)
                {
                    MenuItem mnuI = sender as MenuItem;
                    if(mnuI.Tag is string && ((string)mnuI.Tag) == "Clear")
                    {
                        SpannerApp.SelectedDocument.PlanogramFilter.Clear();
                        SpannerApp.SelectedDocument.PlanogramFilterChanged();
                    }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>
        /// The classification for the new planogram filter comes from the button's Tag. A missing,
        /// non-string or empty tag adds nothing, but the popup still closes at the end in every
        /// case that doesn't throw.
        /// </summary>
        private void JellyButtonMaroon_AddPlanogramFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if(SpannerApp.SelectedDocument != null && sender is FrameworkElement)
                {
                    FrameworkElement fwkE = sender as FrameworkElement;
                    if(fwkE.Tag is string)
                    {
                        string cls = (string)fwkE.Tag;
                        if(!string.IsNullOrEmpty(cls))
                        {
                            PlanogramSelectionObj sel = new PlanogramSelectionObj(SpannerApp.SelectedDocument);
                            sel.Classification = cls;

                            // The selection object is added to the document's filter list with its
                            // Classification already set, and only then asked to build its
                            // options.
                            SpannerApp.SelectedDocument.PlanogramFilter.Add(sel);
                            sel.UpdateOptions();
                        }
                    }
                }
                Popup_AddPlanogramFilter.IsOpen = false;
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>
        /// Unlike the planogram version, the classification name comes from the button's
        /// DataContext and is turned into a column index. A name that isn't in
        /// ClassificationHeadings gives -1 and adds no filter. With duplicate headings, IndexOf
        /// picks the first, e.g. headings ["Brand","Size","Size"] and "Size" give index 1.
        /// </summary>
        private void JellyButton_AddProductFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null && sender is FrameworkElement)
                {
                    FrameworkElement fwkE = sender as FrameworkElement;
                    if (fwkE.DataContext is string)
                    {
                        string cls = (string)fwkE.DataContext;
                        if(!string.IsNullOrEmpty(cls))
                        {
                            int clsI = SpannerApp.SelectedDocument.ClassificationHeadings.IndexOf(cls);
                            if(clsI > -1)
                            {
                                SelectionObj sel = new SelectionObj(SpannerApp.SelectedDocument);
                                sel.ClassificationIndex = clsI;

                                SpannerApp.SelectedDocument.ProductFilter.Add(sel);
                                sel.UpdateOptions();
                            }
                        }
                    }
                }
                Popup_AddProductFilter.IsOpen = false;
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>
        /// Re-runs the product view's filtering by refreshing the "SelectedDocumentProducts" view;
        /// it does nothing if that resource is absent, isn't a CollectionViewSource, or has no View
        /// yet.
        /// </summary>
        public void ProductFilterChanged()
        {
            try
            {
                object resource = Resources["SelectedDocumentProducts"];
                if (resource != null && resource is CollectionViewSource)
                {
                    CollectionViewSource cvt = resource as CollectionViewSource;
                    if (cvt.View != null)
                    {
                        cvt.View.Refresh();
                    }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }
        /// <summary>
        /// Same as ProductFilterChanged, but for the "SelectedDocumentPlanograms" view.
        /// </summary>
        public void PlanogramFilterChanged()
        {
            try
            {
                object resource = Resources["SelectedDocumentPlanograms"];
                if (resource != null && resource is CollectionViewSource)
                {
                    CollectionViewSource cvt = resource as CollectionViewSource;
                    if (cvt.View != null)
                    {
                        cvt.View.Refresh();
                    }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>
        /// A Tag of "Ambient" gives full white ambient light and turns the directional light black,
        /// which adds no light, so the model is evenly lit. Any other string tag gives dark grey
        /// ambient light plus a silver directional light, so faces are shaded. Nothing changes
        /// while the light visual has no Content.
        /// </summary>
        private void RadioButton_Light_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is RadioButton && ModelVisual3D_Light != null)
                {
                    RadioButton rdBtn = sender as RadioButton;

                    if (rdBtn.Tag is string && ModelVisual3D_Light.Content != null)
                    {
                        if (((string)rdBtn.Tag) == "Ambient")
                        {
                            // The ambient light is replaced with a new object rather than
                            // recoloured in place.
                            ModelVisual3D_Light.Content = new AmbientLight() { Color = Colors.White };
                            if (ModelVisual3D_DirectionalLight.Content is DirectionalLight)
                            {
                                ((DirectionalLight)ModelVisual3D_DirectionalLight.Content).Color = Colors.Black;
                            }
                        }
                        else
                        {
                            ModelVisual3D_Light.Content = new AmbientLight() { Color = Colors.DarkGray };
                            if (ModelVisual3D_DirectionalLight.Content is DirectionalLight)
                            {
                                ((DirectionalLight)ModelVisual3D_DirectionalLight.Content).Color = Colors.Silver;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        private void Button_HighlightNone_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if(SpannerApp.SelectedDocument != null)
                {
                    // Replaces the whole settings object instead of changing its fields, and gives the drawings their own colours back.
                    SpannerApp.SelectedDocument.ClearHighlight();
                }
            }
            catch(Exception ex) { SpannerApp.ProcessError(ex); }
        }

        private void TextBox_HighlightScale_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Any key other than Return/Enter leaves the typed text in the box without
                // touching the source.
                if (sender is TextBox)
                {
                    // Enter pushes the typed scale to the bound source (the box's binding waits for
                    // it) and works the highlight out again.
                    if (e.Key == Key.Return || e.Key == Key.Enter)
                    {
                        TextBox tBox = sender as TextBox;

                        var expression = tBox.GetBindingExpression(TextBox.TextProperty);
                        if (expression != null && expression != null)
                        {
                            expression.UpdateSource();
                            // The source is updated even when no document is selected; only the
                            // highlight recalculation is skipped then.
                            SpannerApp.SelectedDocument?.UpdateHighlight();
                        }
                    }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>
        /// Runs once per item each time the tables view refreshes, with ComboBox_TableGroup
        /// choosing the rule. Index 0 or no selection (-1) shows every table except those marked
        /// "ParentTable". Index 1 shows favourites by ID, but only while the favourites list has
        /// entries. Any other case whose selected item is a string matches on TableMajorGroup.
        /// Everything else is accepted.
        /// </summary>
        private void CollectionViewSource_Tables_Filter(object sender, FilterEventArgs e)
        {
            try
            {
                if (ComboBox_TableGroup.SelectedIndex <= 0)
                {
                    TableDefinitionObj? tDef = e.Item as TableDefinitionObj;
                    if (tDef != null)
                    {
                        // Items that aren't TableDefinitionObj are let through in this branch.
                        e.Accepted = !tDef.Filters.Contains("ParentTable"); // Don't include tables only available as subTables!
                    }
                    else
                    {
                        e.Accepted = true;
                    }
                }
                else if (ComboBox_TableGroup.SelectedIndex == 1 && SpannerApp.favouriteTables != null && SpannerApp.favouriteTables.Count > 0 && e.Item is TableDefinitionObj)
                {
                    // This branch does not exclude tables marked "ParentTable", so a favourite
                    // sub-table-only table is still listed.
                    e.Accepted = SpannerApp.favouriteTables.Contains(((TableDefinitionObj)e.Item).ID);
                }
                else if (ComboBox_TableGroup.SelectedItem is string && e.Item is TableDefinitionObj)
                {
                    e.Accepted = ((TableDefinitionObj)e.Item).TableMajorGroup == (string)ComboBox_TableGroup.SelectedItem && !((TableDefinitionObj)e.Item).Filters.Contains("ParentTable");
                }
                else
                {
                    e.Accepted = true;
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        private void ComboBox_TableGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // refresh tables before setting the table combo box selected index...
                object resource = Resources["CollectionViewSource_Tables"];

                if (resource != null && resource is CollectionViewSource)
                {
                    if (((CollectionViewSource)resource).View != null) { ((CollectionViewSource)resource).View.Refresh(); }
                }
                // A first table is picked only when the group change actually added a selection
                // and the tables box has none, so an existing table choice is kept.
                if (e.AddedItems.Count > 0 && ComboBox_Tables.SelectedIndex < 0)
                {
                    // Set the selectedtable index = 0
                    ComboBox_Tables.SelectedIndex = 0;
                }

                // SelectionChanged bubbles, so marking it handled keeps enclosing selectors'
                // handlers from reacting to this combo box.
                e.Handled = true;
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        private void ComboBox_ParentTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Stops the SelectionChanged event from reaching handlers on parent elements, and shows the chosen table.
            e.Handled = true;
            SpannerApp.RefreshReportIfShown();
        }
        
        /// <summary>
        /// Both a graph and a document are needed; with either one missing, the click does nothing.
        /// </summary>
        private void Button_RefreshGraph_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if(SpannerApp.SelectedGraph != null && SpannerApp.SelectedDocument != null)
                {
                    SpannerApp.SelectedGraph.Refresh(SpannerApp.SelectedDocument);
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        private void Button_RefreshComparisonDisplay_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if(SpannerApp.SelectedDocument != null)
                {
                    SpannerApp.SelectedDocument.RefreshComparisonDisplay();
                }
            }
            catch(Exception ex) { SpannerApp.ProcessError(ex); }
        }

        private void Button_RefreshSelectedParentReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no table chosen, the click selects the first entry rather than building a
                // report directly, and the report then follows that selection. With no table and
                // an empty list, it does nothing.
                if (SpannerApp.SelectedParentTable == null && ComboBox_Tables.Items.Count > 0)
                {
                    ComboBox_Tables.SelectedIndex = 0;
                }
                else if (SpannerApp.SelectedParentTable == null && ComboBox_Tables.Items.Count > 0)
                {
                    ComboBox_Tables.SelectedIndex = 0;
                }
                else if (SpannerApp.SelectedParentTable != null)
                {
                    RefreshReport();
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>Rebuilds the report tab: the selected table from the document, and its sub table (SubTableID) from the parent's selected rows.</summary>
        public void RefreshReport()
        {
            // This method has no try/catch of its own, so exceptions go to the caller; the
            // handlers in this file that call it catch them. It does nothing unless both a
            // document and a parent table are selected.
            DocumentObj doc = SpannerApp.SelectedDocument;
            TableDefinitionObj parent = SpannerApp.SelectedParentTable;
            if (doc == null || parent == null) return;
            // The parent is updated first, with no parent of its own, so the sub table below reads
            // the parent's fresh rows.
            parent.Update(doc, null);
            // SelectedSubTable is reset on every call, to null when SubTableID is empty or matches
            // no table. The parent itself is skipped, so a table naming its own ID isn't shown
            // twice, and if several tables share the ID, the first one is used.
            SpannerApp.SelectedSubTable = string.IsNullOrEmpty(parent.SubTableID) ? null : SpannerApp.Tables.FirstOrDefault(tbl => tbl.ID == parent.SubTableID && tbl != parent);
            SpannerApp.SelectedSubTable?.Update(doc, parent);
        }

        /// <summary>
        /// The split is stored as the parent table's share of the grid height, and the row heights
        /// are derived from it through SpannerApp.
        /// </summary>
        private void GridSplitter_Tables_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            try
            {
                if (sender is GridSplitter)
                {
                    GridSplitter gSplit = (GridSplitter)sender;

                    // Calc new Split percentage

                    if (gSplit.Parent is Grid)
                    {
                        Grid parentGrid = gSplit.Parent as Grid;

                        // Example: grid 600 high, split 0.5 and a drag of +60 give 360, so the
                        // split becomes 360/600 = 0.6. A drag of -400 gives -100, which the clamp
                        // below turns into 0.
                        double newHeight = (parentGrid.ActualHeight * SpannerApp.tableSplit) + e.VerticalChange;
                        SpannerApp.tableSplit = Math.Min(1d, Math.Max(0d, (newHeight / parentGrid.ActualHeight)));
                    }

                    // Once the new fraction is stored, the drag is cancelled, and the rows then
                    // take their heights from the bindings below instead of from the splitter.
                    gSplit.CancelDrag();

                    // If the row's Height binding is gone, it is put back so the row follows
                    // SelectedParentTableHeight again; an existing binding is left alone.
                    if (RowDefinition_SelectedParentTableHeight.GetBindingExpression(RowDefinition.HeightProperty) == null)
                    {
                        Binding heightBind1 = new Binding("SelectedParentTableHeight") { Source = SpannerApp };
                        RowDefinition_SelectedParentTableHeight.SetBinding(RowDefinition.HeightProperty, heightBind1);
                    }
                    if (RowDefinition_SelectedSubTableHeight.GetBindingExpression(RowDefinition.HeightProperty) == null)
                    {
                        Binding heightBind2 = new Binding("SelectedSubTableHeight") { Source = SpannerApp };
                        RowDefinition_SelectedSubTableHeight.SetBinding(RowDefinition.HeightProperty, heightBind2);
                    }

                    // Both heights are raised as changed so the rebound rows read the new split
                    // straight away.
                    SpannerApp.CallPropertyChanged(nameof(SpannerApp.SelectedParentTableHeight));
                    SpannerApp.CallPropertyChanged(nameof(SpannerApp.SelectedSubTableHeight));
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>
        /// The quick edit row's height is kept in SpannerApp.quickEditHeight and bound back to the
        /// row, as with the table splitter.
        /// </summary>
        private void GridSplitter_QuickEdit_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            try
            {
                if (sender is GridSplitter)
                {
                    GridSplitter split = (GridSplitter)sender;

                    // Calc new Height
                    SpannerApp.quickEditHeight -= e.VerticalChange;
                    if (SpannerApp.quickEditHeight < 0)
                    {
                        // prevent going to negative height
                        SpannerApp.quickEditHeight = 0;
                    }

                    split.CancelDrag();

                    if (RowDefinition_QuickEdit.GetBindingExpression(RowDefinition.HeightProperty) == null)
                    {
                        Binding heightBind1 = new Binding("QuickEditHeight") { Source = SpannerApp };
                        RowDefinition_QuickEdit.SetBinding(RowDefinition.HeightProperty, heightBind1);
                    }

                    // Raised so the bound row height picks up the new value.
                    SpannerApp.CallPropertyChanged(nameof(SpannerApp.QuickEditHeight));
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>
        /// Gives keyboard focus to the work area of whichever planogram view tab is selected. It
        /// does nothing when no planogram is selected or when neither view tab is showing.
        /// </summary>
        public void FocusOnPlanogram()
        {
            if (SelectedPlanogram != null)
            {
                if(TabItem_FrontView.IsSelected)
                {
                    Keyboard.Focus(Grid_MainWorkArea);
                    Grid_MainWorkArea.Focus();
                }
                else if (TabItem_3DView.IsSelected)
                {
                    Keyboard.Focus(Grid_3DViewContent);
                    Grid_3DViewContent.Focus();
                }
            }
        }

        /// <summary>
        /// Keys typed into a TextBox inside the report are left for that box. Other keys go to the
        /// table display whose table is SpannerApp.focusTable.
        /// </summary>
        private void TabItem_Report_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (!(e.OriginalSource is TextBox) && SpannerApp.focusTable != null)
                {
                    if(SpannerApp.SelectedParentTable != null && SpannerApp.SelectedParentTable == SpannerApp.focusTable)
                    {
                        TableDisplay_ParentTable.KeyHandler(e);
                    }
                    else if (SpannerApp.SelectedSubTable != null && SpannerApp.SelectedSubTable == SpannerApp.focusTable)
                    {
                        TableDisplay_SubTable.KeyHandler(e);
                    }
                    // The key is marked handled whenever a focus table is set, even if it matches
                    // neither shown table, so it goes no further.
                    e.Handled = true;
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>
        /// Selects the clicked position on a single mouse press. The current selection is cleared
        /// first so only this position ends up selected.
        /// </summary>
        private void Grid_LocatePosition_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if(sender is Grid && ((Grid)sender).DataContext is PositionObj)
                {
                    if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                    {
                        SpannerApp.SelectedDocument.SelectedPlanogram.DeSelectAll();
                        SpannerApp.SelectedDocument.SelectedPlanogram.SelectObject((PositionObj)((Grid)sender).DataContext);

                        // Selecting an object while another tab is open would show nothing, so the
                        // front view is brought forward.
                        if (!TabItem_FrontView.IsSelected && !TabItem_3DView.IsSelected)
                        {
                            // Not viewing a planogram...
                            TabItem_FrontView.IsSelected = true;
                        }
                        // This locate handler marks the press handled; the fitting and
                        // point-of-sale handlers below do not.
                        e.Handled = true;
                    }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }


        /// <summary>
        /// Unlike the position and point-of-sale handlers, a fitting is located only on a double
        /// click (ClickCount above 1).
        /// </summary>
        private void Grid_LocateFitting_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ClickCount > 1 && sender is Grid && ((Grid)sender).DataContext is FittingObj)
                {
                    if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                    {
                        SpannerApp.SelectedDocument.SelectedPlanogram.DeSelectAll();
                        SpannerApp.SelectedDocument.SelectedPlanogram.SelectObject((FittingObj)((Grid)sender).DataContext);

                        if (!TabItem_FrontView.IsSelected && !TabItem_3DView.IsSelected)
                        {
                            // Not viewing a planogram...
                            TabItem_FrontView.IsSelected = true;
                        }
                    }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>
        /// Selects the clicked point of sale on any mouse press, clearing the current selection
        /// first.
        /// </summary>
        private void Grid_LocatePointOfSale_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Grid && ((Grid)sender).DataContext is PointOfSaleObj)
                {
                    if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                    {
                        SpannerApp.SelectedDocument.SelectedPlanogram.DeSelectAll();
                        SpannerApp.SelectedDocument.SelectedPlanogram.SelectObject((PointOfSaleObj)((Grid)sender).DataContext);

                        if (!TabItem_FrontView.IsSelected && !TabItem_3DView.IsSelected)
                        {
                            // Not viewing a planogram...
                            TabItem_FrontView.IsSelected = true;
                        }
                    }
                }
                
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        private void CollectionViewSource_ExportPPT_Filter(object sender, FilterEventArgs e)
        {
            // Only VisualExportObj items whose Type is exactly "PPT" are shown; the string
            // comparison is case-sensitive.
            e.Accepted = e.Item is VisualExportObj && ((VisualExportObj)e.Item).Type == "PPT";
        }

        private void CollectionViewSource_ExportPDF_Filter(object sender, FilterEventArgs e)
        {
            // Same as the PPT filter, for Type "PDF".
            e.Accepted = e.Item is VisualExportObj && ((VisualExportObj)e.Item).Type == "PDF";
        }

        /// <summary>
        /// The item's Tag names the action and its DataContext is the planogram it applies to;
        /// unknown tags are ignored. Edit, Delete, Clone and Paste need a selected document, while
        /// Cut, Copy and New Window do not.
        /// </summary>
        private void MenuItem_PlanogramContextMenu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if(sender is MenuItem)
                {
                    MenuItem mnuI = (MenuItem)sender;

                    if(mnuI.Tag != null && mnuI.Tag is string && mnuI.DataContext is PlanogramObj)
                    {
                        string? ConMnu = (string)mnuI.Tag;
                        PlanogramObj plnObj = (PlanogramObj)mnuI.DataContext;

                        switch (ConMnu)
                        {
                            case "Edit":
                                if (SpannerApp.SelectedDocument != null)
                                {
                                    SpannerApp.SelectedDocument.EditPlanogram(plnObj);
                                }
                                break;
                            case "Delete":
                                if (SpannerApp.SelectedDocument != null)
                                {
                                    SpannerApp.SelectedDocument.DeletePlanogram(plnObj);
                                }
                                break;
                            case "Clone":
                                if (SpannerApp.SelectedDocument != null)
                                {
                                    SpannerApp.SelectedDocument.ClonePlanogram(plnObj);
                                }
                                break;
                            case "Cut":
                                SpannerApp.CopyPlanogram(plnObj);
                                // Cut and Copy both copy the planogram to the clipboard; only the
                                // recorded clipboardMode tells them apart.
                                SpannerApp.clipboardMode = "Cut";
                                break;
                            case "Copy":
                                SpannerApp.CopyPlanogram(plnObj);
                                SpannerApp.clipboardMode = "Copy";
                                break;
                            case "Paste":
                                // The same clipboard test is used to show or hide the Paste item
                                // when the menu opens, so Paste acts only when it was offered.
                                if (SpannerApp.SelectedDocument != null && SpannerApp.SpannerClipboard.Count > 0 && SpannerApp.ClipboardTypeIndex == 6)
                                {
                                    SpannerApp.PasteSpannerClipboard();
                                }
                                break;
                            case "New Window":
                                // Opens a separate window for this planogram, whatever document is
                                // selected.
                                new PlanogramView(plnObj).Show();
                                break;
                        }
                    }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>
        /// Runs each time the menu opens, so the Paste item tracks the clipboard as it is now. A
        /// menu with no item tagged "Paste" is left unchanged.
        /// </summary>
        private void ContextMenu_PlanogramContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                if(sender is ContextMenu)
                {
                    ContextMenu conMnu = sender as ContextMenu;
                    // Hide the paste if clipboard doesn't contain any planograms

                    if (conMnu.Items.OfType<MenuItem>().Any(mnuI => mnuI.Tag != null && mnuI.Tag is string && (string)mnuI.Tag == "Paste"))
                    {
                        MenuItem pasteMnu = conMnu.Items.OfType<MenuItem>().First(mnuI => mnuI.Tag != null && mnuI.Tag is string && (string)mnuI.Tag == "Paste");
                        if(SpannerApp.SpannerClipboard.Count > 0 && SpannerApp.ClipboardTypeIndex == 6)
                        {
                            pasteMnu.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            pasteMnu.Visibility = Visibility.Collapsed;
                        }

                    }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>
        /// Rows are tuples whose Item2 is a key and whose Item3 is a list. With no document, every
        /// row is hidden. The "+" row with no list is always shown. Other rows are shown only when
        /// their key is one of the document's ClassificationHeadings, e.g. headings ["Brand"] show
        /// a "Brand" row and hide a "Colour" row.
        /// </summary>
        private void CollectionViewSource_CustomClassificationHighlights_Filter(object sender, FilterEventArgs e)
        {
            if (SpannerApp.SelectedDocument == null)
            {
                e.Accepted = false;
                return;
            }
            if (e.Item is Tuple<string, string, List<StringStringObj>>)
            {
                Tuple<string, string, List<StringStringObj>> tpl = e.Item as Tuple<string, string, List<StringStringObj>>;


                if (tpl.Item2 == "+" && tpl.Item3 == null)
                {
                    e.Accepted = true;
                }
                // yep it's allowed but only if there's at least 1 custom tuple in the customs list
                else if (tpl.Item2 == "_" && tpl.Item3 == null && SpannerApp.CustomClassificationHighlights.Where(cch => !string.IsNullOrEmpty(cch.Item2) && cch.Item2 != "+" && cch.Item2 != "_").Count() > 0)
                {
                    e.Accepted = true;
                }
                else
                {
                    // A "+" or "_" row that has a list is judged here like any other key.
                    e.Accepted = !string.IsNullOrEmpty(tpl.Item2) && SpannerApp.SelectedDocument.ClassificationHeadings.Contains(tpl.Item2);
                }
            }
            else
            {
                e.Accepted = false;
            }
        }

        private void JellyButton_PasteImageResource_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Does nothing when no document is selected.
                if (SpannerApp.SelectedDocument != null) { SpannerApp.SelectedDocument.PasteImageResource(); }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        private void MenuItem_ImageResourcesContextMenu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if(sender is MenuItem && SpannerApp.SelectedDocument != null)
                {
                    MenuItem mnuI = sender as MenuItem;
                    // The menu item's Tag is passed through unchanged as the action name, and its
                    // DataContext must be the image itself.
                    if (mnuI.Tag != null && mnuI.Tag is string && mnuI.DataContext != null && mnuI.DataContext is BitmapSource)
                    {
                        string tag = (string)mnuI.Tag;
                        BitmapSource bSrc = (BitmapSource)mnuI.DataContext;

                        SpannerApp.SelectedDocument.ChangeImageResouce(bSrc, tag); // Copy, Delete or Rename...
                    }
                }
            }
            catch(Exception ex) { SpannerApp.ProcessError(ex); }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Requests from a local MCP client (the bridge) are taken from here on.
                AIObjects.StartMcpFileWatcher();
                // The AI's application context names the work area tab shown from the start (its SelectionChanged came before SpannerApp).
                if (SpannerApp != null) SpannerApp.ActiveMainTab = (TabControl_Main.SelectedItem as TabItem)?.Header as string ?? string.Empty;
                // user specified software mode for visual rendering...
                if (Spanner2.Properties.Settings.Default.DefaultVisualRender == "Software")
                {
                    // ProcessRenderMode applies to the whole process, so every window renders in
                    // software from here on. The two property changes let bindings on the graphics
                    // mode show the new state.
                    System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                    if(SpannerApp != null) { SpannerApp.CallPropertyChanged(nameof(SpannerApp.GraphicsMode)); SpannerApp.CallPropertyChanged(nameof(SpannerApp.GraphicsModeIndex)); }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// With no documents open, every entry is shown, including non-tuple items. Otherwise Item2
        /// is the file path: entries already open are hidden, and so is a ".spnnr" path when an
        /// open ".spanner" file has the same path without its extension.
        /// </summary>
        private void CollectionViewSource_RecentFiles_Filter(object sender, FilterEventArgs e)
        {
            if (SpannerApp.Documents.Count == 0)
            {
                e.Accepted = true;
            }
            else if (e.Item is Tuple<string, string>)
            {
                Tuple<string, string> tpl = e.Item as Tuple<string, string>;
                // filter first on whether this record is already open
                if (SpannerApp.Documents.Any(dc => !string.IsNullOrEmpty(dc.filePath) && dc.filePath == tpl.Item2))
                {
                    e.Accepted = false;
                }
                else if (tpl.Item2.EndsWith(".spnnr"))
                {
                    e.Accepted = true;
                    foreach(string fp in SpannerApp.Documents.Where(dc=> !string.IsNullOrEmpty(dc.filePath) && dc.filePath.EndsWith(".spanner")).Select(dc=>dc.filePath))
                    {
                        // Each extension is removed by its length, 8 for ".spanner" and 6 for
                        // ".spnnr". For example, an open "plan.spanner" and a recent "plan.spnnr"
                        // both become "plan", so the recent entry is hidden. The comparison is
                        // case-sensitive.
                        if (fp.Substring(0, fp.Length - 8) == tpl.Item2.Substring(0, tpl.Item2.Length - 6))
                        {
                            e.Accepted = false;
                        }
                    }
                }
                else
                {
                    e.Accepted = true;
                }
            }
            else
            {
                e.Accepted = false;
            }
        }

        /// <summary>
        /// Uses the window's SelectedPlanogram rather than the document's, and selects the clicked
        /// bay on any mouse press.
        /// </summary>
        private void StackPanel_LocateBay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if(sender is StackPanel && SelectedPlanogram != null)
                {
                    StackPanel stackP = sender as StackPanel;
                    if(stackP.DataContext is BayObj)
                    {
                        SelectedPlanogram.DeSelectAll();
                        SelectedPlanogram.SelectObject((BayObj)stackP.DataContext);
                    }
                }
            }
            catch(Exception ex) { SpannerApp.ProcessError(ex); }
        }

        private void Border_ProductNavigatorSort_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if(sender is Border)
                {
                    // A single click does nothing; only a double click sorts.
                    if (e.ClickCount > 1) // Double Click
                    {
                        SortProductsByName();
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Returns true when any sort description on the products view is on "Name", whatever its
        /// direction or other sort keys. It returns false when the resource or its View is missing.
        /// </summary>
        public bool ProductsSortedByName()
        {
            object resource = Resources["SelectedDocumentProducts"];
            if (resource != null && resource is CollectionViewSource)
            {
                CollectionViewSource cvt = (CollectionViewSource)resource;
                
                if (cvt.View != null && cvt.View.SortDescriptions != null)
                {
                    return cvt.View.SortDescriptions.Any(sd=>sd.PropertyName == "Name");
                }
            }
            return false;
        }

        #endregion
    }
}
