/*
 * Holds a report table's definition as bindable properties and converts it to and from one pipe
 * separated settings string. The string constructor reads the fields in a fixed order, with each
 * list preceded by its count. It hands the column part to TableColumnObj, which moves the shared
 * index on by reference. SettingsString writes the same order back, so any new field has to be
 * added to both at the same position. The rows partial reads these properties when it builds rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Spanner2
{
    /// <summary>
    /// A report table: its definition, kept in the Tables setting as one pipe separated string
    /// (ID|Name|TableType|ColumnHeaderLevels|RowHeaderWidth|SubTableID|GridLinesSize|GridLinesColour|
    /// sort count|sort indices..|filter count|filters..|column count|columns..), and, once shown
    /// for a document, its rows and cells.
    /// </summary>
    public partial class TableDefinitionObj : INotifyPropertyChanged
    {
        /// <summary>
        /// These defaults apply to tables made with the parameterless constructor; the string
        /// constructor overwrites every field, using only the fallbacks it gives itself.
        /// </summary>
        private string id = string.Empty;
        private string name = string.Empty;
        private string tableType = "Product";
        private int columnHeaderLevels = 1;
        private double rowHeaderWidth = 120;
        private string subTableID = string.Empty;
        private double gridLinesSize = 0.5;
        private string gridLinesColour = "Silver";

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Lets code outside the class, such as TableDisplay, raise a change by property name.
        /// </summary>
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        public string ID { get => id; set { id = value; NotifyPropertyChanged(); } }
        public string Name { get => name; set { name = value; NotifyPropertyChanged(); } }
        /// <summary>
        /// TableMajorGroup is derived from the type, so its change is raised as well.
        /// </summary>
        public string TableType { get => tableType; set { tableType = value; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(TableMajorGroup)); } }
        /// <summary>The first word of the table type ("Product", "Planogram"), the group the main window lists tables by.</summary>
        public string TableMajorGroup => string.IsNullOrEmpty(tableType) ? string.Empty : tableType.Split(' ')[0];
        public int ColumnHeaderLevels { get => columnHeaderLevels; set { columnHeaderLevels = value; NotifyPropertyChanged(); } }
        public double RowHeaderWidth { get => rowHeaderWidth; set { rowHeaderWidth = value; NotifyPropertyChanged(); } }
        public string SubTableID { get => subTableID; set { subTableID = value; NotifyPropertyChanged(); } }
        public double GridLinesSize { get => gridLinesSize; set { gridLinesSize = value; NotifyPropertyChanged(); } }
        public string GridLinesColour { get => gridLinesColour; set { gridLinesColour = value; NotifyPropertyChanged(); } }
        /// <summary>1-based column numbers; a negative number sorts that column descending.</summary>
        public ObservableCollection<int> SortColumnIndices { get; set; } = new ObservableCollection<int>();
        public ObservableCollection<string> Filters { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<TableColumnObj> Columns { get; set; } = new ObservableCollection<TableColumnObj>();

        public TableDefinitionObj()
        {
        }

        public TableDefinitionObj(string settingsString)
        {
            // Example: "T1|Sales|Product|2|120|T2|0.5|Silver|1|-2|1|ProductFilter|0" gives two
            // header levels, a descending sort on the second shown column, the product filter and
            // no columns.
            string[] parts = (settingsString ?? string.Empty).Split('|');
            int i = 0;
            // Past the end, every read gives an empty string, so a short string loads with counts
            // of 0 and the double defaults.
            string Next() => i < parts.Length ? parts[i++] : string.Empty;
            int NextInt() { int.TryParse(Next(), out int n); return n; }
            double NextDouble(double dflt) { return double.TryParse(Next(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : dflt; }

            id = Next();
            name = Next();
            // Unlike the field default, a missing type is read as empty, which Records treats as
            // products.
            tableType = Next();
            // At least one header level, even when the field is missing or 0.
            columnHeaderLevels = Math.Max(1, NextInt());
            // Parsed with the invariant culture, as SettingsString writes it, so a decimal point
            // reads the same in any locale.
            rowHeaderWidth = NextDouble(120);
            subTableID = Next();
            gridLinesSize = NextDouble(0.5);
            gridLinesColour = Next();
            int sortCount = NextInt();
            for (int s = 0; s < sortCount; s++)
                SortColumnIndices.Add(NextInt());
            int filterCount = NextInt();
            for (int f = 0; f < filterCount; f++)
                Filters.Add(Next());
            int columnCount = NextInt();
            // Each column consumes its own parts and moves i on; the loop also ends when the parts
            // run out.
            for (int c = 0; c < columnCount && i < parts.Length; c++)
            {
                TableColumnObj column = new TableColumnObj(this, parts, ref i);
                Columns.Add(column);
            }
        }

        public string SettingsString()
        {
            List<string> parts = new List<string>
            {
                ID, Name, TableType, ColumnHeaderLevels.ToString(),
                RowHeaderWidth.ToString(System.Globalization.CultureInfo.InvariantCulture), SubTableID,
                GridLinesSize.ToString(System.Globalization.CultureInfo.InvariantCulture), GridLinesColour,
                SortColumnIndices.Count.ToString()
            };
            parts.AddRange(SortColumnIndices.Select(s => s.ToString()));
            parts.Add(Filters.Count.ToString());
            parts.AddRange(Filters);
            parts.Add(Columns.Count.ToString());
            foreach (TableColumnObj column in Columns)
                parts.AddRange(column.SettingsParts());
            // Pipes inside any field are removed so they can't split it into extra fields and
            // shift the ones after it; null fields are written empty.
            return string.Join("|", parts.Select(p => (p ?? string.Empty).Replace("|", string.Empty)));
        }

        public override string ToString()
        {
            // Lists and combo boxes that show the table display its name.
            return Name;
        }
    }
}
