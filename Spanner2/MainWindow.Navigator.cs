/*
 * Handles the window's product navigator, 3D camera, 2D zoom and pan, recent-file buttons, and
 * automation-menu events. Each handler reads what it needs from the sender's DataContext, usually
 * a Tuple whose Item5 is a ProductNavigatorSalesDataObj column, and then changes SpannerApp, the
 * selected document or the selected planogram. Changes to sales columns then call
 * SelectedDocument.RefreshNavigatorSalesData so the navigator is rebuilt. Sorting state is shared
 * through SpannerApp.NavigatorSortIndex: -1 means name ascending, 1 means name descending, and
 * ±(column position + 2) means a sales column. Most handlers pass exceptions to
 * SpannerApp.ProcessError rather than letting them reach WPF.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.OleDb;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Product Navigator Names Sorting

        /// <summary>
        /// Toggles the product list's name sort on the "SelectedDocumentProducts" view. A name sort
        /// that is ascending becomes descending, with NavigatorSortIndex set to 1. A descending
        /// name sort, or no name sort at all (for example a sales sort), becomes ascending, with
        /// NavigatorSortIndex set to -1. Each branch clears every existing sort description first,
        /// so only one sort is ever active.
        /// </summary>
        public void SortProductsByName()
        {
            object resource = this.Resources["SelectedDocumentProducts"];
            if (resource != null && resource is CollectionViewSource)
            {
                CollectionViewSource cvs = (CollectionViewSource)resource;
                // Nothing happens until the view exists. The resource can be present before WPF
                // has created its View.
                if (cvs.View != null && cvs.View.SortDescriptions != null)
                {
                    if (cvs.View.SortDescriptions.Any(sd => sd.PropertyName == "Name"))
                    {
                        if (cvs.View.SortDescriptions.First(sd => sd.PropertyName == "Name").Direction == ListSortDirection.Ascending)
                        {
                            // Clearing before adding keeps a second "Name" description from
                            // stacking under the first.
                            cvs.View.SortDescriptions.Clear();
                            cvs.View.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Descending));
                            SpannerApp.NavigatorSortIndex = 1;
                        }
                        else
                        {
                            cvs.View.SortDescriptions.Clear();
                            cvs.View.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
                            SpannerApp.NavigatorSortIndex = -1;
                        }
                    }
                    else
                    {
                        cvs.View.SortDescriptions.Clear();
                        cvs.View.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
                        SpannerApp.NavigatorSortIndex = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Double-clicking a sales column header selects that column as the sort. The column's
        /// position in NavigatorSalesData is stored in NavigatorSortIndex, offset by 2 so that
        /// column 0 gives 2 and never overlaps the name codes ±1.
        /// </summary>
        private void Grid_ProductNavigatorSort_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Single clicks are ignored, and so is any click when no document is selected.
                if (sender is Grid && SpannerApp.SelectedDocument != null && e.ClickCount > 1)
                {
                    Grid grid = sender as Grid;
                    if (grid.DataContext is Tuple<int, NumberFormatObj, double, string, ProductNavigatorSalesDataObj>)
                    {
                        Tuple<int, NumberFormatObj, double, string, ProductNavigatorSalesDataObj> salesData = grid.DataContext as Tuple<int, NumberFormatObj, double, string, ProductNavigatorSalesDataObj>;
                        int index = SpannerApp.SelectedDocument.NavigatorSalesData.IndexOf(salesData) + 2;
                        object resource = this.Resources["SelectedDocumentProducts"];
                        if (resource != null && resource is CollectionViewSource)
                        {
                            CollectionViewSource cvs = (CollectionViewSource)resource;
                            if (cvs.View != null && cvs.View.SortDescriptions != null)
                            {
                                // Double-clicking the column that is already the sort, while no
                                // name sort is active, negates the index to flip the direction.
                                // For example, 3 becomes -3. The next double-click finds -3 ≠ 3
                                // and sets it back to 3. Double-clicking a different column, or
                                // any column while sorting by name, always starts at the positive
                                // index.
                                if (!cvs.SortDescriptions.Any(sd => sd.PropertyName == "Name") && index == SpannerApp.NavigatorSortIndex)
                                {
                                    SpannerApp.NavigatorSortIndex = -index;
                                }
                                else
                                {
                                    SpannerApp.NavigatorSortIndex = index;
                                }
                                // The view is always sorted descending on "SalesSort". Between
                                // clicks, only the value and sign of NavigatorSortIndex change.
                                cvs.SortDescriptions.Clear();
                                cvs.SortDescriptions.Add(new SortDescription("SalesSort", ListSortDirection.Descending));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        #endregion

        #region 3D Camera Control

        /// <summary>
        /// Mouse-wheel camera control for the 3D tab. It acts only when that tab is selected and a
        /// planogram is selected. With Ctrl held, the wheel changes angles or the field of view.
        /// Without Ctrl, it moves the view point.
        /// </summary>
        private void TabControl_MainWorkArea_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            try
            {
                if (TabItem_3DView.IsSelected && SelectedPlanogram != null)
                {
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        // Delta is divided by 120, so one standard wheel notch of ±120 changes the
                        // angle or field of view by ±1.
                        double delta = (double)e.Delta / 120;
                        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                        {
                            // Ctrl+Shift tilts horizontally. A new angle is applied only if it
                            // stays strictly between -90 and 90. For example, AngleX 89 plus one
                            // notch gives 90, which is rejected, so the angle stops at 89.
                            double angleX2 = SelectedPlanogram.AngleX + delta;
                            if (angleX2 > -90 && angleX2 < 90)
                            {
                                // Rotate3D gets the new angle before AngleX is stored, so both
                                // always hold the same value after a step.
                                SelectedPlanogram.Rotate3D("Horizontal", angleX2);
                                SelectedPlanogram.AngleX = angleX2;
                            }
                        }
                        else if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                        {
                            // Ctrl+Alt changes the field of view by one unit per notch. This
                            // branch has no range check.
                            SelectedPlanogram.FieldOfView += delta;
                        }
                        else
                        {
                            // Ctrl alone turns vertically, with the same open range of -90 to 90
                            // applied to AngleY.
                            double angleY2 = SelectedPlanogram.AngleY + delta;
                            if (angleY2 > -90 && angleY2 < 90)
                            {
                                SelectedPlanogram.Rotate3D("Vertical", angleY2);
                                SelectedPlanogram.AngleY = angleY2;
                            }
                        }
                    }
                    else
                    {
                        // Without Ctrl, each wheel unit moves the view point by 250. One notch of
                        // 120 therefore moves it 30000 along the chosen axis.
                        long multiplier = 250;
                        long delta2 = e.Delta * multiplier;
                        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                        {
                            SelectedPlanogram.ViewPointX += delta2;
                        }
                        else if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                        {
                            // Alt moves along Z. A step is taken only if the result stays greater
                            // than half of Front64. For example, with Front64 = 100000, a move
                            // that would leave ViewPointZ at 50000 or less is dropped.
                            if (SelectedPlanogram.ViewPointZ + delta2 > SelectedPlanogram.Front64 / 2)
                            {
                                SelectedPlanogram.ViewPointZ += delta2;
                            }
                        }
                        else
                        {
                            // With no modifier, the wheel moves the view point vertically along Y.
                            // Shift moves it along X.
                            SelectedPlanogram.ViewPointY += delta2;
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        #endregion

        #region 2D Zoom Control

        #endregion

        /// <summary>
        /// Opens the recent file whose path is Item2 of the button's Tuple DataContext. If the file
        /// is gone, it shows a "not found" message with the path.
        /// </summary>
        private void RoundedJellyButton_RecentFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The suspend flag drops clicks that arrive while an open is still in progress. It
                // is cleared afterwards, and also in the catch, so a failed open does not leave
                // later clicks blocked.
                if (sender is RoundedJellyButton && suspend == false)
                {
                    suspend = true;
                    RoundedJellyButton button = sender as RoundedJellyButton;
                    if (button != null && button.DataContext is Tuple<string, string>)
                    {
                        Tuple<string, string> file = button.DataContext as Tuple<string, string>;
                        if (File.Exists(file.Item2))
                        {
                            SpannerApp.OpenDocument(file.Item2);
                        }
                        else
                        {
                            MessageBox.Show(SpannerLanguage.File + " " + SpannerLanguage.Not + " " + SpannerLanguage.Found + "\r\n" + file.Item2);
                        }
                    }
                    suspend = false;
                }
            }
            catch (Exception ex)
            {
                suspend = false;
                SpannerApp.ProcessError(ex);
            }
        }

        #region New Document Shortcuts

        /// <summary>
        /// Re-runs the new-document shortcut filter and stores how many AutomationObj items pass in
        /// SpannerApp.NewDocumentShortCutsCount. The count reads the view after Refresh, so it
        /// reflects the current filter results.
        /// </summary>
        public void RefreshNewDocumentShortCuts()
        {
            try
            {
                object resource = this.Resources["CollectionViewSource_NewDocumentShortCuts"];
                if (resource != null && resource is CollectionViewSource)
                {
                    CollectionViewSource cvs = resource as CollectionViewSource;
                    if (cvs.View != null)
                    {
                        cvs.View.Refresh();
                        SpannerApp.NewDocumentShortCutsCount = cvs.View.OfType<AutomationObj>().Count();
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Filter for the shortcut list. It accepts an AutomationObj only if at least one of its
        /// actions has String1 "Add Document" and its Criteria is "None". Null or empty action
        /// lists, and items of any other type, are rejected.
        /// </summary>
        private void CollectionViewSource_NewDocumentShortCuts_Filter(object sender, FilterEventArgs e)
        {
            if (e.Item is AutomationObj)
            {
                AutomationObj automation = (AutomationObj)e.Item;
                if (automation.Actions != null && automation.Actions.Count > 0)
                {
                    e.Accepted = automation.Actions.Any(act => act.String1 == "Add Document") && automation.Criteria == "None";
                }
                else
                {
                    e.Accepted = false;
                }
            }
            else
            {
                e.Accepted = false;
            }
        }

        #endregion

        #region Menu Automations

        /// <summary>
        /// Filter for the automations menu, keyed on Criteria. "None" is always shown. "Document"
        /// is shown only while at least one document is open. Any other Criteria value, including
        /// null, is shown only while a planogram is selected.
        /// </summary>
        private void CollectionViewSource_MenuAutomations_Filter(object sender, FilterEventArgs e)
        {
            try
            {
                AutomationObj automation = e.Item as AutomationObj;
                if (automation != null)
                {
                    if (automation.Criteria == "None")
                    {
                        e.Accepted = true;
                    }
                    else if (automation.Criteria == "Document")
                    {
                        e.Accepted = SpannerApp.Documents.Count > 0;
                    }
                    else
                    {
                        e.Accepted = SelectedPlanogram != null;
                    }
                }
                else
                {
                    e.Accepted = false;
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Refreshes the menu automation view so its filter is evaluated again against the current
        /// documents and selection. It then stores the number of visible automations in
        /// SpannerApp.MenuAutomations.
        /// </summary>
        public void RefreshMenuAutomations()
        {
            try
            {
                object resource = this.Resources["CollectionViewSource_MenuAutomations"];
                if (resource != null && resource is CollectionViewSource)
                {
                    CollectionViewSource cvs = resource as CollectionViewSource;
                    if (cvs.View != null)
                    {
                        cvs.View.Refresh();
                        SpannerApp.MenuAutomations = cvs.View.OfType<AutomationObj>().Count();
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        #endregion 

        /// <summary>
        /// Removes the clicked entry from SpannerApp.RecentFiles. The entry is a Tuple&lt;string,
        /// string&gt;, and Tuple compares by its items, so an equal pair of strings matches the
        /// stored one.
        /// </summary>
        private void Button_RemoveRecentFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var button = sender as Button;
                if (button != null && button.DataContext != null && button.DataContext is Tuple<string, string>)
                {
                    Tuple<string, string> file = button.DataContext as Tuple<string, string>;
                    if (SpannerApp.RecentFiles.Contains(file))
                    {
                        SpannerApp.RecentFiles.Remove(file);
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        #region Product Navigator Sales Data

        /// <summary>
        /// Runs when a navigator sales combo box changes. The combo box's bindings identify what it
        /// edits: the SelectedIndex binding resolves to the planogram, and the ItemsSource binding
        /// resolves to the document. A change is recorded only when that document owns the
        /// planogram and that planogram is the document's selected one.
        /// </summary>
        private void ComboBox_NavigatorSalesSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox cmb = sender as ComboBox;
                if (cmb != null)
                {
                    BindingExpression bindingExpr1 = cmb.GetBindingExpression(ComboBox.SelectedIndexProperty);
                    BindingExpression bindingExpr2 = cmb.GetBindingExpression(ComboBox.ItemsSourceProperty);
                    if (bindingExpr1 != null && bindingExpr2 != null)
                    {
                        PlanogramObj plano = bindingExpr1.ResolvedSource as PlanogramObj;
                        if (plano != null)
                        {
                            DocumentObj doc = bindingExpr2.ResolvedSource as DocumentObj;
                            if (doc != null && doc == plano.Doc && doc.SelectedPlanogram != null && doc.SelectedPlanogram == plano)
                            {
                                // The bound property name decides the kind of change. The current
                                // index is passed as index1 and the combo box's new index as
                                // index2. If the planogram already holds the new index, no action
                                // is added.
                                if (bindingExpr1.ResolvedSourcePropertyName == "SelectedOutletIndex" && cmb.SelectedIndex != plano.SelectedOutletIndex)
                                {
                                    plano.Doc.AddAndDo(new DoingObj(plano.Doc) { doingAction = "Change Planogram Outlet", targetObject = plano, index1 = plano.SelectedOutletIndex, index2 = cmb.SelectedIndex });
                                }
                                else if (bindingExpr1.ResolvedSourcePropertyName == "SelectedChannelIndex" && cmb.SelectedIndex != plano.SelectedChannelIndex)
                                {
                                    plano.Doc.AddAndDo(new DoingObj(plano.Doc) { doingAction = "Change Planogram Channel", targetObject = plano, index1 = plano.SelectedChannelIndex, index2 = cmb.SelectedIndex });
                                }
                            }
                        }
                    }
                }
                // The sales data is refreshed after every selection change, whether or not an
                // action was added and even if the sender was not a ComboBox.
                if (SpannerApp.SelectedDocument != null)
                {
                    SpannerApp.SelectedDocument.RefreshNavigatorSalesData();
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Sets the measure of one sales column. The handler is attached to the parent MenuItem,
        /// whose DataContext is the column tuple. e.OriginalSource is the clicked sub-item, whose
        /// DataContext carries the MeasureObj. Its Code is written to the column's Item5, and then
        /// the navigator is refreshed.
        /// </summary>
        private void MenuItem_NavigatorSalesDataMeasure_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null)
                {
                    var item = sender as MenuItem;
                    if (item != null)
                    {
                        var salesData = item.DataContext as Tuple<int, NumberFormatObj, double, string, ProductNavigatorSalesDataObj>;
                        if (salesData != null)
                        {
                            var menuItem = e.OriginalSource as MenuItem;
                            if (menuItem != null)
                            {
                                var measure = menuItem.DataContext as MeasureObj;
                                if (measure != null)
                                {
                                    salesData.Item5.MeasureCode = measure.Code;
                                    SpannerApp.SelectedDocument.RefreshNavigatorSalesData();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Switches a column between outlet and non-outlet data using the clicked sub-item's Tag.
        /// Only the exact string "Outlet" sets isOutlet true. Any other string sets it false. A
        /// missing or non-string Tag changes nothing.
        /// </summary>
        private void MenuItem_NavigatorSalesDataOutlet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null)
                {
                    var item = sender as MenuItem;
                    if (item != null)
                    {
                        var salesData = item.DataContext as Tuple<int, NumberFormatObj, double, string, ProductNavigatorSalesDataObj>;
                        if (salesData != null)
                        {
                            var menuItem = e.OriginalSource as MenuItem;
                            if (menuItem != null)
                            {
                                var tag = menuItem.Tag as string;
                                if (tag != null)
                                {
                                    salesData.Item5.isOutlet = tag == "Outlet";
                                    SpannerApp.SelectedDocument.RefreshNavigatorSalesData();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Sets a column's time period from a two-character Tag. The digit selects Time1Time2 ("1"
        /// gives 0, "2" gives 1). The letter selects PreviousLatest ("P" gives 0, "L" gives 1). For
        /// example, "2L" sets both to 1. Any other tag leaves both values unchanged but still
        /// refreshes.
        /// </summary>
        private void MenuItem_NavigatorSalesDataTime_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null)
                {
                    var item = sender as MenuItem;
                    if (item != null)
                    {
                        var salesData = item.DataContext as Tuple<int, NumberFormatObj, double, string, ProductNavigatorSalesDataObj>;
                        if (salesData != null)
                        {
                            var menuItem = e.OriginalSource as MenuItem;
                            if (menuItem != null)
                            {
                                var tag = menuItem.Tag as string;
                                if (tag != null)
                                {
                                    switch (tag)
                                    {
                                        case "1P":
                                            salesData.Item5.PreviousLatest = 0;
                                            salesData.Item5.Time1Time2 = 0;
                                            break;
                                        case "2P":
                                            salesData.Item5.PreviousLatest = 0;
                                            salesData.Item5.Time1Time2 = 1;
                                            break;
                                        case "1L":
                                            salesData.Item5.PreviousLatest = 1;
                                            salesData.Item5.Time1Time2 = 0;
                                            break;
                                        case "2L":
                                            salesData.Item5.PreviousLatest = 1;
                                            salesData.Item5.Time1Time2 = 1;
                                            break;
                                    }
                                    SpannerApp.SelectedDocument.RefreshNavigatorSalesData();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Adds a sales column, passing the position of this column's Item5 in the app-wide
        /// SpannerApp.ProductNavigatorSalesData list. If the column is not found in that list,
        /// IndexOf returns -1 and nothing is added.
        /// </summary>
        private void MenuItem_NavigatorSalesAddColumn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null)
                {
                    var item = sender as MenuItem;
                    if (item != null)
                    {
                        var salesData = item.DataContext as Tuple<int, NumberFormatObj, double, string, ProductNavigatorSalesDataObj>;
                        if (salesData != null)
                        {
                            int index = SpannerApp.ProductNavigatorSalesData.IndexOf(salesData.Item5);
                            if (index > -1)
                            {
                                SpannerApp.AddProductNavigatorSalesDataItem(index);
                                SpannerApp.SelectedDocument.RefreshNavigatorSalesData();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Removes the clicked column from SpannerApp.ProductNavigatorSalesData. This happens only
        /// while the selected document shows more than one column, so the last column cannot be
        /// removed this way.
        /// </summary>
        private void MenuItem_NavigatorSalesRemoveColumn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.NavigatorSalesData.Count > 1)
                {
                    var item = sender as MenuItem;
                    if (item != null)
                    {
                        var salesData = item.DataContext as Tuple<int, NumberFormatObj, double, string, ProductNavigatorSalesDataObj>;
                        if (salesData != null)
                        {
                            SpannerApp.ProductNavigatorSalesData.Remove(salesData.Item5);
                            SpannerApp.SelectedDocument.RefreshNavigatorSalesData();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Asks for a new column width, showing the current width in the prompt. The value is
        /// applied only if the dialog returns true and the text parses as an integer strictly
        /// between 10 and 500. For example, 10 and 500 are both rejected, while 11 and 499 are
        /// accepted.
        /// </summary>
        private void MenuItem_NavigatorSalesColumnWidth_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var item = sender as MenuItem;
                if (item != null)
                {
                    var salesData = item.DataContext as Tuple<int, NumberFormatObj, double, string, ProductNavigatorSalesDataObj>;
                    if (salesData != null)
                    {
                        InputStringDialog dlg = new InputStringDialog(SpannerLanguage.Column + " " + SpannerLanguage.Width, SpannerLanguage.Enter + " " + SpannerLanguage.New + " " + SpannerLanguage.Column + " " + SpannerLanguage.Width + " (" + SpannerLanguage.Current + " " + SpannerLanguage.Column + " " + SpannerLanguage.Width + " = " + salesData.Item5.Width.ToString() + ")", false);
                        int width;
                        if (dlg.ShowDialog() == true && int.TryParse(dlg.InputtedText, out width) && width > 10 && width < 500)
                        {
                            salesData.Item5.Width = width;
                            SpannerApp.SelectedDocument.RefreshNavigatorSalesData();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Lets the user pick a .spanner, .psa, .psd or .plnx file and passes its path to the
        /// selected document's ImportFixtureTemplate. Cancelling the dialog, or having no selected
        /// document, does nothing.
        /// </summary>
        private void ImportFixtureTemplate()
        {
            try
            {
                if (SpannerApp.SelectedDocument != null)
                {
                    Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog()
                    {
                        AddExtension = true,
                        Filter = "Spanner, PSA, PLNX " + SpannerLanguage.Files + " (*.spanner;*.psa;*.psd;*.plnx)| *.spanner;*.psa;*.psd;*.plnx",
                        DefaultExt = "spanner",
                        Title = SpannerLanguage.Import + " " + SpannerLanguage.Planogram + " " + SpannerLanguage.Template
                    };
                    if (dlg.ShowDialog() == true)
                    {
                        string filepath = dlg.FileName;
                        SpannerApp.SelectedDocument.ImportFixtureTemplate(filepath);
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }


        #endregion

        #region Edit Template Description Object

        /// <summary>
        /// Forces the first TextBlock inside the selected-object ItemsControl to re-read its Text
        /// binding. It walks the visual tree along a fixed path: ItemsControl, then Border, then
        /// ItemsPresenter, then StackPanel, then the first ContentPresenter, then Grid, then the
        /// first TextBlock. If any level has a different type or no children, the method stops
        /// without doing anything, so changing that template's layout silently disables this
        /// refresh.
        /// </summary>
        public void RefreshEditTemplateDescribeObject()
        {
            try
            {
                if (VisualTreeHelper.GetChildrenCount(this.ItemsControl_SelectedObject) > 0)
                {
                    DependencyObject border3 = VisualTreeHelper.GetChild(this.ItemsControl_SelectedObject, 0);
                    if (border3 != null)
                    {
                        Border border4 = border3 as Border;
                        if (border4 != null)
                        {
                            ItemsPresenter presenter1 = border4.Child as ItemsPresenter;
                            if (presenter1 != null && VisualTreeHelper.GetChildrenCount(presenter1) > 0)
                            {
                                DependencyObject presenter2 = VisualTreeHelper.GetChild(presenter1, 0);
                                if (presenter2 != null)
                                {
                                    StackPanel stack = presenter2 as StackPanel;
                                    if (stack != null && stack.Children.OfType<ContentPresenter>().Count() > 0)
                                    {
                                        ContentPresenter presentor = stack.Children.OfType<ContentPresenter>().First();
                                        if (VisualTreeHelper.GetChildrenCount(presentor) > 0)
                                        {
                                            DependencyObject grid = VisualTreeHelper.GetChild(presentor, 0);
                                            if (grid != null)
                                            {
                                                Grid g = grid as Grid;
                                                if (g != null && g.Children.OfType<TextBlock>().Count() > 0)
                                                {
                                                    TextBlock textBlock = g.Children.OfType<TextBlock>().First();
                                                    BindingExpression be = textBlock.GetBindingExpression(TextBlock.TextProperty);
                                                    if (be != null)
                                                    {
                                                        // UpdateTarget pushes the source value into the
                                                        // TextBlock again. This helps when the bound
                                                        // property changed without raising a change
                                                        // notification.
                                                        be.UpdateTarget();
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
            catch
            {
                // Any exception during the walk is discarded without being reported. This differs
                // from the other handlers, which call ProcessError.
                return;
            }
        }

        private void JellyButton_OpenImageResource_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null)
                {
                    SpannerApp.SelectedDocument.OpenImageResource();
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }


        #endregion

        #region Open Document

        /// <summary>
        /// Opens a document through the window's OpenDocument method, reporting any failure through
        /// ProcessError.
        /// </summary>
        private void Grid_OpenDocument_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                OpenDocument();
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        #endregion

        #region New Document

        /// <summary>
        /// Adds a new blank document through SpannerApp.
        /// </summary>
        private void Grid_NewDocument_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                SpannerApp.AddNewDocument();
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        #endregion

        #region 2D Drawing Zoom


        /// <summary>
        /// Keeps the selected object in view while the front-on zoom slider changes. The scale is
        /// exponential in the slider value: scale = 10^(value × 0.000001). For example, a value of
        /// 0 gives 1, and a value of 1000000 gives 10. A model length becomes pixels as length × 96
        /// × scale / 25400. Each axis is adjusted only when the scaled page is larger than the
        /// viewport, because otherwise it cannot scroll.
        /// </summary>
        private void Slider_FrontOnZoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (SelectedObject != null && SelectedPlanogram != null)
                {
                    double newScale = Math.Pow(10, e.NewValue * 0.000001);
                    double oldScale = Math.Pow(10, e.OldValue * 0.000001);
                    EncapsulateObj planBox = SelectedObject.encapsulate;
                    double pageWidth2 = 96 * SelectedPlanogram.Width64 * newScale / 25400;
                    double pageHeight2 = 96 * SelectedPlanogram.Height64 * newScale / 25400;
                    if (pageWidth2 > ScrollViewer_FrontOnDrawings.ViewportWidth)
                    {
                        double incrementHorizontalOffset;
                        // objectCentreX is the object's horizontal midpoint in pixels at scale 1,
                        // since 48 × (X + X2) equals 96 × the midpoint.
                        double objectCentreX = 48d * (planBox.X + planBox.X2) / 25400;
                        double viewCentreX = ScrollViewer_FrontOnDrawings.HorizontalOffset + ScrollViewer_FrontOnDrawings.ViewportWidth / 2;
                        // When zooming in while the whole object still fits in the viewport, the
                        // edge nearer the view's centre is anchored. The object's centre at the
                        // average of the old and new scales decides which edge that is: if the
                        // centre lies right of the view centre, the offset follows the right edge
                        // X2; otherwise it follows the left edge X. For example, with scale going
                        // from 1 to 2, X = 25400 and X2 = 50800, the offset grows by 192 or by 96.
                        if (e.NewValue > e.OldValue && newScale * 96 * planBox.Width / 25400 < ScrollViewer_FrontOnDrawings.ViewportWidth)
                        {
                            if ((oldScale + newScale) * objectCentreX / 2 > viewCentreX)
                            {
                                incrementHorizontalOffset = 96 * planBox.X2 * (newScale - oldScale) / 25400;
                            }
                            else
                            {
                                incrementHorizontalOffset = 96 * planBox.X * (newScale - oldScale) / 25400;
                            }
                        }
                        else
                        {
                            // In every other case, the offset follows the object's centre. With
                            // the same numbers, the centre is at 144 pixels and the offset grows
                            // by 144 × (2 − 1) = 144.
                            incrementHorizontalOffset = objectCentreX * (newScale - oldScale);
                        }
                        // The new offset is clamped between 0 and page width minus viewport width,
                        // so it never scrolls past either end of the scaled page.
                        ScrollViewer_FrontOnDrawings.ScrollToHorizontalOffset(Math.Min(pageWidth2 - ScrollViewer_FrontOnDrawings.ViewportWidth, Math.Max(0, ScrollViewer_FrontOnDrawings.HorizontalOffset + incrementHorizontalOffset)));
                    }
                    if (pageHeight2 > ScrollViewer_FrontOnDrawings.ViewportHeight)
                    {
                        double incrementVerticalOffset;
                        // The vertical axis is flipped: a model Y becomes Height64 − Y before
                        // scaling, so larger Y values sit higher on screen. The vertical logic
                        // otherwise mirrors the horizontal one.
                        double objectCentreY = 96d * (SelectedPlanogram.Height64 - (planBox.Y + planBox.Y2) / 2) / 25400;
                        double viewCentreY = ScrollViewer_FrontOnDrawings.VerticalOffset + ScrollViewer_FrontOnDrawings.ViewportHeight / 2;
                        if (e.NewValue > e.OldValue && newScale * 96 * planBox.Height / 25400 < ScrollViewer_FrontOnDrawings.ViewportHeight)
                        {
                            // If the object's centre lies below the view centre, the edge at
                            // Height64 − Y is anchored. Otherwise, the edge at Height64 − Y2 is
                            // anchored.
                            if ((oldScale + newScale) * objectCentreY / 2 > viewCentreY)
                            {
                                incrementVerticalOffset = 96 * (SelectedPlanogram.Height64 - planBox.Y) * (newScale - oldScale) / 25400;
                            }
                            else
                            {
                                incrementVerticalOffset = 96 * (SelectedPlanogram.Height64 - planBox.Y2) * (newScale - oldScale) / 25400;
                            }
                        }
                        else
                        {
                            incrementVerticalOffset = objectCentreY * (newScale - oldScale);
                        }
                        ScrollViewer_FrontOnDrawings.ScrollToVerticalOffset(Math.Min(pageHeight2 - ScrollViewer_FrontOnDrawings.ViewportHeight, Math.Max(0, ScrollViewer_FrontOnDrawings.VerticalOffset + incrementVerticalOffset)));
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        #endregion

        #region Pan to Selected Object

        /// <summary>
        /// Scrolls the 2D drawing so the selected object's midpoint is at the centre of the
        /// viewport. It uses the planogram's PlanScale, and it adjusts only the axes whose scroll
        /// bar is currently visible.
        /// </summary>
        private void Button_PanToSelectedObject2D_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedObject != null && SelectedPlanogram != null)
                {
                    if (ScrollViewer_FrontOnDrawings.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
                    {
                        double xx = SelectedPlanogram.PlanScale * 48 * (SelectedObject.encapsulate.X + SelectedObject.encapsulate.X2) / 25400 - ScrollViewer_FrontOnDrawings.ViewportWidth / 2;
                        // The target offset is clamped between 0 and PlanScale × PlanWidth minus
                        // the viewport width. An object near an edge therefore stops at the edge
                        // instead of being centred.
                        ScrollViewer_FrontOnDrawings.ScrollToHorizontalOffset(Math.Min(SelectedPlanogram.PlanScale * SelectedPlanogram.PlanWidth - ScrollViewer_FrontOnDrawings.ViewportWidth, Math.Max(0, xx)));
                    }
                    if (ScrollViewer_FrontOnDrawings.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                    {
                        // The vertical target uses the flipped coordinate Height64 − midpoint, as
                        // in the zoom handler, and is then clamped against PlanScale × PlanHeight.
                        double yy = (SelectedPlanogram.PlanScale * 96 * (SelectedPlanogram.Height64 - (SelectedObject.encapsulate.Y + SelectedObject.encapsulate.Y2) / 2) / 25400) - ScrollViewer_FrontOnDrawings.ViewportHeight / 2;
                        ScrollViewer_FrontOnDrawings.ScrollToVerticalOffset(Math.Min(SelectedPlanogram.PlanScale * SelectedPlanogram.PlanHeight - ScrollViewer_FrontOnDrawings.ViewportHeight, Math.Max(0, yy)));
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Centres the 3D view point on the bounding box of all selected objects. X runs from the
        /// smallest X to the largest X2, and Y from the smallest Y to the largest Y + Height.
        /// ViewPointZ is not changed. The average uses long division, so for example minX 0 and
        /// maxX 1001 give 500. If SelectedObjects is empty, Min throws, and the catch passes that
        /// to ProcessError.
        /// </summary>
        private void Button_PanToSelectedObject3D_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedObject != null && SelectedPlanogramNotNull)
                {
                    long minX = SelectedPlanogram.SelectedObjects.Min(obj => obj.X);
                    long maxX = SelectedPlanogram.SelectedObjects.Max(obj => obj.X2);
                    long minY = SelectedPlanogram.SelectedObjects.Min(obj => obj.Y);
                    long maxY = SelectedPlanogram.SelectedObjects.Max(obj => obj.Y + obj.Height);
                    SelectedPlanogram.ViewPointX = (maxX + minX) / 2;
                    SelectedPlanogram.ViewPointY = (maxY + minY) / 2;
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        #endregion

        #region Fitting Position Jelly Buttons

        /// <summary>
        /// Selects the fitting that a position belongs to. DeSelectAll runs before SelectObject, so
        /// afterwards the fitting is the only selected object rather than being added to the
        /// current selection.
        /// </summary>
        private void JellyButton_SelectedPositionSelectFitting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JellyButton button = sender as JellyButton;
                if (button != null)
                {
                    PositionObj position = button.DataContext as PositionObj;
                    if (position != null && SelectedPlanogramNotNull)
                    {
                        SelectedPlanogram.DeSelectAll();
                        SelectedPlanogram.SelectObject(position.Fitting);
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        #endregion

    }
}
