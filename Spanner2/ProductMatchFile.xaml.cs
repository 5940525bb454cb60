/*
 * Lets the user match an Excel workbook's codes against Spanner's products by choosing two columns
 * on a worksheet. When the window first renders it opens the file read-only, lists its sheets and
 * selects the first one, and selecting a sheet triggers ShowSheet. ShowSheet reads each sheet only
 * once into a cache, builds the display grid, and asks ProductMatching to suggest both columns.
 * ColumnsChanged then tints those columns and counts matches. The text boxes and the Match button
 * feed typed column letters back through the same path, and Match stores the pairs and closes the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using static Spanner2.ImportSubstituteData;

namespace Spanner2
{
    /// <summary>
    /// The worksheet of a file being matched with Spanner's products.  The
    /// user picks the column holding the file's own codes and the column
    /// holding Spanner's codes; the pairs read from those columns are
    /// returned in <see cref="CodePairs"/>.
    /// </summary>
    public partial class ProductMatchFile : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Callers here pass the property name explicitly, so nothing relies on the caller-member
        /// default.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Cell backgrounds are strings, so these ARGB hex forms sit alongside named colours such
        /// as White and Gainsboro.
        /// </summary>
        private const string fileCodeColour = "#FFAAFFAA";
        private const string spannerCodeColour = "#FFAAAAFF";

        private string fileName;
        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                fileName = value;
                NotifyPropertyChanged("FileName");
            }
        }

        // The pairings read out once the user accepts.
        public List<ProductMatching.CodePair> CodePairs { get; private set; }

        /// <summary>
        /// Never null after construction, because a null argument becomes an empty list; its count
        /// is the denominator of the match summary.
        /// </summary>
        private readonly List<string> codes;
        private readonly DocumentObj document;

        public ObservableCollection<string> SheetNames { get; } = new ObservableCollection<string>();
        public ObservableCollection<ObservableCollection<ExcelCellObj>> ExcelData { get; } = new ObservableCollection<ObservableCollection<ExcelCellObj>>();

        /// <summary>
        /// Opened in Window_ContentRendered and kept open so sheets can be read lazily on
        /// selection; disposed in Window_Closing after the spreadsheet that wraps it.
        /// </summary>
        private System.IO.FileStream stream;
        private DocumentFormat.OpenXml.Packaging.SpreadsheetDocument spreadsheet;
        /// <summary>
        /// Cache of rows per sheet name. The entry is added before reading, so a failed or partial
        /// read stays cached and is not retried.
        /// </summary>
        private readonly Dictionary<string, List<List<string>>> sheets = new Dictionary<string, List<List<string>>>();
        /// <summary>
        /// Rows of the sheet on display; ColumnsChanged and the Match button read code pairs from
        /// this list.
        /// </summary>
        private List<List<string>> rows = new List<List<string>>();
        /// <summary>
        /// Columns currently painted, kept so they can be reset to White before new ones are
        /// painted; both are zeroed whenever the grid is rebuilt.
        /// </summary>
        private int tintedFileCodeColumn;
        private int tintedSpannerCodeColumn;

        private string selectedSheet;
        public string SelectedSheet
        {
            get
            {
                return selectedSheet;
            }
            set
            {
                selectedSheet = value;
                NotifyPropertyChanged("SelectedSheet");
                // Assigning the property is what displays a sheet; null or empty names only clear
                // the selection.
                if (!string.IsNullOrEmpty(value))
                    ShowSheet(value);
            }
        }

        /// <summary>
        /// 1-based column number, with 0 meaning no column chosen; the same rule holds for
        /// spannerCodeColumn.
        /// </summary>
        private int fileCodeColumn;
        public string FileCodeColumnDesc
        {
            get
            {
                return fileCodeColumn > 0 ? ExcelFunctions.ColName(fileCodeColumn) : string.Empty;
            }
            set
            {
                // Unparseable text becomes 0, which clears the choice. Retinting and recounting
                // happen only later, in ColumnsChanged.
                fileCodeColumn = ColumnNumber(value);
                NotifyPropertyChanged("FileCodeColumnDesc");
            }
        }

        private int spannerCodeColumn;
        public string SpannerCodeColumnDesc
        {
            get
            {
                return spannerCodeColumn > 0 ? ExcelFunctions.ColName(spannerCodeColumn) : string.Empty;
            }
            set
            {
                spannerCodeColumn = ColumnNumber(value);
                NotifyPropertyChanged("SpannerCodeColumnDesc");
            }
        }

        private string matchSummary;
        public string MatchSummary
        {
            get
            {
                return matchSummary;
            }
            set
            {
                matchSummary = value;
                NotifyPropertyChanged("MatchSummary");
            }
        }

        public ProductMatchFile(string filePath, List<string> codesToMatch, DocumentObj doc)
        {
            InitializeComponent();
            FileName = filePath;
            codes = codesToMatch ?? new List<string>();
            document = doc;
        }

        /// <summary>
        /// Trims and uppercases, then accepts one to three letters A–Z only. For example, " ab "
        /// becomes "AB" and goes to ColNo, while "A1" or "ABCD" give 0.
        /// </summary>
        private static int ColumnNumber(string letters)
        {
            if (string.IsNullOrWhiteSpace(letters))
                return 0;
            string s = letters.Trim().ToUpper();
            if (s.Length >= 4 || !s.All(c => c >= 'A' && c <= 'Z'))
                return 0;
            return ExcelFunctions.ColNo(s);
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(fileName))
                {
                    // FileShare.ReadWrite lets the workbook be opened even while another program
                    // holds it open for writing.
                    stream = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    spreadsheet = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(stream, false);
                    // Hidden sheets are listed too; only the name (Item1) is kept.
                    ExcelFunctions.SheetNamesWithHidden(spreadsheet).ToList().ForEach(fn => SheetNames.Add(fn.Item1));
                    if (SheetNames.Count > 0)
                        SelectedSheet = SheetNames[0];
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Spreadsheet first, then its underlying stream. Errors are swallowed so they
                // cannot stop the window closing.
                spreadsheet?.Dispose();
                if (stream != null)
                    stream.Dispose();
            }
            catch
            {
            }
        }

        private void ShowSheet(string sheetName)
        {
            try
            {
                if (!sheets.TryGetValue(sheetName, out var sheetRows))
                {
                    sheetRows = new List<List<string>>();
                    sheets.Add(sheetName, sheetRows);
                    try
                    {
                        // Runs synchronously; the progress callback pushes each value to the bar
                        // through the application dispatcher at Background priority.
                        SubstituteImport.ReadSheet(spreadsheet, sheetName, sheetRows,
                            done => Application.Current.Dispatcher.Invoke(() => ProgressBar_Prog.Value = done, DispatcherPriority.Background));
                    }
                    catch (Exception ex)
                    {
                        // After a read error, whatever rows were read are still cached and shown.
                        MessageBox.Show(ex.Message);
                    }
                    ProgressBar_Prog.Value = 0;
                }
                rows = sheetRows;

                ExcelData.Clear();
                tintedFileCodeColumn = 0;
                tintedSpannerCodeColumn = 0;
                if (rows.Count > 0)
                {
                    // The widest row sets the grid width; shorter rows are padded with empty
                    // strings so every display row has maxCols + 1 cells.
                    int maxCols = rows.Max(lst => lst.Count);
                    // Index 0 of every display row is a header cell (a blank corner or row
                    // number), so a display index equals the 1-based spreadsheet column number,
                    // which Tint relies on.
                    ObservableCollection<ExcelCellObj> topRow = new ObservableCollection<ExcelCellObj>() { new ExcelCellObj() { Content = string.Empty, Background = "White", Width = 50 } };
                    Enumerable.Range(1, maxCols).Select(i => ExcelFunctions.ColName(i)).ToList().ForEach(s => topRow.Add(new ExcelCellObj { Content = s, Background = "Gainsboro" }));
                    ExcelData.Add(topRow);

                    int rowNo = 1;
                    rows.ForEach(lst =>
                    {
                        ObservableCollection<ExcelCellObj> cells = new ObservableCollection<ExcelCellObj>() { new ExcelCellObj() { Content = rowNo.ToString(), Background = "Gainsboro", Width = 50 } };
                        rowNo++;
                        for (int i = 0; i < maxCols; i++)
                            cells.Add(new ExcelCellObj { Content = i < lst.Count ? lst[i] : string.Empty, Background = "White" });
                        ExcelData.Add(cells);
                    });
                }

                (this.fileCodeColumn, this.spannerCodeColumn) = ProductMatching.SuggestCodePairColumns(rows, codes, document.Products);
                NotifyPropertyChanged("FileCodeColumnDesc");
                NotifyPropertyChanged("SpannerCodeColumnDesc");
                ColumnsChanged();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void ColumnsChanged()
        {
            // Spanner's column is painted before the file's, so if both name the same column it
            // ends up in the file colour.
            Tint(tintedFileCodeColumn, "White");
            Tint(tintedSpannerCodeColumn, "White");
            Tint(spannerCodeColumn, spannerCodeColour);
            Tint(fileCodeColumn, fileCodeColour);
            tintedFileCodeColumn = fileCodeColumn;
            tintedSpannerCodeColumn = spannerCodeColumn;

            // The summary appears only for two distinct chosen columns, for example the
            // SpannerLanguage.Matched text followed by "87 / 120" when 87 of 120 codes match.
            if (fileCodeColumn > 0 && spannerCodeColumn > 0 && fileCodeColumn != spannerCodeColumn)
            {
                List<ProductMatching.CodePair> pairs = ProductMatching.ReadCodePairs(rows, fileCodeColumn, spannerCodeColumn);
                int matched = ProductMatching.MatchThroughCodePairs(codes, document.Products, pairs).Count;
                MatchSummary = string.Format("{0}: {1} / {2}", SpannerLanguage.Matched, matched, codes.Count);
            }
            else
                MatchSummary = string.Empty;
        }

        private void Tint(int column, string colour)
        {
            if (column <= 0)
                return;
            // Rows have maxCols + 1 cells, so with 5 columns column 5 is painted and a typed
            // column 6 is skipped.
            for (int r = 1; r < ExcelData.Count; r++) // the top row is the column letters
            {
                if (column < ExcelData[r].Count)
                    ExcelData[r][column].Background = colour;
            }
        }

        /// <summary>
        /// Forces each box's current text through its binding now, so the column fields hold what
        /// is typed before ColumnsChanged reads them; a box without a binding is skipped.
        /// </summary>
        private void UpdateColumnsFromBoxes()
        {
            foreach (TextBox tb in new[] { TextBox_FileCode, TextBox_SpannerCode })
            {
                var be = tb.GetBindingExpression(TextBox.TextProperty);
                be?.UpdateSource();
            }
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateColumnsFromBoxes();
                ColumnsChanged();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Enter applies the typed columns without leaving the box.
                if (e.Key == Key.Enter)
                {
                    UpdateColumnsFromBoxes();
                    ColumnsChanged();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void JellyButton_Match_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Re-reads the boxes so text that was typed but not yet committed still counts.
                UpdateColumnsFromBoxes();
                ColumnsChanged();
                // With an invalid pair of columns the window stays open without a message, and
                // CodePairs stays null.
                if (fileCodeColumn > 0 && spannerCodeColumn > 0 && fileCodeColumn != spannerCodeColumn)
                {
                    CodePairs = ProductMatching.ReadCodePairs(rows, fileCodeColumn, spannerCodeColumn);
                    // Setting DialogResult closes a window shown with ShowDialog, and the caller
                    // receives true.
                    DialogResult = true;
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
