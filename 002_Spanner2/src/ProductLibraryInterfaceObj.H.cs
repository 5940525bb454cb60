using System.Data;

namespace Spanner2
{
    public partial class ProductLibraryInterfaceObj
    {
        /// <summary>The column of a library table that holds the key (KeyCode, else ID); -1 when it has neither.</summary>
        public int KeyColumnIndex(DataTable table)
        {
            if (table == null)
                return -1;
            int index = table.Columns.IndexOf(KeyCode());
            return index >= 0 ? index : table.Columns.IndexOf("ID");
        }
    }
}
