/*
 * Builds what a report table shows for a document. Update picks the visible columns and gives each
 * one a value reader, found by reflection on the record class. It then gathers the records named
 * by the table type and keeps those that pass the parent selection and the document's filters.
 * Those records are grouped into rows, each row builds its cells, and the rows are sorted. The
 * copy text and the SVG drawing read the rows, cells and columns built here, so they reflect the
 * document only after Update has run. TableRowObj holds each row's records and cells, and focusing
 * one row clears the focus from the others.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;

namespace Spanner2
{
    /// <summary>
    /// The shown side of a report table: the document it reads, its rows of records and the
    /// cells, selection, copying and the SVG picture of it.
    /// </summary>
    public partial class TableDefinitionObj
    {
        /// <summary>
        /// Set by Update(doc, parent); while it is null, Update leaves Rows empty.
        /// </summary>
        public DocumentObj Doc;
        /// <summary>
        /// Replaced by a new list on each Update and again by Sort, so anything holding the old
        /// list doesn't see later rows.
        /// </summary>
        public List<TableRowObj> Rows { get; set; } = new List<TableRowObj>();
        /// <summary>The visible columns, as shown for the document.</summary>
        public ObservableCollection<TableColumnObj> DocumentColumns { get; set; } = new ObservableCollection<TableColumnObj>();
        /// <summary>The cell being edited, if any.</summary>
        public TableCellObj EditCell { get; set; }

        /// <summary>The kind of record a row holds: the first word of the table type.</summary>
        public string RecordType => TableMajorGroup;

        /// <summary>
        /// Rebuilds the table for a document. A sub table shows only the records of the rows
        /// selected (or focussed) in its parent table.
        /// </summary>
        public void Update(DocumentObj doc, TableDefinitionObj parentTable)
        {
            Doc = doc;
            // Cleared first, so a table with no parent, or whose parent has nothing selected or
            // focussed, shows every record that passes the filters.
            parentRecords = null;
            if (parentTable != null)
            {
                // Selected rows win over the focussed row, and the records of every chosen row,
                // grouped rows included, form the set the sub table keeps.
                List<TableRowObj> parentRows = parentTable.Rows.Where(r => r.IsSelected).ToList();
                if (parentRows.Count == 0)
                    parentRows = parentTable.Rows.Where(r => r.IsFocussed).ToList();
                if (parentRows.Count > 0)
                    parentRecords = new HashSet<object>(parentRows.SelectMany(r => r.records));
            }
            Update();
        }

        /// <summary>
        /// Kept across calls: Update() with no arguments, as after an edit, reuses the parent set
        /// from the last Update(doc, parent).
        /// </summary>
        private HashSet<object> parentRecords;

        /// <summary>Rebuilds the columns and rows from the document's records.</summary>
        public void Update()
        {
            // Columns are rebuilt before the rows because BuildCells makes one cell per entry of
            // DocumentColumns, and each column's table and reader must be set before any cell is
            // made.
            DocumentColumns.Clear();
            foreach (TableColumnObj column in Columns.Where(c => c.Visible))
            {
                column.table = this;
                column.columnGetData = ColumnGetData(column);
                DocumentColumns.Add(column);
            }

            Rows = new List<TableRowObj>();
            if (Doc != null)
            {
                IEnumerable records = Records();
                if (records != null)
                {
                    // A null parent set keeps every record; otherwise only records in it stay, and
                    // either way they must also pass the table's filters.
                    List<object> kept = records.Cast<object>().Where(r => (parentRecords == null || parentRecords.Contains(r)) && PassesFilters(r)).ToList();
                    // A "... Classification" table has a row per value of the classification that the
                    // product filter's last level is on (the first classification with no filter).
                    bool grouped = TableType.Split(' ').Length > 1 && TableType.Split(' ')[1] == "Classification" && kept.All(r => r is ProductObj);
                    // Example: with filter levels on classifications 0 and 2, rows group by
                    // classification 2; with no filter levels, by classification 0. A product
                    // whose list is null or too short falls in the empty string group.
                    int classIndex = Doc.ProductFilter.Count > 0 ? Doc.ProductFilter.Last().ClassificationIndex : 0;
                    IEnumerable<IGrouping<string, object>> groups = grouped
                        ? kept.GroupBy(r => { var c = ((ProductObj)r).Classifications; return c != null && classIndex < c.Count ? c[classIndex] : string.Empty; })
                        : kept.GroupBy(r => (string)null);
                    foreach (IGrouping<string, object> group in groups)
                    {
                        // A grouped row holds all records of its group; otherwise each record
                        // becomes its own one-record row.
                        IEnumerable<List<object>> rowRecords = grouped ? new[] { group.ToList() } : group.Select(r => new List<object> { r });
                        foreach (List<object> recs in rowRecords)
                        {
                            TableRowObj row = new TableRowObj(this) { GroupName = group.Key };
                            row.records.AddRange(recs);
                            row.BuildCells();
                            Rows.Add(row);
                        }
                    }
                }
                // Sorting runs after all rows and cells exist because its keys read cell values.
                Sort();
            }
            // Both lists were replaced or refilled, so bindings are told to read them again.
            CallPropertyChanged(nameof(Rows));
            CallPropertyChanged(nameof(DocumentColumns));
        }

        /// <summary>The records a row can hold, by the first word of the table type.</summary>
        private IEnumerable Records()
        {
            // Any first word other than the four listed, the empty one included, reads the
            // document's products.
            switch (RecordType)
            {
                case "Planogram":
                    return Doc.Planograms;
                case "Fitting":
                    return Doc.Planograms.SelectMany(p => p.Fittings);
                case "Bay":
                    return Doc.Planograms.SelectMany(p => p.Bays);
                case "Point":
                    return Doc.Planograms.SelectMany(p => p.PointsOfSale);
                default:
                    return Doc.Products;
            }
        }

        /// <summary>
        /// Must match Records case by case, since the column readers are looked up on this class
        /// and then called on those records.
        /// </summary>
        private Type RecordClass()
        {
            switch (RecordType)
            {
                case "Planogram": return typeof(PlanogramObj);
                case "Fitting": return typeof(FittingObj);
                case "Bay": return typeof(BayObj);
                case "Point": return typeof(PointOfSaleObj);
                default: return typeof(ProductObj);
            }
        }

        private ColumnGetDataObj ColumnGetData(TableColumnObj column)
        {
            ColumnGetDataObj getData = new ColumnGetDataObj();
            Type recordType = RecordClass();
            if (!string.IsNullOrEmpty(column.PropertyName))
            {
                getData.property = recordType.GetProperty(column.PropertyName);
                // A method is read with no arguments, or with the planograms the column reads over.
                if (getData.property == null)
                    getData.method = recordType.GetMethods().FirstOrDefault(m => m.Name == column.PropertyName
                        && (m.GetParameters().Length == 0
                            || (m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsAssignableFrom(typeof(List<PlanogramObj>)))));
            }
            // Example: a property of type int? gives dataType "Int32"; a column naming neither a
            // property nor a matching method leaves property, method and dataType unset.
            Type valueType = getData.property?.PropertyType ?? getData.method?.ReturnType;
            if (valueType != null)
                getData.dataType = (Nullable.GetUnderlyingType(valueType) ?? valueType).Name;
            // Planogram columns read over the filtered planograms when the table uses the planogram
            // filter, and over the selected planogram when it doesn't.
            if (Doc != null && Doc.Planograms != null)
                getData.planograms = Filters.Contains("PlanogramFilter")
                    ? Doc.Planograms.Where(PassesPlanogramFilter).ToList()
                    : (Doc.SelectedPlanogram != null ? new List<PlanogramObj> { Doc.SelectedPlanogram } : new List<PlanogramObj>());
            return getData;
        }

        /// <summary>Whether a record passes the document's product or planogram filter, when the table uses it.</summary>
        private bool PassesFilters(object record)
        {
            // Every filter level must agree. A level with no selections passes; otherwise
            // membership in its selections must equal InOut, so true keeps only the selected
            // values and false drops them. Example: selections {A} with InOut false rejects a
            // product whose value at that index is A.
            if (record is ProductObj product && Filters.Contains("ProductFilter"))
                return Doc.ProductFilter.All(pf => pf.Selections.Count == 0
                    || pf.Selections.Contains(product.Classifications[pf.ClassificationIndex]) == pf.InOut);
            if (record is PlanogramObj planogram && Filters.Contains("PlanogramFilter"))
                return PassesPlanogramFilter(planogram);
            // Records of other kinds, and tables that don't use the matching filter, pass.
            return true;
        }

        private bool PassesPlanogramFilter(PlanogramObj planogram)
        {
            // Same rule as the product filter, but each level's value is read through
            // planogram.Classification with the level's classification.
            return Doc.PlanogramFilter.All(s => s.Selections.Count == 0
                || s.Selections.Contains(planogram.Classification(s.Classification)) == s.InOut);
        }

        /// <summary>
        /// Chains one ordering per entry of SortColumnIndices, the first being the main key.
        /// Example: {2, -1} orders by the second shown column ascending, then by the first
        /// descending. Entries past the shown columns are skipped, and if none apply, Rows keeps
        /// its build order.
        /// </summary>
        private void Sort()
        {
            IOrderedEnumerable<TableRowObj> ordered = null;
            foreach (int sortIndex in SortColumnIndices)
            {
                int columnIndex = Math.Abs(sortIndex) - 1;
                Func<TableRowObj, object> key;
                // An entry of 0 gives index -1 and sorts by the row header.
                if (columnIndex < 0)
                    key = r => r.Header;
                else if (columnIndex < DocumentColumns.Count)
                {
                    TableColumnObj column = DocumentColumns[columnIndex];
                    // Rows with no cell for the column sort as a null value.
                    key = r => r.CellOf(column)?.Value;
                }
                else
                    continue;
                IComparer<object> comparer = Comparer<object>.Create(CompareValues);
                if (ordered == null)
                    ordered = sortIndex > 0 ? Rows.OrderBy(key, comparer) : Rows.OrderByDescending(key, comparer);
                else
                    ordered = sortIndex > 0 ? ordered.ThenBy(key, comparer) : ordered.ThenByDescending(key, comparer);
            }
            if (ordered != null)
                Rows = ordered.ToList();
        }

        private static int CompareValues(object a, object b)
        {
            // Nulls come first when ascending and last when descending.
            if (a == null) return b == null ? 0 : -1;
            if (b == null) return 1;
            // Only values of the same type use their own CompareTo. Mixed types fall back to
            // culture text order, so 10 against "9" compares "10" with "9" and puts 10 first.
            if (a is IComparable ca && a.GetType() == b.GetType())
                return ca.CompareTo(b);
            return string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCulture);
        }

        public void SelectAllCells()
        {
            // Selects every row and shown column without moving the focus.
            Rows.ForEach(r => r.IsSelected = true);
            foreach (TableColumnObj column in DocumentColumns)
                column.IsSelected = true;
        }

        public void ClearEditCell()
        {
            EditCell = null;
            // EditCell is a plain auto-property, so bindings hear of the change only through this
            // call.
            CallPropertyChanged(nameof(EditCell));
        }

        /// <summary>The selected rows and columns (all of them when none is selected) as tab separated text.</summary>
        public string SelectedCellsText(bool withHeadings = true)
        {
            // On each axis, nothing selected means every entry of that axis is copied.
            List<TableColumnObj> columns = DocumentColumns.Where(c => c.IsSelected).ToList();
            if (columns.Count == 0) columns = DocumentColumns.ToList();
            List<TableRowObj> rows = Rows.Where(r => r.IsSelected).ToList();
            if (rows.Count == 0) rows = Rows;
            StringBuilder sb = new StringBuilder();
            for (int level = 0; withHeadings && level < ColumnHeaderLevels; level++)
            {
                // The leading tab leaves the row header column blank on heading lines, keeping
                // each heading over its column.
                sb.Append('\t');
                // A column with fewer header levels than the table gives blanks below its last
                // heading.
                sb.AppendLine(string.Join("\t", columns.Select(c => level < c.ColumnHeaders.Count ? TableColumnObj.HeaderText(c.ColumnHeaders[level]) : string.Empty)));
            }
            foreach (TableRowObj row in rows)
                sb.AppendLine(row.Header + "\t" + string.Join("\t", columns.Select(c => row.CellOf(c)?.Text ?? string.Empty)));
            return sb.ToString();
        }

        public void SelectedCellsToClipboard(bool withHeadings)
        {
            Clipboard.SetText(SelectedCellsText(withHeadings));
        }

        /// <summary>The table drawn as SVG: header lines, then a row of text per record, with grid lines.</summary>
        public string SVG()
        {
            const double rowHeight = 20;
            List<TableColumnObj> columns = DocumentColumns.ToList();
            // Example: RowHeaderWidth 120 and columns of 80 and 100 give a width of 300; with 2
            // header levels and 3 rows, the height is 20 × 5 = 100.
            double width = RowHeaderWidth + columns.Sum(c => c.Width);
            double height = rowHeight * (ColumnHeaderLevels + Rows.Count);
            string colour = string.IsNullOrEmpty(GridLinesColour) ? "Silver" : GridLinesColour;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width:0.##}\" height=\"{height:0.##}\">");
            // SecurityElement.Escape turns XML special characters into entities, so cell text
            // can't break the markup.
            string Esc(string s) => System.Security.SecurityElement.Escape(s ?? string.Empty);
            void Line(int rowIndex, string header, IEnumerable<string> texts)
            {
                double y = rowIndex * rowHeight;
                // Text is placed 15 below the row top, putting the baseline inside the 20 high
                // row.
                sb.AppendLine($"<text x=\"2\" y=\"{y + 15:0.##}\" font-size=\"12\">{Esc(header)}</text>");
                double x = RowHeaderWidth;
                int c = 0;
                foreach (string text in texts)
                {
                    sb.AppendLine($"<text x=\"{x + 2:0.##}\" y=\"{y + 15:0.##}\" font-size=\"12\">{Esc(text)}</text>");
                    // Texts come in column order, so the nth text moves x on by the nth column's
                    // width.
                    x += columns[c++].Width;
                }
                // Each line draws the horizontal rule along its own bottom edge.
                sb.AppendLine($"<line x1=\"0\" y1=\"{y + rowHeight:0.##}\" x2=\"{width:0.##}\" y2=\"{y + rowHeight:0.##}\" stroke=\"{colour}\" stroke-width=\"{GridLinesSize:0.##}\"/>");
            }
            for (int level = 0; level < ColumnHeaderLevels; level++)
                Line(level, level == 0 ? Name : string.Empty, columns.Select(c => level < c.ColumnHeaders.Count ? TableColumnObj.HeaderText(c.ColumnHeaders[level]) : string.Empty));
            for (int r = 0; r < Rows.Count; r++)
                Line(ColumnHeaderLevels + r, Rows[r].Header, columns.Select(c => Rows[r].CellOf(c)?.Text ?? string.Empty));
            // Vertical rules go at the left edge of each column, starting after the row header;
            // none is drawn at x 0 or at the right edge.
            double lx = RowHeaderWidth;
            foreach (TableColumnObj column in columns)
            {
                sb.AppendLine($"<line x1=\"{lx:0.##}\" y1=\"0\" x2=\"{lx:0.##}\" y2=\"{height:0.##}\" stroke=\"{colour}\" stroke-width=\"{GridLinesSize:0.##}\"/>");
                lx += column.Width;
            }
            sb.AppendLine("</svg>");
            return sb.ToString();
        }
    }

    /// <summary>A row of a shown table: the records it sums over and a cell per column.</summary>
    public class TableRowObj : INotifyPropertyChanged
    {
        private bool isFocussed;
        private bool isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public void CallPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public TableDefinitionObj Table { get; }
        /// <summary>
        /// A grouped row holds every record of its classification value; any other row holds one.
        /// </summary>
        public List<object> records = new List<object>();
        public ObservableCollection<TableCellObj> Cells { get; } = new ObservableCollection<TableCellObj>();

        public TableRowObj(TableDefinitionObj table)
        {
            Table = table;
        }

        /// <summary>The classification value a grouped row stands for.</summary>
        public string GroupName { get; set; }

        /// <summary>What the row header shows: its classification value, the record's ID (or name), or the count of records.</summary>
        public string Header
        {
            get
            {
                // Example: a grouped row whose products lack the classification has GroupName ""
                // and shows a blank header, not a count.
                if (GroupName != null) return GroupName;
                if (records.Count != 1) return records.Count.ToString();
                object record = records[0];
                // Tries an ID property, then a Name property, then the record's own text; a
                // property that exists but holds null also falls through to the next.
                return (record.GetType().GetProperty("ID")?.GetValue(record) ?? record.GetType().GetProperty("Name")?.GetValue(record) ?? record)?.ToString();
            }
        }

        public bool IsFocussed
        {
            get => isFocussed;
            set
            {
                // Only one row of a table holds the focus.
                if (value && Table != null)
                    Table.Rows.Where(r => r != this && r.IsFocussed).ToList().ForEach(r => r.IsFocussed = false);
                // The other rows are cleared through their setters, so each raises its own change;
                // clearing a row never touches the rest.
                isFocussed = value;
                CallPropertyChanged(nameof(IsFocussed));
            }
        }

        public bool IsSelected { get => isSelected; set { isSelected = value; CallPropertyChanged(nameof(IsSelected)); } }

        public TableCellObj CellOf(TableColumnObj column)
        {
            // Linear search, returning null when the row was built before the column joined
            // DocumentColumns.
            return Cells.FirstOrDefault(c => c.Column == column);
        }

        public void BuildCells()
        {
            // Call this after the table's DocumentColumns are rebuilt; the cells follow that
            // list's order.
            Cells.Clear();
            foreach (TableColumnObj column in Table.DocumentColumns)
                Cells.Add(new TableCellObj(this, column));
        }
    }
}
