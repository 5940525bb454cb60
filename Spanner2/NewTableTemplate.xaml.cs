/*
 * Two value converters read a six-digit day-month-year string: one turns it into long date text,
 * or the unlicensed text when any part is zero, and the other into a background brush that is pale
 * green for today or later and misty rose for past or zeroed dates. The window edits a table
 * definition, either one passed in or a new one with defaults and a generated unique ID, and binds
 * to itself so NewTable, TemplateTitle and ExistingTableIDs reach the XAML. Text-change handlers
 * colour the ID and name boxes, and hide the OK tick while the ID is empty or taken. Filter
 * handlers climb the visual tree from a row's control to find its list index, then edit
 * NewTable.Filters. The caller reads DialogResult: true from the tick, false from the cross or
 * Escape.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;


namespace Spanner2
{
	/// <summary>
	/// Reads the string as DDMMYY, so "150325" becomes day 15, month 3, year 2025 and is shown as
	/// that date's long form in the current culture; null, non-strings and anything but six digits
	/// give an empty string.
	/// </summary>
	public class SixNumCharsToDateDesc : System.Windows.Data.IValueConverter
	{
		object System.Windows.Data.IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{

			if (value != null)
			{
				string str = value as string;
				if (str != null && str.Length == 6)
				{
					// Only characters '0' to '9' pass, so each two-character slice below always
					// parses.
					if (str.All(c => c > '/' && c < ':'))
					{
						int day;
						int month;
						int year;
						bool isValidDay = int.TryParse(str.Substring(0, 2), out day);
						bool isValidMonth = int.TryParse(str.Substring(2, 2), out month);
						bool isValidYear = int.TryParse(str.Substring(4, 2), out year);

						if (isValidDay && isValidMonth && isValidYear)
						{
							// Any zero part, as in "000000", means unlicensed rather than a date.
							if (day == 0 || month == 0 || year == 0)
							{
								return SpannerLanguage.Unlicensed;
							}
							else
							{
								year = year + 2000; //  assume pre 2100

								// A day or month out of range, such as "320125" or "011325", makes
								// the DateTime constructor throw instead of returning text.
								DateTime dt = new DateTime(year, month, day);

								return dt.ToLongDateString();
							}
						}
						else
						{
							return string.Empty;
						}
					}
				}
			}

			return  string.Empty;
		}


		object System.Windows.Data.IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Uses the same DDMMYY parsing as SixNumCharsToDateDesc but returns a brush; non-matching
	/// input gives White.
	/// </summary>
	public class SixNumCharsToBackground: System.Windows.Data.IValueConverter
	{
		object System.Windows.Data.IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{

			if (value != null)
			{
				string str = value as string;
				if (str != null && str.Length == 6)
				{
					if (str.All(c => c > '/' && c < ':'))
					{
						int day;
						int month;
						int year;
						bool isValidDay = int.TryParse(str.Substring(0, 2), out day);
						bool isValidMonth = int.TryParse(str.Substring(2, 2), out month);
						bool isValidYear = int.TryParse(str.Substring(4, 2), out year);

						if (isValidDay && isValidMonth && isValidYear)
						{
							if (day == 0 || month == 0 || year == 0)
							{
								return System.Windows.Media.Brushes.MistyRose;
							}

							year = year + 2000; //  assume pre 2100

							DateTime dt = new DateTime(year, month, day);

							// Today's date with the time stripped is compared, so a date equal to
							// today is not earlier and stays PaleGreen; only strictly earlier
							// dates turn MistyRose.
							if (new DateTime(DateTime.Now.Year,DateTime.Now.Month,DateTime.Now.Day) > dt)
							{
								return System.Windows.Media.Brushes.MistyRose;
							}
							else
							{
								return System.Windows.Media.Brushes.PaleGreen;
							}

						}
						else
						{
							return System.Windows.Media.Brushes.White;
						}
					}
				}
			}

			return System.Windows.Media.Brushes.White;
		}


		object System.Windows.Data.IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}


	


	/// <summary>
	/// Interaction logic for NewTableTemplate.xaml
	/// </summary>
	public partial class NewTableTemplate : Window
	{
		/// <summary>
		/// In edit mode this is the caller's own object, so bound edits change it in place whatever
		/// DialogResult ends up being.
		/// </summary>
		public TableDefinitionObj NewTable { get; set; } = null!;
		public string TemplateTitle { get; set; } = null!;
		/// <summary>
		/// Holds an empty first entry, then every current table ID in ascending order.
		/// </summary>
		public ObservableCollection<string> ExistingTableIDs { get; set; } = null!;

		/// <summary>
		/// The edited table's starting ID, which the ID check exempts from the duplicate test; it
		/// stays unset for a new table, so nothing is exempted.
		/// </summary>
		private string editTableID = null!;

		public NewTableTemplate(TableDefinitionObj editTable)
		{
			InitializeComponent();

			NewTable = editTable;
			TemplateTitle = SpannerLanguage.Edit  + " " + SpannerLanguage.Table;
			ExistingTableIDs = new ObservableCollection<string>();
			ExistingTableIDs.Add(string.Empty);

			foreach (TableDefinitionObj table in MainWindow.SharedApp.Tables.OrderBy(t => t.ID))
			{
				ExistingTableIDs.Add(table.ID);
			}

			editTableID = editTable.ID;

			DataContext = this;

		}


		/// <summary>
		/// Fills a new definition with defaults: one header level, empty columns, sorts and
		/// filters, silver half-width grid lines, a row header width of 240 and the Product type.
		/// </summary>
		public NewTableTemplate()
		{
			InitializeComponent();

			TableDefinitionObj newTable = new TableDefinitionObj();

			
			newTable.ColumnHeaderLevels = 1;
			newTable.Columns = new ObservableCollection<TableColumnObj>();
			newTable.GridLinesColour = "Silver";
			newTable.GridLinesSize = 0.5;
			newTable.Name = SpannerLanguage.New + " " + SpannerLanguage.Table + " " + SpannerLanguage.Name;
			newTable.SortColumnIndices = new ObservableCollection<int>();
			newTable.Filters = new ObservableCollection<string>();
			newTable.RowHeaderWidth = 240;
			
			newTable.TableType = "Product";

			NewTable = newTable;
			TemplateTitle = SpannerLanguage.New + " " + SpannerLanguage.Table;
			ExistingTableIDs = new ObservableCollection<string>();
			ExistingTableIDs.Add(string.Empty);

			foreach (TableDefinitionObj table in MainWindow.SharedApp.Tables.OrderBy(t => t.ID))
			{   
				ExistingTableIDs.Add(table.ID);
			}

			DataContext = this;

			// The base ID is the Table text joined to the ID text; if it is taken, suffixes _1, _2
			// and so on are tried until a free one is found, so with the base and base_1 in use
			// the new table gets base_2.
			if (MainWindow.SharedApp.Tables.Any(tbl => tbl.ID == SpannerLanguage.Table + SpannerLanguage.ID))
			{
				int index = 1;

				while (MainWindow.SharedApp.Tables.Any(tbl => tbl.ID == SpannerLanguage.Table + SpannerLanguage.ID + "_" + index.ToString()))
				{
					index++;
				}

				NewTable.ID = SpannerLanguage.Table + SpannerLanguage.ID + "_" + index.ToString();
			}
			else
			{
				NewTable.ID = SpannerLanguage.Table + SpannerLanguage.ID;
			
			}

		}

		

		private void RedCross_Click(object sender, RoutedEventArgs e)
		{
			try
			{ 
				// Setting DialogResult throws if the window was not opened with ShowDialog, and
				// the catch hands that to ProcessError.
				DialogResult = false;

				Close();


			}
			catch (Exception ero) { MainWindow.SharedApp.ProcessError(ero); }
		}

		private void GreenTick_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				

				DialogResult = true;

				Close();


			}
			catch (Exception ero) { MainWindow.SharedApp.ProcessError(ero); }
		}

		private void TextBox_TableID_TextChanged(object sender, TextChangedEventArgs e)
		{
			try
			{
				// && binds tighter than ||, so the ID is rejected when empty, or when another
				// table has it and it is not the edited table's own starting ID; renaming an
				// edited table back to its own ID stays valid.
				if (TextBox_TableID.Text.Length == 0 ||  MainWindow.SharedApp.Tables.Any(tbl => tbl.ID == TextBox_TableID.Text) && (string.IsNullOrEmpty(editTableID) || TextBox_TableID.Text != editTableID))
				{
					TextBox_TableID.Background = new SolidColorBrush(new Color() { A = 255, R = 255, G = 64, B = 64 });
					GreenTick_OK.Visibility = Visibility.Collapsed;
				}
				else
				{
					TextBox_TableID.Background = Brushes.White;
					GreenTick_OK.Visibility = Visibility.Visible;
				}


			}
			catch (Exception ero) { MainWindow.SharedApp.ProcessError(ero); }
		}

		private void TextBox_TableName_TextChanged(object sender, TextChangedEventArgs e)
		{
			try
			{
				// A blank or duplicate name only turns orange and does not hide the OK tick,
				// unlike the ID check.
				if (TextBox_TableName.Text.Length == 0 || MainWindow.SharedApp.Tables.Any(tbl => tbl.Name == TextBox_TableName.Text))
				{
					TextBox_TableName.Background = new SolidColorBrush( new Color() {A = 255, R = 255, G = 192, B = 64 });
				}
				else
				{
					TextBox_TableName.Background = Brushes.White;
				}

			}
			catch (Exception ero) { MainWindow.SharedApp.ProcessError(ero); }
		}

		private void Button_NewFilter_Click(object sender, RoutedEventArgs e)
		{
			try
			{
			
					// A new filter row starts as an empty string until a value is chosen in its
					// combo box.
					NewTable.Filters.Add(string.Empty);
		

			}
			catch (Exception ero) { MainWindow.SharedApp.ProcessError(ero); }
		}

		private void ComboBox_Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				ComboBox? comboBox = sender as ComboBox;

				// Needing exactly one removed item skips a combo box's first selection, when
				// nothing was selected before.
				if (comboBox != null && e.AddedItems.Count ==1 && e.RemovedItems.Count ==1)
				{ 
					Grid? grid = comboBox.Parent as Grid;
			
					if (grid != null )
					{
						

						ListBoxItem? addedItem = e.AddedItems[0] as ListBoxItem;

						if (addedItem != null)
						{
							// The stored filter value is the chosen item's Tag, not its displayed
							// content.
							string? newString = addedItem.Tag as string;

							if (newString != null)
							{
								// Climbs Grid, ContentPresenter, Border, ListBoxItem; this depends
								// on the item template's exact nesting, and if any cast fails the
								// handler does nothing.
								DependencyObject? parent = System.Windows.Media.VisualTreeHelper.GetParent(grid);

								if (parent != null)
								{
									ContentPresenter? contentPresenter = parent as ContentPresenter;

									if (contentPresenter != null )
									{
										Border? border = contentPresenter.Parent as Border;

										if (border != null)
										{
											DependencyObject? oldParent = System.Windows.Media.VisualTreeHelper.GetParent(border);

											if (oldParent != null)
											{
												ListBoxItem? listBoxItem = oldParent as ListBoxItem;


												if (listBoxItem != null)
												{
													int index = ListBox_Filters.ItemContainerGenerator.IndexFromContainer(listBoxItem);

													// The index is then used as a position in Filters,
													// which assumes the list box items follow Filters
													// one-to-one.
													if (index > -1 && index < ListBox_Filters.Items.Count)
													{
														NewTable.Filters[index] = newString;
													}
												}
											}

										}

									}
								}
							}
						}
					


					}
				}


			}
			catch (Exception ero) { MainWindow.SharedApp.ProcessError(ero); }
		}

		/// <summary>
		/// Finds the row's index by the same tree climb as ComboBox_Filter_SelectionChanged and
		/// removes that entry from Filters.
		/// </summary>
		private void Button_DeleteFilter_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Button? button = sender as Button;

				if (button != null)
				{ 
					Grid? grid = button.Parent as Grid;

					if (grid != null)
					{ 
						DependencyObject? parent = System.Windows.Media.VisualTreeHelper.GetParent(grid);

						if (parent != null)
						{ 
							ContentPresenter? contentPresenter = parent as ContentPresenter;

							if (contentPresenter != null)
							{ 

								Border? border = contentPresenter.Parent as Border;

								if (border != null)
								{
									DependencyObject? oldParent = System.Windows.Media.VisualTreeHelper.GetParent(border);

									if (oldParent != null)
									{
										ListBoxItem? listBoxItem = oldParent as ListBoxItem;


										if (listBoxItem != null)
										{
											int index = ListBox_Filters.ItemContainerGenerator.IndexFromContainer(listBoxItem);

											if (index > -1 && index < ListBox_Filters.Items.Count)
											{
												NewTable.Filters.RemoveAt(index);
											}
										}
									}
								}
							}

						}
					}
				}
					

			}		
			catch (Exception ero) { MainWindow.SharedApp.ProcessError(ero); }
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			//  allows cancel using keyboard 
			try
			{
				if (e.Key == Key.Escape)
				{
					// Matches the red cross: a false result tells the caller the dialog was
					// cancelled.
					DialogResult = false;
					Close();
				}
			}
			catch (Exception ero) { MainWindow.SharedApp.ProcessError(ero); }
		}
	}
}
