/*
 * A WPF user control that edits one product filter, a SelectionObj bound as its DataContext, which
 * sits in the document's ordered ProductFilter list. Buttons open two popups: one lists the
 * document's classification headings for choosing the level, and the other lists the filter's
 * options through a CollectionViewSource narrowed by typed words. Choices are written into
 * so.Selections either at once, on a single click in single-selection mode, or on the green tick.
 * ProductFilterChanged then tells the document and re-runs UpdateOptions on the later filters.
 * Every handler passes exceptions to MainWindow.SharedApp.ProcessError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace Spanner2;

/// <summary>
/// Interaction logic for ClassificationSelector.xaml
/// </summary>
public partial class ClassificationSelector : UserControl
{
    #region Private Fields
    /// <summary>
    /// Words from the filter text box, split on single spaces. TextBox_FilterText_TextChanged
    /// writes them and CollectionViewSource_Filter reads them.
    /// </summary>
    private string[] dropFilter;
    #endregion

    #region Constructor
    public ClassificationSelector()
    {
        InitializeComponent();
        // Starts as an empty array rather than null, so the filter's Length check works and every
        // option passes before anything is typed.
        dropFilter = new string[0];
    }
    #endregion

    #region Event Handlers
    private void ChangeInOut_MouseDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // Only a double-click (ClickCount above 1) flips InOut, so a single click does nothing
            // here.
            if (e.ClickCount > 1 && DataContext is SelectionObj)
            {
                ((SelectionObj)DataContext).InOut = !((SelectionObj)DataContext).InOut;
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// The clicked entry's DataContext is a heading string, and its position in
    /// Doc.ClassificationHeadings becomes ClassificationIndex. Empty or unknown text leaves the
    /// index unchanged, but the popup still closes.
    /// </summary>
    private void JellyButton_ChangeLevel_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is FrameworkElement && DataContext is SelectionObj)
            {
                FrameworkElement fe = sender as FrameworkElement;
                SelectionObj so = DataContext as SelectionObj;
                if (fe.DataContext is string) 
                {
                    string? text = (string)fe.DataContext;
                    if (!string.IsNullOrEmpty(text))
                    {
                        // IndexOf gives -1 for a heading that is not in the list, and the next
                        // check skips that case.
                        int indx = so.Doc.ClassificationHeadings.IndexOf(text);
                        if (indx >= 0) 
                        {
                            so.ClassificationIndex = indx;
                        }
                    }
                }
            }
            Popup_SelectLevel.IsOpen = false;
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    private void Button_SelectLevel_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Popup_SelectLevel.IsOpen = true;
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    private void Button_ChangeValues_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Popup_Values.IsOpen = true;
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// An option passes when its Option text contains every filter word, ignoring case. For
    /// example, "red  box" splits to ["red", "", "box"], so "Big Red Box" is accepted and "Red Tin"
    /// is not. Items that are not OptionObj always pass.
    /// </summary>
    private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
    {
        try
        {
            if (e.Item is SelectionObj.OptionObj)
            {
                //-- Accept only if there is no filter text or the option contains every filter word
                e.Accepted =  dropFilter.Length == 0 ||  //-- Empty filter
                    dropFilter.All(s => string.IsNullOrEmpty(s) || //-- Empty words always pass
                        ((SelectionObj.OptionObj)e.Item).Option.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) ;
            }
            else
            {
                e.Accepted = true;
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }


    private void TextBox_FilterText_TextChanged(object sender, TextChangedEventArgs e)
    {
        try
        {
            if (sender is TextBox) 
            {
                TextBox textBox = sender as TextBox;
                // Split keeps empty entries, so clearing the box gives [""] rather than an empty
                // array. That single empty word still lets every option through.
                dropFilter = textBox.Text.Split(" ");
            }
            // The filter only runs when the view refreshes, so the new words take effect through
            // this refresh. The view can be null before the source has built it.
            object? oCvs = Resources["ClassificationOptions"];
            if (oCvs != null && oCvs is CollectionViewSource) 
            {
                CollectionViewSource cvs = oCvs as CollectionViewSource;
                if (cvs.View != null) 
                {
                    cvs.View.Refresh();
                }
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// This only acts in single-selection mode: clicking an option row makes that option the only
    /// selection and closes the popup. In multi-selection mode the click is ignored here.
    /// </summary>
    private void Grid_SelectValue_MouseDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (DataContext is SelectionObj && ((SelectionObj)DataContext).SingleSelection &&
                sender is Grid && ((Grid)sender).DataContext is SelectionObj.OptionObj)
            {
                SelectionObj.OptionObj selectedOption =((Grid)sender).DataContext as SelectionObj.OptionObj;
                SelectionObj so = (SelectionObj)DataContext;
                // If this option is already the sole selection, nothing is recalculated, but the
                // popup still closes.
                if (so.Selections.Count != 1 || so.Selections[0] != selectedOption.Option) 
                {
                    so.Selections.Clear();
                    so.Selections.Add(selectedOption.Option);
                    // Unticks every other option so the check marks match the single selection.
                    // ToList takes a snapshot before the flags are changed.
                    so.Options.Where(optn => optn.Selected && optn != selectedOption).ToList().ForEach(optn => optn.Selected = false);
                    ProductFilterChanged();
                }
                Popup_Values.IsOpen = false;
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// The document recomputes first, then each filter after this one refreshes its options. For
    /// example, with list [A, B, C], a change on B (index 1) updates only C. If this filter was
    /// just removed, IndexOf gives -1 and the loop updates the whole list from index 0.
    /// </summary>
    private void ProductFilterChanged()
    {
        try
        {
            if (DataContext is SelectionObj)
            {
                SelectionObj so = (SelectionObj)DataContext;
                so.Doc.ProductFilterChanged();
                //-- Update all filters after this one - they may be cascaded from this one
                for (int i = so.Doc.ProductFilter.IndexOf(so) + 1; i < so.Doc.ProductFilter.Count; i++)
                {
                    so.Doc.ProductFilter[i].UpdateOptions();
                }
            }
            else if (MainWindow.SharedApp.SelectedDocument != null) 
            {
                // With no SelectionObj bound, only the selected document is told, if there is one.
                MainWindow.SharedApp.SelectedDocument.ProductFilterChanged();
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// The ticked options are gathered in option order and compared with Selections by count and by
    /// position. Order therefore counts: Selections [b, a] against ticks [a, b] is treated as a
    /// change.
    /// </summary>
    private void GreenTick_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (DataContext is SelectionObj) 
            {
                SelectionObj so = DataContext as SelectionObj;
                List<string> newSelections = so.Options.Where(fn=>fn.Selected).Select(fn=>fn.Option).ToList();
                if (newSelections.Count != so.Selections.Count || 
                    Enumerable.Range(0, newSelections.Count).Any(indx => newSelections[indx] != so.Selections[indx]))
                {
                    so.Selections.Clear();
                    //-- Adding the same number of selections (as in the drop-down list) is the same as adding no selections
                    if (newSelections.Count < so.Options.Count) 
                    {
                        newSelections.ForEach(s => so.Selections.Add(s));
                    }
                    ProductFilterChanged();
                }
            }
            // Closes even when no SelectionObj is bound or nothing changed.
            Popup_Values.IsOpen = false;
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// GroupJoin pairs each option with the matching selection strings, and Selected becomes true
    /// when there is at least one match. This throws away ticks that were never confirmed with the
    /// green tick.
    /// </summary>
    private void Popup_Values_Closed(object sender, EventArgs e)
    {
        try
        {
            if (DataContext is SelectionObj) 
            {
                SelectionObj so = DataContext as SelectionObj;
                so.Options.GroupJoin(so.Selections, o=>o.Option, s=>s, (o,s) => new { option = o, inSelections = s.Count() > 0 })
                    .ToList().ForEach(fn=> fn.option.Selected = fn.inSelections);
                // Zero or one selection turns single mode on, and two or more turn it off.
                so.SingleSelection = so.Selections.Count < 2;
                // Clearing the text raises TextChanged, which resets dropFilter to [""] and
                // refreshes the view, so the list is unfiltered next time.
                TextBox_FilterText.Text = string.Empty;
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Dispatches on the menu item's string Tag; unknown tags do nothing. Remove and Clear
    /// recompute through ProductFilterChanged. Up and Down only reorder and then refresh every
    /// filter's options, because the cascade order has changed.
    /// </summary>
    private void MenuItem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is MenuItem && DataContext is SelectionObj)
            {
                MenuItem miSender = sender as MenuItem;
                SelectionObj so = DataContext as SelectionObj;
                if (miSender.Tag is string) 
                {
                    string? StrTag = (string)miSender.Tag;
                    switch (StrTag) 
                    {
                        case "Remove":
                            // After removal this filter's index is -1, so ProductFilterChanged
                            // updates all remaining filters.
                            so.Doc.ProductFilter.Remove(so);
                            ProductFilterChanged();
                            break;
                        case "Clear":
                            so.Selections.Clear();
                            // Unticks the options to match the now empty Selections.
                            so.Options.Where(optn => optn.Selected).ToList().ForEach(optn => optn.Selected = false);
                            ProductFilterChanged();
                            break;
                        case "Up": 
                            // Not allowed on the first filter. For example, a filter at index 2 is
                            // removed and inserted back at index 1.
                            if (so.Doc.ProductFilter.IndexOf(so) > 0) 
                            {
                                int indx = so.Doc.ProductFilter.IndexOf(so);
                                so.Doc.ProductFilter.RemoveAt(indx);
                                so.Doc.ProductFilter.Insert(indx-1, so);
                                foreach(SelectionObj fSO in so.Doc.ProductFilter) 
                                {
                                    fSO.UpdateOptions();
                                }       
                            } 
                            break;
                        case "Down":
                            // Not allowed on the last filter: a filter at index i moves to i + 1.
                            if (so.Doc.ProductFilter.IndexOf(so) < so.Doc.ProductFilter.Count - 1) {
                                int indx = so.Doc.ProductFilter.IndexOf(so);
                                so.Doc.ProductFilter.RemoveAt(indx);
                                so.Doc.ProductFilter.Insert(indx+1, so);
                                foreach(SelectionObj fSO in so.Doc.ProductFilter) 
                                {
                                    fSO.UpdateOptions();
                                }       
                            } 
                            break;
                    }
                }
             }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Hides Up on the first filter and Down on the last, using the same bounds as MenuItem_Click.
    /// A lone filter hides both. Items with other tags are left as they are.
    /// </summary>
    private void ContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is ContextMenu && DataContext is SelectionObj)
            {
                ContextMenu cm = sender as ContextMenu;
                SelectionObj so = DataContext as SelectionObj;
                foreach(MenuItem mi in cm.Items.OfType<MenuItem>()) 
                {
                    if (mi.Tag is string) 
                    {
                        if ((string)mi.Tag == "Up")
                        {
                            if (so.Doc.ProductFilter.IndexOf(so) > 0)
                            {
                                mi.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                mi.Visibility = Visibility.Collapsed;
                            }
                        }
                        else if ((string)mi.Tag == "Down")
                        {
                            if (so.Doc.ProductFilter.IndexOf(so) < so.Doc.ProductFilter.Count - 1)
                            {
                                mi.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                mi.Visibility = Visibility.Collapsed;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Both radio buttons share this handler, and the sender is compared with RadioButton_Single to
    /// tell which one fired. Any other sender means multi mode. SingleSelection is only written
    /// when it actually changes.
    /// </summary>
    private void RadioButton_Checked(object sender, RoutedEventArgs e)
    {
        try
        {
            var selectionObj = DataContext as SelectionObj;
            if (selectionObj != null)
            {
                bool isSingleSelection = (sender == RadioButton_Single);
                if (selectionObj.SingleSelection != isSingleSelection)
                {
                    selectionObj.SingleSelection = isSingleSelection;
                }
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }
    #endregion
}
