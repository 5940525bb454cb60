/*
 * Click, focus and selection handlers that let the settings window edit default movements,
 * calculated measures and table definitions, along with their number formats, filters, sort order,
 * columns and column headers. Most buttons identify their row through their DataContext and the
 * action through a Tag string. The handler then adds, inserts after, moves or deletes items in the
 * bound ObservableCollection, so the lists on screen update themselves. The sort, filter and
 * column popups are opened after EditTable is set, and the popup handlers then edit editTable. The
 * calculated-measure format popup works on whatever collection was last placed in its ItemsSource.
 * Every handler catches exceptions and passes them to MainWindow.SharedApp.ProcessError instead of
 * letting them escape to WPF.
 */
using SharpGLTF.Scenes;
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.OleDb;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices.JavaScript;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;


namespace Spanner2 { 
public partial class SettingsEditor : Window {

#region Page Parts
/// <summary>
/// Opens the number format popup for the measure on the clicked row. Before the popup is shown, the
/// measure is given at least one format.
/// </summary>
private void Button_EditNumberFormat_Click( object sender, RoutedEventArgs e ) {
    try {
        if ( sender is Button ) {
            Button clickedButton = sender as Button;
            if ( clickedButton.DataContext is MeasureObj ) {
                MeasureObj dcMeasure = clickedButton.DataContext as MeasureObj;
                // A measure with no format list gets a list holding one default entry (format N0,
                // scale 1), so the popup never binds to null.
                if ( dcMeasure.NumberFormats == null ) {
                    dcMeasure.NumberFormats = new ObservableCollection<NumberFormatObj>();
                    dcMeasure.NumberFormats.Add( new NumberFormatObj() { Description = SpannerLanguage.Default, Format = "N0", Scale = 1 } );
                }
                // Stores the measure being edited for the popup's bindings before it opens.
                // Setting PlacementTarget anchors the popup next to the button that was clicked.
                NumberFormatMeasure = dcMeasure;

                Popup_NumberFormat.PlacementTarget = clickedButton;
                Popup_NumberFormat.IsOpen = true;
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Adds a blank movement row, a list of four strings. It is placed just after the clicked row, or
/// at the end when the button does not sit on a movement row.
/// </summary>
private void Button_AddMovement_Click( object sender, RoutedEventArgs e ) {
    try {
        if ( sender is Button ) {
            Button clickedButton = sender as Button;

            // The first field is a placeholder built from the upper-cased measure and code words,
            // the same value TextBox_Movement_LostFocus puts back into an emptied box. The other
            // three fields are fixed defaults.
            ObservableCollection<string> blankMovement = new ObservableCollection<string>() { SpannerLanguage.Measure.ToUpper() + SpannerLanguage.Code.ToUpper(), "Outlet", "2", "TY" };
            if ( clickedButton.DataContext is ObservableCollection<string> ) {
                ObservableCollection<string> dcMovement = clickedButton.DataContext as ObservableCollection<string>;
                int index = DefaultMovements.IndexOf( dcMovement );
                // A row DataContext that is no longer in DefaultMovements adds nothing, rather
                // than falling back to appending.
                if ( index > -1 ) {
                    DefaultMovements.Insert( index + 1, blankMovement );
                }
            } else {
                // Reached when the DataContext is not a movement row, for example on a button
                // outside the list. The new row goes at the end.
                DefaultMovements.Add( blankMovement );
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Removes the clicked movement row. A row already gone from DefaultMovements is ignored.
/// </summary>
private void Button_DeleteMovement_Click( object sender, RoutedEventArgs e ) {
    try {
        if ( sender is Button ) {
            Button clickedButton = sender as Button;
            if ( clickedButton.DataContext is ObservableCollection<string> ) {
                ObservableCollection<string> dcMovement = clickedButton.DataContext as ObservableCollection<string>;
                if ( DefaultMovements.IndexOf( dcMovement ) > -1 ) {
                    DefaultMovements.Remove( dcMovement );
                }
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Moves a movement row one place up or down, taking the direction from the button's Tag. Any Tag
/// other than Up or Down does nothing.
/// </summary>
private void Button_MoveMovement_Click( object sender, RoutedEventArgs e ) {
    try {
        if ( sender is Button ) {
            Button clickedButton = sender as Button;
            if ( clickedButton.DataContext is ObservableCollection<string> && clickedButton.Tag is string ) {
                ObservableCollection<string> dcMovement = clickedButton.DataContext as ObservableCollection<string>;
                int index = DefaultMovements.IndexOf( dcMovement );
                if ( index > -1 ) {
                    string direction = ( string ) clickedButton.Tag;
                    switch (direction) {
                        case "Up":
                            if ( index > 0 ) {
                                // Removing before inserting lets the same index arithmetic work in
                                // both directions. For [A,B,C], moving B up removes it to give
                                // [A,C], and inserting at 0 gives [B,A,C].
                                DefaultMovements.Remove( dcMovement );
                                DefaultMovements.Insert( index - 1, dcMovement );
                            }
                            break;
                        case "Down":
                            // The last row cannot move down. For [A,B,C], moving B down (index 1)
                            // removes it to give [A,C], and inserting at 2 gives [A,C,B].
                            if ( index < DefaultMovements.Count - 1 ) {
                                DefaultMovements.Remove( dcMovement );
                                DefaultMovements.Insert( index + 1, dcMovement );
                            }
                            break;
                    }
                }
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Normalises a movement text box when it loses focus. An empty box gets the upper-cased
/// placeholder code back, and any other text is upper-cased.
/// </summary>
private void TextBox_Movement_LostFocus( object sender, RoutedEventArgs e ) {
    try {
        if ( sender is TextBox ) {
            TextBox source = sender as TextBox;
            if ( source.Text.Length == 0 ) {
                source.Text = SpannerLanguage.Measure.ToUpper() + SpannerLanguage.Code.ToUpper();
            } else {
                source.Text = source.Text.ToUpper();
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Handles New, Append, Up, Down and Delete for calculated measures. The row index is -1 when the
/// button is not on a calculated-measure row.
/// </summary>
private void Button_CalcultedFieldMove_Click( object sender, RoutedEventArgs e ) {
    try {
        if ( sender is Button ) {
            Button clickedButton = sender as Button;
            if ( clickedButton.Tag is string ) {
                string buttonTag = ( string ) clickedButton.Tag;
                int index = -1;

                if ( clickedButton.DataContext is CalculatedMeasureObj ) {
                    index = CalculatedMeasures.IndexOf( ( CalculatedMeasureObj ) clickedButton.DataContext );
                }

                switch (buttonTag) {
                    case "New":
                    case "Append":
                            string newCode;
                            // Builds a unique default code. If "c" plus the code word is already
                            // taken (ignoring case under the current culture), the lowest suffix
                            // from 1 upward not yet in use is added. For example, if the plain
                            // code and suffix 1 both exist, suffix 2 is chosen. The stored code
                            // uses the upper-cased code word.
                            if ( CalculatedMeasures.Any( cm => string.Equals( cm.Code, "c" + SpannerLanguage.Code, StringComparison.CurrentCultureIgnoreCase ) ) ) {
                                int suffix = 1;
                                while ( CalculatedMeasures.Any( cm => string.Equals( cm.Code, "c" + SpannerLanguage.Code + suffix.ToString(), StringComparison.CurrentCultureIgnoreCase ) ) ) {
                                    suffix++;
                                }
                                newCode = "c" + SpannerLanguage.Code.ToUpper() + suffix.ToString();
                            } else {
                                newCode = "c" + SpannerLanguage.Code.ToUpper();
                            }

                            // A new calculated measure starts as type Product Double with one
                            // default N0 number format.
                            CalculatedMeasureObj blankCalculatedMeasure = new CalculatedMeasureObj() { Code = newCode, Type = "Product Double", NumberFormats = new ObservableCollection<NumberFormatObj>() { new NumberFormatObj() { Description = SpannerLanguage.Default, Format = "N0" } } };
                        // New and Append act the same way: the measure is appended when there is
                        // no row, and otherwise inserted just after the clicked row.
                        if ( index == -1 ) {
                            CalculatedMeasures.Add( blankCalculatedMeasure );
                        } else {
                            CalculatedMeasures.Insert( index + 1, blankCalculatedMeasure );
                        }
                        break;
                    case "Up":
                            // Up needs index > 0, so the first row and a button with no row (index
                            // -1) do nothing.
                            if ( index > 0 ) {
                            CalculatedMeasures.Remove( ( CalculatedMeasureObj ) clickedButton.DataContext );
                            CalculatedMeasures.Insert( index - 1, ( CalculatedMeasureObj ) clickedButton.DataContext );
                        }
                        break;
                    case "Down":
                        // Down also checks index >= 0, because a button with no row would
                        // otherwise pass the upper-bound test.
                        if ( index >= 0 && index < CalculatedMeasures.Count - 1 ) {
                            CalculatedMeasures.Remove( ( CalculatedMeasureObj ) clickedButton.DataContext );
                            CalculatedMeasures.Insert( index + 1, ( CalculatedMeasureObj ) clickedButton.DataContext );
                        }
                        break;
                    case "Delete":
                            // Delete only acts when the DataContext was found in the list.
                            if ( index >= 0 ) {
                            CalculatedMeasures.Remove( ( CalculatedMeasureObj ) clickedButton.DataContext );
                        }
                        break;
                }
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Keeps calculated-measure codes unique once editing of a code box ends. A code that clashes with
/// another measure gets a numeric suffix.
/// </summary>
private void TextBox_CalculatedCode_LostFocus( object sender, RoutedEventArgs e ) {
    try {
        if ( sender is TextBox ) {
            TextBox source = sender as TextBox;

            if ( source.DataContext is CalculatedMeasureObj ) {
                    CalculatedMeasureObj calculatedMeasure = source.DataContext as CalculatedMeasureObj;
                    // Other measures are compared by reference, so the measure being edited never
                    // clashes with itself. Codes are compared ordinally and ignore case, so "CA"
                    // and "ca" count as the same code.
                    if ( CalculatedMeasures.Any( fn => !ReferenceEquals( fn, calculatedMeasure ) && string.Equals( fn.Code, source.Text, StringComparison.OrdinalIgnoreCase ) ) ) {
                        int suffix = 1;
                    // Finds the lowest free suffix, starting at 1. If "cA" and "cA1" are both
                    // taken by other measures, typing "cA" yields "cA2". The result is written to
                    // the measure's Code, not to the text box.
                    while ( CalculatedMeasures.Any( fn => !ReferenceEquals( fn, calculatedMeasure ) && string.Equals( fn.Code, source.Text + suffix.ToString(), StringComparison.OrdinalIgnoreCase ) ) ) {
                        suffix++;
                    }
                    calculatedMeasure.Code = source.Text + suffix.ToString();
                }
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Rebuilds the calculated-measure groupings when a group combo box loses focus, so a newly typed
/// group name shows up in the grouping.
/// </summary>
private void ComboBox_CalculationGroup_LostFocus( object sender, RoutedEventArgs e ) {
    try {
        MakeCalculatedMeasuresGroups();
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Adds, moves or deletes table definitions, depending on the Tag. Add on a row inserts after that
/// row, and Add with no row appends.
/// </summary>
private void Button_MoveTableDefinition_Click( object sender, RoutedEventArgs e ) {
    try {
        if ( sender is Button ) {
            Button clickedButton = sender as Button;
            if ( clickedButton.Tag is string ) {
                int index;
                string direction = ( string ) clickedButton.Tag;
                if ( clickedButton.DataContext is TableDefinitionObj ) {
                    TableDefinitionObj dcTable = clickedButton.DataContext as TableDefinitionObj;
                    index = TableDefinitions.IndexOf( dcTable );
                    if ( index > -1 ) {
                        int suffix;
                        switch (direction) {
                            case "Add":
                                TableDefinitionObj blankTableDefinition = new TableDefinitionObj();
                                suffix = 1;
                                // New IDs are the table word plus the lowest suffix from 1 upward
                                // that is not in use. With Table1 and Table3 present, Table2 is
                                // chosen. This comparison is exact and case-sensitive.
                                while ( TableDefinitions.Any( td => td.ID == SpannerLanguage.Table + suffix.ToString() ) ) {
                                    suffix++;
                                }
                                blankTableDefinition.ID = SpannerLanguage.Table + suffix.ToString();
                                TableDefinitions.Insert( index + 1, blankTableDefinition );
                                break;
                            case "Up":
                                // Moves use the same remove-then-insert pattern as movements. The
                                // first row cannot move up and the last cannot move down.
                                if ( index > 0 ) {
                                    TableDefinitions.Remove( dcTable );
                                    TableDefinitions.Insert( index - 1, dcTable );
                                }
                                break;
                            case "Down":
                                if ( index < TableDefinitions.Count - 1 ) {
                                    TableDefinitions.Remove( dcTable );
                                    TableDefinitions.Insert( index + 1, dcTable );
                                }
                                break;
                            case "Delete":
                                // Delete removes the definition without any confirmation.
                                TableDefinitions.Remove( dcTable );
                                break;
                        }
                    }
                } else if ( direction == "Add" ) {
                    TableDefinitionObj blankTableDefinition = new TableDefinitionObj();
                    int suffix = 1;
                    while ( TableDefinitions.Any( td => td.ID == SpannerLanguage.Table + suffix.ToString() ) ) {
                        suffix++;
                    }
                    blankTableDefinition.ID = SpannerLanguage.Table + suffix.ToString();
                    TableDefinitions.Add( blankTableDefinition );
                }
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Opens the sort, filter or column popup for the table on the clicked row. EditTable is assigned
/// first so the popup binds to that table before it becomes visible.
/// </summary>
private void Button_TableDefinitionPopup_Click( object sender, RoutedEventArgs e ) {
    try {
        if ( sender is Button ) {
            Button clickedButton = sender as Button;
            if (clickedButton.Tag is string && clickedButton.DataContext is TableDefinitionObj) {
                string popupType = ( string ) clickedButton.Tag;
                EditTable = ( TableDefinitionObj ) clickedButton.DataContext;
                switch (popupType) {
                    case "SortColumnIndices":
                        Popop_TableSort.PlacementTarget = clickedButton;
                        Popop_TableSort.IsOpen = true;
                        break;
                    case "Filters":
                        Popop_TableFilters.PlacementTarget = clickedButton;
                        Popop_TableFilters.IsOpen = true;
                        break;
                    case "Columns":
                        Popop_TableColumns.PlacementTarget = clickedButton;
                        Popop_TableColumns.IsOpen = true;
                        break;
                }
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Adds an element to the table open in a popup. AddFilter appends an empty filter string. AddSort
/// appends a sort entry, but only when the table has at least one column to sort on.
/// </summary>
private void Button_AddTableElement_Click( object sender, RoutedEventArgs e ) {
    try {
        if ( sender is Button ) {
            Button clickedButton = sender as Button;
            if ( clickedButton.Tag is string ) {
                switch (( string ) clickedButton.Tag) {
                    case "AddFilter":
                        if ( editTable != null ) {
                            editTable.Filters.Add( string.Empty );
                        }
                        break;
                    case "AddSort":
                        if ( editTable != null && editTable.Columns.Count > 0 ) {
                            editTable.SortColumnIndices.Add( 1 ); // Start with first column header
                        }
                        break;
                }
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Deletes one filter from editTable. It finds the filter's position from its item container,
/// climbing from the button to its StackPanel and then to the ContentPresenter that wraps the item.
/// </summary>
private void Button_DeleteTableFilter_Click( object sender, RoutedEventArgs e ) {
    try {
        if ( sender is Button ) {
            Button clickedButton = sender as Button;
            if ( clickedButton.Parent is StackPanel ) {
                StackPanel parentStackPanel = ( StackPanel ) clickedButton.Parent;
                DependencyObject panelParent = VisualTreeHelper.GetParent( parentStackPanel );
                if ( panelParent is ContentPresenter ) {
                    ContentPresenter cp = ( ContentPresenter ) panelParent;
                    // Filters are plain strings and can repeat; several empty ones are possible
                    // after AddFilter. Asking the generator for the container's index picks the
                    // exact row clicked, which IndexOf on the value could not do.
                    int index = ItemsControl_TableDefinitionsFilters.ItemContainerGenerator.IndexFromContainer(cp);
                    if (index > -1) {
                        editTable.Filters.RemoveAt( index );
                    }
                }
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Updates a sort entry when one of its combo boxes changes. Each entry is a signed, 1-based column
/// number whose sign gives the direction. Requiring both added and removed items skips the first
/// selection a combo box makes while it is being populated, which has nothing to remove.
/// </summary>
private void ComboBox_TableDefinitionSort_SelectionChanged( object sender, SelectionChangedEventArgs e ) {
    try {
        if ( sender is ComboBox && e.AddedItems.Count > 0 && e.RemovedItems.Count> 0) {
            ComboBox source = sender as ComboBox;

            DependencyObject sourceParent = source.Parent;
            if ( source.Tag is string && sourceParent is StackPanel ) {
                StackPanel parentStackPanel = ( StackPanel ) sourceParent;
                string controlType = ( string ) source.Tag;
                DependencyObject panelParent = VisualTreeHelper.GetParent( parentStackPanel );
                if ( panelParent is ContentPresenter ) {
                    ContentPresenter cp = panelParent as ContentPresenter;
                    // The position comes from the item container, because sort entries are
                    // integers and two entries may hold the same value.
                    int index = ItemsControl_EditTableSortColumnIndices.ItemContainerGenerator.IndexFromContainer(cp);
                    if (index > -1) {
                        switch ( controlType ) {
                            case "Sort":
                                // Choosing a column keeps the entry's sign. With an entry of -3,
                                // choosing the first item (SelectedIndex 0) stores -1. A stored 0
                                // takes the else branch and becomes negative.
                                if ( editTable.SortColumnIndices[index] > 0 ) {
                                    editTable.SortColumnIndices[index] = source.SelectedIndex + 1;
                                } else {
                                    editTable.SortColumnIndices[index] = -( source.SelectedIndex + 1 );
                                }
                                break;
                            case "Direction":
                                // The direction combo box flips the sign whatever item was chosen.
                                // This depends on each real change alternating between the two
                                // directions.
                                editTable.SortColumnIndices[index] *= -1;
                                break;
                        }
                    }
                }
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Writes the filter text for one row of editTable, taking it from the chosen preset or from typed
/// text. The row is located through its item container, as in the delete handler.
/// </summary>
private void ComboBox_TableDefinitionFilter_SelectionChanged( object sender, SelectionChangedEventArgs e ) {
    try {
        if ( sender is ComboBox ) {
            ComboBox source = sender as ComboBox;

            if ( source.Parent is StackPanel ) {
                StackPanel parentStack = ( StackPanel ) source.Parent;
                DependencyObject panelParent = VisualTreeHelper.GetParent( parentStack );
                if ( panelParent is ContentPresenter ) {
                    ContentPresenter cp = panelParent as ContentPresenter;
                    int index = ItemsControl_TableDefinitionsFilters.ItemContainerGenerator.IndexFromContainer(cp);
                    // The upper bound guards against a container index outside the filter list.
                    if (index > -1 && index < editTable.Filters.Count ) {
                        // With a selected item, the preset at the same position in
                        // TableFilterPresetOptions is used. With no selection, the combo box's
                        // free text is used.
                        if ( source.SelectedIndex >= 0 ) {
                            // The value is assigned only when it differs, because writing through
                            // the ObservableCollection indexer raises a replace notification even
                            // for an equal value.
                            if ( editTable.Filters[index] != TableFilterPresetOptions[source.SelectedIndex] ) {
                                editTable.Filters[index] = TableFilterPresetOptions[source.SelectedIndex];
                            }
                        } else {
                            if ( editTable.Filters[index] != source.Text ) {
                                editTable.Filters[index] = source.Text;
                            }
                        }
                    }
                }
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Handles column add, insert, delete and move for editTable. The Tag has the form Type_Action,
/// split on the underscore, and a Tag that does not give exactly two parts is ignored.
/// </summary>
private void Button_MoveTableDefinitionElement_Click( object sender, RoutedEventArgs e ) {
    try {
        if ( sender is Button && editTable != null ) {
            Button clickedButton = sender as Button;
            if ( clickedButton.Tag is string) {
                string[] tagDataArray = ( ( string ) clickedButton.Tag ).Split( "_" );
                if ( tagDataArray.Length == 2 ) {
                    string controlType = tagDataArray[0];
                    string direction = tagDataArray[1];

                    // An Add button whose DataContext is the app object sits outside the column
                    // rows. It appends a column, which is constructed with the table that owns it.
                    if (clickedButton.DataContext is AppObj && direction == "Add") {
                        if (controlType == "TableColumn" && editTable != null ) {
                            editTable.Columns.Add( new TableColumnObj( editTable ) );
                        }
                    } else {
                        int index;
                        switch (controlType) {
                            case "TableColumn":
                                if ( clickedButton.DataContext is TableColumnObj && editTable != null ) {
                                    TableColumnObj dcColumn = ( TableColumnObj ) clickedButton.DataContext;
                                    index = editTable.Columns.IndexOf( dcColumn );
                                    if ( index > -1 ) {
                                        switch (direction) {
                                            // Insert places a new column, owned by the same table,
                                            // right after the clicked column.
                                            case "Insert":
                                                editTable.Columns.Insert( index + 1, new TableColumnObj( editTable ) );
                                                break;
                                            case "Delete":
                                                if ( editTable.Columns.IndexOf(dcColumn) > -1 ) {
                                                    editTable.Columns.Remove(dcColumn);
                                                }
                                                break;
                                            case "Up":
                                                    // Up and Down use the same remove-then-insert
                                                    // pattern and stop at the first and last columns.
                                                    if ( index > 0 ) {
                                                    editTable.Columns.Remove( dcColumn );
                                                    editTable.Columns.Insert( index - 1, dcColumn );
                                                }
                                                break;
                                            case "Down":
                                                if ( index > -1 && index < editTable.Columns.Count - 1 ) {
                                                    editTable.Columns.Remove( dcColumn );
                                                    editTable.Columns.Insert( index + 1, dcColumn );
                                                }
                                                break;
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }

    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Opens the header popup for the clicked column. EditColumn is set first, and a ColumnHeadersDesc
/// change is raised so anything bound to that description refreshes before the popup shows.
/// </summary>
private void Button_OpenColumnHeadersPopup_Click( object sender, RoutedEventArgs e ) {
    try {
        if ( sender is Button ) {
            Button clickedButton = sender as Button;
            if ( clickedButton.DataContext is TableColumnObj ) {
                Popup_TableColumnHeaders.PlacementTarget = clickedButton;
                EditColumn = clickedButton.DataContext as TableColumnObj;
                EditColumn.CallPropertyChanged( "ColumnHeadersDesc" );
                Popup_TableColumnHeaders.IsOpen = true;
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Copies an edited header text box back into editColumn.ColumnHeaders. It finds the header's
/// position through the item container, because header strings may repeat.
/// </summary>
private void TextBox_ColumnHeaders_TextChanged( object sender, TextChangedEventArgs e ) {
    try {
        if ( sender is TextBox && editColumn != null ) {
            // Here the TextBox itself is the content of the ContentPresenter, so only one step up
            // the visual tree is needed.
            DependencyObject panelParent = VisualTreeHelper.GetParent( ( TextBox ) sender );
            if ( panelParent is ContentPresenter ) {
                    ContentPresenter cp = panelParent as ContentPresenter;
                int index = ItemsControl_EditColumnColumnHeaders.ItemContainerGenerator.IndexFromContainer(cp);
                if (index > -1) {
                    editColumn.ColumnHeaders[index] = ( ( TextBox ) sender ).Text;
                }
            }
        }
        // ColumnHeadersDesc is refreshed on every text change, even when no container index was
        // found, so bindings to the header description stay current.
        if ( editColumn != null ) {
            editColumn.CallPropertyChanged( "ColumnHeadersDesc" );
        }

    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Builds a table definition from clipboard text and inserts it after the clicked definition. Text
/// produced by Button_CopyTableDefinition_Click's SettingsString can be pasted back this way.
/// </summary>
private void Button_PasteTableDefinition_Click( object sender, RoutedEventArgs e ) {
    try {
            Button source = sender as Button;
            if ( source != null ) {
                TableDefinitionObj dcTableDefinition = source.DataContext as TableDefinitionObj;
                if ( dcTableDefinition != null && Clipboard.ContainsText() ) {
                string pasteString = Clipboard.GetText();
                int index = TableDefinitions.IndexOf(dcTableDefinition);
                // Text that is empty or has no "|" is ignored, and so is a definition that is no
                // longer in the list.
                if (index > -1 && pasteString.Length > 0 && pasteString.Contains("|")) { 
                    TableDefinitionObj newTableDefinition = new TableDefinitionObj(pasteString);
                    TableDefinitions.Insert( index + 1, newTableDefinition );
                }
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Puts the clicked table definition's SettingsString on the clipboard, for pasting with
/// Button_PasteTableDefinition_Click.
/// </summary>
private void Button_CopyTableDefinition_Click( object sender, RoutedEventArgs e ) {
    try {
        if ( sender is Button ) {
            Button clickedButton = sender as Button;
            if ( clickedButton.DataContext is TableDefinitionObj ) {
                Clipboard.SetText( ( ( TableDefinitionObj ) clickedButton.DataContext ).SettingsString() );
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Builds a calculated measure from clipboard text. IndexOf + 1 places it after the clicked
/// measure. If that measure is not in the list, IndexOf gives -1 and the new measure goes to
/// position 0. No check is made on the text's content.
/// </summary>
private void Button_PasteCalculatedMeasure_Click( object sender, RoutedEventArgs e ) {
    try {
            Button source = sender as Button;
            if ( source != null && Clipboard.ContainsText() && source.DataContext is CalculatedMeasureObj dataContextCalculatedMeasure ) {
                CalculatedMeasures.Insert( CalculatedMeasures.IndexOf( dataContextCalculatedMeasure ) + 1, new CalculatedMeasureObj( Clipboard.GetText() ) );
            }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Puts the clicked calculated measure's SettingsString on the clipboard, for pasting with
/// Button_PasteCalculatedMeasure_Click.
/// </summary>
private void Button_CopyCalculatedMeasure_Click( object sender, RoutedEventArgs e ) {
    try {
        if ( sender is Button ) {
            Button clickedButton = sender as Button;
            if ( clickedButton.DataContext is CalculatedMeasureObj ) {
                Clipboard.SetText( ( clickedButton.DataContext as CalculatedMeasureObj ).SettingsString() );
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Edits the number format list currently shown in the calculated-measure format popup. That list
/// is whatever Button_OpenCalculatedMeasuresNumberFormats_Click last put in the ItemsSource, so
/// this handler does nothing until the popup has been opened.
/// </summary>
private void Button_MoveCalculatedFieldNumberFormat_Click( object sender, RoutedEventArgs e ) {
    try {
            if ( sender is Button && ItemsControl_CalculatedMeasuresNumberFormats.ItemsSource != null && ItemsControl_CalculatedMeasuresNumberFormats.ItemsSource is ObservableCollection<NumberFormatObj> ) {
            Button clickedButton = sender as Button;
            ObservableCollection<NumberFormatObj> calculatedMeasureNumberFormat = ItemsControl_CalculatedMeasuresNumberFormats.ItemsSource as ObservableCollection<NumberFormatObj>;

            if ( clickedButton.Tag != null && clickedButton.Tag is string ) {
                string direction = ( string ) clickedButton.Tag;

                // New appends a format without needing a row. Delete, Add, Up and Down need the
                // clicked format to still be in the list.
                if ( direction == "New" ) {
                    calculatedMeasureNumberFormat.Add( new NumberFormatObj() { Description = SpannerLanguage.New + " " + SpannerLanguage.Format, Format = "0", Scale = 1 } );
                } else if ( clickedButton.DataContext is NumberFormatObj ) {
                        NumberFormatObj numberFormat = clickedButton.DataContext as NumberFormatObj;
                        int index = calculatedMeasureNumberFormat.IndexOf( numberFormat );
                        if ( index > -1 ) {
                        switch (direction) {
                            case "Delete":
                                calculatedMeasureNumberFormat.Remove( numberFormat );
                                break;
                            case "Add":
                                // Add inserts a default format (format 0, scale 1) just after the
                                // clicked one. Moves follow the same first/last limits as the
                                // other lists.
                                calculatedMeasureNumberFormat.Insert( index + 1, new NumberFormatObj() { Description = SpannerLanguage.New + " " + SpannerLanguage.Format, Format = "0", Scale = 1 } );
                                break;
                            case "Up":
                                if ( index > 0 ) {
                                    calculatedMeasureNumberFormat.Remove( numberFormat );
                                    calculatedMeasureNumberFormat.Insert( index - 1, numberFormat );
                                }
                                break;
                            case "Down":
                                if ( index < calculatedMeasureNumberFormat.Count - 1 ) {
                                    calculatedMeasureNumberFormat.Remove( numberFormat );
                                    calculatedMeasureNumberFormat.Insert( index + 1, numberFormat );
                                }
                                break;
                        }
                    }
                }
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}

/// <summary>
/// Points the format popup's ItemsControl at the clicked calculated measure's own NumberFormats.
/// Edits made in the popup therefore change that measure's list directly, and then the popup is
/// opened beside the button.
/// </summary>
private void Button_OpenCalculatedMeasuresNumberFormats_Click( object sender, RoutedEventArgs e ) {
    try {
        if ( sender is Button ) {
            Button clickedButton = sender as Button;
            if ( clickedButton.DataContext is CalculatedMeasureObj ) {
                CalculatedMeasureObj dcMeasure = clickedButton.DataContext as CalculatedMeasureObj;
                ItemsControl_CalculatedMeasuresNumberFormats.ItemsSource = dcMeasure.NumberFormats;

                Popup_CalculatedMeasuresNumberFormats.PlacementTarget = clickedButton;
                Popup_CalculatedMeasuresNumberFormats.IsOpen = true;
            }
        }
    } catch ( Exception ex ) {
        MainWindow.SharedApp.ProcessError( ex );
    }
}
#endregion Page Parts
}
} // namespace Spanner2
