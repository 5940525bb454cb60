/*
 * Hosts an editing window for a single fitting and records every change as an undoable step, local
 * to the window until it closes. Handlers for text boxes, notch buttons, angle fields, the flow
 * combo box, colour pickers, image menus and a check box each build a DoingObj, apply it at once
 * with DoingDo(false), append it to Doings and clear ReDoings. Undo and redo move steps between
 * those two collections. Confirming hands Doings, oldest first, to the document's undo list.
 * Cancelling or Escape reverses them newest first before closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for BarEditor.xaml
    /// </summary>
    public partial class BarEditor : Window
    {
        /// <summary>
        /// The fitting being edited, which all handlers read and change. It is set once in the
        /// constructor and is the root of the window's bindings.
        /// </summary>
        public FittingObj EditBar { get; set; }

        /// <summary>
        /// Steps applied in this window, oldest first. Each step is already applied to EditBar, so
        /// the list is both the in-window undo stack and what is passed to the document on confirm.
        /// </summary>
        public ObservableCollection<DoingObj> Doings { get; set; }
        /// <summary>
        /// Steps that were undone in this window, most recently undone last. Any new edit clears
        /// it, so redo only works until the next fresh change.
        /// </summary>
        public ObservableCollection<DoingObj> ReDoings { get; set; }

        /// <summary>
        /// Gives the combo box position for EditBar.Flow and must use the same order as
        /// FlowFromIndex. For example "Facings" maps to 3. A flow text not in the list gives -1,
        /// which leaves the combo box with no selection.
        /// </summary>
        public int FlowIndex
        {
            get
            {
                switch (EditBar.Flow)
                {
                    case "Left to Right":
                        return 0;
                    case "Right to Left":
                        return 1;
                    case "Spread Even":
                        return 2;
                    case "Facings":
                        return 3;
                    case "Manual":
                        return 4;
                    default:
                        return -1;
                }
            }            
        }

        /// <summary>
        /// DataContext is set last, after EditBar and both collections exist, so the XAML bindings
        /// resolve against populated properties.
        /// </summary>
        public BarEditor(FittingObj fitting)
        {
            InitializeComponent();
            EditBar = fitting;
            Doings = new ObservableCollection<DoingObj>();
            ReDoings = new ObservableCollection<DoingObj>();
            this.DataContext = this;
        }

        /// <summary>
        /// DragMove lets the window be moved by pressing the left button on any area whose control
        /// does not handle the press itself.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }
        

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
        /// Cancels the session. It walks Doings newest first and calls DoingDo(true) on each,
        /// unwinding the changes in the opposite order to the one they were applied in. Each step's
        /// "before" value was taken after the earlier steps had run. Nothing is passed to the
        /// document's undo list, and ReDoings is dropped with the window.
        /// </summary>
        private void ExitThis()
        {
            foreach (var doing in Doings.Reverse())
            {
                doing.DoingDo(true);
            }
            this.Close();
        }

        /// <summary>
        /// Confirms the session. The changes are already on EditBar, so nothing is re-applied. Each
        /// step is handed to the document's undo list in the order it was made, which leaves the
        /// newest edit as the last one added.
        /// </summary>
        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (var doing in Doings)
                {
                    EditBar.Planogram.Doc.AddUndo(doing);
                }
                this.Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Finds the FittingObj property a text box is bound to, from the binding's resolved source
        /// property name and reflection. This lets one LostFocus handler serve many text boxes. It
        /// returns null when the box has no Text binding or the name is not a public property of
        /// FittingObj.
        /// </summary>
        private PropertyInfo TextBoxTextProperty(TextBox textBox)
        {
            BindingExpression expression = textBox.GetBindingExpression(TextBox.TextProperty);

            if (expression != null && !string.IsNullOrEmpty(expression.ResolvedSourcePropertyName))
            {
                return typeof(FittingObj).GetProperty(expression.ResolvedSourcePropertyName);
            }

            return null;
        }

        /// <summary>
        /// Commits a measurement typed into a text box bound to a long property of EditBar. The
        /// text is converted by the application's physical-measurement parser. A step is recorded
        /// only when the property currently holds a long and the new value differs. The property
        /// name picks the check and the action label.
        /// </summary>
        private void TextBox_Physical_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                TextBox textBox = sender as TextBox;
                if (textBox != null)
                {
                    PropertyInfo property = TextBoxTextProperty(textBox);
                    if (property != null)
                    {
                        // The conversion runs before any comparison, so the value is in the same
                        // units as the stored long property.
                        var _value = EditBar.Planogram.Doc.App.PhysicalMeasurementToSpannerMeasurement(textBox.Text);
                        var preval = property.GetValue(EditBar);
                        // Properties that are not long are skipped entirely. They still get the
                        // target refresh below, which discards the typed text.
                        if ((preval != null) && (preval is long))
                        {
                            var prevalInt = (long)preval;
                            if (prevalInt != _value)
                            {
                                // Properties with no case below are treated as "Change Position"
                                // and are not range-checked.
                                var goodValue = true;
                                var action = "Change Position";
                                var dimensionProperty = property.Name;
                                switch (property.Name)
                                {
                                    // Sizes must be strictly positive. For example a Width of 0 is
                                    // rejected and the box reverts to the stored width.
                                    case "Height":
                                    case "Width":
                                    case "Depth":
                                    case "ArmDepth":
                                    case "Arm Depth":
                                        goodValue = _value > 0;
                                        action = "Change Dimension";
                                        break;
                                    // The riser and maximum merchandising depth may be zero but
                                    // not negative.
                                    case "Riser":
                                    case "MaxMerchDepth":
                                        goodValue = _value >= 0;
                                        action = "Change Dimension";
                                        break;
                                    // The offsets accept any value, including negative ones. Only
                                    // the reference label is spaced out.
                                    case "YOffset":
                                    case "ZOffset":
                                        action = "Change Dimension";
                                        dimensionProperty = SpannerFunctions.SpaceByCapitals(dimensionProperty);
                                        break;
                                    case "MinimumSeparation":
                                    case "EdgeSeparation":
                                    case "BackSeparation":
                                    case "MinimumFacingWidth":
                                    case "BorderThickness":
                                        action = "Change Dimension";
                                        goodValue = _value >= 0;
                                        dimensionProperty = SpannerFunctions.SpaceByCapitals(dimensionProperty);
                                        break;
                                }

                                if (goodValue)
                                {
                                    // positionsDetails is captured before DoingDo runs, so it
                                    // holds the planogram's positions as they were before this
                                    // change. long1 and long2 carry the old and new values of the
                                    // property named in doingReference.
                                    DoingObj newDoing = new DoingObj(EditBar.Planogram.Doc)
                                    {
                                        doingAction = action,
                                        long1 = prevalInt,
                                        long2 = _value,
                                        targetObject = EditBar,
                                        doingReference = dimensionProperty,
                                        positionsDetails = EditBar.Planogram.PositionsDetails(),
                                    };
                                    newDoing.DoingDo(false);
                                    Doings.Add(newDoing);
                                    ReDoings.Clear();
                                }
                            }
                        }

                    }

                    // The target refresh always runs, whether the value was accepted, rejected or
                    // unchanged. Rejected text reverts to the stored value, and accepted text is
                    // redisplayed as the binding formats it.
                    textBox.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
                    EditBar.CallPropertyChanged("ObjectDescription");
                }
            }
            catch(Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Moves the fitting so that its top lands on the next notch of its bay, in the direction
        /// given by the button's Tag. "Down" goes down; any other non-null Tag goes up. Nothing
        /// happens when the fitting has no bay.
        /// </summary>
        private void Button_ChangeNotch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (EditBar.Bay() != null)
                {
                    Button button = sender as Button;
                    if (button != null)
                    {
                        string dir = button.Tag as string;
                        if (dir != null)
                        {
                            // Finds the fractional notch position of the fitting's top. For
                            // example, with NotchOffset 10, NotchSeparation 25 and TopOfFitting
                            // 110 the index is (110-10)/25 = 4.0.
                            double notchIndex = (double)(EditBar.TopOfFitting - EditBar.Bay().NotchOffset) / EditBar.Bay().NotchSeparation;

                            long newY;
                            // When the top is exactly on a notch it moves one whole notch. From
                            // index 4.0, Down gives index 3 and newY = 10 + 3*25 - Height.
                            if (notchIndex == Math.Round(notchIndex))
                            {
                                long change = (dir == "Down") ? -1 : 1;
                                long newIndex = (long)Math.Round(notchIndex) + change;
                                // Height is subtracted because Y is set so that Y + Height sits on
                                // the notch. With Height 20 and index 3 this gives newY = 10 + 75
                                // - 20 = 65.
                                newY = EditBar.Bay().NotchOffset + (newIndex * EditBar.Bay().NotchSeparation) - EditBar.Height;
                            }
                            else
                            {
                                // When the top is between notches it snaps to the nearest notch in
                                // the chosen direction. With TopOfFitting 100 the index is 3.6:
                                // Down floors to 3 and up ceils to 4. So the first click only
                                // aligns the fitting and does not skip a notch.
                                long newIndex = (dir == "Down") ? (long)Math.Floor(notchIndex) : (long)Math.Ceiling(notchIndex);
                                newY = EditBar.Bay().NotchOffset + (newIndex * EditBar.Bay().NotchSeparation) - EditBar.Height;
                            }

                            // Positions at or below zero are refused, so a fitting cannot be
                            // stepped down to or below the base.
                            if (newY > 0)
                            {
                                // The step records the old and new Y together with a snapshot of
                                // positions taken before the move is applied.
                                DoingObj newDoing = new DoingObj(EditBar.Planogram.Doc)
                                {
                                    doingAction = "Change Position",
                                    long1 = EditBar.Y,
                                    long2 = newY,
                                    targetObject = EditBar,
                                    doingReference = "Y",
                                    positionsDetails = EditBar.Planogram.PositionsDetails(),
                                };
                                newDoing.DoingDo(false);
                                Doings.Add(newDoing);
                                ReDoings.Clear();

                                EditBar.CallPropertyChanged("ObjectDescription");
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
        /// Moves the fitting so that its top sits on the notch number typed by the user. Text that
        /// is not a non-negative integer is ignored and reverted by the refresh at the end.
        /// </summary>
        private void TextBox_NotchIndex_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                TextBox textBox = sender as TextBox;
                if (textBox != null)
                {
                    int notchIndex;
                    if (int.TryParse(textBox.Text, out notchIndex) && Convert.ToInt32(notchIndex) >= 0)
                    {
                        // Both branches below give the same Y: the typed notch is used whether or
                        // not the fitting is currently aligned. For example, notch 5 with
                        // NotchOffset 10, NotchSeparation 25 and Height 20 gives newY = 10 + 125 -
                        // 20 = 115.
                        double currIndex = (double)(EditBar.TopOfFitting - EditBar.Bay().NotchOffset) / EditBar.Bay().NotchSeparation;
                        long newY;
                        if (currIndex == Math.Round(currIndex))
                        {
                            newY = EditBar.Bay().NotchOffset + (notchIndex * EditBar.Bay().NotchSeparation) - EditBar.Height;
                        }
                        else
                        {
                            newY = EditBar.Bay().NotchOffset + (notchIndex * EditBar.Bay().NotchSeparation) - EditBar.Height;
                        }

                        // As with the notch buttons, a resulting Y of zero or less is not applied.
                        if (newY > 0)
                        {
                            DoingObj newDoing = new DoingObj(EditBar.Planogram.Doc)
                            {
                                doingAction = "Change Position",
                                long1 = EditBar.Y,
                                long2 = newY,
                                targetObject = EditBar,
                                doingReference = "Y",
                                positionsDetails = EditBar.Planogram.PositionsDetails(),
                            };
                            newDoing.DoingDo(false);
                            Doings.Add(newDoing);
                            ReDoings.Clear();

                            EditBar.CallPropertyChanged("ObjectDescription");
                        }
                    }
                    // Always resyncs the box with the bound value, so rejected input is replaced
                    // by the current notch.
                    textBox.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Commits an angle typed in degrees. The text box Tag says which angle it edits. The
        /// degree sign is removed, and the value is stored as a whole number of hundredths of a
        /// degree.
        /// </summary>
        private void TextBox_Angle_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                TextBox textBox = sender as TextBox;
                if (textBox != null)
                {
                    string angleDir = textBox.Tag as string;
                    if (angleDir != null)
                    {
                        double angle;
                        if (double.TryParse(textBox.Text.Replace("°", string.Empty), out angle))
                        {
                            // Converts to hundredths with rounding. For example 12.5 becomes 1250
                            // and 12.345 becomes 1235.
                            int d_angle = (int)Math.Round(angle * 100);
                            int fromVal = 0;
                            int fromValRight = 0;
                            bool goodValue = true;

                            switch (angleDir)
                            {
                                case "Slope":
                                    // The slope must lie between -45 and 45 degrees inclusive. The
                                    // current right angle is kept as well, so the step records
                                    // both parts of the fitting's tilt.
                                    goodValue = ((d_angle >= -4500) && (d_angle <= 4500));
                                    fromVal = EditBar.AngleDown;
                                    fromValRight = EditBar.AngleRight;
                                    break;
                                case "Merchandising Angle":
                                    // The merchandising angle must be strictly between 45 and 135
                                    // degrees. So 45 itself (4500) is rejected, while 90 (9000) is
                                    // accepted.
                                    goodValue = ((d_angle > 4500) && (d_angle < 13500));
                                    fromVal = EditBar.MerchandiseAngle;
                                    break;
                            }

                            if (goodValue)
                            {
                                // Angle steps use referenceObject1 for the old value and
                                // referenceObject2 for the new one in hundredths. referenceObject3
                                // holds the right angle, which is only filled for the slope and
                                // stays 0 otherwise.
                                DoingObj newDoing = new DoingObj(EditBar.Planogram.Doc)
                                {
                                    doingAction = "Change Angle",
                                    referenceObject1 = fromVal,
                                    referenceObject2 = d_angle,
                                    referenceObject3 = fromValRight,
                                    targetObject = EditBar,
                                    doingReference = angleDir,
                                };
                                newDoing.DoingDo(false);
                                Doings.Add(newDoing);
                                ReDoings.Clear();

                                EditBar.CallPropertyChanged("ObjectDescription");
                            }
                        }
                        // Runs whether or not the text parsed, so unparseable or out-of-range
                        // input reverts to the stored angle.
                        textBox.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Inverse of FlowIndex and must keep the same order. Indexes outside 0 to 4, including -1
        /// for no selection, give an empty string.
        /// </summary>
        public string FlowFromIndex(int indx)
        {
            switch (indx)
            {
                case 0:
                    return "Left to Right";
                case 1:
                    return "Right to Left";
                case 2:
                    return "Spread Even";
                case 3:
                    return "Facings";
                case 4:
                    return "Manual";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Turns a combo box selection into a flow change. EditBar.SetFlow builds the step but does
        /// not apply it. This handler applies and records the step, or records nothing when SetFlow
        /// returns null.
        /// </summary>
        private void ComboBox_Flow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox comboBox = sender as ComboBox;
                if (comboBox != null)
                {
                    DoingObj newDoing = EditBar.SetFlow(FlowFromIndex(comboBox.SelectedIndex));
                    if (newDoing != null)
                    {
                        newDoing.DoingDo(false);
                        Doings.Add(newDoing);
                        ReDoings.Clear();
                    }

                    // Pulls SelectedIndex back from FlowIndex, so the combo box always shows the
                    // flow the fitting actually has after the change or non-change.
                    comboBox.GetBindingExpression(Selector.SelectedIndexProperty).UpdateTarget();
                    EditBar.CallPropertyChanged("ObjectDescription");
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Shared by the undo and redo buttons. A Tag of "Undo" undoes, and any other non-null Tag
        /// redoes.
        /// </summary>
        private void Button_UndoRedo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button button = sender as Button;
                if (button != null)
                {
                    string undoRedo = button.Tag as string;

                    if (undoRedo != null)
                    {
                        if (undoRedo == "Undo")
                        {
                            UndoOne();
                        }
                        else
                        {
                            RedoOne();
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
        /// Reverses the newest step and moves it to ReDoings. It does nothing when Doings is empty.
        /// UpdateTree follows because undo changes EditBar without any text box losing focus, so
        /// their displayed text would otherwise stay stale.
        /// </summary>
        private void UndoOne()
        {
            if (Doings.Count > 0)
            {
                var doing = Doings.Last();
                doing.DoingDo(true);
                ReDoings.Add(doing);
                Doings.Remove(doing);
                EditBar.CallPropertyChanged("ObjectDescription");
                UpdateTree(this);
            }
        }

        /// <summary>
        /// Re-applies the most recently undone step and returns it to Doings. Repeated undo then
        /// redo therefore replays the steps in their original order. Like UndoOne, it refreshes
        /// every text box afterwards.
        /// </summary>
        private void RedoOne()
        {
            if (ReDoings.Count > 0)
            {
                var reDoing = ReDoings.Last();
                reDoing.DoingDo(false);
                Doings.Add(reDoing);
                ReDoings.Remove(reDoing);
                EditBar.CallPropertyChanged("ObjectDescription");
                UpdateTree(this);
            }
        }

        /// <summary>
        /// Escape cancels the session the same way as the red cross. Ctrl+Z and Ctrl+Y undo and
        /// redo within the window, and either Ctrl key counts.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Escape)
                {
                    ExitThis();
                }
                else if (e.Key == Key.Z)
                {
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        UndoOne();
                    }
                }
                else if (e.Key == Key.Y)
                {
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        RedoOne();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Records a colour change from one of the colour pickers. The picker's binding source name
        /// selects which of the four colour properties holds the previous colour. The comparison
        /// relies on EditBar still holding the old colour when this event fires.
        /// </summary>
        private void ColourPicker_ColourChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                ColourPicker colourPicker = sender as ColourPicker;
                if (colourPicker != null)
                {
                    BindingExpression expression = colourPicker.GetBindingExpression(ColourPicker.ColourProperty);
                    if (expression != null)
                    {
                        string fromColour = null;
                        // A source property not in this list leaves fromColour null, so no step is
                        // recorded.
                        switch (expression.ResolvedSourcePropertyName)
                        {
                            case "Colour":
                                fromColour = EditBar.Colour;
                                break;
                            case "BorderColour":
                                fromColour = EditBar.BorderColour;
                                break;
                            case "RiserColour":
                                fromColour = EditBar.RiserColour;
                                break;
                            case "RiserBorderColour":
                                fromColour = EditBar.RiserBorderColour;
                                break;
                        }

                        // Nothing is recorded when the previous colour is null or empty, or when
                        // it equals the picker's colour.
                        if (!string.IsNullOrEmpty(fromColour) && (fromColour != colourPicker.Colour))
                        {
                            DoingObj newDoing = new DoingObj(EditBar.Planogram.Doc)
                            {
                                doingAction = "Change Colour",
                                referenceObject1 = fromColour,
                                referenceObject2 = colourPicker.Colour,
                                targetObject = EditBar,
                                doingReference = SpannerFunctions.SpaceByCapitals(expression.ResolvedSourcePropertyName)
                            };
                            newDoing.DoingDo(false);
                            Doings.Add(newDoing);
                            ReDoings.Clear();

                            EditBar.CallPropertyChanged("ObjectDescription");
                        }

                        // Resyncs the picker with EditBar in all cases, so it shows the applied
                        // colour or reverts an ignored one.
                        expression.UpdateTarget();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Runs the image context menu. The clicked item's Tag names the command. The Tag of the
        /// rectangle the menu was opened on names the image slot, for example "Fitting Front".
        /// Every command that changes the fitting goes through AddImage or a "Delete Image" step,
        /// so it can be undone.
        /// </summary>
        private void MenuItem_Image_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem menuItem = sender as MenuItem;
                if (menuItem != null)
                {
                    string menuCommand = menuItem.Tag as string;

                    if (menuCommand != null)
                    {
                        ContextMenu contextMenu = menuItem.Parent as ContextMenu;
                        if (contextMenu != null)
                        {
                            Rectangle rectangle = contextMenu.PlacementTarget as Rectangle;
                            if (rectangle != null)
                            {
                                string imageKey = rectangle.Tag as string;
                                if (imageKey != null)
                                {
                                    switch (menuCommand)
                                    {
                                        case "Save":
                                            {
                                                // Save, Edit and Copy need an existing image in the
                                                // slot. CurrentImage returns null for an empty slot,
                                                // and these commands then do nothing.
                                                BitmapSource bmsc = CurrentImage(imageKey);
                                                if (bmsc != null)
                                                {
                                                    EditBar.Planogram.Doc.App.SaveImage(bmsc);
                                                }

                                                break;
                                            }
                                        case "Edit":
                                            {
                                                BitmapSource bmsc = CurrentImage(imageKey);
                                                if (bmsc  != null)
                                                {
                                                    // The editor runs modally with this window as owner.
                                                    // Its result replaces the slot image only when the
                                                    // dialog returns true.
                                                    ImageEditor imageEditor = new ImageEditor(bmsc, null, imageKey);
                                                    imageEditor.Owner = this;
                                                    imageEditor.ShowDialog();
                                                    if (imageEditor.DialogResult == true)
                                                    {
                                                        AddImage(imageKey, imageEditor.EditImage);
                                                    }
                                                }

                                                break;
                                            }
                                        case "Open":
                                            {
                                                // Open and Paste only add an image when the file
                                                // dialog or clipboard actually supplies one.
                                                BitmapSource bms = EditBar.Planogram.Doc.App.OpenImage();
                                                if (bms != null)
                                                {
                                                    AddImage(imageKey, bms);
                                                }

                                                break;
                                            }
                                        case "Paste":
                                            {
                                                BitmapSource bms = Clipboard.GetImage();
                                                if (bms != null)
                                                {
                                                    AddImage(imageKey, bms);
                                                }

                                                break;
                                            }
                                        case "Copy":
                                            {
                                                BitmapSource bmsc = CurrentImage(imageKey);
                                                if (bmsc != null)
                                                {
                                                    Clipboard.SetImage(bmsc);
                                                }

                                                break;
                                            }
                                        case "Delete":
                                            {
                                                // Delete is not checked against an empty slot here.
                                                // The menu hides this item when the slot has no
                                                // image.
                                                DoingObj newDoing = new DoingObj(EditBar.Planogram.Doc)
                                                {
                                                    doingAction = "Delete Image",
                                                    targetObject = EditBar,
                                                    doingReference = imageKey
                                                };
                                                newDoing.DoingDo(false);
                                                Doings.Add(newDoing);
                                                ReDoings.Clear();
                                                EditBar.CallPropertyChanged("ObjectDescription");
                                                break;
                                            }
                                        case "ImageResources":
                                            // Here the sender is the "ImageResources" parent item,
                                            // while OriginalSource is the sub-item clicked. Its
                                            // Tag is the 0-based resource index set when the menu
                                            // opened.
                                            MenuItem resourcesMenuItem = e.OriginalSource as MenuItem;
                                            if (resourcesMenuItem != null)
                                            {
                                                var indxr = resourcesMenuItem.Tag;
                                                if (indxr is int)
                                                {
                                                    var indx = (int)indxr;
                                                    // The bounds check guards against the resource list
                                                    // having shrunk since the sub-menu was built.
                                                    if (EditBar.Planogram.Doc.ImageResources.Count > indx)
                                                    {
                                                        AddImage(imageKey, EditBar.Planogram.Doc.ImageResources[indx]);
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
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        
        /// <summary>
        /// Returns the image in the given slot, or null for an unknown key or an empty slot. A
        /// key's slot number is its position in the array; for example "Fitting Top" is slot 3.
        /// This array must stay in the same order as the ones in AddImage and
        /// ContextMenu_Image_Opened, or the slot numbers will disagree.
        /// </summary>
        private BitmapSource CurrentImage(string imageKey)
        {
            string[] images = { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left" };
            if (images.Contains(imageKey))
            {
                var indx = Array.IndexOf(images, imageKey);
                if (EditBar.Images.ContainsKey(indx))
                {
                    return EditBar.Images[indx];
                }

                return null;
            }

            return null;
        }

        /// <summary>
        /// Records and applies an "Add Image" step for the named slot, with the new image in
        /// referenceObject2. Keys not in the list are ignored silently. The array order must match
        /// CurrentImage.
        /// </summary>
        private void AddImage(string imageKey, BitmapSource bms)
        {
            string[] images = { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left" };
            if (images.Contains(imageKey))
            {
                var indx = Array.IndexOf(images, imageKey);

                DoingObj newDoing = new DoingObj(EditBar.Planogram.Doc)
                {
                    doingAction = "Add Image",
                    targetObject = EditBar,
                    referenceObject2 = bms,
                    doingReference = imageKey
                };
                newDoing.DoingDo(false);
                Doings.Add(newDoing);
                ReDoings.Clear();
                EditBar.CallPropertyChanged("ObjectDescription");
            }
        }

        /// <summary>
        /// Prepares the image context menu each time it opens. Item visibility is set from the
        /// slot's current state, and the image resource sub-menu is rebuilt so it reflects the
        /// document's current resources. Items whose Tag is not handled below, such as Open, keep
        /// whatever visibility they had.
        /// </summary>
        private void ContextMenu_Image_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                string[] images = { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left" };

                ContextMenu contextMenu = sender as ContextMenu;
                if (contextMenu != null)
                {
                    Rectangle rectangle = contextMenu.PlacementTarget as Rectangle;
                    if (rectangle != null)
                    {
                        string imageKey = rectangle.Tag as string;
                        if (imageKey != null)
                        { 
                            if (images.Contains(imageKey))
                            {
                                var indx = Array.IndexOf(images, imageKey);

                                foreach (var item in contextMenu.Items.OfType<MenuItem>())
                                {
                                    if (item.Tag is string)
                                    {
                                        string menuCommand = item.Tag as string;
                                        if (menuCommand != null)
                                        {
                                            switch(menuCommand)
                                            {
                                                case "Save":
                                                case "Copy":
                                                case "Edit":
                                                case "Delete":
                                                    // Save, Copy, Edit and Delete only make sense when
                                                    // the slot holds an image, so they are collapsed
                                                    // otherwise.
                                                    if (EditBar.Images.ContainsKey(indx))
                                                    {
                                                        item.Visibility = Visibility.Visible;
                                                    }
                                                    else
                                                    {
                                                        item.Visibility = Visibility.Collapsed;
                                                    }
                                                    break;
                                                case "Paste":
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
                                                    if (EditBar.Planogram.Doc.ImageResources.Count > 0)
                                                    {
                                                        item.Visibility = Visibility.Visible;
                                                        // The sub-menu is cleared before rebuilding, so
                                                        // opening the menu repeatedly does not add duplicate
                                                        // entries.
                                                        item.Items.Clear();
                                                        int ir = 1;
                                                        foreach (var ir_item in EditBar.Planogram.Doc.ImageResources)
                                                        {
                                                            MenuItem menuItem = new MenuItem();
                                                            // The label ir counts from 1, while the Tag is the
                                                            // 0-based index that MenuItem_Image_Click uses into
                                                            // ImageResources.
                                                            menuItem.Tag = ir - 1; // we are using 0 based array indexes
                                                            TextBlock textBlock = new TextBlock()
                                                            {
                                                                Text = ir.ToString(),
                                                                Margin = new Thickness(2, 0, 0, 0),
                                                                Width = 20,
                                                                HorizontalAlignment = HorizontalAlignment.Center,
                                                                TextAlignment = TextAlignment.Center
                                                            };
                                                            // The resource already used in this slot is
                                                            // highlighted. This relies on reference equality
                                                            // between the stored image and the resource object.
                                                            if (EditBar.Images.ContainsKey(indx) && EditBar.Images[indx] == ir_item)
                                                            {
                                                                textBlock.FontWeight = FontWeights.Bold;
                                                                textBlock.Foreground = Brushes.MintCream;
                                                                textBlock.Background = Brushes.Green;
                                                            }
                                                            // Shrinks the label to fit the 20-wide box. Labels
                                                            // 10 to 99 use size 10, and labels of 100 or more
                                                            // use size 8.
                                                            if (ir >= 100)
                                                            {
                                                                textBlock.FontSize = 8;
                                                            }
                                                            else if (ir >= 10)
                                                            {
                                                                textBlock.FontSize = 10;
                                                            }
                                                            menuItem.Icon = textBlock;

                                                            menuItem.Header = new Image()
                                                            {
                                                                Source = ir_item,
                                                                MaxHeight = 16,
                                                                MaxWidth = 200
                                                            };
                                                            ir += 1;
                                                            item.Items.Add(menuItem);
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
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Shows only clash pairs that involve this fitting. A pair passes when either side is this
        /// fitting itself, or is a position whose Fitting is this fitting. typeIndex is checked
        /// before each cast, so a side is only cast to the type it reports.
        /// </summary>
        private void CollectionViewSource_Clashes_Filter(object sender, FilterEventArgs e)
        {
            var item = (Tuple<PhysicalObj, PhysicalObj>)e.Item;
            if (item != null)
            {
                if ((item.Item1.typeIndex == PhysicalObj.TypeIndexFitting) && ((FittingObj)item.Item1 == EditBar))
                {
                    e.Accepted = true;
                    return;
                }
                else if ((item.Item2.typeIndex == PhysicalObj.TypeIndexFitting) && ((FittingObj)item.Item2 == EditBar))
                {
                    e.Accepted = true;
                    return;
                }
                else if ((item.Item1.typeIndex == PhysicalObj.TypeIndexPosition) && ((PositionObj)item.Item1).Fitting == EditBar)
                {
                    e.Accepted = true;
                    return;
                }
                else if ((item.Item2.typeIndex == PhysicalObj.TypeIndexPosition) && ((PositionObj)item.Item2).Fitting == EditBar)
                {
                    e.Accepted = true;
                    return;
                }
                else
                {
                    e.Accepted = false;
                    return;
                }
            }
            else
            {
                e.Accepted = false;
            }
        }

        /// <summary>
        /// Recursively walks the visual tree and refreshes the Text binding of every TextBox, so
        /// that values changed by undo or redo are redisplayed. Children of a TextBox are not
        /// visited, and visual children that are not UIElements are skipped.
        /// </summary>
        private void UpdateTree(UIElement uie)
        {
            if (uie != null)
            {
                var t = uie as TextBox;
                if(t != null)
                {
                    BindingExpression expression = t.GetBindingExpression(TextBox.TextProperty);
                    if (expression != null)
                    { 
                        expression.UpdateTarget(); 
                    }
                }
                else
                {
                    var c = VisualTreeHelper.GetChildrenCount(uie);
                    if (c > 0)
                    {
                        for(int i = 0; i < c; i++)
                        {
                            var cc = VisualTreeHelper.GetChild(uie, i);
                            if (cc != null)
                            {
                                var ccc = cc as UIElement;
                                if (ccc != null)
                                {
                                    UpdateTree(ccc);
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Records a change to the exclude-from-product-report flag. An indeterminate check box
        /// counts as unchecked. A step is made only when the value differs from EditBar's and the
        /// fitting belongs to a planogram. The new value travels as "Y" or "N" in doingReference.
        /// </summary>
        private void CheckBox_ExcludeProductReport_Checking(object sender, RoutedEventArgs e)
        {
            CheckBox CB = sender as CheckBox;
            if (CB != null)
            {
                var id = CB.IsChecked.GetValueOrDefault();
                if ((id != EditBar.ExcludeProductReport) && (EditBar.Planogram != null))
                    {
                        DoingObj newDoing = new DoingObj(EditBar.Planogram.Doc)
                        {
                            doingAction = "Change Exclude from Product Report",
                            targetObject = this.EditBar,
                            doingReference = id ? "Y" : "N"
                        };

                        newDoing.DoingDo(false);
                        Doings.Add(newDoing);
                        ReDoings.Clear();
                    }
                }
            }
    }
}
