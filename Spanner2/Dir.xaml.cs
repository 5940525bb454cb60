/*
 * A window that lists the files directly inside a folder and keeps four strings per file in
 * FileDetails, which the window binds to through DataContext. Typing a path, or picking one
 * through FolderSelect, rebuilds the list. Copy puts the list on the clipboard as tab-separated
 * text under a header row. Export writes the same header and rows to an xlsx sheet, storing every
 * cell as a shared string. Each handler passes any exception to MainWindow.SharedApp.ProcessError.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

using Microsoft.Win32;

namespace Spanner2
{
    public partial class Dir : Window
    {
        /// <summary>
        /// Each inner collection holds, in order, the file name with extension, the name without
        /// extension, the extension and the full path; copy and export rely on this order.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<System.Collections.ObjectModel.ObservableCollection<string>> FileDetails { get; set; }
        public Dir()
        {
            InitializeComponent();
            // The collection is created before DataContext is set, so bindings see it from the
            // start.
            FileDetails = [];
            DataContext = this;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Pressing the left button anywhere on the window lets the user drag it.
            DragMove();
        }
        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void TextBox_Folder_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // This runs on every keystroke, so a partly typed path leaves the list empty until
                // the text names an existing folder.
                FileDetails.Clear();
                if (Directory.Exists(TextBox_Folder.Text))
                {
                    var Files = Directory.GetFiles(TextBox_Folder.Text);
                    for (int i = 0; i < Files.Length; i++)
                    {
                        // A failure on one file skips only that file and keeps the rest of the
                        // listing.
                        try
                        {
                            var fn = new System.Collections.ObjectModel.ObservableCollection<string>();
                            fn.Add(Path.GetFileName(Files[i]));
                            // For "C:\a\report.tar.gz" this gives "report.tar.gz", then
                            // "report.tar", then ".gz", then the full path.
                            fn.Add(Path.GetFileNameWithoutExtension(Files[i]));
                            fn.Add(Path.GetExtension(Files[i]));
                            fn.Add(Files[i]);
                            FileDetails.Add(fn);
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void JellyButton_Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var T = new List<string>
                {
                    SpannerLanguage.File + " + " + SpannerLanguage.Extension + "\t" + SpannerLanguage.File + " " + SpannerLanguage.Name + " " + SpannerLanguage.Only + "\t" + SpannerLanguage.Extension + "\t" + SpannerLanguage.Path
                };
                // Only rows with at least four entries are copied, each as four tab-separated
                // fields, and the lines are joined with CRLF.
                T.AddRange(from fn in FileDetails where fn.Count > 3 select fn[0] + "\t" + fn[1] + "\t" + fn[2] + "\t" + fn[3]);
                Clipboard.SetText(string.Join("\r\n", T));
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        private void JellyButton_Export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sf = new SaveFileDialog() { AddExtension = true, DefaultExt = ".xlsx", Title = SpannerLanguage.Export + " " + SpannerLanguage.File + " " + SpannerLanguage.Details + " " + SpannerLanguage.to + " Excel", Filter = "xlsx " + SpannerLanguage.Files + " (*.xlsx)| *.xlsx" };
                if (sf.ShowDialog() == true)
                {
                    ExportToExcel(sf.FileName);
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        public void ExportToExcel(string filePath)
        {
            try
            {
                // The code expects the created document to have a workbook part, at least one
                // worksheet part with SheetData, and a shared string table part.
                using var xl = ExcelFunctions.CreateSpreadsheet(filePath);
                var w = xl.WorkbookPart!;
                var ws = w.WorksheetParts.First();
                var ss = w.SharedStringTablePart!.SharedStringTable!;
                var s1 = ws.Worksheet.Elements<SheetData>().First();

                // Maps each text to its index in the shared string table. Indices follow the order
                // of appending, so the dictionary's count is always the next free index.
                var strList = new Dictionary<string, int>();
                Row R = new Row() { RowIndex = (UInt32)Convert.ToInt64(1) };
                s1.Append(R);

                string t = SpannerLanguage.File + " + " + SpannerLanguage.Extension;
                ss.AppendChild(new SharedStringItem(new Text(t)));
                strList.Add(t, 0);

                R.Append(new Cell() { DataType = CellValues.SharedString, CellReference = "A1", CellValue = new CellValue("0") });
                t = SpannerLanguage.File + " " + SpannerLanguage.Name + " " + SpannerLanguage.Only;
                ss.AppendChild(new SharedStringItem(new Text(t)));
                strList.Add(t, 1);

                R.Append(new Cell() { DataType = CellValues.SharedString, CellReference = "B1", CellValue = new CellValue("1") });
                t = SpannerLanguage.Extension;
                ss.AppendChild(new SharedStringItem(new Text(t)));
                strList.Add(t, 2);

                R.Append(new Cell() { DataType = CellValues.SharedString, CellReference = "C1", CellValue = new CellValue("2") });
                t = SpannerLanguage.Path;

                // "3" is the index the Path label receives when it is appended just below.
                R.Append(new Cell() { DataType = CellValues.SharedString, CellReference = "D1", CellValue = new CellValue("3") });
                ss.AppendChild(new SharedStringItem(new Text(t)));
                strList.Add(t, 3);

                for (int r = 0; r < FileDetails.Count; r++)
                {
                    var R1 = new Row() { RowIndex = (UInt32)Convert.ToInt64(r + 2) };
                    s1.Append(R1);

                    var rw = FileDetails[r];
                    for (int i = 0; i < rw.Count; i++)
                    {
                        string t1;
                        // A repeated text reuses its index, so two files that both have ".txt"
                        // share one shared string item.
                        if (strList.ContainsKey(rw[i]))
                        {
                            t1 = strList[rw[i]].ToString();
                        }
                        else
                        {
                            int s = strList.Count;
                            strList.Add(rw[i], s);
                            ss.AppendChild(new SharedStringItem(new Text(rw[i])));
                            t1 = s.ToString();
                        }
                        // The column letter is 65 + i, so 0 gives A and 3 gives D. The row is r +
                        // 2 because row 1 is the header. For example, r = 0 and i = 2 gives "C2".
                        R1.Append(new Cell() { DataType = CellValues.SharedString, CellReference = (char)(65 + i) + (r + 2).ToString(), CellValue = new CellValue(t1) });
                    }
                    // This runs once per data row, so the string table and workbook are saved
                    // again after each row is added.
                    ss.Save();
                    w.Workbook.Save();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        private void Button_SelectFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var F = new FolderSelect() { Owner = this };
                F.ShowDialog();
                // The text box changes only when the dialog returns true. Setting Text raises
                // TextChanged, which rebuilds the file list.
                if (F.DialogResult == true)
                {
                    TextBox_Folder.Text = F.FolderName;
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
