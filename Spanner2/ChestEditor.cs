/*
 * A WPF dialog for editing one fitting that collects every change in a local undo list until the
 * user confirms or cancels. Each recorded edit becomes a DoingObj. The handler applies it with
 * DoingDo(false), appends it to Doings and clears ReDoings. These edits come from text boxes
 * losing focus, notch buttons, angle boxes, flow combos, colour pickers, the image context menu
 * and compress buttons. Undo and redo move the newest entry between Doings and ReDoings, reversing
 * with DoingDo(true) or reapplying with DoingDo(false). The green tick passes Doings to the
 * document's undo history in the order applied, while the red cross or Escape reverses them newest
 * first; errors in handlers go to MainWindow.SharedApp.ProcessError.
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
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Spanner2
{
    public partial class ChestEditor : Window
    {
        /// <summary>
        /// The fitting being edited, set by the constructor. Every handler dereferences it without
        /// a null check, so the editor is only usable when built through the constructor.
        /// </summary>
        public FittingObj? EditFitting { get; set; }
        /// <summary>
        /// Changes applied in this session, oldest first. UndoOne takes from the end,
        /// GreenTick_Click hands them to the document in this order, and ExitThis reverses them
        /// from the end.
        /// </summary>
        public ObservableCollection<DoingObj> Doings { get; set; }
        /// <summary>
        /// Changes that have been undone and can be redone, used as a stack. Every new edit clears
        /// it, so redo never reapplies a change on top of a newer one.
        /// </summary>
        public ObservableCollection<DoingObj> ReDoings { get; set; }

        /// <summary>
        /// Maps EditFitting.Flow to a combo index and is the inverse of FlowFromIndex. An unknown
        /// flow gives -1, which a WPF Selector treats as no selection.
        /// </summary>
        public int FlowIndex
        {
            get
            {
                switch (EditFitting.Flow)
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
        /// Builds the editor around an existing fitting with empty undo and redo lists.
        /// </summary>
        public ChestEditor(FittingObj fitting)
        {
            InitializeComponent();
            EditFitting = fitting;
            Doings = new ObservableCollection<DoingObj>();
            ReDoings = new ObservableCollection<DoingObj>();
            // Assigned after EditFitting and both collections, so XAML bindings that resolve
            // against this window find them already set.
            DataContext = this;
        }
        /// <summary>
        /// Lets the user move the window by dragging any area whose left mouse-down reaches the
        /// window itself.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }
        /// <summary>
        /// Cancel: every change made in this editor is reversed before closing.
        /// </summary>
        private void RedCross_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                ExitThis();
            }
            catch (Exception error) { MainWindow.SharedApp.ProcessError(error); }
        }
        /// <summary>
        /// Reverses every applied change newest first, so each reversal sees the state its own
        /// change produced. For example, edits A then B are undone as B then A. None of them reach
        /// the document's undo history.
        /// </summary>
        private void ExitThis()
        {
            foreach(DoingObj doing in Doings.Reverse())
            {
                doing.DoingDo(true);
            }
            Close();
        }
        /// <summary>
        /// Commit: the changes are already applied, so they are only registered with the document's
        /// undo list, oldest first, and not run again. Anything left in ReDoings is dropped with
        /// the window.
        /// </summary>
        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach(DoingObj doing in Doings)
                {
                    EditFitting.Planogram.Doc.AddUndo(doing);
                }
                Close();
            }
            catch (Exception error) { MainWindow.SharedApp.ProcessError(error); }
        }
        /// <summary>
        /// Finds the FittingObj property that a TextBox's Text is bound to, using the binding's
        /// resolved source property name and reflection on FittingObj. It returns null when there
        /// is no binding, the name is empty, or FittingObj has no public property of that name.
        /// </summary>
        private PropertyInfo? TextBoxTextProperty(TextBox textBox)
        {
            BindingExpression be = textBox.GetBindingExpression(TextBox.TextProperty);
            if(be != null)
            {
                if (!string.IsNullOrEmpty(be.ResolvedSourcePropertyName))
                {
                    Type e = typeof(FittingObj);
                    return e.GetProperty(be.ResolvedSourcePropertyName);
                }
            }
            return null;
        }
        // Lost focus is used to capture changes to datum positions
        private void TextBox_Physical_LostFocus(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Handles any text box bound to a long-valued measurement of the fitting. The text
                // is converted to internal units, compared with the stored value, validated by
                // property name and recorded as an undoable change.
                if (sender is TextBox textBox)
                {
                    PropertyInfo? attribute = TextBoxTextProperty(textBox);
                    if (attribute != null)
                    {
                        // The physical text such as a measurement with units becomes the internal
                        // long unit that the fitting's properties hold.
                        long currentValue = EditFitting.Planogram.Doc.App.PhysicalMeasurementToSpannerMeasurement(textBox.Text);
                        object? attributeValue = attribute.GetValue(EditFitting);
                        if (attributeValue != null)
                        {
                            // Only long properties are edited here; any other type falls through
                            // to the refresh below.
                            if (attributeValue is long from)
                            {
                                // An unchanged value creates no undo entry.
                                if (from != currentValue)
                                {
                                    bool isValid = true;
                                    string action = "Change Position";
                                    string reference = attribute.Name;
                                    // Picks the undo label and the range rule by property name.
                                    // Names not listed keep "Change Position", no range check and
                                    // the raw name as reference. For example, Width typed as 0 is
                                    // rejected because it must be above zero, while Riser as 0 is
                                    // accepted.
                                    switch (attribute.Name)
                                    {
                                        case "Height":
                                        case "Width":
                                        case "Depth":
                                        case "MaxMerchHeight":
                                            isValid = currentValue > 0;
                                            action = "Change Dimension";
                                            break;
                                        case "Riser":
                                        case "MaxMerchDepth":
                                            isValid = currentValue >= 0;
                                            action = "Change Dimension";
                                            break;
                                        case "YOffset":
                                        case "ZOffset":
                                            action = "Change Dimension";
                                            // For these names the reference is passed through
                                            // SpaceByCapitals; Height, Width, Depth,
                                            // MaxMerchHeight, Riser and MaxMerchDepth keep the raw
                                            // property name.
                                            reference = SpannerFunctions.SpaceByCapitals(reference);
                                            break;
                                        case "BorderThickness":
                                        case "LeftWall":
                                        case "BackWall":
                                        case "RightWall":
                                        case "FrontWall":
                                        case "FloorHeight":
                                        case "MinimumSeparation":
                                        case "MinimumFacingWidth":
                                        case "EdgeSeparation":
                                        case "BackSeparation":
                                            action = "Change Dimension";
                                            isValid = currentValue >= 0;
                                            reference = SpannerFunctions.SpaceByCapitals(reference);
                                            break;
                                    }
                                    // An invalid value is dropped without a message; the binding
                                    // refresh below puts the stored value back in the box.
                                    if (isValid)
                                    {
                                        // long1 holds the old value and long2 the new one.
                                        // positionsDetails is captured in the initializer, so it
                                        // reflects the planogram before DoingDo applies the
                                        // change.
                                        DoingObj doing = new DoingObj(EditFitting.Planogram.Doc)
                                        {
                                            doingAction = action,
                                            long1 = from,
                                            long2 = currentValue,
                                            targetObject = EditFitting,
                                            doingReference = reference,
                                            positionsDetails = EditFitting.Planogram.PositionsDetails()
                                        };
                                        // DoingDo(false) applies the change; DoingDo(true) is the
                                        // reverse used by undo and cancel.
                                        doing.DoingDo(false);
                                        Doings.Add(doing);
                                        // A new edit invalidates anything previously undone.
                                        ReDoings.Clear();

                                    }

                                }
                            }
                        }
                    }
                    // Pushes the fitting's value back into the box, so rejected, unchanged or
                    // reformatted input is replaced by the stored value as the binding formats it.
                    textBox.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
                    // Tells the fitting to raise a change for ObjectDescription so any display
                    // bound to it refreshes after the edit.
                    EditFitting.CallPropertyChanged("ObjectDescription");

                }
            }
            catch (Exception error) { MainWindow.SharedApp.ProcessError(error); }
        }
        private void Button_ChangeNotch_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Moves the fitting so its top lands on the next notch up or down. Nothing happens
                // when the fitting has no bay.
                if (EditFitting.Bay() != null)
                {
                    if (sender is Button button)
                    {
                        if (button.Tag is string tag)
                        {
                            // Y is the bottom of the fitting and so the top should land on a notch equal to 
                            // NotchOffset plus an integral number of separations
                            double r = (double)(EditFitting.TopOfFitting - EditFitting.Bay().NotchOffset) / (double)EditFitting.Bay().NotchSeparation;
                            long newY;

                            // When the top already sits on a notch, it moves a whole notch. With r
                            // = 2, Up gives n = 3 and a top of 85, and Down gives n = 1 and a top
                            // of 35.
                            if (r == Math.Round(r))
                            {
                                // A tag of "Down" moves down; any other tag moves up.
                                long shift = tag == "Down" ? -1 : 1;
                                long n = (long)Math.Round(r) + shift;

                                // Y is the bottom, so the notch height minus the fitting's Height
                                // gives the new Y.
                                newY = EditFitting.Bay().NotchOffset + n * EditFitting.Bay().NotchSeparation - EditFitting.Height;

                            }
                            else
                            {
                                // When the top is between notches, it snaps to the nearest notch
                                // in the chosen direction. With a top at 70, r = 2.4, so Down
                                // gives n = 2 (top 60) and Up gives n = 3 (top 85).
                                long n = tag == "Down" ? (long)Math.Floor(r) : (long)Math.Ceiling(r);

                                newY = EditFitting.Bay().NotchOffset + n * EditFitting.Bay().NotchSeparation - EditFitting.Height;
                            }
                            // A move that would put the bottom at or below zero is ignored.
                            if(newY > 0)
                            {
                                // Recorded like a typed Y change, with the old and new Y as long1
                                // and long2 and the positions captured before applying.
                                DoingObj doing = new DoingObj(EditFitting.Planogram.Doc)
                                {
                                    doingAction = "Change Position",
                                    long1 = EditFitting.Y,
                                    long2 = newY,
                                    targetObject = EditFitting,
                                    doingReference = "Y",
                                    positionsDetails = EditFitting.Planogram.PositionsDetails()
                                };
                                doing.DoingDo(false);
                                Doings.Add(doing);
                                ReDoings.Clear();
                                EditFitting.CallPropertyChanged("ObjectDescription");
                            }
                        }
                    }
                }
            }
            catch (Exception error) { MainWindow.SharedApp.ProcessError(error); }
        }
        private void TextBox_NotchIndex_LostFocus(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox textBox)
                {
                    // Text that is not a whole number, or is negative, is ignored and the box is
                    // reset below.
                    if(int.TryParse(textBox.Text, out int notchIndex) && notchIndex >= 0)
                    {
                        // Y is the bottom of the fitting and so the top should land on a notch equal to 
                        // NotchOffset plus an integral number of separations
                        double r = (double)(EditFitting.TopOfFitting - EditFitting.Bay().NotchOffset) / (double)EditFitting.Bay().NotchSeparation;
                        long newY;
                        // Both branches compute the same Y, so the result depends only on the
                        // index typed and not on where the top currently sits.
                        if (r == Math.Round(r))
                        {
                            newY = (long)(EditFitting.Bay().NotchOffset + (notchIndex * EditFitting.Bay().NotchSeparation) - EditFitting.Height);
                        }
                        else
                        {
                            newY = (long)(EditFitting.Bay().NotchOffset + (notchIndex * EditFitting.Bay().NotchSeparation) - EditFitting.Height);
                        }
                        // Indices whose notch would leave the bottom at or below zero are ignored.
                        if (newY > 0)
                        {
                            DoingObj doing = new DoingObj(EditFitting.Planogram.Doc)
                            {
                                doingAction = "Change Position",
                                long1 = EditFitting.Y,
                                long2 = newY,
                                targetObject = EditFitting,
                                doingReference = "Y",
                                positionsDetails = EditFitting.Planogram.PositionsDetails()
                            };
                            doing.DoingDo(false);
                            Doings.Add(doing);
                            ReDoings.Clear();
                            EditFitting.CallPropertyChanged("ObjectDescription");
                        }
                    }
                    // Refreshes the box from the fitting so it shows the notch index of the
                    // position actually in effect.
                    textBox.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
                }
            }
            catch (Exception error) { MainWindow.SharedApp.ProcessError(error); }
        }
        private void TextBox_Angle_LostFocus(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox textBox)
                {
                    // The box's Tag says which angle is being edited, either "Slope" or
                    // "Merchandising Angle".
                    if(textBox.Tag is string tag)
                    {
                        // A trailing degree sign is stripped, and the number is parsed with the
                        // current culture.
                        if (double.TryParse(textBox.Text.Replace("°", string.Empty), out double d))
                        {
                            // convert from degrees to Spanner angle measurement
                            int t = (int)Math.Round(d * 100);
                            int a = 0;
                            int r = 0;
                            bool isValid = true;
                            switch (tag)
                            {
                                case "Slope":
                                    // Slope must lie between -45° and 45° inclusive. AngleRight is
                                    // carried along as referenceObject3 with the current slope.
                                    isValid = (t >= -4500 && t <= 4500);
                                    a = EditFitting.AngleDown;
                                    r = EditFitting.AngleRight;
                                    break;
                                case "Merchandising Angle":
                                    // The merchandising angle must lie strictly between 45° and
                                    // 135°. For example, 90° gives 9000 and is accepted, while 45°
                                    // gives 4500 and is rejected.
                                    isValid = (t > 4500 && t < 13500);
                                    a = EditFitting.MerchandiseAngle;
                                    break;
                            }
                            if (isValid)
                            {
                                // referenceObject1 holds the old angle and referenceObject2 the
                                // new one, both in hundredths of a degree. doingReference names
                                // which angle changed.
                                DoingObj doing = new DoingObj(EditFitting.Planogram.Doc)
                                {
                                    doingAction = "Change Angle",
                                    referenceObject1 = a,
                                    referenceObject2 = t,
                                    referenceObject3 = r,
                                    targetObject = EditFitting,
                                    doingReference = tag
                                };
                                doing.DoingDo(false);
                                Doings.Add(doing);
                                ReDoings.Clear();
                                EditFitting.CallPropertyChanged("ObjectDescription");
                            }
                        }
                        // Resets the box from the fitting, so rejected or unparseable input
                        // reverts to the stored angle.
                        textBox.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
                    }
                }
            }
            catch (Exception error) { MainWindow.SharedApp.ProcessError(error); }
        }
        /// <summary>
        /// Inverse of FlowIndex; an index outside 0 to 4 gives an empty string, which is passed on
        /// to SetFlow.
        /// </summary>
        public string FlowFromIndex(int indx)
        {
            switch(indx)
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
        private void ComboBox_Flow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if(sender is ComboBox cb)
                {
                    // SetFlow supplies the change for the chosen flow, and it is applied here. A
                    // null return records nothing.
                    DoingObj? doing = EditFitting.SetFlow(FlowFromIndex(cb.SelectedIndex));
                    if(doing != null)
                    {
                        doing.DoingDo(false);
                        Doings.Add(doing);
                        ReDoings.Clear();
                    }
                    // Re-reads FlowIndex so the combo shows the fitting's actual flow, even when
                    // no change was recorded.
                    cb.GetBindingExpression(Selector.SelectedIndexProperty).UpdateTarget();
                    EditFitting.CallPropertyChanged("ObjectDescription");
                }
            }
            catch (Exception error) { MainWindow.SharedApp.ProcessError(error); }
        }
        private void ComboBox_ZFlow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox cb)
                {
                    // The order of this list must match the order of the combo's items, because
                    // the selected index is used to look the flow up. "Manual" has no counterpart
                    // here.
                    List<string> validFlows = new List<string> { "Front to Back", "Back to Front", "Spread Even", "Facings" };
                    
                    // A selection of -1 or beyond the list records nothing.
                    if(cb.SelectedIndex > -1 && cb.SelectedIndex < validFlows.Count)
                    {
                        string flow = validFlows[cb.SelectedIndex];
                        // Selecting the flow already set records no change.
                        if (flow != EditFitting.ZFlow)
                        {
                            // referenceObject1 holds the old Z flow and referenceObject2 the new
                            // one.
                            DoingObj doing = new DoingObj(EditFitting.Planogram.Doc)
                            {
                                doingAction = "Change Z Flow",
                                targetObject = EditFitting,
                                referenceObject1 = EditFitting.ZFlow,
                                referenceObject2 = flow
                            };
                            doing.DoingDo(false);
                            Doings.Add(doing);
                            ReDoings.Clear();
                        }
                    }
                    // Resyncs the combo with the fitting after the change or after a rejected
                    // selection.
                    cb.GetBindingExpression(Selector.SelectedIndexProperty).UpdateTarget();
                    EditFitting.CallPropertyChanged("ObjectDescription");
                }
            }
            catch (Exception error) { MainWindow.SharedApp.ProcessError(error); }
        }
        private void Button_UndoRedo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.Tag is string tag)
                    {
                        // A Tag of "Undo" undoes; any other string redoes.
                        if (tag == "Undo")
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
            catch (Exception error) { MainWindow.SharedApp.ProcessError(error); }
        }
        /// <summary>
        /// Reverses the newest applied change and moves it onto the redo stack; an empty list does
        /// nothing.
        /// </summary>
        private void UndoOne()
        {
            if (Doings.Count > 0)
            {
                DoingObj? doing = Doings.Last();
                doing.DoingDo(true);
                ReDoings.Add(doing);
                Doings.Remove(doing);
                EditFitting.CallPropertyChanged("ObjectDescription");
                // An undo can change any bound value, so every text box in the window re-reads its
                // binding. Combo boxes and colour pickers are not covered by this walk.
                UpdateTree(this);
            }
        }
        /// <summary>
        /// Reapplies the most recently undone change, so redo mirrors undo order. For example,
        /// undoing C then B leaves ReDoings as [C, B], and the first redo reapplies B.
        /// </summary>
        private void RedoOne()
        {
            if (ReDoings.Count > 0)
            {
                DoingObj? doing = ReDoings.Last();
                doing.DoingDo(false);
                Doings.Add(doing);
                ReDoings.Remove(doing);
                EditFitting.CallPropertyChanged("ObjectDescription");
                UpdateTree(this);
            }
        }
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Escape cancels exactly like the red cross, reversing all changes.
                if (e.Key == Key.Escape) { ExitThis(); }
                else if (e.Key == Key.Z)
                {
                    // Z and Y act only while either Control key is held at the moment of the key
                    // press.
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
            catch (Exception error) { MainWindow.SharedApp.ProcessError(error); }
        }

        private void ColourPicker_ColourChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                // Records a colour change for whichever of the four colour properties this picker
                // is bound to.
                if(sender is ColourPicker cp)
                {
                    BindingExpression be = cp.GetBindingExpression(ColourPicker.ColourProperty);
                    if (be != null)
                    {
                        string? referenceString = null;
                        // The old colour is read from the fitting by the binding's source property
                        // name; any other name leaves it null.
                        switch (be.ResolvedSourcePropertyName)
                        {
                            case "Colour":
                                referenceString = EditFitting.Colour;
                                break;
                            case "BorderColour":
                                referenceString = EditFitting.BorderColour;
                                break;
                            case "RiserColour":
                                referenceString = EditFitting.RiserColour;
                                break;
                            case "RiserBorderColour":
                                referenceString = EditFitting.RiserBorderColour;
                                break;
                        }
                        // When the current colour is empty or the property is not one of the four,
                        // no entry is recorded and the picker is reset below.
                        if (!string.IsNullOrEmpty(referenceString))
                        {
                            if (referenceString != cp.Colour)
                            {
                                // referenceObject1 holds the old colour string and
                                // referenceObject2 the picker's new one. The reference is the
                                // property name passed through SpaceByCapitals.
                                DoingObj doing = new DoingObj(EditFitting.Planogram.Doc)
                                {
                                    doingAction = "Change Colour",
                                    referenceObject1 = referenceString,
                                    referenceObject2 = cp.Colour,
                                    targetObject = EditFitting,
                                    doingReference = SpannerFunctions.SpaceByCapitals(be.ResolvedSourcePropertyName)
                                };
                                doing.DoingDo(false);
                                Doings.Add(doing);
                                ReDoings.Clear();
                                EditFitting.CallPropertyChanged("ObjectDescription");
                            }
                        }
                        // Resets the picker from the fitting, so an unrecorded choice reverts.
                        cp.GetBindingExpression(ColourPicker.ColourProperty).UpdateTarget();
                    }
                }
            }
            catch (Exception error) { MainWindow.SharedApp.ProcessError(error);  }
        }

        /// <summary>
        /// Handles the image context menu. The rectangle the menu opened on names the image slot in
        /// its Tag, and the clicked item's Tag names the action.
        /// </summary>
        private void MenuItem_Image_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem mi)
                {
                    if (mi.Tag is string tag)
                    {
                        // Parent is a ContextMenu only for top-level items. For a resource picked
                        // in the ImageResources submenu, sender is the ImageResources item and
                        // e.OriginalSource is the clicked child.
                        ContextMenu cm = mi.Parent as ContextMenu;
                        if (cm != null)
                        {
                            Rectangle rectangle = cm.PlacementTarget as Rectangle;
                            if (rectangle != null)
                            {
                                string imageKey = rectangle.Tag as string;
                                if (imageKey != null)
                                {

                                    switch (tag)
                                    {
                                        case "Save":

                                            // Save and Copy act only when the slot already holds
                                            // an image.
                                            BitmapSource currentImage = CurrentImage(imageKey);
                                            if(currentImage != null)
                                            {
                                                EditFitting.Planogram.Doc.App.SaveImage(currentImage);
                                            }
                                            break;
                                        case "Edit":
                                            currentImage = CurrentImage(imageKey);
                                            if (currentImage != null)
                                            {
                                                // The edited image is added as a new undoable change
                                                // only when the editor returns DialogResult true;
                                                // cancelling leaves the slot as it was.
                                                ImageEditor imageEditor = new ImageEditor(currentImage, null, imageKey)
                                                {
                                                    Owner = this
                                                };
                                                imageEditor.ShowDialog();
                                                if(imageEditor.DialogResult == true)
                                                {
                                                    AddImage(imageKey, imageEditor.EditImage);
                                                }
                                            }
                                            break;
                                        case "Open":
                                            // A null result from OpenImage adds nothing.
                                            BitmapSource? bms = EditFitting.Planogram.Doc.App.OpenImage();
                                            if (bms != null)
                                            AddImage(imageKey, bms);
                                            break;
                                        case "Paste":
                                            // Clipboard.GetImage returns null when the clipboard
                                            // holds no image, so nothing is added then.
                                            bms = Clipboard.GetImage();
                                            if(bms != null)
                                            AddImage(imageKey, bms);
                                            break;
                                        case "Copy":
                                            currentImage = CurrentImage(imageKey);
                                            if (currentImage != null)
                                            {
                                                Clipboard.SetImage(currentImage);
                                            }
                                            break;
                                        case "Delete":
                                            // Delete always records an entry for the slot name.
                                            // ContextMenu_Image_Opened hides the item when the
                                            // slot is empty.
                                            DoingObj doing = new DoingObj(EditFitting.Planogram.Doc)
                                            {
                                                doingAction = "Delete Image",
                                                targetObject = EditFitting,
                                                doingReference = imageKey
                                            };
                                            doing.DoingDo(false);
                                            Doings.Add(doing);
                                            ReDoings.Clear();
                                            EditFitting.CallPropertyChanged("ObjectDescription");
                                            break;
                                        case "ImageResources":
                                            MenuItem? mi2 = e.OriginalSource as MenuItem;
                                            if (mi2 != null)
                                            {
                                                object? t2 = mi2.Tag;
                                                // The child's int Tag, set in
                                                // ContextMenu_Image_Opened, is a zero-based index
                                                // into the document's ImageResources.
                                                if (t2 is int)
                                                {
                                                    int index = (int)t2;
                                                    // An index past the end of the resource list is
                                                    // ignored.
                                                    if (EditFitting.Planogram.Doc.ImageResources.Count > index)
                                                    {
                                                        AddImage(imageKey, EditFitting.Planogram.Doc.ImageResources[index]);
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
            catch (Exception error) { MainWindow.SharedApp.ProcessError(error); }
        }
        /// <summary>
        /// Looks up the image in a named slot. The slot number is the name's position in this
        /// array: Shelf Riser 0, Fitting Front 1, Fitting Right 2, Fitting Top 3, Fitting Bottom 4,
        /// Fitting Left 5. The same array in AddImage and ContextMenu_Image_Opened must keep this
        /// order.
        /// </summary>
        private BitmapSource? CurrentImage(string imageKey)
        {
            string[] imageKeys = new string[]
            {
                    "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left"
            };
            if (imageKeys.Contains(imageKey))
            {
                int key = Array.IndexOf(imageKeys, imageKey);
                // An unknown name or an empty slot gives null.
                if (EditFitting.Images.ContainsKey(key))
                {
                    return EditFitting.Images[key];
                }
                return null;
            }
            return null;
        }
        /// <summary>
        /// Records an undoable "Add Image" change that puts the bitmap into a named slot. Names
        /// outside the array are ignored.
        /// </summary>
        private void AddImage(string imageKey, BitmapSource bms)
        {
            string[] imageKeys = new string[]
            {
                    "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left"
            };
            if (imageKeys.Contains(imageKey))
            {
                int key = Array.IndexOf(imageKeys, imageKey);
                // The bitmap travels in referenceObject2. doingReference carries the slot name,
                // not the slot number.
                DoingObj doing = new DoingObj(EditFitting.Planogram.Doc)
                {
                    doingAction = "Add Image",
                    targetObject = EditFitting,
                    referenceObject2 = bms,
                    doingReference = imageKey
                };
                doing.DoingDo(false);
                Doings.Add(doing);
                ReDoings.Clear();
                EditFitting.CallPropertyChanged("ObjectDescription");
            }
        }
        /// <summary>
        /// Sets up the image menu just before it shows: which actions are visible, and a fresh
        /// ImageResources submenu.
        /// </summary>
        private void ContextMenu_Image_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                // Specify the allowable tags
                string[] imageKeys = new string[]
                    {
                    "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left"
                    };

                if(sender is ContextMenu cm)
                {
                    if(cm.PlacementTarget is Rectangle rectangle)
                    {
                        if (rectangle.Tag is string tag)
                        {
                            // Rectangles tagged with any other name leave the menu as it is.
                            if (imageKeys.Contains(tag))
                            {
                                int key = Array.IndexOf(imageKeys, tag);
                                // Items whose Tag is not one of the listed strings, or not a
                                // string, keep their current visibility.
                                foreach (MenuItem mi in cm.Items.OfType<MenuItem>())
                                {
                                    if (mi.Tag is string)
                                    {
                                        switch (mi.Tag as string)
                                        {
                                            case "Save":
                                            case "Copy":
                                            case "Edit":
                                            case "Delete":
                                                // These actions need an existing image in the slot.
                                                mi.Visibility = EditFitting.Images.ContainsKey(key) ? Visibility.Visible : Visibility.Collapsed;
                                                break;
                                            case "Paste":
                                                // Paste appears only while the clipboard holds an
                                                // image.
                                                mi.Visibility = Clipboard.ContainsImage() ? Visibility.Visible : Visibility.Collapsed;
                                                break;
                                            case "ImageResources":
                                                // With no resources in the document the submenu is
                                                // hidden.
                                                if(EditFitting.Planogram.Doc.ImageResources.Count > 0)
                                                {
                                                    mi.Visibility = Visibility.Visible;
                                                    // Rebuilt on every opening, so items never
                                                    // accumulate and the list follows the current
                                                    // resources.
                                                    mi.Items.Clear();


                                                    // Labels run from 1, while each item's Tag holds the
                                                    // zero-based index that MenuItem_Image_Click uses.
                                                    // For example, label 3 carries Tag 2.
                                                    int i = 1;
                                                    foreach (BitmapSource bms in EditFitting.Planogram.Doc.ImageResources)
                                                    {
                                                        MenuItem menuItem = new MenuItem
                                                        {
                                                            Tag = i - 1
                                                        };

                                                        TextBlock textBlock = new TextBlock
                                                        {
                                                            Text = i.ToString(),
                                                            Margin = new Thickness(2, 0, 0, 0),
                                                            Width = 20,
                                                            HorizontalAlignment = HorizontalAlignment.Right,
                                                            TextAlignment = TextAlignment.Right
                                                        };
                                                        // The == compares references, so only the resource
                                                        // object that the slot holds itself is highlighted,
                                                        // not an equal copy.
                                                        if (EditFitting.Images.ContainsKey(key) && EditFitting.Images[key] == bms)
                                                        {
                                                            textBlock.FontWeight = FontWeights.Bold;
                                                            textBlock.Foreground = Brushes.MintCream;
                                                            textBlock.Background = Brushes.Green;
                                                        }
                                                        // The number is drawn in a box 20 wide, so its font
                                                        // shrinks to 10 for two digits and to 8 for three or
                                                        // more.
                                                        if (i >= 100)
                                                        {
                                                            textBlock.FontSize = 8;
                                                        }
                                                        else if (i >= 10)
                                                        {
                                                            textBlock.FontSize = 10;
                                                        }

                                                        menuItem.Icon = textBlock;
                                                        // The header is a thumbnail of the resource, capped
                                                        // at 16 high and 200 wide.
                                                        menuItem.Header = new Image
                                                        {
                                                            Source = bms,
                                                            MaxHeight = 16,
                                                            MaxWidth = 200
                                                        };
                                                        i++;
                                                        mi.Items.Add(menuItem);
                                                    }
                                                }
                                                else
                                                {
                                                    mi.Visibility = Visibility.Collapsed;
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
            catch (Exception error) { MainWindow.SharedApp.ProcessError(error); }
        }

        /// <summary>
        /// Keeps a clash pair when either member is this fitting or a position whose Fitting is
        /// this fitting. A null pair is rejected.
        /// </summary>
        private void CollectionViewSource_Clashes_Filter(object sender, FilterEventArgs e)
        {
            Tuple<PhysicalObj, PhysicalObj> tpl = (Tuple<PhysicalObj, PhysicalObj>)(e.Item);
            if (tpl != null)
            {
                // typeIndex is checked before each cast, so each cast targets the type the index
                // reports.
                if (tpl.Item1.typeIndex == PhysicalObj.TypeIndexFitting && (FittingObj)tpl.Item1 == EditFitting)
                {
                    e.Accepted = true;
                }
                else if (tpl.Item2.typeIndex == PhysicalObj.TypeIndexFitting && (FittingObj)tpl.Item2 == EditFitting)
                {
                    e.Accepted = true;
                }
                else if (tpl.Item1.typeIndex == PhysicalObj.TypeIndexPosition && ((PositionObj)tpl.Item1).Fitting == EditFitting)
                {
                    e.Accepted = true;
                }
                else if (tpl.Item2.typeIndex == PhysicalObj.TypeIndexPosition && ((PositionObj)tpl.Item2).Fitting == EditFitting)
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
                e.Accepted = false;
            }
        }
        /// <summary>
        /// Walks the visual tree depth first and makes each TextBox re-read its Text binding. It
        /// does not descend into a TextBox, and boxes without a Text binding are skipped.
        /// </summary>
        private void UpdateTree(UIElement uie)
        {
            if (uie != null)
            {
                TextBox? textBox = uie as TextBox;
                if (textBox != null)
                {
                    BindingExpression? bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                    if (bindingExpression != null)
                    {
                        bindingExpression.UpdateTarget();
                    }
                }
                else
                {
                    int childCount = VisualTreeHelper.GetChildrenCount(uie);
                    if (childCount > 0)
                    {
                        for (int i = 0; i < childCount; i++)
                        {
                            DependencyObject? child = VisualTreeHelper.GetChild(uie, i);
                            if (child != null)
                            {
                                UIElement? uie2 = child as UIElement;
                                if (uie2 != null)
                                {
                                    UpdateTree(uie2);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compresses a manual chest in the direction or mode named by the button's Tag.
        /// </summary>
        private void JellyButton_Compress_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is JellyButton jb)
                {
                    if (jb.Tag is string tag)
                    {
                        // CompressManualChestDoing supplies the change, and it is applied and
                        // recorded here. A null return records nothing.
                        DoingObj? doing = EditFitting.CompressManualChestDoing(tag);
                        if (doing != null)
                        {
                            doing.DoingDo(false);
                            Doings.Add(doing);
                            ReDoings.Clear();
                            EditFitting.CallPropertyChanged("ObjectDescription");
                        }
                    }
                }
            }
            catch(Exception error) { MainWindow.SharedApp.ProcessError(error); }
        }
    }
}
