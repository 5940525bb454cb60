/*
 * Works out a report cell's contents each time they are read. Value reads the column's member from
 * every record of the row and reduces several results by the column's Aggregate, and Text turns
 * that value into the shown string. Nothing is cached, so a change to the records or the column
 * shows on the next read.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace Spanner2
{
    /// <summary>
    /// A cell of a shown report table: the value that its column reads from its row's records
    /// (summed, or by the column's Aggregate, when the row holds several), and its text.
    /// </summary>
    public class TableCellObj : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void CallPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public TableRowObj Row { get; }
        public TableColumnObj Column { get; }

        public TableCellObj(TableRowObj row, TableColumnObj column)
        {
            Row = row;
            Column = column;
        }

        /// <summary>
        /// A property is read when one is set; otherwise the method is called, with the column's
        /// planograms as its one argument when it takes any. A null record, or no way of reading
        /// set, gives null.
        /// </summary>
        private object ReadValue(object record)
        {
            ColumnGetDataObj getData = Column.columnGetData;
            if (record == null || getData == null) return null;
            if (getData.property != null) return getData.property.GetValue(record);
            if (getData.method != null)
                return getData.method.GetParameters().Length == 0 ? getData.method.Invoke(record, null) : getData.method.Invoke(record, new object[] { getData.planograms });
            return null;
        }

        public object Value
        {
            get
            {
                var values = Row.records.Select(ReadValue).ToList();
                if (values.Count == 0) return null;
                if (values.Count == 1 || Column.Aggregate == "Last") return values.Last();
                if (Column.Aggregate == "Count") return values.Count(v => v != null);
                // This applies only when every value is numeric, so a null or text value falls
                // through to the last value. Any Aggregate other than Max sums, so 2 and 3.5 give
                // 5.5, or 3.5 for Max.
                if (values.All(v => v is IConvertible && !(v is string) && !(v is bool)))
                {
                    var numbers = values.Select(v => Convert.ToDouble(v));
                    return Column.Aggregate == "Max" ? numbers.Max() : numbers.Sum();
                }
                return values.Last();
            }
        }

        /// <summary>The value as shown: numbers times the column's multiplier in its format.</summary>
        public string Text
        {
            get
            {
                object value = Value;
                if (value == null) return string.Empty;
                // DateTime is left to ToString because it cannot become a double. Only N, P and F
                // formats are used, so 0.256 with multiplier 100 and no format shows 25.6.
                if (value is IConvertible && !(value is string) && !(value is bool) && !(value is DateTime))
                {
                    double d = Convert.ToDouble(value) * Column.Multiplier;
                    string format = Column.Format;
                    if (!string.IsNullOrEmpty(format) && (format[0] == 'N' || format[0] == 'P' || format[0] == 'F'))
                        return d.ToString(format);
                    return d.ToString("0.##");
                }
                return value.ToString();
            }
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
