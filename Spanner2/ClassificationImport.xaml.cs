/*
 * Loads one worksheet of an .xlsx workbook into a grid of strings and lets the user choose a
 * header row, a key column, a product-side key and a target for each column. Values that differ
 * are then written into the document's products as one "Classifications Import" action passed to
 * document.AddAndDo. A saved settings list, a plain file name or a template each open the
 * workbook; the first and last can run the import without user input. ImportSheet or cached rows
 * fill ExcelData, MakeHeaders derives the labels, and RunUpdateString reads the column combos
 * through ImportComboIndices and CreateUpdateMap to build the change list.
 */
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Win32;
using Spanner2.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for ClassificationImport.xaml
    /// </summary>
    public partial class ClassificationImport : Window, INotifyPropertyChanged

    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the caller's member name by default, so setters can call it
        /// bare. Computed getters such as HeaderHighlightWidth and ImportVisibility are only
        /// re-read when their names are passed explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Public entry point that lets other windows make the bindings re-read a named property,
        /// including the computed ones that have no setter.
        /// </summary>
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }
        /// <summary>
        /// Cache of sheets already read, each stored as a sheet name with its row lists. The
        /// SelectedSheet setter reuses a matching entry instead of reading the workbook again.
        /// </summary>
        public List<Tuple<string, List<ObservableCollection<string>>>> importedSheets;
        public ObservableCollection<string> SheetNames { get; set; }
        /// <summary>
        /// Holds one entry per cell of the header row. String1 is the localized word for column
        /// plus the column letter, and String2 is the header cell's text. An entry's position is
        /// the column index used by the mapping combo boxes, savedComboIndices and updateMap.
        /// </summary>
        public ObservableCollection<StringStringObj> ExcelHeaders { get; set; }
        /// <summary>
        /// Sheet rows as lists of cell strings, so sheet row n sits at index n - 1. After
        /// ImportSheet every row holds at least one cell, and gaps in the sheet are filled with
        /// empty strings.
        /// </summary>
        public ObservableCollection<ObservableCollection<string>> ExcelData { get; set; }
        public ObservableCollection<string> ExcelRowHeaders { get; set; }
        public ObservableCollection<string> ExcelColumnHeaders { get; set; }
        private string selectedSheet;
        public string SelectedSheet
        {
            get { return selectedSheet; }
            set
            {
                selectedSheet = value;
                if(!String.IsNullOrEmpty(value))
                {
                    //if sheet has already been imported, use the prior import
                    if(importedSheets.Any(tpl => tpl.Item1 == value))
                    {
                        // The three lists are cleared before refilling because MakeHeaders only
                        // appends labels.
                        ExcelData.Clear();
                        ExcelRowHeaders.Clear();
                        ExcelColumnHeaders.Clear();
                        Tuple<string, List<ObservableCollection<string>>> curTpl = importedSheets.First(tpl => tpl.Item1 == value);
                        // The row count is kept as a double so that i / dnmntr is a fraction from
                        // 0 to 1. With 1000 cached rows, row 200 sets the bar to 0.2.
                        double dnmntr = Convert.ToDouble(curTpl.Item2.Count);

                        for (int i = 0; i < curTpl.Item2.Count; i++)
                        {
                            ExcelData.Add(curTpl.Item2[i]);
                            // Progress is pushed every 200 rows. Dispatcher.Invoke at Background
                            // priority first lets queued higher-priority work such as rendering
                            // run, so the bar visibly moves while the loop holds the UI thread.
                            if (i % 200 == 0)
                            {
                                // The progress update is skipped before the window is loaded,
                                // which is the case when a constructor selects a sheet before the
                                // window is shown.
                                if (this.IsLoaded)
                                {
                                    Application.Current.Dispatcher.Invoke(() => ProgressBar_ClassificationImport.Value = i / dnmntr, DispatcherPriority.Background);
                                }
                            }
                        }
                        MakeHeaders();
                        ProgressBar_ClassificationImport.Value = 0;
                    }
                    else ImportSheet();
                }

                // Raised after the rows change, so bindings see the new data. It also runs for a
                // null or empty value, which only stores the name and reads nothing.
                NotifyPropertyChanged();
            }
        }
        private int selectedTransform;
        /// <summary>
        /// Index into ExcelTransformOptions. 0 means no transform, and 1 to 5 select the matching
        /// case in TransformExcelMatchCode.
        /// </summary>
        public int SelectedTransform
        {
            get { return selectedTransform; }
            set
            {
                selectedTransform = value;
                NotifyPropertyChanged();
            }
        }
        private int headerRow;
        public int HeaderRow
        {
            // Reads as 1-based and never below 1, even while the backing field is still 0. Code
            // inside the class uses headerRow directly and checks for values above 0 itself.
            get { return Math.Max(1, headerRow); }
            set
            {
                // Values of 0 or less are dropped, but the notifications and the header rebuild
                // still run, so the bound box re-reads and shows the previous row again.
                if (value > 0) headerRow = value;
                NotifyPropertyChanged();
                // The highlight position, its width and the ExcelHeaders list all depend on the
                // header row, so they are refreshed together.
                NotifyPropertyChanged("HeaderHighlightMargin");
                NotifyPropertyChanged("HeaderHighlightWidth");
                UpdateExcelHeaders();
            }
        }
        private string selectedInternalMatch;
        /// <summary>
        /// Holds the String1 code of an InternalMatchOptions entry, such as "UPC" or a
        /// classification index like "3", not its display text. RunUpdateString treats an all-digit
        /// code as a classification index and any other code as a ProductObj property name.
        /// </summary>
        public string SelectedInternalMatch
        {
            get { return selectedInternalMatch; }
            set
            {
                selectedInternalMatch = value;
                NotifyPropertyChanged();
                // The import button depends on the match target, because a column mapped to the
                // key's own target does not count as an update.
                NotifyPropertyChanged("ImportVisibility");
            }
        }
        private StringStringObj selectedExcelMatch;
        public StringStringObj SelectedExcelMatch
        {
            get { return selectedExcelMatch; }
            set
            {
                // A null value leaves the previously chosen key column selected.
                if (value != null) selectedExcelMatch = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged("ImportVisibility");
            }
        }
        /// <summary>
        /// Lists the product-side keys that the sheet's key column can match. Fixed codes come
        /// first, followed by one entry per classification heading whose String1 is that heading's
        /// index as text.
        /// </summary>
        public List<StringStringObj> InternalMatchOptions { get; set; }
        /// <summary>
        /// Lists the targets offered in each column's combo box, and a combo's SelectedIndex
        /// indexes this list. Indexes 0 to 3 are UPC, Name, image override and matches, and
        /// classification heading k is at index k + 4.
        /// </summary>
        public List<string> InternalImportOptions { get; set; }
        public List<string> ExcelTransformOptions { get; set; }
        public double HeaderHighlightWidth
        {
            get
            {
                // A highlight is only drawn when the header row exists in the data and has cells.
                // The width assumes every grid column is 100 units wide.
                if (headerRow > 0 && ExcelData.Count >= headerRow && ExcelData[headerRow - 1].Count > 0)
                {
                    // Finds the ScrollViewer inside the data ItemsControl's template so the
                    // highlight can follow scrolling. If the template has not been built yet, the
                    // unscrolled width is returned.
                    List<DependencyObject> oldItemsControlPresntrVsls = SpannerFunctions.VisualChildren(ItemsControl_ExcelData);
                    if (oldItemsControlPresntrVsls.Count > 0)
                    {
                        if (oldItemsControlPresntrVsls[0] is Border oldBorder)
                        {
                            if (oldBorder.Child is ScrollViewer docSV)
                            {
                                // Once the vertical offset reaches the header row, that row has
                                // scrolled out of view and the width becomes 0. Otherwise the
                                // width is clipped to the visible part: 12 columns (1200) with a
                                // horizontal offset of 300 and a viewport of 800 give min(800,
                                // 900) = 800.
                                if (docSV.VerticalOffset >= headerRow) return 0;
                                else return Math.Min(docSV.ViewportWidth, ExcelData[headerRow - 1].Count * 100 - docSV.HorizontalOffset);
                            }
                        }
                    }

                    // Used before layout exists: the full row width, so 7 columns give 700.
                    return ExcelData[headerRow - 1].Count * 100;
                }
                else return 0;
            }
        }
        public Thickness HeaderHighlightMargin
        {
            get
            {
                // A left margin of 50 clears the row-number strip, and each row is treated as 18
                // units high. With headerRow 3 and a vertical offset of 1, the top margin is (3 -
                // 1) * 18 = 36.
                if (headerRow > 0 && ExcelData.Count >= headerRow && ExcelData[headerRow - 1].Count > 0)
                {
                    List<DependencyObject> oldItemsControlPresntrVsls = SpannerFunctions.VisualChildren(ItemsControl_ExcelData);
                    if (oldItemsControlPresntrVsls.Count > 0)
                    {
                        if (oldItemsControlPresntrVsls[0] is Border oldBorder)
                        {
                            if (oldBorder.Child is ScrollViewer docSV)
                            {
                                // Uses the same scrolled-out test as the width, so the margin and
                                // the width collapse together.
                                if (docSV.VerticalOffset >= headerRow) return new Thickness(0, 0, 0, 0);
                                else return new Thickness(50, (headerRow - docSV.VerticalOffset) * 18, 0, 0);
                            }
                        }
                    }
                    // Before layout the offset is taken as 0, so headerRow 3 gives a top margin of
                    // 54.
                    return new Thickness(50, headerRow * 18, 0, 0);
                }
                else return new Thickness(0, 0, 0, 0);
            }
        }
        public Visibility ImportVisibility
        {
            get
            {
                // Requires at least one data row below the header, a non-empty header list and a
                // chosen key column. Because headerRow is 1-based, headerRow < Count means index
                // headerRow exists.
                if (headerRow < ExcelData.Count && ExcelHeaders.Count > 0 && ComboBox_ExcelHeaders.SelectedIndex >= 0)
                {
                    //check if any of the other combo boxes have the same value, if they do, hide the import button
                    List<int> cmbInds = ImportComboIndices();
                    // An empty list means there are no saved indices and the combo boxes could not
                    // be found in the visual tree, so there is nothing to import.
                    if (cmbInds.Count > 0)
                    {
                        //convert the spanner match into a combo box index value
                        int selectedMatchIndex = -2;
                        // Every UPC-style key maps to combo index 0, so a column mapped to UPC
                        // does not count while products are matched by UPC. The next test is a
                        // separate if, and its branches only fire for Name or a planogram heading.
                        if (selectedInternalMatch == "UPC" || selectedInternalMatch == "UPC13" || selectedInternalMatch == "UPC813" || selectedInternalMatch == "UPCTrimLeading0") selectedMatchIndex = 0;
                        if (selectedInternalMatch == "Name") selectedMatchIndex = 1;
                        else if (document.PlanogramClassificationHeadings.Contains(selectedInternalMatch))
                        {
                            // For a planogram classification heading, the index is its position in
                            // InternalImportOptions, which is the same numbering the combos use.
                            selectedMatchIndex = InternalImportOptions.IndexOf(selectedInternalMatch);
                        }

                        // The button appears as soon as one column is mapped to something other
                        // than none and other than the key's target, not counting the combo at the
                        // key column's own position.
                        for (int count = 0; count < cmbInds.Count; count++)
                        {
                            //all others must be none, as set in the bindings
                            if (ComboBox_ExcelHeaders.SelectedIndex != count && cmbInds[count] != selectedMatchIndex && cmbInds[count] > -1) return Visibility.Visible;
                        }
                        return Visibility.Hidden;
                    }
                    else return Visibility.Hidden;
                }
                else return Visibility.Hidden;
            }
        }
        /// <summary>
        /// Returns every column combo's SelectedIndex in item order. While savedComboIndices is
        /// set, as it is before the window renders or during a run without a visible window, the
        /// stored values are returned instead of reading the controls.
        /// </summary>
        private List<int> ImportComboIndices()
        {
            if (savedComboIndices != null) return savedComboIndices;
            // Walks the ItemsControl's template: Border, then ItemsPresenter, then the StackPanel
            // items panel, then each item's ContentPresenter and the Grid it hosts. A different
            // nesting in the XAML makes this return an empty list.
            List<DependencyObject> itmsCntrlPresntrVsls = SpannerFunctions.VisualChildren(ItemsControl_FromTo);
            if (itmsCntrlPresntrVsls.Count > 0)
            {
                if (itmsCntrlPresntrVsls[0] is Border itmsCntrlBrdr)
                {
                    if (itmsCntrlBrdr.Child is ItemsPresenter iPres)
                    {
                        List<DependencyObject> iPresVsls = SpannerFunctions.VisualChildren(iPres);
                        if (iPresVsls.Count > 0)
                        {
                            if (iPresVsls[0] is StackPanel sp)
                            {
                                // Every ComboBox in each item's Grid adds one index, in item
                                // order. Callers treat position i as column i of ExcelHeaders.
                                return sp
                                    .Children.OfType<ContentPresenter>().SelectMany(cp => SpannerFunctions.VisualChildren(cp))
                                    .OfType<Grid>().ToList()
                                    .SelectMany(grd => grd.Children.OfType<ComboBox>())
                                    .Select(cmb => cmb.SelectedIndex).ToList();
                            }
                        }
                    }
                }
            }
            // Returned when the template has not been realised yet; callers treat it as no
            // mappings.
            return new List<int>() { };
        }
        /// <summary>
        /// The open document whose products, classification headings and action history the import
        /// reads and changes.
        /// </summary>
        DocumentObj document;
        /// <summary>
        /// Opened read-only by a constructor and released in Window_Closing, after a successful run
        /// without a window, or at the end of the template constructor.
        /// </summary>
        SpreadsheetDocument spreadsheet;
        /// <summary>
        /// The workbook's shared strings part, where text cells store an index into its table. When
        /// it is null, such cells fall through to their raw stored value.
        /// </summary>
        private SharedStringTablePart? stringTable;
        /// <summary>
        /// Built by CreateUpdateMap with one entry per mapped column: the ProductObj property to
        /// set or null; then -1 for a property, -2 for matches, or a classification index; then the
        /// sheet column index.
        /// </summary>
        private List<Tuple<PropertyInfo?, int, int>>? updateMap;
        /// <summary>
        /// Rebuilds a saved import from settings read by position: 0 file path, 1 sheet, 2 header
        /// row, 3 key column header, 4 transform index, 5 product key code, then pairs of column
        /// header and target code from 6 onward. When every part resolves and the update makes
        /// changes, the window is never shown. Any step that fails opens the dialog with whatever
        /// has been set so far.
        /// </summary>
        public ClassificationImport(List<string> settings, DocumentObj doc)
        {
            InitializeComponent();
            // The collections are created before any import because the SelectedSheet setter,
            // ImportSheet and the computed properties all use them.
            importedSheets = new List<Tuple<string, List<ObservableCollection<string>>>>() { };
            ExcelHeaders = new ObservableCollection<StringStringObj>() { };
            ExcelData = new ObservableCollection<ObservableCollection<string>>() { };
            ExcelRowHeaders = new ObservableCollection<string>() { };
            ExcelColumnHeaders = new ObservableCollection<string>() { };
            SheetNames = new ObservableCollection<string>() { };
            document = doc;
            try
            {
                AddExcelTransformations();
                SetInternalMatchOptions();
                string fileNameToUpdate = string.Empty;
                // A saved path that exists after SpannerFunctions.FilePathSubstitutions is used
                // directly. Otherwise the user picks a file, and the dialog starts in the saved
                // path's folder when one can be derived.
                if (File.Exists(SpannerFunctions.FilePathSubstitutions(settings[0])))
                {
                    fileNameToUpdate = SpannerFunctions.FilePathSubstitutions(settings[0]);
                }
                else
                {
                    OpenFileDialog openDialog = new OpenFileDialog();
                    openDialog.Title = SpannerLanguage.Open + " Excel " + SpannerLanguage.Classifications + " " + SpannerLanguage.File;
                    openDialog.AddExtension = true;
                    openDialog.Filter = "Excel " + SpannerLanguage.Files + " (*.xlsx)| *.xlsx";
                    openDialog.DefaultExt = "xlsx";
                    // A failure while deriving the folder is ignored, so a malformed saved path
                    // still leads to the open dialog.
                    if (!String.IsNullOrEmpty(settings[0])) { try { openDialog.DefaultDirectory = Path.GetDirectoryName(SpannerFunctions.FilePathSubstitutions(settings[0])); } catch { } }
                    if (openDialog.ShowDialog() == true)
                    {
                        fileNameToUpdate = openDialog.FileName;
                    }
                }

                // Cancelling the file dialog leaves the name empty, so the constructor returns
                // without reading anything or showing the window.
                if (!String.IsNullOrEmpty(fileNameToUpdate))
                {
                    passedFileName = fileNameToUpdate;
                    // The false argument opens the workbook read-only, so the file itself is not
                    // written.
                    spreadsheet = SpreadsheetDocument.Open(fileNameToUpdate, false);
                    stringTable = spreadsheet.WorkbookPart?.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
                    ExcelFunctions.SheetNamesWithHidden(spreadsheet).Select(fn => fn.Item1).ToList().ForEach(fn => { SheetNames.Add(fn); });
                    // The backing field is set instead of SelectedSheet, so no rows are read until
                    // the header row and key are known. A single sheet is taken without asking,
                    // and several sheets prompt a choice owned by the main window.
                    if (SheetNames.Contains(settings[1])) selectedSheet = settings[1];
                    else if (SheetNames.Count == 1) { selectedSheet = SheetNames[0]; }
                    else if (SheetNames.Count > 0)
                    {
                        ComboChoice choiceKeys = new ComboChoice(SpannerLanguage.Select + " " + SpannerLanguage.Sheet, SheetNames.ToList())
                        {
                            Owner = MainWindow.SharedApp.Main
                        };
                        if (choiceKeys.ShowDialog() == true)
                        {
                            selectedSheet = choiceKeys.ChoiceMade;
                        }
                    }
                    else
                    {
                        // A workbook with no sheets is reported, and the window is closed.
                        MessageBox.Show(SpannerLanguage.Sheets + " " + SpannerLanguage.Not + " " + SpannerLanguage.Found); Close();
                    }
                    if (!String.IsNullOrEmpty(selectedSheet))
                    {
                        if (int.TryParse(settings[2], out int parsedHedrRow))
                        {
                            headerRow = parsedHedrRow;
                            string spannerMatch = settings[5];
                            // The key must be a known String1 code. A classification index at or
                            // beyond the current number of headings fails this test.
                            if (InternalMatchOptions.Any(imo => imo.String1 == spannerMatch))
                            {
                                selectedInternalMatch = spannerMatch;
                                // Rows are read only now, after headerRow is set, so ExcelHeaders
                                // is built from the saved header row.
                                ImportSheet();
                                StringStringObj? sttsDsply = null;
                                // A key saved as "»" plus a column letter stands for a column with
                                // a blank header and is found by that letter at the end of
                                // String1, so "»C" matches the entry ending in " C". Otherwise the
                                // header text must match exactly.
                                if (settings[3].StartsWith("»") && ExcelHeaders.Any(xlh => xlh.String1.EndsWith(" " + settings[3].Substring(1)))) sttsDsply = ExcelHeaders.First(xlh => xlh.String1.EndsWith(" " + settings[3].Substring(1)));
                                else if (ExcelHeaders.Any(xlh => xlh.String2 == settings[3])) sttsDsply = ExcelHeaders.First(xlh => xlh.String2 == settings[3]);
                                if (sttsDsply != null)
                                {
                                    selectedExcelMatch = sttsDsply;
                                    if (int.TryParse(settings[4], out int transformIndex) && transformIndex >= 0)
                                    {
                                        selectedTransform = transformIndex;
                                        //get the current mapped cmbo indices, (mostly to make sure we are actually full of combo indices)
                                        List<int> cmbxIxs = ExcelHeaders.Select(xlh => -1).ToList();
                                        // Items from index 6 are read in pairs, and i < Count - 1
                                        // ignores a trailing unpaired item.
                                        for (int i = 6; i < settings.Count - 1; i += 2)
                                        {
                                            int citmpsn = -1;
                                            // The fixed codes map to combo indices 0 to 3. Any
                                            // other code is looked up as target text in
                                            // InternalImportOptions, which gives its
                                            // classification slot or -1.
                                            if (settings[i + 1] == "UPC") citmpsn = 0;
                                            else if (settings[i + 1] == "Name") citmpsn = 1;
                                            else if (settings[i + 1] == "ImageOverride") citmpsn = 2;
                                            else if (settings[i + 1] == "Matches") citmpsn = 3;
                                            else citmpsn = InternalImportOptions.IndexOf(settings[i + 1]);
                                            if (citmpsn >= 0)
                                            {
                                                int xlhPstn = -1;
                                                // For "»" entries, the letter after "»" is
                                                // matched against the column letter at the end of
                                                // String1.
                                                if (settings[i].StartsWith("»") && ExcelHeaders.Any(xlh => xlh.String1.EndsWith(" " + settings[i].Substring(1))))
                                                {
                                                    xlhPstn = ExcelHeaders.IndexOf(ExcelHeaders.First(xlh => xlh.String1.EndsWith(" " + settings[i].Substring(1))));
                                                }
                                                else if (ExcelHeaders.Any(xlh => xlh.String2 == settings[i]))
                                                {
                                                    xlhPstn = ExcelHeaders.IndexOf(ExcelHeaders.First(xlh => xlh.String2 == settings[i]));
                                                }

                                                if (xlhPstn > -1)
                                                {
                                                    // A later pair naming the same column overwrites an
                                                    // earlier one.
                                                    if (xlhPstn < cmbxIxs.Count) cmbxIxs[xlhPstn] = citmpsn;
                                                }
                                            }
                                        }
                                        // With no column mapped there is nothing to run, so the
                                        // dialog opens for the user to map columns.
                                        if (cmbxIxs.Any(cbi => cbi > -1))
                                        {
                                            // Stored so that ImportComboIndices returns these
                                            // values while the combo boxes do not exist yet.
                                            // Window_ContentRendered later copies them into the
                                            // controls.
                                            savedComboIndices = cmbxIxs;
                                            // RunUpdate returns true only when changes were
                                            // applied. On success the workbook is released and the
                                            // window is never shown; any other result opens the
                                            // dialog with the saved mapping in place so the user
                                            // can adjust it.
                                            if (!RunUpdate())
                                            {
                                                // Bindings attach only here, after the fields they
                                                // read have been filled.
                                                DataContext = this;
                                                ShowDialog();
                                            }
                                            else spreadsheet.Dispose();
                                        }
                                        else
                                        {
                                            DataContext = this;
                                            ShowDialog();
                                        }
                                    }
                                    else
                                    {
                                        DataContext = this;
                                        ShowDialog();
                                    }
                                }
                                else
                                {
                                    DataContext = this;
                                    ShowDialog();
                                }
                            }
                            else
                            {
                                DataContext = this;
                                ShowDialog();
                            }
                        }
                        else
                        {
                            DataContext = this;
                            ShowDialog();
                        }
                    }
                }
            }
            catch (Exception ew) { MessageBox.Show(ew.Message); Close(); }
        }

        /// <summary>
        /// Opens the given workbook with defaults of header row 1 and key "ID", and selects the
        /// first sheet whose flag from SheetNamesWithHidden is false, or else the first sheet. It
        /// sets DataContext but does not show the window.
        /// </summary>
        public ClassificationImport(string fileName, DocumentObj doc)
        {
            InitializeComponent();
            importedSheets = new List<Tuple<string, List<ObservableCollection<string>>>>() { };
            ExcelHeaders = new ObservableCollection<StringStringObj>() { };
            ExcelData = new ObservableCollection<ObservableCollection<string>>() { };
            ExcelRowHeaders = new ObservableCollection<string>() { };
            ExcelColumnHeaders = new ObservableCollection<string>() { };
            SheetNames = new ObservableCollection<string>() { };
            headerRow = 1;
            selectedInternalMatch = "ID";
            document = doc;
            passedFileName = fileName;
            try
            {
                AddExcelTransformations();
                SetInternalMatchOptions();
                spreadsheet = SpreadsheetDocument.Open(fileName, false);
                stringTable = spreadsheet.WorkbookPart?.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
                List<(string, bool)> sheetNames = ExcelFunctions.SheetNamesWithHidden(spreadsheet).ToList();
                sheetNames.ForEach(fn => { SheetNames.Add(fn.Item1); });
                // Going through the SelectedSheet setter reads the sheet immediately, unlike the
                // other constructors, which set the backing field.
                if (sheetNames.Any(tpl => !tpl.Item2)) { SelectedSheet = sheetNames.First(tpl => !tpl.Item2).Item1; }
                else if (sheetNames.Count > 0) { SelectedSheet = sheetNames.First().Item1; }
                DataContext = this;
            }
            catch { Close(); }

        }

        /// <summary>
        /// Runs a template import without showing the window. Every decision and failure is added
        /// to actions, which end up joined by newlines in aiResult, and the workbook is released at
        /// the end whatever happened. The user is asked only when the file or the sheet cannot be
        /// found.
        /// </summary>
        public ClassificationImport(AiDataTransferModels.ExcelClassificationsImportTemplate template, DocumentObj doc)
        {
            List<string> actions = new List<string>() { };
            InitializeComponent();
            importedSheets = new List<Tuple<string, List<ObservableCollection<string>>>>() { };
            ExcelHeaders = new ObservableCollection<StringStringObj>() { };
            ExcelData = new ObservableCollection<ObservableCollection<string>>() { };
            ExcelRowHeaders = new ObservableCollection<string>() { };
            ExcelColumnHeaders = new ObservableCollection<string>() { };
            SheetNames = new ObservableCollection<string>() { };
            document = doc;
            try
            {
                AddExcelTransformations();
                SetInternalMatchOptions();
                string fileNameToUpdate = string.Empty;
                if (File.Exists(SpannerFunctions.FilePathSubstitutions(template.FilePath)))
                {
                    fileNameToUpdate = SpannerFunctions.FilePathSubstitutions(template.FilePath);
                }
                else
                {
                    actions.Add("User prompted for file");
                    OpenFileDialog openDialog = new OpenFileDialog();
                    openDialog.Title = SpannerLanguage.Open + " Excel " + SpannerLanguage.Classifications + " " + SpannerLanguage.File;
                    openDialog.AddExtension = true;
                    openDialog.Filter = "Excel " + SpannerLanguage.Files + " (*.xlsx)| *.xlsx";
                    openDialog.DefaultExt = "xlsx";
                    if (!String.IsNullOrEmpty(template.FilePath)) { try { openDialog.DefaultDirectory = Path.GetDirectoryName(SpannerFunctions.FilePathSubstitutions(template.FilePath)); } catch { } }
                    if (openDialog.ShowDialog() == true)
                    {
                        fileNameToUpdate = openDialog.FileName;
                    }
                }

                if (!String.IsNullOrEmpty(fileNameToUpdate))
                {
                    passedFileName = fileNameToUpdate;
                    spreadsheet = SpreadsheetDocument.Open(fileNameToUpdate, false);
                    stringTable = spreadsheet.WorkbookPart?.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
                    ExcelFunctions.SheetNamesWithHidden(spreadsheet).Select(fn => fn.Item1).ToList().ForEach(fn => { SheetNames.Add(fn); });
                    // The sheet is chosen as in the settings constructor, but each fallback is
                    // recorded. Finding no sheets only records a message and does not close the
                    // window.
                    if (SheetNames.Contains(template.SheetName)) selectedSheet = template.SheetName;
                    else if (SheetNames.Count == 1)
                    {
                        actions.Add($"Only 1 sheet in file, sheet {SheetNames[0]} used");
                        selectedSheet = SheetNames[0];
                    }
                    else if (SheetNames.Count > 0)
                    {
                        actions.Add($"Sheet {template.SheetName} not found user prompted to select sheet");
                        ComboChoice choiceKeys = new ComboChoice(SpannerLanguage.Select + " " + SpannerLanguage.Sheet, SheetNames.ToList())
                        {
                            Owner = MainWindow.SharedApp.Main
                        };
                        if (choiceKeys.ShowDialog() == true)
                        {
                            selectedSheet = choiceKeys.ChoiceMade;
                        }
                        else { actions.Add($"No sheet selected"); }
                    }
                    else
                    {
                        actions.Add("Sheets not found in file");
                    }
                    if (!String.IsNullOrEmpty(selectedSheet))
                    {
                        int hdrRowNmbr = template.HeaderRow;
                        // A header row below 1 is refused rather than clamped, and the reason is
                        // recorded.
                        if (hdrRowNmbr >= 1)
                        {
                            headerRow = hdrRowNmbr;
                            string spannerMatch = template.SpannerKey;
                            if (InternalMatchOptions.Any(imo => imo.String1 == spannerMatch))
                            {
                                selectedInternalMatch = spannerMatch;
                                ImportSheet();
                                StringStringObj? sttsDsply = null;
                                // Unlike saved settings, a template's key header is matched only
                                // by exact header text; the "»" column-letter form is not
                                // recognised here.
                                if (ExcelHeaders.Any(xlh => xlh.String2 == template.ExcelKeyHeader)) sttsDsply = ExcelHeaders.First(xlh => xlh.String2 == template.ExcelKeyHeader);
                                if (sttsDsply != null)
                                {
                                    selectedExcelMatch = sttsDsply;
                                    int transformIndex = 0;
                                    // Transform names are trimmed and lower-cased, and null counts
                                    // as "none". Each name and its alias give the position of the
                                    // matching entry in ExcelTransformOptions, and unknown names
                                    // fall back to 0 (no transform). For example, " UPC13 "
                                    // becomes "upc13" and index 1.
                                    switch((template.ExcelIDTransform ?? "None").Trim().ToLowerInvariant())
                                    {
                                        case "none":
                                        case "":
                                            transformIndex = 0;
                                            break;
                                        case "padto13":
                                        case "upc13":
                                            transformIndex = 1;
                                            break;
                                        case "padto8or13":
                                        case "upc813":
                                            transformIndex = 2;
                                            break;
                                        case "appendcheckdigit":
                                        case "addcheckdigit":
                                            transformIndex = 3;
                                            break;
                                        case "circana":
                                        case "circanamediumtoupc":
                                            transformIndex = 4;
                                            break;
                                        case "extractbarcodefromtext":
                                        case "extract8or13":
                                            transformIndex = 5;
                                            break;
                                        default:
                                            transformIndex = 0;
                                            break;
                                    }
                                        selectedTransform = transformIndex;
                                        //get the current mapped cmbo indices, (mostly to make sure we are actually full of combo indices)
                                        List<int> cmbxIxs = ExcelHeaders.Select(xlh => -1).ToList();
                                        // Each field map becomes a combo index for its column,
                                        // with "<pipe>" turned back into "|" in both the target
                                        // code and the header text.
                                        foreach (AiDataTransferModels.ExcelClassificationsImportFieldMap fieldMap in template.FieldMaps)
                                        {
                                            int citmpsn = -1;
                                            if (fieldMap.SpannerCode == "UPC") citmpsn = 0;
                                            else if (fieldMap.SpannerCode == "Name") citmpsn = 1;
                                            else if (fieldMap.SpannerCode == "ImageOverride") citmpsn = 2;
                                            else if (fieldMap.SpannerCode == "Matches") citmpsn = 3;
                                            else citmpsn = InternalImportOptions.IndexOf(fieldMap.SpannerCode.Replace("<pipe>", "|"));
                                            if (citmpsn >= 0)
                                            {
                                                int xlhPstn = -1;
                                                if (ExcelHeaders.Any(xlh => xlh.String2 == fieldMap.ExcelHeading.Replace("<pipe>", "|")))
                                                {
                                                    xlhPstn = ExcelHeaders.IndexOf(ExcelHeaders.First(xlh => xlh.String2 == fieldMap.ExcelHeading.Replace("<pipe>", "|")));
                                                }

                                                // A header that is not found, or a target that is
                                                // not identified, is recorded in actions rather than
                                                // stopping the run.
                                                if (xlhPstn > -1 && xlhPstn < cmbxIxs.Count) cmbxIxs[xlhPstn] = citmpsn;
                                                else actions.Add($"Excel heading '{fieldMap.ExcelHeading}' not found on row {template.HeaderRow}, so {fieldMap.SpannerCode} was not imported");
                                            }
                                            else actions.Add(fieldMap.SpannerCode + " not identified");
                                        }
                                        if (cmbxIxs.Any(cbi => cbi > -1))
                                        {
                                            savedComboIndices = cmbxIxs;
                                            // RunUpdateString is called directly so the outcome
                                            // can be recorded instead of being shown in a message
                                            // box.
                                            string importResult = RunUpdateString();
                                        if(string.IsNullOrEmpty(importResult))
                                        {
                                            actions.Add("Update error");
                                        }
                                        else if (char.IsAsciiDigit(importResult[0])
                                         && char.IsAsciiDigit(importResult.Last()) && importResult.Contains("|"))
                                        {
                                            // A successful result has the form "changes|products".
                                            // For example, "6|3" is recorded as "Changes: 6" and
                                            // "On 3 products", with the singular used for exactly
                                            // one product.
                                            string[] impTpl = importResult.Split("|");
                                            actions.Add("Changes: " + impTpl[0]);
                                            actions.Add("On " + impTpl[1] + (impTpl[1] == "1" ? " product" : " products"));

                                        }
                                        else actions.Add(importResult);
                                        }
                                        else actions.Add("No fields mapped");
                                    
                                }
                                else
                                {
                                    actions.Add($"Excel key header '{template.ExcelKeyHeader}' not found on row {template.HeaderRow} of sheet '{template.SheetName}'");
                                }
                            }
                            else
                            {
                                actions.Add("Spanner Key " + template.SpannerKey + " not a valid value");
                            }
                        }
                        else
                        {
                            actions.Add("Can not use header row <1");
                        }
                    }
                }
                else actions.Add("No file supplied");

            }
            catch (Exception err) { actions.Add(err.Message); }
            // Set on every path, including after an exception, so the caller always receives a
            // report.
            aiResult = string.Join("\n", actions);
            // This constructor never shows or closes the window, so the workbook is released here.
            try { if (spreadsheet != null) spreadsheet.Dispose(); } catch { }
        }
        /// <summary>
        /// Newline-joined report of the template run; it stays null after the other constructors.
        /// </summary>
        public string? aiResult;
        /// <summary>
        /// The order of entries matters, because positions are the transform indices used by
        /// SelectedTransform, TransformExcelMatchCode and the template name switch: 0 none, 1 13
        /// digits, 2 8/13 digits, 3 add check digit, 4 medium name to UPC, 5 UPC in product name.
        /// </summary>
        private void AddExcelTransformations()
        {
            List<string> spnrMtchTys = new List<string>() { };
            spnrMtchTys.Add(SpannerLanguage.No + " " + SpannerLanguage.Transform);
            spnrMtchTys.Add(SpannerLanguage.Change + " " + SpannerLanguage.to + " 13 " + SpannerLanguage.Digit + " " + SpannerLanguage.Format);
            spnrMtchTys.Add(SpannerLanguage.Change + " " + SpannerLanguage.to + " 8/13 " + SpannerLanguage.Digit + " " + SpannerLanguage.Format);
            spnrMtchTys.Add(SpannerLanguage.Add + " " + SpannerLanguage.Check + " " + SpannerLanguage.Digit);
            spnrMtchTys.Add(SpannerLanguage.Change + " Circana Medium " + SpannerLanguage.Name + " " + SpannerLanguage.to + " UPC");
            spnrMtchTys.Add($"{SpannerLanguage.UPC} in {SpannerLanguage.Product} {SpannerLanguage.Name}");
            ExcelTransformOptions = spnrMtchTys;
        }
        /// <summary>
        /// Rebuilt from scratch from the current header row. When that row is outside the data the
        /// list stays empty, which hides the import button and leaves no columns to map.
        /// </summary>
        private void UpdateExcelHeaders()
        {
            ExcelHeaders.Clear();
            if (headerRow > 0 && headerRow <= ExcelData.Count)
            {
                for (int col = 0; col < ExcelData[headerRow - 1].Count; col++)
                {
                    // Cell 0 becomes "Column A" together with its text, because ColName takes a
                    // 1-based column number.
                    ExcelHeaders.Add(new StringStringObj(SpannerLanguage.Column + " " + ExcelFunctions.ColName(col + 1), ExcelData[headerRow - 1][col]));
                }
            }
        }
        /// <summary>
        /// Builds both option lists. The fixed entries come first, so combo indices 0 to 3 and the
        /// String1 codes keep their positions. Classification heading k is then appended with
        /// String1 "k" and as import option k + 4.
        /// </summary>
        private void SetInternalMatchOptions()
        {
            List<StringStringObj> SMopts = new List<StringStringObj>() { };
            SMopts.Add(new StringStringObj("ID", SpannerLanguage.Product + " " + SpannerLanguage.ID));
            SMopts.Add(new StringStringObj("UPC", "UPC " + SpannerLanguage.Code));
            SMopts.Add(new StringStringObj("UPC13", "UPC " + SpannerLanguage.Code + " " + SpannerLanguage.As + " 13 " + SpannerLanguage.Digit + " " + SpannerLanguage.Format));
            SMopts.Add(new StringStringObj("UPC813", "UPC " + SpannerLanguage.Code + " " + SpannerLanguage.As + " 8 / 13 " + SpannerLanguage.Format));
            SMopts.Add(new StringStringObj("UPCTrimLeading0", "UPC " + SpannerLanguage.Code + " " + SpannerLanguage.with + " " + SpannerLanguage.Leading + " " + SpannerLanguage.Zeros + " " + SpannerLanguage.Removed));
            SMopts.Add(new StringStringObj("Name", SpannerLanguage.Product + " " + SpannerLanguage.Name));
            SMopts.Add(new StringStringObj("ImageOverride", SpannerLanguage.Image + " " + SpannerLanguage.Override + " " + SpannerLanguage.Code));
            InternalMatchOptions = SMopts;
            List<string> IIopts = new List<string> { "UPC " + SpannerLanguage.Code, SpannerLanguage.Product + " " + SpannerLanguage.Name, SpannerLanguage.Image + " " + SpannerLanguage.Override + " " + SpannerLanguage.Code, SpannerLanguage.Matches };
            InternalImportOptions = IIopts;
            for (int headingIndex = 0; headingIndex < document.ClassificationHeadings.Count; headingIndex++)
            {
                InternalMatchOptions.Add(new StringStringObj(headingIndex.ToString(), document.ClassificationHeadings[headingIndex]));
                InternalImportOptions.Add(document.ClassificationHeadings[headingIndex]);
            }
        }
        /// <summary>
        /// Reads SelectedSheet from the workbook into ExcelData, reports progress, and then
        /// rebuilds the labels and headers. A read error is shown in a message, and the rows read
        /// up to that point are kept.
        /// </summary>
        private void ImportSheet()
        {
            ExcelData.Clear();
            ExcelRowHeaders.Clear();
            ExcelColumnHeaders.Clear();
            try
            {
                var sheetRows = ExcelFunctions.SheetDataRows(spreadsheet, SelectedSheet);
                // Counting enumerates the rows once before the loop enumerates them again; the
                // count is only used to scale progress.
                double denominator = Convert.ToDouble(sheetRows.Count());
                int rowsRead = 0;

                foreach (DocumentFormat.OpenXml.Spreadsheet.Row r in sheetRows)
                {
                    int rowNo;
                    // Sheets store only rows that have content, so missing rows are filled with
                    // single-cell empty rows to keep row n at index n - 1; a first row with
                    // RowIndex 4 adds three placeholders. A row without a RowIndex is appended as
                    // the next row.
                    if (r.RowIndex != null && r.RowIndex.HasValue)
                    {
                        rowNo = Convert.ToInt32(r.RowIndex.Value);
                        while (ExcelData.Count < rowNo - 1) ExcelData.Add(new ObservableCollection<string>() { string.Empty });
                    }
                    else rowNo = ExcelData.Count + 1;
                    ObservableCollection<string> curCollection = new ObservableCollection<string>() { };
                    foreach (DocumentFormat.OpenXml.Spreadsheet.Cell c in r.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>())
                    {
                        try
                        {
                            // Cells skip empty columns too, and padding up to the cell's column
                            // keeps positions stable: a cell at D7 (column 4) lands at index 3. A
                            // cell that fails or has no reference adds nothing, and the next
                            // cell's padding fills its slot.
                            if (c != null && c.CellReference != null && c.CellReference.HasValue)
                            {
                                int curColNo = ExcelFunctions.ColNo(c.CellReference.Value);
                                while (curCollection.Count < curColNo - 1) curCollection.Add(string.Empty);
                                if (c.InnerText != null)
                                {
                                    // A shared string cell holds an index into the shared string
                                    // table, and the text at that position is used.
                                    if (c.DataType != null && c.DataType.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString && stringTable != null)
                                    {
                                        curCollection.Add(stringTable.SharedStringTable.ElementAt(Convert.ToInt32(c.InnerText, CultureInfo.InvariantCulture)).InnerText);
                                    }
                                    else if (c.CellValue != null && c.CellValue.InnerText != null)
                                    {
                                        string fullCellVlu = c.CellValue.InnerText;
                                        // Long numbers stored as values can be written in
                                        // scientific notation, for example "5.01234567890E12".
                                        // These are rebuilt into 13-digit strings when the digits
                                        // pass a check-digit test.
                                        if (fullCellVlu.EndsWith("E12") || fullCellVlu.EndsWith("E11"))
                                        {
                                            //if this ends E12 then it may be a barcode
                                            int lpos = fullCellVlu.EndsWith("E12") ? fullCellVlu.IndexOf("E12") : fullCellVlu.IndexOf("E11"); //get the char pos in the string
                                            // Requires more than 7 characters before the exponent,
                                            // so short mantissas are left as they are.
                                            if (lpos > 7) //E0 is at the minimum 8 long 0.2 = E0 without the round so 8 sigfig and 1 for E
                                            {
                                                string digsNUpCheckDigitMByEleven = fullCellVlu.Substring(0, lpos);
                                                // An E11 value has only 12 integer digits, so a
                                                // leading 0 makes 13: "1.2345678901E11" becomes
                                                // "012345678901" before padding.
                                                if (fullCellVlu.EndsWith("E11")) digsNUpCheckDigitMByEleven = "0" + digsNUpCheckDigitMByEleven;
                                                //check that the section before is made entirely from numbers and points (shouldn't be a mix in a barcode)
                                                if (digsNUpCheckDigitMByEleven.All(c => (c > 47 && c < 58) || c == 46))
                                                {
                                                    // In the E12 example the point is removed to give
                                                    // "501234567890", which is right-padded to
                                                    // "5012345678900". That value is kept only if
                                                    // CheckDigit of the first 12 digits equals the 13th;
                                                    // otherwise the original scientific text is stored.
                                                    digsNUpCheckDigitMByEleven = digsNUpCheckDigitMByEleven.Replace(".", string.Empty);
                                                    while (digsNUpCheckDigitMByEleven.Length < 13) digsNUpCheckDigitMByEleven += "0";
                                                    int cldgt = SpannerFunctions.CheckDigit(digsNUpCheckDigitMByEleven.Substring(0, 12));
                                                    if (cldgt.ToString() == digsNUpCheckDigitMByEleven.Substring(12))
                                                    {
                                                        fullCellVlu = digsNUpCheckDigitMByEleven;
                                                    }
                                                }
                                            }
                                        }
                                        curCollection.Add(fullCellVlu);
                                    }
                                    else
                                    {
                                        curCollection.Add(c.InnerText);
                                    }
                                }
                                else curCollection.Add(string.Empty);
                            }
                        }
                        catch { }
                    }
                    // An empty row still gets one empty cell, so every row has at least one entry.
                    if (curCollection.Count == 0) curCollection.Add(string.Empty);
                    ExcelData.Add(curCollection);
                    // Progress is pushed every 100 rows. The window's bar shows the fraction read,
                    // while the main window's bar is advanced by 100 / denominator each time, so
                    // 5000 rows add 0.02 fifty times, about 1 in total.
                    if (++rowsRead % 100 == 0)
                    {
                        if (this.IsLoaded)
                        {
                            Application.Current.Dispatcher.Invoke(() => ProgressBar_ClassificationImport.Value = rowsRead / denominator, DispatcherPriority.Background);
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() => document.App.Main.IncrementProgressBar(100 / denominator), DispatcherPriority.Background);
                        }
                    }
                }
            }
            catch (Exception err) { MessageBox.Show(err.Message); }
            // Headers are rebuilt even after a read error, so the labels match whatever rows were
            // read.
            MakeHeaders();

            // Both bars are reset, because either may have been advanced depending on whether the
            // window was loaded.
            document.App.Main.UpdateProgressBar(0);
            ProgressBar_ClassificationImport.Value = 0;
        }
        /// <summary>
        /// Appends row labels 1 to N and column letters up to the widest row, then moves headerRow
        /// back to the last row when it points past the data. Callers clear the label lists first.
        /// For 3 rows of widths 2, 5 and 1, the labels are 1, 2, 3 and A to E.
        /// </summary>
        private void MakeHeaders()
        {
            for (int row = 1; row <= ExcelData.Count; row++)
            {
                ExcelRowHeaders.Add(row.ToString());
            }

            // Guards the Max call, which throws on an empty sequence.
            if (ExcelData.Any(xd => xd.Count > 0))
            {
                int maxCols = ExcelData.Max(x => x.Count);
                for (int col = 1; col <= maxCols; col++)
                {
                    ExcelColumnHeaders.Add(ExcelFunctions.ColName(col));
                }
            }
            // A header row of 10 on a 6-row sheet becomes 6; with no rows at all it keeps its
            // value.
            if (headerRow > ExcelData.Count)
            {
                if (ExcelData.Count > 0) headerRow = ExcelData.Count;
            }
            NotifyPropertyChanged("HeaderHighlightMargin");
            NotifyPropertyChanged("HeaderHighlightWidth");
            UpdateExcelHeaders();
        }
        /// <summary>
        /// Releases the workbook opened by a constructor, and any error while disposing is ignored.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (spreadsheet != null) spreadsheet.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Keeps the row-number and column-letter strips aligned with the data grid. The row strip
        /// follows the vertical offset and the column strip follows the horizontal offset; each
        /// strip is found as the ScrollViewer inside its ItemsControl's Border.
        /// </summary>
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                //if the scroll viewer is chanbed, move the row or column headers to keep them in view
                List<DependencyObject> rowHdrsVsls = SpannerFunctions.VisualChildren(ItemsControl_ExcelRowHeaders);
                if (rowHdrsVsls.Count > 0)
                {
                    if (rowHdrsVsls[0] is Border rowHdrsBrdr)
                    {
                        List<DependencyObject> rowBrdrVsls = SpannerFunctions.VisualChildren(rowHdrsBrdr);
                        if (rowBrdrVsls.Count > 0)
                        {
                            if (rowBrdrVsls[0] is ScrollViewer rowBrdrSVwr)
                            {
                                // While the data grid shows a horizontal scrollbar, an 18-unit
                                // bottom margin on the row strip matches the height taken by that
                                // bar. The margin is only rewritten when it differs, which avoids
                                // extra layout passes.
                                if (e.Source is ScrollViewer sEsV && sEsV.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
                                {
                                    if (rowBrdrSVwr.Margin.Bottom != 18) rowBrdrSVwr.Margin = new Thickness(0, 0, 0, 18);
                                }
                                else
                                {
                                    if (rowBrdrSVwr.Margin.Bottom != 0) rowBrdrSVwr.Margin = new Thickness(0, 0, 0, 0);
                                }
                                if (rowBrdrSVwr.VerticalOffset != e.VerticalOffset) rowBrdrSVwr.ScrollToVerticalOffset(e.VerticalOffset);
                            }
                        }
                    }
                }
                List<DependencyObject> colHdrsVsls = SpannerFunctions.VisualChildren(ItemsControl_ExcelColumnHeaders);
                if (colHdrsVsls.Count > 0)
                {
                    if (colHdrsVsls[0] is Border colHdrsBrdr)
                    {
                        List<DependencyObject> colBrdrVsls = SpannerFunctions.VisualChildren(colHdrsBrdr);
                        if (colBrdrVsls.Count > 0)
                        {
                            if (colBrdrVsls[0] is ScrollViewer colBrdrSVwr)
                            {
                                // The same adjustment is made on the right edge of the column
                                // strip when the grid shows a vertical scrollbar.
                                if (e.Source is ScrollViewer sEsV && sEsV.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                                {
                                    if (colBrdrSVwr.Margin.Right != 18) colBrdrSVwr.Margin = new Thickness(0, 0, 18, 0);
                                }
                                else
                                {
                                    if (colBrdrSVwr.Margin.Right != 0) colBrdrSVwr.Margin = new Thickness(0, 0, 0, 0);
                                }
                                // The 0.1 tolerance stops re-scrolling on small rounding
                                // differences between the two viewers.
                                if (Math.Abs(colBrdrSVwr.HorizontalOffset - e.HorizontalOffset) > 0.1) colBrdrSVwr.ScrollToHorizontalOffset(e.HorizontalOffset);
                            }
                        }
                    }
                }
                // The header highlight depends on both offsets, so it is re-read after every
                // scroll.
                NotifyPropertyChanged("HeaderHighlightMargin");
                NotifyPropertyChanged("HeaderHighlightWidth");
            }
            catch { }
        }
        /// <summary>
        /// A mapping change can enable or disable the import button, so its visibility is re-read.
        /// </summary>
        private void ComboBox_ToMatch_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            NotifyPropertyChanged("ImportVisibility");
        }
        /// <summary>
        /// Clears a column's mapping by setting the first ComboBox in the button's Grid to -1,
        /// which every reader of the combos treats as none.
        /// </summary>
        private void Button_DeleteMatch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button sendRemove)
                {
                    if (sendRemove.Parent is Grid sndPrntGrd)
                    {
                        if (sndPrntGrd.Children.OfType<ComboBox>().FirstOrDefault() is ComboBox sndPrntGrdCmbBox)
                        {
                            if (sndPrntGrdCmbBox.SelectedIndex > -1) sndPrntGrdCmbBox.SelectedIndex = -1;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs the import with the mapping currently on screen. RunUpdate shows its own result,
        /// and exceptions are shown as messages.
        /// </summary>
        private void JellyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RunUpdate();
            }
            catch (Exception ew) { MessageBox.Show(ew.Message); }
        }
        /// <summary>
        /// Wraps RunUpdateString for interactive use. An empty result shows a generic error, a
        /// "changes|products" result shows both counts and returns true, and any other text is a
        /// reason nothing changed, shown as it is.
        /// </summary>
        private bool RunUpdate()
        {
            bool returnVl = false;
            string importResult = RunUpdateString();
            if(String.IsNullOrEmpty(importResult))
            {
                MessageBox.Show(SpannerLanguage.Error);
            }
            else if (char.IsAsciiDigit(importResult[0])
             && char.IsAsciiDigit(importResult.Last()) && importResult.Contains("|"))
            {
                // For "6|3" the message reports 3 products changed and 6 changes.
                string[] impTpl = importResult.Split("|");
                MessageBox.Show(SpannerLanguage.Products + " " + SpannerLanguage.Changed + ": " + impTpl[1] + "\r\n" + SpannerLanguage.Changes + ": " + impTpl[0]);
                returnVl = true;
            }
            else MessageBox.Show(importResult);
            return returnVl;
        }
        /// <summary>
        /// Builds the update from the key column, the product key and the column mapping, and
        /// applies it as one action. It returns "changes|products" on success or a localized reason
        /// otherwise. Combos are read through ImportComboIndices, so this works both on screen and
        /// from saved indices.
        /// </summary>
        private string RunUpdateString()
        {
            //work out the ways to update - get into a Tuple including the current combo value to avoid the need for an enumerable that is as large as the number of columns in the file
            CreateUpdateMap();
            // Before the window is shown the key combo has no selection (-1), so the key column
            // comes from SelectedExcelMatch. When both are set, the larger index is used.
            int excelMatchCols = Math.Max(ComboBox_ExcelHeaders.SelectedIndex, ExcelHeaders.IndexOf(SelectedExcelMatch));
            if (updateMap != null && updateMap.Count > 0 && excelMatchCols > -1)
            {
                List<Tuple<string, ObservableCollection<string>>> excelDataWithhdrRow = new List<Tuple<string, ObservableCollection<string>>>() { };
                // Data starts at the index equal to the 1-based header row, which is the row below
                // it: header row 2 starts at index 2, sheet row 3. Rows too short to reach the key
                // column, or with an empty key, are skipped.
                for (int i = headerRow; i < ExcelData.Count; i++)
                {
                    if (ExcelData[i].Count > excelMatchCols && !String.IsNullOrEmpty(ExcelData[i][excelMatchCols]))
                    {
                        excelDataWithhdrRow.Add(new Tuple<string, ObservableCollection<string>>(ExcelData[i][excelMatchCols], ExcelData[i]));
                    }
                }
                if (excelDataWithhdrRow.Count > 0)
                {
                    //combine if the same codes are present
                    excelDataWithhdrRow = excelDataWithhdrRow.GroupBy(tpl => tpl.Item1).Select(g => new Tuple<string, ObservableCollection<string>>(g.Key, g.Last().Item2)).ToList();
                    // Before grouping, a key repeated in the sheet keeps its last row: keys "A",
                    // "B", "A" keep the third row for "A".
                    List<Tuple<string, ProductObj>> matchVlds;
                    //if matching against a table, how do it
                    if (selectedInternalMatch.All(c => char.IsDigit(c)))
                    {
                        // An all-digit code is a classification heading index, so each product's
                        // key is its classification value at that index.
                        int classIndx = Convert.ToInt32(selectedInternalMatch);
                        matchVlds = document.Products.Select(pr => new Tuple<string, ProductObj>(pr.Classifications[classIndx], pr)).ToList();
                    }
                    else
                    {
                        // Any other code is read by reflection as a ProductObj property of that
                        // name and cast to string. A code with no such property gives no products,
                        // and the run ends with the no-product-data message.
                        PropertyInfo? prp = typeof(ProductObj).GetProperty(selectedInternalMatch);
                        if (prp != null)
                        {
                            matchVlds = document.Products.Select(pr => new Tuple<string, ProductObj>((string)prp.GetValue(pr), pr)).ToList();
                        }
                        else matchVlds = new List<Tuple<string, ProductObj>>() { };
                    }
                    //remove empty vals
                    matchVlds = matchVlds.Where(tpl => !String.IsNullOrEmpty(tpl.Item1)).ToList();
                    //if we are doing a transform on the excel matches
                    if (selectedTransform > 0)
                    {
                        //transform the codes and drop any that come out empty
                        excelDataWithhdrRow = excelDataWithhdrRow.Select(tpl => new Tuple<string, ObservableCollection<string>>(TransformExcelMatchCode(tpl.Item1), tpl.Item2)).Where(tpl => !String.IsNullOrEmpty(tpl.Item1)).ToList();
                        //mostly here for 13 digit to 8 digit or 12 to 11
                        excelDataWithhdrRow = excelDataWithhdrRow.GroupBy(tpl => tpl.Item1).Select(g => new Tuple<string, ObservableCollection<string>>(g.Key, g.First().Item2)).ToList();
                    }
                    //join the doc matching stuff with the import node and only do the update map properties on products found
                    if (matchVlds.Count > 0 && excelDataWithhdrRow.Count > 0)
                    {
                        // Products are grouped by key so that one sheet row updates every product
                        // sharing that key. Before this, empty product keys are dropped; with a
                        // transform, sheet keys are transformed, keys that become empty are
                        // dropped, and keys that collide keep their first row. The inner join
                        // keeps only keys present on both sides.
                        var joinedImportWithDoc = excelDataWithhdrRow.Join(matchVlds.GroupBy(tpl => tpl.Item1).Select(g => new Tuple<string, List<ProductObj>>(g.Key, g.Select(tpl => tpl.Item2).ToList())).ToList(), um => um.Item1, cp => cp.Item1, (um, cp) => new Tuple<List<ProductObj>, ObservableCollection<string>>(cp.Item2, um.Item2)).ToList();
                        if (joinedImportWithDoc.Count > 0)
                        {
                            // Each entry records the product, the property or null, the target
                            // code from updateMap, the old value and the new value. The whole list
                            // is handed to the document action as the change set.
                            List<Tuple<ProductObj, PropertyInfo?, int, string, string>> changeChecker = new List<Tuple<ProductObj, PropertyInfo?, int, string, string>>() { };
                            foreach (Tuple<List<ProductObj>, ObservableCollection<string>> excelRow in joinedImportWithDoc)
                            {
                                // Every mapped column is applied to every matched row. A row too
                                // short to reach a column leaves that field untouched, while an
                                // empty cell is still compared and can blank a value.
                                foreach (Tuple<PropertyInfo?, int, int> updateTuple in updateMap)
                                {
                                    //if the current row of the sheet has more data than we need and an update columns purpose is a value in the sheet
                                    if (excelRow.Item2.Count > updateTuple.Item3 && excelRow.Item2[updateTuple.Item3] != null)
                                    {
                                        //if the current cell isn't null, grab it
                                        string curMtchName = excelRow.Item2[updateTuple.Item3];
                                        //go through ech product which has a matching classification value and add it if there is a different value there
                                        foreach (ProductObj pr in excelRow.Item1)
                                        {
                                            // -2 marks matches. The cell is split on 'º' or
                                            // newline and merged with the existing non-empty
                                            // matches without duplicates, keeping the existing
                                            // order first. For example, ["A","B"] with "BºC"
                                            // becomes "A\nB\nC", which differs from "A\nB" and is
                                            // recorded.
                                            if (updateTuple.Item2 == -2) //is it a match
                                            {
                                                string curMttchNmes = String.Join('\n', pr.Matches);
                                                string[] mtchNmsToAdd = curMtchName.Replace('º', '\n').Split('\n');
                                                var joinCurNmssWthNwMtchs = pr.Matches.Where(s => !String.IsNullOrEmpty(s)).Union(mtchNmsToAdd.Where(s => !String.IsNullOrEmpty(s)));
                                                string joinStr = string.Join('\n', joinCurNmssWthNwMtchs);
                                                if (curMttchNmes != joinStr)
                                                {
                                                    //set up for changes to the matches as a string with lines seperating
                                                    changeChecker.Add(new Tuple<ProductObj, PropertyInfo?, int, string, string>(pr, updateTuple.Item1, updateTuple.Item2, curMttchNmes, joinStr));
                                                }
                                            }
                                            else if (updateTuple.Item2 > -1) //is it a classification
                                            {
                                                //if it isn't a calculated classification
                                                if (!document.ClassificationIsCalculated(document.ClassificationHeadings[updateTuple.Item2]))
                                                {
                                                    // Calculated classifications were skipped above; the
                                                    // others are recorded only when the stored value
                                                    // differs from the cell.
                                                    if (pr.Classifications[updateTuple.Item2] != curMtchName)
                                                    {
                                                        changeChecker.Add(new Tuple<ProductObj, PropertyInfo?, int, string, string>(pr, updateTuple.Item1, updateTuple.Item2, pr.Classifications[updateTuple.Item2], curMtchName));
                                                    }
                                                }
                                            }
                                            else if (updateTuple.Item1 != null) //it is a field
                                            {
                                                // String properties such as UPC, Name and
                                                // ImageOverride are read by reflection and recorded
                                                // when they differ.
                                                string prPrprtStr = (string)updateTuple.Item1.GetValue(pr);
                                                if (prPrprtStr != curMtchName)
                                                {
                                                    //set up for changes to the vlaue
                                                    changeChecker.Add(new Tuple<ProductObj, PropertyInfo?, int, string, string>(pr, updateTuple.Item1, updateTuple.Item2, prPrprtStr, curMtchName));
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            //somehow i end up with things that are the same as the value it wants to change it to. this should remove those
                            changeChecker = changeChecker.Where(ch => String.IsNullOrEmpty(ch.Item4) || ch.Item4 != ch.Item5).ToList();
                            // The filter above drops entries whose old value equals the new one,
                            // but an entry whose old value is empty is always kept.
                            if (changeChecker.Count > 0)
                            {
                                // All changes go to document.AddAndDo in a single action, with
                                // index1 carrying the number of changes.
                                document.AddAndDo(new DoingObj(document)
                                {
                                    doingAction = "Classifications Import",
                                    referenceObject1 = changeChecker,
                                    index1 = changeChecker.Count
                                });
                                // Returns the change count and the number of distinct products: 3
                                // products with 2 changed fields each give "6|3".
                                return $"{changeChecker.Count}|{changeChecker.GroupBy(tpl => tpl.Item1).Count()}";
                            }
                            else return $"{SpannerLanguage.No} {SpannerLanguage.Changes}";
                        }
                        else return $"{SpannerLanguage.No} {SpannerLanguage.Product} {SpannerLanguage.Matches}";
                    }
                    else return $"{SpannerLanguage.No} {SpannerLanguage.Product} {SpannerLanguage.Data}";
                }
                else return $"{SpannerLanguage.No} {SpannerLanguage.Update} {SpannerLanguage.Data}";
            }
            else return $"{SpannerLanguage.No} {SpannerLanguage.Update} {SpannerLanguage.Mapped}";
        }
        /// <summary>
        /// Rewrites a sheet key according to selectedTransform so it can equal product keys. Empty
        /// input gives empty output, which the caller drops.
        /// </summary>
        private string TransformExcelMatchCode(string xlCode)
        {
            if (String.IsNullOrEmpty(xlCode)) return string.Empty;
            switch (selectedTransform)
            {
                case 1: //13 digit upc
                        //if too wide, we need to cut out the interesting bits, copied from UPC12To11
                    if (xlCode.Length > 13)
                    {
                        // Keys longer than 13 keep their last 13 characters when they start with
                        // 0, and their first 13 otherwise. Shorter keys are left-padded with
                        // zeros, so "12345678" becomes "0000012345678".
                        if (xlCode.StartsWith("0")) return xlCode.Substring(xlCode.Length - 13);
                        else return xlCode.Substring(0, 13);
                    }
                    else if (xlCode.Length == 13) return xlCode;
                    else return "0000000000000".Substring(0, 13 - xlCode.Length) + xlCode;
                // Aims for 8 or 13 digits: keys over 13 are cut as in case 1, 13 digits starting
                // with five zeros shrink to the last 8, and 8 digits stay as they are.
                case 2: //13 digit or 8 digit
                    if (xlCode.Length > 13)
                    {
                        //if too wide, we need to cut out the interesting bits, copied from UPC12To11
                        if (xlCode.StartsWith("0")) return xlCode.Substring(xlCode.Length - 13);
                        else return xlCode.Substring(0, 13);
                    }
                    if (xlCode.Length == 13)
                    {
                        //if there are 5 0's at the start, remove them, an 8 digit upc with a 0 for indirect
                        if (xlCode.StartsWith("00000")) return xlCode.Substring(5);
                        else return xlCode;
                    }
                    //pad 8 is regular
                    if (xlCode.Length == 8) return xlCode;
                    // For 9 to 12 characters: when all characters before the last 8 are zeros, the
                    // last 8 remain, so "000012345670" gives "12345670". Otherwise zeros pad to
                    // 13, so "012345678905" gives "0012345678905". Below 8, zeros pad to 8, so
                    // "1234567" gives "01234567".
                    if (xlCode.Length > 8)
                    {
                        //if we have something like 12 digit gtins padded from 8 digits
                        if (xlCode.StartsWith(string.Concat(Enumerable.Repeat("0", xlCode.Length - 8)))) return xlCode.Substring(xlCode.Length - 8, 8);
                        else return "00000".Substring(0, 13 - xlCode.Length) + xlCode;
                    }
                    else return "00000000".Substring(0, 8 - xlCode.Length) + xlCode;
                case 3: //check digit
                    // Appends the digit from SpannerFunctions.CheckDigit when it returns 0 or
                    // more; a result of -1 leaves the key unchanged.
                    int cd = SpannerFunctions.CheckDigit(xlCode);
                    if (cd > -1) return xlCode + cd.ToString();
                    else return xlCode;
                case 4://circana
                    return SpannerFunctions.IRI2UPC(xlCode);
                case 5: //UPC from Name
                    // Picks the longest space-separated token made only of digits, so "Cola 330ml
                    // 5012345678900" gives "5012345678900". Text without such a token is returned
                    // unchanged.
                    if (xlCode.Any(c => c > 47 && c < 58))
                    {
                        List<string> upcs = xlCode.Split(" ").Where(s => s.All(c => c > 47 && c < 58)).OrderByDescending(s => s.Length).ToList();
                        if (upcs.Count > 0) return upcs[0];
                        else return xlCode;
                    }
                    else return xlCode;
                default:
                    return xlCode;
            }
        }

        /// <summary>
        /// Turns the column combos into updateMap entries. The map stays empty when no transform
        /// index is selected or no combos are found. The key column's own combo, columns mapped to
        /// the key's target and columns set to none are skipped.
        /// </summary>
        private void CreateUpdateMap()
        {
            // Rebuilt on every run so that it reflects the current combos.
            updateMap = new List<Tuple<PropertyInfo?, int, int>>() { };
            if (selectedTransform > -1)
            {
                List<int> cmbInds = ImportComboIndices();
                if (cmbInds.Count > 0)
                {
                    //convert the curent SelectedInternalMatch into a combo box index value (being the string from the spanner combo, not product name or UPC, so these are -2)
                    int selectedMatchIndex = -2;
                    // Uses the same key-to-combo conversion as ImportVisibility, so the button and
                    // the run skip the same columns.
                    if (selectedInternalMatch == "UPC" || selectedInternalMatch == "UPC13" || selectedInternalMatch == "UPC813" || selectedInternalMatch == "UPCTrimLeading0") selectedMatchIndex = 0;
                    if (selectedInternalMatch == "Name") selectedMatchIndex = 1;
                    else if (document.PlanogramClassificationHeadings.Contains(selectedInternalMatch))
                    {
                        selectedMatchIndex = InternalImportOptions.IndexOf(selectedInternalMatch);
                    }
                    // Lists the string-typed ProductObj properties, and the lookups below take
                    // UPC, Name and ImageOverride from it. Combo indices 0 to 2 set those three
                    // properties, 3 becomes (null, -2) for matches, and index k + 4 becomes
                    // classification k, so index 6 updates classification 2. With no key combo
                    // selection (-1), only the target test excludes columns.
                    List<PropertyInfo?> stringPropList = typeof(ProductObj).GetProperties().Where(prp => prp.PropertyType.Name == "String").ToList<PropertyInfo?>();
                    //go over the combo indices and work out what we should be doing with them
                    for (int count = 0; count < cmbInds.Count; count++)
                    {
                        //ignore the selected value for the product match, and any that are none
                        if (ComboBox_ExcelHeaders.SelectedIndex != count && cmbInds[count] != selectedMatchIndex && cmbInds[count] > -1)
                        {
                            //the spanner option (which is in the combo box) has a propertyinfo for the matching field of the object, or is -1 to tell it to do the classification
                            if (cmbInds[count] == 0) updateMap.Add(new Tuple<PropertyInfo?, int, int>(stringPropList.First(prp => (prp.Name == "UPC")), -1, count));
                            else if (cmbInds[count] == 1) updateMap.Add(new Tuple<PropertyInfo?, int, int>(stringPropList.First(prp => prp.Name == "Name"), -1, count));
                            else if (cmbInds[count] == 2) updateMap.Add(new Tuple<PropertyInfo?, int, int>(stringPropList.First(prp => prp.Name == "ImageOverride"), -1, count));
                            else if (cmbInds[count] == 3) updateMap.Add(new Tuple<PropertyInfo?, int, int>(null, -2, count));
                            else updateMap.Add(new Tuple<PropertyInfo?, int, int>(null, cmbInds[count] - 4, count));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves the current setup as one "|"-joined string in
        /// Settings.Default.ClassificationsImport: name, file path, sheet, header row, key header,
        /// transform, product key, then header and target pairs. A "|" inside names and headers is
        /// written as "&lt;pipe&gt;" so that splitting keeps the fields aligned.
        /// </summary>
        private void Button_SaveDetails_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A blank key header is stored as "»" plus its column letter, taken as the last
                // word of String1 (for example "»C"), so it can be found again by letter.
                List<string> tSVstrng = new List<string>()
                {
                    passedFileName,
                    selectedSheet.Replace("|", "<pipe>"),
                    headerRow.ToString(),
                    String.IsNullOrEmpty(selectedExcelMatch.String2) ? "»" + selectedExcelMatch.String1.Split(" ").Last() : selectedExcelMatch.String2.Replace("|", "<pipe>"),
                    selectedTransform.ToString(),
                    selectedInternalMatch //spanner match
                };
                List<int> cmbInds = ImportComboIndices();
                for (int count = 0; count < cmbInds.Count; count++)
                {
                    int curImprtCmbInd = cmbInds[count];

                    // Only mapped columns with an existing header and an option index inside
                    // InternalImportOptions are written, two items each.
                    if (curImprtCmbInd > -1 && count < ExcelHeaders.Count && curImprtCmbInd < InternalImportOptions.Count) //if not none and combo is less
                    {
                        //get the current item matching to the index (so that we can give it a string name when changed later)
                        string curImprtCmbTxt = InternalImportOptions[curImprtCmbInd];
                        // The first three targets are stored as fixed codes instead of localized
                        // text. Other targets are stored as their option text, which for
                        // classifications is the heading name.
                        if (curImprtCmbInd == 0) curImprtCmbTxt = "UPC";
                        else if (curImprtCmbInd == 1) curImprtCmbTxt = "Name";
                        else if (curImprtCmbInd == 2) curImprtCmbTxt = "ImageOverride";
                        string curExcelHder = String.IsNullOrEmpty(ExcelHeaders[count].String2) ? "»" + ExcelHeaders[count].String1.Split(" ").Last() : ExcelHeaders[count].String2.Replace("|", "<pipe>");
                        tSVstrng.Add(curExcelHder); //excel column no
                        tSVstrng.Add(curImprtCmbTxt); //span column

                    }
                }
                InputStringDialog svDg = new InputStringDialog(SpannerLanguage.Save + " " + SpannerLanguage.to + " " + SpannerLanguage.Settings, SpannerLanguage.Enter + " " + SpannerLanguage.Classifications + " " + SpannerLanguage.Import + " " + SpannerLanguage.Name + " " + SpannerLanguage.to + " " + SpannerLanguage.Save + " " + SpannerLanguage.by, false);
                // Cancelling, or leaving the name empty, saves nothing.
                if (svDg.ShowDialog() == true && !string.IsNullOrEmpty(svDg.InputtedText))
                {
                    string newName = svDg.InputtedText.Replace("|", "<pipe>");
                    tSVstrng.Insert(0, newName); //the first item will be named settings, so needs to be renamed
                    string tsvVersion = string.Join("|", tSVstrng);
                    // An existing entry is recognised by its "name|" prefix. After confirmation it
                    // is replaced in place, the collection is rebuilt in the same order, and the
                    // main window is told that its list changed.
                    if (Settings.Default.ClassificationsImport.OfType<string>().Any(s => s.StartsWith(newName + "|")))
                    {
                        if (MessageBox.Show(SpannerLanguage.Overwrite + " " + SpannerLanguage.Existing + " " + SpannerLanguage.Classifications + " " + SpannerLanguage.Import + " " + SpannerLanguage.Settings, SpannerLanguage.Overwrite, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                        {
                            List<string> settingsOrerdCopy = Settings.Default.ClassificationsImport.OfType<string>().ToList();
                            int indxSttngs = settingsOrerdCopy.IndexOf(settingsOrerdCopy.First(s => s.StartsWith(newName + "|")));
                            settingsOrerdCopy[indxSttngs] = tsvVersion;
                            Settings.Default.ClassificationsImport.Clear();
                            settingsOrerdCopy.ForEach(s => { Settings.Default.ClassificationsImport.Add(s); });
                            MainWindow.SharedApp.CallPropertyChanged("ClassificationsImports");
                        }
                    }
                    else
                    {
                        Settings.Default.ClassificationsImport.Add(tsvVersion);
                        MainWindow.SharedApp.CallPropertyChanged("ClassificationsImports");
                    }

                }
            }
            catch (Exception ew) { MessageBox.Show(ew.Message); }
        }

        /// <summary>
        /// Combo indices waiting to be applied. While this is non-null, ImportComboIndices returns
        /// it instead of reading the controls, and Window_ContentRendered sets it back to null.
        /// </summary>
        List<int>? savedComboIndices = null;
        /// <summary>
        /// Path of the workbook that was opened, written as the first field of saved settings.
        /// </summary>
        private string passedFileName;
        //This works, but there is some huge lag when loading a saved action set. It's faster to save/load the control indices, and set them when loaded.
        //The scroll-viewer bounces about when these are set after they have loaded.
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            try
            {
                // Runs once the combos exist. Each saved index above -1 is written into the first
                // ComboBox of that column's container, provided the container and its Grid child
                // exist and the index is within the combo's items.
                if (savedComboIndices != null)
                {
                    for (int cmbCnt = 0; cmbCnt < savedComboIndices.Count; cmbCnt++)
                    {
                        //stop the app bombing if the index is bigger than it
                        if (savedComboIndices[cmbCnt] > -1)
                        {
                            //the controls are contained within an itemscontroller
                            DependencyObject? genItm = ItemsControl_FromTo.ItemContainerGenerator.ContainerFromIndex(cmbCnt);
                            if (genItm != null)
                            {
                                if (genItm is ContentPresenter cPrt && VisualTreeHelper.GetChildrenCount(cPrt) > 0)
                                {
                                    DependencyObject? cPrtChild = VisualTreeHelper.GetChild(cPrt, 0);
                                    if (cPrtChild != null && cPrtChild is Grid grd && grd.Children.OfType<ComboBox>().ToList() is List<ComboBox> cmbBoxs && cmbBoxs.Count > 0 && cmbBoxs[0].Items.Count > savedComboIndices[cmbCnt])
                                    {
                                        cmbBoxs[0].SelectedIndex = savedComboIndices[cmbCnt];
                                    }
                                }
                            }
                        }
                    }
                    // Cleared so that later reads come from the combos, which now hold the
                    // mapping.
                    savedComboIndices = null;
                    // The transform and key column combos are also brought in line with the
                    // backing fields set by the constructor, when they differ and the values are
                    // in range.
                    if (ComboBox_ExcelTransform.SelectedIndex != selectedTransform && selectedTransform >= 0 && selectedTransform < ComboBox_ExcelTransform.Items.Count)
                    {
                        ComboBox_ExcelTransform.SelectedIndex = selectedTransform;
                    }
                    if (this.SelectedExcelMatch != null && (ComboBox_ExcelHeaders.SelectedItem == null || ComboBox_ExcelHeaders.SelectedItem != SelectedExcelMatch))
                    {
                        if (ComboBox_ExcelHeaders.Items.Contains(SelectedExcelMatch))
                        {
                            int intxTst = ComboBox_ExcelHeaders.Items.IndexOf(SelectedExcelMatch);
                            if (intxTst > -1)
                            {
                                ComboBox_ExcelHeaders.SelectedIndex = intxTst;
                            }
                        }
                    }
                }
            }
            catch (Exception ew) { MessageBox.Show(ew.Message); }
        }

    }
}
