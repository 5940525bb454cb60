/*
 * A WPF control that shows the TableDefinitionObj set in its Table dependency property and handles
 * key presses, in-place editing, per-record drop-downs and Excel export for it. KeyHandler moves
 * the focus and selection over the table's rows and columns, and Enter starts an edit. EditCell
 * opens a popup text box. The popup's key handler writes the value back through ApplyEdit, which
 * sets the property on each record of the row and rebuilds the table with Update. The editing
 * field ties the popup to its cell and is cleared whenever the popup closes, so ApplyEdit must run
 * before the popup is closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Spanner2
{
    /// <summary>
    /// Shows a report table (the parent or the sub table of the main window's Report tab): its
    /// column headers, then a row of cells per record group. The arrow keys move the focussed
    /// row and column, Enter edits the focussed cell, and a cell's drop-down lists the values it
    /// brings together.
    /// </summary>
    public partial class TableDisplay : UserControl
    {
        public static readonly DependencyProperty TableProperty = DependencyProperty.Register(nameof(Table), typeof(TableDefinitionObj), typeof(TableDisplay));

        public TableDefinitionObj Table
        {
            get => (TableDefinitionObj)GetValue(TableProperty);
            set => SetValue(TableProperty, value);
        }

        /// <summary>
        /// The cell the open edit box writes to; null when no edit is open.
        /// </summary>
        private TableCellObj editing;

        public TableDisplay()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Keys of the Report tab: arrows move the focus, Shift with Up or Down selects the rows
        /// passed over, Enter edits the focussed cell, Escape stops an edit and Ctrl+C copies the
        /// selected cells.
        /// </summary>
        public void KeyHandler(KeyEventArgs e)
        {
            TableDefinitionObj table = Table;
            if (table == null || table.Rows.Count == 0 || table.DocumentColumns.Count == 0)
            {
                return;
            }
            // With no focussed row or column, FindIndex gives -1, which becomes 0, so key presses
            // start from the top left cell.
            int row = Math.Max(0, table.Rows.FindIndex(rw => rw.IsFocussed));
            List<TableColumnObj> columns = table.DocumentColumns.ToList();
            int column = Math.Max(0, columns.FindIndex(cl => cl.IsFocussed));
            bool shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            switch (e.Key)
            {
                // Moves stop at the edges rather than wrapping.
                case Key.Up:
                    row = Math.Max(0, row - 1);
                    break;
                case Key.Down:
                    row = Math.Min(table.Rows.Count - 1, row + 1);
                    break;
                case Key.Left:
                    column = Math.Max(0, column - 1);
                    break;
                case Key.Right:
                    column = Math.Min(columns.Count - 1, column + 1);
                    break;
                case Key.Home:
                    row = 0;
                    break;
                case Key.End:
                    row = table.Rows.Count - 1;
                    break;
                // Enter, Escape and C return before the code below, so they leave the selection
                // and focus as they were.
                case Key.Enter:
                    TableCellObj cell = table.Rows[row].CellOf(columns[column]);
                    if (cell != null)
                    {
                        EditCell(cell);
                    }
                    return;
                case Key.Escape:
                    Popup_EditCell.IsOpen = false;
                    table.ClearEditCell();
                    return;
                case Key.C:
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                    {
                        table.SelectedCellsToClipboard(true);
                    }
                    return;
                default:
                    return;
            }
            // Without Shift, the selection collapses to the new row; with Shift, earlier
            // selections stay, so each row moved onto is added.
            if (!shift)
            {
                table.Rows.ForEach(rw => rw.IsSelected = false);
            }
            // Focusing this row clears the focus from every other row of the table.
            table.Rows[row].IsSelected = true;
            table.Rows[row].IsFocussed = true;
            columns[column].IsFocussed = true;
            BringRowIntoView(row);
        }

        /// <summary>
        /// Edits a cell in a box under it. The typed value is written to the cell's records when
        /// the column reads a property that can be set; the table is then updated.
        /// </summary>
        public void EditCell(TableCellObj cell)
        {
            if (cell == null || Table == null)
            {
                return;
            }
            editing = cell;
            Table.EditCell = cell;
            // EditCell's setter raises no change, so it is announced here.
            Table.CallPropertyChanged(nameof(TableDefinitionObj.EditCell));
            // When no CellDisplay in the rows list shows this cell, the box is placed against the
            // whole control.
            Popup_EditCell.PlacementTarget = CellView(cell) ?? (UIElement)this;
            TextBox_EditCell.Text = cell.Text;
            // Columns read through a method, or through a property without a setter, open
            // read-only; ApplyEdit checks the same rule again.
            TextBox_EditCell.IsReadOnly = cell.Column.columnGetData?.property?.CanWrite != true;
            Popup_EditCell.IsOpen = true;
            TextBox_EditCell.Focus();
            TextBox_EditCell.SelectAll();
        }

        /// <summary>
        /// Lists, under the cell, the value of each record the cell brings together.
        /// </summary>
        public void ShowDropDown(CellDisplay cellDisplay)
        {
            TableCellObj cell = cellDisplay?.TableCell;
            ColumnGetDataObj getData = cell?.Column.columnGetData;
            if (cell == null)
            {
                return;
            }
            List<string> values = new List<string>();
            foreach (object record in cell.Row.records)
            {
                object value = null;
                if (getData?.property != null)
                {
                    value = getData.property.GetValue(record);
                }
                else if (getData?.method != null)
                {
                    // A one-argument method gets the planograms chosen when the column's reader
                    // was built.
                    value = getData.method.GetParameters().Length == 0 ? getData.method.Invoke(record, null) : getData.method.Invoke(record, new object[] { getData.planograms });
                }
                string name = record?.GetType().GetProperty("Name")?.GetValue(record)?.ToString() ?? record?.ToString();
                // Each line is the record's Name (or its text) and the value, separated by a tab.
                values.Add(name + "\t" + value);
            }
            ItemsControl_DropDown.ItemsSource = values;
            Popup_DropDown.PlacementTarget = cellDisplay;
            // A cell whose row has no records opens nothing.
            Popup_DropDown.IsOpen = values.Count > 0;
        }

        /// <summary>
        /// Writes the table, with its headings, to a new Excel workbook that the user names.
        /// </summary>
        public void ExportToExcel()
        {
            TableDefinitionObj table = Table;
            if (table == null)
            {
                return;
            }
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = SpannerLanguage.Export + " " + table.Name,
                Filter = "Excel " + SpannerLanguage.Files + " (*.xlsx)|*.xlsx",
                DefaultExt = "xlsx",
                AddExtension = true,
                FileName = table.Name
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            List<ExcelWriter.CellWrite> cells = new List<ExcelWriter.CellWrite>();
            uint excelRow = 1;
            // Exports the same text as a copy with headings, so only the selected rows and columns
            // go out when any are selected; empty lines from the final line break are dropped.
            foreach (string line in table.SelectedCellsText(true).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Where(ln => ln.Length > 0))
            {
                string[] parts = line.Split('\t');
                // Once MaxCells cells are gathered, the remaining fields are dropped, though the
                // row number keeps counting.
                for (int i = 0; i < parts.Length && cells.Count < ExcelWriter.MaxCells; i++)
                {
                    // Field i goes to sheet column i + 1 of the current row, and heading lines
                    // start with an empty field, keeping headings over their columns as in the
                    // copied text.
                    string address = ExcelWriter.ColumnLetters((uint)i + 1) + excelRow;
                    // Text that parses as a number in the current culture is stored as a number;
                    // everything else, including the empty header corner, is stored as text.
                    cells.Add(double.TryParse(parts[i], out double number)
                        ? new ExcelWriter.CellWrite(address, ExcelWriter.Kind.Number, Number: number)
                        : new ExcelWriter.CellWrite(address, ExcelWriter.Kind.Text, Text: parts[i]));
                }
                excelRow++;
            }
            ExcelWriter.Result result = ExcelWriter.Write(dialog.FileName, table.Name, cells);
            // Any errors the writer reports are shown together in one message.
            if (result.Errors.Count > 0)
            {
                MessageBox.Show(string.Join("\r\n", result.Errors), SpannerLanguage.Export + " " + SpannerLanguage.Error);
            }
        }

        private void TextBox_EditCell_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    // The edit is applied before closing because the Closed handler clears
                    // editing, which ApplyEdit reads.
                    ApplyEdit();
                    Popup_EditCell.IsOpen = false;
                    // Marking the key handled keeps it from going further along its route.
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    // Cleared first so that nothing is written.
                    editing = null;
                    Popup_EditCell.IsOpen = false;
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                // Failures, such as text that Convert.ChangeType can't turn into the property
                // type, go to the application's error handling.
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void Popup_EditCell_Closed(object sender, EventArgs e)
        {
            // Runs on every close, so only the Enter path writes the value.
            editing = null;
            Table?.ClearEditCell();
        }

        private void ApplyEdit()
        {
            TableCellObj cell = editing;
            System.Reflection.PropertyInfo property = cell?.Column.columnGetData?.property;
            // Unchanged text writes nothing and skips the rebuild.
            if (cell == null || property == null || !property.CanWrite || TextBox_EditCell.Text == cell.Text)
            {
                return;
            }
            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            object value = TextBox_EditCell.Text;
            if (type != typeof(string))
            {
                // A number shown through the column's multiplier is divided back before it is stored.
                if (double.TryParse(TextBox_EditCell.Text.Replace("%", string.Empty), out double number) && type != typeof(bool))
                {
                    // Example: with multiplier 100, the typed "12.5%" is stored as 0.125, while a
                    // multiplier of 0 stores the number as typed. Booleans skip this path, so
                    // "True" and "False" reach ChangeType as text.
                    value = Convert.ChangeType(cell.Column.Multiplier != 0 ? number / cell.Column.Multiplier : number, type);
                }
                else
                {
                    value = Convert.ChangeType(TextBox_EditCell.Text, type);
                }
            }
            // A grouped row writes the same value into every record it holds.
            foreach (object record in cell.Row.records)
            {
                property.SetValue(record, value);
            }
            // Update rebuilds every row and cell, so the edited cell object is replaced; it keeps
            // the parent set from the last full update.
            Table.Update();
        }

        private CellDisplay CellView(TableCellObj cell)
        {
            // Searches the whole visual tree under the rows list on each call.
            return FindChildren<CellDisplay>(ItemsControl_Rows).FirstOrDefault(cd => cd.TableCell == cell);
        }

        private void BringRowIntoView(int row)
        {
            // ContainerFromIndex gives null for a row with no generated container, and then
            // nothing scrolls.
            if (ItemsControl_Rows.ItemContainerGenerator.ContainerFromIndex(row) is FrameworkElement container)
            {
                container.BringIntoView();
            }
        }

        /// <summary>
        /// Depth first: a match is returned and its own children are searched too.
        /// </summary>
        private static IEnumerable<T> FindChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                {
                    yield return found;
                }
                foreach (T descendant in FindChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}
