using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Spanner2
{
    /// <summary>
    /// One imported sheet: its cells by row, the headers and dimension indices found for its rows
    /// and columns, and the product each data row belongs to.
    /// </summary>
    public class ImportSheetObj
    {
        public string SheetName { get; set; }

        /// <summary>
        /// Whether the sheet takes part in the import.
        /// </summary>
        public bool Import { get; set; } = true;

        public List<List<ImportCellObj>> Rows { get; set; } = new List<List<ImportCellObj>>();

        /// <summary>
        /// Whether the sheet takes part in the import and has headings.
        /// </summary>
        public bool headerRow
        {
            get { return Import && (columnHeaders.Count > 0 || rowHeaders.Count > 0); }
        }

        /// <summary>
        /// Per row, the texts heading it; per column, the texts heading it.
        /// </summary>
        public List<List<string>> rowHeaders { get; set; } = new List<List<string>>();
        public List<List<string>> columnHeaders { get; set; } = new List<List<string>>();

        /// <summary>
        /// Per row and per column, the measure, outlet and time indices (-1 where none).
        /// </summary>
        public List<List<int>> rowIndices { get; set; } = new List<List<int>>();
        public List<List<int>> columnIndices { get; set; } = new List<List<int>>();

        /// <summary>
        /// The product ID of each row, empty for rows without one.
        /// </summary>
        public List<string> rowProducts { get; set; } = new List<string>();

        /// <summary>
        /// The sheet shown as a table, one column per sheet column named by its letters.
        /// </summary>
        public DataView DV { get; set; }

        public void MakeDataTable()
        {
            DataTable table = new DataTable(SheetName);
            int colCount = Rows.Count > 0 ? Rows.Max(rw => rw == null || rw.Count == 0 ? 0 : rw.Max(cl => cl.Col)) : 0;
            for (int c = 1; c <= colCount; c++)
            {
                table.Columns.Add(ExcelFunctions.ColName(c), typeof(string));
            }
            foreach (List<ImportCellObj> row in Rows)
            {
                DataRow dataRow = table.NewRow();
                if (row != null)
                {
                    foreach (ImportCellObj cell in row.Where(cl => cl.Col >= 1 && cl.Col <= colCount))
                    {
                        dataRow[cell.Col - 1] = cell.ValueString ?? string.Empty;
                    }
                }
                table.Rows.Add(dataRow);
            }
            DV = table.DefaultView;
        }
    }
}
