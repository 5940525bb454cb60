/*
 * Loads sales data from a csv file or an Excel workbook into the object's sheet list, then locates
 * key columns or rows named by custom commands. ImportData resets the sheet and grouping lists and
 * takes the file from filePath or from an open dialog. It either splits csv lines itself or reads
 * each chosen worksheet through ExcelFunctions.ImportSheet, reporting progress to the main window.
 * After a successful read it calls ProcessesOnOpen, which searches the first 50 rows of the first
 * sheet marked for import to set ProductIDCode, ProductDescriptionCodes, TimeCode, OutletCode and
 * MeasureCode, and then builds a data table for the first sheet. The failed flag records whether
 * the last import finished, and the remaining members are thin wrappers, pair arithmetic over lhs
 * and rhs, and a filled-values check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Win32;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Data;
using Color = System.Windows.Media.Color;
using System.Windows;
using System.Windows.Media.Animation;
using SkiaSharp;
using Point = System.Windows.Point;
using Pen = System.Windows.Media.Pen;
using Brush = System.Windows.Media.Brush;
using Path = System.IO.Path;

namespace Spanner2
{
    public partial class SalesDataInterfaceObj : INotifyPropertyChanged
    {
         /// <summary>
         /// Runs the whole import, and callers read failed afterwards to learn whether dataSheets
         /// now holds freshly read data. Lists that already exist are cleared rather than replaced,
         /// so any existing references to them see them emptied.
         /// </summary>
         public void ImportData()
        {
            // Set before anything else so that a cancelled dialog, a missing file or an exception
            // all leave the flag true. It is cleared only after the sheets have been read and
            // ProcessesOnOpen has run.
            failed = true;
            dataSheets.Clear();
            timeSubstitutes.Clear();
            if (outletSubstitutes == null)
            {
                outletSubstitutes = new List<StringStringObj>();
            }
            else
            {
                outletSubstitutes.Clear();
            }
            if (timeGroups == null)
            {
                timeGroups = new List<Tuple<string, List<string>>>();
            }
            else
            {
                timeGroups.Clear();
            }
            if (outletGroups == null)
            {
                outletGroups = new List<Tuple<string, List<string>>>();
            }
            else
            {
                outletGroups.Clear();
            }
            
            string FileNameX;
            // The stored path is used directly only when, after
            // SpannerFunctions.FilePathSubstitutions, it names an existing file. A folder or a
            // missing file falls through to the dialog.
            if (!string.IsNullOrEmpty(filePath) && System.IO.File.Exists(SpannerFunctions.FilePathSubstitutions(filePath)))
            {
                FileNameX = SpannerFunctions.FilePathSubstitutions(filePath);
            }
            else
            {
                OpenFileDialog dataOpenFileDialog = new OpenFileDialog
                {
                    Title = SpannerLanguage.Open + " Excel " + SpannerLanguage.or + " csv " + SpannerLanguage.Data + " " + SpannerLanguage.File,
                    AddExtension = true,
                    Filter = SpannerLanguage.Sales + " " + SpannerLanguage.Data + " " + SpannerLanguage.Files + "| *.xlsx;*.csv;*.xlsm",
                    DefaultExt = "xlsx"
                };

                // Seeds the dialog's starting folder from the stored path: the path itself when it
                // is a directory, otherwise its parent folder if that exists. GetAttributes throws
                // for a path that does not exist, and the empty catch then leaves the dialog at
                // its default folder.
                if (!string.IsNullOrEmpty(filePath))
                {
                    try
                    {
                        FileAttributes attr = File.GetAttributes(SpannerFunctions.FilePathSubstitutions(filePath));

                        if (attr.HasFlag(FileAttributes.Directory))
                        {
                            dataOpenFileDialog.InitialDirectory = SpannerFunctions.FilePathSubstitutions(filePath);
                        }
                        else
                        {
                            string directory = Path.GetDirectoryName(SpannerFunctions.FilePathSubstitutions(filePath));

                            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                            {
                                dataOpenFileDialog.InitialDirectory = directory;
                            }
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }

                // A cancelled dialog gives an empty name, which skips the whole import below and
                // leaves failed true and the progress bar untouched.
                FileNameX = dataOpenFileDialog.ShowDialog() == true ? dataOpenFileDialog.FileName : String.Empty;
            }
            

            if (!string.IsNullOrEmpty(FileNameX))
            {
                // Runs before any file is read, and only when a file was chosen.
                DoTempDoings();

                try
                {
                    MainWindow.SharedApp.Main.UpdateProgressBar(0.1);

                    // The extension test ignores case, so .CSV also comes here. Every other
                    // extension, including .xlsx and .xlsm, is opened as a workbook.
                    if (string.Equals(Path.GetExtension(FileNameX), ".csv", StringComparison.OrdinalIgnoreCase))
                    {
                        // The whole file is read at once and split on line breaks, so each
                        // physical line becomes one row. All cells go into a single sheet named
                        // csv that is always marked for import.
                        string[] allLines = File.ReadAllLines(FileNameX);
                        ImportSheetObj rData = new ImportSheetObj
                        {
                            Import = true,
                            SheetName = "csv",
                            Rows = new List<List<ImportCellObj>>()
                        };

                        double amount = Convert.ToDouble(allLines.Length);
                        // Progress is reported about 200 times at most: with 1000 lines the
                        // interval is 5. With fewer than 200 lines, Math.Max keeps it at 1, so
                        // every row reports.
                        int interval = Math.Max(1, allLines.Length / 200);
                        int numRows = 0;

                        foreach (string dataRow in allLines)
                        {
                            List<ImportCellObj> newRow = new List<ImportCellObj>();
                            numRows++;

                            int numCol = 1;
                            int numChars = 0;
                            bool quote = false;
                            // One pass over the line toggles an in-quotes flag at each double
                            // quote and records the index of each comma outside quotes. The list
                            // starts with -1 as a virtual separator before the first character, so
                            // cell n always spans from charIndices[n] + 1 to the next recorded
                            // index.
                            List<int> charIndices = new List<int> { -1 };

                            while (numChars < dataRow.Length)
                            {
                                if (dataRow[numChars] == '\"')
                                {
                                    quote = !quote;
                                }

                                if (dataRow[numChars] == ',' && !quote)
                                {
                                    charIndices.Add(numChars);
                                }

                                numChars++;
                            }

                            // Example: for a,"b,c",d the quote toggles at indices 2 and 6, so only
                            // the commas at 1 and 7 are recorded. That gives charIndices [-1, 1,
                            // 7] and the cells a, "b,c" and d.
                            for (int ind = 0; ind < charIndices.Count; ind++)
                            {
                                string value;
                                if (ind == charIndices.Count - 1)
                                {
                                    // The last cell runs to the end of the line, and a trailing
                                    // comma gives an empty final cell. An empty line gives
                                    // charIndices [-1] and so a single empty cell.
                                    value = charIndices[ind] == dataRow.Length - 1 ? string.Empty : dataRow.Substring(charIndices[ind] + 1);
                                }
                                else
                                {            
                                    value = dataRow.Substring(charIndices[ind] + 1, charIndices[ind + 1] - charIndices[ind] - 1);
                                }

                                // Outer quotes are stripped only when the value is at least two
                                // characters long and both starts and ends with a quote, so a lone
                                // quote is kept. Doubled quotes are then collapsed everywhere in
                                // the value, quoted or not: "a""b" becomes a"b.
                                if (value.Length > 1 && value[0] == '\"' && value.Last() == '\"')
                                {
                                    value = value.Substring(1, value.Length - 2);
                                }
                                value = value.Replace("\"\"", "\"");
                                   
                                // Cells carry the 1-based line count and a 1-based column number
                                // that restarts on each line.
                                newRow.Add(new ImportCellObj(numRows, numCol++, value));
                            }

                            rData.Rows.Add(newRow);

                            if (numRows % interval == 0)
                            {
                                MainWindow.SharedApp.Main.UpdateProgressBar(numRows / amount);
                            }
                        }

                        // The sheet is added before ProcessesOnOpen runs, since that method
                        // searches the sheets marked for import.
                        dataSheets.Add(rData);
                        ProcessesOnOpen();
                        failed = false;
                    }
                    else
                    {
                        // Opened read-only, since the workbook is only read; a file that cannot be
                        // opened fails here and is reported by the outer handler.
                        SpreadsheetDocument dataDocument = SpreadsheetDocument.Open(FileNameX, false);

                        try
                        {
                            double numImported = 0;
                            // Each entry pairs a worksheet name with its hidden flag. The names
                            // decide both which sheets are read and the order in which they are
                            // added.
                            List<(string name, bool isHidden)> sheetNamesWithHidden = ExcelFunctions.SheetNamesWithHidden(dataDocument);

                            // When any custom command's first string equals one of these phrases,
                            // ignoring case, only the selected sheets are read at all. Otherwise
                            // every sheet is read, and the selection only sets each sheet's Import
                            // flag.
                            var limitImportCommands = new List<string>{ "no ignored", "no ignore", "noignore", "noignored", "selected only", "only import selected", "ignore ignored", "do not import ignored"};

                            List<string> useSheetNames;
                            // Selection rule, shared with the Import flag below: a non-empty
                            // ignore list wins and excludes the sheets named in it. Failing that,
                            // a non-empty SheetNames list includes only the sheets it names, and
                            // with both lists empty every sheet counts. Names are compared
                            // ignoring case.
                            if (CustomCommands.Any(sss => !string.IsNullOrEmpty(sss.String1) && limitImportCommands.Any(s => string.Equals(s, sss.String1, StringComparison.OrdinalIgnoreCase))))
                            {
                                useSheetNames = new List<string>();
                                foreach ((string name, bool isHidden) sheetName in sheetNamesWithHidden)
                                {
                                    if (IgnoreSheetNames.Count > 0)
                                    {
                                        if (!ignoreSheetNames.Any(s => string.Equals(sheetName.name, s, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            useSheetNames.Add(sheetName.name);
                                        }
                                    }
                                    else
                                    {
                                        if (SheetNames.Count > 0)
                                        {
                                            if (SheetNames.Any(s => string.Equals(sheetName.name, s, StringComparison.OrdinalIgnoreCase)))
                                            { 
                                                useSheetNames.Add(sheetName.name);
                                            }
                                        }
                                        else
                                        {
                                            useSheetNames.Add(sheetName.name);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Without a limiting command every sheet, hidden or not, is read.
                                useSheetNames = sheetNamesWithHidden.Select(snh => snh.name).ToList();
                            }
                            
                            // The number of sheets to read is passed to ImportSheet and is also
                            // the denominator of the progress fraction.
                            double sheetCount = useSheetNames.Count;
                            // Walks the workbook's own list rather than useSheetNames, so sheets
                            // are added in workbook order.
                            foreach ((string name, bool isHidden) sheetName in sheetNamesWithHidden)
                            {
                                if (useSheetNames.Contains(sheetName.name))
                                {
                                    // A null result adds nothing to dataSheets but still counts
                                    // towards progress.
                                    ImportSheetObj? rData = ExcelFunctions.ImportSheet(dataDocument, sheetName.name, sheetCount, 0, 0);
                                    if (rData != null)
                                    {
                                        // The Import flag follows the same rule as the selection
                                        // above, so with a limiting command every sheet read ends
                                        // up true. Without one, sheets that are read but not
                                        // selected are kept with Import false.
                                        if (IgnoreSheetNames.Count > 0)
                                        {
                                            rData.Import = !ignoreSheetNames.Any(s => string.Equals(sheetName.name, s, StringComparison.OrdinalIgnoreCase));
                                        }
                                        else
                                        {
                                            if (SheetNames.Count > 0)
                                            {
                                                rData.Import = SheetNames.Any(s => string.Equals(sheetName.name, s, StringComparison.OrdinalIgnoreCase));
                                            }
                                            else
                                            {
                                                rData.Import = true;
                                            }
                                        }
                                        dataSheets.Add(rData);
                                    }
                                    // Only non-null results are added, so dataSheets holds no null
                                    // entries at this point.
                                    
                                    numImported++;
                                    // Excel progress is scaled to 0.9, so the bar stands at 90%
                                    // once all chosen sheets are read. With 4 sheets, each one
                                    // adds 0.225.
                                    MainWindow.SharedApp.Main.UpdateProgressBar(0.9 * numImported / sheetCount);
                                }
                            }

                            // The workbook is released before ProcessesOnOpen runs, which works
                            // only on the sheet objects already read.
                            dataDocument.Dispose();
                            ProcessesOnOpen();
                            failed = false;
                        }
                        catch (Exception error)
                        {
                            // An error while reading sheets shows its message, marks the import
                            // failed and still tries to release the workbook. Any sheets added
                            // before the error stay in dataSheets.
                            MessageBox.Show(error.Message);
                            failed = true;
                            try
                            {
                                dataDocument?.Dispose();
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    // Catches failures from reading the csv file, from opening the workbook and
                    // from ProcessesOnOpen on the csv path.
                    MessageBox.Show(error.Message);
                    failed = true;
                }

                // The bar is reset to zero after both success and failure.
                MainWindow.SharedApp.Main.UpdateProgressBar(0);
            }
        }

        /// <summary>
        /// Turns optional custom commands into column or row codes by finding header text in the
        /// data. Each block uses the first command whose String1 matches its keyword, ignoring
        /// case, and searches only the first 50 rows of the first sheet with Import set, taking the
        /// first matching cell found row by row. When nothing matches, or no sheet is marked for
        /// import, the existing code value is left unchanged.
        /// </summary>
        private void ProcessesOnOpen()
        {
            if (CustomCommands.Any(cc => !string.IsNullOrEmpty(cc.String1) && string.Equals(cc.String1, "id code", StringComparison.OrdinalIgnoreCase)))
            {
                StringStringStringObj idCodeCommand = CustomCommands.First(cc => !string.IsNullOrEmpty(cc.String1)  && string.Equals(cc.String1, "id code", StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(idCodeCommand.String2))
                {
                    if (dataSheets.Any(ds => ds.Import))
                    {
                        ImportSheetObj dataSheet = dataSheets.First(ds => ds.Import);
                        
                        for (int d = 0; d < Math.Min(50, dataSheet.Rows.Count); d++)
                        {
                            // The header must equal String2 exactly, case included, and that
                            // cell's column reference becomes ProductIDCode.
                            ImportCellObj? colNameImportCell = dataSheet.Rows[d].FirstOrDefault(cll => !string.IsNullOrEmpty(cll.ValueString) && cll.ValueString == idCodeCommand.String2);
                            if (colNameImportCell != null)
                            {
                                ProductIDCode = colNameImportCell.ColString;
                                break;
                            }
                        }
                    }
                }
            }

            if (CustomCommands.Any(cc => !string.IsNullOrEmpty(cc.String1) && string.Equals(cc.String1, "description", StringComparison.OrdinalIgnoreCase)))
            {
                StringStringStringObj descriptionCommand = CustomCommands.First(cc => !string.IsNullOrEmpty(cc.String1)  && string.Equals(cc.String1, "description", StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(descriptionCommand.String2))
                {
                    if (dataSheets.Any(ds => ds.Import))
                    {
                        ImportSheetObj dataSheet = dataSheets.First(ds => ds.Import);
                        
                        for (int d = 0; d < Math.Min(50, dataSheet.Rows.Count); d++)
                        {
                            // Uses the same exact, case-sensitive match as the id code, setting
                            // ProductDescriptionCodes from the cell's column.
                            ImportCellObj? colNameImportCell = dataSheet.Rows[d].FirstOrDefault(cll => !string.IsNullOrEmpty(cll.ValueString) && cll.ValueString == descriptionCommand.String2);
                            if (colNameImportCell != null)
                            {
                                ProductDescriptionCodes = colNameImportCell.ColString;
                                break;
                            }
                        }
                    }
                }
            }

            if (CustomCommands.Any(cc => !string.IsNullOrEmpty(cc.String1) && 
                                         (string.Equals(cc.String1, "time column", StringComparison.OrdinalIgnoreCase) || 
                                          string.Equals(cc.String1, "time row", StringComparison.OrdinalIgnoreCase))))
            {
                // time column and time row share one block, so only the first of them in
                // CustomCommands is used.
                StringStringStringObj timeCommand = CustomCommands.First(cc => !string.IsNullOrEmpty(cc.String1) && 
                                                                               (string.Equals(cc.String1, "time column", StringComparison.OrdinalIgnoreCase) ||
                                                                                string.Equals(cc.String1, "time row", StringComparison.OrdinalIgnoreCase)));
                if (!string.IsNullOrEmpty(timeCommand.String2))
                {
                    if (dataSheets.Any(ds => ds.Import))
                    {
                        // String3 adds an optional second search text. A cell matches when its
                        // text contains either one, case-sensitively, so a header Sales Week
                        // matches the search text Week.
                        List<string> findStrings = new List<string> { timeCommand.String2 };
                        
                        if (!string.IsNullOrEmpty(timeCommand.String3))
                        {
                            findStrings.Add(timeCommand.String3);
                        }
                        ImportSheetObj dataSheet = dataSheets.First(ds => ds.Import);

                        for (int d = 0; d < Math.Min(50, dataSheet.Rows.Count); d++)
                        {
                            ImportCellObj? colNameImportCell = dataSheet.Rows[d].FirstOrDefault(cll => !string.IsNullOrEmpty(cll.ValueString) && findStrings.Any(fs => cll.ValueString.Contains(fs)));
                            if (colNameImportCell != null)
                            {
                                // The column form stores the cell's column reference, and the row
                                // form stores its row number as text.
                                if (string.Equals(timeCommand.String1, "time column", StringComparison.OrdinalIgnoreCase))
                                {
                                    TimeCode = colNameImportCell.ColString;
                                    break;
                                }
                                else
                                {
                                    TimeCode = colNameImportCell.Row.ToString();
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            if (CustomCommands.Any(cc => !string.IsNullOrEmpty(cc.String1) && 
                                         (string.Equals(cc.String1, "time2 column", StringComparison.OrdinalIgnoreCase) || 
                                          string.Equals(cc.String1, "time2 row", StringComparison.OrdinalIgnoreCase))))
            {
                // Like the time block, only the first time2 column or time2 row command is used.
                StringStringStringObj timeCommand = CustomCommands.First(cc => !string.IsNullOrEmpty(cc.String1) && 
                                                                               (string.Equals(cc.String1, "time2 column", StringComparison.OrdinalIgnoreCase) ||
                                                                                string.Equals(cc.String1, "time2 row", StringComparison.OrdinalIgnoreCase)));
                if (!string.IsNullOrEmpty(timeCommand.String2))
                {
                    if (dataSheets.Any(ds => ds.Import))
                    {
                        List< string> findStrings = new List<string> { timeCommand.String2 };
                        
                        if (!string.IsNullOrEmpty(timeCommand.String3))
                        {
                            findStrings.Add(timeCommand.String3);
                        }
                        ImportSheetObj dataSheet = dataSheets.First(ds => ds.Import);

                        for (int d = 0; d < Math.Min(50, dataSheet.Rows.Count); d++)
                        {
                            ImportCellObj? colNameImportCell = dataSheet.Rows[d].FirstOrDefault(cll => !string.IsNullOrEmpty(cll.ValueString) && findStrings.Any(fs => cll.ValueString.Contains(fs)));
                            if (colNameImportCell != null)
                            {
                                string t2Code;
                                if (string.Equals(timeCommand.String1, "time2 column", StringComparison.OrdinalIgnoreCase))
                                {
                                    t2Code = colNameImportCell.ColString;
                                }
                                else
                                {
                                    t2Code = colNameImportCell.Row.ToString();
                                }
                                // This block must run after the time block, since it builds on
                                // TimeCode. With no TimeCode it simply sets it; otherwise it keeps
                                // the first space-separated part and appends its own code. So a
                                // TimeCode of B with a time2 column of D gives B D, and a later
                                // run on B D with column E gives B E.
                                if (string.IsNullOrEmpty(TimeCode))
                                {
                                    TimeCode = t2Code;
                                    break;
                                }
                                string[] tss = TimeCode.Split(" ");
                                TimeCode = tss[0] + " " + t2Code;
                                break;
                            }
                        }
                    }
                }
            }

            if (CustomCommands.Any(cc => !string.IsNullOrEmpty(cc.String1) && 
                                         (string.Equals(cc.String1, "outlet column", StringComparison.OrdinalIgnoreCase) || 
                                          string.Equals(cc.String1, "outlet row", StringComparison.OrdinalIgnoreCase))))
            {
                StringStringStringObj outletCommand = CustomCommands.First(cc => !string.IsNullOrEmpty(cc.String1) && 
                                                                                 (string.Equals(cc.String1, "outlet column", StringComparison.OrdinalIgnoreCase) ||
                                                                                  string.Equals(cc.String1, "outlet row", StringComparison.OrdinalIgnoreCase)));

                if (!string.IsNullOrEmpty(outletCommand.String2))
                {
                    if (dataSheets.Any(ds => ds.Import))
                    {
                        List< string> findStrings = new List<string>();
                        // Outlet search texts are split on spaces, with <sp> standing for a space
                        // inside one text. So a String2 of Store<sp>Name Branch searches for Store
                        // Name and for Branch.
                        findStrings.AddRange(outletCommand.String2.Split(" ").Select(s => s.Replace("<sp>", " ")));
                        
                        if (!string.IsNullOrEmpty(outletCommand.String3))
                        {
                            findStrings.AddRange(outletCommand.String3.Split(" ").Select(s => s.Replace("<sp>", " ")));
                        }
                        
                        ImportSheetObj dataSheet = dataSheets.First(ds => ds.Import);

                        for (int d = 0; d < Math.Min(50, dataSheet.Rows.Count); d++)
                        {
                            ImportCellObj? colNameImportCell = dataSheet.Rows[d].FirstOrDefault(cll => !string.IsNullOrEmpty(cll.ValueString) && findStrings.Any(fs => cll.ValueString.Contains(fs)));
                            if (colNameImportCell != null)
                            {
                                if (string.Equals(outletCommand.String1, "outlet column", StringComparison.OrdinalIgnoreCase))
                                {
                                    OutletCode = colNameImportCell.ColString;
                                    break;
                                }
                                else
                                {
                                    OutletCode = colNameImportCell.Row.ToString();
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            if (CustomCommands.Any(cc => !string.IsNullOrEmpty(cc.String1) && 
                                         (string.Equals(cc.String1, "measure column", StringComparison.OrdinalIgnoreCase) || 
                                          string.Equals(cc.String1, "measure row", StringComparison.OrdinalIgnoreCase))))
            {
                StringStringStringObj measureCommand = CustomCommands.First(cc => !string.IsNullOrEmpty(cc.String1) && 
                                                                                  (string.Equals(cc.String1, "measure column", StringComparison.OrdinalIgnoreCase) ||
                                                                                   string.Equals(cc.String1, "measure row", StringComparison.OrdinalIgnoreCase)));
                if (!string.IsNullOrEmpty(measureCommand.String2))
                {
                    if (dataSheets.Any(ds => ds.Import))
                    {
                        // measure follows the same one-or-two search text rule as time.
                        List< string> findStrings = new List<string> { measureCommand.String2 };
                        
                        if (!string.IsNullOrEmpty(measureCommand.String3))
                        {
                            findStrings.Add(measureCommand.String3);
                        }
                        ImportSheetObj dataSheet = dataSheets.First(ds => ds.Import);

                        for (int d = 0; d < Math.Min(50, dataSheet.Rows.Count); d++)
                        {
                            ImportCellObj? colNameImportCell = dataSheet.Rows[d].FirstOrDefault(cll => !string.IsNullOrEmpty(cll.ValueString) && findStrings.Any(fs => cll.ValueString.Contains(fs)));
                            if (colNameImportCell != null)
                            {
                                if (string.Equals(measureCommand.String1, "measure column", StringComparison.OrdinalIgnoreCase))
                                {
                                    MeasureCode = colNameImportCell.ColString;
                                    break;
                                }
                                else
                                {
                                    MeasureCode = colNameImportCell.Row.ToString();
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // The data table is built for the first sheet in the list, whether or not it is marked
            // for import. With no sheets, nothing is built.
            if (dataSheets.Count > 0)
            {
               dataSheets.First().MakeDataTable();
            }
        }

        /// <summary>
        /// Both structured match wrappers pass the match straight through and return whatever their
        /// Update counterparts produce.
        /// </summary>
        private IEnumerable<Tuple<ProductObj, int, double, double>> StructuredMatchSales(MatchObj mtch)
        {
            return StructuredMatchSalesUpdate(mtch);
        }

        private IEnumerable<Tuple<ProductObj, int, string, string>> StructuredMatchProperties(MatchObj mtch)
        {
            return StructuredMatchPropertiesUpdate(mtch);
        }

        /// <summary>
        /// The true flag selects the column case of WhatDimensions and false the row case. The
        /// Properties variants below make the same calls.
        /// </summary>
        private string ColumnDimensions(int chi)
        {
            return WhatDimensions(chi, true);
        }

        private string RowDimensions(int rhi)
        {
            return WhatDimensions(rhi, false);
        }

        /// <summary>
        /// Combines the k-th entries of lhs and rhs, keeping the label from lhs only. Both lists
        /// need an entry at index k.
        /// </summary>
        private Tuple<string, double> MultipliedPair(int k)
        {
            return new Tuple<string, double>(lhs[k].Item1, lhs[k].Item2 * rhs[k].Item2);
        }

        /// <summary>
        /// Pairs entries at index k the same way as MultipliedPair, dividing the lhs value by the
        /// rhs value.
        /// </summary>
        private Tuple<string, double> DividedPair(int k)
        {
            return new Tuple<string, double>(lhs[k].Item1, lhs[k].Item2 / rhs[k].Item2);
        }

        private string ColumnDimensionsProperties(int chi)
        {
            return WhatDimensions(chi, true);
        }

        private string RowDimensionsProperties(int rhi)
        {
            return WhatDimensions(rhi, false);
        }

        /// <summary>
        /// Identical in result to MultipliedPair and DividedPair above.
        /// </summary>
        private Tuple<string, double> MultipliedPairProperties(int k)
        {
            return new Tuple<string, double>(lhs[k].Item1, lhs[k].Item2 * rhs[k].Item2);
        }

        private Tuple<string, double> DividedPairProperties(int k)
        {
            return new Tuple<string, double>(lhs[k].Item1, lhs[k].Item2 / rhs[k].Item2);
        }

        /// <summary>
        /// True only when the list holds at least one string and none is null or empty. An empty
        /// list gives false, whereas All alone would give true, and the first two tuple parts are
        /// not checked.
        /// </summary>
        internal static bool HasOnlyFilledValues((string, string, List<string>) entry)
        {
            if (entry.Item3.Count > 0)
            {
                return entry.Item3.All(s => !string.IsNullOrEmpty(s));
            }
            return false;
        }

    }
}
