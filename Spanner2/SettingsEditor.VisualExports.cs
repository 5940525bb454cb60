using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for SettingsEditor.xaml
    /// </summary>
    public partial class SettingsEditor : Window
    {
        /// <summary>
        /// When a column's tooltip opens, it fills a TextBlock tagged "TextBlockCode" with a
        /// spreadsheet-style letter taken from the column's position in editTable.Columns. The text
        /// is computed when the tooltip opens, not bound, so it always matches the current column
        /// order.
        /// </summary>
        private void ToolTip_TableColumnName_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ToolTip)
                {
                    ToolTip tt = (sender as ToolTip)!;
                    // The tooltip's Content must be a StackPanel and its DataContext the
                    // TableColumnObj it describes, otherwise nothing is written.
                    if (tt.Content is StackPanel sp && tt.DataContext is TableColumnObj twp)
                    {
                        // Only direct TextBlock children of the panel whose Tag is exactly the
                        // string "TextBlockCode" are collected; nested TextBlocks are not
                        // searched.
                        List<TextBlock> listTbx = ((StackPanel)sp).Children.OfType<TextBlock>().Where(tbx =>
                        {
                            return tbx.Tag != null && tbx.Tag is string str && (string)tbx.Tag == "TextBlockCode";
                        }).ToList();
                        // Exactly one marked TextBlock is required, and the column must still
                        // belong to editTable; with zero or several matches the tooltip is left
                        // unchanged.
                        if (listTbx.Count == 1 && editTable != null && editTable.Columns.Contains(twp))
                        {
                            int i = editTable.Columns.IndexOf(twp);
                            // 65 is the character code of 'A', so the index maps straight to a
                            // letter: column index 0 gives "A" and index 2 gives "C".
                            listTbx.First().Text = ((char)(65 + i)).ToString();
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
        /// Handles the add, move, delete and insert buttons for whole visual exports in the
        /// VisualExports list. "Add" needs no DataContext because it appends at the end. The other
        /// tags act on the VisualExportObj bound to the button's row.
        /// </summary>
        private void Button_MoveVisualExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button b = (sender as Button)!;
                    if (b.Tag != null && b.Tag is string)
                    {
                        string tag = (string)b.Tag;
                        if (tag == "Add")
                        {
                            // Builds a name that is not yet used, made of the localized export
                            // word plus the smallest free number from 1 upward. For example, if
                            // "<word> 1" and "<word> 2" exist, the loop stops at 3. If only
                            // "<word> 2" exists, the result is 1.
                            string newExportName = SpannerLanguage.Export;
                            int exportNo = 1;
                            while (VisualExports.Any(ve => ve.Name == newExportName + " " + exportNo))
                            {
                                exportNo++;
                            }
                            // New exports start with Type "PPT", PageSize "16:9" and whatever
                            // defaults VisualExportObj itself gives its other members.
                            VisualExports.Add(new VisualExportObj { Name = newExportName + " " + exportNo, Type = "PPT", PageSize = "16:9" });
                        }
                        else if (tag == "Up" && b.DataContext is VisualExportObj)
                        {
                            VisualExportObj ve = (VisualExportObj)b.DataContext;
                            // Moving up is done by Remove followed by Insert at i - 1. Removal
                            // shifts later items down, so for [A,B,C], moving C (i=2) gives [A,B]
                            // and then [A,C,B]. If i is 0 (already first) or -1 (not found),
                            // nothing happens.
                            int i = VisualExports.IndexOf(ve);
                            if (i > 0)
                            {
                                VisualExports.Remove(ve);
                                VisualExports.Insert(i - 1, ve);
                            }
                        }
                        else if (tag == "Down" && b.DataContext is VisualExportObj)
                        {
                            VisualExportObj ve = (VisualExportObj)b.DataContext;
                            int i = VisualExports.IndexOf(ve);
                            // The item must be found (i > -1) and must not be last. Moving A (i=0)
                            // in [A,B,C] first removes it, giving [B,C], and then inserts it at 1,
                            // giving [B,A,C].
                            if (i > -1 && i < VisualExports.Count - 1)
                            {
                                VisualExports.Remove(ve);
                                VisualExports.Insert(i + 1, ve);
                            }
                        }
                        else if (tag == "Delete" && b.DataContext is VisualExportObj)
                        {
                            VisualExportObj ve = (VisualExportObj)b.DataContext;
                            // Remove is only attempted when the export is actually in the list, so
                            // a stale button leaves the list untouched.
                            if (VisualExports.IndexOf(ve) > -1)
                            {
                                VisualExports.Remove(ve);
                            }
                        }
                        else if (tag == "Insert" && b.DataContext is VisualExportObj)
                        {
                            VisualExportObj ve = (VisualExportObj)b.DataContext;
                            // Insert places a fresh export directly after the clicked one, using
                            // the same smallest-free-number naming as "Add".
                            int i = VisualExports.IndexOf(ve);
                            if (i > -1)
                            {
                                string newExportName = SpannerLanguage.Export;
                                int exportNo = 1;
                                // This lambda parameter shadows the outer ve only inside the
                                // lambda; the outer ve is still the clicked export used for the
                                // index above.
                                while (VisualExports.Any(ve => ve.Name == newExportName + " " + exportNo))
                                {
                                    exportNo++;
                                }
                                VisualExports.Insert(i + 1, new VisualExportObj { Name = newExportName + " " + exportNo, Type = "PPT", PageSize = "16:9" });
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
        /// Opens the pages popup of one export by locating that export's generated item container
        /// in ItemsControl_VisualExports and finding a Popup in its template root.
        /// </summary>
        private void Button_OpenPages_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button b = (sender as Button)!;
                    if (b.DataContext is VisualExportObj)
                    {
                        VisualExportObj ve = (b.DataContext as VisualExportObj)!;
                        // ContainerFromItem returns the element the ItemsControl generated to host
                        // the item, or null if no container exists for it yet. The code expects a
                        // ContentPresenter.
                        DependencyObject visualItem = ItemsControl_VisualExports.ItemContainerGenerator.ContainerFromItem(ve);
                        if (visualItem != null && visualItem is ContentPresenter cp)
                        {
                            if (VisualTreeHelper.GetChildrenCount(visualItem) > 0)
                            {
                                // Child 0 of the ContentPresenter is the root of the item
                                // template. Despite the variable name, the code requires it to be
                                // a Grid and searches only that Grid's direct children.
                                DependencyObject stackPanel = VisualTreeHelper.GetChild(cp, 0);
                                if (stackPanel is Grid gridInStack)
                                {
                                    // Only the first Popup among the Grid's direct children is
                                    // opened; if the Grid has none, the click does nothing.
                                    if (gridInStack.Children.OfType<Popup>().Count() > 0)
                                    {
                                        gridInStack.Children.OfType<Popup>().First().IsOpen = true;
                                    }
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
        /// Handles page-level buttons inside an export: adding a page to the export and moving,
        /// deleting or inserting pages. ve must hold the owning export before any page operation
        /// can run.
        /// </summary>
        private void Button_MovePages_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button b = (sender as Button)!;
                    if (b.Tag != null && b.Tag is string)
                    {
                        string tag = (string)b.Tag;
                        VisualExportObj? ve = null;
                        // Buttons at export level carry the VisualExportObj directly as
                        // DataContext, and the "Add" branch below relies on this.
                        if (b.DataContext is VisualExportObj)
                        {
                            ve = (VisualExportObj)b.DataContext;
                        }
                        else if (b.Parent is Grid)
                        {
                            Grid gr = (b.Parent as Grid)!;
                            if (gr.Parent is StackPanel)
                            {
                                DependencyObject? dp = VisualTreeHelper.GetParent((StackPanel)gr.Parent);
                                if (dp is ContentPresenter)
                                {
                                    DependencyObject? dpp = VisualTreeHelper.GetParent((ContentPresenter)dp);
                                    if (dpp is StackPanel && ((StackPanel)dpp).DataContext is VisualExportObj)
                                    {
                                        ve = ((StackPanel)dpp).DataContext as VisualExportObj;
                                    }
                                }
                            }
                        }
                        // "Add" only runs when the DataContext is the export, and in that case ve
                        // was set in the first branch, so the null-forgiving ve! is backed by the
                        // same condition.
                        if (tag == "Add" && b.DataContext is VisualExportObj)
                        {
                            // A new page starts as an empty segment list appended after the
                            // existing pages.
                            ve!.Pages.Add(new ObservableCollection<SegmentExportObj>());
                        }
                        else if (tag == "Up" && b.DataContext is ObservableCollection<SegmentExportObj> && ve != null)
                        {
                            ObservableCollection<SegmentExportObj> page = (b.DataContext as ObservableCollection<SegmentExportObj>)!;
                            // Same Remove-then-Insert move as for exports, applied to ve.Pages;
                            // the first page cannot move up.
                            int i = ve.Pages.IndexOf(page);
                            if (i > 0)
                            {
                                ve.Pages.Remove(page);
                                ve.Pages.Insert(i - 1, page);
                            }
                        }
                        else if (tag == "Down" && b.DataContext is ObservableCollection<SegmentExportObj> && ve != null)
                        {
                            ObservableCollection<SegmentExportObj> page = (b.DataContext as ObservableCollection<SegmentExportObj>)!;
                            int i = ve.Pages.IndexOf(page);
                            // A page moves down only when it is found and is not the last page.
                            if (i > -1 && i < ve.Pages.Count - 1)
                            {
                                ve.Pages.Remove(page);
                                ve.Pages.Insert(i + 1, page);
                            }
                        }
                        else if (tag == "Delete" && b.DataContext is ObservableCollection<SegmentExportObj> && ve != null)
                        {
                            // Deletion is done by index with RemoveAt, after IndexOf has confirmed
                            // the page is part of this export.
                            int i = ve.Pages.IndexOf((ObservableCollection<SegmentExportObj>)b.DataContext);
                            if (i > -1)
                            {
                                ve.Pages.RemoveAt(i);
                            }
                        }
                        else if (tag == "Insert" && b.DataContext is ObservableCollection<SegmentExportObj> && ve != null)
                        {
                            int i = ve.Pages.IndexOf((ObservableCollection<SegmentExportObj>)b.DataContext);
                            if (i > -1)
                            {
                                // Inserts a new empty page directly after the clicked one.
                                ve.Pages.Insert(i + 1, new ObservableCollection<SegmentExportObj>());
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
        /// Opens the first Popup among the direct children of the button's logical parent
        /// StackPanel. If the parent is not a StackPanel, or it holds no Popup, nothing happens.
        /// </summary>
        private void Button_EditPage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button b = (sender as Button)!;
                    if (b.Parent is StackPanel)
                    {
                        StackPanel sp = (b.Parent as StackPanel)!;
                        if (sp.Children.OfType<Popup>().Count() > 0)
                        {
                            sp.Children.OfType<Popup>().First().IsOpen = true;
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
        /// Climbs from fe until it reaches the first ContentPresenter ancestor, then returns that
        /// presenter's parent; it returns null if the climb ends before reaching a presenter.
        /// Inside an ItemsControl, the result is the element that hosts the generated items, whose
        /// DataContext is what the caller inspects. The start element itself is never tested, only
        /// its ancestors.
        /// </summary>
        private FrameworkElement? ParentOfContentPresenterAncestor(FrameworkElement fe)
        {
            FrameworkElement? parentElement = ParentOf(fe);
            while (parentElement != null)
            {
                if (parentElement is ContentPresenter)
                {
                    // Both branches below return, so the search always stops at the first
                    // ContentPresenter found, even when that presenter has no FrameworkElement
                    // parent.
                    FrameworkElement? fel = ParentOf((ContentPresenter)parentElement);
                    if (fel != null)
                    {
                        return fel;
                    }
                    else
                    {
                        return null;
                    }
                }
                parentElement = ParentOf(parentElement);
            }
            return null;
        }
        /// <summary>
        /// Returns the logical Parent when it is a FrameworkElement and otherwise falls back to the
        /// visual parent. This lets the climb continue through template-generated elements that
        /// have a visual parent but no logical one. The result is null when neither parent is a
        /// FrameworkElement.
        /// </summary>
        private FrameworkElement? ParentOf(FrameworkElement fe)
        {
            if (fe.Parent != null && fe.Parent is FrameworkElement)
            {
                return (FrameworkElement)fe.Parent;
            }
            else
            {
                DependencyObject? parentElement = VisualTreeHelper.GetParent(fe);
                if (parentElement != null && parentElement is FrameworkElement)
                {
                    return (FrameworkElement)parentElement;
                }
            }
            return null;
        }
        /// <summary>
        /// Handles segment buttons inside a page. "Add" runs on the page (a list of segments). The
        /// other tags run on one SegmentExportObj and need both the page containing it and the
        /// export that owns that page.
        /// </summary>
        private void Button_PageElement_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button b = (sender as Button)!;
                    if (b.Tag != null && b.Tag is string)
                    {
                        string tag = (string)b.Tag;
                        if (tag == "Add" && b.DataContext is ObservableCollection<SegmentExportObj>)
                        {
                            // The element above the page's ContentPresenter is expected to carry
                            // the owning VisualExportObj. The new segment is built with that
                            // export passed to its constructor.
                            FrameworkElement? fec = ParentOfContentPresenterAncestor(b);
                            if (fec != null && fec is FrameworkElement && fec.DataContext is VisualExportObj)
                            {
                                (b.DataContext as ObservableCollection<SegmentExportObj>)!.Add(new SegmentExportObj((VisualExportObj)fec.DataContext));
                            }
                        }
                        else if (b.DataContext is SegmentExportObj)
                        {
                            SegmentExportObj se = (b.DataContext as SegmentExportObj)!;
                            // Two climbs are needed. The first ContentPresenter ancestor of the
                            // button leads to the element holding the page, and from that element
                            // a second climb leads to the element holding the export. If either
                            // DataContext has the wrong type, the click does nothing.
                            FrameworkElement? fepage = ParentOfContentPresenterAncestor(b);
                            if (fepage != null && fepage is FrameworkElement && fepage.DataContext is ObservableCollection<SegmentExportObj>)
                            {
                                FrameworkElement? feve = ParentOfContentPresenterAncestor(fepage);
                                if (feve != null && feve is FrameworkElement && feve.DataContext is VisualExportObj)
                                {
                                    VisualExportObj? ve = feve.DataContext as VisualExportObj;
                                    ObservableCollection<SegmentExportObj> page = (fepage.DataContext as ObservableCollection<SegmentExportObj>)!;
                                    int i = page.IndexOf(se);
                                    // The segment must still be in the page. "Up" at index 0 or
                                    // "Down" on the last segment matches no branch and is ignored.
                                    if (i > -1)
                                    {
                                        if (tag == "Up" && i > 0)
                                        {
                                            page.Remove(se);
                                            page.Insert(i - 1, se);
                                        }
                                        else if (tag == "Down" && i < page.Count - 1)
                                        {
                                            page.Remove(se);
                                            page.Insert(i + 1, se);
                                        }
                                        else if (tag == "Insert")
                                        {
                                            // The inserted segment is built with the owning
                                            // export, like segments made by "Add".
                                            page.Insert(i + 1, new SegmentExportObj(ve!));
                                        }
                                        else if (tag == "Delete")
                                        {
                                            page.Remove(se);
                                        }
                                    }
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
        /// Opens the first Popup that shares the button's logical parent StackPanel, in the same
        /// way as the page-editing button.
        /// </summary>
        private void Button_EditSpecifications_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button b = (sender as Button)!;
                    if (b.Parent is StackPanel)
                    {
                        StackPanel sp = (b.Parent as StackPanel)!;
                        if (sp.Children.OfType<Popup>().Count() > 0)
                        {
                            sp.Children.OfType<Popup>().First().IsOpen = true;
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
        /// Handles the specification rows of a segment. "Add" appends an empty StringStringObj to
        /// the segment's Specifications. The other tags find the segment by climbing the tree from
        /// the clicked row.
        /// </summary>
        private void Button_MoveSpecification_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button b = (sender as Button)!;
                    if (b.Tag != null && b.Tag is string)
                    {
                        string tag = (string)b.Tag;
                        if (tag == "Add" && b.DataContext is SegmentExportObj)
                        {
                            ((SegmentExportObj)b.DataContext).Specifications.Add(new StringStringObj());
                        }
                        else if (b.DataContext is StringStringObj && b.Parent is Grid && ((Grid)b.Parent).Parent is StackPanel)
                        {
                            StringStringObj strStr = (b.DataContext as StringStringObj)!;
                            DependencyObject? dp = VisualTreeHelper.GetParent((StackPanel)((Grid)b.Parent).Parent);
                            if (dp != null && dp is ContentPresenter)
                            {
                                DependencyObject? dpp = VisualTreeHelper.GetParent((ContentPresenter)dp);
                                if (dpp != null && dpp is StackPanel && ((StackPanel)dpp).DataContext is SegmentExportObj)
                                {
                                    SegmentExportObj seg = (((StackPanel)dpp).DataContext as SegmentExportObj)!;
                                    int i = seg.Specifications.IndexOf(strStr);
                                    // If the row is not found in the segment's list, all tags are
                                    // ignored. "Up" on the first row and "Down" on the last row
                                    // also do nothing.
                                    if (i > -1)
                                    {
                                        if (tag == "Up" && i > 0)
                                        {
                                            seg.Specifications.Remove(strStr);
                                            seg.Specifications.Insert(i - 1, strStr);
                                        }
                                        else if (tag == "Down" && i < seg.Specifications.Count - 1)
                                        {
                                            seg.Specifications.Remove(strStr);
                                            seg.Specifications.Insert(i + 1, strStr);
                                        }
                                        else if (tag == "Delete")
                                        {
                                            seg.Specifications.Remove(strStr);
                                        }
                                        else if (tag == "Insert")
                                        {
                                            // Inserts a new empty specification directly below the
                                            // clicked one.
                                            seg.Specifications.Insert(i + 1, new StringStringObj());
                                        }
                                    }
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
        /// Copies the bound export's settings to the clipboard as the text returned by
        /// SettingsString. The paste handler below reads this text back into a new export.
        /// </summary>
        private void Image_CopyExportSettings_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Image && ((Image)sender).DataContext is VisualExportObj)
                {
                    VisualExportObj obj = (VisualExportObj)((Image)sender).DataContext;
                    Clipboard.SetText(obj.SettingsString());
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        private void Image_PasteVisualExport_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Pasting needs text on the clipboard and a clicked image bound to an export that
                // is still in VisualExports; the new export is placed right after it.
                if (sender is Image && Clipboard.ContainsText() && ((Image)sender).DataContext is VisualExportObj obj)
                {
                    int i = VisualExports.IndexOf(obj);
                    if (i > -1)
                    {
                        try
                        {
                            // The clipboard text is parsed by the VisualExportObj constructor. Any
                            // exception from parsing or inserting is caught and discarded by the
                            // inner catch, so unreadable text adds nothing and is not passed to
                            // ProcessError.
                            VisualExportObj? ve = new VisualExportObj(Clipboard.GetText());
                            if (ve != null)
                            {
                                VisualExports.Insert(i + 1, ve);
                            }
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
        /// <summary>
        /// Handles the sync-setting rows. "Add" appends an entry built with two folder paths and
        /// the "FolderSync" value. The other tags act on the StringStringStringObj bound to the
        /// clicked row.
        /// </summary>
        private void Button_MoveSyncSetting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button b = (Button)sender;
                    if (b.Tag != null && b.Tag is string)
                    {
                        string tag = (string)b.Tag;
                        if (tag == "Add")
                        {
                            SyncSettings.Add(new StringStringStringObj(@"c:\temp", @"c:\temp2", "FolderSync"));
                        }
                        else if (b.DataContext is StringStringStringObj)
                        {
                            StringStringStringObj sss = (b.DataContext as StringStringStringObj)!;
                            // This index is not checked against -1 before the switch, so each case
                            // relies only on its own bounds test.
                            int i = SyncSettings.IndexOf(sss);
                            switch (tag)
                            {
                                case "Up":
                                    if (i > 0)
                                    {
                                        SyncSettings.Remove(sss);
                                        SyncSettings.Insert(i - 1, sss);
                                    }
                                    break;
                                case "Down":
                                    // For [A,B,C], moving A (i=0) down removes it, giving [B,C],
                                    // and then inserts it at 1, giving [B,A,C].
                                    if (i < SyncSettings.Count - 1)
                                    {
                                        SyncSettings.Remove(sss);
                                        SyncSettings.Insert(i + 1, sss);
                                    }
                                    break;
                                case "Delete":
                                    // Remove simply returns false when the item is absent, so
                                    // deleting an entry that is not in the list changes nothing.
                                    SyncSettings.Remove(sss);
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
        /// Handles the value-colour rows of one custom classification highlight. Each row is a
        /// StringStringObj that pairs a localized value label with a colour string, and new rows
        /// get "#FF708090".
        /// </summary>
        private void Button_MoveValueColour_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button b = (sender as Button)!;
                    if (b.Tag != null && b.Tag is string)
                    {
                        string tag = (string)b.Tag;
                        // At group level the button's DataContext is the
                        // StringStringObsStringString itself, so "Add" appends straight to its
                        // StringStrings.
                        if (tag == "Add" && b.DataContext is StringStringObsStringString)
                        {
                            (b.DataContext as StringStringObsStringString)!.StringStrings.Add(new StringStringObj(SpannerLanguage.Value, "#FF708090"));
                        }
                        else if (b.DataContext is StringStringObj && b.Parent is StackPanel)
                        {
                            StackPanel spVc = (b.Parent as StackPanel)!;
                            StringStringObj str = (b.DataContext as StringStringObj)!;
                            DependencyObject? dp = VisualTreeHelper.GetParent(spVc);
                            if (dp != null && dp is ContentPresenter)
                            {
                                DependencyObject? dpp = VisualTreeHelper.GetParent((ContentPresenter)dp);
                                if (dpp != null && dpp is StackPanel)
                                {
                                    StackPanel spVcc = (dpp as StackPanel)!;
                                    if (spVcc.DataContext is StringStringObsStringString)
                                    {
                                        StringStringObsStringString ssss = (spVcc.DataContext as StringStringObsStringString)!;
                                        int i = ssss.StringStrings.IndexOf(str);
                                        switch (tag)
                                        {
                                            case "Up":
                                                if (i > 0)
                                                {
                                                    ssss.StringStrings.Remove(str);
                                                    ssss.StringStrings.Insert(i - 1, str);
                                                }
                                                break;
                                            case "Down":
                                                if (i < ssss.StringStrings.Count - 1)
                                                {
                                                    ssss.StringStrings.Remove(str);
                                                    ssss.StringStrings.Insert(i + 1, str);
                                                }
                                                break;
                                            case "Delete":
                                                // "Delete" and "Insert" require the row to be found.
                                                // "Up" is covered by i > 0, while "Down" is checked
                                                // only against the upper end.
                                                if (i > -1)
                                                {
                                                    ssss.StringStrings.Remove(str);
                                                }
                                                break;
                                            case "Insert":
                                                if (i > -1)
                                                {
                                                    ssss.StringStrings.Insert(i + 1, new StringStringObj(SpannerLanguage.Value, "#FF708090"));
                                                }
                                                break;
                                        }
                                    }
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
        /// Handles the list of custom classification highlights. Each entry is a
        /// StringStringObsStringString whose S1 and S2 start as localized placeholder texts and
        /// whose StringStrings starts empty, ready for value colours to be added through the
        /// handler above.
        /// </summary>
        private void Button_MoveCustomClassificationHighlight_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button b = (sender as Button)!;
                    if (b.Tag != null && b.Tag is string)
                    {
                        string tag = (string)b.Tag;
                        if (tag == "Add")
                        {
                            StringStringObsStringString clsH = new StringStringObsStringString()
                            {
                                S1 = SpannerLanguage.Name,
                                S2 = $"{SpannerLanguage.Classification} {SpannerLanguage.Description}",
                                StringStrings = new ObservableCollection<StringStringObj>()
                            };
                            // The new group is appended at the end of
                            // CustomClassificationsHighlight.
                            CustomClassificationsHighlight.Add(clsH);
                        }
                        else if (b.DataContext is StringStringObsStringString)
                        {
                            StringStringObsStringString ssss = (b.DataContext as StringStringObsStringString)!;
                            // The group comes straight from the button's DataContext, so no tree
                            // climb is needed here.
                            int i = CustomClassificationsHighlight.IndexOf(ssss);
                            switch (tag)
                            {
                                case "Up":
                                    if (i > 0)
                                    {
                                        CustomClassificationsHighlight.Remove(ssss);
                                        CustomClassificationsHighlight.Insert(i - 1, ssss);
                                    }
                                    break;
                                case "Down":
                                    // Moving down is limited only by the last position; for [A,B],
                                    // moving A gives [B,A] and moving B does nothing.
                                    if (i < CustomClassificationsHighlight.Count - 1)
                                    {
                                        CustomClassificationsHighlight.Remove(ssss);
                                        CustomClassificationsHighlight.Insert(i + 1, ssss);
                                    }
                                    break;
                                case "Delete":
                                    if (i > -1)
                                    {
                                        CustomClassificationsHighlight.Remove(ssss);
                                    }
                                    break;
                                case "Insert":
                                    if (i > -1)
                                    {
                                        // Inserts a new group built like the one from "Add",
                                        // placed directly after the clicked group.
                                        StringStringObsStringString n = new StringStringObsStringString()
                                        {
                                            S1 = SpannerLanguage.Name,
                                            S2 = $"{SpannerLanguage.Classification} {SpannerLanguage.Description}",
                                            StringStrings = new ObservableCollection<StringStringObj>()
                                        };
                                        CustomClassificationsHighlight.Insert(i + 1, n);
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
        /// Opens the first Popup among the children of the button's parent StackPanel. This handler
        /// finds the parent through VisualTreeHelper.GetParent instead of the logical Parent used
        /// by the similar handlers above.
        /// </summary>
        private void Button_OpenCustomClassificationHighlightPopup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button b = (Button)sender;
                    DependencyObject? dpp = VisualTreeHelper.GetParent(b);
                    if (dpp != null && dpp is StackPanel)
                    {
                        StackPanel sp = (StackPanel)dpp;
                        if (sp.Children.OfType<Popup>().Count() > 0)
                        {
                            sp.Children.OfType<Popup>().First().IsOpen = true;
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
        /// Goes up two logical parents, from the button to a StackPanel and then to an outer
        /// StackPanel, and opens the first Popup among the outer panel's direct children. This
        /// handler has no try/catch, so an exception here is not passed to ProcessError.
        /// </summary>
        private void Button_OpenSheetsPopup_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button)
            {
                Button b = (sender as Button)!;
                if (b.Parent is StackPanel)
                {
                    StackPanel sp = (StackPanel)b.Parent!;
                    if (sp.Parent is StackPanel)
                    {
                        StackPanel sp2 = (StackPanel)sp.Parent!;
                        if (sp2.Children.OfType<Popup>().Count() > 0)
                        {
                            sp2.Children.OfType<Popup>().First().IsOpen = true;
                        }
                    }
                }
            }
        }
    }
}
