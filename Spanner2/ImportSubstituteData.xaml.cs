/*
 * Shows a preview of an Excel workbook and lets the user pick which columns hold product codes,
 * descriptions, substitute codes and transfer or total/lost values. It then matches each code in
 * the sheet to a product in the selected document and imports the rows into that document. Opening
 * the window opens the workbook read-only, and choosing a sheet reads it once into the
 * importedSheets cache. The cached rows are rendered into ExcelData, whose cells are coloured to
 * show the chosen columns. Changing tab rebuilds SubstituteMatches from the cached rows. Matches
 * are made automatically, from a match file, from pasted clipboard columns or by picking from a
 * product popup, and the import buttons pass the match list to SubstituteImport. The workbook
 * stays open until the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

using DocumentFormat.OpenXml.Packaging;

using Microsoft.Win32;


namespace Spanner2
{
	public partial class ImportSubstituteData : Window, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler? PropertyChanged;

		/// <summary>
		/// Raises PropertyChanged for the calling member by default; the column setters also pass
		/// explicit names for properties whose getters depend on the changed field.
		/// </summary>
		private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		public void CallPropertyChanged(string propertyName)
		{
			NotifyPropertyChanged(propertyName);
		}

		private string? fileName;
		public string? FileName
		{
			get
			{
				return fileName;
			}
			set
			{
				fileName = value;
				NotifyPropertyChanged();
			}
		}

		/// <summary>
		/// Kept open for the window's lifetime because ReadSheet reads from it lazily whenever a
		/// new sheet is selected; Window_Closing disposes it.
		/// </summary>
		private SpreadsheetDocument? spreadsheet = null;
		/// <summary>
		/// Holds the first shared string table part of the workbook, or null if there is none.
		/// </summary>
		private SharedStringTablePart? stringTable = null;
		/// <summary>
		/// Cache of sheet name to rows of cell text. A sheet is added the first time it is selected
		/// and is never read again, even if that read failed part way.
		/// </summary>
		public List<Tuple<string, List<List<string>>>>? importedSheets = null;
		public ObservableCollection<string>? SheetNames { get; } = new ObservableCollection<string>();
		private string? selectedSheet;
		/// <summary>
		/// Setting a non-empty name reads the sheet only if it is not cached yet, then rebuilds the
		/// preview. selectedSheet is assigned first, so ReadSheet, which reads SelectedSheet, sees
		/// the new name.
		/// </summary>
		public string? SelectedSheet
		{
			get
			{
				return selectedSheet;
			}
			set
			{
				selectedSheet = value;
				NotifyPropertyChanged();
				if (!string.IsNullOrEmpty(value))
				{
					if (importedSheets == null || !importedSheets.Any(tpl => tpl.Item1 == value))
					{
						ReadSheet(value);
					}
					ApplySheet(value);
				}
			}
		}
		public ObservableCollection<ObservableCollection<ExcelCellObj>> ExcelData { get; } = new ObservableCollection<ObservableCollection<ExcelCellObj>>();

		private double excelDescriptionWidth;
		/// <summary>
		/// Returns 0 when descriptions are not separate, so the description column collapses.
		/// Otherwise it returns the stored width, or 200 while nothing has been stored.
		/// </summary>
		public double ExcelDescriptionWidth
		{
			get
			{
				if (!separateDescriptions)
				{
					return 0;
				}
				if (excelDescriptionWidth != 0)
				{
					return excelDescriptionWidth;
				}
				return 200;
			}
			set
			{
				excelDescriptionWidth = value;
				NotifyPropertyChanged();
			}
		}
		private bool separateDescriptions = false;
		public bool SeparateDescriptions
		{
			get
			{
				return separateDescriptions;
			}
			set
			{
				// ExcelDescriptionWidth is notified too because its getter depends on this flag.
				separateDescriptions = value;
				NotifyPropertyChanged();
				NotifyPropertyChanged("ExcelDescriptionWidth");
			}
		}

		/// <summary>
		/// A backing value of 0 means unset; the getter then returns column 1 (A). ColourSheet
		/// copies the defaulted value back into the field.
		/// </summary>
		private int productColumn = 0;
		public int ProductColumn
		{
			get
			{
				if (productColumn != 0)
				{
					return productColumn;
				}
				return 1;
			}
			set
			{
				productColumn = value;
				NotifyPropertyChanged();
			}
		}
		private int productDescriptionColumn = 0;
		public int ProductDescriptionColumn
		{
			get
			{
				if (productDescriptionColumn != 0)
				{
					return productDescriptionColumn;
				}
				return 1;
			}
			set
			{
				productDescriptionColumn = value;
				NotifyPropertyChanged();
			}
		}
		/// <summary>
		/// Shows and edits the product column as letters. The setter accepts one to three ASCII
		/// letters, case-insensitive, because the check ('@' &lt; c &lt; '[') allows only A–Z after
		/// ToUpper. Other text leaves the column unchanged. The setter still notifies, so the box
		/// falls back to the current letters.
		/// </summary>
		public string ProductColumnDesc
		{
			get
			{
				return ExcelFunctions.ColName(productColumn == 0 ? 1 : productColumn);
			}
			set
			{
				if (!string.IsNullOrEmpty(value) && value.Length < 4)
				{
					if (value.ToUpper().All(c => c > '@' && c < '['))
					{
						productColumn = ExcelFunctions.ColNo(value.ToUpper());
					}
				}
				NotifyPropertyChanged();
			}
		}
		public string ProductDescriptionColumnDesc
		{
			get
			{
				return ExcelFunctions.ColName(productDescriptionColumn == 0 ? 1 : productDescriptionColumn);
			}
			set
			{
				if (!string.IsNullOrEmpty(value) && value.Length < 4)
				{
					if (value.ToUpper().All(c => c > '@' && c < '['))
					{
						productDescriptionColumn = ExcelFunctions.ColNo(value.ToUpper());
					}
				}
				NotifyPropertyChanged();
			}
		}
		/// <summary>
		/// Unset defaults to column 2 (B), so with no input the layout is product in A, substitute
		/// in B and transfer in C.
		/// </summary>
		private int substituteColumn = 0;
		public int SubstituteColumn
		{
			get
			{
				if (substituteColumn != 0)
				{
					return substituteColumn;
				}
				return 2;
			}
			set
			{
				substituteColumn = value;
				NotifyPropertyChanged();
			}
		}
		public string SubstituteColumnDesc
		{
			get
			{
				return ExcelFunctions.ColName(substituteColumn == 0 ? 2 : substituteColumn);
			}
			set
			{
				if (!string.IsNullOrEmpty(value) && value.Length < 4)
				{
					if (value.ToUpper().All(c => c > '@' && c < '['))
					{
						substituteColumn = ExcelFunctions.ColNo(value.ToUpper());
					}
				}
				NotifyPropertyChanged();
			}
		}
		private int substituteDescriptionColumn = 0;
		public int SubstituteDescriptionColumn
		{
			get
			{
				if (substituteDescriptionColumn != 0)
				{
					return substituteDescriptionColumn;
				}
				return 2;
			}
			set
			{
				substituteDescriptionColumn = value;
				NotifyPropertyChanged();
			}
		}
		public string SubstituteDescriptionColumnDesc
		{
			get
			{
				return ExcelFunctions.ColName(substituteDescriptionColumn == 0 ? 2 : substituteDescriptionColumn);
			}
			set
			{
				if (!string.IsNullOrEmpty(value) && value.Length < 4)
				{
					if (value.ToUpper().All(c => c > '@' && c < '['))
					{
						substituteDescriptionColumn = ExcelFunctions.ColNo(value.ToUpper());
					}
				}
				NotifyPropertyChanged();
			}
		}
		private int transferColumn = 0;
		public int TransferColumn
		{
			get
			{
				if (transferColumn != 0)
				{
					return transferColumn;
				}
				return 3;
			}
			set
			{
				// Values of 0 or less are ignored here, so once set, this column cannot be reset
				// to unset through this property.
				if (value > 0)
				{
					transferColumn = value;
				}
				NotifyPropertyChanged();
			}
		}
		public string TransferColumnDesc
		{
			get
			{
				return ExcelFunctions.ColName(transferColumn == 0 ? 3 : transferColumn);
			}
			set
			{
				if (!string.IsNullOrEmpty(value) && value.Length < 4)
				{
					if (value.ToUpper().All(c => c > '@' && c < '['))
					{
						transferColumn = ExcelFunctions.ColNo(value.ToUpper());
					}
				}
				NotifyPropertyChanged();
			}
		}

		/// <summary>
		/// Unlike the other columns, 0 is a real state meaning "no total column" and has no
		/// default. The getter returns it unchanged, and the import is told whether the column is
		/// set through totalColumn &gt; 0.
		/// </summary>
		private int totalColumn = 0;
		public int TotalColumn
		{
			get
			{
				return totalColumn;
			}
			set
			{
				if (value >= 0)
				{
					totalColumn = value;
				}
				NotifyPropertyChanged();
				NotifyPropertyChanged("TotalColumnDesc");
			}
		}
		public string TotalColumnDesc
		{
			get
			{
				if (totalColumn > 0)
				{
					return ExcelFunctions.ColName(totalColumn);
				}
				return string.Empty;
			}
			// An empty string clears the column to 0. Valid letters go through the TotalColumn
			// property so its non-negative check and notifications run. Both the letter and number
			// properties are notified, so bindings to either refresh.
			set
			{
				if (value != null)
				{
					if (value.Length == 0)
					{
						totalColumn = 0;
					}
					else if (value.Length < 4)
					{
						if (value.ToUpper().All(c => c > '@' && c < '['))
						{
							TotalColumn = ExcelFunctions.ColNo(value.ToUpper());
						}
					}
				}
				NotifyPropertyChanged();
				NotifyPropertyChanged("TotalColumn");
			}
		}
		private int lostColumn = 0;
		public int LostColumn
		{
			get
			{
				return lostColumn;
			}
			set
			{
				if (value >= 0)
				{
					lostColumn = value;
				}
				NotifyPropertyChanged();
				NotifyPropertyChanged("LostColumnDesc");
			}
		}
		/// <summary>
		/// Same rules as TotalColumnDesc: empty clears, one to three letters set the column, and
		/// anything else is ignored.
		/// </summary>
		public string LostColumnDesc
		{
			get
			{
				if (lostColumn > 0)
				{
					return ExcelFunctions.ColName(lostColumn);
				}
				return string.Empty;
			}
			set
			{
				if (value != null)
				{
					if (value.Length == 0)
					{
						lostColumn = 0;
					}
					else if (value.Length < 4)
					{
						if (value.ToUpper().All(c => c > '@' && c < '['))
						{
							LostColumn = ExcelFunctions.ColNo(value.ToUpper());
						}
					}
				}
				NotifyPropertyChanged();
				NotifyPropertyChanged("LostColumn");
			}
		}

		/// <summary>
		/// Rows parsed for the substitute step, rebuilt each time tab 1 is shown, and passed to
		/// TransferImport.
		/// </summary>
		private List<SubstituteImport.TransferRow>? demandData = null;
		/// <summary>
		/// Rows parsed for the total/lost step, rebuilt each time tab 3 is shown.
		/// </summary>
		private List<SubstituteImport.TotalLostRow>? totalLostData = null;
		public ObservableCollection<SubstituteMatchObj> SubstituteMatches { get; } = new ObservableCollection<SubstituteMatchObj>();
		/// <summary>
		/// Read fresh from the shared app on every access, so it always refers to whichever
		/// document is currently selected.
		/// </summary>
		public DocumentObj Document { get { return MainWindow.SharedApp.SelectedDocument; } }
		/// <summary>
		/// One row of the match grid. It pairs a code and description from the sheet with the
		/// document product chosen for it, or null while unmatched.
		/// </summary>
		public class SubstituteMatchObj : INotifyPropertyChanged
		{

			public event PropertyChangedEventHandler? PropertyChanged;

			private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
			{
				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
				}
			}

			public void CallPropertyChanged(string propertyName)
			{
				NotifyPropertyChanged(propertyName);
			}

			private string? excelID;
			public string? ExcelID
			{
				get
				{
					return excelID;
				}
				set
				{
					excelID = value;
					NotifyPropertyChanged();
				}
			}

			private string? excelDescription;
			public string? ExcelDescription
			{
				get
				{
					return excelDescription;
				}
				set
				{
					excelDescription = value;
					NotifyPropertyChanged();
				}
			}

			private double excelDescriptionWidth;
			public double ExcelDescriptionWidth
			{
				get
				{
					return excelDescriptionWidth;
				}
				set
				{
					excelDescriptionWidth = value;
					NotifyPropertyChanged();
				}
			}

			private ProductObj? product = null;
			public ProductObj? Product
			{
				get
				{
					return product;
				}
				set
				{
					product = value;
					NotifyPropertyChanged();
				}
			}
		}
		/// <summary>
		/// One cell of the sheet preview. Background is a colour string, either a name or
		/// #AARRGGBB, and Width falls back to 100 when not positive.
		/// </summary>
		public class ExcelCellObj : INotifyPropertyChanged
		{

			public event PropertyChangedEventHandler PropertyChanged;

			private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
			{
				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
				}
			}

			public void CallPropertyChanged(string propertyName)
			{
				NotifyPropertyChanged(propertyName);
			}

			private string content;
			public string Content
			{
				get
				{
					return content;
				}
				set
				{
					content = value;
					NotifyPropertyChanged();
				}
			}

			private string background;
			public string Background
			{
				get
				{
					return background;
				}
				set
				{
					background = value;
					NotifyPropertyChanged();
				}
			}

			private double width;
			public double Width
			{
				get
				{
					if (width > 0)
					{
						return width;
					}
					return 100;
				}
				set
				{
					width = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Search words from the product text boxes; the collection view filter reads them when
		/// RefreshTSProducts refreshes the view.
		/// </summary>
		private string[]? productFilterTerms = null;

		public ImportSubstituteData(string filePath)
		{
			InitializeComponent();

			FileName = filePath;
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try
			{
				if (spreadsheet != null)
				{
					spreadsheet.Dispose();
				}
			}
			catch { }
		}

		/// <summary>
		/// Rebuilds the preview grid from the cached rows. Row 0 is a header with a 50-wide blank
		/// corner and column letters, and each later row starts with its 1-based row number. Grid
		/// index c therefore matches spreadsheet column c (A = 1). Example: rows of lengths 2, 5
		/// and 4 give maxCols 5, headers A–E, and the short rows padded to 5.
		/// </summary>
		private void ApplySheet(string sheetName)
		{
			ExcelData.Clear();
			var tpl = importedSheets.FirstOrDefault(tpl => tpl.Item1 == sheetName);
			if (tpl != null)
			{
				if (tpl.Item2.Count > 0)
				{
					int maxCols = tpl.Item2.Max(lst => lst.Count);
					var topRow = new ObservableCollection<ExcelCellObj>() { new ExcelCellObj() { Content = string.Empty, Background = "White", Width = 50 } };
					Enumerable.Range(1, maxCols).Select(i => ExcelFunctions.ColName(i)).ToList().ForEach(s =>
					{
						topRow.Add(new ExcelCellObj() { Content = s, Background = "Gainsboro" });
					});
					ExcelData.Add(topRow);
					int rowNo = 1;
					tpl.Item2.ForEach(lst =>
					{
						if (lst.Count < maxCols)
						{
							// Pads the cached list itself, not a copy, so rows in importedSheets
							// stay padded to full width after the first apply.
							lst.AddRange(Enumerable.Repeat(string.Empty, maxCols - lst.Count));
						}
						var excelCells = new ObservableCollection<ExcelCellObj>() { new ExcelCellObj() { Content = rowNo++.ToString(), Background = "Gainsboro", Width = 50 } };
						lst.ForEach(s =>
						{
							excelCells.Add(new ExcelCellObj() { Content = s, Background = "White" });
						});
						ExcelData.Add(excelCells);
					});
				}
			}
			ColourSheet();
		}

		/// <summary>
		/// Copies each defaulted column number into its field, so later code can read the fields
		/// directly. Then it tints the data cells. Each role that a column holds scales down colour
		/// channels, and roles that share a column stack.
		/// </summary>
		private void ColourSheet()
		{
			productColumn = ProductColumn;
			productDescriptionColumn = ProductDescriptionColumn;
			substituteColumn = SubstituteColumn;
			substituteDescriptionColumn = SubstituteDescriptionColumn;
			transferColumn = TransferColumn;

			int rows = ExcelData.Count;
			if (rows > 1)
			{
				int cols= ExcelData.Max(obs => obs.Count);
				switch (TabControl_Main.SelectedIndex)
				{
					// Product column gives #FFFFAAAA (255/3*2 = 170), product description
					// #FFFF7F7F (255/2 = 127), substitute #FFAAFFAA, substitute description
					// #FF7FFF7F, and transfer #FFAAAAFF. With the defaults, product and its
					// description share column A: green and blue go 255 to 170 to 85, so the
					// colour is #FFFF5555.
					case 0:
						// Transferable Demand, Demand
						for (int r = 1; r < rows; r++)
						{
							for (int c = 1; c < cols; c++)
							{
								int red = 255;
								int green = 255;
								int blue = 255;
								if (c == productColumn)
								{
									green = (green / 3) * 2;
									blue= (blue / 3) * 2;
								}
								if (c == productDescriptionColumn)
								{
									green = green / 2;
									blue = blue / 2;
								}
								if (c == substituteColumn)
								{
									red = (red / 3) * 2;
									blue = (blue / 3) * 2;
								}
								if (c == substituteDescriptionColumn)
								{
									red = red / 2;
									blue = blue / 2;
								}
								if (c == transferColumn)
								{
									red = (red / 3) * 2;
									green = (green / 3) * 2;
								}
								if (c < ExcelData[r].Count)
								{
									ExcelData[r][c].Background = "#FF" + red.ToString("X2") + green.ToString("X2") + blue.ToString("X2");
								}
							}
						}
						return ;
					// Same scheme for the total/lost tab. Total uses the substitute tint and lost
					// the transfer tint. An unset total or lost column is 0 and never equals a
					// data column index, so it tints nothing.
					case 2:
						// Total/Lost
						for (int r = 1; r < rows; r++)
						{
							for (int c = 1; c < cols; c++)
							{
								int red = 255;
								int green = 255;
								int blue = 255;
								if (c == productColumn)
								{
									green = (green / 3) * 2;
									blue = (blue / 3) * 2;
								}
								if (c == productDescriptionColumn)
								{
									green = green / 2;
									blue = blue / 2;
								}
								if (c == totalColumn)
								{
									red = (red / 3) * 2;
									blue = (blue / 3) * 2;
								}
								if (c == lostColumn)
								{
									red = (red / 3) * 2;
									green = (green / 3) * 2;
								}
								if (c < ExcelData[r].Count)
								{
									ExcelData[r][c].Background = "#FF" + red.ToString("X2") + green.ToString("X2") + blue.ToString("X2");
								}
							}
						}
						return ;
				}

				// Any other tab resets every data cell to white.
				for (int r = 1; r < rows; r++)
				{
					for (int c = 1; c < cols; c++)
					{
						ExcelData[r][c].Background = "White";
					}
				}
			}
		}

		/// <summary>
		/// The entry is added to the cache before reading, so the sheet is filled in place and is
		/// not re-read after an error. The progress callback uses Dispatcher.Invoke at Background
		/// priority to update the bar. The inner catch shows the read error; the outer catch hands
		/// other errors to the app's error handler. The bar is reset once reading ends.
		/// </summary>
		private void ReadSheet(string sheetName)
		{
			try
			{
                if (importedSheets == null)
                {
                    importedSheets = new List<Tuple<string, List<List<string>>>>();
                }
                var crntImport = new Tuple<string, List<List<string>>>(sheetName, new List<List<string>>());
                importedSheets.Add(crntImport);
				try
				{
					SubstituteImport.ReadSheet(spreadsheet, SelectedSheet, crntImport.Item2,(done) =>
					{
						Application.Current.Dispatcher.Invoke(new Action(() =>
						{
							ProgressBar_Prog.Value = done;
						}), DispatcherPriority.Background);
					});
				}
				catch (Exception e)
				{
					MessageBox.Show(e.Message);
				}
			}
			catch (Exception e)
			{
				MainWindow.SharedApp.ProcessError(e);
            }
			ProgressBar_Prog.Value = 0;
		}

		/// <summary>
		/// Returns the cached rows of the selected sheet, or a new empty list when it has not been
		/// read, so callers never get null.
		/// </summary>
		private List<List<string>> SheetRows()
		{
			var tpl = importedSheets?.FirstOrDefault(tpl => tpl.Item1 == selectedSheet);
			if (tpl != null)
			{
				return tpl.Item2;
			}
			return new List<List<string>>();
		}

		/// <summary>
		/// Opens the workbook read-only and lists every sheet name, hidden sheets included. Setting
		/// SelectedSheet to the first name starts the first read and preview.
		/// </summary>
		private void Window_ContentRendered(object sender, EventArgs e)
		{
			try
			{
				if (!string.IsNullOrEmpty(fileName))
				{
					spreadsheet = SpreadsheetDocument.Open(fileName, false);
					stringTable = spreadsheet.WorkbookPart.GetPartsOfType<SharedStringTablePart>().ToList().FirstOrDefault();
					ExcelFunctions.SheetNamesWithHidden(spreadsheet).ToList().ForEach(fn => SheetNames.Add(fn.name));
					if (SheetNames.Count > 0)
					{
						SelectedSheet = SheetNames[0];
					}
				}
			}
			catch (Exception exc)
			{
				MainWindow.SharedApp.ProcessError(exc);
			}
		}

		/// <summary>
		/// Pushes the typed text into the bound column property before recolouring, so ColourSheet
		/// sees the new column. Binding failures are ignored; recolouring errors are reported.
		/// </summary>
		private void TextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is TextBox tb)
				{
					var b = tb.GetBindingExpression(TextBox.TextProperty);
					if (b != null)
					{
						b.UpdateSource();
					}
				}
			}
			catch { }
			try
			{
				ColourSheet();
			}
			catch (Exception exc)
			{
				MainWindow.SharedApp.ProcessError(exc);
			}
		}

		/// <summary>
		/// Moves to the match tab only when product, substitute and transfer use three different
		/// columns. Product A with substitute A stays on this tab without a message.
		/// </summary>
		private void JellyButton_TransferableDemand_Next_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (ProductColumn != SubstituteColumn && ProductColumn != TransferColumn && SubstituteColumn != TransferColumn)
				{
					TabControl_Main.SelectedIndex = 1;
				}
			}
			catch (Exception exc)
			{
				MainWindow.SharedApp.ProcessError(exc);
			}
		}
		/// <summary>
		/// Tabs 0 and 2 only recolour the preview. Tab 1 parses transfer rows and lists each
		/// external product from them for matching. Tab 3 parses total/lost rows and lists one
		/// entry per row. Both clear the earlier matches, and both add rows only when the document
		/// has products.
		/// </summary>
		private void TabControl_Main_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				switch (TabControl_Main.SelectedIndex)
				{
					case 0:
					case 2:
						ColourSheet();
						return;
					case 1:
						// Normalises the defaulted column numbers into the fields before they are
						// passed to the reader.
						productColumn = ProductColumn;
						substituteColumn = SubstituteColumn;
						transferColumn = TransferColumn;
						productDescriptionColumn = ProductDescriptionColumn;
						substituteDescriptionColumn = SubstituteDescriptionColumn;
						SubstituteMatches.Clear();
						demandData = SubstituteImport.ReadTransferRows(SheetRows(), productColumn, productDescriptionColumn, substituteColumn, substituteDescriptionColumn, transferColumn, SeparateDescriptions);
						if (Document.Products.Count > 0 && demandData.Count > 0)
						{
							SubstituteImport.ExternalProducts(demandData).ForEach(tpl =>
							{
								SubstituteMatches.Add(new SubstituteMatchObj() { ExcelID = tpl.ID, ExcelDescription = tpl.Description, ExcelDescriptionWidth = ExcelDescriptionWidth });
							});
							MatchUp();
						}
						return;
					case 3:
						SubstituteMatches.Clear();
						totalLostData = new List<SubstituteImport.TotalLostRow>();
						if (Document.Products.Count > 0)
						{
							// Uses the fields directly. ColourSheet, which runs on sheet load and
							// on tabs 0 and 2, has already copied the defaulted values into them.
							totalLostData = SubstituteImport.ReadTotalLostRows(SheetRows(), productColumn, productDescriptionColumn, totalColumn, lostColumn, SeparateDescriptions);
							if (totalLostData.Count > 0)
							{
								totalLostData.ForEach(tpl =>
								{
									SubstituteMatches.Add(new SubstituteMatchObj() { ExcelID = tpl.ProductID, ExcelDescription = tpl.Description, ExcelDescriptionWidth = ExcelDescriptionWidth });
								});
								MatchUp();
							}
						}
						return;
				}
			}
			catch (Exception exc)
			{
				MainWindow.SharedApp.ProcessError(exc);
			}
		}
		/// <summary>
		/// Matches all listed codes against the document's products in one call, keyed by sheet
		/// code. A match made by ID always replaces the current product; a match of any other kind
		/// only fills rows that are still empty.
		/// </summary>
		private void MatchUp()
		{
			var pms = ProductMatching.MatchCodes(SubstituteMatches.Select(sm => sm.ExcelID), Document.Products);
			foreach (var sm in SubstituteMatches)
			{
				if (sm.ExcelID != null && pms.TryGetValue(sm.ExcelID, out ProductMatching.ProductMatch? pm))
				{
					if (pm.By == "ID" || sm.Product == null)
					{
						sm.Product = pm.Product;
					}
				}
			}
		}
		private void Button_ClearMatch_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is Button button)
				{
					if (button.DataContext is SubstituteMatchObj sm && sm.Product != null)
					{
						sm.Product = null;
					}
				}
			}
			catch (Exception exc)
			{
				MainWindow.SharedApp.ProcessError(exc);
			}
		}
		/// <summary>
		/// The button Tag picks the action. "Overwrite" and "Update" import substitute data. Their
		/// "TotalLost" forms import total/lost data, passing only the first word, so "Update
		/// TotalLost" becomes "Update". Other tags do nothing.
		/// </summary>
		private void JellyButton_Import_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is JellyButton jBtn)
				{
					if (jBtn.Tag is string cmd)
					{
						switch (cmd)
						{
							case "Overwrite":
							case "Update":
								ImportTransferableDemand(cmd);
								break;
							case "Overwrite TotalLost":
							case "Update TotalLost":
								ImportTotalLost(cmd.Split(" ")[0]);
								break;
						}
					}
				}
			}
			catch (Exception exc)
			{
				MainWindow.SharedApp.ProcessError(exc);
			}
		}
		/// <summary>
		/// Targets the substitute at ComboBox_Target2's index and tells the import which of the
		/// total and lost columns are set. A non-null result is handed to Document.AddAndDo, and
		/// the count of updated products is reported.
		/// </summary>
		private void ImportTotalLost(string cmd)
		{
			int tli = ComboBox_Target2.SelectedIndex;
			var drct = SubstituteImport.TotalLostImport(Document, tli, cmd, SubstituteMatches.Select(sm => (sm.ExcelID, sm.Product)).ToList(), totalLostData, totalColumn > 0, lostColumn > 0, out int updates);
			if (drct != null)
			{
				Document.AddAndDo(drct);
				MessageBox.Show($"{SpannerLanguage.Total}/{SpannerLanguage.Lost} {SpannerLanguage.Data} {SpannerLanguage.Imported} {SpannerLanguage.into} {updates} {(updates == 1 ? SpannerLanguage.Product : SpannerLanguage.Products)}");
			}
		}
		/// <summary>
		/// Targets the substitute named by ComboBox_Target's text. On success it preselects the
		/// same substitute in ComboBox_Target2 when that list is long enough, so the total/lost
		/// step defaults to the substitute just filled.
		/// </summary>
		private void ImportTransferableDemand(string cmd)
		{
			string crntTarget = ComboBox_Target.Text;
			var drct = SubstituteImport.TransferImport(Document, crntTarget, cmd, SubstituteMatches.Select(sm => (sm.ExcelID, sm.Product)).ToList(), demandData, out int updates);
			if (drct != null)
			{
				Document.AddAndDo(drct);
				MessageBox.Show($"{SpannerLanguage.Substitute} {SpannerLanguage.Data} {SpannerLanguage.Imported} {SpannerLanguage.into} {updates} {(updates == 1 ? SpannerLanguage.Product : SpannerLanguage.Products)}\r\n{SpannerLanguage.Please} {SpannerLanguage.Add}  {SpannerLanguage.Total}  {SpannerLanguage.Demand}   {SpannerLanguage.@and}/{SpannerLanguage.@or}  {SpannerLanguage.Lost}  {SpannerLanguage.Demand}");
				if (Document.Substitutes.Contains(crntTarget))
				{
					int index = Document.Substitutes.IndexOf(crntTarget);
					if (ComboBox_Target2.Items.Count > index)
					{
						ComboBox_Target2.SelectedIndex = index;
					}
				}
			}
		}
		/// <summary>
		/// Offers a match file only for rows that are unmatched and have a non-blank code. The
		/// dialog returns code pairs, and only those rows get products from them.
		/// </summary>
		private void Button_MatchFile_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var unmatchedSubs = SubstituteMatches.Where(sm => sm.Product == null && !string.IsNullOrWhiteSpace(sm.ExcelID)).ToList();
				if (unmatchedSubs.Count == 0)
				{
					return;
				}
				var opnFleDlg = new OpenFileDialog
				{
					Title = $"{SpannerLanguage.Open} {SpannerLanguage.Match} {SpannerLanguage.File}",
					AddExtension = true,
					Filter = $"Excel {SpannerLanguage.Data} {SpannerLanguage.Files}| *.xlsx;*.xlsm",
					DefaultExt = "xlsx"
				};
				if (opnFleDlg.ShowDialog() == true)
				{
					var pmDlg = new ProductMatchFile(opnFleDlg.FileName, unmatchedSubs.Select(sm=>sm.ExcelID).ToList(), Document) { Owner = this };
					if (pmDlg.ShowDialog() == true && pmDlg.CodePairs != null)
					{
						var pms = ProductMatching.MatchThroughCodePairs(unmatchedSubs.Select(sm => sm.ExcelID), Document.Products, pmDlg.CodePairs);
						foreach (var sm in unmatchedSubs)
						{
							if (pms.TryGetValue(sm.ExcelID, out ProductMatching.ProductMatch? pm))
							{
								sm.Product = pm.Product;
							}
						}
					}
				}
			}
			catch (Exception exc)
			{
				MainWindow.SharedApp.ProcessError(exc);
			}
		}

		/// <summary>
		/// Matches unmatched rows from pasted spreadsheet columns. Lines split on CRLF and cells on
		/// tabs, and rows are padded and turned into columns. At least two columns are needed. The
		/// sheet-code column is the first one with the most cells equal, ignoring case, to an
		/// unmatched code; empty and #N/A cells are skipped. Each other column is scored as a
		/// product column, and rows are paired by position.
		/// </summary>
		private void Button_PasteTransferableDemandMatches_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (Clipboard.ContainsText() && SubstituteMatches != null)
				{
					var clipdata = Clipboard.GetText().Split("\r\n").Select(ss => ss.Split("\t").ToList()).ToList();
					if (clipdata.Count > 0)
					{
						int maxCols = clipdata.Max(lst => lst.Count);
						if (maxCols > 1)
						{
							clipdata.ForEach(lst => lst.AddRange(Enumerable.Repeat(string.Empty, maxCols - lst.Count)));
							var cols = Enumerable.Range(0, maxCols).Select(i => clipdata.Select(lst => lst[i]).ToList()).ToList();
							var colMatches = cols.Select(cl => cl.Where(s => !string.IsNullOrEmpty(s) && !string.Equals(s, "#n/a", StringComparison.OrdinalIgnoreCase)).GroupJoin(SubstituteMatches.Where(sm => sm.Product == null), s => s, sm => sm.ExcelID, (s, sm) => Math.Min(1, sm.Count()), StringComparer.OrdinalIgnoreCase).Sum()).ToList();
							if (colMatches.Any(c => c > 0))
							{
								int colMax = colMatches.IndexOf(colMatches.Max());
								var productMatches = new List<int>();
								var productMatchBys = new List<string>();
								for (int i = 0; i < cols.Count; i++)
								{
									if (i == colMax)
									{
										productMatches.Add(0);
										productMatchBys.Add(string.Empty);
									}
									else
									{
										// pmID counts products whose ID appears in the column,
										// counting each product once.
										int pmID = Document.Products.GroupJoin(cols[i].Where(s => !string.IsNullOrEmpty(s) && !string.Equals(s, "#n/a", StringComparison.OrdinalIgnoreCase)), pr => pr.ID, s => s, (pr, s) => Math.Min(1, s.Count()), StringComparer.OrdinalIgnoreCase).Sum();
										// pmUPC counts distinct UPC13 values found in the column
										// after cells shorter than 13 are padded with leading
										// zeros. Example: "12345678" takes "0000000000000"[8..],
										// five zeros, and becomes "0000012345678".
										int pmUPC = Document.Products.Where(pr => !string.IsNullOrEmpty(pr.UPC)).GroupBy(pr => pr.UPC13).Select(g => g.Key).GroupJoin(cols[i].Where(u => !string.IsNullOrEmpty(u) && !string.Equals(u, "#n/a", StringComparison.OrdinalIgnoreCase)), u => u, s => s.Length < 13 ? $"0000000000000"[s.Length..] + s : s, (u, s) => Math.Min(1, s.Count()), StringComparer.OrdinalIgnoreCase).Sum();
										// pmMatches counts match strings owned by exactly one
										// product that appear in the column; strings shared by
										// several products are ignored as ambiguous.
										int pmMatches = Document.Products.Where(pr => pr.Matches.Count > 0).SelectMany(pr => pr.Matches.Select(s => new { product = pr, match = s })).GroupBy(fn => fn.match).Where(g => g.Count() == 1)
											.Select(g => g.First()).GroupJoin(cols[i].Where(s => !string.IsNullOrEmpty(s) && !string.Equals(s, "#n/a", StringComparison.OrdinalIgnoreCase)), fn => fn.match, s => s, (fn, s) => Math.Min(1, s.Count()), StringComparer.OrdinalIgnoreCase).Sum();
										int pmMatch = Math.Max(pmMatches, Math.Max(pmID, pmUPC));
										// Ties go to ID, then UPC, then MATCHES. Example: scores
										// 4, 4 and 2 choose ID.
										string by = (pmID >= pmUPC && pmID >= pmMatches ? "ID" : (pmUPC >= pmMatches ? "UPC" : "MATCHES"));
										productMatches.Add(pmMatch);
										productMatchBys.Add(by);
									}
								}
								if (productMatches.Any(pm => pm > 0))
								{
									// The product column is the first one with the top score. The
									// sheet-code column was scored 0, so it is never chosen when
									// another column scores above 0.
									int pmIndex = productMatches.IndexOf(productMatches.First(i => i == productMatches.Max(pm => pm)));
									// Empty and #N/A cells in both chosen columns become a random
									// 14-character string that is not any current code, so blank
									// cells do not join to rows with empty codes.
									string xlBlanker = ToolkitFunctions.RandAlphNumString(14);
									while (SubstituteMatches.Any(sm => sm.ExcelID == xlBlanker))
									{
										xlBlanker = ToolkitFunctions.RandAlphNumString(14);
									}
									string prodBlanker = ToolkitFunctions.RandAlphNumString(14);
									while (Document.Products.Any(pr => pr.ID == prodBlanker || pr.UPC13 == prodBlanker))
									{
										prodBlanker = ToolkitFunctions.RandAlphNumString(14);
									}
									var preColData = cols[colMax].Select(s => string.IsNullOrEmpty(s) || string.Equals(s,"#n/a", StringComparison.OrdinalIgnoreCase) ? xlBlanker : s).ToList();
									var postColData = cols[pmIndex].Select(s => string.IsNullOrEmpty(s) || string.Equals(s,"#n/a", StringComparison.OrdinalIgnoreCase) ? xlBlanker : s).ToList();
									if (preColData.Count > 0 && postColData.Count > 0)
									{
										// Trims the longer list so index i refers to the same
										// pasted row in both.
										while (preColData.Count > postColData.Count)
										{
											preColData.RemoveAt(preColData.Count - 1);
										}
										while (postColData.Count > preColData.Count)
										{
											postColData.RemoveAt(postColData.Count - 1);
										}
										// For each pasted row, the first unmatched match row with
										// that code, ignoring case, or null.
										var preSMs = preColData.GroupJoin(SubstituteMatches.Where(sm => sm.Product == null), s => s, sm => sm.ExcelID, (s, sm) => sm.FirstOrDefault(), StringComparer.OrdinalIgnoreCase).ToList();
										List<ProductObj?> postProducts;
										if (productMatchBys[pmIndex] == "ID")
										{
											// For each pasted row, the first product by ID, by
											// padded UPC13, or by unique match string, following
											// the method chosen by the score, or null.
											postProducts = postColData.GroupJoin(Document.Products, s => s, pr => pr.ID, (s, pr) => pr.FirstOrDefault(), StringComparer.OrdinalIgnoreCase).ToList();
										}
										else if (productMatchBys[pmIndex] == "UPC")
										{
											postProducts = postColData.GroupJoin(Document.Products.Where(pr => !string.IsNullOrEmpty(pr.UPC)).GroupBy(pr => pr.UPC13).Select(g => g.First()), s => s.Length < 13 ? $"0000000000000"[s.Length..] + s : s, pr => pr.UPC13, (s, pr) => pr.FirstOrDefault(), StringComparer.OrdinalIgnoreCase).ToList();
										}
										else
										{
											postProducts = postColData.GroupJoin(Document.Products.Where(pr => pr.Matches.Count > 0).SelectMany(pr => pr.Matches.Select(s => new { product = pr, match = s }))
												.GroupBy(fn => fn.match).Where(g => g.Count() == 1).Select(g => g.First()), s => s, fn => fn.match, (s, fn) => fn.Count() == 0 ? null : fn.First().product, StringComparer.OrdinalIgnoreCase).ToList();
										}
										var tplList = new List<Tuple<SubstituteMatchObj, ProductObj>>();
										for (int i = 0; i < Math.Min(preSMs.Count, postProducts.Count); i++)
										{
											if (preSMs[i] != null && postProducts[i] != null)
											{
												tplList.Add(new Tuple<SubstituteMatchObj, ProductObj>(preSMs[i],postProducts[i]));
											}
										}
										// A pair of sheet code and product ID that occurs on more
										// than one pasted row is dropped entirely, and only pairs
										// seen once are applied.
										tplList = tplList.GroupBy(tpl => tpl.Item1.ExcelID + "|" + tpl.Item2.ID).Where(g => g.Count() == 1).Select(g => g.First()).ToList();
										tplList.ForEach(tpl =>
										{
											tpl.Item1.Product = tpl.Item2;
										});
									}
								}
							}
						}
					}
				}
			}
			catch (Exception exc)
			{
				MainWindow.SharedApp.ProcessError(exc);
			}
		}

		private void CollectionViewSource_Products_Filter(object sender, FilterEventArgs e)
		{
			// productFilterTerms null means no filter. Otherwise every term must occur in Name, or every term in
			// ID, or every term in UPC. Terms are never mixed across fields.
			e.Accepted = productFilterTerms == null || productFilterTerms.All(s => ((ProductObj)e.Item).Name.Contains(s, StringComparison.OrdinalIgnoreCase)) || productFilterTerms.All(s => ((ProductObj)e.Item).ID.Contains(s, StringComparison.OrdinalIgnoreCase)) || productFilterTerms.All(s => ((ProductObj)e.Item).UPC.Contains(s, StringComparison.OrdinalIgnoreCase));
		}
		/// <summary>
		/// Opens the product popup for this row once the text, spaces removed, is long enough for
		/// the document's size. That is 3 characters, 2 below 1000 products, or 1 below 200.
		/// Example: "ab" opens it with 500 products but not with 1500. While the popup is open
		/// every change refilters it, and Tag records the row only when it opens.
		/// </summary>
		private void TextBox_TDProduct_TextChanged(object sender, TextChangedEventArgs e)
		{
			try
			{
				if (sender is TextBox textBox && textBox.Parent is Grid grid)
				{
					if (textBox.DataContext is SubstituteMatchObj sm)
					{
						if (Popup_TSProducts.IsOpen || textBox.Text.Replace(" ", string.Empty).Length > 2 || (textBox.Text.Replace(" ", string.Empty).Length > 1 && Document.Products.Count < 1000) || (textBox.Text.Replace(" ", string.Empty).Length > 0 && Document.Products.Count < 200))
						{
							productFilterTerms = textBox.Text.Split(" ").Where(s => !string.IsNullOrEmpty(s)).ToArray();
							RefreshTSProducts();
							if (!Popup_TSProducts.IsOpen)
							{
								Popup_TSProducts.PlacementTarget = grid;
								Popup_TSProducts.IsOpen = true;
								Popup_TSProducts.Tag = sm;
							}
						}
					}
				}
			}
			catch (Exception exc)
			{
				MainWindow.SharedApp.ProcessError(exc);
			}
		}
		/// <summary>
		/// Leaving the box restores the binding if it is missing; otherwise typed search text is
		/// discarded by reloading the bound value. This happens when a row with no product has
		/// text, or when the text differs from the chosen product's name.
		/// </summary>
		private void TextBox_TDProduct_LostFocus(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is TextBox textBox)
				{
					if (textBox.DataContext is SubstituteMatchObj sm)
					{
						var bndngXpssn = textBox.GetBindingExpression(TextBox.TextProperty);
						if (bndngXpssn == null)
						{
							var yBndng = new Binding("Name") { Source = sm };
							textBox.SetBinding(TextBox.TextProperty, yBndng);
						}
						else if (sm.Product == null)
						{
							if (!string.IsNullOrEmpty(textBox.Text))
							{
								bndngXpssn.UpdateTarget();
							}
						}
						else if (textBox.Text != sm.Product.Name)
						{
							bndngXpssn.UpdateTarget();
						}
					}
				}
			}
			catch (Exception exc)
			{
				MainWindow.SharedApp.ProcessError(exc);
			}
		}

		/// <summary>
		/// Refreshing the view reruns CollectionViewSource_Products_Filter over every product with
		/// the current productFilterTerms.
		/// </summary>
		private void RefreshTSProducts()
		{
			try
			{
				if (Resources["CollectionViewSource_Products"] is object oCVS)
				{
					var cvs = oCVS as CollectionViewSource;
					if (cvs != null && cvs.View != null)
					{
						cvs.View.Refresh();
					}
				}
			}
			catch (Exception exc)
			{
				MainWindow.SharedApp.ProcessError(exc);
			}
		}
		/// <summary>
		/// Filters by the row's text unless it is just the current product's name. In that case it
		/// shows all products, so the user can pick another. The popup opens under the row's grid
		/// and remembers the row in Tag.
		/// </summary>
		private void Button_OpenTSProducts_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is Button btn)
				{
					if (btn.Parent is Grid grid)
					{
						if (btn.DataContext is SubstituteMatchObj sm)
						{
							var textbox = grid.Children.OfType<TextBox>().FirstOrDefault();
							if (textbox != null)
							{
								if (sm.Product == null || textbox.Text != sm.Product.Name)
								{
									productFilterTerms = textbox.Text.Split(" ").Where(s => !string.IsNullOrEmpty(s)).ToArray();
								}
								else
								{
									productFilterTerms = null;
								}
							}
							RefreshTSProducts();
							Popup_TSProducts.PlacementTarget = grid;
							Popup_TSProducts.IsOpen = true;
							Popup_TSProducts.Tag = sm;
						}
					}
				}
			}
			catch (Exception exc)
			{
				MainWindow.SharedApp.ProcessError(exc);
			}
		}
		/// <summary>
		/// Same as the substitute-step button but opens the total/lost popup. Both popups share one
		/// filtered product view.
		/// </summary>
		private void Button_OpenTLProducts_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is Button btn)
				{
					if (btn.Parent is Grid grid)
					{
						if (btn.DataContext is SubstituteMatchObj sm)
						{
							var textbox = grid.Children.OfType<TextBox>().FirstOrDefault();
							if (textbox != null)
							{
								if (sm.Product == null || textbox.Text != sm.Product.Name)
								{
									productFilterTerms = textbox.Text.Split(" ").Where(s => !string.IsNullOrEmpty(s)).ToArray();
								}
								else
								{
									productFilterTerms = null;
								}
							}
							RefreshTSProducts();
							Popup_TLProducts.PlacementTarget = grid;
							Popup_TLProducts.IsOpen = true;
							Popup_TLProducts.Tag = sm;
						}
					}
				}
			}
			catch (Exception exc)
			{
				MainWindow.SharedApp.ProcessError(exc);
			}
		}
		/// <summary>
		/// Entering the box clears the filter and closes any open popup. If the binding is missing,
		/// it binds Text to path "Name" with the match row as source.
		/// </summary>
		private void TextBox_TSProduct_GotFocus(object sender, RoutedEventArgs e)
		{
			try
			{
				productFilterTerms = null;
				if (Popup_TSProducts.IsOpen)
				{
					Popup_TSProducts.IsOpen = false;
				}
				if (sender is TextBox textBox)
				{
					if (textBox.DataContext is SubstituteMatchObj sm)
					{
						if (textBox.GetBindingExpression(TextBox.TextProperty) == null)
						{
							var yBndng = new Binding("Name") { Source = sm };
							textBox.SetBinding(TextBox.TextProperty, yBndng);
						}
					}
				}
			}
			catch (Exception exc)
			{
				MainWindow.SharedApp.ProcessError(exc);
			}
		}

		/// <summary>
		/// When both popups are open the total/lost one takes precedence. The click assigns the
		/// product only if it is a different object, compared by reference, then closes the popup.
		/// </summary>
		private void TextBlock_TSProductMatch_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				if (sender is TextBlock textBlock)
				{
					if (textBlock.DataContext is ProductObj product)
					{
						var popup = Popup_TLProducts.IsOpen ? Popup_TLProducts : Popup_TSProducts;
						if (popup.Tag is SubstituteMatchObj sm)
						{
							if (sm.Product == null || (object)sm.Product != (object)product)
							{
								sm.Product = product;
							}
							popup.IsOpen = false;
						}
					}
				}
			}
			catch (Exception exc)
			{
				MainWindow.SharedApp.ProcessError(exc);
			}
		}

		/// <summary>
		/// Copies one line per row: the sheet code, a tab, and the matched product ID or nothing.
		/// Pasting this back into Button_PasteTransferableDemandMatches_Click gives two columns
		/// that it can match by ID.
		/// </summary>
		private void Button_CopyMatchList_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Clipboard.SetText(string.Join("\r\n", SubstituteMatches.Select(sm => sm.ExcelID + "\t" + (sm.Product == null ? String.Empty : sm.Product.ID))));
			}
			catch (Exception exc)
			{
				MainWindow.SharedApp.ProcessError(exc);
			}
		}

		/// <summary>
		/// Goes to the total/lost match tab; its selection handler then builds the list.
		/// </summary>
		private void JellyButton_NextImportTotalLost_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				TabControl_Main.SelectedIndex = 3;
			}
			catch (Exception exc)
			{
				MainWindow.SharedApp.ProcessError(exc);
			}
		}
	}
}
