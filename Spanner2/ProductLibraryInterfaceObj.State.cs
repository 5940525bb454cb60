using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Spanner2
{
    /// <summary>
    /// The settings of a product library interface (what SettingsString writes) and the lists an
    /// export or a read fills.
    /// </summary>
    public partial class ProductLibraryInterfaceObj : INotifyPropertyChanged
    {
        public ProductLibraryInterfaceObj()
        {
        }

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string name;
        private string filePath;
        private string fileType;
        private string tableID;
        private ObservableCollection<ProductLibraryFieldObj> fieldMaps = new ObservableCollection<ProductLibraryFieldObj>();
        private ObservableCollection<string> customCommands = new ObservableCollection<string>();

        /// <summary>
        /// A copy of the library kept where the library itself can't be reached.
        /// </summary>
        private string tempFilePath;

        /// <summary>
        /// Spanner UPC and product ID pairs read from the library's ID change column.
        /// </summary>
        private List<Tuple<string, string>> iDChangeTable;

        /// <summary>
        /// The match codes each product writes in an export, and whether the library has a
        /// Matches column to take them.
        /// </summary>
        private Dictionary<ProductObj, List<string>> exportMatches = new Dictionary<ProductObj, List<string>>();
        private bool exportWritesMatches;

        public string Name
        {
            get { return name; }
            set { name = value; NotifyPropertyChanged(); }
        }

        public string FilePath
        {
            get { return filePath; }
            set
            {
                filePath = value;
                // A file's type follows from its extension, unless it was set otherwise.
                if (string.IsNullOrEmpty(fileType) && !string.IsNullOrEmpty(value))
                {
                    string extension = Path.GetExtension(value).ToLowerInvariant();
                    if (extension == ".xlsx" || extension == ".xlsm") fileType = ".xlsx";
                    else if (extension == ".mdb" || extension == ".accdb") fileType = ".mdb";
                    else if (extension == ".db" || extension == ".sqlite") fileType = "SQLite";
                    else if (string.IsNullOrEmpty(extension) && Directory.Exists(SpannerFunctions.FilePathSubstitutions(value))) fileType = "folder";
                }
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(FileType));
            }
        }

        /// <summary>
        /// ".xlsx", ".mdb", "SQLite", "folder", "clipboard" or "online".
        /// </summary>
        public string FileType
        {
            get { return fileType; }
            set { fileType = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// The sheet or table that holds the products.
        /// </summary>
        public string TableID
        {
            get { return tableID; }
            set { tableID = value; NotifyPropertyChanged(); }
        }

        public ObservableCollection<ProductLibraryFieldObj> FieldMaps
        {
            get { return fieldMaps; }
            set { fieldMaps = value ?? new ObservableCollection<ProductLibraryFieldObj>(); NotifyPropertyChanged(); }
        }

        public ObservableCollection<string> CustomCommands
        {
            get { return customCommands; }
            set { customCommands = value ?? new ObservableCollection<string>(); NotifyPropertyChanged(); }
        }

        /// <summary>
        /// The library's path with the user's path substitutions made.
        /// </summary>
        public string ReplacedFilePath
        {
            get { return SpannerFunctions.FilePathSubstitutions(filePath ?? string.Empty); }
        }

        /// <summary>
        /// What other settings name this library by: its file path.
        /// </summary>
        public string LibraryID
        {
            get { return filePath; }
        }

        /// <summary>
        /// The library's heading of the key column, or empty when no field map carries the key.
        /// </summary>
        public string KeyCodeLibraryName()
        {
            string keyCode = KeyCode();
            ProductLibraryFieldObj map = fieldMaps.FirstOrDefault(fm => fm.SpannerName == keyCode);
            if (map == null && keyCode.StartsWith("C!4551f1ct10n_") && MainWindow.SharedApp.SelectedDocument != null
                && int.TryParse(keyCode.Substring(14), out int classIndex) && classIndex > -1 && classIndex < MainWindow.SharedApp.SelectedDocument.ClassificationHeadings.Count)
            {
                map = fieldMaps.FirstOrDefault(fm => fm.SpannerName == MainWindow.SharedApp.SelectedDocument.ClassificationHeadings[classIndex]);
            }
            return map == null ? string.Empty : map.LibraryName;
        }

        /// <summary>
        /// The position of the key column in a product table, the column of the key's
        /// classification heading for a classification key, or -1 when the table has none.
        /// </summary>
        public int KeyColumnIndex(DataTable table)
        {
            if (table == null) return -1;
            string keyCode = KeyCode();
            string columnName = keyCode;
            if (keyCode.StartsWith("C!4551f1ct10n_"))
            {
                DocumentObj doc = MainWindow.SharedApp.SelectedDocument;
                if (doc == null || !int.TryParse(keyCode.Substring(14), out int classIndex) || classIndex < 0 || classIndex >= doc.ClassificationHeadings.Count) return -1;
                columnName = doc.ClassificationHeadings[classIndex];
            }
            return table.Columns.IndexOf(columnName);
        }

        /// <summary>
        /// What each column of a product table holds, in column order: the ProductObj property, its
        /// name, and for a classification heading "Classifications" with the heading's index.
        /// </summary>
        public List<Tuple<PropertyInfo, string, int>> UpdateSequence(DataTable dataTable)
        {
            List<Tuple<PropertyInfo, string, int>> sequence = new List<Tuple<PropertyInfo, string, int>>();
            PropertyInfo[] properties = typeof(ProductObj).GetProperties();
            List<string> headings = MainWindow.SharedApp.SelectedDocument != null ? MainWindow.SharedApp.SelectedDocument.ClassificationHeadings.ToList() : new List<string>();
            foreach (DataColumn column in dataTable.Columns)
            {
                if (column.ColumnName == "Matches")
                {
                    sequence.Add(new Tuple<PropertyInfo, string, int>(properties.First(p => p.Name == "Matches"), "Matches", 0));
                }
                else if (properties.Any(p => p.Name == column.ColumnName))
                {
                    sequence.Add(new Tuple<PropertyInfo, string, int>(properties.First(p => p.Name == column.ColumnName), column.ColumnName, 0));
                }
                else if (headings.Contains(column.ColumnName))
                {
                    sequence.Add(new Tuple<PropertyInfo, string, int>(null, "Classifications", headings.IndexOf(column.ColumnName)));
                }
                else
                {
                    sequence.Add(new Tuple<PropertyInfo, string, int>(null, column.ColumnName, -1));
                }
            }
            return sequence;
        }

        /// <summary>
        /// Writes the products into the table and puts the whole table on the clipboard as tab
        /// separated text, headed by the library's names, the form that ProductTableFromClipboard
        /// reads back.
        /// </summary>
        public void ExportToClipboard(DataTable dataTable, List<Tuple<ProductObj, string, DataRow>> productsKeysDataRows, System.Windows.Controls.ProgressBar progressBar)
        {
            List<Tuple<PropertyInfo, string, int>> sequence = UpdateSequence(dataTable);
            double count = 0;
            foreach (Tuple<ProductObj, string, DataRow> productKeyRow in productsKeysDataRows)
            {
                if (productKeyRow.Item3 == null)
                {
                    AddDataRow(dataTable, sequence, productKeyRow.Item1);
                }
                else
                {
                    UpdateDataRow(productKeyRow.Item3, sequence, productKeyRow.Item1);
                }
                MarkMatchesExported(productKeyRow.Item1);
                count++;
                if (progressBar != null && productsKeysDataRows.Count > 0)
                {
                    progressBar.Value = 100 * count / productsKeysDataRows.Count;
                }
            }

            List<DataColumn> columns = dataTable.Columns.OfType<DataColumn>().ToList();
            List<double> scales = columns.Select(c => fieldMaps.FirstOrDefault(fm => fm.SpannerName == c.ColumnName) is ProductLibraryFieldObj fm && fm.ScaleBy != 0 ? fm.ScaleBy : 1).ToList();
            StringBuilder text = new StringBuilder();
            text.Append(string.Join("\t", columns.Select(c => fieldMaps.FirstOrDefault(fm => fm.SpannerName == c.ColumnName)?.LibraryName ?? c.ColumnName)));
            foreach (DataRow row in dataTable.Rows)
            {
                text.Append("\r\n");
                text.Append(string.Join("\t", columns.Select((c, n) =>
                {
                    object value = row[c];
                    if (value == null || Convert.IsDBNull(value)) return string.Empty;
                    if (value is double d) return (d / scales[n]).ToString(CultureInfo.CurrentCulture);
                    if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
                    return value.ToString().Replace("\t", " ").Replace("\r\n", " ");
                })));
            }
            System.Windows.Clipboard.SetText(text.ToString());
            if (progressBar != null)
            {
                progressBar.Value = 0;
            }
        }

        /// <summary>
        /// Deletes the rows of the given keys from the library's Access table.
        /// </summary>
        public bool DeleteInMDB(List<string> IDs)
        {
            string keyHeading = KeyCodeLibraryName();
            string path = ReplacedFilePath;
            if (string.IsNullOrEmpty(keyHeading) || string.IsNullOrEmpty(tableID) || !File.Exists(path) || IDs.Count == 0)
            {
                return false;
            }
            try
            {
                using (OleDbConnection connection = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + path + ";"))
                {
                    connection.Open();
                    string sql = "DELETE FROM [" + tableID.Replace("]", "]]") + "] WHERE [" + keyHeading.Replace("]", "]]") + "] = ?";
                    foreach (string id in IDs)
                    {
                        using (OleDbCommand command = new OleDbCommand(sql, connection))
                        {
                            command.Parameters.AddWithValue("@key", id);
                            command.ExecuteNonQuery();
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
                return false;
            }
        }
    }
}
