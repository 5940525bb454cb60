/*
 * Sets up a window over one sales data interface and a document. The constructor stores both and
 * keeps the settings line as it was. It clears the filter criteria and fills the drop-downs from
 * the document's measures and outlets and four time codes, then creates the empty lists the view
 * binds to. It reads the source before the controls are built, then sets the controls from the
 * interface's settings and binds the view to the window. ColourSalesGrid finds the shown sheet's
 * grid, turns the interface's codes into column colours and leaves a list of header rows that the
 * grid's row-loading handler reads to colour rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Spanner2
{
    /// <summary>
    /// The window's start and the lists its view binds to.
    /// </summary>
    public partial class SalesDataInterface : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Opens a sales data interface on a document: its source is read first, then the details
        /// tab shows what was found.
        /// </summary>
        public SalesDataInterface(SalesDataInterfaceObj dataInterface, DocumentObj doc)
        {
            DataInterface = dataInterface;
            Doc = doc;
            // The settings line from before any change, so a revert or a rename can find it.
            originalInterface = dataInterface.SettingsString();

            importProductsNameCriteria = [];
            importProductsIDCriteria = string.Empty;
            spannerProductsNameCriteria = [];
            spannerProductsIDCriteria = string.Empty;
            spannerProductsUPCCriteria = string.Empty;
            spannerProductsFilter = [];
            excelSalesDataMin = double.NaN;
            excelSalesDataMax = double.NaN;

            // Each measure's code becomes the value and its short description the text; an
            // outlet's name serves as both.
            MeasuresDropDown = new ObservableCollection<StringStringObj>(doc.Measures.Select(m => new StringStringObj(m.Code, m.ShortDescription)));
            OutletsDropDown = new ObservableCollection<StringStringObj>(doc.Outlets.Select(o => new StringStringObj(o, o)));
            // The time drop-down always offers these four codes, each with itself as value and
            // text.
            TimesDropDown = new ObservableCollection<StringStringObj>(new[] { "1P", "1L", "2P", "2L" }.Select(t => new StringStringObj(t, t)));
            MeasureOutletTime = new ObservableCollection<Tuple<string, string, ObservableCollection<Tuple<string, List<string>>>>>();
            MatchOutlets = new ObservableCollection<Tuple<string, List<string>>>();
            ProductMatches = new ObservableCollection<MatchObj>();
            ImportedProducts = new ObservableCollection<ImportProductObj>();
            SpannerProductsMatch = new ObservableCollection<MatchObj>();
            ClassificationsUpdates = new ObservableCollection<StringStringStringObj>();
            GuessedImportedProducts = new ObservableCollection<ImportProductObj>();
            GuessedSpannerProducts = new ObservableCollection<MatchObj>();
            DetailsMeasuresMatch = new ObservableCollection<StringStringObj>();
            DetailsOutletsMatch = new ObservableCollection<StringStringObj>();
            DetailsTimesMatch = new ObservableCollection<StringStringObj>();
            DetailsMeasuresOutletsMatch = new ObservableCollection<StringStringStringObj>();
            DetailsMeasuresTimesMatch = new ObservableCollection<StringStringStringObj>();
            DetailsOutletsTimesMatch = new ObservableCollection<StringStringStringObj>();
            DetailsMeasuresOutletsTimesMatch = new ObservableCollection<ObservableCollection<string>>();
            UpdateTimesDropDescriptions();

            // The source is read before InitializeComponent and before DataContext is set, so
            // DataSheets already holds the imported sheets when the view first binds.
            DataInterface.ImportData();

            InitializeComponent();
            // The two radio buttons are set as opposites, so one of them is always checked.
            RadioButton_MatchToSpanner.IsChecked = DataInterface.MatchToSpanner;
            RadioButton_MatchToExcel.IsChecked = !DataInterface.MatchToSpanner;
            // Only a button whose Tag equals the interface's Update text is checked; if no Tag
            // matches, every update button is left unchecked.
            foreach (RadioButton updateButton in StackPanel_Update.Children.OfType<RadioButton>())
            {
                updateButton.IsChecked = (string)updateButton.Tag == DataInterface.Update;
            }
            // DataContext is set only after every bound list exists and the controls are created.
            DataContext = this;

            MakeDetailsTab();
            MapClassificationUpdateOptions();
        }

        private string originalInterface;
        private string spannerProductsUPCCriteria;

        public ObservableCollection<StringStringObj> OutletsDropDown { get; set; }
        public ObservableCollection<ImportProductObj> GuessedImportedProducts { get; set; }
        public ObservableCollection<MatchObj> GuessedSpannerProducts { get; set; }

        // Dimension matches of the details tab, one list per combination of dimensions.
        public ObservableCollection<StringStringObj> DetailsMeasuresMatch { get; set; }
        public ObservableCollection<StringStringObj> DetailsOutletsMatch { get; set; }
        public ObservableCollection<StringStringObj> DetailsTimesMatch { get; set; }
        public ObservableCollection<StringStringStringObj> DetailsMeasuresOutletsMatch { get; set; }
        public ObservableCollection<StringStringStringObj> DetailsMeasuresTimesMatch { get; set; }
        public ObservableCollection<StringStringStringObj> DetailsOutletsTimesMatch { get; set; }
        public ObservableCollection<ObservableCollection<string>> DetailsMeasuresOutletsTimesMatch { get; set; }

        /// <summary>
        /// The imported sheets, shown one to a tab.
        /// </summary>
        public List<ImportSheetObj> DataSheets
        {
            // Gives the interface's own list, so sheets the interface adds or changes show here
            // without a copy.
            get { return DataInterface.dataSheets; }
        }

        /// <summary>
        /// The position in each imported product's values that the match list shows.
        /// </summary>
        public int ExcelSalesDataIndex
        {
            get { return excelSalesDataIndex; }
            set
            {
                excelSalesDataIndex = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// The grid of the sheet shown in the view data tabs, or null before it is drawn.
        /// </summary>
        private DataGrid ViewDataGrid()
        {
            // Gives the first DataGrid under the view data tabs, or null if none has been drawn
            // yet.
            return FindChild<DataGrid>(TabControl_ViewData);
        }

        /// <summary>
        /// Searches depth first: each child is tested before its descendants, and the first T found
        /// in visual order is returned; a null parent or no match gives null.
        /// </summary>
        private static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found) return found;
                T deeper = FindChild<T>(child);
                if (deeper != null) return deeper;
            }
            return null;
        }

        /// <summary>
        /// Colours the shown sheet by the interface's codes: the product ID column green, the
        /// description columns yellow, and the rows and columns that hold measure, outlet and time
        /// headings blue.
        /// </summary>
        private void ColourSalesGrid()
        {
            DataGrid dataGrid = ViewDataGrid();
            if (dataGrid == null) return;

            List<int> headerRows = new List<int>();
            List<int> headerColumns = new List<int>();
            foreach (string code in new[] { DataInterface.MeasureCode, DataInterface.OutletCode, DataInterface.TimeCode })
            {
                // A null code counts as empty. Parts split on spaces, commas and semicolons;
                // digits become a header row and letters a header column. With MeasureCode "2",
                // OutletCode "B" and TimeCode "1 3", the header rows are 2, 1 and 3 and the header
                // columns hold B's number; a mixed part such as "A1" is skipped.
                foreach (string part in (code ?? string.Empty).Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (part.All(char.IsDigit) && int.TryParse(part, out int row)) headerRows.Add(row);
                    else if (part.All(char.IsLetter)) headerColumns.Add(ExcelFunctions.ColNo(part.ToUpperInvariant()));
                }
            }
            // An empty ID code gives -1, which c + 1 (never below 1) cannot equal, so no column
            // turns green.
            int idColumn = string.IsNullOrEmpty(DataInterface.ProductIDCode) ? -1 : ExcelFunctions.ColNo(DataInterface.ProductIDCode.ToUpperInvariant());
            List<int> descriptionColumns = (DataInterface.ProductDescriptionCodes ?? string.Empty).Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(p => p.All(char.IsLetter)).Select(p => ExcelFunctions.ColNo(p.ToUpperInvariant())).ToList();

            // Grid columns count from 0 and the codes from 1, hence c + 1. Green for the ID wins
            // over yellow for a description, and yellow wins over blue for a header, so a column
            // named in two codes takes the first colour.
            for (int c = 0; c < dataGrid.Columns.Count; c++)
            {
                Brush brush = c + 1 == idColumn ? Brushes.PaleGreen : descriptionColumns.Contains(c + 1) ? Brushes.LightYellow : headerColumns.Contains(c + 1) ? Brushes.LightBlue : null;
                // Each column gets a fresh style, so a column that no longer matches any code
                // loses its old background.
                Style style = new Style(typeof(DataGridCell));
                if (brush != null) style.Setters.Add(new Setter(DataGridCell.BackgroundProperty, brush));
                dataGrid.Columns[c].CellStyle = style;
            }

            // Removing the handler before adding it keeps exactly one subscription however often
            // the grid is coloured; otherwise every call would add another.
            dataGrid.LoadingRow -= DataGrid_ViewData_LoadingRow;
            dataGrid.LoadingRow += DataGrid_ViewData_LoadingRow;
            // The list is replaced before Refresh, so the rows that Refresh rebuilds read the new
            // header rows through the handler.
            colouredHeaderRows = headerRows;
            dataGrid.Items.Refresh();
        }

        /// <summary>
        /// The header rows shared between ColourSalesGrid and the grid's row-loading handler.
        /// </summary>
        private List<int> colouredHeaderRows = new List<int>();

        private void DataGrid_ViewData_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // GetIndex counts from 0, so sheet row 1 is index 0. Every other row is set white
            // rather than left as it was, so a row that is no longer a header loses its blue.
            e.Row.Background = colouredHeaderRows.Contains(e.Row.GetIndex() + 1) ? Brushes.LightBlue : Brushes.White;
        }

        /// <summary>
        /// Shows the first sheet that takes part in the import.
        /// </summary>
        private void SelectFirstUnhiddenSheet()
        {
            // Null entries are skipped and the first sheet in list order with Import set is
            // chosen; if there is none, the selected tab stays as it was.
            ImportSheetObj first = DataSheets.FirstOrDefault(ds => ds != null && ds.Import);
            if (first != null)
            {
                TabControl_ViewData.SelectedItem = first;
            }
        }
    }
}
