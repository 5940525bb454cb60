/*
 * A WPF dialog that lets the user map each sales-import column whose dimension is "Outlets" to one
 * of the current document's outlets, then writes the chosen names back into those import headers.
 * Each row is a Tuple of the column header and a list whose index 0 holds the chosen outlet. Combo
 * box edits, the per-row add button and the select/deselect buttons all change that list in place.
 * After a change, rows holding the same choice are blanked, the row's icon bindings are re-read,
 * and the confirm button shows only while some row has a non-empty choice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for SalesDataOutletPrompt.xaml
    /// </summary>
    public partial class SalesDataOutletPrompt : Window
    {
        /// <summary>
        /// Source of the rows; its importHeaders are read when the dialog is built and written to
        /// when the user confirms.
        /// </summary>
        public SalesDataInterfaceObj SalesDataInterface { get; set; }
        /// <summary>
        /// One row per Outlets header, where Item1 is the column header text and Item2[0] is the
        /// selected outlet. Tuple items are read-only and the list raises no change events, so the
        /// handlers push values to the UI themselves with UpdateTarget or Items.Refresh.
        /// </summary>
        public ObservableCollection<Tuple<string, List<string>>> MatchOutlets { get; set; }
        /// <summary>
        /// Combo box items as value/display pairs; both parts are the same outlet name.
        /// </summary>
        public ObservableCollection<Tuple<string, string>> OutletsDropDown { get; set; }

        public SalesDataOutletPrompt( SalesDataInterfaceObj salesDataInterface )
        {
            InitializeComponent( );

            try
            {
                SalesDataInterface = salesDataInterface;
                // Each row starts with a single empty string so Item2[0] exists from the start.
                // For example, headers "Store A" and "Store B" give two rows holding [""], so the
                // confirm button starts hidden.
                MatchOutlets = new ObservableCollection<Tuple<string, List<string>>>( );
                foreach ( var ih in salesDataInterface.importHeaders.Where( ih => ih.dimension == "Outlets" ) )
                    MatchOutlets.Add( new Tuple<string, List<string>>( ih.excelColumnHeader, new List<string> { string.Empty } ) );

                OutletsDropDown = new ObservableCollection<Tuple<string, string>>( );
                foreach ( var outlet in MainWindow.SharedApp.SelectedDocument.Outlets )
                    OutletsDropDown.Add( new Tuple<string, string>( outlet, outlet ) );

                // Set after the collections are filled so the XAML bindings resolve against these
                // populated properties.
                DataContext = this;
                GreeTickVisibility( );
            }
            catch ( Exception ex )
            {
                MainWindow.SharedApp.ProcessError( ex );
            }
        }

        private void RedCross_Click( object sender, RoutedEventArgs e )
        {
            try
            {
                Close( );
            }
            catch ( Exception ex )
            {
                MainWindow.SharedApp.ProcessError( ex );
            }
        }

        private void GreenTick_Click( object sender, RoutedEventArgs e )
        {
            try
            {
                // GroupJoin pairs each Outlets header with the row that has the same column
                // header, taking the first row if several match. Only headers that already have a
                // matches entry are updated, and matches[0] is overwritten rather than appended,
                // so a blank row writes an empty string. ToList is needed because ForEach is a
                // List method.
                this.SalesDataInterface.importHeaders.Where( ih => ih.dimension == "Outlets" )
                .GroupJoin( MatchOutlets, ih => ih.excelColumnHeader, mo => mo.Item1, ( ih, mo ) => new { ih, mo = mo.FirstOrDefault( ) } )
                .Where( fn => fn.mo != null && fn.ih.matches.Count > 0 && fn.mo.Item2.Count > 0 ).ToList( )
                .ForEach( fn => fn.ih.matches[ 0 ] = fn.mo.Item2[ 0 ] );

                Close( );
            }
            catch ( Exception ex )
            {
                MainWindow.SharedApp.ProcessError( ex );
            }
        }

        private void Button_AddOutletMatch_Click( object sender, RoutedEventArgs e )
        {
            try
            {
                // The button's DataContext is its row tuple, and it must sit in a StackPanel with
                // a ComboBox sibling. Otherwise the row is left unchanged.
                if ( sender is Button )
                {
                    Button btn = sender as Button;
                    if ( btn.DataContext is Tuple<string, List<string>> )
                    {
                        Tuple<string, List<string>> tpl = btn.DataContext as Tuple<string, List<string>>;

                        if ( btn.Parent is StackPanel )
                        {
                            StackPanel sPanl = btn.Parent as StackPanel;

                            ComboBox cBox = sPanl.Children.OfType<ComboBox>( ).FirstOrDefault( );
                            if ( cBox != null )
                            {
                                if ( tpl.Item2.Count > 0 )
                                {
                                    // Uses the column header as the outlet name, so column "Store
                                    // A" selects outlet "Store A".
                                    tpl.Item2[ 0 ] = tpl.Item1;
                                }
                                else
                                {
                                    tpl.Item2.Add( tpl.Item1 );
                                }
                                // The list raises no change notification, so the new value is
                                // pushed into the combo's Text binding by hand.
                                cBox.GetBindingExpression( ComboBox.TextProperty )?.UpdateTarget( );
                                // Duplicates are cleared before this row's icons are refreshed,
                                // and CheckOutletMatchDuplicates refreshes each cleared row
                                // itself.
                                CheckOutletMatchDuplicates( tpl );

                                RefreshIcons( tpl );
                            }

                            GreeTickVisibility( );
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                MainWindow.SharedApp.ProcessError( ex );
            }
        }

        private void ComboBox_MatchOutlets_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            try
            {
                if ( sender is ComboBox )
                {
                    ComboBox cBox = sender as ComboBox;
                    if ( cBox.DataContext is Tuple<string, List<string>> )
                    {
                        Tuple<string, List<string>> tpl = cBox.DataContext as Tuple<string, List<string>>;

                        // Acts only when the selection is a string that differs from the stored
                        // value, so selecting the value already stored does nothing.
                        if ( tpl.Item2.Count > 0 && cBox.SelectedValue is string && tpl.Item2[ 0 ] != (string) cBox.SelectedValue )
                        {
                            tpl.Item2[ 0 ] = (string) cBox.SelectedValue;
                            CheckOutletMatchDuplicates( tpl );

                            RefreshIcons( tpl );
                        }

                        GreeTickVisibility( );
                    }
                }
            }
            catch ( Exception ex )
            {
                MainWindow.SharedApp.ProcessError( ex );
            }
        }

        private void ComboBox_MatchOutlets_LostFocus( object sender, RoutedEventArgs e )
        {
            try
            {
                if ( sender is ComboBox )
                {
                    ComboBox cBox = sender as ComboBox;
                    if ( cBox.DataContext is Tuple<string, List<string>> )
                    {
                        Tuple<string, List<string>> tpl = cBox.DataContext as Tuple<string, List<string>>;

                        // Picks up typed text that may not match any item in the list. Empty text
                        // still clears the row, but the duplicate check is skipped so other blank
                        // rows are not processed.
                        if ( tpl.Item2.Count > 0 && cBox.Text != tpl.Item2[ 0 ] )
                        {
                            tpl.Item2[ 0 ] = cBox.Text;
                            if ( !string.IsNullOrEmpty( cBox.Text ) )
                            {
                                CheckOutletMatchDuplicates( tpl );
                            }

                            RefreshIcons( tpl );
                        }
                    }

                    GreeTickVisibility( );
                }
            }
            catch ( Exception ex )
            {
                MainWindow.SharedApp.ProcessError( ex );
            }
        }

        private void RefreshIcons( Tuple<string, List<string>> tpl )
        {
            try
            {
                // ContainerFromItem gives null for a row whose container has not been generated.
                // The row template's first visual child is expected to be a StackPanel.
                DependencyObject container = ItemsControl_MatchOutlets.ItemContainerGenerator.ContainerFromItem( tpl );
                if ( container != null && VisualTreeHelper.GetChildrenCount( container ) > 0 )
                {
                    DependencyObject childBorder = VisualTreeHelper.GetChild( container, 0 );
                    if ( childBorder is StackPanel )
                    {
                        foreach ( var child in ( childBorder as StackPanel ).Children )
                        {
                            if ( child is TextBlock )
                            {
                                // Re-evaluates both the multi-binding and the single binding on
                                // each TextBlock's Tag, so the icons reflect the changed list.
                                BindingOperations.GetMultiBindingExpression( (TextBlock) child, TextBlock.TagProperty )?.UpdateTarget( );
                                ( (TextBlock) child ).GetBindingExpression( TextBlock.TagProperty )?.UpdateTarget( );
                            }
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                MainWindow.SharedApp.ProcessError( ex );
            }
        }

        private void CheckOutletMatchDuplicates( Tuple<string, List<string>> tpl )
        {
            try
            {
                // Clears every other row that holds the same choice as tpl. For example, if rows A
                // and B both pick "North", choosing "North" in B blanks A.
                foreach ( Tuple<string, List<string>> tplMO in MatchOutlets.Where( fn => fn != tpl && fn.Item2.Count > 0 && fn.Item2[ 0 ] == tpl.Item2[ 0 ] ) )
                {
                    DependencyObject container = ItemsControl_MatchOutlets.ItemContainerGenerator.ContainerFromItem( tplMO );
                    if ( VisualTreeHelper.GetChildrenCount( container ) > 0 )
                    {
                        DependencyObject childBorder = VisualTreeHelper.GetChild( container, 0 );
                        if ( childBorder is StackPanel )
                        {
                            ComboBox cBox = ( childBorder as StackPanel ).Children.OfType<ComboBox>( ).FirstOrDefault( );
                            if ( cBox != null && tplMO.Item2.Count > 0 )
                            {
                                // Clears the stored value, the combo's selection and its text, so
                                // the cleared row shows empty.
                                tplMO.Item2[ 0 ] = string.Empty;
                                cBox.SelectedIndex = -1;
                                cBox.Text = string.Empty;
                            }
                        }
                    }

                    // Runs for each duplicate row, even when no ComboBox was found to clear.
                    RefreshIcons( tplMO );
                }
            }
            catch ( Exception ex )
            {
                MainWindow.SharedApp.ProcessError( ex );
            }
        }

        private void GreeTickVisibility( )
        {
            try
            {
                // The confirm button is shown when at least one row has a non-empty choice and
                // collapsed otherwise.
                if ( MatchOutlets.Any( mo => mo.Item2.Count > 0 && !string.IsNullOrEmpty( mo.Item2[ 0 ] ) ) )
                {
                    ActionButton.Visibility = Visibility.Visible;
                }
                else
                {
                    ActionButton.Visibility = Visibility.Collapsed;
                }
            }
            catch ( Exception ex )
            {
                MainWindow.SharedApp.ProcessError( ex );
            }
        }

        private void JellyButton_Click( object sender, RoutedEventArgs e )
        {
            try
            {
                if ( sender is FrameworkElement)
                {
                    FrameworkElement jBtn = sender as FrameworkElement;
                    if ( jBtn.Tag is string )
                    {
                        // The element's Tag string picks the action. Any other tag changes
                        // nothing, but the list is still refreshed.
                        switch ( (string) jBtn.Tag )
                        {
                            case "Select All":
                                // Fills only rows with no list entry or an empty entry with their
                                // own header name, keeping choices already made. No duplicate
                                // check runs here.
                                foreach ( var tplMO in MatchOutlets )
                                {
                                    if ( tplMO.Item2.Count == 0 )
                                    {
                                        tplMO.Item2.Add( tplMO.Item1 );
                                    }
                                    else if ( string.IsNullOrEmpty( tplMO.Item2[ 0 ] ) )
                                    {
                                        tplMO.Item2[ 0 ] = tplMO.Item1;
                                    }
                                }
                                break;

                            case "Deselect All":
                                foreach ( var tplMO in MatchOutlets )
                                {
                                    if ( tplMO.Item2.Count > 0 )
                                    {
                                        // Blanks every entry in the row's list, not just index 0.
                                        for ( int i = 0; i < tplMO.Item2.Count; i++ )
                                        {
                                            tplMO.Item2[ i ] = string.Empty;
                                        }
                                    }
                                }
                                break;
                        }

                        // Regenerates the item containers so each combo box re-reads its row after
                        // the bulk change.
                        ItemsControl_MatchOutlets.Items.Refresh( );
                    }
                }

                GreeTickVisibility( );
            }
            catch ( Exception ex )
            {
                MainWindow.SharedApp.ProcessError( ex );
            }
        }
    }
}
