/*
 * Shows one cell of a table and turns mouse and context-menu actions on it into selection, editing
 * or commands on that cell's row, column and table. A shift-click selects the block of rows and
 * the block of columns between the clicked cell and the currently focused row and column. A plain
 * click on a cell that is already focused either runs the column's input command, for Boolean
 * columns, or asks the parent or sub table display to edit the cell; any other click focuses the
 * row and column. Every handler works through the TableCell property and the table's shared
 * IsFocussed and IsSelected flags, and passes exceptions to MainWindow.SharedApp.ProcessError
 * instead of letting them escape.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Drawing;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for CellDisplay.xaml. Loads the data in a cell of a 
    /// tableobj, as a UserControl, and allows either editing the data in the cell,
    /// or selecting the entire row.
    /// </summary>
    public partial class CellDisplay : UserControl
    {
        /// <summary>
        /// The default value is null, so every handler checks TableCell for null before using it; a
        /// change of value runs the static callback, which forwards to the instance handler.
        /// </summary>
        public static readonly DependencyProperty TableCellProperty =
        DependencyProperty.Register("TableCell", typeof(TableCellObj), typeof(CellDisplay),
        new PropertyMetadata(null, new PropertyChangedCallback(OnTableCellChanged)));
        public TableCellObj TableCell
        {
            get { return (TableCellObj)GetValue(TableCellProperty); }
            set { SetValue(TableCellProperty, value); }
        }
        /// <summary>
        /// The callback is static because the metadata needs a delegate that is not tied to one
        /// control, so it casts d back to the CellDisplay whose property changed.
        /// </summary>
        private static void OnTableCellChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as CellDisplay).OnTableCellChanged(e);
        }
        /// <summary>
        /// Nothing is done here; the cell's contents are shown through the XAML bindings on
        /// TableCell, not refreshed in code.
        /// </summary>
        private void OnTableCellChanged(DependencyPropertyChangedEventArgs e)
        {
        }
        public CellDisplay()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Handles the three kinds of click in turn: shift-click range selection, a click on an
        /// already focused cell (command or edit), and a first click that only focuses the row and
        /// column.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (this.TableCell != null)
                {
                    if (this.TableCell.Row.Table.Doc != null)
                    {
                        // The clicked table becomes the application's focus table before anything
                        // else, so it is set even when a later step throws.
                        this.TableCell.Row.Table.Doc.App.focusTable = this.TableCell.Row.Table;
                    }

                    // Either shift key starts a range selection anchored on the row and column
                    // that were focused before this click.
                    if (Keyboard.IsKeyDown(Key.LeftShift) == true || Keyboard.IsKeyDown(Key.RightShift) == true)
                    {
                        var thisRowIndex = this.TableCell.Row.Table.Rows.IndexOf(this.TableCell.Row);
                        // The marker is read before this row's IsFocussed is set further down, so
                        // it is the anchor left by the earlier click.
                        var markerRow = this.TableCell.Row.Table.Rows.FirstOrDefault(rw => rw.IsFocussed == true);
                        int high, low;
                        // With no focused row the range is only the clicked row, so low and high
                        // are both its index.
                        if (markerRow == null)
                        {
                            high = thisRowIndex;
                            low = thisRowIndex;
                        }
                        else
                        {
                            var markerIndex = this.TableCell.Row.Table.Rows.IndexOf(markerRow);
                            // Example: marker row at index 2 and clicked row at index 5 give low 2
                            // and high 5, so rows 2 to 5 become selected whichever one was clicked
                            // first.
                            high = Math.Max(markerIndex, thisRowIndex);
                            low = Math.Min(markerIndex, thisRowIndex);
                        }
                        this.TableCell.Row.IsFocussed = true;

                        var selected = this.TableCell.Row.Table.Rows;
                        for (int i = 0; i < this.TableCell.Row.Table.Rows.Count; i++)
                        {
                            // Every row's flag is overwritten, so rows outside the range lose any
                            // earlier selection.
                            selected[i].IsSelected = (i >= low && i <= high);
                        }

                        /* Selecting the column */
                        int left, right;
                        // The columns repeat the row logic over DocumentColumns, reached through
                        // the column's own table rather than the row's.
                        var thisColumnIndex = this.TableCell.Column.table.DocumentColumns.IndexOf(this.TableCell.Column);

                        var markerColumn = this.TableCell.Column.table.DocumentColumns.FirstOrDefault(clm => clm.IsFocussed == true);
                        if (markerColumn == null)
                        {
                            left = thisColumnIndex;
                            right = thisColumnIndex;
                        }
                        else
                        {
                            var markerIndex = this.TableCell.Column.table.DocumentColumns.IndexOf(markerColumn);
                            // Example: marker column 4 and clicked column 1 give left 1 and right
                            // 4, so columns 1 to 4 are selected.
                            left = Math.Min(markerIndex, thisColumnIndex);
                            right = Math.Max(markerIndex, thisColumnIndex);
                        }
                        this.TableCell.Column.IsFocussed = true;
                        var selectedColumns = this.TableCell.Column.table.DocumentColumns;
                        for (int i = 0; i < this.TableCell.Column.table.DocumentColumns.Count; i++)
                        {
                            selectedColumns[i].IsSelected = (i >= left && i <= right);
                        }
                        /* Move the focus away from the search box, the context help has been
                         * constantly updating and that picks up how many rows are selected in
                         * the table, so it did not update */
                        this.TableCell.Column.table.Doc.App.Main.Button_RefreshSelectedParentReport.Focus();
                    }
                    else
                    {
                        // Only the second click on a cell can run a command: the row and column
                        // must already be focused, the column data must be Boolean and the column
                        // must name an input command.
                        if (this.TableCell.Row.IsFocussed == true
                            && this.TableCell.Column.IsFocussed == true
                            && this.TableCell.Column.columnGetData != null
                            && this.TableCell.Column.columnGetData.dataType == "Boolean"
                            && String.IsNullOrEmpty(TableCell.Column.InputCommand) == false)
                        {
                            /* Invoke the column's input command */
                            {
                                // Only the first word of the table type picks the case, so "Point
                                // of Sale" goes to the "Point" case.
                                switch (this.TableCell.Column.table.TableType.Split(" ")[0])
                                {
                                    case "Product":
                                        // The input command is the name of a public method on
                                        // ProductObj, looked up by reflection; a name with no such
                                        // method does nothing.
                                        if (typeof(ProductObj).GetMethod(this.TableCell.Column.InputCommand) != null)
                                        {
                                            var method = typeof(ProductObj).GetMethod(this.TableCell.Column.InputCommand);
                                            var methodParameters = method.GetParameters();

                                            // Tried in order: no parameters, then one PlanogramObj
                                            // taking the column's single planogram, then one
                                            // PlanogramObj taking the document's selected
                                            // planogram for the Planogram_SelectedListed column;
                                            // each needs exactly one record on the row.
                                            if ((methodParameters == null || methodParameters.Length == 0)
                                                && this.TableCell.Row.records.Count == 1)
                                            {
                                                // The method is called on the row's one record; a
                                                // returned DoingObj is added and done through its
                                                // own document so it can be undone, and any other
                                                // result is ignored.
                                                var doingObj = method.Invoke(this.TableCell.Row.records[0], null);
                                                if (doingObj != null && doingObj is DoingObj)
                                                {
                                                    ((DoingObj)doingObj).doc.AddAndDo((DoingObj)doingObj);
                                                }
                                            }
                                            else if (methodParameters != null
                                                && methodParameters.Length == 1
                                                && methodParameters[0].ParameterType.Name == "PlanogramObj"
                                                && this.TableCell.Row.records.Count == 1
                                                && this.TableCell.Column.columnGetData.planograms != null
                                                && this.TableCell.Column.columnGetData.planograms.Count == 1)
                                            {
                                                /* Invoke with the column's one planogram */
                                                var doingObj = method.Invoke(this.TableCell.Row.records[0], new object[] { this.TableCell.Column.columnGetData.planograms[0] });

                                                // Same handling of the result as the parameterless
                                                // call, now for the column's planogram.
                                                if (doingObj != null && doingObj is DoingObj)
                                                {
                                                    ((DoingObj)doingObj).doc.AddAndDo((DoingObj)doingObj);
                                                }
                                            }
                                            else if (methodParameters != null
                                                && methodParameters.Length == 1
                                                && methodParameters[0].ParameterType.Name == "PlanogramObj"
                                                && this.TableCell.Row.records.Count == 1
                                                && this.TableCell.Column.PropertyName == "Planogram_SelectedListed"
                                                && this.TableCell.Column.table.Doc.SelectedPlanogram != null)
                                            {
                                                /* Invoke with the document's selected planogram */
                                                var doingObj = method.Invoke(this.TableCell.Row.records[0], new object[] { this.TableCell.Column.table.Doc.SelectedPlanogram });

                                                // Same handling of the result, now for the
                                                // document's selected planogram.
                                                if (doingObj != null && doingObj is DoingObj)
                                                {
                                                    ((DoingObj)doingObj).doc.AddAndDo((DoingObj)doingObj);
                                                }
                                            }
                                        }
                                        break;
                                    case "Point":
                                        // Only the Obstructs column of a point of sale row is
                                        // handled here, by calling ChangeObstructusAddUndo on the
                                        // first record.
                                        if (this.TableCell.Column.PropertyName == "Obstructs"
                                            && String.IsNullOrEmpty(this.TableCell.Column.InputCommand) == false)
                                        {
                                            if (this.TableCell.Row.records.Count > 0 && this.TableCell.Row.records[0] is PointOfSaleObj)
                                            {
                                                ((PointOfSaleObj)this.TableCell.Row.records[0]).ChangeObstructusAddUndo();
                                            }
                                        }
                                        break;
                                    case "Fitting":
                                        // A right-button press is skipped, so the flag changes
                                        // only on a left click.
                                        if (this.TableCell.Column.PropertyName == "ExcludeProductReport"
                                            && String.IsNullOrEmpty(this.TableCell.Column.InputCommand) == false
                                            && this.TableCell.Row.records.Count > 0
                                            && this.TableCell.Row.records[0] is FittingObj
                                            && ((FittingObj)this.TableCell.Row.records[0]).Planogram != null
                                            && Mouse.RightButton != MouseButtonState.Pressed)
                                        {
                                            // The document comes from the fitting's planogram,
                                            // which the condition above has checked is not null.
                                            var doc = ((FittingObj)this.TableCell.Row.records[0]).Planogram.Doc;
                                            /* This method does not return a doingObj so we need to add the undo ourselves */
                                            var doingObj = new DoingObj(((FittingObj)this.TableCell.Row.records[0]).Planogram.Doc)
                                            {
                                                // The reference is the inverse of the current flag
                                                // written as "Y" or "N": a fitting now excluded
                                                // gives "N".
                                                doingAction = "Change Exclude from Product Report",
                                                targetObject = this.TableCell.Row.records[0],
                                                doingReference = ((FittingObj)this.TableCell.Row.records[0]).ExcludeProductReport ? "N" : "Y"
                                            };
                                            doc.AddAndDo(doingObj);
                                        }
                                        break;
                                }

                                // This runs after the switch, on the full table type, so "Point of
                                // Sale" tables reach this block too, except the Obstructs column,
                                // which the "Point" case has already handled.
                                if (this.TableCell.Column.table.TableType == "Point of Sale"
                                    && this.TableCell.Column.PropertyName != "Obstructs"
                                    && typeof(PointOfSaleObj).GetMethod(this.TableCell.Column.InputCommand) != null)
                                {
                                    // For point of sale tables the input command is looked up on
                                    // PointOfSaleObj and, with no parameters and one record, run
                                    // and undone in the same way as product commands.
                                    var pointOfSaleMethod = typeof(PointOfSaleObj).GetMethod(this.TableCell.Column.InputCommand);
                                    var pointOfSaleParameters = pointOfSaleMethod.GetParameters();

                                    if ((pointOfSaleParameters == null || pointOfSaleParameters.Length == 0)
                                        && this.TableCell.Row.records.Count == 1)
                                    {
                                        var pointOfSaleDoing = pointOfSaleMethod.Invoke(this.TableCell.Row.records[0], null);
                                        if (pointOfSaleDoing != null && pointOfSaleDoing is DoingObj)
                                        {
                                            ((DoingObj)pointOfSaleDoing).doc.AddAndDo((DoingObj)pointOfSaleDoing);
                                        }
                                    }
                                }
                            }

                        }
                        else
                        {
                            // Clicks on a Path or on a Rectangle tagged "Drop" are left out of
                            // editing, since those parts of the cell belong to the drop-down
                            // handled in Grid_DropDown_MouseUp.
                            if (this.TableCell.Row.IsFocussed == true
                            && this.TableCell.Column.IsFocussed == true
                            && e.OriginalSource is System.Windows.Shapes.Path == false
                            && (e.OriginalSource is System.Windows.Shapes.Rectangle rectangle
                                && rectangle.Tag is string tag
                                && tag == "Drop") == false)
                            {
                                /* Editing the cell */
                                if (this.TableCell.Row.Table.Doc.App.SelectedParentTable != null
                                && this.TableCell.Row.Table.Doc.App.SelectedParentTable == this.TableCell.Row.Table)
                                {
                                    // Editing goes through the display that shows this table,
                                    // parent first then sub table; a table that is neither is not
                                    // edited.
                                    this.TableCell.Row.Table.Doc.App.Main.TableDisplay_ParentTable.EditCell(this.TableCell);

                                }
                                else if (this.TableCell.Row.Table.Doc.App.SelectedSubTable != null
                                && this.TableCell.Row.Table.Doc.App.SelectedSubTable == this.TableCell.Row.Table)
                                {
                                    this.TableCell.Row.Table.Doc.App.Main.TableDisplay_SubTable.EditCell(this.TableCell);
                                }
                            }
                            else
                            {
                                /* Selecting the row or column */
                                this.TableCell.Row.IsFocussed = true;
                                // A first click focuses the cell's row and column and closes any
                                // open editor, so the next click on this cell edits it.
                                this.TableCell.Column.IsFocussed = true;

                                this.ClearEditCell();

                                /* Move the focus away from the search box, the context help has been
                                 * constantly updating and that picks up how many rows are selected in
                                 * the table, so it did not update */
                                this.TableCell.Column.table.Doc.App.Main.Button_RefreshSelectedParentReport.Focus();
                            }

                        }
                        /* Clear the selection of every other row and column */
                        this.TableCell.Row.Table.Rows.ForEach(rw =>
                        {
                            // After a plain click only the clicked row can stay selected; its own
                            // flag is not changed here.
                            if (rw.IsSelected == true && rw != this.TableCell.Row)
                            {
                                rw.IsSelected = false;
                            }
                        });

                        // Columns are cleared the same way, leaving at most the clicked column
                        // selected.
                        foreach (var clm in this.TableCell.Row.Table.DocumentColumns)
                        {
                            if (clm.IsSelected == true && clm != this.TableCell.Column)
                            {
                                clm.IsSelected = false;
                            }
                        }
                    }

                    // Runs after every kind of click, so a table with a SubTableID refreshes the
                    // selected sub table against this table each time.
                    if (String.IsNullOrEmpty(this.TableCell.Row.Table.SubTableID) == false
                        && this.TableCell.Row.Table.Doc != null
                        && this.TableCell.Row.Table.Doc.App.SelectedSubTable != null)
                    {
                        this.TableCell.Row.Table.Doc.App.SelectedSubTable.Update(this.TableCell.Row.Table.Doc, this.TableCell.Row.Table);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are reported and not rethrown, so a failing command leaves the control in
                // use.
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

 
        private void Path_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }
        /// <summary>
        /// Closes any open editor by asking the cell's table to clear it; without a TableCell it
        /// does nothing.
        /// </summary>
        private void ClearEditCell()
        {
            try
            {
                if (this.TableCell != null)
                {
                    this.TableCell.Row.Table.ClearEditCell();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Clicks whose source is a TextBlock are skipped, so only the drop-down parts of the cell
        /// open the list.
        /// </summary>
        private void Grid_DropDown_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (this.TableCell != null && ((RoutedEventArgs)e).OriginalSource is TextBlock == false)
                {
                    /* This method is when we choose the drop down for a columnGetData object. */

                    var rows = this.TableCell.Row.Table.Rows.Where(rw => rw.IsSelected == true && rw != this.TableCell.Row);
                    // Other rows and columns are deselected before the list opens, but focus is
                    // not changed here.
                    foreach (var rw in rows)
                    {
                        rw.IsSelected = false;
                    }
                    var clms = this.TableCell.Column.table.DocumentColumns.Where(clm => clm.IsSelected == true && clm != this.TableCell.Column);
                    foreach (var clm in clms)
                    {
                        clm.IsSelected = false;
                    }

                    /* Show the drop down */
                    if (this.TableCell.Row.Table.Doc.App.SelectedParentTable != null && this.TableCell.Row.Table.Doc.App.SelectedParentTable == this.TableCell.Row.Table)
                    {
                        // The event is marked handled only when a display showed the list, so a
                        // table in neither display lets the event go on.
                        this.TableCell.Row.Table.Doc.App.Main.TableDisplay_ParentTable.ShowDropDown(this);
                        e.Handled = true;
                    }
                    else if (this.TableCell.Row.Table.Doc.App.SelectedSubTable != null && this.TableCell.Row.Table.Doc.App.SelectedSubTable == this.TableCell.Row.Table)
                    {
                        this.TableCell.Row.Table.Doc.App.Main.TableDisplay_SubTable.ShowDropDown(this);
                        e.Handled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }

        }
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The menu item's Tag string chooses the action; any other tag, or an item with no
                // tag, does nothing.
                var menuItem = sender as MenuItem;
                if (menuItem != null)
                {
                    var itemId = menuItem.Tag as string;
                    if (itemId != null)
                    {
                        switch (itemId)
                        {
                            case "Copy Without Headings":
                                {
                                    // The flag chooses whether column headings are copied with the
                                    // selected cells.
                                    this.TableCell.Row.Table.SelectedCellsToClipboard(false);
                                }
                                break;
                            case "Copy With Headings":
                                {
                                    this.TableCell.Row.Table.SelectedCellsToClipboard(true);
                                }
                                break;
                            case "Export":
                                {
                                    /* The parent and subtable can be two tableobj instances representing
                                     * the same table, so export through the instance that was right clicked. */
                                    if (this.TableCell.Row.Table == this.TableCell.Row.Table.Doc.App.SelectedParentTable)
                                    {
                                        // Export goes to Excel through whichever display is bound
                                        // to the right-clicked table instance; a table in neither
                                        // display is not exported.
                                        this.TableCell.Row.Table.Doc.App.Main.TableDisplay_ParentTable.ExportToExcel();
                                    }
                                    else if (this.TableCell.Row.Table == this.TableCell.Row.Table.Doc.App.SelectedSubTable)
                                    {
                                        this.TableCell.Row.Table.Doc.App.Main.TableDisplay_SubTable.ExportToExcel();
                                    }
                                }
                                break;
                            case "SVG":
                                {
                                    // The row's table is drawn as SVG and placed on the clipboard.
                                    SpannerFunctions.SVGToClipboard(this.TableCell.Row.Table.SVG());
                                }
                                break;
                        }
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
