/*
 * Handles the main window's mouse, keyboard, button and lifecycle events and turns them into calls
 * on the application object SpannerApp and on its selected document and planogram. Most handlers
 * first check that a document and a planogram are selected, then act on the sender's Tag or
 * DataContext, and pass any exception to SpannerApp.ProcessError so it does not escape the
 * handler. Startup work runs once the window content has rendered, and closing is cancelled when
 * CloseAllDocuments returns false. Text boxes that edit dimensions and angles share one routine
 * that turns typed text into undoable changes and then refreshes the box from its bound source.
 */
namespace Spanner2
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Media3D;

    public partial class MainWindow : Window
    {
        #region Member variables

        #endregion
        #region Instantiation
        #endregion
        #region Properties

        #region Public Properties
        #endregion
        #region Private Properties
        #endregion
        #endregion
        #region WPF Events
        /// <summary>
        /// One handler serves every menu icon; each icon is a Border whose string Tag picks the
        /// action in the switch below, so a new icon needs a matching Tag case here.
        /// </summary>
        private void Border_MenuIcons_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Borders with no Tag, or a Tag that is not a string, are ignored, as is any
                // string that matches no case.
                if (sender is Border clickedBorder && clickedBorder.Tag is string tag)
                {
                    switch (tag)
                    {
                        case "About":
                            OpenAbout();
                            break;
                        case "AI Chat Window":
                            OpenAIChatWindow();
                            break;
                        case "AI Cloud Connection":
                            ToggleCloudMcpConnection();
                            break;
                        case "AI Cloud Key":
                            // The key icon only asks about disconnecting on a left click; other
                            // mouse buttons fall through and do nothing.
                            if (e.ChangedButton == MouseButton.Left)
                            {
                                QueryAICloudDisconnect();
                            }
                            break;
                        case "ClearHighlight":
                            if (SpannerApp.SelectedDocument != null) { SpannerApp.SelectedDocument.ClearHighlight(); }
                            break;
                        case "DeSelectAll":
                            if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                            {
                                SpannerApp.SelectedDocument.SelectedPlanogram.DeSelectAll();
                            }
                            break;
                        case "Exit":
                            // Close is called only when CloseAllDocuments returns true. Close then
                            // raises Window_Closing, which calls CloseAllDocuments a second time
                            // before the window goes.
                            if (SpannerApp.CloseAllDocuments())
                            {
                                Close();
                            }
                            break;
                        case "ExpandMainWorkArea":
                            // Setting the quick-edit height to 0 and raising QuickEditHeight by
                            // name lets bindings re-read the value. The work area takes all the
                            // star width and the navigator column collapses to 0.
                            SpannerApp.quickEditHeight = 0;
                            SpannerApp.CallPropertyChanged("QuickEditHeight");
                            ColumnDefinition_MainWorkSpace.Width = new GridLength(1, GridUnitType.Star);
                            ColumnDefinition_Navigator.Width = new GridLength(0);
                            break;
                        case "Help":
                            Process.Start(new ProcessStartInfo(SpannerApp.HelpLink) { UseShellExecute = true });
                            break;
                        case "ImagesOnOff":
                            if (SpannerApp.SelectedDocument != null)
                            {
                                SpannerApp.SelectedDocument.ShowImages = !SpannerApp.SelectedDocument.ShowImages;
                            }
                            break;
                        case "MissingImagesPositionsOnly":
                            if (SpannerApp.SelectedDocument != null)
                            {
                                SpannerApp.SelectedDocument.LoadImagesForPositionsOnly(true);
                            }
                            break;
                        case "NavigatorAndWorkAreaPanels":
                            SpannerApp.quickEditHeight = 0;
                            SpannerApp.CallPropertyChanged("QuickEditHeight");
                            ColumnDefinition_MainWorkSpace.Width = new GridLength(1, GridUnitType.Star);
                            // The navigator is widened only when it is narrower than 274, for
                            // example after ExpandMainWorkArea set it to 0, and then it becomes
                            // 275; a navigator the user has widened keeps its width.
                            if (ColumnDefinition_Navigator.ActualWidth < 274)
                            {
                                ColumnDefinition_Navigator.Width = new GridLength(275);
                            }
                            break;
                        case "NewDocument":
                            SpannerApp.AddNewDocument();
                            break;
                        case "NewPlanogram":
                            AddNewPlanogram();
                            break;
                        case "NewProduct":
                            // Both arguments to AddProduct are null here, so the document receives
                            // no existing product or context to build from.
                            if (SpannerApp.SelectedDocument != null) { SpannerApp.SelectedDocument.AddProduct(null, null); }
                            break;
                        case "OpenDocument":
                            OpenDocument();
                            break;
                        case "Redo":
                            // Only the first entry in Redos is replayed, and only when the list is
                            // not empty, so a click on an empty history does nothing.
                            if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.Redos.Count > 0)
                            {
                                SpannerApp.SelectedDocument.Redos.First().Redo();
                            }
                            break;
                        case "ReDraw":
                            if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                            {
                                SpannerApp.SelectedDocument.SelectedPlanogram.ReDraw();
                            }
                            break;
                        case "ReLoadImages":
                            if (SpannerApp.SelectedDocument != null) { SpannerApp.SelectedDocument.ReLoadProductImages(); }
                            break;
                        case "SaveDocument":
                            if (SpannerApp.SelectedDocument != null)
                            {
                                // A document with no file path yet goes to the window's
                                // WriteOutDocumentFile; one that already has a path writes itself
                                // through its own WriteOutDocumentFile.
                                if (string.IsNullOrEmpty(SpannerApp.SelectedDocument.filePath))
                                {
                                    WriteOutDocumentFile();
                                }
                                else
                                {
                                    SpannerApp.SelectedDocument.WriteOutDocumentFile();
                                }
                            }
                            break;
                        case "SavePlanImage":
                            // The modifier keys are read when the click happens: the first
                            // argument is 1 while either Shift key is down and 0 otherwise, and
                            // the second is 1.0 while either Ctrl key is down and 0 otherwise.
                            SavePlanogramImage(
                                Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ? 1 : 0,
                                (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) ? 1.0 : 0);
                            break;
                        case "ScreenGrab3D":
                            ScreenGrab3D();
                            break;
                        case "Settings":
                            SettingsEditor settingsDialog = new(SpannerApp)
                            {
                                Owner = this
                            };
                            settingsDialog.ShowDialog();
                            break;
                        case "Snapshot":
                            // Snapshot reads Shift and Ctrl the same way as SavePlanImage, so both
                            // icons take the same two modifier-driven arguments.
                            TakeSnapshot(
                                Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ? 1 : 0,
                                (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) ? 1.0 : 0);
                            break;
                        case "SVG":
                            // The SVG source depends on the visible tab, checked in this order:
                            // front view with a planogram, then the report with a focus table,
                            // then the graph with a selected graph. Anything else copies nothing.
                            // On the front view, holding Shift passes true to the planogram's SVG
                            // call.
                            if (TabItem_FrontView.IsSelected && SelectedPlanogramNotNull)
                            {
                                SpannerFunctions.SVGToClipboard(
                                    SelectedPlanogram.SVG((Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))));
                            }
                            else if (TabItem_Report.IsSelected && SpannerApp.focusTable != null)
                            {
                                SpannerFunctions.SVGToClipboard(SpannerApp.focusTable.SVG());
                            }
                            else if (TabItem_Graph.IsSelected && SpannerApp.SelectedGraph != null)
                            {
                                SpannerFunctions.SVGToClipboard(GetChartAsSvg());
                            }
                            break;
                        case "ThreePanels":
                            // Same layout as NavigatorAndWorkAreaPanels, except the quick-edit
                            // panel is given a height of 220 instead of 0. This opens the third
                            // panel.
                            SpannerApp.quickEditHeight = 220;
                            SpannerApp.CallPropertyChanged("QuickEditHeight");
                            ColumnDefinition_MainWorkSpace.Width = new GridLength(1, GridUnitType.Star);
                            if (ColumnDefinition_Navigator.ActualWidth < 274)
                            {
                                ColumnDefinition_Navigator.Width = new GridLength(275);
                            }
                            break;
                        case "Undo":
                            if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.Undos.Count > 0)
                            {
                                // Undo mirrors Redo: only the first entry of Undos is applied, and
                                // only when there is at least one.
                                SpannerApp.SelectedDocument.Undos.First().Undo();
                            }
                            break;
                        case "vrPlanograms":
                            // This editor opens only when SpannerApp.Licence is greater than 0; at
                            // 0 or below the click does nothing.
                            if (SpannerApp.Licence > 0)
                            {
                                VRPlanograms vRPlanogramsEditor = new()
                                {
                                    Owner = this
                                };
                                vRPlanogramsEditor.ShowDialog();
                                // Activate brings the main window back to the front after the
                                // modal editor closes.
                                Activate();
                            }
                            break;
                    }
                }
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        /// <summary>
        /// Wraps SpannerApp.OpenAbout so a failure while opening is reported through ProcessError
        /// and does not reach the caller.
        /// </summary>
        private void OpenAbout()
        {
            try
            {
                SpannerApp.OpenAbout();
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        /// <summary>
        /// Runs the startup sequence after the window first renders, so any dialogs it opens appear
        /// over a visible main window.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            try
            {
                // Do this job first
                if (Properties.Settings.Default.SyncOnStart == 1 && Properties.Settings.Default.Sync.Count > 0)
                {
                    SpannerApp.Synchronise(true);
                }
                if (SpannerApp.HasSharePointSync && SpannerApp.SharePointSyncAuto)
                {
                    SpannerApp.SynchroniseSharePoint();
                }
                // The licence check runs before the EULA step, because the EULA is only checked
                // when the resulting Licence value is greater than 0.
                SpannerApp.CheckLicence(true);
                if (SpannerApp.Licence > 0)
                {
                    SpannerApp.CheckAndOpenEULA();
                }
                // The recent-file list, new-document shortcuts and auto-save files load last,
                // after any synchronisation above has run.
                RefreshRecentFiles();
                RefreshNewDocumentShortCuts();
                SpannerApp.LoadAutoSaveFiles();
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        /// <summary>
        /// A single click selects the planogram under the grid. A double-click opens its editor:
        /// the first press of a double-click selects it, and the second press arrives with
        /// ClickCount 2 on the now-selected planogram, which opens the editor.
        /// </summary>
        private void Grid_SelectPlanogram_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Grid clickedGrid
                        && clickedGrid.DataContext is PlanogramObj plan)
                {
                    // The AI's application context names the navigator list last used.
                    SpannerApp.ActiveNavigatorTab = SpannerLanguage.Planograms;
                    if (plan.Doc.SelectedPlanogram != null && plan == plan.Doc.SelectedPlanogram)
                    {
                        // A single click on a planogram that is already selected changes nothing.
                        if (e.ClickCount > 1)
                        {
                            plan.Doc.EditPlanogram(plan);
                        }
                    }
                    else
                    {
                        plan.Doc.SelectedPlanogram = plan;
                    }
                }
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        /// <summary>
        /// Routes the add-planogram button to the same AddNewPlanogram call as the NewPlanogram
        /// menu icon.
        /// </summary>
        private void Button_AddPlanogram_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AddNewPlanogram();
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        private void Button_CloseDocument_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no document selected the close button does nothing; otherwise the selected
                // document handles its own closing.
                if (SpannerApp.SelectedDocument != null)
                {
                    SpannerApp.SelectedDocument.CloseDocument();
                }
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        /// <summary>
        /// Lets the close go ahead only when CloseAllDocuments returns true. If SpannerApp is null
        /// that check is skipped and the close always proceeds.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (SpannerApp != null && !SpannerApp.CloseAllDocuments())
                {
                    e.Cancel = true;
                }
                else
                {
                    // Settings are saved and communication files cleared only on the path where
                    // the window is actually closing, not when the close has been cancelled.
                    Properties.Settings.Default.Save();
                    if (SpannerApp != null) { SpannerApp.ClearCommunicationFiles(); }
                    if (Application.Current.Windows.OfType<Window>().Any(wndw => wndw.GetType() != typeof(MainWindow)))
                    {
                        // Every open window that is not a MainWindow is closed. ToList takes a
                        // copy first, so closing windows does not change the collection while it
                        // is being walked.
                        Application.Current.Windows.OfType<Window>().Where(wndw => wndw.GetType() != typeof(MainWindow)).ToList().ForEach(wndw => wndw.Close());
                    }
                }
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        /// <summary>
        /// This should NEVER be called manually. Only ever invoked from a button click
        /// that has the corresponding button as its sender.
        /// Use the routed event in all other circumstances.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_FitToScreen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's string Tag is passed to FitInScreen unchanged, so it names how the
                // planogram should be fitted.
                if (sender is Button clickedButton
                        && clickedButton.Tag != null
                        && clickedButton.Tag is string tag)
                {
                    // Fitting is skipped when the planogram has no front-on drawings, since there
                    // is nothing to size.
                    if (SelectedPlanogram != null && SelectedPlanogram.FrontOnDrawings.Count > 0)
                    {
                        double wh = Grid_MainWorkArea.ActualHeight;
                        double aw = Grid_MainWorkArea.ActualWidth;
                        // The height must be over 20 because 20 is taken off before it is passed;
                        // for example, a work area 620 high and 900 wide becomes FitInScreen(600,
                        // 900, tag).
                        if (wh > 20 && aw > 0)
                        {
                            SpannerApp.SelectedDocument.SelectedPlanogram.FitInScreen(Grid_MainWorkArea.ActualHeight - 20, Grid_MainWorkArea.ActualWidth, tag);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        /// <summary>
        /// The 3D counterpart of the fit button. It sizes against Rectangle_3DSizer, not the main
        /// work area, passes the full height with nothing taken off, and does nothing while the 3D
        /// container has no children.
        /// </summary>
        private void Button_FitToScreen3D_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button clickedButton
                        && clickedButton.Tag is string
                        && SpannerApp.SelectedDocument != null
                        && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    if (ContainerUIElement3D_Planogram.Children.Count > 0)
                    {
                        double wh = Rectangle_3DSizer.ActualHeight;
                        double aw = Rectangle_3DSizer.ActualWidth;
                        if (wh > 20 && aw > 0)
                        {
                            SpannerApp.SelectedDocument.SelectedPlanogram.FitInScreen3D(Rectangle_3DSizer.ActualHeight, Rectangle_3DSizer.ActualWidth, (string)clickedButton.Tag);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        /// <summary>
        /// The chosen zoom is applied to the selected planogram's DisplayPlanScale as a string; a
        /// selected value that is not a string is ignored.
        /// </summary>
        private void ComboBox_SelectZoom_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null
                        && sender is ComboBox comboBox
                        && comboBox.SelectedValue != null
                        && comboBox.SelectedValue is string value)
                {
                    SpannerApp.SelectedDocument.SelectedPlanogram.DisplayPlanScale = value;
                }
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        /// <summary>
        /// Accepts either a Button or a JellyButton whose DataContext is a Tuple&lt;string,
        /// int&gt;. Only the tuple's integer Item2 is passed to AddBay, and its string part is
        /// unused here.
        /// </summary>
        private void Button_AddBay_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button && SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    Button clickedButton = sender as Button;
                    if ((clickedButton as FrameworkElement).DataContext is Tuple<string, int>)
                    {
                        SpannerApp.SelectedDocument.SelectedPlanogram.AddBay(((clickedButton as FrameworkElement).DataContext as Tuple<string, int>).Item2);
                    }
                }
                else if (sender is JellyButton && SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    JellyButton clickedButton = sender as JellyButton;
                    if ((clickedButton as FrameworkElement).DataContext is Tuple<string, int>)
                    {
                        SpannerApp.SelectedDocument.SelectedPlanogram.AddBay(((clickedButton as FrameworkElement).DataContext as Tuple<string, int>).Item2);
                    }
                }
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        /// <summary>
        /// Clicking a drawn object updates the selection from the modifier keys, opens an editor on
        /// a double-click, and, on the equipment tab, expands the fitting that holds a clicked
        /// position.
        /// </summary>
        private void FrontOnDrawing_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is FrameworkElement && SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                     // The sender's DataContext is expected to be a FrontOnDrawingObj; the object
                     // acted on below is always its ObjectOf.
                     FrontOnDrawingObj offObj = (sender as FrameworkElement).DataContext as FrontOnDrawingObj;
                    // Shift is tested before Ctrl, so holding both goes to ShiftSelect. Ctrl adds
                    // to the selection, and a plain click clears the selection first so only this
                    // object stays selected.
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        SpannerApp.SelectedDocument.SelectedPlanogram.ShiftSelect(offObj.ObjectOf);
                    }
                    else if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        SpannerApp.SelectedDocument.SelectedPlanogram.SelectObject(offObj.ObjectOf);
                    }
                    else
                    {
                        SpannerApp.SelectedDocument.SelectedPlanogram.DeSelectAll();
                        SpannerApp.SelectedDocument.SelectedPlanogram.SelectObject(offObj.ObjectOf);
                    }
                    // The selection above has already run, so on a double-click the editor opens
                    // for an object that is now selected. Positions open the editor for their
                    // product, not for the position itself.
                    if (e.ClickCount > 1 && offObj.ObjectOf.typeIndex == PhysicalObj.TypeIndexPosition)
                    {
                        SpannerApp.SelectedDocument.EditProduct(((PositionObj)offObj.ObjectOf).Product);
                    }
                    else
                    {
                        if (e.ClickCount > 1 && offObj.ObjectOf.typeIndex == PhysicalObj.TypeIndexBay)
                        {
                            BayEditor bEdit = new((BayObj)offObj.ObjectOf)
                            {
                                Owner = this
                            };
                            bEdit.ShowDialog();
                        }
                        else if (e.ClickCount > 1 && offObj.ObjectOf.typeIndex == PhysicalObj.TypeIndexFitting)
                        {
                            FittingObj fitting = (FittingObj)offObj.ObjectOf;
                            if (fitting != null)
                            {
                                // The fitting's FittingType string picks the editor. Both pegboard
                                // types share PegboardEditor, and any type not listed opens no
                                // editor.
                                switch (fitting.FittingType)
                                {
                                    case "Curved Shelf":
                                        CurvedShelfEditor csEdit = new(fitting)
                                        {
                                            Owner = this
                                        };
                                        csEdit.ShowDialog();
                                        break;
                                    case "Shelf":
                                        ShelfEditor sEdit = new(fitting)
                                        {
                                            Owner = this
                                        };
                                        sEdit.ShowDialog();
                                        break;
                                    case "Chest":
                                        ChestEditor cEdit = new(fitting)
                                        {
                                            Owner = this
                                        };
                                        cEdit.ShowDialog();
                                        break;
                                    case "Bar":
                                        BarEditor barEdit = new(fitting)
                                        {
                                            Owner = this
                                        };
                                        barEdit.ShowDialog();
                                        break;
                                    case "Pegboard":
                                    case "Pegboard Multi":
                                        PegboardEditor pbEdit = new(fitting)
                                        {
                                            Owner = this
                                        };
                                        pbEdit.ShowDialog();
                                        break;
                                    case "Table":
                                        DisplayTableEditor dtEdit = new(fitting)
                                        {
                                            Owner = this
                                        };
                                        dtEdit.ShowDialog();
                                        break;
                                    case "Pallet":
                                        PalletEditor pEdit = new(fitting)
                                        {
                                            Owner = this
                                        };
                                        pEdit.ShowDialog();
                                        break;
                                }
                            }
                        }
                        else if (e.ClickCount > 1 && offObj.ObjectOf.typeIndex == 4)
                        {
                            PointOfSaleEditor posEdit = new((PointOfSaleObj)offObj.ObjectOf)
                            {
                                Owner = this
                            };
                            posEdit.ShowDialog();
                        }
                    }
                    // On any click, single or double, a position clicked while the equipment tab
                    // is open brings its fitting into view in that tab's list by expanding the
                    // fitting's expander.
                    if (offObj.ObjectOf.typeIndex == PhysicalObj.TypeIndexPosition && TabItem_Equipment.IsSelected)
                    {
                        // ContainerFromItem returns null when no container has been generated for
                        // the fitting, and the expansion is then skipped.
                        DependencyObject container = ItemsControl_Equipment_Fittings.ItemContainerGenerator.ContainerFromItem(((PositionObj)offObj.ObjectOf).Fitting);
                        if (container != null)
                        {
                            // The fitting's template is expected to have a Grid as the presenter's
                            // first visual child, with an Expander among that Grid's children; any
                            // other layout leaves everything collapsed.
                            if (container is ContentPresenter presenter
                                    && VisualTreeHelper.GetChildrenCount(presenter) > 0
                                    && VisualTreeHelper.GetChild(presenter, 0) is Grid grid)
                            {
                                Expander expander = grid.Children.OfType<Expander>().FirstOrDefault();
                                if (expander != null && !expander.IsExpanded)
                                {
                                    expander.IsExpanded = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        /// <summary>
        /// Thread safe way of incrementing the progress bar.
        /// </summary>
        /// <param name="increment"></param>
        public void IncrementProgressBar(double increment)
        {
            // Dispatcher.Invoke blocks the calling thread until the UI thread has run the addition
            // at Background priority. Any exception, including one raised on the UI thread, is
            // swallowed, so a failed increment is neither reported nor retried.
            try
            {
                ProgressBar_Main.Dispatcher.Invoke(() =>
                {
                    ProgressBar_Main.Value += increment;
                },
                    System.Windows.Threading.DispatcherPriority.Background);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Thread safe way to update the progress bar
        /// </summary>
        /// <param name="percentage"></param>
        public void UpdateProgressBar(double percentage)
        {
            try
            {
                // NaN and infinite values are dropped before they reach the UI thread, so the bar
                // keeps its previous value.
                if (!double.IsFinite(percentage))
                {
                    return;
                }
                // Unlike IncrementProgressBar, this sets an absolute value, and failures are
                // reported through ProcessError.
                ProgressBar_Main.Dispatcher.Invoke(() =>
                {
                    ProgressBar_Main.Value = percentage;
                },
                    System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        /// <summary>
        /// Turns the text of a dimension or angle box into an undoable change on the bound object
        /// and then reloads the box from the source. Callers run it only when a document and a
        /// planogram are selected.
        /// </summary>
        private void TextBox_EditDimensions(TextBox textBox)
        {
            BindingExpression bExp = textBox.GetBindingExpression(TextBox.TextProperty);
            if (bExp != null && bExp.ResolvedSourcePropertyName != null)
            {
                // The target is the binding's source when that source is a PhysicalObj; otherwise
                // it falls back to the planogram's previousSelectedObject. When neither exists, no
                // change is made, but the box is still refreshed at the end.
                PhysicalObj physicalObj = null;
                if (bExp.ResolvedSource != null
                        && bExp.ResolvedSource is PhysicalObj obj)
                {
                    physicalObj = obj;
                }
                else if (SelectedPlanogram != null && SelectedPlanogram.previousSelectedObject != null)
                {
                    physicalObj = SelectedPlanogram.previousSelectedObject;
                }
                // Angle properties are recognised by name: any name starting with Angle or
                // ArmAngle, plus MerchandiseAngleDesc.
                if (bExp.ResolvedSourcePropertyName.StartsWith("Angle")
                        || bExp.ResolvedSourcePropertyName.StartsWith("ArmAngle")
                        || bExp.ResolvedSourcePropertyName == "MerchandiseAngleDesc")
                {
                    // The degree sign is removed before parsing, and parsing uses the current
                    // culture. Text that does not parse makes no change, and the refresh below
                    // puts back the stored value.
                    if (physicalObj != null
                            && double.TryParse(textBox.Text.Replace("°", string.Empty), out double thetaD))
                    {
                        // Angles are stored as whole hundredths of a degree; for example, "12.5°"
                        // parses to 12.5 and is stored as 1250, and "12.345" rounds to 1235.
                        int theta = (int)Math.Round(thetaD * 100);
                        // The source property is found by dropping "Desc" from the bound name, so
                        // MerchandiseAngleDesc maps to MerchandiseAngle. It must be an int, and a
                        // change with an undo entry is made only when the new value differs.
                        PropertyInfo pInf = physicalObj.GetType().GetProperty(bExp.ResolvedSourcePropertyName.Replace("Desc", string.Empty));
                        if (pInf != null
                                && pInf.GetValue(physicalObj) is int ival
                                && ival != theta)
                        {
                            physicalObj.ChangeAngleAddUndo(bExp.ResolvedSourcePropertyName.Replace("Desc", string.Empty), theta);
                        }
                    }
                }
                else
                {
                    // For other properties, the binding's own converter turns the text back into a
                    // long. This keeps units and formatting the same as on display, and a result
                    // that is not a long is ignored.
                    if (physicalObj != null && bExp.ParentBinding.Converter != null)
                    {
                        object val = bExp.ParentBinding.Converter.ConvertBack(textBox.Text, typeof(long), null, CultureInfo.CurrentCulture);
                        if (val is long lVal)
                        {
                            physicalObj.ChangeDimensionAddUndo(bExp.ResolvedSourcePropertyName, lVal);
                        }
                    }
                    else if (physicalObj != null && SpannerApp.SelectedDocument != null
                                && SpannerApp.SelectedDocument.SelectedPlanogram != null
                                && textBox.Tag != null && textBox.Tag is string)
                    {
                        // With no converter, the box's Tag names the property to edit. Only
                        // MaxStack, MaxBack, MaxCaps and SideCapLinearFacings on a PositionObj are
                        // handled, and each needs a non-negative whole number different from the
                        // current int value.
                        PropertyInfo pInf = physicalObj.GetType().GetProperty((string)textBox.Tag);
                        if (pInf != null)
                        {
                            object val = pInf.GetValue(physicalObj);
                            string item = (string)textBox.Tag;
                            if ((item == "MaxStack" || item == "MaxBack" || item == "MaxCaps") && physicalObj is PositionObj pos && int.TryParse(textBox.Text, out int parsedInt) && parsedInt >= 0 && val is int ival && ival != parsedInt)
                            {
                                pos.ChangeMaxAddUndo((string)textBox.Tag, parsedInt);
                            }
                            else if (item == "SideCapLinearFacings" && physicalObj is PositionObj pos2 && int.TryParse(textBox.Text, out int parsedInt2) && parsedInt2 >= 0 && val is int ival2 && ival2 != parsedInt2)
                            {
                                pos2.ChangeSideCapLinearFacingsAddUndo(parsedInt2);
                            }
                        }
                    }
                }
                // Reloading the target always runs, so the box shows the value actually stored, or
                // reverts rejected text, even when nothing changed.
                bExp.UpdateTarget();
            }
        }

        /// <summary>
        /// Applies a pending edit when the box loses focus, so clicking away commits the text just
        /// as Enter does.
        /// </summary>
        private void TextBox_EditDimensions_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null
                        && sender is TextBox textBox)
                {
                    TextBox_EditDimensions(textBox);
                }
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        private void TextBox_EditDimensions_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Enter applies the edit and returns. Escape instead reloads the bound value,
                // dropping whatever was typed.
                if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null
                            && sender is TextBox textBox)
                    {
                        TextBox_EditDimensions(textBox);
                        return;
                    }
                }
                if (e.Key == Key.Escape && sender is TextBox textBox2)
                {
                    textBox2.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                }

            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        /// <summary>
        /// Forwards the JellyButton's string Tag as a command name to the selected planogram's
        /// SelectedObjectCommand; buttons with no string Tag do nothing.
        /// </summary>
        private void JellyButton_SelectedObjectCommand_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is JellyButton && SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    JellyButton jellyButton = sender as JellyButton;
                    if (jellyButton.Tag is string)
                    {
                        SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjectCommand((string)jellyButton.Tag);
                    }
                }
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        /// <summary>
        /// Enter pushes the view-point box to its source. For ViewPointX, ViewPointY and ViewPointZ
        /// the push happens only when the converted value differs from the current long on the
        /// source.
        /// </summary>
        private void TextBox_ViewPoint_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter && sender is TextBox textBox)
                {
                    BindingExpression bExp = textBox.GetBindingExpression(TextBox.TextProperty);
                    if (bExp != null && bExp.ResolvedSourcePropertyName != null)
                    {
                        switch (bExp.ResolvedSourcePropertyName)
                        {
                            case "ViewPointX":
                            case "ViewPointY":
                            case "ViewPointZ":
                                // This path calls the binding's converter and reads the property
                                // from ResolvedSource by reflection, so these bindings are
                                // expected to have a converter and a long source property; text
                                // that does not convert to a long is not pushed.
                                object val = bExp.ParentBinding.Converter.ConvertBack(textBox.Text, typeof(long), null, CultureInfo.CurrentCulture);
                                if (val is long lVal)
                                {
                                    PropertyInfo pInf = bExp.ResolvedSource.GetType().GetProperty(bExp.ResolvedSourcePropertyName);
                                    if (pInf != null)
                                    {
                                        object sourceVal = pInf.GetValue(bExp.ResolvedSource);
                                        if (sourceVal is long sVal && sVal != lVal)
                                        {
                                            bExp.UpdateSource();
                                        }
                                    }
                                }
                                break;
                            default:
                                // Any other bound property is pushed on Enter without comparison.
                                bExp.UpdateSource();
                                break;
                        }
                    }
                }
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        private void Button_FitSide3D_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    if (button.Tag is string)
                    {
                        // The button's string Tag is passed with the 3D sizer's current height and
                        // width. Unlike Button_FitToScreen3D_Click, this does not check for a
                        // minimum size or for an empty 3D container.
                        SpannerApp.SelectedDocument.SelectedPlanogram.FitSideInScreen3D(Rectangle_3DSizer.ActualHeight, Rectangle_3DSizer.ActualWidth, (string)button.Tag);
                    }
                }
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        private void Button_LookToMidPoint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button  && SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    // The button's Tag is not read here; any Button click re-aims the 3D view at
                    // the planogram's midpoint.
                    SpannerApp.SelectedDocument.SelectedPlanogram.LookToMidPoint3D();
                }
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }

        private void Button_Zoom3D_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    if (button.Tag is string)
                    {
                        // The string Tag is the only input to Zoom3D, so each zoom button's Tag
                        // decides the zoom action.
                        SpannerApp.SelectedDocument.SelectedPlanogram.Zoom3D((string)button.Tag);
                    }
                }
            }
            catch (Exception error)
            {
                SpannerApp.ProcessError(error);
            }
        }
        #endregion
        #region Main Menu Events
        #endregion
        #region Framework Events
        #endregion
        #region Functions
        #endregion
    }
}
