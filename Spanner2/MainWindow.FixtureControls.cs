/*
 * Handles the MainWindow controls for fittings, positions, the planogram list and the outlet
 * filter. Each handler reads the object it acts on either from the sender's DataContext or from
 * the window's SelectedObject and SelectedPlanogram. Most edits are not applied directly: they are
 * packed into DoingObj records holding an action name, a target and the old and new values, then
 * passed to a document's AddAndDo, and several per-corner changes are grouped into one combined
 * record. Reordering planograms spans three handlers: DragOver stores a target index in the drag
 * data, Drop reads it back, and pressing Escape in QueryContinueDrag cancels; both the drop and
 * the cancel path hide the drag indicator and clear dragable.
 */
using Microsoft.Win32;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Spanner2;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
// JellyButton_SelectedFittingSelectBay_Click
    private void JellyButton_SelectedFittingSelectBay_Click(object sender, RoutedEventArgs e)
    {
        // Selects the bay that holds the fitting bound to the clicked button, and does nothing if
        // the button, its fitting, the selected planogram or the bay is missing.
        try {
            JellyButton? jellyButton = sender as JellyButton;
            if (jellyButton is not null) {
                FittingObj? fittingObj = jellyButton.DataContext as FittingObj;
                if (fittingObj is not null && SelectedPlanogramNotNull && fittingObj.Bay() is not null) {
                    // Clearing the selection first leaves the bay as the only selected object,
                    // rather than adding it to whatever was already selected.
                    SelectedPlanogram!.DeSelectAll();
                    SelectedPlanogram.SelectObject(fittingObj.Bay());
                }
            }
        } catch (Exception ex) {
            // Exceptions are passed to ProcessError instead of escaping the event handler; almost
            // every handler below ends the same way.
            SpannerApp!.ProcessError(ex);
        }
    }

// JellyButton_PositionMinimumFacings_Click
    private void JellyButton_PositionMinimumFacings_Click(object sender, RoutedEventArgs e)
    {
        try {
            JellyButton? jellyButton = sender as JellyButton;
            if (jellyButton is not null) {
                PositionObj? positionObj = jellyButton.DataContext as PositionObj;
                if (positionObj is not null) {
                    // A Tag of exactly "Desired" passes true and any other string passes false; a
                    // null or non-string Tag changes nothing.
                    string? tagString = jellyButton.Tag as string;
                    if (tagString is not null) {
                        positionObj.SetMinimumFacings(tagString == "Desired");
                    }
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// ItemsControl_Planograms (PlanogramObj) Events
    private void ItemsControl_Planograms_DragOver(object sender, DragEventArgs e) {
        try {
            var data = e.Data;
            // The drag payload is looked up under the "Planogram" format, so a drag that carries
            // anything else does not move the indicator.
            object? dataObject = e.Data.GetData("Planogram");
            if (dataObject is not null) {
                PlanogramObj? planogram = dataObject as PlanogramObj;
                if (planogram is not null) {
                    var posdrag = e.GetPosition(ItemsControl_Planograms);
                    // Maps the pointer height to a row at 24 units per row, then clamps it to the
                    // valid list range. For example, with 3 planograms Y=50 gives 2.08, which
                    // rounds to 2; Y=100 gives 4.17, which rounds to 4 and is clamped to 2; a
                    // negative Y clamps to 0. Math.Round rounds halves to even by default, so Y=60
                    // (2.5) gives 2.
                    double index = posdrag.Y / 24d;
                    int int_index = Math.Max(0, Math.Min((int)Math.Round(index), planogram.Doc.Planograms.Count - 1));
                    // Writes the computed row into the drag data so that Drop can read it back;
                    // Drop has no other source for the target index.
                    e.Data.SetData("Planogram Index", int_index);
                    // Moves the on-screen drop indicator to the row the planogram would land in.
                    SpannerApp!.SetDragPlanogramMargin(int_index);
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

    private void ItemsControl_Planograms_Drop(object sender, DragEventArgs e) {
        try {
            // Both the index written by DragOver and the dragged planogram must be present;
            // otherwise no move is recorded, but the indicator is still hidden below.
            object? dataIndex = e.Data.GetData("Planogram Index");
            object? dataObject = e.Data.GetData("Planogram");
            if (dataIndex is not null && dataObject is not null) {
                if (dataIndex is int index) {
                    PlanogramObj? planogram = dataObject as PlanogramObj;
                    if (planogram is not null) {
                        // The current position is looked up in the planogram's own document list,
                        // the same list whose size DragOver used for clamping.
                        int currentIndex = planogram.Doc.Planograms.IndexOf(planogram);
                        // Dropping onto the row the planogram already occupies records no action.
                        if (currentIndex != index) {
                            // The move is recorded with the old index in index1 and the new index
                            // in index2 rather than changing the list directly.
                            planogram.Doc.AddAndDo(new DoingObj(planogram.Doc) {doingAction = "Move Planogram", targetObject = planogram, index1 = currentIndex, index2 = index});
                        }
                    }
                }
            }
            // Hides the drag indicator and resets dragable whether or not a move was recorded, so
            // a drop that was not accepted still ends the drag state.
            if (SpannerApp!.DragPlanogramVisibility == "Visible") {
                SpannerApp.DragPlanogramVisibility = "Collapsed";
            }
            dragable = false;
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

    /// <summary>
    /// Has no body, so the indicator stays where DragOver last placed it when the pointer leaves
    /// the list.
    /// </summary>
    private void ItemsControl_Planograms_DragLeave(object sender, DragEventArgs e) {
    }

    private void ItemsControl_Planograms_QueryContinueDrag(object sender, QueryContinueDragEventArgs e) {
        try {
            // Only Escape is handled: it hides the indicator, cancels the drag and resets
            // dragable. In every other case e.Action is left unchanged and the drag continues.
            if (e.EscapePressed) {
                if (SpannerApp!.DragPlanogramVisibility == "Visible") {
                    SpannerApp.DragPlanogramVisibility = "Collapsed";
                }
                e.Action = DragAction.Cancel;
                dragable = false;
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// Button_OutletFilter Events
    private void Button_OutletFilter_Click(object sender, RoutedEventArgs e)
    {
        try {
            // Rebuilds the checkbox list from the document's outlets each time the popup opens, so
            // ticks changed in an earlier popup that was cancelled are discarded.
            if (SpannerApp!.SelectedDocument is not null) {
                List<string> FilteredOutlets = SpannerApp.SelectedDocument.FilteredOutlets;
                // An empty filter list is shown with every outlet ticked.
                if (FilteredOutlets.Count == 0) {
                    ItemsControl_OutletFilter.ItemsSource = SpannerApp.SelectedDocument.Outlets.Select(ou => new BoolStringObj(true, ou)).ToList();
                } else {
                    // GroupJoin keeps the order of Outlets and ticks an outlet when at least one
                    // filter entry matches it. For example, Outlets [A, B, C] with a filter of [B]
                    // gives A unticked, B ticked and C unticked. Filter names not present in
                    // Outlets produce no row.
                    ItemsControl_OutletFilter.ItemsSource = SpannerApp.SelectedDocument.Outlets.GroupJoin(FilteredOutlets, ou => ou, f => f, (ou, f) => new BoolStringObj(f.Count() > 0, ou)).ToList();
                }
                Popup_OutletFilter.IsOpen = true;
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

    private void Button_OutletFilterAction_Click(object sender, RoutedEventArgs e)
    {
        try {
            Button? button = sender as Button;
            if (button is not null) {
                string? tagString = button.Tag as string;
                if (tagString is not null) {
                    // Dispatches on the button's Tag. "All" and "Clear" only change the ticks on
                    // the items already shown; nothing reaches the document until "OK". Unknown
                    // tags do nothing.
                    switch (tagString) {
                        case "Cancel":
                            Popup_OutletFilter.IsOpen = false;
                            break;
                        case "All":
                            foreach (BoolStringObj bs in ItemsControl_OutletFilter.ItemsSource.OfType<BoolStringObj>()) {
                                bs.Check = true;
                            }
                            break;
                        case "Clear":
                            foreach (BoolStringObj bs in ItemsControl_OutletFilter.ItemsSource.OfType<BoolStringObj>()) {
                                bs.Check = false;
                            }
                            break;
                        case "OK":
                            if (SpannerApp!.SelectedDocument is not null) {
                                // Stores the descriptions of the ticked items as the new filter.
                                // If every box is cleared, an empty list is stored, and the
                                // opening handler then shows every outlet ticked.
                                SpannerApp!.SelectedDocument.FilteredOutlets = ItemsControl_OutletFilter.ItemsSource.OfType<BoolStringObj>().Where(bs => bs.Check).Select(bs => bs.Desc).ToList();
                                // Refreshes the report so that it reflects the new outlet filter.
                                SpannerApp.RefreshReportIfShown();
                            }
                            Popup_OutletFilter.IsOpen = false;
                            break;
                        default:
                            break;
                    }
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// private void LaunchAssortmentTools()
    private void LaunchAssortmentTools()
    {
        try {
            // Reuses the first open RangeTools window if one exists and only creates a new one
            // when none is open, so this path never opens a second copy.
            if (Application.Current.Windows.OfType<RangeTools>().Count() == 0) {
                (new RangeTools(SpannerApp!)).Show();
            } else {
                Application.Current.Windows.OfType<RangeTools>().First().Show();
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// ComboBox_PegboardType_SelectionChanged
    private void ComboBox_PegboardType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try {
            if (sender is ComboBox comboBox) {
                if (comboBox.DataContext is FittingObj fitting) {
                    // Only a string SelectedValue is forwarded to the fitting; a null or
                    // non-string selection is ignored.
                    if (comboBox.SelectedValue is string selectedItemText) {
                        fitting.ChangePegboardType(selectedItemText);
                    }
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// PointOfSaleDisAppearViewRefresh and disappear event actions
    public void PointOfSaleDisAppearViewRefresh()
    {
        // Looks up the CollectionViewSource that lists point-of-sale objects and refreshes its
        // view, if the resource and its view exist.
        object objectResource = Resources["CollectionViewSource_PointOfSaleDisAppear"];
        if (objectResource is not null) {
            if (objectResource is System.Windows.Data.CollectionViewSource collectionViewSource) {
                if (collectionViewSource.View is not null) {
                    // Refresh runs CollectionViewSource_PointOfSaleDisAppear_Filter again over
                    // every item, so the list reflects DisAppear values that have just been
                    // changed.
                    collectionViewSource.View.Refresh();
                }
            }
        }
    }

    private void JellyButton_DisAppear_Click(object sender, RoutedEventArgs e)
    {
        try {
            JellyButton? jellyButton = sender as JellyButton;
            if (jellyButton is not null) {
                PhysicalObj? prodObj = jellyButton.DataContext as PhysicalObj;
                // A typeIndex of 4 is the condition for the cast to PointOfSaleObj below; other
                // physical objects are ignored.
                if (prodObj is not null && prodObj.typeIndex == 4) {
                    ((PointOfSaleObj)prodObj).SetDisAppearAddAndDo(true);
                    // The view is refreshed after the flag is set so that the newly hidden item
                    // appears in the filtered list.
                    PointOfSaleDisAppearViewRefresh();
                    // An object that has just been made to disappear is also removed from its
                    // planogram's selection, if it was selected.
                    if (prodObj.Planogram.SelectedObjects.Contains(prodObj)) {
                        prodObj.Planogram.DeSelectObject(prodObj, false);
                    }
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

    private void JellyButton_NotDisAppear_Click(object sender, RoutedEventArgs e)
    {
        try {
            JellyButton? jellyButton = sender as JellyButton;
            if (jellyButton is not null) {
                PhysicalObj? prodObj = jellyButton.DataContext as PhysicalObj;
                // Same check as the disappear handler. Here the flag is cleared and the view
                // refreshed, and the selection is left unchanged.
                if (prodObj is not null && prodObj.typeIndex == 4) {
                    ((PointOfSaleObj)prodObj).SetDisAppearAddAndDo(false);
                    PointOfSaleDisAppearViewRefresh();
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

    private void CollectionViewSource_PointOfSaleDisAppear_Filter(object sender, FilterEventArgs e)
    {
        // Accepts only PointOfSaleObj items whose DisAppear is true; any other item type is
        // filtered out.
        e.Accepted = ((e.Item is PointOfSaleObj) && ((PointOfSaleObj)(e.Item as PointOfSaleObj)!).DisAppear);

    }

// Button_ChangeNotch_Click
    private void Button_ChangeNotch_Click(object sender, RoutedEventArgs e)
    {
        try {
            if (sender is Button button) {
                FittingObj? fitting = button.DataContext as FittingObj;
                if (fitting is not null) {
                    string? action = button.Tag as string;
                    // Requires a Tag, a selected planogram and at least one bay in it, although
                    // the bay used below is the fitting's own.
                    if (action is not null && SelectedPlanogramNotNull && SelectedPlanogram!.Bays.Count > 0) {
                        BayObj? bay = fitting.Bay();
                        if (bay is not null) {
                            // The fitting's top is measured from the bay's first notch. A
                            // NotchSeparation of 0 makes the modulo throw, and the exception goes
                            // to ProcessError.
                            long offFit = fitting.TopOfFitting - bay.NotchOffset;
                            // A top that already sits on a notch moves a whole NotchSeparation: up
                            // for a Tag of "NotchUp" and down for any other Tag. For example, with
                            // NotchOffset 10, separation 25 and a top of 85, offFit is 75, so Y
                            // moves by plus or minus 25.
                            if (offFit % bay.NotchSeparation == 0) {
                                long offset = (action == "NotchUp") ? bay.NotchSeparation : -bay.NotchSeparation;
                                SpannerApp!.SelectedDocument!.AddAndDo(new DoingObj(SpannerApp!.SelectedDocument) {doingAction = "Change Position", long1 = fitting.Y, long2 = fitting.Y + offset, targetObject = fitting, doingReference = "Y", positionsDetails = fitting.PositionsDetails()});
                            } else {
                                // A top that lies between notches is snapped to the nearest notch
                                // above for "NotchUp" or below otherwise, and the notch height
                                // minus Height becomes the new Y. For example, with offset 10,
                                // separation 25, top 70 and Height 20: offFit is 60 and integers
                                // is 2, so up gives a top of 85 and a Y of 65, and down gives a
                                // top of 60 and a Y of 40.
                                long integers = offFit / bay.NotchSeparation;
                                long newY = (((action == "NotchUp") ? ((integers + 1) * bay.NotchSeparation + bay.NotchOffset) : (integers * bay.NotchSeparation + bay.NotchOffset))) - fitting.Height;
                                // Like the aligned case, this records a "Change Position" on Y
                                // with the old and new values and a snapshot from
                                // PositionsDetails.
                                SpannerApp!.SelectedDocument!.AddAndDo(new DoingObj(SpannerApp!.SelectedDocument) {doingAction = "Change Position", long1 = fitting.Y, long2 = newY, targetObject = fitting, doingReference = "Y", positionsDetails = fitting.PositionsDetails()});
                            }
                        }
                    }
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// JellyButton_Clear3D_Click
    private void JellyButton_Clear3D_Click(object sender, RoutedEventArgs e)
    {
        try {
            // Clears the 3D state of the selected planogram, if there is one.
            if (SelectedPlanogramNotNull) {
                SelectedPlanogram!.Clear3D();
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// ComboBox_ZFlow_SelectionChanged
    private void ComboBox_ZFlow_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try {
            ComboBox? comboBox = sender as ComboBox;
            if (comboBox is not null) {
                FittingObj? fitting = comboBox.DataContext as FittingObj;
                if (fitting is not null) {
                    // Reads the Tag of the newly added ComboBoxItem rather than SelectedValue;
                    // that Tag string is the Z flow value.
                    if (e.AddedItems.Count > 0) {
                        ComboBoxItem? cbi = e.AddedItems[0] as ComboBoxItem;
                        if (cbi is not null) {
                            string? zFlow = cbi.Tag as string;
                            // An action is recorded only when the flow actually changes, with the
                            // old value in referenceObject1 and the new value in referenceObject2.
                            if (zFlow is not null &&  fitting.ZFlow != zFlow) {
                                fitting.Planogram!.Doc.AddAndDo(new DoingObj(fitting.Planogram!.Doc) {doingAction = "Change Z Flow", targetObject = fitting, referenceObject1 = fitting.ZFlow, referenceObject2 = zFlow});
                            }
                        }
                    }
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// JellyButton_ManualChestCompressFlow_Click
    private void JellyButton_ManualChestCompressFlow_Click(object sender, RoutedEventArgs e)
    {
        try {
            JellyButton? jellyButton = sender as JellyButton;
            if (jellyButton is not null) {
                string? action = jellyButton.Tag as string;
                // Acts on the window's SelectedObject, not on the button's DataContext, and the
                // cast relies on typeIndex identifying a FittingObj.
                if (action is not null && SelectedObject is not null && SelectedObject.typeIndex == PhysicalObj.TypeIndexFitting) {
                    ((FittingObj)SelectedObject).CompressManualChest(action);
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// JellyButton_ChestPositionBackwardsForwards_Click
    private void JellyButton_ChestPositionBackwardsForwards_Click(object sender, RoutedEventArgs e)
    {
        try {
            JellyButton? jellyButton = sender as JellyButton;
            if (jellyButton is not null) {
                string? action = jellyButton.Tag as string;
                if (action is not null) {
                    PositionObj? positionObj = jellyButton.DataContext as PositionObj;
                    if (positionObj is not null) {
                        // "Back" raises RowY by one and any other Tag lowers it; for example, RowY
                        // 2 becomes 3 or 1. The same fitting is passed as both the source and the
                        // target reference, together with the current X and RowX, so the position
                        // stays in its chest.
                        positionObj.Planogram.Doc.AddAndDo(new DoingObj(positionObj.Planogram.Doc) {doingAction = "Move Position in Chest", targetObject = positionObj, referenceObject1 = positionObj.Fitting, referenceObject2 = positionObj.Fitting, referenceObject3 = positionObj.X, index1 = positionObj.RowX, index2 = ((action == "Back") ? positionObj.RowY + 1 : positionObj.RowY - 1), doingReference = "Move Row Z"});
                    }
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// JellyButton_ChestViewFromTop_Click
    private void JellyButton_ChestViewFromTop_Click(object sender, RoutedEventArgs e)
    {
        try {
            JellyButton? jellyButton = sender as JellyButton;
            if (jellyButton is not null) {
                FittingObj? fitting = jellyButton.DataContext as FittingObj;
                // The top view is only offered for fittings whose FittingType is "Chest".
                if (fitting is not null && fitting.FittingType == "Chest" && SelectedPlanogramNotNull) {
                    SelectedPlanogram!.ChestTopView(fitting);
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// JellyButton_PresetImageToImageResources_Click
    private void JellyButton_PresetImageToImageResources_Click(object sender, RoutedEventArgs e)
    {
        try {
            // Only opens the preset image popup; the choice itself is handled by the grid
            // MouseDown handler below.
            Popup_PresetImages.IsOpen = true;
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// Grid_SelectPresetImageToImageResources_MouseDown
    private void Grid_SelectPresetImageToImageResources_MouseDown(object sender, MouseButtonEventArgs e)
    {
        try {
            Grid? grid = sender as Grid;
            if (grid is not null) {
                // The grid is bound to a tuple of a name and a bitmap, and only the bitmap is
                // added to the document's image resources.
                Tuple<string, BitmapSource>? info = grid.DataContext as Tuple<string, BitmapSource>;
                if (info is not null) {
                    if (SpannerApp!.SelectedDocument is not null) {
                        SpannerApp!.SelectedDocument.AddImageResource(info.Item2);
                    }
                    // The popup closes even when no document is selected and nothing was added.
                    if (Popup_PresetImages.IsOpen) {
                        Popup_PresetImages.IsOpen = false;
                    }
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// ComboBox_RadiusChangeIndex_SelectionChanged
    private void ComboBox_RadiusChangeIndex_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try {
            // Runs only when a fitting is selected, and it recomputes every corner from the combo
            // index each time the selection changes.
            if (SelectedObject is not null && SelectedObject.typeIndex == PhysicalObj.TypeIndexFitting) {
                ComboBox? cb = sender as ComboBox;
                if (cb is not null) {
                    if (SelectedPlanogramNotNull) {
                        FittingObj? bay = (FittingObj?)SelectedObject;
                        List<DoingObj> doingObjects = new List<DoingObj>();
                        // Index 0 sets all four corners to the current CornerRadii value, adding
                        // one change for each corner that differs.
                        if (cb.SelectedIndex == 0)  {
                            long fc = bay!.CornerRadii;
                            if (bay.FrontLeftRadius != fc) {
                                doingObjects.Add(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Dimension", long1 = bay.FrontLeftRadius, long2 = fc, targetObject = bay, doingReference = "Front Left Radius", positionsDetails = bay.PositionsDetails()});
                            }
                            if (bay.FrontRightRadius != fc) {
                                doingObjects.Add(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Dimension", long1 = bay.FrontRightRadius, long2 = fc, targetObject = bay, doingReference = "Front Right Radius", positionsDetails = bay.PositionsDetails()});
                            }
                            if (bay.BackLeftRadius != fc) {
                                doingObjects.Add(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Dimension", long1 = bay.BackLeftRadius, long2 = fc, targetObject = bay, doingReference = "Back Left Radius", positionsDetails = bay.PositionsDetails()});
                            }
                            if (bay.BackRightRadius != fc) {
                                doingObjects.Add(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Dimension", long1 = bay.BackRightRadius, long2 = fc, targetObject = bay, doingReference = "Back Right Radius", positionsDetails = bay.PositionsDetails()});
                            }
                        } else if (cb.SelectedIndex == 1)  {
                            // Index 1 sets both front corners to the larger current front radius,
                            // capped by Width and Depth, and sets both back corners to 0. For
                            // example, with Width 600, Depth 400, FrontLeft 50 and FrontRight 80,
                            // fr is 80, so only FrontLeft changes.
                            long fr = Math.Min(bay!.Width, Math.Min(bay.Depth, Math.Max(bay.FrontLeftRadius, bay.FrontRightRadius)));
                            if (bay.FrontLeftRadius != fr) {
                                doingObjects.Add(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Dimension", long1 = bay.FrontLeftRadius, long2 = fr, targetObject = bay, doingReference = "Front Left Radius", positionsDetails = bay.PositionsDetails()});
                            }
                            if (bay.FrontRightRadius != fr) {
                                doingObjects.Add(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Dimension", long1 = bay.FrontRightRadius, long2 = fr, targetObject = bay, doingReference = "Front Right Radius", positionsDetails = bay.PositionsDetails()});
                            }
                            if (bay.BackLeftRadius != 0) {
                                doingObjects.Add(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Dimension", long1 = bay.BackLeftRadius, long2 = 0, targetObject = bay, doingReference = "Back Left Radius", positionsDetails = bay.PositionsDetails()});
                            }
                            if (bay.BackRightRadius != 0) {
                                doingObjects.Add(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Dimension", long1 = bay.BackRightRadius, long2 = 0, targetObject = bay, doingReference = "Back Right Radius", positionsDetails = bay.PositionsDetails()});
                            }
                        } else {
                            // Any other index keeps each corner but caps it. The cap is min(Width,
                            // Depth) when both back radii are 0 and half of each otherwise, using
                            // integer division. For example, with Width 601 and Depth 400 and a
                            // non-zero back radius, mf is 200, so a corner of 250 drops to 200.
                            long mf;
                            if (bay!.BackLeftRadius == 0 && bay.BackRightRadius == 0) {
                                mf = Math.Min(bay.Width, bay.Depth);
                            } else {
                                mf = Math.Min(bay.Width / 2, bay.Depth / 2);
                            }
                            if (bay.FrontLeftRadius > mf) {
                                doingObjects.Add(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Dimension", long1 = bay.FrontLeftRadius, long2 = mf, targetObject = bay, doingReference = "Front Left Radius", positionsDetails = bay.PositionsDetails()});
                            }
                            if (bay.FrontRightRadius > mf) {
                                doingObjects.Add(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Dimension", long1 = bay.FrontRightRadius, long2 = mf, targetObject = bay, doingReference = "Front Right Radius", positionsDetails = bay.PositionsDetails()});
                            }
                            if (bay.BackLeftRadius > mf) {
                                doingObjects.Add(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Dimension", long1 = bay.BackLeftRadius, long2 = mf, targetObject = bay, doingReference = "Back Left Radius", positionsDetails = bay.PositionsDetails()});
                            }
                            if (bay.BackRightRadius > mf) {
                                doingObjects.Add(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Dimension", long1 = bay.BackRightRadius, long2 = mf, targetObject = bay, doingReference = "Back Right Radius", positionsDetails = bay.PositionsDetails()});
                            }
                        }
                        // The per-corner changes are grouped into a single "Change Corner Radii"
                        // record, so they are applied through one AddAndDo call; when nothing
                        // differs, no record is added.
                        if (doingObjects.Count > 0) {
                            SelectedPlanogram!.Doc.AddAndDo(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Corner Radii", targetObject = doingObjects});
                        }
                        // Raised whether or not anything changed, so anything bound to the two
                        // combined radius properties reads them again.
                        bay.CallPropertyChanged("CornerRadii");
                        bay.CallPropertyChanged("FrontCornerRadii");
                    }
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// TextBox_CornerRadii_PreviewLostKeyboardFocus
    private void TextBox_CornerRadii_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        try {
            if (sender is TextBox textBox) {
                string? tag = textBox.Tag as string;
                if (tag is not null) {
                    // Converts the typed text to internal units before any limits are applied.
                    long sL = SpannerApp!.PhysicalMeasurementToSpannerMeasurement(textBox.Text);
                    System.Windows.Data.BindingExpression? bindingExpression = textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
                    if (bindingExpression != null) {
                        // The fitting is taken from the text box's binding source rather than from
                        // SelectedObject, yet the actions below are recorded on
                        // SelectedPlanogram's document.
                        object? source = bindingExpression.ResolvedSource;
                        if (source != null) {
                            FittingObj? bay = source as FittingObj;
                            if (bay is not null) {
                                // "Front Corner Radii" caps the value at both Depth and Width, and
                                // any other tag caps it at half of each. For example, with Width
                                // 500 and Depth 300, an entry of 400 becomes 300 for the front tag
                                // and 150 otherwise.
                                if (tag == "Front Corner Radii") {
                                    if (sL > bay.Depth) {
                                        sL = bay.Depth;
                                    }
                                    if (sL > bay.Width) {
                                        sL = bay.Width;
                                    }
                                } else {
                                    if (sL > bay.Depth/2) {
                                        sL = bay.Depth/2;
                                    }
                                    if (sL > bay.Width/2) {
                                        sL = bay.Width/2;
                                    }
                                }
                                // Compares against the combined property that matches the tag, and
                                // does nothing when the clamped value already equals it.
                                if (((tag == "Front Corner Radii") ? bay.FrontCornerRadii : bay.CornerRadii) != sL) {
                                    List<DoingObj> doingObjects = new List<DoingObj>();
                                    if (bay.FrontLeftRadius != sL) {
                                        doingObjects.Add(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Dimension", long1 = bay.FrontLeftRadius, long2 = sL, targetObject = bay, doingReference = "Front Left Radius", positionsDetails = bay.PositionsDetails()});
                                    }
                                    if (bay.FrontRightRadius != sL) {
                                        doingObjects.Add(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Dimension", long1 = bay.FrontRightRadius, long2 = sL, targetObject = bay, doingReference = "Front Right Radius", positionsDetails = bay.PositionsDetails()});
                                    }
                                    // The back corners change only for the exact tag "Corner
                                    // Radii". Any other non-front tag still clamps to half and
                                    // compares with CornerRadii, but edits only the front pair.
                                    if (tag == "Corner Radii") {
                                        if (bay.BackLeftRadius != sL) {
                                            doingObjects.Add(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Dimension", long1 = bay.BackLeftRadius, long2 = sL, targetObject = bay, doingReference = "Back Left Radius", positionsDetails = bay.PositionsDetails()});
                                        }
                                        if (bay.BackRightRadius != sL) {
                                            doingObjects.Add(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Dimension", long1 = bay.BackRightRadius, long2 = sL, targetObject = bay, doingReference = "Back Right Radius", positionsDetails = bay.PositionsDetails()});
                                        }
                                    }
                                    if (doingObjects.Count > 0) {
                                        // As in the combo handler, the corner edits are grouped
                                        // into one combined record.
                                        SelectedPlanogram!.Doc.AddAndDo(new DoingObj(SelectedPlanogram!.Doc) {doingAction = "Change Corner Radii", targetObject = doingObjects});
                                    }
                                    bay.CallPropertyChanged("CornerRadii");
                                    bay.CallPropertyChanged("FrontCornerRadii");
                                }
                            }
                        }
                        
                    }
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// TextBox_CornerRadii_KeyDown Enter -> apply
    private void TextBox_CornerRadii_KeyDown(object sender, KeyEventArgs e)
    {
        try {
            if (e.Key == Key.Enter) {
                // Enter reuses the focus-loss logic; that handler never reads its event args, so
                // none are passed.
                TextBox_CornerRadii_PreviewLostKeyboardFocus(sender, null!);
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// JellyButton_EdgeZOffsetCurvedShelf_Click
    private void JellyButton_EdgeZOffsetCurvedShelf_Click(object sender, RoutedEventArgs e)
    {
        try {
            // Requires a selected planogram and a selected fitting; the edge and Z offset are
            // worked out by the fitting from its radii.
            if (SelectedPlanogramNotNull && SelectedObject is not null && SelectedObject.typeIndex == PhysicalObj.TypeIndexFitting) {
                ((FittingObj)SelectedObject).SetCurvedShelfEdgeAndZoffsetFromRadii();
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// TextBox_PositionCover_LostFocus
    private void TextBox_PositionCover_LostFocus(object sender, RoutedEventArgs e)
    {
        try {
            if (sender is TextBox textBox) {
                if (SelectedObject is not null && SelectedObject.typeIndex == PhysicalObj.TypeIndexFitting) {
                    FittingObj? bay = (FittingObj?)SelectedObject;
                    double dv = double.NaN;
                    // The text is first parsed with any "%" removed. If that fails, only its digit
                    // characters are kept, so a decimal point is dropped as well; for example,
                    // "7.5x" becomes 75.
                    if (!double.TryParse(textBox.Text.Replace("%", string.Empty), out dv)) {
                        double.TryParse(new string(textBox.Text.Where(c => char.IsNumber(c)).ToArray()), out dv);
                    }
                    if (!double.IsNaN(dv)) {
                        // Position cover is only written for "Curved Shelf" and "Table" fittings
                        // that belong to a planogram.
                        if (bay!.FittingType == "Curved Shelf" || bay!.FittingType == "Table") {
                            if (bay.Planogram is not null) {
                                // The percentage is stored in hundredths and accepted only from
                                // 5000 to 10000, that is 50% to 100%. For example, "75%" gives
                                // 7500, which is accepted, and "40" gives 4000, which is rejected.
                                // Convert.ToInt32 rounds halves to even.
                                int intPercent = Convert.ToInt32(dv * 100);
                                if (intPercent >= 5000 && intPercent <= 10000 && intPercent != bay.PositionCover) {
                                    bay.Planogram.Doc.AddAndDo(new DoingObj(bay.Planogram.Doc) {doingAction = "Change Dimension", index1 = bay.PositionCover, index2 = intPercent, targetObject = bay, doingReference = "Position Cover", positionsDetails = bay.PositionsDetails()});
                                }
                            }
                        }
                    }
                    // Raised even when the input was rejected or unchanged, so the box shows the
                    // stored percentage again instead of the typed text.
                    bay!.CallPropertyChanged("PositionCoverPercent");
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// TextBox_PositionCover_KeyDown enter -> Apply
    private void TextBox_PositionCover_KeyDown(object sender, KeyEventArgs e)
    {
        try {
            if (e.Key == Key.Enter) {
                TextBox_PositionCover_LostFocus(sender, null!);
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// ComboBox_DisplayLegs_SelectionChanged
    private void ComboBox_DisplayLegs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try {
            ComboBox? cb = sender as ComboBox;
            if (cb is not null) {
                if (SelectedObject is not null && SelectedObject.typeIndex == PhysicalObj.TypeIndexFitting) {
                    string newValue = "Legs";
                    // Combo indexes 0 to 3 map to None, Legs, Block and Sides; any other index,
                    // including -1 when nothing is selected, falls back to "Legs".
                    switch (cb.SelectedIndex) {
                        case 0:
                            newValue = "None";
                            break;
                        case 1:
                            newValue = "Legs";
                            break;
                        case 2:
                            newValue = "Block";
                            break;
                        case 3:
                            newValue = "Sides";
                            break;
                        default:
                            break;
                    }
                    FittingObj? bay = (FittingObj?)SelectedObject;
                    // Leg display is recorded only for "Table" fittings and only when the value
                    // actually changes.
                    if (bay!.FittingType == "Table" && bay.LegDisplay != newValue) {
                        bay.Planogram!.Doc.AddAndDo(new DoingObj(bay.Planogram.Doc) {doingAction = "Change Leg Display", targetObject = bay, referenceObject1 = bay.LegDisplay, referenceObject2 = newValue});
                    }
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// ComboBox_SoftwareHardware_SelectionChanged
    private void ComboBox_SoftwareHardware_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try {
            ComboBox? cb = sender as ComboBox;
            if (cb is not null) {
                // ProcessRenderMode applies to the whole process: index 0 forces software
                // rendering and any other index restores the default mode.
                System.Windows.Media.RenderOptions.ProcessRenderMode = (cb.SelectedIndex == 0) ? RenderMode.SoftwareOnly : RenderMode.Default;
                // Notifies both graphics-mode properties so their bindings pick up the new render
                // mode.
                SpannerApp!.CallPropertyChanged("GraphicsMode");
                SpannerApp!.CallPropertyChanged("GraphicsModeIndex");
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// JellyButton_TableSnapPosition_Click
    private void JellyButton_TableSnapPosition_Click(object sender, RoutedEventArgs e)
    {
        try {
            JellyButton? jellyButton = sender as JellyButton;
            if (jellyButton is not null) {
                string? action = jellyButton.Tag as string;
                if (action is not null) {
                    PositionObj? positionObj = jellyButton.DataContext as PositionObj;
                    if (positionObj is not null) {
                        // The Tag string is passed through unchanged; the snap logic belongs to
                        // the position.
                        positionObj.SnapPositionOnTable(action);
                    }
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

// ComboBox_ShapeID_SelectionChanged
    private void ComboBox_ShapeID_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try {
            if (sender is ComboBox comboBox) {
                PositionObj? positionObj = comboBox.DataContext as PositionObj;
                if (positionObj is not null) {
                    List<Tuple<string, string, object?, object?>> details = new List<Tuple<string, string, object?, object?>>();
                    if (comboBox.SelectedItem is string selItemStr) {
                        // Nothing happens when the picked shape is already the one in use.
                        if (selItemStr != positionObj.MerchandisedShapeID) {
                            string p;
                            // The product field to edit depends on MerchStyle: Tray, Case and
                            // Other have their own shape fields, and any other style uses ShapeID.
                            switch (positionObj.MerchStyle) {
                                case "Tray":
                                    p = "TrayShapeID";
                                    break;
                                case "Case":
                                    p = "CaseShapeID";
                                    break;
                                case "Other":
                                    p = "OtherShapeID";
                                    break;
                                default:
                                    p = "ShapeID";
                                    break;
                            }
                            // Each detail holds the field name, its type name, the old value and
                            // the new value. For example, a "Case" position changing shape yields
                            // ("CaseShapeID", "System.String", old, new).
                            details.Add(new Tuple<string, string, object?, object?>(p, "System.String", positionObj.MerchandisedShapeID, selItemStr));
                            // The edit is recorded against the product rather than the position,
                            // so it applies through the product's document.
                            positionObj.Product!.Doc.AddAndDo(new DoingObj(positionObj.Product.Doc) {doingAction = "Edit Product", targetObject = positionObj.Product, referenceObject1 = details});
                        }
                    }
                }
            }
        } catch (Exception ex) {
            SpannerApp!.ProcessError(ex);
        }
    }

} // End of class MainWindow : Window, IComponentConnector, IStyleConnector
