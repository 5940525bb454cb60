/*
 * Handles clicks and popup closing for a settings window's editable lists: classification map
 * rows, table sort column indices, the SitePathsOneDrivePaths path pairs, and product matrices
 * with their data codes and display codes. Most handlers read the clicked Button's Tag as a
 * command string such as "Up", "Down", "Delete" or "Add", and its DataContext as the item to act
 * on. They find the owning collection either in a window-level collection or by walking up the
 * visual tree from the button. A product matrix is an ObservableCollection whose entries at
 * indices 0 to 3 hold the name, sizes, data codes and grouped data codes; every entry after index
 * 3 is a display code. The display-codes popup edits a separate copy of those trailing entries,
 * which is written back into the matrix only when the popup closes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using static System.Net.Mime.MediaTypeNames;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for SettingsEditor.xaml
    /// </summary>
    public partial class SettingsEditor : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Adds one row to a classification map group. The first of the five source classifications
        /// not yet used as a row's String1 is chosen, in list order. Once all five are present, the
        /// lowest unused number from 1 to 50 is chosen instead. For example, with Category and
        /// Sub-Category present, Manufacturer is added; with all five present and rows "1" and "2"
        /// already used, "3" is added.
        /// </summary>
        private void Button_AddClassMapItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button b && b.DataContext is StringStringObsStringString ssoss)
                {
                    List<string> minimalSourceClassifications = [
                        "Category",
                        "Sub-Category",
                        "Manufacturer",
                        "Supplier",
                        "Brand",
                        ];
                    // The list order decides which missing name comes first, so reordering it
                    // changes which classification a new row gets.
                    if (minimalSourceClassifications.Any(fn => !ssoss.StringStrings.Any(ss => ss.String1 == fn)))
                    {
                        string firstMinimal = minimalSourceClassifications.First(fn => !ssoss.StringStrings.Any(ss => ss.String1 == fn));
                        // New rows get the localised Spanner classification text as their second
                        // string, which the user can then edit.
                        ssoss.StringStrings.Add(new StringStringObj(firstMinimal, $"Spanner {SpannerLanguage.Classification}"));
                    }
                    else
                    {
                        int i = 1; //current integer
                        int minInt = -1; //this doesn't correspond to "minimum" necessarily
                        // The loop stops at the first number no row uses as String1. If 1 through
                        // 50 are all taken, i reaches 51 and minInt stays -1.
                        while (i < 51 && minInt == -1)
                        {
                            if (!ssoss.StringStrings.Any(ss => ss.String1 == i.ToString()))
                            {
                                minInt = i;
                            }
                            else
                            {
                                i++;
                            }
                        }
                        // With minInt still -1, all fifty numbered slots are used and the click
                        // adds nothing.
                        if (minInt > -1)
                        {
                            ssoss.StringStrings.Add(new StringStringObj(minInt.ToString(), $"Spanner {SpannerLanguage.Classification}"));
                        }
                    }
                }
            }
            catch { }
        }

        private void Button_MoveClassMap_Click(object sender, RoutedEventArgs e)
        {
            try
            {

            }
            catch { }
        }
        /// <summary>
        /// Moves a classification map row up or down, or deletes it. The owning group is found by
        /// searching PSAExportClassificationsMap for the group that contains the row, so a row in
        /// no group is ignored.
        /// </summary>
        private void Button_MoveClassMapItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button b && b.DataContext is StringStringObj ss
                    && b.Tag is string direction
                    && PSAExportClassificationsMap.FirstOrDefault(fn => fn.StringStrings.Contains(ss)) is StringStringObsStringString ssoss)
                {
                    // Removing and then reinserting at index plus or minus one swaps the row with
                    // its neighbour. Example: in [A,B,C], moving B down removes it to give [A,C],
                    // then inserts at 2 to give [A,C,B].
                    int index = ssoss.StringStrings.IndexOf(ss);
                    switch (direction)
                    {
                        case "Up":
                            // The first row cannot move up and the last cannot move down; those
                            // clicks do nothing.
                            if (index > 0)
                            {
                                ssoss.StringStrings.Remove(ss);
                                ssoss.StringStrings.Insert(index - 1, ss);
                            }
                            break;
                        case "Down":
                            if (index < ssoss.StringStrings.Count - 1)
                            {
                                ssoss.StringStrings.Remove(ss);
                                ssoss.StringStrings.Insert(index + 1, ss);
                            }
                            break;
                        case "Delete":
                            ssoss.StringStrings.Remove(ss);
                            break;
                    }
                }
            }
            catch { }
        }
        private void JellyButton_DefaultPSAExportMap_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Setting SelectedIndex to -1 leaves the export map combo box with no selected
                // item.
                ComboBox_SelectedExportMap.SelectedIndex = -1;
            }
            catch { }
        }

        private void JellyButton_AddSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Errors raised while loading are passed to the shared error handler instead of
                // being dropped.
                LoadSettingsFromFile(false);
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        
        /// <summary>
        /// Moves or deletes an entry in a table definition's SortColumnIndices from a row inside a
        /// popup. The row's position is used as an index into SortColumnIndices, so the popup's
        /// items must line up one to one with that list.
        /// </summary>
        private void Button_MoveTableSort_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button b
                    && b.Parent is StackPanel sp
                    && b.Tag is not null
                    && b.Tag is string direction)
                {
                    // Walks up a fixed chain from the row's StackPanel: ContentPresenter, items
                    // panel StackPanel, ItemsPresenter, Border, ItemsControl, Grid, Popup. The
                    // popup's PlacementTarget button carries the TableDefinitionObj as its
                    // DataContext. If any link differs from this template layout, the click does
                    // nothing.
                    if (VisualTreeHelper.GetParent(sp) is DependencyObject contentPresenterDO
                        && contentPresenterDO is ContentPresenter contentPresenter
                        && VisualTreeHelper.GetParent(contentPresenter) is DependencyObject stackPanelDO
                        && stackPanelDO is StackPanel stackPanel
                        && VisualTreeHelper.GetParent(stackPanel) is DependencyObject itemsPresenterDO
                        && itemsPresenterDO is ItemsPresenter itemsPresenter
                        && itemsPresenter.Parent is Border border
                        && VisualTreeHelper.GetParent(border) is DependencyObject itemsControlDO
                        && itemsControlDO is ItemsControl itemsControl
                        && itemsControl.Parent is Grid grid
                        && grid.Parent is Popup popup
                        && popup.PlacementTarget is Button popupButton
                        )
                    {
                        // IndexFromContainer returns -1 when the presenter is not one of this
                        // ItemsControl's containers, and the next check skips that case.
                        int popIndex = itemsControl.ItemContainerGenerator.IndexFromContainer(contentPresenter);
                        if (popIndex > -1 && popupButton.DataContext is not null)
                        {
                            if (popupButton.DataContext is TableDefinitionObj tableDefine)
                            {
                                switch (direction)
                                {
                                    case "Up":
                                        if (popIndex > 1) //minimum is 1, which indicates table definition won't change
                                        {
                                            // Moving by position instead of by value keeps the
                                            // right entry when the same column index appears more
                                            // than once, because Remove would take the first
                                            // match.
                                            int dex = tableDefine.SortColumnIndices[popIndex];
                                            tableDefine.SortColumnIndices.RemoveAt(popIndex);
                                            tableDefine.SortColumnIndices.Insert(popIndex - 1, dex);
                                        }
                                        break;
                                    case "Down":
                                        if (popIndex < tableDefine.SortColumnIndices.Count - 1)
                                        {
                                            int dex = tableDefine.SortColumnIndices[popIndex];
                                            tableDefine.SortColumnIndices.RemoveAt(popIndex);
                                            tableDefine.SortColumnIndices.Insert(popIndex + 1, dex);
                                        }
                                        break;
                                    case "Delete":
                                        // RemoveAt throws if popIndex is past the end of the list;
                                        // the catch below then reports it.
                                        tableDefine.SortColumnIndices.RemoveAt(popIndex);
                                        break;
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
        /// Edits SitePathsOneDrivePaths. "Add" appends an empty pair whatever the button's
        /// DataContext is. The other commands need the button to be bound to an existing pair.
        /// </summary>
        private void Button_MoveSharePointSync_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button b
                    && b.Tag is not null
                    && b.Tag is string direction)
                {
                    if (direction == "Add")
                    {
                        // Both strings start empty, so the user fills them in afterwards in the
                        // row.
                        SitePathsOneDrivePaths.Add(new(string.Empty, string.Empty));
                    }
                    else if (b.DataContext is StringStringObj ss)
                    {
                        var index = SitePathsOneDrivePaths.IndexOf(ss);
                        switch(direction)
                        {
                            case "Delete":
                                SitePathsOneDrivePaths.Remove(ss);
                                break;
                            case "Up":
                                if (index > 0)
                                {
                                    SitePathsOneDrivePaths.Remove(ss);
                                    SitePathsOneDrivePaths.Insert(index - 1, ss);
                                }
                                break;
                            case "Down":
                                if (index < SitePathsOneDrivePaths.Count - 1)
                                {
                                    SitePathsOneDrivePaths.Remove(ss);
                                    SitePathsOneDrivePaths.Insert(index + 1, ss);
                                }
                                break;
                            case "Insert":
                                // "Insert" puts an empty pair directly after the clicked row, not
                                // at the end of the list.
                                SitePathsOneDrivePaths.Insert(index + 1, new(string.Empty, string.Empty));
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
        /// Builds a new product matrix with the four fixed entries later handlers rely on. Index 0
        /// holds the name label, index 1 the sizes, index 2 the data codes and index 3 the grouped
        /// data codes. It starts with no display codes.
        /// </summary>
        private void Button_NewProductMatrix_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var pm = new ObservableCollection<StringStringObsStringString>();
                pm.Add(new StringStringObsStringString()
                {
                    S1 = SpannerLanguage.Product + " " + SpannerLanguage.Matrix + " " + SpannerLanguage.Name
                });
                // The sizes entry keeps its values in S1 and S2 and also holds one row in its
                // StringStrings list.
                pm.Add(new StringStringObsStringString()
                {
                    S1 = $"120", S2 = "180", StringStrings = [new StringStringObj("120",string.Empty)]
                }); //sizes

                // Index 2 starts empty; Button_ProductMatrixAddDataCode_Click adds to it for
                // "DataCode".
                pm.Add(new StringStringObsStringString()
                {
                    S1 = string.Empty, S2 = string.Empty, StringStrings = []
                });
                // Index 3 starts empty; it receives rows for "GroupedDataCode".
                pm.Add(new StringStringObsStringString()
                {
                    S1 = string.Empty, S2 = string.Empty, StringStrings = []
                });
                ProductMatrices.Add(pm);
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Handles three kinds of row, chosen by the button's DataContext type. A whole matrix
        /// moves within ProductMatrices, a data code row moves within its matrix's index 2 or 3
        /// list, and a display code entry moves within the list its ItemsControl shows.
        /// </summary>
        private void Button_MoveProductMatrix_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                if (sender is Button b
                    && b.Tag is not null
                    && b.Tag is string direction)
                {
                    if (b.DataContext is ObservableCollection<StringStringObsStringString> pm)
                    {
                        // IndexOf gives -1 for a matrix not in ProductMatrices. Every branch
                        // guards against that, so such a click changes nothing.
                        int index = ProductMatrices.IndexOf(pm);
                        switch (direction)
                        {
                            case "Up":
                                if (index > 0)
                                {
                                    {
                                        ProductMatrices.Remove(pm);
                                        ProductMatrices.Insert(index - 1, pm);
                                    }
                                }
                                break;
                            case "Down":
                                if (index > -1 && index < ProductMatrices.Count - 1)
                                {
                                    ProductMatrices.Remove(pm);
                                    ProductMatrices.Insert(index + 1, pm);
                                }
                                break;
                            case "Delete":
                                if (index > -1)
                                {
                                    ProductMatrices.Remove(pm);
                                }
                                break;

                        }

                    }
                    else if (b.DataContext is StringStringObj ss &&
                        (ProductMatrices.Any(pm => pm[2].StringStrings.Contains(ss))
                        ? ProductMatrices.First(pm => pm[2].StringStrings.Contains(ss))[2].StringStrings
                        : ProductMatrices.Any(pm => pm[3].StringStrings.Contains(ss))
                        ? ProductMatrices.First(pm => pm[3].StringStrings.Contains(ss))[3].StringStrings
                        : null)
                        is ObservableCollection<StringStringObj> relevantList)
                    {
                        // The conditional above searches every matrix's data code list (index 2)
                        // first, then every grouped list (index 3). The first matrix containing
                        // the row supplies the list. If none contains it, the pattern fails and
                        // this branch is skipped.
                        int index = relevantList.IndexOf(ss);
                        switch (direction)
                        {
                            case "Up":
                                if (index > 0)
                                {
                                    {
                                        relevantList.Remove(ss);
                                        relevantList.Insert(index - 1, ss);
                                    }
                                }
                                break;
                            case "Down":
                                if (index > -1 && index < relevantList.Count - 1)
                                {
                                    relevantList.Remove(ss);
                                    relevantList.Insert(index + 1, ss);
                                }
                                break;
                            case "Delete":
                                if (index > -1)
                                {
                                    relevantList.Remove(ss);
                                }
                                break;
                        }

                    }
                    else if (b.DataContext is StringStringObsStringString pmItemData &&
                        b.Parent is StackPanel pmItemDatacSP)
                    {
                        // Display code rows sit one StackPanel deeper when the item template wraps
                        // them, so that extra level is skipped before matching the container
                        // chain.
                        DependencyObject creator = VisualTreeHelper.GetParent(pmItemDatacSP);
                        if (creator is not null && creator is StackPanel) //itemscontrol has a stackpanel as item template
                        {
                            creator = VisualTreeHelper.GetParent(creator);
                        }
                        // The chain ends at the ItemsControl whose ItemsSource is the list to
                        // edit. For the display-codes popup, that list is the copy set when the
                        // popup opened, so moves reach the matrix only when the popup closes.
                        if (creator is not null
                            && creator is ContentPresenter cp
                         && VisualTreeHelper.GetParent(cp) is DependencyObject cpParent
                         && cpParent is StackPanel sp
                         && VisualTreeHelper.GetParent(sp) is DependencyObject spParent
                         && spParent is ItemsPresenter ip
                         && ip.Parent is Border border
                         && VisualTreeHelper.GetParent(border) is DependencyObject borderParent
                         && borderParent is ItemsControl ic
                         && ic.ItemsSource is ObservableCollection<StringStringObsStringString> theList
                        )
                        {
                            int index = theList.IndexOf(pmItemData);
                            switch (direction)
                            {
                                case "Up":
                                    if (index > 0)
                                    {
                                        {
                                            theList.Remove(pmItemData);
                                            theList.Insert(index - 1, pmItemData);
                                        }
                                    }
                                    break;
                                case "Down":
                                    if (index > -1 && index < theList.Count - 1)
                                    {
                                        theList.Remove(pmItemData);
                                        theList.Insert(index + 1, pmItemData);
                                    }
                                    break;
                                case "Delete":
                                    if (index > -1)
                                    {
                                        theList.Remove(pmItemData);
                                    }
                                    break;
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
        /// Opens the popup whose string Tag matches the button's Tag. It is found among the Popup
        /// children of the StackPanel generated for this matrix in ItemsControl_ProductMatrices. If
        /// the container has not been generated, ContainerFromItem yields null and nothing opens.
        /// </summary>
        private void Button_OpenProductMatrixPopup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button b
                    && b.Tag is not null
                    && b.Tag is string popName
                    && b.DataContext is ObservableCollection<StringStringObsStringString> pm
                    && ItemsControl_ProductMatrices.ItemContainerGenerator.ContainerFromItem(pm) is DependencyObject creatorDO
                    && creatorDO is ContentPresenter cp
                    && VisualTreeHelper.GetChildrenCount(cp) > 0
                    && VisualTreeHelper.GetChild(cp, 0) is DependencyObject childDO
                    && childDO is StackPanel childSP
                    && childSP.Children.OfType<Popup>().
                        Where(fn => fn.Tag is string).
                        ToList() is List<Popup> popList
                    && popList.FirstOrDefault(p => (string)p.Tag == popName) is var pop
                    )
                {
                    // The display-codes popup is given a fresh copy of the matrix's trailing
                    // entries each time it opens. This way, edits made in the popup do not touch
                    // the matrix until Popup_DisplayCodes_Closed writes them back.
                    if (popName == "DisplayCodes")
                    {
                        //reset list by pulling in values after the first four
                        if (pop.Child is StackPanel sp
                            && sp.Children.OfType<ItemsControl>().FirstOrDefault() is ItemsControl ic)
                        {
                            var newDisplayCodes = new ObservableCollection<StringStringObsStringString>();
                            // Starting at 4 skips the four fixed entries. For example, a matrix of
                            // 6 entries gives a copy holding pm[4] and pm[5].
                            for (int i = 4; i < pm.Count; i++)
                            {
                                newDisplayCodes.Add(pm[i]);
                            }
                            // Replacing ItemsSource discards any unsaved copy from an earlier
                            // opening.
                            ic.ItemsSource = newDisplayCodes;
                        }
                    }
                    // The "is var pop" pattern above always matches, so pop may be null when no
                    // popup has the requested Tag.
                    if (pop is not null)
                    {
                        pop.IsOpen = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Adds a new code row chosen by the button's Tag. "DataCode" appends to index 2 of the
        /// matrix and "GroupedDataCode" to index 3, both with localised placeholder text.
        /// "DisplayCode" appends to the list shown by the popup's ItemsControl.
        /// </summary>
        private void Button_ProductMatrixAddDataCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button b
                    && b.DataContext is ObservableCollection<StringStringObsStringString> pm
                    && b.Tag is not null
                    && b.Tag is string colType
                    )
                {
                    switch (colType)
                    {
                        case "DataCode":
                            pm[2].StringStrings.Add(new StringStringObj(SpannerLanguage.ID, SpannerLanguage.Source + "_" + SpannerLanguage.Data + "_" + SpannerLanguage.Code));
                            break;
                        case "GroupedDataCode":
                            pm[3].StringStrings.Add(new StringStringObj(SpannerLanguage.ID, SpannerLanguage.Grouped + " " + SpannerLanguage.Data + " " + SpannerLanguage.Code));
                            break;
                        case "DisplayCode":
                            // The display code goes into the popup's working copy, found as the
                            // first ItemsControl in the button's grandparent StackPanel. It joins
                            // the matrix only when the popup closes.
                            if (b.Parent is StackPanel sp
                                && sp.Parent is StackPanel parSP
                                && parSP.Children.OfType<ItemsControl>().FirstOrDefault() is ItemsControl ic
                                && ic.ItemsSource is ObservableCollection<StringStringObsStringString> codeList)
                            {
                                // StringStrings is given an empty collection so later edits to the
                                // new display code have a list to add to.
                                StringStringObsStringString newCol = new()
                                {
                                    S1 = SpannerLanguage.Display,
                                    S2 = SpannerLanguage.Bar + " " + SpannerLanguage.Colour,
                                    StringStrings = new()
                                };

                                codeList.Add(newCol);

                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Writes the popup's edited display codes back into the matrix bound to the popup. The
        /// matrix is cut back to its four fixed entries, then every working-copy item is appended
        /// in its current order. Example: a matrix of 6 entries with a copy edited down to 3 ends
        /// with 7 entries.
        /// </summary>
        private void Popup_DisplayCodes_Closed(object sender, EventArgs e)
        {
            try
            {
                if (sender is Popup p
                    && p.DataContext is ObservableCollection<StringStringObsStringString> pmCollection
                    && p.Child is StackPanel sp
                    && sp.Children.OfType<ItemsControl>().FirstOrDefault() is ItemsControl ic
                    && ic.ItemsSource is ObservableCollection<StringStringObsStringString> itemList
                    )
                {
                    // Removing from the end keeps indices 0 to 3 intact. A matrix with four or
                    // fewer entries is left as it is before the append.
                    while (pmCollection.Count > 4)
                    {
                        pmCollection.RemoveAt(pmCollection.Count - 1);
                    }
                    // The order of the working copy becomes the order of display codes in the
                    // matrix, so moves made in the popup take effect here.
                    foreach (var item in itemList)
                    {
                        pmCollection.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Puts the text from ProductMatrixSettingsString for the clicked matrix on the clipboard.
        /// A failure to set the clipboard is reported through the shared error handler.
        /// </summary>
        private void Button_CopyProductMatrixSettingsString_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button b && b.DataContext is ObservableCollection<StringStringObsStringString> thisPM)
                {
                    Clipboard.SetText(ProductMatrixSettingsString(thisPM));
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
