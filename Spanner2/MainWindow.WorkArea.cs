#pragma warning disable 1591

namespace Spanner2 {
    using Spanner2;
    using System;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.TextFormatting;
    using System.Windows.Shapes;
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window {

        /// <summary>
        /// UpdateBinding
        /// </summary>
        public void UpdateBinding(PhysicalObj obj, string propertyName) {
            try {
                // Only the first selected object is refreshed, and only when it is obj. Updates
                // for other objects are ignored.
                if ((this.SpannerApp.SelectedDocument != null)) {
                    if ((((this.SpannerApp.SelectedDocument.SelectedPlanogram != null) 
                                && (this.SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject.Count > 0)) 
                                && (this.SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0] == obj))) {
                        // ContainerFromItem returns null when no container has been generated for
                        // obj. The type test below then skips the update.
                        DependencyObject mvisCont = this.ItemsControl_SelectedObject.ItemContainerGenerator.ContainerFromItem(obj);
                        if ((mvisCont is ContentPresenter)) {
                            // GetChild throws if the presenter has no visual child yet. The catch
                            // below absorbs that along with any missing binding.
                            DependencyObject visCont = VisualTreeHelper.GetChild((mvisCont as ContentPresenter), 0);
                            if ((visCont is Grid)) {
                                // Only the first Grid child is searched for the matching control.
                                System.Collections.Generic.List<Grid> cons = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<Grid>((visCont as Grid).Children));
                                if ((cons.Count > 0)) {
                                    // A control matches when its string Tag equals propertyName
                                    // exactly, or equals it case-insensitively once spaces are
                                    // removed from the Tag. For example, the Tag "Unit Width"
                                    // matches "unitwidth" and "UnitWidth".
                                    FrameworkElement cont = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<FrameworkElement>(cons[0].Children), (FrameworkElement fn) => ((fn.Tag != null) 
                                                    && ((fn.Tag is string) 
                                                    && ((((string)(fn.Tag)) == propertyName) 
                                                    || string.Equals(((string)(fn.Tag)).Replace(" ", string.Empty), propertyName, System.StringComparison.OrdinalIgnoreCase)))));
                                    if ((cont != null)) {
                                        switch (cont) {
                                            case var @case when (cont is ColourPicker):
                                                ColourPicker colPic = ((ColourPicker)(@case));
                                                BindingExpression be1 = ((BindingExpression)(colPic.GetBindingExpression(ColourPicker.ColourProperty)));
                                                // UpdateTarget re-reads the bound source value into
                                                // the picker. Nothing is written back to obj.
                                                be1.UpdateTarget();
                                                break;
                                            case var case1 when (cont is TextBox):
                                                TextBox tb = ((TextBox)(case1));
                                                BindingExpression be = ((BindingExpression)(tb.GetBindingExpression(TextBox.TextProperty)));
                                                be.UpdateTarget();
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex) {
                // HANDLED: Can throw an exceptioin if binding expression is not found
            }
        }

        /// <summary>
        /// Border_NewBay_MouseEnter
        /// </summary>
        private void Border_NewBay_MouseEnter(object sender, MouseEventArgs e) {
            try {
                DpiScale dpiInfo = VisualTreeHelper.GetDpi(this);
                // The pop-up grid is placed 25 px left of the border's left edge in window
                // coordinates, clamped at 0. For example, X = 100 gives a left margin of 75, and X
                // = 10 gives 0.
                Point p = Border_NewBay.TransformToAncestor(this).Transform(new Point(0, 0));
                Grid_NewBay.Margin = new Thickness(Math.Max(0, (p.X - 25)), -2, 0, 0);
                Grid_NewBay.Visibility = Visibility.Visible;
            }
            catch (System.Exception ex) {
                this.SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Border_NewShelf_MouseEnter
        /// </summary>
        private void Border_NewShelf_MouseEnter(object sender, MouseEventArgs e) {
            try {
                DpiScale dpiInfo = VisualTreeHelper.GetDpi(this);
                Point p = Border_NewShelf.TransformToAncestor(this).Transform(new Point(0, 0));
                Grid_NewShelf.Margin = new Thickness(Math.Max(0, (p.X - 25)), -2, 0, 0);
                Grid_NewShelf.Visibility = Visibility.Visible;
            }
            catch (System.Exception ex) {
                this.SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Border_NewPointOfSale_MouseEnter
        /// </summary>
        private void Border_NewPointOfSale_MouseEnter(object sender, MouseEventArgs e) {
            try {
                DpiScale dpiInfo = VisualTreeHelper.GetDpi(this);
                Point p = Border_NewPointOfSale.TransformToAncestor(this).Transform(new Point(0, 0));
                Grid_NewPointOfSale.Margin = new Thickness(Math.Max(0, (p.X - 25)), -2, 0, 0);
                Grid_NewPointOfSale.Visibility = Visibility.Visible;
            }
            catch (System.Exception ex) {
                this.SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Border_RunAutomation_MouseEnter
        /// </summary>
        private void Border_RunAutomation_MouseEnter(object sender, MouseEventArgs e) {
            try {
                DpiScale dpiInfo = VisualTreeHelper.GetDpi(this);
                Point p = Border_Automation.TransformToAncestor(this).Transform(new Point(0, 0));
                Grid_RunAutomation.Margin = new Thickness(Math.Max(0, (p.X - 25)), -2, 0, 0);
                Grid_RunAutomation.Visibility = Visibility.Visible;
            }
            catch (System.Exception ex) {
                this.SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// NewBay_MouseLeave
        /// </summary>
        private void NewBay_MouseLeave(object sender, MouseEventArgs e) {
            try {
                // The pop-up collapses only when the pointer is over neither the border nor the
                // pop-up grid. Moving from the border onto the pop-up keeps it open.
                if (((Grid_NewBay.IsMouseOver == false) 
                            && (Border_NewBay.IsMouseOver == false))) {
                    Grid_NewBay.Visibility = Visibility.Collapsed;
                }
            }
            catch (System.Exception ex) {
                this.SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// NewShelf_MouseLeave
        /// </summary>
        private void NewShelf_MouseLeave(object sender, MouseEventArgs e) {
            try {
                // The pop-up collapses only when the pointer is over neither the border nor the
                // pop-up grid, as for the new-bay pop-up.
                if (((Grid_NewShelf.IsMouseOver == false) 
                            && (Border_NewShelf.IsMouseOver == false))) {
                    Grid_NewShelf.Visibility = Visibility.Collapsed;
                }
            }
            catch (System.Exception ex) {
                this.SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// NewPointOfSale_MouseLeave
        /// </summary>
        private void NewPointOfSale_MouseLeave(object sender, MouseEventArgs e) {
            try {
                // The pop-up collapses only when the pointer is over neither the border nor the
                // pop-up grid, as for the new-bay pop-up.
                if (((Grid_NewPointOfSale.IsMouseOver == false) 
                            && (Border_NewPointOfSale.IsMouseOver == false))) {
                    Grid_NewPointOfSale.Visibility = Visibility.Collapsed;
                }
            }
            catch (System.Exception ex) {
                this.SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// RunAutomation_MouseLeave
        /// </summary>
        private void RunAutomation_MouseLeave(object sender, MouseEventArgs e) {
            try {
                // The pop-up collapses only when the pointer is over neither Border_Automation nor
                // the pop-up grid.
                if (((Grid_RunAutomation.IsMouseOver == false) 
                            && (Border_Automation.IsMouseOver == false))) {
                    Grid_RunAutomation.Visibility = Visibility.Collapsed;
                }
            }
            catch (System.Exception ex) {
                this.SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// TabControl_MainWorkArea_SelectionChanged
        /// </summary>
        private void TabControl_MainWorkArea_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            try {
                if ((sender is TabControl)) {
                    TabControl tabCont = (sender as TabControl);
                    // The AI's application context names the work area tab shown (a combo inside a tab raises this while the
                    // window is built, before SpannerApp is made).
                    if (SpannerApp != null) SpannerApp.ActiveMainTab = (tabCont.SelectedItem as TabItem)?.Header as string ?? string.Empty;
                    if ((tabCont.SelectedItem == this.TabItem_3DView)) {
                        if (this.SelectedPlanogramNotNull) {
                            bool r3DViewOk;
                            // Plans with more than 50000 stock units ask for confirmation before
                            // the 3D view is drawn.
                            if ((this.SelectedPlanogram.UnitsStock > 50000)) {
                                r3DViewOk = ((System.Windows.MessageBox.Show(((this.SelectedPlanogram.UnitsStock + (" " + (SpannerLanguage.Objects + (" " + (SpannerLanguage.to + (" " + (SpannerLanguage.Render + ("\r\n" + (SpannerLanguage.Continue + "?")))))))))), (SpannerLanguage.Large + (" " + SpannerLanguage.Render)), MessageBoxButton.OKCancel)) 
                                            == MessageBoxResult.OK);
                            }
                            else {
                                r3DViewOk = true;
                            }
                            if (r3DViewOk) {
                                // A ViewPointX of zero is treated as unset. It becomes half of the
                                // last bay's X2, or, with no bays, the midpoint of Left64 and
                                // Right64. For example, Left64 = 0 and Right64 = 1000 gives 500.
                                if ((this.SelectedPlanogram.ViewPointX == 0)) {
                                    this.SelectedPlanogram.ViewPointX = ((this.SelectedPlanogram.Bays.Count > 0) 
                                                ? (System.Linq.Enumerable.Last(this.SelectedPlanogram.Bays).X2 / 2) : ((this.SelectedPlanogram.Right64 / 2) + (this.SelectedPlanogram.Left64 / 2)));
                                }
                                if ((this.SelectedPlanogram.Is3DInitialised == false)) {
                                    this.SelectedPlanogram.Is3DInitialised = true;
                                }
                                this.SelectedPlanogram.ReDraw3D();
                                // Both keyboard focus and logical focus go to the 3D content, so
                                // key presses reach it straight after the tab opens.
                                Keyboard.Focus(this.Grid_3DViewContent);
                                this.Grid_3DViewContent.Focus();
                            }
                            else {
                                // Declining the large render switches back to the front view. That
                                // selection change raises this handler again for the front view
                                // tab.
                                tabCont.SelectedItem = this.TabItem_FrontView;
                            }
                        }
                    }
                    else if ((tabCont.SelectedItem == this.TabItem_Report)) {
                        // A table group is only chosen automatically when the group combo has no
                        // selection and at least one table exists. Otherwise the report is just
                        // refreshed.
                        if (((SpannerApp.Tables.Count > 0) 
                                    && (this.ComboBox_TableGroup.SelectedIndex == -1))) {
                            TableDefinitionObj selTable = SpannerApp.SelectedParentTable;
                            if ((selTable == null)) {
                                // With no selected parent table, the choices are tried in this
                                // order: the first favourite table, provided group 1 is named
                                // "Favourites"; then the first table of type "Product"; then the
                                // first table.
                                if (((((SpannerApp.favouriteTables != null) 
                                                && (SpannerApp.favouriteTables.Count > 0)) 
                                                && System.Linq.Enumerable.Any(SpannerApp.Tables, (TableDefinitionObj tbl) => SpannerApp.favouriteTables.Contains(tbl.ID))) 
                                                && ((SpannerApp.TableGroups.Count > 1) 
                                                && (SpannerApp.TableGroups[1] == "Favourites")))) {
                                    this.ComboBox_TableGroup.SelectedIndex = 1;
                                    SpannerApp.SelectedParentTable = System.Linq.Enumerable.First(SpannerApp.Tables, (TableDefinitionObj tbl) => SpannerApp.favouriteTables.Contains(tbl.ID));
                                    SpannerApp.RefreshReportIfShown();
                                }
                                else if (System.Linq.Enumerable.Any(SpannerApp.Tables, (TableDefinitionObj tbl) => (tbl.TableType == "Product"))) {
                                    this.ComboBox_TableGroup.SelectedIndex = SpannerApp.TableGroups.IndexOf(System.Linq.Enumerable.First(SpannerApp.Tables, (TableDefinitionObj tbl) => (tbl.TableType == "Product")).TableMajorGroup);
                                    SpannerApp.SelectedParentTable = System.Linq.Enumerable.First(SpannerApp.Tables, (TableDefinitionObj tbl) => (tbl.TableType == "Product"));
                                    SpannerApp.RefreshReportIfShown();
                                }
                                else if ((SpannerApp.Tables.Count > 0)) {
                                    this.ComboBox_TableGroup.SelectedIndex = SpannerApp.TableGroups.IndexOf(System.Linq.Enumerable.First(SpannerApp.Tables).TableMajorGroup);
                                    SpannerApp.SelectedParentTable = System.Linq.Enumerable.First(SpannerApp.Tables);
                                    SpannerApp.RefreshReportIfShown();
                                }
                            }
                            else if (((((SpannerApp.favouriteTables != null) 
                                            && SpannerApp.favouriteTables.Contains(selTable.ID)) 
                                            && (SpannerApp.TableGroups.Count > 1)) 
                                            && (SpannerApp.TableGroups[1] == "Favourites"))) {
                                this.ComboBox_TableGroup.SelectedIndex = 1;
                                SpannerApp.RefreshReportIfShown();
                            }
                            else if (SpannerApp.TableGroups.Contains(selTable.TableMajorGroup)) {
                                this.ComboBox_TableGroup.SelectedIndex = SpannerApp.TableGroups.IndexOf(selTable.TableMajorGroup);
                                SpannerApp.RefreshReportIfShown();
                            }
                            else if (SpannerApp.TableGroups.Contains("Product")) {
                                this.ComboBox_TableGroup.SelectedIndex = SpannerApp.TableGroups.IndexOf("Product");
                                if ((selTable.TableType == "Product")) {
                                    SpannerApp.RefreshReportIfShown();
                                }
                                else {
                                    SpannerApp.SelectedParentTable = System.Linq.Enumerable.First(SpannerApp.Tables, (TableDefinitionObj tbl) => (tbl.TableType == "Product"));
                                    SpannerApp.RefreshReportIfShown();
                                }
                            }
                            else if ((SpannerApp.TableGroups.Count > 0)) {
                                this.ComboBox_TableGroup.SelectedIndex = 0;
                                // When group 0 is the "All" entry, the first table of any group is
                                // chosen. Otherwise the first table whose major group is group 0
                                // is chosen.
                                if ((SpannerApp.TableGroups[0] == SpannerLanguage.All)) {
                                    SpannerApp.SelectedParentTable = System.Linq.Enumerable.First(SpannerApp.Tables);
                                    SpannerApp.RefreshReportIfShown();
                                }
                                else {
                                    SpannerApp.SelectedParentTable = System.Linq.Enumerable.First(SpannerApp.Tables, (TableDefinitionObj tbl) => (tbl.TableMajorGroup == SpannerApp.TableGroups[0]));
                                    SpannerApp.RefreshReportIfShown();
                                }
                            }
                        }
                        else {
                            SpannerApp.RefreshReportIfShown();
                        }
                        this.Button_RefreshSelectedParentReport.Focus();
                    }
                    else if ((tabCont.SelectedItem == this.TabItem_ComparePlans)) {
                        if ((SpannerApp.SelectedDocument != null)) {
                            SpannerApp.SelectedDocument.RefreshComparisonDisplay();
                        }
                    }
                    else if ((((tabCont.SelectedItem == this.TabItem_Graph) 
                                && (SpannerApp.SelectedDocument != null)) 
                                && (SpannerApp.SelectedGraph != null))) {
                        SpannerApp.SelectedGraph.Refresh(SpannerApp.SelectedDocument);
                    }
                    // The quick-edit area applies only to tabs other than Report, Compare Plans
                    // and Graph. Both dependent properties are raised so their bindings re-read
                    // this flag.
                    SpannerApp.quickEditVisible = ((((tabCont.SelectedItem != this.TabItem_Report) 
                                && (tabCont.SelectedItem != this.TabItem_ComparePlans)) 
                                && (tabCont.SelectedItem != this.TabItem_Graph)));
                    SpannerApp.CallPropertyChanged("QuickEditGridSplitterVisibility");
                    SpannerApp.CallPropertyChanged("QuickEditHeight");
                }
            }
            catch (System.Exception ex) {
                SpannerApp.ProcessError(ex);
            }
        }

        private async void Button_Test_Click(object sender, RoutedEventArgs e) {
            try {
                // Any exception from the import, including one thrown by the dialog, is passed to
                // ProcessError.
                this.RunClassificationsImport();
            }
            catch (System.Exception ex) {
                SpannerApp.ProcessError(ex);
            }
        }

        private void RunClassificationsImport() {
            // Without a selected document, nothing is shown. Cancelling the file dialog also
            // leaves everything unchanged.
            if ((this.SpannerApp.SelectedDocument != null)) {
                string fileName;
                Microsoft.Win32.OpenFileDialog od = new Microsoft.Win32.OpenFileDialog();
                od.Title = ((SpannerLanguage.Select + (" Excel " + (SpannerLanguage.File + (" " + (SpannerLanguage.to + (" " + SpannerLanguage.Import)))))));
                od.AddExtension = true;
                od.Filter = ("Excel " + (SpannerLanguage.Files + " (*.xlsx)| *.xlsx"));
                od.DefaultExt = "xlsx";
                if (od.ShowDialog().GetValueOrDefault()) {
                    fileName = od.FileName;
                    // The progress bar is reset both before and after the import window, so a run
                    // that stops partway leaves no partial progress showing.
                    this.UpdateProgressBar(0);
                    ClassificationImport win = new ClassificationImport(fileName, this.SpannerApp.SelectedDocument);
                    win.Owner = this;
                    // ShowDialog is modal and returns only when the import window closes. Setting
                    // Owner ties that window to this one.
                    win.ShowDialog();
                    this.UpdateProgressBar(0);
                }
            }
        }

        /// <summary>
        /// Grid_FrontOnDrawingsParent_MouseMove
        /// </summary>
        private void Grid_FrontOnDrawingsParent_MouseMove(object sender, MouseEventArgs e) {
            try {
                // The dragable flag is set only by FrontOnDrawings_PreviewMouseDown. Drop and
                // Escape clear it, so a drag needs a fresh left press on the drawing grid.
                if (((e.LeftButton == MouseButtonState.Pressed) 
                            && this.dragable 
                            && (SpannerApp.SelectedDocument != null) 
                            && (SpannerApp.SelectedDocument.SelectedPlanogram != null))) {
                    // Get the current mouse position
                    System.Windows.Vector diff = (this.dragStartPoint - e.GetPosition(this.Grid_FrontOnDrawings));
                    // A drag only starts once the pointer has moved beyond the system drag
                    // threshold on either axis. Smaller movements are still treated as part of a
                    // click.
                    if (((Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance) 
                                || (Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))) {
                        // A drag is only started when exactly one object is in SelectedObject.
                        if (((SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Count > 0) 
                                    && (SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject.Count == 1))) {
                            DataObject dataObj = new DataObject();
                            // An Ellipse under the pointer is treated as a resize handle. Its Tag
                            // is passed on unchanged as the resize direction.
                            if (((e.OriginalSource != null) 
                                        && (e.OriginalSource is Ellipse))) {
                                Ellipse resizeEllipse = (e.OriginalSource as Ellipse);
                                dataObj.SetData("Action", "ReSize");
                                dataObj.SetData("ReSizeDirection", resizeEllipse.Tag);
                            }
                            else {
                                dataObj.SetData("Action", "Move");
                            }
                            // The drop and drag-over handlers read this value as a type code: 2
                            // routes to the fitting methods, 3 or 5 to the position methods, and 4
                            // to the point-of-sale methods. Any other value is ignored there.
                            dataObj.SetData("SelectedObjectType", SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0].typeIndex);
                            dataObj.SetData("DragStartPoint", this.dragStartPoint);
                            Point gridOff = this.Grid_FrontOnDrawings.TranslatePoint(new System.Windows.Point(0, 0), this.Grid_FrontOnDrawingsParent);
                            dataObj.SetData("GridOffsetX", gridOff.X);
                            // The Y offset is measured up from the parent's bottom: the parent's
                            // height, minus the scaled grid height, minus the grid's top offset.
                            // For example, 800 - (600 × 1) - 100 = 100.
                            dataObj.SetData("GridOffsetY", ((this.Grid_FrontOnDrawingsParent.ActualHeight 
                                                - (this.Grid_FrontOnDrawings.ActualHeight * SpannerApp.SelectedDocument.SelectedPlanogram.PlanScale)) 
                                                - gridOff.Y));
                            // This converts pixels at 96 per inch into plan units at 25400 per
                            // inch, offset from the plan's left edge. For example, a start point
                            // at X = 48 px with Left64 = 0 gives 12700.
                            double x = (((25400D * this.dragStartPoint.X) / 96) + SpannerApp.SelectedDocument.SelectedPlanogram.Left64);
                            // Screen Y grows downward, so the converted distance is subtracted
                            // from Top64. For example, Y = 96 px with Top64 = 100000 gives 74600.
                            double y = (SpannerApp.SelectedDocument.SelectedPlanogram.Top64 - ((25400D * this.dragStartPoint.Y) / 96));
                            dataObj.SetData("SpannerStartX", x);
                            dataObj.SetData("SpannerStartY", y);
                            // A fitting drag also carries the object returned by
                            // MinimumVerticalFacingsObject and its encapsulate X and Y. It lists
                            // the fitting plus all of its positions under IgnoreObjects.
                            if ((SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0] is FittingObj)) {
                                FittingObj fit = (SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObject[0] as FittingObj);
                                PhysicalObj minFacPhysObj = fit.MinimumVerticalFacingsObject();
                                dataObj.SetData("MinimumVerticalFacingsObject", minFacPhysObj);
                                dataObj.SetData("MinimumVerticalFacingsObjectX", minFacPhysObj.encapsulate.X);
                                dataObj.SetData("MinimumVerticalFacingsObjectY", minFacPhysObj.encapsulate.Y);
                                System.Collections.Generic.List<PhysicalObj> objs = new System.Collections.Generic.List<PhysicalObj> { fit };
                                objs.AddRange(fit.Positions);
                                dataObj.SetData("IgnoreObjects", objs);
                            }
                            // DoDragDrop needs a DependencyObject as its source. When the original
                            // source is not one, a new, unattached Rectangle stands in. The call
                            // does not return until the drag ends.
                            if ((e.OriginalSource is DependencyObject)) {
                                DependencyObject d = (e.OriginalSource as DependencyObject);
                                DragDrop.DoDragDrop(d, dataObj, DragDropEffects.Move);
                            }
                            else {
                                DependencyObject d = new System.Windows.Shapes.Rectangle();
                                DragDrop.DoDragDrop(d, dataObj, DragDropEffects.Move);
                            }
                        }
                    }
                }
                else {
                    // With no drag under way, any insert marker or drag rectangle left over from
                    // an earlier drag is hidden.
                    if ((SpannerApp.InsertVisibility == "Visible")) {
                        SpannerApp.InsertVisibility = "Collapsed";
                    }
                    if ((SpannerApp.DragRectangleVisibility == "Visible")) {
                        SpannerApp.DragRectangleVisibility = "Collapsed";
                    }
                    if (this.SelectedPlanogramNotNull) {
                        // The hover test only runs when a point of sale has DisAppear set or a
                        // fitting is of type "Chest".
                        if (System.Linq.Enumerable.Any(this.SelectedPlanogram.PointsOfSale, (PointOfSaleObj ps) => ps.DisAppear) 
                                    || System.Linq.Enumerable.Any(this.SelectedPlanogram.Fittings, (FittingObj ft) => (ft.FittingType == "Chest"))) {
                            System.Windows.Point p = e.GetPosition(this.Grid_FrontOnDrawings);
                            // This is the same pixel-to-plan conversion as the drag start, but
                            // Convert.ToInt64 rounds to the nearest whole unit (ties go to even).
                            // For example, X = 1 px is 264.58, which becomes 265.
                            long x = (Convert.ToInt64(((25400D * p.X) / 96)) + SpannerApp.SelectedDocument.SelectedPlanogram.Left64);
                            long y = ((SpannerApp.SelectedDocument.SelectedPlanogram.Top64 - Convert.ToInt64(((25400D * p.Y) / 96))));
                            this.SelectedPlanogram.DisAppearance2D(x, y);
                        }
                    }
                }
            }
            catch (System.Exception ex) {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Grid_General_Drop
        /// </summary>
        private void Grid_General_Drop(object sender, DragEventArgs e) {
            try {
                if ((e.Data is DataObject) 
                            && ((SpannerApp.SelectedDocument != null) 
                            && (SpannerApp.SelectedDocument.SelectedPlanogram != null))) {
                    DataObject doj = ((DataObject)(e.Data));
                    object action = doj.GetData("Action");
                    if (((action is string) 
                                && !string.IsNullOrEmpty(((string)(action))))) {
                        // "Position in Chest Move" is routed here on drop, but DragOver does not
                        // route it. Such a drag gets no 2D drag feedback while it moves.
                        if ((((string)(action) == "Move") 
                                    || (((string)(action) == "AddProduct") 
                                    || ((string)(action) == "Position in Chest Move")))) {
                            object selObjTypeObj = doj.GetData("SelectedObjectType");
                            if (((selObjTypeObj != null) 
                                        && (selObjTypeObj is int))) {
                                switch (((int)(selObjTypeObj))) {
                                    case 2:
                                        SpannerApp.SelectedDocument.SelectedPlanogram.DropFitting(doj);
                                        break;
                                    case 3:
                                    case 5:
                                        SpannerApp.SelectedDocument.SelectedPlanogram.DropPosition(doj);
                                        break;
                                    case 4:
                                        SpannerApp.SelectedDocument.SelectedPlanogram.DropPointOfSaleMove(doj);
                                        break;
                                }
                            }
                        }
                        else if (((string)(action) == "ReSize")) {
                            object selObjTypeObj = doj.GetData("SelectedObjectType");
                            // Resizing is only handled for type code 4. A resize drop with any
                            // other type does nothing.
                            if (((selObjTypeObj != null) 
                                        && ((selObjTypeObj is int) 
                                        && (((int)(selObjTypeObj)) == 4)))) {
                                SpannerApp.SelectedDocument.SelectedPlanogram.DropPointOfSaleReSize(doj);
                            }
                        }
                    }
                }
                // This is cleared after every drop, including drops whose data was not recognised.
                this.dragable = false;
            }
            catch (System.Exception ex) {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// FrontOnDrawings_PreviewMouseDown
        /// </summary>
        private void FrontOnDrawings_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
            try {
                if ((e.LeftButton == MouseButtonState.Pressed)) {
                    // This is a preview (tunnelling) event, so the start point is recorded before
                    // child elements handle the press.
                    this.dragStartPoint = e.GetPosition(this.Grid_FrontOnDrawings);
                    this.dragable = true;
                }
            }
            catch (System.Exception ex) {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Grid_FrontOnDrawingsParent_DragOver
        /// </summary>
        private void Grid_FrontOnDrawingsParent_DragOver(object sender, DragEventArgs e) {
            try {
                if (((SpannerApp.SelectedDocument != null) 
                            && ((SpannerApp.SelectedDocument.SelectedPlanogram != null) 
                            && (e.Data is DataObject)))) {
                    System.Windows.Point p = e.GetPosition(this.Grid_FrontOnDrawings);
                    DataObject doj = ((DataObject)(e.Data));
                    object action = doj.GetData("Action");
                    if (((action is string) 
                                && !string.IsNullOrEmpty(((string)(action))))) {
                        if ((((string)(action) == "Move") 
                                    || ((string)(action) == "AddProduct"))) {
                            object selObjTypeObj = doj.GetData("SelectedObjectType");
                            if (((selObjTypeObj != null) 
                                        && (selObjTypeObj is int))) {
                                switch (((int)(selObjTypeObj))) {
                                    case 2:
                                        SpannerApp.SelectedDocument.SelectedPlanogram.DragFitting2D(doj, p);
                                        break;
                                    case 3:
                                    case 5:
                                        SpannerApp.SelectedDocument.SelectedPlanogram.DragPosition2D(doj, p);
                                        break;
                                    case 4:
                                        SpannerApp.SelectedDocument.SelectedPlanogram.DragPointOfSaleMove2D(doj, p);
                                        break;
                                }
                            }
                        }
                        else if (((string)(action) == "ReSize")) {
                            object selObjTypeObj = doj.GetData("SelectedObjectType");
                            if (((selObjTypeObj != null) 
                                        && ((selObjTypeObj is int) 
                                        && (((int)(selObjTypeObj)) == 4)))) {
                                SpannerApp.SelectedDocument.SelectedPlanogram.DragPointOfSaleReSize2D(doj, p);
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex) {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Grid_FrontOnDrawingsParent_QueryContinueDrag
        /// </summary>
        private void Grid_FrontOnDrawingsParent_QueryContinueDrag(object sender, QueryContinueDragEventArgs e) {
            try {
                // Cancelling on Escape also hides the insert marker and the drag rectangle, and
                // re-formats any point-of-sale resize. Clearing dragable stops the next mouse move
                // from starting another drag.
                if (e.EscapePressed) {
                    if ((SpannerApp.InsertVisibility == "Visible")) {
                        SpannerApp.InsertVisibility = "Collapsed";
                    }
                    if (((SpannerApp.SelectedDocument != null) 
                                && (SpannerApp.SelectedDocument.SelectedPlanogram != null))) {
                        SpannerApp.SelectedDocument.SelectedPlanogram.FormatPointOfSaleResize();
                    }
                    SpannerApp.DragRectangleVisibility = "Collapsed";
                    e.Action = DragAction.Cancel;
                    this.dragable = false;
                }
            }
            catch (System.Exception ex) {
                SpannerApp.ProcessError(ex);
            }
        }
    }
}

#pragma warning restore 1591
