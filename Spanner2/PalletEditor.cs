/*
 * Lets the user edit one pallet fitting's dimensions, notch position, angles, flow, colours and
 * face images, applying each change at once as a DoingObj and recording it on a local undo list.
 * Each edit handler follows the same pattern: read the stored value, validate the new one, build a
 * DoingObj holding old and new values, call DoingDo(false), append it to Doings, clear ReDoings,
 * then refresh the binding and ObjectDescription. Undo and redo move actions between Doings and
 * ReDoings, replaying them with DoingDo(true) or DoingDo(false). The green tick hands every action
 * in Doings to the document's undo history in order, while the red cross or Escape undoes them
 * last-first so the fitting returns to its state on opening. Image slots are addressed by a fixed
 * list of six face names, and a name's position in that list is its key in the fitting's Images
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Xml.Linq;

namespace Spanner2
{
    // Editor for pallets / pallet-like fittings.
    // All changes flow through DoingObj so undo/redo works consistently.
    public partial class PalletEditor : Window
    {
        // Fitting being edited.
        public FittingObj EditPallet { get; set; } = null!;

        // Undo/Redo stacks.
        public ObservableCollection<DoingObj> Doings { get; set; } = null!;
        /// <summary>
        /// Holds actions undone inside this dialog; the last entry is the next one RedoOne replays,
        /// and every new edit clears it, so redo is only possible straight after undo.
        /// </summary>
        public ObservableCollection<DoingObj> ReDoings { get; set; } = null!;

        // Flow selector index.
        public int FlowIndex
        {
            // Maps the fitting's Flow text to its position in the flow selector, the inverse of
            // FlowFromIndex; any text outside the six known names gives -1, which a selector reads
            // as no selection.
            get
            {
                switch (EditPallet.Flow)
                {
                    case "Block": return 0;
                    case "Row/Column": return 1;
                    case "Split Row": return 2;
                    case "Split Column": return 3;
                    case "Brick": return 4;
                    case "Pinwheel": return 5;
                    default: return -1;
                }
            }
        }

        /// <summary>
        /// Both action lists start empty, so the dialog can only revert or commit changes made
        /// after it opened.
        /// </summary>
        public PalletEditor(FittingObj pallet)
        {
            InitializeComponent();
            EditPallet = pallet;
            Doings = new ObservableCollection<DoingObj>();
            ReDoings = new ObservableCollection<DoingObj>();
            DataContext = this; // enables {Binding EditPallet...}
        }

        /// <summary>
        /// Calls DragMove on a left press that reaches the window, so the window can be dragged by
        /// any area whose controls do not handle the press themselves.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }

        /// <summary>
        /// Cancel path: reverts every change through ExitThis; as in every handler here, an
        /// exception goes to the application's ProcessError instead of escaping the event.
        /// </summary>
        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExitThis();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Enumerable.Reverse yields a reversed sequence without changing Doings, so the latest
        /// action is undone first; later actions were recorded against values left by earlier ones,
        /// so undoing in any other order could restore wrong values. ReDoings is left alone because
        /// its actions are already undone.
        /// </summary>
        private void ExitThis()
        {
            // Revert all changes made in this dialog (reverse order).
            foreach (DoingObj doing in Doings.Reverse())
            {
                doing.DoingDo(true);
            }
            Close();
        }

        /// <summary>
        /// Commit path: the actions are already applied to the fitting, so they are only handed to
        /// the document's undo history, oldest first, keeping the order they were applied in.
        /// </summary>
        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (DoingObj doing in Doings)
                {
                    EditPallet.Planogram.Doc.AddUndo(doing);
                }
                Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        // Determines the numeric property bound to a numeric text box (physical dimension style).
        private PropertyInfo? TextBoxTextProperty(TextBox textBox)
        {
            // ResolvedSourcePropertyName is the last property name in the binding path, looked up
            // by reflection on FittingObj; an unbound box, or a name with no public FittingObj
            // property, gives null and the caller records nothing.
            BindingExpression? exp = textBox.GetBindingExpression(TextBox.TextProperty);
            if (exp != null && !string.IsNullOrEmpty(exp.ResolvedSourcePropertyName))
            {
                return typeof(FittingObj).GetProperty(exp.ResolvedSourcePropertyName);
            }
            return null;
        }

        // Editing numeric physical dimension fields.
        private void TextBox_Physical_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox textBox)
                {
                    PropertyInfo? propertyInfo = TextBoxTextProperty(textBox);
                    if (propertyInfo != null)
                    {
                        // Converts the typed text into the whole-number internal measurement held
                        // by FittingObj's long properties.
                        long lNew = EditPallet.Planogram.Doc.App.PhysicalMeasurementToSpannerMeasurement(textBox.Text);
                        object? propertyValue = propertyInfo.GetValue(EditPallet);
                        // Only long-valued properties are edited here; a bound property of another
                        // type is ignored, and an unchanged value records no action.
                        if (propertyValue is long existing)
                        {
                            if (lNew != existing)
                            {
                                // Properties not named in the switch keep these defaults: no range
                                // check, action Change Position and the raw property name as
                                // reference.
                                bool passed = true;
                                string action = "Change Position";
                                string doingReference = propertyInfo.Name;

                                switch (propertyInfo.Name)
                                {
                                    case nameof(FittingObj.Height):
                                    case nameof(FittingObj.Width):
                                    case nameof(FittingObj.Depth):
                                    case nameof(FittingObj.MaxMerchHeight):
                                        // Size dimensions must be strictly positive, so entering 0
                                        // is rejected here, while Riser and MaxMerchDepth below
                                        // accept 0.
                                        passed = lNew > 0;
                                        action = "Change Dimension";
                                        break;
                                    case nameof(FittingObj.Riser):
                                    case nameof(FittingObj.MaxMerchDepth):
                                        passed = lNew >= 0;
                                        action = "Change Dimension";
                                        break;
                                    // Offsets have no range check, so negative values are
                                    // accepted; their reference is passed through SpaceByCapitals.
                                    case nameof(FittingObj.YOffset):
                                    case nameof(FittingObj.ZOffset):
                                        action = "Change Dimension";
                                        doingReference = SpannerFunctions.SpaceByCapitals(doingReference);
                                        break;
                                    case nameof(FittingObj.EdgeSeparation):
                                    case nameof(FittingObj.BackSeparation):
                                    case nameof(FittingObj.MinimumSeparation):
                                    case nameof(FittingObj.MinimumFacingWidth):
                                    case nameof(FittingObj.BorderThickness):
                                        action = "Change Dimension";
                                        passed = lNew >= 0;
                                        doingReference = SpannerFunctions.SpaceByCapitals(doingReference);
                                        break;
                                }

                                if (passed)
                                {
                                    // long1 and long2 carry the old and new values;
                                    // positionsDetails stores what the planogram's
                                    // PositionsDetails() returns before DoingDo runs.
                                    DoingObj doing = new DoingObj(EditPallet.Planogram.Doc)
                                    {
                                        doingAction = action,
                                        long1 = existing,
                                        long2 = lNew,
                                        targetObject = EditPallet,
                                        doingReference = doingReference,
                                        positionsDetails = EditPallet.Planogram.PositionsDetails()
                                    };
                                    // Applying before adding means an exception from DoingDo skips
                                    // the Add, so an action that failed to apply never enters
                                    // Doings.
                                    doing.DoingDo(false);
                                    Doings.Add(doing);
                                    ReDoings.Clear();
                                }
                            }
                        }
                    }

                    // Runs whether or not an action was recorded, reloading the box from the
                    // stored value so rejected, unparsed or unchanged input is replaced by the
                    // current value.
                    textBox.GetBindingExpression(TextBox.TextProperty)!.UpdateTarget();
                    // Raises the change notice for ObjectDescription so anything bound to it
                    // re-reads after the edit.
                    EditPallet.CallPropertyChanged(nameof(EditPallet.ObjectDescription));
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void Button_ChangeNotch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Notch stepping needs the bay's notch grid, so a fitting with no bay ignores the
                // buttons.
                if (EditPallet.Bay() != null)
                {
                    if (sender is Button button)
                    {
                        if (button.Tag is string tag)
                        {
                            // dIndex is where the fitting's top sits on the notch grid, counted
                            // from NotchOffset in steps of NotchSeparation; a whole number means
                            // the top sits exactly on a notch.
                            double dIndex = (double)(EditPallet.TopOfFitting - EditPallet.Bay().NotchOffset) / EditPallet.Bay().NotchSeparation;
                            long lNew;
                            // Example with NotchOffset 100, NotchSeparation 25 and Height 50: a
                            // top at 200 gives dIndex 4, so Up targets notch 5 and lNew = 100 +
                            // 125 - 50 = 175, while Down targets notch 3 and gives 125.
                            if (dIndex == Math.Round(dIndex))
                            {
                                // Any tag other than Down moves up.
                                long direction = (tag == "Down") ? -1 : 1;
                                long iIndex = (long)Math.Round(dIndex) + direction;
                                // Subtracting Height turns the notch position wanted for the top
                                // into the fitting's Y.
                                lNew = EditPallet.Bay().NotchOffset + iIndex * EditPallet.Bay().NotchSeparation - EditPallet.Height;
                            }
                            else
                            {
                                // An off-grid top snaps to the nearest notch in the pressed
                                // direction instead of moving a full step: a top at 210 gives
                                // dIndex 4.4, Down floors to 4 (lNew 150) and Up ceils to 5 (lNew
                                // 175).
                                long iIndex = (tag == "Down") ? (long)Math.Floor(dIndex) : (long)Math.Ceiling(dIndex);
                                lNew = EditPallet.Bay().NotchOffset + iIndex * EditPallet.Bay().NotchSeparation - EditPallet.Height;
                            }

                            // A Y of zero or below is rejected and no action is recorded.
                            if (lNew > 0)
                            {
                                // Recorded as a plain Y change with old and new Y, the same form
                                // the notch text box uses.
                                DoingObj doing = new DoingObj(EditPallet.Planogram.Doc)
                                {
                                    doingAction = "Change Position",
                                    long1 = EditPallet.Y,
                                    long2 = lNew,
                                    targetObject = EditPallet,
                                    doingReference = nameof(EditPallet.Y),
                                    positionsDetails = EditPallet.Planogram.PositionsDetails()
                                };
                                doing.DoingDo(false);
                                Doings.Add(doing);
                                ReDoings.Clear();
                                EditPallet.CallPropertyChanged(nameof(EditPallet.ObjectDescription));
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

        private void TextBox_NotchIndex_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox textBox)
                {
                    // Non-numeric or negative entries record nothing but still reach the binding
                    // refresh below.
                    if (int.TryParse(textBox.Text, out int iValue))
                    {
                        if (iValue >= 0)
                        {
                            double dIndex = (double)(EditPallet.TopOfFitting - EditPallet.Bay().NotchOffset) / EditPallet.Bay().NotchSeparation;
                            long lNew;
                            if (dIndex == Math.Round(dIndex))
                            {
                                // The typed number is an absolute notch index: with NotchOffset
                                // 100, NotchSeparation 25 and Height 50, entering 3 gives Y = 100
                                // + 75 - 50 = 125, putting the top on notch 3.
                                lNew = EditPallet.Bay().NotchOffset + iValue * EditPallet.Bay().NotchSeparation - EditPallet.Height;
                            }
                            else
                            {
                                lNew = EditPallet.Bay().NotchOffset + iValue * EditPallet.Bay().NotchSeparation - EditPallet.Height;
                            }

                            // As with the step buttons, only a positive Y is applied.
                            if (lNew > 0)
                            {
                                DoingObj doing = new DoingObj(EditPallet.Planogram.Doc)
                                {
                                    doingAction = "Change Position",
                                    long1 = EditPallet.Y,
                                    long2 = lNew,
                                    targetObject = EditPallet,
                                    doingReference = nameof(EditPallet.Y),
                                    positionsDetails = EditPallet.Planogram.PositionsDetails()
                                };
                                doing.DoingDo(false);
                                Doings.Add(doing);
                                ReDoings.Clear();
                                EditPallet.CallPropertyChanged(nameof(EditPallet.ObjectDescription));
                            }
                        }
                    }

                    // Reloads the box from its bound source, replacing the typed text with the
                    // value taken from the fitting's new or unchanged position.
                    textBox.GetBindingExpression(TextBox.TextProperty)!.UpdateTarget();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        // Angle editing (slope, merch angle).
        private void TextBox_Angle_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox textBox)
                {
                    if (textBox.Tag is string tag)
                    {
                        // The degree sign is stripped so text displayed with it, such as 12.5°,
                        // still parses.
                        if (double.TryParse(textBox.Text.Replace("°", string.Empty), out double dNew))
                        {
                            // Angles are stored as hundredths of a degree: 12.5 becomes 1250;
                            // Math.Round uses banker's rounding, so 0.125 gives 12, not 13.
                            int iNew = (int)Math.Round(dNew * 100d);
                            int iOld = 0;
                            int iRefObj2 = 0;
                            bool valid = true;
                            switch (tag)
                            {
                                case "Slope":
                                    // Slope accepts -45.00 to 45.00 degrees inclusive; the current
                                    // AngleRight travels in referenceObject3 with the old
                                    // AngleDown.
                                    valid = iNew >= -4500 && iNew <= 4500;
                                    iOld = EditPallet.AngleDown;
                                    iRefObj2 = EditPallet.AngleRight;
                                    break;
                                case "Merchandising Angle":
                                    // The merchandising angle must lie strictly between 45 and 135
                                    // degrees, so entering exactly 45 or 135 is rejected.
                                    valid = iNew > 4500 && iNew < 13500;
                                    iOld = EditPallet.MerchandiseAngle;
                                    break;
                            }

                            if (valid)
                            {
                                // referenceObject1 and referenceObject2 hold the old and new
                                // hundredths, and doingReference is the tag text naming which
                                // angle was edited.
                                DoingObj doing = new DoingObj(EditPallet.Planogram.Doc)
                                {
                                    doingAction = "Change Angle",
                                    referenceObject1 = iOld,
                                    referenceObject2 = iNew,
                                    referenceObject3 = iRefObj2,
                                    targetObject = EditPallet,
                                    doingReference = tag
                                };
                                doing.DoingDo(false);
                                // As in the other edit handlers, the redo stack is cleared
                                // here.
                                Doings.Add(doing);
                                ReDoings.Clear();
                                EditPallet.CallPropertyChanged(nameof(EditPallet.ObjectDescription));
                            }
                        }

                        // Always reloads the box, so invalid or unparsed text shows the stored
                        // angle again.
                        textBox.GetBindingExpression(TextBox.TextProperty)!.UpdateTarget();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Inverse of FlowIndex; any index outside 0 to 5, including -1 for no selection, gives an
        /// empty string.
        /// </summary>
        public string FlowFromIndex(int indx)
        {
            switch (indx)
            {
                case 0: return "Block";
                case 1: return "Row/Column";
                case 2: return "Split Row";
                case 3: return "Split Column";
                case 4: return "Brick";
                case 5: return "Pinwheel";
                default: return string.Empty;
            }
        }

        private void ComboBox_Flow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox comboBox)
                {
                    // The action returned by SetFlow is applied here with DoingDo(false) and
                    // recorded; a null return records nothing.
                    DoingObj? doing = EditPallet.SetFlow(FlowFromIndex(comboBox.SelectedIndex));
                    if (doing != null)
                    {
                        doing.DoingDo(false);
                        Doings.Add(doing);
                        ReDoings.Clear();
                    }
                    // Re-reads FlowIndex into the selector so it matches the stored flow, even
                    // when the pick produced no action.
                    comboBox.GetBindingExpression(ComboBox.SelectedIndexProperty)!.UpdateTarget();
                    EditPallet.CallPropertyChanged(nameof(EditPallet.ObjectDescription));
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        // Undo/Redo.
        private void Button_UndoRedo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.Tag is string action)
                    {
                        // Any tag other than Undo is treated as Redo.
                        if (action == "Undo") UndoOne(); else RedoOne();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void UndoOne()
        {
            // With nothing to undo the call has no effect, so repeated Ctrl+Z past the first
            // change does nothing.
            if (Doings.Count > 0)
            {
                DoingObj doing = Doings.Last();
                // DoingDo(true) reverses the action, which then goes to the end of ReDoings so
                // RedoOne replays the most recently undone action first.
                doing.DoingDo(true);
                ReDoings.Add(doing);
                Doings.Remove(doing);
                EditPallet.CallPropertyChanged(nameof(EditPallet.ObjectDescription));
                // Refreshes every bound text box in the window, since an undone action may belong
                // to any field, not only the one last edited.
                UpdateTree(this);
            }
        }

        private void RedoOne()
        {
            if (ReDoings.Count > 0)
            {
                DoingObj doing = ReDoings.Last();
                // Replays forwards and moves the action back to Doings, so undo and redo keep both
                // lists in stack order.
                doing.DoingDo(false);
                Doings.Add(doing);
                ReDoings.Remove(doing);
                EditPallet.CallPropertyChanged(nameof(EditPallet.ObjectDescription));
                UpdateTree(this);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Escape cancels like the red cross, reverting every change and closing.
                if (e.Key == Key.Escape)
                {
                    ExitThis();
                }
                else if (e.Key == Key.Z && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                {
                    // KeyDown reports only the main key, so the keyboard state is checked for
                    // either Ctrl key to detect Ctrl+Z and Ctrl+Y.
                    UndoOne();
                }
                else if (e.Key == Key.Y && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                {
                    RedoOne();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void ColourPicker_ColourChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ColourPicker picker)
                {
                    // The picker's binding names which of the four colour properties it edits; any
                    // other source name leaves oldVal null and records nothing.
                    BindingExpression? exp = picker.GetBindingExpression(ColourPicker.ColourProperty);
                    if (exp != null)
                    {
                        string? oldVal = null;
                        switch (exp.ResolvedSourcePropertyName)
                        {
                            case nameof(FittingObj.Colour): oldVal = EditPallet.Colour; break;
                            case nameof(FittingObj.BorderColour): oldVal = EditPallet.BorderColour; break;
                            case nameof(FittingObj.RiserColour): oldVal = EditPallet.RiserColour; break;
                            case nameof(FittingObj.RiserBorderColour): oldVal = EditPallet.RiserBorderColour; break;
                        }
                        // An empty stored colour records nothing, and neither does a pick equal to
                        // the stored value.
                        if (!string.IsNullOrEmpty(oldVal) && oldVal != picker.Colour)
                        {
                            // The reference is the property name passed through SpaceByCapitals,
                            // with the old and new colour strings as the reference objects.
                            DoingObj doing = new DoingObj(EditPallet.Planogram.Doc)
                            {
                                doingAction = "Change Colour",
                                referenceObject1 = oldVal,
                                referenceObject2 = picker.Colour,
                                targetObject = EditPallet,
                                doingReference = SpannerFunctions.SpaceByCapitals(exp.ResolvedSourcePropertyName)
                            };
                            doing.DoingDo(false);
                            Doings.Add(doing);
                            ReDoings.Clear();
                            EditPallet.CallPropertyChanged(nameof(EditPallet.ObjectDescription));
                        }
                        // Reloads the picker from the stored colour, so a pick that recorded no
                        // action is reverted on screen.
                        exp.UpdateTarget();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        // Image context menu (slot-based for fitting faces and riser).

        private void MenuItem_Image_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem menuItem)
                {
                    if (menuItem.Tag is string action)
                    {
                        // The item's parent menu gives the Rectangle it opened on, and that
                        // Rectangle's Tag is the slot name used by CurrentImage and AddImage.
                        if (menuItem.Parent is ContextMenu contextMenu)
                        {
                            if (contextMenu.PlacementTarget is Rectangle rectangle)
                            {
                                if (rectangle.Tag is string imageKey)
                                {
                                    switch (action)
                                    {
                                        case "Save":
                                            {
                                                BitmapSource? bitmapSource = CurrentImage(imageKey);
                                                if (bitmapSource != null)
                                                {
                                                    EditPallet.Planogram.Doc.App.SaveImage(bitmapSource);
                                                }
                                                break;
                                            }
                                        case "Edit":
                                            {
                                                BitmapSource? bitmapSource = CurrentImage(imageKey);
                                                if (bitmapSource != null)
                                                {
                                                    ImageEditor editor = new ImageEditor(bitmapSource, null, imageKey);
                                                    editor.Owner = this;
                                                    editor.ShowDialog();
                                                    // Only an editor closed with a true DialogResult
                                                    // replaces the slot image with its edited copy.
                                                    if (editor.DialogResult == true)
                                                    {
                                                        AddImage(imageKey, editor.EditImage);
                                                    }
                                                }
                                                break;
                                            }
                                        case "Open":
                                            {
                                                // Open, Paste, Edit and ImageResources all go
                                                // through AddImage, so each creates one undoable Add
                                                // Image action.
                                                BitmapSource? bitmapSource = EditPallet.Planogram.Doc.App.OpenImage();
                                                if (bitmapSource != null)
                                                {
                                                    AddImage(imageKey, bitmapSource);
                                                }
                                                break;
                                            }
                                        case "Paste":
                                            {
                                                // Clipboard.GetImage returns null when the clipboard
                                                // holds no image, and then nothing is added.
                                                BitmapSource? bitmapSource = Clipboard.GetImage();
                                                if (bitmapSource != null)
                                                {
                                                    AddImage(imageKey, bitmapSource);
                                                }
                                                break;
                                            }
                                        case "Copy":
                                            {
                                                BitmapSource? bitmapSource = CurrentImage(imageKey);
                                                if (bitmapSource != null)
                                                {
                                                    Clipboard.SetImage(bitmapSource);
                                                }
                                                break;
                                            }
                                        case "Delete":
                                            {
                                                // Delete is only offered for slots that hold an
                                                // image, since ContextMenu_Image_Opened collapses it
                                                // otherwise.
                                                DoingObj doing = new DoingObj(EditPallet.Planogram.Doc)
                                                {
                                                    doingAction = "Delete Image",
                                                    targetObject = EditPallet,
                                                    doingReference = imageKey
                                                };
                                                doing.DoingDo(false);
                                                Doings.Add(doing);
                                                ReDoings.Clear();
                                                EditPallet.CallPropertyChanged(nameof(EditPallet.ObjectDescription));
                                                break;
                                            }
                                        case "ImageResources":
                                            {
                                                // A click on a resource sub-item bubbles up to the
                                                // parent item tagged ImageResources, so
                                                // OriginalSource is the sub-item whose int Tag is
                                                // the zero-based resource index set when the menu
                                                // opened.
                                                if (e.OriginalSource is MenuItem item)
                                                {
                                                    object? tagVal = item.Tag;
                                                    if (tagVal is int indx)
                                                    {
                                                        // The count check skips an index that is no longer
                                                        // in the resource list.
                                                        if (EditPallet.Planogram.Doc.ImageResources.Count > indx)
                                                        {
                                                            AddImage(imageKey, EditPallet.Planogram.Doc.ImageResources[indx]);
                                                        }
                                                    }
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

        // Current image retrieval for slot-based keys.
        private BitmapSource? CurrentImage(string imageKey)
        {
            // A slot's key in EditPallet.Images is its position in this list, with Shelf Riser 0,
            // Fitting Front 1 and so on to Fitting Left 5; AddImage and ContextMenu_Image_Opened
            // use the same list, and all three must keep the same order.
            string[] imagesList = new string[] { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left" };

            if (imagesList.Contains(imageKey))
            {
                int indx = Array.IndexOf(imagesList, imageKey);
                // An unknown name and an empty slot both return null.
                if (EditPallet.Images.ContainsKey(indx))
                {
                    return EditPallet.Images[indx];
                }
                else return null;
            }
            return null;
        }

        // Adds/replaces an image using slot-based storage.
        private void AddImage(string imageKey, BitmapSource bms)
        {
            // Names outside the six slots are ignored; the new bitmap goes in referenceObject2
            // with the slot name as reference, and replacing an existing image uses the same Add
            // Image action.
            string[] imagesList = new string[] { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left" };

            if (imagesList.Contains(imageKey))
            {
                DoingObj doing = new DoingObj(EditPallet.Planogram.Doc)
                {
                    doingAction = "Add Image",
                    targetObject = EditPallet,
                    referenceObject2 = bms,
                    doingReference = imageKey
                };
                doing.DoingDo(false);
                Doings.Add(doing);
                ReDoings.Clear();
                EditPallet.CallPropertyChanged(nameof(EditPallet.ObjectDescription));
            }
        }

        // Opened event for contextual image menus, hiding unavailable actions.
        private void ContextMenu_Image_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                string[] imagesList = new string[] { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left" };

                if (sender is ContextMenu contextMenu)
                {
                    if (contextMenu.PlacementTarget is Rectangle rectangle)
                    {
                        if (rectangle.Tag is string imageKey)
                        {
                            if (imagesList.Contains(imageKey))
                            {
                                // indx is the slot key, checked against EditPallet.Images for the
                                // actions that need an existing image.
                                int indx = Array.IndexOf(imagesList, imageKey);

                                foreach (var item in contextMenu.Items.OfType<MenuItem>())
                                {
                                    if (item.Tag is string)
                                    {
                                        switch (item.Tag as string)
                                        {
                                            case "Save":
                                            case "Copy":
                                            case "Edit":
                                            case "Delete":
                                                // Save, Copy, Edit and Delete act on the slot's
                                                // current image, so they are hidden when the slot is
                                                // empty.
                                                if (EditPallet.Images.ContainsKey(indx))
                                                {
                                                    item.Visibility = Visibility.Visible;
                                                }
                                                else
                                                {
                                                    item.Visibility = Visibility.Collapsed;
                                                }
                                                break;
                                            case "Paste":
                                                // Paste is shown only if the clipboard holds an
                                                // image at the moment the menu opens.
                                                if (Clipboard.ContainsImage())
                                                {
                                                    item.Visibility = Visibility.Visible;
                                                }
                                                else
                                                {
                                                    item.Visibility = Visibility.Collapsed;
                                                }
                                                break;
                                            case "ImageResources":
                                                if (EditPallet.Planogram.Doc.ImageResources.Count > 0)
                                                {
                                                    item.Visibility = Visibility.Visible;
                                                    // The submenu is rebuilt on every opening so it
                                                    // lists the document's current resources.
                                                    item.Items.Clear();
                                                    int ii = 1;
                                                    foreach (var resource in EditPallet.Planogram.Doc.ImageResources)
                                                    {
                                                        // Labels count from 1 while the Tag holds the
                                                        // zero-based index read by MenuItem_Image_Click, so
                                                        // the entry labelled 3 carries Tag 2.
                                                        var response = new MenuItem() { Tag = (ii - 1) };
                                                        var tb = new TextBlock() { Text = ii.ToString(), Margin = new Thickness(2, 0, 0, 0), Width = 20, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
                                                        // Highlights the resource already in this slot when
                                                        // it is the same entry as the slot's image.
                                                        if (EditPallet.Images.ContainsKey(indx) && EditPallet.Images[indx] == resource)
                                                        {
                                                            tb.FontWeight = FontWeights.Bold;
                                                            tb.Foreground = Brushes.MintCream;
                                                            tb.Background = Brushes.Green;
                                                        }
                                                        // Smaller fonts fit longer numbers in the 20-wide
                                                        // label: size 10 from 10 to 99, size 8 from 100 on.
                                                        if (ii >= 100)
                                                        {
                                                            tb.FontSize = 8;
                                                        }
                                                        else if (ii >= 10)
                                                        {
                                                            tb.FontSize = 10;
                                                        }
                                                        response.Icon = tb;
                                                        response.Header = new Image() { Source = resource, MaxHeight = 16, MaxWidth = 200 };
                                                        ii++;
                                                        item.Items.Add(response);
                                                    }
                                                }
                                                else
                                                {
                                                    item.Visibility = Visibility.Collapsed;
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

        // Collection view filter for clashes involving this fitting or its positions.
        private void CollectionViewSource_Clashes_Filter(object sender, FilterEventArgs e)
        {
            // Each item is a pair of clashing objects; the pair is shown when either side is this
            // fitting or is a position whose Fitting is this fitting, with typeIndex checked
            // before each cast.
            Tuple<PhysicalObj, PhysicalObj>? item = (Tuple<PhysicalObj, PhysicalObj>)e.Item;
            if (item != null)
            {
                if (item.Item1.typeIndex == PhysicalObj.TypeIndexFitting && (FittingObj)item.Item1 == EditPallet)
                {
                    e.Accepted = true;
                }
                else if (item.Item2.typeIndex == PhysicalObj.TypeIndexFitting && (FittingObj)item.Item2 == EditPallet)
                {
                    e.Accepted = true;
                }
                else if (item.Item1.typeIndex == PhysicalObj.TypeIndexPosition && ((PositionObj)item.Item1).Fitting == EditPallet)
                {
                    e.Accepted = true;
                }
                else if (item.Item2.typeIndex == PhysicalObj.TypeIndexPosition && ((PositionObj)item.Item2).Fitting == EditPallet)
                {
                    e.Accepted = true;
                }
                else
                {
                    e.Accepted = false;
                }
            }
            else
            {
                // A null item is rejected.
                e.Accepted = false;
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first, calling UpdateTarget on each TextBox Text binding; it
        /// does not descend into a TextBox, and a child that is not a UIElement is skipped along
        /// with its subtree.
        /// </summary>
        private void UpdateTree(UIElement uie)
        {
            if (uie != null)
            {
                if (uie is TextBox tb)
                {
                    var be = tb.GetBindingExpression(TextBox.TextProperty);
                    if (be != null)
                    {
                        be.UpdateTarget();
                    }
                }
                else
                {
                    int iCount = VisualTreeHelper.GetChildrenCount(uie);
                    if (iCount > 0)
                    {
                        for (int i = 0; i < iCount; i++)
                        {
                            DependencyObject? dependencyObject = VisualTreeHelper.GetChild(uie, i);
                            if (dependencyObject != null)
                            {
                                UIElement? item = dependencyObject as UIElement;
                                if (item != null)
                                {
                                    UpdateTree(item);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
