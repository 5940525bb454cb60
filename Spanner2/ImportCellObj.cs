namespace Spanner2
{
    /// <summary>
    /// One cell of an imported sheet, numbered from 1 by row and column.
    /// </summary>
    public class ImportCellObj
    {
        public ImportCellObj(int row, int col, string valueString = null)
        {
            Row = row;
            Col = col;
            ValueString = valueString;
        }

        public int Row { get; set; }
        public int Col { get; set; }

        /// <summary>
        /// The column's letters, as in "B" or "AA".
        /// </summary>
        public string ColString
        {
            get { return ExcelFunctions.ColName(Col); }
        }

        public string ValueString { get; set; }
    }
}
