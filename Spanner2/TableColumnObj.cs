using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Spanner2
{
    /// <summary>
    /// One column of a report table. In the Tables setting a column is 10 fields, then the count
    /// of its header lines and the lines:
    /// PropertyName|Width|Parameter|Visible(Y/N)|DisplayStyle|Calculation|Format|Multiplier|Aggregate|
    /// InputCommand|header count|headers..
    /// </summary>
    public partial class TableColumnObj : INotifyPropertyChanged
    {
        /// <summary>The table that holds the column.</summary>
        public TableDefinitionObj table;

        private string propertyName = string.Empty;
        private double width = 70;
        private string parameter = string.Empty;
        private bool visible = true;
        private string displayStyle = string.Empty;
        private string calculation = string.Empty;
        private string format = string.Empty;
        private double multiplier = 1.0;
        private string aggregate = string.Empty;
        private string inputCommand = string.Empty;
        private bool isFocussed;
        private bool isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        public string PropertyName { get => propertyName; set { propertyName = value; NotifyPropertyChanged(); } }
        public double Width { get => width; set { width = value; NotifyPropertyChanged(); } }
        public string Parameter { get => parameter; set { parameter = value; NotifyPropertyChanged(); } }
        public bool Visible { get => visible; set { visible = value; NotifyPropertyChanged(); } }
        public string DisplayStyle { get => displayStyle; set { displayStyle = value; NotifyPropertyChanged(); } }
        public string Calculation { get => calculation; set { calculation = value; NotifyPropertyChanged(); } }
        public string Format { get => format; set { format = value; NotifyPropertyChanged(); } }
        public double Multiplier { get => multiplier; set { multiplier = value; NotifyPropertyChanged(); } }
        public string Aggregate { get => aggregate; set { aggregate = value; NotifyPropertyChanged(); } }
        /// <summary>"Edit" lets the cell be edited; another name is a method run on the row's record.</summary>
        public string InputCommand { get => inputCommand; set { inputCommand = value; NotifyPropertyChanged(); } }
        /// <summary>One line per header level of the table.</summary>
        public ObservableCollection<string> ColumnHeaders { get; set; } = new ObservableCollection<string>();
        /// <summary>
        /// The header lines on one line, as the settings editor and the report list them; a word in
        /// brackets, such as [Linear], is shown in the user's language.
        /// </summary>
        public string ColumnHeadersDesc => string.Join(" / ", ColumnHeaders.Where(h => !string.IsNullOrEmpty(h)).Select(HeaderText));

        internal static string HeaderText(string header)
        {
            AppObj app = MainWindow.SharedApp;
            return app == null ? header : System.Text.RegularExpressions.Regex.Replace(header, @"\[([^\]]+)\]", m => app.LanguageSubstitution(m.Groups[1].Value));
        }

        public bool IsFocussed
        {
            get => isFocussed;
            set
            {
                // Only one column of a table holds the focus.
                if (value && table != null)
                    foreach (TableColumnObj other in table.DocumentColumns.Where(c => c != this && c.IsFocussed))
                        other.IsFocussed = false;
                isFocussed = value;
                NotifyPropertyChanged();
            }
        }
        public bool IsSelected { get => isSelected; set { isSelected = value; NotifyPropertyChanged(); } }

        /// <summary>How the column reads its data, set when the table is built for a document.</summary>
        public ColumnGetDataObj columnGetData;

        public TableColumnObj(TableDefinitionObj parentTable)
        {
            table = parentTable;
            int levels = parentTable == null ? 1 : Math.Max(1, parentTable.ColumnHeaderLevels);
            for (int i = 0; i < levels; i++)
                ColumnHeaders.Add(string.Empty);
        }

        /// <summary>Reads one column from the split settings string, from index i on, and moves i past it.</summary>
        public TableColumnObj(TableDefinitionObj parentTable, string[] parts, ref int i)
        {
            table = parentTable;
            string[] f = new string[10];
            for (int k = 0; k < 10; k++)
                f[k] = i < parts.Length ? parts[i++] : string.Empty;
            propertyName = f[0];
            width = ToDouble(f[1], 70);
            parameter = f[2];
            visible = f[3] != "N";
            displayStyle = f[4];
            calculation = f[5];
            format = f[6];
            multiplier = ToDouble(f[7], 1.0);
            aggregate = f[8];
            inputCommand = f[9];
            int.TryParse(i < parts.Length ? parts[i++] : "0", out int headerCount);
            for (int h = 0; h < headerCount; h++)
                ColumnHeaders.Add(i < parts.Length ? parts[i++] : string.Empty);
            // The editor shows one header line per level of the table.
            while (parentTable != null && ColumnHeaders.Count < parentTable.ColumnHeaderLevels)
                ColumnHeaders.Add(string.Empty);
        }

        public List<string> SettingsParts()
        {
            List<string> parts = new List<string>
            {
                PropertyName, Width.ToString(System.Globalization.CultureInfo.InvariantCulture), Parameter, Visible ? "Y" : "N",
                DisplayStyle, Calculation, Format, Multiplier.ToString(System.Globalization.CultureInfo.InvariantCulture), Aggregate,
                InputCommand, ColumnHeaders.Count.ToString()
            };
            parts.AddRange(ColumnHeaders);
            return parts;
        }

        private static double ToDouble(string s, double dflt)
        {
            return double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : dflt;
        }

        public override string ToString()
        {
            return PropertyName;
        }
    }

    /// <summary>
    /// How a column of a shown table gets its values: the member read on each row's records, its
    /// type name ("Boolean", "Double", "String" ...) and, for planogram columns, the planograms
    /// it reads over.
    /// </summary>
    public class ColumnGetDataObj
    {
        public string dataType = "String";
        public System.Reflection.PropertyInfo property;
        public System.Reflection.MethodInfo method;
        public List<PlanogramObj> planograms = new List<PlanogramObj>();
    }
}
