/*
 * A WPF user control that edits the PlanogramSelectionObj held in its DataContext: its
 * classification level, its InOut flag and the option values chosen in a values popup with a text
 * filter. Handlers write changes into that object and then call PlanogramFilterChanged, which
 * notifies the object's Doc and runs UpdateOptions on the filters that follow it in
 * Doc.PlanogramFilter, so the order of that list matters. The dropFilter field is shared: the
 * filter text box fills it and the CollectionViewSource filter reads it. Closing the values popup
 * resets each option's Selected flag from Selections and clears the filter text. Every handler
 * catches its own exceptions, and all but one show them in a message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for PlanogramClassificationSelector.xaml
    /// </summary>
    public partial class PlanogramClassificationSelector : UserControl
    {
        /// <summary>
        /// Search terms split from the filter text box. An option stays visible only if its text
        /// contains every non-empty term, ignoring case.
        /// </summary>
        string[] dropFilter;


        #region INIT

        public PlanogramClassificationSelector()
        {
            InitializeComponent();

            // Starts as an empty array so CollectionViewSource_Filter accepts every item before
            // anything is typed; a null array would throw when Length is read.
            dropFilter = new string[] { };
        }

        #endregion


        #region EVENTS

        private void ChangeInOut_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only a double click (ClickCount of 2 or more) flips InOut; a single click does
                // nothing.
                if (e.ClickCount > 1 && DataContext is PlanogramSelectionObj)
                {
                    (DataContext as PlanogramSelectionObj).InOut = !(DataContext as PlanogramSelectionObj).InOut;
                }
            }
            catch(Exception x)
            {
                MessageBox.Show(x.Message);
            }            
        }

        private void JellyButton_ChangeLevel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The clicked button's Tag holds the classification name to apply.
                if (sender is FrameworkElement && DataContext is PlanogramSelectionObj)
                {
                    FrameworkElement btn = sender as FrameworkElement;
                    PlanogramSelectionObj selectionObj = DataContext as PlanogramSelectionObj;

                    if (btn.Tag is string)
                    {
                        string classif = (string)btn.Tag;

                        // A null, empty or non-string Tag leaves Classification unchanged, but the
                        // level popup below still closes.
                        if (!string.IsNullOrEmpty(classif))
                        {
                            selectionObj!.Classification = classif;
                        }
                    }
                }

                Popup_SelectLevel.IsOpen = false;
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message);
            }
        }

        private void Button_SelectLevel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Popup_SelectLevel.IsOpen = true;
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message);
            }
        }


        private void Button_ChangeValues_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if(sender is Button)
                {
                    Button btn = sender as Button;

                    if(btn.DataContext is PlanogramSelectionObj)
                    {
                        PlanogramSelectionObj selectionObj = btn.DataContext as PlanogramSelectionObj;

                        // A Planogram-level selection with nothing chosen yet, more than one
                        // option and single-select mode on is switched to multi-select before the
                        // values popup opens. If any of these conditions fails, the mode is left
                        // alone.
                        if(selectionObj != null && selectionObj.Classification == "Planogram" && selectionObj.Selections.Count == 0 && selectionObj.Options.Count > 1 && selectionObj.SingleSelection == true)
                        {
                            selectionObj.SingleSelection = false;
                        }
                    }
                }

                // The popup opens whether or not the mode switch above happened.
                Popup_Values.IsOpen = true;
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message);
            }
        }


        private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
        {
            try
            {
                if (e.Item is PlanogramSelectionObj.OptionObj)
                {
                    // Example: the text "ab cd" gives the terms ["ab","cd"]. The option "ABxCD" is
                    // accepted, and "ABx" is rejected because it lacks "cd". Items that are not
                    // options are always accepted.
                    e.Accepted = dropFilter.Length == 0 || dropFilter.All(s => string.IsNullOrEmpty(s) || ((PlanogramSelectionObj.OptionObj)e.Item).Option.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                else
                {
                    e.Accepted = true;
                }
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message);
            }
        }

        private void TextBox_FilterText_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (sender is TextBox)
                {
                    TextBox txt = sender as TextBox;

                    // Splitting on a single space turns repeated spaces into empty terms, which
                    // the filter skips. Clearing the box gives [""], which accepts everything.
                    dropFilter = txt.Text.Split(" ");
                }

                // The view of the ClassificationOptions resource has to be refreshed so the new
                // terms take effect. If that resource is missing or has no View yet, nothing is
                // refreshed.
                object? src = Resources["ClassificationOptions"];
                if (src != null && src is CollectionViewSource)
                {
                    CollectionViewSource catsView = src as CollectionViewSource;

                    if (catsView.View != null)
                    {
                        catsView.View.Refresh();
                    }
                }
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message);
            }
        }


        private void Grid_SelectValue_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // This handler acts only in single-selection mode. The clicked Grid's DataContext
                // is the option row that was clicked.
                if (DataContext is PlanogramSelectionObj && ((PlanogramSelectionObj)DataContext).SingleSelection == true && sender is Grid && ((Grid)sender).DataContext is PlanogramSelectionObj.OptionObj)
                {
                    PlanogramSelectionObj.OptionObj selectedOption = ((Grid)sender).DataContext as PlanogramSelectionObj.OptionObj;

                    PlanogramSelectionObj selectionObj = DataContext as PlanogramSelectionObj;

                    // If the clicked option is already the only selection, nothing is changed and
                    // no filter change is raised, but the popup still closes.
                    if(selectionObj.Selections.Count != 1 || selectionObj.Selections[0] != selectedOption.Option)
                    {
                        selectionObj.Selections.Clear();
                        selectionObj.Selections.Add(selectedOption.Option);

                        // Every other ticked option is unticked so the ticks match the single
                        // entry now in Selections; the clicked option's own flag is left as it is.
                        selectionObj.Options.Where(optn => optn.Selected == true && optn != selectedOption).ToList().ForEach(optn => { optn.Selected = false; });

                        PlanogramFilterChanged();
                    }

                    Popup_Values.IsOpen = false;
                }
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message);
            }
        }


        /// <summary>
        /// Raises the document-level change, then refreshes the options of the filters that come
        /// after this one.
        /// </summary>
        private void PlanogramFilterChanged()
        {
            try
            {
                if (DataContext is PlanogramSelectionObj)
                {
                    PlanogramSelectionObj selectionObj = (PlanogramSelectionObj)DataContext!;
                    selectionObj.Doc.PlanogramFilterChanged();

                    // Only the later filters are refreshed. Example: with four filters and this
                    // one at index 1, indices 2 and 3 get UpdateOptions. If this object was just
                    // removed from the list, IndexOf returns -1, the loop starts at 0 and every
                    // remaining filter is refreshed.
                    for (int indx = selectionObj.Doc.PlanogramFilter.IndexOf(selectionObj) + 1; indx < selectionObj.Doc.PlanogramFilter.Count; indx++)
                    {
                        selectionObj.Doc.PlanogramFilter[indx].UpdateOptions();
                    }
                }
                else if (MainWindow.SharedApp.SelectedDocument != null)
                {
                    MainWindow.SharedApp.SelectedDocument.PlanogramFilterChanged();
                }
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message);
            }
        }

        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is PlanogramSelectionObj)
                {
                    PlanogramSelectionObj selectionObj = DataContext as PlanogramSelectionObj;

                    // Collects the names of the ticked options, in the order of Options.
                    List<string> newSelections = selectionObj.Options.Where(fn => fn.Selected == true).Select(fn => fn.Option).ToList();

                    // The comparison is by count and then by position, so the same names in a
                    // different order count as a change. Example: Selections [A,B] against ticked
                    // [B,A] is treated as changed.
                    if(newSelections.Count != selectionObj.Selections.Count || Enumerable.Range(0, newSelections.Count).Any(indx => newSelections[indx] != selectionObj.Selections[indx]))
                    {
                        selectionObj.Selections.Clear();

                        // When every option is ticked, Selections is left empty. Example: with 3
                        // options all ticked, Selections stays empty, just as if none were ticked.
                        if(newSelections.Count < selectionObj.Options.Count)
                        {
                            newSelections.ForEach(s => { selectionObj.Selections.Add(s); });
                        }

                        PlanogramFilterChanged();
                    }
                }

                Popup_Values.IsOpen = false;
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message);
            }
        }

        private void Popup_Values_Closed(object sender, EventArgs e)
        {
            try
            {
                if (DataContext is PlanogramSelectionObj)
                {
                    PlanogramSelectionObj? selectObj = DataContext as PlanogramSelectionObj;

                    // GroupJoin pairs each option with the matching entries in Selections.
                    // Selected becomes true only if the option's text appears in Selections, so
                    // ticks made without pressing the green tick are dropped, and the all-ticked
                    // case from GreenTick_Click ends up with no ticks.
                    selectObj!.Options.GroupJoin(
                        selectObj.Selections,
                        o => o.Option,
                        s => s,
                        (o, s) => new { option = o, inSelections = s.Count() > 0 }
                        ).ToList().ForEach(fn => { fn.option.Selected = fn.inSelections; });

                    // Zero or one selection puts the control back in single-select mode; two or
                    // more keep it in multi-select.
                    selectObj.SingleSelection = selectObj.Selections.Count < 2;

                    // Setting the text also fires TextBox_FilterText_TextChanged, which resets
                    // dropFilter to a single empty term so the next popup shows every option.
                    TextBox_FilterText.Text = string.Empty;
                }
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message);
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if(sender is MenuItem && DataContext is PlanogramSelectionObj)
                {
                    MenuItem mi = sender as MenuItem;
                    PlanogramSelectionObj selectObj = DataContext as PlanogramSelectionObj;

                    if(mi.Tag is string)
                    {
                        string item = (string)mi.Tag;

                        switch(item)
                        {
                            case "Remove":
                                // After Remove, DataContext still holds the removed object, so
                                // PlanogramFilterChanged finds it at index -1 and refreshes every
                                // remaining filter.
                                selectObj.Doc.PlanogramFilter.Remove(selectObj);
                                PlanogramFilterChanged();
                            break;
                            case "Clear":
                                selectObj.Selections.Clear();
                                // Ticks are cleared as well as Selections so the popup does not
                                // show stale choices.
                                selectObj.Options.Where(optn => optn.Selected == true).ToList().ForEach(optn => { optn.Selected = false; });
                                PlanogramFilterChanged();
                            break;
                            case "Up":
                                // Moves the filter one place toward the start. Unlike the cases
                                // above, reordering refreshes every filter with UpdateOptions but
                                // does not call PlanogramFilterChanged.
                                if(selectObj.Doc.PlanogramFilter.IndexOf(selectObj) > 0)
                                {
                                    int indx = selectObj.Doc.PlanogramFilter.IndexOf(selectObj);

                                    selectObj.Doc.PlanogramFilter.RemoveAt(indx);
                                    selectObj.Doc.PlanogramFilter.Insert(indx - 1, selectObj);

                                    foreach(PlanogramSelectionObj filterObj in selectObj.Doc.PlanogramFilter)
                                    {
                                        filterObj.UpdateOptions();
                                    }
                                }
                            break;
                            case "Down":
                                // Moves the filter one place toward the end, under the same rules
                                // as Up.
                                if(selectObj.Doc.PlanogramFilter.IndexOf(selectObj) < selectObj.Doc.PlanogramFilter.Count - 1)
                                {
                                    int indx = selectObj.Doc.PlanogramFilter.IndexOf(selectObj);

                                    selectObj.Doc.PlanogramFilter.RemoveAt(indx);
                                    selectObj.Doc.PlanogramFilter.Insert(indx + 1, selectObj);

                                    foreach (PlanogramSelectionObj filterObj in selectObj.Doc.PlanogramFilter)
                                    {
                                        filterObj.UpdateOptions();
                                    }
                                }
                            break;
                        }
                    }
                }
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message);
            }
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                if(sender is ContextMenu && DataContext is PlanogramSelectionObj)
                {
                    ContextMenu cm = sender as ContextMenu;
                    PlanogramSelectionObj selectObj = DataContext as PlanogramSelectionObj;

                    // Up is hidden on the first filter and Down on the last; when there is only
                    // one filter, both are hidden. Menu items with other tags are left as they
                    // are.
                    foreach(MenuItem mi in cm.Items.OfType<MenuItem>())
                    {
                        if(mi.Tag is string)
                        {
                            if((string)mi.Tag == "Up")
                            {
                                if (selectObj.Doc.PlanogramFilter.IndexOf(selectObj) > 0)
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
                                if (selectObj.Doc.PlanogramFilter.IndexOf(selectObj) < selectObj.Doc.PlanogramFilter.Count - 1)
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
            catch (Exception x)
            {
                MessageBox.Show(x.Message);
            }
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                PlanogramSelectionObj? selectObj = DataContext as PlanogramSelectionObj;
                if (selectObj != null)
                {
                    // Both radio buttons share this handler, and which one raised the event
                    // decides the mode. SingleSelection is written only when it actually changes.
                    bool singleSel = sender == RadioButton_Single;
                    if (selectObj.SingleSelection != singleSel)
                    {
                        selectObj.SingleSelection = singleSel;
                    }
                }
            }
            catch (Exception x)
            {
                // Unlike the other handlers, errors here go to the shared app's ProcessError
                // instead of a message box.
                MainWindow.SharedApp.ProcessError(x);
            }
        }


        #endregion
    }
}
